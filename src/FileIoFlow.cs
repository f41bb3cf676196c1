/*
 * Holds one immutable snapshot of file I/O for a single process and path: byte totals, per-second
 * rates, operation counts by kind and outcome, and source and observation timestamps.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace BrariVo;

/// <summary>
/// The trailing parameters default to zero, null or false, so callers can leave them out.
/// </summary>
public sealed record FileIoFlow(
    string Key,
    string ProcessKey,
    int Pid,
    string ProcessName,
    string Path,
    long ReadBytes,
    long WriteBytes,
    double ReadBytesPerSecond,
    double WriteBytesPerSecond,
    bool RatesValid,
    long ReadCount,
    long WriteCount,
    long OpenCount,
    long CloseCount,
    long FlushCount,
    long RenameCount,
    long DeleteCount,
    long CompletedCount,
    long FailedCount,
    long UnknownOutcomeCount,
    DateTime FirstSourceUtc,
    DateTime LastSourceUtc,
    DateTime ObservedUtc,
    string State,
    long PendingCount = 0,
    int? LastStatus = null,
    DateTime? LastReadUtc = null,
    DateTime? LastWriteUtc = null,
    DateTime? LastOtherUtc = null,
    bool IsStale = false,
    FileIoOperation? LastOtherOperation = null,
    DateTime? LastReadObservedUtc = null,
    DateTime? LastWriteObservedUtc = null,
    DateTime? LastOtherObservedUtc = null,
    int? LastNonSuccessStatus = null,
    DateTime? LastFlushUtc = null,
    DateTime? LastFlushObservedUtc = null)
{
    /// <summary>
    /// Mirrors FailedCount alone, so UnknownOutcomeCount and PendingCount are not added in.
    /// </summary>
    public long NonSuccessCount => FailedCount;
    /// <summary>
    /// Not a positional parameter, so it is set only through an object initializer or a with
    /// expression. Its backing field still takes part in the record's generated equality.
    /// </summary>
    internal bool Followed { get; init; }
}
