/*
 * Asks the installed index service for its status, streams a listing for each drive that reports
 * files, and rebuilds one VolumeIndex per drive from the listing frames. Frames refer to parent
 * folders by their position in arrival order, so a running list maps positions back to folder ids
 * across frames until a summary frame ends the stream or reports an error. Twenty-four query, sort
 * and direction variants then run once cold and twenty times warm against all indexes. Timings,
 * memory and the service version are written to real-search-benchmark.json.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;

namespace BrariVo;

// Measures the installed service with current much larger permitted metadata corpora.
public static class RealSearchBenchmark
{
    public static void Run(string runtime)
    {
        var status = IndexClient.Status(3000) ?? throw new IOException("The installed index service is not answering.");
        var indexes = new List<VolumeIndex>();
        var clock = Stopwatch.StartNew();
        foreach (var drive in status.Drives.Where(d => d.Files > 0))
        {
            using var pipe = IndexClient.ListAsync(drive.Root, CancellationToken.None).GetAwaiter().GetResult()
                ?? throw new IOException("The installed service declined a listing.");
            var first = ListWire.ReadAsync(pipe, CancellationToken.None).GetAwaiter().GetResult()
                ?? throw new IOException("The listing ended early.");
            // The folder with a negative parent is the volume root; its id becomes the volume id
            // given to the index, and it is never emitted as an entry itself.
            var root = first.Folders.First(f => f.Parent < 0);
            ulong volume = root.File;
            var index = new VolumeIndex(drive.Root, volume);
            // Keep reconstructed folder identities while the index itself streams one entry at a time.
            var folders = new List<ulong>();
            // One set dedupes folder and file ids together, so an id already emitted by an earlier
            // frame, as either kind, is skipped.
            var seenFolders = new HashSet<ulong>();
            index.Build(each =>
            {
              void Write(ListFrame frame)
              {
                  foreach (var folder in frame.Folders)
                  {
                      // Folder.Parent is an index into folders, which fills in arrival order, so a
                      // parent must arrive before its children; the root maps to 0.
                      ulong parent = folder.Parent < 0 ? 0 : folders[folder.Parent];
                      // Every folder, the root and repeats included, is appended so that later
                      // position indexes stay aligned.
                      folders.Add(folder.File);
                      if (folder.Parent >= 0 && seenFolders.Add(folder.File))
                          each(new UsnEntry(folder.File, parent, folder.Name, true, 0, 0, 0,
                                            SearchDateMetadata.FileTimeTicks(folder.Modified)));
                  }
                  // File.Folder is also a position in folders, not an id.
                  foreach (var file in frame.Files)
                      if (seenFolders.Add(file.File))
                          each(new UsnEntry(file.File, folders[file.Folder], file.Name, false, 0, 0, 0,
                                            SearchDateMetadata.FileTimeTicks(file.Modified)));
              }
              var next = first;
              while (true)
              {
                  Write(next);
                  // A summary marks the final frame; its own folders and files are written first,
                  // then any error in it aborts this drive's import.
                  if (next.Summary is { } summary)
                  {
                      if (summary.Error is not null) throw new IOException(summary.Error);
                      break;
                  }
                  next = ListWire.ReadAsync(pipe, CancellationToken.None).GetAwaiter().GetResult()
                      ?? throw new IOException("The listing ended before its summary.");
              }
            }, fallback: true);
            indexes.Add(index);
            Console.WriteLine($"Imported {index.Count:N0} permitted real metadata entries.");
        }
        clock.Stop();
        var results = new List<object>();
        var variants = new List<(string Query, SearchSort Sort, bool Descending)>();
        // Two queries, three sorts and two directions give 12 variants, and the six strict queries
        // below add 12 more.
        foreach (string query in new[] { "*.rar", "*.dll" })
            foreach (SearchSort sort in new[] { SearchSort.Modified, SearchSort.Name, SearchSort.Folder })
                foreach (bool descending in new[] { true, false }) variants.Add((query, sort, descending));
        // Half of the searches exercise the type and path filters, not only name and date.
        foreach (string strict in new[] { "*.fbx", "ext:fbx;obj", "*.fbx|*.blend", "*.png !thumb", "work\\ *.fbx",
                                          "*.png dm:week" })
        {
            variants.Add((strict, SearchSort.Modified, true));
            variants.Add((strict, SearchSort.Name, false));
        }
        foreach (var (query, sort, descending) in variants)
        {
            // The definition is resolved once per variant against the current time, so all 21 runs
            // reuse the same request.
            var request = new SearchDefinition(query, null, true, default, default, null, null, sort, descending)
                .Resolve(DateTimeOffset.Now);
            var samples = new List<double>(); var effects = new List<object>(); SearchTimings? warmest = null;
            double cold = 0;
            // Run -1 is the cold sample and runs 0 to 19 are the warm ones; warmest ends up
            // holding the last run's timings.
            for (int run = -1; run < 20; ++run)
            {
                var watch = Stopwatch.StartNew();
                var result = IndexSearch.Find(indexes, request, path => VolumeListing.CanList(path) is true,
                                              "ready", default, SearchItemAccess.CanRead);
                watch.Stop(); warmest = result.Timings;
                if (run >= 0) { samples.Add(watch.Elapsed.TotalMilliseconds); effects.Add(new { watch.Elapsed.TotalMilliseconds, result.Timings }); }
                else cold = watch.Elapsed.TotalMilliseconds;
            }
            // With 20 samples, p95 is samples[18], the second-slowest, and MaximumMs is the
            // slowest.
            samples.Sort(); double p95 = samples[(int)Math.Ceiling(samples.Count * .95) - 1];
            results.Add(new
            {
                Query = query, Sort = sort.ToString(), Descending = descending, MedianMs = samples[samples.Count / 2],
                P95Ms = p95, MaximumMs = samples[^1], ColdMs = cold, Timings = warmest, Warm = effects
            });
            Console.WriteLine($"{query} {sort} {(descending ? "descending" : "ascending")}: p95 {p95:F1} ms");
        }
        // Counts are summed as long; the report's Drives field carries this entry total, while
        // Volumes holds the number of indexes.
        long entries = indexes.Sum(i => (long)i.Count); int volumes = indexes.Count;
        var report = new
        {
            Drives = entries, Volumes = volumes, BuildSeconds = clock.Elapsed.TotalSeconds,
            ManagedMemoryBytes = GC.GetTotalMemory(false), WorkingSetBytes = Environment.WorkingSet, SearchEngine = status.Version,
            Method = "Candidate engine over real service-permitted metadata with current-user access checks; excludes SCM startup and GUI/pipe latency", Queries = results
        };
        File.WriteAllText(Path.Combine(runtime, "real-search-benchmark.json"),
                          JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }
}
