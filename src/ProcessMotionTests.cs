/*
 * Exercises the process-marker motion presenter through a scripted timeline of snapshots and
 * timestamps, with every check throwing on its first failure. Each step feeds a fixture snapshot
 * to SetTarget, or steps the clock with Advance, and then inspects the presenter's Display
 * snapshot and its exposed index lists. The presenter carries state from one step to the next, so
 * the checks rely on running in order. Fixture builds a four-item scene in which only the process
 * marker's X position and key vary, so every assertion can be reduced to that marker's base X.
 */
using System.Numerics;

namespace BrariVo;

/// <summary>Focused checks for retained process-marker motion and presentation snapshots.</summary>
public static class ProcessMotionTests
{
    public static void Run()
    {
        // Counts passing checks so the closing line can report how many ran; a failure throws
        // before the count is printed.
        var checks = 0;
        void Require(bool ok, string description)
        {
            if (!ok) throw new InvalidOperationException("Process motion: " + description);
            checks++;
        }

        var presenter = new ProcessMotionPresenter();
        // The initial appearance at time 0 gives later checks a known starting pose of X = -10.
        var initial = Fixture(-10, 1);
        presenter.SetTarget(initial, 0f);
        Require(!presenter.IsMoving && Base(presenter.Display.Items[2]) == Base(initial.Items[2]),
            "first appearance starts at its destination");

        var target = Fixture(10, 2);
        // Moving the marker from -10 to 10 at time 1 starts a transition that the following checks
        // sample partway through.
        presenter.SetTarget(target, 1f);
        Require(presenter.IsMoving && Base(presenter.Display.Items[2]).X == -10f,
            "a new target begins at the currently displayed marker");
        Require(presenter.Display.Lines[0].B == target.Lines[0].B &&
                presenter.Display.Lines[0].A == initial.Lines[0].A,
            "stem base snaps immediately while its process end retains the displayed pose");
        // Rebuilding the fixture gives an untouched copy to compare against, which shows the
        // target was not written to in place.
        Require(target.Instances[2].Bounds == Fixture(10, 2).Instances[2].Bounds && Base(target.Items[2]).X == 10,
            "presentation does not mutate the worker target snapshot");
        // Only instance 2 is the process; all four lines are bound to its key in the fixture, so
        // all four are exposed for animation.
        Require(presenter.InstanceIndices.SequenceEqual([2]) &&
                presenter.LineIndices.SequenceEqual([0, 1, 2, 3]),
            "animation exposes only the process instance and its bound lines");

        // At 0.175 after the start at 1, the halfway point implies a total duration of 0.35; the
        // midpoint between -10 and 10 is 0.
        presenter.Advance(1.175f);
        var mid = presenter.Display;
        Require(Math.Abs(Base(mid.Items[2]).X) < 0.0001f,
            "smooth motion reaches the geometric midpoint halfway through its duration");
        Require(mid.Instances[2].Bounds.X == mid.Items[2].Minimum.X &&
                mid.Instances[2].Shape.X == mid.Items[2].Minimum.Y,
            "drawn instance and pick bounds use the same displayed position");
        // The network, read and write lines attach to the box centre, while the stem attaches to
        // the base returned by Base.
        var midpoint = (mid.Items[2].Minimum + mid.Items[2].Maximum) / 2;
        Require(mid.Lines[0].A == Base(mid.Items[2]) && mid.Lines[1].A == midpoint &&
                mid.Lines[2].B == midpoint && mid.Lines[3].A == midpoint,
            "stem, network, read and write endpoints follow the marker with their correct offsets");
        Require(mid.Instances[0].Equals(target.Instances[0]) && mid.Instances[1].Equals(target.Instances[1]) &&
                mid.Items[3] == target.Items[3] && mid.ActivityInstances == target.ActivityInstances,
            "disk, endpoint and event geometry are not animated");
        Require(mid.Instances[2].Meta == target.Instances[2].Meta &&
                mid.Instances[2].Signal == target.Instances[2].Signal,
            "resource measurements are copied immediately without interpolation");
        // The lookup uses a record taken from the first snapshot, so it must find the displayed
        // record by identity rather than by the stale geometry.
        Require(presenter.Resolve(initial.Items[2]) == mid.Items[2],
            "cached labels resolve the displayed marker record");

        var camera = new CameraState
        {
            Azimuth = 0,
            Elevation = MathF.PI / 3,
            Scale = 40,
            Target = Vector3.Zero
        };
        var viewport = new Vector2(1600, 960);
        // Screen position of the marker's top centre at its midway pose; Pick must map it back to
        // the same key.
        var projected = Project(mid.Items[2], camera, viewport);
        Require(SceneBuilder.Pick(mid, camera, projected, viewport)?.Key == mid.Items[2].Key,
            "picking follows the moving marker midpoint");

        // Only the revision differs. Time 1.36 is 0.36 after the original start at 1, past the
        // 0.35 duration, whereas a restart at 1.25 would be only 0.11 in and still moving.
        presenter.SetTarget(target with { Revision = 3 }, 1.25f);
        presenter.Advance(1.36f);
        Require(!presenter.IsMoving && Base(presenter.Display.Items[2]).X == 10,
            "unchanged source publications do not restart movement");
        // Advance returns false once nothing is moving.
        Require(!presenter.Advance(2), "settled motion stops producing geometry updates");

        presenter.SetTarget(Fixture(-10, 4), 3f);
        presenter.Advance(3.175f);
        var current = Base(presenter.Display.Items[2]).X;
        // The marker is about halfway from 10 back to -10, so near 0; retargeting to 20 must keep
        // that pose, and half a duration later it should sit at (current + 20) / 2, about 10.
        presenter.SetTarget(Fixture(20, 5), 3.175f);
        Require(Math.Abs(Base(presenter.Display.Items[2]).X - current) < 0.0001f,
            "retargeting mid-flight preserves the current position");
        presenter.Advance(3.35f);
        Require(Math.Abs(Base(presenter.Display.Items[2]).X - (current + 20) / 2) < 0.0001f,
            "retargeting moves from the current pose toward the latest destination");

        var beforeFreeze = Base(presenter.Display.Items[2]).X;
        // Rebase at 30 takes the place of the gap since 3.35, so the next target starts from the
        // frozen pose instead of counting the elapsed time as finished motion.
        presenter.Rebase(30);
        presenter.SetTarget(Fixture(20, 6), 30f);
        Require(Math.Abs(Base(presenter.Display.Items[2]).X - beforeFreeze) < 0.0001f,
            "resuming after freeze excludes elapsed frozen time");
        presenter.Advance(30.36f);
        Require(!presenter.IsMoving && Base(presenter.Display.Items[2]).X == 20,
            "resumed motion reaches its destination");

        // Same PID, different lifetime key: the marker must snap to -15 instead of animating from
        // 20.
        var hidden = Fixture(-15, 7, "process:42:second-lifetime");
        presenter.SetTarget(hidden, 31f);
        Require(!presenter.IsMoving && Base(presenter.Display.Items[2]).X == -15,
            "PID reuse with a different lifetime does not inherit old motion");

        // Dropping item and instance 2 and every line removes the process entirely, which must
        // clear all retained motion entries.
        var withoutProcess = hidden with
        {
            Items = [hidden.Items[0], hidden.Items[1], hidden.Items[3]],
            Instances = [hidden.Instances[0], hidden.Instances[1], hidden.Instances[3]],
            Lines = [],
            LineBindings = []
        };
        presenter.SetTarget(withoutProcess, 32f);
        Require(presenter.InstanceIndices.Length == 0 && presenter.LineIndices.Length == 0 && !presenter.IsMoving,
            "hidden or removed markers leave no retained motion state");
        presenter.SetTarget(Fixture(12, 9, "process:42:second-lifetime"), 33f);
        Require(!presenter.IsMoving && Base(presenter.Display.Items[2]).X == 12,
            "a marker returning after hide starts at its latest location");

        // A group key whose member list contains the key used next, so the expanding step can
        // inherit the group's pose of -8.
        var group = Fixture(-8, 10, "process-group:app");
        group.Items[2] = group.Items[2] with
        {
            IsGroup = true,
            MemberKeys = ["process:77:a", "process:78:b"]
        };
        presenter.SetTarget(group, 34f);
        presenter.SetTarget(Fixture(8, 11, "process:77:a"), 35f);
        Require(presenter.IsMoving && Base(presenter.Display.Items[2]).X == -8,
            "expanding a group starts its lifetime marker at the group pose");
        presenter.Advance(35.36f);
        presenter.SetTarget(group, 36f);
        Require(presenter.IsMoving && Base(presenter.Display.Items[2]).X == 8,
            "collapsing a group can retain a displayed member pose");

        // 800 distinct process markers, each a copy of the fixture's process item with a unique
        // key, exceed the presenter's cap of 513 retained entries.
        var bounded = Enumerable.Range(0, 800).Select(i => initial.Items[2] with
        {
            Id = 100 + i,
            Key = $"process:bounded:{i}",
            MemberKeys = [$"process:bounded:{i}"]
        }).ToArray();
        presenter.SetTarget(initial with
        {
            Items = bounded,
            Instances = bounded.Select(_ => initial.Instances[2]).ToArray(),
            Lines = [],
            LineBindings = []
        }, 40f);
        Require(presenter.InstanceIndices.Length <= 513,
            "motion state remains capped even for an oversized input snapshot");

        Console.WriteLine($"Process motion checks: {checks} passed.");
    }

