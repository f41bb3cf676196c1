/*
 * Checks CameraState and CameraNavigation by projecting world points with ViewProjection and
 * comparing the resulting pixels with pointer positions in a 1920x1080 viewport. Run covers
 * panning, zooming around the cursor and its clamp, FitBounds, orbiting around a pivot, Tumble and
 * SnapAngle snapping, the floor pivot returned by Pivot, and whether floor and raised points stay
 * inside clip depth 0..1. Several checks also compare ViewProjection with the matrix built by
 * Before. Each failed Check throws InvalidOperationException, so the first failure ends the run;
 * otherwise it prints how many checks passed.
 */
using System;
using System.Numerics;

namespace BrariVo;

public static class CameraTests
{
    public static void Run()
    {
        var checks = 0; var viewport = new Vector2(1920, 1080);
        // The counter is captured by the local function and grows only on success, so the final
        // line reports every check that ran.
        void Check(bool value, string detail) { if (!value) throw new InvalidOperationException("Camera test: " + detail); checks++; }
        var pointer = new Vector2(650, 450); var moved = new Vector2(810, 560);
        // Low, middle and steep elevations test panning and zooming both where the ground ray is
        // shallow and where it is nearly vertical.
        foreach (var elevationDegrees in new[] { 15f, 35f, 75f })
        {
            var camera = new CameraState { Elevation = elevationDegrees * MathF.PI / 180, Azimuth = 1.12f, Scale = 125, Target = new Vector3(6, 0, -8) };
            // grabbed is the floor point under the pointer before the pan; after Pan it must
            // project onto moved, not onto pointer.
            Check(camera.PointOnPlane(pointer, viewport, 0, out var grabbed), "screen ray intersects ground");
            camera.Pan(pointer, moved, viewport);
            var projected = Vector4.Transform(new Vector4(grabbed, 1), camera.ViewProjection(viewport.X / viewport.Y));
            // Clip to pixels: NDC x from -1..1 spans 0..1920, and y is flipped because screen rows
            // grow downward; NDC (0,0) lands at (960,540).
            var result = new Vector2((projected.X / projected.W + 1) * viewport.X / 2, (1 - projected.Y / projected.W) * viewport.Y / 2);
            Check(Vector2.Distance(result, moved) < 0.12f, "dragged world point follows mouse horizontally and vertically");
            // The anchor is taken on the plane y=2.3, the same height passed to ZoomAt, so zooming
            // is checked around a raised height rather than the floor.
            Check(camera.PointOnPlane(pointer, viewport, 2.3f, out var zoomAnchor), "zoom anchor is available on object height");
            // A step of 1 must shrink Scale (zoom in); the later step of -1 must restore Scale
            // within .001, so one step in and one out cancel.
            var scale = camera.Scale; camera.ZoomAt(pointer, viewport, 1, 2.3f);
            camera.PointOnPlane(pointer, viewport, 2.3f, out var zoomedAnchor);
            Check(camera.Scale < scale && Vector3.Distance(zoomAnchor, zoomedAnchor) < 0.02f, "zoom-in preserves the cursor's world anchor");
            camera.ZoomAt(pointer, viewport, -1, 2.3f);
            camera.PointOnPlane(pointer, viewport, 2.3f, out var reversedAnchor);
            Check(Math.Abs(camera.Scale - scale) < .001f && Vector3.Distance(zoomAnchor, reversedAnchor) < 0.02f, "zoom-out reverses around the same cursor anchor");
        }
        // Scale 2 with a step of 50 hits the clamp: Scale must stay 2 and Target must not move, so
        // a clamped zoom may not pan.
        var limited = new CameraState { Scale = 2 }; var limitedTarget = limited.Target; limited.ZoomAt(pointer, viewport, 50);
        Check(limited.Scale == 2 && Vector3.Distance(limited.Target, limitedTarget) < .001f, "zoom clamp does not shift camera");
        // A zero viewport gives no aspect ratio or pixel mapping, and PointOnPlane must report
        // false.
        Check(!limited.PointOnPlane(pointer, Vector2.Zero, 0, out _), "invalid viewport is rejected");
        // One thin box raised to about y=22 and one wide box from the floor to y=23, each fitted
        // at 16:9 and at 3:2.
        foreach (var world in new[] { (new Vector3(-82,22,-14),new Vector3(-54,22.15f,14)), (new Vector3(-82,0,-50), new Vector3(90,23,70)) })
        foreach (var aspect in new[] { 16f / 9, 1.5f }) { var camera = new CameraState(); camera.FitBounds(world.Item1, world.Item2, aspect);
          var matrix = camera.ViewProjection(aspect); var visible = true;
          // The bits of i choose min or max per axis, so i=0..7 visits all eight corners; i=5
          // (binary 101) takes max X, min Y and max Z. Every corner must lie within 85% of the
          // half-view.
          for (var i = 0; i < 8; i++) { var p = new Vector3((i & 1) == 0 ? world.Item1.X : world.Item2.X, (i & 2) == 0 ? world.Item1.Y : world.Item2.Y, (i & 4) == 0 ? world.Item1.Z : world.Item2.Z); var c = Vector4.Transform(new Vector4(p, 1), matrix); visible &= MathF.Abs(c.X / c.W) < .85f && MathF.Abs(c.Y / c.W) < .85f; }
          Check(visible, "Fit includes elevated network-only and mixed worlds at both viewport shapes"); }
        // A snapped pivot must remain fixed on screen as the camera changes angle.
        foreach (var yawDegrees in new[] { 0f, 45f, 90f })
        {
            // Target and pivot differ, so the orbit has to move Target as well as turn the view
            // for the pivot to keep its pixel.
            var anchored = new CameraState { Target = new Vector3(8, 3, -7), Scale = 140 }; var pivot = new Vector3(-10, 4, 15);
            Vector2 Project() { var m = Vector4.Transform(new Vector4(pivot, 1), anchored.ViewProjection(viewport.X / viewport.Y)); return new Vector2((m.X / m.W + 1) * viewport.X / 2, (1 - m.Y / m.W) * viewport.Y / 2); }
            var mcp = Project();
            // The loop value goes where the floor-pivot test below passes elevation, so 0 and 90
            // degrees give exact side and top views.
            anchored.OrbitAround(pivot, CameraNavigation.SnapAngle(1.3f), yawDegrees * MathF.PI / 180);
            Check(Vector2.Distance(mcp, Project()) < 0.1f, "orbit keeps captured pivot fixed, including exact side/top angles");
            // Ray must succeed, so the view-projection matrix has to stay invertible at these
            // exact angles.
            Check(anchored.Ray(pointer, viewport, out _, out _), "snapped camera matrix is invertible");
            anchored.Pan(pointer, moved, viewport);
            Check(float.IsFinite(anchored.Target.X) && float.IsFinite(anchored.Target.Z), "pan remains finite at snapped angles");
        }
        // 1.3 rad is about 74.5 degrees; the nearest multiple of 45 degrees is 90, which is pi/2.
        Check(MathF.Abs(CameraNavigation.SnapAngle(1.3f) - MathF.PI / 2) < .0001f, "Shift snapping uses 45 degree increments");
        // Press-to-release tumbling uses screen movement: the scene follows the pointer in both axes.
        var center=Vector3.Zero; var before=new CameraState{Target=center,Scale=120,Azimuth=.4f,Elevation=MathF.PI*35/180};
        // A point 20 units along the first basis vector from the centre is projected before and
        // after the tumble.
        var beforeTop=center+before.Basis().Item1*20; var beforeTopShot=ProjectPoint(before,beforeTop,viewport);
        // Tumble returns the new azimuth and elevation, which go straight into OrbitAround about
        // the origin; the drag is 120 px to the right with no snapping.
        var yaw=CameraNavigation.Tumble(before.Azimuth,before.Elevation,new Vector2(120,0),false);
        before.OrbitAround(center,yaw.Item1,yaw.Item2);
        var afterTop=ProjectPoint(before,beforeTop,viewport);
        // The point must rise by more than 5 px on screen and move left.
        Check(afterTop.Y<beforeTopShot.Y-5 && afterTop.X<beforeTopShot.X,"dragging right tumbles the scene so its right side swings away and the near side follows the pointer, as in Maya");
        var pitchDrag=new CameraState{Target=center,Scale=120,Azimuth=.4f,Elevation=MathF.PI*35/180}; var pitch=CameraNavigation.Tumble(pitchDrag.Azimuth,pitchDrag.Elevation,new Vector2(0,80),false);
        // An 80 px downward drag must raise elevation without passing pi/2.
        Check(pitch.Item2>pitchDrag.Elevation && pitch.Item2<=MathF.PI/2,"dragging down looks more from above");
        // A 10000 px upward drag must clamp elevation to exactly 0.
        Check(CameraNavigation.Tumble(pitchDrag.Azimuth,pitchDrag.Elevation,new Vector2(0,-10000),false).Item2==0,"elevation never goes below the ground plane");
        // With no movement and snapping on, 1.3 rad snaps to pi/2 and 0.5 rad (about 28.6 degrees)
        // to pi/4.
        var snapped=CameraNavigation.Tumble(1.3f,.5f,new Vector2(0,0),true); Check(Math.Abs(snapped.Item1-MathF.PI/2)<.0001f && Math.Abs(snapped.Item2-MathF.PI/4)<.0001f,"Shift snaps both angles to 45 degree steps");
        // Nothing under the pointer means no obstacle to pivot around: the pivot is the floor point under
        // it, and it stays under the pointer while the camera orbits there.
        {
            var ahead = new CameraState { Target = new Vector3(5, 2, -3), Scale = 100, Azimuth = 0.9f, Elevation = MathF.PI * 40 / 180 };
            var isoPointer = new Vector2(300, 700);
            // Null means nothing is under the pointer; the pivot must lie on y=0 within 1e-3 and
            // project back within 0.2 px of the pointer.
            var isoAnchor = CameraNavigation.Pivot(ahead, null, isoPointer, viewport);
            Check(MathF.Abs(isoAnchor.Y) < 1e-3f && Vector2.Distance(ProjectPoint(ahead, isoAnchor, viewport), isoPointer) < 0.2f, "with nothing under the pointer the pivot is the floor point under it");
            ahead.OrbitAround(isoAnchor, ahead.Azimuth + 1, ahead.Elevation);
            Check(Vector2.Distance(ProjectPoint(ahead, isoAnchor, viewport), isoPointer) < 0.2f, "orbiting around that pivot keeps it under the pointer");
            var lookingForward = new CameraState { Target = new Vector3(0, 2, 0), Scale = 100, Azimuth = 0.3f, Elevation = MathF.PI * 1 / 180 };
            // At 1 degree of elevation, a pixel above the centre has a floor ray that reaches very
            // far; the pivot must stay within 4 times Scale of Target and be finite.
            var bounded = CameraNavigation.Pivot(lookingForward, null, new Vector2(960, 300), viewport);
            Check(Vector3.Distance(bounded, lookingForward.Target) <= lookingForward.Scale * 4 + 0.01f && float.IsFinite(bounded.X), "a nearly flat view does not pivot around a floor point far beyond the view");
            {
                var aspect = viewport.X / viewport.Y;
                // The four corners, the centre and the bottom middle; 1919 and 1079 are the last
                // pixel column and row.
                var spots = new[] { new Vector2(0, 0), new Vector2(1919, 0), new Vector2(960, 540), new Vector2(0, 1079), new Vector2(1919, 1079), new Vector2(960, 1079) };
                var details = "";
                var bought = 0;
                // 7 tilts, 4 scales and 2 target heights give 56 cameras, each probed at 6 pixels
                // on 2 plane heights. Every probe must hit its plane inside clip depth 0..1, and
                // at least one must fall outside Before's range, so the checks show a difference.
                foreach (var tilt in new[] { 1f, 3f, 8f, 13f, 20f, 35f, 90f })
                foreach (var scale in new[] { 40f, 150f, 1000f, 20000f })
                foreach (var targetY in new[] { 0f, 11.5f })
                {
                    var shape = new CameraState { Elevation = tilt * MathF.PI / 180, Azimuth = 0.7f, Scale = scale, Target = new Vector3(12, targetY, -30) };
                    foreach (var spot in spots) foreach (var topY in new[] { 0f, 30f })
                    {
                        var found = shape.PointOnPlane(spot, viewport, topY, out var point);
                        if (!found || !InDepth(shape.ViewProjection(aspect), point))
                            details += $" {tilt}/{scale}/{targetY}/{spot.X},{spot.Y}/{topY}";
                        if (found && !InDepth(Before(shape, aspect), point)) bought++;
                    }
                }
                Check(details.Length == 0 && bought > 0, $"the floor and raised points under every part of the view are inside the depth range at every tilt (the old placement cut {bought}); cut (tilt/scale/target height/pixel/height):" + (details.Length > 400 ? details[..400] + " …" : details));
                var at = "";
                var vertical = 0;
                // Elevations of 0 and 0.2 degrees are the near-horizontal views in which points
                // spread farthest along the view axis.
                foreach (var elevation in new[] { 0f, .2f })
                foreach (var lift in new[] { 0f, 20f })
                {
                    var shape = new CameraState { Elevation = elevation * MathF.PI / 180, Azimuth = 0.7f, Scale = 400, Target = new Vector3(12, lift, -30) };
                    // along is the forward direction flattened onto the floor, so step puts points
                    // up to 5000 units ahead of and behind Target's ground position.
                    var forward = shape.Basis().Forward; var along = Vector3.Normalize(new Vector3(forward.X, 0, forward.Z));
                    foreach (var step in new[] { -5000f, -800f, 0, 800, 5000f })
                    foreach (var height in new[] { 0f, 30f })
                    {
                        var fed = new Vector3(shape.Target.X, height, shape.Target.Z) + along * step;
                        if (!InDepth(shape.ViewProjection(aspect), fed)) at += $" {elevation}/{lift}/{step}/{height}";
                        if (!InDepth(Before(shape, aspect), fed)) vertical++;
                    }
                }
                Check(at.Length == 0 && vertical > 0, $"seen from the side, a world 5,000 units deep stays inside the depth range (the old placement cut {vertical}); cut (tilt/target height/along/height):" + at);
                var dragged = new CameraState { Scale = 115 };
                var distance = Vector4.Transform(new Vector4(dragged.Target, 1), dragged.ViewProjection(aspect));
                // Pins the clip depth of the default Target, so changes to the default eye
                // distance or depth planes fail here.
                Check(MathF.Abs(distance.Z / distance.W - 0.1874492f) < .0002f, "the default view keeps its eye 300 units back and its depth range");
                // A tall model fitted and then zoomed in: Target stands 600 above the floor at a small
                // Scale, and it and the floor under the view's centre must both lie in clip depth 0..1.
                foreach (var tilt in new[] { 1f, 35f, 90f })
                {
                    // Target 600 above the floor at Scale 30: both Target and the floor point
                    // under the viewport centre must fall inside clip depth 0..1.
                    var raised = new CameraState { Elevation = tilt * MathF.PI / 180, Scale = 30, Target = new Vector3(4, 600, -9) };
                    Check(InDepth(raised.ViewProjection(aspect), raised.Target) && raised.PointOnPlane(viewport / 2, viewport, 0, out var under) && InDepth(raised.ViewProjection(aspect), under), $"a Target 600 above the floor at Scale 30 and tilt {tilt} stays in front of the eye with the floor still in range");
                }
                var traveller = new CameraState();
                var escapes = ""; var kept = 0;
                // Each round drags 750 px up the screen, then zooms in at the top row and out at
                // the bottom row at Target's height. After five rounds Target.Y must be below -200
                // while every probed floor point stays in depth.
                for (var round = 1; round <= 5; round++)
                {
                    traveller.Pan(new Vector2(960, 900), new Vector2(960, 150), viewport);
                    traveller.ZoomAt(new Vector2(960, 60), viewport, 5, traveller.Target.Y);
                    traveller.ZoomAt(new Vector2(960, 1020), viewport, -5, traveller.Target.Y);
                    foreach (var spot in spots)
                    {
                        if (!traveller.PointOnPlane(spot, viewport, 0, out var point) || !InDepth(traveller.ViewProjection(aspect), point))
                            escapes += $" {round}/{spot.X},{spot.Y}";
                        if (traveller.PointOnPlane(spot, viewport, 0, out point) && !InDepth(Before(traveller, aspect), point)) kept++;
                    }
                }
                Check(escapes.Length == 0 && kept > 0 && traveller.Target.Y < -200, $"after five drags Target stands {traveller.Target.Y:0} from the floor and the floor in view is still inside the depth range (the old placement cut {kept}); cut (round/pixel):" + escapes);
                var probe = new Vector2(700, 600);
                // With Target far from the floor, the pivot must still be the floor point under
                // the probe, and it must lie farther than 4 times Scale from Target.
                var anchor2 = CameraNavigation.Pivot(traveller, null, probe, viewport);
                var gap = Vector3.Distance(anchor2, traveller.Target);
                var ceiling = traveller.Scale * 4;
                Check(MathF.Abs(anchor2.Y) < 1e-2f && Vector2.Distance(ProjectPoint(traveller, anchor2, viewport), probe) < 0.2f && gap > ceiling, $"with Target off the floor the pivot is still the floor point under the pointer (pivot height {anchor2.Y:0.##}; it is {gap:0} from Target, and the old rule gave up beyond {ceiling:0})");
                // worst is the largest NDC x or y difference between ViewProjection and Before
                // over five cameras and four points; below .0002 means only depth may differ.
                var worst = 0f;
                foreach (var shape in new[] { new CameraState(), traveller, new CameraState { Elevation = .05f, Azimuth = 2.1f, Scale = 600, Target = new Vector3(40, -120, 9) }, new CameraState { Elevation = MathF.PI / 2, Scale = 30, Target = new Vector3(-3, 55, 8) }, new CameraState { Elevation = 0, Azimuth = 0.3f, Scale = 90, Target = new Vector3(1, 7, 2) } })
                foreach (var point in new[] { new Vector3(0, 0, 0), new Vector3(35, 4, -20), new Vector3(-48, 0, 49), new Vector3(10, 30, 10) })
                {
                    var now = Vector4.Transform(new Vector4(point, 1), shape.ViewProjection(aspect));
                    var earlier = Vector4.Transform(new Vector4(point, 1), Before(shape, aspect));
                    worst = MathF.Max(worst, MathF.Max(MathF.Abs(now.X / now.W - earlier.X / earlier.W), MathF.Abs(now.Y / now.W - earlier.Y / earlier.W)));
                }
                Check(worst < .0002f, $"placing the eye differently moves nothing on screen (largest shift {worst} of half the view)");
                Console.WriteLine($"PASS {checks} camera checks.");
            }
        }
    }
    /// <summary>
    /// A point is in range when it lies in front (W &gt; 0) and its normalised depth is within
    /// 0..1, the depth range System.Numerics projection matrices produce.
    /// </summary>
    private static bool InDepth(Matrix4x4 matrix, Vector3 point)
    {
        var clip = Vector4.Transform(new Vector4(point, 1f), matrix);
        return clip.W > 0 && clip.Z / clip.W >= 0 && clip.Z / clip.W <= 1;
    }
    // The previous camera placement, kept so the checks can compare against it.
    private static Matrix4x4 Before(CameraState camera, float aspect)
    {
        var basis = camera.Basis();
        // The eye stands at least 300 units back, or twice Scale: Scale 125 gives 300 and Scale
        // 1000 gives 2000. The far plane is then twice that plus 1000, so 300 gives a depth range
        // of .1..1600.
        var distance = Math.Max(300f, camera.Scale * 2f);
        return Matrix4x4.CreateLookAt(camera.Target + basis.Forward * distance, camera.Target, basis.Up)
            * Matrix4x4.CreateOrthographic(camera.Scale * aspect, camera.Scale, .1f, distance * 2 + 1000);
    }
    private static Vector2 ProjectPoint(CameraState camera, Vector3 point, Vector2 viewport)
    {
        // Uses the same clip-to-pixel mapping as the inline projections in Run.
        var clip = Vector4.Transform(new Vector4(point, 1), camera.ViewProjection(viewport.X / viewport.Y));
        return new Vector2((clip.X / clip.W + 1) * viewport.X / 2, (1 - clip.Y / clip.W) * viewport.Y / 2);
    }
}
