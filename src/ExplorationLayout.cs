/*
 * Turns a disk snapshot into a projected exploration scene and returns the few unexplored folders
 * worth requesting next. Append rebuilds the cached placement map through Prepare only when the
 * world, focus, view mode or entry membership changes; otherwise a camera move reuses the cached
 * map. It then writes a world region for every placed node and projects the nodes through the
 * camera. It keeps the focus, the selected chain and large-enough nodes within a budget, and emits
 * GPU instances and scene items for them. Status, FocusFrame, the node map and the membership
 * cache persist between calls until Clear resets them.
 */
using System.Numerics;

namespace BrariVo;

/// <summary>
/// Projected budget for nested directory blocks and a demand queue that requests the nearest
/// visible unexplored folders.
/// </summary>
public sealed class ExplorationLayout
{
    /// <summary>
    /// Caps drawn candidates in every mode except TreeV; exceeding it also suppresses the returned
    /// demand list.
    /// </summary>
    public const int VisibleBudget = 512;
    /// <summary>
    /// Maximum number of folder paths Append returns per call.
    /// </summary>
    public const int DemandBudget = 4;
    /// <summary>
    /// RootSize is the side of the focus footprint; a node must span MinimumDetailPixels on screen
    /// to be drawn or descended into, and MinimumDemandPixels to be requested.
    /// </summary>
    public const float RootSize = 100, MinimumDetailPixels = 10, MinimumDemandPixels = 18;

    /// <summary>
    /// Placements keyed by path, ignoring case; rebuilt by Prepare, and in TreeV mode file heights
    /// are rewritten on every Append.
    /// </summary>
    readonly Dictionary<string, Node> nodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entry array used by the last Prepare; SameMembership compares against it, and because it
    /// starts empty while every call passes at least the root, the first Append always prepares.
    /// </summary>
    DiskEntry[] membership = [];
    string previousWorld = "", previousFocus = "";
    FilesystemViewMode previousMode;
    /// <summary>
    /// Reset at the start of every Append and replaced only at its end, so any early return leaves
    /// the waiting message with zero counts.
    /// </summary>
    public ExplorationViewStatus Status { get; private set; } = new("Waiting for root metadata", 0, 0, 0);
    /// <summary>
    /// Only TreeV mode assigns a frame; other modes leave it null.
    /// </summary>
    public SceneBounds? FocusFrame { get; private set; }
    internal int PlacementCount => nodes.Count;

    /// <summary>
    /// Dropping the membership cache forces the next Append to call Prepare.
    /// </summary>
    public void Clear()
    {
        nodes.Clear();
        membership = [];
        previousWorld = previousFocus = "";
        Status = new("Waiting for root metadata", 0, 0, 0);
        FocusFrame = null;
    }

