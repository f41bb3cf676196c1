using System.Numerics;
using ImGuiNET;

namespace BrariVo;

// What the window and its checks ask of the surface from outside a frame: keyboard shortcuts that
// land in a panel, mouse events the window sees first, and read-outs the exercises wait on.
public sealed partial class CompactUi
{
    int folderPickerFrame = -10;

    // ── From the window ──────────────────────────────────────────────────────────────────────

    /// <summary>The active tab's view as the window last had it: its scene, and whether it is held.</summary>
    internal (SceneSnapshot? Scene, bool Frozen)? Active => (HeldScene ?? scene, Frozen);

    /// <summary>Back to live: the details follow the selection again.</summary>
    internal void ActivateDetail()
    {
        if (Frozen || !CurrentData) return;
        session.SetInvestigation(session.InvestigationRequest with { SelectedKey = Selected?.Key ?? "" });
    }

    /// <summary>
    /// A double-click the window saw: on a seam it evens the split; elsewhere ImGui has it
    /// already.
    /// </summary>
    public void DoubleClick(int x, int y)
    {
        var at = new Vector2(x, y);
        if (seamBlocked || dragPanel != null) return;
        foreach (var (band, seam) in seamBands)
        {
            if (!band.Contains(at) || seamCovers.Any(r => r.Contains(at))) continue;
            seam.Split.Ratio = .5f;
            SaveLayout();
            return;
        }
    }

    /// <summary>The window lost the mouse (another window took it): every drag here ends.</summary>
    public void MouseRelease()
    {
        if (seamDrag != null || cornerDrag != null)
        {
            cornerCancelled = cornerDrag != null;
            EndSeamDrag();
        }
        dragPanel = null;
        folderTabDrag = null;
        workspaceTabDrag = null;
    }

    /// <summary>Files dragged from outside left the window, or came back.</summary>
    public void ExternalDragChanged(bool inside)
    {
        if (!inside) ExternalDragLeave();
    }

    /// <summary>The panel the keyboard is on when it has a filter, else the map, else the first that has one.</summary>
    PanelState? FilterTarget()
    {
        var tab = ActiveTab;
        bool Shown(PanelState p) => WorkspaceLayout.Filterable(p.Kind)
            && WorkspaceLayout.LeafOf(tab.Layout, p.Id) is { Collapsed: false } leaf && leaf.ActivePanel == p.Id;
        return tab.Panel(focusedPanel) is { } focused && Shown(focused) ? focused
            : tab.MapPanel is { } map && Shown(map) ? map
            : tab.Panels.FirstOrDefault(Shown);
    }

    /// <summary>Ctrl+F: the filter of the panel the keyboard is on, or the find box when none has one.</summary>
    public void FocusFilter()
    {
        if (FilterTarget() is { } panel)
        {
            FilterInputOf(panel).Focus = true;
            focusedPanel = panel.Id;
        }
        else FocusSearch();
    }

    /// <summary>Ctrl+Shift+F: the conditions list of that panel.</summary>
    public void FocusFilters()
    {
        if (FilterTarget() is not { } panel) return;
        focusedPanel = panel.Id;
        if (Conditional(panel))
        {
            conditionsFor = panel.Id;
            conditionsRequested = true;
        }
        else FilterInputOf(panel).Focus = true;
    }

    /// <summary>The filter a panel applies now, its own or the one it follows.</summary>
    internal FilterQuery PanelFilterOf(string panelId) =>
        ActiveTab.Panel(panelId) is { } panel ? FilterOf(panel) : new FilterQuery();

    internal void SetPanelFilterQuery(string panelId, FilterQuery query)
    {
        if (ActiveTab.Panel(panelId) is { } panel) SetPanelFilter(panel, query);
    }

    /// <summary>Whether the map writes its text (names, chips) over the scene.</summary>
    public void SetMapText(bool shown)
    {
        if (Context.ShowMapText == shown) return;
        Context.ShowMapText = shown;
        Changed();
    }

    /// <summary>Whether a hit's path lies in a search's scope folder; an empty scope takes every hit.</summary>
    internal static bool PathInScope(string path, string name, bool directory, string root, string scope)
    {
        if (scope.Length == 0) return true;
        // A hit named by its volume's root and name alone is placed there before the test.
        string full = path.Length > 0 ? path : root.Length > 0 ? Path.Combine(root, name) : name;
        if (!Path.IsPathFullyQualified(full)) return false;
        // The scope folder itself is in scope only as a folder; everything below it is.
        return Paths.Under(full, scope) && (directory || !Paths.Same(full, scope));
    }

