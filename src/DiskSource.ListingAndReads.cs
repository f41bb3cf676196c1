/*
 * Fills a session's store from one streamed listing of the volume feed, applies change
 * notifications to the store, builds cached tree views, and exposes the public read and lifecycle
 * calls. When the store starts nearly empty, the listing runs in a staged mode: folders are
 * collected first and ranked by path, files are staged, and the totals are rolled up once the
 * summary frame arrives. Otherwise every listed item goes through ordinary batched imports. Reads
 * and control calls take `stateGate` and work on whichever `Session` is current; calls that use
 * the store after releasing the lock return empty results if the store is disposed meanwhile.
 */
using System.IO;

namespace BrariVo;

public sealed partial class DiskSource
{
    /// <summary>
    /// Seven shared accumulators of Stopwatch ticks, one per step index passed to `Step` in
    /// `FeedOpeningAsync`, added with Interlocked so concurrent listings can update them safely.
    /// </summary>
    internal static readonly long[] FeedTicks = new long[7];
    /// <summary>
    /// Reads the root through the volume feed's listing in one pass. Returns
    /// whether the listing completed with a usable cursor.
    /// </summary>
    private async Task<bool> FeedOpeningAsync(Session s, uint serial, long scanGeneration)
    {
        var token = s.Cancellation.Token;
        // `batch` and `identities` are parallel lists: the identity at index i belongs to the
        // entry at index i, and `Flush` imports and clears both together.
        var batch = new List<DiskEntry>();
        var identities = new List<string?>();
        int flushes = 0;
        bool bulk = false;
        // Time since the last drain; the frame loop forces a drain once this passes 10 seconds, so
        // readers see progress during long runs of unsaved items.
        var publish = System.Diagnostics.Stopwatch.StartNew();
        // Imports what is pending, counts the flush, restarts the publish timer, then yields so
        // other work can run between large imports.
        async Task Drain()
        {
            Flush(s, batch, identities, scanGeneration);
            flushes++;
            publish.Restart();
            await Task.Yield();
        }
        // The first flush happens at 2000 entries so early rows appear quickly; after that the
        // size is BulkBatchSize while `bulk` is set, and 10000 otherwise.
        int Threshold() => flushes == 0 ? 2000 : bulk ? BulkBatchSize : 10000;
        // An identity is formed only when both the volume serial and the file id are nonzero;
        // otherwise the entry carries null.
        string? Identity(long fileId) => serial != 0 && fileId != 0 ? FolderReader.Identity(serial, fileId) : null;

        Stream? opened;
        // An IOException while opening the listing, or a null stream, returns false before bulk
        // mode begins and before the store is touched.
        try { opened = await s.VolumeFeed!.ListAsync(s.Store.Root, token); }
        catch (IOException) { return false; }
        if (opened is null)
            return false;
        using var stream = opened;
        // A store holding at most one entry (only the root, or nothing) is filled in staged mode;
        // any larger store is updated entry by entry through `batch`.
        bool fresh = s.Store.Count <= 1;
        // Paired with `EndBulk` in the finally block, which runs on every exit from the try,
        // including the early `return false` paths.
        s.Store.BeginBulk();
        bulk = true;
        try
        {
            // Linked to the session token so session cancellation still reaches the reads, while
            // the per-frame deadline set below can cancel only this listing.
            using var listCancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Per-folder lists indexed by the folder's position in the listing, which is the index
            // that frames use in `Parent` and `file.Folder`; every folder adds one slot to each
            // list so the lists stay aligned. `folders[i]` is null when the folder is excluded or
            // lies under an excluded folder.
            var folders = new List<string?>();
            var parents = new List<int>();
            var depths = new List<int>();
            // A folder at depth 3 or less maps to itself; a deeper folder maps to its ancestor at
            // depth 3. For example, a depth-5 folder maps to its depth-3 ancestor, so walking
            // `parents` from there touches at most four folders.
            var topAncestors = new List<int>();
            // Folder metadata is kept only in staged mode, until `SettleTally` turns it into
            // folder entries and releases it.
            var folderAttributes = new List<FileAttributes>();
            var folderCreated = new List<long>();
            var folderModified = new List<long>();
            var folderFiles = new List<ulong>();
            // `files` and `bytes` count unlinked files directly in each folder until the summary
            // rolls them up; `direct` counts every staged file per folder and sizes the insert
            // ranges.
            var files = new List<long>();
            var bytes = new List<long>();
            var direct = new List<int>();
            // Keyed by the file id of files flagged as linked. The map keeps the occurrence whose
            // full path sorts first under ComparePaths, so each linked file counts once at the
            // summary.
            var links = new Dictionary<ulong, (int Folder, string Name, long Size)>();
            var staged = new List<DiskStore.StagedFile>(BulkBatchSize);
            // Both stay null until `SettleTally` runs. `byRank` lists kept folder indices in
            // PathOrder, and `rank` maps each folder index to its position, or -1 when the folder
            // is excluded. A non-null `rank` also means no more folders may arrive.
            int[]? rank = null;
            int[]? byRank = null;
            // Interim totals for shallow folders only. `Push` sends them for the folders in
            // `dirty`, at most once per second.
            var running = new Dictionary<int, (long Files, long Bytes)>();
            var dirty = new HashSet<int>();
            var pushed = System.Diagnostics.Stopwatch.StartNew();
            var lap = System.Diagnostics.Stopwatch.StartNew();
            // Charges the time since the previous `Step` call to the given slot and restarts the
            // lap. For example, `Step(3)` right after `StageFiles` charges that call to slot 3.
            void Step(int step) { Interlocked.Add(ref FeedTicks[step], lap.ElapsedTicks); lap.Restart(); }
            void Push(ref bool fresh)
            {
                // Sends nothing outside staged mode, before ranking, when nothing has changed, or
                // within a second of the last push.
                if (!fresh || rank is null || dirty.Count == 0 || pushed.ElapsedMilliseconds < 1000) return;
                // Every index in `dirty` was added together with a `running` entry, so the lookups
                // here always find a value; excluded folders are filtered out.
                s.Store.SetTotals(dirty.Where(i => folders[i] is not null)
                    .Select(i => (folders[i]!, running[i].Files, running[i].Bytes)).ToList());
                dirty.Clear();
                pushed.Restart();
            }
            // Runs once, on the first file in staged mode or at the summary if no files came. It
            // freezes the folder list, ranks it, stages the folders in the store, and emits an
            // entry for each kept folder through the batch path.
            async Task SettleTally()
            {
                Step(2);
                byRank = Enumerable.Range(0, folders.Count).Where(i => folders[i] is not null)
                    .OrderBy(i => folders[i], DiskStore.PathOrder).ToArray();
                rank = new int[folders.Count];
                // A -1 rank marks an excluded folder. Files in those folders are skipped before
                // their rank would be read.
                Array.Fill(rank, -1);
                for (int i = 0; i < byRank.Length; i++) rank[byRank[i]] = i;
                s.Store.StageFolders(byRank.Select(i => (i, folders[i]!)));
                foreach (var i in byRank)
                {
                    var path = folders[i]!;
                    // The root has no parent index, so its entry is read from disk rather than
                    // from listing metadata.
                    if (parents[i] < 0) { batch.Add(ReadEntry(new DirectoryInfo(path), s.Store.Root)); identities.Add(null); }
                    else
                    {
                        // The parent is non-null here, because a folder under an excluded folder
                        // is itself null and never appears in `byRank`. The listed file id is also
                        // used as the folder's identity.
                        batch.Add(EntryOf(path, folders[parents[i]]!, new FolderItem(Paths.Name(path), folderAttributes[i], 0, 0, folderCreated[i], folderModified[i], (long)folderFiles[i])));
                        identities.Add(Identity((long)folderFiles[i]));
                    }
                    if (batch.Count >= BulkBatchSize) await Drain();
                }
                await Drain();
                // The per-folder metadata is no longer needed once the entries are written, so it
                // is cleared and trimmed to release memory on large volumes.
                folderAttributes.Clear(); folderCreated.Clear(); folderModified.Clear(); folderFiles.Clear();
                folderAttributes.TrimExcess(); folderCreated.TrimExcess(); folderModified.TrimExcess(); folderFiles.TrimExcess();
                Step(1);
            }
            // Reads frames until one carries a summary; every path out either returns or throws.
            while (true)
            {
                // The two-minute deadline restarts before each read, so it limits the silence
                // between frames rather than the whole listing.
                listCancel.CancelAfter(TimeSpan.FromMinutes(2));
                var frame = await ListWire.ReadAsync(stream, listCancel.Token);
                // A stream that ends before any summary frame counts as a failed listing.
                if (frame is null)
                    return false;
                Step(0);
                foreach (var folder in frame.Folders)
                {
                    // Each parent must be a folder listed earlier, only the first folder may have
                    // no parent, and no folder may follow the first file in staged mode. A
                    // violation throws, and the catch below turns it into false.
                    if (folder.Parent >= folders.Count || folder.Parent < 0 && folders.Count > 0 || rank is not null)
                        throw new InvalidDataException("A folder came before the folder it is in, or after a file.");
                    var depth = folder.Parent < 0 ? 0 : depths[folder.Parent] + 1;
                    parents.Add(folder.Parent); depths.Add(depth);
                    topAncestors.Add(depth <= ShallowDepth ? folders.Count : topAncestors[folder.Parent]);
                    // Zero slots are appended even for excluded folders, so the indices in later
                    // frames still line up.
                    files.Add(0); bytes.Add(0); direct.Add(0);
                    if (fresh) { folderAttributes.Add(folder.Attributes); folderCreated.Add(folder.Created); folderModified.Add(folder.Modified); folderFiles.Add(folder.File); }
                    var ancestor = folder.Parent < 0 ? null : folders[folder.Parent];
                    // A null parent path propagates exclusion to the whole subtree. The root
                    // itself is never tested against `Excluded`.
                    var full = folder.Parent < 0 ? s.Store.Root : ancestor is null ? null : Path.Join(ancestor, folder.Name);
                    if (full is null || (folder.Parent >= 0 && Excluded(full)))
                    { folders.Add(null); continue; } // excluded, or under an excluded folder
                    folders.Add(full);
                    var item = new FolderItem(folder.Name, folder.Attributes, 0, 0, folder.Created, folder.Modified, (long)folder.File);
                    if (!fresh)
                    {
                        // Only the root reaches this branch with a null ancestor, because excluded
                        // folders have already continued.
                        if (ancestor is null)
                        { batch.Add(ReadEntry(new DirectoryInfo(full), s.Store.Root)); identities.Add(null); }
                        else
                        { batch.Add(EntryOf(full, ancestor, item)); identities.Add(Identity(item.FileId)); }
                    }
                    // A folder that could not be listed is reported. A non-root reparse point only
                    // counts an error, leaving the scan's complete and provisional flags alone;
                    // any other case is reported as access denied and the store is asked to
                    // preserve that subtree for this scan generation.
                    if (!folder.Listable)
                    {
                        if (ancestor is not null && item.IsReparsePoint)
                        { Interlocked.Increment(ref s.Errors); s.Error = "Reparse-point traversal excluded: " + full; }
                        else { Error(s, full, new UnauthorizedAccessException("Access is denied: " + full)); s.Store.PreserveSubtree(full, scanGeneration); }
                    }
                    if (batch.Count >= Threshold()) await Drain();
                }
                Step(1);
                foreach (var file in frame.Files)
                {
                    if (file.Folder < 0 || file.Folder >= folders.Count)
                        throw new InvalidDataException("A file came before its folder.");
                    var folderPath = folders[file.Folder];
                    // Files in excluded folders are dropped without a trace.
                    if (folderPath is null) continue;
                    if (fresh)
                    {
                        // The first file in staged mode settles the folder tally; from then on,
                        // folders in later frames are rejected.
                        if (rank is null) await SettleTally();
                        // Times go through FolderReader.Time and may be null; each staged file
                        // carries both its folder index and that folder's path rank.
                        staged.Add(new DiskStore.StagedFile(file.Folder, rank![file.Folder], file.Name, file.Size, FolderReader.Time(file.Modified)?.Ticks, FolderReader.Time(file.Created)?.Ticks, Identity((long)file.File)));
                        direct[file.Folder]++;
                        // Unlinked files count toward their folder at once; linked files wait for
                        // the summary so that each file id is counted in only one place.
                        if (!file.Linked)
                        {
                            files[file.Folder]++;
                            bytes[file.Folder] += file.Size;
                        }
                        else if (!links.TryGetValue(file.File, out var first) ||
                            DiskStore.ComparePaths(Path.Join(folderPath, file.Name), Path.Join(folders[first.Folder], first.Name)) < 0)
                            links[file.File] = (file.Folder, file.Name, file.Size);
                        // Count the file toward its shallow ancestors' running totals.
                        int ancestor = topAncestors[file.Folder];
                        // Every staged file, linked or not, is added here, so these interim totals
                        // can count a hard-linked file more than once. The summary later sends
                        // totals for every kept folder.
                        while (ancestor >= 0) { running.TryGetValue(ancestor, out var held); running[ancestor] = (held.Files + 1, held.Bytes + file.Size); dirty.Add(ancestor); ancestor = parents[ancestor]; }
                        // Every BulkBatchSize files, the staged rows go to the store, interim
                        // totals are pushed, and the loop yields.
                        if (staged.Count >= BulkBatchSize) { Step(2); s.Store.StageFiles(staged); staged.Clear(); Step(3); Push(ref fresh); Step(4); await Task.Yield(); }
                        // In staged mode, files never enter `batch`.
                        continue;
                    }
                    var full = Path.Join(folderPath, file.Name);
                    if (Excluded(full)) continue;
                    batch.Add(EntryOf(full, folderPath, new FolderItem(file.Name, file.Attributes, file.Size, file.Allocated, file.Created, file.Modified, (long)file.File)));
                    identities.Add(Identity((long)file.File));
                    if (batch.Count >= Threshold()) await Drain();
                }
                Step(2);
                // After 10 seconds without a drain, pending entries are flushed and interim totals
                // pushed, even in the middle of a frame run.
                if (publish.ElapsedMilliseconds >= 10000)
                {
                    await Drain();
                    Push(ref fresh);
                    Step(4);
                }
                // A frame with no summary means more frames follow.
                if (frame.Summary is not { } summary) { frame = null; continue; } // more frames follow
                // The summary cursor becomes `s.Cursor` for later change polling, so a summary
                // error or a cursor that does not parse fails the whole listing.
                if (summary.Error is not null || !JournalChanges.TryParse(summary.Cursor, out _, out _))
                    return false;
                if (fresh)
                {
                    if (rank is null) await SettleTally();
                    s.Store.StageFiles(staged); staged.Clear(); Step(3);
                    // Each linked file id is counted once, toward the folder holding its
                    // first-sorting path.
                    foreach (var (_, over) in links) { files[over.Folder]++; bytes[over.Folder] += over.Size; }
                    // Parents always have lower indices than their children, so a descending pass
                    // finishes each child before its parent absorbs it. For example, with root 0,
                    // A 1 under 0, and B 2 under 1: i=2 adds B into A, then i=1 adds A, now
                    // including B, into the root. Index 0 is skipped.
                    for (int i = folders.Count - 1; i > 0; i--)
                        if (parents[i] >= 0) { files[parents[i]] += files[i]; bytes[parents[i]] += bytes[i]; }
                    // Final totals go out in path order, in chunks of BulkBatchSize, with a yield
                    // between chunks.
                    var totals = new List<(string, long, long)>(BulkBatchSize);
                    foreach (var i in byRank!)
                    {
                        totals.Add((folders[i]!, files[i], bytes[i]));
                        if (totals.Count >= BulkBatchSize) { s.Store.SetTotals(totals); totals.Clear(); await Task.Yield(); }
                    }
                    s.Store.SetTotals(totals); Step(5);
                    // Cut points split `byRank` into ranges of about BulkBatchSize direct files
                    // each. With direct counts 150000, 60000 and 10, the running sum reaches
                    // 210000 at the second folder, so the cuts are [0, 2, 3]. A single oversized
                    // folder gets a range of its own.
                    var cuts = new List<int> { 0 };
                    long length = 0;
                    for (int at = 0; at < byRank.Length; at++)
                        if ((length += direct[byRank[at]]) >= BulkBatchSize) { cuts.Add(at + 1); length = 0; }
                    if (cuts[^1] != byRank.Length) cuts.Add(byRank.Length);
                    s.Store.InsertStaged(cuts, scanGeneration, token);
                    Step(6);
                }
                else
                {
                    await Drain();
                }
                // The cursor is stored only after a completed listing, so a failed listing leaves
                // it unset.
                s.Cursor = summary.Cursor;
                return true;
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // An OperationCanceledException while the session token is not cancelled can only come
            // from the per-frame deadline. Session cancellation itself propagates to the caller.
            return false; // the listing stopped answering
        }
        catch (Exception error) when (error is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            return false;
        }
        finally
        {
            // Runs on every exit, whether by return, exception or cancellation.
            bulk = false;
            s.Store.EndBulk();
        }
    }

    private static void Flush(Session s, List<DiskEntry> batch, List<string?> identities, long scanGeneration)
    {
        // Cancellation is checked even when the batch is empty, so each drain is also a
        // cancellation point.
        s.Cancellation.Token.ThrowIfCancellationRequested();
        if (batch.Count == 0) return;
        s.Store.Import(batch, scanGeneration, s.Cancellation.Token, identities);
        batch.Clear();
        identities.Clear();
        if (s.TestBatchDelayMilliseconds > 0)
        {
            // The test delay waits on the token's handle, so a cancel ends it early, and the check
            // after it then throws.
            s.Cancellation.Token.WaitHandle.WaitOne(s.TestBatchDelayMilliseconds);
            s.Cancellation.Token.ThrowIfCancellationRequested();
        }
    }
    /// <summary>
    /// Builds a stored entry from a listed item.
    /// </summary>
    private static DiskEntry EntryOf(string path, string parent, FolderItem item) =>
        item.IsDirectory
            ? new DiskEntry(0, path, parent, item.Name, true, 0, FolderReader.Time(item.Modified), 0, 0, FolderReader.Time(item.Created), false)
            : new DiskEntry(0, path, parent, item.Name, false, item.Size, FolderReader.Time(item.Modified), 1, item.Size, FolderReader.Time(item.Created), false);
    /// <summary>
    /// Counts a read failure and marks the scan incomplete and provisional.
    /// </summary>
    private void Error(Session s, string path, Exception error)
    {
        Interlocked.Increment(ref s.Errors);
        s.ScanIncomplete = true;
        s.Provisional = true;
        // Only the most recent message is kept; each new failure overwrites the previous one.
        s.Error = path + ": " + error.Message;
    }

    private DiskEntry? Probe(Session s, string path) => Probe(s, path, out _);
    /// <summary>
    /// `resolved` is false only when reading failed for a reason other than the item being absent.
    /// In that case the stored entry is returned, so callers keep the old data rather than delete
    /// it. An absent item returns null with `resolved` true.
    /// </summary>
    private DiskEntry? Probe(Session s, string path, out bool resolved)
    {
        resolved = true;
        try
        {
            // The attribute read both picks the info type and throws the not-found exceptions when
            // the path is gone.
            FileSystemInfo info = (File.GetAttributes(path) & FileAttributes.Directory) == 0
                ? new FileInfo(path)
                : new DirectoryInfo(path);
            return ReadEntry(info, s.Store.Root);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            resolved = false;
            Error(s, path, error);
            return s.Store.Get(path);
        }
    }
    private void Apply(Session s, Notification[] notifications, long scanGeneration = 0)
    {
        // An empty array takes neither lock.
        if (notifications.Length == 0) return;
        lock (s.ActivityGate)
        {
            // Queued activities are published first, so each one reads its "before" entry from the
            // store before these notifications change it.
            PublishActivities(s, ActivityQueueLimit);
            ApplyMetadata(s, notifications, scanGeneration);
        }
    }

    private void ApplyMetadata(Session s, Notification[] notifications, long scanGeneration)
    {
        if (s.Scope.Exploration) { ApplyExplorationMetadata(s, notifications, scanGeneration); return; }
        // Without a scan generation, the current UTC ticks stand in, giving each application pass
        // its own generation.
        long generation = scanGeneration == 0 ? DateTime.UtcNow.Ticks : scanGeneration;
        foreach (var notification in notifications)
        {
            s.Cancellation.Token.ThrowIfCancellationRequested();
            // Summary notifications only feed activities; they carry no entry to update.
            if (notification.Summary) continue;
            bool inside = Paths.Under(notification.Path, s.Store.Root) && !Excluded(notification.Path) && s.Scope.Observes(notification.Path, s.Store.Root);
            bool oldInside = notification.OldPath is not null && Paths.Under(notification.OldPath, s.Store.Root) && !Excluded(notification.OldPath) && s.Scope.Observes(notification.OldPath, s.Store.Root);
            // A rename out of the observed area removes the old path. A rename within it renames
            // in the store and then falls through, so the new path is probed and refreshed like
            // any other change.
            if (notification.Kind == WatcherChangeTypes.Renamed && oldInside)
            {
                if (!inside) { s.Store.Remove(notification.OldPath!, DateTime.UtcNow, false, notification.Observed); continue; }
                s.Store.Rename(notification.OldPath!, notification.Path, generation,
                    DateTime.UtcNow, notification.Observed, false);
            }
            if (!inside) continue;
            // A null probe means the item is gone and is removed. An unresolved read returns the
            // stored entry, which is upserted again unchanged.
            var entry = Probe(s, notification.Path);
            if (entry is null) s.Store.Remove(notification.Path, DateTime.UtcNow, false, notification.Observed);
            else
            {
                // Checked before the upsert, because afterwards the directory would already be in
                // the store.
                bool announce = entry.IsDirectory && s.Store.Get(entry.Path) is null;
                s.Store.Upsert(entry, generation, DateTime.UtcNow, false, notification.Observed);
                // Bounded tree observation: a directory first seen through FSW is
                // enumerated, but a reparse point (symlink or junction) is recorded
                // without following it, and any further miss waits for an explicit
                // bounded rescan rather than silently walking away.
                if (announce && s.Scope.Enumerates(entry.Path, s.Store.Root)
                    && (File.GetAttributes(entry.Path) & FileAttributes.ReparsePoint) == 0)
                {
                    // Depth-first walk of the new directory using an explicit stack. The
                    // `observed` count spans the whole walk, not a single folder.
                    var frontier = new Stack<string>();
                    frontier.Push(entry.Path);
                    int observed = 0;
                    while (frontier.TryPop(out var directory))
                    {
                        s.Cancellation.Token.ThrowIfCancellationRequested();
                        try
                        {
                            foreach (var child in new DirectoryInfo(directory).EnumerateFileSystemInfos())
                            {
                                if (Excluded(child.FullName)) continue;
                                var childEntry = ReadEntry(child, s.Store.Root);
                                s.Store.Upsert(childEntry, generation, DateTime.UtcNow, false, notification.Observed);
                                if (childEntry.IsDirectory && s.Scope.Enumerates(childEntry.Path, s.Store.Root)
                                    && (child.Attributes & FileAttributes.ReparsePoint) == 0)
                                    frontier.Push(child.FullName);
                                // Clearing the stack ends the outer loop after `break` leaves the
                                // inner one; the remainder is left for a rescan.
                                if (++observed >= 10000) { s.NeedsRescan = true; frontier.Clear(); break; }
                            }
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Error(s, directory, error); }
                    }
                }
            }
        }
    }
    public DiskSnapshot Snapshot(string? focus = null, int maxRecords = 100000)
    {
        lock (stateGate)
        {
            TestSnapshotRead?.Invoke();
            var s = current;
            // With nothing open, the snapshot is empty and carries only the status.
            if (s is null) return new DiskSnapshot(0, "", "", [], [], Status);
            if (s.Scope.Exploration) return ExplorationSnapshot(s);
            return s.Store.ConsistentRead(() =>
            {
                // A null focus, or one outside the root, falls back to the root; a focus that is
                // not a stored directory falls back below as well.
                focus = focus is null || !Paths.Under(focus, s.Store.Root) ? s.Store.Root : Paths.Normalize(focus);
                var focusEntry = s.Store.Get(focus); if (focusEntry?.IsDirectory != true) { focus = s.Store.Root; focusEntry = s.Store.Get(focus); }
                bool busy = s.Phase is "Scanning" or "Resynchronizing" or "Catching up";
                // Busy phases cap the view at 25000 rows and idle ones at 100000, never fewer than
                // 32. For example, 500000 requested while scanning gives 25000, and 10 gives 32.
                maxRecords = Math.Clamp(maxRecords, 32, busy ? 25000 : 100000);
                string viewKey = focus.ToUpperInvariant() + "\0" + maxRecords;
                long dataRevision = s.Store.DataRevision;
                // The cache reuse window is the larger of 2 seconds while busy and ten times the
                // last build time. A 300 ms build while idle gives a 3 second window.
                var cost = TimeSpan.FromTicks(Math.Max(busy ? TimeSpan.FromSeconds(2).Ticks : 0, s.ViewCost.Ticks * 10));
                // A cached view is reused if the data is unchanged or it is still inside the
                // window; only its revision, activities and status are refreshed, and its sequence
                // is bumped for eviction order.
                if (s.ViewCache.TryGetValue(viewKey, out var cached) &&
                    (cached.Data == dataRevision || DateTime.UtcNow - cached.Built < cost))
                {
                    var unchanged = cached.Snapshot with
                    {
                        Revision = s.Store.Revision,
                        Activities = cached.Snapshot.Revision == s.Store.Revision ? cached.Snapshot.Activities : s.Store.Activities(ActivityQueueLimit),
                        Status = Status
                    };
                    s.ViewCache[viewKey] = (cached.Data, unchanged, ++s.CacheClock, cached.Built);
                    return unchanged;
                }
                var clock = System.Diagnostics.Stopwatch.StartNew();
                var entries = new List<DiskEntry>();
                var ancestors = new Stack<DiskEntry>();
                // The focus's ancestors are pushed while climbing, then popped, so rows begin at
                // the root and run down to the focus.
                for (var ancestor = focusEntry; ancestor is not null; ancestor = ancestor.Parent.Length == 0 ? null : s.Store.Get(ancestor.Parent))
                    ancestors.Push(ancestor);
                while (ancestors.TryPop(out var ancestor)) entries.Add(ancestor);
                // Breadth-first from the focus, at most 8 levels deep, until the row budget is
                // spent.
                var frontier = new Queue<(string Path, int Depth)>();
                frontier.Enqueue((focus, 0));
                while (frontier.TryDequeue(out var current) && entries.Count < maxRecords)
                {
                    if (!s.Scope.Enumerates(current.Path, s.Store.Root)) continue; // listed, never read
                    int capacity = maxRecords - entries.Count;
                    // At least one child row plus a summary row must fit, or the walk stops.
                    if (capacity < 2) break;
                    var (totalChildren, childFiles, childBytes) = s.Store.ChildTotals(current.Path);
                    if (totalChildren == 0) continue;
                    // More rows than fit: ask for the first page and say so, rather
                    // than read the whole folder and paste in what will not show.
                    int limit = (int)Math.Min(totalChildren, Math.Min(1024, capacity - 1));
                    var page = s.Store.Children(current.Path, 0, limit);
                    entries.AddRange(page);
                    if (page.Length < totalChildren)
                    {
                        // The remainder is not shown, but its storage stays counted
                        // in a summary row for the rest of the folder.
                        long localFiles = Math.Max(0, childFiles - page.Sum(x => x.Files));
                        long localBytes = Math.Max(0, childBytes - page.Sum(x => x.TotalBytes));
                        // The summary row takes the negated id of the folder, or -1 when the
                        // folder is not stored, and a synthetic path under the folder.
                        long parentId = s.Store.Get(current.Path)?.Id ?? 1;
                        entries.Add(new DiskEntry(-parentId, current.Path.TrimEnd('\\') + "\\[more items]", current.Path,
                            $"+ {totalChildren - page.Length:N0} more items", true, 0, null, localFiles, localBytes, null, false));
                    }
                    if (current.Depth < 8)
                        foreach (var child in page)
                            if (child.IsDirectory && s.Scope.Enumerates(child.Path, s.Store.Root))
                                frontier.Enqueue((child.Path, current.Depth + 1));
                }
                var snapshot = new DiskSnapshot(s.Store.Revision, s.Store.Root, focus,
                    entries.Select(e => Annotate(s, e)).ToArray(), s.Store.Activities(ActivityQueueLimit), Status);
                // This build time sets the reuse window for the next request.
                s.ViewCost = clock.Elapsed; RunningCost.Time("disk.view", System.Diagnostics.Stopwatch.GetTimestamp() - clock.ElapsedTicks);
                s.ViewCache.Remove(viewKey);
                // After dropping this key's old view, least recently used views are evicted until
                // fewer than 8 remain and the cached rows, plus the new view's, fit within
                // BulkBatchSize.
                while (s.ViewCache.Count > 0 && (s.ViewCache.Count >= 8 || s.ViewCache.Values.Sum(v => v.Snapshot.Entries.Length) + snapshot.Entries.Length > BulkBatchSize))
                    s.ViewCache.Remove(s.ViewCache.MinBy(v => v.Value.Sequence).Key);
                // The data revision at build time is what later lookups compare to decide reuse.
                s.ViewCache[viewKey] = (s.Store.DataRevision, snapshot, ++s.CacheClock, DateTime.UtcNow);
                return snapshot;
            });
        }
    }

    private static DiskEntry Annotate(Session s, DiskEntry entry)
    {
        // Outside exploration, a directory is unscanned when the scope does not enumerate it, and
        // a file when the scope does not observe it.
        if (!s.Scope.Exploration)
            return entry with { IsUnscanned = entry.IsDirectory ? !s.Scope.Enumerates(entry.Path, s.Store.Root) : !s.Scope.Observes(entry.Path, s.Store.Root) };
        // In exploration, an entry is unscanned unless it is known, and, for a directory, unless
        // its folder state is Loaded.
        lock (s.ExplorationGate)
            return entry with
            {
                IsUnscanned = !s.ExplorationEntries.ContainsKey(entry.Path) ||
                    entry.IsDirectory && s.ExplorationFolders.GetValueOrDefault(entry.Path) is not { State: ExplorationLoadState.Loaded }
            };
    }

    public DiskEntry? Get(string path)
    {
        lock (stateGate) return current?.Store.Get(Paths.Normalize(path)) is { } entry ? Annotate(current, entry) : null;
    }
    public DiskEntry? GetById(long id)
    {
        lock (stateGate) return current?.Store.GetById(id) is { } entry ? Annotate(current, entry) : null;
    }
    public DiskEntry[] Children(string path, int offset = 0, int limit = 100)
    {
        lock (stateGate) return current is { } s ? s.Store.Children(Paths.Normalize(path), offset, limit).Select(e => Annotate(s, e)).ToArray() : [];
    }
    public DiskEntry[] Search(string query, int offset = 0, int limit = 50)
    {
        lock (stateGate) return current is { } s ? s.Store.Search(query, offset, limit).Select(e => Annotate(s, e)).ToArray() : [];
    }
    /// <summary>
    /// The whole currently built view matched against a query, sorted and
    /// paged by the store, or an empty page while no root is open.
    /// </summary>
    public DiskQueryPage Query(
        FilterQuery query, int offset, int limit, FilterField sort,
        bool descending, CancellationToken cancellation = default)
    {
        // The session's provisional flag travels with the query through the status.
        lock (stateGate) return current is { } s
            ? s.Store.Query(query, offset, limit, sort, descending,
                s.Scope, Status.Provisional, cancellation)
            : new DiskQueryPage([], 0, "", 0, true);
    }
    public WorldActivity[] RecentActivities(int limit = 120)
    {
        lock (stateGate) return current?.Store.Activities(limit) ?? [];
    }

    public string[] DuplicatePaths(string path, string name, long bytes)
    {
        DiskStore? store;
        // Only the store reference is taken under the lock; if a newer open disposes it during the
        // query, the result is empty.
        lock (stateGate) store = current?.Store;
        if (store is null || !Paths.Under(path, store.Root)) return [];
        try { return store.DuplicatePaths(path, name, bytes, 64); }
        catch (ObjectDisposedException) { return []; }
    }

    /// <summary>
    /// The space under a folder, together with what of it is allocated
    /// beyond every one of its files, read from the stored totals without a
    /// filesystem pass.
    /// </summary>
    public SpaceComposition Composition(
        string path, CancellationToken cancellation = default)
    {
        DiskStore? store;
        bool provisional;
        // Composition counts as provisional when nothing is open, when the scope covers process
        // paths only, or when the session is provisional.
        lock (stateGate) { store = current?.Store; provisional = current is null || current.Scope.ProcessPathsOnly || current.Provisional; }
        if (store is null) return SpaceComposition.Empty(path, "No folder open");
        // A path outside the root is replaced by the root rather than rejected.
        if (!Paths.Under(path, store.Root)) path = store.Root;
        try { return store.Composition(path, provisional, DateTime.UtcNow, cancellation); }
        catch (ObjectDisposedException) { return SpaceComposition.Empty(path, "Folder closed"); }
    }
    public void RecordExternalActivity(WorldActivity activity)
    {
        lock (stateGate)
        {
            if (current is not { } s) return;
            s.Store.Record(activity);
        }
    }

    public void SimulateOverflow()
    {
        lock (stateGate)
        {
            // Counted as an overflow, which forces a resynchronization.
            if (current is { } s) MarkGap(s, "Injected watcher overflow.");
        }
    }
    private static void StopSession(Session s)
    {
        // Phase becomes "Cancelled" only if the worker has already finished. A session already
        // disposed throws ObjectDisposedException, which is ignored.
        try { s.Provisional = true; s.Phase = "Stopping"; s.Cancellation.Cancel(); DropWatcher(s); if (s.Worker.IsCompleted) s.Phase = "Cancelled"; }
        catch (ObjectDisposedException) { }
    }
    public void Cancel()
    {
        // Bumping the request number makes any open still in progress see that it has been
        // overtaken and give up.
        Interlocked.Increment(ref openRequest);
        if (Volatile.Read(in current) is { } s) StopSession(s);
    }
    public void Rescan()
    {
        lock (stateGate)
            if (current is { } s)
            {
                // A session that is cancelled, finished or in error is reopened from scratch with
                // the same root and scope, and the open is not awaited. An exploration session is
                // flagged for refresh, and any other session for a rescan by its worker.
                if (s.Cancellation.IsCancellationRequested || s.Worker.IsCompleted || s.Phase == "Error")
                    _ = OpenAsync(s.Store.Root, s.Scope);
                else if (s.Scope.Exploration)
                {
                    Interlocked.Exchange(ref s.ExplorationRefresh, 1);
                    s.ScopeChanged = true;
                }
                else s.NeedsRescan = true;
            }
    }
    /// <summary>
    /// Applies a new knowledge scope to the already opened root. Returns
    /// false when nothing is open, the kind of scope differs, or the scope
    /// is unchanged.
    /// </summary>
    public bool UpdateScope(DiskScanScope scope)
    {
        lock (stateGate)
        {
            // Only a running session can change scope, and only within the same kind:
            // process-paths-only and exploration must both match.
            if (current is not { } s || s.Cancellation.IsCancellationRequested ||
                s.Worker.IsCompleted || s.Scope.ProcessPathsOnly != scope.ProcessPathsOnly ||
                s.Scope.Exploration != scope.Exploration)
                return false;
            // Exploration scopes keep the previous scope's required directories as well as the new
            // ones.
            if (scope.Exploration) scope = NormalizeExplorationScope(scope, s.Store.Root, s.Scope);
            if (s.Scope.Key == scope.Key) return false; // Same knowledge.
            // Monitoring continues; the worker re-classifies under the new
            // scope without restarting.
            Volatile.Write(ref s.Scope, scope);
            s.ScopeChanged = true;
            s.Provisional = true;
            s.Phase = scope.Exploration ? "Exploring" : "Resynchronizing";
            // Cached views carry scope-dependent annotations, so all of them are dropped.
            s.ViewCache.Clear();
            return true;
        }
    }
    /// <summary>
    /// Asks the open worker to fail, for tests.
    /// </summary>
    internal void SimulateCollectorFailure()
    {
        lock (stateGate)
            if (current is { } s) s.InjectWorkerFailure = true;
    }
    /// <summary>
    /// Puts notifications for the open root directly into its queue, exactly as
    /// the watcher or the feed would, and lets the worker follow them through.
    /// </summary>
    internal void SimulateNotifications(params (WatcherChangeTypes Kind, string Path, string? OldPath, DateTime Observed)[] items)
    {
        // The queue lock is taken inside the state lock; `Enqueue` takes the same queue lock
        // again, which Monitor allows on the same thread.
        lock (stateGate)
            if (current is { } s)
                lock (s.QueueGate)
                    foreach (var (kind, path, old, observed) in items) Enqueue(s, new Notification(kind, path, old, observed));
    }
    public void Dispose()
    {
        // Stopping the session before waiting on `lifecycle` lets an open already waiting on the
        // old worker finish and release the semaphore.
        Interlocked.Increment(ref openRequest);
        if (Volatile.Read(in current) is { } s) StopSession(s);
        lifecycle.Wait();
        try
        {
            // A repeated Dispose returns after reacquiring the semaphore.
            if (disposed) return;
            disposed = true;
            Session? old;
            lock (stateGate) old = current;
            if (old is not null)
            {
                old.Cancellation.Cancel();
                DropWatcher(old);
                // Blocks until both workers end; their cancellation exceptions are ignored.
                try { Task.WhenAll(old.Worker, old.ActivityWorker).GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
            }
            lock (stateGate)
            {
                // `current` is cleared before the session is disposed, inside the same lock, so
                // callers holding `stateGate` never see a disposed store.
                current = null;
                if (old is null) return;
                old.Dispose();
            }
        }
        finally { lifecycle.Release(); }
    }
}
