/*
 * Exposes hooks for benchmark code, keeps the map-label cache, builds a small synthetic event
 * scene, switches filesystem layouts, and runs a scripted check of the browsing layouts.
 * UpdateLabels records the selection, view and time it worked from, then keeps only the label
 * candidates whose anchor projects inside the clip volume. SynchronizeFilesystemView stores the
 * outgoing layout's camera under a root, focus and layout key, restores or defaults the incoming
 * camera, and adds a navigation entry. ExerciseExplorationAsync drives freeze, cancel, layout
 * switching, zoom, navigation, process following and map text in a fixed order, throwing on the
 * first failed check and writing a JSON result on success or failure.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Numerics;
using System.Collections.Concurrent;
using Microsoft.Win32;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// These are read-only hooks for benchmark code. SetBenchmarkScene swaps pendingScene with
    /// Interlocked.Exchange, so a scene written from another thread is published as a whole
    /// reference.
    /// </summary>
    internal GpuRenderer? Renderer => renderer;
    internal CameraState Camera => camera;
    internal float Elapsed => (float)session.ElapsedSeconds;
    internal DateTime Epoch => epoch;
    internal void SetBenchmarkScene(SceneSnapshot value) => Interlocked.Exchange(ref pendingScene, value);

    private void UpdateLabels()
    {
        // The selection, the view tuple and the clock time are stored together with the labels, so
        // they describe the exact state the labels were computed from.
        labelSelection = selectedKey;
        labelView = LabelView();
        labelUpdated = clock.Elapsed.TotalSeconds;
        // The view-projection uses the canvas aspect, so the visibility test matches what is drawn
        // at this canvas size.
        var view = camera.ViewProjection(Canvas.Aspect);
        labels = MapTextPolicy.Candidates(scene, selectedKey, hovered?.Key, item =>
        {
            // An anchor passes only if it is in front of the camera (W > 0), has a depth between 0
            // and W, and falls within -1..1 after the divide. For example, clip (0.5, 0.2, 3, 4)
            // gives X/W = 0.125 and passes, while W = -1 fails at once.
            var projected = Vector4.Transform(new System.Numerics.Vector4(LabelAnchor(item), 1), view);
            return projected.W > 0 && projected.Z >= 0 && projected.Z <= projected.W &&
                   Math.Abs(projected.X / projected.W) <= 1 && Math.Abs(projected.Y / projected.W) <= 1;
        });
        // labelPlaces is rebuilt from scratch on each call. It holds folders only, with process
        // and network items left out, keyed by path; TryAdd keeps the first item when two share a
        // path.
        labelPlaces.Clear();
        foreach (var item in scene?.Items ?? Array.Empty<SceneItem>())
            if (item.IsDirectory && !item.IsProcess && !item.IsNetwork) labelPlaces.TryAdd(item.Path, item);
    }

    /// <summary>
    /// The tuple holds every camera and canvas input to the projection used above, so equal tuples
    /// mean the same view.
    /// </summary>
    private (System.Numerics.Vector3, float, float, float, CanvasRect) LabelView() =>
        (camera.Target, camera.Scale, camera.Azimuth, camera.Elevation, Canvas);

    private static System.Numerics.Vector3 LabelAnchor(SceneItem item)
    {
        // A recorded anchor wins. Otherwise the label sits 0.2 above the box centre: box
        // (0,0,0)-(4,1,2) gives (2, 0.7, 1).
        var recorded = item.LabelAnchor;
        return recorded ?? (item.Minimum + item.Maximum) / 2f + new System.Numerics.Vector3(0, .2f, 0);
    }

    /// <summary>
    /// BeginInvoke queues Close on the form's thread, so this can be called from a worker thread.
    /// </summary>
    internal void FinishBenchmark() => BeginInvoke(Close);

    /// <summary>
    /// Builds an in-memory scene with a root folder, a child folder, a file inside it, a process
    /// and an endpoint. The boxes stack in height (0-0.2, 0.3-0.5, 0.6-0.8), so the file sits above
    /// its folders. It returns the scene, a matching disk snapshot with one Modified activity on
    /// the file, and the file, folder and root items.
    /// </summary>
    private (SceneSnapshot Graph, DiskSnapshot Buffer, SceneItem File, SceneItem Parent, SceneItem Root) EventHighlightFixture(DateTime observed, float duration, float delay)
    {
        var root = Path.Combine(runtime, "synthetic-event-world");
        // A local factory for disk items. Each identity comes from EntityIdentity.Disk over the
        // fixture root and the item's id, and the trailing arguments match those of the other
        // items apart from the process and network flags set below.
        SceneItem Item(long id, string path, bool folder, System.Numerics.Vector3 minimum, System.Numerics.Vector3 maximum) =>
            new(id, EntityIdentity.Disk(root, false, id)!.Value, Paths.Name(path), path, folder, minimum, maximum,
                false, false, false, null, null, false, 0, null, null, 1, null, 0, false, null);
        var folder = Path.Combine(root, "folder");
        var file = Path.Combine(folder, "file.bin");
        var tree = Item(1, root, true, new(-30, 0, -20), new(30, .2f, 20));
        var child = Item(2, folder, true, new(-21, .3f, -13), new(21, .5f, 13));
        var leaf = Item(3, file, false, new(-10, .6f, -6), new(10, .8f, 6));
        var process = new SceneItem(4, "process:highlight-fixture", "Static process", "", false, new(37, .3f, -3), new(43, .8f, 3), true, false, false, null, null, false, 0, null, null, 1, null, 0, false, null);
        var endpoint = new SceneItem(5, "endpoint:highlight-fixture", "Static endpoint", "", false, new(-43, .3f, -3), new(-37, .8f, 3), false, false, false, null, null, true, 0, null, null, 1, null, 0, false, null);
        var items = new[] { tree, child, leaf, process, endpoint };
        // GPU instances are derived directly from the items. Bounds hold X, Z, width and depth, so
        // the root gives (-30, -20, 60, 40); Shape holds the base height and thickness; Meta.W is
        // 0 for disk, 1 for process and 2 for network.
        var gpu = items.Select(i => new GpuInstance
        {
            Bounds = new(i.Minimum.X, i.Minimum.Z, i.Maximum.X - i.Minimum.X, i.Maximum.Z - i.Minimum.Z),
            Shape = new(i.Minimum.Y, i.Maximum.Y - i.Minimum.Y, 10, 0),
            Color = i.IsProcess ? ThemeColors.Process : i.IsNetwork ? ThemeColors.Network : i.IsDirectory ? ThemeColors.Disk : ThemeColors.File,
            Meta = new(i.Id, 0, i.IsProcess ? .8f : .4f, (float)(i.IsProcess ? 1 : i.IsNetwork ? 2 : 0)),
            Signal = new(.05f, 0, 0, 3)
        }).ToArray();
        // The disk entries mirror the three disk items with the same ids and parent chain, all
        // observed at the given time.
        var entries = new[]
        {
            new DiskEntry(1, root, Paths.Parent(root), Paths.Name(root), true, 0, observed, 1, 4096, null, false),
            new DiskEntry(2, folder, root, "folder", true, 0, observed, 1, 4096, null, false),
            new DiskEntry(3, file, folder, "file.bin", false, 4096, observed, 1, 4096, null, false)
        };
        // The single activity marks the file as modified and references the leaf's key, which ties
        // the event to the drawn file box.
        var world = new WorldActivity(1, ActivityKind.Modified, file, null, observed, observed, "filesystem", "", null,
            new ActivityReference(leaf.Key, null, null, null));
        var disk = new DiskSnapshot(1, root, root, entries, new[] { world }, new DiskStatus("Synthetic", root, 3, 1, 4096, 0, 0, false, null, 0, false));
        var snapshot = new SceneSnapshot(1, gpu, Array.Empty<SceneLine>(), items, root, root, 3, 0);
        // Event timing is set afterwards with a with expression, so the caller chooses the
        // duration, the ancestor delay and the visual time.
        snapshot = snapshot with { EventDurationSeconds = duration, AncestorDelaySeconds = delay, EventVisualUtc = observed };
        return (snapshot, disk, leaf, child, tree);
    }

    private void SynchronizeFilesystemView()
    {
        // Nothing happens unless the UI's requested layout differs from the one presented.
        if (presentedFilesystemView == ui.FilesystemView) return;
        // The outgoing camera is saved under the upper-cased root and focus plus the old layout,
        // so paths that differ only in case share a slot. Scene values are preferred, with session
        // values as the fallback.
        filesystemCameras[((scene?.Root ?? session.Status.Root).ToUpperInvariant(), (scene?.Focus ?? session.Focus).ToUpperInvariant(), presentedFilesystemView)] = new()
        { Target = camera.Target, Scale = camera.Scale, Azimuth = camera.Azimuth, Elevation = camera.Elevation };
        // Navigation is saved while presentedFilesystemView still names the old layout.
        SaveNavigation();
        presentedFilesystemView = ui.FilesystemView;
        // The incoming camera comes from an earlier visit with the same root, focus and layout.
        // Failing that, it uses a per-layout default, and layouts without a default get a plain
        // CameraState.
        var saved = filesystemCameras.GetValueOrDefault((session.Status.Root.ToUpperInvariant(), session.Focus.ToUpperInvariant(), presentedFilesystemView))
                    ?? presentedFilesystemView switch
                    {
                        FilesystemViewMode.FolderBands => new CameraState { Azimuth = 0, Elevation = MathF.PI / 2, Scale = 80, Target = new(0, 0, 16) },
                        FilesystemViewMode.TreeV => new CameraState { Azimuth = .7853982f, Elevation = .6108653f, Scale = 420, Target = Vector3.Zero },
                        _ => new CameraState()
                    };
        // Fields are copied one by one, so the cached CameraState object is never modified by
        // later camera movement.
        camera.Target = saved.Target; camera.Scale = saved.Scale; camera.Azimuth = saved.Azimuth; camera.Elevation = saved.Elevation;
        // Pending exploration focus and TreeV root framing from the old layout are dropped, and
        // the restore flags are raised for the frames that follow.
        initialFit = true;
        restoringCamera = true;
        explorationFocusPending = null;
        treeVRootFramePending = null;
        // A negative navigationIndex means no history is kept. Otherwise the layout change becomes
        // a new entry, and history is capped at 64: 65 entries at index 64 become 64 entries at
        // index 63.
        if (navigationIndex >= 0)
        {
            navigation.Add(CurrentNavigation());
            navigationIndex = navigation.Count - 1;
            if (navigation.Count > 64) { navigation.RemoveAt(0); navigationIndex--; }
            SaveNavigation();
        }
        while (filesystemCameras.Count > 16) filesystemCameras.Remove(filesystemCameras.Keys.First());
        // CameraChanged runs last, after every camera field and flag has been set.
        CameraChanged();
    }

    /// <summary>
    /// Each check either appends its name or throws with it, so checks lists only what passed
    /// before a failure. The catch writes that list together with a state dump.
    /// </summary>
    private async Task ExerciseExplorationAsync()
    {
        var checks = new List<string>();
        var samples = new List<object>();

        void check(bool passed, string name)
        {
            // The failed check's name becomes the exception message, which the catch copies into
            // message and into the JSON result.
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        // The layout steps: frames, a layout switch through the map's own menu, the process layer.
        var steps = new ExplorationSteps { checks = checks, owner = this };
        Task settle(int count) => steps.WaitFramesAsync(count);
        Task SetFilesystemView(FilesystemViewMode mode) => steps.SwitchLayoutAsync(mode);
        Task EnableProcessLayer() => steps.ApplyAndSettleAsync(steps.ShowAllProcesses);
        // TreeV's links are locked to its drawn folders: every line bound once, between visible folders.
        bool HasLockedTreeVGeometry() => steps.LinesBoundToDirectories();
        bool isHexagon(VisibleGeometry g) => g.Shape.W == TreeVNodeShape;
        // The frames that take the newest process snapshot into the map before it is read.
        void WriteProcessSource(int frames)
        {
            for (int frame = 0; frame < frames; frame++) DrawFrame(false);
        }
        // A step run on the window's thread between frames; a step that saves a picture is handed
        // this exercise's screenshot path.
        Task onMain(Delegate step)
        {
            // RunContinuationsAsynchronously keeps the awaiting code from resuming inside the UI
            // callback when SetResult runs.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvoke(() =>
            {
                try
                {
                    // The renderer context is activated first, so any drawing or screenshot call
                    // inside the step targets it.
                    renderer?.ActivateContext();
                    // A string-taking step is treated as the screenshot saver. Any other step must
                    // be a parameterless Action, or the cast throws and the task faults.
                    if (step is Action<string> save) save(Path.Combine(runtime, "exploration-native.png"));
                    else ((Action)step)();
                    done.SetResult(true);
                }
                catch (Exception error) { done.SetException(error); }
            });
            return done.Task;
        }

        try
        {
            // Waits up to 15 s for a scene in an exploration layout before running any check.
            await WaitUntil(() => scene is not null && FilesystemViews.IsExploration(scene.FilesystemView), 15000);
            check(session.Status.ProcessPathsOnly && session.Status.Provisional, "browsing layouts use partial metadata discovery");
            // Freeze is turned on and the camera is then moved. While frozen, the folder request
            // count must stay the same and the status text must report the hold.
            ui.ToggleFreeze();
            await settle(3);
            await Task.Delay(500);
            var frozenRequests = session.ExplorationFolderCount;
            camera.Scale = 1200; CameraChanged();
            await settle(3);
            await Task.Delay(600);
            check(session.ExplorationFolderCount == frozenRequests && ui.ExplorationStatusText == "Discovery held by Freeze", "Freeze keeps discovery paused while the camera moves");
            ui.ToggleFreeze();
            await onMain(renderer!.SaveScreenshot);
            // Cancelling the scan fixes the generation, entry count and request count captured
            // below, so every later layout switch can be compared against them.
            session.CancelScan();
            await WaitUntil(() => session.Status.Phase == "Cancelled", 8000);
            await settle(3);
            check(ui.ExplorationStatusText == "Discovery paused - Rescan to resume", "paused discovery has an explicit resume instruction");
            var generation = session.Generation;
            var discovered = session.DiskSnapshot.Entries.Length;
            var requested = session.ExplorationFolderCount;
            // Four frames pull the newest process snapshot into the map before the first layout is
            // checked.
            await onMain(() => WriteProcessSource(4));
            foreach (var mode in new[] { FilesystemViewMode.Exploration, FilesystemViewMode.NestedCircles, FilesystemViewMode.FolderBands, FilesystemViewMode.TreeV })
            {
                await SetFilesystemView(mode);
                await onMain(() => WriteProcessSource(4));
                check(session.Generation == generation && session.DiskSnapshot.Entries.Length == discovered && session.ExplorationFolderCount == requested, FilesystemViews.DisplayName(mode) + " switches presentation without reopening the source");
                // TreeV may show up to 8192 regions and must have its locked folder links. The
                // other layouts are capped at 512 and must draw no lines.
                check(GeometryVisible.Length > 1 && GeometryVisible.Length <= (mode == FilesystemViewMode.TreeV ? 8192 : 512) && (mode == FilesystemViewMode.TreeV ? HasLockedTreeVGeometry() : scene!.Lines.Length == 0), FilesystemViews.DisplayName(mode) + " draws bounded hierarchy regions with the layout's expected links");
                // Each layout tags its regions through Shape.W, with TreeV using TreeVNodeShape.
                // Exploration instead requires Signal.W of at least 1.5.
                check(GeometryVisible.All(i => mode switch
                {
                    FilesystemViewMode.FolderBands => i.Shape.W == 11,
                    FilesystemViewMode.NestedCircles => i.Shape.W == 10,
                    FilesystemViewMode.TreeV => isHexagon(i),
                    _ => i.Signal.W >= 1.5f
                }), FilesystemViews.DisplayName(mode) + " publishes the correct picking and highlight shapes");
                // Footprints are recorded before zooming, so regions that survive the zoom can be
                // compared exactly.
                var before = GeometryVisible.ToDictionary(i => i.Key, i => (i.Minimum, i.Maximum));
                renderer!.SaveScreenshot(Path.Combine(runtime, "layout-" + mode + ".png"));
                await settle(3);
                // Only NestedCircles gets the highlight check. With the view frozen, a write on a
                // parent and a read on its child are injected into the motion target, and the
                // saved target is put back afterwards.
                if (mode == FilesystemViewMode.NestedCircles)
                {
                    ui.ToggleFreeze();
                    await settle(3);
                    var saved = processMotion.Target;
                    // GeometryVisible.First(_ => true) simply takes the first visible item to act
                    // as the parent. The child is the first other item whose path lies under that
                    // parent.
                    var parent = GeometryVisible.First(_ => true);
                    var child = GeometryVisible.First(i => i.Key != parent.Key && Paths.Under(i.Path, parent.Path));
                    // Both activities are stamped at the frozen moment, so they are current on the
                    // frozen clock.
                    var at = session.Epoch.AddSeconds(frozenElapsed);
                    SceneActivity Activity(SceneItem item, VisualActivityKind kind) => new(item.Key, new EntityIdentity(item.Key), kind,
                        item.Minimum, item.Maximum, EventHighlightColors.For(kind), at, at, 7, RegionShape: item.RegionShape);
                    var activity = new[] { Activity(parent, VisualActivityKind.Write), Activity(child, VisualActivityKind.Read) };
                    var synthetic = saved with
                    {
                        ActivityObservations = activity,
                        ActivityInstances = new InstrumentActivityStyle().Encode(activity, session.Epoch, context.EventDurationSeconds, at)
                    };
                    processMotion.SetTarget(synthetic, frozenElapsed);
                    // sceneUploadPending is set after each target change so that the altered
                    // instances get uploaded.
                    sceneUploadPending = true;
                    renderer!.SaveScreenshot(Path.Combine(runtime, "layout-circle-highlights.png"));
                    await settle(3);
                    var observed = scene!.ActivityInstances;
                    // Exactly two activity instances must appear, and both must carry Signal.Z ==
                    // 1.
                    check(observed != null && observed.Length == 2 && observed.All(o => o.Signal.Z == 1), "circle parent and child activity use clipped surface overlays");
                    processMotion.SetTarget(saved, frozenElapsed);
                    sceneUploadPending = true;
                    ui.ToggleFreeze();
                    await settle(3);
                }
                // CPU and GPU frame times are collected over 20 frames, and the handler is removed
                // in finally. DefaultIfEmpty makes an empty list average to 0 instead of throwing.
                var frameCpu = new List<double>();
                var frameGpu = new List<double>();
                Action<double, double, double> measured = (cpu, gpu, _) => { frameCpu.Add(cpu); frameGpu.Add(gpu); };
                FrameMeasured += measured;
                try
                {
                    await settle(20);
                }
                finally
                {
                    FrameMeasured -= measured;
                }
                samples.Add(new { Mode = FilesystemViews.DisplayName(mode), Visible = before.Count, DiskKnown = discovered, Lines = scene!.Lines.Length, CpuMs = frameCpu.DefaultIfEmpty().Average(), GpuMs = frameGpu.DefaultIfEmpty().Average() });
                // Scale is multiplied by four and later divided back, so the next mode starts at
                // the original scale. Fewer visible regions afterwards shows that summaries
                // replaced detail.
                await onMain(() => { camera.Scale *= 4; CameraChanged(); });
                await WaitUntil(() => GeometryVisible.Length < before.Count, 8000);
                check(GeometryVisible.Length < before.Count, FilesystemViews.DisplayName(mode) + $" replaces distant detail with folder summaries (shown {GeometryVisible.Length} vs {before.Count}, known {session.DiskSnapshot.Entries.Length}, requested {session.ExplorationFolderCount}, phase {session.Status.Phase}, view {scene?.FilesystemView})");
                // Regions present both before and after the zoom must keep identical minimum and
                // maximum corners.
                check(GeometryVisible.Where(i => before.ContainsKey(i.Key)).All(i => before[i.Key] == (i.Minimum, i.Maximum)), FilesystemViews.DisplayName(mode) + " keeps retained anchors stable during zoom");
                await onMain(() => { camera.Scale /= 4; CameraChanged(); });
            }
            // The navigation checks run in Exploration and open the first visible folder that is
            // not the root.
            await SetFilesystemView(FilesystemViewMode.Exploration);
            var opened = GeometryVisible.First(i => i.IsDirectory && !i.IsProcess && !string.Equals(i.Path, session.Status.Root, StringComparison.OrdinalIgnoreCase));
            NavigateTo(opened.Path);
            await WaitUntil(() => scene?.FocusItem?.Key == opened.Key, 8000);
            await settle(3);
            var focus = scene!.FocusItem;
            // The opened folder must keep its key and be at least 90 units wide.
            check(focus != null && focus.Key == opened.Key && focus.Maximum.X - focus.Minimum.X >= 90, "opening a folder preserves identity and gives its contents readable space");
            // One step back must return focus to the root.
            NavigateHistory(-1);
            await WaitUntil(() => scene?.Focus == session.Status.Root, 8000);
            check(scene!.Focus == session.Status.Root, "Back restores the parent map and camera");
            await EnableProcessLayer();
            await WaitUntil(() => session.ProcessSnapshot.Processes.Length > 0, 15000);
            await onMain(() => WriteProcessSource(4));
            // The test waits for this process's own pid so that it can follow itself.
            await WaitUntil(() => session.ProcessSnapshot.Processes.Any(p => p.Pid == Environment.ProcessId), 8000);
            var current = session.ProcessSnapshot.Processes.First(p => p.Pid == Environment.ProcessId);
            ui.StartSpectating(current, SpectateKind.Process, FollowFileMode.All);
            await WaitUntil(() => session.Investigation.Spectate?.Target.Identity == current.Key, 5000);
            // The follow target and the process layer must both survive every layout switch.
            foreach (var mode in new[] { FilesystemViewMode.NestedCircles, FilesystemViewMode.FolderBands, FilesystemViewMode.TreeV, FilesystemViewMode.Exploration })
            {
                await SetFilesystemView(mode);
                check(session.Investigation.Spectate?.Target.Identity == current.Key && scene!.Items.Any(i => i.IsProcess), FilesystemViews.DisplayName(mode) + " retains the followed process and process layer");
            }
            // Switching to following writes must leave file I/O tracing off and must not start a
            // helper process.
            session.SetInvestigation(session.InvestigationRequest with { FollowFiles = FollowFileMode.Written });
            await WaitUntil(() => session.InvestigationRequest.FollowFiles == FollowFileMode.Written, 5000);
            await settle(3);
            check(!session.FileIoSnapshot.Enabled && !session.Tracing.HelperProcessId.HasValue, "following writes does not silently start tracing or request elevation");
            // File following is reset and spectating is cleared before the map text check.
            session.SetInvestigation(session.InvestigationRequest with { FollowFiles = FollowFileMode.All, Spectate = null });
            await onMain(() => ui.SetMapText(false));
            check(DrawnMapLabelCount == 0, "all layouts respect the master map text setting");
            await onMain(() => ui.SetMapText(true));
            // The adapter name must contain a fixed vendor string, and at least one instance must
            // be visible.
            check(renderer!.Stats.Adapter.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) && renderer.Stats.VisibleInstances > 0, "the four browsing layouts render on the hardware adapter");
            // The success result lists every passed check, the per-layout samples and the adapter
            // name.
            File.WriteAllText(Path.Combine(runtime, "exploration-native-result.json"), JsonSerializer.Serialize(
                new { Passed = true, Checks = checks, Samples = samples, Adapter = renderer.Stats.Adapter },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception error)
        {
            // On failure the error text is kept, a screenshot is saved if a renderer exists, and
            // the JSON carries scene, session and window state. Null-conditional access keeps the
            // dump from throwing when the scene or renderer is missing.
            message = error.Message;
            renderer?.SaveScreenshot(Path.Combine(runtime, "exploration-native-failure.png"));
            File.WriteAllText(Path.Combine(runtime, "exploration-native-result.json"), JsonSerializer.Serialize(
                new
                {
                    Passed = false,
                    Checks = checks,
                    Samples = samples,
                    Error = error.ToString(),
                    ExplorationView = scene?.ExplorationView,
                    session.Message,
                    session.Status,
                    session.Generation,
                    Root = scene?.Root,
                    Focus = scene?.Focus,
                    SceneView = scene?.FilesystemView,
                    Revision = scene?.Revision,
                    UiView = ui.FilesystemView,
                    ui.Frozen,
                    WindowState = WindowState.ToString(),
                    Frames = renderer?.Stats.Frames,
                    renderingSuspended,
                    frameInProgress,
                    closing,
                    session.Opening,
                    Entries = session.DiskSnapshot.Entries.Length,
                    explorationFocusPending,
                    treeVRootFramePending,
                    restoringCamera
                },
                new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
