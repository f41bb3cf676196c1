/*
 * Turns periodic disk, process, network and file I/O snapshots into bounded, time-binned histories
 * and reads them back as an InstrumentSnapshot for display. Update is the per-tick entry point. It
 * resets root-scoped state when the disk root changes, then feeds file I/O deltas, disk
 * activities, process lifetimes, per-application CPU and network churn into rings, lifetime
 * records, bursts and a 60-slot sample ring. It then projects these as folder rows, ranked paths
 * and actors, event mix, bursts, readouts and watch instruments. ObserveProgramTraces separately
 * follows each traced program's process family and its file flows. Both entry points share the
 * lifetimes map through ObserveLifetimes.
 */
using System.IO;

namespace BrariVo;

/// <summary>
/// Builds the bounded instrument layers from the existing deep-scan observation. It never
/// shells out, opens handles inside a target process, or retains live entities. All dense
/// maps are fixed-size lane buffers indexed by a sampling bin and guarded by the bin stamp;
/// every long history is capped by a stable key or event count.
/// </summary>
public sealed partial class InstrumentProjector
{
    // 2.5s bins × 360 = 15 minutes. Clock jitter updates or drops the current bin; it
    // cannot advance the ring. The larger watch bin keeps a follow-sized 5..300s window
    // at a stable 120 bins rather than boiling those old points in one overloaded pixel.
    public const double BinSeconds = 2.5;
    /// <summary>
    /// Deltas older than this many bins before the newest file I/O bin are dropped from the delta
    /// queue.
    /// </summary>
    public const int RingBins = 360;
    public const int ActivityBins = 120;
    /// <summary>
    /// WatchBins × WatchBinFactor × BinSeconds = 120 × 3 × 2.5 = 900 s, the same span as the ring.
    /// With a factor of 1 the same 120 points cover 300 s.
    /// </summary>
    public const int WatchBins = 120;
    public const int WatchBinFactor = 3;
    /// <summary>
    /// The folder and actor maps are trimmed to one below their limit just before a new key is
    /// inserted, so their count never exceeds the limit.
    /// </summary>
    public const int FolderLimit = 512;
    public const int ActorLimit = 512;
    public const int DeltaLimit = 200000;
    /// <summary>
    /// Only lifetimes that have already ended are evicted for this cap, so running processes can
    /// keep the map above it.
    /// </summary>
    public const int LifetimeLimit = 4096;
    /// <summary>
    /// Caps how many bursts Bursts returns. The stored burst list itself is capped at AppLimit.
    /// </summary>
    public const int BurstLimit = 64;
    public const int SizeLimit = 4096;
    public const int FolderDepth = 3;
    public const int RowLimit = 12;
    public const int WatchRowLimit = 14;
    public const int FolderRowLimit = 48;
    public const int WatchLimit = 4;
    /// <summary>
    /// Caps both the per-application CPU map and the stored burst list.
    /// </summary>
    public const int AppLimit = 256;
    public const int AppRowLimit = 48;
    public const int TracePathLimit = 4096;
    public const int RankedLimit = 48;
    /// <summary>
    /// 60 sample buckets of 5 s each cover the last 300 s of machine readouts.
    /// </summary>
    private const int SampleBuckets = 60;
    /// <summary>
    /// Metric lanes: 0 CPU percent, 1 working set bytes, 2 file requests per second, 3 disk
    /// changes, 4 live process count, 5 open network flows, 6 receive bytes/s, 7 send bytes/s.
    /// </summary>
    private const int Metrics = 8;

