using System.Runtime.InteropServices;

namespace BrariVo;

/// <summary>
/// One process marker's measurement: Valid when at least the readings it needs are known and
/// current, Partial when some reading an overview would use is unknown, Level the 0..1 intensity
/// drawn, and Value the measured figure (percent, bytes or bytes per second).
/// </summary>
public readonly record struct VisualMetric(bool Valid, bool Partial, float Level, double Value);

/// <summary>
/// Fixed scales that turn process measurements into 0..1 levels. CPU is already a share of the
/// whole machine and GPU a share of its busiest engine; RAM is a share of physical memory. Network
/// and disk I/O rates use log2(1 + rate) / 30, the scale the line shader uses, so 1 GiB/s (2^30)
/// reads as full.
/// </summary>
public static class ProcessMetricScale
{
    public static long PhysicalMemoryBytes { get; } = ReadPhysicalMemory();

    public static float Normalize(ProcessMetric metric, double value)
    {
        if (!double.IsFinite(value) || value <= 0) return 0;
        double level = metric switch
        {
            ProcessMetric.Cpu or ProcessMetric.Gpu => value / 100,
            ProcessMetric.Memory => PhysicalMemoryBytes > 0 ? value / PhysicalMemoryBytes : 0,
            _ => Math.Log(1 + value, 2) / 30
        };
        return (float)Math.Clamp(level, 0, 1);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual,
            AvailableVirtual, AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    private static long ReadPhysicalMemory()
    {
        try
        {
            var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            return GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhysical : 0;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without kernel32 (Mono on Linux) the kernel's own figure is read: "MemTotal: n kB".
            string? total = File.Exists("/proc/meminfo")
                ? File.ReadLines("/proc/meminfo").FirstOrDefault(line => line.StartsWith("MemTotal:", StringComparison.Ordinal))
                : null;
            return total is not null && long.TryParse(total.Substring(9).Trim().Split(' ')[0], out long kilobytes)
                ? kilobytes * 1024 : 0;
        }
    }
}

/// <summary>
/// Measures a process marker's members for the metric the pins show. Exited members never count.
/// A resource metric is valid only when every live member has a current reading (sampled within
/// three seconds and not in the future), and its level is the summed figure on its fixed scale.
/// The overview takes the busiest of CPU, GPU, disk I/O and (when monitored) network, eased by a
/// square root so light work still shows; it is valid when any reading is known and partial when
/// any is missing. Held memory is not activity, so it has no part in the overview.
/// </summary>
public static class ProcessActivityMetrics
{
    public static VisualMetric Measure(ProcessEntity[] members, ProcessMetric metric,
        IReadOnlyDictionary<string, NetworkFlow[]> rates, bool networkWindowValid, bool networkEnabled, DateTime now)
    {
        bool Current(DateTime? sample) => sample is { } at && at <= now && (now - at).TotalSeconds <= 3;
        bool CpuKnown(ProcessEntity p) => p.CpuValid && Current(p.CpuSampledUtc);
        bool MemoryKnown(ProcessEntity p) => p.MemoryValid && Current(p.MemorySampledUtc);
        bool GpuKnown(ProcessEntity p) => p.Gpu is { Valid: true } gpu && Current(gpu.SampledUtc);
        bool IoKnown(ProcessEntity p) => p.Io is { Valid: true } io && Current(io.SampledUtc);
        NetworkFlow[] Flows(IEnumerable<ProcessEntity> owners) =>
            owners.SelectMany(p => rates.GetValueOrDefault(p.Key) ?? []).DistinctBy(f => f.Key).ToArray();
        bool NetworkKnown(ProcessEntity p) => networkWindowValid && Flows([p]).All(f => f.RatesValid && !f.IsStale);
        double Traffic(NetworkFlow[] flows) =>
            flows.Sum(f => Math.Max(0, f.SendBytesPerSecond) + Math.Max(0, f.ReceiveBytesPerSecond));
        double IoBytes(ProcessEntity p) => p.Io!.ReadBytesPerSecond + p.Io.WriteBytesPerSecond + p.Io.OtherBytesPerSecond;
        double IoOperations(ProcessEntity p) =>
            p.Io!.ReadOperationsPerSecond + p.Io.WriteOperationsPerSecond + p.Io.OtherOperationsPerSecond;
        double Busiest(IEnumerable<ProcessEntity> owners) => ProcessGpuMetrics.BusiestEngine(owners.SelectMany(p => p.Gpu!.Engines));

        ProcessEntity[] present = members.Where(p => !p.ExitedUtc.HasValue).ToArray();
        if (present.Length == 0) return new VisualMetric(false, false, 0, 0);
        VisualMetric Resource(bool valid, double value) =>
            valid ? new VisualMetric(true, false, ProcessMetricScale.Normalize(metric, value), value) : new VisualMetric(false, false, 0, value);
        switch (metric)
        {
            case ProcessMetric.Cpu:
                return Resource(present.All(CpuKnown), present.Sum(p => (double)p.CpuPercent));
            case ProcessMetric.Memory:
                return Resource(present.All(MemoryKnown), present.Sum(p => (double)p.WorkingSet));
            case ProcessMetric.Gpu:
                return Resource(present.All(GpuKnown), present.All(GpuKnown) ? Busiest(present) : 0);
            case ProcessMetric.Io:
                return Resource(present.All(IoKnown), present.All(IoKnown) ? present.Sum(IoBytes) : 0);
            case ProcessMetric.Network:
                return Resource(present.All(NetworkKnown), Traffic(Flows(present)));
        }

        // Overview: each family is judged from the members whose reading of it is known.
        int known = 0, missing = 0;
        float Family(Func<ProcessEntity, bool> isKnown, Func<ProcessEntity[], float> share)
        {
            ProcessEntity[] measured = present.Where(isKnown).ToArray();
            known += measured.Length;
            missing += present.Length - measured.Length;
            return measured.Length == 0 ? 0 : share(measured);
        }
        float busiest = Math.Max(
            Math.Max(Family(CpuKnown, m => ProcessMetricScale.Normalize(ProcessMetric.Cpu, m.Sum(p => (double)p.CpuPercent))),
                Family(GpuKnown, m => ProcessMetricScale.Normalize(ProcessMetric.Gpu, Busiest(m)))),
            // An operation is work even when it moves no bytes, so operations per second count
            // on the same scale as bytes per second.
            Family(IoKnown, m => Math.Max(ProcessMetricScale.Normalize(ProcessMetric.Io, m.Sum(IoBytes)),
                ProcessMetricScale.Normalize(ProcessMetric.Io, m.Sum(IoOperations)))));
        if (networkEnabled)
            busiest = Math.Max(busiest, Family(NetworkKnown, m => ProcessMetricScale.Normalize(ProcessMetric.Network, Traffic(Flows(m)))));
        return known == 0
            ? new VisualMetric(false, missing > 0, 0, 0)
            : new VisualMetric(true, missing > 0, (float)Math.Sqrt(busiest), busiest);
    }
}
