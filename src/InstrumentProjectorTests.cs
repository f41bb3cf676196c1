/*
 * Exercises the instrument projector end to end by feeding hand-built disk, process, network and
 * file-I/O snapshots into projector instances and asserting on the snapshots they return. Each
 * scenario uses its own projector, because a projector keeps what it has already seen between
 * Update or ObserveProgramTraces calls, and the later assertions depend on that history. Time is
 * always passed in explicitly as offsets from one fixed UTC instant, so binning and ordering are
 * deterministic. A final group indexes a small tree into a temporary SQLite store and checks its
 * composition summaries, sharing the same check counter.
 */
namespace BrariVo;

/// <summary>
/// Test-only entry point; Run throws on the first failed check and otherwise prints how many checks
/// passed.
/// </summary>
public static class InstrumentProjectorTests
{
    /// <summary>
    /// The runtime argument is used only as the parent directory for the composition store's
    /// temporary folder.
    /// </summary>
    public static void Run(string runtime)
    {
        var checks = 0;
        // Throws on the first false value so a failure names its scenario; checks is incremented
        // only after a pass, so the final count equals the number of checks that held.
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Instrument projector: " + name);
            checks++;
        }

        // Fixed UTC anchor; every timestamp below is an offset from it, which keeps time bins
        // reproducible.
        var t0 = new DateTime(2026, 10, 9, 12, 0, 0, DateTimeKind.Utc);
        var root = "C:\\fixture";
        var status = new DiskStatus("Live", root, 10, 8, 1000, 0, 0, false, null, 1, false);
        // Wraps watcher activity in a disk snapshot for the fixture root with the same status each
        // time, so only the activity list differs between updates.
        DiskSnapshot Activity(params WorldActivity[] activity)
            => new(1, root, root, [], activity, status, null);
        // Empty process, network and file snapshots isolate disk-watcher behaviour in the first
        // scenarios.
        var bareProcesses = new ProcessSnapshot(1, [], [], "Polling", null, 0, null);
        var bareNetwork = NetworkSnapshot.Empty;
        var bareFiles = FileIoSnapshot.Empty;

        // Worked example: root\a\b\c\d\e\f.txt keeps only a, b and c below the root and yields
        // root\a\b\c.
        Check(InstrumentProjector.FolderOf(root, root + "\\a\\b\\c\\d\\e\\f.txt", false)
                  == root + "\\a\\b\\c",
            "folder rows truncate to three levels below the root");
        Check(InstrumentProjector.FolderOf(root, "D:\\other\\f.txt", false) is null,
            "paths outside the root have no folder row");

        // A world restored from disk carries pre-launch observations already stamped today and
        // identified by runtime ids that mean whatever the new process assigned in their place.
        // They establish what disk contains and never become instrument history -- no burst,
        // folder lane, or event-mix entry.
        var projector = new InstrumentProjector();
        // Stamped three minutes before the first update; this first update is the projector's
        // first snapshot, so the entry is expected to be treated as baseline.
        var restored = Watch(1, root + "\\a\\x.txt", t0.AddMinutes(-3), ActivityKind.Modified);
        var first = projector.Update(Activity(restored), bareProcesses, bareNetwork, bareFiles,
            null, 60, t0);
        Check(first.Folders.Length == 0 && first.Mix.Modified == 0 && first.Bursts.Length == 0,
            "restored observations are not replayed as current activity");

