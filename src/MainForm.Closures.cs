using System.Diagnostics;
using System.Drawing;
using System.Numerics;

namespace BrariVo;

// The other halves of the exercises' decompiled state classes: the fields their methods read,
// and the small lifted steps (frames, clicks) they call.
public sealed partial class MainForm
{
    /// <summary>One check as the reports list it: what was checked, and whether it held.</summary>
    private sealed record CheckResult<TName, TPassed>(TName name, TPassed passed);

    /// <summary>A check that carries a note beside its outcome.</summary>
    private sealed record NotedCheckResult<TName, TPassed, TNote>(TName name, TPassed passed, TNote note);

    /// <summary>One tab-controls check and its outcome.</summary>
    private sealed record Pair<TName, TPassed>(TName name, TPassed passed);

    /// <summary>The acceptance run's checks, passed by reference to its Check.</summary>
    private struct AcceptanceScene
    {
        public List<string> checks;
    }

    /// <summary>The visual capture audit's checks, passed by reference to its Check.</summary>
    private struct VisualCaptureAudit
    {
        public List<string> checks;
    }

    /// <summary>Cached delegates of the exercises' static lambdas.</summary>
    private sealed partial class ExerciseLambdas
    {
        public static readonly ExerciseLambdas Instance = new();
        public static Func<(string, int?, int), bool>? ownRowFilter, severalFilter;
        public static Func<(string, int?, int), string>? ownRowKey, severalKey;
        public static Func<WorkspaceTab, IEnumerable<PanelState>>? panelsForCpuWidth, panelsForHotPanel, panelsForGraph;
        public static Func<ProgramColumn, bool>? hiddenColumnFilter;
        public static Func<PanelState, bool>? defaultColumnsFilter;

        /// <summary>A program's own row, not one of its expanded copies.</summary>
        internal bool IsOwnRow((string Key, int? Pid, int Members) r) => !r.Pid.HasValue;
        internal string OwnRowKey((string Key, int? Pid, int Members) r) => r.Key;
        /// <summary>A program that runs as several copies.</summary>
        internal bool RunsAsSeveral((string Key, int? Pid, int Members) r) => r.Members > 1;
        internal string SeveralKey((string Key, int? Pid, int Members) r) => r.Key;
        internal IEnumerable<PanelState> PanelsForCpuWidth(WorkspaceTab t) => t.Panels;
        /// <summary>A column the person hid, kept with the panel.</summary>
        internal bool IsHiddenColumn(ProgramColumn c) => !c.Visible;
        internal IEnumerable<PanelState> PanelsForHotPanel(WorkspaceTab t) => t.Panels;
        /// <summary>A panel back on the default columns keeps none of its own.</summary>
        internal bool HasDefaultColumns(PanelState p) => p.ProgramColumns.Length == 0;
        internal IEnumerable<PanelState> PanelsForGraph(WorkspaceTab t) => t.Panels;
    }

    /// <summary>The self-test run the Files checks belong to.</summary>
    private sealed class FilesSelfTestRun
    {
        public MainForm form = null!;
    }

    private sealed partial class FilesCheck
    {
        public FilesSelfTestRun run = null!;
    }

    /// <summary>The scope exercise's window.</summary>
    private sealed class ScopeWindow
    {
        public MainForm form = null!;
    }

    private sealed partial class ScopeBranchesCheck
    {
        public ScopeWindow window = null!;
        public PanelState mapPanel = null!;
        public string root = null!;
        public string executable = null!;
        public Func<SceneItem, bool>? executableFilter;
    }

    /// <summary>The indicator exercise: its coincident cluster and the projection its probes use.</summary>
    private sealed class IndicatorExercise
    {
        public IndicatorProjection projection = null!;
        public SceneSnapshot cluster = null!;
    }

    private sealed class IndicatorProjection
    {
        public MainForm form = null!;
        public Vector2 viewport;
        public CurrentScene current = null!;

        /// <summary>A world point on the canvas, in the canvas's own pixels (as indicator centres are).</summary>
        internal Vector2 ToCanvas(Vector3 world)
        {
            Vector4 clip = Vector4.Transform(new Vector4(world, 1), form.camera.ViewProjection(viewport.X / viewport.Y));
            return new Vector2((clip.X / clip.W + 1f) * viewport.X / 2f, (1f - clip.Y / clip.W) * viewport.Y / 2f);
        }
    }

    private sealed class CurrentScene
    {
        public SceneSnapshot scene = null!;
    }

