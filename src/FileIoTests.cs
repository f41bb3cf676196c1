/*
 * Checks for file I/O tracing. RunFixtureAsync performs a fixed series of writes, reads, a rename
 * and a delete in and beside a "selected" folder. RunAsync feeds hand-made events into the
 * correlation engine, the viewer's flow table, process identity resolution, command validation and
 * the file I/O source, and throws at the first failed expectation. RunLiveAsync starts elevated
 * tracing, runs the fixture as a child process, and checks that the child's I/O reaches its own
 * flows; it samples the helper process before and after so it can report that process's cost.
 * RunAsync and RunLiveAsync each count passed checks in a local Require closure and write the
 * count to a JSON file in the runtime directory. The private Check methods receive that closure as
 * a delegate, so their checks add to the same count.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

/// <summary>Metadata-only ETW verification.</summary>
public static class FileIoTests
{
    /// <summary>Runs fixed writes while the viewer separately collects live file I/O.</summary>
    public static async Task RunFixtureAsync(string directory)
    {
        // The fixture works inside a "selected" subfolder, which the live run traces. It also
        // writes one file directly in the given directory so the live run can check that this file
        // stays outside the traced folders.
        var target = Path.Combine(directory, "selected");
        Directory.CreateDirectory(target);
        // The Greek and Japanese characters give the file a Unicode name. The live run looks for
        // exactly this path in the child's flows.
        var file = Path.Combine(target, "io-Δ-日本語.bin");
        var moved = Path.Combine(target, "renamed-Δ.bin");
        // One 16 KiB random buffer serves every write and read here. Four writes make 4 × 16384 =
        // 65,536 bytes, and the live run expects at least four write operations on the file.
        var data = new byte[16 * 1024];
        Random.Shared.NextBytes(data);
        // A buffer size of 1 turns off FileStream's own buffering, and WriteThrough asks the
        // system to write through its cache. Each Write call therefore reaches the file system as
        // its own operation instead of being merged with the next one.
        using (var stream = new FileStream(
            file,
            FileMode.Create,
            FileAccess.Write,
            FileShare.ReadWrite,
            1,
            FileOptions.WriteThrough))
        {
            // Four writes with 60 ms pauses between them spread the write operations over time
            // instead of issuing them in one burst.
            for (var i = 0; i < 4; i++)
            {
                stream.Write(data);
                await Task.Delay(60);
            }
            // Flush(true) also flushes the operating system's buffers to disk before the stream is
            // closed.
            stream.Flush(true);
        }
        // The file is reopened for reading, again without buffering. The loop reads 16 KiB chunks
        // into the same buffer until Read returns 0 at end of file, which produces the read
        // operations the live run counts.
        using (var stream = new FileStream(
            file,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            1,
            FileOptions.SequentialScan))
        while (stream.Read(data) > 0)
        {
        }
        // This file lands in the given directory itself, beside the traced subfolders. The live
        // run requires that none of the fixture's flows names it.
        await File.WriteAllBytesAsync(Path.Combine(directory, "outside-root.bin"), data);
        var second = Path.Combine(directory, "second");
        // The fixture writes to the second folder only if that folder already exists, because it
        // never creates it. The live run creates it before starting the child.
        if (Directory.Exists(second))
            await File.WriteAllBytesAsync(Path.Combine(second, "second-Δ.bin"), data);
        // The pauses around the rename and the delete separate those operations in time from the
        // writes and from each other.
        await Task.Delay(700);
        // Move with overwrite set replaces any file already at the new name. The renamed file is
        // then deleted, and the live run expects to see at least one rename and one delete.
        File.Move(file, moved, true);
        await Task.Delay(500);
        File.Delete(moved);
        await Task.Delay(500);
    }

    /// <summary>Runs deterministic metadata-correlation and typed-activity checks.</summary>
    public static async Task RunAsync(string runtimeDirectory)
    {
        // checks counts every passed expectation. Require throws at the first false one, so the
        // count in the result file is reached only when every check has passed.
        var checks = 0;
        void Require(bool ok, string text)
        {
            if (!ok) throw new InvalidOperationException("File I/O: " + text);
            checks++;
        }
        // One fixed UTC instant keeps every event time below deterministic; all timestamps are
        // offsets from it.
        var now = new DateTime(2026, 10, 7, 10, 0, 0, DateTimeKind.Utc);
        // The correlation covers one folder and excludes its runtime subfolder. It is given PIDs
        // 100 and 101, which later checks expect to be excluded as viewer and helper. The last
        // number bounds how many correlation entries are kept, as the capacity checks further down
        // show.
        var trace = new FileIoCorrelation(new[] { "C:\\fixture" },
            "C:\\fixture\\runtime", 100, 101, 100000);
        // Process 42 starts ten seconds earlier and thread 7 is mapped to it. The writes below
        // carry PID -1 and thread 7, so they can reach PID 42 only through this thread mapping.
        trace.Process(42, now.AddSeconds(-10), "writer", now.AddSeconds(-10), 0);
        trace.Thread(7, 42, now.AddSeconds(-1));
        // The two name records give the same path under keys 2 and 3, and the Begin calls below
        // pass both keys together.
        trace.Name(2, "C:\\fixture\\日本語 Δ.bin", now, false);
        trace.Name(3, "C:\\fixture\\日本語 Δ.bin", now, true);
        // IRP 9 requests 1024 bytes and ends with status 0; IRP 10 requests 2048 and ends with a
        // non-zero status. The drained batch must therefore hold one row with Count 2,
        // RequestedBytes 1024 + 2048 = 3072, one completed and one failed.
        trace.Begin(FileIoOperation.Write, -1, 7, 9, 2, 3, 1024, now);
        trace.Begin(FileIoOperation.Write, -1, 7, 10, 2, 3, 2048, now.AddMilliseconds(1));
        trace.End(9, 0, now.AddMilliseconds(2));
        trace.End(10, unchecked((int)0xc0000022), now.AddMilliseconds(3));
        // Draining 250 ms later returns that row. Its LastOperationUtc must stay at the second
        // write's start (+1 ms) even though that write ended at +3 ms.
        var first = trace.Drain(now.AddMilliseconds(250), 0);
        Require(first.Length == 1 && first[0].Count == 2 &&
            first[0].RequestedBytes == 3072, "repeated writes aggregate counts and requested bytes without deduplication");
        Require(first[0].Completed == 1 && first[0].Failed == 1 &&
            first[0].PendingDelta == 0, "IRP ends report success/failure independent of requested bytes");
        Require(first[0].Pid == 42 &&
            first[0].ProcessStartedUtc == now.AddSeconds(-10), "thread mapping supplies event-time process identity");
        Require(first[0].LastOperationUtc == now.AddMilliseconds(1),
            "a delayed operation end does not create a new write pulse");
        // Each of these paths lies outside coverage: a sibling folder whose name only begins with
        // the root's name, the excluded runtime folder, and another drive. Reads through them must
        // produce no observation.
        foreach (var outside in new[]
        {
            "C:\\fixture-other\\secret",
            "C:\\fixture\\runtime\\cache.db",
            "D:\\private"
        })
        {
            trace.Name(5, outside, now, false);
            trace.Begin(FileIoOperation.Read, 42, 7, 0, 5, 0, 4, now);
        }
        // Reads issued under PIDs 100 and 101 on the covered file are dropped as well, so the
        // drain that follows is empty.
        trace.Begin(FileIoOperation.Read, 100, 7, 0, 2, 3, 4, now);
        trace.Begin(FileIoOperation.Read, 101, 7, 0, 2, 3, 4, now);
        Require(trace.Drain(now, 0).Length == 0,
            "root siblings, runtime, viewer and helper are excluded");
        // Only the two names under the root were kept, so the retained character count is twice
        // that path's length. The names given for the outside paths add nothing to it.
        Require(trace.NameCharacters == 2 * @"C:\fixture\日本語 Δ.bin".Length,
            "folder-only tracing retains a sentinel for names outside coverage");
        // Keys 900 and 901 were never named, so this read cannot be placed under any root and only
        // raises the unresolved counter.
        trace.Begin(FileIoOperation.Read, 42, 7, 0, 900, 901, 1, now);
        Require(trace.Unresolved == 1,
            "unresolved paths counted without invented root attribution");
        // IRP 19 begins without an end. The first drain reports it as pending. A drain eleven
        // seconds later must close it with Unknown 1, PendingDelta -1 and Count 0, so the timeout
        // settles the outcome without counting the operation a second time.
        trace.Begin(FileIoOperation.Read, 42, 7, 19, 2, 3, 50, now);
        trace.Drain(now, 0);
        var expired = trace.Drain(now.AddSeconds(11), 0);
        Require(expired.Single().Unknown == 1 && expired[0].PendingDelta == -1 &&
            expired[0].Count == 0, "missing operation end times out as unknown");
        // IRP 20 begins twice before any end. The second begin must mark the unfinished read as
        // unknown instead of replacing it.
        trace.Begin(FileIoOperation.Read, 42, 7, 20, 2, 3, 50, now);
        trace.Begin(FileIoOperation.Write, 42, 7, 20, 2, 3, 70,
            now.AddMilliseconds(5));
        Require(trace.Drain(now, 0).Single(x => x.Operation == FileIoOperation.Read).Unknown == 1,
            "reused IRP does not silently overwrite unfinished operation");
        // Events arrive out of order here. The old process ends at +1 s, a new process with the
        // same PID starts at +2 s and takes thread 7, and then a thread end stamped +1 s arrives.
        // The close at +3 s must still resolve to the lifetime that started at +2 s.
        trace.ProcessEnd(42, now.AddSeconds(1));
        trace.Process(42, now.AddSeconds(2), "reused", now.AddSeconds(2), 0);
        trace.Thread(7, 42, now.AddSeconds(2));
        trace.ThreadEnd(7, now.AddSeconds(1));
        trace.Begin(FileIoOperation.Close, -1, 7, 0, 2, 3, 0, now.AddSeconds(3));
        Require(trace.Drain(now.AddSeconds(3), 0).Single().ProcessStartedUtc == now.AddSeconds(2),
            "PID/thread reuse preserves new lifetime against late old stops");
        // After a gap no earlier name, process, thread or IRP correlation may be used. A read of
        // the previously named key therefore yields nothing, and the correlation count falls to
        // zero.
        trace.Gap(now.AddSeconds(4));
        trace.Begin(FileIoOperation.Read, 42, 7, 0, 2, 3, 4, now.AddSeconds(5));
        Require(trace.Drain(now.AddSeconds(5), 0).Length == 0 && trace.CorrelationCount == 0,
            "gaps invalidate filename, process, thread and IRP correlations");
        // A fresh correlation with the same scope keeps the retry sequence apart from the state
        // built up above.
        var iterative = new FileIoCorrelation([@"C:\fixture"],
            @"C:\fixture\runtime", 100, 101, 100000);
        iterative.Name(1, @"C:\fixture\日本語 Δ.bin", now, false);
        // Three 16 KiB writes go to the same key, each with its own trailing arguments. The first
        // fails with a non-success status, and the second ends after the third. All three must
        // stay separate counted operations: 3 × 16384 = 49152 requested bytes, two completed and
        // one failed.
        iterative.Begin(FileIoOperation.Write, 42, 7, 1, 1, 0, 16384,
            now, 0, 0);
        iterative.End(1, unchecked((int)0xc01c0004), now.AddMilliseconds(1));
        iterative.Begin(FileIoOperation.Write, 42, 7, 2, 1, 0, 16384,
            now.AddMilliseconds(2), 0, 395776);
        iterative.Begin(FileIoOperation.Write, 42, 7, 3, 1, 0, 16384,
            now.AddMilliseconds(3), 0, 393283);
        iterative.End(3, 0, now.AddMilliseconds(4));
        iterative.End(2, 0, now.AddMilliseconds(5));
        var iterativeObservations = iterative.Drain(now.AddMilliseconds(250), 0);
        Require(iterativeObservations is
        [
            {
                Count: 3,
                RequestedBytes: 49152,
                Completed: 2,
                Failed: 1
            }
        ], "same-offset fallback and nested requests remain distinct observed I/O, not deduplicated application writes");
        // The batch's latest Status is the success of the last end, while NonSuccessStatus keeps
        // the earlier non-success code.
        Require(iterativeObservations[0].NonSuccessStatus == unchecked((int)0xc01c0004) &&
            iterativeObservations[0].Status == 0,
            "successful retry retains the precise earlier non-success NTSTATUS");
        // With a capacity of 2, ten distinct names keep two entries and count the other eight as
        // dropped.
        var bounded = new FileIoCorrelation([@"C:\fixture"],
            @"C:\fixture\runtime", 100, 101, 2);
        for (ulong key = 1; key <= 10; key++)
            bounded.Name(key, @"C:\fixture\" + key, now, false);
        Require(bounded.CorrelationCount == 2 && bounded.Dropped == 8,
            "correlation capacity is hard bounded and drops explicit");
        // Two roots on different drives are traced, and one of them contains a space. A path on
        // the second drive outside its root and the runtime folder under the first root must both
        // stay out. Each name is read once under PID 42.
        var multiRoot = new FileIoCorrelation([@"C:\fixture", @"D:\second map"],
            @"C:\fixture\runtime", 100, 101, 100000);
        multiRoot.Process(42, now.AddSeconds(-10), "writer", now.AddSeconds(-10), 0);
        foreach (var (key, path) in new[]
        {
            ((ulong)1, @"C:\fixture\日本語 Δ.bin"),
            ((ulong)2, @"D:\second map\b.bin"),
            ((ulong)3, @"D:\between\c.bin"),
            ((ulong)4, @"C:\fixture\runtime\cache.db")
        })
        {
            multiRoot.Name(key, path, now, false);
            multiRoot.Begin(FileIoOperation.Write, 42, 7, 0, key, 0, 8, now);
        }
        Require(multiRoot.Drain(now, 0).Select(x => x.Path).Order().SequenceEqual(
                [@"C:\fixture\日本語 Δ.bin", @"D:\second map\b.bin"]),
            "two traced folders attribute their own files; others and the runtime stay out");
        // Stable and Estimated are the resolvers passed to FileIoTable.Apply. Both ignore their
        // argument and return an entity for PID 42 started at -10 s; they differ only in Key, so a
        // check can change the identity attached to the same observations.
        ProcessEntity Stable(FileIoObservation x) => new ProcessEntity("stable-process-key", 42, 1, "writer", null,
            now.AddSeconds(-10), default, 0, 0, now, false, true, true, default, default, default, default);
        ProcessEntity Estimated(FileIoObservation x) => Stable(first[0]) with { Key = "estimated-key" };
        // Each check gets its own FileIoTable, so flows and counters from one check cannot leak
        // into the next.
        var flows = new FileIoTable(0, 50000);
        var fallback = new FileIoTable(0, 50000);
        // The retry batch goes into a table of its own, so the label for its non-success status
        // can be checked apart from the simple flow.
        fallback.Apply(iterativeObservations, now.AddMilliseconds(250), .25, Stable,
            now.AddMilliseconds(400));
        var failed = fallback.Snapshot(now.AddMilliseconds(400), true).Single();
        Require(failed.NonSuccessCount == 1 &&
            failed.LastNonSuccessStatus == unchecked((int)0xc01c0004) &&
            failed.State == "Non-success status",
            "fallback status is labelled non-success rather than an application write failure");
        // The first batch has its source time at +250 ms but is observed at +400 ms. The snapshot
        // must keep the operation's own time (+1 ms) apart from the observation time (+400 ms).
        flows.Apply(first, now.AddMilliseconds(250), .25, Stable, now.AddMilliseconds(400));
        var flow = flows.Snapshot(now.AddMilliseconds(400), true).Single();
        Require(flow.WriteBytes == 3072 && flow.WriteCount == 2 && flow.CompletedCount == 1 &&
            flow.FailedCount == 1, "viewer preserves aggregates and outcomes");
        Require(!flow.RatesValid && flow.LastWriteUtc == now.AddMilliseconds(1) &&
            flow.ObservedUtc == now.AddMilliseconds(400), "warming rates and distinct source/observation time");
        Require(flow.LastWriteObservedUtc == now.AddMilliseconds(400),
            "operation first observation is preserved separately from its source timestamp");
        // Three empty ticks at 500, 750 and 1000 ms complete a one-second window. The 3072
        // requested bytes are then spread over one second, about 3072 bytes per second. A single
        // 250 ms tick would instead suggest 3072 / 0.25 = 12,288 per second.
        for (var tick = 2; tick <= 4; tick++)
            flows.Apply(Array.Empty<FileIoObservation>(), now.AddMilliseconds(tick * 250), .25, Stable,
                now.AddMilliseconds(tick * 250));
        flow = flows.Snapshot(now.AddSeconds(1), true).Single();
        Require(flow.RatesValid && Math.Abs(flow.WriteBytesPerSecond - 3072) < 0.1,
            "rolling one-second requested byte rate, not 250ms spike");
        Require(flows.Activities().Single().Kind == ActivityKind.FileWrite, "typed file write activity");
        // This heartbeat copy of the batch carries no operations and no last-operation time.
        // Applying it must leave LastWriteObservedUtc at +400 ms.
        var heartbeat = first[0] with
        {
            Count = 0,
            RequestedBytes = 0,
            Completed = 0,
            Failed = 0,
            PendingDelta = 0,
            LastOperationUtc = null,
            SourceUtc = now.AddSeconds(1)
        };
        flows.Apply([heartbeat], now.AddSeconds(1), .25, Stable, now.AddSeconds(1));
        Require(flows.Snapshot(now.AddSeconds(1), true).Single().LastWriteObservedUtc == now.AddMilliseconds(400),
            "completion-only and heartbeat updates cannot refresh observed write pulses");
        // The same batch is applied twice, first resolved to the estimated key and then to the
        // stable one. The flow's key must not change, and its write bytes must add up to 3072 +
        // 3072 = 6144.
        var estimate = new FileIoTable(0, 50000);
        estimate.Apply(first, now.AddMilliseconds(250), .25, Estimated,
            now.AddMilliseconds(250));
        var estimateKey = estimate.Snapshot(now.AddMilliseconds(250), true).Single().Key;
        estimate.Apply(first, now.AddMilliseconds(500), .25, Stable,
            now.AddMilliseconds(500));
        var enriched = estimate.Snapshot(now.AddMilliseconds(500), true);
        Require(enriched is [{ Key: var enrichedKey, ProcessKey: "stable-process-key" }] &&
            enrichedKey == estimateKey && enriched[0].WriteBytes == 6144,
            "process identity enrichment preserves one flow and its totals");
        // The process table first sees PID 42 at +10 s, with no start time in the observation. The
        // entity resolved at +15 s therefore carries a start the table has to estimate, which the
        // following checks rely on.
        var attachingProcesses = new ProcessTable(0);
        attachingProcesses.Upsert(new ProcessObservation(42, 1, "new-instance", null, null, 0, 0, false, true,
                true, null, true), now.AddSeconds(10),
            now.AddSeconds(10), true);
        var attachingProcess = attachingProcesses.Resolve(42, now.AddSeconds(15));
        // This observation began at now under a process started at -10 s, and was completed only
        // at +15 s. It must resolve to a separate identity with the older start instead of the
        // entity first seen at +10 s.
        var delayed = first[0] with
        {
            FirstSourceUtc = now,
            SourceUtc = now.AddSeconds(15),
            ProcessStartedUtc = now.AddSeconds(-10)
        };
        var oldInstance = FileIoSource.ResolveIdentity(delayed, attachingProcess);
        Require(oldInstance is not null && oldInstance.Key != attachingProcess.Key &&
            oldInstance.StartedUtc == now.AddSeconds(-10),
            "delayed old-PID I/O cannot attach to a newer estimated process, even when completion time is later");
        // Without the helper's start time, the same observation resolves to null and the process
        // stays unknown.
        Require(FileIoSource.ResolveIdentity(delayed with { ProcessStartedUtc = null }, attachingProcess) is null,
            "delayed old-PID I/O without helper identity remains unknown rather than attaching to the reused PID");
        // Moving the event to +12 s places it after the entity was first seen at +10 s, so it
        // keeps that entity's key. A helper start of +11 s, later than that first sighting,
        // contradicts the entity and must not attach to it.
        var inSameEstimatedLifetime = delayed with
        {
            FirstSourceUtc = now.AddSeconds(12),
            SourceUtc = now.AddSeconds(12)
        };
        Require(FileIoSource.ResolveIdentity(inSameEstimatedLifetime, attachingProcess)?.Key == attachingProcess.Key,
            "event time within an estimated lifetime preserves its stable key when exact helper birth predates first sighting");
        Require(FileIoSource.ResolveIdentity(
                inSameEstimatedLifetime with { ProcessStartedUtc = now.AddSeconds(11) },
                attachingProcess)?.Key != attachingProcess.Key,
            "helper birth after estimated first sighting contradicts that instance and cannot attach");
        // Once the entity's start is known exactly as -10 s, the same observation must still
        // resolve to the original key.
        var corroboratedProcess = attachingProcess with
        {
            StartedUtc = now.AddSeconds(-10),
            StartTimeEstimated = false
        };
        Require(FileIoSource.ResolveIdentity(inSameEstimatedLifetime, corroboratedProcess)?.Key ==
            attachingProcess.Key, "corroborated process identity remains stable after exact creation-time upgrade");
        // flushBatch is an open operation with one pending outcome at +1 s. Applied to the flows
        // table, it must record Open as the last other operation and leave the last write time at
        // +1 ms.
        var flushBatch = first[0] with
        {
            Operation = FileIoOperation.Open,
            Count = 1,
            RequestedBytes = 0,
            Completed = 0,
            Failed = 0,
            PendingDelta = 1,
            SourceUtc = now.AddSeconds(1),
            LastOperationUtc = now.AddSeconds(1)
        };
        flows.Apply([flushBatch], now.AddSeconds(1.25), .25, Stable,
            now.AddSeconds(1.25));
        var withFlush = flows.Snapshot(now.AddSeconds(1.25), true).Single();
        Require(withFlush.LastOtherOperation == FileIoOperation.Open &&
            withFlush.LastWriteUtc == now.AddMilliseconds(1),
            "open activity cannot masquerade as a new read or write");
        // Open, flush, close and rename arrive in one batch at +1.00 to +1.03 s. The flush time is
        // kept on its own, and Close at +1.02 s becomes the last other operation; the later rename
        // must not replace it. Both observed times equal the batch's observation time, +1.3 s.
        var flushPulse = new FileIoTable(0, 50000);
        flushPulse.Apply([flushBatch,
            flushBatch with { Operation = FileIoOperation.Flush, LastOperationUtc = now.AddSeconds(1.01) },
            flushBatch with { Operation = FileIoOperation.Close, LastOperationUtc = now.AddSeconds(1.02) },
            flushBatch with { Operation = FileIoOperation.Rename, LastOperationUtc = now.AddSeconds(1.03) }],
            now.AddSeconds(1.25), .25, Stable, now.AddSeconds(1.3));
        var pulseAndOther = flushPulse.Snapshot(now.AddSeconds(1.3), true).Single();
        Require(pulseAndOther.LastFlushUtc == now.AddSeconds(1.01) &&
            pulseAndOther.LastOtherUtc == now.AddSeconds(1.02) &&
            pulseAndOther.LastOtherOperation == FileIoOperation.Close &&
            pulseAndOther.LastFlushObservedUtc == pulseAndOther.LastOtherObservedUtc,
            "same-batch flush and open/close preserve independent pulse clocks; rename cannot replace their edge pulse");
        // The gap turns flushBatch's one pending open into an unknown outcome and marks the rates
        // invalid.
        flows.Gap(now.AddSeconds(1.5), "injected gap");
        var gap = flows.Snapshot(now.AddSeconds(1.5), true).Single();
        Require(!gap.RatesValid && gap.UnknownOutcomeCount == 1 && gap.PendingCount == 0,
            "gap invalidates rates and unfinished outcomes");
        // At +40 s the flow has been idle far longer than the 30-second expiry the check names, so
        // the snapshot is empty.
        Require(flows.Snapshot(now.AddSeconds(40), true).Length == 0,
            "idle flow metadata expires after 30 seconds");
        // A table capped at one flow receives two paths: one is kept and the other is counted in
        // Dropped.
        var bounded2 = new FileIoTable(0, 1);
        bounded2.Apply([flushBatch, flushBatch with { Path = @"C:\fixture\second" }],
            now.AddSeconds(1.25), .25, Stable,
            now.AddSeconds(1.25));
        Require(bounded2.Snapshot(now.AddSeconds(1.25), true).Length == 1 && bounded2.Dropped == 1,
            "viewer flow cap reports omitted observations");
        // The flows table has recorded several activities by now. The first drain must return at
        // least three, and a second drain none, so nothing is handed out twice.
        var activities = flows.DrainActivities();
        Require(activities.Length >= 3 && flows.DrainActivities().Length == 0,
            "activity draining is incremental");
        // Accepted: a rooted local path. Refused: a UNC share, a path with a second colon that
        // names a stream, and a relative path.
        Require(TracingCoordinator.ValidLocalDirectory(@"C:\fixture") &&
            !TracingCoordinator.ValidLocalDirectory(@"\\server\share") &&
            !TracingCoordinator.ValidLocalDirectory(@"C:\path:stream") &&
            !TracingCoordinator.ValidLocalDirectory("relative"),
            "fixed capability rejects UNC, alternate streams and relative paths");
        // A version 4 command with two roots and the runtime exclusion. combined adds one program,
        // and programsOnly keeps that program with an empty root list; all three must be accepted.
        var command = new TracingCommand(4, 1, false, false,
            0, 0, true, 1, [@"C:\fixture", @"D:\second map"], @"C:\fixture\runtime");
        var combined = command with { FileIoPrograms = [@"C:\Tools\writer.exe"] };
        var programsOnly = combined with { FileIoRoots = [] };
        Require(command.Acceptable(0) && programsOnly.Acceptable(0) && combined.Acceptable(0),
            "version 4 accepts folders only, programs only, and both");
        // A JSON round trip must give an equal record with the same hash. Equality must also treat
        // program paths case-insensitively while still telling different programs apart.
        var roundTrip = JsonSerializer.Deserialize<TracingCommand>(JsonSerializer.Serialize(combined));
        Require(roundTrip == combined && roundTrip?.GetHashCode() == combined.GetHashCode() &&
            combined == (combined with { FileIoPrograms = [@"C:\Tools\writer.exe".ToUpperInvariant()] }) &&
            combined != (combined with { FileIoPrograms = [@"D:\Tools\reader.exe"] }),
            "programs survive command JSON and participate in case-insensitive equality and hashing");
        // ManyRoots(8) gives eight roots on drives C to J and ManyRoots(4) gives four programs,
        // each 3 + 1021 = 1024 characters long. The runtime exclusion has the same length, so
        // there are thirteen maximum-length paths in all.
        var maximumCommand = combined with
        {
            FileIoRoots = ManyRoots(8),
            FileIoPrograms = ManyRoots(4),
            RuntimeExclusion = @"Z:\" + new string('界', 1021)
        };
        var maximumLine = JsonSerializer.Serialize(maximumCommand);
        string? maximumRead = null;
        // The serialized command plus a newline is read back through ReadBoundedLineAsync with an
        // 80 × 1024 = 81,920 limit. An IOException leaves maximumRead null and fails the check, so
        // the whole line must fit within that bound.
        using (var maximumInput = new StreamReader(new MemoryStream(
            System.Text.Encoding.UTF8.GetBytes(maximumLine + "\n"))))
        {
            try
            {
                maximumRead = await TracingCoordinator.ReadBoundedLineAsync(maximumInput, 80 * 1024);
            }
            catch (IOException) { }
            Require(maximumRead == maximumLine && maximumCommand.Acceptable(0),
                "all thirteen maximum-length Unicode paths fit the helper's bounded frame");
        }
        // withoutFileIo passes no roots, programs or runtime exclusion. It is used below for the
        // negative-generation refusal and for the accepted JSON round trip.
        var withoutFileIo = new TracingCommand(4, 2,
            true, true, 1, 1, false, 0);
        Require(!(combined with { Version = 3 }).Acceptable(0),
            "the helper refuses version 3");
        // Refusals: the otherwise valid command under Acceptable(1), null or empty roots, one UNC
        // root among valid ones, nine roots where eight were accepted above, a relative runtime
        // exclusion, and a negative ProcessGeneration.
        Require(!command.Acceptable(1) &&
            !(command with { FileIoRoots = null }).Acceptable(0) &&
            !(command with { FileIoRoots = [] }).Acceptable(0) &&
            !(command with { FileIoRoots = [@"C:\fixture", @"\\server\share"]}).Acceptable(0) &&
            !(command with { FileIoRoots = Enumerable.Repeat(@"C:\fixture", 9).ToArray() }).Acceptable(0) &&
            !(command with { RuntimeExclusion = "relative" }).Acceptable(0) &&
            !(withoutFileIo with { ProcessGeneration = -1 }).Acceptable(0),
            "the helper refuses old requests, an empty scope, invalid folders or runtime, and bad generations");
        // Program lists refused: a bare file name, a UNC path, an alternate stream, an embedded
        // NUL, and a path of 3 + 1022 = 1025 characters, one more than the 1024 accepted above.
        // Five programs are refused too, where four were accepted.
        Require(new[]
            {
                new[] { "writer.exe" },
                new[] { @"\\server\share\writer.exe" },
                new[] { @"C:\writer.exe:stream" },
                new[] { "C:\\writer.exe\0" },
                new[] { @"C:\" + new string('x', 1022) },
                Enumerable.Repeat(@"C:\Tools\writer.exe", 5).ToArray()
            }.All(paths => !(combined with { FileIoPrograms = paths }).Acceptable(0)),
            "the helper refuses relative, UNC, alternate-stream, NUL, overlong, and five program paths");
        // The command without file I/O must still be acceptable with the argument 1 after
        // serializing and deserializing.
        Require(JsonSerializer.Deserialize<TracingCommand>(JsonSerializer.Serialize(withoutFileIo))!
                .Acceptable(1),
            "a command without file I/O survives the pipe's JSON and is accepted");
        // RootSet must drop C:\fixture\inner because it lies inside C:\fixture, merge the
        // upper-case duplicate, and put C:\fixture before D:\second map.
        Require(FileIoSource.RootSet([@"D:\second map", @"C:\fixture\inner",
            @"C:\fixture", @"C:\fixture".ToUpperInvariant()])
                .SequenceEqual([@"C:\fixture", @"D:\second map"]),
            "traced folders are distinct, in a stable order, without one inside another");
        // GapWire builds a "gap" message for the "fileio" source carrying the given detail. Flow
        // builds a flow for PID 42 with fixed counts at now; it is used to test how a snapshot is
        // split per root.
        ProcessWire GapWire(string detail) => new("gap", null, null, null, 0, null, default, detail, 0,
            "fileio", 0, null, 0, 2, 0, null, 0, 0);
        FileIoFlow Flow(string file) => new("flow:" + file, null, 42, "writer", file, 0, 8, 0, 0, false, 0, 1,
            0, 0, 0, 0, 0, 1, 0, 0, now, now, now, "Observed", 0, null, null, null, null, false, null, null,
            null, null, null, null, null);
        // From here on, the checks use a real coordinator, process source and file I/O source. The
        // nested finally blocks dispose them in reverse order even when a check throws.
        var tracing = new TracingCoordinator();
        try
        {
            using var processes = new ProcessSource(runtimeDirectory, tracing);
            var io = new FileIoSource(tracing, processes, runtimeDirectory);
            try
            {
                // The source starts disabled, and setting roots alone records them without
                // enabling collection.
                Require(!io.Snapshot().Enabled, "file I/O is disabled by default");
                await io.SetRootsAsync([@"C:\fixture"]);
                Require(!io.Snapshot().Enabled && io.Snapshot().Roots.SequenceEqual([@"C:\fixture"]),
                    "following the maps' folders cannot implicitly enable privileged collection");
                // Starting without elevation enables the source, but it reports a mode mentioning
                // that attribution is unavailable.
                await io.StartAsync([@"C:\fixture"], false);
                Require(io.Snapshot().Enabled && io.Snapshot().Mode.Contains("unavailable"),
                    "unelevated mode makes missing attribution explicit");
                // A gap is injected under the first root and then the roots change. The flows are
                // cleared, but the coverage notice raised under the first root must keep that
                // root.
                io.OnObservation(GapWire("old root gap"));
                await io.SetRootsAsync([@"C:\other"]);
                Require(io.Snapshot().Roots.SequenceEqual([@"C:\other"]) &&
                    io.Snapshot().Flows.Length == 0, "a new set of folders discards the previous folders' state");
                io.OnObservation(GapWire("new root gap"));
                await io.StopAsync();
                Require(!io.Snapshot().Enabled && tracing.HelperProcessId is null,
                    "stop without elevation never starts a helper");
                // The drain returns the first root's notice, then the second root's, with
                // increasing activity IDs. This must hold even though the roots were replaced and
                // the source stopped in between.
                var coverage = io.DrainCoverage();
                Require(coverage.Length == 2 &&
                    coverage[0].Root == @"C:\fixture" && coverage[1].Root == @"C:\other" &&
                    coverage[0].Activity.Id < coverage[1].Activity.Id,
                    "coverage survives root reset and stop with atomic original root tags and monotonic IDs");
                // With two roots traced, a single gap yields one coverage entry per root, and all
                // of them share the same activity.
                await io.StartAsync([@"C:\fixture", @"C:\other"], false);
                io.OnObservation(GapWire("both maps gap"));
                coverage = io.DrainCoverage();
                Require(coverage.Select(n => n.Root).SequenceEqual([@"C:\fixture", @"C:\other"]) &&
                    coverage[0].Activity == coverage[1].Activity,
                    "a gap is recorded in every traced folder's history");
                // The hand-built snapshot holds one flow under each root. Within must return only
                // the flows under the root asked for, and a disabled view for an untraced folder.
                // Covers must accept a deeper path but reject a sibling whose name only extends
                // the root's.
                var snapshot = new FileIoSnapshot(1, "", true, "Live", null, 0,
                    [Flow(@"C:\fixture\日本語 Δ.bin"), Flow(@"D:\second map\b.bin")],
                    [], now, 0, 0) { Roots = [@"C:\fixture", @"D:\second map"] };
                Require(snapshot.Within(@"C:\fixture").Flows.Select(f => f.Path)
                        .SequenceEqual([@"C:\fixture\日本語 Δ.bin"]) &&
                    snapshot.Within(@"C:\fixture").RootPath == @"C:\fixture" &&
                    snapshot.Within(@"D:\second map").Flows.Length == 1 &&
                    !snapshot.Within(@"E:\elsewhere").Enabled &&
                    snapshot.Covers(@"C:\fixture\deeper") &&
                    !snapshot.Covers(@"C:\fixture-other"),
                    "each map sees what falls in its own folder; a folder no map traces is not enabled");
                // 10,002 gaps overflow the coverage queue. The drain returns 10,000 entries, the
                // last with an empty root, an overflow detail and the highest ID, and a second
                // drain returns nothing. Disposal comes before the drain, which shows that the
                // queue stays readable afterwards.
                await io.StartAsync([@"C:\fixture"], false);
                for (var i = 0; i < 10002; i++)
                    io.OnObservation(GapWire("bounded coverage test"));
                io.Dispose();
                coverage = io.DrainCoverage();
                Require(coverage.Length == 10000 && coverage[^1].Root == "" &&
                    coverage[^1].Activity.Detail.Contains("overflow") &&
                    coverage[^1].Activity.Id > coverage[^2].Activity.Id &&
                    io.DrainCoverage().Length == 0,
                    "coverage queue is bounded, reports losses, remains drainable after disposal, and never replays drained notices");
                // The remaining checks run in their own methods. They share this Require delegate
                // and therefore the same check count.
                CheckProgramCorrelation(Require, "C:\\fixture",
                    "C:\\fixture\\runtime", now, "C:\\Tools\\writer.exe");
                CheckProgramGapRecovery(Require, "C:\\fixture", "C:\\fixture\\runtime", now,
                    "C:\\Tools\\writer.exe");
                CheckProgramCapacityDrops(Require, "C:\\fixture", "C:\\fixture\\runtime", now,
                    "C:\\Tools\\writer.exe");
                CheckThreadRebuild(Require, "C:\\fixture", "C:\\fixture\\runtime", now,
                    "C:\\Tools\\writer.exe");
                CheckThreadSnapshots(Require);
                // MatchesProcessBirth receives a birth time and the event time. An equal birth or
                // one half a second later matches, two seconds later does not, and an unknown
                // birth does not match.
                Require(FileIoTraceSession.MatchesProcessBirth(now, now),
                    "an equal process birth time matches the ETW event");
                Require(FileIoTraceSession.MatchesProcessBirth(now.AddMilliseconds(500), now),
                    "a process birth half a second later matches the ETW event");
                Require(!FileIoTraceSession.MatchesProcessBirth(now.AddSeconds(2), now),
                    "a process birth two seconds later cannot match the older ETW event");
                Require(!FileIoTraceSession.MatchesProcessBirth(null, now),
                    "an unknown process birth cannot verify the ETW event");
                await CheckProgramSourceAsync(Require, runtimeDirectory, "C:\\fixture",
                    "C:\\Tools\\writer.exe", "D:\\Tools\\reader.exe");
                await CheckProgramSessionAsync(Require, runtimeDirectory,
                    "C:\\Tools\\writer.exe", "D:\\Tools\\reader.exe");
                // The result file is written only after every check has passed, since any failure
                // throws before this point.
                Directory.CreateDirectory(runtimeDirectory);
                var checkFile = Path.Combine(runtimeDirectory, "fileio-tests.json");
                var result = JsonSerializer.Serialize(new
                {
                    checks,
                    status = "passed",
                    limitation = "Deterministic metadata checks; elevated capture is separate."
                }, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(checkFile, result);
                Console.WriteLine($"File I/O: {checks} checks passed.");
                return;
            }
            finally
            {
                io.Dispose();
            }
        }
        finally
        {
            tracing.Dispose();
        }
    }

    /// <summary>
    /// Live file I/O through the administrator trace (Windows only; it asks for elevation): the
    /// fixture, run as a child process, writes, reads, renames and deletes in the traced
    /// "selected" folder and writes in "second" and beside them. Its I/O in the two traced folders
    /// must reach its own flows, the file beside them must stay out, and what the shared helper
    /// cost over the run is written to fileio-live.json.
    /// </summary>
    public static async Task RunLiveAsync(string runtimeDirectory)
    {
        // Same counting as in RunAsync: the count reaches the result file only if no check throws.
        var checks = 0;
        void Require(bool ok, string text)
        {
            if (!ok) throw new InvalidOperationException("File I/O live: " + text);
            checks++;
        }
        // Until evaluates the condition every 50 ms and returns false once the given number of
        // milliseconds has passed without it becoming true.
        static async Task<bool> Until(Func<bool> condition, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds >= milliseconds) return false;
                await Task.Delay(50);
            }
            return true;
        }
        Directory.CreateDirectory(runtimeDirectory);
        // The runtime folder is never traced, so the fixture lives beside it (the temporary folder
        // can be named in its short form, which the trace never reports).
        var fixture = Path.Combine(Paths.Parent(Paths.Normalize(runtimeDirectory)), "fileio-live-" + Guid.NewGuid().ToString("N"));
        // Both traced folders exist before the child starts; the fixture writes into the second
        // folder only when it finds it.
        var selected = Path.Combine(fixture, "selected");
        var second = Path.Combine(fixture, "second");
        Directory.CreateDirectory(selected);
        Directory.CreateDirectory(second);
        var tracing = new TracingCoordinator();
        try
        {
            using var processes = new ProcessSource(runtimeDirectory, tracing);
            using var io = new FileIoSource(tracing, processes, runtimeDirectory);
            // Process tracing starts first, then file I/O tracing of the two fixture folders; true
            // selects the elevated mode, which the unelevated calls in RunAsync pass as false.
            await processes.StartAsync();
            await io.StartAsync([selected, second], true);
            // The wait covers the elevation prompt and the helper's start.
            Require(await Until(() => tracing.FileIoLive, 60000),
                "elevated file I/O tracing did not start: " + tracing.FileIoError);
            // The helper is sampled here and again after the checks, so the reported interval
            // covers the fixture's run.
            var helper = tracing.HelperProcessId ??
                throw new InvalidOperationException("File I/O live: tracing is live without a helper process.");
            var first = MeasureHelper(helper);

            // The child runs this same executable, with no window and the application base as its
            // working directory.
            var info = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            // Run through the dotnet host, the assembly comes before the switch.
            if (Path.GetFileNameWithoutExtension(info.FileName).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                info.ArgumentList.Add(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // ArgumentList passes the switch and the fixture folder as separate arguments, so the
            // folder needs no manual quoting.
            info.ArgumentList.Add("--fileio-fixture");
            info.ArgumentList.Add(fixture);
            // Waiting for the child to exit means every fixture operation has been issued before
            // the checks begin. The checks still poll up to five seconds each for the trace to
            // deliver the events.
            using var child = Process.Start(info) ?? throw new IOException("The file I/O fixture did not start.");
            await child.WaitForExitAsync();
            Require(child.ExitCode == 0, "the fixture ran to its end");

            // Own keeps only the flows whose PID is the child's, so I/O by other processes on the
            // same paths does not count.
            FileIoFlow[] Own() => io.Snapshot().Flows.Where(f => f.Pid == child.Id).ToArray();
            var written = Path.Combine(selected, "io-Δ-日本語.bin");
            // At least four writes and one read on the Unicode file name must appear in a single
            // flow.
            Require(await Until(() => Own().Any(f => f.Path == written && f.WriteCount >= 4 && f.ReadCount >= 1), 5000),
                "the fixture's writes and reads under a Unicode name reach its flow");
            Require(await Until(() => Own().Any(f => f.RenameCount > 0) && Own().Any(f => f.DeleteCount > 0), 5000),
                "the fixture's rename and delete are observed");
            // Paths.Under tests whether a flow's path lies inside the second folder.
            Require(Own().Any(f => Paths.Under(f.Path, second)), "the second traced folder sees its own file");
            Require(!Own().Any(f => f.Path == Path.Combine(fixture, "outside-root.bin")),
                "the file beside the traced folders stays out");
            var last = MeasureHelper(helper);
            await io.StopAsync();
            await processes.StopAsync();
            // The JSON records the check count and the helper's CPU time and working set between
            // the two samples.
            File.WriteAllText(Path.Combine(runtimeDirectory, "fileio-live.json"), JsonSerializer.Serialize(new
            {
                checks,
                status = "passed",
                helper = MeasurementInterval(first, last)
            }, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"File I/O live: {checks} checks passed.");
        }
        finally
        {
            // The finally disposes the coordinator and deletes the fixture folder. An IOException
            // from the delete is swallowed, since an exception thrown in a finally block would
            // replace one already in flight.
            tracing.Dispose();
            try { Directory.Delete(fixture, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// One sample of the helper process. Timestamp is a Stopwatch tick count for measuring the
    /// interval, and ObservedUtc is the wall-clock time for the report. CPU and working set are
    /// null, with Error set, when the process could not be read.
    /// </summary>
    private sealed record HelperMeasurement(int Pid, long Timestamp, DateTime ObservedUtc,
        double? CpuMilliseconds, long? WorkingSetBytes, string? Error);

    private static HelperMeasurement MeasureHelper(int pid)
    {
        // Both times are taken before the process lookup, so a failed lookup still yields a timed
        // sample.
        var observed = DateTime.UtcNow;
        var timestamp = Stopwatch.GetTimestamp();
        try
        {
            using var process = Process.GetProcessById(pid);
            // Refresh drops cached process information so the CPU time and working set are
            // current.
            process.Refresh();
            return new HelperMeasurement(pid, timestamp, observed,
                process.TotalProcessorTime.TotalMilliseconds, process.WorkingSet64, null);
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException or ArgumentException)
        {
            // Only these three exception types become error samples, for example when the PID no
            // longer runs or cannot be opened. Any other exception propagates.
            return new HelperMeasurement(pid, timestamp, observed, null, null, exception.Message);
        }
    }

    private static object MeasurementInterval(HelperMeasurement first, HelperMeasurement last)
    {
        // Elapsed seconds come from the Stopwatch ticks, not from the wall-clock times, so clock
        // adjustments cannot change the interval.
        var seconds = Stopwatch.GetElapsedTime(first.Timestamp, last.Timestamp).TotalSeconds;
        // CPU time is the difference only when both samples have it and it did not decrease;
        // otherwise it is null. The null then carries through the percentage divisions below.
        double? cpuMilliseconds =
            first.CpuMilliseconds is { } before && last.CpuMilliseconds is { } after &&
            after >= before ? after - before : null;
        // Milliseconds divided by seconds × 10 gives the percentage of one core. For example, 500
        // ms of CPU over 5 s gives 500 / 50 = 10 %, and dividing also by 8 processors gives 1.25 %
        // of all cores.
        return new
        {
            cpuMeasured = cpuMilliseconds.HasValue,
            first.Pid,
            seconds,
            cpuMilliseconds,
            cpuPercentOfOneCore = cpuMilliseconds / (seconds * 10),
            cpuPercentOfAllCores = cpuMilliseconds / (seconds * 10 * Environment.ProcessorCount),
            firstWorkingSetBytes = first.WorkingSetBytes,
            lastWorkingSetBytes = last.WorkingSetBytes,
            firstObservedUtc = first.ObservedUtc,
            lastObservedUtc = last.ObservedUtc,
            error = first.Error ?? last.Error,
            scope = "Whole shared helper (process + file tracing), including system-wide ETW input; no claim of isolated incremental cost."
        };
    }

    /// <summary>
    /// Checks follow status for one traced program: matching by normalized executable path,
    /// inheritance by children and grandchildren, what happens when a parent ends, PID reuse,
    /// seeding at startup, and the name limits under program tracing.
    /// </summary>
    private static void CheckProgramCorrelation(Action<bool, string> check, string root,
        string runtime, DateTime at, string program)
    {
        // The trailing array lists the followed programs. Roots, runtime and the excluded PIDs 100
        // and 101 are the same as in the other checks.
        var trace = new FileIoCorrelation([root], runtime, 100, 101, 100000, [program]);
        var born = at.AddSeconds(-4);
        // Start records a process with the given parent and executable. Read issues one read with
        // thread 0 under the given PID and key, then drains at once, so each call returns only its
        // own observation.
        void Start(int pid, int parent, string? executable, DateTime start) =>
            trace.Process(pid, start, "writer.exe", start, parent, executable);
        FileIoObservation[]? Read(int pid, ulong key, DateTime when)
        {
            trace.Begin(FileIoOperation.Read, pid, 0, 0, key, 0, 4, when);
            return trace.Drain(when, 0);
        }
        // Enumerated builds a process found by enumeration, started the given number of seconds
        // relative to at.
        ProcessObservation Enumerated(int pid, int parent, double seconds, string? executable = null) =>
            new(pid, parent, "process", executable, at.AddSeconds(seconds), 0, 0, false, true, true, null, true);
        bool ReadIsFollowed(int pid) => Read(pid, 1, at) is [{ Followed: true }];
        bool ReadIsUnfollowed(int pid) => Read(pid, 1, at) is [];
        // PID 42's executable differs in case and goes through bin\.., yet it must be followed as
        // the traced program after normalization. PID 43 has the same file name in another folder.
        // PIDs 100 and 101 run the program but are excluded.
        Start(42, 0, @"c:\TOOLS\bin\..\WRITER.EXE", born);
        Start(43, 0, @"D:\other\writer.exe", born);
        Start(100, 0, program, born);
        Start(101, 0, program, born);
        // Key 1 is outside every root, key 2 lies under the runtime folder, and key 3 under the
        // root.
        trace.Name(1, @"D:\data\elsewhere.bin", at, false);
        trace.Name(2, runtime + @"\cache.db", at, false);
        trace.Name(3, root + @"\mapped.bin", at, false);
        check(Read(42, 1, at) is [{ Path: @"D:\data\elsewhere.bin", Followed: true }] &&
            Read(42, 3, at) is [{ Followed: true }],
            "a followed program marks file activity both outside and inside mapped folders");
        check(Read(43, 1, at) is [] && Read(43, 3, at) is [{ Followed: false }],
            "another executable with the same file name stays limited to mapped folders");
        check(Read(42, 2, at) is [] && Read(100, 1, at) is [] && Read(101, 1, at) is [],
            "a program trace excludes runtime paths and the viewer and helper");
        // 44 is a child of 42 with no executable, and 45 is a child of 44 running another
        // executable. Both must be followed through the family.
        Start(44, 42, null, born.AddSeconds(1));
        Start(45, 44, @"D:\other\child.exe", born.AddSeconds(2));
        check(Read(44, 1, at) is [{ Followed: true }] && Read(45, 1, at) is [{ Followed: true }],
            "children and grandchildren inherit a live trace even with an unknown executable path");
        // Once 42 ends, its own reads return nothing and a new child naming it as parent is not
        // followed. 45, already followed, stays followed.
        trace.ProcessEnd(42, at.AddSeconds(1));
        Start(46, 42, null, at.AddSeconds(2));
        check(Read(42, 1, at.AddSeconds(2)) is [] && Read(46, 1, at.AddSeconds(2)) is [] &&
            Read(45, 1, at.AddSeconds(2)) is [{ Followed: true }],
            "ended parents are forgotten and their already-followed descendants stay followed");
        // A new lifetime of PID 42 running the program starts at +4 s. Child 47 names it as parent
        // but started at +3.5 s, before that lifetime, so it must not be followed.
        Start(42, 0, program, at.AddSeconds(4));
        Start(47, 42, null, at.AddSeconds(3.5));
        check(Read(47, 1, at.AddSeconds(5)) is [],
            "a newer followed lifetime cannot adopt an older child through PID reuse");
        // Yet another lifetime of PID 42 has no executable path, so it is not followed whatever
        // the earlier lifetimes were.
        Start(42, 0, null, at.AddSeconds(6));
        check(Read(42, 1, at.AddSeconds(6)) is [], "a reused PID starts with its own follow status");
        // Process enumeration order should not determine startup inheritance.
        trace = new FileIoCorrelation([], runtime, 100, 101, 100000, [program]);
        // The families are given out of order. 50 runs the program from -5 s. 51 started 0.5 s
        // before its parent, so 51 and its child 52 are followed. 54 started 3 s before 50, so
        // neither it nor its child 53 is followed. 55 has no start time and is not followed
        // either.
        trace.SeedProcesses([
            Enumerated(52, 51, -3),
            Enumerated(54, 50, -8),
            Enumerated(51, 50, -5.5),
            Enumerated(50, 0, -5, program),
            Enumerated(53, 54, -1),
            Enumerated(55, 50, -1) with { StartedUtc = null }
        ], at, null);
        trace.Name(1, @"D:\data\elsewhere.bin", at, false);
        check(new[] { 50, 51, 52 }.All(ReadIsFollowed) && new[] { 53, 54, 55 }.All(ReadIsUnfollowed),
            "startup follows families in any enumeration order with one second of parent tolerance and known start times");
        // With capacity 2 and program tracing on, three names of one outside path keep two of
        // them, 2 × 21 characters, and drop one.
        var limited = new FileIoCorrelation([], runtime, 100, 101, 2, [program]);
        for (ulong key = 1; key <= 3; key++) limited.Name(key, @"D:\data\elsewhere.bin", at, false);
        check(limited.NameCharacters == 2 * @"D:\data\elsewhere.bin".Length && limited.Dropped == 1,
            "program tracing retains outside names through the existing entry cap");
        var stacked = new FileIoCorrelation([], runtime, 100, 101, 100000, [program]);
        // deep is 3 + 63 × 256 + 253 = 16,384 characters long. Of 1,025 copies under a
        // 100,000-entry capacity, 1,024 are kept, 16,777,216 characters, and one is dropped, so
        // the character limit stops them before the entry limit does.
        var deep = @"D:\" + string.Concat(Enumerable.Repeat(new string('x', 255) + @"\", 63)) +
            new string('x', 253);
        for (ulong key = 1; key <= 1025; key++) stacked.Name(key, deep, at, false);
        check(stacked.NameCharacters == 1024L * deep.Length && stacked.Dropped == 1,
            "program tracing still enforces the shared name character cap");
        // Draining six minutes later removes names that no operation used.
        stacked.Drain(at.AddMinutes(6), 0);
        check(stacked.NameCharacters == 0,
            "program tracing still sweeps unused names after five minutes");
    }

    /// <summary>
    /// A gap under a program-only trace rebuilds follow status by process enumeration.
    /// </summary>
    private static void CheckProgramGapRecovery(Action<bool, string> check, string root,
        string runtime, DateTime at, string program)
    {
        // mapped lies under the root and stays reportable while follow status is suspended. before
        // is a time one minute ahead of the gap, used for lifetimes known before it.
        var mapped = root + @"\after-gap.bin";
        var before = at.AddMinutes(-1);
        var trace = new FileIoCorrelation([root], runtime, 100, 101, 100000, [program]);
        FileIoObservation[]? Read(int pid, string path, DateTime when)
        {
            trace.Name(1, path, when, false);
            trace.Begin(FileIoOperation.Read, pid, 0, 0, 1, 0, 1, when);
            return trace.Drain(when, 0);
        }
        // Before the gap, 42, 43 and 44 run the program, 44 with no start time. 50 runs it too and
        // has descendant 51, and 50 ends a second before the gap.
        trace.Process(42, before, "root", before, 0, program);
        trace.Process(43, before, "former lifetime", before, 0, program);
        trace.Process(44, null, "unknown lifetime", before, 0, program);
        trace.Process(50, before, "parent", before, 0, program);
        trace.Process(51, before.AddSeconds(1), "descendant", before.AddSeconds(1), 50);
        trace.ProcessEnd(50, at.AddSeconds(-1));

        // This is the first gap, so a rebuild may start at once, with zero elapsed time.
        trace.Gap(at);
        check(trace.TryBeginProcessRebuild(TimeSpan.Zero),
            "the first program-tracing gap starts an immediate process rebuild");
        // Until the rebuild, follow status is suspended. Reads outside the roots are dropped, and
        // reads under the root appear with Followed false.
        check(Read(42, @"D:\data\after-gap.bin", at) is [] &&
            Read(42, mapped, at) is [{ Followed: false }],
            "during gap recovery, a formerly followed process is observed only inside mapped folders");
        trace.Process(55, at, "newly observed during recovery", at, 0, program);
        check(Read(55, @"D:\data\after-gap.bin", at) is [] &&
            Read(55, mapped, at) is [{ Followed: false }],
            "process starts during recovery do not publish followed operations before the rebuild");
        // The enumeration holds 42 with its pre-gap start and 43 with a new start, so 43's PID was
        // reused. 44 still has no start time, and 51's parent is gone. 60 is a new program
        // lifetime with children 61 and 62, and 63 runs the program.
        var enumerated = new[]
        {
            Seed(42, before), Seed(43, at), Seed(44, null),
            Seed(51, before.AddSeconds(1), 50), Seed(60, at, executable: program),
            Seed(61, at, 60), Seed(62, before, 60), Seed(63, before, 0, program)
        };
        // While the enumeration is pending, 62 is recorded with a newer start and no parent, and
        // 63 ends. The seeding must keep both of these later events.
        trace.Process(62, at.AddMilliseconds(1), "newer start", at.AddMilliseconds(1), 0);
        trace.ProcessEnd(63, at.AddMilliseconds(1));
        trace.SeedProcesses(enumerated, at, null);
        var rebuilt = at.AddMilliseconds(2);
        check(Read(42, @"D:\data\after-gap.bin", rebuilt) is [{ Followed: true }],
            "rebuilding the same lifetime restores followed activity outside the roots");
        check(Read(51, @"D:\data\after-gap.bin", rebuilt) is [{ Followed: true }],
            "a descendant stays followed after a gap even if its parent already exited");
        check(Read(43, @"D:\data\after-gap.bin", rebuilt) is [] &&
            Read(44, @"D:\data\after-gap.bin", rebuilt) is [],
            "a reused PID and an unknown start time do not inherit follow status from before the gap");
        check(Read(60, @"D:\data\after-gap.bin", rebuilt) is [{ Followed: true }] &&
            Read(61, @"D:\data\after-gap.bin", rebuilt) is [{ Followed: true }],
            "the rebuild follows newly enumerated program lifetimes and their children");
        check(Read(55, @"D:\data\after-gap.bin", rebuilt) is
                [{ Followed: true, ProcessName: "newly observed during recovery" }] &&
            Read(62, mapped, rebuilt) is [{ Followed: false, ProcessName: "newer start" }],
            "rebuilding preserves new process starts and cannot attach a stale parent link to a reused PID");
        check(!trace.HasProcess(63) && Read(63, @"D:\data\after-gap.bin", rebuilt) is [],
            "rebuilding does not resurrect a process that exited during enumeration");

        // Capacity 1: each gap carries followed lifetimes forward. The second gap can carry only
        // one of the two and counts the drop. Seeding an empty enumeration then clears whatever
        // was carried.
        trace = new FileIoCorrelation([root], runtime, 100, 101, 1, [program]);
        trace.Process(42, before, "first", before, 0, program);
        trace.Gap(at);
        trace.Process(43, at, "another lifetime", at, 0, program);
        trace.Gap(at);
        check(trace.CorrelationCount == 1 && trace.Dropped == 1,
            "repeated gaps bound carried lifetimes and report overflow");
        trace.SeedProcesses([], at, null);
        check(trace.CorrelationCount == 0, "rebuilding consumes carried lifetimes even when none survive");

        // After a first rebuild, a gap arrives every 250 ms, and none of them starts another
        // rebuild before five seconds have passed; the pending one then runs once. With no further
        // gap none starts at 10 s, and a gap at 11 s starts one immediately.
        trace = new FileIoCorrelation([root], runtime, 100, 101, 100000, [program]);
        trace.Gap(at);
        var firstRebuild = trace.TryBeginProcessRebuild(TimeSpan.Zero);
        trace.SeedProcesses([], at, null);
        var secondRebuild = false;
        for (var ms = 250; ms < 5000; ms += 250)
        {
            var now = at + TimeSpan.FromMilliseconds(ms);
            trace.Gap(now);
            secondRebuild |= trace.TryBeginProcessRebuild(TimeSpan.FromMilliseconds(ms));
        }
        check(firstRebuild && !secondRebuild,
            "repeated gaps coalesce during the five-second rebuild interval");
        check(trace.TryBeginProcessRebuild(TimeSpan.FromSeconds(5)),
            "the loop serves a pending rebuild at five seconds without another gap");
        trace.SeedProcesses([], at.AddSeconds(5), null);
        check(!trace.TryBeginProcessRebuild(TimeSpan.FromSeconds(10)),
            "elapsed time alone does not schedule another rebuild");

        trace.Gap(at.AddSeconds(11));
        check(trace.TryBeginProcessRebuild(TimeSpan.FromSeconds(11)),
            "a gap after the cooldown starts another rebuild immediately");

        // A map-only trace has no followed processes and keeps no carried lifetimes.
        trace = new FileIoCorrelation([root], runtime, 100, 101, 100000);
        // Without programs, the process record, the name and every other correlation go at the
        // gap, and no rebuild is requested.
        trace.Process(42, before, "folder-only", before, 0, program);
        trace.Name(1, mapped, before, false);
        trace.Gap(at);
        check(trace.CorrelationCount == 0 && trace.NameCharacters == 0 &&
            !trace.TryBeginProcessRebuild(TimeSpan.Zero),
            "folder-only gaps clear correlations with no carried lifetimes or process rebuild");
    }

    /// <summary>
    /// Repeated name and operation drops keep follow status; a dropped process or thread record
    /// suspends it and queues a rebuild.
    /// </summary>
    private static void CheckProgramCapacityDrops(Action<bool, string> check, string root,
        string runtime, DateTime at, string program)
    {
        var born = at.AddMinutes(-1);
        // KnownFollowed builds a capacity-1 correlation holding followed PID 42 and key 1 on the
        // given path, which lies outside the roots by default.
        FileIoCorrelation KnownFollowed(string path = @"D:\data\known.bin")
        {
            var trace = new FileIoCorrelation([root], runtime, 100, 101, 1, [program]);
            trace.Process(42, born, "followed", born, 0, program);
            trace.Name(1, path, at, false);
            return trace;
        }

        var trace = KnownFollowed();
        var retained = true;
        var deferredRebuild = false;
        // 25 passes at 250 ms steps. Each pass names key 2, which the full table drops, then reads
        // key 1. Every read must stay followed, and no pass may find a rebuild due, so Dropped
        // ends at 25.
        for (var pass = 0; pass < 25; pass++)
        {
            var elapsed = TimeSpan.FromMilliseconds(pass * 250);
            var now = at + elapsed;
            trace.Name(2, @"D:\data\omitted.bin", now, false);
            trace.Begin(FileIoOperation.Read, 42, 0, 0, 1, 0, 1, now);
            retained &= trace.Drain(now, 0) is [{ Path: @"D:\data\known.bin", Followed: true }];
            if (trace.TryBeginProcessRebuild(elapsed))
            {
                deferredRebuild = true;
                trace.SeedProcesses([new ProcessObservation(42, 0, "followed", program, born, 0, 0, false,
                    true, true, null, true)], now, null);
            }
        }
        check(trace.Dropped == 25 && trace.DroppedProcessOrThreadRecords == 0 &&
            retained && !deferredRebuild,
            "repeated name drops keep known off-map activity followed on every tick without a rebuild");

        // Two operations are begun before one drain. The read fills the batch and the write is
        // dropped. A write begun after the drain lands in the next batch, and no rebuild is
        // requested.
        var capacity = KnownFollowed();
        capacity.Begin(FileIoOperation.Read, 42, 0, 0, 1, 0, 1, at);
        capacity.Begin(FileIoOperation.Write, 42, 0, 0, 1, 0, 1, at);
        var retainedAtOperationCapacity = capacity.Drain(at, 0);
        capacity.Begin(FileIoOperation.Write, 42, 0, 0, 1, 0, 1, at);
        check(capacity.Dropped == 1 && capacity.DroppedProcessOrThreadRecords == 0 &&
            retainedAtOperationCapacity is [{ Operation: FileIoOperation.Read, Followed: true }] &&
            capacity.Drain(at, 0) is [{ Operation: FileIoOperation.Write, Followed: true }] &&
            !capacity.TryBeginProcessRebuild(TimeSpan.Zero),
            "a full batch drops the excess operation without suspending follow status or requesting a rebuild");

        // IRP 1 is held as pending and IRP 2 cannot be, so the batch counts both reads with one
        // pending and one unknown. IRP 1's later end still reports one completion and removes the
        // pending entry.
        var pending = KnownFollowed();
        pending.Begin(FileIoOperation.Read, 42, 0, 1, 1, 0, 1, at);
        pending.Begin(FileIoOperation.Read, 42, 0, 2, 1, 0, 1, at);
        var pendingBatch = pending.Drain(at, 0);
        pending.End(1, 0, at.AddMilliseconds(1));
        check(pending.Dropped == 1 && pending.DroppedProcessOrThreadRecords == 0 &&
            pendingBatch is [{ Followed: true, Count: 2, PendingDelta: 1, Unknown: 1 }] &&
            pending.Drain(at, 0) is [{ Followed: true, Completed: 1, PendingDelta: -1 }] &&
            !pending.TryBeginProcessRebuild(TimeSpan.Zero),
            "a full pending table preserves follow status and existing completions without requesting a rebuild");

        // This time the file lies under the root, and recording PID 43 overflows. The read under
        // the root is still reported but no longer followed, and a rebuild is queued.
        var processOverflow = KnownFollowed(root + @"\known.bin");
        processOverflow.Process(43, at, "overflow", at, 0);
        processOverflow.Drain(at, 0);
        processOverflow.Begin(FileIoOperation.Read, 42, 0, 0, 1, 0, 1, at);
        check(processOverflow.Dropped == 1 && processOverflow.DroppedProcessOrThreadRecords == 1 &&
            processOverflow.Drain(at, 0) is [{ Followed: false }] && processOverflow.TryBeginProcessRebuild(TimeSpan.Zero),
            "a dropped process record queues recovery and keeps mapped filenames usable");

        // Recording thread 8 overflows. A read through thread 7 with PID -1 on the outside file is
        // then not reported, and a rebuild is queued.
        var threadOverflow = KnownFollowed();
        threadOverflow.Thread(7, 42, at);
        threadOverflow.Thread(8, 42, at);
        threadOverflow.Drain(at, 0);
        threadOverflow.Begin(FileIoOperation.Read, -1, 7, 0, 1, 0, 1, at);
        check(threadOverflow.Dropped == 1 && threadOverflow.DroppedProcessOrThreadRecords == 1 &&
            threadOverflow.Drain(at, 0).Length == 0 && threadOverflow.TryBeginProcessRebuild(TimeSpan.Zero),
            "a dropped thread record suspends off-map follow status and queues recovery");
    }

    /// <summary>
    /// A recovery rebuild seeds threads too: an existing thread keeps being attributed to its
    /// followed owner after a loss made its identity unknown, while a thread whose owner's
    /// lifetime cannot be established stays unattributed.
    /// </summary>
    private static void CheckThreadRebuild(Action<bool, string> check, string root,
        string runtime, DateTime at, string program)
    {
        // owner is the followed program 42 as enumeration reports it, and reused is an unrelated
        // PID 43. Known records 42 and its thread 7, born one second after the process.
        var born = at.AddMinutes(-1);
        var threadBorn = born.AddSeconds(1);
        var after = at.AddSeconds(1);
        var owner = Proc(42, born, program);
        var reused = Proc(43, born);
        FileIoCorrelation Known(int capacity = 100000)
        {
            var trace = new FileIoCorrelation([root], runtime, 100, 101, capacity, [program]);
            trace.Process(42, born, "followed", born, 0, program);
            trace.Thread(7, 42, threadBorn);
            return trace;
        }
        // ReadThread reads with PID -1 through the given thread at +1 s and drains at once, so
        // attribution can come only from the thread record.
        FileIoObservation[]? ReadThread(FileIoCorrelation trace, int tid,
            string path = @"D:\data\thread-rebuild.bin")
        {
            trace.Name(1, path, after, false);
            trace.Begin(FileIoOperation.Read, -1, tid, 0, 1, 0, 1, after);
            return trace.Drain(after, 0);
        }

        // After a gap, the rebuild seeds thread 7 back to 42, and an outside read through it is
        // followed under PID 42.
        var trace = Known();
        trace.Gap(at);
        var seeded = trace.TryBeginProcessRebuild(TimeSpan.Zero);
        trace.SeedProcesses([owner], at, [new ThreadObservation(7, 42, born, threadBorn)]);
        check(seeded && ReadThread(trace, 7) is [{ Pid: 42, Followed: true }],
            "after kernel loss an existing thread resumes followed off-map I/O with pid -1");

        // A dropped thread record is recovered the same way.
        trace = Known(capacity: 1);
        // With capacity 1, recording thread 8 overflows. The rebuild then seeds thread 8 for 42.
        trace.Thread(8, 42, threadBorn);
        trace.Drain(at, 0);
        seeded = trace.TryBeginProcessRebuild(TimeSpan.Zero);
        trace.SeedProcesses([owner], at, [new ThreadObservation(8, 42, born, threadBorn)]);
        check(seeded && ReadThread(trace, 8) is [{ Pid: 42, Followed: true }],
            "after a dropped thread record the rebuild restores followed attribution with pid -1");

        // A thread ID reused by another process during the rebuild must keep its live owner.
        var concurrent = Known();
        concurrent.Gap(at);
        concurrent.TryBeginProcessRebuild(TimeSpan.Zero);
        var mapped = root + @"\thread-rebuild.bin";
        // During the rebuild, thread 7 moves to 43, thread 8 ends and thread 9 is re-recorded for
        // 42 at +1 ms. The enumeration still lists 7, 8 and 9 as 42's. It also lists 10 with an
        // owner start one second off, 11 born before its owner, and 12 under the unknown PID 44.
        concurrent.Thread(7, 43, at.AddMilliseconds(1));
        concurrent.ThreadEnd(8, at.AddMilliseconds(1));
        concurrent.Thread(9, 42, at.AddMilliseconds(1));
        concurrent.SeedProcesses([owner, reused], at,
        [
            new ThreadObservation(7, 42, born, threadBorn),
            new ThreadObservation(8, 42, born, threadBorn),
            new ThreadObservation(9, 42, born, threadBorn),
            new ThreadObservation(10, 42, born.AddSeconds(-1), threadBorn),
            new ThreadObservation(11, 42, born, born - TimeSpan.FromMilliseconds(1)),
            new ThreadObservation(12, 44, born, threadBorn)
        ]);
        check(ReadThread(concurrent, 7, mapped) is [{ Followed: false, Pid: 43 }] &&
            ReadThread(concurrent, 7, @"D:\data\thread-rebuild.bin") is [],
            "a thread ID reused by another process during the rebuild keeps its live owner");
        check(ReadThread(concurrent, 8, mapped) is [{ Pid: -1 }],
            "the rebuild does not resurrect a thread that ended during enumeration");
        // A read through thread 9 stamped at, before its +1 ms record, is not attributed; the
        // later read at +1 s is.
        concurrent.Name(2, @"D:\data\thread-rebuild.bin", at, false);
        concurrent.Begin(FileIoOperation.Read, -1, 9, 0, 2, 0, 1, at);
        check(concurrent.Drain(at, 0).Length == 0 &&
            ReadThread(concurrent, 9) is [{ Followed: true, Pid: 42 }],
            "a newer recorded thread time wins over the enumeration even for the same owner");
        check(new[] { 10, 11, 12 }.All(tid => ReadThread(concurrent, tid, mapped) is [{ Pid: -1 }]),
            "the rebuild skips threads with a reused or missing process lifetime or a birth before their owner");

        // Capacity 1 again: two thread ends during the rebuild overflow, so thread seeding is
        // abandoned. Process 42 is still seeded, thread 11 stays unknown, and another rebuild is
        // due once five seconds have passed.
        trace = Known(1);
        trace.Gap(at);
        trace.TryBeginProcessRebuild(TimeSpan.Zero);
        trace.ThreadEnd(10, at);
        trace.ThreadEnd(11, at);
        trace.SeedProcesses([owner], at, [new ThreadObservation(11, 42, born, threadBorn)]);
        check(trace.Dropped == 1 && trace.HasProcess(42) && ReadThread(trace, 11, mapped) is [{ Pid: -1 }] &&
            trace.TryBeginProcessRebuild(TimeSpan.FromSeconds(5)),
            "thread stop overflow abandons thread seeding, reports the loss and leaves recovery pending");
    }

    /// <summary>
    /// Thread enumeration must report each thread with its owner's and its own creation time.
    /// </summary>
    private static void CheckThreadSnapshots(Action<bool, string> check)
    {
        // The current process is the reference. Its UTC start time and thread IDs from the Process
        // class are compared with the native enumeration and with the opened-thread fallback.
        using var own = Process.GetCurrentProcess();
        var started = own.StartTime.ToUniversalTime();
        var tids = own.Threads.Cast<ProcessThread>().Select(thread => thread.Id).ToHashSet();
        var (processes, threads) = ProcessNative.EnumerateWithThreads();
        check(processes.Any(p => p.Pid == own.Id && p.StartedUtc == started) &&
            threads.Any(thread => thread.Pid == own.Id && thread.OwnerStartedUtc == started &&
                thread.StartedUtc >= started && tids.Contains(thread.Tid)),
            "the native snapshot lists a current thread with its correct owner and creation times");
        // The fallback is given only the current process's record, so every thread it returns must
        // come from that owner.
        check(ProcessNative.EnumerateOpenedThreads(processes.Where(p => p.Pid == own.Id).ToArray())
                .Any(thread => thread.Pid == own.Id && thread.OwnerStartedUtc == started &&
                    thread.StartedUtc >= started && tids.Contains(thread.Tid)),
            "the Toolhelp fallback verifies a current thread against its owner lifetime");
    }

    private static async Task CheckProgramSourceAsync(Action<bool, string> check, string runtime,
        string root, string program, string otherProgram)
    {
        using var tracing = new TracingCoordinator();
        using var processes = new ProcessSource(runtime, tracing);
        var io = new FileIoSource(tracing, processes, runtime);
        try
        {
            var now = DateTime.UtcNow;

            // Observation builds a one-read observation of PID 42 on a path, optionally flagged as
            // followed. Publish wraps a batch in a "fileio" message tagged with a helper
            // generation, so batches from an old generation can be tested.
            FileIoObservation Observation(string path, bool followed = false) => new(42,
                now.AddSeconds(-1), @"writer", path, FileIoOperation.Read, 1, 4, 0, 0, 1, 0, now, now)
            {
                Followed = followed
            };
            void Publish(long generation, FileIoObservation[] items) =>
                io.OnObservation(new ProcessWire("fileio", null, null, null, 0, null, now,
                    null, 0, "fileio", generation, null, .25, 2, 0, items, 0, 0));
            // Folder-only scope ignores the followed flag: only the unflagged file under the root
            // is kept.
            await io.StartAsync([root], false);
            Publish(tracing.FileIoGeneration,
            [
                Observation(@"D:\files\observed.bin", true),
                Observation(root + @"\unexpected.bin", true),
                Observation(root + @"\valid.bin")
            ]);
            check(io.Snapshot().Flows.Select(f => f.Path)
                    .SequenceEqual([root + @"\valid.bin"]),
                "folder-only source drops even mapped observations carrying an unexpected followed flag");
            // Changing only the programs clears the flows and changes the generation. The batch
            // then published under the old generation must be discarded.
            var oldGeneration = tracing.FileIoGeneration;
            await io.SetRootsAsync([root], [program]);
            var programsOnly = io.Snapshot();
            check(programsOnly.Flows.Length == 0 && programsOnly.Programs.SequenceEqual([program]) &&
                tracing.FileIoGeneration != oldGeneration,
                "changing only programs clears the table and advances the helper generation");
            Publish(oldGeneration, [Observation(@"D:\files\old-generation.bin", true)]);

            // Under the program scope, only the current generation's followed outside file
            // survives. An unflagged outside file and a followed runtime file are both dropped.
            Publish(tracing.FileIoGeneration,
            [
                Observation(@"D:\files\observed.bin", true),
                Observation(@"D:\files\unflagged.bin"),
                Observation(Path.Combine(runtime, @"private.db"), true)
            ]);
            check(io.Snapshot().Flows.Select(f => f.Path)
                    .SequenceEqual([@"D:\files\observed.bin"]),
                "program source keeps current followed files outside roots and drops old generations, unflagged files and runtime paths");
            // An upper-case copy of the same program counts as the same set, so the current flow
            // is kept.
            await io.SetRootsAsync([root], [program.ToUpperInvariant()]);
            check(io.Snapshot().Flows.Length == 1,
                "equivalent program sets retain current observations");
            // Five programs and a bare file name each throw ArgumentException, and the program
            // scope stays as it was.
            Exception? refused = null, relative = null;
            try
            {
                await io.SetRootsAsync([root], Enumerable.Range(0, 5).Select(i => $@"C:\{i}.exe"));
            }
            catch (ArgumentException exception) { refused = exception; }
            try { await io.SetRootsAsync([root], ["writer.exe"]); }
            catch (ArgumentException exception) { relative = exception; }
            check(refused?.Message == "File activity follows at most 4 programs." &&
                relative is not null && io.Snapshot().Programs.SequenceEqual([program]),
                "the source validates program paths and reports the four-program limit without changing scope");
            // Starting with no roots and three programs, two of which are spellings of the same
            // program, needs no helper. It publishes two programs in a fixed order.
            await io.StartAsync([], [otherProgram, @"C:\Tools\bin\..\writer.exe",
                                    program.ToUpperInvariant()], false);
            var restored = io.Snapshot();
            check(restored.Enabled && restored.Roots is { Length: 0 } &&
                restored.Programs.SequenceEqual([program, otherProgram]) &&
                !tracing.HelperProcessId.HasValue,
                "a program-only trace starts without elevation and publishes a normalized, distinct, ordered set");
        }
        finally
        {
            io.Dispose();
        }
    }

    private static async Task CheckProgramSessionAsync(Action<bool, string> check, string runtime,
        string program, string otherProgram)
    {
        // The session keeps its state in a runtime subfolder. It is disposed and then reopened
        // from the same folder to test what persists.
        var folder = Path.Combine(runtime, "fileio-session");
        using (var session = new ApplicationSession(folder))
        {
            await session.SetTracedProgramsAsync([program]);
            check(session.TracedPrograms.SequenceEqual([program]) &&
                !session.FileIo.Snapshot().Enabled && !session.Tracing.HelperProcessId.HasValue,
                "choosing programs stores the selection without starting tracing");
            // SetFileIoEnabledAsync(true, false) must start a program-only trace. An
            // InvalidOperationException would be captured here and fail the check.
            Exception? startError = null;
            try { await session.SetFileIoEnabledAsync(true, false); }
            catch (InvalidOperationException exception) { startError = exception; }
            check(startError is null && session.FileIo.Snapshot().Enabled &&
                session.FileIo.Snapshot().Roots is { Length: 0 } &&
                session.FileIo.Snapshot().Programs.SequenceEqual([program]) &&
                !session.Tracing.HelperProcessId.HasValue,
                "the session starts a program-only trace without asking for elevation");
            // Replacing the programs while tracing keeps the trace running under the new program
            // and still needs no helper.
            await session.SetTracedProgramsAsync([otherProgram]);
            check(session.FileIo.Snapshot().Enabled &&
                session.FileIo.Snapshot().Programs.SequenceEqual([otherProgram]) &&
                !session.Tracing.HelperProcessId.HasValue,
                "the session moves a running trace to the new programs without elevation");
            // Clearing the programs while no map is open stops the trace. The program set just
            // after is then not found by the reopened session.
            await session.SetTracedProgramsAsync([]);
            check(!session.FileIo.Snapshot().Enabled,
                "clearing the only program scope stops a running trace");
            await session.SetTracedProgramsAsync([program]);
        }
        // The reopened session has no programs, and enabling tracing with no map fails with a
        // message asking for a folder.
        var reopened = new ApplicationSession(folder);
        try
        {
            var refused = default(string);
            try { await reopened.SetFileIoEnabledAsync(true, false); }
            catch (InvalidOperationException exception) { refused = exception.Message; }
            check(reopened.TracedPrograms is { Count: 0 } &&
                refused == "Open a folder on a map first." &&
                !reopened.FileIo.Snapshot().Enabled && !reopened.Tracing.HelperProcessId.HasValue,
                "a reopened session has no stored programs and refuses a trace with no map");
        }
        finally
        {
            reopened.Dispose();
        }
    }

    /// <summary>
    /// Drive letters from C upward, each followed by 1021 copies of one CJK character, give paths
    /// of 3 + 1021 = 1024 characters each.
    /// </summary>
    internal static string[] ManyRoots(int count) => Enumerable.Range(0, count)
        .Select(i => ((char)('C' + i)) + @":\" + new string('界', 1021)).ToArray();

    /// <summary>
    /// Seed builds an enumerated process with the given start, parent and executable for the
    /// gap-recovery checks; a null start means the start time is unknown.
    /// </summary>
    internal static ProcessObservation Seed(int pid, DateTime? start, int parent = 0,
        string? executable = null) =>
        new(pid, parent, "enumerated", executable, start, 0, 0, false, true, true, default, true);

    /// <summary>
    /// Proc builds an enumerated process with no parent and a known start, for the thread-rebuild
    /// checks.
    /// </summary>
    internal static ProcessObservation Proc(int pid, DateTime start, string? executable = null) =>
        new(pid, 0, "process", executable, start, 0, 0, false, true, true, default, true);
}