        // A change observed after every snapshot recorded so far is new and is what gets binned.
        var changed = Watch(2, root + "\\a\\x.txt", t0.AddSeconds(1), ActivityKind.Modified);
        // The restored entry is passed again alongside the new one; only the change timed after
        // the previous snapshot should be binned.
        var second = projector.Update(Activity(restored, changed), bareProcesses, bareNetwork,
            bareFiles, null, 60, t0.AddSeconds(2));
        Check(second.Folders.Length == 1 && second.Folders[0].Path == root + "\\a"
            && second.Folders[0].ChangeTotal == 1 && second.Folders[0].Total == 1,
            "a new watcher change lands in its folder row as an unattributed change");
        // Single throws if there is not exactly one change burst, which doubles as a count check.
        var burst = second.Bursts.Single(b => b.Kind == BurstKind.Change);
        // The label comes from LogActorLabel while Actor stays "Unattributed", so display wording
        // and stored data are checked separately.
        Check(burst is not null && burst.Actor == "Unattributed" && burst.ActorKey is null
              && InstrumentProjector.LogActorLabel(burst) + " " + burst.Verb + " " + burst.Path
              == "Some program changed fixture\\a",
            "the Log labels an unknown actor as Some program and the source burst keeps its actor value");
        // Index 3 of the cell array is the Program column; a known actor keeps its own name rather
        // than the fallback label.
        Check(CompactUi.LogBurstCells(burst)[3] as string == "Some program"
              && CompactUi.LogBurstCells(burst with { Actor = "editor.exe", ActorKey = "editor:1" })[3]
                  as string == "editor.exe",
            "the Log's offered Program column uses the visible label for unknown and known actors");
        // lane[^1] is the newest bin of the 120-bin lane, where a change seconds old must land.
        Check(second.Folders[0].Changes is { Length: 120 } lane && lane[^1] == 1,
            "the change fills the newest time bin");
        Check(second.Mix.Modified == 1 && !second.Mix.Traced
              && second.HotPaths.Single().Changes == 1,
            "event mix and hot folders count it without claiming attribution");

        // Same activity list at a later instant; re-seeing change id 2 must not add to
        // ChangeTotal.
        var repeat = projector.Update(Activity(restored, changed), bareProcesses, bareNetwork,
            bareFiles, null, 60, t0.AddSeconds(3));
        Check(repeat.Folders[0].ChangeTotal == 1, "repeated snapshots do not double count");

        // A folder quiet at the true start of the session must itself be countable: "first
        // changes" and the known-folder flag (which creates adjacent file targets) are defined
        // from observations, not inferred from the lane's left edge.
        var counted = new InstrumentProjector();
        // An empty first snapshot establishes the session start, so the Added entry five seconds
        // later counts as new activity rather than restored state.
        counted.Update(Activity(), bareProcesses, bareNetwork, bareFiles, null, 60, t0);
        var later = counted.Update(Activity(Watch(9, root + "\\b\\y.txt", t0.AddSeconds(5),
            ActivityKind.Added)), bareProcesses, bareNetwork, bareFiles, null, 60,
            t0.AddSeconds(6));
        Check(later.Mix.Created == 1 && later.Folders.Single().Path == root + "\\b",
            "the first changes in a quiet folder are counted");

        // With the folder map already full, a change in a folder not yet tracked still gets a row.
        var full = new InstrumentProjector();
        full.Update(Activity(), bareProcesses, bareNetwork, bareFiles, null, 60, t0);
        // Fills exactly FolderLimit distinct folders f0, f1, … with one Added change each.
        full.Update(Activity(Enumerable.Range(0, InstrumentProjector.FolderLimit)
            .Select(i => Watch(i + 1, root + $"\\f{i}\\y.txt", t0.AddSeconds(5), ActivityKind.Added)).ToArray()),
            bareProcesses, bareNetwork, bareFiles, null, 60, t0.AddSeconds(6));
        // The untracked folder receives two changes against one in each tracked folder, and the
        // check expects it to appear first.
        var fresh = full.Update(Activity(Watch(1000, root + "\\new\\y.txt", t0.AddSeconds(7), ActivityKind.Added),
            Watch(1001, root + "\\new\\z.txt", t0.AddSeconds(7), ActivityKind.Added)),
            bareProcesses, bareNetwork, bareFiles, null, 60, t0.AddSeconds(8));
        Check(fresh.Folders.FirstOrDefault()?.Path == root + "\\new",
            "a new folder is tracked once the folder map is full");

