/*
 * Builds a synthetic in-memory volume index, then times searches against it while a background
 * task keeps feeding it journal records, and prints and saves the results. Run builds the tree,
 * optionally applies a backlog of journal writes, starts the churn task and runs the six query and
 * sort measurements. After the churn task has stopped, Costs runs its own writer, renamer and
 * second-search threads to time three specific costs. LockProbe samples lock waits during each
 * measurement. All timings go to the console and to a JSON file in the runtime folder.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

public static class SearchChurnBenchmark
{
    /// <summary>
    /// Builds the index, applies journal backlog entries, measures queries under churn and then
    /// Costs, and writes JSON. costsOnly skips the six query measurements and churnOnly skips
    /// Costs.
    /// </summary>
    public static void Run(string runtime, int count = 1_200_000, bool costsOnly = false, bool matchingChurn = true,
        bool churnOnly = false, int journal = 0)
    {
        // Out-of-range sizes are pulled into bounds. For example, 50,000 becomes 100,000, which
        // gives 50 files per leaf folder.
        count = Math.Clamp(count, 100_000, 8_000_000);
        var basis = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        // 2000 leaf folders (200 projects × 10 parts) share the files evenly. Any remainder of
        // count is dropped, so 1,201,999 gives 600 per leaf and 1,200,000 files.
        int perLeaf = count / 2000;
        // Id 5 is the root. Project folders use ids 100–299, leaf folders 1000–2999 and files from
        // 100000 up, and later code rebuilds parents from these ranges.
        var index = new VolumeIndex(@"B:\", 5UL);
        var indexed = Stopwatch.StartNew();
        index.Build(each =>
        {
            // A shallow tree with real (non-alphabetical) names. Every three-hundredth name mentions "blender"
            // so the queries have honest matches to find while the index is reordered underneath them
            for (int a = 0; a < 200; a++)
            {
                // Project a gets id 100 + a under the root, for example a = 42 gives id 142.
                ulong folder = (ulong)(100 + a);
                each(new UsnEntry(folder, 5, $"project-{a:D3}", true, 0, 0, 0, basis));
                for (int sub = 0; sub < 10; sub++)
                {
                    // Leaf ids are 1000 + a × 10 + sub, so project 42, part 3 gives 1423. This
                    // makes a leaf's project id 100 + (leaf − 1000) / 10, which the renames rely
                    // on.
                    ulong leaf = (ulong)(1000 + a * 10 + sub);
                    each(new UsnEntry(leaf, folder, $"part-{sub:D2}", true, 0, 0, 0, basis));
                    for (int k = 0; k < perLeaf; k++)
                    {
                        // n runs contiguously over 0..files−1 in leaf order, so a file's leaf is
                        // always 1000 + n / perLeaf. Every later rewrite of file n recomputes its
                        // parent this way.
                        int n = (a * 10 + sub) * perLeaf + k; var name = NameOf(n);
                        // Modified values here are deliberately unordered so the first modified sort still has
                        // real work to do rather than reading an almost build-ordered array
                        each(new UsnEntry((ulong)(100000 + n), leaf, name, false, 0, 0, 0,
                            basis + (long)((ulong)n * 7919UL % (ulong)count) * 10_000_000));
                    }
                }
            }
        }, fallback: true);
        indexed.Stop();

        // Matches the n range produced by the build, so random picks below files always name an
        // existing file.
        int files = 2000 * perLeaf;
        // A journal that has grown since the index was built, spread across the drive: new files in the
        // folders and rewrites of files that already exist
        var afterMountWrites = Stopwatch.StartNew();
        // Each backlog step creates one new file with id 20,000,000 + k and rewrites one existing
        // file. With journal = 0 nothing runs.
        for (int k = 0; k < journal; k++)
        {
            ulong leaf = (ulong)(20_000_000 + k);
            // Spreads new files over leaf folders 1000–2999. For k = 1 this is 1000 + 7919 % 2000
            // = 2919.
            ulong folder = (ulong)(1000 + (k * 7919) % 2000);
            // k % 5 == 1 gives a .dll, k % 10 == 4 a .png and the rest .tmp. For example, k = 4
            // gives frame-000004.png.
            var name = k % 5 == 1 ? $"out-{k:D6}.dll" : k % 10 == 4 ? $"frame-{k:D6}.png" : $"obj-{k:D6}.tmp";
            index.Apply(new UsnEntry(leaf, folder, name, false, 0x100, 0, 0, 0));
            index.RepairModified(leaf, basis + k * 10_000_000L);
            // Multiplying by 104,729 and reducing modulo files scatters the rewrites over the
            // whole drive. The long arithmetic keeps the product from overflowing.
            int n = (int)((long)k * 104_729 % files);
            index.Apply(new UsnEntry((ulong)(100_000 + n), (ulong)(1000 + n / perLeaf), NameOf(n), false, 0x80000002, 0, 0, 0));
            // Build stamps are basis plus fewer than count seconds, so count + k seconds makes
            // each rewritten file newer than every built file.
            index.RepairModified((ulong)(100_000 + n), basis + ((long)count + k) * 10_000_000L);
        }
        if (journal > 0) Console.WriteLine($"Change layer: {journal:N0} created files and {journal:N0} written in {afterMountWrites.Elapsed.TotalSeconds:0.0} s.");
        // A forced, compacting gen-2 collection clears the build's garbage before any timing
        // starts.
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

        var stop = new CancellationTokenSource();
        try
        {
            // Written by the churn task with Interlocked.Add and read with Interlocked.Read after
            // that task ends.
            long applied = 0;
            // A thread playing at roughly a desktop's rate: a little file activity every 200 ms, the
            // occasional folder rename or deletion, and (when matchingChurn) a matching .png and .dll
            // actually created and written
            var random = new Random(7);
            // Starts above every build id (at most 8,099,999 when count is clamped to 8,000,000).
            // Each tick takes several ids from it.
            ulong next = 9_000_000;
            ulong? lastFolder = null; var lastFiles = new Queue<ulong>();
            int renames = 0;
            // Matching files that exist from here, so that later writes find something to act on
            var created = new Queue<(ulong Leaf, ulong Parent, string Name)>();
            var churn = Task.Run(() =>
            {
                // WaitOne at the end of a tick returns as soon as the token is cancelled, so the
                // loop exits promptly.
                for (int tick = 1; !stop.IsCancellationRequested; tick++)
                {
                    // Three rewrites of random existing files per tick, using the same id and
                    // parent formula as the build.
                    for (int k = 0; k < 3; k++)
                    {
                        int n = random.Next(files);
                        var leaf = (ulong)(100000 + n); var parent = (ulong)(1000 + n / perLeaf);
                        var written = NameOf(n);
                        index.Apply(new UsnEntry(leaf, parent, written, false, 0x80000002, 0, 0, 0));
                        index.RepairModified(leaf, 0); index.RepairModified(leaf, DateTime.UtcNow.Ticks);
                    }
                    var body = (ulong)(1000 + random.Next(2000));
                    var file = next++;
                    // Each tick's temporary file is queued. Once more than four are held, the
                    // oldest is deleted, so about four stay alive.
                    lastFiles.Enqueue(file);
                    index.Apply(new UsnEntry(file, body, $"~write{file}.tmp", false, 0x00000100, 0, 0, 0));
                    if (lastFiles.Count > 4) index.Apply(new UsnEntry(lastFiles.Dequeue(), body, "gone.tmp", false, 0x00000200, 0, 0, 0));
                    // One temporary folder is created under a random project folder each tick, and
                    // the previous tick's folder is deleted. At most one stands at a time.
                    var tempFolder = next++;
                    index.Apply(new UsnEntry(tempFolder, (ulong)(100 + random.Next(200)), $"~tmp{tempFolder}", true, 0x00000100, 0, 0, 0));
                    if (lastFolder is { } gone) index.Apply(new UsnEntry(gone, 5, "gone", true, 0x00000200, 0, 0, 0));
                    lastFolder = tempFolder;
                    // Every tenth tick a random leaf folder is renamed in place under its own
                    // project. For example, leafAt = 1234 renames id 2234 under 223 to
                    // part-04-r{n}.
                    if (tick % 10 == 0)
                    {
                        int leafAt = random.Next(2000);
                        index.Apply(new UsnEntry((ulong)(1000 + leafAt), (ulong)(100 + leafAt / 10), $"part-{leafAt % 10:D2}-r{++renames}", true, 0x2000, 0, 0, 0));
                    }
                    // A matching .png and .dll created and written every tick. Every fifth tick one creation
                    // is renamed to a "-v2" name, every seventh one is renamed to ".bak" and deleted, and old
                    // ones are deleted so the drive keeps its size
                    int matching = 0;
                    if (matchingChurn)
                    {
                        // Both names are formatted before next advances, so they share one number
                        // but get consecutive ids. With next = 9,000,010, render-9000010.png gets
                        // id 9000010 and build-9000010.dll gets 9000011.
                        foreach (var name in new[] { $"render-{next}.png", $"build-{next}.dll" })
                        {
                            var leaf = next++; var parent = (ulong)(1000 + random.Next(2000));
                            index.Apply(new UsnEntry(leaf, parent, name, false, 0x00000100, 0, 0, 0));
                            index.Apply(new UsnEntry(leaf, parent, name, false, 0x80000002, 0, 0, 0));
                            index.RepairModified(leaf, DateTime.UtcNow.Ticks);
                            // Three records per file: two Apply calls and one RepairModified.
                            created.Enqueue((leaf, parent, name)); matching += 3;
                        }
                        if (tick % 5 == 0 && created.TryDequeue(out var grown))
                        {
                            // Every dot is replaced, so render-9000010.png becomes
                            // render-9000010-v2.png. Re-queued names can be renamed again later.
                            var renamed = grown.Name.Replace(".", "-v2.");
                            index.Apply(new UsnEntry(grown.Leaf, grown.Parent, renamed, false, 0x00002000, 0, 0, 0));
                            created.Enqueue((grown.Leaf, grown.Parent, renamed)); matching++;
                        }
                        // Here a file goes out of the queue for good: it is renamed with .bak
                        // appended and then deleted.
                        if (tick % 7 == 0 && created.TryDequeue(out var kept))
                        {
                            index.Apply(new UsnEntry(kept.Leaf, kept.Parent, kept.Name + ".bak", false, 0x00002000, 0, 0, 0));
                            index.Apply(new UsnEntry(kept.Leaf, kept.Parent, kept.Name + ".bak", false, 0x00000200, 0, 0, 0)); matching += 2;
                        }
                        // Keeps at most 400 tracked matching files by deleting the oldest.
                        while (created.Count > 400 && created.TryDequeue(out var old))
                        { index.Apply(new UsnEntry(old.Leaf, old.Parent, old.Name, false, 0x00000200, 0, 0, 0)); matching++; }
                    }
                    Interlocked.Add(ref applied, 8 + matching);
                    stop.Token.WaitHandle.WaitOne(200);
                }
            });

            var results = new List<object>();
            try
            {
                if (!costsOnly)
                {
                    Measure(query: "blender", sort: SearchSort.Name);
                    Measure(query: "blender", sort: SearchSort.Modified);
                    Measure(query: "png", sort: SearchSort.Modified);
                    Measure(query: "png", sort: SearchSort.Name);
                    Measure(query: "dll", sort: SearchSort.Modified);
                    Measure(query: "dll", sort: SearchSort.Name);
                }
            }
            finally
            {
                // Runs even if a measurement throws. The churn task is stopped and awaited before
                // stop is disposed in the outer finally, and before Costs starts its own writers.
                stop.Cancel(); churn.GetAwaiter().GetResult();
            }
            Console.WriteLine($"{files:N0} files indexed in {indexed.Elapsed.TotalSeconds:0.0} s; {Interlocked.Read(ref applied):N0} journal records applied meanwhile" +
                (matchingChurn ? ", including a matching .png and .dll created and written every 200 ms, renames and deletes." : "."));

            // Costs runs only after the churn task has finished, so its figures see only the
            // threads it starts itself.
            var costs = churnOnly ? new List<object>() : Costs(index, 5, leafCount: 2000, perLeaf: perLeaf, files: files);

            Directory.CreateDirectory(runtime);
            // Overwrites the file on each run. PageTwoMs is null where no second page was fetched.
            File.WriteAllText(Path.Combine(runtime, "search-churn-benchmark.json"), JsonSerializer.Serialize(new { Files = files, Results = results, Costs = costs,
                Note = "One synthetic in-memory drive under steady journal churn (date repairs, temporary files and folders, folder renames). In process: no pipe or Windows access checks." }, new JsonSerializerOptions { WriteIndented = true }));

            // One query and sort: a first answer, 40 repeats under the churn and page two
            void Measure(string query, SearchSort sort)
            {
                // The third argument is true for every sort except Name.
                var request = new SearchRequest(query, sort, sort != SearchSort.Name, 0, 300);
                using var probe = new LockProbe(index);
                var clock = Stopwatch.StartNew();
                var answer = Search(request);
                double firstMs = clock.Elapsed.TotalMilliseconds;
                var repeats = new List<double>(); int empty = 0, changed = 0;
                // Snapshots taken after the first answer, so the differences at the end count only
                // the work done during the 40 repeats.
                long queryBuilds = index.QueryBuilds, orderBuilds = index.OrderBuilds;
                for (int i = 0; i < 40; i++)
                {
                    // 100 ms between repeats against a 200 ms churn tick means roughly every other
                    // repeat follows new journal records.
                    Thread.Sleep(100);
                    clock.Restart(); answer = Search(request);
                    repeats.Add(clock.Elapsed.TotalMilliseconds);
                    if (answer.Hits.Length == 0) empty++;
                    if (answer.RevisionExpired) changed++;
                }
                repeats.Sort();
                // With 40 sorted timings, p50 is index 20, p95 is index ceil(38) − 1 = 37, and max
                // is index 39.
                double p50 = repeats[repeats.Count / 2], p95 = repeats[(int)Math.Ceiling(repeats.Count * 0.95) - 1], max = repeats[repeats.Count - 1];
                queryBuilds = index.QueryBuilds - queryBuilds; orderBuilds = index.OrderBuilds - orderBuilds;
                double pageTwoMs = double.NaN;
                if (answer.HasMore)
                {
                    clock.Restart();
                    // Page two continues from the last repeat's answer, not the first, carrying
                    // that answer's cursor, token and revision.
                    var pageTwo = Search(request with { Offset = answer.Offset + answer.Hits.Length, PageCursor = answer.PageCursor, QueryToken = answer.QueryToken, IndexRevision = answer.IndexRevision });
                    pageTwoMs = clock.Elapsed.TotalMilliseconds;
                    if (pageTwo.Hits.Length == 0) empty++;
                }
                Console.WriteLine($"\"{query}\" {sort}: first {firstMs:0} ms; repeats p50 {p50:0.0} ms, p95 {p95:0.0} ms, max {max:0.0} ms; page 2 {pageTwoMs:0} ms; " +
                    $"{empty} empty, {changed} flagged changed; {queryBuilds} rescans, {orderBuilds} whole-drive orders in 40 repeats; {answer.Total:N0}{(answer.TotalCapped ? "+" : "")} matches; {probe.Text}");
                results.Add(new { Query = query, Sort = sort.ToString(), FirstMs = firstMs, P50Ms = p50, P95Ms = p95, MaxMs = max, PageTwoMs = double.IsNaN(pageTwoMs) ? (double?)null : pageTwoMs,
                    Empty = empty, FlaggedChanged = changed, Rescans = queryBuilds, WholeDriveOrders = orderBuilds, answer.Total, probe.LongestMs, probe.Over20, probe.LongestWithGcMs });
            }

            // Searches only this index, with filters that accept everything.
            NameResults Search(SearchRequest request) =>
                IndexSearch.Find([index], request, _ => true, "ready", default, _ => true, null);
        }
        finally { stop.Dispose(); }
    }

    // One name shape for every file: a .blend every three hundred names, a .dll every sixty, a .png every ten
    // and a .dat otherwise
    static string NameOf(int i) => i % 300 == 7 ? $"blender-shot-{i:D7}.blend" : i % 60 == 11 ? $"lib-{i:D7}.dll" : i % 10 == 3 ? $"texture-{i:D7}.png" : $"item-{i:D7}.dat";

    // Every cost, as wall-clock Stopwatch plus GC.CollectionCount observations
    static List<object> Costs(VolumeIndex index, ulong root, int leafCount, int perLeaf, int files)
    {
        // Takes index ceil(n × p) − 1, clamped to the last element, and returns 0 for an empty
        // list. For 40 values p = .5 gives index 19 (one below Run's median) and .95 gives 37.
        double Percentile(List<double> values, double p)
        { var sorted = values.OrderBy(v => v).ToList(); return sorted.Count == 0 ? 0 : sorted[Math.Min(sorted.Count - 1, (int)Math.Ceiling(sorted.Count * p) - 1)]; }
        var costs = new List<object>();
        var random = new Random(11); int renames = 0;

        // Cost A. "ext:png;blend" by Name, repeated 40 times while files are written every 20 ms, a folder is
        // renamed once a second and a second search runs alongside
        var movedQuery = new SearchRequest("ext:png;blend", SearchSort.Name, false, 0, 300);
        var second = new SearchRequest("blender", SearchSort.Name, false, 0, 300);
        // The first timed answer prepares the query. The second request runs once so the
        // background search starts from a prepared state too.
        var first = Stopwatch.StartNew(); Measure(movedQuery); double firstMs = first.Elapsed.TotalMilliseconds;
        Measure(second);
        // Counter snapshots. The index and OrderedSearch counters are reported as differences over
        // Cost A, and the longest-lock figure is reset to zero.
        long movedScans = index.MovedRowsScans; long freshRestarts = OrderedSearch.FreshPageRestarts;
        long costAllocated = 0;
        index.MovedRowsLongestLockMs = 0;
        double applyMax = 0, renameMax = 0, secondMax = 0;
        var costA = new List<double>(); int costEmpty = 0, costChanged = 0;
        using (var stop = new CancellationTokenSource())
        {
            using var probe = new LockProbe(index);
            // Rewrites a random file every 20 ms. It renames a leaf folder on a one-second
            // schedule: adding 1000 keeps the cadence, and if the thread falls behind it catches
            // up one rename per iteration.
            var backgroundMove = Task.Run(() =>
            {
                var clock = Stopwatch.StartNew(); long nextRename = 1000;
                while (!stop.IsCancellationRequested)
                {
                    int n = random.Next(files); long applyStart = Stopwatch.GetTimestamp();
                    index.Apply(new UsnEntry((ulong)(100000 + n), (ulong)(1000 + n / perLeaf), NameOf(n), false, 0x80000002, 0, 0, 0));
                    index.RepairModified((ulong)(100000 + n), 0); index.RepairModified((ulong)(100000 + n), DateTime.UtcNow.Ticks);
                    // applyMax, renameMax and secondMax are written by the background tasks and
                    // read only after they are awaited.
                    applyMax = Math.Max(applyMax, Stopwatch.GetElapsedTime(applyStart).TotalMilliseconds);
                    if (clock.ElapsedMilliseconds >= nextRename)
                    {
                        nextRename += 1000;
                        renameMax = Math.Max(renameMax, Rename(random.Next(leafCount)));
                    }
                    stop.Token.WaitHandle.WaitOne(20);
                }
            });
            var backgroundSearch = Task.Run(() =>
            {
                while (!stop.IsCancellationRequested)
                {
                    long searchStart = Stopwatch.GetTimestamp(); Measure(second);
                    secondMax = Math.Max(secondMax, Stopwatch.GetElapsedTime(searchStart).TotalMilliseconds);
                    stop.Token.WaitHandle.WaitOne(50);
                }
            });
            for (int i = 0; i < 40; i++)
            {
                Thread.Sleep(250);
                // Only the foreground thread's allocations are counted. The total is later divided
                // by 40 to give MB per answer.
                long foreground = GC.GetAllocatedBytesForCurrentThread();
                var search = Stopwatch.StartNew(); var answer = Measure(movedQuery);
                costA.Add(search.Elapsed.TotalMilliseconds); costAllocated += GC.GetAllocatedBytesForCurrentThread() - foreground;
                if (answer.Hits.Length == 0) costEmpty++;
                if (answer.RevisionExpired) costChanged++;
            }
            // Both background tasks must finish before their maxima are read.
            stop.Cancel(); backgroundMove.GetAwaiter().GetResult(); backgroundSearch.GetAwaiter().GetResult();
            Console.WriteLine($"A. \"ext:png;blend\" Name with a folder moved every second: first {firstMs:0} ms; repeats p50 {Percentile(costA, .5):0.0} ms, p95 {Percentile(costA, .95):0.0} ms, " +
                $"max {costA.Max():0.0} ms; {costEmpty} empty, {costChanged} flagged changed; moved-row scans {index.MovedRowsScans - movedScans} (last kept {index.MovedRowsFoldersKept:N0} folders, {index.MovedRowsKept:N0} rows), " +
                $"longest lock hold in them {index.MovedRowsLongestLockMs:0.0} ms; {costAllocated / 40.0 / 1048576:0.0} MB allocated per answer; {OrderedSearch.FreshPageRestarts - freshRestarts} page restarts; {probe.Text}; journal write max {applyMax:0.0} ms, folder move max {renameMax:0.0} ms; second search max {secondMax:0.0} ms");
            costs.Add(new { Change = "A", FirstMs = firstMs, RepeatP50Ms = Percentile(costA, .5), RepeatP95Ms = Percentile(costA, .95), RepeatMaxMs = costA.Max(),
                Empty = costEmpty, FlaggedChanged = costChanged, MovedRowsScans = index.MovedRowsScans - movedScans, index.MovedRowsLongestLockMs,
                probe.LongestMs, probe.Over20, ApplyMaxMs = applyMax, RenameMaxMs = renameMax, SecondSearchMaxMs = secondMax });
        }

        // Cost B. A prepared "texture-0" Modified order, then a burst of 5,000 writes to spread files, each
        // timed on its own, then the next answer and whether it is still newest first
        var preparedQuery = new SearchRequest("texture-0", SearchSort.Modified, true, 0, 300);
        var first1000 = Stopwatch.StartNew(); string firstProbe;
        NameResults first1000Result;
        using (var probe = new LockProbe(index)) { first1000Result = Measure(preparedQuery); firstProbe = probe.Text; }
        firstMs = first1000.Elapsed.TotalMilliseconds; var firstOrders = index.QuerySorts;
        const int burst = 5000; double burstMs = 0, burstMax = 0;
        int preGcs = GC.CollectionCount(2);
        long preAllocated = GC.GetAllocatedBytesForCurrentThread();
        using (var probe = new LockProbe(index))
        {
            long burstStart = DateTime.UtcNow.Ticks;
            for (int i = 0; i < burst; i++)
            {
                // n always ends in 3, so NameOf never reaches its .blend or .dll cases and every
                // pick is a texture .png. For example, i = 1 gives n = 1973. 197 shares no factor
                // with 100,000, so the 5,000 picks are distinct unless they fall back to file 3.
                int n = (int)(i * 197L % 100_000L) * 10 + 3; if (n >= files) n = 3;
                ulong leaf = (ulong)(100000 + n);
                long timed = Stopwatch.GetTimestamp();
                index.Apply(new UsnEntry(leaf, (ulong)(1000 + n / perLeaf), NameOf(n), false, 0x80000002, 0, 0, 0));
                // Stamps rise by 10,000 ticks (1 ms) per write from the burst start, so later
                // writes are newer.
                index.RepairModified(leaf, 0); index.RepairModified(leaf, burstStart + i * 10_000L);
                double ms = Stopwatch.GetElapsedTime(timed).TotalMilliseconds;
                burstMs += ms; burstMax = Math.Max(burstMax, ms);
            }
            long burstAllocated = GC.GetAllocatedBytesForCurrentThread() - preAllocated;
            int burstGcs = GC.CollectionCount(2) - preGcs;
            first1000.Restart();
            var afterBurst = Measure(preparedQuery);
            double afterBurstMs = first1000.Elapsed.TotalMilliseconds;
            // A missing stamp counts as 0. The check passes a pair whose second stamp is 0, so [5,
            // 3, 0] passes but [0, 4] fails.
            var stamps = afterBurst.Hits.Select(h => h.ModifiedUtc == null ? 0 : h.ModifiedUtc.Value.Ticks).ToArray();
            bool newestFirst = stamps.Zip(stamps.Skip(1)).All(pair => pair.First >= pair.Second || pair.Second == 0);
            Console.WriteLine($"B. 5,000 writes to matches of a prepared {Math.Min(100_000, files / 50):N0}-row Modified order (prepared in {firstMs:0} ms, {firstProbe}): burst {burstMs:0} ms in all, longest write {burstMax:0.00} ms, " +
                $"{burstAllocated / 1048576.0:0} MB allocated, {burstGcs} gen-2 collections; {probe.Text}; next answer {afterBurstMs:0} ms, {index.QuerySorts - firstOrders} sorts, newest first {(newestFirst ? "yes" : "NO")}");
            costs.Add(new { Change = "B", Results = first1000Result.Total, PrepareMs = firstMs, BurstMs = burstMs, BurstMaxMs = burstMax, BurstMb = burstAllocated / 1048576.0,
                BurstGen2 = burstGcs, probe.LongestMs, NextAnswerMs = afterBurstMs, Sorts = index.QuerySorts - firstOrders, NewestFirst = newestFirst });
        }
        // Runs four Name-sorted prefix searches before the renames. Cost C's line reports how many
        // prepared queries the index then holds.
        foreach (var memoized in new[] { "texture-0", "texture-1", "texture-2", "texture-3" })
            Measure(new SearchRequest(memoized, SearchSort.Name, false, 0, 300));

        // Cost C. Folder moves under the prepared queries: the first builds the row lookups, the rest reuse them
        var renameLatency = new List<double>(); for (int i = 0; i < 21; i++) renameLatency.Add(Rename(leafCount - 1 - i));
        var rest = renameLatency.Skip(1).ToList();
        Console.WriteLine($"C. Folder renamed with {index.PreparedQueries} prepared queries: first {renameLatency[0]:0.0} ms (builds the row lookups), then p50 {Percentile(rest, .5):0.0} ms, max {rest.Max():0.0} ms");
        costs.Add(new { Change = "C", FirstMs = renameLatency[0], P50Ms = Percentile(rest, .5), MaxMs = rest.Max() });

        return costs;

        NameResults Measure(SearchRequest request) =>
            IndexSearch.Find([index], request, _ => true, "ready", default, _ => true, null);

        // Same rename shape as the churn's, with an -m suffix. The counter is shared by Cost A's
        // background thread and Cost C, which never run at once.
        double Rename(int leafAt)
        {
            long t = Stopwatch.GetTimestamp();
            index.Apply(new UsnEntry((ulong)(1000 + leafAt), (ulong)(100 + leafAt / 10), $"part-{leafAt % 10:D2}-m{++renames}", true, 0x2000, 0, 0, 0));
            return Stopwatch.GetElapsedTime(t).TotalMilliseconds;
        }
    }

    // Samples how long a read of the volume index waits for its lock, on a background thread, and keeps the
    // waits that overlapped a garbage collection pause apart from the rest
    internal sealed class LockProbe : IDisposable
    {
        /// <summary>
        /// Written only by the probe thread. They hold final values once Dispose has joined it.
        /// </summary>
        public double LongestMs, LongestWithGcMs; public int Over20;
        public string Text => $"longest lock wait {LongestMs:0.0} ms ({Over20} over 20 ms; {LongestWithGcMs:0.0} ms when a GC pause fell in it)";
        private readonly Thread thread; private volatile bool stopping;
        public LockProbe(VolumeIndex index)
        {
            thread = new Thread(() =>
            {
                while (!stopping)
                {
                    // The total pause duration taken on both sides of the wait tells whether a
                    // stop-the-world pause fell inside it
                    var pausesAtStart = GC.GetTotalPauseDuration();
                    var t = Stopwatch.GetTimestamp(); _ = index.PreparedQueries; double w = Stopwatch.GetElapsedTime(t).TotalMilliseconds;
                    // A wait that overlapped a GC pause only raises LongestWithGcMs. It affects
                    // neither LongestMs nor the over-20 ms count.
                    if (GC.GetTotalPauseDuration() != pausesAtStart) LongestWithGcMs = Math.Max(LongestWithGcMs, w);
                    else { if (w > LongestMs) LongestMs = w; if (w > 20) Over20++; }
                    // A short spin between samples keeps the probe sampling densely without giving
                    // up its thread.
                    Thread.SpinWait(2000);
                }
            }); thread.IsBackground = true; thread.Start();
        }
        /// <summary>
        /// The volatile flag ends the loop, and Join waits for it, so the fields are complete when
        /// read afterwards.
        /// </summary>
        public void Dispose() { stopping = true; thread.Join(); }
    }
}
