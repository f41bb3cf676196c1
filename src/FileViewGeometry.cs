namespace BrariVo;

/// <summary>
/// The sizes a Files view can show its items at. Step 0 is the list, one text line per item;
/// steps 3 to 6 are square tiles of 128, 256, 512 and 1024 physical pixels. Steps 1 and 2 were
/// enlarged list sizes and are read as the list.
/// </summary>
public static class FileViewGeometry
{
    /// <summary>Every step a view can be at, smallest first.</summary>
    public static IReadOnlyList<int> Steps { get; } = [0, 3, 4, 5, 6];

    public static bool Tiles(int step) => step >= 3;

    /// <summary>The side of a tile in physical pixels; 128 at step 3, doubling to 1024 at 6.</summary>
    public static int TileSide(int step) => 128 << (Math.Clamp(step, 3, 6) - 3);

    /// <summary>A list row's icon, in text lines: the list has one size, one line.</summary>
    public static float IconFactor(int step) => 1f;

    /// <summary>
    /// The step to show: a step never chosen (below 0) follows the view mode, tiles starting at
    /// their smallest size; the retired steps 1 and 2, and any step past the largest, are the
    /// list.
    /// </summary>
    public static int Normalize(int step, FilesViewMode mode = FilesViewMode.List) =>
        step < 0 ? (mode == FilesViewMode.Tiles ? 3 : 0)
        : step is 1 or 2 or > 6 ? 0
        : step;

    /// <summary>One zoom notch in or out: the list and the first tiles are neighbours, and the
    /// ends stay put.</summary>
    public static int Zoom(int step, int direction)
    {
        int at = Steps.ToList().IndexOf(Normalize(step));
        return Steps[Math.Clamp(at + Math.Sign(direction), 0, Steps.Count - 1)];
    }

    /// <summary>How many tiles of this side fit across, gaps between them; always at least one.</summary>
    public static int Columns(float available, float side, float gap) =>
        Math.Max(1, (int)((available + gap) / Math.Max(1f, side + gap)));

    /// <summary>The control id a Files view records for the item in this row.</summary>
    public static string RowId(int row) => "files.row#" + row;
}
