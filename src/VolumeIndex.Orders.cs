using System.Diagnostics;

namespace BrariVo;

public sealed partial class VolumeIndex
{
    /// <summary>Folder moves an order takes in before it is made again.</summary>
    const int MovedFolderLimit = 128;

    /// <summary>Whole-drive orders made.</summary>
    public long OrderBuilds { get; private set; }
    /// <summary>Orders that would fit the order cache, but not beside what it holds now; the page streams.</summary>
    public long OrdersDeferred { get; private set; }
    /// <summary>Orders too big for the order cache even empty; they are not tried again for a while.</summary>
    public long OrdersRefused { get; private set; }
    /// <summary>Estimates of what an order and its folder paths take.</summary>
    public long PathEstimates { get; private set; }
    /// <summary>The folders the last order looked through for rows under a moved folder.</summary>
    public int MovedRowsFoldersKept { get; private set; }
    /// <summary>The rows the last order found under moved folders.</summary>
    public int MovedRowsKept { get; private set; }
    public long MovedRowsScans { get; private set; }
    public double MovedRowsLongestLockMs { get; set; }
    /// <summary>Folders an order may look through for moved rows; past that it is made again.</summary>
    public int MovedFolderScanLimit { get; set; } = 262144;
    /// <summary>The largest order this index makes.</summary>
    public long OrderCacheLimit { get; set; } = SearchOrderCache.Limit;
    /// <summary>How long an order refused for its size is not estimated again, unless the file table is read again.</summary>
    public TimeSpan OrderRefusalHeld { get; set; } = TimeSpan.FromMinutes(10);

    internal Action? OrderBuildStartedForTests { get; set; }
    internal Action? MovedRowsScannedForTests { get; set; }

    readonly Dictionary<string, SearchOrderCache.Entry<WholeOrder>> wholeOrders = [];
    readonly Dictionary<string, (DateTime At, long Built)> refusals = [];
    /// <summary>One order is made at a time; a search waiting for it can still be cancelled.</summary>
    readonly SemaphoreSlim ordering = new(1, 1);
    static long generations;

    /// <summary>
    /// Every row of the drive in one order, as the rows stood at change <see cref="Seq"/>. Rows changed
    /// since are read from the change log, and rows whose folder moved are found through the folders the
    /// order's rows are in; both are merged back in at their current places.
    /// </summary>
    internal sealed class WholeOrder(OrderSpec spec, int[] rows, long seq, long built)
    {
        public readonly OrderSpec Spec = spec;
        public readonly int[] Rows = rows;
        public readonly long Seq = seq, Built = built, Generation = Interlocked.Increment(ref generations);
        public long MovedSeq = seq;
        public int Moves;
        public readonly HashSet<ulong> MovedFolders = [], MovedParents = [];
        public HashSet<ulong>? Folders;
        /// <summary>Replaced rather than changed, so a cursor keeps the set it was opened with.</summary>
        public HashSet<int> MovedRows = [];
    }

    /// <summary>
    /// Opens a reader of this drive's matches in the request's order, from a whole-drive order with the
    /// changes since merged in. Null when the order cannot be had now (no room for it, or refused for its
    /// size). A position from an earlier page resumes where it stopped; one from another order or read of
    /// the file table throws <see cref="SearchOrderExpiredException"/>.
    /// </summary>
    internal OrderedCursor? OpenOrdered(SearchRequest request, bool dates, CancellationToken cancellation,
        long generation = -1, int basePosition = 0, int overlayPosition = 0, long built = -1)
    {
        request = request.Normalize();
        for (var attempt = 0; attempt < 4; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            OrderSpec spec;
            SearchOrderCache.Lease<WholeOrder>? lease;
            lock (gate)
            {
                if (built >= 0 && built != this.built) throw new SearchOrderExpiredException();
                spec = SpecOf(request, dates);
                lease = Pinned(spec);
            }
            lease ??= MakeOrder(spec, cancellation);
            if (lease is null) return null;
            var order = lease.Value;
            if (generation >= 0 && generation != order.Generation)
            {
                lease.Dispose();
                throw new SearchOrderExpiredException();
            }
            if (CatchUpMoves(order))
            {
                var probe = new Selection("", request, 0, 0, false);
                List<RowKey>? overlay;
                HashSet<int> moved;
                lock (gate) overlay = Overlay(order, probe, out moved);
                if (overlay is not null)
                    return new OrderedCursor(this, lease, order, overlay, moved, probe, dates, basePosition, overlayPosition);
            }
            // Too much moved, or the change log no longer reaches back to the order: it is made again.
            lease.Dispose();
            Drop(order);
            if (generation >= 0) throw new SearchOrderExpiredException();
        }
        return null;
    }

