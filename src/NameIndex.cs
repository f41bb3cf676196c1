/*
 * Keeps the names from saved scan databases in memory and answers name searches against them.
 * EnsureLoaded starts a background thread that runs Load, which picks one cache per scanned root
 * and has LoadRoot pack its rows into flat byte and index arrays. It keeps a root unchanged when
 * its cache's version matches. The finished roots array is swapped in under the gate lock, so a
 * search takes that array as a snapshot and walks it without locking. A plain query runs a fast
 * substring scan, and wildcards or modifiers go through the SearchRequest overload.
 */
using System.Text;

using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>An in-memory name index over saved scan databases that many searches can share.</summary>
public sealed partial class NameIndex
{
    /// <summary>When a new scan finished, and whether its cache has changed since.</summary>
    readonly record struct CacheVersion(FileVersion Database, FileVersion Wal, string WalHeader, string WalIndexHeader);

    /// <summary>Zeros when a file does not exist.</summary>
    readonly record struct FileVersion(long Length, long Written, long Created);

    /// <summary>
    /// The shortest gap between two loads started by EnsureLoaded; Invalidate clears it.
    /// </summary>
    static readonly TimeSpan Recheck = TimeSpan.FromSeconds(30);

    /// <summary>
    /// LoadRoot stops reading rows from a cache once a root holds this many entries.
    /// </summary>
    public const int EntryLimit = 3_000_000;
    /// <summary>Stop gathering paths once a query is clearly broad, but keep counting matches.</summary>
    public const int HitLimit = 300;
    /// <summary>Stop examining entries at all once the count is large enough to display honestly.</summary>
    public const int CountLimit = 100_000;

    /// <summary>
    /// One loaded scan, stored as parallel arrays indexed by entry number, which are not changed
    /// after Builder.Build in this class.
    /// </summary>
    sealed class Root
    {
        public required string Path, Cache;
        public DateTime CacheWriteUtc;
        public CacheVersion Version;
        public int Count;
        /// <summary>
        /// Lower holds each name's lowercased UTF-8 followed by a zero byte, and Names holds the
        /// original UTF-8 with no separators.
        /// </summary>
        public byte[] Lower = [], Names = [];
        /// <summary>
        /// The start offset of each entry in Lower and Names; entry i ends where entry i+1 starts,
        /// and the last one ends at the array's end.
        /// </summary>
        public int[] LowerStarts = [], NameStarts = [];
        /// <summary>
        /// The index of each entry's parent folder in the same root; only the root entry holds -1
        /// once LoadRoot has finished.
        /// </summary>
        public int[] Parents = [];
        public long[] Bytes = [];
        /// <summary>
        /// Modification times as UTC ticks, with 0 meaning unknown, which Hit turns into a null
        /// date.
        /// </summary>
        public long[] Modified = [];
        public bool[] Directory = [];
    }

    /// <summary>One scan's tables as lists while they are being read.</summary>
    sealed class Builder
    {
        /// <summary>
        /// Public so LoadRoot can fill in folder parents after every folder has been added.
        /// </summary>
        public readonly List<int> Parents = [];
        readonly List<int> lowerStarts = [], nameStarts = [];
        readonly List<long> bytes = [], modified = [];
        readonly List<bool> directory = [];
        /// <summary>
        /// The byte buffers start at 1 MiB and grow by doubling, and Build trims them to their used
        /// length.
        /// </summary>
        byte[] lower = new byte[1 << 20], names = new byte[1 << 20];
        int lowerLength, nameLength;
        readonly byte[] scratch = new byte[4096];
        public int Count;

