namespace BrariVo;

/// <summary>
/// Numbered places per owner (a folder, the external area, the endpoint island) that keep each key
/// where it first landed. A new key takes the lowest slot left vacant by a pruned key, else the
/// next unused one, so surviving keys never shift.
/// </summary>
internal sealed class StableSceneSlots
{
    private readonly Dictionary<string, Owner> owners = new(StringComparer.Ordinal);

    public int Get(string owner, string key)
    {
        if (!owners.TryGetValue(owner, out Owner? slots)) owners[owner] = slots = new Owner();
        if (slots.Keys.TryGetValue(key, out int slot)) return slot;
        if (slots.Vacant.Count > 0)
        {
            slot = slots.Vacant.Min;
            slots.Vacant.Remove(slot);
        }
        else slot = slots.Next++;
        slots.Keys[key] = slot;
        return slot;
    }

    /// <summary>Frees the slot of every key, under any owner, that is not kept.</summary>
    public void Prune(HashSet<string> keep)
    {
        foreach (Owner slots in owners.Values)
            foreach (KeyValuePair<string, int> pair in slots.Keys.Where(pair => !keep.Contains(pair.Key)).ToArray())
            {
                slots.Keys.Remove(pair.Key);
                slots.Vacant.Add(pair.Value);
            }
    }

    public void Clear() => owners.Clear();

    private sealed class Owner
    {
        public readonly Dictionary<string, int> Keys = new(StringComparer.Ordinal);
        public readonly SortedSet<int> Vacant = [];
        public int Next;
    }
}
