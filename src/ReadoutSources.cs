namespace BrariVo;

/// <summary>One instrument, already at its instrument's resting scale.</summary>
public sealed record InstrumentSeries(double[] Values, double? Current, double? Peak);

/// <summary>
/// What the seven instruments and the printed counters read from, as one thing — the
/// recorder's live span while a session records, the canonical one while nothing is. The
/// drawing and the printing both take one of these rather than each reaching for their own
/// source, so there is no seam for the loaded line to climb back over once nothing records.
/// </summary>
public sealed record MachineReadouts(InstrumentSeries Cpu, InstrumentSeries WorkingSets,
    InstrumentSeries FileRequests, InstrumentSeries Changes, InstrumentSeries Processes,
    InstrumentSeries Connections, InstrumentSeries Receive, InstrumentSeries Send,
    int Started, int Exited, long Gaps, double LoopbackShare,
    double ConnectionChurnPerMinute);
