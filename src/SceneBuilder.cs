/*
 * Builds one renderable scene snapshot per call from disk, process, network and file-I/O
 * snapshots, and keeps layout caches between calls while the root, process-path mode and
 * filesystem view stay the same. Build clears those caches when that identity changes. It then
 * either lays out the disk map through PrepareWorld, a squarified treemap of nested boxes stacked
 * by depth, or hands off to the exploration layout. The process and network layouts then append
 * into the same instance, item, line and binding lists, and move lines and projector passes
 * follow. PrepareWorld also runs Summarize, whose kind and age summaries drive lens colours, the
 * legend and findings, while Pick and Intersect cast rays against a finished snapshot to map a
 * pixel back to an item.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;

namespace BrariVo;

public sealed class SceneBuilder
{
    /// <summary>
    /// The entries array the disk map was last prepared from; Build compares it by reference, not
    /// by content, to decide whether PrepareWorld must run again.
    /// </summary>
    private DiskEntry[]? worldEntries;
    /// <summary>
    /// Root of the prepared disk-map tree; stays null when PrepareWorld cannot find the focus
    /// entry, and then Build draws no disk boxes.
    /// </summary>
    private WorldNode? worldRoot;
    private AreaMetric worldMetric;
    /// <summary>
    /// Incremented before each snapshot is created, so each snapshot from this builder carries a
    /// larger revision than the one before.
    /// </summary>
    private long revision;
    /// <summary>
    /// Caps both how many entries PrepareWorld reads and how many nodes it builds.
    /// </summary>
    private const int WorldBudget = 100_000;
    public const int MoveBudget = 16;
    /// <summary>
    /// Treemap cache keyed by directory path plus "|" plus metric. Each value holds the child ids
    /// in layout order, their unit-square rects and the weights they were computed from.
    /// </summary>
    private readonly Dictionary<string, (long[] Bytes, Rect[] Rects, double[] Weights)> layouts = new(
        StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per entry id, whether its children were drawn on the last frame; Add uses it to pick between
    /// two expansion thresholds.
    /// </summary>
    private readonly Dictionary<long, bool> expanded = [];
    private readonly ProcessSceneLayout processLayout = new();
    private readonly NetworkSceneLayout networkLayout = new();
    private readonly ActivitySceneProjector activityLayout = new();
    private readonly ExplorationLayout explorationLayout = new();
    /// <summary>
    /// Path-to-item map for laid-out entries with non-negative ids; it is shared with the
    /// exploration, process and activity layouts, so they can find where a path sits in the scene.
    /// </summary>
    private readonly Dictionary<string, SceneItem> worldRegions = new(StringComparer.OrdinalIgnoreCase);
    private string previousWorld = "";
    private string worldFocus = "";
    /// <summary>
    /// Per directory id: bytes per file kind for scanned files anywhere below it, and the newest
    /// modified time seen there.
    /// </summary>
    private readonly Dictionary<long, (long[] KindBytes, DateTime? Modified)> lensSummaries = new();
    /// <summary>
    /// Totals over the whole focus subtree plus one (modified, bytes) pair per scanned file;
    /// Partial marks a subtree cut short by the budget or a provisional scan.
    /// </summary>
    private (long[] KindBytes, long[] KindFiles, List<(DateTime? Modified, long Bytes)> Ages, bool Partial)? lensTotals;
    private (long[] Bytes, long[] Files)? ageTotals;
    /// <summary>
    /// Displayed time in whole minutes at which ageTotals was computed.
    /// </summary>
    private long ageTotalsMinute;

    internal int CachedLayoutCount => layouts.Count;
    internal int ExpansionCount => expanded.Count;

    public SceneSnapshot Build(DiskSnapshot disk, ProcessSnapshot processes, AreaMetric metric, bool allProcesses,
        CameraState camera, int width, int height, float now, DateTime epoch, string? selectedKey = null,
        SceneOptions? options = null, NetworkSnapshot? network = null, FileIoSnapshot? fileIo = null)
    {
        var timer = Stopwatch.StartNew();
        options ??= new();
        network ??= NetworkSnapshot.Empty;
        fileIo ??= FileIoSnapshot.Empty;
        // File I/O is narrowed to the disk root before any layout uses it.
        fileIo = fileIo.Within(disk.Root);
        var displayedUtc = epoch.AddSeconds(now);
        // A change to root, process-path mode or filesystem view drops every cache, because cached
        // rects, expansion flags and regions belong to one tree.
        string world = disk.Root + "|" + disk.Status.ProcessPathsOnly + "|" + options.FilesystemView;
        if (world != previousWorld)
        {
            layouts.Clear();
            expanded.Clear();
            processLayout.Clear();
            networkLayout.Clear();
            activityLayout.Clear();
            worldEntries = null;
            worldRoot = null;
            worldRegions.Clear();
            previousWorld = world;
        }
        if (worldMetric != metric)
        {
            // The activity layout is cleared whenever the metric changes, because its positions
            // depend on the areas the metric produced.
            activityLayout.Clear();
            // The disk map records the metric when PrepareWorld runs below; other views record it here.
            if (options.FilesystemView != FilesystemViewMode.DiskMap) worldMetric = metric;
        }
        // The disk map is rebuilt only when the entries array is a different instance, the focus
        // path changed or the metric changed; otherwise the cached worldRoot is walked again.
        if (options.FilesystemView == FilesystemViewMode.DiskMap &&
            (!ReferenceEquals(worldEntries, disk.Entries) || worldFocus != disk.Focus || worldMetric != metric))
            PrepareWorld(disk, metric);
        var instances = new List<GpuInstance>();
        var items = new List<SceneItem>();
        var lines = new List<SceneLine>();
        var bindings = new List<SceneLineBinding>();
        // The aspect ratio guards against a zero height (treated as 1) and never goes below .1.
        var matrix = camera.ViewProjection(Math.Max(.1f, (float)width / Math.Max(1, height)));
        string[] expiring = [];
        // Exploration views add their own items and return expiring keys that become
        // ExplorationDemand; otherwise the prepared tree is walked by Add, which culls and applies
        // level of detail.
        if (FilesystemViews.IsExploration(options.FilesystemView))
            expiring = explorationLayout.Append(disk, camera, width, height, selectedKey, instances, items, lines, worldRegions, options.FilesystemView, bindings);
        else if (worldRoot is not null) Add(worldRoot);
        // The process layout runs before the network layout because the network layout, the hover
        // line and the file-I/O projector all use the process pins it returns.
        var processResult = processLayout.Append(processes, network, options, disk.Root, allProcesses,
            worldRegions, camera, height, displayedUtc, epoch, selectedKey, instances, items, lines, fileIo, bindings);
        networkLayout.Append(network, options, disk.Root, allProcesses, processResult.Pins, camera, height,
            displayedUtc, epoch, selectedKey, instances, items, lines, bindings);
        // A hover line is drawn only when the hovered key is a process pin and the hovered path
        // matches a disk item. It runs from the pin's centre to the top centre of that item.
        if (options.HoveredKey is { } hoveredKey && options.HoveredPath is { } hoveredPath &&
            processResult.Pins.TryGetValue(hoveredKey, out var pin) &&
            items.FirstOrDefault(i => !i.IsProcess && !i.IsNetwork && i.Path.Equals(hoveredPath,
                StringComparison.OrdinalIgnoreCase)) is { } hoveredTarget)
        {
            // The binding stores lines.Count before the line is added, so its index points at the
            // line created next.
            bindings.Add(new(lines.Count, pin.Key, hoveredTarget.Key));
            lines.Add(new()
            {
                A = (pin.Minimum + pin.Maximum) * .5f,
                B = new((hoveredTarget.Minimum.X + hoveredTarget.Maximum.X) * .5f, hoveredTarget.Maximum.Y,
                    (hoveredTarget.Minimum.Z + hoveredTarget.Maximum.Z) * .5f),
                Color = ThemeColors.Alpha(ThemeColors.Text, .85f)
            });
        }
        // Move lines are added after every layout, so a move can attach to any item already
        // placed.
        AddMoves(disk, options, displayedUtc, items, lines, bindings);
        // The legend is left out for the Size lens and for exploration views, and exploration
        // demand is empty while exploration is paused.
        var scene = new SceneSnapshot(++revision, instances.ToArray(), lines.ToArray(), items.ToArray(),
            disk.Root, disk.Focus, disk.Status.Entries, 0, processResult.Groups,
            EventDurationSeconds: EventVisualTiming.Duration(options.EventDurationSeconds),
            AncestorDelaySeconds: EventVisualTiming.AncestorDelay(options.AncestorDelaySeconds),
            EventVisualUtc: displayedUtc,
            LineBindings: bindings.ToArray(), FilesystemView: options.FilesystemView,
            ExplorationDemand: options.ExplorationPaused ? [] : expiring,
            FocusItem: FilesystemViews.IsExploration(options.FilesystemView)
                ? worldRegions.GetValueOrDefault(disk.Focus) : null,
            ExplorationView: FilesystemViews.IsExploration(options.FilesystemView) ? explorationLayout.Status : null,
            Legend: options.Lens == MapLens.Size || FilesystemViews.IsExploration(options.FilesystemView)
                ? null : Legend(options.Lens, displayedUtc),
            Findings: FilesystemViews.IsExploration(options.FilesystemView) ? null : Findings(displayedUtc),
            FocusFrame: FilesystemViews.IsExploration(options.FilesystemView)
                ? explorationLayout.FocusFrame : null);
        // Each projector takes the previous snapshot and returns a new one, so the order of these
        // three passes decides which later pass sees which earlier changes.
        scene = SceneSemantics.Project(scene, disk, processes, network, displayedUtc);
        scene = activityLayout.Project(scene, disk, worldRegions, displayedUtc, epoch);
        scene = FileIoSceneProjector.Project(scene, fileIo, processResult.Pins, displayedUtc, epoch,
            selectedKey, activityLayout);
        timer.Stop();
        // The reported time covers the whole build, projectors included.
        return scene with { LayoutMilliseconds = timer.Elapsed.TotalMilliseconds };
        // Recursive walk of the prepared tree. It culls off-screen nodes, colours each box, and
        // decides from the box's on-screen size whether to descend into its children.
        void Add(WorldNode node)
        {
            var entry = node.Entry;
            var rect = node.Bounds;
            // Drawing stops once the instance count reaches 97_310, and a node whose footprint at
            // its base height is off screen is skipped together with its whole subtree.
            if (instances.Count >= 97_310 || !Visible(rect, node.Item.Minimum.Y)) return;
            // Base intensity rises by .015 per depth level up to depth 15: depth 0 gives .45 and
            // depth 15 or deeper gives .675.
            var color = entry.IsUnscanned ? ThemeColors.Intensity(ThemeColors.Unknown, .45f)
                : ThemeColors.Intensity(entry.IsDirectory ? ThemeColors.Disk : ThemeColors.File,
                    .45f + Math.Min(node.Depth, 15) * .015f);
            // A lens other than Size overrides the colour whenever LensValue returns an index. For
            // example, with the Type lens a file at depth 3 gets .7 + .03 = .73, and if an
            // isolated index is set and differs, that becomes about .16.
            if (options.Lens != MapLens.Size && !entry.IsUnscanned &&
                LensValue(entry, options.Lens, displayedUtc) is { } lensIndex)
            {
                var lensColor = options.Lens == MapLens.Type
                    ? MapLensColors.KindColors[lensIndex] : MapLensColors.AgeColors[lensIndex];
                var intensity = options.Lens == MapLens.Age
                    ? (entry.IsDirectory ? .72f : .95f)
                    : (entry.IsDirectory ? .45f : .7f);
                intensity += Math.Min(node.Depth, 15) * .01f;
                if (options.LensIsolate is { } isolated && lensIndex != isolated) intensity *= .22f;
                color = ThemeColors.Intensity(lensColor, intensity);
            }
            // The selection weight is 1 for the selected key and .5 for the hovered key or hovered
            // path, otherwise 0; it is packed into Meta next to the entry id.
            float selected = selectedKey == node.Item.Key ? 1 : options.HoveredKey == node.Item.Key ? .5f
                : options.HoveredPath is not null && entry.Path.Equals(options.HoveredPath,
                    StringComparison.OrdinalIgnoreCase) ? .5f : 0;
            instances.Add(new()
            {
                Bounds = new(rect.X, rect.Z, rect.W, rect.D),
                Shape = new(node.Item.Minimum.Y, node.Item.Maximum.Y - node.Item.Minimum.Y, -100, 0),
                Color = color, Meta = new(entry.Id, selected, 0, 0)
            });
            // The item is added even when its children are not drawn.
            items.Add(node.Item);
            if (node.Children.Length == 0) return;
            // The shorter side is turned into rough pixels as side × height / scale, with
            // hysteresis: an expanded node stays open while above 8 px, and a closed one opens
            // only above 12. For example, side 2, height 600 and scale 100 give 12 px, so that
            // node expands only if it was already expanded.
            var expandForRecursion = Math.Min(rect.W, rect.D) * height / Math.Max(1, camera.Scale)
                > (expanded.GetValueOrDefault(entry.Id) ? 8 : 12);
            // The flag is stored on every visit, so the next frame applies the matching threshold.
            expanded[entry.Id] = expandForRecursion;
            if (!expandForRecursion) return;
            foreach (var child in node.Children)
            {
                var childProjected = Math.Min(child.Bounds.W, child.Bounds.D) * height / Math.Max(1f, camera.Scale);
                // Children smaller than 2.5 px are not drawn; unscanned children with zero weight
                // need 3 px.
                float minimum = child.Entry.IsUnscanned && (metric == AreaMetric.Bytes
                    ? child.Entry.TotalBytes : child.Entry.Files) == 0 ? 3 : 2.5f;
                if (childProjected >= minimum) Add(child);
                if (instances.Count >= 97_310) break;
            }
        }
        // Projects the four footprint corners at height y and tests the 2D bounding box against
        // the clip square widened to ±1.2, so boxes just past the screen edge still count as
        // visible.
        bool Visible(Rect r, float y)
        {
            Vector3[] points = [new(r.X, y, r.Z), new(r.X + r.W, y, r.Z),
                               new(r.X, y, r.Z + r.D), new(r.X + r.W, y, r.Z + r.D)];
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var point in points)
            {
                var p = Vector4.Transform(new Vector4(point, 1), matrix);
                x0 = Math.Min(x0, p.X / p.W); x1 = Math.Max(x1, p.X / p.W);
                y0 = Math.Min(y0, p.Y / p.W); y1 = Math.Max(y1, p.Y / p.W);
            }
            return x1 >= -1.2f && x0 <= 1.2f && y1 >= -1.2f && y0 <= 1.2f;
        }
    }

    /// <summary>
    /// Rebuilds the disk-map tree and its regions and summaries for the current entries, focus and
    /// metric, pruning caches down to entries that still exist.
    /// </summary>
    private void PrepareWorld(DiskSnapshot disk, AreaMetric metric)
    {
        worldEntries = disk.Entries;
        worldFocus = disk.Focus;
        worldMetric = metric;
        worldRoot = null;
        worldRegions.Clear();
        lensSummaries.Clear();
        lensTotals = null;
        ageTotals = null;
        // Only the first WorldBudget entries are used; entries beyond that are left out of both
        // layout and summaries, and Summarize is then told the data is partial.
        var entries = disk.Entries.Take(WorldBudget).ToArray();
        // Cached layouts survive only for directories still present under the current metric, and
        // expansion flags only for ids still present.
        var retainedPaths = entries.Where(e => e.IsDirectory)
            .Select(e => e.Path + "|" + metric)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in layouts.Keys.Where(k => !retainedPaths.Contains(k)).ToArray()) layouts.Remove(key);
        var retainedIds = entries.Select(e => e.Id).ToHashSet();
        foreach (var key in expanded.Keys.Where(k => !retainedIds.Contains(k)).ToArray()) expanded.Remove(key);

        // The focus must be the path of an entry with a non-negative id, or the tree stays null.
        // ToDictionary throws if two such entries share a path, compared case-insensitively.
        if (!entries.Where(e => e.Id >= 0).ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .TryGetValue(disk.Focus, out var focus)) return;
        // Children are grouped by parent path and sorted by id, which fixes the order of weights
        // given to Squarify and so keeps the layout stable between rebuilds.
        var children = entries.GroupBy(e => e.Parent, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Id).ToArray(), StringComparer.OrdinalIgnoreCase);
        // The prefix makes item keys distinct per root and process-path mode.
        var keyPrefix = "disk:" + DiskCacheIdentity.For(disk.Root, disk.Status.ProcessPathsOnly) + ":";
        int prepared = 0;

        // Builds one node: a box whose base sits at depth × .24 with height .18 for directories
        // and .13 for files, so each level rests above its parent. It then recurses into children
        // that fit.
        WorldNode? Add(DiskEntry entry, Rect rect, int depth)
        {
            // Counts every node built; the child loops check it against WorldBudget before each
            // child.
            prepared++;
            float top = depth * .24f;
            bool directory = entry.IsDirectory;
            float height = directory ? .18f : .13f;
            var item = new SceneItem(entry.Id, keyPrefix + entry.Id,
                entry.Name + (entry.IsUnscanned ? " · unscanned" : ""), entry.Path,
                directory, new(rect.X, top, rect.Z), new(rect.X + rect.W, top + height, rect.Z + rect.D),
                false, entry.Id < 0, entry.IsUnscanned);
            var nested = new List<WorldNode>();
            // Recursion happens only into scanned directories with non-negative ids, below depth
            // 30, that have at least one child entry.
            if (directory && !entry.IsUnscanned && entry.Id >= 0 && depth < 30 &&
                children.TryGetValue(entry.Path, out var childEntries))
            {
                // Up to 48 unscanned zero-weight children are drawn as a grid of equal squares, 12
                // per row. For example, a parent whose shorter side is 28 gives side 2 and gap .1,
                // so child 13 lands at column 1, row 1, offset .4 + 2.1 from the corner on both
                // axes.
                var empty = childEntries.Where(e => e is { IsUnscanned: true } &&
                    (metric == AreaMetric.Bytes ? e.TotalBytes : e.Files) == 0).Take(48).ToArray();
                for (int i = 0; i < empty.Length && prepared < WorldBudget; i++)
                {
                    float side = Math.Min(2.4f, Math.Min(rect.W, rect.D) / 14);
                    float gap = side * .05f; if (side <= 0) continue;
                    // Add always returns a node, so the null-forgiving operator holds here.
                    nested.Add(Add(empty[i], new(rect.X + side * .2f + i % 12 * (side + gap),
                        rect.Z + side * .2f + i / 12 * (side + gap), side, side), depth + 1)!);
                }
                // Only children with positive weight get treemap space; scanned children with zero
                // weight are not drawn.
                var real = childEntries.Where(e => (metric == AreaMetric.Bytes ? e.TotalBytes : e.Files) > 0).ToArray();
                if (real.Length > 0)
                {
                    var weights = real.Select(e => (double)(metric == AreaMetric.Bytes ? e.TotalBytes : e.Files)).ToArray();
                    var bytes = real.Select(e => e.Id).ToArray();
                    string key = entry.Path + "|" + metric;
                    Rect[] local;
                    // A cached layout is reused only if the child ids and weights match exactly
                    // and in order; otherwise Squarify runs and its result replaces the cache
                    // entry.
                    if (layouts.TryGetValue(key, out var cached) && cached.Bytes.SequenceEqual(bytes) &&
                        cached.Weights.SequenceEqual(weights)) local = cached.Rects;
                    else { local = Squarify(weights); layouts[key] = (bytes, local, weights); }
                    // The parent keeps a border of 3.5% of its shorter side, capped at .32, and
                    // the usable area never goes negative.
                    float inset = Math.Min(.32f, Math.Min(rect.W, rect.D) * .035f);
                    var usable = new Rect(rect.X + inset, rect.Z + inset, Math.Max(0, rect.W - inset * 2), Math.Max(0, rect.D - inset * 2));
                    for (int i = 0; i < real.Length && prepared < WorldBudget; i++)
                    {
                        var area = local[i];
                        // Each unit-square rect is scaled into the usable area and then shrunk on
                        // every side by 6% of its shorter side, capped at .045; children left with
                        // no width or depth are skipped.
                        var child = new Rect(usable.X + area.X * usable.W, usable.Z + area.Z * usable.D, area.W * usable.W, area.D * usable.D);
                        float childInset = Math.Min(.045f, Math.Min(child.W, child.D) * .06f);
                        child = child with { X = child.X + childInset, Z = child.Z + childInset,
                            W = child.W - childInset * 2, D = child.D - childInset * 2 };
                        if (child.W > 0 && child.D > 0) nested.Add(Add(real[i], child, depth + 1)!);
                    }
                }
            }
            // ContentTop is the highest top anywhere below the item, or its own top when it has no
            // drawn children.
            float contentTop = nested.Count == 0 ? item.Maximum.Y : Math.Max(item.Maximum.Y,
                nested.Max(child => child.Item.ContentTop ?? child.Item.Maximum.Y));
            item = item with { ContentTop = contentTop };
            // Entries with negative ids are drawn but never registered as regions.
            if (entry.Id >= 0) worldRegions[entry.Path] = item;
            return new(entry, rect, depth, item, nested.ToArray());
        }
        // The focus always fills a 100 × 100 square centred on the origin.
        worldRoot = Add(focus, new(-50, -50, 100, 100), 0)!;
        // Totals are partial when the entry budget was reached or the disk status is provisional.
        Summarize(focus, children, entries.Length >= WorldBudget || disk.Status.Provisional);
    }

    /// <summary>
    /// Draws flow lines for files that changed folder within the event window, from where they were
    /// to where they went, using the items already placed.
    /// </summary>
    private static void AddMoves(DiskSnapshot disk, SceneOptions options, DateTime now,
        List<SceneItem> items, List<SceneLine> lines, List<SceneLineBinding> bindings)
    {
        // The window is never shorter than 3 seconds.
        double duration = Math.Max(3, EventVisualTiming.Duration(options.EventDurationSeconds));
        // Only filesystem-sourced activity observed no later than now and no older than the window
        // is considered.
        var activities = disk.Activities.Where(a => a.Source.StartsWith("filesystem", StringComparison.Ordinal) &&
            (now - a.ObservedUtc).TotalSeconds is >= 0 and var age && age <= duration).ToArray();
        // A rename counts as a move only when the parent folder changes; renames inside one folder
        // are ignored.
        var moves = activities.Where(a => a.Kind == ActivityKind.Renamed && a.OldPath?.Length > 0 &&
            !Paths.Parent(a.OldPath).Equals(Paths.Parent(a.Path), StringComparison.OrdinalIgnoreCase))
            .Select(a => (Old: a.OldPath!, New: a.Path, At: a.ObservedUtc)).ToList();
        var added = activities.Where(a => a.Kind == ActivityKind.Added).ToList();
        // A deletion pairs with an addition of the same name in another folder within 2 seconds,
        // with equal byte sizes whenever both are known. Each addition is removed once used so it
        // pairs only once, and the move takes the later of the two times.
        foreach (var gone in activities.Where(a => a.Kind == ActivityKind.Deleted))
        {
            var before = gone.Details?.Before?.Bytes;
            var destination = added.FirstOrDefault(a => Paths.Name(a.Path).Equals(Paths.Name(gone.Path), StringComparison.OrdinalIgnoreCase)
                && !Paths.Parent(a.Path).Equals(Paths.Parent(gone.Path), StringComparison.OrdinalIgnoreCase)
                && Math.Abs((a.ObservedUtc - gone.ObservedUtc).TotalSeconds) <= 2
                && (before is null || a.Details?.After?.Bytes is not { } afterBytes || afterBytes == before));
            if (destination is null) continue;
            added.Remove(destination);
            moves.Add((gone.Path, destination.Path, destination.ObservedUtc > gone.ObservedUtc
                ? destination.ObservedUtc : gone.ObservedUtc));
        }
        if (moves.Count == 0) return;
        var places = new Dictionary<string, SceneItem>(StringComparer.OrdinalIgnoreCase);
        // When several items share a path, the first one listed is the one used.
        foreach (var item in items) if (!item.IsProcess && !item.IsNetwork && item.Path.Length > 0)
                places.TryAdd(item.Path, item);
        // Walks up from a path to the nearest drawn item. It returns null on reaching the disk
        // root without a match, on a path that is its own parent, or after 64 steps.
        SceneItem? Nearest(string path)
        {
            for (int depth = 0; path.Length > 0 && depth < 64; depth++)
            {
                if (places.TryGetValue(path, out var item)) return item;
                if (path.Equals(disk.Root, StringComparison.OrdinalIgnoreCase)) return null;
                var next = Paths.Parent(path);
                if (next == path) return null;
                path = next;
            }
            return null;
        }
        // Only the newest MoveBudget moves are drawn. A move is skipped when either end has no
        // drawn item or both ends resolve to the same item, as when both lie under one collapsed
        // folder.
        foreach (var move in moves.OrderByDescending(m => m.At).Take(MoveBudget))
        {
            var before = Nearest(Paths.Parent(move.Old));
            var after = Nearest(move.New);
            if (before is null || after is null || before.Key == after.Key) continue;
            // The line fades with age but keeps at least .9 × .2 = .18 alpha.
            float level = EventVisualTiming.Level(move.At, now, (float)duration, 0, 1);
            bindings.Add(new(lines.Count, before.Key, after.Key));
            lines.Add(new()
            {
                A = Top(before), B = Top(after),
                Color = ThemeColors.Alpha(EventHighlightColors.For(VisualActivityKind.Moved), .9f * Math.Max(.2f, level)),
                Activity = new(SceneActivityMode.Flow, 0, 1, 3)
            });
        }
        static Vector3 Top(SceneItem item) => new((item.Minimum.X + item.Maximum.X) * .5f,
            item.Maximum.Y, (item.Minimum.Z + item.Maximum.Z) * .5f);
    }

    /// <summary>
    /// One recursive pass over the focus subtree fills the per-directory summaries and the kind and
    /// age totals; ageTotals is reset because the ages list it was built from is replaced.
    /// </summary>
    private void Summarize(DiskEntry focus, Dictionary<string, DiskEntry[]> children, bool partial)
    {
        var kindBytes = new long[MapLensColors.KindLabels.Length];
        var kindFiles = new long[kindBytes.Length];
        var ages = new List<(DateTime?, long)>();
        lensSummaries[focus.Id] = Scan(focus, 0);
        lensTotals = (kindBytes, kindFiles, ages, partial);
        ageTotals = null;

        (long[] Bytes, DateTime? Modified) Scan(DiskEntry entry, int depth)
        {
            var bytes = new long[kindBytes.Length];
            DateTime? modified = entry.ModifiedUtc;
            if (depth < 64 && children.TryGetValue(entry.Path, out var entries))
                foreach (var child in entries)
                    if (child.IsDirectory)
                    {
                        var summary = Scan(child, depth + 1);
                        for (int i = 0; i < bytes.Length; i++) bytes[i] += summary.Bytes[i];
                        if (summary.Modified is { } childModified && (modified is null || childModified > modified))
                            modified = childModified;
                    }
                    else if (!child.IsUnscanned)
                    {
                        int kind = MapLensColors.KindOf(child.Name);
                        bytes[kind] += child.Bytes;
                        kindBytes[kind] += child.Bytes;
                        kindFiles[kind]++;
                        ages.Add((child.ModifiedUtc, child.Bytes));
                        if (child.ModifiedUtc is { } fileModified && (modified is null || fileModified > modified))
                            modified = child.ModifiedUtc;
                    }
            lensSummaries[entry.Id] = (bytes, modified);
            return (bytes, modified);
        }
    }

    /// <summary>
    /// A file gets its kind or age bucket directly. A directory needs a summary: the Age lens uses
    /// its newest time, and the Type lens uses the kind with the most bytes, the lowest index on a
    /// tie. It returns null when there is no summary or no bytes; for example, [0, 500, 500] gives
    /// 1.
    /// </summary>
    private int? LensValue(DiskEntry entry, MapLens lens, DateTime now)
    {
        if (!entry.IsDirectory)
            return lens == MapLens.Type ? MapLensColors.KindOf(entry.Name) : MapLensColors.AgeOf(entry.ModifiedUtc, now);
        if (!lensSummaries.TryGetValue(entry.Id, out var summary)) return null;
        if (lens == MapLens.Age) return MapLensColors.AgeOf(summary.Modified, now);
        int best = -1; long bestBytes = 0;
        for (int i = 0; i < summary.KindBytes.Length; i++)
            if (summary.KindBytes[i] > bestBytes) { bestBytes = summary.KindBytes[i]; best = i; }
        return best >= 0 ? best : null;
    }

    /// <summary>
    /// Buckets each file's bytes and count by AgeOf against the displayed time. Because buckets
    /// depend on now, the result is recomputed at most once per displayed minute, and Summarize
    /// clears it when the file list changes.
    /// </summary>
    private (long[] Bytes, long[] Files) AgeTotals(List<(DateTime? Modified, long Bytes)> ages, DateTime now)
    {
        long minute = now.Ticks / TimeSpan.TicksPerMinute;
        if (ageTotals is { } cached && ageTotalsMinute == minute) return cached;
        var bytes = new long[MapLensColors.AgeLabels.Length];
        var files = new long[bytes.Length];
        foreach (var (modified, size) in ages)
        {
            int age = MapLensColors.AgeOf(modified, now);
            bytes[age] += size;
            files[age]++;
        }
        ageTotalsMinute = minute;
        return (ageTotals = (bytes, files)).Value;
    }

    /// <summary>
    /// Returns null until a disk-map summary exists. Both arrays come from AgeTotals, so index 5
    /// picks one age bucket's bytes and file count.
    /// </summary>
    private MapFindings? Findings(DateTime now)
    {
        if (lensTotals is not { } totals) return null;
        var ages = AgeTotals(totals.Ages, now);
        var kindBytes = ages.Bytes; var kindFiles = ages.Files;
        return new(kindBytes[5], kindFiles[5], totals.Partial);
    }

    /// <summary>
    /// The Type legend lists kinds with at least one file, largest byte total first; the Age legend
    /// lists non-empty buckets in bucket order.
    /// </summary>
    private LensLegend? Legend(MapLens lens, DateTime now)
    {
        if (lensTotals is not { } totals) return null;
        LensEntry[] entries;
        if (lens == MapLens.Type)
            entries = Enumerable.Range(0, totals.KindBytes.Length).Where(k => totals.KindFiles[k] > 0)
                .Select(k => new LensEntry(k, MapLensColors.KindLabels[k], totals.KindBytes[k],
                    totals.KindFiles[k], MapLensColors.KindColors[k]))
                .OrderByDescending(e => e.Bytes).ToArray();
        else
        {
            var (bytes, files) = AgeTotals(totals.Ages, now);
            entries = Enumerable.Range(0, bytes.Length).Where(a => files[a] > 0)
                .Select(a => new LensEntry(a, MapLensColors.AgeLabels[a], bytes[a], files[a], MapLensColors.AgeColors[a]))
                .ToArray();
        }
        return new(lens, entries, totals.Partial);
    }

    /// <summary>
    /// A footprint on the ground plane: X and Z are the corner, W runs along X and D along Z.
    /// </summary>
    private readonly record struct Rect(float X, float Z, float W, float D);

    private sealed record WorldNode(DiskEntry Entry, Rect Bounds, int Depth, SceneItem Item, WorldNode[] Children);

    /// <summary>
    /// Squarified treemap in the unit square. Weights become area fractions, and items join the
    /// current strip while its worst aspect ratio does not get worse. Results come back in input
    /// order, and an all-zero or empty input yields default rects.
    /// </summary>
    private static Rect[] Squarify(double[] weights)
    {
        var result = new Rect[weights.Length];
        double sum = weights.Sum();
        if (sum <= 0) return result;
        var area = weights.Select(x => x / sum).ToArray();
        float x = 0, z = 0, width = 1, depth = 1;
        // Worst aspect ratio of a strip of area total laid along a side of the given length:
        // max(side² × max / total², total² / (side² × min)), with min floored so it never divides
        // by zero.
        double Worst(int a, int b, double total, float side)
        {
            double min = double.MaxValue, max = 0;
            for (int i = a; i < b; i++) { min = Math.Min(min, area[i]); max = Math.Max(max, area[i]); }
            double squared = side * side;
            return Math.Max(squared * max / (total * total), total * total / (squared * Math.Max(min, 1e-30)));
        }
        for (int i = 0; i < area.Length;)
        {
            int end = i + 1; double total = area[i];
            // For weights [3, 1], the first strip is [.75] with worst 1.33. Adding .25 raises it
            // to 4, so the strip closes; .75 becomes the column (0, 0, .75, 1), and .25 then fills
            // (.75, 0, .25, 1).
            while (end < area.Length && Worst(i, end + 1, total + area[end], Math.Min(width, depth))
                <= Worst(i, end, total, Math.Min(width, depth))) total += area[end++];
            // When the free region is at least as wide as deep, the strip becomes a column on its
            // left with items stacked along Z; otherwise it becomes a row along its near edge with
            // items laid along X. The floors keep the divisions finite when a side reaches zero.
            if (width >= depth)
            {
                float columnWidth = (float)(total / Math.Max(depth, 1e-20f));
                float rowZ = z;
                for (int k = i; k < end; k++)
                {
                    float rowDepth = (float)(area[k] / Math.Max(columnWidth, 1e-20f));
                    result[k] = new(x, rowZ, columnWidth, rowDepth);
                    rowZ += rowDepth;
                }
                x += columnWidth; width = Math.Max(0, width - columnWidth);
            }
            else
            {
                float rowHeight = (float)(total / Math.Max(width, 1e-20f));
                float rowX = x;
                for (int k = i; k < end; k++)
                {
                    float rowWidth = (float)(area[k] / Math.Max(rowHeight, 1e-20f));
                    result[k] = new(rowX, z, rowWidth, rowHeight);
                    rowX += rowWidth;
                }
                z += rowHeight; depth = Math.Max(0, depth - rowHeight);
            }
            i = end;
        }
        return result;
    }

    /// <summary>
    /// Picks in three stages: a direct ray hit on items with screen indicators, then the nearest
    /// unoccluded indicator within its pick radius, then the nearest plain ray hit, which a nearby
    /// unoccluded projected pin can replace.
    /// </summary>
    public static SceneItem? Pick(SceneSnapshot scene, CameraState camera, Vector2 pixel, Vector2 viewport)
    {
        if (viewport.X <= 0 || viewport.Y <= 0) return null;
        // Returns null for a non-positive viewport or a view-projection that cannot be inverted.
        if (!Matrix4x4.Invert(camera.ViewProjection(viewport.X / viewport.Y), out var inverse)) return null;
        (Vector3 origin, Vector3 direction) Ray(Vector2 at)
        {
            // Unprojects the pixel at the near and far clip depths, flipping Y because pixel rows
            // grow downward. The direction is normalized, so Intersect distances are world units
            // along the ray.
            var near = Vector4.Transform(new Vector4(at.X / viewport.X * 2 - 1, 1 - at.Y / viewport.Y * 2, 0, 1), inverse);
            var far = Vector4.Transform(new Vector4(at.X / viewport.X * 2 - 1, 1 - at.Y / viewport.Y * 2, 1, 1), inverse);
            var origin = new Vector3(near.X, near.Y, near.Z) / near.W;
            return (origin, Vector3.Normalize(new Vector3(far.X, far.Y, far.Z) / far.W - origin));
        }
        var ray = Ray(pixel);
        var items = scene.Items.Where(i => !i.IndicatorHidden && i.IndicatorCenter is not null).ToArray();
        SceneItem? picked = null;
        float nearest = float.MaxValue;
        foreach (var item in items)
            if (Intersect(item, ray.origin, ray.direction) is { } hit && hit < nearest)
            { nearest = hit; picked = item; }
        if (picked is not null) return picked;
        float bestCenter = float.MaxValue;
        foreach (var item in items)
        {
            // Only indicators whose centre lies within the pick radius, measured in squared
            // pixels, are considered.
            if (Vector2.DistanceSquared(pixel, item.IndicatorCenter!.Value) > item.PickRadiusPixels * item.PickRadiusPixels) continue;
            var centerRay = Ray(item.IndicatorCenter.Value);
            float surface = Intersect(item, centerRay.origin, centerRay.direction) ?? float.MaxValue;
            // An indicator counts as hidden when another indicator item is hit measurably closer
            // along the ray through its own centre.
            bool hidden = items.Any(other => other != item &&
                Intersect(other, centerRay.origin, centerRay.direction) is { } otherHit && otherHit < surface - .00001f);
            float centerDistance = Vector2.DistanceSquared(item.IndicatorCenter.Value, pixel);
            if (!hidden && centerDistance < bestCenter) { bestCenter = centerDistance; picked = item; }
        }
        if (picked is not null) return picked;
        SceneItem? rayFallback = null;
        float fallbackHit = float.MaxValue;
        foreach (var item in scene.Items)
            if (item.IndicatorCenter is null && Intersect(item, ray.origin, ray.direction) is { } hit && hit < fallbackHit)
            { fallbackHit = hit; rayFallback = item; }
        var pinMatrix = camera.ViewProjection(viewport.X / viewport.Y);
        float bestPin = float.MaxValue;
        // Pins are items with a pick radius and no indicator centre. The marker is the centre for
        // network items and the top centre for everything else.
        foreach (var item in scene.Items) if (item.PickRadiusPixels > 0 && !item.IndicatorHidden && item.IndicatorCenter is null)
        {
            var top = item.IsNetwork ? (item.Minimum + item.Maximum) * .5f : new(
                (item.Minimum.X + item.Maximum.X) * .5f, item.Maximum.Y, (item.Minimum.Z + item.Maximum.Z) * .5f);
            var clip = Vector4.Transform(new Vector4(top, 1), pinMatrix);
            // Markers behind the camera or outside the clip depth range are skipped.
            if (clip.W <= 0 || clip.Z / clip.W is < 0 or > 1) continue;
            var marker = new Vector2((clip.X / clip.W + 1) * viewport.X / 2,
                (1 - clip.Y / clip.W) * viewport.Y / 2);
            float markerDistance = Vector2.DistanceSquared(marker, pixel);
            if (markerDistance > item.PickRadiusPixels * item.PickRadiusPixels || markerDistance >= bestPin) continue;
            // A pin more than .05 beyond the plain ray hit loses, unless it is itself that hit.
            float planeDistance = Vector3.Dot(top - ray.origin, ray.direction);
            if (rayFallback != item && planeDistance > fallbackHit + .05f) continue;
            var pinRay = Ray(marker);
            float pinSurface = Intersect(item, pinRay.origin, pinRay.direction) ?? float.MaxValue;
            // A pin is dropped when another non-indicator item is hit more than .01 closer along
            // the ray through its marker.
            if (scene.Items.Any(other => other != item && !other.IndicatorCenter.HasValue &&
                Intersect(other, pinRay.origin, pinRay.direction) is { } otherHit && otherHit < pinSurface - .01f)) continue;
            // Later pins replace the choice only when their markers are closer in pixels.
            bestPin = markerDistance; rayFallback = item;
        }
        return rayFallback;
    }
    /// <summary>
    /// Returns the distance along the ray to the item, or null. Network items are treated as
    /// spheres, flat circle regions as ellipses on their top plane, and everything else as an
    /// axis-aligned box.
    /// </summary>
    private static float? Intersect(SceneItem item, Vector3 origin, Vector3 direction)
    {
        if (item.IndicatorHidden) return null;
        if (item.IsNetwork)
        {
            // A host marker is opaque only inside its small sphere. Its anchor height
            // is also a line endpoint, so another process/file marker must not win by
            // intersecting the host's infinite horizontal extent.
            var center = (item.Minimum + item.Maximum) * .5f;
            // The distance to the point of closest approach, taking the radius from the X extent;
            // a centre behind the origin or a closest approach outside the radius misses.
            float distance = Vector3.Dot(center - origin, direction);
            float radius = (item.Maximum.X - item.Minimum.X) * .5f;
            float missed = Vector3.DistanceSquared(origin + direction * distance, center);
            if (distance < 0 || missed > radius * radius) return null;
            // A sprite remains clickable inside its large pick target, but the marker
            // anchors that remain must lose to a foreground process/file under the
            // cursor. Without this, a miss returns the marker and suppresses fallback.
            return item.IndicatorCenter.HasValue
                ? Math.Max(0, distance - MathF.Sqrt(Math.Max(0, radius * radius - missed)))
                : distance;
        }
        // The ray meets the top plane, then the hit point is tested against an ellipse with the X
        // and Z half-extents. For example, extents 0..4 and 0..2 give radii 2 and 1 centred at (2,
        // 1), so a point at (3, 1) gives .25 ≤ 1, a hit.
        if (item is { IsProcess: false, RegionShape: SceneRegionShape.Circle })
        {
            if (MathF.Abs(direction.Y) < 1e-8f) return null;
            float distance = (item.Maximum.Y - origin.Y) / direction.Y;
            float radiusX = (item.Maximum.X - item.Minimum.X) * .5f;
            float radiusZ = (item.Maximum.Z - item.Minimum.Z) * .5f;
            if (distance < 0 || radiusX <= 0 || radiusZ <= 0 || !float.IsFinite(distance)) return null;
            var point = origin + direction * distance;
            float x = (point.X - (item.Minimum.X + radiusX)) / radiusX;
            float z = (point.Z - (item.Minimum.Z + radiusZ)) / radiusZ;
            return x * x + z * z <= 1 ? distance : null;
        }
        // Slab test: entry starts at 0, so parts of the box behind the origin are ignored, and an
        // origin inside the box returns 0.
        float entry = 0, exit = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            float d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            float min = axis == 0 ? item.Minimum.X : axis == 1 ? item.Minimum.Y : item.Minimum.Z;
            float max = axis == 0 ? item.Maximum.X : axis == 1 ? item.Maximum.Y : item.Maximum.Z;
            if (MathF.Abs(d) < 1e-8)
            {
                // A parallel face with zero shape height is still clickable; only a
                // ray outside its finite slab misses.
                if (o < min || o > max) return null;
                continue;
            }
            // a and b are the ray distances to the two faces on this axis; entry keeps the largest
            // near distance and exit the smallest far distance.
            float a = (min - o) / d, b = (max - o) / d;
            entry = Math.Max(entry, Math.Min(a, b));
            exit = Math.Min(exit, Math.Max(a, b));
            if (exit < entry) return null;
        }
        return exit >= entry ? entry : null;
    }
}
