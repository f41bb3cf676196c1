using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

// Times Search over the permitted metadata the installed service lists, imported into this process.
public static class SearchTrustBenchmark
{
    /// <summary>
    /// Imports what the service lets this account list, times twenty warm searches with the
    /// current account's access checks after three warm-up calls, and fails when p95 exceeds
    /// 250 ms. <paramref name="log"/> receives the import's progress, the console when null.
    /// </summary>
    public static void Run(string runtime, Action<string>? log)
    {
        var snapshot = SearchBenchmarkMetadata.Import(CancellationToken.None, log ?? Console.WriteLine);
        var request = new SearchRequest("*.rar", SearchSort.Modified, true, 0, SearchRequest.PageLimit);
        NameResults Search() => IndexSearch.Find(snapshot.Indexes, request, path => VolumeListing.CanList(path) is true,
                                                 "ready", default, SearchItemAccess.CanRead);
        // Three untimed calls warm the indexes and caches before sampling.
        for (int i = 0; i < 3; ++i) Search();
        var (result, times, p95) = SavedSearchBenchmark.Sample(Search);
        bool budget = p95 <= 250;
        var report = new
        {
            Passed = budget,
            Query = request.Query,
            Entries = snapshot.Indexes.Sum(index => (long)index.Count),
            snapshot.SourceEntries,
            snapshot.SourceService,
            snapshot.ImportAndBuildSeconds,
            AddedManagedBytes = GC.GetTotalMemory(false) - snapshot.BaselineManagedBytes,
            AddedWorkingSetBytes = Environment.WorkingSet - snapshot.BaselineWorkingSetBytes,
            Matches = result.Hits.Length,
            MedianMs = times[times.Count / 2],
            P95Ms = p95,
            Method = "Metadata the installed service permits this account to list, imported in process, searched with current-user directory and item access checks; excludes the pipe and SCM startup."
        };
        Directory.CreateDirectory(runtime);
        File.WriteAllText(Path.Combine(runtime, "search-trust-benchmark.json"),
                          JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine($"Warm {request.Query}: p95 {p95:0.0} ms over {report.Entries:N0} permitted names; {result.Hits.Length} rows.");
        if (!budget) throw new InvalidOperationException("Warm trusted Search p95 exceeded 250 ms.");
    }
}
