using System.Diagnostics;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVo;

// ViewId distinguishes main from extra window sessions.
public sealed class SessionController : IDisposable
{
    /// <summary>
    /// Caps the merged activity list at the newest 512 entries, both for Activities in UpdateLoop
    /// and for the activity passed to the investigation projector; each merge sorts by ObservedUtc
    /// descending before taking this many.
    /// </summary>
    public const int VisibleActivityLimit = 512;
    /// <summary>
    /// Four paths, the same count RequestSpaces keeps from each request.
    /// </summary>
    public const int SpaceRequestLimit = 4;

    /// <summary>
    /// Passed with SetDemand, ShowFolders and GetVisibleFolder so the shared session can tell this
    /// view's requests apart; when the constructor gets no id it is a new GUID in "N" format, 32
    /// hex digits with no dashes.
    /// </summary>
    public string ViewId { get; }
    public ApplicationSession Application => application;

    /// <summary>
    /// Built fresh on each read. It is the status shown when no map is active and, with Phase and
    /// Root replaced, the status shown for a tab whose folder has no open root.
    /// </summary>
    static DiskStatus EmptyDiskStatus => new("Select folder", "", 0, 0, 0, 0, 0, false, null, 0, false);

    // Installation, privileged collection, NTFS metadata and settings belong to the
    // process. Every instance below is one visible workspace, with its own viewport
    // and current scan scope, but attaches to the shared application session.
    public SessionController(string runtimeDirectory) : this(new(runtimeDirectory), null, null, true)
    { }
    /// <summary>
    /// Used for views that share an existing ApplicationSession; because ownsApplication is false,
    /// Dispose leaves that session running.
    /// </summary>
    internal SessionController(ApplicationSession application, UserSettings settings, string viewId = null)
        : this(application, settings, viewId, false)
    { }
    /// <summary>
    /// The order of steps matters: activeTab must be chosen before MigrateWorkspaceState, because
    /// migration writes into ActiveContext and activeTab.Camera, and the investigation request,
    /// focus and selection are read from the context only after migration has filled it.
    /// </summary>
    SessionController(ApplicationSession application, UserSettings settings, string viewId, bool ownsApplication)
    {
        // ownsApplication decides whether Dispose also disposes the shared session; only the
        // public runtime-directory constructor sets it.
        this.application = application; this.ownsApplication = ownsApplication;
        runtime = application.Runtime;
        ViewId = viewId ?? Guid.NewGuid().ToString("N");
        // With no settings given, the view takes a copy seeded from a saved window record, so its
        // tab edits stay apart from the saved settings until CaptureViewSettings writes them back.
        Settings = settings ?? StandaloneViewSettings(application);
        Workspace = application.Workspace;
        Epoch = application.Epoch;
        // Clamps a stale saved index into range, so ActiveWorkspace 5 with three tabs selects
        // index 2. With an empty Workspaces list the upper bound is -1, and Math.Clamp throws when
        // max is below min, so at least one tab must exist.
        activeTab = Settings.Workspaces[Math.Clamp(Settings.ActiveWorkspace, 0,
            Settings.Workspaces.Count - 1)];
        MigrateWorkspaceState();
        // Query, spectate target and follow-files come from the tab's own context, while the three
        // sort fields and their directions come from the process-wide investigation settings;
        // ActivateTab and SetInvestigation keep this same split.
        investigationRequest = new()
        {
            Query = ActiveContext.Query, Spectate = ActiveContext.Spectate,
            SortField = Settings.Investigation.SortField,
            Descending = Settings.Investigation.Descending,
            ProcessSortField = Settings.Investigation.ProcessSortField,
            ProcessDescending = Settings.Investigation.ProcessDescending,
            ConnectionSortField = Settings.Investigation.ConnectionSortField,
            ConnectionDescending = Settings.Investigation.ConnectionDescending,
            FollowFiles = ActiveContext.FollowFiles
        };
        focus = ActiveContext.Focus;
        selectedKey = ActiveContext.SelectedKey;
        Disks = application.Disks;
        Sizes = application.Sizes;
        ScanRecipes = application.ScanRecipes;
        Names = application.Names;
        Browser = application.Browser;
        // A DiskSource with no root. Disk, PrepareDiskLoop and UpdateLoop fall back to it whenever
        // no root is active, and Dispose disposes it.
        idleDisk = new(runtime, null);
        Tracing = application.Tracing;
        Processes = application.Processes;
        Network = application.Network;
        FileIo = application.FileIo;
        ActivityStore = application.ActivityStore;
        Machine = application.Machine;
        // Registration comes last, so the shared session sees the view only after every field
        // above is set.
        application.Register(this);
    }

    // Extra workspace windows seed their layout and preferences from the saved
    // main window; learned meanings and lenses remain machine-global.
    static UserSettings StandaloneViewSettings(ApplicationSession application)
    {
        UserSettings saved = application.Settings;
        // The fallback chain picks the saved main window, then any saved window, then whatever
        // MainToReopen rebuilds from the last main window, and finally a new main window with one
        // "Files" tab. Records taken from the saved list are copied first, so edits to this view
        // do not reach the saved record directly.
        WorkspaceWindowRecord window = saved.Windows.FirstOrDefault(w => w.Main)?.Copy()
            ?? saved.Windows.FirstOrDefault()?.Copy()
            ?? WindowSessionRestoration.MainToReopen(saved.LastMainWindow, saved.Workspaces,
                new HashSet<string>(), new HashSet<string>())
            ?? new()
            {
                Main = true,
                Workspaces = [WorkspaceLayout.CreateTab("Files")]
            };
        // The view gets a full copy of the saved settings, with only its tab list and active index
        // replaced by the chosen window's.
        UserSettings settings = saved.Copy();
        settings.Workspaces = window.Workspaces;
        settings.ActiveWorkspace = window.ActiveWorkspace;
        // The callback is stored on the shared session, so the most recent standalone view to call
        // this method is the one whose window record it writes. When invoked, it copies the global
        // preferences from the view back into the saved settings, then the view's tabs into the
        // window record.
        application.CaptureViewSettings = view =>
        {
            ApplicationHost.CopyGlobals(view.Settings, saved);
            window.Workspaces = view.Settings.Workspaces;
            window.ActiveWorkspace = view.Settings.ActiveWorkspace;
            window.SyncTabs();
            // Removing the record by Id before prepending it leaves exactly one copy, at the front
            // of saved.Windows.
            saved.Windows = saved.Windows.Where(w => w.Id != window.Id).Prepend(window).ToList();
        };
        return settings;
    }
    public UserSettings Settings { get; }
    public WorkspaceState Workspace { get; }
    public DiskSourcePool Disks { get; }
    public FolderSizes Sizes { get; }
    public ScanRecipes ScanRecipes { get; }
    public FolderBrowser Browser { get; }
    public NameIndex Names { get; private set; }
    public DiskSource Disk
    {
        // Returns the active root's source, or the rootless idleDisk when no map is open, so
        // callers such as Query and GetById in InvestigationQueryLoop get a non-null source.
        get { lock (stateGate) return active?.Source ?? idleDisk; }
    }

