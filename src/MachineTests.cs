/*
 * Runs a sequence of self-checks, each of which throws on the first failure and otherwise adds to
 * a pass count, then prints one summary line. The checks cover per-second line storage, parsing of
 * counter instance names, GPU engine aggregation, memory arithmetic, parsing of SMBIOS memory
 * devices, and projection of processes into per-program usage buckets. Native process enumeration
 * and a short MachineSampler run are then checked against the live machine. Several checks share
 * state and depend on order: the SecondLines instance is filled, overwritten and then trimmed, and
 * the projector accumulates twelve observed seconds before its buckets are read.
 */
using System.Runtime.InteropServices;

namespace BrariVo;

/// <summary>The native counters against the machines they run on, and the pure maths
/// behind them.</summary>
public static class MachineTests
{
    /// <summary>One memory device as firmware writes an SMBIOS Type 17 structure, followed
    /// by its string set.</summary>
    internal static byte[] Modules(ushort size, byte form, byte kind, ushort speed,
                                   ushort configured)
    {
        // The 40-byte formatted area uses the SMBIOS Type 17 offsets: type at 0, length at 1, size
        // at 0x0C, form factor at 0x0E, memory type at 0x12, speed at 0x15 and configured speed at
        // 0x20; BitConverter writes the machine's byte order, which is little-endian like the
        // table on the usual hosts.
        var device = new byte[40];
        device[0] = 17; device[1] = (byte)device.Length;
        BitConverter.GetBytes(size).CopyTo(device, 0x0C);
        device[0x0E] = form;
        device[0x12] = kind;
        BitConverter.GetBytes(speed).CopyTo(device, 0x15);
        BitConverter.GetBytes(configured).CopyTo(device, 0x20);
        // One string, "A", ends with its own zero, and the extra zero closes the string set, so a
        // parser can step to the next structure.
        return [.. device, (byte)'A', 0, 0];                                      // the strings' end
    }

    public static void Run(string runtime)
    {
        // Check counts passes and throws InvalidOperationException naming the failed rule, so no
        // later check runs after a failure.
        var checks = 0;
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Machine: " + name);
            checks++;
        }

        // A second left empty is a gap, not a zero.
        var lines = new SecondLines(10);
        // With a 10-second window, a window ending at 104 covers 95..104: 100 holds 1, 101 was
        // never set, 102 holds 3, and NaN at 103 and null at 104 both store gaps.
        lines.Set("a", 100, 1); lines.Set("a", 102, 3); lines.Set("a", 103, double.NaN);
        lines.Set("a", 104, null);
        var seconds = lines.Window("a", 104);
        Check(seconds.Length == 10 && seconds[^5] == 1f && float.IsNaN(seconds[^4])
              && seconds[^3] == 3f && float.IsNaN(seconds[^2]) && float.IsNaN(seconds[^1]),
              "missing seconds stay gaps, never zero");
        // The samples at 103 and 104 are gaps, so the current value falls back to the 3 stored at
        // 102.
        Check(new MachineLine("a", seconds).Current == 3, "a line's current value is its newest sample");
        // Second 112 shares 102's slot (both are 2 modulo 10), so 102's value is gone and the
        // window ending at 112 holds only the 9.
        lines.Set("a", 112, 9);
        Check(lines.Window("a", 112).Where(float.IsFinite).SequenceEqual([9f])
              && float.IsNaN(lines.Window("a", 104)[^3]),
              "a slot reused after the window holds the new second only");
        Check(lines.Window("missing", 112).All(float.IsNaN), "an unknown line is all gaps");
        // A window ending at 130 covers 121..130, where "a" has nothing, so the line is removed.
        lines.Trim(130);
        Check(lines.Count == 0, "lines with nothing in the window are dropped");

        var capped = new SecondLines(5);
        // This creates 532 lines, one new line a second; with a limit of 512, the 20 oldest
        // (l0..l19) are evicted, so l0 reads as gaps while l531 remains.
        for (var i = 0; i < 512 + 20; i++) capped.Set("l" + i, i, i);
        Check(capped.Count == 512 && capped.Window("l0", 531).All(float.IsNaN)
              && capped.Has("l" + 531, 531),
              "at most Limit lines, the stalest dropped first");