    SearchOrderCache.Lease<WholeOrder>? Pinned(OrderSpec spec)
    {
        if (!wholeOrders.TryGetValue(spec.Key, out var entry)) return null;
        if (entry.Pin() is { } lease) return lease;
        // The cache let it go for room.
        wholeOrders.Remove(spec.Key);
        return null;
    }

    void Drop(WholeOrder order)
    {
        SearchOrderCache.Entry<WholeOrder>? dropped = null;
        lock (gate)
            if (wholeOrders.TryGetValue(order.Spec.Key, out var entry) && entry.Pin() is { } held)
            {
                using (held)
                    if (held.Value == order) { dropped = entry; wholeOrders.Remove(order.Spec.Key); }
            }
        dropped?.Evict();
    }

    /// <summary>
    /// Makes a whole-drive order if the order cache has room for it now. An order bigger than the cache
    /// may hold is refused, and held refused until <see cref="OrderRefusalHeld"/> passes or the file table
    /// is read again; one that only lacks room beside what the cache holds is deferred, and nothing held.
    /// </summary>
    SearchOrderCache.Lease<WholeOrder>? MakeOrder(OrderSpec spec, CancellationToken cancellation)
    {
        ordering.Wait(cancellation);
        try
        {
            while (true)
            {
                lock (gate)
                {
                    if (Pinned(spec) is { } made) return made;
                    if (refusals.TryGetValue(spec.Key, out var refused) && refused.Built == built
                        && DateTime.UtcNow - refused.At < OrderRefusalHeld) return null;
                }
                OrderBuildStartedForTests?.Invoke();
                var started = Stopwatch.GetTimestamp();
                long estimate;
                lock (gate) estimate = Estimate();
                if (estimate > OrderCacheLimit)
                {
                    lock (gate)
                    {
                        OrdersRefused++;
                        refusals[spec.Key] = (DateTime.UtcNow, built);
                    }
                    SearchTrace.OrderBuild(started, true);
                    return null;
                }
                // Only room free now is taken: making one order never pushes out the others kept.
                var reservation = SearchOrderCache.Limit - SearchOrderCache.Bytes >= estimate ? SearchOrderCache.Reserve(estimate) : null;
                if (reservation is null)
                {
                    lock (gate) OrdersDeferred++;
                    return null;
                }
                WholeOrder order;
                try { order = Sort(spec, cancellation); }
                catch
                {
                    reservation.Dispose();
                    throw;
                }
                SearchOrderCache.Entry<WholeOrder>? replaced = null;
                SearchOrderCache.Lease<WholeOrder>? lease = null;
                lock (gate)
                {
                    if (order.Built == built)
                    {
                        var entry = new SearchOrderCache.Entry<WholeOrder>(order, reservation);
                        wholeOrders.TryGetValue(spec.Key, out replaced);
                        wholeOrders[spec.Key] = entry;
                        refusals.Remove(spec.Key);
                        OrderBuilds++;
                        lease = entry.Pin();
                    }
                }
                replaced?.Evict();
                if (lease is null)
                {
                    // The file table was read again meanwhile: the order is made from the new one.
                    reservation.Dispose();
                    continue;
                }
                SearchTrace.OrderBuild(started, false);
                return lease;
            }
        }
        finally { ordering.Release(); }
    }

