/*
 * Exercises how activity references (entity, process, flow and executable path) survive disk and
 * session storage and how live tables produce them, throwing on the first failed check and
 * printing the pass count. It first builds an older-schema disk cache and session file by dropping
 * the reference columns, then checks migration, legacy import, deduplication, reopen, damaged JSON
 * and the typed-details fallback. The same disk file and session directory carry state from step
 * to step, so the order matters: later steps address rows by id and by newest-first position. The
 * last part feeds in-memory process, network and file-IO tables and checks each produced
 * reference.
 */
using System;using System.IO;using System.Linq;using Microsoft.Data.Sqlite;
namespace BrariVo;

public static class ActivityReferenceTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        // A fresh GUID folder, in the "N" format with no hyphens, keeps each run's databases
        // apart; guard is the disk store file and root is the watched root it records.
        string directory = Path.Combine(runtime, "activity-references-" + Guid.NewGuid().ToString("N")),
            root = Path.Combine(directory, "root"), guard = Path.Combine(directory, "roots", "fixture.sqlite");
        // A fixed UTC instant lets timestamps be compared exactly after a round trip.
        DateTime at = new(2026, 10, 8, 12, 0, 0, DateTimeKind.Utc);
        // Non-ASCII keys check that serialization keeps Unicode intact.
        ActivityReference reference = new("entity:日本語", "process:42:100", "flow:Δ", @"C:\fixture\writer.exe");
        // checks grows only after a check passes, so the printed total counts passed checks.
        void assert(bool value, string text) { if (!value) throw new InvalidOperationException("Activity reference: " + text); checks++; }
        WorldActivity structured = new(0, ActivityKind.FileWrite, root + "\\file.bin", null, at, at.AddSeconds(1), "fileio", "observation", null, reference);
        // The PID, key and path appear only in Detail text, so any reference found after import
        // would have to be guessed from it.
        WorldActivity legacyProcess = structured with { Kind = ActivityKind.ProcessStarted, Source = "process", Reference = null, Detail = "PID 42 · process:42:100 · C:\\fixture\\writer.exe" };
        // The store is disposed before the column is dropped, which turns the single row into an
        // old-schema record with id 1.
        using (DiskStore created = new(guard, root, false)) created.Record(legacyProcess); Execute(guard, "ALTER TABLE activities DROP COLUMN reference");
        string sessionPath = Path.Combine(directory, "session-activity.sqlite");
        using (SessionActivityStore session = new(directory))
        {
            session.ImportLegacyCaches(directory, default);
            SessionActivity row = session.Read(120).Single();
            assert(row.Activity.Reference is null && row.Activity.Detail == legacyProcess.Detail, "legacy cache import does not infer process association from PID, key, or path text");
            assert(row.Root == root && row.Activity.SourceUtc == at && row.Activity.ObservedUtc == at.AddSeconds(1), "legacy import preserves root and both timestamps");
        }
        // With the first session closed, removing its reference column forces the next open to
        // migrate the session table.
        Execute(sessionPath, "ALTER TABLE session_activity DROP COLUMN reference");
        using (DiskStore migrated = new(guard, root, false))
        {
            // After Record, index 0 is the structured row (id 2), so Activities is taken to list
            // newest first.
            assert(migrated.Activities(120).Single().Reference is null, "disk migration keeps unstructured historical association unknown"); migrated.Record(structured); assert(migrated.Activities(120)[0].Reference == reference, "disk reference serialization preserves all association fields and Unicode");
            using (SessionActivityStore importThenStructured = new(directory))
            {
                importThenStructured.ImportLegacyCaches(directory, default);
                SessionActivity[] merged = importThenStructured.Read(120);
                // The session holds the earlier legacy row plus the structured row newly imported
                // from disk.
                assert(merged.Length == 2 && merged.Count(r => r.Activity.Reference == reference) == 1 && merged.Count(r => r.Activity.Reference is null) == 1, "session migration and import preserve legacy and structured rows together");
                // A second import must add nothing, because the import cursor survived the
                // migration.
                importThenStructured.ImportLegacyCaches(directory, default);
                assert(importThenStructured.Read(120).Length == 2, "reference migration preserves durable import cursor deduplication");
                // Append returns how many events it stored; a different ProcessKey alone makes the
                // second event distinct.
                assert(importThenStructured.Append("identity", new[] { structured, structured with { Reference = reference with { ProcessKey = "process:42:200" } } }, null) == 2, "otherwise identical id-free events retain distinct process lifetimes");
                assert(importThenStructured.Append("identity", new[] { structured }, null) == 0, "structured id-free event deduplicates on repeat");
            }
        }
        // Two rows match: the one imported from disk and the one appended under "identity"; the
        // variant with process:42:200 does not.
        using (SessionActivityStore reloaded = new(directory)) assert(reloaded.Read(120).Count(r => r.Activity.Reference == reference) == 2, "structured associations survive session reopen");
        // Id 2 is the structured row recorded earlier; it gets invalid JSON in its optional
        // reference.
        Execute(guard, "UPDATE activities SET reference='{broken' WHERE id=2");
        using (DiskStore damaged = new(guard, root, false)) assert(damaged.Activities(120)[0].Reference is null && damaged.Activities(120)[0].Detail == structured.Detail, "damaged optional reference does not hide the historical event");
        FileActivityDetails legacyDetails = new("disk:root:17", 1, at, at, structured.Path, null, null, null, "watcher", false, false, false);
        // This record becomes id 3, and its reference column is then cleared, leaving only the
        // typed details to supply identity.
        using (DiskStore detailsOnly = new(guard, root, false)) detailsOnly.Record(structured with { Source = "filesystem", Reference = null, Details = legacyDetails });
        Execute(guard, "UPDATE activities SET reference=NULL WHERE id=3");
        // The expected reference carries only the entity key from the details; process, flow and
        // path stay null.
        using (DiskStore fallback = new(guard, root, false)) assert(fallback.Activities(120)[0].Reference == new ActivityReference(legacyDetails.EntityKey, null, null, null), "existing typed disk details can supply identity without guessing from a path");
        using (SessionActivityStore mixed = new(directory))
        {
            mixed.ImportLegacyCaches(directory, default);
            assert(mixed.Read(120).Single(r => r.Activity.Details is not null).Activity.Reference == new ActivityReference(legacyDetails.EntityKey, null, null, null), "legacy details-only disk identity survives combined history import");
        }
        // A number where a string key is expected, or no JSON at all, must give no reference
        // rather than a partial one.
        assert(ActivityReferenceJson.Read("{\"ProcessKey\":17}") is null && ActivityReferenceJson.Read(null) is null, "malformed and missing identity JSON stay unattributed");
        ProcessTable processes = new();
        ProcessObservation observed = new(42, 1, "writer", reference.ExecutablePath!, at, 0, 0, false, true, true, null, true);
        string firstKey = processes.Upsert(observed, at, at, true), nextKey;
        // Stopping PID 42 and starting it again with a later StartedUtc must yield a new lifetime
        // key.
        processes.Stop(42, at, at.AddSeconds(1), at.AddSeconds(1)); nextKey = processes.Upsert(observed with { StartedUtc = at.AddSeconds(2) }, at.AddSeconds(2), at.AddSeconds(2), true);
        WorldActivity[] processActivities = processes.Activities();
        // Events before the restart must carry the first key, and the single event at the restart
        // must carry the new one.
        assert(firstKey != nextKey && processActivities.Where(a => a.SourceUtc < at.AddSeconds(2)).All(a => a.Reference?.ProcessKey == firstKey) && processActivities.Single(a => a.SourceUtc == at.AddSeconds(2)).Reference?.ProcessKey == nextKey, "lifecycle activity distinguishes reused PID lifetimes");
        assert(processActivities.All(a => a.Reference?.EntityKey == a.Reference?.ProcessKey && a.Reference?.ExecutablePath == reference.ExecutablePath), "process event reference carries observed executable and entity identity");
        ProcessEntity process = processes.Snapshot(at.AddSeconds(2)).Single(p => p.Key == nextKey);
        NetworkTable network = new(); NetworkObservation rawNetwork = new(42, "TCP", "127.0.0.1", 1000, "127.0.0.1", 2000, "Established", at.AddSeconds(2), 0, 0, null);
        // The resolver maps every PID to the restarted lifetime, so the flow is attributed to
        // nextKey.
        network.Apply(new[] { rawNetwork }, at.AddSeconds(2), .25, _ => process);
        NetworkFlow selectedFlow = network.Snapshot(at.AddSeconds(2)).Single();
        // For network events the flow key serves as both entity and flow identity.
        assert(network.Activities().Single().Reference == new ActivityReference(selectedFlow.Key, nextKey, selectedFlow.Key, process.ExecutablePath), "network activity preserves observed flow and process association");
        // A resolver that returns null stands for a PID with no known process.
        NetworkTable unresolved = new(); unresolved.Apply(new[] { rawNetwork }, at.AddSeconds(2), .25, _ => null);
        ActivityReference raw = unresolved.Activities().Single().Reference!;
        assert(raw is not null && raw.ProcessKey is null && raw.FlowKey is not null && raw.ExecutablePath is null, "unresolved network PID does not invent a process association");
        FileIoTable fileIo = new(); FileIoObservation fileObservation = new(42, process.StartedUtc, "writer", structured.Path, FileIoOperation.Write, 1, 128, 0, 0, 1, 0, at.AddSeconds(2), at.AddSeconds(2));
        fileIo.Apply(new[] { fileObservation }, at.AddSeconds(2), .25, _ => process, at.AddSeconds(3), 0, 0);
        FileIoFlow selectedFile = fileIo.Snapshot(at.AddSeconds(3)).Single();
        // A file operation names its flow and process but leaves the entity null, since no disk
        // entity was observed.
        assert(fileIo.Activities().Single().Reference == new ActivityReference(null, nextKey, selectedFile.Key, process.ExecutablePath), "attributed file operation carries observed process and flow without inventing disk entity identity");
        FileIoTable unattributed = new(); unattributed.Apply(new[] { fileObservation }, at.AddSeconds(2), .25, _ => null, at.AddSeconds(3), 0, 0);
        raw = unattributed.Activities().Single().Reference!;
        assert(raw is not null && raw.EntityKey is null && raw.ProcessKey is null && raw.FlowKey is not null && raw.ExecutablePath is null, "unresolved file operation preserves uncertainty");
        processes.Gap(at, "gap"); network.Gap(at, "gap"); fileIo.Gap(at, "gap");
        // First() is taken as the gap event just added to each table, which must carry no
        // reference.
        assert(processes.Activities().First().Reference is null && network.Activities().First().Reference is null && fileIo.Activities().First().Reference is null, "coverage gaps never inherit the last selected or observed entity");
        Console.WriteLine($"Activity reference checks: {checks} passed.");
    }
    /// <summary>
    /// Pooling is off so that no pooled connection keeps the database file open after the statement
    /// runs.
    /// </summary>
    static void Execute(string path, string sql) { SqliteConnectionStringBuilder builder = new() { DataSource = path, Pooling = false }; using SqliteConnection connection = new(builder.ToString()); connection.Open(); using SqliteCommand command = connection.CreateCommand(); command.CommandText = sql; command.ExecuteNonQuery(); }
}
