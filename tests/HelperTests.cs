// Each test starts the built helper (out/) through the host stand-in's link, as the host would.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class HelperTests
{
    private static readonly string Out = FindOut();
    // Bar heights 0 to 124 px: the first byte draws no bar.
    private static readonly byte[] Ramp = Enumerable.Range(0, 63).Select(i => (byte)(i * 4)).ToArray();

    private static string FindOut()
    {
        // Walks up from the test binary's directory, so the tests find out/ however deep the build
        // output sits; the first ancestor holding out/C10GuiHost32.exe wins.
        for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "out", HelperLink.Exe))) return Path.Combine(d.FullName, "out");
        throw new FileNotFoundException("build the helper first: make build");
    }

    private static string Hex(uint handle) { return "0x" + handle.ToString("X"); }

    // Each byte's bar: its colour on the row above the base, black above its top.
    private static void AssertBars(Frame f, byte[] packet, int baseRow, int colour)
    {
        for (int i = 0; i < 63; i++)
        {
            // Bars sit 7 px apart from x 10 and are half the byte tall: Ramp[5] is 20, so x is 45
            // and h is 10, and the test expects colour at baseRow-1 and black at baseRow-11. Byte
            // 0 gives h 0, so both checks expect black.
            int x = 10 + 7 * i, h = packet[i] / 2;
            Assert.Equal(h > 0 ? colour : 0, f.At(x, baseRow - 1));
            Assert.Equal(0, f.At(x, baseRow - 1 - h));
        }
    }

    [Fact]
    public void StartEmbedsTheDialogAndPublishesItsTrimmedLcdInset()
    {
        using HelperLink link = new HelperLink(Out);
        Frame f = link.ReadFrame();
        Assert.True(f.Sequence > 0);
        Assert.Equal((480, 316), (f.Width, f.Height));
        Assert.Equal(0, f.At(0, 0));   // the grey rows above the screen are cut, not just counted
        Assert.True(link.SawLog("SetWindowLong(" + Hex(link.Dialog) + ", -16, 0x56000000)"));
        Assert.True(link.SawLog("SetParent(" + Hex(link.Dialog) + ", "));
    }

    [Fact]
    public void BadStartsEndWithTheirExitCodes()
    {
        // The temp directory serves as USERPROFILE, so each run's .log lands where the test can
        // read it.
        string tmp = Directory.CreateTempSubdirectory().FullName;
        Func<string, int> run = args =>
        {
            Process p = HelperLink.Spawn(Out, args, delegate { }, tmp);
            Assert.True(p.WaitForExit(15000));
            return p.ExitCode;
        };
        // --dir with no value gives exit 2 and a usage line; Single() needs exactly one log after
        // this first run.
        Assert.Equal(2, run("--pipe p --dir"));
        Assert.Contains("usage:", File.ReadAllText(Directory.GetFiles(tmp, "*.log").Single()));
        // A directory without C10GUI.dll gives 3; a file of that name that is not the expected DLL
        // gives 1.
        Assert.Equal(3, run("--pipe p --dir \"" + tmp + "\""));
        File.Copy(Path.Combine(Out, "libwin32.so"), Path.Combine(tmp, "C10GUI.dll"));
        Assert.Equal(1, run("--pipe p --dir \"" + tmp + "\""));
        // A pipe name with no server: only the lambda's 15 s exit check applies.
        run("--pipe nobody-" + Guid.NewGuid().ToString("N") + " --dir \"" + Out + "\"");
    }

    [Fact]
    public void ElectricalPacketsDrawTheLcdAndShortOnesAreIgnored()
    {
        using HelperLink link = new HelperLink(Out);
        link.Send(2, Ramp);
        Frame f = link.ReadFrame();
        // The picture grows from 316 to 320 rows once an electrical packet has been drawn.
        Assert.Equal((480, 320), (f.Width, f.Height));
        AssertBars(f, Ramp, 180, 0x00FF00);
        // 62 bytes, one short of Ramp's 63, must leave every pixel as it was.
        link.Send(2, Enumerable.Repeat((byte)0xFF, 62).ToArray());
        Assert.Equal(f.Pixels, link.ReadFrame().Pixels);
    }

    [Fact]
    public void TemperaturePacketsDrawOrangeBars()
    {
        using HelperLink link = new HelperLink(Out);
        link.Send(3, Ramp);
        AssertBars(link.ReadFrame(), Ramp, 312, 0xFF8000);
    }

    [Fact]
    public void MouseReachesTheDialogInsetThenTheSetupButtonWhoseClickCentresAPopup()
    {
        using HelperLink link = new HelperLink(Out);
        // Before the LCD child: published 5, 5 is dialog 25, 19 (inset 20, 10 and 4 trimmed rows).
        link.Mouse(5, 5, 2);
        // Type 2 arrives as 0x0202, and lParam 0x130019 packs y 19 (0x13) high and x 25 (0x19)
        // low.
        Assert.True(link.SawLog("PostMessage(" + Hex(link.Dialog) + ", 0x0202, 0x0, 0x130019)"));
        Assert.True(link.SawFrame("E 0"));
        link.Send(2, Ramp);
        // Setup is at 8, 8 on the LCD: published 40, 20 is 32, 12 on the button.
        link.Mouse(40, 20, 0);
        link.Mouse(40, 20, 1);
        link.Mouse(40, 20, 2);
        // Types 0 and 1 give 0x0200 and 0x0201; 0xC0020 is y 12, x 32, and the press carries
        // wParam 1.
        Assert.True(link.SawLog(", 0x0200, 0x0, 0xC0020)"));
        Assert.True(link.SawLog(", 0x0201, 0x1, 0xC0020)"));
        Assert.True(link.SawFrame("E 1"));
        // The 240 x 160 popup, centred on the 1280 x 1024 screen, uncloaked and raised.
        Assert.True(link.SawLog(", 13, 0)"));
        // 520 is (1280 - 240) / 2 and 432 is (1024 - 160) / 2.
        Assert.True(link.SawLog(", 0, 520, 432, 0, 0, 0x25)"));
        Assert.True(link.SawLog(", -1, 0, 0, 0, 0, 0x3)"));
    }

    [Fact]
    public void SwitchSendsItsPagesAndTheNewDialogIsEmbeddedAndCaptured()
    {
        using HelperLink link = new HelperLink(Out);
        link.Send(2, Ramp);
        link.Mouse(440, 20, 1);
        link.Mouse(440, 20, 2);
        Assert.True(link.SawFrame("S 0 1"));
        Assert.True(link.SawLog("DestroyWindow(" + Hex(link.Dialog) + ")"));
        // The new dialog's handle is read from the last GetC10CWnd log line, after "-> ".
        string again = link.Log.Last(l => l.Contains("GetC10CWnd() -> ")).Split("-> ")[1];
        Assert.NotEqual(Hex(link.Dialog), again);
        Assert.True(link.SawLog("SetParent(" + again + ", "));
        uint seq = link.ReadFrame().Sequence;
        link.Send(3, Ramp);
        Frame f = link.ReadFrame();
        // A higher sequence shows the temperature packet produced a new picture, in which the
        // electrical bars from before the switch still stand.
        Assert.True(f.Sequence > seq);
        AssertBars(f, Ramp, 180, 0x00FF00);
        AssertBars(f, Ramp, 312, 0xFF8000);
    }

    [Fact]
    public void QuitClosesTheDllThenLetsGoOfItsCallbacks()
    {
        using HelperLink link = new HelperLink(Out);
        Assert.Equal(0, link.Quit());
        int close = link.Log.FindIndex(l => l.Contains("CloseC10GUI()"));
        Assert.True(close >= 0);
        // The ShowC10GUI call with a null handle must come after CloseC10GUI in the log.
        Assert.True(link.Log.FindIndex(l => l.Contains("ShowC10GUI((nil), 2)")) > close);
    }

    [Fact]
    public void OverlongFramesShortPayloadsAndAClosedPipeEndTheHelper()
    {
        using (HelperLink link = new HelperLink(Out))
        {
            // Length bytes 1, 1 declare 257 bytes, more than a 63-byte packet; SendRaw's wait
            // stops once the helper exits.
            link.SendRaw(new byte[] { 2, 1, 1 });
            Assert.Equal(0, link.WaitExit());
        }
        using (HelperLink link = new HelperLink(Out))
        {
            // The frame declares 63 bytes but carries 3, and the pipe then closes mid-payload.
            link.SendRaw(new byte[] { 2, 63, 0, 1, 2, 3 });
            link.Pipe.Dispose();
            Assert.Equal(0, link.WaitExit());
        }
        using (HelperLink link = new HelperLink(Out))
        {
            // Closing before any frame must also end the helper with 0.
            link.Pipe.Dispose();
            Assert.Equal(0, link.WaitExit());
        }
    }
}
