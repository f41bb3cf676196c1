/*
 * Snapshot of processes and activities at a revision, with an optional error, a lost-event count
 * and metric history keyed by string.
 */
using System.Collections.Generic;

namespace BrariVo;

public sealed record ProcessSnapshot(
    long Revision,
    ProcessEntity[] Processes,
    WorldActivity[] Activities,
    string Mode,
    string? Error = null,
    long LostEvents = 0,
    IReadOnlyDictionary<string, ProcessMetricSample[]>? History = null);
