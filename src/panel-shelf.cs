/*
 * Lays panels out in right-aligned columns stacked upward from the bottom of the viewport. Arrange
 * collapses non-preferred panels from the end of the list until they fit. It then shrinks the
 * preferred panel by bisection, then tries narrower extra columns, and as a last resort collapses
 * the preferred panel. A final pass turns the surviving heights into rectangles in list order.
 */
using System.Numerics;

namespace BrariVo;

public readonly record struct PanelRectangle(
    string Id, Vector2 Position, Vector2 Size, bool Collapsed, bool AutoCollapsed)
{
    /// <summary>
    /// Half-open: the left and top edges count as inside, the right and bottom edges do not.
    /// </summary>
    public bool Contains(Vector2 p) => p.X >= Position.X && p.Y >= Position.Y
        && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y;

    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not intersect.
    /// </summary>
    public bool Intersects(Vector2 p, Vector2 size) =>
        p.X < Position.X + Size.X && p.X + size.X > Position.X
        && p.Y < Position.Y + Size.Y && p.Y + size.Y > Position.Y;
}

public static class PanelShelf
{
    public static PanelRectangle[] Arrange(Vector2 viewport, float scale,
        IReadOnlyList<ShelfPanel> panels, string preferred = null)
    {
        float gutter = 6 * scale, gap = 4 * scale, header = 23 * scale;
        float margin = 30 * scale;
        float width = Math.Min(272 * scale, Math.Max(1, viewport.X - 2 * gutter));
        float availableHeight = Math.Max(header, viewport.Y - margin - gutter);
        // For example, a 600-wide viewport at scale 1 gives width 272 and (600-6+4)/276 = 2
        // columns, the cap.
        int columns = Math.Max(1, Math.Min(2, (int)((viewport.X - gutter + gap) / (width + gap))));
        bool[] collapsed = panels.Select(p => p.Collapsed).ToArray();
        float[] heights = panels.Select(p => Math.Min(p.Height * scale, availableHeight)).ToArray();
        // Stays -1 when preferred is null, absent, or already collapsed by the caller.
        int protectedPanel = Enumerable.Range(0, panels.Count)
            .FirstOrDefault(i => panels[i].Id == preferred && !panels[i].Collapsed, -1);

        bool FitsAt()
        {
            int column = 0;
            float used = 0;
            for (int i = 0; i < panels.Count; i++)
            {
                float needed = collapsed[i] ? header : heights[i];
                // A column breaks only after it holds something, so a too-tall panel still takes
                // an empty column.
                if (used > 0 && used + needed > availableHeight) { column++; used = 0; }
                if (column >= columns) return false;
                used += needed + gap;
            }
            return true;
        }

        // Fit is tested before each collapse, so no more panels fold than needed.
        foreach (var i in Enumerable.Range(0, panels.Count).Reverse().Where(i => i != protectedPanel))
        {
            if (FitsAt()) break;
            collapsed[i] = true;
        }

        bool ProtectedFits()
        {
            if (FitsAt()) return true;
            if (protectedPanel < 0) return false;

            float full = Math.Min(panels[protectedPanel].Height * scale, availableHeight);
            // The floor is the header plus 40 scaled pixels, never above the full height.
            float minimum = Math.Min(full, header + 40 * scale);
            heights[protectedPanel] = minimum;
            if (!FitsAt()) return false;

            float low = minimum, high = full;
            // Low always holds a fitting height, so 16 halvings leave the largest tested height
            // that fits.
            for (int iteration = 0; iteration < 16; iteration++)
            {
                float mid = (low + high) * .5f;
                heights[protectedPanel] = mid;
                if (FitsAt()) low = mid; else high = mid;
            }
            heights[protectedPanel] = low;
            return true;
        }

        if (!ProtectedFits())
        {
            float panelWidth = Math.Max(1, viewport.X - 2 * gutter);
            int maxColumns = Math.Max(1, Math.Min(3, (int)((panelWidth + gap) / (110 * scale + gap))));
            for (int trial = columns + 1; trial <= maxColumns; trial++)
            {
                columns = trial;
                width = (panelWidth - gap * (columns - 1)) / columns;
                if (protectedPanel >= 0)
                    heights[protectedPanel] = Math.Min(panels[protectedPanel].Height * scale, availableHeight);
                if (ProtectedFits()) break;
            }
            if (!FitsAt() && protectedPanel >= 0) collapsed[protectedPanel] = true;
        }

        var result = new List<PanelRectangle>();
        int column2 = 0;
        float y = viewport.Y - gutter;
        for (int i = 0; i < panels.Count; i++)
        {
            float height = collapsed[i] ? header : heights[i];
            if (y - height < margin && y < viewport.Y - gutter) { column2++; y = viewport.Y - gutter; }
            result.Add(new PanelRectangle(panels[i].Id,
                new Vector2(viewport.X - gutter - width - column2 * (width + gap), y - height),
                new Vector2(width, height), collapsed[i], collapsed[i] && !panels[i].Collapsed));
            y -= height + gap;
        }
        return result.ToArray();
    }
}
