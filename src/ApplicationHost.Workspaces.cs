/*
 * Runs a self-check of the workspace launcher and its global shortcut by injecting real key and
 * mouse input. It records each step as a name and pass flag and writes the result to
 * launcher-result.json before the host exits. The same code also answers MCP tool requests. It
 * marshals each request onto the dispatcher thread and runs apply_workspace requests one at a
 * time. It resolves which window a request targets, replays repeated workspace requests by
 * request_id, and keeps a log capped at 100 entries. All of it reads and changes shared host
 * state: windows, deferredWindows, Settings, workspaceMenu and hotkey.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    /// <summary>
    /// Each Check appends a {name, passed} entry to checks and throws on a failure, so the caller's
    /// catch records the error and no later step runs. The finally block puts keys, shortcut and
    /// windows back however far the run got.
    /// </summary>
    internal async Task ExerciseWorkspaceHotkeyAsync(MainForm owner, List<object> checks)
    {
        // Counts Opened events of the launcher, so a wait can tell a fresh opening from a menu
        // that was already visible.
        var opened = 0;
        // Ids of the windows open before the exercise; the finally block closes every window whose
        // id is not in this set.
        var initial = windows.Select(w => w.Record.Id).ToHashSet(StringComparer.Ordinal);

        void Check(bool passed, string name)
        {
            checks.Add(new { name, passed });
            if (!passed)
                throw new InvalidOperationException("Check failed: " + name);
        }

        void OnLauncherOpened(object sender, EventArgs e) => opened++;

        // The waits of this exercise are in seconds.
        Task WaitForAsync(Func<bool> ready, string text, int seconds) => WaitBrieflyAsync(ready, text, seconds);

        // One launcher key, pressed and released on the hardware path.
        void SendLauncherKey(Keys key) => TapKey(key);

        // Presses the bound Win+S chord on the hardware path and waits for the launcher.
        async Task OpenLauncherAsync()
        {
            // The wait needs opened to rise past this snapshot, so a launcher left visible from an
            // earlier step does not count as opened by this chord.
            var before = opened;
            // The presses are nested (Win down, S down, S up, Win up) so the hotkey sees S while
            // Win is held.
            HotkeyKey((byte)Keys.LWin, false);
            HotkeyKey((byte)Keys.S, false);
            HotkeyKey((byte)Keys.S, true);
            HotkeyKey((byte)Keys.LWin, true);
            await WaitForAsync(() => workspaceMenu.Visible && opened > before, "Win+S did not open the launcher.", 3);
        }

        // Sends a launcher letter and returns the window it opened.
        async Task<WindowEntry> OpenFromLauncherAsync(Keys letter)
        {
            // Any window not in this snapshot is taken as the one the letter opened; the wait
            // allows up to 10 seconds.
            var before = windows.ToHashSet();
            SendLauncherKey(letter);
            WindowEntry created = null;
            await WaitForAsync(() => (created = windows.FirstOrDefault(w => !before.Contains(w))) is not null,
                "The launcher letter " + letter + " did not open a window.", 10);
            return created;
        }

        // Attached before the try and detached in its finally, so the counter never outlives the
        // exercise.
        workspaceMenu.Opened += OnLauncherOpened;
        // Shell search windows already showing are excluded, so the later check only counts
        // windows Win+S newly brought up.
        var searchBefore = VisibleSearchWindows();
        try
        {
            // Injected input goes to the foreground window, so each hardware phase first makes the
            // BrariVo window own it.
            Check(await owner.FocusForHardwareExerciseAsync(), "the isolated BrariVo window owns the foreground before hardware input");
            hotkey.Apply("Win+S", true);
            // Apply reports success only through Status, so the check looks for "active" in it,
            // ignoring case.
            Check(hotkey.Status.Contains("active", StringComparison.OrdinalIgnoreCase), "requested Win+S binding becomes active");
            await OpenLauncherAsync();
            Check(!VisibleSearchWindows().Except(searchBefore).Any(), "Win+S does not also open Windows Search or Start");

            // Enumerable.Range('A', 26) gives 65 to 90, which are also the Keys values of the
            // letters; if rows use A and B, C is sent.
            var assigned = workspaceMenu.RowsForExercise.Select(row => row.Key).ToHashSet();
            SendLauncherKey((Keys)Enumerable.Range('A', 26).First(key => !assigned.Contains((char)key)));
            // Ctrl is held around F, so F here must not act as the Files letter.
            HotkeyKey((byte)Keys.LControlKey, false);
            SendLauncherKey(Keys.F);
            HotkeyKey((byte)Keys.LControlKey, true);
            // Nothing is expected to happen, so a short fixed delay replaces a wait before
            // checking that the launcher is still open and no window was added.
            await Task.Delay(100);
            Check(workspaceMenu.Visible && windows.Count == initial.Count, "an unknown letter and Ctrl+F leave the launcher open");
            SendLauncherKey(Keys.Escape);
            await WaitForAsync(() => !workspaceMenu.Visible, "Escape did not close the launcher.", 3);
            Check(!workspaceMenu.Visible, "the launcher accepts Escape from the keyboard");

            Check(await owner.FocusForHardwareExerciseAsync(), "BrariVo owns the foreground before testing the Search letter");
            await OpenLauncherAsync();
            var search = await OpenFromLauncherAsync(Keys.S);
            var searchTab = search.Form.View.ActiveTab;
            // The list pattern requires exactly one panel, and that panel must be of kind Search.
            Check(searchTab.Name == "Search" && search.Settings.Workspaces.Count == 1 && searchTab.Panels is [{ Kind: PanelKind.Search }],
                "S opens a new window with a single Search panel");
            var panelId = searchTab.Panels.Single().Id;
            // Focus moves asynchronously, so this waits until the new window is foreground and its
            // query field has focus. Then the check confirms the field's text is empty.
            await WaitForAsync(() => HotkeyForeground() == search.Form.Handle && search.Form.Interface.QueryFieldFocusedForExercise(panelId),
                "The new Search window did not take focus in the query field.", 10);
            Check(search.Form.Interface.QueryFieldFocusedForExercise(panelId) && search.Form.Interface.SearchState(panelId)?.Item1 == "",
                "the Search caret is ready in the empty field after S");
            // Closed here so later steps start with only the owner window.
            search.Form.Close();

            Check(await owner.FocusForHardwareExerciseAsync(), "BrariVo owns the foreground before testing the Files letter");
            await OpenLauncherAsync();
            var firstFiles = await OpenFromLauncherAsync(Keys.F);
            // The second F is sent only after the first Files window is foreground, so the
            // launcher opens again from that window.
            await WaitForAsync(() => HotkeyForeground() == firstFiles.Form.Handle, "The first Files window did not take the foreground.", 3);
            await OpenLauncherAsync();
            var secondFiles = await OpenFromLauncherAsync(Keys.F);
            // windows.Contains(firstFiles) shows the second F left the first window open, and the
            // differing active tab ids show the two panes are separate.
            Check(windows.Contains(firstFiles) && firstFiles.Form.View.ActiveTab.Id != secondFiles.Form.View.ActiveTab.Id
                && new[] { firstFiles, secondFiles }.All(window => window.Settings.Workspaces.Count == 1
                    && window.Form.View.ActiveTab is { Name: "Files", Layout.IsLeaf: true, Panels: [{ Kind: PanelKind.Files }] }),
                "F twice opens two independent windows, each with a single Files pane");
            firstFiles.Form.Close();
            secondFiles.Form.Close();

            Check(await owner.FocusForHardwareExerciseAsync(), "rebind exercise owns the foreground before hardware input");
            hotkey.Apply("Ctrl+Alt+S", true);
            Check(hotkey.Status.Contains("active", StringComparison.OrdinalIgnoreCase), "workspace shortcut accepts a different available binding");
            var beforeRebind = opened;
            // After both modifiers go down and 60 ms pass, the check tests bit 0x8000 of the state
            // of the generic Control and Menu keys. This shows the left-hand presses registered as
            // the modifiers of the chord.
            HotkeyKey((byte)Keys.LControlKey, false);
            HotkeyKey((byte)Keys.LMenu, false);
            await Task.Delay(60);
            Check((HotkeyState((int)Keys.ControlKey) & 0x8000) != 0 && (HotkeyState((int)Keys.Menu) & 0x8000) != 0,
                "native rebound chord has both requested modifiers down");
            HotkeyKey((byte)Keys.S, false);
            await Task.Delay(60);
            HotkeyKey((byte)Keys.S, true);
            HotkeyKey((byte)Keys.LMenu, true);
            HotkeyKey((byte)Keys.LControlKey, true);
            await WaitForAsync(() => workspaceMenu.Visible, "The rebound shortcut did not open the launcher.", 3);
            // Exactly one more Opened event is required, so a double trigger from the chord fails
            // the check.
            Check(opened == beforeRebind + 1, "real rebound shortcut opens the same workspace list");
            // Activating the BrariVo window must dismiss the launcher, which is the deactivation
            // path being tested.
            owner.BringForward(false);
            await WaitForAsync(() => !workspaceMenu.Visible, "The launcher did not close on deactivation.", 3);
            Check(!workspaceMenu.Visible, "the launcher closes when the BrariVo window takes activation");

            // The shortcut is turned off and a separate WorkspaceHotkey then binds Ctrl+Alt+S.
            // That bind can only become active once the first registration has been released. The
            // extra instance is disposed when the try block ends.
            hotkey.Apply("Win+S", false);
            using var other = new WorkspaceHotkey(() => { });
            other.Apply("Ctrl+Alt+S", true);
            Check(hotkey.Status == "Off" && other.Status.Contains("active", StringComparison.OrdinalIgnoreCase),
                "turning the shortcut off releases the previous registration");
        }
        finally
        {
            // Every key the exercise may have held is released again, so an exception mid-chord
            // leaves no key logically down.
            workspaceMenu.Dismiss();
            workspaceMenu.Opened -= OnLauncherOpened;
            foreach (var key in new[] { Keys.S, Keys.F, Keys.LWin, Keys.RWin, Keys.ControlKey, Keys.Menu, Keys.LControlKey, Keys.LMenu })
                HotkeyKey((byte)key, true);
            // The saved shortcut comes back, but stays disabled in an isolated run even when the
            // settings enable it.
            hotkey.Apply(Settings.WorkspaceShortcut, Settings.WorkspaceShortcutEnabled && !isolated);
            // The windows to close are copied to an array first, so closing forms does not run
            // against a live query over windows.
            foreach (var window in windows.Where(w => !initial.Contains(w.Record.Id)).ToArray())
                window.Form.Close();
        }
    }

    /// <summary>
    /// Brings a window to the foreground by clicking up to three points near its top-left corner:
    /// offsets (60,12), (60,55) and (100,65). It returns true as soon as the window is foreground.
    /// A point covered by another window is skipped after a 150 ms pause, and each click is
    /// followed by 160 ms. The final answer requires both the foreground handle and its process id
    /// to match. The cursor is put back in every case, including when the bounds cannot be read.
    /// </summary>
    private static async Task<bool> FocusHotkeyFixtureAsync(nint window, int process)
    {
        var pointer = Cursor.Position;
        try
        {
            if (!HotkeyRectangle(window, out HotkeyRect bounds))
                return false;
            var targets = new[]
            {
                new Point(bounds.Left + 60, bounds.Top + 12),
                new Point(bounds.Left + 60, bounds.Top + 55),
                new Point(bounds.Left + 100, bounds.Top + 65),
            };
            foreach (var point in targets)
            {
                if (HotkeyForeground() == window)
                    return true;
                if (FixtureWindowAt(point) != window)
                {
                    await Task.Delay(150);
                    continue;
                }
                Cursor.Position = point;
                // Left button down, then up.
                HotkeyMouse(2u, 0u, 0u, 0u, UIntPtr.Zero);
                HotkeyMouse(4u, 0u, 0u, 0u, UIntPtr.Zero);
                await Task.Delay(160);
            }
            HotkeyWindowProcess(HotkeyForeground(), out uint foregroundProcess);
            return foregroundProcess == process && HotkeyForeground() == window;
        }
        finally
        {
            Cursor.Position = pointer;
        }
    }

    /// <summary>
    /// Sends one key event with no scan code; callers pair every press with a release.
    /// </summary>
    private static void HotkeyKey(byte key, bool up)
    {
        // 2 marks a key release.
        HotkeyInput(key, 0, up ? 2u : 0u, UIntPtr.Zero);
    }

    /// <summary>
    /// Returns the visible windows owned by processes named SearchHost, SearchApp, SearchUI or
    /// StartMenuExperienceHost. The callback returns true so enumeration continues. If a process is
    /// gone or unreadable when looked up, the ArgumentException or InvalidOperationException is
    /// swallowed and that window is skipped.
    /// </summary>
    private static HashSet<nint> VisibleSearchWindows()
    {
        var result = new HashSet<nint>();
        HotkeyEnumWindows((window, _) =>
        {
            if (!HotkeyVisible(window))
                return true;
            HotkeyWindowProcess(window, out uint processId);
            try
            {
                using var process = Process.GetProcessById((int)processId);
                if (process.ProcessName is "SearchHost" or "SearchApp" or "SearchUI" or "StartMenuExperienceHost")
                    result.Add(window);
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// Succeeds only in an isolated host and only once: the first call sets the flag and returns
    /// true, and later calls return false.
    /// </summary>
    internal bool TryBeginWorkspaceMcpExercise()
    {
        if (!isolated || workspaceMcpExerciseStarted)
            return false;
        workspaceMcpExerciseStarted = true;
        return true;
    }

    private object LauncherInventory()
    {
        return Settings.Workspaces.Select(t => new { id = t.Id, name = t.Name }).ToArray();
    }

    /// <summary>
    /// open sums the workspaces of every open window, and restorable sums those of deferred
    /// windows; the limits are fixed numbers here.
    /// </summary>
    private object WorkspaceCapacityInventory()
    {
        return new
        {
            saved = Settings.Workspaces.Count,
            savedLimit = 12,
            open = windows.Sum(w => w.Record.Workspaces.Count),
            restorable = deferredWindows.Sum(w => w.Workspaces.Count),
            workspaceLimit = 12,
            windowLimit = 8,
            canAdd = CanAddWorkspace(),
        };
    }

    private object WindowInventory()
    {
        // Most recently focused window first; activeTab is null when ActiveWorkspace is outside
        // the workspace list, because ElementAtOrDefault returns null.
        return windows.OrderByDescending(w => w.LastFocus).Select(w => new
        {
            windowId = w.Record.Id,
            title = w.Form.Text,
            focused = w.Form.ContainsFocus,
            activeTab = w.Settings.Workspaces.ElementAtOrDefault(w.Settings.ActiveWorkspace)?.Id,
            tabs = w.Settings.Workspaces.Select(t => new { id = t.Id, name = t.Name, source = w.Record.SourceOf(t), open = true }).ToArray(),
        }).ToArray();
    }

    /// <summary>
    /// Hands a request from the MCP pipe to the dispatcher thread, where the windows are, and waits
    /// there for its answer; a request that stops waiting is refused.
    /// </summary>
    private async Task<object> DispatchMcpAsync(McpLink.Request request, CancellationToken token)
    {
        // With RunContinuationsAsynchronously, completing the source on the dispatcher does not
        // run the waiting pipe code inline on that thread. Cancellation and the answer race
        // through TrySet, so whichever arrives first decides the result. The registration is
        // disposed once an answer is returned.
        var pending = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = token.Register(() => pending.TrySetException(
            new McpRefusal("The target window closed or the request stopped waiting; nothing further was done.")));
        Post(() => ProcessAppMcpRequest(request, pending, token));
        return await pending.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Only apply_workspace passes through workspaceApplyGate, so those requests run one at a time
    /// while other tools are not held up. Waiting on the gate also honours the token, and the gate
    /// is released even when dispatch throws.
    /// </summary>
    private async Task<object> AnswerMcpAsync(McpLink.Request request, CancellationToken token)
    {
        if (request.Tool != "apply_workspace")
            return await DispatchMcpAsync(request, token).ConfigureAwait(false);
        await workspaceApplyGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await DispatchMcpAsync(request, token).ConfigureAwait(false);
        }
        finally
        {
            workspaceApplyGate.Release();
        }
    }

    private WindowEntry ResolveTarget(JsonElement arguments)
    {
        // An explicit windowId wins and must name an open window.
        if (arguments.TryGetProperty("windowId", out var id))
        {
            return windows.FirstOrDefault(w => w.Record.Id == id.GetString())
                ?? throw new McpRefusal("That window is no longer open. get_view lists the open windows.");
        }
        IEnumerable<WindowEntry> candidates = windows;
        // add_panel's panel is the new panel itself, not an id; that call goes by its tab.
        if (arguments.TryGetProperty("panel", out var panel) && panel.ValueKind == JsonValueKind.String)
        {
            candidates = candidates.Where(w => w.Settings.Workspaces.Any(t => t.Panel(panel.GetString()) != null));
        }
        else if (arguments.TryGetProperty("tab", out var tab))
        {
            var key = tab.GetString();
            // A tab matches by exact id or by name ignoring case; with neither panel nor tab
            // given, every window stays a candidate.
            candidates = candidates.Where(w => w.Settings.Workspaces.Any(t => t.Id == key || t.Name.Equals(key, StringComparison.OrdinalIgnoreCase)));
        }
        // Two results are enough to tell one match from many: with two windows open and no filter,
        // found has two entries and the request is refused as ambiguous.
        var found = candidates.Take(2).ToArray();
        if (found.Length == 1)
            return found[0];
        // With no windows open, the refusal points to open_brarivo instead of get_view.
        if (windows.Count == 0)
            throw new McpRefusal("No workspace window is open. Call open_brarivo first.");
        throw new McpRefusal(found.Length == 0
            ? "That tab or panel is no longer open. get_view lists the windows."
            : "Several windows could receive this request. Give windowId from get_view.");
    }

    private void NoteMcpRefusal(McpLink.Request request, string reason)
    {
        // A null reason gives the summary "looked at the windows"; otherwise the tool name is the
        // summary.
        NoteMcp(request, reason == null ? "looked at the windows" : request.Tool, reason);
    }

    private void NoteMcp(McpLink.Request request, string summary, string reason, string windowId = null)
    {
        // An unknown tool is logged at level See. Past 100 records the oldest are dropped, so at
        // 101 records one is removed.
        McpSession.Records.Add(new CompactUi.McpRecord(DateTime.UtcNow, request.Client, request.Tool,
            McpTools.Find(request.Tool)?.Level ?? McpLevel.See, summary, reason, null) { WindowId = windowId });
        if (McpSession.Records.Count > 100)
            McpSession.Records.RemoveRange(0, McpSession.Records.Count - 100);
    }

    /// <summary>
    /// Returns null, meaning "not a replay", when request_id is missing or empty or when
    /// if_revision is given. It searches open windows, then restorable ones, then saved workspaces,
    /// and takes the first tab carrying that request id. The fingerprint covers the definition and
    /// the activate flag, so reusing an id with different content is refused. A replay reports each
    /// panel's id as both requested and id.
    /// </summary>
    private object TryReplayWorkspace(JsonElement args)
    {
        if (!args.TryGetProperty("request_id", out var requested)
            || requested.GetString() is not { Length: > 0 } id
            || args.TryGetProperty("if_revision", out _))
            return null;

        var match = windows
            .SelectMany(w => w.Record.Workspaces.Select(t => (Tab: t, WindowId: w.Record.Id, State: "open")))
            .Concat(deferredWindows.SelectMany(w => w.Workspaces.Select(t => (Tab: t, WindowId: w.Id, State: "restorable"))))
            .Concat(Settings.Workspaces.Select(t => (Tab: t, WindowId: default(string), State: "saved")))
            .FirstOrDefault(x => x.Tab.McpRequestId == id);
        if (match.Tab == null)
            return null;

        var activate = args.TryGetProperty("activate", out var flag) && flag.GetBoolean();
        var fingerprint = WorkspaceDefinition.Fingerprint(args.GetProperty("definition"), activate);
        if (match.Tab.McpRequestFingerprint != fingerprint)
            throw new McpRefusal("This request_id already belongs to a different workspace request. Choose a new request_id.");

        return new
        {
            tab = match.Tab.Id,
            name = match.Tab.Name,
            windowId = match.WindowId,
            state = match.State,
            revision = WorkspaceDefinition.Revision(match.Tab),
            replayed = true,
            panels = match.Tab.Panels.Select(p => new { requested = p.Id, id = p.Id }).ToArray(),
        };
    }

    /// <summary>
    /// Saving requires if_revision to equal the tab's current revision, so a workspace changed
    /// since it was read is refused. A false result from SaveWorkspaceToLauncher means the launcher
    /// is full, and the tab stays open. The saved entry's id comes from SourceOf, and its name from
    /// savedWorkspaceNames.
    /// </summary>
    private object McpSaveWorkspace(McpLink.Request request, WindowEntry target)
    {
        var id = request.Arguments.GetProperty("tab").GetString();
        var tab = target.Record.Workspaces.FirstOrDefault(t => t.Id == id)
            ?? throw new McpRefusal("That workspace is no longer open in the target window.");
        var revision = WorkspaceDefinition.Revision(tab);
        if (revision != request.Arguments.GetProperty("if_revision").GetString())
            throw new McpRefusal("The workspace changed. Read it again with get_workspace before saving.");
        if (!SaveWorkspaceToLauncher(target.Record.Id, tab.Id))
            throw new McpRefusal("The launcher is full. Remove a saved entry before saving another. The workspace is still open.");
        var saved = target.Record.SourceOf(tab);
        var name = savedWorkspaceNames[saved];
        NoteMcp(request, "saved workspace \"" + name + "\" to Win+S", null, target.Record.Id);
        return new { workspaceId = saved, tab = tab.Id, name, revision };
    }

    private object McpOpenSavedWorkspace(McpLink.Request request)
    {
        return McpOpenSavedWorkspace(Session, request, OpenMcpWorkspace,
            (name, windowId) => NoteMcp(request, "opened launcher workspace \"" + name + "\"", null, windowId));
    }

    /// <summary>
    /// The work is passed in as delegates, so this static form can run against any session. open
    /// returns (windowId, tabId) or null, and the note receives the workspace name and the window
    /// id.
    /// </summary>
    internal static object McpOpenSavedWorkspace(ApplicationSession session, McpLink.Request request,
        Func<string, (string, string)?> open, Action<string, string> note)
    {
        var id = request.Arguments.GetProperty("workspace_id").GetString();
        var workspace = session.Settings.Workspaces.FirstOrDefault(t => t.Id == id)
            ?? throw new McpRefusal("That launcher workspace was removed. get_view lists saved workspace IDs.");
        var opened = open(id) ?? throw new McpRefusal("The workspace could not be opened. Read get_view and try again.");
        note(workspace.Name, opened.Item1);
        return new { workspaceId = id, tab = opened.Item2, windowId = opened.Item1, name = workspace.Name };
    }

    private (string, string)? OpenMcpWorkspace(string id)
    {
        // Refuses with the capacity message when one more workspace would not fit, before anything
        // is opened.
        var problem = OpenCapacityProblem(1);
        if (problem != null)
            throw new McpRefusal(problem);
        return OpenWorkspace(id);
    }

    private static bool LauncherExerciseAllowed(string runtime, string[] args)
    {
        // Every condition must hold. The runtime folder must exist and must not be the runtime
        // folder beside the application, after both paths are normalized.
        return args.Contains("--multiwindow-exercise")
            && args.Contains("--no-elevation")
            && Environment.GetEnvironmentVariable("BRARIVO_ISOLATED_APP") == "1"
            && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARIVO_MCP_PIPE"))
            && !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARIVO_RUNTIME"))
            && Directory.Exists(runtime)
            && !ApplicationRequest.SamePath(Paths.Normalize(runtime), Paths.Normalize(Path.Combine(AppContext.BaseDirectory, "runtime")));
    }

    private async Task RunLauncherExerciseAsync()
    {
        var checks = new List<object>();
        var passed = true;
        try
        {
            // The settings are reset so the run starts with no windows, no saved workspaces,
            // nothing hidden and the shortcut off.
            Settings.CheckForUpdates = false;
            Settings.UsageStatistics = false;
            Settings.FirstRunVersion = 5;
            Settings.WorkspaceShortcutEnabled = false;
            ApplyShortcut();
            Settings.Windows.Clear();
            Settings.Workspaces.Clear();
            Settings.LauncherHidden = Array.Empty<string>();

            ShowWorkspaceMenu();
            // With no windows and nothing saved, the rows must be one BuiltIn per built-in
            // workspace followed by Customize. With three built-ins that is BuiltIn, BuiltIn,
            // BuiltIn, Customize.
            var emptyCatalogue = workspaceMenu.Visible && windows.Count == 0
                && workspaceMenu.RowsForExercise.Select(row => row.Kind)
                    .SequenceEqual(BuiltInWorkspaces.All.Select(_ => LauncherRowKind.BuiltIn).Append(LauncherRowKind.Customize));
            checks.Add(new { name = "the resident launcher shows its built-ins and Customize with no windows or saved workspaces", passed = emptyCatalogue });
            workspaceMenu.Dismiss();
            if (!emptyCatalogue)
                throw new InvalidOperationException("The resident launcher did not show the empty saved catalogue.");

            var workspace = WorkspaceLayout.CreateTab("Blank");
            workspace.Name = "Launcher fixture %s";
            Settings.Workspaces.Add(workspace);
            OpenWorkspace(workspace.Id);
            var owner = windows.Single().Form;
            var deadline = DateTime.UtcNow.AddSeconds(12);
            // Polls every 25 ms until the fixture window has drawn three frames, and gives up
            // after 12 seconds.
            while (owner.ExerciseFrames < 3)
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The launcher fixture did not draw.");
                await Task.Delay(25);
            }
            // The exercises run in this order and share checks; the hotkey exercise uses the
            // fixture window as its foreground owner.
            await ExerciseWorkspaceMenuAsync(workspace.Id, checks);
            await ExerciseWorkspaceHotkeyAsync(owner, checks);
            await ExerciseWorkspaceOrderingAsync(workspace.Id, checks);
        }
        catch (Exception exception)
        {
            // Any exception fails the run and is stored with its full text as a final check entry.
            passed = false;
            checks.Add(new { name = "native launcher exercise", passed, error = exception.ToString() });
        }
        finally
        {
            // The exit code and the result file are written in every case before the host exits.
            ExerciseExitCode = passed ? 0 : 1;
            File.WriteAllText(Path.Combine(runtime, "launcher-result.json"),
                JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true }));
            await ExitAsync(false, false, false);
        }
    }
}
