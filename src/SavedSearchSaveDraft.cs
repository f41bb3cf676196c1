/*
 * Builds a save of a search definition under a chosen parent and name against a copy of the
 * favourites library, so that name clashes are worked out against that copy rather than the live
 * library. Changing the destination or selecting a candidate clears the last result. A save that
 * finds several matches and no selection returns Ambiguous, and ReviewMatches then refreshes those
 * matches from the live library. Replace writes against the entry as it now stands in the live
 * library, and only while that entry still has the draft's parent and name.
 */
namespace BrariVo;

internal sealed class SavedSearchSaveDraft
{
    /// <summary>
    /// Copied once in the constructor, so Candidates and Target ignore later library changes until
    /// ReviewMatches refreshes the matching entries.
    /// </summary>
    private readonly FavouriteLibrary snapshot;
    public SearchDefinition Definition { get; }
    public string Name { get; private set; }
    public string Parent { get; private set; }
    public FavouriteSaveResult? LastResult { get; private set; }
    public FavouriteEntry[] Candidates => snapshot.SearchesNamed(Parent, Name);
    /// <summary>
    /// One candidate is used even with no selection; with several, only the one whose Id equals
    /// SelectedId is used; with none, the result is null.
    /// </summary>
    public FavouriteEntry? Target
    {
        get
        {
            var candidates = Candidates;
            return candidates.Length == 1
                ? candidates[0]
                : candidates.FirstOrDefault(entry => entry.Id == SelectedId);
        }
    }

    public string SelectedId { get; private set; } = "";

    public SavedSearchSaveDraft(FavouriteLibrary library, SearchDefinition definition,
        string name, string parent, FilesLocation? bound = null)
    {
        snapshot = library.Copy();
        Definition = definition.Normalize();
        Name = name;
        Parent = parent;
        // The bound favourite's entry in the copy is set to the location's base definition and
        // revision, replacing an entry with the same Id or being appended.
        if (bound?.FavouriteId?.Length is > 0 && bound.BaseDefinition is { } baseDefinition)
        {
            var expected = new FavouriteEntry(bound.FavouriteId, bound.ParentGroupId, bound.Name, "", false)
            {
                Kind = FavouriteKind.SavedSearch,
                Search = baseDefinition,
                DefinitionRevision = bound.BaseRevision
            };
            snapshot.Entries = snapshot.Entries.Any(entry => entry.Id == expected.Id)
                ? snapshot.Entries.Select(entry => entry.Id == expected.Id ? expected : entry).ToArray()
                : [.. snapshot.Entries, expected];
        }
    }

    public void Destination(string name, string parent)
    {
        // A change clears SelectedId, because that id was chosen from the old candidate set.
        if (name == Name && parent == Parent) return;
        Name = name;
        Parent = parent;
        SelectedId = "";
        LastResult = null;
    }

    public void Select(string id)
    {
        // An id that is not a current candidate is ignored and the earlier selection stays.
        if (!Candidates.Any(entry => entry.Id == id)) return;
        SelectedId = id;
        LastResult = null;
    }

    public void ReviewMatches(FavouriteLibrary library)
    {
        if (LastResult != FavouriteSaveResult.Ambiguous) return;
        var current = library.SearchesNamed(Parent, Name);
        // Drops copied saved searches under Parent whose trimmed name equals Name ignoring case,
        // then appends the live library's matches.
        snapshot.Entries = [.. snapshot.Entries
            .Where(entry => !entry.SavedSearch || entry.Parent != Parent
                || !entry.Name.Trim().Equals(Name.Trim(), StringComparison.OrdinalIgnoreCase)), ..current];
        SelectedId = ""; LastResult = null;
    }

    public FavouriteSaveResult Save(FavouriteLibrary library, out FavouriteEntry? saved)
    {
        saved = null;
        // Returns without touching the library; with zero candidates, Target is null and is passed
        // on as null.
        if (Candidates.Length > 1 && Target is null)
            return (LastResult = FavouriteSaveResult.Ambiguous).Value;
        return (LastResult = library.SaveNamedSearch(Parent, Name, Definition, Target, out saved)).Value;
    }

    public FavouriteEntry? NewerTarget(FavouriteLibrary library)
    {
        // The target is looked up again by Id in the live library and must still be a saved
        // search.
        if (Target is { } original)
            return library.Find(original.Id) is { SavedSearch: true } current ? current : null;
        var candidates = library.SearchesNamed(Parent, Name);
        return candidates.Length == 1 ? candidates[0] : null;
    }

    public bool CanReplace(FavouriteLibrary library)
    {
        var target = NewerTarget(library);
        // For example, a live name "Reports " still matches the draft name "reports".
        return target is not null && target.Parent == Parent
               && target.Name.Trim().Equals(Name.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public FavouriteSaveResult Replace(FavouriteLibrary library, out FavouriteEntry? saved)
    {
        saved = null;
        // Missing is returned when the live target is gone or has been renamed or moved.
        return (CanReplace(library)
            ? LastResult = library.SaveNamedSearch(Parent, Name, Definition, NewerTarget(library), out saved)
            : LastResult = FavouriteSaveResult.Missing).Value;
    }
}
