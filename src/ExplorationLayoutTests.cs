/*
 * Runs a self-checking suite against ExplorationLayout. It builds synthetic DiskSnapshot fixtures
 * under a fixed root path and passes each one through Draw, which calls layout.Append and gathers
 * the GPU instances, scene items, lines, placements and requested paths. The local Check function
 * asserts properties of that output. Within one view mode a single layout instance is reused
 * across many draws, so the checks can see cached state such as placement stability, Status and
 * PlacementCount; each mode starts with a fresh layout. Later groups cover dense hierarchies,
 * labels after a finished scan, focus in an oversized full scan, and near-plane depth clipping.
 */
using System.Linq;
using System.Numerics;

namespace BrariVo;

public static class ExplorationLayoutTests {
    /// <summary>
    /// Entry point for the suite. Pass lines are printed only after every earlier check has passed,
    /// because the first failed check throws out of Run.
    /// </summary>
    public static void Run() {
        var checks = 0;
        // Throws InvalidOperationException with the detail text on the first false condition;
        // otherwise it counts the pass. The count is printed in the final summary line.
        void Check(bool condition, string detail) {
            if (!condition) throw new InvalidOperationException("Exploration layout: " + detail);
            checks++;
        }

        // The root has an empty parent path. Entry marks folders unscanned, and the first group
        // relies on that flag showing up as an explicit "unexplored" label.
        var root = Entry(1, @"C:\ExplorationFixture", "", true);
        // A top-down camera (elevation π/2, azimuth 0) at scale 130. It is the baseline view for
        // almost every draw below.
        var camera = new CameraState { Scale = 130, Azimuth = 0, Elevation = MathF.PI / 2 };
        // Eight sibling folders with ids 2 through 9, all direct children of the root.
        var children = Enumerable.Range(2, 8).Select(id => Entry(id, @"C:\ExplorationFixture\folder" + id, @"C:\ExplorationFixture", true)).ToArray();
        // Only the root has a Loaded exploration record. The children have none, so they count as
        // unexplored frontier.
        var loaded = new[] { new ExplorationFolder(@"C:\ExplorationFixture", ExplorationLoadState.Loaded) };
        var gpu = @"C:\ExplorationFixture";
        var snapshot = Snapshot(gpu, new[] { root }.Concat(children).ToArray(), loaded);
        // Every mode gets a new layout, so cached placements from one mode cannot leak into the
        // next.
        foreach (var mode in new[] { FilesystemViewMode.Exploration, FilesystemViewMode.NestedCircles, FilesystemViewMode.FolderBands }) {
            var layout = new ExplorationLayout();
            // A snapshot with only the root and no folder records. The checks expect the root
            // itself to be the sole request and the sole scene item.
            var visible = Draw(layout, Snapshot(@"C:\ExplorationFixture", new[] { root }), camera, mode);
            Check(visible.Requested.SequenceEqual(new[] { @"C:\ExplorationFixture" }), $"{mode}: visible root requests immediate contents");
            Check(visible.Scene.Single().IsUnscanned && visible.Scene[0].Label.EndsWith("unexplored"), $"{mode}: unknown coverage remains explicit");
            // The root's X extent must be exactly 100 units, compared as an exact float equality.
            Check(visible.Placements[@"C:\ExplorationFixture"].Maximum.X - visible.Placements[@"C:\ExplorationFixture"].Minimum.X == 100,
                $"{mode}: focused root uses a readable 100-unit extent");
            // The scene key must match EntityIdentity.Disk for the root path, a false flag and id
            // 1, so selection keys built elsewhere with the same arguments still resolve.
            Check(visible.Scene[0].Key == EntityIdentity.Disk(@"C:\ExplorationFixture", false, 1).Value,
                $"{mode}: root-qualified identities remain compatible");
            // The second draw on the same layout, now with the eight children. Its placements are
            // the reference geometry for the stability checks that follow.
            var first = Draw(layout, snapshot, camera, mode);
            // Of the eight unexplored children only four may be requested. The root is excluded
            // because its record says Loaded.
            Check(first.Requested.Length == 4 && !first.Requested.Contains(@"C:\ExplorationFixture"),
                $"{mode}: readable frontier demand is bounded");
            Check(first.Lines.Count == 0, $"{mode}: hierarchy introduces no filesystem connector lines");
            // Instances and Scene must have equal counts, so index i in one matches index i in the
            // other. The total is capped at 512.
            Check(first.Scene.Count > 1 && first.Instances.Count == first.Scene.Count && first.Scene.Count <= 512,
                $"{mode}: render and picking records remain aligned and bounded");
            var circles = mode == FilesystemViewMode.NestedCircles;
            // NestedCircles must emit RegionShape 1 with Meta.W 3; every other mode must emit 0
            // for both.
            Check(first.Scene.All(i => (int)i.RegionShape == (circles ? 1 : 0)) && first.Instances.All(i => i.Meta.W == (circles ? 3 : 0)),
                $"{mode}: prepared shape matches the graphics contract");
            // FolderBands is checked for rows along Z, not containment. Children must start past
            // the root's maximum Z and all share one minimum Z.
            if (mode == FilesystemViewMode.FolderBands) {
                Check(children.All(e => first.Placements[e.Path].Minimum.Z > first.Placements[@"C:\ExplorationFixture"].Maximum.Z), "bands put children in the next depth row");
                Check(children.Select(e => first.Placements[e.Path].Minimum.Z).Distinct().Count() == 1, "bands keep siblings adjacent in one shared row");
            } else {
                // In the nesting modes each child footprint must lie inside the root's on the X/Z
                // plane. The Contains helper switches between a circle test and a rectangle test.
                Check(children.All(e => Contains(first.Placements[@"C:\ExplorationFixture"], first.Placements[e.Path], circles)), $"{mode}: child regions stay inside their parent");
                var anchor = first.Placements[@"C:\ExplorationFixture"].LabelAnchor;
                // The root's LabelAnchor must be non-null and sit at a smaller Z than every
                // child's minimum Z.
                Check(anchor is { } label && children.All(e => label.Z < first.Placements[e.Path].Minimum.Z), $"{mode}: folder headers reserve space clear of descendants");
            }
            Check(NonOverlapping(children.Select(e => first.Placements[e.Path]).ToArray(), circles), $"{mode}: siblings do not overlap");

            // Reverses entry order and inflates bytes, totals and file counts. If the layout
            // depended on sizes or input order, the bounds would differ from the first draw.
            var relabeled = snapshot with {
                Entries = snapshot.Entries.Reverse().Select(e => e with { Bytes = 999999, TotalBytes = 9223372036854775L, Files = 9999 }).ToArray()
            };
            var second = Draw(layout, relabeled, camera, mode);
            Check(SameBounds(first.Placements, second.Placements), $"{mode}: byte totals, counts, and snapshot ordering cannot reshape hierarchy");
            // A different scale, target, elevation and azimuth. Placements must stay identical, so
            // the camera may change only what is drawn, not where it goes.
            var panned = Draw(layout, snapshot, new CameraState { Scale = 65, Target = new Vector3(14, 0, 10), Elevation = .7f, Azimuth = .4f }, mode);
            Check(SameBounds(first.Placements, panned.Placements), $"{mode}: camera movement affects detail only");
            // A file placed under the first child folder, used to check that added descendants do
            // not move existing regions.
            var child = Entry(100, children[0].Path + @"\file.txt", children[0].Path, false);
            var enriched = Draw(layout, snapshot with { Entries = snapshot.Entries.Concat(new[] { child }).ToArray() }, camera, mode);
            Check(SameBounds(first.Placements, enriched.Placements), $"{mode}: loading descendants preserves existing parent and sibling placement");
            Check(enriched.Placements.ContainsKey(child.Path), $"{mode}: off-screen or summarized descendants retain framing anchors");
            // ContentTop of the root must be at or above the file's maximum Y.
            Check(enriched.Placements[@"C:\ExplorationFixture"].ContentTop >= enriched.Placements[child.Path].Maximum.Y,
                $"{mode}: folder process anchors float above all prepared descendants");
            if (mode != FilesystemViewMode.FolderBands)
                Check(Contains(enriched.Placements[children[0].Path], enriched.Placements[child.Path], circles), $"{mode}: leaf files also respect containment");

            // Drops children[0] but keeps its file, leaving that file with a missing parent.
            // Neither the removed folder nor the orphan may keep a placement.
            var pruned = Draw(layout, snapshot with { Entries = new[] { root }.Concat(children.Skip(1)).Concat(new[] { child }).ToArray() }, camera, mode);
            Check(!pruned.Placements.ContainsKey(children[0].Path) && !pruned.Placements.ContainsKey(child.Path),
                $"{mode}: removed parents and orphaned descendants leave no stale anchors");

            // Scale 10,000 makes the children too small to read. Only one root item labelled "in
            // summary" may remain, with no requests.
            var zoomedOut = Draw(layout, snapshot, new CameraState { Scale = 10_000, Elevation = MathF.PI / 2, Azimuth = 0 }, mode);
            Check(zoomedOut.Scene.Count == 1 && zoomedOut.Scene[0].Path == @"C:\ExplorationFixture" && zoomedOut.Scene[0].Label.Contains("in summary") &&
                zoomedOut.Requested.Length == 0, $"{mode}: zooming out replaces unreadable children with an ancestor summary and stops tiny-frontier demand");
            Check(layout.Status.Message.Contains("Zoom in"), $"{mode}: summary status explains how to reveal detail");
            // The target is moved 10,000 units away on X and Z, so nothing in the fixture is in
            // view. The draw must produce no scene items and no requests.
            var emptyView = Draw(layout, snapshot, new CameraState { Scale = 20, Target = new Vector3(10_000, 0, 10_000) }, mode);
            Check(emptyView.Scene.Count == 0 && emptyView.Requested.Length == 0, $"{mode}: empty viewport cannot launch unrelated discovery");
            // A zero-width viewport must produce no scene items.
            Check(Draw(layout, snapshot, camera, mode, width: 0).Scene.Count == 0, $"{mode}: hidden viewport emits no drawing or demand");

            // Gives children[0] Loading, children[1] Unavailable and the other six Partial, with
            // the root's Loaded record prepended. No child is left without a record, so nothing
            // should be requested.
            var failed = children.Select((e, index) => new ExplorationFolder(e.Path, index == 0 ? ExplorationLoadState.Loading : index == 1 ? ExplorationLoadState.Unavailable : ExplorationLoadState.Partial))
                .Prepend(loaded[0]).ToArray();
            var blocked = Draw(layout, snapshot with { Exploration = failed }, camera, mode);
            Check(blocked.Requested.Length == 0 && blocked.Scene.Any(i => i.Label.EndsWith("loading")) && blocked.Scene.Any(i => i.Label.EndsWith("partial")) && blocked.Scene.Any(i => i.Label.EndsWith("unavailable")),
                $"{mode}: coverage exclusions and labels survive all layouts");

            // Focus on children[0] with its file present. The check expects exactly two
            // placements: the focused folder at a 100-unit extent and its one file.
            var focusedSnapshot = snapshot with { Entries = snapshot.Entries.Concat(new[] { child }).ToArray(), Focus = children[0].Path };
            var focused = Draw(layout, focusedSnapshot, camera, mode);
            Check(focused.Placements.Count == 2 && focused.Placements[children[0].Path].Maximum.X - focused.Placements[children[0].Path].Minimum.X == 100,
                $"{mode}: explicit focus rebases only the selected subtree to readable coordinates");
            Check(focused.Placements[children[0].Path].Key == first.Placements[children[0].Path].Key,
                $"{mode}: rebasing preserves selection identity");
            // KnownEntries must equal the full entry count, 10 (root, eight folders, one file),
            // even though only two entries are placed.
            Check(layout.Status.KnownEntries == focusedSnapshot.Entries.Length,
                $"{mode}: discovery counts keep the complete graph when focused");
            // Drawing the unfocused snapshot again on the same layout must reproduce the first
            // draw's bounds exactly.
            var parent = Draw(layout, snapshot, camera, mode);
            Check(SameBounds(first.Placements, parent.Placements), $"{mode}: returning to parent reproduces its exact geometry");
            // A focus path that is absent from the entries must still yield a placement for the
            // root.
            Check(Draw(layout, snapshot with { Focus = @"C:\ExplorationFixture\missing" }, camera, mode).Placements.ContainsKey(@"C:\ExplorationFixture"),
                $"{mode}: unavailable focus falls back to known root");

            // Builds a chain of 18 nested "next" folders, each paired with a side file. Ids 200+2d
            // and 201+2d never collide; for example, depth 3 uses 206 and 207.
            var deepEntries = new List<DiskEntry> { root };
            var deepParent = @"C:\ExplorationFixture";
            for (var depth = 0; depth < 18; depth++) {
                var folder = Entry(200 + depth * 2, deepParent + @"\next", deepParent, true);
                deepEntries.Add(folder);
                deepEntries.Add(Entry(201 + depth * 2, deepParent + @"\side.txt", deepParent, false));
                deepParent = folder.Path;
            }
            // Focusing the deepest folder must rebase it to a 100-unit extent and draw it alone.
            // It is also the one request, because it has no folder record.
            var deep = Draw(layout, Snapshot(@"C:\ExplorationFixture", deepEntries.ToArray()) with { Focus = deepParent }, camera, mode);
            Check(deep.Scene.Single().Path == deepParent && deep.Requested.SequenceEqual(new[] { deepParent }) &&
                deep.Placements[deepParent].Maximum.X - deep.Placements[deepParent].Minimum.X == 100, $"{mode}: deep navigation always gains a readable root instead of hitting camera precision limits");
            // Switching to a different root on the same layout must leave exactly one placement,
            // and its key must differ from the first root's key.
            var otherRoot = Draw(layout, Snapshot(@"D:\OtherFixture", new[] { Entry(1, @"D:\OtherFixture", "", true) }), camera, mode);
            Check(layout.PlacementCount == 1 && otherRoot.Scene[0].Key != visible.Scene[0].Key, $"{mode}: roots never share identities or prepared nodes");
            layout.Clear();
            Check(layout.PlacementCount == 0, $"{mode}: Clear releases all cached geometry");
        }

        // 40 folders with 200 files each. Each sibling uses a block of 201 ids, for example folder
        // 2 with files 3–202, then folder 203. That gives 1 + 40 × 201 = 8,041 entries.
        var many = new List<DiskEntry> { root };
        var manyFolders = new List<ExplorationFolder> { new(@"C:\ExplorationFixture", ExplorationLoadState.Loaded) };
        for (var sibling = 0; sibling < 40; sibling++) {
            var folder = Entry(sibling * 201 + 2, @"C:\ExplorationFixture\b" + sibling, @"C:\ExplorationFixture", true);
            many.Add(folder);
            manyFolders.Add(new(folder.Path, ExplorationLoadState.Loaded));
            for (var file = 0; file < 200; file++) many.Add(Entry(sibling * 201 + file + 3, folder.Path + @"\f" + file, folder.Path, false));
        }
        foreach (var mode in new[] { FilesystemViewMode.Exploration, FilesystemViewMode.NestedCircles, FilesystemViewMode.FolderBands }) {
            var layout = new ExplorationLayout();
            var all = Snapshot(@"C:\ExplorationFixture", many.ToArray(), manyFolders.ToArray());
            var dense = Draw(layout, all, camera, mode);
            // All 8,041 entries must be placed, but the scene must stay at 512 items or fewer and
            // be smaller than the placement count.
            Check(dense.Placements.Count == many.Count && dense.Scene.Count <= 512 && dense.Scene.Count < dense.Placements.Count,
                $"{mode}: dense views retain known anchors but summarize unreadable detail");
            // Every instance bound must have finite X and Y and positive Z and W.
            Check(dense.Instances.All(i => float.IsFinite(i.Bounds.X) && float.IsFinite(i.Bounds.Y) && i.Bounds.Z > 0 && i.Bounds.W > 0),
                $"{mode}: every emitted region has finite positive geometry");
            Check(dense.Lines.Count == 0, $"{mode}: large hierarchies never recreate connector webs");

            // The first file, id 3. Passing its disk key as selectedKey must keep it in the scene
            // even when its neighbours are summarized.
            var chosen = many.First(e => !e.IsDirectory);
            var selected = Draw(layout, all, camera, mode, selectedKey: EntityIdentity.Disk(@"C:\ExplorationFixture", false, chosen.Id).Value);
            Check(selected.Scene.Any(i => i.Id == chosen.Id), $"{mode}: an in-view selected leaf survives ordinary LOD summarization");

            // Focus is folder b0. An extra file is then added under b39, which is outside the
            // focused branch, and b0's subtree must not move.
            var focus = many.First(e => e.IsDirectory && e.Path != @"C:\ExplorationFixture");
            var focused = all with { Focus = focus.Path };
            var focusedMap = Draw(layout, focused, camera, mode);
            var unrelated = all.Entries.Last(e => e.IsDirectory);
            var unrelatedEntry = Entry(99_999, unrelated.Path + @"\extra.txt", unrelated.Path, false);
            var discovered = Draw(layout, focused with { Entries = many.Concat(new[] { unrelatedEntry }).ToArray() }, camera, mode);
            Check(SameBounds(focusedMap.Placements, discovered.Placements), $"{mode}: discoveries outside focus cannot move the focused branch");

            // Adds 201 more root folders, taking the total to 8,242. The check expects placements
            // capped at exactly 8,192, a status message starting with "Entry limit", and no
            // requests.
            var manyChildren = all with { Entries = many.Concat(Enumerable.Range(0, 201).Select(i => Entry(20_000 + i, @"C:\ExplorationFixture\extra" + i, @"C:\ExplorationFixture", true))).ToArray() };
            var bounded = Draw(layout, manyChildren, camera, mode);
            Check(layout.PlacementCount == 8_192 && bounded.Placements.Count == 8_192 && bounded.Scene.Count <= 512 && bounded.Requested.Length == 0 && layout.Status.Message.StartsWith("Entry limit"),
                $"{mode}: source and visible detail budgets remain independent and explicit");
        }

        // Folder "listed" claims one file and has one listed child (a.txt), so it is fully listed.
        var active = Entry(300, @"C:\ExplorationFixture\listed", @"C:\ExplorationFixture", true) with { IsUnscanned = false, Files = 1 };
        // Folder "cut" claims five files but lists none, so its listing is short.
        var partial = Entry(301, @"C:\ExplorationFixture\cut", @"C:\ExplorationFixture", true) with { IsUnscanned = false, Files = 5 };
        // Folder "big" claims 1,500 files and lists only b.txt plus a "[more items]" placeholder.
        var truncated = Entry(302, @"C:\ExplorationFixture\big", @"C:\ExplorationFixture", true) with { IsUnscanned = false, Files = 1500 };
        // Folder "empty" keeps the zero file count that Entry gives folders.
        var empty = Entry(303, @"C:\ExplorationFixture\empty", @"C:\ExplorationFixture", true) with { IsUnscanned = false };
        // This folder keeps the unscanned flag, so it stands outside the scan's scope.
        var outside = Entry(304, @"C:\ExplorationFixture\outside", @"C:\ExplorationFixture", true);
        // The root's Files value of 1,506 is the sum of its folders' claims: 1 + 5 + 1,500. The
        // placeholder has a negative id and stands for the 1,499 unlisted files of "big".
        var finished = new[] {
            root with { IsUnscanned = false, Files = 1_506 }, active, partial, truncated, empty,
            Entry(305, active.Path + @"\a.txt", active.Path, false), Entry(306, truncated.Path + @"\b.txt", truncated.Path, false),
            new DiskEntry(-302, truncated.Path + @"\[more items]", truncated.Path, "+ 1,499 more items", true, 0, null, 1_499, 149_900, null, false)
        };
        // One folder claiming 8,292 files. With the root and the folder itself that makes 8,294
        // entries, which is past the 8,192 placement cap.
        var manyFiles = Entry(310, @"C:\ExplorationFixture\many", @"C:\ExplorationFixture", true) with { IsUnscanned = false, Files = 8_292 };
        var overLimit = new[] { root with { IsUnscanned = false, Files = manyFiles.Files }, manyFiles }
            .Concat(Enumerable.Range(0, (int)manyFiles.Files).Select(i => Entry(311 + i, manyFiles.Path + $@"\f{i}.bin", manyFiles.Path, false))).ToArray();
        foreach (var mode in new[] { FilesystemViewMode.Exploration, FilesystemViewMode.NestedCircles, FilesystemViewMode.FolderBands, FilesystemViewMode.TreeV }) {
            // Builds a snapshot whose phase and provisional flag vary per case; the entries and
            // totals are the same each time.
            static DiskSnapshot finish(DiskEntry[] entries, string phase = "Live", bool provisional = false) =>
                new(1, "C:\\ExplorationFixture", "C:\\ExplorationFixture", entries, Array.Empty<WorldActivity>(),
                    new DiskStatus(phase, "C:\\ExplorationFixture", entries.Length, 1_506, 150_600, 0, 0, provisional, null, 1, false), null);

            var fullLayout = new ExplorationLayout();
            // Phase "Live", not provisional: a finished full scan. The empty folder must read
            // "empty", and the root and active folder must carry no coverage suffix.
            var full = Draw(fullLayout, finish(finished), camera, mode);
            Check(new[] { root, active }.All(e => !full.Placements[e.Path].Label.Contains("unexplored") && !full.Placements[e.Path].Label.Contains("partial") && !full.Placements[e.Path].Label.Contains("loading")) && full.Placements[empty.Path].Label.EndsWith("empty"),
                $"{mode}: a finished full scan's listed folders read as explored, an empty one as empty");
            Check(full.Placements[partial.Path].Label.EndsWith("partial") && full.Placements[truncated.Path].Label.EndsWith("partial"), $"{mode}: a folder whose listing the view cut short reads as partial");
            Check(full.Requested.Length == 0 && fullLayout.Status.Message is not "Discovering visible folders" and not "Loading visible folders",
                $"{mode}: a finished full scan asks for nothing and does not stay discovering");

            var exploringLayout = new ExplorationLayout();
            // A provisional snapshot with the out-of-scope folder added. That folder must be the
            // only request.
            var exploring = Draw(exploringLayout, finish(finished.Append(outside).ToArray(), provisional: true), camera, mode);
            Check(exploring.Placements[outside.Path].Label.EndsWith("unexplored") && exploring.Requested.SequenceEqual(new[] { outside.Path }), $"{mode}: only a folder outside the scan's scope stays unexplored and is asked for");

            fullLayout = new ExplorationLayout();
            // Provisional but still "Live". The status must not stay in a discovering or loading
            // message.
            var quiet = Draw(fullLayout, finish(finished, provisional: true), camera, mode);
            Check(quiet.Placements[empty.Path].Label.EndsWith("empty") && quiet.Requested.Length == 0
                && fullLayout.Status.Message is not "Discovering visible folders" and not "Loading visible folders",
                $"{mode}: a finished scan that stays provisional (process paths, an unreadable folder) does not stay loading");

            // Phase "Scanning": folders not yet reached (empty, cut) read "loading", while the
            // truncated folder still reads "partial".
            var live = Draw(fullLayout = new ExplorationLayout(), finish(finished, "Scanning", true), camera, mode);
            Check(live.Placements[empty.Path].Label.EndsWith("loading") && live.Placements[partial.Path].Label.EndsWith("loading") && live.Placements[truncated.Path].Label.EndsWith("partial") && live.Requested.Length == 0 && fullLayout.Status.Message == "Loading visible folders",
                $"{mode}: a scan still filling calls the folders it has not reached loading, never empty or explored");
            // Phase "Cancelled": even the fully listed folder reads "partial".
            var cancelled = Draw(fullLayout = new ExplorationLayout(), finish(finished, "Cancelled", true), camera, mode);
            Check(cancelled.Placements[empty.Path].Label.EndsWith("partial") && cancelled.Placements[active.Path].Label.EndsWith("partial") && cancelled.Requested.Length == 0 && fullLayout.Status.Message.StartsWith("Some folders are partial"),
                $"{mode}: a cancelled scan, which may have stopped mid-folder, calls every folder partial");
            // Retained or not-opened phases mark unlisted folders "partial" rather than "empty". A
            // folder whose listed count matches its claim still avoids "partial".
            foreach (var phase in new[] { "Cached · preparation delayed", "Cached · monitoring paused", "Map not opened" }) {
                var retained = Draw(fullLayout = new ExplorationLayout(), finish(finished, phase, true), camera, mode);
                Check(retained.Placements[empty.Path].Label.EndsWith("partial") && !retained.Placements[active.Path].Label.Contains("partial") && retained.Requested.Length == 0 && fullLayout.Status.Message.StartsWith("Some folders are partial"),
                    $"{mode}: only a finished scan calls a folder it has not listed empty ({phase})");
            }

            // The over-limit folder must read "partial" and the status must start with "Entry
            // limit".
            var overflow = Draw(fullLayout = new ExplorationLayout(), finish(overLimit), camera, mode);
            Check(overflow.Placements[manyFiles.Path].Label.EndsWith("partial") && fullLayout.Status.Message.StartsWith("Entry limit"), $"{mode}: a folder whose children pass the entry limit reads as partial");
        }

        // Each helper group prints its own pass line. The final line reports the total number of
        // checks counted.
        CheckFullScanFocus(Check, root, camera);
        Console.WriteLine("PASS oversized full-scan focus checks.");
        CheckDepthClipping(Check, root, camera);
        Console.WriteLine("PASS partial-depth projection checks.");
        Console.WriteLine($"PASS {checks} exploration layout checks.");
    }

