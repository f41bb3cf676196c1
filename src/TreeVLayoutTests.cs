/*
 * Runs a self-checking test sequence for the TreeV exploration layout. It builds a small fixture
 * disk hierarchy and draws it many times through one shared ExplorationLayout, varying the
 * snapshot, camera and viewport width, and then asserts geometry, drawing caps, discovery demand
 * and status. Each draw goes through Draw, which fills fresh lists and a path-keyed region map, so
 * checks compare regions between draws by path. The same layout instance keeps state such as
 * FocusFrame, PlacementCount and Status across draws, so the order of the draws matters, and Clear
 * is checked at the end. Later stages build a SceneSnapshot from the first drawing to test
 * picking, activity projection and display filtering.
 */
using System.Numerics;

namespace BrariVo;

public static class TreeVLayoutTests
{
    /// <summary>
    /// Bundles everything one Append call produced: GPU instances, scene items, connector lines and
    /// their endpoint bindings, the region map keyed by path, and the folder paths the layout asked
    /// to have loaded.
    /// </summary>
    private sealed record Drawing(
        List<GpuInstance> Instances,
        List<SceneItem> Items,
        List<SceneLine> Lines,
        List<SceneLineBinding> Bindings,
        Dictionary<string, SceneItem> Regions,
        string[] Demand);

