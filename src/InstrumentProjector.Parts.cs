namespace BrariVo;

/// <summary>
/// The projector's lane buffers and per-key records, and the watch and lifetime lanes built
/// from them.
/// </summary>
public sealed partial class InstrumentProjector
{
    // Past this many distinct omitted paths a trace stops remembering them, and its count of
    // further files becomes a lower bound.
    private const int ExtraPathLimit = TracePathLimit * 16;

    /// <summary>
    /// A fixed buffer of RingBins slots per lane. Each slot carries the stamp of the bin it holds:
    /// a slot holding an older bin is cleared before reuse, a bin older than the slot's stamp is
    /// dropped, and so is anything a whole ring behind the newest bin.
    /// </summary>
    private sealed class Ring
    {
        private readonly float[][] values;
        private readonly long[] stamps = Enumerable.Repeat(-1L, RingBins).ToArray();

        public Ring(int lanes) => values = Enumerable.Range(0, lanes).Select(_ => new float[RingBins]).ToArray();

        public int Lanes => values.Length;

        /// <summary>The newest bin written, or -1 before the first write.</summary>
        public long LastBin { get; private set; } = -1;

        public void Add(long bin, int lane, float value)
        {
            if (bin < 0 || bin <= LastBin - RingBins) return;
            int slot = (int)(bin % RingBins);
            if (stamps[slot] != bin)
            {
                if (stamps[slot] > bin) return;
                stamps[slot] = bin;
                foreach (float[] each in values) each[slot] = 0;
            }
            values[lane][slot] += value;
            if (bin > LastBin) LastBin = bin;
        }

        public void Add(long bin, int lane, long value) => Add(bin, lane, (float)value);

        /// <summary>The lane's total over the bins count bins ending at endBin.</summary>
        public double Sum(int lane, long endBin, int bins)
        {
            double sum = 0;
            for (long bin = endBin - bins + 1; bin <= endBin; bin++) sum += Value(lane, bin);
            return sum;
        }

        /// <summary>
        /// The lane as bins points, oldest first, each the sum of factor ring bins; the last point
        /// ends at endBin. A bin nothing was written to reads 0.
        /// </summary>
        public float[] Window(int lane, long endBin, int bins, int factor)
        {
            float[] points = new float[bins];
            for (int i = 0; i < bins; i++)
            {
                long last = endBin - (long)(bins - 1 - i) * factor;
                for (long bin = last - factor + 1; bin <= last; bin++) points[i] += Value(lane, bin);
            }
            return points;
        }

        private float Value(int lane, long bin)
        {
            if (bin < 0) return 0;
            int slot = (int)(bin % RingBins);
            return stamps[slot] == bin ? values[lane][slot] : 0;
        }
    }

