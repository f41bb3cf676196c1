namespace BrariVo;

/// <summary>The pool behind every live disk open, against real roots. A root maps to one shared source (source
/// path only, never a metadata switch); a root contained by an open one resolves to it; concurrent acquisition
/// yields one open; a busy source cannot be evicted live, a fifth root is refused while every source is referenced,
/// and a root's background scans can never spend more than the global budget of two at once.</summary>
public static class DiskSourcePoolTests {
    public static async Task RunAsync(string runtime) {
        int checks = 0;
        void Expect(bool value, string detail) {
            if (!value) { throw new InvalidOperationException("Disk source pool: " + detail); }
            checks++;
        }
        // A fresh GUID directory keeps concurrent or repeated runs from sharing roots or caches.
        string owned = Path.Combine(runtime, "disk-pool-" + Guid.NewGuid().ToString("N"));
        string[] roots = Enumerable.Range(0, 5).Select(i => Path.Combine(owned, "root" + i)).ToArray();
        foreach (var r in roots) {
            Directory.CreateDirectory(r);
            File.WriteAllText(Path.Combine(r, "a.txt"), "a");
        }

        try {
            var captured = new List<string>();
            var pool = new DiskSourcePool(Path.Combine(owned, "cache")) {
                BeforeDispose = source => captured.Add(source.Status.Root!),
            };
            using (pool) {
                // The same root in another spelling is one source with two leases; a different root is never its child.
                var first = pool.Acquire(roots[0]);
                // Lower-casing the root and adding a trailing separator must still land on the
                // same source, so the pool's key has to ignore case and trailing separators.
                var sameRoot = pool.Acquire(roots[0].ToLowerInvariant() + "\\");
                Expect(ReferenceEquals(first.Source, sameRoot.Source) && pool.OpenCount == 1 && pool.Snapshot()[0].Refs == 2,
                    "the same root, in any spelling, is one shared source with two references");

                await first.Source.OpenAsync(roots[0]);
                await WaitUntil(() => first.Source.Status.Phase == "Live", "shared source scans");
                Expect(pool.TryGet(roots[0], out var byRoot) && ReferenceEquals(byRoot, first.Source), "an open root can be looked up");
                Expect(ReferenceEquals(pool.Containing(Path.Combine(roots[0], "a.txt")), first.Source) && pool.Containing(roots[1]) == null,
                    "a path resolves to the open root that contains it");

                // A store never blocks the UI's windows into the live source: Status, the list and Revision stay answerable throughout.
                var beforeStore = first.Source.Status;
                using var held = new ManualResetEventSlim();
                using var release = new ManualResetEventSlim();
                // The store runs on another thread and calls back once it is inside.
                // release.Wait(5000) caps the hold, so the test cannot hang if a read below
                // blocks.
                var store = Task.Run(() => first.Source.TestHoldStore(() => { held.Set(); release.Wait(5000); }));
                // This waits until the store is actually held before timing, so the reads below
                // happen under the store.
                held.Wait(5000);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var duringStore = first.Source.Status;
                var listed = pool.Snapshot();
                var revision = first.Source.Revision;
                // The time is taken before release.Set, so the 200 ms limit covers only reads made
                // while the store is still held.
                var storeMs = watch.Elapsed.TotalMilliseconds;
                release.Set();
                await store;
                Expect(storeMs < 200 && duringStore.Files == beforeStore.Files && duringStore.Bytes == beforeStore.Bytes
                    && duringStore.Entries == beforeStore.Entries && listed.Count == 1 && revision > 0,
                    $"a held store never makes Status, the pool's list or Revision wait ({storeMs:0} ms)");

                // Releasing twice counts once; the source stays (readable) through the grace period, is revived by a
                // new lease, and the next sweep after the grace period disposes it, capturing its history first.
                first.Dispose();
                // The second Dispose must be a no-op; Refs drops from 2 to 1, not to 0.
                first.Dispose();
                Expect(pool.Snapshot()[0].Refs == 1, "releasing a lease twice counts once");
                sameRoot.Dispose();
                Expect(pool.OpenCount == 1 && pool.Snapshot()[0].InGrace && sameRoot.Source.Status.Phase == "Live",
                    "the last release keeps the source readable during the grace period");
                // The sweep is handed a future clock instead of waiting out the real grace period.
                // Half of Grace is still inside it.
                pool.Sweep(DateTime.UtcNow + DiskSourcePool.Grace / 2);
                Expect(pool.OpenCount == 1, "a sweep inside the grace period keeps the source");
                var revived = pool.Acquire(roots[0]);
                Expect(ReferenceEquals(revived.Source, sameRoot.Source) && !pool.Snapshot()[0].InGrace,
                    "acquiring during the grace period revives the same source");
                revived.Dispose();
                // Grace plus one second is safely past the deadline, so the sweep must dispose the
                // source and call BeforeDispose once, with roots[0].
                pool.Sweep(DateTime.UtcNow + DiskSourcePool.Grace + TimeSpan.FromSeconds(1));
                Expect(pool.OpenCount == 0 && captured.SequenceEqual(new[] { roots[0] }),
                    "a sweep after the grace period disposes the source, capturing its history first");

                // The pool holds four distinct roots; a fifth request is refused rather than evicting a busy source,
                // and an unreferenced one makes room.
                var leases = roots.Take(4).Select(pool.Acquire).ToList();
                Expect(pool.OpenCount == 4, "four distinct roots can be open");
                bool refused = false;
                try { pool.Acquire(roots[4]); } catch (InvalidOperationException) { refused = true; }
                Expect(refused && pool.OpenCount == 4, "a fifth root is refused while all four are referenced");
                leases[1].Dispose();
                var fifth = pool.Acquire(roots[4]);
                // roots[1] was only acquired, never opened, so its eviction adds nothing to
                // captured.
                Expect(pool.OpenCount == 4 && !pool.TryGet(roots[1], out _) && !captured.Contains(roots[1]),
                    "a fifth root evicts the unreferenced one (never-opened sources have no root to capture)");
                fifth.Dispose();
                foreach (var l in leases) { l.Dispose(); }

                // Background scans are budgeted: three roots opened together never run three at once.
                var bigRoots = Enumerable.Range(0, 3).Select(i => Path.Combine(owned, "big" + i)).ToArray();
                foreach (var r in bigRoots) {
                    // Each root gets 40 directories of 60 files, 2400 files in all. That makes
                    // each scan last long enough for overlap between the three to be observable.
                    for (int d = 0; d < 40; d++) {
                        var sub = Path.Combine(r, "d" + d);
                        Directory.CreateDirectory(sub);
                        for (int f = 0; f < 60; f++) { File.WriteAllText(Path.Combine(sub, f + ".txt"), "x"); }
                    }
                }
                using var budgeted = new DiskSourcePool(Path.Combine(owned, "cache2"));
                var busy = bigRoots.Select(budgeted.Acquire).ToList();
                int peakScanning = 0;
                bool queuedSeen = false;
                var opens = busy.Select(l => l.Source.OpenAsync(l.Root)).ToList();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Phases are polled every 5 ms for up to 15 seconds. A scan shorter than the poll
                // interval can be missed, which is why peakScanning only needs to reach 1.
                while (sw.ElapsedMilliseconds < 15000 && !busy.All(l => l.Source.Status.Phase == "Live")) {
                    var phases = busy.Select(l => l.Source.Status.Phase).ToArray();
                    peakScanning = Math.Max(peakScanning, phases.Count(p => p == "Scanning"));
                    queuedSeen |= phases.Contains("Queued");
                    await Task.Delay(5);
                }
                await Task.WhenAll(opens);
                // Budget.Peak is the authoritative concurrency count and must stay between 1 and
                // 2. queuedSeen only appears in the message and is not asserted, since timing may
                // never show a Queued phase.
                Expect(busy.All(l => l.Source.Status.Phase == "Live") && budgeted.Budget.Peak is >= 1 and <= 2 && peakScanning >= 1,
                    $"at most two scans run at once across the pool (budget peak {budgeted.Budget.Peak}, labels seen {peakScanning}, queued {queuedSeen})");
                foreach (var l in busy) { l.Dispose(); }
            }
        } finally {
            // Only IOException is swallowed, so a leftover file cannot mask the test's own result.
            // Other exceptions still propagate.
            try { Directory.Delete(owned, true); } catch (IOException) { }
        }
        Console.WriteLine($"PASS {checks} disk source pool checks.");
    }

    /// <summary>
    /// This polls every 25 ms and throws TimeoutException after 15 seconds, so a stalled scan fails
    /// the run instead of hanging it.
    /// </summary>
    static async Task WaitUntil(Func<bool> condition, string detail) {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!condition()) {
            if (sw.ElapsedMilliseconds > 15000) { throw new TimeoutException("Disk source pool: " + detail); }
            await Task.Delay(25);
        }
    }
}
