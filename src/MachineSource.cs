namespace BrariVo;

/// <summary>
/// The application's one machine collector: once started it samples the machine every clock
/// second on its own thread, unless paused, and publishes the snapshot the Performance panels,
/// recipes and demand read. Paused keeps the last snapshot and takes no readings.
/// </summary>
public sealed class MachineSource : IDisposable
{
    private readonly MachineSampler sampler = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private MachineSnapshot snapshot = MachineSnapshot.Empty;
    private Task? worker;
    private volatile bool paused;
    private bool disposed;

    public bool Paused
    {
        get => paused;
        set => paused = value;
    }

    /// <summary>Whether any view shows a per-processor grid, the only reader of the processor rings.</summary>
    public bool ProcessorHistoryWanted
    {
        get => sampler.ProcessorHistory;
        set => sampler.ProcessorHistory = value;
    }

    public MachineSnapshot Snapshot => Volatile.Read(ref snapshot);

    public void Start()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            worker ??= Task.Run(SampleLoop);
        }
    }

    private async Task SampleLoop()
    {
        while (!lifetime.IsCancellationRequested)
        {
            if (!paused)
            {
                // The long-lived collector also looks for devices added since the last inventory.
                sampler.Sample(DateTime.UtcNow, machine: true);
                Volatile.Write(ref snapshot, sampler.Build());
            }
            // The next sample falls just after the next clock second, so each second gets one.
            int wait = 1000 - DateTime.UtcNow.Millisecond + 5;
            try { await Task.Delay(wait, lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        Task? running;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            running = worker;
        }
        lifetime.Cancel();
        // The loop is awaited before the sampler's counters are closed under it.
        try { running?.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        sampler.Dispose();
        lifetime.Dispose();
    }
}
