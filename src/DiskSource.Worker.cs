using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

public sealed partial class DiskSource
{
    /// <summary>
    /// The session's worker: fills the store once, from the feed's saved place, a listing or a
    /// walk, then follows the changes the watcher or the feed reports until the session stops.
    /// A lost stretch of changes or a new scope reads the root again; an exploration scope loads
    /// only the folders asked for.
    /// </summary>
    private async Task RunAsync(Session s)
    {
        var token = s.Cancellation.Token;
        try
        {
            await Task.Yield();
            ReturnToFeed(s);
            if (s.Scope.Exploration) await ExploreAsync(s);
            else
            {
                if (!await CatchUpAsync(s)) await ScanAsync(s);
                Settle(s);
            }
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (s.InjectWorkerFailure) throw new InvalidOperationException("The collector failed (injected).");
                var now = DateTime.UtcNow;
                // A watcher that could not start is tried again at its retry time.
                if (!Monitored(s) && now >= s.NextWatcherRetryUtc)
                {
                    StartWatcher(s);
                    if (Monitored(s) && s.Phase == "Monitoring unavailable") s.Phase = "Live";
                }
                if (s.VolumeFeed is not null)
                {
                    if (now >= s.NextPollUtc) Poll(s);
                    // A feed that stopped answering has handed monitoring back to the watcher; the
                    // feed is not asked again before FeedRetry.
                    if (s.VolumeFeed is null) s.NextPollUtc = now + FeedRetry;
                }
                else if (now >= s.NextPollUtc && !s.Scope.Exploration && ReturnToFeed(s))
                {
                    // Back on the shared feed: the root is listed by it so the feed's place is known.
                    s.NeedsRescan = true;
                }
                Apply(s, Drain(s));
                Applied(s);
                if (s.Scope.Exploration)
                {
                    if (s.NeedsRescan)
                    {
                        // Changes were lost: what was loaded is read again.
                        s.NeedsRescan = false;
                        InterruptExplorationCoverage(s, "Changes were missed; reloading.");
                        Interlocked.Exchange(ref s.ExplorationRefresh, 1);
                    }
                    if (s.ScopeChanged || Volatile.Read(ref s.ExplorationRefresh) != 0)
                    {
                        s.ScopeChanged = false;
                        await ExploreAsync(s);
                    }
                }
                else if (s.NeedsRescan || s.ScopeChanged)
                {
                    // A rescan after lost changes leaves a gap in the history: what happened in
                    // between is reconciled, not observed. A new scope loses nothing.
                    if (s.NeedsRescan)
                        s.Store.Record(new WorldActivity(0, ActivityKind.Gap, s.Store.Root, null, now, now, "filesystem",
                            "Resynchronizing: " + (s.Error ?? "a rescan was requested.")));
                    s.NeedsRescan = false;
                    s.ScopeChanged = false;
                    await ScanAsync(s);
                    Settle(s);
                }
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            InterruptExplorationCoverage(s, "Exploration stopped.");
            s.Provisional = true;
            s.Phase = "Cancelled";
        }
        catch (Exception error)
        {
            // A failed worker stops monitoring and says why; Rescan opens the root again.
            DropWatcher(s);
            InterruptExplorationCoverage(s, "Exploration stopped: " + error.Message);
            Interlocked.Increment(ref s.Errors);
            s.Error = "Collection failed: " + error.Message;
            s.Provisional = true;
            s.Phase = "Error";
        }
    }

    /// <summary>
    /// The view of the open root once its first fill has completed; null while nothing is open or
    /// the first scan, listing or exploration is still under way.
    /// </summary>
    public DiskSnapshot? CompletedSnapshot =>
        Volatile.Read(in current) is { } s && (s.ScanSeconds > 0 || s.Scope.Exploration) && s.Phase is "Live" or "Monitoring unavailable"
            ? Snapshot() : null;

    /// <summary>
    /// Moves a session that is not on the shared feed back onto it when the feed serves the root
    /// again. The next poll time doubles as the time the feed is asked again.
    /// </summary>
    private bool ReturnToFeed(Session s)
    {
        if (s.VolumeFeed is not null) return false;
        s.NextPollUtc = DateTime.UtcNow + FeedRetry;
        if (!FeedReturned(s, s.Scope)) return false;
        DropWatcher(s);
        s.VolumeFeed = Feed;
        s.FeedDeclinedUtc = null;
        s.FeedFailingSinceUtc = null;
        s.NextPollUtc = DateTime.UtcNow;
        s.Cursor = s.AppliedCursor = s.SavedCursor = s.Store.GetMeta(JournalKey);
        return true;
    }

