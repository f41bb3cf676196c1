using System.Globalization;
using System.Numerics;

namespace BrariVo;

public sealed partial class MainForm
{
    /// <summary>Frames per second a window that is not active is held to (see FrameLimit).</summary>
    private const int BackgroundFrameLimit = 60;
    /// <summary>A right or middle press within this long of a moved drag's release takes the drag
    /// up again; it is the system's double-click time, the span a person reads as "at once".</summary>
    private static readonly double DragResumeSeconds = SystemInformation.DoubleClickTime / 1000d;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly string runtime;
    private readonly string[] args;
    private readonly ApplicationHost? applicationHost;
    private readonly WorkspaceWindowRecord? windowRecord;
    private readonly SessionController session;
    private readonly CompactUi ui;
    private readonly UpdateService updates;
    private readonly ErrorReportInbox reports;
    private readonly UsageStatistics usage;
    private readonly LicenseService license;
    private readonly FileJobs fileJobs;
    private readonly bool reopenMapOnShow;
    private readonly bool scriptedInput;
    private readonly int smokeSeconds;
    private readonly string? capturePath;
    private readonly float captureAt;

    private GpuRenderer? renderer;
    private FrameWakeup? frameWakeup;
    private McpLinkServer? mcpLink;
    private System.Threading.Timer? costLog;
    private SceneSnapshot? scene;
    /// <summary>A scene handed over from outside the frame (a benchmark), taken once by the next frame.</summary>
    private SceneSnapshot? pendingScene;
    private SceneSnapshot? lastFrozenScene;
    private DiskSnapshot? benchmarkModel;
    private SceneItem? hovered;
    private SceneItem? pressedItem;
    private FilesystemViewMode presentedFilesystemView;

    private bool closing;
    private bool applicationShown;
    private bool sessionMarked;
    private bool restartingForUpdate;
    private bool deleteDataOnExit;
    private bool firstFrameShown;
    private bool captureRequested;
    private bool renderingSuspended;
    private bool frameInProgress;
    private bool resizePending;
    private bool historyClearPending;
    private bool sceneUploadPending;
    private bool restoringCamera;
    private bool initialFit;
    private bool tabOpeningFrame;
    private string? explorationFocusPending;
    private string? treeVRootFramePending;
    private int displayHz;
    private int uiErrorCount;
    private int gpuRecreates;
    private long lastGpuSample;
    private float previousFrame;
    /// <summary>The elapsed time the picture holds while the view is frozen.</summary>
    private float frozenElapsed;
    private double lastInput = double.NegativeInfinity;
    private double labelUpdated;
    private (Vector3, float, float, float, CanvasRect) labelView;

    private bool nativeDialogQueued;
    private Action? pendingNativeDialog;
    /// <summary>Stands in for the native picker while an exercise runs; the argument asks for a file
    /// rather than a folder.</summary>
    private Func<bool, string?>? DiagnosticPicker;

    // The pointer gesture under way: which button, where it went down and last was, and what it
    // pressed on.
    private MouseButtons dragging = MouseButtons.None;
    private bool gestureMoved;
    private Point mouseDown, previousMouse;
    private MouseButtons releasedButton = MouseButtons.None;
    private double releasedAt = double.NegativeInfinity;
    private bool releasedMoved;
    // A right-button orbit replays from where it started: pointer, camera and pivot at the press.
    private Point orbitMouse;
    private Vector3 orbitTarget, orbitPivot;
    private float orbitAzimuth, orbitElevation;
    private bool orbitSnap;

    /// <summary>While an exercise drives the window, the keyboard's own messages are dropped so
    /// typing on the machine cannot disturb it.</summary>
    private bool IgnoresRealKeys => scriptedInput;
}
