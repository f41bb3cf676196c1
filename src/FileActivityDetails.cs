/*
 * Declares immutable records describing file activity, with counts, detection times, paths and
 * before/after disk entries, plus a reference to activity by key.
 */
namespace BrariVo;

public sealed record FileActivityDetails(
    string EntityKey,
    int NotificationCount,
    DateTime FirstDetectedUtc,
    DateTime LastDetectedUtc,
    string OriginalPath,
    string? OriginalOldPath,
    DiskEntry? Before,
    DiskEntry? After,
    string Provenance = "watcher",
    bool IsSummary = false,
    bool MetadataResolved = false,
    bool BeforeIsProvisional = false);

/// <summary>
/// Each key defaults to null, so any subset may be given.
/// </summary>
public sealed record ActivityReference(
    string? EntityKey = null,
    string? ProcessKey = null,
    string? FlowKey = null,
    string? ExecutablePath = null);
