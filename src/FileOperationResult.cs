using System.Buffers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace BrariVo;

#region Public payloads

/// <summary>
/// Count parameters use -1 to mean "not supplied": each count property then falls back to counting
/// Receipts by outcome, so explicit counts matter when Receipts is truncated.
/// </summary>
public sealed record FileOperationResult(
    FileOperationReceipt[] Receipts,
    bool Aborted,
    int HResult,
    bool Truncated = false,
    int Completed = -1,
    int Skipped = -1,
    int Cancelled = -1,
    int Failed = -1,
    bool UntrackedChanges = false)
{
    public int CompletedCount => Completed >= 0 ? Completed : Receipts.Count(r => r.Outcome == FileOperationOutcome.Completed);
    public int SkippedCount => Skipped >= 0 ? Skipped : Receipts.Count(r => r.Outcome == FileOperationOutcome.Skipped);
    public int CancelledCount => Cancelled >= 0 ? Cancelled : Receipts.Count(r => r.Outcome == FileOperationOutcome.Cancelled);
    public int FailedCount => Failed >= 0 ? Failed : Receipts.Count(r => r.Outcome == FileOperationOutcome.Failed);
    /// <summary>
    /// UntrackedChanges lets a batch report changes even when no receipt shows a completion.
    /// </summary>
    public bool HasChanges => CompletedCount > 0 || UntrackedChanges;
    /// <summary>
    /// Any skip, cancel or failure, a negative HResult or an abort means the batch did not succeed.
    /// </summary>
    public bool Succeeded => !Aborted && HResult >= 0 && SkippedCount == 0 && CancelledCount == 0 && FailedCount == 0;
    public string Summary => $"{CompletedCount:N0} completed, {SkippedCount:N0} skipped, "
                             + $"{CancelledCount:N0} cancelled, {FailedCount:N0} failed."
                             + (Truncated ? " Undo tracking reached its memory limit." : "");
}

/// <summary>
/// What one shell callback or one input ended as. Identity is the destination's identity, kept
/// only when it is proven to be the source's contents; Recycled is the exact bin entry a recycle
/// made, and SourceRecycleId the bin entry a restore or permanent deletion started from.
/// </summary>
public sealed record FileOperationReceipt(
    FileOperationKind Kind,
    string Source,
    string Destination,
    FileOperationOutcome Outcome,
    int HResult,
    bool DestinationExisted,
    FileIdentity? Identity,
    RecycleEntry? Recycled,
    RecycleItemId? SourceRecycleId = null,
    uint Flags = 0,
    string? Problem = null)
{
    /// <summary>
    /// Rough cost in bytes: a fixed 128, two per character of the stored strings, and the
    /// identity's and recycle entry's own figures.
    /// </summary>
    public long MetadataBytes => 128 + 2L * (Source.Length + Destination.Length + (Problem?.Length ?? 0) + (SourceRecycleId?.Value.Length ?? 0))
        + (Identity?.MetadataBytes ?? 0) + (Recycled?.MetadataBytes ?? 0);
}

#endregion
