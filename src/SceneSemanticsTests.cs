/*
 * Builds a small synthetic world (a root folder, an executable inside it, a process-group pin, a
 * pin whose only process has no known executable, and a network endpoint) with matching disk,
 * process and network snapshots. It then runs SceneSemantics.Project on it and on variants,
 * asserting on the relationships, measurements and changes it returns. Variants are made with
 * `with` expressions from the baseline inputs, and every case after the first compares against or
 * reuses those baselines. A State object holds the items, the baseline projection and a pass
 * counter. A failed check throws, so the pass line is printed only when every check succeeds.
 */
using System.Diagnostics;
using System.Numerics;

namespace BrariVo;

public static class SceneSemanticsTests
{
    public static void Run()
    {
        var s = new State();
        // One clock value feeds every timestamp and is also passed to Project, so the age of each
        // sample is measured against the same instant.
        var now = DateTime.UtcNow;
        // The root's box spans -10..10 on x and z, so it encloses the file item's box; its key
        // comes from EntityIdentity.Disk rather than from the path string.
        s.rootItem = new SceneItem(1, EntityIdentity.Disk(@"C:\semantic-world", true, 1).Value, "world", @"C:\semantic-world", true, new Vector3(-10, 0, -10), new Vector3(10, 1, 10), false, false, false, null, null, false, 0, null, null, 1, null, 0, false, null, SceneRegionShape.Rectangle, null, null);
        s.fileItem = new SceneItem(2, EntityIdentity.Disk(@"C:\semantic-world", true, 2).Value, "app.exe", @"C:\semantic-world\app.exe", false, new Vector3(0, 1, 0), new Vector3(2, 2, 2), false, false, false, null, null, false, 0, null, null, 1, null, 0, false, null, SceneRegionShape.Rectangle, null, null);
        // The group pin lists two member keys, one live and one exited, and its Path equals the
        // executable's path.
        s.pin = new SceneItem(-1, "process-group:app", "app ×2", @"C:\semantic-world\app.exe", false, new Vector3(0, 4, 0), new Vector3(2, 6, 2), true, true, false, null, ["process:live", "process:exited"], false, 0, null, null, 1, null, 0, false, null, SceneRegionShape.Rectangle, null, null);
        // This pin has an empty Path, and its only member has no executable path and no valid CPU
        // or memory sample.
        s.unknownPin = new SceneItem(-2, "process:unknown", "unknown", "", false, new Vector3(3, 4, 0), new Vector3(5, 6, 2), true, false, false, null, ["process:unknown"], false, 0, null, null, 1, null, 0, false, null, SceneRegionShape.Rectangle, null, null);
        s.endpoint = new SceneItem(-3, EntityIdentity.Endpoint("TCP|127.0.0.1|1234").Value, "TCP peer", "127.0.0.1", false, new Vector3(-5, 4, 0), new Vector3(-3, 6, 2), false, false, false, null, ["flow:1"], true, 0, null, null, 1, null, 0, false, null, SceneRegionShape.Rectangle, null, null);
        // The live process was sampled 0.5 s before now, with a CPU of 5 and a working set of
        // 1024; these are the values the aggregate checks expect.
        var process = new ProcessEntity("process:live", 20, 0, "app", @"C:\semantic-world\app.exe", now.AddMinutes(-1), null, 5, 1024, now, false, true, true, now.AddSeconds(-0.5), now.AddSeconds(-0.5));
        // The exited member carries large CPU and memory figures, so any sum that counted it would
        // differ from 5 and 1024.
        var exited = process with { Key = "process:exited", Pid = 21, CpuPercent = 80, WorkingSet = 999999, ExitedUtc = now.AddSeconds(-1) };
        var unknown = process with { Key = "process:unknown", Pid = 22, ExecutablePath = null, CpuValid = false, MemoryValid = false, CpuSampledUtc = null, MemorySampledUtc = null };
        s.change = new WorldActivity(1, ActivityKind.Modified, @"C:\semantic-world\app.exe", null, now.AddSeconds(-20), now.AddSeconds(-1), "filesystem", "");
        // The start event names the process through a structured Reference. The legacy case below
        // removes it to show that the display text alone is not used.
        s.start = new WorldActivity(2, ActivityKind.ProcessStarted, @"C:\semantic-world\app.exe", null, now.AddSeconds(-10), now.AddSeconds(-0.5), "process", "app · PID 20 · process:live", Reference: new ActivityReference(null, process.Key, null, null));
        var disk = new DiskSnapshot(1, @"C:\semantic-world", @"C:\semantic-world", [], [s.change], new DiskStatus("Live", @"C:\semantic-world", 2, 1, 1, 0, 0, true, null, 0, true));
        var procs = new ProcessSnapshot(1, [process, exited, unknown], [s.start], "Live", null, 0, null);
        // By the checks below, this flow yields tx_bps 17 and rx_bps 31 for the pin.
        var flow = new NetworkFlow("flow:1", process.Key, process.Pid, process.Name, process.ExecutablePath, "TCP", "127.0.0.1", 4321, "127.0.0.1", 1234, "Established", now.AddSeconds(-2), now, 1000, 2000, 17, 31, true, false);
        var net = new NetworkSnapshot(1, [flow], [], "Live", null, 0, true, true, 1000, 2000, now.AddSeconds(-0.2));
        // The single drawn line joins the box centres: the pin's (0,4,0)..(2,6,2) gives (1,5,1),
        // and the endpoint's (-5,4,0)..(-3,6,2) gives (-4,5,1).
        SceneSnapshot scene = new SceneSnapshot(
            1,
            [],
            [new SceneLine { A = (s.pin.Minimum + s.pin.Maximum) * 0.5f, B = (s.endpoint.Minimum + s.endpoint.Maximum) * 0.5f }],
            [s.rootItem, s.fileItem, s.pin, s.unknownPin, s.endpoint],
            @"C:\semantic-world", @"C:\semantic-world", 2, 0);
        s.projected = SceneSemantics.Project(scene, disk, procs, net, now);
        s.check(scene.Instances == s.projected.Instances && scene.Lines == s.projected.Lines, "shared semantics leave GPU geometry unchanged");
        s.check(s.projected.Relationships.Any(r => r.Kind == RelationshipKind.Contains && r.From.Value == s.rootItem.Key && r.To.Value == s.fileItem.Key), "visible hierarchy emits qualified contains relationships");
        // The file item must not be a RunsFrom target, because the anchor is the folder containing
        // the executable. The unknown pin must get no RunsFrom link at all.
        s.check(s.projected.Relationships.Any(r => r.Kind == RelationshipKind.RunsFrom && r.From.Value == s.pin.Key && r.To.Value == s.rootItem.Key)
            && !s.projected.Relationships.Any(r => r.Kind == RelationshipKind.RunsFrom && (r.From.Value == s.unknownPin.Key || r.To.Value == s.fileItem.Key)), "runs-from links identify the known executable's containing folder without implying file I/O");
        s.check(s.projected.Relationships.Any(r => r.Kind == RelationshipKind.CommunicatesWith && r.From.Value == s.pin.Key && r.To.Value == s.endpoint.Key), "rendered links carry explicit communication semantics");
        var movedLine = scene.Lines[0];
        // After the shift, A moves from (1,5,1) to (5,6,4), outside the pin's x range of 0..2.
        // Only the binding added next can tie the line to the pin.
        movedLine.A += new Vector3(4, 1, 3);
        var boundScene = scene with
        {
            Lines = [movedLine],
            LineBindings = [new SceneLineBinding(0, s.pin.Key, s.endpoint.Key)]
        };
        var bound = SceneSemantics.Project(boundScene, disk, procs, net, now);
        s.check(bound.Relationships.Any(r => r.Kind == RelationshipKind.CommunicatesWith && r.From.Value == s.pin.Key && r.To.Value == s.endpoint.Key), "bound network identities preserve communication meaning when the drawn process endpoint is displaced");
        // The tools folder reuses the root's bounds and changes only Id, Key, Path and Label.
        s.folder = s.rootItem with { Id = 3, Key = EntityIdentity.Disk(@"C:\semantic-world", true, 3).Value, Path = @"C:\semantic-world\tools", Label = "tools" };
        var nestedScene = scene with
        {
            Items = [s.rootItem, s.folder, s.fileItem with { Path = @"C:\semantic-world\tools\app.exe" }, s.pin, s.unknownPin, s.endpoint]
        };
        // Both group members move into tools, so the nearest visible containing folder is tools
        // rather than the root.
        var nestedRuntime = procs with { Processes = [process with { ExecutablePath = @"C:\semantic-world\tools\app.exe" }, exited with { ExecutablePath = @"C:\semantic-world\tools\app.exe" }, unknown] };
        var nested = SceneSemantics.Project(nestedScene, disk, nestedRuntime, net, now);
        s.check(nested.Relationships.Any(r => r.Kind == RelationshipKind.RunsFrom && r.From.Value == s.pin.Key && r.To.Value == s.folder.Key)
            && nested.Relationships.All(r => r.Kind is not (RelationshipKind.ReadsFrom or RelationshipKind.WritesTo)), "the nearest visible containing folder is the executable anchor and never fabricates read/write observations");
        // Exactly 5 and 1024 means only the live member is summed.
        s.check(s.projected.Measurements.Single(m => m.Entity.Value == s.pin.Key && m.Name == "cpu").Value == 5
            && s.projected.Measurements.Single(m => m.Entity.Value == s.pin.Key && m.Name == "working_set").Value == 1024,
            "resource aggregates exclude retained exited members");
        s.check(s.projected.Measurements.Single(m => m.Entity.Value == s.pin.Key && m.Name == "cpu").SourceUtc == process.CpuSampledUtc
            && s.projected.Measurements.Single(m => m.Entity.Value == s.pin.Key && m.Name == "cpu").ObservedUtc == process.ObservedUtc,
            "measurements retain sample and observation timestamps");
        // A missing sample must stay null and be flagged incomplete, not reported as zero.
        s.check(s.projected.Measurements.Single(m => m.Entity.Value == s.unknownPin.Key && m.Name == "cpu") is { Value: null, IsComplete: false }
            && s.projected.Measurements.Single(m => m.Entity.Value == s.unknownPin.Key && m.Name == "working_set").Value is null,
            "unavailable metrics remain null");
        // The endpoint's rx_bps also reads 31, so traffic is attributed in the same direction on
        // both sides of the link.
        s.check(s.projected.Measurements.Single(m => m.Entity.Value == s.pin.Key && m.Name == "rx_bps").Value == 31
            && s.projected.Measurements.Single(m => m.Entity.Value == s.pin.Key && m.Name == "tx_bps").Value == 17
            && s.projected.Measurements.Single(m => m.Entity.Value == s.endpoint.Key && m.Name == "rx_bps").Value == 31,
            "traffic measurement direction and aggregation are explicit");
        s.check(s.projected.Changes.Any(c => c.Entity.Value == s.pin.Key && c.Kind == EntityKind.Process && c.SourceUtc == s.start.SourceUtc && c.ObservedUtc == s.start.ObservedUtc),
            "process activity uses stable instance/group identity and distinct times");
        // The activity text still contains "process:live", but without a Reference no process
        // change may be produced.
        var legacyProcess = procs with { Activities = [s.start with { Reference = null }] };
        var legacy = SceneSemantics.Project(scene, disk, legacyProcess, net, now);
        s.check(legacy.Changes.All(c => c.Kind != EntityKind.Process), "legacy display text cannot fabricate a process association");
        // The file's change must carry the modification time (20 s ago), not the process start
        // time (10 s ago), even though both events point at app.exe.
        s.check(s.projected.Changes.Single(c => c.Entity.Value == s.fileItem.Key).SourceUtc == s.change.SourceUtc, "process launch does not become a file modification");
        var fileOnly = SceneSemantics.Project(scene, disk, procs with { Activities = [] }, net, now);
        s.check(fileOnly.Changes.Any(c => c.Entity.Value == s.fileItem.Key && c.SourceUtc == s.change.SourceUtc && c.ObservedUtc == s.change.ObservedUtc), "filesystem activity preserves source and observation times");
        // Setting RatesValid to false on the only flow must null every rx_bps and tx_bps value and
        // mark it incomplete.
        var staleFlow = SceneSemantics.Project(scene, disk, procs, net with { Flows = [flow with { RatesValid = false }] }, now);
        s.check(staleFlow.Measurements.Where(m => m.Name is "rx_bps" or "tx_bps").All(m => m.Value is null && !m.IsComplete), "incomplete windows invalidate all displayed traffic sums");
        // A fresh sample with no flows must still produce null traffic, not zero.
        var emptyNet = SceneSemantics.Project(scene, disk, procs, net with { Flows = [], SampledUtc = now }, now);
        s.check(emptyNet.Measurements.Where(m => m.Name is "rx_bps" or "tx_bps").All(m => m.Value is null), "empty first-window data is not fabricated zero traffic");
        // By these checks, a 3 s old network sample and a 4 s old CPU sample count as expired,
        // while the baseline's 0.2 s and 0.5 s samples do not.
        var fresh = now.AddSeconds(-3);
        var staleResource = procs with { Processes = [process with { CpuSampledUtc = now.AddSeconds(-4) }, exited, unknown] };
        var projected = SceneSemantics.Project(scene, disk, staleResource, net with { SampledUtc = fresh }, now);
        s.check(projected.Measurements.Single(m => m.Entity.Value == s.pin.Key && m.Name == "cpu").Value is null
            && projected.Measurements.Where(m => m.Name == "rx_bps").All(m => m.Value is null),
            "stale resource and network samples expire");
        // Only the start time and the estimate flag change, and the measured entities must keep
        // the same order and identity as the baseline.
        var upgraded = procs with { Processes = [process with { StartedUtc = now.AddHours(-1), StartTimeEstimated = false }, exited, unknown] };
        var withoutEdges = SceneSemantics.Project(scene, disk, upgraded, net, now);
        s.check(withoutEdges.Measurements.Select(m => m.Entity).SequenceEqual(s.projected.Measurements.Select(m => m.Entity)),
            "identity upgrades preserve projected measurement entities");
        // This builds 600 pins and 160 endpoints, all copies that differ only in key, with no
        // lines, to exercise the output limits.
        var dense = scene with
        {
            Items = [.. Enumerable.Range(0, 600).Select(s.PinAt), .. Enumerable.Range(0, 160).Select(s.EndpointAt)],
            Lines = []
        };
        var budgeted = SceneSemantics.Project(dense, disk, procs, net, now);
        // The measurement count must match exactly, while relationships and changes are only
        // capped from above.
        s.check(budgeted.Measurements.Length == 5388
            && budgeted.Relationships.Length <= 100256
            && budgeted.Changes.Length <= 100000,
            "shared projections have fixed semantic budgets");
        Console.WriteLine($"PASS {s.checks} scene semantics checks.");
    }

    /// <summary>
    /// Mutable holder shared by every case in Run; its fields are assigned before any check reads
    /// them.
    /// </summary>
    private sealed class State
    {
        public int checks;
        public void check(bool condition, string text)
        {
            // The message carries the failing case's text, and the counter is incremented only
            // after a check passes.
            if (!condition) throw new InvalidOperationException("Scene semantics test: " + text);
            checks++;
        }
        public EntityMeasurement Measurement(string key, string name)
            => projected.Measurements.Single(m => m.Entity.Value == key && m.Name == name);
        /// <summary>
        /// The copy keeps the pin's geometry and member list and replaces only its key, so each
        /// "pin:i" is distinct.
        /// </summary>
        public SceneItem PinAt(int i) => pin with { Key = "pin:" + i };
        public SceneItem EndpointAt(int i) => endpoint with { Key = "endpoint:" + i };
        /// <summary>
        /// Stays null until the baseline projection is assigned, which happens before any check
        /// reads it.
        /// </summary>
        public SceneSnapshot projected = null!;
        public SceneItem rootItem = null!, fileItem = null!, pin = null!, unknownPin = null!, endpoint = null!, folder = null!;
        public WorldActivity start = null!, change = null!;
    }
}
