/*
 * Samples per-process GPU engine utilization from Windows performance counters (PDH) and maps it
 * onto tracked process instances. Collect opens one wildcard counter query on first use, and it
 * only yields rates once two collections in a row have succeeded. The previous collection time
 * becomes the window start, and it is cleared on failure or Dispose. Each instance name is parsed
 * by TryParse into a sample. Associate then groups the samples by pid and releases engine usage
 * only to identities whose verified start time precedes that window.
 */
using System.Runtime.InteropServices;

namespace BrariVo;

/// <summary>One per-process engine sample. Percent is a raw engine
/// percentage and may exceed 100 for independently scheduled engines.</summary>
internal sealed record GpuCounterSample(
    int Pid, string AdapterKey, string EngineKey,
    string EngineType, double Percent, bool Valid);

internal sealed record GpuSampleBatch(
    DateTime SampledUtc, DateTime? WindowStartUtc,
    GpuCounterSample[] Counters, bool Valid, string? Error = null);
internal sealed record GpuProcessIdentity(
    string Key, int Pid, DateTime StartedUtc, bool StartTimeEstimated = false);

/// <summary>Samples the documented Windows GPU Engine PDH object.</summary>
internal sealed class GpuSampler : IDisposable
{
    private const uint MoreData = 0x800007d2;
    private const uint FormatDouble = 0x200;
    /// <summary>
    /// Combined with FormatDouble on every read so that engine percentages above 100 are reported
    /// as-is rather than capped.
    /// </summary>
    private const uint NoCap100 = 0x8000;
    private const int MaximumBufferBytes = 16 * 1024 * 1024;
    private const int MaximumCounters = 65_536;
    private nint query;
    private nint counter;
    /// <summary>
    /// Time of the last successful collection, used as the start of the next window; null means the
    /// next batch cannot have rates yet.
    /// </summary>
    private DateTime? previousAt;