        // Application watch: the executable, its loader children, then everything that wrote the
        // same executable files. A process that started before the parent is never a child of it
        // even when the PID matches -- PIDs are recycled.
        ProcessEntity Proc(string key, int pid, int parent, string name, DateTime started)
            => new(key, pid, parent, name, "C:\\apps\\" + name, started, null, 1.5f, 1024 * 1024,
                started, false, true, true, t0, t0, null, null);
        // PID 100, started one minute before t0; it is the parent that both other fixtures name.
        var parentProc = Proc("p1", 100, 1, "codex.exe", t0.AddMinutes(-1));
        // Started thirty seconds before t0, after its parent, so it qualifies as a child.
        var loader = Proc("c1", 200, 100, "node.exe", t0.AddSeconds(-30));
        // Claims parent PID 100 but started ten minutes before t0, before the parent existed, so
        // it must not join the family.
        var recycled = Proc("c2", 300, 100, "git.exe", t0.AddMinutes(-10));
        var processes = new ProcessSnapshot(2, [parentProc, loader, recycled], [], "Polling",
            null, 0, null);
        var target = new SpectateTarget(SpectateKind.Application, "C:\\apps\\codex.exe",
            "codex.exe");
        var apps = new InstrumentProjector();
        var announced = apps.Update(Activity(), processes, bareNetwork, bareFiles, target, 60, t0);
        // Family[0] is the root matched by executable path and Family[1] the loader at depth 1.
        Check(announced.Watch is { } w && w.Family.Length == 2 && w.Family[0].Root
              && w.Family[0].Name == "codex.exe" && w.Family[1].Name == "node.exe"
              && w.Family[1].Depth == 1,
            "the watched application is the family root and its child is one level below");
        Check(announced.Watch.Family.All(f => f.Name != "git.exe"),
            "a process that started before the parent is not a child, even with a matching parent PID");

        // The loader child vanishes: its lifetime ends at its last observation and the window
        // counts it exited.
        var afterParent = processes with
        {
            Revision = 3,
            Processes = [parentProc, recycled]
        };
        var exited = apps.Update(Activity(), afterParent, bareNetwork, bareFiles, target, 60,
            t0.AddSeconds(3));
        // EndUtc is t0, the last snapshot that still listed the loader, not the t0+3s update that
        // found it missing.
        Check(exited.Lifetimes.Any(r => r.Bars.Any(b => b.ProcessKey == "c1"
            && b.EndUtc == t0)), "a vanished process ends at its last observation");
        // Of the three fixture starts, two are expected in the window; the loader's exit is the
        // only one counted.
        Check(exited.Readouts.Exited == 1 && exited.Readouts.Started == 2,
            "starts and exits are counted inside the window only");

        // Paused monitoring is not evidence of exits: the same disappearance while paused closes
        // no lifetime.
        var paused = new InstrumentProjector();
        paused.Update(Activity(), processes, bareNetwork, bareFiles, null, 60, t0);
        // Same disappearance as afterParent, but the Mode string marks monitoring as paused.
        var frozenProcesses = afterParent with { Mode = "Monitoring paused" };
        var frozen = paused.Update(Activity(), frozenProcesses, bareNetwork, bareFiles, null,
            60, t0.AddSeconds(5));
        Check(frozen.Readouts.Exited == 0, "paused process monitoring never invents exits");

        var codex = announced.Apps.Single(r => r.Name == "codex.exe");
        // The curve's last bin carries the fixture's 1.5 CPU value; earlier bins are NaN because
        // nothing was sampled then.
        Check(codex.Cpu is var curve && Math.Abs(curve[^1] - 1.5f) < 0.01f
              && curve.Take(curve.Length - 1).All(float.IsNaN) && codex.Peak == 1.5f
              && announced.AppsLong.Any(r => r.Name == "codex.exe"),
            "a running program's CPU fills the current bin; earlier bins are gaps, not zero");
        Check(codex.Key == InstrumentProjector.AppKey(parentProc)
              && codex.ExecutablePath == parentProc.ExecutablePath,
            "rows are keyed by the normalized executable path");

        // Thirty seconds later the loader is still absent, so its newest bin must be a gap while
        // codex.exe keeps reporting.
        var later2 = apps.Update(Activity(), afterParent, bareNetwork, bareFiles,  target, 60, t0.AddSeconds(30));
        var afterExit = later2.Apps.Single(r => r.Name == "node.exe");
        Check(float.IsNaN(afterExit.Cpu[^1])
              && afterExit.Cpu.Any(float.IsFinite)
              && later2.Apps.Single(r => r.Name == "codex.exe").Cpu is var cont
              && Math.Abs(cont[^1] - 1.5f) < 0.01f,
            "a program that exited leaves a gap from then on while the running one continues");

