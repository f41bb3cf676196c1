/*
 * Checks activity projection, file I/O projection, process activity metrics and SceneBuilder
 * pulses against a small synthetic world of one root directory and two files with fixed
 * rectangles. Each scenario builds disk, scene and path-map snapshots with the helpers at the
 * bottom, feeds a crafted activity batch through a projector or builder, and compares
 * observations, GPU instances, lines and bindings with expected results. Some projector and
 * builder instances are reused across calls so that retained state such as deletion ghosts, move
 * rectangles and pulses carries from one projection to the next. Other instances are created fresh
 * so that earlier state cannot leak in. Every outcome passes through Expect, and all failures are
 * reported together at the end.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace BrariVo;
public static class ActivitySceneTests
{
    public static void Run()
    {
        // The nested suite runs first, and any exception it throws ends Run before these checks
        // start.
        EventPropagationTests.Run();
        // Failures are collected rather than thrown, so a single broken expectation does not hide
        // the outcome of the later ones.
        int checks = 0; var failures = new List<string>();
        // Every Project and Build call receives epoch as the session start. Now is ten seconds
        // later, so (now - epoch).TotalSeconds is 10, which matches the float time 10 that the
        // SceneBuilder calls pass.
        var epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var now = epoch.AddSeconds(10);
        // Counts every expectation, including passing ones, so the final message can report
        // failed/total.
        void Expect(bool value, string reason) { checks++; if (!value) failures.Add(reason); }
        // The root spans -50..50 in X and Z. The two files are disjoint 10×10 rectangles at
        // -20..-10 and 10..20, with Y heights above the root's top of .18.
        var rootItem = Item(1, @"C:\ActivityWorld", true, new(-50, 0, -50), new(50, .18f, 50));
        var file = Item(2, @"C:\ActivityWorld\one.bin", false, new(-20, .24f, -20), new(-10, .37f, -10));
        var second = Item(3, @"C:\ActivityWorld\two.bin", false, new(10, .24f, 10), new(20, .37f, 20));
        // Source and observed times are both now, so an operation counts as fresh unless a later
        // `with` overrides them.
        WorldActivity Operation(long id, ActivityKind kind, string path) => new(id, kind, path, null, now, now, "filesystem", "", null, null);
        // Keyed by path with case-insensitive comparison, matching the lookups the projectors make
        // by event path.
        var rootMap = Map(rootItem, file, second);
        var rootDisk = Disk(@"C:\ActivityWorld", [Entry(rootItem), Entry(file), Entry(second)]);
        var rootScene = Scene(@"C:\ActivityWorld", [.. rootMap.Values]);
        var bothKinds = new[] { Operation(1, ActivityKind.Added, file.Path), Operation(2, ActivityKind.Modified, second.Path) };
        var projector = new ActivitySceneProjector();
        // The same projector instance is reused by later scenarios, so the geometry seen here
        // becomes its retained state.
        var created = projector.Project(rootScene, rootDisk with { Activities = bothKinds }, rootMap, now, epoch);
        // Each file-level operation is expected to yield one direct and one aggregated
        // observation, so two operations give four observations. Their two kinds must stay
        // distinct rather than merging.
        Expect(created.ActivityObservations.Count(a => !a.Aggregated) == 2 &&
            created.ActivityObservations.Count(a => a.Aggregated) == 2 &&
            created.ActivityObservations.Select(a => a.Kind).Distinct().Count() == 2,
            "creation and modification remain separate visual operations");
        // Shape.Z carries the visual kind as a float. Two distinct values across the four
        // instances show that the kinds reach the instance buffer separately.
        Expect(created.ActivityInstances is { Length: 4 } &&
            created.ActivityInstances.Select(a => a.Shape.Z).Distinct().Count() == 2,
            "GPU receives distinct creation/modification style kinds");
        // The color is recomputed from the instance's own Shape.Z, so this holds for aggregated
        // ancestor instances as well as direct ones.
        Expect(created.ActivityInstances.All(a => a.Color == EventHighlightColors.For((VisualActivityKind)a.Shape.Z)),
            "event color follows operation kind for files and ancestors");
        // 80 bytes is five 16-byte float4 values. Pinning these sizes makes any field added to
        // GpuActivity, GpuInstance or SceneLine fail here instead of silently changing the buffer
        // stride.
        Expect(Marshal.SizeOf<GpuActivity>() == 80 && Marshal.SizeOf<GpuInstance>() == 80 &&
            Marshal.SizeOf<SceneLine>() == 56,
            "bounded GPU record sizes match five-float4 overlays/instances and existing line contract");

        // The event is reported on the root directory, but its details carry a count of 7 and
        // file.Path. The projector is expected to resolve the observation back to the file and
        // keep the count.
        var coalesced = Operation(3, ActivityKind.Modified, @"C:\ActivityWorld") with
        {
            Details = new FileActivityDetails(null, 7, now.AddMilliseconds(-200), now, file.Path, null, null, null, "watcher", true, false, false)
        };
        var aggregate = projector.Project(rootScene, rootDisk with { Activities = [coalesced] }, rootMap, now, epoch);
        Expect(aggregate.ActivityObservations.Any(a => a.Entity.Value == file.Key &&
            a.Kind == VisualActivityKind.Modified && a.Count == 7),
            "coalesced notification count and original file path survive source summarization");

        // This path has no entry in rootMap, so nothing in the scene represents it and the
        // projector must fall back to a containing region.
        var subPixel = Operation(4, ActivityKind.Modified, @"C:\ActivityWorld\subpixel.bin");
        var fallback = projector.Project(rootScene, rootDisk with { Activities = [subPixel] }, rootMap, now, epoch);
        // The delay of .08 and intensity of .82 are the exact values expected for the fallback
        // observation on the root.
        Expect(fallback.ActivityObservations.Any(a => a.Aggregated && a.Entity.Value == rootItem.Key &&
            Math.Abs(a.DelaySeconds - .08f) < .0001f && Math.Abs(a.Intensity - .82f) < .0001f),
            "unrepresented tiny files react through their nearest visible containing region");
        // Signal.Y equal to 1 marks an instance that came from an aggregated observation.
        Expect(fallback.ActivityInstances.Any(a => a.Signal.Y == 1),
            "aggregated activity retains its presentation flag");

        // Each entry is excluded for a different reason: observed six seconds ago, a source time
        // one tick before epoch, a source time one second in the future, a Gap kind, and a
        // Snapshot kind.
        var stale = new[]
        {
            Operation(5, ActivityKind.Modified, file.Path) with { SourceUtc = now.AddSeconds(-6), ObservedUtc = now.AddSeconds(-6) },
            Operation(6, ActivityKind.Modified, file.Path) with { SourceUtc = epoch.AddTicks(-1) },
            Operation(7, ActivityKind.Modified, file.Path) with { SourceUtc = now.AddSeconds(1) },
            Operation(8, ActivityKind.Gap, file.Path), Operation(9, ActivityKind.Snapshot, file.Path),
        };
        // A fresh projector is used so that nothing retained from the earlier projections can
        // produce instances here.
        var isolated = new ActivitySceneProjector().Project(rootScene, rootDisk with { Activities = stale }, rootMap, now, epoch);
        Expect(isolated.ActivityInstances is { Length: 0 },
            "stale/backlogged/pre-session/future events and collection gaps do not fake current activity");

        // Revision 2 drops the file's entry and reports its deletion. Because the reused projector
        // saw the file's rectangle earlier, it can still draw a ghost at that geometry.
        var deleted = rootDisk with { Revision = 2, Entries = [Entry(rootItem), Entry(second)], Activities = [Operation(10, ActivityKind.Deleted, file.Path)] };
        var deleteMap = Map(rootItem, second);
        var ghost = projector.Project(Scene(@"C:\ActivityWorld", rootItem, second), deleted, deleteMap, now, epoch)
            .ActivityObservations.SingleOrDefault(a => a.Kind == VisualActivityKind.Deleted && !a.Aggregated);
        Expect(ghost is not null && ghost.Minimum == file.Minimum && ghost.Maximum == file.Maximum,
            "observed deletion retains its previous exact geometry");
        // Half a second later the scene holds only the root and the same deletion is replayed.
        // Exactly one ghost must remain, still at the file's original minimum.
        var followingCameraWindow = projector.Project(Scene(@"C:\ActivityWorld", rootItem), deleted, deleteMap, now.AddSeconds(.5), epoch);
        Expect(followingCameraWindow.ActivityObservations.Count(a => a.Kind == VisualActivityKind.Deleted && !a.Aggregated) == 1 &&
            followingCameraWindow.ActivityObservations.Single(a => a.Kind == VisualActivityKind.Deleted && !a.Aggregated).Minimum == file.Minimum,
            "camera visibility change does not move or multiply a real deletion ghost");
        // Five seconds later, everything from the deletion is expected to be gone.
        var expired = projector.Project(Scene(@"C:\ActivityWorld", rootItem, second), deleted, deleteMap, now.AddSeconds(5), epoch);
        Expect(expired.ActivityInstances is { Length: 0 },
            "deletion remnants expire after the one-second highlight and ancestor delays");
        // The fresh projector is first primed with the full scene and then shown a scene without
        // the files but with an unchanged disk. The only difference is what is visible, and no
        // Deleted activity is present.
        var fallbackSource = new ActivitySceneProjector();
        fallbackSource.Project(rootScene, rootDisk, rootMap, now, epoch);
        var noFabricatedDeletion = fallbackSource.Project(Scene(@"C:\ActivityWorld", rootItem), rootDisk, rootMap, now, epoch);
        Expect(noFabricatedDeletion.ActivityInstances is { Length: 0 },
            "camera culling alone never invents deletions");
        // Moving the focus to the second file with an empty batch must drop the retained deletion
        // ghost.
        var focusChanged = projector.Project(Scene(@"C:\ActivityWorld", second) with { Focus = second.Path }, deleted with { Focus = second.Path, Activities = [] }, deleteMap, now, epoch);
        Expect(focusChanged.ActivityInstances is { Length: 0 }, "changing focus clears retained ghost geometry");
        // A different root with no entries must also drop everything the projector had retained.
        var rootChanged = projector.Project(Scene(@"D:\Other"), Disk(@"D:\Other", []), new Dictionary<string, SceneItem>(), now, epoch);
        Expect(rootChanged.ActivityInstances is { Length: 0 }, "changing root clears retained ghost geometry");

        // Priming with the original layout gives this projector the file's old rectangle, which
        // the rename later needs.
        var movePresentation = new ActivitySceneProjector();
        movePresentation.Project(rootScene, rootDisk, rootMap, now, epoch);
        // The file moves from X -20..-10 to X 25..35 with the same Z range, so the old and new
        // rectangles have different minimums.
        var movedFile = file with { Path = @"C:\ActivityWorld\moved.bin", Minimum = new(25, .24f, -20), Maximum = new(35, .37f, -10) };
        var moveMap = Map(rootItem, movedFile, second);
        var moved = movePresentation.Project(Scene(@"C:\ActivityWorld", [.. moveMap.Values]), rootDisk with
        {
            Revision = 2,
            Entries = [Entry(rootItem), Entry(movedFile), Entry(second)],
            Activities = [Operation(11, ActivityKind.Renamed, movedFile.Path) with { OldPath = file.Path }]
        }, moveMap, now, epoch);
        Expect(moved.ActivityObservations.Any(a => a.Kind == VisualActivityKind.Moved && a.Minimum == file.Minimum) &&
            moved.ActivityObservations.Any(a => a.Kind == VisualActivityKind.Moved && a.Minimum == movedFile.Minimum),
            "confirmed move retains old and new anchored rectangles");
        // No instance may use style value 8, and every instance must carry the Moved color.
        Expect(moved.ActivityInstances.All(a => a.Shape.Z != 8 && a.Color == EventHighlightColors.For(VisualActivityKind.Moved)),
            "confirmed move uses purple solid rectangles without a travelling marker");

        // The process item sits above the ground at Y 2..2.25. Its Key is overridden to match its
        // path so that flows can reference it by processKey.
        var process = Item(100, "process:one", false, new(0, 2, 0), new(1.1f, 2.25f, 1.1f)) with { IsProcess = true, Key = "process:one" };
        var withProcess = new Dictionary<string, SceneItem> { [process.Key] = process };
        // Read and write timestamps are all now, so both directions of the flow count as fresh
        // unless a `with` changes them.
        FileIoFlow Flow(string key, string path, string processKey, int pid) => new(key, processKey, pid, "worker", path,
            100, 200, 100, 200, true, 1, 1, 0, 0, 0, 0, 0, 2, 0, 0, now, now, now, "Observed", 0,
            null, now, now, null, false);
        var flow = Flow("io:one", file.Path, process.Key, 100);
        var ioSnapshot = new FileIoSnapshot(1, @"C:\ActivityWorld", true, "Live", null, 0, [flow], [], now, 0, 0);
        // The static I/O projector receives the process map separately and a new
        // ActivitySceneProjector for each call, so no activity state is shared between the I/O
        // scenarios.
        var ioScene = FileIoSceneProjector.Project(Scene(@"C:\ActivityWorld", rootItem, file, second, process), ioSnapshot, withProcess, now, epoch, null, new ActivitySceneProjector());
        Expect(ioScene.ActivityObservations.Select(a => a.Kind).ToHashSet().SetEquals([VisualActivityKind.Read, VisualActivityKind.Write]),
            "simultaneous reads and writes remain separate operations on the same file");
        // Bounds packs X-min, Z-min, width and depth. For the file this is (-20, -20, 10, 10), and
        // exactly the read instance and the write instance must match it.
        Expect(ioScene.ActivityInstances.Count(a => a.Bounds == new Vector4(file.Minimum.X, file.Minimum.Z, file.Maximum.X - file.Minimum.X, file.Maximum.Z - file.Minimum.Z)) == 2 &&
            ioScene.ActivityInstances.All(a => a.Color == EventHighlightColors.For((VisualActivityKind)a.Shape.Z)) &&
            ioScene.ActivityInstances.Select(a => a.Shape.Z).ToHashSet().SetEquals([4f, 5f]),
            "read/write points share file geometry and type hue, with distinct direction styles");
        // The center is ((0+1.1)/2, (2+2.25)/2, (0+1.1)/2) = (.55, 2.125, .55). The file's center
        // X is (-20 + -10)/2 = -15.
        var processCenter = (process.Minimum + process.Maximum) / 2;
        Expect(ioScene.Lines.Any(l => l.B == processCenter && l.A.X == (file.Minimum.X + file.Maximum.X) / 2) &&
            ioScene.Lines.Any(l => l.A == processCenter && l.B.X == (file.Minimum.X + file.Maximum.X) / 2),
            "I/O link direction is file-to-process for read and process-to-file for write");
        Expect(ioScene.Relationships.Count(r => r.Kind is RelationshipKind.WritesTo or RelationshipKind.ReadsFrom) == 2,
            "observed I/O relationship meaning stays distinct from executable location");
        // Each binding's Index must be a valid position in Lines, and the line there must carry
        // Activity.W equal to 2.
        Expect(ioScene.LineBindings is { Length: 2 } &&
            ioScene.LineBindings.Any(b => b.AKey == file.Key && b.BKey == process.Key) &&
            ioScene.LineBindings.Any(b => b.AKey == process.Key && b.BKey == file.Key) &&
            ioScene.LineBindings.All(b => b.Index >= 0 && b.Index < ioScene.Lines.Length && ioScene.Lines[b.Index].Activity.W == 2),
            "read and write link bindings retain their directional file/process identities for motion and filtering");

        // The read time is two seconds old and the write time precedes epoch, so neither direction
        // is expected to animate.
        var stoppedIo = flow with { LastReadUtc = now.AddSeconds(-2), LastWriteUtc = epoch.AddTicks(-1) };
        var stoppedScene = FileIoSceneProjector.Project(
            Scene(@"C:\ActivityWorld", rootItem, file, process),
            ioSnapshot with { Flows = [stoppedIo] }, withProcess, now, epoch, null, new ActivitySceneProjector());
        Expect(stoppedScene.ActivityInstances is { Length: 0 } && stoppedScene.Lines.Length == 0,
            "stale and pre-session I/O observations do not animate");
        // The source times are the same two seconds old, but with observed times of now, both
        // directions are expected to animate. Compared with stoppedIo, this shows that the receipt
        // time decides freshness.
        var delayedIo = flow with { LastReadUtc = now.AddSeconds(-2), LastWriteUtc = now.AddSeconds(-2),
            LastReadObservedUtc = now, LastWriteObservedUtc = now };
        var delayedScene = FileIoSceneProjector.Project(Scene(@"C:\ActivityWorld", rootItem, file, process),
            ioSnapshot with { Flows = [delayedIo] }, withProcess, now, epoch, null, new ActivitySceneProjector());
        // Shape.Y must be at least 10, the session time of receipt. Both observations must keep
        // the original two-second-old SourceUtc.
        Expect(delayedScene.ActivityInstances is { Length: 4 } &&
            delayedScene.ActivityInstances.All(a => a.Shape.Y >= (float)(now - epoch).TotalSeconds) &&
            delayedScene.ActivityObservations.All(a => a.SourceUtc == now.AddSeconds(-2) && a.ObservedUtc == now),
            "delayed kernel observations animate on receipt without rewriting source timestamps");
        // The snapshot names a different root than the scene, so its flows must produce neither
        // instances nor lines.
        var otherRoot = FileIoSceneProjector.Project(Scene(@"C:\ActivityWorld", rootItem, file), ioSnapshot with { RootPath = @"D:\Other" }, withProcess, now, epoch, null, new ActivitySceneProjector());
        Expect((otherRoot.ActivityInstances?.Length ?? 0) == 0 && otherRoot.Lines.Length == 0,
            "I/O observations cannot leak across root generations");
        // The byte rates are enormous, but RatesValid is false, so the rate fields must stay zero
        // on the observations and on the line Activity X and Y.
        var invalidRateScene = FileIoSceneProjector.Project(Scene(@"C:\ActivityWorld", rootItem, file, process),
            ioSnapshot with { Flows = [flow with { RatesValid = false, ReadBytesPerSecond = 1_000_000_000, WriteBytesPerSecond = 1_000_000_000 }] },
            withProcess, now, epoch, null, new ActivitySceneProjector());
        Expect(invalidRateScene.ActivityObservations.All(a => a.Rate == 0) &&
            invalidRateScene.Lines.All(l => l.Activity.X == 0 && l.Activity.Y == 0),
            "invalid I/O rate cannot brighten an otherwise recent observed-operation link");
        // The sample is three seconds old and the flow is marked IsStale, so the same huge rates
        // must again contribute nothing.
        var staleRateScene = FileIoSceneProjector.Project(Scene(@"C:\ActivityWorld", rootItem, file, process),
            ioSnapshot with { SampledUtc = now.AddSeconds(-3), Flows = [flow with { IsStale = true, ReadBytesPerSecond = 1_000_000_000, WriteBytesPerSecond = 1_000_000_000 }] },
            withProcess, now, epoch, null, new ActivitySceneProjector());
        Expect(staleRateScene.ActivityObservations.All(a => a.Rate == 0) &&
            staleRateScene.Lines.All(l => l.Activity.X == 0 && l.Activity.Y == 0),
            "stale rate timestamps cannot amplify a fresh operation glyph or link");

        // 2600 files lie on an 80-column grid of half-unit squares. For example, i = 81 lands at X
        // 1..1.5 and Z 1..1.5. The count is larger than the 2048-instance budget that is checked
        // below.
        var manyFiles = Enumerable.Range(1, 2600).Select(i =>
            Item(i + 1000, $@"C:\ActivityWorld\many{i}", false, new(i % 80, .24f, i / 80), new(i % 80 + .5f, .37f, i / 80 + .5f))).ToArray();
        var manyMap = Map([rootItem, .. manyFiles]);
        var manyDisk = Disk(@"C:\ActivityWorld", [Entry(rootItem), .. manyFiles.Select(Entry)]);
        var manyScene = Scene(@"C:\ActivityWorld", [rootItem, .. manyFiles]);
        var manyProjector = new ActivitySceneProjector();
        var burst = manyProjector.Project(manyScene, manyDisk with
        {
            Activities = manyFiles.Select((f, i) => Operation(i + 100, ActivityKind.Added, f.Path)).ToArray()
        }, manyMap, now, epoch);
        Expect(burst.ActivityInstances.Length <= 2048 && burst.ActivityInstances.Length > 1000,
            "large distinct activity burst stays bounded while preserving many visible reactions");
        // The same manyProjector has seen every file's rectangle, so all 2600 deletions could
        // leave ghosts. Exactly 512 direct ghosts must survive.
        var deletionLimit = manyProjector.Project(Scene(@"C:\ActivityWorld", rootItem), manyDisk with
        {
            Entries = [Entry(rootItem)],
            Activities = manyFiles.Select((f, i) => Operation(i + 100, ActivityKind.Deleted, f.Path)).ToArray()
        }, Map(rootItem), now, epoch);
        Expect(deletionLimit.ActivityObservations.Count(a => a.Kind == VisualActivityKind.Deleted && !a.Aggregated) == 512 &&
            deletionLimit.ActivityInstances.Length <= 2048,
            "deletion ghost retention is capped at512 independently of burst size");
        // 2600 fresh flows from one process are expected to fill the link budget exactly, giving
        // 256 lines.
        var manyFlows = ioSnapshot with { Flows = [.. manyFiles.Select((f, i) => Flow("many:" + i, f.Path, process.Key, 100))] };
        var manyIoScene = FileIoSceneProjector.Project(manyScene with { Items = [.. manyScene.Items, process] }, manyFlows, withProcess, now, epoch, null, new ActivitySceneProjector());
        Expect(manyIoScene.ActivityInstances!.Length <= 2048 && manyIoScene.Lines.Length == 256,
            "many observed I/O operations respect2048 glyph and256 link budgets");

        // An empty network-flow map, so network rates add nothing to any measurement.
        var emptyRates = new Dictionary<string, NetworkFlow[]>();
        // Memory is 1024^4 bytes (1 TiB), while CPU, I/O counters and the one GPU engine are all
        // zero and fresh. Each family is flagged valid.
        ProcessEntity IdleProcess(string key = "process:q") => new(
            key, 1, 0, "worker", file.Path, epoch, null, 0, 1024L * 1024 * 1024 * 1024, now, false, true, true,
            now, now,
            new ProcessIoMetrics(0, 0, 0, 0, 0, 0, now, true),
            new ProcessGpuMetrics([new("a", "e", "3D", 0)], now, true));
        var idleProcess = IdleProcess();
        // Overview-metric helper, with network flags off and now as the freshness reference.
        VisualMetric Measure(params ProcessEntity[] people) => ProcessActivityMetrics.Measure(people, ProcessMetric.Overview, emptyRates, false, false, now);
        Expect(Measure(idleProcess).Valid && !Measure(idleProcess).Partial && Measure(idleProcess).Level == 0,
            "large held RAM alone never marks a process busy");
        Expect(Measure(idleProcess with { CpuPercent = 1 }).Level > 0 &&
            Measure(idleProcess with { Gpu = new(new[] { new GpuEngineUsage("a", "e", "3D", 1) }, now, true) }).Level > 0,
            "CPU and GPU activity each raise overview intensity");
        Expect(Measure(idleProcess with { Io = new(0, 0, 0, 0, 10, 0, now, true) }).Level > 0,
            "zero-byte I/O operations still count as observed work");
        // Turning off CPU and memory validity and removing I/O and GPU leaves no measured family
        // at all.
        var missingFamilies = idleProcess with { CpuValid = false, MemoryValid = false, Io = null, Gpu = null };
        Expect(!Measure(missingFamilies).Valid && Measure(missingFamilies).Level == 0,
            "all missing measurements remain unknown instead of valid idle");
        // Removing only GPU keeps the result valid, but it must be flagged Partial.
        Expect(Measure(idleProcess with { Gpu = null }) is { Valid: true, Partial: true },
            "partial activity coverage is explicit even when known metrics are idle");

        // A group with one member at 40% CPU and one member with nothing measured must still show
        // activity.
        var partialOverview = Measure(IdleProcess("process:known") with { CpuPercent = 40 }, missingFamilies with { Key = "process:unknown" });
        Expect(partialOverview.Valid && partialOverview.Partial && partialOverview.Level > 0,
            "unavailable group member must not hide known activity from another member");
        // The fresh member reports 25 on a GPU engine. The other reports 100, sampled four seconds
        // ago.
        var partialMixed = Measure(missingFamilies with
        {
            Key = "process:known-gpu",
            Gpu = new ProcessGpuMetrics([new("a", "e", "3D", 25)], now, true, null)
        }, missingFamilies with
        {
            Key = "process:stale-gpu",
            Gpu = new ProcessGpuMetrics([new("a", "e", "3D", 100)], now.AddSeconds(-4), true, null)
        });
        // The expected level of .5 rests only on the fresh 25. Counting the stale 100 would
        // produce a different level.
        Expect(partialMixed.Valid && partialMixed.Partial && partialMixed.Level == .5f,
            "partial group overview retains fresh GPU work and excludes stale engines");
        // One completed I/O operation with zero bytes is the member's only measured activity.
        var partialIo = Measure(missingFamilies with
        {
            Key = "process:known-io",
            Io = new ProcessIoMetrics(0, 0, 0, 1, 0, 0, now, true)
        }, missingFamilies with { Key = "process:unknown-io" });
        Expect(partialIo.Valid && partialIo.Partial && partialIo.Level > 0,
            "partial group overview retains known zero-byte I/O operations");

        // The unknown member claims 100% CPU, but CpuValid is false, so that value must be
        // ignored.
        var partlyKnown = new[] { IdleProcess("process:known") with { CpuPercent = 40 },
            missingFamilies with { Key = "process:unknown", CpuPercent = 100 } };
        // Unlike the overview, per-resource totals become invalid as soon as one member lacks that
        // measurement.
        Expect(new[] { ProcessMetric.Cpu, ProcessMetric.Gpu, ProcessMetric.Io }
            .All(metric => !ProcessActivityMetrics.Measure(partlyKnown, metric, emptyRates, false, false, now).Valid),
            "resource-specific group totals remain unknown when a member is unavailable");
        // The overview level must equal the earlier result in which the unknown member had no CPU
        // value at all.
        Expect(Measure(partlyKnown).Level == partialOverview.Level,
            "invalid member values cannot inflate known partial activity");
        // Every family is sampled four seconds before now, so none of them counts as current.
        Expect(!Measure(idleProcess with
        {
            CpuSampledUtc = now.AddSeconds(-4),
            Io = new(1, 2, 3, 1, 2, 3, now.AddSeconds(-4), true),
            Gpu = new(new[] { new GpuEngineUsage("a", "e", "3D", 90) }, now.AddSeconds(-4), true)
        }).Valid, "stale CPU/GPU/I/O readings cannot fake current activity");
        // The member has 100% CPU and a busy GPU, but it exited at now.
        var exiting = idleProcess with
        {
            Key = "process:exit", CpuPercent = 100, ExitedUtc = now,
            Gpu = new ProcessGpuMetrics([new("a", "e", "3D", 100)], now, true)
        };
        Expect(Measure(idleProcess, exiting).Level == 0,
            "fading exited members do not contribute to live group activity");
        // Per-engine sums across the group are 3D 40+30 = 70 and Copy 20. The busiest engine gives
        // 70, whereas summing everything would give 90 and taking a per-process maximum would give
        // 40.
        var gpuOne = idleProcess with { Key = "a", Gpu = new ProcessGpuMetrics([new("adapter", "3D", "3D", 40)], now, true) };
        var gpuTwo = idleProcess with
        {
            Key = "b",
            Gpu = new ProcessGpuMetrics([new("adapter", "3D", "3D", 30), new("adapter", "copy", "Copy", 20)], now, true)
        };
        var groupGpu = ProcessActivityMetrics.Measure([gpuOne, gpuTwo], ProcessMetric.Gpu, emptyRates, false, false, now);
        Expect(groupGpu.Valid && groupGpu.Value == 70, "group GPU aggregates per physical engine before choosing busiest engine");

        var detailBuilder = new SceneBuilder();
        // Under the bytes metric the second file holds 1 byte against 1_000_000, so its rectangle
        // can fall below the detail threshold.
        var diskDisplay = Disk(@"C:\ActivityWorld", [
            new DiskEntry(1, @"C:\ActivityWorld", "", "root", true, 0, now, 2, 1_000_001, null, false),
            new DiskEntry(2, file.Path, @"C:\ActivityWorld", "one.bin", false, 1_000_000, now, 1, 1_000_000, null, false),
            new DiskEntry(3, second.Path, @"C:\ActivityWorld", "two.bin", false, 1, now, 1, 1, null, false)]);
        var camera = new CameraState();
        var idleProcesses = new ProcessSnapshot(0, [], [], "Stopped", null, 0);
        // This builder is reused so that the second and third builds compare against the state
        // kept from the first.
        var metricSwitch = new SceneBuilder();
        // The file starts at 100 bytes against the second file's 200. The overview disk swaps
        // these to 200 and 100, so the same file changes size without any change of focus.
        var bytesDisk = diskDisplay with {
            Entries = [diskDisplay.Entries[0] with { TotalBytes = 300 }, diskDisplay.Entries[1] with { Bytes = 100, TotalBytes = 100 },
                diskDisplay.Entries[2] with { Bytes = 200, TotalBytes = 200 }],
            Activities = [Operation(32, ActivityKind.Modified, file.Path)]
        };
        // Arguments include a 1920×1080 viewport and time 10, which equals now in session seconds.
        var metricOverview = metricSwitch.Build(bytesDisk, idleProcesses, AreaMetric.Bytes, false, camera, 1920, 1080, 10, epoch);
        var bytesFile = metricOverview.Items.Single(i => i.Path == file.Path);
        var overviewDisk = bytesDisk with
        {
            Revision = 2,
            Entries = [bytesDisk.Entries[0], bytesDisk.Entries[1] with { Bytes = 200, TotalBytes = 200 }, bytesDisk.Entries[2] with { Bytes = 100, TotalBytes = 100 }],
        };
        // A quarter second later the same modification is replayed on the resized layout. The
        // observation must move to the new rectangle while keeping ObservedUtc at now.
        var metricSwitched = metricSwitch.Build(overviewDisk, idleProcesses, AreaMetric.Bytes, false, camera, 1920, 1080, 10.25f, epoch);
        var afterBounds = metricSwitched.Items.Single(i => i.Path == file.Path);
        var liveBinding = metricSwitched.ActivityObservations.Where(a => a.Entity.Value == afterBounds.Key).ToArray();
        Expect((bytesFile.Minimum != afterBounds.Minimum || bytesFile.Maximum != afterBounds.Maximum) &&
            liveBinding.Length == 1 && liveBinding[0].Minimum == afterBounds.Minimum &&
            liveBinding[0].Maximum == afterBounds.Maximum && liveBinding[0].ObservedUtc == now,
            "same-focus weight changes rebind a live event to one current rectangle without restarting its timestamp");
        // With the batch empty at 10.5, the pulse must persist from retained state alone and still
        // follow the current bounds.
        var expiredEvent = metricSwitch.Build(overviewDisk with { Activities = [] }, idleProcesses,
            AreaMetric.Bytes, false, camera, 1920, 1080, 10.5f, epoch);
        Expect(expiredEvent.ActivityObservations.Count(a => a.Entity.Value == afterBounds.Key) == 1 &&
            expiredEvent.ActivityObservations.Where(a => a.Entity.Value == afterBounds.Key)
                .All(a => a.Minimum == afterBounds.Minimum && a.Maximum == afterBounds.Maximum),
            "a retained pulse keeps current bounds after the source event leaves the latest batch");
        var explored = new SceneBuilder();
        var exploreOptions = new SceneOptions { FilesystemView = FilesystemViewMode.Exploration, ShowProcesses = false };
        // Marking the root folder as Loaded lets exploration mode lay out the root's children.
        var exploreDisk = bytesDisk with { Exploration = [new ExplorationFolder(@"C:\ActivityWorld", ExplorationLoadState.Loaded)] };
        explored.Build(exploreDisk, idleProcesses, AreaMetric.Files, false, camera, 1920, 1080, 10, epoch, options: exploreOptions);
        var exploreRetained = explored.Build(exploreDisk with { Activities = [] }, idleProcesses, AreaMetric.Files, false,
            camera, 1920, 1080, 10.5f, epoch, options: exploreOptions);
        Expect(exploreRetained.ActivityObservations.Any(a => a.ObservedUtc == now),
            "exploration counting files keeps a pulse after the source event leaves the latest batch");

        // No rectangle is drawn for the second file. Its modification must instead land as an
        // aggregated observation on the first item, which is the root.
        var real = detailBuilder.Build(diskDisplay with { Activities = [Operation(30, ActivityKind.Modified, second.Path)] },
            idleProcesses, AreaMetric.Bytes, false, camera, 1920, 1080, 10, epoch);
        Expect(real.Items.All(i => i.Path != second.Path) &&
            real.ActivityObservations.Any(a => a.Aggregated && a.Entity.Value == real.Items[0].Key),
            "actual projected-detail culling routes subpixel file activity to visible ancestor");
        // Only the camera scale and the time change here, and the disk carries no activities.
        var changedDetail = detailBuilder.Build(diskDisplay, idleProcesses, AreaMetric.Bytes, false,
            new CameraState { Scale = 300 }, 1920, 1080, 11.1f, epoch);
        Expect(changedDetail.ActivityInstances is { Length: 0 },
            "changing camera detail does not synthesize activity");

        var sizeModel = new SceneBuilder();
        var metricScene = sizeModel.Build(diskDisplay, idleProcesses, AreaMetric.Bytes, false, camera, 1920, 1080, 10, epoch);
        // The files metric gives both files a count of 1, so the file's rectangle differs from the
        // byte layout where it held nearly all the bytes.
        var metricFiles = sizeModel.Build(diskDisplay, idleProcesses, AreaMetric.Files, false, camera, 1920, 1080, 11, epoch);
        var bytesBar = metricScene.Items.Single(i => i.Path == file.Path);
        var countBar = metricFiles.Items.Single(i => i.Path == file.Path);
        Expect(bytesBar.Minimum != countBar.Minimum || bytesBar.Maximum != countBar.Maximum,
            "unequal bytes versus equal file counts change geometry without replacing source records");
        // Twelve seconds after epoch, which matches the time 12 passed to the build below.
        var relayoutAt = epoch.AddSeconds(12);
        // The root's counts drop to a single remaining file, and the deletion of the first file
        // carries relayoutAt timestamps.
        var relayoutDisk = diskDisplay with
        {
            Revision = 2,
            Entries = [diskDisplay.Entries[0] with { Files = 1, TotalBytes = 1 }, diskDisplay.Entries[2]],
            Activities = [Operation(31, ActivityKind.Deleted, file.Path) with
            {
                SourceUtc = relayoutAt, ObservedUtc = relayoutAt
            }]
        };
        var relayoutGhost = sizeModel.Build(relayoutDisk, idleProcesses, AreaMetric.Files, false, camera,
            1920, 1080, 12f, epoch).ActivityObservations
            .SingleOrDefault(a => a.Kind == VisualActivityKind.Deleted && !a.Aggregated);
        // The ghost must use the rectangle from the most recent files-metric build (countBar), not
        // the earlier byte layout.
        Expect(relayoutGhost is not null && relayoutGhost.Minimum == countBar.Minimum &&
            relayoutGhost.Maximum == countBar.Maximum,
            "deleting after a metric switch retains the current metric's geometry instead of the earlier byte layout");

        // Every failure reason is joined into one exception message, so a single run reports all
        // broken expectations together.
        if (failures.Count > 0) throw new InvalidOperationException($"Activity scene: {failures.Count}/{checks} failed: " + string.Join(" | ", failures));
        Console.WriteLine($"PASS {checks} activity scene checks.");
    }

    /// <summary>
    /// Keys take the form "entity:" + id. All optional scene fields are left empty or neutral, and
    /// the region shape is a rectangle.
    /// </summary>
    private static SceneItem Item(long id, string path, bool directory, Vector3 min, Vector3 max) => new(
        id, "entity:" + id, Paths.Name(path), path, directory, min, max, false, false, false,
        null, null, false, 0f, null, null, 1, null, 0f, false, null, SceneRegionShape.Rectangle);

    /// <summary>
    /// Duplicate paths make ToDictionary throw, so each item passed in must have a distinct path.
    /// </summary>
    private static Dictionary<string, SceneItem> Map(params SceneItem[] items) => items.ToDictionary(i => i.Path, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Directories get 0 own bytes, a count of 2 and a total of 200. Files get 100 bytes, a count
    /// of 1 and a total of 100. The parent and name are derived from the item's path.
    /// </summary>
    private static DiskEntry Entry(SceneItem item) => new(item.Id, item.Path, Paths.Parent(item.Path), Paths.Name(item.Path), item.IsDirectory,
        item.IsDirectory ? 0 : 100, null, item.IsDirectory ? 2 : 1, item.IsDirectory ? 200 : 100, null, false);

    /// <summary>
    /// The status totals are computed from the entries themselves: entry count, count of
    /// non-directory entries and summed bytes.
    /// </summary>
    private static DiskSnapshot Disk(string root, DiskEntry[] entries) => new(1, root, root, entries, [],
        new DiskStatus("Live", root, entries.Length, entries.Count(e => !e.IsDirectory), entries.Sum(e => e.Bytes), 0, 0, false, null, 0, false));

    /// <summary>
    /// Revision 1 with the root as both root and focus. The item count is taken from the items
    /// array, and .08f is passed alongside it.
    /// </summary>
    private static SceneSnapshot Scene(string root, params SceneItem[] items) => new(1, [], [], items, root, root, items.Length, 0, null, null, null, null, null, null, 1, .08f, null, null);
}
