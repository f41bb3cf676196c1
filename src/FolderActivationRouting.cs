namespace BrariVo;

/// <summary>One open window as folder routing sees it; LastFocus orders windows by recency.</summary>
internal sealed record FolderRouteWindow(string WindowId, IReadOnlyList<WorkspaceTab> Workspaces, int ActiveWorkspace,
    string FocusedFilesPanel, long LastFocus);

/// <summary>Where a folder request goes: an Existing Files pane already showing it, or the Files pane
/// beside which it opens.</summary>
internal sealed record FolderRoute(string WindowId, string WorkspaceId, string PanelId, bool Existing);

/// <summary>
/// Routes a folder opened from outside: a Files pane already showing that very folder wins, in the
/// most recently used window first and even on a hidden tab; otherwise the most recent window's
/// active workspace takes it beside its focused Files pane. When that workspace is full, or has no
/// Files pane, there is no route and the caller opens a new window; an older window is never chosen.
/// </summary>
internal static class FolderActivationRouting
{
    internal static FolderRoute? Find(IReadOnlyList<FolderRouteWindow> windows, string path)
    {
        var recent = windows.OrderByDescending(w => w.LastFocus).ToArray();
        foreach (var window in recent)
            foreach (var workspace in window.Workspaces)
                // Only a physical folder counts: a search scoped to the folder is not that folder.
                if (workspace.Panels.FirstOrDefault(p => PathOrder.Equal(FilesNavigation.LocationPath(p), path)) is { } shown)
                    return new(window.WindowId, workspace.Id, shown.Id, true);
        if (recent.FirstOrDefault() is not { } latest || latest.Workspaces.Count == 0) return null;
        var active = latest.Workspaces[Math.Clamp(latest.ActiveWorkspace, 0, latest.Workspaces.Count - 1)];
        var files = active.Panels.FirstOrDefault(p => p.Kind == PanelKind.Files && p.Id == latest.FocusedFilesPanel)
            ?? active.Panels.FirstOrDefault(p => p.Kind == PanelKind.Files);
        if (files is null || !WorkspaceLayout.AllowsMore(active)) return null;
        return new(latest.WindowId, active.Id, files.Id, false);
    }
}
