namespace BrariVo;

internal static class TabOrder
{
    /// <summary>Returns true when the item moves before or after its target.</summary>
    internal static bool Move<T>(List<T> items, Func<T, string> identity,
        string source, string target, bool after)
    {
        int from = items.FindIndex(item => identity(item) == source);
        int to = items.FindIndex(item => identity(item) == target);
        // Unknown ids or dropping onto itself change nothing.
        if (from < 0 || to < 0 || from == to) return false;

        int insertion = to + (after ? 1 : 0);
        // Removing the item first shifts later positions down by one, so the insertion index is
        // adjusted.
        if (from < insertion) insertion--;
        // Moving an item to the slot it already occupies, such as after its predecessor, reports
        // no change.
        if (from == insertion) return false;

        var moved = items[from];
        items.RemoveAt(from);
        items.Insert(insertion, moved);
        return true;
    }

    /// <summary>
    /// Puts the items named in the order first, in that order, followed by the
    /// rest.  Missing and duplicate identities are ignored, so a stored order
    /// cannot lose or double an item.
    /// </summary>
    internal static bool Apply<T>(List<T> items, Func<T, string> identity,
        IEnumerable<string> order)
    {
        string[] ids = order.Distinct(StringComparer.Ordinal).ToArray();
        // Item identities are assumed unique; ToDictionary throws on a duplicate.
        var byId = items.ToDictionary(identity, StringComparer.Ordinal);
        var resolved = ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
        var included = ids.ToHashSet(StringComparer.Ordinal);
        resolved.AddRange(items.Where(item => !included.Contains(identity(item))));

        // Returns false without touching the list when the resolved order equals the current one.
        if (resolved.Select(identity).SequenceEqual(items.Select(identity), StringComparer.Ordinal))
            return false;

        items.Clear();
        items.AddRange(resolved);
        return true;
    }
}
