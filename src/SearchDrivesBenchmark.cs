/*
 * Builds three synthetic drive indexes in memory, optionally layers journal records on the
 * largest, then times searches through the service's session handler over a named pipe while a
 * background task keeps applying creates, writes, renames and deletes to that drive. Every search
 * goes through Ask, which starts the engine's handler on a fresh pipe and collects one decoded
 * reply; Observe folds each reply into a per-question Tally. The churn task and the search loop
 * share the B: index, the applied counter and a cancellation source, and the finally blocks stop
 * the churn before the engine is disposed.
 */
namespace BrariVo;

/// <summary>
/// Measures searches over three synthetic drives, kept in memory, through the service's session
/// handler while files keep changing on the largest one. Each built-in question is asked once, then
/// twenty times again, re-sorted and paged, and the timings are written to a JSON file in the
/// runtime folder.
/// </summary>
public static class SearchDrivesBenchmark
{
    private const int Top = 200;
    private const int Leaves = 10;
    private const ulong RootFile = 5UL;

    /// <summary>
    /// Fixed UTC starting point in ticks; every base modified time is this plus a whole number of
    /// seconds.
    /// </summary>
    private static readonly long Basis = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

    /// <summary>
    /// The first matching test wins, so i = 7 gives a .blend name, i = 11 a .dll, i = 3 a .png and
    /// i = 517 a .ttf; anything else is .dat. A given i always yields the same name, which lets the
    /// journal and churn code rebuild an existing file's name from its number alone.
    /// </summary>
    private static string NameOf(int i) =>
        i % 1000 == 517 ? $"font-{i:D7}.ttf" : i % 300 == 7 ? $"blender-shot-{i:D7}.blend"
        : i % 30 == 11 ? $"lib-{i:D7}.dll" : i % 10 == 3 ? $"texture-{i:D7}.png" : $"item-{i:D7}.dat";

    /// <summary>
    /// Files is the count actually built, which can be below the requested count because perLeaf is
    /// truncated.
    /// </summary>
    private sealed record Drive(VolumeIndex Index, int Files, int PerLeaf);

    /// <summary>
    /// Lays out 200 top folders, each holding 10 leaf folders, each holding perLeaf files. Ids
    /// never overlap: folders 100–299, leaves 1000–2999, files from 100000.
    /// </summary>
    private static Drive Build(string root, int count)
    {
        // Splits the requested count evenly over the 2000 leaves, rounding down. F: asks for
        // 813,000, gets 406 per leaf and 812,000 files; B: gets 2135 per leaf and exactly
        // 4,270,000.
        var perLeaf = Math.Max(1, count / (Top * Leaves));
        var index = new VolumeIndex(root, RootFile);
        index.Build(each =>
        {
            for (var g = 0; g < Top; g++)
            {
                var folder = (ulong)(100 + g);
                each(new UsnEntry(folder, RootFile, $"project-{g:D3}", true, 0,
                    0, 0, Basis));
                for (var l = 0; l < Leaves; l++)
                {
                    var leaf = (ulong)(1000 + g * Leaves + l);
                    each(new UsnEntry(leaf, folder, $"part-{l:D2}", true, 0,
                        0, 0, Basis));
                    for (var n = 0; n < perLeaf; n++)
                    {
                        // Numbers files consecutively across leaves, so file i always lives in
                        // leaf 1000 + i / perLeaf; later code relies on that to find a file's
                        // parent.
                        var i = (g * Leaves + l) * perLeaf + n;
                        // The modified time scatters files over count seconds after Basis; for i =
                        // 1 and B: that is 7919 seconds, so time order differs from name order.
                        each(new UsnEntry((ulong)(100000 + i), leaf, NameOf(i), false,
                            0, 0, 0, Basis + (long)i * 7919 % count * 10_000_000));
                    }
                }
            }
        }, true);
        return new Drive(index, Top * Leaves * perLeaf, perLeaf);
    }

