/*
 * Immutable records carry name-search output: each hit describes one file or directory, and a
 * results record wraps hits with totals, paging and index state.
 */
namespace BrariVo;

public sealed record NameHit(
    string Path,
    string Name,
    bool IsDirectory,
    long Bytes,
    DateTime? ModifiedUtc,
    string Root,
    DateTime ScannedUtc,
    bool Live = false,
    bool SizeKnown = true);

public sealed record NameResults(
    string Query,
    NameHit[] Hits,
    int Total,
    bool TotalCapped,
    int Roots,
    long Entries,
    string State,
    bool Live = false,
    int Offset = 0,
    bool HasMore = false,
    bool SortAvailable = true,
    string DateMetadataState = "saved",
    string QueryToken = "",
    string IndexRevision = "",
    bool RevisionExpired = false,
    SearchTimings? Timings = null,
    string PageCursor = "",
    bool FiltersAvailable = true,
    bool ScopeAvailable = true,
    bool Indexing = false)
{
    /// <summary>
    /// Builds a zero-hit result; every optional field keeps its default, so HasMore and Indexing
    /// are false.
    /// </summary>
    public static NameResults Empty(string query, string state)
        => new(query, Array.Empty<NameHit>(), 0, false, 0, 0, state);
}