        // The disk's instances: "<disk> <volume> <volume>".
        Check(MachineSampler.DiskInstance("0 C:") == (0, "C:")
              && MachineSampler.DiskInstance("1 D: E:") == (1, "D: E:")
              && MachineSampler.DiskInstance("2") == (2, "")
              && MachineSampler.DiskInstance("_Total") == null,
              "physical disk instances name the disk number and its drives");
        // And a processor instance names its group and processor: the row that would order
        // the instances first is the whole machine's, which is no core.
        Check(MachineSampler.CoreOrder("0,3") == 3 && MachineSampler.CoreOrder("1,0") > MachineSampler.CoreOrder("0,63")
              && MachineSampler.CoreOrder("0,_Total") < 0 && MachineSampler.CoreOrder("_Total") < 0,
              "processor instances order by group then index; totals are no core");

        // A GPU engine instance names the adapter and the engine; and one engine's
        // utilisation is summed over its processes, a type's is that of its busiest engine.
        Check(MachineSampler.EngineInstance(@"pid_4_luid_0x00000000_0x0001D3C4_phys_0_eng_3_engtype_VideoDecode")
              is ("luid_0x00000000_0x0001d3c4", "phys_0_eng_3", "VideoDecode")
              && MachineSampler.EngineInstance(@"pid_4_luid_0x0_0x1_phys_0_eng_0_engtype_3D#2")?.Type == "3D"
              && MachineSampler.EngineInstance("_Total") is null,
              "GPU engine instances name the adapter, the engine and its type");
        // On adapter 0xA, engine 0's 3D processes sum to 30+25=55, and engine 1 is at 70, so the
        // 3D type takes the busiest engine, 70. Copy engine 5 sums 80+60=140 and is capped at 100.
        // Adapter keys come out in lower case.
        var gpus = MachineSampler.EngineTypes([
            ("pid_1_luid_0x0_0xA_phys_0_eng_0_engtype_3D", 30),
            ("pid_2_luid_0x0_0xA_phys_0_eng_0_engtype_3D", 25),
            ("pid_1_luid_0x0_0xA_phys_0_eng_1_engtype_3D", 70),
            ("pid_3_luid_0x0_0xA_phys_0_eng_5_engtype_Copy", 80),
            ("pid_3_luid_0x0_0xA_phys_0_eng_5_engtype_Copy", 60),     // a second instance
            ("pid_1_luid_0x0_0xB_phys_0_eng_0_engtype_3D", 5)]);
        Check(gpus["luid_0x0_0xa"]["3D"] == 70 && gpus["luid_0x0_0xa"]["Copy"] == 100
              && gpus["luid_0x0_0xb"]["3D"] == 5,
              "an engine sums its processes (capped at 100); a type is its busiest engine; GPUs stay apart");
        // Lower-to-upper case changes and underscores become spaces, while "3D" has no such break
        // and stays as it is.
        Check(MachineSampler.EngineName("VideoDecode") == "Video Decode"
              && MachineSampler.EngineName("Compute_0") == "Compute 0" && MachineSampler.EngineName("3D") == "3D",
              "engine types read as words");
        // And a process's adapter key is the adapter's, in the counters' form.
        Check(ProgramUsageProjector.AdapterOf("luid_0x00000000_0x0001d3c4_phys_0") == "luid_0x00000000_0x0001d3c4"
              && ProgramUsageProjector.AdapterOf("luid_x") == "luid_x",
              "a process's GPU key matches its adapter's");

        // And an adapter is its LUID, written as those counters write it.
        Check(MachineNative.LuidKey(119748, 0) == "luid_0x00000000_0x0001d3c4",
              "DXGI's LUID is written the way the counters write it");

        // In use is neither available nor, where it is known, modified.
        var memory = new MemoryNow(34359738368, 10737418240, 0, 0, 0, 0, 0, 0, 0, 0, 0);
        // Total 34359738368 minus available 10737418240 gives 23622320128; subtracting the
        // 1073741824 modified bytes as well gives 22548578304, and null means the modified count
        // is unknown and is not subtracted.
        Check(MachineSampler.InUse(memory, 1024L * 1024 * 1024) == 22548578304
              && MachineSampler.InUse(memory, null) == 23622320128,
              "in use is neither available nor modified");

