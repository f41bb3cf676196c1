/*
 * Runs the saved-search favourite model through one long scenario and throws on the first failed
 * check. At the end it prints how many checks passed. A single FavouriteLibrary is changed in
 * sequence, so later checks depend on the entries and revisions that earlier steps leave behind.
 * FilesLocation values act as per-tab state, and each one is compared against the shared library
 * to test private drafts, conflicts, missing entries and paging. The run then puts locations into
 * workspace panels. It writes a hand-stripped v17 settings file, loads it to test migration, and
 * finally saves and reloads settings to test restart and copy behaviour.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariVo;

public static class SavedSearchModelTests
{
    public static void Run(string runtime)
    {
        // Incremented by the local Assert after each passing check and reported at the end.
        int checks = 0;
        string root = Path.Combine(runtime, "saved-search-model");
        string path = Path.Combine(root, "Project"), moved = Path.Combine(root, "Renamed");
        // Creates the Project folder on disk, so the directory shortcut and the saved-search scope
        // name a real path.
        Directory.CreateDirectory(path);
        FavouriteLibrary favourites = new();
        string group = favourites.AddGroup("root", "Project work");
        string shortcut = favourites.Add(group, path, true);
        // PNG files under the Project folder from the past seven days, sorted by modified time
        // with the final flag set. It is normalized once so that later equality checks compare
        // like with like.
        SearchDefinition draft = new SearchDefinition("*.png", path, true, SearchKind.Files, SearchDateMode.Past7Days,
            null, null, SearchSort.Modified, true).Normalize();
        // Saving the identical definition twice leaves the group with the shortcut plus two
        // searches, which is why the child count is 3.
        string first = favourites.AddSearch(group, "Recent pictures", draft);
        string separate = favourites.AddSearch(group, "Another view", draft);
        Assert(first != separate && favourites.Children(group).Length == 3,
            "Save as creates a separate identity for identical definitions");
        var entry = favourites.Find(first);
        // A new search starts at revision 1, and later SaveSearch calls pass that number as the
        // revision they expect to find.
        Assert(entry is { Kind: FavouriteKind.SavedSearch, Path: "", Directory: false, DefinitionRevision: 1 },
            "saved query is never a file shortcut");
        Assert(!favourites.Relink(first, path, true) && !favourites.Contains(""),
            "query cannot be relinked or treated as an empty file target");

        FilesLocation baseline = FilesLocation.ForSavedSearch(favourites.Find(first));
        // The tab gets an edited query and a page offset of 300; the next assert checks that
        // neither the baseline nor the library changed.
        FilesLocation tab = baseline.WithDraft(draft with { Query = "*.jpg" }).WithOffset(300);
        Assert(tab.IsDirty && baseline.Query == draft && favourites.Find(first).Search == draft,
            "tab edits stay private");
        // "C:" has no root directory; the draft must keep it after Normalize while its
        // BaseDefinition stays equal to the saved draft.
        FilesLocation incomplete = baseline.Edit(draft with { Folder = "C:" }).Normalize();
        Assert(incomplete.IsQuery && incomplete.IsDirty
            && incomplete.Query.Folder == "C:" && incomplete.BaseDefinition == draft,
            "incomplete folder drafts remain private and survive normalization without broadening the saved scope");
        // SaveSearch compares the expected revision with the stored one. Passing 1 matches, so the
        // save succeeds and the revision becomes 2; passing 1 again on the next call is stale and
        // yields Conflict.
        Assert(favourites.SaveSearch(first, 1, tab.Query) == FavouriteSaveResult.Saved
            && favourites.Find(first).DefinitionRevision == 2, "explicit Save changes the shared definition");
        Assert(favourites.SaveSearch(first, 1, draft) == FavouriteSaveResult.Conflict,
            "stale editor cannot overwrite another Save");
        // A non-rooted folder is rejected as Invalid; the following check confirms the stored
        // definition is still the revision-2 one.
        Assert(favourites.SaveSearch(first, 2, new SearchDefinition("", "relative", true, SearchKind.Both,
            SearchDateMode.Any, null, null, SearchSort.Modified, true)) == FavouriteSaveResult.Invalid,
            "invalid scope cannot be saved");
        Assert(favourites.Find(first).Search == tab.Query, "failed Save leaves definition intact");

        // This draft is based on revision 1 while the library holds revision 2. Because it is
        // dirty, Reconcile keeps its query and IsConflict reports the mismatch.
        FilesLocation other = baseline.Edit(draft with { Query = "*.tga" });
        Assert(other.Reconcile(favourites).Query == other.Query && other.IsConflict(favourites),
            "external updates preserve a dirty draft and report conflict");
        // A clean tab at offset 300 adopts revision 2 and drops back to offset 0.
        FilesLocation adopted = baseline.WithOffset(300).Reconcile(favourites);
        Assert(adopted.Query == tab.Query && adopted.BaseRevision == 2 && adopted.Offset == 0 && !adopted.IsDirty,
            "clean tabs adopt a changed definition and restart paging");
        favourites.Rename(first, "Photographs");
        favourites.Move(first, "root", null);
        // Rename and Move change only metadata, so revision 2 and offset 300 survive Reconcile.
        FilesLocation metadataChanged = adopted.WithOffset(300).Reconcile(favourites);
        Assert(metadataChanged is not null && metadataChanged.Name == "Photographs"
            && metadataChanged.ParentGroupId == "root" && metadataChanged.Offset == 300
            && metadataChanged.BaseRevision == 2,
            "rename and group moves preserve the query revision and page");

        FilesLocation draftOnly = adopted.Edit(draft with { Query = "*.bmp" });
        favourites.Remove(first);
        // After removal, Reconcile keeps the draft's query and IsMissing becomes true.
        Assert(draftOnly.Reconcile(favourites).Query == draftOnly.Query && draftOnly.IsMissing(favourites),
            "removed favourite leaves an open draft usable");
        // The revision 2 passed here matches the last stored revision, yet the result is still
        // Missing.
        Assert(favourites.SaveSearch(first, 2, draft) == FavouriteSaveResult.Missing
            && favourites.Find(first) is null,
            "Save cannot resurrect a removed favourite");
        string recovered = favourites.AddSearch(group, "Recovered", draftOnly.Query);
        Assert(recovered != first, "recovery through Save as creates a new entry");

        // A dirty draft over the second search, captured before the path rewrite.
        FilesLocation otherBefore = FilesLocation.ForSavedSearch(favourites.Find(separate))
            .Edit(draft with { Query = "*.exr" });
        // Rewrite takes (old, new) path pairs and updates both the shortcut path and the search
        // folder.
        Assert(favourites.Rewrite([(path, moved)]), "completed file move rewrites the saved query scope");
        // The tab-side Rewrite moves both the draft and its base. Since the base again equals the
        // library definition, the tab stays dirty but is not in conflict.
        FilesLocation otherAfter = otherBefore.Rewrite([(path, moved)], favourites)!;
        Assert(favourites.Find(shortcut)!.Path == moved && favourites.Find(separate)!.Search.Folder == moved
            && otherAfter.Query.Folder == moved && otherAfter.BaseDefinition.Folder == moved
            && otherAfter.IsDirty && !otherAfter.IsConflict(favourites),
            "shortcut, saved scope and local draft follow a move together");
        // Applying the reversed pair acts as an undo of the move.
        favourites.Rewrite([(moved, path)]);
        FilesLocation restored = otherAfter.Rewrite([(moved, path)], favourites)!;
        Assert(restored.Query.Folder == path
            && favourites.Find(separate)!.Search.Folder == path
            && !restored.IsConflict(favourites),
            "Undo restores scopes without discarding draft changes");
        // Removing the group returns true and moves its searches to root; both searches have empty
        // Path values and must still stay distinct.
        Assert(favourites.Remove(group)
            && favourites.Find(separate)?.Parent == "root"
            && favourites.Find(recovered)?.Parent == "root",
            "ungroup preserves different saved searches with empty paths");

        WorkspaceTab windowTab = WorkspaceLayout.CreateTab("Files");
        PanelState files = windowTab.Panels.First(static p => p.Kind == PanelKind.Files);
        // The offset of 300 set here is what the restart check after reload expects to see.
        files.FilesLocation = restored.WithOffset(300);
        // For a query location, the legacy Folder and FavouriteGroupId accessors read as empty.
        Assert(files.Folder == "" && files.FavouriteGroupId == "",
            "query compatibility accessors cannot become filesystem destinations");
        // Opens a copy of the Files panel in a new tab; editing the copy must leave the original
        // panel's query unchanged.
        PanelState copied = WorkspaceLayout.OpenFolderTab(windowTab, files.Id, null)!;
        copied.FilesLocation = copied.FilesLocation.Edit(draft with { Query = "*.txt" });
        Assert(files.FilesLocation.Query == restored.Query
            && copied.FilesLocation.Query != files.FilesLocation.Query,
            "middle-click copies a definition into independent tab state");
        PanelState independent = files.Copy();
        independent.FilesLocation = independent.FilesLocation.Edit(draft with { Query = "*.mov" });
        Assert(files.FilesLocation.Query != independent.FilesLocation.Query,
            "PanelState.Copy cannot share mutable draft state");
        WorkspaceTab closable = WorkspaceLayout.CreateTab("Files");
        PanelState closableFiles = closable.Panels.First(static p => p.Kind == PanelKind.Files);
        // Closing the folder leaves a placeholder panel. Assigning it a saved-search location
        // before RestoreFolder checks that restore keeps that location.
        ClosedFolderPanel closed = WorkspaceLayout.CloseFolder(closable, closableFiles.Id)!;
        PanelState closedPlaceholder = closable.Panel(closed.PlaceholderId)!;
        closedPlaceholder.FilesLocation = baseline;
        Assert(WorkspaceLayout.RestoreFolder(closable, closed, closedPlaceholder.Id) is not null
            && closable.Panel(closedPlaceholder.Id)?.FilesLocation == baseline,
            "reopening a closed folder cannot replace a placeholder already used for a saved query");
        // Edits a library copy at its current revision; the original library must keep its own
        // definition.
        FavouriteLibrary changedByDialog = favourites.Copy();
        changedByDialog.SaveSearch(separate, changedByDialog.Find(separate)!.DefinitionRevision, draft with
        {
            Query = "*.zip",
        });
        Assert(changedByDialog.Find(separate)!.Search != favourites.Find(separate)!.Search,
            "settings snapshots keep independent saved definitions");

        // A separate library used only to build legacy v17 settings.
        FavouriteLibrary catalogue = new();
        string catalogueGroup = catalogue.AddGroup("root", "Keep me");
        string legacyShortcut = catalogue.Add(catalogueGroup, path, true);
        WorkspaceTab own = TestTabs.Own(WorkspaceLayout.CreateTab("Files"), "My files");
        own.Panels[0].FavouriteGroupId = catalogueGroup;
        UserSettings current = new() { Version = 17, Favourites = catalogue, Workspaces = [own] };
        WorkspaceTab windowOwn = WorkspaceLayout.CreateTab("Files");
        windowOwn.Panels[0].Folder = path;
        // The same tab object is listed both in the window's Workspaces and in its Copies.
        current.Windows = [new WorkspaceWindowRecord { Workspaces = [windowOwn], Copies = [windowOwn.Id] }];
        JsonNode json = JsonSerializer.SerializeToNode(current)!;
        // Strips Kind, Search and DefinitionRevision from each favourite, so kinds must be
        // inferred from the v17 path shape.
        foreach (JsonNode legacy in json["Favourites"]!["Entries"]!.AsArray())
        {
            legacy!.AsObject().Remove("Kind");
            legacy.AsObject().Remove("Search");
            legacy.AsObject().Remove("DefinitionRevision");
        }
        // Removes FilesLocation from every panel, top-level and per window, so Load has to derive
        // locations from FavouriteGroupId and Folder.
        foreach (JsonNode workspace in json["Workspaces"]!.AsArray()
            .Concat(json["Windows"]!.AsArray().SelectMany(static w => w!["Workspaces"]!.AsArray())))
            foreach (JsonNode panel in workspace!["Panels"]!.AsArray())
                panel!.AsObject().Remove("FilesLocation");
        File.WriteAllText(Path.Combine(root, "settings.json"), json.ToJsonString());
        // Load reads settings.json from root and migrates it; the migrated Version is expected to
        // be 30.
        UserSettings migrated = UserSettings.Load(root);
        Assert(migrated.Version == 30
            && migrated.Favourites.Entries.Select(e => e.Id).SequenceEqual([catalogueGroup, legacyShortcut]),
            "v17 migration preserves entry order and identities");
        Assert(migrated.Favourites.Find(catalogueGroup)!.Group && migrated.Favourites.Find(legacyShortcut)!.Shortcut,
            "v17 path shape migrates to explicit favourite kinds");
        // A group id must migrate to ForGroup and a plain folder to ForFolder.
        Assert(migrated.Workspaces[0].Panels[0].FilesLocation == FilesLocation.ForGroup(catalogueGroup)
            && migrated.Windows[0].Workspaces[0].Panels[0].FilesLocation == FilesLocation.ForFolder(path),
            "catalogue and independent window locations migrate");

        // Reuses the migrated settings with the test library and with windowTab, whose Files panel
        // holds the restored draft at offset 300.
        migrated.Favourites = favourites;
        migrated.Workspaces = [windowTab];
        // The window panel gets a clean reference to the second search.
        migrated.Windows[0].Workspaces[0].Panels[0].FilesLocation = FilesLocation.ForSavedSearch(favourites.Find(separate)!);
        migrated.Save(root);
        UserSettings reloaded = UserSettings.Load(root);
        var edited = reloaded.Workspaces[0].Panels[0].FilesLocation;
        Assert(edited is { Offset: 300, IsDirty: true }
            && edited.Query == restored.Query,
            "restart preserves the effective local draft and its page");
        Assert(reloaded.Windows[0].Workspaces[0].Panels[0].FilesLocation!.Query == favourites.Find(separate)!.Search,
            "independent window restores its own query state");
        // Replacing a location in the copy must leave the reloaded settings' draft unchanged.
        UserSettings copiedSettings = reloaded.Copy();
        copiedSettings.Workspaces[0].Panels[0].FilesLocation = FilesLocation.ForQuery(new SearchDefinition(
            "*.wav", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true));
        Assert(reloaded.Workspaces[0].Panels[0].FilesLocation.Query == restored.Query,
            "settings copy owns each window draft");
        Console.WriteLine($"Saved search model tests: {checks} checks passed.");

        // Throws InvalidOperationException with a fixed prefix on failure; otherwise counts the
        // check.
        void Assert(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException("Saved search model: " + message);
            checks++;
        }
    }
}
