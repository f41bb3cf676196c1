/*
 * Runs a self-checking suite that builds small scene items with circular or rectangular region
 * shapes, then verifies picking, activity highlight projection, file I/O flow projection, GPU
 * record sizes and shader compilation. Every check either increments a counter or throws at once
 * with its detail, and the count is printed only when all pass. Pick turns a world point into a
 * screen pixel so each test can aim at a world position. The Snapshot, Instance and Entry helpers
 * build a scene snapshot, GPU instance or disk entry from each SceneItem. One activity projector
 * is reused, so its later Encode and Project calls follow the first projection.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Reflection;

namespace BrariVo;

public static class SceneRegionShapeTests
{
    public static void Run()
    {
        // Counts passed checks for the final summary line.
        var checks = 0;
        // A fixed UTC instant keeps timing deterministic; end, ten seconds later, is the activity
        // and observation time used throughout.
        var time = new DateTime(2026, 10, 8, 12, 0, 0, DateTimeKind.Utc);
        var end = time.AddSeconds(10);
        // The root circle spans -12..12 on X and Z, a radius of 12, with its top surface at .2.
        var folder = new SceneItem(
            1, "folder", "Folder", @"C:\RegionShapes", true,
            new Vector3(-12, 0, -12), new Vector3(12, .2f, 12),
            false, false, false, null, null, false, 0, null, null, 1, null, 0, false, null,
            SceneRegionShape.Circle);
        // The nested circle has radius 5 and spans .3 to .5 in height, so its top sits above the
        // folder's top at .2.
        var file = new SceneItem(
            2, "file", "File", @"C:\RegionShapes\file.bin", false,
            new Vector3(-5, .3f, -5), new Vector3(5, .5f, 5),
            false, false, false, null, null, false, 0, null, null, 1, null, 0, false, null,
            SceneRegionShape.Circle);
        // Same bounds as file, differing only in shape, so corner checks isolate the effect of the
        // shape.
        var rectangle = new SceneItem(
            3, "rectangle", "Rectangle", @"C:\RegionShapes\rectangle.bin", false,
            new Vector3(-5, .3f, -5), new Vector3(5, .5f, 5),
            false, false, false, null, null, false, 0, null, null, 1, null, 0, false, null,
            SceneRegionShape.Rectangle);
        var camera = new CameraState
        {
            Azimuth = 0, Elevation = (float)(Math.PI / 2), Scale = 40
        };
        // The 800x600 viewport gives Pick an aspect ratio of 4/3.
        var viewport = new Vector2(800, 600);

        // Throws on the first failure, so later checks never run after a broken one.
        void Check(bool value, string detail)
        {
            if (!value)
            {
                throw new InvalidOperationException($"Scene region shape: {detail}");
            }

            checks++;
        }

        // Transforms the point to clip space, divides by W to get normalized coordinates in -1..1,
        // then maps them to pixels with Y flipped; for example normalized (0,0) becomes (400,300)
        // and (1,1) becomes (800,0).
        SceneItem? Pick(SceneSnapshot value, CameraState camera, Vector3 world)
        {
            var clip = Vector4.Transform(
                new Vector4(world, 1), camera.ViewProjection(viewport.X / viewport.Y));
            return SceneBuilder.Pick(value, camera, new Vector2(
                (clip.X / clip.W + 1) * viewport.X / 2,
                (1 - clip.Y / clip.W) * viewport.Y / 2), viewport);
        }

        var geometry = Snapshot(folder, file);
        Check(rectangle.RegionShape == SceneRegionShape.Rectangle &&
              !file.IsNetwork && !file.IsProcess,
            "rectangles remain the default and circular files keep filesystem semantics");
        // The centre lies inside both circles, and the file wins because its top (.5) is higher
        // than the folder's (.2).
        Check(Pick(geometry, camera, new Vector3(0, file.Maximum.Y, 0))?.Key == file.Key,
            "nested circular picking chooses the nearer file surface");
        // A point 4.8 from the centre is still inside the radius of 5.
        Check(Pick(geometry, camera, new Vector3(4.8f, file.Maximum.Y, 0))?.Key == file.Key,
            "the interior near a circular edge remains selectable");
        // (4.5, 4.5) lies about 6.36 from the centre: outside the file's radius of 5 but inside
        // the folder's radius of 12, so the pick falls through to the folder.
        Check(Pick(geometry, camera, new Vector3(4.5f, file.Maximum.Y, 4.5f))?.Key == folder.Key,
            "transparent corners of a circular child expose its parent rather than capturing selection");
        // With the folder absent, the same corner point must hit nothing instead of the square
        // bounds.
        Check(Pick(Snapshot(file), camera, new Vector3(4.5f, file.Maximum.Y, 4.5f)) == null,
            "empty circle corners do not pick the circle's bounding box");
        // Both coordinates are within ±5, so the rectangle's corner still counts as a hit.
        Check(Pick(Snapshot(rectangle), camera, new Vector3(4.5f, rectangle.Maximum.Y, 4.5f))?.Key == rectangle.Key,
            "rectangular files retain their original corner picking");
        // (10, 10) lies about 14.14 from the centre, beyond the folder's radius of 12.
        Check(Pick(geometry, camera, new Vector3(10, folder.Maximum.Y, 10)) == null,
            "transparent corners outside the root circle remain empty");
        // Two azimuths at a lower elevation give oblique views; the centre must still hit and the
        // corner at distance 6.36 must still miss.
        foreach (var orbit in new[] { .35f, 1.4f })
        {
            var orbited = new CameraState
            {
                Azimuth = orbit,
                Elevation = .45f,
                Scale = 50
            };
            Check(Pick(Snapshot(file), orbited, new Vector3(0, file.Maximum.Y, 0))?.Key == file.Key &&
                  Pick(Snapshot(file), orbited, new Vector3(4.5f, file.Maximum.Y, 4.5f)) == null,
                "orbiting preserves horizontal-circle picking instead of using a camera-facing disc");
        }
        // With elevation 0 and the target on the file's top plane, the ray through the viewport
        // centre runs along that plane.
        var topDown = new CameraState
        {
            Azimuth = 0,
            Elevation = 0,
            Scale = 40,
            Target = new Vector3(0, file.Maximum.Y, 0)
        };
        Check(SceneBuilder.Pick(Snapshot(file), topDown, viewport / 2, viewport) == null,
            "a ray parallel to the circular surface cannot produce a false hit");
        // Made from rectangle, so only IsProcess changes, which sets Meta.W to 1 in Instance.
        var process = rectangle with { Key = "process", IsProcess = true };
        Check(Pick(Snapshot(process), camera, new Vector3(4.5f, process.Maximum.Y, 4.5f))?.Key == process.Key,
            "process boxes retain their original solid picking");
        // A 4x4 box lifted to 2..6; (1.9, 1.9) is about 2.69 from the centre, outside the radius
        // of 2 but inside the box.
        var network = rectangle with
        {
            Key = "network", IsNetwork = true,
            Minimum = new Vector3(-2, 2, -2), Maximum = new Vector3(2, 6, 2)
        };
        Check(Pick(Snapshot(network), camera, new Vector3(0, 4, 0))?.Key == network.Key &&
              Pick(Snapshot(network), camera, new Vector3(1.9f, 4, 1.9f)) == null,
            "network indicators retain their existing circular picking");

        // Disk entries mirror the folder and file so the projector can resolve the file's
        // ancestor.
        var diskEntries = new[] { Entry(folder), Entry(file) };
        var snapshot = new DiskSnapshot(
            1, @"C:\RegionShapes", @"C:\RegionShapes", diskEntries,
            Array.Empty<WorldActivity>(),
            new DiskStatus("Live", @"C:\RegionShapes", 2, 1, 100, 0, 0, false, null, 0, false));
        // Path lookup is case-insensitive, matching Windows path semantics.
        var byPath = new[] { folder, file }.ToDictionary(
            item => item.Path, StringComparer.OrdinalIgnoreCase);
        var activity = new WorldActivity(
            1, ActivityKind.Modified, file.Path, null, end, end);
        var activityProjector = new ActivitySceneProjector();
        // Projects one Modified activity on the file; the check expects two observations, the file
        // and its folder ancestor.
        var projected = activityProjector.Project(geometry, snapshot with { Activities = new[] { activity } }, byPath, end, time);
        Check(projected.ActivityObservations?.Length == 2 &&
              projected.ActivityObservations.All(a => a.RegionShape == SceneRegionShape.Circle),
            "file and delayed ancestor highlights inherit their own circular region shapes");
        // Signal.Z of 1 is the circle-clipping flag checked for every static highlight.
        Check(projected.ActivityInstances?.Length == 2 &&
              projected.ActivityInstances.All(a => a.Signal.Z == 1 &&
                                                  a.Destination == Vector4.Zero),
            "GPU circle clipping is encoded for static file and ancestor highlights");
        // A 2x2 sliver only .004 thick, sitting just .0024 above the folder's top at .2.
        var shallowFile = file with
        {
            Minimum = new Vector3(-1, .2024f, -1),
            Maximum = new Vector3(1, .2064f, 1)
        };
        // A fresh projector so no highlight state carries over from the first projection.
        var layeredProjector = new ActivitySceneProjector();
        var layeredGeometry = Snapshot(folder, shallowFile);
        var layeredSnapshot = snapshot with { Activities = new[] { activity } };
        var layered = layeredProjector.Project(layeredGeometry, layeredSnapshot,
            new Dictionary<string, SceneItem>()
            {
                [folder.Path] = folder,
                [file.Path] = shallowFile
            }, end, time);
        // Highlights are told apart by their width in Bounds.Z: 24 for the folder and 2 for the
        // sliver.
        var parentHighlight = layered.ActivityInstances!.Single(a =>
            a.Bounds.Z == folder.Maximum.X - folder.Minimum.X);
        var childHighlight = layered.ActivityInstances!.Single(a =>
            a.Bounds.Z == shallowFile.Maximum.X - shallowFile.Minimum.X);
        // Shape.X is the lifted height, so the parent's lift must stay under .0024 to remain below
        // the child's base.
        Check(parentHighlight.Shape.X > folder.Maximum.Y &&
              parentHighlight.Shape.X < shallowFile.Minimum.Y &&
              childHighlight.Shape.X > shallowFile.Maximum.Y &&
              parentHighlight.Signal.Z == 1 && childHighlight.Signal.Z == 1,
            "lifted highlights avoid coplanar ties but stay below shallow nested children with circular clipping");
        Check(childHighlight.Shape.X - shallowFile.Maximum.Y <
              parentHighlight.Shape.X - folder.Maximum.Y,
            "thinner regions receive a smaller highlight lift instead of a fixed world or depth offset");
        // Switches only the file's shape, then re-encodes on the shared projector a quarter second
        // later with no new activities.
        var changedFile = file with { RegionShape = SceneRegionShape.Rectangle };
        var changed = activityProjector.Encode(
            Snapshot(folder, changedFile) with { EventVisualUtc = end.AddSeconds(.25) },
            Array.Empty<SceneActivity>(), time);
        // ObservedUtc staying at end shows the retained highlight kept its original timing;
        // exactly one instance, the file's, loses circle clipping.
        var rectangular = changed.ActivityObservations!.Single(a => a.Entity.Value == file.Key);
        Check(rectangular is { RegionShape: SceneRegionShape.Rectangle } &&
              rectangular.ObservedUtc == end &&
              changed.ActivityInstances!.Count(a => a.Signal.Z == 0) == 1,
            "retained live highlights follow a changed shape without restarting their event timing");
        // Revision 2 drops the file from the entries and the scene and reports it Deleted under a
        // new Id.
        var afterDelete = activityProjector.Project(Snapshot(folder), snapshot with
        {
            Revision = 2,
            Entries = new[] { Entry(folder) },
            Activities = new[] { activity with { Id = 2, Kind = ActivityKind.Deleted } }
        }, new Dictionary<string, SceneItem>()
        {
            [folder.Path] = folder
        }, end, time);
        Check(afterDelete.ActivityObservations!.Single(a => a.IsGhost).RegionShape ==
              SceneRegionShape.Circle,
            "deletion ghosts preserve the last known circular geometry");
        // Named values only label the positional FileIoFlow arguments for a single flow with one
        // read and one write.
        const string projectedKind = "flow";
        var projectedProcess = "process";
        var projectedPid = 100;
        const string projectedName = "worker";
        var projectedPath = file.Path;
        const long projectedStart = 100;
        const long projectedEnd = 200;
        const double projectedStart100Ns = 100;
        const double projectedEnd100Ns = 200;
        const bool projectedIsObserved = true;
        const long projectedReadEvents = 1;
        const long projectedWriteEvents = 1;
        const long projectedReadBytes = 0;
        const long projectedWriteBytes = 0;
        const long projectedTransferEvents = 0;
        const long projectedTransferBytes = 0;
        const long projectedUnknownEvents = 0;
        const long projectedTotalEvents = 2;
        const long projectedErrorEvents = 0;
        const long projectedLastSize = 0;
        DateTime projectedLastActivity = end;
        DateTime projectedObservationStart = end;
        DateTime projectedObservationUpdated = end;
        var projectedQuality = "Observed";
        const long projectedLostEvents = 0;
        DateTime? projectedObservedResolved = end;
        DateTime? projectedLifetimeResolved = end;
        var file_io = new FileIoFlow(projectedKind, projectedProcess, projectedPid, projectedName,
            projectedPath, projectedStart, projectedEnd, projectedStart100Ns, projectedEnd100Ns, projectedIsObserved,
            projectedReadEvents, projectedWriteEvents, projectedReadBytes, projectedWriteBytes,
            projectedTransferEvents, projectedTransferBytes, projectedUnknownEvents,
            projectedTotalEvents, projectedErrorEvents, projectedLastSize, projectedLastActivity, projectedObservationStart,
            projectedObservationUpdated, projectedQuality, projectedLostEvents,
            null, projectedObservedResolved, projectedLifetimeResolved);
        var io = new FileIoSnapshot(1, @"C:\RegionShapes", true, "Live", null, 0,
            new[] { file_io }, Array.Empty<WorldActivity>(), end);
        var flow = FileIoSceneProjector.Project(geometry, io, new Dictionary<string, SceneItem>(),
            end, time, null, new());
        // Four observations fit a read and a write each on the file and on its folder.
        Check(flow.ActivityObservations?.Length == 4 &&
              flow.ActivityObservations.All(a => a.RegionShape == SceneRegionShape.Circle) &&
              flow.ActivityInstances!.All(a => a.Signal.Z == 1),
            "attributed reads and writes use circular clipping on the file and its ancestors");
        Check(flow.ActivityObservations!.Select(a => a.Kind).ToHashSet().SetEquals(
                new[] { VisualActivityKind.Read, VisualActivityKind.Write }),
            "shape encoding preserves separate operation colors and meanings");
        // Marshal.SizeOf measures the unmanaged layout, which must stay 80 bytes for both GPU
        // records.
        Check(Marshal.SizeOf<GpuInstance>() == 80 &&
              Marshal.SizeOf<GpuActivity>() == 80,
            "shape support does not change the pinned GPU buffer record sizes");
        // GetRawConstantValue reads the private const shader text without invoking the renderer.
        var shaders = (string)typeof(GpuRenderer)
            .GetField("ShaderSource", BindingFlags.Static | BindingFlags.NonPublic)!
            .GetRawConstantValue()!;
        // Each entry point is compiled with the shader model 5 profile matching its stage.
        foreach (var entry in new[]
        {
            ("BoxVS", "vs_5_0"), ("BoxPS", "ps_5_0"),
            ("OverlayVS", "vs_5_0"), ("OverlayPS", "ps_5_0")
        })
        {
            Check(GpuRenderer.Compile(shaders, entry.Item1, entry.Item2).Length > 0,
                $"{entry.Item1} compiles with horizontal circular geometry and highlight clipping");
        }

        Console.WriteLine($"PASS {checks} scene region shape checks.");
    }

    /// <summary>
    /// Builds a revision-1 snapshot with one GPU instance per item, no lines, and an item count of
    /// items.Length.
    /// </summary>
    internal static SceneSnapshot Snapshot(params SceneItem[] items) => new(
        1, items.Select(Instance).ToArray(), Array.Empty<SceneLine>(), items,
        @"C:\RegionShapes", @"C:\RegionShapes", items.Length, 0);

    /// <summary>
    /// Packs X/Z origin and size into Bounds and base height plus thickness into Shape; the file
    /// gives Bounds (-5,-5,10,10) and Shape (.3,.2,-100,0). Meta.W codes network 2, process 1,
    /// circle 3 and otherwise 0, with network tested first.
    /// </summary>
    internal static GpuInstance Instance(SceneItem item) => new()
    {
        Bounds = new Vector4(item.Minimum.X, item.Minimum.Z,
            item.Maximum.X - item.Minimum.X, item.Maximum.Z - item.Minimum.Z),
        Shape = new Vector4(item.Minimum.Y, item.Maximum.Y - item.Minimum.Y, -100, 0),
        Color = ThemeColors.File,
        Meta = new Vector4(item.Id, 0, 0,
            item.IsNetwork ? 2 : item.IsProcess ? 1 :
            item.RegionShape == SceneRegionShape.Circle ? 3 : 0)
    };
    /// <summary>
    /// Directories get a size of 0 and files 100, with the parent derived from the path.
    /// </summary>
    internal static DiskEntry Entry(SceneItem item) => new(
        item.Id, item.Path, Paths.Parent(item.Path), item.Label, item.IsDirectory,
        item.IsDirectory ? 0 : 100, null, 1, 100, null);
}
