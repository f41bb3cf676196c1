/*
 * Tracks which rows each Files pane currently lists, opens and reveals items, picks what the
 * Details pane inspects, and moves panes between locations with back, forward and up history. A
 * pane's listing is published into filesOrder under a key built from its location, filter,
 * FilesBelow flag and the hidden-files setting; CurrentFilesSelection and Details use a published
 * view only when its key still equals the pane's current key. Location changes made here go
 * through Navigate, which saves cursor and scroll, drops the published view and clears selection.
 * Per-pane FilesView state is created on first use and shared by these methods. Transient result
 * owners count as visible only while they are marked in the current or previous frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ImGui = ImGuiNET.ImGui;
using ImGuiCond = ImGuiNET.ImGuiCond;
using ImGuiMouseButton = ImGuiNET.ImGuiMouseButton;
using ImGuiStyleVar = ImGuiNET.ImGuiStyleVar;
using ImGuiTreeNodeFlags = ImGuiNET.ImGuiTreeNodeFlags;
using ImGuiWindowFlags = ImGuiNET.ImGuiWindowFlags;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Only transient owners are stamped with the frame they were drawn in; InspectionOwnerVisible
    /// reads this stamp.
    /// </summary>
    private void MarkTransientResultOwner(string owner)
    {
        if (IsTransientResultOwner(owner)) transientResultFrames[owner] = ImGui.GetFrameCount();
    }

    /// <summary>
    /// A normal pane is visible when its layout leaf is expanded and it is the leaf's active tab.
    /// </summary>
    private bool InspectionOwnerVisible(string owner)
    {
        if (!IsTransientResultOwner(owner))
        {
            var pane = ActiveTab.Panel(owner);
            var node = pane is null ? null : WorkspaceLayout.LeafOf(ActiveTab.Layout, pane.Id);
            return node is { Collapsed: false } && node.ActivePanel == owner;
        }
        // A transient owner also needs its producer to still exist: the results source, or an
        // open, unfrozen find with non-blank text.
        var producer = owner is EverywhereInspectionOwner or LocalResultsInspectionOwner
            ? sourcePanel == "results"
            : findOpen && search.Trim().Length > 0 && !Frozen;
        var frame = ImGui.GetFrameCount();
        // One frame of lag is allowed: a stamp of 100 passes at frames 100 and 101 and fails at
        // 102.
        return producer && transientResultFrames.TryGetValue(owner, out var shown)
               && (shown == frame || shown == frame - 1);
    }

    /// <summary>
    /// Query panes are keyed by id alone. Folder panes combine the uppercased location, filter key,
    /// FilesBelow and ShowHiddenFiles, so changing any of these invalidates the published view,
    /// while paths differing only in case share a key.
    /// </summary>
    private string CurrentFilesKey(PanelState p) => p.FilesLocation.IsQuery
        ? "query\n" + p.Id
        : FavouriteLocations.Of(p).ToUpperInvariant() + "\n" + FilterKey(FilterOf(p))
          + "\n" + p.FilesBelow + "\n" + Settings.ShowHiddenFiles;
    /// <summary>
    /// Returns an empty array when the pane has never published a view.
    /// </summary>
    private BrowseEntry[] CurrentFilesRows(PanelState p)
        => filesOrder.TryGetValue(p.Id, out var view) ? view.RowsFor(CurrentFilesKey(p)) : [];
    /// <summary>
    /// Selection is read only from a view whose key matches the current one, so entries from an
    /// earlier location never reach commands.
    /// </summary>
    private BrowseEntry[] CurrentFilesSelection(PanelState p)
        => filesOrder.TryGetValue(p.Id, out var view) && view.Key == CurrentFilesKey(p)
            ? view.Selected(FilesOf(p).Selected) : [];
    /// <summary>
    /// Returns an empty array when the id names no pane in the active tab.
    /// </summary>
    internal string[] FilesCommandPaths(string panelId)
        => ActiveTab.Panel(panelId) is { } p ? CurrentFilesSelection(p).Select(e => e.Path).ToArray() : [];
    internal string ContextPasteDestination => menuFileTarget?.PasteDestination ?? "";
    internal string[] ContextFilePaths => menuFileTarget?.Paths.ToArray() ?? [];
    /// <summary>
    /// The global selection is used only while find is closed, the focused pane is not a transient
    /// owner, and that pane is missing or a FolderMap.
    /// </summary>
    public bool UseGlobalContextSelection
        => !findOpen && !IsTransientResultOwner(focusedPanel)
           && ActiveTab.Panel(focusedPanel)?.Kind is null or PanelKind.FolderMap;
    private void RememberPreparedItemRow(SceneItem item)
        => RememberPreparedItemRow(item.Key);

    /// <summary>
    /// Stores the centre of the last drawn ImGui item, keyed by offering panel and item key.
    /// </summary>
    private void RememberPreparedItemRow(string key)
    {
        BeginPreparedItemFrame();
        // At most 8192 rows are kept per frame; later rows are dropped, so HasPreparedItemRow is
        // false for them.
        if (preparedItemRows.Count >= 8192) return;
        preparedItemRows[offeringPanel + "\n" + key] = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) * 0.5f;
    }

    /// <summary>
    /// The first call of each frame clears the map, so stored points never outlive the frame in
    /// which they were drawn.
    /// </summary>
    private void BeginPreparedItemFrame()
    {
        int frame = ImGui.GetFrameCount();
        if (preparedItemRowsFrame == frame) return;
        preparedItemRows.Clear();
        preparedItemRowsFrame = frame;
    }

    internal bool HasPreparedItemRow(string key, string panelId) => preparedItemRows.ContainsKey(panelId + "\n" + key);
    /// <summary>
    /// Throws for rows not drawn this frame, so callers check HasPreparedItemRow first.
    /// </summary>
    internal Vector2 PreparedItemRowPoint(string key, string panelId)
        => preparedItemRows.TryGetValue(panelId + "\n" + key, out var point) ? point
            : throw new InvalidOperationException("Prepared item row is not visible: " + key);

    private void PublishFilesRows(PanelState p, BrowseEntry[] rows, bool ready)
    {
        string key = CurrentFilesKey(p);
        // The old view object is reused only when key, ready flag and the same rows array
        // reference all match; otherwise a new view is built, or an empty one while the listing is
        // not ready.
        var view = filesOrder.TryGetValue(p.Id, out var old) && old.Key == key && old.Ready == ready && old.Rows == rows
            ? old
            : ready ? new FilesCurrentView(key, rows) : FilesCurrentView.Empty(key);
        filesOrder[p.Id] = view;
        var state = FilesOf(p);
        // After selection is pruned against the rows, anchor, cursor and editing path are cleared
        // if they are no longer listed. The cursor is cleared only when ready, so a cursor
        // restored by Navigate survives while the listing loads.
        view.Reconcile(state.Selected);
        if (!view.Rows.Any(e => e.Path.Equals(state.Anchor, StringComparison.OrdinalIgnoreCase))) state.Anchor = "";
        if (ready && state.Cursor.Length > 0
            && !view.Rows.Any(e => e.Path.Equals(state.Cursor, StringComparison.OrdinalIgnoreCase))) state.Cursor = "";
        if (state.Editing.Length > 0
            && !view.Rows.Any(e => e.Path.Equals(state.Editing, StringComparison.OrdinalIgnoreCase))) state.Editing = "";
    }

    /// <summary>
    /// No target is kept for network or process items or for paths that are not fully qualified.
    /// For a Files origin pane, its current rows are passed to the captured target.
    /// </summary>
    private void CaptureMenuFileTarget(SceneItem? item, string[] paths, string? panel)
        => menuFileTarget = item is null || item.IsNetwork || item.IsProcess
                            || !Path.IsPathFullyQualified(item.Path) ? null
            : FileCommandTarget.Capture(item.Path, item.IsDirectory, paths, panel, ActiveTab.Id,
                ActiveTab.Panel(panel) is { Kind: PanelKind.Files } filesPane ? CurrentFilesRows(filesPane) : null);

    /// <summary>Opens a captured Files item with exactly the same normal-click commands as the pane.</summary>
    public void OpenFileItemContext(BrowseEntry item, string? originPanelId = null)
    {
        OpenContext(BrowseItem(item));
        menuFilesPanel = originPanelId;
        // The target is captured from menuItem after OpenContext and menuFilesPanel are set, so
        // these calls must stay in this order.
        CaptureMenuFileTarget(menuItem, [item.Path], originPanelId);
    }

    public void FileItemRowCommands(BrowseEntry item, string? originPanelId = null)
    {
        // Right-click opens the item's context menu; middle-click on a folder shows it in a new
        // Files folder tab.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) OpenFileItemContext(item, originPanelId);
        if (item.IsDirectory && ImGui.IsItemClicked(ImGuiMouseButton.Middle))
            ShowFileInFiles(item, newTab: true, preferredPanelId: originPanelId);
    }

    public void ItemRowCommands(SceneItem item) => RowContext(item);

    private void OpenFileItems(BrowseEntry[] items, string? originPanelId)
    {
        // Nothing happens for an empty batch or one over McpOpenLimit.
        if (items.Length is < 1 or > McpOpenLimit) return;
        foreach (var item in items)
            if (items.Length > 1 && item.IsDirectory) ShowFileInFiles(item, true, originPanelId);
            else OpenFileItem(item, originPanelId);
    }

    public void OpenFileItem(BrowseEntry item, string? originPanelId = null)
    {
        // Paths inside the recycle area are shown in Files as folders rather than opened through
        // the shell.
        if (RecyclePaths.IsInternal(item.Path))
        {
            ShowFileInFiles(item with { IsDirectory = true }, preferredPanelId: originPanelId);
            return;
        }
        // A folder opened from a Files pane that is its leaf's active tab navigates that pane in
        // place.
        if (item.IsDirectory && ActiveTab.Panel(originPanelId) is { Kind: PanelKind.Files } origin
            && WorkspaceLayout.LeafOf(ActiveTab.Layout, origin.Id)?.ActivePanel == origin.Id)
        {
            BrowseTo(origin, item.Path);
            focusedPanel = origin.Id;
            return;
        }
        if (item.IsDirectory)
        {
            ShowFileInFiles(item, preferredPanelId: originPanelId);
            return;
        }
        string path = item.Path;
        // Files go to the shell; the path is copied into a local before the closure captures it.
        Shell(_ => ShellActions.Open(path));
    }

    public void ShowFileInFiles(BrowseEntry item, bool newTab = false, string? preferredPanelId = null)
    {
        string workspace = ActiveTab.Id;
        // The work is deferred through Run, and it is abandoned if the active workspace changed in
        // the meantime.
        Run(() =>
        {
        if (ActiveTab.Id != workspace) return Task.CompletedTask;
        string folder = item.IsDirectory ? item.Path : Paths.Parent(item.Path);
        var visibleFiles = WorkspaceLayout.VisibleFiles(ActiveTab)
            .Where(p => WorkspaceLayout.LeafOf(ActiveTab.Layout, p.Id) is { Collapsed: false }).ToArray();
        // Candidate order: the preferred pane, the focused pane, then any visible expanded Files
        // pane. Repeats are harmless because only the first is taken.
        var panes = visibleFiles
            .Where(p => p.Id == preferredPanelId)
            .Concat(visibleFiles.Where(p => p.Id == focusedPanel)).Concat(visibleFiles);
        PanelState? panel = panes.FirstOrDefault()
                            ?? ActiveTab.Panels.FirstOrDefault(p => p.Kind == PanelKind.Files);
        bool reusedExistingFiles = panel is not null;
        panel ??= WorkspaceLayout.TryAdd(ActiveTab, PanelKind.Files, focusedPanel, DockZone.Center);
        if (panel is null)
        {
            session.ReportMessage("This workspace is full. Close a tab before showing this item in Files.");
            return Task.CompletedTask;
        }
        // A folder tab is opened only when an existing pane was reused; a freshly added pane
        // already shows the new folder.
        if (newTab && reusedExistingFiles)
        {
            panel = WorkspaceLayout.OpenFolderTab(ActiveTab, panel.Id, folder);
            if (panel is null)
            {
                session.ReportMessage("This workspace is full. Close a tab before opening another folder tab.");
                return Task.CompletedTask;
            }
        }
        var panelNode = WorkspaceLayout.LeafOf(ActiveTab.Layout, panel.Id);
        if (panelNode is not null)
        {
            // The pane's leaf is expanded and switched to this pane so the revealed item can be
            // seen.
            panelNode.Collapsed = false;
            panelNode.Active = panelNode.Panels.IndexOf(panel.Id);
        }
        // Clearing FilesBelow and the filters makes the folder list directly, so the revealed item
        // cannot be filtered out.
        panel.FilesBelow = false;
        ClearFilesFilters(panel);
        BrowseTo(panel, folder);
        focusedPanel = panel.Id;
        if (newTab && reusedExistingFiles) OpenedInNewTab(panel);
        if (!item.IsDirectory)
        {
            var state = FilesOf(panel);
            state.Cursor = item.Path;
            state.Selected.Clear();
            // The pending selection with a 15-second deadline covers a listing that is not ready
            // yet.
            state.SelectWhenListed = [item.Path];
            state.SelectUntilUtc = DateTime.UtcNow.AddSeconds(15);
            state.ScrollToCursor = true;
            // BrowseTo drops the published view unless the folder is unchanged, so immediate
            // selection mostly happens when revealing a file in the folder already shown.
            if (CurrentFilesRows(panel).Any(e => e.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase))) state.Selected.Add(item.Path);
        }
        SaveLayout();
        return Task.CompletedTask;
        });
    }

    /// <summary>Shows a file in its source place in Details without changing another pane's selection.</summary>
    public void InspectFileItem(BrowseEntry item, string panelId)
    {
        // Clearing the empty-result owner lets this item win in Details.
        emptyResultInspectionOwner = "";
        externalFileInspection = item;
        externalInspectionPanel = panelId;
        externalInspectionWorkspace = ActiveTab.Id;
        focusedPanel = panelId;
    }

    public void ClearFileInspection(string panelId)
    {
        // The empty-result owner and the external inspection are cleared independently; only the
        // owning panel ends the external one.
        if (emptyResultInspectionOwner == panelId) emptyResultInspectionOwner = "";
        if (externalInspectionPanel != panelId) return;
        externalFileInspection = null;
        externalInspectionPanel = "";
        ClearSelectedPreview();
    }

    private void InspectCommandItem(SceneItem item)
    {
        if (menuFileTarget is { OriginPanelId: { } originId } && ActiveTab.Panel(originId) is { } origin)
        {
            // The captured entry keeps its listing data; a minimal entry is made when the item was
            // not captured.
            var entry = menuFileTarget.Items.FirstOrDefault(e => e.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase))
                        ?? new BrowseEntry(item.Path, Paths.Name(item.Path), item.IsDirectory, 0, null, false);
            if (origin.Kind == PanelKind.Files)
            {
                var state = FilesOf(origin);
                // A listed item becomes the cursor; an existing multi-selection that already holds
                // it is kept.
                if (CurrentFilesRows(origin).Any(e => e.Path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!state.Selected.Contains(entry.Path)) { state.Selected.Clear(); state.Selected.Add(entry.Path); }
                    state.Cursor = entry.Path; state.TreeFocused = false;
                }
                else if (entry.IsDirectory) { BrowseTo(origin, entry.Path); state.TreeFocused = true; }
                else ShowFileInFiles(entry, preferredPanelId: origin.Id);
                focusedPanel = origin.Id;
            }
            else InspectFileItem(entry, origin.Id);
            return;
        }
        // Observed-file keys have their own selection path; other items use the general selection.
        if (item.Key.StartsWith("observed-file:", StringComparison.Ordinal)) { SelectObservedFile(item.Path); return; }
        SelectItem(item);
    }

    private void DrawInlineFileCommands(BrowseEntry item, string? originPanelId = null)
    {
        // The menu state is swapped so DrawItemActions acts on this item, and the finally block
        // restores it even if drawing throws.
        var previousItem = menuItem;
        var previousPaths = menuPaths;
        var previousPanel = menuFilesPanel;
        var previousTarget = menuFileTarget;
        try
        {
            menuItem = BrowseItem(item);
            menuPaths = [item.Path];
            menuFilesPanel = originPanelId;
            CaptureMenuFileTarget(menuItem, menuPaths, originPanelId);
            DrawItemActions(menuItem);
        }
        finally
        {
            menuItem = previousItem;
            menuPaths = previousPaths;
            menuFilesPanel = previousPanel;
            menuFileTarget = previousTarget;
        }
    }

    /// <summary>
    /// Returns true when it drew Details content, false to let the caller draw something else. The
    /// order is: empty-result note, external inspection, then the owning Files pane.
    /// </summary>
    private bool DrawCurrentFilesDetails()
    {
        DetailsFilePath = "";
        // Transient owners whose producer or drawing has gone are cleared before any choice is
        // made.
        if (IsTransientResultOwner(externalInspectionPanel) && !InspectionOwnerVisible(externalInspectionPanel))
            ClearFileInspection(externalInspectionPanel);
        if (IsTransientResultOwner(emptyResultInspectionOwner) && !InspectionOwnerVisible(emptyResultInspectionOwner))
            ClearFileInspection(emptyResultInspectionOwner);
        var focusedPane = ActiveTab.Panel(focusedPanel);
        if (emptyResultInspectionOwner.Length > 0)
        {
            if (externalInspectionWorkspace == ActiveTab.Id
                && (focusedPanel == emptyResultInspectionOwner || focusedPane?.Kind == PanelKind.Details)
                && InspectionOwnerVisible(emptyResultInspectionOwner))
            {
                ClearSelectedPreview();
                EmptyNote("Nothing selected in these results.");
                return true;
            }
            emptyResultInspectionOwner = "";
        }
        // Focusing a Files pane makes it the Details owner and drops external inspection. Focusing
        // a Details pane keeps the previous owner, and focusing anything else clears it.
        if (focusedPane?.Kind == PanelKind.Files) { filesDetailsOwner = focusedPane.Id; filesDetailsWorkspace = ActiveTab.Id; externalFileInspection = null; externalInspectionPanel = ""; }
        else if (focusedPane?.Kind != PanelKind.Details) { filesDetailsOwner = ""; filesDetailsWorkspace = ""; }
        // External inspection survives only while its own panel or a Details pane has focus.
        if (focusedPane is not null && focusedPane.Kind != PanelKind.Details && focusedPane.Id != externalInspectionPanel)
        { externalFileInspection = null; externalInspectionPanel = ""; }
        if (externalFileInspection is { } external && externalInspectionWorkspace == ActiveTab.Id
            && (focusedPanel == externalInspectionPanel || focusedPane?.Kind == PanelKind.Details)
            && InspectionOwnerVisible(externalInspectionPanel))
        {
            DetailsFilePath = external.Path;
            DrawBrowsedDetails(external);
            return true;
        }
        // The owner must be in this workspace, still a Files pane, expanded and the active tab of
        // its leaf.
        if (filesDetailsWorkspace != ActiveTab.Id || ActiveTab.Panel(filesDetailsOwner) is not { Kind: PanelKind.Files } p
            || WorkspaceLayout.LeafOf(ActiveTab.Layout, p.Id) is not { Collapsed: false } node || node.ActivePanel != p.Id) return false;
        var state = FilesOf(p);
        if (p.FilesLocation.IsRecycleBin) { DrawRecycleDetails(p); return true; }
        // When the folder tree has focus and is shown, Details describes the current folder
        // itself.
        if (state.TreeFocused && node.FilesTreeVisible == true && p.Folder.Length > 0)
        {
            DetailsFilePath = p.Folder;
            DrawBrowsedDetails(new BrowseEntry(p.Folder, Paths.Name(p.Folder), true, 0, null, false));
            return true;
        }
        // Folder panes use the primary entry of a view with a matching key; query panes use the
        // primary hit.
        var active = !p.FilesLocation.IsQuery
            ? (filesOrder.TryGetValue(p.Id, out var view) && view.Key == CurrentFilesKey(p) ? view.Primary(state.Selected, state.Cursor) : null)
            : QueryState(p.Id)?.Items.PrimaryHit is { } hit ? ResultEntry(hit) : null;
        if (active is null) { ClearSelectedPreview(); EmptyNote("Nothing selected in this Files pane."); }
        else { DetailsFilePath = active.Path; DrawBrowsedDetails(active); }
        return true;
    }

    /// <summary>
    /// Per-pane state is created on first use and keyed by pane id.
    /// </summary>
    private FilesView FilesOf(PanelState p)
        => filesViews.TryGetValue(p.Id, out var s) ? s : filesViews[p.Id] = new FilesView();

    private static string FolderLabel(string folder) => folder.Length == 0 ? "This PC" : folder;

    private void BrowseTo(PanelState p, string folder, bool byUser = true)
        => Navigate(p, folder, Going.To, byUser);

    private void BrowseTo(PanelState p, FilesLocation location, bool byUser = true)
        => Navigate(p, location, Going.To, byUser);

    /// <summary>
    /// Folder keys are the raw path, which Navigate compares with Paths.Under when setting the
    /// address ghost.
    /// </summary>
    private static string FilesLocationKey(FilesLocation location) => location.Kind switch
    {
        FilesLocationKind.Folder => location.Path,
        FilesLocationKind.FavouriteGroup => FavouriteLocations.Key(location.GroupId),
        FilesLocationKind.RecycleBin => "@place/recycle-bin",
        FilesLocationKind.Query => "@query/" + location.FavouriteId + "/" + location.Query?.GetHashCode(),
        _ => ""
    };

    /// <summary>Moves one independent Files pane to a specific folder.</summary>
    private void Navigate(PanelState p, string folder, Going how, bool byUser = true)
    {
        // Folder strings that name a favourite group become group locations.
        Navigate(p, FavouriteLocations.TryGroup(folder, out string id)
            ? FilesLocation.ForGroup(id) : FilesLocation.ForFolder(folder), how, byUser);
    }

    /// <summary>Moves one pane to a favourite or real storage location, keeping query views temporary.</summary>
    private void Navigate(PanelState p, FilesLocation location, Going how, bool byUser = true)
    {
        // Normalizing first makes the equality check and the keys compare normalized forms.
        // Navigating to the same location only cancels the external selection and keeps history
        // and selection.
        location = location.Normalize();
        var oldLocation = p.FilesLocation;
        string oldKey = FilesLocationKey(oldLocation), newKey = FilesLocationKey(location);
        if (location == oldLocation)
        {
            CancelExternalSelection(FilesOf(p));
            return;
        }
        var state = FilesOf(p); CancelExternalSelection(state);
        // Scroll and cursor are remembered under the old key. Above McpPathLimit, one entry is
        // evicted: the first that the key enumeration yields.
        state.Memory[oldKey] = (state.ListScroll, state.Cursor);
        if (state.Memory.Count > McpPathLimit) state.Memory.Remove(state.Memory.Keys.First());
        var address = AddressOf(p);
        // The address ghost keeps a deeper folder while moving within its branch. It is set only
        // for folder-to-folder moves where the start lies under the new folder and differs from
        // it, and cleared otherwise.
        string start = address.Ghost.Length > 0 && Paths.Under(address.Ghost, oldKey)
            ? address.Ghost : oldKey;
        address.Ghost = oldLocation.Kind == FilesLocationKind.Folder
                        && location.Kind == FilesLocationKind.Folder
                        && newKey.Length > 0 && start.Length > 0 && Paths.Under(start, newKey)
                        && !start.Equals(newKey, StringComparison.OrdinalIgnoreCase)
                        ? start : "";
        // Back moves the old location onto Forward; other moves push it onto Back, and only
        // Forward moves keep the forward stack.
        if (how == Going.Back) PushLimited(state.Forward, oldLocation);
        else
        {
            PushLimited(state.Back, oldLocation);
            if (how != Going.Forward) state.Forward.Clear();
        }
        if (oldLocation.IsQuery) StopQueryView(p.Id, oldLocation);
        // Removing the published view means readers see no rows or selection until the new listing
        // is published.
        p.FilesLocation = location; filesOrder.Remove(p.Id);
        state.Selected.Clear(); state.FavouriteSelected.Clear(); state.FavouriteAnchor = "";
        state.Anchor = ""; state.Reveal = false; state.RevealFrames = 0; state.Band = null;
        state.Editing = ""; state.EditWhenListed = ""; state.TreeFocused = false; state.ExternalSelection = "";
        state.PendingRecent = location.Kind == FilesLocationKind.Folder ? location.Path : "";
        // Visits are recorded only for folder moves made by the user.
        if (byUser && location.Kind == FilesLocationKind.Folder) state.Visit.Ask(location.Path);
        else state.Visit.Leave();
        state.BelowCancel?.Cancel(); state.BelowFor = ""; state.Below = null; state.BelowSearching = false;
        // A remembered cursor and scroll are restored for a location seen before; otherwise both
        // start empty.
        if (state.Memory.TryGetValue(newKey, out var saved))
        { state.Cursor = saved.Cursor; state.RestoreScroll = saved.Scroll; state.RestoreFrames = 0; }
        else { state.Cursor = ""; state.RestoreScroll = 0; state.RestoreFrames = 0; }
        // Going up from a child folder selects and scrolls to that child, overriding any
        // remembered scroll.
        if (how == Going.Up && oldLocation.Kind == FilesLocationKind.Folder
            && location.Kind == FilesLocationKind.Folder && oldKey.Length > 0 && Paths.Under(oldKey, newKey))
        { state.Cursor = oldKey; state.Selected.Add(oldKey); state.Anchor = oldKey; state.ScrollToCursor = true; state.RestoreScroll = null; }
        SaveLayout();
    }

    private void GoBack(PanelState p)
    { var state = FilesOf(p); if (state.Back.Count > 0) Navigate(p, state.Back.Pop(), Going.Back); }

    private void GoForward(PanelState p)
    { var state = FilesOf(p); if (state.Forward.Count > 0) Navigate(p, state.Forward.Pop(), Going.Forward); }

    private void GoUp(PanelState p)
    {
        // A query that is not a favourite goes up to its scope folder, using a default definition
        // when none is set, or to This PC when the scope is null.
        if (p.FilesLocation.IsQuery && p.FilesLocation.FavouriteId.Length == 0)
        {
            Navigate(p, QueryScope(p.FilesLocation.Query
                ?? new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true)) ?? "", Going.Up);
            return;
        }
        if (p.FilesLocation.IsQuery)
        {
            var location = p.FilesLocation;
            // A favourite query goes to its favourite's parent, else its parent group, else
            // "root".
            string parent = Settings.Favourites.Find(location.FavouriteId)?.Parent
                            ?? (Settings.Favourites.IsGroup(location.ParentGroupId) ? location.ParentGroupId : "root");
            Navigate(p, FilesLocation.ForGroup(parent), Going.Up);
            return;
        }
        if (p.FavouriteGroupId.Length > 0)
        {
            // The root group goes up to This PC; other groups go to their parent group.
            if (p.FavouriteGroupId == "root") BrowseTo(p, "");
            else Navigate(p, FavouriteLocations.Key(Settings.Favourites.Find(p.FavouriteGroupId)?.Parent ?? "root"), Going.Up);
            return;
        }
        if (p.Folder.Length > 0)
        {
            string parent = Paths.Parent(p.Folder);
            // A folder goes to its parent, or to This PC when the parent is empty or equals the
            // folder.
            Navigate(p, parent is { Length: > 0 } && !parent.Equals(p.Folder, StringComparison.OrdinalIgnoreCase)
                ? parent : "", Going.Up);
        }
    }

    /// <summary>The one other visible Files pane, when there is exactly one.</summary>
    private PanelState? OtherFiles(PanelState p) => WorkspaceLayout.VisibleFiles(ActiveTab, p.Id) is [var one] ? one : null;

    /// <summary>One pane's controls: <c>[↑][〈][〉][Address]   [Search]</c>, or compact controls
    /// when narrow. Navigation is native navigation; finding is a separate search.</summary>
    internal void DrawFilesInputs(PanelState p, float room)
    {
        // Dispatch order: recycle bin, favourite group, live query, saved query, then the narrow
        // or full folder controls.
        if (p.FilesLocation.IsRecycleBin) { DrawRecycleInputs(p, room); return; }
        if (p.FavouriteGroupId.Length > 0) { DrawFavouriteInputs(p, room); return; }
        bool shortcut = FilesSearchShortcut(p);
        if (FilesLiveQuery(p))
        {
            DrawFilesLiveQueryInputs(p, room, shortcut);
            return;
        }
        if (p.FilesLocation.IsQuery)
        {
            if (shortcut) QueryOf(p).Focus = true;
            DrawFilesQueryInputs(p, room);
            return;
        }
        float first = ImGui.GetCursorScreenPos().X;
        // Below 360 scaled pixels the controls are compact, and the search shortcut starts a blank
        // live search instead.
        if (room < S(360)) { if (shortcut) { StartFilesSearch(p, ""); DrawFilesLiveQueryInputs(p, room, true); return; } DrawCompactFilesInputs(p, room); return; }
        DrawFilesNavigation(p, "Up one folder [Backspace or Alt+Up]", p.Folder.Length > 0);
        // Locations that cannot be searched get a spacer of the row height instead of the address
        // and search box.
        if (!FilesSearchLocation(p)) { ImGui.Dummy(new Vector2(1, S(22))); return; }
        float gap = S(4); float search = room - (ImGui.GetCursorScreenPos().X - first) - gap;
        // The search box takes the search room minus 150, clamped to 110 to 190, and the address
        // gets the rest: with 400 the box is 190 and the address 210; with 250 the box is 110 and
        // the address 140.
        float box = Math.Clamp(search - S(150), S(110), S(190));
        DrawAddressBar(FilesHost(p), search - box);
        ImGui.SameLine(0, gap);
        DrawFilesSearchBox(p, box, shortcut);
    }
}
