using System.Numerics;

namespace BrariVo;

/// <summary>How a rubber-band drag combines with the pre-existing selection.</summary>
public enum BandMode
{
    /// <summary>No modifier: the band becomes the whole selection.</summary>
    Replace,

    /// <summary>
    /// Ctrl: the covered rows flip. A covered row that was selected is
    /// removed, a covered row that was not is added, and an uncovered row is
    /// left exactly how it was.
    /// </summary>
    Toggle,

    /// <summary>Shift: the covered rows are added to what was selected.</summary>
    Extend,
}

/// <summary>
/// Hit arithmetic for drag-selecting a block of library tiles: a rectangle
/// whose intersection with the laid-out tiles becomes the selection.
/// Everything it answers is a pure function of what it was given.
/// </summary>
public static class RubberBandSelection
{
    /// <summary>Which combination a mouse gesture asks for.</summary>
    public static BandMode Mode(bool ctrl, bool shift) =>
        ctrl ? BandMode.Toggle : shift ? BandMode.Extend : BandMode.Replace;

    /// <summary>
    /// Whether a press belongs to the band rather than to a tile's own gesture.
    /// A press further outside a tile's name than <paramref name="slack"/>
    /// starts a band.
    /// </summary>
    public static bool StartsInRow(float pressX, float nameLeft, float nameRight,
        float slack) => pressX < nameLeft - slack || pressX > nameRight + slack;

    /// <summary>
    /// The covered range of filtered positions: every row the band's vertical
    /// extent touches. The sentinel first &gt; last when the band misses
    /// the grid entirely.
    /// </summary>
    public static (int First, int Last) Range(
        float bandTop, float bandBottom,
        float rowTop0, float rowHeight, int columns, int count)
    {
        // An empty grid, zero-height rows or a non-finite band yields the empty sentinel (0, -1).
        if (count <= 0 || rowHeight <= 0 || !float.IsFinite(bandTop) || !float.IsFinite(bandBottom))
            return (0, -1);

        int span = System.Math.Max(1, columns);
        float lower = System.Math.Min(bandTop, bandBottom);
        float upper = System.Math.Max(bandTop, bandBottom);
        // Row count rounds up, so 10 tiles in 4 columns make 3 rows.
        int rows = (count + span - 1) / span;
        int first = (int)System.Math.Floor((lower - rowTop0) / rowHeight);
        int last = (int)System.Math.Floor((upper - rowTop0) / rowHeight);
        if (last < 0 || first >= rows) return (0, -1);

        first = System.Math.Max(0, first);
        last = System.Math.Min(rows - 1, last);
        // Rows widen to whole rows of positions, clipped to the last tile: rows 1 to 2 of 4
        // columns over 10 tiles give positions 4 to 9.
        return (first * span, System.Math.Min(count - 1, (last + 1) * span - 1));
    }

    /// <summary>Whether a position's column intersects the band's horizontal extent.</summary>
    public static bool InColumn(
        int index, int columns, float left0, float tileWidth, float gap,
        float bandLeft, float bandRight)
    {
        // A non-positive tile width disables the horizontal test, so every position in the covered
        // rows counts.
        if (tileWidth <= 0) return true;
        float left = left0 + index % System.Math.Max(1, columns) * (tileWidth + gap);
        // Edges touching counts as overlap; band edges may arrive in either order.
        return left <= System.Math.Max(bandLeft, bandRight) &&
               left + tileWidth >= System.Math.Min(bandLeft, bandRight);
    }

    /// <summary>
    /// The tile ids the band covers right now, in the library's own order:
    /// every filtered position the band's row extent touches, restricted to
    /// columns its horizontal extent touches.
    /// </summary>
    public static List<string> Covered(
        IReadOnlyList<string> ordered, float bandTop, float bandBottom,
        float bandLeft, float bandRight, float rowTop0, float rowHeight,
        int columns, float left0, float tileWidth, float gap)
    {
        var (first, last) = Range(bandTop, bandBottom, rowTop0, rowHeight, columns, ordered.Count);
        var covered = new List<string>(System.Math.Max(0, last - first + 1));
        for (int i = first; i <= last; i++)
            if (InColumn(i, columns, left0, tileWidth, gap, bandLeft, bandRight))
                covered.Add(ordered[i]);
        return covered;
    }

    /// <summary>
    /// The new selection: Replace discards everything, Extend and Toggle keep
    /// what was selected when the press started, with Toggle removing covered
    /// entries that were selected and adding the rest.
    /// </summary>
    public static void Apply(HashSet<string> selected, IReadOnlySet<string> before,
        IReadOnlyCollection<string> covered, BandMode mode)
    {
        // The selection is rebuilt from the press-time snapshot every call, so tiles the band has
        // left revert to their earlier state.
        selected.Clear();
        if (mode != BandMode.Replace) selected.UnionWith(before);
        foreach (string id in covered)
            if (mode == BandMode.Toggle && before.Contains(id)) selected.Remove(id);
            else selected.Add(id);
    }

    /// <summary>
    /// Scroll amount in pixels for the elapsed time: negative while the pointer
    /// sits in the zone at the top of the grid, positive in the zone at the
    /// bottom, so a band can reach tiles that are not on screen yet. Zero
    /// elsewhere.
    /// </summary>
    public static float EdgeScroll(
        float pointerY, float top, float bottom, float zone, float seconds)
    {
        if (!float.IsFinite(pointerY) || seconds <= 0 || bottom <= top) return 0;

        // The zone is capped at a third of the grid height so the top and bottom zones never meet,
        // and is at least one pixel.
        zone = System.Math.Max(1, System.Math.Min(zone, (bottom - top) / 3));
        float over = pointerY < top + zone ? (top + zone) - pointerY :
            pointerY > bottom - zone ? pointerY - (bottom - zone) : 0;
        if (over <= 0) return 0;

        // Speed grows with depth into the zone, 15 px/s per pixel, clamped to 40..4000 px/s;
        // elapsed time is capped at 0.1 s so a stalled frame cannot jump far.
        float rate = System.Math.Clamp(over * 15, 40, 4000);
        return (pointerY < top + zone ? -1 : 1) * rate * System.Math.Min(seconds, 0.1f);
    }
}