    /// <summary>
    /// Every assertion goes through the local Check, so the first failing invariant aborts the run
    /// with its description.
    /// </summary>
    public static void Run()
    {
        var checks = 0;
        // The fixture root is a directory with an empty parent; eight folders (ids 2 to 9) form
        // the first ring under it.
        var root = Entry(1, @"C:\TreeVFixture", "", true);
        var folders = Enumerable.Range(2, 8).Select(id => Entry(id, $@"C:\TreeVFixture\folder{id}", @"C:\TreeVFixture", true)).ToArray();
        // One level deeper under folders[0], this folder puts a second ring in play; focusFile
        // sits directly on folders[0], and zero and huge sit on the root to span the extremes of
        // file size.
        var nested = Entry(20, folders[0].Path + @"\nested", folders[0].Path, true);
        var focusFile = Entry(21, folders[0].Path + @"\focus.bin", folders[0].Path, false, 1023);
        var zero = Entry(22, @"C:\TreeVFixture\zero.bin", @"C:\TreeVFixture", false, 0);
        var huge = Entry(23, @"C:\TreeVFixture\huge.bin", @"C:\TreeVFixture", false, long.MaxValue);
        var entries = new[] { root }.Concat(folders).Concat([nested, focusFile, zero, huge]).ToArray();
        // Every directory starts as Loaded, so the layout should not ask to discover anything in
        // the baseline drawing.
        var states = entries.Where(e => e.IsDirectory)
            .Select(e => new ExplorationFolder(e.Path, ExplorationLoadState.Loaded)).ToArray();
        var snapshot = Snapshot(@"C:\TreeVFixture", entries, states);
        // An elevation of half pi looks straight down, so world X and Z map onto the screen plane.
        var camera = new CameraState { Scale = 800, Azimuth = 0, Elevation = MathF.PI / 2 };
        // Invariant: no loaded entries still provides discoverable root geometry and
        // an explicit unknown state rather than implying that "freedom" is empty.
        var layout = new ExplorationLayout();
        // The root-only snapshot has no exploration states, so the root itself must be the single
        // demanded path and be labelled unexplored.
        var unloaded = Draw(layout, Snapshot(@"C:\TreeVFixture", new[] { root }), camera, 1600);
        Check(unloaded.Demand.SequenceEqual(new[] { @"C:\TreeVFixture" })
              && unloaded.Items.Single().Label.EndsWith("unexplored"),
              "unknown root remains discoverable and explicit");
        Check(layout.FocusFrame?.Minimum.X <= -180 && layout.FocusFrame?.Maximum.X >= 180,
              "initial framing reserves the first ring before its metadata arrives");
        // From here the same layout is redrawn with the full fixture; later comparisons against
        // first depend on this drawing.
        var first = Draw(layout, snapshot, camera, 1600);
        Check(FilesystemViews.IsExploration(FilesystemViewMode.TreeV),
              "TreeV appends persisted value four and uses exploration collection");
        Check(Center(first.Regions[root.Path]) == Vector2.Zero
              && Width(first.Regions[root.Path]) == 100,
              "focused folder is a readable central platform");
        // Centres are measured in the X/Z plane, so ring radius is the length of the centre
        // vector: 140 for depth one and 280 for depth two.
        Check(folders.All(e => Math.Abs(Center(first.Regions[e.Path]).Length() - 140f) < 0.001f)
              && Math.Abs(Center(first.Regions[nested.Path]).Length() - 280f) < 0.001f,
              "folder depth selects concentric rings");
        Check(NonOverlapping(first.Regions.Values.Where(i => i.IsDirectory).ToArray()),
              "folder platforms do not overlap across rings or sectors");
        Check(folders.All(e => Width(first.Regions[e.Path]) <= 60.001f
                               && Width(first.Regions[e.Path]) > 0)
              && Width(first.Regions[nested.Path]) <= Width(first.Regions[folders[0].Path]) + 0.001f,
              "platform widths fit sectors and never exceed their parent's width");
        Check(new[] { focusFile, zero, huge }.All(e =>
                  Contains(first.Regions[e.Parent], first.Regions[e.Path])),
              "files stay on their own folder platforms");
        // The parent's label anchor lies at a smaller Z than each file cell's minimum Z, which
        // keeps the header strip free of files.
        Check(new[] { focusFile, zero, huge }.All(e =>
                  first.Regions[e.Parent].LabelAnchor!.Value.Z
                  < first.Regions[e.Path].Minimum.Z),
              "platform headers reserve space ahead of file cells");
        // zero and huge share one footprint width, so only their Maximum.Y can tell the sizes
        // apart.
        Check(Math.Abs(Width(first.Regions[zero.Path]) - Width(first.Regions[huge.Path])) < 0.001f
              && first.Regions[huge.Path].Maximum.Y > first.Regions[zero.Path].Maximum.Y,
              "equal file footprints encode size through height");
        // Zero bytes must still give a positive height, and long.MaxValue must give a finite
        // height below 40, which rules out a linear scale.
        Check(Height(first.Regions[zero.Path]) > 0 && float.IsFinite(Height(first.Regions[huge.Path]))
              && Height(first.Regions[huge.Path]) < 40,
              "zero bytes stays visible and maximum file size has a finite logarithmic column");
        Check(first.Regions[folders[0].Path].ContentTop >= first.Regions[focusFile.Path].Maximum.Y,
              "process anchors clear immediate files on their platform");
        Check(layout.FocusFrame is { Minimum.X: <= -180, Maximum.X: >= 180 }
              && layout.FocusFrame.Value.Maximum.Y >= first.Regions[huge.Path].Maximum.Y
              && Width(first.Regions[root.Path]) == 100,
              "framing includes first-ring space and column heights without inflating picking bounds");
        // Item and instance counts must match one to one, and both stay within the 512 drawing
        // cap.
        Check(first.Items.Count == first.Instances.Count && first.Items.Count <= 512
              && first.Items.All(i => !i.IsProcess && !i.IsNetwork
                                      && i.RegionShape == SceneRegionShape.Rectangle),
              "platforms and columns preserve filesystem semantics and render alignment");
        Check(first.Lines.Count > 0 && first.Bindings.Count == first.Lines.Count
              && first.Lines.All(l => l.Activity == Vector4.Zero),
              "hierarchy links have endpoint identities and no transfer or activity values");
        var visible = first.Items.Select(i => i.Key).ToHashSet();
        // Bindings are grouped by parent and child key; each pair may use up to ten segments, and
        // both endpoints must belong to drawn items.
        Check(first.Bindings.All(b => visible.Contains(b.AKey) && visible.Contains(b.BKey))
              && first.Bindings.GroupBy(b => (b.AKey, b.BKey)).All(g => g.Count() <= 10),
              "only visible platform pairs receive at most ten connector segments");
        // For each parent-child pair, bindings are sorted by Index, which also indexes into Lines,
        // to rebuild the connector path in order.
        foreach (var edge in first.Bindings.GroupBy(b => (b.AKey, b.BKey)))
        {
            var ui = first.Items.Single(i => i.Key == edge.Key.Item1);
            var up = first.Items.Single(i => i.Key == edge.Key.Item2);
            var links = edge.OrderBy(b => b.Index).Select(b => first.Lines[b.Index]).ToArray();
            // The first segment must start on the parent's footprint and the last must end on the
            // child's, both within the 0.01 tolerance of ContainsPoint.
            Check(ui.IsDirectory && up.IsDirectory && Paths.Parent(up.Path) == ui.Path
                  && ContainsPoint(ui, links[0].A) && ContainsPoint(up, links[^1].B),
                  "links meet their actual parent and child platform boundaries");
            // Consecutive segments must meet end to start within 0.001, so radial and arc pieces
            // join with no gaps.
            Check(links.All(l => Finite(l.A) && Finite(l.B))
                  && links.Zip(links.Skip(1)).All(pair =>
                         Vector3.Distance(pair.First.B, pair.Second.A) < 0.001f),
                  "radial and arc segments form finite continuous paths");
        }

        // Reversing entry order and rewriting every byte, total and file count must leave all X/Z
        // footprints exactly equal to the first drawing.
        var changed = Draw(layout, snapshot with
        {
            Entries = entries.Reverse().Select(e => e with
            {
                Bytes = e.IsDirectory ? 99999 : 1048575,
                TotalBytes = 99999,
                Files = 9999
            }).ToArray()
        }, camera, 1600);
        Check(first.Regions.All(pair =>
        {
            var geometry = Horizontal(pair.Value);
            var other = Horizontal(changed.Regions[pair.Key]);
            return geometry == other;
        }), "size, totals and source order cannot move horizontal geometry");
        // 1023 and 1048575 bytes are 2^10 and 2^20 once one is added, ten doublings apart, so a
        // rise of exactly 5 expects half a unit of height per doubling.
        Check((Math.Abs(Height(changed.Regions[focusFile.Path])
                - Height(first.Regions[focusFile.Path]) - 5f) < 0.001f),
              "fresh bytes update cached columns using one fixed log2 scale");
        Check(folders.All(e => first.Regions[e.Path].Minimum == changed.Regions[e.Path].Minimum
                               && first.Regions[e.Path].Maximum == changed.Regions[e.Path].Maximum),
              "live file heights leave directory platforms unchanged");

        // This uses the same snapshot with a zoomed, rotated and panned camera, and every region's
        // bounds must match the first drawing.
        var panned = Draw(layout, snapshot, new CameraState
        {
            Scale = 200, Target = new Vector3(45, 0, 90), Azimuth = 1.1f, Elevation = .5f
        }, 1600);
        Check(first.Regions.All(pair => pair.Value.Minimum == panned.Regions[pair.Key].Minimum
                                        && pair.Value.Maximum == panned.Regions[pair.Key].Maximum),
              "camera movement changes visible detail without changing prepared geometry");
        // Invariant: detail is culled, geometry is not - the whole hierarchy is
        // prepared once and panning only changes what is drawn, so the picture
        // can never diverge from HitTest when items move between frames.
        var panned2 = Draw(layout, snapshot, new CameraState
        {
            Scale = 200, Target = new Vector3(-900, 0, 700), Azimuth = 1.1f, Elevation = .5f
        }, 1600);
        // A second pan to a distant target must give the identical item set and line count, and
        // the root must stay drawn.
        Check(panned2.Items.Select(i => i.Key).ToHashSet()
                  .SetEquals(panned.Items.Select(i => i.Key))
              && panned2.Lines.Count == panned.Lines.Count
              && panned2.Items.Any(i => i.Path == @"C:\TreeVFixture"),
              "panning never changes what is drawn: platforms and links off screen stay, " +
              "like the disk map");

        // A maximal file under nested tests how tall columns affect ContentTop on the nested
        // platform and on its parent platform.
        var orphan = Entry(24, nested.Path + @"\tall.bin", nested.Path, false, long.MaxValue);
        var tall = Draw(layout, snapshot with { Entries = [.. entries, orphan] }, camera, 1600);
        // A process anchors one active path: it clears a discovered file on the
        // process' own platform, while a remote child below changes its column
        // height but must not inflate unrelated cylinders on that platform.
        Check(tall.Regions[nested.Path].ContentTop >= tall.Regions[orphan.Path].Maximum.Y
              && tall.Regions[folders[0].Path].ContentTop
                  == first.Regions[folders[0].Path].ContentTop,
              "process anchors clear files on their own platform without inheriting a remote child's column height");
        // Adding a subfolder under nested must not move any footprint from the first drawing,
        // including the off-screen ancestors.
        var extraFolder = Entry(25, nested.Path + @"\new", nested.Path, true);
        var expanded = Draw(layout, snapshot with { Entries = [.. entries, extraFolder] }, camera, 1600);
        // Invariant: the ancestor scaffolding of a *visible* folder keeps its place.
        // Discovering entries anywhere in the hierarchy legitimately reflows the
        // sectors around them, but the first ring above `nested` - even off screen
        // to the left - is an ancestor of a drawn item, and ancestors are drawn.
        // Geometry may only be discarded for folders that must not be drawn at all
        // (below, where a feed incomplete at both ends may also hide an ancestor).
        Check(first.Regions.All(pair =>
        {
            var geometry = Horizontal(pair.Value);
            var other = Horizontal(expanded.Regions[pair.Key]);
            return geometry == other;
        }), "discovering below existing children preserves their ancestors and siblings");
        // Dropping the folders[0] entry must also remove geometry for nested and focusFile, which
        // hang below it.
        var cleared = Draw(layout, snapshot with
        {
            Entries = entries.Where(e => e.Id != folders[0].Id).ToArray()
        }, camera, 1600);
        Check(!cleared.Regions.ContainsKey(nested.Path)
              && !cleared.Regions.ContainsKey(focusFile.Path),
              "orphan descendants lose geometry when their parent disappears");

        // nested loses its exploration state and the camera zooms onto its centre, so nested
        // should be the only folder demanded.
        var outlying = Draw(layout, snapshot with
        {
            Exploration = [.. states.Where(s => s.Path != nested.Path)]
        }, new CameraState
        {
            Scale = 70,
            Target = new Vector3(Center(first.Regions[nested.Path]).X, 0, Center(first.Regions[nested.Path]).Y),
            Azimuth = 0,
            Elevation = MathF.PI / 2
        }, 1600);
        Check(outlying.Items.Any(i => i.Path == nested.Path)
              && outlying.Demand.SequenceEqual([nested.Path]),
              "visible outlying platforms discover contents; offscreen folders ask for nothing");
        Check(outlying.Items.Any(i => i.Path == @"C:\TreeVFixture")
              && outlying.Items.Any(i => i.Path == folders[0].Path)
              && outlying.Bindings.Any(b =>
                  b.AKey == first.Regions[folders[0].Path].Key
                  && b.BKey == first.Regions[nested.Path].Key)
              && outlying.Bindings.All(b => outlying.Items.Any(i => i.Key == b.AKey)
                                            && outlying.Items.Any(i => i.Key == b.BKey)),
              "the way back stays drawn: offscreen ancestors and their links reach the visible platform");

        // At scale 100000 the whole hierarchy must collapse into one summary item and request
        // nothing.
        var distant = Draw(layout, snapshot, new CameraState
        { Scale = 100_000, Azimuth = 0, Elevation = MathF.PI / 2 }, 1600);
        Check(distant.Items.Count == 1 && distant.Items[0].Label.Contains("in summary")
              && distant.Demand.Length == 0, "distant detail collapses into an explicit folder summary");

        // folders[0] is Loading, folders[1] is Partial, and the remaining six are Unavailable;
        // none of these states may produce demand.
        var lifecycleSnapshot = snapshot with
        {
            Exploration =
            [
                new ExplorationFolder(root.Path, ExplorationLoadState.Loaded),
                .. folders.Select((e, i) => new ExplorationFolder(e.Path,
                    i == 0 ? ExplorationLoadState.Loading
                    : i == 1 ? ExplorationLoadState.Partial
                    : ExplorationLoadState.Unavailable)),
                new ExplorationFolder(nested.Path, ExplorationLoadState.Loaded)
            ]
        };
        var state = Draw(layout, lifecycleSnapshot, camera, 1600);
        Check(state.Demand.Length == 0
              && state.Items.Any(i => i.Label.EndsWith("loading"))
              && state.Items.Any(i => i.Label.EndsWith("partial"))
              && state.Items.Any(i => i.Label.EndsWith("unavailable")),
              "loading, partial and inaccessible folders remain explicit and do not retry each frame");

        // Invariant: focus rebases the hierarchy - the focused folder becomes the
        // innermost, or sole, platform and places at the centre.
        var deep = Draw(layout, snapshot with { Focus = nested.Path }, camera, 1600);
        // Focusing nested leaves it as the only region, since it has no entries of its own,
        // centred at the origin with the same width of 100 as the root had.
        Check(deep.Regions.Count == 1 && Center(deep.Regions[nested.Path]) == Vector2.Zero
              && Width(deep.Regions[nested.Path]) == 100
              && deep.Items.Single().Label.EndsWith("empty"),
              "deep focus rebases an empty folder without changing its identity");
        Check(deep.Items.Single().Key == first.Regions[nested.Path].Key,
              "focus retains the root-qualified identity");
        // A viewport width of zero is treated as hidden and must produce no items.
        Check(Draw(layout, snapshot, camera, 0).Items.Count == 0,
              "hidden viewport emits no items or requests");

        // The known-order cap is also a drawing cap. Extremely many visible
        // leaves keep their geometry/picking identity while raster items and
        // connector segments remain bounded.
        var dense = new List<DiskEntry> { root };
        for (var folder = 0; folder < 40; folder++)
        {
            // Each folder's id steps by 201, so its 200 files take ids parent+1 to parent+200 and
            // never collide with the next folder.
            var parent = Entry(100 + folder * 201, $@"C:\TreeVFixture\dense{folder}", @"C:\TreeVFixture", true);
            dense.Add(parent);
            for (var file = 0; file < 200; file++)
                dense.Add(Entry(parent.Id + file + 1, $"{parent.Path}\\file{file}", parent.Path, false));
        }
        // 40 folders of 200 files plus the root gives 8041 entries, all placed under the cap yet
        // drawn as at most 512 items.
        var denseSnapshot = Snapshot(@"C:\TreeVFixture", dense.ToArray());
        var denseCamera = new CameraState { Scale = 400, Azimuth = 0, Elevation = MathF.PI / 2 };
        var prepared = Draw(layout, denseSnapshot, denseCamera, 1600);
        Check(prepared.Regions.Count == dense.Count && prepared.Items.Count <= 512
              && prepared.Demand.Length <= 4,
              "large known hierarchy retains anchors with bounded drawing and discovery");
        var chosen = dense.First(e => !e.IsDirectory);
        // Selecting one file by its disk identity must keep that file, its parent and the root
        // among the drawn items, despite the density.
        var focusedFile = Draw(layout, denseSnapshot, denseCamera, 1600,
            EntityIdentity.Disk(@"C:\TreeVFixture", false, chosen.Id)!.Value);
        Check(focusedFile.Items.Any(i => i.Path == chosen.Path)
              && focusedFile.Items.Any(i => i.Path == chosen.Parent)
              && focusedFile.Items.Any(i => i.Path == @"C:\TreeVFixture"),
              "selected file and visible ancestors survive ordinary detail suppression");
        // 300 extra folders push the count to 8341, past the 8192 cap; placement stops at exactly
        // 8192 and Status reports the limit.
        var capped = Draw(layout, denseSnapshot with
        {
            Entries = [.. dense,
                .. Enumerable.Range(0, 300).Select(i => Entry(20_000 + i, $@"C:\TreeVFixture\extra{i}", @"C:\TreeVFixture", true))]
        }, denseCamera, 1600);
        Check(layout.PlacementCount == 8_192 && capped.Regions.Count == 8_192
              && capped.Items.Count <= 512 && capped.Demand.Length == 0
              && layout.Status.Message.StartsWith("Entry limit"),
              "known-entry cap stops further discovery with an explicit status");

        // Interaction/activity/investigation all use the platform's actual
        // cylindrical column, not its larger horizontal address region.
        var scene = Scene(first, @"C:\TreeVFixture");
        var viewport = new Vector2(1600, 1000);
        var column = first.Regions[focusFile.Path];

        // Projects a world point through the camera's view-projection, divides by W, and maps the
        // result to pixel coordinates with Y flipped for a top-left origin, then picks at that
        // pixel.
        SceneItem? PickWorld(SceneItem target, Vector3 world)
        {
            var clip = Vector4.Transform(new Vector4(world, 1), camera.ViewProjection(viewport.X / viewport.Y));
            return SceneBuilder.Pick(scene, camera, new Vector2(
                (clip.X / clip.W + 1) * viewport.X / 2,
                (1 - clip.Y / clip.W) * viewport.Y / 2), viewport);
        }

        // The pick aims at the middle of the column's footprint at its top height, Maximum.Y.
        var columnTop = (column.Minimum + column.Maximum) / 2;
        var picked = PickWorld(column, new Vector3(
            columnTop.X, column.Maximum.Y, columnTop.Z));
        Check(picked?.Key == column.Key,
              "column picking uses its actual top surface");
        var header = first.Regions[@"C:\TreeVFixture"];
        // The header's label anchor lies outside the file cells, so picking it must return the
        // platform rather than a file.
        var pickedHeader = PickWorld(header, header.LabelAnchor!.Value);
        Check(pickedHeader?.Key == header.Key,
              "reserved platform header remains pickable independently of its files");
        // A single Modified activity on focusFile at a fixed UTC time gives the projector one file
        // to highlight.
        var start = new DateTime(2026, 10, 18, 12, 0, 0, DateTimeKind.Utc);
        var snapshotAtTime = snapshot with
        {
            Activities = [new WorldActivity(1, ActivityKind.Modified, focusFile.Path, null, start, start,
                "filesystem", "test")]
        };
        var projected = new ActivitySceneProjector().Project(
            scene, snapshotAtTime, first.Regions, start, start.AddSeconds(-10));
        var activity = projected.ActivityObservations;
        // The highlight for the column must keep the column's own bounds exactly, not those of the
        // platform it stands on.
        Check(activity.Any(a => a.Entity.Value == column.Key
                                && a.Minimum == column.Minimum && a.Maximum == column.Maximum)
              && activity.All(a => a.RegionShape == SceneRegionShape.Rectangle),
              "file highlights retain actual column bounds and rectangular surfaces");

        // Hide mode with the text "focus.bin" should leave only the matching column plus the root
        // and folders[0] platforms above it.
        var filter = InvestigationSnapshot.Empty with
        {
            Request = new InvestigationRequest
            {
                Query = new FilterQuery { Text = "focus.bin", DisplayMode = FilterDisplayMode.Hide }
            }
        };
        var visibleTree = SceneDisplayFilter.Apply(projected, filter, snapshot, start.AddSeconds(-10));
        var visibleKeys = visibleTree.Items.Select(i => i.Key).ToHashSet();
        // Only the root to folders[0] link may survive, since it is the only link between two kept
        // platforms.
        Check(visibleKeys.SetEquals([first.Regions[@"C:\TreeVFixture"].Key,
                  first.Regions[folders[0].Path].Key, column.Key])
              && visibleTree.Lines.Length > 0
              && visibleTree.LineBindings.All(b => b.AKey == first.Regions[@"C:\TreeVFixture"].Key
                                                   && b.BKey == first.Regions[folders[0].Path].Key),
              "hide filtering keeps only matching files, ancestor platforms and their shared links");

        // The follow lens names the column as the followed file and the root and folders[0] keys
        // as its platforms, and is expected to keep the same items as the hide filter.
        var follow = InvestigationSnapshot.Empty with
        {
            FollowFiles = new FollowFileLens(FollowFileMode.Written, "fixture", [],
                new HashSet<string> { column.Key }, new HashSet<string>
                {
                    first.Regions[@"C:\TreeVFixture"].Key,
                    first.Regions[folders[0].Path].Key,
                }, new HashSet<string>(StringComparer.Ordinal) { "process:fixture" }, false, 0, 0)
        };
        var followed = SceneDisplayFilter.Apply(scene, follow, snapshot, start.AddSeconds(-10));
        // Followed lines must keep zero Activity, so following files adds no transfer meaning to
        // hierarchy links.
        Check(followed.Items.Select(i => i.Key).ToHashSet().SetEquals(visibleTree.Items.Select(i => i.Key))
              && followed.LineBindings.All(b => followed.Items.Any(i => i.Key == b.AKey)
                                               && followed.Items.Any(i => i.Key == b.BKey))
              && followed.Lines.All(l => l.Activity == Vector4.Zero),
              "file following hides unrelated platforms and links without inventing I/O meaning");

        // Clear must reset both the placement count and the framing that the earlier draws built
        // up.
        layout.Clear();
        Check(layout.PlacementCount == 0 && layout.FocusFrame == null,
              "Clear releases geometry and prepared framing");

        Console.WriteLine($"PASS {checks} TreeV layout checks.");
        // The precision tests run only after every layout check above has passed.
        TreeVPrecisionTests.Run();

        // Throws on the first false value, prefixing the detail; otherwise it counts the pass for
        // the summary line.
        void Check(bool value, string detail)
        {
            if (!value) throw new InvalidOperationException("TreeV layout: " + detail);
            checks++;
        }
    }

