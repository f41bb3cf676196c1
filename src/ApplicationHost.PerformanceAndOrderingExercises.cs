/*
 * Runs two GUI exercises on the host and appends a named pass/fail record to the caller's checks
 * list for each assertion. The first places a Files window and a Search window side by side. A
 * worker thread then drives query revisions and a measured suite, while the UI thread keeps both
 * windows active and watches one thumbnail for fallbacks for at least 91 seconds. The run ends by
 * writing a JSON report of p95 timings. The second works the workspace organizer, the launcher
 * menu and the hidden-row list, checking saved order, persistence through a reload, and a
 * middle-close of a window's last workspace. Both undo what they changed in finally blocks.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    // Continuous result-preparation and measurement against the visible Files
    // thumbnail tiles. Submit stale exact searches, then prove the newest search
    // prepares promptly while every unchanged thumbnail remains on the GPU with
    // no fallback over ninety seconds.
    private async Task ExerciseSearchTrustPerformanceAsync(MainForm visualForm, PanelState visualPanel,
        string picture, List<object> checks)
    {
        // Bounds, UI scale and item view step are captured here so the finally block can restore
        // the visual window exactly.
        Rectangle beforeBounds = visualForm.Bounds;
        float beforeScale = visualForm.View.Settings.UiScale;
        int beforeStep = visualPanel.ItemViewStep;
        OpenBuiltIn("Search");
        // The Search window just opened is taken as the last entry in windows, and its single
        // panel is the one the worker re-prepares.
        MainForm searchForm = windows.Last().Form;
        PanelState queryPanel = searchForm.View.ActiveTab.Panels.Single();
        CompactUi visualUi = visualForm.Interface, queryUi = searchForm.Interface;
        using var keepAlive = new CancellationTokenSource();
        // Each call appends an anonymous { name, passed } record to the shared checks list.
        void Ok(bool passed, string name) => checks.Add(new { name, passed });
        // The measured suite runs in the Search window; its phase is waited for off the window thread.
        static void WaitPhase(ExercisePhase phase)
        {
            // Each pattern's suite gets five minutes. A timeout thrown here on the worker
            // resurfaces at await benchmark, after the watch loop sees the task complete.
            if (!phase.Wait(TimeSpan.FromMinutes(5))) throw new TimeoutException("The query performance suite did not finish.");
        }
        try
        {
            // The working area is split by integer halves, so an odd width loses no pixel: a width
            // of 1921 gives 960 on the left and 961 on the right.
            Rectangle bounds = Screen.FromControl(visualForm).WorkingArea;
            visualForm.View.Settings.UiScale = 1f;
            visualPanel.ItemViewStep = 3;
            visualForm.Bounds = new(bounds.X, bounds.Y, bounds.Width / 2, bounds.Height);
            searchForm.Bounds = new(bounds.X + bounds.Width / 2, bounds.Y,
                bounds.Width - bounds.Width / 2, bounds.Height);
            visualForm.BringForward(false);
            searchForm.BringForward(false);
            visualUi.SelectInFiles(visualPanel.Id, new[] { picture });
            // The measurement clock starts only after the picture's tile exists and its unchanged
            // thumbnail reports ready.
            await WaitAsync(
                () => visualUi.HasControl($"files.tile.{visualPanel.Id}.{picture}")
                    && visualUi.VisibleUnchangedThumbnailReady(picture), "visible image and fresh Search",
                20);
            // Setting this path feeds VisualWatchState, whose Fallbacks and Draws are read by the
            // watch loop and the verdict. The finally block clears it.
            visualUi.VisualWatchPath = picture;
            Stopwatch clock = Stopwatch.StartNew();
            DateTime started = DateTime.UtcNow;
            // This is the baseline frame count, because passing needs ExerciseFrames to grow
            // during the run.
            long framesBefore = visualForm.ExerciseFrames;
            List<object> observations = new();
            // The work runs on a pool thread so the UI thread stays free for the keep-active loop
            // below. WaitPhase blocks this worker, not the window thread.
            Task benchmark = Task.Run(() =>
            {
                // The counter spans all patterns, so revisions run from 100000 to 100005 and each
                // edit carries a unique, increasing revision.
                int visual = 0;
                foreach (string suffix in new[] { "*", "*.*", "*.rar" })
                {
                    for (int warm = 0; warm < 2; warm++)
                    {
                        // Another asterisk is prefixed, so "*" becomes "**" and "*.rar" becomes
                        // "**.rar". Two warm edits precede each measured suite.
                        string find = $"*{suffix}";
                        string revision = (100_000 + visual).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // revision is declared inside the loop body, so each lambda captures its
                        // own value rather than the last one.
                        queryUi.QueryRevisionForExercise = _ => revision;
                        // Repreparing clears the revision the panel observed, so the new revision
                        // makes this edit look newer than what the panel holds and it is not
                        // skipped as already current.
                        searchForm.ReprepareQueryPanel(queryPanel, find);
                        visual++;
                    }
                    // The suite is started with the bare suffix, not the doubled find string used
                    // for warming.
                    ExercisePhase times = searchForm.StartQueryPerformanceSuite(suffix);
                    WaitPhase(times);
                    // An error string from any phase fails the whole exercise rather than one
                    // pattern.
                    if (times.Error is not null) throw new InvalidOperationException(times.Error);
                    observations.AddRange(times.Observations);
                }
                // Leave the widened active query query-free so continuing idle
                // frames prove visible-media retention alone.
                visualUi.ResetQueryForExercise();
            });
            // The loop ends only when the suite is done and 91 seconds have passed, so a fast
            // suite still gets the full watch. It polls every 50 ms.
            while (!benchmark.IsCompleted || clock.Elapsed.TotalSeconds < 91)
            {
                visualForm.ExerciseKeepActive();
                searchForm.ExerciseKeepActive();
                await Task.Delay(50);
                // The first fallback aborts at once. The finally block still restores the layout
                // and closes Search.
                if (visualUi.VisualWatchState.Fallbacks > 0)
                {
                    throw new InvalidOperationException(
                        "A visible unchanged thumbnail fell back while Search was measured.");
                }
            }
            await benchmark;
            // Each anonymous observation is round-tripped to a JsonElement so its properties can
            // be read by name without knowing its type.
            JsonElement[] measurements = observations.Select(value =>
                JsonSerializer.SerializeToElement(value)).ToArray();
            var results = new[] { "*", "*.*", "*.rar" }.Select(pattern =>
            {
                // Entries carrying a "phase" property are excluded, leaving only per-sample
                // timings for this pattern.
                JsonElement[] values = measurements.Where(element =>
                    element.GetProperty("pattern").GetString() == pattern &&
                    !element.TryGetProperty("phase", out _)).ToArray();
                double[] ordered = values.Select(element =>
                    element.GetProperty("firstPresentableMilliseconds").GetDouble()).Order().ToArray();
                // p95 uses nearest rank: with 20 samples, Ceiling(19) - 1 = 18, which is the 19th
                // smallest value.
                return new
                {
                    pattern,
                    samples = ordered.Length,
                    p95Ms = ordered[(int)Math.Ceiling(ordered.Length * 0.95) - 1],
                    maximumMs = ordered.Last(),
                };
            }).ToArray();
            // Passing needs exactly 20 samples per pattern, each p95 of 500 ms or less, zero
            // fallbacks, more than 90 draws, and at least one new frame.
            bool passed = results.All(s => s.samples == 20 && s.p95Ms <= 500) &&
                visualUi.VisualWatchState.Fallbacks == 0 &&
                visualUi.VisualWatchState.Draws > 90 &&
                visualForm.ExerciseFrames > framesBefore;
            var report = new
            {
                passed, started, completed = DateTime.UtcNow,
                durationSeconds = clock.Elapsed.TotalSeconds,
                repainted = visualForm.ExerciseFrames - framesBefore,
                visualGpuTextures = visualUi.VisualWatchState.Draws,
                visualFallbackFrames = visualUi.VisualWatchState.Fallbacks,
                measurement = "Actual character input to a new candidate search5 answer and its rendered first-page rows over real permitted metadata. The displayed prepared rows must be the exact newly emitted candidate answer, so transient external deletions do not invalidate an old reference page. Independent global-order correctness is covered by engine fixtures. Twenty samples per pattern, Modified newest first. Focus/click setup excluded; query edit, debounce, ACL checks, preparation and rendering included. Concurrent visible Files image tiles; metadata import and service warm-up measured separately.",
                results, observations,
            };
            // The indented report is written to the runtime directory and includes the raw
            // observations beside the per-pattern summaries.
            File.WriteAllText(Path.Combine(runtime, "search-trust-gui-performance.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            Ok(passed, "GUI p95 stays within 500ms with unchanged thumbnail tiles visible for at least91seconds and zero fallback frames");
            visualForm.ExerciseScreenshot(Path.Combine(runtime, "search-trust-visuals.png"));
        }
        finally
        {
            // These are the exercise hooks. Nulling the query hooks and emptying the watch path
            // stops them affecting later runs.
            keepAlive.Cancel();
            queryUi.QueryFindForExercise = null;
            queryUi.QueryRevisionForExercise = null;
            visualUi.VisualWatchPath = "";
            visualForm.Bounds = beforeBounds; visualForm.View.Settings.UiScale = beforeScale;
            visualPanel.ItemViewStep = beforeStep; searchForm.Close();
        }
    }

    private async Task RunSheetWalkAsync() => await new SheetWalk(this).RunAsync();

    // The saved launcher order is the walk's present authority. The native
    // organizer buttons change this order, while organizing saved workspaces
    // changes no live tab. Organize stages removals and renames, applying them
    // on accept. Then prove that middle-closing a window's final workspace
    // retires only that window.
    internal async Task ExerciseWorkspaceOrderingAsync(string sourceId,
        List<object> checks)
    {
        // The original ID order is kept for ApplyWorkspaceOrder in the finally block.
        string[] original = Settings.Workspaces.Select(w => w.Id).ToArray();
        // The fixture is only added to saved workspaces; no window opens it as a live tab.
        var extra = WorkspaceLayout.CreateTab("Blank");
        extra.Name = "Order fixture";
        void Ok(bool passed, string name) => checks.Add(new { name, passed });
        // Opens the organizer as the tray does and works it from inside its modal loop, once shown.
        void WithOrganizer(Action<WorkspaceOrderDialog> work)
        {
            using WorkspaceOrderDialog dialog = new(Settings.Workspaces, Settings.LauncherHidden) { AskName = AskWorkspaceName };
            // The work runs from Shown, inside ShowDialog's modal loop. Changes are applied only
            // when the dialog returns OK, so a cancel discards everything staged.
            dialog.Shown += (_, _) => work(dialog);
            if (dialog.ShowDialog() == DialogResult.OK) ApplyOrganized(dialog);
        }
        // Window IDs from before the exercise; the window created later is found as the one
        // outside this set.
        var initial = windows.Select(w => w.Record.Id).ToHashSet(StringComparer.Ordinal);
        // Each window's tab order and active tab are snapshotted so the later check can prove
        // organizing left live tabs alone.
        var live = windows.Select(w => (w.Record.Id,
            w.Settings.Workspaces.Select(t => t.Id).ToArray(),
            w.Form.View.ActiveTab.Id)).ToArray();
        try
        {
            Settings.Workspaces.Add(extra);
            Session.SaveSettings();
            // OrganizeWorkspaces runs while this timer is armed. Its single tick sends a mouse
            // move at (12, 12) to the launcher and stops, and the next check expects the fixture,
            // appended last, to end up first.
            using (var move = new System.Windows.Forms.Timer { Interval = 180 })
            {
                move.Tick += (_, _) =>
                {
                    LauncherMouse(WindowMessage.MOUSEMOVE, new(12, 12));
                    move.Stop();
                };
                move.Start();
                OrganizeWorkspaces();
            }
            Ok(Settings.Workspaces[0].Id == extra.Id, "native organizer buttons change saved launcher order");
            Ok(live.All(w => windows.Single(x => x.Record.Id == w.Item1).Settings.Workspaces
                    .Select(t => t.Id).SequenceEqual(w.Item2) &&
                windows.Single(x => x.Record.Id == w.Item1).Form.View.ActiveTab.Id == w.Item3),
                "organizing saved workspaces changes no local tab order or active tab");
            // Settings are flushed before UserSettings.Load so the reload reads what is held in
            // memory, not an older file.
            Session.FlushSettings();
            Ok(UserSettings.Load(runtime).Workspaces[0].Id == extra.Id,
                "launcher order persists through settings normalization");

            WorkspaceTab doomed = WorkspaceLayout.CreateTab("Blank");
            doomed.Name = "Removal fixture";
            Settings.Workspaces.Add(doomed);
            Session.SaveSettings();
            // This is set inside the Shown handler and read only after ShowDialog has returned.
            bool couldRemove = false;
            WithOrganizer(organizer =>
            {
                couldRemove = organizer.CanRemoveForExercise;
                organizer.CancelForExercise();
            });
            Ok(couldRemove, "Organize workspaces offers Remove for a selected saved workspace");
            // Checking extra.Name directly shows no staged rename leaked into the live object on
            // cancel.
            Ok(Settings.Workspaces.Any(w => w.Id == doomed.Id) && extra.Name == "Order fixture",
                "Cancel discards a staged removal and rename");

            WithOrganizer(organizer =>
            {
                organizer.SelectForExercise(doomed.Id);
                organizer.RemoveForExercise();
                organizer.RenameForExercise(extra.Id, "Renamed fixture");
                organizer.ApplyForExercise();
            });
            Ok(Settings.Workspaces.All(w => w.Id != doomed.Id),
                "Apply removes the staged saved workspace");
            Ok(Settings.Workspaces.Single(w => w.Id == extra.Id).Name == "Renamed fixture",
                "Apply renames the staged saved workspace");
            Session.FlushSettings();
            Ok(UserSettings.Load(runtime).Workspaces.All(w => w.Id != doomed.Id),
                "the removal persists");

            // The short delays let the menu build its rows before RowsForExercise is read.
            ShowWorkspaceMenu();
            await Task.Delay(100);
            // Saved rows must match LauncherList.Visible's order exactly, not just contain the
            // same IDs.
            Ok(workspaceMenu.RowsForExercise.Where(r => r.Kind == LauncherRowKind.Saved)
                .Select(r => r.WorkspaceId)
                .SequenceEqual(LauncherList.Visible(Settings.Workspaces, Settings.LauncherHidden).Select(w => w.Id)),
                "the launcher follows the visible saved order");
            Ok(workspaceMenu.RowsForExercise[^1].Label == "Customize list…",
                "the launcher ends with customize");
            workspaceMenu.Dismiss();

            // Hide the fixture; the hidden list survives a restart as saved data.
            Settings.LauncherHidden = LauncherList.NormalizeHidden(
                [extra.Id],
                Settings.Workspaces.Select(w => w.Id));
            // CopyGlobals pushes the host settings into every window's copy, which the "both
            // windows" check depends on.
            foreach (var entry in windows) CopyGlobals(Settings, entry.Settings);
            Session.SaveSettings();
            Session.FlushSettings();
            UserSettings restored = UserSettings.Load(runtime);
            Ok(restored.LauncherHidden.SequenceEqual(Settings.LauncherHidden) &&
                restored.Workspaces.Any(w => w.Id == extra.Id),
                "a hidden launcher row survives restart and stays saved");
            // List data is global: every window paints the same menu.
            Ok(windows.All(w => w.Settings.LauncherHidden.SequenceEqual(Settings.LauncherHidden)),
                "both windows share the hidden launcher rows");

            // Persistence is proven above; now the menu.
            ShowWorkspaceMenu();
            await Task.Delay(100);
            Ok(workspaceMenu.RowsForExercise.All(r => r.WorkspaceId != extra.Id),
                "the launcher skips a hidden workspace");
            Ok(workspaceMenu.RowsForExercise[^1].Label == "Customize list…",
                "customize stays the last row while rows are hidden");
            workspaceMenu.Dismiss();

            // Restore it the same way, so nothing hinges on remove-after-hide.
            Settings.LauncherHidden = Array.Empty<string>();
            foreach (var entry in windows) CopyGlobals(Settings, entry.Settings);
            Session.SaveSettings();

            ShowWorkspaceMenu();
            await Task.Delay(80);
            // The right button goes down and up at the source row's point. Afterwards the menu's
            // labels must equal the launcher commands in order.
            Point point = workspaceMenu.RowPointForExercise(sourceId);
            LauncherMouse(WindowMessage.RBUTTONDOWN, point, 2);
            LauncherMouse(WindowMessage.RBUTTONUP, point);
            await Task.Delay(80);
            Ok(workspaceMenu.RowLabelsForExercise.SequenceEqual(from c in WorkspaceCommands.Launcher select c.Label),
                "a saved row's native context menu offers the launcher commands");

            ShowWorkspaceMenu();
            await Task.Delay(80);
            // The point is fetched again because the menu was reopened. The left click must create
            // exactly one new window, or Single throws.
            point = workspaceMenu.RowPointForExercise(sourceId);
            LauncherMouse(WindowMessage.LBUTTONDOWN, point, 1);
            LauncherMouse(WindowMessage.LBUTTONUP, point);
            MainForm created = windows.Single(w => !initial.Contains(w.Record.Id)).Form;
            CompactUi createdUi = created.Interface;
            Stopwatch clock = Stopwatch.StartNew();
            // The new window must draw three frames within 10 seconds, polled every 30 ms, before
            // it is middle-clicked.
            while (created.ExerciseFrames < 3)
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(10))
                    throw new TimeoutException("The close-tab fixture did not draw.");
                await Task.Delay(30);
            }
            // A middle click of a window's only workspace closes that window into
            // the resident host rather than tearing the process down, so the
            // assertions follow the window's retirement.
            await created.ClickForExercise(createdUi.ControlPoint("tab.0"), MouseButtons.Middle);
            // After 250 ms, the window count matching the starting count shows the new window has
            // left the list, and exiting must still be false.
            await Task.Delay(250);
            Ok(created.IsDisposed && windows.Count == initial.Count && !exiting,
                "middle-closing a window's final workspace closes that window into the resident host");
            Ok(Settings.Workspaces.Any(w => w.Id == sourceId), "last-workspace closure retains its saved launcher entry");
        }
        finally
        {
            // Cleanup closes any windows created here, unhides rows, syncs globals, removes the
            // fixture and reapplies the original order. The removal fixture was already removed by
            // Apply.
            workspaceMenu.Dismiss();
            foreach (var window in windows.Where(w => !initial.Contains(w.Record.Id)).ToArray())
                window.Form.Close();
            Settings.LauncherHidden = Array.Empty<string>();
            foreach (var w in windows) CopyGlobals(Settings, w.Settings);
            RemoveSavedWorkspace(extra.Id);
            ApplyWorkspaceOrder(original);
        }
    }

    /// <summary>The window messages the exercises send to the launcher.</summary>
    private static class WindowMessage
    {
        /// <summary>
        /// These are the standard Win32 mouse message values passed to LauncherMouse.
        /// </summary>
        internal const uint MOUSEMOVE = 0x0200, LBUTTONDOWN = 0x0201, LBUTTONUP = 0x0202, RBUTTONDOWN = 0x0204, RBUTTONUP = 0x0205;
    }
}
