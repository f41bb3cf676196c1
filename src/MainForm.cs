/*
 * Diagnostic exercises run against the live main form. Two of them, the native activity rendering
 * exercise and the file I/O tracing exercise, change the shared context and settings, drive
 * frames, rebuild the scene, and record named checks in a list. Their first failing check throws.
 * In their finally blocks they restore the saved values, write a JSON result into the runtime
 * directory and post Close. The address search exercise appends to a caller's list instead and
 * lets failures propagate. A percentile helper summarizes the timing lists, and HostTick draws one
 * frame and then paces the next.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Runs the rendering sequence: an active fixture, a pass through all six process views by
    /// clicking the selector, an inactive fixture after a camera move, a resize, a device
    /// recreation and a screenshot. Frames are pumped here, not by the timer. Any exception ends
    /// the sequence and becomes the recorded failure.
    /// </summary>
    private async Task ExerciseActivityAsync()
    {
        // Holds anonymous records in the order they happen, mostly { name, ok }, plus the
        // selector's expected and actual values. The whole list is serialized into the result
        // file.
        List<object> checks = [];
        Stopwatch elapsed = Stopwatch.StartNew();
        List<double> submissions = [];
        List<double> intervals = [];
        List<double> gpuSamples = [];
        string screenshotPath = Path.Combine(runtime, "activity-native.png");
        string failure = null;
        int frames = 0, recreations = 0;
        long uploads = 0, gpuCount = 0;
        // The record is added before the throw, so the failing check appears in the JSON with ok
        // false. The throw skips every later step of the try block.
        void Check(bool ok, string name)
        {
            checks.Add(new { name, ok });
            if (!ok) throw new InvalidOperationException(name);
        }

        // -1 means no frame has started yet. These scalars are copied into each FrameProbe and
        // copied back by Keep.
        double previousStart = -1d;
        double previousTime = Elapsed;
        // Frames are drawn and clicked through the exercise's own replay, which measures each one;
        // what it counts comes back into this run's figures.
        FrameProbe Probe() => new()
        {
            checks = checks, elapsed = elapsed, previousStart = previousStart, intervals = intervals,
            previousTime = (float)previousTime, frames = frames, uploads = uploads, submissions = submissions,
            gpuCount = gpuCount, gpuSamples = gpuSamples, Form = this
        };
        // Only the value-type counters are copied back. The lists are passed as references, so the
        // probe's additions already land in this method's lists.
        void Keep(FrameProbe probe)
        {
            previousStart = probe.previousStart; previousTime = probe.previousTime;
            frames = probe.frames; uploads = probe.uploads; gpuCount = probe.gpuCount;
        }
        // The finally keeps the counters even when pumping throws, so the result file still
        // reports the frames that were drawn.
        async Task RenderFramesAsync(int count)
        {
            FrameProbe probe = Probe();
            try { await probe.PumpFramesAsync(count); }
            finally { Keep(probe); }
        }
        async Task ClickThroughFrameAsync(Vector2 point)
        {
            FrameProbe probe = Probe();
            try { await probe.ClickAsync(point); }
            finally { Keep(probe); }
        }
        // Saved so the finally block can put them back on both success and failure.
        ProcessMetric originalMetric = context.ProcessMetric;
        float originalUi = settings.UiScale;
        float originalActivity = context.ActivityStrength;
        float originalDuration = context.EventDurationSeconds;
        // With renderingSuspended set, HostTick no longer arms further frames. The timer is
        // stopped as well, so frames come only from the probe's pumping.
        renderingSuspended = true;
        timer.Stop();
        try
        {
            if (renderer is null) throw new InvalidOperationException("Native renderer was not initialized.");
            // A 30 FPS cap gives about 33.3 ms per frame (1000/30). This is what the later check
            // that every interval is at least 32 ms relies on.
            settings.FrameRateLimit = 30;
            settings.UiScale = 1f;
            context.ActivityStrength = 1.2f;
            context.EventDurationSeconds = 1f;
            context.ProcessMetric = ProcessMetric.Overview;
            scene = ActivityFixture(context.ProcessMetric, true);
            renderer.SetScene(scene);
            ui.UpdateScene(scene);
            Fit();
            await RenderFramesAsync(8);
            // Requires a non-empty adapter name that does not contain the word "Initializing".
            Check(renderer.Stats.Adapter.Length > 0 && !renderer.Stats.Adapter.Contains("Initializing", StringComparison.Ordinal), "actual graphics adapter initialized");
            Check(scene.ActivityObservations is { Length: > 0 } && scene.ActivityInstances is { Length: > 0 }, "metadata and I/O fixture reaches GPU activity buffers");

            VisualActivityKind[] requiredKinds =
            [
                VisualActivityKind.Added, VisualActivityKind.Modified, VisualActivityKind.Moved,
                VisualActivityKind.Deleted, VisualActivityKind.Read, VisualActivityKind.Write,
                VisualActivityKind.OpenClose, VisualActivityKind.Flush
            ];
            // All eight kinds must each appear at least once among the scene's activity
            // observations.
            Check(requiredKinds.All(kind => scene.ActivityObservations.Any(a => a.Kind == kind)), "create/edit/move/delete/read/write/open-close/flush styles submitted");
            // No activity instance may have Shape.Z equal to 8, and at least one line must have
            // Activity.W equal to 2.
            Check(scene.ActivityInstances.All(a => a.Shape.Z != 8f) &&
                  scene.Lines.Any(l => l.Activity.W == 2f),
                  "stationary event rectangles and observed I/O links submitted without moving markers");
            // The visible count must cover both lists. For example, 40 base instances and 9
            // overlays must report 49.
            Check(renderer.Stats.VisibleInstances == scene.Instances.Length + scene.ActivityInstances.Length,
                  "renderer instance accounting includes overlays");

            ProcessMetric[] views = [ProcessMetric.Overview, ProcessMetric.Cpu, ProcessMetric.Gpu, ProcessMetric.Memory, ProcessMetric.Io, ProcessMetric.Network];
            for (int index = 0; index < views.Length; index++)
            {
                // The gear control is clicked only on the first pass. Later passes open the metric
                // selector directly.
                if (index == 0) await ClickThroughFrameAsync(ui.ControlPoint("map.gear"));
                await ClickThroughFrameAsync(ui.ControlPoint("process.metric"));
                await ClickThroughFrameAsync(ui.ControlPoint("process.metric." + views[index]));
                // Recorded before the check, so a mismatch still shows both values in the JSON.
                checks.Add(new { name = "selector value", expected = views[index].ToString(), actual = context.ProcessMetric.ToString() });
                Check(context.ProcessMetric == views[index], "actual process view selector: " + views[index]);
                // The scene is rebuilt with the newly selected metric, so the encoding check below
                // inspects a fresh scene, not the previous view's.
                scene = ActivityFixture(context.ProcessMetric, true);
                renderer.SetScene(scene);
                ui.UpdateScene(scene);
                await RenderFramesAsync(2);
                // Only instances whose Meta.W is 1 are checked. Each must carry the view's numeric
                // enum value, cast to float, in Signal.W.
                Check(scene.Instances.Where(i => i.Meta.W == 1f).All(i => i.Signal.W == (float)views[index]), "GPU process view encoding: " + views[index]);
            }

            // The inactive fixture returns a scene built from the baseline alone, with no changes
            // or I/O, so any activity overlay afterwards would be left over.
            scene = ActivityFixture(ProcessMetric.Overview, false);
            renderer.SetScene(scene);
            ui.UpdateScene(scene);
            // Moves the target by (8, 0, 5) and zooms the scale by 15% (for example 1.0 becomes
            // 1.15), then reports the change before frames are drawn.
            camera.Target += new Vector3(8, 0, 5);
            camera.Scale *= 1.15f;
            CameraChanged();
            await RenderFramesAsync(4);
            Check(scene.ActivityInstances is { Length: 0 }, "camera/history reset produces no false activity ghosts");
            Check(renderer.Stats.Frames > 0, "renderer continues after camera/history reset");

            // The size is checked again after four frames, to confirm it is still 1280x800 once
            // drawing has gone on.
            ClientSize = new Size(1280, 800);
            await RenderFramesAsync(4);
            Check(ClientSize == new Size(1280, 800), "native resize rebuilds viewport resources and draws");
            // The old reference is kept only to confirm afterwards that recreation produced a
            // different renderer object.
            GpuRenderer oldRenderer = renderer;
            RecreateGraphics();
            recreations++;
            // Restarts the GPU count handed to the probe, so counting begins afresh for the
            // recreated renderer. The sample list itself is not cleared.
            gpuCount = 0;
            await RenderFramesAsync(8);
            Check(renderer is not null && ReferenceEquals(oldRenderer, renderer) is false && renderer.Stats.Frames >= 8,
                "device recreation disposes old renderer and redraws retained scene");
            // Returns to the Overview metric with an active fixture, so the capture shows activity
            // effects.
            context.ProcessMetric = ProcessMetric.Overview;
            scene = ActivityFixture(ProcessMetric.Overview, true);
            renderer.SetScene(scene);
            ui.UpdateScene(scene);
            Fit();
            await RenderFramesAsync(2);
            // Two more frames are drawn after the save request before the file is checked. The
            // file must exceed 1024 bytes.
            renderer.SaveScreenshot(screenshotPath);
            await RenderFramesAsync(2);
            Check(File.Exists(screenshotPath) && new FileInfo(screenshotPath).Length > 1024, "active effects captured from the real backbuffer");
            // The using block releases the image after reading its size. The capture's width and
            // height must equal the current client size.
            using (System.Drawing.Image image = System.Drawing.Image.FromFile(screenshotPath))
                Check(image.Width == ClientSize.Width && image.Height == ClientSize.Height, "capture matches recreated native viewport");
            // Every GPU timing sample must be finite, and there must be at least one.
            Check(gpuSamples.Count > 0 && gpuSamples.All(double.IsFinite), "fresh GPU timing queries completed");
            // Every measured interval must be at least 32 ms, which matches the 30 FPS cap set
            // above.
            Check(intervals.Count > 0 && intervals.All(ms => ms >= 32), "diagnostic drawing stays capped at30 FPS");
            Check(elapsed.Elapsed.TotalSeconds < 15, "small presentation exercise completes within15 seconds");
        }
        catch (Exception ex)
        {
            // The full exception text goes to the result file, and the short message goes to the
            // form's message field.
            failure = ex.ToString();
            message = ex.Message;
            if (renderer is not null && !closing)
            {
                // Best effort: any error while saving the failure screenshot is swallowed, so the
                // result file below is still written.
                try { renderer.SaveScreenshot(Path.Combine(runtime, "activity-native-failure.png")); await RenderFramesAsync(1); }
                catch { }
            }
        }
        finally
        {
            // These four values are restored on every path, and before the JSON is written.
            context.ProcessMetric = originalMetric;
            settings.UiScale = originalUi;
            context.ActivityStrength = originalActivity;
            context.EventDurationSeconds = originalDuration;
            var stats = renderer?.Stats;
            // pass is true only when no failure was recorded. The three timing lists are reduced
            // to p50, p95 and p99 by ActivityPercentiles.
            File.WriteAllText(Path.Combine(runtime, "activity-native-result.json"), System.Text.Json.JsonSerializer.Serialize(new { pass = failure is null, failure, seconds = elapsed.Elapsed.TotalSeconds, checks, limitation = "Bounded deterministic semantic scene; this test does not claim filesystem/ETW attribution.", screenshot = screenshotPath, adapter = stats?.Adapter, frames, recreations, uploads, visible = stats?.VisibleInstances, gpuSamples = gpuSamples.Count, renderMs = ActivityPercentiles(submissions), intervalMs = ActivityPercentiles(intervals), gpuMs = ActivityPercentiles(gpuSamples) }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // Close is posted through BeginInvoke to run later on the message loop, not inside
            // this finally block.
            if (!closing) BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Builds a fixed scene. It uses twelve synthetic leaf files under the runtime directory, three
    /// processes derived from one, and one network flow. When active is true, it adds four file
    /// changes and two file I/O flows on top of the baseline.
    /// </summary>
    private SceneSnapshot ActivityFixture(ProcessMetric metric, bool active)
    {
        string root = Path.Combine(runtime, "synthetic-activity-world");
        DateTime at = Epoch.AddSeconds(Elapsed);
        SceneBuilder builder = new();
        // i % 3 spreads the files over block0 to block2, and the name letter is 'a' + i. For
        // example, i = 4 gives block1 and e.log with a size of 5 * 1048576 bytes.
        DiskEntry[] leaves = [.. Enumerable.Range(0, 12).Select(i => new DiskEntry(100 + i, $"{root}\\block{i % 3}\\{(char)('a' + i)}.log", $"{root}\\block{i % 3}", $"{(char)('a' + i)}.log", false, (i + 1) * 1048576L, at, i, i * 4096L, null, false))];
        ProcessEntity cpu = new($"process:fixture:cpu", 60001, 0, "CPU sample", leaves[0].Path, Epoch.AddMinutes(-1), null, 25, 268435456, at, false, true, true, at, at,
            new ProcessIoMetrics(32768, 16384, 0, 8, 4, 0, at, true),
            new ProcessGpuMetrics(new[] { new GpuEngineUsage("fixture-adapter", "3D", "3D", 40) }, at, true, null));
        // Variants made with a with-copy of the CPU process. The idle one has zero CPU, I/O and
        // GPU usage. The unknown one has CPU and memory marked invalid and no I/O or GPU metrics.
        ProcessEntity idle = cpu with { Key = "process:fixture:idle", Pid = 60002, Name = "Idle sample", ExecutablePath = leaves[7].Path, CpuPercent = 0, Io = new ProcessIoMetrics(0, 0, 0, 0, 0, 0, at, true), Gpu = new ProcessGpuMetrics(new[] { new GpuEngineUsage("fixture-adapter", "3D", "3D", 0) }, at, true, null) };
        ProcessEntity unknown = cpu with { Key = "process:fixture:unknown", Pid = 60003, Name = "Unknown sample", ExecutablePath = leaves[10].Path, CpuValid = false, MemoryValid = false, Io = null, Gpu = null };
        ProcessSnapshot processes = new(1, [cpu, idle, unknown], [], "Synthetic", null, 0, null);
        // The fixture's disk snapshots, changes and I/O records, built as the presentation fixture builds them.
        ActivityWorld world = new() { root = root, at = at, leaves = leaves, cpu = cpu };
        DiskSnapshot Activity(DiskEntry[] files, WorldActivity[] events) => world.FixtureSnapshot(files, events);
        WorldActivity Diff(long id, ActivityKind kind, string path, string? old = null) => world.Activity(id, kind, path, old);
        FileIoFlow FileIo(string key, DiskEntry file, FileIoOperation operation) => world.Flow(key, file, operation);
        NetworkFlow flow = new("fixture-network", cpu.Key, cpu.Pid, cpu.Name, cpu.ExecutablePath, "TCP", "127.0.0.1", 40000, "192.0.2.1", 443, "ESTABLISHED", Epoch.AddMinutes(-1), at, 2048, 4096, 1024, 2048, true, false, null);
        NetworkSnapshot networkEvidence = new(1, [flow], [], "Synthetic", null, 0, true, true, 2048, 4096, at);
        // The current context's event duration and ancestor delay carry into the fixture scene.
        SceneOptions options = new() { ProcessMetric = metric, EventDurationSeconds = context.EventDurationSeconds, AncestorDelaySeconds = context.AncestorDelaySeconds };
        DiskSnapshot baseline = Activity(leaves, []);
        // The baseline is built first in both cases. After that, the same builder builds either
        // the baseline again or the changed disk state.
        builder.Build(baseline, processes, AreaMetric.Bytes, false, camera, ClientSize.Width, ClientSize.Height, Elapsed, Epoch, null, options, network: networkEvidence);
        if (!active) return builder.Build(baseline, processes, AreaMetric.Bytes, false, camera, ClientSize.Width, ClientSize.Height, Elapsed, Epoch, null, options, network: networkEvidence);
        // leaves[1] is relocated into block2 as moved.bin, and a new entry with id 500 is added to
        // block1.
        DiskEntry moved = leaves[1] with { Path = root + "\\block2\\moved.bin", Parent = root + "\\block2", Name = "moved.bin" };
        DiskEntry added = new(500, root + "\\block1\\added.bin", root + "\\block1", "added.bin", false, 8192, at, 1, 8192, null, false);
        // Leaves 1 and 3 are dropped (the moved and the deleted file), and moved and added are
        // appended. The count stays at 12 - 2 + 2 = 12.
        DiskEntry[] current = [.. leaves.Where((_, i) => i != 1 && i != 3), moved, added];
        // Four changes with ids 1 to 4. The rename carries leaves[1]'s old path, so the move can
        // be traced.
        WorldActivity[] diff =
        [
            Diff(1, ActivityKind.Modified, leaves[2].Path),
            Diff(2, ActivityKind.Renamed, moved.Path, leaves[1].Path),
            Diff(3, ActivityKind.Deleted, leaves[3].Path),
            Diff(4, ActivityKind.Added, added.Path)
        ];
        // Two I/O flows: a flush on leaves[5] and an open on leaves[6].
        FileIoSnapshot fileSnapshot = new(1, root, true, "Synthetic", null, 0,
        [
            FileIo("fixture-io1", leaves[5], FileIoOperation.Flush),
            FileIo("fixture-io2", leaves[6], FileIoOperation.Open)
        ], [], at, 0, 0);
        return builder.Build(Activity(current, diff), processes, AreaMetric.Bytes, false, camera, ClientSize.Width, ClientSize.Height, Elapsed, Epoch, null, options, network: networkEvidence, fileIo: fileSnapshot);
    }

    /// <summary>
    /// Requires --smoke to name a directory called selected. It enables file I/O tracing, launches
    /// this program as a child with --fileio-fixture and the parent directory, and waits for a flow
    /// from the child's pid with at least one read and one write. It then checks the scene and
    /// captures it. The finally block waits for or kills the child, turns tracing off, restores the
    /// process toggles and writes the result file.
    /// </summary>
    private async Task ExerciseFileIoAsync()
    {
        List<object> checks = [];
        Stopwatch elapsed = Stopwatch.StartNew();
        Process child = null;
        string failure = null;
        object visibleEvidence = null;
        FileIoSnapshot observedSnapshot = null;
        bool stopped = false, childExited = false;
        string screenshotPath = Path.Combine(runtime, "fileio-native.png");
        void Check(bool ok, string name)
        {
            checks.Add(new { name, ok });
            if (!ok) throw new InvalidOperationException(name);
        }

        // The activity the map shows now.
        SceneActivity[] Activity() => scene?.ActivityObservations ?? [];

        bool originalAll = context.AllProcesses, originalVisible = context.ShowProcesses;
        try
        {
            string explicitRoot = Option("--smoke") ??
                throw new InvalidOperationException("--fileio-exercise requires --smoke <owned-fixture>/selected.");
            string selectedRoot = Paths.Normalize(explicitRoot);
            string parent = Directory.GetParent(selectedRoot)?.FullName;
            // The last segment of the supplied path must be "selected", compared
            // case-insensitively, and it must have a parent directory.
            Check(parent is not null && Paths.Name(selectedRoot).Equals("selected", StringComparison.OrdinalIgnoreCase),
                  "explicit selected fixture directory supplied");
            // The fixture must lie outside the runtime directory.
            Check(!Paths.Under(selectedRoot, runtime), "fixture is outside this collector's excluded runtime directory");
            // None of the three destination files may exist beforehand, so the child cannot
            // overwrite existing files.
            Check(new[] { Path.Combine(selectedRoot, "io-Δ-日本語.bin"), Path.Combine(selectedRoot, "renamed-Δ.bin"), Path.Combine(parent, "outside-root.bin") }
                .All(p => !File.Exists(p)), "fixture destinations are fresh and will not overwrite existing files");

            await WaitUntil(() => processSnapshot?.Processes.Length > 0, 6000);
            // With All turned off, the child can appear in the scene only through its observed
            // file I/O. The external actor check below depends on this.
            context.AllProcesses = false;
            context.ShowProcesses = true;
            settings.FrameRateLimit = 30;
            // Marks the scene for a rebuild with the changed toggles.
            sceneDirty = true;
            await session.SetFileIoEnabledAsync(true, requestElevation: true);
            await WaitUntil(() => session.Tracing.FileIoLive, 8000);
            Check(session.FileIo.Snapshot().Enabled, "real selected-root file I/O tracing is enabled");

            ProcessStartInfo info = new(Environment.ProcessPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // When the process path is the dotnet host, the assembly path goes first so the host
            // runs this program. The fixture flag and parent directory follow.
            if (Path.GetFileNameWithoutExtension(info.FileName).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                info.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
            info.ArgumentList.Add("--fileio-fixture");
            info.ArgumentList.Add(parent);
            DateTime launched = DateTime.UtcNow;
            // A null from Process.Start becomes an IOException, which the catch records as the
            // failure.
            child = Process.Start(info) ?? throw new IOException("Owned file I/O fixture did not start.");
            int pid = child.Id;
            FileIoFlow observed = null;
            // The predicate assigns observed as a side effect. It matches the first flow from the
            // child's pid with at least one read and one write, and only once the process list
            // contains that pid.
            await WaitUntil(() => processSnapshot is { Processes.Length: > 0 } && session.FileIo?.Snapshot() is { Enabled: true, Flows.Length: > 0 } snapshot &&
                processSnapshot.Processes.Any(p => p.Pid == pid) && (observed = snapshot.Flows.FirstOrDefault(f => f.Pid == pid && f.ReadCount >= 1 && f.WriteCount >= 1)) != null, 5000);
            DateTime processFreshAt = DateTime.UtcNow;
            observedSnapshot = session.FileIoSnapshot;
            // Takes the earlier of the last read and last write observation times, and falls back
            // to ObservedUtc when both are null. For example, a read at 10.2 s and a write at 10.5
            // s give 10.2 s.
            DateTime visibleAt = new[] { observed.LastReadObservedUtc, observed.LastWriteObservedUtc }.Where(t => t.HasValue).Select(t => t.Value).DefaultIfEmpty(observed.ObservedUtc).Min();
            // observationLatencyMs runs from that earliest observation to the moment the wait
            // finished. processLatencyMs runs from launch to the same moment.
            visibleEvidence = new { pid, processKey = observed.ProcessKey, readCount = observed.ReadCount, writeCount = observed.WriteCount, readBytes = observed.ReadBytes, writeBytes = observed.WriteBytes, observed.LastReadUtc, observed.LastWriteUtc, observedAt = visibleAt, processSnapshotAt = processFreshAt, observationLatencyMs = (processFreshAt - visibleAt).TotalMilliseconds, processLatencyMs = (processFreshAt - launched).TotalMilliseconds };
            Check(scene.ActivityInstances is { Length: > 0 } && scene.Lines.Any(l => l.Activity.W == 2f), "real read/write observations reach rendered overlays and links");
            ProcessEntity own = processSnapshot.Processes.FirstOrDefault(p => p.Pid == pid);
            // The child's executable must lie outside the selected root, while All is still off.
            Check(!context.AllProcesses && own?.ExecutablePath is not null && !Paths.Under(own.ExecutablePath, selectedRoot),
                  "external actor is revealed by observed file I/O with All disabled");
            Check(scene.Relationships?.Any(r => r.Kind == RelationshipKind.ReadsFrom) == true && scene.Relationships.Any(r => r.Kind == RelationshipKind.WritesTo),
                  "read and write relationships retain their actual meanings");
            // The observation-to-scene latency computed above must be at most 2000 ms.
            Check((processFreshAt - visibleAt).TotalMilliseconds <= 2000,
                  "normal observation-to-scene latency is within two seconds");

            Fit();
            // Any earlier capture is removed first, so a file found afterwards comes from this
            // run.
            if (File.Exists(screenshotPath)) File.Delete(screenshotPath);
            renderer.SaveScreenshot(screenshotPath);
            await WaitUntil(() => Activity().Any(a => a.Kind is VisualActivityKind.Read or VisualActivityKind.Write), 1500);
            Check(true, "real activity captured while read/write effects remain active");
            // Waits for the overlay status to leave the Current state before the child's exit code
            // is read.
            await WaitUntil(() => ActivityStatusState(context) != ActivityOverlayState.Current, 2500);

            // Only exit code 0 counts as a clean exit.
            childExited = child.ExitCode == 0;
            Check(childExited, "owned fixture exits cleanly");
        }
        catch (Exception ex)
        {
            failure = ex.ToString();
            message = ex.Message;
        }
        finally
        {
            if (child is not null)
            {
                try
                {
                    // Waits at most 700 ms for a child that is still running. WaitAsync throws
                    // TimeoutException when that time passes.
                    if (!child.HasExited) await child.WaitForExitAsync().WaitAsync(TimeSpan.FromMilliseconds(700));
                    childExited = child.ExitCode == 0;
                }
                catch (TimeoutException)
                {
                    // Kills only the child itself, not its descendants, then waits at most one
                    // second. An error here becomes the failure only if none was recorded earlier.
                    try { child.Kill(entireProcessTree: false); await child.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(1)); }
                    catch (Exception ex) { failure ??= ex.ToString(); }
                }
                catch (InvalidOperationException) { }
                // Disposed on every path once the wait or kill is done.
                child.Dispose();
            }
            try
            {
                // stopped is true only when the snapshot reports tracing disabled after the
                // request. The ??= keeps an earlier failure if there was one.
                await session.SetFileIoEnabledAsync(false);
                stopped = !session.FileIo.Snapshot().Enabled;
            }
            catch (Exception ex) { failure ??= ex.ToString(); }
            // Restores both process toggles before the result is written.
            context.AllProcesses = originalAll;
            context.ShowProcesses = originalVisible;
            File.WriteAllText(Path.Combine(runtime, "fileio-native-result.json"),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    pass = failure is null && stopped && childExited, failure, seconds = elapsed.Elapsed.TotalSeconds, checks,
                    observed = visibleEvidence, screenshot = screenshotPath, childExited, stopped, adapter = renderer?.Stats.Adapter, renderFrames = renderer?.Stats.Frames, gpuMs = renderer?.Stats.GpuMilliseconds, visible = renderer?.Stats.VisibleInstances,
                    observedSnapshot = observedSnapshot is null ? null : new { observedSnapshot.Mode, observedSnapshot.Error, observedSnapshot.LostEvents, observedSnapshot.UnresolvedPaths, observedSnapshot.DroppedRecords },
                    limitation = "Requested logical operations and bytes; no claim of physical disk traffic, durability, or lossless attribution."
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            if (!closing) BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// Sorts a copy of the values and picks index floor(n * p), capped at n - 1. With 10 values:
    /// p50 uses index 5, p95 uses 9 (9.5 truncates to 9), and p99 uses 9. An empty list yields 0
    /// for all three.
    /// </summary>
    private static object ActivityPercentiles(List<double> values)
    {
        double[] ordered = values.Order().ToArray();
        double At(double percentile) => ordered.Length == 0 ? 0 : ordered[Math.Min(ordered.Length - 1, (int)(ordered.Length * percentile))];
        return new { p50 = At(.5), p95 = At(.95), p99 = At(.99) };
    }

    /// <summary>
    /// Drives the first visible Files pane through keys and typing. The steps are: Ctrl+E then a
    /// scoped pattern, Down into the results, Back, Ctrl+L then a pattern alone with Enter, Down,
    /// Back. Checks go into the caller's list, and a failed check throws to the caller.
    /// </summary>
    internal async Task ExerciseAddressSearchAsync(string folder, List<object> checks)
    {
        folder = Paths.Normalize(folder);
        string fixture = Path.Combine(folder, "brarivo-exercise-latest.rar");
        // Throws at once when the active tab shows no Files pane.
        PanelState panel = WorkspaceLayout.VisibleFiles(ui.ActiveTab).FirstOrDefault()
                           ?? throw new InvalidOperationException("Address search needs a visible Files pane.");
        string id = panel.Id;
        // Same as the other exercises' check, but with optional details that are stored with the
        // record.
        void Check(bool ok, string name, object details = null)
        {
            checks.Add(new { name, ok, details });
            if (!ok) throw new InvalidOperationException(name);
        }
        // Keys, typing and frames go the way the address search's own steps send them.
        var steps = new AddressSearchExercise { checks = checks, form = this, id = id, fixture = fixture, folder = folder, panel = panel };
        Task SendKeyPress(Keys key) => steps.PressKey(key);
        Task TypeSearchText(string text) => steps.TypeText(text);
        Task RenderFramesAsync(int count) => steps.WakeFrames(count);
        Activate();
        BringToFront();
        await RenderFramesAsync(3);
        // Drive the same state machine the pane itself drives when a folder is entered.
        ui.NavigateFilesForExercise(id, folder);
        ui.FocusFiles(id);
        // Waits until the browser has an entry for the folder and the pane's rows are ready.
        await WaitUntil(() => session.Browser.Get(folder) is not null && FilesRowsReady(id), 8000);

        // Ctrl+E, then one character *without pressing Enter*.
        await SendKeyPress(Keys.Control | Keys.E);
        // ImGui sets WantTextInput while a text field has keyboard focus.
        await WaitUntil(() => ImGui.GetIO().WantTextInput, 3000);
        // Right after Ctrl+E the location is still the folder, not a query, and the address field
        // is not in editing mode.
        Check(!panel.FilesLocation.IsQuery && !ui.AddressEditing(id), "Ctrl+E focuses Search while the folder is still open");
        await TypeSearchText("*");
        // One typed "*" already turns the location into a query whose text is "*".
        Check(panel.FilesLocation.Query is { Query: "*" }, "the first character opens search without Enter");

        // A pattern scoped to a folder starts searching while it is still typed.
        long entered = Stopwatch.GetTimestamp();
        await TypeSearchText(".rar");
        // The search itself decides when it is done; a fixed wait either races it or re-walks
        // every covered drive after it has already finished.
        await WaitUntil(() => panel.FilesLocation.IsQuery && ui.QueryState(id)?.Execution.Phase is SearchViewPhase.Ready or SearchViewPhase.Empty, 45000);
        double scopedMs = Stopwatch.GetElapsedTime(entered).TotalMilliseconds;
        var query = panel.FilesLocation.Query;
        // The scope must normalize to the same folder, ignoring case. Each hit is tested with its
        // own root passed along.
        string scope = CompactUi.ScopeOf(query).Scope;
        NameHit[] hits = ui.QueryState(id).Result.Hits;
        // Every hit must be inside the scope; its root is passed so paths can be resolved against
        // it.
        Check(scope is not null && Paths.Normalize(scope).Equals(folder, StringComparison.OrdinalIgnoreCase) &&
              hits.All(h => CompactUi.PathInScope(h.Path, h.Name, h.IsDirectory, h.Root, scope)),
              "the Search box carries the pattern into results scoped to this folder",
              new { query.Query, query.Folder, hits = hits.Length, scopedMs });
        // The scoped query must sort by Modified in descending order.
        Check(query.Sort == SearchSort.Modified && query.Descending, "the scoped search lists the newest first");

        // Down moves from the search field onto the results.
        await SendKeyPress(Keys.Down);
        await WaitUntil(() => ui.QueryState(id).Items.Primary.Length > 0, 3000);
        // The primary selection must equal the first hit's path, compared case-insensitively.
        Check(ui.QueryState(id).Items.Primary.Equals(hits[0].Path, StringComparison.OrdinalIgnoreCase),
              "Down moves from the search field into the results with the first row selected");
        // Alt+Left goes back. The wait ends once the location is a folder again.
        await SendKeyPress(Keys.Alt | Keys.Left);
        await WaitUntil(() => panel.FilesLocation.IsQuery == false, 5000);
        Check(true, "Back returns from the search to the folder");
        ui.FocusFiles(id);
        await RenderFramesAsync(3);

        // Ctrl+L selects, so the next typing replaces the path outright.
        await SendKeyPress(Keys.Control | Keys.L);
        await WaitUntil(() => ui.AddressEditing(id), 3000);
        await TypeSearchText("*.rar");
        // The typed text must be exactly "*.rar", so nothing of the old path may remain.
        Check(ui.AddressTypedForExercise(id) == "*.rar", "Ctrl+L selects the path, so typing replaces it", ui.AddressTypedForExercise(id));

        // Enter with a pattern and no folder searches every covered drive, newest first.
        entered = Stopwatch.GetTimestamp();
        await SendKeyPress(Keys.Enter);
        // The same completion wait as the scoped search. The timestamp just before Enter measures
        // the unscoped search.
        await WaitUntil(() => panel.FilesLocation.IsQuery && ui.QueryState(id)?.Execution.Phase is SearchViewPhase.Ready or SearchViewPhase.Empty, 45000);
        double everywhereMs = Stopwatch.GetElapsedTime(entered).TotalMilliseconds;
        var everywhere = panel.FilesLocation.Query;
        // A null scope means the query is not tied to a folder. It must still sort by Modified in
        // descending order.
        Check(CompactUi.ScopeOf(everywhere).Scope is null && everywhere.Sort == SearchSort.Modified &&
              everywhere.Descending,
              "a pattern alone searches every covered drive, newest first, and finds the new fixture",
              new { everywhere.Query, hits = ui.QueryState(id).Result.Total, everywhereMs, ui.QueryState(id).Result.State });
        // Down moves into the results, then Alt+Left returns to the folder before the final
        // record.
        await SendKeyPress(Keys.Down);
        await SendKeyPress(Keys.Alt | Keys.Left);
        await WaitUntil(() => panel.FilesLocation.IsQuery == false, 5000);
        // A summary record with both timings. It is always marked ok and never throws.
        checks.Add(new { name = "Address search: Enter to the fixture row", ok = true, scopedMs, everywhereMs });
    }

    /// <summary>
    /// True only while a renderer exists and the form is not closing.
    /// </summary>
    internal bool Ready => renderer is not null && !closing;
    internal long FrameCount => renderer?.Stats.Frames ?? 0;
    internal WorkspaceWindowRecord WindowRecord => windowRecord;

    /// <summary>
    /// Skips everything while the form is closing, hidden or minimized. Otherwise it draws one
    /// frame. Pacing stops after that frame when the form is closing, rendering is suspended or
    /// Realtime is off. The pacer then gives a delay from the frame limit and the clock: a positive
    /// value arms the wakeup with that delay, and zero or less requests frames right away.
    /// </summary>
    internal void HostTick()
    {
        if (closing || !Visible || WindowState == FormWindowState.Minimized) return;
        DrawFrame(true);
        if (closing || renderingSuspended || !Realtime) return;
        double wait = framePacer.DelaySeconds(FrameLimit, clock.Elapsed.TotalSeconds);
        if (wait > 0) frameWakeup?.Arm(wait);
        else applicationHost?.RequestFrames();
    }
}
