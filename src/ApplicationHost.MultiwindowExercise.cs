/*
 * Runs the host's end-to-end multiwindow exercise and records each check in a list that is written
 * to multiwindow-result.json under the runtime folder. Single-purpose flags hand off to separate
 * exercises. Without them, the run builds a fixture folder tree beside the runtime folder and
 * opens the same saved workspace twice. It then checks window independence, shared services, the
 * MCP pipe, saving, frame scheduling, map sharing, modal pumps, job survival, resident mode and
 * reopening. A two-phase restart test links runs: the normal run ends by writing window state to
 * multiwindow-restart.json, and a "--phase 2" run reopens the main window and compares. The result
 * file is written either by a ThreadExit handler on the UI thread or by the final block, whichever
 * comes first.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    /// <summary>
    /// Picks one exercise from the command-line flags, in the order they are tested, so only the
    /// first matching flag runs. Any exception in the main exercise becomes a failed check rather
    /// than escaping.
    /// </summary>
    private async Task RunNativeExerciseAsync()
    {
        if (arguments.Contains("--tab-restore-only"))
        {
            await RunTabRestoreExerciseAsync();
            return;
        }
        if (arguments.Contains("--folder-views-only"))
        {
            await RunFolderViewExerciseAsync();
            return;
        }
        if (arguments.Contains("--files-keys-only"))
        {
            await RunFilesKeysExerciseAsync();
            return;
        }
        if (arguments.Contains("--folder-use-only"))
        {
            await RunFolderUseExerciseAsync();
            return;
        }
        if (arguments.Contains("--sheet-only"))
        {
            await RunSheetWalkAsync();
            return;
        }
        // Holds anonymous check records in run order; failures, diagnostics and pass entries all
        // go here and end up serialized together.
        var checks = new List<object>();
        // The fixture lives beside the runtime folder, not inside it; for a runtime of C:\run\abc
        // the root is C:\run\fixture-abc.
        var root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(runtime))!,
            "fixture-" + Path.GetFileName(runtime));
        var left = Path.Combine(root, "Left");
        var right = Path.Combine(root, "Right");
        // Takes the argument right after "--phase". Only the exact value "2" selects the reopen
        // branch; a missing flag or missing value yields null and false.
        bool reopening = arguments.SkipWhile(a => a != "--phase").Skip(1).FirstOrDefault() == "2";
        // Both phases use this path: the full run writes it near its end, and phase 2 reads it
        // back.
        string stateFile = Path.Combine(runtime, "multiwindow-restart.json");
        string? expectedWindows = null;
        bool passed = true;
        bool resultWritten = false;
        // Captured so the exit handler reacts only when this thread ends, not when another
        // thread's message loop exits.
        int uiThread = Environment.CurrentManagedThreadId;
        EventHandler? onExit = null;
        // An expectation is recorded; one that fails ends the run, which the catch below records.
        void Expect(bool value, string check)
        {
            // The check is added before throwing, so the failing expectation itself appears in the
            // result list.
            checks.Add(new { check, pass = value });
            if (!value) throw new InvalidOperationException(check);
        }
        // Fixes a 15 second default limit for every wait that does not pass its own.
        static Task WaitUntil(Func<bool> ready, int milliseconds = 15000) => WaitForWindowsAsync(ready, milliseconds);
        void WriteResult(string fixture, bool succeeded, List<object> results)
        {
            // Set first so the ThreadExit handler skips writing once this has run; the exit code
            // is 0 on success and 1 otherwise.
            resultWritten = true;
            ExerciseExitCode = succeeded ? 0 : 1;
            File.WriteAllText(Path.Combine(runtime, "multiwindow-result.json"), JsonSerializer.Serialize(
                new { passed = succeeded, fixture, checks = results }, new JsonSerializerOptions { WriteIndented = true }));
        }
        // The variable is declared null beforehand so the lambda can unsubscribe itself. If the UI
        // thread's loop ends before the final block runs, this still saves the checks collected so
        // far.
        onExit = (_, _) =>
        {
            if (resultWritten || Environment.CurrentManagedThreadId != uiThread) return;
            WriteResult(root, passed, checks);
            Application.ThreadExit -= onExit!;
        };
        Application.ThreadExit += onExit;
        // The inner catch turns any failure, including a failed Expect, into passed = false plus a
        // detail entry. The outer finally then always shuts down and writes the result.
        try
        {
            try
            {
                // Phase 2 reads the saved state before opening windows; a missing file throws and
                // is recorded as a failure. The restored records must serialize to exactly the
                // same string.
                if (reopening)
                {
                    string savedState = File.ReadAllText(stateFile);
                    OpenMain(false);
                    // More than three drawn frames per window is the readiness signal used
                    // throughout this method.
                    await WaitUntil(() => windows.Count == 2 && windows.All(w => w.Form.ExerciseFrames > 3));
                    Expect(MultiwindowState(windows.Select(w => w.Record)) == savedState,
                        "a restart restores each window's own tabs, layout, folders and saved source");
                    // Returning here still runs the outer finally, so the result file is written
                    // for phase 2 too.
                    return;
                }

                // CreateDirectory tolerates existing folders and WriteAllText overwrites, so
                // repeated runs reuse the same fixture tree.
                Directory.CreateDirectory(left);
                Directory.CreateDirectory(right);
                Directory.CreateDirectory(Path.Combine(left, "Nested"));
                File.WriteAllText(Path.Combine(left, "brarivo-exercise-latest.rar"),
                    "owned metadata search fixture");
                File.WriteAllText(Path.Combine(left, "one.txt"), "owned multiwindow fixture");
                // These settings are applied before ApplyShortcut, so that call sees the workspace
                // shortcut already disabled.
                Settings.CheckForUpdates = false;
                Settings.UsageStatistics = false;
                Settings.FirstRunVersion = 5;
                Settings.McpLevel = McpLevel.See;
                Settings.WorkspaceShortcutEnabled = false;
                ApplyShortcut();
                // With saved windows and workspaces cleared, the fixture tab is the only launcher
                // entry.
                Settings.Windows.Clear();
                Settings.Workspaces.Clear();
                var files = CreateTwoPaneFilesExerciseTab(left, right);
                // "%s" is kept literally, and AutoName is off, so the title check below expects
                // "Files %s — BrariVo" unchanged.
                files.Name = "Files %s";
                files.AutoName = false;
                Settings.Workspaces.Add(files);
                await ExerciseSingleConsentAsync(files.Id, checks);
                await SampleResourcesAsync("initial resident launcher", checks);
                // windows.Single() throws unless exactly one window is open, so no window may
                // exist before this point.
                OpenWorkspace(files.Id);
                var first = windows.Single();
                await WaitUntil(() => first.Form.ExerciseFrames > 3);
                // A second open of the same saved id must produce a separate window; it is told
                // apart from the first by its record id.
                OpenWorkspace(files.Id);
                var copy = windows.Single(w => w.Record.Id != first.Record.Id);
                await WaitUntil(() => windows.Count == 2 && windows.All(w => w.Form.ExerciseFrames > 3));
                Expect(windows.Count == 2 && windows.All(w => w.Form.ExerciseFrames > 3),
                    "opening the same saved workspace twice creates two sourced windows");
                Expect(first.Form.Text == "Files %s — BrariVo" && copy.Form.Text == first.Form.Text,
                    "both windows have the same ordinary workspace title");
                // Each scoped flag runs after both windows exist and returns early; the final
                // block still writes the result.
                if (arguments.Contains("--recycle-only"))
                {
                    await ExerciseRecycleFilesAsync(checks, root);
                    return;
                }
                if (arguments.Contains("--rectangle-selection-only"))
                {
                    first.Form.BringForward(false);
                    await first.Form.ExerciseRectangleSelectionAsync(root, checks);
                    return;
                }
                if (arguments.Contains("--windows-menu-only"))
                {
                    first.Form.BringForward(false);
                    await first.Form.ExerciseWindowsMenuAsync(root, checks);
                    return;
                }
                if (arguments.Contains("--favourites-visual-only"))
                {
                    await ExerciseFavouriteVisualsAsync(checks, root);
                    return;
                }
                if (arguments.Contains("--search-trust-only"))
                {
                    await ExerciseDailySearchAsync(checks, left);
                    return;
                }
                // A map tab over the Left folder is opened just for the saved-search workflow. The
                // finally closes its window and removes the saved entry even if the workflow
                // fails.
                if (arguments.Contains("--saved-search-only"))
                {
                    WindowEntry? queryFixtureOwner = null;
                    WorkspaceTab queryFixtureTab;
#pragma warning disable CA2000
                    // The tab is handed to Settings.Workspaces rather than disposed here, which is
                    // why the disposal warning is suppressed.
                    queryFixtureTab = WorkspaceLayout.CreateTab("Disk");
#pragma warning restore CA2000
                    queryFixtureTab.MapPanel.Folder = left;
                    Settings.Workspaces.Add(queryFixtureTab);
                    OpenWorkspace(queryFixtureTab.Id);
                    // The newest window is taken to be the last entry in the window list.
                    queryFixtureOwner = windows.Last();
                    try
                    {
                        // The first wait only needs some completed snapshot before the folder can
                        // be opened.
                        await WaitUntil(() => queryFixtureOwner.Form.View.Disk.CompletedSnapshot is not null);
                        await queryFixtureOwner.Form.OpenFolderForExercise(left);
                        // The wait lasts until the map shows the opened folder once a snapshot
                        // exists. The 25 second limit allows for a slow first scan.
                        await WaitUntil(() => queryFixtureOwner.Form.View.Disk.CompletedSnapshot is not null
                            && queryFixtureOwner.Form.View.ActiveTab.MapPanel.Folder.Equals(left, StringComparison.OrdinalIgnoreCase), 25000);
                        await SavedSearchWorkflowExercise(root, checks);
                    }
                    finally
                    {
                        queryFixtureOwner.Form.Close();
                        RemoveSavedWorkspace(queryFixtureTab.Id);
                    }
                    return;
                }
                // Each window gets its own view controller but the same browser instance, which is
                // checked by reference.
                Expect(!ReferenceEquals(first.Form.View, copy.Form.View)
                    && ReferenceEquals(first.Form.View.Browser, copy.Form.View.Browser),
                    "independent view controllers share the browser");
                Expect(ReferenceEquals(first.Form.View.Processes, copy.Form.View.Processes) &&
                    ReferenceEquals(first.Form.View.Network, copy.Form.View.Network),
                    "windows share physical collectors");
                await SampleResourcesAsync("two idle Files windows", checks);

                // The two open copies must share no workspace id and no panel id.
                Expect(first.Record.Workspaces[0].Id != copy.Record.Workspaces[0].Id &&
                    !first.Record.Workspaces[0].Panels.Select(p => p.Id)
                        .Intersect(copy.Record.Workspaces[0].Panels.Select(p => p.Id)).Any(),
                    "copies remap workspace and panel identities");
                await ExerciseWorkspaceMenuAsync(files.Id, checks);
                // "--daily-files-only" skips the hotkey exercise here, the unlimited-input check
                // and the file-conflict exercise.
                if (!arguments.Contains("--daily-files-only"))
                    await ExerciseWorkspaceHotkeyAsync(first.Form, checks);

                // One 12 second token covers all three MCP requests together, not each request
                // separately.
                using (var mcpTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                {
                    var list = await McpLink.AskAsync("native multiwindow exercise", "get_view",
                        McpLink.Element(new { }), mcpTimeout.Token);
                    Expect(list.GetProperty("windows").GetArrayLength() == 2,
                        "MCP inventories both windows through the real pipe");
                    Expect(list.GetProperty("windows").EnumerateArray().SelectMany(w => w.GetProperty("tabs").EnumerateArray())
                        .All(t => t.GetProperty("copy").ValueKind == JsonValueKind.True),
                        "MCP reports both tabs as copies of the saved workspace");
                    var value = await McpLink.AskAsync("native multiwindow exercise", "get_view",
                        McpLink.Element(new { window = copy.Record.Id }), mcpTimeout.Token);
                    Expect(value.GetProperty("windowId").GetString() == copy.Record.Id,
                        "MCP resolves an explicit window target");
                    // Only McpRefusal counts as refusal; any other exception propagates to the
                    // outer catch and fails the run.
                    bool refused = false;
                    try { await McpLink.AskAsync("native multiwindow exercise", "get_view",
                        McpLink.Element(new { window = "closed-window" }), mcpTimeout.Token); }
                    catch (McpRefusal) { refused = true; }
                    Expect(refused, "MCP refuses stale window identities");
                }

                // The copy's Files panel is pointed at Right, then captured, saved and flushed.
                // The check reloads settings from disk to confirm the saved entry still shows
                // Left.
                copy.Record.Workspaces[0].Panels.First(p => p.Kind == PanelKind.Files).Folder = right;
                CaptureView(copy.Form.View);
                Session.SaveSettings();
                Session.FlushSettings();
                Expect(first.Record.Workspaces[0].Panels.First(p => p.Kind == PanelKind.Files).Folder == left
                    && UserSettings.Load(runtime).Workspaces.Single(w => w.Id == copy.Record.Workspaces[0].Id).Panels
                        .First(p => p.Kind == PanelKind.Files).Folder == left,
                    "editing a copy leaves the launcher entry unchanged in memory and on disk");
                // Right-click on the first tab, then Save from the menu. Each wait tracks the
                // copy's workspace list before the flushed file is read.
                copy.Form.BringForward(false);
                await copy.Form.ClickForExercise(copy.Form.Interface.ControlPoint("tab.0"), MouseButtons.Right);
                await WaitUntil(() => copy.Record.Workspaces.Count == 0);
                await copy.Form.ClickForExercise(copy.Form.Interface.ControlPoint("tab.menu.save"), MouseButtons.Left);
                await WaitUntil(() => copy.Record.Workspaces.Count == 1);
                Session.FlushSettings();
                // After Save, the stored entry holds Right and the active tab is listed among the
                // record's copies. The first window still shows Left.
                Expect(UserSettings.Load(runtime).Workspaces.Single(w => w.Id == copy.Record.Workspaces[0].Id).Panels
                        .First(p => p.Kind == PanelKind.Files).Folder == right
                    && copy.Record.Copies.Contains(copy.Form.View.ActiveTab.Id)
                    && first.Form.View.ActiveTab.Panels.First(p => p.Kind == PanelKind.Files).Folder == left,
                    "Save writes the edited copy into its source while the two open copies remain independent");
                first.Form.ExerciseScreenshot(Path.Combine(runtime, "multiwindow-files.png"));
                first.Form.BringForward(false);
                await first.Form.ExerciseFilesNavigationAsync(root, checks);

                await first.Form.ExerciseWindowsMenuAsync(root, checks);
                if (arguments.Contains("--recycle-exercise"))
                    await ExerciseRecycleFilesAsync(checks, root);
                await ExerciseFavouriteVisualsAsync(checks, root);
                await first.Form.ExerciseItemCommandMenusAsync(checks);
                await first.Form.ExerciseTabInteractionAsync(root, checks);
                await ExerciseWorkspaceOrderingAsync(files.Id, checks);

                // A new solo Files window must take its sort, column widths and hidden tree from
                // saved settings. A leaf whose tree is not visible is how a hidden tree shows up here.
                OpenFreshFiles();
                var freshFiles = windows.Last();
                await WaitUntil(() => freshFiles.Form.View.ActiveTab.Panels.Any(p => p.Kind == PanelKind.Files));
                var freshTab = freshFiles.Form.View.ActiveTab;
                var fresh = freshTab.Panels.Where(p => p.Kind == PanelKind.Files).ToArray();
                // The sort column is compared with the index of "modified" in the column keys; a
                // column string containing "Width=" shows saved widths.
                Expect(fresh.Length > 0 && fresh.All(p => p.SortColumn == Array.IndexOf(FilesColumnSet.Keys, "modified") && p.SortDescending
                        && p.FilesColumns.Contains("Width=")
                        && WorkspaceLayout.LeafOf(freshTab.Layout, p.Id)?.FilesTreeVisible == false),
                    "new solo Files inherits saved Modified sort, column widths and hidden tree");
                freshFiles.Form.ExerciseScreenshot(Path.Combine(runtime, "daily-this-pc.png"));
                freshFiles.Form.Close();

                // The other window's frame counter must advance while this window's owned dialog
                // is running.
                long before = copy.Form.ExerciseFrames;
                await first.Form.ExerciseOwnedDialogAsync();
                Expect(copy.Form.ExerciseFrames > before, "other window keeps drawing through an owned modal pump");
                // After minimizing, the copy must still draw within 350 ms.
                first.Form.WindowState = FormWindowState.Minimized;
                before = copy.Form.ExerciseFrames;
                await Task.Delay(350);
                Expect(copy.Form.ExerciseFrames > before, "minimizing one window does not starve another");
                first.Form.WindowState = FormWindowState.Normal;
                copy.Form.Size = new Size(1000, 700);
                await Task.Delay(200);
                Expect(first.Form.UiErrorCount == 0 && copy.Form.UiErrorCount == 0,
                    "resize and modal return preserve both ImGui contexts");
                before = copy.Form.ExerciseFrames;
                // After graphics are recreated, the wait needs the first window to draw again and
                // the copy to move past its earlier count.
                first.Form.RecreateGraphicsForExercise();
                await WaitUntil(() => first.Form.ExerciseFrames > 2 && copy.Form.ExerciseFrames > before);
                Expect(first.Form.UiErrorCount == 0 && copy.Form.UiErrorCount == 0,
                    "recreating one window's graphics leaves the other drawing with its own fonts");
                first.Form.BringForward(false);

                // Five keep-active pulses 250 ms apart give roughly 1.25 s of forced drawing. For
                // example, 100 frames in 1.27 s is about 78.7 fps and passes the 64 threshold;
                // about 62.5 fps, the rate of a 16 ms tick, fails.
                first.Form.View.Settings.FrameRateLimit = 120;
                CaptureView(first.Form.View);
                long schedulerBefore = first.Form.ExerciseFrames;
                var schedulerElapsed = Stopwatch.StartNew();
                for (int frame = 0; frame < 5; frame++)
                {
                    first.Form.ExerciseKeepActive();
                    await Task.Delay(250);
                }
                long schedulerDelta = first.Form.ExerciseFrames - schedulerBefore;
                double schedulerRate = schedulerDelta / schedulerElapsed.Elapsed.TotalSeconds;
                // The measured numbers are recorded as their own entry before Expect adds a second
                // entry and throws if the rate is too low.
                checks.Add(new { check = "host scheduler honors frame rates above 60", pass = schedulerRate > 64,
                    frames = schedulerDelta, seconds = schedulerElapsed.Elapsed.TotalSeconds, fps = schedulerRate });
                Expect(schedulerRate > 64, "120 FPS selection is not capped by a 16ms host timer");
                // A limit of 0 is stored and captured before the unlimited-input check.
                first.Form.View.Settings.FrameRateLimit = 0;
                CaptureView(first.Form.View);

                if (!arguments.Contains("--daily-files-only"))
                {
                    Expect(await first.Form.ExerciseUnlimitedInputAsync(checks),
                        "unlimited drawing yields to native keyboard input and timers");
                }

                // The limit is set to 60 and captured before the map windows open.
                first.Form.View.Settings.FrameRateLimit = 60;
                CaptureView(first.Form.View);
                WindowEntry? mapFirst = null;
                WindowEntry? mapCopy = null;
                WorkspaceTab mapTab;
#pragma warning disable CA2000
                mapTab = WorkspaceLayout.CreateTab("Disk");
#pragma warning restore CA2000
                mapTab.Name = "Owned map";
                mapTab.MapPanel.Folder = left;
                Settings.Workspaces.Add(mapTab);
                OpenWorkspace(mapTab.Id);
                mapFirst = windows.Last();
                // A snapshot must exist before the folder is opened; the second wait allows 25 s
                // for the map to show Left.
                await WaitUntil(() => mapFirst.Form.View.Disk.CompletedSnapshot is not null);
                await mapFirst.Form.OpenFolderForExercise(left);
                await WaitUntil(() => mapFirst.Form.View.Disk.CompletedSnapshot is not null
                    && mapFirst.Form.View.ActiveTab.MapPanel.Folder.Equals(left, StringComparison.OrdinalIgnoreCase), 25000);
                if (arguments.Contains("--saved-search-exercise"))
                    await SavedSearchWorkflowExercise(root, checks);
                await ExerciseDailySearchAsync(checks, left);
                // Opening the same map tab again gives a second window over the same root.
                OpenWorkspace(mapTab.Id);
                mapCopy = windows.Last();
                await WaitUntil(() => mapCopy.Form.View.Disk.CompletedSnapshot is not null);
                await mapCopy.Form.OpenFolderForExercise(left);
                await WaitUntil(() => mapCopy.Form.View.ActiveTab.MapPanel.Folder.Equals(left, StringComparison.OrdinalIgnoreCase), 25000);
                Expect(ReferenceEquals(mapFirst.Form.View.Disk, mapCopy.Form.View.Disk),
                    "two maps of one root share one physical source");
                // Focus is changed in one map only; the other must keep its own focus.
                mapFirst.Form.View.SetFocus(Path.Combine(left, "Nested"));
                Expect(!mapFirst.Form.View.Focus.Equals(mapCopy.Form.View.Focus, StringComparison.OrdinalIgnoreCase),
                    "same-root maps retain independent focus");
                // Freeze is toggled on, checked after 200 ms, then toggled back off, so the map is
                // live again before closing.
                mapFirst.Form.Interface.ToggleFreeze();
                await Task.Delay(200);
                Expect((mapFirst.Form.View.ActiveTab.Context?.Paused is true
                        && mapCopy.Form.View.ActiveTab.Context?.Paused is not true),
                    "freezing one map leaves the other window live");
                mapFirst.Form.Interface.ToggleFreeze();
                // Adds up the Refs of every disk record whose root matches this view's root,
                // ignoring case. For example, two maps on one root holding one ref each give 2.
                int DiskObservers(MainForm form) => form.View.Disks.Snapshot().Where(r => r.Root.Equals(form.View.Status.Root, StringComparison.OrdinalIgnoreCase)).Sum(r => r.Refs);
                // Diagnostic entries always have pass = true. They record disk revision and
                // observer counts before and after one map closes.
                checks.Add(new { check = "map state before consumer close", pass = true, mapFirst.Form.View.Status.Phase, mapFirst.Form.View.Status.Provisional, DiskRevision = mapFirst.Form.View.Disk.Revision, DiskObserverCount = DiskObservers(mapFirst.Form), CopyDiskRevision = mapCopy.Form.View.Disk.Revision, CopyDiskObserverCount = DiskObservers(mapCopy.Form) });
                mapFirst.Form.Close();
                await Task.Delay(200);
                checks.Add(new { check = "map state after consumer close", pass = true, mapCopy.Form.View.Status.Phase, mapCopy.Form.View.Status.Provisional, DiskRevision = mapCopy.Form.View.Disk.Revision, DiskObserverCount = DiskObservers(mapCopy.Form) });
                // A non-empty root on the surviving map shows it still has its source after the
                // other consumer closed.
                Expect(!mapCopy.Form.IsDisposed && mapCopy.Form.View.Status.Root.Length > 0,
                    "closing one map preserves the other consumer");
                mapCopy.Form.Close();
                // A third window is opened only so it can be closed while its own modal dialog is
                // running.
                OpenWorkspace(files.Id);
                var dialogWindow = windows.Last().Form;
                await WaitUntil(() => windows.Count == 3
                    && windows.All(w => w.Form.ExerciseFrames > 2));
                // The timer ticks on the UI thread after 180 ms and stops itself, so it closes the
                // window exactly once. The finally disposes it even if the dialog await throws.
                System.Windows.Forms.Timer? closeDuringModal = null;
                closeDuringModal = new() { Interval = 180 };
                closeDuringModal.Tick += (_, _) =>
                {
                    closeDuringModal.Stop();
                    dialogWindow.Close();
                };
                closeDuringModal.Start();
                try { await dialogWindow.ExerciseOwnedDialogAsync(); }
                finally { closeDuringModal.Dispose(); }
                Expect(dialogWindow.IsDisposed && !copy.Form.IsDisposed,
                    "closing a window during its modal pump preserves surviving contexts");

                string survivorPath = Path.Combine(left, "copy-survival.bin");
                // SetLength makes a 268,435,456 byte file (256 × 1024 × 1024). The check below
                // requires the copy job to have started, not just finished.
                using (var file = File.Create(survivorPath)) file.SetLength(256L * 1024 * 1024);
                var queued = Jobs.Enqueue(FileJobs.Kind.Copy, [survivorPath], right, first.Record.Id);
                await WaitUntil(() => queued.Started || queued.Done);
                bool started = queued.Started;
                // The first window's pane ids and locations are saved before it closes, for the
                // identity comparisons that follow.
                var firstPanes = WorkspaceLayout.VisibleFiles(first.Form.View.ActiveTab)
                    .Select(p => (p.Id, p.FilesLocation)).ToArray();
                Expect(firstPanes.Length == 2 && firstPanes[0].FilesLocation == FilesLocation.ForFolder(left)
                    && firstPanes[1].FilesLocation == FilesLocation.ForFolder(right),
                    "the first window's panes retain their separate locations before close");
                first.Form.Close();
                // The job must finish within 45 s after its originating window is gone, and the
                // copied file must exist in Right.
                await WaitUntil(() => queued.Done, 45000);
                Expect(started && queued.Succeeded && File.Exists(Path.Combine(right, "copy-survival.bin")),
                    "accepted copy survives its originating window closing");
                Expect(!copy.Form.IsDisposed && Session.ViewCount == 1,
                    "survivor retains its view and shared services");
                // A history job is requested from the survivor's record. It must succeed and
                // remove the file that the closed window's job copied.
                var undo = Jobs.EnqueueHistory(false, copy.Record.Id);
                Expect(undo is not null, "file history is available from the surviving window");
                await WaitUntil(() => undo!.Done, 30000);
                Expect(undo!.Succeeded && !File.Exists(Path.Combine(right, "copy-survival.bin")),
                    "survivor can undo the other window's copy");
                var survivorPanes = WorkspaceLayout.VisibleFiles(copy.Form.View.ActiveTab)
                    .Select(p => (p.Id, p.FilesLocation)).ToArray();
                // The survivor's first pane still shows Right from the earlier edit, and none of
                // its pane ids overlap the closed window's.
                Expect(survivorPanes.Length == 2 && survivorPanes[0].FilesLocation == FilesLocation.ForFolder(right)
                    && !survivorPanes.Select(p => p.Id).Intersect(firstPanes.Select(p => p.Id)).Any(),
                    "surviving copy keeps its independent navigation and pane identities");
                checks.Add(new { check = "pane locations before resident reopen", pass = true,
                    before = firstPanes.Select(p => new { p.Id, p.FilesLocation }).ToArray(),
                    active = survivorPanes.Select(p => new { p.Id, p.FilesLocation }).ToArray() });
                copy.Form.ExerciseScreenshot(Path.Combine(runtime, "multiwindow-survivor.png"));
                copy.Form.Close();
                // After the last window closes, the host must stay running with no views and no
                // collector demand.
                await Task.Delay(350);
                Expect(windows.Count == 0 && Session.ViewCount == 0 && !exiting,
                    "last window close leaves a resident launcher with no views");
                Expect(!Session.Demand.Processes && !Session.Demand.Network && !Session.Demand.Machine,
                    "no-window residency has no collector demand");
                await SampleResourcesAsync("resident after closing all windows", checks);
                OpenWorkspace(files.Id);
                await WaitUntil(() => windows.Count == 1 && windows[0].Form.ExerciseFrames > 2);
                var reopenedPanes = WorkspaceLayout.VisibleFiles(windows[0].Form.View.ActiveTab);
                // A fresh window must match the saved tab's visible Files locations, in order,
                // while using new panel ids.
                Expect(reopenedPanes.Select(p => p.FilesLocation)
                        .SequenceEqual(WorkspaceLayout.VisibleFiles(files).Select(p => p.FilesLocation))
                    && !reopenedPanes.Select(p => p.Id).Intersect(
                        firstPanes.Select(p => p.Id)).Any(),
                    "a new launcher window starts from the explicitly saved layout with fresh panel ids");
                Expect(windows.All(w => w.Form.UiErrorCount == 0), "native exercise has no UI errors");
                // Phase 1 finishes by opening two copies, renaming each and moving one pane to
                // Left. It waits until the record reflects that move, then saves the serialized
                // state for phase 2 to compare.
                OpenWorkspace(files.Id);
                await WaitUntil(() => windows.Count == 2 && windows.Last().Form.ExerciseFrames > 2);
                var initialFirst = windows[0];
                var initialCopy = windows[1];
                RenameWorkspace(initialFirst.Record.Id, initialFirst.Form.View.ActiveTab.Id, "First open copy");
                RenameWorkspace(initialCopy.Record.Id, initialCopy.Form.View.ActiveTab.Id, "Second open copy");
                var firstPane = WorkspaceLayout.VisibleFiles(initialFirst.Form.View.ActiveTab)[0];
                initialFirst.Form.NavigateFilesForExercise(firstPane.Id, left);
                await WaitUntil(() => initialFirst.Record.Workspaces[0].Panels.FirstOrDefault(p => p.Id == firstPane.Id)?.Folder
                    == left);
                expectedWindows = MultiwindowState(windows.Select(w => w.Record));
                File.WriteAllText(stateFile, expectedWindows);
                if (!arguments.Contains("--daily-files-only"))
                    await ExerciseFileConflictAsync(files.Id, root, checks);
            }
            catch (Exception exception)
            {
                passed = false;
                checks.Add(new { check = "native multiwindow exercise", pass = false, detail = exception.ToString() });
            }
        }
        finally
        {
            // Shutdown runs before the result is written. WriteResult here always writes, even if
            // the exit handler already wrote during shutdown, and unsubscribing again does no
            // harm.
            await ExitAsync(false, false, false);
            WriteResult(root, passed, checks);
            Application.ThreadExit -= onExit;
        }
    }
}
