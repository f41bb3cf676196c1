/*
 * Exercises the follow-files lens end to end: a fixed disk tree, two process lifetimes that share
 * PID 41, a process elsewhere, and a set of file I/O flows are fed to InvestigationProjector.Build
 * under varied requests, and each result is asserted through Fixture.Check. Later steps reuse the
 * same fixture to test preference normalization and JSON round trips, then SceneBuilder and
 * SceneDisplayFilter, to confirm the lens hides unrelated geometry and events without moving what
 * stays. A failed check throws at once, so the PASS line prints only when every check held.
 * Fixture fields must be assigned in Run's order before Build or Key is called.
 */
using System.Numerics;
using System.Text.Json;

namespace BrariVo;

public static class FollowFileTests
{
    /// <summary>
    /// Shared state read by every helper; fields start null or empty and Run assigns them, so
    /// calling Build, Key or Unmoved earlier would dereference null or index an empty array.
    /// </summary>
    private sealed class Fixture
    {
        /// <summary>
        /// Counts passed checks for the summary line; a failing check throws before it increments.
        /// </summary>
        public int checks;
        /// <summary>
        /// Single fixed UTC instant used for every timestamp, so age and staleness comparisons are
        /// reproducible.
        /// </summary>
        public DateTime now;
        public InvestigationProjector projector = null!;
        public InvestigationRequest request = null!;
        public DiskSnapshot disk = null!;
        public ProcessSnapshot source = null!;
        public NetworkSnapshot network = null!;
        public FileIoSnapshot io = null!;
        public DiskEntry[] entries = [];
        public ProcessEntity owner = null!;
        /// <summary>
        /// Unfiltered scene kept so Unmoved can compare filtered items against their original
        /// placement.
        /// </summary>
        public SceneSnapshot scene = null!;

        /// <summary>
        /// Throws with the detail text on the first false condition, which ends the whole run.
        /// </summary>
        public void Check(bool value, string detail)
        {
            if (!value) throw new InvalidOperationException("Follow files: " + detail);
            checks++;
        }

        public DiskEntry Entry(long id, string path, bool directory = false)
        {
            // The root path gets an empty parent so it sits at the top of the tree; every other
            // entry takes its parent from Paths.Parent. The directory flag switches three numeric
            // arguments (0 or 20, 3 or 1, 60 or 20).
            return new(id, path, path == @"C:\follow-files" ? "" : Paths.Parent(path), Paths.Name(path), directory, directory ? 0 : 20, now, directory ? 3 : 1, directory ? 60 : 20);
        }

        public ProcessEntity Side(string key, int pid, string path)
        {
            // Builds a live lifetime in which only key, pid and path vary; the name is always
            // app.exe and the start is one minute before now, so two calls with one PID differ
            // only by key.
            return new(key, pid, 0, "app.exe", path, now.AddMinutes(-1), null, 1, 500, now, false, true, true, now, now);
        }

        public FileIoFlow Flow(string key, ProcessEntity process, string path, long reads, long writes)
        {
            // Byte totals come from the counts at ten bytes per read and twenty per write, and the
            // operation total is reads + writes. For example, Flow(..., 0, 3) gives 60 write
            // bytes, a write count of 3 and a total of 3, with the other counters zero.
            return new(key, process.Key, process.Pid, process.Name, path, reads * 10, writes * 20, reads * 10, writes * 20,
                       true, reads, writes, 0, 0, 0, 0, 0, reads + writes, 0, 0, now, now, now, "Observed", 0);
        }

        public InvestigationSnapshot Build(InvestigationRequest? r = null, ProcessSnapshot? p = null, FileIoSnapshot? f = null,
                                           DiskEntry? selected = null)
        {
            // Null arguments fall back to the fixture's current request, process snapshot or I/O
            // snapshot; the activity list is always empty and selected is forwarded unchanged.
            return projector.Build(r ?? request, 1, disk, p ?? source, network, f ?? io, [], null, selected, now);
        }

        /// <summary>
        /// Index follows the entries array: 0 root, 1 data folder, 2 read.txt, 3 write.txt, 4
        /// unrelated.txt, 5 app.exe.
        /// </summary>
        public string Key(int index) => InvestigationProjector.FileKey(disk, entries[index]);

