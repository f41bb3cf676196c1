/*
 * Wraps standard ImGui widgets so that each one gets a bevel painted over its frame, and draws
 * result lists (search hits and Files query panels) either as a tile grid or as a sortable
 * five-column table. DrawResultItems drives each frame: it reconciles the selection with the
 * inspector, stores the layout geometry (Columns, RowHeight, RowTop) in the ResultItems, restores
 * and records scroll through ResultScroll, and draws only the visible rows through a list clipper.
 * Each drawn row then goes through ResultClicked and ResultItemCommands, and ResultEmptyClick and
 * ResultKeys run last. Selection, cursor and scroll state live in ResultItems, while inspection
 * ownership is shared through focusedPanel and the externalInspection fields.
 */
using ImGuiNET;
using System.Numerics;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    internal int QuickFindViewStep { get; set; }

    /// <summary>
    /// The frame rectangle is reserved before the checkbox is submitted, and the sunken bevel is
    /// drawn after it so the bevel sits on top of ImGui's own frame.
    /// </summary>
    private static bool Checkbox(string label, ref bool value)
    {
        var frame = NextFrame(ImGui.GetFrameHeight());
        var changed = ImGui.Checkbox(label, ref value);
        Bevel.Draw(frame.DrawList, frame.Min, frame.Max, Relief.Sunken);
        return changed;
    }

    /// <summary>
    /// Draws its own bevelled grab over the stock slider, using a track inset by 2 pixels on each
    /// side. For a frame 104 wide (track 100), a grab of 10, and value 5 in 0..10, the fraction is
    /// 0.5 and the grab's left edge is Min.X + 2 + 0.5 * 90 = Min.X + 47. If max is not above min
    /// the grab stays at the left.
    /// </summary>
    private static bool SliderFloat(string label, ref float value, float min, float max, string format)
    {
        var frame = NextFrame(ImGui.CalcItemWidth());
        var changed = ImGui.SliderFloat(label, ref value, min, max, format);
        Bevel.Draw(frame.DrawList, frame.Min, frame.Max, Relief.Sunken);
        var width = frame.Max.X - frame.Min.X - 4;
        // The grab is never wider than the track itself, so on very narrow sliders (width -
        // grabWidth) cannot go negative.
        var grabWidth = MathF.Min(ImGui.GetStyle().GrabMinSize, width);
        var fraction = max > min ? Math.Clamp((value - min) / (max - min), 0, 1) : 0;
        var left = frame.Min.X + 2 + fraction * (width - grabWidth);
        Bevel.Draw(frame.DrawList, new(left, frame.Min.Y + 2), new(left + grabWidth, frame.Max.Y - 2), Relief.SoftRaised);
        return changed;
    }

    /// <summary>
    /// Paints a sunken field with a square button at its right edge, inset by the sunken bevel's
    /// depth. Math.Max keeps the button's left edge inside the field when the field is narrower
    /// than it is tall. The button looks pressed (Raised) while the popup is open.
    /// </summary>
    private static void ComboRelief((ImDrawListPtr DrawList, Vector2 Min, Vector2 Max) frame, bool open)
    {
        Bevel.Draw(frame.DrawList, frame.Min, frame.Max, Relief.Sunken);
        var inset = Bevel.Depth(Relief.Sunken);
        var buttonSize = frame.Max.Y - frame.Min.Y;
        Bevel.Draw(
            frame.DrawList,
            new(Math.Max(frame.Min.X + inset, frame.Max.X - buttonSize), frame.Min.Y + inset),
            frame.Max - new Vector2(inset),
            open ? Relief.Raised : Relief.SoftRaised);
    }

    /// <summary>
    /// Callers must call EndCombo only when this returns true, as with ImGui.BeginCombo, so that
    /// the popup window also gets its raised bevel.
    /// </summary>
    private static bool BeginCombo(string label, string preview)
    {
        var frame = NextFrame(ImGui.CalcItemWidth());
        var open = ImGui.BeginCombo(label, preview);
        ComboRelief(frame, open);
        return open;
    }

    /// <summary>
    /// Uses ImGui's zero-separated item format, where the first empty entry ends the list. For
    /// "A\0B\0\0" the split gives ["A", "B", "", ""], so end is 2. An index of current outside
    /// 0..end-1 shows an empty preview. Picking the entry that is already selected does not count
    /// as a change.
    /// </summary>
    private static bool Combo(string label, ref int current, string itemsSeparatedByZeros)
    {
        var items = itemsSeparatedByZeros.Split('\0');
        var end = Array.IndexOf(items, "");
        if (end < 0) end = items.Length;
        var frame = NextFrame(ImGui.CalcItemWidth());
        var open = ImGui.BeginCombo(label, current >= 0 && current < end ? items[current] : "");
        var changed = false;
        if (open)
        {
            for (var i = 0; i < end; i++)
            {
                // The per-index ID keeps entries with the same text from colliding.
                ImGui.PushID(i);
                var selected = i == current;
                if (ImGui.Selectable(items[i], selected) && !selected) { current = i; changed = true; }
                if (selected) ImGui.SetItemDefaultFocus();
                ImGui.PopID();
            }
            EndCombo();
        }
        ComboRelief(frame, open);
        return changed;
    }
    /// <summary>
    /// Each End wrapper paints a raised bevel around the current window before closing it, so the
    /// bevel must be drawn while that window is still current. Use these instead of the bare ImGui
    /// End calls to keep popups, menus and tooltips consistent.
    /// </summary>
    private static void EndCombo()
    {
        Bevel.Window(Relief.Raised);
        ImGui.EndCombo();
    }
    private static void EndPopup()
    {
        Bevel.Window(Relief.Raised);
        ImGui.EndPopup();
    }
    private static void EndMenu()
    {
        Bevel.Window(Relief.Raised);
        ImGui.EndMenu();
    }
    private static void EndTooltip()
    {
        Bevel.Window(Relief.Raised);
        ImGui.EndTooltip();
    }
    /// <summary>
    /// Closes a top-level window opened with ImGui.Begin, with the same raised outline.
    /// </summary>
    private static void EndRaised()
    {
        Bevel.Window(Relief.Raised);
        ImGui.End();
    }
    private static void Separator()
    {
        ImGui.Separator();
        // The highlight goes one pixel below the rounded top of the separator, so it sits flush
        // under ImGui's dark line at any fractional position.
        var min = ImGui.GetItemRectMin(); var max = ImGui.GetItemRectMax(); var y = MathF.Round(min.Y) + 1;
        var list = ImGui.GetWindowDrawList();
        list.AddRectFilled(new(min.X, y), new(max.X, y + Bevel.Line), Palette.U(Palette.BevelLight, ImGui.GetStyle().Alpha));
    }

    /// <summary>
    /// SizeKnown is copied separately because the constructor does not take it. Without it the
    /// inspector would treat the byte count as valid.
    /// </summary>
    private static BrowseEntry ResultEntry(NameHit hit) => new(hit.Path, hit.Name, hit.IsDirectory, hit.Bytes, hit.ModifiedUtc, false) { SizeKnown = hit.SizeKnown };

    /// <summary>
    /// Called every frame without focus and after each click or key with takeFocus. It first makes
    /// the primary item consistent with the selection, then mirrors the selection into the owning
    /// query Files panel. With preview on, it updates the inspector for the primary hit or clears
    /// it when nothing is primary. A null panelId, as with the find list, stops after the primary
    /// is fixed.
    /// </summary>
    private void ReconcileResultSelection(ResultItems items, string panelId, bool takeFocus = false, bool preview = true)
    {
        items.ReconcilePrimary();
        if (panelId is null) return;
        SyncQueryFilesSelection(panelId, items);
        // Without preview the selection is only kept in step; inspection stays where it is.
        if (!preview) return;
        if (takeFocus) focusedPanel = panelId;
        if (items.PrimaryHit is { } hit)
        {
            // A hit is inspected when this call takes focus, when the panel is already focused, or
            // when the panel owns the external inspection for the active tab.
            if (takeFocus || focusedPanel == panelId || (externalInspectionPanel == panelId && externalInspectionWorkspace == ActiveTab.Id))
            {
                var previous = focusedPanel;
                InspectFileItem(ResultEntry(hit), panelId);
                // Clicking, opening, or focusing an ordinary result belongs to that
                // panel, but it must not steal control from panels that older
                // actions may still be addressing.
                if (!takeFocus) focusedPanel = previous;
            }
        }
        else
        {
            // An empty selection claims the cleared inspector when focus is taken, when the panel
            // is focused, or when a Details panel is focused and this panel owned the external
            // inspection or the last empty result.
            var empty = takeFocus || focusedPanel == panelId || (externalInspectionWorkspace == ActiveTab.Id && (externalInspectionPanel == panelId || emptyResultInspectionOwner == panelId) && ActiveTab.Panel(focusedPanel)?.Kind == PanelKind.Details);
            ClearFileInspection(panelId);
            if (empty) { emptyResultInspectionOwner = panelId; externalInspectionWorkspace = ActiveTab.Id; ClearSelectedPreview(); }
        }
    }

    /// <summary>
    /// Right-clicking or dragging an unselected row first selects it without Ctrl or Shift, while a
    /// row that is already selected keeps the whole multi-selection. The cursor and primary then
    /// move to that row before focus is taken.
    /// </summary>
    private void PrepareResultContext(ResultItems items, int index, string panelId)
    {
        var hit = items.Hits[index];
        if (!items.Selected.Contains(hit.Path)) items.Select(index, false, false);
        items.Cursor = items.Primary = hit.Path;
        ReconcileResultSelection(items, panelId, true);
    }

    private void OpenResultContext(ResultItems items, int index, string panelId)
    {
        PrepareResultContext(items, index, panelId);
        // The context menu gets every selected path in hit order, not just the clicked one. A null
        // panel is passed as an empty id.
        OpenContext(BrowseItem(ResultEntry(items.Hits[index])), items.Hits.Where(hit => items.Selected.Contains(hit.Path)).Select(hit => hit.Path).ToArray(), panelId ?? "");
    }

    /// <summary>
    /// Must run right after the row or tile is submitted, because it reads ImGui's last-item
    /// rectangle, click and active state. The Record keys fall back to "find" when there is no
    /// panel.
    /// </summary>
    private void ResultItemCommands(ResultItems items, int index, string panelId, Action<NameHit> open)
    {
        var hit = items.Hits[index]; Record("result.item." + (panelId ?? "find") + "." + hit.Path);
        if (panelId is not null && ActiveTab.Panel(panelId)?.Kind == PanelKind.Search) Record("search.row." + panelId + "." + hit.Path);
        var entry = ResultEntry(hit);
        // In a query Files panel a folder hit also accepts drops, and dropping on it browses that
        // panel into the folder.
        if (hit.IsDirectory && panelId is not null && ActiveTab.Panel(panelId) is { Kind: PanelKind.Files } files && files.FilesLocation.IsQuery)
            DropSpotHere(ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), hit.Path, () => BrowseTo(files, hit.Path, true));
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) OpenResultContext(items, index, panelId);
        if (ImGui.IsItemClicked(ImGuiMouseButton.Middle) && hit.IsDirectory) ShowFileInFiles(entry, true, panelId);
        // A drag starts only after the pointer moves the scaled 6-pixel threshold with the item
        // held, and only when no other drag is in progress. It carries the whole selection.
        if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left, S(6)) && !dragActive)
        {
            PrepareResultContext(items, index, panelId);
            BeginFileDrag(items.Hits.Where(h => items.Selected.Contains(h.Path)).Select(h => h.Path).ToArray());
        }
        HoverIf(new LinkRef("", null, hit.Path, null, false, hit.IsDirectory));
        Tip(hit.Path + (hit.Live ? "\nLive" : "\nSaved scan " + Scanned(hit.ScannedUtc)));
    }

    /// <summary>
    /// items.Click applies the Ctrl, Shift and double-click rules and reports whether to activate.
    /// Selection is reconciled with focus before open runs, so the inspector already shows the
    /// clicked hit.
    /// </summary>
    private void ResultClicked(ResultItems items, int index, string panelId, Action<NameHit> open)
    {
        var io = ImGui.GetIO();
        var activate = items.Click(index, io.KeyCtrl, io.KeyShift, ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left));
        ReconcileResultSelection(items, panelId, true);
        if (activate) open(items.Hits[index]);
    }

    /// <summary>
    /// Query Files panels hand all keys to QueryFilesKeys and return. Other lists handle keys only
    /// when ListKeysApply allows them, which depends on window focus and on whether text input is
    /// active.
    /// </summary>
    private void ResultKeys(ResultItems items, string panelId, Action<NameHit> open)
    {
        if (panelId is not null && ActiveTab.Panel(panelId) is { Kind: PanelKind.Files, FilesLocation.IsQuery: true } queryPanel)
        {
            if (KeyboardNavigation.ListKeysApply(true, ActiveFilesPanel(queryPanel), ImGui.IsWindowFocused(ImGuiFocusedFlags.ChildWindows), ImGui.GetIO().WantTextInput))
                QueryFilesKeys(queryPanel, items);
            return;
        }
        if (!KeyboardNavigation.ListKeysApply(false, false, ImGui.IsWindowFocused(ImGuiFocusedFlags.ChildWindows), ImGui.GetIO().WantTextInput)) return;
        var io = ImGui.GetIO();
        // Cut, recycle, rename and undo are only offered for Search panels and only while not
        // Frozen. The others then fall through to the shared navigation below.
        if (!Frozen && panelId is not null && ActiveTab.Panel(panelId) is { Kind: PanelKind.Search } searchPanel)
        {
            var filesShortcut = items.Hits.Where(h => items.Selected.Contains(h.Path)).Select(h => h.Path).ToArray();
            if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.X, false) && filesShortcut.Length > 0) { FilesClipboard(filesShortcut, true); return; }
            if (ImGui.IsKeyPressed(ImGuiKey.Delete, false) && filesShortcut.Length > 0) { RequestRecycle(filesShortcut); return; }
            if (ImGui.IsKeyPressed(ImGuiKey.F2, false) && filesShortcut.Length > 0)
            {
                // F2 on several paths opens batch rename. On a single path it builds a
                // RenameRequest for its name and clears any earlier action error.
                if (filesShortcut.Length > 1) { OpenBatchRename(searchPanel, filesShortcut); return; }
                var renamePath = filesShortcut[0];
                var hit = items.Hits.First(h => h.Path == renamePath);
                renameRequest = new RenameRequest(renamePath, Paths.Name(renamePath), hit.IsDirectory);
                renameInput = renameRequest.Name; actionError = ""; actionRequested = true; return;
            }
            if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.Z, false)) { FilesUndo(io.KeyShift); return; }
            if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.Y, false)) { FilesUndo(true); return; }
        }
        if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.A, false)) { foreach (var hit in items.Hits) items.Selected.Add(hit.Path); ReconcileResultSelection(items, panelId, true); }
        var current = Array.FindIndex(items.Hits, hit => hit.Path.Equals(items.Cursor, StringComparison.OrdinalIgnoreCase));
        // With 4 columns and the cursor at 5, Down gives 9, Up gives 1, Right gives 6 and Left
        // gives 4. Left and Right only move in grids. With no cursor (-1), Down starts at 0, and
        // Up gives -5, which is clamped to 0 below.
        int? target = ImGui.IsKeyPressed(ImGuiKey.DownArrow) ? (current < 0 ? 0 : current + items.Columns)
            : ImGui.IsKeyPressed(ImGuiKey.UpArrow) ? current - items.Columns
            : items.Columns > 1 && ImGui.IsKeyPressed(ImGuiKey.RightArrow) ? current + 1
            : items.Columns > 1 && ImGui.IsKeyPressed(ImGuiKey.LeftArrow) ? current - 1
            : ImGui.IsKeyPressed(ImGuiKey.Home) ? 0
            : ImGui.IsKeyPressed(ImGuiKey.End) ? items.Hits.Length - 1 : null;
        if (target is int value && items.Hits.Length > 0)
        {
            var next = Math.Clamp(value, 0, items.Hits.Length - 1);
            // Ctrl without Shift moves only the cursor and leaves the selection as it is. Any
            // other combination goes through Select with the modifiers.
            items.KeyboardUtc = DateTime.UtcNow; if (io.KeyCtrl && !io.KeyShift) items.Cursor = items.Hits[next].Path; else items.Select(next, io.KeyCtrl, io.KeyShift);
            // Scrolls so the target row sits one row below the top of the view. With RowTop 30,
            // RowHeight 20, 4 columns and next 9 (row 2), the scroll is 30 + 40 - 20 = 50.
            ImGui.SetScrollY(Math.Max(0, items.RowTop + next / items.Columns * items.RowHeight - items.RowHeight));
            ReconcileResultSelection(items, panelId, true);
        }
        // Looked up again because the navigation above may have moved the cursor.
        current = Array.FindIndex(items.Hits, hit => hit.Path.Equals(items.Cursor, StringComparison.OrdinalIgnoreCase));
        if (current >= 0 && ImGui.IsKeyPressed(ImGuiKey.Enter, false)) open(items.Hits[current]);
        if (current >= 0 && ItemContextKey) OpenResultContext(items, current, panelId);
        // Ctrl+C copies every selected path through the shell clipboard, using a separate path
        // from the Ctrl+X branch above.
        if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.C, false))
        {
            var paths = items.Hits.Where(h => items.Selected.Contains(h.Path)).Select(h => h.Path).ToArray();
            if (paths.Length > 0) Shell(_ => ShellActions.ClipboardSet(paths, false));
        }
    }

    private void ResultScroll(ResultItems items, string panelId = null)
    {
        // Latches when a left click lands in this window or its children, and releases once the
        // button is up.
        if (ImGui.IsMouseClicked(ImGuiMouseButton.Left) && ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows)) items.PointerLatched = true;
        else if (!ImGui.IsMouseDown(ImGuiMouseButton.Left)) items.PointerLatched = false;
        // A pending restore scrolls back to the saved first path, at the same offset within its
        // row. If that path is gone, it falls back to the saved first index, clamped to the
        // current hit count.
        if (items.Restore)
        {
            var index = Array.FindIndex(items.Hits, hit => hit.Path.Equals(items.ScrollPath, StringComparison.OrdinalIgnoreCase));
            if (index < 0) index = Math.Min(items.First, Math.Max(0, items.Hits.Length - 1));
            ImGui.SetScrollY(Math.Max(0, items.RowTop + index / items.Columns * items.RowHeight + items.ScrollOffset));
            items.Restore = false;
        }
        if (panelId is not null
            && ActiveTab.Panel(panelId) is { Kind: PanelKind.Files, FilesLocation.IsQuery: true } queryPanel)
        {
            var filesView = FilesOf(queryPanel);
            if (filesView.RestoreScroll is { } restoredScroll)
            {
                // The Files view's saved scroll is applied only once hits exist, and is reapplied
                // on three such frames before it is dropped.
                if (items.Hits.Length > 0)
                {
                    ImGui.SetScrollY(Math.Max(0f, restoredScroll));
                    if (++filesView.RestoreFrames >= 3) filesView.RestoreScroll = null;
                }
            }
            // Scroll and cursor are written back to the Files view each frame, so switching away
            // and back keeps the position.
            filesView.ListScroll = ImGui.GetScrollY();
            if (items.Cursor.Length > 0) filesView.Cursor = items.Cursor;
        }
        // Records the first visible item and how far the view is scrolled past its row. With
        // scroll 130, RowTop 30, RowHeight 20 and 4 columns, firstRow is 5, First is 20 and
        // ScrollOffset is 0. The Max(1, …) guards against a zero row height.
        var firstRow = (int)Math.Max(0, (ImGui.GetScrollY() - items.RowTop) / Math.Max(1, items.RowHeight));
        items.First = Math.Min(firstRow * items.Columns, Math.Max(0, items.Hits.Length - 1));
        items.ScrollPath = items.Hits.ElementAtOrDefault(items.First)?.Path ?? "";
        items.ScrollOffset = ImGui.GetScrollY() - items.RowTop - items.First / items.Columns * items.RowHeight;
    }

    private void ResultEmptyClick(ResultItems items, string panelId)
    {
        // A right click on empty space in a query Files panel is handed on as that panel's
        // background menu request.
        if (panelId is not null && ActiveTab.Panel(panelId) is { Kind: PanelKind.Files, FilesLocation.IsQuery: true } &&
            ImGui.IsWindowHovered() && !ImGui.IsAnyItemHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Right)) filesBackgroundRequest = panelId;
        // A left click on empty space clears the selection, cursor, anchor, primary and last-click
        // path, and the inspector follows.
        if (ImGui.IsWindowHovered() && !ImGui.IsAnyItemHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
        { items.Selected.Clear(); items.Cursor = items.Anchor = items.Primary = items.LastClickPath = ""; ReconcileResultSelection(items, panelId, true); }
    }

    /// <summary>
    /// Entry point for drawing one result list each frame. The step value picks either tiles or the
    /// table, and changeStep is called when zooming asks for a different step. Both branches return
    /// early on a step change, and the finally blocks still close the child window or table.
    /// </summary>
    private unsafe void DrawResultItems(string id, ResultItems items, int step, Action<int> changeStep, string panelId, Action<NameHit> open, int sortColumn = -1, bool descending = false, Action<int, bool> sort = null)
    {
        // Selection and keyboard commands reach background result lists (including
        // Files) before their tab has been displayed. Creating only transient state
        // here preserves that immediate command handling without adding or changing
        // any persisted layout or workspace; the layout still seeds on first use.
        if (panelId is not null) MarkTransientResultOwner(panelId);
        // Runs without taking focus, so background lists stay consistent without moving the
        // inspector.
        ReconcileResultSelection(items, panelId);
        var height = Math.Max(1f, ImGui.GetContentRegionAvail().Y);
        if (FileViewGeometry.Tiles(step))
        {
            ImGui.BeginChild(id + ".tiles", new(0, height), ImGuiChildFlags.None, ImGuiWindowFlags.HorizontalScrollbar);
            try
            {
                var newStep = HandleItemZoom(id, step, items.Hits.Length, items.RowHeight, items.Columns, FileViewGeometry.TileSide(step), items.RowTop);
                if (newStep != step) { changeStep(newStep); return; }
                TakeResultFocus(items, panelId);
                var side = FileViewGeometry.TileSide(step);
                var gap = S(8);
                // The tile geometry is stored on items before ResultScroll and ResultKeys run,
                // since both use it to turn rows into scroll positions.
                items.Columns = FileViewGeometry.Columns(ImGui.GetContentRegionAvail().X, side, gap);
                items.RowHeight = side + ImGui.GetStyle().ItemSpacing.Y;
                items.RowTop = ContentY(ImGui.GetCursorScreenPos().Y);
                ResultScroll(items, panelId);
                var clip = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
                // Counts rows by rounding up, so 10 hits in 4 columns gives 3 rows, and the check
                // below stops at the last partial row.
                clip.Begin((items.Hits.Length + items.Columns - 1) / items.Columns, items.RowHeight);
                while (clip.Step())
                {
                    for (var row = clip.DisplayStart; row < clip.DisplayEnd; row++)
                        for (var column = 0; column < items.Columns; column++)
                        {
                            var index = row * items.Columns + column;
                            if (index >= items.Hits.Length) break;
                            if (column > 0) ImGui.SameLine(0, gap);
                            var hit = items.Hits[index];
                            // A missing modified time is passed as 0 ticks, and an unknown size as
                            // null.
                            if (DrawItemTile(id + hit.Path, hit.Path, hit.Name, hit.IsDirectory, items.Selected.Contains(hit.Path), items.Cursor == hit.Path, new(side), false, hit.ModifiedUtc?.Ticks ?? 0, hit.SizeKnown ? hit.Bytes : null))
                                ResultClicked(items, index, panelId, open);
                            ResultItemCommands(items, index, panelId, open);
                        }
                }
                clip.End(); clip.Destroy();
                ResultEmptyClick(items, panelId);
                ResultKeys(items, panelId, open);
            }
            finally { ImGui.EndChild(); }
            return;
        }
        // SearchPanel and Files query panels both route here. They present the same
        // five fields and differ only in where their table identity and layout come
        // from; each projects them back to its own owner through these slots.
        var panel = ActiveTab.Panel(panelId); var tableId = ImGui.GetID(id + ".rows");
        var context = ImGui.GetCurrentContext();
        // Column settings are reloaded only when the ImGui context, the table ID or the applied
        // sort changes.
        if (items.ColumnContext != context || items.TableId != tableId ||
            items.AppliedSortColumn != sortColumn || items.AppliedSortDescending != descending)
        {
            // Keep the panel-owned column fields as the record (migration, visibility,
            // widths) and copy them into the current context only when the
            // context/identity/sort changes. A window that remains in the same
            // context merely heals these bookkeeping fields after transient reuse.
            var stored = items.ColumnContext != context || items.TableId != tableId
                ? panel?.ItemColumns ?? ""
                : ResultColumnSettings(tableId);
            // When sorting is available, the stored settings are rewritten to match the current
            // sort column and direction before they are loaded.
            if (sort is not null) stored = WithResultSort(stored, sortColumn, descending);
            items.ColumnContext = context;
            items.TableId = tableId;
            items.AppliedSortColumn = sortColumn;
            items.AppliedSortDescending = descending;
            // Skips the next header sort read, so the sort state just loaded is not reported back
            // as a user request.
            items.IgnoreInitialSort = true;
            LoadResultColumns(tableId, stored);
        }
        var table = sort is null
            ? ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.RowBg | ImGuiTableFlags.Resizable
                | ImGuiTableFlags.Hideable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.SizingFixedFit
                | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY
            : ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.RowBg | ImGuiTableFlags.Resizable
                | ImGuiTableFlags.Hideable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.SizingFixedFit
                | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY | ImGuiTableFlags.Sortable;
        // Without a sort column, the tristate flag lets the header also show an unsorted state.
        if (sort is not null && sortColumn < 0) table |= ImGuiTableFlags.SortTristate;
        // ImGui.EndTable must not be called when BeginTable fails, so this returns before the try.
        if (!ImGui.BeginTable(id + ".rows", 5, table, new(0, height))) return;
        try
        {
            var newStep = HandleItemZoom(id, step, items.Hits.Length, items.RowHeight, 1, 0, items.RowTop);
            if (newStep != step) { changeStep(newStep); return; }
            var names = new[] { "Name", "Modified", "Size", "Folder", "Source" };
            var widths = new float[] { 240, 140, 90, 280, 120 };
            for (var i = 0; i < names.Length; i++)
            {
                var columnFlags = ImGuiTableColumnFlags.WidthFixed;
                // Size and Source (columns 2 and 4) cannot be sorted.
                if (i is 2 or 4) columnFlags |= ImGuiTableColumnFlags.NoSort;
                if (i == sortColumn) columnFlags |= ImGuiTableColumnFlags.DefaultSort | (descending ? ImGuiTableColumnFlags.PreferSortDescending : ImGuiTableColumnFlags.PreferSortAscending);
                // Column user IDs are index + 1, so a sort request's column maps back by
                // subtracting 1, and an ID of 0 means no column.
                ImGui.TableSetupColumn(names[i], columnFlags, S(widths[i]), (uint)i + 1);
            }
            ImGui.TableSetupScrollFreeze(0, 1);
            TakeResultFocus(items, panelId);
            var requested = sort is null ? null : HeaderSort();
            // The sort callback fires only for a real change of column or direction.
            if (!items.IgnoreInitialSort && sort is not null && requested is { } request && request.Column > 0 && ((int)request.Column - 1 != sortColumn || request.Descending != descending)) sort((int)request.Column - 1, request.Descending);
            items.IgnoreInitialSort = false;
            // Header controls live in the tab-owned results chrome. The table header
            // remains active for sorting and column drags, preserving existing tab
            // identities and persisted ItemColumns layouts.
            HeaderRow(new[] { "","","","","" }, panelId is null ? null : "query.header." + panelId + ".");
            items.Columns = 1;
            // The row height includes the cell padding above and below, so the clipper and the
            // keyboard scrolling use the same pitch as the drawn rows.
            items.RowHeight = ItemListHeight(step) + ImGui.GetStyle().CellPadding.Y * 2;
            items.RowTop = ContentY(ImGui.GetCursorScreenPos().Y);
            ResultScroll(items, panelId);
            var clip = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
            clip.Begin(items.Hits.Length, items.RowHeight);
            while (clip.Step())
            {
                for (var index = clip.DisplayStart; index < clip.DisplayEnd; index++)
                {
                    var hit = items.Hits[index];
                    ImGui.TableNextRow(ImGuiTableRowFlags.None, ItemListHeight(step)); ImGui.TableNextColumn();
                    ImGui.PushID(hit.Path);
                    DrawItemListIcon(hit.Path, hit.IsDirectory, step, false, hit.ModifiedUtc?.Ticks ?? 0);
                    // The "###result" suffix keeps the selectable's ID fixed while the shown name
                    // is fitted to the cell, and the pushed path makes it unique per hit.
                    if (ImGui.Selectable(FitCell(hit.Name, false) + "###result", items.Selected.Contains(hit.Path), ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowDoubleClick, new(0, ItemListHeight(step))))
                        ResultClicked(items, index, panelId, open);
                    ResultItemCommands(items, index, panelId, open);
                    ImGui.PopID();
                    ImGui.TableNextColumn(); TextDisabled(hit.ModifiedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—");
                    ImGui.TableNextColumn(); TextDisabled(hit.IsDirectory || !hit.SizeKnown ? "—" : Bytes(hit.Bytes));
                    ImGui.TableNextColumn(); TextDisabled(Paths.Parent(hit.Path), true);
                    ImGui.TableNextColumn(); TextDisabled(hit.Live ? "Live" : "Saved " + Scanned(hit.ScannedUtc));
                }
            }
            clip.End(); clip.Destroy();
            ResultEmptyClick(items, panelId);
            ResultKeys(items, panelId, open);
        }
        finally
        {
            ImGui.EndTable();
            // Column widths, order and visibility are copied back to the panel after every table
            // draw, including early returns on zoom.
            if (panel is not null) CaptureResultColumns(panel, items);
        }
    }
}
