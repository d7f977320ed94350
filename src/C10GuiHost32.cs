/*
 * Runs a native GUI DLL's dialog inside a borderless, cloaked host form, copies the dialog's LCD
 * area into a named shared-memory framebuffer, and exchanges framed messages with a controlling
 * process over a named pipe. Main binds the DLL exports and creates the framebuffer. When the form
 * loads it connects the pipe. When the form is shown it registers callbacks, shows and embeds the
 * dialog, and sends a ready message. A hand-written message loop then calls Tick repeatedly. Tick
 * drains inbound commands into DLL packet calls or posted mouse messages, captures a frame at most
 * every 33 ms, and repositions new popup windows of the thread. DLL callbacks travel back to the
 * host as framed messages, and one lock serializes every pipe write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// All state is static, so one process hosts exactly one dialog, one pipe and one framebuffer.
/// </summary>
internal static class C10GuiHost32
{
    // ------------------------------------------------------------------
    // DLL imports
    // ------------------------------------------------------------------
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string path);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr LoadLibraryA(string path);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")]
    private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
    [DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("user32.dll")]
    private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);
    [DllImport("user32.dll")]
    private static extern IntPtr ChildWindowFromPointEx(IntPtr hWndParent, POINT pt, uint flags);
    [DllImport("user32.dll")]
    private static extern int MapWindowPoints(IntPtr from, IntPtr to, ref POINT pt, uint cPoints);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref MSG lpMsg);
    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint dwThreadId, EnumWndProc lpfn, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWndProc lpfn, IntPtr lParam);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PeekNamedPipe(
        IntPtr hNamedPipe, IntPtr lpBuffer, int nBufferSize,
        IntPtr lpBytesRead, out int lpTotalBytesAvail, IntPtr lpBytesLeftThisMessage);

    /// <summary>
    /// LoadFn binds the first three and the Transfer types to DLL exports; SwitchCb and EventCb go
    /// the other way, as function pointers the DLL calls back into.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void ShowC10GUIFn(IntPtr parent, int mode);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr GetC10CWndFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void CloseC10GUIFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void InitPtrFn(IntPtr cb);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SwitchCb(int a, int b);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void EventCb(int e);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void TransferFn(IntPtr pkt);
    private delegate bool EnumWndProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Mirrors the Win32 RECT; width is Right - Left and height is Bottom - Top.
    /// </summary>
    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct POINT { public int X, Y; }
    /// <summary>
    /// Sequential layout matching the Win32 MSG, with its POINT flattened into ptX and ptY.
    /// </summary>
    private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int ptX, ptY; }

    /// <summary>
    /// Taken around every pipe write, so the ready message and callback frames never interleave
    /// their bytes.
    /// </summary>
    private static readonly object pipeWriteLock = new object();
    /// <summary>
    /// Initial form size only; once the dialog is measured, EmbedInHost sets the client size to the
    /// dialog's own size.
    /// </summary>
    private const int HOST_W = 1050;
    private const int HOST_H = 700;
    /// <summary>
    /// DWM attribute id: 1 cloaks the host form, 0 uncloaks adopted popups.
    /// </summary>
    private const int DWMWA_CLOAK = 13;
    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// On a top-level window, SetWindowLong with this index changes the owner window, not the
    /// parent.
    /// </summary>
    private const int GWLP_HWNDPARENT = -8;
    private const int WS_CHILD = 0x40000000;
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_CAPTION = 0x00C00000;
    private const int WS_THICKFRAME = 0x00040000;
    private const int WS_SYSMENU = 0x00080000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_CLIPSIBLINGS = 0x04000000;
    private const int WS_EX_APPWINDOW = 0x00040000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const uint SWP_FRAMECHANGED = 0x0020, SWP_NOZORDER = 0x0004, SWP_NOMOVE = 0x0002,
                      SWP_NOSIZE = 0x0001, SWP_SHOWWINDOW = 0x0040, SWP_NOACTIVATE = 0x0010;
    private const int SW_SHOW = 5, SW_SHOWNA = 8;
    private const uint PW_RENDERFULLCONTENT = 2, CWP_SKIPINVISIBLE = 1, CWP_SKIPDISABLED = 2;
    private const uint WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
    private const int MK_LBUTTON = 0x0001;
    private const uint PM_REMOVE = 1;
    // Shared framebuffer: 16-byte header (magic, width, height, sequence)
    // followed by up to FB_MAX_W x FB_MAX_H BGRX pixels.
    private const int FB_MAX_W = 2048, FB_MAX_H = 1536, FB_HEADER = 16;
    /// <summary>
    /// Written at offset 0 when the mapping is created and never changed afterward.
    /// </summary>
    private const uint FB_MAGIC = 0x30314346; // "FC10"

    /// <summary>
    /// Static fields keep these delegates reachable, so the garbage collector can't collect them
    /// while the DLL still holds the function pointers made from them.
    /// </summary>
    private static SwitchCb switchCb;
    private static EventCb eventCb;

    /// <summary>
    /// Bound once in Main; they stay null if startup fails earlier, which the teardown checks for.
    /// </summary>
    private static ShowC10GUIFn ShowC10GUI;
    private static GetC10CWndFn GetC10CWnd;
    private static CloseC10GUIFn CloseC10GUI;
    private static InitPtrFn InitC10GUIEvent;
    private static InitPtrFn InitC10Switch;
    private static TransferFn C10TransferElectrical;
    private static TransferFn C10TransferTemperature;

    // ------------------------------------------------------------------
    // state
    // ------------------------------------------------------------------
    private static Form hostForm;
    /// <summary>
    /// Handle returned by GetC10CWnd; while it is zero, Capture and Mouse return early and Drain
    /// skips re-embedding.
    /// </summary>
    private static IntPtr c10Hwnd = IntPtr.Zero;
    /// <summary>
    /// Unmanaged block passed to ShowC10GUI, allocated on the first Shown and reused afterward.
    /// </summary>
    private static IntPtr parentCWnd = IntPtr.Zero;
    /// <summary>
    /// Set from --owner; zero means adopted popups are centered on the primary screen instead.
    /// </summary>
    private static IntPtr ownerHwnd = IntPtr.Zero;
    /// <summary>
    /// Re-entrancy flag for Tick.
    /// </summary>
    private static bool inTick = false;
    /// <summary>
    /// Popups already positioned; pruned at the end of each AdoptPopups pass.
    /// </summary>
    private static readonly HashSet<IntPtr> seenPopups = new HashSet<IntPtr>();
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
    /// <summary>
    /// Dialog size measured in Shown; EmbedInHost and Capture keep the dialog pinned to it, and
    /// zero means not yet measured.
    /// </summary>
    private static int nativeW = 0, nativeH = 0;
    // LCD crop inside the captured image, set on every capture.
    private static int lcdX = 20, lcdY = 10, lcdW = 480, lcdH = 320;
    // Light rows skipped above the dark LCD screen in the dialog fallback crop.
    private static int lcdInnerY = 0;
    // When the DLL creates a native LCD child, capture it directly; otherwise
    // crop the whole dialog.
    private static IntPtr lcdChildHwnd = IntPtr.Zero;
    /// <summary>
    /// Bumped after each published frame and written to header offset 12.
    /// </summary>
    private static uint seq = 0;
    private static Stopwatch capClock = Stopwatch.StartNew();
    private static long lastCapMs = 0;

    /// <summary>
    /// Recreated only when the capture target's client size changes; capBuf is reallocated together
    /// with it.
    /// </summary>
    private static Bitmap capBmp;
    private static byte[] capBuf;   // raw GDI BGRX rows, cached across frames
    private static byte[] capLcd;   // reused LCD crop buffer
    private static MemoryMappedFile fbFile;
    private static MemoryMappedViewAccessor fb;

    private static NamedPipeClientStream pipe;
    private static volatile bool running = true;
    private static volatile bool handshakeDone = false;

    /// <summary>
    /// Appends a timestamped line to a file in the user profile; it writes nothing if USERPROFILE
    /// is unset or empty, and it swallows every error, so logging can never throw.
    /// </summary>
    private static void Log(string msg)
    {
        try
        {
            string profile = Environment.GetEnvironmentVariable("USERPROFILE");
            if (!string.IsNullOrEmpty(profile))
                File.AppendAllText(Path.Combine(profile, "zaltavio-reader-c10gui32.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff ") + msg + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// A missing export throws, which reaches Main's outer catch and makes the process return 1
    /// after teardown; T must be a delegate type.
    /// </summary>
    private static T LoadFn<T>(IntPtr dll, string name) where T : class
    {
        IntPtr proc = GetProcAddress(dll, name);
        if (proc == IntPtr.Zero) throw new Exception("missing export " + name);
        return (T)(object)Marshal.GetDelegateForFunctionPointer(proc, typeof(T));
    }

    /// <summary>
    /// Case-insensitive lookup that returns the argument after the first matching key. The loop
    /// stops one short of the end, so a key in last position with no value yields the fallback,
    /// e.g. {"--dir", "x", "--pipe"} gives the fallback for --pipe.
    /// </summary>
    private static string Arg(string[] args, string key, string fallback)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return fallback;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            string pipeName = Arg(args, "--pipe", "");
            string dir = Arg(args, "--dir", "");
            long owner = 0;
            // The owner handle is used only if it parses and is nonzero.
            if (long.TryParse(Arg(args, "--owner", "0"), out owner) && owner != 0)
                ownerHwnd = new IntPtr(owner);
            // Exit codes: 2 for bad usage, 3 when the DLL fails to load, 1 for any exception, 0
            // when the loop ends normally.
            if (string.IsNullOrEmpty(pipeName) || string.IsNullOrEmpty(dir))
            {
                Log("usage: --pipe <name> --dir <i2C-P30Pro>");
                return 2;
            }
            // Resolve the vendor DLL's relative paths against its own directory.
            Directory.SetCurrentDirectory(dir);

            // Dependency DLLs live next to C10GUI.dll.
            SetDllDirectory(dir);
            IntPtr mod = LoadLibraryA(Path.Combine(dir, "C10GUI.dll"));
            if (mod == IntPtr.Zero)
            {
                Log("LoadLibrary C10GUI.dll failed err=" + Marshal.GetLastWin32Error());
                return 3;
            }
            // One missing export aborts startup, so all seven must be present.
            ShowC10GUI = LoadFn<ShowC10GUIFn>(mod, "ShowC10GUI");
            GetC10CWnd = LoadFn<GetC10CWndFn>(mod, "GetC10CWnd");
            CloseC10GUI = LoadFn<CloseC10GUIFn>(mod, "CloseC10GUI");
            InitC10GUIEvent = LoadFn<InitPtrFn>(mod, "InitC10GUIEvent");
            InitC10Switch = LoadFn<InitPtrFn>(mod, "InitC10Switch");
            C10TransferElectrical = LoadFn<TransferFn>(mod, "C10TransferElectrical");
            C10TransferTemperature = LoadFn<TransferFn>(mod, "C10TransferTemperature");

            // Sized for the largest frame: 16 + 2048*1536*4 = 12,582,928 bytes. CreateNew throws
            // if a mapping with this name already exists.
            long fbTotal = FB_HEADER + (long)FB_MAX_W * FB_MAX_H * 4;
            fbFile = MemoryMappedFile.CreateNew(pipeName + "-fb", fbTotal);
            fb = fbFile.CreateViewAccessor(0, fbTotal);
            // Width, height and sequence start at 0, so the framebuffer reports a zero-sized frame
            // until the first capture.
            fb.Write(0, FB_MAGIC); fb.Write(4, 0); fb.Write(8, 0); fb.Write(12, 0u);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            hostForm = new Form();
            hostForm.Text = "";
            hostForm.FormBorderStyle = FormBorderStyle.None;
            hostForm.ShowInTaskbar = false;
            hostForm.StartPosition = FormStartPosition.Manual;
            hostForm.BackColor = Color.Black;
            hostForm.ControlBox = false;
            hostForm.AutoScaleMode = AutoScaleMode.None;
            hostForm.Size = new Size(HOST_W, HOST_H);
            hostForm.Location = new Point(0, 0);
            // Closing only clears running; Main's loop then exits on its next pass.
            hostForm.FormClosing += delegate(object s, FormClosingEventArgs e) { running = false; };
            hostForm.HandleCreated += delegate
            {
                // Adding tool-window and no-activate and removing app-window keeps the form off
                // the taskbar and Alt+Tab and stops it from taking focus.
                int ex = GetWindowLong(hostForm.Handle, GWL_EXSTYLE);
                ex = (ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE) & ~WS_EX_APPWINDOW;
                SetWindowLong(hostForm.Handle, GWL_EXSTYLE, ex);
            };
            hostForm.Load += delegate
            {
                // connect to the host's pipe; the dialog is embedded in Shown
                try
                {
                    pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // Waits at most 4 seconds; on failure the form closes and the loop stops.
                    pipe.Connect(4000);
                    hostForm.ClientSize = new Size(HOST_W, HOST_H);
                }
                catch (Exception ex) { Log(ex.ToString()); running = false; hostForm.Close(); }
            };
            hostForm.Shown += delegate
            {
                // The form stays at the bottom of the z-order and cloaked.
                // Set ZALTAVIO_C10GUI_VISIBLE=1 to show it topmost for diagnostics.
                bool visibleDebug = Environment.GetEnvironmentVariable("ZALTAVIO_C10GUI_VISIBLE") == "1";
                // Both calls leave the form's size, position and activation unchanged; only its
                // z-order changes.
                SetWindowPos(hostForm.Handle, visibleDebug ? HWND_TOPMOST : HWND_BOTTOM,
                    0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
                if (!visibleDebug) { int cloak = 1; int hrc = DwmSetWindowAttribute(hostForm.Handle, DWMWA_CLOAK, ref cloak, 4); Log("cloak hr=0x" + hrc.ToString("X8")); }
                try
                {
                    // Callbacks are registered before the dialog is shown; anything they send
                    // before the handshake is dropped by SendToHost.
                    switchCb = OnDllSwitch;
                    eventCb = OnDllEvent;
                    InitC10GUIEvent(Marshal.GetFunctionPointerForDelegate(eventCb));
                    InitC10Switch(Marshal.GetFunctionPointerForDelegate(switchCb));
                    // ShowC10GUI gets a zeroed 256-byte block carrying the
                    // host window handle at offset 32.
                    if (parentCWnd == IntPtr.Zero)
                    {
                        parentCWnd = Marshal.AllocHGlobal(256);
                        // Zeroes the 256 bytes in 4-byte steps before the handle is stored.
                        for (int i = 0; i < 256; i += 4) Marshal.WriteInt32(parentCWnd, i, 0);
                        Marshal.WriteIntPtr(parentCWnd, 32, hostForm.Handle);
                    }
                    // Mode 1 here; teardown calls ShowC10GUI again with a zero pointer and mode 2.
                    ShowC10GUI(parentCWnd, 1);
                    // Lets pending messages run before the dialog handle is read.
                    Application.DoEvents();
                    c10Hwnd = GetC10CWnd();
                    Log("ShowC10GUI " + Describe(c10Hwnd));
                    RECT crect;
                    // Pin the dialog's initial window size; fall back to
                    // 536x382 if it reports a tiny rect.
                    if (GetWindowRect(c10Hwnd, out crect) && crect.Right - crect.Left >= 8 && crect.Bottom - crect.Top >= 8)
                    {
                        nativeW = crect.Right - crect.Left;
                        nativeH = crect.Bottom - crect.Top;
                    }
                    else
                    {
                        nativeW = 536; nativeH = 382;
                    }
                    // Embedding, LCD lookup and a forced capture all come before the ready
                    // message, so the framebuffer already holds a frame when the host hears 'R'.
                    EmbedInHost(c10Hwnd, hostForm.Handle);
                    EnsureLcdChild(c10Hwnd);
                    Capture(true);
                    // Announce readiness to the host: 'R' followed by the dialog handle.
                    uint hv = (uint)c10Hwnd.ToInt32();
                    // Unlike SendToHost frames, this message carries no length: it is 'R' followed
                    // by the handle, low byte first, e.g. 0x000A05C2 becomes 'R', C2, 05, 0A, 00.
                    byte[] h = new byte[] { (byte)'R', (byte)hv, (byte)(hv >> 8), (byte)(hv >> 16), (byte)(hv >> 24) };
                    // handshakeDone is set inside the lock, so no callback frame can be written
                    // ahead of, or interleaved with, these five bytes.
                    lock (pipeWriteLock) { pipe.Write(h, 0, h.Length); pipe.Flush(); handshakeDone = true; }
                }
                catch (Exception ex) { Log(ex.ToString()); running = false; hostForm.Close(); }
            };
            // Show raises HandleCreated, Load and Shown, in that order.
            hostForm.Show();

            // WM_TIMER is delivered only through the loop's DispatchMessage; the loop also calls
            // Tick directly on every pass.
            System.Windows.Forms.Timer poll = new System.Windows.Forms.Timer();
            poll.Interval = 16;   // ~60 Hz
            poll.Tick += delegate { Tick(); };
            poll.Start();
            // A manual loop replaces Application.Run, so only running and the form's disposal
            // decide when the process exits.
            while (running)
            {
                MSG m;
                while (PeekMessage(out m, IntPtr.Zero, 0, 0, PM_REMOVE))
                {
                    // Dropping WM_QUIT means a quit posted to this thread can't end the loop.
                    if (m.message == WM_QUIT) { Log("swallowed WM_QUIT"); continue; }
                    TranslateMessage(ref m); DispatchMessage(ref m);
                }
                Tick();
                if (hostForm.IsDisposed) running = false;
                // Sleeps 5 ms per pass, so the thread doesn't spin at full CPU.
                System.Threading.Thread.Sleep(5);
            }
            poll.Stop();
            Log("exit loop");
            return 0;
        }
        catch (Exception ex) { Log(ex.ToString()); return 1; }
        finally
        {
            // Each teardown step has its own try, so one failure doesn't skip the rest; the GUI is
            // closed before the pipe and mapping are released.
            try { if (CloseC10GUI != null) CloseC10GUI(); } catch { }
            try { if (ShowC10GUI != null) ShowC10GUI(IntPtr.Zero, 2); } catch { }
            try { if (pipe != null) pipe.Dispose(); } catch { }
            try { if (fb != null) fb.Dispose(); } catch { }
            try { if (fbFile != null) fbFile.Dispose(); } catch { }
        }
    }

    // ------------------------------------------------------------------
    // periodic work: drain pipe, capture, adopt popups
    // ------------------------------------------------------------------
    private static void Tick()
    {
        // A nested call while one is in progress returns immediately, e.g. when a call inside the
        // body dispatches messages and the timer fires. Commands are drained before the capture,
        // so a dialog recovered in Drain is captured in the same tick.
        if (inTick) return;
        inTick = true;
        try
        {
            Drain();
            Capture(false);
            // Newly visible thread windows are adopted once.
            AdoptPopups();
        }
        finally { inTick = false; }
    }

    // Center each newly visible thread window other than the host form and the
    // dialog over the owner window (or the primary screen), uncloak it and
    // bring it to the top without keeping it topmost.
    private static void AdoptPopups()
    {
        // Returns early if the form is gone.
        if (hostForm == null || hostForm.IsDisposed) return;
        IntPtr host = hostForm.Handle;
        // Lists this thread's top-level windows; the host form, the dialog and popups already seen
        // are skipped, so each visible popup is positioned once.
        EnumThreadWindows(GetCurrentThreadId(), delegate(IntPtr hwnd, IntPtr lp)
        {
            if (hwnd == host || hwnd == c10Hwnd || seenPopups.Contains(hwnd)) return true;
            if (!IsWindowVisible(hwnd)) return true;
            // Recorded before the rect check, so a window whose rect can't be read isn't retried
            // on every tick.
            seenPopups.Add(hwnd);
            Log("popup " + Describe(hwnd));
            RECT wr;
            if (!GetWindowRect(hwnd, out wr)) return true;
            int pw = wr.Right - wr.Left, ph = wr.Bottom - wr.Top;
            int x = wr.Left, y = wr.Top;
            RECT o;
            if (ownerHwnd != IntPtr.Zero && IsWindow(ownerHwnd) && GetWindowRect(ownerHwnd, out o))
            {
                // Make the popup owned by the owner window and center it there.
                SetWindowLong(hwnd, GWLP_HWNDPARENT, ownerHwnd.ToInt32());
                // Centers over the owner: an owner spanning x 100 to 900 and a popup 300 wide give
                // x = 100 + (800 - 300) / 2 = 350.
                x = o.Left + (o.Right - o.Left - pw) / 2;
                y = o.Top + (o.Bottom - o.Top - ph) / 2;
            }
            else
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                x = wa.Left + (wa.Width - pw) / 2;
                y = wa.Top + (wa.Height - ph) / 2;
            }
            int cloak = 0;
            // Clears the cloak attribute for the popup, independent of the cloaked host form.
            DwmSetWindowAttribute(hwnd, DWMWA_CLOAK, ref cloak, 4);
            SetWindowPos(hwnd, IntPtr.Zero, x, y, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
            // Raise to topmost, then drop back to non-topmost.
            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE);
            // -2 is HWND_NOTOPMOST, so the popup ends up above other windows without staying
            // topmost.
            SetWindowPos(hwnd, new IntPtr(-2), 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE);
            return true;
        }, IntPtr.Zero);
        // Forgets destroyed or hidden popups, so a dialog that is hidden and shown again gets
        // centered again.
        seenPopups.RemoveWhere(h => !IsWindow(h) || !IsWindowVisible(h));
    }

    // Makes the dialog a visible child of the host form and pins it to its
    // measured size at the form's origin.
    private static void EmbedInHost(IntPtr hwnd, IntPtr host)
    {
        // No-op for a zero handle, a zero host or a dead window.
        if (hwnd == IntPtr.Zero || host == IntPtr.Zero || !IsWindow(hwnd)) return;
        int style = GetWindowLong(hwnd, GWL_STYLE);
        // Swaps the top-level frame styles for child styles, so the dialog draws without a caption
        // or border inside the form.
        style &= ~(WS_POPUP | WS_CAPTION | WS_THICKFRAME | WS_SYSMENU);
        style |= (WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS);
        SetWindowLong(hwnd, GWL_STYLE, style);
        // Reparents only when needed, so repeated calls leave an embedded dialog alone.
        if (GetParent(hwnd) != host) SetParent(hwnd, host);
        // SWP_FRAMECHANGED makes Windows recalculate the non-client area after the style change.
        SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        if (!IsWindowVisible(hwnd)) ShowWindow(hwnd, SW_SHOWNA);
        // Skipped until the size is measured. Either branch leaves the dialog at the form's origin
        // at nativeW x nativeH, with the form's client area the same size.
        if (nativeW > 0 && nativeH > 0)
        {
            hostForm.ClientSize = new Size(nativeW, nativeH);
            RECT cur;
            if (!GetWindowRect(hwnd, out cur) || cur.Right - cur.Left != nativeW || cur.Bottom - cur.Top != nativeH)
                MoveWindow(hwnd, 0, 0, nativeW, nativeH, true);
            else SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        }
    }

    private static string Describe(IntPtr hwnd)
    {
        // Returns "null" for zero or dead handles; class names are cut to 63 characters.
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd)) return "null";
        StringBuilder cls = new StringBuilder(64); GetClassName(hwnd, cls, 64);
        RECT r; GetWindowRect(hwnd, out r);
        return string.Format("hwnd=0x{0:X} class={1} {2}x{3}", hwnd.ToInt32(), cls, r.Right - r.Left, r.Bottom - r.Top);
    }

    // ------------------------------------------------------------------
    // DLL callbacks, forwarded to the host
    // ------------------------------------------------------------------
    private static void OnDllSwitch(int a, int b)
    {
        Log("DLL switch a=" + a + " b=" + b);
        SendToHost((byte)'S', new byte[] { (byte)a, (byte)b });
    }
    /// <summary>
    /// Sends a one-byte 'E' frame; e=260 is sent as 4.
    /// </summary>
    private static void OnDllEvent(int e)
    {
        Log("DLL event " + e);
        SendToHost((byte)'E', new byte[] { (byte)e });
    }

    /// <summary>
    /// Frames are one command byte, a 16-bit little-endian length, then the payload. Exceptions are
    /// logged rather than thrown, so a pipe error never unwinds into the caller.
    /// </summary>
    private static void SendToHost(byte cmd, byte[] payload)
    {
        try
        {
            // Frames are silently dropped before the ready message or once the pipe is gone.
            if (!handshakeDone || pipe == null || !pipe.IsConnected) return;
            byte[] f = new byte[3 + payload.Length];
            f[0] = cmd;
            f[1] = (byte)(payload.Length & 0xFF);
            f[2] = (byte)(payload.Length >> 8);
            Array.Copy(payload, 0, f, 3, payload.Length);
            // Keep each framed write indivisible.
            lock (pipeWriteLock)
            {
                pipe.Write(f, 0, f.Length);
                pipe.Flush();
            }
        }
        catch (Exception ex) { Log("SendToHost: " + ex.Message); }
    }

    /// <summary>
    /// Returns the first of the top rows (at most 96, and at most h - 8) in
    /// which at least 88% of the sampled pixels are dark, or 0 if none is.
    /// </summary>
    private static int FindContentTop(byte[] bgra, int w, int h)
    {
        // A height of 8 or less gives no rows to search, and the method returns 0.
        int searchRows = Math.Min(96, h - 8);
        for (int y = 0; y < searchRows; y++)
        {
            int dark = 0, n = 0;
            // Samples every second pixel: a 480-wide row gives 240 samples, so 212 dark samples
            // (88%) pass and 211 (87%) don't.
            for (int x = 0; x < w; x += 2)
            {
                int p = (y * w + x) * 4;
                byte b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                n++;
                // A pixel is dark only if all three channels are below 40.
                if (r < 40 && g < 40 && b < 40) dark++;
            }
            if (n > 0 && dark * 100 / n >= 88) return y;
        }
        return 0;
    }

    // LCD inset as fractions of a 536x382 dialog.
    private static void LcdInset(int dialogW, int dialogH, out int x, out int y, out int w, out int h)
    {
        // A 536x382 dialog gets the 20,10 480x320 inset, and other sizes scale in proportion,
        // rounded.
        x = (int)(dialogW * (20.0 / 536) + 0.5);
        y = (int)(dialogH * (10.0 / 382) + 0.5);
        w = (int)(dialogW * (480.0 / 536) + 0.5);
        h = (int)(dialogH * (320.0 / 382) + 0.5);
        // Rounding can push the inset past the edge, so width and height are clamped; e.g. a
        // 1072x764 dialog gives 40,20 and 960x640.
        if (x + w > dialogW) w = dialogW - x;
        if (y + h > dialogH) h = dialogH - y;
        // Dialogs too small for an 8x8 inset are used whole.
        if (w < 8 || h < 8) { x = 0; y = 0; w = dialogW; h = dialogH; }
    }

    // ------------------------------------------------------------------
    // capture
    //
    // PrintWindow of the LCD child (or of the whole dialog when no child was
    // found) into a cached bitmap, cropped to the LCD and published to the
    // shared framebuffer, at most every 33 ms unless forced.
    // ------------------------------------------------------------------
    private static void Capture(bool force)
    {
        // Capture needs a live dialog and a framebuffer view.
        if (c10Hwnd == IntPtr.Zero || !IsWindow(c10Hwnd) || fb == null) return;
        // The LCD child may appear after ShowC10GUI; re-resolve it each time.
        EnsureLcdChild(c10Hwnd);

        long nowMs = capClock.ElapsedMilliseconds;
        // Takes at most one frame per 33 ms, about 30 per second; force skips the throttle, and
        // lastCapMs advances only when a capture goes ahead.
        if (!force && nowMs - lastCapMs < 33) return;
        lastCapMs = nowMs;

        RECT wr;
        if (GetWindowRect(c10Hwnd, out wr))
        {
            int cw = wr.Right - wr.Left, ch = wr.Bottom - wr.Top;
            // Any drift from the measured size is undone before the capture, so crop offsets stay
            // valid.
            if (cw != nativeW || ch != nativeH)
            {
                Log("dialog changed to " + Describe(c10Hwnd) + " parentIsHost="
                    + (GetParent(c10Hwnd) == hostForm.Handle) + "; pinning back");
                MoveWindow(c10Hwnd, 0, 0, nativeW, nativeH, true);
            }
        }

        // Prefer the native LCD child.
        IntPtr target = lcdChildHwnd != IntPtr.Zero ? lcdChildHwnd : c10Hwnd;
        RECT crect;
        // Nothing is published if the client rect can't be read or is under 8 pixels; the previous
        // frame stays in place.
        if (!GetClientRect(target, out crect)) return;
        int clientW = crect.Right - crect.Left, clientH = crect.Bottom - crect.Top;
        if (clientW < 8 || clientH < 8) return;
        if (capBmp == null || capBmp.Width != clientW || capBmp.Height != clientH)
        {
            if (capBmp != null) capBmp.Dispose();
            capBmp = new Bitmap(clientW, clientH, PixelFormat.Format32bppRgb);
            capBuf = new byte[clientW * clientH * 4];
        }
        using (Graphics g = Graphics.FromImage(capBmp))
        {
            // Clearing first leaves any area PrintWindow doesn't paint black instead of holding
            // the previous frame.
            g.Clear(Color.Black);
            IntPtr hdc = g.GetHdc();
            bool ok = PrintWindow(target, hdc, PW_RENDERFULLCONTENT);
            // If the full-content render fails, a plain PrintWindow is tried once.
            if (!ok) PrintWindow(target, hdc, 0);
            g.ReleaseHdc(hdc);
        }
        // Extract client pixels (capBmp IS the target's client size now).
        BitmapData bd = capBmp.LockBits(new Rectangle(0, 0, clientW, clientH),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            int rowBytes = clientW * 4;
            // Copies in one block when rows are unpadded, otherwise row by row to skip stride
            // padding.
            if (bd.Stride == rowBytes)
                Marshal.Copy(bd.Scan0, capBuf, 0, rowBytes * clientH);
            else
                for (int y = 0; y < clientH; y++)
                    Marshal.Copy(new IntPtr(bd.Scan0.ToInt64() + y * (long)bd.Stride),
                                 capBuf, y * rowBytes, rowBytes);
        }
        finally { capBmp.UnlockBits(bd); }

        // Native child: take its entire captured client. Dialog fallback:
        // crop the LCD inset and drop the light rows above its dark screen.
        lcdX = 0; lcdY = 0; lcdInnerY = 0;
        // Offsets are reset on every capture, so Mouse always maps points with the latest frame's
        // crop; the child branch leaves them at zero.
        int outW, outH, outBytes;
        if (target == lcdChildHwnd && lcdChildHwnd != IntPtr.Zero)
        {
            outW = clientW; outH = clientH; outBytes = clientW * clientH * 4;
            lcdW = clientW; lcdH = clientH;
            // The child branch reallocates on any length change; the inset branch below only grows
            // the buffer.
            if (capLcd == null || capLcd.Length != outBytes) capLcd = new byte[outBytes];
            Buffer.BlockCopy(capBuf, 0, capLcd, 0, outBytes);
        }
        else
        {
            LcdInset(clientW, clientH, out lcdX, out lcdY, out lcdW, out lcdH);
            int lcdBytes = lcdW * lcdH * 4;
            if (capLcd == null || capLcd.Length < lcdBytes) capLcd = new byte[lcdBytes];
            int capRow = clientW * 4, lcdRow = lcdW * 4;
            // Copies lcdH rows of lcdW pixels starting at column lcdX of row lcdY + y.
            for (int y = 0; y < lcdH; y++)
                Buffer.BlockCopy(capBuf, (lcdY + y) * capRow + lcdX * 4,
                                 capLcd, y * lcdRow, lcdRow);
            // E.g. a 320-row inset whose first dark row is 4 publishes 316 rows.
            lcdInnerY = FindContentTop(capLcd, lcdW, lcdH);
            outH = lcdH - lcdInnerY;
            // If trimming would leave fewer than 8 rows, the full inset is kept.
            if (outH < 8) { lcdInnerY = 0; outH = lcdH; }
            outW = lcdW; outBytes = outW * outH * 4;
            // This shifts the rows below the trimmed band to offset 0 in place. BlockCopy handles
            // overlapping source and destination, so copying within one array is sound.
            if (lcdInnerY > 0) Buffer.BlockCopy(capLcd, lcdInnerY * lcdRow, capLcd, 0, outBytes);
        }
        // Publish pixels first, then the size, then the sequence counter.
        fb.WriteArray(FB_HEADER, capLcd, 0, outBytes);
        // Offsets 4 and 8 hold the published width and height, which never exceed the target's
        // client size.
        fb.Write(4, outW); fb.Write(8, outH);
        // seq is a uint and wraps to 0 after 4,294,967,295 frames.
        seq++; fb.Write(12, seq);
    }

    // ------------------------------------------------------------------
    // inbound commands
    // ------------------------------------------------------------------
    private static void Drain()
    {
        // Once running is false, Drain only closes the form.
        if (!running) { if (hostForm != null && !hostForm.IsDisposed) hostForm.Close(); return; }
        try
        {
            // Re-acquire and re-embed the dialog if it was destroyed;
            // re-show it if it was hidden.
            if (c10Hwnd != IntPtr.Zero && !IsWindow(c10Hwnd))
            {
                c10Hwnd = GetC10CWnd();
                EmbedInHost(c10Hwnd, hostForm.Handle);
            }
            else if (c10Hwnd != IntPtr.Zero && !IsWindowVisible(c10Hwnd))
                ShowWindow(c10Hwnd, SW_SHOWNA);
            // Losing the pipe stops the loop.
            if (pipe == null || !pipe.IsConnected) { running = false; return; }
            // Waits for the 3 header bytes; the payload reads below block until all len bytes
            // arrive.
            while (SafeAvail(pipe) >= 3)
            {
                int cmd = pipe.ReadByte();
                // The length is little-endian, e.g. 3F 00 gives 63. A -1 from ReadByte at end of
                // stream makes len negative, which the next check catches.
                int len = pipe.ReadByte() | (pipe.ReadByte() << 8);
                // Lengths over 256 stop the loop.
                if (len < 0 || len > 256) { running = false; return; }
                // At least one byte, so zero-length commands such as quit still get an array.
                byte[] payload = new byte[Math.Max(len, 1)];
                int got = 0;
                while (got < len)
                {
                    int r = pipe.Read(payload, got, len - got);
                    // End of stream mid-payload stops the loop.
                    if (r <= 0) { running = false; return; }
                    got += r;
                }
                Handle(cmd, payload, len);
            }
        }
        catch (Exception ex) { Log("drain " + ex.Message); running = false; }
    }

    private static int SafeAvail(PipeStream p)
    {
        try
        {
            int avail;
            // This is a non-blocking peek at the bytes waiting in the pipe. The peek fails once the
            // host has closed its end, which ends the loop; an exception reads as 0, so Drain
            // simply waits for the next tick.
            if (PeekNamedPipe(p.SafePipeHandle.DangerousGetHandle(), IntPtr.Zero, 0, IntPtr.Zero, out avail, IntPtr.Zero))
                return avail;
            // A failed peek means the pipe is broken: it stops the loop and reports 0 bytes.
            running = false;
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Used only to limit how often packets are logged.
    /// </summary>
    private static int elecCount = 0, tempCount = 0;

    /// <summary>
    /// n is the payload length, since buf has one extra byte when n is 0; unknown commands are
    /// ignored.
    /// </summary>
    private static void Handle(int cmd, byte[] buf, int n)
    {
        switch (cmd)
        {
            case 2:    // electrical packet
                // Packets under 63 bytes are dropped. Pinning keeps the array's address fixed for
                // the native call.
                if (n >= 63 && C10TransferElectrical != null)
                {
                    GCHandle pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
                    try { C10TransferElectrical(pin.AddrOfPinnedObject()); }
                    finally { pin.Free(); }
                    // Logs the first packet, then whenever the count reaches a multiple of 200.
                    if (elecCount++ == 0 || elecCount % 200 == 0)
                        Log("elec packets=" + elecCount + " hex=" + BitConverter.ToString(buf, 0, Math.Min(n, 24)));
                }
                break;
            case 3:    // temperature packet
                if (n >= 63 && C10TransferTemperature != null)
                {
                    GCHandle pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
                    try { C10TransferTemperature(pin.AddrOfPinnedObject()); }
                    finally { pin.Free(); }
                    // Only the first temperature packet is logged.
                    if (tempCount++ == 0)
                        Log("temp packets=" + tempCount);
                }
                break;
            case 5:    // quit
                running = false;
                break;
            // Three little-endian int32 fields at offsets 0, 4 and 8.
            case 6:    // mouse x:i32, y:i32, type:i32
                if (n >= 12)
                    Mouse(BitConverter.ToInt32(buf, 0), BitConverter.ToInt32(buf, 4), BitConverter.ToInt32(buf, 8));
                break;
        }
    }

    private static void Mouse(int x, int y, int type)
    {
        // Mouse needs a live dialog; the same target rule as Capture picks the LCD child when
        // there is one.
        if (c10Hwnd == IntPtr.Zero || !IsWindow(c10Hwnd)) return;
        EnsureLcdChild(c10Hwnd);
        IntPtr target = lcdChildHwnd != IntPtr.Zero ? lcdChildHwnd : c10Hwnd;
        // The point arrives in the coordinates of the published image. Adding back the crop offset
        // and the trimmed light rows gives target-client coordinates. For example, with the dialog
        // fallback, lcdX=20, lcdY=10 and lcdInnerY=4, the point (5, 5) becomes (25, 19).
        POINT p; p.X = x + lcdX; p.Y = y + lcdY + lcdInnerY;
        // Finds the deepest direct child under the point, skipping hidden or disabled ones; zero
        // means the point lies outside the target, and then the target receives the message
        // itself.
        IntPtr lw = ChildWindowFromPointEx(target, p, CWP_SKIPINVISIBLE | CWP_SKIPDISABLED);
        if (lw == IntPtr.Zero) lw = target;
        // Converts the point into the child's client coordinates.
        if (lw != target) MapWindowPoints(target, lw, ref p, 1);
        // Packs y into the high word and x into the low word, e.g. (25, 19) gives 0x00130019.
        IntPtr lp = new IntPtr((p.Y << 16) | (p.X & 0xFFFF));
        switch (type)
        {
            // Type 1 is a left-button press with MK_LBUTTON set, type 2 a release, and any other
            // value a move.
            case 1: PostMessage(lw, WM_LBUTTONDOWN, new IntPtr(MK_LBUTTON), lp); break;
            case 2: PostMessage(lw, WM_LBUTTONUP, IntPtr.Zero, lp); break;
            default: PostMessage(lw, WM_MOUSEMOVE, IntPtr.Zero, lp); break;
        }
    }

    private static void WriteU8(Stream s, byte v)
    {
        s.WriteByte(v);
    }

    /// <summary>
    /// Writes the low byte first, e.g. 0x12345678 goes out as 78 56 34 12.
    /// </summary>
    private static void WriteU32(Stream s, uint v)
    {
        s.WriteByte((byte)v);
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 24));
    }

    /// <summary>
    /// Checked by the message loop in Main, which discards it.
    /// </summary>
    private const uint WM_QUIT = 0x0012;

    // ------------------------------------------------------------------
    // child control discovery
    //
    // The largest visible child of the dialog whose client area is at least
    // 200x200 is taken as the LCD.
    // ------------------------------------------------------------------
    private static void EnsureLcdChild(IntPtr dlg)
    {
        // The cached child is kept while it is alive and its direct parent is dlg.
        // EnumChildWindows also lists deeper descendants, and one chosen from a deeper level fails
        // the parent test, so it is looked up again on every call.
        if (lcdChildHwnd != IntPtr.Zero && IsWindow(lcdChildHwnd) && GetParent(lcdChildHwnd) == dlg)
            return;
        lcdChildHwnd = IntPtr.Zero;
        int bestArea = 0;
        EnumChildWindows(dlg, delegate(IntPtr child, IntPtr lp)
        {
            if (!IsWindowVisible(child)) return true;
            RECT cr; if (!GetClientRect(child, out cr)) return true;
            int w = cr.Right - cr.Left, h = cr.Bottom - cr.Top;
            if (w < 200 || h < 200) return true;
            int area = w * h;
            // Only strictly larger areas replace the pick, so among equal areas the first one
            // enumerated wins; if no child reaches 200x200, the handle stays zero and the whole
            // dialog is captured.
            if (area > bestArea) { bestArea = area; lcdChildHwnd = child; }
            return true;
        }, IntPtr.Zero);
        if (lcdChildHwnd != IntPtr.Zero)
            Log("lcd child " + Describe(lcdChildHwnd));
    }
}
