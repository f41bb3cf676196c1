using System;

namespace BrariVo;

// Pure data between the Timeline analysis and the GUI. TimelineRow is one
// attribution node (a directory, or the pooled "Other" line) with its per-bin
// transfer rate; TimelineWindow describes the time axis. No engine or ImGui
// types, and no measurement in the declarations — the per-bin arrays are plain
// float rates derived from the Profiling's whole-byte buckets.

/// <summary>One line on the timeline.</summary>
public sealed record TimelineRow(
    string Key,                 // path key (CompareKey casing); also the tiebreak/sort identity
    string Path,                // display path
    string Parent,              // display parent directory, "" at the drive root
    string Leaf,                // final path component
    float[] Writes,             // bytes/s per bin, oldest first
    float[] Reads,
    float[] Changes,            // metadata-change rate
    long WriteTotal,             // byte totals over the whole window
    long ReadTotal,
    long ChangeTotal,
    bool Direct = false)
{
    /// <summary>Total byte volume over the window — rank and label source.</summary>
    public long Total => WriteTotal + ReadTotal + ChangeTotal;
}

/// <summary>The sampled range: a right edge, a bin count, and a bin width.</summary>
public sealed record TimelineWindow(DateTime EndUtc, int Bins, double BinSeconds)
{
    /// <summary>
    /// The window's left edge is the right edge minus the bin count times the bin width; for
    /// example 60 bins of 0.5 s ending at 12:00:30 start at 12:00:00. Bin 0 of each row's arrays
    /// begins here.
    /// </summary>
    public DateTime StartUtc => EndUtc - TimeSpan.FromSeconds(Bins * BinSeconds);
    /// <summary>
    /// The window length in seconds is the same product, so 60 bins of 0.5 s span 30 seconds.
    /// </summary>
    public double Seconds => Bins * BinSeconds;
}
