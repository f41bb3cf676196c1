namespace BrariVo;

/// <summary>Data behind the "Where is everything" search view, printed by the diagnostic command rather than
/// seen on screen, because the agent verifying a feature has nothing on screen to look at. The same
/// <see cref="EverywhereSearch.Find"/> the view's worker calls, once cold (that is the number
/// the user sees the first time) and again warm (what re-sorting or paging costs afterwards), with the
/// catalog's per-step timings beside per-drive states and dates, for the results file and the command
/// reply.</summary>
public static class SearchProbe
{
    public static int Run(string runtime, string query, string sortName)
    {
        var sort = Enum.TryParse<SearchSort>(sortName, true, out var value) ? value : SearchSort.Modified;
        var names = new NameIndex(runtime);
        var results = new List<object>();
        NameResults? last = null;
        // Name sorts ascending and every other order sorts descending, so newest-first is the
        // default when the sort name cannot be parsed as Modified.
        var request = new SearchDefinition(query, null, true, SearchKind.Both, SearchDateMode.Any, null, null, sort, sort != SearchSort.Name)
            .Resolve(DateTimeOffset.Now, null) with { ClientId = Guid.NewGuid().ToString("N") };
        var revisionMs = Milliseconds(() => EverywhereSearch.Revision(names));
        double firstMs;
        try { firstMs = Milliseconds(() => last = EverywhereSearch.Find(names, request)); }
        catch (SearchRequestException refused)
        {
            Console.WriteLine($"\"{query}\" {sort}: revision {revisionMs:0.0} ms, refused ({refused.Outcome}): {refused.Message}");
            // A refused query still prints its outcome and exits with 2, and nothing is written to
            // the results file.
            return 2;
        }
        Console.WriteLine($"\"{query}\" {sort}: revision {revisionMs:0.0} ms, first {firstMs:0.0} ms, {last!.Total:N0}{(last.TotalCapped ? "+" : "")} matches; {last.State}");
        Measure("first", firstMs);
        if (last.Timings is { } t)
            Console.WriteLine($"  first: service prepare {t.PrepareMs:0} ms, access {t.AccessMs:0} ms ({t.Directories} folders, {t.Items} items), reused {t.Reused}{StepLine(t)}");
        // Drive states are printed before and after the warm runs, so any indexing that went on
        // between them can be seen.
        Console.WriteLine("  drives: " + Roots());
        var warm = new List<double>();
        for (var i = 0; i < 20; i++)
        {
            // Each warm run hands back the token and revision from the previous reply, so it
            // measures the reuse path, and the revision call is timed along with the search.
            var ms = Milliseconds(() => { EverywhereSearch.Revision(names); last = EverywhereSearch.Find(names, request with { QueryToken = last?.QueryToken ?? "", IndexRevision = last?.IndexRevision ?? "" }); });
            warm.Add(ms);
            var timings = last.Timings;
            Console.WriteLine($"    {ms:0} ms: service prepare {timings?.PrepareMs:0} ms, access {timings?.AccessMs:0} ms ({timings?.Directories} folders, {timings?.Items} items), reused {timings?.Reused}; {last.State}{StepLine(timings)}");
            results.Add(new { step = $"warm-{i}", ms, last.Timings, last.State });
        }
        Console.WriteLine("  drives: " + Roots());
        warm.Sort();
        // Nearest-rank percentiles over the 20 sorted warm runs: p50 is warm[10], p95 is
        // warm[ceil(20 * 0.95) - 1] = warm[18], max is warm[19].
        Console.WriteLine($"  warm (revision + search) p50 {warm[warm.Count / 2]:0.0} ms, p95 {warm[(int)Math.Ceiling(warm.Count * 0.95) - 1]:0.0} ms, max {warm[^1]:0.0} ms");
        results.Add(new { step = "warm", p50 = warm[warm.Count / 2], p95 = warm[(int)Math.Ceiling(warm.Count * 0.95) - 1], max = warm[^1] });
        var other = sort == SearchSort.Name ? SearchSort.Modified : SearchSort.Name;
        // The re-sort uses whichever order the first query did not, descending except for Name, so
        // the cost of switching order shows up.
        var resortMs = Milliseconds(() => last = EverywhereSearch.Find(names, request with { Sort = other, Descending = other != SearchSort.Name }));
        Console.WriteLine($"  re-sort by {other}: {resortMs:0.0} ms{StepLine(last?.Timings)}");
        Measure("resort", resortMs);
        // An untimed fresh first page supplies the cursor for paging and the sample hits, because
        // after the re-sort the last reply is in the other order.
        var firstPage = EverywhereSearch.Find(names, request);
        if (firstPage.HasMore)
        {
            // Page two continues from the cached first page with its token, revision and cursor,
            // and its offset is that page's offset plus its hit count.
            var pageMs = Milliseconds(() => last = EverywhereSearch.Find(names, request with { Offset = firstPage.Offset + firstPage.Hits.Length, QueryToken = firstPage.QueryToken, IndexRevision = firstPage.IndexRevision, PageCursor = firstPage.PageCursor }));
            Console.WriteLine($"  page 2: {pageMs:0.0} ms{StepLine(last?.Timings)}");
            Measure("page2", pageMs);
        }
        foreach (var h in firstPage.Hits.Take(8))
            Console.WriteLine($"  {h.ModifiedUtc?.ToLocalTime():yyyy-MM-dd HH:mm}  {h.Path}");
        File.WriteAllText(Path.Combine(runtime, "search-probe.json"),
            System.Text.Json.JsonSerializer.Serialize(new { query, sort = sort.ToString(), revisionMs, results,
                changeCounter = IndexClient.Status(800)?.Version },
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return 0;

        // Each entry records the reply as it stands when Measure is called, so it has to follow
        // the step it names.
        void Measure(string step, double ms) => results.Add(new { step, ms, last?.Total, last?.State, last?.SortAvailable, last?.DateMetadataState, last?.Timings });
    }

    internal static double Milliseconds(Action action)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        action();
        return clock.Elapsed.TotalMilliseconds;
    }

    /// <summary>Each drive's root, name count, change count and state as the index service reports them,
    /// joined on one line.</summary>
    internal static string Roots()
    {
        var status = IndexClient.Status(3000);
        return string.Join("; ", (status?.Drives ?? Enumerable.Empty<IndexDrive>())
            .Select(d => $"{d.Root} {d.Files:N0} names, {d.Changes:N0} changes, {d.State}"));
    }

    /// <summary>The handler trace behind a timing — which steps ran, for how long, and which the
    /// memory budget or deadline refused — so a slow row explains itself in the reply.</summary>
    internal static string StepLine(SearchTimings? t) => t?.HandlerMs is not { } ms ? ""
        : $"{Environment.NewLine}      handler {ms:0} ms; "
          + string.Join(", ", (t.Steps ?? []).Select(s => $"{s.Path} {s.Ms:0} ms {s.Outcome}"))
          + $"; whole-drive orders built {t.OrderBuilds} ({t.OrderBuildMs:0} ms, {t.OrderBuildsRefused} refused by memory), changed rows merged {t.OverlayMs:0} ms"
          + $"; selections {t.Selections} ({t.SelectionMs:0} ms), sorts {t.Sorts} ({t.SortMs:0} ms), catch-up {t.CatchUpMs:0} ms"
          + $"; longest index lock wait {t.LockWaitMs:0.0} ms, GC pauses {t.GcPauseMs:0} ms; streamed {(t.Streamed == true ? "yes" : "no")}"
          + $"; order cache {t.OrderCacheBytes / 1_048_576.0:0} MB";
}
