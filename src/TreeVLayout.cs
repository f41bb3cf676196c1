namespace BrariVo;

using System.Numerics;

/// The cone layout: ring `d` holds every entry at depth `d` of the subtree
/// rooted at `focus`, each directory within a circular sector of its parent's;
/// displayed subdirectories split the sector evenly, and files are grid-packed
/// on their parent's platform.
internal static class TreeVLayout
{
    /// Ring clearance between adjacent rings, in world units.
    internal const float RingSpacing = 140;
    /// The widest platform.
    internal const float MaxPlatformSize = 60f;
    /// Top-surface height of every platform.
    internal const float PlatformHeight = 0.6f;
    internal const int MaxConnectorSegments = 10;

    /// Height of a file box, logarithmic in bytes.
    internal static float FileHeight(long bytes) => 0.25f + 0.5f * (float)Math.Log2(1d + Math.Max(0, bytes));

    /// Lays out the focus and everything under it: ring `d` holds depth-`d` entries in a cone sector, each directory's
    /// sector split evenly among its subdirectories, and files grid-packed on their parent's platform. Entries too
    /// small to represent at their position are dropped and counted in SummarizedChildren of their parent.
    internal static ExplorationLayout.Node[] Prepare(DiskEntry[] entries, DiskEntry focus)
    {
        // The focus is removed so it never appears as its own child; entries group by parent path
        // case-insensitively and are ordered by Id, so sibling order and thus sector assignment
        // stay stable between runs.
        Dictionary<string, DiskEntry[]> childrenByParent = entries
            .Where(e => !e.Path.Equals(focus.Path, StringComparison.OrdinalIgnoreCase))
            .GroupBy(e => e.Parent, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Id).ToArray(), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ExplorationLayout.Node> result = new(StringComparer.OrdinalIgnoreCase);
        Queue<(DiskEntry Entry, int Depth, double Angle, double Angular, float Capacity)> pending = new();
        // The focus takes the whole circle starting at -π with a 100-unit platform; at depth 0 the
        // center is the origin whatever the angle.
        pending.Enqueue((focus, 0, -Math.PI, 2 * Math.PI, 100f));
        // Breadth-first order fills shallow rings before deep ones, so the 8192-node cap drops the
        // deepest entries first.
        while (pending.TryDequeue(out (DiskEntry Entry, int Depth, double Angle, double Angular, float Capacity) item) && result.Count < 8192)
        {
            (DiskEntry entry, int depth, double angle, double angular, float capacity) = item;
            // An entry reached twice keeps the platform from its first, breadth-first, placement;
            // the later one is skipped before any children are queued again.
            if (result.ContainsKey(entry.Path)) continue; // first claim wins
            double mid = angle + angular / 2;
            Vector2 center = new((float)(Math.Cos(mid) * depth * RingSpacing), (float)(Math.Sin(mid) * depth * RingSpacing));
            // Platforms too narrow to resolve at this distance are dropped together with their
            // whole subtree, since their children are never queued.
            if (!Representable(center, capacity)) continue;
            Vector3 min = new(center.X - capacity / 2, 0, center.Y - capacity / 2);
            Vector3 max = new(center.X + capacity / 2, PlatformHeight, center.Y + capacity / 2);
            DiskEntry[] children = childrenByParent.GetValueOrDefault(entry.Path) ?? [];
            result[entry.Path] = new ExplorationLayout.Node(entry, min, max, depth * 2, children.Select(e => e.Path).ToArray(), 0);

            DiskEntry[] displayedDirectories = children.Where(e => e.IsDirectory).ToArray();
            for (int index = 0; index < displayedDirectories.Length; index++)
            {
                double share = angular / displayedDirectories.Length;
                // Chord across the child's sector on the next ring, scaled by √2 and 0.8 so the
                // square platform fits inside it. Share is capped at π, so a lone child of the
                // focus gets the full ring diameter: √2·1·140·sin(π/2)·0.8 ≈ 158, then clamped to
                // 60.
                float chord = (float)(Math.Sqrt(2) * (depth + 1) * RingSpacing * Math.Sin(Math.Min(Math.PI, share) / 2) * 0.8);
                // A child platform is never wider than its parent's, so sizes only shrink with
                // depth.
                float size = Math.Min(capacity, Math.Min(MaxPlatformSize, chord));
                pending.Enqueue((displayedDirectories[index], depth + 1, angle + share * index, share, size));
            }

            DiskEntry[] bodies = children.Where(e => !e.IsDirectory).ToArray();
            int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(bodies.Length)));
            int rows = Math.Max(1, (bodies.Length + columns - 1) / columns);
            // Files use 88% of the width and 76% of the depth; the top 18% of the platform is left
            // as a margin. Example: 5 files give 3 columns and 2 rows, so on a 60-unit platform
            // split = min(17.6, 22.8) = 17.6.
            float split = Math.Min(capacity * .88f / columns, capacity * .76f / rows);
            // Each box fills 72% of its cell, centered by the (split - tile) / 2 offset.
            float tile = split * .72f;
            for (int index = 0; index < bodies.Length && result.Count < 8192; index++)
            {
                DiskEntry child = bodies[index];
                float x = center.X - columns * split / 2 + index % columns * split + (split - tile) / 2;
                float z = min.Z + capacity * .18f + index / columns * split + (split - tile) / 2;
                if (!Representable(new Vector2(x, z), tile)) continue;
                result[child.Path] = new ExplorationLayout.Node(child, new(x, PlatformHeight + .01f, z), new(x + tile, PlatformHeight + .01f + FileHeight(child.Bytes), z + tile), depth * 2 + 1, [], 0);
            }
        }

        // Children is narrowed to entries that were placed, and the rest are counted as
        // summarized; it runs over a snapshot because the dictionary is rewritten in the loop.
        foreach (KeyValuePair<string, ExplorationLayout.Node> pair in result.ToArray())
            result[pair.Key] = pair.Value with
            {
                Children = pair.Value.Children.Where(result.ContainsKey).ToArray(),
                SummarizedChildren = pair.Value.Children.Count(path => !result.ContainsKey(path)),
            };
        return result.Values.ToArray();
    }

    /// A platform stops forming distinct points once its half-width is below eight ulps of its coordinate's
    /// magnitude.
    static bool Representable(Vector2 at, float width)
    {
        float magnitude = Math.Max(1, Math.Max(Math.Abs(at.X), Math.Abs(at.Y)));
        // Sixteen ulps of the larger coordinate means a half-width of eight ulps; magnitudes below
        // 1 are treated as 1, and an infinite or NaN width is always rejected.
        return float.IsFinite(width) && width > 16 * (float.BitIncrement(magnitude) - magnitude);
    }

    /// The bounding box of everything laid out around `focus`: a fixed square horizontally, and up to the tallest of
    /// the focus and its children or the tallest possible file box.
    internal static SceneBounds Frame(IEnumerable<ExplorationLayout.Node> nodes, string focus)
    {
        const float Margin = 180;
        float rim = nodes.Where(n => n.Entry.Path.Equals(focus, StringComparison.OrdinalIgnoreCase) || n.Entry.Parent.Equals(focus, StringComparison.OrdinalIgnoreCase)).Select(n => n.Maximum.Y).DefaultIfEmpty(PlatformHeight).Max();
        // The height always covers the tallest possible file box, so the frame does not change
        // when files grow.
        return new(new(-Margin, 0, -Margin), new(Margin, Math.Max(rim, PlatformHeight + FileHeight(long.MaxValue)), Margin));
    }

    /// Gray segments joining each child platform to its parent's: a straight line when the parent sits at the
    /// origin, otherwise out from the parent to the ring halfway between both, along that ring, and in to the child.
    internal static void Connect(List<SceneItem> items, List<SceneLine> lines, List<SceneLineBinding> bindings)
    {
        Dictionary<string, SceneItem> platforms = items.Where(i => i.IsDirectory && !i.IsProcess && !i.IsNetwork).ToDictionary(i => i.Path, StringComparer.OrdinalIgnoreCase);
        Vector2 Center(SceneItem item) => new((item.Minimum.X + item.Maximum.X) / 2, (item.Minimum.Z + item.Maximum.Z) / 2);
        Vector3 At(Vector2 point) => new(point.X, .625f, point.Y);
        // Scales the direction so it meets the square's edge: it is divided by its larger
        // component, then multiplied by the half-width.
        Vector3 Edge(SceneItem item, Vector2 direction) => At(Center(item) + direction * ((item.Maximum.X - item.Minimum.X) / 2 / Math.Max(Math.Abs(direction.X), Math.Abs(direction.Y))));
        void Segment(SceneItem parent, SceneItem child, Vector3 from, Vector3 to)
        {
            // Zero-length segments are skipped, and the binding is recorded before the line so its
            // index matches the line's position.
            if (Vector3.DistanceSquared(from, to) < 1e-8f) return;
            bindings?.Add(new(lines.Count, parent.Key, child.Key));
            lines.Add(new() { A = from, B = to, Color = new(0.34f, 0.4f, 0.44f, 0.65f) });
        }
        foreach (SceneItem child in platforms.Values)
        {
            if (!platforms.TryGetValue(Paths.Parent(child.Path), out SceneItem parent)) continue;
            Vector2 parentCenter = Center(parent), childCenter = Center(child);
            float parentDistance = parentCenter.Length(), childDistance = childCenter.Length();
            // Only links that run outward are drawn, which skips the focus and any child that is
            // not farther out than its parent.
            if (childDistance <= parentDistance) continue;
            Vector2 toward = Vector2.Normalize(childCenter);
            // A parent within 1 unit of the origin is the focus, so one straight segment from edge
            // to edge is enough.
            if (parentDistance < 1) { Segment(parent, child, Edge(parent, toward), Edge(child, -toward)); continue; }
            Vector2 away = Vector2.Normalize(parentCenter);
            float ringDistance = (parentDistance + childDistance) / 2;
            // IEEERemainder folds the turn into [-π, π], so the arc goes the short way around the
            // ring.
            double parentAngle = Math.Atan2(parentCenter.Y, parentCenter.X), turn = Math.IEEERemainder(Math.Atan2(childCenter.Y, childCenter.X) - parentAngle, 2 * Math.PI);
            // One segment per π/8 of turn, between 1 and 8; for example a turn of 0.5 rad gives 2
            // segments.
            int segments = Math.Clamp((int)Math.Ceiling(Math.Abs(turn) / (Math.PI / 8)), 1, 8);
            Vector3 corner = At(away * ringDistance);
            Segment(parent, child, Edge(parent, away), corner);
            for (int segment = 1; segment <= segments; segment++)
            {
                double azimuth = parentAngle + turn * segment / segments;
                Vector3 next = At(new((float)(Math.Cos(azimuth) * ringDistance), (float)(Math.Sin(azimuth) * ringDistance)));
                Segment(parent, child, corner, next);
                corner = next;
            }
            Segment(parent, child, corner, Edge(child, -toward));
        }
    }

}
