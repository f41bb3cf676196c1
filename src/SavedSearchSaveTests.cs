/*
 * Runs the Save dialog model, SavedSearchSaveDraft, through many scenarios. Each draft captures a
 * definition, a name, a group and an optional open tab when it is constructed, and later writes
 * into a shared FavouriteLibrary. Most scenarios change the library between capture and Save, then
 * check that Save returns Conflict, Missing, Ambiguous or Invalid instead of silently overwriting
 * or duplicating entries. When Save refuses, the dialog's explicit follow-up actions resolve the
 * outcome. Replacement targets are saved searches in the same group whose names match after
 * trimming and ignoring case. The library is shared by all scenarios, so revisions and entries
 * build up from step to step.
 */
using System.Text.Json;

namespace BrariVo;

public static class SavedSearchSaveTests
{
    public static void Run(string runtime)
    {
        // The runtime folder is discarded; every check here uses in-memory libraries and an
        // in-process JSON round trip.
        _ = runtime;
        int checks = 0;
        FavouriteLibrary favourites = new();
        string group = favourites.AddGroup("root", "Project");
        string other = favourites.AddGroup("root", "Elsewhere");
        SearchDefinition baseline = new("*.rar", null, true, SearchKind.Both, SearchDateMode.Any,
            null, null, SearchSort.Modified, true);
        // Differs in query, sort and direction, so a replacement can be seen to store the initial
        // sort as well as the query.
        SearchDefinition edited = baseline with { Query = "*.zip", Sort = SearchSort.Name, Descending = false };

        FavouriteEntry? created = null;
        // With no open tab and no existing "Archives" search there are no candidates, so Save
        // creates the entry.
        SavedSearchSaveDraft creating = new(favourites, baseline, "Archives", group, null);
        Assert(creating.Candidates.Length == 0 && creating.Save(favourites, out created) == FavouriteSaveResult.Saved
            && created is not null, "a new name creates a saved search through the shared owner");
        // Single requires exactly one match; the recorded position lets the replacement check
        // confirm that order is kept.
        string id = favourites.SearchesNamed(group, "Archives").Single().Id;
        int position = Array.FindIndex(favourites.Entries, e => e.Id == id);
        FilesLocation tab = FilesLocation.ForSavedSearch(favourites.Find(id)!);

        // "  arCHives  " matches "Archives" after trimming and case folding, and the tab supplies
        // revision 1 as the expected baseline.
        SavedSearchSaveDraft replacing = new(favourites, edited, "  arCHives  ", group, tab);
        Assert(replacing.Target?.Id == id && replacing.Save(favourites, out created) == FavouriteSaveResult.Saved,
            "trimmed case-insensitive same-name Save replaces the captured search");
        Assert(created is { DefinitionRevision: 2 } && created.Id == id && created.Search == edited
            && Array.FindIndex(favourites.Entries, e => e.Id == id) == position,
            "replacement preserves identity, ordering and stores query plus initial sort");
        // The tab is still clean at revision 1, so Reconcile adopts the revision-2 replacement.
        Assert(!tab.Reconcile(favourites).IsDirty && tab.Reconcile(favourites).Query == edited,
            "a clean open reference adopts the replacement");
        FilesLocation dirtyTab = tab.Edit(baseline with { Query = "*.7z" });
        Assert(dirtyTab.Reconcile(favourites).Query == dirtyTab.Query && dirtyTab.IsConflict(favourites),
            "another window's private draft survives with a conflict");

        // A different name creates a new entry even though the rules are equal.
        SavedSearchSaveDraft different = new(favourites, edited, "Different", group, FilesLocation.ForSavedSearch(created));
        Assert(different.Save(favourites, out FavouriteEntry? independent) == FavouriteSaveResult.Saved
            && independent!.Id != id, "a different name creates an independent copy even for equal rules");
        SavedSearchSaveDraft otherGroup = new(favourites, baseline, "Archives", other, null);
        Assert(otherGroup.Save(favourites, out FavouriteEntry? inOther) == FavouriteSaveResult.Saved
            && inOther!.Id != id, "the same name in another group creates an independent search");

        // The draft captures the entry at revision 2. The direct SaveSearch that follows moves it
        // past that revision with "*.tar", so the draft's Save finds a stale revision and returns
        // Conflict.
        SavedSearchSaveDraft race = new(favourites, baseline, "Archives", group, null);
        favourites.SaveSearch(id, 2, baseline with { Query = "*.tar" });
        Assert(race.Save(favourites, out _) == FavouriteSaveResult.Conflict
            && favourites.Find(id)!.Search.Query == "*.tar",
            "a definition changed while the dialog is open cannot be silently replaced");
        // NewerTarget exposes the current entry for review, and Replace then writes the captured
        // definition onto that same id.
        Assert(race.NewerTarget(favourites)!.Search.Query == "*.tar" && race.CanReplace(favourites),
            "Reload can use the newer exact target while keeping an explicit replacement choice");
        Assert(race.Replace(favourites, out created) == FavouriteSaveResult.Saved && created!.Id == id
            && created.Search == baseline, "explicit Replace newer version replaces the currently reviewed identity");

        // The dirty tab's baseline is revision 1, well behind the stored entry, so Save reports
        // Conflict.
        SavedSearchSaveDraft staleTarget = new(favourites, edited, "Archives", group, dirtyTab);
        Assert(staleTarget.Save(favourites, out _) == FavouriteSaveResult.Conflict,
            "opening Save after a cross-window conflict retains the view's older baseline");
        // Captured while the entry still exists, then the entry is removed before Save.
        SavedSearchSaveDraft removedTarget = new(favourites, edited, "Archives", group, null);
        favourites.Remove(id);
        Assert(removedTarget.Save(favourites, out _) == FavouriteSaveResult.Missing
            && !removedTarget.CanReplace(favourites) && favourites.SearchesNamed(group, "Archives").Length == 0,
            "a removed target never becomes an implicit new entry");
        // A new entry reusing the name gets a different id, so the captured identity is still
        // missing and the newcomer is left untouched.
        string replacementEntry = favourites.AddSearch(group, "Archives", baseline);
        Assert(removedTarget.Save(favourites, out _) == FavouriteSaveResult.Missing
            && !removedTarget.CanReplace(favourites)
            && favourites.Find(replacementEntry)!.Search == baseline,
            "a replacement entry with the removed name cannot steal the captured identity");
        // Destination changes the name and group; a name with no match lets Save create an
        // independent entry.
        removedTarget.Destination("Recovered archives", group);
        Assert(removedTarget.Save(favourites, out FavouriteEntry? recovered) == FavouriteSaveResult.Saved
            && recovered!.Id != id, "explicitly choosing another name saves a removed view as an independent entry");

        // Two names that differ only in case both match " DUPLICATES ", giving two candidates and
        // no automatic target.
        string first = favourites.AddSearch(group, "Duplicates", baseline);
        string second = favourites.AddSearch(group, "duplicates", edited);
        SavedSearchSaveDraft ambiguous = new(favourites, baseline with { Query = "*.cab" }, " DUPLICATES ", group, null);
        Assert(ambiguous.Candidates.Length == 2 && ambiguous.Target is null
            && ambiguous.Save(favourites, out _) == FavouriteSaveResult.Ambiguous,
            "legacy duplicate names require an explicit target choice");
        ambiguous.Select(second);
        Assert(ambiguous.Save(favourites, out created) == FavouriteSaveResult.Saved && created!.Id == second
            && favourites.Find(first)!.Search == baseline, "duplicate replacement changes only the selected exact identity");
        // Selects the first duplicate, then renames it, so the selection no longer matches the
        // draft's name.
        SavedSearchSaveDraft renamedTarget = new(favourites, edited, "Duplicates", group, null);
        renamedTarget.Select(first);
        favourites.Rename(first, "Moved name");
        Assert(renamedTarget.Save(favourites, out _) == FavouriteSaveResult.Conflict && !renamedTarget.CanReplace(favourites),
            "renaming a captured target prevents replacement under its old name");
        // Captures the entry by its new name, then moves it to the other group.
        SavedSearchSaveDraft movedTarget = new(favourites, edited, "Moved name", group, null);
        favourites.Move(first, other, null);
        Assert(movedTarget.Save(favourites, out _) == FavouriteSaveResult.Conflict && !movedTarget.CanReplace(favourites),
            "moving a captured target prevents replacement in the previous group");

        // Captured with no match; the same-name entry added afterwards makes Save return Conflict
        // and NewerTarget return the newcomer.
        SavedSearchSaveDraft appears = new(favourites, baseline, "Appeared", group, null);
        string appeared = favourites.AddSearch(group, "Appeared", edited);
        Assert(appears.Save(favourites, out _) == FavouriteSaveResult.Conflict
            && appears.NewerTarget(favourites)?.Id == appeared,
            "a same-name entry appearing during Save cannot be silently overwritten or duplicated");
        Assert(appears.Replace(favourites, out created) == FavouriteSaveResult.Saved && created!.Id == appeared,
            "an explicitly reviewed new collision may be replaced");
        // Captured with no matches. Two entries appear later, so Save returns Ambiguous.
        // ReviewMatches refreshes the candidates so that Select can choose one of the new ids.
        SavedSearchSaveDraft multiplying = new(favourites, edited, "New duplicates", group, null);
        string firstNew = favourites.AddSearch(group, "New duplicates", baseline);
        string secondNew = favourites.AddSearch(group, "New duplicates", baseline);
        Assert(multiplying.Save(favourites, out _) == FavouriteSaveResult.Ambiguous,
            "duplicate entries appearing after the dialog opens require renewed review");
        multiplying.ReviewMatches(favourites);
        multiplying.Select(secondNew);
        Assert(multiplying.Save(favourites, out created) == FavouriteSaveResult.Saved
            && created!.Id == secondNew && favourites.Find(firstNew)!.Search == baseline,
            "Review matches permits an explicit choice without changing the other new duplicate");

        // A group and a file shortcut both carry the same name, yet neither becomes a candidate,
        // so Save adds a new search beside them.
        favourites.AddGroup(group, "Shared name");
        string fileRow = favourites.Add(group, @"C:\Owned-Save-Fixture.txt", false);
        favourites.Rename(fileRow, "Shared name");
        SavedSearchSaveDraft sameNameOnly = new(favourites, baseline, "Shared name", group, null);
        Assert(sameNameOnly.Candidates.Length == 0
            && sameNameOnly.Save(favourites, out created) == FavouriteSaveResult.Saved
            && favourites.Find(fileRow) is { Shortcut: true }
            && favourites.Children(group).Any(e => e.Group && e.Name == "Shared name"),
            "groups and file shortcuts are never same-name replacement targets");
        // A name made only of whitespace is rejected as Invalid.
        SavedSearchSaveDraft blank = new(favourites, baseline, " ", group, null);
        Assert(blank.Save(favourites, out _) == FavouriteSaveResult.Invalid,
            "a blank name is rejected without mutation");
        // The destination group is removed after capture, so Save returns Missing.
        SavedSearchSaveDraft vanished = new(favourites, baseline, "New", other, null);
        favourites.Remove(other);
        Assert(vanished.Save(favourites, out _) == FavouriteSaveResult.Missing,
            "a deleted destination group cannot redirect saving");

        // Round-trips the library through JSON and normalizes it. The "*.cab" query on the second
        // duplicate comes from the earlier selected replacement.
        FavouriteLibrary roundTrip = JsonSerializer.Deserialize<FavouriteLibrary>(JsonSerializer.Serialize(favourites))!;
        roundTrip.Normalize();
        Assert(roundTrip.Entries.Select(e => e.Id).SequenceEqual(favourites.Entries.Select(e => e.Id))
            && roundTrip.Find(second)!.Search.Query == "*.cab", "restart preserves replacements and legacy independent identities without a schema migration");
        // An empty name pattern with only kind and date filters.
        SearchDefinition filterOnly = new("", null, true, SearchKind.Files, SearchDateMode.Past7Days,
            null, null, SearchSort.Modified, true);
        SavedSearchSaveDraft nameFromView = new(favourites, filterOnly, "Files · Past 7 days", group, null);
        Assert(nameFromView.Save(favourites, out created) == FavouriteSaveResult.Saved
            && created!.Search == filterOnly,
            "filter-only searches can be saved without inventing a name pattern");
        Console.WriteLine($"Search Save tests: {checks} checks passed.");

        // Throws InvalidOperationException with a fixed prefix on failure; otherwise counts the
        // check.
        void Assert(bool value, string message)
        {
            if (!value)
                throw new InvalidOperationException("Search Save: " + message);
            checks++;
        }
    }
}
