/*
 * Runs a per-user tray icon that reports the background index service's state and opens, searches
 * in or closes the registered viewer. Run first tries to hand off to that viewer with
 * --background, and starts the tray itself only when the viewer lives in the install folder, fails
 * the HasHost check or cannot be started. A session-local mutex then lets one tray per session
 * run, and its menu is refreshed every ten seconds until Quit is chosen or the service reports not
 * installed. Open and Quit match viewer processes by full image path. RelinquishLegacyTray
 * separately closes a matching tray process of the same user and session.
 */
namespace BrariVo;

internal static class IndexTray
{
    /// <summary>
    /// The message the "Search everywhere" tray item posts to a running viewer; zero, which no
    /// message matches, where the system has no user32 to register it (Mono).
    /// </summary>
    public static readonly uint FindMessage = RegisterFindMessage();

    /// <summary>
    /// RegisterWindowMessage gives every process the same value for the same name, so tray and
    /// viewer agree on the message without a shared constant; a missing user32 or entry point
    /// yields zero instead of throwing.
    /// </summary>
    private static uint RegisterFindMessage()
    {
        try { return RegisterWindowMessage("BrariVo.FindEverywhere"); }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }
    /// <summary>
    /// Callback for EnumWindows; returning true keeps the enumeration going.
    /// </summary>
    private delegate bool EnumWindowProc(IntPtr window, IntPtr parameter);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr window, uint message, IntPtr w, IntPtr l);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, uint message, IntPtr w, IntPtr l);

    public static int Run()
    {
        // Looks up the viewer registered under the current user's SID; a missing SID, no entry or
        // a registered path that no longer exists leaves viewer null.
        var config = IndexServiceConfig.LoadInstalled();
        var user = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
        var viewer = user != null && config.Viewers.TryGetValue(user, out var registered) && System.IO.File.Exists(registered) ? registered : null;
        // The trailing backslash stops a sibling folder sharing the prefix from matching, e.g.
        // with Folder C:\A, C:\AB\v.exe is not treated as inside it.
        if (viewer != null && !viewer.StartsWith(IndexServiceSetup.Folder + "\\", StringComparison.OrdinalIgnoreCase)
            && ApplicationCapabilities.HasHost(viewer))
        {
            try
            {
                // The viewer starts hidden in its own folder and the tray returns at once without
                // tracking it; a Win32Exception from starting falls through to running the tray
                // here.
                var start = new System.Diagnostics.ProcessStartInfo(viewer, "--background") { UseShellExecute = false, CreateNoWindow = true,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(viewer)! };
                System.Diagnostics.Process.Start(start)?.Dispose();
                return 0;
            }
            catch (System.ComponentModel.Win32Exception) { }
        }

        // Local\ scopes the mutex to this session, so a second tray in the same session sees first
        // false and exits with 0; the using keeps the handle open for the tray's lifetime.
        using var instance = new Mutex(true, @"Local\BrariVo.Tray", out bool first);
        if (!first) return 0;
        ApplicationConfiguration.Initialize();
        // Config and viewer are read again once this instance owns the mutex, so the menu uses the
        // registration as it stands now.
        config = IndexServiceConfig.LoadInstalled();
        viewer = user != null && config.Viewers.TryGetValue(user, out registered) && System.IO.File.Exists(registered) ? registered : null;
        var icon = new NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "BrariVo index: starting",
            Visible = true
        };
        // A disabled item used only as a status line; Refresh rewrites its text.
        var state = new ToolStripMenuItem(viewer == null ? "Index: viewer unavailable" : "Index: starting…") { Enabled = false };
        try
        {
            var menu = new ContextMenuStrip { ShowItemToolTips = true };
            menu.Items.Add(state);
            menu.Items.Add(new ToolStripSeparator());
            // Open, Search and double-click exist only with a viewer; Quit is always added and may
            // receive null.
            if (viewer != null)
            {
                menu.Items.Add("Open BrariVo", null, (_, _) => Open(viewer, false));
                menu.Items.Add("Search everywhere…", null, (_, _) => Open(viewer, true));
                icon.DoubleClick += (_, _) => Open(viewer, false);
                menu.Items.Add(new ToolStripSeparator());
            }
            menu.Items.Add(new ToolStripMenuItem("Quit BrariVo", null, (_, _) => Quit(viewer))
            {
                ToolTipText = "Closes BrariVo. The background index keeps running, so search is ready when BrariVo opens; Background service stops or removes it."
            });
            icon.ContextMenuStrip = menu;
            // A WinForms timer ticks on the UI thread, so Refresh may touch the menu and icon
            // directly; the direct call fills the status without waiting ten seconds.
            var timer = new System.Windows.Forms.Timer { Interval = 10000 };
            timer.Tick += (_, _) => Refresh();
            timer.Start();
            Refresh();
            // With no form, the message loop runs until Application.Exit from Quit or Refresh;
            // hiding the icon first removes it from the tray before Dispose.
            Application.Run();
            icon.Visible = false;
            return 0;
        }
        finally { icon.Dispose(); }

        // The status query with argument 800 runs on the thread pool so the UI thread keeps
        // pumping; the await resumes on the UI thread before the labels are set.
        async void Refresh()
        {
            var service = IndexClient.State(out _);
            // A service that is no longer installed ends the message loop, taking the tray away
            // with it.
            if (service == IndexServiceState.NotInstalled) { Application.Exit(); return; }
            var status = service == IndexServiceState.Running ? await Task.Run(() => IndexClient.Status(800)) : null;
            // Example: drives C:\ with 120000 files and D:\ with 30000 give "Index: 150,000 names
            // on C: D: · " and the state, with grouping from the current culture.
            var text = status != null ? $"Index: {status.Drives.Sum(d => d.Files):N0} names on {string.Join(" ", status.Drives.Select(d => d.Root.TrimEnd('\\')))} · {status.State}"
                : service == IndexServiceState.Running ? "Index: not answering" : "Index: service stopped";
            if (viewer == null) text = "Viewer unavailable · " + text;
            state.Text = text;
            // The tooltip is cut to its first 63 characters; the menu item keeps the full text.
            icon.Text = text.Length > 63 ? text[..63] : text;
        }
    }

    /// <summary>Closes a tray left behind by an earlier version: same session, an image under our own install
    /// folder, a command line with no argument besides --tray, and the same user.</summary>
    internal static void RelinquishLegacyTray()
    {
        var session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        var user = McpLink.Account;
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("BrariVo"))
        {
            using (process)
            {
                try
                {
                    // Skips this process and any in another session.
                    if (process.Id == Environment.ProcessId || process.SessionId != session) continue;
                    // Reading another process's module can throw; the catch below then skips that
                    // process.
                    var image = process.MainModule?.FileName;
                    if (image == null || !image.StartsWith(IndexServiceSetup.Folder + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                    var line = UpdateInstaller.CommandLine(process.Id);
                    // Only these two exact forms pass, e.g. "C:\F\BrariVo.exe" --tray or
                    // C:\F\BrariVo.exe --tray; any extra argument skips the process.
                    if (line != "\"" + image + "\" --tray" && line != image + " --tray") continue;
                    // A token that cannot be opened skips the process; the finally closes the
                    // handle even when the user check continues to the next one.
                    if (!OpenProcessToken(process.Handle, 8, out var token)) continue;
                    try
                    {
                        using var identity = new System.Security.Principal.WindowsIdentity(token);
                        if (identity.User?.Value != user) continue;
                    }
                    finally { CloseHandle(token); }
                    // Post WM_QUIT to every thread that owns one of its windows; give it a moment, then kill it.
                    var threads = new System.Collections.Generic.HashSet<uint>();
                    // Collects the owning thread of each top-level window of the process; the set
                    // keeps one entry per thread even with several windows.
                    EnumWindows((window, _) =>
                    {
                        var thread = GetWindowThreadProcessId(window, out var owner);
                        if (owner == process.Id) threads.Add(thread);
                        return true;
                    }, IntPtr.Zero);
                    foreach (var thread in threads) PostThreadMessage(thread, 0x0012, IntPtr.Zero, IntPtr.Zero);
                    // Waits up to 1.5 seconds for a clean exit, then kills it and waits up to 1.5
                    // seconds more.
                    if (!process.WaitForExit(1500)) { process.Kill(); process.WaitForExit(1500); }
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException) { }
            }
        }
    }

    private static void Quit(string? viewer)
    {
        // Closes the main window of each process whose full image path equals the viewer, ignoring
        // case; a same-named process at another path is left alone, and one whose module cannot be
        // read is skipped.
        if (viewer != null)
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(viewer)))
                try { if (string.Equals(process.MainModule?.FileName, viewer, StringComparison.OrdinalIgnoreCase)) process.CloseMainWindow(); }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
                finally { process.Dispose(); }
        // The index keeps running: Background service stops or removes it, which is where "stop" belongs.
        Application.Exit();
    }

    private static void Open(string viewer, bool find)
    {
        // The first matching process with a main window is restored, brought to the front and, for
        // a search, sent FindMessage; returning still runs the finally that disposes it.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(viewer)))
            try
            {
                if (process.MainWindowHandle == IntPtr.Zero || !string.Equals(process.MainModule?.FileName, viewer, StringComparison.OrdinalIgnoreCase)) continue;
                ShowWindow(process.MainWindowHandle, 9);
                SetForegroundWindow(process.MainWindowHandle);
                if (find) PostMessage(process.MainWindowHandle, FindMessage, IntPtr.Zero, IntPtr.Zero);
                return;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            finally { process.Dispose(); }
        // With no window found, a new viewer starts in its folder, with --find as its own argument
        // for a search; a failed start is ignored.
        var start = new System.Diagnostics.ProcessStartInfo(viewer) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(viewer)! };
        if (find) start.ArgumentList.Add("--find");
        try { System.Diagnostics.Process.Start(start)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
