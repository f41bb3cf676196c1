/*
 * Acceptance checks for a disk-usage model, run in two stages inside one throwaway folder: first
 * against a SQLite-backed store fed synthetic entries, then against a live source watching real
 * directories. Every assertion goes through Check, which throws on the first failure and otherwise
 * counts passes for the summary line. The store checks cover aggregation, moves, subtree removal,
 * activity timing and retention, snapshot generations, a 100,000-file import and a dropped schema
 * column being re-added on reopen. The live checks poll with Wait because the source applies
 * filesystem changes asynchronously, and each step relies on the file counts and byte totals left
 * by the step before it.
 */
namespace BrariVo;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Data.Sqlite;

/// Deterministic store checks plus live OS-backed acceptance. No mocks.
public static class DiskTests
{
    /// <summary>
    /// Reset by Run so the printed count covers a single run; it counts only passed assertions,
    /// since a failed one throws before the increment.
    /// </summary>
    static int checks;
    /// <summary>
    /// Throws instead of returning false, so the first failed assertion aborts the whole run while
    /// Run's finally block still deletes the work folder.
    /// </summary>
    static void Check(bool result, string detail)
    {
        if (!result) throw new InvalidOperationException("Disk acceptance failed: " + detail);
        checks++;
    }
    /// <summary>
    /// Builds a test entry with id 0, the parent and name derived from the path, the current time,
    /// and the byte count passed twice; the value after the timestamp is 1 for a file and 0 for a
    /// directory, so a directory adds no files of its own.
    /// </summary>
    static DiskEntry Entry(string path, bool directory, long bytes = 0) => new(
        0, path, Paths.Parent(path), Paths.Name(path), directory,
        bytes, DateTime.UtcNow, directory ? 0 : 1, bytes, null, false);

