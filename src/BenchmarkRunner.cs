/*
 * Runs six benchmark cases (three record counts, each disk-only then dense) against the live
 * window and writes per-case timing, upload and memory figures to benchmark-result.json plus a
 * screenshot in the runtime folder. Each case builds a model and world off the UI thread, installs
 * an initial scene, then for six seconds sways the camera while preparing replacement scenes on
 * the thread pool. Per-frame numbers arrive through the window's FrameMeasured event into a local
 * handler, which also closes out the one burst injected after two seconds. Any failure writes
 * benchmark-error.txt instead, and FinishBenchmark runs in every outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVo;

public static class BenchmarkRunner
{
    /// <summary>
    /// Cancellation cancels the delays and Task.Run calls, but the resulting exception is caught
    /// below like any other, so it lands in benchmark-error.txt rather than reaching the caller.
    /// </summary>
    public static async Task RunAsync(MainForm window, string runtime, CancellationToken cancellation)
    {
        // 10k→100k→1m spans the expected post-filter visual range. Disk is the hard-capped
        // scenario; dense rows also stress process/network and line/instance budgets.
        var results = new List<object>();
        // Refreshed before each working-set read; disposed when the method exits.
        using var currentProcess = Process.GetCurrentProcess();
        try
        {
            // Any exception, from any case, skips the JSON write entirely, so a result file exists
            // only when all six cases complete.
            foreach (var records in new[] { 10_000, 100_000, 1_000_000 })
            {
                // Prepare once per size so disk-only and dense cases observe the exact same files.
                var modelPreparation = Stopwatch.StartNew();
                var prepared = await Task.Run(() => CreateModel(records), cancellation);
                modelPreparation.Stop();
                // Both modes share the same prepared model for this size.
                foreach (var dense in new[] { false, true })
                {
                    var worldPreparation = Stopwatch.StartNew();
                    // World timestamps come from the window's own clock (epoch plus elapsed
                    // seconds), not wall time.
                    var startedUtc = window.Epoch.AddSeconds(window.Elapsed);
                    var world = await Task.Run(() => BenchmarkWorld.Create(prepared, dense, startedUtc), cancellation);
                    worldPreparation.Stop();
                    var builder = new SceneBuilder();
                    // Every build uses a fixed 1920x1080 viewport and byte-area metric; exceeding
                    // 100,000 instances throws and aborts the whole run.
                    SceneSnapshot Build(BenchmarkWorld value, CameraState view, float elapsed)
                    {
                        var snapshot = builder.Build(value.Disk, value.Processes, AreaMetric.Bytes, true, view, 1920, 1080, elapsed, window.Epoch, null, value.Options, value.Network, null);
                        if (snapshot.Instances.Length > 100_000) throw new InvalidOperationException("Scene exceeded its 100,000-instance budget.");
                        return snapshot;
                    }
                    // Resets the camera so every case starts from the same view; dense cases use a
                    // larger scale.
                    window.Camera.Target = Vector3.Zero; window.Camera.Scale = dense ? 150 : 125; window.Camera.Azimuth = MathF.PI / 4; window.Camera.Elevation = 0.6108653f;
                    // A copy, so the background build sees a fixed camera while the UI keeps
                    // mutating window.Camera.
                    var camera = CopyCamera(window.Camera);
                    float at = window.Elapsed;
                    Task<SceneSnapshot> Prep(CameraState view) => Task.Run(() => Build(world, view, at), cancellation);

                    var initial = Stopwatch.StartNew();
                    var scene = await Prep(camera);
                    initial.Stop();
                    // Upload counted across installing the scene and the one-second settle becomes
                    // initialUploadBytes, separate from the timed window.
                    var initialUploadStart = window.Renderer.Stats.TotalUploadBytes;
                    window.SetBenchmarkModel(prepared);
                    window.SetBenchmarkScene(scene);
                    await Task.Delay(1000, cancellation);
                    var initialUpload = window.Renderer.Stats.TotalUploadBytes - initialUploadStart;
                    // These baselines make frame and upload totals cover only the six-second loop.
                    var firstFrame = window.Renderer.Stats.Frames;
                    var firstUpload = window.Renderer.Stats.TotalUploadBytes;
                    long previousGpuSample = window.Renderer.Stats.GpuSampleCount;
                    var frame = new List<double>();
                    var cadence = new List<double>();
                    var gpu = new List<double>();
                    var preparation = new List<double>();
                    var frameUploads = new List<double>();
                    var burst = new BurstMeasurement();
                    long peakMemory = 0;
                    int maximumVisible = scene.Instances.Length;
                    int preparationCount = 0;
                    bool burstQueued = false;
                    bool waitingForBurst = false;
                    long burstObservedAt = 0;
                    long burstQueuedAt = 0;
                    long burstFrame = 0;
                    // Records every frame's CPU time, present interval and upload bytes, but a GPU
                    // time only when it is positive and the sample counter has advanced since the
                    // last accepted one.
                    void Measured(double cpu, double interval, double gpuTime)
                    {
                        var stats = window.Renderer.Stats;
                        frame.Add(cpu); cadence.Add(interval); frameUploads.Add(stats.UploadBytes);
                        // Skip unchanged snapshots and lost reads (<=0); negative reports are unavailable.
                        if (gpuTime > 0 && stats.GpuSampleCount != previousGpuSample) { gpu.Add(gpuTime); previousGpuSample = stats.GpuSampleCount; }
                        // Burst latency ends at the first frame after burstFrame that uploaded
                        // bytes; e.g. queued at frame 500, a frame 501 with a non-zero upload
                        // stops both clocks.
                        if (waitingForBurst && stats.Frames > burstFrame && stats.UploadBytes > 0)
                        {
                            burst.EnqueueToPresentMs = Stopwatch.GetElapsedTime(burstQueuedAt).TotalMilliseconds;
                            burst.ObservedToPresentMs = Stopwatch.GetElapsedTime(burstObservedAt).TotalMilliseconds;
                            burst.FirstFrameUploadBytes = stats.UploadBytes;
                            waitingForBurst = false;
                        }
                    }
                    var duration = Stopwatch.StartNew();
                    var nextPreparation = 0.0;
                    var nextMemorySample = 0.0;
                    window.FrameMeasured += Measured;
                    try
                    {
                        // Each pass waits about 16 ms, so the loop checks camera, memory and
                        // preparation roughly sixty times a second.
                        while (duration.Elapsed.TotalSeconds < 6)
                        {
                            // Four prepared cameras per second while rendering remains continuous.
                            await Task.Delay(16, cancellation);
                            // Sways azimuth by ±0.08 rad around π/4; the one-radian-per-second
                            // sine completes about one cycle in six seconds.
                            window.Camera.Azimuth = MathF.PI / 4 + (float)Math.Sin(duration.Elapsed.TotalSeconds) * 0.08f;
                            // Peak working set lags reality; ordinary cadence avoids process-handle overhead.
                            if (duration.Elapsed.TotalSeconds >= nextMemorySample)
                            {
                                // Memory is sampled every half second, so peakMemory can miss
                                // short spikes between samples.
                                currentProcess.Refresh();
                                peakMemory = Math.Max(peakMemory, currentProcess.WorkingSet64);
                                nextMemorySample = duration.Elapsed.TotalSeconds + 0.5;
                            }
                            // True only on the first pass at or after two seconds; it bypasses the
                            // quarter-second throttle on the next line.
                            var inject = !burstQueued && duration.Elapsed.TotalSeconds >= 2;
                            // No new scene is prepared until the burst scene has reached a
                            // presented frame, so it cannot be replaced before it is measured.
                            if (waitingForBurst) continue;
                            if (!inject && duration.Elapsed.TotalSeconds < nextPreparation) continue;
                            // Snapshot camera and clock on the UI thread; preparation is concurrent.
                            var copied = CopyCamera(window.Camera); var observedAt = window.Elapsed; var now = window.Epoch.AddSeconds(observedAt);
                            // Yields the next world, its scene, the total stage time and the
                            // data-only time, which stays 0 unless this pass injects.
                            Task<(BenchmarkWorld, SceneSnapshot, double, double)> TimedPreparation()
                            {
                                return Task.Run(() =>
                                {
                                    var stage = Stopwatch.StartNew();
                                    // Starts from the current world; it is replaced only after the
                                    // awaited result returns, so preparations never overlap.
                                    BenchmarkWorld next = world; double dataMilliseconds = 0;
                                    if (inject)
                                    {
                                        var dataStopwatch = Stopwatch.StartNew();
                                        // Queue 1,000 abstract changes: 1,000 files, or dense mode's 500/250/250 split.
                                        var burstResult = next.Burst(now); dataStopwatch.Stop();
                                        // Burst returns the new world followed by the disk,
                                        // process and flow entity counts it changed.
                                        next = burstResult.Item1; dataMilliseconds = dataStopwatch.Elapsed.TotalMilliseconds;
                                        burst.DiskEntities = burstResult.Item2; burst.ProcessEntities = burstResult.Item3; burst.NetworkFlows = burstResult.Item4;
                                    }
                                    else
                                    {
                                        // Advance live activity measurements without adding visual physics events.
                                        next = next.RefreshMeasurements(now);
                                    }
                                    // Built with the camera and clock captured before the task
                                    // started, not the values when it runs.
                                    var built = Build(next, copied, observedAt);
                                    stage.Stop();
                                    return (next, built, stage.Elapsed.TotalMilliseconds, dataMilliseconds);
                                }, cancellation);
                            }
                            // Taken before preparation, so observed-to-present includes data work,
                            // layout, queueing and presentation.
                            if (inject) burstObservedAt = Stopwatch.GetTimestamp();
                            var (nextWorld, nextScene, preparationMs, dataPreparationMs) = await TimedPreparation();
                            world = nextWorld;
                            preparation.Add(preparationMs);
                            preparationCount++;
                            maximumVisible = Math.Max(maximumVisible, nextScene.Instances.Length);
                            if (inject)
                            {
                                burst.DataPreparationMs = dataPreparationMs;
                                burst.ScenePreparationMs = nextScene.LayoutMilliseconds;
                                burst.TotalPreparationMs = preparationMs;
                                // Compares the last installed scene with the burst scene by item
                                // key.
                                burst.ChangedVisibleInstances = ChangedInstances(scene, nextScene);
                                // burstFrame marks the frame count at enqueue so only a later
                                // frame can complete the measurement.
                                burstQueued = true; waitingForBurst = true; burstFrame = window.Renderer.Stats.Frames; burstQueuedAt = Stopwatch.GetTimestamp();
                            }
                            // Scheduling the next preparation 0.25 s after installing one caps
                            // preparation at four per second.
                            scene = nextScene; window.SetBenchmarkModel(world.Disk); window.SetBenchmarkScene(scene); nextPreparation = duration.Elapsed.TotalSeconds + 0.25;
                        }
                        // A burst that never reaches a presented frame within the six seconds
                        // fails the whole run.
                        if (!burst.ObservedToPresentMs.HasValue) throw new InvalidOperationException("The synthetic burst was not submitted to Present during the benchmark.");
                    }
                    finally { window.FrameMeasured -= Measured; }
                    currentProcess.Refresh();
                    // Percentile yields null for an empty list, so cases with no GPU samples
                    // serialize null percentiles; fps divides frames since firstFrame by the
                    // still-running duration stopwatch.
                    results.Add(new { disk = dense ? "disk-process-network" : "disk", records = records, files = prepared.Entries.Length, processes = world.Processes.Processes.Length, flows = world.Network.Flows.Length, visibleInstances = scene.Instances.Length, maximumVisibleInstances = maximumVisible, visibleProcesses = scene.Items.Count(i => i.IsProcess), visibleFlows = scene.Items.Count(i => i.IsNetwork), visibleLines = scene.Lines.Length,
                        modelPreparationMs = modelPreparation.Elapsed.TotalMilliseconds, worldPreparationMs = worldPreparation.Elapsed.TotalMilliseconds, initialSceneMs = initial.Elapsed.TotalMilliseconds, scenePreparations = preparationCount, preparationMedianMs = Percentile(preparation, 0.5), preparationP95Ms = Percentile(preparation, .95), preparationP99Ms = Percentile(preparation, .99),
                        frameSamples = frame.Count, frames = window.Renderer.Stats.Frames - firstFrame, fps = (window.Renderer.Stats.Frames - firstFrame) / duration.Elapsed.TotalSeconds, cpuP50Ms = Percentile(frame, .5), cpuP95Ms = Percentile(frame, .95), cpuP99Ms = Percentile(frame, .99),
                        gpuSamples = gpu.Count, gpuP50Ms = Percentile(gpu, .5), gpuP95Ms = Percentile(gpu, .95), gpuP99Ms = Percentile(gpu, .99), initialUploadBytes = initialUpload, uploadBytes = window.Renderer.Stats.TotalUploadBytes - firstUpload, uploadBytesPerSecond = (window.Renderer.Stats.TotalUploadBytes - firstUpload) / duration.Elapsed.TotalSeconds,
                        frameUploadP95Bytes = Percentile(frameUploads, .95), frameUploadMaxBytes = frameUploads.Count == 0 ? 0 : frameUploads.Max(), presentP50Ms = Percentile(cadence, .5), presentP95Ms = Percentile(cadence, .95), presentP99Ms = Percentile(cadence, .99),
                        workingSetMb = currentProcess.WorkingSet64 / 1048576.0, peakWorkingSetMb = peakMemory / 1048576.0, processLifetimePeakMemoryMb = currentProcess.PeakWorkingSet64 / 1048576.0,
                        burstChangedVisibleInstances = burst.ChangedVisibleInstances, burst, adapter = window.Renderer.Stats.Adapter });
                }
            }
            // Written once after all cases, with the scope note describing how each metric was
            // collected.
            File.WriteAllText(Path.Combine(runtime, "benchmark-result.json"), JsonSerializer.Serialize(new { completedUtc = DateTime.UtcNow, resolution = "1920x1080", scope = "Six synthetic scenarios: disk and dense disk/process/network for 10k/100k/1m logical file records. Larger disk worlds are summarized before rendering; this is not million-file collection or persistence throughput. Six seconds of camera motion per case; scene preparation runs off the UI thread at most four times per second. Burst changes exactly 1,000 source entities: disk-only 1,000 files; dense 500 files, 250 processes, 250 flows. ChangedVisibleInstances reports actual bounded geometry changes. Synthetic observed-to-Present latency includes model preparation, layout, queueing and CPU Present return; it is not collector latency or photon/display latency. CPU submission includes Present. Fresh GPU timestamps bracket scene and ImGui passes, exclude the Present call itself, but can include GPU synchronization/resource stalls. Upload metrics cover scene instance/line buffers, excluding frame constants and ImGui buffers. Case memory peaks are sampled; processLifetimePeakMemoryMb includes prior cases.", results }, new JsonSerializerOptions { WriteIndented = true }));
            // Captures whatever the last case, dense at one million records, left on screen.
            window.Renderer.SaveScreenshot(Path.Combine(runtime, "benchmark-preview.png"));
            await Task.Delay(100, cancellation);
        }
        catch (Exception exception) { File.WriteAllText(Path.Combine(runtime, "benchmark-error.txt"), exception.ToString()); }
        finally { window.FinishBenchmark(); }
    }
    // Percentiles use a simple floor-index convention.
    static double? Percentile(List<double> values, double percentile) { if (values.Count == 0) return null; var sorted = values.OrderBy(v => v).ToArray(); return sorted[Math.Min(sorted.Length - 1, (int)Math.Floor(sorted.Length * percentile))]; }
    /// <summary>
    /// Creates a new instance so later camera changes do not alter a snapshot already handed to a
    /// build.
    /// </summary>
    static CameraState CopyCamera(CameraState value) => new() { Azimuth = value.Azimuth, Elevation = value.Elevation, Scale = value.Scale, Target = value.Target };
    /// <summary>Counts visible rows whose bounds, category, color, or metadata changed.</summary>
    static int ChangedInstances(SceneSnapshot before, SceneSnapshot after)
    {
        // Keyed rather than GPU-order: burst can add/reorder without changing unchanged disk rows.
        var oldByKey = before.Items.Select((item, index) => (item.Key, before.Instances[index])).ToDictionary(x => x.Key, x => x.Item2, StringComparer.Ordinal);
        // Items present before but missing after are not counted; only new keys and rows whose
        // bounds, shape, color or meta differ add one.
        int changed = 0;
        for (int i = 0; i < after.Items.Length; i++)
        {
            var next = after.Instances[i];
            if (!oldByKey.TryGetValue(after.Items[i].Key, out var old) || old.Bounds != next.Bounds || old.Shape != next.Shape || old.Color != next.Color || old.Meta != next.Meta) changed++;
        }
        return changed;
    }
    /// <summary>
    /// Shared by the preparation task, the loop and the frame handler, then serialized whole as the
    /// burst field.
    /// </summary>
    sealed class BurstMeasurement
    {
        public int DiskEntities { get; set; }
        public int ProcessEntities { get; set; }
        public int NetworkFlows { get; set; }
        public int ChangedVisibleInstances { get; set; }
        public double DataPreparationMs { get; set; }
        public double ScenePreparationMs { get; set; }
        public double TotalPreparationMs { get; set; }
        /// <summary>
        /// Remain null until a frame completes the burst; the check after the loop relies on
        /// ObservedToPresentMs.
        /// </summary>
        public double? EnqueueToPresentMs { get; set; }
        public double? ObservedToPresentMs { get; set; }
        /// <summary>
        /// Upload of that single completing frame, not the burst's total upload.
        /// </summary>
        public long FirstFrameUploadBytes { get; set; }
    }
    /// <summary>Builds a synthetic file-record tree of the given size for disk-only and dense-mode measurements.</summary>
    public static DiskSnapshot CreateModel(int records)
    {
        // The per-region child list retains a bounded displayable subset, while true counts and bytes span the full world.
        var entries = new List<DiskEntry>(); long id = 1; long total = 0; const int regions = 100; int per = records / regions;
        for (int r = 0; r < regions; r++)
        {
            // At most 900 items per region become entries, so 1m yields 100 × (900 + placeholder +
            // region) + root = 90,201 entries.
            var path = @"C:\Synthetic\Region-" + r.ToString("D3"); long bytes = 0; int retained = Math.Min(per, 900);
            // Deterministic sizes from 1,024 to 201,023 bytes; e.g. region 0, item 1 is 1,024 + 97
            // = 1,121. All items count toward bytes, retained or not.
            for (int i = 0; i < per; i++) { long size = 1024 + ((i * 97L + r * 211L) % 200000); bytes += size; if (i < retained) entries.Add(new DiskEntry(id++, path + @"\Item-" + i, path, "Item-" + i, false, size, DateTime.UtcNow, 1, size, null, false)); }
            // Region paths are unique, so this sums only this region's retained items.
            long retainedBytes = entries.Where(e => e.Parent == path).Sum(e => e.Bytes);
            // The placeholder uses a negative id (-r-1) that cannot collide with the positive
            // counter and carries the unretained count and bytes, e.g. 9,100 items per region at
            // 1m.
            if (per > retained) entries.Add(new DiskEntry(-r - 1, path + @"\[more items]", path, $"{per - retained:N0} more items", true, 0, null, per - retained, bytes - retainedBytes, null, false));
            // The region entry follows its children and reports all per items and their full byte
            // total.
            entries.Add(new DiskEntry(id++, path, @"C:\Synthetic", "Region-" + r.ToString("D3"), true, 0, null, per, bytes, null, false)); total += bytes;
        }
        // Root entry with an empty parent, covering all records and total bytes.
        entries.Add(new DiskEntry(id++, @"C:\Synthetic", "", "Synthetic world", true, 0, null, records, total, null, false));
        // Keep post-filter counts honest: aggregates describe the scan, while view counts describe retained rows.
        var status = new DiskStatus("Synthetic", @"C:\Synthetic", records + regions + 1L, records, total, 0, 0, false, null, 0, false);
        return new DiskSnapshot(1, @"C:\Synthetic", @"C:\Synthetic", entries.ToArray(), [], status, null);
    }
}
