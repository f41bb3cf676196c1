/*
 * Builds synthetic world states for benchmarks. Create derives processes and network flows from a
 * disk snapshot, Burst applies a batch of file, process and flow changes, and RefreshMeasurements
 * advances revisions and sample times. Each method returns a new record built with `with`, and
 * Burst ends by calling RefreshMeasurements on its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo;

internal sealed record BenchmarkWorld(DiskSnapshot Disk, ProcessSnapshot Processes, NetworkSnapshot Network, SceneOptions Options, bool Dense)
{
    public static BenchmarkWorld Create(DiskSnapshot disk, bool dense, DateTime observedUtc)
    {
        // A sparse world keeps only the disk: no processes, an empty network, and default scene
        // options.
        if (!dense)
        {
            return new BenchmarkWorld(disk, new ProcessSnapshot(0, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Synthetic benchmark"), NetworkSnapshot.Empty, new SceneOptions(), false);
        }

        // Needs at least one non-directory entry with a non-negative Id; otherwise the modulo
        // below divides by zero. Ordinal ordering makes the selection repeatable.
        var groups = disk.Entries.Where(e => !e.IsDirectory && e.Id >= 0).GroupBy(e => e.Parent, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.ToArray()).ToArray();
        var processes = new ProcessEntity[1800];
        for (var i = 0; i < processes.Length; i++)
        {
            // Each run of three processes shares one folder index and name, e.g. i=7 gives folder
            // 2, "Synthetic-002". Folders cycle through the groups first, then move to the next
            // file within a group: with 10 groups, folder 12 picks group 2, file 1.
            var folder = i / 3;
            var entries = groups[folder % groups.Length];
            var path = entries[(folder / groups.Length) % entries.Length].Path;
            // CPU falls between 0.1 and 8.09 percent, and the working set between 16 and 1015 MiB.
            processes[i] = new ProcessEntity("process:benchmark:" + i, 20000 + i, 0, "Synthetic-" + folder.ToString("D3"), path,
                observedUtc.AddMinutes(-2).AddMilliseconds(i), null, .1f + (i * 37 % 800) / 100f, (16 + i * 23 % 1000) * 1024L * 1024L, observedUtc, false, true, true, observedUtc, observedUtc);
        }
        var flows = new NetworkFlow[3600];
        for (var i = 0; i < flows.Length; i++)
        {
            // Flows 2k and 2k+1 belong to process k, so the 3600 flows cover all 1800 processes.
            var process = processes[i / 2];
            // host runs from 0 to 383 and maps to a last octet from 1 to 254, e.g. host 300 gives
            // 198.18.1.47. Every third flow is UDP to port 443; the rest are TCP to 8443.
            var host = i * 53 % 384;
            var peer = $"198.18.{host / 254}.{host % 254 + 1}";
            flows[i] = new NetworkFlow("flow:benchmark:" + i, process.Key, process.Pid, process.Name, process.ExecutablePath,
                i % 3 == 0 ? "UDP" : "TCP", "192.0.2.10", 20000 + i, peer, i % 3 == 0 ? 443 : 8443, "SYNTHETIC",
                observedUtc.AddMinutes(-1), observedUtc, 1_000_000, 2_000_000, 1024 + i * 997 % 8_000_000, 2048 + i * 1709 % 16_000_000, true);
        }
        // The first 96 distinct group keys, in process order, start expanded.
        var expanded = processes.Select(ProcessSceneLayout.GroupKey).Distinct(StringComparer.Ordinal).Take(96).ToHashSet(StringComparer.Ordinal);
        return new BenchmarkWorld(disk, new ProcessSnapshot(1, processes, Array.Empty<WorldActivity>(), "Synthetic benchmark"),
            new NetworkSnapshot(1, flows, Array.Empty<WorldActivity>(), "Synthetic benchmark", Enabled: true, TrafficAvailable: true, SampledUtc: observedUtc),
            new SceneOptions { ExpandedProcessGroups = expanded, NetworkMode = NetworkDisplayMode.AllGrouped }, true);
    }

    /// <summary>
    /// Only revisions and timestamps move; CPU, memory and traffic values stay as they are.
    /// </summary>
    public BenchmarkWorld RefreshMeasurements(DateTime now)
        => this with
        {
            Processes = Processes with
            {
                Revision = Processes.Revision + 1,
                Processes = Processes.Processes.Select(p => p with { CpuSampledUtc = now, MemorySampledUtc = now, ObservedUtc = now }).ToArray()
            },
            Network = Network with { Revision = Network.Revision + 1, SampledUtc = now }
        };

    public (BenchmarkWorld World, int Files, int Processes, int Flows) Burst(DateTime observedUtc)
    {
        // Dense bursts touch 500 files, 250 processes and 250 flows. Sparse bursts touch 1000
        // files only.
        var fileCount = Dense ? 500 : 1000;
        var processCount = Dense ? 250 : 0;
        var flowCount = Dense ? 250 : 0;
        var changed = Disk.Entries.Where(e => e.Id >= 0 && !e.IsDirectory).OrderBy(e => e.Name, StringComparer.Ordinal).ThenBy(e => e.Parent, StringComparer.Ordinal).Take(fileCount).ToArray();
        var changedIds = changed.Select(e => e.Id).ToHashSet();
        var incrementsByPath = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in changed)
        {
            // Every ancestor that Paths.Under accepts gains 4096 for each changed file beneath it.
            // Two changed files in one folder add 8192 to that folder and to each folder above it.
            for (var parent = entry.Parent; parent.Length > 0 && Paths.Under(parent, Disk.Root); parent = Paths.Parent(parent))
            {
                incrementsByPath[parent] = incrementsByPath.GetValueOrDefault(parent) + 4096;
            }
        }
        // Changed files grow in both Bytes and TotalBytes. Their ancestor directories grow only in
        // TotalBytes.
        var entries = Disk.Entries.Select(e => changedIds.Contains(e.Id)
            ? e with { Bytes = e.Bytes + 4096, TotalBytes = e.TotalBytes + 4096, ModifiedUtc = observedUtc }
            : incrementsByPath.TryGetValue(e.Path, out var amount) ? e with { TotalBytes = e.TotalBytes + amount } : e).ToArray();
        var activities = changed.Select((e, i) => new WorldActivity(i + 1, ActivityKind.Modified, e.Path, null, observedUtc, observedUtc, "filesystem-synthetic", "Synthetic benchmark burst")).ToArray();
        var procList = Processes.Processes.Select((p, i) => i < processCount ? p with { CpuPercent = p.CpuPercent + 3, WorkingSet = p.WorkingSet + 32L * 1024 * 1024 } : p).ToArray();
        var flowList = Network.Flows.Select((f, i) => i < flowCount ? f with { SendBytesPerSecond = f.SendBytesPerSecond * 3, ReceiveBytesPerSecond = f.ReceiveBytesPerSecond * 2 } : f).ToArray();
        // Because RefreshMeasurements runs afterward, process and network revisions rise by two
        // per burst. The counts report what was actually changed, which can be fewer than
        // requested.
        return ((this with
        {
            Disk = Disk with { Revision = Disk.Revision + 1, Entries = entries, Activities = activities, Status = Disk.Status with { Bytes = Disk.Status.Bytes + changed.Length * 4096L } },
            Processes = Processes with { Revision = Processes.Revision + 1, Processes = procList },
            Network = Network with { Revision = Network.Revision + 1, Flows = flowList }
        }).RefreshMeasurements(observedUtc), changed.Length, Math.Min(processCount, procList.Length), Math.Min(flowCount, flowList.Length));
    }
}
