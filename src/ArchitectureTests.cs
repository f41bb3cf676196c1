/*
 * Drives the disk source, activity history, scene builder, session controller, UI command queue
 * and settings writer through injected failures and stalls. For each, it checks that the last
 * usable state survives and that other work keeps moving. Every scenario works inside a fresh
 * folder under runtime. Stalls come from test hooks that wait on a ManualResetEventSlim, and each
 * hook is cleared before its gate is released. WaitUntil polls every 25 ms and gives up after 15
 * s, longer than the 12 s the gates wait before throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BrariVo;

// Lifecycle and failure-containment contracts rejected in review. They use the real storage engine and a
// deliberately incompatible database, but no private UI method or generated-artifact comparison.
public static class ArchitectureTests
{
    public static async Task RunAsync(string runtime)
    {
        // The source-control checks run first and must pass before any fixture here is created.
        await SourceControlTests.RunAsync(runtime);
        // A GUID-named folder keeps this run's caches, history and settings apart from files left
        // by earlier runs.
        string owned = Path.Combine(runtime, "architecture-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(owned);
        int checks = 0;
        void Check(bool condition, string detail)
        {
            if (!condition) throw new InvalidOperationException("Architecture: " + detail);
            checks++;
        }
        // Polls because the watched state is only exposed as properties. A condition that stays
        // false throws TimeoutException carrying the given detail.
        static async Task WaitUntil(Func<bool> condition, string detail)
        {
            var timer = Stopwatch.StartNew();
            while (!condition())
            {
                if (timer.ElapsedMilliseconds > 15000) throw new TimeoutException(detail);
                await Task.Delay(25);
            }
        }

        string root = Path.Combine(owned, "root");
        string child = Path.Combine(root, "child");
        string other = Path.Combine(owned, "other");
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(other);
        Directory.CreateDirectory(child);
        File.WriteAllText(Path.Combine(child, "nested.txt"), "nested fixture");
        // kept.txt gives a stable entry whose id is tracked through the failed opens, while child
        // and its nested file are the later focus target.
        File.WriteAllText(Path.Combine(root, "kept.txt"), "fixture");

        // ---- failed cached open must not invalidate the source that is still painting ---------
        string cache = Path.Combine(owned, "cache");
        using (var disk = new DiskSource(cache))
        {
            await disk.OpenAsync(root);
            await WaitUntil(() => disk.Status.Phase == "Live", "initial scan");
            long identity = disk.Get(Path.Combine(root, "kept.txt"))!.Id;
            // Plants a non-database file where the cache for other would live, so opening other
            // fails inside SQLite after root is already live.
            File.WriteAllText(Path.Combine(cache, "roots", DiskCacheIdentity.For(other, false) + ".sqlite"),
                "intentionally invalid database fixture");
            bool rejected = false;
            try { await disk.OpenCachedAsync(other); }
            catch (SqliteException) { rejected = true; }
            // The prior root must still be reported, and the id captured before the failure must
            // still resolve to the same name.
            Check(rejected && disk.Status.Root == root && disk.GetById(identity)?.Name == "kept.txt",
                "failed cache replacement preserves the readable prior source");
            rejected = false;
            // A live open of other reaches the same broken cache file, so it must fail the same
            // way.
            try { await disk.OpenAsync(other); }
            catch (SqliteException) { rejected = true; }
            Check(rejected && disk.Snapshot(maxRecords: 100000).Entries.Any(e => e.Id == identity),
                "failed live replacement preserves cached identities");
            // Reopening root on the same instance shows that a failed candidate leaves nothing
            // blocking a later open.
            await disk.OpenAsync(root);
            await WaitUntil(() => disk.Status.Phase == "Live", "reopen after failed candidate");
            Check(disk.GetById(identity) is not null, "reopening recovers without restarting the application");
        }
        // Reaching this line means disposing the source after two failed opens threw nothing; the
        // Check only counts that.
        Check(true, "failed replacements leave shutdown safe");

        // ---- durable delivery is at-least-once, duplicate-safe, and explicit about loss ------
        using (var history = new SessionActivityStore(Path.Combine(owned, "history")))
        {
            var observed = DateTime.UtcNow.AddMinutes(-1);
            // Every event shares one observation time, one second after its occurrence time, so a
            // retry that restamps events would be caught below.
            WorldActivity Event(long id) => new(id, ActivityKind.Modified, "fixture", null, observed.AddSeconds(-1),
                observed, "test", "event-" + id);
            var outbox = new ActivityOutbox("test");
            // The same event id under two keys, a and b, gives two separate appends.
            outbox.Enqueue("a", new[] { Event(1) });
            outbox.Enqueue("b", new[] { Event(1) });
            int appends = 0;
            history.TestBeforeAppend = () =>
            {
                // The first append commits and the second throws, leaving history holding one of
                // the two batches.
                if (++appends == 2) throw new IOException("injected unavailable storage");
            };
            bool failed = false;
            try { outbox.Flush(history); }
            catch (IOException) { failed = true; }
            // Both batches stay pending, not just the uncommitted one, so the retry re-sends a
            // batch that is already stored.
            Check(failed && outbox.PendingCount == 2 && history.Read().Length == 1,
                "partial delivery retains the complete retry batch");
            history.TestBeforeAppend = null;
            outbox.Flush(history);
            // Two stored entries rather than three, so the already committed batch was not
            // appended again.
            Check(history.Read().Length == 2 && outbox.PendingCount == 0,
                "retry deduplicates already committed events and delivers the remainder");
            Check(history.Read().All(e => e.Activity.ObservedUtc == observed),
                "retry preserves original observation times");

            // 10010 events in descending id order against a pending limit of 10000, so 10 must be
            // dropped and reported as a gap.
            outbox.Enqueue("bulk", Enumerable.Range(1, 10010).Reverse().Select(i => Event(i)));
            Check(outbox.PendingCount == 10000, "pending delivery stays bounded during storage outages");
            // Flush returns true while more remains, so the loop drains every chunk.
            while (outbox.Flush(history)) { }
            var recent = history.Read(10000);
            Check(recent.Any(e => e.Activity.Source == "history" &&
                e.Activity.Kind == ActivityKind.Gap && e.Activity.Detail.Contains("10 observations omitted")),
                "overflow produces an explicit durable loss notice");
            // The highest id comes first in the input, so its presence shows no chunk was skipped
            // when later chunks held lower ids.
            Check(recent.Any(e => e.Activity.Detail == "event-10010"),
                "descending input batches do not skip older chunks through cursor advancement");
        }

        // ---- memory residency is bounded by the currently keep-able source -------------------
        var builder = new SceneBuilder();
        // An empty, stopped process snapshot keeps each scene down to disk content only.
        var process = new ProcessSnapshot(0, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Stopped",
            null, 0);
        for (int i = 0; i < 2000; i++)
        {
            string folder = Path.Combine(root, "folder-" + i);
            string file = Path.Combine(folder, "file");
            var status = new DiskStatus("Cached", root, 2, 1, 1, 0, 0, true, null, 0, false);
            // Ids i*2+1 and i*2+2 stay unique across iterations: i = 0 gives 1 and 2, and i = 1
            // gives 3 and 4.
            var entries = new[]
            {
                new DiskEntry(i * 2 + 1, folder, root, "folder", true, 0, null, 1, 1, null, false),
                new DiskEntry(i * 2 + 2, file, folder, "file", false, 1, null, 1, 1, null, false)
            };
            var disk = new DiskSnapshot(i, root, folder, entries, Array.Empty<WorldActivity>(), status);
            // Each iteration focuses a new folder, and two builds of the same input must give
            // equal items. This shows evicting older layouts never moves the one in use.
            var cpu = builder.Build(disk, process, AreaMetric.Bytes, false, new CameraState(), 1600, 960, 0,
                DateTime.UtcNow);
            var warm = builder.Build(disk, process, AreaMetric.Bytes, false, new CameraState(), 1600, 960, 0,
                DateTime.UtcNow);
            if (!cpu.Items.SequenceEqual(warm.Items)) throw new InvalidOperationException("Active layout moved during eviction");
        }
        // After 2000 distinct folders, at most two layouts and two expansions may remain cached.
        Check(builder.CachedLayoutCount <= 2 && builder.ExpansionCount <= 2,
            "layout caches retain only the bounded current source view across 2000 folders");
        Check(true, "cache eviction leaves unchanged active geometry stable");

        // ---- slow cached disk preparation cannot freeze processes, scenes, or its recovery ----
        using (var session = new SessionController(Path.Combine(owned, "session")))
        {
            session.Settings.ProcessPathsOnly = false;
            await session.StartAsync();
            await session.OpenFolderAsync(root);
            // Both a live disk phase and a first process revision are needed, so the revision
            // comparisons during the stall have a baseline.
            await WaitUntil(() => session.Status.Phase == "Live" && session.ProcessSnapshot.Revision > 0,
                "source publication");

            using var entered = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            session.TestSnapshotRead = () =>
            {
                entered.Set();
                // The gate waits at most 12 s, so a stuck test ends in a timeout instead of
                // hanging the reader for good.
                if (!release.Wait(12000)) throw new TimeoutException("disk gate");
            };
            try
            {
                await WaitUntil(() => entered.IsSet, "blocked disk reader");
                long previous = session.ProcessSnapshot.Revision;
                // Drains any scene already pending, so the next non-null result is one built while
                // the disk reader is held.
                session.TakePendingScene();
                await WaitUntil(() => session.ProcessSnapshot.Revision > previous &&
                    session.TakePendingScene() is not null, "independent process/scene publication");
                Check(true, "process snapshots and scenes advance while disk preparation is blocked");
                await WaitUntil(() => session.Status.Phase.Contains("preparation delayed"), "cached freshness label");
                // While the reader is held, the session must name the delay in its phase and mark
                // its data provisional.
                Check(session.Status.Provisional, "stalled disk preparation is explicitly provisional");
            }
            finally
            {
                // Clearing the hook before releasing the gate keeps the next disk read from
                // blocking again.
                session.TestSnapshotRead = null;
                release.Set();
            }
            await WaitUntil(() => session.Status.Phase == "Live", "disk preparation resumes");
            Check(true, "disk freshness recovers when preparation resumes");

            // The slow-UI path must be equally independent from durable storage itself: a storage
            // stall in one source publication cannot starve scene or process publication.
            using var historyEntered = new ManualResetEventSlim();
            using var historyRelease = new ManualResetEventSlim();
            session.ActivityStore.TestBeforeAppend = () =>
            {
                historyEntered.Set();
                if (!historyRelease.Wait(12000)) throw new TimeoutException("history gate");
            };
            // The blocked append runs on the thread pool, so this method can keep polling session
            // revisions.
            var blockedWrite = Task.Run(() => session.ActivityStore.Append("fixture",
                new[] { new WorldActivity(1, ActivityKind.Gap, "", null, DateTime.UtcNow, DateTime.UtcNow, "test", "") }));
            try
            {
                await WaitUntil(() => historyEntered.IsSet, "blocked history writer");
                long previous = session.ProcessSnapshot.Revision;
                session.TakePendingScene();
                await WaitUntil(() => session.ProcessSnapshot.Revision > previous &&
                    session.TakePendingScene() is not null, "scene during history stall");
                Check(true, "history storage cannot stall scene/source publication");
            }
            finally
            {
                session.ActivityStore.TestBeforeAppend = null;
                historyRelease.Set();
                // Awaiting the write lets the released append finish before the session is
                // disposed.
                await blockedWrite;
            }

            // ---- The visible frame queues side effects; they execute after drawing completes, in
            //      FIFO order, without blocking Dear ImGui's synchronous frame delegate. In
            //      particular, a pending Apply cannot hide a later Stop or cancel command forever.
            using var ui = new CompactUi(session, () => { }, () => { }, () => { });
            var order = new List<int>();
            // RunContinuationsAsynchronously keeps SetResult from running the first command's
            // remainder inline on this thread, so 2 is added only by the awaited dispatch.
            var finish = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            ui.Run(async () => { order.Add(1); await finish.Task; order.Add(2); });
            ui.Run(() => { order.Add(3); return Task.CompletedTask; });
            Check(order.Count == 0, "drawing only queues commands");
            var dispatch = ui.DispatchCommandsAsync();
            // Command 1 is still waiting on finish, yet command 3 has already run, so dispatch
            // starts each command without waiting for the previous one to complete.
            Check(order.SequenceEqual(new[] { 1, 3 }),
                "a pending command cannot prevent later Stop/cancel commands from starting");
            finish.SetResult();
            await dispatch;
            Check(order.SequenceEqual(new[] { 1, 3, 2 }), "deferred commands retain their asynchronous continuations");

            // ---- Successful scene publication cannot replace the retained usable source with an
            //      empty failed open, and it keeps navigation and selection intact.
            File.WriteAllText(Path.Combine(owned, "session", "roots", DiskCacheIdentity.For(other, false) + ".sqlite"),
                "invalid fixture");
            session.SetFocus(root);
            // The key comes from kept.txt's disk id under root, so it names an entity that only
            // exists if root's source is retained.
            string? key = EntityIdentity.Disk(root, false, session.Disk.Get(Path.Combine(root, "kept.txt"))!.Id).Value;
            session.SetSelection(key);
            await session.OpenFolderAsync(other);
            // The failed open of other must fall back to root instead of leaving an empty source.
            await WaitUntil(() => session.Status.Root == root, "failed transition fallback");
            Check(session.Focus == root && session.SelectedKey == key && session.Status.Provisional,
                "session failure keeps the previous navigation and labels retained data provisional");
            await session.RescanAsync();
            await WaitUntil(() => session.Status.Phase == "Live", "rescan after failed transition");
            Check(session.SelectedKey == key, "session rescan recovers without losing the retained selection");

            // ---- A source revision is not a viewport revision, and selection is not a layout one.
            await session.SetProcessMonitoringAsync(false);
            session.SetFocus(child);
            SceneSnapshot? focusedScene = null;
            await WaitUntil(() =>
            {
                // TakePendingScene can return null between publications, so the last non-null
                // scene is kept.
                focusedScene = session.TakePendingScene() ?? focusedScene;
                return focusedScene?.Focus == child;
            }, "focus with no other source revisions");
            Check(focusedScene!.Items.Any(e => e.Path == child),
                "a prepared focus change rebuilds the scene even when the disk revision stays unchanged");
        }

        // ---- settings/workspace writes are coalesced and never block the UI producer ----------
        string settingsRoot = Path.Combine(owned, "settings");
        using (var writer = new SettingsWriter(settingsRoot, _ => { }))
        {
            var settings = new UserSettings { TrailSeconds = 1 };
            var workspace = new WorkspaceState();
            // Request captures the settings at this point, so changing them to 2 afterwards must
            // not reach the file that Flush writes.
            writer.Request(settings, workspace);
            settings.TrailSeconds = 2;
            writer.Flush();
            Check(UserSettings.Load(settingsRoot).TrailSeconds == 1,
                "writes use captured settings rather than a mutable live object");
            using var entered = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            writer.TestBeforeWrite = () =>
            {
                entered.Set();
                if (!release.Wait(12000)) throw new TimeoutException("settings gate");
            };
            writer.Request(settings, workspace);
            try
            {
                await WaitUntil(() => entered.IsSet, "blocked settings write");
                var clock = Stopwatch.StartNew();
                // 100 requests while a write is held, and each must return at once instead of
                // waiting behind it.
                for (int i = 0; i < 100; i++)
                {
                    settings.TrailSeconds = i / 100f;
                    writer.Request(settings, workspace);
                }
                // The limit is 200 ms for all 100 requests together.
                Check(clock.ElapsedMilliseconds < 200, "settings changes do not wait for a blocked filesystem write");
            }
            finally { writer.TestBeforeWrite = null; release.Set(); }
        }
        // Disposing the writer flushes the last request, made with i = 99, so TrailSeconds is 99 /
        // 100f = 0.99f.
        Check(UserSettings.Load(settingsRoot).TrailSeconds == 0.99f,
            "shutdown flushes the latest coalesced settings");
        Console.WriteLine($"PASS {checks} architecture boundary checks.");
    }
}
