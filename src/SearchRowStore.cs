namespace BrariVo;

/// <summary>
/// The rows of the searches the window has already answered, kept per favourite, per term and per page,
/// so choosing one again lays its names out as they were rather than empty until the answer comes back.
/// It holds at most <see cref="LocationLimit"/> answers; a further one evicts the one least recently used.
/// </summary>
internal sealed class SearchRowStore
{
    internal const int LocationLimit = 8;

    /// <summary>
    /// What identifies whose answer a roster is. Two favourites can share an id, so the definition
    /// goes with it rather than the id alone handing one search's rows to another.
    /// </summary>
    internal readonly record struct Key(string FavouriteId, SearchDefinition Definition, int Offset)
    {
        /// <summary>
        /// A location without a query is keyed by a fixed default definition, so every query-less
        /// page of a favourite shares an entry per offset.
        /// </summary>
        internal static Key Of(FilesLocation location) => new(location.FavouriteId,
            location.Query ?? new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null,
                SearchSort.Modified, true),
            location.Offset);
    }

    private readonly List<(Key Key, NameResults Result)> entries = [];

    internal int Count => entries.Count;

    /// <summary>A fresh answer for <paramref name="key"/>, displacing whichever one held that spot.</summary>
    internal void Remember(Key key, NameResults result)
    {
        // Removes any earlier entry for the key before inserting, so a key never appears twice and
        // the newest goes first.
        entries.RemoveAll(e => e.Key == key);
        entries.Insert(0, (key, result));
        // Position is recency: index 0 is newest and the tail past 8 is evicted.
        if (entries.Count > LocationLimit)
            entries.RemoveRange(LocationLimit, entries.Count - LocationLimit);
    }

    /// <summary>The last answer to <paramref name="key"/> that the current index produced, or null.</summary>
    internal NameResults? Recall(Key key)
    {
        var i = entries.FindIndex(e => e.Key == key);
        if (i < 0) return null;
        var hit = entries[i];
        // A hit moves to the front, so reading counts as use for eviction.
        if (i > 0)
        {
            entries.RemoveAt(i);
            entries.Insert(0, hit);
        }
        return hit.Result;
    }

    /// <summary>
    /// Whether a result set belongs to the definition the location asks for now — the guard that stops a
    /// roster left on screen by one search being kept for another. A roster counts only while it has rows
    /// and was answered at the offset the location shows; a definition that cannot be normalized counts as
    /// no match.
    /// </summary>
    internal static bool Answers(SearchDefinition? answered, NameResults? shown, FilesLocation leaving)
    {
        if (answered == null || shown == null || shown.Hits.Length == 0 || leaving.Query is not { } query
            || shown.Offset != leaving.Offset) return false;
        try
        {
            // Compares the normalized request, so two definitions that normalize alike count as
            // the same search.
            return query.Normalize() == answered;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Forgets the rows for one search, by favourite, term and page.
    /// </summary>
    internal void Forget(Key key) => entries.RemoveAll(e => e.Key == key);
}
