/*
 * Runs end-to-end checks of DiskSource on a temporary tree with three branches: deep, which holds
 * app.exe; side; and other\hidden. It opens the tree with a scan scope aimed at deep, widens the
 * scope, narrows it again, switches to a full scan and back, and then cancels. It then uses the
 * TestBeforeStart and TestSnapshotRead hooks to cancel while an open or a snapshot read is held.
 * Last, it imports a list that cancels itself partway through into a DiskStore and checks that
 * nothing from it stays. Check counts passes or throws, Eventually polls for a condition, and a
 * finally block deletes the whole tree.
 */
using System.Diagnostics;

namespace BrariVo;

/// <summary>
/// End-to-end model checks for scoped ancestry scans and cancellation ownership. These use the real
/// source discovery code and an isolated cache, then remove both after verification.
/// </summary>
public static class ScanScopeTests
{
    public static async Task RunAsync(string runtime)
    {
        int checks = 0;
        // A failing check throws with its detail, and a passing one adds to the count printed at
        // the end.
        void Check(bool value, string detail) { if (!value) throw new InvalidOperationException("Scope test: " + detail); checks++; }
        // A fresh folder named by a GUID keeps each run apart from the others, and the finally
        // block deletes it together with the cache inside it.
        string owned = Path.Combine(runtime, "scope-tests-" + Guid.NewGuid().ToString("N"));
        // deep and side share the linked parent, and other\hidden is a separate branch, so the
        // scope can separate ancestors of a target from unrelated branches.
        string root = owned + "\\world", deep = root + "\\linked\\deep", side = root + "\\linked\\side", other = root + "\\other\\hidden";
        Directory.CreateDirectory(deep); Directory.CreateDirectory(side); Directory.CreateDirectory(other);
        File.WriteAllText(root + "\\root.txt", "root"); File.WriteAllText(deep + "\\app.exe", "app");
        File.WriteAllText(side + "\\side.txt", "side"); File.WriteAllText(other + "\\hidden.txt", "hidden");
        try
        {
            using var source = new DiskSource(owned + "\\cache");
            // This scope names only deep as a target and is reused later to narrow the view again.
            var scope = new DiskScanScope(true, [deep], false);
            Check(!scope.Enumerates(Paths.Parent(root), root), "scope cannot enumerate outside the selected root");
            await source.OpenAsync(root, scope);
            await Eventually(() => source.Status.Phase == "Live", "initial scoped scan");
            Check(source.Get(deep + "\\app.exe") != null && source.Get(side + "\\side.txt") == null && source.Get(other + "\\hidden.txt") == null,
                "only executable ancestors and immediate contents are enumerated");
            Check(source.Get(side) is { IsUnscanned: true } && source.Get(root + "\\other") is { IsUnscanned: true }, "unrelated branches remain inspectable frontiers");
            // Two files are counted here, root.txt and app.exe, because only root, linked and deep
            // on the path to the target are enumerated.
            Check(source.Status is { Files: 2, ProcessPathsOnly: true, Provisional: true }, "scoped totals explicitly remain partial");
            Check(!source.Snapshot(root, 100000).Entries.Any(e => e.Path == other), "unexpanded descendants are absent from scene snapshot");
            File.WriteAllText(other + "\\new.txt", "new");
            // The write lands inside an unscanned branch, so it shows up only as activity
            // summarised on root\other.
            await Eventually(() => source.RecentActivities(120).Any(a => a.Path == root + "\\other" && a.Detail.Contains("unscanned")), "shallow branch activity summary");
            Check(source.Get(other + "\\new.txt") == null, "watcher activity does not bypass scan scope");
            Check(source.UpdateScope(new DiskScanScope(true, [deep, other], false)), "new process/focus target schedules reconciliation");
            await Eventually(() => source.Get(other + "\\new.txt") != null && source.Status.Phase == "Live", "new path expansion");
            // The id is kept so that later checks can confirm the same cached entry survives
            // narrowing and a switch between scan modes.
            long stable = source.Get(other + "\\new.txt")!.Id;
            // Four files are counted here: root.txt, app.exe, hidden.txt and new.txt, while
            // side.txt stays unscanned.
            Check(source.Get(other) is { IsUnscanned: false } && source.Status.Files == 4, "new target becomes current while unrelated branch stays shallow");
            source.UpdateScope(scope);
            await Eventually(() => source.Status.Phase == "Live" && source.Get(other) is { IsUnscanned: true }, "collapsed path reconciliation");
            Check(source.Get(other + "\\new.txt")?.Id == stable && !source.Snapshot(root, 100000).Entries.Any(e => e.Path == other + "\\new.txt"),
                "collapsed branch preserves cache without expanding the map");
            await source.OpenAsync(root, null);
            await Eventually(() => source.Status.Phase == "Live" && !source.Status.Provisional, "full scan mode");
            // Five files are counted here, since side.txt joins the four files seen before.
            Check(source.Status is { Files: 5, ProcessPathsOnly: false } && source.Get(side + "\\side.txt") != null, "full mode enumerates every branch");
            await source.OpenAsync(root, scope);
            await Eventually(() => source.Status.Phase == "Live", "scoped cache reopen");
            Check(source.Get(other + "\\new.txt")?.Id == stable && source.Get(side + "\\side.txt") == null, "full/scoped caches remain separate and persistent");
            source.Cancel();
            await Eventually(() => source.Status.Phase == "Cancelled", "cancelled scoped collector");
            // After Cancel, UpdateScope must return false instead of starting a new scan.
            Check(!source.UpdateScope(new DiskScanScope(true, [other], false)), "new process targets cannot restart a cancelled collector");

            // Exercise the component-owned barrier, including a slow/hanging entry callback and
            // cancellation while that callback is the active collector.
            var entering = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The hook reports that the open has reached it and then waits for release, so the
            // open is held mid-start while Cancel runs.
            source.TestBeforeStart = async () => { entering.SetResult(); await release.Task; };
            Task opening = source.OpenAsync(root, scope);
            await entering.Task;
            // Cancel is timed while the open is still held, and it must return within 200ms
            // without waiting for the hook to finish.
            var cancelTime = Stopwatch.StartNew(); source.Cancel(); cancelTime.Stop();
            release.SetResult();
            bool cancelled = false;
            try { await opening; }
            catch (OperationCanceledException) { cancelled = true; }
            Check(cancelled && source.Status.Phase == "Cancelled" && cancelTime.ElapsedMilliseconds < 200, "cancel aborts a pending open/rescan promptly");
            source.TestBeforeStart = null;
            // The pause gives any queued restart time to appear before the phase is checked again.
            await Task.Delay(200);
            Check(source.Status.Phase == "Cancelled", "pending restart cannot resume after cancellation");
            await source.OpenAsync(root, scope);
            await Eventually(() => source.Status.Phase == "Live", "reopen before contested snapshot");
            using var enteredRead = new ManualResetEventSlim();
            using var releaseRead = new ManualResetEventSlim();
            // The hook signals that the read has begun and then holds it for up to 3 seconds,
            // keeping the snapshot busy.
            source.TestSnapshotRead = () => { enteredRead.Set(); releaseRead.Wait(3000); };
            var reading = Task.Run(() => source.Snapshot(null, 100000));
            try
            {
                Check(enteredRead.Wait(3000), "snapshot owns model read lock");
                var sw = Stopwatch.StartNew();
                // Cancel runs on another thread with a 1-second limit, so a deadlock fails as a
                // timeout instead of hanging the run.
                await Task.Run(source.Cancel).WaitAsync(TimeSpan.FromSeconds(1));
                sw.Stop();
                Check(sw.ElapsedMilliseconds < 200, "cancel does not wait behind a busy snapshot read");
                Console.WriteLine($"Cancel while snapshot blocked: {sw.Elapsed.TotalMilliseconds:0.00}ms.");
            }
            finally { releaseRead.Set(); source.TestSnapshotRead = null; await reading; }
            await Eventually(() => source.Status.Phase == "Cancelled", "contested cancellation completes");

            using var cancellation = new CancellationTokenSource();
            string rollbackPath = owned + "\\rollback.sqlite";
            using var rollback = new DiskStore(rollbackPath, root);
            bool cancelledImport = false;
            // The entries cancel the token after the first one is yielded, so the import is
            // stopped with partial.txt already handed over.
            try { rollback.Import(new CancellingEntries(root, cancellation), 1, cancellation.Token); }
            catch (OperationCanceledException) { cancelledImport = true; }
            Check(cancelledImport && rollback.Count == 1 && rollback.Get(root + "\\partial.txt") == null, "cancelled import rolls back metadata and in-memory counters atomically");
        }
        finally { Directory.Delete(owned, true); }
        Console.WriteLine($"PASS {checks} scope/cancellation checks.");
    }

    /// <summary>
    /// Supplies two entries built on demand, and enumerating them cancels the token between the
    /// first and the second.
    /// </summary>
    private sealed class CancellingEntries(string root, CancellationTokenSource cancellation) : IReadOnlyList<DiskEntry>
    {
        public int Count => 2;
        public DiskEntry this[int index] => new(0, root + "\\" + (index == 0 ? "partial" : "cancelled") + ".txt",
            root, "test.txt", false, 1, null, 1, 1, null, false);
        public IEnumerator<DiskEntry> GetEnumerator()
        { yield return this[0]; cancellation.Cancel(); yield return this[1]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    /// <summary>
    /// Checks the condition before waiting, so a condition that already holds returns at once, and
    /// otherwise polls every 25ms.
    /// </summary>
    internal static async Task Eventually(Func<bool> condition, string detail)
    {
        var sw = Stopwatch.StartNew();
        // A timeout after 12 seconds names the step that never settled.
        while (!condition()) { if (sw.ElapsedMilliseconds > 12000) throw new TimeoutException("Scope test: " + detail); await Task.Delay(25); }
    }
}
