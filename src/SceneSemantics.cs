/*
 * Builds a copy of a scene snapshot that carries relationships, measurements and recent changes
 * derived from disk, process and network snapshots. File items are indexed by path, and processes
 * and flows by key. Each process package item (up to 513) then gets an executable-folder edge,
 * resource and activity measurements, and traffic measurements; each endpoint item (up to 129)
 * gets traffic measurements. Scene lines then become package-to-endpoint edges, file items get
 * containment edges, and recent activities become per-item changes. The local functions share the
 * three result collections and the lookup dictionaries, and each silently drops new entries once
 * its cap is reached.
 */
using System.Numerics;

namespace BrariVo;

/// <summary>Projects bounded disk, process and network observations onto scene entities.</summary>
public static class SceneSemantics {
    /// <summary>Maximum truth-derived relationship edges retained after scene rendering.</summary>
    public const int MaximumRelationships = 100_256;

    /// <summary>Maximum numeric entity observations retained for inspection and search.</summary>
    public const int MaximumMeasurements = 5_388;

    /// <summary>Maximum latest added/modified/removed facts retained in memory.</summary>
    public const int MaximumChanges = 100_000;

    /// <summary>Attaches complete semantic evidence to a bounded scene snapshot.</summary>
    public static SceneSnapshot Project(
        SceneSnapshot scene,
        DiskSnapshot disk,
        ProcessSnapshot processes,
        NetworkSnapshot network,
        DateTime now) {
        // File items include groups, but the path index below leaves groups out, so
        // NearestAncestor can never resolve to a group.
        SceneItem[] fileItems = scene.Items
            .Where(static i => !i.IsProcess && !i.IsNetwork)
            .ToArray();
        // Paths must be unique ignoring case; ToDictionary throws on a duplicate key.
        Dictionary<string, SceneItem> byPath = fileItems
            .Where(static i => !i.IsGroup)
            .ToDictionary(i => i.Path, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ProcessEntity> members = processes.Processes.ToDictionary(
            p => p.Key,
            StringComparer.Ordinal);
        // Flow keys index every flow, including flows that have no owning process.
        Dictionary<string, NetworkFlow> flows = network.Flows.ToDictionary(
            f => f.Key,
            StringComparer.Ordinal);
        // Only flows with a ProcessKey are grouped here, so traffic without an owner can reach
        // endpoints but never packages.
        Dictionary<string, NetworkFlow[]> byProcess = network.Flows
            .Where(static f => f.ProcessKey is not null)
            .GroupBy(f => f.ProcessKey!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);

        // Package items beyond the first 513 get no measurements, edges or change mapping.
        SceneItem[] packageItems = scene.Items
            .Where(static i => i.IsProcess)
            .Take(513)
            .ToArray();
        SceneItem[] endpointItems = scene.Items
            .Where(static i => i.IsNetwork)
            .Take(129)
            .ToArray();
        // The network window is valid only if traffic is available, the sample is at most 2
        // seconds old and not in the future, and there is at least one flow with every flow
        // rate-valid and not stale. A sample taken 2.5 seconds before now makes every traffic
        // measurement invalid.
        bool networkWindowValid = network.Enabled
            && network.TrafficAvailable
            && IsFreshAt(network.SampledUtc, now, 2.0)
            && network.Flows.Length > 0
            && network.Flows.All(static f => f.RatesValid && !f.IsStale);

        List<EntityRelationship> relationships = [];
        List<EntityMeasurement> measurements = [];
        // Keyed by item key, so each item holds at most one change.
        Dictionary<string, EntityChange> changes = new(StringComparer.Ordinal);

        // Maps a process key to every package item that lists it, so a process shared by two
        // packages marks both when it changes.
        var processItems = new Dictionary<string, List<SceneItem>>(StringComparer.Ordinal);
        foreach (SceneItem item in packageItems) {
            // A null MemberKeys makes the item's own key its only member; keys missing from the
            // process snapshot are dropped.
            ProcessEntity[] members_ = (item.MemberKeys ?? [item.Key])
                .Where(members.ContainsKey)
                .Select(k => members[k])
                .ToArray();
            // Exited members still count for the executable edge and change routing, but only live
            // members feed measurements.
            ProcessEntity[] liveMembers = members_.Where(static p => p.ExitedUtc is null).ToArray();
            foreach (ProcessEntity p in members_) {
                if (!processItems.TryGetValue(p.Key, out List<SceneItem>? list)) {
                    processItems[p.Key] = list = [];
                }
                list.Add(item);
            }

            // Running process packages do not carry their own hierarchy corners. Dragging one of
            // those sentinels may still move the package, but attaching an unrelated executable
            // folder to it would make later relationship hover look broken. Only provenance-backed
            // executable locations and explicit scene edges may create these semantic links.
            string? executable = members_.FirstOrDefault()?.ExecutablePath;
            // The edge is made only when every member has the same executable path ignoring case;
            // a package with mixed executables or no members gets none.
            if (executable is not null
                && members_.All(p => string.Equals(
                    p.ExecutablePath,
                    executable,
                    StringComparison.OrdinalIgnoreCase))) {
                SceneItem? image = NearestAncestor(Paths.Parent(executable), true);
                if (image is not null) {
                    Add(item, image, RelationshipKind.RunsFrom);
                }
            }

            // Windows provides independent monotonic helper freshness for CPU, memory, GPU and I/O.
            // Do not claim a resource semantic from the most recent metadata sample alone.
            DateTime cpuSampled = liveMembers.Select(p => p.ObservedUtc).DefaultIfEmpty(DateTime.MinValue).Max();
            // A member with no CPU sample time counts as MinValue, so one missing sample pulls the
            // package's source time down to MinValue. cpuSampled, the latest metadata observation,
            // is the observed time for every resource measurement.
            DateTime metricTime = liveMembers.Select(static p => p.CpuSampledUtc ?? DateTime.MinValue)
                .DefaultIfEmpty(DateTime.MinValue).Min();
            DateTime memoryTime = liveMembers.Select(static p => p.MemorySampledUtc ?? DateTime.MinValue)
                .DefaultIfEmpty(DateTime.MinValue).Min();
            // Fresh requires at least one live member, and every live member must be valid and
            // sampled within 3 seconds of now. With no live members every resource value becomes
            // null.
            bool processFresh = liveMembers.Length > 0
                && liveMembers.All(p => p.CpuValid && IsFreshAt(p.CpuSampledUtc, now));
            bool memoryFresh = liveMembers.Length > 0
                && liveMembers.All(p => p.MemoryValid && IsFreshAt(p.MemorySampledUtc, now));
            Measure(item, "cpu", liveMembers.Sum(static p => p.CpuPercent), "%",
                metricTime, cpuSampled, processFresh);
            Measure(item, "working_set", liveMembers.Sum(static p => (double)p.WorkingSet), "B",
                memoryTime, cpuSampled, memoryFresh);
            DateTime gpuTime = liveMembers.Select(static p => p.Gpu?.SampledUtc ?? DateTime.MinValue)
                .DefaultIfEmpty(DateTime.MinValue).Min();
            DateTime ioTime = liveMembers.Select(static p => p.Io?.SampledUtc ?? DateTime.MinValue)
                .DefaultIfEmpty(DateTime.MinValue).Min();
            bool gpuFresh = liveMembers.Length > 0 && liveMembers.All(p =>
                p.Gpu is { Valid: true } gpu && IsFreshAt(gpu.SampledUtc, now));
            bool ioFresh = liveMembers.Length > 0 && liveMembers.All(p =>
                p.Io is { Valid: true } io && IsFreshAt(io.SampledUtc, now));
            // Unlike the summed metrics, GPU takes the BusiestEngine result over the engines of
            // all live members pooled together.
            Measure(item, "gpu",
                ProcessGpuMetrics.BusiestEngine(liveMembers.SelectMany(static p => p.Gpu?.Engines
                    ?? [])),
                "%", gpuTime, cpuSampled, gpuFresh);
            Measure(item, "io_read_bps",
                liveMembers.Sum(static p => p.Io?.ReadBytesPerSecond ?? 0),
                "B/s", ioTime, cpuSampled, ioFresh);
            Measure(item, "io_write_bps",
                liveMembers.Sum(static p => p.Io?.WriteBytesPerSecond ?? 0),
                "B/s", ioTime, cpuSampled, ioFresh);
            Measure(item, "io_other_bps",
                liveMembers.Sum(static p => p.Io?.OtherBytesPerSecond ?? 0),
                "B/s", ioTime, cpuSampled, ioFresh);
            // Sums the three operation rates across members: one member at 10+5+1 and another at 4
            // give 20 ops/s.
            Measure(item, "io_ops",
                liveMembers.Sum(static p => (p.Io?.ReadOperationsPerSecond ?? 0)
                    + (p.Io?.WriteOperationsPerSecond ?? 0)
                    + (p.Io?.OtherOperationsPerSecond ?? 0)),
                "ops/s", ioTime, cpuSampled, ioFresh);

            // Activity uses the same modulated scalar as the GPU pid-area aura. Keep this exact
            // semantic generation distinct from truth-changed dirty work: steady work keeps a bounded
            // shimmer, while stopped or incomplete evidence must render as unknown.
            VisualMetric activity = ProcessActivityMetrics.Measure(
                members_,
                ProcessMetric.Overview,
                byProcess,
                networkWindowValid,
                network.Enabled,
                now);
            // Added directly rather than through Measure, so it is recorded even after
            // MaximumMeasurements is reached. It is valid only when the metric is valid and not
            // partial.
            measurements.Add(new EntityMeasurement(
                new EntityIdentity(item.Key),
                "activity",
                activity.Valid ? activity.Level : null,
                "relative",
                now, now,
                !activity.Partial && activity.Valid));

            // Collapsed tree packages retain every member process. Scope the GPU-published
            // semantic buffer to that package without adding a directed endpoint relationship.
            NetworkFlow[] packageTraffic = liveMembers.SelectMany(p => byProcess.GetValueOrDefault(p.Key)
                    ?? [])
                .DistinctBy(static f => f.Key)
                .ToArray();
            // Flows are deduplicated by key; passing false when no live member remains makes the
            // traffic invalid.
            MeasureTraffic(item, packageTraffic, liveMembers.Length > 0);
        }

        foreach (SceneItem endpoint in endpointItems) {
            // A null MemberKeys gives an empty flow set. Because All is true on an empty set, such
            // an endpoint still reads 0 B/s as valid whenever the network window is valid.
            NetworkFlow[] endpointFlowSet = (endpoint.MemberKeys ?? [])
                .Where(flows.ContainsKey)
                .Select(flows.GetValueOrDefault)
                .Cast<NetworkFlow>()
                .ToArray();
            MeasureTraffic(endpoint, endpointFlowSet, true);
        }

        // Indexes items by bounding-box centre for matching unbound lines; when items share a
        // centre, only the first is kept.
        Dictionary<Vector3, SceneItem> packageSpace = packageItems
            .GroupBy(Center)
            .ToDictionary(static g => g.Key, static g => g.First());
        Dictionary<Vector3, SceneItem> endpointSpace = endpointItems
            .GroupBy(Center)
            .ToDictionary(static g => g.Key, static g => g.First());
        Dictionary<string, SceneItem> packageIds = packageItems.ToDictionary(
            static p => p.Key,
            StringComparer.Ordinal);
        Dictionary<string, SceneItem> endpointIds = endpointItems.ToDictionary(
            static p => p.Key,
            StringComparer.Ordinal);
        // Bindings whose index falls outside Lines are discarded, and the first binding per index
        // wins.
        Dictionary<int, SceneLineBinding> lineBindings = (scene.LineBindings ?? [])
            .Where(b => b.Index >= 0 && b.Index < scene.Lines.Length)
            .GroupBy(static b => b.Index)
            .ToDictionary(static g => g.Key, static g => g.First());

        int relationshipIndex = 0;
        // Scanning stops once 256 lines have matched, even if Add dropped some of them at the
        // relationship cap.
        for (int index = 0; index < scene.Lines.Length
            && relationshipIndex < 256; index++) {
             SceneLine line = scene.Lines[index];
            // Only fixed process/endpoint identities are expected to move independently of their
            // bound geometry. Treat any other overlapping edge as attached geometry from every
            // projection pass so an unlucky freeze cannot temporarily forget it.
            bool independentEndpoints = lineBindings.TryGetValue(index, out SceneLineBinding binding);
            // A bound line resolves its ends by key. An unbound line's A must equal a package
            // centre exactly, since Vector3 equality is exact.
            bool a = independentEndpoints
                ? packageIds.TryGetValue(binding.AKey, out SceneItem? fromPackage)
                : packageSpace.TryGetValue(line.A, out fromPackage);
            bool b = independentEndpoints
                ? endpointIds.TryGetValue(binding.BKey, out SceneItem? toEndpoint)
                : endpointSpace.TryGetValue(line.B, out toEndpoint);
            // Both ends must resolve, and the edge always runs from package to endpoint.
            if (a && b) {
                Add(fromPackage!, toEndpoint!, RelationshipKind.CommunicatesWith);
                relationshipIndex++;
            }
        }

        // Bound file and folder contents into the same hierarchy represented by the scene. When an
        // intermediate source folder is itself not materialised, attach the node to the nearest
        // materialised ancestor instead of discarding the provenance relationship.
        foreach (SceneItem item in fileItems) {
            // The search starts at the parent; the key check skips a self-edge if the ancestor
            // walk lands back on the item.
            SceneItem? parent = NearestAncestor(Paths.Parent(item.Path));
            if (parent is not null && parent.Key != item.Key) {
                Add(parent, item, RelationshipKind.Contains);
            }
        }

        // Only activities observed within the last 5 seconds and not after now are applied.
        foreach (WorldActivity activity in disk.Activities.Concat(processes.Activities)) {
            if (activity.ObservedUtc > now || (now - activity.ObservedUtc).TotalSeconds > 5.0) {
                continue;
            }
            // Process-sourced activities are routed by process key to every package holding that
            // process; a missing reference gives an empty key.
            if (activity.Source.StartsWith("process", StringComparison.Ordinal)) {
                string processKey = activity.Reference?.ProcessKey ?? string.Empty;
                if (processItems.TryGetValue(processKey, out List<SceneItem>? changedItems)) {
                    foreach (SceneItem item in changedItems) {
                        Change(item, activity.Kind, activity);
                    }
                }
            } else {
                string path = activity.Path;
                // Walks up at most 64 levels. The exact item gets the activity's kind and each
                // materialised ancestor gets Contained, so a change to a file under a shown folder
                // marks the file with its kind and the folder as Contained.
                for (int steps = 0; path.Length > 0 && steps < 64; steps++, path = Paths.Parent(path)) {
                    if (byPath.TryGetValue(path, out SceneItem? item)) {
                        Change(
                            item,
                            steps == 0 && !activity.Source.StartsWith("process", StringComparison.Ordinal)
                                ? activity.Kind
                                : ActivityKind.Contained,
                            activity);
                    }
                }
            }
        }

        void Add(SceneItem from, SceneItem to, RelationshipKind kind) {
            // Edges past MaximumRelationships are dropped without error.
            if (relationships.Count < MaximumRelationships) {
                 relationships.Add(new EntityRelationship(
                    new EntityIdentity(from.Key), new EntityIdentity(to.Key), kind));
            }
        }
        void Measure(
            SceneItem item,
            string name,
            double value,
            string unit,
            DateTime source,
            DateTime observed,
            bool valid) {
            if (measurements.Count >= MaximumMeasurements) {
                return;
            }
            // A non-finite value or invalid evidence gives a null value and valid false, while the
            // times are still recorded.
            measurements.Add(new EntityMeasurement(
                new EntityIdentity(item.Key),
                name,
                valid && double.IsFinite(value) ? value : null,
                unit,
                source,
                observed,
                valid && double.IsFinite(value)));
        }
        // The default maximum age is 3 seconds; the network window passes 2.
        bool IsFreshAt(DateTime? time, DateTime observedNow, double maximumAge = 3.0) =>
            // Treat a missing or future evidence time as stale against the same captured instant.
            // Do not use the wall-clock property here: the caller may supply a deterministic now.
            time is DateTime value
            && value <= observedNow
            && (observedNow - value).TotalSeconds <= maximumAge;
        void MeasureTraffic(SceneItem item, NetworkFlow[] traffic, bool hasMembers) {
            // Traffic is fresh only with members present, a valid network window and every flow
            // rate-valid and not stale.
            bool endpointFresh = hasMembers
                && networkWindowValid
                && traffic.All(static f => f.RatesValid && !f.IsStale);
            DateTime sample = network.SampledUtc ?? DateTime.MinValue;
            // Observed time is the latest flow observation, falling back to the sample time when
            // there are no flows.
            DateTime endpointObserved = traffic
                .Select(static f => f.LastObservedUtc)
                .DefaultIfEmpty(sample)
                .Max();
            // Negative rates are clamped to zero before summing.
            Measure(
                item,
                "rx_bps",
                traffic.Sum(static f => Math.Max(0, f.ReceiveBytesPerSecond)),
                "B/s",
                sample,
                endpointObserved,
                endpointFresh);
            Measure(item, "tx_bps",
                traffic.Sum(static f => Math.Max(0, f.SendBytesPerSecond)),
                "B/s",
                sample,
                endpointObserved,
                endpointFresh);
        }

        void Change(SceneItem item, ActivityKind kind, WorldActivity activity) {
            // At the cap, new items are ignored but items that already have a change can still be
            // updated.
            if (changes.Count >= MaximumChanges && !changes.ContainsKey(item.Key)) {
                return;
            }
            // A strictly newer observation replaces the stored change; an equal time keeps the
            // first one seen.
            if (!changes.TryGetValue(item.Key, out EntityChange? existing)
                || existing.ObservedUtc < activity.ObservedUtc) {
                changes[item.Key] = new EntityChange(
                    new EntityIdentity(item.Key),
                    item.IsProcess ? EntityKind.Process : item.IsDirectory ? EntityKind.Folder
                        : EntityKind.File,
                    kind,
                    activity.SourceUtc,
                    activity.ObservedUtc);
            }
        }

        // Returns the first indexed path walking upward, stopping at an empty path or after 64
        // steps; foldersOnly skips file matches and keeps climbing.
        SceneItem? NearestAncestor(string path, bool foldersOnly = false) {
            for (int steps = 0; path.Length > 0 && steps < 64; steps++, path = Paths.Parent(path)) {
                if (byPath.TryGetValue(path, out SceneItem? item) && (!foldersOnly || item.IsDirectory)) {
                    return item;
                }
            }
            return null;
        }

        // The midpoint of the item's bounding box, used as its spatial key.
        static Vector3 Center(SceneItem item) => (item.Minimum + item.Maximum) / 2f;
        // Returns a copy with the three new arrays replacing those members; all other scene data
        // is carried over unchanged.
        return scene with {
            Relationships = relationships.ToArray(),
            Measurements = measurements.ToArray(),
            Changes = changes.Values.ToArray(),
        };
    }
}
