using System;

namespace BrariVo;

public sealed class GraphSettings
{
    /// <summary>
    /// These are the drag presets. Typed values can lie anywhere in MinSpan..MaxSpan.
    /// </summary>
    public static readonly int[] Spans = [60, 300, 900, 3600];
    public static readonly int[] Smoothings = [0, 5, 15, 30];
    public const int MinSpan = 10, MaxSpan = 3600, MaxSmoothing = 120;

    public GraphStyle Style { get; set; }
    public int SpanSeconds { get; set; } = 300;
    public int SmoothSeconds { get; set; }
    public bool FillWidth { get; set; } = true;
    public bool LevelTint { get; set; } = true;

    public GraphSettings Copy() => (GraphSettings)MemberwiseClone();

    /// Keeps every value representable from any edit path: the arena drag can
    /// only emit these spans, but the panel's numeric inputs take anything.
    public GraphSettings Normalize()
    {
        // The span is 10 to 3600 seconds, so 5 becomes 10 and 7200 becomes 3600.
        SpanSeconds = Math.Clamp(SpanSeconds, MinSpan, MaxSpan);
        SmoothSeconds = Math.Clamp(SmoothSeconds, 0, MaxSmoothing);
        // An unknown style number from storage falls back to bars.
        if (!Enum.IsDefined(Style)) Style = GraphStyle.Bars;
        return this;
    }
}