    /// <summary>
    /// What an order of this drive takes: four bytes a row kept, twelve more a row for its keys while it
    /// is sorted, and the folder paths its keys and path ties are made from.
    /// </summary>
    long Estimate()
    {
        PathEstimates++;
        var bytes = 16L * alive;
        for (var row = 0; row < rows; row++)
            if ((flags[row] & (DirectoryFlag | DeletedFlag)) == DirectoryFlag && Folder(files[row]).Path is { } path)
                bytes += 2L * path.Length + 32;
        return bytes;
    }

    /// <summary>Every row there, hidden ones too, in one order; rows are read a chunk at a time.</summary>
    WholeOrder Sort(OrderSpec spec, CancellationToken cancellation)
    {
        long seq, read;
        lock (gate) { seq = changeSeq; read = built; }
        var keys = new List<RowKey>();
        for (var start = 0; ; start += Chunk)
        {
            cancellation.ThrowIfCancellationRequested();
            lock (gate)
            {
                if (built != read) break;
                var end = Math.Min(rows, start + Chunk);
                for (var row = start; row < end; row++)
                    if (!Dead(row)) keys.Add(KeyOf(row, spec, Folder(parents[row])));
                if (end >= rows) break;
            }
        }
        keys.Sort(new KeyOrder(spec));
        return new WholeOrder(spec, [.. keys.Select(k => k.Row)], seq, read);
    }

    /// <summary>
    /// Takes in the folders moved since the order was made: the folders its rows are in are looked
    /// through once, and the rows of each one now under a moved folder are read again at their new
    /// places. False when the order must be made again: the file table was read since, the change log no
    /// longer reaches back, or more moved than an order takes in.
    /// </summary>
    bool CatchUpMoves(WholeOrder order)
    {
        while (true)
        {
            lock (gate)
            {
                if (order.Built != built) return false;
                if (order.MovedSeq == changeSeq) return true;
                var log = new List<Change>();
                if (!ChangesSince(order.MovedSeq, log)) return false;
                order.MovedSeq = changeSeq;
                var moves = 0;
                foreach (var change in log)
                    if (change.Folder) { moves++; order.MovedFolders.Add(files[change.Row]); }
                if (moves == 0) return true;
                order.Moves += moves;
                if (order.Moves > MovedFolderLimit) return false;
                var start = Stopwatch.GetTimestamp();
                if (order.Folders is null)
                {
                    order.Folders = [];
                    foreach (var row in order.Rows)
                        if (parents[row] != rootFile) order.Folders.Add(parents[row]);
                }
                MovedRowsFoldersKept = order.Folders.Count;
                if (order.Folders.Count > MovedFolderScanLimit) return false;
                var moved = new HashSet<int>(order.MovedRows);
                foreach (var folder in order.Folders)
                {
                    if (order.MovedParents.Contains(folder) || !Below(folder, order.MovedFolders)) continue;
                    order.MovedParents.Add(folder);
                    if (firstChild.TryGetValue(folder, out var row))
                        for (; row >= 0; row = nextSibling[row]) moved.Add(row);
                }
                order.MovedRows = moved;
                MovedRowsKept = moved.Count;
                MovedRowsScans++;
                MovedRowsLongestLockMs = Math.Max(MovedRowsLongestLockMs, Since(start));
                if (moved.Count > MovedRowLimit) return false;
            }
            // Folders moved while this scan ran are taken in by the next turn.
            MovedRowsScannedForTests?.Invoke();
        }
    }

    /// <summary>Whether a folder is one of the given folders or lies below one of them now.</summary>
    bool Below(ulong folder, HashSet<ulong> above)
    {
        for (var depth = 0; depth < DepthLimit; depth++)
        {
            if (above.Contains(folder)) return true;
            if (folder == rootFile || !rowOf.TryGetValue(folder, out var row)) return false;
            folder = parents[row];
        }
        return false;
    }

