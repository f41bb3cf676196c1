/*
 * Runs a smoke test of native event-highlight rendering and writes the outcome as JSON. It pauses
 * normal updates and fixes the camera. It then projects a fixture with one file observation and
 * its two ancestors, and renders frames at chosen scene times through a probe. Sampled pixels in
 * those frames are compared against a pre-event baseline frame. Each check becomes a labelled
 * pass/fail string, so a failed check does not stop later ones. The finally block restores the
 * camera, saves the JSON and queues the form's closing.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    private async Task RunSmokeAsync()
    {
        // checks holds the labelled outcomes, records holds numeric samples, and error stays null
        // unless an exception escapes; all of them end up in the result JSON.
        var checks = new List<string>();
        var records = new List<object>();
        var elapsed = Stopwatch.StartNew();
        string? error = null;
        int frames = 0;
        // The camera is copied field by field so the finally block can put it back after the test
        // has overwritten it.
        var cameraBefore = new CameraState
        {
            Azimuth = camera.Azimuth,
            Elevation = camera.Elevation,
            Scale = camera.Scale,
            Target = camera.Target
        };
        var screenshot = Path.Combine(runtime, "event-highlight-native.png");
        // Frames at explicit times, their captures and pixel samples, through the highlight
        // exercise's own probe; the colour arithmetic is the shared helpers'.
        var probe = new HighlightProbe { checks = checks, owner = this, elapsed = elapsed };
        // A failed check is recorded as failed rather than thrown; only an exception fails the run.
        string Check(string name, bool passed) => (passed ? "passed: " : "FAILED: ") + name;
        // frames is copied back from the probe in a finally block, so the JSON count still
        // includes a capture that threw.
        async Task<Bitmap> RenderAtAsync(string label, float at)
        {
            try { return await probe.CaptureAsync(label, at); }
            finally { frames = probe.frames; }
        }
        async Task RenderFrameAsync(float at)
        {
            try { await probe.RenderFrameAsync(at); }
            finally { frames = probe.frames; }
        }
        System.Numerics.Vector3 Pixel(Bitmap image, System.Numerics.Vector3 world) => probe.SampleColor(image, world);
        System.Numerics.Vector3 Rgb(System.Numerics.Vector4 color) => ToByteColor(color);
        double PixelDelta(System.Numerics.Vector3 baseline, System.Numerics.Vector3 sample, System.Numerics.Vector3 color) => ColorProgress(baseline, sample, color);
        float[] Values(System.Numerics.Vector3 color) => ToComponents(color);
        bool FramesEqual(Bitmap a, Bitmap b) => SampledEqual(a, b);
        // The form's timer is stopped and the suspension flag set before any explicit-time frame;
        // nothing below resets them.
        renderingSuspended = true;
        timer.Stop();
        try
        {
            try
            {
                // This throw sits inside the inner try, so a missing renderer is recorded as the
                // run's error and the result file is still written.
                if (renderer == null) throw new InvalidOperationException("Native renderer was not initialized.");
                // A fixed azimuth, elevation, scale and target make the world positions sampled
                // below land on the same pixels every run.
                camera.Azimuth = 0;
                camera.Elevation = MathF.PI * .5f;
                camera.Scale = 75;
                camera.Target = System.Numerics.Vector3.Zero;
                // The event is placed ten seconds after the epoch, so scene time 10 is its start
                // and time 9 is a frame before it.
                var observed = Epoch.AddSeconds(10);
                // The delay checks below expect 0, .08 and .16 seconds for file, parent and root,
                // one .08 step per ancestor level.
                var fixture = EventHighlightFixture(observed, 1, .08f);
                // ToDictionary throws if two entries share a path that differs only in case.
                var processes = fixture.Graph.Items.Where(i => !i.IsProcess && !i.IsNetwork).ToDictionary(i => i.Path, StringComparer.OrdinalIgnoreCase);
                var projector = new ActivitySceneProjector();
                scene = projector.Project(fixture.Graph, fixture.Buffer, processes, observed, Epoch);
                checks.Add(Check("one file observation produces the file and both ancestor highlights", scene.ActivityObservations is { Length: 3 }));
                var activities = scene.ActivityObservations ?? throw new InvalidOperationException("Projected fixture did not expose its event observations.");
                // Single throws on zero or several matches, which the catch turns into a failed
                // run.
                var fileActivity = activities.Single(a => a.Entity.Value == fixture.File.Key);
                var parentActivity = activities.Single(a => a.Entity.Value == fixture.Parent.Key);
                var rootActivity = activities.Single(a => a.Entity.Value == fixture.Root.Key);
                checks.Add(Check("prepared ancestors retain increasing delays without rewriting observation timestamps",
                    fileActivity.DelaySeconds == 0 && Math.Abs(parentActivity.DelaySeconds - .08f) < .0001f && Math.Abs(rootActivity.DelaySeconds - .16f) < .0001f));
                // The fixture's event is both made and observed ten seconds after the epoch, and
                // every highlight keeps those two times.
                checks.Add(Check("propagation preserves source and observation times", activities.All(a => a.SourceUtc == observed && a.ObservedUtc == observed)));
                renderer.SetScene(scene);
                var originalScene = scene;
                var originalInstances = scene.ActivityInstances;
                // The timeline is 9 for the baseline, 10 for the start, 10.5 for halfway and 11
                // for the end of the one-second fade. The parent starts at 10.08 (so 10.04 is
                // before it), the root at 10.16, and the parent is halfway at 10.58 = 10.08 + .5.
                // Times 12 and 27 are long after every fade.
                using var baseline = await RenderAtAsync("baseline", 9f);
                using var initial = await RenderAtAsync("initial", 10f);
                using var half = await RenderAtAsync("half", 10.5f);
                using var end = await RenderAtAsync("end", 11f);
                using var beforeParent = await RenderAtAsync("before-parent", 10.04f);
                using var parentPeak = await RenderAtAsync("parent-peak", 10.08f);
                using var rootPeak = await RenderAtAsync("root-peak", 10.16f);
                using var parentHalf = await RenderAtAsync("parent-half", 10.58f);
                using var settled = await RenderAtAsync("settled", 12f);
                using var idle = await RenderAtAsync("idle", 27f);
                // Rendering at explicit times must not replace the scene object or its instance
                // buffer; reference equality checks both.
                checks.Add(Check("cached scene and event buffers remain unchanged throughout explicit-time rendering", ReferenceEquals(originalScene, scene) && ReferenceEquals(originalInstances, scene.ActivityInstances)));
                // These are the world positions of the file, the parent box and the root disk,
                // turned into pixel samples by the probe.
                var filePos = new System.Numerics.Vector3(0, .8f, 0);
                var boxPos = new System.Numerics.Vector3(16, .5f, 0);
                var diskPos = new System.Numerics.Vector3(27, .2f, 0);
                var baseFile = Pixel(baseline, filePos);
                var baseParent = Pixel(baseline, boxPos);
                var baseRoot = Pixel(baseline, diskPos);
                var fileStart = Pixel(initial, filePos);
                var halfPixel = Pixel(half, filePos);
                var endPixel = Pixel(end, filePos);
                var color = Rgb(fileActivity.TypeColor);
                // The checks treat this value as progress from the baseline toward the event
                // colour: about 1 at the start and about .5 halfway through.
                var startDelta = PixelDelta(baseFile, fileStart, color);
                var peakDelta = PixelDelta(baseFile, halfPixel, color);
                var recoveredDelta = PixelDelta(baseFile, endPixel, color);
                records.Add(new { kind = "file", basePixel = Values(baseFile), initialPixel = Values(fileStart), peakPixel = Values(halfPixel), recoveredPixel = Values(endPixel), startDelta, peakDelta, recoveredDelta });
                // A full-intensity start is accepted anywhere strictly between .96 and 1.04.
                checks.Add(Check("file highlight is immediately at full intensity", startDelta is > .96 and < 1.04));
                checks.Add(Check("file pixel intensity is half its initial delta at half a second", Math.Abs(peakDelta - startDelta * .5) <= .035));
                // Recovery is judged by raw colour distance to the baseline, at most 2, rather
                // than by progress.
                checks.Add(Check("file highlight reaches its unchanged base color at one second", System.Numerics.Vector3.Distance(baseFile, endPixel) <= 2f));
                // Ancestor samples are measured against the file's event colour, each from its own
                // baseline pixel.
                var parentBeforeDelta = PixelDelta(baseParent, Pixel(beforeParent, boxPos), color);
                var parentPeakDelta = PixelDelta(baseParent, Pixel(parentPeak, boxPos), color);
                var rootPeakDelta = PixelDelta(baseRoot, Pixel(rootPeak, diskPos), color);
                var parentHalfDelta = PixelDelta(baseParent, Pixel(parentHalf, boxPos), color);
                records.Add(new { kind = "ancestors", parentBefore = parentBeforeDelta, parentPeak = parentPeakDelta, rootPeak = rootPeakDelta, parentHalf = parentHalfDelta });
                checks.Add(Check("parent pixels remain unchanged before their delayed start", Math.Abs(parentBeforeDelta) <= .02));
                // The expected peaks come from AncestorIntensity at levels 1 and 2; the root must
                // also be below the parent.
                checks.Add(Check("first ancestor begins later at a lower peak",
                    Math.Abs(parentPeakDelta - EventVisualTiming.AncestorIntensity(1, 5)) <= .035));
                checks.Add(Check("second ancestor begins later with further reduced intensity",
                    Math.Abs(rootPeakDelta - EventVisualTiming.AncestorIntensity(2, 5)) <= .035 && rootPeakDelta < parentPeakDelta));
                // At 10.58 the parent is half a second into its own fade, so its progress should
                // be half its peak.
                checks.Add(Check("ancestor intensity also decreases linearly from its own start",
                    Math.Abs(parentHalfDelta - parentPeakDelta * .5) <= .035));

                // Four points at x ±7 and z ±3, at the file's height, must match the centre pixel
                // of the start frame within 2.
                var fullBoxCorners = (new[]{new System.Numerics.Vector3(-7,.8f,-3),new(7,.8f,-3),new(-7,.8f,3),new(7,.8f,3)})
                    .All(p => System.Numerics.Vector3.Distance(Pixel(initial, p), fileStart) <= 2f);
                checks.Add(Check("highlight interior has one solid color without textures or animated patterns", fullBoxCorners));
                // After every fade ends, frames at 12 and 27 must both equal the baseline, so
                // nothing keeps changing while idle.
                checks.Add(Check("idle cached disk, process and network geometry does not fluctuate, pulse or retain trails",
                    FramesEqual(baseline, settled) && FramesEqual(settled, idle)));

                // Each kind gets a freshly encoded scene holding only the file observation,
                // recoloured for that kind; this replaces scene until it is restored after the
                // loop.
                foreach (VisualActivityKind kind in Enum.GetValues<VisualActivityKind>())
                {
                    var render = fileActivity with { Kind = kind, TypeColor = EventHighlightColors.For(kind) };
                    scene = new ActivitySceneProjector().Encode(fixture.Graph, new[] { render }, Epoch);
                    renderer.SetScene(scene);
                    using var initialColor = await RenderAtAsync($"color-{kind.ToString().ToLowerInvariant()}", 10);
                    using var colorHalf = await RenderAtAsync($"color-{kind.ToString().ToLowerInvariant()}-half", 10.5f);
                    using var colorEnd = await RenderAtAsync($"color-{kind.ToString().ToLowerInvariant()}-end", 11);
                    var pointOnePixel = Pixel(initialColor, filePos);
                    var expected = Rgb(EventHighlightColors.For(kind));
                    checks.Add(Check($"{kind} uses its specified solid event color", System.Numerics.Vector3.Distance(pointOnePixel, expected) <= 2f));
                    // Every kind is checked against the same baseline for a .5 progress at 10.5
                    // seconds.
                    checks.Add(Check($"{kind} has the same linear fade", Math.Abs(PixelDelta(baseFile, Pixel(colorHalf, filePos), expected) - .5) <= .035));
                    checks.Add(Check($"{kind} disappears fully after its duration", System.Numerics.Vector3.Distance(Pixel(colorEnd, filePos), baseFile) <= 2f));
                    records.Add(new { kind = kind.ToString(), expectedColor = Values(expected), pointOnePixel = Values(pointOnePixel) });
                }
                // The original scene is restored before the screenshot, so the image shows the
                // fixture rather than the last colour variant.
                scene = originalScene;
                renderer.SetScene(scene);
                // The screenshot call comes before the frame at 10.16, the root's peak, and the
                // following check only asks whether the file exists afterwards.
                renderer.SaveScreenshot(screenshot);
                await RenderFrameAsync(10.16f);
                checks.Add(Check("native event highlight screenshot captured", File.Exists(screenshot)));
            }
            catch (Exception ex)
            {
                // The full exception text goes to the JSON, and only its message is kept on the
                // form.
                error = ex.ToString();
                message = ex.Message;
            }
        }
        finally
        {
            // The camera is restored whether or not the test failed.
            camera.Azimuth = cameraBefore.Azimuth; camera.Elevation = cameraBefore.Elevation; camera.Scale = cameraBefore.Scale; camera.Target = cameraBefore.Target;
            // success only reflects whether an exception occurred; failed checks appear in checks
            // without changing it. adapter is null when no renderer exists.
            File.WriteAllText(Path.Combine(runtime, "event-highlight-native-result.json"), JsonSerializer.Serialize(new
            {
                success = error == null, error, checks, records, frames,
                elapsed = elapsed.Elapsed.TotalSeconds, adapter = renderer?.Stats.Adapter, screenshot,
                limitation = "Bounded synthetic metadata scene and real D3D11 backbuffer samples. No tracing, file-content reads, external traffic or collector attribution claims."
            }, new JsonSerializerOptions { WriteIndented = true }));
            // Close is queued with BeginInvoke rather than called directly, and it is skipped when
            // the form is already closing.
            if (!closing) BeginInvoke(Close);
        }
    }
}
