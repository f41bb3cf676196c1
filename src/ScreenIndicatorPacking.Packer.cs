/*
 * Lays out indicator markers on screen so that none overlap, moving each one as little as possible
 * from its anchor point. It reports which keys were placed, which were dropped, and which lay off
 * screen. Pack removes duplicate keys, ranks the candidates, and groups markers whose gap-padded
 * rectangles touch into clusters with a union-find. It then tries, in order, to keep isolated
 * markers in place, to spread a whole cluster apart evenly, to keep any marker that still fits at
 * its anchor, and finally to search a ring lattice and the edges of placed markers for the nearest
 * free spot. Placed rectangles sit in a spatial hash of pitch-sized cells that every overlap test
 * reads, and the previous inputs and result are kept so an identical call returns the same result
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrariVo;

/// <summary>
/// Pack reuses the fields below as scratch state, so calls on one instance have to run one at a
/// time.
/// </summary>
internal sealed class ScreenIndicatorPacking {
    /// <summary>
    /// Spatial hash keyed by cell column and row, with the pitch of the current Pack as cell size;
    /// each list holds indices into occupied for rectangles touching that cell.
    /// </summary>
    private readonly Dictionary<(int X, int Y), List<int>> cells = new();
    /// <summary>
    /// Emptied cell lists handed back by ResetGrid and reused by MarkOccupied instead of allocating
    /// new ones.
    /// </summary>
    private readonly Stack<List<int>> spareCells = new();
    /// <summary>
    /// Gap-padded rectangles of markers committed in the current Pack; a rectangle's position in
    /// this list is the index stored in cells.
    /// </summary>
    private readonly List<CanvasRect> occupied = new(MaximumIndicators);
    /// <summary>
    /// Sorted search offsets per step size, limited to 64 entries and evicted oldest first through
    /// offsetCacheOrder.
    /// </summary>
    private readonly Dictionary<Vector2, SearchOffset[]> offsetCache = new();
    private readonly Queue<Vector2> offsetCacheOrder = new();
    /// <summary>
    /// Points already checked during one TryPlace search, cleared at its start so the ring pass and
    /// the flush pass never test the same point twice.
    /// </summary>
    private readonly HashSet<Vector2> testedPoints = new();
    /// <summary>
    /// Inputs and result of the last Pack, compared at the start of the next call; scale and gap
    /// are stored after normalising, the viewport as passed.
    /// </summary>
    private ScreenIndicatorCandidate[] lastCandidates = Array.Empty<ScreenIndicatorCandidate>();
    private ScreenPackingResult? lastResult;
    private Vector2 lastViewport;
    private float lastScale;
    private float lastGap;
    private ScreenIndicatorLayout lastLayout;

    /// <summary>
    /// Unscaled default glyph size and default gap; Pack builds its own pitch from the gap actually
    /// passed.
    /// </summary>
    public const float Diameter = 10.0f;
    public const float Gap = 4.0f;
    public const float Pitch = Diameter + Gap;
    public const int MaximumRings = 32;
    /// <summary>
    /// Largest distance, before scaling, that a marker may be moved from its anchor.
    /// </summary>
    public const float MaximumDisplacement = 96.0f;
    /// <summary>
    /// On-screen candidates past this count in ranking order are never placed and are reported as
    /// omitted.
    /// </summary>
    public const int MaximumIndicators = 642;

    /// <summary>
    /// Drops the cached result as well as the grid, so the next Pack recomputes even for identical
    /// input.
    /// </summary>
    public void Clear() {
        ResetGrid();
        lastCandidates = Array.Empty<ScreenIndicatorCandidate>();
        lastResult = null;
        offsetCache.Clear();
        offsetCacheOrder.Clear();
        testedPoints.Clear();
    }

    /// <summary>
    /// Width is the glyph plus, for a count above one, 3 units, the count text and 1 more unit;
    /// invalid glyph or text sizes fall back to defaults. For count 12 with default sizes, digits
    /// is 2, the text is 16 by 13, and the result is 30 by 15 times the scale.
    /// </summary>
    public static Vector2 Size(
        int count,
        float uiScale = 1f,
        Vector2? glyphSize = null,
        Vector2? countTextSize = null) {
        var glyph = GlyphSize(glyphSize);
        // Counts of one or less, zero and negatives included, show no number.
        var digits = count <= 1 ? 0 : count.ToString(System.Globalization.CultureInfo.InvariantCulture).Length;
        var countSize = countTextSize is {
                X: > 0.0f, Y: > 0.0f
            } valid &&
            float.IsFinite(valid.X) && float.IsFinite(valid.Y)
            ? valid
            : new Vector2(digits * 8.0f, 13.0f);
        return new Vector2(
                glyph.X + (digits == 0 ? 0.0f : 3.0f + countSize.X + 1.0f),
                digits == 0 ? glyph.Y : Math.Max(glyph.Y, countSize.Y + 2.0f)) *
            Scale(uiScale);
    }

    /// <summary>
    /// The glyph is centred horizontally on center, so a count label extends to the right, while
    /// the full height is centred vertically.
    /// </summary>
    public static CanvasRect Bounds(ScreenIndicatorCandidate candidate, Vector2 center, float uiScale) {
        var scale = Scale(uiScale);
        var size = Size(
            candidate.Count,
            scale,
            candidate.Size,
            candidate.CountTextSize);
        return new CanvasRect(
            center.X - GlyphSize(candidate.Size).X * 0.5f * scale,
            center.Y - size.Y * 0.5f,
            size.X,
            size.Y);
    }

    /// <summary>
    /// Candidates with a null or empty key are ignored; gap is clamped to 0..32, and a non-finite
    /// gap, an undefined layout or a non-positive scale falls back to the default.
    /// </summary>
    public ScreenPackingResult Pack(
        IReadOnlyList<ScreenIndicatorCandidate> candidates,
        Vector2 viewport,
        float uiScale,
        ScreenIndicatorLayout layout = ScreenIndicatorLayout.Grid,
        float gap = Gap) {
        var scale = Scale(uiScale);
        gap = float.IsFinite(gap) ? Math.Clamp(gap, 0.0f, 32.0f) : Gap;
        if (!Enum.IsDefined(layout)) layout = ScreenIndicatorLayout.Grid;

        // An unchanged candidate snapshot is common. Skip the validation, sort,
        // grid clearing, and packing work in that case.
        if (lastResult is not null && viewport == lastViewport && scale == lastScale &&
            layout == lastLayout && gap == lastGap && candidates.Count == lastCandidates.Length) {
            // Comparison is element by element in order, so the same candidates in a new order
            // count as a change.
            var same = true;
            for (var i = 0; i < candidates.Count; ++i)
                if (candidates[i] != lastCandidates[i]) { same = false; break; }

            if (same) return lastResult;
        }

        // Clears occupancy from the previous call; the offset cache is kept because it depends
        // only on the step.
        ResetGrid();
        var validViewport = float.IsFinite(viewport.X) && float.IsFinite(viewport.Y) &&
            viewport.X > 0.0f && viewport.Y > 0.0f;
        bool AnchorOnScreen(ScreenIndicatorCandidate c) =>
            validViewport && float.IsFinite(c.Anchor.X) && float.IsFinite(c.Anchor.Y) &&
            c.Anchor.X >= 0.0f && c.Anchor.Y >= 0.0f &&
            c.Anchor.X < viewport.X && c.Anchor.Y < viewport.Y;

        // Keeps one candidate per key; the tie-break chain (priority first, then smallest anchor
        // Y, X, count and sizes) makes the kept duplicate independent of input order.
        var source = candidates
            .Where(c => !string.IsNullOrEmpty(c.Key))
            .OrderBy(c => c.Key, StringComparer.Ordinal)
            .ThenByDescending(c => c.Priority)
            .ThenBy(c => c.Anchor.Y)
            .ThenBy(c => c.Anchor.X)
            .ThenBy(c => c.Count)
            .ThenBy(c => c.Size?.X)
            .ThenBy(c => c.Size?.Y)
            .ThenBy(c => c.CountTextSize?.X)
            .ThenBy(c => c.CountTextSize?.Y)
            .DistinctBy(c => c.Key, StringComparer.Ordinal)
            .ToArray();
        // Ranking order: priority first, then top to bottom, left to right, then key; every later
        // index-based pass follows it.
        var ordered = source
            .Where(AnchorOnScreen)
            .OrderByDescending(c => c.Priority)
            .ThenBy(c => c.Anchor.Y)
            .ThenBy(c => c.Anchor.X)
            .ThenBy(c => c.Key, StringComparer.Ordinal)
            .ToArray();
        // The rest of ordered is appended to omitted at the end.
        var accepted = ordered
            .Take(MaximumIndicators)
            .ToArray();

        var placements = new List<ScreenIndicatorPlacement>(accepted.Length);
        var omitted = new List<string>();
        // Failed searches keyed by rectangle, anchor, origin and step; occupied space only grows
        // during one Pack, so a failed search cannot later succeed and is skipped.
        var impossible = new HashSet<(CanvasRect Bounds, Vector2 Anchor, Vector2 Origin, Vector2 Step)>();
        var placed = new bool[accepted.Length];
        // Cell size of the spatial hash; a scale of 1.5 with gap 4 gives 21.
        var pitch = (Diameter + gap) * scale;
        var halfGap = gap * 0.5f * scale;
        // Overlap slack, so rectangles that merely touch, as flush placements do, count as free.
        var tolerance = 0.001f * scale;
        var maximumOffset = MaximumDisplacement * scale;
        var maximumDistanceSquared = maximumOffset * maximumOffset;
        var anchorBounds = accepted.Select(candidate => Bounds(candidate, candidate.Anchor, scale)).ToArray();
        // Union-find parents; Find halves the path as it walks to the root.
        var parent = Enumerable.Range(0, accepted.Length).ToArray();
        int Find(int index) {
            while (parent[index] != index) {
                parent[index] = parent[parent[index]];
                index = parent[index];
            }
            return index;
        }

        // Joins every pair whose padded anchor rectangles overlap, checking all pairs; the
        // resulting sets are the pressure clusters.
        for (var i = 0; i < accepted.Length; ++i) {
            for (var j = i + 1; j < accepted.Length; ++j) {
                var a = Expand(anchorBounds[i]);
                var b = Expand(anchorBounds[j]);
                var overlaps = a.X < b.X + b.Width - tolerance && a.X + a.Width > b.X + tolerance &&
                    a.Y < b.Y + b.Height - tolerance && a.Y + a.Height > b.Y + tolerance;
                if (overlaps) parent[Find(j)] = Find(i);
            }
        }

        // Groups keep ascending index order, so g[0] is the best-ranked member; clusters holding a
        // priority marker come first, the rest by that member's key.
        var pressureClusters = Enumerable.Range(0, accepted.Length)
            .GroupBy(Find)
            .Select(g => g.ToArray())
            .OrderByDescending(g => g.Any(i => accepted[i].Priority))
            .ThenBy(g => accepted[g[0]].Key, StringComparer.Ordinal)
            .ToArray();

        // Searches near origin on a lattice of spacing step for the free, fully visible spot
        // closest to the marker's anchor within the displacement limit, and commits it; returns
        // false when none exists.
        bool TryPlace(int index, Vector2 origin, Vector2 step) {
            var key = (anchorBounds[index], accepted[index].Anchor, origin, step);
            if (impossible.Contains(key)) return false;

            testedPoints.Clear();
            var best = default(Vector2);
            // Starting just past the limit makes the displacement limit the first rejection rule.
            var bestDistance = maximumDistanceSquared + tolerance;
            var found = false;

            void Consider(Vector2 point) {
                var squared = Vector2.DistanceSquared(point, accepted[index].Anchor);
                if (squared > bestDistance || !float.IsFinite(squared)) return;
                // At equal distance the point with smaller Y, then smaller X, wins, so the result
                // does not depend on visiting order.
                if (found && squared == bestDistance &&
                    (point.Y > best.Y || (point.Y == best.Y && point.X >= best.X))) return;
                var candidateBounds = Movement(index, point);
                // Fits is the costliest check, so it runs last.
                if (!VisibleBounds(candidateBounds) || !testedPoints.Add(point) || !Fits(candidateBounds)) return;
                best = point;
                bestDistance = squared;
                found = true;
            }

            var anchorDistance = Vector2.Distance(origin, accepted[index].Anchor);
            // By the triangle inequality, an offset farther from origin than the best anchor
            // distance plus origin's distance to the anchor cannot come closer to the anchor;
            // offsets are sorted by length, so the loop stops there, and the bound tightens as
            // better points are found.
            var searchDistance = MathF.Sqrt(bestDistance) + anchorDistance;
            foreach (var offset in Offsets(step)) {
                if (offset.DistanceSquared > searchDistance * searchDistance + tolerance) break;
                Consider(origin + offset.Delta);
                searchDistance = MathF.Sqrt(bestDistance) + anchorDistance;
            }
            // Also try positions flush against each occupied marker.
            var anchored = Expand(anchorBounds[index]);
            var anchorCenter = accepted[index].Anchor;
            foreach (var obstacle in occupied) {
                // Each value puts the candidate's padded edge on the opposite edge of the padded
                // obstacle, measured from the anchor centre, so they touch without overlapping;
                // the eight points cover both axes and the corners.
                var left = obstacle.X - (anchored.X + anchored.Width - anchorCenter.X);
                var right = obstacle.X + obstacle.Width - (anchored.X - anchorCenter.X);
                var up = obstacle.Y - (anchored.Y + anchored.Height - anchorCenter.Y);
                var down = obstacle.Y + obstacle.Height - (anchored.Y - anchorCenter.Y);
                Consider(new Vector2(left, anchorCenter.Y));
                Consider(new Vector2(right, anchorCenter.Y));
                Consider(new Vector2(anchorCenter.X, up));
                Consider(new Vector2(anchorCenter.X, down));
                Consider(new Vector2(left, up));
                Consider(new Vector2(left, down));
                Consider(new Vector2(right, up));
                Consider(new Vector2(right, down));
            }

            if (found) Commit(index, best);
            else impossible.Add(key);
            return found;
        }

        // Singleton clusters touch no other padded anchor, so they are committed at their anchors
        // first without a Fits check; ones not fully visible are left for the search.
        foreach (var single in pressureClusters.Where(g => g.Length == 1)) {
            var index = single[0];
            if (VisibleBounds(anchorBounds[index])) Commit(index, accepted[index].Anchor);
        }

        // Grid layout tries to spread each multi-marker cluster as a whole; DenseSpacing returns
        // false for singletons.
        if (layout == ScreenIndicatorLayout.Grid) {
            foreach (var group in pressureClusters) {
                if (!placed[group[0]]) DenseSpacing(group);
            }
        }

        // Markers whose anchor spot is still free keep it, in ranking order, before any displaced
        // marker claims space.
        for (var index = 0; index < accepted.Length; ++index) {
            if (!placed[index] && VisibleBounds(anchorBounds[index]) && Fits(anchorBounds[index])) {
                Commit(index, accepted[index].Anchor);
            }
        }

        // Remaining markers are searched cluster by cluster; the step is the median glyph size
        // plus the gap, scaled, so glyph widths 10, 10 and 20 with gap 4 give an X step of 14.
        foreach (var cluster in pressureClusters) {
            var sizes = cluster.Select(i => GlyphSize(accepted[i].Size)).ToArray();
            var step = new Vector2(
                                   sizes.Select(p => p.X).Order().ElementAt(sizes.Length / 2) + gap,
                                   sizes.Select(p => p.Y).Order().ElementAt(sizes.Length / 2) + gap) * scale;
            var origin = Center(cluster);
            foreach (var index in cluster.Where(i => !placed[i])) {
                // In Grid layout the start point snaps to the cluster's lattice around its
                // bounding-box centre, so displaced markers line up; other layouts start at the
                // anchor.
                var normalized = (accepted[index].Anchor - origin) / step;
                var candidate = layout == ScreenIndicatorLayout.Grid
                    ? origin + new Vector2(MathF.Round(normalized.X), MathF.Round(normalized.Y)) * step
                    : accepted[index].Anchor;
                if (!TryPlace(index, candidate, step)) omitted.Add(accepted[index].Key);
            }
        }

        omitted.AddRange(ordered.Skip(MaximumIndicators).Select(c => c.Key));
        // Placements and omitted keys are sorted by key; off-screen keys follow source, which is
        // also in key order.
        var result = new ScreenPackingResult(
            placements.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray(),
            omitted.Order(StringComparer.Ordinal).ToArray(),
            source.Where(c => !AnchorOnScreen(c)).Select(c => c.Key).ToArray());
        // A copy, so the next call compares against these values even if the caller's list
        // changes.
        lastCandidates = candidates.ToArray();
        lastViewport = viewport;
        lastScale = scale;
        lastLayout = layout;
        lastGap = gap;
        lastResult = result;
        return result;

        // Centre of the anchors' bounding box, not their mean.
        Vector2 Center(int[] group) => new(
            (group.Min(i => accepted[i].Anchor.X) + group.Max(i => accepted[i].Anchor.X)) * 0.5f,
            (group.Min(i => accepted[i].Anchor.Y) + group.Max(i => accepted[i].Anchor.Y)) * 0.5f);

        bool WithinReach(int index, Vector2 point) =>
            Vector2.DistanceSquared(point, accepted[index].Anchor) <= maximumDistanceSquared + tolerance;

        // Scales every anchor in the group away from the bounding-box centre by one shared factor
        // just large enough to part each pair by the gap, keeping the group's shape, and commits
        // all members or none. It gives up when widths differ more than twofold, anchors coincide
        // or spacing is uneven.
        bool DenseSpacing(int[] group) {
            if (group.Length < 2) return false;
            // maxWidth and maxHeight hold the group's smallest width and height; a group whose
            // widest member is over twice the narrowest is left to the search.
            var maxWidth = group.Min(i => anchorBounds[i].Width);
            var maxHeight = group.Min(i => anchorBounds[i].Height);
            if (group.Max(i => anchorBounds[i].Width) > maxWidth * 2.0f) return false;
            var distances = Enumerable.Repeat(float.PositiveInfinity, group.Length).ToArray();
            var origin = new Vector2(
                (group.Min(i => accepted[i].Anchor.X) + group.Max(i => accepted[i].Anchor.X)) * 0.5f,
                (group.Min(i => accepted[i].Anchor.Y) + group.Max(i => accepted[i].Anchor.Y)) * 0.5f);
            var expansion = 1.0f;
            for (var a = 0; a < group.Length; ++a) {
                for (var b = a + 1; b < group.Length; ++b) {
                    var left = group[a];
                    var right = group[b];
                    var delta = accepted[right].Anchor - accepted[left].Anchor;
                    var dx = Math.Abs(delta.X);
                    var dy = Math.Abs(delta.Y);
                    // Coinciding anchors cannot be parted by scaling.
                    if (dx < 0.001f * scale && dy < 0.001f * scale) return false;
                    var squared = delta.LengthSquared();
                    distances[a] = Math.Min(distances[a], squared);
                    distances[b] = Math.Min(distances[b], squared);
                    // Horizontal overlap of the pair plus dx; adding the gap and dividing by dx
                    // gives the factor that leaves exactly one gap. Widths 10, dx 6, same row, gap
                    // 4, scale 1: overage 10, factor 14/6 ≈ 2.33, so the anchors end 14 apart.
                    var widthOverage = delta.X >= 0.0f
                        ? anchorBounds[left].X + anchorBounds[left].Width - anchorBounds[right].X + dx
                        : anchorBounds[right].X + anchorBounds[right].Width - anchorBounds[left].X + dx;
                    // Vertically the pair is treated as centred on each other, needing their mean
                    // height.
                    var heightOverage = (anchorBounds[left].Height + anchorBounds[right].Height) * 0.5f;
                    // Parting on either axis is enough, so the smaller factor counts; the group
                    // takes the largest over all pairs and never goes below 1.
                    var factor = Math.Min(dx > 0.0f ? (widthOverage + gap * scale) / dx : float.PositiveInfinity,
                        dy > 0.0f ? (heightOverage + gap * scale) / dy : float.PositiveInfinity);
                    expansion = Math.Max(expansion, factor);
                }
            }
            // distances hold squared nearest-neighbour distances, so 16 rejects groups whose
            // nearest spacings differ more than fourfold.
            if (!float.IsFinite(expansion) || distances.Max() > distances.Min() * 16.0f) return false;

            var points = group.Select(
                i => origin + (accepted[i].Anchor - origin) * expansion).ToArray();
            var candidateBounds = group.Select((index, slot) => Movement(index, points[slot])).ToArray();
            // Dense moves are also capped by the square root of the group size times the larger of
            // width and height plus gap; four markers of 10 with gap 4 give 28.
            var maximumDenseOffset = Math.Min(maximumOffset,
                MathF.Sqrt(group.Length) * (Math.Max(maxWidth, maxHeight) + gap * scale));
            var cluster = Find(group[0]);
            // Points are tested against committed markers, not against each other, because the
            // expansion already parts them.
            for (var slot = 0; slot < group.Length; ++slot) {
                if (!WithinReach(group[slot], points[slot]) ||
                    Vector2.DistanceSquared(points[slot], accepted[group[slot]].Anchor) >
                        maximumDenseOffset * maximumDenseOffset ||
                    !VisibleBounds(candidateBounds[slot]) || !Fits(candidateBounds[slot])) return false;
                // Also keeps clear of other clusters' anchor spots, which later passes may still
                // commit.
                for (var index = 0; index < accepted.Length; ++index) {
                    if (Find(index) != cluster && Overlaps(Expand(candidateBounds[slot]), Expand(anchorBounds[index]))) return false;
                }
            }
            for (var slot = 0; slot < group.Length; ++slot) Commit(group[slot], points[slot]);
            return true;
        }

        // Records the placement, the placed flag and the occupancy together, so the three stay in
        // step.
        void Commit(int index, Vector2 point) {
            placements.Add(new ScreenIndicatorPlacement(accepted[index].Key, point));
            placed[index] = true;
            MarkOccupied(Movement(index, point));
        }

        // Shifts the anchor rectangle so that the anchor lands on point, keeping its size.
        CanvasRect Movement(int index, Vector2 point) {
            var anchor = anchorBounds[index];
            var delta = point - accepted[index].Anchor;
            return new CanvasRect(anchor.X + delta.X, anchor.Y + delta.Y, anchor.Width, anchor.Height);
        }

        // The whole rectangle must lie inside the viewport, not just its centre.
        bool VisibleBounds(CanvasRect bounds) =>
            bounds.IsVisible && bounds.X >= 0.0f && bounds.Y >= 0.0f &&
            bounds.X + bounds.Width <= viewport.X && bounds.Y + bounds.Height <= viewport.Y;

        // Padding each side by half the gap means two padded rectangles that don't overlap are at
        // least one full gap apart.
        CanvasRect Expand(CanvasRect bounds) =>
            new(bounds.X - halfGap, bounds.Y - halfGap, bounds.Width + halfGap * 2.0f, bounds.Height + halfGap * 2.0f);

        bool Overlaps(CanvasRect first, CanvasRect second) =>
            first.X < second.X + second.Width - tolerance && first.X + first.Width > second.X + tolerance &&
            first.Y < second.Y + second.Height - tolerance && first.Y + first.Height > second.Y + tolerance;

        // Reads only the cells the padded rectangle spans; occupied rectangles are registered in
        // every cell they touch, so large ones are still found.
        bool Fits(CanvasRect bounds) {
            var expanded = Expand(bounds);
            // Floor rather than truncation puts negative coordinates in the right cell.
            var firstColumn = (int)MathF.Floor(expanded.X / pitch);
            var lastColumn = (int)MathF.Floor((expanded.X + expanded.Width) / pitch);
            var firstRow = (int)MathF.Floor(expanded.Y / pitch);
            var lastRow = (int)MathF.Floor((expanded.Y + expanded.Height) / pitch);
            for (var row = firstRow; row <= lastRow; ++row) {
                for (var column = firstColumn; column <= lastColumn; ++column) {
                    if (!cells.TryGetValue((column, row), out var entries)) continue;
                    foreach (var entry in entries) {
                        if (Overlaps(expanded, occupied[entry])) return false;
                    }
                }
            }
            return true;
        }

        void MarkOccupied(CanvasRect bounds) {
            var expanded = Expand(bounds);
            var entry = occupied.Count;
            occupied.Add(expanded);
            var firstColumn = (int)MathF.Floor(expanded.X / pitch);
            var lastColumn = (int)MathF.Floor((expanded.X + expanded.Width) / pitch);
            var firstRow = (int)MathF.Floor(expanded.Y / pitch);
            var lastRow = (int)MathF.Floor((expanded.Y + expanded.Height) / pitch);
            for (var row = firstRow; row <= lastRow; ++row) {
                for (var column = firstColumn; column <= lastColumn; ++column) {
                    if (!cells.TryGetValue((column, row), out var entries)) {
                        entries = spareCells.TryPop(out var spare) ? spare : new List<int>(4);
                        cells[(column, row)] = entries;
                    }
                    entries.Add(entry);
                }
            }
        }
    }

    /// <summary>
    /// Returns every cell list to spareCells before clearing, so later Packs reuse them instead of
    /// allocating.
    /// </summary>
    private void ResetGrid() {
        foreach (var list in cells.Values) {
            list.Clear();
            spareCells.Push(list);
        }
        cells.Clear();
        occupied.Clear();
    }

    /// <summary>
    /// Non-finite, zero or negative scales become 1.
    /// </summary>
    private static float Scale(float scale) => !float.IsFinite(scale) || scale <= 0.0f ? 1.0f : scale;

    /// <summary>
    /// A missing, non-positive or non-finite size becomes a Diameter square; valid sizes clamp to
    /// 0.1..256 per axis.
    /// </summary>
    private static Vector2 GlyphSize(Vector2? size) => size is { X: > 0.0f, Y: > 0.0f } valid &&
                                                        float.IsFinite(valid.X) && float.IsFinite(valid.Y)
        ? Vector2.Clamp(valid, new Vector2(0.1f), new Vector2(256.0f))
        : new Vector2(Diameter);

    /// <summary>The ring lattice scaled by the step and ordered by distance, so the
    /// search may stop at the first offset that cannot beat the current fit.</summary>
    private SearchOffset[] Offsets(Vector2 step) {
        if (offsetCache.TryGetValue(step, out var cached)) return cached;
        if (offsetCache.Count >= 64) offsetCache.Remove(offsetCacheOrder.Dequeue());
        cached = searchOffsets.Select(p => new Vector2(p.X, p.Y) * step)
            .Select(p => new SearchOffset(p, p.LengthSquared()))
            .OrderBy(p => p.DistanceSquared)
            .ToArray();
        offsetCache.Add(step, cached);
        offsetCacheOrder.Enqueue(step);
        return cached;
    }

    private readonly record struct SearchOffset(Vector2 Delta, float DistanceSquared);

    private static readonly (int X, int Y)[] searchOffsets = CreateOffsets();

    /// <summary>
    /// Square rings around the origin up to MaximumRings, 8 × ring points each, 1 + 8 × 528 = 4225
    /// points; the sort is stable, so equal lengths keep ring-walk order.
    /// </summary>
    private static (int X, int Y)[] CreateOffsets() {
        var offsets = new List<(int X, int Y)> { (0, 0) };
        for (var ring = 1; ring <= MaximumRings; ++ring) {
            for (var x = -ring; x < ring; ++x) offsets.Add((x, -ring));
            for (var y = -ring; y < ring; ++y) offsets.Add((ring, y));
            for (var x = ring; x > -ring; --x) offsets.Add((x, ring));
            for (var y = ring; y > -ring; --y) offsets.Add((-ring, y));
        }
        return offsets.OrderBy(p => p.X * p.X + p.Y * p.Y).ToArray();
    }
}
