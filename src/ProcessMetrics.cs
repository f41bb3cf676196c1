/*
 * Records for one process's sampled I/O rates, per-engine GPU usage, CPU percent and working set,
 * gathered into a timestamped sample; GPU busy percent is the load of the busiest single engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo;

public sealed record ProcessIoMetrics(
    double ReadBytesPerSecond,
    double WriteBytesPerSecond,
    double OtherBytesPerSecond,
    double ReadOperationsPerSecond,
    double WriteOperationsPerSecond,
    double OtherOperationsPerSecond,
    DateTime SampledUtc,
    bool Valid);

public sealed record GpuEngineUsage(
    string AdapterKey,
    string EngineKey,
    string EngineType,
    double Percent);

public sealed record ProcessGpuMetrics(
    GpuEngineUsage[] Engines,
    DateTime SampledUtc,
    bool Valid,
    string? Error = null)
{
    public double BusyPercent => BusiestEngine(Engines);

    /// <summary>
    /// Drops non-finite percents, floors negatives at 0, and sums the entries that share an adapter
    /// and engine key. Each sum is capped at 100 and the largest is returned, or 0 if none remain;
    /// for example, 60 and 70 on one engine give 100.
    /// </summary>
    public static double BusiestEngine(IEnumerable<GpuEngineUsage> engines) =>
        engines
        .Where(e => double.IsFinite(e.Percent))
        .GroupBy(e => (e.AdapterKey, e.EngineKey))
        .Select(g => Math.Clamp(g.Sum(e => Math.Max(0, e.Percent)), 0, 100))
        .DefaultIfEmpty(0)
        .Max();
}

public sealed record ProcessMetricSample(
    DateTime SampledUtc,
    double? CpuPercent,
    long? WorkingSet,
    ProcessIoMetrics Io,
    ProcessGpuMetrics Gpu);
