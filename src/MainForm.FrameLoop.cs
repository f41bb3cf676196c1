using ImGuiNET;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Numerics;
using System.Security.Principal;
using System.Linq;
using System.IO.Pipes;
using System.Windows.Forms;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    protected override void OnActivated(EventArgs e)
    {
        if (!closing && !IsDisposed)
        {
            renderer?.ActivateContext();
            windowActive = true;
            SyncModifiers();
            ui.RefreshRecycleBin();
            applicationHost?.Focused(this);
        }
        base.OnActivated(e);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        windowActive = false;
        ReleaseKeys();
        base.OnDeactivate(e);
    }

    // Cached so the hot frame path does not allocate a 220-byte DEVMODE buffer per frame.
    private void NoteDisplay(bool changed = false)
    {
        if (!IsHandleCreated)
        {
            return;
        }
        // The handle's current screen can differ after the window moves between monitors, so the
        // name is compared each time instead of cached once.
        var name = Screen.FromHandle(Handle).DeviceName;
        // The query is skipped while the window stays on the same display unless the caller
        // reports a display change.
        if (name == displayName && !changed)
        {
            return;
        }
        displayName = name;
        displayHz = DisplayRefresh(name);
    }

    /// <summary>
    /// Reads the current mode of the named display into a 220-byte DEVMODE buffer; returns 0 when
    /// the query fails, which callers treat as "refresh rate unknown".
    /// </summary>
    private static int DisplayRefresh(string device)
    {
        var devMode = new byte[220];
        // The structure-size field sits at byte 68 and must hold the buffer length before the
        // call, or the API rejects the buffer.
        BitConverter.TryWriteBytes(devMode.AsSpan(68), (ushort)devMode.Length);
        // Mode -1 asks for the current settings rather than an enumerated mode; the refresh rate
        // is read back from byte 184 of the filled buffer.
        try
        {
            return EnumDisplaySettingsW(device,
                -1, devMode)
                ? BitConverter.ToInt32(devMode, 184) : 0;
        }
        // Without user32 (Mono elsewhere) the mode can't be read either.
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return 0;
        }
    }

    private void OnApplicationIdle(object? sender, EventArgs e)
    {
        bool drawn = false;
        // Draws back-to-back only while no window message is queued; any pending input or paint
        // message ends the loop so the message pump stays responsive.
        while (!closing && !frameInProgress && !renderingSuspended && renderer != null &&
               WindowState != FormWindowState.Minimized && Realtime &&
               !MessageQueued(drawn))
        {
            FramePacer chosen = framePacer;
            int budget = FrameLimit;
            double now = clock.Elapsed.TotalSeconds;
            // A positive delay means the frame limit has not elapsed yet; the wakeup is armed once
            // and the loop returns, rather than spinning until the time arrives.
            double delay = chosen.DelaySeconds(budget, now);
            if (delay > 0)
            {
                frameWakeup?.Arm(delay);
                return;
            }
            DrawFrame(true);
            drawn = true;
        }
    }

    private static bool noPeek;

    /// <summary>
    /// Whether a window message waits. Without user32 (Mono elsewhere) the queue can't be peeked:
    /// a frame drawn in this idle pass then counts as one, so each pass draws once and the loop's
    /// next message, or the armed wakeup, brings the next frame.
    /// </summary>
    private static bool MessageQueued(bool drawn)
    {
        if (!noPeek)
            try { return PeekMessage(out _, 0, 0, 0, 0); }
            catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { noPeek = true; }
        return drawn;
    }

    private void WakeFrame(bool mapOnlyAllowed = false)
    {
        if (closing || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        // Under the application host, frames are requested from the host instead of being posted
        // to this form's own queue.
        if (applicationHost != null)
        {
            applicationHost.RequestFrames();
            return;
        }
        try
        {
            // Posted rather than drawn inline so the frame runs after the current message finishes
            // and cannot re-enter a frame already in progress.
            BeginInvoke(new Action(() =>
            {
                if (!closing && !renderingSuspended && WindowState != FormWindowState.Minimized)
                {
                    DrawFrame(mapOnlyAllowed);
                }
            }));
        }
        catch (InvalidOperationException)
        {
            // Shutdown closed the handle between the checks. Nothing needs a frame.
        }
    }

    private async Task OpenFolder(string root)
    {
        // Opening a folder while frozen would replace the held scene, so the request is refused
        // and only a message is shown.
        if (ui.Frozen)
        {
            message = "Return to Live before opening another folder.";
            return;
        }
        ui.ClearSelection();
        restoringCamera = false;
        initialFit = false;
        await session.OpenFolderAsync(root);
    }

    private void SetFocus(string path)
    {
        ui.ClearSelection();
        session.SetFocus(path);
        restoringCamera = false;
        // Only exploration views wait for the focused scene so they can frame it; other views keep
        // the current camera.
        initialFit = FilesystemViews.IsExploration(ui.FilesystemView);
        if (initialFit)
        {
            explorationFocusPending = path;
        }
        CameraChanged();
    }

    private void SelectEntry(DiskEntry entry) => ui.SelectEntry(entry);
    private void CancelScan() => session.CancelScan();
    private void SaveSettings() => session.SaveSettings();

    private void Fit()
    {
        // Fit always resets the view to a 45° azimuth and an elevation of about 35° before framing
        // the bounds.
        camera.Azimuth = MathF.PI * 0.25f;
        camera.Elevation = 0.6108653f;
        // Prefers the motion target, where items are heading, over the mid-animation display;
        // while rendering is suspended only the displayed scene is used.
        SceneItem[]? fitItems = renderingSuspended ? scene?.Items : processMotion.Target?.Items ?? scene?.Items;
        if (fitItems is { Length: > 0 } items)
        {
            // Bounds are the union of all item boxes, taken axis by axis across the whole array.
            var min = new Vector3(items.Min(i => i.Minimum.X), items.Min(i => i.Minimum.Y), items.Min(i => i.Minimum.Z));
            var max = new Vector3(items.Max(i => i.Maximum.X), items.Max(i => i.Maximum.Y), items.Max(i => i.Maximum.Z));
            camera.FitBounds(min, max, Canvas.Aspect);
        }
        else
        {
            camera.Target = Vector3.Zero;
            // With no items there are no bounds to fit, so the camera falls back to the origin at
            // a fixed scale.
            camera.Scale = 125;
        }
        CameraChanged();
    }

    private void CameraChanged()
    {
        // Every camera change is saved to the workspace and dirties the scene so labels and
        // indicators are rebuilt for the new view.
        session.Workspace.CaptureCamera(camera);
        session.MarkSceneDirty();
        lastInput = clock.Elapsed.TotalSeconds;
        if (!closing && WindowState != FormWindowState.Minimized)
        {
            // Shortens the tick wait to 1 ms so the next frame follows soon; DrawFrameCore puts it
            // back to 100 ms.
            timer.Interval = 1;
        }
        // Clears the renderer's accumulated history on the next frame, since it no longer matches
        // the moved camera.
        historyClearPending = true;
    }

    private void DrawFrame(bool mapOnlyAllowed = false)
    {
        // Guards against re-entry, for example when a modal loop or nested message pump draws
        // again during a frame.
        if (frameInProgress)
        {
            return;
        }
        renderer?.ActivateContext();
        frameInProgress = true;
        try
        {
            DrawFrameCore(mapOnlyAllowed);
        }
        finally
        {
            // Reset in finally so an exception inside the frame cannot leave drawing locked out
            // forever.
            frameInProgress = false;
            if (pendingNativeDialog != null && !closing)
            {
                // Native file/folder dialogs throw under AppHost when shown from
                // an ImGui button. Open after the canvas's save/move branch.
                BeginInvoke(new Action(DispatchNativeDialog));
            }
            // Immediate file work already ignored ImGui input that arrived while
            // the worker ran; handle requests that arrived during this frame on
            // a fresh UI pass instead of waiting for unrelated mouse movement.
            if (ui.HasCommands && !closing)
            {
                BeginInvoke(new Action(() =>
                {
                    renderer?.ActivateContext();
                    ui.DispatchCommandsAsync();
                }));
            }
        }
    }

    private void DrawFrameCore(bool mapOnlyAllowed)
    {
        // This guard has to come before TryBegin, so that a skipped frame does not use up the
        // pacer's slot.
        if (renderer == null || closing || renderingSuspended || WindowState == FormWindowState.Minimized)
        {
            return;
        }
        // The timer and formula-task continuations can be delayed independently.
        // Enforce the selected ceiling here, at the common presentation point,
        // preserving at most one pending correction timer across both sources.
        double now = clock.Elapsed.TotalSeconds;
        int budget = FrameLimit;
        if (!framePacer.TryBegin(budget, now))
        {
            frameWakeup?.Arm(framePacer.DelaySeconds(budget, now));
            return;
        }
        var frameWatch = Stopwatch.StartNew();
        var elapsed = (float)session.ElapsedSeconds;
        var frameInterval = elapsed - previousFrame;
        previousFrame = elapsed;
        SynchronizeFilesystemView();
        session.UpdateView(camera, (int)Math.Max(1, Canvas.Width), (int)Math.Max(1, Canvas.Height),
            ui.SceneOptions(hovered?.Key));
        // A scene handed over directly is preferred; otherwise whatever the session has ready is
        // taken. The swap clears the slot so each scene is consumed only once.
        var liveScene = System.Threading.Interlocked.Exchange(ref pendingScene, null) ?? session.TakePendingScene();

        // Sustained low-volume event arrivals must not convert every frame into a
        // full ImGui build. Reuse the prepared interface for map-only work and the
        // measured idle pacer while still forcing a rebuild before 100 ms elapses.
        bool mapOnlyFrame = mapOnlyAllowed && liveScene == null && renderer.HasPreparedGui &&
            now - lastFullFrame < 0.1 && now - lastInput >= 2.0 &&
            (!processMotion.IsMoving || ui.Frozen) &&
            !(ui.Animated || resizePending || historyClearPending || sceneUploadPending ||
            pendingNativeDialog != null || ui.HasCommands || smokeSeconds != 0 || capturePath != null) &&
            !scriptedInput;
        // Clamped to 1–100 ms so a long stall cannot make motion jump, and a zero gap cannot stop
        // it. For example, a 0.5 s pause advances motion by only 0.1 s.
        float motionDelta = (float)Math.Clamp(now - lastFullFrame, 0.001, 0.1);
        if (!mapOnlyFrame)
        {
            // Map-only frames leave this timestamp unchanged, so the 100 ms rebuild window runs
            // from the last full frame.
            lastFullFrame = now;
        }
        // Re-arm the tick wait whenever the handler returns, including the early
        // returns below. Without this, stopping motion left the wake at the full
        // 1 ms, so the timer still posted ~1000 messages a second for nothing.
        timer.Interval = 100;
        try
        {
            // A zero-sized client area (while minimizing) keeps the resize pending until the size
            // is usable again.
            if (resizePending && ClientSize.Width > 0 && ClientSize.Height > 0)
            {
                resizePending = false;
                renderer.Resize(ClientSize.Width, ClientSize.Height);
            }
            if (historyClearPending)
            {
                historyClearPending = false;
                renderer.ClearHistory();
            }
            // Scenes built for a different filesystem view are dropped, so a late result cannot
            // overwrite the view the user switched to.
            if (liveScene != null && !ui.Frozen && liveScene.FilesystemView == ui.FilesystemView)
            {
                // The first scene after a tab opens counts as "opening" only if its root and focus
                // match the session, compared without regard to case.
                bool opening = tabOpeningFrame &&
                    liveScene.Root.Equals(session.Status.Root, StringComparison.OrdinalIgnoreCase) &&
                    liveScene.Focus.Equals(session.Focus, StringComparison.OrdinalIgnoreCase);
                bool explored = FilesystemViews.IsExploration(liveScene.FilesystemView);
                if (explored)
                {
                    // Reframes when the root changes, or once on tab opening, unless a saved
                    // camera is being restored.
                    if (!restoringCamera && (scene?.Root != liveScene.Root || opening))
                    {
                        if (liveScene.FilesystemView == FilesystemViewMode.TreeV)
                        {
                            // The recency history is loaded asynchronously after the requested
                            // scene. Frame the selected root before that partial result can swap
                            // back to an initial one-line history; the final view then reuses the
                            // unchanged camera above. The root's actual past is deliberately not
                            // included here: its node sizing depends on that delayed history.
                            treeVRootFramePending = liveScene.Root;
                            camera.Target = Vector3.Zero;
                            camera.Scale = 420;
                        }
                        else if (liveScene.FocusFrame is { } focusFrame)
                        {
                            camera.FitBounds(focusFrame.Minimum, focusFrame.Maximum, Canvas.Aspect);
                        }
                        else
                        {
                            camera.Target = Vector3.Zero;
                            camera.Scale = 115;
                        }
                        CameraChanged();
                    }
                    // The second step of the TreeV framing: once a scene for the pending root
                    // carries a focus frame, fit to it once and clear the pending root.
                    if (liveScene.FilesystemView == FilesystemViewMode.TreeV &&
                        treeVRootFramePending == liveScene.Root &&
                        liveScene.FocusFrame is { } treeVRootFrame)
                    {
                        camera.FitBounds(treeVRootFrame.Minimum, treeVRootFrame.Maximum, Canvas.Aspect);
                        treeVRootFramePending = null;
                        CameraChanged();
                    }
                    // Exploration views handle their own framing above, so the generic automatic
                    // Fit below must not fire for them.
                    initialFit = true;
                    if (explorationFocusPending == liveScene.Focus)
                    {
                        // If the initial focused-tree scan finished before the user opened
                        // another tree/Place, use its saved last-hour frame instead of one
                        // blindly fitted subtree.
                        if (liveScene.FocusFrame is { } frame)
                        {
                            camera.FitBounds(frame.Minimum, frame.Maximum, Canvas.Aspect);
                            explorationFocusPending = null;
                            CameraChanged();
                        }
                        else if (liveScene.FocusItem is { } focus)
                        {
                            camera.FitBounds(focus.Minimum, focus.Maximum, Canvas.Aspect);
                            explorationFocusPending = null;
                            CameraChanged();
                        }
                    }
                }
                else if (!restoringCamera && (scene?.Root != liveScene.Root || scene?.Focus != liveScene.Focus))
                {
                    // Entering space mode gets its automatic fit; Fit remains available
                    // as an explicit toolbar command without resizing every analys refresh.
                    initialFit = false;
                }
                if (opening)
                {
                    tabOpeningFrame = false;
                }
                // Restoring ends only once a non-empty scene for the session root arrives; an
                // empty partial scan keeps the saved camera protected.
                if (restoringCamera && liveScene.Root.Equals(session.Status.Root, StringComparison.OrdinalIgnoreCase) &&
                    liveScene.Items.Length != 0)
                {
                    restoringCamera = false;
                }
                processMotion.SetTarget(liveScene, elapsed);
                // What is displayed is the interpolated motion state, not the raw live scene.
                scene = processMotion.Display;
                sceneUploadPending = true;
                ui.UpdateScene(scene);
                // Keep every viewed tab ready after switches. The retained scene
                // can be a live tree or the remembered recent window according to
                // the tab's Place/View settings, independent of the active tab.
                lastLiveScene[ui.ActiveTab.Id] = liveScene;
                // Pruning runs only past 12 cached tabs, and removes only ids that no longer
                // belong to any workspace; open tabs are never evicted.
                if (lastLiveScene.Count > 12)
                {
                    foreach (var id in lastLiveScene.Keys
                        .Where(id => session.Settings.Workspaces.All(t => t.Id != id))
                        .ToArray())
                    {
                        lastLiveScene.Remove(id);
                    }
                }
                // With an empty root (no folder open) any item counts as content. Otherwise only
                // file entries do, so processes and endpoints alone never trigger the first
                // automatic fit.
                bool hasVisible = liveScene.Root.Length == 0
                    ? liveScene.Items.Length != 0
                    : liveScene.Items.Any(i => !i.IsProcess && !i.IsNetwork);
                // Benchmark runs skip the automatic fit so their camera stays fixed between runs.
                if (!restoringCamera && !initialFit && hasVisible &&
                    !args.Contains("--benchmark"))
                {
                    initialFit = true;
                    Fit();
                }
            }

            // Frozen reality: the motion hash table keeps accepting arrivals, but
            // displayed values and all residual motion hold until Live resumes.
            if (!ui.Frozen)
            {
                processMotion.Advance(elapsed);
            }
            // Scales the user setting by DPI relative to 96. For example, a setting of 1.0 at 144
            // DPI gives 1.5.
            float uiScale = settings.UiScale * DeviceDpi / 96f;
            frameUiScale = uiScale;
            renderer.SetUiScale(uiScale);
            // While frozen, the elapsed time is pinned to the moment of freezing, so time-driven
            // effects stop moving.
            renderer.Render(camera, ui.Frozen ? frozenElapsed : elapsed, motionDelta,
                ui.Context.ActivityStrength, ui.Context.EventDurationSeconds, () =>
                {
                    try
                    {
                        ui.Draw(scene, hovered, renderer.Stats, new Vector2(ClientSize.Width, ClientSize.Height), uiScale);
                        KeyboardNavigation.Apply(ImGui.GetIO(), ui.FilesHasKeyboard);
                        // Dear ImGui's double-click on a folder of the map opens it.
                        if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left) && ImGui.GetMousePos() is var at)
                            Wiring.OnMouseClick(this, new MouseEventArgs(MouseButtons.Left, 2, (int)at.X, (int)at.Y, 0));
                    }
                    catch (Exception error) when (error is not OutOfMemoryException)
                    {
                        // Isolate a defective custom ImGui command list to this
                        // frame. The mouse/host retains its own protected path.
                        renderer.RecoverGuiFrame();
                        ReportUiError(error);
                    }
                }, false, () => ui.MapRect, mapOnlyFrame);
            if (mapOnlyFrame)
            {
                RunningCost.ReusedInterface();
            }
            // Tell the system which cue applies at the pointer: resize handles, a
            // move grip, a pan grip, or text editing. The renderer (re)applies the
            // system arrow wherever no control claims the pointer, so send Default.
            var cue = ImGui.GetMouseCursor() switch
            {
                ImGuiMouseCursor.ResizeEW => Cursors.SizeWE,
                ImGuiMouseCursor.ResizeNS => Cursors.SizeNS,
                ImGuiMouseCursor.ResizeAll => Cursors.SizeAll,
                ImGuiMouseCursor.TextInput => Cursors.IBeam,
                ImGuiMouseCursor.Hand => Cursors.Hand,
                _ => Cursors.Default
            };
            if (Cursor != cue)
            {
                Cursor = cue;
            }
        }
        catch (Exception error)
        {
            RecoverGraphics(error);
        }
        if (closing)
        {
            return;
        }
        // Startup completion is reported only after the renderer has actually presented a frame.
        if (!firstFrameShown && renderer.Stats.Frames > 0)
        {
            firstFrameShown = true;
            if (UpdateService.CompleteStart(runtime) is { } complete)
            {
                message = complete;
            }
        }
        frameWatch.Stop();
        // Snapshot before FrameMeasured: the managed probe reads the stats object
        // concurrently. Interval is the achieved cadence, which diverges from the
        // render time exactly when the frame limit is pacing.
        renderer.Stats.FrameMilliseconds = frameWatch.Elapsed.TotalMilliseconds;
        renderer.Stats.FrameIntervalMilliseconds = frameInterval * 1000;
        // Classify by the same state that justified doing the work. System-stats
        // refreshes after this assignment, so a probe frame counts as change.
        RunningCost.Frame(FrameReason(clock.Elapsed.TotalSeconds), frameWatch.ElapsedTicks);
        // GPU timings arrive with a delay; a sample is recorded only when the sample counter has
        // advanced, so the same value is not logged twice.
        bool freshGpuSample = renderer.Stats.GpuSampleCount != lastGpuSample;
        lastGpuSample = renderer.Stats.GpuSampleCount;
        // The sample lists stop growing at 20,000 entries so long sessions cannot grow memory
        // without bound.
        if (frameTimes.Count < 20000)
        {
            frameTimes.Add(frameWatch.Elapsed.TotalMilliseconds);
            // The first few intervals span startup and would skew the cadence figures, so they are
            // skipped.
            if (renderer.Stats.Frames > 3)
            {
                frameIntervals.Add(frameInterval * 1000d);
            }
            if (freshGpuSample)
            {
                gpuTimes.Add(renderer.Stats.GpuMilliseconds);
            }
        }
        FrameMeasured?.Invoke(frameWatch.Elapsed.TotalMilliseconds, frameInterval * 1000d,
            freshGpuSample ? renderer.Stats.GpuMilliseconds : 0);
        if (!captureRequested && capturePath != null && captureAt > 0 && elapsed >= captureAt)
        {
            renderer.SaveScreenshot(capturePath);
            captureRequested = true;
        }
        // In smoke mode, the first pass past the deadline takes any screenshot still outstanding;
        // the diagnostic save and close happen on a later frame.
        if (smokeSeconds > 0 && elapsed >= smokeSeconds)
        {
            if (!captureRequested && capturePath != null)
            {
                renderer.SaveScreenshot(capturePath);
                captureRequested = true;
            }
            else
            {
                SaveDiagnostic("smoke-result.json");
                Close();
            }
        }
    }

    private void PrepareDisplay()
    {
        if (!renderingSuspended && processMotion.Display is { } raw && renderer != null)
        {
            TabContext display = ui.Context;
            bool indicatorFrame = screenIndicators.Update(raw, camera, Canvas.Size, frameUiScale,
                display.ScreenSpaceIndicators, selectedKey, display.IndicatorLayout,
                display.IndicatorSpacing, MapTextPolicy.CountsVisible(display), MeasureIndicatorCount);
            scene = screenIndicators.Display;
            // A full upload is needed only when the source changed; frames where only markers move
            // take the cheaper geometry update.
            if (sceneUploadPending || screenIndicators.SourceChanged)
            {
                renderer.SetScene(scene);
                UpdateLabels();
                ui.UpdateScene(scene);
                sceneUploadPending = false;
            }
            else if (indicatorFrame)
            {
                // Motion/elapsed is carried by the constants below; only the
                // pixel markers, their count instances and leader endpoints move.
                renderer.UpdateProcessGeometry(scene, screenIndicators.InstanceIndices,
                    screenIndicators.LineIndices);
            }
            ui.UpdateDisplayedScene(scene, ui.Selected == null ? null : screenIndicators.Resolve(processMotion.Resolve(ui.Selected)));
            ui.IndicatorCrowding = screenIndicators.CrowdedCount > 0
                ? $"Crowded: {screenIndicators.CrowdedCount} markers ({screenIndicators.CrowdedProcesses} processes, {screenIndicators.CrowdedEndpoints} endpoints). Zoom in, reduce spacing, hide counts, group processes, or look in the lists."
                : "";
            // Moving markers can cross a stationary pointer. Re-resolve before the
            // ImGui frame so clicked and wheel events use the same screen layout.
            if (indicatorFrame && dragging == MouseButtons.None)
            {
                hovered = Pick(previousMouse);
            }
        }
        DrawLabels(frameUiScale);
    }

    private Vector2 MeasureIndicatorCount(int count) =>
        ImGui.CalcTextSize(count.ToString(CultureInfo.InvariantCulture)) / frameUiScale;

    private void DrawLabels(float scale)
    {
        DrawnMapBadgeCount = DrawnMapLabelCount = 0;
        TabContext display = ui.Context;
        if (scene == null || !display.ShowMapText)
        {
            return;
        }
        // A view change rebuilds labels at most every 0.25 s; a change of selection rebuilds them
        // at once.
        if (labelSelection != selectedKey || (labelView != LabelView() &&
            clock.Elapsed.TotalSeconds - labelUpdated >= 0.25))
        {
            UpdateLabels();
        }
        var draw = ImGui.GetWindowDrawList();
        var occupied = new List<(Vector2 Position, Vector2 Size)>();
        var canvas = Canvas;
        var matrix = camera.ViewProjection(canvas.Aspect);
        int drawn = 0;
        var spots = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // One frame's placement: which items are labelled first, where a label fits on the canvas
        // without covering a panel, and which folder paths are clear (cached in spots).
        LabelPlacement Placement(CanvasRect on, Matrix4x4 view, Dictionary<string, bool> known) =>
            new() { form = this, canvas = on, matrix = view, spots = known };
        bool PrimaryLabel(SceneItem item, Dictionary<string, bool> known) => Placement(canvas, matrix, known).Labelled(item);
        bool LabelledPath(string path, Dictionary<string, bool> known) => Placement(canvas, matrix, known).Clear(path);
        bool TryPoint(SceneItem item, CanvasRect on, Matrix4x4 view, out Vector2 point, out Vector2 size, out string name) =>
            Placement(on, view, spots).Locate(item, out point, out size, out name);
        IEnumerable<SceneItem> candidates = labels;
        if (hovered != null)
        {
            candidates = candidates.Prepend(hovered);
        }
        string mountFocus = MapTextPolicy.Focus(scene);
        var focusedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int mountDepth = int.MaxValue;
        // Primary labels are placed first, so they claim space before secondary ones can block
        // them; the hovered item is de-duplicated by key.
        foreach (var item in candidates.DistinctBy(i => i.Key)
            .OrderByDescending(i => PrimaryLabel(i, spots)))
        {
            var drawn2 = processMotion.Resolve(item); var visible = screenIndicators.Resolve(drawn2); bool primary = PrimaryLabel(visible, spots); float screenHeight = (visible.Maximum.X - visible.Minimum.X) * canvas.Height / camera.Scale;
            if (!MapTextPolicy.LabelVisible(display, visible, primary, screenHeight, scale, ui.FilesystemView))
            {
                continue;
            }
            bool entry = !visible.IsProcess && !visible.IsNetwork;
            int depth = entry ? MapTextPolicy.Depth(visible.Path, mountFocus) : 1;
            if (!entry || primary ||
                (depth != 0 && MapTextPolicy.DeeperNameAllowed(visible.Path, depth, focusedDirectories, path => LabelledPath(path, spots))))
            {
                // Caps secondary labels at 45 per frame; primary labels are still drawn past the
                // cap.
                if (drawn >= 45 && !primary)
                {
                    break;
                }
                if (!TryPoint(visible, canvas, matrix, out var point, out var size, out var name))
                {
                    continue;
                }
                // Secondary labels that overlap an already placed rectangle are skipped; primary
                // labels are drawn even when they overlap.
                if (!primary && occupied.Any(o =>
                    point.X < o.Position.X + o.Size.X && point.X + size.X > o.Position.X &&
                    point.Y < o.Position.Y + o.Size.Y && point.Y + size.Y > o.Position.Y))
                {
                    continue;
                }
                occupied.Add((point, size));
                draw.AddRectFilled(point - new Vector2(2, 1), point + size + new Vector2(2, 1), 0xD9000000);
                var color = visible.IsProcess ? ThemeColors.Process : visible.IsNetwork ? ThemeColors.Network : ThemeColors.Text;
                if (entry && !primary)
                {
                    // The shallowest depth drawn so far sets the baseline; deeper secondary names
                    // are dimmed to 62% alpha.
                    mountDepth = Math.Min(mountDepth, depth);
                    if (depth > mountDepth)
                    {
                        color = new Vector4(color.X, color.Y, color.Z, color.W * 0.62f);
                    }
                }
                draw.AddText(point, ImGui.ColorConvertFloat4ToU32(color), name);
                drawn++;
                DrawnMapLabelCount++;
                if (entry && visible.IsDirectory)
                {
                    focusedDirectories.Add(visible.Path);
                }
            }
        }

        if (!MapTextPolicy.CountsVisible(display))
        {
            return;
        }
        foreach (var indicator in screenIndicators.Indicators)
        {
            // A count of 1 gets no badge; badges appear only on indicators that merge several
            // items.
            if (indicator.IndicatorHidden || indicator.IndicatorCenter is not { } center ||
                indicator.IndicatorCount <= 1)
            {
                continue;
            }
            var at = canvas.Position + center +
                new Vector2((indicator.IndicatorFootprint?.X ?? indicator.IndicatorSize) * 0.5f + 3f * scale, -ImGui.GetFontSize() * 0.5f);
            string count = indicator.IndicatorCount.ToString(CultureInfo.InvariantCulture);
            var countSize = ImGui.CalcTextSize(count);
            draw.AddRectFilled(at - new Vector2(scale, scale), at + countSize + new Vector2(scale, scale), 0xE9000000);
            draw.AddText(at, ImGui.ColorConvertFloat4ToU32(indicator.IsNetwork ? ThemeColors.Network : ThemeColors.Process), count);
            DrawnMapBadgeCount++;
        }
    }

    private void RecreateGraphics()
    {
        // Images and table state tied to the old device must be dropped before it is disposed.
        ui.ImagesLost();
        ui.ResetTableContexts();
        renderer?.Dispose();
        renderer = new GpuRenderer(Handle, ClientSize.Width, ClientSize.Height);
        // Resets the GPU sample counter so the new renderer's first sample counts as fresh.
        lastGpuSample = 0;
        if (scene != null)
        {
            renderer.SetScene(scene);
        }
    }

    private void GuardGraphics(Action action)
    {
        if (closing)
        {
            return;
        }
        try
        {
            action();
        }
        catch (Exception error)
        {
            RecoverGraphics(error);
        }
    }

    private void ReportUiError(Exception error)
    {
        uiErrorCount++;
        string signature = error.GetType().Name + ": " + error.Message;
        // Only a new type-and-message combination is logged and reported, so an error repeating
        // every frame does not flood the log; repeats are still counted.
        if (signature != lastUiError)
        {
            lastUiError = signature;
            try
            {
                File.AppendAllText(Path.Combine(runtime, "last-error.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} UI frame error #{uiErrorCount}: {error}\r\n\r\n");
            }
            catch (IOException)
            {
                // Keep the visible diagnostic even if the optional log is locked.
            }
            catch (UnauthorizedAccessException)
            {
                // No diagnostic destination is available; do not mask the UI error.
            }
            message = "UI error (logged to runtime\\last-error.txt): " + error.Message;
            ErrorReports.Record(runtime, "drawing", error, "", ReportContext());
            reports.RefreshInBackground();
        }
    }
    public int UiErrorCount => uiErrorCount;

    private void RecoverGraphics(Exception error)
    {
        message = "GPU recovery: " + error.Message;
        // The device is recreated only once per run. A second failure, or a failure during
        // recreation, suspends rendering and closes the window.
        if (gpuRecreates++ == 0)
        {
            try
            {
                RecreateGraphics();
                return;
            }
            catch (Exception secondError)
            {
                error = secondError;
            }
        }
        ErrorReports.Record(runtime, "graphics", error, "", ReportContext());
        renderingSuspended = true;
        // The timer stops before the modal box so no tick draws on the dead device while it is
        // shown.
        timer.Stop();
        MessageBox.Show(this, error.Message, "Graphics unavailable",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }

    private SceneItem? Pick(Point point, bool throughMenus = false)
    {
        return scene != null && !ui.CapturesPointer(new Vector2(point.X, point.Y), throughMenus)
            ? SceneBuilder.Pick(scene, camera, Canvas.ToLocal(new Vector2(point.X, point.Y)), Canvas.Size)
            : null;
    }

    private void OnWheel(object? sender, MouseEventArgs e)
    {
        if (closing || IsDisposed)
        {
            return;
        }
        renderer?.ActivateContext();
        if (renderer == null)
        {
            return;
        }
        // A standard wheel notch is 120 units, so each notch becomes 1.0 for ImGui and for the
        // zoom.
        ImGui.GetIO().AddMouseWheelEvent(0, e.Delta / 120f);
        if (!ui.CapturesPointer(new Vector2(e.X, e.Y)))
        {
            var hit = Pick(e.Location);
            // Zooming pivots at the height of the top of the item under the pointer; with no hit
            // it uses the camera target's height.
            camera.ZoomAt(Canvas.ToLocal(new Vector2(e.X, e.Y)), Canvas.Size, e.Delta / 120f, hit?.Maximum.Y ?? camera.Target.Y);
            CameraChanged();
        }
    }

    private static string[] DraggedFiles(IDataObject? data) =>
        data?.GetDataPresent(DataFormats.FileDrop) == true
            ? data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>()
            : Array.Empty<string>();

    private void OnExternalDrag(object? sender, DragEventArgs e)
    {
        if (closing || IsDisposed)
        {
            e.Effect = DragDropEffects.None;
            return;
        }
        renderer?.ActivateContext();
        var paths = DraggedFiles(e.Data);
        var client = PointToClient(new Point(e.X, e.Y));
        lastInput = clock.Elapsed.TotalSeconds;
        if (renderer == null || paths.Length == 0)
        {
            e.Effect = DragDropEffects.None;
            return;
        }
        // The hover strip is part of the ImGui document, so deliver this cursor
        // location before models expand it. Drop uses the same command routing.
        ImGui.GetIO().AddMousePosEvent(client.X, client.Y);
        int decision = ui.ExternalDragOver(paths, new Vector2(client.X, client.Y),
            (e.KeyState & 8) != 0, (e.KeyState & 4) != 0,
            (e.AllowedEffect & DragDropEffects.Move) != 0);
        // A decision of 2 moves, 1 copies (only if the source allows copying), and anything else
        // refuses the drop.
        e.Effect = decision == 2 ? DragDropEffects.Move
            : decision == 1 ? DragDropEffects.Copy & e.AllowedEffect : DragDropEffects.None;
        WakeFrame();
    }

    private void OnExternalDrop(object? sender, DragEventArgs e)
    {
        if (closing || IsDisposed)
        {
            e.Effect = DragDropEffects.None;
            return;
        }
        renderer?.ActivateContext();
        var paths = DraggedFiles(e.Data);
        var client = PointToClient(new Point(e.X, e.Y));
        lastInput = clock.Elapsed.TotalSeconds;
        // Without a renderer, the drop is refused without asking the UI.
        int decision = renderer == null ? 0 : ui.ExternalDrop(paths, new Vector2(client.X, client.Y),
            (e.KeyState & 8) != 0, (e.KeyState & 4) != 0,
            (e.AllowedEffect & DragDropEffects.Move) != 0);
        e.Effect = decision == 0 ? DragDropEffects.None : DragDropEffects.Copy;
        WakeFrame();
    }

    /// <summary>
    /// Maps to ImGui's button indices (0 left, 1 right, 2 middle, 3 and 4 extra); any other button
    /// counts as middle.
    /// </summary>
    private static int ImGuiButtonOf(MouseButtons button)
    {
        return button switch
        {
            MouseButtons.Left => 0,
            MouseButtons.Right => 1,
            MouseButtons.XButton1 => 3,
            MouseButtons.XButton2 => 4,
            _ => 2
        };
    }
}
