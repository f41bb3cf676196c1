/*
 * Runs two scripted end-to-end exercises against the running host: one for counting folder use and
 * its heat tint, one for views remembered per folder. Each one builds a fixture directory beside
 * the runtime directory and resets Settings to a single Files workspace. It then opens windows and
 * drives navigation, menus and clicks through shared helpers. Every assertion goes through
 * FolderUseCheck into a local checks list and passed flag. A finally block exits the host and, if
 * nothing failed, reloads the saved settings from runtime to confirm what persisted. It then sets
 * ExerciseExitCode and writes a JSON result file into runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext {
    /// <summary>
    /// Scripts the whole folder-use story in one run: counting, tint and grey mark, switching off
    /// and on, a planted history, header sorting by the Opens column, tiles, and Forget.
    /// </summary>
    private async Task RunFolderUseExerciseAsync() {
        bool passed = true;
        var checks = new List<object>();
        // The fixture sits next to the runtime directory and is named after it. For example, a
        // runtime of work/run7 gives a full path ending in work/fixture-run7, so separate runs
        // never share folders.
        string fixture = Paths.Normalize(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(runtime)), "fixture-" + Path.GetFileName(runtime)));
        string projects = InFixture("Projects");
        string alpha = Paths.Normalize(Path.Combine(projects, "Alpha"));
        string textures = InFixture("Textures");
        string renders = InFixture("Renders");
        string downloads = InFixture("Downloads");
        string archive = InFixture("Archive");
        string longName = InFixture("Reference photos and scans from the summer shoot, sorted and renamed");
        // These folders are created but never opened. They are only used to confirm that unopened
        // folders stay plain; unused[0] is also checked for a null warmth.
        string[] unused = ["Backups", "Fonts", "Invoices", "Music", "Old exports", "Scans", "Video"];
        // Each check is recorded, and the first that fails ends the run.
        void check(bool value, string text, object? detail = null) => FolderUseCheck(value, text, detail, checks, ref passed);
        // Every fixture path is passed through Paths.Normalize, so comparisons against pane
        // folders and FolderUse entries use the same form.
        string InFixture(string name) => Paths.Normalize(Path.Combine(fixture, name));
        // Short static aliases for the shared helpers keep the script readable; being static, they
        // capture nothing from the run.
        static Task Wait(Func<bool> ready, int milliseconds) => WaitForFolderUseAsync(ready, milliseconds);
        static UserSettings Current(WindowEntry w) => SettingsOf(w);
        static PanelState Panel(WindowEntry w) => FolderUseFiles(w);
        static FolderUseEntry Count(WindowEntry w, string folder) => FolderUseOf(w, folder);
        // Val is the warmth of a folder's tint. Null means no coloured tint is drawn, which
        // happens for a folder with a grey mark, a plain folder, or counting switched off.
        static float? Val(WindowEntry w, string folder) => WarmthOf(w, folder);
        static bool Tint(WindowEntry w, string folder) => HasUseMark(w, folder);
        static bool Mark(WindowEntry w, string folder) => HasVisitedMark(w, folder);
        // Navigate opens a folder and stays in it; Nav only passes through.
        static Task Navigate(WindowEntry w, string folder) => VisitFolderUseAsync(w, folder);
        static Task Nav(WindowEntry w, string folder) => OpenFolderUseAsync(w, folder);
        static object Ctx(WindowEntry w) => FolderUseRows(w);
        try {
            // Update checks, usage statistics and the workspace shortcut are set before any window
            // opens, and ApplyShortcut makes the shortcut change take effect.
            Settings.CheckForUpdates = false;
            Settings.UsageStatistics = false;
            Settings.FirstRunVersion = 5;
            Settings.WorkspaceShortcutEnabled = false;
            ApplyShortcut();

            // Creates every folder the script uses, each holding one small file, plus a readme at
            // the fixture root.
            foreach (string folder in new[] { projects, alpha, textures, renders, downloads, archive, longName }.Concat(unused.Select(InFixture))) {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "note.txt"), "owned folder use fixture");
            }
            File.WriteAllText(Path.Combine(fixture, "readme.txt"), "owned folder use fixture");

            // Leaves exactly one workspace whose Files panes all show the fixture root as a
            // name-sorted list at step 0. It is saved before OpenWorkspace reads it.
            Settings.Windows.Clear();
            Settings.Workspaces.Clear();
            var tab = WorkspaceLayout.CreateTab("Files");
            tab.Name = "Folder use";
            foreach (PanelState state in tab.Panels.Where(state => state.Kind == PanelKind.Files)) {
                state.Folder = fixture;
                state.ItemViewStep = 0;
                state.SortColumn = 0;
                state.SortDescending = false;
                state.FilesViewInitialized = true;
            }
            Settings.Workspaces.Add(tab);
            Session.SaveSettings();

            // Counting is on here, and the shipped default.
            check(Settings.CountFolderUse && Settings.FolderUse.Count == 0, "counting folder use is on by default and starts empty", null);
            OpenWorkspace(tab.Id);
            WindowEntry first = windows.Single();
            // More than 20 controls together with the pane's folder control is the sign that the
            // window has laid out its interface. The wait allows up to 15 seconds.
            await Wait(() => first.Form.Interface.HasControl("files.folder." + tab.Panels[0].Id) && first.Form.Interface.ControlCount > 20, 15000);
            first.Form.BringForward(false);
            await Wait(() => first.Form.ExerciseFocused, 8000);
            // Waits 2.6 seconds so that, if merely showing a folder counted as an open after some
            // time, the next check would see it.
            await Task.Delay(2600);

            // Opening a saved workspace is not opening folders.
            check(Current(first).FolderUse.Count == 0, "a saved workspace showing a folder counts nothing by itself, however long it shows", Ctx(first));

            // The user opens folders, looks around some, passes quickly through another, and goes back.
            await Navigate(first, projects);
            await Navigate(first, alpha);
            await Nav(first, fixture);
            await Nav(first, renders);
            await Navigate(first, textures);
            await Navigate(first, fixture);
            check(Count(first, projects)?.Opens == 1 && Count(first, alpha)?.Opens == 1 && Count(first, textures)?.Opens == 1,
                "each folder opened and stayed in is counted once",
                Ctx(first));
            check(Count(first, renders) is null && Count(first, archive) is null,
                "a folder only passed through, or never opened, is not in the list",
                Ctx(first));

            // The tint appears as each count is found.
            await Wait(() => Val(first, projects) is > 0 and < 0.3f, 5000);
            // Projects holds its own open plus Alpha's open inside it, so it gets a warm tint
            // below 0.3. Textures, with a single open and nothing beneath, gets no warmth and only
            // the grey mark checked next.
            check(Val(first, projects) is > 0 and < 0.3f && Val(first, textures) is null && Val(first, renders) is null,
                "a folder's coloured tint includes opens inside it and starts above the score for one open",
                (Val(first, projects), Val(first, textures), Val(first, renders)));
            check(Tint(first, projects) && !Mark(first, projects) && !Tint(first, textures) && Mark(first, textures)
                && !Tint(first, renders) && !Mark(first, renders),
                "Projects is tinted, Textures has a grey mark, and Renders stays plain in the list",
                null);
            // FolderUseSinceUtc must have been stamped within the last ten minutes, which only
            // happens once counting has begun.
            check(Current(first).FolderUseSinceUtc is DateTime day && day > DateTime.UtcNow.AddMinutes(-10), "the day counting started is kept");
            // The window's own settings are not enough: the counts must also appear in the
            // application-wide Settings.FolderUse.
            check(Settings.FolderUse.Any(item => item.Folder.Equals(projects, StringComparison.OrdinalIgnoreCase)), "the counts reach the application's shared settings");

            // Going to the folder already shown, clicking the back arrow or enter again, is not a second open unless the
            // user has looked somewhere else since. The tint does not move.
            await Navigate(first, projects);
            // Coming back to Projects from the root is a real second open, so afterOne is 2.
            // Asking for Projects again while it is shown must leave the count at 2.
            int afterOne = Count(first, projects).Opens;
            first.Form.NavigateFilesForExercise(Panel(first).Id, projects);
            await Task.Delay(2600);
            check(afterOne == 2 && Count(first, projects).Opens == 2, "asking for the folder already shown is not a second open", Ctx(first));
            // Passing through Alpha and returning straight to Projects leaves Projects at 2 and
            // Alpha at 1.
            await Nav(first, alpha);
            await Navigate(first, projects);
            check(Count(first, projects).Opens == 2 && Count(first, alpha).Opens == 1,
                "coming straight back after a quick look elsewhere is not a second open", Ctx(first));

            // A pane moved by the application counts nothing.
            first.Form.Interface.NavigateFilesQuietlyForExercise(Panel(first).Id, downloads);
            first.Form.NavigateFilesForExercise(Panel(first).Id, downloads);
            await Wait(() => Panel(first).Folder.Equals(downloads, StringComparison.OrdinalIgnoreCase) && first.Form.ExerciseFocused, 8000);
            await Task.Delay(2600);
            check(Count(first, downloads) is null, "a pane moved for the user counts nothing, however long it stays", Ctx(first));

            // Turned off, nothing is counted and the marks do not show; what was counted is kept, and turning it on again
            // resumes from there.
            await Navigate(first, fixture);
            // Counting is switched off in the window's settings and saved before Renders is passed
            // through.
            Current(first).CountFolderUse = false;
            first.Form.View.SaveSettings();
            await Nav(first, renders);
            await Task.Delay(2400);
            await Nav(first, fixture);
            check(Count(first, renders) is null, "turned off, an open is not counted", Ctx(first));
            check(Val(first, projects) is null && !Tint(first, projects) && !Mark(first, textures), "turned off, neither the tint nor the grey mark shows");
            check(Count(first, projects) is not null, "turning it off keeps what was counted");
            Current(first).CountFolderUse = true;
            first.Form.View.SaveSettings();
            await Task.Delay(2600);
            // The root's two opens come from the two stays at it before counting went off.
            // Renders, visited while off, still has no entry.
            check(Count(first, renders) is null && Count(first, fixture)?.Opens == 2, "turned on again, what was opened while it was off stays uncounted", Ctx(first));
            await Navigate(first, archive);
            await Navigate(first, fixture);
            // Archive, opened once after counting resumed, shows a grey mark, and Projects keeps
            // its tint.
            await Wait(() => Count(first, archive)?.Opens == 1 && Tint(first, projects) && Mark(first, archive), 5000);
            check(Count(first, archive)?.Opens == 1 && Tint(first, projects) && Mark(first, archive), "turned on again, counting resumes and the tints and grey marks show", Ctx(first));

            // A longer history, written at once rather than earned over many opens.
            DateTime now = DateTime.UtcNow;
            // Replaces the counts directly. Score and Opens are set separately, and the check
            // below reads the tint from the scores 9, 6, 4 and 1.7.
            Current(first).FolderUse = [
                new FolderUseEntry { Folder = projects, Score = 40, Opens = 61, LastUtc = now },
                new FolderUseEntry { Folder = textures, Score = 9, Opens = 14, LastUtc = now.AddDays(-1) },
                new FolderUseEntry { Folder = longName, Score = 6, Opens = 9, LastUtc = now },
                new FolderUseEntry { Folder = renders, Score = 4, Opens = 5, LastUtc = now.AddDays(-3) },
                new FolderUseEntry { Folder = downloads, Score = 1.7, Opens = 2, LastUtc = now.AddDays(-2) },
                new FolderUseEntry { Folder = archive, Score = 1, Opens = 1, LastUtc = now.AddDays(-2) }
            ];
            // Moves the counting start back twelve days to go with the planted history.
            Current(first).FolderUseSinceUtc = now.AddDays(-12);
            first.Form.View.SaveSettings();
            // Asking for the shown root again is not an open; it makes the list redraw with the
            // new counts.
            first.Form.NavigateFilesForExercise(Panel(first).Id, fixture);
            await Wait(() => Panel(first).Folder.Equals(fixture, StringComparison.OrdinalIgnoreCase) && first.Form.ExerciseFocused, 5000);
            // Expected warmth bands: Textures (score 9) 0.6 to 0.8, the long name (6) 0.45 to 0.6,
            // Renders (4) 0.30 to 0.45, and Downloads (1.7) just above 0. Archive (1) gets none.
            // Projects' value is not checked.
            check(Val(first, textures) is > 0.6f and < 0.8f && Val(first, longName) is > 0.45f and < 0.6f
                && Val(first, renders) is > 0.30f and < 0.45f && Val(first, downloads) is > 0f and < 0.1f
                && Val(first, archive) is null && Val(first, InFixture(unused[0])) is null,
                "the coloured tint warms with use (scores of 40, 9, 6, 4 and 1.7)",
                (Val(first, textures), Val(first, longName), Val(first, renders), Val(first, downloads), Val(first, archive)));
            check(Tint(first, downloads) && !Mark(first, downloads) && !Tint(first, archive) && Mark(first, archive)
                && unused.All(plainFolder => !Tint(first, plainFolder) && !Mark(first, plainFolder)),
                "Downloads is tinted, Archive has a grey mark, and unopened folders stay plain", null);
            await Task.Delay(300);
            // Each screenshot is followed by a wait until its file exists, because the capture
            // completes after the call returns.
            first.Form.ExerciseScreenshot(Path.Combine(runtime, "folder-use-list.png"));
            await Wait(() => File.Exists(Path.Combine(runtime, "folder-use-list.png")), 8000);

            // The intensity raised, so the contrast is visible.
            Current(first).FilesTintIntensity = 300;
            first.Form.View.SaveSettings();
            await Task.Delay(400);
            first.Form.ExerciseScreenshot(Path.Combine(runtime, "folder-use-list-strong.png"));
            await Wait(() => File.Exists(Path.Combine(runtime, "folder-use-list-strong.png")), 8000);
            Current(first).FilesTintIntensity = 100;
            first.Form.View.SaveSettings();
            await Task.Delay(200);

            // Per-folder header sorting. It is done by clicking the headers, so the column set is opened first.
            string paneId = Panel(first).Id;
            string menu = "files.folder." + paneId;
            string sortMenu = "files.sort." + paneId;
            string nameHeader = "files.header." + paneId + ".Name";
            string opensHeader = "files.header." + paneId + ".Opens";
            string opensToggle = "files.columns." + paneId + ".opens";
            var ui = first.Form.Interface;
            await Wait(() => ui.HasControl(nameHeader), 5000);
            check(!OpensShown() && !ui.HasControl(opensHeader), "the Opens column starts hidden");
            string sortButton = "files.tool.sort." + paneId;
            // The sort control is used if the toolbar shows it; otherwise the folder menu is
            // opened and then its sort submenu, and from there the Opens entry is chosen.
            if (await ContextControl(sortButton)) await first.Form.ClickSavedSearchControl(sortButton, MouseButtons.Left);
            else { await first.Form.ClickSavedSearchControl(menu, MouseButtons.Left); await first.Form.ClickSavedSearchControl(sortMenu, MouseButtons.Left); }
            await Wait(() => ui.HasControl(opensToggle), 5000);
            await first.Form.ClickForExercise(ui.ControlPoint(sortMenu + ".opens"), MouseButtons.Left);
            // A timeout here is swallowed so that the check below records the tops and sort state
            // instead of the run ending in the catch block.
            try { await Wait(SortedByOpens, 5000); }
            catch (TimeoutException) { }
            // Sorting descending by Opens must put Projects (61), Textures (14) and the long-named
            // folder (9) first, while the Opens column itself stays hidden.
            check(SortedByOpens() && !OpensShown(),
                "Sort by Opens, its column hidden, selects descending and puts Projects, Textures and the long-named folder first",
                (Tops(), Panel(first).SortColumn, Panel(first).SortDescending));
            // Twelve more frames give the list time to fall back to Name, if it were going to.
            await WaitFrames(12);
            check(SortedByOpens(),
                "a sort by a hidden column holds: the list does not go back to Name",
                (Tops(), Panel(first).SortColumn, Panel(first).SortDescending));
            // Showing Opens again brings the sort back to screen.
            await first.Form.ClickForExercise(ui.ControlPoint(nameHeader), MouseButtons.Right);
            await Wait(() => ui.HasControl(opensToggle), 5000);
            await first.Form.ClickForExercise(ui.ControlPoint(opensToggle), MouseButtons.Left);
            await Wait(() => ui.HasControl(opensHeader) && SortedByOpens(), 5000);
            await WaitFrames(12);
            check(SortedByOpens(),
                "showing the column a hidden sort was by keeps that sort",
                (Tops(), Panel(first).SortColumn, Panel(first).SortDescending));
            first.Form.ExerciseScreenshot(Path.Combine(runtime, "folder-use-sorted.png"));
            await Wait(() => File.Exists(Path.Combine(runtime, "folder-use-sorted.png")), 8000);
            // The column menu must have closed after the toggle was chosen.
            bool menuOpen = await ContextControl(opensToggle);
            check(!menuOpen, "choosing a column closed the header menu", null);

            // A click anywhere else closes it with nothing changed.
            await first.Form.ClickForExercise(ui.ControlPoint(nameHeader), MouseButtons.Right);
            await Wait(() => ui.HasControl(opensToggle), 5000);
            first.Form.ExerciseScreenshot(Path.Combine(runtime, "folder-use-columns.png"));
            await Wait(() => File.Exists(Path.Combine(runtime, "folder-use-columns.png")), 8000);
            // The click lands on the empty area at the list's end, outside the menu.
            await first.Form.ClickForExercise(ui.ControlPoint("files.listend." + paneId), MouseButtons.Left);
            await WaitFrames(3);
            menuOpen = await ContextControl(opensToggle);
            check(!menuOpen && OpensShown() && SortedByOpens(),
                "a click outside closes the header menu and changes neither the columns nor the sort",
                (Current(first).FilesColumnsShown, Panel(first).SortColumn, Panel(first).SortDescending));
            // A left-click on Name returns the sort to column 0 before the tile views are shown.
            await first.Form.ClickForExercise(ui.ControlPoint(nameHeader), MouseButtons.Left);
            await Wait(() => Panel(first).SortColumn == 0, 5000);

            // Tiles keep their own tint.
            Current(first).FilesColumnsShown = [.. FilesColumnSet.DefaultShown];
            first.Form.View.SaveSettings();
            // Step 3 is the view the next check treats as tiles, step 4 is captured as large
            // tiles, and step 0 returns to the list.
            first.Form.SetFilesViewStepForExercise(Panel(first).Id, 3);
            await Task.Delay(600);
            check(Tint(first, projects) && !Tint(first, archive) && Mark(first, archive),
                "tiles show the tint on Projects and the grey mark on Archive");
            first.Form.ExerciseScreenshot(Path.Combine(runtime, "folder-use-tiles.png"));
            await Wait(() => File.Exists(Path.Combine(runtime, "folder-use-tiles.png")), 8000);
            first.Form.SetFilesViewStepForExercise(Panel(first).Id, 4);
            await Task.Delay(600);
            first.Form.ExerciseScreenshot(Path.Combine(runtime, "folder-use-tiles-large.png"));
            await Wait(() => File.Exists(Path.Combine(runtime, "folder-use-tiles-large.png")), 8000);
            first.Form.SetFilesViewStepForExercise(Panel(first).Id, 0);
            await Task.Delay(400);

            // The folder menu: its Heatmap intensity field, and what forgetting does.
            string toggle = "files.folder-use." + paneId;
            string forget = "files.folder-use-forget." + paneId;
            await Wait(() => first.Form.ExerciseFocused, 5000);
            await first.Form.ClickForExercise(first.Form.Interface.ControlPoint(menu), MouseButtons.Left);
            await Wait(() => first.Form.Interface.HasControl(forget) && first.Form.Interface.HasControl(toggle) && first.Form.Interface.HasControl("value.files-tint-intensity." + Panel(first).Id), 5000);
            await Task.Delay(300);
            check(first.Form.Interface.HasControl("value.files-tint-intensity." + Panel(first).Id) && Current(first).FilesTintIntensity == 100,
                "the folder menu has the Heatmap intensity field, at the usual strength");
            first.Form.ExerciseScreenshot(Path.Combine(runtime, "folder-use-menu.png"));
            await Wait(() => File.Exists(Path.Combine(runtime, "folder-use-menu.png")), 8000);

            // Forget should clear the start day along with the counts, and with them every tint
            // and grey mark.
            await first.Form.ClickForExercise(first.Form.Interface.ControlPoint(forget), MouseButtons.Left);
            await Wait(() => first.Form.Interface.ControlCount > 20 && first.Form.ExerciseFocused, 5000);
            await Task.Delay(300);
            check(Current(first).FolderUseSinceUtc is null && Val(first, projects) is null && !Tint(first, projects) && !Mark(first, archive),
                "Forget folder use clears the counts, tints and grey marks");
            // Counting resumes from empty rather than from what was forgotten.
            await Navigate(first, projects);
            await Wait(() => first.Form.ExerciseFocused, 5000);
            // Projects reads 1 rather than its planted 61 plus later opens, and a new start day is
            // stamped.
            check(Count(first, projects)?.Opens == 1 && Current(first).FolderUseSinceUtc is not null, "counting starts again from empty", Ctx(first));

            // The pane's column and sort state, read from what it shows.
            bool OpensShown() => FilesColumnSet.Shown(Current(first).FilesColumnsShown, FilesColumnSet.OpensColumn);
            string[] Tops() => first.Form.FilesShownForExercise(paneId).Take(3).ToArray();
            // The sort counts as by Opens only when the pane state says so and the first three
            // rows shown match the expected order.
            bool SortedByOpens() => Panel(first).SortColumn == FilesColumnSet.OpensColumn && Panel(first).SortDescending
                && Tops().SequenceEqual(new[] { projects, textures, longName }, StringComparer.OrdinalIgnoreCase);
            // Whether a control is on screen once fresh frames have been drawn.
            async Task<bool> ContextControl(string control) {
                // Waiting two frames lets a menu opened or closed by the previous click appear or
                // disappear before the control is looked up.
                await first.Form.WaitFramesAsync(2);
                return ui.HasControl(control);
            }
            Task WaitFrames(int count) => first.Form.WaitFramesAsync(count);
        }
        catch (Exception exception) {
            // Any exception becomes a failed check with its full text, so the result file still
            // explains what happened.
            passed = false;
            checks.Add(new { check = "folder use exercise", passed = false, message = exception.ToString() });
        }
        finally {
            // The host is exited first, and the saved settings are only read back from runtime
            // afterwards.
            await ExitAsync(false, false, false);
            if (passed) {
                UserSettings saved = UserSettings.Load(runtime);
                // Projects is matched case-insensitively against the unnormalized Path.Combine
                // form. The saved file must also carry version 30 and counting switched on.
                bool serialized = saved.Version == 30 && saved.CountFolderUse && saved.FolderUse.Any(item => item.Folder.Equals(Path.Combine(fixture, "Projects"), StringComparison.OrdinalIgnoreCase));
                checks.Add(new { check = "the counts and the setting are in the saved settings", passed = serialized });
                passed &= serialized;
            }
            // The exit code is 0 only if every check, including the saved-settings one, passed.
            ExerciseExitCode = passed ? 0 : 1;
            File.WriteAllText(Path.Combine(runtime, "folder-use-result.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Runs in phases chosen by the command line. Phase 1 builds the folders and remembers a view
    /// for Photos; any other phase starts from what phase 1 saved and checks it after a restart.
    /// </summary>
    private async Task RunFolderViewExerciseAsync() {
        // Takes the value after --phase. For example, --phase 2 gives 2, while a missing flag, a
        // missing value or a non-number all give 1.
        int phase = int.TryParse(arguments.SkipWhile(argument => argument != "--phase").Skip(1).FirstOrDefault(), out int parsed) ? parsed : 1;
        var checks = new List<object>();
        bool passed = true;
        // Unlike the folder-use run, the fixture path itself is not normalized here, only the two
        // folders inside it.
        string fixture = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(runtime)), "fixture-" + Path.GetFileName(runtime));
        string left = Paths.Normalize(Path.Combine(fixture, "Photos"));
        string right = Paths.Normalize(Path.Combine(fixture, "Documents"));
        // Each check is recorded, and the first that fails ends the phase.
        void check(bool value, string text, object? detail) => FolderUseCheck(value, text, detail, checks, ref passed);
        static Task Wait(Func<bool> ready, int milliseconds) => WaitForFolderViewAsync(ready, milliseconds);
        static PanelState Current(WindowEntry w) => FolderViewFiles(w);
        static Task Navigate(WindowEntry w, string folder) => OpenFolderViewAsync(w, folder);
        static object Ctx(WindowEntry w) => FolderViewState(w);
        try {
            Settings.CheckForUpdates = false;
            Settings.UsageStatistics = false;
            Settings.FirstRunVersion = 5;
            Settings.WorkspaceShortcutEnabled = false;
            ApplyShortcut();

            if (phase == 1) {
                // Two folders that differ in how they are shown.
                foreach ((string folder, string kind) in new[] { (left, "photo"), (right, "doc") }) {
                    Directory.CreateDirectory(folder);
                    for (int file = 0; file < 6; file++) File.WriteAllText(Path.Combine(folder, $"{kind}-{file}.txt"), "owned folder view fixture");
                }
                Settings.Windows.Clear();
                Settings.Workspaces.Clear();
                WorkspaceTab files = WorkspaceLayout.CreateTab("Files");
                files.Name = "Folder views";
                // Every pane starts on Documents, as a list at step 0 sorted by name ascending.
                foreach (PanelState state in files.Panels.Where(state => state.Kind == PanelKind.Files)) {
                    state.Folder = right;
                    state.ItemViewStep = 0;
                    state.SortColumn = 0;
                    state.SortDescending = false;
                    state.FilesViewInitialized = true;
                }
                Settings.Workspaces.Add(files);
                Session.SaveSettings();
                check(Settings.RememberFolderViews, "remembering views per folder is on by default", null);
                OpenWorkspace(files.Id);
                WindowEntry first = windows.Single();
                await Wait(() => first.Form.ExerciseFrames > 3, 15000);

                // A second window over the same workspace, so the remembered view is checked through two panes.
                OpenWorkspace(files.Id);
                // Opening the same workspace again must give exactly one window other than first;
                // Single throws otherwise.
                WindowEntry second = windows.Single(window => !ReferenceEquals(window, first));
                await Wait(() => second.Form.ExerciseFrames > 3, 15000);
                await Navigate(first, left);
                var ui = first.Form.Interface;
                string header = "files.header." + Current(first).Id + ".Modified";
                await Wait(() => ui.HasControl(header), 5000);
                // The first click may sort ascending, so the header is clicked a second time only
                // when the sort is not yet descending.
                await first.Form.ClickForExercise(ui.ControlPoint(header), MouseButtons.Left);
                await Task.Delay(200);
                if (!Current(first).SortDescending) { await first.Form.ClickForExercise(ui.ControlPoint(header), MouseButtons.Left); await Task.Delay(200); }
                check(Current(first).SortColumn == 2 && Current(first).SortDescending, "clicking the Modified header sorts Photos newest first", Ctx(first));
                first.Form.SetFilesViewStepForExercise(Current(first).Id, 4);
                await Task.Delay(250);
                // The remembered entry is looked up in the shared Settings and must carry step 4,
                // sort column 2 and descending.
                FolderView remembered = FolderViews.Find(Settings.FolderViews, left);
                check(remembered is not null && remembered.Step == 4 && remembered.Sort == 2 && remembered.Descending, "Photos' view is remembered for Photos",
                    Settings.FolderViews.Select(v => v.Folder));

                await Navigate(first, right);
                // Documents was never changed, so it must show the pane's own list view, step 0,
                // sorted by name ascending.
                PanelState documents = Current(first);
                check(documents is not null && documents.ItemViewStep == 0 && documents.SortColumn == 0 && !documents.SortDescending,
                    "Documents, never changed, keeps the pane's own list sorted by name", Ctx(first));

                await Navigate(first, left);
                PanelState photos = Current(first);
                check(photos is not null && photos.ItemViewStep == 4 && photos.SortColumn == 2 && photos.SortDescending,
                    "back in Photos, its tiles and sort come back", Ctx(first));
                // The second window reaching the same view shows that the remembered view lives in
                // shared settings, not in one pane.
                await Navigate(second, left);
                PanelState otherWindow = Current(second);
                check(otherWindow is not null && otherWindow.ItemViewStep == 4 && otherWindow.SortColumn == 2 && otherWindow.SortDescending,
                    "the other window shows Photos the same way", Ctx(second));
                first.Form.ExerciseScreenshot(Path.Combine(runtime, "folder-views-photos.png"));
            } else {
                // A fresh host: what was remembered survives the restart.
                OpenMain(false);
                await Wait(() => windows.Count == 2 && windows.All(window => window.Form.ExerciseFrames > 3), 15000);
                WindowEntry first = windows[0];
                PanelState photos = Current(first);
                // The first window was last left on Photos in phase 1, so it must reopen there
                // with its remembered step and sort.
                check(photos is not null && photos.ItemViewStep == 4 && photos.SortColumn == 2 && Current(first).Folder.Equals(left, StringComparison.OrdinalIgnoreCase), "after a restart Photos shows its remembered view", Ctx(first));
                await Navigate(first, right);
                PanelState documents = Current(first);
                check(documents is not null && documents.ItemViewStep == 0 && documents.SortColumn == 0 && !documents.SortDescending, "after a restart Documents keeps the pane's own view", Ctx(first));
                await Navigate(first, left);
                photos = Current(first);
                check(photos is not null && photos.ItemViewStep == 4 && photos.SortColumn == 2 && photos.SortDescending, "and Photos' view comes back again", Ctx(first));

                // Switched off through the window's settings, navigation no longer swaps views:
                // going to Documents keeps Photos' step 4 and column 2.
                first.Form.View.Settings.RememberFolderViews = false;
                first.Form.View.SaveSettings();
                await Navigate(first, right);
                photos = Current(first);
                check(photos is not null && photos.ItemViewStep == 4 && photos.SortColumn == 2, "turned off, the pane keeps one view wherever it goes (as before)", Ctx(first));
                // The switch must reach the shared Settings, while Photos' remembered entry is
                // kept.
                check(!Settings.RememberFolderViews && FolderViews.Find(Settings.FolderViews, left) is not null, "turning it off is saved and keeps what was remembered", null);
            }
        }
        catch (Exception exception) {
            passed = false;
            checks.Add(new { check = "folder view exercise phase " + phase, passed = false, message = exception.ToString() });
        }
        finally {
            await ExitAsync(false, false, false);
            if (passed) {
                UserSettings saved = UserSettings.Load(runtime);
                FolderView remembered = FolderViews.Find(saved.FolderViews, left);
                // The remembered Photos view must survive in both phases. The setting must read on
                // after phase 1 and off after phase 2, which switched it off.
                bool serialized = remembered is not null && remembered.Step == 4 && remembered.Sort == 2 && remembered.Descending && saved.RememberFolderViews == (phase == 1);
                checks.Add(new { check = "the remembered view and the setting are in the saved settings", passed = serialized });
                passed &= serialized;
            }
            ExerciseExitCode = passed ? 0 : 1;
            // Each phase writes its own result file, so phase 2 does not overwrite phase 1's
            // result.
            File.WriteAllText(Path.Combine(runtime, $"folder-views-{phase}-result.json"), JsonSerializer.Serialize(new { passed, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
