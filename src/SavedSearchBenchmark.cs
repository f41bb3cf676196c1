using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

// Times Search over the saved scans in the runtime folder, the way the window asks it.
public static class SavedSearchBenchmark
{
    /// <summary>
    /// Loads the saved scans' name index, times twenty warm searches after three warm-up calls and
    /// fails when p95 exceeds 250 ms. The query defaults to the fast benchmark's *.rar.
    /// </summary>
    public static void Run(string runtime, string? query)
    {
        query = string.IsNullOrWhiteSpace(query) ? "*.rar" : query!;
        var names = new NameIndex(runtime);
        var request = new SearchRequest(query, SearchSort.Modified, true, 0, SearchRequest.PageLimit) { ClientId = "saved-search-benchmark" };
        NameResults Search() => EverywhereSearch.Find(names, request);
        // The first call loads the saved scans; it and two more warm the index and caches before sampling.
        var clock = Stopwatch.StartNew();
        Search();
        clock.Stop();
        for (int i = 0; i < 2; ++i) Search();
        var (result, times, p95) = Sample(Search);
        bool budget = p95 <= 250;
        var report = new
        {
            Passed = budget,
            Query = query,
            Entries = result.Entries,
            Roots = result.Roots,
            Matches = result.Hits.Length,
            result.Total,
            result.State,
            LoadSeconds = clock.Elapsed.TotalSeconds,
            ManagedMemoryBytes = GC.GetTotalMemory(false),
            MedianMs = times[times.Count / 2],
            P95Ms = p95,
            Method = "The saved scans' name index in this process, asked through the window's Search path (the index service answers first when it runs)."
        };
        Directory.CreateDirectory(runtime);
        File.WriteAllText(Path.Combine(runtime, "saved-search-benchmark.json"),
                          JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"Warm {query}: p95 {p95:0.0} ms over {result.Entries:N0} saved names; {result.Hits.Length} rows.");
        if (!budget) throw new InvalidOperationException("Warm saved Search p95 exceeded 250 ms.");
    }

    // Twenty timed warm searches, sorted, with their nearest-rank p95: with 20 samples ceil(19) - 1
    // picks the 19th sorted time.
    internal static (NameResults Last, List<double> Times, double P95) Sample(Func<NameResults> search)
    {
        var times = new List<double>(); NameResults result = null!;
        for (int i = 0; i < 20; ++i)
        {
            var warm = Stopwatch.StartNew(); result = search(); times.Add(warm.Elapsed.TotalMilliseconds);
        }
        times.Sort();
        return (result, times, times[(int)Math.Ceiling(times.Count * 0.95) - 1]);
    }
}
