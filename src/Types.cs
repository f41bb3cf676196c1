/*
 * Records that carry a disk-space breakdown, filter queries and spectate or saved-investigation
 * targets. Normalize clamps a query to defined enum values and fixed size limits.
 */
using System.Text.Json.Serialization;

namespace BrariVo;

public sealed record SpaceComposition(
    string Path,
    DateTime PreparedUtc,
    long Bytes,
    long Files,
    DiskEntry[] Largest,
    SizeShare[] Extensions,
    SizeShare[] Ages,
    DuplicateGroup[] Duplicates,
    long DuplicateExtraBytes,
    long DuplicateCopies,
    long DuplicateGroups,
    SizeShare Archives,
    SizeShare Regenerable,
    SizeShare[] RegenerableKinds,
    bool Partial,
    string State)
{
    /// <summary>
    /// Builds a placeholder with zero totals, a MinValue timestamp, empty collections and Partial
    /// set to true, carrying only the path and a state string.
    /// </summary>
    public static SpaceComposition Empty(string path, string state) => new(
        path, DateTime.MinValue, 0, 0, Array.Empty<DiskEntry>(), Array.Empty<SizeShare>(), Array.Empty<SizeShare>(),
        Array.Empty<DuplicateGroup>(), 0, 0, 0, new SizeShare("archives", 0, 0), new SizeShare("regenerable", 0, 0),
        Array.Empty<SizeShare>(), true, state);
}

public sealed record FilterClause(FilterField Field, FilterOperator Operator, string[] Values, bool Exclude = false);

public sealed record FilterQuery
{
    public FilterDomain Domain { get; init; }
    public string Text { get; init; } = "";
    public FilterClause[] Clauses { get; init; } = Array.Empty<FilterClause>();
    public FilterDisplayMode DisplayMode { get; init; }
    /// <summary>
    /// A query counts as active when it leaves the All domain or carries text or clauses.
    /// </summary>
    public bool IsActive => Domain != FilterDomain.All || Text.Length > 0 || Clauses.Length > 0;

    /// <summary>
    /// Undefined enums fall back to All and Dim, and text is cut to 512 characters. Clauses need a
    /// defined field and operator, and the first 24 are taken before blank values are removed. Each
    /// keeps at most 32 values, each cut to 512 characters, so a clause holding only "" and " " is
    /// dropped after being counted.
    /// </summary>
    public FilterQuery Normalize() => this with
    {
        Domain = Enum.IsDefined(Domain) ? Domain : FilterDomain.All,
        DisplayMode = Enum.IsDefined(DisplayMode) ? DisplayMode : FilterDisplayMode.Dim,
        Text = (Text ?? "")[..Math.Min(Text?.Length ?? 0, 512)],
        Clauses = (Clauses ?? Array.Empty<FilterClause>()).Where(c => c != null && Enum.IsDefined(c.Field) && Enum.IsDefined(c.Operator))
            .Take(24)
            .Select(c => c with { Values = (c.Values ?? Array.Empty<string>()).Where(v => !string.IsNullOrWhiteSpace(v)).Take(32).Select(v => v[..Math.Min(v.Length, 512)]).ToArray() })
            .Where(c => c.Values.Length > 0)
            .ToArray()
    };
}

public sealed record SpectateTarget(SpectateKind Kind, string Identity, string Label);

public sealed record SavedInvestigationFilter(string Name, FilterQuery Query);
