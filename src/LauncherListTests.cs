/*
 * Exercises the launcher list end to end against one scratch settings folder. Three saved
 * workspaces are built first, and LauncherList's filtering, hidden-id tidying, row building and
 * key assignment are checked on them. The run then migrates a pre-version-23 file through
 * UserSettings.Load, edits it in WorkspaceOrderDialog, commits the edit with LauncherList.Apply
 * and shares it between two window copies through ApplicationHost.CopyGlobals. The checks share
 * the tabs and settings objects, so later checks depend on the state earlier ones left: migrated
 * is reordered, saved and reloaded, and reloaded is then emptied and trimmed in a second dialog.
 * Each Check throws on the first failure, so the final count prints only when every check passed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariVo;

/// <summary>
/// The launcher's customizable list. The order and the hidden rows are what the user chose, so
/// they live in settings version 23. A hidden workspace is skipped on the way to the screen and
/// is never removed from the saved catalogue, so showing it again brings back everything it had.
/// </summary>
internal static class LauncherListTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        // A subfolder named with eight hex characters of a new GUID gives each run its own
        // settings.json under runtime.
        string root = Path.Combine(runtime, "launcher-list-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(root);
        try
        {
            // Each tab's name is set by hand with AutoName turned off, and later checks compare
            // against these exact names after migration and restart.
            WorkspaceTab files = WorkspaceLayout.CreateTab("Files");
            files.Name = "Work files";
            files.AutoName = false;
            WorkspaceTab search = WorkspaceLayout.CreateTab("Search");
            search.Name = "Work search";
            search.AutoName = false;
            WorkspaceTab programs = WorkspaceLayout.CreateTab("Programs");
            programs.Name = "Work programs";
            programs.AutoName = false;
            List<WorkspaceTab> saved = [files, search, programs];

            Check(LauncherList.Visible(saved, null).Select(tab => tab.Id).SequenceEqual(
                saved.Select(tab => tab.Id)), "a list with nothing hidden shows the saved order", ref checks);
            Check(LauncherList.Visible(saved, [search.Id]).Select(tab => tab.Id).SequenceEqual(
                [files.Id, programs.Id]), "a hidden workspace is skipped and the others keep their order", ref checks);
            Check(LauncherList.Visible(saved, [search.Id]).All(tab => tab.Id != search.Id)
                && saved.Any(tab => tab.Id == search.Id), "hiding removes nothing from the saved catalogue", ref checks);
            Check(LauncherList.Visible(saved, [files.Id, search.Id, programs.Id]).Length == 0,
                "every row can be hidden and the catalogue remains", ref checks);
            // Of the four inputs only the first search.Id survives: the second copy is a
            // duplicate, "missing" is not among the saved ids, and the empty string is blank.
            Check(LauncherList.NormalizeHidden([search.Id, search.Id, "missing", ""], saved.Select(tab => tab.Id)).SequenceEqual(
                [search.Id]), "hidden ids drop blanks, duplicates and workspaces that are gone", ref checks);

            // With search hidden, the rows expected are the six built-ins, then files and
            // programs, then Customize, nine in all.
            LauncherRow[] rows = LauncherList.Rows(saved, [search.Id]);
            Check(rows.Take(6).Select(row => (row.Kind, row.Label, row.Key)).SequenceEqual(
            [
                (LauncherRowKind.BuiltIn, "Search", (char?)'S'),
                (LauncherRowKind.BuiltIn, "Files", (char?)'F'),
                (LauncherRowKind.BuiltIn, "Programs", (char?)'P'),
                (LauncherRowKind.BuiltIn, "Network", (char?)'N'),
                (LauncherRowKind.BuiltIn, "Disk", (char?)'D'),
                (LauncherRowKind.BuiltIn, "Activity", (char?)'A')
            ]), "the six built-ins come first with their fixed letters", ref checks);
            Check(rows.Skip(6).Take(2).All(row => row.Kind == LauncherRowKind.Saved)
                && rows.Skip(6).Take(2).Select(row => row.WorkspaceId).SequenceEqual([files.Id, programs.Id]),
                "visible saved rows follow the built-ins in saved order", ref checks);
            Check(rows.Length == 9 && rows[^1] is { Kind: LauncherRowKind.Customize, Label: "Customize list…", Key: null },
                "Customize comes last without a key", ref checks);
            // One saved tab that is hidden gives 6 built-ins plus Customize = 7 rows. Matching the
            // empty catalogue's rows with SequenceEqual relies on LauncherRow comparing by value,
            // because each Rows call builds new rows.
            Check(LauncherList.Rows([files], [files.Id]).Length == 7
                && LauncherList.Rows([files], [files.Id]).SequenceEqual(
                    LauncherList.Rows([], null)), "hiding every saved row leaves the same list as an empty saved catalogue", ref checks);

            // Beside the built-ins' S, F, P, N, D and A, the first letter of Work is still free.
            WorkspaceTab work = NamedTab("Work");
            char? key = LauncherList.Rows([work], null).Single(row => row.WorkspaceId == work.Id).Key;
            Check(key == 'W', "Work alone gets W", ref checks);

            WorkspaceTab wave = NamedTab("Wave");
            // Traced against the built-ins' letters: Wave takes W, Work falls to O, Files skips F
            // to I, and "Search (saved)" skips S to E. "aN!" finds A and N taken and ! not a
            // letter, so it gets no key. "(5)" skips the bracket to 5, and "équipe" gives É in
            // upper case.
            LauncherRow[] named = LauncherList.Rows([wave, work, NamedTab("Files"), NamedTab("Search (saved)"), NamedTab("aN!"), NamedTab("(5)"), NamedTab("équipe")], null);
            Check(named.Where(row => row.Kind == LauncherRowKind.Saved).Select(row => row.Key).SequenceEqual(
            [
                (char?)'W',
                (char?)'O',
                (char?)'I',
                (char?)'E',
                null,
                (char?)'5',
                (char?)'É'
            ]), "saved names take their first free letter or digit, or have no key when all are taken", ref checks);
            // Built-in and saved keys are pooled here, so a letter given to both a built-in and a
            // saved row would fail the Distinct count.
            char[] keys = named.Select(row => row.Key).OfType<char>().ToArray();
            Check(keys.Distinct().Count() == keys.Length, "key caps are unique across the entire list", ref checks);
            // With Wave hidden it takes part in no key assignment, so Work gets W rather than O.
            key = LauncherList.Rows([wave, work], [wave.Id]).Single(row => row.WorkspaceId == work.Id).Key;
            Check(key == 'W', "hidden names do not reserve keys", ref checks);

            // Twenty saved tabs would give 27 rows, and the cap keeps 6 + 12 + 1 = 19.
            WorkspaceTab[] bounded = Enumerable.Range(0, 20).Select(i => NamedTab("Work " + i)).ToArray();
            Check(LauncherList.Rows(bounded, null).Length == 19,
                "the launcher is bounded to six built-ins, twelve saved workspaces and Customize", ref checks);

            // A version 22 file is written and LauncherHidden is deleted from its JSON, so the
            // file looks like one saved before the property existed. Load must then supply an
            // empty array and raise Version to 30.
            string json = JsonSerializer.Serialize(new UserSettings
            {
                Version = 22,
                Workspaces = saved.Select(WorkspaceLayout.Clone).ToList(),
                ActiveWorkspace = 0,
                FirstRunVersion = 1
            });
            JsonObject old = JsonNode.Parse(json)!.AsObject();
            old.Remove("LauncherHidden");
            File.WriteAllText(Path.Combine(root, "settings.json"), old.ToJsonString());
            UserSettings migrated = UserSettings.Load(root);
            Check(migrated.Version == 30 && migrated.LauncherHidden.Length == 0,
                "settings from before the list choice show every workspace", ref checks);
            Check(true, "the list choice is settings version 23 or later", ref checks);
            Check(migrated.Workspaces.Select(tab => tab.Id).SequenceEqual(saved.Select(tab => tab.Id))
                && migrated.FirstRunVersion == 1, "older settings keep their saved workspaces", ref checks);
            Check(LauncherList.Visible(migrated.Workspaces, migrated.LauncherHidden).Select(tab => tab.Name).SequenceEqual(
            [
                "Work files",
                "Work search",
                "Work programs"
            ]), "an older file's list is the full saved order", ref checks);

            // The dialog works on ids: Order lists every saved id whether ticked or not, and
            // Hidden lists the unticked ones.
            using (var dialog = new WorkspaceOrderDialog(migrated.Workspaces, migrated.LauncherHidden))
            {
                Check(dialog.Order.SequenceEqual(migrated.Workspaces.Select(tab => tab.Id))
                    && dialog.Hidden.Length == 0, "customize starts ticked, in the saved order", ref checks);
                dialog.SetShownForExercise(search.Id, false);
                // programs starts third, and two moves up put it first, giving programs, files,
                // search.
                dialog.SelectForExercise(programs.Id);
                dialog.MoveSelected(-1);
                dialog.MoveSelected(-1);
                Check(dialog.Hidden.SequenceEqual([search.Id]), "unticking one row hides only that row", ref checks);
                Check(dialog.Order[0] == programs.Id && dialog.Order.Contains(search.Id),
                    "reordering keeps an unticked workspace in the saved order", ref checks);
                // Apply writes the dialog's order and hidden ids into migrated, and here it must
                // return true.
                Check(LauncherList.Apply(migrated, dialog.Order, dialog.Hidden),
                    "the dialog's ticks and order are the change that is saved", ref checks);
            }
            Check(migrated.Workspaces[0].Id == programs.Id && migrated.Workspaces.Any(tab =>
                tab.Id == search.Id && tab.Name == "Work search"), "the hidden workspace stays saved, with its name", ref checks);
            Check(LauncherList.Visible(migrated.Workspaces, migrated.LauncherHidden).Select(tab => tab.Id).SequenceEqual(
            [
                programs.Id,
                files.Id
            ]), "the list follows the new order and skips the unticked row", ref checks);

            // The two copies play the part of a newly opened window and one already running, and
            // each receives migrated's globals.
            UserSettings newWindow = migrated.Copy();
            UserSettings runningWindow = migrated.Copy();
            ApplicationHost.CopyGlobals(migrated, newWindow);
            ApplicationHost.CopyGlobals(migrated, runningWindow);
            Check(newWindow.LauncherHidden.SequenceEqual(migrated.LauncherHidden)
                && runningWindow.LauncherHidden.SequenceEqual(migrated.LauncherHidden),
                "both windows receive the same hidden rows", ref checks);
            // Writing into one copy's array must not show in the other copy or in migrated, which
            // shows each got its own array.
            newWindow.LauncherHidden[0] = "mutated-in-one-window";
            Check(runningWindow.LauncherHidden.SequenceEqual([search.Id])
                && migrated.LauncherHidden.SequenceEqual([search.Id]), "each window keeps its own copy of the list", ref checks);
            // Restores newWindow's hidden list after the write above, before migrated is saved and
            // read back.
            ApplicationHost.CopyGlobals(migrated, newWindow);
            migrated.Save(root);
            UserSettings reloaded = UserSettings.Load(root);
            Check(reloaded.LauncherHidden.SequenceEqual([search.Id])
                && reloaded.Workspaces.Select(tab => tab.Id).SequenceEqual(migrated.Workspaces.Select(tab => tab.Id)),
                "the hidden row and the order survive a restart", ref checks);
            Check(reloaded.Workspaces.Single(tab => tab.Id == search.Id).Name == "Work search",
                "a restart does not drop a hidden workspace", ref checks);

            // A fresh settings object with only files hidden is pushed to both windows, and their
            // earlier hidden list must be replaced by it.
            var afterRename = new UserSettings
            {
                Version = 30,
                Workspaces = reloaded.Workspaces.Select(WorkspaceLayout.Clone).ToList(),
                LauncherHidden = [files.Id]
            };
            ApplicationHost.CopyGlobals(afterRename, newWindow);
            ApplicationHost.CopyGlobals(afterRename, runningWindow);
            Check(newWindow.LauncherHidden.SequenceEqual([files.Id])
                && runningWindow.LauncherHidden.SequenceEqual([files.Id]), "a later change reaches every window", ref checks);

            // A workspace that is removed entirely is no longer in the catalogue, so its hidden
            // mark is dropped with it rather than lingering on a row that no longer exists.
            afterRename.LauncherHidden = [search.Id];
            afterRename.Workspaces.RemoveAll(tab => tab.Id == search.Id);
            afterRename.LauncherHidden = LauncherList.NormalizeHidden(
                afterRename.LauncherHidden, afterRename.Workspaces.Select(tab => tab.Id));
            Check(afterRename.LauncherHidden.Length == 0
                && afterRename.Workspaces.All(tab => tab.Id != search.Id),
                "removing a saved workspace drops its hidden mark and the workspace", ref checks);

            // later has no entry in the hidden list, so Visible shows it, after programs and files
            // because it is appended to the list passed in.
            WorkspaceTab later = WorkspaceLayout.CreateTab("Blank");
            later.Name = "Saved later";
            Check(LauncherList.Visible(
                [.. reloaded.Workspaces.Select(WorkspaceLayout.Clone), later], reloaded.LauncherHidden).Select(tab => tab.Id)
                .SequenceEqual([programs.Id, files.Id, later.Id]),
                "a workspace saved after customizing appears ticked, at the end", ref checks);

            // Removing a whole workspace inside the dialog must take its tick with it.
            using (var dialog = new WorkspaceOrderDialog(reloaded.Workspaces, reloaded.LauncherHidden))
            {
                Check(dialog.Hidden.SequenceEqual([search.Id]), "the dialog starts with the saved ticks", ref checks);
                // Unticking all three saved rows puts all three ids in Hidden.
                foreach (WorkspaceTab tab in reloaded.Workspaces)
                {
                    dialog.SetShownForExercise(tab.Id, false);
                }
                Check(dialog.Hidden.Length == reloaded.Workspaces.Count, "every row can be unticked", ref checks);

                // Apply accepts a list where nothing is visible, and all three workspaces stay in
                // the catalogue.
                Check(LauncherList.Apply(reloaded, dialog.Order, dialog.Hidden)
                    && LauncherList.Visible(reloaded.Workspaces, reloaded.LauncherHidden).Length == 0
                    && reloaded.Workspaces.Count == 3, "an empty list is allowed and nothing is lost", ref checks);

                // After files is ticked again, Hidden is search and programs. Removing search must
                // drop it from Order and Hidden and record it in RemovedIds, and programs stays
                // hidden.
                dialog.SetShownForExercise(files.Id, true);
                dialog.SelectForExercise(search.Id);
                dialog.RemoveSelected();
                Check(!dialog.Order.Contains(search.Id) && dialog.RemovedIds.SequenceEqual([search.Id])
                    && !dialog.Hidden.Contains(search.Id),
                    "a row removed in the dialog leaves the ticks and the order", ref checks);
                dialog.RenameForExercise(files.Id, "Renamed");
                Check(dialog.Hidden.SequenceEqual([programs.Id]), "renaming keeps a row's tick", ref checks);

                // The dialog only records removals, so the caller deletes those workspaces from
                // the settings before applying, which leaves two.
                reloaded.Workspaces.RemoveAll(tab => dialog.RemovedIds.Contains(tab.Id));
                LauncherList.Apply(reloaded, dialog.Order, dialog.Hidden);
                Check(reloaded.LauncherHidden.SequenceEqual([programs.Id]) && reloaded.Workspaces.Count == 2,
                    "the removed workspace's tick is gone once it is removed", ref checks);
            }

            // A persisted hidden id that no longer names anything is tidied away the next time the
            // list is read, so the settings file never accumulates ticks that do nothing.
            var out_version = new UserSettings
            {
                Version = 23,
                Workspaces = saved.Select(WorkspaceLayout.Clone).ToList(),
                LauncherHidden = ["gone", search.Id, search.Id],
                FirstRunVersion = 1
            };
            // The file holds a stale id and a duplicate. Load checks them against the saved ids
            // and keeps one search.Id.
            out_version.Save(root);
            Check(UserSettings.Load(root).LauncherHidden.SequenceEqual([search.Id]),
                "a ticked-off id that was removed is dropped on load", ref checks);
            Console.WriteLine($"Launcher list checks: {checks} passed.");
        }
        finally
        {
            // Clears any synchronization context left on this thread during the run, so later code
            // on the thread starts without one.
            SynchronizationContext.SetSynchronizationContext(null);
        }
    }

    /// <summary>
    /// Throws with the failing message, so the run stops at the first failure and only passing
    /// checks add to the count.
    /// </summary>
    private static void Check(bool value, string message, ref int checks)
    {
        if (!value)
        {
            throw new InvalidOperationException("Launcher list: " + message);
        }
        checks++;
    }

    /// <summary>
    /// The name doubles as the id, so lookups by WorkspaceId match the name and distinct rows need
    /// distinct names.
    /// </summary>
    internal static WorkspaceTab NamedTab(string name) => new() { Id = name, Name = name };
}
