using ImGuiNET;
using System.Collections.Concurrent;
using System.Numerics;
using System.Text;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private void RubberBand(FilesView view, BrowseEntry[] ordered)
    {
        var io = ImGui.GetIO();
        var mouse = ImGui.GetMousePos();
        var origin = ImGui.GetWindowPos();
        bool EmptySpaceContextMenu()
        {
            var x = mouse.X;
            // The scrollbar is excluded only when the window can actually scroll vertically, so
            // pressing on the scrollbar never starts a band.
            var scrollerWidth = ImGui.GetScrollMaxY() > 0 ? ImGui.GetStyle().ScrollbarSize : 0;
            return x < origin.X + ImGui.GetWindowWidth() - scrollerWidth;
        }
        if (view.Band is null)
        {
            var fromTableRow = view.BandRowPress;
            // The row flag is consumed on every frame so a stale press from an earlier frame can
            // never start a band later.
            view.BandRowPress = false;
            var fromEmptySpace = !fromTableRow && ImGui.IsWindowHovered() && !ImGui.IsAnyItemHovered()
                && ImGui.IsMouseClicked(ImGuiMouseButton.Left) && EmptySpaceContextMenu();
            if (!fromTableRow && !fromEmptySpace) return;
            if (!fromTableRow) CancelExternalSelection(view);
            view.Band = new(mouse.X, ContentY(mouse.Y));
            view.BandPress = mouse;
            view.BandMoved = false;
            view.BandCovered = default;
            view.BandMode = RubberBandSelection.Mode(io.KeyCtrl, io.KeyShift);
            view.BandBase.Clear();
            // BandBase snapshots the selection at press time; each frame Apply combines this base
            // with the covered items, so shrinking the band restores items it no longer covers.
            view.BandBase.UnionWith(view.Selected);
            // Only an empty-space press in Replace mode clears the selection up front; a press
            // that began on a row keeps it so a plain click on that row still selects normally if
            // the band never moves.
            if (fromEmptySpace && view.BandMode == BandMode.Replace) view.Selected.Clear();
            return;
        }
        view.BandRowPress = false;
        if (!ImGui.IsMouseDown(ImGuiMouseButton.Left) || view.RowHeight <= 0 || dragActive)
        {                                          // released quickly / no geometry → plain click selection stays as-is
            view.Band = null;
            view.BandMoved = false;
            return;
        }
        Animated = true;
        // Within 4 scaled pixels the press is still a click; once past that, BandMoved stays set
        // for the rest of the drag, so returning near the start point does not turn it back into a
        // click.
        if (!view.BandMoved && Vector2.Distance(mouse, view.BandPress) < S(4f)) return; // still a press, not yet a band
        view.BandMoved = true;
        // If the tree holds an external selection, the band restarts from the current pointer
        // after cancelling it, rather than selecting from the original press point.
        if (view.ExternalSelection.Length > 0)
        {                                             // never drag-select alongside the tree's selection
            CancelExternalSelection(view);
            view.Band = new(mouse.X, ContentY(mouse.Y));
            view.BandPress = mouse;
            view.BandCovered = default;
            return;
        }

        // Edge auto-scroll when the pointer nears the window's top or bottom edge.
        var winTop = origin.Y;
        var winH = ImGui.GetWindowHeight();
        // The top trigger edge is the first row's top, capped at a third of the window height, so
        // a tall header does not leave most of the window inside the top scroll zone.
        var scroll = RubberBandSelection.EdgeScroll(mouse.Y, winTop + Math.Min(view.RowTop0, winH / 3), winTop + winH, S(24), io.DeltaTime);
        if (scroll != 0) ImGui.SetScrollY(Math.Clamp(ImGui.GetScrollY() + scroll, 0, ImGui.GetScrollMaxY()));

        var (y0, y1) = (view.Band.Value.Y, ContentY(mouse.Y));
        var (c0, c1) = (Math.Min(view.Band.Value.X, mouse.X), Math.Max(view.Band.Value.X, mouse.X));

        // Content-space units match rows (RowTop0/RowHeight) and tiles (TileColumns/TileWidth) alike.
        // O(visible) rather than O(all): row/tile N spans a fixed content-Y band, so the band maps straight to an
        // index range — same answer as testing every entry, without a per-frame walk over the whole listing.
        var cols = Math.Max(1, view.TileColumns);
        var grid = view.Grid;
        // A grid built for a different listing would return indices into the wrong array, so it is
        // used only when it reports being for this exact array.
        var g = grid != null && grid.IsFor(ordered) ? grid : null;   // index over THIS listing
        // With a matching grid index the range pair is (0, -1), an empty range, because the grid
        // supplies the covered items directly.
        var (from, to) = g == null ? RubberBandSelection.Range(y0, y1, view.RowTop0, view.RowHeight, cols, ordered.Length) : (0, -1);
        var columnLeft0 = view.RowLeft0 - ImGui.GetScrollX();
        var columnGap = S(8);

        // Tile columns under the band's left and right edges.
        var firstColumn = view.TileWidth > 0 ? (int)Math.Floor((c0 - columnLeft0) / (view.TileWidth + columnGap)) : 0;
        var lastColumn = view.TileWidth > 0 ? (int)Math.Floor((c1 - columnLeft0) / (view.TileWidth + columnGap)) : 0;

        // Re-derive when the covered range or the listing changed; a grid index is asked every frame.
        var coveredBand = (from, to, firstColumn, lastColumn, ordered);
        // A grid index is queried every frame because its answer is not keyed by the row range;
        // without a grid, the selection is recomputed only when the covered rows, edge columns or
        // listing change, so a still band costs nothing per frame.
        if (g != null || view.BandCovered != coveredBand)
        {
            view.BandCovered = coveredBand;
            var now = new List<string>(Math.Max(0, to - from + 1));
            if (g != null)
            {
                foreach (var i in g.Covered(y0, y1, c0, c1, view.RowTop0, columnLeft0, view.TileWidth, columnGap))
                    now.Add(ordered[i].Path);
            }
            else
                for (var i = from; i <= to; i++)
                {
                    if (RubberBandSelection.InColumn(i, cols, columnLeft0, view.TileWidth, columnGap, c0, c1))
                        now.Add(ordered[i].Path);
                }
            RubberBandSelection.Apply(view.Selected, view.BandBase, now, view.BandMode);
            if (now.Count > 0)
            {                                        // cursor and anchor follow the band
                // Cursor and anchor are chosen by drag direction: dragging down tracks the last
                // covered item and anchors the first, and dragging up reverses them, so a later
                // Shift-click extends from where the band started.
                view.Cursor = y1 >= y0 ? now[^1] : now[0];   // bottom-right item tracked, top-left anchors
                view.Anchor = y1 >= y0 ? now[0] : now[^1];
            }
        }
        // The band start is stored in content space; adding the window top and subtracting the
        // current scroll puts it back on screen, so it stays attached to its rows while edge
        // scrolling moves the view.
        var bandTop = new Vector2(view.Band.Value.X, view.Band.Value.Y + winTop - ImGui.GetScrollY());
        var min = Vector2.Min(bandTop, mouse);                          // draw in window coordinates (may scroll off)
        var max = Vector2.Max(bandTop, mouse);
        var dl = ImGui.GetWindowDrawList();
        // The clip rect is widened to the whole window so the band outline is drawn over the table
        // and scrollbar area, not clipped to the current cell.
        dl.PushClipRect(origin, origin + ImGui.GetWindowSize(), false);
        dl.AddRectFilled(min, max, Palette.U(Palette.Disk, .12f));
        dl.AddRect(min, max, Palette.U(Palette.Disk, .7f));
        dl.PopClipRect();
    }

    /// <summary>A Files entry as a disk entry, carrying this panel's folder size where one is known.</summary>
    private DiskEntry FilesEntry(BrowseEntry e)
    {
        var bytes = e.Bytes;
        var lacking = false;                                        // set when a folder's size is not known
        if (e.IsDirectory && rowSizes is not null && rowSizes.Folders.TryGetValue(e.Path, out var panelSize))
            bytes = panelSize.Bytes;
        else if (e.IsDirectory)
            lacking = true;                                          // no folder size in this panel's answer
        // The displayed size is the panel's folder size when known, while e.Bytes is still passed
        // separately as the entry's own byte count; a folder with no panel size is marked as
        // lacking one.
        return new DiskEntry(0, e.Path, Path.GetDirectoryName(e.Path.TrimEnd(Path.DirectorySeparatorChar)) ?? "", e.Name, e.IsDirectory, e.Bytes, e.ModifiedUtc, 0, bytes, null, lacking);
    }

    /// <summary>Where a folder size came from: the live map, or a saved scan as of its date.</summary>
    private static string SizeSource(FolderSizes.Answer sizes)
        => sizes.Live ? "from the map (live)" : $"as of {sizes.AsOfUtc?.ToLocalTime():yyyy-MM-dd HH:mm}, the saved scan of {sizes.Root}";

    /// <summary>One Files table row: name, size share, modified, type, opens, created, kind and age. Returns the
    /// row's top in content coordinates for the band hit-test.</summary>
    private float FileRow(PanelState p, FilesView view, BrowseEntry[] ordered, int index, DateTime nowUtc, ref float? sizeShareOffset)
    {
        var e = ordered[index];
        ImGui.TableNextRow(ImGuiTableRowFlags.None, ItemListHeight(ItemViewStep(p)));
        ImGui.TableNextColumn();
        var rowTopContent = ContentY(ImGui.GetCursorScreenPos().Y);
        FolderUse.Heat? heat = null;                                // past use of this folder, read already computed
        if (e.IsDirectory && view.Use.TryGetValue(e.Path, out var recorded))
        {
            heat = recorded;
            ImGui.TableSetBgColor(ImGuiTableBgTarget.RowBg1, Palette.U(Palette.UseWash(recorded, Settings.FilesTintIntensity / 100f), 1f));   // this window's Files-use tint channel
        }
        var link = new LinkRef("", null, e.Path, null, false, e.IsDirectory);
        MarkTableRow(link);                                         // interaction ownership: a real ImGui table-row item
        // Folder sizes come from this panel's own answer; while that answer has not arrived,
        // folders show a dash rather than a size.
        var folderSize = e.IsDirectory && rowSizes?.Folders.TryGetValue(e.Path, out var panelFolderSize) == true ? panelFolderSize : (FolderSizes.Size?)null;   // THIS panel's own folder sizes, if its answer has arrived
        if (view.Editing.Length > 0 && view.Editing.Equals(e.Path, StringComparison.OrdinalIgnoreCase))
            RowEdit(p, view, ordered, index);                        // inline rename field replaces the name cell
        else
            FileRowName(p, view, ordered, index, link, folderSize);  // the shared per-panel interaction
        if (IsPlaceRow(e)) { // places row: free space, a blank cell, then its kind
            ImGui.TableNextColumn();
            PlaceSpaceCell(e);
            ImGui.TableNextColumn();
            ImGui.TableNextColumn();
            TextDisabled(ThisPc.Kind(e), false);
            return rowTopContent;
        }
        if (ImGui.TableNextColumn())
        {                                                            // size share, measured against the largest directly counted child of this folder
            // The column offset is computed once per frame and shared across rows through the ref
            // parameter.
            var valueRight = sizeShareOffset ??= SizeShareColumnOffset();
            if (!e.IsDirectory && e.SizeKnown)
                SizeShareCell(Bytes(e.Bytes), e.Bytes, rowMax, valueRight);
            else if (folderSize is not null)
                SizeShareCell($"{(folderSize.Value.Partial ? "≥" : "")}{Bytes(folderSize.Value.Bytes)}", folderSize.Value.Bytes, rowMax, valueRight, !rowSizes.Live || folderSize.Value.Partial);  // flagged when the count is unfinished or not from a live scan
            else
                SizeShareCell("—", null, rowMax, valueRight, true);   // size not known: a dash, never a faked zero
        }
        if (ImGui.TableNextColumn())
            Text(e.ModifiedUtc?.ToLocalTime().ToString("yy-MM-dd HH:mm") ?? "");
        if (ImGui.TableNextColumn())
            TextDisabled(e.IsDirectory ? "" : FileType(e.Name));
        if (ImGui.TableNextColumn())
        {                                                            // Opens — THIS folder's own visits, blank elsewhere
            Text(FilesColumnSet.OpensText(e.IsDirectory, heat));
        }
        if (ImGui.TableNextColumn())                                 // Created; blank when unknown
            Text(e.CreatedUtc?.ToLocalTime().ToString("yy-MM-dd HH:mm") ?? "");
        if (ImGui.TableNextColumn())
            TextDisabled(FilesColumnSet.KindText(e.Name, e.IsDirectory));
        if (ImGui.TableNextColumn())
            Text(FilesColumnSet.AgeText(e.ModifiedUtc, nowUtc));
        return rowTopContent;
    }

    /// <summary>The name cell and its interaction — selection, drag, drop, hover tip and context menu — shared by
    /// the list and tile layouts. <paramref name="link"/> is the caller's own row link.</summary>
    private void FileRowName(PanelState p, FilesView view, BrowseEntry[] ordered, int index, LinkRef link, FolderSizes.Size? size, Vector2? tileSize = null)
    {
        var e = ordered[index];
        var sel = view.Selected.Contains(e.Path);
        var hidden = e.Hidden || Settings.ColorByKind;  // hidden items muted, others tinted by kind when that setting is on
        if (hidden)
            ImGui.PushStyleColor(ImGuiCol.Text, e.Hidden ? Palette.Muted : FileKinds.Tint(e.Name, e.IsDirectory));
        var placeIconId = IsPlaceRow(e) ? PlaceIcons.IdOf(e) : null;
        if (tileSize is null) DrawItemListIcon(e.Path, e.IsDirectory, ItemViewStep(p), false, place: placeIconId);
        var nameLeft = ImGui.GetCursorScreenPos();
        FolderUse.Heat? heat = e.IsDirectory && view.Use.TryGetValue(e.Path, out var recorded) ? recorded : null;
        Vector4? wash = heat is { } folderHeat ? Palette.UseWash(folderHeat, Settings.FilesTintIntensity / 100f) : null;   // this window's Files-use tint channel
        var activated = tileSize is { } atSize
            ? DrawItemTile(e.Path, e.Path, e.Name, e.IsDirectory, sel, focusedPanel == p.Id && e.Path.Equals(view.Cursor, StringComparison.OrdinalIgnoreCase), atSize, false, e.ModifiedUtc?.Ticks ?? 0L, e.SizeKnown && !e.IsDirectory ? e.Bytes : null, e.Hidden, null, false, false, null, wash, placeIconId, e.Drive ? e : null)
            : ImGui.Selectable(FitCell(e.Name, false, 0f, false) + "###" + e.Path, sel, ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowDoubleClick, new Vector2(0, ItemListHeight(ItemViewStep(p))));
        // A single left click near the name text or icon, with an 8-pixel slack, flags a possible
        // band start for RubberBand; a double-click does not, so the open action is not followed
        // by a band.
        if (tileSize is null && ImGui.IsItemClicked(ImGuiMouseButton.Left) && !ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)
            && RubberBandSelection.StartsInRow(ImGui.GetMousePos().X, nameLeft.X - ImGui.GetTextLineHeight() - S(4), nameLeft.X + ImGui.CalcTextSize(e.Name).X, S(8)))
            view.BandRowPress = true;
        // Tile view: the rename box sits over the tile's name lines.
        if (tileSize is { } editSize)
        {
            Record($"files.tile.{p.Id}.{e.Path}");
            if (view.Editing.Equals(e.Path, StringComparison.OrdinalIgnoreCase))
            {
                var afterTile = ImGui.GetCursorScreenPos();
                // The rename box is placed two text lines plus padding above the tile's bottom,
                // over the name lines; the cursor is then restored so the tile's layout advance is
                // unchanged.
                ImGui.SetCursorScreenPos(nameLeft + new Vector2(S(6), editSize.Y - ImGui.GetTextLineHeight() * 2 - S(12)));
                RowEdit(p, view, ordered, index, Math.Max(1, editSize.X - S(12)));
                ImGui.SetCursorScreenPos(afterTile);
                // This early return skips the pop further down, so the text color pushed above is
                // popped here.
                if (hidden)
                    ImGui.PopStyleColor();
                return;
            }
        }
        if (e.IsDirectory)
        {                              // hit-report ids for a folder's use: warm, or visited only
            if (heat?.Warmth is not null) Record($"files.use.{p.Id}.{e.Path}");
            else if (controls.Count > 0 && controls.Remove($"files.use.{p.Id}.{e.Path}")) controlCorners.Remove($"files.use.{p.Id}.{e.Path}");
            if (heat is { Warmth: null }) Record($"files.visited.{p.Id}.{e.Path}");
            else if (controls.Count > 0 && controls.Remove($"files.visited.{p.Id}.{e.Path}")) controlCorners.Remove($"files.visited.{p.Id}.{e.Path}");
        }
        if (e.IsDirectory && ImGui.IsItemClicked(ImGuiMouseButton.Middle)) ShowFileInFiles(e, true, p.Id);   // middle-click shows the folder in Files
        if (hidden)
            ImGui.PopStyleColor();
        if (focusedPanel == p.Id && e.Path.Equals(view.Cursor, StringComparison.OrdinalIgnoreCase))
            DottedRect(ImGui.GetItemRectMin(), ImGui.GetItemRectMax());       // keyboard cursor
        HoverIf(link);
        Record($"files.row.{p.Id}.{e.Path}");
        // A file drag starts only when no band is active or pending, so dragging from a row's name
        // region becomes a band instead of a file drag.
        if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left, S(6)) && !dragActive && !view.Band.HasValue && !view.BandRowPress)
        {                                            // our own drag: the selected files leave the app
            // Dragging an unselected item drags it alone; dragging a selected item drags the whole
            // selection in listing order.
            if (!view.Selected.Contains(e.Path)) { view.Selected.Clear(); view.Selected.Add(e.Path); view.Anchor = e.Path; }
            BeginFileDrag(ordered.Where(x => view.Selected.Contains(x.Path)).Select(x => x.Path).ToArray());
        }
        if (e.IsDirectory)
        {                                            // folders take drops
            var folder = e.Path;
            DropSpotHere(ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), folder, () => BrowseTo(p, folder, true));
        }

        /* Hover description: what the item is, how big it is and how often it was opened. */
        Tip($"{e.Path}{(e.Hidden ? "\nHidden or system item." : "")}" +
            $"{(size is { } ? $"\n{(size.Value.Partial ? "At least " : "")}{Bytes(size.Value.Bytes)} in {size.Value.Files:N0} files, {SizeSource(rowSizes)}" : "")}" +
            $"{(heat is { Opens: > 0 } uh ? $"\nOpened {uh.Opens:N0} {(uh.Opens == 1 ? "time" : "times")}{(Settings.FolderUseSinceUtc is { } s ? $" since {s.ToLocalTime():yyyy-MM-dd}" : "")}, here and in folders inside. Last on {uh.LastUtc.ToLocalTime():yyyy-MM-dd}." : "")}" +
            $"\nDouble-click to {(e.IsDirectory ? "open the folder" : "open it with its program")}. Right-click for more.");

        var io = ImGui.GetIO();
        // When a band moved, the release on a row still reports activation; it is dropped so the
        // click rules below do not overwrite the band's selection.
        var rubberBandHandledSelection = activated && view.BandMoved && !ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left);
        if (rubberBandHandledSelection)
        {
            activated = false;
            focusedPanel = p.Id;
        }
        if (activated)
        {
            CancelExternalSelection(view);               // a local selection action hands control back to the Files panel
            focusedPanel = p.Id;
            view.Cursor = e.Path;
            view.TreeFocused = false;                   // the window's ONE keyboard target: a Files click ends tree focus
            var anchor = io.KeyShift && view.Anchor.Length > 0
                ? Array.FindIndex(ordered, x => x.Path.Equals(view.Anchor, StringComparison.OrdinalIgnoreCase))
                : -1;
            if (anchor >= 0)
            {                                           // SHIFT: range from the anchor
                if (!io.KeyCtrl) view.Selected.Clear();
                // The range is inclusive at both ends; with Ctrl it is added to the existing
                // selection, and the anchor is left in place so repeated Shift-clicks pivot on it.
                for (var i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++) view.Selected.Add(ordered[i].Path);
            }
            else if (io.KeyCtrl)
            {                                // CTRL: toggle, anchor follows
                if (!view.Selected.Remove(e.Path)) view.Selected.Add(e.Path);
                view.Anchor = e.Path;
            }
            else
            {                                            // plain: single selection, anchor resets
                view.Selected.Clear();
                view.Selected.Add(e.Path);
                view.Anchor = e.Path;
            }
            if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) FilesOpen(p, e);
        }
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right))
        {                                                // right-click selects the item under the mouse if it is not already part of the selection — the conventional rule
            CancelExternalSelection(view);
            if (!view.Selected.Contains(e.Path)) { view.Selected.Clear(); view.Selected.Add(e.Path); view.Anchor = e.Path; }   // already-selected items keep their selection, so the menu acts on the whole selection
            OpenContext(BrowseItem(e), ordered.Where(x => view.Selected.Contains(x.Path)).Select(x => x.Path).ToArray(), p.Id);
        }
    }

    /// <summary>The name cell as a text edit: committed on Enter/Return, abandoned on Escape.</summary>
    private unsafe void RowEdit(PanelState p, FilesView view, BrowseEntry[] ordered, int index, float width = 0)
    {
        var e = ordered[index];
        // Pushing NoNav with false leaves navigation enabled for this item; the push is paired
        // with the pop after the input.
        ImGui.PushItemFlag(ImGuiItemFlags.NoNav, false);   // the edit box takes no part in keyboard navigation
        if (view.EditFocus)
        {
            ImGui.SetWindowFocus();
            ImGui.SetKeyboardFocusHere();
            view.EditFocus = false;
        }
        // Tile view passes the tile's width; the table fills the cell.
        ImGui.SetNextItemWidth(width > 0 ? width : -1);
        ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(ImGui.GetStyle().FramePadding.X, 0));  // no vertical growth: the stock padding made this box taller than the row it replaced
        var enter = InputText("##edit-" + p.Id + e.Path, ref view.EditText, 260,
            ImGuiInputTextFlags.EnterReturnsTrue | ImGuiInputTextFlags.CallbackAlways,
            data => EditSelection(view, data));
        ImGui.PopStyleVar();
        ImGui.PopItemFlag();
        if (testEditText is not null) view.EditText = testEditText;   // test hook: text typed by a test
        Record("files.edit." + p.Id);
        var typed = view.EditText.Trim();
        // The current name, even if otherwise invalid, is never reported as a problem, so
        // reopening and confirming unchanged is silent.
        var problem = typed == e.Name ? null : ShellActions.RenameProblem(typed);
        if (problem is not null && ImGui.IsItemActive())
        {
            ImGui.BeginTooltip();
            TextColored(Palette.Warn, problem);
            ImGui.EndTooltip();
        }
        /* F2 in the edit selects the whole name, extension included. */
        if (ImGui.IsItemActive() && ImGui.IsKeyPressed(ImGuiKey.F2, false))
            view.EditSelect = (0, Encoding.UTF8.GetByteCount(view.EditText));
        // Deactivation means focus left the box, by click-away or key; this is when Escape or a
        // commit is checked.
        var keepEditing = ImGui.IsItemDeactivated();
        var next = ImGui.IsKeyPressed(ImGuiKey.Tab, false) && (ImGui.IsItemActive() || keepEditing);  // Tab commits and moves on to the next name

        /* Escape abandons the edit. */
        if (keepEditing && ImGui.IsKeyPressed(ImGuiKey.Escape, false))
        {
            view.Editing = "";
            testEditText = null;
            return;
        }
        if (!enter && !keepEditing && !next) return;
        if (problem is not null)
        {
            /* Rename nothing: on Enter the edit stays open and the problem is reported; otherwise the edit ends. */
            if (enter)
            {
                // Refocusing on the next frame keeps typing in the box after the error is shown.
                view.EditFocus = true;
                session.ReportMessage(problem);
            }
            else
                view.Editing = "";
            return;
        }
        CommitEdit(view, e, typed);
        /* TAB: commit, then open the next name in the listing for editing. */
        if (!next || index + 1 >= ordered.Length) return;
        var nx = ordered[index + 1];
        view.Selected.Clear();
        view.Selected.Add(nx.Path);
        view.Anchor = view.Cursor = nx.Path;
        BeginEdit(view, nx.Path, nx.IsDirectory);
    }

    /// <summary>Starts an inline rename: the whole name in the box, its stem selected for typing.</summary>
    private void BeginEdit(FilesView view, string path, bool folder)
    {
        CancelExternalSelection(view);
        var fileName = Paths.Name(path);
        // A leading dot, as in a name starting with '.', gives dot 0, so the whole name is
        // selected instead of an empty stem.
        var dot = folder ? -1 : fileName.LastIndexOf('.');   // the extension stays out of the selection
        var stem = dot > 0 ? fileName[..dot] : fileName;
        view.Editing = path;
        view.EditText = fileName;
        view.EditFocus = true;
        testEditText = null;
        view.EditSelect = (0, Encoding.UTF8.GetByteCount(stem));
    }

    /// <summary>Leaves edit mode; a changed, non-empty name is queued for renaming.</summary>
    private void CommitEdit(FilesView view, BrowseEntry e, string name)
    {
        view.Editing = "";
        testEditText = null;
        // An unchanged or empty name ends editing without queueing any rename.
        if (name == e.Name || name.Length == 0) return;
        var newPath = Path.Combine(Paths.Parent(e.Path), name);
        /* Selection follows the object: the renamed item stays selected once it is listed under its new name. */
        view.Selected.Clear();
        view.Selected.Add(newPath);
        view.Anchor = view.Cursor = newPath;
        // The new path is not listed until the rename lands and the folder is re-read; for up to 5
        // seconds it is reselected when it appears.
        view.SelectWhenListed = new[] { newPath };
        view.SelectUntilUtc = DateTime.UtcNow.AddSeconds(5);
        QueueRename(new[] { (e.Path, newPath) });
    }

    /// <summary>A dotted rectangle in the muted color, inset by one dot, marking the keyboard cursor.</summary>
    private void DottedRect(Vector2 min, Vector2 max)
    {
        var dl = ImGui.GetWindowDrawList();
        var c = Palette.U(Palette.Muted, 1f);
        // The dot size is a whole number of device pixels, at least 1, so dots stay crisp at any
        // scale.
        var d = MathF.Max(1, MathF.Round(S(1)));            // whole device pixels
        min = new Vector2(MathF.Floor(min.X) + d, MathF.Floor(min.Y));
        // The right and bottom edges are moved inward by one dot so those dots are drawn inside
        // the item rect.
        max = new Vector2(MathF.Floor(max.X) - d, MathF.Floor(max.Y) - d);
        for (var x = min.X; x < max.X; x += d * 2)      // top/bottom edges
        {
            dl.AddRectFilled(new(x, min.Y), new(x + d, min.Y + d), c);
            dl.AddRectFilled(new(x, max.Y), new(x + d, max.Y + d), c);
        }
        for (var y = min.Y; y < max.Y; y += d * 2)      // left/right edges
        {
            dl.AddRectFilled(new(min.X, y), new(min.X + d, y + d), c);
            dl.AddRectFilled(new(max.X, y), new(max.X + d, y + d), c);
        }
    }
}
