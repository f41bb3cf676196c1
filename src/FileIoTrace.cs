/*
 * Runs a real-time Windows kernel trace of process, thread and file I/O events and feeds each
 * event into one FileIoCorrelation under a shared lock. Every quarter second a worker loop drains
 * the finished operations and publishes them as ProcessWire messages, along with loss and
 * path-resolution counters. The worker starts in the constructor and stops when StopAsync is
 * called or the lifetime token is cancelled. FileIoPathMapper is installed as the parser's path
 * mapper so that kernel device paths come out with drive letters. The message order is "ready"
 * once, then repeated "fileio" batches with "gap" notices as needed, and "error" if tracing fails.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace BrariVo;

/// <summary>
/// Owns one trace session and the background task that runs it; the session exists only while that
/// task runs.
/// </summary>
internal sealed class FileIoTraceSession
{
    /// <summary>
    /// Linked to the caller's lifetime token, so cancelling either one ends the worker.
    /// </summary>
    private readonly CancellationTokenSource stop;
    private readonly Task worker;

    /// <summary>
    /// True only when a start time is known and it falls no more than one second after the event
    /// time; any earlier start also passes because the difference is then negative. For example, a
    /// start at 10:00:00.4 for an event at 10:00:00 gives 0.4 s and matches, a start at 10:00:02
    /// does not, and null never matches.
    /// </summary>
    internal static bool MatchesProcessBirth(DateTime? started, DateTime at)
        => started.HasValue && started.Value - at <= TimeSpan.FromSeconds(1);

    public FileIoTraceSession(
        int parentPid,
        long generation,
        string[] roots,
        string[] programs,
        string runtime,
        Action<ProcessWire> publish,
        Func<long> takeLost,
        CancellationToken lifetime)
    {
        stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        worker = Task.Run(async () =>
        {
            TraceEventSession? session = null;
            try
            {
                // The parent pid plus a fresh GUID gives each instance its own session name.
                // StopOnDispose lets the Dispose in the finally block end the kernel session.
                session = new TraceEventSession($"BrariVo-fileio-{parentPid}-{Guid.NewGuid():N}",
                    TraceEventSessionOptions.Create | TraceEventSessionOptions.NoRestartOnCreate)
                {
                    StopOnDispose = true,
                    BufferSizeMB = 32,
                };
                // Process, Thread, file names, FileIOInit and FileIO.
                session.EnableKernelProvider(
                    KernelTraceEventParser.Keywords.Process
                    | KernelTraceEventParser.Keywords.Thread
                    | KernelTraceEventParser.Keywords.DiskFileIO
                    | KernelTraceEventParser.Keywords.FileIOInit
                    | KernelTraceEventParser.Keywords.FileIO,
                    (KernelTraceEventParser.Keywords)0);
                // Dispatcher thread correlates while this drain task copies
                // the bounded, fixed-schema rows under one short lock.
                object gate = new();
                // All correlation state lives here and is touched only inside lock (gate), whether
                // from the dispatcher thread or from the drain loop below.
                var correlation = new FileIoCorrelation(roots, runtime, parentPid, Environment.ProcessId, 100_000, programs);
                // Tracking is turned off in the parser; process, thread and file-name bookkeeping
                // is left to the correlation.
                KernelTraceEventParser kernel = new(session.Source, KernelTraceEventParser.ParserTrackingOptions.None);
                FileIoPathMapper paths = new();
                kernel.KernelPathToUserPathMapper = paths.Map;
                // The native process reads happen before taking the lock, so the gate is held only
                // for the correlation update. The full observation, with its executable path, is
                // read only when a program filter is set; otherwise only the start time is read.
                void processAt(int pid, int parent, string name, DateTime at)
                {
                    ProcessObservation initial = programs.Length == 0
                        ? null
                        : ProcessNative.Read(pid, 0, "Unknown", true);
                    DateTime? started = initial?.StartedUtc ?? ProcessNative.ReadStartedUtc(pid);
                    string executable = MatchesProcessBirth(initial?.StartedUtc, at)
                        ? initial.ExecutablePath
                        : null;
                    // A start time later than the event cannot describe the process the event
                    // reports, so it is cleared. With a program filter, a start up to one second
                    // late is kept: for an event at 10:00:00, a start at 10:00:00.4 survives with
                    // a filter and is cleared without one.
                    if (started > at && (programs.Length == 0 || !MatchesProcessBirth(started, at)))
                    {
                        started = null;
                    }
                    lock (gate)
                    {
                        correlation.Process(pid, started, name, at, parent, executable);
                    }
                }
                kernel.ProcessStart += e => processAt(e.ProcessID, e.ParentID, e.ImageFileName, e.TimeStamp.ToUniversalTime());
                // Rundown events list processes that already existed when the session began. Any
                // process the correlation already knows, for example from seeding, is skipped, and
                // the parent is passed as 0.
                kernel.ProcessDCStart += e =>
                {
                    lock (gate)
                    {
                        if (correlation.HasProcess(e.ProcessID))
                        {
                            return;
                        }
                    }
                    processAt(e.ProcessID, 0, e.ImageFileName, e.TimeStamp.ToUniversalTime());
                };
                kernel.ProcessStop += e =>
                {
                    lock (gate)
                    {
                        correlation.ProcessEnd(e.ProcessID, e.TimeStamp.ToUniversalTime());
                    }
                };
                kernel.ThreadStartGroup += e =>
                {
                    lock (gate)
                    {
                        correlation.Thread(e.ThreadID, e.ProcessID, e.TimeStamp.ToUniversalTime());
                    }
                };
                kernel.ThreadStop += e =>
                {
                    lock (gate)
                    {
                        correlation.ThreadEnd(e.ThreadID, e.TimeStamp.ToUniversalTime());
                    }
                };
                // Name, file-create and rundown events all record a name under the same FileKey,
                // so any one of them can resolve later operations on that key.
                kernel.FileIOName += e =>
                {
                    lock (gate)
                    {
                        correlation.Name(e.FileKey, e.FileName, e.TimeStamp.ToUniversalTime());
                    }
                };
                kernel.FileIOFileCreate += e =>
                {
                    lock (gate)
                    {
                        correlation.Name(e.FileKey, e.FileName, e.TimeStamp.ToUniversalTime());
                    }
                };
                kernel.FileIOFileRundown += e =>
                {
                    lock (gate)
                    {
                        correlation.Name(e.FileKey, e.FileName, e.TimeStamp.ToUniversalTime());
                    }
                };
                kernel.FileIOFileDelete += e =>
                {
                    lock (gate)
                    {
                        correlation.ForgetName(e.FileKey);
                    }
                };
                // Open is keyed by FileObject rather than FileKey, so its name is stored against
                // the object first, and the operation begins with FileKey 0 and size 0.
                kernel.FileIOCreate += e =>
                {
                    lock (gate)
                    {
                        var at = e.TimeStamp.ToUniversalTime();
                        correlation.Name(e.FileObject, e.FileName, at, true);
                        correlation.Begin(FileIoOperation.Open, e.ProcessID, e.ThreadID, e.IrpPtr, 0, e.FileObject, 0, at);
                    }
                };
                kernel.FileIORead += e =>
                {
                    lock (gate)
                    {
                        correlation.Begin(FileIoOperation.Read, e.ProcessID, e.ThreadID, e.IrpPtr, e.FileKey, e.FileObject, (uint)e.IoSize, e.TimeStamp.ToUniversalTime(), e.Offset, e.IoFlags);
                    }
                };
                kernel.FileIOWrite += e =>
                {
                    lock (gate)
                    {
                        correlation.Begin(FileIoOperation.Write, e.ProcessID, e.ThreadID, e.IrpPtr, e.FileKey, e.FileObject, (uint)e.IoSize, e.TimeStamp.ToUniversalTime(), e.Offset, e.IoFlags);
                    }
                };
                // Begin runs before ForgetObject so the close itself can still resolve its object.
                kernel.FileIOClose += e =>
                {
                    lock (gate)
                    {
                        correlation.Begin(FileIoOperation.Close, e.ProcessID, e.ThreadID, e.IrpPtr, e.FileKey, e.FileObject, 0, e.TimeStamp.ToUniversalTime());
                        correlation.ForgetObject(e.FileObject);
                    }
                };
                kernel.FileIOFlush += e =>
                {
                    lock (gate)
                    {
                        correlation.Begin(FileIoOperation.Flush, e.ProcessID, e.ThreadID, e.IrpPtr, e.FileKey, e.FileObject, 0, e.TimeStamp.ToUniversalTime());
                    }
                };
                // After a rename, the old name and object mapping are dropped so that later events
                // do not resolve to the old path.
                kernel.FileIORename += e =>
                {
                    lock (gate)
                    {
                        correlation.Begin(FileIoOperation.Rename, e.ProcessID, e.ThreadID, e.IrpPtr, e.FileKey, e.FileObject, 0, e.TimeStamp.ToUniversalTime());
                        correlation.ForgetName(e.FileKey);
                        correlation.ForgetObject(e.FileObject);
                    }
                };
                kernel.FileIODelete += e =>
                {
                    lock (gate)
                    {
                        correlation.Begin(FileIoOperation.Delete, e.ProcessID, e.ThreadID, e.IrpPtr, e.FileKey, e.FileObject, 0, e.TimeStamp.ToUniversalTime());
                    }
                };
                // Completion is matched to its Begin by IrpPtr and supplies the NT status.
                kernel.FileIOOperationEnd += e =>
                {
                    lock (gate)
                    {
                        correlation.End(e.IrpPtr, e.NtStatus, e.TimeStamp.ToUniversalTime());
                    }
                };

                // Running processes are seeded before processing starts, and "ready" is published
                // only after the handlers and seed are in place.
                correlation.SeedProcesses(ProcessNative.Enumerate(), DateTime.UtcNow);
                publish(new ProcessWire("ready") { SourceUtc = DateTime.UtcNow, Generation = generation, Capability = "fileio" });
                var stopped = stop.Token;
                // On cancellation this unblocks Source.Process so the processing task completes.
                using var registration = stopped.Register(() =>
                {
                    // A disposed-but-unstopped session may keep its buffer
                    // thread alive; Stop idempotently releases it.
                    try { session.Source.StopProcessing(); session.Stop(noThrow: false); } catch { }
                });
                // Process blocks until the source stops, so it gets a dedicated long-running
                // thread. CancellationToken.None ensures it always starts.
                var processing = Task.Factory.StartNew(
                    () => session.Source.Process(),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);
                long previousLost = 0;
                long previousDropped = 0;
                var clock = Stopwatch.StartNew();
                double previousSeconds = 0;
                while (!processing.IsCompleted)
                {
                    // On stop this throws OperationCanceledException, which the catch below treats
                    // as a normal exit.
                    await Task.Delay(250, stop.Token).ConfigureAwait(false);
                    DateTime emitted = DateTime.UtcNow;
                    double seconds = clock.Elapsed.TotalSeconds;
                    // The interval is floored at 1 ms so it is never zero.
                    double interval = Math.Max(0.001, seconds - previousSeconds);
                    previousSeconds = seconds;
                    long lost = session.EventsLost;
                    // New session losses since the last tick, clamped at zero, plus losses
                    // reported through takeLost. For example, previous 100, now 120 and takeLost 5
                    // give 25.
                    long delta = Math.Max(0, lost - previousLost) + takeLost();
                    previousLost = lost;
                    FileIoObservation[] ready;
                    long unresolved;
                    long dropped;
                    lock (gate)
                    {
                        ready = correlation.Drain(emitted, delta);
                        unresolved = correlation.Unresolved;
                        dropped = correlation.Dropped;
                    }
                    // Adds records the correlation dropped since the last tick; with
                    // previousDropped 3, dropped 7 and delta 25 this gives 29.
                    long unmatched = delta + dropped - previousDropped;
                    previousDropped = dropped;
                    if (unmatched > 0)
                    {
                        // Operation losses are also counted in Unresolved.
                        // Publish unaffected traces as one truthful gap.
                        publish(new ProcessWire("gap") { SourceUtc = emitted, Lost = unmatched, Error = "File I/O observations or correlations were lost; historical operations cannot be reconstructed.", Generation = generation, Capability = "fileio" });
                    }
                    // An empty batch still goes out each tick as a heartbeat that carries the
                    // interval and counters.
                    if (ready.Length == 0)
                    {
                        publish(new ProcessWire("fileio") { SourceUtc = emitted, Generation = generation, Capability = "fileio", IntervalSeconds = interval, FileIo = [], UnresolvedPaths = unresolved, DroppedRecords = dropped });
                    }
                    // Observations are sent at most 16 per message, and every chunk repeats the
                    // same timestamp and counters.
                    foreach (var chunk in ready.Chunk(16))
                    {
                        publish(new ProcessWire("fileio") { SourceUtc = emitted, Generation = generation, Capability = "fileio", IntervalSeconds = interval, FileIo = chunk, UnresolvedPaths = unresolved, DroppedRecords = dropped });
                    }
                    bool rebuild;
                    lock (gate)
                    {
                        // The correlation decides, from elapsed time, whether a rebuild is due;
                        // the enumeration itself runs outside the lock.
                        rebuild = correlation.TryBeginProcessRebuild(clock.Elapsed);
                    }
                    if (rebuild)
                    {
                        try
                        {
                            var sampledAt = DateTime.UtcNow;
                            (ProcessObservation[] processes, ThreadObservation[] threads) = ProcessNative.EnumerateWithThreads();
                            lock (gate)
                            {
                                correlation.SeedProcesses(processes, sampledAt, threads);
                            }
                        }
                        catch (Win32Exception)
                        {
                            // When enumeration fails, the rebuild started above is released
                            // instead of seeding partial data.
                            lock (gate)
                            {
                                correlation.AbandonProcessRebuild();
                            }
                        }
                    }
                }
                // Awaiting here surfaces any exception thrown by Process.
                await processing;
                // If processing ended without a stop request, the session died on its own and this
                // is reported as an error.
                if (!stop.IsCancellationRequested)
                {
                    throw new IOException("File I/O tracing ended unexpectedly.");
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Failures are published rather than rethrown, so the worker task completes
                // without faulting.
                publish(new ProcessWire("error") { SourceUtc = DateTime.UtcNow, Error = exception.Message, Generation = generation, Capability = "fileio" });
            }
            finally
            {
                session?.Dispose();
            }
        });
    }

    /// <summary>
    /// Cancels the worker, waits for it while ignoring any exception, and only then disposes the
    /// token source the worker was using.
    /// </summary>
    public async Task StopAsync()
    {
        stop.Cancel();
        try { await worker.ConfigureAwait(false); } catch { }
        stop.Dispose();
    }
}

/// <summary>
/// Maps kernel device paths such as \Device\HarddiskVolume3\x to drive-letter paths, using a table
/// built once from the logical drives present at construction.
/// </summary>
internal sealed class FileIoPathMapper
{
    private readonly (string Native, string Drive)[] volumes;

    public FileIoPathMapper()
    {
        var found = new List<(string, string)>();
        foreach (var drive in Directory.GetLogicalDrives())
        {
            // QueryDosDevice fills the buffer with a list of strings separated by nulls, and only
            // the first, the current target, is kept.
            var target = new StringBuilder(32 * 1024);
            // drive[..2] turns "C:\" into the device name "C:".
            if (QueryDosDevice(drive[..2], target, target.Capacity) > 0)
            {
                found.Add((target.ToString().Split('\0')[0], drive[..2]));
            }
        }
        // Longer device names come first, so the most specific target is tried before any shorter
        // one.
        volumes = found.OrderByDescending(x => x.Item1.Length).ToArray();
    }

    /// <summary>
    /// Strips a leading \??\ and then replaces a matching device prefix with its drive. With C:
    /// mapped from \Device\HarddiskVolume3, \Device\HarddiskVolume3\a.txt becomes C:\a.txt and the
    /// bare device becomes "C:". Unknown paths are returned with only the \??\ removed.
    /// </summary>
    public string Map(string path)
    {
        if (path.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            path = path[4..];
        }
        foreach (var (native, drive) in volumes)
        {
            if (path.Equals(native, StringComparison.OrdinalIgnoreCase))
            {
                return drive;
            }
            // The trailing backslash in the test keeps one device name from matching a longer one
            // that merely starts with it.
            if (path.StartsWith(native + @"\", StringComparison.OrdinalIgnoreCase))
            {
                return drive + path[native.Length..];
            }
        }
        return path;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDevice(string name, StringBuilder target, int size);
}
