using System.Numerics;

namespace BrariVo;

/// <summary>
/// The one palette every surface draws from, wherever it draws or hands its colour to something that
/// does: the bars behind a name, a measurement's glow and trail, a chart's fill and line, a tag, a
/// context menu's marks. Each kind has exactly one colour, so a name's bar, a link's glow and a
/// device's icons agree when set side by side, rather than each drawing from a palette of its own.
/// </summary>
public static class ThemeColors
{
    // The kind colours. Each hue is lifted against black just far enough that the stripe and bar beside a
    // name, the dot at a location end, and a glow keep their identity where a measurement's colour is
    // weakest.
    public static readonly Vector4 Disk = new(0.38f, 0.56f, 0.70f, 1);
    public static readonly Vector4 File = new(0.45f, 0.49f, 0.51f, 1);
    public static readonly Vector4 Process = new(0.78f, 0.67f, 0.43f, 1);
    public static readonly Vector4 Network = new(0.36f, 0.66f, 0.60f, 1);
    public static readonly Vector4 Unknown = new(0.29f, 0.32f, 0.34f, 1);

    public static readonly Vector4 Text = new(0.78f, 0.83f, 0.84f, 1);
    public static readonly Vector4 Muted = new(0.43f, 0.48f, 0.50f, 1);

    /// <summary>
    /// Replaces alpha rather than multiplying it.
    /// </summary>
    public static Vector4 Alpha(Vector4 color, float alpha) => new(color.X, color.Y, color.Z, alpha);

    /// <summary>
    /// Scales only the colour channels and keeps alpha, so a dimmed colour stays just as opaque.
    /// </summary>
    public static Vector4 Intensity(Vector4 color, float strength) =>
        new(color.X * strength, color.Y * strength, color.Z * strength, color.W);
}
