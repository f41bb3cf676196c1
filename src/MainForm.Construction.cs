/*
 * Builds one window. The constructor creates the session (its own SessionController when
 * standalone, or a view obtained from the ApplicationHost) and applies command-line overrides to
 * its settings. It then creates the shared services or borrows them from the host, and connects
 * CompactUi callbacks and form input events so that handled events end in WakeFrame. OnShown
 * creates the GpuRenderer once a window handle exists and starts the session; standalone windows
 * that restore a workspace also start background usage, crash-report and update work, and any
 * scripted exercises named on the command line are launched. FrameReason, Realtime, Animating and
 * FrameLimit derive frame pacing from process motion, animation and whether input arrived within
 * the last 2 seconds.
 */
using System.Diagnostics;
using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The view camera. Its six values (target X, Y and Z, scale, azimuth, elevation) are what
    /// CapturePlacement and CapturingTabView write into a tab's Camera array, and the constructor
    /// replaces it when a new tab has no six-value array.
    /// </summary>
    private readonly CameraState camera = new CameraState();
    /// <summary>
    /// Started when the form is created; its elapsed seconds are compared with lastInput to detect
    /// input within the last 2 seconds.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly FramePacer framePacer = new FramePacer();
    private readonly ProcessMotionPresenter processMotion = new ProcessMotionPresenter();
    private readonly ScreenSpaceIndicatorPresenter screenIndicators = new ScreenSpaceIndicatorPresenter();
    private float frameUiScale = 1f;
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// Runs Tick about every 16 ms, but OnShown starts it only for windows without an
    /// ApplicationHost.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 16 };
    /// <summary>
    /// Fires once a minute and saves usage statistics only while the UsageStatistics setting is on.
    /// </summary>
    private readonly System.Windows.Forms.Timer usageTimer = new System.Windows.Forms.Timer { Interval = 60000 };
    private readonly List<double> frameTimes = new List<double>(), frameIntervals = new List<double>(), gpuTimes = new List<double>();
    private SceneItem[] labels = Array.Empty<SceneItem>();
    private string labelSelection = "";
    private readonly Dictionary<string, SceneItem> labelPlaces = new Dictionary<string, SceneItem>(StringComparer.OrdinalIgnoreCase);
    private double lastFullFrame = double.NegativeInfinity;
    private bool windowActive = true;
    private string displayName = "", lastUiError = "";
    private readonly Dictionary<(string targetKey, string rootPath, FilesystemViewMode view), CameraState> filesystemCameras = new Dictionary<(string targetKey, string rootPath, FilesystemViewMode view), CameraState>();
    private readonly Dictionary<string, SceneSnapshot> lastLiveScene = new Dictionary<string, SceneSnapshot>(StringComparer.Ordinal);
    private readonly List<NavigationPoint> navigation = new List<NavigationPoint>();
    private int navigationIndex = -1;

    internal SessionController View => session;
    internal CompactUi Interface => ui;
    internal string WindowIdentity => windowRecord?.Id ?? session.ViewId;
    internal int DrawnMapLabelCount { get; private set; }
    internal int DrawnMapBadgeCount { get; private set; }
    internal event Action<double, double, double> FrameMeasured;

    private UserSettings settings => session.Settings;
    private DiskSource disk => session.Disk;
    private ProcessSource processes => session.Processes;
    /// <summary>
    /// While a benchmark model exists, its status takes the place of the session's status.
    /// </summary>
    private DiskStatus lastStatus => benchmarkModel?.Status ?? session.Status;
    private ProcessSnapshot processSnapshot => session.ProcessSnapshot;
    private DateTime epoch => session.Epoch;
    private bool opening => session.Opening;
    private bool cancelRequested => session.CancelRequested;
    private string focus => session.Focus;
    private string selectedKey { get => session.SelectedKey; set => session.SetSelection(value); }
    private SceneItem selected { get => ui.Selected; set => ui.SelectItem(value); }
    private DiskEntry selectedEntry { get => ui.InspectedEntry; set => ui.InspectedEntry = value; }
    /// <summary>
    /// Write-only: assigning true marks the session scene dirty, and assigning false does nothing.
    /// </summary>
    private bool sceneDirty { set { if (value) session.MarkSceneDirty(); } }
    private string message { get => session.Message; set => session.ReportMessage(value); }
    /// <summary>
    /// True when hosted, when the workspace-reopen exercise is requested, or when no argument
    /// starts with "--". For example, a standalone run with "--fps 60" does not restore, while a
    /// single folder-path argument still does.
    /// </summary>
    private bool RestoreWorkspace => applicationHost != null || args.Contains("--workspace-reopen-exercise") || !args.Any(a => a.StartsWith("--", StringComparison.Ordinal));
    private bool CountsUsage => RestoreWorkspace || args.Contains("--privacy-exercise");

    /// <summary>
    /// Standalone entry point, with no host, window record, options or tab opening.
    /// </summary>
    public MainForm(string runtimeDirectory, string[] arguments)
        : this(runtimeDirectory, arguments, null, null, null, null)
    {
    }

    /// <summary>
    /// Hosted entry point; the runtime folder comes from the host's session.
    /// </summary>
    internal MainForm(ApplicationHost host, WorkspaceWindowRecord record, UserSettings options, string[] arguments,
        NewTabOpening? opening) : this(host.Session.Runtime, arguments, host, record, options, opening)
    {
    }

    /// <summary>
    /// The order matters: settings reads through session, so the session must exist before the
    /// overrides below, and ui must exist before any step that touches it.
    /// </summary>
    private MainForm(string runtimeDirectory, string[] arguments, ApplicationHost host,
        WorkspaceWindowRecord record, UserSettings options, NewTabOpening? opening)
    {
        runtime = runtimeDirectory;
        args = arguments;
        applicationHost = host;
        windowRecord = record;
        reopenMapOnShow = opening?.ReopenMap == true;
        // Standalone windows may have a null record; record.Id is read only on the hosted branch.
        session = host == null ? new SessionController(runtime) : host.Session.CreateView(options, record.Id);
        // --full-scan turns off process-paths-only and switches every tab that has a map panel to
        // a full scan.
        if (args.Contains("--full-scan"))
        {
            settings.ProcessPathsOnly = false;
            foreach (var tab in settings.Workspaces)
            {
                if (tab.MapPanel != null)
                    tab.MapPanel.ScanMode = MapScanMode.Full;
            }
        }
        if (args.Contains("--exploration") && session.ActiveTab.MapPanel != null)
            session.ActiveTab.MapPanel.View = FilesystemViewMode.NestedCircles;
        // A negative --tab becomes 0; the upper bound is not checked here.
        if (int.TryParse(Option("--tab"), out int activeTab)) settings.ActiveWorkspace = Math.Max(0, activeTab);
        // --fps is clamped to 0–1000, so "5000" becomes 1000; FrameLimit treats 0 as "use the
        // display rate" when idle.
        if (int.TryParse(Option("--fps"), out int f)) settings.FrameRateLimit = Math.Clamp(f, 0, 1000);
        // Parsed with the invariant culture so "1.25" reads the same in every locale, then clamped
        // to 0.75–2 (3 becomes 2).
        if (float.TryParse(Option("--ui-scale"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float scale))
            settings.UiScale = Math.Clamp(scale, .75f, 2f);
        Text = "BrariVo";
        BackColor = Color.Black;
        AutoScaleMode = AutoScaleMode.None;
        // Benchmark runs get a fixed 1920×1080 client area; other runs start at 1600×960.
        ClientSize = new Size(args.Contains("--benchmark") ? 1920 : 1600, args.Contains("--benchmark") ? 1080 : 960);
        MinimumSize = Size.Empty;
        StartPosition = FormStartPosition.CenterScreen;
        // If the icon cannot be extracted, the exception is swallowed and the default icon stays.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (ArgumentException) { }
        // Runs after the default size and centring are set, so restored placement can override
        // them.
        if (RestoreWorkspace) RestoreWindow();
        // The form paints nothing itself and skips background erasing; OnPaint only wakes the GPU
        // frame loop.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
        // A positive --seconds value keeps Realtime true.
        smokeSeconds = int.TryParse(Option("--seconds"), out int s) ? s : 0;
        capturePath = Option("--capture");
        captureAt = float.TryParse(Option("--capture-at"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float at) ? at : 0;
        // The last argument is false when --no-elevation is given.
        ui = new CompactUi(session, ChooseFolder, Fit, CameraChanged, !args.Contains("--no-elevation"));
        InitializeWindowsIntegration();
        ui.QuickFindViewStep = record?.QuickFindViewStep ?? 0;
        // Standalone windows build their own update service; its last argument is false under the
        // development layout.
        updates = host?.Updates ?? new UpdateService(runtime, AppContext.BaseDirectory, settings.UpdateChannel,
            null, null, null, !Program.DevelopmentLayout);
        reports = host?.Reports ?? new ErrorReportInbox(runtime);
        ui.Updates = updates; ui.Reports = reports; ui.RestartToUpdateRequested += RestartToUpdate;
        usage = host?.Usage ?? new UsageStatistics(runtime);
        ui.Usage = usage;
        ui.RuntimeFolder = runtime;
        ui.DataDeletionAllowed = !Program.DevelopmentLayout;
        license = host?.License ?? new LicenseService(runtime);
        ui.License = license; session.Allows = license.Allows;
        ui.NativeAction = QueueNativeAction;
        ui.OperationFolderPicker = ChooseOperationFolder;
        ui.OwnerWindow = () => Handle;
        fileJobs = host?.Jobs ?? new FileJobs(() => Handle);
        ui.Jobs = fileJobs;
        ui.JobOriginId = record?.Id ?? "";
        // Only standalone windows handle job completions themselves; hosted windows receive them
        // through ReceiveJob.
        ui.ManageJobCompletions = host == null;
        if (host != null)
        {
            ui.McpSession = host.McpSession;
            ui.OpenFreshFilesWindow = host.OpenFreshFiles;
            ui.WorkspaceCapacity = host.CanAddWorkspace;
        }
        ui.Attention = Attention;
        ui.UploadImage = UploadImage; ui.ReleaseImage = ReleaseImage; ui.QuitRequested += PerformQuit;
        ui.CloseWindowRequested += () => { if (!closing) Close(); };
        if (host != null)
        {
            ui.WorkspaceCommandRequested = (command, json) => host.HandleWorkspaceCommand(this, command, json);
            ui.SavedWorkspaceNameRequested = host.SuggestSavedName;
            ui.OpenTabInNewWindowRequested = (tab, opening) => host.ShowTabInNewWindow(this, tab, opening);
            ui.WorkspaceLauncherRequested = host.ShowWorkspaceLauncher;
            ui.WorkspaceRenameCommitted = host.PrepareSavedWorkspaceRename;
        }
        ui.DeleteAllDataRequested += DeleteAllData;
        ui.UsageStatisticsChanged += UsageStatisticsChanged;
        usageTimer.Tick += (_, _) => { if (settings.UsageStatistics) _ = SaveUsageAsync(); };
        presentedFilesystemView = ui.FilesystemView;
        InitializeNavigation();
        if (opening.HasValue)
        {
            ui.ApplyNewTabOpening(opening.Value);
            // A new tab without a six-value saved camera starts from a fresh camera, with
            // restoring and the initial fit turned off, and tabOpeningFrame is set instead.
            if (ui.ActiveTab.Camera.Length != 6)
            {
                camera = new CameraState();
                restoringCamera = initialFit = false;
                tabOpeningFrame = true;
            }
        }
        ui.DrawMapOverlay = PrepareDisplay;
        ui.FrameRequested += FrameItem;
        ui.NavigateRequested += NavigateTo;
        ui.HistoryRequested += NavigateHistory;
        ui.OverheadRequested += () => OverheadView();
        // Navigation is saved first, then the current camera is stored in the same six-value
        // layout that CapturePlacement uses.
        ui.CapturingTabView += tab => { SaveNavigation(); tab.Camera = new[] { camera.Target.X, camera.Target.Y, camera.Target.Z, camera.Scale, camera.Azimuth, camera.Elevation }; };
        // The new tab's camera is loaded before navigation is reset and the overhead view is
        // applied.
        ui.TabChanged += (previous, next) => { LoadCameraForCurrentView(); ResetNavigation(); RefreshTitle(); OverheadView(); };
        // Both FreezeChanged handlers run in subscription order; when freezing ends, the current
        // scene is remembered as lastFrozenScene and the detail view is activated.
        ui.FreezeChanged += value => { if (!value) { lastFrozenScene = ui.Active?.Scene; ui.ActivateDetail(); } };
        ui.FreezeChanged += Wiring.FreezeChanged;
        KeyPreview = true;
        // Any argument "--exercise" or ending in "-exercise" marks scripted input, which also
        // turns off external drag and drop.
        scriptedInput = args.Any(a => a == "--exercise" || a.EndsWith("-exercise", StringComparison.Ordinal));
        MouseMove += OnMouseMove;
        MouseDown += OnMouseDown;
        MouseUp += OnMouseUp;
        MouseWheel += OnMouseWheel;
        AllowDrop = !scriptedInput;
        DragEnter += OnExternalDrag;
        DragOver += OnExternalDrag;
        DragDrop += OnExternalDrop;
        DragLeave += (_, _) => { ui.ExternalDragChanged(false); WakeFrame(false); };
        KeyPress += OnKeyPress;
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        MouseDoubleClick += (_, e) => { ui.DoubleClick(e.X, e.Y); WakeFrame(false); };
        Resize += Wiring.OnResize;
        MouseCaptureChanged += (_, _) => { ui.MouseRelease(); WakeFrame(false); };
        FollowDpi();
        Move += (_, _) => WakeFrame(false);
        // The cost of each tick is recorded under the "update" name.
        timer.Tick += (_, _) => { using var wait = RunningCost.Measure("update"); Tick(); };
        // Only standalone windows hook Application.Idle.
        if (host == null)
            Application.Idle += OnApplicationIdle;
        FormClosing += OnClosing;
    }

    /// <summary>
    /// Does nothing while closing. Otherwise it restores a minimized window, shows and activates
    /// it, optionally focuses search, and requests a frame.
    /// </summary>
    internal void BringForward(bool find = false)
    {
        if (closing) return;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        renderer?.ActivateContext();
        if (find) ui.FocusSearch();
        WakeFrame(false);
    }

    /// <summary>
    /// An unknown id leaves the active tab unchanged, but the window is still brought forward.
    /// </summary>
    internal void ShowWorkspace(string id)
    {
        int index = settings.Workspaces.FindIndex(tab => tab.Id == id);
        if (index >= 0)
        {
            renderer?.ActivateContext();
            ui.SwitchTab(index);
            ui.FocusWorkspaceQuery();
        }
        BringForward();
    }

    /// <summary>
    /// Only windows with a record get a tab-specific title: the main window shows the plain name,
    /// and other windows prefix the active tab's name.
    /// </summary>
    internal void RefreshTitle()
    {
        if (windowRecord == null) return;
        WorkspaceTab tab = session.ActiveTab;
        Text = windowRecord.Main ? "BrariVo" : tab.Name + " — BrariVo";
    }

    /// <summary>
    /// Saves the active tab's camera and navigation together with the window placement into the
    /// record.
    /// </summary>
    internal void CapturePlacement(WorkspaceWindowRecord record)
    {
        SaveNavigation();
        WorkspaceTab tab = session.ActiveTab;
        tab.Camera = new[]
        {
            camera.Target.X, camera.Target.Y, camera.Target.Z,
            camera.Scale, camera.Azimuth, camera.Elevation
        };
        // When maximized or minimized, RestoreBounds gives the normal-state rectangle; the
        // maximized state is stored separately.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        record.X = bounds.X;
        record.Y = bounds.Y;
        record.Width = bounds.Width;
        record.Height = bounds.Height;
        record.Maximized = WindowState == FormWindowState.Maximized;
        record.QuickFindViewStep = ui.QuickFindViewStep;
    }

    /// <summary>
    /// Cancels pending MCP requests with an exit message and disables the form so no further input
    /// reaches it.
    /// </summary>
    internal void PrepareHostExit()
    {
        renderer?.ActivateContext();
        ui.CancelMcpRequests("BrariVo is exiting.");
        Enabled = false;
    }

    /// <summary>
    /// Ignored while closing; otherwise the UI takes the job and, depending on select, may select
    /// it.
    /// </summary>
    internal void ReceiveJob(FileJobs.Job job, bool select)
    {
        if (closing) return;
        renderer?.ActivateContext();
        ui.ReceiveJobCompletion(job, select);
        WakeFrame(false);
    }

    internal Task OpenFolderForExercise(string folder)
    {
        renderer?.ActivateContext();
        return OpenFolder(folder);
    }

    internal void SaveScreenshotForExercise(string path)
    {
        renderer?.ActivateContext();
        renderer?.SaveScreenshot(path);
    }

    internal void RecreateGraphicsForExercise()
    {
        renderer?.ActivateContext();
        RecreateGraphics();
        WakeFrame(false);
    }

    // The picture of a file goes onto the GPU as a folder's texture, held the way drawn rows hold
    // theirs; the folder is remembered under the file, so ForgetTexturedForExercise lets it go.
    internal async Task InstallTextureForExercise(string file, string folder)
    {
        // The preview is decoded off the UI thread, so closing is rechecked after the await, and
        // non-image previews are dropped.
        var picture = await Task.Run(() => FileContents.Preview(file, CancellationToken.None));
        if (closing || IsDisposed || picture.Kind != PreviewKind.Image) return;
        renderer?.ActivateContext();
        ui.HoldTextureForExercise(folder, new VisualPixels(picture.Width, picture.Height, picture.Rgba));
        texturedForExercise[file] = folder;
        WakeFrame(false);
    }

    internal void ForgetTexturedForExercise(string file)
    {
        // Unknown files and closing windows are ignored; the mapping is removed before the texture
        // is released.
        if (closing || IsDisposed || !texturedForExercise.TryGetValue(file, out var folder)) return;
        texturedForExercise.Remove(file);
        renderer?.ActivateContext();
        ui.ReleaseTextureForExercise(folder);
        WakeFrame(false);
    }

    /// <summary>
    /// Maps each exercised file, compared case-insensitively, to the folder whose texture it
    /// supplied.
    /// </summary>
    readonly Dictionary<string, string> texturedForExercise = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Simulates a hover, a press and a release at one point, waiting 150, 75 and 75 ms in turn.
    /// After each wait it rechecks closing and reactivates the GPU context before the next event.
    /// </summary>
    internal async Task ClickForExercise(Vector2 point, MouseButtons button = MouseButtons.Left)
    {
        if (closing || IsDisposed) return;
        renderer?.ActivateContext();
        // Coordinates are cast to int, so 10.7 becomes 10.
        var at = new Point((int)point.X, (int)point.Y);
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, at.X, at.Y, 0));
        WakeFrame(false);
        await Task.Delay(150);
        if (closing || IsDisposed) return;
        renderer?.ActivateContext();
        OnMouseDown(this, new MouseEventArgs(button, 1, at.X, at.Y, 0));
        WakeFrame(false);
        await Task.Delay(75);
        if (closing || IsDisposed) return;
        renderer?.ActivateContext();
        OnMouseUp(this, new MouseEventArgs(button, 1, at.X, at.Y, 0));
        WakeFrame(false);
        await Task.Delay(75);
    }

    /// <summary>
    /// Runs only when --cost-log names a path. It overwrites the file with a CSV header, then a
    /// thread-pool timer appends one row per second, starting one second later.
    /// </summary>
    private void StartCostLog()
    {
        string path = Option("--cost-log");
        if (path == null) return;
        // "--cost-processes off" turns process monitoring off so it does not add to the measured
        // cost.
        if (Option("--cost-processes") == "off") _ = session.SetProcessMonitoringAsync(false);
        var started = Stopwatch.StartNew();
        File.WriteAllText(path, "seconds,cpuMs,workingSetMb,privateMb,managedMb,gen0,gen1,gen2," +
            "framesInput,framesMotion,framesAnimation,framesOther,frameMsInput,frameMsMotion," +
            "frameMsAnimation,frameMsOther,updates,updateMs,builds,buildMs,diskMs,historyMs,processesMs,gpuMs,machineMs,reusedInterface,minimized,phase,entries,steps\r\n");
        bool minimized = false;
        costLog = new System.Threading.Timer(_ =>
        {
            try
            {
                using var current = Process.GetCurrentProcess();
                var frame = RunningCost.Read();
                DiskStatus status = session.Status;
                try
                {
                    // The minimized flag is read on the UI thread through BeginInvoke, so each row
                    // shows the value from an earlier request; the first row shows 0.
                    if (!closing && IsHandleCreated)
                        BeginInvoke(() => minimized = WindowState == FormWindowState.Minimized);
                }
                catch (InvalidOperationException)
                {
                }
                // One CSV row: elapsed seconds, CPU time, memory in MiB (bytes ÷ 1048576), GC
                // counts, frame and worker timings, and the quoted phase with double quotes
                // changed to single so the row stays parseable.
                string line = string.Join(",", started.Elapsed.TotalSeconds.ToString("0.000", Inv),
                    current.TotalProcessorTime.TotalMilliseconds.ToString("0.0", Inv),
                    (current.WorkingSet64 / 1048576.0).ToString("0.0", Inv),
                    (current.PrivateMemorySize64 / 1048576.0).ToString("0.0", Inv),
                    (GC.GetTotalMemory(false) / 1048576.0).ToString("0.0", Inv),
                    GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2),
                    string.Join(",", (long[])frame.Frames.Clone()),
                    string.Join(",", Array.ConvertAll(frame.FrameMs, value => value.ToString("0.000", Inv))),
                    frame.Updates, frame.UpdateMs.ToString("0.000", Inv),
                    frame.Builds, frame.BuildMs.ToString("0.000", Inv),
                    string.Join(",", Array.ConvertAll(frame.WorkerMs, value => value.ToString("0.000", Inv))),
                    frame.ReusedInterface, minimized ? 1 : 0, "\"" + status.Phase.Replace("\"", "'") + "\"",
                    status.Entries,
                    RunningCost.NamedMilliseconds());
                File.AppendAllText(path, line + "\r\n");
            }
            catch (IOException)
            {
            }
        }, null, 1000, 1000);
    }

    /// <summary>
    /// Checks in priority order: input within 2 seconds, then process motion while not frozen, then
    /// animation, otherwise Other.
    /// </summary>
    private RunningCost.Reason FrameReason(double now)
    {
        if (now - lastInput < 2) return RunningCost.Reason.Input;
        if (!ui.Frozen && processMotion.IsMoving) return RunningCost.Reason.Motion;
        if (Animating) return RunningCost.Reason.Animation;
        return RunningCost.Reason.Other;
    }

    /// <summary>
    /// Returns the argument after the flag, or null if the flag is missing or is the last argument.
    /// For ["--fps","60"] it returns "60"; for ["--fps"] it returns null.
    /// </summary>
    private string Option(string name)
    {
        int index = Array.IndexOf(args, name);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>
    /// async void, so any exception, including one from an awaited start, goes to RecoverGraphics
    /// rather than being lost. The renderer needs Handle, so it is created here and not in the
    /// constructor.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            renderer = new GpuRenderer(Handle, ClientSize.Width, ClientSize.Height);
            frameWakeup = new FrameWakeup(() => WakeFrame(true));
            NoteDisplay(false);
            if (applicationHost == null) timer.Start();
            if (!args.Contains("--benchmark"))
            {
                // Benchmark runs skip the map reopen and the session start.
                if (reopenMapOnShow) await session.ActivateMapAsync(ui.ActiveTab, true, null, false, false);
                await session.StartAsync(false, RestoreWorkspace);
            }
            if (RestoreWorkspace && applicationHost == null)
            {
                // First run is offered only when no "--" arguments are present and FirstRunVersion
                // is below 5.
                ui.FirstRunPending = !args.Any(a => a.StartsWith("--", StringComparison.Ordinal)) && settings.FirstRunVersion < 5;
                if (ui.FirstRunPending) ui.FirstRunFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                bool counting = settings.UsageStatistics;
                if (counting) usage.BeginSession(AppVersion.Number, settings.UpdateChannel, settings.UiScale);
                sessionMarked = true;
                // Counts crashes from earlier sessions and refreshes reports in the background.
                // When counting, it records each crash and sends pending usage; cancelling the
                // lifetime token ends the send quietly.
                _ = Task.Run(async () =>
                {
                    int crashes = ErrorReports.BeginSession(runtime);
                    reports.Refresh();
                    try
                    {
                        if (!counting) return;
                        for (int i = 0; i < crashes; i++) usage.NoteCrash();
                        await usage.SendPendingAsync(reports.Server, null, lifetime.Token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                });
                usageTimer.Start();
                updates.CleanUp();
                // The environment variable overrides the first update check delay, which defaults
                // to 20 seconds; later checks are 6 hours apart.
                int firstCheck = int.TryParse(Environment.GetEnvironmentVariable("BRARIVO_UPDATE_FIRST_CHECK_SECONDS"), out int seconds) ? seconds : 20;
                // Checks are allowed only while they are enabled, first run is finished (version 5
                // or later), and the layout is not the development one.
                updates.StartBackground(() => settings.CheckForUpdates && settings.FirstRunVersion >= 5 && !Program.DevelopmentLayout,
                    TimeSpan.FromSeconds(firstCheck), TimeSpan.FromHours(6));
                // Names are loaded 15 seconds after startup, on the default scheduler rather than
                // the UI thread.
                _ = Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(_ => session.Names.EnsureLoaded(), TaskScheduler.Default);
            }
            else reports.RefreshInBackground();
            if (applicationHost != null)
            {
                // Hosted windows ignore the arguments here; the host can suppress the first-run
                // folder.
                ui.FirstRunPending = settings.FirstRunVersion < 5;
                if (ui.FirstRunPending && !applicationHost.SuppressFirstRunMapping)
                    ui.FirstRunFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                RefreshTitle();
            }
            applicationShown = true;
            if (args.Contains("--find")) ui.FocusSearch();
            if (applicationHost == null) StartIndexService();
            if (applicationHost == null && !args.Contains("--benchmark")) StartMcpLink();
            if (args.Contains("--update-exercise")) ExerciseUpdateAsync();
            string smoke = Option("--smoke");
            if (smoke != null) _ = OpenFolder(smoke);
            StartCostLog();
            if (args.Contains("--network-smoke")) _ = session.SetNetworkMonitoringAsync(true, !args.Contains("--no-elevation"));
            // The exercise runs are not awaited, so several can run at once if their flags are
            // combined.
            if (args.Contains("--exercise")) ExerciseAsync();
            if (args.Contains("--scope-exercise")) ExerciseScopeAsync();
            if (args.Contains("--ui-exercise")) ExerciseUiAsync();
            if (args.Contains("--exploration-exercise")) ExerciseExplorationAsync();
            if (args.Contains("--instrument-exercise")) ExerciseInstrumentAsync();
            if (args.Contains("--network-exercise")) ExerciseNetworkAsync();
            if (args.Contains("--view-exercise")) ExerciseViewAsync();
            if (args.Contains("--activity-exercise")) ExerciseActivityAsync();
            if (args.Contains("--event-highlight-exercise")) ExerciseEventHighlightAsync();
            if (args.Contains("--process-motion-exercise")) ExerciseProcessMotionAsync();
            if (args.Contains("--indicator-exercise")) ExerciseIndicatorAsync();
            if (args.Contains("--fileio-exercise")) ExerciseFileIoAsync();
            if (args.Contains("--recovery-exercise")) ExerciseRecoveryAsync();
            if (args.Contains("--workspace-reopen-exercise")) ExerciseWorkspaceReopenAsync();
            if (args.Contains("--privacy-exercise")) ExercisePrivacyAsync();
            if (args.Contains("--mcp-exercise")) ExerciseMcpAsync();
            if (args.Contains("--workspace-mcp-exercise") && applicationHost?.TryBeginWorkspaceMcpExercise() == true)
                ExerciseWorkspaceMcpAsync();
            if (args.Contains("--service-exercise")) ExerciseServiceAsync(args.Contains("--with-uac"));
            if (args.Contains("--benchmark")) RunBenchmark();
        }
        catch (Exception error)
        {
            RecoverGraphics(error);
        }
    }

    /// <summary>
    /// Painting is done by the renderer, so a paint request only schedules a frame.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) => WakeFrame(false);

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the result is (not frozen and processes moving) or
    /// recent input or Animating or a smoke run or a benchmark.
    /// </summary>
    private bool Realtime => !ui.Frozen && processMotion.IsMoving || clock.Elapsed.TotalSeconds - lastInput < 2 ||
        Animating || smokeSeconds > 0 || args.Contains("--benchmark");

    /// <summary>
    /// False whenever frozen. Otherwise renderer animation counts only when the map has area, while
    /// ui.Animated counts even with an empty map.
    /// </summary>
    private bool Animating
    {
        get
        {
            if (ui.Frozen) return false;
            CanvasRect map = ui.MapRect;
            return map.Width > 0 && map.Height > 0 &&
                (renderer?.Animating((float)session.ElapsedSeconds, ui.Context.EventDurationSeconds) ?? false) || ui.Animated;
        }
    }

    /// <summary>
    /// Within 2 seconds of input, with an unknown display rate (1 or less), or in a benchmark, the
    /// user's limit is used as it is. Otherwise a limit of 0 means the display rate, and any other
    /// value is capped by it. For example, a limit of 0 on a 144 Hz display gives 144 when idle.
    /// </summary>
    private int FrameLimit
    {
        get
        {
            bool benchmark = args.Contains("--benchmark");
            int limit = clock.Elapsed.TotalSeconds - lastInput < 2 || displayHz <= 1 || benchmark ? settings.FrameRateLimit
                : settings.FrameRateLimit == 0 ? displayHz : Math.Min(settings.FrameRateLimit, displayHz);
            if (windowActive || benchmark) return limit;
            // An inactive window outside a benchmark is capped at BackgroundFrameLimit, and a
            // limit of 0 becomes exactly BackgroundFrameLimit.
            return limit == 0 ? BackgroundFrameLimit : Math.Min(limit, BackgroundFrameLimit);
        }
    }
}
