/*
 * Declares two immutable records that carry display state, one for each spectated target and one
 * for a follow-file lens.
 */
using System.Collections.Generic;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

/// <summary>Immutable presentation state for one spectated target.</summary>
public sealed record SpectateSnapshot(
    SpectateTarget Target,
    string State,
    ProcessEntity[] Instances,
    SpectateMetrics Metrics,
    SpectateSample[] History,
    NetworkFlow[] Connections,
    FileIoFlow[] FileIo,
    SessionActivity[] Activity,
    bool HiddenByFilters);

/// <summary>
/// Record equality compares the flow array and the key sets by reference, so two lenses holding
/// equal contents in separate collections are not equal.
/// </summary>
public sealed record FollowFileLens(
    FollowFileMode Mode,
    string State,
    FileIoFlow[] Flows,
    IReadOnlySet<string> FileKeys,
    IReadOnlySet<string> ContextKeys,
    IReadOnlySet<string> ProcessKeys,
    bool Partial,
    int UnindexedPaths,
    int OutsideRootPaths);
