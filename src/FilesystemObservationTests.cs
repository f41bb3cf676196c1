/*
 * Drives a DiskSource through simulated and real filesystem notifications on a temporary fixture
 * tree, asserting each activity's kind, path, timestamps and before/after metadata, then reopens
 * the same cache and finally checks schema migration and retention in the disk and session
 * activity stores. Every assertion goes through Check, which throws on the first failure and
 * otherwise bumps the shared checks counter, while asynchronous effects are awaited by polling
 * with Wait. Steps in RunAsync depend on order: the seed file's move and delete, the restored
 * branch directory and the cancelled source each shape what later steps see. CheckPersistence runs
 * after both sources are disposed and reuses the edit activity captured earlier as its sample row.
 */
using Microsoft.Data.Sqlite;

namespace BrariVo;

// Exercises notification facts and metadata reconciliation independently.
public static class FilesystemObservationTests
{
    /// <summary>
    /// Counts passed checks for the summary line; RunAsync resets it to zero at the start of each
    /// run.
    /// </summary>
    private static int checks;

    private static void Check(bool value, string message)
    {
        // Throwing instead of returning stops the run at the first failed expectation, so later
        // steps never run on top of a broken state.
        if (!value) throw new InvalidOperationException("Filesystem observations: " + message);
        checks++;
        Console.WriteLine("PASS " + message);
    }

    /// <summary>
    /// Evaluates the predicate before testing the deadline, then sleeps 20 ms between polls; once
    /// more than timeout milliseconds (default 5000) pass with the predicate still false, it throws
    /// a TimeoutException naming the operation.
    /// </summary>
    private static async Task Wait(Func<bool> predicate, string operation, int timeout = 5000)
    {
        System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        while (!predicate()) { if (clock.ElapsedMilliseconds > timeout) throw new TimeoutException(operation); await Task.Delay(20); }
    }

