using System.Numerics;

namespace BrariVo;

// Rectangle selection as a pure decision: a band and the list geometry go in,
// the covered items come out, in pixels.
public static class RubberBandSelectionTests
{
    public static void Run()
    {
        int checks = 0;
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Rectangle selection: " + name);
            checks++;
        }

        // Forty fixture paths; selection compares them case-insensitively.
        var names = Enumerable.Range(0, 40).Select(i => $@"C:\fixture\item{i:00}.txt").ToArray();

        // A 24 px pitch list. The band has to reach rows 2..5 and rows past
        // the end must not select anything.
        const float pitch = 24, first = 20;
        // Rows start at y 20 on a 24 px pitch: 70 falls in row 2 ((70-20)/24 ≈ 2.08) and 125 in
        // row 4 (≈ 4.38). The pair returned here is 2 and 5.
        var (rows, last) = RubberBandSelection.Range(70, 125, pitch, first, 1, names.Length);
        Check(rows == 2 && last == 5, "a band covers each row it reaches");
        (rows, last) = RubberBandSelection.Range(125, 70, pitch, first, 1, names.Length);
        Check(rows == 2 && last == 5, "dragging upwards covers the same rows");
        (rows, last) = RubberBandSelection.Range(900, 950, pitch, first, 1, names.Length);
        var (above, aboveLast) = RubberBandSelection.Range(0, 10, pitch, first, 1, names.Length);
        Check(rows == 0 && last == -1 && above == 0 && aboveLast == -1,
            "a band only below the last row or above the first covers nothing");
        (rows, last) = RubberBandSelection.Range(70, 5000, pitch, first, 1, names.Length);
        Check(rows == 2 && last == 39, "a band past the end stops at the last row");
        (rows, last) = RubberBandSelection.Range(70, 125, pitch, 0, 1, names.Length);
        // A first-row offset of 0 and a NaN band edge both mean geometry is not known yet.
        var (unset, unsetLast) = RubberBandSelection.Range(float.NaN, 1, pitch, first, 1, names.Length);
        Check(rows == 0 && last == -1 && unset == 0 && unsetLast == -1, "without geometry yet the band covers nothing");

        // The tile list's column arithmetic: 128 px tiles every 136 px, four
        // across. Rows are counted too.
        const float width = 136, based = 0;
        const int columns = 4;
        const float gap = 10, tile = 128, lineH = 8;
        (rows, last) = RubberBandSelection.Range(150, 160, based, width, columns, names.Length);
        int gridA = rows, gridB = last;
        // y 150 and 160 fall in tile row 1 (150/136 ≈ 1.1); with four columns that row holds items
        // 4 to 7.
        Check(gridA == 4 && gridB == 7, "a band in the second tile row reaches that row's four tiles");
        var tiled = RubberBandSelection.Covered(
            names, 150, 300, 150, 300, based, width, columns,
            gap, tile, lineH);
        // x 150 to 300 reaches columns 1 and 2, and y 150 to 300 reaches rows 1 and 2, giving
        // items 5, 6, 9 and 10.
        Check(tiled.SequenceEqual(new[] { names[5], names[6], names[9], names[10] }),
            "tiles are covered only where the band overlaps their column");
        var gapBand = RubberBandSelection.Covered(
            names, 150, 160, 139, 145, based, width, columns,
            gap, tile, lineH);
        // Tile 1 covers x 136 to 264, so x 139 to 145 covers no tile.
        Check(gapBand.Count == 0, "a band inside the gap between columns covers no tile");

        // In a list, rows are covered however narrow the band is.
        var lister = RubberBandSelection.Covered(
            names, 70, 125, 900, 905, pitch, first, 1,
            0, 0, lineH);
        Check(lister.Count == 4, "list rows count however narrow the band is");

        // Three gestures: Ctrl toggles and wins over Shift, Shift extends,
        // neither replaces.
        Check(RubberBandSelection.Mode(false, false) == BandMode.Replace &&
              RubberBandSelection.Mode(true, false) == BandMode.Toggle &&
              RubberBandSelection.Mode(false, true) == BandMode.Extend &&
              RubberBandSelection.Mode(true, true) == BandMode.Toggle,
            "Ctrl toggles, Shift adds, neither replaces");

        var existing = new HashSet<string>(new[] { names[0], names[3] }, StringComparer.OrdinalIgnoreCase);
        var covered = new[] { names[2], names[3], names[4] };
        var selection = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        RubberBandSelection.Apply(selection, existing, covered, BandMode.Replace);
        Check(selection.SetEquals(covered), "a plain band selects just what it covers");
        RubberBandSelection.Apply(selection, existing, covered, BandMode.Toggle);
        Check(selection.SetEquals(new[] { names[0], names[2], names[4] }),
            "Ctrl toggles the covered items against the earlier selection");
        RubberBandSelection.Apply(selection, existing, covered, BandMode.Extend);
        Check(selection.SetEquals(new[] { names[0], names[2], names[3], names[4] }),
            "Shift adds the covered items to the earlier selection");
        RubberBandSelection.Apply(selection, existing, [], BandMode.Toggle);
        // Toggle starts again from existing each time, so an empty band restores it instead of
        // keeping the earlier result.
        Check(selection.SetEquals(existing), "shrinking a Ctrl band back to nothing restores the earlier selection");

        // A press on an item starts that item's own press, never a band, so the
        // existing drag-and-drop and rename paths keep working.
        Check(!RubberBandSelection.StartsInRow(120, 40, 200, 8) &&
              !RubberBandSelection.StartsInRow(205, 40, 200, 8),
            "a press on the name is the item");
        Check(RubberBandSelection.StartsInRow(320, 40, 200, 8) &&
              RubberBandSelection.StartsInRow(20, 40, 200, 8),
            "a press past the name or before the icon starts a band");

        // Scrolling from the dragged edge, in the content's own frame: negative
        // moves towards the start.
        const float top = 100, height = 600, speed = 1.0f / 60f;
        // The list shown runs from y 100 to 700 with a 24 px edge zone.
        Check(RubberBandSelection.EdgeScroll(300, top, height, 24, speed) == 0,
            "no scrolling in the middle of the list");
        float slow = RubberBandSelection.EdgeScroll(590, top, height, 24, speed);
        float fast = RubberBandSelection.EdgeScroll(700, top, height, 24, speed);
        Check(slow > 0 && fast > slow, "near or past the bottom the list scrolls down, faster further out");
        Check(RubberBandSelection.EdgeScroll(105, top, height, 24, speed) < 0, "near the top it scrolls up");
        // Speed is paced against elapsed time, not the frame rate.
        Check(Math.Abs(RubberBandSelection.EdgeScroll(700, top, height, 24, speed * 2) - 2 * fast) < 0.01f,
            "speed follows time, not the frame rate");
        // Even with a whole second as the frame time, one scroll step stays within 400.
        Check(RubberBandSelection.EdgeScroll(5000, top, height, 24, 1) <= 400,
            "a long frame does not jump the list");

        Console.WriteLine($"PASS {checks} rectangle selection checks.");
    }
}
