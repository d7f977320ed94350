// Stand-in for the host program's link to the helper: it opens the pipe server, starts the
// helper under mono, reads its frames and its framebuffer, and sends it packets, mouse input
// and quit. The host stand-in and the tests both drive the helper through it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

public sealed class HelperLink : IDisposable
{
    public const string Exe = "C10GuiHost32.exe";
    public readonly Process Helper;
    public readonly NamedPipeServerStream Pipe;
    public readonly uint Dialog;   // the handle sent with 'R'
    private readonly List<string> frames = new List<string>(), log = new List<string>();
    private readonly FileStream fb;

    // Starts mono on the helper in exeDir with the given arguments. Its stderr lines go to onLog.
    public static Process Spawn(string exeDir, string args, Action<string> onLog, string profile = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(exeDir, Exe) + "\" " + args);
        psi.RedirectStandardError = true;
        if (profile != null) psi.Environment["USERPROFILE"] = profile;
        Process p = new Process { StartInfo = psi };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) onLog(e.Data); };
        p.Start();
        p.BeginErrorReadLine();
        return p;
    }

    // Opens the pipe server, starts the helper on it with --dir exeDir and waits for 'R'. The
    // helper's stderr lines go to onLog and its later frames, as text, to onFrame.
    public HelperLink(string exeDir, string owner = null, Action<string> onLog = null, Action<string> onFrame = null)
    {
        onLog = onLog ?? delegate { };
        onFrame = onFrame ?? delegate { };
        string name = "c10-" + Guid.NewGuid().ToString("N");
        Pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        string args = "--pipe " + name + " --dir \"" + exeDir + "\"" + (owner != null ? " --owner " + owner : "");
        Helper = Spawn(exeDir, args, line => { lock (log) log.Add(line); onLog(line); });
        if (!Pipe.WaitForConnectionAsync().Wait(20000)) throw new TimeoutException("the helper did not connect");
        byte[] r = ReadExactly(5);
        if (r == null || r[0] != 'R') throw new IOException("no 'R' from the helper");
        Dialog = BitConverter.ToUInt32(r, 1);
        fb = OpenFramebuffer(Helper.Id);
        new Thread(() =>
        {
            byte[] head;
            while ((head = ReadExactly(3)) != null)
            {
                byte[] p = ReadExactly(head[1] | head[2] << 8);
                if (p == null) break;
                string text = (char)head[0] + (head[0] == 'S' ? " " + p[0] + " " + p[1] : head[0] == 'E' ? " " + p[0] : " len " + p.Length);
                lock (frames) frames.Add(text);
                onFrame(text);
            }
        }) { IsBackground = true }.Start();
    }

    private byte[] ReadExactly(int n)
    {
        byte[] b = new byte[n];
        try { Pipe.ReadExactly(b); } catch (Exception) { return null; }
        return b;
    }

    // Mono keeps the named mapping in an unlinked file that only its own descriptors reach.
    private static FileStream OpenFramebuffer(int pid)
    {
        foreach (string fd in Directory.GetFiles("/proc/" + pid + "/fd"))
        {
            string target = new FileInfo(fd).LinkTarget;
            if (target != null && target.Contains("mono.anonmap"))
                return new FileStream(fd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
        throw new IOException("no framebuffer in the helper's descriptors");
    }

    public uint Sequence { get { return BitConverter.ToUInt32(ReadFb(12, 4), 0); } }

    private byte[] ReadFb(long offset, int n)
    {
        byte[] b = new byte[n];
        fb.Position = offset;
        fb.ReadExactly(b);
        return b;
    }

    // The current picture: width, height, sequence and BGRX pixels, after checking the magic.
    public Frame ReadFrame()
    {
        byte[] h = ReadFb(0, 16);
        if (BitConverter.ToUInt32(h, 0) != 0x30314346) throw new InvalidDataException("bad framebuffer magic");
        Frame f = new Frame { Width = BitConverter.ToInt32(h, 4), Height = BitConverter.ToInt32(h, 8), Sequence = BitConverter.ToUInt32(h, 12) };
        f.Pixels = ReadFb(16, f.Width * f.Height * 4);
        return f;
    }

    // Sends one frame: command, 16-bit length low byte first, payload.
    public void Send(byte cmd, byte[] payload)
    {
        byte[] f = new byte[3 + payload.Length];
        f[0] = cmd; f[1] = (byte)payload.Length; f[2] = (byte)(payload.Length >> 8);
        payload.CopyTo(f, 3);
        SendRaw(f);
    }

    // Writes the bytes, then waits until the helper has published two more pictures: the second
    // starts after the first, which came after the write, so a picture read now shows what the
    // bytes did.
    public void SendRaw(byte[] bytes)
    {
        Pipe.Write(bytes, 0, bytes.Length);
        Pipe.Flush();
        uint start = Sequence;
        Stopwatch clock = Stopwatch.StartNew();
        while (Sequence - start < 2 && !Helper.HasExited && clock.ElapsedMilliseconds < 3000) Thread.Sleep(5);
    }

    public void Mouse(int x, int y, int type)
    {
        byte[] p = new byte[12];
        BitConverter.GetBytes(x).CopyTo(p, 0);
        BitConverter.GetBytes(y).CopyTo(p, 4);
        BitConverter.GetBytes(type).CopyTo(p, 8);
        Send(6, p);
    }

    // Sends quit and answers the helper's exit code.
    public int Quit()
    {
        Send(5, new byte[0]);
        return WaitExit();
    }

    public int WaitExit()
    {
        if (!Helper.WaitForExit(15000)) throw new TimeoutException("the helper did not end");
        Helper.WaitForExit();
        return Helper.ExitCode;
    }

    // Waits for a frame ("S 0 1", "E 1") or a stderr line that holds text.
    public bool SawFrame(string text, int ms = 5000) { return Saw(frames, text, ms); }
    public bool SawLog(string text, int ms = 5000) { return Saw(log, text, ms); }

    private static bool Saw(List<string> lines, string text, int ms)
    {
        Stopwatch clock = Stopwatch.StartNew();
        do
        {
            lock (lines) if (lines.Exists(l => l.Contains(text))) return true;
            Thread.Sleep(10);
        } while (clock.ElapsedMilliseconds < ms);
        return false;
    }

    public List<string> Log { get { lock (log) return new List<string>(log); } }

    public void Dispose()
    {
        if (!Helper.HasExited) Helper.Kill();
        Pipe.Dispose();
        fb.Dispose();
    }
}

public sealed class Frame
{
    public int Width, Height;
    public uint Sequence;
    public byte[] Pixels;

    // The pixel at x, y as 0xRRGGBB.
    public int At(int x, int y)
    {
        int p = (y * Width + x) * 4;
        return Pixels[p + 2] << 16 | Pixels[p + 1] << 8 | Pixels[p];
    }
}