    public GpuSampleBatch Collect()
    {
        uint status;
        if (query == IntPtr.Zero)
        {
            status = PdhOpenQueryW(null, UIntPtr.Zero, out query);
            if (status != 0) return Failed("Opening GPU counters", status);
            status = PdhAddEnglishCounterW(
                query, @"\GPU Engine(*)\Utilization Percentage",
                UIntPtr.Zero, out counter);
            if (status != 0)
            {
                // Closes the half-built query and zeroes the handles, so the next Collect retries
                // opening from scratch.
                Dispose();
                return Failed("GPU engine counters unavailable", status);
            }
        }

        status = PdhCollectQueryData(query);
        var at = DateTime.UtcNow;
        if (status != 0)
        {
            // Drops the window so the next success starts a fresh two-sample wait instead of
            // spanning the failed gap.
            previousAt = null;
            return Failed("Collecting GPU counters", status);
        }
        var window = previousAt;
        previousAt = at;
        // The first collection after opening, a failure or Dispose only primes the counters and
        // returns an invalid batch without a window.
        if (window is null)
            return new GpuSampleBatch(at, null, [], false,
                "Waiting for two GPU counter samples.");

        // The size probe and the read can disagree if GPU instances appear in between, so the pair
        // is retried up to four times before falling through to the final invalid batch.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            uint bytes = 0, count = 0;
            // Passing a zero buffer asks only for the required size, so MoreData is the expected
            // status here and anything else is a failure.
            status = PdhGetFormattedCounterArrayW(
                counter, FormatDouble | NoCap100, ref bytes, out count, 0);
            if (status != MoreData || bytes == 0)
                return Failed("Reading GPU counter sizes", status);
            if (bytes > MaximumBufferBytes || count > MaximumCounters)
                return new GpuSampleBatch(at, window, [], false,
                    "GPU counter capacity exceeded; readings are incomplete.");

            var length = checked((int)bytes);
            var pointer = Marshal.AllocHGlobal(length);
            try
            {
                status = PdhGetFormattedCounterArrayW(
                    counter, FormatDouble | NoCap100, ref bytes,
                    out count, pointer);
                // Continuing still runs the finally block, so this buffer is freed before the
                // next, larger one is allocated.
                if (status == MoreData) continue;
                if (status != 0) return Failed("Reading GPU counters", status);

                var itemSize = Marshal.SizeOf<FormattedItem>();
                // The buffer also holds the name strings after the item array, so only the array
                // part is checked against its length; count * itemSize is computed in long and
                // cannot overflow.
                if (count > MaximumCounters || count * itemSize > length)
                    return new GpuSampleBatch(at, window, [], false,
                        "GPU counter response exceeded its buffer.");
                var values = new List<GpuCounterSample>((int)count);
                for (nint i = 0; i < (nint)count; i++)
                {
                    var item = Marshal.PtrToStructure<FormattedItem>(
                        pointer + i * itemSize);
                    var name = Marshal.PtrToStringUni(item.Name);
                    // Status 0 or 1 means valid or new data; other statuses still yield a sample,
                    // but it is marked invalid.
                    if (TryParse(name, item.Value.Value,
                        item.Value.Status <= 1, out var sample))
                        values.Add(sample);
                }
                var elapsed = (at - window.Value).TotalSeconds;
                // Rates are trusted only for a positive window of at most 3 seconds; samples 5
                // seconds apart give an invalid batch that still carries its values.
                var valid = elapsed > 0 && elapsed <= 3 && values.Count > 0;
                return new GpuSampleBatch(
                    at, window, [.. values], valid,
                    valid ? null : "GPU sampling interval is incomplete or"
                                   + " no process counters are available.");
            }
            finally { Marshal.FreeHGlobal(pointer); }
        }
        return new GpuSampleBatch(
            at, window, [], false,
            "GPU instances changed repeatedly during sampling.");
    }

    private static GpuSampleBatch Failed(string operation, uint status) =>
        new(DateTime.UtcNow, null, [], false,
            $"{operation} (PDH 0x{status:X8}).");

    /// <summary>
    /// Expects names like pid_1234_luid_0x1_0x2_phys_0_eng_3_engtype_3D, which yields pid 1234,
    /// adapter luid_0x1_0x2_phys_0, engine eng_3 and type 3D.
    /// </summary>
    internal static bool TryParse(string? name, double percent,
        bool valid, out GpuCounterSample sample)
    {
        sample = null!;
        if (name is null ||
            !name.StartsWith("pid_", StringComparison.OrdinalIgnoreCase))
            return false;
        var luid = name.IndexOf("_luid_",
            StringComparison.OrdinalIgnoreCase);
        var eng = name.IndexOf("_eng_", StringComparison.OrdinalIgnoreCase);
        var type = name.IndexOf("_engtype_",
            StringComparison.OrdinalIgnoreCase);
        // luid < 5 requires at least one character between the "pid_" prefix and "_luid_", and the
        // three markers must appear in order.
        if (luid < 5 || eng <= luid || type <= eng ||
            !int.TryParse(name.AsSpan(4, luid - 4), out var pid) ||
            pid <= 0) return false;
        var engineType = name[(type + 9)..];
        // Strips a numeric instance suffix, so Copy#1 becomes Copy; a non-numeric suffix after '#'
        // is kept.
        var instance = engineType.LastIndexOf('#');
        if (instance >= 0 && int.TryParse(
            engineType.AsSpan(instance + 1), out _))
            engineType = engineType[..instance];
        // A negative or non-finite percent is stored as 0 and the sample is flagged invalid, while
        // Percent itself is never negative.
        sample = new GpuCounterSample(
            pid, name[(luid + 1)..eng].ToLowerInvariant(),
            name[(eng + 1)..type].ToLowerInvariant(), engineType,
            double.IsFinite(percent) ? Math.Max(0, percent) : 0,
            valid && double.IsFinite(percent) && percent >= 0);
        return true;
    }

    internal static IReadOnlyDictionary<string, ProcessGpuMetrics>
        Associate(GpuSampleBatch batch, GpuProcessIdentity[] identities,
            IReadOnlyDictionary<int, DateTime?> verifiedStarts)
    {
        var byPid = batch.Counters.GroupBy(c => c.Pid)
            .ToDictionary(g => g.Key, g => g.ToArray());
        var result = new Dictionary<string, ProcessGpuMetrics>(StringComparer.Ordinal);
        foreach (var identity in identities)
        {
            var error = batch.Error;
            // Guards against pid reuse: the process must have started no later than the window
            // start, and its start must be exact and match the verified start.
            var valid = batch.Valid && batch.WindowStartUtc is { } start &&
                identity.StartedUtc <= start && !identity.StartTimeEstimated &&
                verifiedStarts.TryGetValue(identity.Pid, out var confirmed) &&
                confirmed == identity.StartedUtc;
            // Error messages use ??=, so the first reason found is the one reported.
            if (!valid && error is null)
                error = "GPU sample could not be tied to this process instance" +
                    " for the full interval.";
            if (!byPid.TryGetValue(identity.Pid, out var rows))
            {
                rows = [];
                valid = false;
                error ??= "No GPU engine counters are exposed for this process.";
            }
            if (rows.Any(v => !v.Valid))
            {
                valid = false;
                error ??= "One or more GPU engine samples are unavailable.";
            }
            // Rows sharing an adapter and engine are summed and clamped, e.g. 70 + 45 gives 100;
            // an invalid identity gets an empty engine list.
            var engines = valid
                ? rows.GroupBy(v => (v.AdapterKey, v.EngineKey))
                    .Select(g => new GpuEngineUsage(
                        g.Key.AdapterKey, g.Key.EngineKey,
                        g.First().EngineType,
                        Math.Clamp(g.Sum(v => v.Percent), 0, 100)))
                    .ToArray()
                : [];
            // Identities sharing a Key overwrite each other, and the last one wins.
            result[identity.Key] = new ProcessGpuMetrics(
                engines, batch.SampledUtc, valid, error);
        }
        return result;
    }
    public void Dispose()
    {
        if (query != IntPtr.Zero) PdhCloseQuery(query);
        // Forces the next Collect to reopen the query and wait for two samples again.
        query = counter = IntPtr.Zero;
        previousAt = null;
    }

    /// <summary>
    /// Mirrors the native formatted-value item: a name pointer followed by the value. On 64-bit
    /// this is 24 bytes, because of padding after Status.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FormattedItem
    {
        public nint Name;
        public FormattedValue Value;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FormattedValue
    {
        public uint Status;
        public double Value;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? dataSource, nuint data,
        out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(nint query,
        string path, nuint data, out nint counter);
    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(nint counter,
        uint format, ref uint bytes, out uint count, nint items);
    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(nint query);
}
