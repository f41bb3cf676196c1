/*
 * Collapses process snapshots into one fold per program key, then orders the folds and flattens
 * them into display rows. Fold groups the processes and sums fresh CPU, memory and I/O over live
 * members, keeping the largest fresh GPU figure. Rows takes that output plus the set of expanded
 * keys. The per-process accessors return null when a sample is invalid or stale, or when the
 * process has exited.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo;

/// <summary>
/// Cpu, Memory and Io are null when no live member had a fresh sample, and Live counts the members
/// with no exit time.
/// </summary>
public sealed record ProgramFold(
    string Key,
    string Name,
    string? ExecutablePath,
    ProcessEntity[] Members,
    int Live,
    double? Cpu,
    long? Memory,
    double? Io,
    double? Gpu,
    bool CpuPartial = false,
    bool MemoryPartial = false,
    bool IoPartial = false);

/// <summary>
/// A null Member marks the fold's own row; otherwise the row is that instance listed under the
/// fold.
/// </summary>
public readonly record struct ProgramRow(ProgramFold Fold, ProcessEntity? Member);

public static class ProgramFolds
{
    // Numeric metrics older than three seconds stop counting as live, for folds and
    // their members alike.
    internal static bool Fresh(ProcessEntity p, bool valid, DateTime? sampledUtc, DateTime now)
        => !p.ExitedUtc.HasValue && valid && sampledUtc is { } s && (now - s).TotalSeconds <= 3;

    internal static double? Cpu(ProcessEntity p, DateTime now)
        => Fresh(p, p.CpuValid, p.CpuSampledUtc, now) ? p.CpuPercent : null;

    internal static long? Memory(ProcessEntity p, DateTime now)
        => Fresh(p, p.MemoryValid, p.MemorySampledUtc, now) ? p.WorkingSet : null;

    /// <summary>
    /// The three rates are added into one figure, so read 100, write 50 and other 0 give 150.
    /// </summary>
    internal static double? Io(ProcessEntity p, DateTime now)
        => p.Io is { } m && Fresh(p, m.Valid, m.SampledUtc, now)
            ? m.ReadBytesPerSecond + m.WriteBytesPerSecond + m.OtherBytesPerSecond
            : null;

    internal static double? Gpu(ProcessEntity p, DateTime now)
        => p.Gpu is { } m && Fresh(p, m.Valid, m.SampledUtc, now) ? m.BusyPercent : null;

    // Groups the processes by program and orders the folds by the chosen field;
    // descending reverses that order.
    public static ProgramFold[] Fold(IReadOnlyList<ProcessEntity> sorted, FilterField field, bool descending,
        DateTime now)
    {
        // Partial when some, but not all, live members had a fresh sample.
        static bool partial(int known, ref int live) => known > 0 && known < live;

        var folds = sorted
            .GroupBy(ProcessSceneLayout.GroupKey, StringComparer.Ordinal)
            .Select(group =>
            {
                // GroupBy never yields an empty group, so members[0] always exists; the name and
                // path come from the first member in input order.
                var members = group.ToArray();
                // n, m and k count the live members that had a fresh CPU, memory or I/O sample.
                int live = 0, n = 0, m = 0, k = 0;
                double cpu = 0, io = 0;
                double? gpu = null;
                long memory = 0;
                foreach (var p in members)
                {
                    if (p.ExitedUtc != null) continue;
                    live++;
                    if (Cpu(p, now) is { } c) { cpu += c; n++; }
                    if (Memory(p, now) is { } b) { memory += b; m++; }
                    if (Io(p, now) is { } i) { io += i; k++; }
                    // GPU keeps the largest value instead of a sum, so members at 30 and 45 give
                    // 45.
                    if (Gpu(p, now) is { } g) gpu = Math.Max(gpu ?? g, g);
                }
                // With live 3 and n 2, CpuPartial is true; with n 0, Cpu is null and CpuPartial is
                // false.
                return new ProgramFold(group.Key, members[0].Name, members[0].ExecutablePath, members, live,
                    n > 0 ? cpu : null, m > 0 ? memory : null, k > 0 ? io : null, gpu,
                    partial(n, ref live), partial(m, ref live), partial(k, ref live));
            });

        // Ties fall back to the key, so the order is deterministic whatever property
        // drives it.
        ProgramFold[] ThenKey<TKey>(System.Func<ProgramFold, TKey> key, IComparer<TKey>? comparer = null)
            => (descending ? folds.OrderByDescending(key, comparer) : folds.OrderBy(key, comparer))
                .ThenBy(f => f.Key, StringComparer.Ordinal)
                .ToArray();

        // Missing metrics sort as -1, so folds without a fresh sample come before any real value
        // in ascending order; the default case orders by each fold's smallest PID.
        return field switch
        {
            FilterField.Name => ThenKey(f => f.Name, StringComparer.OrdinalIgnoreCase),
            FilterField.Path => ThenKey(f => f.ExecutablePath ?? "", StringComparer.OrdinalIgnoreCase),
            FilterField.Status => ThenKey(f => f.Live > 0 ? "Live" : "Exited", StringComparer.OrdinalIgnoreCase),
            FilterField.Cpu => ThenKey(f => f.Cpu ?? -1),
            FilterField.Memory => ThenKey(f => f.Memory ?? -1L),
            FilterField.IoRate => ThenKey(f => f.Io ?? -1d),
            FilterField.Gpu => ThenKey(f => f.Gpu ?? -1d),
            _ => ThenKey(f => f.Members.Min(p => p.Pid))
        };
    }

    // A parent expanded into per-instance rows; members keep the fold's order.
    public static ProgramRow[] Rows(ProgramFold[] folds, IReadOnlyCollection<string> expanded)
    {
        var rows = new List<ProgramRow>(folds.Length);
        foreach (var f in folds)
        {
            rows.Add(new ProgramRow(f, null));
            // Single-member folds never get child rows, even when their key is in expanded.
            if (f.Members.Length > 1 && expanded.Contains(f.Key))
                foreach (var p in f.Members)
                    rows.Add(new ProgramRow(f, p));
        }
        return rows.ToArray();
    }
}
