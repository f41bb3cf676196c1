/*
 * Times an activity's highlight: it clamps the duration and ancestor delay, dims ancestors by
 * generation, fades each highlight linearly, and decides whether an activity is still kept.
 */
using System.Numerics;

namespace BrariVo;

public sealed record SceneActivity(string Key, EntityIdentity Entity, VisualActivityKind Kind, Vector3 Minimum, Vector3 Maximum, Vector4 TypeColor, DateTime SourceUtc, DateTime ObservedUtc, long Count = 1, double Rate = 0, bool Aggregated = false, Vector3? Destination = null, ActivityReference? Reference = null, float DelaySeconds = 0, float Intensity = 1, bool IsGhost = false, SceneRegionShape RegionShape = SceneRegionShape.Rectangle);

/// <summary>
/// Interpolates the temporal event treatment from observation to its specified end.
/// </summary>
public static class EventVisualTiming
{
    public const float DefaultDurationSeconds = 1f, DefaultAncestorDelaySeconds = 0.08f, AncestorAttenuation = 0.18f;
    public const int MaximumAncestorDepth = 64;

    /// <summary>
    /// Non-finite input gives 1 second; other values clamp to 0.1–5, so 10 becomes 5.
    /// </summary>
    public static float Duration(float seconds) => float.IsFinite(seconds) ? Math.Clamp(seconds, .1f, 5f) : 1;

    public static float AncestorDelay(float seconds) => float.IsFinite(seconds) ? Math.Clamp(seconds, 0, .5f) : DefaultAncestorDelaySeconds;

    public static float AncestorIntensity(int depth, int totalDepth = 5)
    {
        // The per-generation step is 0.18 unless 0.9/totalDepth is smaller; with totalDepth 5,
        // depth 5 gives 0.1 and deeper levels floor at 0.
        float perGeneration = Math.Min(AncestorAttenuation, .9f / Math.Max(1, totalDepth));
        return Math.Max(0, 1 - Math.Max(0, depth) * perGeneration);
    }

    public static float Level(DateTime observed, DateTime now, float duration = DefaultDurationSeconds, float delay = 0, float intensity = 1)
    {
        double age = (now - observed).TotalSeconds - Math.Max(0, delay);
        // Before the delay ends the level is 0; after that it falls linearly from the clamped
        // intensity, so 0.25 s into a 1 s fade gives 0.75.
        return age < 0 ? 0 : Math.Clamp(intensity, 0, 1) * Math.Clamp(1 - (float)(age / Duration(duration)), 0, 1);
    }

    /// <summary>
    /// The age limit covers the fade plus a delay for each of the 64 ancestor generations.
    /// </summary>
    public static bool Retained(DateTime source, DateTime observed, DateTime now, DateTime epoch, float duration, float ancestorDelay) =>
        source >= epoch && source <= now && observed >= epoch && observed <= now && (now - observed).TotalSeconds < Duration(duration) + MaximumAncestorDepth * AncestorDelay(ancestorDelay);
}
