using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>
/// The SQLite cache of one scanned root: an entries table holding every stored file and folder
/// with its folder totals, the activity history of the root, and a meta table of saved places.
/// Other readers open the same file read-only, so the table layout is theirs as much as ours.
/// </summary>
/// <remarks>
/// A folder's Files and TotalBytes are the store's own: they sum what is stored below it and are
/// kept exact as entries come and go. A file counts itself once; the other names of a hard-linked
/// file (same identity) count nothing, so the size is counted once under the name whose path sorts
/// first. Writes run one at a time under the store's gate; readers that need several reads to agree
/// hold it through <see cref="ConsistentRead{T}"/>.
/// </remarks>
public sealed class DiskStore : IDisposable
{
    public const int ActivityRetention = 10000;
    /// <summary>
    /// Accumulated Import timings in Stopwatch ticks: staging, identities, deltas, counting,
    /// merging, totals and commits.
    /// </summary>
    public static readonly long[] ImportTicks = new long[7];
    public static long FinishTicks;
    public static long EndBulkTicks;
    /// <summary>The order of paths in the store: SQLite's NOCASE order of the UTF-8 text.</summary>
    public static readonly IComparer<string> PathOrder = Comparer<string>.Create(ComparePaths);

    const string Columns = "id,path,parent,name,directory,bytes,modified,files,totalbytes,created";
    const string IdentityIndex = "CREATE INDEX IF NOT EXISTS ix_identity ON entries(identity,path)";
    static readonly char[] Separators = ['\\', '/'];

    private readonly object gate = new();
    private readonly SqliteConnection db;
    private long count;
    private long revision = 1;
    private long dataRevision = 1;
    private long activityRevision = 1;
    private bool disposed;
    private bool bulk;
    private (int Limit, long Revision, WorldActivity[] Rows) activities;