        // Builds a flow from codex.exe (PID 100) on src\a.cs with the given read and write counts;
        // the counts are cumulative totals for the flow.
        FileIoFlow Flow(long reads, long writes)
            => new("f1", "p1", 100, "codex.exe", root + "\\src\\a.cs", 0, 0, 0, 0, false,
                reads, writes, 0, 0, 0, 0, 0, 0, 0, 0, t0, t0, t0, "Open", 0, null, null, null,
                null, false, null, null, null, null, null, null, null);
        // One flow with 2 reads and 5 writes under the fixture root.
        var files = new FileIoSnapshot(1, root, true, "Tracing", null, 0, [Flow(2, 5)],
            [], t0.AddSeconds(4), 0, 0);
        var filed = apps.Update(Activity(), afterParent, bareNetwork, files,
            target, 60, t0.AddSeconds(4));
        Check(filed.Actors.Single() is var actor && actor.Writes == 5 && actor.Reads == 2
              && actor.Watched && actor.Name == "codex.exe",
            "file requests are attributed to their executable and marked watched");
        Check(filed.Watch.DirectWrites == 5 && filed.Watch.Edits.Single().Path == root
            + "\\src\\a.cs" && filed.Watch.PathsWritten == 1 && filed.Watch.DirectPathsWritten == 1,
            "direct writes by the watched application become edits");
        Check(filed.Mix.Traced && filed.Mix.Writes == 5
              && filed.Folders.Single(f => f.Path == root + "\\src").WriteTotal == 5,
            "traced writes reach the waterfall and the event mix");

        // Same flow key with the write total raised from 5 to 8; read as a cumulative counter this
        // is 3 new writes, giving 8 in total rather than 13.
        var busier = files with { Revision = 2, Flows = [Flow(2, 8)],
            SampledUtc = t0.AddSeconds(5) };
        var accumulated = apps.Update(Activity(), afterParent, bareNetwork, busier,
            target, 60, t0.AddSeconds(5));
        Check(accumulated.Actors.Single().Writes == 8, "request counters accumulate as deltas, not repeated totals");
        var pathBursts = accumulated.Bursts.Where(b => b.Kind == BurstKind.Write).ToArray();
        // Path "fixture\src" is the folder relative to the root's parent, so the root's own name
        // stays visible.
        Check(pathBursts.Length == 1 && pathBursts[0].Count == 8
              && pathBursts[0].Path == "fixture\\src",
            "consecutive requests merge into one burst with a root-relative path");
        // Upper bounds asserted here: at most 64 bursts, 12 folder rows and 12 lifetime rows.
        Check(accumulated.Bursts.Length <= 64 && accumulated.Folders.Length <= 12
              && accumulated.Lifetimes.Length <= 12,
            "rows and bursts stay bounded");

        // Observer mode: a descendant's followed file outside any map reaches the family
        // instrument, while another map's files and the map statistics stay scoped.
        var observed = files with
        {
            RootPath = "", Roots = [root, "E:\\another-map"],
            Programs = [parentProc.ExecutablePath],
            Flows = [Flow(2, 5), Flow(3, 0) with
            {
                Key = "child-flow", ProcessKey = loader.Key, Pid = loader.Pid,
                Path = "D:\\data\\outside.txt", Followed = true
            }, Flow(0, 10) with { Key = "other-map-flow", Path = "E:\\another-map\\unrelated.txt" }]
        };
        var scoped = new InstrumentProjector();
        // The scoped snapshot from Within(root) drives map statistics, while the full observed
        // snapshot is passed separately for the family instrument.
        var capability = scoped.Update(Activity(), processes, bareNetwork, observed.Within(root),
            [target], 60, t0.AddSeconds(4), observed);
        // Worked numbers: DirectWrites 5 come from codex's own flow, FamilyReads 3 from the
        // loader's followed flow on D:, and Mix Reads 2 / Writes 5 only from the in-root flow, so
        // the other map's 10 writes appear nowhere.
        Check(capability.Watch is { } ww && ww.DirectWrites == 5 && ww.FamilyReads == 3
              && ww.Files.Any(f => f.Path == "D:\\data\\outside.txt")
              && ww.Files.All(f => f.Path != "E:\\another-map\\unrelated.txt")
              && capability.Mix is { Reads: 2, Writes: 5 }
              && capability.Folders.All(f => Paths.Under(f.Path, root)),
            "the existing family instrument sees followed files across drives while map statistics stay scoped");
        // With an empty root nothing is in scope for the map, yet the followed descendant file
        // must still reach the family instrument.
        var noMap = new InstrumentProjector().Update(Activity() with { Root = "" },
            processes, bareNetwork, observed.Within(""), [target], 60, t0.AddSeconds(4), observed);
        Check(noMap.Watch is { } loose && loose.FamilyReads == 3
              && loose.Files.Single().Path == "D:\\data\\outside.txt" && !noMap.FileIoTraced,
            "the family instrument receives followed files with no map open");