        // Two of four slots, both installed alike and faster than they run. The bytes are
        // as firmware hands the table over: a header, four devices, two of them empty, and
        // the table's end.
        byte[] devices = [
            .. Modules(16384, 9, 26, 3600, 3200), .. Modules(0, 9, 26, 0, 0),
            .. Modules(16384, 9, 26, 3600, 3200), .. Modules(0, 0, 0, 0, 0),
            127, 4, 0, 0, 0, 0];
        // The prefix is the raw SMBIOS header (calling-method byte, version 3.4, revision byte,
        // four-byte table length). The table ends with type 127 of length 4. Slots counts all four
        // Type 17 devices, Used counts the two with a nonzero size, the speed is the configured
        // 3200, and codes 26 and 9 are DDR4 and DIMM.
        var modules = MachineNative.ParseModules([0, 3, 4, 0, .. BitConverter.GetBytes(devices.Length), .. devices]);
        Check(modules is { Slots: 4, Used: 2, SpeedMts: 3200, Kind: "DDR4", FormFactor: "DIMM" },
              "memory slots, modules, configured speed and kind read from the firmware's table");
        // A header whose table length is zero has no devices, and the parser returns null rather
        // than zero slots.
        Check(MachineNative.ParseModules([0, 3, 4, 0, 0, 0, 0, 0]) is null,
              "no memory devices: unknown, not zero slots");

        // Programs are what the processes were, over the shared timeline.
        var projector = new ProgramUsageProjector();
        // A fixed UTC origin makes every bucket boundary below an exact offset from start.
        var start = new DateTime(2026, 10, 12, 12, 0, 0, DateTimeKind.Utc);
        // Each sample reads `read` bytes a second and writes half of that; stale pushes one of its
        // timestamps ten seconds back; a negative gpu leaves GPU metrics absent, while any other
        // value puts one 3D engine on adapter 0xA.
        ProcessEntity Sample(int pid, string name, DateTime at, float cpu, long memoryBytes,
                             double read = 0, bool stale = false, double gpu = -1) =>
            new ProcessEntity($"process:{pid}:1", pid, 0, name, @"C:\Apps\" + name, start.AddHours(-1), null,
                              cpu, memoryBytes, at, false, true, true, stale ? at.AddSeconds(-10) : at, at,
                              new ProcessIoMetrics(read, read / 2, 0, 0, 0, 0, at, true),
                              gpu < 0 ? null : new ProcessGpuMetrics(
                                  [new GpuEngineUsage("luid_0x0_0xa_phys_0", "eng_0", "3D", gpu)], at, true, null));
        // Two established TCP flows are owned by beta.exe's process, both with zero byte counts.
        Func<DateTime, NetworkFlow[]> flowsAt = at => [
            new NetworkFlow("f1", "process:2:1", 2, "beta.exe", null, "TCP", "10.0.0.2", 5000,
                            "1.1.1.1", 443, "Established", at, at, 0, 0, 0, 0, false, false, null),
            new NetworkFlow("f2", "process:2:1", 2, "beta.exe", null, "TCP", "10.0.0.2", 5001,
                            "1.1.1.1", 443, "Established", at, at, 0, 0, 0, 0, false, false, null)];
        var usage = ProgramUsage.Empty;
        // Each second is observed 300 ms in, so seconds 0..11 fill the buckets for 0-4, 5-9 and
        // part of 10-14.
        for (var second = 0; second < 12; second++)
        {
            var at = start.AddSeconds(second);
            // beta.exe runs throughout, alpha.exe only in seconds 0..2, gamma.exe as two processes
            // in seconds 5..9, and stale.exe every second.
            var entities = new List<ProcessEntity> { Sample(2, "beta.exe", at, 10f, 200, 1000, gpu: 40) };
            if (second < 3) entities.Add(Sample(1, "alpha.exe", at, 60f, 100));   // CPU, no I/O
            if (second is >= 5 and < 10)
            {
                entities.Add(Sample(3, "gamma.exe", at, 20f, 300));               // two processes
                entities.Add(Sample(4, "gamma.exe", at, 30f, 300));               //   of one program
            }
            entities.Add(Sample(9, "stale.exe", at, 99, 1, stale: true));          // CPU stale
            usage = projector.Observe(new ProcessSnapshot(second, [.. entities], [], "", null, 0, null),
                new NetworkSnapshot(second, flowsAt(at), [], "", null, 0, true, false, 0, 0, at), at.AddMilliseconds(300));
            // A second Observe in the same second, even with empty snapshots, must return the same
            // usage unchanged.
            if (second == 4)
                Check(projector.Observe(new ProcessSnapshot(second, [], [], "", null, 0, null), NetworkSnapshot.Empty,
                                        at.AddMilliseconds(600)) == usage,
                      "one sample a second at most");
        }
        // EndUtc lands at start+15 because the newest five-second bucket (10..14) is still
        // filling; the three buckets before the end hold data, and the fourth from the end
        // predates the run.
        Check(usage.Buckets.Length == 720 && usage.EndUtc == start.AddSeconds(15)
              && usage.Buckets[^4] == null,
              "60 buckets ending with the one filling; older ones empty");

