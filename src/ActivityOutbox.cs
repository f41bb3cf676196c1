/*
 * Buffers activity events per origin, skipping any whose id is at or below the last id accepted
 * for that origin, and passes them to a store in batches. Enqueue fills a bounded queue under one
 * lock, dropping the oldest entries and recording their observed time range. Flush, serialized by
 * a second lock, moves up to 512 entries into an in-flight array, putting a gap notice for dropped
 * entries first, and appends them grouped by origin and root.
 */
namespace BrariVo;

sealed class ActivityOutbox(string identity)
{
    internal const int PendingLimit = 10000, BatchLimit = 512;
    readonly object gate = new(), flushGate = new();
    readonly Queue<SessionActivity> pending = new();
    /// <summary>
    /// Per origin, the highest accepted id and a recency stamp from clock; past 64 origins, the
    /// least recently stamped one is evicted.
    /// </summary>
    readonly Dictionary<string, (long Last, long Seen)> cursors = new(StringComparer.Ordinal);
    SessionActivity[] inFlight = [];
    long clock, dropped, noticeId;
    DateTime firstLost, lastLost;

    internal int PendingCount { get { lock (gate) return pending.Count + inFlight.Length; } }

    public void Enqueue(string origin, IEnumerable<WorldActivity> events, string? root = null)
    {
        lock (gate)
        {
            var last = cursors.GetValueOrDefault(origin).Last;
            var highest = last;
            // Ids of zero or below are never tracked and always pass; with last = 5, ids {3, 0, 7}
            // enqueue 0 and 7, and the cursor becomes 7.
            foreach (var item in events.Where(e => e.Id <= 0 || e.Id > last).OrderBy(e => e.Id))
            {
                if (pending.Count >= PendingLimit)
                {
                    var removed = pending.Dequeue();
                    if (dropped++ == 0) firstLost = lastLost = removed.Activity.ObservedUtc;
                    else
                    {
                        if (removed.Activity.ObservedUtc < firstLost) firstLost = removed.Activity.ObservedUtc;
                        if (removed.Activity.ObservedUtc > lastLost) lastLost = removed.Activity.ObservedUtc;
                    }
                }
                pending.Enqueue(new(origin, root, item));
                highest = Math.Max(highest, item.Id);
            }
            if (highest > 0)
            {
                if (!cursors.ContainsKey(origin) && cursors.Count >= 64)
                    cursors.Remove(cursors.MinBy(p => p.Value.Seen).Key);
                cursors[origin] = (highest, ++clock);
            }
        }
    }

    public bool Flush(SessionActivityStore store)
    {
        lock (flushGate)
        {
            lock (gate)
                if (inFlight.Length == 0)
                {
                    var batch = new List<SessionActivity>(BatchLimit);
                    if (dropped > 0)
                        batch.Add(new("delivery:" + identity, null,
                            new(++noticeId, ActivityKind.Gap, "", null, firstLost, DateTime.UtcNow, "history",
                            $"History delivery overflow: {dropped} observations omitted; observed interval {firstLost:O} to {lastLost:O}.",
                            null, null)));
                    dropped = 0;
                    while (batch.Count < BatchLimit && pending.TryDequeue(out var item)) batch.Add(item);
                    inFlight = [.. batch];
                }
            // A batch left in flight by a throwing Append is retried as is by the next Flush,
            // before any new entries are taken.
            if (inFlight.Length == 0) return false;
            foreach (var group in inFlight.GroupBy(e => (e.Origin, e.Root)))
                store.Append(group.Key.Origin, group.Select(e => e.Activity), group.Key.Root);
            lock (gate) inFlight = [];
            return true;
        }
    }
}
