using System.Diagnostics;
using System.Text;

namespace BrariVo;

public sealed partial class VolumeIndex
{
    /// <summary>
    /// A query whose rows ran out before the page was full: the caller asks again for <see cref="Keep"/>
    /// rows, unless <see cref="Last"/> says the index keeps no more and another way must answer.
    /// </summary>
    public sealed class TopRowsExhaustedException(bool last, int keep)
        : Exception("The first rows kept for this query ran out before the page was full.")
    {
        public bool Last { get; } = last;
        public int Keep { get; } = keep;
    }

    // Limits, counters and hooks

    /// <summary>The most rows a query keeps: every match of a narrower one, the first rows of a broader one.</summary>
    public int RowLimit { get; set; } = 65536;
    /// <summary>The fewest first rows kept for a broad query's order.</summary>
    public int TopRowsFloor { get; set; } = 1024;
    /// <summary>Prepared queries kept; the one asked least recently goes first.</summary>
    public int QueryCountMaximum { get; set; } = 64;
    /// <summary>Changes taken in while a query selects its rows; past that the selection is made again.</summary>
    public int BuildLogMaximum { get; set; } = 16384;
    /// <summary>Changed rows joined into a prepared query at once; past that it is made again.</summary>
    public int JoinMaximum { get; set; } = 16384;
    /// <summary>Rows a folder move may take into a prepared query or an order before it is made again.</summary>
    const int MovedRowLimit = 20000;

    /// <summary>Reads of every row to select a query's matches.</summary>
    public long QueryBuilds { get; private set; }
    /// <summary>Sorts of a query's rows into one of its orders.</summary>
    public long QuerySorts { get; private set; }
    /// <summary>First rows of a broad query's order, made.</summary>
    public long TopRowBuilds { get; private set; }
    /// <summary>Folder sort keys made while selecting rows.</summary>
    public long SelectionFolderKeys { get; private set; }
    /// <summary>Selections given up while made, because the file table was read again or too much changed.</summary>
    public long SelectionsDropped { get; private set; }
    /// <summary>Prepared queries and orders that could not catch up with the changes and were made again.</summary>
    public long CatchUpsFailed { get; private set; }

    /// <summary>The prepared queries holding rows.</summary>
    public int PreparedQueries { get { lock (gate) return selections.Values.Count(s => !s.Broad || s.Orders.Count > 0); } }

    internal Action? QuerySelectingForTests { get; set; }
    internal Action? QuerySortStartedForTests { get; set; }

    /// <summary>Forgets every prepared query, so the next is made from the rows.</summary>
    internal void ForgetQueriesForTests() { lock (gate) selections.Clear(); }

    // Keys and orders

    /// <summary>How rows are ordered: the sort, its direction and, by relevance, the word ranked.</summary>
    internal readonly record struct OrderSpec(SearchSort Sort, bool Descending, string Term)
    {
        public string Key => Sort + "|" + Descending + "|" + Term;
    }

    /// <summary>
    /// The order a request reads rows in. Without dates a date order is a name order, as it is for the page
    /// builder when no row has a date; size is never known here, and relevance has no direction.
    /// </summary>
    OrderSpec SpecOf(SearchRequest request, bool dates) => request.Sort switch
    {
        SearchSort.Size => new(SearchSort.Name, false, ""),
        SearchSort.Modified when !(dates && DatesEnabled) => new(SearchSort.Name, false, ""),
        SearchSort.Relevance => new(SearchSort.Relevance, false, request.RelevanceTerm),
        var sort => new(sort, request.Descending, ""),
    };

    /// <summary>A row's place in an order, as it stood when the row was put there.</summary>
    internal sealed class RowKey(int row, string name, string? folder, string? folderKey, long ticks, int rank)
    {
        public readonly int Row = row;
        public readonly string Name = name;
        public readonly string? Folder = folder, FolderKey = folderKey;
        public readonly long Ticks = ticks;
        public readonly int Rank = rank;
        string? path;
        public string Path => path ??= Folder is null ? Name : Combine(Folder, Name);
    }

    RowKey KeyOf(int row, OrderSpec spec, FolderInfo folder)
    {
        var name = NameOf(row);
        return new(row, name, folder.Path, spec.Sort == SearchSort.Folder ? FolderKey(folder) : null,
            spec.Sort == SearchSort.Modified ? modified[row] : 0,
            spec.Sort == SearchSort.Relevance ? NameRank.Of(name, spec.Term) : 0);
    }