    /// <summary>
    /// Calls Append with a fixed viewport height of 1000 and returns its demand array along with
    /// everything it filled in.
    /// </summary>
    private static Drawing Draw(ExplorationLayout layout, DiskSnapshot disk, CameraState camera,
        int width = 1600, string? selectedKey = null)
    {
        var instances = new List<GpuInstance>();
        var items = new List<SceneItem>();
        var lines = new List<SceneLine>();
        var bindings = new List<SceneLineBinding>();
        // Region lookups ignore case, so path keys differing only in letter case resolve to the
        // same region.
        var regions = new Dictionary<string, SceneItem>(StringComparer.OrdinalIgnoreCase);
        var demand = layout.Append(disk, camera, width, 1000, selectedKey, instances, items, lines,
            regions, FilesystemViewMode.TreeV, bindings);
        return new Drawing(instances, items, lines, bindings, regions, demand);
    }

    /// <summary>
    /// Wraps one drawing into a SceneSnapshot in TreeV mode, using the root as both of its path
    /// arguments and the region count as its count argument.
    /// </summary>
    private static SceneSnapshot Scene(Drawing draw, string root) =>
        new(1, [.. draw.Instances], [.. draw.Lines], [.. draw.Items], root, root,
            draw.Regions.Count, 0, null, null, null, null, null, null, 1f, .08f, null,
            [.. draw.Bindings], FilesystemViewMode.TreeV);