    /// <summary>One process identity as the projector last saw it; End stays null while it runs.</summary>
    private sealed class Lifetime
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Path { get; set; }
        public int Pid { get; set; }
        public int ParentPid { get; set; }
        public DateTime Start { get; set; }
        public bool StartEstimated { get; set; }
        public DateTime? End { get; set; }
        public DateTime LastSeen { get; set; }
    }

    /// <summary>A burst still open to merging; the list and the open map share the one holder.</summary>
    private sealed class OpenBurst
    {
        public ActivityBurst Value { get; set; } = null!;
    }

    /// <summary>The requests one process made on one path within one bin.</summary>
    private readonly record struct Delta(long Bin, string ProcessKey, string Path, int Writes, int Reads);

    /// <summary>A flow's cumulative request counts.</summary>
    private readonly record struct FlowCounts(long Reads, long Writes)
    {
        public static FlowCounts Of(FileIoFlow flow) => new(flow.ReadCount, flow.WriteCount);

        public FlowCounts Since(FlowCounts before) => new(Reads - before.Reads, Writes - before.Writes);
    }

    /// <summary>
    /// The record of one program trace: its family, the per-flow baselines its cumulative
    /// counters are measured against, and the files it touched since the request.
    /// </summary>
    private sealed class ProgramTrace(ProgramTraceScope scope)
    {
        public ProgramTraceScope Scope { get; } = scope;
        public HashSet<string> Family { get; set; } = new(StringComparer.Ordinal);
        public DateTime? SinceUtc { get; set; }
        public DateTime? SampledUtc { get; set; }
        public long Revision { get; set; } = -1;
        public long ProcessRevision { get; set; } = -1;
        public long Lost { get; set; }
        public long Dropped { get; set; }
        public long LastLost { get; set; }
        public long LastDropped { get; set; }
        /// <summary>The last counts seen for each live flow key.</summary>
        public Dictionary<string, FileIoFlow> Flows { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, TraceFileRow> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Distinct paths touched after Files reached TracePathLimit.</summary>
        public HashSet<string> ExtraPaths { get; } = new(StringComparer.OrdinalIgnoreCase);
        public bool ExtraLimited { get; private set; }

        public void Observe(FileIoFlow flow, bool direct)
        {
            bool known = Flows.TryGetValue(flow.Key, out FileIoFlow? before);
            Flows[flow.Key] = flow;
            // A flow first met with requests from before the trace only sets the baseline, so
            // requests made before the request time never reach the rows.
            if (!known && flow.FirstSourceUtc < Scope.RequestedUtc) return;
            // A counter below its baseline means the flow restarted, and its whole value is new.
            long Since(Func<FileIoFlow, long> count)
            {
                long now = count(flow), was = before is null ? 0 : count(before);
                return now >= was ? now - was : now;
            }
            long reads = Since(f => f.ReadCount), readBytes = Since(f => f.ReadBytes);
            long writes = Since(f => f.WriteCount), written = Since(f => f.WriteBytes);
            long opens = Since(f => f.OpenCount), renames = Since(f => f.RenameCount), deletes = Since(f => f.DeleteCount);
            if (reads == 0 && readBytes == 0 && writes == 0 && written == 0 && opens == 0 && renames == 0 && deletes == 0)
                return;
            // Requests counted from a baseline began no earlier than the flow's latest request.
            DateTime first = before is null ? flow.FirstSourceUtc : flow.LastSourceUtc;
            if (Files.TryGetValue(flow.Path, out TraceFileRow? row))
            {
                Files[flow.Path] = row with
                {
                    Reads = row.Reads + reads, ReadBytes = row.ReadBytes + readBytes,
                    Writes = row.Writes + writes, WrittenBytes = row.WrittenBytes + written,
                    Opens = row.Opens + opens, Renames = row.Renames + renames, Deletes = row.Deletes + deletes,
                    FirstUtc = first < row.FirstUtc ? first : row.FirstUtc,
                    LastUtc = flow.LastSourceUtc > row.LastUtc ? flow.LastSourceUtc : row.LastUtc,
                    Direct = row.Direct || direct, Descendant = row.Descendant || !direct,
                };
                return;
            }
            if (Files.Count >= TracePathLimit)
            {
                // Omitted paths are remembered so another request for one is not another file.
                if (ExtraPaths.Contains(flow.Path)) return;
                if (ExtraPaths.Count < ExtraPathLimit) ExtraPaths.Add(flow.Path);
                else ExtraLimited = true;
                return;
            }
            Files[flow.Path] = new TraceFileRow(flow.Path, Paths.Name(flow.Path), Paths.Parent(flow.Path),
                reads, readBytes, writes, written, opens, renames, deletes, first, flow.LastSourceUtc, direct, !direct);
        }
    }

    /// <summary>
    /// A span as people read it: seconds under a minute, then minutes and seconds, hours and
    /// minutes, days and hours. A negative span reads as none.
    /// </summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalMinutes < 1 ? $"{(int)span.TotalSeconds} s"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min {span.Seconds} s"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours} h {span.Minutes} min"
            : $"{(int)span.TotalDays} d {span.Hours} h";
    }

    /// <summary>Lifetimes of one executable share a lane: keyed by its normalized path, or by name without one.</summary>
    private static string LaneKey(Lifetime lifetime) => lifetime.Path is { Length: > 0 } path
        ? InvestigationProjector.NormalizeExecutable(path)
        : "name:" + lifetime.Name.ToUpperInvariant();

    private static bool Targets(SpectateTarget target, IEnumerable<Lifetime> members) => target.Kind == SpectateKind.Application
        ? members.Any(l => l.Path is not null && InvestigationProjector.NormalizeExecutable(l.Path)
            .Equals(InvestigationProjector.NormalizeExecutable(target.Identity), StringComparison.OrdinalIgnoreCase))
        : members.Any(l => l.Key == target.Identity);

    /// <summary>One lane: every member's run, clipped to the window's left edge.</summary>
    private static LifetimeRow Lane(string key, IReadOnlyCollection<Lifetime> members, int depth, DateTime start, bool watched)
    {
        LifetimeBar[] bars = members
            .Select(l => new LifetimeBar(l.Key, l.Pid, l.Start < start ? start : l.Start, l.End, l.StartEstimated))
            .OrderBy(b => b.StartUtc).ThenBy(b => b.ProcessKey, StringComparer.Ordinal).ToArray();
        Lifetime first = members.OrderBy(l => l.Start).First();
        string path = members.Select(l => l.Path).FirstOrDefault(p => !string.IsNullOrEmpty(p)) ?? "";
        return new LifetimeRow(key, first.Name, path, depth, bars, bars.Length, bars.Count(b => b.EndUtc is null), watched);
    }

    /// <summary>
    /// The machine's lifetime lanes: one per executable that started or exited inside the
    /// window, holding its runs that overlap the window. The watched executable comes first,
    /// then the lane with the latest start or exit.
    /// </summary>
    private LifetimeRow[] LifetimeRows(DateTime now, DateTime start, SpectateTarget? watch) => lifetimes.Values
        .Where(l => l.Start <= now && (l.End is not DateTime end || end >= start))
        .GroupBy(LaneKey, StringComparer.OrdinalIgnoreCase)
        .Select(g => (Lane: g.ToArray(), Key: g.Key,
            Last: g.Select(l => l.End ?? (l.StartEstimated ? DateTime.MinValue : l.Start)).Max()))
        .Where(g => g.Last >= start)
        .Select(g => (Row: Lane(g.Key, g.Lane, 0, start, watch is not null && Targets(watch, g.Lane)), g.Last))
        .OrderByDescending(g => g.Row.Watched).ThenByDescending(g => g.Last).ThenBy(g => g.Row.Key, StringComparer.OrdinalIgnoreCase)
        .Take(RowLimit).Select(g => g.Row).ToArray();

    /// <summary>
    /// One watch over the last 15 minutes: the target's instances and every descendant they
    /// launched as a tree, the family's CPU, the files it requested, its lifetime lanes and its
    /// log. Direct counts are the instances' own; family counts are the descendants'.
    /// </summary>
    private WatchInstrument Watch(SpectateTarget target, ProcessSnapshot processes, NetworkSnapshot network, DateTime now, long nowBin)
    {
        var window = new TimelineWindow(EndOf(nowBin), WatchBins, BinSeconds * WatchBinFactor);
        DateTime start = window.StartUtc;
        Lifetime[] direct = lifetimes.Values.Where(l => Targets(target, [l])).ToArray();
        HashSet<string> directKeys = direct.Select(l => l.Key).ToHashSet(StringComparer.Ordinal);
        Dictionary<int, Lifetime[]> byParent = lifetimes.Values.GroupBy(l => l.ParentPid).ToDictionary(g => g.Key, g => g.ToArray());
        List<Lifetime> family = [.. direct];
        HashSet<string> keys = new(directKeys, StringComparer.Ordinal);
        // The same breadth-first walk as a program trace; Add returning false stops revisits.
        Queue<Lifetime> pending = new(direct);
        while (pending.TryDequeue(out Lifetime? current))
            if (byParent.TryGetValue(current.Pid, out Lifetime[]? children))
                foreach (Lifetime child in children)
                    if (ChildOf(child, current) && keys.Add(child.Key)) { family.Add(child); pending.Enqueue(child); }

        // Descendants hang under the family member that launched them, grouped per executable,
        // so a program launching one tool four times shows one node of four lifetimes.
        string rootKey = WatchKey(target);
        Dictionary<int, List<Lifetime>> byPid = family.GroupBy(l => l.Pid).ToDictionary(g => g.Key, g => g.ToList());
        Dictionary<string, string> nodeOf = new(StringComparer.Ordinal);
        Dictionary<string, List<Lifetime>> members = new(StringComparer.Ordinal);
        Dictionary<string, (string? Parent, int Depth)> nodes = new(StringComparer.Ordinal);
        HashSet<string> placing = new(StringComparer.Ordinal);
        (string Key, int Depth) NodeOf(Lifetime lifetime)
        {
            if (nodeOf.TryGetValue(lifetime.Key, out string? known)) return (known, nodes[known].Depth);
            (string Key, int Depth) node = (rootKey, 0);
            string? parentNode = null;
            if (!directKeys.Contains(lifetime.Key))
            {
                // A parent link that leads back to a member being placed (PID reuse inside the
                // one-second tolerance) is cut there: the member hangs under the root.
                placing.Add(lifetime.Key);
                (string Key, int Depth) up = ParentOf(lifetime, byPid) is { } parent && !placing.Contains(parent.Key)
                    ? NodeOf(parent) : (rootKey, 0);
                placing.Remove(lifetime.Key);
                parentNode = up.Key;
                node = (up.Key + "/" + LaneKey(lifetime), up.Depth + 1);
            }
            nodeOf[lifetime.Key] = node.Key;
            nodes.TryAdd(node.Key, (parentNode, node.Depth));
            if (!members.TryGetValue(node.Key, out List<Lifetime>? list)) members[node.Key] = list = [];
            list.Add(lifetime);
            return node;
        }
        // Members are placed in start order, so a parent is usually placed before its children.
        foreach (Lifetime lifetime in family.OrderBy(l => l.Start).ThenBy(l => l.Key, StringComparer.Ordinal)) NodeOf(lifetime);

        var byKey = processes.Processes.GroupBy(p => p.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        FamilyNode Node(string key)
        {
            List<Lifetime> runs = members[key];
            Lifetime[] live = runs.Where(l => l.End is null).ToArray();
            ProcessEntity?[] measured = live.Select(l => byKey.GetValueOrDefault(l.Key)).ToArray();
            // A total is given only when every running member has a reading.
            double? cpu = live.Length > 0 && measured.All(p => p is { CpuValid: true, ExitedUtc: null })
                ? measured.Sum(p => (double)p!.CpuPercent) : null;
            long? memory = live.Length > 0 && measured.All(p => p is { MemoryValid: true, ExitedUtc: null })
                ? measured.Sum(p => p!.WorkingSet) : null;
            string? path = runs.Select(l => l.Path).FirstOrDefault(p => !string.IsNullOrEmpty(p));
            return new FamilyNode(key, runs.OrderBy(l => l.Start).First().Name, path, nodes[key].Depth, live.Length, runs.Count,
                cpu, memory, runs.Select(l => l.Key).ToArray(), key == rootKey);
        }
        // Pre-order, so each node is followed by its children, oldest first.
        List<string> order = [];
        void Visit(string key)
        {
            order.Add(key);
            foreach (string child in nodes.Where(n => n.Value.Parent == key).Select(n => n.Key)
                .OrderBy(k => members[k].Min(l => l.Start)).ThenBy(k => k, StringComparer.Ordinal))
                Visit(child);
        }
        if (nodes.ContainsKey(rootKey)) Visit(rootKey);
        FamilyNode[] tree = order.Select(Node).ToArray();

        // The family's CPU, one layer per program, each bin the average of its samples.
        if (!familyCpu.TryGetValue(rootKey, out Dictionary<string, Ring>? layers)) familyCpu[rootKey] = layers = new(StringComparer.OrdinalIgnoreCase);
        foreach (var program in tree.Where(n => n.CpuPercent.HasValue).GroupBy(n => n.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!layers.TryGetValue(program.Key, out Ring? ring)) { Trim(layers, ActorLimit - 1); layers[program.Key] = ring = new Ring(2); }
            ring.Add(nowBin, 0, (float)program.Sum(n => n.CpuPercent!.Value));
            ring.Add(nowBin, 1, 1);
        }
        var shownLayers = layers.Select(p => (Name: p.Key, Ring: p.Value, Sum: p.Value.Sum(0, nowBin, RingBins)))
            .Where(p => p.Sum > 0 || p.Ring.Sum(1, nowBin, RingBins) > 0)
            .OrderByDescending(p => p.Sum).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Take(RowLimit).ToArray();
        float[][] cpuLayers = shownLayers.Select(p =>
        {
            float[] sums = p.Ring.Window(0, nowBin, WatchBins, WatchBinFactor), counts = p.Ring.Window(1, nowBin, WatchBins, WatchBinFactor);
            return sums.Select((s, i) => counts[i] > 0 ? s / counts[i] : float.NaN).ToArray();
        }).ToArray();
        double[] stacked = Enumerable.Range(0, WatchBins)
            .Where(i => cpuLayers.Any(layer => float.IsFinite(layer[i])))
            .Select(i => cpuLayers.Sum(layer => float.IsFinite(layer[i]) ? (double)layer[i] : 0)).ToArray();
        double? cpuPeak = stacked.Length == 0 ? null : stacked.Max();

        // File requests of the family inside the window, from the per-bin deltas.
        long firstBin = nowBin - (long)WatchBins * WatchBinFactor + 1;
        Delta[] requests = deltas.Where(d => d.Bin >= firstBin && d.Bin <= nowBin && keys.Contains(d.ProcessKey)).ToArray();
        bool Direct(Delta d) => directKeys.Contains(d.ProcessKey);
        int PathCount(IEnumerable<Delta> those) => those.Select(d => d.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        DateTime LastUtc(long bin) => EndOf(bin) < now ? EndOf(bin) : now;
        var byPath = requests.GroupBy(d => d.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        TimelineRow[] files = byPath.Select(g =>
        {
            float[] writes = new float[WatchBins], reads = new float[WatchBins];
            foreach (Delta d in g)
            {
                int i = (int)((d.Bin - firstBin) / WatchBinFactor);
                writes[i] += d.Writes; reads[i] += d.Reads;
            }
            return new TimelineRow(g.Key, g.Key, Paths.Parent(g.Key), Paths.Name(g.Key), writes, reads, new float[WatchBins],
                g.Sum(d => (long)d.Writes), g.Sum(d => (long)d.Reads), 0, g.Any(Direct));
        }).OrderByDescending(r => r.Total).ThenBy(r => r.Path, StringComparer.OrdinalIgnoreCase).Take(WatchRowLimit).ToArray();
        WatchedFile[] edits = byPath.Where(g => g.Any(d => d.Writes > 0)).Select(g =>
        {
            long? sizeChange = sizes.TryGetValue(g.Key, out var size) && size.Before is long before && size.After is long after
                ? after - before : null;
            return new WatchedFile(g.Key, g.Sum(d => (long)d.Writes), g.Sum(d => (long)d.Reads), LastUtc(g.Max(d => d.Bin)),
                g.Any(d => d.Writes > 0 && Direct(d)), sizeChange);
        }).OrderByDescending(f => f.LastUtc).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Take(WatchRowLimit).ToArray();

        // Starts, exits, direct writes and new connections, newest first.
        List<FamilyEvent> log = [];
        foreach (Lifetime l in family)
        {
            if (!l.StartEstimated && l.Start >= start) log.Add(new FamilyEvent(l.Start, l.Name + " started", $"PID {l.Pid}", BurstKind.Started));
            if (l.End is DateTime end && end >= start) log.Add(new FamilyEvent(end, l.Name + " exited", $"PID {l.Pid}", BurstKind.Started));
        }
        foreach (ActivityBurst b in bursts.Select(b => b.Value))
            if (b.Kind == BurstKind.Write && b.ActorKey is { } actor && directKeys.Contains(actor) && b.LastUtc >= start)
                log.Add(new FamilyEvent(b.LastUtc, $"{b.Actor} {b.Verb} {b.Count:N0} {(b.Count == 1 ? "time" : "times")}", b.FullPath, BurstKind.Write));
        foreach (WorldActivity connection in network.Activities)
            if (connection.Kind == ActivityKind.Added && connection.ObservedUtc >= start
                && connection.Reference?.ProcessKey is { } owner && keys.Contains(owner))
                log.Add(new FamilyEvent(connection.ObservedUtc, (lifetimes.TryGetValue(owner, out Lifetime? who) ? who.Name : owner) + " connected",
                    connection.Detail, BurstKind.Network));

        LifetimeRow[] lanes = order.Select(key => Lane(key, members[key], nodes[key].Depth, start, key == rootKey)).Take(WatchRowLimit).ToArray();
        return new WatchInstrument(target, tree, files, lanes, edits,
            log.OrderByDescending(e => e.Utc).Take(BurstLimit).ToArray(), cpuLayers, shownLayers.Select(p => p.Name).ToArray(), cpuPeak,
            requests.Where(Direct).Sum(d => (long)d.Writes), requests.Where(d => !Direct(d)).Sum(d => (long)d.Writes),
            requests.Where(Direct).Sum(d => (long)d.Reads), requests.Where(d => !Direct(d)).Sum(d => (long)d.Reads),
            family.Count(l => !directKeys.Contains(l.Key) && !l.StartEstimated && l.Start >= start),
            family.Count(l => !directKeys.Contains(l.Key) && l.End is null), window,
            PathCount(requests.Where(d => d.Writes > 0)), PathCount(requests.Where(d => d.Reads > 0)),
            PathCount(requests.Where(d => d.Writes > 0 && Direct(d))), PathCount(requests.Where(d => d.Reads > 0 && Direct(d))),
            // At its cap the delta queue has let older requests of the window go.
            deltas.Count >= DeltaLimit);
    }
}
