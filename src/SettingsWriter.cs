namespace BrariVo;

/// <summary>Coalesces bounded bursts of state changes into a dedicated, serialized persistence worker.</summary>
internal sealed partial class SettingsWriter : IDisposable
{
    private readonly object gate = new(), writeGate = new();
    private readonly CancellationTokenSource stop = new();
    private Task? worker;
    private (UserSettings, WorkspaceState)? pending;
    private DateTime firstRequest, lastRequest;
    private string runtime;
    private Action<string> report;
    internal Action? TestBeforeWrite;

    public SettingsWriter(string runtime, Action<string> report)
    { this.runtime = runtime; this.report = report; }

    /// <summary>
    /// Records the latest settings/workspace pair. Clones are taken synchronously so
    /// callers can immediately continue mutating their live objects.
    /// </summary>
    public void Request(UserSettings settings, WorkspaceState workspace)
    {
        lock (gate)
        {
            if (stop.IsCancellationRequested)
                return;
            (UserSettings, WorkspaceState) snapshot;
            // Locking the workspace while copying keeps the snapshot from mixing two versions of
            // it; callers that change it must hold the same lock.
            lock (workspace)
                snapshot = (settings.Copy(), workspace.Copy());
            // The first request of a burst starts the one-second ceiling, so a steady stream of
            // changes still gets written at least once a second.
            if (pending is null)
                firstRequest = DateTime.UtcNow;
            lastRequest = DateTime.UtcNow;
            pending = snapshot;
            // One worker is started on the first request and then reused; it polls until disposal
            // instead of exiting when idle.
            worker ??= Task.Run(RunAsync);
        }
    }

    private async Task RunAsync()
    {
        try
        {
            while (true)
            {
                // Cancellation during this delay ends the loop through the
                // OperationCanceledException handler below, which is how Dispose stops the worker.
                await Task.Delay(100, stop.Token).ConfigureAwait(false);
                bool write;
                // A write happens after 250 ms of quiet or 1 s after the burst began. With changes
                // every 200 ms from t=0, the quiet rule never fires, and the write comes at about
                // t=1.0 to 1.1 s.
                lock (gate)
                    write = pending is not null
                        && (DateTime.UtcNow - lastRequest >= TimeSpan.FromMilliseconds(250)
                            || DateTime.UtcNow - firstRequest >= TimeSpan.FromSeconds(1));
                if (write)
                    Flush();
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Writes the newest queued snapshot now, if there is one. Writes never overlap, and a request
    /// made while one is being written waits for the next flush instead of blocking its caller.
    /// </summary>
    public void Flush()
    {
        lock (writeGate)
        {
            (UserSettings Settings, WorkspaceState Workspace) snapshot;
            lock (gate)
            {
                if (pending is not { } next)
                    return;
                snapshot = next;
                pending = null;
            }
            try
            {
                TestBeforeWrite?.Invoke();
                snapshot.Settings.Save(runtime);
                snapshot.Workspace.Save(runtime);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                report("Settings could not be saved: " + ex.Message);
            }
        }
    }

    /// <summary>Stops and joins the worker, then writes the newest queued snapshot once.</summary>
    public void Dispose()
    {
        stop.Cancel();
        // Joining first means the final Flush never runs alongside a worker flush.
        worker?.GetAwaiter().GetResult();
        // This catches a snapshot queued less than 250 ms before disposal, which the worker would
        // not yet have written.
        Flush();
        stop.Dispose();
    }
}