    /// <summary>The state a finished fill leaves: live, or unmonitored when no watcher runs.</summary>
    private static void Settle(Session s)
    {
        s.Provisional = s.ScanIncomplete || s.NeedsRescan || s.Scope.ProcessPathsOnly;
        s.Phase = Monitored(s) ? "Live" : "Monitoring unavailable";
    }

    /// <summary>
    /// Reads the whole root into the store once: through the feed's listing when the session is on
    /// the feed, otherwise by walking it. The snapshot then drops what was not seen again, and a
    /// full scope records that it finished, and whether every folder could be read.
    /// </summary>
    private async Task ScanCoreAsync(Session s)
    {
        var token = s.Cancellation.Token;
        s.Phase = s.ScanSeconds == 0 ? "Scanning" : "Resynchronizing";
        s.Provisional = true;
        s.ScanIncomplete = false;
        s.Error = null;
        var clock = Stopwatch.StartNew();
        // Generations are clock ticks, so what the watcher stores during the scan is newer than it.
        long scanGeneration = DateTime.UtcNow.Ticks;
        s.Store.SetMeta(FinishedKey, null);
        bool listed = false;
        if (s.VolumeFeed is not null)
        {
            listed = await FeedOpeningAsync(s, VolumeSerial(s.Store.Root), scanGeneration).ConfigureAwait(false);
            if (!listed)
            {
                token.ThrowIfCancellationRequested();
                // The feed would not list the root: the session walks it and watches it itself.
                s.VolumeFeed = null;
                s.Cursor = s.AppliedCursor = null;
                s.FeedDeclinedUtc = DateTime.UtcNow;
                s.NextPollUtc = DateTime.UtcNow + FeedRetry;
                StartWatcher(s);
            }
        }
        if (!listed) await WalkAsync(s, scanGeneration).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        s.Store.FinishSnapshot(scanGeneration, token);
        if (!s.Scope.ProcessPathsOnly)
            s.Store.SetMeta(FinishedKey, JsonSerializer.Serialize(new { unreadable = s.ScanIncomplete }));
        s.ScanSeconds = Math.Max(clock.Elapsed.TotalSeconds, 0.001);
    }

