namespace BrariVo;

/// <summary>
/// One lease-counted analysis feed per live folder. Several panels on the same
/// normalized root share it; descendants remain inside the containing volume.
/// </summary>
/// <remarks>
/// A 15-second zero-lease grace lets a tab closed and reopened by accident keep
/// its index; the oldest unused root is evicted only when the central 4-root cap
/// is full.
/// </remarks>
public sealed class DiskSourcePool(string runtimeDirectory) : IDisposable
{
    public const int MaxRoots = 4;

    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(15);

    /// <summary>Invoked after an evicted feed leaves the central registry but
    /// before its asynchronous cancellation. The app uses this to fail closed
    /// any panel still bound to that source instead of letting its GPU worker
    /// retry a disposed feed indefinitely.</summary>
    public Action<DiskSource>? BeforeDispose { get; set; }
    // Test seams must be installed before Acquire; each new feed copies them
    // when it is constructed.
    internal Func<Task>? TestBeforeStart { get; set; }
    internal Action? TestSnapshotRead { get; set; }

    public ScanBudget Budget => scanBudget;

    public readonly record struct OpenRoot(
        string Root, int Refs, bool InGrace, DiskStatus Status);

    private sealed class Entry(DiskSource source, string root)
    {
        public DiskSource Source { get; } = source;
        public string Root { get; } = root;
        public int Refs;
        public DateTime? ReleasedUtc;
        public DateTime UsedUtc = DateTime.UtcNow;
    }

    private readonly object gate = new();
    private readonly ScanBudget scanBudget = new(2);
    private readonly Dictionary<string, Entry> entries = new(StringComparer.OrdinalIgnoreCase);
    private bool disposed;

    public int OpenCount
    { get { lock (gate) return entries.Count; } }

    internal bool Disposed
    { get { lock (gate) return disposed; } }

    public DiskLease Acquire(string root)
    {
        root = Paths.Normalize(root);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!entries.TryGetValue(root, out var entry))
            {
                if (entries.Count >= MaxRoots)
                {
                    // Only zero-lease entries can be evicted; the least recently acquired one goes
                    // first, even if it is still inside its grace period.
                    var unused = entries.Values.Where(e => e.Refs == 0)
                        .OrderBy(e => e.UsedUtc).FirstOrDefault();
                    // Every open root holds a lease, so a fifth root is refused rather than
                    // cancelling a source a panel still uses.
                    if (unused is null) throw new InvalidOperationException(
                        $"At most {MaxRoots} folders can be open across tabs. " +
                        "Close a map panel or change its folder first.");
                    Evict(unused);
                }
                // The test seams are copied now, so changing them later affects only feeds created
                // afterwards.
                entry = new Entry(new DiskSource(runtimeDirectory, scanBudget) {
                    TestBeforeStart = TestBeforeStart,
                    TestSnapshotRead = TestSnapshotRead
                }, root);
                entries[root] = entry;
            }

            entry.Refs++;
            entry.ReleasedUtc = null;
            entry.UsedUtc = DateTime.UtcNow;
            return new DiskLease(this, entry.Source, root);
        }
    }

    internal void Release(DiskLease lease)
    {
        lock (gate)
        {
            // A lease whose root was evicted and reopened must not decrement the new entry; the
            // source identity check makes that lease a no-op.
            if (!entries.TryGetValue(lease.Root, out var entry) ||
                !ReferenceEquals(entry.Source, lease.Source)) return;
            // Clamped at zero so an extra release cannot drive the count negative.
            entry.Refs = Math.Max(0, entry.Refs - 1);
            // Starts the grace clock; Acquire clears it again when the root is reused.
            if (entry.Refs == 0) entry.ReleasedUtc = DateTime.UtcNow;
        }
    }

    public bool TryGet(string root, out DiskSource? source)
    {
        lock (gate)
            if (entries.TryGetValue(Paths.Normalize(root), out var entry))
            { source = entry.Source; return true; }
        source = null;
        return false;
    }

    /// <summary>Finds the deepest open root containing <paramref name="path"/>.</summary>
    public DiskSource? Containing(string path)
    {
        lock (gate)
            return entries.Values
                .Where(e => Paths.Under(path, e.Root))
                .OrderByDescending(e => e.Root.Length)
                .Select(e => e.Source)
                .FirstOrDefault();
    }

    public IReadOnlyList<OpenRoot> Snapshot()
    {
        lock (gate)
            return entries.Values.Select(e =>
                new OpenRoot(e.Root, e.Refs, e.Refs == 0, e.Source.Status)).ToArray();
    }

    /// <summary>Evicts unused roots after the grace period. Pass
    /// <see cref="DateTime.UtcNow"/>; the parameter keeps tests deterministic.
    /// Eviction is rechecked under the same lock as async reacquisition, so a
    /// root opened after the snapshot is never cancelled merely because an
    /// earlier snapshot had observed zero leases.</summary>
    public void Sweep(DateTime now)
    {
        List<Entry> expired;
        lock (gate)
            expired = entries.Values
                .Where(e => e.Refs == 0 && e.ReleasedUtc is { } t && now - t >= Grace)
                .ToList();
        foreach (var root in expired)
        {
            // Each entry is rechecked under its own lock, because Acquire may have reused it or
            // Evict may have replaced it since the first pass.
            lock (gate)
            {
                if (entries.TryGetValue(root.Root, out var current) &&
                    ReferenceEquals(current, root) && current.Refs == 0)
                    Evict(root);
            }
        }
    }

    private void Evict(Entry entry)
    {
        entries.Remove(entry.Root);
        // Called while the gate is held, so the callback must not call back into the pool.
        try { BeforeDispose?.Invoke(entry.Source); } catch { /* shutdown/UI race */ }
        entry.Source.Cancel();
        entry.Source.Dispose();
    }

    public void Dispose()
    {
        List<Entry> snapshot;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Entries are taken and cleared under the lock, so callbacks and disposal run outside
            // it and a concurrent Acquire fails on the disposed flag.
            snapshot = entries.Values.ToList();
            entries.Clear();
        }
        foreach (var entry in snapshot)
        {
            try { BeforeDispose?.Invoke(entry.Source); } catch { /* shutdown/UI race */ }
            // Every source is cancelled before any is disposed, so no scan keeps waiting on a
            // sibling that has already been torn down.
            entry.Source.Cancel();
        }
        // The shared budget is still alive until every feed has completed its
        // cancellation path. Disposing it first would strand a scan in WaitAsync.
        foreach (var entry in snapshot) entry.Source.Dispose();
        scanBudget.Dispose();
    }
}

/// <summary>Releasable link to a pooled <see cref="DiskSource"/>.</summary>
public sealed class DiskLease : IDisposable
{
    private readonly DiskSourcePool pool;
    private bool released;
    public DiskSource Source { get; }
    public string Root { get; }

    internal DiskLease(DiskSourcePool pool, DiskSource source, string root)
    {
        this.pool = pool;
        Source = source;
        Root = root;
    }

    public void Dispose()
    {
        // Repeated Dispose calls release only one lease.
        if (released) return;
        released = true;
        pool.Release(this);
    }
}
