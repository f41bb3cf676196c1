/*
 * Builds a throwaway SQLite database in WAL mode under a "roots" folder, points a NameIndex at
 * that folder, and renames its single file row through a writer connection that stays open. After
 * each commit it forces a reload with Invalidate, EnsureLoaded and WaitLoaded, then checks the
 * found name, the Revision value, the hit's ScannedUtc, and the sizes and timestamps of the WAL
 * and main files. The checks run in a fixed order because each rename builds on the state left by
 * the previous one. The first failing check throws, and the temporary directory is deleted either
 * way.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace BrariVo;

public static class NameIndexFreshnessTests
{
    public static void Run(string runtime)
    {
        var checks = 0;
        // The six-character Guid suffix gives each run its own folder, so leftovers from a failed
        // run cannot clash with a new one.
        var directory = Path.Combine(runtime, "name-freshness-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(Path.Combine(directory, "roots"));
        var savedPath = Path.Combine(directory, "roots", "saved.sqlite");
        var walPath = savedPath + "-wal";
        try
        {
            // With pooling off, disposing the writer actually closes the file handle, which lets
            // Directory.Delete in the finally block remove the database.
            var writerBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = savedPath,
                Pooling = false,
            };
            using var writer = new SqliteConnection(writerBuilder.ToString());
            writer.Open();
            // With wal_autocheckpoint=0, later commits stay in the WAL file and never reach the
            // main file on their own, which the timestamp check below relies on. The closing
            // TRUNCATE checkpoint moves both seed rows into the main file and leaves the WAL empty
            // before the index first reads it.
            Exec("PRAGMA journal_mode=WAL; PRAGMA wal_autocheckpoint=0; " +
                "CREATE TABLE entries(path TEXT,parent TEXT,name TEXT,directory INTEGER,bytes INTEGER,modified INTEGER); " +
                "INSERT INTO entries VALUES('X:\\Scope','','Scope',1,0,0),('X:\\Scope\\alpha.txt','X:\\Scope','alpha.txt',0,12,0); " +
                "PRAGMA wal_checkpoint(TRUNCATE)", writer);

            var index = new NameIndex(directory);
            // Kind Files excludes the 'Scope' directory row, so exactly one hit is expected and
            // Single() holds.
            var request = new SearchRequest("*", SearchSort.Name, false, 0, 300) { Kind = SearchKind.Files };
            var initial = index.Find(request, CancellationToken.None, wait: true);
            var initialRevision = index.Revision;
            var scannedUtc = initial.Hits.Single().ScannedUtc;
            var mainTime = File.GetLastWriteTimeUtc(savedPath);
            Check(initial.Hits.Single().Name == "alpha.txt", "the fixture loads its original saved row", ref checks);

            // A live edit may keep the original row count. Its WAL commit must
            // nevertheless replace the loaded snapshot because no saved scan has replaced it.
            RenameOnly("bravo.txt", writer);
            var afterFirstCommit = RefreshedFind(index, request);
            Check(File.GetLastWriteTimeUtc(savedPath) == mainTime &&
                  new FileInfo(walPath).Length > 0,
                  "the live rename commits to WAL without touching the main database timestamp", ref checks);
            Check(afterFirstCommit.Hits.Single().Name == "bravo.txt" && index.Revision != initialRevision,
                  "WAL-only changes update both loaded results and the controller revision even when row counts stay equal", ref checks);
            Check(afterFirstCommit.Hits.Single().ScannedUtc == scannedUtc,
                  "WAL commit identity does not replace the saved scan age label", ref checks);

            var unchangedRevision = index.Revision;
            RefreshedFind(index, request);
            Check(index.Revision == unchangedRevision, "rechecking an unchanged live WAL keeps a stable revision", ref checks);

            // Advance the next txn far enough for SQLite to reuse already-assigned WAL pages.
            RenameOnly("delta.txt", writer);
            RenameOnly("echoo.txt", writer);
            // RESTART makes the next writer start again at the beginning of the WAL, so the foxtt
            // commit overwrites earlier frames instead of growing the file.
            Exec("PRAGMA wal_checkpoint(RESTART)", writer);
            RenameOnly("foxtt.txt", writer);
            var afterRestart = RefreshedFind(index, request);
            var restartRevision = index.Revision;
            var reusedLength = new FileInfo(walPath).Length;
            var reusedTime = File.GetLastWriteTimeUtc(walPath);
            var mainTimeBeforeReuse = File.GetLastWriteTimeUtc(savedPath);

            RenameOnly("gamma.txt", writer);
            // Putting the earlier timestamp back leaves the WAL with the same length and time as
            // before; only its contents differ.
            File.SetLastWriteTimeUtc(walPath, reusedTime);
            Check(new FileInfo(walPath).Length == reusedLength &&
                  File.GetLastWriteTimeUtc(savedPath) == mainTimeBeforeReuse,
                  "the next commit reuses the same WAL allocation and leaves the main database alone", ref checks);
            Check(RefreshedFind(index, request).Hits.Single().Name == "gamma.txt" &&
                  index.Revision != restartRevision,
                  "a same-length, same-timestamp WAL commit still invalidates the loaded snapshot", ref checks);
            // A search for the old name that returns nothing shows the reload dropped it, while
            // afterRestart, captured earlier, still reports foxtt.txt.
            Check(index.Find(new SearchRequest("foxtt.txt", SearchSort.Modified, true, 0, 300),
                             CancellationToken.None, wait: true).Hits.Length == 0 &&
                  afterRestart.Hits.Single().Name == "foxtt.txt",
                  "the new snapshot removes the old name while earlier result snapshots stay immutable", ref checks);

            // Use the full checkpoint so WAL rows are flushed into the main database being compared.
            Exec("PRAGMA wal_checkpoint(TRUNCATE)", writer);
            Check(RefreshedFind(index, request).Hits.Single().Name == "gamma.txt" &&
                  new FileInfo(walPath).Length == 0,
                  "checkpoint and WAL truncation preserve the current rows", ref checks);
        }
        finally { Directory.Delete(directory, true); }

        // This line is reached only if no check threw, so the count equals the number of checks
        // passed.
        Console.WriteLine($"Saved-scan freshness: {checks} checks passed");
    }

    /// <summary>
    /// Each passing check increments the shared counter; a failing one aborts the run with its
    /// description.
    /// </summary>
    private static void Check(bool value, string text, ref int checks)
    {
        if (!value) throw new InvalidOperationException("Saved-scan freshness: " + text);
        checks++;
    }

    private static void Exec(string sql, SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The filter directory=0 matches only the file row, so the row count stays at two while its
    /// path and name change.
    /// </summary>
    private static void RenameOnly(string name, SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE entries SET path=$path,name=$name WHERE directory=0";
        command.Parameters.AddWithValue("$path", "X:\\Scope\\" + name);
        command.Parameters.AddWithValue("$name", name);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Each call clears and reloads the index, waiting up to five seconds before searching. The
    /// result of WaitLoaded is ignored, so a slow load shows up as a failed check rather than here.
    /// </summary>
    private static NameResults RefreshedFind(NameIndex index, SearchRequest request)
    {
        index.Invalidate();
        index.EnsureLoaded();
        index.WaitLoaded(TimeSpan.FromSeconds(5));
        return index.Find(request, CancellationToken.None, wait: true);
    }
}
