/*
 * Drives scripted UI checks for the application host: the saved-workspace launcher list, visual
 * polish of file tiles and thumbnails, resource sampling and the everyday Search flow. Each
 * exercise sends synthetic mouse or wheel input, or sets panel state directly, then polls until
 * the UI reaches the expected state. It appends an anonymous `{ name, passed }` object, or a
 * richer observation object, to the shared `checks` list. Exercises that change window size,
 * scale, view steps or filters capture the original values first and restore them in a `finally`
 * block, so a failed or timed-out wait still leaves the windows as they were.
 */
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    internal async Task ExerciseWorkspaceMenuAsync(string sourceId, List<object> checks)
    {
        // Snapshot of window ids taken before any click, so windows opened by the exercise can be
        // told apart from those that were already open, both in the checks and in the cleanup.
        HashSet<string> initial = windows.Select(w => w.Record.Id).ToHashSet(StringComparer.Ordinal);
        try
        {
            // Sends a press with button flag 0x10 on the saved row, then a release at (-8, -8),
            // outside the list; the first check expects that pair to leave the list showing and
            // open no window.
            Point middle = await SavedRowPoint();
            LauncherMouse(0x0207, middle, 0x10);
            LauncherMouse(0x0208, new Point(-8, -8));
            Check(workspaceMenu.Visible && windows.Count == initial.Count,
                "middle press inside and release outside opens nothing");
            // Repeats the press and releases on the same point, so this time the click completes
            // and exactly one window is expected to be added.
            LauncherMouse(0x0207, middle, 0x10);
            LauncherMouse(0x0208, middle);
            Check(!workspaceMenu.Visible && windows.Count == initial.Count + 1,
                "middle-click opens one saved workspace window and closes the list");

            // `Single` throws unless exactly one window id is new, which also makes the earlier
            // count check stricter.
            WindowEntry openedMiddle = windows.Single(window => !initial.Contains(window.Record.Id));
            // The row point is looked up again because the middle-click closed the list, and the
            // left-click needs a fresh hit point.
            middle = await SavedRowPoint();
            LauncherMouse(0x0201, middle, 0x01);
            LauncherMouse(0x0202, middle);
            Check(!workspaceMenu.Visible && windows.Count == initial.Count + 2 && windows.Contains(openedMiddle),
                "left-click on the same saved row opens a new window with its first copy still open");
            // The left-click window is the only new id that is neither in the snapshot nor the
            // middle-click window's id.
            WindowEntry openedLeft = windows.Single(window =>
                !initial.Contains(window.Record.Id) && window.Record.Id != openedMiddle.Record.Id);
            // Both new windows must point back to a saved workspace through their tab's source, yet
            // keep different active tab ids. This is how the checks confirm they are independent
            // copies rather than shared tabs.
            Check(new[] { openedMiddle, openedLeft }.All(window => Settings.Workspaces.Any(saved => saved.Id == window.Record.SourceOf(window.Form.View.ActiveTab))) &&
                openedLeft.Form.View.ActiveTab.Id != openedMiddle.Form.View.ActiveTab.Id,
                "both clicks open independent tabs from the same saved workspace");
            // Closing a form is expected to remove its entry from `windows`, which is what the
            // count check just below compares against the snapshot.
            openedMiddle.Form.Close();
            openedLeft.Form.Close();
            Check(windows.Count == initial.Count, "closing the new windows leaves the original windows open");
        }
        finally
        {
            // Runs even when a check or wait throws, so the list is hidden and any window not in
            // the snapshot is closed.
            workspaceMenu.Dismiss();
            // `ToArray` copies the matches first, because closing a form is expected to shrink
            // `windows` while the loop would still be enumerating it.
            foreach (WindowEntry entry in windows.Where(window => !initial.Contains(window.Record.Id)).ToArray())
                entry.Form.Close();
        }

        void Check(bool passed, string name) => checks.Add(new { name, passed });

        // Waits for the source workspace's saved row, the one both clicks open again. 17 is passed
        // through to the wait helper as given.
        Task<Point> SavedRowPoint() => workspaceMenu.WaitForHitPointAsync(record => record.Id == sourceId, 17);
    }

    /// <summary>
    /// Packs the point into one value, with Y in the high 16 bits and X in the low 16 bits. For
    /// (-8, -8), X &amp; 0xffff gives 0xfff8 and Y &lt;&lt; 16 gives 0xfff80000, so the packed
    /// value is 0xfff8fff8; `unchecked` allows the sign bit. The button flags go in the other
    /// parameter.
    /// </summary>
    private void LauncherMouse(uint message, Point at, int buttons = 0) => MenuMessage(workspaceMenu.Handle, message,
        (nint)buttons, (nint)unchecked(((at.Y << 16) | (at.X & 0xffff))));

    internal int ExerciseExitCode { get; private set; }

    /// <summary>
    /// Serializes window records, ordered by Id, into one JSON string. Each tab lists its source,
    /// whether its id is in `Copies`, its layout, and only the Files panels with their locations.
    /// Sorting makes the string independent of record order, so two snapshots can be compared
    /// directly.
    /// </summary>
    private static string MultiwindowState(IEnumerable<WorkspaceWindowRecord> records) =>
        JsonSerializer.Serialize(records.OrderBy(w => w.Id).Select(w => new
        {
            w.Id,
            a = w.ActiveWorkspace,
            tabs = w.Workspaces.Select(t => new
            {
                id = t.Id,
                t.Name,
                source = w.SourceOf(t),
                copy = w.Copies.Contains(t.Id),
                layout = t.Layout,
                panels = t.Panels.Where(p => p.Kind == PanelKind.Files)
                    .Select(p => new { id = p.Id, p.FilesLocation })
            })
        }));

    /// <summary>
    /// Builds a tab with two Files panels on the given folders and one Details panel in selection
    /// mode. The two Files leaves share a 0.5 split, and that pair sits beside the Details leaf in
    /// a 0.62 split.
    /// </summary>
    private static WorkspaceTab CreateTwoPaneFilesExerciseTab(string left, string right)
    {
        WorkspaceTab tab = WorkspaceLayout.CreateTab("Files");
        PanelState first = WorkspaceLayout.Create(PanelKind.Files), second = WorkspaceLayout.Create(PanelKind.Files);
        first.Folder = left;
        second.Folder = right;
        PanelState details = WorkspaceLayout.CreateDetails(DetailsMode.Selection);
        tab.Panels = [first, second, details];
        tab.Layout = LayoutNode.V(0.62f,
            LayoutNode.H(0.5f, LayoutNode.Leaf(first.Id), LayoutNode.Leaf(second.Id)),
            LayoutNode.Leaf(details.Id));
        return tab;
    }

    /// <summary>
    /// Walks the tile view sizes up and back down with the wheel, restores a collapsed Details
    /// pane, checks tile size at several UI scales, then watches one thumbnail for a long period.
    /// Screenshots go under `runtime`, and the window is resized small and has its graphics
    /// recreated. Everything listed before the try is put back in `finally`.
    /// </summary>
    private async Task ExercisePolishAsync(WindowEntry owner, PanelState panel, string picture, List<object> checks)
    {
        MainForm form = owner.Form;
        CompactUi ui = form.Interface;
        Rectangle originalBounds = ((Control)form).Bounds;
        float originalScale = owner.Settings.UiScale;
        int originalStep = panel.ItemViewStep;
        FilesViewMode originalMode = panel.FilesViewMode;
        FilterQuery originalFilter = panel.Filter;
        try
        {
            // Watches the picture and narrows the panel's filter to the picture's file name, so
            // the tile being measured belongs to that file.
            ui.VisualWatchPath = picture;
            ui.SetFilesFilter(panel.Id, Path.GetFileName(picture), false);
            foreach (int step in FileViewGeometry.Steps)
            {
                panel.ItemViewStep = step;
                // Steps of 3 and above use Tiles and lower steps use List. Only tile steps wait
                // for the cell to equal `TileSide(step)` in both dimensions.
                panel.FilesViewMode = step >= 3 ? FilesViewMode.Tiles : FilesViewMode.List;
                // Waits for a non-zero texture, a stamp, and a fade within 0.01 of 1, then pauses
                // 150 ms before measuring.
                await WaitForExerciseAsync(() => ui.VisualWatchState.Texture != IntPtr.Zero &&
                    ui.VisualWatchState.Stamp is not null && System.Math.Abs(ui.VisualWatchFade - 1f) < .01f);
                await Task.Delay(150);
                if (step >= 3)
                {
                    await WaitForExerciseAsync(() => ui.VisualWatchTileSize == new Vector2(FileViewGeometry.TileSide(step)));
                    Check(ui.VisualWatchTileSize == new Vector2(FileViewGeometry.TileSide(step)),
                        $"the tile cell matches physical size step {step}");
                }
            }
            // This walks the steps below the highest, down to 0. Each Ctrl+wheel down (-120)
            // should land on the next lower step, so the panel ends at step 0.
            foreach (int step in FileViewGeometry.Steps.Reverse().Skip(1))
            {
                await form.WheelForPolishExercise(ListPoint(), -120);
                // Records the step read right after the wheel, before the wait below, so the
                // observation can show a step the panel has not reached yet.
                checks.Add(new { name = "Polish wheel observation", expected = step, actual = panel.ItemViewStep });
                await WaitForExerciseAsync(() => panel.ItemViewStep == step);
            }
            Check(panel.ItemViewStep == 0, "Ctrl+wheel reverses all four tile sizes directly back to the ordinary list");
            // One wheel-up from step 0 is expected to jump straight to 128-pixel tiles rather than
            // to the next list step.
            await form.WheelForPolishExercise(ListPoint(), 120);
            await WaitForExerciseAsync(() => ui.VisualWatchTileSize == new Vector2(128));
            Check(ui.VisualWatchTileSize == new Vector2(128),
                "the first Ctrl+wheel up switches the hovered list directly to 128px tiles");
            PanelState details = owner.Form.View.ActiveTab.Panels.FirstOrDefault(p => p.Kind == PanelKind.Details);
            // This part only runs when the active tab has a Details panel whose leaf is found in
            // the layout. The leaf is collapsed and a redraw is forced, then the panel's Files
            // menu and the restore control are clicked.
            if (details is not null && WorkspaceLayout.LeafOf(owner.Form.View.ActiveTab.Layout, details.Id) is { } detailsLeaf)
            {
                detailsLeaf.Collapsed = true;
                form.ForcePolishRedraw();
                await Task.Delay(200);
                await form.ClickControlForPolish("panel.menu.Files." + panel.Id);
                await form.ClickControlForPolish("panel.restore." + details.Id);
                Check(!detailsLeaf.Collapsed && owner.Form.View.ActiveTab.Panels.Contains(details),
                    "the normal panel menu restores a previously hidden Details pane without creating a new one");
            }
            // At each scale the panel is forced to step 6 in Tiles, and the cell must stay 1024
            // pixels. A 200 ms pause is added before re-checking.
            foreach (float scale in new float[] { 1, 1.5f, 2 })
            {
                owner.Settings.UiScale = scale;
                panel.ItemViewStep = 6;
                panel.FilesViewMode = FilesViewMode.Tiles;
                await WaitForExerciseAsync(() => ui.VisualWatchTileSize == new Vector2(1024));
                await Task.Delay(200);
                Check(ui.VisualWatchTileSize == new Vector2(1024),
                    $"1024px tiles keep physical size at UI scale {scale}");
            }
            // Resets to scale 1 and step 3 tiles, and sets the watch path again, before the timed
            // thumbnail observation.
            owner.Settings.UiScale = 1;
            panel.ItemViewStep = 3;
            panel.FilesViewMode = FilesViewMode.Tiles;
            await WaitForExerciseAsync(() => ui.VisualWatchFade == 1f);
            ui.VisualWatchPath = picture;
            var thumbnailWatch = Stopwatch.StartNew();
            // The stage is written to polish-progress.json before and after the observation, so
            // progress can be read from the file while the long wait runs.
            File.WriteAllText(Path.Combine(runtime, "polish-progress.json"), JsonSerializer.Serialize(
                new { state = "thumbnail-observation", at = DateTime.UtcNow }));
            // The observation lasts 2 seconds with `--polish-short-exercise`, otherwise 91
            // seconds.
            double observationSeconds = arguments.Contains("--polish-short-exercise") ? 2 : 91;
            while (thumbnailWatch.Elapsed < TimeSpan.FromSeconds(observationSeconds))
            {
                form.ExerciseKeepActive();
                await Task.Delay(100);
                // Polls every 100 ms while keeping the form active. Each poll that sees a positive
                // `Item2` adds another failed check, so one fallback can produce several entries.
                if (ui.VisualWatchState.Item2 > 0)
                    Check(false, $"unchanged visible thumbnail fell back at {thumbnailWatch.Elapsed.TotalSeconds}s");
            }
            // The final check requires `Item1` above 90 and `Item2` at zero. The observation entry
            // after it records the same counters as refreshes and fallbacks.
            Check(ui.VisualWatchState.Item1 > 90 && ui.VisualWatchState.Item2 == 0,
                $"visible thumbnail remains drawn without a single fallback for {observationSeconds} seconds");
            File.WriteAllText(Path.Combine(runtime, "polish-progress.json"), JsonSerializer.Serialize(
                new { state = "thumbnail-passed", at = DateTime.UtcNow }));
            checks.Add(new { name = "Polish thumbnail observation", seconds = thumbnailWatch.Elapsed.TotalSeconds,
                refreshes = ui.VisualWatchState.Item1, fallbacks = ui.VisualWatchState.Item2 });
            checks.Add(new { name = "Polish capture before", state = form.GraphicsStateForPolish });
            form.ForcePolishRedraw();
            form.ExerciseScreenshot(Path.Combine(runtime, "polish-tiles.png"));

            await WaitForExerciseAsync(() => ui.VisualWatchFade == 1f);
            // Keeps the window's position but forces a 360×260 size, then waits 600 ms for layout
            // and drawing.
            form.Bounds = new Rectangle(originalBounds.X, originalBounds.Y, 360, 260);
            await Task.Delay(600);
            Check((form.Width == 360 && form.Height == 260 && form.UiErrorCount == 0),
                "small split windows retain their requested dimensions and render cleanly");
            // Copies the live placement into the window record, so the check can confirm the small
            // size is stored unchanged.
            form.CapturePlacement(owner.Record);
            Check(owner.Record.Width == 360 && owner.Record.Height == 260,
                "small native placement is saved without the old floor");
            form.ForcePolishRedraw();
            form.ExerciseScreenshot(Path.Combine(runtime, "polish-small.png"));
            await WaitForExerciseAsync(() => ui.VisualWatchFade == 1f);
            form.Bounds = originalBounds;
            // Restores the original bounds, then recreates the graphics device. The wait for full
            // fade shows that thumbnails were drawn again.
            form.RecreateGraphicsForExercise();
            await WaitForExerciseAsync(() => ui.VisualWatchFade == 1f);
            Check(form.UiErrorCount == 0, "device recreation restores requested thumbnails");
        }
        finally
        {
            ui.VisualWatchPath = "";
            owner.Settings.UiScale = originalScale;
            form.Bounds = originalBounds;
            panel.ItemViewStep = originalStep;
            panel.FilesViewMode = originalMode;
            panel.Filter = originalFilter;
        }

        void Check(bool passed, string name) => checks.Add(new { name, passed });

        // Each poll keeps the form active before testing the condition. The timeout and its
        // message come from `WaitTimedAsync`.
        Task WaitForExerciseAsync(Func<bool> condition) => Wait(() =>
        {
            form.ExerciseKeepActive();
            return condition();
        });

        Vector2 ListPoint() => ui.ControlPoint("files.list." + panel.Id);

        static Task Wait(Func<bool> condition) => WaitTimedAsync(condition, "Polish condition timed out.");
    }

    /// <summary>
    /// Measures about two seconds of process activity. CPU percent is processor time divided by
    /// wall time, times 100: 0.5 s of CPU over 2.0 s gives 25, and busy threads on several cores
    /// can push it above 100. Frames is the rise in summed window frame counters over the same
    /// period.
    /// </summary>
    internal async Task SampleResourcesAsync(string stage, List<object> checks)
    {
        using Process process = Process.GetCurrentProcess();
        long beforeFrames = windows.Sum(w => w.Form.ExerciseFrames);
        TimeSpan beforeCpu = process.TotalProcessorTime;
        Stopwatch clock = Stopwatch.StartNew();
        await Task.Delay(2000);
        // `Refresh` makes the memory and handle figures current, since `Process` keeps values from
        // its earlier read.
        process.Refresh();
        checks.Add(new
        {
            name = "resource observation: " + stage,
            policyPresent = true,
            windows = windows.Count,
            views = Session.ViewCount,
            cpuPercent = (process.TotalProcessorTime - beforeCpu).TotalSeconds /
                clock.Elapsed.TotalSeconds * 100,
            workingSet = process.WorkingSet64,
            privateBytes = process.PrivateMemorySize64,
            handles = process.HandleCount,
            frames = windows.Sum(w => w.Form.ExerciseFrames) - beforeFrames,
            seconds = clock.Elapsed.TotalSeconds,
            demand = Session.Demand,
            roots = Session.Disks.Snapshot()
        });
    }

    private async Task ExerciseDailySearchAsync(List<object> checks, string folder)
    {
        // The address-search exercise runs first, on the first window, only when its argument is
        // present.
        if (arguments.Contains("--address-search-exercise"))
            await windows[0].Form.ExerciseAddressSearchAsync(folder, checks);
        // The newly opened Search window is taken as the last entry in `windows`. Its tab must
        // hold exactly one panel, or `Single` throws.
        OpenBuiltIn("Search");
        MainForm first = windows[^1].Form;
        string panelId = first.View.ActiveTab.Panels.Single().Id;
        await first.TypeSearchFixture(panelId, "brarivo-exercise-*.rar");
        Check(first.Interface.SearchState(panelId)?.Item1 == "brarivo-exercise-*.rar",
            "typing immediately fills the new Search workspace");
        // Waits until the newest fixture RAR shows as a hit, then records the input-to-visible
        // time and the search state.
        await first.WaitForSearchHit(panelId, Path.Combine(folder, "brarivo-exercise-latest.rar"));
        checks.Add(new { name = "Search input to first visible correct row", ready = true,
            milliseconds = first.SearchInputToVisibleMs,
            state = first.Interface.SearchState(panelId)?.Item2?.State });
        first.ExerciseScreenshot(Path.Combine(runtime, "daily-search.png"));
        if (arguments.Contains("--search-trust-exercise"))
            await ExerciseSearchTrustAsync(first, panelId, checks);
        if (arguments.Contains("--polish-exercise"))
        {
            // Result rows are addressed by the panel id plus the full file path. 25 samples, 100
            // ms apart, each require the row to exist and stay within 1 pixel of its first Y.
            string row = "search.row." + panelId + "." + Path.Combine(folder, "brarivo-exercise-latest.rar");
            Vector2 origin = first.Interface.ControlPoint(row);
            for (int sample = 0; sample < 25; sample++)
            {
                await Task.Delay(100);
                Check(first.Interface.HasControl(row) &&
                    Math.Abs(first.Interface.ControlPoint(row).Y - origin.Y) < 1, 
                    "Search refresh retains the result geometry sample " + sample);
            }
            PanelState searchPanel = first.View.ActiveTab.Panel(panelId);
            await first.WheelForPolishExercise(origin, 120);
            await Task.Delay(150);
            // The wheel-up on the result is expected to move the Search panel to step 3.
            Check(searchPanel.ItemViewStep == 3, "the first hovered Search zoom switches to tiles while query input retains focus");
            // A plain click selects the row, and a Ctrl-click on the same row toggles it off,
            // which must also empty the Details path.
            await first.ClickForExercise(first.Interface.ControlPoint(row), MouseButtons.Left);
            Check(first.Interface.ContextResultSelection(panelId) == 1,
                "Search click selects its displayed result");
            await first.ClickForPolishExercise(first.Interface.ControlPoint(row), Keys.Control);
            Check(first.Interface.ContextResultSelection(panelId) == 0 &&
                first.Interface.DetailsFilePath.Length == 0,
                "Ctrl toggling the last Search result clears selection and Details");
            // Panel count and serialized layout are captured before Inspect, so the check can show
            // that Inspect added no panel and changed no split.
            int panelsBeforeInspect = first.View.ActiveTab.Panels.Count;
            string layoutBeforeInspect = JsonSerializer.Serialize(first.View.ActiveTab.Layout);
            await first.ClickForExercise(first.Interface.ControlPoint(row), MouseButtons.Right);
            await first.ClickControlForPolish("context.inspect");
            Check(first.View.ActiveTab.Panels.Count == panelsBeforeInspect &&
                JsonSerializer.Serialize(first.View.ActiveTab.Layout) == layoutBeforeInspect,
                "Details selects a Search item without creating a panel or changing the workspace layout");
            CompactUi ui = first.Interface;
            // Creates a project group under root and a References group inside it. The context
            // menu then walks open, project, nested and "here" to add the RAR.
            string project = ui.CreateFavouriteGroupForExercise("root", "Polish RAR project");
            string nested = ui.CreateFavouriteGroupForExercise(project, "References");
            string rar = Path.Combine(folder, "brarivo-exercise-latest.rar");
            await first.ClickForExercise(ui.ControlPoint(row), MouseButtons.Right);
            await first.ClickControlForPolish("context.favourite.open");
            await first.ClickControlForPolish("context.favourite.group." + project);
            await first.ClickControlForPolish("context.favourite.group." + nested);
            await first.ClickControlForPolish("context.favourite.here." + nested);
            // Waits until the favourite appears as a Shortcut under the nested group; the target
            // path is compared with PathCase.
            await Wait(() => Settings.Favourites.Children(nested).Any(f => f.Kind == FavouriteKind.Shortcut &&
                PathOrder.Equal(f.Path, rar)));
            // Recorded as passed once the wait above returns.
            Check(true, "the newest RAR is added to a nested project group through its Search context menu");

            // Uses the first window whose active tab has a visible Files panel. Its location and
            // step are saved so they can be put back at the end.
            WindowEntry filesOwner = windows.First(w => WorkspaceLayout.VisibleFiles(w.Form.View.ActiveTab, null).Length > 0);
            PanelState filesPanel = WorkspaceLayout.VisibleFiles(filesOwner.Form.View.ActiveTab, null)[0];
            string originalLocation = FavouriteLocations.Of(filesPanel);
            int originalStep = filesPanel.ItemViewStep;
            filesOwner.Form.BringForward(false);
            filesOwner.Form.Interface.NavigateFavouriteForExercise(filesPanel.Id, nested);
            string link = first.View.Settings.Favourites.Children(nested).Single(f => f.Kind == FavouriteKind.Shortcut &&
                PathOrder.Equal(f.Path, rar)).Id;
            // After navigating the favourite group, the Files panel's folder is expected to become
            // the RAR path itself.
            await Wait(() => Paths.Same(filesPanel.Folder, rar));
            // The view menu is used only when the panel is not already in Tiles.
            if (filesPanel.FilesViewMode != FilesViewMode.Tiles)
            {
                await filesOwner.Form.ClickControlForPolish("files.view." + filesPanel.Id);
                await filesOwner.Form.ClickSavedSearchControl("files.view.tiles." + filesPanel.Id, MouseButtons.Left);
            }
            Check(filesPanel.FilesViewMode == FilesViewMode.Tiles, "the project group opens in Files and switches to visual tiles");

            string renamed = Path.Combine(folder, "brarivo-exercise-renamed.rar");
            // Renames the RAR through the job queue and waits for success. The panel's folder must
            // then follow the new path.
            FileJobs.Job rename = Jobs.EnqueueRename([new(rar, renamed)], filesOwner.Record.Id);
            await Wait(() => rename.Done && rename.Succeeded);
            await Wait(() => Paths.Same(filesPanel.Folder.AsSpan(), renamed));
            Check(rename.Succeeded && File.Exists(renamed), "a successful rename updates the project shortcut across windows");
            // The history job the check treats as Undo must succeed and move the panel's folder
            // back to the original RAR path.
            FileJobs.Job undo = Jobs.EnqueueHistory(false, filesOwner.Record.Id);
            await Wait(() => undo.Done && undo.Succeeded);
            await Wait(() => Paths.Same(filesPanel.Folder.AsSpan(), rar));
            Check(undo.Succeeded && File.Exists(rar), "Undo restores the RAR and its project shortcut");
            // Puts back the saved location and step; the view mode is left as set above.
            filesOwner.Form.Interface.NavigateFilesForExercise(filesPanel.Id, originalLocation);
            filesPanel.ItemViewStep = originalStep;
        }
        // Opens a second Search window and types a blank query. The checks then expect the two
        // windows to be distinct and the first to still hold hits.
        OpenBuiltIn("Search");
        MainForm copy = windows[^1].Form;
        string copyId = copy.View.ActiveTab.Panels.Single().Id;
        await copy.TypeSearchFixture(copyId, "");
        Check(copy.Interface.SearchState(copyId)?.Item1 is "",
            "a new solo copy starts blank");
        Check(first != copy && first.Interface.SearchState(panelId)?.Item2?.Hits.Length > 0,
            "opening Search again leaves the first window and its results intact");
        copy.Close();
        first.Close();

        void Check(bool passed, string name) => checks.Add(new { name, passed });

        static Task Wait(Func<bool> condition) => WaitForRarProjectAsync(condition);
    }
}