        /// <summary>
        /// Appends one entry to every list and to both byte buffers, so all tables keep the same
        /// count.
        /// </summary>
        public void Add(string name, int parent, long size, long changed, bool folder)
        {
            Parents.Add(parent); bytes.Add(size); modified.Add(changed); directory.Add(folder);
            int byteLength = Encoding.UTF8.GetByteCount(name);
            Ensure(ref names, nameLength + byteLength);
            nameStarts.Add(nameLength);
            Encoding.UTF8.GetBytes(name, names.AsSpan(nameLength));
            // Reserves twice the original byte count plus the terminator, because the
            // invariant-lowercased text can encode to a different UTF-8 length than the original.
            Ensure(ref lower, lowerLength + byteLength * 2 + 1);
            lowerStarts.Add(lowerLength);
            // ASCII names are lowered byte by byte in place, which skips allocating a lowercased
            // string.
            if (Ascii.IsValid(names.AsSpan(nameLength, byteLength)))
            {
                names.AsSpan(nameLength, byteLength).CopyTo(lower.AsSpan(lowerLength));
                Ascii.ToLowerInPlace(lower.AsSpan(lowerLength, byteLength), out _);
                lowerLength += byteLength;
            }
            else
            {
                lowerLength += Encoding.UTF8.GetBytes(name.ToLowerInvariant(), lower.AsSpan(lowerLength));
            }
            // A terminator, so the bounded search can never cross one name into the next.
            lower[lowerLength++] = 0; nameLength += byteLength; Count++;
        }

        /// <summary>
        /// Grows to the larger of the needed size and double the current size, so a long run of
        /// appends copies the buffer only a logarithmic number of times.
        /// </summary>
        static void Ensure(ref byte[] buffer, int needed)
        {
            if (needed <= buffer.Length) return;
            Array.Resize(ref buffer, Math.Max(needed, buffer.Length * 2));
        }

        /// <summary>
        /// Copies every list and used buffer range into exact-length arrays, so the Builder and its
        /// spare capacity can be dropped.
        /// </summary>
        public Root Build(string path, string cache, DateTime written, CacheVersion version) => new()
        {
            Path = path, Cache = cache, CacheWriteUtc = written, Version = version, Count = Count,
            Lower = lower.AsSpan(0, lowerLength).ToArray(), Names = names.AsSpan(0, nameLength).ToArray(),
            LowerStarts = [.. lowerStarts], NameStarts = [.. nameStarts],
            Parents = [.. Parents], Bytes = [.. bytes], Modified = [.. modified], Directory = [.. directory],
        };
    }

    /// <summary>
    /// The roots subfolder of the runtime folder, where Load looks for *.sqlite caches.
    /// </summary>
    readonly string folder;
    /// <summary>
    /// Guards roots, state, checkedUtc, loading and loaded, which the loader thread and searching
    /// threads share.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Replaced as a whole at the end of each load and never changed in place, so a snapshot taken
    /// under the lock stays consistent.
    /// </summary>
    Root[] roots = [];
    DateTime checkedUtc = DateTime.MinValue;
    Task? loading;
    /// <summary>
    /// Becomes true after the first load finishes and stays true, so later reloads never block
    /// searches.
    /// </summary>
    bool loaded;
    /// <summary>What the index is waiting for.</summary>
    string state = "Not loaded yet";

    public NameIndex(string runtime) => folder = Path.Combine(runtime, "roots");

    /// <summary>The size, times and header bytes of a cache database and its write-ahead files.</summary>
    static CacheVersion VersionOf(string cache)
    {
        // Gives all zeros for a missing file, so a file that is deleted and later created again
        // also changes the version.
        FileVersion File(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? new(info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks) : default;
        }

        string Header(string path, int length)
        {
            try
            {
                // Shares read, write and delete access so that reading never blocks SQLite while
                // it writes or removes these files.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                Span<byte> buffer = stackalloc byte[length];
                var read = 0;
                int chunk;
                while (read < buffer.Length && (chunk = stream.Read(buffer[read..])) > 0) read += chunk;
                // Returns hex for the bytes actually read, so a file shorter than the requested
                // length gives a shorter string, and a missing file gives an empty one.
                return Convert.ToHexString(buffer[..read]);
            }
            catch (FileNotFoundException) { return ""; }
            catch (DirectoryNotFoundException) { return ""; }
        }

        // The WAL and shared-memory headers are part of the version alongside sizes and times, so
        // writes that leave lengths and timestamps alone can still count as a change.
        return new(File(cache), File(cache + "-wal"), Header(cache + "-wal", 32), Header(cache + "-shm", 96));
    }