    /// <summary>
    /// Directories get zero bytes and zero files and are marked unscanned, while files count as one
    /// file of the given size, 100 bytes by default.
    /// </summary>
    private static DiskEntry Entry(long id, string path, string parent, bool directory,
        long bytes = 100) => new(id, path, parent, Paths.Name(path),
            directory, directory ? 0 : bytes, null, directory ? 0 : 1,
            directory ? 0 : bytes, IsUnscanned: directory);

    /// <summary>
    /// Wraps entries in a snapshot whose status reports Exploring with the entry count; the
    /// optional states become the exploration states.
    /// </summary>
    private static DiskSnapshot Snapshot(string root, DiskEntry[] entries,
        ExplorationFolder[]? states = null) =>
        new(1, root, root, entries, [],
            new DiskStatus("Exploring", root, entries.Length, 0, 0, 0, 0, true, null, 0), states);

    /// <summary>
    /// Y is height, so a footprint's centre lies in the X/Z plane.
    /// </summary>
    private static Vector2 Center(SceneItem i) =>
        new((i.Minimum.X + i.Maximum.X) / 2, (i.Minimum.Z + i.Maximum.Z) / 2);

    private static float Width(SceneItem i) => i.Maximum.X - i.Minimum.X;
    private static float Height(SceneItem i) => i.Maximum.Y - i.Minimum.Y;
    /// <summary>
    /// Returns the footprint corners as a tuple, so comparisons are exact with no tolerance.
    /// </summary>
    private static (float, float, float, float) Horizontal(SceneItem i) =>
        (i.Minimum.X, i.Minimum.Z, i.Maximum.X, i.Maximum.Z);
    private static bool Finite(Vector3 v) =>
        float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    private static bool Contains(SceneItem outer, SceneItem inner) =>
        inner.Minimum.X >= outer.Minimum.X && inner.Minimum.Z >= outer.Minimum.Z
        && inner.Maximum.X <= outer.Maximum.X && inner.Maximum.Z <= outer.Maximum.Z;
    /// <summary>
    /// Tests the point against the footprint only, ignoring Y, with 0.01 of slack on each side.
    /// </summary>
    private static bool ContainsPoint(SceneItem item, Vector3 point) =>
        point.X >= item.Minimum.X - .01f && point.X <= item.Maximum.X + .01f
        && point.Z >= item.Minimum.Z - .01f && point.Z <= item.Maximum.Z + .01f;
    /// <summary>
    /// Compares every pair of footprints with strict inequalities, so platforms whose edges just
    /// touch still count as not overlapping.
    /// </summary>
    private static bool NonOverlapping(SceneItem[] items)
    {
        for (var i = 0; i < items.Length; i++)
            for (var j = i + 1; j < items.Length; j++)
                if (items[i].Minimum.X < items[j].Maximum.X && items[i].Maximum.X > items[j].Minimum.X
                    && items[i].Minimum.Z < items[j].Maximum.Z && items[i].Maximum.Z > items[j].Minimum.Z)
                    return false;
        return true;
    }
}
