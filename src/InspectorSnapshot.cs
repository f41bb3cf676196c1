/*
 * Positional record bundling an optional process or file with related processes, flows, activity,
 * state and a filter-hidden flag.
 */
namespace BrariVo;

public sealed record InspectorSnapshot(
    string Key,
    ProcessEntity? Process,
    DiskEntry? File,
    ProcessEntity[] RelatedProcesses,
    NetworkFlow[] Connections,
    FileIoFlow[] FileIo,
    SessionActivity[] Activity,
    string State,
    bool HiddenByFilters,
    string? ObservedPath = null);