        public FileIoFlow BulkFlow(int i)
        {
            // Each bulk flow is a single read by the watched lifetime of a distinct path under
            // data that has no disk entry.
            return Flow("bulk:" + i, owner, @"C:\follow-files\data\bulk-" + i, 1, 0);
        }

        public bool ContextFile(SceneItem item)
        {
            // Allowed survivors under the write lens are the root folder, the data folder and
            // write.txt; app.exe is excluded even though it is the owner's executable.
            return new[] { Key(0), Key(1), Key(3) }.Contains(item.Key);
        }

        public bool TargetFile(SceneItem item)
        {
            return item.Key == Key(3);
        }

        public bool Unmoved(SceneItem item)
        {
            // Single throws if the key is missing from the original scene or appears twice there,
            // so a filter that invents items also fails.
            return scene.Items.Single(original => original.Key == item.Key).Minimum == item.Minimum;
        }
    }

    public static void Run()
    {
        Fixture test = new()
        {
            now = new DateTime(2026, 10, 9, 12, 0, 0, DateTimeKind.Utc)
        };
        // Order matters because Key(i) and entries[i] refer to these positions throughout.
        test.entries = new[]
        {
            test.Entry(1, @"C:\follow-files", true),
            test.Entry(2, @"C:\follow-files\data", true),
            test.Entry(3, @"C:\follow-files\data\read.txt"),
            test.Entry(4, @"C:\follow-files\data\write.txt"),
            test.Entry(5, @"C:\follow-files\unrelated.txt"),
            test.Entry(6, @"C:\follow-files\app.exe")
        };
        test.disk = new(1, @"C:\follow-files", @"C:\follow-files", test.entries, [],
                        new DiskStatus("Live", @"C:\follow-files", 6, 4, 80, 0, 0, false, null, 0, false));
        // owner and reused share PID 41 and the executable path but differ in key, modelling two
        // lifetimes; elsewhere has another PID and a same-named executable on another drive.
        test.owner = test.Side("process:41:one", 41, @"C:\follow-files\app.exe");
        var reused = test.Side("process:41:two", 41, @"C:\follow-files\app.exe");
        var elsewhere = test.Side("process:42:one", 42, @"D:\different\app.exe");
        // Only owner and elsewhere are listed here, so reused appears only in the snapshots built
        // for the PID-reuse and application cases.
        test.source = new(1, [test.owner, elsewhere], [], "Live");
        var read = test.Flow("read", test.owner, test.entries[2].Path, 2, 0);
        var write = test.Flow("write", test.owner, test.entries[3].Path, 0, 3);
        var unrelated = test.Flow("other", elsewhere, test.entries[4].Path, 1, 1);
        // Same path and counts as an owned flow but with no process key, so it models I/O without
        // attribution.
        var unknown = test.Flow("unknown", test.owner, test.entries[4].Path, 1, 1) with { ProcessKey = null };
        var unindexed = @"C:\follow-files\data\unindexed.txt";
        // Six flows: read, write, unrelated, unknown, one to an unindexed path inside the root and
        // one outside the root. The checks below count which of these the lens keeps.
        test.io = new(1, @"C:\follow-files", true, "Live file I/O metadata", null, 0, new[] { read, write, unrelated, unknown, test.Flow("unindexed", test.owner, unindexed, 1, 0), test.Flow("outside", test.owner, @"D:\outside.txt", 0, 1) }, [], test.now);
        test.network = NetworkSnapshot.Empty;
        test.projector = new();
        // Baseline request watches the owner's exact lifetime in Touched mode; later cases derive
        // variants with with-expressions.
        test.request = new() { Spectate = new(SpectateKind.Process, test.owner.Key, test.owner.Name), FollowFiles = FollowFileMode.Touched };

        var touched = test.Build();
        // Four of the six flows remain (read, write, unindexed, outside): unrelated belongs to
        // another process and unknown has no process key.
        test.Check(touched.FollowFiles!.Flows.Length == 4,
                   "exact process lens requires attributed lifetime identity, never a reused PID or unknown attribution");
        // Only read.txt and write.txt among the kept flows have disk entries; app.exe is the
        // owner's path but no flow targets it.
        test.Check(touched.FollowFiles.FileKeys.SetEquals([test.Key(2), test.Key(3)]),
                   "read and write observations identify files without treating executable location as activity");
        test.Check(touched.FollowFiles.ContextKeys.SetEquals([test.Key(0), test.Key(1)]),
                   "only containing folders become file lens context");
        // Two kept paths lack a disk entry (the unindexed one and the outside one) while only one
        // lies outside the root, so the outside path counts toward both totals.
        test.Check(touched.FollowFiles.UnindexedPaths == 2 && touched.FollowFiles.OutsideRootPaths == 1,
                   "unindexed and outside-root observations remain explicit");

        var written = test.Build(test.request with { FollowFiles = FollowFileMode.Written });
        // Written mode drops the read-only flows, so write.txt is the one indexed file left, even
        // though the outside flow with a write may still be listed.
        test.Check(written.FollowFiles!.FileKeys.SetEquals([test.Key(3)]) &&
                   written.FollowFiles.Flows.All(flow => flow.WriteCount > 0),
                   "writes exclude read-only and metadata-only requests");
        // Write bytes drop to zero while the write count stays 3, and write.txt is still kept, so
        // the mode keys on operation counts rather than byte totals.
        test.Check(test.Build(test.request with { FollowFiles = FollowFileMode.Written },
                              f: test.io with { Flows = [write with { WriteBytes = 0 }] })
                              .FollowFiles!.FileKeys.Contains(test.Key(3)),
                   "zero-byte write requests still count as observed writes");
        // An open with no reads models a metadata-only request: Touched keeps read.txt, and
        // Written keeps no file.
        var open = read with { ReadCount = 0, OpenCount = 1 };
        test.Check(test.Build(f: test.io with { Flows = [open] }).FollowFiles!.FileKeys.Contains(test.Key(2)) &&
                   test.Build(test.request with { FollowFiles = FollowFileMode.Written }, f: test.io with { Flows = [open] })
                       .FollowFiles!.FileKeys.Count == 0,
                   "touched includes metadata operations while writes stays specific");

        // A stopped or reused old PID is not the watched identity.
        test.Check(test.Build(test.request, test.source with { Processes = [reused] },
                              test.io with { Flows = [test.Flow("reused", reused, test.entries[4].Path, 0, 1)] })
                      .FollowFiles!.Flows.Length == 0,
                   "exact watch cannot follow a reused PID into another lifetime");
        // Application watch targets the executable path instead of a single process key.
        var appRequest = test.request with { Spectate = new(SpectateKind.Application, @"C:\follow-files\app.exe", "app") };
        test.Build(appRequest);
        // The owner has exited, reused is a later lifetime of the same executable, and elsewhere
        // shares only the name.
        var appSnapshot = test.Build(appRequest, test.source with
                                                 {
                                                     Processes =
                                                     [
                                                         test.owner with { ExitedUtc = test.now },
                                                         reused, elsewhere
                                                     ]
                                                 },
                                     test.io with { Flows = [read, write, test.Flow("new", reused, test.entries[4].Path, 0, 1), unrelated] });
        // Three of the four flows remain: read and write from the exited owner and the new flow
        // from reused; unrelated from elsewhere is dropped.
        test.Check(appSnapshot.FollowFiles!.Flows.Length == 3 &&
                   appSnapshot.FollowFiles.ProcessKeys.Contains(reused.Key),
                   "application watch includes identified lifetimes and a same-executable restart, excluding same-name executables elsewhere");
        // The owner is absent from this process list, so read.txt still appearing depends on that
        // lifetime having been identified by the earlier application builds on the same projector.
        var activeAppSnapshot = test.Build(appRequest, test.source with { Processes = [reused] },
                                           test.io with { Flows = [read, test.Flow("new", reused, test.entries[4].Path, 0, 1)] });
        test.Check(activeAppSnapshot.FollowFiles!.FileKeys.Contains(test.Key(2)),
                   "already identified application lifetime remains attributable while its file flows are retained");

        // Observed-only selection remains inspectable.
        var selectedPath = @"C:\follow-files\data\unindexed.txt";
        // Selection uses the observed-file key for a path with no disk entry, plus the raw path
        // itself.
        var selectedRequest = test.request with
        {
            SelectedKey = InvestigationProjector.ObservedFileKey(selectedPath),
            SelectedObservedPath = selectedPath
        };
        var selected = test.Build(selectedRequest);
        // The inspector must show the path and its single unindexed flow while leaving File null.
        test.Check(selected.Inspector is not null && selected.Inspector.File is null &&
                   selected.Inspector.ObservedPath == selectedPath &&
                   selected.Inspector.FileIo.Single().Key == "unindexed",
                   "unindexed path inspection retains request evidence without inventing a disk record");
        test.Check(selected.Inspector.RelatedProcesses.Single().Key == test.owner.Key,
                   "reverse file-to-process attribution uses the observed lifetime");
        // A past FileRead activity for the same path, referencing the owner's key, models evidence
        // that outlives the live flow.
        var retainedAccess = new SessionActivity("fileio", @"C:\follow-files",
            new(1, ActivityKind.FileRead, selectedPath, null, test.now, test.now, "fileio", "", null,
                new ActivityReference(null, test.owner.Key, null, null)));
        // Called directly rather than through Fixture.Build, because Build always passes an empty
        // activity list and this case needs the retained access.
        var retained = test.projector.Build(selectedRequest, 1, test.disk, test.source, test.network,
                                            FileIoSnapshot.Empty, [retainedAccess], null, null, test.now);
        test.Check(retained.Inspector is { File: null, FileIo: [], Activity: { Length: 1 } },
                   "observed-path history remains inspectable after its live flow expires without inventing indexed metadata");
        // Selecting an unrelated process must leave the spectate target equal to the request's.
        test.Check(test.Build(test.request with { SelectedKey = elsewhere.Key }).Spectate.Target == test.request.Spectate,
                   "unrelated selection does not retarget file following");
        // Once SelectedKey names a process, Normalize must drop the observed-path selector.
        test.Check((selectedRequest with { SelectedKey = elsewhere.Key }).Normalize().SelectedObservedPath is null,
                   "ordinary selection clears the transient observed-path selector");
        // An empty I/O snapshot means there is no tracing data at all, so the lens must report
        // partial, paused coverage rather than a plain empty result.
        var paused = test.Build(null, null, FileIoSnapshot.Empty).FollowFiles;
        test.Check(paused is { Partial: true, FileKeys: { Count: 0 } } && paused.State.Contains("off or paused"),
                   "paused tracing stays distinct from observed inactivity");
        test.Check(test.Build(null, null, test.io with { Flows = [], Error = "fixture unavailable" })
                       .FollowFiles!.State.Contains("unavailable"),
                   "unavailable attribution is visible");
        // A sample four seconds old with a stale-marked flow must keep write.txt and report
        // partial, stale coverage.
        test.Check(test.Build(null, null,
                              test.io with { SampledUtc = test.now.AddSeconds(-4), Flows = [write with { IsStale = true }] })
                       .FollowFiles is { Partial: true } stale &&
                   stale.FileKeys.Contains(test.Key(3)) && stale.State.Contains("stale"),
                   "stale measurements retain observed write evidence with explicit stale coverage");
        // No flows on the live fixture snapshot must still produce a state saying the absence
        // proves nothing.
        test.Check(test.Build(null, null, test.io with { Flows = [] }).FollowFiles!.State.Contains("does not prove"),
                   "empty evidence does not claim the application performed no I/O");
        // One lost event, one dropped record and one unresolved path together must mark coverage
        // partial and incomplete.
        test.Check(test.Build(null, null,
                              test.io with { LostEvents = 1, DroppedRecords = 1, UnresolvedPaths = 1 })
                       .FollowFiles is { Partial: true } incomplete && incomplete.State.Contains("incomplete"),
                   "loss and unresolved paths make coverage explicit");

        // 601 flows: 600 bulk reads, then write placed last so it lies beyond any early cut-off.
        FileIoFlow[] manyFlows = Enumerable.Range(0, 600).Select(test.BulkFlow).Append(write).ToArray();
        // The offset, page size and query are chosen to exclude everything, which shows the lens
        // ignores them.
        var bounded = test.Build(test.request with
        {
            FileOffset = 9999,
            PageSize = 20,
            Query = new() { Text = "no-query-match" }
        }, f: test.io with { Flows = manyFlows });
        // The spectate I/O list is capped at 512, while the lens keeps all 601 flows and still
        // finds write.txt at the end.
        test.Check(bounded.Spectate.FileIo.Length == 512 && bounded.FollowFiles!.Flows.Length == 601 &&
                   bounded.FollowFiles.FileKeys.Contains(test.Key(3)),
                   "file lens uses all bounded source observations before UI truncation and ignores result pagination/query membership");
        test.Check(test.Build(test.request with { FollowFiles = FollowFileMode.All }).FollowFiles is null &&
                   test.Build(test.request with { Spectate = null }).FollowFiles is null,
                   "all files and stopping spectate both remove the lens");

        // An out-of-range enum cast that Normalize must replace with All.
        InvestigationPreferences invalid = new InvestigationPreferences { FollowFiles = (FollowFileMode)999 }.Normalize();
        test.Check(invalid.FollowFiles == FollowFileMode.All, "invalid persisted lens values restore a safe default");
        // A round trip through System.Text.Json must keep both the spectate target and the Written
        // mode.
        var round = JsonSerializer.Deserialize<InvestigationPreferences>(JsonSerializer.Serialize(new InvestigationPreferences
        {
            Spectate = test.request.Spectate,
            FollowFiles = FollowFileMode.Written
        }))!;
        test.Check(round.Normalize().FollowFiles == FollowFileMode.Written && round.Spectate == test.request.Spectate,
                   "file lens preferences persist additively with the watch target");

        // ContextFile and TargetFile compare these scene item keys with
        // InvestigationProjector.FileKey values, so both sides must use the same key scheme for
        // the checks to pass.
        test.scene = new SceneBuilder().Build(test.disk, test.source, AreaMetric.Files, true, new CameraState(),
                                              1600, 1000, 0, test.now);
        var filtered = SceneDisplayFilter.Apply(test.scene, test.Build(test.request with { FollowFiles = FollowFileMode.Written }),
                                                test.disk, test.now);
        // Every item that is neither a process nor a network item must be the root, the data
        // folder or write.txt.
        test.Check(filtered.Items.Where(item => !item.IsProcess && !item.IsNetwork)
                           .All(test.ContextFile), "write lens removes unrelated filesystem geometry, including executable-location context");
        test.Check(filtered.Items.Any(test.TargetFile), "write target remains on the map");
        test.Check(filtered.Items.All(test.Unmoved), "lens does not move surviving geometry");
        // Three events on write.txt: an owner write, an owner read and a write by elsewhere; only
        // the first fits the write lens on the owner.
        var evented = test.scene with { ActivityObservations =
        [
            new("write-event", new(test.Key(3)), VisualActivityKind.Write, Vector3.Zero, Vector3.One, ThemeColors.File,
                test.now, test.now, 1, 0, false, Reference: new(null, test.owner.Key, null, null)),
            new("read-event", new(test.Key(3)), VisualActivityKind.Read, Vector3.Zero, Vector3.One, ThemeColors.File,
                test.now, test.now, 1, 0, false, Reference: new(null, test.owner.Key, null, null)),
            new("other-event", new(test.Key(3)), VisualActivityKind.Write, Vector3.Zero, Vector3.One, ThemeColors.File,
                test.now, test.now, 1, 0, false, Reference: new(null, elsewhere.Key, null, null))
        ] };
        var eventFiltered = SceneDisplayFilter.Apply(evented, test.Build(test.request with { FollowFiles = FollowFileMode.Written }), test.disk, test.now);
        test.Check(eventFiltered.ActivityObservations is [{ Key: "write-event" }],
                   "write lens does not inherit another actor's events or read highlights on the same file");
        // All mode must let every scene item through, compared by count.
        test.Check(SceneDisplayFilter.Apply(test.scene, test.Build(test.request with { FollowFiles = FollowFileMode.All }),
                                            test.disk, test.now).Items.Length == test.scene.Items.Length,
                   "switching lens off restores all original geometry");
        Console.WriteLine($"PASS {test.checks} follow-file lens checks.");
    }
}
