/*
 * Keeps favourites as one flat array in which each entry's Parent names a group or Root, and array
 * order gives the order among siblings. Each mutating method builds a new Entries array and
 * increments Revision only when something changes. Saved searches also carry their own
 * DefinitionRevision, which SaveSearch and SaveNamedSearch compare for optimistic concurrency.
 * Normalize repairs loaded data, and Remove and Rewrite call it after their edits to reattach
 * orphans and drop duplicate targets.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>Persistent ordered tree of user-chosen Favourites targets. Revisions allow UI tasks to detect staleness.</summary>
public sealed class FavouriteLibrary
{
    /// <summary>
    /// Parent value for top-level entries; Normalize drops any entry whose own Id equals it.
    /// </summary>
    public const string Root = "root";
    /// <summary>
    /// Maximum entry count: the Add methods refuse beyond it, and Normalize keeps at most this
    /// many.
    /// </summary>
    public const int Limit = 2048;
    /// <summary>
    /// Bound on ancestor chains, checked by Normalize, AddGroup and Move.
    /// </summary>
    public const int DepthLimit = 16;
    public FavouriteEntry[] Entries { get; set; } = [];
    public long Revision { get; set; }
    /// <summary>
    /// The array is new, so reassigning Entries on the copy leaves this instance unchanged; the
    /// entry objects are the same references.
    /// </summary>
    public FavouriteLibrary Copy() => new() { Entries = Entries.ToArray(), Revision = Revision };
    public FavouriteEntry? Find(string id) => Entries.FirstOrDefault(e => e.Id == id);
    public FavouriteEntry[] Children(string parent) => Entries.Where(e => e.Parent == parent).ToArray();
    /// <summary>
    /// Matches shortcut paths case-insensitively in any group, unlike the per-parent checks in Add
    /// and Relink.
    /// </summary>
    public bool Contains(string path) => Entries.Any(e => e.Shortcut && e.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A null parent matches the place anywhere in the tree.
    /// </summary>
    public bool ContainsPlace(SystemPlaceKind place, string? parent = null) => Entries.Any(e => e.SystemPlace && e.Place == place && (parent is null || e.Parent == parent));
    public static string PlaceName(SystemPlaceKind place) => place == SystemPlaceKind.RecycleBin ? "Recycle Bin" : "This PC";
    /// <summary>
    /// Derived from Entries, so it is not written when the library is serialized.
    /// </summary>
    [JsonIgnore]
    public string[] RootFolders => Entries.Where(e => e.Parent == Root && e.Shortcut && e.Directory).Select(e => e.Path).ToArray();
    /// <summary>
    /// An id that is not found is not a group.
    /// </summary>
    public bool IsGroup(string id) => id == Root || (Find(id)?.Group ?? false);
    public string Label(string id) => id == Root ? "Favourites" : Find(id)?.Name ?? "Unavailable group";
    public void Normalize()
    {
        // First pass: removes null, blank-id, Root-id and unnamed entries, takes the first Limit,
        // keeps the first entry per id, trims names to 128 characters and defaults a null Parent
        // to Root and a null Path to "".
        Entries = (Entries ?? []).Where(e => e is not null && !string.IsNullOrWhiteSpace(e.Id) && e.Id != Root && !string.IsNullOrWhiteSpace(e.Name)).Take(Limit)
            .DistinctBy(e => e.Id).Select(e => e with { Name = e.Name.Trim()[..Math.Min(128, e.Name.Trim().Length)], Parent = e.Parent ?? Root, Path = e.Path ?? "" }).ToArray();
        var cleaned = new List<FavouriteEntry>();
        foreach (var e in Entries)
        {
            // && binds tighter than ||, so this skips undefined kinds and shortcuts with relative
            // paths such as "docs\a.txt".
            if (!Enum.IsDefined(e.Kind) || e.Shortcut && !Path.IsPathFullyQualified(e.Path)) continue;
            var normalizedEntry = e;
            // A shortcut into recycle-bin storage becomes a RecycleBin system place, with the
            // fields that do not apply cleared.
            if (e.Shortcut && RecyclePaths.IsInternal(e.Path))
                normalizedEntry = e with { Kind = FavouriteKind.SystemPlace, Place = SystemPlaceKind.RecycleBin, Path = "", Directory = false, Search = null, DefinitionRevision = 0 };
            else if (e.SystemPlace)
            {
                if (e.Place is not { } place || !Enum.IsDefined(place)) continue;
                normalizedEntry = e with { Path = "", Directory = false, Search = null, DefinitionRevision = 0 };
            }
            else if (e.SavedSearch)
            {
                // A definition that fails TryDefinition drops the entry; a kept one gets at least
                // revision 1.
                if (!TryDefinition(e.Search, out var search)) continue;
                normalizedEntry = e with { Path = "", Directory = false, Place = null, Search = search, DefinitionRevision = Math.Max(1, e.DefinitionRevision) };
            }
            else normalizedEntry = e with { Place = null, Search = null, DefinitionRevision = 0, Path = e.Group ? "" : e.Path, Directory = !e.Group && e.Directory };
            // Walks up through Find, which reads the first-pass array, not cleaned; the seen set
            // stops cycles such as A→B→A.
            var parent = e.Parent; var seen = new HashSet<string>([e.Id]); var depth = 0; var valid = true;
            while (parent != Root)
            {
                // Fails on a missing or non-group parent, a repeat, or the 16th non-root ancestor,
                // so 15 enclosing groups are allowed.
                var p = Find(parent); if (p?.Group != true || !seen.Add(parent) || ++depth >= DepthLimit) { valid = false; break; }
                parent = p.Parent;
            }
            // An entry with a broken chain is moved to Root instead of being dropped.
            cleaned.Add(valid ? normalizedEntry : normalizedEntry with { Parent = Root });
        }
        // Per parent, keeps the first shortcut for each path (case-insensitive) and the first
        // entry for each place; other entries are keyed by id only.
        Entries = cleaned.DistinctBy(e => e.Shortcut ? e.Parent + "\n" + e.Path.ToUpperInvariant() : e.SystemPlace ? e.Parent + "\nplace:" + e.Place.ToString() : "entry:" + e.Id).ToArray();
    }
    public string? AddGroup(string parent, string name)
    {
        name = name.Trim();
        // Depth(Root) is 0, so a group under Root sits at depth 1; the new group is refused once
        // Depth(parent)+1 reaches DepthLimit.
        if (!IsGroup(parent) || name.Length == 0 || name.Length > 128 || Entries.Length >= Limit || Depth(parent) + 1 >= DepthLimit) return null;
        var id = Guid.NewGuid().ToString("N");
        Entries = [.. Entries, new FavouriteEntry(id, parent, name, "", false)];
        Revision++;
        return id;
    }
    /// <summary>
    /// Checks the disk when called to decide whether the path is a directory.
    /// </summary>
    public string? Add(string parent, string path) => Add(parent, path, Directory.Exists(path));
    public string? Add(string parent, string path, bool directory)
    {
        // Recycle-bin internals become the place entry, so AddPlace performs the parent checks.
        if (RecyclePaths.IsInternal(path)) return AddPlace(parent, SystemPlaceKind.RecycleBin);
        if (!IsGroup(parent) || !Path.IsPathFullyQualified(path)) return null;
        // Re-adding a path already in this parent returns its id without a new revision, even when
        // the library is at Limit.
        var existing = Entries.FirstOrDefault(e => e.Parent == parent && e.Shortcut && e.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing.Id;
        if (Entries.Length >= Limit) return null;
        var id = Guid.NewGuid().ToString("N");
        Entries = [.. Entries, new FavouriteEntry(id, parent, Paths.Name(path), path, directory)];
        Revision++;
        return id;
    }
    public string? AddPlace(string parent, SystemPlaceKind place)
    {
        if (!IsGroup(parent) || !Enum.IsDefined(place)) return null;
        // Places are de-duplicated per parent in the same way.
        if (Entries.FirstOrDefault(e => e.Parent == parent && e.SystemPlace && e.Place == place) is { } existing) return existing.Id;
        if (Entries.Length >= Limit) return null;
        var id = Guid.NewGuid().ToString("N");
        Entries = [.. Entries, new FavouriteEntry(id, parent, PlaceName(place), "", false) { Kind = FavouriteKind.SystemPlace, Place = place }];
        Revision++;
        return id;
    }
    public string? AddSearch(string parent, string name, SearchDefinition definition)
    {
        name = name.Trim();
        // Stores the normalized definition, not the caller's, and starts its DefinitionRevision at
        // 1.
        if (!IsGroup(parent) || name.Length is 0 or > 128 || Entries.Length >= Limit || !TryDefinition(definition, out var normalized)) return null;
        var id = Guid.NewGuid().ToString("N");
        Entries = [.. Entries, new FavouriteEntry(id, parent, name, "", false) { Kind = FavouriteKind.SavedSearch, Search = normalized, DefinitionRevision = 1 }];
        Revision++;
        return id;
    }
    public FavouriteSaveResult SaveSearch(string id, long expectedRevision, SearchDefinition definition)
    {
        var entry = Find(id);
        if (entry is null || !entry.SavedSearch) return FavouriteSaveResult.Missing;
        // Compares against the entry's DefinitionRevision, not the library Revision.
        if (entry.DefinitionRevision != expectedRevision) return FavouriteSaveResult.Conflict;
        if (!TryDefinition(definition, out var normalized)) return FavouriteSaveResult.Invalid;
        // An unchanged definition reports Saved without bumping either revision.
        if (entry.Search == normalized) return FavouriteSaveResult.Saved;
        Entries = Entries.Select(e => e.Id == id ? e with { Search = normalized, DefinitionRevision = e.DefinitionRevision + 1 } : e).ToArray();
        Revision++;
        return FavouriteSaveResult.Saved;
    }
    /// <summary>
    /// Trims both names and ignores case, matching how SaveNamedSearch detects clashes.
    /// </summary>
    public FavouriteEntry[] SearchesNamed(string parent, string name) =>
        Entries.Where(e => e.SavedSearch && e.Parent == parent && e.Name.Trim().Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>Create or overwrite exactly the name/definition/target tuple captured by the caller.</summary>
    public FavouriteSaveResult SaveNamedSearch(string parent, string name, SearchDefinition definition, FavouriteEntry? expected,
        out FavouriteEntry? saved)
    {
        saved = null;
        name = name.Trim();
        if (!IsGroup(parent)) return FavouriteSaveResult.Missing;
        if (name.Length is 0 or > 128 || !TryDefinition(definition, out var normalized)) return FavouriteSaveResult.Invalid;
        var same = SearchesNamed(parent, name);
        // With no captured entry this is a create: one existing match is Conflict and more than
        // one is Ambiguous.
        if (expected is null)
        {
            if (same.Length > 1) return FavouriteSaveResult.Ambiguous;
            if (same.Length != 0) return FavouriteSaveResult.Conflict;
            // AddSearch can still refuse, for example at Limit.
            if (AddSearch(parent, name, normalized) is not { } id) return FavouriteSaveResult.Invalid;
            saved = Find(id); return FavouriteSaveResult.Saved;
        }
        if (Find(expected.Id) is not { } current || !current.SavedSearch) return FavouriteSaveResult.Missing;
        // Record equality means any change since capture, such as a rename, move or newer
        // revision, gives Conflict, as does the entry no longer having this name under this
        // parent.
        if (current != expected || !same.Any(e => e.Id == current.Id)) return FavouriteSaveResult.Conflict;
        var result = SaveSearch(current.Id, expected.DefinitionRevision, normalized);
        if (result == FavouriteSaveResult.Saved) saved = Find(current.Id);
        return result;
    }
    internal static bool TryDefinition(SearchDefinition? definition, out SearchDefinition normalized)
    {
        // Assigned first so the out value is always set, even when returning false.
        normalized = new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true);
        if (definition is null) return false;
        // Inactive definitions count as invalid; exceptions other than these two propagate to the
        // caller.
        try { normalized = definition.Normalize(); return normalized.IsActive; }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) { return false; }
    }
    public bool Rename(string id, string name)
    {
        name = name.Trim();
        if (name.Length is 0 or > 128 || Find(id) is null) return false;
        // Applies to any entry kind and does not check for duplicate names.
        Entries = Entries.Select(e => e.Id == id ? e with { Name = name } : e).ToArray(); Revision++; return true;
    }
    public bool Remove(string id)
    {
        var entry = Find(id);
        if (entry is null) return false;
        var next = new List<FavouriteEntry>();
        foreach (var e in Entries)
            if (e.Id == id) next.AddRange(Children(id).Where(child => !Entries.Any(sibling => sibling.Parent == entry.Parent && SameTarget(child, sibling)))
                .Select(child => child with { Parent = entry.Parent }));
            else if (e.Parent != id) next.Add(e);
        Entries = next.ToArray();
        // Descendants of a dropped child lose their parent, and Normalize reattaches them to Root.
        Normalize();
        Revision++;
        return true;
    }
    public bool Move(string id, string parent, string? before = null)
    {
        var entry = Find(id);
        if (entry is null || !IsGroup(parent) || id == parent || before == id) return false;
        // Refuses moves into the entry's own subtree; a missing ancestor ends the walk at Root.
        for (var p = parent; p != Root; p = Find(p)?.Parent ?? Root) if (p == id) return false;
        // The moved subtree must fit, e.g. parent depth 3 plus height 2 gives 5, which is under
        // 16.
        if (Depth(parent) + Height(id) >= DepthLimit || Entries.Any(e => e.Id != id && e.Parent == parent && SameTarget(entry, e))) return false;
        var list = Entries.Where(e => e.Id != id).ToList();
        // With no before, the entry goes after the parent's last child; an unknown before gives
        // -1, and the next line turns that into the end of the list.
        var index = before is null ? list.FindLastIndex(e => e.Parent == parent) + 1 : list.FindIndex(e => e.Parent == parent && e.Id == before);
        if (index < 0) index = list.Count;
        list.Insert(index, entry with { Parent = parent });
        Entries = list.ToArray();
        Revision++;
        return true;
    }
    public bool MoveBy(string id, int offset)
    {
        if (Find(id) is not { } entry) return false;
        var siblings = Children(entry.Parent);
        var target = Array.FindIndex(siblings, e => e.Id == id) + offset;
        if (target < 0 || target >= siblings.Length) return false;
        // Siblings [A,B,C]: A with +1 moves before C, giving [B,A,C]; C with -2 moves before A,
        // giving [C,A,B].
        return Move(id, entry.Parent, offset < 0 ? siblings[target].Id : target + 1 < siblings.Length ? siblings[target + 1].Id : null);
    }
    public bool Relink(string id, string path, bool directory)
    {
        var entry = Find(id);
        // Only shortcuts can be relinked, and not onto a path another shortcut in the same parent
        // already uses; the name is left unchanged.
        if (entry?.Shortcut != true || !Path.IsPathFullyQualified(path) ||
            Entries.Any(e => e.Id != id && e.Parent == entry.Parent && e.Shortcut && e.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return false;
        Entries = Entries.Select(e => e.Id == id ? e with { Path = path, Directory = directory } : e).ToArray();
        Revision++;
        return true;
    }
    public bool Rewrite((string Old, string New)[] paths)
    {
        var changed = false;
        Entries = Entries.Select(entry =>
        {
            if (entry.Group || entry.SystemPlace) return entry;
            // A changed definition bumps DefinitionRevision, so editors holding the old revision
            // get Conflict.
            if (entry.SavedSearch)
            {
                var rewritten = FilesLocation.RewriteDefinition(entry.Search, paths);
                if (rewritten == entry.Search) return entry;
                changed = true; return entry with { Search = rewritten, DefinitionRevision = entry.DefinitionRevision + 1 };
            }
            // The longest old prefix is tried first, so the most specific rename wins.
            foreach (var (old, replacement) in paths.OrderByDescending(p => p.Old.Length))
            if (Paths.Under(entry.Path, old))
            {
                // E.g. old "C:\A", new "D:\B", path "C:\A\x.txt" gives "D:\B\x.txt".
                var path = replacement + entry.Path[old.Length..];
                // The name follows the rename only if it still equals the name derived from the
                // old path.
                changed = true; return entry with { Path = path, Name = entry.Name == Paths.Name(entry.Path) ? Paths.Name(path) : entry.Name };
            }
            return entry;
        }).ToArray();
        // Rewritten paths can collide, so Normalize removes the duplicates.
        if (changed) { Normalize(); Revision++; }
        return changed;
    }
    /// <summary>
    /// Counts steps to Root and treats a missing parent as Root; the bound makes a cycle stop after
    /// DepthLimit+1 steps.
    /// </summary>
    private int Depth(string id) { int d = 0; while (id != Root && d <= DepthLimit) { id = Find(id)?.Parent ?? Root; d++; } return d; }
    /// <summary>
    /// A leaf counts as 1, so an entry with one level of children has height 2.
    /// </summary>
    private int Height(string id) => Children(id).Length == 0 ? 1 : 1 + Children(id).Max(e => Height(e.Id));

    /// <summary>
    /// Groups and saved searches never match, so they are never treated as duplicates.
    /// </summary>
    private static bool SameTarget(FavouriteEntry a, FavouriteEntry b) =>
        a.Shortcut && b.Shortcut && a.Path.Equals(b.Path, StringComparison.OrdinalIgnoreCase)
        || a.SystemPlace && b.SystemPlace && a.Place == b.Place;
}