        // These times fall in the 0-4, 5-9 and 10-14 buckets respectively.
        var s2 = usage.At(start.AddSeconds(2));
        var s7 = usage.At(start.AddSeconds(7));
        var s11 = usage.At(start.AddSeconds(11));
        Check(s2 != null && s7 != null && s11 != null && usage.At(start.AddSeconds(15)) == null
              && usage.At(start.AddMinutes(-6)) == null,
              "a time finds its bucket; outside the window none");
        // alpha.exe ran at 60% for 3 of the bucket's 5 seconds: 180/5 = 36, ahead of beta.exe's
        // steady 10.
        Check(s2!.Cpu.Select(u => u.Name).SequenceEqual(["alpha.exe", "beta.exe"])
              && Math.Abs(s2.Cpu[0].Value - 36) < 1e-6 && s2.Cpu[0].ProcessKey == "process:1:1",
              "a bucket averages over its seconds (60% for 3 of 5 is 36%), busiest first, and names the process");
        // gamma.exe's two processes add to 20+30 = 50 in each of its five seconds, and the key
        // points at pid 4, the busier one.
        Check(s7!.Cpu[0] is { Name: "gamma.exe", Instances: 2, ProcessKey: "process:4:1" } g
              && Math.Abs(g.Value - 50) < 1e-6,
              "a program's processes add up; the click goes to its busiest");
        // stale.exe's stale CPU leaves it out of CPU, but its memory of 1 may still appear.
        Check(s2.Cpu.All(u => u.Name != "stale.exe") && s2.Memory.All(u => u.Name != "stale.exe" || u.Value == 1),
              "a stale CPU sample is unknown, not counted");
        // 300 + 300 working-set bytes from gamma.exe's two processes.
        Check(s7.Memory[0] is { Name: "gamma.exe", Value: 600 },
              "memory: the working sets of a program's processes");
        // beta.exe reads 1000 a second and writes 500, for a total of 1500.
        Check(s2.Disk is [{ Name: "beta.exe", Value: 1500, Read: 1000, Write: 500 }],
              "disk: reads and writes per second, kept apart too");
        // The process's engine key "luid_0x0_0xa_phys_0" reduces to the adapter key, so only
        // adapter 0xA lists it.
        Check(s2.Of(UsageKind.Gpu, "luid_0x0_0xa") is [{ Name: "beta.exe", Value: 40 }]
              && s2.Of(UsageKind.Gpu, "luid_0x0_0xb").Length == 0,
              "GPU: per adapter");
        // With no byte counts to show, beta.exe's value is its two connections.
        Check(s2.Network is [{ Name: "beta.exe", Value: 2, Connections: true }]
              && !usage.NetworkRates,
              "without rates, network counts connections");
        // By seconds 10..11 only beta.exe is left: alpha.exe stopped at 2, gamma.exe at 9, and
        // stale.exe never counts.
        Check(s11!.Cpu.Select(u => u.Name).SequenceEqual(["beta.exe"]),
              "the filling bucket holds what came so far");