    public static async Task RunAsync(string runtime)
    {
        checks = 0;
        // The GUID suffix gives each run its own fixture and cache directories under the runtime
        // folder.
        string home = Path.Combine(runtime, "filesystem-observations-" + Guid.NewGuid().ToString("N"));
        string root = Paths.Normalize(Path.Combine(home, "fixture"));
        string cache = Path.Combine(home, "cache");
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(root + "\\branch");
        // The non-ASCII name checks that Unicode paths survive notification handling and indexing
        // unchanged.
        string path = root + "\\seed_Ž_日本.txt";
        File.WriteAllText(path, "same");
        string hidden = root + "\\branch\\nested\\hidden.txt";
        Directory.CreateDirectory(Paths.Parent(hidden));
        // The six-byte hidden file sits two levels below branch; later checks rely on it being the
        // only file left under root.
        File.WriteAllText(hidden, "hidden");
        WorldActivity edit;
        using (DiskSource source = new(cache, null))
        {
            await source.OpenAsync(root, null);
            await Wait(() => source.Status.Phase == "Live", "initial observation fixture scan");
            DiskEntry? before = source.Get(path);

            // The three callbacks arrive out of order (last, first, first+1 ms) so the later check
            // proves FirstDetectedUtc and LastDetectedUtc are the earliest and latest callback
            // times, not arrival order; all predate now, so ObservedUtc must be later than last.
            DateTime first = DateTime.UtcNow.AddMilliseconds(-10), last = first.AddMilliseconds(2);
            source.SimulateNotifications(new[]
            {
                (WatcherChangeTypes.Changed, path, null as string, last),
                (WatcherChangeTypes.Changed, path, null as string, first),
                (WatcherChangeTypes.Changed, path, null as string, first.AddMilliseconds(1)),
            });
            // Three Changed callbacks for one path are expected to fold into a single activity
            // whose NotificationCount is 3.
            await Wait(() => source.RecentActivities(120).Any(a => a.Path == path && a.Details?.NotificationCount == 3), "unchanged metadata notifications");
            edit = source.RecentActivities(120).First(a => a.Path == path);
            Check(edit.Kind == ActivityKind.Modified && edit.Details is { NotificationCount: 3, Provenance: "watcher", MetadataResolved: true },
                "unchanged metadata still emits watcher facts with duplicate count");
            Check(edit.Details!.FirstDetectedUtc == first && edit.Details.LastDetectedUtc == last && edit.SourceUtc == first && edit.ObservedUtc > last,
                "first/last callback detection remains separate from publication time");
            // The content never changed, so before and after must equal the indexed entry, and the
            // entity key is built from root and that entry's Id.
            Check(edit.Details.Before == before && edit.Details.After == before && edit.Details.EntityKey == EntityIdentity.Disk(root, false, before!.Id).Value,
                "same-size unchanged timestamps preserve both metadata states and qualified identity");

            // A create/delete pair must not invent metadata for the disappearing
            // object, while the watcher fact still preserves the path.
            string transient = root + "\\brief.txt";
            // The Created callback precedes the Deleted one by 2 ms and no file is ever written,
            // so nothing on disk can supply metadata.
            source.SimulateNotifications(new[]
            {
                (WatcherChangeTypes.Created, transient, null as string, DateTime.UtcNow.AddMilliseconds(-2)),
                (WatcherChangeTypes.Deleted, transient, null as string, DateTime.UtcNow),
            });
            await Wait(() => source.RecentActivities(120).Count(a => a.Path == transient) == 2, "brief create-delete");
            WorldActivity[] shortLived = source.RecentActivities(120).Where(a => a.Path == transient).ToArray();
            Check(shortLived.Any(a => a.Kind == ActivityKind.Added) && shortLived.Any(a => a.Kind == ActivityKind.Deleted) && source.Get(transient) is null,
                "brief create-delete retains both facts without inventing an indexed file");
            Check(shortLived.All(a => a.Details is { Before: null, After: null, EntityKey: null, OriginalPath: { } original } && original == transient),
                "brief object keeps original path and explicit unknown metadata/identity");

            string moved = root + "\\moved_📁.txt";
            // A real move, so the index must keep the seed's Id under the new name and record a
            // Renamed activity.
            File.Move(path, moved);
            await Wait(() => source.Get(moved)?.Id == before!.Id && source.RecentActivities(120).Any(a => a.Kind == ActivityKind.Renamed && a.Path == moved), "observed Unicode move");
            WorldActivity rename = source.RecentActivities(120).First(a => a.Kind == ActivityKind.Renamed && a.Path == moved);
            Check(rename.Details is { Before.Bytes: 4, After.Bytes: 4 } && rename.Details.OriginalOldPath == path && rename.Details.OriginalPath == moved &&
                  rename.Details.Before.Id == before.Id && rename.Details.After.Id == before.Id,
                "rename retains both endpoints and stable before/after identity");

            File.Delete(moved);
            await Wait(() => source.Get(moved) is null && source.RecentActivities(120).Any(a => a.Kind == ActivityKind.Deleted && a.Path == moved), "observed delete");
            WorldActivity deleted = source.RecentActivities(120).First(a => a.Kind == ActivityKind.Deleted && a.Path == moved);
            Check(deleted.Details is { Before.Bytes: 4, After: null } && deleted.Details.Before.Id == before.Id,
                "delete preserves indexed tombstone before removing metadata");
            // After the 4-byte seed file is moved and deleted, only hidden.txt remains, so root
            // must report one file and six bytes.
            Check(source.Get(root) is { Files: 1, TotalBytes: 6 }, "notification history leaves final metadata and ancestor totals coherent");

            // Directory renames keep the indexed before endpoint. Restore the
            // directory before the frontier test.
            string branch = root + "\\branch", movedBranch = root + "\\branch_moved";
            // The Id is taken before the move so the wait can confirm the renamed directory keeps
            // the same identity.
            long branchId = source.Get(branch)!.Id;
            Directory.Move(branch, movedBranch);
            await Wait(() => source.Get(movedBranch)?.Id == branchId && source.RecentActivities(120).Any(a => a.Kind == ActivityKind.Renamed && a.Path == movedBranch), "directory rename observations");
            WorldActivity directoryRename = source.RecentActivities(120).First(a => a.Kind == ActivityKind.Renamed && a.Path == movedBranch);
            Check(directoryRename.Details is { Before: { Files: 1, TotalBytes: 6 }, After: { Files: 1, TotalBytes: 6 } },
                "directory observations retain indexed aggregates rather than reporting a false zero-size subtree");
            // Moving branch back puts hidden.txt at its original path, which the frontier checks
            // below use.
            Directory.Move(movedBranch, branch);
            await Wait(() => source.Get(branch)?.Id == branchId, "restore directory location");

            // With this scope the test expects a shallow index: hidden.txt stays out of Get, and a
            // notification for it surfaces as a summary activity at root\branch.
            await source.OpenAsync(root, new DiskScanScope(true, Array.Empty<string>()));
            await Wait(() => source.Status.Phase == "Live", "frontier scan");
            source.SimulateNotifications(new[] { (WatcherChangeTypes.Changed, hidden, null as string, DateTime.UtcNow) });
            await Wait(() => source.RecentActivities(120).Any(a => a.Details?.OriginalPath == hidden), "frontier observation");
            WorldActivity frontier = source.RecentActivities(120).First(a => a.Details?.OriginalPath == hidden);
            // The summary is reported at the branch path, while OriginalPath keeps the real file
            // path and no metadata is resolved.
            Check(frontier.Source == "filesystem-summary" && frontier.Path == root + "\\branch" && frontier.Details is
                  { IsSummary: true, Before: null, After: null, MetadataResolved: false } && source.Get(hidden) is null,
                "frontier activity keeps actual path while metadata stays shallow");

            // The destination was not in an earlier snapshot, but it is still
            // inside the recursive watcher root.  A visible move therefore keeps
            // the origin tombstone without collecting destination metadata.
            string visible = root + "\\frontier.txt", hiddenMove = root + "\\branch\\nested\\moved.txt";
            // Three bytes of content, matched by the Bytes == 3 wait and the Before.Bytes: 3
            // check.
            File.WriteAllText(visible, "new");
            await Wait(() => source.Get(visible)?.Bytes == 3, "scoped visible file");
            File.Move(visible, hiddenMove);
            await Wait(() => source.Get(visible) is null &&
                             source.RecentActivities(120).Any(a => a.Details?.OriginalPath == hiddenMove), "move across scope frontier");
            WorldActivity[] frontierMove = source.RecentActivities(120);
            // Either a Deleted activity at the origin or a Renamed one whose OriginalOldPath is
            // the origin is accepted as the tombstone, as long as it carries the indexed 3 bytes.
            Check(source.Get(hiddenMove) is null &&
                  frontierMove.Any(a => a.Details is { OriginalPath: var original, After: null, IsSummary: true } && original == hiddenMove) &&
                  frontierMove.Any(a => a.Details is { Before.Bytes: 3 } && ((a.Kind == ActivityKind.Deleted && a.Path == visible) || (a.Kind == ActivityKind.Renamed && a.Details.OriginalOldPath == visible))),
                "moves into a shallow branch retain the origin tombstone without collecting destination metadata");

            // Hold a metadata scan open so queue publication is not incidentally
            // serialized by a SQLite write transaction.
            source.TestBatchDelayMilliseconds = 1600;
            // The batch delay is set before reopening so the scan stays in the Scanning phase;
            // Revision > 0 in the wait shows the scan has published some progress first.
            await source.OpenAsync(root, null);
            await Wait(() => source.Status.Phase == "Scanning" && source.Snapshot(null, 100_000).Revision > 0, "delayed metadata scan");
            DateTime observed = DateTime.UtcNow;
            source.SimulateNotifications(new[] { (WatcherChangeTypes.Changed, hidden, null as string, observed) });
            // The 1000 ms timeout is shorter than the 1600 ms batch delay, so the activity must
            // appear while the scan is still running.
            await Wait(() => source.RecentActivities(120).Any(a => a.Details?.LastDetectedUtc == observed), "activity during metadata scan", 1000);
            Check(source.Status.Phase == "Scanning" && source.RecentActivities(120).First(a => a.Details?.LastDetectedUtc == observed).Details!.BeforeIsProvisional,
                "activity publishes while scanning without waiting for reconciliation");
            source.Cancel();
            await Wait(() => source.Status.Phase == "Cancelled", "cancel both workers");
            // Counts activities up to the 10,000 limit so the comparison after the extra
            // notification covers the whole retained history.
            int cancelledCount = source.RecentActivities(10_000).Length;
            source.SimulateNotifications(new[] { (WatcherChangeTypes.Changed, hidden, null as string, DateTime.UtcNow) });
            // 150 ms allows a still-running publisher time to record the notification that the
            // check expects to be dropped.
            await Task.Delay(150);
            Check(source.RecentActivities(10_000).Length == cancelledCount, "cancel stops notification publisher as well as metadata scanner");
        }

        // Reopening the cache must retain the original observation times and
        // enriched fields.
        using (DiskSource source = new(cache, null))
        {
            await source.OpenAsync(root, null);
            await Wait(() => source.Status.Phase == "Live", "reopen enriched cache", 5000);
            // Single by Id also shows reopening does not record a second copy of the earlier edit.
            WorldActivity reopened = source.RecentActivities(10_000).Single(a => a.Id == edit.Id);
            Check(reopened.Details == edit.Details && reopened.SourceUtc == edit.SourceUtc && reopened.ObservedUtc == edit.ObservedUtc,
                "reopening cache retains original observation times and enriched fields without refreshing activity");
        }
        // Persistence checks use their own directory under home, with the captured edit as the
        // sample activity.
        CheckPersistence(home, root, edit);
        Console.WriteLine($"Filesystem observation checks: {checks} passed.");
    }

