namespace BrariVo;

using ImGuiNET;
using System.Numerics;

/// <summary>
/// The surfaces of the two-tone look: bevels drawn as solid fills one line wide.
/// </summary>
public static class Bevel
{
    /// The bevel band, in logical pixels — 1 at 100% scale; kept per ImGui context.
    static readonly Dictionary<nint, float> lines = [];
    /// <summary>
    /// A context without a stored scale draws one-pixel bevels.
    /// </summary>
    public static float Line => lines.GetValueOrDefault(ImGui.GetCurrentContext(), 1);
    /// <summary>
    /// Whole pixels only: 1.75× rounds up to 2 and 1.7× down to 1, never below 1; a non-finite
    /// scale falls back to 1.
    /// </summary>
    public static void SetScale(float scale) => lines[ImGui.GetCurrentContext()] = float.IsFinite(scale) ? MathF.Max(1, MathF.Floor(scale + .25f)) : 1;
    internal static void ForgetContext(nint context) => lines.Remove(context);

    /// Depth of the bevel, in logical pixels.
    public static float Depth(Relief relief) => relief is Relief.Raised or Relief.Sunken ? Line * 2 : Line;

    /// Outer ring lit top-left on a raised edge; an inner pair (normal/dark faces) at inset brings the thickness up
    /// without blending at any scaled corner.
    public static void Draw(ImDrawListPtr draw, Vector2 min, Vector2 max, Relief relief)
    {
        // Corners are snapped to whole pixels so the one-line fills land on exact pixel rows and
        // do not blend.
        min = new(MathF.Round(min.X), MathF.Round(min.Y));
        max = new(MathF.Round(max.X), MathF.Round(max.Y));
        float alpha = ImGui.GetStyle().Alpha;
        uint highlight = Palette.U(Palette.BevelHi, alpha), light = Palette.U(Palette.BevelLight, alpha), shade = Palette.U(Palette.BevelShade, alpha), dark = Palette.U(Palette.BevelDark, alpha);
        Vector2 inset = new(Line);
        switch (relief)
        {
            case Relief.Raised: Ring(draw, min, max, highlight, dark); Ring(draw, min + inset, max - inset, light, shade); break;
            // Sunken swaps the faces: shade on the outer top-left and dark on the inner, with the
            // highlight on the outer bottom-right.
            case Relief.Sunken: Ring(draw, min, max, shade, highlight); Ring(draw, min + inset, max - inset, dark, light); break;
            case Relief.SoftRaised: Ring(draw, min, max, highlight, dark); break;
            case Relief.SoftSunken: Ring(draw, min, max, dark, highlight); break;
        }
    }

    static void Ring(ImDrawListPtr draw, Vector2 min, Vector2 max, uint lit, uint shaded)
    {
        // Rings narrower than two lines are skipped entirely.
        if (max.X - min.X < Line * 2 || max.Y - min.Y < Line * 2) return; // a degenerate ring would emit overlapping fills with opposite faces
        // Top and left end one line short of the far corners, so the shaded bottom and right own
        // those corner pixels without overlap.
        draw.AddRectFilled(min, new(max.X - Line, min.Y + Line), lit);
        draw.AddRectFilled(new(min.X, min.Y + Line), new(min.X + Line, max.Y - Line), lit);
        draw.AddRectFilled(new(min.X, max.Y - Line), max, shaded);
        draw.AddRectFilled(new(max.X - Line, min.Y), new(max.X, max.Y - Line), shaded);
    }

    /// A two-line etched rule, dark over light.
    public static void Etched(ImDrawListPtr draw, Vector2 from, float width)
    {
        from = new(MathF.Round(from.X), MathF.Round(from.Y));
        float alpha = ImGui.GetStyle().Alpha;
        draw.AddRectFilled(from, from + new Vector2(width, Line), Palette.U(Palette.BevelDark, alpha));
        draw.AddRectFilled(from + new Vector2(0, Line), from + new Vector2(width, Line * 2), Palette.U(Palette.BevelLight, alpha));
    }

    /// Frames the current window with a two-tone bevel, its bounds snapped inward to whole pixels.
    public static void Window(Relief relief = Relief.Raised)
    {
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        Vector2 min = ImGui.GetWindowPos(), max = min + ImGui.GetWindowSize();
        // Rounding inward keeps the frame inside the window bounds, and the clip rect keeps the
        // fills from spilling past them.
        min = new(MathF.Ceiling(min.X), MathF.Ceiling(min.Y));
        max = new(MathF.Floor(max.X), MathF.Floor(max.Y));
        draw.PushClipRect(min, max, false);
        Draw(draw, min, max, relief);
        draw.PopClipRect();
    }
}
