using System.Numerics;

namespace BrariVo;

/// <summary>The geometry behind the map's own camera, on its own so it can be tested: the point a
/// drag orbits and how a tumble turns the view.</summary>
internal static class CameraNavigation
{
    /// <summary>Radians of azimuth one dragged pixel turns the map, and of elevation per pixel — the
    /// two should feel the same at the default zoom.</summary>
    public const float AzimuthPerPixel = 0.007f;
    public const float ElevationPerPixel = 0.005f;

    /// <summary>The point a right-drag orbits: the geometry under the cursor if that is geometry,
    /// otherwise the start's own height above the ground, then the ground, then the map's centre.</summary>
    public static Vector3 Pivot(CameraState camera, SceneItem? item, Vector2 pixel, Vector2 viewport)
    {
        // Network items and items with an indicator centre pivot on the view plane through their
        // box centre rather than the box surface.
        if (item is { IsNetwork: true } or { IndicatorCenter: not null }
            && camera.PointOnViewPlane(pixel, viewport, (item.Minimum + item.Maximum) / 2, out Vector3 onGeometry))
            return onGeometry;
        // Slab test: each axis narrows the ray's entry and exit times through the item's box.
        if (item != null && camera.Ray(pixel, viewport, out Vector3 origin, out Vector3 direction))
        {
            (float Near, float Far) hit = (0, float.PositiveInfinity);
            for (int axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
                float d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
                float low = axis == 0 ? item.Minimum.X : axis == 1 ? item.Minimum.Y : item.Minimum.Z;
                float high = axis == 0 ? item.Maximum.X : axis == 1 ? item.Maximum.Y : item.Maximum.Z;
                // A ray parallel to this axis either lies inside the slab or misses; (1, 0) marks
                // the miss because Far is then below Near.
                if (MathF.Abs(d) < 1e-7f)
                {
                    if (o < low || o > high) hit = (1, 0);
                    continue;
                }
                float nearTime = (low - o) / d, farTime = (high - o) / d;
                hit = (Math.Max(hit.Near, Math.Min(nearTime, farTime)),
                    Math.Min(hit.Far, Math.Max(nearTime, farTime)));
            }
            // Near stays at 0 when the origin is inside the box, so the pivot is then the ray
            // origin.
            if (hit.Far >= hit.Near) return origin + direction * hit.Near;
            // A ray through the space above the block still grabs that height.
            if (camera.PointOnViewPlane(pixel, viewport, (item.Minimum + item.Maximum) / 2, out Vector3 over))
                return over;
        }
        // Ground hits farther than four scales from the point under the screen centre are ignored,
        // which keeps a shallow ray from pivoting near the horizon.
        float reach = camera.Scale * 4;
        Vector3 below = camera.PointOnPlane(viewport / 2, viewport, 0, out Vector3 centre) ? centre : camera.Target;
        if (camera.PointOnPlane(pixel, viewport, 0, out Vector3 ground)
            && Vector3.Distance(ground, below) <= reach)
            return ground;
        return camera.PointOnViewPlane(pixel, viewport, camera.Target, out Vector3 level)
            ? level : camera.Target;
    }

    /// <summary>The nearest eighth of a turn, used while Shift holds a tumble square.</summary>
    public static float SnapAngle(float radians)
        => MathF.Round(radians / (MathF.PI / 4)) * (MathF.PI / 4);

    /// <summary>Where a drag lands the azimuth and the elevation: azimuth is free so the map always
    /// turns and can always turn back, elevation stops at looking straight down; while held the two
    /// snap to eighths of a turn, so a tumble can square the map into plan view but never into an
    /// orientation a bare drag cannot leave.</summary>
    public static (float Azimuth, float Elevation) Tumble(float azimuth, float elevation, Vector2 delta,
        bool snap)
    {
        float nextAzimuth = azimuth - delta.X * AzimuthPerPixel;
        // Elevation is clamped to 0..π/2, from level to looking straight down.
        float nextElevation = Math.Clamp(elevation + delta.Y * ElevationPerPixel, 0,
            MathF.PI / 2);
        if (snap)
        {
            nextAzimuth = SnapAngle(nextAzimuth);
            // Clamping again after snapping keeps a rounded eighth from stepping past the clamped
            // range.
            nextElevation = Math.Clamp(SnapAngle(nextElevation), 0, MathF.PI / 2);
        }
        return (nextAzimuth, nextElevation);
    }
}
