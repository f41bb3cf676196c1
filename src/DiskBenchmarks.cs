/*
 * Benchmarks a DiskStore on three synthetic datasets, each built in its own throwaway directory
 * under the runtime folder, then writes a JSON report and deletes that directory. Run calls
 * RunCase for each size. RunCase imports folder and file entries in batches, finishes the
 * snapshot, and checks the aggregates through the store and through a direct read-only SQLite
 * query. It then times paged child queries and a burst of updates, reopens the database and checks
 * the totals again. The first failed Check stops the remaining cases, but the report is still
 * written and the failure is rethrown.
 */
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace BrariVo;

public static class DiskBenchmarks
{
    /// <summary>
    /// The root has this many child folders, and file index i belongs to folder i % 100.
    /// </summary>
    const int ChildFolders = 100;
    /// <summary>
    /// Entries per Import call, with a working-set sample after each batch.
    /// </summary>
    const int BatchSize = 2000;
    /// <summary>
    /// The second-page check in RunCase compares against a literal 64, which equals this value.
    /// </summary>
    const int PageSize = 64;
    /// <summary>
    /// The burst rewrites file indexes 0..999, so every case needs at least 1,000 file rows; the
    /// smallest case has 9,899.
    /// </summary>
    const int BurstSize = 1000;
    /// <summary>
    /// A fixed timestamp keeps every generated entry the same from run to run; the burst uses one
    /// second later so each entry differs from the stored one.
    /// </summary>
    static readonly DateTime ModifiedUtc = new(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    public static void Run(string runtime)
    {
        var root = Paths.Normalize(runtime);
        Directory.CreateDirectory(root);
        // DeleteOwned recognizes this directory only by its "storage-benchmark-" prefix followed
        // by an "N"-format GUID.
        var owned = Path.Combine(root, "storage-benchmark-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(owned);
        var rows = new List<StorageResult>(3);
        var started = DateTime.UtcNow;
        Exception? failure = null;
        try
        {
            // Sizes count all rows, including the root and 100 folders, so 10,000 gives 9,899 file
            // rows.
            foreach (var requested in new[] { 10_000, 100_000, 1_000_000 })
                rows.Add(RunCase(owned, requested));
        }
        catch (Exception ex)
        {
            // The exception is kept rather than thrown so the finally block can still write a
            // report with the cases that completed.
            failure = ex;
        }
        finally
        {
            // A cleanup error is merged with any earlier failure, so neither error hides the
            // other.
            try { DeleteOwned(root, owned); }
            catch (Exception ex) { failure = failure is null ? ex : new AggregateException(failure, ex); }
            var output = new
            {
                version = 1,
                started,
                finished = DateTime.UtcNow,
                success = failure is null,
                dataset = "Actual SQLite rows, including the root and 100 child folders. Synthetic paths never exist on disk; only disposable databases are created.",
                memoryProbe = "Working set sampled after each import batch and every 25 burst updates. Process lifetime peak is the native Windows peak counter, not a per-case peak.",
                batchSize = BatchSize, pageSize = PageSize, failure = failure?.ToString(), rows
            };
            // The report goes into the runtime folder, outside the deleted directory, so it
            // remains after cleanup.
            File.WriteAllText(Path.Combine(root, "storage-benchmark.json"), JsonSerializer.Serialize(output, new JsonSerializerOptions { WriteIndented = true }));
        }
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace of the failure.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    static StorageResult RunCase(string owned, int requestedRows)
    {
        var caseDirectory = Path.Combine(owned, "rows-" + requestedRows.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(caseDirectory);
        // The store's root is a path that is never created; every entry is a synthetic path stored
        // only in SQLite.
        var root = Paths.Normalize(Path.Combine(caseDirectory, "nonexistent-world"));
        var database = Path.Combine(caseDirectory, "world.sqlite");
        // Folder names are zero-padded, folder-000 through folder-099, and are joined with a
        // backslash.
        var parents = Enumerable.Range(0, ChildFolders).Select(i => root + "\\folder-" + i.ToString("D3", CultureInfo.InvariantCulture)).ToArray();
        // The root and the 100 folders are subtracted, so 100,000 requested rows gives 99,899
        // files.
        var fileRows = requestedRows - ChildFolders - 1;
        // These arrays track the expected per-folder counts and bytes while entries are generated,
        // so VerifyTotals can compare them with the stored aggregates.
        var folderFiles = new long[ChildFolders];
        var folderBytes = new long[ChildFolders];
        long expectedBytes = 0, persistedRows = 0, finalRows = 0;
        var memory = new MemoryProbe();
        var before = memory.Sample();
        double importSeconds, aggregateMs, importAndAggregateSeconds, afterImportMb, childPageMs, burstMs, afterBurstMb;
        double[] pageMs;
        long sqliteBytes;
        using (var store = new DiskStore(database, root, false))
        {
            var import = Stopwatch.StartNew();
            // The folders are imported first as empty directory entries in snapshot 1, before any
            // file that names them as its parent.
            store.Import(parents.Select(p => new DiskEntry(0, p, root, Paths.Name(p), true, 0, ModifiedUtc, 0, 0, ModifiedUtc.AddDays(-1), false)).ToArray(), 1);
            var batch = new List<DiskEntry>(BatchSize);
            // For 9,899 files, the batch offsets are 0, 2000, 4000, 6000 and 8000, and the last
            // batch holds 1,899 entries.
            for (int offset = 0; offset < fileRows; offset += BatchSize)
            {
                batch.Clear();
                for (int index = offset; index < Math.Min(fileRows, offset + BatchSize); index++)
                {
                    var entry = FileEntry(parents, index, FileBytes(index), ModifiedUtc);
                    batch.Add(entry);
                    folderFiles[index % ChildFolders]++;
                    folderBytes[index % ChildFolders] += entry.Bytes;
                    expectedBytes += entry.Bytes;
                }
                store.Import(batch, 1);
                memory.Sample();
            }
            // The import stopwatch keeps running, so importAndAggregateSeconds also includes
            // FinishSnapshot, which is timed on its own as aggregateMs.
            importSeconds = import.Elapsed.TotalSeconds;
            var aggregate = Stopwatch.StartNew();
            store.FinishSnapshot(1, completed: true);
            aggregate.Stop();
            aggregateMs = aggregate.Elapsed.TotalMilliseconds;
            importAndAggregateSeconds = import.Elapsed.TotalSeconds;
            afterImportMb = memory.Sample();
            VerifyTotals(store, root, parents, folderFiles, folderBytes, requestedRows, fileRows, expectedBytes);
            // The row, file and byte totals are checked again through a separate SQLite
            // connection, outside DiskStore's own query methods.
            var persisted = PersistedTotals(database);
            Check(persisted.Rows == requestedRows && persisted.Files == fileRows && persisted.Bytes == expectedBytes, "actual persisted row/file/byte totals after import");
            persistedRows = persisted.Rows;
            var page = Stopwatch.StartNew();
            // Offset 25 with limit 25 must return a full page, because the root has 100 folder
            // children.
            var pageOne = store.Children(root, 25, 25);
            page.Stop();
            childPageMs = page.Elapsed.TotalMilliseconds;
            Check(pageOne.Length == 25 && pageOne.All(p => p.IsDirectory && p.Parent == root), "bounded root child page");
            var pageA = store.Children(parents[0], 0, PageSize);
            var pageB = store.Children(parents[0], PageSize, PageSize);
            // With 9,899 files, folder 0 holds indexes 0, 100, …, 9800, which is 99 files, so
            // pageB must hold min(64, 35) = 35 entries that share no Id with pageA.
            Check(pageA.Length == PageSize && pageB.Length == Math.Min(64, folderFiles[0] - 64) && !pageA.Select(p => p.Id).Intersect(pageB.Select(p => p.Id)).Any(), "distinct bounded file pages");
            pageMs = new double[ChildFolders];
            for (int i = 0; i < pageMs.Length; i++)
            {
                var sample = Stopwatch.StartNew();
                // Offsets cycle through 0, 8 and 16. Each folder holds at least 98 files, and 16 +
                // 64 = 80 fits within that, so every page should be full.
                var page10 = store.Children(parents[i], (i % 3) * 8, PageSize);
                sample.Stop();
                Check(page10.Length == PageSize, "paged children response bound");
                pageMs[i] = sample.Elapsed.TotalMilliseconds;
            }

            var burst = Stopwatch.StartNew();
            var now = DateTime.UtcNow;
            for (int i = 0; i < BurstSize; i++)
            {
                // Each of the first 1,000 files grows by 1,024 bytes. Index i is in folder i %
                // 100, so each folder receives ten updates.
                var changed = FileEntry(parents, i, FileBytes(i) + 1024, ModifiedUtc.AddSeconds(1));
                // Upsert must return true for every entry, since each one changes the size and
                // timestamp of a stored file.
                Check(store.Upsert(changed, 1, now, true), "existing-file burst changes the stored entry");
                folderBytes[i % ChildFolders] += 1024;
                expectedBytes += 1024;
                // The probe samples at i = 0, 25, …, 975, which is 40 samples during the burst.
                if (i % 25 == 0) memory.Sample();
            }
            burst.Stop();
            burstMs = burst.Elapsed.TotalMilliseconds;
            afterBurstMb = memory.Sample();
            VerifyTotals(store, root, parents, folderFiles, folderBytes, requestedRows, fileRows, expectedBytes);
            Check(store.Activities(BurstSize).Length == BurstSize && store.Activities(BurstSize).All(a => a.Kind == ActivityKind.Modified), "all existing-file burst changes are stored as modifications");
            for (int i = 0; i < BurstSize; i++)
            {
                // FileEntry is rebuilt here only to get the path; the bytes argument is not used
                // for the lookup.
                var updated = store.Get(FileEntry(parents, i, 0, ModifiedUtc).Path)?.Bytes;
                long expected = FileBytes(i) + 1024;
                Check(updated == expected, "burst leaves exact final file metadata");
            }
        }
        // A second DiskStore on the same file checks that the totals and the activity history were
        // written to disk.
        using (var reopened = new DiskStore(database, root, false))
        {
            VerifyTotals(reopened, root, parents, folderFiles, folderBytes, requestedRows, fileRows, expectedBytes);
            var persisted = PersistedTotals(database);
            finalRows = persisted.Rows;
            Check(persisted.Rows == requestedRows && persisted.Files == fileRows && persisted.Bytes == expectedBytes, "actual row/file/byte totals survive database reopen");
            Check(reopened.Activities(BurstSize).Length == BurstSize, "burst history survives database reopen");
        }
        memory.Sample();
        // Every file in the case directory is counted, including any side files SQLite leaves next
        // to the database.
        sqliteBytes = Directory.EnumerateFiles(caseDirectory).Sum(path => new FileInfo(path).Length);
        // Percentile expects sorted input.
        Array.Sort(pageMs);
        Console.WriteLine($"Storage {requestedRows:N0} rows: import+aggregate {importAndAggregateSeconds:F3}s; 1,000 updates {burstMs:F1}ms; child-page p95 {Percentile(pageMs,.95):F3}ms; working set {afterBurstMb:F1}MB.");
        return new(requestedRows, fileRows, ChildFolders + 1, persistedRows, finalRows, expectedBytes, importSeconds, aggregateMs, importAndAggregateSeconds, BurstSize, burstMs, PageSize, Percentile(pageMs, .50), Percentile(pageMs, .95), Percentile(pageMs, .99), childPageMs, before, afterImportMb, afterBurstMb, memory.SampledPeakMb, memory.LifetimePeakMb, sqliteBytes);
    }

    /// <summary>
    /// Entries are deterministic; for example, index 42 gives folder-042\file-00000042.dat.
    /// </summary>
    static DiskEntry FileEntry(string[] parents, int index, long bytes, DateTime modified)
    {
        var parent = parents[index % ChildFolders];
        var name = "file-" + index.ToString("D8", CultureInfo.InvariantCulture) + ".dat";
        return new(0, parent + "\\" + name, parent, name, false, bytes, modified, 1, bytes, ModifiedUtc.AddDays(-1), false);
    }
    /// <summary>
    /// Sizes cycle from 1 to 4096 bytes: index 4095 gives 4096, and index 4096 gives 1 again.
    /// </summary>
    static long FileBytes(int index) => (index % 4096) + 1;
    static void VerifyTotals(DiskStore store, string root, string[] parents, long[] folderFiles, long[] folderBytes, long expectedRows, long expectedFiles, long expectedBytes)
    {
        // The property pattern also fails the check when Get returns null for the root.
        Check(store.Count == expectedRows && store.Get(root) is { Files: var rootFiles, TotalBytes: var rootBytes } && rootFiles == expectedFiles && rootBytes == expectedBytes, "root and stored row totals");
        var rootChildren = store.ChildTotals(root);
        Check(rootChildren.Directories == ChildFolders && rootChildren.Files == expectedFiles && rootChildren.Bytes == expectedBytes, "root child totals conserve data");
        for (int i = 0; i < ChildFolders; i++)
        {
            var folder = store.Get(parents[i]);
            Check(folder is not null && folder.Files == folderFiles[i] && folder.TotalBytes == folderBytes[i], "all child-folder aggregates");
        }
    }
    static (long Rows, long Files, long Bytes) PersistedTotals(string database)
    {
        // The connection is read-only with pooling off, so closing it releases the database file.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // Returns one row with the total rows, the non-directory rows and their bytes; coalesce
        // makes the sums 0 on an empty table.
        command.CommandText = "SELECT count(*),coalesce(sum(CASE WHEN directory=0 THEN 1 ELSE 0 END),0),coalesce(sum(CASE WHEN directory=0 THEN bytes ELSE 0 END),0) FROM entries";
        using var read = command.ExecuteReader(); read.Read();
        return (read.GetInt64(0), read.GetInt64(1), read.GetInt64(2));
    }
    /// <summary>
    /// Nearest-rank percentile: with 100 samples, p = .95 gives ceil(95) - 1, which is index 94.
    /// </summary>
    static double Percentile(double[] sorted, double p) => sorted[Math.Clamp((int)Math.Ceiling(sorted.Length * p) - 1, 0, sorted.Length - 1)];
    static void Check(bool value, string detail) { if (!value) throw new InvalidOperationException("Storage benchmark failed: " + detail); }
    static void DeleteOwned(string runtime, string owned)
    {
        // Cleanup only goes ahead when the directory sits directly under runtime and its name is
        // the prefix plus a GUID that parses.
        var normalized = Paths.Normalize(owned); var parent = Paths.Normalize(Path.GetDirectoryName(normalized)!);
        var name = Path.GetFileName(normalized);
        if (!parent.Equals(runtime, StringComparison.OrdinalIgnoreCase) || !Paths.Under(normalized, runtime) ||
            !name.StartsWith("storage-benchmark-", StringComparison.Ordinal) || !Guid.TryParseExact(name["storage-benchmark-".Length..], "N", out _))
            throw new InvalidOperationException("Refusing cleanup outside the dedicated benchmark directory.");
        if (Directory.Exists(normalized))
        {
            // Deletion is refused if the directory is a reparse point, so the recursive delete
            // cannot pass through a link to another location.
            if ((File.GetAttributes(normalized) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Refusing cleanup of a substituted benchmark directory.");
            Directory.Delete(normalized, true);
        }
    }

    /// <summary>
    /// One instance per completed case is serialized into the report's rows array.
    /// </summary>
    sealed record StorageResult(
        int RequestedRows, int FileRows, int FolderRows, long PersistedRowsBeforeBurst, long PersistedRowsAfterReopen, long FinalLogicalBytes,
        double ImportSeconds, double AggregateMilliseconds, double ImportAndAggregateSeconds,
        int BurstModifiedFiles, double BurstMilliseconds,
        int PageLimit, double ChildPageP50Milliseconds, double ChildPageP95Milliseconds, double ChildPageP99Milliseconds,
        double RootChildPageMilliseconds,
        double WorkingSetBeforeMb, double WorkingSetAfterImportMb, double WorkingSetAfterBurstMb,
        double SampledCasePeakWorkingSetMb, double ProcessLifetimePeakWorkingSetMb, long DatabaseBytes);

    /// <summary>
    /// Reads the process memory counters through kernel32, so it works only on Windows.
    /// </summary>
    sealed class MemoryProbe
    {
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        struct MemoryCounters
        {
            /// <summary>
            /// The field order follows the native process memory counters layout, and Size must be
            /// set before the call.
            /// </summary>
            public uint Size, PageFaults;
            public nuint PeakWorkingSet, WorkingSet, PeakPagedPool, PagedPool, PeakNonPagedPool, NonPagedPool, PageFile, PeakPageFile;
        }
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool K32GetProcessMemoryInfo(IntPtr process, ref MemoryCounters counters, uint size);
        public double SampledPeakMb { get; private set; }
        public double LifetimePeakMb { get; private set; }
        public double Sample()
        {
            var counters = new MemoryCounters { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MemoryCounters>() };
            // IntPtr(-1) is the Win32 pseudo-handle for the current process.
            if (!K32GetProcessMemoryInfo(new IntPtr(-1), ref counters, counters.Size)) throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            // The working set is reported in bytes and divided by 1,048,576 to give MiB.
            double current = counters.WorkingSet / 1048576.0;
            SampledPeakMb = Math.Max(SampledPeakMb, current);
            // PeakWorkingSet is the operating system's peak over the whole process lifetime.
            // SampledPeakMb covers only this probe's samples, and each case creates a new probe.
            LifetimePeakMb = Math.Max(LifetimePeakMb, counters.PeakWorkingSet / 1048576.0);
            return current;
        }
    }
}