    /// <summary>
    /// Walks the root folder by folder, storing what each holds in batches. A folder the scope does
    /// not read, or one that cannot be read, keeps what is stored under it; a reparse point is
    /// stored but not followed.
    /// </summary>
    private async Task WalkAsync(Session s, long scanGeneration)
    {
        var token = s.Cancellation.Token;
        string root = s.Store.Root;
        var batch = new List<DiskEntry>();
        var identities = new List<string?>();
        int flushes = 0;
        uint serial = 0;
        // The Windows listing gives each item's file reference; without it System.IO lists.
        bool native = true;
        try { serial = FolderReader.VolumeSerial(root); }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { native = false; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        string? Identity(long fileId) => serial != 0 && fileId != 0 ? FolderReader.Identity(serial, fileId) : null;
        async Task Add(DiskEntry entry, string? identity)
        {
            batch.Add(entry);
            identities.Add(identity);
            if (batch.Count >= (flushes == 0 ? FirstBatchSize : BatchSize))
            {
                Flush(s, batch, identities, scanGeneration);
                flushes++;
                await Task.Yield();
            }
        }
        await Add(ReadEntry(new DirectoryInfo(root), root), null);
        var frontier = new Stack<string>();
        frontier.Push(root);
        while (frontier.TryPop(out var folder))
        {
            token.ThrowIfCancellationRequested();
            if (!s.Scope.Enumerates(folder, root))
            {
                s.Store.PreserveSubtree(folder, scanGeneration);
                continue;
            }
            var children = new List<(DiskEntry Entry, string? Identity, bool Reparse)>();
            try
            {
                if (native)
                {
                    try
                    {
                        foreach (var item in FolderReader.Read(folder))
                            children.Add((EntryOf(Path.Join(folder, item.Name), folder, item), Identity(item.FileId), item.IsDirectory && item.IsReparsePoint));
                    }
                    catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { native = false; }
                }
                if (!native)
                    foreach (var info in new DirectoryInfo(folder).EnumerateFileSystemInfos())
                    {
                        try { children.Add((ReadEntry(info, root), null, (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == (FileAttributes.Directory | FileAttributes.ReparsePoint))); }
                        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { } // gone while listed
                    }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                Error(s, folder, error);
                s.Store.PreserveSubtree(folder, scanGeneration);
                continue;
            }
            foreach (var (entry, identity, reparse) in children)
            {
                if (Excluded(entry.Path)) continue;
                await Add(entry, identity);
                if (!entry.IsDirectory) continue;
                if (reparse)
                {
                    Interlocked.Increment(ref s.Errors);
                    s.Error = "Reparse-point traversal excluded: " + entry.Path;
                }
                else frontier.Push(entry.Path);
            }
        }
        Flush(s, batch, identities, scanGeneration);
    }

    /// <summary>The volume serial of the root, or 0 when it cannot be read here.</summary>
    private static uint VolumeSerial(string root)
    {
        try { return FolderReader.VolumeSerial(root); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException) { return 0; }
    }

    /// <summary>
    /// Loads the folders an exploration scope asks for, shortest path first, one level each: what
    /// is directly in a folder is stored and shown, and each folder in it waits unexplored until
    /// it is asked for too. A refresh loads the loaded folders again.
    /// </summary>
    private async Task ExploreAsync(Session s)
    {
        var token = s.Cancellation.Token;
        bool refresh = Interlocked.Exchange(ref s.ExplorationRefresh, 0) != 0;
        s.Phase = "Exploring";
        s.Provisional = true;
        string root = s.Store.Root;
        if (!KnownExplorationEntry(s, root) || refresh)
        {
            s.Store.Upsert(ReadEntry(new DirectoryInfo(root), root), DateTime.UtcNow.Ticks, DateTime.UtcNow, false);
            if (s.Store.Get(root) is { } rootEntry) SetExplorationEntry(s, rootEntry);
        }
        foreach (var folder in s.Scope.RequiredDirectories.OrderBy(path => path.Length))
        {
            token.ThrowIfCancellationRequested();
            // A folder is loaded once the folder it is in has shown it.
            if (!folder.Equals(root, StringComparison.OrdinalIgnoreCase) && !KnownExplorationDirectory(s, folder)) continue;
            ExplorationFolder? state;
            lock (s.ExplorationGate) state = s.ExplorationFolders.GetValueOrDefault(folder);
            if (!refresh && state?.State is ExplorationLoadState.Loaded or ExplorationLoadState.Partial or ExplorationLoadState.Unavailable) continue;
            LoadExplorationFolder(s, folder);
            await Task.Yield();
        }
        s.Phase = Monitored(s) ? "Live" : "Monitoring unavailable";
    }

    private void LoadExplorationFolder(Session s, string folder)
    {
        string root = s.Store.Root;
        SetExplorationFolder(s, folder, ExplorationLoadState.Loading);
        List<FileSystemInfo> items;
        try
        {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 && !folder.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                SetExplorationFolder(s, folder, ExplorationLoadState.Unavailable, "Reparse-point traversal is excluded.");
                return;
            }
            items = new DirectoryInfo(folder).EnumerateFileSystemInfos().ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            SetExplorationFolder(s, folder, ExplorationLoadState.Unavailable, error.Message);
            return;
        }
        long generation = DateTime.UtcNow.Ticks;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool partial = false;
        foreach (var info in items)
        {
            s.Cancellation.Token.ThrowIfCancellationRequested();
            string path = Paths.Normalize(info.FullName);
            if (Excluded(path)) continue;
            // What does not fit the exploration's entry or per-folder limits is left out, and the
            // folder says it is partial.
            if (!CanAddExplorationEntry(s, path, folder)) { partial = true; continue; }
            DiskEntry entry;
            try { entry = ReadEntry(info, root); }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { continue; } // gone while listed
            seen.Add(path);
            s.Store.Upsert(entry, generation, DateTime.UtcNow, false);
            if (s.Store.Get(path) is { } stored) SetExplorationEntry(s, stored);
            if (!entry.IsDirectory) continue;
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                SetExplorationFolder(s, path, ExplorationLoadState.Unavailable, "Reparse-point traversal is excluded.");
            else
            {
                bool known;
                lock (s.ExplorationGate) known = s.ExplorationFolders.ContainsKey(path);
                if (!known) SetExplorationFolder(s, path, ExplorationLoadState.Unexplored);
            }
        }
        if (!partial)
        {
            // What the folder no longer holds leaves the view and the store.
            string[] gone;
            lock (s.ExplorationGate)
                gone = s.ExplorationEntries.Values.Where(e => e.Parent.Equals(folder, StringComparison.OrdinalIgnoreCase) && !seen.Contains(e.Path)).Select(e => e.Path).ToArray();
            foreach (var path in gone)
            {
                s.Store.Remove(path, DateTime.UtcNow, false);
                ForgetExplorationBranch(s, path);
            }
        }
        SetExplorationFolder(s, folder, partial ? ExplorationLoadState.Partial : ExplorationLoadState.Loaded,
            !partial ? null : ExplorationEntryCount(s) >= 8192 ? "The exploration holds its limit of 8,192 entries; the rest of this folder is not shown."
                : "The folder holds more than 256 entries; the rest are not shown.");
    }
}
