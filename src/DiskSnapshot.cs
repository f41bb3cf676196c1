namespace BrariVo;

// Revision lets the renderer/world detect a new whole-state generation without diffing. Focus remains the browser-local cursor.
// ProcessPathsOnly preserves the opening scope. Empty means the original drive/arbitrary-directory semantics: activity coverage adds no extra filter.
public sealed record DiskStatus(string Phase, string Root, long Entries, long Files, long Bytes, long Errors, long Overflows, bool Provisional, string Error = null, double ScanSeconds = 0, bool ProcessPathsOnly = false);

/// <summary>
/// Exploration defaults to null, so readers must treat null as no exploration folders rather than
/// an empty array.
/// </summary>
public sealed record DiskSnapshot(long Revision, string Root, string Focus, DiskEntry[] Entries, WorldActivity[] Activities, DiskStatus Status, ExplorationFolder[] Exploration = null);
