namespace BrariVo;

/// <summary>Where Files panes stand.</summary>
public static class FilesNavigation
{
    /// <summary>The folder a Files pane shows, or null for a pane that shows none (This PC, the
    /// Recycle Bin, a favourites group, a search) and for any other kind of pane.</summary>
    public static string? LocationPath(PanelState panel) =>
        panel.Kind == PanelKind.Files && panel.FilesLocation is { Kind: FilesLocationKind.Folder, Path: { Length: > 0 } path } ? path : null;
}
