/*
 * Records pairing a set of nullable rate and usage metrics, where a missing reading is null rather
 * than zero, with a sample timestamp.
 */
namespace BrariVo;

public sealed record SpectateMetrics(
    double? CpuPercent,
    double? GpuPercent,
    double? WorkingSet,
    double? IoBytesPerSecond,
    double? ReceiveBytesPerSecond,
    double? SendBytesPerSecond,
    double? FileReadBytesPerSecond,
    double? FileWriteBytesPerSecond,
    bool Partial);

public sealed record SpectateSample(DateTime SampledUtc, SpectateMetrics Metrics);
