/*
 * Builds a synthetic disk map, runs the McpData queries against it, and fails by throwing on the
 * first check that does not hold. Twelve top folders each get eight subfolders of thirty files and
 * a links folder, where sixty extra names reuse randomly chosen files' sizes and identities. The
 * map is imported through DiskStore and reopened read-only. Fed then holds the rows read back and
 * each identity's first path, so Listed can recompute by brute force what Walked gets from
 * McpData.Largest. Later steps inspect query plans, time a 400,000-file map, and compare a real
 * scan's finished state with the imported map's.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace BrariVo;

public static class McpQueriesTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        // An eight-character random suffix keeps runs from sharing a folder; the outer finally
        // deletes it.
        string folder = Path.Combine(runtime, "mcp-queries-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "map.sqlite");

        string root = @"Q:\Data";
        try
        {
            Fed fed = new Fed { entries = new List<DiskEntry>(), identities = new List<string>(), now = DateTime.UtcNow };
            // The fixed seed makes sizes and link targets repeat between runs, so a failure can be
            // reproduced.
            Random random = new Random(11);
            var files = new List<(string Path, long Bytes, string Identity)>();
            for (int top = 0; top < 12; top++)
            {
                string topPath = $@"{root}\Top {top:D2}";
                fed.Add(topPath, true, 0, $"D:{top}");
                fed.Add(topPath + @"\links", true, 0, $"D:{top}:links");
                for (int sub = 0; sub < 8; sub++)
                {
                    // Alternating prefixes give siblings names such as sub_0, Sub_1 and sub_2,
                    // which differ in case.
                    string subPath = $@"{topPath}\{(sub % 2 == 0 ? "sub" : "Sub")}_{sub}";
                    fed.Add(subPath, true, 0, $"D:{top}:{sub}");
                    for (int n = 0; n < 30; n++)
                    {
                        // About one file in four gets exactly 4096 bytes, so many sizes tie and
                        // the order must fall back on path; the rest get 1 to 4,999,999 bytes.
                        long bytes = random.Next(0, 4) == 0 ? 4096 : random.Next(1, 5_000_000);
                        string path = $@"{subPath}\file {n:D2}.bin";
                        string identity = $"F:{top}:{sub}:{n}";
                        fed.Add(path, false, bytes, identity);
                        files.Add((path, bytes, identity));
                    }
                }
            }
            // Each link copies a random file's size and identity, so one file shows under two
            // paths; the same file may be picked twice.
            for (int link = 0; link < 60; link++)
            {
                var (path, bytes, identity) = files[random.Next(files.Count)];
                fed.Add($@"{root}\Top {random.Next(12):D2}\links\link {link:D2} {Paths.Name(path)}", false, bytes, identity);
            }
            // The store is disposed before the read-only connection below opens the same file.
            using (DiskStore store = new DiskStore(file, root, false))
            {
                store.Import(fed.entries, 1, default, fed.identities);
                store.FinishSnapshot(1, default, true);
            }

            // Pooling is off so that, after ClearAllPools, no handle keeps the file open when the
            // folder is deleted.
            fed.db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            try
            {
                fed.db.Open();
                fed.cache = new McpData.SavedCache(file, root, fed.now, false);
                fed.all = new List<(string Path, bool Directory, long Bytes, string Identity)>();
                using (var command = fed.db.CreateCommand())
                {
                    // Folders report totalbytes and files report bytes, which matches the Bytes
                    // that Largest returns, so both sides format to the same string.
                    command.CommandText = "SELECT path,directory,CASE WHEN directory=1 THEN totalbytes ELSE bytes END,identity FROM entries";
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                        fed.all.Add((reader.GetString(0), reader.GetInt64(1) != 0, reader.GetInt64(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
                }
                // Maps each file identity to its smallest path under DiskStore.PathOrder; that
                // path is the only name of a shared file that a listing may show.
                fed.firstNames = fed.all.Where(r => !r.Directory && r.Identity != null).GroupBy(r => r.Identity).ToDictionary(g => g.Key, g => g.Select(r => r.Path).Min(DiskStore.PathOrder));

                int compared = 0;
                bool same = true;
                // Four starts, four depths, two kinds and three limits give 4 × 4 × 2 × 3 = 96
                // comparisons, the count checked below.
                foreach (string start in new[] { root, root + @"\Top 03", root + @"\Top 00", root + @"\Top 07\Sub_3" })
                    foreach (int depth in new[] { 1, 2, 3, int.MaxValue })
                        foreach (bool filesOnly in new[] { false, true })
                            foreach (int wanted in new[] { 1, 7, 201 })
                            {
                                // Using &= keeps one mismatch from being overwritten while the
                                // loop goes on counting.
                                same &= fed.Listed(start, depth, filesOnly, wanted).SequenceEqual(fed.Walked(start, depth, filesOnly, wanted));
                                compared++;
                            }
                Check(same && compared == 96, $"the best-first walk gives exactly what listing every entry gives ({compared} folders, depths, kinds and limits)", ref checks);

                // There are 12 × 8 × 30 = 2880 files, so a limit of 3000 returns all of them.
                string[] listed = fed.Walked(root, int.MaxValue, true, 3000).Select(r => r.Split('|')[0]).ToArray();
                // Every identity is listed once, so the count equals files.Count only if no link
                // is listed beside its original.
                Check(listed.Length == files.Count && listed.All(fed.Shown), "every file comes once: a second name only where it is the file's first path", ref checks);
                // The filter rejects every path under Top 05, and none of those may appear in the
                // result.
                Check(McpData.Largest(fed.db, fed.cache, root, 2, false, 201, path => !path.Contains("Top 05"), default).Item1.All(r => !r.Item1.Path.Contains("Top 05")), "what may not be shown is neither shown nor opened", ref checks);

                string byParent = fed.Plan("SELECT path,name,directory,CASE WHEN directory=1 THEN totalbytes ELSE bytes END,modified,files,identity FROM entries WHERE parent=$parent ORDER BY totalbytes DESC", ("$parent", root));
                string byIdentity = fed.Plan("SELECT 1 FROM entries WHERE identity=$identity AND directory=0 AND path<$path LIMIT 1", ("$identity", "F:1:1:1"), ("$path", root + @"\x"));
                // With no SCAN and no temporary B-tree, the index supplies both the rows and the
                // descending size order.
                Check(byParent.Contains("ix_parent_size") && !byParent.Contains("SCAN") && !byParent.Contains("TEMP B-TREE"), "a folder's entries come from the parent and size index, largest first (" + byParent + ")", ref checks);
                Check(byIdentity.Contains("ix_identity") && !byIdentity.Contains("SCAN"), "a file's other names come from the identity index (" + byIdentity + ")", ref checks);

                // Forty folders each hold a hundred subfolders, since sub / 100 runs from 0 to 39,
                // and each subfolder holds a hundred files: 400,000 files in all.
                string big = Path.Combine(folder, "big.sqlite");
                using (DiskStore store = new DiskStore(big, root, false))
                {
                    var batch = new List<DiskEntry>();
                    var identities = new List<string>();
                    for (int dir = 0; dir < 40; dir++)
                    {
                        string path = $@"{root}\d{dir:D2}";
                        batch.Add(new DiskEntry(0, path, root, Paths.Name(path), true, 0, fed.now, 0, 0, null, false));
                        identities.Add(null);
                    }
                    for (int sub = 0; sub < 4000; sub++)
                    {
                        string subPath = $@"{root}\d{sub / 100:D2}\f{sub:D4}";
                        batch.Add(new DiskEntry(0, subPath, Paths.Parent(subPath), Paths.Name(subPath), true, 0, fed.now, 0, 0, null, false));
                        identities.Add(null);
                        for (int n = 0; n < 100; n++)
                        {
                            long bytes = random.Next(1, 1 << 30);
                            batch.Add(new DiskEntry(0, $@"{subPath}\x{n:D3}", subPath, $"x{n:D3}", false, bytes, fed.now, 1, bytes, null, false));
                            identities.Add($"B:{sub}:{n}");
                        }
                        // Each subfolder adds 101 rows, so rows go to Import in chunks of about
                        // 50,000 rather than all at once.
                        if (batch.Count >= 50_000)
                        {
                            store.Import(batch, 1, default, identities);
                            batch.Clear();
                            identities.Clear();
                        }
                    }
                    // Imports whatever the last chunk left before the snapshot is finished.
                    store.Import(batch, 1, default, identities);
                    store.FinishSnapshot(1, default, true);
                }

                using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = big, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                {
                    connection.Open();
                    Stopwatch watch = Stopwatch.StartNew();
                    // The with expression copies the saved cache and only points File at the big
                    // map.
                    var largestFiles = McpData.Largest(connection, fed.cache with { File = big }, root, int.MaxValue, true, 101, _ => true, default);
                    var largestDeep = McpData.Largest(connection, fed.cache with { File = big }, root, 8, false, 201, _ => true, default);
                    // Both queries must run within three seconds together and return exactly the
                    // number of rows asked for.
                    Check(largestFiles.Item1.Count == 101 && largestDeep.Item1.Count == 201 && !largestFiles.Item2 && watch.Elapsed < TimeSpan.FromSeconds(3), $"on 400,000 files the largest 101 and the largest 201 entries eight levels deep take {watch.ElapsedMilliseconds} ms", ref checks);
                    connection.Close();

                    string scanned = Path.Combine(folder, "scanned");
                    Directory.CreateDirectory(Path.Combine(scanned, "a"));
                    File.WriteAllBytes(Path.Combine(scanned, "a", "one.bin"), new byte[10]);
                    // A real scan of one folder holding a single ten-byte file; the loop waits up
                    // to twenty seconds for the phase to become Live.
                    using (DiskSource source = new DiskSource(Path.Combine(folder, "runtime"), null) { Feed = null })
                    {
                        source.OpenAsync(scanned, DiskScanScope.Full).GetAwaiter().GetResult();
                        DateTime cut = DateTime.UtcNow.AddSeconds(20);
                        while (source.Status.Phase != "Live" && DateTime.UtcNow < cut)
                            Thread.Sleep(50);
                    }
                    // Single also asserts that the scan wrote exactly one map.
                    string map = Directory.GetFiles(Path.Combine(folder, "runtime", "roots"), "*.sqlite").Single();
                    using (var scannedMap = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = map, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString()))
                    {
                        scannedMap.Open();
                        var finished = McpData.Finished(scannedMap);
                        bool claims = false;
                        // Claims holds only if the scanned map gives (true, false) and the
                        // imported map then gives (false, false).
                        if (finished.Item1 && !finished.Item2)
                        {
                            finished = McpData.Finished(fed.db);
                            claims = !finished.Item1 && !finished.Item2;
                        }
                        Check(claims, "a finished scan says so; a map that never recorded it does not claim it", ref checks);
                    }
                }
            }
            finally { fed.db?.Dispose(); }
        }
        finally { SqliteConnection.ClearAllPools(); try { Directory.Delete(folder, true); } catch (IOException) { } }
        // Runs after cleanup, so it is reached only when every check passed and none threw.
        Console.WriteLine($"PASS {checks} MCP query checks.");
    }
    /// <summary>
    /// Throws on the first false value and names the check; otherwise adds one to the running
    /// count.
    /// </summary>
    static void Check(bool value, string name, ref int count) { if (!value) throw new InvalidOperationException("MCP queries: " + name); count++; }

    /// <summary>
    /// Shared state for the first map: the imported entries with a parallel identity list, then the
    /// rows read back, first names, connection and cache.
    /// </summary>
    sealed class Fed
    {
        public List<DiskEntry> entries;
        public DateTime now;
        public List<string> identities;
        public List<(string Path, bool Directory, long Bytes, string Identity)> all;
        public Dictionary<string, string> firstNames;
        public SqliteConnection db;
        public McpData.SavedCache cache;

        /// <summary>
        /// Files get a count of 1 and their size as the second byte figure; folders get 0.
        /// Identities stay aligned by index with entries.
        /// </summary>
        internal void Add(string path, bool directory, long bytes, string identity) { entries.Add(new DiskEntry(0L, path, Paths.Parent(path), Paths.Name(path), directory, bytes, now, directory ? 0 : 1, bytes, null, false)); identities.Add(identity); }
        internal string[] Listed(string start, int depth, bool filesOnly, int wanted)
        {
            // A start of Q:\Data has one backslash, so its child Q:\Data\Top 00, with two, is at
            // depth 1.
            int levels = start.TrimEnd('\\').Count(c => c == '\\');
            // Keeps entries below start but not start itself, within depth, of the wanted kind,
            // and a shared file only at its first name. It then orders by size descending with
            // PathOrder breaking ties, and takes the limit.
            return [.. all.Where(r => Paths.Under(r.Path, start) && !r.Path.Equals(start, StringComparison.OrdinalIgnoreCase) && r.Path.Count(c => c == '\\') - levels <= depth && (!filesOnly || !r.Directory) && (r.Directory || r.Identity == null || firstNames[r.Identity] == r.Path)).OrderByDescending(r => r.Bytes).ThenBy(r => r.Path, DiskStore.PathOrder).Take(wanted).Select(r => $"{r.Path}|{r.Bytes}")];
        }
        /// <summary>
        /// Formats results as path|bytes, the same as Listed, so SequenceEqual compares content and
        /// order.
        /// </summary>
        internal string[] Walked(string start, int depth, bool filesOnly, int wanted) => [.. McpData.Largest(db, cache, start, depth, filesOnly, wanted, _ => true, default).Item1.Select(r => $"{r.Item1.Path}|{r.Item1.Bytes}")];
        /// <summary>
        /// A path inside a links folder counts as shown only when it is some identity's first name.
        /// </summary>
        internal bool Shown(string p) => !p.Contains(@"\links\") || firstNames.ContainsValue(p);
        /// <summary>
        /// Returns the detail column of each EXPLAIN QUERY PLAN row, joined with bars, for the
        /// index checks above.
        /// </summary>
        internal string Plan(string sql, params (string, object)[] values)
        {
            using var c = db.CreateCommand();
            c.CommandText = "EXPLAIN QUERY PLAN " + sql;
            foreach (var (key, value) in values) c.Parameters.AddWithValue(key, value);
            using var r = c.ExecuteReader();
            var rows = new List<string>();
            while (r.Read()) rows.Add(r.GetString(3));
            return string.Join(" | ", rows);
        }
    }
}