    /// <summary>
    /// The matches changed since the order was made, and those under moved folders, in order; null when
    /// the change log no longer reaches back to the order.
    /// </summary>
    List<RowKey>? Overlay(WholeOrder order, Selection probe, out HashSet<int> moved)
    {
        moved = order.MovedRows;
        var start = Stopwatch.GetTimestamp();
        var log = new List<Change>();
        if (!ChangesSince(order.Seq, log)) return null;
        var changed = new HashSet<int>(moved);
        foreach (var change in log)
            if (!change.Folder) changed.Add(change.Row);
        var overlay = new List<RowKey>();
        foreach (var row in changed)
            if (Member(probe, row, out var folder)) overlay.Add(KeyOf(row, order.Spec, folder));
        overlay.Sort(new KeyOrder(order.Spec));
        SearchTrace.Overlay(start);
        return overlay;
    }

    /// <summary>
    /// Reads one drive's matches in order: the whole-drive order's rows that have not changed, merged
    /// with the changed ones. Its positions let a later page go on from here while the index is unchanged.
    /// </summary>
    public sealed class OrderedCursor : IDisposable
    {
        readonly VolumeIndex index;
        readonly SearchOrderCache.Lease<WholeOrder> lease;
        readonly WholeOrder order;
        readonly List<RowKey> overlay;
        readonly HashSet<int> moved;
        readonly Selection probe;
        readonly KeyOrder keys;
        readonly bool dates;
        NameHit? next;
        bool fromOrder;

        internal OrderedCursor(VolumeIndex index, SearchOrderCache.Lease<WholeOrder> lease, WholeOrder order, List<RowKey> overlay,
            HashSet<int> moved, Selection probe, bool dates, int basePosition, int overlayPosition)
        {
            this.index = index;
            this.lease = lease;
            this.order = order;
            this.overlay = overlay;
            this.moved = moved;
            this.probe = probe;
            this.dates = dates;
            keys = new(order.Spec);
            BasePosition = Math.Clamp(basePosition, 0, order.Rows.Length);
            OverlayPosition = Math.Clamp(overlayPosition, 0, overlay.Count);
        }

        /// <summary>The order read from; another one means the positions no longer apply.</summary>
        public long Generation => order.Generation;
        /// <summary>The next row of the whole-drive order not yet read.</summary>
        public int BasePosition { get; private set; }
        /// <summary>The next changed row not yet read.</summary>
        public int OverlayPosition { get; private set; }
        /// <summary>The read of the file table the order was made from.</summary>
        public long Built => order.Built;

        /// <summary>The next match, without moving past it; null at the end.</summary>
        public NameHit? Peek()
        {
            if (next is not null) return next;
            lock (index.gate)
            {
                if (index.built != order.Built) throw new SearchOrderExpiredException();
                while (true)
                {
                    RowKey? fromRows = null;
                    for (; BasePosition < order.Rows.Length; BasePosition++)
                    {
                        var row = order.Rows[BasePosition];
                        if (index.Dead(row) || index.stamps[row] > order.Seq || moved.Contains(row)
                            || !index.Member(probe, row, out var folder)) continue;
                        fromRows = index.KeyOf(row, order.Spec, folder);
                        break;
                    }
                    while (OverlayPosition < overlay.Count && index.Dead(overlay[OverlayPosition].Row)) OverlayPosition++;
                    var fromChanges = OverlayPosition < overlay.Count ? overlay[OverlayPosition] : null;
                    if (fromRows is null && fromChanges is null) return null;
                    fromOrder = fromChanges is null || (fromRows is not null && keys.Compare(fromRows, fromChanges) < 0);
                    var key = fromOrder ? fromRows! : fromChanges!;
                    if (index.Shown(key.Row, out var shown)) return next = index.Hit(key.Row, shown, dates);
                    // Gone since the reader opened.
                    if (fromOrder) BasePosition++;
                    else OverlayPosition++;
                }
            }
        }

        /// <summary>Moves past the match <see cref="Peek"/> gave.</summary>
        public void Advance(NameHit hit)
        {
            if (next is null && Peek() is null) return;
            if (fromOrder) BasePosition++;
            else OverlayPosition++;
            next = null;
        }

        public void Dispose() => lease.Dispose();
    }
}
