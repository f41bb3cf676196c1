/*
 * Self-checking tests for event highlight timing: each Run method throws InvalidOperationException
 * at the first failed expectation and otherwise prints how many checks passed. The settings suite
 * round-trips UserSettings through Save and Load in a fresh folder under the given runtime path
 * and checks defaults, copies, clamping and legacy files. The propagation suite builds a
 * three-item scene (a root folder, the parent folder of a deep file, and the file itself) with a
 * matching disk snapshot. It then projects one modified-file activity through
 * ActivitySceneProjector and checks the fade curve, ancestor delay and attenuation, expiry,
 * retention limits and encoding.
 */
namespace BrariVo
{
public static class EventHighlightSettingsTests
{
    public static void Run(string runtime)
    {
        var checks = 0;
        // A Guid in "N" format gives each run its own folder, so a settings.json left by an
        // earlier run cannot change what Load returns here.
        var path = Path.Combine(runtime, "event-settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        var defaults = new UserSettings();
        // The delay is compared with a tolerance, while the duration is compared exactly against
        // 1.
        Check(defaults.EventDurationSeconds == 1f
            && Math.Abs(defaults.AncestorDelaySeconds - 0.08f) < 0.0001f,
            "new settings use one-second events and a short ancestor delay", ref checks);
        var settings = new UserSettings
        {
            EventDurationSeconds = 2.25f,
            AncestorDelaySeconds = 0.12f
        };
        settings.Save(path);
        var restored = UserSettings.Load(path);
        Check(restored.EventDurationSeconds == 2.25f
            && restored.AncestorDelaySeconds == 0.12f,
            "event timing survives settings restoration", ref checks);
        // Copy must give an independent instance: the next two lines change the original, and the
        // snapshot is expected to keep 2.25 and 0.12.
        var snapshot = settings.Copy();
        settings.EventDurationSeconds = 0.4f;
        settings.AncestorDelaySeconds = 0.3f;
        Check(snapshot.EventDurationSeconds == 2.25f
            && snapshot.AncestorDelaySeconds == 0.12f,
            "background settings snapshots retain independent timing values", ref checks);
        var low = new UserSettings
        {
            EventDurationSeconds = -2,
            AncestorDelaySeconds = -1
        };
        // After a save/load round trip, -2 comes back as 0.1 and -1 as 0, so the lower limits are
        // 0.1 seconds for duration and 0 for delay.
        low.Save(path);
        restored = UserSettings.Load(path);
        Check(restored.EventDurationSeconds == 0.1f
            && restored.AncestorDelaySeconds == 0f,
            "timings clamp at the supported lower limits", ref checks);
        var high = new UserSettings
        {
            EventDurationSeconds = 90,
            AncestorDelaySeconds = 90
        };
        // 90 comes back as 5 for duration and 0.5 for delay, which are the upper limits.
        high.Save(path);
        restored = UserSettings.Load(path);
        Check(restored.EventDurationSeconds == 5f
            && restored.AncestorDelaySeconds == 0.5f,
            "timings clamp at the supported upper limits", ref checks);
        var nonFinite = new UserSettings
        {
            EventDurationSeconds = float.NaN,
            AncestorDelaySeconds = float.PositiveInfinity
        };
        // Positive infinity is expected to become the 0.08 default rather than the 0.5 upper
        // clamp, so non-finite values are replaced by defaults instead of being clamped.
        nonFinite.Save(path);
        restored = UserSettings.Load(path);
        Check(restored.EventDurationSeconds == 1f
            && restored.AncestorDelaySeconds == 0.08f,
            "non-finite timing values recover sensible defaults", ref checks);
        foreach (var reduceMotion in new[] { false, true })
        {
            // This overwrites settings.json in the test folder with a version 2 document that has
            // no event timing fields. With either ReduceMotion value, Load must still give the
            // one-second duration and the 0.08 delay.
            File.WriteAllText(Path.Combine(path, "settings.json"),
                "{\"Version\":2,\"TrailSeconds\":3,\"ReduceMotion\":"
                + (reduceMotion ? "true" : "false") + "}");
            restored = UserSettings.Load(path);
            Check(restored.EventDurationSeconds == 1f
                && restored.AncestorDelaySeconds == 0.08f,
                "legacy trails and motion preferences cannot select different event behavior", ref checks);
        }
        Console.WriteLine($"Event highlight settings checks passed: {checks}.");
    }

    /// <summary>
    /// The counter only grows on success, so the printed total equals the number of checks that
    /// ran.
    /// </summary>
    static void Check(bool condition, string message, ref int checks)
    {
        if (!condition) throw new InvalidOperationException("Event settings: " + message);
        checks++;
    }
}

public static class EventPropagationTests
{
    public static void Run()
    {
        var checks = 0;
        // base0 is passed to Project as a cutoff time, and now is ten seconds after it. Activities
        // observed before base0 are expected to stay hidden.
        var base0 = new DateTime(2026, 10, 8, 12, 0, 0, DateTimeKind.Utc);
        var now = base0.AddSeconds(10);
        void Check(bool ok, string text)
        {
            if (!ok) throw new InvalidOperationException("Event propagation: " + text);
            checks++;
        }
        // Level takes the start time, the sample time, the duration, the delay and the peak
        // intensity. With duration 1 and no delay, the value falls linearly from 1 at start to 0.5
        // at half a second and 0 at one second, and it is 0 before the start.
        Check(EventVisualTiming.Level(now, now, 1f, 0f, 1f) == 1f
            && EventVisualTiming.Level(now, now.AddSeconds(.5), 1f, 0f, 1f) == .5f
            && EventVisualTiming.Level(now, now.AddSeconds(1), 1f, 0f, 1f) == 0f
            && EventVisualTiming.Level(now, now.AddMilliseconds(-1), 1f, 0f, 1f) == 0f,
            "default event is immediate, linearly half visible at half a second, and absent at one second");
        // With a two-second duration, the level at one second is 1 - 1/2 = 0.5, and it reaches 0
        // at two seconds.
        Check(EventVisualTiming.Level(now, now.AddSeconds(1), 2f, 0f, 1f) == .5f
            && EventVisualTiming.Level(now, now.AddSeconds(2), 2f, 0f, 1f) == 0f,
            "configured duration changes linear lifetime without a delayed rise or exponential tail");
        // The leaf sits eight folder levels below C:\EventTiming (g, f, e, d, c, b, a and the
        // root). Only the root and the leaf's parent have scene items.
        var deepPath = @"C:\EventTiming\a\b\c\d\e\f\g\leaf.bin";
        var parent = Paths.Parent(deepPath);
        // The footprints are nested in X/Z (root 100×100, parent 20×20, file 10×10) and stacked
        // upward in Y, so each item lies inside its ancestors.
        var folder = new SceneItem(1, "root", @"C:\EventTiming", @"C:\EventTiming", true,
            new System.Numerics.Vector3(-50, 0, -50), new System.Numerics.Vector3(50, .2f, 50),
            false, false, false, null, null, false, 0f, null, null, 1, null, 0f, false, null,
            SceneRegionShape.Rectangle, null, null);
        var mid = new SceneItem(2, "parent", parent, parent, true, new System.Numerics.Vector3(-10, .25f, -10),
            new System.Numerics.Vector3(10, .45f, 10), false, false, false, null, null, false, 0f, null, null, 1, null, 0f, false, null,
            SceneRegionShape.Rectangle, null, null);
        var file = new SceneItem(3, "file", deepPath, deepPath, false, new System.Numerics.Vector3(-5, .5f, -5),
            new System.Numerics.Vector3(5, .7f, 5), false, false, false, null, null, false, 0f, null, null, 1, null, 0f, false, null,
            SceneRegionShape.Rectangle, null, null);
        var items = new[] { folder, mid, file };
        // A case-insensitive path lookup is used by Project to find the scene items for an
        // activity path and its ancestors.
        var lookup = items.ToDictionary(i => i.Path, StringComparer.OrdinalIgnoreCase);
        var entries = items.Select(i => new DiskEntry(i.Id, i.Path, Paths.Parent(i.Path), Paths.Name(i.Path),
            i.IsDirectory, 1, now, 1, 1, null, false)).ToArray();
        var disk = new DiskSnapshot(1, @"C:\EventTiming", @"C:\EventTiming", entries, Array.Empty<WorldActivity>(),
            new DiskStatus("Live", @"C:\EventTiming", 3, 1, 1, 0, 0, false, null, 0, false));
        // Each GPU instance packs bounds as X/Z origin followed by width and depth.
        var scene = new SceneSnapshot(1, items.Select(i => new GpuInstance
        {
            Bounds = new System.Numerics.Vector4(i.Minimum.X, i.Minimum.Z, i.Maximum.X - i.Minimum.X, i.Maximum.Z - i.Minimum.Z),
            Color = ThemeColors.File
        }).ToArray(), Array.Empty<SceneLine>(), items, @"C:\EventTiming", @"C:\EventTiming", 3, 0);
        // The source time is two seconds before the observation time, which models late delivery.
        var activity = new WorldActivity(1, ActivityKind.Modified, deepPath, null, now.AddSeconds(-2), now,
            "filesystem", "", null, new ActivityReference(file.Key));
        var projector = new ActivitySceneProjector();
        var output = projector.Project(scene, disk with { Activities = new[] { activity } }, lookup, now, base0);
        var direct = output.ActivityObservations.Single(a => a.Entity.Value == file.Key);
        var ancestor = output.ActivityObservations.Single(a => a.Entity.Value == folder.Key);
        Check(direct.DelaySeconds == 0 && direct.Intensity == 1
            && direct.SourceUtc == now.AddSeconds(-2) && direct.ObservedUtc == now,
            "late source delivery starts at observation time without changing either timestamp");
        // 0.64 is eight levels times the 0.08 delay. The 0.18 step checked below would fall below
        // zero after eight levels, yet the root is expected to keep an intensity of 0.1.
        Check(Math.Abs(ancestor.DelaySeconds - .64f) < .0001f && Math.Abs(ancestor.Intensity - .1f) < .0001f,
            "deep eight-level file activity reaches the root with actual-depth delay and linear attenuation");
        // Every observation, including ancestors, uses the Modified color. Every instance carries
        // 1 in Shape.W, matching the one-second duration, and a zero destination.
        Check(output.ActivityObservations.All(a => a.TypeColor == EventHighlightColors.For(VisualActivityKind.Modified))
            && output.ActivityInstances.All(a => a.Shape.W == 1f && a.Destination == System.Numerics.Vector4.Zero),
            "ancestors inherit neutral metadata-change color and uniform one-second rectangles");

        // Propagate is called with only the root in the lookup and a leaf one level down, at the
        // 0.08 delay.
        var configured = ActivitySceneProjector.Propagate(new Dictionary<string, SceneItem>
        {
            [@"C:\EventTiming"] = folder
        }, @"C:\EventTiming\leaf.bin", @"C:\EventTiming", .08f).Single();
        // Item4 is 0.82, one linear step of 0.18 below full intensity.
        Check(configured.Item2 == 1 && Math.Abs(configured.Item4 - .82f) < .0001f,
            "shallow ancestry preserves the default .18 linear step");
        // The root starts at 0.64 s, so at 0.63 s it is hidden. At 1.14 s it is 0.5 s into its
        // fade: 0.1 × (1 - 0.5/1) = 0.05.
        Check(EventVisualTiming.Level(ancestor.ObservedUtc, now.AddSeconds(.63), 1, ancestor.DelaySeconds, ancestor.Intensity) == 0
            && Math.Abs(EventVisualTiming.Level(ancestor.ObservedUtc,
                now.AddSeconds(1.14), 1, ancestor.DelaySeconds, ancestor.Intensity) - .05f) < .0001f,
            "future ancestor is hidden before its scheduled start and fades linearly after starting");

        // Half a second later, with the focus moved to the parent folder, the same activity must
        // keep its original ObservedUtc.
        var sameWithNavigation = projector.Project(scene with { Focus = parent }, disk with
        {
            Focus = parent,
            Activities = new[] { activity }
        }, lookup, now.AddSeconds(.5), base0);
        Check(sameWithNavigation.ActivityObservations.All(a => a.ObservedUtc == now)
            && sameWithNavigation.ActivityInstances.Single(a => a.Bounds.X == file.Minimum.X).Shape.Y == 10,
            "navigation cannot restart or re-age an existing event");

        // At two seconds the file ended at 1 s and the root at 0.64 + 1 = 1.64 s, so no instances
        // remain.
        var expired = projector.Project(scene, disk with { Activities = new[] { activity } }, lookup,
            now.AddSeconds(2), base0);
        Check(expired.ActivityInstances is [], "deep ancestors also expire at their scheduled end");
        // The same projector already projected this activity with a one-second lifetime, so
        // raising the duration to 5 must not bring it back at 2.1 s.
        var slower = projector.Project(scene with { EventDurationSeconds = 5 }, disk with
        {
            Activities = new[] { activity }
        }, lookup, now.AddSeconds(2.1), base0);
        Check(slower.ActivityInstances is [], "increasing duration cannot revive an already expired event");
        var newer = now.AddSeconds(2.2);
        var newObservation = activity with
        {
            Id = 2,
            SourceUtc = newer,
            ObservedUtc = newer
        };
        // A fresh observation under the five-second duration yields three instances (file, parent,
        // root), each with 5 in Shape.W.
        var slowNew = projector.Project(scene with { EventDurationSeconds = 5 }, disk with
        {
            Activities = new[] { newObservation }
        }, lookup, newer, base0);
        Check(slowNew.ActivityInstances.Length == 3
            && slowNew.ActivityInstances.All(a => a.Shape.W == 5),
            "new observations receive the edited duration");
        var startup = projector.Project(scene with { EventDurationSeconds = 5 }, disk with
        {
            Activities = new[] { activity with { SourceUtc = base0.AddDays(-1), ObservedUtc = base0.AddDays(-1) } }
        }, lookup, now.AddSeconds(20), base0);
        Check(startup.ActivityInstances is [], "cached observations before launch remain quiet");

        // This variant mimics a pending ancestor (delay 0.5, intensity 0.82) of a write driven by
        // one process.
        var continuous = direct with
        {
            Kind = VisualActivityKind.Write,
            TypeColor = EventHighlightColors.For(VisualActivityKind.Write),
            Reference = new ActivityReference(ProcessKey: "p1"),
            Intensity = .82f,
            DelaySeconds = .5f
        };
        // RetainScheduled is fed the same event re-observed every 0.25 s. The first pulse,
        // observed at now, must survive: at 0.75 s it is 0.25 s into its fade, level 0.82 × 0.75 ≈
        // 0.615, so it is visible.
        var continuousHistory = ActivitySceneProjector.RetainScheduled([ continuous ], now, base0, 1);
        for (var id = 1; id <= 3; id++)
            continuousHistory = ActivitySceneProjector.RetainScheduled(continuousHistory.Append(
                continuous with { ObservedUtc = now.AddSeconds(id * .25) }), now.AddSeconds(id * .25), base0, 1);
        Check(continuousHistory.Any(a => a.ObservedUtc == now) && continuousHistory.Length <= 2
            && continuousHistory.Any(a => EventVisualTiming.Level(a.ObservedUtc, now.AddSeconds(.75), 1,
                a.DelaySeconds, a.Intensity) > 0),
            "continuous events retain a begun pulse instead of postponing ancestor activation forever");

        var conservative = new InstrumentActivityStyle();
        // Two coincident observations of the same kind differ in count, rate and process. The
        // encoder must emit one entry whose Signal.X stays at the 0.82 intensity.
        var coincident = conservative.Encode([
            continuous with { DelaySeconds = 0, Count = 1, Rate = 0 },
            continuous with
            {
                DelaySeconds = 0,
                Count = long.MaxValue,
                Rate = 1e100,
                Reference = new ActivityReference(ProcessKey: "p2")
            }
        ], base0, 1, now);
        Check(coincident.Length == 1 && Math.Abs(coincident[0].Signal.X - .82f) < .0001f,
            "repeat counts, byte rates, and different actors cannot amplify the same event-kind peak");
        // A Moved observation with a nonzero destination must still encode a zero destination, and
        // Shape.Z must not be 8.
        var moved = conservative.Encode([
            direct with { Kind = VisualActivityKind.Moved, Destination = System.Numerics.Vector3.One }
        ], base0, 1, now);
        Check(moved.Length == 1 && moved[0].Shape.Z != 8f && moved[0].Destination == System.Numerics.Vector4.Zero,
            "move events never emit a travelling marker");

        // Ten thousand distinct entities exceed the retention cap, and 2048 are expected to
        // remain.
        var denseHistory = Enumerable.Range(0, 10000).Select(i => direct with
        {
            Entity = new EntityIdentity("entity:" + i)
        }).ToArray();
        var retained = ActivitySceneProjector.RetainScheduled(denseHistory, now, base0, 1);
        Check(retained.Length == 2048, "scheduled observation retention stays within the overlay budget");
        // The delay and intensity match the deep root ancestor computed above. It is appended
        // after the ten thousand direct entries and must still be kept.
        var pendingRoot = direct with
        {
            Entity = new EntityIdentity("root-pending"),
            DelaySeconds = .64f,
            Intensity = .1f
        };
        var protectedRetention = ActivitySceneProjector.RetainScheduled(
            Enumerable.Range(0, 10000).Select(i => direct with
            {
                Entity = new EntityIdentity("entity:" + i)
            }).Append(pendingRoot), now, base0, 1);
        Check(protectedRetention.Length == 2048
            && protectedRetention.Any(a => a.Entity.Value == "root-pending"),
            "a saturated direct-file burst cannot starve its pending deep ancestor highlight");
        Console.WriteLine($"Event propagation checks: {checks} passed.");
    }
}
}
