/*
 * Runs as a separate process that shows Explorer context menus on request. A background thread
 * reads request lines from standard input and posts each one to the UI thread, where State
 * deserializes it, dispatches on Op and writes a one-line JSON reply. Menus built by "menu" and
 * "new" are stored under an id, so that later "invoke" and "release" requests can refer to them. A
 * "popup" request builds, tracks and invokes a menu all within one request. After a command runs,
 * a timer hands the foreground back to the requesting window. Once input closes, the process exits
 * when no request is running and no other visible window of the process remains, but never later
 * than two hours after the close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Runs Explorer context menus in a separate process. It answers one JSON
/// request per line on standard input with one JSON reply per line on
/// standard output.
/// </summary>
internal static class ShellMenuHost
{
    private const uint SEM_FAILCRITICALERRORS = 0x0001;
    private const uint SEM_NOGPFAULTERRORBOX = 0x0002;
    private const uint SEM_NOOPENFILEERRORBOX = 0x8000;
    private const uint TH32CS_SNAPPROCESS = 0x00000002;

    public static int Run()
    {
        // Set before any shell menu code loads, so critical errors, fault boxes and open-file
        // errors do not appear as dialogs in a process that has no visible window.
        SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX);
        ApplicationConfiguration.Initialize();
        // Created on the thread that later runs Application.Run, so its handle and every request
        // posted through it belong to that UI thread.
        using var window = new HostWindow();
        // AutoFlush and the "\n" newline send each reply to the reader as one complete line as
        // soon as it is written; UTF8Encoding(false) writes no byte-order mark in front of the
        // first reply.
        var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var host = new State(window, output);

        var thread = new Thread(() =>
        {
            try
            {
                // ReadLine blocks this thread, not the UI thread, and returns null at end of
                // input, which ends the loop.
                while (input.ReadLine() is { } line)
                {
                    // Empty lines and lines over 4 * 1024 * 1024 = 4,194,304 characters are
                    // dropped without any reply.
                    if (line.Length == 0 || line.Length > 4 * 1024 * 1024)
                    {
                        continue;
                    }
                    var request = line;
                    // BeginInvoke queues the work without waiting, so reading continues even while
                    // a menu is being tracked on the UI thread.
                    window.BeginInvoke(() => host.Enqueue(request));
                }
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
            {
            }
            // Posted after every request already queued, so InputClosed runs only after them; the
            // exception is ignored if the window can no longer accept posts.
            try { window.BeginInvoke(host.InputClosed); }
            catch (InvalidOperationException) { }
        })
        { IsBackground = true, Name = "Shell menu requests" };
        thread.Start();
        // Pumps messages until TryExit calls Context.ExitThread; the reader thread is a background
        // thread, so it does not keep the process alive after this returns.
        Application.Run(host.Context);
        return 0;
    }

    /// <summary>
    /// Owns one long-lived window created once, at host startup, on the UI
    /// thread. It is never shown; it exists only so each menu has a valid
    /// parent window.
    /// </summary>
    private sealed class HostWindow : Form
    {
        /// <summary>
        /// Non-null only while a popup is being tracked, which is the only time WndProc forwards
        /// messages.
        /// </summary>
        public ShellContextMenu? Tracking;

        public HostWindow()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Text = "BrariVo · Windows menu";
            Bounds = new(0, 0, 1, 1);
            // Reading Handle creates the native window now, so BeginInvoke and the menu parent
            // handles work before the window is ever shown.
            _ = Handle;
        }

        /// <summary>WS_EX_TOOLWINDOW keeps the parking window off the taskbar.</summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var value = base.CreateParams;
                value.ExStyle |= 0x00000080;
                return value;
            }
        }

        /// <summary>
        /// Always passes false, so Show or Visible = true can never make this window visible.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }

        /// <summary>Passes owner-drawn menu notifications on to the menu being tracked.</summary>
        protected override void WndProc(ref Message m)
        {
            // Only these four message ids are forwarded; if the menu does not handle one, default
            // processing runs as usual.
            if (Tracking is { } menu && m.Msg is 0x002B or 0x002C or 0x0117 or 0x0120
                && menu.HandleMessage(m.Msg, m.WParam, m.LParam, out var reply))
            {
                // The reply for 0x0120 comes from the menu itself, 0x0117 reports zero, and the
                // other two report 1.
                m.Result = m.Msg == 0x0120 ? reply : m.Msg == 0x0117 ? IntPtr.Zero : (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>Positions the window before any menu is shown, so the menu
        /// appears on the right monitor.</summary>
        public void MoveTo(int x, int y)
        {
            // Keeps the 1x1 size and only changes the position to the request's screen point.
            SetWindowPos(Handle, IntPtr.Zero, x, y, 1, 1, 0x0010 | 0x0004);
        }
    }

    /// <summary>
    /// Event-driven handling on the UI thread. Each request gets its own try
    /// block; a failed request always still gets a reply, and the process only
    /// quits once input is closed and nothing is still running.
    /// </summary>
    private sealed class State(HostWindow window, StreamWriter output)
    {
        public readonly ApplicationContext Context = new();
        /// <summary>
        /// Open menus by id; order lists the ids in creation order so Keep can evict the oldest,
        /// and it may still hold ids that were already released.
        /// </summary>
        private readonly Dictionary<int, ShellContextMenu> menus = [];
        private readonly Queue<int> order = [];
        /// <summary>
        /// A request that arrives while another is being handled is only appended here. This can
        /// happen when menu tracking pumps messages and runs a queued BeginInvoke. The outer loop
        /// in Enqueue handles it afterwards instead of nesting it.
        /// </summary>
        private readonly Queue<string> queue = [];
        private int nextMenu;
        /// <summary>
        /// Counts requests currently inside Do; TryExit will not quit while it is above zero.
        /// </summary>
        private int depth;
        private bool draining;
        private bool inputClosed;
        private DateTime closedUtc;
        private System.Windows.Forms.Timer? exitTimer;
        private System.Windows.Forms.Timer? returnTimer;
        private const int KeptMenus = 4;

        public void Enqueue(string line)
        {
            queue.Enqueue(line);
            if (draining)
            {
                return;
            }
            draining = true;
            try
            {
                while (queue.TryDequeue(out var next))
                {
                    Handle(next);
                }
            }
            finally
            {
                draining = false;
            }
            // Runs only after the queue is empty, so an input close that arrived while handling
            // takes effect now.
            TryExit();
        }

        private void Handle(string line)
        {
            ShellMenuRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<ShellMenuRequest>(line, ShellMenuRules.Json);
            }
            catch (JsonException)
            {
                // Malformed JSON, or a literal null, gets no reply at all, because there is no Seq
                // to answer.
                return;
            }
            if (request is null)
            {
                return;
            }

            depth++;
            ShellMenuReply reply;
            try
            {
                reply = Do(request);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                reply = new ShellMenuReply { Seq = request.Seq, Error = Message(exception) };
            }
            finally
            {
                depth--;
            }
            output.WriteLine(JsonSerializer.Serialize(reply, ShellMenuRules.Json));
        }

        private ShellMenuReply Do(ShellMenuRequest request)
        {
            switch (request.Op)
            {
                case "ping":
                    return new ShellMenuReply { Seq = request.Seq, Ok = true, Pid = Environment.ProcessId };

                case "menu":
                {
                    var menu = Build(request);
                    // Keep runs before Read, so the menu stays stored under its id even if Read
                    // throws; it is disposed later by eviction.
                    var id = Keep(menu);
                    var items = menu.Read(out var hidden);
                    return new ShellMenuReply { Seq = request.Seq, Ok = true, Menu = id, Items = items, Hidden = hidden, Pid = Environment.ProcessId };
                }

                case "new":
                {
                    var menu = ShellContextMenu.ForNew(request.Folder);
                    var id = Keep(menu);
                    var items = menu.Read(out var hidden);
                    // The interesting entries live one level down, under "New".
                    if (items.Length == 1 && items[0].Children is { } children)
                    {
                        items = children;
                    }
                    return new ShellMenuReply { Seq = request.Seq, Ok = true, Menu = id, Items = items, Hidden = hidden, Pid = Environment.ProcessId };
                }

                case "invoke":
                {
                    if (!menus.TryGetValue(request.Menu, out var menu))
                    {
                        // The id may have been released, or evicted by Keep once newer menus
                        // pushed it out.
                        throw new InvalidOperationException("That menu has closed; open it again.");
                    }
                    // The window is moved and brought forward before invoking; ReturnForeground
                    // then starts a timer that later hands focus back to request.Owner.
                    window.MoveTo(request.X, request.Y);
                    SetForegroundWindow(window.Handle);
                    menu.Invoke(request.Command, window.Handle, request.X, request.Y, request.Shift, request.Ctrl);
                    ReturnForeground(request.Owner);
                    return new ShellMenuReply { Seq = request.Seq, Ok = true };
                }

                case "popup":
                {
                    // A popup menu is never stored: the using disposes it when this case ends, so
                    // its reply carries no menu id.
                    using var menu = Build(request);
                    window.MoveTo(request.X, request.Y);
                    SetForegroundWindow(window.Handle);
                    window.Tracking = menu;
                    int id;
                    try
                    {
                        id = menu.Track(window.Handle, request.X, request.Y);
                    }
                    finally
                    {
                        // Cleared in finally, so WndProc stops forwarding messages even if Track
                        // throws.
                        window.Tracking = null;
                        PostMessage(window.Handle, 0, IntPtr.Zero, IntPtr.Zero);
                    }
                    // An id of 0 or less means nothing was picked; passing after = 0 lets the
                    // foreground go back on the first tick, about 100 ms later.
                    if (id <= 0)
                    {
                        ReturnForeground(request.Owner, 0);
                        return new ShellMenuReply { Seq = request.Seq, Ok = true };
                    }
                    // The name is read before Invoke; an empty name is reported as "a command".
                    var picked = menu.Name(id);
                    menu.Invoke(id, window.Handle, request.X, request.Y, false, false);
                    ReturnForeground(request.Owner);
                    return new ShellMenuReply
                    {
                        Seq = request.Seq,
                        Ok = true,
                        Picked = picked.Length > 0 ? picked : "a command",
                    };
                }

                case "release":
                {
                    // Releasing an unknown id still succeeds.
                    if (menus.Remove(request.Menu, out var dropped))
                    {
                        dropped.Dispose();
                    }
                    return new ShellMenuReply { Seq = request.Seq, Ok = true };
                }

                // Without the variable set to exactly "1", these ops fall through to default and
                // fail as unknown requests.
                case "fail" when Environment.GetEnvironmentVariable("BRARIVO_SHELL_MENU_TEST") == "1":
                {
                    // Test-only: prove the client restarts after a hard pipeline death.
                    Process.GetCurrentProcess().Kill();
                    // Kill ends the process, so this return is never reached.
                    return new ShellMenuReply();
                }

                case "hang" when Environment.GetEnvironmentVariable("BRARIVO_SHELL_MENU_TEST") == "1":
                {
                    // Test-only: prove the client abandons a reply that never arrives.
                    Thread.Sleep(Timeout.Infinite);
                    return new ShellMenuReply();
                }

                default:
                    throw new InvalidOperationException("Unknown request.");
            }
        }

        /// <summary>
        /// A non-empty Folder selects that folder's background menu; otherwise the menu is built
        /// for the items in Paths.
        /// </summary>
        private ShellContextMenu Build(ShellMenuRequest request) =>
            request.Folder.Length > 0
                ? ShellContextMenu.ForBackground(request.Folder, window.Handle, request.Extended)
                : ShellContextMenu.ForItems(request.Paths, window.Handle, request.Extended);

        /// <summary>
        /// Holds enumerations open, because a later request refers back by id.
        /// Only the most recent few are kept; older ones are disposed.
        /// </summary>
        private int Keep(ShellContextMenu menu)
        {
            // Ids start at 1. On the fifth Keep, Count is 5, which is more than 4, so id 1 is
            // dequeued and disposed. Ids already released are dequeued without counting toward the
            // limit.
            var id = ++nextMenu;
            menus[id] = menu;
            order.Enqueue(id);
            while (menus.Count > KeptMenus && order.TryDequeue(out var oldest))
            {
                if (menus.Remove(oldest, out var older))
                {
                    older.Dispose();
                }
            }
            return id;
        }

        /// <summary>
        /// Gives the foreground back to the app that asked for a menu command
        /// once the launch it starts is up. Polls briefly and stops as soon as
        /// another window has the foreground.
        /// </summary>
        private void ReturnForeground(long owner, int after = 600)
        {
            // An owner of 0 means there is no window to hand the foreground back to.
            if (owner == 0)
            {
                return;
            }
            // A newer call replaces the older timer, so only the latest launch is watched.
            returnTimer?.Dispose();
            var started = DateTime.Now;
            returnTimer = new System.Windows.Forms.Timer { Interval = 100 };
            returnTimer.Tick += (_, _) =>
            {
                var current = GetForegroundWindow();
                // Done: the launch went through here, or someone else moved on.
                if (current != window.Handle && current != nint.Zero)
                {
                    returnTimer?.Stop();
                    return;
                }
                // Give Explorer time to start the program before stealing focus.
                var elapsed = (DateTime.Now - started).TotalMilliseconds;
                // With after = 600, ticks at 100 to 500 ms just wait. After that, the timer keeps
                // waiting only while a fresh child has no window, up to 6000 ms, and then gives
                // the foreground to owner.
                if (elapsed < after || (elapsed < 6000 && StartingChild(started)))
                {
                    return;
                }
                returnTimer?.Stop();
                SetForegroundWindow((nint)owner);
            };
            returnTimer.Start();
        }

        /// <summary>
        /// A just-launched child with no window yet signals that the launch is
        /// still in flight. Direct children only.
        /// </summary>
        private static bool StartingChild(DateTime since)
        {
            foreach (var candidate in ChildProcesses())
            {
                try
                {
                    using var process = Process.GetProcessById(candidate);
                    // The one-second margin also counts a child started just before the timer
                    // began.
                    if (!process.HasExited && process.StartTime >= since.AddSeconds(-1)
                        && process.MainWindowHandle == nint.Zero)
                    {
                        return true;
                    }
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
                {
                    // Already gone, or not ours to look at.
                }
            }
            return false;
        }

        private static List<int> ChildProcesses()
        {
            var children = new List<int>();
            var mine = (uint)Environment.ProcessId;
            // A return value of -1 means no snapshot was taken, and the result is an empty list.
            var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (snapshot == new IntPtr(-1))
            {
                return children;
            }
            try
            {
                // dwSize must be set before Process32FirstW; the loop collects at most 64 direct
                // children.
                var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
                for (var found = Process32FirstW(snapshot, ref entry); found && children.Count < 64; found = Process32NextW(snapshot, ref entry))
                {
                    if (entry.th32ParentProcessID == mine)
                    {
                        children.Add((int)entry.th32ProcessID);
                    }
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }
            return children;
        }

        public void InputClosed()
        {
            inputClosed = true;
            closedUtc = DateTime.UtcNow;
            // Retries every 2 seconds, because a running request or a visible window can hold off
            // the exit.
            exitTimer = new System.Windows.Forms.Timer { Interval = 2000 };
            exitTimer.Tick += (_, _) => TryExit();
            exitTimer.Start();
            TryExit();
        }

        private void TryExit()
        {
            // Also blocks exit when the timer fires inside a nested message loop while a request
            // is still running.
            if (!inputClosed || draining || depth > 0)
            {
                return;
            }
            // While another visible window of this process is still up, keep
            // running, but no longer than two hours after input closed.
            if (OwnWindowVisible() && DateTime.UtcNow - closedUtc < TimeSpan.FromHours(2))
            {
                return;
            }
            exitTimer?.Stop();
            returnTimer?.Stop();
            // Every kept menu is disposed before the message loop ends.
            foreach (var menu in menus.Values)
            {
                menu.Dispose();
            }
            menus.Clear();
            Context.ExitThread();
        }

        private bool OwnWindowVisible()
        {
            var visible = false;
            var me = (uint)Environment.ProcessId;
            EnumWindows((hwnd, _) =>
            {
                // Returning false stops EnumWindows at the first match.
                if (hwnd != window.Handle && IsWindowVisible(hwnd) && GetWindowThreadProcessId(hwnd, out var pid) != 0 && pid == me)
                {
                    visible = true;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return visible;
        }

        /// <summary>
        /// Expected failures keep their own message; anything else is prefixed
        /// with its type name.
        /// </summary>
        private static string Message(Exception exception) => exception switch
        {
            FileNotFoundException or DirectoryNotFoundException or ArgumentException or InvalidOperationException => exception.Message,
            COMException com => $"Windows refused ({com.HResult:X8}). {com.Message}".Trim(),
            _ => exception.GetType().Name + ": " + exception.Message,
        };
    }

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>
    /// Field order, the Unicode charset and the 260-character name must match the native structure
    /// that Process32FirstW and Process32NextW fill in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize; public uint cntUsage; public uint th32ProcessID;
        public IntPtr th32DefaultHeapID; public uint th32ModuleID; public uint cntThreads;
        public uint th32ParentProcessID; public int pcPriClassBase; public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool PostMessage(nint hwnd, int message, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint SetErrorMode(uint mode);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
}
