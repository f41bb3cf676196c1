/*
 * Checks that ordered search views and SearchOrderCache behave correctly under contention. A test
 * hook holds one view's order build open. Meanwhile a second view, whose token expires after 25
 * ms, must end in cancellation instead of waiting for that build. A pinned cache entry must then
 * survive a reservation of the full 256 MiB bound. Finally, 128 rounds race eviction against
 * reservation, and the byte counter must stay inside that bound and be fully released at the end.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace BrariVo {
    internal static class SearchOrderConcurrencyTests {
        internal static void Run() {
            var first = new VolumeIndex("X:\\", 5);
            first.Build(each => { for (int i = 0; i < 100; i++) each(new UsnEntry(1000 + (ulong)i, 5, "owned-" + i, false, 0, 0, 0, 0)); });
            using (var building = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim()) {
                // Signals that the owner's build has begun, then blocks it until release; the
                // 5-second limit stops a broken test from hanging.
                first.OrderBuildStartedForTests = () => {
                    building.Set();
                    if (!release.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("Owned order builder was not released.");
                };
                var owner = Task.Run(() => {
                    using (first.OpenOrdered(new("*", SearchSort.Name, true, 0, 300), false, CancellationToken.None)) { }
                });
                bool cancelled = false;
                try {
                    if (!building.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("Owned order preparation did not start.");
                    using (var cancellation = new CancellationTokenSource(25)) {
                        // The inner task must finish within 1 s and must have seen its own token's
                        // cancellation.
                        if (!Task.Run(() => {
                            try { using (first.OpenOrdered(new("*", SearchSort.Modified, true, 0, 300), false, cancellation.Token)) { } }
                            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { cancelled = true; }
                        }).Wait(TimeSpan.FromSeconds(1)) || !cancelled)
                            throw new TimeoutException("A second view could not cancel while another view prepared its order.");
                    }
                } finally {
                    // Released in finally so the owner finishes even after a failed check, and
                    // awaited so its exceptions surface before the hook is cleared.
                    release.Set();
                    owner.GetAwaiter().GetResult();
                    first.OrderBuildStartedForTests = null;
                }
            }
            SearchOrderCache.Reservation? pinnedReservation = SearchOrderCache.Reserve(1048576);
            if (pinnedReservation == null) throw new InvalidOperationException("Could not reserve owned order fixture.");
            var pinned = new SearchOrderCache.Entry<byte[]>(new byte[] { 1, 2, 3 }, pinnedReservation);
            using (var reader = pinned.Pin()) {
                // While the 1 MiB entry is pinned, a 268435456-byte (256 MiB) request must be
                // refused rather than satisfied by evicting it.
                using (SearchOrderCache.Reservation? pressure = SearchOrderCache.Reserve(268435456)) {
                    if (pressure != null || !reader.Value.SequenceEqual(new byte[] { 1, 2, 3 }))
                        throw new InvalidOperationException("Memory pressure evicted a live order reader or exceeded its bound.");
                }
            }
            pinned.Evict();
            for (int round = 0; round < 128; round++) {
                SearchOrderCache.Reservation? retainedReservation = SearchOrderCache.Reserve(1048576) ?? throw new InvalidOperationException("Owned order fixture could not reserve its bounded storage.");
                var retained = new SearchOrderCache.Entry<byte[]>(new byte[] { 4, 5, 6 }, retainedReservation);
                using (var start = new ManualResetEventSlim()) {
                    // Both tasks wait on start, so eviction and reservation begin together.
                    var retire = Task.Run(() => { start.Wait(); retained.Evict(); });
                    var pressure = Task.Run(() => { start.Wait(); using var _ = SearchOrderCache.Reserve(268435456); });
                    start.Set();
                    if (!Task.WaitAll(new[] { retire, pressure }, TimeSpan.FromSeconds(5)))
                        throw new TimeoutException("Concurrent order retirement and allocation did not complete.");
                    // Evicting again after the race covers the order in which the reservation won,
                    // and must not release the 1 MiB twice.
                    retained.Evict();
                    long stored = SearchOrderCache.Bytes;
                    if (stored < 0 || stored > 268435456) throw new InvalidOperationException("Concurrent order storage accounting escaped its bounds.");
                }
            }
            // Succeeds only if every round gave back its 1 MiB.
            using (SearchOrderCache.Reservation? retainedPressure = SearchOrderCache.Reserve(268435456))
                if (retainedPressure == null) throw new InvalidOperationException("Order retirement leaked retained storage.");
            Console.WriteLine("PASS pinned-order, cancelled preparation wait and concurrent eviction/reservation checks.");
        }
    }
}
