/*
 * Describes what the Files page is showing and keeps that description consistent with the
 * favourites library and the file system. Factory methods build each kind of location, Edit and
 * WithOffset derive new search states, and Normalize bounds loaded values before use. Reconcile,
 * IsMissing and IsConflict compare a search's saved reference with the library's current entry,
 * while Rewrite follows moved or renamed folders. Each change returns a new record, and a search
 * keeps a Draft only while it differs from BaseDefinition.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>
/// The Files page's discriminator: the fixed root, one open folder, the Recycle Bin, a favourites
/// group or a search (a saved search's reference plus a fork-on-edit Draft).
///</summary>
public enum FilesLocationKind
{
  ThisPC = 0,
  Folder,
  RecycleBin,
  FavouriteGroup,
  Query,
}

/// <summary>
/// A Files location. Normalize bounds every field and drops those the kind does not use; search
/// locations keep the saved reference (BaseDefinition, BaseRevision) apart from the fork-on-edit Draft.
///</summary>
public sealed record FilesLocation
{
  public FilesLocationKind Kind { get; init; } = FilesLocationKind.ThisPC;

  /// <summary>The browse key (Folder only), as FolderBrowser.Key gives it.</summary>
  public string Path { get; init; } = "";

  public string GroupId { get; init; } = "";
  public string FavouriteId { get; init; } = "";
  public string Name { get; init; } = "";
  public string ParentGroupId { get; init; } = "root";

  public SearchDefinition? BaseDefinition { get; init; }
  public long BaseRevision { get; init; }
  public SearchDefinition? Draft { get; init; }
  public int Offset { get; init; }

  /// <summary>
  /// The effective search is the Draft if present, otherwise the saved BaseDefinition, otherwise an
  /// empty default search. For kinds other than Query the value is null.
  /// </summary>
  [JsonIgnore]
  public SearchDefinition Query => IsQuery ? Draft
    ?? BaseDefinition
    ?? new SearchDefinition("", null, true, SearchKind.Both,
      SearchDateMode.Any, null, null, SearchSort.Modified, true) : null!;

  [JsonIgnore] public bool IsQuery => Kind == FilesLocationKind.Query;
  [JsonIgnore] public bool IsFileSystem => Kind == FilesLocationKind.Folder;
  [JsonIgnore] public bool IsRecycleBin => Kind == FilesLocationKind.RecycleBin;
  [JsonIgnore]
  public bool IsSystemPlace => Kind is FilesLocationKind.ThisPC or FilesLocationKind.RecycleBin;
  /// <summary>
  /// A search with no FavouriteId has never been saved, so it is always dirty. A saved search is
  /// dirty only while its effective query differs from BaseDefinition by value.
  /// </summary>
  [JsonIgnore]
  public bool IsDirty => IsQuery && (FavouriteId.Length == 0 || Query != BaseDefinition);

  public static FilesLocation ForPlace(SystemPlaceKind place) => place switch
  {
    SystemPlaceKind.ThisPC => ThisPC,
    SystemPlaceKind.RecycleBin => RecycleBin,
    _ => throw new ArgumentOutOfRangeException(nameof(place)),
  };

  public static FilesLocation ForFavourite(FavouriteEntry entry) => entry.Kind switch
  {
    FavouriteKind.Group => ForGroup(entry.Id),
    FavouriteKind.Shortcut when entry.Directory => ForFolder(entry.Path ?? ""),
    FavouriteKind.SavedSearch => ForSavedSearch(entry),
    FavouriteKind.SystemPlace when entry.Place is { } place => ForPlace(place),
    _ => throw new ArgumentException("This favourite has no location.", nameof(entry)),
  };

  /// <summary>
  /// A blank path falls back to the root, and a path inside the recycle store maps to the Recycle
  /// Bin instead of a plain folder.
  /// </summary>
  public static FilesLocation ForFolder(string path) =>
    string.IsNullOrWhiteSpace(path) ? ThisPC
    : RecyclePaths.IsInternal(path) ? RecycleBin
    : new FilesLocation { Kind = FilesLocationKind.Folder, Path = FolderBrowser.Key(path) };
  public static FilesLocation ForGroup(string id) => new()
  {
    Kind = FilesLocationKind.FavouriteGroup,
    GroupId = string.IsNullOrEmpty(id) ? "root" : id,
  };
  public static FilesLocation ForQuery(SearchDefinition definition) => new()
  {
    Kind = FilesLocationKind.Query,
    Draft = BoundedDraft(definition),
  };
  public static FilesLocation ForQuery(FavouriteEntry entry) => ForSavedSearch(entry);
  public static FilesLocation ForSavedSearch(FavouriteEntry entry) =>
    entry.SavedSearch && entry.Search is not null
      ? new FilesLocation
      {
        Kind = FilesLocationKind.Query,
        FavouriteId = entry.Id,
        Name = entry.Name,
        ParentGroupId = entry.Parent,
        BaseDefinition = entry.Search,
        BaseRevision = entry.DefinitionRevision,
      }
      : throw new ArgumentException("This favourite is not a saved search.", nameof(entry));

  public FilesLocation Edit(SearchDefinition definition)
  {
    // Editing from a non-search location starts a fresh unsaved search. Otherwise a draft equal to
    // the saved base collapses to null, so IsDirty turns false again. Offset resets because the
    // result set changes.
    if (!IsQuery) return ForQuery(definition);
    var bounded = BoundedDraft(definition);
    return this with
    {
      Draft = bounded == BaseDefinition ? null : bounded,
      Offset = 0,
    };
  }
  public FilesLocation WithDraft(SearchDefinition definition) => Edit(definition);
  public FilesLocation WithOffset(int offset) => this with
  {
    Offset = Math.Clamp(offset, 0, 99999),
  };
  public FilesLocation Saved(FavouriteEntry entry)
  {
    // The paging position survives only when the current query is exactly the one being saved.
    var offset = Query == entry.Search ? Offset : 0;
    return ForSavedSearch(entry) with { Offset = offset };
  }
  /// <summary>
  /// Missing means the search points at a favourite id that the library no longer holds as a saved
  /// search.
  /// </summary>
  public bool IsMissing(FavouriteLibrary library) =>
    IsQuery && FavouriteId.Length > 0 && library.Find(FavouriteId)?.SavedSearch != true;
  /// <summary>
  /// A conflict needs unsaved edits and a library entry whose revision no longer matches the one
  /// the edits were based on.
  /// </summary>
  public bool IsConflict(FavouriteLibrary library) => IsQuery && IsDirty
    && library.Find(FavouriteId) is { SavedSearch: true } entry
    && entry.DefinitionRevision != BaseRevision;
  public FilesLocation Reconcile(FavouriteLibrary library)
  {
    // A deleted group falls back to the root group.
    if (Kind == FilesLocationKind.FavouriteGroup)
      return library.IsGroup(GroupId) ? this : ForGroup("root");
    if (!IsQuery || library.Find(FavouriteId) is not { SavedSearch: true } entry)
      return this;
    // A clean search reloads from the entry and picks up its latest definition and revision. A
    // dirty one keeps its draft and base, and takes only the entry's name and parent.
    return !IsDirty
      ? Saved(entry)
      : this with { Name = entry.Name, ParentGroupId = entry.Parent };
  }
  public FilesLocation Normalize()
  {
    // An undefined kind, for example a stray number from stored data, resets to the root.
    if (!Enum.IsDefined(Kind)) return ThisPC;
    if (Kind == FilesLocationKind.ThisPC) return ThisPC;
    if (Kind == FilesLocationKind.RecycleBin) return RecycleBin;
    if (Kind == FilesLocationKind.FavouriteGroup) return ForGroup(Bounded(GroupId, 64));
    if (Kind == FilesLocationKind.Folder)
    {
      // Only fully qualified folder paths are kept; a relative path, or an ArgumentException from
      // the check, falls back to the root.
      try { return System.IO.Path.IsPathFullyQualified(this.Path) ? ForFolder(this.Path) : ThisPC; }
      catch (ArgumentException) { return ThisPC; }
    }
    // Only Query remains at this point. Both definitions are bounded first, so a draft that
    // becomes equal to the base is dropped.
    var baseDefinition = BaseDefinition is { } current ? BoundedDraft(current) : null;
    var draft = Draft is { } d ? BoundedDraft(d) : null;
    return this with
    {
      Path = "",
      GroupId = "",
      FavouriteId = Bounded(FavouriteId, 64),
      Name = Bounded(Name, 128),
      ParentGroupId = string.IsNullOrEmpty(ParentGroupId) ? "root" : Bounded(ParentGroupId, 64),
      BaseDefinition = baseDefinition,
      Draft = draft == baseDefinition ? null : draft,
      BaseRevision = Math.Max(0L, BaseRevision),
      Offset = Math.Clamp(Offset, 0, 99999),
    };
  }
  /// <summary>
  /// Truncates to at most limit characters and turns null into "". For example, "abcdef" with limit
  /// 4 gives "abcd".
  /// </summary>
  private static string Bounded(string? value, int limit) => (value ?? "")[..Math.Min(value?.Length ?? 0, limit)];
  private static SearchDefinition BoundedDraft(SearchDefinition definition) => definition with
  {
    Query = Bounded(definition.Query, 256),
    Folder = definition.Folder is null ? null : Bounded(definition.Folder, 2048),
  };

  /// <summary>
  /// Move/rename: folder locations follow the longest moved root they lie under (Paths.Under);
  /// search locations rewrite the literal Folder scope of their base and draft definitions.
  /// </summary>
  public FilesLocation Rewrite((string From, string To)[] paths, FavouriteLibrary? library = null)
  {
    // A folder is re-keyed through ForFolder, so a move into the recycle store turns it into the
    // Recycle Bin.
    if (Kind == FilesLocationKind.Folder) return ForFolder(RewritePath(Path, paths));
    if (!IsQuery) return this;
    var updated = this with
    {
      BaseDefinition = RewriteDefinition(BaseDefinition, paths),
      Draft = RewriteDefinition(Draft, paths),
    };
    // If the rewritten base now equals the library's saved definition, the search adopts that
    // entry's revision, so IsConflict does not report the move itself.
    if (library?.Find(FavouriteId) is { SavedSearch: true } entry
        && updated.BaseDefinition == entry.Search)
      updated = updated with { BaseRevision = entry.DefinitionRevision };
    return updated;
  }

  /// <summary>
  /// Same rewrite for a bare search definition: only its literal Folder text changes.
  /// </summary>
  internal static SearchDefinition? RewriteDefinition(SearchDefinition? definition, (string From, string To)[] paths)
  {
    var folder = definition?.Folder;
    // A null definition or an empty Folder scope has nothing to rewrite and is returned unchanged.
    if (folder is not { Length: > 0 })
      return definition;
    var mapped = RewritePath(folder, paths);
    return mapped == folder ? definition : definition! with
    {
      Folder = mapped,
    };
  }

  private static string RewritePath(string path, (string From, string To)[] paths)
  {
    // Longest From first, so the deepest moved root wins. With C:\A → D:\X and C:\A\B → E:\Y, the
    // path C:\A\B\c matches C:\A\B and becomes E:\Y plus the suffix "\c", giving E:\Y\c.
    foreach (var (from, to) in paths.OrderByDescending(p => p.From.Length))
      if (Paths.Under(path, from))
        return to + path[from.Length..];
    return path;
  }
  public static FilesLocation ThisPC { get; } = new();
  public static FilesLocation RecycleBin { get; } = new() { Kind = FilesLocationKind.RecycleBin };
}
