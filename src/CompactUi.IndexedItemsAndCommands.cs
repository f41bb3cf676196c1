/*
 * Shows an indexed list of disk entries either as a grid of tiles or as a sortable five-column
 * table, and builds the context-menu commands for map and list items. The list view keeps one
 * cached IndexedItemView per list id and rebuilds its result items only when a different file list
 * instance arrives. Clicks, hover, the context menu and drags go through the shared result-list
 * helpers, under an inspection owner that is the panel id or a local owner. The context menu,
 * spectating, file following, filtering and locating all write to the session's investigation
 * request or the active tab, and most of them do nothing while the view is Frozen.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable {
    /// <summary>
    /// Each frame it picks the tile or table layout from the zoom step, draws only the visible rows
    /// through a list clipper, and ends with a count footer; a zoom that changes the step is
    /// applied and the rest of the frame is skipped.
    /// </summary>
    private unsafe void DrawIndexedFileItems(string id, IReadOnlyList<DiskEntry> files, PanelState? panel) {
        if (!indexedItemViews.TryGetValue(id, out IndexedItemView? itemView)) {
            // At the limit, the first key the dictionary enumerates is dropped before the new view
            // is added, so the cache never grows past McpPathLimit.
            if (indexedItemViews.Count >= McpPathLimit) {
                indexedItemViews.Remove(indexedItemViews.Keys.First());
            }
            indexedItemViews[id] = itemView = new IndexedItemView();
        }
        // Reference equality means a new list instance rebuilds the hits, while the same instance
        // changed in place does not; clearing LastObservedSelectionKey makes the map selection be
        // observed again against the new hits.
        if (!ReferenceEquals(itemView.Source, files)) {
            itemView.Source = files;
            // Every hit carries the current scan root and one shared timestamp; its last flag is
            // false for unscanned entries.
            itemView.Items.Replace([.. files.Select(entry => new NameHit(entry.Path, entry.Name, entry.IsDirectory,
                entry.TotalBytes, entry.ModifiedUtc, session.Status.Root, DateTime.UtcNow, true, !entry.IsUnscanned))]);
            itemView.LastObservedSelectionKey = null;
        }
        string inspectionOwner = panel?.Id ?? LocalResultsInspectionOwner;
        MarkTransientResultOwner(inspectionOwner);
        int step = panel is null ? QuickFindViewStep : ItemViewStep(panel);
        ResultItems items = itemView.Items;
        // Map selection is matched to hits by path, so a key selected elsewhere can mark the
        // matching row here.
        itemView.ObserveMapSelection(session.SelectedKey, UseGlobalContextSelection, static entry => entry.Path);

        // HoveredPath is cleared before the rows and again after them, so it holds a value only
        // while HandleItemPointer is setting it during drawing.
        void HandleLeave(bool _) {
            items.HoveredPath = string.Empty;
            CancelTip();
        }

        // The linked hover this list set stays only while the pointer is over the list.
        void CancelTip() {
            // The shared hoverNext is cleared only when the pointer has left this list and the
            // hovered path belongs to one of this list's own hits, so hovers set by other lists
            // are left alone.
            if (!ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows) && hoverNext is { Path: { } hovered }
                && items.Hits.Any(hit => hit.Path.Equals(hovered, StringComparison.OrdinalIgnoreCase)))
                hoverNext = null;
        }

        // A zoom changes the panel's step, or Quick Find's when the list has no panel.
        void ApplyItemStep(string _, int next) {
            if (panel is null) SetQuickFindViewStep(next);
            else SetItemViewStep(panel, next);
        }

        // A click picks the entry as a result list does; the second click of a double click opens it.
        void ApplyItemSelection(int index) =>
            ResultClicked(items, index, inspectionOwner, hit => OpenFileItem(ResultEntry(hit), inspectionOwner));

        // The entry under the pointer: its hover, hint, context menu and drag.
        void HandleItemPointer(int index) {
            if (ImGui.IsItemHovered()) items.HoveredPath = items.Hits[index].Path;
            ResultItemCommands(items, index, inspectionOwner, hit => OpenFileItem(ResultEntry(hit), inspectionOwner));
        }

        // Clears the previous frame's hover before any row can set it again.
        HandleLeave(false);
        float fullHeight = ImGui.GetTextLineHeightWithSpacing();
        // One text line is kept free for the footer; the list is at least one pixel high even when
        // the region is smaller than that line.
        float listHeight = Math.Max(1, ImGui.GetContentRegionAvail().Y - fullHeight);
        if (FileViewGeometry.Tiles(step)) {
            ImGui.BeginChild(id + ".tiles", new Vector2(0, listHeight), ImGuiChildFlags.None,
                ImGuiWindowFlags.HorizontalScrollbar);
            try {
                // The zoom handler gets the layout of the last frame (row height, columns, tile
                // side, top), so it can keep the view anchored while the step changes.
                int requestedTileStep = HandleItemZoom(
                    id,
                    step,
                    files.Count,
                    items.RowHeight,
                    items.Columns,
                    FileViewGeometry.TileSide(step),
                    items.RowTop);
                if (requestedTileStep != step) {
                    ApplyItemStep(id, requestedTileStep);
                    // Returning here still ends the child window through finally, but the footer
                    // is not drawn this frame.
                    return;
                }
                float side = FileViewGeometry.TileSide(step);
                float gap = S(8);
                items.Columns = FileViewGeometry.Columns(ImGui.GetContentRegionAvail().X, side, gap);
                items.RowHeight = side + ImGui.GetStyle().ItemSpacing.Y;
                // RowTop is stored in content coordinates so the scroll and zoom helpers can map
                // rows to positions on the next frame.
                items.RowTop = ContentY(ImGui.GetCursorScreenPos().Y);
                ResultScroll(items, null);
                var tileClipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
                // The clipper counts tile rows by rounding up: 10 files in 3 columns give (10 + 2)
                // / 3 = 4 rows, the last holding one tile.
                tileClipper.Begin((files.Count + items.Columns - 1) / items.Columns, items.RowHeight);
                while (tileClipper.Step()) {
                    for (int rowIndex = tileClipper.DisplayStart; rowIndex < tileClipper.DisplayEnd; rowIndex++) {
                        for (int column = 0; column < items.Columns; column++) {
                            int entryIndex = rowIndex * items.Columns + column;
                            // Only the last row can be short, so leaving the column loop ends that
                            // row.
                            if (entryIndex >= files.Count) {
                                break;
                            }
                            if (column > 0) {
                                ImGui.SameLine(0, gap);
                            }
                            DiskEntry entry = files[entryIndex];
                            string uniqueId = id + entry.Path;
                            string tilePath = entry.Path;
                            string tileName = entry.Name;
                            bool tileDirectory = entry.IsDirectory;
                            bool tileSelected = items.Selected.Contains(entry.Path);
                            bool tileCursor = items.Cursor == entry.Path;
                            Vector2 tileSide = new(side);
                            bool tileHovered = false;
                            // An entry with no modified time passes zero ticks.
                            long tileModified = entry.ModifiedUtc?.Ticks ?? 0;
                            // Unscanned entries pass no size rather than a total that was never
                            // measured.
                            long? tileSize = entry.IsUnscanned ? null : entry.TotalBytes;
                            if (DrawItemTile(uniqueId, tilePath, tileName,
                                    tileDirectory, tileSelected, tileCursor, tileSide, tileHovered,
                                    tileModified, tileSize)) {
                                ApplyItemSelection(entryIndex);
                            }
                            HandleItemPointer(entryIndex);
                        }
                    }
                }

                // The clipper was made through the native constructor, so it is ended and then
                // destroyed each frame.
                tileClipper.End();
                tileClipper.Destroy();
                HandleLeave(true);
            }
            finally {
                // Runs on the early zoom return too, which keeps BeginChild and EndChild paired.
                ImGui.EndChild();
            }
        }
        else if (ImGui.BeginTable(id, 5,
                     ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.Resizable | ImGuiTableFlags.RowBg |
                     ImGuiTableFlags.Sortable | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY | ImGuiTableFlags.SizingFixedFit
                     | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable,
                     new Vector2(0, listHeight))) {
            try {
                // In the table each row is a single column and there is no tile side, so zero is
                // passed for it.
                int requestedRowsStep = HandleItemZoom(id, step, files.Count, items.RowHeight, 1, 0, items.RowTop);
                if (requestedRowsStep != step) {
                    ApplyItemStep(id, requestedRowsStep);
                    return;
                }
                InvestigationRequest request = session.InvestigationRequest;
                FilterField sortField = request.SortField;
                bool descending = request.Descending;
                SortColumn("Name", FilterField.Name, sortField, descending);
                SortColumn("Size", FilterField.Size, sortField, descending, 90, true);
                SortColumn("Modified", FilterField.Modified, sortField, descending, 126, true);
                SortColumn("Type", FilterField.Type, sortField, descending, 64);
                SortColumn("Folder", FilterField.Path, sortField, descending);
                // Freezes the header row so it stays visible while the rows scroll.
                ImGui.TableSetupScrollFreeze(0, 1);
                (FilterField Field, bool Descending)? sortChange = SortChange(sortField, descending);
                // A header click while Frozen changes nothing; otherwise the new order restarts
                // paging at offset zero.
                if (sortChange is not null && !Frozen) {
                    session.SetInvestigation(request with {
                        SortField = sortChange.Value.Field,
                        Descending = sortChange.Value.Descending,
                        FileOffset = 0
                    });
                }

                // The tooltips line up with the Name, Size, Modified, Type and Folder columns;
                // Name and Folder have none.
                HeaderRow(["", "Folders show everything inside them.", "Last change.", "From the filename extension.", ""], null);
                items.Columns = 1;
                // The clipper's row height adds the cell padding above and below to the drawn
                // height, so its estimate matches the real table rows.
                items.RowHeight = ItemListHeight(step) + ImGui.GetStyle().CellPadding.Y * 2;
                items.RowTop = ContentY(ImGui.GetCursorScreenPos().Y);
                ResultScroll(items, null);
                var rowClipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
                rowClipper.Begin(files.Count, items.RowHeight);
                while (rowClipper.Step()) {
                    for (int rowIndex = rowClipper.DisplayStart; rowIndex < rowClipper.DisplayEnd; rowIndex++) {
                        DiskEntry entry = files[rowIndex];
                        ImGui.TableNextRow(ImGuiTableRowFlags.None, ItemListHeight(step));
                        ImGui.TableNextColumn();
                        DrawItemListIcon(entry.Path, entry.IsDirectory, step);
                        // The text after "###" is the ImGui id, so a shortened name keeps a stable
                        // id and rows with the same name in different folders stay distinct.
                        string label = FitCell(entry.Name, false, 0, false) + "###" + entry.Path;
                        bool selected = items.Selected.Contains(entry.Path);
                        // SpanAllColumns makes the whole row the click target, and
                        // AllowDoubleClick lets the second click of a double click reach the open
                        // handler.
                        if (ImGui.Selectable(label, selected,
                                ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowDoubleClick,
                                new Vector2(0, ItemListHeight(step)))) {
                            ApplyItemSelection(rowIndex);
                        }

                        HandleItemPointer(rowIndex);
                        ImGui.TableNextColumn();
                        // A dash stands for a size that was never scanned, which differs from zero
                        // bytes.
                        TextDisabled(entry.IsUnscanned ? "—" : Bytes(entry.TotalBytes));
                        ImGui.TableNextColumn();
                        TextDisabled(entry.ModifiedUtc?.ToLocalTime().ToString("yy-MM-dd HH:mm") ?? "—");
                        ImGui.TableNextColumn();
                        // Folders leave the Type cell blank, since the type comes from the file
                        // name.
                        TextDisabled(entry.IsDirectory ? "" : FileType(entry.Name));
                        ImGui.TableNextColumn();
                        TextDisabled(entry.Parent, true);
                    }
                }

                rowClipper.End();
                rowClipper.Destroy();
                HandleLeave(true);
            }
            finally {
                ImGui.EndTable();
            }
        }

        // Reached after the tiles, after a drawn table, and also when BeginTable returns false; a
        // zoom change returns before it.
        DrawItemFooter();

        void DrawItemFooter() {
            TextDisabled($"{files.Count:N0} items · {items.Selected.Count:N0} selected");
        }
    }

    /// <summary>
    /// The fold's executable path wins; otherwise the selected path is used only if it is fully
    /// qualified, so a fold-less call with "notes.txt" gives null.
    /// </summary>
    internal static string? ProgramPathOf(ProgramFold? fold, string? selectedPath) {
        string? path = fold?.ExecutablePath;
        return path ?? (selectedPath is { Length: > 0 } && Path.IsPathFullyQualified(selectedPath) ? selectedPath : null);
    }

    /// <summary>
    /// A selected item counts as a program only if it is a process group other than the
    /// "process-overflow" group.
    /// </summary>
    internal static bool ProgramSelected(SceneItem? selected) =>
        selected is { IsProcess: true, IsGroup: true } and { Key: not "process-overflow" };

    /// <summary>
    /// Lists keys of members still running (no exit time) whose group key matches programKey
    /// exactly, case included.
    /// </summary>
    internal static string[] ProgramMemberKeys(
        IReadOnlyList<ProcessEntity> members,
        string programKey) => [.. members
            .Where(p => p.ExitedUtc is null
                && string.Equals(ProcessSceneLayout.GroupKey(p), programKey, StringComparison.Ordinal))
            .Select(p => p.Key)];

    public bool ContextMenuOpen {
        get; private set;
    }
    /// <summary>
    /// Null when no menu item is set.
    /// </summary>
    public string? ContextTargetKey => menuItem?.Key;

    /// <summary>
    /// Does nothing while Frozen or for an application without an executable path; a process target
    /// is keyed by process key and labelled "name · pid", an application target by executable path
    /// and labelled by name.
    /// </summary>
    public void StartSpectating(ProcessEntity process, SpectateKind kind,
        FollowFileMode followFiles = FollowFileMode.All) {
        if (Frozen || kind == SpectateKind.Application && string.IsNullOrWhiteSpace(process.ExecutablePath)) {
            return;
        }

        var target = new SpectateTarget(
            kind,
            kind == SpectateKind.Process ? process.Key : process.ExecutablePath!,
            kind == SpectateKind.Process ? $"{process.Name} · {process.Pid}" : process.Name);
        // The tab context is created on first use, then the target is set before the map app is
        // synced and the follow mode is written.
        ActiveTab.Context ??= new TabContext();
        ActiveTab.Context.Spectate = target;
        SyncMapApp();
        session.SetInvestigation(session.InvestigationRequest with { FollowFiles = followFiles });
        Changed();
    }

    public void SetFollowFiles(FollowFileMode mode) {
        if (Frozen) {
            return;
        }

        session.SetInvestigation(session.InvestigationRequest with { FollowFiles = mode });
        Changed();
    }

    /// <summary>
    /// An indexed entry (positive Id, path matched without case) is selected directly; any other
    /// path gets a synthesized item, and its path is stored in the investigation so the observed
    /// file stays selected.
    /// </summary>
    public void SelectObservedFile(string path) {
        if (Frozen || !CurrentData) {
            return;
        }

        DiskEntry? indexed = session.DiskSnapshot.Entries.FirstOrDefault(entry =>
            entry.Id > 0 && entry.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (indexed is not null) {
            SelectEntry(indexed);
            return;
        }

        SceneItem item = ObservedFileItem(path);
        SelectItem(item);
        session.SetInvestigation(session.InvestigationRequest with { SelectedObservedPath = path });
    }

    /// <summary>
    /// The item has id zero, an observed-file key, the path's name and the path, and both position
    /// vectors at zero.
    /// </summary>
    private static SceneItem ObservedFileItem(string path) => new(
        0,
        InvestigationProjector.ObservedFileKey(path),
        Paths.Name(path),
        path,
        false,
        System.Numerics.Vector3.Zero,
        System.Numerics.Vector3.Zero,
        false,
        false,
        true);

    /// <summary>
    /// When Details already shows this item, its process is used, or else its first related
    /// process; otherwise the process list is searched by the item key or any of the item's member
    /// keys.
    /// </summary>
    private ProcessEntity? ResolveProcess(SceneItem item) {
        InspectorSnapshot? inspector = view.Inspector;
        return inspector is not null && inspector.Key == item.Key
            ? inspector.Process ?? inspector.RelatedProcesses.FirstOrDefault()
            : session.ProcessSnapshot.Processes.FirstOrDefault(p =>
                p.Key == item.Key || (item.MemberKeys?.Contains(p.Key) ?? false));
    }

    /// <summary>
    /// The item's clause is added to the current clauses, so each include or exclude narrows the
    /// existing query; an item with no clause leaves the query unchanged.
    /// </summary>
    private void FilterItem(SceneItem item, bool exclude) {
        FilterClause? clause = ItemCommandFilters.ForItem(item, exclude);
        if (clause is null) {
            return;
        }

        SetQuery(session.InvestigationRequest.Query with {
            Clauses = [.. session.InvestigationRequest.Query.Clauses, clause]
        });
    }

    /// <summary>
    /// Replaces the whole query with the given domain and one clause, falling back to an exact
    /// process-key match when the item gives no clause.
    /// </summary>
    private void RelatedProcess(ProcessEntity process, FilterDomain domain, SceneItem item) => SetQuery(new FilterQuery {
        Domain = domain,
        Clauses = [ItemCommandFilters.ForItem(item, false)
            ?? new FilterClause(FilterField.ProcessKey, FilterOperator.Equals, [process.Key])]
    });

    private void DrawCommands(SceneItem? item) {
        bool persistedFileMenu = menuFileTarget is not null;
        // A menu kept for a file stays usable while data is not current; Frozen disables
        // everything up to the copy commands.
        ImGui.BeginDisabled(Frozen || (!CurrentData && !persistedFileMenu));
        // With no item only map-wide commands appear, and EndDisabled is needed before returning
        // to keep the disabled scope balanced.
        if (item is null) {
            if (ImGui.MenuItem("Fit map", "F")) {
                fit();
            }

            if (ImGui.MenuItem("Clear filters")) {
                SetQuery(new FilterQuery());
            }

            ImGui.EndDisabled();
            return;
        }

        bool browseItem = item.Key.StartsWith("browse:", StringComparison.Ordinal);

        TextDisabled(item.Label);
        Separator();
        // Details is enabled for kept file menus, for non-browse items, and for browse items
        // inside the scan root.
        if (ImGui.MenuItem("Details", "", false,
                persistedFileMenu || !browseItem || Paths.Under(item.Path, session.Status.Root))) {
            InspectCommandItem(item);
        }

        Record("context.inspect");
        Tip("Shows this item in Details.");
        // Framing needs current data and a map item, so browse and observed-file items are
        // excluded.
        if (ImGui.MenuItem("Frame in map", "Shift+F", false,
                CurrentData && !browseItem && !item.Key.StartsWith("observed-file:", StringComparison.Ordinal))) {
            FrameRequested?.Invoke(item);
        }

        // A process is resolved for single processes and for program groups, never for the
        // overflow group or other groups.
        ProcessEntity? process = item.IsProcess && (!item.IsGroup || ProgramSelected(item))
            ? ResolveProcess(item) : null;
        if (process is not null) {
            // For a program group the trace targets a running instance, since tracing is enabled
            // only for a process with no exit time.
            ProcessEntity traceProcess = item.IsGroup ? RunningInstance(process) : process;
            bool replaceTab = ImGui.MenuItem(TraceAction, "", false,
                Traceable(traceProcess.ExecutablePath) && traceProcess.ExitedUtc is null);
            // replaceTab is the plain menu click and newTab comes from NewWindowClick on the same
            // item; either one queues the trace.
            bool newTab = NewWindowClick(true);
            if (replaceTab || newTab)
                QueueTraceProgramFromUser(
                    new SpectateTarget(SpectateKind.Application,
                        traceProcess.ExecutablePath!, traceProcess.Name),
                    newTab);
            Tip(TraceProgramHint(traceProcess.ExecutablePath, traceProcess.ExitedUtc is null) + "\n" + NewWindowTip);
            // Enabled under the same rule StartSpectating checks, so a group without an executable
            // path cannot be chosen.
            if (ImGui.MenuItem("Make this tab about it", "", false, !item.IsGroup || !string.IsNullOrWhiteSpace(process.ExecutablePath))) {
                StartSpectating(process, item.IsGroup ? SpectateKind.Application : SpectateKind.Process);
            }

            Tip("Makes this tab about the selected program or process. The map spotlights it and Details shows its family.");
            SpectateKind followKind = item.IsGroup ? SpectateKind.Application : SpectateKind.Process;
            if (ImGui.MenuItem("Show files it touched")) {
                StartSpectating(process, followKind, FollowFileMode.Touched);
            }

            Tip("Show files with attributed read, write, open, close, flush, rename, or delete requests for this lifetime, or all known lifetimes of this program. Executable location alone is never file activity. Enable file tracing from the File I/O chip; this command does not start tracing.");
            if (ImGui.MenuItem("Show files it wrote")) {
                StartSpectating(process, followKind, FollowFileMode.Written);
            }

            Tip("Narrow the map to files with attributed write requests and their containing folders. Requested writes do not prove success or physical disk transfer. Rename and delete requests belong to Show files it touched.");
            if (ImGui.MenuItem("Show related connections")) {
                RelatedProcess(process, FilterDomain.Connections, item);
            }

            if (ImGui.MenuItem("Show related activity")) {
                RelatedProcess(process, FilterDomain.Activity, item);
            }

            // Short-circuit: only groups draw this item, and its label follows the group's current
            // expansion.
            if (item.IsGroup && ImGui.MenuItem(IsGroupExpanded(item.Key) ? "Collapse members" : "Expand members")) {
                ToggleGroup(item.Key, false);
            }
        }

        if (!item.IsNetwork && item.Path.Length > 0) {
            bool scanned = Paths.Under(item.Path, session.Status.Root);
            // A kept file menu offers Locate only for paths under the scan root.
            if (!persistedFileMenu || scanned) {
                if (ImGui.MenuItem(item.IsProcess ? "Locate executable" : "Locate in map")) {
                    Locate(item);
                }

                Record("context.locate");
            }

            if (item.IsDirectory && ImGui.MenuItem("Go in")) {
                Navigate(item.Path);
            }

            // The item's own folder, or a file's parent, becomes the map root.
            if (!scanned && ImGui.MenuItem("Open containing folder in this map")) {
                OpenRoot(item.IsDirectory ? item.Path : Paths.Parent(item.Path));
            }

            if (item.IsDirectory) {
                DrawFolderOperations(item.Path);
            }
            else {
                bool replaceTab = ImGui.MenuItem("Open containing folder in a new tab");
                bool newTab = NewWindowClick(true);
                if (replaceTab || newTab) {
                    OpenRootInNewTab(Paths.Parent(item.Path), newTab);
                }

                Tip(NewWindowTip);
            }
        }

        Separator();
        // Items with no filter clause, such as the overflow group, disable both filter commands.
        bool filterableProject = ItemCommandFilters.ForItem(item, false) is not null;
        if (ImGui.MenuItem("Include in filter", "", false, filterableProject)) {
            FilterItem(item, false);
        }

        if (ImGui.MenuItem("Exclude from filter", "", false, filterableProject)) {
            FilterItem(item, true);
        }

        Tip(filterableProject
            ? "Filter by stable identity or complete program path."
            : "Expand the overflow group and select a specific endpoint first.");

        // Ends the disabled scope so the copy commands below work while Frozen or when data is not
        // current.
        ImGui.EndDisabled();
        Separator();
        // More than one menu path switches the copy labels and joins to the whole selection.
        bool many = menuPaths.Length > 1;
        if (ImGui.MenuItem(many ? $"Copy {menuPaths.Length} names" : "Copy name")) {
            // Names are joined one per line with CRLF; a single item copies its label.
            Copy(many ? string.Join("\r\n", menuPaths.Select(Paths.Name)) : item.Label);
        }

        if (ImGui.MenuItem(item.IsNetwork ? "Copy endpoint" : many ? $"Copy {menuPaths.Length} paths" : "Copy path",
                "", false, item.IsNetwork || item.Path.Length > 0)) {
            // Network items copy one line per flow as "protocol local:port -> endpoint", joined
            // with a plain newline.
            if (item.IsNetwork)
                Copy(string.Join("\n", menuFlows.Select(f =>
                    $"{f.Protocol} {f.LocalAddress}:{f.LocalPort} -> {Endpoint(f)}")));
            else
                Copy(many ? string.Join("\r\n", menuPaths) : item.Path);
        }

        Record("context.copy-path");
        if (!item.IsNetwork && item.Path.Length > 0 && ImGui.MenuItem(many ? $"Copy {menuPaths.Length} paths in quotes" : "Copy path in quotes")) {
            // Each path is quoted and the quoted paths are joined with spaces, so two paths a and
            // b become "a" "b"; with no menu paths the item's own path is used.
            Copy(string.Join(" ", (menuPaths.Length > 0 ? menuPaths : [item.Path])
                .Select(x => "\"" + x + "\"")));
        }

        Tip("Ready to paste into a command line.");
        if (process is not null && ImGui.MenuItem("Copy PID")) {
            Copy(process.Pid.ToString());
        }

        if (ImGui.MenuItem("Copy identity")) {
            Copy(item.Key);
        }

        DrawItemActions(item, process);
    }

    /// <summary>
    /// Network items are just framed; a local path must be non-empty and under the scan root before
    /// the async lookup starts, and each failing check reports its reason.
    /// </summary>
    private void Locate(SceneItem item) {
        if (Frozen) {
            return;
        }

        if (item.IsNetwork) {
            FrameRequested?.Invoke(item);
            return;
        }

        if (item.Path.Length == 0) {
            session.ReportMessage("Executable path unavailable.");
            return;
        }

        if (!Paths.Under(item.Path, session.Status.Root)) {
            session.ReportMessage(
                "Outside the current root. Use 'Open containing folder as root' in the item menu.");
            return;
        }

        // The generation is read before the async work and passed to FindEntryPath along with the
        // path.
        var generation = session.Generation;
        Run(async () => {
            string target = await FindEntryPath(generation, item.Path);
            // The found path is checked against the root again after the await, since it may
            // differ from the item's path.
            if (!Paths.Under(target, session.Status.Root)) {
                session.ReportMessage("Located item is outside the scanned map.");
            }
            else if (SelectEntryPath(target, false)) {
                session.ReportMessage("Located in map.");
            }
            else {
                session.ReportMessage("Selected the containing folder; located entry is not visible yet.");
            }
        });
    }
}