        // Program traces: cumulative counters become deltas, descendants are tracked, and
        // leaving program scope discards the record.
        var traces = new InstrumentProjector();
        // The trace was requested one second before t0; flows whose activity is entirely before
        // this instant are expected to be ignored.
        var pathRequest = new ProgramTraceScope(parentProc.ExecutablePath,
            t0.AddSeconds(-1));
        // With no file snapshot and the tracing flag false, the record exists but reports nothing.
        var empty = traces.ObserveProgramTraces([pathRequest], processes, bareFiles, false,
            t0)[pathRequest.Path];
        Check(empty is { Live: false, SinceUtc: null, ObservedPaths: null, Rows.Length: 0 },
            "a chosen program has no file count before a trace is sampled");

        // Cumulative byte and open counters added to the direct flow; the descendant flow also
        // carries one rename and one delete.
        var direct = observed.Flows[0] with { ReadBytes = 128, WriteBytes = 256, OpenCount = 1 };
        var descendant = observed.Flows[1] with { ReadBytes = 32, RenameCount = 1, DeleteCount = 1 };
        // FirstSourceUtc two seconds before t0, earlier than the trace request, so its requests
        // must not be listed.
        var preScope = direct with
        {
            Key = "older", Path = "C:\\fixture\\older.txt", FirstSourceUtc = t0.AddSeconds(-2)
        };
        // Attributed to the recycled git.exe, which is not in the family, so it must be excluded.
        var reused = descendant with { Key = "pid-reuse", Path = "D:\\data\\not-family.txt",
            ProcessKey = recycled.Key };
        var tracedFiles = observed with
        {
            Flows = [direct, descendant, preScope, reused]
        };
        var traced = traces.ObserveProgramTraces([pathRequest], processes, tracedFiles, true,
            t0)[pathRequest.Path];
        // ObservedPaths 2 counts the direct and descendant paths only; SinceUtc is t0, the first
        // sampled snapshot, not the earlier request time.
        Check(traced is
              {
                  Live: true, Running: true, ObservedPaths: 2, Rows.Length: 2,
                  SinceUtc: var since
              } && since == t0
              && traced.Rows.Single(row => row.Path == direct.Path) is { Reads: 2, ReadBytes: 128, Writes: 5, WrittenBytes: 256, Opens: 1, Direct: true, Descendant: false }
                  && traced.Rows.Single(row => row.Path == "D:\\data\\outside.txt") is { Reads: 3, WrittenBytes: 0, Also: "renamed, deleted", Direct: false, Descendant: true },
            "the scope counts attributed requests inside and outside maps, ignores pre-scope requests and unrelated lifetimes, and records who did what");

