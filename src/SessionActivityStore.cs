/*
 * Keeps one SQLite feed of activity events from many origins, deduplicated by a per-origin event
 * key and pruned to the newest Retention rows. Append takes the single lock and loads or reuses a
 * per-origin highest-id cursor. It skips events at or below that cursor, inserts the rest with
 * INSERT OR IGNORE, then advances the cursor and prunes in the same transaction. Read and Snapshot
 * return rows newest first. ImportLegacyCaches replays per-root cache files through Append under
 * origins built from their file names.
 */
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>Persistent cross-root activity feed with per-source restart cursors.</summary>
public sealed class SessionActivityStore : IDisposable
{
    public const int Retention = 10000;
    private readonly object gate = new();
    private readonly SqliteConnection db;
    /// <summary>
    /// In-memory copy of source_cursors.lastid per origin, filled lazily on the first Append for
    /// that origin; ordinal comparison makes origins that differ only in case distinct.
    /// </summary>
    private readonly Dictionary<string, long> cursors = new(StringComparer.Ordinal);
    /// <summary>
    /// Rises only when an Append stores at least one row, so a reader can compare two values to
    /// learn whether new rows arrived.
    /// </summary>
    private long revision;
    /// <summary>
    /// Runs inside the lock before any cursor lookup or insert.
    /// </summary>
    internal Action TestBeforeAppend;

