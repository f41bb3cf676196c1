namespace BrariVo;

// Revision lets the renderer/world detect a new whole-state generation without diffing. Focus remains the browser-local cursor.
// ProcessPathsOnly preserves the opening scope. Empty means the original drive/arbitrary-directory semantics: activity coverage adds no extra filter.
public sealed record DiskStatus(string Phase, string Root, long Entries, long Files, long Bytes, long Errors, long Overflows, bool Provisional, string Error = null, double ScanSeconds = 0, bool ProcessPathsOnly = false);

/// <summary>
/// Exploration defaults to null, so readers must treat null as no exploration folders rather than
/// an empty array.
/// </summary>
public sealed record DiskSnapshot(long Revision, string Root, string Focus, DiskEntry[] Entries, WorldActivity[] Activities, DiskStatus Status, ExplorationFolder[] Exploration = null)
{
    /// <summary>
    /// How far these sizes can be trusted, read from the status: a scan still under way, stopped,
    /// failed or limited to some folders is partial; a cached or provisional one may be behind the
    /// disk; entries that could not be read leave it access limited.
    /// </summary>
    public MeasurementState State => Status switch
    {
        { Phase: "Opening" or "Scanning" or "Exploring" or "Resynchronizing" or "Catching up" or "Stopping" or "Cancelled" or "Error" } => MeasurementState.Partial,
        { ProcessPathsOnly: true } => MeasurementState.Partial,
        { Provisional: true } => MeasurementState.Stale,
        { Phase: var phase } when phase.StartsWith("Cached", System.StringComparison.Ordinal) => MeasurementState.Stale,
        { Errors: > 0 } => MeasurementState.AccessLimited,
        _ => MeasurementState.Complete,
    };
}