        var accepted = t0.AddSeconds(10);
        // Revision 2 raises the descendant's read total from 3 to 4 and its bytes from 32 to 48,
        // and reports loss counters.
        tracedFiles = tracedFiles with
        {
            Revision = 2, LostEvents = 7, DroppedRecords = 3, SampledUtc = accepted,
            Flows = [descendant with { ReadCount = 4, ReadBytes = 48, LastSourceUtc = accepted }, direct]
        };
        // Observed once here and again just below with the same snapshot; the expected totals show
        // the second pass adds nothing.
        traces.ObserveProgramTraces([pathRequest], processes, tracedFiles, true, accepted);
        var cumulative = traces.ObserveProgramTraces([pathRequest], processes, tracedFiles,
            true, accepted)[pathRequest.Path];
        // Reads 4 and ReadBytes 48 are the new cumulative totals, not 3+4 or 32+48, and FirstUtc
        // stays at the original t0.
        Check(cumulative is { LostEvents: 7, DroppedRecords: 3 }
              && cumulative.Rows.Single(row => row.Path == "D:\\data\\outside.txt")
                  is { Reads: 4, ReadBytes: 48, Renames: 1, Deletes: 1, FirstUtc: var firstSeen, LastUtc: var observedUntil }
              && firstSeen == t0 && observedUntil == accepted,
            "successive and repeated cumulative snapshots count each operation and loss notice once");
        // Sorting by Read orders by bytes: the direct file has fewer reads (2 vs 4) but more bytes
        // (128 vs 48), and it comes first.
        Check(InstrumentProjector.PrepareTraceRows(cumulative.Rows, TraceFileSort.Last, true, "")
                  is [{ Path: "D:\\data\\outside.txt" }, ..]
              && InstrumentProjector.PrepareTraceRows(cumulative.Rows, TraceFileSort.Read, true, "")
                  is [{ Path: var hottest }, ..] && hottest == direct.Path
              && InstrumentProjector.PrepareTraceRows(cumulative.Rows, TraceFileSort.File,
                  false, "d:\\data") is [{ Path: "D:\\data\\outside.txt" }],
            "worker sorting defaults to newest, can order by requested bytes, and filters case-insensitively on the whole path");
        var request = new TraceListRequest("trace-panel", pathRequest.Path, "",
            TraceFileSort.Last, true);
        var prepared = InstrumentProjector.PrepareTraceRows(cumulative.Rows, request.Sort,
            request.Descending, request.Filter);
        // Published rows are those prepared for the original request's sort, direction and filter.
        var published = cumulative with { Rows = prepared };
        var panelSnapshot = InstrumentSnapshot.Empty with
        {
            TraceLists = new Dictionary<string, ProgramTraceFiles>
            {
                [request.PanelId] = published
            }
        };
        var refining = request with { Sort = TraceFileSort.File, Descending = false,
            Filter = "d:\\data" };
        // TraceListFor is expected to return the very same object for the refined request, so the
        // panel keeps showing the old rows until new ones arrive.
        Check(ReferenceEquals(panelSnapshot.TraceListFor(refining), published)
              && published.Live && published.Rows.Length == 2,
            "changing filter and sort keeps the last prepared rows and trace status while the worker catches up");
        var workerView = cumulative with { Rows = InstrumentProjector.PrepareTraceRows(
            cumulative.Rows, refining.Sort, refining.Descending, refining.Filter) };
        var refinedSnapshot = panelSnapshot with
        {
            TraceLists = new Dictionary<string, ProgramTraceFiles>
            {
                [request.PanelId] = workerView
            }
        };
        var replacement = refinedSnapshot.TraceListFor(refining);
        // Only the filtered row for D:\data remains, and a different executable or panel id must
        // yield null, never the other panel's rows.
        Check(replacement?.Rows.Single().Path == "D:\\data\\outside.txt"
              && ReferenceEquals(panelSnapshot.TraceListFor(refining with
              {
                  Path = "C:\\apps\\other.exe"
              }), null)
              && ReferenceEquals(panelSnapshot.TraceListFor(refining with
              {
                  PanelId = "other-panel"
              }), null),
            "the worker's replacement supplies the new view and rows are never reused for a different panel or executable");

        var branchTraces = new InstrumentProjector();
        // LastSourceUtc one tick before the request puts every counted operation of this flow
        // before the trace.
        var branch = preScope with { LastSourceUtc = pathRequest.RequestedUtc.AddTicks(-1) };
        var before = observed with { Flows = [branch] };
        Check(branchTraces.ObserveProgramTraces([pathRequest], processes, before, true,
            t0)[pathRequest.Path] is { Rows.Length: 0 },
            "a flow carrying only requests from before the trace establishes a baseline without listing the file");

        // Adds 2 writes and 64 bytes on top of the baseline totals; the listed row must show only
        // that difference.
        var after = branch with
        {
            WriteCount = branch.WriteCount + 2, WriteBytes = branch.WriteBytes + 64,
            LastSourceUtc = accepted
        };
        var continued = before with
        {
            Revision = before.Revision + 1, SampledUtc = accepted, Flows = [after]
        };
        // Called twice with the same snapshot so the row shows the delta has been taken only once.
        branchTraces.ObserveProgramTraces([pathRequest], processes, continued, true, accepted);
        var branchFile = branchTraces.ObserveProgramTraces([pathRequest], processes,
            continued, true, accepted)[pathRequest.Path].Rows.Single();
        // Reads and opens are 0 even though the underlying flow has nonzero totals, because those
        // were all part of the baseline.
        Check(branchFile.Path == branch.Path
              && branchFile is { Reads: 0, Opens: 0, Writes: 2, WrittenBytes: 64,
                  FirstUtc: var branchFirst, LastUtc: var branchLast }
              && branchFirst == accepted && branchLast == accepted,
            "a flow that continues after the trace request lists only its later requests and bytes, once");

