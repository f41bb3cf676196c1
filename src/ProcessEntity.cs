/*
 * Holds an immutable snapshot of one process with its CPU, memory and optional I/O and GPU
 * metrics.
 */
using System;

namespace BrariVo
{
    /// <summary>
    /// Unless set, CPU and memory are marked valid and start time not estimated.
    /// </summary>
    public sealed record ProcessEntity(
        string Key,
        int Pid,
        int ParentPid,
        string Name,
        string ExecutablePath,
        DateTime StartedUtc,
        DateTime? ExitedUtc,
        float CpuPercent,
        long WorkingSet,
        DateTime ObservedUtc,
        bool StartTimeEstimated = false,
        bool CpuValid = true,
        bool MemoryValid = true,
        DateTime? CpuSampledUtc = null,
        DateTime? MemorySampledUtc = null,
        ProcessIoMetrics? Io = null,
        ProcessGpuMetrics? Gpu = null);
}
