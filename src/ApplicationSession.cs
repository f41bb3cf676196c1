/*
 * Owns the collectors that every workspace window shares: processes, network, file I/O, machine
 * and disk roots. Up to eight views register and each publishes a demand; the session combines
 * these demands and starts or stops each collector through its own semaphore. StartAsync starts
 * three 250 ms loops. The update loop publishes fresh snapshots through volatile writes and queues
 * activities into an outbox. The history loop flushes that outbox into the activity store, and the
 * root loop keeps shared disk roots in step with their consumers. Dispose tears these down in a
 * fixed order and drains remaining history before releasing storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
namespace BrariVo;

/// <summary>The single process-wide owner of expensive collection, persistence, and Windows API use.</summary>
public sealed class ApplicationSession : IDisposable
{
    /// <summary>
    /// An empty case-insensitive map that programTraces starts with and is reset to at shutdown, so
    /// readers of ProgramTraces get an empty map instead of null.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ProgramTraceFiles> noProgramTraces = new Dictionary<string, ProgramTraceFiles>(StringComparer.OrdinalIgnoreCase);

    private readonly string runtime;
    private readonly ActivityOutbox historyOutbox;
    private readonly SettingsWriter settingsWriter;
    /// <summary>
    /// A random 32-hex-digit identity formatted with "N". It suffixes the process, network and
    /// fileio outbox origins, so each run's observations are queued under origins of their own.
    /// </summary>
    private readonly string sessionIdentity = Guid.NewGuid().ToString("N");
    private readonly PlaceHistory placeHistory;
    /// <summary>
    /// Guards views, demands, folderDemands, roots, traceTabs, each root's Consumers map and the
    /// demand record. View callbacks are always invoked after this lock is released.
    /// </summary>
    private readonly object stateGate = new();
    /// <summary>
    /// These locks make each drain-then-enqueue pair atomic, because the update loop, the Apply
    /// methods and Dispose can all capture the same collector's activities.
    /// </summary>
    private readonly object processHistoryGate = new(), networkHistoryGate = new();
    /// <summary>
    /// One-slot async semaphores, one per collector, that serialize start, stop, retry and root or
    /// program changes so two toggles never interleave on the same source.
    /// </summary>
    private readonly SemaphoreSlim processControls = new(1, 1), networkControls = new(1, 1), fileIoControls = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose to end the three loops, abandon delays and make later semaphore waits
    /// throw.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Dictionary<string, SessionController> views = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CollectorDemand> demands = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string[]> folderDemands = new(StringComparer.Ordinal);
    private readonly ProgramUsageProjector usageProjector = new();
    private readonly Dictionary<string, ApplicationRoot> roots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> traceTabs = new(StringComparer.Ordinal);
    private readonly InstrumentProjector programTraceProjector = new();
    /// <summary>
    /// Remain null until StartAsync. A non-null worker is what lets RecomputeDemand apply collector
    /// changes immediately.
    /// </summary>
    private Task? worker, historyWorker, rootWorker, legacyImport;
    private volatile bool disposed, processEnabled, pausedAll;
    /// <summary>
    /// Published by the update loop and replaced wholesale, never mutated, so readers may keep a
    /// reference.
    /// </summary>
    private ProcessSnapshot processSnapshot = new(0, [], [], "Not started", null, 0, null);
    /// <summary>
    /// The frozen process list the update loop publishes while processEnabled is false.
    /// ApplyProcessesAsync rebuilds it from the last live snapshot whenever process collection
    /// stops.
    /// </summary>
    private ProcessSnapshot pausedProcesses = new(0, [], [], "Monitoring paused", null, 0, null);
    private NetworkSnapshot networkSnapshot = NetworkSnapshot.Empty;
    private FileIoSnapshot fileIoSnapshot = FileIoSnapshot.Empty;
    private SessionActivity[] activityEntries = [];
    private ProgramUsage usage = ProgramUsage.Empty;
    private CollectorDemand demand = new(false, false, false);
    /// <summary>
    /// The program set last handed to FileIo. SetTracedProgramsAsync replaces it, and
    /// SetFileIoCoreAsync passes it to FileIo.StartAsync.
    /// </summary>
    private string[] tracedPrograms = [];
    /// <summary>
    /// Derived from traceTabs by PublishTraceScopes: one scope per distinct path, case-insensitive.
    /// </summary>
    private ProgramTraceScope[] traceScopes = [];
    private IReadOnlyDictionary<string, ProgramTraceFiles> programTraces = noProgramTraces;

    public FolderBrowser Browser { get; } = new();
    public RecycleBinSource Recycling { get; } = new();
    public MachineSource Machine { get; } = new();
    /// <summary>
    /// The default allows every feature. The Network and FileIo paths consult it before starting
    /// collection.
    /// </summary>
    public Func<ProFeature, bool> Allows { get; set; } = _ => true;

    /// <summary>
    /// Builds every source without starting collection. Tracing is created before Processes, and
    /// both before Network and FileIo, because those constructors take them. Machine stays paused
    /// until StartAsync decides from demand.
    /// </summary>
    public ApplicationSession(string runtimeDirectory)
    {
        runtime = runtimeDirectory; Directory.CreateDirectory(runtime);
        Epoch = DateTime.UtcNow; Settings = UserSettings.Load(runtime); Workspace = WorkspaceState.Load(runtime, Settings);
        // When the retired-consent flag is set in the loaded settings, network monitoring is
        // switched on in the workspace.
        if (Settings.NetworkConsentRetired) Workspace.NetworkMonitoring = true;
        historyOutbox = new ActivityOutbox(sessionIdentity);
        settingsWriter = new SettingsWriter(runtime, ReportMessage);
        // The pool's BeforeDispose hook captures a disk source's recent activities into the outbox
        // before that source goes away.
        Disks = new DiskSourcePool(runtime) { BeforeDispose = CaptureDiskActivities };
        Sizes = new(Disks, runtime); ScanRecipes = new(Sizes.Catalog, null); Names = new(runtime); Tracing = new(); Processes = new(runtime, Tracing);
        Network = new(Tracing, Processes); FileIo = new(Tracing, Processes, runtime); ActivityStore = new(runtime);
        placeHistory = new(runtime, null, null);
        Machine.Paused = true;
        activityEntries = ActivityStore.Read(512); // Cached summaries appear in Live View before Start attaches collectors.
    }

    public string Runtime => runtime;
    public UserSettings Settings { get; }
    public WorkspaceState Workspace { get; }
    public DiskSourcePool Disks { get; }
    public FolderSizes Sizes { get; }
    public ScanRecipes ScanRecipes { get; }
    public NameIndex Names { get; }
    public ProcessSource Processes { get; }
    public NetworkSource Network { get; }
    public FileIoSource FileIo { get; }
    public TracingCoordinator Tracing { get; }
    public SessionActivityStore ActivityStore { get; }
    public DateTime Epoch { get; }
    public double ElapsedSeconds => clock.Elapsed.TotalSeconds;
    /// <summary>
    /// Volatile reads pair with the loops' volatile writes, so a UI thread sees the newest
    /// published reference without taking a lock.
    /// </summary>
    public ProcessSnapshot ProcessSnapshot => Volatile.Read(in processSnapshot);
    public NetworkSnapshot NetworkSnapshot => Volatile.Read(in networkSnapshot);
    public FileIoSnapshot FileIoSnapshot => Volatile.Read(in fileIoSnapshot);
    public SessionActivity[] ActivityEntries => Volatile.Read(in activityEntries);
    public PlaceSnapshot Places => placeHistory.Snapshot;
    internal void RecordPeerPlaces(IEnumerable<NetworkFlow> flows) => placeHistory.Record(flows, DateTime.UtcNow);
    public ProgramUsage Usage => Volatile.Read(in usage);
    public bool ProcessEnabled => processEnabled;
    /// <summary>Lets whichever controller owns the hosting window persist map/cap geometry during a save.</summary>
    public Action<SessionController>? CaptureViewSettings { get; set; }
    public Action<Action>? SettingsDispatcher { get; set; }
    public int ViewCount { get { lock (stateGate) return views.Count; } }

    public SessionController CreateView(UserSettings viewSettings, string? viewId = null) => new(this, viewSettings, viewId);

    /// <summary>
    /// Adds a window and seeds its demand from its tabs. It throws once the session is disposed, at
    /// eight windows, or for a duplicate ViewId. Demand is recomputed after the lock is released.
    /// </summary>
    internal void Register(SessionController view)
    {
        lock (stateGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The native sidecar and host controls are a bounded resource. No open, startup, or restore
            // path may construct an unbounded desktop workspace.
            if (views.Count >= 8)
                throw new InvalidOperationException("At most 8 workspace windows can be open.");
            if (!views.TryAdd(view.ViewId, view))
                throw new InvalidOperationException("This workspace window is already registered.");
            demands[view.ViewId] = CompactUi.CollectorDemandOf(view.Settings.Workspaces, null, Machine.Snapshot);
        }
        RecomputeDemand();
    }

    internal void Unregister(SessionController view)
    {
        // All three per-view maps are cleared together. The closed window's tabs then no longer
        // count, so trace reconciliation, folder watches and demand are all refreshed.
        lock (stateGate) { views.Remove(view.ViewId); demands.Remove(view.ViewId); folderDemands.Remove(view.ViewId); }
        ReconcileProgramTraces(); UpdateFolderWatches(); RecomputeDemand();
    }

    /// <summary>
    /// Ignores views that are not registered, such as late calls after Unregister, and values equal
    /// to the current one, so an unchanged demand never re-applies collectors.
    /// </summary>
    internal void SetDemand(string viewId, CollectorDemand value)
    {
        lock (stateGate)
        {
            if (!views.ContainsKey(viewId) || demands.GetValueOrDefault(viewId) == value) return;
            demands[viewId] = value;
        }
        RecomputeDemand();
    }

    /// <summary>CPU history, per-process CPU sampling, and CPU views open only on demand.</summary>
    private void RecomputeDemand()
    {
        lock (stateGate)
        {
            // A collector is wanted when any view wants it, and with no views every flag is false.
            // Example: view A wants Processes and view B wants Network and CpuHistory, giving
            // Processes and Network true, Machine false and CpuHistory true.
            var next = new CollectorDemand(demands.Values.Any(d => d.Processes), demands.Values.Any(d => d.Network), demands.Values.Any(d => d.Machine))
            { CpuHistory = demands.Values.Any(d => d.CpuHistory) };
            // Record equality on the whole demand skips work when nothing changed. A disposed
            // session keeps its last demand.
            if (Volatile.Read(in demand) == next || disposed) return;
            Machine.ProcessorHistoryWanted = next.CpuHistory;
            Volatile.Write(ref demand, next);
        }
        // Before StartAsync has run, StartAsync applies collectors itself. After that, the change
        // is applied in the background, and only a fault is reported to the views, unless the
        // session has been disposed.
        if (worker is not null)
            ApplyCollectorsAsync().ContinueWith(t => { var exception = t.Exception?.InnerException; if (exception is not null && !disposed) ReportMessage(exception.Message); }, TaskContinuationOptions.OnlyOnFaulted);
    }

    internal void ShowFolders(string viewId, IEnumerable<string> paths)
    {
        // Keys come from FolderBrowser.Key. Empty keys are dropped, duplicates are removed
        // case-insensitively, and at most 32 are kept.
        string[] normalized = paths.Select(FolderBrowser.Key).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(32).ToArray();
        lock (stateGate)
        {
            // An identical list, compared case-insensitively and in order, returns early, so the
            // browser watches are not pushed again.
            if (!views.ContainsKey(viewId) || (folderDemands.TryGetValue(viewId, out string[]? current) && current.SequenceEqual(normalized, StringComparer.OrdinalIgnoreCase))) return;
            folderDemands.Remove(viewId); folderDemands[viewId] = normalized;
        }
        UpdateFolderWatches();
    }

    /// <summary>Reads the newest enumeration of an actually rendered folder, without queueing hidden frames.</summary>
    internal FolderListing GetVisibleFolder(string viewId, string path)
    {
        // A path missing from the view's visible list is put at the front before reading. Because
        // ShowFolders keeps 32, a view already at 32 drops its last folder: 32 plus 1 becomes 33,
        // which is trimmed to 32.
        string key = FolderBrowser.Key(path);
        string[] current;
        lock (stateGate) current = folderDemands.GetValueOrDefault(viewId) ?? [];
        if (key.Length > 0 && !current.Contains(key, StringComparer.OrdinalIgnoreCase)) ShowFolders(viewId, current.Prepend(key));
        return Browser.Get(path);
    }

    private void UpdateFolderWatches()
    {
        string[] visible;
        // The union of every view's folders, with case-insensitive duplicates removed, is what the
        // browser watches. Folders only one closed view showed disappear here.
        lock (stateGate) visible = folderDemands.Values.Reverse().SelectMany(p => p).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        Browser.Show(visible);
    }

    /// <summary>
    /// The lock makes the loops start only once. Later calls skip that block and only re-apply the
    /// process and network collectors. Only the process collector receives the elevation request
    /// here.
    /// </summary>
    internal async Task StartAsync(bool requestElevation)
    {
        lock (stateGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (worker is null)
            {
                // Machine sampling starts paused unless some view wants it and the global pause is
                // off.
                Machine.Start(); Machine.Paused = !Demand.Machine || pausedAll;
                worker = Task.Run(UpdateLoop);
                historyWorker = Task.Run(HistoryLoop);
                rootWorker = Task.Run(RootLoop);
                // The legacy import runs once per session. Cancellation is silent, and any other
                // failure is reported with a "History import:" prefix.
                legacyImport = Task.Run(() => { try { ActivityStore.ImportLegacyCaches(runtime, lifetime.Token); } catch (OperationCanceledException) { } catch (Exception e) { ReportMessage("History import: " + e.Message); } });
            }
        }
        await ApplyProcessesAsync(requestElevation).ConfigureAwait(false);
        await ApplyNetworkAsync(false).ConfigureAwait(false);
    }

    /// <summary>
    /// Capture rechecks disposed because a dispatcher may run it later, after Dispose has begun.
    /// </summary>
    public void SaveSettings()
    {
        // The serializer thread captures its immutable snapshot on the native message owner.
        void Capture() { if (!disposed) settingsWriter.Request(Settings, Workspace); }
        if (disposed) return;
        if (SettingsDispatcher is { } dispatch) dispatch(Capture); else Capture();
    }
    public void FlushSettings() => settingsWriter.Flush();
    /// <summary>
    /// The level agents are granted, written out at once so the MCP server reads it from the
    /// settings file: Nothing turns MCP off and any other level on, as picking a level does.
    /// </summary>
    public void SetMcpLevel(McpLevel level)
    {
        // McpEnabled follows the level: Nothing turns it off and any level above Nothing turns it
        // on.
        Settings.McpLevel = level;
        Settings.McpEnabled = level > McpLevel.Nothing;
        SaveSettings(); FlushSettings();
    }
    /// <summary>
    /// Stale program traces are dropped on the dispatcher first, then the host captures the window
    /// geometry, then the settings are queued.
    /// </summary>
    internal void SaveSettings(SessionController view)
    {
        // Reconcile before the capture so Mapping and File I/O tracing need no start/exit step.
        if (SettingsDispatcher is { } dispatch) dispatch(ReconcileProgramTraces); else ReconcileProgramTraces();
        CaptureViewSettings?.Invoke(view); SaveSettings();
    }

    /// <summary>
    /// Views are copied under the lock and called outside it, so a view that calls back into the
    /// session cannot deadlock on stateGate.
    /// </summary>
    private void MarkSceneDirty()
    {
        SessionController[] snapshot;
        lock (stateGate) snapshot = [.. views.Values];
        foreach (SessionController view in snapshot) view.MarkSceneDirty();
    }

    private void ReportMessage(string message)
    {
        SessionController[] snapshot;
        lock (stateGate) snapshot = [.. views.Values];
        foreach (SessionController view in snapshot) view.ReportMessage(message);
    }

    private void CaptureProcessActivities()
    {
        // Process activities for this run go to the "process:" origin. The lock keeps a drain and
        // its enqueue together.
        lock (processHistoryGate) historyOutbox.Enqueue("process:" + sessionIdentity, Processes.DrainActivities(), null);
    }

    private void CaptureNetworkActivities()
    {
        lock (networkHistoryGate) historyOutbox.Enqueue("network:" + sessionIdentity, Network.DrainActivities(), null);
    }

    internal void CaptureDiskActivities(DiskSource source)
    {
        DiskStatus status = source.Status;
        // Disk activities are keyed by root and ProcessPathsOnly through DiskCacheIdentity, and at
        // most 10000 recent ones are taken. A source with an empty root has nothing open and is
        // skipped.
        if (status.Root.Length > 0) historyOutbox.Enqueue("disk-cache:" + DiskCacheIdentity.For(status.Root, status.ProcessPathsOnly), source.RecentActivities(10000), status.Root);
    }

    private void CaptureFileIoCoverage()
    {
        // One observation covers a high-volume burst and remains attributed to its disk tab.
        foreach (var group in FileIo.DrainCoverage().GroupBy(activity => activity.Item1, StringComparer.OrdinalIgnoreCase))
            historyOutbox.Enqueue("fileio:" + sessionIdentity + ":" + (group.Key.Length == 0 ? "global" : DiskCacheIdentity.For(group.Key, false)), group.Select(activity => activity.Item2), group.Key.Length == 0 ? null : group.Key);
    }

    /// <summary>
    /// Each 250 ms tick reads all three snapshots, publishes them, and then derives program traces,
    /// places and usage from those same snapshots so all views agree. A failure other than
    /// OutOfMemoryException is reported, and the loop keeps running.
    /// </summary>
    private async Task UpdateLoop()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                // While process collection is off, the frozen cached list is republished so views
                // keep showing the last processes.
                ProcessSnapshot process = processEnabled
                    ? Processes.Snapshot()
                    : Volatile.Read(in pausedProcesses);
                NetworkSnapshot network = Network.Snapshot();
                FileIoSnapshot fileIo = FileIo.Snapshot();
                Volatile.Write(ref processSnapshot, process);
                Volatile.Write(ref networkSnapshot, network);
                Volatile.Write(ref fileIoSnapshot, fileIo);
                Volatile.Write(ref programTraces, programTraceProjector.ObserveProgramTraces(TraceScopes, process, fileIo, Tracing.FileIoLive, DateTime.UtcNow));
                CaptureProcessActivities(); CaptureNetworkActivities(); CaptureFileIoCoverage();
                placeHistory.Observe(network, DateTime.UtcNow);
                Volatile.Write(ref usage, usageProjector.Observe(process, network, DateTime.UtcNow));
            }
            catch (Exception error) when (error is not OutOfMemoryException) { ReportMessage("Collection: " + error.Message); }
            // Cancelling lifetime during the delay is the only way out of the loop apart from a
            // fatal exception.
            try { await Task.Delay(250, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Every 250 ms this loop moves queued observations from the outbox into the activity store and
    /// reloads the cached entry list when the store reports a new revision.
    /// </summary>
    private async Task HistoryLoop()
    {
        // -1 marks that this loop has not yet seen any store revision.
        long previousRevision = -1;
        while (!lifetime.IsCancellationRequested)
        {
            long cycle = Stopwatch.GetTimestamp();
            try
            {
                // At most eight flushes run per cycle. Flush returning true means more is pending,
                // and the cap keeps the loop responsive to cancellation.
                for (int i = 0; i < 8 && !lifetime.IsCancellationRequested && historyOutbox.Flush(ActivityStore); i++) { }
                // One bounded fresh-connection query, instead of frame-paced Settings/Start readers.
                if (previousRevision != ActivityStore.Revision)
                {
                    Volatile.Write(ref activityEntries, ActivityStore.Read(512));
                    previousRevision = ActivityStore.Revision;
                }
            }
            catch (Exception error) { ReportMessage("History delivery pending: " + error.Message); }
            // The cycle's start timestamp is reported for the History worker even when delivery
            // failed.
            RunningCost.Work(RunningCost.Worker.History, cycle);
            try { await Task.Delay(250, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// The disposed flag is set once under the lock, so Register, AcquireRoot and demand
    /// recomputation stop. Views are disposed next while their Unregister and ReleaseRoot calls can
    /// still run. Then lifetime is cancelled and root scans are cancelled so the loops and opens
    /// can finish. Dispose waits for the loops, swallowing cancellation.
    /// </summary>
    public void Dispose()
    {
        SessionController[] openViews;
        lock (stateGate)
        {
            if (disposed) return;
            disposed = true; openViews = views.Values.ToArray();
        }
        foreach (SessionController view in openViews) view.Dispose();
        lifetime.Cancel();
        ApplicationRoot[] loadedRoots;
        lock (stateGate) loadedRoots = roots.Values.ToArray();
        foreach (ApplicationRoot root in loadedRoots) root.Source.Cancel();
        foreach (Task? task in new Task?[] { worker, rootWorker, historyWorker, legacyImport })
            if (task is not null) try { task.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        // The three control semaphores are taken and never released. This waits out any in-flight
        // start or stop, and later WaitAsync calls throw because the lifetime token is already
        // cancelled.
        processControls.Wait(); networkControls.Wait(); fileIoControls.Wait();
        traceTabs.Clear(); traceScopes = []; tracedPrograms = []; programTraces = noProgramTraces;
        // The collectors are disposed before Tracing, which each of them was constructed with.
        FileIo.Dispose(); Network.Dispose(); Processes.Dispose(); Tracing.Dispose(); Machine.Dispose();
        // With the collectors stopped, the final activities are drained, each open disk source is
        // captured, and the outbox is flushed until it reports nothing pending.
        placeHistory.Save(DateTime.UtcNow);
        try
        {
            CaptureProcessActivities(); CaptureNetworkActivities(); CaptureFileIoCoverage();
            foreach (DiskSourcePool.OpenRoot root in Disks.Snapshot()) if (Disks.TryGet(root.Root, out DiskSource? source)) CaptureDiskActivities(source);
            while (historyOutbox.Flush(ActivityStore)) { }
        }
        catch (Exception error)
        {
            // Never skip disposing unrelated resources after a damaged history file.
            ReportMessage($"History at shutdown: {historyOutbox.PendingCount} observations remain unsaved. {error.Message}");
        }
        // The final settings capture is requested directly, not through SettingsDispatcher, before
        // the writer is disposed.
        settingsWriter.Request(Settings, Workspace);
        settingsWriter.Dispose();
        // Root leases are released only after their disk activities were captured above, and the
        // pools are disposed last.
        foreach (ApplicationRoot root in loadedRoots) root.Lease.Dispose();
        ScanRecipes.Dispose();
        Disks.Dispose(); ActivityStore.Dispose(); Browser.Dispose(); Recycling.Dispose();
    }

    /// <summary>
    /// Each normalized folder, compared case-insensitively, gets one shared ApplicationRoot. The
    /// first acquisition leases the disk source and takes the persisted monitoring flag, which is
    /// true when the folder has no saved state. Each consumer starts with a process-paths-only,
    /// non-exploration scope that requires just the folder.
    /// </summary>
    internal RootSession AcquireRoot(SessionController view, string folder)
    {
        folder = Paths.Normalize(folder);
        lock (stateGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!roots.TryGetValue(folder, out ApplicationRoot? root))
            {
                root = new(Disks.Acquire(folder));
                root.Monitoring = Workspace.RootState(folder)?.DiskMonitoring ?? true;
                roots.Add(folder, root);
            }
            var consumer = new RootSession(this, root, view);
            root.Consumers[consumer] = new(true, [folder], false);
            return consumer;
        }
    }

    /// <summary>
    /// Removing the last consumer removes the map entry only when it still refers to this same
    /// shared root. The source is then cancelled and its lease released outside the lock, and
    /// FileIo roots are resynced because traced folders come from the map's keys.
    /// </summary>
    internal void ReleaseRoot(RootSession root)
    {
        bool removed = false;
        lock (stateGate)
        {
            root.Shared.Consumers.Remove(root);
            if (root.Shared.Consumers.Count == 0 && roots.TryGetValue(root.Root, out ApplicationRoot? current) && ReferenceEquals(current, root.Shared))
            {
                roots.Remove(root.Root); removed = true;
            }
        }
        if (removed)
        {
            root.Source.Cancel(); root.Shared.Lease.Dispose();
            SyncFileIoRootsAsync().ContinueWith(t => { var exception = t.Exception?.InnerException; if (exception is not null && !disposed) ReportMessage(exception.Message); }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    internal void UpdateRootScope(RootSession root, DiskScanScope scope)
    {
        // Only consumers that are still registered are updated, so a late update after release
        // cannot add a consumer back.
        lock (stateGate) if (root.Shared.Consumers.ContainsKey(root)) root.Shared.Consumers[root] = scope;
    }

    /// <summary>
    /// Callers hold stateGate. The combined scope is Full when the opened scope, ignored on a
    /// reopen, or any consumer is not limited to process paths. Otherwise it is process-paths-only
    /// with every consumer's required directories, exploring only if the opened scope and every
    /// consumer explore. Example: consumers (true, [C:\a], false) and (true, [C:\b], true) give
    /// (true, [C:\a, C:\b], false).
    /// </summary>
    private DiskScanScope CombinedScope(ApplicationRoot root, bool reopen = false)
    {
        DiskScanScope[] consumers = [.. root.Consumers.Values];
        // A reopen opens the root afresh, so the scope it was opened with no longer binds it.
        DiskScanScope? opened = reopen ? null : root.OpenedScope;
        if ((opened is { ProcessPathsOnly: false }) || consumers.Any(s => !s.ProcessPathsOnly)) return DiskScanScope.Full;
        bool exploration = (opened?.Exploration ?? true) && consumers.All(s => s.Exploration);
        return new(true, consumers.SelectMany(s => s.RequiredDirectories), exploration);
    }

    /// <summary>
    /// Requests go through OpenGate one at a time per root. Between steps, the revision captured
    /// here is checked again, so a CancelRoot or a pause-all hold abandons the work. An open root
    /// whose scope did not widen only has its scope updated. Otherwise the source is reopened:
    /// cached data first, then a live scan when the root is monitored, not paused and still on
    /// disk.
    /// </summary>
    internal async Task EnsureRootAsync(RootSession consumer, DiskScanScope requested, bool reopen, bool? monitoring,
        CancellationToken cancellation, int? expectedCancellationRevision = null)
    {
        ApplicationRoot root = consumer.Shared;
        UpdateRootScope(consumer, requested);
        int revision;
        lock (stateGate)
        {
            // A caller may pass the revision it saw earlier, so a cancel that happened before this
            // call is honoured.
            revision = expectedCancellationRevision ?? root.CancellationRevision;
            if (revision != root.CancellationRevision) throw new OperationCanceledException(cancellation);
            if (monitoring == true) root.Monitoring = true;
        }
        await root.OpenGate.WaitAsync(cancellation).ConfigureAwait(false);
        DiskLease? operationLease = null;
        try
        {
            // Re-read wishes after a potentially long queue wait, reject cancelled work, and pin the source
            // for this operation. An emptied shared tab is never resurrected by a queued old message.
            DiskScanScope scope;
            lock (stateGate)
            {
                // After the queue wait, a root with no consumers is not reopened, and the
                // operation lease pins the source until finally. If the pool now gives a different
                // source than the one this root holds, the request is stale and is cancelled.
                if (root.Consumers.Count == 0) throw new OperationCanceledException(cancellation);
                operationLease = Disks.Acquire(root.Root);
                if (!ReferenceEquals(operationLease.Source, root.Source)) throw new OperationCanceledException(cancellation);
                scope = CombinedScope(root, reopen);
            }
            CheckRootRequest(root, revision, cancellation);
            // A process-paths-only open that now needs a full scope, or an exploring open whose
            // combined scope no longer explores, counts as widened and forces a reopen.
            bool widened = root.OpenedScope is not null && ((root.OpenedScope.ProcessPathsOnly && !scope.ProcessPathsOnly) ||
                (root.OpenedScope.Exploration && !scope.Exploration));
            // A root still held by a pause that has since been lifted must also take the reopen
            // path.
            if (!reopen && !widened && root.OpenedScope is not null && root.Source.Status.Root.Length > 0 && !(root.HeldByPauseAll && !pausedAll))
            {
                root.Source.UpdateScope(scope);
                return;
            }
            // An open made during a pause leaves the root held, so lifting the pause reopens it.
            if (pausedAll) root.HeldByPauseAll = true;
            else root.HeldByPauseAll = false;
            // Recent activities are captured before cancelling, and views are told the physical
            // root changed before the cached open.
            CaptureDiskActivities(root.Source);
            root.Source.Cancel(); InvalidateRoot(root);
            bool displayed = await root.Source.OpenCachedAsync(root.Root, scope).ConfigureAwait(false);
            CheckRootRequest(root, revision, cancellation);
            // Without a live scan, the cached open must have displayed something, or the request
            // fails with DirectoryNotFoundException.
            if (root.Monitoring && !pausedAll && Directory.Exists(root.Root))
                await root.Source.OpenAsync(root.Root, scope).ConfigureAwait(false);
            else if (!displayed)
                throw new DirectoryNotFoundException("No saved scan is available for " + root.Root);
            CheckRootRequest(root, revision, cancellation);
            root.OpenedScope = scope;
            // A folder that no longer exists stops being monitored, and that state is persisted
            // with up to 256 distinct exploration folders gathered from all consumers.
            if (!Directory.Exists(root.Root)) root.Monitoring = false;
            RootSession[] consumers;
            lock (stateGate) consumers = [.. root.Consumers.Keys];
            // Persist this physical root's accumulated exploration wishes but not indirect tree wishes.
            var explorations = consumers.SelectMany(r => r.ViewSession.ExplorationFoldersFor(r)).Distinct(StringComparer.OrdinalIgnoreCase).Take(256).ToArray();
            lock (Workspace) Workspace.SetRoot(root.Root, root.Monitoring, explorations);
            await SyncFileIoRootsAsync().ConfigureAwait(false);
            MarkSceneDirty();
        }
        finally { operationLease?.Dispose(); root.OpenGate.Release(); }
    }

    /// <summary>
    /// Cancels the source as well as the caller, so an abandoned open does not keep scanning. This
    /// happens when the root lost all consumers or its revision moved.
    /// </summary>
    private void CheckRootRequest(ApplicationRoot root, int revision, CancellationToken cancellation)
    {
        bool removed;
        lock (stateGate) removed = root.Consumers.Count == 0;
        if (removed || revision != Volatile.Read(in root.CancellationRevision))
        {
            root.Source.Cancel(); throw new OperationCanceledException(cancellation);
        }
    }

    private void InvalidateRoot(ApplicationRoot root)
    {
        SessionController[] owners;
        // Each owning view is notified once, even when it holds several consumers of this root.
        lock (stateGate) owners = root.Consumers.Keys.Select(r => r.ViewSession).Distinct().ToArray();
        foreach (SessionController owner in owners) owner.PhysicalRootChanged(root);
    }

    internal void CancelRoot(RootSession root)
    {
        // Turning monitoring off and bumping the revision together cancels every in-flight
        // EnsureRootAsync at its next check.
        lock (stateGate) { root.Shared.Monitoring = false; Interlocked.Increment(ref root.Shared.CancellationRevision); }
        root.Source.Cancel();
        lock (Workspace) Workspace.SetRoot(root.Root, false, [.. root.ExplorationFolders]);
        MarkSceneDirty(); SaveSettings();
    }

    /// <summary>
    /// Only monitored roots that are not yet held are marked. Each gets a revision bump so pending
    /// opens abort, and their scans are cancelled outside the lock.
    /// </summary>
    private void HoldRootsForPauseAll()
    {
        ApplicationRoot[] held;
        lock (stateGate)
        {
            held = [.. roots.Values.Where(r => r.Monitoring && !r.HeldByPauseAll)];
            foreach (ApplicationRoot root in held)
            {
                root.HeldByPauseAll = true; Interlocked.Increment(ref root.CancellationRevision);
            }
        }
        foreach (ApplicationRoot root in held) root.Source.Cancel();
    }

    private async Task ReleaseRootsAfterPauseAllAsync()
    {
        RootSession[] samples;
        // One consumer per held root is enough, because CombinedScope merges every consumer. Roots
        // with no consumers yield null and are dropped by OfType.
        lock (stateGate) samples = roots.Values.Where(r => r.HeldByPauseAll).Select(r => r.Consumers.Keys.FirstOrDefault()).OfType<RootSession>().ToArray();
        foreach (RootSession sample in samples)
        {
            // Roots are reopened one after another, and a failure on one is reported without
            // stopping the rest.
            try { await EnsureRootAsync(sample, sample.ViewSession.ScopeFor(sample), reopen: true, null, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { } catch (Exception error) { ReportMessage(error.Message); }
        }
    }

    /// <summary>
    /// Every 250 ms this loop pushes combined scopes to live roots, captures disk history when a
    /// source changes and sweeps the pool.
    /// </summary>
    private async Task RootLoop()
    {
        while (!lifetime.IsCancellationRequested)
        {
            long cycle = Stopwatch.GetTimestamp();
            try
            {
                ApplicationRoot[] current;
                lock (stateGate) current = roots.Values.ToArray();
                foreach (ApplicationRoot root in current)
                {
                    // Pin before the combined consumer scope is read, so a final close cannot win the race.
                    DiskScanScope scope;
                    DiskLease lease;
                    lock (stateGate)
                    {
                        // Roots removed or replaced since the copy are skipped. The lease is taken
                        // under the same lock as the scope read, so a final ReleaseRoot cannot
                        // dispose the source mid-tick.
                        if (!roots.TryGetValue(root.Root, out ApplicationRoot? owner) || !ReferenceEquals(owner, root)) continue;
                        scope = CombinedScope(root); lease = Disks.Acquire(root.Root);
                    }
                    using (lease)
                    {
                        if (!pausedAll && root.Monitoring && root.OpenedScope is not null) root.Source.UpdateScope(scope);
                        DiskStatus status = root.Source.Status;
                        // A disk-scoped ledger seals its first full tree and records later incremental deltas.
                        string diskOrigin = status.Root.Length == 0 ? "" : "disk-cache:" + DiskCacheIdentity.For(status.Root, status.ProcessPathsOnly);
                        long sourceRevision = root.Source.Revision;
                        // Disk activities are captured once per change. For example, the first
                        // tick after an open differs from the empty stored origin, and later ticks
                        // capture again only when the source revision advances.
                        if (diskOrigin.Length > 0 && (diskOrigin != root.HistoryOrigin || sourceRevision != root.HistoryRevision))
                        {
                            CaptureDiskActivities(root.Source); root.HistoryOrigin = diskOrigin; root.HistoryRevision = sourceRevision;
                        }
                    }
                }
                Disks.Sweep(DateTime.UtcNow);
            }
            catch (Exception error) when (error is not OutOfMemoryException) { if (!disposed) ReportMessage("Map collection: " + error.Message); }
            RunningCost.Work(RunningCost.Worker.Disk, cycle);
            try { await Task.Delay(250, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal IReadOnlyList<string> TracedPrograms => Array.AsReadOnly(Volatile.Read(in tracedPrograms));
    internal ProgramTraceScope[] TraceScopes => Volatile.Read(in traceScopes);
    internal IReadOnlyDictionary<string, ProgramTraceFiles> ProgramTraces => Volatile.Read(in programTraces);
    /// <summary>
    /// A tab has a trace only when it maps to this exact path, compared case-insensitively.
    /// </summary>
    internal bool HasProgramTrace(string tabId, string path) { lock (stateGate) return traceTabs.TryGetValue(tabId, out string? tracked) && tracked.Equals(path, StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// Starts tracing a program from a tab. The tab must be open in some window and must be
    /// inspecting this program. At most four distinct programs are traced at once, but a program
    /// that is already traced is always accepted. Each tab maps to one path, so a new path replaces
    /// the old one.
    /// </summary>
    internal async Task TraceProgramFromUserAsync(WorkspaceTab tab, string path, bool requestElevation)
    {
        if (!Allows(ProFeature.FileIo)) return;
        path = FileIoSource.ProgramSet(new[] { path }).Single();
        lock (stateGate)
        {
            if (disposed || !views.Values.Any(v => v.Settings.Workspaces.Contains(tab)) || !AboutProgram(tab, path)) return;
            // Reclicking an already-tracked program never hits the cap; otherwise the 4-target ETW limit is explicit.
            if (traceScopes.Length >= 4 && !traceScopes.Any(s => s.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return;
            traceTabs[tab.Id] = path;
            PublishTraceScopes();
        }
        await SyncUserTraceProgramsAsync().ConfigureAwait(false);
        // The tab and path travel with the request so SetFileIoCoreAsync can confirm the trace is
        // still wanted when its turn comes.
        if (requestElevation) await SetFileIoEnabledAsync(true, true, (tab.Id, path)).ConfigureAwait(false);
    }

    /// <summary>
    /// An ordinal prefix check: a null error gives false.
    /// </summary>
    internal static bool TraceDeclined(string? error) => error?.StartsWith("Administrator tracing declined.", StringComparison.Ordinal) == true;

    internal Task StopProgramTraceAsync(string tabId)
    {
        lock (stateGate)
        {
            if (!traceTabs.Remove(tabId)) return Task.CompletedTask;
            PublishTraceScopes();
        }
        return SyncUserTraceProgramsAsync();
    }

    internal bool CanStartFileIo => TraceScopes.Length > 0 || TracedFolders().Length > 0;
    /// <summary>
    /// True only while no window holds any tab, because the summed tab count must be below one.
    /// </summary>
    internal bool HasFreeTabSpace { get { lock (stateGate) return views.Values.Sum(v => v.Settings.Workspaces.Count) < 1; } }

    /// <summary>
    /// A tab is about a program when it inspects an Application whose normalized executable path
    /// equals the path, compared case-insensitively.
    /// </summary>
    private static bool AboutProgram(WorkspaceTab tab, string path) => tab.Context?.Spectate is { Kind: SpectateKind.Application } spectate && InvestigationProjector.NormalizeExecutable(spectate.Identity).Equals(path, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops traces whose tab has closed or no longer inspects that program, then pushes the
    /// reduced program set to FileIo in the background.
    /// </summary>
    private void ReconcileProgramTraces()
    {
        lock (stateGate)
        {
            if (disposed || traceTabs.Count == 0) return;
            WorkspaceTab[] open = views.Values.SelectMany(view => view.Settings.Workspaces).ToArray();
            string[] stale = [.. traceTabs.Where(entry => !open.Any(tab => tab.Id == entry.Key && AboutProgram(tab, entry.Value))).Select(entry => entry.Key)];
            if (stale.Length == 0) return;
            foreach (string tabId in stale) traceTabs.Remove(tabId);
            PublishTraceScopes();
        }
        SyncUserTraceProgramsAsync().ContinueWith(t => { var exception = t.Exception?.InnerException; if (exception is not null && !disposed) ReportMessage(exception.Message); }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Callers hold stateGate. Existing scope objects are kept for paths still traced, so their
    /// start time survives, and new paths are stamped now. Example: tabs for a.exe, A.EXE and b.exe
    /// give two scopes.
    /// </summary>
    private void PublishTraceScopes()
    {
        DateTime now = DateTime.UtcNow;
        Volatile.Write(ref traceScopes, traceTabs.Values.Distinct(StringComparer.OrdinalIgnoreCase).Select(path =>
            traceScopes.FirstOrDefault(scope => scope.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) ?? new ProgramTraceScope(path, now)).ToArray());
    }

    public CollectorDemand Demand => Volatile.Read(in demand);
    public bool PausedAll => pausedAll;
    /// <summary>
    /// A collector runs only when its workspace setting, some view's demand and the absence of a
    /// global pause all agree. Network also needs the Network feature.
    /// </summary>
    private bool ProcessesWanted => Workspace.ProcessMonitoring && Demand.Processes && !pausedAll;
    private bool NetworkWanted => Workspace.NetworkMonitoring && Demand.Network && !pausedAll && Allows(ProFeature.Network);

    /// <summary>Reconciles the two per-process kernel collectors with settings and demand.</summary>
    private async Task ApplyCollectorsAsync()
    {
        await ApplyProcessesAsync(false).ConfigureAwait(false);
        await ApplyNetworkAsync(false).ConfigureAwait(false);
        Machine.Paused = !Demand.Machine || pausedAll;
    }

    /// <summary>The persistent global pause toggle. While enabled, every background collector is off.</summary>
    public async Task SetPausedAllAsync(bool paused)
    {
        if (pausedAll == paused) return;
        pausedAll = paused;
        // Stop the per-process file collector before shared lock/cancel work. Its queued enable
        // remains blocked on fileIoControls until this pause operation has finished.
        if (paused && FileIo.Snapshot().Enabled) await SetFileIoEnabledAsync(false, false).ConfigureAwait(false);
        if (paused) HoldRootsForPauseAll();
        await ApplyCollectorsAsync().ConfigureAwait(false);
        if (!paused) await ReleaseRootsAfterPauseAllAsync().ConfigureAwait(false);
        MarkSceneDirty();
    }

    /// <summary>The per-process-list collector behind monitoring. Stopping dissolves every running circle.</summary>
    public async Task SetProcessMonitoringAsync(bool enabled, bool requestElevation = false)
    {
        // The workspace object doubles as the lock for its own mutation, as in EnsureRootAsync.
        lock (Workspace) Workspace.ProcessMonitoring = enabled;
        SaveSettings(); await ApplyProcessesAsync(requestElevation).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on the thread pool under processControls. Starting captures leftover activities first
    /// and sets processEnabled before awaiting startup, so the update loop switches to live
    /// snapshots at once. Stopping freezes the last live list and only then clears processEnabled.
    /// </summary>
    private async Task ApplyProcessesAsync(bool requestElevation)
    {
        await processControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            await Task.Run(async () =>
            {
                bool wanted = ProcessesWanted;
                if (processEnabled != wanted)
                {
                    if (wanted) { CaptureProcessActivities(); Task starting = Processes.StartAsync(requestElevation); processEnabled = true; MarkSceneDirty(); await starting.ConfigureAwait(false); }
                    else
                    {
                        // The mode text names the first reason that applies: monitoring off, then
                        // the global pause, then no panel wanting it.
                        string mode = !Workspace.ProcessMonitoring ? "Cached · monitoring paused" :
                            pausedAll ? "Cached · paused with everything" : "Cached · no panel needs it";
                        ProcessSnapshot snapshot = Processes.Snapshot();
                        // The frozen copy bumps the revision so views notice it, and marks CPU,
                        // memory, I/O and GPU values invalid.
                        Volatile.Write(ref pausedProcesses, snapshot with
                        {
                            Revision = snapshot.Revision + 1,
                            Mode = mode,
                            Processes = [.. snapshot.Processes.Select(p => p with
                            {
                                CpuValid = false, MemoryValid = false,
                                Io = p.Io is null ? null : p.Io with { Valid = false },
                                Gpu = p.Gpu is null ? null : p.Gpu with { Valid = false }
                            })]
                        });
                        // The frozen list is written before processEnabled is cleared, so the
                        // update loop never republishes a stale paused list. Activities are
                        // captured again after the stop completes.
                        processEnabled = false; MarkSceneDirty(); await Processes.StopAsync().ConfigureAwait(false); CaptureProcessActivities();
                    }
                }
                else if (wanted && requestElevation) await Processes.StartAsync(true).ConfigureAwait(false);
                MarkSceneDirty();
            }).ConfigureAwait(false);
        }
        finally { processControls.Release(); }
    }

    public async Task SetNetworkMonitoringAsync(bool enabled, bool requestElevation = false)
    {
        lock (Workspace) Workspace.NetworkMonitoring = enabled;
        SaveSettings(); await ApplyNetworkAsync(requestElevation).ConfigureAwait(false);
    }

    private async Task ApplyNetworkAsync(bool requestElevation)
    {
        await networkControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            await Task.Run(async () =>
            {
                bool wanted = NetworkWanted;
                // The running state is read from the network snapshot rather than kept in a field.
                if (Network.Snapshot().Enabled != wanted)
                {
                    if (wanted) { CaptureNetworkActivities(); await Network.StartAsync(requestElevation).ConfigureAwait(false); }
                    else { await Network.StopAsync().ConfigureAwait(false); CaptureNetworkActivities(); }
                }
                else if (wanted && requestElevation)
                    await Network.StartAsync(true).ConfigureAwait(false);
                MarkSceneDirty();
            }).ConfigureAwait(false);
        }
        finally { networkControls.Release(); }
    }

    public async Task RetryProcessTracingAsync()
    {
        await processControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        // Retries run under the same semaphore as start and stop, and only while the collector is
        // enabled.
        try { await Task.Run(() => { if (processEnabled) Processes.RetryElevated(); }).ConfigureAwait(false); }
        finally { processControls.Release(); }
    }

    public async Task RetryNetworkTracingAsync()
    {
        await networkControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try { await Task.Run(() => { if (Network.Snapshot().Enabled) Network.RetryElevated(); }).ConfigureAwait(false); }
        finally { networkControls.Release(); }
    }

    public async Task RetryFileIoTracingAsync()
    {
        await fileIoControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try { await Task.Run(() => { if (FileIo.Snapshot().Enabled) FileIo.RetryElevated(); }).ConfigureAwait(false); }
        finally { fileIoControls.Release(); }
    }

    public Task SetFileIoEnabledAsync(bool enabled, bool requestElevation = true) =>
        SetFileIoEnabledAsync(enabled, requestElevation, null);

    private async Task SetFileIoEnabledAsync(bool enabled, bool requestElevation, (string TabId, string Path)? program)
    {
        await fileIoControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try { await Task.Run(() => SetFileIoCoreAsync(enabled, requestElevation, program)).ConfigureAwait(false); }
        finally { fileIoControls.Release(); }
    }

    public async Task SetTracedProgramsAsync(IReadOnlyList<string> executablePaths)
    {
        string[] programs = FileIoSource.ProgramSet(executablePaths);
        await SetTracedProgramsAsync(() => programs).ConfigureAwait(false);
    }
    private Task SyncUserTraceProgramsAsync() => SetTracedProgramsAsync(() => FileIoSource.ProgramSet(TraceScopes.Select(s => s.Path)));
    /// <summary>
    /// The program set is computed after the semaphore is acquired, so it reflects the latest
    /// scopes. FileIo is updated only when it is enabled and the set changed. The set is always
    /// recorded so a later StartAsync uses it.
    /// </summary>
    private async Task SetTracedProgramsAsync(Func<string[]> scope)
    {
        await fileIoControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            string[] programs = scope();
            if (!tracedPrograms.SequenceEqual(programs, StringComparer.OrdinalIgnoreCase) && FileIo.Snapshot().Enabled)
                await FileIo.SetRootsAsync(TracedFolders(), programs).ConfigureAwait(false);
            Volatile.Write(ref tracedPrograms, programs); MarkSceneDirty();
        }
        finally { fileIoControls.Release(); }
    }

    /// <summary>
    /// A program request returns early when its tab no longer maps to the program or everything is
    /// paused. When collection already runs, it only retries elevation if tracing is not live and
    /// has an error.
    /// </summary>
    private async Task SetFileIoCoreAsync(bool enabled, bool requestElevation, (string TabId, string Path)? program)
    {
        if (program is { } request)
        {
            // An unowned tab or setting change may have won the race before this work reached its turn.
            if (!HasProgramTrace(request.TabId, request.Path) || pausedAll) return;
            FileIoSnapshot current = FileIo.Snapshot();
            if (current.Enabled)
            {
                if (!Tracing.FileIoLive && current.Error is not null) FileIo.RetryElevated();
                MarkSceneDirty(); return;
            }
        }
        if (enabled)
        {
            string[] roots = TracedFolders();
            if (roots.Length == 0 && tracedPrograms.Length == 0) throw new InvalidOperationException("Open a folder on a map first.");
            // The retry decision uses the error from before this start: if administrator tracing
            // had been declined and tracing is still not live afterwards, elevation is retried
            // once.
            bool retry = program is not null && TraceDeclined(Tracing.FileIoError);
            await FileIo.StartAsync(roots, tracedPrograms, requestElevation).ConfigureAwait(false);
            if (retry && !Tracing.FileIoLive) FileIo.RetryElevated();
        }
        else await FileIo.StopAsync().ConfigureAwait(false);
        MarkSceneDirty();
    }

    /// <summary>
    /// Only open root folders that pass ValidLocalDirectory are traced.
    /// </summary>
    private string[] TracedFolders()
    {
        lock (stateGate) return roots.Keys.Where(TracingCoordinator.ValidLocalDirectory).ToArray();
    }

    private async Task SyncFileIoRootsAsync()
    {
        await fileIoControls.WaitAsync(lifetime.Token).ConfigureAwait(false);
        // Roots that FileIo rejects with ArgumentException stop file I/O collection, and the
        // message is reported to the views.
        try { await FileIo.SetRootsAsync(TracedFolders(), tracedPrograms).ConfigureAwait(false); }
        catch (ArgumentException error) { await FileIo.StopAsync().ConfigureAwait(false); ReportMessage(error.Message); }
        finally { fileIoControls.Release(); }
    }
}