        // The root process is marked exited at the accepted time but still listed alongside the
        // loader.
        var exitedRoot = parentProc with { ExitedUtc = accepted };
        var afterRootExit = processes with
        {
            Revision = processes.Revision + 1, Processes = [exitedRoot, loader]
        };
        // Running turns false while Live stays true, so the trace record survives its root's exit.
        Check(traces.ObserveProgramTraces([pathRequest], afterRootExit, tracedFiles, true,
            accepted)[pathRequest.Path] is { Live: true, Running: false },
            "the configured trace stays live after its root executable exits");

        // A new process key with the same executable path and a later start represents a new run
        // of the program.
        var replacementRoot = parentProc with
        {
            Key = "p2", StartedUtc = accepted
        };
        var afterRestart = afterRootExit with
        {
            Revision = afterRootExit.Revision + 1,
            Processes = [replacementRoot, loader]
        };
        var restartedFlow = direct with
        {
            Key = "new-run", ProcessKey = replacementRoot.Key, FirstSourceUtc = accepted,
            LastSourceUtc = accepted, ReadCount = 1, ReadBytes = 8, WriteCount = 0,
            WriteBytes = 0
        };
        var afterRestartFiles = tracedFiles with
        {
            Revision = 3, Flows = [restartedFlow]
        };
        // The new run's flow reuses direct's path: 2 earlier reads plus 1 new one give 3, and 128
        // plus 8 bytes give 136.
        var restarted = traces.ObserveProgramTraces([pathRequest], afterRestart,
            afterRestartFiles, true, accepted)[pathRequest.Path];
        Check(restarted is { Running: true }
              && restarted.Rows.Single(row => row.Path == direct.Path)
                  is { Reads: 3, ReadBytes: 136 },
            "a restart of the executable adds only its new lifetime's requests");

        // 4112 new distinct paths on top of the 2 already recorded make 4114; 4096 are kept and 18
        // are counted as more touched.
        var bulkFlows = Enumerable.Range(0, 4112).Select(i => restartedFlow with
        {
            Key = "bulk-" + i, Path = $"D:\\large\\{i}.bin", Followed = true
        }).ToArray();
        var bulk = traces.ObserveProgramTraces([pathRequest], afterRestart,
            afterRestartFiles with { Revision = 4, Flows = bulkFlows }, true, accepted)[pathRequest.Path];
        Check(bulk.Rows.Length == 4096 && bulk.MoreTouched == 18 && !bulk.MoreIsLowerBound,
            "the record retains 4,096 paths and counts additional distinct paths");
        // A higher read count on an already omitted path must leave MoreTouched at 18, so omitted
        // paths are still counted once each.
        var repeatedOverflow = bulkFlows[^1] with { ReadCount = 2 };
        Check(traces.ObserveProgramTraces([pathRequest], afterRestart,
            afterRestartFiles with { Revision = 5, Flows = [repeatedOverflow] },
            true, accepted)[pathRequest.Path].MoreTouched == 18,
            "another request for an omitted path does not count as another file");
        // Calling with no scopes first drops every record; the following call with a later request
        // time starts an empty one.
        Check(traces.ObserveProgramTraces([], afterRestart, bareFiles, false, accepted).Count == 0
              && traces.ObserveProgramTraces([pathRequest with
              {
                  RequestedUtc = accepted.AddSeconds(1)
              }], afterRestart, bareFiles, false, accepted)[pathRequest.Path].Rows.Length == 0,
            "leaving program scope drops the record, even if the same executable is chosen again");

