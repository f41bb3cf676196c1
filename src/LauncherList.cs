namespace BrariVo;

// The launcher's one list: built-in workspaces first, each with its own key, then the
// workspace tabs that are not hidden, each keyed with the first letter or digit of its name
// that no earlier row has taken, then Customize. Customize carries no key.
internal static class LauncherList
{
    internal const string CustomizeLabel = "Customize list…";

    internal static LauncherRow[] Rows(IReadOnlyList<WorkspaceTab> workspaces, IEnumerable<string>? hidden)
    {
        // Seeding with the built-in keys means a workspace can never take a key a built-in row
        // already uses; TakeKey adds each key it hands out, so later workspaces skip it too.
        var taken = BuiltInWorkspaces.All.Select(entry => entry.Key).ToHashSet();
        var visible = Visible(workspaces, hidden);
        var rows = new List<LauncherRow>();
        rows.AddRange(BuiltInWorkspaces.All.Select(entry => new LauncherRow(LauncherRowKind.BuiltIn, entry.Name, entry.Key, BuiltIn: entry)));
        rows.AddRange(visible.Select(tab => new LauncherRow(LauncherRowKind.Saved, tab.Name, TakeKey(tab.Name, taken), WorkspaceId: tab.Id)));
        rows.Add(new LauncherRow(LauncherRowKind.Customize, CustomizeLabel));
        return rows.ToArray();
    }

    // The first character of a name - walked front to back - that is alphanumeric and not
    // already taken, or nothing at all.
    private static char? TakeKey(string name, HashSet<char> taken)
    {
        foreach (char character in name)
            if (char.IsLetterOrDigit(character))
            {
                // Upper-casing here and in ForKey makes 'm' and 'M' the same key.
                char key = char.ToUpperInvariant(character);
                // HashSet.Add returns false for a key already present, so one call both tests and
                // claims it. "Mail" after "Music" gets A, since M is gone.
                if (taken.Add(key))
                    return key;
            }
        return null;
    }

    // What the list shows: the workspaces that are not hidden - in their own order - and at
    // most twelve of them.
    internal static WorkspaceTab[] Visible(IReadOnlyList<WorkspaceTab> workspaces, IEnumerable<string>? hidden)
    {
        var skip = HiddenSet(hidden);
        // The cap of twelve counts only tabs that are not hidden, so hiding one lets the
        // thirteenth show. Null tabs are skipped before the cap.
        return workspaces.Where(tab => tab != null && !skip.Contains(tab.Id)).Take(12).ToArray();
    }

    // Keeps the ids that still have a workspace - stale ones are dropped rather than stored -
    // deduplicated over the whole list and capped at twelve.
    internal static string[] NormalizeHidden(IEnumerable<string>? hidden, IEnumerable<string> workspaceIds)
    {
        var known = workspaceIds.Where(id => !string.IsNullOrEmpty(id)).ToHashSet(StringComparer.Ordinal);
        // Distinct runs before Take, so repeated ids do not use up the twelve places.
        return (hidden ?? []).Where(id => !string.IsNullOrEmpty(id) && known.Contains(id)).Distinct(StringComparer.Ordinal).Take(12).ToArray();
    }

    // Writes the order and the hidden workspaces into the settings.
    // Reports whether either one changed anything, which is what makes a save worth scheduling.
    internal static bool Apply(UserSettings settings, IEnumerable<string> order, IEnumerable<string>? hidden)
    {
        // Both results are always computed: TabOrder.Apply runs even when the hidden list alone
        // changed.
        bool reordered = TabOrder.Apply(settings.Workspaces, tab => tab.Id, order), rehidden;
        var normalised = NormalizeHidden(hidden, settings.Workspaces.Select(tab => tab.Id));
        // A null stored list compares as empty, so storing an empty result over null counts as no
        // change.
        if (rehidden = !(settings.LauncherHidden ?? []).SequenceEqual(normalised, StringComparer.Ordinal))
            settings.LauncherHidden = normalised;
        // The non-short-circuit | keeps either change from being lost.
        return reordered | rehidden;
    }

    private static HashSet<string> HiddenSet(IEnumerable<string>? hidden) => new(hidden?.Where(id => !string.IsNullOrEmpty(id)) ?? [], StringComparer.Ordinal);
}

// One selectable line: the built-in rows carry their own key, the workspace rows the first
// letter or digit of their name that no earlier row has taken, if any.
internal sealed record LauncherRow(LauncherRowKind Kind, string Label, char? Key = null, BuiltInWorkspaces.Entry? BuiltIn = null, string? WorkspaceId = null);

// Where the launcher's selection sits, and how the rows are reached: by click, by arrow
// keys that wrap, or by their key.
internal sealed class LauncherModel
{
    private readonly LauncherRow[] rows;
    private int selected;

    internal LauncherModel(IReadOnlyList<WorkspaceTab> workspaces, IEnumerable<string>? hidden) => rows = LauncherList.Rows(workspaces, hidden);

    internal IReadOnlyList<LauncherRow> Rows => rows;
    internal LauncherRow Selection => rows[selected];

    // A row off the list changes nothing, since the caller cannot have meant one.
    internal void Select(LauncherRow row)
    {
        int index = Array.IndexOf(rows, row);
        if (index >= 0)
            selected = index;
    }

    /// <summary>
    /// Adding rows.Length before the modulo keeps the index non-negative, so moving up from row 0
    /// lands on the last row. Only the sign of direction counts, so each call moves one row at
    /// most.
    /// </summary>
    internal void Move(int direction) => selected = (selected + Math.Sign(direction) + rows.Length) % rows.Length;

    internal LauncherRow? ForKey(char character)
    {
        char key = char.ToUpperInvariant(character);
        // Customize, and workspaces left without a key, have a null key and are never matched
        // here.
        return rows.FirstOrDefault(row => row.Key == key);
    }

    // Enter picks the current selection.
    internal LauncherRow? Enter() => rows[selected];
}
