/*
 * Immutable record carrying one prepared investigation result: request, entity arrays, counts,
 * coverage text, optional inspector and spectate views, and three key sets.
 */
using System;
using System.Collections.Generic;

namespace BrariVo;

public sealed record InvestigationSnapshot(
    long Revision,
    int Generation,
    DateTime PreparedUtc,
    InvestigationRequest Request,
    ProcessEntity[] Processes,
    DiskEntry[] Files,
    NetworkFlow[] Connections,
    SessionActivity[] Activity,
    InvestigationCounts Counts,
    string FileCoverage,
    InspectorSnapshot? Inspector,
    SpectateSnapshot? Spectate,
    IReadOnlySet<string> MatchingKeys,
    IReadOnlySet<string> ContextKeys,
    IReadOnlySet<string> SpectateKeys,
    bool SourceResultsLimited = false,
    FollowFileLens? FollowFiles = null)
{
    /// <summary>
    /// Shared default instance built once: zero revision and generation, DateTime.MinValue, empty
    /// arrays and sets, and the no-folder coverage text; the last two parameters keep their
    /// defaults.
    /// </summary>
    public static InvestigationSnapshot Empty { get; } = new(0,
        0,
        DateTime.MinValue,
        new InvestigationRequest(),
        Array.Empty<ProcessEntity>(),
        Array.Empty<DiskEntry>(),
        Array.Empty<NetworkFlow>(),
        Array.Empty<SessionActivity>(),
        new InvestigationCounts(0, 0, 0, 0),
        "No folder selected",
        null,
        null,
        new HashSet<string>(),
        new HashSet<string>(),
        new HashSet<string>());
}
