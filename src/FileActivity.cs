using System;

namespace BrariVo
{
    /// One path in the "most active files" ranking, with its parent and leaf.
    public sealed record RankedPath(string Path, string Parent, string Leaf,
                                    long Writes, long Reads, long Changes)
    {
        /// <summary>
        /// Sums only writes, reads and changes, so the total ranks a path by all three counts.
        /// Example: 4 writes, 10 reads and 2 changes give 16.
        /// </summary>
        public long Total => Writes + Reads + Changes;
    }

    /// One process in the "most active actors" ranking, with an optional CPU reading.
    public sealed record RankedActor(string Key, string Name, string Detail,
                                     long Writes, long Reads, double? CpuPercent, bool Watched)
    {
        /// <summary>
        /// Sums only writes and reads; CpuPercent and Watched play no part in the total, so ranking
        /// by it ignores CPU use.
        /// </summary>
        public long Total => Writes + Reads;
    }

    /// A run of identical activity, merged so evidence reads as bursts rather than
    /// hundreds of near-identical rows.
    public sealed record ActivityBurst(DateTime FirstUtc, DateTime LastUtc, BurstKind Kind,
                                       string Actor, string Verb, long Count,
                                       string Path, string Detail, bool Collapsed = false,
                                       string FullPath = "", string ActorKey = null);

    /// What the session actually did.
    public sealed record EventMix(long Reads, long Writes, long Created, long Modified,
                                  long Deleted, long Renamed, bool Traced);
}