        // Reading this process. The two calls must agree on what this process is.
        // What the system's own process list says of this process is what opening it and
        // adding its counters up would have said: the same creation time, the same image
        // path, the same CPU time, working set and I/O.
        var processes = ProcessNative.Enumerate(true);
        // Read runs after Enumerate, so its CPU time and I/O may only be equal or larger; the
        // check allows bounded growth, including up to 268_435_456 read bytes, and a working-set
        // difference under half.
        var read = ProcessNative.Read(Environment.ProcessId, 0, "Unknown", true);
        var self = processes.FirstOrDefault(x => x.Pid == Environment.ProcessId);
        Check(self is { CpuValid: true, MemoryValid: true, IoCounters: not null }
              && read.IoCounters is { } rio0 && self.IoCounters is { } pio0
              && self.StartedUtc == read.StartedUtc
              && self.ExecutablePath == read.ExecutablePath
              && self.Name == read.Name
              && read.CpuTicks - self.CpuTicks is >= 0 and < 10_000_000
              && self.WorkingSet > 0 && Math.Abs(self.WorkingSet - read.WorkingSet) < read.WorkingSet / 2
              && pio0.ReadBytes <= rio0.ReadBytes && rio0.ReadBytes - pio0.ReadBytes < 268_435_456
              && pio0.ReadOperations <= rio0.ReadOperations,
              "the system's process list reads this process's start, path, CPU time, working set and I/O as opening it does");
        // The parent must also appear in the same enumeration.
        Check(self!.ParentPid > 0 && processes.Any(x => x.Pid == self.ParentPid),
              "and its parent");
        // On Windows, pid 4 is the System process; at least 90% of processes must report a start
        // time.
        Check(processes.Length > 20 && processes.All(x => x.CpuValid && x.MemoryValid)
              && processes.Any(x => x.Pid == 4 && x.Name == "System")
              && processes.Count(x => x.StartedUtc.HasValue) > processes.Length * 0.9,
              "every process is measured, System and services included");
        // Processes can start or exit between the two calls, so the counts may differ by up to
        // five.
        var starts = ProcessNative.StartTimes();
        Check(starts.GetValueOrDefault(Environment.ProcessId) == read.StartedUtc
              && starts.Count >= processes.Length - 5,
              "creation times for every process from one call");

        // Three samples one second apart give the counters rates to compute; each sample's
        // duration is recorded.
        using var sampler = new MachineSampler();
        var durations = new List<double>();
        for (var i = 0; i < 3; i++)
        {
            if (i > 0) Thread.Sleep(1000);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            sampler.Sample(DateTime.UtcNow, false);
            durations.Add(watch.Elapsed.TotalMilliseconds);
        }
        // Build reads what the three samples stored, so it must follow them.
        var snapshot = sampler.Build();
        var cpu = snapshot.Find("cpu");
        var memoryTile = snapshot.Find("memory");
        // The "Logical processors" fact must equal the number of core entries.
        Check(cpu?.Graphs[0].Lines[0].Current is >= 0 and <= 100 && cpu.Cores is { Length: > 0 }
              && cpu.Facts.Any(f => f.Label == "Logical processors"
                                    && f.Value == cpu.Cores.Length),
              "this PC: CPU utilization and every core");
        Check(memoryTile?.Graphs[0].Lines[0].Current is > 0
              && memoryTile.Graphs[0].Max is > 0
              && memoryTile.Graphs[0].Lines[0].Current < memoryTile.Graphs[0].Max,
              "this PC: memory in use below the total");
        Check(snapshot.Resources.Any(r => r.Kind == MachineKind.Disk
              && r.Graphs[0].Lines[0].Current is >= 0 and <= 100),
              "this PC: a disk's active time");
        // Every line of every graph, across all resources, must hold 3600 values.
        Check(snapshot.Resources.All(r => r.Graphs.All(g => g.Lines.All(l => l.Values.Length == 3600))),
              "every line is five minutes of seconds");
        // The snapshot's end must be near now, at most 5 s behind and 2 s ahead.
        Check(snapshot.EndUtc > DateTime.UtcNow.AddSeconds(-5) && snapshot.EndUtc <= DateTime.UtcNow.AddSeconds(2),
              "the snapshot ends at the last sample");
        // Each resource is listed by name and model, with its temperature when one is known.
        var found = string.Join("; ", snapshot.Resources.Select(r => (r.Name + " " + r.Model).Trim()
            + (r.Temperature is { } t ? $" {t:0} C" : "")));
        // The first sample's time is reported on its own and left out of the average of the rest.
        Console.WriteLine($"PASS {checks} machine checks (a sample takes {durations.Skip(1).Average():0} ms, " +
                          $"the first {durations[0]:0} ms; found {found}).");
    }
}