    public DiskStore(string dbFile, string root, bool processPathsOnly = false)
    {
        Root = root;
        ProcessPathsOnly = processPathsOnly;
        CacheFile = Path.GetFullPath(dbFile);
        Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
        // Pooling is off so that Dispose releases the database file.
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = CacheFile, Pooling = false }.ToString());
        db.Open();
        try
        {
            using var cmd = db.CreateCommand();
            // WAL lets the read-only readers of this file keep their snapshot while the store writes.
            cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; " +
                "CREATE TABLE IF NOT EXISTS entries(id INTEGER PRIMARY KEY AUTOINCREMENT,path TEXT NOT NULL UNIQUE COLLATE NOCASE,parent TEXT NOT NULL COLLATE NOCASE,name TEXT NOT NULL,directory INTEGER NOT NULL,bytes INTEGER NOT NULL,modified INTEGER,files INTEGER NOT NULL,totalbytes INTEGER NOT NULL,generation INTEGER NOT NULL,identity TEXT,created INTEGER); " +
                "CREATE TABLE IF NOT EXISTS activities(id INTEGER PRIMARY KEY AUTOINCREMENT,kind INTEGER NOT NULL,path TEXT NOT NULL,oldpath TEXT,sourceutc INTEGER NOT NULL,observedutc INTEGER NOT NULL,source TEXT NOT NULL,detail TEXT NOT NULL,details TEXT,reference TEXT); " +
                "CREATE TABLE IF NOT EXISTS meta(key TEXT PRIMARY KEY,value TEXT NOT NULL);";
            cmd.ExecuteNonQuery();
            // CREATE TABLE IF NOT EXISTS does not alter an existing table, so caches written before
            // these columns existed get them added here, empty.
            foreach (var (table, column, type) in new[] { ("entries", "identity", "TEXT"), ("entries", "created", "INTEGER"), ("activities", "details", "TEXT"), ("activities", "reference", "TEXT") })
                if (!HasColumn(table, column))
                {
                    cmd.CommandText = "ALTER TABLE " + table + " ADD COLUMN " + column + " " + type;
                    cmd.ExecuteNonQuery();
                }
            // The parent index answers a folder's children largest first; the identity index finds a
            // file's other names.
            cmd.CommandText = "CREATE INDEX IF NOT EXISTS ix_parent_size ON entries(parent,totalbytes); " + IdentityIndex;
            cmd.ExecuteNonQuery();
            // The root is the one entry with an empty parent; a new cache starts with it alone.
            cmd.CommandText = "INSERT OR IGNORE INTO entries(path,parent,name,directory,bytes,files,totalbytes,generation) VALUES($path,'',$name,1,0,0,0,0)";
            cmd.Parameters.AddWithValue("$path", root);
            cmd.Parameters.AddWithValue("$name", Paths.Name(root));
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT count(*) FROM entries";
            count = Convert.ToInt64(cmd.ExecuteScalar());
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    public string Root { get; }
    public string CacheFile { get; }
    public bool ProcessPathsOnly { get; }
    /// <summary>Rows in the entries table, the root included.</summary>
    public long Count => Interlocked.Read(ref count);
    /// <summary>Changes with every write: entries, totals or activities.</summary>
    public long Revision => Interlocked.Read(ref revision);
    /// <summary>Changes only when entries or their totals change.</summary>
    public long DataRevision => Interlocked.Read(ref dataRevision);

    /// <summary>
    /// Orders two paths as SQLite's NOCASE collation orders them: ASCII letters fold to lower case
    /// and everything else compares by code point, which is the byte order of UTF-8.
    /// </summary>
    public static int ComparePaths(string a, string b)
    {
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;
        int length = Math.Min(a.Length, b.Length);
        for (int i = 0; i < length; i++)
        {
            int x = a[i], y = b[i];
            if (x == y) continue;
            if (x is >= 'A' and <= 'Z') x += 32;
            if (y is >= 'A' and <= 'Z') y += 32;
            if (x == y) continue;
            // UTF-16 puts surrogates (code points above U+FFFF) below U+E000..U+FFFF; moving them
            // above gives code point order.
            if (x >= 0xD800 && y >= 0xD800)
            {
                x = x >= 0xE000 ? x - 0x800 : x + 0x2000;
                y = y >= 0xE000 ? y - 0x800 : y + 0x2000;
            }
            return x - y;
        }
        return a.Length - b.Length;
    }

    /// <summary>
    /// The identity of the file at this path as the volume gives it, the same text
    /// <see cref="FolderReader.Identity"/> makes from a listed item: volume serial and file index.
    /// </summary>
    public static string FileIdentity(string path)
    {
        using var file = FolderReader.Open(path);
        if (!FolderReader.GetFileInformationByHandle(file, out var information))
            throw new IOException(new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error()).Message + ": " + path);
        return FolderReader.Identity(information.VolumeSerial, (long)((ulong)information.FileIndexHigh << 32 | information.FileIndexLow));
    }

    // ---- reads ------------------------------------------------------------------------------

    public DiskEntry? Get(string path)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT " + Columns + " FROM entries WHERE path=$path";
            cmd.Parameters.AddWithValue("$path", path);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? Entry(reader) : null;
        }
    }

    /// <summary>
    /// Reads an entry without waiting for a write in progress. Returns false when the store is busy
    /// or closed, so a caller that must not block keeps what it read last.
    /// </summary>
    public bool TryGet(string path, out DiskEntry? entry)
    {
        entry = null;
        if (!Monitor.TryEnter(gate)) return false;
        try
        {
            if (disposed) return false;
            entry = Get(path);
            return true;
        }
        finally { Monitor.Exit(gate); }
    }

    public DiskEntry? GetById(long id)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT " + Columns + " FROM entries WHERE id=$id";
            cmd.Parameters.AddWithValue("$id", id);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? Entry(reader) : null;
        }
    }

    /// <summary>A page of what is directly in a folder, largest first.</summary>
    public DiskEntry[] Children(string parent, int offset, int limit)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT " + Columns + " FROM entries WHERE parent=$parent ORDER BY totalbytes DESC,id DESC LIMIT $limit OFFSET $offset";
            cmd.Parameters.AddWithValue("$parent", parent);
            cmd.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
            return Entries(cmd);
        }
    }

    /// <summary>
    /// How many entries are directly in a folder, with the files and bytes they hold between them.
    /// </summary>
    public (long Directories, long Files, long Bytes) ChildTotals(string parent)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT count(*),coalesce(sum(files),0),coalesce(sum(totalbytes),0) FROM entries WHERE parent=$parent";
            cmd.Parameters.AddWithValue("$parent", parent);
            using var reader = cmd.ExecuteReader();
            reader.Read();
            return (reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2));
        }
    }

    /// <summary>
    /// Entries whose name holds the text, in name order. The text is literal: LIKE's wildcards in
    /// it match only themselves.
    /// </summary>
    public DiskEntry[] Search(string query, int offset, int limit)
    {
        query = (query ?? "").Trim();
        if (query.Length == 0) return [];
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT " + Columns + " FROM entries WHERE name LIKE $name ESCAPE '!' ORDER BY name COLLATE NOCASE,id LIMIT $limit OFFSET $offset";
            cmd.Parameters.AddWithValue("$name", "%" + Like(query) + "%");
            cmd.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
            return Entries(cmd);
        }
    }

    /// <summary>
    /// Every stored entry matched against a query as the investigation filter matches it, counted
    /// in full, sorted and paged. Entries the scope did not read are marked unscanned first, so a
    /// size criterion never matches a size that was not collected.
    /// </summary>
    public DiskQueryPage Query(FilterQuery query, int offset, int limit, FilterField sort, bool descending = false,
        DiskScanScope? scope = null, bool cached = false, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        scope ??= DiskScanScope.Full;
        query ??= new FilterQuery();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            DiskEntry Annotated(DiskEntry e) => e with { IsUnscanned = e.IsDirectory ? !scope.Enumerates(e.Path, Root) : !scope.Observes(e.Path, Root) };
            db.CreateFunction("brarivo_filter", (long id, string path, string parent, string name, long directory, long bytes, long? modified, long files, long totalbytes) =>
                InvestigationFilter.Matches(query, Annotated(new DiskEntry(id, path, parent, name, directory != 0, bytes,
                    modified is { } m ? new DateTime(m, DateTimeKind.Utc) : null, files, totalbytes)), cached), true);
            db.CreateFunction("brarivo_extension", (string name) => Path.GetExtension(name).ToLowerInvariant(), true);
            // The sort is one of these fixed fragments; the id breaks ties, so pages never repeat a row.
            string order = sort switch
            {
                FilterField.Path => "path",
                FilterField.Size => "totalbytes",
                FilterField.Modified => "modified",
                FilterField.Extension => "brarivo_extension(name)",
                FilterField.Type => "directory",
                _ => "name COLLATE NOCASE",
            } + (descending ? " DESC,id DESC" : ",id");
            const string Match = "brarivo_filter(id,path,parent,name,directory,bytes,modified,files,totalbytes)";
            using var interrupt = cancellation.Register(() => SQLitePCL.raw.sqlite3_interrupt(db.Handle));
            try
            {
                using var cmd = db.CreateCommand();
                cmd.CommandText = "SELECT count(*) FROM entries WHERE " + Match;
                long total = Convert.ToInt64(cmd.ExecuteScalar());
                cancellation.ThrowIfCancellationRequested();
                cmd.CommandText = "SELECT " + Columns + " FROM entries WHERE " + Match + " ORDER BY " + order + " LIMIT $limit OFFSET $offset";
                cmd.Parameters.AddWithValue("$limit", Math.Max(0, limit));
                cmd.Parameters.AddWithValue("$offset", Math.Max(0, offset));
                var page = Entries(cmd).Select(Annotated).ToArray();
                return new DiskQueryPage(page, total, Root, DataRevision, cached || ProcessPathsOnly || scope.ProcessPathsOnly);
            }
            catch (SqliteException) when (cancellation.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellation);
            }
        }
    }

    /// <summary>Paths under a folder of files with this name and size, at most the limit.</summary>
    public string[] DuplicatePaths(string folder, string name, long bytes, int limit)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT path FROM entries WHERE directory=0 AND bytes=$bytes AND name=$name COLLATE NOCASE AND " + Inside + " ORDER BY path LIMIT $limit";
            cmd.Parameters.AddWithValue("$bytes", bytes);
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$limit", Math.Max(0, limit));
            AddInside(cmd, folder);
            var paths = new List<string>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) paths.Add(reader.GetString(0));
            return paths.ToArray();
        }
    }

    // Debug symbols, precompiled headers and incremental link state: files their tools rebuild.
    static readonly (string Extension, string Kind)[] Regenerable =
    [
        (".pdb", "debug symbols"), (".pch", "precompiled headers"), (".ipch", "precompiled headers"),
        (".ilk", "incremental link state"), (".iobj", "incremental link state"), (".ipdb", "incremental link state"),
        (".idb", "incremental build state"),
    ];
    const long DuplicateMinimum = 1024 * 1024;

    /// <summary>
    /// What fills a folder, from the stored metadata alone: the shares of each extension and age,
    /// archives, files their tools rebuild, files sharing a name and size, and its largest entries.
    /// A folder the store does not hold has no composition yet.
    /// </summary>
    public SpaceComposition Composition(string path, bool provisional, DateTime now, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var folder = Get(path);
            if (folder is not { IsDirectory: true }) return SpaceComposition.Empty(path, "This folder is not in the scanned metadata yet.");
            var extensions = new Dictionary<string, (long Bytes, long Files)>(StringComparer.OrdinalIgnoreCase);
            var ages = new (long Bytes, long Files)[MapLensColors.AgeLabels.Length];
            var regenerable = new Dictionary<string, (long Bytes, long Files)>(StringComparer.OrdinalIgnoreCase);
            var twins = new Dictionary<(string Key, long Bytes), (string Name, int Copies)>();
            long archiveBytes = 0, archiveFiles = 0;
            using (var cmd = db.CreateCommand())
            {
                // Only counted files: another name of a hard-linked file holds no space of its own.
                cmd.CommandText = "SELECT name,totalbytes,modified FROM entries WHERE directory=0 AND files>0 AND " + Inside;
                AddInside(cmd, path);
                using var reader = cmd.ExecuteReader();
                for (int row = 0; reader.Read(); row++)
                {
                    if ((row & 4095) == 0) cancellation.ThrowIfCancellationRequested();
                    var name = reader.GetString(0);
                    long bytes = reader.GetInt64(1);
                    DateTime? modified = reader.IsDBNull(2) ? null : new DateTime(reader.GetInt64(2), DateTimeKind.Utc);
                    var extension = Path.GetExtension(name).ToLowerInvariant();
                    var label = extension.Length == 0 ? "(no extension)" : extension;
                    var share = extensions.GetValueOrDefault(label);
                    extensions[label] = (share.Bytes + bytes, share.Files + 1);
                    int age = MapLensColors.AgeOf(modified, now);
                    ages[age] = (ages[age].Bytes + bytes, ages[age].Files + 1);
                    if (MapLensColors.KindOf(name) == 4) { archiveBytes += bytes; archiveFiles++; }
                    foreach (var (known, kind) in Regenerable)
                        if (extension == known)
                        {
                            var key = known + " " + kind;
                            var held = regenerable.GetValueOrDefault(key);
                            regenerable[key] = (held.Bytes + bytes, held.Files + 1);
                        }
                    if (bytes >= DuplicateMinimum)
                    {
                        // Names compare without case; the group shows the first spelling met.
                        var twin = (name.ToUpperInvariant(), bytes);
                        twins[twin] = twins.TryGetValue(twin, out var seen) ? (seen.Name, seen.Copies + 1) : (name, 1);
                    }
                }
            }
            var groups = twins.Where(t => t.Value.Copies > 1).Select(t => (t.Value.Name, t.Key.Bytes, t.Value.Copies)).ToList();
            var duplicates = groups.OrderByDescending(g => g.Bytes * (g.Copies - 1)).ThenBy(g => g.Name, StringComparer.Ordinal).Take(64)
                .Select(g => new DuplicateGroup(g.Name, g.Bytes, g.Copies)).ToArray();
            long regenerableBytes = regenerable.Values.Sum(r => r.Bytes), regenerableFiles = regenerable.Values.Sum(r => r.Files);
            return new SpaceComposition(
                path, now, folder.TotalBytes, folder.Files,
                Children(path, 0, 32),
                extensions.OrderByDescending(e => e.Value.Bytes).ThenBy(e => e.Key, StringComparer.Ordinal).Take(64)
                    .Select(e => new SizeShare(e.Key, e.Value.Bytes, e.Value.Files)).ToArray(),
                ages.Select((a, i) => new SizeShare(MapLensColors.AgeLabels[i], a.Bytes, a.Files)).ToArray(),
                duplicates,
                groups.Sum(g => g.Bytes * (g.Copies - 1)),
                groups.Sum(g => (long)(g.Copies - 1)),
                groups.Count,
                new SizeShare("archives", archiveBytes, archiveFiles),
                new SizeShare("regenerable", regenerableBytes, regenerableFiles),
                regenerable.OrderByDescending(r => r.Value.Bytes).Select(r => new SizeShare(r.Key, r.Value.Bytes, r.Value.Files)).ToArray(),
                provisional,
                provisional ? "Partial: the scan has not read everything in this folder." : "From the scanned metadata; contents are never read.");
        }
    }

    /// <summary>Runs the reads inside it against one unchanging state of the store.</summary>
    public T ConsistentRead<T>(Func<T> read)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return read();
        }
    }

    public string? GetMeta(string key)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT value FROM meta WHERE key=$key";
            cmd.Parameters.AddWithValue("$key", key);
            return cmd.ExecuteScalar() as string;
        }
    }

    /// <summary>Saves a value under a key; null removes the key.</summary>
    public void SetMeta(string key, string? value)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = value is null ? "DELETE FROM meta WHERE key=$key" : "INSERT INTO meta(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
            cmd.Parameters.AddWithValue("$key", key);
            if (value is not null) cmd.Parameters.AddWithValue("$value", value);
            cmd.ExecuteNonQuery();
            Interlocked.Increment(ref revision);
        }
    }

    // ---- activities -------------------------------------------------------------------------

    public void Record(WorldActivity activity) => RecordBatch([activity]);

    /// <summary>Appends activities and keeps the newest <see cref="ActivityRetention"/>.</summary>
    public void RecordBatch(IEnumerable<WorldActivity> batch)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var tx = db.BeginTransaction();
            if (Insert(tx, batch) == 0) return;
            tx.Commit();
            Interlocked.Increment(ref revision);
        }
    }

    /// <summary>
    /// The newest activities, newest first. The same array comes back until an activity is added.
    /// </summary>
    public WorldActivity[] Activities(int limit)
    {
        limit = Math.Clamp(limit, 1, ActivityRetention);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (activities.Rows is { } held && activities.Limit == limit && activities.Revision == activityRevision) return held;
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id,kind,path,oldpath,sourceutc,observedutc,source,detail,details,reference FROM activities ORDER BY id DESC LIMIT $limit";
            cmd.Parameters.AddWithValue("$limit", limit);
            using var r = cmd.ExecuteReader();
            var list = new List<WorldActivity>();
            while (r.Read())
            {
                var details = ActivityDetailsJson.Read(r.IsDBNull(8) ? null : r.GetString(8));
                list.Add(new WorldActivity(r.GetInt64(0), (ActivityKind)r.GetInt32(1), r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3),
                    new DateTime(r.GetInt64(4), DateTimeKind.Utc), new DateTime(r.GetInt64(5), DateTimeKind.Utc), r.GetString(6), r.GetString(7),
                    details, ActivityReferenceJson.Read(r.IsDBNull(9) ? null : r.GetString(9), details)));
            }
            activities = (limit, activityRevision, list.ToArray());
            return activities.Rows;
        }
    }

    // ---- writes -----------------------------------------------------------------------------

    /// <summary>
    /// Stores one entry observed now, adding provisional folders on its way up when they are not
    /// stored yet, and moves the totals above it. Returns whether the stored entry changed; a
    /// change is recorded as an activity when asked.
    /// </summary>
    public bool Upsert(DiskEntry entry, long generation, DateTime observedUtc, bool record = false, DateTime? sourceUtc = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var old = Get(entry.Path);
            bool changed = old is null || old.IsDirectory != entry.IsDirectory || old.Path != entry.Path || old.Name != entry.Name ||
                !entry.IsDirectory && old.Bytes != entry.Bytes || old.ModifiedUtc != entry.ModifiedUtc || old.CreatedUtc != entry.CreatedUtc;
            Write(tx =>
            {
                Merge(tx, [entry], null, generation, CancellationToken.None);
                if (changed && record)
                    Insert(tx, [new WorldActivity(0, old is null ? ActivityKind.Added : ActivityKind.Modified, entry.Path, null,
                        sourceUtc ?? observedUtc, observedUtc, "filesystem", "")]);
            });
            return changed;
        }
    }

    /// <summary>Stores a batch of entries as one step: all of it, or on failure or cancellation none.</summary>
    public void Import(IReadOnlyList<DiskEntry> entries, long generation, CancellationToken cancellation = default, IReadOnlyList<string?>? identities = null)
    {
        cancellation.ThrowIfCancellationRequested();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Write(tx => Merge(tx, entries, identities, generation, cancellation));
        }
    }

    /// <summary>Drops an entry and everything under it, and takes what it held off the totals above.</summary>
    public void Remove(string path, DateTime observedUtc, bool record, DateTime? sourceUtc = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (Get(path) is not { } old) return;
            Write(tx =>
            {
                Delete(tx, old);
                if (record)
                    Insert(tx, [new WorldActivity(0, ActivityKind.Deleted, old.Path, null, sourceUtc ?? observedUtc, observedUtc, "filesystem", "")]);
            });
        }
    }

    /// <summary>
    /// Moves an entry and everything under it to a new path, keeping their ids, and moves the
    /// totals from the old ancestors to the new ones. What stood at the new path is replaced.
    /// </summary>
    public void Rename(string oldPath, string newPath, long generation, DateTime observedUtc, DateTime? sourceUtc, bool record)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (Get(oldPath) is not { } moved || moved.Path == newPath) return;
            Write(tx =>
            {
                if (Get(newPath) is { } replaced && replaced.Id != moved.Id) Delete(tx, replaced);
                Carry(tx, [(moved.Parent ?? "", -moved.Files, -moved.TotalBytes)], 0);
                using (var cmd = Command(tx, "UPDATE entries SET path=$new||substr(path,length($old)+1),parent=$new||substr(parent,length($old)+1),generation=max(generation,$generation) WHERE " + Below))
                {
                    cmd.Parameters.AddWithValue("$new", newPath);
                    cmd.Parameters.AddWithValue("$old", moved.Path);
                    cmd.Parameters.AddWithValue("$generation", generation);
                    AddBelow(cmd, moved.Path);
                    cmd.ExecuteNonQuery();
                }
                string parent = newPath.Equals(Root, StringComparison.OrdinalIgnoreCase) ? "" : ParentOf(newPath);
                using (var cmd = Command(tx, "UPDATE entries SET path=$new,parent=$parent,name=$name,generation=max(generation,$generation) WHERE id=$id"))
                {
                    cmd.Parameters.AddWithValue("$new", newPath);
                    cmd.Parameters.AddWithValue("$parent", parent);
                    cmd.Parameters.AddWithValue("$name", Paths.Name(newPath));
                    cmd.Parameters.AddWithValue("$generation", generation);
                    cmd.Parameters.AddWithValue("$id", moved.Id);
                    cmd.ExecuteNonQuery();
                }
                Carry(tx, [(parent, moved.Files, moved.TotalBytes)], generation);
                if (record)
                    Insert(tx, [new WorldActivity(0, ActivityKind.Renamed, newPath, moved.Path, sourceUtc ?? observedUtc, observedUtc, "filesystem", "")]);
            });
        }
    }

    /// <summary>
    /// Keeps what is stored under a folder through the snapshot of this generation, for a folder the
    /// scan could not or did not read again.
    /// </summary>
    public void PreserveSubtree(string path, long generation)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "UPDATE entries SET generation=$generation WHERE generation<$generation AND (path=$path OR " + Below + ")";
            cmd.Parameters.AddWithValue("$generation", generation);
            cmd.Parameters.AddWithValue("$path", path);
            AddBelow(cmd, path);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Ends a scan of this generation. A completed scan drops what it did not see again, the root
    /// excepted; then each file's hard-link share and every folder's totals are worked out anew
    /// from the stored files.
    /// </summary>
    public void FinishSnapshot(long generation, CancellationToken cancellation = default, bool completed = true)
    {
        cancellation.ThrowIfCancellationRequested();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            long started = Stopwatch.GetTimestamp();
            Write(tx =>
            {
                if (completed)
                    using (var cmd = Command(tx, "DELETE FROM entries WHERE generation<$generation AND parent<>''"))
                    {
                        cmd.Parameters.AddWithValue("$generation", generation);
                        count -= cmd.ExecuteNonQuery();
                    }
                cancellation.ThrowIfCancellationRequested();
                // A name counts unless another name of the same file sorts before it.
                const string Later = "identity IS NOT NULL AND EXISTS(SELECT 1 FROM entries o WHERE o.identity=entries.identity AND o.directory=0 AND o.path<entries.path)";
                using (var cmd = Command(tx, "UPDATE entries SET files=0,totalbytes=0 WHERE directory=0 AND (files<>0 OR totalbytes<>0) AND " + Later))
                    cmd.ExecuteNonQuery();
                using (var cmd = Command(tx, "UPDATE entries SET files=1,totalbytes=bytes WHERE directory=0 AND (files<>1 OR totalbytes<>bytes) AND NOT (" + Later + ")"))
                    cmd.ExecuteNonQuery();
                cancellation.ThrowIfCancellationRequested();
                Reconcile(tx, cancellation);
            });
            Interlocked.Add(ref FinishTicks, Stopwatch.GetTimestamp() - started);
        }
    }

    /// <summary>
    /// Bulk mode, for a first fill: the identity index is dropped while rows pour in and built once
    /// at the end.
    /// </summary>
    public void BeginBulk()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (bulk) return;
            using var cmd = db.CreateCommand();
            cmd.CommandText = "DROP INDEX IF EXISTS ix_identity";
            cmd.ExecuteNonQuery();
            bulk = true;
        }
    }

    /// <summary>Builds the identity index again and folds the write-ahead log into the file.</summary>
    public void EndBulk()
    {
        lock (gate)
        {
            if (disposed || !bulk) return;
            long started = Stopwatch.GetTimestamp();
            using var cmd = db.CreateCommand();
            cmd.CommandText = IdentityIndex + "; PRAGMA wal_checkpoint(TRUNCATE)";
            cmd.ExecuteNonQuery();
            bulk = false;
            Interlocked.Add(ref EndBulkTicks, Stopwatch.GetTimestamp() - started);
        }
    }

    /// <summary>A file of a listing held back until its folders are stored, then inserted in path order.</summary>
    public readonly record struct StagedFile(int Folder, int Rank, string Name, long Size, long? Modified, long? Created, string? Identity);

    /// <summary>
    /// Names the folders staged files belong to, in the store's path order: the n-th folder given
    /// has rank n. Starts a new staging.
    /// </summary>
    public void StageFolders(IEnumerable<(int Index, string Path)> folders)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var tx = db.BeginTransaction();
            using (var cmd = Command(tx, "CREATE TEMP TABLE IF NOT EXISTS staged_folders(rank INTEGER PRIMARY KEY,folder INTEGER NOT NULL,path TEXT NOT NULL); " +
                "CREATE TEMP TABLE IF NOT EXISTS staged(rank INTEGER NOT NULL,name TEXT NOT NULL,size INTEGER NOT NULL,modified INTEGER,created INTEGER,identity TEXT,counted INTEGER NOT NULL DEFAULT 1); " +
                "DELETE FROM temp.staged_folders; DELETE FROM temp.staged;"))
                cmd.ExecuteNonQuery();
            using (var cmd = Command(tx, "INSERT INTO temp.staged_folders(rank,folder,path) VALUES($rank,$folder,$path)"))
            {
                var rank = cmd.Parameters.Add("$rank", SqliteType.Integer);
                var folder = cmd.Parameters.Add("$folder", SqliteType.Integer);
                var path = cmd.Parameters.Add("$path", SqliteType.Text);
                int at = 0;
                foreach (var (index, folderPath) in folders)
                {
                    rank.Value = at++; folder.Value = index; path.Value = folderPath;
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
    }

    /// <summary>Holds files back for <see cref="InsertStaged"/>.</summary>
    public void StageFiles(IReadOnlyList<StagedFile> files)
    {
        if (files.Count == 0) return;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var tx = db.BeginTransaction();
            using var cmd = Command(tx, "INSERT INTO temp.staged(rank,name,size,modified,created,identity) VALUES($rank,$name,$size,$modified,$created,$identity)");
            var rank = cmd.Parameters.Add("$rank", SqliteType.Integer);
            var name = cmd.Parameters.Add("$name", SqliteType.Text);
            var size = cmd.Parameters.Add("$size", SqliteType.Integer);
            var modified = cmd.Parameters.Add("$modified", SqliteType.Integer);
            var created = cmd.Parameters.Add("$created", SqliteType.Integer);
            var identity = cmd.Parameters.Add("$identity", SqliteType.Text);
            foreach (var file in files)
            {
                rank.Value = file.Rank; name.Value = file.Name; size.Value = file.Size;
                modified.Value = (object?)file.Modified ?? DBNull.Value; created.Value = (object?)file.Created ?? DBNull.Value;
                identity.Value = (object?)file.Identity ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Sets folders' totals outright, for a fill that counts them itself. The totals are the
    /// folders' whole subtrees.
    /// </summary>
    public void SetTotals(IReadOnlyList<(string Path, long Files, long Bytes)> totals)
    {
        if (totals.Count == 0) return;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Write(tx =>
            {
                using var cmd = Command(tx, "UPDATE entries SET files=$files,totalbytes=$bytes WHERE path=$path");
                var path = cmd.Parameters.Add("$path", SqliteType.Text);
                var files = cmd.Parameters.Add("$files", SqliteType.Integer);
                var bytes = cmd.Parameters.Add("$bytes", SqliteType.Integer);
                foreach (var total in totals)
                {
                    path.Value = total.Path; files.Value = total.Files; bytes.Value = total.Bytes;
                    cmd.ExecuteNonQuery();
                }
            });
        }
    }

    /// <summary>
    /// Inserts the staged files, folder rank range by range: the cuts split the ranks, each range
    /// going in as one step in path order. Of the names of one hard-linked file only the first in
    /// path order counts; the folders' totals are expected from <see cref="SetTotals"/>.
    /// </summary>
    public void InsertStaged(IReadOnlyList<int> cuts, long generation, CancellationToken cancellation = default)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            Write(tx =>
            {
                var names = new List<(long Row, string Identity, string Path)>();
                using (var cmd = Command(tx, "SELECT s.rowid,s.identity,f.path,s.name FROM temp.staged s JOIN temp.staged_folders f ON f.rank=s.rank " +
                    "WHERE s.identity IN (SELECT identity FROM temp.staged WHERE identity IS NOT NULL GROUP BY identity HAVING count(*)>1)"))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read()) names.Add((reader.GetInt64(0), reader.GetString(1), Join(reader.GetString(2), reader.GetString(3))));
                using (var cmd = Command(tx, "UPDATE temp.staged SET counted=0 WHERE rowid=$row"))
                {
                    var row = cmd.Parameters.Add("$row", SqliteType.Integer);
                    foreach (var group in names.GroupBy(n => n.Identity))
                        foreach (var later in group.OrderBy(n => n.Path, PathOrder).Skip(1))
                        {
                            row.Value = later.Row;
                            cmd.ExecuteNonQuery();
                        }
                }
            });
            for (int cut = 0; cut + 1 < cuts.Count; cut++)
            {
                cancellation.ThrowIfCancellationRequested();
                Write(tx =>
                {
                    using var cmd = Command(tx, "INSERT OR IGNORE INTO entries(path,parent,name,directory,bytes,modified,files,totalbytes,generation,identity,created) " +
                        "SELECT CASE WHEN substr(f.path,-1) IN ('\\','/') THEN f.path||s.name ELSE f.path||$separator||s.name END,f.path,s.name,0,s.size,s.modified,s.counted,CASE WHEN s.counted=1 THEN s.size ELSE 0 END,$generation,s.identity,s.created " +
                        "FROM temp.staged s JOIN temp.staged_folders f ON f.rank=s.rank WHERE s.rank>=$from AND s.rank<$to ORDER BY s.rank,s.name COLLATE NOCASE");
                    cmd.Parameters.AddWithValue("$separator", Path.DirectorySeparatorChar.ToString());
                    cmd.Parameters.AddWithValue("$generation", generation);
                    cmd.Parameters.AddWithValue("$from", cuts[cut]);
                    cmd.Parameters.AddWithValue("$to", cuts[cut + 1]);
                    count += cmd.ExecuteNonQuery();
                });
            }
            using (var clear = db.CreateCommand())
            {
                clear.CommandText = "DELETE FROM temp.staged; DELETE FROM temp.staged_folders;";
                clear.ExecuteNonQuery();
            }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            db.Dispose();
        }
    }

    // ---- the write machinery ----------------------------------------------------------------

    /// <summary>
    /// Runs one write as a transaction. On failure the rows and the counters it moved both go back
    /// to where they were.
    /// </summary>
    private void Write(Action<SqliteTransaction> write)
    {
        long rows = count;
        using var tx = db.BeginTransaction();
        try
        {
            write(tx);
            tx.Commit();
        }
        catch
        {
            Interlocked.Exchange(ref count, rows);
            throw;
        }
        Interlocked.Increment(ref dataRevision);
        Interlocked.Increment(ref revision);
    }

    /// <summary>
    /// Stores entries: staged into a temporary table, matched with the rows they replace, merged,
    /// then the change in what each parent holds is carried up to the root.
    /// </summary>
    private void Merge(SqliteTransaction tx, IReadOnlyList<DiskEntry> entries, IReadOnlyList<string?>? identities, long generation, CancellationToken cancellation)
    {
        long lap = Stopwatch.GetTimestamp();
        void Step(int phase) { long now = Stopwatch.GetTimestamp(); Interlocked.Add(ref ImportTicks[phase], now - lap); lap = now; }
        using (var cmd = Command(tx, "CREATE TEMP TABLE IF NOT EXISTS import(path TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,parent TEXT NOT NULL COLLATE NOCASE,name TEXT NOT NULL,directory INTEGER NOT NULL,bytes INTEGER NOT NULL,modified INTEGER,files INTEGER NOT NULL,totalbytes INTEGER NOT NULL,created INTEGER,identity TEXT,existing INTEGER,oldkind INTEGER,oldfiles INTEGER NOT NULL DEFAULT 0,oldbytes INTEGER NOT NULL DEFAULT 0); DELETE FROM temp.import;"))
            cmd.ExecuteNonQuery();
        // Staging. A file counts itself; a folder's totals are summed by the store, so a new folder
        // starts empty. A path given twice keeps its last entry.
        using (var cmd = Command(tx, "INSERT OR REPLACE INTO temp.import(path,parent,name,directory,bytes,modified,files,totalbytes,created,identity) VALUES($path,$parent,$name,$directory,$bytes,$modified,$files,$totalbytes,$created,$identity)"))
        {
            var path = cmd.Parameters.Add("$path", SqliteType.Text);
            var parent = cmd.Parameters.Add("$parent", SqliteType.Text);
            var name = cmd.Parameters.Add("$name", SqliteType.Text);
            var directory = cmd.Parameters.Add("$directory", SqliteType.Integer);
            var bytes = cmd.Parameters.Add("$bytes", SqliteType.Integer);
            var modified = cmd.Parameters.Add("$modified", SqliteType.Integer);
            var files = cmd.Parameters.Add("$files", SqliteType.Integer);
            var totalbytes = cmd.Parameters.Add("$totalbytes", SqliteType.Integer);
            var created = cmd.Parameters.Add("$created", SqliteType.Integer);
            var identity = cmd.Parameters.Add("$identity", SqliteType.Text);
            int at = 0;
            foreach (var entry in entries)
            {
                cancellation.ThrowIfCancellationRequested();
                path.Value = entry.Path;
                // Only the root has an empty parent, whatever an entry says.
                parent.Value = entry.Path.Equals(Root, StringComparison.OrdinalIgnoreCase) ? "" : entry.Parent ?? ParentOf(entry.Path);
                name.Value = entry.Name;
                directory.Value = entry.IsDirectory ? 1 : 0;
                bytes.Value = entry.IsDirectory ? 0 : entry.Bytes;
                modified.Value = (object?)entry.ModifiedUtc?.Ticks ?? DBNull.Value;
                files.Value = entry.IsDirectory ? 0 : 1;
                totalbytes.Value = entry.IsDirectory ? 0 : entry.Bytes;
                created.Value = (object?)entry.CreatedUtc?.Ticks ?? DBNull.Value;
                identity.Value = (object?)(identities is not null && at < identities.Count ? identities[at] : null) ?? DBNull.Value;
                at++;
                cmd.ExecuteNonQuery();
            }
        }
        cancellation.ThrowIfCancellationRequested();
        Step(0);
        // Identities: each staged row finds the row it replaces. A folder keeps the totals it has;
        // another name of a hard-linked file stays uncounted while it is the same file.
        using (var cmd = Command(tx, "UPDATE temp.import AS i SET existing=e.id,oldkind=e.directory,oldfiles=e.files,oldbytes=e.totalbytes," +
            "files=CASE WHEN i.directory=1 THEN (CASE WHEN e.directory=1 THEN e.files ELSE 0 END) WHEN e.directory=0 AND e.files=0 AND e.identity=coalesce(i.identity,e.identity) THEN 0 ELSE 1 END," +
            "totalbytes=CASE WHEN i.directory=1 THEN (CASE WHEN e.directory=1 THEN e.totalbytes ELSE 0 END) WHEN e.directory=0 AND e.files=0 AND e.identity=coalesce(i.identity,e.identity) THEN 0 ELSE i.bytes END " +
            "FROM entries e WHERE e.path=i.path"))
            cmd.ExecuteNonQuery();
        Step(1);
        // Deltas: what each parent gains or loses.
        var deltas = new List<(string Parent, long Files, long Bytes)>();
        using (var cmd = Command(tx, "SELECT parent,sum(files-oldfiles),sum(totalbytes-oldbytes) FROM temp.import WHERE parent<>'' GROUP BY parent"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) deltas.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
        // A folder that became a file takes what was stored under it along; the file's own delta
        // already removes the folder's totals from above.
        var emptied = new List<string>();
        using (var cmd = Command(tx, "SELECT path FROM temp.import WHERE oldkind=1 AND directory=0"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) emptied.Add(reader.GetString(0));
        foreach (var folder in emptied)
            using (var cmd = Command(tx, "DELETE FROM entries WHERE " + Below))
            {
                AddBelow(cmd, folder);
                count -= cmd.ExecuteNonQuery();
            }
        Step(2);
        // Counting: the rows that are new.
        using (var cmd = Command(tx, "SELECT count(*) FROM temp.import WHERE existing IS NULL"))
            count += Convert.ToInt64(cmd.ExecuteScalar());
        Step(3);
        // Merging: new rows go in in path order, the rest are updated in place and keep their ids.
        using (var cmd = Command(tx, "INSERT INTO entries(path,parent,name,directory,bytes,modified,files,totalbytes,generation,identity,created) " +
            "SELECT path,parent,name,directory,bytes,modified,files,totalbytes,$generation,identity,created FROM temp.import WHERE existing IS NULL ORDER BY path; " +
            "UPDATE entries SET path=i.path,parent=i.parent,name=i.name,directory=i.directory,bytes=i.bytes,modified=i.modified,files=i.files,totalbytes=i.totalbytes," +
            "generation=max(entries.generation,$generation),identity=coalesce(i.identity,entries.identity),created=i.created FROM temp.import i WHERE entries.id=i.existing;"))
        {
            cmd.Parameters.AddWithValue("$generation", generation);
            cmd.ExecuteNonQuery();
        }
        Step(4);
        // Totals: every parent's change goes up to the root, adding any folder on the way that is
        // not stored yet.
        Carry(tx, deltas, generation);
        Step(5);
    }

    /// <summary>
    /// Adds each change in files and bytes to its folder and every folder above it up to the root.
    /// With a generation, folders on the way that are not stored are added, and the stored ones
    /// are kept through that generation's snapshot.
    /// </summary>
    private void Carry(SqliteTransaction tx, IEnumerable<(string Parent, long Files, long Bytes)> changes, long generation)
    {
        // Each folder's share of all the changes, gathered first so a folder above many is written once.
        var carried = new Dictionary<string, (long Files, long Bytes)>(NoCase.Instance);
        var order = new List<string>();
        foreach (var (parent, files, bytes) in changes)
            for (var folder = parent.Length == 0 ? null : parent; folder is not null && IsUnder(folder, Root); folder = Above(folder))
            {
                if (!carried.TryGetValue(folder, out var held)) order.Add(folder);
                carried[folder] = (held.Files + files, held.Bytes + bytes);
            }
        using var find = Command(tx, "SELECT 1 FROM entries WHERE path=$path");
        var found = find.Parameters.Add("$path", SqliteType.Text);
        using var add = Command(tx, "INSERT INTO entries(path,parent,name,directory,bytes,files,totalbytes,generation) VALUES($path,$parent,$name,1,0,0,0,$generation)");
        var added = add.Parameters.Add("$path", SqliteType.Text);
        var addedParent = add.Parameters.Add("$parent", SqliteType.Text);
        var addedName = add.Parameters.Add("$name", SqliteType.Text);
        add.Parameters.AddWithValue("$generation", generation);
        using var update = Command(tx, "UPDATE entries SET files=files+$files,totalbytes=totalbytes+$bytes,generation=max(generation,$generation) WHERE path=$path");
        var path = update.Parameters.Add("$path", SqliteType.Text);
        var filesValue = update.Parameters.Add("$files", SqliteType.Integer);
        var bytesValue = update.Parameters.Add("$bytes", SqliteType.Integer);
        update.Parameters.AddWithValue("$generation", generation);
        foreach (var folder in order)
        {
            var (files, bytes) = carried[folder];
            if (generation != 0)
            {
                found.Value = folder;
                if (find.ExecuteScalar() is null)
                {
                    // A provisional folder: known only because something under it was stored.
                    added.Value = folder;
                    addedParent.Value = folder.Equals(Root, StringComparison.OrdinalIgnoreCase) ? "" : ParentOf(folder);
                    addedName.Value = Paths.Name(folder);
                    add.ExecuteNonQuery();
                    count++;
                }
            }
            else if (files == 0 && bytes == 0) continue;
            path.Value = folder; filesValue.Value = files; bytesValue.Value = bytes;
            update.ExecuteNonQuery();
        }
    }

    /// <summary>The folder above one under the root, up to the root itself; null above the root.</summary>
    private string? Above(string folder)
    {
        if (folder.Equals(Root, StringComparison.OrdinalIgnoreCase) || !IsUnder(folder, Root)) return null;
        return ParentOf(folder);
    }

    /// <summary>Deletes an entry and what is under it, taking what it held off the totals above.</summary>
    private void Delete(SqliteTransaction tx, DiskEntry old)
    {
        // The names of hard-linked files leaving with it are remembered, so another name can count.
        var identities = new List<string>();
        using (var cmd = Command(tx, "SELECT DISTINCT identity FROM entries WHERE directory=0 AND files>0 AND identity IS NOT NULL AND (path=$path OR " + Below + ")"))
        {
            cmd.Parameters.AddWithValue("$path", old.Path);
            AddBelow(cmd, old.Path);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) identities.Add(reader.GetString(0));
        }
        using (var cmd = Command(tx, "DELETE FROM entries WHERE path=$path OR " + Below))
        {
            cmd.Parameters.AddWithValue("$path", old.Path);
            AddBelow(cmd, old.Path);
            count -= cmd.ExecuteNonQuery();
        }
        Carry(tx, [(old.Parent ?? "", -old.Files, -old.TotalBytes)], 0);
        foreach (var identity in identities)
        {
            // The remaining name that sorts first now holds the file.
            DiskEntry? next = null;
            using (var cmd = Command(tx, "SELECT " + Columns + " FROM entries WHERE identity=$identity AND directory=0 ORDER BY path LIMIT 1"))
            {
                cmd.Parameters.AddWithValue("$identity", identity);
                using var reader = cmd.ExecuteReader();
                if (reader.Read()) next = Entry(reader);
            }
            if (next is null || next.Files != 0) continue;
            using (var cmd = Command(tx, "UPDATE entries SET files=1,totalbytes=bytes WHERE id=$id"))
            {
                cmd.Parameters.AddWithValue("$id", next.Id);
                cmd.ExecuteNonQuery();
            }
            Carry(tx, [(next.Parent ?? "", 1, next.Bytes)], 0);
        }
    }

    /// <summary>
    /// Works every folder's totals out anew from the stored files: each file's share is added to
    /// its folder, and folders, deepest first, into theirs.
    /// </summary>
    private void Reconcile(SqliteTransaction tx, CancellationToken cancellation)
    {
        var folders = new Dictionary<string, (long Id, string Parent, long Files, long Bytes, long OldFiles, long OldBytes)>(NoCase.Instance);
        using (var cmd = Command(tx, "SELECT id,path,parent,files,totalbytes FROM entries WHERE directory=1"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                folders[reader.GetString(1)] = (reader.GetInt64(0), reader.GetString(2), 0, 0, reader.GetInt64(3), reader.GetInt64(4));
        using (var cmd = Command(tx, "SELECT parent,sum(files),sum(totalbytes) FROM entries WHERE directory=0 GROUP BY parent"))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                if (folders.TryGetValue(reader.GetString(0), out var folder))
                    folders[reader.GetString(0)] = folder with { Files = folder.Files + reader.GetInt64(1), Bytes = folder.Bytes + reader.GetInt64(2) };
        cancellation.ThrowIfCancellationRequested();
        // A folder's path is longer than its parent's, so the longest come first.
        foreach (var path in folders.Keys.OrderByDescending(path => path.Length).ToArray())
        {
            var folder = folders[path];
            if (folder.Parent.Length > 0 && folders.TryGetValue(folder.Parent, out var parent))
                folders[folder.Parent] = parent with { Files = parent.Files + folder.Files, Bytes = parent.Bytes + folder.Bytes };
        }
        using var update = Command(tx, "UPDATE entries SET files=$files,totalbytes=$bytes WHERE id=$id");
        var id = update.Parameters.Add("$id", SqliteType.Integer);
        var files = update.Parameters.Add("$files", SqliteType.Integer);
        var bytes = update.Parameters.Add("$bytes", SqliteType.Integer);
        foreach (var folder in folders.Values)
        {
            if (folder.Files == folder.OldFiles && folder.Bytes == folder.OldBytes) continue;
            id.Value = folder.Id; files.Value = folder.Files; bytes.Value = folder.Bytes;
            update.ExecuteNonQuery();
        }
    }

    private int Insert(SqliteTransaction tx, IEnumerable<WorldActivity> batch)
    {
        using var cmd = Command(tx, "INSERT INTO activities(kind,path,oldpath,sourceutc,observedutc,source,detail,details,reference) VALUES($kind,$path,$old,$sourceutc,$observedutc,$source,$detail,$details,$reference)");
        foreach (var p in new[] { "$kind", "$path", "$old", "$sourceutc", "$observedutc", "$source", "$detail", "$details", "$reference" }) cmd.Parameters.Add(new SqliteParameter(p, DBNull.Value));
        int added = 0;
        foreach (var e in batch)
        {
            cmd.Parameters["$kind"].Value = (int)e.Kind; cmd.Parameters["$path"].Value = e.Path; cmd.Parameters["$old"].Value = (object)e.OldPath ?? DBNull.Value;
            cmd.Parameters["$sourceutc"].Value = e.SourceUtc.Ticks; cmd.Parameters["$observedutc"].Value = e.ObservedUtc.Ticks;
            cmd.Parameters["$source"].Value = e.Source ?? ""; cmd.Parameters["$detail"].Value = e.Detail ?? "";
            cmd.Parameters["$details"].Value = (object)ActivityDetailsJson.Write(e.Details) ?? DBNull.Value;
            cmd.Parameters["$reference"].Value = (object)ActivityReferenceJson.Write(e.Reference, e.Details) ?? DBNull.Value;
            added += cmd.ExecuteNonQuery();
        }
        if (added == 0) return 0;
        // Only the newest rows are kept.
        using var trim = Command(tx, "DELETE FROM activities WHERE id<=(SELECT id FROM activities ORDER BY id DESC LIMIT 1 OFFSET $keep)");
        trim.Parameters.AddWithValue("$keep", ActivityRetention);
        trim.ExecuteNonQuery();
        // A rolled back write leaves this moved too, which only costs one more read.
        Interlocked.Increment(ref activityRevision);
        return added;
    }

    // ---- helpers ----------------------------------------------------------------------------

    private SqliteCommand Command(SqliteTransaction tx, string sql)
    {
        var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        return cmd;
    }

    /// <summary>
    /// Rows strictly below a path, found through the path index: a range over each separator, so
    /// LIKE's wildcards in a name never widen it.
    /// </summary>
    const string Below = "((path>=$below1 AND path<$above1) OR (path>=$below2 AND path<$above2))";
    /// <summary>Rows at or below a path.</summary>
    const string Inside = "(path=$inside OR ((path>=$below1 AND path<$above1) OR (path>=$below2 AND path<$above2)))";

    private static void AddBelow(SqliteCommand cmd, string path)
    {
        var trimmed = path.TrimEnd(Separators);
        cmd.Parameters.AddWithValue("$below1", trimmed + "\\");
        cmd.Parameters.AddWithValue("$above1", trimmed + (char)('\\' + 1));
        cmd.Parameters.AddWithValue("$below2", trimmed + "/");
        cmd.Parameters.AddWithValue("$above2", trimmed + (char)('/' + 1));
    }

    private static void AddInside(SqliteCommand cmd, string path)
    {
        cmd.Parameters.AddWithValue("$inside", path);
        AddBelow(cmd, path);
    }

    private bool HasColumn(string table, string column)
    {
        using var c = db.CreateCommand();
        // The table name is concatenated into the SQL, so callers pass only fixed names.
        c.CommandText = "PRAGMA table_info(" + table + ")";
        using var r = c.ExecuteReader();
        while (r.Read()) if (r.GetString(1) == column) return true;
        return false;
    }

    private static DiskEntry[] Entries(SqliteCommand cmd)
    {
        var list = new List<DiskEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(Entry(reader));
        return list.ToArray();
    }

    private static DiskEntry Entry(SqliteDataReader r) => new(
        r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4) != 0, r.GetInt64(5),
        r.IsDBNull(6) ? null : new DateTime(r.GetInt64(6), DateTimeKind.Utc), r.GetInt64(7), r.GetInt64(8),
        r.IsDBNull(9) ? null : new DateTime(r.GetInt64(9), DateTimeKind.Utc));

    /// <summary>Escapes text for LIKE with '!' as the escape character.</summary>
    private static string Like(string text) => text.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");

    private static bool IsUnder(string path, string root)
    {
        if (path.Equals(root, StringComparison.OrdinalIgnoreCase)) return true;
        var trimmed = root.TrimEnd(Separators);
        return path.Length > trimmed.Length + 1 && path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase) &&
            Array.IndexOf(Separators, path[trimmed.Length]) >= 0;
    }

    /// <summary>
    /// The folder a path is in, whichever separator it uses; a drive or filesystem root keeps its
    /// separator (C:\ and /).
    /// </summary>
    private static string ParentOf(string path)
    {
        var trimmed = path.TrimEnd(Separators);
        int cut = trimmed.LastIndexOfAny(Separators);
        if (cut < 0) return "";
        var parent = trimmed[..cut];
        return parent.Length == 0 || parent.EndsWith(":", StringComparison.Ordinal) ? trimmed[..(cut + 1)] : parent;
    }

    /// <summary>Equality of paths as the store's NOCASE collation sees it.</summary>
    private sealed class NoCase : IEqualityComparer<string>
    {
        public static readonly NoCase Instance = new();
        public bool Equals(string? a, string? b) => ComparePaths(a!, b!) == 0;
        public int GetHashCode(string path)
        {
            // ASCII letters fold to lower case before hashing, as the collation folds them.
            int hash = 17;
            foreach (var c in path) hash = hash * 31 + (c is >= 'A' and <= 'Z' ? c + 32 : c);
            return hash;
        }
    }

    /// <summary>A folder path joined with a name, as Path.Join does.</summary>
    private static string Join(string folder, string name) =>
        folder.Length > 0 && Array.IndexOf(Separators, folder[^1]) >= 0 ? folder + name : folder + Path.DirectorySeparatorChar + name;
}