    private static void Execute(string database, string sql)
    {
        using SqliteConnection connection = new(new SqliteConnectionStringBuilder { DataSource = database, Pooling = false }.ToString());
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static void CheckPersistence(string home, string root, WorldActivity sample)
    {
        string rootDirectory = Path.Combine(home, "persistence");
        // The cache sits under roots inside rootDirectory, the directory later handed to
        // ImportLegacyCaches.
        string cache = Path.Combine(Path.Combine(rootDirectory, "roots"), "legacy.sqlite");

        // Both activity tables must migrate independently. The disk table first
        // holds a row without details and then loses its additive column.
        using (DiskStore store = new(cache, root, false)) store.Record(sample with { Details = null });
        // Dropping the column after a row exists leaves a table without details that the next
        // store open must extend again.
        Execute(cache, "ALTER TABLE activities DROP COLUMN details");
        using (SessionActivityStore session = new(rootDirectory))
        {
            session.ImportLegacyCaches(rootDirectory);
            Check(session.Read(120).Single().Activity.Details is null, "root-independent import reads old schema without details");
        }
        // The session table also loses details, so both tables have to add the column back on
        // their own.
        Execute(Path.Combine(rootDirectory, "session-activity.sqlite"), "ALTER TABLE session_activity DROP COLUMN details");

        using (DiskStore store = new(cache, root, false))
        {
            // Reopening DiskStore adds the column back while the row written before the drop keeps
            // null details.
            Check(store.Activities(120).Single().Details is null, "disk additive migration leaves legacy history unchanged");
            store.Record(sample);
            Check(store.Activities(120).First().Details == sample.Details, "disk SQLite details round-trip exactly");

            using SessionActivityStore session = new(rootDirectory);
            session.ImportLegacyCaches(rootDirectory);
            // The second import must bring in the newly recorded enriched row next to the earlier
            // one without details, giving two rows.
            Check(session.Read(120).Length == 2 && session.Read(120).Count(a => a.Activity.Details is not null) == 1,
                "session additive migration/import preserves legacy and enriched rows");
            // Importing again must not add rows, since rows are deduplicated by their originating
            // event ID.
            session.ImportLegacyCaches(rootDirectory);
            Check(session.Read(120).Length == 2, "legacy cache import remains deduplicated by originating event ID");

            DateTime now = DateTime.UtcNow;
            // 10,010 rows are written, ten over the 10,000 retention limit, so the store must
            // discard the excess.
            WorldActivity[] enriched = Enumerable.Range(0, 10_010).Select(i => new WorldActivity(
                0, ActivityKind.Modified, root, null, now, now, "retention", "", sample.Details)).ToArray();
            store.RecordBatch(enriched);
            Check(store.Activities(10_000).Length == 10_000, "enriched activity batches keep 10,000-event disk retention");
            // Appending 10,000 rows on top of the two imported ones exceeds the limit, so the read
            // is expected to return exactly 10,000.
            session.Append("retention", store.Activities(10_000), root);
            Check(session.Read(10_000).Length == 10_000, "enriched activity keeps 10,000-event combined retention");
        }
    }
}
