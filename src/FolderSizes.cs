/*
 * Reports the size of each child folder of a folder, and searches a folder's descendants by name.
 * Get returns the cached Answer at once, and starts a background Look when that answer is missing
 * or stale. The asked set allows only one such refresh per key at a time. Look reads a live source
 * from the pool when the catalog marks the folder live, and otherwise opens the saved SQLite
 * catalog read-only. FindBelow merges name matches from every overlapping saved catalog with hits
 * from the index service, up to a limit.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace BrariVo;

public sealed class FolderSizes(DiskSourcePool pool, string runtime)
{
    /// <summary>
    /// Partial flags sizes that may be incomplete: unscanned live entries, or catalog rows from a
    /// read that processed paths only.
    /// </summary>
    public readonly record struct Size(long Bytes, long Files, bool Partial);
    public sealed record Answer(string Folder, IReadOnlyDictionary<string, Size> Folders, bool Live,
        DateTime? AsOfUtc, string Root, DateTime PreparedUtc) { public bool Known => Folders.Count > 0; }

    /// <summary>
    /// AnswerLimit bounds both the answer cache and the compiled glob cache, and ChildLimit bounds
    /// the child rows read for one folder.
    /// </summary>
    const int AnswerLimit = 64, ChildLimit = 20000;
    readonly ConcurrentDictionary<string, Answer> answers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the keys with a refresh in flight, so repeated Get calls for one folder start one
    /// task, not many.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> asked = new(StringComparer.OrdinalIgnoreCase);
    internal ScanCatalog Catalog { get; } = new(pool, runtime);

    public Answer? Get(string folder)
    {
        if (folder.Length == 0) return null;
        string key;
        // A path that Paths.Normalize rejects with ArgumentException yields null instead of an
        // exception.
        try { key = Paths.Normalize(folder); } catch (ArgumentException) { return null; }

        var now = DateTime.UtcNow;
        answers.TryGetValue(key, out var answer);
        // A live answer prepared 6 seconds ago counts as stale, while a catalog answer lasts 60
        // seconds. The stale answer is still returned now, and callers see the refreshed one on a
        // later Get.
        if ((answer is null || now - answer.PreparedUtc > (answer.Live ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(60))) && asked.TryAdd(key, 0))
            _ = Task.Run(() =>
            {
                // On a listed failure the old answer stays cached, and finally clears the key so a
                // later Get can retry.
                try { answers[key] = Look(key); Trim(); }
                catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException or InvalidOperationException) { }
                finally { asked.TryRemove(key, out _); }
            });
        return answer;
    }

    public Answer Look(string folder)
    {
        var now = DateTime.UtcNow;
        var read = Catalog.Resolve(folder);
        // A live result is stamped with now for both AsOfUtc and PreparedUtc.
        if (read?.Live == true && pool?.Containing(folder) is { } live)
            return new(folder, live.Children(folder, 0, ChildLimit).Where(e => e.IsDirectory)
                .ToDictionary(e => e.Path, e => new Size(e.TotalBytes, e.Files, e.IsUnscanned), StringComparer.OrdinalIgnoreCase), true, now, read.Root, now);
        // An unresolved folder gets an empty map, so Known is false.
        if (read is null) return new(folder, new Dictionary<string, Size>(), false, null, "", now);

        var map = new Dictionary<string, Size>(StringComparer.OrdinalIgnoreCase);
        var b = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            { DataSource = read.File, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 2 };
        using var c = new Microsoft.Data.Sqlite.SqliteConnection(b.ToString());
        c.Open();
        using var q = c.CreateCommand();
        // COLLATE NOCASE matches the case-insensitive dictionary keys.
        q.CommandText = "SELECT path,totalbytes,files FROM entries WHERE parent=$parent COLLATE NOCASE AND directory=1 LIMIT $limit";
        q.Parameters.AddWithValue("$parent", folder);
        q.Parameters.AddWithValue("$limit", ChildLimit);
        using var r = q.ExecuteReader();
        while (r.Read()) map[r.GetString(0)] = new(r.GetInt64(1), r.GetInt64(2), read.ProcessPathsOnly);
        return new(folder, map, false, read.Written, read.Root, now);
    }

    static readonly Dictionary<string, Regex> globs = new(StringComparer.Ordinal);

    public static bool NameMatches(string filter, string name)
    {
        filter = filter.Trim();
        if (filter.Length == 0) return true;
        // Without wildcards the filter is a case-insensitive substring test.
        if (filter.IndexOfAny(['*', '?']) < 0) return name.Contains(filter, StringComparison.OrdinalIgnoreCase);
        lock (globs)
        {
            if (!globs.TryGetValue(filter, out var regex))
            {
                // When the cache grows past AnswerLimit it is emptied whole rather than trimmed.
                if (globs.Count > AnswerLimit) globs.Clear();
                // For example, "*.log" escapes to "\*\.log" and becomes "^.*\.log$".
                globs[filter] = regex = new Regex("^" + Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            return regex.IsMatch(name);
        }
    }

    // Descendants known to any catalog, matched by name. Read-only across every database.
    public (BrowseEntry[] Items, bool Capped) FindBelow(string folder, string filter, int limit = 2000)
    {
        // '!' is the LIKE escape character below, so it is doubled before '%' and '_' are escaped.
        static string Escape(string text) => text.Replace("!", "!!").Replace("%", "!%").Replace("_", "!_");

        var found = new Dictionary<string, BrowseEntry>(StringComparer.OrdinalIgnoreCase);
        var capped = false;
        filter = filter.Trim();
        if (folder.Length == 0 || filter.Length == 0) return ([], false);

        var inside = folder.TrimEnd('\\') + "\\";
        // For example, "a_b*" becomes "a!_b%", and the plain filter "log" becomes "%log%".
        var pattern = filter.IndexOfAny(['*', '?']) >= 0
            ? Escape(filter).Replace('*', '%').Replace('?', '_') : "%" + Escape(filter) + "%";

        // Uses catalogs rooted below the folder as well as those rooted above it.
        foreach (var read in Saved().Where(c => Paths.Under(folder, c.Root) || Paths.Under(c.Root, folder)))
        {
            if (found.Count >= limit) { capped = true; break; }
            try
            {
                var b = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                    { DataSource = read.File, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 2 };
                using var c = new Microsoft.Data.Sqlite.SqliteConnection(b.ToString());
                c.Open();
                using var q = c.CreateCommand();
                q.CommandText = "SELECT path,directory,bytes,modified FROM entries WHERE path LIKE $inside ESCAPE '!' AND name LIKE $name ESCAPE '!' LIMIT $limit";
                q.Parameters.AddWithValue("$inside", Escape(inside) + "%");
                q.Parameters.AddWithValue("$name", pattern);
                q.Parameters.AddWithValue("$limit", limit + 1);
                using var sql = q.ExecuteReader();
                while (sql.Read())
                {
                    var child = sql.GetString(0);
                    // Skips the folder row itself, which is no longer than the prefix.
                    if (child.Length <= inside.Length) continue;
                    if (found.Count >= limit) { capped = true; break; }
                    // TryAdd keeps the first catalog's entry for a path that appears in several
                    // catalogs.
                    found.TryAdd(child, new(child, child[inside.Length..], sql.GetInt64(1) != 0,
                        sql.GetInt64(2), sql.IsDBNull(3) ? null : new DateTime(sql.GetInt64(3), DateTimeKind.Utc), false));
                }
            }
            catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or IOException or UnauthorizedAccessException) { }
        }

        // Takes the longest literal segment as the index query, so "*report*.pdf" searches for
        // "report".
        var term = filter.Split(['*', '?'], StringSplitOptions.RemoveEmptyEntries).OrderByDescending(s => s.Length).FirstOrDefault() ?? "";
        // Index hits are filtered again by prefix and NameMatches, because the bare term matches
        // more names than the filter does.
        if (term.Length >= 2 && found.Count < limit && IndexClient.State(out _) == IndexServiceState.Running)
            if (IndexClient.Find(term, 1000, 1500) is { } reply)
                foreach (var hit in reply.Hits)
                    if (hit.Path.StartsWith(inside, StringComparison.OrdinalIgnoreCase) && NameMatches(filter, Path.GetFileName(hit.Path.TrimEnd('\\'))))
                    {
                        if (found.Count >= limit) { capped = true; break; }
                        found.TryAdd(hit.Path, new(hit.Path, hit.Path[inside.Length..], hit.Directory,
                            hit.Bytes < 0 ? 0 : hit.Bytes, hit.ModifiedTicks > 0 ? new DateTime(hit.ModifiedTicks, DateTimeKind.Utc) : null, false));
                    }

        return (found.Values.ToArray(), capped);
    }

    List<ScanRead> Saved() => Catalog.Saved();

    void Trim()
    {
        if (answers.Count <= AnswerLimit) return;
        // Evicts the answers with the oldest PreparedUtc until only AnswerLimit remain.
        foreach (var key in answers.OrderBy(a => a.Value.PreparedUtc).Take(answers.Count - AnswerLimit).Select(a => a.Key).ToArray())
            answers.TryRemove(key, out _);
    }
}
