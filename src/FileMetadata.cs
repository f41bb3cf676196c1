/*
 * Holds an immutable snapshot of file I/O evidence that can be narrowed to one folder subtree, a
 * per-process observation record, and a parser that turns filter text into numbers. Within first
 * checks coverage. A snapshot that is disabled, or whose roots do not contain the folder, comes
 * back disabled with no rows. Otherwise its flows and activities are filtered against the folder
 * with Paths.Under. Filter parsing reads dates as UTC ticks and sizes with unit suffixes.
 */
using System;
using System.Globalization;
using System.Linq;

namespace BrariVo;

public sealed record FileIoSnapshot(
    long Revision,
    string RootPath,
    bool Enabled,
    string Mode,
    string? Error,
    long LostEvents,
    FileIoFlow[] Flows,
    WorldActivity[] Activities,
    DateTime? SampledUtc,
    long UnresolvedPaths = 0,
    long DroppedRecords = 0)
{
    public static FileIoSnapshot Empty { get; } = new(0, "", false, "Stopped", null, 0,
        Array.Empty<FileIoFlow>(), Array.Empty<WorldActivity>(), null, 0, 0);

    public string[] Roots { get; init; } = Array.Empty<string>();
    public string[] Programs { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A non-empty Roots takes precedence. Otherwise the single RootPath is used, or nothing when
    /// it is empty, in which case Covers always returns false.
    /// </summary>
    string[] Covered => Roots.Length == 0
        ? RootPath.Length > 0 ? [RootPath] : Array.Empty<string>()
        : Roots;

    /// <summary>
    /// An empty folder is never covered, even when roots exist.
    /// </summary>
    public bool Covers(string folder) =>
        folder.Length > 0 && Covered.Any(root => Paths.Under(folder, root));

    // Every page refresh is a real subtree projection of the evidence
    // rather than a copied row set.
    public FileIoSnapshot Within(string folder)
    {
        // A snapshot from another probe scope must not be pruned into a
        // plausible-looking empty page. Keep its identity but mark it disabled.
        if (!Enabled || !Covers(folder))
        {
            // The with-copy keeps Revision, Error, counters, Roots and Programs, so the page still
            // shows which probe produced it.
            return this with
            {
                RootPath = folder,
                Enabled = false,
                Flows = Array.Empty<FileIoFlow>(),
                Activities = Array.Empty<WorldActivity>()
            };
        }
        return this with
        {
            RootPath = folder,
            Flows = Flows.Where(f => Paths.Under(f.Path, folder)).ToArray(),
            // Activity without a path is source-wide and cannot be assigned
            // to a subtree, so it is retained alongside rows under the folder.
            Activities = Activities.Where(a => a.Path.Length == 0 || Paths.Under(a.Path, folder)).ToArray(),
        };
    }
}

sealed record FileIoObservation(
    int Pid,
    DateTime? ProcessStartedUtc,
    string ProcessName,
    string Path,
    FileIoOperation Operation,
    long Count,
    long RequestedBytes,
    long Completed,
    long Failed,
    long Unknown,
    long PendingDelta,
    DateTime FirstSourceUtc,
    DateTime SourceUtc,
    int? Status = null,
    DateTime? LastOperationUtc = null,
    int? NonSuccessStatus = null,
    bool Followed = false);

public static class FilterValues
{
    public static bool TryNumber(string value, bool date, out double number)
    {
        number = 0;
        if (date)
        {
            // Text without an offset is taken as UTC, and the result is compared on the tick
            // scale.
            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var at)) return false;
            number = at.UtcTicks;
            return true;
        }
        var text = value.Trim();
        double factor = 1;
        // "B" must stay last because every other suffix also ends in B and would otherwise be cut
        // short.
        foreach (var suffix in new[] { "GiB", "MiB", "KiB", "GB", "MB", "KB", "B" })
            if (text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                // Decimal and binary spellings both use powers of 1024, so "2 MB" gives 2097152.
                factor = suffix.ToUpperInvariant() switch
                {
                    "GIB" or "GB" => 1024.0 * 1024 * 1024,
                    "MIB" or "MB" => 1024.0 * 1024,
                    "KIB" or "KB" => 1024,
                    _ => 1
                };
                text = text[..^suffix.Length].Trim();
                break;
            }
        // A trailing percent sign is dropped without scaling, so "50%" yields 50. The scaled value
        // is stored even when it overflows, and then the method returns false.
        return double.TryParse(text.TrimEnd('%'), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out number) &&
               double.IsFinite(number *= factor);
    }
}