    /// <summary>
    /// 2.5 s is 25,000,000 ticks, so a bin number is the UTC tick count divided by this value.
    /// </summary>
    private static readonly long BinTicks = TimeSpan.FromSeconds(BinSeconds).Ticks;
    private static readonly long SampleTicks = TimeSpan.FromSeconds(5).Ticks;
    /// <summary>
    /// Two bursts with the same key merge when the new one arrives within 15 s of the open burst's
    /// last time.
    /// </summary>
    private static readonly TimeSpan BurstGap = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Ended lifetimes are kept for 15 minutes after their End so that exits stay visible in
    /// lifetime rows and readouts.
    /// </summary>
    private static readonly TimeSpan RetainLifetimes = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Keyed by folder paths from FolderOf. Each ring has three lanes: 0 writes, 1 reads, 2 disk
    /// changes.
    /// </summary>
    private readonly Dictionary<string, Ring> folders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by process key, with two lanes (0 writes, 1 reads). Actor rows therefore have no
    /// changed lane.
    /// </summary>
    private readonly Dictionary<string, Ring> actors = new(StringComparer.Ordinal);
    /// <summary>
    /// Names remembered from file flows, used to label actors whose process and lifetime records
    /// are both gone.
    /// </summary>
    private readonly Dictionary<string, (string Name, string? Path)> actorNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Lanes: 0 writes and 1 reads from file I/O, 2 disk changes from disk activities.
    /// </summary>
    private readonly Ring totals = new(3);
    /// <summary>
    /// Lanes: 0 added, 1 modified, 2 deleted, 3 renamed, matching the kind mapping in ObserveDisk.
    /// </summary>
    private readonly Ring kinds = new(4);
    /// <summary>
    /// Last cumulative counts per flow key. ObserveFileIo subtracts them from the next snapshot to
    /// get per-revision deltas.
    /// </summary>
    private readonly Dictionary<string, FlowCounts> flowCounts = new(StringComparer.Ordinal);
    private readonly Queue<Delta> deltas = new();
    private readonly Dictionary<string, Lifetime> lifetimes = new(StringComparer.Ordinal);
    /// <summary>
    /// Per path, the first known byte size before a change, the latest known size after, and the
    /// time of the last update. The oldest entries by that time are evicted past SizeLimit.
    /// </summary>
    private readonly Dictionary<string, (long? Before, long? After, DateTime Utc)> sizes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bursts in insertion order. openBursts indexes the entries that can still merge. Both hold
    /// the same OpenBurst objects, so updating an open entry's Value also updates the listed burst.
    /// </summary>
    private readonly List<OpenBurst> bursts = [];
    private readonly Dictionary<string, OpenBurst> openBursts = new(StringComparer.OrdinalIgnoreCase);
    private readonly double[][] sampleSums = Enumerable.Range(0, Metrics).Select(_ => new double[SampleBuckets]).ToArray();
    private readonly int[][] sampleCounts = Enumerable.Range(0, Metrics).Select(_ => new int[SampleBuckets]).ToArray();
    /// <summary>
    /// Records which absolute 5 s sample bin currently owns each slot. -1 means the slot has never
    /// been written.
    /// </summary>
    private readonly long[] sampleStamps = Enumerable.Repeat(-1L, SampleBuckets).ToArray();
    /// <summary>
    /// Observation times of network Added/Deleted activities. Entries older than 60 s are dropped
    /// on each network observation.
    /// </summary>
    private readonly Queue<DateTime> endpointChurn = new();
    /// <summary>
    /// Keyed by WatchKey. Update removes entries whose watch is no longer requested.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Ring>> familyCpu = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by AppKey, with two lanes: 0 summed CPU percent, 1 number of samples added. AppRows
    /// divides lane 0 by lane 1.
    /// </summary>
    private readonly Dictionary<string, Ring> appCpu = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Name, string? Path)> appNames = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ProgramTrace> programTraces = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Current disk root. Update calls ResetRoot whenever the snapshot's root differs, ignoring
    /// case.
    /// </summary>
    private string root = "";
    /// <summary>
    /// Highest activity Id already consumed. -1 means none. For network, -1 makes the first
    /// snapshot only set a baseline.
    /// </summary>
    private long lastDiskActivity = -1;
    private long lastNetworkActivity = -1;
    /// <summary>
    /// Disk activities observed more than one second before this time are ignored, so a new root
    /// does not replay its older history.
    /// </summary>
    private DateTime rootSeenUtc = DateTime.MinValue;
    private long lastFileIoRevision = -1;
    private DateTime? lastFileIoSample;

    /// <summary>
    /// Refreshes one ProgramTraceFiles per scope path. Each trace covers every process whose
    /// normalized executable equals the scope path, plus that process family's descendants. Traces
    /// whose scope is no longer requested are dropped first. With no scopes the result is empty,
    /// but the pruning still happens.
    /// </summary>
    internal IReadOnlyDictionary<string, ProgramTraceFiles> ObserveProgramTraces(ProgramTraceScope[] scopes,
        ProcessSnapshot processes, FileIoSnapshot io, bool sourceLive, DateTime now)
    {
        foreach (string path in programTraces.Keys.Where(path =>
            !scopes.Any(s => s.Path.Equals(path, StringComparison.OrdinalIgnoreCase))).ToArray())
            programTraces.Remove(path);
        Dictionary<string, ProgramTraceFiles> result = new(StringComparer.OrdinalIgnoreCase);
        if (scopes.Length == 0)
            return result;
        // Lifetimes are brought up to date first, so new processes are counted in instances and in
        // the family walk below.
        ObserveLifetimes(processes, now);
        // Built once per call from every lifetime, ended ones included, so children of an already
        // exited parent can still be found.
        Dictionary<int, Lifetime[]> byParent = lifetimes.Values.GroupBy(l => l.ParentPid)
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Running state is reported as unknown (null) when the process source has no revision yet,
        // is cached, or is paused.
        bool familyKnown = processes.Revision > 0 && !processes.Mode.StartsWith("Cached", StringComparison.OrdinalIgnoreCase)
            && !processes.Mode.Contains("paused", StringComparison.OrdinalIgnoreCase);
        foreach (ProgramTraceScope scope in scopes)
        {
            // A different scope for an existing path replaces the trace and discards its
            // accumulated flows and counters.
            if (!programTraces.TryGetValue(scope.Path, out ProgramTrace? trace) || trace.Scope != scope)
                programTraces[scope.Path] = trace = new ProgramTrace(scope);
            Lifetime[] instances = lifetimes.Values.Where(l =>
                l.Path is not null && InvestigationProjector.NormalizeExecutable(l.Path)
                    .Equals(scope.Path, StringComparison.OrdinalIgnoreCase)).ToArray();
            HashSet<string> direct = instances.Select(l => l.Key).ToHashSet(StringComparer.Ordinal);
            // Family keeps earlier members that are still in lifetimes, so descendants that
            // outlive the launching instance stay attributed.
            Lifetime[] family = instances.Concat(trace.Family.Where(lifetimes.ContainsKey)
                .Select(k => lifetimes[k])).DistinctBy(l => l.Key).ToArray();
            trace.Family = family.Select(l => l.Key).ToHashSet(StringComparer.Ordinal);
            Queue<Lifetime> descendants = new(family);
            // Breadth-first walk through children. HashSet.Add returns false for known keys, so
            // each lifetime is queued at most once and cycles end. ChildOf rejects children that
            // only match a reused PID.
            while (descendants.TryDequeue(out Lifetime? current))
                if (byParent.TryGetValue(current.Pid, out Lifetime[]? children))
                    foreach (Lifetime child in children)
                        if (ChildOf(child, current) && trace.Family.Add(child.Key))
                            descendants.Enqueue(child);
            // Attached means the file I/O source is enabled and lists this program. Live also
            // requires the caller's sourceLive flag.
            bool attached = io.Enabled && io.Programs.Contains(scope.Path, StringComparer.OrdinalIgnoreCase);
            bool live = attached && sourceLive;
            // On the first live attach, the trace starts at the earliest family flow that was
            // first seen after the scope was requested, or at now if no such flow exists.
            if (live && trace.SinceUtc is null)
                trace.SinceUtc = io.Flows.Where(f => f.FirstSourceUtc >= scope.RequestedUtc
                    && f.ProcessKey is { } key && trace.Family.Contains(key))
                    .Select(f => (DateTime?)f.FirstSourceUtc).Min() ?? now;
            if (attached && trace.SinceUtc is not null)
            {
                trace.SampledUtc = io.SampledUtc ?? trace.SampledUtc;
                // Flows are rebuilt only when the file I/O or process revision changes, because a
                // new family member can claim flows already in an unchanged I/O snapshot.
                if (io.Revision != trace.Revision || processes.Revision != trace.ProcessRevision)
                {
                    HashSet<string> present = new(StringComparer.Ordinal);
                    foreach (FileIoFlow flow in io.Flows)
                    {
                        if (flow.ProcessKey is not { } owner || !trace.Family.Contains(owner))
                            continue;
                        // A flow counts only if it was followed or lies under one of the monitored
                        // roots.
                        if (!flow.Followed && !io.Roots.Any(root => Paths.Under(flow.Path, root)))
                            continue;
                        present.Add(flow.Key);
                        trace.Observe(flow, direct.Contains(owner));
                    }
                    // Flows no longer present in the snapshot are dropped, so the trace mirrors
                    // the current snapshot.
                    foreach (string key in trace.Flows.Keys.Where(key => !present.Contains(key)).ToArray())
                        trace.Flows.Remove(key);
                    trace.Revision = io.Revision;
                    trace.ProcessRevision = processes.Revision;
                }
                // A lower counter than last time is treated as a source reset, and the new value
                // is counted whole. For example, last 10 and now 4 adds 4, while last 10 and now
                // 15 adds 5.
                trace.Lost += io.LostEvents >= trace.LastLost ? io.LostEvents - trace.LastLost : io.LostEvents;
                // Dropped records are clamped at zero, so a reset adds nothing here.
                trace.Dropped += Math.Max(0, io.DroppedRecords - trace.LastDropped);
                trace.LastLost = io.LostEvents;
                trace.LastDropped = io.DroppedRecords;
            }
            else if (!attached)
            {
                // Revision -1 forces a full rebuild on the next attach. SinceUtc is kept, so a
                // later attach does not restart the trace start.
                trace.Revision = -1;
                trace.Flows.Clear();
                trace.LastLost = trace.LastDropped = 0;
            }
            // The file count is null until a sample time has been seen, which distinguishes "not
            // sampled yet" from zero files.
            result[scope.Path] = new ProgramTraceFiles(scope, trace.SinceUtc, live,
                familyKnown ? instances.Any(l => l.End is null) : null,
                attached ? io.Error : null, trace.Lost, trace.Dropped,
                trace.Files.Values.ToArray(), trace.ExtraPaths.Count, trace.ExtraLimited,
                trace.SampledUtc is null ? null : trace.Files.Count, trace.SampledUtc);
        }
        return result;
    }

    /// <summary>
    /// Filters rows by path or name and sorts by the chosen column, breaking ties by path ignoring
    /// case. For Read and Written, a row with no operations yields a null key. The default comparer
    /// ranks null below any value, so such rows come first ascending and last descending.
    /// </summary>
    internal static TraceFileRow[] PrepareTraceRows(IEnumerable<TraceFileRow> rows, TraceFileSort sort,
        bool descending, string? filter)
    {
        Func<TraceFileRow, object?> key = sort switch
        {
            TraceFileSort.File => r => r.Name,
            TraceFileSort.Folder => r => r.Folder,
            TraceFileSort.Also => r => r.Also,
            TraceFileSort.Read => r => r.Reads > 0 ? r.ReadBytes : null,
            TraceFileSort.Written => r => r.Writes > 0 ? r.WrittenBytes : null,
            _ => r => r.LastUtc,
        };
        // String keys compare ignoring case. Other keys (counts, times) use the default comparer.
        Comparer<object?> cmp = Comparer<object?>.Create((a, b) => a is string x && b is string y
            ? StringComparer.OrdinalIgnoreCase.Compare(x, y)
            : Comparer<object?>.Default.Compare(a, b));
        var filtered = rows.Where(row => CompactUi.FilterText(filter, row.Path)
            || CompactUi.FilterText(filter, row.Name));
        return (descending ? filtered.OrderByDescending(key, cmp) : filtered.OrderBy(key, cmp))
            .ThenBy(row => row.Path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Application identities are normalized and uppercased, so case variants of one executable
    /// share a watch key. Other kinds use the identity unchanged, behind the kind prefix.
    /// </summary>
    public static string WatchKey(SpectateTarget target) =>
        target.Kind + "|" + (target.Kind == SpectateKind.Application
            ? InvestigationProjector.NormalizeExecutable(target.Identity).ToUpperInvariant()
            : target.Identity);

    /// <summary>
    /// Single-watch form: null becomes an empty watch list.
    /// </summary>
    public InstrumentSnapshot Update(DiskSnapshot disk, ProcessSnapshot processes, NetworkSnapshot network,
        FileIoSnapshot fileIo, SpectateTarget? watch, double heatSeconds, DateTime now)
        => Update(disk, processes, network, fileIo, watch is null ? [] : [watch], heatSeconds, now);

    /// <summary>
    /// The order of steps matters. ResetRoot runs before any observation so new data is not filed
    /// under the old root. Lifetimes and CPU are observed before the watches and rows read them.
    /// Sample runs last because it needs the request rate and change count computed just before it.
    /// </summary>
    public InstrumentSnapshot Update(DiskSnapshot disk, ProcessSnapshot processes, NetworkSnapshot network,
        FileIoSnapshot fileIo, IReadOnlyList<SpectateTarget> watches, double heatSeconds, DateTime now,
        FileIoSnapshot? programTrace = null)
    {
        if (!disk.Root.Equals(root, StringComparison.OrdinalIgnoreCase))
            ResetRoot(disk.Root, now);
        long nowBin = BinOf(now);
        // The heat window is clamped to 2.5–300 s, that is, between one bin and the full 120-bin
        // activity span.
        heatSeconds = Math.Clamp(heatSeconds, BinSeconds, 300);
        double requestsPerSecond = ObserveFileIo(fileIo, programTrace, now);
        int changes = ObserveDisk(disk, now);
        ObserveLifetimes(processes, now);
        ObserveCpu(processes, nowBin);
        ObserveNetwork(network, now);
        Sample(now, processes, network, requestsPerSecond, changes);
        // Watches with a null target or empty identity are skipped, duplicates by WatchKey
        // collapse to the first, and at most WatchLimit (4) are kept.
        SpectateTarget[] distinctWatches = watches.Where(w => w is not null && w.Identity is { Length: > 0 })
            .DistinctBy(WatchKey).Take(WatchLimit).ToArray();
        foreach (string stale in familyCpu.Keys.Except(distinctWatches.Select(WatchKey)).ToArray())
            familyCpu.Remove(stale);
        Dictionary<string, WatchInstrument> watchInstruments = new(StringComparer.Ordinal);
        foreach (SpectateTarget target in distinctWatches)
            watchInstruments[WatchKey(target)] = Watch(target, processes, network, now, nowBin);
        // The first distinct watch is also exposed on its own, alongside the full keyed
        // dictionary.
        WatchInstrument? firstWatch = distinctWatches.Length == 0 ? null : watchInstruments[WatchKey(distinctWatches[0])];
        var timeline = new TimelineWindow(EndOf(nowBin), ActivityBins, BinSeconds);
        var watchTimeline = new TimelineWindow(EndOf(nowBin), WatchBins, BinSeconds * WatchBinFactor);
        // Member keys of every watched family, used to flag matching rows in the actor ranking.
        HashSet<string> watched = watchInstruments.Values
            .SelectMany(w => w.Family).SelectMany(f => f.MemberKeys).ToHashSet(StringComparer.Ordinal);
        // Example: 30 s of heat is 12 bins, and 300 s is 120 bins. At least one bin is always
        // used.
        int heatBins = Math.Max(1, (int)Math.Round(heatSeconds / BinSeconds));
        // Folder and application rows are built twice: factor 1 gives 120 points over 300 s, and
        // factor WatchBinFactor gives 120 points over 900 s.
        return new InstrumentSnapshot(now, timeline, FolderRows(nowBin, 1),
            LifetimeRows(now, timeline.StartUtc, distinctWatches.FirstOrDefault()), HotPaths(nowBin, heatBins),
            Actors(nowBin, heatBins, processes, watched), Mix(nowBin, heatBins, fileIo.Enabled), Bursts(now),
            Readouts(now, processes, network), firstWatch, heatSeconds, fileIo.Enabled,
            FolderRows(nowBin, WatchBinFactor), watchTimeline, watchInstruments, AppRows(nowBin, 1),
            AppRows(nowBin, WatchBinFactor));
    }

    /// <summary>
    /// Processes without an executable path group by uppercased name under a "name:" prefix, so
    /// they never collide with path keys.
    /// </summary>
    public static string AppKey(ProcessEntity p) =>
        string.IsNullOrEmpty(p.ExecutablePath)
            ? "name:" + p.Name.ToUpperInvariant()
            : InvestigationProjector.NormalizeExecutable(p.ExecutablePath!).ToUpperInvariant();

    /// <summary>
    /// Adds one CPU sample per application for the current bin, summing CPU over that application's
    /// live processes that have a valid CPU reading. Lane 1 counts the samples, so that AppRows can
    /// turn a bin holding sum 60 and count 2 into 30%.
    /// </summary>
    private void ObserveCpu(ProcessSnapshot processes, long nowBin)
    {
        foreach (var group in processes.Processes.Where(p => !p.ExitedUtc.HasValue && p.CpuValid)
            .GroupBy(AppKey, StringComparer.Ordinal))
        {
            if (!appCpu.TryGetValue(group.Key, out Ring? ring)) appCpu[group.Key] = ring = new Ring(2);
            ring.Add(nowBin, 0, (float)group.Sum(p => p.CpuPercent));
            ring.Add(nowBin, 1, 1);
            var first = group.First();
            appNames[group.Key] = (first.Name, first.ExecutablePath);
        }
        // Trimming evicts the applications with the oldest LastBin. Their names are pruned to
        // match, so appNames never outlives appCpu.
        if (appCpu.Count <= AppLimit) return;
        Trim(appCpu, AppLimit);
        foreach (string key in appNames.Keys.Where(k => !appCpu.ContainsKey(k)).ToArray()) appNames.Remove(key);
    }

    /// <summary>
    /// Ranks applications by total CPU over WatchBins × factor base bins (120 or 360), keeps those
    /// above zero, breaks ties by key, and takes at most AppRowLimit. Peak and mean use only
    /// observed points and fall back to 0 when there are none.
    /// </summary>
    private CpuRow[] AppRows(long nowBin, int factor) => appCpu
        .Select(p => (Key: p.Key, Ring: p.Value, Sum: p.Value.Sum(0, nowBin, WatchBins * factor)))
        .Where(p => p.Sum > 0).OrderByDescending(p => p.Sum).ThenBy(p => p.Key, StringComparer.Ordinal)
        .Take(AppRowLimit).Select(p =>
        {
            var samples = p.Ring.Window(0, nowBin, WatchBins, factor);
            var counts = p.Ring.Window(1, nowBin, WatchBins, factor);
            // Empty bins are unknown and must remain separate from observed 0% CPU.
            var raw = samples.Select((s, i) => counts[i] > 0 ? s / counts[i] : float.NaN).ToArray();
            var observed = raw.Where(float.IsFinite).ToArray();
            var seen = appNames.GetValueOrDefault(p.Key);
            return new CpuRow(p.Key, seen.Name ?? p.Key, seen.Path, raw,
                observed.Length == 0 ? 0 : observed.Max(), observed.Length == 0 ? 0 : observed.Average());
        }).ToArray();

    /// <summary>
    /// Floor division. Example: 10 s of ticks / 25,000,000 = bin 4.
    /// </summary>
    private static long BinOf(DateTime utc) => utc.Ticks / BinTicks;

    /// <summary>
    /// Exclusive end of the bin. EndOf(4) is 12.5 s of ticks, the start of bin 5.
    /// </summary>
    private static DateTime EndOf(long bin) => new((bin + 1) * BinTicks, DateTimeKind.Utc);

    /// <summary>
    /// Clears everything scoped to the old root: folders, deltas, sizes, flow baselines, the disk
    /// cursor, and change/write/read bursts. Actors, lifetimes, CPU, totals, kinds, samples, and
    /// Started/Network bursts carry over.
    /// </summary>
    private void ResetRoot(string value, DateTime now)
    {
        root = value;
        rootSeenUtc = now;
        folders.Clear();
        deltas.Clear();
        sizes.Clear();
        flowCounts.Clear();
        lastDiskActivity = -1;
        lastFileIoRevision = -1;
        bursts.RemoveAll(b => b.Value.Kind is BurstKind.Change or BurstKind.Write or BurstKind.Read);
        foreach (string key in openBursts.Where(p => p.Value.Value.Kind is BurstKind.Change or BurstKind.Write or BurstKind.Read)
            .Select(p => p.Key).ToArray()) openBursts.Remove(key);
    }

    /// <summary>Returns the existing path plus at most its next three path components, so one
    /// busy disk cannot consume the heatmap. File paths fold into their parent directory.</summary>
    public static string? FolderOf(string rootPath, string path, bool isDirectory = false)
    {
        // Example: root C:\data and file C:\data\a\b\c\d\f.txt give anchor C:\data\a\b\c\d with
        // components a,b,c,d. Four is more than three, so the result is C:\data\a\b\c. A file
        // directly in the root anchors on the root itself.
        if (rootPath.Length == 0 || path.Length == 0 || !Paths.Under(path, rootPath)) return null;
        string anchor = isDirectory ? path : Paths.Parent(path);
        if (anchor.Length == 0 || !Paths.Under(anchor, rootPath)) anchor = rootPath;
        // Trimming the trailing backslash makes a drive root such as C:\ and a plain folder both
        // skip exactly one separator.
        string[] components = (anchor.Length > rootPath.TrimEnd('\\').Length
            ? anchor[(rootPath.TrimEnd('\\').Length + 1)..] : "")
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return components.Length <= 3 ? Paths.Normalize(anchor)
            : Paths.Normalize(Path.Combine(rootPath, string.Join('\\', components.Take(3))));
    }

    /// <summary>
    /// Splits a path under root into a relative parent prefix (with trailing backslash) and a leaf.
    /// Example: root C:\data and C:\data\a\b give ("a\", "b"). Callers pass folder keys that
    /// FolderOf placed under root.
    /// </summary>
    private (string Parent, string Leaf) Label(string path)
    {
        if (path.Equals(root, StringComparison.OrdinalIgnoreCase) || root.Length == 0) return ("", Paths.Name(path));
        string relative = path[(root.TrimEnd('\\').Length + 1)..];
        int slash = relative.LastIndexOf('\\');
        return slash < 0 ? ("", relative) : (relative[..(slash + 1)], relative[(slash + 1)..]);
    }

    /// <summary>
    /// Turns cumulative per-flow counts into per-revision deltas and files them into totals,
    /// folders and actors, then raises Write/Read bursts per process and folder. Returns requests
    /// per second for the sample ring, or NaN when global file I/O is disabled.
    /// </summary>
    private double ObserveFileIo(FileIoSnapshot fileIo, FileIoSnapshot? programTrace, DateTime now)
    {
        // A program trace snapshot, when given, replaces the global one as the source of flows.
        FileIoSnapshot source = programTrace ?? fileIo;
        if (!source.Enabled)
        {
            flowCounts.Clear(); lastFileIoRevision = -1; lastFileIoSample = null;
            return double.NaN;
        }
        // An unchanged revision adds nothing. It reports 0 requests when the global monitor is on,
        // otherwise unknown.
        if (source.Revision == lastFileIoRevision)
            return fileIo.Enabled ? 0 : double.NaN;
        lastFileIoRevision = source.Revision;
        DateTime sampled = source.SampledUtc ?? now;
        long bin = BinOf(sampled);
        // The divisor has a floor of 0.25 s and defaults to 1 s on the first sample. Example: two
        // samples 0.1 s apart with 100 requests give 100 / 0.25 = 400 per second.
        double elapsed = lastFileIoSample is { } prior ? Math.Max(0.25, (sampled - prior).TotalSeconds) : 1;
        lastFileIoSample = sampled;
        long total = 0;
        HashSet<string> present = new(StringComparer.Ordinal);
        var processByBatch = new Dictionary<string, (long Writes, long Reads, string Name, string? Folder, string? Key)>(StringComparer.OrdinalIgnoreCase);
        foreach (FileIoFlow flow in source.Flows)
        {
            // A program family trace stays scoped until its own attach. The global Folders
            // map remains tied to the global monitor and its root.
            bool observedRoot = programTrace is null || fileIo.Enabled && Paths.Under(flow.Path, fileIo.RootPath);
            if (!observedRoot && !flow.Followed) continue;
            present.Add(flow.Key);
            FlowCounts counts = FlowCounts.Of(flow);
            // A negative delta means the flow's counters went backwards, so the raw counts stand
            // in for that lane.
            FlowCounts delta = counts.Since(flowCounts.GetValueOrDefault(flow.Key));
            long reads = delta.Reads, writes = delta.Writes;
            if (reads < 0) reads = flow.ReadCount;
            if (writes < 0) writes = flow.WriteCount;
            flowCounts[flow.Key] = counts;
            if (reads == 0 && writes == 0) continue;
            // Deltas are recorded for followed flows even outside the global root. Only flows
            // inside it reach the totals, folder and actor maps.
            if (flow.ProcessKey is { } colorKey)
                deltas.Enqueue(new Delta(bin, colorKey, flow.Path, (int)Math.Min(int.MaxValue, writes), (int)Math.Min(int.MaxValue, reads)));
            if (!observedRoot) continue;
            total += reads + writes;
            totals.Add(bin, 0, writes); totals.Add(bin, 1, reads);
            string? folder = FolderOf(root, flow.Path);
            if (folder is not null)
            {
                Ring ring = Folder(folder); ring.Add(bin, 0, writes); ring.Add(bin, 1, reads);
            }
            if (flow.ProcessKey is { } actorKey)
            {
                // The actor map is trimmed just before a new key is added, keeping it within
                // ActorLimit.
                if (!actors.TryGetValue(actorKey, out Ring? ring)) { Trim(actors, ActorLimit - 1); actors[actorKey] = ring = new Ring(2); }
                ring.Add(bin, 0, writes); ring.Add(bin, 1, reads);
                actorNames[actorKey] = (flow.ProcessName, null);
            }
            // One burst per process name and folder per call. Flows outside any folder batch by
            // their own path and are labelled with its parent.
            string batchKey = flow.ProcessName + "|" + (folder ?? flow.Path);
            var previous = processByBatch.GetValueOrDefault(batchKey, (0, 0, flow.ProcessName, folder ?? Paths.Parent(flow.Path), flow.ProcessKey));
            processByBatch[batchKey] = (previous.Writes + writes, previous.Reads + reads, previous.Name, previous.Folder, previous.Key ?? flow.ProcessKey);
        }
        // Baselines for vanished flows are dropped, so a key that returns later is not measured
        // against a stale count.
        foreach (string key in flowCounts.Keys.Where(k => !present.Contains(k)).ToArray()) flowCounts.Remove(key);
        while (deltas.Count > DeltaLimit || deltas.Count > 0 && deltas.Peek().Bin < bin - RingBins) deltas.Dequeue();
        foreach (var batch in processByBatch.Values)
        {
            if (batch.Writes > 0) Burst(BurstKind.Write, batch.Name, "wrote", batch.Writes, batch.Folder, sampled, actorKey: batch.Key);
            if (batch.Reads > 0) Burst(BurstKind.Read, batch.Name, "read", batch.Reads, batch.Folder, sampled, actorKey: batch.Key);
        }
        return fileIo.Enabled ? total / elapsed : double.NaN;
    }

    /// <summary>
    /// Consumes disk activities newer than the cursor, in Id order, and counts each added,
    /// modified, deleted or renamed item. Returns the number counted, which Sample uses as the
    /// change metric.
    /// </summary>
    private int ObserveDisk(DiskSnapshot disk, DateTime now)
    {
        if (disk.Root.Length == 0 || disk.Activities.Length == 0) return 0;
        long newestSeen = disk.Activities.Max(a => a.Id);
        var history = rootSeenUtc - TimeSpan.FromSeconds(1);
        int history_total = 0;
        Dictionary<string, long> collapsed = new(StringComparer.OrdinalIgnoreCase);
        // Skips activities observed more than one second before the root was first seen, so a
        // fresh root does not replay its earlier history.
        foreach (WorldActivity activity in disk.Activities.Where(a => a.Id > lastDiskActivity && a.ObservedUtc >= history).OrderBy(a => a.Id))
        {
            int kind = activity.Kind switch
            {
                ActivityKind.Added => 0, ActivityKind.Modified => 1, ActivityKind.Deleted => 2,
                ActivityKind.Renamed => 3, _ => -1,
            };
            if (kind < 0) continue;
            // The source time is used only when it falls within the last 900 s and is not in the
            // future. Otherwise the observation time is used, which keeps bad clocks out of
            // distant bins.
            var source = activity.SourceUtc <= now && activity.SourceUtc > now - TimeSpan.FromSeconds(900)
                ? activity.SourceUtc : activity.ObservedUtc;
            long bin = BinOf(source);
            // Directory status comes from the after state, then the before state. A directory is
            // its own folder, while a file folds into its parent.
            bool directory = activity.Details?.After?.IsDirectory ?? activity.Details?.Before?.IsDirectory ?? false;
            string? folder = FolderOf(root, activity.Path, directory);
            kinds.Add(bin, kind, 1);
            totals.Add(bin, 2, 1);
            history_total++;
            if (folder is not null)
            {
                Folder(folder).Add(bin, 2, 1);
                collapsed[folder] = collapsed.GetValueOrDefault(folder) + 1;
            }
            if (!directory && (activity.Details?.Before?.Bytes ?? activity.Details?.After?.Bytes) is long bytes)
            {
                // Keeps the first known before-size and the latest after-size for each path,
                // stamped with this activity's time.
                var seen = sizes.GetValueOrDefault(activity.Path, (activity.Details?.Before?.Bytes, (long?)null, source));
                sizes[activity.Path] = (seen.Item1 ?? activity.Details?.Before?.Bytes,
                    activity.Details?.After?.Bytes ?? seen.Item2, source);
                if (sizes.Count > SizeLimit)
                    foreach (string stale in sizes.OrderBy(s => s.Value.Item3).Take(sizes.Count - SizeLimit).Select(s => s.Key).ToArray())
                        sizes.Remove(stale);
            }
        }
        // The cursor advances to the newest Id in the snapshot, including activities filtered out
        // above, so those are never revisited.
        lastDiskActivity = Math.Max(lastDiskActivity, newestSeen);
        // One Change burst per folder per call, carrying the number of changes collapsed into it.
        foreach ((string folder, long count) in collapsed)
            Burst(BurstKind.Change, "Unattributed", "changed", count, folder, now);
        return history_total;
    }

    /// <summary>
    /// Returns the folder's ring, creating it after trimming to FolderLimit − 1.
    /// </summary>
    private Ring Folder(string key)
    {
        if (!folders.TryGetValue(key, out Ring? ring)) { Trim(folders, FolderLimit - 1); folders[key] = ring = new Ring(3); }
        return ring;
    }

    /// <summary>
    /// Evicts the rings with the smallest LastBin until the count is within the limit. Example: 513
    /// rings at limit 511 loses the 2 least recently written.
    /// </summary>
    private static void Trim(Dictionary<string, Ring> rings, int limit)
    {
        if (rings.Count <= limit) return;
        foreach (string key in rings.OrderBy(r => r.Value.LastBin).Take(rings.Count - limit).Select(r => r.Key).ToArray()) rings.Remove(key);
    }

    /// <summary>
    /// Creates or refreshes one lifetime per process key, fills in late-arriving paths and
    /// authoritative start times, marks exits, and prunes ended entries.
    /// </summary>
    private void ObserveLifetimes(ProcessSnapshot processes, DateTime now)
    {
        // Revision 0 or a paused mode means the process list may be stale, so absence must not be
        // read as an exit.
        bool frozenProjection = processes.Mode.Contains("paused", StringComparison.OrdinalIgnoreCase) || processes.Revision == 0;
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (ProcessEntity process in processes.Processes)
        {
            seen.Add(process.Key);
            if (!lifetimes.TryGetValue(process.Key, out Lifetime? lifetime))
            {
                lifetimes[process.Key] = lifetime = new Lifetime
                {
                    Key = process.Key, Name = process.Name, Path = process.ExecutablePath,
                    Pid = process.Pid, ParentPid = process.ParentPid, Start = process.StartedUtc, StartEstimated = process.StartTimeEstimated,
                };
                // A Started burst is raised only for a real (not estimated) start within the last
                // 30 s of a still-running process, so processes already running when first seen do
                // not flood the log.
                if (!process.StartTimeEstimated && process.ExitedUtc is null && now - process.StartedUtc < TimeSpan.FromSeconds(30))
                    Burst(BurstKind.Started, process.Name, "started", 1, "", process.StartedUtc, actorKey: process.Key);
            }
            lifetime.Path ??= process.ExecutablePath;
            lifetime.LastSeen = now;
            // Replace a clock-derived restart estimate once the authoritative creation time
            // is returned.
            if (!process.StartTimeEstimated)
            {
                lifetime.Start = process.StartedUtc;
                lifetime.StartEstimated = false;
            }
            // An explicit exit time wins over the absence rule below.
            if (process.ExitedUtc is DateTime actualEnd) lifetime.End = actualEnd;
        }
        // A paused projection must not turn its frozen-but-still-running observation into exits.
        if (!frozenProjection)
            // End is the last snapshot that contained the stable key; exit polling is an upper
            // bound, not proof that the process stopped at the poll time.
            foreach (Lifetime absent in lifetimes.Values.Where(l => l.End is null && !seen.Contains(l.Key) && now - l.LastSeen > TimeSpan.FromSeconds(2)))
                absent.End = absent.LastSeen;
        // Ended lifetimes are dropped 15 minutes after their End. If the map is still over
        // LifetimeLimit, the earliest-ended are dropped next.
        foreach (string key in lifetimes.Values.Where(l => l.End is DateTime ended && now - ended > RetainLifetimes).Select(l => l.Key).ToArray()) lifetimes.Remove(key);
        if (lifetimes.Count > LifetimeLimit)
            foreach (string key in lifetimes.Values.Where(l => l.End is not null).OrderBy(l => l.End).Take(lifetimes.Count - LifetimeLimit).Select(l => l.Key).ToArray()) lifetimes.Remove(key);
    }

    /// <summary>
    /// A purely textual check: an exact IPv4 or IPv6 loopback address, any address starting with
    /// "127.", or the name localhost.
    /// </summary>
    private static bool Loopback(string address) => address is "127.0.0.1" or "::1" || address.StartsWith("127.", StringComparison.Ordinal)
        || address.Equals("localhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Counts endpoint churn and raises one collapsed Loopback churn burst per remote endpoint for
    /// new Added/Deleted network activities.
    /// </summary>
    private void ObserveNetwork(NetworkSnapshot network, DateTime now)
    {
        while (endpointChurn.Count > 0 && now - endpointChurn.Peek() > TimeSpan.FromSeconds(60)) endpointChurn.Dequeue();
        if (network.Activities.Length == 0) return;
        long newest = network.Activities.Max(a => a.Id);
        // The first snapshot, or one whose newest Id is below the cursor (a restarted source),
        // only sets the baseline, so old history is not counted as churn.
        if (lastNetworkActivity < 0 || newest < lastNetworkActivity) { lastNetworkActivity = newest; return; }
        Dictionary<string, long> loopback = new(StringComparer.Ordinal);
        foreach (WorldActivity activity in network.Activities.Where(a => a.Id > lastNetworkActivity && a.Kind is ActivityKind.Added or ActivityKind.Deleted))
        {
            // Churn timestamps are also capped at 20,000 entries, dropping the oldest.
            endpointChurn.Enqueue(activity.ObservedUtc); if (endpointChurn.Count > 20000) endpointChurn.Dequeue();
            NetworkFlow? flow = network.Flows.FirstOrDefault(f => f.Key == activity.Reference?.FlowKey);
            string detail = activity.Detail;
            int arrow = detail.IndexOf('→');
            // The remote comes from the matching flow when it has an address. Otherwise it is the
            // text after the arrow in the detail, up to the first middle dot.
            string remote = flow?.RemoteAddress is { Length: >0 } remoteAddress
                ? remoteAddress + ":" + flow.RemotePort
                : arrow >= 0 ? detail[(arrow + 1)..].Split('·')[0].Trim() : "";
            string local = flow?.LocalAddress ?? (arrow > 0 ? detail[..arrow] : "");
            string host = remote.Contains(']') ? remote.Trim('[').Split(']')[0] : remote.LastIndexOf(':') > 0 ? remote[..remote.LastIndexOf(':')] : remote;
            if (remote.Length > 0 && (Loopback(host) || local.Contains("::1", StringComparison.Ordinal) || local.Contains("127.0.0.1", StringComparison.Ordinal)))
                loopback[remote] = loopback.GetValueOrDefault(remote) + 1;
        }
        lastNetworkActivity = newest;
        foreach ((string remote, long count) in loopback)
            Burst(BurstKind.Network, "Loopback churn", "→ " + remote, count, "", now, collapsed: true);
    }

    /// <summary>
    /// Merges into an open burst with the same kind, actor, verb and path if it is within BurstGap
    /// of that burst's last time. Otherwise it starts a new burst. Example: writes at t, t+10 and
    /// t+30 s give two bursts, because the third is 20 s after the merged t+10.
    /// </summary>
    private void Burst(BurstKind kind, string actor, string verb, long count, string? path, DateTime utc, bool collapsed = false, string? actorKey = null)
    {
        if (count <= 0) return;
        string key = $"{kind}|{actor}|{verb}|{path}";
        if (openBursts.TryGetValue(key, out OpenBurst? open) && utc - open.Value.LastUtc <= BurstGap)
        {
            // LastUtc never moves backwards when an out-of-order time arrives. Counts add up.
            open.Value = open.Value with { LastUtc = utc > open.Value.LastUtc ? utc : open.Value.LastUtc, Count = open.Value.Count + count };
            return;
        }
        OpenBurst burst = new() { Value = new ActivityBurst(utc, utc, kind, actor, verb, count, path, "", collapsed, path, actorKey) };
        openBursts[key] = burst; bursts.Add(burst);
        // Oldest-inserted bursts are dropped first once the list passes AppLimit.
        if (bursts.Count > AppLimit) bursts.RemoveRange(0, bursts.Count - AppLimit);
        // Open entries idle for more than BurstGap relative to this burst's time stop being merge
        // targets.
        foreach (string stale in openBursts.Where(p => utc - p.Value.Value.LastUtc > BurstGap).Select(p => p.Key).ToArray()) openBursts.Remove(stale);
    }

    /// <summary>
    /// Adds one reading per metric into the 5 s slot for now. A slot whose stamp belongs to an
    /// older bin is cleared first, so one array serves as a 300 s ring.
    /// </summary>
    private void Sample(DateTime now, ProcessSnapshot processes, NetworkSnapshot network, double requestsPerSecond, int changes)
    {
        long bin = now.Ticks / SampleTicks; int slot = (int)(bin % 60);
        if (sampleStamps[slot] != bin) { sampleStamps[slot] = bin; for (int m = 0; m < Metrics; m++) { sampleSums[m][slot] = 0; sampleCounts[m][slot] = 0; } }
        // NaN readings are skipped, so unknown values never count as zero in the average.
        void Add(int metric, double value) { if (double.IsNaN(value)) return; sampleSums[metric][slot] += value; sampleCounts[metric][slot]++; }
        ProcessEntity[] live = processes.Processes.Where(p => !p.ExitedUtc.HasValue).ToArray();
        bool processMetricsKnown = processes.Revision > 0 && !processes.Mode.Contains("paused", StringComparison.OrdinalIgnoreCase);
        if (processMetricsKnown)
        {
            // Only CPU values sampled within the last 3 s contribute, and the total is capped at
            // 100%.
            ProcessEntity[] measurable = live.Where(p => p.CpuValid && p.CpuSampledUtc is DateTime sampled && (now - sampled).TotalSeconds < 3).ToArray();
            if (measurable.Length > 0) Add(0, Math.Min(100, measurable.Sum(p => p.CpuPercent)));
            ProcessEntity[] memory = live.Where(p => p.MemoryValid).ToArray();
            if (memory.Length > 0) Add(1, memory.Sum(p => (double)p.WorkingSet));
            Add(4, live.Length);
        }
        Add(2, requestsPerSecond);
        // Changes are summed and the count is pinned at 1, so Series reports the bucket total
        // rather than an average.
        sampleSums[3][slot] += changes; sampleCounts[3][slot] = 1;
        if (network.Enabled) Add(5, network.Flows.Count(f => !f.State.Equals("Closed", StringComparison.OrdinalIgnoreCase)));
        if (network.Enabled && network.TrafficAvailable)
        {
            NetworkFlow[] usable = network.Flows.Where(f => f.RatesValid && !f.IsStale && (now - f.LastObservedUtc).TotalSeconds <= 3).ToArray();
            // Traffic is recorded when usable flows exist, or as zero when there are no flows at
            // all. When every flow is stale, nothing is recorded.
            if (usable.Length > 0 || network.Flows.Length == 0)
            {
                Add(6, usable.Sum(f => f.ReceiveBytesPerSecond));
                Add(7, usable.Sum(f => f.SendBytesPerSecond));
            }
        }
    }

    /// <summary>
    /// Returns 60 values, oldest first, ending at the current 5 s bucket. A slot still owned by an
    /// older bin, or holding no reading, is NaN. For rates, the bucket total × 12 is a per-minute
    /// figure: 3 changes in 5 s show as 36 per minute.
    /// </summary>
    private InstrumentSeries Series(int metric, DateTime now, bool rate)
    {
        long current = now.Ticks / SampleTicks;
        double[] values = new double[SampleBuckets];
        for (int i = 0; i < SampleBuckets; i++)
        {
            long bin = current - (SampleBuckets - 1 - i); int slot = (int)(bin % 60);
            bool known = sampleStamps[slot] == bin && sampleCounts[metric][slot] > 0;
            values[i] = !known ? double.NaN : rate ? sampleSums[metric][slot] * 12 : sampleSums[metric][slot] / sampleCounts[metric][slot];
        }
        double[] observed = values.Where(double.IsFinite).ToArray();
        // For rates, the current value is the last completed bucket (values[^2]), because the
        // newest bucket is still filling. If that bucket is unknown, the latest observed value is
        // used instead.
        double? current_value = observed.Length == 0 ? null : rate && double.IsFinite(values[^2])
            ? values[^2] : observed[^1];
        return new InstrumentSeries(values, current_value,
            observed.Length == 0 ? null : (double?)observed.Max());
    }

    /// <summary>
    /// Starts count only real start times, and exits count End times, both within the last 300 s.
    /// The loopback share is the fraction of non-closed flows with a loopback end: 3 of 12 gives
    /// 0.25.
    /// </summary>
    private MachineReadouts Readouts(DateTime now, ProcessSnapshot processes, NetworkSnapshot network)
    {
        var start = now - TimeSpan.FromSeconds(300);
        int starts = lifetimes.Values.Count(l => !l.StartEstimated && l.Start >= start);
        int exits = lifetimes.Values.Count(l => (l.End is DateTime ended) && ended >= start);
        var flows = network.Flows.Where(f => !f.State.Equals("Closed", StringComparison.OrdinalIgnoreCase)).ToArray();
        double loopback = flows.Length == 0 ? 0 : flows.Count(f => Loopback(f.LocalAddress) || Loopback(f.RemoteAddress)) / (double)flows.Length;
        return new MachineReadouts(Series(0, now, false), Series(1, now, false), Series(2, now, false),
            Series(3, now, true), Series(4, now, false), Series(5, now, false), Series(6, now, false),
            Series(7, now, false), starts, exits, processes.LostEvents + network.LostEvents, loopback, endpointChurn.Count);
    }

    /// <summary>
    /// Lanes 0 and 1 give written and read. Rings with only two lanes (actors) get an all-zero
    /// changed series. Totals are sums of the displayed window.
    /// </summary>
    private TimelineRow Row(string key, Ring ring, long endBin, int bins, int factor, bool direct = false)
    {
        var label = Label(key); float[] written = ring.Window(0, endBin, bins, factor), read = ring.Window(1, endBin, bins, factor);
        float[] changed = ring.Lanes > 2 ? ring.Window(2, endBin, bins, factor) : new float[bins];
        return new TimelineRow(key, key, label.Parent, label.Leaf, written, read, changed, (long)written.Sum(),
            (long)read.Sum(), (long)changed.Sum(), direct);
    }

    /// <summary>
    /// Ranks folders by writes, reads and changes summed over WatchBins × factor base bins,
    /// breaking ties by key and keeping at most FolderRowLimit.
    /// </summary>
    private TimelineRow[] FolderRows(long nowBin, int factor) => folders
        .Select(p => (Key: p.Key, Ring: p.Value, Total: p.Value.Sum(0, nowBin, WatchBins * factor) + p.Value.Sum(1, nowBin, WatchBins * factor) + p.Value.Sum(2, nowBin, WatchBins * factor)))
        .Where(p => p.Total > 0).OrderByDescending(p => p.Total).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Take(FolderRowLimit).Select(p => Row(p.Key, p.Ring, nowBin, WatchBins, factor)).ToArray();

    /// <summary>
    /// Ranks folders over the heat window only, keeping at most RankedLimit with any activity.
    /// </summary>
    private RankedPath[] HotPaths(long nowBin, int bins) => folders
        .Select(p => (Key: p.Key, Writes: (long)p.Value.Sum(0, nowBin, bins), Reads: (long)p.Value.Sum(1, nowBin, bins), Changes: (long)p.Value.Sum(2, nowBin, bins)))
        .Where(p => p.Writes + p.Reads + p.Changes > 0).OrderByDescending(p => p.Writes + p.Reads + p.Changes).Take(RankedLimit)
        .Select(p => { var label = Label(p.Key); return new RankedPath(p.Key, label.Parent, label.Leaf, p.Writes, p.Reads, p.Changes); }).ToArray();

    // Process identity may already be retired, while the path stream outlives individual
    // polls. Group by stable key; never merge PIDs by executable name.
    private RankedActor[] Actors(long nowBin, int bins, ProcessSnapshot processes, HashSet<string> watched)
    {
        // Display keys prefer the live process's executable path, then the lifetime's path, then a
        // remembered flow name, then the raw key. Actors resolving to the same display key
        // (ignoring case) share one row.
        var byKey = processes.Processes.ToDictionary(p => p.Key, StringComparer.Ordinal);
        string DisplayKey(string key) => byKey.TryGetValue(key, out ProcessEntity? process) && !string.IsNullOrEmpty(process.ExecutablePath) ? process.ExecutablePath!
            : lifetimes.TryGetValue(key, out Lifetime? life) && !string.IsNullOrEmpty(life.Path) ? life.Path!
                : actorNames.GetValueOrDefault(key).Name ?? key;
        return actors.Select(p => (Key: p.Key, Writes: (long)p.Value.Sum(0, nowBin, bins), Reads: (long)p.Value.Sum(1, nowBin, bins)))
            .Where(a => a.Writes + a.Reads > 0)
            .GroupBy(a => DisplayKey(a.Key), StringComparer.OrdinalIgnoreCase)
            .Select(g => {
                string[] keys = g.Select(a => a.Key).ToArray();
                string name = keys.Select(k => byKey.TryGetValue(k, out ProcessEntity? p) ? p.Name : lifetimes.TryGetValue(k, out Lifetime? l) ? l.Name : actorNames.GetValueOrDefault(k).Name).FirstOrDefault(n => n is not null) ?? Paths.Name(g.Key);
                ProcessEntity[] live = keys.Where(byKey.ContainsKey).Select(k => byKey[k]).Where(p => !p.ExitedUtc.HasValue).ToArray();
                // CPU is shown only when every live member has a valid reading. Otherwise it is
                // null rather than a partial sum.
                double? cpu = live.Length > 0 && live.All(p => p.CpuValid) ? live.Sum(p => p.CpuPercent) : null;
                // A multi-process row shows ×N. A single actor shows its PID if still live,
                // otherwise "exited".
                string identity = keys.Length > 1 ? $"×{keys.Length}" : live.Length == 0 ? "exited" : "PID " + live[0].Pid;
                return new RankedActor(g.Key, name, identity, g.Sum(a => a.Writes), g.Sum(a => a.Reads), cpu, keys.Any(watched.Contains));
            }).OrderByDescending(a => a.Total).Take(RankedLimit).ToArray();
    }

    /// <summary>
    /// Reads come from totals lane 1 and are passed before writes from lane 0, followed by the four
    /// change kinds.
    /// </summary>
    private EventMix Mix(long nowBin, int bins, bool traced) => new((long)totals.Sum(1, nowBin, bins),
        (long)totals.Sum(0, nowBin, bins), (long)kinds.Sum(0, nowBin, bins), (long)kinds.Sum(1, nowBin, bins),
        (long)kinds.Sum(2, nowBin, bins), (long)kinds.Sum(3, nowBin, bins), traced);

    /// <summary>
    /// Disk change bursts carry no actor key, so they are labelled "Some program" instead of their
    /// stored actor text.
    /// </summary>
    internal static string LogActorLabel(ActivityBurst burst) => burst.Kind == BurstKind.Change && burst.ActorKey is null
        ? "Some program" : burst.Actor;

    /// <summary>
    /// Returns up to BurstLimit bursts active in the last 300 s, newest first. Paths under the
    /// current root are rewritten relative to it.
    /// </summary>
    private ActivityBurst[] Bursts(DateTime now)
    {
        var start = now - TimeSpan.FromSeconds(300);
        return bursts.Select(b => b.Value).Where(b => b.LastUtc >= start)
            .Select(b => b with { Path = b.Path.Length > 0 && root.Length > 0 && Paths.Under(b.Path, root) ? Relative(b.Path) : b.Path })
            .OrderByDescending(b => b.LastUtc).Take(BurstLimit).ToArray();
    }

    /// <summary>
    /// Yields the root's name followed by the path below the root, or just the root's name for the
    /// root itself.
    /// </summary>
    private string Relative(string path) => path.Equals(root, StringComparison.OrdinalIgnoreCase) ? Paths.Name(root) : Paths.Name(root) + "\\" + path[(root.TrimEnd('\\').Length + 1)..];

    /// <summary>
    /// Guards against reused PIDs: the parent must have started no later than 1 s after the child,
    /// and if it has ended, the child must have started within 1 s of that end. Example: a parent
    /// ended at 10:00:00 and a child started at 10:00:05 does not match.
    /// </summary>
    private static bool ChildOf(Lifetime child, Lifetime parent) => child.ParentPid == parent.Pid && child.Key != parent.Key
        && parent.Start <= child.Start + TimeSpan.FromSeconds(1) && (parent.End is not DateTime end || child.Start <= end + TimeSpan.FromSeconds(1));

    /// <summary>
    /// Among lifetimes holding the child's parent PID, picks the most recently started one that
    /// passes ChildOf, so a reused PID resolves to the newest plausible parent.
    /// </summary>
    private Lifetime? ParentOf(Lifetime child, Dictionary<int, List<Lifetime>> byPid) =>
        byPid.TryGetValue(child.ParentPid, out List<Lifetime>? list)
            ? list.Where(candidate => ChildOf(child, candidate)).OrderByDescending(c => c.Start).FirstOrDefault()
            : null;
}
