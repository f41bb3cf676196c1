using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrariVo;

// The runtime's one-way tracing command slot (stage 3.5). The sole writer, the app, changes
// these fields only by appending to the monitor's event log (`TracingCommanded`); the
// runtime applies them as events are drained, in log order. Versioned and forward-
// compatible: an unknown Version, a non-increasing RequestId, or a negative generation is
// ignored wholesale and traced — the log keeps the last acceptable command.
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record TracingCommand(
    int Version,
    long RequestId,
    bool Processes,
    bool Network,
    long ProcessGeneration,
    long NetworkGeneration,
    bool FileIo = false,
    long FileIoGeneration = 0,
    string[]? FileIoRoots = null,
    string? RuntimeExclusion = null,
    string[]? FileIoPrograms = null)
{
    /// <summary>
    /// Acceptable requires an exact match, so a row written under any other version is rejected,
    /// older or newer alike.
    /// </summary>
    internal const int CurrentVersion = 4;

    // File I/O is root-scoped (stage 5.5). The hash is OrdinalIgnoreCase because paths
    // and executable names are case-insensitive.
    public bool Equals(TracingCommand? other) =>
        other is not null &&
        Version == other.Version &&
        RequestId == other.RequestId &&
        Processes == other.Processes &&
        Network == other.Network &&
        ProcessGeneration == other.ProcessGeneration &&
        NetworkGeneration == other.NetworkGeneration &&
        FileIo == other.FileIo &&
        FileIoGeneration == other.FileIoGeneration &&
        (FileIoRoots ?? []).SequenceEqual(other.FileIoRoots ?? [], StringComparer.OrdinalIgnoreCase) &&
        (FileIoPrograms ?? []).SequenceEqual(other.FileIoPrograms ?? [], StringComparer.OrdinalIgnoreCase) &&
        string.Equals(RuntimeExclusion, other.RuntimeExclusion, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Must stay in step with Equals: null and empty arrays both count as length 0 here, matching
    /// the ?? [] in Equals.
    /// </summary>
    public override int GetHashCode()
    {
        // HashCode is randomly seeded per process, so this value must never be persisted or sent
        // across to the runtime.
        HashCode hash = new();
        hash.Add(Version);
        hash.Add(RequestId);
        hash.Add(Processes);
        hash.Add(Network);
        hash.Add(ProcessGeneration);
        hash.Add(NetworkGeneration);
        hash.Add(FileIo);
        hash.Add(FileIoGeneration);
        // Each string hashes with the same OrdinalIgnoreCase comparer Equals uses, so records
        // equal under case folding always share a hash code.
        hash.Add(RuntimeExclusion, StringComparer.OrdinalIgnoreCase);
        // The length goes in before the elements, so a root list and a program list that split the
        // same strings differently still hash apart.
        hash.Add(FileIoRoots?.Length ?? 0);
        foreach (string root in FileIoRoots ?? [])
            hash.Add(root, StringComparer.OrdinalIgnoreCase);
        hash.Add(FileIoPrograms?.Length ?? 0);
        foreach (string name in FileIoPrograms ?? [])
            hash.Add(name, StringComparer.OrdinalIgnoreCase);
        return hash.ToHashCode();
    }

    // An old command log row (v3, no file-I/O fields) deserializes with FileIo false
    // and FileIoGeneration 0; the validity check below treats the generation like the
    // others (an acceptable apply re-applies at generation 0 — a fresh start).
    internal bool Acceptable(long lastRequest) =>
        Version == CurrentVersion &&
        RequestId > lastRequest &&
        ProcessGeneration >= 0 &&
        NetworkGeneration >= 0 &&
        FileIoGeneration >= 0 &&
        (!FileIo || TracingCoordinator.ValidFileIoScope(FileIoRoots ?? [], FileIoPrograms ?? [], RuntimeExclusion));
}
