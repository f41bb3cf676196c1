/*
 * Describes a floating-point rectangle in window client coordinates and the geometry the ImGui
 * canvas needs from it. A rectangle counts as visible only when every field is finite and both
 * sides are at least one unit. Hit tests, intersection and clamping all treat an invisible
 * rectangle as empty and return the default zero rectangle.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

/// <summary>
/// Window-client geometry for the ImGui canvas.
/// </summary>
public readonly record struct CanvasRect(float X, float Y, float Width, float Height)
{
    public Vector2 Position => new(X, Y);
    public Vector2 Size => new(Width, Height);
    /// <summary>
    /// Height is floored at 1 so that a collapsed rectangle gives a finite ratio rather than a
    /// division by zero.
    /// </summary>
    public float Aspect => Width / Math.Max(1f, Height);
    public bool IsVisible =>
        float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Width) && float.IsFinite(Height) &&
        Width >= 1 && Height >= 1;
    public bool Contains(Vector2 point) =>
        IsVisible && point.X >= X && point.Y >= Y && point.X < X + Width && point.Y < Y + Height;
    public Vector2 ToLocal(Vector2 point) => point - Position;
    public Vector2 ToClient(Vector2 point) => point + Position;
    public CanvasRect Intersect(CanvasRect other)
    {
        // For example, (0,0,10,10) with (5,5,10,10) gives (5,5,5,5); rectangles that do not
        // overlap give a zero width or height, which is not visible.
        if (!IsVisible || !other.IsVisible) return new();
        var left = Math.Max(X, other.X); var top = Math.Max(Y, other.Y);
        return new(left, top, Math.Max(0, Math.Min(X + Width, other.X + other.Width) - left),
            Math.Max(0, Math.Min(Y + Height, other.Y + other.Height) - top));
    }
    /// <summary>Clamps the rect to a viewport of the given size anchored at the
    /// origin. Floats stay floats: fractional client areas are kept.</summary>
    public CanvasRect ClampTo(float width, float height)
    {
        if (!IsVisible || !float.IsFinite(width) || !float.IsFinite(height)) return new();
        var left = Math.Clamp(X, 0, Math.Max(0, width));
        var top = Math.Clamp(Y, 0, Math.Max(0, height));
        // For example, (-10,5,50,20) clamped to 30x40 gives left 0, top 5, right 30 and bottom 25,
        // so the result is (0,5,30,20).
        var right = Math.Clamp(X + Width, left, Math.Max(left, width));
        var bottom = Math.Clamp(Y + Height, top, Math.Max(top, height));
        return new(left, top, right - left, bottom - top);
    }
}
