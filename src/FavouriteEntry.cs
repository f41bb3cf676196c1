using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>One node in the favourites organiser.  Directories are groups
/// but other durable bookmarks can occupy the same ordered tree position.</summary>
public sealed record FavouriteEntry (
    string Id, string Parent, string Name, string Path = "", bool Directory = false)
{
    // Wave 48.1's persisted Directory flag predates first-class
    // bookmarks.  Keep its JSON/public default while deriving the
    // exhaustive runtime kind from the Wave 53 fields.
    public FavouriteKind Kind { get; init; } = string.IsNullOrEmpty(Path)
        ? FavouriteKind.Group : FavouriteKind.Shortcut;

    /// <summary>The versioned, data-only search contract for bookmarks.
    /// Static shortcuts and groups leave it null.</summary>
    public SearchDefinition? Search { get; init; }

    /// <summary>Durable guard against declining a late asynchronous Draft
    /// that no longer corresponds to the persisted definition revision.</summary>
    public long DefinitionRevision { get; init; }

    // The published places never enter CRUD/import/undo data and therefore
    // cannot be edited, moved, renamed, copied, deleted, or persisted.
    public SystemPlaceKind? Place { get; init; }

    /// <summary>
    /// These flags are computed from Kind, so JsonIgnore keeps them out of the stored JSON and only
    /// Kind round-trips. Group follows Kind alone, not the Directory constructor flag.
    /// </summary>
    [JsonIgnore] public bool Group => Kind is FavouriteKind.Group;
    [JsonIgnore] public bool Shortcut => Kind is FavouriteKind.Shortcut;
    /// <summary>
    /// The Kind default yields only Group (empty or null Path) or Shortcut, so SavedSearch and
    /// SystemPlace hold only when an initializer sets Kind explicitly.
    /// </summary>
    [JsonIgnore] public bool SavedSearch => Kind is FavouriteKind.SavedSearch;
    [JsonIgnore] public bool SystemPlace => Kind is FavouriteKind.SystemPlace;
}