    /// <summary>
    /// Runs the service's own session handler over a pipe and takes the decoded reply.
    /// </summary>
    internal static IndexReply Ask(IndexEngine engine, IndexRequest request)
    {
        // A new pipe name for every call keeps one exchange from connecting to a pipe left over
        // from another.
        var name = "BrariVo.Search.drives-" + Guid.NewGuid().ToString("N");
        using var server = new System.IO.Pipes.NamedPipeServerStream(name,
            System.IO.Pipes.PipeDirection.InOut, 1,
            System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous);
        // The server side runs on another task because the client below blocks on connecting and
        // exchanging; the connection wait gives up after ten seconds.
        var handled = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
            await engine.Answer(server, CancellationToken.None);
        });
        using var client = new System.IO.Pipes.NamedPipeClientStream(".", name,
            System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.None,
            System.Security.Principal.TokenImpersonationLevel.Impersonation);
        client.Connect(10000);
        var reply = IndexClient.Exchange(client, request, 60000);
        // Waited only after the reply is read, so a fault in the handler is rethrown here instead
        // of being lost.
        handled.GetAwaiter().GetResult();
        return reply ?? throw new IOException("The handler sent no reply.");
    }

    /// <summary>
    /// A reply that reports a changed index.
    /// </summary>
    internal static bool Stale(IndexReply reply) =>
        reply.RevisionExpired || reply.State.Contains("index changed", StringComparison.Ordinal);

    /// <summary>
    /// Counts, for one question, the replies that reported a changed index, returned no hits, or
    /// did not succeed.
    /// </summary>
    private struct Tally
    {
        public int flagged;
        public int empty;
        public int failed;
    }

    /// <summary>
    /// The tally is a struct, so it is passed by ref; a copy would drop the increments.
    /// </summary>
    private static void Observe(IndexReply reply, ref Tally tally)
    {
        if (Stale(reply)) tally.flagged++;
        if (reply.Hits.Length == 0) tally.empty++;
        if (reply.Outcome != SearchOutcome.Success) tally.failed++;
    }

    /// <param name="journal">Journal records applied to the largest index (B:) before the runs.</param>
    /// <param name="atCap">Also pad the journal of B: up to 198,000 changes.</param>
    public static void Run(string runtime, int journal = 0, bool atCap = false)
    {
        Directory.CreateDirectory(runtime);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // All names start out with one timestamp base, so these builds dominate the start-up time
        // printed below.
        var c = Build("B:\\", 4_270_000);
        var f = Build("F:\\", 813_000);
        var d = Build("D:\\", 48_000);
        var drives = new[] { c, f, d };
        Console.WriteLine($"Three drives: {c.Files:N0}, {f.Files:N0} and {d.Files:N0} names built in {watch.Elapsed.TotalSeconds:0.0} s.");

        // Journal records are layered on B: only, the largest drive: a created file and a written one.
        for (var h = 0; h < journal; h++)
        {
            var name = h % 5 == 1 ? $"out-{h:D6}.dll" : h % 10 == 4 ? $"frame-{h:D6}.png" : $"obj-{h:D6}.tmp";
            // Spreads parents over the 2000 leaf ids 1000–2999, so each created file lands in an
            // existing leaf folder.
            var parent = (ulong)(1000 + (int)((long)h * 7919 % 2000));
            c.Index.Apply(new UsnEntry((ulong)(20_000_000 + h), parent, name, false, 256, 0, 0, 0));
            c.Index.RepairModified((ulong)(20_000_000 + h), Basis + (long)h * 10_000_000);
            // Picks an existing file scattered over B:, and 1000 + i / PerLeaf restates its leaf
            // as laid out by Build.
            var i = (int)((long)h * 104729 % c.Files);
            c.Index.Apply(new UsnEntry((ulong)(100000 + i), (ulong)(1000 + i / c.PerLeaf),
                NameOf(i), false, 0x80000000 | 2, 0, 0, 0));
            // Files + h seconds lies past every base time on B:, because its Files equals the
            // requested count, so written files sort newest and stay in creation order.
            c.Index.RepairModified((ulong)(100000 + i), Basis + (long)(c.Files + h) * 10_000_000);
        }

        // Optionally pad the journal with created files up to 198,000 changes.
        var pad = atCap ? Math.Max(0, 198_000 - c.Index.Changes) : 0;
        for (var k = 0; k < pad; k++) c.Index.Apply(new UsnEntry(
            (ulong)(30_000_000 + k), (ulong)(1000 + (int)((long)k * 7919 % 2000)),
            $"cap-{k:D6}.tmp", false, 256, 0, 0, 0));
        if (journal > 0)
            Console.WriteLine($"Change layer on B: {journal + pad:N0} created files and {journal:N0} written ({c.Index.Changes:N0} changes).");

        // A blocking, compacting collection here keeps garbage from building the drives out of the
        // timed searches.
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

        var checks = 0L;
        var streamed = 0L;
        // The access check always allows and only counts its calls; the count feeds the per-answer
        // figure below.
        var engine = new IndexEngine(runtime, [.. drives.Select(x => x.Index)],
            _ => { Interlocked.Increment(ref checks); return true; });
        try
        {
            // Streamed passes are counted from the preparation progress.
            engine.SearchProgress = p => { if (p.Stage == "raw-start") Interlocked.Increment(ref streamed); };
            using var stop = new CancellationTokenSource();
            long applied = 0;
            // While the searches run, keep creating, writing, renaming and deleting files on B:.
            var random = new Random(7);
            ulong next = 9_000_000;
            var temporary = new Queue<(ulong file, ulong parent)>();
            // Created files: written, sometimes renamed, sometimes deleted, the oldest deleted at last.
            var created = new Queue<(ulong file, ulong parent, string name)>();
            // Runs until cancellation, one round about every 200 ms; the two queues are used only
            // by this task.
            var churn = Task.Run(() =>
            {
                var round = 0;
                while (!stop.IsCancellationRequested)
                {
                    round++;
                    var changed = 0;
                    if (round % 2 == 0)
                    {
                        // A write to a random existing .dat file.
                        int existing;
                        // Draws until the name is .dat; most numbers give .dat, so few draws are
                        // needed.
                        do existing = random.Next(c.Files); while (!NameOf(existing).EndsWith(".dat", StringComparison.Ordinal));
                        var file = (ulong)(100000 + existing);
                        c.Index.Apply(new UsnEntry(file, (ulong)(1000 + existing / c.PerLeaf),
                            NameOf(existing), false, 0x80000002, 0, 0, 0));
                        // The modified time is reset to zero first and only then set to the
                        // current time.
                        c.Index.RepairModified(file, 0);
                        c.Index.RepairModified(file, DateTime.UtcNow.Ticks);
                        changed++;
                    }
                    else
                    {
                        // A short-lived temporary written to disk, deleted a little later.
                        var parent = (ulong)(1000 + random.Next(2000));
                        var file = next++;
                        c.Index.Apply(new UsnEntry(file, parent, $"~write{file}.tmp", false, 256, 0, 0, 0));
                        changed++;
                        temporary.Enqueue((file, parent));
                        // Keeps at most four temporaries alive; adding a fifth deletes the oldest,
                        // recorded under the name gone.tmp.
                        if (temporary.Count > 4 && temporary.TryDequeue(out var old))
                        {
                            c.Index.Apply(new UsnEntry(old.file, old.parent, "gone.tmp", false, 0x200, 0, 0, 0));
                            changed++;
                        }
                    }
                    // A matching .png and .dll, both named after the same number, are created and written.
                    foreach (var reads in new[] { $"render-{next}.png", $"build-{next}.dll" })
                    {
                        var file = next++;
                        var parent = (ulong)(1000 + random.Next(2000));
                        c.Index.Apply(new UsnEntry(file, parent, reads, false, 256, 0, 0, 0));
                        c.Index.Apply(new UsnEntry(file, parent, reads, false, 0x80000002, 0, 0, 0));
                        c.Index.RepairModified(file, DateTime.UtcNow.Ticks);
                        created.Enqueue((file, parent, reads));
                        changed += 2;
                    }
                    // Every fifth round the oldest created file is renamed and put back at the
                    // tail, so it is kept and may be renamed again later.
                    if (round % 5 == 0 && created.TryDequeue(out var renamed))
                    {
                        // Renamed with a version suffix and kept.
                        var aside = renamed.name.Replace(".", "-v2.");
                        c.Index.Apply(new UsnEntry(renamed.file, renamed.parent, aside, false, 0x2000, 0, 0, 0));
                        created.Enqueue((renamed.file, renamed.parent, aside));
                        changed++;
                    }
                    if (round % 7 == 0 && created.TryDequeue(out var doomed))
                    {
                        // Renamed to a backup name, then deleted.
                        c.Index.Apply(new UsnEntry(doomed.file, doomed.parent, doomed.name + ".bak", false, 0x2000, 0, 0, 0));
                        c.Index.Apply(new UsnEntry(doomed.file, doomed.parent, doomed.name + ".bak", false, 0x200, 0, 0, 0));
                        changed += 2;
                    }
                    // Caps live created files at 400, deleting from the oldest end.
                    while (created.Count > 400 && created.TryDequeue(out var gone))
                    {
                        // The oldest beyond four hundred are deleted.
                        c.Index.Apply(new UsnEntry(gone.file, gone.parent, gone.name, false, 0x200, 0, 0, 0));
                        changed++;
                    }
                    Interlocked.Add(ref applied, changed);
                    // Waits 200 ms but wakes at once on cancellation, so stopping does not take a
                    // full interval.
                    stop.Token.WaitHandle.WaitOne(200);
                }
            });
            var sequence = 0L;
            // Read by reflection and null when the field is absent; JournalCopy then reports
            // nothing.
            var copyField = typeof(VolumeIndex).GetField("LongestSelectionCopyMs",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var results = new List<object>();
            // Every call gets a fresh session id and the next sequence number; passing a token and
            // revision asks again about an earlier answer.
            IndexReply Search(SearchRequest request, string token = "", string revision = "",
                int offset = 0, string cursor = "") => Ask(engine, new IndexRequest("search5",
                    SearchPattern.Canonical(request.Query), request.Limit, "stable", cursor, request.Sort,
                    request.Descending, offset, default,
                    "drives-benchmark", Guid.NewGuid().ToString("N"), token, revision, ++sequence));
            void Revision() => Ask(engine, new IndexRequest("search-revision", "", 300, "stable", "",
                SearchSort.Modified, true, 0, default, "", "", "", "", 0, default));
            long Builds() => drives.Sum(x => x.Index.OrderBuilds);
            long Streamed() => drives.Sum(x => x.Index.QueryBuilds);
            // Reads the longest hold since the last call and resets it to zero, so each question
            // reports only its own.
            string JournalCopy()
            {
                if (copyField == null) return "";
                var held = (double)copyField.GetValue(c.Index)!;
                copyField.SetValue(c.Index, 0.0);
                return $"; journal copy hold {held:0.0} ms";
            }
            const int pack = 24;
            const int limit = 300;
            try
            {
                foreach (var (word, sort) in new[] { ("ttf", SearchSort.Modified),
                    ("blender", SearchSort.Modified), ("png", SearchSort.Modified),
                    ("png", SearchSort.Name), ("dll", SearchSort.Modified), ("dll", SearchSort.Name),
                    ("blender", SearchSort.Name), ("ttf", SearchSort.Name) })
                {
                    var request = new SearchRequest(word, sort, sort != SearchSort.Name, 0, limit);
                    // Taken per question and disposed at the end of the iteration; its figures go
                    // to the console and the results.
                    using var lockProbe = new SearchChurnBenchmark.LockProbe(c.Index);
                    var buildsAtStart = Builds();
                    var streamedAtStart = Streamed();
                    var streamedB = Interlocked.Read(ref streamed);
                    var churnAtStart = Interlocked.Read(ref checks);
                    var tally = new Tally();
                    var timer = System.Diagnostics.Stopwatch.StartNew();
                    // A revision request precedes each timed search, and its time is included in
                    // that search's measurement.
                    Revision();
                    var first = Search(request);
                    var firstMs = timer.Elapsed.TotalMilliseconds;
                    Observe(first, ref tally);
                    var times = new List<double>();
                    for (var n = 0; n < 20; n++)
                    {
                        // The 250 ms pause lets churn rounds land between repeats, so repeats meet
                        // a changed index.
                        Thread.Sleep(250);
                        timer.Restart();
                        Revision();
                        first = Search(request, first.QueryToken, first.IndexRevision);
                        times.Add(timer.Elapsed.TotalMilliseconds);
                        Observe(first, ref tally);
                    }
                    times.Sort();
                    // With 20 timings, p50 is index 10, p95 is index ceiling(19) − 1 = 18, and the
                    // maximum is index 19.
                    var p50 = times[times.Count / 2];
                    var p95 = times[(int)Math.Ceiling(times.Count * 0.95) - 1];
                    var worst = times[^1];

                    // Editing the question back and forth between the two orders that exist.
                    var other = sort == SearchSort.Modified ? SearchSort.Name : SearchSort.Modified;
                    timer.Restart();
                    var resort = Search(new SearchRequest(word, other, other != SearchSort.Name, 0, limit));
                    var resortMs = timer.Elapsed.TotalMilliseconds;
                    Observe(resort, ref tally);

                    // Rereading the same answer and paging through it.
                    var reread = Search(request, first.QueryToken, first.IndexRevision);
                    Observe(reread, ref tally);
                    var followMs = double.NaN;
                    var followFresh = false;
                    // A second page is asked for only when the reread says more hits exist;
                    // otherwise the page time stays NaN and goes to JSON as null.
                    if (reread.More)
                    {
                        timer.Restart();
                        var following = Search(request, reread.QueryToken, reread.IndexRevision,
                            reread.Offset + reread.Hits.Length, reread.Cursor ?? "");
                        followMs = timer.Elapsed.TotalMilliseconds;
                        Observe(following, ref tally);
                        // A reply at offset 0 to a page-two request means the answer restarted
                        // from page one.
                        followFresh = following.Offset == 0;
                    }
                    // Divides the access checks by 24, or by 25 when a second page was fetched.
                    var pageDivisor = pack + (reread.More ? 1 : 0);
                    var matches = first.Total;
                    var rebuilds = Builds() - buildsAtStart;
                    var streams = Streamed() - streamedAtStart;
                    var streamsB = Interlocked.Read(ref streamed) - streamedB;
                    var perAnswer = (double)(Interlocked.Read(ref checks) - churnAtStart) / pageDivisor;
                    Console.WriteLine($"\"{word}\" {sort}: first {firstMs:0} ms; repeats p50 {p50:0.0} ms, p95 {p95:0.0} ms, max {worst:0.0} ms; re-sort by {other} {resortMs:0} ms; " +
                        $"page 2 {followMs:0} ms{(followFresh ? " (restarted at page 1)" : "")}; {tally.empty} empty, {tally.flagged} flagged changed, {tally.failed} not answered; " +
                        $"{streams} rescans, {rebuilds} whole-drive orders, {streamsB} streamed drive passes; {perAnswer:0} access checks per answer; {matches:N0}{(first.Capped ? "+" : "")} matches; order cache {SearchOrderCache.Bytes / 1_048_576.0:0} MB in use; {lockProbe.Text}{JournalCopy()}");
                    // The anonymous objects become one JSON entry each, in question order.
                    results.Add(new { word, sort = sort.ToString(), firstMs, p50, p95, max = worst,
                        resortMs, followMs = double.IsNaN(followMs) ? (double?)null : followMs, followFresh, empties = tally.empty, flagged = tally.flagged, failed = tally.failed,
                        streams, rebuilds, streamsB, perAnswer, matches,
                        cacheBytes = SearchOrderCache.Bytes,
                        copyHoldMs = lockProbe.LongestMs, lockSpans20 = lockProbe.Over20,
                        longestWithCopyMs = lockProbe.LongestWithGcMs });
                }
            }
            finally
            {
                // Stop the churn once the questions are done, also when one fails.
                stop.Cancel();
                // Waiting here rethrows any fault from the churn task and keeps it from touching
                // B: after this point.
                churn.GetAwaiter().GetResult();
            }
            Console.WriteLine($"{Interlocked.Read(ref applied):N0} journal records applied to B: meanwhile, including a matching .png and .dll created and written every 200 ms, renames and deletes.");

            // Written only when every question finished; a failing question leaves no JSON file.
            File.WriteAllText(Path.Combine(runtime, "search-drives-benchmark.json"),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    drives = drives.Select(x => new { x.Index.Root, x.Files }),
                    journal,
                    results,
                    Note = "Three synthetic in-memory drives through the service's session handler over a real pipe; access checks answered in place of Windows."
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Runs after the churn has stopped, also when building the engine's runs or the file
            // write throws.
            engine.Dispose();
        }
    }
}