    /// <summary>
    /// Appends to the caller's instances, items and lines but clears and refills worldRegions; the
    /// returned array holds at most DemandBudget unexplored directory paths, focus first.
    /// </summary>
    public string[] Append(DiskSnapshot disk, CameraState camera, int width, int height, string selectedKey,
        List<GpuInstance> instances, List<SceneItem> items, List<SceneLine> lines,
        Dictionary<string, SceneItem> worldRegions, FilesystemViewMode mode = FilesystemViewMode.Exploration,
        List<SceneLineBinding>? lineBindings = null)
    {
        worldRegions.Clear(); Status = new("Waiting for root metadata", 0, 0, 0); FocusFrame = null;
        if (string.IsNullOrWhiteSpace(disk.Root)) return [];
        // The world identity both detects a changed root and prefixes every scene key as
        // "disk:world:id".
        var world = DiskCacheIdentity.For(disk.Root, disk.Status.ProcessPathsOnly);
        // Only a real directory entry (non-negative id) whose path matches the root starts a
        // layout.
        var root = disk.Entries.FirstOrDefault(e => e.Id >= 0 && e.IsDirectory && e.Path.Equals(disk.Root, StringComparison.OrdinalIgnoreCase));
        if (root is null) return [];
        // A very large model can report more known nodes than a projected screen can ever use.
        // Keep the actual root first so the bounded set always holds the origin of every other node.
        var entries = disk.Entries.Where(e => e.Id >= 0 && !e.Path.Equals(root.Path, StringComparison.OrdinalIgnoreCase))
            .Prepend(root).Take(8 * 1024).DistinctBy(e => e.Path, StringComparer.OrdinalIgnoreCase).OrderBy(e => e.Id).ToArray();
        // The DistinctBy above guarantees unique paths, so this ToDictionary cannot throw on
        // duplicates.
        var byPath = entries.ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase);
        // Falls back to the root when the requested focus is missing, not a directory or detached
        // from the root.
        var focus = ValidFocus(disk.Focus, root, byPath);
        // Camera movement alone never triggers this; only a new world, focus, mode or entry set
        // rebuilds the placements.
        if (previousWorld != world || previousFocus != focus.Path || previousMode != mode || !SameMembership(entries))
        {
            Prepare(entries, focus, mode);
            membership = entries; previousWorld = world; previousFocus = focus.Path; previousMode = mode;
        }
        bool tree = mode == FilesystemViewMode.TreeV;
        // SameMembership ignores Bytes, so file heights are recomputed from current sizes on every
        // call; ToArray allows replacing values while iterating.
        if (tree)
        {
            foreach (var item in nodes.ToArray())
                if (!item.Value.Entry.IsDirectory)
                {
                    var node = item.Value;
                    nodes[item.Key] = node with { Maximum = new(node.Maximum.X, node.Minimum.Y + TreeVLayout.FileHeight(byPath[item.Key].Bytes), node.Maximum.Z) };
                }
            FocusFrame = TreeVLayout.Frame(nodes.Values, focus.Path);
        }
        // Explicit per-path states win over inference; duplicate paths keep the last record, and
        // at most 8192 records are read.
        var states = disk.Exploration?.Take(8 * 1024).GroupBy(s => s.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last().State, StringComparer.OrdinalIgnoreCase)
            ?? [];
        HashSet<string>? listed = null, cut = null;
        bool filling = false, finished = false, interrupted = false;
        // Without explicit states, a folder counts as listed when some entry names it as parent
        // and as cut when it owns a negative-id entry or one dropped by the entry cap.
        if (disk.Exploration is null)
        {
            listed = entries.Select(e => e.Parent).ToHashSet(StringComparer.OrdinalIgnoreCase);
            cut = (entries.Length >= 8 * 1024 ? disk.Entries.Where(e => e.Id < 0 || !byPath.ContainsKey(e.Path)) : disk.Entries.Where(e => e.Id < 0))
                .Select(e => e.Parent).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Scan phases group into filling, finished and interrupted; a phase in none of these
            // leaves all three false.
            filling = disk.Status.Phase is "Opening" or "Queued" or "Scanning" or "Resynchronizing" or "Catching up";
            finished = disk.Status.Phase is "Live" or "Monitoring unavailable";
            interrupted = disk.Status.Phase is "Cancelled" or "Error" or "Stopping";
        }
        // True when inferring states while the phase is neither filling nor finished, which later
        // marks the status as rough.
        bool fill = listed is not null && !filling && !finished;
        bool regions = mode == FilesystemViewMode.NestedCircles;
        string World(Node node) => "disk:" + world + ":" + node.Entry.Id;
        // Checks run in order: explicit state, then non-directories or unscanned entries as
        // Unexplored, then cut or interrupted as Partial, then listed as Loaded. Example: a folder
        // with no listed children is Loading during Scanning, and once Live it is Loaded if it has
        // zero files, otherwise Partial.
        ExplorationLoadState State(Node node)
        {
            if (states.TryGetValue(node.Entry.Path, out var value)) return value;
            var current = byPath.GetValueOrDefault(node.Entry.Path) ?? node.Entry;
            if (listed is null || cut is null || !current.IsDirectory || current.IsUnscanned) return ExplorationLoadState.Unexplored;
            if (cut.Contains(current.Path) || interrupted) return ExplorationLoadState.Partial;
            if (listed.Contains(current.Path)) return ExplorationLoadState.Loaded;
            if (filling) return ExplorationLoadState.Loading;
            return finished && current.Files == 0 ? ExplorationLoadState.Loaded : ExplorationLoadState.Partial;
        }
        // Builds text such as "Docs · 1,234 known · partial · 12 in summary"; a Loaded directory
        // with no known children reads "· empty", and files get only their name.
        static string Label(string name, Node node, ExplorationLoadState state, int hiddenChildren)
        {
            if (!node.Entry.IsDirectory) return name;
            var status = state switch
            {
                ExplorationLoadState.Unexplored => "unexplored",
                ExplorationLoadState.Loading => "loading",
                ExplorationLoadState.Partial => "partial",
                ExplorationLoadState.Unavailable => "unavailable",
                _ => node.Children.Length + node.SummarizedChildren == 0 ? "empty" : ""
            };
            var known = node.Children.Length + node.SummarizedChildren;
            var knownText = known > 0 ? $" · {known:N0} known" : "";
            return name + knownText + (status.Length > 0 ? " · " + status : "") +
                (hiddenChildren > 0 ? $" · {hiddenChildren:N0} in summary" : "");
        }
        // Records the highest Y reached by each node or any of its descendants; iterating deepest
        // first makes every child's value exist before its parent reads it. In TreeV only file
        // children contribute.
        var contentTops = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes.Values.OrderByDescending(n => n.Depth))
            contentTops[node.Entry.Path] = node.Children.Where(path => !tree || !nodes[path].Entry.IsDirectory)
                .Aggregate(node.Maximum.Y, (top, path) => Math.Max(top, contentTops.GetValueOrDefault(path, node.Maximum.Y)));
        foreach (var node in nodes.Values)
        {
            var info = byPath[node.Entry.Path];
            // Label anchors sit just above the top surface, inset from the minimum Z edge by 4% of
            // the depth for circles or 6% otherwise; FolderBands uses the box centre instead.
            var thickness = (node.Maximum.Z - node.Minimum.Z) * (regions ? 0.04f : 0.06f);
            var center = mode == FilesystemViewMode.FolderBands ? (node.Minimum + node.Maximum) / 2 :
                new((node.Minimum.X + node.Maximum.X) / 2, node.Maximum.Y + 0.01f, node.Minimum.Z + thickness);
            // Every placed node gets a region, not only the drawn ones; its label carries no
            // hidden count until the drawn pass below replaces it, and directories not yet Loaded
            // are flagged.
            worldRegions[info.Path] = new(info.Id, World(node), Label(info.Name, node, State(node), 0), info.Path,
                info.IsDirectory, node.Minimum, node.Maximum, false, false, info.IsDirectory && State(node) != ExplorationLoadState.Loaded, null, null, false, 0, null,
                contentTops[info.Path], 1, null, 0, false, null, regions ? SceneRegionShape.Circle : SceneRegionShape.Rectangle,
                info.IsDirectory ? center : null, tree && !info.IsDirectory ? info.Bytes : null);
        }
        // With no viewport or an unplaced focus nothing is drawn, but worldRegions stays filled.
        if (width <= 0 || height <= 0 || !nodes.TryGetValue(focus.Path, out var focusNode)) return [];
        // Aspect is floored at 0.1 so a very narrow viewport still yields a usable projection.
        var view = camera.ViewProjection(Math.Max(.1f, width / (float)height));
        // Keep the selected object's exact target and its owning directories ahead of ordinary
        // distance competition so that they are never cut from the bounded projected budget.
        var selectedAncestors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks from the selected node up through placed parents; Add returning false stops the
        // walk if a parent chain loops.
        for (var walk = nodes.Values.FirstOrDefault(n => World(n) == selectedKey);
             walk is not null && selectedAncestors.Add(walk.Entry.Path);)
            walk = nodes.GetValueOrDefault(walk.Entry.Parent);
        var visible = new List<Candidate>();
        if (tree)
        {
            // TreeV tests every node without descending; the focus and selected chain are kept
            // even when offscreen, with a default projection.
            foreach (var node in nodes.Values)
            {
                bool ok = Project(node, view, width, height, out var projection);
                if (node == focusNode || selectedAncestors.Contains(node.Entry.Path) ||
                    Pixels(node, view, width, height) >= MinimumDetailPixels)
                    visible.Add(new(node, ok ? projection : default));
            }
        }
        else
        {
            // Breadth-first from the focus: a node's children are visited only when it is
            // projected large enough or on the selected chain, except FolderBands, which always
            // descends.
            var queue = new Queue<Node>(); queue.Enqueue(focusNode);
            while (queue.TryDequeue(out var node))
            {
                bool ok = Project(node, view, width, height, out var projection), isSelected = selectedAncestors.Contains(node.Entry.Path);
                if (ok && ((node == focusNode || projection.Pixels >= MinimumDetailPixels) || isSelected)) visible.Add(new(node, projection));
                if (mode == FilesystemViewMode.FolderBands || (ok && (projection.Pixels >= MinimumDetailPixels || isSelected)))
                    foreach (var child in node.Children) queue.Enqueue(nodes[child]);
            }
        }
        // The tree view orders its handles by depth and is not cut by the visible budget. The
        // other views keep their selection-first, screen-distance ordering within the budget.
        var candidates = tree ? visible.OrderBy(c => c.Node.Depth).ThenBy(c => c.Node.Entry.Id).ToArray() :
            visible.OrderBy(c => selectedAncestors.Contains(c.Node.Entry.Path) ? 0 : 1).ThenBy(c => c.Node.Depth)
            .ThenBy(c => c.Projection.Distance).ThenBy(c => c.Node.Entry.Id).Take(VisibleBudget).ToArray();
        // The drawn set decides which children count as hidden in labels, status and displayed
        // area.
        var drawnPaths = candidates.Select(c => c.Node.Entry.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            var node = candidate.Node; var item = worldRegions[node.Entry.Path];
            // Hidden counts summarized children plus placed children that lost the budget or size
            // test.
            int hidden = node.SummarizedChildren + node.Children.Count(path => !drawnPaths.Contains(path));
            item = item with { Label = Label(byPath[node.Entry.Path].Name, node, State(node), hidden) };
            // Unexplored or unavailable directories are dimmed to .38; others brighten with depth
            // up to 10, e.g. depth 4 gives .57 + 4 × .018 = .642.
            var intensity = ThemeColors.Intensity(node.Entry.IsDirectory ? ThemeColors.Disk : ThemeColors.File,
                node.Entry.IsDirectory && State(node) is ExplorationLoadState.Unexplored or ExplorationLoadState.Unavailable ? .38f : .57f + Math.Min(node.Depth, 10) * .018f);
            // Bounds hold the X/Z footprint, Shape holds the Y base and height, and Meta flags the
            // selected item and marks circle shape with 3.
            instances.Add(new()
            {
                Bounds = new(node.Minimum.X, node.Minimum.Z, node.Maximum.X - node.Minimum.X, node.Maximum.Z - node.Minimum.Z),
                Shape = new(node.Minimum.Y, node.Maximum.Y - node.Minimum.Y, -100, 0), Color = intensity,
                Meta = new(item.Id, selectedKey == item.Key ? 1 : 0, 0, regions ? 3 : 0)
            });
            items.Add(item);
        }
        if (tree) TreeVLayout.Connect(items, lines, lineBindings);
        // Only drawn, unexplored directories at least 18 pixels across are worth requesting.
        var demand = candidates.Where(c => c.Node.Entry.IsDirectory && State(c.Node) == ExplorationLoadState.Unexplored && c.Projection.Pixels >= MinimumDemandPixels).ToArray();

        bool tooManyEntries = entries.Length >= 8 * 1024;
        // TreeV is never budget-cut, so only the other views can hit the detail limit.
        bool tooMany = !tree && visible.Count > VisibleBudget;
        bool loading = candidates.Any(c => State(c.Node) == ExplorationLoadState.Loading) || (filling && candidates.Length > 0);
        bool unloaded = candidates.Any(c => c.Node.SummarizedChildren > 0 || c.Node.Children.Any(path => !drawnPaths.Contains(path)));
        bool rough = candidates.Any(c => State(c.Node) is ExplorationLoadState.Partial or ExplorationLoadState.Unavailable) || (fill && candidates.Length > 0);
        bool unseen = candidates.Any(c => c.Node.Entry.IsDirectory && State(c.Node) == ExplorationLoadState.Unexplored);
        // Messages are chosen by precedence: limits first, then active discovery or loading, then
        // hidden detail, then an empty view, then partial results.
        string guidance = tooManyEntries ? "Entry limit reached — go into a known folder for detail" :
            tooMany ? "Detail limit reached — zoom in or go into a folder" :
            demand.Length > 0 ? "Discovering visible folders" : loading ? "Loading visible folders" :
            unloaded || unseen ? "Zoom in or go into a folder for more detail" :
            candidates.Length == 0 ? "No folders in view — frame the current folder" : rough ? "Some folders are partial or unavailable" : "Visible folders explored";
        // Sums clipped screen area of drawn leaves (no drawn child), scales circles by π/4 for the
        // inscribed disc, and divides by viewport area. Example: leaves covering 259,200 px² of a
        // 960×540 view give 0.5.
        float displayedArea = candidates.Where(c => !c.Node.Children.Any(drawnPaths.Contains)).Sum(c => c.Projection.Area) *
            (regions ? MathF.PI / 4 : 1) / (width * (float)height);
        Status = new(guidance, candidates.Length, entries.Length, Math.Clamp(displayedArea, 0, 1));
        // Either limit returns nothing; otherwise the focus folder comes first, then folders
        // nearest the screen centre, then by id.
        return tooManyEntries || tooMany ? [] : demand.OrderBy(c => c.Node.Entry.Path.Equals(focus.Path, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(c => c.Projection.Distance).ThenBy(c => c.Node.Entry.Id).Take(DemandBudget).Select(c => c.Node.Entry.Path).ToArray();
    }

    /// <summary>
    /// Positional comparison; Id, directory flag, Path and Parent must all match, with paths
    /// compared case-sensitively here.
    /// </summary>
    bool SameMembership(DiskEntry[] entries) => membership.Length == entries.Length && entries.Select(
        (entry, index) => entry.Id == membership[index].Id && entry.IsDirectory == membership[index].IsDirectory && entry.Path == membership[index].Path && entry.Parent == membership[index].Parent).All(value => value);

    /// <summary>
    /// Accepts the requested folder only if its parent chain reaches the root through directory
    /// entries; the seen set ends the walk on a loop.
    /// </summary>
    static DiskEntry ValidFocus(string path, DiskEntry root, Dictionary<string, DiskEntry> entries)
    {
        if (!entries.TryGetValue(path, out var focus) || !focus.IsDirectory) return root;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var walk = focus;
        while (seen.Add(walk.Path))
        {
            if (walk.Path.Equals(root.Path, StringComparison.OrdinalIgnoreCase)) return focus;
            if (!entries.TryGetValue(walk.Parent, out walk!) || !walk.IsDirectory) break;
        }
        return root;
    }

    /// <summary>
    /// Clears and refills the node map; TreeV delegates placement entirely to TreeVLayout.
    /// </summary>
    void Prepare(DiskEntry[] entries, DiskEntry focus, FilesystemViewMode mode)
    {
        nodes.Clear();
        if (mode == FilesystemViewMode.TreeV)
        {
            foreach (var node in TreeVLayout.Prepare(entries, focus)) nodes[node.Entry.Path] = node;
            return;
        }
        // The controller may pass a very large known set. Prepare bounded context, not every
        // descendant: placements stop at a fixed count and never scale with the volume size.
        var byParent = entries.Where(e => !e.Path.Equals(focus.Path, StringComparison.OrdinalIgnoreCase))
            .GroupBy(e => e.Parent, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderBy(e => e.Id).ToArray(), StringComparer.OrdinalIgnoreCase);
        // The focus footprint spans 100×100 in X/Z and .24 in height; FolderBands narrows Z to a
        // 12-unit band.
        var queue = new Queue<(DiskEntry Entry, Vector3 Minimum, Vector3 Maximum, int Depth)>();
        queue.Enqueue((focus, new(-RootSize / 2, 0, mode == FilesystemViewMode.FolderBands ? -6 : -RootSize / 2), new(RootSize / 2, .24f, mode == FilesystemViewMode.FolderBands ? 6 : RootSize / 2), 0));
        // Placement stops at 8192 nodes regardless of how many entries remain queued.
        while (queue.TryDequeue(out var item) && nodes.Count < 8 * 1024)
        {
            var (entry, min, max, depth) = item;
            // A path already placed keeps its first placement.
            if (nodes.ContainsKey(entry.Path)) continue;
            var children = entry.IsDirectory ? byParent.GetValueOrDefault(entry.Path) ?? [] : [];
            nodes[entry.Path] = new(entry, min, max, depth, children.Select(e => e.Path).ToArray());
            var total = children.Length; if (total == 0) continue;
            var width = max.X - min.X; var height = max.Z - min.Z;
            // Columns follow the footprint aspect: 10 children in a square give ceil(√10) = 4
            // columns and (10 + 3) / 4 = 3 rows.
            var columns = Math.Clamp((int)Math.Ceiling(Math.Sqrt(total * Math.Max(.01f, width / height))), 1, total);
            var rows = (total + columns - 1) / columns;
            var packed = mode == FilesystemViewMode.NestedCircles ? CirclePacking(total) : [];
            for (int index = 0; index < total; index++)
            {
                var child = children[index];
                float x, z, length, breadth;
                if (mode == FilesystemViewMode.FolderBands)
                {
                    // Each child takes an equal slice of the parent's width, inset 2.5% per side,
                    // on a Z row per depth: children of the focus start at z = 10.
                    float slot = width / total, inset = slot * .025f;
                    x = min.X + index * slot + inset; z = (depth + 1) * 16 - 6; length = Math.Max(1e-12f, slot - inset * 2); breadth = child.IsDirectory ? 12 : 8;
                }
                else if (mode == FilesystemViewMode.NestedCircles)
                {
                    // Packing positions in the unit disc scale by half the smaller side; files
                    // shrink to 86%, and x and z become the box corner by subtracting the radius.
                    var candidate = packed[index]; var orbit = Math.Min(width, height) / 2;
                    var radius = orbit * candidate.Z * (child.IsDirectory ? 1 : .86f);
                    x = (min.X + max.X) / 2 + candidate.X * orbit - radius;
                    z = (min.Z + max.Z) / 2 + candidate.Y * orbit - radius;
                    length = breadth = radius * 2;
                }
                else
                {
                    // The grid fills 94% of width and 85% of depth after 3% and 12% margins; files
                    // are inset 9% per side versus 2.5% for folders.
                    float pitchX = width * .94f / columns, pitchZ = height * .85f / rows;
                    float inset = child.IsDirectory ? .025f : .09f;
                    x = min.X + width * .03f + index % columns * pitchX + pitchX * inset; z = min.Z + height * .12f + index / columns * pitchZ + pitchZ * inset;
                    length = pitchX * (1 - inset * 2); breadth = pitchZ * (1 - inset * 2);
                }
                // Children rest on the parent's top plus a lift proportional to its size, so
                // nested boxes stack upward; FolderBands keeps every band at zero.
                float bottom = mode == FilesystemViewMode.FolderBands ? 0 : max.Y + Math.Min(width, height) * .0001f;
                // Thickness scales with the smaller footprint side and is floored above zero so
                // every box keeps volume.
                float thickness = Math.Max(1e-12f, Math.Min(length, breadth) * (child.IsDirectory ? .0024f : .0015f));
                queue.Enqueue((child, new(x, bottom, z), new(x + length, bottom + thickness, z + breadth), depth + 1));
            }
        }
        // Drops child paths the 8192 cap left unplaced, so later nodes[child] lookups succeed.
        foreach (var node in nodes.ToArray())
            if (node.Value.Children.Any(path => !nodes.ContainsKey(path))) nodes[node.Key] = node.Value with { Children = node.Value.Children.Where(nodes.ContainsKey).ToArray() };
    }

    /// <summary>
    /// Returns (x, y, radius) triples inside the unit disc with y lifted by .025, fixed for one to
    /// three items. For more, a hex grid whose radius starts at .82 / (√count + 1), e.g. .273 for
    /// four, and shrinks 10% per attempt up to 32 times; points are taken centre outward.
    /// </summary>
    static Vector3[] CirclePacking(int count)
    {
        if (count == 1) return [new(0, .025f, .86f)];
        if (count == 2) return [new(-.46f, .025f, .42f), new(.46f, .025f, .42f)];
        if (count == 3) return Enumerable.Range(0, 3).Select(index => new Vector3(MathF.Cos(index * MathF.Tau / 3) * .47f, MathF.Sin(index * MathF.Tau / 3) * .47f + .025f, .4f)).ToArray();
        float radius = .82f / (MathF.Sqrt(count) + 1);
        for (int attempt = 0; attempt < 32; attempt++)
        {
            var points = new List<Vector3>(); float limit = .9f - radius; int range = (int)Math.Ceiling(1 / radius);
            for (int row = -range; row <= range; row++)
                for (int column = -range; column <= range; column++)
                {
                    float x = (column + (row & 1) * .5f) * radius * 2.08f, y = row * radius * 1.802f;
                    if (x * x + y * y <= limit * limit) points.Add(new(x, y + .025f, radius));
                }
            if (points.Count >= count) return points.OrderBy(p => p.X * p.X + p.Y * p.Y).ThenBy(p => p.Y).ThenBy(p => p.X).Take(count).ToArray();
            radius *= .9f;
        }
        // Reached only if 32 shrinks still leave too few grid points.
        throw new InvalidOperationException("Could not prepare bounded circle packing.");
    }

    /// <summary>
    /// Projects all eight box corners, where bit 0 picks X, bit 1 Y and bit 2 Z, and rejects the
    /// box if any corner lies behind the camera or its depth range misses [0, 1]. Distance is the
    /// squared offset of the box centre from the screen centre, Pixels the shorter of the X and Z
    /// edges from corner 0, and Area the part clipped to the viewport.
    /// </summary>
    static bool Project(Node node, Matrix4x4 matrix, int width, int height, out Projection projection)
    {
        projection = default;
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        float nearest = float.PositiveInfinity, farthest = float.NegativeInfinity;
        Vector2 first = default, second = default, diagonal = default;
        for (int index = 0; index < 8; index++)
        {
            var world = Vector4.Transform(new Vector4(index % 2 == 0 ? node.Minimum.X : node.Maximum.X,
                (index & 2) == 0 ? node.Minimum.Y : node.Maximum.Y, (index & 4) == 0 ? node.Minimum.Z : node.Maximum.Z, 1), matrix);
            if (world.W <= 0 || !float.IsFinite(world.X) || !float.IsFinite(world.Y)) return false;
            float depth = world.Z / world.W;
            if (!float.IsFinite(depth)) return false;
            nearest = Math.Min(nearest, depth); farthest = Math.Max(farthest, depth);
            var point = new Vector2((world.X / world.W + 1) * width / 2, (1 - world.Y / world.W) * height / 2);
            if (index == 0) first = point; else if (index == 1) second = point; else if (index == 4) diagonal = point;
            left = Math.Min(left, point.X); right = Math.Max(right, point.X); top = Math.Min(top, point.Y); bottom = Math.Max(bottom, point.Y);
        }
        // Rejects boxes wholly outside the depth range or the viewport rectangle.
        if (farthest < 0 || nearest > 1 || right < 0 || left > width || bottom < 0 || top > height) return false;
        float visible = Math.Max(0, Math.Min(width, right) - Math.Max(0, left)) * Math.Max(0, Math.Min(height, bottom) - Math.Max(0, top));
        projection = new(Vector2.DistanceSquared(new((left + right) / 2, (top + bottom) / 2), new(width / 2f, height / 2f)),
            Math.Min(Vector2.Distance(first, second), Vector2.Distance(first, diagonal)), visible);
        return float.IsFinite(projection.Pixels) && float.IsFinite(projection.Area);
    }

    /// <summary>
    /// Unclipped size estimate of the bottom face used by TreeV; it skips the behind-camera check
    /// and returns 0 for non-finite results. Coordinates are centred, which leaves the distances
    /// unchanged.
    /// </summary>
    static float Pixels(Node node, Matrix4x4 matrix, int width, int height)
    {
        Vector2 Screen(float x, float z) { var value = Vector4.Transform(new Vector4(x, node.Minimum.Y, z, 1), matrix); return new(value.X / value.W * width / 2, value.Y / value.W * height / 2); }
        var local = Screen(node.Minimum.X, node.Minimum.Z);
        var pixels = Math.Min(Vector2.Distance(local, Screen(node.Maximum.X, node.Minimum.Z)), Vector2.Distance(local, Screen(node.Minimum.X, node.Maximum.Z)));
        return float.IsFinite(pixels) ? pixels : 0;
    }

    /// <summary>
    /// Children holds placed child paths; SummarizedChildren adds to known and hidden counts in
    /// labels and status.
    /// </summary>
    internal sealed record Node(DiskEntry Entry, Vector3 Minimum, Vector3 Maximum, int Depth, string[] Children, int SummarizedChildren = 0);
    /// <summary>
    /// Distance is squared screen distance, used only for ordering.
    /// </summary>
    readonly record struct Projection(float Distance, float Pixels, float Area);
    readonly record struct Candidate(Node Node, Projection Projection);
}
