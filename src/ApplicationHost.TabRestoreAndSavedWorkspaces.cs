/*
 * Runs a restart-spanning exercise of tab restore and manages the launcher's catalogue of saved
 * workspaces, both working through the shared Settings and the list of open windows. The exercise
 * runs once per process, chosen by a phase argument: phase 1 builds tabs and simulates a Windows
 * shutdown, phase 2 checks the restored windows and then closes them, and any later phase checks
 * what phase 2 left behind. A names file in the runtime folder carries tab ids from phase 1 to the
 * later phases. Saving, renaming and removing workspaces go through ExecuteWorkspaceCommand. Open
 * tabs map to saved entries through each window record's Sources, and savedWorkspaceNames caches
 * the saved names that menus look up.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    /// Drives three restarts in one workspace folder and checks that the main and solo windows come back with their tabs and folder tabs.
    private async Task RunTabRestoreExerciseAsync()
    {
        // The value after "--phase" picks the phase, so "--phase 2" gives 2; a missing flag, a
        // missing value or text that is not a number all give phase 1.
        int phase = int.TryParse(arguments.SkipWhile(a => a != "--phase").Skip(1).FirstOrDefault(), out int chosen) ? chosen : 1;
        var checks = new List<object>();
        bool passed = true;
        string namesPath = Path.Combine(runtime, TabRestoreNames);
        // Set only when phase 1 reaches its end; the finally block reads it before exiting.
        bool skipExitCapture = false;
        // A check is recorded and the run goes on; an expectation that fails also stops the phase.
        void Check(bool value, string text, object? detail, ref bool passed)
        {
            checks.Add(new { check = text, passed = value, detail });
            // The &= makes a single false result keep the whole run failed, however many later
            // checks pass.
            passed &= value;
        }
        void Expect(bool value, string text, object? detail, ref bool passed)
        {
            Check(value, text, detail, ref passed);
            // The throw skips the rest of the phase and lands in the outer catch, which records
            // the phase as failed.
            if (!value) throw new InvalidOperationException(text);
        }
        static string[] Restored(WindowEntry entry) => WindowIds(entry);
        static int Subordinate(WorkspaceTab tab) => VisibleFilesCount(tab);
        static Task WaitUntilAsync(Func<bool> ready, int milliseconds) => WaitAsync(ready, milliseconds);
        try
        {
            // These settings are turned off before any window opens; FirstRunVersion 5 matches the
            // value the consent exercise waits for, so the welcome window is not expected.
            Settings.CheckForUpdates = false;
            Settings.UsageStatistics = false;
            Settings.FirstRunVersion = 5;
            Settings.WorkspaceShortcutEnabled = false;
            ApplyShortcut();
            int folders;
            WindowEntry solo;
            if (phase == 1)
            {
                // The fixture folders sit beside the runtime folder: a runtime folder named r7
                // gets a sibling fixture-r7 holding Left and Right.
                string folderRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(runtime))!, "fixture-" + Path.GetFileName(runtime));
                string left = Path.Combine(folderRoot, "Left"), right = Path.Combine(folderRoot, "Right");
                Directory.CreateDirectory(left);
                Directory.CreateDirectory(right);
                Settings.Windows.Clear();
                Settings.Workspaces.Clear();
                var made = new Dictionary<string, WorkspaceTab>();
                WorkspaceWindowRecord main = new() { Main = true };
                // Five tabs: A and B use the Files preset, C and D are Blank, and E is Search, so
                // later checks can tell them apart by id.
                foreach ((string name, string preset) in new[] { ("A", "Files"), ("B", "Files"), ("C", "Blank"), ("D", "Blank"), ("E", "Search") })
                {
                    WorkspaceTab proposed = WorkspaceLayout.CreateTab(preset);
                    proposed.Name = "Tab " + name;
                    proposed.AutoName = false;
                    // Only Files panels are pointed at Left; Blank and Search tabs keep their
                    // panels as the preset made them.
                    foreach (PanelState files in proposed.Panels.Where(state => state.Kind == PanelKind.Files))
                        files.Folder = left;
                    Settings.Workspaces.Add(proposed);
                    // The saved entry goes to the launcher catalogue, while the window gets a
                    // duplicate; Sources ties the duplicate's id to the saved entry's id.
                    WorkspaceTab live = WorkspaceLayout.Duplicate(proposed);
                    made[name] = live;
                    main.Workspaces.Add(live);
                    main.Sources[live.Id] = proposed.Id;
                }
                Session.SaveSettings();
                CreateWindow(main);
                WindowEntry origin = windows.Single();
                // A timeout here is recorded as a failed check with the form's state as detail,
                // and the run still goes on to the next checks.
                try { await WaitUntilAsync(() => origin.Form.ExerciseFrames > 3, 15000); }
                catch (TimeoutException) { Check(false, "the main window draws", new { origin.Form.Visible, origin.Form.Ready, origin.Form.WindowState, origin.Form.ExerciseFrames, origin.Form.IsHandleCreated, origin.Form.Bounds }, ref passed); }
                Check(Restored(origin).Length == 5, "the main window opens with five saved tabs", null, ref passed);
                origin.Form.CloseTabForExercise(made["C"].Id);
                origin.Form.CloseTabForExercise(made["D"].Id);
                string fresh = origin.Form.NewTabForExercise("Files");
                // Counts folder tabs in tab A before the helper opens two and closes one, so the
                // result should be exactly one higher.
                int foldersBefore = Subordinate(origin.Form.View.Settings.Workspaces.Single(t => t.Id == made["A"].Id));
                origin.Form.FolderTabsForExercise(made["A"].Id, right);
                // The short delay gives the window time to apply the folder tab changes before the
                // count is read again.
                await Task.Delay(300);
                folders = Subordinate(origin.Form.View.Settings.Workspaces.Single(t => t.Id == made["A"].Id));
                Check(folders == foldersBefore + 1, "opening two folder tabs and closing one leaves one more", new { foldersBefore, folders }, ref passed);
                // Expected order after closing C and D: A, B, E, then the new Files tab at the
                // end.
                string[] expected = Ids(new[] { made["A"].Id, made["B"].Id, made["E"].Id, fresh });
                Check(Restored(origin).SequenceEqual(expected), "closing two tabs and opening one leaves four", null, ref passed);

                // Closing the window is still not the way to leave the program.
                origin.Form.Close();
                await WaitUntilAsync(() => windows.Count == 0, 15000);
                // Reopening through the same path as the tray command; the window must come back
                // with its own four tabs, not the five saved entries.
                OpenMain(false);
                await WaitUntilAsync(() => windows.Count == 1 && windows[0].Form.ExerciseFrames > 2, 15000);
                WindowEntry reopened = windows.Single();
                Check(reopened.Record.Main, "the tray's Open main window opens the main window", null, ref passed);
                Expect(Restored(reopened).SequenceEqual(expected), "reopening the main window brings back only the tabs it had, not the saved launcher list", new { expected, actual = Restored(reopened), saved = Settings.Workspaces.Count }, ref passed);
                Expect(Subordinate(reopened.Form.View.Settings.Workspaces.Single(t => t.Id == made["A"].Id)) == folders, "a reopened tab keeps its folder tabs as left", null, ref passed);

                string tabC = Settings.Workspaces.Single(t => t.Name == "Tab C").Id;
                (string windowId, string id)? opened = OpenWorkspace(tabC);
                string? soloTabId = opened?.id;
                if (soloTabId == null) throw new InvalidOperationException("The solo workspace did not open.");
                await WaitUntilAsync(() => windows.Count == 2 && windows[1].Form.ExerciseFrames > 2, 15000);
                solo = windows[1];
                // Closing B in the main window while the solo window is open checks that each
                // window keeps its own tab list.
                reopened.Form.CloseTabForExercise(made["B"].Id);
                await Task.Delay(300);
                expected = Ids(new[] { made["A"].Id, made["E"].Id, fresh });
                Expect(Restored(reopened).SequenceEqual(expected) && Restored(solo).SequenceEqual(new[] { soloTabId }) && soloTabId != made["C"].Id, "the main keeps three tabs and the solo window has its own copy", null, ref passed);

                // The dialog owner's handle is tested along with every open window, because any
                // one of them refusing would block a Windows shutdown.
                IntPtr[] targets = new IntPtr[] { dialogOwnerHandle }.Concat(windows.Select(w => w.Form.Handle)).ToArray();
                for (int target = 0; target < targets.Length; target++)
                {
                    IntPtr handle = targets[target];
                    // Message 17 is sent with zero arguments; a nonzero reply counts as not
                    // refusing, and a zero reply fails and stops the phase.
                    Expect(TabRestoreSend(handle, 17, IntPtr.Zero, IntPtr.Zero) != IntPtr.Zero, "no BrariVo window refuses a Windows shutdown", handle.ToInt64(), ref passed);
                }

                // Each window then gets message 0x0016 with wParam 1, and the exercise waits until
                // all windows have gone from the list.
                foreach (MainForm cut in windows.Select(w => w.Form).ToArray()) TabRestoreSend(cut.Handle, 0x0016, new IntPtr(1), IntPtr.Zero);
                await WaitUntilAsync(() => windows.Count == 0, 15000);
                Session.FlushSettings();
                // Settings are flushed and read back from disk so the check sees what the next
                // start will load: two window records, the main one with A, E and the new tab, and
                // the solo one with only its tab.
                UserSettings secondRun = UserSettings.Load(runtime);
                WorkspaceWindowRecord? mainRecord = secondRun.Windows.FirstOrDefault(w => w.Main);
                var setsAfterExit = new { windows = secondRun.Windows.Select(w => new { main = w.Main, names = w.Workspaces.Select(t => t.Name) }) };
                Expect(secondRun.Windows.Count == 2 && mainRecord != null && Ids(mainRecord.Workspaces.Select(t => t.Id)).SequenceEqual(expected)
                          && secondRun.Windows.Any(w => !w.Main && w.Workspaces.Select(t => t.Id).SequenceEqual(new[] { soloTabId })),
                      "a Windows shutdown keeps both windows and their tabs for the next start", setsAfterExit, ref passed);

                // The names file keeps the live ids of A to E, with C replaced by the solo tab's
                // id, F for the new tab and the folder-tab count as text; later phases read all of
                // these.
                File.WriteAllText(namesPath, JsonSerializer.Serialize(new Dictionary<string, string>(made.ToDictionary(m => m.Key, m => m.Value.Id)) { ["C"] = soloTabId, ["F"] = fresh, ["folders"] = folders.ToString() }));
                skipExitCapture = true;
                // Returning still runs the finally block, which exits the application and writes
                // the phase 1 result file.
                return;
            }
            else
            {
                // A missing or damaged names file throws here and fails the phase through the
                // outer catch.
                Dictionary<string, string>? names = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(namesPath));
                folders = int.Parse(names!["folders"]);
                OpenMain(false);
                if (phase == 2)
                {
                    await WaitUntilAsync(() => windows.Count == 2 && windows.All(w => w.Form.ExerciseFrames > 2), 15000);
                    // In phase 2, solo holds the restored main window and old holds the restored
                    // solo window.
                    solo = windows.Single(w => w.Record.Main);
                    WindowEntry old = windows.Single(w => !w.Record.Main);
                    Check(Restored(solo).SequenceEqual(Ids(new[] { names["A"], names["E"], names["F"] })), "after the shutdown, the main window starts with its three tabs", Restored(solo), ref passed);
                    Check(Restored(old).SequenceEqual(new[] { names["C"] }), "after the shutdown, the solo window starts with its tab", null, ref passed);
                    Check(Subordinate(solo.Form.View.Settings.Workspaces.Single(t => t.Id == names["A"])) == folders, "folder tabs survive the restart", null, ref passed);

                    // The solo window is closed first, then E in the main window, then the main
                    // window, so only A and F should remain for the next start.
                    old.Form.Close();
                    solo.Form.CloseTabForExercise(names["E"]);
                    await Task.Delay(300);
                    solo.Form.Close();
                    await WaitUntilAsync(() => windows.Count == 0, 15000);
                    return;
                }
                // Any phase other than 1 and 2 expects a single main window holding A and F, as
                // phase 2 left it.
                await WaitUntilAsync(() => windows.Count == 1 && windows[0].Form.ExerciseFrames > 2, 15000);
                WindowEntry final = windows.Single();
                Check(final.Record.Main && Restored(final).SequenceEqual(Ids(new[] { names["A"], names["F"] })), "after closing the main window and Exit, the next start shows the two tabs it had", Restored(final), ref passed);
                Check(Subordinate(final.Form.View.Settings.Workspaces.Single(t => t.Id == names["A"])) == folders, "folder tabs survive a second restart", null, ref passed);
            }
        }
        catch (Exception exception) { passed = false; checks.Add(new { check = "tab restore exercise phase " + phase, passed = false, detail = exception.ToString() }); }
        finally
        {
            // Only a phase 1 run that got to its end sets shutdownCaptured before exiting.
            if (skipExitCapture) shutdownCaptured = true;
            await ExitAsync(false, false, false);

            // Only a passing phase 2 adds this check: after exit no window records remain, and
            // LastMainWindow keeps the main window's two tabs.
            if (passed && phase == 2)
            {
                UserSettings final = UserSettings.Load(runtime);
                WorkspaceWindowRecord? main = final.LastMainWindow;
                bool after = final.Windows.Count == 0 && main != null && main.Workspaces.Count == 2;
                checks.Add(new { check = "closing the main window, then Exit, remembers its two tabs (not the launcher list)", passed = after });
                passed &= after;
            }
            // The exit code is 0 only when every recorded check passed.
            ExerciseExitCode = passed ? 0 : 1;
            // Each phase writes its own result file, such as tab-restore-2-result.json, so the
            // results of separate runs stay apart.
            File.WriteAllText(Path.Combine(runtime, $"tab-restore-{phase}-result.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Rebuilds the id-to-name cache from the catalogue; it has to run after any change to saved
    /// entries or their names, or menus show stale names.
    /// </summary>
    private void RefreshSavedWorkspaceNames()
    {
        savedWorkspaceNames.Clear();
        foreach (WorkspaceTab tab in Settings.Workspaces) savedWorkspaceNames[tab.Id] = tab.Name;
    }

    /// <summary>
    /// Looks up the open tab's source id in the window's Sources and then the cached name; null
    /// when the tab has no source or its saved entry is gone.
    /// </summary>
    internal string? SavedWorkspaceName(WorkspaceWindowRecord window, string tabId) =>
        window.Sources.TryGetValue(tabId, out string? sourceId) ? savedWorkspaceNames.GetValueOrDefault(sourceId) : null;

    /// <summary>The window a workspace tab is open in, if any.</summary>
    private WindowEntry? WindowOfTab(string tabId) => windows.FirstOrDefault(w => w.Record.Workspaces.Any(t => t.Id == tabId));

    /// <summary>The name of the saved workspace an open tab came from, for the window's tab menu.</summary>
    internal string? SuggestSavedName(string tabId) =>
        WindowOfTab(tabId) is { } entry ? SavedWorkspaceName(entry.Record, tabId) : null;

    /// <summary>A command from a window's tab menu acts on that window's tab.</summary>
    internal void HandleWorkspaceCommand(MainForm form, WorkspaceCommand command, string tabId) =>
        ExecuteWorkspaceCommand(command, windows.FirstOrDefault(w => ReferenceEquals(w.Form, form))?.Record.Id, tabId);

    /// <summary>A rename typed on a window's tab renames that window's tab.</summary>
    internal void PrepareSavedWorkspaceRename(string tabId, string value)
    {
        // A tab that is in no open window is not renamed, and nothing is reported.
        if (WindowOfTab(tabId) is { } entry) RenameWorkspace(entry.Record.Id, tabId, value);
    }

    /// <summary>
    /// A null windowId means the id is a saved launcher entry; otherwise it is a tab in that open
    /// window.
    /// </summary>
    internal void ExecuteWorkspaceCommand(WorkspaceCommand command, string? windowId, string id)
    {
        if (exiting) return;
        WindowEntry? entry = windowId == null ? null : windows.FirstOrDefault(w => w.Record.Id == windowId);
        // With an unknown window id, entry is null and so is tab, which ends in the same notice as
        // a removed tab.
        WorkspaceTab? tab = windowId == null ? Settings.Workspaces.FirstOrDefault(t => t.Id == id) : entry?.Record.Workspaces.FirstOrDefault(t => t.Id == id);
        if (tab == null)
        {
            Notify("That workspace was closed or removed.");
            return;
        }
        switch (command)
        {
            // Save overwrites the tab's saved source entry when there is one; SaveAsNew always
            // adds a new entry.
            case WorkspaceCommand.Save: SaveWorkspaceToLauncher(windowId, id); break;
            case WorkspaceCommand.SaveAsNew: SaveWorkspaceToLauncher(windowId, id, true); break;
            case WorkspaceCommand.Rename:
                // A cancelled dialog returns null, and the name is not changed.
                if (AskWorkspaceName(tab.Name) is string name) RenameWorkspace(windowId, id, name);
                break;
            case WorkspaceCommand.Remove:
                // Remove acts only on saved entries; for a tab in an open window it does nothing.
                if (windowId == null) RemoveSavedWorkspace(id);
                break;
        }
    }

    internal static string? AskWorkspaceName(string current)
    {
        using Form frm = new() { Text = "Rename workspace", Size = new Size(410, 160), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false };
        TextBox text = new() { Text = current, Left = 16, Top = 18, Width = 360, MaxLength = 48 };
        Button ok = new() { Text = "Rename", Left = 198, Top = 58, Width = 86, DialogResult = DialogResult.OK }, cancel = new() { Text = "Cancel", Left = 290, Top = 58, Width = 86, DialogResult = DialogResult.Cancel };
        // The Rename button is disabled once the text trims to empty; it starts enabled because
        // the handler is attached after the initial text is set.
        text.TextChanged += (_, _) => ok.Enabled = text.Text.Trim().Length > 0;
        frm.Controls.AddRange(new Control[] { text, ok, cancel });
        frm.AcceptButton = ok;
        frm.CancelButton = cancel;
        frm.Shown += (_, _) => { text.Focus(); text.SelectAll(); };
        // The text comes back untrimmed; RenameWorkspace trims it and caps it at 48 characters.
        return frm.ShowDialog() == DialogResult.OK ? text.Text : null;
    }

    internal bool SaveWorkspaceToLauncher(string? windowId, string id) => SaveWorkspaceToLauncher(windowId, id, false);

    private bool SaveWorkspaceToLauncher(string? windowId, string id, bool asNew)
    {
        if (exiting) return false;
        WindowEntry? entry = windows.FirstOrDefault(w => w.Record.Id == windowId);
        WorkspaceTab? tab = entry?.Record.Workspaces.FirstOrDefault(t => t.Id == id);
        if (entry == null || tab == null) return false;
        // A null result means the catalogue already holds twelve entries and this save would add a
        // new one.
        if (SaveWorkspace(Settings.Workspaces, entry.Record, tab, asNew) == null)
        {
            Notify("The launcher holds twelve saved workspaces. Remove an entry there to save another; your open workspace remains usable.");
            return false;
        }
        RefreshSavedWorkspaceNames();

        // Window records are captured again because SaveWorkspace changed the window's Sources,
        // and that link has to be saved too.
        Settings.Windows = CaptureWindowRecords();
        Session.SaveSettings();
        Notify("Workspace saved to the launcher.");
        return true;
    }

    internal static WorkspaceTab? SaveWorkspace(List<WorkspaceTab> catalogue, WorkspaceWindowRecord window, WorkspaceTab tab, bool asNew)
    {
        // Finds the saved entry the tab came from; asNew skips the lookup, so the save always adds
        // a new entry.
        string source = window.SourceOf(tab);
        int index = asNew ? -1 : catalogue.FindIndex(t => t.Id == source);
        // The limit of twelve blocks only new entries; overwriting an existing entry works when
        // the catalogue is full.
        if (index < 0 && catalogue.Count >= 12) return null;
        // A new entry is a duplicate of the tab, while an overwrite clones it and then keeps the
        // existing entry's id, name and AutoName.
        WorkspaceTab saved = index < 0 ? WorkspaceLayout.Duplicate(tab) : WorkspaceLayout.Clone(tab);
        if (index >= 0)
        {
            saved.Id = catalogue[index].Id;
            saved.Name = catalogue[index].Name;
            saved.AutoName = catalogue[index].AutoName;
        }
        else
        {
            saved.Name = UniqueSavedWorkspaceName(tab.Name, catalogue.Select(t => t.Name));
            // AutoName is turned off only when a suffix changed the name, such as when "Notes"
            // becomes "Notes 2".
            if (saved.Name != tab.Name) saved.AutoName = false;
        }
        // Both request fields are cleared on the saved copy before it is stored.
        saved.McpRequestId = saved.McpRequestFingerprint = "";
        if (index < 0) catalogue.Add(saved);
        else catalogue[index] = saved;
        // Pointing the open tab at the saved entry makes the next Save overwrite this entry
        // instead of adding another.
        window.Sources[tab.Id] = saved.Id;
        window.SyncTabs();
        return saved;
    }

    internal static string UniqueSavedWorkspaceName(string name, IEnumerable<string> savedNames)
    {
        // The comparison ignores case, so "notes" blocks "Notes". Example: with "Notes" and "Notes
        // 2" saved, "Notes" fails, "Notes 2" fails, and "Notes 3" is returned.
        HashSet<string> saved = savedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        string result = name;
        for (int number = 2; BuiltInWorkspaces.IsBuiltInName(result) || saved.Contains(result); number++)
        {
            string suffix = " " + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Each try cuts the original name so the result stays within 48 characters: with
            // suffix " 2", at most 46 characters are kept, then trailing spaces are trimmed.
            result = name[..Math.Min(name.Length, 48 - suffix.Length)].TrimEnd() + suffix;
        }
        return result;
    }

    internal bool RenameWorkspace(string? windowId, string id, string value)
    {
        string result = value.Trim();
        // A blank name after trimming, or a rename during exit, is rejected and returns false.
        if (exiting || result.Length == 0) return false;
        result = result[..Math.Min(result.Length, 48)];
        // With a window id, only the open tab is renamed and saved through that window's view; its
        // saved source entry keeps its name.
        if (windowId != null)
        {
            WindowEntry? entry = windows.FirstOrDefault(w => w.Record.Id == windowId);
            WorkspaceTab? tab = entry?.Record.Workspaces.FirstOrDefault(t => t.Id == id);
            if (entry == null || tab == null) return false;
            tab.Name = result;
            tab.AutoName = false;
            entry.Form.View.SaveSettings();
            entry.Form.RefreshTitle();
            return true;
        }

        // Without a window id, the saved entry is renamed, and the name cache and settings are
        // refreshed so menus show the new name.
        WorkspaceTab? saved = Settings.Workspaces.FirstOrDefault(t => t.Id == id);
        if (saved == null) return false;
        saved.Name = result;
        saved.AutoName = false;
        RefreshSavedWorkspaceNames();
        Session.SaveSettings();
        return true;
    }

    /// <summary>
    /// Built once by reflection from UserSettings' public instance properties, leaving out the
    /// named ones; a new property added to UserSettings joins this list unless its name is also
    /// added here.
    /// </summary>
    private static readonly PropertyInfo[] globalOptions = typeof(UserSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.Name is not ("Tab" or "Id" or "MruFolders" or "MruFiles" or "Workspaces" or "Windows"
            or "LastMainWindow" or "MachineIdentity" or "MachineContextId" or "WorkspacePath" or "GlobalPath")).ToArray();

    /// <summary>
    /// Drives first-run consent through the host: with consent pending, opening the saved workspace
    /// twice shows one welcome window, Continue there gives consent for the whole application, and
    /// the window is closed again so the launcher stays resident with no window. Each step waits for
    /// the host to settle and fails the run when it does not.
    /// </summary>
    private async Task ExerciseSingleConsentAsync(string workspaceId, List<object> checks)
    {
        // Consent state and the mapping flag are saved so the finally block can put them back.
        int accepted = Settings.FirstRunVersion;
        bool suppressed = SuppressFirstRunMapping;
        // The welcome window maps no folder of its own, so the exercise starts no scan.
        SuppressFirstRunMapping = true;
        // Setting FirstRunVersion to 0 makes consent pending again for the exercise.
        Settings.FirstRunVersion = 0;
        try
        {
            // Opening the same saved workspace twice must still leave exactly one window, with the
            // welcome open.
            OpenWorkspace(workspaceId);
            OpenWorkspace(workspaceId);
            await WaitForConsentAsync(() => windows.Count == 1 && windows[0].Form.Interface.FirstRunOpen);
            WindowEntry welcome = windows[0];
            // The welcome's first frame lays it out hidden, at Dear ImGui's default place and full
            // height; Continue stands where it is drawn only from the next frame on.
            long shown = welcome.Form.ExerciseFrames;
            await WaitForConsentAsync(() => welcome.Form.ExerciseFrames > shown + 1);
            await welcome.Form.ClickForExercise(welcome.Form.Interface.ControlPoint("firstrun.continue"));
            // The click must raise FirstRunVersion to at least 5 and close the welcome.
            await WaitForConsentAsync(() => Settings.FirstRunVersion >= 5 && !welcome.Form.Interface.FirstRunOpen);
        }
        finally
        {
            // Math.Max keeps consent given during the run and never lowers the version below the
            // value saved before.
            Settings.FirstRunVersion = Math.Max(Settings.FirstRunVersion, accepted);
            SuppressFirstRunMapping = suppressed;
            // Every window is closed even when a wait fails, so the launcher is left with no
            // window.
            foreach (WindowEntry window in windows.ToArray()) window.Form.Close();
        }
        await WaitForConsentAsync(() => windows.Count == 0);
    }

    internal static async Task WaitForConsentAsync(Func<bool> condition)
    {
        // Checks the condition before the first delay and then every 25 ms, giving up after 10
        // seconds with a TimeoutException.
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(10)) throw new TimeoutException("Application consent did not settle.");
            await Task.Delay(25);
        }
    }

    private void OnDialogOwnerClosing(object? _, FormClosingEventArgs e)
    {
        // Only a close by the user is cancelled and turned into hiding; any other reason lets the
        // dialog owner close.
        if (e.CloseReason != CloseReason.UserClosing) return;
        e.Cancel = true;
        dialogOwner.Hide();
    }

    private void RunOnDispatcher(Action action)
    {
        // Off the dispatcher thread the action is posted and this call returns without waiting; on
        // that thread it runs at once.
        if (dispatcher.InvokeRequired) { Post(action); return; }
        action();
    }

    private IntPtr GetDialogOwnerHandle() => dialogOwnerHandle;
    private void OnShowWorkspaceMenu(object? _, EventArgs __) => ShowWorkspaceMenu();
    private void OnOpenMain(object? _, EventArgs __) => OpenMain(false);
    private void OnOpenSearch(object? _, EventArgs __) => OpenBuiltIn("Search");
    private void OnRestoreDeferredWindows(object? _, EventArgs __) => RestoreDeferredWindows();

    private void OnShowFileWork(object? _, EventArgs __) => ShowFileWork();

    private void OnEditShortcut(object? _, EventArgs __) => EditShortcut();

    private void OnShowWindowsIntegration(object? _, EventArgs __) => ShowWindowsIntegration();
    /// <summary>
    /// The handler starts ExitAsync and returns without waiting for it to finish.
    /// </summary>
    private void OnExit(object? _, EventArgs __) => ExitAsync(false, false, false);

    private void OnOpenMainActivated(object? _, EventArgs __) => OpenMain(false);

    private McpLevel CurrentMcpLevel() => Settings.McpLevel;
}