    /// Runs all required database assertions inside an isolated caller-owned directory.
    public static void Run(string runtime)
    {
        checks = 0;
        // A fresh GUID in "N" form (32 hex digits, no hyphens) keeps repeated runs in the same
        // runtime folder from sharing a database or fixtures.
        var work = Path.Combine(runtime, "disk-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // Store checks run before the live ones; GetResult rethrows the live stage's exception
        // directly rather than wrapped in an AggregateException, so the failure detail reaches the
        // caller.
        try { StoreChecks(work); RunLiveAsync(work).GetAwaiter().GetResult(); Console.WriteLine($"PASS disk: {checks} assertions including persistence, live metadata, roots, and overflow."); }
        finally { Directory.Delete(work, true); }
    }

    /// <summary>
    /// Runs every store assertion against one database file, reopening it twice to prove state
    /// survives disposal, and uses paths with Unicode, emoji and SQL LIKE wildcard characters so
    /// path matching must stay literal.
    /// </summary>
    static void StoreChecks(string runtime)
    {
        var root = Paths.Normalize(Path.Combine(runtime, "synthetic"));
        // The folder name holds both SQL LIKE wildcards, underscore and percent, so removal by
        // path prefix must treat them as plain characters.
        var ancestor = root + "\\a_under%score";
        var sibling = root + "\\b";
        var file = ancestor + "\\Žą日本語.txt";
        var database = Path.Combine(runtime, "model.sqlite");
        long fileId;
        // Two days in the past so a persisted creation time can't be confused with a timestamp
        // taken during the run; it is checked again after the reopen.
        var created = DateTime.UtcNow.AddDays(-2);
        using (var store = new DiskStore(database, root))
        {
            // The root itself is not imported, yet the following check requires it to exist and
            // aggregate the single 11-byte file beneath it.
            store.Import([Entry(ancestor, true), Entry(sibling, true), Entry(file, false, 11)], 1);
            var ancestorEntry = store.Get(root);
            Check(ancestorEntry is { Files: 1, TotalBytes: 11 }, "provisional ancestor totals");
            fileId = store.Get(file)!.Id;
            // Same path with 23 bytes: the check requires the root to stay at 1 file and replace
            // 11 with 23 rather than add them to 34.
            store.Upsert(Entry(file, false, 23), 1, DateTime.UtcNow, true, null);
            ancestorEntry = store.Get(root);
            Check(ancestorEntry is { Files: 1, TotalBytes: 23 }, "modify replaces bytes without adding a file");

            var target = sibling + "\\moved";
            // Moves the folder holding the file under the sibling; the check compares ids, so a
            // delete-and-recreate would fail even if the paths looked right.
            store.Rename(ancestor, target, 1, DateTime.UtcNow, null, true);
            var moved = target + "\\Žą日本語.txt";
            Check(store.Get(moved)?.Id == fileId && store.Get(file) is null,
                "directory move preserves descendant identities");
            var oldSibling = store.Get(sibling); var newParent = store.Get(root);
            // After the move the sibling holds the file, so both it and the root report 1 file and
            // 23 bytes.
            Check(oldSibling is { Files: 1, TotalBytes: 23 } && newParent is { Files: 1, TotalBytes: 23 },
                "directory move ancestor totals");

            var emojiSource = target + "\\📁 archive";
            var emojiChild = emojiSource + "\\nested\\📄 file.txt"; var emojiTarget = sibling + "\\🗂 moved";
            // The intermediate "nested" folder is never upserted; the check after the rename still
            // requires it to exist with the renamed folder as its parent.
            store.Upsert(Entry(emojiSource, true), 1, DateTime.UtcNow, true, null); store.Upsert(Entry(emojiChild, false, 5), 1, DateTime.UtcNow, true, null);
            var emojiFileId = store.Get(emojiChild)!.Id;
            store.Rename(emojiSource, emojiTarget, 1, DateTime.UtcNow, null, true);
            var movedEmojiChild = emojiTarget + "\\nested\\📄 file.txt";
            Check(store.Get(movedEmojiChild)?.Id == emojiFileId && store.Get(emojiTarget + "\\nested")?.Parent == emojiTarget,
                "emoji folder move preserves descendant paths, parents, and identity");
            // Removing the emoji folder drops its 5-byte child, so the totals go back to just the
            // 23-byte file.
            store.Remove(emojiTarget, DateTime.UtcNow, true, null);
            store.Upsert(Entry(root + "\\aXunderQscore\\other.txt", false, 7), 1, DateTime.UtcNow, true, null); // LIKE pattern lookalike.
            // Removing the moved folder takes the 23-byte file with it, leaving only the 7-byte
            // lookalike: 1 file and 7 bytes at the root.
            store.Remove(target, DateTime.UtcNow, true, null);
            var ancestor2 = store.Get(root)!;
            Check(ancestor2 is { Files: 1, TotalBytes: 7 }, "literal underscore and percent subtree deletion");
            var sourceTime = DateTime.UtcNow.AddMinutes(-1); var observedAt = DateTime.UtcNow;
            // A non-destructive copy with only the creation time changed; the notification time is
            // set a minute before the observation time so the two can't coincide.
            store.Upsert(store.Get(root + "\\aXunderQscore\\other.txt")! with { CreatedUtc = created },
                1, observedAt, true, sourceTime);
            // Index 0 is read as the newest activity, an order the later check on "after the
            // cache" also requires.
            Check(store.Activities(120)[0].SourceUtc == sourceTime && store.Activities(120)[0].ObservedUtc == observedAt,
                "filesystem application preserves notification time separately from later metadata observation");
            store.Record(new(0, ActivityKind.ProcessStarted, root, null, sourceTime, observedAt, "process", "test"));
            var process = store.Activities(120)[0];
            Check(process.SourceUtc == sourceTime && process.ObservedUtc == observedAt,
                "source and observed times are persisted distinctly");
            for (var i = 0; i < 10_025; i++) store.Record(new(
                0, ActivityKind.Modified, root, null, observedAt, observedAt, "test", ""));
            // With 10,025 records added on top of the earlier ones, a request for 10,000 must
            // return exactly 10,000.
            Check(store.Activities(10_000).Length == 10_000, "event retention bound");
            var cachedActivities = store.Activities(10_000);
            // Array == compares references, so this requires the very same array instance when
            // nothing was recorded in between.
            Check(store.Activities(10_000) == cachedActivities, "activities are read once while none are added");
            store.Record(new(
                0, ActivityKind.Modified, root, null, observedAt, observedAt, "test", "after the cache"));
            var refreshedActivities = store.Activities(10_000);
            // The list pattern requires a non-null first element whose detail proves the newest
            // record comes first, with the length still 10,000 and a different array instance
            // returned.
            Check(refreshedActivities is [{ } first, ..] && refreshedActivities.Length == 10_000 &&
                refreshedActivities != cachedActivities && first.Detail == "after the cache",
                "a new activity is read at once");
            store.FinishSnapshot(1);
        }

        // Same database and root reopened after disposal; the first session's totals (1 file, 7
        // bytes) and the 10,000-record page must both be read back from disk.
        using (var reopened = new DiskStore(database, root))
        {
            var rootEntry = reopened.Get(root);
            Check(rootEntry is { Files: 1, TotalBytes: 7 } && reopened.Activities(10_000).Length == 10_000,
                "model and activity persistence");
            var restoredCreation = reopened.Get(root + "\\aXunderQscore\\other.txt");
            Check(restoredCreation?.CreatedUtc == created,
                "filesystem creation time persists across restart");

            // Generation 2 contains only the sibling folder, so finishing it must drop the
            // lookalike file, bringing the root to 0 files and 0 bytes.
            reopened.Import([Entry(sibling, true)], 2); reopened.FinishSnapshot(2);
            rootEntry = reopened.Get(root)!;
            Check(rootEntry is { Files: 0, TotalBytes: 0 }, "snapshot removes stale entries");

            var watch = Stopwatch.StartNew();
            // 50 batches of 2,000 files, all tagged generation 3, with sizes cycling through 0 to
            // 99 bytes via i % 100.
            for (var batch = 0; batch < 100_000; batch += 2000)
            {
                var entries = new List<DiskEntry>(2001);
                for (var i = batch; i < batch + 2000; i++) entries.Add(Entry(sibling + "\\file-" + i.ToString("D6"), false, i % 100));
                reopened.Import(entries, 3);
            }
            // The sibling folder itself is in none of the generation-3 batches; it is passed here
            // before generation 3 is finished, and the check then requires all 100,000 files to
            // remain.
            reopened.PreserveSubtree(sibling, 3); reopened.FinishSnapshot(3);
            rootEntry = reopened.Get(root)!;
            // Each run of 100 files sums 0+1+…+99 = 4,950 bytes, and 1,000 such runs give
            // 4,950,000.
            Check(rootEntry is { Files: 100_000, TotalBytes: 4_950_000 }, "100k hierarchy exact aggregate");
            // Out of 100,000 children, this page request must return exactly 10 entries.
            Check(reopened.Children(sibling, 99, 10).Length == 10, "pagination remains bounded");
            // Timing and managed memory are only printed, never asserted; dividing by 1048576
            // converts bytes to MiB.
            Console.WriteLine($"Disk 100k import+aggregate: {watch.Elapsed.TotalSeconds:F3}s; {GC.GetTotalMemory(false) / 1048576.0:F1}MB managed.");
        }

        // Simulate deployment of the migration: remove the column in a disposable connection,
        // then require the application store to add it without losing existing exact data.
        var connectionBuilder = new SqliteConnectionStringBuilder { DataSource = database, Pooling = false };
        // Pooling is off so disposing this connection really closes the database file before the
        // store reopens it.
        using (var migrationConnection = new SqliteConnection(connectionBuilder.ToString()))
        {
            migrationConnection.Open();
            using var drop = migrationConnection.CreateCommand();
            // Drops the creation column outside the store, so the next DiskStore opens a file
            // without it.
            drop.CommandText = "ALTER TABLE entries DROP COLUMN created";
            drop.ExecuteNonQuery();
        }
        using (var migrated = new DiskStore(database, root))
        {
            var rootEntry = migrated.Get(root);
            // The re-added column is empty, so CreatedUtc is null while the 100,000-file totals
            // from before the drop are unchanged.
            Check(rootEntry is { Files: 100_000, TotalBytes: 4_950_000, CreatedUtc: null },
                "existing-cache creation column migration is lossless");
        }
    }
    /// <summary>
    /// Checks the condition before the clock on each pass and sleeps 25 ms between polls; throws
    /// TimeoutException once the condition is still false after more than timeout milliseconds, 10
    /// seconds by default.
    /// </summary>
    static async Task Wait(Func<bool> condition, string operation, int timeout = 10_000)
    {
        var timer = Stopwatch.StartNew();
        while (!condition())
        {
            if (timer.ElapsedMilliseconds > timeout) throw new TimeoutException("Disk acceptance timed out: " + operation);
            await Task.Delay(25);
        }
    }

    /// Uses real filesystem APIs, two roots, local writes, moves, deletion, and a cache restart.
    public static async Task RunLiveAsync(string runtime)
    {
        // Observation tests run first in the same runtime folder; the fixtures below are created
        // only after they pass.
        await FilesystemObservationTests.RunAsync(runtime);
        var first = Paths.Normalize(Path.Combine(runtime, "fixture-a"));
        var second = Paths.Normalize(Path.Combine(runtime, "fixture-b"));
        var cache = Path.Combine(runtime, "cache");
        Directory.CreateDirectory(first); Directory.CreateDirectory(second);
        Directory.CreateDirectory(first + "\\alpha"); Directory.CreateDirectory(first + "\\beta");
        var seed = first + "\\alpha\\seed.txt";
        // "seed" is 4 bytes and "other" is 5, which is where the later totals of 4 and 5 come
        // from.
        File.WriteAllText(seed, "seed"); File.WriteAllText(second + "\\other.txt", "other");
        var source = new DiskSource(cache);
        long seedId;
        try
        {
            await source.OpenAsync(first);
            // Phase is a string; "Live" marks the end of the initial scan.
            await Wait(() => source.Status.Phase == "Live", "initial scan");
            var initial = source.Status;
            Check(initial is { Files: 1, Bytes: 4, Provisional: false }, "live initial exact totals");
            seedId = source.Get(seed)!.Id;

            var path = first + "\\alpha\\Žą_日本語.txt";
            // The stopwatch runs from the write until the 6-byte size is stored; it is printed,
            // not checked.
            var written = Stopwatch.StartNew(); File.WriteAllText(path, "123456");
            await Wait(() => source.Get(path)?.Bytes == 6, "Unicode create");
            Console.WriteLine($"Disk live create stored: {written.Elapsed.TotalMilliseconds:F0}ms.");
            var parent = source.Get(first)!;
            // The 4-byte seed plus the 6-byte new file gives 2 files and 10 bytes.
            Check(parent is { Files: 2, TotalBytes: 10 }, "live create ancestor totals");
            var activity = source.RecentActivities().First(a => a.Path == path);
            // Requires the metadata observation time to be strictly later than the notification
            // time.
            Check(activity.ObservedUtc > activity.SourceUtc,
                "watcher arrival time is distinct from the later collected metadata observation");

            // 40 writes of 100 to 139 characters; only the last size, 139, is waited for, so
            // intermediate sizes need never be stored.
            for (var i = 0; i < 40; i++) File.WriteAllText(path, new string('x', 100 + i));
            await Wait(() => source.Get(path)?.Bytes == 139, "rapid save burst");
            parent = source.Get(first)!;
            // 4 + 139 = 143, with the file count still 2.
            Check(parent is { Files: 2, TotalBytes: 143 }, "coalesced final save agrees");
            var id = source.Get(path)!.Id;
            // Moving the file to beta must keep its id; alpha then holds only the 4-byte seed and
            // beta the 139-byte file.
            var moved = first + "\\beta\\moved.txt"; File.Move(path, moved);
            await Wait(() => source.Get(moved)?.Id == id && source.Get(path) is null, "file move identity");
            Check(source.Get(first + "\\alpha") is { Files: 1, TotalBytes: 4 } &&
                source.Get(first + "\\beta") is { Files: 1, TotalBytes: 139 }, "cross-parent file move totals");
            var movedFolder = first + "\\renamedβ"; Directory.Move(first + "\\beta", movedFolder);
            await Wait(() => source.Get(movedFolder + "\\moved.txt")?.Id == id, "directory move identity");
            Check(source.RecentActivities().Any(a => a.Kind == ActivityKind.Renamed && a.Path == movedFolder), "rename feed agrees");
            var directoryId = source.Get(movedFolder)!.Id;
            // Moving the renamed folder under alpha brings both files there: 2 files and 4 + 139 =
            // 143 bytes, with the root total unchanged.
            var nestedMove = first + "\\alpha\\nested-moved"; Directory.Move(movedFolder, nestedMove);
            await Wait(() => source.Get(nestedMove)?.Id == directoryId &&
                source.Get(nestedMove + "\\moved.txt")?.Id == id && source.Get(movedFolder) is null,
                "cross-parent directory move identities");
            Check(source.Get(first + "\\alpha") is { Files: 2, TotalBytes: 143 } &&
                source.Get(first) is { Files: 2, TotalBytes: 143 },
                "cross-parent directory move preserves directory and descendant IDs and ancestor totals");
            // Later steps use the folder's current location.
            movedFolder = nestedMove;

            File.Delete(movedFolder + "\\moved.txt");
            // Waits on the file count alone; the bytes are checked once it drops to 1, leaving
            // only the 4-byte seed.
            await Wait(() => source.Get(first)?.Files == 1, "delete aggregate");
            Check(source.Get(first) is { TotalBytes: 4 } && source.RecentActivities().Any(x => x.Kind == ActivityKind.Deleted), "delete feed and totals");

            source.SimulateOverflow();
            // Overflows must equal exactly 1, so this relies on no earlier overflow in this
            // source; a Gap activity must also appear and the error be cleared.
            await Wait(() => source.Status.Phase == "Live" && source.Status.Overflows == 1 && source.RecentActivities().Any(x => x.Kind == ActivityKind.Gap) && source.Status.Error is null, "overflow reconcile");
            Check(source.Get(seed)?.Id == seedId && source.Status is { Files: 1, Bytes: 4 }, "overflow preserves identity and totals");
            Check(source.Status.Error is null, "recovered monitoring clears current error while keeping gap history");

            source.SimulateCollectorFailure();
            await Wait(() => source.Status.Phase == "Error", "failed worker state");
            // Rescan is the restart path out of the failed state; the seed's id and the totals
            // must come back unchanged.
            source.Rescan();
            await Wait(() => source.Status.Phase == "Live" && source.Status.Error is null, "restart failed worker");
            Check(source.Get(seed)?.Id == seedId && source.Status is
                { Files: 1, Bytes: 4, Provisional: false }, "manual rescan recovers failed worker with identity and totals");
            // Leaves the root at 1 file and 4 bytes, which the count of 2,001 below builds on.
            await CheckDeniedEnumeration(source, first);

            // A large, immediate child enumeration must fit the scene cap before leaf objects are created.
            for (var i = 0; i < 2000; i++) File.WriteAllText(first + "\\alpha\\tiny-" + i.ToString("D4"), "z");
            // 2,000 one-byte files plus the seed make 2,001; the 20-second limit covers the larger
            // rescan.
            source.Rescan(); await Wait(() => source.Status.Phase == "Live" && source.Status.Files == 2001, "large child collection",
                20_000);
            var bounded = source.Snapshot(first, 100);
            // An id below zero is read as a summarized group standing in for entries that don't
            // fit the 100-entry limit.
            Check(bounded.Entries.Length <= 100 && bounded.Entries.Any(x => x.Id < 0), "bounded scene contains summarized group");
            // Summing Files over alpha's direct children must still give 2,001 with the group
            // counted.
            Check(bounded.Entries.Where(x => x.Parent == first + "\\alpha").Sum(x => x.Files) == 2001,
                "group conserves files and size");
            // Returns with the first root live at 2,001 files.
            await CheckMidScanCancellation(source, first, second);

            var boundaryActivityTime = DateTime.UtcNow;
            // 150 records, more than the 120 the compact feed holds; the scene snapshot must
            // return all of them.
            for (var i = 0; i < 150; i++) source.RecordExternalActivity(new(0, ActivityKind.Modified,
                seed, null, boundaryActivityTime, boundaryActivityTime, "history-window-test", ""));
            Check(source.Snapshot(first, 100).Activities.Count(x => x.Source == "history-window-test") == 150,
                "scene activity window retains more than compact feed's 120 events");

            await source.OpenAsync(second);
            await Wait(() => source.Status.Phase == "Live", "root switch");
            // The second root holds only the 5-byte "other.txt", and the seed from the first root
            // must not appear.
            Check(source.Get(seed) is null && source.Status is { Files: 1, Bytes: 5 }, "old generation never enters new root");
            // A fixed 100 ms pause rather than Wait, so the phase must already be "Cancelled" by
            // then.
            source.Cancel(); await Task.Delay(100); Check(source.Status.Phase == "Cancelled", "cancel terminates collector");
            await source.OpenAsync(first);
            await Wait(() => source.Status.Phase == "Live", "cached root reopen");
            // Reopening the first root must give the seed the id it had before the switch.
            Check(source.Get(seed)?.Id == seedId, "root cache preserves IDs");
        }
        finally { source.Dispose(); }

        // Written after the source is disposed, so only the restarted source's reconcile can find
        // it.
        File.WriteAllText(first + "\\offline.txt", "offline");
        using var restarted = new DiskSource(cache);
        await restarted.OpenAsync(first);
        await Wait(() => restarted.Status.Phase == "Live", "process restart reconcile");
        // The earlier 2,001 files plus the 7-byte offline file make 2,002, and the seed keeps its
        // id across a new DiskSource on the same cache.
        Check(restarted.Get(seed)?.Id == seedId && restarted.Get(first + "\\offline.txt") is { Bytes: 7 } && restarted.Status.Files == 2002, "restart and offline changes");
    }

    /// <summary>
    /// Slows each parsed batch so the scan can be caught part way, then checks that cancellation
    /// freezes the state and that switching roots mid-scan discards the old root's batches.
    /// </summary>
    static async Task CheckMidScanCancellation(DiskSource source, string first, string second)
    {
        var alpha = first + "\\alpha";
        // Deterministic observation pause after a parsed batch; no production code path depends on it.
        source.TestBatchDelayMilliseconds = 2000;
        // Opens alpha itself as the root; with the 2-second batch pause the scan stays in progress
        // long enough to see a partial file count between 1 and 2,000.
        await source.OpenAsync(alpha);
        await Wait(() => source.Status is { Phase: "Scanning", Files: > 0 and < 2001 }, "first progressive batch", 20_000);
        var partial = source.Snapshot(alpha, 100);
        Check(partial.Entries.Length > 1 && partial.Status.Provisional && partial.Status.Files is > 0 and < 2001,
            "first scan publishes navigable partial regions and provisional totals");

        source.Cancel();
        // Status is captured right after Cancel, and after 250 ms the entry, file and byte counts
        // must be identical, so no batch landed after cancellation.
        var stopped = source.Status;
        await Task.Delay(250);
        Check(source.Status.Phase == "Cancelled" && source.Status.Entries == stopped.Entries &&
            source.Status.Files == stopped.Files && source.Status.Bytes == stopped.Bytes,
            "mid-scan cancellation stops further batches without live overwrite");
        // The pause is removed before the rescan so all 2,001 files arrive within the limit.
        source.TestBatchDelayMilliseconds = 0;
        source.Rescan();
        await Wait(() => source.Status is { Phase: "Live", Files: 2001, Provisional: false },
            "cancelled scan resynchronizes", 20_000);
        Check(source.Status.Files == 2001, "rescan after partial cancellation completes all files");

        source.TestBatchDelayMilliseconds = 2000; await source.OpenAsync(alpha);
        // A revision above 0 is taken as proof that at least one batch was published before
        // switching away.
        await Wait(() => source.Status.Phase == "Scanning" && source.Snapshot(alpha, 32).Revision > 0,
            "cached progressive batch", 20_000); source.TestBatchDelayMilliseconds = 0;
        await source.OpenAsync(second);
        await Wait(() => source.Status.Phase == "Live", "switch during scan");
        await Task.Delay(250);
        // Every entry in a 100,000-entry snapshot must lie under the second root, so no late batch
        // from alpha may slip in.
        Check(source.Status.Root == second && source.Status is
            { Files: 1, Bytes: 5, Provisional: false } && source.Get(alpha + "\\seed.txt") is null &&
            source.Snapshot(null, 100_000).Entries.All(x => Paths.Under(x.Path, second)),
            "root switch during scanning rejects obsolete generation and batches");
        await source.OpenAsync(first);
        // Leaves the first root live with 2,001 files for the caller's next checks.
        await Wait(() => source.Status is { Phase: "Live", Files: 2001 },
            "return after generation checks", 20_000);
    }

    /// <summary>
    /// Windows only: denies the current user listing and attribute reads on a folder inside the
    /// watched root and expects a rescan to report it while keeping cached data; the finally block
    /// restores access, deletes the folder and rescans back to a single file.
    /// </summary>
    static async Task CheckDeniedEnumeration(DiskSource source, string root)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine("SKIP denied-enumeration ACL check: Windows required.");
            return;
        }
        var protectedFolder = root + "\\owned-acl-fixture";
        var cached = protectedFolder + "\\cached.txt";
        Directory.CreateDirectory(protectedFolder); File.WriteAllText(cached, "protected");
        // "protected" is 9 bytes; the file must be cached before access is removed.
        await Wait(() => source.Get(cached)?.Bytes == 9, "ACL fixture initial metadata");
        // Stays null unless the original access rules were read, so the finally block restores
        // only what it captured.
        DirectorySecurity? original = null;
        var permissionDenied = false;
        try
        {
            var info = new DirectoryInfo(protectedFolder);
            original = info.GetAccessControl(AccessControlSections.Access);
            // Read a second time so the deny rule goes into a separate object and original keeps
            // the unmodified rules.
            var denied = info.GetAccessControl(AccessControlSections.Access);
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User ?? throw new InvalidOperationException("Current Windows user SID unavailable.");
            // The deny rule applies to this folder only, with no inheritance, and blocks listing
            // plus reading attributes and extended attributes.
            denied.AddAccessRule(new FileSystemAccessRule(sid,
                FileSystemRights.ListDirectory | FileSystemRights.ReadAttributes | FileSystemRights.ReadExtendedAttributes,
                InheritanceFlags.None, PropagationFlags.None, AccessControlType.Deny));
            info.SetAccessControl(denied);
            // Probes the denial directly; if enumeration still succeeds, the check is skipped
            // rather than failed.
            try { Directory.GetFileSystemEntries(protectedFolder); }
            catch (UnauthorizedAccessException) { permissionDenied = true; }
            if (!permissionDenied)
            {
                Console.WriteLine("SKIP denied-enumeration ACL check: this token bypasses the owned fixture denial.");
                return;
            }
            // Baselines: the current error count and the highest Gap id so far, 0 when there is
            // none, so only later ones count.
            var errors = source.Status.Errors;
            var gap = source.RecentActivities().Where(x => x.Kind == ActivityKind.Gap).Select(x => x.Id).DefaultIfEmpty(0).Max();
            source.Rescan();
            await Wait(() => source.Status.Phase == "Live" && source.Status.Errors > errors &&
                source.RecentActivities().Any(x => x.Kind == ActivityKind.Gap && x.Id > gap), "denied directory rescan");
            // The denied scan must stay provisional, name the folder in its error ignoring case,
            // and keep the cached 9-byte file.
            Check(source.Status.Provisional && source.Status.Error?.Contains(
                    protectedFolder, StringComparison.OrdinalIgnoreCase) == true &&
                source.Get(cached)?.Bytes == 9, "denied enumeration is explicit and cached coverage is preserved");
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or System.Security.SecurityException)
        { Console.WriteLine("SKIP denied-enumeration ACL check: " + exception.Message); }
        finally
        {
            if (original is not null)
            {
                var repaired = new DirectorySecurity();
                // Copies only the access section of the saved descriptor into a new object before
                // applying it to the folder.
                repaired.SetSecurityDescriptorBinaryForm(original.GetSecurityDescriptorBinaryForm(),
                    AccessControlSections.Access);
                new DirectoryInfo(protectedFolder).SetAccessControl(repaired);
            }
            // The folder is deleted whether or not the denial took effect.
            Directory.Delete(protectedFolder, true);
            var gapBeforeRecovery = source.RecentActivities().Where(x => x.Kind == ActivityKind.Gap)
                .Select(x => x.Id).DefaultIfEmpty(0).Max();
            // A Gap id above the new baseline proves this rescan ran after the folder was removed.
            source.Rescan();
            await Wait(() => source.Status is
                { Phase: "Live", Files: 1, Provisional: false, Error: null } &&
                source.RecentActivities().Any(x => x.Kind == ActivityKind.Gap && x.Id > gapBeforeRecovery),
                "ACL restoration and reconciliation");
            // Only when the denial took effect is the cached file required to be gone, with totals
            // back to the 4-byte seed.
            if (permissionDenied)
                Check(source.Get(cached) is null && source.Status is { Files: 1, Bytes: 4 },
                    "ACL recovery clears partial state and reconciles deletions");
        }
    }
}
