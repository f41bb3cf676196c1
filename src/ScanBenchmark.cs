/*
 * Times how long a DiskSource takes to fill from a folder until it goes live, repeated for the
 * requested number of runs, with each run using its own store under a throwaway subfolder of the
 * runtime folder. Each run opens the source with a full scope and polls its Status every quarter
 * second. Optionally, a background reader takes snapshots and queries at the same time. After each
 * run it prints totals, the cost of one view, memory and phase timings. Those timings are read
 * from static tick counters on DiskStore and DiskSource, which it then resets so the next run
 * starts from zero. Cleanup releases SQLite pools before deleting the folder.
 */
using System.Diagnostics;
using System.IO;

namespace BrariVo;

/// <summary>Timing of a fill against a volume, without the windows.</summary>
public static class ScanBenchmark
{
    public static async Task RunAsync(string runtime, string folder, int runs, bool fed = false, bool noFeed = false, bool withViews = false)
    {
        // Eight hex characters of a new GUID keep concurrent benchmarks from sharing a store; the
        // folder is removed in the finally block.
        string own = Path.Combine(runtime, "scan-benchmark-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            for (int run = 1; run <= runs; run++)
            {
                int views = 0;
                double querying = 0;
                int queries = 0;
                using var viewing = new CancellationTokenSource();
                using DiskSource source = new(own);
                // fed takes precedence when both flags are set; with neither set, Feed keeps
                // whatever the source starts with.
                if (fed) source.Feed = new WalkFeed(Paths.Normalize(folder));
                else if (noFeed) source.Feed = null;
                var stopwatch = Stopwatch.StartNew();
                // report only paces the progress lines and restarts every ten seconds, while
                // stopwatch keeps measuring the whole run.
                var report = Stopwatch.StartNew();
                await source.OpenAsync(folder, DiskScanScope.Full);
                var reader = !withViews ? Task.CompletedTask : Task.Run(async () =>
                {
                    // Views as a reader takes them, every quarter of a second, and now and
                    // then the first page of files ordered by size, at least ten seconds and
                    // ten times its last measured cost apart.
                    var since = Stopwatch.StartNew();
                    double lastCost = 0;
                    while (!viewing.IsCancellationRequested)
                    {
                        source.Snapshot(null, 100_000);
                        views++;
                        // lastCost starts at 0, so the first query comes after ten seconds; if a
                        // query then takes 2s, the next waits max(10, 20) = 20s.
                        if (since.Elapsed.TotalSeconds >= Math.Max(10, lastCost * 10))
                        {
                            var timing = Stopwatch.StartNew();
                            source.Query(new FilterQuery(), 0, 100, FilterField.Size, true, default);
                            lastCost = timing.Elapsed.TotalSeconds;
                            querying += lastCost;
                            queries++;
                            since.Restart();
                        }
                        // Cancelling wakes the delay early; the exception is swallowed so the loop
                        // ends through its condition.
                        try { await Task.Delay(250, viewing.Token); }
                        catch (OperationCanceledException) { }
                    }
                });
                DiskStatus status;
                while (true)
                {
                    status = source.Status;
                    // These four phases end the wait; every other phase keeps the loop polling.
                    if (status.Phase is "Live" or "Error" or "Monitoring unavailable" or "Cancelled") break;
                    await Task.Delay(250);
                    if (report.Elapsed.TotalSeconds >= 10)
                    {
                        Console.WriteLine($"  {stopwatch.Elapsed.TotalSeconds:0}s: {status.Phase}, {status.Entries:N0} entries");
                        report.Restart();
                    }
                }
                // The reader is stopped and awaited before printing, so views, queries and
                // querying no longer change.
                viewing.Cancel();
                await reader;
                if (withViews) Console.WriteLine($"  read {views:N0} views and {queries} file pages ({querying:0.0}s) while it filled");
                // Dividing by at least 0.001s avoids a division by zero on an instant run; bytes
                // are shown in decimal gigabytes.
                Console.WriteLine($"run {run}: {folder}: {status.Phase}, {status.Entries:N0} entries, {status.Bytes / 1e9:0.00} GB, {status.Errors:N0} errors, " +
                    $"scan {status.ScanSeconds:0.0}s, until live {stopwatch.Elapsed.TotalSeconds:0.0}s ({status.Entries / Math.Max(0.001, stopwatch.Elapsed.TotalSeconds):N0}/s), " +
                    $"peak memory {Process.GetCurrentProcess().PeakWorkingSet64 / (1024 * 1024):N0} MB");
                var viewSince = Stopwatch.StartNew();
                int shown = source.Snapshot(null, 100_000).Entries.Length;
                Console.WriteLine($"  the map's view once live: {shown:N0} entries in {viewSince.Elapsed.TotalSeconds:0.00}s");
                // Collecting first makes the working set reflect live data rather than garbage,
                // and Refresh is needed because Process caches its figures.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                var process = Process.GetCurrentProcess();
                process.Refresh();
                Console.WriteLine($"  memory once live: {process.WorkingSet64 / (1024 * 1024):N0} MB");
                // The counters hold Stopwatch ticks, and dividing by Frequency gives seconds;
                // positions 0 to 6 match the labels printed below.
                var phases = DiskStore.ImportTicks.Select(t => (double)t / Stopwatch.Frequency).ToArray();
                Array.Clear(DiskStore.ImportTicks);
                // Exchange reads and zeroes each counter in one atomic step, so the next run
                // starts from zero.
                double finish = (double)Interlocked.Exchange(ref DiskStore.FinishTicks, 0) / Stopwatch.Frequency;
                double endbulk = (double)Interlocked.Exchange(ref DiskStore.EndBulkTicks, 0) / Stopwatch.Frequency;
                var feed = DiskSource.FeedTicks.Select(t => (double)t / Stopwatch.Frequency).ToArray();
                Array.Clear(DiskSource.FeedTicks);
                // The listing breakdown is printed only when some feed time was recorded.
                if (feed.Sum() > 0)
                    Console.WriteLine($"  listing: frames {feed[0]:0.0}s, folders {feed[1]:0.0}s, files {feed[2]:0.0}s, staging {feed[3]:0.0}s, running totals {feed[4]:0.0}s, totals {feed[5]:0.0}s, inserting {feed[6]:0.0}s");
                Console.WriteLine($"  import: staging {phases[0]:0.0}s, identities {phases[1]:0.0}s, deltas {phases[2]:0.0}s, counting {phases[3]:0.0}s, merging {phases[4]:0.0}s, totals {phases[5]:0.0}s, commits {phases[6]:0.0}s; identity index and checkpoint {endbulk:0.0}s; final reconciliation {finish:0.0}s");
            }
        }
        finally
        {
            // Pooled SQLite connections can keep database files open and block the delete; an
            // IOException from the delete is ignored so it cannot replace an exception from the
            // run.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try { Directory.Delete(own, true); } catch (IOException) { }
        }
    }
}
