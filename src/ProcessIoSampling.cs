/*
 * Turns two samples of a process's cumulative I/O counters into per-second rates, or an invalid
 * zero result when the samples can't be compared.
 */
namespace BrariVo;

internal readonly record struct ProcessIoCounters(
  ulong ReadOperations,
  ulong WriteOperations,
  ulong OtherOperations,
  ulong ReadBytes,
  ulong WriteBytes,
  ulong OtherBytes);

internal static class ProcessIoSampling
{
  /// <summary>
  /// Each rate is a counter difference divided by the elapsed seconds. No previous sample, an
  /// interval outside (0, 3] seconds, or any counter lower than before gives Unknown, which also
  /// avoids unsigned underflow. Example: ReadBytes from 1,000 to 5,000 over 2 s gives 2,000 bytes
  /// per second.
  /// </summary>
  public static ProcessIoMetrics Calculate(
    ProcessIoCounters current,
    ProcessIoCounters? previous,
    DateTime now,
    DateTime? previousAt)
  {
    double seconds = previousAt is { } earlier ? (now - earlier).TotalSeconds : 0;
    if (previous is not { } prior || seconds is <= 0 or > 3 ||
      current.ReadOperations < prior.ReadOperations ||
      current.WriteOperations < prior.WriteOperations ||
      current.OtherOperations < prior.OtherOperations ||
      current.ReadBytes < prior.ReadBytes ||
      current.WriteBytes < prior.WriteBytes ||
      current.OtherBytes < prior.OtherBytes)
      return Unknown(now);

    return new ProcessIoMetrics(
      ReadBytesPerSecond: (current.ReadBytes - prior.ReadBytes) / seconds,
      WriteBytesPerSecond: (current.WriteBytes - prior.WriteBytes) / seconds,
      OtherBytesPerSecond: (current.OtherBytes - prior.OtherBytes) / seconds,
      ReadOperationsPerSecond: (current.ReadOperations - prior.ReadOperations) / seconds,
      WriteOperationsPerSecond: (current.WriteOperations - prior.WriteOperations) / seconds,
      OtherOperationsPerSecond: (current.OtherOperations - prior.OtherOperations) / seconds,
      SampledUtc: now,
      Valid: true);
  }

  /// <summary>
  /// Zero rates with Valid false mark a sample as unknown rather than idle.
  /// </summary>
  public static ProcessIoMetrics Unknown(DateTime at) =>
    new(0, 0, 0, 0, 0, 0, at, Valid: false);
}