    /// <summary>
    /// Marker is a 0.65-wide box centred on x at heights 8 to 8.16; for example, x = -10 spans
    /// -10.325 to -9.675. The sign of x decides which folder the stem and binding 0 lead to.
    /// </summary>
    internal static SceneSnapshot Fixture(float x, long revision, string key = "process:42:first-lifetime")
    {
        var folderA = new SceneItem(1, "folder:a", "Folder A", "C:\\process-motion-fixture\\a", true,
            new(-24, 0, -12), new(-2, .2f, 12), false, false, false, null, null, false);
        var folderB = new SceneItem(2, "folder:b", "Folder B", "C:\\process-motion-fixture\\b", true,
            new(2, 0, -12), new(24, .2f, 12), false, false, false, null, null, false);
        var process = new SceneItem(3, key, "Process fixture", "C:\\process-motion-fixture\\app.exe", false,
            new(x - .325f, 8, -.325f), new(x + .325f, 8.16f, .325f), true, false, false, null, [key], false, 8);
        var endpoint = new SceneItem(4, "endpoint:fixture", "Endpoint fixture", "fixture", false,
            new(-.6f, 12, 10), new(.6f, 12.15f, 11.2f), false, false, false, null, null, true);
        var items = new[] { folderA, folderB, process, endpoint };
        var midpoint = (process.Minimum + process.Maximum) / 2;
        var lines = new[]
        {
            new SceneLine
            {
                A = Base(process),
                B = new((x < 0 ? (folderA.Minimum.X + folderA.Maximum.X) : (folderB.Minimum.X + folderB.Maximum.X)) / 2,
                    x < 0 ? folderA.Maximum.Y : folderB.Maximum.Y, 0),
                Color = ThemeColors.Process
            },
            new SceneLine { A = midpoint, B = (endpoint.Minimum + endpoint.Maximum) / 2, Color = ThemeColors.Network,
                Activity = new(0, 0, 1, 1) },
            new SceneLine { A = new(-13, .3f, 5), B = midpoint, Color = EventHighlightColors.For(VisualActivityKind.Read) },
            new SceneLine { A = midpoint, B = new(13, .3f, 5), Color = EventHighlightColors.For(VisualActivityKind.Write) }
        };
        // Bounds holds X/Z position and extent, and Shape starts with base height and height,
        // matching what the check on drawn and pick bounds compares.
        var instances = items.Select(i => new GpuInstance
        {
            Bounds = new(i.Minimum.X, i.Minimum.Z, i.Maximum.X - i.Minimum.X, i.Maximum.Z - i.Minimum.Z),
            Shape = new(i.Minimum.Y, i.Maximum.Y - i.Minimum.Y, -100, 0),
            Color = i.IsProcess ? ThemeColors.Process : i.IsNetwork ? ThemeColors.Network : ThemeColors.Disk,
            Meta = new(i.Id, 0, i.IsProcess ? .7f : 0, i.IsProcess ? 1 : i.IsNetwork ? 2 : 0),
            Signal = new(.7f, 0, 0, 3)
        }).ToArray();
        var bindings = new[]
        {
            new SceneLineBinding(0, key, (x < 0 ? folderA : folderB).Key),
            new SceneLineBinding(1, key, endpoint.Key),
            new SceneLineBinding(2, folderA.Key, key),
            new SceneLineBinding(3, key, folderB.Key)
        };
        return new SceneSnapshot(revision, instances, lines, items, @"C:\process-motion-fixture",
            @"C:\process-motion-fixture", 4, 0, null, null, null, null, null, null, 1, .08f, null,
            bindings);
    }

    /// <summary>
    /// Bottom centre of the item's box: centre of X and Z, minimum Y. For x = -10 this is (-10, 8,
    /// 0).
    /// </summary>
    internal static Vector3 Base(SceneItem item) => new(
        (item.Minimum.X + item.Maximum.X) / 2, item.Minimum.Y, (item.Minimum.Z + item.Maximum.Z) / 2);

    /// <summary>
    /// Takes the top centre of the box, multiplies it by the camera's view-projection for the
    /// viewport's aspect ratio, and divides by W to get normalized device coordinates.
    /// </summary>
    internal static Vector2 Project(SceneItem item, CameraState camera, Vector2 viewport)
    {
        var point = (item.Minimum + item.Maximum) / 2;
        point.Y = item.Maximum.Y;
        var clip = Vector4.Transform(new Vector4(point, 1), camera.ViewProjection(viewport.X / viewport.Y));
        // Maps normalized coordinates from -1..1 to pixels with Y flipped; for a 1600 by 960
        // viewport, NDC (0, 0) lands at (800, 480).
        return new Vector2((clip.X / clip.W + 1) * viewport.X / 2, (1 - clip.Y / clip.W) * viewport.Y / 2);
    }
}
