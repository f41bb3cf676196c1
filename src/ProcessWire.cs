/*
 * Declares one flat message record whose Type string says what it carries; most other fields
 * default to null or zero.
 */
namespace BrariVo;

/// <summary>
/// Record equality compares each field by value, but array fields compare by reference. Unless a
/// caller sets them, Capability is "process" and Version is 2.
/// </summary>
internal sealed record ProcessWire(
    string Type,
    string? Token = null,
    ProcessObservation? Entry = null,
    ProcessObservation[]? Entries = null,
    int Pid = 0,
    DateTime? StartedUtc = null,
    DateTime SourceUtc = default,
    string? Error = null,
    long Lost = 0,
    string? Capability = "process",
    long Generation = 0,
    NetworkObservation[]? Network = null,
    double IntervalSeconds = 0,
    int Version = 2,
    long RequestId = 0,
    FileIoObservation[]? FileIo = null,
    long UnresolvedPaths = 0,
    long DroppedRecords = 0);