    // ── Read-outs the checks wait on ─────────────────────────────────────────────────────────

    internal int ControlCount => controls.Count;

    internal bool RenameOpen => renameRequest != null || filesViews.Values.Any(v => v.Editing.Length > 0);

    /// <summary>A recipe editor's folder field being typed into.</summary>
    internal bool FolderPickerOpen => ImGui.GetCurrentContext() != IntPtr.Zero && ImGui.GetFrameCount() - folderPickerFrame <= 1;

    internal bool CanStartExistingMap => session.Status.Phase == "Map not opened" && !Frozen && HasControl("map.start-existing");

    /// <summary>While the window is still laying itself out: commands waiting or running, or a Files pane whose rows have not come.</summary>
    internal bool AreRaceDucksSettling() => commands.Count > 0 || activeCommands > 0
        || ActiveTab.Panels.Any(p => p.Kind == PanelKind.Files && p.FilesLocation.IsFileSystem
            && WorkspaceLayout.LeafOf(ActiveTab.Layout, p.Id)?.ActivePanel == p.Id
            && (!filesOrder.TryGetValue(p.Id, out var shown) || shown.Key != CurrentFilesKey(p)));

    /// <summary>A Files pane as the checks see it: its folder, the error its listing had, and whether Retry is offered.</summary>
    internal (string Folder, string? Error, bool RetryVisible) DescribePane(string panelId)
    {
        var panel = FindPanel(panelId);
        if (panel is null) return ("", "No such panel.", false);
        string? error = panel.Folder.Length > 0 ? session.GetVisibleFolder(panel.Folder)?.Error : null;
        return (panel.Folder, error, HasControl("files.retry." + panelId));
    }

    internal string FilesFolder(string panelId) => FindPanel(panelId)?.Folder ?? "";

    PanelState? FindPanel(string panelId) =>
        ActiveTab.Panel(panelId) ?? Settings.Workspaces.SelectMany(t => t.Panels).FirstOrDefault(p => p.Id == panelId);

    /// <summary>A Files pane's place, filter and Recycle Bin state in words.</summary>
    internal string FilesStateForExercise(string panelId)
    {
        if (FindPanel(panelId) is not { } panel) return "no panel";
        var location = panel.FilesLocation;
        string place = location.Kind switch
        {
            FilesLocationKind.ThisPC => "This PC",
            FilesLocationKind.RecycleBin => "Recycle Bin",
            FilesLocationKind.FavouriteGroup => "Favourites " + location.GroupId,
            FilesLocationKind.Query => "Search",
            _ => panel.Folder,
        };
        string filter = location.IsRecycleBin ? panel.RecycleFilter : FilterOf(panel).Text;
        string text = place + " · Filter: " + (filter.Length == 0 ? "empty" : filter);
        if (location.IsRecycleBin && recycleViews.TryGetValue(panelId, out var bin))
        {
            var snapshot = session.Application.Recycling.Snapshot;
            bool stale = bin.Pending != null || !bin.Rows.Key.StartsWith(snapshot.Revision + "\n", StringComparison.Ordinal);
            text += $" · {bin.Rows.Items.Length:N0} rows" + (stale ? " · filter is stale" : "");
        }
        return text;
    }

    /// <summary>A Files pane's rectangle selection: where it started, whether it moved, and how it combines.</summary>
    internal string FilesBandForExercise(string panelId)
    {
        if (FindPanel(panelId) is not { } panel) return "no panel";
        var view = FilesOf(panel);
        return $"band={(view.Band is { } band ? band.ToString() : "none")} moved={view.BandMoved} row={view.BandRowPress} "
            + $"mode={view.BandMode} selected={view.Selected.Count}";
    }

    internal float FilesListBottom(string panelId) => FindPanel(panelId) is { } panel ? FilesOf(panel).ListBottomScreen : 0;

    internal float FilesListScroll(string panelId) => FindPanel(panelId) is { } panel ? FilesOf(panel).ListScroll : 0;

