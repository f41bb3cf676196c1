/*
 * Tracks processes by feeding one shared ProcessTable from three sources under a single gate lock.
 * A loop enumerates processes every 500 ms, a loop samples GPU counters, and the tracing
 * coordinator raises observation events. StartAsync creates the cancellation source and a fresh
 * table, launches both loops and enables tracing. StopAsync cancels, disables tracing and waits
 * for the loops. While stopped, queries return empty results and events are ignored.
 */
namespace BrariVo;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class ProcessSource : IDisposable
{
    private readonly TracingCoordinator tracing;
    /// <summary>
    /// The coordinator is disposed here only when this constructor created it.
    /// </summary>
    private readonly bool ownsTracing;
    private readonly object gate = new();
    /// <summary>
    /// A non-null run is the running flag that Snapshot, ResolveProcess, RetryElevated and
    /// OnObservation check.
    /// </summary>
    private CancellationTokenSource? run;
    private Task? polling;
    private Task? gpuPolling;
    private ProcessTable table = new(0);
    private bool disposed;
    /// <summary>
    /// The last enumeration failure; a successful pass clears it, and Snapshot reports it ahead of
    /// the tracing error.
    /// </summary>
    private string? pollingError;

    public ProcessSource(string runtimeDirectory, TracingCoordinator? tracing = null)
    {
        _ = runtimeDirectory;
        ownsTracing = tracing is null;
        this.tracing = tracing ?? new TracingCoordinator();
        this.tracing.Observation += OnObservation;
    }

