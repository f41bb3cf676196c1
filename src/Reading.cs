using System;

namespace BrariVo;

/// <summary>
/// One node in the process-link forest. `Key` is what a member's `familyKeys` entry names;
/// `MemberKeys` is what `influence` carries to walk back down. `Depth` decides indentation.
/// Percent and bytes are null for a string with nothing live to measure — the cap's rule
/// against a flat 0.0% passing for a measurement.
/// </summary>
public sealed record FamilyNode(string Key, string Name, string ExecutablePath, int Depth,
    int Live, int Runs, double? CpuPercent, long? WorkingSet, string[] MemberKeys, bool Root);

/// <summary>
/// One line of the state readout: what probe the capture drew it from, and which of the
/// capture's burst kinds sets its colour (including `BurstKind.None`, the ivory used on any
/// line that isn't a lifecycle one).
/// </summary>
public sealed record FamilyEvent(DateTime Utc, string Text, string Detail, BurstKind Kind);
