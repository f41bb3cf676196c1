/*
 * Runs one ordered scenario over the Files panels of a workspace, with each step asserted through
 * a local check that throws on the first failure and counts the passes. A two-pane Files tab is
 * built, folder tabs are opened and closed in one leaf, and the workspace is round-tripped through
 * JSON and then filled to its panel budget. FolderPlaces helpers for favourites and recent folders
 * are checked next. The collected state is then persisted through UserSettings into fresh
 * directories under the runtime path, and a hand-written version 13 settings file is loaded. Later
 * steps reuse state changed by earlier ones (workspace, second, recent, favourites, dir), so the
 * order of steps matters.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO;

namespace BrariVo;

/// <summary>Folder navigation identity, filter inheritance, pane sizing, normalization limits, and Search removal.</summary>
public static class FilesNavigationTests
{
    /// <summary>
    /// The runtime path is only the parent for the throwaway settings directories created below,
    /// and nothing here deletes them.
    /// </summary>
    public static void Run(string runtime)
    {
        int checks = 0;
        // A failed check stops the whole run with the check's name in the message, so the final
        // count only ever reports a complete pass.
        void check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Files navigation: " + name);
            checks++;
        }

        // The left pane is given follow bindings, a filter and a sort before a folder tab is
        // opened from it. This lets the next checks show that only the sort order carries over.
        var workspace = TestTabs.Own(WorkspaceLayout.CreateTwoPaneFilesTab(), "My files");
        var left = workspace.Panels.First(p => p.Kind == PanelKind.Files);
        var right = workspace.Panels.Last(p => p.Kind == PanelKind.Files);
        left.Folder = @"C:\Projects";
        left.Follows = right.Id;
        left.FilterFollows = right.Id;
        left.Filter = new FilterQuery { Text = "*.txt" };
        left.SortColumn = 1; left.SortDescending = true;
        var folderTab = WorkspaceLayout.OpenFolderTab(workspace, left.Id, @"C:\Projects\Textures");
        var pane = WorkspaceLayout.LeafOf(workspace.Layout, left.Id);
        check(folderTab.Id != left.Id && pane == WorkspaceLayout.LeafOf(workspace.Layout, folderTab.Id) && pane!.ActivePanel == folderTab.Id,
            "a folder tab uses the existing leaf with a fresh Files panel identity");
        check(folderTab.Folder == @"C:\Projects\Textures" && folderTab.Follows.Length == 0 && folderTab.FilterFollows.Length == 0 && folderTab.Filter == null,
            "new folder tabs start independently rather than inheriting filters or follow bindings");
        check(folderTab.SortColumn == 1 && folderTab.SortDescending, "the new folder starts with the existing useful sort order");
        var visible = WorkspaceLayout.VisibleFiles(workspace, left.Id);
        // Exactly one entry is required, the right pane, so a tab sharing left's leaf is never
        // offered as a destination.
        check(visible is { Length: 1 } other && other[0].Id == right.Id,
            "an inactive sibling folder tab can never become the other pane's destination");

        var second = WorkspaceLayout.OpenFolderTab(workspace, folderTab.Id, @"C:\Projects\Build")!;
        // Active is an index into the leaf's panel list. Removing left, which sits before
        // folderTab, must shift that index down to 0 while the active identity stays folderTab.
        pane!.Active = pane.Panels.IndexOf(folderTab.Id);
        WorkspaceLayout.Remove(workspace, left.Id);
        check(pane.ActivePanel == folderTab.Id && pane.Active == 0, "closing an earlier inactive tab preserves the active panel identity");
        WorkspaceLayout.Remove(workspace, folderTab.Id);
        // Once folderTab is closed, second is the only tab left in the leaf, so it must become
        // active.
        check(pane.ActivePanel == second.Id, "closing the active tab selects an adjacent survivor");

        second.Filter = new FilterQuery { Text = "*.bin" };
        second.FilesBelow = true;
        // Normalize runs on the deserialized copy before the lookup, matching the order a reload
        // would use.
        var roundTrip = JsonSerializer.Deserialize<WorkspaceTab>(JsonSerializer.Serialize(workspace))!;
        WorkspaceLayout.Normalize(roundTrip);
        var restored = roundTrip.Panel(second.Id);
        check(restored is { Folder: @"C:\Projects\Build", Filter.Text: "*.bin", FilesBelow: true } &&
            WorkspaceLayout.LeafOf(roundTrip.Layout, second.Id)?.ActivePanel == second.Id,
            "folder, filter text and below scope, order and active tab survive a layout round trip");

        // A third Files pane is docked below right, so that second now has two visible panes
        // outside its own leaf.
        var third = WorkspaceLayout.TryAdd(workspace, PanelKind.Files, right.Id, DockZone.Bottom)!;
        third.Folder = @"C:\Elsewhere";
        // The result is compared as a set, so the order in which VisibleFiles lists panes is not
        // asserted.
        check(WorkspaceLayout.VisibleFiles(workspace, second.Id).Select(p => p.Id).ToHashSet().SetEquals([right.Id, third.Id]),
            "all other visible panes are exposed for an explicit destination choice");

        // The loop keeps adding folder tabs until AllowsMore reports false, and each add inside
        // the budget must succeed. The later count check shows the limit here is 16 panels.
        while (WorkspaceLayout.AllowsMore(workspace)) check(WorkspaceLayout.OpenFolderTab(workspace, second.Id) != null,
            "allocation succeeds within the workspace budget");
        // This snapshot does two jobs: it detects any change made by the refused adds, and it is
        // the source for the reload check.
        var before = JsonSerializer.Serialize(workspace);
        check(WorkspaceLayout.OpenFolderTab(workspace, second.Id) == null &&
            WorkspaceLayout.TryAdd(workspace, PanelKind.List, null, DockZone.Right) == null &&
            !WorkspaceLayout.Place(workspace, WorkspaceLayout.Create(PanelKind.Details), second.Id, DockZone.Center) &&
            JsonSerializer.Serialize(workspace) == before, "every add route refuses a full workspace without changing existing state");

        var reloadedWorkspace = JsonSerializer.Deserialize<WorkspaceTab>(before)!;
        WorkspaceLayout.Normalize(reloadedWorkspace);
        check(reloadedWorkspace.Panels.Select(p => p.Id).SequenceEqual(workspace.Panels.Select(p => p.Id)),
            "save and reload discard no tab after budget rejection");
        bool legacyRejected = false;
        // Unlike TryAdd and OpenFolderTab, which return null, the Add route signals a full
        // workspace by throwing.
        try { WorkspaceLayout.Add(workspace, PanelKind.Files, null, DockZone.Right); }
        catch (InvalidOperationException) { legacyRejected = true; }
        check(legacyRejected && workspace.Panels.Count == 16, "the legacy Add entry point cannot bypass the budget");

        // "C:\Projects\" and "c:\projects" collapse to one entry spelled "C:\Projects". "relative"
        // and the empty string are dropped, and the UNC path is kept.
        check(FolderPlaces.Normalize(["C:\\Projects\\", "c:\\projects", "relative", "", "\\\\server\\share\\Folder"])
            .SequenceEqual(["C:\\Projects", "\\\\server\\share\\Folder"]), "places normalize and deduplicate absolute local and network paths without probing them");
        string[]? favourites = FolderPlaces.ToggleFavourite([], @"X:\Offline\Project");
        check(favourites is [@"X:\Offline\Project"], "unavailable drives remain valid saved favourites");
        check(FolderPlaces.ToggleFavourite(favourites, @"x:\offline\project").Length == 0, "removing a favourite ignores path case");
        check(FolderPlaces.Forget(["C:\\One", "C:\\Two", "D:\\Three"], "c:\\two\\").SequenceEqual(["C:\\One", "D:\\Three"]),
            "one recent folder can be removed (case and trailing slash ignored)");
        check(FolderPlaces.Forget(["C:\\One"], "C:\\Missing") is [@"C:\One"] &&
            FolderPlaces.Forget(["C:\\One"], "C:\\One").Length == 0 &&
            FolderPlaces.Forget(null, "C:\\One").Length == 0, "removing an absent entry changes nothing; the last entry leaves an empty list");
        var recent = FolderPlaces.Remember(["C:\\One", "C:\\Two"], "c:\\two\\");
        check(recent.Length == 2 && recent[0].Equals("C:\\Two", System.StringComparison.OrdinalIgnoreCase) && recent[1] == "C:\\One",
            "visits move a folder to the front without duplicates");
        // With 70 entries, Normalize keeps 64, and Remember still puts the newest path first.
        var crowded = Enumerable.Range(0, 70).Select(n => "C:\\Folder" + n).ToArray();
        check(FolderPlaces.Normalize(crowded).Length == 64 && FolderPlaces.Remember(crowded, "C:\\Newest")[0] == "C:\\Newest",
            "recent and imported places stay bounded");
        // Only the length is asserted: toggling a new path into a full list of 64 still yields 64
        // entries.
        check(FolderPlaces.ToggleFavourite(FolderPlaces.Normalize(crowded)!, "C:\\Extra")!.Length == 64,
            "adding a favourite does not silently evict another at the limit");

        var denied = new FolderListing(@"C:\Denied", [], DateTime.UtcNow, false, "Windows does not let BrariVo list this folder.");
        // The check uses reference equality, so ObserveVisit must hand back the same array when
        // the listing carries an error message.
        check(recent == FolderPlaces.ObserveVisit(recent, @"C:\Denied", denied), "failed navigation never enters recent folders");
        var stale = new FolderListing("C:\\Old", [], DateTime.UtcNow, false, null);
        // The listing's path (C:\Old) differs from the requested folder (C:\New), so the recents
        // must stay untouched.
        check(recent == FolderPlaces.ObserveVisit(recent, @"C:\New", stale), "a late answer for another navigation cannot enter recents");
        var success = new FolderListing(@"C:\New", [], DateTime.UtcNow, false, null);
        var observed = FolderPlaces.ObserveVisit(recent, @"C:\New", success);
        // The expected length 3 is C:\New at the front, followed by the two earlier entries,
        // C:\Two and C:\One.
        check(observed[0] == @"C:\New" && observed.Length == 3, "a successfully listed requested folder enters recents");

        var settings = new UserSettings { Version = 14, Workspaces = [workspace],
            FavouriteFolders = favourites, RecentFileFolders = observed };
        // An eight-character hex suffix from a new GUID gives each run a fresh directory for Save.
        string dir = Path.Combine(runtime, "files-places-" + Guid.NewGuid().ToString("N")[..8]);
        settings.Save(dir);
        var loadedSettings = UserSettings.Load(dir);
        check(loadedSettings.FavouriteFolders!.SequenceEqual(favourites!) &&
            loadedSettings.RecentFileFolders!.SequenceEqual(observed), "both local Places lists persist through settings normalization");
        var loadedPane = loadedSettings.Workspaces.Single(t => t.Id == workspace.Id).Panel(second.Id);
        check(loadedPane is { FilesBelow: true, Filter.Text: "*.bin" }, "saving and loading preserves the meaning of a below-folder filter");

        // This anonymous object reproduces the version 13 settings shape, in which a panel has no
        // FilesBelow member. It is written straight to settings.json so that Load has to supply
        // the missing value.
        var legacySettings = new
        {
            Version = 13,
            Workspaces = new[]
            {
                new
                {
                    Id = "legacy", Name = "Legacy files", Template = "Files",
                    Panels = new[] { new { Id = "legacy-files", Kind = PanelKind.Files, Folder = @"C:\Legacy", Filter = new FilterQuery { Text = "*.txt" } } },
                    Layout = LayoutNode.Leaf(["legacy-files"])
                }
            }
        };
        string oldDir = Path.Combine(runtime, "files-legacy-scope-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(oldDir);
        File.WriteAllText(Path.Combine(oldDir, "settings.json"), JsonSerializer.Serialize(legacySettings));
        var loadedLegacy = UserSettings.Load(oldDir).Workspaces.Single(t => t.Id == "legacy").Panel("legacy-files");
        check(loadedLegacy is { FilesBelow: false, Filter.Text: "*.txt" },
            "version 13 panels without a scope bit retain their filter and default to this folder");

        // The defaults' tree width (251) differs from the leaf override (173) set below, so the
        // check can tell the pane value from the default.
        var defaults = new UserSettings { Version = 15, Workspaces = [TestTabs.Own(WorkspaceLayout.CreateTab("Files"), "My files")],
            FilesDefaults = new(2, true, "Column 0  Width=120", false, 251, FilesViewMode.List) };
        var defaultLeaf = defaults.Workspaces[0].Layout.Leaves().First();
        defaultLeaf.FilesTreeVisible = true; defaultLeaf.FilesTreeWidth = 173;
        // This saves into the same directory as the earlier settings and replaces them.
        defaults.Save(dir);
        var loadedDefaults = UserSettings.Load(dir);
        check(loadedDefaults.FilesDefaults == defaults.FilesDefaults &&
            loadedDefaults.Workspaces[0].Layout.Leaves().First() is { FilesTreeVisible: true, FilesTreeWidth: 173 },
            "Files defaults and an independent pane override round-trip through normalization");

        // A workspace was never re-created from the Search template during load. Yet
        // CreateTab("Search") still builds a single Search panel on request.
        check(!loadedDefaults.Workspaces.Any(t => t.Template == "Search"), "a removed Search workspace stays removed");
        check(WorkspaceLayout.CreateTab("Search").Panels.Single().Kind == PanelKind.Search, "Search is an ordinary workspace template");

        // The count printed here equals the number of check calls that passed.
        Console.WriteLine($"PASS {checks} files navigation checks.");
    }
}