    public Task StartAsync(bool requestElevation = true)
    {
        CancellationToken token;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A repeated start leaves the running loops alone but still enables tracing again
            // below.
            if (run is null)
            {
                run = new CancellationTokenSource();
                // The new table carries LastActivityId forward, so activity ids keep increasing
                // across restarts.
                table = new ProcessTable(table.LastActivityId);
                token = run.Token;
                polling = Task.Run(() => PollAsync(token));
                gpuPolling = Task.Run(() => PollGpuAsync(token));
            }
        }
        return tracing.SetProcessEnabledAsync(true, requestElevation);
    }

    public async Task StopAsync()
    {
        Task? worker;
        Task? gpuWorker;
        CancellationTokenSource? stopped;
        lock (gate)
        {
            // Clearing run under the lock makes events and queries treat the source as stopped at
            // once.
            stopped = run;
            run = null;
            stopped?.Cancel();
            worker = polling;
            gpuWorker = gpuPolling;
            polling = gpuPolling = null;
        }
        await tracing.SetProcessEnabledAsync(false, false).ConfigureAwait(false);
        // Both loops take the gate to finish an iteration, so they are awaited only after the lock
        // is released.
        if (worker is not null)
        {
            try { await worker.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        if (gpuWorker is not null)
        {
            try { await gpuWorker.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        // The source is disposed only after both loops have ended, since they still hold its
        // token.
        stopped?.Dispose();
    }

    public void RetryElevated()
    {
        if (run is not null)
        {
            tracing.RetryElevated("process");
        }
    }

    public ProcessSnapshot Snapshot()
    {
        lock (gate)
        {
            if (run is null)
            {
                // A stopped snapshot keeps the table revision but reports no processes, no
                // activity, no error and zero lost.
                return new ProcessSnapshot(table.Revision, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Stopped", null, 0, null);
            }
            DateTime now = DateTime.UtcNow;
            // Lost counts add the coordinator's losses to those the table still has pending.
            return new ProcessSnapshot(table.Revision, table.Snapshot(now), table.Activities(), tracing.ProcessLive ? "Live process tracing" : "Limited process monitoring", pollingError ?? tracing.ProcessError, tracing.ProcessLost + table.PendingLost, table.History(now));
        }
    }

    public ProcessEntity? ResolveProcess(int pid, DateTime sourceUtc)
    {
        lock (gate)
        {
            return run is null ? null : table.Resolve(pid, sourceUtc);
        }
    }

    public WorldActivity[] DrainActivities()
    {
        lock (gate)
        {
            return table.DrainActivities();
        }
    }

    private async Task PollAsync(CancellationToken token)
    {
        bool initial = true;
        DateTime nextMetrics = DateTime.MinValue;
        while (!token.IsCancellationRequested)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // Enumeration runs every 500 ms, but metrics are requested only when the
                // one-second mark passes. The first pass, against MinValue, always includes them.
                bool includeMetrics = now >= nextMetrics;
                long cost = Stopwatch.GetTimestamp();
                ProcessObservation[] observations = ProcessNative.Enumerate(includeMetrics);
                if (includeMetrics)
                {
                    nextMetrics = now.AddSeconds(1.0);
                }
                lock (gate)
                {
                    // A stop during the unlocked enumeration must not write into the table, which
                    // the next start replaces.
                    if (!token.IsCancellationRequested)
                    {
                        // The first pass runs with emit false.
                        table.Reconcile(observations, now, emit: !initial);
                        pollingError = null;
                    }
                }
                initial = false;
                RunningCost.Work(RunningCost.Worker.Processes, cost);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                lock (gate)
                {
                    pollingError = "Process snapshot failed: " + error.Message;
                }
            }
            try
            {
                await Task.Delay(500, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Samples the GPU engine counters once a second and ties them to the live identities whose
    /// start time is read again for the sample, so a reused pid never inherits usage. A failed
    /// sample marks every identity's GPU reading unknown with the reason; without the counter
    /// library at all the sampling ends there.
    /// </summary>
    private async Task PollGpuAsync(CancellationToken token)
    {
        using var sampler = new GpuSampler();
        while (!token.IsCancellationRequested)
        {
            GpuSampleBatch batch;
            bool unavailable = false;
            try
            {
                batch = sampler.Collect();
            }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
            {
                batch = new GpuSampleBatch(DateTime.UtcNow, null, [], false, "GPU counters unavailable: " + error.Message);
                unavailable = true;
            }
            GpuProcessIdentity[] identities;
            lock (gate)
            {
                identities = token.IsCancellationRequested ? [] : table.GpuIdentities();
            }
            // Start times are read only for pids that are both tracked and present in the batch,
            // each pid once. The read happens outside the lock.
            HashSet<int> sampled = batch.Counters.Select(c => c.Pid).ToHashSet();
            Dictionary<int, DateTime?> starts = identities.Select(i => i.Pid).Where(sampled.Contains).Distinct()
                .ToDictionary(pid => pid, ProcessNative.ReadStartedUtc);
            var measurements = GpuSampler.Associate(batch, identities, starts);
            lock (gate)
            {
                if (!token.IsCancellationRequested)
                {
                    // The measurements are stamped with the current time, not the batch time.
                    table.ApplyGpu(measurements, DateTime.UtcNow);
                }
            }
            if (unavailable)
            {
                break;
            }
            try
            {
                await Task.Delay(1000, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private void OnObservation(ProcessWire message)
    {
        // Messages for other capabilities, and any message arriving while stopped, are ignored.
        if (message.Capability != "process")
        {
            return;
        }
        lock (gate)
        {
            if (run is null)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            switch (message.Type)
            {
                case "start":
                    if (message.Entry is not null)
                    {
                        // Traced starts emit activity, while traced snapshots reconcile silently
                        // using the message's source time.
                        table.Upsert(message.Entry, now, message.SourceUtc, emit: true);
                    }
                    break;
                case "stop":
                    table.Stop(message.Pid, message.StartedUtc, message.SourceUtc, now);
                    break;
                case "snapshot":
                    if (message.Entries is not null)
                    {
                        table.Reconcile(message.Entries, message.SourceUtc, emit: false);
                    }
                    break;
                case "gap":
                    // A gap without an error text gets a default reason.
                    table.Gap(now, message.Error ?? "Process observations were lost; reconciling.");
                    break;
            }
        }
    }

    internal static bool Authenticate(ProcessWire hello, string? expectedToken, uint actualPid, int expectedPid)
    {
        return TracingCoordinator.Authenticate(hello, expectedToken, actualPid, expectedPid);
    }

    public void Dispose()
    {
        // A second Dispose does nothing. The first blocks on StopAsync before unsubscribing and
        // releasing an owned coordinator.
        if (disposed)
        {
            return;
        }
        disposed = true;
        StopAsync().GetAwaiter().GetResult();
        tracing.Observation -= OnObservation;
        if (ownsTracing)
        {
            tracing.Dispose();
        }
    }
}