    internal void SetFilesViewStepForExercise(string panelId, int step)
    {
        if (FindPanel(panelId) is not { } panel) return;
        panel.ItemViewStep = FileViewGeometry.Normalize(step, panel.FilesViewMode);
        SaveLayout();
    }

    /// <summary>Whether a path waits in a pane to be selected once it is listed (hidden by a filter, or not there yet).</summary>
    internal bool IsPendingExternalSelection(string panelId, string path) =>
        FindPanel(panelId) is { } panel && (FilesOf(panel).ExternalSelection.Equals(path, StringComparison.OrdinalIgnoreCase)
            || FilesOf(panel).SelectWhenListed.Contains(path, StringComparer.OrdinalIgnoreCase));

    /// <summary>How many results a search panel has chosen.</summary>
    internal int ContextResultSelection(string panelId) => searches.GetValueOrDefault(panelId)?.Items.Selected.Count ?? 0;

    /// <summary>Leaves every search of the active tab without a query, so what stays on screen is the media alone.</summary>
    internal void ResetQueryForExercise()
    {
        foreach (var panel in ActiveTab.Panels.Where(p => p.Kind == PanelKind.Search))
        {
            var view = QueryOf(panel);
            ApplyQueryDefinition(panel, view, view.Definition with { Query = "" });
        }
    }

    /// <summary>How far the watched picture has faded in: drawn from its own texture is all the way.</summary>
    internal float VisualWatchFade => visualWatchTexture != 0 ? 1f : 0f;

    /// <summary>The path's thumbnail is on the GPU, made from the file as it is now.</summary>
    internal bool VisibleUnchangedThumbnailReady(string path) => visualTextures.Any(pair => pair.Key.Thumbnail
        && pair.Key.Path.Equals(path, StringComparison.OrdinalIgnoreCase) && pair.Value.Id != 0
        && FileVisuals.RequestState(pair.Key, visualLifetime.Token) is { Unavailable: false } state
        && (state.Stamp is null || state.Stamp == pair.Value.Stamp));

    /// <summary>Every path with a picture on the GPU.</summary>
    internal IReadOnlySet<string> TexturedPathsForExercise =>
        visualTextures.Keys.Select(key => key.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Holds pixels on the GPU as a folder's texture, in the cache the drawn rows use.</summary>
    internal void HoldTextureForExercise(string folder, VisualPixels pixels)
    {
        ReleaseTextureForExercise(folder);
        nint made = UploadImage?.Invoke(pixels.Width, pixels.Height, pixels.Rgba) ?? 0;
        if (made == 0) return;
        visualTextures[new FileVisualKey(folder, true, false, Math.Max(pixels.Width, pixels.Height))] =
            new(made, null, pixels.Width, pixels.Height, pixels.Rgba.Length, ++visualClock);
        visualTextureBytes += pixels.Rgba.Length;
    }

    /// <summary>Lets every texture held for a path go.</summary>
    internal void ReleaseTextureForExercise(string path)
    {
        foreach (var pair in visualTextures.Where(pair => pair.Key.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).ToArray())
            ReleaseVisualTexture(pair.Key, pair.Value);
    }

    /// <summary>How often each folder the active tab's Files panes list was opened, by path.</summary>
    internal IReadOnlyDictionary<string, FolderUse.Heat> FolderUsesForExercise =>
        ActiveTab.Panels.Where(p => p.Kind == PanelKind.Files && filesViews.ContainsKey(p.Id))
            .SelectMany(p => filesViews[p.Id].Use)
            .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a recipe panel's result is ready.</summary>
    internal bool CustomReadyForExercise(string panelId) =>
        recipeStates.TryGetValue(panelId, out var state) && state.Ready && state.Result != null;

    /// <summary>Lines on the map that join the selection to another program on this PC.</summary>
    internal (SceneItem Program, SceneItem Connection)[] MapConnectionLinks()
    {
        if (scene?.LineBindings is not { } bindings || Selected is not { } selected) return [];
        var items = scene.Items.GroupBy(i => i.Key).ToDictionary(g => g.Key, g => g.First());
        return bindings
            .Where(b => b.AKey == selected.Key || b.BKey == selected.Key)
            .Select(b => b.AKey == selected.Key ? b.BKey : b.AKey)
            .Where(items.ContainsKey)
            .Select(key => items[key])
            .Where(item => item.IsProcess)
            .Select(item => (selected, item))
            .ToArray();
    }
}
