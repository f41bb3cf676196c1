/*
 * Joins raw file I/O events with the file names, processes and threads they refer to, and merges
 * them into per-process, per-path, per-operation observations that Drain returns and resets. Name
 * keeps key-to-path maps, and Process, Thread and their End calls keep ownership records. Begin
 * resolves each request through these maps and Add merges it into the batch. A request with an IRP
 * waits in pending until End, a reused IRP, a full table or a ten-second timeout closes it through
 * Finish. When programs are given, a process is followed if its executable matches one or it
 * descends from a followed process, and followed processes are reported even outside the roots.
 * Losing records clears the process table and marks a rebuild pending; TryBeginProcessRebuild and
 * then SeedProcesses with a snapshot restore it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrariVo;

internal sealed class FileIoCorrelation {
    /// <summary>
    /// Memory bounds: the path length Name accepts, total characters held in both name maps, in
    /// pending requests and in the batch, and the batch entry count, which capacity also caps.
    /// </summary>
    private const int MaxPathLength = 32_767;
    private const long MaxNameCharacters = 16_777_216;
    private const long MaxPendingCharacters = 8_388_608;
    private const long MaxBatchCharacters = 8_388_608;
    private const int MaxBatchEntries = 50_000;

    private readonly string[] roots;
    private readonly HashSet<string> programs;
    private readonly string excluded;
    private readonly int viewer;
    private readonly int helper;
    /// <summary>
    /// Entry limit applied separately to each dictionary and to carriedLifetimes; past it, new keys
    /// are counted in Dropped instead of stored.
    /// </summary>
    private readonly int capacity;
    /// <summary>
    /// Non-null only between TryBeginProcessRebuild and SeedProcesses or AbandonProcessRebuild;
    /// they hold the latest stop time per pid or tid so the snapshot can skip entries that ended
    /// while it was taken.
    /// </summary>
    private Dictionary<int, DateTime>? stopsDuringRebuild;
    private Dictionary<int, DateTime>? threadStopsDuringRebuild;
    /// <summary>
    /// Set by InvalidateProcesses when programs are given; while set, Begin treats no process as
    /// followed.
    /// </summary>
    private bool processRebuildPending;
    private bool rebuildStopsOverflow;
    private bool rebuildThreadStopsOverflow;
    /// <summary>
    /// Set when Thread could not store a record, so the next loss report also clears the thread
    /// table.
    /// </summary>
    private bool threadRecordLost;
    /// <summary>
    /// Elapsed time before which no new rebuild may start, keeping attempts five seconds apart.
    /// </summary>
    private TimeSpan nextProcessRebuild;
    private DateTime nextSweep;
    private long nameCharacters;
    private long batchCharacters;
    private long pendingCharacters;
    /// <summary>
    /// Value of DroppedProcessOrThreadRecords already dealt with; Drain reports a loss only when
    /// the counter grows past it.
    /// </summary>
    private long handledProcessOrThreadDrops;

    /// <summary>
    /// An empty path marks a known file whose I/O must be suppressed.
    /// </summary>
    private readonly Dictionary<ulong, NameEntry> names = new();
    private readonly Dictionary<ulong, NameEntry> objects = new();
    private readonly Dictionary<int, ThreadEntry> threads = new();
    private readonly Dictionary<int, ProcessEntry> processes = new();
    /// <summary>
    /// Pid and start of followed processes at the moment the table was cleared, used by
    /// SeedProcesses to restore their followed flag.
    /// </summary>
    private readonly HashSet<(int Pid, DateTime Start)> carriedLifetimes = new();
    private readonly Dictionary<ulong, Pending> pending = new();
    /// <summary>
    /// Observations merged by Add since the last Drain.
    /// </summary>
    private readonly Dictionary<string, FileIoObservation> batch = new();

    internal long Unresolved { get; private set; }
    internal long Dropped { get; private set; }
    internal long DroppedProcessOrThreadRecords { get; private set; }
    internal long NameCharacters => nameCharacters;
    internal int CorrelationCount =>
        names.Count + objects.Count + threads.Count + processes.Count + pending.Count + carriedLifetimes.Count
        + (stopsDuringRebuild?.Count ?? 0) + (threadStopsDuringRebuild?.Count ?? 0);

    public FileIoCorrelation(string[] roots, string excluded, int viewer, int helper, int capacity = 100000, string[]? programs = null) {
        this.roots = roots;
        this.excluded = excluded;
        this.viewer = viewer;
        this.helper = helper;
        this.capacity = capacity;
        this.programs = new HashSet<string>(programs ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    private bool InRoot(string path) => roots.Any(root => Paths.Under(path, root));

    /// <summary>
    /// Only drive paths of the form X:\ are kept. A path under excluded, or outside every root when
    /// no programs are given, is stored as empty so Begin resolves the key and then drops the I/O.
    /// The old entry is removed before the limits are checked, so a rename that no longer fits
    /// leaves the key unmapped.
    /// </summary>
    public void Name(ulong key, string path, DateTime at, bool fileObject = false) {
        if (key == 0 || path.Length > MaxPathLength || path.Length == 0) return;
        var map = fileObject ? objects : names;
        if (path.Length < 3 || path[1] != ':' || path[2] != '\\') return;
        try {
            path = Paths.Normalize(path);
        } catch {
            return;
        }
        if (Paths.Under(path, excluded) || programs.Count == 0 && !InRoot(path)) path = "";
        if (map.Remove(key, out var old)) nameCharacters -= old.Path.Length;
        if (map.Count >= capacity || nameCharacters + path.Length > MaxNameCharacters) {
            Dropped++;
            return;
        }
        map[key] = new NameEntry(path, at, at);
        nameCharacters += path.Length;
    }

    public void ForgetName(ulong key) {
        if (names.Remove(key, out var old)) nameCharacters -= old.Path.Length;
    }

    public void ForgetObject(ulong key) {
        if (objects.Remove(key, out var old)) nameCharacters -= old.Path.Length;
    }

    /// <summary>
    /// Replacing an existing key always succeeds; a new key is refused and counted in Dropped once
    /// the map holds capacity entries.
    /// </summary>
    private bool TryPut<K, V>(Dictionary<K, V> map, K key, V value) where K : notnull {
        if (map.Count >= capacity && !map.ContainsKey(key)) {
            Dropped++;
            return false;
        }
        map[key] = value;
        return true;
    }

    /// <summary>
    /// A record older than the held one is ignored. The process is followed if its executable
    /// matches a program, or if a different parent pid is known, followed and started no later than
    /// this process; missing start times fall back to the record time.
    /// </summary>
    public void Process(int pid, DateTime? started, string name, DateTime at, int parentPid = 0, string? executablePath = null) {
        if (processes.TryGetValue(pid, out var existing) && existing.At > at) return;
        var followed = MatchesProgram(executablePath)
            || parentPid != pid
               && processes.TryGetValue(parentPid, out var parent)
               && parent.Followed
               && (parent.Start ?? parent.At) <= started.GetValueOrDefault(at);
        if (!TryPut(processes, pid, new ProcessEntry(started, name, at, followed))) DroppedProcessOrThreadRecords++;
    }

    /// <summary>
    /// False when no programs are given, the path fails TracingCoordinator.ValidLocalDirectory, or
    /// it cannot be normalized.
    /// </summary>
    private bool MatchesProgram(string? executablePath) {
        if (programs.Count == 0 || !TracingCoordinator.ValidLocalDirectory(executablePath)) return false;
        try {
            return programs.Contains(Paths.Normalize(executablePath));
        } catch (Exception ex) when (ex is ArgumentException || ex is IOException) {
            return false;
        }
    }

    /// <summary>
    /// Consumes the stops recorded since TryBeginProcessRebuild and ends the rebuild; if a process
    /// stop was lost, nothing is seeded and the rebuild stays pending for another attempt.
    /// </summary>
    public void SeedProcesses(ProcessObservation[] initial, DateTime observed, ThreadObservation[]? initialThreads = null) {
        var stops = stopsDuringRebuild;
        var threadStops = threadStopsDuringRebuild;
        var stopsOverflow = rebuildStopsOverflow;
        var threadStopsOverflow = rebuildThreadStopsOverflow;
        AbandonProcessRebuild();
        if (stopsOverflow) return;
        // Drops caused while seeding inside a rebuild are marked handled at the end so they do not
        // start another loss report.
        var droppedBefore = DroppedProcessOrThreadRecords;
        var lifetimes = new Dictionary<int, (DateTime Start, int ParentPid)>();
        foreach (var process in initial) {
            // A pid that stopped during the rebuild is skipped if its start is unknown or not
            // after that stop; a later start means the pid was reused, and the new process is
            // kept.
            if (stops != null && stops.TryGetValue(process.Pid, out var stoppedAt)
                && (process.StartedUtc is not { } seenStart || seenStart <= stoppedAt)) continue;
            var at = process.StartedUtc ?? observed;
            if (!processes.TryGetValue(process.Pid, out var known) || process.StartedUtc.HasValue && known.At < at)
                Process(process.Pid, process.StartedUtc, process.Name, at, 0, process.ExecutablePath);
            // Only a held record with this exact start belongs to the same lifetime; it regains
            // following if it was followed before the loss or matches a program.
            if (programs.Count != 0 && process.StartedUtc is { } started
                && processes.TryGetValue(process.Pid, out var entry) && entry.Start == started) {
                if (!entry.Followed && (carriedLifetimes.Contains((process.Pid, started)) || MatchesProgram(process.ExecutablePath)))
                    processes[process.Pid] = entry with { Followed = true };
                lifetimes[process.Pid] = (started, process.ParentPid);
            }
        }
        if (programs.Count == 0) return;
        var children = new Dictionary<int, List<int>>();
        foreach (var (pid, (start, parentPid)) in lifetimes) {
            // A child's parent must be another snapshot process started at most one second after
            // the child: for a child at 10:00:00, a parent at 10:00:00.5 qualifies, one at
            // 10:00:02 does not.
            if (pid != parentPid && lifetimes.TryGetValue(parentPid, out var parent) && parent.Start - start <= TimeSpan.FromSeconds(1)) {
                if (!children.TryGetValue(parentPid, out var list)) children[parentPid] = list = new List<int>();
                list.Add(pid);
            }
        }
        // Breadth-first walk from every followed process marks all descendants followed; only
        // newly marked children are queued, so each pid is visited once.
        var queue = new Queue<int>(processes.Where(p => p.Value.Followed).Select(p => p.Key));
        while (queue.TryDequeue(out var followedPid)) {
            if (!children.TryGetValue(followedPid, out var childPids)) continue;
            foreach (var child in childPids) {
                // Every child comes from lifetimes, which only holds pids present in processes.
                var childEntry = processes[child];
                if (!childEntry.Followed) {
                    processes[child] = childEntry with { Followed = true };
                    queue.Enqueue(child);
                }
            }
        }
        // Threads are seeded only when no thread stop was lost; otherwise the rebuild stays
        // pending so a later snapshot can retry.
        if (!threadStopsOverflow && initialThreads != null) SeedThreads(initialThreads, threadStops);
        carriedLifetimes.Clear();
        processRebuildPending = threadStopsOverflow;
        if (stops != null) handledProcessOrThreadDrops += DroppedProcessOrThreadRecords - droppedBefore;
    }

    /// <summary>
    /// A thread is kept only if it did not stop at or after its start during the rebuild, its owner
    /// record has the start the snapshot reports, it did not start before its owner, and no held
    /// record is as new.
    /// </summary>
    private void SeedThreads(ThreadObservation[] initial, Dictionary<int, DateTime>? stopped) {
        foreach (var thread in initial) {
            if (stopped != null && stopped.TryGetValue(thread.Tid, out var stoppedAt) && stoppedAt >= thread.StartedUtc) continue;
            if (!processes.TryGetValue(thread.Pid, out var owner) || owner.Start != thread.OwnerStartedUtc
                || thread.StartedUtc < thread.OwnerStartedUtc) continue;
            if (threads.TryGetValue(thread.Tid, out var known) && known.At >= thread.StartedUtc) continue;
            TryPut(threads, thread.Tid, new ThreadEntry(thread.Pid, thread.StartedUtc));
        }
    }

    /// <summary>
    /// Starts recording stops only when a rebuild is pending, none is running and the five-second
    /// spacing has passed; the caller then takes a snapshot for SeedProcesses or calls
    /// AbandonProcessRebuild.
    /// </summary>
    public bool TryBeginProcessRebuild(TimeSpan elapsed) {
        if (!processRebuildPending || stopsDuringRebuild != null || elapsed < nextProcessRebuild) return false;
        nextProcessRebuild = elapsed + TimeSpan.FromSeconds(5);
        stopsDuringRebuild = new Dictionary<int, DateTime>();
        threadStopsDuringRebuild = new Dictionary<int, DateTime>();
        return true;
    }

    public void AbandonProcessRebuild() {
        stopsDuringRebuild = null;
        threadStopsDuringRebuild = null;
        rebuildStopsOverflow = false;
        rebuildThreadStopsOverflow = false;
    }

    public bool HasProcess(int pid) => processes.ContainsKey(pid);

    /// <summary>
    /// Records the stop for a running rebuild, then removes the process and its threads unless
    /// their records are newer than this end.
    /// </summary>
    public void ProcessEnd(int pid, DateTime at) {
        RecordStop(stopsDuringRebuild, pid, at, ref rebuildStopsOverflow);
        if (processes.TryGetValue(pid, out var entry) && entry.At <= at) processes.Remove(pid);
        foreach (var tid in threads.Where(x => x.Value.Pid == pid && x.Value.At <= at).Select(x => x.Key).ToArray())
            threads.Remove(tid);
    }

    /// <summary>
    /// A held record newer than at is kept. A full table counts the loss and flags it so the next
    /// loss report clears all thread records.
    /// </summary>
    public void Thread(int tid, int pid, DateTime at) {
        if (threads.TryGetValue(tid, out var existing) && existing.At > at) return;
        if (!TryPut(threads, tid, new ThreadEntry(pid, at))) {
            DroppedProcessOrThreadRecords++;
            threadRecordLost = true;
        }
    }

    public void ThreadEnd(int tid, DateTime at) {
        RecordStop(threadStopsDuringRebuild, tid, at, ref rebuildThreadStopsOverflow);
        if (threads.TryGetValue(tid, out var entry) && entry.At <= at) threads.Remove(tid);
    }

    /// <summary>
    /// Keeps the latest stop per id; a stop that cannot be stored sets the caller's overflow flag,
    /// which makes SeedProcesses skip processes or threads.
    /// </summary>
    private void RecordStop(Dictionary<int, DateTime>? stops, int id, DateTime at, ref bool overflow) {
        if (stops == null) return;
        if (!stops.TryGetValue(id, out var recorded) || recorded < at) {
            if (!TryPut(stops, id, at)) overflow = true;
        }
    }

    /// <summary>
    /// A negative pid takes the owner of a thread record not newer than the event. The path comes
    /// from the file object first, then the file key, only from entries made at or before the
    /// event; each hit refreshes LastUsed so the sweep in Drain keeps it.
    /// </summary>
    public void Begin(FileIoOperation op, int pid, int tid, ulong irp, ulong fileKey, ulong fileObject, long bytes, DateTime at, long? offset = null, int? ioFlags = null) {
        if (pid < 0 && threads.TryGetValue(tid, out var thread) && thread.At <= at) pid = thread.Pid;
        if (pid == viewer || pid == helper) return;
        string? path = null;
        if (objects.TryGetValue(fileObject, out var byObject) && byObject.At <= at) {
            path = byObject.Path;
            if (at > byObject.LastUsed) objects[fileObject] = byObject with { LastUsed = at };
        } else if (names.TryGetValue(fileKey, out var byName) && byName.At <= at) {
            path = byName.Path;
            if (at > byName.LastUsed) names[fileKey] = byName with { LastUsed = at };
        }
        if (path == null) {
            Unresolved++;
            return;
        }
        // Without a process record at or before the event, default gives no name, no start and not
        // followed.
        var owner = processes.TryGetValue(pid, out var known) && known.At <= at ? known : default;
        var followed = !processRebuildPending && owner.Followed;
        if (path.Length == 0 || Paths.Under(path, excluded) || !followed && !InRoot(path)) return;
        // The two counts built from irp set apart a request with no IRP, which never waits for
        // End, from one that Finish will close later.
        var item = new FileIoObservation(
            pid, owner.Start, owner.Name ?? $"PID {pid} · unknown", path, op,
            1, Math.Max(0L, bytes), 0, 0, irp == 0 ? 1 : 0, irp != 0 ? 1 : 0,
            at, at, null, at, null, followed);
        Add(item);
        if (irp == 0) return;
        // A reused IRP closes the earlier request with unknown status before the new one takes its
        // slot.
        if (pending.Remove(irp, out var previous)) {
            pendingCharacters -= previous.Item.Path.Length;
            Finish(previous.Item, at, null);
        }
        // If the pending table or its character budget is full, the request is counted as dropped
        // and closed at once with unknown status.
        if (pending.Count < capacity && pendingCharacters + item.Path.Length <= MaxPendingCharacters) {
            pending[irp] = new Pending(item, at);
            pendingCharacters += item.Path.Length;
            return;
        }
        Dropped++;
        Finish(item, at, null);
    }

    /// <summary>
    /// Completions for IRPs not in pending are ignored.
    /// </summary>
    public void End(ulong irp, int status, DateTime at) {
        if (pending.Remove(irp, out var open)) {
            pendingCharacters -= open.Item.Path.Length;
            Finish(open.Item, at, status);
        }
    }

    /// <summary>
    /// Builds a completion under the request's batch key with zero count and bytes, so Add merges
    /// it into the request's totals. Status below zero counts as failed, zero or above as
    /// completed, none as unknown. Begin then End with status 0 before a Drain gives one entry with
    /// Count 1 and Completed 1.
    /// </summary>
    private void Finish(FileIoObservation item, DateTime at, int? status) {
        var completion = item with {
            Count = 0,
            RequestedBytes = 0,
            Completed = status is >= 0 ? 1 : 0,
            Failed = status is < 0 ? 1 : 0,
            Unknown = status.HasValue ? 0 : 1,
            PendingDelta = -1,
            SourceUtc = at,
            Status = status,
            LastOperationUtc = null,
            NonSuccessStatus = status is < 0 ? status : null
        };
        Add(completion);
    }

    private void Add(FileIoObservation item) {
        // Upper-casing merges different casings of one path; the start ticks keep reused pids
        // apart.
        var key = $"{item.Pid}:{item.ProcessStartedUtc?.Ticks}|{item.Path.ToUpperInvariant()}|{item.Operation}";
        if (batch.TryGetValue(key, out var existing)) {
            // Counts add, SourceUtc keeps the later time, statuses keep the newest non-null value
            // and Followed stays set; completions carry no LastOperationUtc, so they leave the
            // held one unchanged.
            batch[key] = existing with {
                Count = existing.Count + item.Count,
                RequestedBytes = existing.RequestedBytes + item.RequestedBytes,
                Completed = existing.Completed + item.Completed,
                Failed = existing.Failed + item.Failed,
                Unknown = existing.Unknown + item.Unknown,
                PendingDelta = existing.PendingDelta + item.PendingDelta,
                SourceUtc = item.SourceUtc > existing.SourceUtc ? item.SourceUtc : existing.SourceUtc,
                Status = item.Status ?? existing.Status,
                NonSuccessStatus = item.NonSuccessStatus ?? existing.NonSuccessStatus,
                Followed = existing.Followed || item.Followed,
                LastOperationUtc = item.LastOperationUtc > existing.LastOperationUtc || existing.LastOperationUtc is null
                    ? item.LastOperationUtc
                    : existing.LastOperationUtc
            };
            return;
        }
        // A new key needs room under both the entry limit, the smaller of capacity and 50,000, and
        // the character budget; otherwise the item is lost and counted.
        if (batch.Count < Math.Min(capacity, MaxBatchEntries) && batchCharacters + item.Path.Length <= MaxBatchCharacters) {
            batch[key] = item;
            batchCharacters += item.Path.Length;
            return;
        }
        Dropped++;
    }

    /// <summary>
    /// A positive lost count first discards all state through Gap. Requests pending over ten
    /// seconds are closed as unknown so their completions appear in this batch.
    /// </summary>
    public FileIoObservation[] Drain(DateTime now, long lost = 0) {
        if (lost > 0) Gap(now);
        foreach (var (irp, stale) in pending.Where(x => (now - x.Value.At).TotalSeconds > 10).ToArray()) {
            pending.Remove(irp);
            pendingCharacters -= stale.Item.Path.Length;
            Finish(stale.Item, now, null);
        }
        // Every ten seconds, name and object entries unused for five minutes are released.
        if (now >= nextSweep) {
            nextSweep = now.AddSeconds(10);
            var oldest = now.AddMinutes(-5);
            foreach (var key in names.Where(x => x.Value.LastUsed < oldest).Select(x => x.Key).ToArray()) ForgetName(key);
            foreach (var key in objects.Where(x => x.Value.LastUsed < oldest).Select(x => x.Key).ToArray()) ForgetObject(key);
        }
        var drained = batch.Values.ToArray();
        batch.Clear();
        batchCharacters = 0;
        if (DroppedProcessOrThreadRecords > handledProcessOrThreadDrops) {
            handledProcessOrThreadDrops = DroppedProcessOrThreadRecords;
            ReportProcessOrThreadLoss();
        }
        return drained;
    }

    /// <summary>
    /// Discards all event-built state and counts the batched requests as dropped. Earlier process
    /// or thread drops are marked handled because the process table is invalidated here too.
    /// </summary>
    public void Gap(DateTime now) {
        Dropped += batch.Values.Sum(x => x.Count);
        batch.Clear();
        pending.Clear();
        names.Clear();
        objects.Clear();
        threads.Clear();
        threadRecordLost = false;
        InvalidateProcesses();
        handledProcessOrThreadDrops = DroppedProcessOrThreadRecords;
        nameCharacters = batchCharacters = pendingCharacters = 0;
    }

    /// <summary>
    /// Acts only when programs are given. Pending requests are discarded without completions, and
    /// the process table is invalidated so a rebuild restores following.
    /// </summary>
    private void ReportProcessOrThreadLoss() {
        if (programs.Count == 0) return;
        if (threadRecordLost) threads.Clear();
        threadRecordLost = false;
        pending.Clear();
        pendingCharacters = 0;
        InvalidateProcesses();
    }

    /// <summary>
    /// Followed processes with a known start are remembered, up to capacity, before the table is
    /// cleared; without programs the table is only cleared and no rebuild is requested.
    /// </summary>
    private void InvalidateProcesses() {
        if (programs.Count > 0) {
            foreach (var (pid, entry) in processes) {
                if (!entry.Followed || entry.Start is not { } start) continue;
                if (carriedLifetimes.Count < capacity) carriedLifetimes.Add((pid, start));
                else if (!carriedLifetimes.Contains((pid, start))) Dropped++;
            }
            processRebuildPending = true;
        }
        processes.Clear();
    }

    /// <summary>
    /// At is when a record became valid, and lookups ignore records newer than the event; LastUsed
    /// drives the five-minute sweep.
    /// </summary>
    private readonly record struct NameEntry(string Path, DateTime At, DateTime LastUsed);
    private readonly record struct ThreadEntry(int Pid, DateTime At);
    private readonly record struct ProcessEntry(DateTime? Start, string? Name, DateTime At, bool Followed);
    private readonly record struct Pending(FileIoObservation Item, DateTime At);
}
