/*
 * Draws a Files pane's toolbar, its edit, terminal, filter and sort tools and its folder tab
 * strip, and keeps the files table's column layout in step with the panel's saved settings through
 * ImGui's ini settings text. FitFilesToolbar turns the available width into flags, and
 * DrawFilesToolbar lays the allowed groups out left to right, then pins the more-commands button
 * to the right edge. RestoreFilesColumns pushes saved columns into ImGui only when the context or
 * table id changes. CaptureFilesColumns reads them back a couple of frames after a mouse release.
 * Zeroing a view's ColumnsContext, as ResetTableContexts and a sort change do, forces the next
 * restore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Each result flag needs the previous one plus more width. For example, query true, scale 1,
    /// room 200 and chip 0 give round 22, core 50, chipRoom 0, needed 150, viewSort 4*22+12=100 and
    /// places 36. Filter holds (150≥100) and tools holds (150≥136), while edit is false because
    /// query views never get it.
    /// </summary>
    internal static FilesToolbarFit FitFilesToolbar(float room, float scale, bool query, float chipWidth)
    {
        // Button size is rounded to whole pixels so summed widths match the drawn buttons.
        float round = MathF.Round(22f * scale);
        float core = 2f * round + (float)(query ? 6 : 42) * scale;
        // The chip may take only what is left after the fixed buttons and a 2-unit gap. If it
        // would be narrower than 18 scaled units it is dropped.
        float chipRoom = Clamp(chipWidth, 0f, Math.Max(0f, room - core - 2f * scale));
        if (chipRoom < 18f * scale) chipRoom = 0f;
        float needed = room - core - (chipRoom > 0f ? chipRoom + 2f * scale : 0f);
        float viewSort = (float)(query ? 4 : 6) * round + (float)(query ? 12 : McpOpenLimit) * scale;
        float places = (query ? 36 : 68) * scale;
        bool filter = needed >= viewSort;
        bool tools = filter && needed >= viewSort + places;
        bool edit = !query && tools && needed >= viewSort + places + 2f * round + 8f * scale;
        return new FilesToolbarFit(filter, tools, edit, chipRoom);
    }
    /// <summary>
    /// The buttons are drawn on one line with SameLine gaps, and `room` is the width the caller
    /// allots to the whole toolbar.
    /// </summary>
    private void DrawFilesToolbar(WorkspaceTab tab, PanelState panel, float room)
    {
        bool query = panel.FilesLocation.IsQuery;
        string? chip = query ? null : FilesFilterChip(panel);
        // Query views never show a chip. Otherwise its width is the text plus 28 scaled units for
        // padding and the clear area, capped at 128 scaled units.
        FilesToolbarFit fit = FitFilesToolbar(room, scale, query, chip is null ? 0f : Math.Min(S(128f), ImGui.CalcTextSize(chip).X + S(28f)));
        Vector2 was = ImGui.GetCursorScreenPos();
        // EnsureFilesView runs first, so the tree flag read below already holds the default rather
        // than null.
        LayoutNode view = EnsureFilesView(panel);
        if (IconButton("files-tree-toggle", Icon.Sidebar, "Show or hide folder tree", true, view.FilesTreeVisible ?? false, null, false, false)) {
            view.FilesTreeVisible = !(view.FilesTreeVisible ?? false);
            // Hiding the tree also drops its keyboard focus, so keys do not go to a tree that is
            // no longer drawn.
            if (!view.FilesTreeVisible.Value) FilesOf(panel).TreeFocused = false;
            SaveLayout();
        }
        Record("files.tree.toggle." + panel.Id);
        Record("files.tool.tree." + panel.Id);
        if (fit.Edit)
        {
            ImGui.SameLine(0, S(6));
            DrawFilesEditTools(panel, false);
        }
        if (fit.ViewSort)
        {
            ImGui.SameLine(0, S(6));
            DrawFilesViewMode(panel);
            if (!query)
            {
                ImGui.SameLine(0, S(2));
                if (IconButton("files-sort", Icon.Sort, "Sort")) ImGui.OpenPopup("files-sort-menu");
                Record("files.tool.sort." + panel.Id);
                UiFonts.Push(UiFonts.Body);
                if (ImGui.BeginPopup("files-sort-menu"))
                {
                    DrawFilesSortMenu(panel, direct: true);
                    EndPopup();
                }
                // PopFont is paired with the Push above, whether or not the popup opened.
                ImGui.PopFont();
            }
        }
        if (!query)
        {
            ImGui.SameLine(0, S(6));
            // The chip can still be null here. DrawFilesToolbarFilter returns before drawing a
            // chip when it is null or has no width.
            DrawFilesToolbarFilter(tab, panel, chip!, fit.Chip);
        }
        if (fit.Places)
        {
            ImGui.SameLine(0, S(6));
            DrawFilesTerminal(panel, false);
            ImGui.SameLine(0, S(2));
            DrawFilesFavouriteTool(panel);
        }
        // The more button is placed at the toolbar's start plus room minus one button width, so it
        // stays at the right edge whatever was drawn before it.
        ImGui.SetCursorScreenPos(new Vector2(was.X + room - MathF.Round(S(22f)), was.Y));
        if (IconButton("files-places", Icon.Dots, "More Files commands and places", true, false, null, false, false)) ImGui.OpenPopup("files-folder-menu");
        Record("files.folder");
        Record("files.folder." + panel.Id);
        Record("files.tool.more." + panel.Id);
        DrawFilesFolderMenu(panel, fit);
    }
    /// <summary>
    /// The same command set serves the toolbar (inMenu false) and a menu. FilesTool receives
    /// `first` so it can tell the leading entry apart.
    /// </summary>
    private void DrawFilesEditTools(PanelState panel, bool inMenu)
    {
        bool folder = panel.FilesLocation.IsFileSystem;
        bool query = panel.FilesLocation.IsQuery;
        var selection = CurrentFilesSelection(panel);
        string[] items = ItemPaths(selection);
        bool selected = items.Length > 0;
        bool first = true;
        // One edit command, as a toolbar button or a menu item; disabled also stands for a command the view cannot take.
        void FilesCommand(string id, Icon icon, string label, string key, bool enabled, bool disabled = false)
        {
            // The action is picked by id, and any id not listed, here "recycle", falls through to
            // RecycleItems on the whole selection.
            FilesTool(panel, inMenu, id, icon, label, key, enabled && !disabled, id switch
            {
                "new-folder" => () => FilesNewFolder(panel),
                "cut" => () => FilesClipboard(items, true),
                "copy" => () => FilesClipboard(items, false),
                "paste" => () => PasteIfInFolder(panel, folder),
                "rename" => () => FilesRenameItems(panel, items),
                _ => () => RecycleItems(selection),
            }, first);
            first = false;
        }
        // Query views leave out New folder and Paste entirely. New folder is enabled only for a
        // file-system location.
        if (!query) FilesCommand("new-folder", Icon.NewFolder, "New folder", "F7 or Ctrl+Shift+N", folder);
        // In a query view Cut stays visible but is disabled even with a selection. Copy, Rename
        // and Recycle still follow the selection.
        FilesCommand("cut", Icon.Cut, "Cut", "Ctrl+X", selected, disabled: query);
        FilesCommand("copy", Icon.Copy, "Copy", "Ctrl+C", selected);
        if (!query) FilesCommand("paste", Icon.Paste, "Paste", "Ctrl+V", true);
        FilesCommand("rename", Icon.Rename, "Rename", "F2", selected);
        FilesCommand("recycle", Icon.Recycle, "Move to Recycle Bin…", "Del", selected);
    }
    /// <summary>
    /// The folder is read before drawing, so the shell action opens the folder that was current
    /// when the button was clicked.
    /// </summary>
    private void DrawFilesTerminal(PanelState panel, bool inMenu)
    {
        var folder = panel.Folder;
        bool enabled = panel.FilesLocation.IsFileSystem;
        bool clicked = inMenu
            ? ImGui.MenuItem("Open terminal here", "", false, enabled)
            : IconButton("files-terminal", Icon.Terminal, "Open terminal here", enabled, false, null, false, false);
        Record("files.tool.terminal." + panel.Id);
        if (clicked) Shell(_ => ShellActions.OpenTerminal(folder));
    }
    private void DrawFilesToolbarFilter(WorkspaceTab tab, PanelState panel, string chip, float chipWidth)
    {
        // A filter request aimed at this panel is consumed once: it opens the popup on this frame
        // and is cleared so it does not reopen it.
        bool requested = filesFilterRequested == panel.Id;
        if (requested) filesFilterRequested = null;
        bool active = FilesFilterActive(panel);
        if (IconButton("files-filter", Icon.Funnel, "Filter this listing", true, false, null, false, true, active) || requested)
            ImGui.OpenPopup("files-filter-menu");
        Record("files.tool.filter." + panel.Id);
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("files-filter-menu"))
        {
            DrawFilesFilterMenu(tab, panel);
            EndPopup();
        }
        ImGui.PopFont();
        // The conditions editor is drawn only for the panel that conditionsFor names.
        if (conditionsFor == panel.Id) DrawConditions(panel, FilterOf(panel));
        if (chip is null || chipWidth <= 0) return;
        ImGui.SameLine(0, S(2));
        Vector2 at = ImGui.GetCursorScreenPos();
        float height = MathF.Round(S(22f));
        float clear = S(18f);
        Vector2 max = at + new Vector2(chipWidth, height);
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(at, max, Palette.U(Palette.WatchChip));
        draw.AddRect(at, max, Palette.U(Palette.WatchChipBorder));
        // The label is clipped to the chip width minus the clear area and 6 scaled units, and it
        // is centred vertically in the 22-unit height.
        draw.AddText(at + new Vector2(S(5), (height - ImGui.GetTextLineHeight()) / 2), Palette.U(Palette.WatchText), Fit(chip, chipWidth - clear - S(6)));
        // An invisible button covers the right-hand clear area, and a click on it clears every
        // filter of the panel. The close icon is drawn centred over the same area.
        ImGui.SetCursorScreenPos(new Vector2(max.X - clear, at.Y));
        if (ImGui.InvisibleButton("files-filter-clear", new Vector2(clear, height)))
            ClearFilesFilters(panel);
        Record("files.filter.chip." + panel.Id);
        DrawIcon(draw, Icon.Close, new Vector2(max.X - clear / 2, at.Y + height / 2), S(9), Palette.U(Palette.WatchText));
        Tip(chip + "\nClear filters");
    }
    /// <summary>
    /// Values stored on the layout leaf are filled from the settings defaults only when they are
    /// missing. Sort, columns and view mode are set on the panel just once, guarded by
    /// FilesViewInitialized.
    /// </summary>
    private LayoutNode EnsureFilesView(PanelState panel)
    {
        var leaf = WorkspaceLayout.LeafOf(this.ActiveTab.Layout, panel.Id);
        var defaults = Settings.FilesDefaults;
        leaf.FilesTreeVisible ??= defaults.Tree;
        if (leaf.FilesTreeWidth <= 0) leaf.FilesTreeWidth = defaults.TreeWidth;
        if (!panel.FilesViewInitialized)
        {
            panel.FilesViewInitialized = true;
            panel.SortColumn = defaults.Sort;
            panel.SortDescending = defaults.Descending;
            panel.FilesColumns = defaults.Columns;
            panel.FilesViewMode = defaults.ViewMode;
            panel.ItemViewStep = FileViewGeometry.Normalize(defaults.ItemViewStep, defaults.ViewMode);
        }
        return leaf;
    }
    /// <summary>
    /// Right or middle click on the last drawn item opens the row commands, with the place treated
    /// as a folder entry of size 0.
    /// </summary>
    private void FolderRowCommands(string path, string name, string owner)
    {
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right) || ImGui.IsItemClicked(ImGuiMouseButton.Middle))
            FileItemRowCommands(new BrowseEntry(path, name, true, 0, null, false), owner);
    }
    private void DrawPlaceShortcut(PanelState panel, string path, string label, string group)
    {
        // The ID joins group, label and path, so the same path in two groups does not share ImGui
        // state.
        ImGui.PushID(group + ":" + label + ":" + path);
        // The row shows as selected when the panel's folder equals the path, ignoring case, and a
        // click browses there.
        if (ImGui.Selectable(label + "###place", panel.Folder.Equals(path, StringComparison.OrdinalIgnoreCase))) BrowseTo(panel, path, true);
        Record("files.place." + panel.Id + "." + path);
        FolderRowCommands(path, label, panel.Id);
        Tip(path);
        ImGui.PopID();
    }
    /// <summary>
    /// The two entries swap places rather than shifting the list. Both indexes must be within the
    /// array, or the swap throws.
    /// </summary>
    private void MoveFavourite(int from, int to)
    {
        var paths = Settings.FavouriteFolders.ToArray();
        (paths[from], paths[to]) = (paths[to], paths[from]);
        Settings.FavouriteFolders = paths;
        SaveLayout();
    }
    /// <summary>
    /// Extra ImGui contexts share the process-wide ImGui.NET bindings. The next
    /// rendered frame belongs to the main window, so table settings from a closed
    /// detached window must not make that frame skip its header settings.
    /// </summary>
    internal void ResetTableContexts()
    {
        // A zero context never equals a live one, so the next RestoreFilesColumns for each view
        // loads its columns again.
        foreach (var view in this.filesViews.Values)
            view.ColumnsContext = 0;
        this.programColumnStates.Clear();
    }
    private void RestoreFilesColumns(PanelState panel, FilesView view, int column, bool descending)
    {
        var table = ImGui.GetID("files" + panel.Id);
        var context = ImGui.GetCurrentContext();
        // Loading ini text resets ImGui's table state, so it is done only when the context or
        // table id has changed since the last load.
        if (view.ColumnsContext == context && view.ColumnsTable == table) return;
        view.ColumnsContext = context;
        view.ColumnsTable = table;
        var saved = FilesViewDefaults.WithoutVisible(panel.FilesColumns ?? "");
        // Only a layout that passes the 8-column check is kept. It is fitted to the current width
        // and font size and saved back only if that changed it. Otherwise an empty string lets the
        // defaults fill every column.
        if (FilesViewDefaults.ValidColumns(saved, 8))
        {
            saved = FilesViewDefaults.FixedColumns(saved, ImGui.GetContentRegionAvail().X, ImGui.GetFontSize());
            if (saved != panel.FilesColumns)
            {
                panel.FilesColumns = saved;
                SaveLayout();
            }
        }
        else saved = "";
        LoadFilesColumnLayout(table, saved, DefaultFilesColumnLayout(), column, descending);
    }
    private string DefaultFilesColumnLayout()
    {
        // Each column gets UserID i+1 in eight hex digits and keeps its index as order. Column 0
        // yields "Column 0 UserID=0x00000001 Width=… Order=0".
        return String.Join('\n', FolderColumns.Select((c, i) => $"Column {i} UserID=0x{i + 1:X8} Width={(int)DataColumnWidth(c.Width)} Order={i}"));
    }
    internal static void LoadFilesColumnLayout(uint table, string columns, string defaults, int column, bool descending)
    {
        // The saved columns are completed from the defaults first, then the sort is applied, then
        // the font size, and the result goes under an 8-column table header.
        var layout = FilesViewDefaults.WithFontSize(FilesViewDefaults.WithSort(FilesViewDefaults.Completed(columns, defaults), column, descending), ImGui.GetFontSize());
        ImGui.LoadIniSettingsFromMemory($"[Table][0x{table:X8},8]\n{layout}\n");
    }
    /// <summary>
    /// Only the sort column gets "Sort=0" plus ^ for descending or v for ascending. For widths
    /// [200,100] with sort 1 descending, the second line is "Column 1 UserID=0x00000002 Width=100
    /// Sort=0^".
    /// </summary>
    internal static void LoadPcColumns(uint table, IReadOnlyList<int> widths, int sort, bool descending)
    {
        var layout = String.Join('\n', widths.Select((width, i) =>
            $"Column {i} UserID=0x{i + 1:X8} Width={width}" + (i == sort ? " Sort=0" + (descending ? "^" : "v") : "")));
        ImGui.LoadIniSettingsFromMemory($"[Table][0x{table:X8},{widths.Count}]\n{FilesViewDefaults.WithFontSize(layout, ImGui.GetFontSize())}\n");
    }
    private void CaptureFilesColumns(PanelState panel, FilesView view)
    {
        // A release sets the counter to 2. The next frame lowers it to 1 and returns, and the
        // frame after that reaches 0 and reads the settings. The capture therefore runs two frames
        // after the release.
        if (ImGui.IsMouseReleased(ImGuiMouseButton.Left)) { view.CaptureColumns = 2; return; }
        if (view.CaptureColumns <= 0 || --view.CaptureColumns > 0) return;
        var ini = ImGui.SaveIniSettingsToMemory();
        var tableKey = $"[Table][0x{view.ColumnsTable:X8},8]\n";
        int start = ini.IndexOf(tableKey, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return;
        start += tableKey.Length;
        // The table block ends at the first blank line after its header, or at the end of the
        // text.
        int end = ini.IndexOf("\n\n", start, StringComparison.Ordinal);
        // An eight-digit UserID without 0x is rewritten into the 0x form used when loading. A
        // value already written as 0x… does not match, because x is not a hex digit.
        var columns = Regex.Replace(ini[start..(end < 0 ? ini.Length : end)].TrimEnd(), @"\bUserID=([0-9A-Fa-f]{8})\b", "UserID=0x$1");
        columns = FilesViewDefaults.WithoutVisible(columns);
        // A changed layout is saved only if it still passes the 8-column check.
        if (columns != panel.FilesColumns && FilesViewDefaults.ValidColumns(columns, 8))
        {
            panel.FilesColumns = columns;
            SaveLayout();
        }
    }
    /// <summary>
    /// The columns popup opens on a right-button release while the header is hovered.
    /// </summary>
    internal static void OpenFilesColumnsPopup(bool headerHovered)
    {
        if (headerHovered && ImGui.IsMouseReleased(ImGuiMouseButton.Right))
            ImGui.OpenPopup(FilesColumnsPopup);
    }
    /// <summary>
    /// One sort specification, taken by every browser: a This PC pane keeps its
    /// own, because its columns are a different set.
    /// </summary>
    private void DrawFilesSortMenu(PanelState p, bool direct = false)
    {
        var id = "files.sort." + p.Id;
        var thisPc = p.FilesLocation.Kind == FilesLocationKind.ThisPC;
        if (!direct)
        {
            bool open = ImGui.BeginMenu("Sort by", p.FilesLocation.IsFileSystem || thisPc);
            Record(id);
            if (!open) return;
        }
        // For folders, a stored column outside 0–7 falls back to column 0 ascending. For example,
        // SortColumn 9 with descending true becomes (0, false). This PC panes map their own values
        // through ThisPc.Arrange.
        var (column, descending) = thisPc ? ThisPc.Arrange(p.SortColumn, p.SortDescending)
            : (p.SortColumn is >= 0 and < 8 ? p.SortColumn : 0, p.SortColumn is >= 0 and < 8 && p.SortDescending);
        var chosen = (column, descending);
        for (int i = 0; i < 8; i++)
        {
            // This PC offers only the columns at indexes 0, 1 and 3, and the other indexes are
            // skipped.
            var title = thisPc ? i switch { 0 => "Name", 1 => "Space", 3 => "Kind", _ => null } : FilesColumnSet.Titles[i];
            if (title is null) continue;
            if (ImGui.MenuItem(title, "", i == column)) chosen = FilesColumnSet.Pick(column, descending, i);
            Record(id + "." + FilesColumnSet.Keys[i]);
            if (i == 4) Tip("Most opened folders first. Counted while Show folder use is on.");
        }
        Separator();
        if (ImGui.MenuItem("Ascending", "", !descending)) chosen.Item2 = false;
        Record(id + ".ascending");
        if (ImGui.MenuItem("Descending", "", descending)) chosen.Item2 = true;
        Record(id + ".descending");
        if (!direct) EndMenu();
        // Nothing is stored when the choice matches the current sort.
        if (chosen == (column, descending)) return;
        p.SortColumn = chosen.Item1;
        p.SortDescending = chosen.Item2;
        // Zeroing the columns context makes RestoreFilesColumns reload the table with the new sort
        // on the next frame.
        FilesOf(p).ColumnsContext = 0;
        SaveLayout();
    }
    /// <summary>
    /// The popup returns true when the user asked to reset widths and order, and the reset itself
    /// is left to the caller.
    /// </summary>
    private bool DrawFilesColumnsPopup(PanelState panel)
    {
        var restore = false;
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup(FilesColumnsPopup))
        {
            TextDisabled("Columns");
            TextDisabled("same in every folder");
            for (int i = 0; i < 8; i++)
            {
                // Column 0 is drawn as a disabled item, so it cannot be hidden. The shown set is
                // global settings, not this panel's.
                if (ImGui.MenuItem(FilesColumnSet.Titles[i], "", FilesColumnSet.Shown(Settings.FilesColumnsShown, i), i != 0))
                {
                    Settings.FilesColumnsShown = FilesColumnSet.Toggle(Settings.FilesColumnsShown, i);
                    SaveLayout();
                }
                Record("files.columns." + panel.Id + "." + FilesColumnSet.Keys[i]);
            }
            Separator();
            restore = ImGui.MenuItem("Reset widths and order");
            Record("files.columns-reset." + panel.Id);
            Tip("Puts this pane's columns back to their usual widths and order. Which columns show does not change.");
            Separator();
            DrawFilesSortMenu(panel);
            EndPopup();
        }
        ImGui.PopFont();
        return restore;
    }
    public Action? OpenFreshFilesWindow { get; set; }
    /// <summary>
    /// Names are tried in order: non-Files title, Recycle Bin, query title or favourite name,
    /// favourite group, This PC for an empty folder, and finally the last path part.
    /// </summary>
    private string FileTabName(PanelState panel)
    {
        if (panel.Kind != PanelKind.Files) return PanelTitle(panel);
        if (panel.FilesLocation.IsRecycleBin) return "Recycle Bin";
        if (panel.FilesLocation.IsQuery)
        {
            var named = panel.Title.Length > 0 ? panel.Title : Settings.Favourites.Find(panel.FilesLocation.FavouriteId)?.Name;
            return named ?? (panel.FilesLocation.Name.Length > 0 ? panel.FilesLocation.Name : "Search");
        }
        if (panel.FavouriteGroupId.Length > 0) return Settings.Favourites.Label(panel.FavouriteGroupId);
        if (panel.Folder.Length == 0) return "This PC";
        // Trailing separators are trimmed so a path ending in a slash still yields its last part.
        // If that part is empty, the whole folder string is used.
        var name = Paths.Name(panel.Folder.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : panel.Folder;
    }
    private string FileTabHint(PanelState panel)
    {
        if (panel.Kind == PanelKind.Files && panel.FilesLocation.IsQuery)
            return FileTabName(panel) + "\n" + QuerySummary(panel.FilesLocation.Query
                ?? new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true));
        return panel.FilesLocation.IsRecycleBin ? "Recycle Bin" : FolderLabel(panel.Folder);
    }
    private void DrawFolderTabStrip(WorkspaceTab tab, LayoutNode leaf, PanelState active, float width)
    {
        var panels = leaf.Panels.Select(tab.Panel).OfType<PanelState>().ToArray();
        var strip = ImGui.GetCursorScreenPos();
        bool dragging = this.folderTabDrag is not null || this.dragPanel is not null;
        float gap = S(2);
        float height = MathF.Round(S(22f));
        bool browser = active.Kind == PanelKind.Files && width >= S(100);
        var naturalWidths = panels.ToDictionary(p => p.Id, p => PanelTabWidth(p), StringComparer.Ordinal);
        // Overflow is measured on natural widths with gaps between tabs, plus room for the add
        // button in a browser pane.
        bool overflow = naturalWidths.Values.Sum() + gap * Math.Max(0, panels.Length - 1)
            + (browser ? height + gap : 0f) > width;
        float actions = browser ? height + gap : 0, buttons = overflow ? height + gap : 0;
        float tabRoom = Math.Max(0f, width - actions - buttons);
        var visible = new HashSet<string>(StringComparer.Ordinal);
        // Below 26 scaled units no tab is shown at all. Otherwise the active tab is always shown
        // first, clipped to the space available.
        if (tabRoom >= S(26))
        {
            visible.Add(active.Id);
            naturalWidths[active.Id] = Math.Min(naturalWidths[active.Id], tabRoom);
            float sequence = naturalWidths[active.Id];
            // Other tabs are added in panel order whenever they still fit. A wide tab is skipped,
            // but a narrower one after it may still be shown.
            foreach (var neighbour in panels.Where(p => p.Id != active.Id))
                if (sequence + gap + naturalWidths[neighbour.Id] <= tabRoom)
                {
                    visible.Add(neighbour.Id);
                    sequence += gap + naturalWidths[neighbour.Id];
                }
        }
        // Despite its name, the flag turns true once any item is drawn, so every later item goes
        // on the same line after a gap.
        bool first = false;
        foreach (var p in panels.Where(p => visible.Contains(p.Id)))
        {
            if (first) ImGui.SameLine(0, gap);
            first = true;
            bool selected = p.Id == active.Id;
            if (p.Kind == PanelKind.Files) DrawFolderTab(tab, leaf, p, selected, naturalWidths[p.Id], dragging);
            else
            {
                // Clicks are ignored during a drag. Clicking the already selected tab opens its
                // kind menu, and clicking another tab activates it.
                if (TitleButton("t" + p.Id, FileTabName(p), selected, p.Id, panels.Length > 1, naturalWidths[p.Id]) && !dragging)
                {
                    if (selected) ImGui.OpenPopup("kind-menu");
                    else { leaf.Active = leaf.Panels.IndexOf(p.Id); focusedPanel = p.Id; SaveLayout(); }
                }
                FolderDropTarget(tab, leaf, p.Id, ImGui.GetItemRectMin(), ImGui.GetItemRectMax());
                Record("files.tab." + p.Id);
            }
        }
        if (overflow)
        {
            if (first) ImGui.SameLine(0, gap);
            first = true;
            if (IconButton("files-tab-overflow", Icon.Down, "All tabs in this pane", true, false, null, false, false)) ImGui.OpenPopup("files-tab-overflow");
            // A drag may naturally reach the action cluster beside the tabs. Treat
            // the reveal button as a tab endpoint instead of a confusing no-drop gap.
            if (folderTabDrag is not null && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem))
                ImGui.OpenPopup("files-tab-overflow");
            Record("files.tabs.overflow." + active.Id);
            if (ImGui.BeginPopup("files-tab-overflow"))
            {
                foreach (var p in panels)
                {
                    if (ImGui.MenuItem(FileTabName(p) + "###panel-" + p.Id, "", p.Id == active.Id) && !dragging)
                    {
                        leaf.Active = leaf.Panels.IndexOf(p.Id); focusedPanel = p.Id; SaveLayout(); }
                    Record("files.tabs.choose." + p.Id);
                    Tip(p.Kind == PanelKind.Files ? FileTabHint(p) : PanelTitle(p));
                    FolderDropTarget(tab, leaf, p.Id, ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), popup: true);
                }
                if (active.Kind == PanelKind.Files) {
                    Separator();
                    if (ImGui.MenuItem("New folder tab", "Ctrl+T")) NewFolderTab(active);
                    if (ImGui.MenuItem("Close folder tab", "Ctrl+W"))
                        CloseFolderTab(active);
                    if (ImGui.MenuItem("Reopen closed folder tab", "Ctrl+Shift+T", false, HasClosedFolder))
                        ReopenFolderTab(active);
                }
                EndPopup();
            }
        }
        if (browser)
        {
            if (first) ImGui.SameLine(0, gap);
            if (TabAddButton("files-tab-add")) NewFolderTab(active);
            Record("files.tabs.add." + active.Id);
            Tip("New folder tab [Ctrl+T]");
        }
        // Drag handling runs only for the leaf the folder tab drag started in.
        if (folderTabDrag is not null && ReferenceEquals(folderDragLeaf, leaf))
        {
            var pointer = ImGui.GetMousePos();
            // Escape or releasing the button ends the drag.
            if (ImGui.IsKeyPressed(ImGuiKey.Escape) || ImGui.IsMouseReleased(ImGuiMouseButton.Left)) { ClearFolderDrag(); return; }
            // Moving more than 12 scaled units outside the strip while the overflow list is closed
            // turns the folder tab drag into a panel drag.
            if (ImGui.IsMouseDown(ImGuiMouseButton.Left) && !ImGui.IsPopupOpen("files-tab-overflow")
                && (pointer.Y < strip.Y - S(12) || pointer.Y > strip.Y + height + S(12)
                || pointer.X < strip.X - S(12) || pointer.X > strip.X + width + S(12)))
            { dragPanel = folderTabDrag; ClearFolderDrag(); return; }
        }
    }
}
