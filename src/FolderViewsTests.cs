using System.Text.Json;

namespace BrariVo;

/// <summary>
/// What a pane's view is worth in a folder: the view a folder is remembered with, and whether a
/// change in a pane is that folder's or the pane's.
///
/// The store is plain data and runs without a window, as the other tests do. Settings files for
/// the migration checks are written under <c>runtime</c>.
/// </summary>
public static class FolderViewsTests
{
    /// <summary>
    /// Runs every check in order on shared state: each step depends on the store, pane and Seen
    /// left by the steps before it, so reordering or removing a step changes what later checks see.
    /// </summary>
    public static void Run(string runtime)
    {
        var checks = 0;

        // Throws on the first failed check, naming it, so the run stops there; the count only
        // covers checks that passed and is printed at the end.
        void Require(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Folder views: " + name);
            checks++;
        }
        // The store a pane syncs against, and helpers that sync it with remembering on.
        var store = new List<FolderViewEntry>();
        var panel = WorkspaceLayout.Create(PanelKind.Files);
        panel.FilesLocation = FilesLocation.ForFolder(@"C:\Photos");
        panel.FilesViewInitialized = true;
        panel.ItemViewStep = 0;
        panel.SortColumn = 0;
        panel.SortDescending = false;
        var folder = FolderView.Of(panel);
        var seen = new FolderViews.Seen();
        // Sync returns whether anything changed, which the checks use to tell a remembered change
        // from a plain look.
        bool Sync(bool enabled = true) => FolderViews.Sync(panel, seen, store, enabled);
        void Go(string folder)
        {
            // An empty folder string stands for This PC, so Go(string.Empty) moves the pane there
            // rather than to a folder.
            panel.FilesLocation = folder.Length == 0 ? FilesLocation.ThisPC : FilesLocation.ForFolder(folder);
            Sync();
        }

        // The first look at a pane changes nothing, wherever the pane comes from.
        Require(!Sync() && store.Count == 0 && panel.FilesBaseView == null, "the first look at a pane changes nothing");
        // A change in the folder is the folder's own; the pane keeps its own separately.
        panel.ItemViewStep = 5;
        panel.SortColumn = 2;
        panel.SortDescending = true;
        Require(Sync()
            && FolderViews.Find(store, @"C:\Photos") is { Step: 5, Sort: 2, Descending: true },
            "changing the view in a folder remembers it for that folder");
        // After the first change the pane's starting view is kept as its own, so folders that were
        // never changed can still show it.
        Require(panel.FilesBaseView == folder, "the pane's own view is kept for folders never changed");
        Go(@"C:\Documents");
        Require(FolderView.Of(panel) == folder && panel.FilesBaseView == null,
            "a folder never changed shows the pane's own view, not the last folder's");
        // A change in one folder does not carry into another, and a change back brings the
        // folder's own view back rather than its last one.
        panel.SortColumn = 1;
        panel.SortDescending = true;
        Sync();
        Go(@"C:\Downloads");
        Require(FolderView.Of(panel) == folder, "a change in one folder does not carry into another unchanged folder");
        // Lower case and a trailing backslash on purpose: the lookup must treat this as the same
        // folder as C:\Photos.
        Go(@"c:\photos\");
        Require(FolderView.Of(panel) is { Step: 5, Sort: 2, Descending: true },
            "returning brings the folder's view back (case and trailing slash ignored)");
        Go(@"C:\Documents");
        Require(FolderView.Of(panel) is { Step: 0, Sort: 1, Descending: true }, "each folder keeps its own view");
        // Changing one folder's view again replaces the entry and moves it to the front.
        Go(@"C:\Photos");
        panel.ItemViewStep = 3;
        Sync();
        Require(FolderViews.Find(store, @"C:\Photos") is { Step: 3 }
            && store[0].Folder.Equals(@"C:\Photos", StringComparison.OrdinalIgnoreCase),
            "a later change replaces the folder's view and moves it first");
        // Search results and This PC are places of their own: never remembered, and no change in
        // them disturbs a folder.
        Go(string.Empty);
        Require(FolderView.Of(panel) == folder, "This PC is a place of its own");
        panel.FilesLocation = FilesLocation.ForQuery(new SearchDefinition(
            string.Empty, null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true));
        Sync();
        panel.SortColumn = 3;
        Sync();
        Require(FolderViews.Key(panel.FilesLocation) == null && store.All(e => e.Sort != 3),
            "search results are not remembered");
        Go(@"C:\Elsewhere");
        Require(FolderView.Of(panel) == folder, "leaving search results restores the pane's own view in an unchanged folder");
        // Only a column width changes here; the step, sort and direction stay as they were, so
        // Sync must report no change.
        panel.FilesColumns = "Column 0 Width=200";
        Require(!Sync() && FolderViews.Find(store, @"C:\Elsewhere") == null,
            "changing a column width does not change the folder's view");
        // The remembered state never changes a pane and is never asked for when remembering is off.
        var active = FolderView.Of(panel);
        panel.FilesLocation = FilesLocation.ForFolder(@"C:\Photos");
        // With remembering off the pane is moved to a folder that has a stored view, and the view
        // must stay as it is.
        FolderViews.Sync(panel, seen, store, false);
        Require(FolderView.Of(panel) == active, "off, a remembered folder does not change the view");
        var count = store.Count;
        panel.SortColumn = 0;
        FolderViews.Sync(panel, seen, store, false);
        Require(store.Count == count && FolderViews.Find(store, @"C:\Photos") is { Step: 3 }, "off, changes are not remembered");
        // A new pane's default view is a setting's, not a change the user made: the first sync of a
        // pane whose view is not there yet records nothing, and a later change is a change.
        var fresh = WorkspaceLayout.Create(PanelKind.Files);
        fresh.FilesLocation = FilesLocation.ThisPC;
        // The view is not initialized yet, so the first Sync only takes note of the default view.
        // Once initialized, the sort change is compared against that noted view.
        fresh.FilesViewInitialized = false;
        var freshSeen = new FolderViews.Seen();
        var before = store.Count;
        FolderViews.Sync(fresh, freshSeen, store, true);
        fresh.FilesViewInitialized = true;
        fresh.SortColumn = 2;
        fresh.SortDescending = true;
        FolderViews.Sync(fresh, freshSeen, store, true);
        // Nothing is stored, even for the This PC key, because the first sync noted the view and
        // This PC is never remembered. The sort change stays on the pane and no base view is set.
        Require(store.Count == before && FolderViews.Find(store, "::this-pc") == null
            && fresh is { SortColumn: 2, FilesBaseView: null },
            "a new pane's default view is not remembered as a change");
        // Columns loaded into the table take the pane's own sort, whatever sort the view recorded.
        var loaded = "RefScale=17\nColumn 0  Width=240 Sort=0v\nColumn 1  Width=110\nColumn 2  Width=126\nColumn 3  Width=64";
        // Sort=0^ is expected on column 2 and the old Sort=0v must be gone: the pane's sort
        // replaces the recorded one. A column of -1 leaves the text exactly as loaded.
        var stamped = FilesViewDefaults.WithSort(loaded, 2, true);
        Require(stamped.Contains("Column 2  Width=126 Sort=0^") && !stamped.Contains("Sort=0v")
                && FilesViewDefaults.ValidColumns(stamped, 8) && FilesViewDefaults.WithSort(loaded, -1, false) == loaded,
            "columns loaded into the table take the pane's own sort");
        // The list is bounded, newest first, and one folder has one entry at any time.
        var many = new List<FolderViewEntry>();
        // 350 distinct folders against a cap of 300: the newest, f349, is first and the 50 oldest,
        // including f0, are dropped.
        for (var i = 0; i < 350; i++)
            FolderViews.Remember(many, $@"D:\f{i}", new FolderView(3, 1, false));
        Require(many.Count == 300 && many[0].Folder == @"D:\f349"
            && FolderViews.Find(many, @"D:\f0") == null, "the list is bounded, newest first");
        // Of five inputs only the first survives. The second duplicates it ignoring case, then
        // come an empty folder, a null and a 2000-character path. Step 9 and sort 99 are out of
        // range and come back as 0 and -1.
        var cleaned = FolderViews.Normalize([
            new FolderViewEntry { Folder = @"E:\a", Step = 9, Sort = 99 },
            new FolderViewEntry { Folder = @"e:\A", Step = 4 },
            new FolderViewEntry { Folder = string.Empty },
            null,
            new FolderViewEntry { Folder = new string('x', 2000) },
        ]);
        Require(cleaned.Count == 1 && cleaned[0] is { Step: 0, Sort: -1 }, "duplicates, empty, oversized and invalid entries are cleaned");

        // Through the real startup migration every saved settings file goes through. Version 21 is
        // the schema in force just before folder views.
        var file = "folder-views-" + Guid.NewGuid().ToString("N")[..8];
        var dir = Path.Combine(runtime, file);
        Directory.CreateDirectory(dir);
        var t = TestTabs.Own(WorkspaceLayout.CreateTab("Files"), "My files");
        var files = t.Panels.First(p => p.Kind == PanelKind.Files);
        files.Folder = @"C:\Work";
        files.ItemViewStep = 4;
        files.SortColumn = 2;
        files.SortDescending = true;
        var document = new UserSettings { Version = 21, Workspaces = [t], FirstRunVersion = 1 };
        using (var saved = JsonDocument.Parse(JsonSerializer.Serialize(document)))
        {
            // Both folder-view properties are removed so the file looks like version 21 settings,
            // written before they existed.
            var values = saved.RootElement.EnumerateObject()
                .Where(p => p.Name is not (nameof(UserSettings.RememberFolderViews) or nameof(UserSettings.FolderViews)))
                .ToDictionary(p => p.Name, p => p.Value.Clone());
            File.WriteAllText(Path.Combine(dir, "settings.json"), JsonSerializer.Serialize(values));
        }
        var migrated = UserSettings.Load(dir);
        var migratedPanel = migrated.Workspaces.Single(w => w.Id == t.Id).Panels.First(p => p.Kind == PanelKind.Files);
        // Loading runs the migration up to version 30: the setting comes out on and the list
        // empty.
        Require(migrated.Version == 30 && migrated.RememberFolderViews
                && migrated.FolderViews.Count == 0, "version 21 settings migrate with the setting on and nothing remembered");
        Require(FolderView.Of(migratedPanel) is { Step: 4, Sort: 2, Descending: true } && migratedPanel.FilesBaseView == null,
            "a pane's existing view survives migration unchanged");
        // The remembered folders and each pane's own view survive a restart, and a capture takes
        // its own copy rather than the live list.
        migrated.FolderViews = many.Take(3).ToList();
        migratedPanel.FilesBaseView = folder;
        migrated.Save(dir);
        var second = UserSettings.Load(dir);
        var migratedAgain = second.Workspaces.Single(w => w.Id == t.Id).Panels.First(p => p.Kind == PanelKind.Files);
        Require(second.FolderViews.Count == 3 && migratedAgain.FilesBaseView == folder,
            "remembered folders and a pane's own view survive a restart");
        // The copy must own its entries: a change through the capture must not reach the live
        // settings, still at step 3.
        var capture = second.Copy();
        capture.FolderViews[0].Step = 6;
        Require(second.FolderViews[0].Step == 3, "the settings writer's capture owns the remembered folders");
        // Opening a folder tab from the pane must hand the pane's own view on to the new tab.
        var opened = WorkspaceLayout.OpenFolderTab(second.Workspaces[0], migratedAgain.Id, @"C:\Other");
        Require(opened?.FilesBaseView == folder, "a new folder tab carries the pane's own view");

        // Forget: one folder's remembered view goes, nothing else changes, and the current folder
        // stops being remembered until its view changes again.
        var memory = new List<FolderViewEntry>();
        var pane = WorkspaceLayout.Create(PanelKind.Files);
        var paneSeen = new FolderViews.Seen();
        pane.FilesLocation = FilesLocation.ForFolder(@"C:\A");
        pane.FilesViewInitialized = true;
        pane.ItemViewStep = 0;
        pane.SortColumn = 0;
        pane.SortDescending = false;
        var paneView = FolderView.Of(pane);
        FolderViews.Sync(pane, paneSeen, memory, true);
        // Before any change the folder has no entry, so ForgetCurrent has nothing to remove and
        // returns false.
        Require(!FolderViews.Has(memory, FolderViews.Key(pane.FilesLocation))
                && !FolderViews.ForgetCurrent(pane, paneSeen, memory), "forget is not offered, and does nothing, when the folder has no remembered view");
        pane.ItemViewStep = 5;
        FolderViews.Sync(pane, paneSeen, memory, true);
        pane.FilesLocation = FilesLocation.ForFolder(@"C:\B");
        FolderViews.Sync(pane, paneSeen, memory, true);
        // The sort change happens after the move to C:\B, so it is stored for C:\B; C:\A keeps
        // step 5.
        pane.SortColumn = 2;
        FolderViews.Sync(pane, paneSeen, memory, true);
        Require(memory.Count == 2 && FolderViews.Has(memory, FolderViews.Key(pane.FilesLocation)), "two folders are remembered");
        Require(FolderViews.ForgetCurrent(pane, paneSeen, memory), "the current folder's view can be forgotten");
        Require(memory.Count == 1 && FolderViews.Find(memory, @"C:\A") is { Step: 5 }
                && FolderViews.Find(memory, @"C:\B") == null, "only that folder is forgotten; the other keeps its view");
        Require(FolderView.Of(pane) == paneView && pane.FilesBaseView == null, "the pane shows its own view again");
        // After forgetting, the pane's own view is shown again. Sync must see this as the state it
        // already knew, not as a change to store for C:\B.
        Require(!FolderViews.Sync(pane, paneSeen, memory, true) && memory.Count == 1,
            "forgetting is not mistaken for a new change");
        pane.FilesLocation = FilesLocation.ForFolder(@"c:\a\");
        FolderViews.Sync(pane, paneSeen, memory, true);
        Require(FolderView.Of(pane) is { Step: 5 }, "the other folder's view still comes back");
        // Forget returns whether an entry was removed, so a second call on the empty list returns
        // false.
        Require(FolderViews.Forget(memory, @"C:\A") && memory.Count == 0 && !FolderViews.Forget(memory, @"C:\A"),
            "forgetting the last one empties the list, and a second forget finds nothing");

        Console.WriteLine($"PASS {checks} folder view checks.");
    }
}
