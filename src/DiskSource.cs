/*
 * Keeps one open root per instance and follows changes to it, either through a FileSystemWatcher
 * or through a shared volume feed chosen at open time. Opening creates a `Session` with its own
 * store and cancellation, replaces the previous session under `lifecycle` and `stateGate`, and
 * starts a main worker and an activity worker. Watcher and feed events pass through `Enqueue`,
 * which coalesces them into `Pending` for metadata updates and into `ActivityPending` for activity
 * records; `Drain` and `PublishActivities` consume the two queues. In exploration scopes, known
 * entries and folder load states are tracked in memory under `ExplorationGate`, with entry and
 * child limits, and built into their own snapshot.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrariVo;

/// <summary>
/// Keeps a stored, browsable picture of one folder tree and follows its
/// changes, through the session's own watcher or a shared volume change feed.
/// </summary>
public sealed partial class DiskSource : IDisposable
{
    /// <summary>
    /// Normalized runtime directory; everything under it is excluded from scans and notifications.
    /// </summary>
    private readonly string runtime;
    private readonly ScanBudget? scanBudget;
    /// <summary>
    /// Written under `stateGate`; some callers read it with Volatile.Read without taking the lock.
    /// </summary>
    private Session? current;
    private long generation;
    /// <summary>
    /// Each open, cancel and dispose increments this; an open that finds the number changed knows a
    /// newer request has overtaken it.
    /// </summary>
    private long openRequest;
    private bool disposed;
    internal int TestBatchDelayMilliseconds;
    internal Func<Task>? TestBeforeStart;
    internal Action? TestSnapshotRead;
    private const int ActivityQueueLimit = 10000;
    private const int FirstBatchSize = 2000;
    private const int BatchSize = 10000;
    /// <summary>
    /// Serves as the bulk import size, the staged insert range size, and the row cap for cached
    /// views.
    /// </summary>
    private const int BulkBatchSize = 200000;
    private const int ShallowDepth = 3;
    private const string JournalKey = "journal";
    private const string ScanKey = "scan";
    private const string FinishedKey = "finished";
    /// <summary>
    /// Static, so recipe generations increase across every instance.
    /// </summary>
    private static long recipeGeneration;
    /// <summary>
    /// Lets only one open or dispose run at a time.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object stateGate = new();
    internal IVolumeFeed? Feed = ServiceFeed.Shared;
    internal TimeSpan FeedPatience = TimeSpan.FromSeconds(60);
    internal TimeSpan FeedRetry = TimeSpan.FromSeconds(15);
    internal TimeSpan FeedDeclinedPause = TimeSpan.FromMinutes(5);

    public DiskSource(string runtimeDirectory, ScanBudget? sharedScanBudget = null)
    {
        // The runtime directory is created up front.
        runtime = Paths.Normalize(runtimeDirectory);
        scanBudget = sharedScanBudget;
        Directory.CreateDirectory(runtime);
    }

    public long Revision =>
        Volatile.Read(in current) is { } s ? s.Store.Revision + Interlocked.Read(ref s.ExplorationRevision) : 0;

    /// <summary>
    /// Opens a root from its stored picture alone, without scanning or
    /// monitoring it. Returns false when no stored picture exists or a newer
    /// open overtook this one.
    /// </summary>
    public async Task<bool> OpenCachedAsync(string root, DiskScanScope? scope = null)
    {
        // A missing cache returns false before the request number is taken, so the current session
        // is left running.
        root = Paths.Normalize(root);
        scope = NormalizeExplorationScope(scope ?? DiskScanScope.Full, root);
        string cacheFile = Path.Combine(runtime, "roots", DiskCacheIdentity.For(root, scope.ProcessPathsOnly) + ".sqlite");
        if (!File.Exists(cacheFile)) return false;
        long request = Interlocked.Increment(ref openRequest);
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Session? old;
            lock (stateGate) old = current;
            if (old is not null)
            {
                StopSession(old);
                try { await Task.WhenAll(old.Worker, old.ActivityWorker).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            Session? created = null;
            try
            {
                // Checked before the store is created and again under the lock before the swap; in
                // both cases `created` is disposed in finally.
                if (request != Volatile.Read(ref openRequest)) return false;
                var session = new Session(new DiskStore(cacheFile, root, scope.ProcessPathsOnly), Interlocked.Increment(ref generation), 0, scope);
                // The phase shows whether the folder is reachable; a cached session neither scans
                // nor monitors.
                session.Phase = Directory.Exists(root) ? "Cached · monitoring paused" : "Cached · folder unavailable";
                session.Provisional = true;
                created = session;
                InitializeExploration(created, true);
                lock (stateGate)
                {
                    if (request != Volatile.Read(ref openRequest)) return false;
                    current = created;
                    created = null;
                    // The old session is disposed only after `current` points at the new one.
                    old?.Dispose();
                }
            }
            finally { created?.Dispose(); }
            return true;
        }
        finally { lifecycle.Release(); }
    }

    public DiskStatus Status
    {
        get
        {
            var s = Volatile.Read(in current);
            if (s is null) return new DiskStatus("Select folder", "", 0, 0, 0, 0, 0, false, null, 0, false);
            if (s.Scope.Exploration)
                lock (s.ExplorationGate)
                    return new DiskStatus(s.Phase, s.Store.Root, s.ExplorationEntries.Count, s.ExplorationFiles, s.ExplorationBytes,
                        Interlocked.Read(ref s.Errors), Interlocked.Read(ref s.Overflows), true, s.Error, s.ScanSeconds, true);
            // Root totals are refreshed from the store when the root entry can be read; otherwise
            // the last values are reported.
            if (s.Store.TryGet(s.Store.Root, out var root))
            {
                Interlocked.Exchange(ref s.RootFiles, root?.Files ?? 0);
                Interlocked.Exchange(ref s.RootBytes, root?.TotalBytes ?? 0);
            }
            return new DiskStatus(s.Phase, s.Store.Root, s.Store.Count, Interlocked.Read(ref s.RootFiles), Interlocked.Read(ref s.RootBytes),
                Interlocked.Read(ref s.Errors), Interlocked.Read(ref s.Overflows), s.Provisional, s.Error, s.ScanSeconds, s.Scope.ProcessPathsOnly);
        }
    }

    public async Task OpenAsync(string root, DiskScanScope? scope = null)
    {
        long request = Interlocked.Increment(ref openRequest);
        scope ??= DiskScanScope.Full;
        root = Paths.Normalize(root);
        scope = NormalizeExplorationScope(scope, root);
        // Validation throws before any wait on `lifecycle`.
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException(root);
        if (Paths.Under(root, runtime))
            throw new ArgumentException("Choose a folder outside BrariVo's runtime directory.");
        // The shared feed is used only for a full scope on a root it serves.
        var feed = !scope.ProcessPathsOnly && !scope.Exploration && Feed is { } shared && shared.Serves(root) ? shared : null;
        // Counts the cases where a whole volume is opened without the feed, by reason.
        if (feed is null && Feed is not null && Path.GetPathRoot(root) is { } volume && volume.Equals(root, StringComparison.OrdinalIgnoreCase))
            RunningCost.Count(scope.Exploration ? "disk.feed.exploration" : scope.ProcessPathsOnly ? "disk.feed.processpaths" : "disk.feed.unserved", 1);
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // An open overtaken by a newer request throws OperationCanceledException instead of
            // returning.
            if (request != Volatile.Read(ref openRequest)) throw new OperationCanceledException();
            Session? old;
            lock (stateGate) old = current;
            if (old is not null)
            {
                old.Cancellation.Cancel();
                DropWatcher(old);
                try { await Task.WhenAll(old.Worker, old.ActivityWorker).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            if (TestBeforeStart is { } beforeStart) await beforeStart().ConfigureAwait(false);
            if (request != Volatile.Read(ref openRequest)) throw new OperationCanceledException();
            Session? created = null;
            try
            {
                // The cache file name is the first 24 hex digits of SHA-256 over the upper-cased
                // root, so roots differing only in case share one file.
                string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).Substring(0, 24);
                created = new Session(new DiskStore(Path.Combine(runtime, "roots", key + (scope.ProcessPathsOnly ? "-process" : "") + ".sqlite"), root, scope.ProcessPathsOnly),
                    Interlocked.Increment(ref generation), TestBatchDelayMilliseconds, scope);
                InitializeExploration(created, false);
                lock (stateGate)
                {
                    if (request != Volatile.Read(ref openRequest)) throw new OperationCanceledException();
                    var s = created;
                    current = s;
                    created = null;
                    old?.Dispose();
                    if (feed is not null)
                    {
                        s.VolumeFeed = feed;
                        // With a feed, all three cursors start from the saved journal value, which
                        // may be null. Without a feed, the session's own watcher starts.
                        s.Cursor = s.AppliedCursor = s.SavedCursor = s.Store.GetMeta(JournalKey);
                    }
                    else StartWatcher(s);
                    // Both workers start inside the lock, so `current` and its workers become
                    // visible together.
                    s.Worker = Task.Run(() => RunAsync(s));
                    s.ActivityWorker = Task.Run(() => RunActivitiesAsync(s));
                }
            }
            finally { created?.Dispose(); }
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// The atomic swap ensures only one caller disposes a given watcher.
    /// </summary>
    private static void DropWatcher(Session s) => Interlocked.Exchange(ref s.Watcher, null)?.Dispose();

    private void StartWatcher(Session s)
    {
        if (s.Cancellation.IsCancellationRequested) return;
        try
        {
            var watcher = new FileSystemWatcher(s.Store.Root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 65536,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };
            watcher.Created += (_, e) => Enqueue(s, new Notification(e.ChangeType, e.FullPath, null, DateTime.UtcNow));
            watcher.Changed += (_, e) => Enqueue(s, new Notification(e.ChangeType, e.FullPath, null, DateTime.UtcNow));
            watcher.Deleted += (_, e) => Enqueue(s, new Notification(e.ChangeType, e.FullPath, null, DateTime.UtcNow));
            watcher.Renamed += (_, e) => Enqueue(s, new Notification(e.ChangeType, e.FullPath, e.OldFullPath, DateTime.UtcNow));
            watcher.Error += (_, e) =>
            {
                var error = e.GetException();
                // A buffer overflow counts as an overflow; any other watcher error counts as an
                // error. Both force a resynchronization.
                MarkGap(s, error.Message, error is InternalBufferOverflowException);
            };
            // Any previous watcher is disposed once the new one is installed.
            Interlocked.Exchange(ref s.Watcher, watcher)?.Dispose();
            // Checked again after installation, in case StopSession ran in between and dropped the
            // previous watcher.
            if (s.Cancellation.IsCancellationRequested)
            {
                DropWatcher(s);
                return;
            }
            watcher.EnableRaisingEvents = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or ObjectDisposedException)
        {
            DropWatcher(s);
            if (s.Cancellation.IsCancellationRequested) return;
            Interlocked.Increment(ref s.Errors);
            s.Error = "Monitoring unavailable: " + error.Message;
            // Monitoring failure is recorded, with a retry allowed 3 seconds later.
            s.NextWatcherRetryUtc = DateTime.UtcNow.AddSeconds(3);
        }
    }

    private bool Excluded(string path) => Paths.Under(path, runtime);

    private void Enqueue(Session s, Notification notification)
    {
        // A notification is dropped when the session is cancelled, or when its path and any old
        // path all lie in the runtime directory.
        if (s.Cancellation.IsCancellationRequested ||
            Excluded(notification.Path) && (notification.OldPath is null || Excluded(notification.OldPath)))
            return;
        // The original paths are kept, because the path may be rewritten to a summary folder
        // below.
        notification = notification with
        {
            OriginalPath = notification.Path,
            OriginalOldPath = notification.OldPath,
            FirstDetected = notification.Observed
        };
        var scope = Volatile.Read(in s.Scope);
        bool Covered(string path) => scope.Observes(path, s.Store.Root) && (!scope.Exploration || ExplorationObserves(s, path));
        // When neither path is covered, the change is reported as a summary at the nearest
        // observed folder, and the old path is dropped.
        if (!Covered(notification.Path) && (notification.OldPath is null || !Covered(notification.OldPath)))
        {
            // Changes below an unobserved branch are reported at the nearest observed folder.
            var frontier = scope.Frontier(Paths.Under(notification.Path, s.Store.Root) ? notification.Path : notification.OldPath ?? notification.Path, s.Store.Root);
            if (scope.Exploration) frontier = ExplorationFrontier(s, frontier);
            if (!Paths.Under(frontier, s.Store.Root) || Excluded(frontier)) return;
            notification = notification with { Path = frontier, OldPath = null, Summary = true };
        }
        lock (s.QueueGate)
        {
            // Repeats of the same kind and original paths merge into one activity, keeping the
            // earliest first detection, the latest observation, and a count that stops at
            // int.MaxValue.
            string activityKey = (int)notification.Kind + ":" + notification.OriginalOldPath + ":" + notification.OriginalPath;
            if (s.ActivityPending.TryGetValue(activityKey, out var pending))
                s.ActivityPending[activityKey] = notification with
                {
                    FirstDetected = notification.Observed < pending.FirstDetected ? notification.Observed : pending.FirstDetected,
                    Observed = notification.Observed > pending.Observed ? notification.Observed : pending.Observed,
                    Count = pending.Count == int.MaxValue ? int.MaxValue : pending.Count + 1
                };
            else if (s.ActivityPending.Count < ActivityQueueLimit)
            {
                s.ActivityPending.Add(activityKey, notification);
                s.ActivityOrder.Enqueue(activityKey);
            }
            else if (++s.DroppedActivityNotifications == 1)
                MarkGap(s, "Activity queue reached its 10,000-location limit.", false);
            // At 100000 pending events the whole queue, including this notification, is discarded
            // and a rescan is required.
            if (s.Pending.Count >= 100000)
            {
                s.Pending.Clear();
                MarkGap(s, "Notification queue reached its 100,000-event limit.");
                return;
            }
            // Keys coalesce events: one summary per folder, one per rename pair, and one per path
            // otherwise; the latest event for a key replaces the earlier one.
            string key = notification.Summary ? "A:" + notification.Path
                : notification.Kind == WatcherChangeTypes.Renamed ? "R:" + notification.OldPath + ":" + notification.Path
                : "P:" + notification.Path;
            s.Pending[key] = notification;
        }
    }

    private void MarkGap(Session s, string detail, bool overflow = true)
    {
        // After cancellation, gaps are neither counted nor recorded.
        if (s.Cancellation.IsCancellationRequested) return;
        if (overflow) Interlocked.Increment(ref s.Overflows);
        else Interlocked.Increment(ref s.Errors);
        s.NeedsRescan = true;
        s.Provisional = true;
        s.Error = "Resynchronization required: " + detail;
    }

    private Notification[] Drain(Session s)
    {
        lock (s.QueueGate)
        {
            // Renames are applied first, then creations and changes, then deletions, each group in
            // order of observation time.
            var drained = s.Pending.Values
                .OrderBy(x => x.Kind == WatcherChangeTypes.Renamed ? 0 : x.Kind == WatcherChangeTypes.Deleted ? 2 : 1)
                .ThenBy(x => x.Observed)
                .ToArray();
            s.Pending.Clear();
            return drained;
        }
    }

    private async Task RunActivitiesAsync(Session s)
    {
        try
        {
            // Runs until cancellation or an error phase, publishing at most 256 activities every
            // 100 ms.
            while (!s.Cancellation.IsCancellationRequested && s.Phase != "Error")
            {
                await Task.Delay(100, s.Cancellation.Token).ConfigureAwait(false);
                long started = Stopwatch.GetTimestamp();
                lock (s.ActivityGate) PublishActivities(s, 256);
                RunningCost.Time("collect.activities", started);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            Interlocked.Increment(ref s.Errors);
            s.Error = "Activity collection interrupted: " + error.Message;
            s.Provisional = true;
            // Any unexpected failure forces a rescan and leaves the session provisional.
            s.NeedsRescan = true;
        }
    }

    /// <summary>
    /// Turns up to <paramref name="maximum"/> queued notifications into
    /// recorded activities, each with the entry as it was stored before and as
    /// it reads now.
    /// </summary>
    private void PublishActivities(Session s, int maximum)
    {
        var taken = new List<Notification>(Math.Min(maximum, 256));
        long dropped;
        lock (s.QueueGate)
        {
            // Keys in `ActivityOrder` and `ActivityPending` are added together, so each dequeued
            // key normally finds its notification.
            while (taken.Count < maximum && s.ActivityOrder.TryDequeue(out var key))
                if (s.ActivityPending.Remove(key, out var queued))
                    taken.Add(queued);
            dropped = s.DroppedActivityNotifications;
            s.DroppedActivityNotifications = 0;
        }
        // With nothing taken and nothing dropped, no batch is recorded.
        if (taken.Count == 0 && dropped == 0) return;
        var activities = new List<WorldActivity>(taken.Count + 1);
        // Within one batch, a later event for a renamed-to path takes its "before" entry from the
        // earlier rename, because the store may not have applied the rename yet.
        var renamed = new Dictionary<string, DiskEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var notification in taken)
        {
            s.Cancellation.Token.ThrowIfCancellationRequested();
            string path = notification.OriginalPath ?? notification.Path;
            string? oldPath = notification.OriginalOldPath;
            string before = oldPath ?? path;
            DiskEntry? previous = null, probed = null;
            bool resolved = false;
            if (!notification.Summary)
            {
                previous = renamed.GetValueOrDefault(before) ?? s.Store.Get(before);
                // Deletions are resolved without probing the disk.
                if (notification.Kind == WatcherChangeTypes.Deleted)
                    resolved = true;
                else if (Paths.Under(path, s.Store.Root) && !Excluded(path) && s.Scope.Observes(path, s.Store.Root) &&
                    (!s.Scope.Exploration || ExplorationObserves(s, path)))
                {
                    probed = Probe(s, path, out resolved);
                    // For a rename, the stored entry at the new path; otherwise the same entry as
                    // `previous`.
                    var stored = oldPath is null ? previous : s.Store.Get(path);
                    if (probed is not null)
                    {
                        var known = previous ?? stored;
                        // A probe reads no folder totals, so a directory takes its id and totals
                        // from the known entry, and is marked unscanned when there is none.
                        probed = probed with
                        {
                            Id = known?.Id ?? 0,
                            Files = probed.IsDirectory ? known?.Files ?? 0 : probed.Files,
                            TotalBytes = probed.IsDirectory ? known?.TotalBytes ?? 0 : probed.TotalBytes,
                            IsUnscanned = probed.IsDirectory && known is null
                        };
                    }
                }
                if (notification.Kind == WatcherChangeTypes.Renamed && previous is not null)
                    renamed[path] = probed ?? (previous with { Path = path, Parent = Paths.Parent(path), Name = Paths.Name(path) });
            }
            long id = previous?.Id ?? probed?.Id ?? 0;
            // An entity identity is formed only for positive ids.
            string? identity = id <= 0 ? null : EntityIdentity.Disk(s.Store.Root, s.Scope.ProcessPathsOnly, id).Value;
            var details = new FileActivityDetails(identity, notification.Count, notification.FirstDetected ?? notification.Observed, notification.Observed,
                path, oldPath, previous, probed, "watcher", notification.Summary || !s.Scope.Observes(path, s.Store.Root), resolved, s.Phase != "Live");
            var kind = notification.Kind switch
            {
                WatcherChangeTypes.Created => ActivityKind.Added,
                WatcherChangeTypes.Deleted => ActivityKind.Deleted,
                WatcherChangeTypes.Renamed => ActivityKind.Renamed,
                _ => ActivityKind.Modified
            };
            activities.Add(new WorldActivity(0, kind, notification.Path, notification.OldPath, details.FirstDetectedUtc, DateTime.UtcNow,
                notification.Summary ? "filesystem-summary" : "filesystem",
                notification.Summary ? "Activity below an unscanned branch; file metadata was not collected." : "",
                details, null));
        }
        // Dropped notifications become a single gap activity for the root.
        if (dropped > 0)
            activities.Add(new WorldActivity(0, ActivityKind.Gap, s.Store.Root, null, DateTime.UtcNow, DateTime.UtcNow, "filesystem",
                $"Activity queue omitted {dropped:N0} notifications. Metadata will reconcile; missing observations cannot be reconstructed.",
                null, null));
        s.Store.RecordBatch(activities);
    }

    private static DiskEntry ReadEntry(FileSystemInfo item, string root)
    {
        string path = Paths.Normalize(item.FullName);
        bool directory = (item.Attributes & FileAttributes.Directory) != 0;
        long size = directory ? 0 : ((FileInfo)item).Length;
        DateTime? modified = item.LastWriteTimeUtc;
        // Times in 1601 or earlier, the Windows file time epoch, are treated as unknown.
        if (modified.Value.Year <= 1601) modified = null;
        DateTime? created = item.CreationTimeUtc;
        if (created.Value.Year <= 1601) created = null;
        // The root gets an empty parent, which ends ancestor walks.
        return new DiskEntry(0, path, path.Equals(root, StringComparison.OrdinalIgnoreCase) ? "" : Paths.Parent(path), Paths.Name(path),
            directory, size, modified, directory ? 0 : 1, size, created, false);
    }

    private static DiskScanScope NormalizeExplorationScope(DiskScanScope scope, string root, DiskScanScope? previous = null) =>
        scope.Exploration
            ? new DiskScanScope(true, new[] { root }
                .Concat(previous?.RequiredDirectories ?? Array.Empty<string>())
                .Concat(scope.RequiredDirectories)
                .Where(path => Paths.Under(path, root))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(256), true)
            : scope;

    private void InitializeExploration(Session s, bool cached)
    {
        // Only exploration sessions track this state. A live open seeds just the root; a cached
        // open also loads stored children.
        if (!s.Scope.Exploration) return;
        if (s.Store.Get(s.Store.Root) is { } rootEntry) SetExplorationEntry(s, rootEntry);
        SetExplorationFolder(s, s.Store.Root, ExplorationLoadState.Unexplored, cached ? "Cached metadata; monitoring is paused." : null);
        if (!cached) return;
        // Shortest paths first, so parents become known before their children are checked.
        foreach (var directory in s.Scope.RequiredDirectories.OrderBy(path => path.Length))
        {
            if (!KnownExplorationDirectory(s, directory)) continue;
            foreach (var child in s.Store.Children(directory, 0, 256))
            {
                // Loading stops for a directory once the entry or child limit is reached.
                if (!CanAddExplorationEntry(s, child.Path, child.Parent)) break;
                SetExplorationEntry(s, child);
                if (child.IsDirectory)
                    SetExplorationFolder(s, child.Path, ExplorationLoadState.Unexplored, "Cached metadata; monitoring is paused.");
            }
        }
    }

    private static bool KnownExplorationDirectory(Session s, string path)
    {
        lock (s.ExplorationGate) return s.ExplorationEntries.GetValueOrDefault(path)?.IsDirectory ?? false;
    }

    private static bool ExplorationObserves(Session s, string path)
    {
        // The root is always observed; any other path is observed while its parent folder is
        // loading, loaded or partial.
        if (path.Equals(s.Store.Root, StringComparison.OrdinalIgnoreCase)) return true;
        lock (s.ExplorationGate)
            return s.ExplorationFolders.GetValueOrDefault(Paths.Parent(path))?.State is
                ExplorationLoadState.Loading or ExplorationLoadState.Loaded or ExplorationLoadState.Partial;
    }

    private static string ExplorationFrontier(Session s, string path)
    {
        lock (s.ExplorationGate)
        {
            // Climbs toward the root until it reaches a known entry; the result can fall outside
            // the root, which `Enqueue` then rejects.
            while (Paths.Under(path, s.Store.Root) && !s.ExplorationEntries.ContainsKey(path))
                path = Paths.Parent(path);
            return path;
        }
    }

    private static bool CanAddExplorationEntry(Session s, string path, string parent)
    {
        lock (s.ExplorationGate)
            return s.ExplorationEntries.ContainsKey(path) ||
                s.ExplorationEntries.Count < 8192 && s.ExplorationChildCounts.GetValueOrDefault(parent) < 256;
    }

    private static void SetExplorationEntry(Session s, DiskEntry entry)
    {
        lock (s.ExplorationGate)
        {
            var existing = s.ExplorationEntries.GetValueOrDefault(entry.Path);
            // An entry that changes between file and directory first loses its whole branch.
            if (existing is not null && existing.IsDirectory != entry.IsDirectory)
            {
                ForgetExplorationBranch(s, entry.Path);
                existing = null;
            }
            if (existing is not null)
            {
                // Unchanged entries leave the counters and the revision alone.
                if (existing == entry) return;
                if (!existing.IsDirectory)
                {
                    s.ExplorationFiles--;
                    s.ExplorationBytes -= existing.Bytes;
                }
            }
            else if (entry.Parent.Length != 0)
                s.ExplorationChildCounts[entry.Parent] = s.ExplorationChildCounts.GetValueOrDefault(entry.Parent) + 1;
            s.ExplorationEntries[entry.Path] = entry;
            if (!entry.IsDirectory)
            {
                s.ExplorationFiles++;
                s.ExplorationBytes += entry.Bytes;
            }
            Interlocked.Increment(ref s.ExplorationRevision);
        }
    }

    private static void SetExplorationFolder(Session s, string path, ExplorationLoadState state, string? detail = null)
    {
        lock (s.ExplorationGate)
        {
            var folder = new ExplorationFolder(path, state, detail);
            // An identical state is skipped, so the revision moves only on a real change.
            if (s.ExplorationFolders.GetValueOrDefault(path) == folder) return;
            s.ExplorationFolders[path] = folder;
            Interlocked.Increment(ref s.ExplorationRevision);
        }
    }

    private static void ForgetExplorationBranch(Session s, string path)
    {
        lock (s.ExplorationGate)
        {
            // Removes the path and everything under it, adjusting file totals and each parent's
            // child count, with the count never going below zero.
            foreach (var entry in s.ExplorationEntries.Values.Where(item => Paths.Under(item.Path, path)).ToArray())
            {
                s.ExplorationEntries.Remove(entry.Path);
                s.ExplorationFolders.Remove(entry.Path);
                s.ExplorationChildCounts.Remove(entry.Path);
                if (!entry.IsDirectory)
                {
                    s.ExplorationFiles--;
                    s.ExplorationBytes -= entry.Bytes;
                }
                if (s.ExplorationChildCounts.TryGetValue(entry.Parent, out var count))
                    s.ExplorationChildCounts[entry.Parent] = Math.Max(0, count - 1);
            }
            // The revision moves even when nothing was removed.
            Interlocked.Increment(ref s.ExplorationRevision);
        }
    }

    private static void InterruptExplorationCoverage(Session s, string detail)
    {
        if (!s.Scope.Exploration) return;
        lock (s.ExplorationGate)
            foreach (var folder in s.ExplorationFolders.Values.Where(item => item.State == ExplorationLoadState.Loading).ToArray())
                SetExplorationFolder(s, folder.Path, ExplorationLoadState.Partial, detail);
    }

    private static bool KnownExplorationEntry(Session s, string path)
    {
        lock (s.ExplorationGate) return s.ExplorationEntries.ContainsKey(path);
    }

    private static int ExplorationEntryCount(Session s)
    {
        lock (s.ExplorationGate) return s.ExplorationEntries.Count;
    }

    private void ApplyExplorationMetadata(Session s, Notification[] notifications, long generation)
    {
        // Without a scan generation, the current UTC ticks stand in.
        if (generation == 0) generation = DateTime.UtcNow.Ticks;
        foreach (var item in notifications)
        {
            s.Cancellation.Token.ThrowIfCancellationRequested();
            if (item.Summary) continue;
            bool inside = Paths.Under(item.Path, s.Store.Root) && !Excluded(item.Path) &&
                s.Scope.Observes(item.Path, s.Store.Root) && ExplorationObserves(s, item.Path);
            // Old paths are checked against known exploration entries rather than the scope.
            bool oldKnown = item.OldPath is not null && KnownExplorationEntry(s, item.OldPath);
            if (item.Kind == WatcherChangeTypes.Renamed && oldKnown)
            {
                if (!inside) s.Store.Remove(item.OldPath!, item.Observed, false, null);
                else s.Store.Rename(item.OldPath!, item.Path, generation, DateTime.UtcNow, item.Observed, false);
                // The old branch is forgotten; the new path is added again below if it is
                // observed.
                ForgetExplorationBranch(s, item.OldPath!);
            }
            if (!inside) continue;
            string parent = Paths.Parent(item.Path);
            // Only changes under a known directory, or to the root, are taken in.
            if (!item.Path.Equals(s.Store.Root, StringComparison.OrdinalIgnoreCase) && !KnownExplorationDirectory(s, parent)) continue;
            if (!CanAddExplorationEntry(s, item.Path, parent))
            {
                SetExplorationFolder(s, parent, ExplorationLoadState.Partial, "New entries exceeded the exploration entry or child limit.");
                continue;
            }
            var entry = Probe(s, item.Path, out bool resolved);
            // An item that could not be read is left as it is.
            if (!resolved) continue;
            // A root that is gone or no longer a directory marks the root unavailable instead of
            // removing it.
            if (entry?.IsDirectory != true && item.Path.Equals(s.Store.Root, StringComparison.OrdinalIgnoreCase))
                SetExplorationFolder(s, item.Path, ExplorationLoadState.Unavailable, "The root folder is no longer available.");
            else if (entry is null)
            {
                s.Store.Remove(item.Path, DateTime.UtcNow, false, item.Observed);
                ForgetExplorationBranch(s, item.Path);
            }
            else
            {
                // New when the path is unknown, or when it is a directory not yet known as one.
                bool discovered = !KnownExplorationEntry(s, item.Path) || entry.IsDirectory && !KnownExplorationDirectory(s, item.Path);
                s.Store.Upsert(entry, generation, DateTime.UtcNow, false, item.Observed);
                // The stored version, which carries the store's id, is what the exploration state
                // keeps.
                if (s.Store.Get(item.Path) is { } stored) SetExplorationEntry(s, stored);
                if (!entry.IsDirectory) continue;
                bool reparse;
                try { reparse = (File.GetAttributes(item.Path) & FileAttributes.ReparsePoint) != 0; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    SetExplorationFolder(s, item.Path, ExplorationLoadState.Unavailable, error.Message);
                    continue;
                }
                // A directory that has become a reparse point loses its known children and is
                // marked unavailable.
                if (reparse)
                {
                    string[] children;
                    lock (s.ExplorationGate)
                        children = s.ExplorationEntries.Values
                            .Where(child => child.Parent.Equals(item.Path, StringComparison.OrdinalIgnoreCase))
                            .Select(child => child.Path)
                            .ToArray();
                    foreach (var child in children) ForgetExplorationBranch(s, child);
                    SetExplorationFolder(s, item.Path, ExplorationLoadState.Unavailable, "Reparse-point traversal is excluded.");
                }
                else if (discovered)
                    SetExplorationFolder(s, item.Path, ExplorationLoadState.Unexplored);
                // A newly found directory inside the enumerated scope makes the worker reconsider
                // coverage.
                if (discovered && !reparse && s.Scope.Enumerates(item.Path, s.Store.Root))
                    s.ScopeChanged = true;
            }
        }
    }

    private DiskSnapshot ExplorationSnapshot(Session s)
    {
        long revision = s.Store.Revision + Interlocked.Read(ref s.ExplorationRevision);
        long explored = Interlocked.Read(ref s.ExplorationRevision);
        // The exploration view is reused whenever the exploration counter is unchanged, with its
        // revision, activities and status refreshed.
        if (s.ViewCache.TryGetValue("exploration", out var cached) && cached.Data == explored)
        {
            var unchanged = cached.Snapshot with
            {
                Revision = revision,
                Activities = cached.Snapshot.Revision == revision ? cached.Snapshot.Activities : s.Store.Activities(ActivityQueueLimit),
                Status = Status
            };
            s.ViewCache["exploration"] = (explored, unchanged, ++s.CacheClock, DateTime.UtcNow);
            return unchanged;
        }
        ExplorationFolder[] folders;
        Dictionary<string, DiskEntry> entries;
        lock (s.ExplorationGate)
        {
            // Read again under the lock, so the counter matches the copied state.
            explored = s.ExplorationRevision;
            folders = s.ExplorationFolders.Values.OrderBy(folder => folder.Path, StringComparer.OrdinalIgnoreCase).ToArray();
            // Each copy starts as one file with its own bytes, or as an empty folder, before the
            // totals are summed.
            entries = s.ExplorationEntries.ToDictionary(pair => pair.Key, pair => pair.Value with
            {
                Files = pair.Value.IsDirectory ? 0 : 1,
                TotalBytes = pair.Value.IsDirectory ? 0 : pair.Value.Bytes,
                IsUnscanned = pair.Value.IsDirectory && s.ExplorationFolders.GetValueOrDefault(pair.Key) is not { State: ExplorationLoadState.Loaded }
            }, StringComparer.OrdinalIgnoreCase);
        }
        // Deepest first, so each folder's totals already hold its children's.
        foreach (var path in entries.Keys.OrderByDescending(path => path.Length))
        {
            var entry = entries[path];
            if (entries.TryGetValue(entry.Parent, out var parent))
                entries[entry.Parent] = parent with { Files = parent.Files + entry.Files, TotalBytes = parent.TotalBytes + entry.TotalBytes };
        }
        var snapshot = new DiskSnapshot(s.Store.Revision + explored, s.Store.Root, s.Store.Root,
            entries.Values.OrderBy(entry => entry.Path, StringComparer.OrdinalIgnoreCase).ToArray(),
            s.Store.Activities(ActivityQueueLimit), Status, folders);
        s.ViewCache["exploration"] = (explored, snapshot, ++s.CacheClock, DateTime.UtcNow);
        return snapshot;
    }

    public RecipeScanIdentity? RecipeIdentity
    {
        get
        {
            lock (stateGate)
                return current is { } s ? new RecipeScanIdentity(s.Store.Root, s.RecipeGeneration) : null;
        }
    }

    internal ScanRead? RecipeRead()
    {
        lock (stateGate)
        {
            if (current is not { } s) return null;
            // The session counts as live in any phase not starting with "Cached".
            bool live = !s.Phase.StartsWith("Cached", StringComparison.Ordinal);
            return new ScanRead(s.Store.CacheFile, s.Store.Root, live, DateTime.UtcNow, s.Scope.ProcessPathsOnly, s.RecipeGeneration,
                s.Store.DataRevision, s.Scope, s.Phase, s.Provisional || s.ScanIncomplete || s.Scope.ProcessPathsOnly);
        }
    }

    /// <summary>
    /// `Summary` marks a change reported at an observed ancestor. `FirstDetected` and `Count`
    /// accumulate merged repeats, and the original paths survive the summary rewrite.
    /// </summary>
    private sealed record Notification(
        WatcherChangeTypes Kind, string Path, string? OldPath, DateTime Observed,
        bool Summary = false, DateTime? FirstDetected = null, int Count = 1,
        string? OriginalPath = null, string? OriginalOldPath = null);

    private sealed record SavedScan(long Errors, bool Incomplete, string? Error, double Seconds = 0);

    /// <summary>
    /// Holds all state for one open root; it is disposed when replaced by a newer open or when the
    /// source is disposed.
    /// </summary>
    private sealed class Session : IDisposable
    {
        public readonly long RecipeGeneration = Interlocked.Increment(ref recipeGeneration);
        public readonly DiskStore Store;
        public readonly long Generation;
        public readonly int TestBatchDelayMilliseconds;
        public readonly CancellationTokenSource Cancellation = new();
        public readonly object QueueGate = new();
        /// <summary>
        /// Coalesced metadata notifications, keyed as in `Enqueue` and guarded by `QueueGate`.
        /// </summary>
        public readonly Dictionary<string, Notification> Pending = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Activity notifications with their arrival order, both guarded by `QueueGate`.
        /// </summary>
        public readonly Dictionary<string, Notification> ActivityPending = new(StringComparer.OrdinalIgnoreCase);
        public readonly Queue<string> ActivityOrder = new();
        public readonly object ActivityGate = new();
        public long DroppedActivityNotifications;
        public long RootFiles;
        public long RootBytes;
        public FileSystemWatcher? Watcher;
        public IVolumeFeed? VolumeFeed;
        public string? Cursor;
        public string? AppliedCursor;
        public string? SavedCursor;
        public DateTime NextPollUtc;
        public DateTime CursorSavedUtc;
        public DateTime? FeedFailingSinceUtc;
        public DateTime? FeedDeclinedUtc;
        public Task Worker = Task.CompletedTask;
        public Task ActivityWorker = Task.CompletedTask;
        public volatile bool NeedsRescan;
        public volatile bool ScopeChanged;
        public volatile string Phase = "Opening";
        public long Errors;
        public long Overflows;
        public string? Error;
        public double ScanSeconds;
        public bool Provisional = true;
        public bool ScanIncomplete;
        /// <summary>
        /// Views keyed by focus and size, each with its data revision, snapshot, use sequence and
        /// build time; the exploration view uses the fixed key "exploration".
        /// </summary>
        public readonly Dictionary<string, (long Data, DiskSnapshot Snapshot, long Sequence, DateTime Built)> ViewCache = new(StringComparer.Ordinal);
        public TimeSpan ViewCost;
        public long CacheClock;
        public DateTime NextWatcherRetryUtc;
        public volatile bool InjectWorkerFailure;
        public DiskScanScope Scope;
        public readonly object ExplorationGate = new();
        public readonly Dictionary<string, DiskEntry> ExplorationEntries = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, ExplorationFolder> ExplorationFolders = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> ExplorationChildCounts = new(StringComparer.OrdinalIgnoreCase);
        public long ExplorationRevision;
        public long ExplorationFiles;
        public long ExplorationBytes;
        public int ExplorationRefresh;

        public Session(DiskStore store, long generation, int testBatchDelay, DiskScanScope scope)
        {
            Store = store;
            Generation = generation;
            // The test delay is limited to between 0 and 30 seconds.
            TestBatchDelayMilliseconds = Math.Clamp(testBatchDelay, 0, 30000);
            Scope = scope;
        }

        public void Dispose()
        {
            // The watcher goes first so no event arrives after cancellation is disposed, and the
            // store is disposed last.
            DropWatcher(this);
            Cancellation.Dispose();
            Store.Dispose();
        }
    }
}
