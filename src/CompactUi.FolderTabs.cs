/*
 * Draws the folder tabs of Files panels and runs their lifecycle: opening, closing, switching,
 * reopening, and cleaning up per-panel view state, plus copying or moving items into another
 * visible pane. Drawing is immediate-mode. A drag that starts on a tab is stored in
 * `folderTabDrag`, `folderDragWorkspace` and `folderDragLeaf` for the strip's drop handling.
 * Opening and closing are queued through `Run` with captured ids, and the queued work looks up the
 * workspace and panel again before acting. Popups are requested by setting a flag in one method,
 * and a later Draw method opens them and clears the flag.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// <summary>
    /// Builds the tab from two invisible buttons, a select area and a close area of `closeWidth` at
    /// the right, then paints the background, clipped name and close icon over them.
    /// `PushID(panel.Id)` keeps the "folder-tab", "close" and menu IDs unique for each panel.
    /// </summary>
    private void DrawFolderTab(WorkspaceTab tab, LayoutNode leaf, PanelState panel, bool current, float width, bool dragging)
    {
        float height = MathF.Round(S(22));
        // The close area is capped at 55% of the tab, so a narrow tab keeps a select area; for
        // example, width 20 at scale 1 gives min(18, 11) = 11.
        float closeWidth = Math.Min(S(18), width * 0.55f);
        Vector2 min = ImGui.GetCursorScreenPos();
        Vector2 max = min + new Vector2(width, height);
        ImGui.PushID(panel.Id);
        // `Math.Max` keeps the select button at least one pixel wide even when `closeWidth` takes
        // up the whole tab.
        bool selected = ImGui.InvisibleButton("folder-tab", new Vector2(Math.Max(1, width - closeWidth), height));
        bool hover = ImGui.IsItemHovered();
        bool middleClose = ImGui.IsItemClicked(ImGuiMouseButton.Middle);
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right))
            ImGui.OpenPopup("folder-tab-menu");
        // A drag begins only after the held tab moves more than `S(6)` and no tab or panel drag is
        // already running. The panel, workspace and leaf are kept so the drop can be resolved
        // later.
        if (ImGui.IsItemActive() && folderTabDrag is null && dragPanel is null && ImGui.IsMouseDragging(ImGuiMouseButton.Left, S(6)))
        {
            folderTabDrag = panel.Id;
            folderDragWorkspace = tab.Id;
            folderDragLeaf = leaf;
        }
        Record("files.tab." + panel.Id);
        Tip(FileTabHint(panel) + "\nDrag within the strip to reorder; drag outside it to move the panel. Middle-click closes this tab.");
        ImGui.SetCursorScreenPos(new Vector2(max.X - closeWidth, min.Y));
        bool clicked = ImGui.InvisibleButton("close", new Vector2(closeWidth, height));
        // A middle-click on either the name area or the close area closes the tab.
        middleClose |= ImGui.IsItemClicked(ImGuiMouseButton.Middle);
        bool closeHover = ImGui.IsItemHovered();
        Record("files.tab.close." + panel.Id);
        Tip("Close folder tab [Ctrl+W]");
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        TabLook.Draw(draw, min, max, current, hover || closeHover);
        UiFonts.Push(UiFonts.Strong);
        // Clips the name to end `S(2)` before the close area; `Math.Max` stops the clip rectangle
        // from inverting when the tab is very narrow.
        draw.PushClipRect(min, new Vector2(Math.Max(min.X, max.X - closeWidth - S(2)), max.Y), true);
        draw.AddText(min + new Vector2(S(5), (height - ImGui.GetTextLineHeight()) / 2f),
            Palette.U(TabLook.Ink(current, hover || closeHover)), Fit(FileTabName(panel), Math.Max(0, width - closeWidth - S(8))));
        draw.PopClipRect();
        ImGui.PopFont();
        DrawIcon(draw, Icon.Close, new Vector2(max.X - closeWidth / 2f, min.Y + height / 2f), S(9),
            Palette.U(TabLook.CloseInk(closeHover)));
        // The tab is selected only when no drag is under way, so releasing a drag does not also
        // activate it.
        if (selected && !dragging && folderTabDrag is null && dragPanel is null)
        {
            leaf.Active = leaf.Panels.IndexOf(panel.Id);
            focusedPanel = panel.Id;
            SaveLayout();
        }
        // `CloseFolderTab` only queues the close, so the rest of this frame still draws the panel
        // safely.
        if (clicked || middleClose)
            CloseFolderTab(panel);
        FolderDropTarget(tab, leaf, panel.Id, min, max, false);
        if (ImGui.BeginPopup("folder-tab-menu"))
        {
            if (ImGui.MenuItem("New folder tab", "Ctrl+T", false, true)) NewFolderTab(panel);
            if (ImGui.MenuItem("Close folder tab", "Ctrl+W", false, true)) CloseFolderTab(panel);
            if (ImGui.MenuItem("Reopen closed folder tab", "Ctrl+Shift+T", false, HasClosedFolder)) ReopenFolderTab(panel);
            // `leaf.Panels[index ± 1]` is read only when the item is clicked, and a disabled item
            // never reports a click, so the first and last tabs never index out of range.
            int index = leaf.Panels.IndexOf(panel.Id);
            if (ImGui.MenuItem("Move left", "", false, index > 0)) ReorderFolder(panel.Id, leaf.Panels[index - 1], false);
            if (ImGui.MenuItem("Move right", "", false, index + 1 < leaf.Panels.Count)) ReorderFolder(panel.Id, leaf.Panels[index + 1], true);
            EndPopup();
        }
        ImGui.PopID();
        // Moves the cursor back to the tab's origin and reserves exactly `width` × `height`, so
        // the layout advances by one tab whatever the buttons did to the cursor.
        ImGui.SetCursorScreenPos(min);
        ImGui.Dummy(new Vector2(width, height));
    }

    /// <summary>
    /// Captures ids rather than objects because the work runs later. If `OpenFolderTab` returns
    /// null, the tab limit is reached, and `filesTabLimitRequested` makes `DrawFilesTabLimit` open
    /// its popup. With no folder, the new tab only waits to record its folder as recent; with a
    /// folder, `OpenedInNewTab` also starts a visit.
    /// </summary>
    private void NewFolderTab(PanelState source, string? folder = null)
    {
        string sourceId = source.Id;
        string workspaceId = ActiveTab.Id;
        Run(() =>
        {
            WorkspaceTab? tab = Settings.Workspaces.FirstOrDefault(t => t.Id == workspaceId);
            if (tab?.Panel(sourceId) is not PanelState origin || origin.Kind != PanelKind.Files)
                return Task.CompletedTask;
            PanelState? fresh = WorkspaceLayout.OpenFolderTab(tab, sourceId, folder);
            if (fresh is null)
            {
                filesTabLimitRequested = true;
                return Task.CompletedTask;
            }
            // Focus moves to the new tab only if the user is still on the same workspace when the
            // queued work runs.
            if (ActiveTab.Id == workspaceId) focusedPanel = fresh.Id;
            if (folder is null) FilesOf(fresh).PendingRecent = fresh.Folder; else OpenedInNewTab(fresh);
            SaveLayout();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// This overload always goes through `OpenedInNewTab`, which does nothing unless the location
    /// is a folder with a non-empty path.
    /// </summary>
    private void NewFolderTab(PanelState source, FilesLocation location)
    {
        string sourceId = source.Id;
        string workspaceId = ActiveTab.Id;
        Run(() =>
        {
            WorkspaceTab? tab = Settings.Workspaces.FirstOrDefault(t => t.Id == workspaceId);
            if (tab?.Panel(sourceId) is not PanelState origin || origin.Kind != PanelKind.Files)
                return Task.CompletedTask;
            PanelState? fresh = WorkspaceLayout.OpenFolderTab(tab, sourceId, location);
            if (fresh is null)
            {
                filesTabLimitRequested = true;
                return Task.CompletedTask;
            }
            if (ActiveTab.Id == workspaceId) focusedPanel = fresh.Id;
            OpenedInNewTab(fresh);
            SaveLayout();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Keeps the closed view, workspace and address ghost in `closedFolders` so the tab can be
    /// reopened, then re-points focus and prunes leftover per-panel state.
    /// </summary>
    private void CloseFolderTab(PanelState panel)
    {
        string panelId = panel.Id;
        string workspaceId = ActiveTab.Id;
        Run(() =>
        {
            WorkspaceTab? tab = Settings.Workspaces.FirstOrDefault(t => t.Id == workspaceId);
            if (tab?.Panel(panelId) is not PanelState current || current.Kind != PanelKind.Files)
                return Task.CompletedTask;
            if (WorkspaceLayout.CloseFolder(tab, panelId) is not ClosedFolderPanel closed)
                return Task.CompletedTask;
            StopQueryView(panelId);
            filesViews.Remove(panelId, out FilesView? state);
            // The ghost is read here because `PruneFilesStates` below removes this panel's address
            // state.
            string ghost = addressStates.GetValueOrDefault(panelId)?.Ghost ?? "";
            // The view is kept for reopening, but its background work is cancelled and disposed,
            // and its cached listing and sort are dropped so the stored state holds less.
            if (state is not null)
            {
                state.BelowCancel?.Cancel();
                state.BelowCancel?.Dispose();
                state.BelowCancel = null;
                state.Below = null;
                state.SortedFor = null;
                state.Sorted = [];
            }
            closedFolders.Add(new ClosedFolderState(workspaceId, closed, state, ghost));
            // Keeps at most 8 closed tabs, dropping the oldest first.
            if (closedFolders.Count > 8)
                closedFolders.RemoveAt(0);
            if (ActiveTab.Id == workspaceId && focusedPanel == panelId)
                focusedPanel = closed.Leaf.ActivePanel ?? "";
            PruneFilesStates();
            SaveLayout();
            return Task.CompletedTask;
        });
    }

    private void SwitchFolderTab(PanelState panel, int direction)
    {
        LayoutNode? leaf = WorkspaceLayout.LeafOf(ActiveTab.Layout, panel.Id);
        if (leaf is null || leaf.Panels.Count < 2) return;
        // Adding `Count` before the modulo keeps the result non-negative when stepping back. For
        // example, Active 0 of 3 with direction -1 gives (0 - 1 + 3) % 3 = 2.
        leaf.Active = (leaf.Active + direction + leaf.Panels.Count) % leaf.Panels.Count;
        focusedPanel = leaf.ActivePanel ?? "";
        SaveLayout();
    }

    private void DrawFilesTabLimit()
    {
        // The flag is cleared as soon as it opens the popup, so each request opens it once.
        if (filesTabLimitRequested)
        {
            filesTabLimitRequested = false;
            ImGui.OpenPopup("Folder tabs full");
        }
        if (!ImGui.BeginPopup("Folder tabs full")) return;
        TextWrapped("There is no room for another folder tab in this workspace. Close a tab or open a new Files window.");
        if (OpenFreshFilesWindow is not null && Button("Open a new Files window"))
        {
            ImGui.CloseCurrentPopup();
            // Opening the window is queued, and the null-conditional call covers the delegate
            // being cleared before the queued work runs.
            Run(() => { OpenFreshFilesWindow?.Invoke(); return Task.CompletedTask; });
        }
        Record("files.tabs.new-window");
        EndPopup();
    }

    /// <summary>
    /// `known` holds every panel id in all workspaces; `files` holds only Files panel ids. Views
    /// and their side tables are dropped for any id that is no longer a Files panel, and focus is
    /// cleared only when the panel is gone entirely.
    /// </summary>
    private void PruneFilesStates()
    {
        PanelState[] panels = Settings.Workspaces.SelectMany(t => t.Panels).ToArray();
        HashSet<string> known = panels.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        HashSet<string> files = panels.Where(p => p.Kind == PanelKind.Files).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        foreach (string id in filesViews.Keys.Where(id => !files.Contains(id)).ToArray())
        {
            filesViews[id].BelowCancel?.Cancel();
            filesViews[id].BelowCancel?.Dispose();
            filesViews.Remove(id);
            filesOrder.Remove(id);
            queryRows.Remove(id);
            StopQueryView(id);
            followSeen.Remove(id);
            panelTables.Remove(id);
            panelNotes.Remove(id);
            panelDrawnUtc.Remove(id);
            // Matches the exact id or the `id + "/"` prefix, so removing "p1" does not remove keys
            // of "p12".
            foreach (string control in controls.Keys.Where(c => c.Equals(id, StringComparison.Ordinal) || c.StartsWith(id + "/", StringComparison.Ordinal)).ToArray())
            {
                controls.Remove(control);
                controlCorners.Remove(control);
            }
        }
        // Expansion state is also kept for closed tabs, so a reopened tab gets back its expanded
        // favourites.
        HashSet<string> retainedFavourites = files.Concat(closedFolders.Select(c => c.Layout.Panel.Id)).ToHashSet(StringComparer.Ordinal);
        foreach (string id in favouriteExpanded.Keys.Where(id => !retainedFavourites.Contains(id)).ToArray())
            favouriteExpanded.Remove(id);
        foreach (string id in filesSearchInputs.Keys.Where(id => !files.Contains(id)).ToArray()) filesSearchInputs.Remove(id);
        if (filesFilterRequested is not null && !files.Contains(filesFilterRequested)) filesFilterRequested = null;
        foreach (string id in addressStates.Keys.Where(id => !files.Contains(id)).ToArray()) addressStates.Remove(id);
        foreach (string id in filterInputs.Keys.Where(id => !files.Contains(id)).ToArray()) filterInputs.Remove(id);
        if (filesBackgroundRequest is not null && !files.Contains(filesBackgroundRequest)) filesBackgroundRequest = null;
        if (focusedPanel.Length > 0 && !known.Contains(focusedPanel)) focusedPanel = "";
    }

    /// <summary>
    /// Cancels and disposes each view's background token before clearing every per-panel table, the
    /// closed-tab history and all drag and transfer state.
    /// </summary>
    private void DisposeFilesStates()
    {
        foreach (FilesView state in filesViews.Values)
        {
            state.BelowCancel?.Cancel();
            state.BelowCancel?.Dispose();
        }
        filesViews.Clear();
        filesOrder.Clear();
        addressStates.Clear();
        filterInputs.Clear();        favouriteExpanded.Clear();        filesSearchInputs.Clear();
        followSeen.Clear();
        panelTables.Clear();
        panelNotes.Clear();
        panelDrawnUtc.Clear();
        filesTransferChoice = null;
        closedFolders.Clear();
        leafWindowIds.Clear();
        ClearFolderDrag();
        workspaceTabDrag = null;
    }

    /// <summary>
    /// Only visible Files panes that have a folder count as targets. With one target, the transfer
    /// is checked and run at once; with several, the choice is stored and the destination popup is
    /// requested; with none, the user gets a message.
    /// </summary>
    private void TransferToOtherPane(PanelState panel, string[] paths, bool move)
    {
        PanelState[] targets = WorkspaceLayout.VisibleFiles(ActiveTab, panel.Id).Where(p => p.Folder.Length > 0).ToArray();
        if (targets.Length == 1)
        {
            PanelState target = targets[0];
            string? problem = ShellActions.TransferProblem(paths, target.Folder, move);
            if (problem is not null)
            {
                session.ReportMessage(problem);
                return;
            }
            FilesTransfer(panel, paths, target.Folder, move);
            return;
        }
        if (targets.Length > 1)
        {
            filesTransferChoice = new FilesTransferChoice(ActiveTab.Id, panel.Id, paths, move);
            filesTransferRequested = true;
            return;
        }
        session.ReportMessage("Open another visible Files pane to copy or move there, or use Copy and Paste.");
    }

    private void DrawFilesTransferChoice()
    {
        if (filesTransferRequested)
        {
            filesTransferRequested = false;
            ImGui.OpenPopup("Choose Files destination");
        }
        // When the popup is not open, any pending choice is discarded, so a stale choice cannot
        // fire later.
        if (!ImGui.BeginPopup("Choose Files destination"))
        {
            filesTransferChoice = null;
            return;
        }
        FilesTransferChoice? choice = filesTransferChoice;
        // The choice is dropped if the user has switched workspace or the source panel no longer
        // exists.
        PanelState? source = choice is not null && ActiveTab.Id == choice.WorkspaceId ? ActiveTab.Panel(choice.PanelId) : null;
        if (choice is null || source is null)
        {
            filesTransferChoice = null;
            ImGui.CloseCurrentPopup();
            EndPopup();
            return;
        }
        TextDisabled(choice.Move ? "Move to visible pane" : "Copy to visible pane", false);
        foreach (PanelState target in WorkspaceLayout.VisibleFiles(ActiveTab, source.Id).Where(p => p.Folder.Length > 0))
        {
            string? problem = ShellActions.TransferProblem(choice.Paths, target.Folder, choice.Move);
            // The `"##" + target.Id` suffix keeps each item's ImGui ID unique when two tabs show
            // the same name.
            if (ImGui.MenuItem(FileTabName(target) + "##" + target.Id, "", false, problem is null))
            {
                FilesTransfer(source, choice.Paths, target.Folder, choice.Move);
                filesTransferChoice = null;
            }
            Record("files.destination." + target.Id);
            Tip(problem ?? target.Folder);
        }
        EndPopup();
    }

    /// <summary>
    /// Adds Copy (F5) and then Move (F6). One target gives a direct item; otherwise a submenu is
    /// shown that is enabled only with more than one target, so zero targets show it disabled.
    /// </summary>
    private void DrawFilesTransferCommands(PanelState panel, string[] paths)
    {
        PanelState[] targets = WorkspaceLayout.VisibleFiles(ActiveTab, panel.Id).Where(p => p.Folder.Length > 0).ToArray();
        foreach (bool move in new[] { false, true })
        {
            string verb = move ? "Move" : "Copy";
            string shortcut = move ? "F6" : "F5";
            string record = move ? "context.move-to" : "context.copy-to";
            if (targets.Length == 1)
            {
                PanelState target = targets[0];
                string? problem = ShellActions.TransferProblem(paths, target.Folder, move);
                if (ImGui.MenuItem(verb + " to " + FileTabName(target), shortcut, false, problem is null))
                    FilesTransfer(panel, paths, target.Folder, move);
                Record(record);
                Tip(problem ?? verb + " into " + target.Folder + ", the other visible pane's folder.");
            }
            else if (ImGui.BeginMenu(verb + " to pane", targets.Length > 1))
            {
                foreach (PanelState target in targets)
                {
                    string? problem = ShellActions.TransferProblem(paths, target.Folder, move);
                    if (ImGui.MenuItem(FileTabName(target) + "##" + target.Id, "", false, problem is null))
                        FilesTransfer(panel, paths, target.Folder, move);
                    Tip(problem ?? target.Folder);
                }
                EndMenu();
            }
        }
    }
}