    /// <summary>The state plus each loaded root and its cache version.</summary>
    internal string Revision
    {
        // Changes whenever the state text changes or any root is reloaded with a different cache
        // version, since the record struct prints all its fields.
        get { lock (gate) return state + ":" + string.Join(";", roots.Select(r => r.Path + ":" + r.Version)); }
    }

    /// <summary>
    /// Plain queries split on spaces, and every word must occur somewhere in the lowercased name,
    /// in any order.
    /// </summary>
    public NameResults Find(string query, CancellationToken cancellation = default, bool wait = true)
    {
        // A query with wildcards or modifiers goes through the request search.
        bool advanced = query.IndexOfAny(['*', '?']) >= 0;
        // A query that SearchSyntax cannot parse is left as a plain query, and its parse error is
        // ignored.
        if (!advanced)
        {
            try { var parsed = SearchSyntax.Parse(query); advanced = parsed is not null && (parsed.HasModifiers || parsed.Advanced); }
            catch (InvalidOperationException) { }
        }
        if (advanced) return Find(new SearchDefinition(query, null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Relevance, false).Resolve(DateTimeOffset.Now, null), cancellation, wait, null);
        EnsureLoaded();
        // Waits only until the first load has finished; after that, searches use whatever roots
        // are current while reloads run in the background.
        Task? wanted; lock (gate) wanted = loaded || !wait ? null : loading;
        try { wanted?.Wait(cancellation); } catch (AggregateException) { }
        Root[] all; string reason;
        lock (gate) { all = roots; reason = state; }
        // Terms are lowercased with the same invariant rules as the stored names, so matching is a
        // plain byte comparison.
        byte[][] terms = [.. query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(t => Encoding.UTF8.GetBytes(t.ToLowerInvariant()))];
        // The total number of entries across all roots, reported even when the query is empty.
        var totalDepth = all.Sum(r => (long)r.Count);
        if (terms.Length == 0) return NameResults.Empty(query, reason) with { Roots = all.Length, Entries = totalDepth };
        var hits = new List<(Root Root, int Index)>();
        var count = 0;
        var capped = false;
        foreach (var root in all)
        {
            var haystack = root.Lower.AsSpan();
            var anchor = terms[0];
            {
                // Looks for the first term across all of a root's names at once, then jumps to the
                // owning entry and checks the other terms only inside it.
                for (var scan = 0; scan < haystack.Length; )
                {
                    cancellation.ThrowIfCancellationRequested();
                    var found = haystack[scan..].IndexOf(anchor);
                    if (found < 0) break;
                    var position = scan + found;
                    // Works because every entry ends with a terminator byte, so LowerStarts is
                    // strictly increasing and each byte offset belongs to exactly one entry.
                    var entry = EntryAt(root.LowerStarts, position);
                    // This slice includes the entry's terminator byte, which a term without a zero
                    // byte can never match.
                    var end = entry + 1 < root.Count ? root.LowerStarts[entry + 1] : root.Lower.Length;
                    var slice = root.Lower.AsSpan(root.LowerStarts[entry], end - root.LowerStarts[entry]);
                    var matches = true;
                    for (var term = 1; term < terms.Length && matches; term++) matches = slice.IndexOf(terms[term]) >= 0;
                    // Counting goes on past HitLimit so the total stays honest, and only reaching
                    // CountLimit ends the whole search.
                    if (matches) { count++; if (hits.Count < HitLimit) hits.Add((root, entry)); if (count >= CountLimit) { capped = true; break; } }
                    // Resumes after this entry, so an entry holding the anchor twice is counted
                    // once.
                    scan = end;
                }
            }

            if (capped) break;
        }
        // Paths are built only for the kept hits, at most HitLimit of them, and then sorted by
        // name and then by path.
        var results = hits.Select(h => Hit(h.Root, h.Index)).OrderBy(h => h.Name, StringComparer.OrdinalIgnoreCase).ThenBy(h => h.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        return new(query, results, count, capped, all.Length, totalDepth, reason, false, 0, false, true, "saved", "", "", false, null, "", true, true, false);
    }

    static int EntryAt(int[] starts, int position)
    {
        var index = Array.BinarySearch(starts, position);
        // A miss gives the complement of the next larger start, so subtracting one picks the entry
        // that contains the position; for example, with starts [0, 5, 12] and position 7,
        // BinarySearch returns ~2, and the result is 2 - 1 = 1.
        return index < 0 ? ~index - 1 : index;
    }

    static NameHit Hit(Root root, int index)
    {
        string Name(int position) => Encoding.UTF8.GetString(
            root.Names, root.NameStarts[position],
            (position + 1 < root.Count ? root.NameStarts[position + 1] : root.Names.Length) - root.NameStarts[position]);
        var pieces = new List<string>();
        // Walks up the parent chain, using the root's path in place of the root entry's name, and
        // stops after 256 pieces as a guard against a very deep or looping chain.
        for (var position = index; position >= 0 && pieces.Count < 256; pieces.Add(root.Parents[position] < 0 ? root.Path : Name(position)), position = root.Parents[position]) ;
        pieces.Reverse(); var full = pieces.Count == 1 ? pieces[0] : Paths.Join(pieces[0], pieces.Skip(1));
        // For the root entry itself, the name shown is the full root path.
        var changed = root.Modified[index]; var name = root.Parents[index] < 0 ? root.Path : Name(index);
        var folder = root.Directory[index];
        var bytes = root.Bytes[index];
        return new(full, name, folder, bytes, changed > 0 ? new DateTime(changed, DateTimeKind.Utc) : null, root.Path, root.CacheWriteUtc, false, true);
    }

    /// <summary>Starts a background load unless one is running or the last check was recent.</summary>
    public void EnsureLoaded()
    {
        TaskCompletionSource done;
        lock (gate)
        {
            // Skips starting a load if one is still running, or if the last one began less than
            // Recheck ago.
            if ((loading is not null && !loading.IsCompleted) || DateTime.UtcNow - checkedUtc < Recheck) return;
            checkedUtc = DateTime.UtcNow;
            done = new();
            loading = done.Task;
            // The completion source is set in finally, so anyone waiting on loading is released
            // even if Load throws.
            new Thread(() => { try { Load(); } finally { done.TrySetResult(); } }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "BrariVo search index" }.Start();
        }
    }

    /// <summary>Forces the next <see cref="EnsureLoaded" /> to look again.</summary>
    public void Invalidate() { lock (gate) checkedUtc = DateTime.MinValue; }

    /// <summary>
    /// Returns at once if no load has ever started; otherwise waits on the latest load for at most
    /// the timeout.
    /// </summary>
    public void WaitLoaded(TimeSpan timeout)
    {
        Task? wanted;
        lock (gate) wanted = loading;
        wanted?.Wait(timeout);
    }

    /// <summary>What the index is waiting for.</summary>
    public string State { get { lock (gate) return state; } }

    /// <summary>
    /// Pooling is off, so disposing the connection closes the database file rather than keeping it
    /// open in a pool.
    /// </summary>
    static SqliteConnection Open(string cache)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = cache, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Reads the saved scans in the folder, one per scanned root: a full scan before a process-paths
    /// one, then the newest. A cache whose version is unchanged keeps the root already read.
    /// </summary>
    void Load()
    {
        Root[] previous;
        lock (gate) previous = roots;
        var next = new List<Root>();
        string reason;
        try
        {
            // Each candidate records its root path, its write time, and whether its file name ends
            // in -process, which marks a process-paths-only scan.
            var caches = new List<(string Cache, string Path, DateTime Written, bool ProcessPathsOnly)>();
            if (Directory.Exists(folder))
                foreach (var cache in Directory.EnumerateFiles(folder, "*.sqlite"))
                {
                    try
                    {
                        using var connection = Open(cache);
                        using var command = connection.CreateCommand();
                        // The root row is the one with an empty parent; a file with no such row,
                        // or one that SQLite cannot read, is skipped.
                        command.CommandText = "SELECT path FROM entries WHERE parent='' LIMIT 1";
                        if (command.ExecuteScalar() is string path && path.Length > 0)
                            caches.Add((cache, path, File.GetLastWriteTimeUtc(cache),
                                Path.GetFileNameWithoutExtension(cache).EndsWith("-process", StringComparison.OrdinalIgnoreCase)));
                    }
                    catch (SqliteException) { }
                }
            // Ordering by ProcessPathsOnly puts false first, so a full scan wins over a newer
            // process-paths scan, and the newest write time breaks ties.
            foreach (var chosen in caches.GroupBy(c => c.Path, StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.OrderBy(c => c.ProcessPathsOnly).ThenByDescending(c => c.Written).First())
                         .OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase))
            {
                var version = VersionOf(chosen.Cache);
                // Reuse needs both the same cache file and an equal version record, so a different
                // file for the same root path is always read fresh.
                var same = previous.FirstOrDefault(r => r.Cache == chosen.Cache && r.Version == version);
                // A cache that LoadRoot cannot read, or that has no entries, is left out.
                if ((same ?? LoadRoot(chosen.Cache, chosen.Path, chosen.Written, version)) is { } root) next.Add(root);
            }
            reason = next.Count == 0 ? "No folder has been scanned yet"
                : $"{next.Sum(r => (long)r.Count):N0} names in {next.Count:N0} saved scan{(next.Count == 1 ? "" : "s")}";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The roots already read stay searchable when the folder itself cannot be listed.
            next = [.. previous];
            // The previous roots stay as they were, and the state shows the I/O error message.
            reason = "Saved scans could not be read: " + error.Message;
        }
        // Roots, state and loaded are published together under the lock, so a search never sees a
        // new state paired with old roots.
        lock (gate) { roots = [.. next]; state = reason; loaded = true; }
    }

