/*
 * Declares two immutable positional records that only carry data; records give them value equality
 * and with-expressions.
 */
using System;
using ImGuiNET;
using System.Security.Principal;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Running, ObservedPaths and SampledUtc are nullable, so a missing value stays distinct from false
/// or zero; MoreIsLowerBound qualifies MoreTouched.
/// </summary>
public sealed record ProgramTraceFiles(ProgramTraceScope Scope,
    DateTime? SinceUtc, bool Live, bool? Running, string Error,
    long LostEvents, long DroppedRecords, TraceFileRow[] Rows, int MoreTouched, bool MoreIsLowerBound,
    int? ObservedPaths, DateTime? SampledUtc) { }

/// <summary>
/// The five trailing path fields default to zero or false, so constructors may omit them.
/// </summary>
public sealed record WatchInstrument(SpectateTarget Target, FamilyNode[] Family, TimelineRow[] Files,
    LifetimeRow[] Lifetimes, WatchedFile[] Edits, FamilyEvent[] Log, float[][] CpuLayers,
    string[] CpuLayerNames, double? CpuPeak,
    long DirectWrites, long FamilyWrites, long DirectReads, long FamilyReads,
    int SpawnedRuns, int LiveDescendants, TimelineWindow Window,
    int PathsWritten = 0, int PathsRead = 0, int DirectPathsWritten = 0,
    int DirectPathsRead = 0, bool PathsLimited = false) { }
