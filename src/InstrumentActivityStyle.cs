/*
 * Turns scene activity observations into GPU records. Each entity, kind, bounds and shape group
 * yields one peak record, and at most 2048 records are produced. Bounds lie on the X–Z plane, and
 * times are given in seconds from epoch.
 */
using System.Numerics;

namespace BrariVo;

internal sealed class InstrumentActivityStyle : IActivityVisualStyle
{
    public GpuActivity[] Encode(IReadOnlyList<SceneActivity> observations, DateTime epoch, float duration = 1f, DateTime? now = null) => observations
        .GroupBy(a => (a.Entity, a.Kind, a.Minimum, a.Maximum, a.RegionShape))
        .Select(g => ActivitySceneProjector.Peak(g, now ?? epoch, duration))
        .Take(2048)
        .Select(a => new GpuActivity
        {
            Bounds = new(a.Minimum.X, a.Minimum.Z, a.Maximum.X - a.Minimum.X, a.Maximum.Z - a.Minimum.Z),
            Shape = new(a.Maximum.Y + Math.Min(.001f, Math.Max(0, a.Maximum.Y - a.Minimum.Y) * .02f), (float)(a.ObservedUtc - epoch).TotalSeconds + a.DelaySeconds, (float)a.Kind, EventVisualTiming.Duration(duration)),
            Color = a.TypeColor,
            Signal = new(Math.Clamp(a.Intensity, 0, 1), a.Aggregated ? 1 : 0, a.RegionShape == SceneRegionShape.Circle ? 1 : 0, 0),
            Destination = Vector4.Zero
        }).ToArray();
}
