/*
 * Caps concurrent scans with a semaphore of Slots permits and records the highest concurrency
 * reached. Each EnterAsync must be paired with one Leave.
 */
namespace BrariVo;

public sealed class ScanBudget : IDisposable
{
    readonly SemaphoreSlim slots;
    int active, peak;
    public ScanBudget(int slots) { Slots = slots; this.slots = new(slots, slots); }
    public int Slots { get; }
    public int Peak => Volatile.Read(ref peak);
    public async Task EnterAsync(CancellationToken token)
    {
        await slots.WaitAsync(token).ConfigureAwait(false);
        var now = Interlocked.Increment(ref active);
        int was, high;
        // Compare-and-swap loop that raises peak only when now exceeds it, and retries if another
        // thread changed peak in between.
        do { high = Volatile.Read(ref peak); was = high; } while (now > high && Interlocked.CompareExchange(ref peak, now, was) != was);
    }
    public void Leave() { Interlocked.Decrement(ref active); slots.Release(); }
    public void Dispose() => slots.Dispose();
}
