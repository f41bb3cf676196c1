/*
 * Maps each activity kind to a fixed opaque color, with one shared color for any kind not listed.
 */
using System.Numerics;

namespace BrariVo;

/// <summary>
/// Fixed event colors.
/// </summary>
public static class EventHighlightColors
{
    public static Vector4 For(VisualActivityKind kind) => kind switch
    {
        VisualActivityKind.Deleted => Rgb(240, 106, 106),
        VisualActivityKind.Read => Rgb(90, 214, 156),
        VisualActivityKind.Write => Rgb(90, 167, 255),
        VisualActivityKind.Added => Rgb(227, 191, 96),
        VisualActivityKind.Moved => Rgb(182, 146, 246),
        _ => Rgb(184, 199, 207)
    };

    /// <summary>
    /// Scales 0–255 channels to 0–1 with alpha fixed at 1, so 255 gives 1.0 and 90 about 0.353.
    /// </summary>
    private static Vector4 Rgb(int r, int g, int b) => new(r / 255f, g / 255f, b / 255f, 1);
}