    /// <summary>
    /// The page builder's order (<see cref="SearchPageBuilder.Compare"/>) over keys: the sort, then the
    /// name, then the path, without case and then with it; the row settles what is left.
    /// </summary>
    internal sealed class KeyOrder(OrderSpec spec) : IComparer<RowKey>
    {
        public int Compare(RowKey? a, RowKey? b)
        {
            var relation = spec.Sort switch
            {
                SearchSort.Relevance => a!.Rank.CompareTo(b!.Rank),
                SearchSort.Modified => SearchPageBuilder.CompareKnown(a!.Ticks, b!.Ticks, spec.Descending, 0),
                SearchSort.Folder => SearchPageBuilder.Direction(StringComparer.OrdinalIgnoreCase.Compare(a!.FolderKey, b!.FolderKey), spec.Descending),
                _ => SearchPageBuilder.Direction(StringComparer.OrdinalIgnoreCase.Compare(a!.Name, b!.Name), spec.Descending),
            };
            if (relation != 0) return relation;
            var name = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            if (name != 0) return name;
            var path = StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path);
            if (path == 0) path = StringComparer.Ordinal.Compare(a.Path, b.Path);
            return path != 0 ? path : a.Row.CompareTo(b.Row);
        }
    }

    /// <summary>
    /// One order of a prepared query: its rows in order and, for a broad query, the first row left out.
    /// Every match that sorts before that row is kept, so a change is placed without sorting again.
    /// </summary>
    internal sealed class PreparedOrder(OrderSpec spec, List<RowKey> items, RowKey? bound)
    {
        public readonly OrderSpec Spec = spec;
        public readonly KeyOrder Order = new(spec);
        public readonly List<RowKey> Items = items;
        public readonly RowKey? Bound = bound;
        readonly Dictionary<int, RowKey> byRow = items.ToDictionary(k => k.Row);

        public bool Enters(RowKey key) => Bound is null || Order.Compare(key, Bound) < 0;

        public bool Remove(int row)
        {
            if (!byRow.TryGetValue(row, out var key)) return false;
            byRow.Remove(row);
            var at = Items.BinarySearch(key, Order);
            Items.RemoveAt(at >= 0 && ReferenceEquals(Items[at], key) ? at : Items.IndexOf(key));
            return true;
        }

        public void Insert(RowKey key)
        {
            var at = Items.BinarySearch(key, Order);
            Items.Insert(at < 0 ? ~at : at, key);
            byRow[key.Row] = key;
        }
    }

    /// <summary>
    /// A prepared query: its matches (or, when broad, only the first rows of each of its orders) as they
    /// stood at change <see cref="Seq"/> of read <see cref="Built"/>.
    /// </summary>
    internal sealed class Selection(string key, SearchRequest request, long built, long seq, bool broad)
    {
        public readonly string Key = key;
        public readonly SearchRequest Request = request;
        public readonly SearchPattern Pattern = new(request.Query);
        public readonly long Built = built;
        public readonly bool Broad = broad;
        public long Seq = seq, Used;
        public HashSet<int>? Members;
        public readonly Dictionary<string, PreparedOrder> Orders = [];
    }

    readonly Dictionary<string, Selection> selections = [];
    long useClock;

    /// <summary>Whether a row matches a query: shown, its name, its kind and date, its folder and its path words.</summary>
    bool Member(Selection selection, int row, out FolderInfo folder)
    {
        if (!Shown(row, out folder) || !selection.Pattern.Matches(LowerOf(row))) return false;
        var request = selection.Request;
        if (!request.MatchesMetadata(IsDirectory(row), DatesEnabled ? modified[row] : 0)) return false;
        if (request.Folder is not null && !request.MatchesFolder(folder.Path!)) return false;
        return !selection.Pattern.NeedsPath || selection.Pattern.MatchesPath(Combine(folder.Path!, NameOf(row)));
    }

    /// <summary>The prepared query for these matches, caught up with every change; null when there is none or it fell behind.</summary>
    Selection? Prepared(string key)
    {
        if (!selections.TryGetValue(key, out var selection)) return null;
        if (!CatchUp(selection))
        {
            selections.Remove(key);
            return null;
        }
        selection.Used = ++useClock;
        return selection;
    }

    /// <summary>
    /// Joins the changes since the query was brought up to date: each changed row, and every row inside a
    /// folder that moved, leaves the orders and comes back where it now belongs.
    /// </summary>
    bool CatchUp(Selection selection)
    {
        if (selection.Built != built) return false;
        // A broad query that keeps no rows only remembers that it is broad.
        if (selection.Seq == changeSeq || selection is { Members: null, Orders.Count: 0 })
        {
            selection.Seq = changeSeq;
            return true;
        }
        var start = Stopwatch.GetTimestamp();
        var log = new List<Change>();
        if (!ChangesSince(selection.Seq, log))
        {
            CatchUpsFailed++;
            return false;
        }
        var changed = new HashSet<int>();
        var moved = new HashSet<int>();
        foreach (var change in log)
            if (!change.Folder) changed.Add(change.Row);
        foreach (var change in log)
            if (change.Folder && !Inside(files[change.Row], moved, MovedRowLimit)) return false;
        moved.ExceptWith(changed);
        if (changed.Count + moved.Count > JoinMaximum) return false;
        foreach (var row in changed) Rejoin(selection, row, false);
        foreach (var row in moved) Rejoin(selection, row, true);
        selection.Seq = changeSeq;
        SearchTrace.CatchUp(start);
        return true;
    }

    void Rejoin(Selection selection, int row, bool moved)
    {
        var member = Member(selection, row, out var folder);
        if (selection.Members is { } members)
        {
            if (member) members.Add(row);
            else members.Remove(row);
        }
        foreach (var order in selection.Orders.Values.ToArray())
        {
            var had = order.Remove(row);
            if (!member) continue;
            var key = KeyOf(row, order.Spec, folder);
            if (!order.Enters(key)) continue;
            // A folder moved into the first rows of a Folder order brings its rows as a block: that
            // order is made again rather than pieced together.
            if (moved && !had && selection.Broad && order.Spec.Sort == SearchSort.Folder)
            {
                selection.Orders.Remove(order.Spec.Key);
                continue;
            }
            order.Insert(key);
        }
    }

    /// <summary>
    /// The matches of a request in its order, from a prepared query, or null when this index answers it
    /// another way (a broad query past the rows it may keep). The rows are made the first time and kept;
    /// later changes join them. Running past the rows kept of a broad query throws
    /// <see cref="TopRowsExhaustedException"/>.
    /// </summary>
    /// <param name="wanted">Rows the caller needs at least, before any are left out for access.</param>
    internal IEnumerable<NameHit>? OrderedMatches(SearchRequest request, bool dates, CancellationToken cancellation, int wanted)
    {
        request = request.Normalize();
        for (var attempt = 0; attempt < 8; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            OrderSpec spec;
            lock (gate)
            {
                spec = SpecOf(request, dates);
                if (Prepared(request.MatchKey) is { } selection)
                {
                    if (selection.Broad && !KeepsTopRows(spec, wanted)) return null;
                    if (selection.Orders.TryGetValue(spec.Key, out var order) && (order.Bound is null || order.Items.Count >= wanted))
                        return Enumerate([.. order.Items.Select(k => k.Row)], order.Bound is not null, order.Items.Count, dates, cancellation);
                }
            }
            Prepare(request, spec, wanted, cancellation);
        }
        return null;
    }

    /// <summary>Whether a broad query may keep first rows for this order and this many rows.</summary>
    bool KeepsTopRows(OrderSpec spec, int wanted) =>
        TopRowsEnabled && wanted <= RowLimit && !(spec.Sort == SearchSort.Folder && nonPlainFolders > 0);

    IEnumerable<NameHit> Enumerate(int[] order, bool more, int kept, bool dates, CancellationToken cancellation)
    {
        var batch = new List<NameHit>(64);
        for (var at = 0; at < order.Length;)
        {
            cancellation.ThrowIfCancellationRequested();
            batch.Clear();
            // The lock is held for a batch at a time and never while the caller checks access.
            lock (gate)
                for (; at < order.Length && batch.Count < 64; at++)
                    if (Shown(order[at], out var folder)) batch.Add(Hit(order[at], folder, dates));
            foreach (var hit in batch) yield return hit;
        }
        if (more) throw new TopRowsExhaustedException(kept >= RowLimit, Math.Min(RowLimit, Math.Max(kept, 1) * 2));
    }

    /// <summary>
    /// Makes the order a request asks for: from the matches a narrower query keeps, or by reading every
    /// row. Changes made meanwhile are joined at the end; a selection the file table was read again
    /// under, or that more changed under than it may take in, is dropped for the caller to ask again.
    /// </summary>
    void Prepare(SearchRequest request, OrderSpec spec, int wanted, CancellationToken cancellation)
    {
        var key = request.MatchKey;
        Selection? existing;
        long seq, read;
        List<RowKey> keys = [];
        lock (gate)
        {
            existing = Prepared(key);
            seq = changeSeq;
            read = built;
            if (existing is { Broad: false, Members: { } members })
                foreach (var row in members)
                    if (Shown(row, out var folder)) keys.Add(KeyOf(row, spec, folder));
        }
        if (existing is { Broad: false })
        {
            var order = new PreparedOrder(spec, Sorted(keys, spec, keys.Count, cancellation), null);
            lock (gate)
            {
                if (built != read || !selections.TryGetValue(key, out var now) || now != existing || now.Seq != seq) return;
                existing.Orders[spec.Key] = order;
                if (!CatchUp(existing)) selections.Remove(key);
            }
            return;
        }

        var probe = new Selection(key, request, read, seq, false);
        var selecting = Stopwatch.GetTimestamp();
        for (var start = 0; ; start += Chunk)
        {
            cancellation.ThrowIfCancellationRequested();
            bool done;
            lock (gate)
            {
                if (built != read) break;
                var end = Math.Min(rows, start + Chunk);
                for (var row = start; row < end; row++)
                    if (Member(probe, row, out var folder)) keys.Add(KeyOf(row, spec, folder));
                done = end >= rows;
            }
            if (start == 0) QuerySelectingForTests?.Invoke();
            if (done) break;
        }
        SearchTrace.Selection(selecting);
        bool broad;
        lock (gate)
        {
            QueryBuilds++;
            if (built != read || changeSeq - seq > BuildLogMaximum || seq < LogFirst - 1)
            {
                SelectionsDropped++;
                return;
            }
            broad = keys.Count > RowLimit;
            if (broad && !KeepsTopRows(spec, wanted))
            {
                if (existing is null)
                {
                    var marker = new Selection(key, request, read, seq, true) { Used = ++useClock };
                    if (CatchUp(marker)) Keep(marker);
                }
                return;
            }
        }
        var keep = broad ? Math.Min(RowLimit, Math.Max(TopRowsFloor, 2 * wanted)) : keys.Count;
        var items = Sorted(keys, spec, keep + 1, cancellation);
        RowKey? bound = null;
        if (items.Count > keep)
        {
            bound = items[keep];
            items.RemoveAt(keep);
        }
        lock (gate)
        {
            if (built != read)
            {
                SelectionsDropped++;
                return;
            }
            var selection = new Selection(key, request, read, seq, broad) { Used = ++useClock };
            if (!broad) selection.Members = [.. items.Select(k => k.Row)];
            selection.Orders[spec.Key] = new PreparedOrder(spec, items, bound);
            if (!CatchUp(selection)) return;
            if (broad)
            {
                TopRowBuilds++;
                // The other orders kept for these matches stay, brought up to the same change.
                if (existing is { Broad: true } && existing.Built == built && CatchUp(existing))
                    foreach (var other in existing.Orders)
                        if (other.Key != spec.Key) selection.Orders[other.Key] = other.Value;
            }
            Keep(selection);
        }
    }

    void Keep(Selection selection)
    {
        selections[selection.Key] = selection;
        while (selections.Count > Math.Max(1, QueryCountMaximum))
            selections.Remove(selections.Values.MinBy(s => s.Used)!.Key);
    }

    /// <summary>The first <paramref name="count"/> keys in order: all of them sorted, or the best through a bounded heap.</summary>
    List<RowKey> Sorted(List<RowKey> keys, OrderSpec spec, int count, CancellationToken cancellation)
    {
        QuerySortStartedForTests?.Invoke();
        var sorting = Stopwatch.GetTimestamp();
        var order = new KeyOrder(spec);
        List<RowKey> sorted;
        if (count >= keys.Count)
        {
            keys.Sort(order);
            sorted = keys;
        }
        else
        {
            // The heap's top is the worst key kept, so a better one replaces it.
            var worst = Comparer<RowKey>.Create((a, b) => order.Compare(b, a));
            var best = new PriorityQueue<RowKey, RowKey>(count + 1, worst);
            for (var i = 0; i < keys.Count; i++)
            {
                if ((i & 65535) == 0) cancellation.ThrowIfCancellationRequested();
                if (best.Count < count) best.Enqueue(keys[i], keys[i]);
                else if (order.Compare(keys[i], best.Peek()) < 0) best.DequeueEnqueue(keys[i], keys[i]);
            }
            sorted = [.. best.UnorderedItems.Select(x => x.Element)];
            sorted.Sort(order);
        }
        lock (gate) QuerySorts++;
        SearchTrace.Sort(sorting);
        return sorted;
    }

    /// <summary>The first row a broad query's order leaves out, as a hit; null when the order keeps every match.</summary>
    internal NameHit? TopRowsBoundForTests(SearchRequest request)
    {
        request = request.Normalize();
        lock (gate)
        {
            var spec = SpecOf(request, true);
            if (Prepared(request.MatchKey) is not { } selection || !selection.Orders.TryGetValue(spec.Key, out var order)
                || order.Bound is not { } bound) return null;
            return new NameHit(bound.Path, bound.Name, !Dead(bound.Row) && IsDirectory(bound.Row), 0,
                bound.Ticks > 0 ? new DateTime(bound.Ticks, DateTimeKind.Utc) : null, Root, BuiltUtc, true, false);
        }
    }

    // Streaming

    /// <summary>
    /// Offers every match after <paramref name="after"/> to the page builder, which keeps the best; the
    /// rows are read a chunk at a time and the checks run outside the index's lock.
    /// </summary>
    internal void Search(SearchRequest request, SearchPageBuilder page, Func<string, bool> canList, Func<string, bool> canRead,
        bool dates, CancellationToken cancellation, NameHit? after)
    {
        var probe = new Selection("", request, 0, 0, false);
        var candidates = new List<(NameHit Hit, string Folder)>();
        for (var start = 0; ; start += Chunk)
        {
            cancellation.ThrowIfCancellationRequested();
            candidates.Clear();
            bool done;
            lock (gate)
            {
                var end = Math.Min(rows, start + Chunk);
                for (var row = start; row < end; row++)
                {
                    if (!Member(probe, row, out var folder)) continue;
                    // A name or date that cannot beat the worst row kept is passed over before its
                    // path is made.
                    if (request.Sort == SearchSort.Name && !page.MightKeepName(LowerOf(row))) continue;
                    if (request.Sort == SearchSort.Modified && !page.MightKeep(0, dates && DatesEnabled ? modified[row] : 0)) continue;
                    candidates.Add((Hit(row, folder, dates), folder.Path!));
                }
                done = end >= rows;
            }
            foreach (var (hit, folder) in candidates)
            {
                if (after is not null && SearchPageBuilder.Compare(hit, after, request) <= 0) continue;
                if (!canList(folder) || !canRead(hit.Path)) continue;
                page.Count();
                if (page.WouldKeep(hit)) page.Add(hit);
            }
            if (done) return;
        }
    }

    // The plain name search

    /// <summary>A query's words, lowered, and a buffer the search builds paths in, reused across drives.</summary>
    internal static (byte[][] Terms, StringBuilder Scratch) Terms(string query) =>
        ([.. (query ?? "").Split([' '], StringSplitOptions.RemoveEmptyEntries).Select(word => Encoding.UTF8.GetBytes(word.ToLowerInvariant()))],
         new StringBuilder(260));

    /// <summary>
    /// Names holding every word, best first by how the first word stands in them (<see cref="NameRank"/>),
    /// at most <paramref name="limit"/> of them; the count goes on to <paramref name="budget"/>.
    /// </summary>
    internal (List<(string path, bool dir, int rank)> matches, int total) Find(byte[][] terms, StringBuilder scratch, int limit, int budget,
        CancellationToken cancellation = default)
    {
        var best = new List<(string path, bool dir, int rank)>();
        var total = 0;
        if (terms.Length == 0 || limit <= 0) return (best, 0);
        var order = Comparer<(string path, bool dir, int rank)>.Create((a, b) =>
            a.rank != b.rank ? a.rank.CompareTo(b.rank) : StringComparer.OrdinalIgnoreCase.Compare(a.path, b.path));
        for (var start = 0; total < budget; start += Chunk)
        {
            cancellation.ThrowIfCancellationRequested();
            lock (gate)
            {
                var end = Math.Min(rows, start + Chunk);
                for (var row = start; row < end && total < budget; row++)
                {
                    if (!Shown(row, out var folder)) continue;
                    var name = LowerOf(row);
                    var at = name.IndexOf(terms[0]);
                    if (at < 0) continue;
                    var all = true;
                    for (var term = 1; term < terms.Length && all; term++) all = name.IndexOf(terms[term]) >= 0;
                    if (!all) continue;
                    total++;
                    var rank = NameRank.Of(name, at, terms[0].Length);
                    if (best.Count == limit && rank > best[^1].rank) continue;
                    scratch.Clear().Append(folder.Path);
                    if (scratch[^1] != '\\') scratch.Append('\\');
                    var hit = (scratch.Append(NameOf(row)).ToString(), IsDirectory(row), rank);
                    var place = best.BinarySearch(hit, order);
                    best.Insert(place < 0 ? ~place : place, hit);
                    if (best.Count > limit) best.RemoveAt(limit);
                }
                if (end >= rows) break;
            }
        }
        return (best, total);
    }
}