    /// <summary>Reads one scan database into a root: folders first, then files under them.</summary>
    static Root? LoadRoot(string cache, string rootPath, DateTime written, CacheVersion version)
    {
        try
        {
            using var connection = Open(cache);
            // A read-only deferred transaction keeps the folder query and the file query on the
            // same database snapshot.
            using var transaction = connection.BeginTransaction(true);
            var builder = new Builder();
            // Maps each folder path to its entry index; matching ignores case, and a repeated path
            // keeps the later index.
            var folders = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var parentPaths = new List<string>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Folders are read first, so every file can look up its parent folder's index in a
                // single pass.
                command.CommandText = "SELECT path, parent, name, bytes, modified FROM entries WHERE directory=1";
                using var reader = command.ExecuteReader();
                while (reader.Read() && builder.Count < EntryLimit)
                {
                    folders[reader.GetString(0)] = builder.Count;
                    parentPaths.Add(reader.GetString(1));
                    builder.Add(reader.GetString(2), -1, reader.GetInt64(3), reader.IsDBNull(4) ? 0 : reader.GetInt64(4), true);
                }
            }
            // Folder parents are resolved only after all folders have been read, because a child
            // folder row can come before its parent's row.
            for (var i = 0; i < parentPaths.Count; i++)
                builder.Parents[i] = parentPaths[i].Length == 0 ? -1 : folders.GetValueOrDefault(parentPaths[i], -1);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT parent, name, bytes, modified FROM entries WHERE directory=0";
                using var reader = command.ExecuteReader();
                while (reader.Read() && builder.Count < EntryLimit)
                    builder.Add(reader.GetString(1), folders.GetValueOrDefault(reader.GetString(0), -1), reader.GetInt64(2), reader.IsDBNull(3) ? 0 : reader.GetInt64(3), false);
            }
            // An empty database gives null, so Load drops it.
            if (builder.Count == 0) return null;
            // Every entry without a known parent hangs under the first root entry.
            var top = Math.Max(0, builder.Parents.FindIndex(p => p < 0));
            for (var i = 0; i < builder.Count; i++)
                if (builder.Parents[i] < 0 && i != top) builder.Parents[i] = top;
            // Making sure the chosen top is the only entry with -1 gives Hit exactly one place to
            // stop.
            builder.Parents[top] = -1;
            return builder.Build(rootPath, cache, written, version);
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>
    /// Checks every entry against the full pattern and metadata filters, and the page builder
    /// decides which hits to keep.
    /// </summary>
    public NameResults Find(SearchRequest request, CancellationToken cancellation = default, bool wait = true, IReadOnlyList<string>? excludedRoots = null)
    {
        request = request.Normalize();
        EnsureLoaded();
        Task? wanted; lock (gate) wanted = loaded || !wait ? null : loading;
        try { wanted?.Wait(cancellation); } catch (AggregateException) { }
        Root[] all; string reason;
        lock (gate) { all = roots; reason = state; }
        // Only roots the request considers relevant are kept, and the excluded-roots filter then
        // drops any root lying under an excluded path.
        all = [.. all.Where(r => request.RelevantRoot(r.Path))];
        if (excludedRoots is { Count: > 0 }) all = [.. all.Where(r => !excludedRoots.Any(root => Paths.Under(r.Path, root)))];
        if (request.Folder is not null)
            reason += all.Length != 0
                ? "; saved scan data, oldest " + all.Min(r => r.CacheWriteUtc).ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "; folder may be offline"
                : "; no saved scan covers this folder";
        var page = new SearchPageBuilder(request);
        var pattern = new SearchPattern(request.Query);
        foreach (var root in all)
        {
            for (var entry = 0; entry < root.Count; entry++)
            {
                // Checking for cancellation once every 1024 entries keeps the check cheap in this
                // tight loop.
                if ((entry & 1023) == 0) cancellation.ThrowIfCancellationRequested();
                var start = root.LowerStarts[entry];
                // Unlike the plain search, this end stops before the terminator byte, so the
                // pattern sees exactly the lowercased name.
                var end = entry + 1 < root.Count ? root.LowerStarts[entry + 1] - 1 : root.Lower.Length - 1;
                if (!pattern.Matches(root.Lower.AsSpan(start, end - start)) || !request.MatchesMetadata(root.Directory[entry], root.Modified[entry])) continue;
                NameHit? hit = null;
                // A full path is built only when the folder filter or the pattern needs it, and
                // that hit is then reused for the page.
                if (request.Folder is not null || pattern.NeedsPath)
                {
                    hit = Hit(root, entry);
                    if (request.Folder is not null && !request.MatchesFolder(Paths.Parent(hit.Path)) || pattern.NeedsPath && !pattern.MatchesPath(hit.Path)) continue;
                }
                // Every match is counted toward the total, but a hit is built only when MightKeep
                // says this size and time could stay on the page.
                page.Count();
                if (page.MightKeep(root.Bytes[entry], root.Modified[entry])) page.Add(hit ?? Hit(root, entry));
            }
        }
        return new(request.Query, page.Page(false), page.Total, page.Capped, all.Length, all.Sum(r => (long)r.Count), reason, false, request.Offset, page.HasMore, true, "saved", "", "", false, null, "", true, true, false);
    }
}