        // Shares the same Check, so the printed total includes the composition checks.
        CompositionChecks(runtime, Check);
        Console.WriteLine($"PASS {checks} instrument projector checks.");
    }

    /// <summary>Space composition summaries come from indexed metadata: totals, file types,
    /// archives, regenerable symbols, possible duplicates, and last-modified ages.</summary>
    private static void CompositionChecks(string runtime, Action<bool, string> check)
    {
        // A unique folder per run keeps repeated or parallel runs from sharing a store file.
        var folder = Path.Combine(runtime, "composition-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var now = DateTime.UtcNow;
            var root = Paths.Normalize(Path.Combine(folder, "root"));
            // Builds a DiskEntry whose parent and name are taken from the path through
            // Paths.Parent and Paths.Name.
            DiskEntry Entry(string relative, bool directory, long bytes, DateTime modified)
            {
                var path = Path.Combine(root, relative);
                return new DiskEntry(0, path, Paths.Parent(path), Paths.Name(path), directory,
                    bytes, modified, directory ? 0 : 1, bytes, null, false);
            }
            // Declared inside the try, so the store is disposed when the try block ends, before
            // the finally block deletes its folder.
            using var store = new DiskStore(Path.Combine(folder, "model.sqlite"), root, false);
            store.Import([
                Entry("a", true, 0, now), Entry("b", true, 0, now),
                Entry("a\\set.zip", false, 2 * 1024 * 1024, now),
                Entry("b\\set.zip", false, 2 * 1024 * 1024, now.AddDays(-3)),
                Entry("b\\app.pdb", false, 4096, now.AddDays(-40)),
                Entry("old.txt", false, 1000, now.AddYears(-2)),
                Entry("a\\small.txt", false, 10, now)
            ], 1, default, null);

            var composition = store.Composition(root, false, now, default);
            // Worked total: 2 × 2,097,152 (zips) + 4,096 (pdb) + 1,000 + 10 = 4,199,410 bytes over
            // 5 files; the two directories add none.
            check(composition.Bytes == 4199410 && composition.Files == 5 && !composition.Partial,
                "composition totals come from indexed metadata");
            // The two .zip files make 4,194,304 bytes, more than any other extension, so .zip
            // sorts first.
            check(composition.Extensions[0].Label == ".zip"
                  && composition.Extensions[0].Bytes == 4194304
                  && composition.Extensions[0].Files == 2,
                "extension shares are ordered by bytes");
            check(composition.Archives.Bytes == 4194304 && composition.Archives.Files == 2,
                "archives are recognized by extension without opening them");
            check(composition.Regenerable.Bytes == 4096
                  && composition.RegenerableKinds.Single().Label.StartsWith(".pdb",
                      StringComparison.Ordinal),
                "regenerable debug symbols are listed for review");
            // The two set.zip entries share name and size; one copy's 2 MiB counts as extra bytes.
            var duplicate = composition.Duplicates.Single();
            check(duplicate is not null && duplicate.Name == "set.zip" && duplicate.Copies == 2
                  && composition.DuplicateExtraBytes == 2 * 1024 * 1024
                  && composition.DuplicateGroups == 1,
                "possible duplicates match name and size only");
            // Bucket 0 holds today's zip plus the 10-byte file (2,097,162), bucket 1 the
            // three-day-old zip, bucket 3 the forty-day-old pdb, bucket 4 the two-year-old file.
            check(composition.Ages[0].Bytes == 2097162 && composition.Ages[1].Bytes == 2097152
                  && composition.Ages[3].Bytes == 4096 && composition.Ages[4].Bytes == 1000,
                "age buckets use last-modified metadata");
            // Folder b holds one zip and the pdb: 2,097,152 + 4,096 = 2,101,248; its lone zip has
            // no duplicate inside the scope.
            var subfolder = store.Composition(Path.Combine(root, "b"), true, now, default);
            check(subfolder.Bytes == 2101248 && subfolder.Duplicates.Length == 0
                  && subfolder.Partial,
                "a subfolder summary is scoped to that folder and keeps the partial flag");
            // A folder never imported reports DateTime.MinValue as its prepared time instead of a
            // summary of zeros.
            check(store.Composition(Path.Combine(root, "missing"), false, now, default)
                      .PreparedUtc == DateTime.MinValue,
                "unindexed folders report a state instead of guessing");
        }
        finally
        {
            try { Directory.Delete(folder, true); }
            catch (IOException) { } // A native reader may release its file a moment later.
        }
    }

    /// <summary>
    /// Builds a watcher observation with the same time for both timestamps, with Modified as the
    /// default kind; ids must differ between changes, since repeated ids are treated as already
    /// counted.
    /// </summary>
    internal static WorldActivity Watch(long id, string path, DateTime at,
        ActivityKind kind = ActivityKind.Modified)
        => new(id, kind, path, null, at, at, "disk", "", null, null);
}