    // Test hooks still apply to actual reads, including any scan started later.
    internal Func<Task> TestBeforeStart
    {
        set
        {
            // The hook is set on the pool, so roots opened later pick it up, and on every root
            // that is already open.
            Disks.TestBeforeStart = value;
            lock (stateGate) foreach (var root in roots.Values)
                    root.Source.TestBeforeStart = value;
        }
    }
    internal Action TestSnapshotRead
    {
        // Same pattern as TestBeforeStart: the pool covers roots opened later, and the loop covers
        // the ones already open.
        set { Disks.TestSnapshotRead = value; lock (stateGate) foreach (var root in roots.Values) root.Source.TestSnapshotRead = value; }
    }
    public ProcessSource Processes { get; }
    public NetworkSource Network { get; }
    public FileIoSource FileIo { get; }
    public TracingCoordinator Tracing { get; }
    public SessionActivityStore ActivityStore { get; }
    public MachineSource Machine { get; }
    public ProgramUsage Usage => application.Usage;
    public DateTime Epoch { get; }
    public double ElapsedSeconds => application.ElapsedSeconds;
    /// <summary>
    /// Status, DiskSnapshot and Activities are replaced whole by the loops and read without
    /// stateGate, so Volatile.Read makes sure a reader sees a complete, recently published object.
    /// </summary>
    public DiskStatus Status => Volatile.Read(ref status);
    public DiskSnapshot DiskSnapshot => Volatile.Read(ref diskSnapshot);
    public ProcessSnapshot ProcessSnapshot => application.ProcessSnapshot;
    public NetworkSnapshot NetworkSnapshot => application.NetworkSnapshot;
    public FileIoSnapshot FileIoSnapshot => application.FileIoSnapshot;
    public WorldActivity[] Activities => Volatile.Read(ref activities);
    public SessionActivity[] ActivityEntries => application.ActivityEntries;
    public bool Opening => opening;
    public bool CancelRequested => cancelRequested;
    public bool ProcessEnabled => application.ProcessEnabled;
    public WorkspaceTab ActiveTab
    {
        get { lock (stateGate) return activeTab; }
    }
    public TabContext ActiveContext
    {
        // Creates the tab's context on first use; the assignment happens outside stateGate, after
        // the tab reference has been read under it.
        get { var tab = ActiveTab; return tab.Context ??= new(); }
    }
    // These must follow the visible tab, not whichever scan last reported ready.
    public string Focus
    {
        get { lock (stateGate) return focus; }
    }
    public string SelectedKey
    {
        get { lock (stateGate) return selectedKey; }
    }
    public string Message => Volatile.Read(ref message);
    public int Generation => Volatile.Read(ref generation);
    public async Task StartAsync(bool requestElevation = false, bool restoreWorkspace = true)
    {
        // Throws if the view is already disposed. When the workspace is not being restored,
        // process monitoring is switched on in the workspace state before the shared session
        // starts.
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!restoreWorkspace)
        {
            lock (Workspace)
                Workspace.ProcessMonitoring = true;
        }
        await application.StartAsync(requestElevation).ConfigureAwait(false);
        lock (stateGate)
        {
            // The ??= assignments under stateGate start each loop only once, even if StartAsync is
            // called again. SpaceLoop is not started here; RequestSpaces starts it when the first
            // paths arrive.
            worker ??= Task.Run(UpdateLoop);
            diskWorker ??= Task.Run(PrepareDiskLoop);
            investigationWorker ??= Task.Run(InvestigationQueryLoop);
        }
        if (restoreWorkspace)
            await ActivateMapAsync(ActiveTab, restore: true).ConfigureAwait(false);
    }
    public Func<ProFeature, bool> Allows
    {
        get => application.Allows;
        set => application.Allows = value;
    }
    public Task OpenFolderAsync(string root)
    {
        // Works only on the active tab's map panel. The folder is normalised, focus moves to the
        // folder itself, and the selection is cleared before the map is reopened with monitoring
        // requested.
        var tab = ActiveTab; var panel = tab.MapPanel;
        if (panel is null)
        {
            // The message is the only feedback here; the returned task completes at once without
            // opening anything.
            ReportMessage("This tab has no Folder map panel. Add one to open a folder here."); return Task.CompletedTask;
        }
        panel.Folder = Paths.Normalize(root);
        var c = tab.Context ??= new(); c.Focus = panel.Folder; c.SelectedKey = "";
        return ActivateMapAsync(tab, true, true);
    }
    public Task RescanAsync()
    {
        // Does nothing when the active tab has no map panel or its folder is empty; otherwise it
        // reopens with monitoring requested, the same as OpenFolderAsync.
        var tab = ActiveTab; var panel = tab.MapPanel; if (panel?.Folder is not { Length: > 0 }) return Task.CompletedTask;
        return ActivateMapAsync(ActiveTab, true, true);
    }
    public void ActivateTab(WorkspaceTab tab, bool browseOnly = false, bool reopenMap = false)
    {
        ArgumentNullException.ThrowIfNull(tab);
        var context = tab.Context ??= new();
        // A tab change invalidates Investigation's request the same way a query edit
        // does, so the open query is cancelled at once.
        lock (stateGate)
        {
            // Re-selecting the current tab returns before anything is saved, cancelled or redrawn.
            if (ReferenceEquals(activeTab, tab)) return;
            activeTab = tab;
            investigationRequest = investigationRequest with
            {
                Query = context.Query,
                Spectate = context.Spectate,
                FollowFiles = context.FollowFiles
            };
            // Raising the revision makes InvestigationQueryLoop see a changed request and makes
            // PrepareInvestigation stop reusing the prepared file page built for the previous tab.
            investigationRequestRevision++;
            investigationChangedUtc = DateTime.UtcNow;
            investigationQueryCancellation?.Cancel();
        }
        // IndexOf returns -1 for a tab that is not in Settings.Workspaces, and Math.Max turns that
        // into 0.
        Settings.ActiveWorkspace = Math.Max(0, Settings.Workspaces.IndexOf(tab));
        // Runs without being awaited. browseOnly becomes existingOnly, so a tab only shows a root
        // that is already open. The continuation runs only on failure and reports the first inner
        // exception, unless the view has been disposed by then.
        _ = ActivateMapAsync(tab, reopenMap, existingOnly: browseOnly).ContinueWith(t =>
        {
            var ex = t.Exception?.InnerException;
            if (ex is not null && !disposed) ReportMessage(ex.Message);
        }, TaskContinuationOptions.OnlyOnFaulted);
        SaveSettings(); MarkSceneDirty();
    }

    // The loose state moved to the active tab's Context in schema 2. Copy a populated
    // v1 workspace exactly once.
    void MigrateWorkspaceState()
    {
        // Only a workspace below version 2 gets its loose fields copied into the active tab; the
        // v1 fields are dropped in both cases.
        if (Workspace.Version >= 2)
        {
            // v1 columns have no writers, so delete them.
            Workspace.ForgetVersion1();
            return;
        }
        // The single v1 root is written into every map panel whose folder is the empty string and
        // becomes the only entry of Workspace.Roots, keeping its monitoring flag and exploration
        // folders.
        if (Workspace.Root.Length > 0)
        {
            foreach (var t in Settings.Workspaces)
            {
                var p = t.MapPanel;
                if (p is not null && p.Folder is { Length: 0 }) p.Folder = Workspace.Root;
            }
            Workspace.Roots = [new(Workspace.Root, Workspace.DiskMonitoring,
                Workspace.ExplorationFolders)];
        }
        var context = ActiveContext;
        // A value already present in the tab context takes precedence; each v1 field fills in only
        // what the context lacks.
        if (context.Focus.Length == 0 && Workspace.Focus.Length > 0) context.Focus = Workspace.Focus;
        if (context.SelectedKey.Length == 0) context.SelectedKey = Workspace.SelectedKey;
        if (context.Navigation.Length == 0 && Workspace.Navigation.Length != 0)
        {
            context.Navigation = Workspace.Navigation;
            context.NavigationIndex = Workspace.NavigationIndex;
        }
        // A camera is treated as saved only when it has exactly six values (X, Y, Z, scale,
        // azimuth, elevation), so a missing or malformed tab camera is replaced by the v1 one.
        if (activeTab.Camera.Length != 6 && Workspace.HasCamera)
        {
            activeTab.Camera = [Workspace.CameraX, Workspace.CameraY, Workspace.CameraZ, Workspace.CameraScale,
                Workspace.CameraAzimuth, Workspace.CameraElevation];
        }
        context.Normalize();
        // Setting Version to 2 before forgetting the v1 fields makes the next construction take
        // the early return above, so the copy happens once.
        Workspace.Version = 2;
        Workspace.ForgetVersion1();
    }

    public void CancelScan()
    {
        // Cancelling with no active root does nothing.
        RootSession root; lock (stateGate) root = active; if (root is null) return;
        // cancelRequested stops AddExplorationRequests from growing the root, makes
        // PrepareDiskLoop skip scope updates and show a "Stopping" phase, and is reset by the next
        // activation.
        cancelRequested = true; root.Monitoring = false;
        // The root is saved as not monitored, together with its current exploration folders, so a
        // restart does not resume the cancelled scan.
        lock (Workspace) Workspace.SetRoot(root.Root, false, root.ExplorationFolders.ToArray());
        SaveSettings();
        application.CancelRoot(root);
        MarkSceneDirty();
    }
    public bool Watching
    {
        // True only while the active root is monitoring and is not held by the shared pause-all
        // switch.
        get { lock (stateGate) return active is { Monitoring: true, HeldByPauseAll: false }; }
    }
    public void SetFocus(string path)
    {
        // Blank or whitespace paths are ignored, so the current focus stays as it is.
        if (string.IsNullOrWhiteSpace(path))
            return;
        string normalized = Paths.Normalize(path);
        lock (stateGate)
        {
            focus = normalized; selectedKey = "";
            // The chain is only built in an exploration view, and only when the new focus lies
            // under the active root.
            if (ExplorationEnabled && active is { } candidate && Paths.Under(normalized, candidate.Root))
            {
                // A saved folder may lie beneath an exploration root, even when its
                // saved root was a parent. Add a contiguous chain so the ordinary map
                // payload contains the focused folder and every row on its path.
                var chain = new Stack<string>();
                // Walks from the focused path up through its parents until it reaches the root or
                // leaves it. With root C:\a and focus C:\a\b\c, the pushes are C:\a\b\c, C:\a\b
                // and C:\a. A Stack enumerates the last pushed item first, so
                // AddExplorationRequests receives C:\a first, and its 256-folder cap trims the
                // deepest folders rather than the ones near the root.
                for (string cursor = normalized; cursor.Length > 0 && Paths.Under(cursor, candidate.Root);
                    cursor = Paths.Parent(cursor))
                {
                    chain.Push(cursor);
                    if (cursor.Equals(candidate.Root, StringComparison.OrdinalIgnoreCase))
                        break;
                }
                AddExplorationRequests(candidate, chain);
            }
        }
        var c = ActiveContext;
        // Tab context fields are written under the Workspace lock, the same lock used wherever the
        // persisted state is changed.
        lock (Workspace) { c.Focus = normalized; c.SelectedKey = ""; }
        SaveSettings(); MarkSceneDirty();
    }
    public void SetSelection(string key)
    {
        // A null key is stored as the empty string, both here and in the tab context.
        lock (stateGate) selectedKey = key ?? "";
        var context = ActiveContext;
        lock (Workspace) context.SelectedKey = key ?? "";
        MarkSceneDirty();
    }
    public void ReportMessage(string value) => Volatile.Write(ref message, value);
    public void ClearMessage() => ReportMessage("");
    public void SaveSettings() => application.SaveSettings(this);
    public void FlushSettings() => application.FlushSettings();
    /// <summary>
    /// requestedRevision only ever increases. UpdateLoop compares it with the revision of the last
    /// scene it built, so any call here makes the next pass rebuild, even when no data source has
    /// changed.
    /// </summary>
    public void MarkSceneDirty() => Interlocked.Increment(ref requestedRevision);
    public SceneSnapshot TakePendingScene()
    {
        // Exchange with null hands each built scene to one caller; a second call before the next
        // build returns null.
        lock (stateGate) return Interlocked.Exchange(ref pendingScene, null);
    }
    public void UpdateView(CameraState camera, int width, int height, SceneOptions options)
    {
        lock (stateGate)
        {
            // A view that is unchanged returns early, so repeated resize or camera events with the
            // same values do not force a rebuild.
            if (SceneOptions.SameView(viewOptions, options) &&
                viewCamera.Azimuth == camera.Azimuth && viewCamera.Elevation == camera.Elevation &&
                viewCamera.Scale == camera.Scale && viewCamera.Target == camera.Target &&
                viewportWidth == width && viewportHeight == height)
            {
                return;
            }

            viewCamera = CopyCamera(camera);
            // Width and height are clamped to at least 1, so a minimised window reporting 0×0 is
            // stored as 1×1.
            viewportWidth = Math.Max(1, width);
            viewportHeight = Math.Max(1, height);
            // The expanded process groups are copied into a new ordinal set, so later changes the
            // caller makes to its own set do not alter the options UpdateLoop reads.
            viewOptions = options with
            {
                ExpandedProcessGroups = new(options.ExpandedProcessGroups, StringComparer.Ordinal)
            };
            MarkSceneDirty();
        }
    }
    /// <summary>
    /// A fresh instance is built so UpdateLoop works on a copy taken under stateGate, not on the
    /// object UpdateView replaces.
    /// </summary>
    static CameraState CopyCamera(CameraState value) => new()
    {
        Azimuth = value.Azimuth,
        Elevation = value.Elevation,
        Scale = value.Scale,
        Target = value.Target
    };
    DiskScanScope BuildScope(RootSession root, string focused, ProcessSnapshot snapshot)
    {
        // In an exploration view the scope lists the root's exploration folders, or just the root
        // when that set is empty; the set is copied under stateGate because AddExplorationRequests
        // can grow it.
        if (FilesystemViews.IsExploration(root.View))
        {
            lock (stateGate)
                return new(true, root.ExplorationFolders.Count > 0
                    ? root.ExplorationFolders.ToArray() : [root.Root], true);
        }
        // Outside exploration, the scope is the full tree unless the root's scan mode calls for
        // process paths only.
        if (!ProcessPathsOnly(root.ScanMode)) return DiskScanScope.Full;
        string rootPath = root.Root;
        return BuildProcessPathScope(rootPath, focused, snapshot);
    }
    /// <summary>
    /// ProcessPaths always returns true and Full always returns false; any other mode follows the
    /// global Settings.ProcessPathsOnly preference.
    /// </summary>
    public bool ProcessPathsOnly(MapScanMode mode) => mode == MapScanMode.ProcessPaths
        || (mode != MapScanMode.Full && Settings.ProcessPathsOnly);
    DiskScanScope BuildProcessPathScope(string root, string focused, ProcessSnapshot snapshot)
    {
        // Collects the parent folders of executables that are still running and lie under the
        // root; the same folder can appear more than once. The sequence is lazy and is evaluated
        // by whatever consumes the scope.
        var directories = snapshot.Processes.Where(p => p.ExecutablePath is not null && !p.ExitedUtc.HasValue && Paths.Under(p.ExecutablePath, root)).Select(p => Paths.Parent(p.ExecutablePath));
        // The focused folder is added when it lies under the root, so the folder the user is
        // looking at stays in scope even if no process runs from it.
        if (focused.Length > 0 && Paths.Under(focused, root)) directories = directories.Append(focused);
        return new(true, directories, false);
    }
    async Task UpdateLoop()
    {
        // These hold the inputs of the last published scene. Starting them at -1 and null makes
        // the first pass build, because every real revision differs.
        long builtRequestedRevision = -1, builtDiskRevision = -1, builtProcessRevision = -1,
            builtNetworkRevision = -1, builtFileIoRevision = -1;
        string builtFocus = "";
        AreaMetric? builtMetric = null;
        bool builtAllProcesses = false;
        while (!lifetime.IsCancellationRequested)
        {
            long pass = Stopwatch.GetTimestamp(); long sceneCost = 0;
            try
            {
                // Captured once per pass. If the generation changes before publishing, the root
                // was switched or reset and this pass's work is thrown away.
                int ownGeneration = Generation;
                string snapshotFocus;
                string snapshotSelection;
                CameraState snapshotCamera;
                SceneOptions snapshotOptions;
                int snapshotWidth, snapshotHeight;
                long requestedSceneRevision;
                DiskSnapshot snapshotDisk;
                lock (stateGate)
                {
                    snapshotFocus = focus; snapshotSelection = selectedKey;
                    snapshotCamera = CopyCamera(viewCamera); snapshotOptions = viewOptions;
                    snapshotWidth = viewportWidth; snapshotHeight = viewportHeight;
                    requestedSceneRevision = Volatile.Read(ref requestedRevision);
                    var prepared = preparedDisk;
                    // The prepared snapshot from PrepareDiskLoop is used only if it belongs to the
                    // current generation; otherwise the last published diskSnapshot is used, for
                    // example the empty "Opening" one written during activation.
                    snapshotDisk = prepared?.Generation == ownGeneration ? prepared.Snapshot : diskSnapshot;
                    // PrepareDiskLoop refreshes preparedDisk on each 250 ms pass, so a snapshot
                    // older than two seconds outside an open means that loop is behind. The scene
                    // then shows the cached data flagged as provisional, and the same status is
                    // published.
                    if (prepared?.Generation == ownGeneration && DateTime.UtcNow - prepared.PreparedUtc > TimeSpan.FromSeconds(2) && !opening)
                    {
                        snapshotDisk = snapshotDisk with { Status = snapshotDisk.Status with { Phase = "Cached · preparation delayed", Provisional = true } };
                        Volatile.Write(ref status, snapshotDisk.Status);
                    }
                }
                ProcessSnapshot snapshotProcesses = application.ProcessSnapshot;
                NetworkSnapshot snapshotNetwork = application.NetworkSnapshot;
                FileIoSnapshot rawFileIo = application.FileIoSnapshot;
                // File I/O is narrowed to the disk root for the scene and the investigation, while
                // rawFileIo keeps every program for the instruments.
                FileIoSnapshot snapshotFileIo = rawFileIo.Within(snapshotDisk.Root);
                // This continue, and the one in the publish lock, skips the cost update and the
                // 250 ms delay, so a generation change triggers an immediate retry.
                if (ownGeneration != Generation) continue;
                Volatile.Write(ref activities, ActivityEntries.Select(a => a.Activity)
                    .Concat(snapshotFileIo.Activities)
                    .OrderByDescending(a => a.ObservedUtc).Take(VisibleActivityLimit).ToArray());
                var investigation = PrepareInvestigation(ownGeneration, snapshotDisk,
                    snapshotProcesses, snapshotNetwork, snapshotFileIo);
                try
                {
                    // Instrument errors are reported with an "Instruments:" prefix and do not stop
                    // the scene build. The program trace is passed only when the unfiltered
                    // snapshot lists programs.
                    PrepareInstruments(snapshotDisk, snapshotProcesses, snapshotNetwork,
                        snapshotFileIo, snapshotOptions.HeatWindowSeconds,
                        rawFileIo.Programs.Length != 0 ? rawFileIo : null);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                { ReportMessage($"Instruments: {error.Message}"); }
                RootSession rootFilesystem;
                lock (stateGate) rootFilesystem = active;
                // Each root keeps its own SceneBuilder; idleLayout is used when no root is active.
                var builder = rootFilesystem?.Layout ?? idleLayout;
                snapshotOptions = snapshotOptions with { FilesystemView = FilesystemView };
                snapshotOptions.SpectatedProcessKeys = investigation.Spectate?.Instances
                    .Select(p => p.Key).ToHashSet(StringComparer.Ordinal) ?? new(StringComparer.Ordinal);
                var metric = snapshotOptions.Metric;
                // With no disk root, all processes are shown regardless of the option.
                bool allProcesses = snapshotOptions.AllProcesses || snapshotDisk.Root.Length == 0;
                // Changes to camera, viewport, selection or options reach this check only through
                // requestedRevision, because UpdateView and SetSelection call MarkSceneDirty; the
                // data sources are compared directly by revision.
                if (requestedSceneRevision != builtRequestedRevision ||
                    snapshotDisk.Revision != builtDiskRevision ||
                    snapshotProcesses.Revision != builtProcessRevision ||
                    snapshotNetwork.Revision != builtNetworkRevision ||
                    snapshotFileIo.Revision != builtFileIoRevision ||
                    snapshotFocus != builtFocus ||
                    metric != builtMetric ||
                    allProcesses != builtAllProcesses)
                {
                    long sceneStart = Stopwatch.GetTimestamp();
                    var scene = builder.Build(snapshotDisk, snapshotProcesses, metric,
                        allProcesses, snapshotCamera, snapshotWidth, snapshotHeight,
                        (float)ElapsedSeconds, Epoch, snapshotSelection, snapshotOptions,
                        snapshotNetwork, snapshotFileIo);
                    bool explorationChanged = false;
                    // Folders the scene asks to explore are added only if the generation is still
                    // current, exploration is not paused and a root is active.
                    // AddExplorationRequests needs stateGate held, so it is called inside the
                    // lock.
                    lock (stateGate) if (ownGeneration == generation &&
                        !snapshotOptions.ExplorationPaused && rootFilesystem is not null)
                            explorationChanged = AddExplorationRequests(rootFilesystem, scene.ExplorationDemand ?? []);
                    // Settings are saved outside stateGate, and only when the exploration set
                    // actually grew.
                    if (explorationChanged) SaveSettings();
                    // The display filter runs after exploration demand has been read, so hidden
                    // rows can still request folders.
                    scene = SceneDisplayFilter.Apply(scene, investigation, snapshotDisk, Epoch);
                    MeasurementHistory.Record(scene.Measurements ?? [], DateTime.UtcNow);
                    sceneCost = Stopwatch.GetTimestamp() - sceneStart;
                    lock (stateGate)
                    {
                        // A scene built for an older generation is discarded, and the built
                        // revisions stay as they were, so the next pass builds again.
                        if (ownGeneration != Generation) continue;
                        // A newer scene replaces one the UI has not taken yet, so the UI only ever
                        // receives the latest.
                        Interlocked.Exchange(ref pendingScene, scene);
                        builtRequestedRevision = requestedSceneRevision;
                        builtDiskRevision = snapshotDisk.Revision;
                        builtProcessRevision = snapshotProcesses.Revision;
                        builtNetworkRevision = snapshotNetwork.Revision;
                        builtFileIoRevision = snapshotFileIo.Revision;
                        builtFocus = snapshotFocus;
                        builtMetric = metric;
                        builtAllProcesses = allProcesses;
                    }
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            { break; }
            catch (Exception error) { ReportMessage(error.Message); }
            // Records the whole pass time and, separately, the time spent building the scene;
            // sceneCost stays 0 when nothing was rebuilt.
            RunningCost.Update(Stopwatch.GetTimestamp() - pass, sceneCost);
            try { await Task.Delay(250, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        // A second Dispose call returns at once.
        if (disposed) return;
        // Settings are saved before the disposed flag is set and before any roots are released, so
        // the saved state still describes the open maps.
        SaveSettings();
        disposed = true;
        // Cancelling lifetime ends every loop's delay and any awaits that use its token.
        lifetime.Cancel();
        RootSession[] staleRoots;
        lock (stateGate)
        {
            // Roots are detached under stateGate but disposed outside it, so a root's disposal
            // does not run while the lock is held.
            staleRoots = roots.Values.ToArray();
            roots.Clear(); active = null;
        }
        foreach (var root in staleRoots) root.Dispose();
        application.Unregister(this);
        // Blocks until each started loop has finished; only OperationCanceledException is
        // swallowed here.
        foreach (var task in new[] { worker, diskWorker, investigationWorker, spaceWorker })
            if (task is not null) try { task.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        // Both semaphores are acquired and never released, so Dispose waits for any running view
        // change or map activation to finish, and later calls cannot enter.
        mapControls.Wait();
        activation.Wait();
        idleDisk.Dispose();
        // The shared session is disposed only by the view that created it through the public
        // constructor.
        if (ownsApplication) application.Dispose();
    }
    /// <summary>
    /// The scope uses the current focus and process snapshot at the moment of the call.
    /// </summary>
    internal DiskScanScope ScopeFor(RootSession root) => BuildScope(root, Focus, ProcessSnapshot);
    internal string[] ExplorationFoldersFor(RootSession root)
    {
        // Returns a copy made under stateGate, so callers can enumerate it while
        // AddExplorationRequests grows the live set.
        lock (stateGate) return [.. root.ExplorationFolders];
    }
    internal void PhysicalRootChanged(ApplicationRoot root)
    {
        lock (stateGate)
        {
            // Reacts only if the changed root is the one behind this view's active map.
            if (active is null || !ReferenceEquals(active.Shared, root)) return;
            // The new generation makes every loop drop its in-flight result, and the prepared
            // disk, scene and file page are cleared so nothing built from the old data gets
            // published.
            generation++;
            preparedDisk = null;
            pendingScene = null;
            preparedInvestigationFiles = null;
        }
        MarkSceneDirty();
    }

    /// <summary>
    /// A tab with no map panel reports DiskMap.
    /// </summary>
    public FilesystemViewMode FilesystemView => ActiveTab.MapPanel?.View ?? FilesystemViewMode.DiskMap;
    bool ExplorationEnabled => FilesystemViews.IsExploration(FilesystemView);
    public int ExplorationFolderCount
    {
        get { lock (stateGate) return active?.ExplorationFolders.Count ?? 0; }
    }
    public async Task SetFilesystemViewAsync(FilesystemViewMode mode)
    {
        // Values outside the enum are rejected before the mapControls semaphore is taken.
        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode));
        // mapControls lets one view change run at a time; waiting on lifetime.Token means a
        // disposed view throws instead of waiting.
        await mapControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            var tab = ActiveTab; var panel = tab.MapPanel;
            if (panel is null || panel.View == mode) return;
            // preserveDemand is computed before panel.View is assigned, because ExplorationEnabled
            // reads the panel's current view. Switching from one exploration mode to another keeps
            // the open root and its requested folders and only updates the root's View; any other
            // change reopens the map.
            bool preserveDemand = ExplorationEnabled && FilesystemViews.IsExploration(mode);
            panel.View = mode; MarkSceneDirty(); SaveSettings();
            if (preserveDemand) { lock (stateGate) if (active is not null) active.View = mode; }
            else if (panel.Folder.Length > 0) await ActivateMapAsync(tab, reopen: true).ConfigureAwait(false);
        }
        finally { mapControls.Release(); }
    }
    bool AddExplorationRequests(RootSession root, IEnumerable<string> paths)
    {
        // The caller must hold stateGate. Nothing is added outside an exploration view, after a
        // cancel, or while the root is not monitoring.
        if (!FilesystemViews.IsExploration(root.View) || cancelRequested || !root.Monitoring) return false;
        bool changed = false;
        foreach (var requested in paths)
        {
            // 256 counts every folder in the set, including the root itself, which
            // ActivateMapCoreAsync adds first; once the set is full, the remaining requests are
            // ignored.
            if (root.ExplorationFolders.Count >= 256) break;
            // Add reports whether the folder was new, so changed becomes true only when the set
            // actually grew; paths outside the root are skipped.
            if (Paths.Under(requested, root.Root)) changed |= root.ExplorationFolders.Add(requested);
        }
        // The lock order here is stateGate, held by the caller, then Workspace, the same nesting
        // used in ActivateMapCoreAsync and SetInvestigation.
        if (changed) { lock (Workspace) Workspace.SetRoot(root.Root, root.Monitoring, root.ExplorationFolders.ToArray()); MarkSceneDirty(); }
        return changed;
    }
    public Task<ContentGroup[]> CheckDuplicatesAsync(string folder, DuplicateGroup[] groups, CancellationToken cancellation)
        => Task.Run(() =>
        {
            // Uses the open root that contains the folder, or the active disk if no root contains
            // it.
            var source = Disks.Containing(folder) ?? Disk;
            // 8L << 30 is 8,589,934,592 bytes. The budget is passed by ref to each comparison, so
            // all groups share it instead of each group getting its own.
            long remaining = 8L << 30; var results = new List<ContentGroup>();
            // Cancellation is checked before each group, and the token is also passed into the
            // comparison itself.
            foreach (var group in groups) { cancellation.ThrowIfCancellationRequested(); results.Add(FileContents.Compare(group.Name, group.Bytes, source.DuplicatePaths(folder, group.Name, group.Bytes), ref remaining, cancellation)); }
            return results.ToArray();
        }, cancellation);

    public InstrumentSnapshot Instruments => Volatile.Read(ref instruments);
    public PlaceSnapshot Places => application.Places;
    /// <summary>The places of the peers a view lists go into the shared place history.</summary>
    public void RecordPeerPlaces(IEnumerable<NetworkFlow> flows) => application.RecordPeerPlaces(flows);
    /// <summary>
    /// Each listed program's GPU load on the engines in the mask: its busiest such engine, read
    /// from the current process snapshot. Programs with no valid GPU sample are left out.
    /// </summary>
    public Task<Dictionary<string, double>> GpuMasksAsync(ICollection<string> keys, GpuLoadMask mask) => Task.Run(() =>
    {
        var loads = new Dictionary<string, double>(StringComparer.Ordinal);
        // Only processes with a valid GPU sample whose key is in the list are included.
        // GpuLoadMask.Any takes every engine; any other mask keeps the engines whose type bits
        // overlap it, and the busiest of those becomes the process's load.
        foreach (var process in ProcessSnapshot.Processes)
            if (process.Gpu is { Valid: true } gpu && keys.Contains(process.Key))
                loads[process.Key] = ProcessGpuMetrics.BusiestEngine(gpu.Engines.Where(e =>
                    mask == GpuLoadMask.Any || (GpuLoadFields.EngineMask(e.EngineType) & mask) != 0));
        return loads;
    });
    public SpaceComposition SpaceFor(string path)
    {
        // For an empty path the message depends on whether a root is open.
        if (string.IsNullOrEmpty(path)) return SpaceComposition.Empty("", Status.Root.Length == 0 ? "Open a folder" : "Choose a folder");
        // Paths that SpaceLoop has not summarised yet get a "Preparing summary" placeholder.
        return Volatile.Read(ref spaces).TryGetValue(path, out var composition) ? composition : SpaceComposition.Empty(path, "Preparing summary");
    }
    public void RequestSpaces(IEnumerable<string> paths)
    {
        // Blank paths are dropped and duplicates are removed case-insensitively before the first
        // four are kept; a request for six folders keeps the first four distinct ones.
        var requested = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToArray();
        lock (stateGate)
        {
            if (!requested.SequenceEqual(spaceRequests, StringComparer.OrdinalIgnoreCase)) spaceRequests = requested;
            // SpaceLoop starts on the first non-empty request and keeps running afterwards; an
            // empty request only clears the list.
            if (requested.Length != 0) spaceWorker ??= Task.Run(SpaceLoop);
        }
    }
    public void SetPanelTargets(IEnumerable<SpectateTarget> targets)
    {
        // Targets with no identity are dropped, duplicates are removed by WatchKey, and at most
        // four panel targets are kept.
        var bounded = targets.Where(t => t?.Identity?.Length > 0)
            .DistinctBy(InstrumentProjector.WatchKey).Take(4).ToArray();
        lock (stateGate)
            panelTargets = bounded;
    }
    internal void SetTraceListRequests(TraceListRequest[] requests)
    {
        lock (stateGate)
        {
            // An identical sequence, compared element by element with the element type's Equals,
            // returns before a redraw is requested.
            if (requests.SequenceEqual(traceListRequests)) return;
            traceListRequests = requests;
        }
        MarkSceneDirty();
    }
    void PrepareInstruments(DiskSnapshot disk, ProcessSnapshot processes,
        NetworkSnapshot network, FileIoSnapshot fileIo, int heatWindowSeconds,
        FileIoSnapshot programTrace)
    {
        SpectateTarget investigated; SpectateTarget[] panels;
        TraceListRequest[] traceRequests;
        lock (stateGate)
        {
            // The three inputs are read together under stateGate, so the targets and trace
            // requests come from the same moment.
            investigated = investigationRequest.Spectate;
            panels = panelTargets;
            traceRequests = this.traceListRequests;
        }
        // The investigated target, if any, comes first, followed by the panel targets.
        var targets = (investigated is null ? panels : panels.Prepend(investigated)).ToArray();
        RootSession root;
        lock (stateGate) root = active;
        // Each root has its own projector; idleInstruments is used when no root is active.
        var projector = root?.Instruments ?? idleInstruments;
        var snapshot = projector.Update(disk, processes, network, fileIo, targets,
            heatWindowSeconds, DateTime.UtcNow, programTrace);
        var allTraces = application.ProgramTraces;
        var traces = new Dictionary<string, ProgramTraceFiles>(StringComparer.Ordinal);
        // Each trace list request is looked up by program path, and its rows are sorted and
        // filtered according to the request. The result is keyed by the requesting panel's id;
        // requests whose path has no trace are left out.
        foreach (var request in traceRequests)
            if (allTraces.TryGetValue(request.Path, out var files))
                traces[request.PanelId] = files with {
                    Rows = InstrumentProjector.PrepareTraceRows(files.Rows,
                        request.Sort, request.Descending, request.Filter) };
        // The instrument snapshot is replaced whole, so readers of Instruments see either the old
        // or the new trace lists, never a mix.
        Volatile.Write(ref instruments, snapshot with { TraceLists = traces });
    }
    async Task SpaceLoop()
    {
        // Stores, for each summarised path, the source revision and the time it was last read;
        // these drive the refresh rule further down.
        var runs = new Dictionary<string, (long Revision, DateTime ReadUtc)>(StringComparer.OrdinalIgnoreCase);
        string previousRoot = "";
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                string[] requested; int ownGeneration; bool openingRoot;
                lock (stateGate) { requested = spaceRequests; ownGeneration = generation; openingRoot = opening; }
                var status = Status;
                // When the active root changes, the run history and every published summary are
                // dropped together.
                if (!status.Root.Equals(previousRoot, StringComparison.OrdinalIgnoreCase))
                { previousRoot = status.Root; runs.Clear(); Volatile.Write(ref spaces, new Dictionary<string, SpaceComposition>(StringComparer.OrdinalIgnoreCase)); }
                // Copy-on-write: a tooltip may be formatting the old retained graph.
                var next = Volatile.Read(ref spaces).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                // Paths that are no longer requested are removed from both the next summaries and
                // the run history.
                foreach (var stale in next.Keys.Where(k => !requested.Contains(k, StringComparer.OrdinalIgnoreCase)).ToArray()) { next.Remove(stale); runs.Remove(stale); }

                foreach (var path in requested)
                {
                    var source = Disks.Containing(path);
                    // A path under no open root gets a placeholder whose message depends on
                    // whether any root is open.
                    if (source is null) { next[path] = SpaceComposition.Empty(path, OpenRootCount == 0 ? "Open a folder" : "Not under an open folder"); continue; }
                    var sourceStatus = source.Status;
                    // && binds tighter than ||, so the view's opening flag only counts for the
                    // active disk's own source, while the crawl phases count for any source.
                    bool rootIsOpening = source == Disk && openingRoot ||
                        sourceStatus.Phase is "Scanning" or "Opening" or "Resynchronizing" or "Catching up";
                    long revision = source.Revision; bool known = runs.TryGetValue(path, out var prior);
                    // During a scan, a path never summarised gets a waiting placeholder, while a
                    // path already summarised keeps its previous summary until the scan ends.
                    if (rootIsOpening && !known) { next[path] = SpaceComposition.Empty(path, "Waiting for the scan to finish"); continue; }
                    if (rootIsOpening) continue;
                    // One pass per committed graph; refresh at most every 20 seconds.
                    if (known && (revision == prior.Revision || DateTime.UtcNow - prior.ReadUtc < TimeSpan.FromSeconds(20))) continue;
                    var composition = source.Composition(path, lifetime.Token);
                    // A generation change stops the loop over paths, and the publish below is
                    // skipped for the same reason, so summaries for the old root are not
                    // published.
                    lock (stateGate) if (ownGeneration != generation) break; else { next[path] = composition; runs[path] = (revision, DateTime.UtcNow); }
                }
                lock (stateGate) if (ownGeneration == generation) Volatile.Write(ref spaces, next);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch (Exception error) { ReportMessage($"Space summary: {error.Message}"); }
            try { await Task.Delay(500, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
    public InvestigationSnapshot Investigation => Volatile.Read(ref investigation);
    public InvestigationRequest InvestigationRequest
    {
        // Selection is kept in its own field, so each read combines the stored request with the
        // current selection.
        get { lock (stateGate) return investigationRequest with { SelectedKey = selectedKey }; }
    }
    public void SetInvestigation(InvestigationRequest request)
    {
        // The request is normalised once, and that same normalised request is stored, written to
        // the tab and written to the settings.
        var normalized = request.Normalize();
        lock (stateGate)
        {
            investigationRequest = normalized;
            // The new revision and timestamp are what InvestigationQueryLoop debounces on;
            // cancelling the current query stops work for a request that has just been replaced.
            investigationRequestRevision++;
            investigationChangedUtc = DateTime.UtcNow;
            investigationQueryCancellation?.Cancel();
            var context = activeTab.Context ??= new();
            context.Query = normalized.Query;
            context.Spectate = normalized.Spectate;
            context.FollowFiles = normalized.FollowFiles;
            // The sort fields and their directions are process-wide, while query, spectate target
            // and follow-files belong to the tab.
            Settings.Investigation = Settings.Investigation with
            {
                SortField = normalized.SortField,
                Descending = normalized.Descending,
                ProcessSortField = normalized.ProcessSortField,
                ProcessDescending = normalized.ProcessDescending,
                ConnectionSortField = normalized.ConnectionSortField,
                ConnectionDescending = normalized.ConnectionDescending
            };
        }
        SaveSettings();
        MarkSceneDirty();
    }
    InvestigationSnapshot PrepareInvestigation(int ownGeneration, DiskSnapshot disk,
        ProcessSnapshot processes, NetworkSnapshot network, FileIoSnapshot fileIo)
    {
        InvestigationRequest request;
        PreparedInvestigationFiles prepared;
        long revision;
        lock (stateGate)
        {
            request = investigationRequest with { SelectedKey = selectedKey };
            revision = investigationRequestRevision;
            prepared = preparedInvestigationFiles;
        }
        // The prepared file page is reused only if it matches the current generation, the current
        // request revision and the same disk root; the prepared selected entry also requires the
        // selection to be unchanged.
        bool fresh = prepared is not null && prepared.Generation == ownGeneration &&
            prepared.RequestRevision == revision && prepared.Page.Root.Equals(disk.Root, StringComparison.OrdinalIgnoreCase);
        // Live file-I/O events are wrapped as SessionActivity under the "fileio-live" source and
        // merged with the session's activity, newest first, then capped.
        var activity = ActivityEntries
            .Concat(fileIo.Activities.Select(a => new SessionActivity("fileio-live", fileIo.RootPath, a)))
            .OrderByDescending(a => a.Activity.ObservedUtc)
            .Take(VisibleActivityLimit)
            .ToArray();
        var result = investigationProjector.Build(request, ownGeneration, disk, processes, network,
            fileIo, activity, fresh ? prepared.Page : null,
            fresh && prepared.SelectedKey == request.SelectedKey ? prepared.Selected : null,
            DateTime.UtcNow);
        // The result is published only if neither the generation nor the request changed during
        // the build; it is still returned so UpdateLoop can filter the scene with it.
        lock (stateGate)
            if (ownGeneration == generation && revision == investigationRequestRevision)
                Volatile.Write(ref investigation, result);
        return result;
    }
    async Task InvestigationQueryLoop()
    {
        // These record the inputs of the last successful query; they start at values that make the
        // first pass run.
        int priorGeneration = -1; long priorRequest = -1, priorDiskRevision = -1;
        string priorSelection = ""; bool priorProvisional = true;
        DateTime lastFileQueryUtc = DateTime.MinValue;
        TimeSpan lastFileQueryCost = TimeSpan.Zero;
        while (!lifetime.IsCancellationRequested)
        {
            CancellationTokenSource currentQuery = null;
            try
            {
                InvestigationRequest pending; int ownGeneration; long request;
                DateTime changedUtc;
                lock (stateGate) { pending = investigationRequest with { SelectedKey = selectedKey }; ownGeneration = generation; request = investigationRequestRevision; changedUtc = investigationChangedUtc; }
                var disk = DiskSnapshot;
                // A query is due when the generation, request, disk revision, selection or the
                // disk's provisional flag has changed.
                bool changed = priorGeneration != ownGeneration || priorRequest != request ||
                    priorDiskRevision != disk.Revision || priorSelection != pending.SelectedKey ||
                    priorProvisional != disk.Status.Provisional;
                // stableQuery means only the disk data changed; the user's request and selection
                // are the same.
                bool stableQuery = priorGeneration == ownGeneration && priorRequest == request &&
                    priorSelection == pending.SelectedKey;
                bool crawling = disk.Status.Phase is "Scanning" or "Resynchronizing" or "Catching up";
                // File hits advance by walking the whole scope sorted first and
                // filtering afterward. Its cost is proportional to the retained
                // tree, so never speculatively evaluate a stable draft against
                // content that changes every progress tick.
                var backoff = TimeSpan.FromTicks(Math.Max(TimeSpan.FromSeconds(crawling ? 10 : 2).Ticks,
                    lastFileQueryCost.Ticks * 10));
                if (stableQuery && DateTime.UtcNow - lastFileQueryUtc < backoff) changed = false;
                // No query runs while the disk is catching up, not even for a changed request.
                if (disk.Status.Phase == "Catching up") changed = false;
                // A request edit must be at least 150 ms old before it is queried, so a burst of
                // keystrokes leads to a single query.
                if (changed && DateTime.UtcNow - changedUtc >= TimeSpan.FromMilliseconds(150))
                {
                    // Keep one cancellation source per pass alive while its query
                    // thread can still be reading the pooled database. Disposing
                    // it in this coordinator would race with the worker observing
                    // cancellation after its slower COUNT statement returns.
                    currentQuery = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    lock (stateGate)
                    {
                        // If a newer request or generation arrived, continue runs the finally
                        // block and retries at once, without waiting 150 ms.
                        if (request != investigationRequestRevision || ownGeneration != generation) continue;
                        investigationQueryCancellation = currentQuery;
                    }
                    // lastFileQueryUtc marks when the query started, and the time up to its return
                    // becomes lastFileQueryCost, which feeds the backoff.
                    lastFileQueryUtc = DateTime.UtcNow;
                    var page = Disk.Query(new FilterQuery { Text = pending.Find.Trim() }, pending.FileOffset, pending.PageSize, pending.SortField, pending.Descending, currentQuery.Token);
                    lastFileQueryCost = DateTime.UtcNow - lastFileQueryUtc;
                    RunningCost.Count("investigation.queries", 1);
                    RunningCost.Count("investigation.queryMs", (long)lastFileQueryCost.TotalMilliseconds);
                    DiskEntry selected = null;
                    // A disk key has the form "disk:<identity>:<id>". For a key ending in ":42",
                    // the id 42 is read with GetById; only positive ids are used, and a key for a
                    // different root or mode does not match the prefix.
                    string diskKeyPrefix = disk.Root.Length == 0 ? "" : $"disk:{DiskCacheIdentity.For(disk.Root, disk.Status.ProcessPathsOnly)}:";
                    if (diskKeyPrefix.Length > 0 && pending.SelectedKey.StartsWith(diskKeyPrefix, StringComparison.Ordinal) && long.TryParse(pending.SelectedKey[diskKeyPrefix.Length..], out long selectedId) && selectedId > 0)
                        selected = Disk.GetById(selectedId);
                    else if (pending.SelectedObservedPath is { Length: > 0 } observedPath && pending.SelectedKey == InvestigationProjector.ObservedFileKey(observedPath)) selected = Disk.Get(observedPath);
                    // If the request was cancelled while the query ran, its result is thrown away
                    // through the cancellation catch.
                    currentQuery.Token.ThrowIfCancellationRequested();
                    lock (stateGate)
                    {
                        // Results are kept only if the request, generation and selection are still
                        // the ones the query ran for.
                        if (request != investigationRequestRevision || ownGeneration != generation || pending.SelectedKey != selectedKey) continue;
                        preparedInvestigationFiles = new(ownGeneration, request, pending.SelectedKey, page, selected);
                        // The prior values advance only after a result is stored, so a failed or
                        // discarded query is tried again on a later pass.
                        priorGeneration = ownGeneration; priorRequest = request; priorDiskRevision = disk.Revision;
                        priorSelection = pending.SelectedKey; priorProvisional = disk.Status.Provisional;
                        MarkSceneDirty();
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                // Errors from a query that was cancelled are not reported.
                if (currentQuery?.IsCancellationRequested != true) ReportMessage($"Investigation query: {error.Message}");
            }
            finally
            {
                // The shared cancellation field is cleared only if it still points to this pass's
                // source; the source is disposed only after the query has returned or thrown.
                lock (stateGate) if (ReferenceEquals(investigationQueryCancellation, currentQuery)) investigationQueryCancellation = null;
                currentQuery?.Dispose();
            }
            try { await Task.Delay(150, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
    async Task PrepareDiskLoop()
    {
        while (!lifetime.IsCancellationRequested)
        {
            long pass = Stopwatch.GetTimestamp();
            try
            {
                int ownGeneration;
                string focusedPath;
                string priorRoot;
                bool openingRoot;
                RootSession root; bool diskBrowseOnly;
                lock (stateGate)
                {
                    ownGeneration = generation;
                    focusedPath = focus;
                    priorRoot = status.Root;
                    openingRoot = opening;
                    root = active; diskBrowseOnly = browseOnlyMap;
                }
                var source = root?.Source ?? idleDisk;
                var rootStatus = source.Status;
                // A superseded background row-count finally can clear an old transition
                // before this scan ever reaches its publish lock. Do not assign that
                // stale cleared Opening snapshot to the next same-path open. Every later
                // status mutation under stateGate carries the active generation again.
                if (root is not null && (!openingRoot || rootStatus.Root.Equals(priorRoot, StringComparison.OrdinalIgnoreCase)))
                {
                    diskStep = $"the scope of {rootStatus.Root} ({rootStatus.Phase})";
                    long stepTick = Stopwatch.GetTimestamp();
                    // The scan scope is pushed only for a monitored root that is not opening, not
                    // cancelled and not shown browse-only.
                    if (rootStatus.Root.Length > 0 && !openingRoot && !cancelRequested && root.Monitoring && !diskBrowseOnly)
                        application.UpdateRootScope(root, BuildScope(root, focusedPath, ProcessSnapshot));
                    RunningCost.Time("disk.scope", stepTick);
                    diskStep = $"a view of {rootStatus.Root} ({rootStatus.Phase})";
                    stepTick = Stopwatch.GetTimestamp();
                    // A non-empty focus is passed as the snapshot's focus; an empty one is passed
                    // as null.
                    var snapshot = source.Snapshot(focusedPath.Length > 0 ? focusedPath : null, 100000);
                    RunningCost.Time("disk.snapshot", stepTick);
                    diskStep = $"the history of {rootStatus.Root}";
                    // Exploration snapshots take the view's focus, or the root when no focus is
                    // set.
                    if (snapshot.Exploration is not null)
                        snapshot = snapshot with { Focus = focusedPath.Length > 0 ? focusedPath : snapshot.Root };
                    // After a cancel, the snapshot is shown as "Stopping" and provisional until
                    // the source itself reports "Cancelled".
                    if (cancelRequested && rootStatus.Root.Length > 0 && snapshot.Status.Phase != "Cancelled")
                        snapshot = snapshot with { Status = snapshot.Status with { Phase = "Stopping", Provisional = true } };
                    lock (stateGate)
                    {
                        // A snapshot taken for an older generation or a different focus is
                        // discarded.
                        if (ownGeneration != generation || focusedPath != focus) continue;
                        // A rebuild is requested only when the generation, focus or entries differ
                        // from the last prepared snapshot; a repeat of identical data is stored
                        // without forcing a new scene.
                        if (preparedDisk?.Generation != ownGeneration || preparedDisk.Snapshot.Focus != snapshot.Focus ||
                            preparedDisk.Snapshot.Entries != snapshot.Entries) MarkSceneDirty();
                        // PreparedUtc is what UpdateLoop compares against its two-second limit.
                        preparedDisk = new(ownGeneration, snapshot, DateTime.UtcNow);
                        Volatile.Write(ref diskSnapshot, snapshot);
                        Volatile.Write(ref status, snapshot.Status);
                    }
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch (Exception error) { ReportMessage($"Disk preparation: {error.Message}"); }
            // diskStep holds the label of the current stage and is set to "waiting" between
            // passes.
            RunningCost.Work(RunningCost.Worker.Disk, pass); diskStep = "waiting";
            try { await Task.Delay(250, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
    public IReadOnlyList<DiskSourcePool.OpenRoot> OpenRoots => Disks.Snapshot();
    public int OpenRootCount => Disks.OpenCount;
    public void SyncRoots(IEnumerable<string> wantedRoots)
    {
        // Paths are normalised and deduplicated case-insensitively before they are compared with
        // the open roots.
        var wanted = wantedRoots.Where(r => !string.IsNullOrWhiteSpace(r)).Select(Paths.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // More than four folders only produces a message; nothing is trimmed here.
        if (wanted.Count > 4)
            ReportMessage("At most 4 folders can be open across workspace windows. Close a map panel or change its folder first.");
        RootSession[] stale;
        lock (stateGate)
        {
            // Roots that are no longer wanted are closed, except the active one, which stays open
            // even if it is not in the list.
            stale = roots.Values.Where(r => !wanted.Contains(r.Root) && r != active).ToArray();
            foreach (var root in stale) roots.Remove(root.Root);
        }
        foreach (var root in stale) root.Dispose();
    }
    RootSession RootFor(string folder)
    {
        // An empty folder yields null without a lookup; the lookup key is the normalised folder.
        lock (stateGate) return folder.Length > 0 && roots.TryGetValue(Paths.Normalize(folder), out var root) ? root : null;
    }
    public async Task ActivateMapAsync(WorkspaceTab tab, bool reopen = false, bool? monitor = null, bool restore = false, bool existingOnly = false)
    {
        ArgumentNullException.ThrowIfNull(tab); ObjectDisposedException.ThrowIf(disposed, this);
        var map = tab.MapPanel; string folder = map?.Folder ?? "";
        // An empty folder clears the map without waiting for the activation semaphore.
        if (folder.Length == 0) { ClearActiveMap(tab, existingOnly); return; }
        // activation lets one activation run at a time.
        await activation.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            // existingOnly shows a root only if it is already open; it never opens one.
            if (existingOnly) { ActivateExistingMap(tab); return; }
            await ActivateMapCoreAsync(tab, reopen, monitor).ConfigureAwait(false);
        }
        finally { activation.Release(); }
    }
    void ClearActiveMap(WorkspaceTab tab, bool browseOnly)
    {
        lock (stateGate)
        { if (!ReferenceEquals(activeTab, tab)) return; browseOnlyMap = browseOnly; active = null; focus = ""; selectedKey = tab.Context?.SelectedKey ?? "";
          opening = false; cancelRequested = false; Volatile.Write(ref status, EmptyDiskStatus);
          Volatile.Write(ref diskSnapshot, new(0, "", "", [], [], EmptyDiskStatus, null));
          pendingScene = null; preparedDisk = null; preparedInvestigationFiles = null; generation++; }
        MarkSceneDirty();
    }
    void ActivateExistingMap(WorkspaceTab tab)
    {
        lock (stateGate)
        {
            if (!ReferenceEquals(activeTab, tab)) return;
            browseOnlyMap = true;
            var context = tab.Context ??= new(); string folder = tab.MapPanel?.Folder ?? "";
            // With no open root, focus is empty. With a root but no saved focus inside the folder,
            // focus is the folder. Otherwise it is the tab's saved focus.
            active = roots.GetValueOrDefault(folder); focus = active is null || context.Focus.Length == 0 || !Paths.Under(context.Focus, folder) ? (active is null ? "" : folder) : context.Focus; selectedKey = context.SelectedKey;
            opening = false; cancelRequested = false;
            // A folder with no open root is shown as "Map not opened".
            var activeStatus = active?.Source.Status ?? (folder.Length == 0 ? EmptyDiskStatus : EmptyDiskStatus with { Phase = "Map not opened", Root = folder });
            Volatile.Write(ref status, activeStatus);
            Volatile.Write(ref diskSnapshot, new(0, active?.Root ?? "", focus, [], [], activeStatus, null));
            pendingScene = null; preparedDisk = null; preparedInvestigationFiles = null; generation++;
        }
        MarkSceneDirty();
    }
    async Task ActivateMapCoreAsync(WorkspaceTab tab, bool reopen, bool? monitor)
    {
        // The tab check and the browse-only reset happen in one lock, so a tab switch between them
        // cannot leave browseOnlyMap cleared for another tab.
        lock (stateGate) if (!ReferenceEquals(activeTab, tab)) return; else browseOnlyMap = false;
        var map = tab.MapPanel; var context = tab.Context ??= new(); string folder = map?.Folder ?? "";
        if (folder.Length == 0) { ClearActiveMap(tab, false); return; }
        RootSession root;
        lock (stateGate) root = roots.GetValueOrDefault(folder);
        if (root is null)
        {
            // An InvalidOperationException from AcquireRoot is reported as a message and ends the
            // activation.
            try { root = application.AcquireRoot(this, folder); }
            catch (InvalidOperationException error) { ReportMessage(error.Message); return; }
            // The root folder goes in first, followed by up to 255 saved folders under it, which
            // stays within the 256 cap of AddExplorationRequests.
            root.ExplorationFolders.Add(folder);
            foreach (var path in (Workspace.RootState(folder)?.ExplorationFolders ?? []).Where(p => Paths.Under(p, folder)).Take(255)) root.ExplorationFolders.Add(path);
            lock (stateGate) roots[folder] = root;
        }

        RootSession previous; string previousFocus;
        string previousSelection;
        lock (stateGate)
        {
            if (!ReferenceEquals(activeTab, tab)) return;
            previous = active; previousFocus = focus; previousSelection = selectedKey;
            // The generation rises only when the root differs, a reopen is asked for, or the scan
            // mode or view changed; otherwise the existing prepared data stays valid.
            if (!ReferenceEquals(active, root) || reopen ||
                root.ScanMode != map.ScanMode || root.View != map.View)
            {
                generation++; pendingScene = null; preparedDisk = null; preparedInvestigationFiles = null;
            }
            root.ScanMode = map.ScanMode;
            root.View = map.View;
            active = root;
            // The saved focus is kept only when it lies under the folder; otherwise focus is the
            // folder itself.
            focus = context.Focus.Length > 0 && Paths.Under(context.Focus, folder) ? Paths.Normalize(context.Focus) : folder;
            selectedKey = context.SelectedKey;
            context.Focus = focus;
            opening = true; cancelRequested = false;
            // The "Opening" status is provisional; its last argument is true for exploration views
            // or process-path-only scans.
            var status = new DiskStatus("Opening", folder, 0, 0, 0, 0, 0, true, null,
                0, FilesystemViews.IsExploration(root.View) || ProcessPathsOnly(root.ScanMode));
            Volatile.Write(ref this.status, status);
            Volatile.Write(ref diskSnapshot, new(0, folder, focus, [], [],
                status, null));
        }

        try
        {
            ClearMessage(); MarkSceneDirty();

            // The root's shared cancellation revision is read before the run starts and passed to
            // EnsureRootAsync.
            int cancellationRevision = Volatile.Read(ref root.Shared.CancellationRevision);
            await Task.Run(() => application.EnsureRootAsync(root, ScopeFor(root), reopen, monitor,
                lifetime.Token, cancellationRevision)).ConfigureAwait(false);
            lock (stateGate)
            {
                // If the tab or the active root changed during the open, nothing is published for
                // this one.
                if (!ReferenceEquals(activeTab, tab) || !ReferenceEquals(active, root)) return;
                focus = context.Focus.Length > 0 && Paths.Under(context.Focus, folder) ? context.Focus : folder;
                selectedKey = context.SelectedKey; cancelRequested = false;
                var readyStatus = root.Source.Status;
                Volatile.Write(ref status, readyStatus);
                Volatile.Write(ref diskSnapshot, new(0, folder, focus, [], [], readyStatus, null));
                lock (Workspace)
                {
                    Settings.LastFolder = folder;
                    // Prepending and then removing duplicates case-insensitively keeps the first
                    // occurrence, so ["B","A"] opening "a" gives ["a","B"]; at most 12 folders are
                    // kept.
                    Settings.RecentFolders = Settings.RecentFolders.Prepend(folder).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToArray();
                    context.Focus = focus; context.SelectedKey = selectedKey;
                }
            }
            SaveSettings();
        }
        catch (OperationCanceledException)
        {
            // A tab change has already activated a different root. Never publish
            // this old generation's cancellation into that root/tab.
            lock (stateGate) if (!disposed && ReferenceEquals(activeTab, tab)) ReportMessage("Scan cancelled.");
        }
        catch (Exception error)
        {
            // On failure, the root stops monitoring and is saved as not monitored; a disposable
            // root is collected here and disposed after the lock is released.
            RootSession remove = null;
            lock (stateGate)
            {
                if (!ReferenceEquals(activeTab, tab)) return;
                root.Monitoring = false;
                lock (Workspace)
                    Workspace.SetRoot(folder, false, root.ExplorationFolders.ToArray());
                // The view returns to the previous root only if there was one, it was a different
                // root and it had a folder; otherwise the failed root stays active.
                if (previous is not null && !ReferenceEquals(previous, root) && previous.Source.Status.Root.Length > 0)
                {
                    active = previous; focus = previousFocus; selectedKey = previousSelection;
                    context.Focus = focus; context.SelectedKey = selectedKey;
                    var oldStatus = previous.Source.Status;
                    Volatile.Write(ref status, oldStatus with { Provisional = true });
                    Volatile.Write(ref diskSnapshot, new(0, previous.Root, focus, [], [], oldStatus, null));
                    // The panel's folder is set back too, so the tab shows the root that is
                    // actually active.
                    if (map is not null) map.Folder = previous.Root;
                    bool stillPinned = Settings.Workspaces.Any(t => t.MapPanel?.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase) == true);
                    // The failed root is closed only if no tab's map panel still names its folder.
                    if (!stillPinned && roots.Remove(folder)) remove = root;
                }
                ReportMessage(error.Message);
            }
            remove?.Dispose();
        }
        finally { lock (stateGate) if (ReferenceEquals(activeTab, tab)) { opening = false; MarkSceneDirty(); } }
    }

    /// <summary>
    /// These members forward to the shared session. Demand and folder display are passed with this
    /// view's ViewId, while pause and monitoring switches are not tied to a view.
    /// </summary>
    public CollectorDemand Demand => application.Demand;
    public bool PausedAll => application.PausedAll;
    public void SetDemand(CollectorDemand value) => application.SetDemand(ViewId, value);
    public Task SetPausedAllAsync(bool paused) => application.SetPausedAllAsync(paused);
    public Task SetProcessMonitoringAsync(bool enabled, bool requestElevation = false)
        => application.SetProcessMonitoringAsync(enabled, requestElevation);
    public Task SetNetworkMonitoringAsync(bool enabled, bool requestElevation = false)
        => application.SetNetworkMonitoringAsync(enabled, requestElevation);
    public Task RetryProcessTracingAsync()
        => application.RetryProcessTracingAsync();
    public Task RetryNetworkTracingAsync()
        => application.RetryNetworkTracingAsync();
    public Task RetryFileIoTracingAsync()
        => application.RetryFileIoTracingAsync();
    public Task SetFileIoEnabledAsync(bool enabled, bool requestElevation = true)
        => application.SetFileIoEnabledAsync(enabled, requestElevation);
    public void ShowFolders(IEnumerable<string> paths) => application.ShowFolders(ViewId, paths);
    public FolderListing GetVisibleFolder(string path) => application.GetVisibleFolder(ViewId, path);

    /// <summary>
    /// Generation ties a prepared snapshot to the root state it came from; PreparedUtc drives the
    /// two-second delayed flag.
    /// </summary>
    sealed record PreparedDisk(int Generation, DiskSnapshot Snapshot, DateTime PreparedUtc);
    /// <summary>
    /// Ties a file query page to the generation, request revision and selection it was built for,
    /// so PrepareInvestigation can tell when the page can be reused.
    /// </summary>
    sealed record PreparedInvestigationFiles(int Generation, long RequestRevision, string SelectedKey,
        DiskQueryPage Page, DiskEntry Selected);

    readonly string runtime;
    readonly ApplicationSession application;
    readonly bool ownsApplication;
    /// <summary>
    /// Loop tasks, awaited by Dispose; spaceWorker stays null until RequestSpaces starts SpaceLoop.
    /// </summary>
    Task worker, diskWorker, spaceWorker, investigationWorker;
    /// <summary>
    /// Holds the running investigation query's source, so a request edit or tab switch can cancel
    /// it; the loop clears it only while it still points to its own pass.
    /// </summary>
    CancellationTokenSource investigationQueryCancellation;
    /// <summary>
    /// Increases on each request change; it is compared with the revision a query or projection
    /// started with.
    /// </summary>
    long investigationRequestRevision;
    DateTime investigationChangedUtc;
    PreparedInvestigationFiles preparedInvestigationFiles;
    PreparedDisk preparedDisk;
    SceneSnapshot pendingScene;
    /// <summary>
    /// Raised under stateGate whenever the active root or its data is replaced. Any pass that
    /// captured an older value publishes nothing.
    /// </summary>
    int generation;
    /// <summary>
    /// volatile, because the public getters and several loops read these flags without taking
    /// stateGate.
    /// </summary>
    volatile bool opening, cancelRequested;
    /// <summary>
    /// When true, PrepareDiskLoop keeps taking snapshots but does not push scan scope changes to
    /// the root.
    /// </summary>
    bool browseOnlyMap;
    volatile bool disposed;
    readonly CancellationTokenSource lifetime = new();
    readonly DiskSource idleDisk;
    WorkspaceTab activeTab;
    CameraState viewCamera = new();
    SceneOptions viewOptions = new();
    /// <summary>
    /// Default viewport size used until the first UpdateView call.
    /// </summary>
    int viewportWidth = 1600, viewportHeight = 960;
    /// <summary>
    /// Starts at 1 and only increases; UpdateLoop's built revision starts at -1, so the first pass
    /// builds.
    /// </summary>
    long requestedRevision = 1;
    string focus = "", selectedKey = "";
    string message = "";
    DiskStatus status = EmptyDiskStatus;
    DiskSnapshot diskSnapshot = new(0, "", "", [], [], EmptyDiskStatus, null);
    WorldActivity[] activities = [];
    public MeasurementHistory MeasurementHistory { get; } = new();
    /// <summary>
    /// Guards the active root, roots, focus, selection, generation, requests and prepared results;
    /// when both are needed, it is taken before Workspace.
    /// </summary>
    readonly object stateGate = new();
    /// <summary>
    /// Lets one SetFilesystemViewAsync call run at a time; Dispose takes it and does not release
    /// it.
    /// </summary>
    readonly SemaphoreSlim mapControls = new(1, 1);
    readonly InstrumentProjector idleInstruments = new();
    InstrumentSnapshot instruments = InstrumentSnapshot.Empty;
    /// <summary>
    /// Replaced whole by SpaceLoop and never changed after it is published, so SpaceFor can read it
    /// without a lock.
    /// </summary>
    IReadOnlyDictionary<string, SpaceComposition> spaces = new Dictionary<string, SpaceComposition>(StringComparer.OrdinalIgnoreCase);
    string[] spaceRequests = [];
    SpectateTarget[] panelTargets = [];
    TraceListRequest[] traceListRequests = [];
    readonly InvestigationProjector investigationProjector = new();
    InvestigationRequest investigationRequest = new();
    InvestigationSnapshot investigation = InvestigationSnapshot.Empty;
    volatile string diskStep = "";
    /// <summary>
    /// Open roots of this view, keyed by folder with case-insensitive matching.
    /// </summary>
    readonly Dictionary<string, RootSession> roots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The root behind the active tab's map, or null when no map is shown.
    /// </summary>
    RootSession active;
    readonly SceneBuilder idleLayout = new();
    /// <summary>
    /// Lets one map activation run at a time; Dispose takes it and does not release it.
    /// </summary>
    readonly SemaphoreSlim activation = new(1, 1);
}
