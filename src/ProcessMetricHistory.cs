/*
 * Keeps a short rolling history of per-process CPU, memory, I/O and GPU readings, keyed by entity
 * key with ordinal comparison. Record turns a live entity into one sample per whole second. It
 * replaces the sample for the current second or appends a newer one, then trims the list. Snapshot
 * trims every list, drops emptied ones, and returns array copies. History is capped at 4,096
 * processes, and each list at 30 samples no older than 30 seconds.
 */
namespace BrariVo;

using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class ProcessMetricHistory
{
    public const int MaximumProcesses = 4_096;
    public const int MaximumSamples = 30;
    private readonly Dictionary<string, List<ProcessMetricSample>> history = new(StringComparer.Ordinal);

    public void Record(ProcessEntity entity, DateTime now)
    {
        if (entity.ExitedUtc is not null)
        {
            return;
        }
        if (!history.TryGetValue(entity.Key, out List<ProcessMetricSample>? samples))
        {
            if (history.Count >= MaximumProcesses)
            {
                // At the process cap, the entry whose newest sample is oldest is evicted to make
                // room for the new key.
                string oldest = history.MinBy(pair => pair.Value[^1].SampledUtc).Key;
                history.Remove(oldest);
            }
            history[entity.Key] = samples = new List<ProcessMetricSample>(MaximumSamples);
        }

        // Truncates to the whole second, so 12:00:05.700 and 12:00:05.200 share the 12:00:05.000
        // bucket.
        DateTime bucket = new(now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        // A stale or invalid CPU or memory reading is stored as null, so it reads as unknown
        // rather than as a value.
        double? cpu = entity.CpuValid && Fresh(entity.CpuSampledUtc, now)
            ? entity.CpuPercent
            : null;
        long? memory = entity.MemoryValid && Fresh(entity.MemorySampledUtc, now)
            ? entity.WorkingSet
            : null;
        // A stale I/O or GPU reading is kept but copied with Valid false; null only means the
        // entity had none.
        ProcessIoMetrics? io = entity.Io is { Valid: true } candidate && Fresh(candidate.SampledUtc, now)
            ? candidate
            : entity.Io is null ? null : entity.Io with { Valid = false };
        ProcessGpuMetrics? gpu = entity.Gpu is { Valid: true } candidateGpu && Fresh(candidateGpu.SampledUtc, now)
            ? candidateGpu
            : entity.Gpu is null ? null : entity.Gpu with { Valid = false };
        ProcessMetricSample sample = new(bucket, cpu, memory, io, gpu);
        // A second reading in the same bucket overwrites the first, and a newer bucket appends. An
        // older bucket, from a clock that went back, is dropped.
        if (samples.Count > 0 && samples[^1].SampledUtc == bucket)
        {
            samples[^1] = sample;
        }
        else if (samples.Count == 0 || samples[^1].SampledUtc < bucket)
        {
            samples.Add(sample);
        }
        Prune(samples, now);
    }

    public IReadOnlyDictionary<string, ProcessMetricSample[]> Snapshot(DateTime now)
    {
        // Iterates a copy so that emptied entries can be removed from history inside the loop.
        foreach (KeyValuePair<string, List<ProcessMetricSample>> pair in history.ToArray())
        {
            Prune(pair.Value, now);
            if (pair.Value.Count == 0)
            {
                history.Remove(pair.Key);
            }
        }
        return history.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);
    }

    private static void Prune(List<ProcessMetricSample> samples, DateTime now)
    {
        // Starts past the overflow, so with 32 samples the first 2 go. It then skips samples 30
        // seconds old or more, which sit at the front because buckets are appended in order.
        int first = Math.Max(0, samples.Count - MaximumSamples);
        while (first < samples.Count && (now - samples[first].SampledUtc).TotalSeconds >= 30)
        {
            ++first;
        }
        if (first > 0)
        {
            samples.RemoveRange(0, first);
        }
    }

    private static bool Fresh(DateTime? sampled, DateTime now)
    {
        // Fresh means not in the future and at most 3 seconds old; a missing time is never fresh.
        return sampled is { } utc && utc <= now && (now - utc).TotalSeconds <= 3;
    }
}
