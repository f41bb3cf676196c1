/*
 * Starts the host's background services, runs the ordered shutdown and the recovery when that
 * shutdown fails, manages the workspace shortcut and launcher list, and holds two scripted UI
 * exercises. The members share flags on the host: startedServices, countingUsage and markedSession
 * for services, and exiting, preservingSession and sessionSnapshotFrozen for shutdown.
 * ResumeAfterExitFailure clears the shutdown flags again. ExitAsync depends on its order: window
 * state is captured and settings are flushed before file jobs drain, and usage is sent before the
 * lifetime token is cancelled. The exercises drive the open windows through exercise hooks and
 * record each check, and the files-keys run writes its result file only after ExitAsync has run.
 */
using System.Drawing.Imaging;
using System.Text.Json;
using Application = System.Windows.Forms.Application;
using IWin32Window = System.Windows.Forms.IWin32Window;
using SystemIcons = System.Drawing.SystemIcons;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    /// <summary>
    /// The first block runs once per host because of startedServices. The usage block is checked on
    /// every call and guarded by countingUsage, so UsageChanged can call this again to start
    /// counting later.
    /// </summary>
    private void StartServices()
    {
        if (!startedServices)
        {
            // Set before the task is queued, so a repeated call cannot begin a second error-report
            // session.
            startedServices = true;
            // ExitAsync reads this flag to decide whether EndSession is needed, and it awaits
            // sessionStart first so EndSession never overtakes BeginSession.
            markedSession = true;
            // Off the UI thread.
            sessionStart = Task.Run(() =>
            {
                ErrorReports.BeginSession(runtime);
                Reports.Refresh();
            });
            // The condition is passed as a delegate rather than a value, so the current settings
            // are read each time Updates evaluates it. Development layouts and installs whose
            // first-run version is below 5 never qualify.
            Updates.StartBackground(
               () => Settings.CheckForUpdates && Settings.FirstRunVersion >= 5
                     && !Program.DevelopmentLayout,
               TimeSpan.FromSeconds(20), TimeSpan.FromHours(6));
        }
        // Checked on its own rather than rolled into the block above: a user who
        // switches the statistics on later still needs the count to begin.
        if (Settings.FirstRunVersion >= 5 && Settings.UsageStatistics && !countingUsage)
        {
            // Set before BeginSession so ObserveUsage treats the session as counting from here on.
            countingUsage = true;
            Usage.BeginSession(AppVersion.Number, Settings.UpdateChannel,
               Settings.UiScale);
        }
    }

    internal void UsageChanged(bool enabled)
    {
        // Stored first so that StartServices, reached below, sees the new value in its usage
        // check.
        Settings.UsageStatistics = enabled;
        if (!enabled)
        {
            // Clearing the flag makes ObserveUsage return early. Usage.Clear runs off the UI
            // thread, and StartServices is not called when statistics are turned off.
            countingUsage = false;
            Task.Run(Usage.Clear);
            return;
        }
        // By now startedServices is normally true, so only the usage block can run, and only when
        // FirstRunVersion is at least 5.
        StartServices();
    }

    // Panel kinds in use across the open windows, each counted once.
    private void ObserveUsage()
    {
        // Both the flag and the live setting must hold, so a user who switches statistics off
        // mid-session sends nothing more.
        if (!countingUsage || !Settings.UsageStatistics) return;
        // Panel kinds are flattened across every window and workspace and then deduplicated. For
        // example, two windows with Files panels in three workspaces yield a single "Files" entry.
        string[] kinds = [.. windows.SelectMany(w => w.Settings.Workspaces)
            .SelectMany(t => t.Panels).Select(p => p.Kind.ToString()).Distinct()];
        Usage.Observe(kinds, [], 0, Settings.UiScale);
        // Not awaited. It uses lifetime.Token, which is why ExitAsync calls ObserveUsage before
        // cancelling lifetime.
        Usage.SendPendingAsync(Reports.Server, null, lifetime.Token);
    }

    private void StartOptionalIndex()
    {
        // Both settings are read on the calling thread and captured, so the background task does
        // not touch Settings itself.
        bool automatic = Settings.CheckForUpdates;
        string channel = Settings.UpdateChannel;
        Task.Run(() => IndexStartup.EnsureAsync(automatic, channel, lifetime.Token));
    }

    internal async Task ExitAsync(bool update = false, bool deleteData = false,
        bool maintenance = false)
    {
        // Guards against re-entry: a second call returns at once while the first is still awaiting
        // file jobs.
        if (exiting) return;
        exiting = preservingSession = true;
        folderActivations.Clear();
        // Iterates a copy so the window list can change while forms prepare for exit.
        foreach (WindowEntry window in windows.ToArray())
        {
            window.Form.PrepareHostExit();
            CaptureWindow(window.Form);
        }
        // Window records are taken here only when shutdownCaptured is false.
        if (!shutdownCaptured) Settings.Windows = CaptureWindowRecords();
        // Set before the save. ResumeAfterExitFailure clears it if shutdown is abandoned.
        sessionSnapshotFrozen = true;
        // Settings are saved and flushed before waiting on file work, so they reach disk however
        // long that wait lasts.
        Session.SaveSettings();
        Session.FlushSettings();
        // Queued file work is allowed to finish. The tray text and the file-work window appear
        // only when Completion is not already done.
        Jobs.Dispose();
        if (!Jobs.Completion.IsCompleted)
        {
            tray.Text = "BrariVo: finishing file work";
            ShowFileWork();
        }
        await Jobs.Completion;
        // dialogOwner may have been shown by ShowFileWork during the wait.
        dialogOwner.Hide();
        // A failed delete schedule abandons shutdown. Jobs was disposed above, so the resume path
        // has to build a new FileJobs.
        if (deleteData && !DataFolder.ScheduleDelete(runtime, out string deleteError))
        {
            ResumeAfterExitFailure("Could not delete data: " + deleteError);
            return;
        }
        // Launches the installer with relaunch requested. On failure its error text goes straight
        // to the tray balloon.
        if (update && !Updates.LaunchInstaller(relaunch: true, out string updateError))
        {
            ResumeAfterExitFailure(updateError);
            return;
        }
        // Leaving with newer files already unpacked: install them now rather than
        // waiting for the next launch (deleting the data deliberately does not).
        if (!maintenance && !update && !deleteData
            && Updates.Status.CanInstall && !Program.DevelopmentLayout)
        {
            // The result is discarded, so a failed launch here does not stop the exit.
            Updates.LaunchInstaller(relaunch: false, out _);
        }
        // From here shutdown no longer turns back: the global hotkey, tray icon and host services
        // are released before the windows close.
        hotkey.Dispose();
        tray.Visible = false;
        activation.Dispose();
        mcp.Dispose();
        frames.Dispose();
        foreach (WindowEntry window in windows.ToArray()) window.Form.Close();
        // Runs while lifetime is still live, because the send it starts uses lifetime.Token.
        ObserveUsage();
        // Waits for the background BeginSession and Reports.Refresh task, so the session is never
        // ended before it has begun.
        if (sessionStart is not null) await sessionStart;
        if (markedSession) ErrorReports.EndSession(runtime);
        heartbeat.Stop();
        lifetime.Cancel();
        // The reason prefers update over delete. For example, update = true and deleteData = true
        // gives "update", and neither flag gives "Exit". Begin and Done bracket the disposal of
        // Updates and Session with a 20-second window.
        ShutdownWatch.Begin(runtime, update ? "update"
                    : deleteData ? "delete everything" : "Exit",
            TimeSpan.FromSeconds(20));
        Updates.Dispose();
        Session.Dispose();
        ShutdownWatch.Done();
        dialogOwner.Dispose();
        // Ends the message loop of this ApplicationContext.
        ExitThread();
    }

    /// <summary>
    /// Puts the host back into a running state after an abandoned exit. It clears the shutdown
    /// flags, builds a fresh FileJobs that keeps the old history, hands it to every window and
    /// re-enables each form, then resets the tray text from "finishing file work".
    /// </summary>
    private void ResumeAfterExitFailure(string reason)
    {
        exiting = preservingSession = false;
        sessionSnapshotFrozen = false;
        FileHistory history = Jobs.History;
        // The disposed FileJobs cannot be reused. Carrying over its History keeps the record of
        // past file operations.
        Jobs = new FileJobs(() => dialogOwnerHandle, history);
        tray.Text = isolated ? "BrariVo (isolated)" : "BrariVo";
        foreach (WindowEntry window in windows)
        {
            window.Form.Interface.Jobs = Jobs;
            window.Form.Enabled = true;
        }
        // The failure reason is shown as a tray balloon through Notify.
        Notify(reason);
    }

    /// <summary>
    /// Brings an existing file-work window forward when FileWorkWindows finds one for
    /// dialogOwnerHandle. It shows and activates dialogOwner only when none is found.
    /// </summary>
    private void ShowFileWork()
    {
        FileJobs.Job[] pending = Jobs.Pending;
        // The second argument is true only when some pending job has started but is not done.
        nint[] owned = FileWorkWindows.Find(dialogOwnerHandle,
            pending.Any(job => job.Started && !job.Done));
        if (owned.Length > 0) { FileWorkWindows.BringForward(owned[0]); return; }
        dialogOwner.Show();
        dialogOwner.Activate();
    }

    private void ApplyShortcut()
    {
        // The key joins the enabled flag and the text, e.g. "True:Ctrl+Alt+W". The hotkey is
        // applied again only when either part differs from the last applied key.
        string key = Settings.WorkspaceShortcutEnabled + ":" + Settings.WorkspaceShortcut;
        if (key == shortcutApplied) return;
        shortcutApplied = key;
        // An isolated instance always passes false here, so its hotkey is never enabled.
        hotkey.Apply(Settings.WorkspaceShortcut,
            Settings.WorkspaceShortcutEnabled && !isolated);
    }

    /// <summary>
    /// Builds a modal dialog each time it is opened; the using declaration disposes it when the
    /// method returns.
    /// </summary>
    private void EditShortcut()
    {
        using Form dialog = new()
        {
            Text = "Workspace shortcut",
            StartPosition = FormStartPosition.CenterScreen,
            Size = new Size(430, 200),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        TextBox input = new() { Left = 20, Top = 25, Width = 370, Text = Settings.WorkspaceShortcut };
        CheckBox enabled = new()
        {
            Left = 20,
            Top = 58,
            Width = 370,
            Text = "Enable workspace shortcut",
            Checked = Settings.WorkspaceShortcutEnabled
        };
        Label state = new() { Left = 20, Top = 90, Width = 370, Height = 35, Text = hotkey.Status };
        Button applyButton = new() { Text = "Apply", Left = 300, Top = 128, Width = 90 };
        applyButton.Click += (_, _) =>
        {
            Settings.WorkspaceShortcut = input.Text.Trim();
            Settings.WorkspaceShortcutEnabled = enabled.Checked;
            // Clearing the remembered key forces ApplyShortcut to apply again even when nothing
            // changed, so hotkey.Status is refreshed for the label.
            shortcutApplied = "";
            ApplyShortcut();
            state.Text = hotkey.Status;
            // Each window's settings receive the global values before saving, so their settings
            // match the host's.
            foreach (WindowEntry window in windows) CopyGlobals(Settings, window.Settings);
            Session.SaveSettings();
        };
        dialog.Controls.AddRange([input, enabled, state, applyButton]);
        // Enter clicks Apply. The button has no DialogResult, so the dialog stays open to show the
        // new status.
        dialog.AcceptButton = applyButton;
        dialog.ShowDialog();
    }

    internal void ShowWorkspaceMenu()
    {
        // Ignored once exit has begun.
        if (!exiting) workspaceMenu.ShowAtCursor();
    }

    internal void ShowWorkspaceLauncher() => ShowWorkspaceMenu();

    internal void ApplyOrganized(WorkspaceOrderDialog dialog)
    {
        // Removals run first, then renames, then the new order and hidden list, which are applied
        // last.
        foreach (string id in dialog.RemovedIds) RemoveSavedWorkspace(id);
        // Performed while the library is still in its old order.
        foreach (var (id, name) in dialog.Renames) RenameWorkspace(null, id, name);
        ApplyLauncherList(dialog.Order, dialog.Hidden);
    }

    internal void ApplyWorkspaceOrder(IEnumerable<string> order)
        => ApplyLauncherList(order, Settings.LauncherHidden);

    internal void ApplyLauncherList(IEnumerable<string> order, IEnumerable<string> hidden)
    {
        // Nothing is copied or saved when exit has begun or when LauncherList.Apply returns false.
        if (exiting || !LauncherList.Apply(Settings, order, hidden)) return;
        foreach (WindowEntry window in windows) CopyGlobals(Settings, window.Settings);
        Session.SaveSettings();
    }

    internal void OrganizeWorkspaces()
    {
        if (exiting) return;
        using WorkspaceOrderDialog dialog = new(Settings.Workspaces, Settings.LauncherHidden)
        { AskName = AskWorkspaceName };
        // Changes are applied only when the dialog closes with OK.
        if (dialog.ShowDialog() == DialogResult.OK) ApplyOrganized(dialog);
    }

    internal void Notify(string text)
    {
        // The balloon is requested for 5000 milliseconds.
        tray.ShowBalloonTip(5000, "BrariVo", text, ToolTipIcon.Info);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            hotkey.Dispose();
            tray.Dispose();
            workspaceMenu.Dispose();
            heartbeat.Dispose();
            frames.Dispose();
            activation.Dispose();
            mcp.Dispose();
            // May be null, hence the conditional call.
            legacyTrayClaim?.Dispose();
            dispatcher.Dispose();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Needs at least two open windows and a Files panel in the first window's active tab. It
    /// writes a PNG into that panel's folder, builds a favourite group containing a nested group,
    /// and drives navigation, Back, middle-click, removal, tile view, previews, graphics
    /// recreation, scaling and a settings round trip. The finally block restores the panel, removes
    /// the created favourites and resets the preview and scale choices.
    /// </summary>
    private async Task ExerciseFavouriteVisualsAsync(List<object> checks, string fixture)
    {
        WindowEntry owner = windows[0];
        WindowEntry other = windows[1];
        var ui = owner.Form.Interface;
        var tab = owner.Form.View.ActiveTab;
        PanelState panel = tab.Panels.First(p => p.Kind == PanelKind.Files);
        LayoutNode? leaf = WorkspaceLayout.LeafOf(tab.Layout, panel.Id);
        // This snapshot of panel ids identifies the tabs that middle-click opens, both for the
        // checks and for cleanup.
        HashSet<string> initialPanels = tab.Panels
            .Select(p => p.Id).ToHashSet();
        string folder = panel.Folder;
        string left = Path.Combine(fixture, "Left");
        string file = Path.Combine(left, "one.txt");
        string picture = Path.Combine(folder, "visual-native.png");
        // A 160 by 100 drawing gives the thumbnail and preview checks real image content to load.
        using (Bitmap bitmap = new(160, 100))
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.MidnightBlue);
            graphics.FillEllipse(Brushes.Orange, 20, 10, 90, 70);
            bitmap.Save(picture, ImageFormat.Png);
        }
        string? group = null;
        FilesViewMode originalMode = panel.FilesViewMode;
        bool originalPreview = Settings.PreviewSelectedImages;
        float originalScale = owner.Settings.UiScale;
        // Unlike the files-keys exercise, a failed check here throws and ends the exercise at
        // once. The finally block still restores state.
        void Check(bool passed, string name)
        {
            checks.Add(new { name, passed });
            if (!passed) throw new InvalidOperationException(name);
        }
        static Task Visual(Func<bool> ready) => WaitForFavouritesAsync(ready);
        try
        {
            owner.Form.BringForward();
            group = ui.CreateFavouriteGroupForExercise("root", "Project %s");
            Check(group is not null, "a named group is created through the shared settings owner");
            string nested = ui
                .CreateFavouriteGroupForExercise(group!, "References");
            string link = ui.AddFavouriteForExercise(group!, file, false);
            ui.AddFavouriteForExercise(group!, picture, false);
            ui.AddFavouriteForExercise(nested, left, directory: true);
            // Waiting on the second window's settings shows that the nested group reached both
            // windows.
            await Visual(() => other.Settings.Favourites.Find(nested)?.Parent == group);
            Check(Settings.Favourites.Find(nested)?.Parent == group,
                "nested file and folder bookmarks reach both windows");
            ui.NavigateFavouriteForExercise(panel.Id, group!);
            leaf!.FilesTreeVisible = false;
            await Visual(() => panel.FilesViewMode == FilesViewMode.List
                && panel.FavouriteGroupId == group
                && owner.Form.FilesRowsReady(panel.Id)
                && ui.VisualImageReady(picture, true));
            Check(panel.FavouriteGroupId == group, "a group opens in Files with the drive tree hidden");

            ui.FocusFiles(panel.Id);
            // Home then Enter opens the first row, which is expected to be the nested group. The
            // 150 ms pause lets the selection settle before Enter.
            await owner.Form.PressFilesForExercise(Keys.Home);
            await Task.Delay(150);
            await owner.Form.PressFilesForExercise(Keys.Enter);
            await Visual(() => panel.FavouriteGroupId == nested);
            Check(true, "the keyboard can retain and open a nested group row");
            checks.Add(new
            {
                name = "group state before Back",
                passed = true,
                detail = owner.Form.FavouriteStateForExercise(panel.Id)
            });
            // Alt+Left is the Back shortcut being tested.
            await owner.Form.PressFilesForExercise(Keys.Alt | Keys.Left);
            // A timeout is rethrown with the pane's favourite state attached, so the result says
            // where Back left it.
            try
            {
                await Visual(() => panel.FavouriteGroupId == group
                    && owner.Form.FilesRowsReady(panel.Id));
            }
            catch (TimeoutException error)
            {
                throw new InvalidOperationException("Back did not restore parent group. "
                    + owner.Form.FavouriteStateForExercise(panel.Id), error);
            }

            Check(true, "Back restores the parent favourite location");

            await Visual(() => panel.FavouriteGroupId == group
                && owner.Form.FilesRowsReady(panel.Id));
            await owner.Form.ClickForExercise(ui.ControlPoint(
                "files.fav.row." + panel.Id + "." + nested), MouseButtons.Middle);
            await Visual(() => tab.Panels.Any(p => p.FavouriteGroupId == nested
                && !initialPanels.Contains(p.Id)));
            // Single requires exactly one new panel; a second one would throw here.
            PanelState opened = tab.Panels.Single(p =>
                    !initialPanels.Contains(p.Id));
            Check(panel.FavouriteGroupId == group && leaf.ActivePanel == opened.Id,
                "middle-click opens the nested group in an independent active tab");
            await Visual(() => owner.Form.FilesRowsReady(opened.Id));
            await owner.Form.ClickForExercise(ui.ControlPoint(
                "files.tab.close." + opened.Id), MouseButtons.Left);
            await Visual(() => !tab.Panels.Any(p => !initialPanels.Contains(p.Id)));
            await Visual(() => owner.Form.FilesRowsReady(panel.Id));

            // A right-click on the file bookmark opens its menu, and the remove item is clicked
            // once the menu text exists.
            await owner.Form.ClickForExercise(ui.ControlPoint(
                "files.fav.row." + panel.Id + "." + link), MouseButtons.Right);
            await Visual(() => owner.Form.FavouriteMenuTextForExercise(panel.Id) is not null);
            await owner.Form.ClickForExercise(ui.ControlPoint(
                "files.fav.remove." + link), MouseButtons.Left);
            await Visual(() => owner.Form.FavouriteMenu is null);
            Check(File.Exists(file), "removing a displayed file bookmark keeps the original file");

            await Visual(() => owner.Form.FilesRowsReady(panel.Id));
            await owner.Form.ClickForExercise(ui.ControlPoint(
                "files.view." + panel.Id), MouseButtons.Left);
            await owner.Form.ClickSavedSearchControl("files.view.tiles."
                + panel.Id, MouseButtons.Left);
            await Visual(() => panel.FilesViewMode == FilesViewMode.Tiles
                && ui.VisualImageReady(picture, true));
            Check(File.Exists(picture),
                "a favourite group displays requested thumbnails for its file shortcuts");
            string groupScreenshot = Path.Combine(runtime, "favourite-group-tiles.png");
            owner.Form.ExerciseScreenshot(groupScreenshot);
            await Visual(() => File.Exists(groupScreenshot));

            // Leaving the group for the real folder clears FavouriteGroupId, which the check below
            // expects to be empty.
            ui.NavigateFilesForExercise(panel.Id, folder);
            panel.FilesViewMode = FilesViewMode.List;
            await Visual(() => panel.FilesViewMode == FilesViewMode.List
                && ui.VisualImageReady(picture, true));
            await Task.Delay(100);
            // The pane rectangle is used to confirm that the View button's point falls inside its
            // own pane.
            PanelRectangle map = ui.Panels.Single(r => r.Id == panel.Id);
            Check(map.Contains(ui.ControlPoint("files.view." + panel.Id)),
                "the View button is inside its Files pane");
            await owner.Form.ClickForExercise(ui.ControlPoint(
                "files.view." + panel.Id), MouseButtons.Left);
            await owner.Form.ClickSavedSearchControl("files.view.tiles."
                + panel.Id, MouseButtons.Left);
            await Visual(() => panel.FilesViewMode == FilesViewMode.Tiles
                && ui.VisualImageReady(picture, true));
            // Turning on the selected-image preview and refreshing the folder makes the details
            // view load the full image for the selection.
            owner.Form.View.Settings.PreviewSelectedImages = true;
            Session.Browser.Refresh(folder);
            ui.FocusFiles(panel.Id);
            await Visual(() => owner.Form.FilesShownPath(panel.Id, picture)
                && panel.FilesViewMode == FilesViewMode.Tiles);
            ui.SelectInFiles(panel.Id, [picture]);
            await Visual(() => ui.DetailsFilePath == picture
                && owner.Form.RowImageLoaded(panel.Id, picture));
            Check(panel.FavouriteGroupId.Length == 0
                    && ui.FilesShown(panel.Id).Contains(picture),
                "thumbnail mode uses the same current Files rows");
            await Visual(() => ui.VisualImageReady(picture, thumbnail: false));
            Check(ui.DetailsFilePath == picture,
                "remembered image preview follows the active Files selection");
            // The limit is 32L << 20 = 33,554,432 bytes, that is 32 MiB.
            Check(ui.VisualTextureMemory <= 32L << 20,
                "renderer image textures respect their memory budget");
            owner.Form.RecreateGraphicsForExercise();
            await Visual(() => panel.FilesViewMode == FilesViewMode.Tiles
                && owner.Form.RowImageLoaded(panel.Id, picture)
                && ui.VisualImageReady(picture, thumbnail: false));
            Check(true, "thumbnails and the selected image recover after graphics recreation");
            // After the scale change, a 500 ms pause comes before the readiness wait.
            owner.Settings.UiScale = 1.5f;
            await Task.Delay(500);
            await Visual(() => ui.VisualImageReady(picture, thumbnail: false));
            Check(ui.VisualImageReady(picture, thumbnail: false),
                "image tiles remain usable at a larger UI scale");
            string screenshot = Path.Combine(runtime, "favourites-visual-files.png");
            owner.Form.ExerciseScreenshot(screenshot);
            await Visual(() => File.Exists(screenshot));

            // The view is captured, saved and flushed, then reloaded from disk, so the checks read
            // persisted state rather than memory.
            CaptureView(owner.Form.View);
            Session.SaveSettings();
            Session.FlushSettings();
            UserSettings reloaded = UserSettings.Load(runtime);
            Check(reloaded.PreviewSelectedImages
                    && reloaded.Favourites.Find(nested)?.Parent == group,
                "nested groups and the selected-image preview choice survive a settings round trip");
            Check(reloaded.Windows.SelectMany(w => w.Workspaces).SelectMany(w => w.Panels)
                    .Any(p => p.Id == panel.Id && p.FilesViewMode == FilesViewMode.Tiles),
                "the existing tab retains its chosen tile mode after persistence");

            // Optional follow-on exercises run only when their command-line flags are present.
            if (arguments.Contains("--search-trust-benchmark-exercise"))
                await ExerciseSearchTrustPerformanceAsync(owner.Form, panel, picture, checks);
            if (arguments.Contains("--polish-exercise"))
                await ExercisePolishAsync(owner, panel, picture, checks);

            // Last, so the clear is the state the exercise leaves behind.
            ui.SelectInFiles(panel.Id, []);
            await Visual(() => ui.DetailsFilePath != picture);
            Check(true, "clearing selection clears the previous image Details");
        }
        finally
        {
            // Removes only the Files panels opened during the run; the copy is needed because
            // Remove changes tab.Panels.
            foreach (PanelState opened in tab.Panels
                         .Where(p => p.Kind == PanelKind.Files
                                     && !initialPanels.Contains(p.Id)).ToArray())
                WorkspaceLayout.Remove(tab, opened.Id);
            ui.NavigateFilesForExercise(panel.Id, folder);
            panel.FilesViewMode = originalMode;
            // Makes the original panel active again in its layout leaf.
            leaf!.Active = leaf.Panels.IndexOf(panel.Id);
            if (group is not null)
            {
                FavouriteLibrary library = owner.Form.View.Settings.Favourites;
                HashSet<string> owned = [group];
                // Each of up to 16 passes adds the entries whose parent is already collected.
                // Here, pass one adds the nested group and both file links, pass two adds the
                // folder bookmark under the nested group, and later passes add nothing.
                for (int i = 0; i < 16; i++)
                    foreach (FavouriteEntry entry in library.Entries
                                 .Where(entry => owned.Contains(entry.Parent)).ToArray())
                        owned.Add(entry.Id);
                library.Entries = [.. library.Entries.Where(entry => !owned.Contains(entry.Id))];
                // Bumping Revision marks the library as changed after its entries are replaced.
                library.Revision++;
            }
            owner.Form.View.Settings.PreviewSelectedImages = originalPreview;
            owner.Settings.UiScale = originalScale;
            CaptureView(owner.Form.View);
            Session.SaveSettings();
        }
    }

    /// <summary>
    /// Builds a fixture beside the runtime folder, opens a two-pane Files workspace and checks that
    /// List view survives menu choices, Up, Back and Space. It also checks that Tab and Shift+Tab
    /// move focus between panes without typing into any field. Checks only record their results,
    /// exceptions are recorded too, and the finally block exits the host, sets the exit code and
    /// writes the JSON result.
    /// </summary>
    private async Task RunFilesKeysExerciseAsync()
    {
        List<object> checks = [];
        bool passed = true;
        // For a runtime folder C:\runs\r1 the fixture becomes C:\runs\fixture-r1.
        string fixture = Paths.Normalize(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(runtime))!,
            "fixture-" + Path.GetFileName(runtime)));
        string keys = Paths.Normalize(Path.Combine(fixture, "Keys"));
        string alpha = Paths.Normalize(Path.Combine(keys, "Alpha"));
        string other = Paths.Normalize(Path.Combine(fixture, "Other"));
        WindowEntry? first = null;
        // Every check is recorded; a failed one fails the run without stopping the later ones.
        void Check(bool value, string name, object? detail)
        {
            checks.Add(new { name, passed = value, detail });
            passed &= value;
        }
        static Task WaitFor(Func<bool> ready, string what, int milliseconds) => WaitForFilesKeysAsync(ready, what, milliseconds);
        // Reads the active tab on every call, so pane A and pane B are the first two visible Files
        // panes at that moment.
        PanelState[] FilesPanes() => WorkspaceLayout.VisibleFiles(first!.Form.View.ActiveTab);
        PanelState FilesPaneA() => FilesPanes()[0];
        PanelState FilesPaneB() => FilesPanes()[1];
        static bool IsListView(PanelState pane) => HasSmallItems(pane);
        static bool ShowsFolder(PanelState pane, string folder) => IsInFolder(pane, folder);
        Task ClickFilesButton(string control) => ClickControlAsync(first!.Form, control);
        // Opens the folder in the pane and gives that pane the keyboard, as a click in it would.
        async Task FocusFilesFolder(PanelState pane, string folder)
        {
            first!.Form.Interface.NavigateFilesForExercise(pane.Id, folder);
            await WaitFor(() => ShowsFolder(pane, folder) && first.Form.FilesRowsReady(pane.Id), "the pane shows " + folder, 8000);
            first.Form.Interface.FocusFiles(pane.Id);
        }
        // Chooses a view from pane A's View menu, as a user does, and waits for the pane to show it.
        async Task SelectViewFor(string view)
        {
            await ClickFilesButton("files.view." + FilesPaneA().Id);
            await ClickFilesButton("files.view." + view + "." + FilesPaneA().Id);
            await WaitFor(() => IsListView(FilesPaneA()) == (view == "list"), "the View menu chooses " + view, 8000);
        }
        async Task CheckView(string when)
        {
            await Task.Delay(150);
            Check(IsListView(FilesPaneA()), "View still reports List " + when, new { step = FilesPaneA().ItemViewStep });
        }
        try
        {
            // Update checks, usage statistics and the shortcut are switched off, with
            // FirstRunVersion at 5, before any window opens.
            Settings.CheckForUpdates = false;
            Settings.UsageStatistics = false;
            Settings.FirstRunVersion = 5;
            Settings.WorkspaceShortcutEnabled = false;
            ApplyShortcut();
            Directory.CreateDirectory(alpha);
            Directory.CreateDirectory(Path.Combine(keys, "Beta"));
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(keys, "zz-file.txt"), "owned files keys fixture");
            File.WriteAllText(Path.Combine(alpha, "inside.txt"), "owned files keys fixture");
            File.WriteAllText(Path.Combine(other, "other.txt"), "owned files keys fixture");
            // Emptying windows and workspaces leaves the fixture tab as the only saved workspace,
            // so OpenWorkspace produces exactly one window.
            Settings.Windows.Clear();
            Settings.Workspaces.Clear();
            WorkspaceTab fixtureTab = CreateTwoPaneFilesExerciseTab(keys, other);
            fixtureTab.Name = "Files keys";
            fixtureTab.AutoName = false;
            foreach (PanelState panel in fixtureTab.Panels
                         .Where(panel => panel.Kind == PanelKind.Files).ToArray())
            {
                // Both panes start at view step 0, marked initialized, with their drive trees
                // hidden.
                panel.ItemViewStep = 0;
                panel.FilesViewInitialized = true;
                LayoutNode? leaf = WorkspaceLayout.LeafOf(fixtureTab.Layout, panel.Id);
                if (leaf is not null) leaf.FilesTreeVisible = false;
            }
            Settings.Workspaces.Add(fixtureTab);
            Session.SaveSettings();
            Check(Settings.RememberFolderViews,
                "views are remembered per folder (the setting the owner's report depended on)", null);

            OpenWorkspace(fixtureTab.Id);
            // Single throws unless exactly one window is open; that is caught and recorded.
            first = windows.Single();
            await WaitFor(() => first.Form.Visible && first.Form.FilesRowsReady(
                first.Form.View.ActiveTab.Panels.First(p => p.Kind == PanelKind.Files).Id),
                "first frames", 8000);
            // A 1700 by 1000 window, given 500 ms to settle, leaves room for both panes to be
            // visible.
            first.Form.Size = new Size(1700, 1000);
            await Task.Delay(500);
            Check(FilesPanes().Length == 2, "two Files panes are visible", null);

            await FocusFilesFolder(FilesPaneA(), keys);
            await FocusFilesFolder(FilesPaneB(), other);
            await SelectViewFor("tiles");
            await SelectViewFor("list");
            Check(IsListView(FilesPaneA()),
                "choosing Tiles and then List leaves List view",
                new { mode = FilesPaneA().ItemViewStep });
            // Every crossing that follows asserts what View reports after it, so
            // an earlier View-menu regression cannot sit on the List baseline
            // unnoticed while a later check fails downstream.
            await CheckView("after choosing List from View");
            await FocusFilesFolder(FilesPaneA(), alpha);
            await ClickFilesButton("files.up." + FilesPaneA().Id);
            await WaitFor(() => ShowsFolder(FilesPaneA(), keys),
                "the Up button goes to Keys", 8000);
            await Task.Delay(300);
            await CheckView("after the Up button");
            await FocusFilesFolder(FilesPaneA(), alpha);
            await ClickFilesButton("files.back." + FilesPaneA().Id);
            await WaitFor(() => ShowsFolder(FilesPaneA(), keys),
                "the Back button goes back to Keys", 8000);
            await Task.Delay(300);
            await CheckView("after the Back button");
            await SelectViewFor("tiles");
            await SelectViewFor("list");
            // The step is kept so the key presses below can be shown to leave it unchanged.
            int listStep = FilesPaneA().ItemViewStep;
            Check(IsListView(FilesPaneA()),
                "choosing Tiles then List again leaves List view",
                new { mode = FilesPaneA().ItemViewStep });

            await first.Form.PressFilesForExercise(Keys.Down);
            await first.Form.PressFilesForExercise(Keys.Up);
            await first.Form.PressFilesForExercise(Keys.Space);
            await Task.Delay(200);
            Check(FilesPaneA().ItemViewStep == listStep
                && IsListView(FilesPaneA())
                && ShowsFolder(FilesPaneA(), keys),
                "Space after choosing List keeps that view",
                new
                {
                    step = FilesPaneA().ItemViewStep,
                    folder = FilesPaneA().Folder
                });
            await ClickFilesButton("files.up." + FilesPaneA().Id);
            await FocusFilesFolder(FilesPaneA(), keys);
            await SelectViewFor("tiles");
            await SelectViewFor("list");

            // Clicking a header button must leave pane A holding the keyboard request before Tab
            // is tested.
            var aRequest = first.Form.FilesKeyStateForExercise(FilesPaneA().Id);
            Check(aRequest.Ready && aRequest.RequestedPanelId == FilesPaneA().Id,
                "the Files pane A has the keyboard after clicking a header button", aRequest);
            // Tab has to move focus between the BrariVo panes. The letter typed after it checks
            // that no filter or text field took the keystroke.
            await first.Form.PressFilesForExercise(Keys.Tab);
            await first.Form.TypeForExercise("x");
            var aState = first.Form.FilesKeyStateForExercise(FilesPaneA().Id);
            var otherState = first.Form.FilesKeyStateForExercise(FilesPaneB().Id);
            Check(!aState.Active && aState.Filter.Length == 0
                && otherState.Filter.Length == 0,
                "Tab after a header button, then a letter: no text field is active and no filter took it",
                new { a = aState, other = otherState });
            Check(aState.RequestedPanelId == FilesPaneB().Id && aState.Ready,
                "BrariVo's focus moved to the other Files pane", aState);
            // Shift+Tab followed by "y" must return focus to pane A with neither pane's filter
            // taking the letter.
            await first.Form.PressFilesForExercise(Keys.Tab | Keys.Shift);
            await first.Form.TypeForExercise("y");
            var backState = first.Form.FilesKeyStateForExercise(FilesPaneA().Id);
            Check(!backState.Active && backState.Filter.Length == 0
                && first.Form.FilesKeyStateForExercise(FilesPaneB().Id).Filter.Length == 0
                && backState.RequestedPanelId == FilesPaneA().Id,
                "Shift+Tab goes back to the first pane and types nowhere",
                backState);
            first.Form.SaveScreenshotForExercise(Path.Combine(runtime, "files-keys.png"));
        }
        catch (Exception error)
        {
            passed = false;
            checks.Add(new { name = "files keys exercise", passed = false, detail = error.ToString() });
        }
        finally
        {
            // The host exits before the result is written. The exit code is 0 only when every
            // recorded check passed and nothing threw.
            await ExitAsync();
            ExerciseExitCode = passed ? 0 : 1;
            File.WriteAllText(Path.Combine(runtime, "files-keys-result.json"),
                JsonSerializer.Serialize(new { passed, checks },
                    new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
