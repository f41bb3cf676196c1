/*
 * Exercises the panel-layout model without opening a window. Each check evaluates a condition and
 * throws InvalidOperationException naming the first one that fails, so a run either finishes with
 * a printed count or stops at the broken rule. Run drives everything: it starts with the preset
 * and saved-map checks, then covers the canvas, the tab bar, template arrangement, docking,
 * repair, settings migration, tab contexts and join planning. Settings checks write settings.json
 * into a fresh folder under the given runtime path, and finally blocks delete that folder. Helpers
 * build stored tabs and fixed split shapes, and compare rectangles with a one-unit tolerance.
 */
using System.Numerics;

namespace BrariVo;

/// <summary>Build-and-run verification for panel layouts: docking, repair,
/// arrangement, copy and migration, without a window.</summary>
public static partial class WorkspaceLayoutTests
{
    /// <summary>
    /// Runs every check in order against the runtime folder. Both this method and
    /// PresetAndMapChecks throw on the first failed condition, so each later check assumes every
    /// earlier one passed. Each keeps its own counter and prints its PASS line only on reaching its
    /// end.
    /// </summary>
    public static void Run(string runtime)
    {
        // The preset and saved-map checks run first, with their own counter and their own
        // temporary folder, so their count is printed separately before any check below runs.
        PresetAndMapChecks(runtime);
        int checks = 0;
        // The local check used here, and handed to helpers as an Action<bool, string>. A false
        // condition throws with the name prefixed; a true one only adds to the count printed in
        // the final PASS line.
        void Check(bool pass, string name)
        {
            if (!pass) throw new InvalidOperationException("Workspace layout: " + name);
            ++checks;
        }

        // Worked bounds: X 200 plus width 600 puts the right edge at 800, so a point at x = 800
        // falls outside, while (201, 81) is just inside the top-left corner.
        var canvas = new CanvasRect(200, 80, 600, 400);
        Check(canvas.Contains(new Vector2(201, 81)) && !canvas.Contains(new Vector2(800, 100)),
            "canvas hit bounds exclude surrounding UI");
        // ToLocal subtracts the rectangle's origin: (250, 100) minus (200, 80) gives (50, 20).
        Check(canvas.ToLocal(new Vector2(250, 100)) == new Vector2(50, 20),
            "canvas input uses content-local coordinates");
        // ClampTo takes the client area's right and bottom edges and keeps the origin: the width
        // becomes 700 − 200 = 500 and the height 450 − 80 = 370.
        Check(canvas.ClampTo(700, 450) == new CanvasRect(200, 80, 500, 370), "canvas clips to client area");
        // The tab-bar sweep reports through this same Check, so its passes add to this method's
        // count.
        TopBarChecks(Check);

        // A Blank tab with one Performance panel is the smallest tab on which the CPU view can be
        // checked through copy, clone and definition export.
        var cpuTab = WorkspaceLayout.CreateTab("Blank");
        var cpu = WorkspaceLayout.Add(cpuTab, PanelKind.Performance, null, DockZone.Right);
        // Both non-zero views are tried, so a round trip that silently reset the view to 0 would
        // be caught; 0 itself is checked below as the normalized value.
        foreach (var view in new[] { 1, 2 })
        {
            cpu.CpuView = view;
            // Copy works on the panel alone, while Clone copies the whole tab and the panel is
            // then looked up again by its id.
            Check(cpu.Copy().CpuView == view && WorkspaceLayout.Clone(cpuTab).Panel(cpu.Id)?.CpuView == view,
                "a copied panel and a cloned workspace keep the CPU view");
            // Export and then Parse is the definition round trip; the Performance panel is found
            // by kind because the parsed tab is a separate object.
            var parsed = WorkspaceDefinition.Parse(WorkspaceDefinition.Export(cpuTab)).Tab;
            Check(parsed.Panels.Single(p => p.Kind == PanelKind.Performance).CpuView == view,
                "the workspace definition round-trips the CPU view");
        }
        // 99 is outside the accepted views, and Normalize must reset it to 0 rather than clamp it
        // to the nearest view.
        cpu.CpuView = 99;
        WorkspaceLayout.Normalize(cpuTab);
        Check(cpu.CpuView == 0, "an out-of-range CPU view normalizes to Overall");

        // The Trace template is created directly here, because the check below asserts it is kept
        // out of Templates and the operation presets.
        var trace = WorkspaceLayout.CreateTab("Trace");
        trace.Context = new TabContext { Spectate = new SpectateTarget(
            SpectateKind.Application, @"C:\apps\writer.exe", "writer") };
        // AutomaticTabName joins the template name and the spectate target's label with " · ",
        // giving "Trace · writer" from the label "writer".
        trace.Name = CompactUi.AutomaticTabName(trace);
        // Leaves enumerates in tree order. For an h split of two v splits, the array reads: left
        // column top, left column bottom, right column top, right column bottom. Single throws if
        // any leaf holds more than one panel.
        var panels = trace.Layout.Leaves().Select(leaf =>
            trace.Panel(leaf.Panels.Single())).ToArray();
        Check(trace.Name == "Trace · writer" && trace.Layout is { Split: "h" } &&
            trace.Layout.A is { Split: "v" } && trace.Layout.B is { Split: "v" } &&
            trace.MapPanel == null && panels is not null && panels.Length == 4 &&
            panels[0] is { Kind: PanelKind.List, ListOf: ListMode.FilesItTouches, FollowTab: true } &&
            panels[1] is { Kind: PanelKind.List, ListOf: ListMode.Connections, FollowTab: true } &&
            panels[2] is { Kind: PanelKind.Details, DetailsOf: DetailsMode.Selection, FollowTab: true } &&
            panels[3] is { Kind: PanelKind.Events } && panels[3].FollowTab,
            "Trace has a file list, connections, selection Details and Log in two columns without a map");
        // Trace must appear neither in the template list nor in any operation preset.
        Check(!WorkspaceLayout.Templates.Contains("Trace") &&
            !CompactUi.OperationPresets.Any(p => p.Template == "Trace"),
            "the Trace template is internal to the operation");
        // Cloning and normalizing show that repair keeps the "Trace" template although it is not a
        // listed template. The unknown template of the damaged tab below, by contrast, becomes
        // "Blank".
        var traced = WorkspaceLayout.Clone(trace);
        WorkspaceLayout.Normalize(traced);
        // The imported tab must get a new id, keep the spectate target and still be recognised by
        // IsTraceTab, while the exported form must carry no "tracing" property.
        var wire = WorkspaceDefinition.Export(trace);
        var imported = WorkspaceDefinition.Parse(wire).Tab;
        Check(traced.Template == "Trace" && WorkspaceLayout.IsTraceTab(imported) &&
            imported.Id != trace.Id &&
            imported.Context?.Spectate == trace.Context.Spectate &&
            !wire.TryGetProperty("tracing", out _),
            "saved and exported Trace layouts preserve the About program and layout without a tracing field");
        // TraceRequest builds the request for the first panel, the Files it touches list. It must
        // carry the spectate target's Identity as its path and use the Last sort in descending
        // order.
        var traceRequest = CompactUi.TraceRequest(trace, panels[0]);
        Check(traceRequest is not null &&
            traceRequest.Sort == TraceFileSort.Last && traceRequest.Descending &&
            traceRequest.Path == trace.Context.Spectate.Identity,
            "the Files it touches list requests the tab's program sorted by newest last activity");

        // Every template is arranged at four sizes, from a small 240×160 up to 3840×2100. The area
        // starts at y = 32, so the bounds checks catch code that assumes a zero origin.
        foreach (var template in WorkspaceLayout.Templates)
        foreach (var areaSize in new[] { new Vector2(960, 580), new Vector2(1600, 900),
            new Vector2(3840, 2100), new Vector2(240, 160) })
        {
            var tab = WorkspaceLayout.CreateTab(template);
            var area = new CanvasRect(0, 32, areaSize.X, areaSize.Y);
            // Arrange returns the panel cells and the seams between them. The arguments 1 and 120
            // are used throughout this file, and 120 is matched by the minimum-size check below.
            var (cells, seams) = WorkspaceLayout.Arrange(tab.Layout, area, 1, 120);
            // Cells and seams are checked together, since a seam drawn over a panel is as wrong as
            // two overlapping panels.
            var rects = cells.Select(l => l.Rect)
                .Concat(seams.Select(s => s.Seam)).ToArray();
            string due = $"{template} {areaSize.X}x{areaSize.Y}";
            // Each side allows 0.01 of float slack, enough for rounded ratios but not for a whole
            // unit.
            Check(rects.All(r => r.X >= area.X - .01f && r.Y >= area.Y - .01f &&
                r.X + r.Width <= area.X + area.Width + .01f &&
                r.Y + r.Height <= area.Y + area.Height + .01f),
                "panels stay inside the work area: " + due);
            // A pairwise check over every cell and seam. Overlap ignores shared edges and slivers
            // up to half a unit, so adjacent rectangles pass.
            for (int i = 0; i < rects.Length; ++i)
            for (int j = i + 1; j < rects.Length; ++j) Check(
                !Overlap(rects[i], rects[j]), "panels and seams never overlap: " + due);
            // Seams fill their gaps, so the panels and seams together cover
            // the area.
            Check(Math.Abs(cells.Sum(l => l.Rect.Width * l.Rect.Height) +
                seams.Sum(s => s.Seam.Width * s.Seam.Height) -
                area.Width * area.Height) < area.Width + area.Height,
                "panels and seams fill the area: " + due);
            // Minimum size is only required from 960 wide and not for Blank: 240×160 cannot fit
            // 120-unit panels, and Blank has nothing to size. Widths must reach 119 and heights
            // Math.Min(120, 100) − 1 = 99, each one below the nominal size to absorb rounding.
            if (areaSize.X >= 960 && template != "Blank") Check(cells.All(
                l => l.Rect.Width >= 119 && l.Rect.Height >= Math.Min(120f, 100) - 1),
                "panels keep a usable minimum size: " + due);
            // Arranging again with the same inputs must return identical rectangles, so Arrange
            // may not depend on earlier calls or on state kept between frames.
            Check(WorkspaceLayout.Arrange(tab.Layout, area, 1, 120).Item1.Select(l => l.Rect)
                .SequenceEqual(cells.Select(l => l.Rect)), "arrangement is stable across frames: " + due);

            // Each template holds at most one map and every panel once
            Check(tab.Panels.Count(p => p.Kind == PanelKind.FolderMap) <= 1 &&
                TreeIds(tab.Layout).OrderBy(x => x).SequenceEqual(
                    tab.Panels.Select(p => p.Id).OrderBy(x => x)),
                "every panel appears exactly once: " + due);
        }

        // StoredActivity returns a fresh Activity tab with five leaves: map, busy-folders
        // timeline, CPU, busy-folders list, and a leaf stacking Log and Details.
        var saved = StoredActivity();
        var map = saved.Panels.Single(p => p.Kind == PanelKind.FolderMap).Id;
        var timeline = saved.Panels.Single(p => p.Kind == PanelKind.Timeline
            && p.TimelineOf == TimelineMode.Folders).Id;
        var hot = saved.Panels.Single(p => p.Kind == PanelKind.List
            && p.ListOf == ListMode.BusyFolders).Id;
        // There are five leaves before docking. A right-edge drop onto the map adds one leaf
        // beside it and empties the list's old leaf, which must collapse so the count returns to
        // five.
        int before = saved.Layout.Leaves().Count();
        WorkspaceLayout.Dock(saved, hot, WorkspaceLayout.LeafOf(saved.Layout, map)!, DockZone.Right);
        var mapLeaf = WorkspaceLayout.LeafOf(saved.Layout, map)!;
        var hotLeaf = WorkspaceLayout.LeafOf(saved.Layout, hot)!;
        Check(!ReferenceEquals(mapLeaf, hotLeaf) &&
            saved.Layout.Leaves().Count() == before,
            "docking on an edge splits the target and collapses the emptied leaf");

        // Arranged at 1600×900 to check geometry: the docked panel must lie right of the map, and
        // their tops must match within half a unit.
        var preview = WorkspaceLayout.Arrange(saved.Layout,
            new CanvasRect(0, 0, 1600, 900), 1, 120).Item1;
        var mapTile = preview.Single(l => l.Leaf == mapLeaf).Rect;
        var hotTile = preview.Single(l => l.Leaf == hotLeaf).Rect;
        Check(hotTile.X > mapTile.X && Math.Abs(hotTile.Y - mapTile.Y) < 0.5f,
            "a right-edge drop places the panel to the right");
        // A center drop on the timeline's leaf appends the panel to that leaf's stack, after the
        // timeline, and makes it the active tab.
        WorkspaceLayout.Dock(saved, hot, WorkspaceLayout.LeafOf(saved.Layout, timeline)!, DockZone.Center);
        var grouped = WorkspaceLayout.LeafOf(saved.Layout, timeline)!;
        Check(grouped.Panels.SequenceEqual(new[] { timeline, hot }) && grouped.ActivePanel == hot,
            "a center drop stacks the panel as the active tab");
        // The same panel is docked on the Top edge of the leaf it already shares. This must split
        // that leaf rather than be treated as a no-op.
        WorkspaceLayout.Dock(saved, hot, grouped, DockZone.Top);
        Check(!ReferenceEquals(WorkspaceLayout.LeafOf(saved.Layout, hot),
            WorkspaceLayout.LeafOf(saved.Layout, timeline)),
            "a tab can be pulled out of its own stack onto an edge");
        // Dropping a panel onto the center of its own leaf must neither duplicate nor remove its
        // id in the tree.
        WorkspaceLayout.Dock(saved, map, WorkspaceLayout.LeafOf(saved.Layout, map)!, DockZone.Center);
        Check(TreeIds(saved.Layout).Count(id => id == map) == 1,
            "dropping a panel on itself changes nothing");
        // Remove must clear the panel from both the tab's panel list and the layout tree; the
        // check after it confirms the two still name the same ids.
        WorkspaceLayout.Remove(saved, hot);
        Check(saved.Panels.All(p => p.Id != hot) && !TreeIds(saved.Layout).Contains(hot),
            "closing a panel removes it from the tree and the tab");
        Check(TreeIds(saved.Layout).OrderBy(x => x).SequenceEqual(
            saved.Panels.Select(p => p.Id).OrderBy(x => x)),
            "panel ids stay consistent after docking and closing");

        // Add with a neighbour id and the Bottom zone creates a new panel in its own leaf below
        // that neighbour.
        var split = WorkspaceLayout.Add(saved, PanelKind.Composition, map, DockZone.Bottom);
        Check(!ReferenceEquals(WorkspaceLayout.LeafOf(saved.Layout, split.Id),
            WorkspaceLayout.LeafOf(saved.Layout, map)), "split down adds a new panel below its neighbour");
        // This tab already holds a FolderMap, so AllowsAnother refuses a second one while still
        // accepting another Activity panel.
        Check(!WorkspaceLayout.AllowsAnother(saved, PanelKind.FolderMap) &&
            WorkspaceLayout.AllowsAnother(saved, PanelKind.Activity),
            "a tab allows one map but several other panels");

        // The first panel of an empty tab fills it, and seams snap
        var empty = WorkspaceLayout.CreateTab("Blank");
        // On a tab with no panels, the zone given to Add does not matter: the new panel becomes
        // the root leaf's only content.
        var first = WorkspaceLayout.Add(empty, PanelKind.Performance, null, DockZone.Right);
        Check(empty.Layout.IsLeaf && empty.Layout.Panels.Single() == first.Id,
            "the first panel fills an empty tab");
        // Read the arguments as a length of 1000 and a reach of 10. Then .505 is 5 from a half and
        // .34 about 6.7 from a third, so both snap; .42 is over 80 from either and stays as given.
        Check(Math.Abs(WorkspaceLayout.SnapRatio(.505f, 1000, 10) - .5f) < 1e-6
            && Math.Abs(WorkspaceLayout.SnapRatio(.34f, 1000, 10) - 1f / 3) < 1e-6
            && Math.Abs(WorkspaceLayout.SnapRatio(.42f, 1000, 10) - .42f) < 1e-6,
            "seams snap to a third, a half and two thirds only when close");
        // The lone panel dropped on the edge of the empty part beside it stays in the tab.
        WorkspaceLayout.SplitLeaf(empty, empty.Layout, "h", .5f, false, null);
        // Splitting with false and null keeps the panel in part A and leaves B empty. Docking that
        // lone panel on B's edge must keep it in the tree rather than drop it when its own part
        // empties.
        WorkspaceLayout.Dock(empty, first.Id, empty.Layout.B, DockZone.Right);
        Check(TreeIds(empty.Layout).SequenceEqual([first.Id]),
            "a lone panel docked on the edge of its empty neighbour stays in the layout");

        // A Process tab is duplicated; every id in the copy must be fresh, so copy and source can
        // be open together without id collisions.
        var process = WorkspaceLayout.CreateTab("Process");
        var copy = WorkspaceLayout.Duplicate(process);
        Check(copy.Id != process.Id && copy.Panels.Select(p => p.Id)
                .Intersect(process.Panels.Select(p => p.Id)).Count() == 0,
            "duplicates get fresh tab and panel ids");
        // In the copy, every panel with an app input must still follow the tab, so the duplicate
        // keeps one shared subject.
        Check(copy.Panels.Where(PanelInputs.HasApp).All(p => p.FollowTab),
            "a duplicated Process tab's panels still follow its subject together");

        // Repair: defaults, duplicate ids, bad reference, depth and count
        var damaged = new WorkspaceTab { Id = "", Name = new string('x', 80),
            Template = "Unknown", Camera = [1, float.NaN, 3],
            Panels = [ new PanelState { Id = "a", Kind = PanelKind.FolderMap },
                new PanelState { Id = "b", Kind = PanelKind.FolderMap },
                new PanelState { Id = "a", Kind = PanelKind.Activity },
                new PanelState { Id = "c", Kind = (PanelKind)99 },
                new PanelState { Id = "d", Kind = PanelKind.Events, Link = "zzz" },
                new PanelState { Id = "e", Kind = PanelKind.Process }],
            Layout = LayoutNode.H(7, LayoutNode.Leaf("a", "a", "ghost"),
                LayoutNode.V(0.5f, LayoutNode.Leaf(), LayoutNode.Leaf("d"))) };
        // The damaged tab mixes faults: an empty id, an 80-character name, an unknown template, a
        // NaN in the camera, a second FolderMap, a repeated id "a", kind 99, a link to a missing
        // panel, a retired Process panel, a ratio of 7, a leaf that repeats "a" and names "ghost",
        // and an empty leaf.
        WorkspaceLayout.Normalize(damaged);
        // Repair drops the whole camera rather than only its NaN entry, so its Length must be 0;
        // the name is cut to at most 48 characters.
        Check(damaged.Id.Length > 0 && damaged.Name.Length <= 48 && damaged.Template == "Blank"
            && damaged.Camera.Length == 0, "repair restores id, name, template and camera");
        // One of the two maps survives, the repeated id "a" is resolved, and kind 99 does not
        // remain, since every kind left must be a defined one.
        Check(damaged.Panels.Count(p => p.Kind == PanelKind.FolderMap) == 1 &&
            damaged.Panels.Select(p => p.Id).Distinct().Count() == damaged.Panels.Count &&
            damaged.Panels.All(p => Enum.IsDefined(p.Kind)),
            "repair keeps one map, unique ids and known kinds");
        // "zzz" names no panel, so the link is cleared to an empty string rather than to null.
        Check(damaged.Panels.Single(p => p.Id == "d").Link.Length == 0,
            "repair drops links to missing panels");
        // The retired Process kind is converted in place, keeping the id "e", into Details of an
        // app.
        var converted = damaged.Panels.Single(p => p.Id == "e");
        Check(converted != null && converted.Kind == PanelKind.Details
            && converted.DetailsOf == DetailsMode.App,
            "a saved Process panel becomes Details of an app");

        // Activity and Lifetimes were Timelines all along, under other names;
        // their folder, span and lifetimes' own app carry over.
        var timelines = WorkspaceLayout.CreateTab("Blank");
        // Old Activity and Lifetimes panels are created directly and appended by hand to the first
        // leaf, as a saved tab would hold them, since templates no longer build these kinds.
        var oldTimeline = WorkspaceLayout.Create(PanelKind.Activity);
        oldTimeline.LongSpan = true; oldTimeline.Scope = PanelScope.Fixed;
        oldTimeline.Folder = @"C:\Work";
        var oldLife = WorkspaceLayout.Create(PanelKind.Lifetimes);
        oldLife.FollowTab = false;
        oldLife.Target = new SpectateTarget(SpectateKind.Application, @"C:\Apps\x.exe", "x");
        // Each panel goes into both Panels and a leaf, so the tab is consistent before Normalize
        // converts it.
        foreach (var p in new[] { oldTimeline, oldLife })
        {
            timelines.Panels.Add(p);
            timelines.Layout.Leaves().First().Panels.Add(p.Id);
        }
        WorkspaceLayout.Normalize(timelines);
        // The converted Lifetimes panel keeps FollowTab false and its own Target, and AppOf must
        // still report that target by its label.
        Check(oldTimeline is { Kind: PanelKind.Timeline, TimelineOf: TimelineMode.Folders, LongSpan: true,
                    Scope: PanelScope.Fixed, Folder: @"C:\Work" }
                && oldLife is { Kind: PanelKind.Timeline, TimelineOf: TimelineMode.Runs,
                    FollowTab: false }
                && PanelInputs.AppOf(timelines, oldLife)?.Label == "x",
            "saved Activity and Lifetimes panels become Timelines of folders and program " +
            "runs, keeping their folder, span and own app");

        // The Files template opens on the user's own profile folder.
        var filesTab = WorkspaceLayout.CreateTab("Files");
        // The list pattern requires exactly one panel. Its folder must equal the current user's
        // profile path as the runtime reports it, so the result depends on the account that runs
        // it.
        Check(filesTab is { Template: "Files" }
            && filesTab.Panels is [{ Kind: PanelKind.Files, Folder: var home }]
            && home == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            && filesTab.Layout is { } filesLeaf && filesLeaf.IsLeaf
            && filesLeaf.Panels.SequenceEqual(new[] { filesTab.Panels[0].Id })
            && WorkspaceLayout.Offered(PanelKind.Files),
            "the Files template has a single Files pane starting in the user's profile folder");

        // Offered decides which kinds the add-panel choices list; retired kinds stay in the enum
        // only so saved tabs can load.
        Check(!WorkspaceLayout.Offered(PanelKind.Activity) && !WorkspaceLayout.Offered(PanelKind.Lifetimes)
            && WorkspaceLayout.Offered(PanelKind.Timeline)
            && WorkspaceLayout.CreateTab("Process").Panels
                .Any(p => p is { Kind: PanelKind.Timeline, TimelineOf: TimelineMode.Runs }),
            "Activity and Lifetimes are no longer offered; templates build Timelines");
        // Process and Inspector stay in the file format only, for saved tabs
        // to load.
        Check(!WorkspaceLayout.Offered(PanelKind.Process) && !WorkspaceLayout.Offered(PanelKind.Inspector)
            && WorkspaceLayout.Offered(PanelKind.Details)
            && WorkspaceLayout.Templates.All(t => WorkspaceLayout.CreateTab(t).Panels
                .All(p => p.Kind is not (PanelKind.Process or PanelKind.Inspector))),
            "Process and Inspector are no longer offered or built; Details is");
        // After all conversions, the damaged tab's tree and panel list must still name the same
        // ids. Both are sorted before comparing, because their orders differ.
        Check(TreeIds(damaged.Layout).OrderBy(x => x).SequenceEqual(
                damaged.Panels.Select(p => p.Id).OrderBy(x => x)),
            "repair puts every surviving panel in the tree exactly once");
        // Every leaf must hold a panel, and a split root must have its ratio between 0.1 and 0.9,
        // so the stored ratio of 7 is clamped.
        Check(damaged.Layout.Leaves().All(l => l.Panels.Count > 0)
            && (damaged.Layout.IsLeaf || (damaged.Layout.Ratio >= .1f && damaged.Layout.Ratio <= .9f)),
            "repair removes empty leaves and clamps ratios");

        // Depth bound: a twenty-deep chain is repaired to at most eight and
        // sixteen panels without losing the tree's consistency
        {
            // Builds a left-deep chain: each pass wraps the tree in a new h split with a fresh
            // leaf on the right, giving twenty levels and twenty-one panels.
            LayoutNode deep = LayoutNode.Leaf("p");
            for (int i = 0; i < 20; ++i) deep = LayoutNode.H(0.5f, deep, LayoutNode.Leaf("q" + i));
            var oldDeep = new WorkspaceTab { Id = "deep", Name = "deep", Layout = deep,
                Panels = Enumerable.Range(0, 20).Select(i => new PanelState
                { Id = "q" + i, Kind = PanelKind.Performance })
                .Append(new PanelState { Id = "p", Kind = PanelKind.Activity }).ToList() };
            // Normalize must cut the depth to at most eight and the panel count to at most
            // sixteen, while keeping every surviving panel in exactly one leaf.
            WorkspaceLayout.Normalize(oldDeep);
            // Depth counts splits along the longest path from the root: a lone leaf is 0, and the
            // chain of twenty h splits built above is 20.
            static int Depth(LayoutNode n) => n.IsLeaf ? 0 : 1 + Math.Max(Depth(n.A), Depth(n.B));
            Check(Depth(oldDeep.Layout) <= 8 && oldDeep.Panels.Count <= 16 &&
                TreeIds(oldDeep.Layout).Count() == oldDeep.Panels.Count,
                "repair bounds depth and panel count without losing tree consistency");
        }

        // A fresh GUID in "N" form keeps runs apart; the finally block deletes the folder
        // recursively even after a failed check.
        var folder = Path.Combine(runtime, "workspace-layout-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // A file holding only a Tool value stands for an older settings file with no windows
            // or tabs.
            File.WriteAllText(Path.Combine(folder, "settings.json"), """{"Tool":4}""");
            var settings = UserSettings.Load(folder);
            var window = settings.Windows.Single();
            // Loading gives no saved workspaces but one window of four default tabs. It opens the
            // third, a Programs tab, which the check ties to the stored tool.
            Check(settings.Workspaces.Count == 0 && window.Workspaces.Count == 4
                && window.ActiveWorkspace == 2 && window.Workspaces[2].Template == "Programs",
                "an older settings file gets default window tabs, opening the one that matches its tool");
            // A rename, AutoName switched off, an out-of-range active index and a dock change the
            // window, so the reload can prove that each survives or is clamped.
            window.Workspaces[0].Name = "Build check"; window.Workspaces[0].AutoName = false;
            window.ActiveWorkspace = 99;
            WorkspaceLayout.Dock(window.Workspaces[0], window.Workspaces[0].Panels[1].Id,
                window.Workspaces[0].Layout.Leaves().First(), DockZone.Left);
            settings.Save(folder);
            var restored = UserSettings.Load(folder).Windows.Single();
            // The active index 99 comes back clamped to the last tab, Count − 1.
            Check(restored.Workspaces[0].Name == "Build check" &&
                !restored.Workspaces[0].AutoName &&
                restored.ActiveWorkspace == restored.Workspaces.Count - 1,
                "tab names, layouts and the clamped active tab persist");
            Check(TreeIds(restored.Workspaces[0].Layout).OrderBy(x => x).SequenceEqual(
                TreeIds(window.Workspaces[0].Layout).OrderBy(x => x)),
                "a docked layout survives a save and load");
            // a copy of the window owns its own tabs
            var snapshot = restored.Copy();
            // Renaming the copy's tab must leave the restored window untouched, so Copy must not
            // share tab objects with the window it copies.
            snapshot.Workspaces[0].Name = "changed";
            Check(restored.Workspaces[0].Name == "Build check",
                "the settings writer's snapshot owns its own tabs");

            // a heat window the menu does not offer recovers in every tab
            File.WriteAllText(Path.Combine(folder, "settings.json"), """{"HeatWindowSeconds":17}""");
            // 17 is not an offered heat window, so every default tab's context falls back to 60.
            Check(UserSettings.Load(folder).Windows.Single().Workspaces
                .All(t => t.Context.HeatWindowSeconds == 60),
                "an unknown heat window recovers to the default in every tab");

            // Version 2 stored the preferences, the search and the map layout
            // for the whole app; each tab is seeded from them.
            File.WriteAllText(Path.Combine(folder, "settings.json"), """{"Version":2,"Metric":1,"ShowProcesses":false,"HeatWindowSeconds":10,"FilesystemView":2,"Investigation":{"Query":{"Text":"build"}}}""");
            // Every load from here on reports Version 30. Tabs reads the workspaces of the single
            // window, so each check assumes Load produced exactly one window.
            var versioned = UserSettings.Load(folder);
            Check(versioned.Version == 30 && Tabs(versioned).Count == 4 &&
                Tabs(versioned).All(t =>
                    t.Context is { Metric: AreaMetric.Files, ShowProcesses: false,
                        HeatWindowSeconds: 10, Query.Text: "build" }),
                "a version-2 file seeds every tab's context from its app-wide choices");
            // MapPanel is null on tabs without a map. OfType filters out those nulls, and only two
            // of the four default tabs have a map.
            var seeded = Tabs(versioned).Select(t => t.MapPanel).OfType<PanelState>().ToArray();
            Check(seeded.Length == 2 && seeded.All(p =>
                    p.View == FilesystemViewMode.NestedCircles),
                "the old app-wide map layout becomes each map panel's layout");
            // The tab query "build" also becomes each map's own filter.
            Check(seeded.All(p => p.Filter?.Text == "build"),
                "version 6: a tab's old search becomes its map's own filter");

            // Changes made to a tab after the upgrade stay through a save
            // and load.
            Tabs(versioned)[1].Context.Metric = AreaMetric.Bytes;
            // Only the second tab is changed. The reload can then show that the first keeps its
            // seeded values, the second keeps its edits, and the legacy fields override neither.
            Tabs(versioned)[1].Context.Query = new FilterQuery();
            Tabs(versioned)[1].MapPanel.View = FilesystemViewMode.DiskMap;
            versioned.Save(folder);
            var upgraded = UserSettings.Load(folder);
            Check(upgraded.Version == 30 && Tabs(upgraded)[0].Context.Metric == AreaMetric.Files &&
                Tabs(upgraded)[1].Context.Metric == AreaMetric.Bytes &&
                Tabs(upgraded)[0].Context.Query.Text == "build" && Tabs(upgraded)[1].Context.Query.Text == "" &&
                Tabs(upgraded)[0].MapPanel.View == FilesystemViewMode.NestedCircles &&
                Tabs(upgraded)[1].MapPanel.View == FilesystemViewMode.DiskMap,
                "a version-3 file keeps each tab's own context and map layout, and the legacy fields no longer seed anything");
            // TreeV is set on one map only and saved with no version change, so the reload shows
            // that per-map storage holds it.
            Tabs(upgraded)[0].MapPanel.View = FilesystemViewMode.TreeV;
            upgraded.Save(folder);
            var hierarchical = UserSettings.Load(folder);
            Check(hierarchical.Version == upgraded.Version
                && Tabs(hierarchical)[0].MapPanel.View == FilesystemViewMode.TreeV
                && Tabs(hierarchical)[1].MapPanel.View == FilesystemViewMode.DiskMap,
                "TreeV persists independently per map without a settings version migration");

            // A List saved by version 10 stops following the tab and drops
            // its own app.
            var downgraded = UserSettings.Load(folder);
            // The first List panel found is reused, made to follow the tab and given its own
            // target: the state that the version-11 rule undoes.
            var oldList = Tabs(downgraded).SelectMany(t => t.Panels)
                .First(p => p.Kind == PanelKind.List);
            oldList.ListOf = ListMode.Programs; oldList.FollowTab = true;
            oldList.Target = new SpectateTarget(SpectateKind.Application, @"C:\Apps\x.exe", "x.exe");
            // The version is lowered and the object serialized directly, bypassing Save, so the
            // file on disk claims version 10 and Load runs the later migrations again.
            downgraded.Version = 10;
            File.WriteAllText(Path.Combine(folder, "settings.json"),
                System.Text.Json.JsonSerializer.Serialize(downgraded));
            var listed = UserSettings.Load(folder);
            var again = Tabs(listed).SelectMany(t => t.Panels).First(p => p.Id == oldList.Id);
            Check(listed.Version == 30 && !again.FollowTab && again.Target == null,
                "version 11: a List from before shows every program, not the tab's subject");
            // The same reload also runs the version-27 rule, so no panel may keep Files kinds or
            // an Opens-with program.
            Check(Tabs(listed).SelectMany(t => t.Panels)
                    .All(p => p.FilesKinds.Length == 0 && p.FilesOpensWith.Length == 0),
                "version 27: a file from before keeps no Files kind and no Opens with program");
            // A Files panel and an Events panel get the same kinds and program, so repair can be
            // seen to keep them on the Files panel and clear them on the other.
            var filter = WorkspaceLayout.Create(PanelKind.Files);
            // Worked repair: "audio" is recased to "Audio", "Nope" is dropped, the repeated
            // "Images" is kept once, and the result is put in menu order, giving ["Images",
            // "Audio"]. The program path loses its surrounding spaces.
            filter.FilesKinds = ["audio", "Nope", "Images", "Images"];
            filter.FilesOpensWith = "  C:\\Apps\\blender.exe ";
            var another = WorkspaceLayout.Create(PanelKind.Events);
            another.FilesKinds = ["Images"]; another.FilesOpensWith = @"C:\Apps\blender.exe";
            var oldTab = WorkspaceLayout.CreateTab("Blank");
            // Place inserts a panel that already exists; the second call stacks the Events panel
            // in the Files panel's leaf.
            WorkspaceLayout.Place(oldTab, filter, null, DockZone.Center);
            WorkspaceLayout.Place(oldTab, another, filter.Id, DockZone.Center);
            // Normalize runs on a clone, so the assertion reads the repaired copy while the
            // originals keep their raw values.
            var after = WorkspaceLayout.Clone(oldTab);
            WorkspaceLayout.Normalize(after);
            Check(after.Panel(filter.Id) is
                { FilesKinds: ["Images", "Audio"], FilesOpensWith: @"C:\Apps\blender.exe" } &&
                after.Panel(another.Id) is { FilesKinds.Length: 0, FilesOpensWith: "" },
                "a Files panel keeps its kinds (known names, in the menu's order) and program through a copy, and other panels keep none");

            // CreateList starts with FollowTab false, while Create gives other app panels
            // FollowTab true.
            var everything = WorkspaceLayout.CreateList(ListMode.Programs);
            Check(!everything.FollowTab && WorkspaceLayout.Create(PanelKind.Events).FollowTab,
                "a new List shows everything; other app panels follow the tab");
            Check(PanelInputs.HasApp(WorkspaceLayout.CreateList(ListMode.Connections)) &&
                PanelInputs.HasApp(WorkspaceLayout.CreateList(ListMode.Ports)) &&
                !PanelInputs.HasApp(WorkspaceLayout.CreateList(ListMode.Files)),
                "a List of programs, connections or open ports has an app input; one of files has none");

            // a tab whose context was removed from the file by hand
            Tabs(upgraded)[0].MapPanel.View = FilesystemViewMode.NestedCircles;
            // Saved before editing, so the raw text can be read back both for the removal below
            // and for the check that Paused is never written.
            upgraded.Save(folder);
            var text = File.ReadAllText(Path.Combine(folder, "settings.json"));
            // The file is parsed as a mutable JsonNode tree, and the Context property of the first
            // tab in the first window is removed, as a hand edit would do.
            var oldFile = System.Text.Json.Nodes.JsonNode.Parse(text)!.AsObject();
            oldFile["Windows"]![0]!["Workspaces"]![0]!.AsObject().Remove("Context");
            File.WriteAllText(Path.Combine(folder, "settings.json"),
                oldFile.ToJsonString());
            var emptyContext = UserSettings.Load(folder);
            var restoredContext = Tabs(emptyContext)[0].Context;
            // The first tab's metric had been Files; it must come back as Bytes with heat window
            // 60, showing that the version-2 values no longer seed a missing context.
            Check(restoredContext != null && restoredContext.Metric == AreaMetric.Bytes &&
                restoredContext.HeatWindowSeconds == 60 &&
                Tabs(emptyContext)[1].Context.Metric == AreaMetric.Bytes,
                "a tab whose context was removed by hand gets defaults, not the legacy seed");
            // Searches the raw text for the quoted property name, so any key named Paused fails
            // the check.
            Check(!text.Contains(@"""Paused"""),
                "the pause is session-only and never written");

            // a version-4 file stored a shared app that panels were bound to
            var watched = new SpectateTarget(SpectateKind.Application,
                @"C:\Apps\build.exe", "build");
            // Tab serializes this Process tab in the version-4 shape, with its app panels bound to
            // the shared value "v1".
            var legacy = WorkspaceLayout.CreateTab("Process");
            // With $$$, interpolation needs three braces, so the JSON's single braces stay
            // literal; the serialized target is spliced in as the App value.
            var sharedValues = $$$"""[{"Id":"v1","Letter":"A","Type":0,"App":{{{System.Text.Json.JsonSerializer.Serialize(watched)}}},"Folder":"","Name":"App A"}]""";
            // The file holds only a version, the shared values array and one workspace; no Windows
            // property is written.
            File.WriteAllText(Path.Combine(folder, "settings.json"),
                """{"Version":4,"SharedValues":""" + sharedValues +
                @",""Workspaces"":[" + Tab(legacy, "v1") + "]}");
            var migrated = UserSettings.Load(folder);
            var processTab = migrated.Workspaces[0];
            // The shared value list empties and its app becomes the tab's spectate target.
            Check(migrated.Version == 30 && migrated.SharedValues.Count == 0
                && processTab.Context?.Spectate == watched,
                "a version-4 file's shared app becomes the Process tab's subject");
            // Of the two Details panels, one shows the app, resolved through AppOf to the old
            // target, and one shows the selection.
            Check(processTab.Panels.Count(p => p.Kind == PanelKind.Details) == 2
                && processTab.Panels.Any(p => p.Kind == PanelKind.Details
                    && p.DetailsOf == DetailsMode.App
                    && PanelInputs.AppOf(processTab, p) == watched)
                && processTab.Panels.Any(p => p.Kind == PanelKind.Details
                    && p.DetailsOf == DetailsMode.Selection),
                "its Process panel becomes Details of the app, its Inspector Details of the selection");
            // Single requires exactly one Timeline in the migrated tab.
            var moved = processTab.Panels.Single(p => p.Kind == PanelKind.Timeline);
            Check(moved is { TimelineOf: TimelineMode.Runs }
                && PanelInputs.AppOf(processTab, moved) == watched,
                "its Lifetimes panel becomes a Timeline of program runs that still shows the app's family");
            // No panel may keep Bindings, and every app panel must follow the tab and resolve
            // through AppOf to the same target as before.
            Check(processTab.Panels.Where(PanelInputs.HasApp).All(p =>
                    p.FollowTab && PanelInputs.AppOf(processTab, p) == watched)
                && processTab.Panels.All(p => p.Bindings.Count == 0),
                "its panels follow the tab and show the same app as before; no bindings remain");
            migrated.Save(folder);
            var stable = UserSettings.Load(folder);
            // The reloaded file must contain no "Letter" key, so the shared values are not written
            // back and the migration has nothing to run on a second time.
            Check(stable.SharedValues.Count == 0
                && stable.Workspaces[0].Context?.Spectate == watched
                && !File.ReadAllText(Path.Combine(folder, "settings.json")).Contains("\"Letter\""),
                "the migration persists and never repeats");

            // These two run inside the try while the temporary folder still exists;
            // SavedWorkspaceMigration also saves into it.
            SavedWorkspaceMigration(folder, Check);
            FilesSizeMigration(Check);
        }
        finally { Directory.Delete(folder, true); }

        // A context with a bad value in nearly every field: metric 9, heat window 17, a NaN
        // duration, spacing 99, navigation index 5, a bookmark outside the focus, a bookmark with
        // NaN, a repeated group and an empty one, an empty spectate path, and a pause.
        var context = new TabContext
        {
            Metric = (AreaMetric)9, HeatWindowSeconds = 17, EventDurationSeconds = float.NaN,
            IndicatorSpacing = 99, NavigationIndex = 5, Focus = @"C:\a", SelectedKey = "disk:x:1",
            Navigation = [
                new NavigationBookmark(@"C:\a", @"C:\a\b", "", 0, 0, 0, 10, 0, 0, FilesystemViewMode.DiskMap),
                new NavigationBookmark(@"C:\a", @"D:\elsewhere", "", 0, 0, 0, 10, 0, 0, FilesystemViewMode.DiskMap),
                new NavigationBookmark(@"C:\a", @"C:\a", "", float.NaN, 0, 0, 10, 0, 0, FilesystemViewMode.DiskMap)],
            ExpandedProcessGroups = ["g1", "g1", ""],
            Query = new FilterQuery { Text = "x" },
            Spectate = new SpectateTarget(SpectateKind.Application, "", "empty"),
            Paused = true,
        };
        context.Normalize();
        // Of the three bookmarks only the first survives: the second's focus lies outside C:\a and
        // the third carries a NaN. The index 5 then falls to 0, the only valid one.
        Check(context.Metric == AreaMetric.Bytes && context.HeatWindowSeconds == 60 &&
            context.EventDurationSeconds == 1 && context.IndicatorSpacing == 32 &&
            context.Navigation.Length == 1 && context.NavigationIndex == 0 &&
            context.ExpandedProcessGroups.SequenceEqual(["g1"]) &&
            context.Spectate == null && !context.Paused,
            "a context normalizes every field the way the app-wide settings did");
        // Changing the clone's first bookmark and first group tests that Clone copied both arrays;
        // had they been shared, the original would read C:\a\c or "other".
        var cloned = context.Clone();
        cloned.Navigation[0] = cloned.Navigation[0] with { Focus = @"C:\a\c" };
        cloned.ExpandedProcessGroups[0] = "other";
        Check(context.Navigation[0].Focus == @"C:\a\b" && context.ExpandedProcessGroups[0] == "g1",
            "a cloned context owns its arrays");
        // The toggles and a pause are set after normalization, so Preferences can be seen to keep
        // the view toggles while dropping the pause.
        context.ShowProcesses = false;
        context.AllProcesses = true;
        context.PausedUtc = DateTime.UtcNow;
        context.Paused = true;
        var preferences = context.Preferences();
        Check(!preferences.ShowProcesses && preferences.AllProcesses &&
            preferences.Focus.Length == 0 && preferences.SelectedKey.Length == 0 &&
            preferences.Navigation.Length == 0 && preferences.ExpandedProcessGroups.Length == 0 &&
            !preferences.Query.IsActive && preferences.Spectate == null && !preferences.Paused,
            "preferences for a new tab carry the view toggles but no selection, search, history, pause or watch");
        // The context is assigned after Paused was set to true. The duplicate must copy query and
        // focus into a separate object but clear the pause.
        var watchedTab = WorkspaceLayout.CreateTab("Process");
        watchedTab.Context = context;
        var duplicated = WorkspaceLayout.Duplicate(watchedTab);
        Check(duplicated.Context != null && !ReferenceEquals(duplicated.Context, watchedTab.Context) &&
            duplicated.Context.Query.Text == "x" && duplicated.Context.Focus == @"C:\a" &&
            !duplicated.Context.Paused,
            "a duplicated tab copies the context except the pause");

        var listTab = WorkspaceLayout.CreateTab("Blank");
        var programs = WorkspaceLayout.CreateList(ListMode.Programs);
        var connections = WorkspaceLayout.CreateList(ListMode.Connections);
        programs.Title = "Processes";
        programs.ProgramSort = FilterField.Cpu;
        // Each known column key gets width 80 and a third argument that is false only for "path",
        // so a column setting lost in duplication shows up in the sequence comparison.
        programs.ProgramColumns = ProgramColumn.Keys
            .Select(key => new ProgramColumn(key, 80, key != "path")).ToArray();
        // Connections follows the Programs panel's filter by id, so duplication must rewrite that
        // link to the copy's new Programs id.
        connections.FilterFollows = programs.Id;
        listTab.Panels.AddRange([programs, connections]);
        listTab.Layout = LayoutNode.Leaf(programs.Id, connections.Id);
        listTab.McpRequestId = "original";
        // A request id and a 64-character fingerprint make up the create receipt, which the
        // duplicate must drop by clearing the id.
        listTab.McpRequestFingerprint = new string('F', 64);
        var independent = WorkspaceLayout.Duplicate(listTab);
        Check(independent.McpRequestId.Length == 0 && independent.Panels[0].Id != programs.Id &&
            independent.Panels[1].FilterFollows == independent.Panels[0].Id &&
            independent.Panels[0].Title == programs.Title &&
            independent.Panels[0].ProgramSort == FilterField.Cpu &&
            independent.Panels[0].ProgramColumns.SequenceEqual(programs.ProgramColumns),
            "independent copies keep Programs settings and remap their panel links without keeping a create receipt");

        // The drive is given in lower case with a trailing separator; its folder is compared with
        // C:\ ignoring case.
        var drive = WorkspaceLayout.CreateDriveTab(@"c:\");
        Check(drive.Template == "Drive" &&
            drive.MapPanel is { ScanMode: MapScanMode.Full } driveMap &&
            driveMap.Folder.Equals(@"C:\", StringComparison.OrdinalIgnoreCase) &&
            drive.Panels.All(p => p.Kind != PanelKind.Settings) &&
            drive.Panels.Any(p => p.Kind == PanelKind.Composition),
            "a Drive tab maps the drive root at full depth with composition beside it");

        var disk = WorkspaceLayout.CreateTab("Disk");
        // A Settings panel is appended by hand, as an old saved tab would hold it; repair must
        // remove it from both the panel list and every leaf.
        var oldSettings = WorkspaceLayout.Create(PanelKind.Settings);
        disk.Panels.Add(oldSettings);
        disk.Layout.Leaves().First().Panels.Add(oldSettings.Id);
        WorkspaceLayout.Normalize(disk);
        Check(disk.Panels.All(p => p.Kind != PanelKind.Settings) &&
            !disk.Layout.Leaves().Any(l => l.Panels.Contains(oldSettings.Id)) &&
            !Enum.GetValues<PanelKind>().Where(WorkspaceLayout.Offered).Contains(PanelKind.Settings),
            "a saved Settings panel is retired from the tab and its layout, and is no longer offered");

        var older = WorkspaceLayout.CreateTab("Blank");
        var leaf = older.Layout.Leaves().First();
        // Each retired list-like kind gets a custom sort, ascending on column 3, so the conversion
        // can be seen to reset the sort.
        PanelKind[] replaced = [PanelKind.Processes, PanelKind.Connections, PanelKind.HotFolders, PanelKind.TopActors];
        // Select is lazy, so the ToArray below is what adds each panel to the tab and the leaf
        // before Normalize.
        var lists = replaced.Select(k =>
        {
            var panel = WorkspaceLayout.Create(k);
            panel.SortColumn = 3;
            panel.SortDescending = false;
            older.Panels.Add(panel);
            leaf.Panels.Add(panel.Id);
            return panel;
        }).ToArray();
        WorkspaceLayout.Normalize(older);
        // Contains on the same PanelState objects shows the conversion changes panels in place and
        // keeps them in the first leaf. Modes follow the replaced kinds' order, and the sort
        // resets to column −1, descending.
        Check(lists.All(p => p.Kind == PanelKind.List && older.Panels.Contains(p) &&
                older.Layout.Leaves().First().Panels.Contains(p.Id)) &&
            lists.Select(p => p.ListOf).SequenceEqual(
                [ListMode.Programs, ListMode.Connections, ListMode.BusyFolders, ListMode.BusyPrograms]) &&
            lists.All(p => p.SortColumn == -1 && p.SortDescending),
            "saved Processes, Connections, Hot folders and Top actors panels become List panels in place, with the matching mode");
        Check(replaced.All(k => !WorkspaceLayout.Offered(k)) && WorkspaceLayout.Offered(PanelKind.List),
            "the replaced kinds are no longer offered; List is");

        var unknown = WorkspaceLayout.CreateTab("Blank");
        var broken = WorkspaceLayout.Create(PanelKind.List);
        // 42 is not a defined ListMode and 99 is past any column, so both fall back: the mode to
        // the enum default and the column to −1.
        broken.ListOf = (ListMode)42;
        broken.SortColumn = 99;
        unknown.Panels.Add(broken);
        unknown.Layout.Leaves().First().Panels.Add(broken.Id);
        WorkspaceLayout.Normalize(unknown);
        Check(broken.ListOf == default(ListMode) && broken.SortColumn == -1,
            "an unknown list mode or sort column is repaired");
        // Template output must use only offered kinds. Network's two List panels, in enum order,
        // must be Connections and Ports.
        Check(WorkspaceLayout.Templates.All(t => WorkspaceLayout.CreateTab(t).Panels
                .All(p => WorkspaceLayout.Offered(p.Kind))) &&
            WorkspaceLayout.CreateTab("Network").Panels.Where(p => p.Kind == PanelKind.List)
                .Select(p => p.ListOf).OrderBy(m => m).SequenceEqual([ListMode.Connections, ListMode.Ports]) &&
            WorkspaceLayout.CreateTab("Programs").Panels
                .Any(p => p.Kind == PanelKind.List && p.ListOf == ListMode.Programs),
            "templates build List panels instead of the replaced kinds");
        // Repairing the drive tab built above must keep its full scan depth and its single map.
        WorkspaceLayout.Normalize(drive);
        Check(drive.MapPanel.ScanMode == MapScanMode.Full &&
            drive.Panels.Count(p => p.Kind == PanelKind.FolderMap) == 1,
            "a Drive tab survives repair");

        var mapTab = WorkspaceLayout.CreateTab("Disk");
        var mapPanel = mapTab.MapPanel;
        var composition = mapTab.Panels.First(p => p.Kind == PanelKind.Composition);
        // Forward slashes and a trailing separator must be converted and trimmed. 7 is not a
        // defined scan mode or view, and the composition panel is given values it must not keep.
        mapPanel.Folder = "c:/some/folder/";
        mapPanel.ScanMode = (MapScanMode)7;
        mapPanel.View = (FilesystemViewMode)7;
        composition.ScanMode = MapScanMode.Full;
        composition.View = FilesystemViewMode.FolderBands;
        WorkspaceLayout.Normalize(mapTab);
        Check(mapPanel.Folder.Equals(@"C:\some\folder", StringComparison.OrdinalIgnoreCase) &&
            mapPanel.ScanMode == default(MapScanMode) && mapPanel.View == default(FilesystemViewMode) &&
            composition.ScanMode == default(MapScanMode) && composition.View == FilesystemViewMode.DiskMap,
            "a map panel's folder normalizes and its scan depth and layout recover; other panels carry neither");

        // Retired docking settings still pass through Normalize: the invalid layout text is
        // cleared, version 999 becomes 1, and an unknown open-panel name is removed.
        var dock = new DockWorkspaceSettings();
        dock.LayoutIni = "invalid";
        dock.Version = 999;
        dock.OpenPanels.Add("archived-plugin");
        dock.Normalize();
        Check(dock.LayoutIni.Length == 0 && dock.Version == 1 && !dock.OpenPanels.Contains("archived-plugin"),
            "retired docking settings still normalize");

        // Splitting a leaf and joining parts again
        var parts = WorkspaceLayout.CreateTab("Blank");
        // A Blank tab with one List panel; its leaf object is held so that in-place changes can be
        // observed.
        var single = WorkspaceLayout.Add(parts, PanelKind.List, null, DockZone.Right);
        var whole = WorkspaceLayout.LeafOf(parts.Layout, single.Id);
        // With true, the copied panel goes into part A on the left at ratio 0.3, and the original
        // stays in B.
        Check(WorkspaceLayout.SplitLeaf(parts, whole, "h", 0.3f, true, WorkspaceLayout.CopyPanel(single)),
            "a leaf splits side by side");
        // The held leaf object itself becomes the split node, so references taken before a split
        // stay valid and point at the parent afterwards.
        Check(whole.Split == "h" && Math.Abs(whole.Ratio - 0.3f) < 0.0001 && whole.A.Panels.Count == 1 &&
            whole.B.Panels.SequenceEqual([single.Id]) && parts.Panels.Count == 2 &&
            parts.Panels[1].Kind == PanelKind.List && parts.Panels[1].Id != single.Id,
            "the new left part shows a copy of the panel, with its own id");
        var left = whole.A;
        // With false and no panel, the original stays in A and B is left empty.
        Check(WorkspaceLayout.SplitLeaf(parts, left, "v", 0.5f, false, null) && left.B.Panels.Count == 0,
            "a split can leave an empty part, which offers Add a panel");
        // left.B and whole.B are not the two children of one split, so CanJoin refuses.
        Check(!WorkspaceLayout.CanJoin(parts, left.B, whole.B),
            "parts that are not the two halves of one split cannot join");
        // whole.A is a split, not a leaf, so this join fails until left's halves are joined below.
        Check(!WorkspaceLayout.JoinLeaves(parts, whole.B, whole.A), "a leaf cannot join a split");
        Check(WorkspaceLayout.JoinLeaves(parts, left.A, left.B) && left.IsLeaf && left.Panels.Count == 1,
            "joining the halves of a split makes one leaf again");
        // After the join the leaf holds the original from whole.B first and the copy second, with
        // index 0 active, so the panel dragged from B is in front.
        Check(WorkspaceLayout.JoinLeaves(parts, whole.B, whole.A) && whole.IsLeaf &&
            whole.Panels.SequenceEqual([single.Id, parts.Panels[1].Id]) && whole.Active == 0,
            "a join keeps both panels as tabs, the dragged one in front");

        // Panels that follow each other
        var followers = WorkspaceLayout.CreateTab("Blank");
        // The Blank template's panels are cleared, and the layout is replaced by three leaves
        // holding one panel each.
        followers.Panels.Clear();
        var one = WorkspaceLayout.Create(PanelKind.Files);
        var two = WorkspaceLayout.Create(PanelKind.Files);
        var three = WorkspaceLayout.Create(PanelKind.Composition);
        followers.Panels.AddRange([one, two, three]);
        followers.Layout = LayoutNode.H(0.5f, LayoutNode.Leaf(one.Id),
            LayoutNode.V(0.5f, LayoutNode.Leaf(two.Id), LayoutNode.Leaf(three.Id)));
        // The chain runs one → two → three.
        one.Follows = two.Id;
        two.Follows = three.Id;
        // FollowCircle(tab, a, b) answers whether a following b would close a loop. Three
        // following one would (one → two → three); one following three would not, since three
        // follows nobody; and a panel following itself always would.
        Check(WorkspaceLayout.FollowCircle(followers, three.Id, one.Id) &&
            !WorkspaceLayout.FollowCircle(followers, three.Id, "nobody") &&
            !WorkspaceLayout.FollowCircle(followers, one.Id, three.Id) &&
            WorkspaceLayout.FollowCircle(followers, one.Id, one.Id),
            "following a panel that already follows this one (directly or not) would be a circle");
        // Closing the chain stores a circle on purpose; repair must break exactly one link,
        // leaving two.
        three.Follows = one.Id;
        WorkspaceLayout.Normalize(followers);
        Check(new[] { one, two, three }.Count(p => p.Follows.Length > 0) == 2,
            "a circle saved by mistake is broken when the tab loads");
        // A panel following itself and a link to a missing panel are both cleared by the next
        // repair.
        one.Follows = one.Id;
        two.Follows = "elsewhere";
        WorkspaceLayout.Normalize(followers);
        Check(one.Follows.Length == 0 && two.Follows.Length == 0,
            "following itself or a panel that is not in the tab is cleared");

        // Panels that follow another's filter
        var filtered = WorkspaceLayout.CreateTab("Blank");
        filtered.Panels.Clear();
        var files = WorkspaceLayout.Create(PanelKind.Files);
        var list = WorkspaceLayout.Create(PanelKind.List);
        var details = WorkspaceLayout.Create(PanelKind.Details);
        filtered.Panels.AddRange([files, list, details]);
        filtered.Layout = LayoutNode.H(0.5f, LayoutNode.Leaf(files.Id),
            LayoutNode.V(0.5f, LayoutNode.Leaf(list.Id), LayoutNode.Leaf(details.Id)));
        // list takes the Files panel's filter by id. details follows nothing and has no filter, so
        // its effective filter text is empty.
        files.Filter = new FilterQuery { Text = "zip" };
        list.FilterFollows = files.Id;
        Check(WorkspaceLayout.EffectiveFilter(filtered, list).Text == "zip" &&
            WorkspaceLayout.EffectiveFilter(filtered, files).Text == "zip" &&
            WorkspaceLayout.EffectiveFilter(filtered, details).Text == "",
            "a panel following another's filter uses it");
        // files following list would loop, because list already follows files.
        Check(WorkspaceLayout.FilterCircle(filtered, files.Id, list.Id) &&
            !WorkspaceLayout.FilterCircle(filtered, list.Id, files.Id),
            "following a filter that follows this panel would be a circle");
        // A two-panel filter circle; repair must keep one of the two links.
        files.FilterFollows = list.Id;
        WorkspaceLayout.Normalize(filtered);
        Check(new[] { files, list }.Count(p => p.FilterFollows.Length > 0) == 1,
            "a filter circle saved by mistake is broken when the tab loads");
        // Details gets a filter and a link, and list is made to follow details. The check shows
        // Details can neither own nor follow a filter, so its values and the link to it are all
        // cleared.
        details.Filter = new FilterQuery { Text = "x" };
        details.FilterFollows = files.Id;
        files.FilterFollows = "";
        list.FilterFollows = details.Id;
        WorkspaceLayout.Normalize(filtered);
        Check(details.Filter == null && details.FilterFollows.Length == 0 && list.FilterFollows.Length == 0,
            "panels without rows have no filter, and nothing follows theirs");
        // Whitespace-only text with no clauses counts as no filter, so repair sets Filter to null.
        files.Filter = new FilterQuery { Text = "  " };
        WorkspaceLayout.Normalize(filtered);
        Check(files.Filter == null, "an empty filter is no filter");

        var adopting = WorkspaceLayout.CreateTab("Disk");
        // ??= ensures a context exists before the query is assigned.
        adopting.Context ??= new TabContext();
        // The old tab query has text and one size clause; AdoptTabFilter must move both into the
        // map panel's filter.
        adopting.Context.Query = new FilterQuery { Text = "old", Clauses = [
            new FilterClause(FilterField.Size, FilterOperator.GreaterOrEqual, ["1 GiB"], false)] };
        WorkspaceLayout.AdoptTabFilter(adopting);
        Check(adopting.MapPanel?.Filter is { Text: "old", Clauses.Length: 1 },
            "the tab's old search and conditions become the map's filter");
        // Worked matches: "*.zip" must match the whole name, so "old.zip.txt" fails. "PRO" is
        // found in "projects" ignoring case. "de" matches the extra column "Germany DE", and the
        // null entry is skipped. Empty text matches anything.
        Check(CompactUi.FilterText("*.zip", "old.zip", []) &&
            !CompactUi.FilterText("*.zip", "old.zip.txt", []) &&
            CompactUi.FilterText("PRO", "projects", []) &&
            CompactUi.FilterText("de", "x", [null, "Germany DE"]) &&
            CompactUi.FilterText("", "anything", []) &&
            !CompactUi.FilterText("zzz", "abc", ["def"]),
            "filter text: * and ? fit the name, other text anywhere in the row, case ignored");
        // The parts are joined with " · ", and the negated clause is prefixed with "not".
        Check(CompactUi.DescribeFilter(new FilterQuery { Text = "report", Clauses = [
                new FilterClause(FilterField.Country, FilterOperator.Equals, ["DE"], false),
                new FilterClause(FilterField.Size, FilterOperator.GreaterOrEqual, ["100 MiB"], true)] })
                == "report · Country equals DE · not Size at least 100 MiB",
            "a filter in words names its text and conditions");

        // Dragging one area into another extends or joins them
        {
            // A 1001-unit square. RectOf arranges again on every call, so it reflects the tab's
            // layout after each change.
            var area = new CanvasRect(0, 0, 1001, 1001);
            CanvasRect RectOf(WorkspaceTab of, string panel) =>
                WorkspaceLayout.Arrange(of.Layout, area, 1, 120).Item1
                    .First(l => l.Leaf.Panels.Contains(panel)).Rect;

            // The top 30% holds gauges and right side by side at 0.65; the bottom holds list above
            // details. right is narrower than list, which spans the full width.
            var (tab, leaves) = Shaped(l => LayoutNode.V(0.3f, LayoutNode.H(0.65f, l["gauges"], l["right"]),
                LayoutNode.V(0.4f, l["list"], l["details"])), "gauges", "right", "list", "details");
            // Rectangles before any change, used to prove which panels move and which stay put.
            var placed = new[] { "gauges", "right", "list", "details" }.ToDictionary(n => n, n => RectOf(tab, n));
            // PlanJoin only plans: it returns a plan plus a reason in why, and nothing changes
            // until ApplyJoin.
            var extend = WorkspaceLayout.PlanJoin(tab, leaves["right"], leaves["list"], area, 1, 120, out var why);
            // An extension plan: not a join and no fresh copy, covering an area that starts at
            // right's X and at list's top, within one unit.
            Check(extend is not null && !extend.Joins && extend.Fresh == null &&
                Math.Abs(extend.Covered.X - placed["right"].X) <= 1 &&
                Math.Abs(extend.Covered.Y - placed["list"].Y) <= 1,
                "a narrow panel dragged into a wider neighbour plans to extend across the part beside it: " + why);
            Check(extend != null && WorkspaceLayout.ApplyJoin(tab, extend), "the extension applies");
            var right = RectOf(tab, "right");
            var rest = RectOf(tab, "list");
            // right must now run from its own top down to the bottom of list, keeping its X and
            // width.
            Check(Same(right, new CanvasRect(placed["right"].X, placed["right"].Y, placed["right"].Width,
                    placed["list"].Y + placed["list"].Height - placed["right"].Y)),
                $"it reaches down to the far side of the neighbour ({right.X},{right.Y} {right.Width}×{right.Height})");
            // list keeps its Y and height but shrinks to the width of gauges, the part left beside
            // right.
            Check(Same(rest, new CanvasRect(placed["list"].X, placed["list"].Y, placed["gauges"].Width, placed["list"].Height)),
                $"the neighbour keeps the rest beside it ({rest.X},{rest.Y} {rest.Width}×{rest.Height})");
            Check(Same(RectOf(tab, "gauges"), placed["gauges"]) && Same(RectOf(tab, "details"), placed["details"]) &&
                tab.Panels.Count == 4, "nothing else moves, and no panel is added or lost");

            // A second tab of the same shape, because the first one has already been changed.
            var (narrower, narrowerLeaves) = Shaped(l => LayoutNode.V(0.3f, LayoutNode.H(0.65f, l["gauges"], l["right"]),
                LayoutNode.V(0.4f, l["list"], l["details"])), "gauges", "right", "list", "details");
            // With the roles reversed, list is wider than right, so there is no plan, and the
            // reason must mention "narrower".
            Check(WorkspaceLayout.PlanJoin(narrower, narrowerLeaves["list"], narrowerLeaves["right"], area, 1, 120, out why) == null &&
                why.Contains("narrower"), "the wider panel cannot extend over a narrower one, and says why");

            // A 2×2 grid: a above c on the left and b above d on the right, each a quarter of the
            // area.
            var (grid, gridLeaves) = Shaped(l => LayoutNode.V(0.5f, LayoutNode.H(0.5f, l["a"], l["b"]),
                LayoutNode.H(0.5f, l["c"], l["d"])), "a", "b", "c", "d");
            var gridRects = new[] { "a", "c", "b", "d" }.ToDictionary(n => n, n => RectOf(grid, n));
            // a and c share the left column's edges exactly, so the plan is a true join: c stacks
            // into a's leaf, and a fills the full height of 1001 at its old width.
            var across = WorkspaceLayout.PlanJoin(grid, gridLeaves["a"], gridLeaves["c"], area, 1, 120, out why);
            Check(across is not null && across.Joins && WorkspaceLayout.ApplyJoin(grid, across) &&
                gridLeaves["a"].Panels.SequenceEqual(["a", "c"]) &&
                Same(RectOf(grid, "a"), new CanvasRect(0, 0, gridRects["a"].Width, 1001)) &&
                Same(RectOf(grid, "b"), gridRects["b"]) && Same(RectOf(grid, "d"), gridRects["d"]),
                "areas with the same edge join across splits; the rest of the grid stays where it was");

            // The top strip holds x at 0.34, then k and y halving the rest; t fills the bottom, so
            // k sits in the middle of t's top edge.
            var (middle, middleLeaves) = Shaped(l => LayoutNode.V(0.4f,
                LayoutNode.H(0.34f, l["x"], LayoutNode.H(0.5f, l["k"], l["y"])), l["t"]), "x", "k", "y", "t");
            // Extending k down through t would leave t on both sides of k, so the plan makes a
            // fresh copy of t: four panels become five, each in its own leaf, and k reaches the
            // bottom at 1001.
            var copied = WorkspaceLayout.PlanJoin(middle, middleLeaves["k"], middleLeaves["t"], area, 1, 120, out why);
            Check(copied is not null && copied.Fresh != null && WorkspaceLayout.ApplyJoin(middle, copied) &&
                middle.Panels.Count == 5 && middle.Layout.Leaves().Count() == 5 &&
                Math.Abs(RectOf(middle, "k").Y + RectOf(middle, "k").Height - 1001) <= 1,
                "extending from the middle of an edge leaves the other panel on both sides, the second part a copy: " + why);

            var (guarded, guardedLeaves) = Shaped(l => LayoutNode.V(0.4f,
                LayoutNode.H(0.34f, l["x"], LayoutNode.H(0.5f, l["k"], l["y"])), l["t"]), "x", "k", "y", "t");
            // Making t a FolderMap blocks the copy, since a tab may hold only one map; the reason
            // must then mention "copy".
            guarded.Panels.First(p => p.Id == "t").Kind = PanelKind.FolderMap;
            Check(WorkspaceLayout.PlanJoin(guarded, guardedLeaves["k"], guardedLeaves["t"], area, 1, 120, out why) == null &&
                why.Contains("copy"), "a Folder map is never copied to make room");
            // list lies between gauges and details, so they share no edge and no plan is made.
            Check(WorkspaceLayout.PlanJoin(tab, leaves["gauges"], leaves["details"], area, 1, 120, out why) == null &&
                why.Contains("touch"), "panels that do not touch cannot join");
        }
        Console.WriteLine($"PASS {checks} workspace layout checks.");

        // Reads the single window's tabs; Single throws if Load produced no window or several.
        static List<WorkspaceTab> Tabs(UserSettings settings) => settings.Windows.Single().Workspaces;

        // Writes a tab the way a version-4 file stored it: old panel kinds
        // and an app binding on the panels that had one.
        static string Tab(WorkspaceTab t, string binding)
        {
            // The tab is serialized and parsed as a mutable node tree, so properties can be
            // removed and kind numbers rewritten before the file is written.
            var tab = System.Text.Json.Nodes.JsonNode.Parse(
                System.Text.Json.JsonSerializer.Serialize(t))!.AsObject();
            foreach (var node in tab["Panels"]!.AsArray())
            {
                var panel = node!.AsObject();
                // FollowTab is removed, so the loaded panels start without it, as in a file
                // written before the field existed.
                panel.Remove("FollowTab");
                // Kind 14 becomes 3 or 8 depending on whether DetailsOf is 1, and DetailsOf is
                // removed. Kind 15 below becomes 2 or 1 by TimelineOf in the same way.
                if (panel["Kind"]!.GetValue<int>() == 14)
                {
                    panel["Kind"] = panel["DetailsOf"]!.GetValue<int>() == 1 ? 3 : 8;
                    panel.Remove("DetailsOf");
                }
                if (panel["Kind"]!.GetValue<int>() == 15)
                {
                    panel["Kind"] = panel["TimelineOf"]!.GetValue<int>() == 1 ? 2 : 1;
                    panel.Remove("TimelineOf");
                }
                // Only kinds 0 and 2 to 4 receive the binding, as the object {"app": id}; an empty
                // binding adds nothing.
                if (binding.Length > 0 && panel["Kind"]!.GetValue<int>() is 0 or (>= 2 and <= 4))
                    panel["Bindings"] = System.Text.Json.Nodes.JsonNode.Parse("{\"app\":\"" + binding + "\"}");
            }
            return tab.ToJsonString();
        }

        // Two rectangles count as the same when each of X, Y, width and height is within one unit,
        // which absorbs seam and rounding differences.
        static bool Same(CanvasRect a, CanvasRect b) =>
            Math.Abs(a.X - b.X) <= 1 && Math.Abs(a.Y - b.Y) <= 1 &&
            Math.Abs(a.Width - b.Width) <= 1 && Math.Abs(a.Height - b.Height) <= 1;

        // Builds a Blank tab whose panels are List panels carrying the given ids, each in its own
        // leaf. The shape function arranges those leaves, and the dictionary is returned so
        // callers can pass exact leaf objects to PlanJoin.
        static (WorkspaceTab, Dictionary<string, LayoutNode>) Shaped(
            Func<Dictionary<string, LayoutNode>, LayoutNode> shape, params string[] names)
        {
            var tab = WorkspaceLayout.CreateTab("Blank");
            tab.Panels.Clear();
            var leaves = new Dictionary<string, LayoutNode>();
            foreach (var name in names)
            {
                var panel = WorkspaceLayout.Create(PanelKind.List);
                panel.Id = name;
                tab.Panels.Add(panel);
                leaves[name] = LayoutNode.Leaf(name);
            }
            tab.Layout = shape(leaves);
            return (tab, leaves);
        }
    }

    /// <summary>
    /// Sweeps the top bar over two scales, three tab counts, widths from 120 to 2000 in steps of 5,
    /// and every focused tab. It throws at the first layout that breaks a rule, with width, scale,
    /// count and focus in the message.
    /// </summary>
    static void TopBarChecks(Action<bool, string> check)
    {
        foreach (var scale in new[] { 1f, 2f })
        foreach (var count in new[] { 1, 3, 12 })
        {
            // Tab widths cycle 80, 105, 130, times the scale, because i % 3 times 25 is added to
            // 80.
            var widths = Enumerable.Range(0, count).Select(i => (80 + i % 3 * 25) * scale).ToArray();
            for (int width = 120; width <= 2000; width += 5)
            for (int focus = 0; focus < count; ++focus)
            {
                // The fourth argument is a fifth of the width held between 150 and 300 units times
                // the scale, so at 1000 wide and scale 1 it is 200. The eighth is 0 for one tab,
                // 32 for up to ten tabs and 42 beyond that, times the scale.
                var bar = TopBarLayout.Calculate(width, scale, 40 * scale,
                    Math.Clamp(width * .2f, 150 * scale, 300 * scale), 55 * scale, 22 * scale, 105 * scale,
                    count > 1 ? (count > 10 ? 42 : 32) * scale : 0, widths, focus);
                BarSlot[] slots = [.. bar.Tabs, bar.Mark, bar.Find, bar.Live, bar.Menu,
                    bar.Overflow, bar.Operations, bar.About];
                var shown = slots.Where(s => s.Width > 0).OrderBy(s => s.X).ToArray();
                // Rules: every slot lies within the bar with .001 slack; visible slots in X order
                // never overlap; Operations and the focused tab are always visible; the overflow
                // is visible exactly when some tab is hidden; Find is either hidden or at least 52
                // units times the scale.
                bool ok = slots.All(s => s.Width >= 0 && s.X >= 0 && s.End <= width + .001f)
                    && shown.Zip(shown.Skip(1)).All(pair => pair.First.End <= pair.Second.X + .001f)
                    && bar.Operations.Width > 0 && bar.Tabs[focus].Width > 0
                    && bar.Tabs.Any(t => t.Width == 0) == bar.Overflow.Width > 0
                    && (bar.Find.Width == 0 || bar.Find.Width >= 52 * scale);
                if (!ok)
                    throw new InvalidOperationException(
                        $"Workspace layout: tab bar at {width}px, {scale}×, {count} tabs, focus {focus}");
            }
            // Counted once per scale and tab count, after every width and focus has passed.
            check(true, $"the tab bar fits its controls and keeps Operations, the focused tab and overflow reachable at {scale}× with {count} tabs");
        }
        // Three tabs of 100, 130 and 110 need 340 units, more than the 280-unit bar, so at least
        // one tab must move to the overflow.
        var narrow = TopBarLayout.Calculate(280, 1, 40, 150, 55, 22, 105, 32, [100, 130, 110], 1);
        check(narrow.Tabs[1].Width > 0 && narrow.Overflow.Width > 0 && narrow.Operations.End <= 280 &&
            narrow.Find.Width == 0 && narrow.Mark.Width == 0,
            "at 280 pixels Find and the wordmark yield to the tab controls");
    }

    /// <summary>An Activity tab saved with nested splits.</summary>
    static WorkspaceTab StoredActivity()
    {
        // Its panels and layout differ from the current Activity template, so PresetAndMapChecks
        // can show that Normalize leaves saved tabs as they are.
        var map = WorkspaceLayout.Create(PanelKind.FolderMap);
        var busy = WorkspaceLayout.CreateTimeline(TimelineMode.Folders);
        var list = WorkspaceLayout.CreateList(ListMode.BusyFolders);
        var log = WorkspaceLayout.Create(PanelKind.Events);
        var cpu = WorkspaceLayout.Create(PanelKind.Performance);
        var details = WorkspaceLayout.CreateDetails(DetailsMode.Selection);
        var tab = new WorkspaceTab
        {
            Id = WorkspaceLayout.NewId(), Template = "Activity", Name = "Activity",
            Panels = [map, busy, list, log, cpu, details],
            Layout = LayoutNode.H(0.7f,
                LayoutNode.V(0.72f, LayoutNode.Leaf(map.Id), LayoutNode.Leaf(busy.Id)),
                LayoutNode.V(0.28f, LayoutNode.Leaf(cpu.Id),
                    LayoutNode.V(0.4f, LayoutNode.Leaf(list.Id), LayoutNode.Leaf(log.Id, details.Id)))),
        };
        return tab;
    }

    /// <summary>
    /// A saved Network tab that includes a map, unlike the current template; used with
    /// StoredActivity to check that Normalize at version 30 keeps saved panels and layout.
    /// </summary>
    static WorkspaceTab StoredNetwork()
    {
        var map = WorkspaceLayout.Create(PanelKind.FolderMap);
        var connections = WorkspaceLayout.CreateList(ListMode.Connections);
        var cpu = WorkspaceLayout.Create(PanelKind.Performance);
        var programs = WorkspaceLayout.CreateList(ListMode.Programs);
        var details = WorkspaceLayout.CreateDetails(DetailsMode.Selection);
        return new WorkspaceTab
        {
            Id = WorkspaceLayout.NewId(), Template = "Network", Name = "Network",
            Panels = [map, connections, cpu, programs, details],
            Layout = LayoutNode.H(0.66f,
                LayoutNode.V(0.62f, LayoutNode.Leaf(map.Id), LayoutNode.Leaf(connections.Id)),
                LayoutNode.V(0.3f, LayoutNode.Leaf(cpu.Id),
                    LayoutNode.Leaf(programs.Id, details.Id))),
        };
    }

    /// <summary>
    /// Checks the Network and Activity templates' exact panels and layouts, that normalizing
    /// current-version settings changes nothing in saved tabs, and the map view menu. It then runs
    /// the saved-map and operation checks in a temporary folder, counting and throwing
    /// independently of Run.
    /// </summary>
    static void PresetAndMapChecks(string runtime)
    {
        // Layouts are compared by their JSON text, so split kind, ratio, children and panel ids
        // must all match exactly.
        static bool SameLayout(LayoutNode a, LayoutNode b) =>
            System.Text.Json.JsonSerializer.Serialize(a) ==
            System.Text.Json.JsonSerializer.Serialize(b);
        static LayoutNode Solo(PanelState p) => LayoutNode.Leaf(p.Id);
        int checks = 0;
        void Check(bool pass, string name)
        {
            if (!pass) throw new InvalidOperationException("Workspace presets and saved maps: " + name);
            ++checks;
        }
        var network = WorkspaceLayout.CreateTab("Network");
        // Panel order and layout order differ: the world panel and panels 2 and 3 share the top
        // 58%, with World on the left at 0.64, while the Connections list fills the bottom.
        Check(network.MapPanel == null && network.Panels is [
                { Kind: PanelKind.World }, { Kind: PanelKind.List, ListOf: ListMode.Connections },
                { Kind: PanelKind.List, ListOf: ListMode.Ports }, { Kind: PanelKind.Details, DetailsOf: DetailsMode.Selection }
            ] && SameLayout(network.Layout, LayoutNode.V(0.58f,
                LayoutNode.H(0.64f, Solo(network.Panels[0]), LayoutNode.V(0.5f,
                    Solo(network.Panels[2]), Solo(network.Panels[3]))), Solo(network.Panels[1]))),
            "Network has exactly World, Connections, Open ports and selection Details in the specified layout");
        // CollectorDemand is compared with ==, so all three flags must match.
        Check(CompactUi.CollectorDemandOf([network], null, null) ==
            new CollectorDemand(true, true, false), "Network needs processes and network collection");
        // Log and Details share one leaf as a stack, below Busy folders under a 0.4 split.
        var activity = WorkspaceLayout.CreateTab("Activity");
        Check(activity.Panels is [{ Kind: PanelKind.FolderMap },
                { Kind: PanelKind.List, ListOf: ListMode.BusyFolders },
                { Kind: PanelKind.Events, Shows: LogShow.Files },
                { Kind: PanelKind.Details, DetailsOf: DetailsMode.Selection }] &&
            SameLayout(activity.Layout, LayoutNode.H(0.7f, Solo(activity.Panels[0]),
                LayoutNode.V(0.4f, Solo(activity.Panels[1]),
                    LayoutNode.Leaf(activity.Panels[2].Id, activity.Panels[3].Id)))),
            "Activity has exactly a folder map, Busy folders, and Log stacked over selection Details in the specified layout");

        var migratedSettings = new UserSettings
        {
            Version = 30, Workspaces = [StoredActivity(), StoredNetwork()]
        };
        // Takes a snapshot of each tab's id, template, and the JSON of its panels and layout, so
        // any change Normalize makes, even a reordering, fails the comparison.
        var panelsBefore = migratedSettings.Workspaces.Select(tab =>
            (tab.Id, tab.Template, System.Text.Json.JsonSerializer.Serialize(tab.Panels), System.Text.Json.JsonSerializer.Serialize(tab.Layout))).ToArray();
        migratedSettings.Normalize();
        Check(migratedSettings.Workspaces.Select(tab =>
                (tab.Id, tab.Template, System.Text.Json.JsonSerializer.Serialize(tab.Panels), System.Text.Json.JsonSerializer.Serialize(tab.Layout)))
                .SequenceEqual(panelsBefore),
            "normalizing saved Activity and Network tabs keeps their panels, order and layout");
        // The exact order matters, since the menu lists these views as given.
        Check(FilesystemViews.Offered.SequenceEqual(
            [FilesystemViewMode.DiskMap, FilesystemViewMode.NestedCircles, FilesystemViewMode.TreeV]),
            "the map menu offers Disk map, Nested circles and TreeV hierarchy in order");
        // A fixed folder name under the runtime path; the finally block deletes it even when a
        // check throws.
        var dir = Path.Combine(runtime, "saved-map-views"); Directory.CreateDirectory(dir);
        try
        {
            SavedMapChecks(dir, Check);
            OperationChecks(dir, Check);
        }
        finally { Directory.Delete(dir, true); }
        Console.WriteLine($"PASS {checks} workspace preset and saved map checks.");
    }

    static void SavedMapChecks(string folder, Action<bool, string> check)
    {
        // The three files in this folder that the load and save round trips read and write.
        var settingsFile = Path.Combine(folder, "settings.json");
        var workspaceFile = Path.Combine(folder, "workspace.json");
        var worldFile = Path.Combine(folder, "world.json");
        // Each stored view is paired with how it should load: the two views no longer offered load
        // as NestedCircles, and the three offered ones keep their value.
        foreach (var (mode, expected) in new (FilesystemViewMode, FilesystemViewMode)[]
        {
            (FilesystemViewMode.Exploration, FilesystemViewMode.NestedCircles),
            (FilesystemViewMode.FolderBands, FilesystemViewMode.NestedCircles),
            (FilesystemViewMode.DiskMap, FilesystemViewMode.DiskMap),
            (FilesystemViewMode.NestedCircles, FilesystemViewMode.NestedCircles),
            (FilesystemViewMode.TreeV, FilesystemViewMode.TreeV),
        })
        {
            // The bookmark carries the stored view as its last value, so history conversion can be
            // checked the same way as the map panel.
            var bookmark = new NavigationBookmark(
                @"C:\fixture", @"C:\fixture\child", "file", 1, 2, 3, 100, .5f, .6f, mode);
            var expectedBookmark = bookmark with { FilesystemView = expected };
            // The main window record is kept in a variable so it can later be moved to
            // LastMainWindow.
            var main = MapState(true);

            var original = new UserSettings { Version = 30, FilesystemView = mode,
                Workspaces = [MapTab()], Windows = [main, MapState(false)] };
            // RoundTripMaps writes the settings as JSON and loads them back, so the conversion in
            // Load sees the stored view.
            var loaded = RoundTripMaps(original);
            check(loaded.FilesystemView == expected,
                $"the old top-level setting loads {mode} as {expected}");
            AssertMaps(loaded.Windows.Single(w => w.Main).Workspaces.Single(), "the open main window");
            AssertMaps(loaded.Windows.Single(w => !w.Main).Workspaces.Single(), "the other open window");
            AssertMaps(loaded.Workspaces.Single(), "the saved launcher layout of a closed tab");
            // One empty ordinal set is passed for both set arguments.
            var closed = new HashSet<string>(StringComparer.Ordinal);
            var reopened = WindowSessionRestoration.MainToReopen(
                null, loaded.Workspaces, closed, closed);
            AssertMaps(reopened?.Workspaces.Single(), "the reopened launcher tab");

            // Saving and then deserializing the raw file checks what is written, not only what
            // Load returns.
            loaded.Save(folder);
            var stored = System.Text.Json.JsonSerializer.Deserialize<UserSettings>(
                File.ReadAllText(settingsFile))!;
            check(stored.FilesystemView == expected,
                $"the old top-level setting saves {mode} as {expected}");
            AssertMaps(stored.Windows.Single(w => w.Main).Workspaces.Single(), "the rewritten main window");
            AssertMaps(stored.Windows.Single(w => !w.Main).Workspaces.Single(), "the rewritten other window");
            AssertMaps(stored.Workspaces.Single(), "the rewritten launcher layout");

            // A main window that was closed keeps its tab too.
            original.Windows.Remove(main);
            // The main window record leaves the open windows and is stored as the last main
            // window, so a closed main window's tab must be converted too.
            original.LastMainWindow = main;
            loaded = RoundTripMaps(original);
            AssertMaps(loaded.LastMainWindow?.Workspaces.Single(), "the closed main window");
            loaded.Save(folder);
            stored = System.Text.Json.JsonSerializer.Deserialize<UserSettings>(
                File.ReadAllText(settingsFile))!;
            AssertMaps(stored.LastMainWindow?.Workspaces.Single(), "the rewritten closed main window");

            // Legacy workspace history converts its bookmarks too.
            var state = new WorkspaceState { Navigation = [bookmark], NavigationIndex = 0 };
            // A legacy workspace.json holding the same bookmark; WorkspaceState.Load must convert
            // its view the same way settings are converted.
            File.WriteAllText(workspaceFile,
                System.Text.Json.JsonSerializer.Serialize(state));
            var archived = WorkspaceState.Load(folder, loaded);
            check(archived.NavigationIndex == 0 &&
                archived.Navigation.SequenceEqual([expectedBookmark]),
                $"legacy workspace history loads {mode} as {expected}");
            archived.Save(folder);
            var restored = System.Text.Json.JsonSerializer.Deserialize<WorkspaceState>(
                File.ReadAllText(workspaceFile))!;
            check(restored.Navigation.SequenceEqual([expectedBookmark]),
                $"legacy workspace history saves {mode} as {expected}");

            // The archived world file continues to own its history.
            File.Delete(workspaceFile);
            // With workspace.json gone, the history is read from world.json. Saving must not
            // rewrite that file, so its text must match exactly.
            var migrated = System.Text.Json.JsonSerializer.Serialize(state);
            File.WriteAllText(worldFile, migrated);
            var current = WorkspaceState.Load(folder, loaded);
            current.Save(folder);
            check(current.Navigation.SequenceEqual([expectedBookmark])
                && File.ReadAllText(worldFile) == migrated,
                $"archived world history loads {mode} as {expected} and keeps its source file");

            // A version-2 file's setting seeds the map of a saved tab.
            var oldTab = WorkspaceLayout.CreateTab("Disk");
            // A version-2 file with the stored view at the top level and one renamed Disk tab;
            // loading must seed that tab's map view from it.
            oldTab.Name = "Old disk"; oldTab.AutoName = false;
            var oldSetting = new UserSettings
            {
                Version = 2, FilesystemView = mode, Workspaces = [oldTab],
            };
            var seeded = RoundTripMaps(oldSetting);
            check(seeded.Workspaces.Single(t => t.Id == oldTab.Id).MapPanel.View == expected,
                $"the version-2 setting seeds the map with {expected} for stored {mode}");

            // The shared assertion: the tab exists, its map view and history are converted, the
            // navigation index stays 0, and the camera's six values are kept only when the view
            // was unchanged and dropped otherwise.
            void AssertMaps(WorkspaceTab? tab, string place)
            {
                check(tab is { } t && t.MapPanel?.View == expected &&
                    t.Context.NavigationIndex == 0 &&
                    t.Context.Navigation.SequenceEqual([expectedBookmark]) &&
                    t.Camera.Length == (mode == expected ? 6 : 0),
                    $"{place} preserves the map and history as {expected} for stored {mode}, {(mode == expected ? "with its camera" : "without the old layout's camera")}");
            }

            // A Disk tab with the stored view on its map, the bookmark history and a six-value
            // camera.
            WorkspaceTab MapTab()
            {
                var tab = WorkspaceLayout.CreateTab("Disk");
                tab.MapPanel.View = mode;
                tab.Context = new TabContext { Navigation = [bookmark], NavigationIndex = 0 };
                tab.Camera = [1, 2, 3, 100, .5f, .6f];
                return tab;
            }

            // Wraps a fresh MapTab in a window record whose Copies lists that tab's id.
            WorkspaceWindowRecord MapState(bool main)
            {
                var tab = MapTab();
                return new WorkspaceWindowRecord
                {
                    Main = main, Workspaces = [tab], Copies = [tab.Id],
                };
            }
        }

        // Writes with the serializer directly, bypassing Save, so the file keeps the given Version
        // and fields exactly as set.
        UserSettings RoundTripMaps(UserSettings original)
        {
            File.WriteAllText(settingsFile, System.Text.Json.JsonSerializer.Serialize(original));
            return UserSettings.Load(folder);
        }
    }

    /// <summary>
    /// The folder operations open their preset at the folder asked for. "See what fills…" keeps
    /// the open map's view and scan rather than the preset's; "Watch changes in…" maps the folder
    /// in an Activity tab.
    /// </summary>
    static void OperationChecks(string folder, Action<bool, string> check)
    {
        // The session keeps its data beside the folder, so the folder holds nothing of its own.
        using var app = new ApplicationSession(Path.Combine(Path.GetDirectoryName(folder)!, "workspace-operations"));
        // The open tab has a non-default view and scan, so the Sizes operation can be seen to copy
        // them instead of taking the preset's.
        var open = WorkspaceLayout.CreateTab("Disk");
        open.MapPanel.View = FilesystemViewMode.TreeV;
        open.MapPanel.ScanMode = MapScanMode.ProcessPaths;
        using var session = app.CreateView(new UserSettings { Workspaces = [open] });
        // Three no-op callbacks are passed; only the tab state is checked.
        using var ui = new CompactUi(session, () => { }, () => { }, () => { });

        // Operations queue commands; dispatching them and blocking on the task applies them before
        // ActiveTab is read.
        ui.OpenFolderOperation(CompactUi.FolderOperation.Sizes, folder);
        ui.DispatchCommandsAsync().GetAwaiter().GetResult();
        // The active tab must be a new Disk tab, not the open one, with the open map's view and
        // scan and the normalized folder.
        check(!ReferenceEquals(ui.ActiveTab, open) && ui.ActiveTab is
            {
                Template: "Disk",
                MapPanel: { View: FilesystemViewMode.TreeV, ScanMode: MapScanMode.ProcessPaths } sizes
            } && sizes.Folder == Paths.Normalize(folder),
            "a size map of a folder opens in a new Disk tab with the open map's view and scan");

        // The Changes operation must open an Activity tab whose map folder is the normalized path.
        ui.OpenFolderOperation(CompactUi.FolderOperation.Changes, folder);
        ui.DispatchCommandsAsync().GetAwaiter().GetResult();
        check(ui.ActiveTab is { Template: "Activity", MapPanel: { } changes } && changes.Folder == Paths.Normalize(folder),
            "watching a folder's changes opens an Activity tab mapping that folder");
    }

    /// <summary>
    /// Checks the version-30 widening of the Files Size column in the defaults and in the panes of
    /// saved tabs, open windows and the last main window, and checks that the widening runs only
    /// once.
    /// </summary>
    static void FilesSizeMigration(Action<bool, string> Check)
    {
        // A Files tab whose Files pane carries the given column text.
        WorkspaceTab FilesTab(string columns)
        {
            var tab = WorkspaceLayout.CreateTab("Files");
            tab.Panels.First(p => p.Kind == PanelKind.Files).FilesColumns = columns;
            return tab;
        }
        PanelState FilesPane(WorkspaceTab tab) => tab.Panels.First(p => p.Kind == PanelKind.Files);

        // Saved Files columns held a Size column 90 wide; version 30 widens
        // it, scaled by the saved reference scale where there is one.
        int sizeWidth = 140;
        // Column text in its saved form, where the Width=90 entry is the Size column; widened
        // swaps only that width for 140.
        string narrow = "Column 0 Width=205 Order=1\nColumn 1 Width=90 Order=0 Sort=0^";
        string widened = narrow.Replace("Width=90", $"Width={sizeWidth}", StringComparison.Ordinal);
        // The tabs cover a 90-wide Size, a 180-wide one, one with no width, an open window, and a
        // closed main window whose text has a RefScale.
        var legacy = new UserSettings
        {
            Version = 29,
            FilesDefaults = new FilesViewDefaults(-1, false, narrow, true, 184, FilesViewMode.List, -1),
            Workspaces = [FilesTab(narrow), FilesTab("Column 1 Width=180"), FilesTab("Column 1 Sort=0^")],
            Windows = [new WorkspaceWindowRecord { Workspaces = [FilesTab(narrow)] }],
            LastMainWindow = new WorkspaceWindowRecord
            { Main = true, Workspaces = [FilesTab("RefScale=34\nColumn 1 Width=190")] },
        };
        legacy.Normalize();
        // Worked numbers: the plain 90 becomes 140. The RefScale entry expects 140 × 2 = 280, so
        // its 190 counts as narrow at that scale and is widened, while 180 with no RefScale is
        // already above 140 and is kept.
        Check(legacy.Version == 30 && legacy.FilesDefaults.Columns == widened &&
            FilesPane(legacy.Workspaces[0]).FilesColumns == widened &&
            FilesPane(legacy.Windows.Single().Workspaces.Single()).FilesColumns == widened &&
            FilesPane(legacy.LastMainWindow!.Workspaces.Single()).FilesColumns ==
                $"RefScale=34\nColumn 1 Width={sizeWidth * 2}",
            "version 30 widens saved Files Size defaults and panes, including open and closed windows at their saved scale");
        Check(FilesPane(legacy.Workspaces[1]).FilesColumns == "Column 1 Width=180" &&
            FilesPane(legacy.Workspaces[2]).FilesColumns == "Column 1 Sort=0^",
            "version 30 keeps wider Size widths and layouts with no explicit Size width");

        // The migration runs once, so any width made since is the columns' own.
        FilesPane(legacy.Workspaces[0]).FilesColumns = narrow;
        // The pane and the defaults are both set back to 90 after Version is already 30, so a
        // second Normalize must leave them alone.
        legacy.FilesDefaults = legacy.FilesDefaults with { Columns = narrow };
        legacy.Normalize();
        Check(FilesPane(legacy.Workspaces[0]).FilesColumns == narrow &&
            legacy.FilesDefaults.Columns == narrow,
            "a Size column made narrower following the upgrade keeps its width");
    }

    /// <summary>
    /// Builds version-28 settings with saved tabs, an open window, a closed main window and a
    /// hidden list. It checks that saved layouts matching built-ins are dropped, kept ones are
    /// renamed, and window sources and hidden entries are pruned. It then checks fresh defaults and
    /// the save of an empty catalogue.
    /// </summary>
    static void SavedWorkspaceMigration(string folder, Action<bool, string> Check)
    {
        // The Network tab differs from the built-in only by a lower-case name, so it still counts
        // as matching the built-in layout.
        var network = WorkspaceLayout.CreateTab("Network");
        network.Name = "network";
        // A Files tab with two file panes side by side over selection Details.
        var files = WorkspaceLayout.CreateTab("Files");
        var left = WorkspaceLayout.Create(PanelKind.Files);
        var right = WorkspaceLayout.Create(PanelKind.Files);
        var details = WorkspaceLayout.CreateDetails(DetailsMode.Selection);
        files.Panels = [left, right, details];
        files.Layout = LayoutNode.V(0.62f, LayoutNode.H(0.5f,
            LayoutNode.Leaf(left.Id), LayoutNode.Leaf(right.Id)), LayoutNode.Leaf(details.Id));
        // Six files panes stacked in one leaf.
        var search = WorkspaceLayout.CreateTab("Search");
        // Six Files panes in one leaf differ from the Search template, so this entry must survive.
        search.Panels = Enumerable.Range(0, 6).Select(_ => WorkspaceLayout.Create(PanelKind.Files)).ToList();
        search.Layout = LayoutNode.Leaf(search.Panels.Select(p => p.Id).ToArray());
        // Four files panes stacked in one leaf of a Files tab.
        var oldPreset = WorkspaceLayout.CreateTab("Files");
        oldPreset.Panels = Enumerable.Range(0, 4).Select(_ => WorkspaceLayout.Create(PanelKind.Files)).ToList();
        oldPreset.Layout = LayoutNode.Leaf(oldPreset.Panels.Select(p => p.Id).ToArray());
        // A tab its owner renamed.
        var renamed = WorkspaceLayout.CreateTab("Disk");
        renamed.Name = "Project sizes"; renamed.AutoName = false;
        // The closed main window is built from the Files tab by FromSaved.
        var main = WorkspaceWindowRecord.FromSaved(files);
        main.Main = true;
        var settings = new UserSettings
        {
            Version = 28,
            Workspaces = [network, files, search, oldPreset, renamed],
            Windows = [
                new WorkspaceWindowRecord
                { Workspaces = [WorkspaceLayout.Clone(network), WorkspaceLayout.Clone(search)] },
            ],
            LastMainWindow = main,
            LauncherHidden = [network.Id, files.Id, oldPreset.Id],
        };
        settings.Normalize();
        // network and files match built-ins and are removed; the remaining order, search,
        // oldPreset, renamed, follows the original list.
        Check(settings.Version == 30 &&
            settings.Workspaces.Select(t => t.Id).SequenceEqual([search.Id, oldPreset.Id, renamed.Id]),
            "version 29 removes layouts that match built-ins, including the old two-pane Files preset");
        // Kept entries get "(saved)" names with AutoName off, so they do not clash with the
        // built-ins.
        Check(search is { Name: "Search (saved)", AutoName: false } && search.Panels.Count == 6
            && oldPreset is { Name: "Files (saved)", AutoName: false } && oldPreset.Panels.Count == 4,
            "version 29 keeps the owner's changed Search and Files layouts with distinct names");
        Check(renamed is { Name: "Project sizes", AutoName: false },
            "a user-renamed entry keeps its name");
        var window = settings.Windows.Single();
        // The window's copy of network has no source once its saved entry is gone, and keeps the
        // name "network". The search copy keeps search's id as its source and shows the name
        // "Search".
        Check(window.Copies.SetEquals([network.Id, search.Id]) &&
            window.SourceOf(window.Workspaces[0]) == "" && window.Workspaces[0].Name == "network" &&
            window.SourceOf(window.Workspaces[1]) == search.Id &&
            window.Workspaces[1].Name == "Search",
            "migrated window tabs keep their layouts and only surviving sources");
        var restoredMain = settings.LastMainWindow;
        // The closed main window keeps a single three-panel tab with no source, and LauncherHidden
        // keeps only oldPreset, the one hidden entry still present.
        Check(restoredMain != null &&
            restoredMain.Copies.SetEquals(restoredMain.Workspaces.Select(t => t.Id)) &&
            restoredMain.SourceOf(restoredMain.Workspaces.Single()) == "" &&
            restoredMain.Workspaces.Single().Panels.Count == 3 &&
            settings.LauncherHidden.SequenceEqual([oldPreset.Id]),
            "a closed main window keeps its copy and removed entries leave the hidden list");
        // The serialized text must be identical before and after a second Normalize, so running
        // the migration again changes nothing.
        var migrated = System.Text.Json.JsonSerializer.Serialize(settings);
        settings.Normalize();
        Check(System.Text.Json.JsonSerializer.Serialize(settings) == migrated,
            "normalizing the migrated settings a second time changes nothing");

        // Fresh settings get a main window of default copies, and an active
        // index outside it is clamped
        var old = new UserSettings { ActiveWorkspace = 99 };
        // With no windows and an active index of 99, Normalize creates a main window of default
        // copies and clamps the index to 0.
        old.Normalize();
        var first = old.Windows.Single();
        Check(old.Workspaces.Count == 0 && old.ActiveWorkspace == 0 && first.Main &&
            first.Sources.Count == 0 && first.Copies.SetEquals(
                first.Workspaces.Select(t => t.Id)) && first.Workspaces.Select(t => t.Template)
                .SequenceEqual(WorkspaceLayout.Defaults().Select(t => t.Template)),
            "fresh settings put all default copies in the main window and leave the saved list empty");
        // The windows are cleared before saving, and the reload must not recreate default windows.
        old.Windows.Clear();
        old.Save(folder);
        var empty = UserSettings.Load(folder);
        Check(empty.Workspaces.Count == 0 && empty.ActiveWorkspace == 0 && empty.Windows.Count == 0,
            "an empty catalogue and closed windows survive saving and loading");
    }

    /// <summary>
    /// Computes the width and height of the intersection; it counts as an overlap only when both
    /// exceed half a unit. Touching edges pass: (0,0,100,100) and (100,0,50,100) give a width of 0.
    /// </summary>
    static bool Overlap(CanvasRect a, CanvasRect b)
    {
        float width = Math.Min(a.X + a.Width, b.X + b.Width) - Math.Max(a.X, b.X);
        float height = Math.Min(a.Y + a.Height, b.Y + b.Height) - Math.Max(a.Y, b.Y);
        return width > 0.5f && height > 0.5f;
    }

    /// <summary>
    /// All panel ids in leaf order, repeats included, so callers can detect duplicates and compare
    /// them against the panel list.
    /// </summary>
    static IEnumerable<string> TreeIds(LayoutNode node) =>
        node.Leaves().SelectMany(l => l.Panels);
}
