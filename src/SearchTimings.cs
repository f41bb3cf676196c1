/*
 * Two immutable records carry search timing figures and preparation progress snapshots, and
 * compare by value.
 */
namespace BrariVo
{
    /// <summary>
    /// Only the first five values are required; the rest default to zero or null, so a caller can
    /// leave out figures it did not measure.
    /// </summary>
    public sealed record SearchTimings(
        double PrepareMs,
        double AccessMs,
        int Directories,
        int Items,
        bool Reused,
        double MaxDirectoryMs = 0,
        double MaxItemMs = 0,
        double? HandlerMs = null,
        SearchStep[]? Steps = null,
        int? OrderBuilds = null,
        double? OrderBuildMs = null,
        int? OrderBuildsRefused = null,
        double? OverlayMs = null,
        int? Selections = null,
        double? SelectionMs = null,
        int? Sorts = null,
        double? SortMs = null,
        double? CatchUpMs = null,
        double? LockWaitMs = null,
        double? GcPauseMs = null,
        bool? Streamed = null,
        long? OrderCacheBytes = null);

    /// <summary>
    /// Only Stage must be given; the other values default to empty or zero.
    /// </summary>
    public sealed record SearchPreparationProgress(
        string Stage,
        string Root = "",
        int Batch = 0,
        int RawRows = 0,
        int Eligible = 0,
        double ElapsedMs = 0);
}
