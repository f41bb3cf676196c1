/*
 * Turns once-per-second process and network samples into per-program usage rankings, grouped into
 * five-second buckets held in a 720-slot ring that spans one hour. Observe skips repeat calls
 * within the same second. When the bucket index changes, it finishes and stores the previous
 * bucket before clearing the running totals. It then adds the sample, and Build combines the
 * stored buckets with the in-progress one. Each bucket ranks up to eight programs per usage kind
 * by their average per-sample value.
 */
namespace BrariVo;

public sealed class ProgramUsageProjector
{
    public const int Buckets = 720, Top = 8;
    public const double BucketSeconds = 5;

    readonly UsageBucket[] ring = new UsageBucket[Buckets];
    /// <summary>
    /// Each entry records which absolute bucket index its ring slot holds, with -1 for never
    /// filled, so Build can reject slots that hold an older lap of the ring.
    /// </summary>
    readonly long[] stamps = Enumerable.Repeat(-1L, Buckets).ToArray();
    readonly Dictionary<string, Use> current = new(StringComparer.Ordinal);
    /// <summary>
    /// The bucket field is the absolute index of the in-progress bucket, and lastSecond suppresses
    /// duplicate calls.
    /// </summary>
    long bucket = -1, lastSecond = -1;
    int samples;
    bool rates;
    ProgramUsage published = ProgramUsage.Empty;

    public static string AdapterOf(string key)
    {
        int marker = key.IndexOf("_phys_", StringComparison.OrdinalIgnoreCase);
        // Because the test is marker <= 0, a key without the marker, or one that starts with it,
        // is returned whole; "A_phys_2" becomes "A".
        return marker <= 0 ? key : key[..marker];
    }

    public ProgramUsage Observe(ProcessSnapshot processes, NetworkSnapshot network, DateTime now)
    {
        long second = now.Ticks / TimeSpan.TicksPerSecond;
        // Returning the cached result keeps samples at no more than one per second, which the
        // averages in Finish rely on.
        if (second == lastSecond) return published;
        lastSecond = second;

        // For example, second 1003 gives floor(200.6) = 200, so seconds 1000 to 1004 all share
        // bucket 200.
        long at = (long)Math.Floor(second / BucketSeconds);
        if (at != bucket)
        {
            // Finish reads current and samples, so it must run before they are cleared.
            if (bucket >= 0 && samples > 0) Store(bucket, Finish(bucket));
            current.Clear(); samples = 0; bucket = at;
        }
        Add(processes, network, now);
        return published = Build(now);
    }

    static bool Fresh(DateTime? sampled, DateTime now)
        => sampled is { } t && Math.Abs((now - t).TotalSeconds) <= 3;

    void Add(ProcessSnapshot processes, NetworkSnapshot network, DateTime now)
    {
        samples++;
        rates = network.Enabled && network.TrafficAvailable;
        var live = processes.Processes.Where(process => process.ExitedUtc == null).ToArray();
        var representative = new Dictionary<string, string>(StringComparer.Ordinal);
        // Instances is reset on every sample, so it reflects the latest live count, while the
        // usage totals keep accumulating across the bucket.
        foreach (var app in current.Values) app.Instances = 0;
        var raw = new Dictionary<(string App, string Adapter, string Engine), double>();

        foreach (var process in live)
        {
            string rep = InstrumentProjector.AppKey(process);
            representative[process.Key] = rep;
            if (!current.TryGetValue(rep, out var use))
                current[rep] = use = new() { Name = process.Name, Path = process.ExecutablePath };
            use.Instances++;

            if (process.CpuValid && Fresh(process.CpuSampledUtc, now))
            { use.Cpu += process.CpuPercent; use.Note(UsageKind.Cpu, process.Key, process.CpuPercent); }
            if (process.MemoryValid && Fresh(process.MemorySampledUtc, now))
            { use.Memory += process.WorkingSet; use.Note(UsageKind.Memory, process.Key, process.WorkingSet); }
            if (process.Io is { Valid: true } io && Fresh(io.SampledUtc, now))
            {
                use.Read += io.ReadBytesPerSecond; use.Write += io.WriteBytesPerSecond;
                use.Note(UsageKind.Disk, process.Key, io.ReadBytesPerSecond + io.WriteBytesPerSecond);
            }
            if (process.Gpu is { Valid: true } gpu && Fresh(gpu.SampledUtc, now))
            {
                foreach (var e in gpu.Engines.Where(e => double.IsFinite(e.Percent)))
                {
                    var key = (rep, AdapterOf(e.AdapterKey), e.EngineKey);
                    raw[key] = raw.GetValueOrDefault(key) + Math.Max(0, e.Percent);
                    use.Note(UsageKind.Gpu, process.Key, e.Percent);
                }
            }
        }
        // Engine percentages are summed over an app's processes, then the busiest engine per
        // adapter is capped at 100 and added. For example, 3D engines at 40 and 30 plus a copy
        // engine at 20 add 70.
        foreach (var group in raw.GroupBy(e => (e.Key.App, e.Key.Adapter)))
            current[group.Key.App].Gpu[group.Key.Adapter] =
                current[group.Key.App].Gpu.GetValueOrDefault(group.Key.Adapter)
                + Math.Min(100, group.Max(e => e.Value));

        if (!network.Enabled) return;
        foreach (var flow in network.Flows)
        {
            string? rep = flow.ProcessKey;
            // Drops flows with no process key or whose process is not live in this sample.
            if (rep == null || !representative.TryGetValue(rep, out var app)) continue;

            // With traffic data, flows add bytes per second; without it, each flow that is not
            // closed counts as one connection.
            if (rates)
            {
                if (!flow.RatesValid || flow.IsStale || !Fresh(flow.LastObservedUtc, now)) continue;
                double bps = flow.ReceiveBytesPerSecond + flow.SendBytesPerSecond;
                current[app].Network += bps; current[app].Note(UsageKind.Network, rep, bps);
            }
            else if (!flow.State.Equals("Closed", StringComparison.OrdinalIgnoreCase))
            { current[app].Network += 1; current[app].Note(UsageKind.Network, rep, 1); }
        }
    }