    public SessionActivityStore(string runtime)
    {
        Directory.CreateDirectory(runtime);
        // Pooling is off, so disposing the connection releases the database file instead of
        // parking it in a pool.
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(runtime, "session-activity.sqlite"), Pooling = false }.ToString());
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; CREATE TABLE IF NOT EXISTS session_activity(id INTEGER PRIMARY KEY AUTOINCREMENT,eventkey TEXT NOT NULL UNIQUE,origin TEXT NOT NULL,root TEXT,kind INTEGER NOT NULL,path TEXT NOT NULL,oldpath TEXT,sourceutc INTEGER NOT NULL,observedutc INTEGER NOT NULL,source TEXT NOT NULL,detail TEXT NOT NULL,details TEXT,reference TEXT); CREATE INDEX IF NOT EXISTS ix_session_activity_observed ON session_activity(observedutc DESC,id DESC); CREATE TABLE IF NOT EXISTS source_cursors(origin TEXT PRIMARY KEY,lastid INTEGER NOT NULL);";
        cmd.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a table that lacks
        // these columns gets them added here.
        if (!HasColumn(db, "session_activity", "details"))
        {
            cmd.CommandText = "ALTER TABLE session_activity ADD COLUMN details TEXT";
            cmd.ExecuteNonQuery();
        }
        if (!HasColumn(db, "session_activity", "reference"))
        {
            cmd.CommandText = "ALTER TABLE session_activity ADD COLUMN reference TEXT";
            cmd.ExecuteNonQuery();
        }
    }

    public long Revision { get { lock (gate) return revision; } }

    private static bool HasColumn(SqliteConnection connection, string table, string column)
    {
        using var c = connection.CreateCommand();
        c.CommandText = "PRAGMA table_info(" + table + ")";
        using var r = c.ExecuteReader();
        while (r.Read()) if (r.GetString(1) == column) return true;
        return false;
    }

    /// <summary>Returns newly accepted rows; producers may repeat their whole buffer safely.</summary>
    public int Append(string origin, IEnumerable<WorldActivity> events, string root = null)
    {
        // Enumerated once so the emptiness check, the fast-path check and the insert loop all see
        // the same items.
        var snapshot = events.ToArray();
        if (snapshot.Length == 0) return 0;
        lock (gate)
        {
            TestBeforeAppend?.Invoke();
            // A missing cursor row makes ExecuteScalar return null, which becomes 0.
            if (!cursors.TryGetValue(origin, out var last)) { using var c = db.CreateCommand(); c.CommandText = "SELECT lastid FROM source_cursors WHERE origin=$origin"; c.Parameters.AddWithValue("$origin", origin); last = Convert.ToInt64(c.ExecuteScalar() ?? 0); cursors[origin] = last; }
            // Returns 0 without opening a transaction when every event has a positive id at or
            // below the cursor. Any event with id zero or below defeats this check and goes on to
            // the hash-keyed insert.
            if (snapshot.All(a => a.Id > 0 && a.Id <= last)) return 0;
            using var tx = db.BeginTransaction();
            var newest = last;
            using var cmd = db.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = "INSERT OR IGNORE INTO session_activity(eventkey,origin,root,kind,path,oldpath,sourceutc,observedutc,source,detail,details,reference) VALUES($key,$origin,$root,$kind,$path,$old,$sourceutc,$observedutc,$source,$detail,$details,$reference)";
            // Parameters are created once as DBNull and only their values are reassigned for each
            // row.
            foreach (var p in new[] { "$key", "$origin", "$root", "$kind", "$path", "$old", "$sourceutc", "$observedutc", "$source", "$detail", "$details", "$reference" }) cmd.Parameters.Add(new SqliteParameter(p, DBNull.Value));
            int inserted = 0;
            foreach (var e in snapshot)
            {
                if (e.Id > 0 && e.Id <= last) continue;
                var detailsJson = ActivityDetailsJson.Write(e.Details);
                var referenceJson = ActivityReferenceJson.Write(e.Reference, e.Details);
                // The key material uses reference JSON written without details, while the stored
                // reference column uses the version written with details.
                var legacyReferenceJson = ActivityReferenceJson.Write(e.Reference, null);
                string key;
                if (e.Id <= 0)
                {
                    // NUL separators stop adjacent fields from running together, and the optional
                    // JSON parts are appended only when they are non-null.
                    var material = $"{e.Source}\0{e.SourceUtc.Ticks}\0{e.ObservedUtc.Ticks}\0{e.Kind}\0{e.Path}\0{e.OldPath}\0{e.Detail}" + (detailsJson == null ? "" : "\0" + detailsJson) + (legacyReferenceJson == null ? "" : "\0" + legacyReferenceJson);
                    key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
                }
                else key = e.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The origin prefix keeps equal ids from different origins apart. The UNIQUE
                // eventkey makes a repeated event an ignored insert, which counts as 0 rows.
                cmd.Parameters["$key"].Value = origin + ":" + key; cmd.Parameters["$origin"].Value = origin; cmd.Parameters["$root"].Value = (object)root ?? DBNull.Value; cmd.Parameters["$kind"].Value = (int)e.Kind; cmd.Parameters["$path"].Value = e.Path; cmd.Parameters["$old"].Value = (object)e.OldPath ?? DBNull.Value; cmd.Parameters["$sourceutc"].Value = e.SourceUtc.Ticks; cmd.Parameters["$observedutc"].Value = e.ObservedUtc.Ticks; cmd.Parameters["$source"].Value = e.Source; cmd.Parameters["$detail"].Value = e.Detail; cmd.Parameters["$details"].Value = (object)detailsJson ?? DBNull.Value; cmd.Parameters["$reference"].Value = (object)referenceJson ?? DBNull.Value;
                inserted += cmd.ExecuteNonQuery();
                // Starting from last, ids of zero or below never lower it. With last=5 and ids 3,
                // 7 and 0, 3 is skipped, 7 and the hashed 0 are inserted, and newest becomes 7.
                newest = Math.Max(newest, e.Id);
            }
            using var cur = db.CreateCommand(); cur.Transaction = tx;
            // The upsert keeps the larger lastid. The prune runs across all origins and keeps the
            // 10000 newest by observedutc then id, the same figure as Retention.
            cur.CommandText = "INSERT INTO source_cursors(origin,lastid) VALUES($origin,$last) ON CONFLICT(origin) DO UPDATE SET lastid=max(lastid,excluded.lastid); DELETE FROM session_activity WHERE id NOT IN (SELECT id FROM session_activity ORDER BY observedutc DESC,id DESC LIMIT 10000);";
            // The cached cursor changes only after Commit succeeds; if any statement throws, the
            // transaction is rolled back on dispose and the cache keeps its old value.
            cur.Parameters.AddWithValue("$origin", origin); cur.Parameters.AddWithValue("$last", newest); cur.ExecuteNonQuery(); tx.Commit(); cursors[origin] = newest; if (inserted > 0) revision++; return inserted;
        }
    }

    public SessionActivity[] Read(int limit = 120)
    {
        lock (gate)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT id,origin,root,kind,path,oldpath,sourceutc,observedutc,source,detail,details,reference FROM session_activity ORDER BY observedutc DESC,id DESC LIMIT $limit";
            // A limit of 0 or below still returns up to one row, and large limits are capped at
            // Retention.
            cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, Retention));
            using var reader = cmd.ExecuteReader();
            var list = new List<SessionActivity>();
            // Details are parsed first because the reference reader takes them as input; column
            // indexes follow the SELECT order.
            while (reader.Read()) { var details = ActivityDetailsJson.Read(reader.IsDBNull(10)?null:reader.GetString(10)); list.Add(new SessionActivity(reader.GetString(1), reader.IsDBNull(2)?null:reader.GetString(2), new WorldActivity(reader.GetInt64(0), (ActivityKind)reader.GetInt32(3), reader.GetString(4), reader.IsDBNull(5)?null:reader.GetString(5), new DateTime(reader.GetInt64(6),DateTimeKind.Utc), new DateTime(reader.GetInt64(7),DateTimeKind.Utc), reader.GetString(8), reader.GetString(9), details, ActivityReferenceJson.Read(reader.IsDBNull(11)?null:reader.GetString(11), details)))); }
            return list.ToArray();
        }
    }
    /// <summary>
    /// Drops the origin and root, keeping only the activity.
    /// </summary>
    public WorldActivity[] Snapshot(int limit = 120) => Read(limit).Select(a => a.Activity).ToArray();

    /// <summary>Imports the previous live-root caches.</summary>
    public void ImportLegacyCaches(string runtime, CancellationToken cancellation = default)
    {
        // Returns without importing anything when there is no roots directory.
        var dir = Path.Combine(runtime, "roots"); if (!Directory.Exists(dir)) return;
        foreach (var file in Directory.EnumerateFiles(dir, "*.sqlite"))
        {
            cancellation.ThrowIfCancellationRequested();
            // A SqliteException from one file skips that file and the loop moves on to the next.
            try
            {
                // Opened read-only with a one-second busy timeout.
                using var old = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false, DefaultTimeout = 1 }.ToString()); old.Open();
                // The root is the path of an entry with an empty parent, or null when there is
                // none.
                string root; using (var rc = old.CreateCommand()) { rc.CommandText = "SELECT path FROM entries WHERE parent='' LIMIT 1"; root = rc.ExecuteScalar() as string; }
                using var x = old.CreateCommand();
                // NULL stands in for absent columns so indexes 8 and 9 stay fixed for the reader
                // below.
                x.CommandText = "SELECT id,kind,path,oldpath,sourceutc,observedutc,source,detail," + (HasColumn(old, "activities", "details") ? "details" : "NULL") + "," + (HasColumn(old, "activities", "reference") ? "reference" : "NULL") + " FROM activities ORDER BY id DESC LIMIT 10000";
                using var r = x.ExecuteReader(); var list = new List<WorldActivity>();
                while (r.Read()) { var details = ActivityDetailsJson.Read(r.IsDBNull(8)?null:r.GetString(8)); list.Add(new WorldActivity(r.GetInt64(0), (ActivityKind)r.GetInt32(1), r.GetString(2), r.IsDBNull(3)?null:r.GetString(3), new DateTime(r.GetInt64(4),DateTimeKind.Utc), new DateTime(r.GetInt64(5),DateTimeKind.Utc), r.GetString(6), r.GetString(7), details, ActivityReferenceJson.Read(r.IsDBNull(9)?null:r.GetString(9), details))); }
                // The origin is stable per file name, so a second import hits the same cursor and
                // keys and adds nothing already stored.
                Append("disk-cache:" + Path.GetFileNameWithoutExtension(file), list, root);
            }
            catch (SqliteException) { }
        }
    }

    /// <summary>
    /// Taking the lock makes disposal wait for any Append or Read in progress.
    /// </summary>
    public void Dispose() { lock (gate) db.Dispose(); }
}
