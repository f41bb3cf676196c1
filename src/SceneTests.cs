/*
 * Runs scene-building self-checks against synthetic models, a default camera and a 1920x1080
 * viewport. Checks cover instance counts and tile geometry, projection agreeing with picking,
 * process linking and show-all filtering, summarizing a million-record model, area metric changing
 * layout, and markers for unscanned branches. Every check goes through Require, which stops at the
 * first failure, and ProcessSceneTests runs only after all pass.
 */
using System.Numerics;

namespace BrariVo;

public static class SceneTests
{
    public static void Run()
    {
        int checks = 0;
        var snap = BenchmarkRunner.CreateModel(10_000);
        var builder = new SceneBuilder();
        var camera = new CameraState();
        var now = DateTime.UtcNow;
        var process = new ProcessSnapshot(0, [], [], "Test");
        var scene = builder.Build(snap, process, AreaMetric.Bytes, false, camera, 1920, 1080, 0, now);
        Require(scene.Instances.Length > 100 && scene.Instances.Length <= 100_000, "visible hierarchy is bounded and populated", ref checks);
        Require(scene.Instances.All(i => float.IsFinite(i.Bounds.X) && i.Bounds.Z >= -50.1f && i.Bounds.W > 0 && i.Bounds.W <= 100.1f), "valid positive tile geometry", ref checks);

        var target = scene.Items.First(i => !i.IsDirectory && !i.IsGroup);
        // Projects the centre of the item's top face to clip space, using the 16:9 aspect that
        // matches the 1920x1080 viewport passed to Pick.
        var clip = Vector4.Transform(new Vector4(new Vector3((target.Minimum.X + target.Maximum.X) / 2, target.Maximum.Y, (target.Minimum.Z + target.Maximum.Z) / 2), 1), camera.ViewProjection(16f / 9f));
        // Dividing by W gives normalized coordinates in -1..1, which are mapped to pixels with Y
        // flipped, so normalized (0,0) becomes pixel (960,540).
        var screen = new Vector2((clip.X / clip.W + 1) * 960, (1 - clip.Y / clip.W) * 540);
        var picked = SceneBuilder.Pick(scene, camera, screen, new Vector2(1920, 1080));
        Require(picked?.Id == target.Id, "camera projection and depth picking agree", ref checks);

        // The executable path is the first file entry in the model, so this process can match a
        // scanned region.
        var executable = new ProcessEntity("process:a", 123, 0, "linked", snap.Entries.First(e => !e.IsDirectory).Path, now, null, 0, 1024, now, false, true, true);
        // The copy keeps every other field but points outside the scanned tree, so it has nothing
        // to link to.
        var unrelated = executable with { Key="process:b", Pid=124, ExecutablePath=@"C:\Elsewhere\app.exe" };
        var withProcess = new ProcessSnapshot(1, [executable, unrelated], [], "Test");
        // With show-all off and the first process's key passed, the scene is expected to keep one
        // process and one connecting line.
        var linked = builder.Build(snap, withProcess, AreaMetric.Bytes, false, camera, 1920, 1080, 0, now, executable.Key);
        Require(linked.Items.Count(i => i.IsProcess) == 1 && linked.Lines.Length == 1, "linked process connects to executable region", ref checks);
        var showAll = builder.Build(snap, withProcess, AreaMetric.Bytes, true, camera, 1920, 1080, 0, now);
        Require(showAll.Items.Count(i => i.IsProcess) == 2, "show-all retains outside processes", ref checks);

        var huge = BenchmarkRunner.CreateModel(1_000_000);
        // Status still reports all one million files even though fewer than 100,000 entries
        // remain.
        Require(huge.Entries.Length < 100_000 && huge.Status.Files == 1_000_000, "million-record data is summarized before visualization", ref checks);
        Require(builder.Build(huge, process, AreaMetric.Bytes, false, camera, 1920, 1080, 0, now).Instances.Length <= 100_000, "large scene respects visible instance cap", ref checks);
        Require(!builder.Build(snap, process, AreaMetric.Files, false, camera, 1920, 1080, 0, now)
            .Instances.Select(i=>i.Bounds).SequenceEqual(scene.Instances.Select(i=>i.Bounds)),
            "area metric changes geometry", ref checks);
        // Both entries report zero sizes, and only the branch passes the extra trailing argument
        // that the check below expects to appear as IsUnscanned.
        var unscanned = new DiskSnapshot(1, @"C:\UnknownWorld", @"C:\UnknownWorld",
            [
                new(1, @"C:\UnknownWorld", "", "Unknown world", true, 0, null, 0, 0, null),
                new(2, @"C:\UnknownWorld\branch", @"C:\UnknownWorld", "branch", true, 0, null, 0, 0, null, true)
            ], [],
            new DiskStatus("Live", @"C:\UnknownWorld", 2, 0, 0, 0, 0, true));
        var unknown = builder.Build(unscanned, process, AreaMetric.Bytes, false, camera, 1920, 1080, 0, now);
        Require(unknown.Items.Any(i => i.IsUnscanned && i.Id == 2) && unscanned.Entries.All(e => e.TotalBytes == 0), "unknown branch gets an inspectable marker without invented logical usage", ref checks);
        Console.WriteLine($"PASS {checks} scene checks.");
        ProcessSceneTests.Run();
    }
    /// <summary>
    /// Throws with the failed detail and counts only passing checks.
    /// </summary>
    static void Require(bool condition, string detail, ref int checks) { if (!condition) throw new InvalidOperationException("Scene test: " + detail); checks++; }
}