    /// <summary>The instrument exercise: the window and the checks it has passed.</summary>
    private sealed partial class InstrumentExercise
    {
        public MainForm form = null!;
        public List<string> checks = null!;

        /// <summary>Throws on the first failure, so the checks list only what held.</summary>
        internal void Check(bool passed, string text)
        {
            if (!passed) throw new InvalidOperationException(text);
            checks.Add(text);
        }

        /// <summary>A click on a control as a person makes it: over it, press, release, frames
        /// between, the point read again after the hover frames in case they moved it.</summary>
        internal async Task ClickAsync(string id)
        {
            Vector2 at = form.ui.ControlPoint(id);
            form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, 0));
            await form.Frames(2);
            at = form.ui.ControlPoint(id);
            form.OnMouseDown(form, new MouseEventArgs(MouseButtons.Left, 1, (int)at.X, (int)at.Y, 0));
            await form.Frames(2);
            form.OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, (int)at.X, (int)at.Y, 0));
            await form.Frames(3);
        }
    }

    /// <summary>The rectangle-selection exercise: its window, pane and the last tile width seen.</summary>
    private sealed partial class RectangleSelectionSteps
    {
        public MainForm form = null!;
        public PanelState panel = null!;
        public float lastWidth;

        internal Task Frames(int count) => WaitFramesAsync(count);

        /// <summary>The pointer to a point, with the left button held or not.</summary>
        internal void MovePointer(Vector2 at, bool held)
        {
            form.renderer?.ActivateContext();
            form.OnMouseMove(form, new MouseEventArgs(held ? MouseButtons.Left : MouseButtons.None, 0, (int)at.X, (int)at.Y, 0));
        }

        /// <summary>A control's far (bottom-right) corner: its centre is halfway from the near one.</summary>
        internal Vector2 FarCorner(string id) => form.ui.ControlPoint(id) * 2 - form.ui.ControlCorner(id);
    }

    private sealed partial class ServiceExercise
    {
        internal Task Frames(int count) => form.Frames(count);

        internal Task ClickAt(Vector2 at) => form.ClickDiagnostic(at);
    }

    /// <summary>The Windows menu exercise: its window and the owned fixture folder.</summary>
    private sealed partial class WindowsMenuPointer
    {
        public MainForm form = null!;
        public string folder = null!;

        internal Task Frames(int count) => form.Frames(count);
    }

    private sealed class ArchiveScope
    {
        public WindowsMenuPointer Parent = null!;
    }

    sealed partial class ArchiveDialogScope
    {
        public HashSet<int> existing = null!;
        public IntPtr dialog;
        public uint frontPid;
    }

    private sealed partial class UiProbe
    {
        public MainForm owner = null!;
        public string created = null!;
    }

    private sealed partial class ActivityExercise
    {
        public MainForm form = null!;
        public Stopwatch elapsed = null!;
        public double previousStart = -1;
        public List<double> intervals = null!;
        public float previousTime;
        public int frames;
        public long uploads;
        public List<double> submissions = null!;
        public long gpuCount;
        public List<double> gpuSamples = null!;
    }

    sealed partial class FrameProbe
    {
        /// <summary>Frames drawn one by one and measured, the same replay the activity exercise
        /// times; what it counts is kept here.</summary>
        internal async Task PumpFramesAsync(int count)
        {
            var replay = new ActivityExercise
            {
                form = Form, elapsed = elapsed, previousStart = previousStart, intervals = intervals,
                previousTime = previousTime, frames = frames, uploads = uploads, submissions = submissions,
                gpuCount = gpuCount, gpuSamples = gpuSamples
            };
            try { await replay.Exercise(count); }
            finally
            {
                previousStart = replay.previousStart; previousTime = replay.previousTime;
                frames = replay.frames; uploads = replay.uploads; gpuCount = replay.gpuCount;
            }
        }
    }

    /// <summary>The interface verification: the window and the checks it has passed.</summary>
    private sealed partial class InterfaceVerification
    {
        public MainForm form = null!;
        public List<string> checks = null!;

        internal void Check(bool value, string text)
        {
            if (!value) throw new InvalidOperationException(text);
            checks.Add(text);
        }

        internal async Task ClickAsync(string id)
        {
            Vector2 at = form.ui.ControlPoint(id);
            form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, 0));
            await form.WaitFramesAsync(2);
            at = form.ui.ControlPoint(id);
            form.OnMouseDown(form, new MouseEventArgs(MouseButtons.Left, 1, (int)at.X, (int)at.Y, 0));
            await form.WaitFramesAsync(2);
            form.OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, (int)at.X, (int)at.Y, 0));
            await form.WaitFramesAsync(3);
        }

        /// <summary>The control must lie inside the settings popup, 8 pixels clear of its top and
        /// bottom; the popup is scrolled toward it, a wheel notch at a time, up to 16 times.</summary>
        internal async Task ExpectInPopupAsync(string label, Vector2 minimum, Vector2 maximum, string id)
        {
            bool inside = false;
            Vector2 at = default;
            for (int step = 0; step < 16; step++)
            {
                at = form.ui.ControlPoint(id);
                inside = at.X > minimum.X && at.X < maximum.X && at.Y > minimum.Y + 8 && at.Y < maximum.Y - 8;
                if (inside) break;
                Vector2 middle = (minimum + maximum) * .5f;
                form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, (int)middle.X, (int)middle.Y, 0));
                await form.WaitFramesAsync(2);
                form.OnWheel(form, new MouseEventArgs(MouseButtons.None, 0, (int)middle.X, (int)middle.Y, at.Y >= maximum.Y - 8 ? -120 : 120));
                await form.WaitFramesAsync(2);
            }
            Check(inside, label + " settings control is inside the popup: " + id +
                $" (control {at}, popup {minimum}–{maximum}, host {form.ClientSize.Width}×{form.ClientSize.Height})");
        }

        internal async Task ClickInPopupAsync(string label, Vector2 minimum, Vector2 maximum, string id)
        {
            await ExpectInPopupAsync(label, minimum, maximum, id);
            await ClickAsync(id);
        }
    }

    /// <summary>Where the map's activity overlay stands: nothing shown, events still lit, or all
    /// of them faded.</summary>
    private enum ActivityOverlayState { None, Current, Faded }

    /// <summary>Current while any shown event is still inside its own duration (its ancestor
    /// delay included), measured on the session's clock.</summary>
    private ActivityOverlayState ActivityStatusState(TabContext display)
    {
        SceneActivity[]? observations = scene?.ActivityObservations;
        if (observations is not { Length: > 0 }) return ActivityOverlayState.None;
        DateTime now = Epoch.AddSeconds(Elapsed);
        float duration = EventVisualTiming.Duration(display.EventDurationSeconds);
        return observations.Any(a => (now - a.ObservedUtc).TotalSeconds < duration + a.DelaySeconds)
            ? ActivityOverlayState.Current : ActivityOverlayState.Faded;
    }

    /// <summary>The shape code a TreeV hierarchy node is drawn with: after the circles' 10 and the
    /// bands' 11 that the layouts' picking shapes use.</summary>
    private const float TreeVNodeShape = 12;

    /// <summary>One drawn piece of the map: the item and the GPU instance that draws it (a scene's
    /// Items and Instances run in step).</summary>
    private readonly record struct VisibleGeometry(SceneItem Item, GpuInstance Instance)
    {
        public string Key => Item.Key;
        public string Path => Item.Path;
        public Vector3 Minimum => Item.Minimum;
        public Vector3 Maximum => Item.Maximum;
        public bool IsDirectory => Item.IsDirectory;
        public bool IsProcess => Item.IsProcess;
        public bool IsNetwork => Item.IsNetwork;
        public Vector4 Shape => Instance.Shape;
        public Vector4 Signal => Instance.Signal;

        public static implicit operator SceneItem(VisibleGeometry geometry) => geometry.Item;
    }

    /// <summary>What the map draws now, item by item with its instance.</summary>
    private VisibleGeometry[] GeometryVisible => scene is { } shown
        ? shown.Items.Zip(shown.Instances, (item, instance) => new VisibleGeometry(item, instance)).ToArray()
        : [];

    private sealed partial class FileIoProbe
    {
        /// <summary>A read the observed process made, drawn on the map.</summary>
        public bool IsReadObservation(SceneActivity a) =>
            a.Kind == VisualActivityKind.Read && a.Reference?.ProcessKey == observed.ProcessKey;

        public bool IsWriteObservation(SceneActivity a) =>
            a.Kind == VisualActivityKind.Write && a.Reference?.ProcessKey == observed.ProcessKey;

        /// <summary>A link drawn for observed file I/O (its activity's W is 2).</summary>
        public bool IsActivityLine(SceneLine l) => l.Activity.W == 2f;
    }
}
