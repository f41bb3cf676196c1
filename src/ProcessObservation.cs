/*
 * One process reading: identity, parent, start time, CPU ticks and working set, with flags marking
 * metrics valid and available by default.
 */
namespace BrariVo;

using System;

internal sealed record ProcessObservation(
    int Pid,
    int ParentPid,
    string Name,
    string ExecutablePath,
    DateTime? StartedUtc,
    long CpuTicks,
    long WorkingSet,
    bool StartTimeEstimated = false,
    bool CpuValid = true,
    bool MemoryValid = true,
    ProcessIoCounters? IoCounters = null,
    bool MetricsAvailable = true);