    /// <summary>
    /// Builds a provisional "Exploring" snapshot for the given root. A null folders argument means
    /// no folder has an exploration record.
    /// </summary>
    private static DiskSnapshot Snapshot(string root, DiskEntry[] entries, ExplorationFolder[]? folders = null) =>
        new(1, root, root, entries, Array.Empty<WorldActivity>(),
            new DiskStatus("Exploring", root, entries.Length, 0, 0, 0, 0, true, null, 0, false), folders);

    /// <summary>
    /// Checks focus behaviour when a full scan holds more entries than the layout will place in an
    /// overview.
    /// </summary>
    private static void CheckFullScanFocus(Action<bool, string> Check, DiskEntry root, CameraState camera) {
        root = root with { IsUnscanned = false };
        var focus = Entry(2, root.Path + @"\focus", root.Path, true) with { IsUnscanned = false };
        // Twelve branch folders under the focus. Branches 0–10 total 710,000 bytes (710 files of
        // 1,000 bytes each). Branch 11 totals 709,200: 709 files plus the 200-byte "late" folder.
        var branches = Enumerable.Range(0, 12).Select(i => Entry(3 + i, root.Path + @"\focus\" + $"branch{i:D2}", focus.Path, true) with {
            IsUnscanned = false, TotalBytes = i == 11 ? 709_200 : 710_000
        }).ToArray();
        var late = Entry(10_000, root.Path + @"\focus\" + $"branch{11:D2}" + @"\late", branches[^1].Path, true) with { IsUnscanned = false, TotalBytes = 200 };
        var lateChildren = Enumerable.Range(0, 2).Select(i => Entry(10_001 + i, late.Path + $@"\leaf{i}.txt", late.Path, false)).ToArray();
        var entries = new List<DiskEntry> { root, focus };
        entries.AddRange(branches);
        // File ids are 100 + index × 710 + i; for example, branch 1 file 0 gets id 810. Branch
        // 11's 709 files leave its last id slot unused.
        entries.AddRange(branches.SelectMany((branch, index) => Enumerable.Range(0, index == 11 ? 709 : 710).Select(i => Entry(
            100 + index * 710 + i, $@"{branch.Path}\file{i:D4}.bin", branch.Path, false) with { Bytes = 1_000, TotalBytes = 1_000 })));
        entries.Add(late);
        entries.AddRange(lateChildren);
        var disk = entries.ToArray();
        // 2 + 12 + 11 × 710 + 709 = 8,533 entries come before "late", so its index is 8,533, which
        // is at or past the 8,192 cap.
        Check(disk.Length > 8_192 && Array.IndexOf(disk, late) >= 8_192,
            "full-scan fixture has a known folder past the overview entry limit");
        // Phase "Live" with the provisional flag false, so the snapshot reads as a finished full
        // scan.
        var snapshot = Snapshot(root.Path, disk) with { Status = new DiskStatus("Live", root.Path, disk.Length, 0, 0, 0, 0, false, null, 1, false) };

        // A replacement snapshot holding only the path chain to "late" and its two leaves, focused
        // on "late".
        var replacement = snapshot with {
            Focus = late.Path,
            Entries = new[] { root, focus, branches[^1], late }.Concat(lateChildren).ToArray()
        };
        foreach (var mode in new[] { FilesystemViewMode.TreeV, FilesystemViewMode.NestedCircles }) {
            var layout = new ExplorationLayout();
            var map = Draw(layout, snapshot, camera, mode);
            Check(!map.Placements.ContainsKey(late.Path), $"{mode}: the overview does not place the folder beyond the entry limit");
            var focused = Draw(layout, snapshot with { Focus = focus.Path }, camera, mode);
            // Focusing the parent folder must place all 12 branches but not "late", and keep
            // PlacementCount within 8,192.
            Check(!focused.Placements.ContainsKey(late.Path) && branches.All(e => focused.Placements.ContainsKey(e.Path)) && layout.PlacementCount <= 8_192,
                $"{mode}: oversized full scan fits every direct child of the focus before deeper rows");
            var nested = Draw(layout, replacement, camera, mode);
            Check(nested.Placements.TryGetValue(late.Path, out var item) && item.Maximum.X - item.Minimum.X == 100 &&
                lateChildren.All(e => nested.Placements.ContainsKey(e.Path)), $"{mode}: a new full-scan snapshot honours focus on a folder past the overview entry limit");
        }
    }

    /// <summary>
    /// Checks that items are still drawn, requested and counted correctly when a large ancestor
    /// region crosses the camera's near plane.
    /// </summary>
    private static void CheckDepthClipping(Action<bool, string> Check, DiskEntry root, CameraState overviewCamera) {
        var entries = new List<DiskEntry> { root };
        var folder = root.Path;
        // Three levels of four folders each, always descending through branch0. The deepest is
        // root\branch0\branch0\branch0, and ids run 2 to 13 from the list count.
        for (var depth = 0; depth < 3; depth++) {
            var parent = folder;
            for (var branch = 0; branch < 4; branch++) entries.Add(Entry(entries.Count + 1, parent + @"\branch" + branch, parent, true));
            folder = parent + @"\branch0";
        }
        var snapshot = Snapshot(root.Path, entries.ToArray());
        // Applies the matrix in homogeneous coordinates, then divides by W to get normalized
        // device coordinates.
        static Vector3 Project(Vector3 point, Matrix4x4 matrix) {
            var clip = Vector4.Transform(new Vector4(point, 1), matrix);
            return new Vector3(clip.X, clip.Y, clip.Z) / clip.W;
        }
        // Scale 2 and an elevation of 0.25°, nearly level with the ground. The target is shifted
        // 23,100 units backwards along the view direction from the item's X/Z center.
        CameraState LowCamera(SceneItem item) {
            var camera = new CameraState { Scale = 2, Azimuth = .5f, Elevation = .25f * MathF.PI / 180 };
            var center = Center(item);
            camera.Target = new Vector3(center.X, 0, center.Y) - 23_100 * camera.Basis().Forward;
            return camera;
        }
        // The center must project inside the open range (-1, 1) on X and Y, with depth inside [0,
        // 1], using a 1600×1200 aspect ratio.
        bool CenterInView(SceneItem item, CameraState camera) {
            var screen = (item.Minimum + item.Maximum) / 2;
            var projected = Project(screen, camera.ViewProjection(1600f / 1200));
            return MathF.Abs(projected.X) < 1 && MathF.Abs(projected.Y) < 1 && projected.Z is >= 0 and <= 1;
        }
        // Bits 1, 2 and 4 of the corner index choose the minimum or maximum on X, Y and Z. For
        // example, corner 5 (binary 101) uses maximum X, minimum Y and maximum Z.
        float[] CornerDepths(SceneItem item, CameraState camera) {
            var matrix = camera.ViewProjection(1600f / 1200);
            return Enumerable.Range(0, 8).Select(corner => Project(new Vector3((corner & 1) == 0 ? item.Minimum.X : item.Maximum.X,
                (corner & 2) == 0 ? item.Minimum.Y : item.Maximum.Y, (corner & 4) == 0 ? item.Minimum.Z : item.Maximum.Z), matrix).Z).ToArray();
        }
        foreach (var mode in new[] { FilesystemViewMode.Exploration, FilesystemViewMode.NestedCircles }) {
            var layout = new ExplorationLayout();
            var overview = Draw(layout, snapshot, overviewCamera, mode);
            var deepItem = overview.Placements[folder];
            var camera = LowCamera(deepItem);
            var depths = CornerDepths(overview.Placements[root.Path], camera);
            // The root must have at least one corner in front of the near plane (depth below 0)
            // and at least one inside the depth range.
            Check(depths.Any(z => z < 0) && depths.Any(z => z is >= 0 and <= 1), $"{mode}: fixture root crosses the near plane");
            Check(CenterInView(deepItem, camera) && CornerDepths(deepItem, camera).All(z => z is >= 0 and <= 1),
                $"{mode}: fixture deep folder is centred and inside the depth range");
            var frame = Draw(layout, snapshot, camera, mode);
            // Redrawing with the low camera must still emit the deep folder, even though its
            // ancestor crosses the near plane.
            Check(frame.Scene.Any(i => i.Path == folder), $"{mode}: deep folder is drawn when an ancestor crosses the near plane");
        }

        var platformLayout = new ExplorationLayout();
        var child = entries[1];
        // Only the root has a Loaded record, so its child root\branch0 stays unexplored and can be
        // requested.
        var platformSnapshot = Snapshot(root.Path, new[] { root, child }, new[] { new ExplorationFolder(root.Path, ExplorationLoadState.Loaded) });
        var unknown = Draw(platformLayout, platformSnapshot, overviewCamera, FilesystemViewMode.TreeV).Placements[child.Path];
        var low = LowCamera(unknown);
        var platformDepths = CornerDepths(unknown, low);
        Check(CenterInView(unknown, low) && platformDepths.Any(z => z < 0) && platformDepths.Any(z => z is >= 0 and <= 1),
            "TreeV: fixture unexplored platform is centred and crosses the near plane");
        var partialFrame = Draw(platformLayout, platformSnapshot, low, FilesystemViewMode.TreeV);
        Check(partialFrame.Requested.SequenceEqual(new[] { child.Path }), "TreeV: a platform crossing the near plane requests discovery");
        Check(platformLayout.Status.Coverage > 0, "TreeV: a platform crossing the near plane contributes view coverage");
        // Moves the target 200 more units back along the forward axis, so every corner of the
        // platform falls before the near plane.
        low.Target -= 200 * low.Basis().Forward;
        Check(CornerDepths(unknown, low).All(z => z < 0), "TreeV: fixture platform lies wholly before the near plane");
        var omitted = Draw(platformLayout, platformSnapshot, low, FilesystemViewMode.TreeV);
        // Once wholly before the near plane, the platform must produce no request and zero
        // coverage.
        Check(omitted.Requested.Length == 0 && platformLayout.Status.Coverage == 0, "TreeV: a platform wholly before the near plane gives no discovery or coverage");
    }


    /// <summary>
    /// Compares only the keys present in `before`. Extra keys in `after` are allowed, but a missing
    /// key or a changed minimum or maximum fails.
    /// </summary>
    private static bool SameBounds(Dictionary<string, SceneItem> before, Dictionary<string, SceneItem> after) =>
        before.All(pair => after.TryGetValue(pair.Key, out var item) && item.Minimum == pair.Value.Minimum && item.Maximum == pair.Value.Maximum);
    /// <summary>
    /// The rectangle test compares X and Z extents inclusively. The circle test treats the X extent
    /// as the diameter and allows a 0.0001 tolerance.
    /// </summary>
    private static bool Contains(SceneItem parent, SceneItem child, bool circle) {
        if (!circle) return child.Minimum.X >= parent.Minimum.X && child.Minimum.Z >= parent.Minimum.Z && child.Maximum.X <= parent.Maximum.X && child.Maximum.Z <= parent.Maximum.Z;
        var radius = (parent.Maximum.X - parent.Minimum.X) / 2;
        var childRadius = (child.Maximum.X - child.Minimum.X) / 2;
        return Vector2.Distance(Center(parent), Center(child)) + childRadius <= radius + .0001f;
    }
    /// <summary>
    /// Compares every pair once. Circles overlap when the center distance is less than the sum of
    /// the radii. Rectangles use strict inequalities, so shared edges count as non-overlapping.
    /// </summary>
    private static bool NonOverlapping(SceneItem[] items, bool circles) {
        for (var index = 0; index < items.Length; index++) for (var other = index + 1; other < items.Length; other++) {
            if (circles) {
                var distance = Vector2.Distance(Center(items[index]), Center(items[other]));
                var minimum = ((items[index].Maximum.X - items[index].Minimum.X) + (items[other].Maximum.X - items[other].Minimum.X)) / 2;
                if (distance + .0001f < minimum) return false;
            } else if (items[index].Minimum.X < items[other].Maximum.X && items[index].Maximum.X > items[other].Minimum.X &&
                items[index].Minimum.Z < items[other].Maximum.Z && items[index].Maximum.Z > items[other].Minimum.Z) return false;
        }
        return true;
    }
    /// <summary>
    /// The X/Z center of the region's footprint; Y is ignored.
    /// </summary>
    private static Vector2 Center(SceneItem item) => new((item.Minimum.X + item.Maximum.X) / 2, (item.Minimum.Z + item.Maximum.Z) / 2);
    /// <summary>
    /// Files get 100 bytes, a file count of 1 and a total of 100; folders get zeros. The final
    /// argument repeats the directory flag.
    /// </summary>
    private static DiskEntry Entry(long id, string path, string parent, bool directory) => new(id, path, parent, Paths.Name(path), directory, directory ? 0 : 100, null, directory ? 0 : 1, directory ? 0 : 100, null, directory);
    /// <summary>
    /// Each call uses fresh output collections. The placements dictionary ignores case, so path
    /// lookups in the checks are case-insensitive. The viewport defaults to 800×600.
    /// </summary>
    private static (List<GpuInstance> Instances, List<SceneItem> Scene, List<SceneLine> Lines, Dictionary<string, SceneItem> Placements, string[] Requested) Draw(
        ExplorationLayout layout, DiskSnapshot disk, CameraState camera, FilesystemViewMode mode,
        int width = 800, int height = 600, string? selectedKey = null) {
        var instances = new List<GpuInstance>(); var scene = new List<SceneItem>(); var lines = new List<SceneLine>();
        var placements = new Dictionary<string, SceneItem>(StringComparer.OrdinalIgnoreCase);
        var requested = layout.Append(disk, camera, width, height, selectedKey, instances, scene, lines, placements, mode);
        return (instances, scene, lines, placements, requested);
    }
}
