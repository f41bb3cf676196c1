/*
 * Draws a files panel's folder tree and file list with ImGui. TreeRow recurses through expanded
 * folders; it stands in dummies for off-screen rows, records every row's position for sweeps and
 * control lookups, and turns a twisty press into a sweep across one depth. DrawFileList filters
 * the listing, then draws either tiles or a clipped table. It caches the filtered and sorted rows
 * in the view, keyed on the listing object, the filter key, the hidden setting and the time sizes
 * were prepared. Row height is learned from the first two rows drawn. OrderFolderRows and the
 * column helpers supply order and columns, while PrepareFolderUse and CountFolderOpen keep the
 * folder-use counts that one sort key reads.
 */
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>One line of the folder tree and all of its descendants, recursing only into expanded folders. Two
    /// bounds keep a draw finite: the depth and the row count.</summary>
    private void TreeRow(PanelState p, FilesView view, string path, string name, int depth, ref int rows)
    {
        // Rows is shared by reference across the whole recursion, so the limit caps the tree, not
        // one level. The check comes before the increment, so starting from 0 with a limit of 100,
        // 101 rows get through.
        if (depth > 32 || rows > SizeTreeRowLimit) return;
        rows++;
        var expanded = view.Expanded.Contains(path);
        var current = path.Equals(p.Folder, StringComparison.OrdinalIgnoreCase);
        // Every row visited is recorded here, drawn or culled, together with its expansion state.
        view.TreeRows.Add((path, depth, expanded));
        var width = ImGui.GetContentRegionAvail().X;
        var h = MathF.Round(S(20));              // a whole pixel, or the rows shimmer as the window moves

        // A row outside the viewport is stood in for by a dummy of its size, unless a sweep is running at
        // its depth. An expanded folder still walks its children, so their rows stay on the map.
        var twistyX = depth * S(12);             // the twisty's screen column, for hit-testing and drawing
        var origin = ImGui.GetCursorScreenPos();
        // IsRectVisible tests a rectangle of this size at the cursor. Rows at the sweep's depth
        // are never culled during a sweep, because the hit-test below must run on them.
        if (!ImGui.IsRectVisible(new Vector2(width, h)) && (!view.SweepActive || depth != view.SweepLevel))
        {
            ImGui.Dummy(new Vector2(width, h));
            // A culled row is recorded with its last flag true, the same value a drawn row gets
            // when it shows no twisty.
            view.SweepRows.Add((path, depth, ContentY(origin.Y), true));
            if (current && view.Reveal)
            {
                RevealRow(origin);
                // The counter rises before the comparison, so reveal gives up on the 31st frame it
                // is still pending.
                if (++view.RevealFrames > 30) view.Reveal = false;
            }
            // HashSet.Add is true only the first time, so a row's control position is stored once
            // for as long as TreeSeen holds it.
            if (view.TreeSeen.Add(path))
                controls["files.tree.arrow." + p.Id + "." + path] = new Vector2(origin.X + twistyX + S(6), origin.Y + (h / 2));
            if (expanded)
            {
                // Only children already loaded are walked; a folder whose listing is not loaded
                // yet contributes no rows while culled.
                if (session.Browser.Get(path) is { } loaded)
                    foreach (var child in loaded.Entries)
                        if (child.IsDirectory && (Settings.ShowHiddenFiles || !child.Hidden || Paths.Under(p.Folder, child.Path)))
                            TreeRow(p, view, child.Path, child.Name, depth + 1, ref rows);
            }
            return;
        }
        // The path scopes the shared "##folder" label, so each row's selectable gets its own ID.
        ImGui.PushID(path);
        var drawn = ImGui.Selectable("##folder", current, ImGuiSelectableFlags.None, new Vector2(width, h));
        FolderRowCommands(path, name, p.Id);
        ImGui.PopID();

        // Drawn but not on screen: the earlier frames let the list scroll naturally. Reveal backs off
        // once the row is visible, as everywhere else that follows the current folder.
        if (current && view.Reveal)
        {
            // The reveal keeps scrolling while the row is off screen, for at most 30 counted
            // frames. Once the row is visible or the budget is spent, Reveal switches off.
            if (!ImGui.IsItemVisible() && ++view.RevealFrames <= 30) RevealRow(origin);
            else view.Reveal = false;
        }
        var link = new LinkRef("", null, path, null);
        HoverIf(link);
        var swept = view.SweepActive && view.Swept.Contains(path);
        if (!current) MarkRow(origin, origin + new Vector2(width, h), link);
        // Dropping onto a row also opens it, through the callback.
        DropSpotHere(origin, origin + new Vector2(width, h), path, () => SetExpanded(p, view, path, open: true));
        // A drag begins only once the press moves past S(6) and nothing else owns the mouse: no
        // other drag, no sweep, no twisty press.
        if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left, S(6)) && !dragActive && !view.SweepActive && !view.TwistyPress)
            if (ImGui.GetIO().MouseClickedPos[0].X >= origin.X + twistyX + S(16) && Path.GetPathRoot(path) != path)
                BeginFileDrag([path]);
        if (swept) ImGui.GetWindowDrawList().AddRectFilled(origin, origin + new Vector2(width, h), Palette.U(Palette.Hover, 1f));
        Tip(path + "\nPress an arrow and drag over other rows at the same depth to open or close them all (closing happens as you go, opening when you let go); Shift for everything inside; Ctrl+click opens one and closes its neighbours; Esc cancels.");

        var screen = ImGui.GetMousePos();
        var io = ImGui.GetIO();
        // The flag is true when the row shows no twisty. A row for which Paths.Under(p.Folder,
        // path) holds, other than the current folder, always keeps its twisty, and only a false
        // answer from HasFolders hides it.
        var can = !(Paths.Under(p.Folder, path) && !current)
            && session.Browser.HasFolders(path, Settings.ShowHiddenFiles) == false;
        // The twisty's hit zone runs from S(2) left of its column to S(16) right of it.
        if (!can && ImGui.IsItemClicked(ImGuiMouseButton.Left) && screen.X >= origin.X + twistyX - S(2) && screen.X < origin.X + twistyX + S(16))
        {
            view.TwistyPress = true;                     // spent on the sweep, not on opening the folder
            // Ctrl closes every sibling folder recursively, then opens this one alone without
            // touching its children.
            if (io.KeyCtrl)
            {
                // Paths.Parent(path) != path guards a root, whose parent is itself.
                if (session.Browser.Get(Paths.Parent(path)) is { } level && Paths.Parent(path) != path)
                    foreach (var o in level.Entries.Where(e => e.IsDirectory && !e.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                        SetExpanded(p, view, o.Path, false, recursive: true);
                SetExpanded(p, view, path, open: true, recursive: false);
            }
            else
            {
                view.SweepActive = true;
                // The sweep drives every row it crosses to the opposite of this row's current
                // state.
                view.SweepTarget = !expanded;
                view.SweepRecursive = io.KeyShift;
                view.SweepLevel = depth;
                view.SweepLastY = ContentY(screen.Y);   // the previous reading for transit sweep
                view.SweepStart = path;
                view.Swept.Clear();
                view.Swept.Add(path);
                swept = true;                        // the twisty lights up on the press, not only once dragged over
                // Only a closing sweep snapshots both expansion sets, case-insensitively, because
                // closing is applied during the drag while opening waits for release.
                if (expanded) { view.SweepUndo = new HashSet<string>(view.Expanded, StringComparer.OrdinalIgnoreCase); view.SweepUndoAuto = new HashSet<string>(view.AutoExpanded, StringComparer.OrdinalIgnoreCase); }
            }
        }
        else if (!can && view.SweepActive && view.SweepTarget && depth == view.SweepLevel && ImGui.IsMouseDown(ImGuiMouseButton.Left))
        {
            // The press walks open going down and closed coming back up: the row the cursor is on is
            // the boundary, and between two readings whatever it crossed is swept on this same frame
            // too (transit), so a fast drag leaves nothing open between the two readings.
            var rowY = ContentY(origin.Y);
            // Worked case: last reading 100, cursor now at 160, h 20. A row at 90 overlaps, since
            // 110 > 100 and 90 <= 160, so it is swept; a row at 170 is not. This branch runs only
            // for an opening sweep.
            var bottom = ContentY(screen.Y);
            if (rowY + h > Math.Min(view.SweepLastY, bottom) && rowY <= Math.Max(view.SweepLastY, bottom) && view.Swept.Add(path)) swept = true;
        }
        // Drawn rows record whether they lack a twisty, so sweep code can skip them.
        view.SweepRows.Add((path, depth, ContentY(origin.Y), can));
        // A press spent on the twisty does not also browse into the folder.
        if (drawn && !view.TwistyPress)
        {
            view.TreeFocused = true;
            BrowseTo(p, path, byUser: true);
        }

        var draw = ImGui.GetWindowDrawList();
        // The text is centred vertically within the row height.
        var rowY2 = origin.Y + ((h - ImGui.GetTextLineHeight()) / 2);
        var arrowX = origin.X + twistyX + S(6);
        var arrowY = origin.Y + h / 2;
        var open = swept ? view.SweepTarget : expanded;   // a swept row shows the state the sweep leaves it in
        // A row without a twisty draws no arrow, but its name keeps the same indent.
        if (!can)
            DrawIcon(draw, open ? Icon.Down : Icon.Forward, new Vector2(arrowX, arrowY),
                S(8), Palette.U(swept ? Palette.Primary : Palette.Muted));
        // The first sight also stores the row's top-left corner next to the arrow's centre.
        if (view.TreeSeen.Add(path))
        {
            controls["files.tree.arrow." + p.Id + "." + path] = new Vector2(origin.X + twistyX + S(6), origin.Y + (h / 2));
            controlCorners["files.tree.arrow." + p.Id + "." + path] = origin;
        }
        if (current)            // the folder on screen is named in orange rather than tinted by its kind
        {
            draw.AddText(new Vector2(origin.X + twistyX + S(14), rowY2), Palette.U(Palette.Primary),
                Fit(name, width - twistyX - S(16)));
        }
        else
            draw.AddText(new Vector2(origin.X + twistyX + S(14), rowY2),
                Palette.U(Settings.ColorByKind ? FileKinds.Tint(name, folder: true) : Palette.Body), Fit(name, width - twistyX - S(16)));

        // Children are drawn only under an expanded row.
        if (!expanded) return;
        var children = session.Browser.Get(path);
        // An expanded folder whose listing is not loaded yet shows an ellipsis, indented to the
        // name column.
        if (children == null) { ImGui.Indent(twistyX + S(14)); TextDisabled("…"); ImGui.Unindent(twistyX + S(14)); return; }
        // The children are filtered exactly as in the culled branch, so culled and drawn rows walk
        // the same tree.
        foreach (var c in children.Entries)
            if (c.IsDirectory && (Settings.ShowHiddenFiles || !c.Hidden || Paths.Under(p.Folder, c.Path)))
                TreeRow(p, view, c.Path, c.Name, depth + 1, ref rows);
    }

    /// <summary>
    /// The two flag sets differ only in SortTristate, which is added when the sort column is hidden
    /// and lets a header click cycle back to unsorted.
    /// </summary>
    internal static ImGuiTableFlags FolderTableFlags(bool sortColumnShown)
        => sortColumnShown
            ? ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Sortable
                | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.SizingFixedFit
                | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY
            : ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Sortable
                | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.SizingFixedFit
                | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY | ImGuiTableFlags.SortTristate;

    internal static void SetupFolderColumns(string[] shown, int sort, bool descending,
                                            Func<float, float> width)
    {
        // All eight columns are set up every time; hidden ones are disabled rather than left out,
        // so column indices and IDs stay fixed.
        for (var col = 0; col < 8; col++)
        {
            var c = FolderColumns[col];
            var f = ImGuiTableColumnFlags.WidthFixed;
            if (!FilesColumnSet.Shown(shown, col))
                f |= ImGuiTableColumnFlags.Disabled;
            // The sort column carries DefaultSort in its stored direction. Other numeric columns
            // start descending on their first click.
            if (col == sort)
                f |= ImGuiTableColumnFlags.DefaultSort
                    | (descending ? ImGuiTableColumnFlags.PreferSortDescending
                                  : ImGuiTableColumnFlags.PreferSortAscending);
            else if (c.Numeric) f |= ImGuiTableColumnFlags.PreferSortDescending;
            // The user ID is col + 1, so no column gets ID 0; HeaderSort's fid > 0 test and fid -
            // 1 mapping rely on this.
            ImGui.TableSetupColumn(c.Title, f, width(c.Width), (uint)col + 1);
        }
    }

    /// <summary>The order a folder's rows go in: folders before files, each group sorted on the chosen
    /// column and, on ties, by name.</summary>
    internal static BrowseEntry[] OrderFolderRows(IEnumerable<BrowseEntry> rows, int column, bool descending,
        Func<BrowseEntry, long> folderBytes, IReadOnlyDictionary<string, FolderUse.Heat> use)
    {
        // These keys are indexed by column number, and key 0, the name, is also the tie-breaker.
        // Folders use folderBytes for size and "" for type. The last key negates ticks, so
        // ascending runs newest first, and it pushes undated rows to the end in either direction.
        Func<BrowseEntry, object>[] keys =
        [
            e => e.Name,
            e => e.IsDirectory ? folderBytes(e) : e.Bytes,
            e => e.ModifiedUtc,
            e => e.IsDirectory ? "" : FileType(e.Name),
            e => e.IsDirectory ? use.GetValueOrDefault(e.Path).Opens : 0,
            e => e.CreatedUtc,
            e => FilesColumnSet.KindText(e.Name, e.IsDirectory),
            // undated rows go last whichever way the column runs
            e => e.ModifiedUtc is { } modified ? -modified.Ticks : descending ? long.MinValue : long.MaxValue,
        ];
        // GroupBy on IsDirectory, ordered descending by key, puts the true group (folders) first.
        // An empty group simply does not appear.
        return rows.GroupBy(e => e.IsDirectory)
            .OrderByDescending(g => g.Key)
            .SelectMany(g => Order(g, keys[column], descending, keys[0]))
            .ToArray();
    }

    private unsafe void DrawFileList(PanelState p, FilesView view, FolderListing listing)
    {
        // The hidden setting is read once, so the filter and the cache check see the same value.
        var hidden = Settings.ShowHiddenFiles;
        PrepareFolderUse(p, view);
        var panelFilter = FilterOf(p);
        // Searching below applies only when the panel asks for it and the filter text is not
        // blank.
        var below = p.FilesBelow && panelFilter.Text.Trim().Length > 0;

        // With the text and domain cleared, only the condition clauses remain. When there are any,
        // rowSizes is loaded before the filter runs.
        var conditions = panelFilter with { Text = "", Domain = FilterDomain.All };
        if (conditions.Clauses.Length != 0) rowSizes = session.Sizes.Get(p.Folder);
        var narrowing = NarrowingOf(p);
        // The key folds in every input to the filter. For example, filter key "a" with below on
        // and no narrowing gives "a\nbelow".
        var filterKey = FilterKey(panelFilter)
            + (below ? "\nbelow" : "")
            + (narrowing.IsActive ? "\nnarrow:" + narrowing.Key : "");
        // The cached filtered rows are reused only for the same listing object, filter key and
        // hidden setting, and for the same sizes when conditions are set; any change rebuilds them.
        var sortedKeys = ReferenceEquals(view.SortedFor, listing) && view.SortedSearch == filterKey && view.SortedHidden == hidden
            && !(conditions.Clauses.Length != 0 && view.SortedSizes != rowSizes?.PreparedUtc);
        // On a cache hit, rows below is the already sorted view.Sorted and narrowing is not
        // prepared again.
        if (!sortedKeys) narrowing.Prepare(listing, hidden);

        // One filter over the listing: the condition words, then the narrowing tabs on their own.
        var rows = sortedKeys ? view.Sorted
            : [.. listing.Entries.Where(e => ListingPasses(e, hidden, below, panelFilter, conditions, narrowing))];
        var rowMeasure = ItemViewStep(p);
        // In tile views a zoom gesture may change the item step; the new step is stored at once.
        if (FileViewGeometry.Tiles(rowMeasure))
        {
            var tileMeasure = HandleItemZoom("files." + p.Id, rowMeasure, rows.Length,
                view.RowHeight, view.TileColumns, FileViewGeometry.TileSide(rowMeasure), view.RowTop0);
            if (tileMeasure != rowMeasure) SetItemViewStep(p, tileMeasure);
        }
        // The last argument is true when not searching below, or when the below search has
        // finished for the current files key.
        PublishFilesRows(p, rows, !below || (!view.BelowSearching && view.BelowReadyFor == CurrentFilesKey(p)));
        DrawExternalSelectionNotice(p, view, listing, rows);
        if (listing.Truncated) TextColored(Palette.Warn, $"Showing the first {SizeTreeRowLimit:N0} items.");

        var sizes = session.Sizes.Get(p.Folder);
        // rowSizes now holds the current folder's sizes whether or not conditions were set.
        rowSizes = sizes;

        // "This PC" lists the drives with a Space column: a drive's used space and what is free of it.
        var thisPc = listing.Path.Length == 0 && !below;
        // The rows in the order of a column: drives by This PC's own order, a folder's by its column.
        BrowseEntry[] Ordered(BrowseEntry[] shown, int by, bool down) => OrderListing(shown, thisPc, by, down, sizes, view);
        var columns = thisPc
            ? new[] { new ListColumn("Name", 0, false, ""),
                      new ListColumn("Space", 270, true, "A drive's used space and what is free of it; the bar turns to the warning tone when it is full or nearly. Sorted by free space."),
                      new ListColumn("Modified", 126, true, ""), new ListColumn("Kind", 150, false, "") }
            : FolderColumns;
        int column;
        bool descending;
        if (!thisPc)
        {
            // An out-of-range stored column falls back to Name.
            column = p.SortColumn >= 0 && p.SortColumn < columns.Length ? p.SortColumn : 0;
            descending = false;
        }
        else (column, descending) = ThisPc.Arrange(p.SortColumn, p.SortDescending);
        // Descending applies only when the stored column was kept. For example, stored column 9
        // becomes 0 ascending.
        if (!thisPc) descending = p.SortColumn == column && p.SortDescending;

        if (ItemViewTiles(p))
        {
            // This is the same cache test as the table path: re-sort when the listing, column,
            // direction, filter or hidden setting changes, or when Size or a condition is involved
            // and the sizes changed.
            var tiles = ReferenceEquals(view.SortedFor, listing)
                && view.SortedColumn == column && view.SortedDescending == descending && view.SortedSearch == filterKey
                && view.SortedHidden == hidden && !((column == 1 || conditions.Clauses.Length != 0) && view.SortedSizes != sizes?.PreparedUtc)
                ? view.Sorted : view.Sorted = Ordered(rows, column, descending);
            // All cache keys are written back every frame, so the next frame compares against this
            // one.
            view.Sorted = tiles;
            view.SortedFor = listing;
            view.SortedColumn = column;
            view.SortedDescending = descending;
            view.SortedSearch = filterKey;
            view.SortedHidden = hidden;
            view.SortedSizes = sizes?.PreparedUtc;
            PublishFilesRows(p, tiles, !below || (!view.BelowSearching && view.BelowReadyFor == CurrentFilesKey(p)));
            // The export rows are produced lazily from the sorted tiles.
            OfferTable(p, ["Name", "Size (bytes)", "Modified", "Type", "Path"],
                () => tiles.Select(e => 
                    new[] { e.Name, e.IsDirectory ? "" : e.Bytes.ToString(), Cell(e.ModifiedUtc), FileType(e.Name), e.Path}));
            DrawFileTiles(p, view, tiles, thisPc);
            return;
        }

        view.Grid = null;                    // a grouping laid out for the last view is blank in this one
        var tableFlags = ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable
            | ImGuiTableFlags.Sortable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV
            | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY;
        if (!thisPc)
        {
            var sortColumnShown = FilesColumnSet.Shown(Settings.FilesColumnsShown, column);
            // When the sort column's visibility flips, the flag set changes between tristate and
            // not, and ColumnsContext is reset.
            if (view.SortColumnShown != sortColumnShown) view.ColumnsContext = 0;
            view.SortColumnShown = sortColumnShown;
            RestoreFilesColumns(p, view, column, descending);
            tableFlags = FolderTableFlags(sortColumnShown);
        }
        else if (view.PcSortShown != (column, descending))
        {
            // This PC's column state is reloaded only when its sort differs from the one last
            // shown.
            LoadPcColumns(ImGui.GetID("files-pc" + p.Id), Enumerable.Range(0, columns.Length).ToArray(),
                column, descending);
            view.PcSortShown = (column, descending);
        }
        // The table gets at least one pixel of height. When BeginTable fails it returns without
        // EndTable, as ImGui requires.
        if (!ImGui.BeginTable((thisPc ? "files-pc" : "files") + p.Id, columns.Length, tableFlags,
                new Vector2(0, Math.Max(1, ImGui.GetContentRegionAvail().Y))))
            return;

        var tableStep = ItemViewStep(p);
        var tableMeasure = HandleItemZoom("files." + p.Id, tableStep, rows.Length, view.RowHeight, 1, 0f, view.RowTop0);
        // A zoom step change ends this frame's table early; the next frame draws with the new
        // step.
        if (tableMeasure != tableStep)
        {
            SetItemViewStep(p, tableMeasure);
            ImGui.EndTable();
            return;
        }
        if (!thisPc) SetupFolderColumns(Settings.FilesColumnsShown, column, descending, DataColumnWidth);
        else for (var col = 0; col < columns.Length; col++)
        {
            var c = columns[col];
            var f = ImGuiTableColumnFlags.WidthFixed;
            if (col == column) f |= ImGuiTableColumnFlags.DefaultSort | (descending ? ImGuiTableColumnFlags.PreferSortDescending : ImGuiTableColumnFlags.PreferSortAscending);
            else if (c.Numeric) f |= ImGuiTableColumnFlags.PreferSortDescending;
            // This PC's Modified column is disabled, though it is still set up to keep IDs
            // aligned.
            if (col == 2) f |= ImGuiTableColumnFlags.Disabled;       // "This PC" has no dates
            ImGui.TableSetupColumn(c.Title, f, DataColumnWidth(c.Width), (uint)col + 1);
        }
        // The header row stays frozen while the list scrolls.
        ImGui.TableSetupScrollFreeze(0, 1);

        // The user ID maps back as fid - 1; for example, fid 3 selects column 2. The layout is
        // saved only when the sort actually changes.
        var sort = HeaderSort();
        if (sort is { Column: var fid } && fid > 0)
        {
            if ((int)(fid - 1) != column || sort.Value.Descending != descending)
            {
                p.SortColumn = column = (int)fid - 1;
                p.SortDescending = descending = sort.Value.Descending;
                if (thisPc) view.PcSortShown = (column, descending);
                SaveLayout();
            }
        }
        HeaderRow(columns.Select(c => c.Tip).ToArray(), "files.header." + p.Id + ".", !thisPc);
        var defaultColumns = !thisPc && DrawFilesColumnsPopup(p);

        // The sort is redone when the listing, column, direction, filter or hidden setting
        // changes, or when the Size column or a condition is on and the sizes were prepared at another time.
        var ordered = ReferenceEquals(view.SortedFor, listing)
            && view.SortedColumn == column && view.SortedDescending == descending && view.SortedSearch == filterKey
            && view.SortedHidden == hidden && !((column == 1 || conditions.Clauses.Length != 0) && view.SortedSizes != sizes?.PreparedUtc)
            ? view.Sorted : view.Sorted = Ordered(rows, column, descending);
        // Cache keys are written back, including the sizes' preparation time, which the next
        // frame's check compares.
        view.Sorted = ordered;
        view.SortedFor = listing;
        view.SortedColumn = column;
        view.SortedDescending = descending;
        view.SortedSearch = filterKey;
        view.SortedHidden = hidden;
        view.SortedSizes = sizes?.PreparedUtc;
        // Group labels exist only on This PC; for folders these arrays are empty and every step is
        // a row.
        var groupStarts = thisPc ? ThisPc.GroupStarts(ordered) : [];
        var groupAt = thisPc ? groupStarts.Select(g => g.start).ToArray() : [];
        var groups = thisPc ? groupStarts.Select(g => g.group).ToArray() : [];

        view.Grid = thisPc && ordered.Length != 0
            ? new GroupedGrid(ordered, groupAt, 1, view.RowHeight, view.RowHeight) : null;
        PublishFilesRows(p, ordered, !below || (!view.BelowSearching && view.BelowReadyFor == CurrentFilesKey(p)));
        OfferTable(p, ["Name", "Size (bytes)", "Modified", "Type", "Path"],
            () => ordered.Select(e =>
                new[] { e.Name, e.IsDirectory ? "" : e.Bytes.ToString(), Cell(e.ModifiedUtc), FileType(e.Name), e.Path }));
        // The largest byte count, with non-positive sizes counted as 1 and an empty list giving 1,
        // so rowMax is never below 1.
        rowMax = Math.Max(1L, ordered.Select(e => e.Bytes > 0 ? e.Bytes : 1).DefaultIfEmpty(1L).Max());

        // The restore waits until the content is tall enough to reach the saved offset, or until
        // PageWalkLimit frames pass, then clamps. For example, restore 500 with max 300 waits,
        // then settles on 300.
        if (view.RestoreScroll is float restore)
        {
            if (ImGui.GetScrollMaxY() + 1 >= restore || ++view.RestoreFrames > PageWalkLimit)
            { ImGui.SetScrollY(Math.Min(restore, ImGui.GetScrollMaxY())); view.RestoreScroll = null; }
        }

        // Scrolling to the cursor needs a measured row height. The request is cleared even when
        // the cursor row is not in the list.
        if (view.ScrollToCursor && view.RowHeight > 0)
        {
            var hi = Array.FindIndex(ordered, e => Paths.Same(e.Path, view.Cursor));
            if (hi >= 0)
            {
                // The grid accounts for group labels; otherwise a row's top is RowTop0 plus index
                // times height.
                var rowY = view.Grid?.Top(hi, view.RowTop0) ?? view.RowTop0 + hi * view.RowHeight;
                var scroll = ImGui.GetScrollY();
                var h = ImGui.GetWindowHeight();
                // A row above the view is brought just below the frozen header; a row below is
                // brought to the bottom edge.
                if (rowY < scroll + view.RowTop0) ImGui.SetScrollY(rowY - view.RowTop0);
                else if (rowY + view.RowHeight > scroll + h) ImGui.SetScrollY(rowY + view.RowHeight - h);
            }
            view.ScrollToCursor = false;
        }

        // The clipper is allocated natively and destroyed after End.
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        ImGui.PushItemFlag(ImGuiItemFlags.NoNav, true);
        // The clipper counts label rows and file rows together.
        clipper.Begin(ordered.Length + groups.Length);
        var firstScreen = float.NaN;
        var firstStep = -1;
        var now = DateTime.UtcNow;
        float? rowBottom = null;
        while (clipper.Step())
            for (var step = clipper.DisplayStart; step < clipper.DisplayEnd; step++)
            {
                var label = 0;
                var group = -1;
                // Label g sits at step groupAt[g] + g, because each earlier label shifts it by
                // one. With groupAt [0, 3], labels fall at steps 0 and 4, and step 5 has label 2
                // so it draws row 3.
                for (var g = 0; g < groups.Length; g++)
                {
                    var where = groupAt[g] + g;
                    if (where == step) { group = g; break; }
                    if (where < step) label++;
                }
                var screenY = group >= 0
                    ? DrawGroupLabelRow(p, groups[group])
                    : FileRow(p, view, ordered, step - label, now, ref rowBottom);
                // Row height comes from the first two consecutive steps drawn, and RowTop0
                // extrapolates to step 0. Step 10 at y 400 and step 11 at 420 give a height of 20
                // and RowTop0 = 200.
                if (firstStep < 0) { firstStep = step; firstScreen = screenY; }
                else if (step == firstStep + 1 && screenY > firstScreen)
                {
                    view.RowHeight = screenY - firstScreen;
                    view.RowTop0 = firstScreen - firstStep * view.RowHeight;
                }
            }
        clipper.End();
        clipper.Destroy(); ImGui.PopItemFlag();

        view.TileColumns = 1; view.TileWidth = 0f;
        // The grid is rebuilt with the height just measured.
        if (view.Grid != null) view.Grid = new GroupedGrid(ordered, groupAt, 1, view.RowHeight, view.RowHeight);

        RubberBand(view, ordered);           // a drag from the empty space beneath the last row selects by box

        // These are read before EndTable, while the table's scrolling child is still the current
        // window.
        view.ListScroll = ImGui.GetScrollY();
        view.ListHeight = ImGui.GetWindowHeight();
        view.ListBottomScreen = ImGui.GetWindowPos().Y + view.ListHeight;
        ImGui.EndTable();

        // An empty list explains why, in order: below search still running, a filter hiding
        // everything, or a truly empty folder.
        if (ordered.Length == 0)
        {
            if (below && view.BelowSearching) TextDisabled("Looking below…");
            else if (FilesFilterActive(p))
            {
                TextDisabled("Nothing matches this filter.");
                if (SmallButton("Clear filter")) ClearFilesFilters(p);
            }
            else TextDisabled("This folder is empty.");
        }

        // Resetting columns clears the panel's stored layout; otherwise the current layout is
        // captured for folders.
        if (defaultColumns)
        {
            LoadFilesColumnLayout(view.ColumnsTable, "", DefaultFilesColumnLayout(), column, descending);
            p.FilesColumns = "";
            view.CaptureColumns = 0;
            SaveLayout();
        }
        else if (!thisPc) CaptureFilesColumns(p, view);
    }

    /// <summary>Reads the folder-use counts under this folder again when the setting, the store, the
    /// hour or the folder has changed since the last draw.</summary>
    private void PrepareFolderUse(PanelState p, FilesView view)
    {
        var on = Settings.CountFolderUse;
        var store = Settings.FolderUse;
        var now = DateTime.UtcNow;
        // An hour bucket, so the counts are read again at least once per hour.
        var hour = now.Ticks / TimeSpan.TicksPerHour;
        if (view.UseOn == on && view.UseRevision == folderUseRevision && view.UseHour == hour
            && view.UseFor == p.Folder && ReferenceEquals(view.UseStore, store))
            return;
        view.UseOn = on;
        view.UseRevision = folderUseRevision;
        view.UseHour = hour;
        view.UseFor = p.Folder;
        view.UseStore = store;
        // When counting is off or the store is empty, the map is empty, and every folder's Opens
        // key reads the default.
        view.Use = on && store.Count > 0 ? FolderUse.Under(store, p.Folder, now) : new Dictionary<string, FolderUse.Heat>(StringComparer.OrdinalIgnoreCase);
        // -2 matches no real column, so the cached order fails its check and is sorted again.
        if (view.SortedColumn == 4) view.SortedColumn = -2;   // an order on Opens is sorted again
    }

    /// <summary>Counts a visit to the listed folder once it is due, while counting folder use is on.
    /// Returns whether the store changed.</summary>
    private bool CountFolderOpen(FilesView view, FolderListing? listing)
    {
        // With counting off, the visit is left and nothing is stored.
        if (!Settings.CountFolderUse) { view.Visit.Leave(); return false; }
        var now = DateTime.UtcNow;
        // Due gets the listed path and whether the listing is error-free. It returns the folder
        // only once the visit is due to be counted.
        var folder = view.Visit.Due(listing?.Path, listing is { Error: null }, now);
        if (folder is null) return false;
        // Emptiness is read before Observe, so the first count ever also sets FolderUseSinceUtc.
        var empty = Settings.FolderUse.Count == 0;
        if (!FolderUse.Observe(Settings.FolderUse, folder, now)) return false;
        if (empty || !Settings.FolderUseSinceUtc.HasValue) Settings.FolderUseSinceUtc = now;
        // The revision bump makes PrepareFolderUse reread the counts on the next draw.
        folderUseRevision++;
        return true;
    }

}
