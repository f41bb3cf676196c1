/*
 * Runs self-checks for per-process I/O rates, GPU engine attribution, the process table and metric
 * history, using fixed timestamps and counters so that each rate can be worked out by hand. Run
 * feeds ProcessIoSampling, GpuSampler, ProcessTable and ProcessMetricHistory scripted
 * observations, then writes the check count to a JSON file. RunLiveAsync repeats the I/O and GPU
 * paths against the running process and real PDH counters. Any failed expectation throws
 * InvalidOperationException, which stops the run before the JSON file is written.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Runtime.InteropServices;

namespace BrariVo;

public static class ProcessMetricsTests
{
    public static void Run(string runtimeDirectory)
    {
        // Counts passed checks for the JSON report and throws on the first failure, so later
        // checks never run against a broken state.
        int checks = 0;
        void Assert(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("Process metrics: " + message);
            checks++;
        }

        // A fixed UTC base time makes every interval exact, so rates can be compared with ==
        // instead of a tolerance.
        DateTime start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The asserts below read the first three arguments as operation counts and the last three
        // as byte counts.
        var older = new ProcessIoCounters(10, 20, 30, 100, 200, 300);
        var newer = new ProcessIoCounters(12, 24, 36, 120, 240, 360);
        // Over 2 seconds, read bytes go from 100 to 120, so (120-100)/2 = 10; read operations go
        // from 10 to 12, so (12-10)/2 = 1.
        var io = ProcessIoSampling.Calculate(newer, older, start.AddSeconds(2), start);
        Assert(io.Valid && io.ReadBytesPerSecond == 10
            && io.WriteBytesPerSecond == 20 && io.OtherBytesPerSecond == 30,
            "all general I/O byte rates use actual interval");
        Assert(io.ReadOperationsPerSecond == 1
            && io.WriteOperationsPerSecond == 2 && io.OtherOperationsPerSecond == 3,
            "all general I/O operation rates use actual interval");
        Assert(!ProcessIoSampling.Calculate(newer, null, start, null).Valid,
            "first I/O observation is unknown, not idle");
        // The older counters passed as the newer reading make each delta negative.
        Assert(!ProcessIoSampling.Calculate(older, newer, start.AddSeconds(1), start).Valid,
            "counter rollback is invalid");
        // The same counter deltas over 4 seconds must be rejected, while 2 seconds was accepted
        // above.
        Assert(!ProcessIoSampling.Calculate(newer, older, start.AddSeconds(4), start).Valid,
            "gapped I/O interval is invalid");
        Assert(!ProcessIoSampling.Calculate(newer, older, start, start).Valid,
            "zero interval is invalid");
        Assert(ProcessIoSampling.Calculate(older, older, start.AddSeconds(1), start) is { Valid: true,
            ReadBytesPerSecond: 0 }, "valid unchanged counters mean idle");

        // The parser is expected to lowercase the adapter id, keep the physical index in
        // AdapterKey and drop the "#2" instance suffix.
        Assert(GpuSampler.TryParse(
            "pid_42_luid_0x00000000_0x0000ABCD_phys_0_eng_1_engtype_Compute_0#2",
            25, true, out var gpu)
                && gpu is { Pid: 42,
                    AdapterKey: "luid_0x00000000_0x0000abcd_phys_0",
                    EngineKey: "eng_1", EngineType: "Compute_0" },
            "PDH parser preserves adapter/physical engine and removes duplicate suffix");
        Assert(!GpuSampler.TryParse("_Total", 20, true, out _),
            "PDH aggregate row is not attributed to a process");
        Assert(GpuSampler.TryParse("pid_42_luid_0x00000000_0x0000ABCD_phys_0_eng_1_engtype_Compute_0#2",
            double.NaN, true, out var invalidGpu) && !invalidGpu.Valid,
            "nonfinite GPU sample is unknown");

        var attributedIdentity = new GpuProcessIdentity("process:42:stable", 42, start.AddSeconds(-10), false);
        var knownGpuIdentities = new[] { attributedIdentity, new GpuProcessIdentity("process:43:stable", 43, start.AddSeconds(-10), false) };
        var creationTimes = new Dictionary<int, DateTime?> { [42] = attributedIdentity.StartedUtc, [43] = start.AddSeconds(-10) };
        // Same engine (eng_1) at 35 plus the parsed 25 gives 60; sibling is a different engine on
        // the same adapter at 90.
        var same = gpu with { Percent = 35 };
        var sibling = gpu with { EngineKey = "eng_2", Percent = 90 };
        var gpuBatch = new GpuSampleBatch(start.AddSeconds(1), start, [gpu, same, sibling], true, null);
        var associated = GpuSampler.Associate(gpuBatch, knownGpuIdentities, creationTimes);
        Assert(associated[attributedIdentity.Key] is { Valid: true, Engines.Length: 2 }
                && associated[attributedIdentity.Key].Engines.Single(e => e.EngineKey == "eng_1").Percent == 60,
            "duplicate GPU contexts sum within the same physical engine");
        // BusyPercent is the busiest engine (90), not the sum 60 + 90 = 150.
        Assert(associated[attributedIdentity.Key].BusyPercent == 90,
            "independent engine percentages are not summed");
        Assert(!associated[knownGpuIdentities[1].Key].Valid
                && associated[knownGpuIdentities[1].Key].Engines.Length == 0,
            "missing process GPU counters remain unknown");
        // Adapter "a" engine1 sums to 70 + 50 = 120, which is capped at 100 and beats adapter "b"
        // at 80.
        Assert(ProcessGpuMetrics.BusiestEngine([
            new GpuEngineUsage("a", "engine1", "3D", 70),
            new GpuEngineUsage("a", "engine1", "3D", 50),
            new GpuEngineUsage("b", "engine1", "3D", 80)]) == 100,
            "group GPU totals combine same-adapter engines and cap each at100");
        Assert(ProcessGpuMetrics.BusiestEngine([
            new GpuEngineUsage("a", "engine1", "3D", 40),
            new GpuEngineUsage("b", "engine1", "3D", 30)]) == 40,
            "same engine number on different GPUs stays separate");
        // The identity says PID 42 started 10 seconds before start, but the creation-time map
        // reports start, so the counters belong to a different process instance.
        Assert(!GpuSampler.Associate(gpuBatch, [attributedIdentity],
            new Dictionary<int, DateTime?> { [42] = start })[attributedIdentity.Key].Valid,
            "PID reuse during PDH read cannot attach old usage to new process");
        Assert(!GpuSampler.Associate(gpuBatch,
            [attributedIdentity with { StartTimeEstimated = true }], creationTimes)[attributedIdentity.Key].Valid,
            "unverified creation identity is not attributed GPU usage");
        // The process starts 100 ms into the batch interval that runs from start to start+1s, so
        // it was not alive for the whole sample.
        Assert(!GpuSampler.Associate(gpuBatch,
            [attributedIdentity with { StartedUtc = start.AddMilliseconds(100) }],
            new Dictionary<int, DateTime?> { [42] = start.AddMilliseconds(100) })[attributedIdentity.Key].Valid,
            "new process needs a complete GPU sample interval");
        Assert(!GpuSampler.Associate(gpuBatch with { Counters = [gpu with { Valid = false }] },
                [attributedIdentity], creationTimes)[attributedIdentity.Key].Valid,
            "invalid engine cannot masquerade as valid zero");
        Assert(!GpuSampler.Associate(gpuBatch with { Valid = false, Error = "Unavailable" },
                [attributedIdentity], creationTimes)[attributedIdentity.Key].Valid,
            "PDH failure invalidates process GPU measurement");

        var table = new ProcessTable();
        var observation = new ProcessObservation(42, 0, "test", @"C:\test.exe", start,
            0, 100, false, true, true, IoCounters: older);
        // The returned key is the identity used below for ApplyGpu and History lookups.
        string key = table.Upsert(observation, start, start, false);
        Assert(table.Snapshot(start)[0].Io is { Valid: false }, "table requires two I/O measurements");
        // One second later, write bytes go from 200 to 240, giving the 40 bytes per second checked
        // below.
        table.Upsert(observation with { IoCounters = newer, CpuTicks = 10_000_000 },
            start.AddSeconds(1), start, false);
        var one = table.Snapshot(start.AddSeconds(1))[0];
        Assert(one.Io is { Valid: true, WriteBytesPerSecond: 40 } && one.CpuValid,
            "CPU and I/O share one-second sampling");
        // MetricsAvailable false with no I/O counters is treated as an identity-only update that
        // keeps the last rate.
        table.Upsert(observation with { IoCounters = null, MetricsAvailable = false },
            start.AddMilliseconds(1500), start, false);
        Assert(table.Snapshot(start.AddMilliseconds(1500))[0].Io.Valid,
            "identity-only refresh does not invalidate measurements");
        // Null counters together with failed CPU and memory reads count as a measurement failure
        // and clear the I/O value.
        table.Upsert(observation with { IoCounters = null, CpuValid = false, MemoryValid = false },
            start.AddSeconds(2), start, false);
        Assert(table.Snapshot(start.AddSeconds(2))[0].Io is { Valid: false }, "I/O access failure invalidates last value");
        table.Upsert(observation with { IoCounters = newer }, start.AddSeconds(3), start, false);
        Assert(!table.Snapshot(start.AddSeconds(3))[0].Io.Valid, "I/O recovery starts a fresh baseline");
        // Identical counters after the fresh baseline give valid zero rates, not unknown.
        table.Upsert(observation with { IoCounters = newer }, start.AddSeconds(4), start, false);
        var recovered = table.Snapshot(start.AddSeconds(4))[0];
        Assert(recovered.Io is { Valid: true, WriteBytesPerSecond: 0 }, "I/O recovery produces valid idle on second sample");
        table.ApplyGpu(new Dictionary<string, ProcessGpuMetrics>
        {
            [key] = new([new GpuEngineUsage("a", "e", "3D", 20)], start.AddSeconds(4), true, null)
        }, start.AddSeconds(4));
        // This sample is stamped at +3s, older than the +4s sample already applied, so the 20
        // percent value must stay.
        table.ApplyGpu(new Dictionary<string, ProcessGpuMetrics>
        {
            [key] = new([new GpuEngineUsage("a", "e", "3D", 90)], start.AddSeconds(3), true, null)
        }, start.AddSeconds(4));
        Assert(table.Snapshot(start.AddSeconds(4))[0].Gpu?.BusyPercent == 20,
            "older GPU samples cannot replace newer samples");
        // The six upserts fall in five whole seconds (0, 1, 1.5, 2, 3, 4); the test expects five
        // entries, the first with no CPU value yet.
        var history = table.History(start.AddSeconds(4));
        Assert(history[key].Length == 5 && history[key][0].CpuPercent is null
            && history[key][^1].Gpu is { Valid: true },
            "history keeps nullable metrics and merges GPU into current second");
        // After Stop, PID 42 comes back with a later start time and must get a new key.
        table.Stop(42, start, start.AddSeconds(5), start.AddSeconds(5));
        string reused = table.Upsert(observation with { StartedUtc = start.AddSeconds(6), IoCounters = newer },
            start.AddSeconds(6), start.AddSeconds(6), false);
        // GPU data is sent under the old key, which the new instance must not pick up.
        table.ApplyGpu(new Dictionary<string, ProcessGpuMetrics>
        {
            [key] = new([new GpuEngineUsage("a", "e", "3D", 99)], start.AddSeconds(6), true, null)
        }, start.AddSeconds(6));
        var replacement = table.Snapshot(start.AddSeconds(6)).Single(p => p.Key == reused);
        Assert(reused != key && replacement.Gpu is null
                && replacement.Io is { Valid: false },
            "PID reuse cannot inherit GPU/I/O values or baselines");
        // The history array captured earlier must still hold five entries after more updates.
        Assert(table.History(start.AddSeconds(6)).Count == 2
                && history[key].Length == 5,
            "PID reuse gets separate history; published history stays immutable");

        var metadataTable = new ProcessTable();
        // The first sighting has no start time; the second supplies one, yet the key, I/O baseline
        // and history must carry over.
        string preserved = metadataTable.Upsert(observation with { StartedUtc = null },
            start.AddSeconds(2), start.AddSeconds(2), false);
        metadataTable.Upsert(observation with { IoCounters = newer }, start.AddSeconds(3), start, false);
        Assert(metadataTable.Snapshot(start.AddSeconds(3))[0] is { Key: var j, Io.Valid: true }
                && j == preserved && metadataTable.History(start.AddSeconds(3))[preserved].Length == 2,
            "identity metadata upgrade preserves I/O baseline and history");

        var historyTable = new ProcessMetricHistory();
        var sample = one with { Gpu = new ProcessGpuMetrics([new GpuEngineUsage("a", "e", "3D", 30)],
            start, true, null) };
        // Records 41 samples at seconds 0 to 40, while the GPU sample stays stamped at start.
        for (int i = 0; i <= 40; i++)
            historyTable.Record(sample with
            {
                CpuSampledUtc = start.AddSeconds(i),
                MemorySampledUtc = start.AddSeconds(i)
            }, start.AddSeconds(i));
        var snapshot = historyTable.Snapshot(start.AddSeconds(40));
        // A window of the latest 30 samples at second 40 starts at second 11 (11 to 40 inclusive).
        Assert(snapshot[sample.Key].Length == 30 && snapshot[sample.Key][0].SampledUtc == start.AddSeconds(11),
            "history covers latest30seconds with30 samples");
        // The GPU reading from second 0 is 40 seconds old at the last entry and must be reported
        // as unknown.
        Assert(snapshot[sample.Key][^1].Gpu is { Valid: false }, "stale GPU is marked unknown in history");
        // At second 71 the newest sample (second 40) is 31 seconds old, so the snapshot must be
        // empty with no new Record call.
        Assert(historyTable.Snapshot(start.AddSeconds(71)).Count == 0, "history expires even without more observations");
        // Adds 4099 distinct keys; the snapshot must stop at 4096.
        for (int i = 0; i < 4099; i++)
            historyTable.Record(sample with { Key = "history:" + i }, start);
        Assert(historyTable.Snapshot(start).Count == 4096,
            "history process identity count is bounded");

        // The report is written only once every check above has passed.
        Directory.CreateDirectory(runtimeDirectory);
        File.WriteAllText(Path.Combine(runtimeDirectory, "process-metrics-tests.json"),
            JsonSerializer.Serialize(new { ok = true, checks }));
        Console.WriteLine($"PASS {checks} process metric checks.");
    }

    public static async Task RunLiveAsync(string runtimeDirectory)
    {
        Directory.CreateDirectory(runtimeDirectory);
        // The first reading of this process's own counters is the baseline; without I/O counters
        // no rate can be measured.
        var before = ProcessNative.Read(Environment.ProcessId, 0, "Unknown", true);
        if (before.IoCounters is null)
            throw new InvalidOperationException("Own native I/O counters unavailable.");
        DateTime beforeAt = DateTime.UtcNow;
        using var sampler = new GpuSampler();
        // This first Collect runs before the delay, so the Collect call after the write has an
        // earlier reading to compare against.
        sampler.Collect();
        await Task.Delay(1100);
        string probe = Path.Combine(runtimeDirectory, "io-probe-" + Guid.NewGuid().ToString("N") + ".bin");
        // Writing 8 KiB between the two readings ensures write bytes and write operations must
        // rise if the counters work.
        File.WriteAllBytes(probe, new byte[8 * 1024]);
        var after = ProcessNative.Read(Environment.ProcessId, 0, "Unknown", true);
        DateTime afterAt = DateTime.UtcNow;
        File.Delete(probe);
        // before.IoCounters was checked for null above; after.IoCounters.Value throws if the
        // second read returned none.
        var io = ProcessIoSampling.Calculate(after.IoCounters.Value,
            before.IoCounters, afterAt, beforeAt);
        if (!io.Valid || io.WriteOperationsPerSecond <= 0 || io.WriteBytesPerSecond <= 0)
            throw new InvalidOperationException("Own controlled write did not update general I/O counters.");

        var sample = sampler.Collect();
        // Fails when PDH is unavailable or when no counter row holds a usable value.
        if (!sample.Valid || sample.Counters.All(c => !c.Valid))
            throw new InvalidOperationException("GPU PDH live sampling unavailable: " + sample.Error);
        int[] pids = sample.Counters.Select(c => c.Pid).Distinct().ToArray();
        // Start times are read after the GPU sample, so a PID reused in between fails the
        // start-time match inside Associate.
        Dictionary<int, DateTime?> starts = pids.ToDictionary(pid => pid, pid => ProcessNative.ReadStartedUtc(pid));
        // Only PIDs with a readable start time become identities; the others stay in starts but
        // have nothing to match.
        GpuProcessIdentity[] probeIdentities = [.. starts.Where(p => p.Value is not null)
            .Select(p => new GpuProcessIdentity("live:" + p.Key, p.Key, p.Value!.Value))];
        var metrics = GpuSampler.Associate(sample, probeIdentities, starts);
        // At least one counter must be tied to a process whose start time was read, or the live
        // run fails.
        if (!metrics.Values.Any(m => m.Valid))
            throw new InvalidOperationException("No live GPU counters tied to a verified process instance.");
        // The report records the total counter rows, the valid rows, the number of attributed
        // processes and the measured write rates.
        var result = new { ok = true, sample.Counters.Length,
            valid = sample.Counters.Count(c => c.Valid), attributed = metrics.Values.Count(m => m.Valid),
            io.WriteOperationsPerSecond, io.WriteBytesPerSecond };
        File.WriteAllText(Path.Combine(runtimeDirectory, "process-metrics-live.json"), JsonSerializer.Serialize(result));
        Console.WriteLine(JsonSerializer.Serialize(result));
    }
}
