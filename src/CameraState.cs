using System; using System.Numerics;

namespace BrariVo;

/// <summary>Orthographic camera orbiting around the vertical Y axis; elevation is kept between
/// horizontal and straight down. Scale = world height of the view.</summary>
public sealed class CameraState
{
    /// <summary>
    /// Added to the floor depth so geometry up to this height above the target stays inside the
    /// depth range.
    /// </summary>
    const float HeightAllowance = 100f;
    /// <summary>
    /// Lower bound on the tilt sine, about half a degree, so dividing by it stays finite when the
    /// camera is horizontal.
    /// </summary>
    const float MinimumTiltSine = 0.0087265f;
    public float Azimuth = MathF.PI / 4;
    public float Elevation = MathF.PI * 7 / 36;
    public float Scale = 115f; public Vector3 Target = Vector3.Zero;
    public (Vector3 Right, Vector3 Up, Vector3 Forward) Basis() {
        // Unit vector from the target towards the eye: elevation 0 lies in the horizontal plane,
        // elevation pi/2 points straight up.
        var view = new Vector3(MathF.Cos(Elevation) * MathF.Sin(Azimuth), MathF.Sin(Elevation), MathF.Cos(Elevation) * MathF.Cos(Azimuth));
        // Horizontal right vector, always perpendicular to view, so Cross(view, right) gives a
        // unit up vector.
        var right = new Vector3(MathF.Cos(Azimuth), 0, -MathF.Sin(Azimuth));
        var up = Vector3.Cross(view, right); return (right, up, view);
    }
    // A small vertical margin keeps geometry above the target inside the depth range when the
    // viewer is close to horizontal.
    // The depth range reaches the floor no matter how shallow the viewer. Scale-based clearance
    // only covers the default tilt, and on very tall slices that left the floor past the far plane.
    // A target above the floor adds its height, so the eye also stays above the target.
    public Matrix4x4 ViewProjection(float aspect) { var s = Basis(); var tilt = MathF.Max(MathF.Sin(Elevation), MinimumTiltSine); var floor = Math.Max(HeightAllowance, (Scale * .5f * MathF.Cos(Elevation) + HeightAllowance + Math.Max(0, Target.Y)) / tilt); var distance = Math.Max(Math.Max(300, Scale * 2), floor); var eyeHeight = distance - Target.Y / tilt; return new Matrix4x4(s.Right.X, s.Up.X, s.Forward.X, 0, s.Right.Y, s.Up.Y, s.Forward.Y, 0, s.Right.Z, s.Up.Z, s.Forward.Z, 0, -Vector3.Dot(s.Right, Target), -Vector3.Dot(s.Up, Target), -Vector3.Dot(s.Forward, Target) - eyeHeight, 1) * Matrix4x4.CreateOrthographic(Scale * aspect, Scale, .1f, distance * 2 + 1000); }
    public void OrbitAround(Vector3 pivot, float azimuth, float elevation) {
        // Rotate around the anchored world point instead of the target. The target's offset from
        // the pivot is kept in camera coordinates so the pivot stays where it was on screen.
        var old = Basis(); var offset = Target - pivot;
        // Offset expressed in the old camera axes; rebuilt from the new axes below, so the pivot
        // keeps its screen position.
        var planeOffset = new Vector3(Vector3.Dot(offset, old.Right), Vector3.Dot(offset, old.Up), Vector3.Dot(offset, old.Forward));
        // Elevation is clamped to horizontal through straight down; azimuth is not wrapped.
        Azimuth = azimuth; Elevation = Math.Clamp(elevation, 0, MathF.PI / 2);
        var next = Basis(); Target = pivot + next.Right * planeOffset.X + next.Up * planeOffset.Y + next.Forward * planeOffset.Z;
    }
    /// <summary>World-space ray through a pixel of the viewport, from the near towards the far
    /// plane. Navigation and click picking use the same projection.</summary>
    public bool Ray(Vector2 pixel, Vector2 viewport, out Vector3 origin, out Vector3 direction) {
        origin = direction = default;
        // A zero-sized viewport or a singular view-projection yields no ray.
        if (viewport.X <= 0 || viewport.Y <= 0 || !Matrix4x4.Invert(ViewProjection(viewport.X / viewport.Y), out var inverse)) return false;
        // Pixel to normalised device coordinates: x runs -1 to 1 left to right, y is flipped so
        // the top row maps to 1; depth 0 is the near plane.
        var near = Vector4.Transform(new Vector4(pixel.X / viewport.X * 2 - 1, 1 - pixel.Y / viewport.Y * 2, 0, 1), inverse);
        var far = Vector4.Transform(new Vector4(pixel.X / viewport.X * 2 - 1, 1 - pixel.Y / viewport.Y * 2, 1, 1), inverse);
        origin = new Vector3(near.X, near.Y, near.Z) / near.W;
        // Divide by W before subtracting; direction is non-finite when near and far coincide,
        // which the return value reports.
        direction = Vector3.Normalize(new Vector3(far.X, far.Y, far.Z) / far.W - origin);
        return float.IsFinite(direction.X) && float.IsFinite(direction.Y) && float.IsFinite(direction.Z);
    }
    /// <summary>Intersect the ray under the pixel with the camera-facing plane through the
    /// anchor.</summary>
    public bool PointOnViewPlane(Vector2 pixel, Vector2 viewport, Vector3 anchor, out Vector3 point) {
        point = default;
        if (!Ray(pixel, viewport, out var origin, out var direction)) return false;
        // A ray parallel to the view plane has no intersection.
        var view = Basis().Forward; var denominator = Vector3.Dot(direction, view); if (MathF.Abs(denominator) < 1e-6f) return false;
        point = origin + direction * (Vector3.Dot(anchor - origin, view) / denominator); return true;
    }
    /// <summary>Centre on the bounds and choose a scale at which all eight corners fit the
    /// viewport, with a margin.</summary>
    public void FitBounds(Vector3 minimum, Vector3 maximum, float aspect) {
        // Clip coordinates are measured at scale 1, so the largest absolute NDC value across the
        // corners equals the scale needed to fit them.
        Target = (minimum + maximum) * .5f; Scale = 1;
        var viewProjection = ViewProjection(Math.Max(.1f, aspect)); float half = 0;
        // Bits 0, 1 and 2 of i choose minimum or maximum on X, Y and Z, enumerating all eight
        // corners.
        for (int i = 0; i < 8; i++) { var corner = new Vector3((i & 1) == 0 ? minimum.X : maximum.X, (i & 2) == 0 ? minimum.Y : maximum.Y, (i & 4) == 0 ? minimum.Z : maximum.Z); var clip = Vector4.Transform(new Vector4(corner, 1), viewProjection); half = Math.Max(half, Math.Max(Math.Abs(clip.X / clip.W), Math.Abs(clip.Y / clip.W))); }
        // Twenty percent margin. With a largest corner NDC value of 50, the scale becomes 60.
        Scale = Math.Clamp(half * 1.2f, 30, 100000);
    }
    public bool PointOnPlane(Vector2 pixel, Vector2 viewport, float planeY, out Vector3 point) {
        // A near-horizontal ray never meets the plane within a usable distance.
        point = default; if (!Ray(pixel, viewport, out var origin, out var direction) || MathF.Abs(direction.Y) < 1e-6f) return false;
        // Y is set exactly to planeY to drop rounding error from the intersection.
        point = origin + direction * ((planeY - origin.Y) / direction.Y); point.Y = planeY; return float.IsFinite(point.X) && float.IsFinite(point.Z);
    }
    // Slides the target in the screen plane by the distance the pointer moved, so the scene
    // follows the cursor.
    public void Pan(Vector2 from, Vector2 to, Vector2 viewport) { if (viewport.X <= 0 || viewport.Y <= 0) return; var b = Basis(); Target += (b.Right * (from.X - to.X) + b.Up * (to.Y - from.Y)) * (Scale / viewport.Y); }
    // The world point under the cursor stays fixed: on the given horizontal plane when the cursor
    // hits it, otherwise on the camera-facing plane through the target.
    public void ZoomAt(Vector2 pixel, Vector2 viewport, float wheelSteps, float planeY = 0) {
        var onPlane = PointOnPlane(pixel, viewport, planeY, out var before);
        var anchored = onPlane || PointOnViewPlane(pixel, viewport, Target, out before);
        // Each wheel step multiplies scale by 0.88. Two steps give 115 * 0.7744 ≈ 89.1.
        Scale = Math.Clamp(Scale * MathF.Pow(.88f, wheelSteps), 2, 100000);
        // The second lookup uses the same plane as the first so that before and after are
        // comparable.
        if (anchored && (onPlane ? PointOnPlane(pixel, viewport, planeY, out var after) : PointOnViewPlane(pixel, viewport, before, out after))) Target += before - after;
    }
}
