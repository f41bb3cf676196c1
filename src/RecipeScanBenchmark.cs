/*
 * Builds or reuses a SQLite scan catalog holding 1,000 folders and count - 1,000 files under a
 * fixed root path. It then times each recipe vocabulary example, plus a whole-catalog table query,
 * against that catalog. Each sample records wall time and both managed and process memory, and a
 * timeout is kept as a sample rather than ending the run. A final step starts a grouped aggregate,
 * waits for its start hook, cancels it and measures how long cancellation takes, clearing the
 * static hook afterwards. Results go to recipe-scan-benchmark-result.json, and that path is
 * printed.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace BrariVo;

internal static class RecipeScanBenchmark
{
  internal static async Task RunAsync(string runtime, int count)
  {
    // The fixture always creates 1,000 folders plus count - 1,000 files, and only these two sizes
    // are accepted.
    if (count != 1_000_000 && count != 5_000_000) throw new ArgumentException("Use 1000000 or 5000000 metadata entries.");
    const string root = @"C:\benchmark";
    string saved = Path.Combine(runtime, "roots"), file = Path.Combine(saved, "recipe-benchmark.sqlite");
    Directory.CreateDirectory(saved); bool reused = File.Exists(file);
    if (reused) using (var connection = ScanCatalog.Open(file)) using (var check = connection.CreateCommand())
    {
      // A reused file must hold exactly count + 1 rows at or under the root: the count folders and
      // files the inserts make, plus the row whose path is the root itself, which those inserts do
      // not create.
      check.CommandText = "SELECT count(*) FROM entries WHERE path=$root OR path LIKE $inside";
      check.Parameters.AddWithValue("$root", root); check.Parameters.AddWithValue("$inside", root + "\\%");
      if (Convert.ToInt64(check.ExecuteScalar()) != count + 1L)
        throw new InvalidOperationException("The existing file is not this metadata fixture. Use a fresh benchmark runtime.");
    }
    if (!reused)
    {
      // A DiskStore is opened and disposed on the path first, so the catalog file exists before
      // the raw inserts; pooling is off so the connection does not stay cached after disposal.
      using (new DiskStore(file, root, false)) { }
      var builder = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false };
      using var connection = new SqliteConnection(builder.ToString()); connection.Open();
      using var command = connection.CreateCommand();
      // A negative cache_size is in KiB, here 32 MiB; with synchronous off, the single transaction
      // below trades durability for insert speed.
      command.CommandText = "PRAGMA synchronous=OFF; PRAGMA cache_size=-32768;"; command.ExecuteNonQuery();
      using var transaction = connection.BeginTransaction(); command.Transaction = transaction;
      // $count is count - 1000 because the first insert already adds 1,000 folders, which brings
      // the total to count rows.
      command.Parameters.AddWithValue("$root", root); command.Parameters.AddWithValue("$count", count - 1000);
      command.Parameters.AddWithValue("$now", DateTime.UtcNow.Ticks);
      // Files are spread round-robin over folders: i = 1 gives root\d0001\f000000001.e1 with 48271
      // bytes, modified one day (864000000000 ticks) before now; each folder's files and
      // totalbytes are then summed from its direct children.
      command.CommandText = """
WITH RECURSIVE n(i) AS (SELECT 0 UNION ALL SELECT i+1 FROM n WHERE i<999)
INSERT INTO entries(path,parent,name,directory,bytes,files,totalbytes,generation)
SELECT $root||'\d'||printf('%04d',i),$root,'d'||printf('%04d',i),1,0,0,0,1 FROM n;
WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<$count)
INSERT INTO entries(path,parent,name,directory,bytes,modified,created,files,totalbytes,generation)
SELECT $root||'\d'||printf('%04d',i%1000)||'\f'||printf('%09d',i)||'.e'||(i%40),
  $root||'\d'||printf('%04d',i%1000),'f'||printf('%09d',i)||'.e'||(i%40),0,
  (i*48271)%500000000,$now-(i%365)*864000000000,NULL,1,(i*48271)%500000000,1 FROM n;
UPDATE entries SET files=(SELECT count(*) FROM entries e WHERE e.parent=entries.path),
  totalbytes=(SELECT COALESCE(sum(bytes),0) FROM entries e WHERE e.parent=entries.path) WHERE directory=1;
INSERT INTO meta(key,value) VALUES('finished','{"unreadable":false}');
""";
      command.ExecuteNonQuery(); transaction.Commit();
    }
    var samples = new List<object>();
    using var process = Process.GetCurrentProcess();
    try
    {
      var scan = new ScanRead(file, root, false, File.GetLastWriteTimeUtc(file), false, 0, 0, null, "Saved", true);
      // The appended case asks for every entry in a table view and also serves as a correctness
      // check.
      foreach (var example in RecipeVocabulary.ScanExamples.Append<(string Query, string Recipe)>(("All entries, bounded table display",
                                                                     "{\"source\":\"scan\",\"view\":{\"table\":{}}}")))
      {
        long start = Stopwatch.GetTimestamp();
        // A full collection before and after each example keeps garbage from the previous example
        // out of the managed figures.
        double managedBefore = GC.GetTotalMemory(forceFullCollection: true) / 1048576.0;
        try
        {
          var result = await Task.Run(() => ScanRecipeQuery.Run(RecipeParser.Parse(example.Recipe).Recipe, "", root, scan, default));
          // Total must equal count, folders and files alike, while exactly 1000 table rows come
          // back.
          if (example.Query == "All entries, bounded table display" &&
              (result.Total != count || result.Table!.Rows.Length != 1000))
            throw new InvalidOperationException("The complete count and bounded table display disagree.");
          process.Refresh();
          samples.Add(new { example.Query, Milliseconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds,
                            Total = result.Total, result.Table!.Rows.Length,
                            ManagedBeforeMiB = managedBefore,
                            ManagedAfterMiB = GC.GetTotalMemory(forceFullCollection: true) / 1048576.0,
                            WorkingSetMiB = process.WorkingSet64 / 1048576.0,
                            PeakWorkingSetMiB = process.PeakWorkingSet64 / 1048576.0 });
          // Keeps the result reachable until after the after-memory reading, so its size is
          // counted there.
          GC.KeepAlive(result);
        }
        catch (TimeoutException pending) { samples.Add(new { example.Query, Milliseconds = Stopwatch.GetElapsedTime(start).TotalMilliseconds, pending.Message }); }
      }
      using var cancel = new CancellationTokenSource();
      var aggregation = ScanRecipeTests.Parse("{\"group\":{\"by\":[\"path\"],\"add\":{\"n\":\"sum size\"}}}", null,
                                              "\"table\":{}");
      using var entered = new ManualResetEventSlim();
      // The hook signals when the query starts; the wait is capped at 5000 ms, and a further 200
      // ms lets the aggregate get under way before cancelling.
      ScanRecipeQuery.TestStarted = entered.Set;
      var query = Task.Run(() => ScanRecipeQuery.Run(aggregation, "", root, scan, cancel.Token));
      await Task.Run(() => entered.Wait(5000));
      // The stop time is taken just before Cancel, so the measured time covers only the delay
      // until the query gives up.
      await Task.Delay(200); long stop = Stopwatch.GetTimestamp(); cancel.Cancel();
      // Finishing normally counts as failure; this InvalidOperationException escapes because the
      // catch only accepts cancellation.
      try { await query; throw new InvalidOperationException("Cancellation did not interrupt the aggregate."); }
      catch (OperationCanceledException) { }
      ScanRecipeQuery.TestStarted = null;
      long cancelled = (long)Stopwatch.GetElapsedTime(stop).TotalMilliseconds;
      string output = Path.Combine(runtime, "recipe-scan-benchmark-result.json");
      // ReservationBytes is the catalog file's size on disk.
      File.WriteAllText(output, JsonSerializer.Serialize(new { Entries = count, ReservationBytes = new FileInfo(file).Length,
                                                               CancelMilliseconds = cancelled, Results = samples },
                                                         new JsonSerializerOptions { WriteIndented = true }));
      Console.WriteLine(output);
    }
    finally { ScanRecipeQuery.TestStarted = null; }
  }
}
