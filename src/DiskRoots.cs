using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>
/// Partial defaults to true, so a record built without it is treated as unfinished.
/// </summary>
internal sealed record ScanRead(string File, string Root, bool Live, DateTime Written, bool ProcessPathsOnly,
    long Generation = 0, long Revision = 0, DiskScanScope Scope = null, string Phase = "Saved", bool Partial = true);

// Resolves which scan snapshot covers a folder: the pool's live source first, then the saved
// catalogued roots under the runtime folder.
internal sealed class ScanCatalog
{
    readonly DiskSourcePool pool;
    readonly string runtime;
    readonly object gate = new();
    DateTime read;
    List<ScanRead> saved = new();

    public ScanCatalog(DiskSourcePool pool, string runtime)
    {
        this.pool = pool;
        this.runtime = runtime;
    }

    /// <summary>True once the pool of live sources has closed, so no live answer can be trusted.</summary>
    internal bool Disposed => pool?.Disposed == true;

    public ScanRead Resolve(string folder)
    {
        // A live source wins outright, even when a saved root lies deeper under the folder.
        var indexed = pool?.Containing(folder)?.RecipeRead();
        // Among saved roots covering the folder: full-scan roots before process-only ones,
        // then the deepest root, then the freshest.
        return indexed ?? Saved().Where(c => Paths.Under(folder, c.Root))
            .OrderBy(c => c.ProcessPathsOnly).ThenByDescending(c => c.Root.Length).ThenByDescending(c => c.Written)
            .FirstOrDefault();
    }

    // Saved catalogued snapshots, memoized for a minute.
    public List<ScanRead> Saved()
    {
        lock (gate)
        {
            // Within a minute of the last read the same list instance is returned, so new or
            // deleted files stay unseen until it expires.
            if (DateTime.UtcNow - read < TimeSpan.FromMinutes(1)) return saved;
            var builder = new List<ScanRead>();
            var dir = Path.Combine(runtime, "roots");
            if (Directory.Exists(dir))
                // At most 128 snapshot files are read.
                foreach (var file in Directory.EnumerateFiles(dir, "*.sqlite").Take(128))
                    try
                    {
                        using var db = Open(file);
                        using var command = db.CreateCommand();
                        command.CommandText = "SELECT path FROM entries WHERE parent='' LIMIT 1";
                        // Only a non-empty root path is accepted; a file whose root row is missing
                        // or empty is skipped.
                        if (command.ExecuteScalar() is string rootFolder && rootFolder.Length > 0)
                            builder.Add(new ScanRead(file, Paths.Normalize(rootFolder), false, File.GetLastWriteTimeUtc(file),
                                Path.GetFileNameWithoutExtension(file).EndsWith("-process", StringComparison.OrdinalIgnoreCase)));
                    }
                    catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException or ArgumentException) { }
            // The cache is replaced even when the folder is missing or every file fails, so an
            // empty result is also held for a minute.
            saved = builder;
            read = DateTime.UtcNow;
            return saved;
        }
    }

    // Opens a snapshot read-only, unpooled, with a short busy timeout.
    internal static SqliteConnection Open(string file)
    {
        // With pooling off, disposing the connection releases the file at once, and DefaultTimeout
        // is 2 seconds.
        var builder = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 2 };
        var connection = new SqliteConnection(builder.ToString());
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    // A partial snapshot must never be treated as a finished scan: absent 'finished' meta = not
    // finished, and a finished record flagged "unreadable": true is partial too. Never throws on a
    // missing table (SQLite 1) or unparsable meta.
    internal static bool Complete(SqliteConnection db, SqliteTransaction transaction = null)
    {
        using var command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM meta WHERE key='finished'";
        string json;
        try { json = command.ExecuteScalar() as string; }
        catch (SqliteException x) when (x.SqliteErrorCode == 1) { return false; }
        if (json is null) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Any valid JSON object counts as finished, so "{}" is complete while a bare string or
            // number is not.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                !(document.RootElement.TryGetProperty("unreadable", out var flag) && flag.ValueKind == JsonValueKind.True);
        }
        catch (JsonException) { return false; }
    }
}
