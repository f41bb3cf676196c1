/*
 * Holds investigation preferences and the state of one investigation request, each with a
 * Normalize method that swaps undefined enum values, null strings and out-of-range numbers for
 * defaults. Both records also normalize their embedded FilterQuery. Preferences additionally cap
 * and trim the saved filters. The request clamps its offsets and page size, and keeps the observed
 * path only for observed-file selections. DiskQueryPage carries one page of disk entries together
 * with a match count, root, revision and partial flag.
 */
namespace BrariVo;

public sealed record InvestigationPreferences
{
  public FilterQuery Query { get; init; } = new();
  public SpectateTarget? Spectate { get; init; }
  public FollowFileMode FollowFiles { get; init; } = FollowFileMode.All;
  public FilterField SortField { get; init; } = FilterField.Any;
  public bool Descending { get; init; }
  public FilterField ProcessSortField { get; init; } = FilterField.Any;
  public bool ProcessDescending { get; init; }
  public FilterField ConnectionSortField { get; init; } = FilterField.Any;
  public bool ConnectionDescending { get; init; }
  public SavedInvestigationFilter[] SavedFilters { get; init; } = [];

  /// <summary>
  /// Works on copies through with. An undefined sort field becomes Any, and an undefined follow
  /// mode becomes All. The spectate target is dropped when it is null, has an empty identity or has
  /// an undefined kind.
  /// </summary>
  public InvestigationPreferences Normalize()
  {
    var sort = SortField;
    if (!Enum.IsDefined(sort)) sort = FilterField.Any;
    var processSort = ProcessSortField;
    if (!Enum.IsDefined(processSort)) processSort = FilterField.Any;
    var connectionSort = ConnectionSortField;
    if (!Enum.IsDefined(connectionSort)) connectionSort = FilterField.Any;
    var spectate = Spectate;
    if (spectate is null || string.IsNullOrEmpty(spectate.Identity) || !Enum.IsDefined(spectate.Kind)) spectate = null;
    var follow = FollowFiles;
    if (!Enum.IsDefined(follow)) follow = FollowFileMode.All;
    // A null array counts as empty. Null and blank-named entries are removed before Take(32), so
    // up to 32 valid filters survive. Names are cut to 80 characters, so a 100-character name
    // keeps its first 80, and each saved query is normalized.
    var savedFilters = (SavedFilters ?? [])
      .Where(static candidate => candidate is not null && !string.IsNullOrWhiteSpace(candidate.Name))
      .Take(32)
      .Select(static candidate => candidate with
      {
        Name    = candidate.Name[..Math.Min(candidate.Name.Length, 80)],
        Query   = (candidate.Query ?? new FilterQuery()).Normalize(),
      })
      .ToArray();
    return this with
    {
      Query               = (Query ?? new FilterQuery()).Normalize(),
      Spectate            = spectate,
      FollowFiles         = follow,
      SortField           = sort,
      ProcessSortField    = processSort,
      ConnectionSortField = connectionSort,
      SavedFilters        = savedFilters,
    };
  }
}

public sealed record InvestigationRequest
{
  public FilterQuery Query { get; init; } = new();
  public string Find { get; init; } = "";
  public SpectateTarget? Spectate { get; init; }
  public FollowFileMode FollowFiles { get; init; } = FollowFileMode.All;
  public string SelectedKey { get; init; } = "";

  /// <summary>
  /// Exact path of the selected observed file; kept only while SelectedKey is an observed-file key.
  /// </summary>
  public string? SelectedObservedPath { get; init; }

  public int FileOffset { get; init; }
  public int ProcessOffset { get; init; }
  public int ConnectionOffset { get; init; }
  /// <summary>
  /// The default of 200 already lies inside the 20 to 500 range that Normalize enforces.
  /// </summary>
  public int PageSize { get; init; } = 200;
  public FilterField SortField { get; init; } = FilterField.Any;
  public bool Descending { get; init; }
  public FilterField ProcessSortField { get; init; } = FilterField.Any;
  public bool ProcessDescending { get; init; }
  public FilterField ConnectionSortField { get; init; } = FilterField.Any;
  public bool ConnectionDescending { get; init; }

  /// <summary>
  /// Find is cut to 512 characters. PageSize is clamped to 20 through 500, so 0 becomes 20 and 1000
  /// becomes 500. Offsets are clamped to 0 through 100,000,000, so -5 becomes 0. The observed path
  /// is kept only when SelectedKey starts with "observed-file:" in an ordinal comparison and the
  /// path is not blank. The bool flags pass through unchanged.
  /// </summary>
  public InvestigationRequest Normalize() => this with
  {
    Query               = (Query ?? new FilterQuery()).Normalize(),
    SelectedKey         = SelectedKey ?? "",
    Find                = (Find ?? "")[..Math.Min((Find ?? "").Length, 512)],
    FollowFiles         = Enum.IsDefined(FollowFiles) ? FollowFiles : FollowFileMode.All,
    SelectedObservedPath = (SelectedKey?.StartsWith("observed-file:", StringComparison.Ordinal) ?? false)
      && !string.IsNullOrWhiteSpace(SelectedObservedPath)
      ? SelectedObservedPath : null,
    FileOffset          = Math.Clamp(FileOffset, 0, 100_000_000),
    PageSize            = Math.Clamp(PageSize, 20, 500),
    ProcessOffset       = Math.Clamp(ProcessOffset, 0, 100_000_000),
    ConnectionOffset    = Math.Clamp(ConnectionOffset, 0, 100_000_000),
    SortField           = Enum.IsDefined(SortField) ? SortField : FilterField.Any,
    ProcessSortField    = Enum.IsDefined(ProcessSortField) ? ProcessSortField : FilterField.Any,
    ConnectionSortField = Enum.IsDefined(ConnectionSortField) ? ConnectionSortField : FilterField.Any,
  };
}

/// <summary>
/// As a positional record, equality compares the Entries array by reference, not by its contents.
/// </summary>
public sealed record DiskQueryPage(
  DiskEntry[] Entries,
  long        TotalMatches,
  string      Root,
  long        Revision,
  bool        Partial);
