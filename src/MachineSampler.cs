/*
 * Takes one reading of the processor, memory, disks, network adapters and graphics adapters each
 * time Sample is called, and stores them in per-second lines keyed by strings such as
 * "disk.0.read". It reads the hardware inventory before the first counters are opened, and again
 * only when asked and at least a minute has passed. Counters open once over all thirteen paths,
 * are collected once per call, and each Sample step then reads its own paths and keeps what it
 * found in fields. Build later turns those fields and lines into a MachineSnapshot. A failure to
 * read the counters becomes the snapshot's error, while inventory and temperature failures become
 * per-part notes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BrariVo;

/// <summary>
/// Samples the machine once a second - processor, memory, every physical disk, network adapter
/// and graphics adapter, with Task Manager's counters - into per-second lines, and builds the
/// snapshot the Performance panels, recipes and MCP read. The hardware inventory (processor
/// identity and topology, memory modules, adapters, disk models) is read on the first sample.
/// </summary>
internal sealed class MachineSampler : IDisposable
{
    /// <summary>The lines' span in seconds.</summary>
    public const int Seconds = 3600;

    /// <summary>
    /// The (*) paths expand to every instance. Each path must be in the list passed to the Counters
    /// constructor in Sample, because Read later looks up results by these same strings.
    /// </summary>
    private const string CpuPath = @"\Processor Information(*)\% Processor Utility";
    private const string PerformancePath = @"\Processor Information(*)\% Processor Performance";
    private const string ModifiedPath = @"\Memory\Modified Page List Bytes";
    private const string DiskIdlePath = @"\PhysicalDisk(*)\% Idle Time";
    private const string DiskReadPath = @"\PhysicalDisk(*)\Disk Read Bytes/sec";
    private const string DiskWritePath = @"\PhysicalDisk(*)\Disk Write Bytes/sec";
    private const string DiskResponsePath = @"\PhysicalDisk(*)\Avg. Disk sec/Transfer";
    private const string ReceivePath = @"\Network Interface(*)\Bytes Received/sec";
    private const string SendPath = @"\Network Interface(*)\Bytes Sent/sec";
    private const string BandwidthPath = @"\Network Interface(*)\Current Bandwidth";
    private const string EnginePath = @"\GPU Engine(*)\Utilization Percentage";
    private const string DedicatedPath = @"\GPU Adapter Memory(*)\Dedicated Usage";
    private const string SharedPath = @"\GPU Adapter Memory(*)\Shared Usage";
    private static readonly TimeSpan InventoryEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Temperatures are refreshed at most this often; the inventory refresh is also time-limited,
    /// but only runs when the caller passes machine.
    /// </summary>
    private static readonly TimeSpan HeatEvery = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Lines are keyed by strings built in the Sample methods, for example "cpu",
    /// "memory.committed", "net.&lt;instance&gt;.send" and "gpu.&lt;adapter&gt;.&lt;type&gt;".
    /// Build reads them back by the same keys.
    /// </summary>
    private readonly SecondLines lines = new(Seconds);
    private readonly CpuProcessorHistory processors = new();

    /// <summary>
    /// Whether each logical processor's and core's last two minutes are kept; only the processor
    /// grids read them, so they are off until a view asks.
    /// </summary>
    public bool ProcessorHistory { get; set; }
    /// <summary>
    /// Created on the first Sample and set back to null by Dispose, so a Sample after Dispose opens
    /// the counters again.
    /// </summary>
    private MachineNative.Counters? counters;
    /// <summary>
    /// Stays at -1 until a Sample succeeds. While it is negative, Build returns the empty snapshot,
    /// and ReadHeat reads the disk lines at second 0.
    /// </summary>
    private long second = -1;
    private string? error;

    // The inventory, read on the first sample and again at most once a minute when asked.
    private DateTime inventoryUtc = DateTime.MinValue;
    private CpuFacts? cpu;
    private CpuTopology? topology;
    private MemoryModules? modules;
    private GpuAdapterInfo[] adapters = [];
    /// <summary>
    /// Caches each disk's model by disk number for ReadHeat. Every inventory read clears it, so
    /// models are fetched again after a refresh.
    /// </summary>
    private readonly Dictionary<int, (string Model, bool Spinning)> diskModels = new();
    /// <summary>
    /// Keyed by the part names "cpu", "memory", "gpu" and "heat". Read removes an entry as soon as
    /// that part reads without failing.
    /// </summary>
    private readonly Dictionary<string, string> notes = new(StringComparer.Ordinal);

    // What the last sample found.
    private CpuLogicalProcessor[] logical = [];
    /// <summary>
    /// Maps each logical processor key to its utilisation, or to NaN when the processor has no
    /// reading. SampleProcessor replaces it with a new dictionary each time.
    /// </summary>
    private Dictionary<long, float> readings = new();
    private MemoryNow? memory;
    /// <summary>
    /// Null when the counter reports no instance. InUse then subtracts nothing for modified pages.
    /// </summary>
    private long? modified;
    /// <summary>
    /// Maps disk number to volume text and is rebuilt each sample. Because it is sorted, Build and
    /// ReadHeat visit disks in number order.
    /// </summary>
    private readonly SortedDictionary<int, string> disks = new();
    private readonly SortedDictionary<string, double> bandwidths = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, string[]> engines = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the lower-cased adapter keys that the dedicated and shared memory counters named in
    /// the last sample.
    /// </summary>
    private readonly HashSet<string> adapterMemory = new(StringComparer.Ordinal);
    private DateTime heatUtc = DateTime.MinValue;
    /// <summary>
    /// The temperature caches are never cleared. A disk skipped by ReadHeat keeps its previous
    /// reading, and Build only looks up disks present in the last sample.
    /// </summary>
    private readonly Dictionary<int, (double? Celsius, double? Warning)> diskHeat = new();
    private readonly Dictionary<string, GpuPerf> gpuHeat = new(StringComparer.Ordinal);

    /// <summary>
    /// Takes one sample for the clock second of now. machine re-reads the hardware inventory
    /// when it is more than a minute old, to find devices added since. When the counters cannot
    /// be read at all the snapshot says why.
    /// </summary>
    public void Sample(DateTime now, bool machine)
    {
        // Gives whole seconds since DateTime's zero. For example, 125,000,000 ticks of 100 ns each
        // gives second 12.
        long at = now.Ticks / TimeSpan.TicksPerSecond;
        try
        {
            // Because && binds tighter than ||, this reads the inventory on the first call, or
            // when machine is true and the last read is older than a minute. It runs before
            // SampleProcessor because that method uses topology and cpu.
            if (inventoryUtc == DateTime.MinValue || machine && now - inventoryUtc > InventoryEvery) ReadInventory(now);
            counters ??= new MachineNative.Counters([CpuPath, PerformancePath, ModifiedPath, DiskIdlePath, DiskReadPath,
                DiskWritePath, DiskResponsePath, ReceivePath, SendPath, BandwidthPath, EnginePath, DedicatedPath, SharedPath]);
            // Turning a failed collect into a Win32Exception sends it to the catch below. second
            // and the lines then stay at the last good sample.
            if (!counters.Collect()) throw new Win32Exception("Collecting the performance counters failed.");
            // The order matters. SampleDisks fills disks and the "disk.N" lines that ReadHeat
            // reads, so heat comes after them.
            SampleProcessor(at);
            SampleMemory(at);
            SampleDisks(at);
            SampleNetwork(at);
            SampleGpus(at);
            // Trims the lines to the window ending at this second.
            lines.Trim(at);
            // This is reached only when every step above succeeded, so error is cleared only by a
            // complete sample.
            second = at;
            error = null;
            // Runs after second is set, so a spinning disk's check sees this second's active time.
            // Running through Read turns a failure into the "heat" note rather than the snapshot
            // error.
            if (now - heatUtc >= HeatEvery) Read("heat", () => ReadHeat(now));
        }
        catch (Exception failure) when (failure is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            // Only these three exception types are caught; any other propagates to the caller. The
            // lines and second keep their last good values.
            error = "Machine readings unavailable: " + failure.Message;
        }
    }

    /// <summary>One part of the inventory; what keeps it from being read becomes its resource's note.</summary>
    private T? Read<T>(string part, Func<T> read)
    {
        try
        {
            // On success the part's old note is removed. On one of the listed failures the note
            // holds the message and default is returned, so the field reading it becomes null.
            T value = read();
            notes.Remove(part);
            return value;
        }
        catch (Exception failure) when (failure is Win32Exception or COMException or DllNotFoundException or EntryPointNotFoundException)
        {
            notes[part] = failure.Message;
            return default;
        }
    }

    /// <summary>
    /// Wraps the action as a Func returning true, so a part with no result gets the same catch and
    /// note handling; the result is discarded.
    /// </summary>
    private void Read(string part, Action read) => Read(part, () => { read(); return true; });

    private void ReadInventory(DateTime now)
    {
        // Set before the reads, so even a failed inventory waits at least a minute before it is
        // tried again.
        inventoryUtc = now;
        (cpu, topology) = Read("cpu", MachineNative.Processor);
        modules = Read("memory", MachineNative.Modules);
        // Falls back to an empty array so Build can always enumerate adapters.
        adapters = Read("gpu", MachineNative.Adapters) ?? [];
        diskModels.Clear();
    }

    private void SampleProcessor(long at)
    {
        readings = new Dictionary<long, float>();
        double? total = null;
        foreach (var (instance, value) in counters!.Read(CpuPath))
        {
            // Per-processor instances such as "1,3" get a key of 0 or more. "_Total" gives the
            // overall line, and other totals such as "0,_Total" are ignored.
            int key = CoreOrder(instance);
            if (key >= 0) readings[key] = (float)Math.Clamp(value, 0, 100);
            else if (instance == "_Total") total = Math.Clamp(value, 0, 100);
        }
        // The topology's processors are used only when their count matches the readings. Otherwise
        // processors are built from the keys, with no core: key 4099 becomes group 1, index 3.
        logical = topology is { } known && known.Logical.Length == readings.Count
            ? known.Logical.ToArray()
            : readings.Keys.OrderBy(k => k).Select(k => new CpuLogicalProcessor((int)(k / 4096), (int)(k % 4096), null)).ToArray();
        // Every listed processor gets an entry, so a topology processor with no counter reads as
        // NaN.
        foreach (var p in logical) if (!readings.ContainsKey(p.Key)) readings[p.Key] = float.NaN;
        if (ProcessorHistory) processors.Record(at, readings);
        lines.Set("cpu", at, total);
        // Processor performance is the share of the base frequency the cores run at.
        double? performance = counters.Read(PerformancePath).Where(p => p.Instance == "_Total").Select(p => (double?)p.Value).FirstOrDefault();
        // Gives the speed in GHz. For example, a performance of 120 with a base of 2,500 MHz gives
        // 120 × 2500 / 100 / 1000 = 3.0. The value is null when the counter or the base speed is
        // missing.
        lines.Set("cpu.speed", at, performance is { } share && cpu is { BaseMhz: > 0 } facts ? share * facts.BaseMhz / 100 / 1000 : null);
    }

    private void SampleMemory(long at)
    {
        memory = MachineNative.Memory();
        modified = counters!.Read(ModifiedPath).Select(p => (long?)p.Value).FirstOrDefault();
        // Uses the same in-use formula as Build's memory facts, so the graph and the fact agree.
        lines.Set("memory", at, memory is { } now ? InUse(now, modified) : null);
        lines.Set("memory.committed", at, memory?.Committed);
    }

    private void SampleDisks(long at)
    {
        disks.Clear();
        // These three maps are keyed by instance so they pair with the idle-time instances
        // iterated below. A disk missing from a map gets a null point.
        var read = counters!.Read(DiskReadPath).ToDictionary(p => p.Instance, p => p.Value);
        var write = counters.Read(DiskWritePath).ToDictionary(p => p.Instance, p => p.Value);
        var response = counters.Read(DiskResponsePath).ToDictionary(p => p.Instance, p => p.Value);
        foreach (var (instance, idle) in counters.Read(DiskIdlePath))
        {
            // The "_Total" instance does not parse as a disk number and is skipped.
            if (DiskInstance(instance) is not { } disk) continue;
            var (number, volumes) = disk;
            disks[number] = volumes;
            // Active time is what the idle time leaves, as Task Manager shows it.
            lines.Set($"disk.{number}", at, Math.Clamp(100 - idle, 0, 100));
            lines.Set($"disk.{number}.read", at, read.TryGetValue(instance, out double r) ? r : null);
            lines.Set($"disk.{number}.write", at, write.TryGetValue(instance, out double w) ? w : null);
            // Converts seconds per transfer to milliseconds: 0.004 becomes 4.
            lines.Set($"disk.{number}.response", at, response.TryGetValue(instance, out double s) ? s * 1000 : null);
        }
    }

    private void SampleNetwork(long at)
    {
        bandwidths.Clear();
        var send = counters!.Read(SendPath).ToDictionary(p => p.Instance, p => p.Value);
        var bandwidth = counters.Read(BandwidthPath).ToDictionary(p => p.Instance, p => p.Value);
        foreach (var (instance, received) in counters.Read(ReceivePath))
        {
            // A missing bandwidth is stored as 0, and Build then gives the throughput graph no
            // maximum and omits the link speed fact.
            bandwidths[instance] = bandwidth.TryGetValue(instance, out double bits) ? bits : 0;
            // Bytes per second times 8 gives bits per second, matching the bandwidth counter's
            // unit.
            lines.Set($"net.{instance}.receive", at, received * 8);
            lines.Set($"net.{instance}.send", at, send.TryGetValue(instance, out double sent) ? sent * 8 : null);
        }
    }

    private void SampleGpus(long at)
    {
        engines.Clear();
        foreach (var (adapter, types) in EngineTypes(counters!.Read(EnginePath)))
        {
            // Engine types are listed with 3D first, then the rest in ordinal order. Build uses
            // this order for the graphs.
            engines[adapter] = types.Keys.OrderBy(t => t == "3D" ? 0 : 1).ThenBy(t => t, StringComparer.Ordinal).ToArray();
            foreach (var (type, percent) in types) lines.Set($"gpu.{adapter}.{type}", at, percent);
        }
        adapterMemory.Clear();
        foreach (var (path, name) in new[] { (DedicatedPath, "dedicated"), (SharedPath, "shared") })
            foreach (var group in counters.Read(path).GroupBy(p => ProgramUsageProjector.AdapterOf(p.Instance).ToLowerInvariant()))
            {
                adapterMemory.Add(group.Key);
                lines.Set($"gpu.{group.Key}.{name}", at, group.Sum(p => p.Value));
            }
    }

    /// <summary>
    /// Temperatures are read every ten seconds: each graphics adapter's from its driver, each
    /// disk's from the disk - a spinning disk only while it is busy, so it is never woken.
    /// </summary>
    private void ReadHeat(DateTime now)
    {
        heatUtc = now;
        // Only disks found by the last sample are visited, and ReadHeat skips any whose last
        // active time is not above zero when it spins.
        foreach (int number in disks.Keys)
        {
            if (!diskModels.TryGetValue(number, out var model))
            {
                // The model comes from a call with false; the call with true below is used for the
                // temperature. The model is cached until the next inventory read.
                var found = MachineNative.Disk(number, false);
                diskModels[number] = model = (found.Model, found.Spinning);
            }
            // The last point of the window ending at the last second is this second's active time.
            // A null or zero value means a spinning disk is skipped and keeps its old temperature.
            if (model.Spinning && lines.Window($"disk.{number}", second < 0 ? 0 : second)[^1] is not > 0) continue;
            var heat = MachineNative.Disk(number, true);
            diskHeat[number] = (heat.Celsius, heat.Warning);
        }
        // Reads every adapter from the inventory, including adapters that may have no counters.
        foreach (var adapter in adapters) gpuHeat[adapter.Key] = MachineNative.Perf(adapter);
    }

    /// <summary>The snapshot of everything the lines hold, ending with the last sampled second.</summary>
    public MachineSnapshot Build()
    {
        // The error is kept so a failure before the first sample still shows.
        if (second < 0) return MachineSnapshot.Empty with { Error = error };
        long at = second;
        // Every graph line is a window of the same key ending at the last sampled second.
        MachineLine Line(string label, string key) => new(label, lines.Window(key, at));
        var resources = new List<MachineResource>();

        // The history is passed only while ProcessorHistory is on. Otherwise the readings carry no
        // history.
        var usage = BuildProcessorUsage(topology, logical, readings, logical.Length, at, ProcessorHistory ? processors : null);
        var cpuFacts = new List<MachineFact>
        {
            new("Logical processors", MachineUnit.Count, logical.Length),
        };
        if (cpu is { } c)
        {
            cpuFacts.Add(new("Cores", MachineUnit.Count, c.Cores));
            if (c.EfficientCores > 0) cpuFacts.Add(new("Efficient cores", MachineUnit.Count, c.EfficientCores, "", "Cores of the lower efficiency class of a hybrid processor."));
            cpuFacts.Add(new("Sockets", MachineUnit.Count, c.Sockets));
            if (c.BaseMhz > 0) cpuFacts.Add(new("Base speed", MachineUnit.Gigahertz, c.BaseMhz / 1000));
            if (c.L1 > 0) cpuFacts.Add(new("L1 cache", MachineUnit.Bytes, c.L1));
            if (c.L2 > 0) cpuFacts.Add(new("L2 cache", MachineUnit.Bytes, c.L2));
            if (c.L3 > 0) cpuFacts.Add(new("L3 cache", MachineUnit.Bytes, c.L3));
            if (c.Virtualization is { } enabled) cpuFacts.Add(new("Virtualization", MachineUnit.Text, null, enabled ? "Enabled" : "Disabled"));
        }
        if (memory is { } counts)
        {
            cpuFacts.Add(new("Processes", MachineUnit.Count, counts.Processes));
            cpuFacts.Add(new("Threads", MachineUnit.Count, counts.Threads));
            cpuFacts.Add(new("Handles", MachineUnit.Count, counts.Handles));
        }
        // Up time in seconds, taken from the system tick count in milliseconds.
        cpuFacts.Add(new("Up time", MachineUnit.Duration, Environment.TickCount64 / 1000.0));
        resources.Add(new MachineResource("cpu", MachineKind.Cpu, "CPU", cpu?.Name ?? "",
            [new("Utilization", MachineUnit.Percent, 100, [Line("Utilization", "cpu")]),
             new("Speed", MachineUnit.Gigahertz, null, [Line("Speed", "cpu.speed")])],
            [.. cpuFacts], Cores: logical.Select(p => readings.TryGetValue(p.Key, out float v) ? v : float.NaN).ToArray(),
            Note: notes.GetValueOrDefault("cpu") ?? "") { ProcessorUsage = usage });

        if (memory is { } m)
        {
            // For example, a total of 16 GiB, 6 GiB available and 1 GiB modified gives 9 GiB in
            // use.
            long inUse = InUse(m, modified);
            var memoryFacts = new List<MachineFact>
            {
                new("In use", MachineUnit.Bytes, inUse, "", "Neither available nor, where known, modified.", m.Total),
                new("Available", MachineUnit.Bytes, m.Available),
                new("Committed", MachineUnit.Bytes, m.Committed, "", "Memory promised to programs, against the commit limit.", m.CommitLimit),
                new("Cached", MachineUnit.Bytes, m.Cached),
                new("Paged pool", MachineUnit.Bytes, m.Paged),
                new("Non-paged pool", MachineUnit.Bytes, m.NonPaged),
            };
            if (m.Installed > 0) memoryFacts.Add(new("Installed", MachineUnit.Bytes, m.Installed));
            if (modules is { } installed)
            {
                memoryFacts.Add(new("Slots used", MachineUnit.Count, installed.Used, "", "", installed.Slots));
                if (installed.SpeedMts > 0) memoryFacts.Add(new("Speed", MachineUnit.Text, null, $"{installed.SpeedMts} MT/s"));
                if (installed.FormFactor.Length > 0) memoryFacts.Add(new("Form factor", MachineUnit.Text, null, installed.FormFactor));
            }
            MachinePart[] parts =
            [
                new("In use", inUse, "Used by programs, drivers and Windows."),
                new("Modified", modified ?? 0, "Changed pages waiting to be written to disk before they can be reused."),
                new("Available", m.Available, "Free, or holding a cache Windows can hand out at once."),
            ];
            resources.Add(new MachineResource("memory", MachineKind.Memory, "Memory",
                modules is { } kind ? $"{kind.Kind} {kind.FormFactor}".Trim() : "",
                [new("In use", MachineUnit.Bytes, m.Total, [Line("In use", "memory")]),
                 new("Committed", MachineUnit.Bytes, m.CommitLimit > 0 ? m.CommitLimit : null, [Line("Committed", "memory.committed")])],
                [.. memoryFacts], Parts: parts, Note: notes.GetValueOrDefault("memory") ?? ""));
        }

        foreach (var (number, volumes) in disks)
        {
            // Until ReadHeat has read a disk's model, the model is empty and the Type fact is left
            // out.
            var model = diskModels.TryGetValue(number, out var known) ? known : (Model: "", Spinning: false);
            var heat = diskHeat.TryGetValue(number, out var h) ? h : (null, null);
            var facts = new List<MachineFact>();
            if (diskModels.ContainsKey(number)) facts.Add(new("Type", MachineUnit.Text, null, model.Spinning ? "HDD" : "SSD"));
            if (volumes.Length > 0) facts.Add(new("Volumes", MachineUnit.Text, null, volumes));
            resources.Add(new MachineResource($"disk.{number}", MachineKind.Disk,
                volumes.Length > 0 ? $"Disk {number} ({volumes})" : $"Disk {number}", model.Model,
                [new("Active time", MachineUnit.Percent, 100, [Line("Active time", $"disk.{number}")]),
                 new("Transfer rate", MachineUnit.BytesPerSecond, null, [Line("Read", $"disk.{number}.read"), Line("Write", $"disk.{number}.write")]),
                 new("Response time", MachineUnit.Milliseconds, null, [Line("Response time", $"disk.{number}.response")])],
                [.. facts], heat.Celsius, heat.Warning, Note: notes.GetValueOrDefault("heat") ?? ""));
        }

        // A zero bandwidth leaves the graph without a maximum and adds no link speed fact.
        foreach (var (instance, bits) in bandwidths)
            resources.Add(new MachineResource($"net.{instance}", MachineKind.Adapter, instance, "",
                [new("Throughput", MachineUnit.BitsPerSecond, bits > 0 ? bits : null,
                    [Line("Receive", $"net.{instance}.receive"), Line("Send", $"net.{instance}.send")])],
                bits > 0 ? [new("Link speed", MachineUnit.BitsPerSecond, bits)] : []));

        // Every adapter DXGI lists, and any the counters name that it did not.
        foreach (string key in adapters.Select(a => a.Key).Concat(engines.Keys).Concat(adapterMemory).Distinct(StringComparer.Ordinal))
        {
            // Adapters named only by the counters have no info, so they show as "GPU" with no
            // fixed memory maximum.
            var info = adapters.FirstOrDefault(a => a.Key == key);
            // An adapter seen only in the memory counters gets no engine graphs, but still gets
            // its two memory graphs.
            var graphs = (engines.TryGetValue(key, out string[]? types) ? types : [])
                .Select(type => new MachineGraph(EngineName(type), MachineUnit.Percent, 100, [Line(EngineName(type), $"gpu.{key}.{type}")]))
                .ToList();
            graphs.Add(new("Dedicated memory", MachineUnit.Bytes, info is { Dedicated: > 0 } ? info.Dedicated : null, [Line("Dedicated memory", $"gpu.{key}.dedicated")]));
            graphs.Add(new("Shared memory", MachineUnit.Bytes, info is { Shared: > 0 } ? info.Shared : null, [Line("Shared memory", $"gpu.{key}.shared")]));
            var perf = gpuHeat.TryGetValue(key, out var p) ? p : default;
            var facts = new List<MachineFact>();
            if (info is { Dedicated: > 0 }) facts.Add(new("Dedicated memory", MachineUnit.Bytes, info.Dedicated));
            if (info is { Shared: > 0 }) facts.Add(new("Shared memory", MachineUnit.Bytes, info.Shared));
            if (perf.FanRpm is { } rpm) facts.Add(new("Fan", MachineUnit.Rpm, rpm));
            if (perf.PowerPercent is { } power) facts.Add(new("Power", MachineUnit.Percent, power));
            resources.Add(new MachineResource($"gpu.{key}", MachineKind.Gpu, info?.Name ?? "GPU", "", [.. graphs], [.. facts],
                perf.Celsius, perf.Warning, Adapter: key, Note: notes.GetValueOrDefault("gpu") ?? ""));
        }
        // The time is the end of the last sampled second: at 12 it is second 13.
        return new MachineSnapshot(new DateTime((at + 1) * TimeSpan.TicksPerSecond, DateTimeKind.Utc), Seconds, [.. resources], error);
    }

    public void Dispose()
    {
        // Setting the field to null lets a later Sample open the counters again.
        counters?.Dispose();
        counters = null;
    }

    // ========= The counters' instance names and the maths over them =========

    /// <summary>
    /// A processor instance "group,index" as a logical processor key (group × 4096 + index), so
    /// instances order by group then index; a total ("_Total", "0,_Total") is no core: -1.
    /// </summary>
    public static int CoreOrder(string instance)
    {
        int comma = instance.IndexOf(',');
        // For example, "0,5" gives key 5 and "1,3" gives 4099. "_Total" has no comma and
        // "0,_Total" has an index that does not parse, so both give -1.
        return comma > 0 && int.TryParse(instance[..comma], out int group) && group >= 0
            && int.TryParse(instance[(comma + 1)..], out int index) && index is >= 0 and < 4096
            ? (int)CpuLogicalProcessor.KeyOf(group, index) : -1;
    }

    /// <summary>A physical disk instance "&lt;disk&gt; &lt;volume&gt; …" as its number and its volumes; the total is null.</summary>
    public static (int Number, string Volumes)? DiskInstance(string instance)
    {
        int space = instance.IndexOf(' ');
        string number = space < 0 ? instance : instance[..space];
        // For example, "0 C: D:" gives (0, "C: D:"), "1" gives (1, ""), and "_Total" gives null.
        return int.TryParse(number, out int disk) && disk >= 0 ? (disk, space < 0 ? "" : instance[(space + 1)..].Trim()) : null;
    }

    /// <summary>
    /// A GPU engine instance as its adapter (the LUID, lower-cased), its engine (physical
    /// adapter and engine number) and the engine type without an instance suffix ("3D#2" is 3D).
    /// </summary>
    public static (string Adapter, string Engine, string Type)? EngineInstance(string instance)
    {
        int luid = instance.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
        int type = instance.IndexOf("_engtype_", StringComparison.OrdinalIgnoreCase);
        // There must be a "luid_" part followed by an "_engtype_" part, or the instance is not an
        // engine.
        if (luid < 0 || type < luid) return null;
        int phys = instance.IndexOf("_phys_", luid, StringComparison.OrdinalIgnoreCase);
        // The engine part starts at "_phys_" when that comes before the type, and otherwise at
        // "_eng_".
        int engine = phys >= 0 && phys < type ? phys : instance.IndexOf("_eng_", luid, StringComparison.OrdinalIgnoreCase);
        if (engine < 0 || engine > type) return null;
        string kind = instance[(type + "_engtype_".Length)..];
        int suffix = kind.LastIndexOf('#');
        if (suffix >= 0 && int.TryParse(kind[(suffix + 1)..], out _)) kind = kind[..suffix];
        // For "luid_0x0_0x1_phys_0_eng_3_engtype_3D#2", this gives adapter "luid_0x0_0x1", engine
        // "phys_0_eng_3" (the +1 skips the underscore) and type "3D".
        return (instance[luid..engine].ToLowerInvariant(), instance[(engine + 1)..type].ToLowerInvariant(), kind);
    }

    /// <summary>
    /// Each adapter's utilisation per engine type: an engine sums the processes using it,
    /// capped at 100, and a type reads as its busiest engine.
    /// </summary>
    public static Dictionary<string, Dictionary<string, double>> EngineTypes(IEnumerable<(string Instance, double Value)> instances)
    {
        var result = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal);
        // Instances that do not parse, and values that are not finite, are dropped before
        // grouping.
        var parsed = instances.Select(p => (Parts: EngineInstance(p.Instance), p.Value)).Where(p => p.Parts is not null && double.IsFinite(p.Value));
        foreach (var engine in parsed.GroupBy(p => (p.Parts!.Value.Adapter, p.Parts.Value.Engine, p.Parts.Value.Type)))
        {
            if (!result.TryGetValue(engine.Key.Adapter, out var types)) result[engine.Key.Adapter] = types = new(StringComparer.Ordinal);
            // Sums one engine's processes, counting negative values as 0 and capping at 100. For
            // example, 30 and 50 give 80.
            double busy = Math.Min(100, engine.Sum(p => Math.Max(0, p.Value)));
            // Keeps the busiest engine of each type: engines at 80 and 90 for 3D make 3D read 90.
            types[engine.Key.Type] = Math.Max(types.GetValueOrDefault(engine.Key.Type), busy);
        }
        return result;
    }

    /// <summary>An engine type as words: "VideoDecode" is "Video Decode", "Compute_0" is "Compute 0".</summary>
    public static string EngineName(string type)
    {
        var text = new System.Text.StringBuilder(type.Length + 4);
        for (int i = 0; i < type.Length; i++)
        {
            char c = type[i];
            if (c == '_') { text.Append(' '); continue; }
            // A space goes before an upper-case letter that follows a lower-case one, so
            // "VideoDecode" gets one and "3D" gets none.
            if (char.IsUpper(c) && i > 0 && char.IsLower(type[i - 1])) text.Append(' ');
            text.Append(c);
        }
        return text.ToString();
    }

    /// <summary>Memory in use: neither available nor, where the figure is known, modified.</summary>
    public static long InUse(MemoryNow memory, long? modified) => memory.Total - memory.Available - (modified ?? 0);

    /// <summary>
    /// The processor usage of one second: every logical processor's reading and history, and,
    /// where the topology is known, each physical core's - the average of its processors, and
    /// a gap where any of them has none.
    /// </summary>
    public static CpuUsage BuildProcessorUsage(CpuTopology? topology, CpuLogicalProcessor[] logical, Dictionary<long, float> readings,
        int logicalCount, long second, CpuProcessorHistory? history)
    {
        float Reading(CpuLogicalProcessor p) => readings.TryGetValue(p.Key, out float value) ? value : float.NaN;
        // Names come from each processor's position in logical, and every reading carries its own
        // history window when history is given.
        CpuReading[] processors = logical.Select((p, i) => new CpuReading($"CPU {i}", p.Group, i, p.Core, Reading(p), history?.Window(p.Key, second)))
            .ToArray();
        if (topology is null) return new CpuUsage(processors, [], logicalCount, null);
        // Averages the values, or gives NaN when there are none or any is not finite, so a core
        // with one missing processor shows a gap.
        static float Average(IEnumerable<float> values)
        {
            float[] all = values.ToArray();
            return all.Length > 0 && all.All(float.IsFinite) ? all.Average() : float.NaN;
        }
        CpuReading[] cores = topology.Cores.Select((core, c) =>
        {
            // The members of core c are the topology's processors whose Core is c, its index in
            // topology.Cores.
            CpuLogicalProcessor[] members = topology.Logical.Where(p => p.Core == c).ToArray();
            float[][]? windows = history is null ? null : members.Select(p => history.Window(p.Key, second)).ToArray();
            float[]? coreHistory = windows is null ? null
                : Enumerable.Range(0, CpuProcessorHistory.Seconds).Select(k => Average(windows.Select(w => w[k]))).ToArray();
            return new CpuReading($"Core {c}", core.Group, null, c, Average(members.Select(Reading)), coreHistory);
        }).ToArray();
        return new CpuUsage(processors, cores, logicalCount, topology.Cores.Length);
    }
}
