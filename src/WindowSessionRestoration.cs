namespace BrariVo;

/// <summary>Decides how a saved window restores under a tab allowance, and which
/// window reopens as the main one.</summary>
internal static class WindowSessionRestoration
{
    /// <summary>Splits a saved window so the main keeps at most <paramref name="allowance"/>
    /// tabs, starting from its active one; the remaining tabs move to an extra window.</summary>
    internal static (WorkspaceWindowRecord Record, WorkspaceWindowRecord? Pending) ForAllowance(
        WorkspaceWindowRecord saved, int allowance)
    {
        var main = saved.Copy();
        main.SyncTabs();
        // An allowance of zero or less still splits, and the main keeps no tabs.
        if (main.Workspaces.Count <= allowance) return (main, null);

        // Clamped so an out-of-range saved index still names a real tab.
        var active = Math.Clamp(main.ActiveWorkspace, 0, Math.Max(0, main.Workspaces.Count - 1));
        // Tabs are taken in rotation from the active one. With five tabs, active 3 and allowance
        // 2, the main keeps tabs 3 and 4.
        var allowed = main.Workspaces.Skip(active).Concat(main.Workspaces.Take(active))
            .Take(Math.Max(0, allowance)).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        var extra = saved.Copy();
        extra.Id = WorkspaceLayout.NewId();
        extra.Main = false;
        extra.Workspaces = [.. extra.Workspaces.Where(t => !allowed.Contains(t.Id))];
        extra.ActiveWorkspace = 0;
        main.Workspaces = [.. main.Workspaces.Where(t => allowed.Contains(t.Id))];
        // The index is looked up by id in the trimmed list; it falls back to 0 when not found.
        main.ActiveWorkspace = Math.Max(0, main.Workspaces.FindIndex(t => t.Id ==
            saved.Workspaces.ElementAtOrDefault(active)?.Id));
        main.SyncTabs();
        extra.SyncTabs();
        // No extra window is returned when every tab stayed in the main.
        return (main, extra.Workspaces.Count > 0 ? extra : null);
    }

    /// <summary>Rebuilds the closed main window from its tabs that are not open elsewhere,
    /// or else from the first catalogue tab whose source is not open.</summary>
    internal static WorkspaceWindowRecord? MainToReopen(
        WorkspaceWindowRecord? closedMain, IReadOnlyList<WorkspaceTab> catalogue,
        IReadOnlySet<string> openIds, IReadOnlySet<string> openSources)
    {
        if (closedMain is not null)
        {
            // Drop tabs already open elsewhere; keep the saved active tab when it survives.
            var restored = closedMain.Copy(); restored.Main = true;
            // The active id is read before filtering, since filtering shifts indices.
            var active = restored.Workspaces.ElementAtOrDefault(Math.Clamp(restored.ActiveWorkspace, 0,
                Math.Max(0, restored.Workspaces.Count - 1)))?.Id;
            restored.Workspaces = [.. restored.Workspaces.Where(t => !openIds.Contains(t.Id))];
            restored.ActiveWorkspace = Math.Max(0, restored.Workspaces.FindIndex(t => t.Id == active));
            // If normalizing leaves nothing, the catalogue fallback below is used.
            if (WorkspaceWindowRecord.Normalize([restored], catalogue).FirstOrDefault() is { } out_) return out_;
        }
        // Fall back to the first catalogue tab whose source is not open elsewhere.
        var tab = catalogue.FirstOrDefault(t => !openSources.Contains(t.Id));
        if (tab is null) return null;
        var main = WorkspaceWindowRecord.FromSaved(tab); main.Main = true;
        return main;
    }

    /// <summary>Keeps the closed main only while no open window is main, stripped of
    /// tabs that open windows already show.</summary>
    internal static WorkspaceWindowRecord? NormalizeClosedMain(
        WorkspaceWindowRecord? closedMain, IReadOnlyList<WorkspaceWindowRecord> open,
        IReadOnlyList<WorkspaceTab> catalogue)
    {
        // Any open main window means no closed main is kept.
        if (closedMain is null || open.Any(w => w.Main)) return null;

        var openIds = open.SelectMany(w => w.Workspaces).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        // This filters the caller's record in place and tolerates a null list and null tabs.
        closedMain.Workspaces = [.. (closedMain.Workspaces ?? []).Where(t => t is not null && !openIds.Contains(t.Id))];
        var restored = WorkspaceWindowRecord.Normalize([closedMain], catalogue).FirstOrDefault();
        if (restored is not null) restored.Main = true;
        return restored;
    }
}