    UsageBucket Finish(long at)
    {
        // Totals are divided by the sample count, so a CPU total of 150 over 3 samples gives 50.
        double n = Math.Max(1, samples);
        var gpu = current.Values.SelectMany(u => u.Gpu.Keys).Distinct(StringComparer.Ordinal).ToArray()
            .ToDictionary(a => a, a => Rank(UsageKind.Gpu, u => u.Gpu.GetValueOrDefault(a)), StringComparer.Ordinal);
        return new(new DateTime((long)(at * BucketSeconds * TimeSpan.TicksPerSecond), DateTimeKind.Utc),
            Rank(UsageKind.Cpu, u => u.Cpu), Rank(UsageKind.Memory, u => u.Memory),
            Rank(UsageKind.Disk, u => u.Read + u.Write, u => (u.Read, u.Write)),
            Rank(UsageKind.Network, u => u.Network), gpu);

        // Drops zero values and breaks ties by key so the order is stable. The final flag marks
        // network figures as connection counts.
        ProgramUse[] Rank(UsageKind kind, Func<Use, double> value, Func<Use, (double, double)>? parts = null)
            => current.Select(pair => (Key: pair.Key, Use: pair.Value, Value: value(pair.Value) / n))
                .Where(u => u.Value > 0).OrderByDescending(u => u.Value).ThenBy(u => u.Key, StringComparer.Ordinal)
                .Take(Top)
                .Select(u => new ProgramUse(u.Key, u.Use.Name, u.Use.Path, u.Use.Busiest.TryGetValue(kind, out var at) ? at.Item1 : null, u.Value,
                    Math.Max(1, u.Use.Instances), (parts?.Invoke(u.Use).Item1 ?? 0) / n, (parts?.Invoke(u.Use).Item2 ?? 0) / n,
                    kind == UsageKind.Network && !rates)).ToArray();
    }

    void Store(long at, UsageBucket value)
    {
        // A slot is reused every 720 buckets, and stamps tells a current entry apart from a stale
        // one.
        int i = (int)(at % Buckets);
        ring[i] = value;
        stamps[i] = at;
    }

    ProgramUsage Build(DateTime now)
    {
        var values = new UsageBucket[Buckets];
        for (int i = 0; i < Buckets - 1; i++)
        {
            // Positions 0 to 718 hold the preceding buckets, oldest first. With bucket 1000,
            // position 0 maps to bucket 281.
            long at = bucket - (Buckets - 1 - i);
            if (at >= 0)
            {
                int slot = (int)(at % Buckets);
                if (stamps[slot] == at) values[i] = ring[slot];
            }
        }
        // The last position is the live, partial bucket.
        values[^1] = samples > 0 ? Finish(bucket) : null;
        return new(new DateTime((bucket + 1) * (long)(BucketSeconds * TimeSpan.TicksPerSecond), DateTimeKind.Utc), BucketSeconds, values, rates);
    }

    sealed class Use
    {
        public required string Name;
        public string? Path;
        public double Cpu, Memory, Read, Write, Network;
        public int Instances;
        public readonly Dictionary<string, double> Gpu = new(StringComparer.Ordinal);
        public readonly Dictionary<UsageKind, (string Key, double Value)> Busiest = [];

        public void Note(UsageKind kind, string key, double value)
        { if (!Busiest.TryGetValue(kind, out var at) || value > at.Value) Busiest[kind] = (key, value); }
    }
}
