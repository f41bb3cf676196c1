/*
 * Test-only helpers for driving the main form and checking its state. ScopeBranchesCheck and the
 * ExplorationSteps predicates poll the form's disk snapshot, scene and session status.
 * HighlightProbe renders frames within a 20-second budget, saves screenshots and samples their
 * colors at projected world points. HighlightFixture matches scene activities against a fixture's
 * file, process and socket items and compares colors against a captured bitmap. ExplorationSteps
 * switches filesystem layouts, adjusts camera and context flags, and waits for the scene to
 * settle. The object fields are set with null! and must be assigned before any method runs.
 */
using System.Diagnostics;
using System.Numerics;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    private sealed partial class ScopeBranchesCheck
    {
        /// <summary>
        /// True only when the disk snapshot has an entry for the executable path and the current
        /// scene holds a matching process item; a null scene gives false.
        /// </summary>
        internal bool ExecutableShown() {
            if (window.form.disk.Get(executable) != null) {
                SceneSnapshot? scene = window.form.scene;
                // The predicate delegate is cached in executableFilter, so repeated polling does not allocate a
                // new delegate each time.
                return scene != null && scene.Items.Any(executableFilter ?? (executableFilter = new Func<SceneItem, bool>(IsExecutableProcess)));
            }
            return false;
        }
        /// <summary>
        /// The path comparison ignores case, so a process reported with different casing still
        /// matches.
        /// </summary>
        internal bool IsExecutableProcess(SceneItem i) {
            return i.IsProcess && i.Path.Equals(executable, StringComparison.OrdinalIgnoreCase);
        }
        internal bool DocumentsFocused() {
            // Needs both the first Documents item on disk and a scene focus equal to root plus
            // "\Documents". The focus comparison is exact and case-sensitive, unlike the
            // executable match.
            if (window.form.disk.Get(root + "\\Documents\\item-00.dat") != null) {
                SceneSnapshot? scene = window.form.scene;
                return scene?.Focus == root + "\\Documents";
            }
            return false;
        }
        internal bool FullScanLive() {
            // Full-scan readiness needs Full mode, no open in progress, a "Live" phase, a status
            // that is not process-paths-only, and a non-provisional status.
            if (mapPanel.ScanMode == MapScanMode.Full && !window.form.opening && window.form.lastStatus.Phase == "Live" && !window.form.lastStatus.ProcessPathsOnly) {
                return !window.form.lastStatus.Provisional;
            }
            return false;
        }
        internal bool ProcessPathsLive() {
            // Mirrors FullScanLive for process-path mode, but does not check the Provisional flag.
            if (mapPanel.ScanMode == MapScanMode.ProcessPaths && !window.form.opening && window.form.lastStatus.Phase == "Live") {
                return window.form.lastStatus.ProcessPathsOnly;
            }
            return false;
        }
    }
    private sealed class HighlightProbe
    {
        public List<string> checks = null!;
        public MainForm owner = null!;
        public Stopwatch elapsed = null!;
        public int frames;
        /// <summary>
        /// A failed condition throws with the description as its message. Only passing checks are
        /// appended, so checks lists the passed descriptions in order.
        /// </summary>
        internal void Check(bool condition, string description) {
            if (!condition) {
                throw new InvalidOperationException(description);
            }
            checks.Add(description);
        }
        internal async Task RenderFrameAsync(float at) {
            CancellationToken token = owner.lifetime.Token;
            token.ThrowIfCancellationRequested();
            // Render is called on this reference, so a lost renderer is reported here rather than
            // as a null dereference.
            if (owner.renderer == null) {
                throw new InvalidOperationException("Renderer was lost during native event highlight verification.");
            }
            TimeSpan timeSpan = elapsed.Elapsed;
            // The stopwatch is read before each frame. Once it passes 20 seconds, the next frame
            // request throws instead of rendering.
            if (timeSpan.TotalSeconds > 20.0) {
                throw new TimeoutException("Native event highlight exercise exceeded its 20-second budget.");
            }
            CameraState cameraState = owner.camera;
            // Renders one frame at the given time with a fixed 1/30 step, a no-op callback, and
            // the form's full client area as the target.
            owner.renderer.Render(cameraState, at, 1f / 30f, 1f, 1f, delegate {
                return;
            }, false, ClientRect, false);
            frames++;
            // The 1-unit delay yields between frames and, through the lifetime token, stops the
            // exercise when the form shuts down.
            await Task.Delay(1, owner.lifetime.Token);
        }
        internal CanvasRect ClientRect() {
            return new CanvasRect(0f, 0f, owner.ClientSize.Width, owner.ClientSize.Height);
        }
        internal async Task<Bitmap> CaptureAsync(string label, float at) {
            string path = Path.Combine(owner.runtime, "event-highlight-" + label + ".png");
            // The screenshot is requested before the frame is rendered, and the file is only read
            // after RenderFrameAsync returns. Bitmap(string) keeps the file locked until the
            // bitmap is disposed.
            owner.renderer.SaveScreenshot(path);
            await RenderFrameAsync(at);
            return new Bitmap(path);
        }
        internal Vector3 SampleColor(Bitmap image, Vector3 world) {
            // Projects the world point with the image's aspect ratio, then maps normalized device
            // coordinates to pixels with Y flipped. On an 800×600 image, NDC (0,0) lands at column
            // 400, row 300, and NDC Y = 1 lands on row 0.
            Vector4 clip = Vector4.Transform(new Vector4(world, 1f), owner.camera.ViewProjection((float) image.Width / (float) image.Height));
            int column = (int) MathF.Round((clip.X / clip.W * 0.5f + 0.5f) * (float) image.Width);
            int row = (int) MathF.Round((0.5f - clip.Y / clip.W * 0.5f) * (float) image.Height);
            Vector3 sum = default(Vector3);
            int count = 0;
            // Averages a 5×5 window around the projected pixel. Coordinates are clamped at the
            // image edges, so border pixels are counted repeatedly and count is always 25.
            for (int i = row - 2; i <= row + 2; i++) {
                for (int j = column - 2; j <= column + 2; j++) {
                    Color color = image.GetPixel(Math.Clamp(j, 0, image.Width - 1), Math.Clamp(i, 0, image.Height - 1));
                    sum += new Vector3((float) color.R, (float) color.G, (float) color.B);
                    count++;
                }
            }
            // The result is the mean R, G and B, each in the 0–255 range.
            return sum / (float)count;
        }
    }
    private sealed class HighlightFixture
    {
        public (SceneSnapshot Scene, DiskSnapshot Disk, SceneItem File, SceneItem Process, SceneItem Socket) fixture;
        public DateTime observed;
        public Bitmap initial = null!;
        public Vector3 fileStart;
        public HighlightProbe? probe;
        internal bool IsFileActivity(SceneActivity a) {
            return a.Entity.Value == fixture.File.Key;
        }
        internal bool IsProcessActivity(SceneActivity a) {
            return a.Entity.Value == fixture.Process.Key;
        }
        internal bool IsSocketActivity(SceneActivity a) {
            return a.Entity.Value == fixture.Socket.Key;
        }
        /// <summary>
        /// Both the observed time and the source time must equal the fixture time exactly.
        /// </summary>
        internal bool IsObservedAtFixtureTime(SceneActivity a) {
            if (a.ObservedUtc == observed) {
                return a.SourceUtc == observed;
            }
            return false;
        }
        internal bool MatchesFileStart(Vector3 point) {
            // Samples the initial capture at the point and passes if its color lies within
            // Euclidean distance 2, in 0–255 units, of fileStart. Requires probe to be assigned.
            return Vector3.Distance(probe!.SampleColor(initial, point), fileStart) <= 2f;
        }
    }
    private sealed partial class ExplorationSteps
    {
        public List<string> checks = null!;
        public MainForm owner = null!;
        public Func<SceneItem, bool>? itemPredicate;
        public Action? cameraAction;
        internal void Check(bool value, string detail) {
            if (!value) {
                throw new InvalidOperationException(detail);
            }
            checks.Add(detail);
        }
        /// <summary>
        /// Each iteration records the renderer's frame counter, wakes the form, and waits for the
        /// counter to advance, with a limit of 5000 per frame.
        /// </summary>
        internal async Task WaitFramesAsync(int count = 3) {
            for (int i = 0; i < count; i++) {
                long frame = owner.renderer.Stats.Frames;
                owner.WakeFrame(false);
                await WaitUntil(() => owner.renderer.Stats.Frames > frame, 5000);
            }
        }
        internal async Task ApplyAndSettleAsync(Action change) {
            // The revision is captured before the change so the wait requires a new scene. With no
            // scene, -1 is used.
            long revision = owner.scene?.Revision ?? (-1L);
            change();
            owner.CameraChanged();
            // Settling means no open in progress, a scene present, process motion stopped and a
            // changed revision; a few frames are then rendered.
            await WaitUntil(() => !owner.session.Opening && owner.scene != null && !owner.processMotion.IsMoving && owner.scene.Revision != revision, 8000);
            await WaitFramesAsync();
        }
        internal async Task SwitchLayoutAsync(FilesystemViewMode mode) {
            // Does nothing when the UI is already in the requested mode.
            if (owner.ui.FilesystemView != mode) {
                // Modes not offered in the UI are set directly through the session; offered modes
                // are chosen by clicking the map-mode control.
                if (!FilesystemViews.Offered.Contains(mode)) {
                    await owner.session.SetFilesystemViewAsync(mode);
                } else {
                    owner.ui.FocusPath();
                    await WaitFramesAsync();
                    await owner.ClickDiagnostic(owner.ui.ControlPoint("disk.map-mode"));
                    await WaitFramesAsync(2);
                    // If the option control is absent after the first click, the map-mode control
                    // is clicked again before the option is clicked.
                    if (!owner.ui.HasControl("disk.map-mode." + mode)) {
                        await owner.ClickDiagnostic(owner.ui.ControlPoint("disk.map-mode"));
                        await WaitFramesAsync(2);
                    }
                    await owner.ClickDiagnostic(owner.ui.ControlPoint("disk.map-mode." + mode));
                }
                try {
                    // The UI, the scene and the status root must all agree, and the scene must
                    // contain at least one item that is neither a process nor a network item.
                    await WaitUntil(() => owner.ui.FilesystemView == mode && !owner.session.Opening && owner.scene?.FilesystemView == mode && owner.scene.Root == owner.session.Status.Root && owner.scene.Items.Count(i => !i.IsProcess && !i.IsNetwork) > 0, 12000);
                } catch (TimeoutException) {
                    // The timeout is rethrown with the UI, session and scene state to show which
                    // condition never held.
                    throw new TimeoutException($"layout {mode} did not arrive: ui {owner.ui.FilesystemView}, opening {owner.session.Opening}, scene view {owner.scene?.FilesystemView}, scene root {owner.scene?.Root}, status root {owner.session.Status.Root}, phase {owner.session.Status.Phase}, files {owner.scene?.Items.Count(i => !i.IsProcess && !i.IsNetwork)}, message {owner.session.Message}");
                }
                await WaitFramesAsync();
            }
        }
        internal SceneItem[] FileItems() {
            return owner.scene!.Items.Where(i => !i.IsProcess && !i.IsNetwork).ToArray();
        }
        internal Vector2 ItemTop(SceneItem item) {
            // The anchor is the top-centre of the item's bounds: the centre in X and Z at the
            // maximum Y.
            Vector3 top = (item.Minimum + item.Maximum) * 0.5f;
            top.Y = item.Maximum.Y;
            Vector4 point = new Vector4(top, 1f);
            CameraState cameraState = owner.camera;
            CanvasRect mapRect = owner.ui.MapRect;
            Vector4 clip = Vector4.Transform(point, cameraState.ViewProjection(mapRect.Aspect));
            CanvasRect clientRect = owner.ui.MapRect;
            // NDC is converted to pixels local to the map rectangle and then to client
            // coordinates. NDC (0,0) maps to the centre of the map rectangle.
            Vector2 local = new Vector2((clip.X / clip.W + 1f) * owner.ui.MapRect.Width * 0.5f, (1f - clip.Y / clip.W) * owner.ui.MapRect.Height * 0.5f);
            return clientRect.ToClient(local);
        }
        internal bool LinesBoundToDirectories() {
            HashSet<string> visible = FileItems().Where(i => i.IsDirectory).Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
            // Holds only while every line's Activity is zero and LineBindings has exactly one
            // entry per line. Each binding's index must be in range, and both of its keys must
            // name visible directory items.
            if (owner.scene!.Lines.All(l => l.Activity == Vector4.Zero)) {
                int? bindings = owner.scene.LineBindings?.Length;
                int lines = owner.scene.Lines.Length;
                // The non-short-circuit & with HasValue means a null LineBindings never passes,
                // even when there are zero lines.
                if (bindings.GetValueOrDefault() == lines & bindings.HasValue) {
                    return owner.scene.LineBindings!.All(b => b.Index >= 0 && b.Index < owner.scene.Lines.Length && visible.Contains(b.AKey) && visible.Contains(b.BKey));
                }
            }
            return false;
        }
        internal void ResetCamera() {
            owner.camera.Target = Vector3.Zero;
            owner.camera.Scale = 400f;
            // The azimuth is π/4 (45°) and the elevation is 35° in radians.
            owner.camera.Azimuth = 0.7853982f;
            owner.camera.Elevation = 0.6108653f;
        }
        internal bool HasDirectoriesAndLines() {
            // Needs at least nine directory items and at least one line.
            return FileItems().Count(i => i.IsDirectory) >= 9 && owner.scene!.Lines.Length != 0;
        }
        internal void CenterCamera() {
            owner.camera.Target = Vector3.Zero;
            owner.camera.Scale = 400f;
        }
        internal Vector2 WorldToClient(Vector3 world) {
            Vector4 point = new Vector4(world, 1f);
            CameraState cameraState = owner.camera;
            CanvasRect mapRect = owner.ui.MapRect;
            Vector4 clip = Vector4.Transform(point, cameraState.ViewProjection(mapRect.Aspect));
            CanvasRect clientRect = owner.ui.MapRect;
            Vector2 local = new Vector2((clip.X / clip.W + 1f) * owner.ui.MapRect.Width * 0.5f, (1f - clip.Y / clip.W) * owner.ui.MapRect.Height * 0.5f);
            return clientRect.ToClient(local);
        }
        internal void HideMapText() {
            owner.context.ShowMapText = false;
        }
        internal void ShowMapTextAndResetCamera() {
            owner.context.ShowMapText = true;
            owner.camera.Target = Vector3.Zero;
            owner.camera.Scale = 400f;
            owner.camera.Azimuth = 0.7853982f;
            owner.camera.Elevation = 0.6108653f;
        }
        internal bool HasDirectories() {
            return FileItems().Count(i => i.IsDirectory) >= 9;
        }
        /// <summary>
        /// True only in an exploration view with more than three file items; a null scene gives
        /// false.
        /// </summary>
        internal bool ExplorationHasFiles() {
            SceneSnapshot? scene = owner.scene;
            bool exploration = scene != null && FilesystemViews.IsExploration(scene.FilesystemView);
            return exploration && FileItems().Length > 3;
        }
        internal void ZoomClose() {
            owner.camera.Scale = 115f;
        }
        internal bool IsCancelled() {
            return owner.session.Status.Phase == "Cancelled";
        }
        internal void HideProcesses() {
            owner.context.ShowProcesses = false;
        }
        internal bool IsRootItem(SceneItem i) {
            // The root item is found by exact, case-sensitive path equality with the status root.
            return i.Path == owner.session.Status.Root;
        }
        internal void ZoomCloseAgain() {
            owner.camera.Scale = 115f;
        }
        internal bool IsSubdirectory(SceneItem i) {
            return i.IsDirectory && i.Path != owner.session.Status.Root;
        }
        internal bool RootFocused() {
            // Focus alone is not enough; a camera restore must also have finished.
            return owner.scene?.Focus == owner.session.Status.Root && !owner.restoringCamera;
        }
        internal bool RootOpened() {
            return owner.scene?.Root == owner.session.Status.Root && !owner.session.Opening;
        }
        internal void ShowAllProcesses() {
            owner.context.ShowProcesses = true;
            owner.context.AllProcesses = true;
        }
        internal bool HasProcesses() {
            return owner.scene!.Items.Any(i => i.IsProcess);
        }
        internal bool FollowsWrittenFiles() => owner.session.Investigation.Request.FollowFiles == FollowFileMode.Written;
        internal void HideMapTextAgain() {
            owner.context.ShowMapText = false;
        }
        internal void RestoreMapText() {
            owner.context.ShowMapText = true;
        }
    }
}
