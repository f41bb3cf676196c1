/*
 * Draws the favourites view of a files panel with ImGui: a toolbar row with history, up,
 * view-mode, new-group and address controls; a sidebar tree of favourite groups; and a content
 * area listing the current group's entries as rows or tiles. panel.FavouriteGroupId chooses which
 * group is shown, and BrowseTo and NewFolderTab are the ways the user moves to another group,
 * place or drive. The FilesView from FilesOf holds the cursor, selections and row geometry that
 * DrawFavouriteRows writes every frame. DrawFavouriteFiles passes that geometry to HandleItemZoom
 * before the rows are drawn, so zoom works from the previous frame's values. Tree visibility and
 * width live in the layout from EnsureFilesView and are persisted with SaveLayout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Below S(360) of room the compact input row is drawn instead. Otherwise the controls sit on
    /// one line, and the address field takes whatever width is left after them.
    /// </summary>
    private void DrawFavouriteInputs(PanelState panel, float room)
    {
        if (room < S(360)) { DrawCompactFilesInputs(panel, room); return; }
        var view = FilesOf(panel);
        var layout = EnsureFilesView(panel);
        var start = ImGui.GetCursorScreenPos().X;
        // FilesTreeVisible is nullable and null counts as hidden, so the first click sets it to
        // true; the change is saved at once.
        if (IconButton($"files-tree-toggle", Icon.Sidebar, "Show or hide folder tree",
            true, layout.FilesTreeVisible ?? false)) { layout.FilesTreeVisible = !(layout.FilesTreeVisible ?? false); SaveLayout(); }
        // Record follows each control with a dotted key; most keys end in panel.Id, but the back,
        // forward and up keys do not.
        Record("files.tree.toggle." + panel.Id);
        ImGui.SameLine();
        // Back and Forward are enabled only when their history stacks in view are non-empty, while
        // Up is always enabled.
        if (IconButton("files-back", Icon.Back, "Back", view.Back.Count > 0)) GoBack(panel);
        Record("files.back");
        ImGui.SameLine();
        if (IconButton("files-forward", Icon.Forward, "Forward", view.Forward.Count > 0)) GoForward(panel);
        Record("files.forward");
        ImGui.SameLine();
        if (IconButton("files-up", Icon.Up, "Up one group", true)) GoUp(panel);
        Record("files.up");
        ImGui.SameLine();
        DrawFilesViewMode(panel);
        ImGui.SameLine(0, S(2));
        // NoNav is pushed and popped around just this button to keep it out of keyboard
        // navigation; the new group is created inside the group currently shown.
        ImGui.PushItemFlag(ImGuiItemFlags.NoNav, true); if (SmallButton("+##new-favourite-group")) AskFavouriteName(panel.FavouriteGroupId); ImGui.PopItemFlag(); Record("files.fav.new." + panel.Id); Tip("New favourite group");
        ImGui.SameLine(0, S(2));
        // Worked example: room 600 with the cursor already 420 past start leaves 180 for the
        // field, and the field is never narrower than S(24).
        var width = Math.Max(S(24), room - (ImGui.GetCursorScreenPos().X - start));
        var text = panel.FavouriteGroupId == "root" ? "Favourites"
            : "Favourites / " + Settings.Favourites.Label(panel.FavouriteGroupId);
        // Clicking the field opens the ancestor menu, and a middle click opens the current group
        // in a new tab.
        if (Field("##favourite-address", text, width, tip: text + "\nChoose an ancestor group.", align:true))
            ImGui.OpenPopup("favourite-ancestors");
        if (ImGui.IsItemClicked(ImGuiMouseButton.Middle))
            NewFolderTab(panel, FavouriteLocations.Key(panel.FavouriteGroupId));
        if (ImGui.BeginPopup("favourite-ancestors"))
        {
            // Parent links are followed upward until root, a missing entry (treated as root) or
            // McpOpenLimit ids, so a cycle in parents cannot loop forever. For c→b→a→root the list
            // c,b,a gains root and is reversed to root,a,b,c, giving a menu that reads from the
            // top down.
            var ancestors = new List<string>();
            for (var id = panel.FavouriteGroupId; id != "root"
                 && ancestors.Count < McpOpenLimit;
                 id = Settings.Favourites.Find(id)?.Parent ?? "root") ancestors.Add(id);
            ancestors.Add("root"); ancestors.Reverse();
            foreach (var id in ancestors)
            {
                // The "##ancestor"+id suffix keeps ImGui ids distinct when two groups share a
                // label.
                if (ImGui.MenuItem(Settings.Favourites.Label(id) + "##ancestor" + id))
                    BrowseTo(panel, FavouriteLocations.Key(id), true);
                if (ImGui.IsItemClicked(ImGuiMouseButton.Middle))
                    NewFolderTab(panel, FavouriteLocations.Key(id));
            }
            Separator(); DrawFolderPlaces(panel);
            // A null listing skips the drive section and its separator; only entries flagged Drive
            // become menu items.
            var listing = session.Browser.Get("");
            if (listing != null) { Separator();
                foreach (var drive in listing.Entries.Where(e => e.Drive))
                    if (ImGui.MenuItem(drive.Name + "##favourite-drive" + drive.Path))
                        BrowseTo(panel, drive.Path, true);
            }
            EndPopup();
        }
    }

    private void DrawFilesViewMode(PanelState panel)
    {
        // Both a left click and a right click on the icon open the size popup, and the icon shows
        // tiles or list for the current mode.
        if (IconButton($"files-view", ItemViewTiles(panel) ? Icon.Tiles : Icon.List,
                "View as a list or tiles. Ctrl+wheel over the items changes their size.",
                true, false, null, false, true)
            || ImGui.IsItemClicked(ImGuiMouseButton.Right))
            ImGui.OpenPopup("item-view-sizes");
        Record("files.view." + panel.Id); Record("files.tool.view." + panel.Id);
        // The font is pushed before BeginPopup and popped after the if, so the push and pop stay
        // balanced whether or not the popup is open.
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("item-view-sizes"))
        {
            DrawFilesViewChoices(panel);
            EndPopup();
        }

        ImGui.PopFont();
    }

    private void DrawFilesViewChoices(PanelState panel)
    {
        // Step 0 means list, and steps of 3 or more count as tiles, so steps 1 and 2 tick neither
        // item. Choosing Tiles keeps step 5 as 5 but lifts step 1 to 3.
        var step = ItemViewStep(panel);
        if (ImGui.MenuItem("List", "", step == 0)) SetItemViewStep(panel, 0);
        Record("files.view.list." + panel.Id);
        if (ImGui.MenuItem("Tiles", "", step >= 3))
            SetItemViewStep(panel, Math.Max(3, step));
        Record("files.view.tiles." + panel.Id);
        Separator();
        DrawItemViewSizes(panel, true);
    }

    private void DrawFilesFavouriteTool(PanelState panel)
    {
        if (panel.FilesLocation.IsSystemPlace) DrawSystemPlaceStar(panel);
        else
        {
            var folder = panel.Folder;
            // Only direct children of root are checked, so a shortcut to this folder kept inside a
            // subgroup does not light the star; paths compare without case.
            var starred = Settings.Favourites.Children("root").Any(e => e.Shortcut
                && e.Path.Equals(folder, StringComparison.OrdinalIgnoreCase));
            if (IconButton("folder-star", Icon.Star,
                    starred ? "Remove from favourites" : "Add this folder to favourites",
                    true, starred)) ToggleFavourite(folder, true);
            Record("files.star." + panel.Id);
        }

        Record("files.tool.favourite." + panel.Id);
    }

    private void DrawFilesPlaceFavouriteItem(SystemPlaceKind place, string panelId)
    {
        // The place favourite is looked up among root children only, and removing it saves
        // immediately.
        var existing = Settings.Favourites.Children("root").FirstOrDefault(e =>
            e.SystemPlace && e.Place == place);
        if (ImGui.MenuItem(existing == null ? "Add to favourites" : "Remove from favourites"))
        {
            if (existing == null) AddPlaceFavourite("root", place);
            else { Settings.Favourites.Remove(existing.Id); SaveFavourites(); }
        }

        Record("files.tool.favourite." + panelId);
        DrawAddPlaceFavouriteMenu(place);
    }

    private void DrawFavouriteSidebar(PanelState panel)
    {
        // The expanded set is created on first use per panel id and kept across frames, so open
        // groups stay open.
        if (!favouriteExpanded.TryGetValue(panel.Id, out var expanded))
            favouriteExpanded[panel.Id] = expanded = [];
        if (ImGui.Selectable("Favourites##favourite-root",
                panel.FavouriteGroupId == "root"))
            BrowseTo(panel, FavouriteLocations.Key("root"), true);
        if (ImGui.IsItemClicked(ImGuiMouseButton.Middle))
            NewFolderTab(panel, FavouriteLocations.Key("root"));
        Record("files.fav.root." + panel.Id);
        // The root row is both a drop spot and a favourite drop target.
        DropSpotHere(ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), FavouriteLocations.Key("root"));
        FavouriteDropTarget("root");
        foreach (var entry in Settings.Favourites.Children("root"))
            DrawFavouriteTreeEntry(panel, entry, expanded, 0);
    }

    private void DrawFavouriteTreeEntry(PanelState panel, FavouriteEntry entry,
        HashSet<string> expanded, int depth)
    {
        ImGui.PushID(entry.Id);
        if (entry.Group)
        {
            // Remove returns false when the id is absent, and the id is then added, so one click
            // toggles either way.
            if (SmallButton(expanded.Contains(entry.Id) ? "−" : "+"))
                if (!expanded.Remove(entry.Id)) expanded.Add(entry.Id);

            ImGui.SameLine();
        }

        DrawFavouriteIcon(entry);
        if (entry.Group) ImGui.AlignTextToFramePadding();
        // && binds tighter than ||, so the row is highlighted when it is the current group, the
        // saved search shown as the current query, or the system place on screen.
        var opened = panel.FavouriteGroupId == entry.Id
            || panel.FilesLocation.IsQuery && panel.FilesLocation.FavouriteId == entry.Id
            || entry.SystemPlace && entry.Place == CurrentSystemPlace(panel)
            ? ImGui.Selectable(entry.Name, true) : ImGui.Selectable(entry.Name, false);
        Record("files.fav.row." + panel.Id + "." + entry.Id);
        if (opened)
        {
            // Kinds are tested in order: group, saved search, system place, and anything else
            // opens as a file item through FavouriteBrowseEntry.
            if (entry.Group) BrowseTo(panel, FavouriteLocations.Key(entry.Id), true);
            else if (entry.SavedSearch) OpenSavedSearch(panel, entry.Id);
            else if (entry.Place is { } fixedPlace && entry.SystemPlace)
                OpenSystemPlace(panel, fixedPlace);
            else OpenFileItem(FavouriteBrowseEntry(entry), panel.Id);
        }

        // A middle click opens a new tab for searches, places, groups and folders; file shortcuts
        // ignore it.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Middle))
        {
            if (entry.SavedSearch) OpenSavedSearch(panel, entry.Id, true);
            else if (entry.Place is { } fixedPlace && entry.SystemPlace)
                OpenSystemPlace(panel, fixedPlace, true);
            else if (entry.Group || entry.Directory)
                NewFolderTab(panel, entry.Group ? FavouriteLocations.Key(entry.Id) : entry.Path);
        }

        FavouriteRowMenu(panel, entry);
        FavouriteDragSource(entry);
        if (entry.Group)
        {
            DropSpotHere(ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), FavouriteLocations.Key(entry.Id));
            FavouriteDropTarget(entry.Id);
            // Children are drawn recursively only while the group is expanded and depth is below
            // McpOpenLimit, so deeper levels are not shown; Indent and Unindent use the same
            // amount.
            if (expanded.Contains(entry.Id) && depth < McpOpenLimit)
            {
                ImGui.Indent(S(14));
                foreach (var child in Settings.Favourites.Children(entry.Id))
                    DrawFavouriteTreeEntry(panel, child, expanded, depth + 1);
                ImGui.Unindent(S(14));
            }
        }

        // Every path through the method reaches this pop, matching the PushID at the top.
        ImGui.PopID();
    }

    private void DrawFavouriteFiles(PanelState panel)
    {
        var layout = EnsureFilesView(panel);
        var view = FilesOf(panel);
        // If the shown id is no longer a group, the panel is sent to root and nothing else is
        // drawn this frame.
        if (!Settings.Favourites.IsGroup(panel.FavouriteGroupId))
        {
            BrowseTo(panel, FavouriteLocations.Key("root"), true);
            return;
        }
        // One text line is kept free for the status line after EndChild, and the height is at
        // least 1 so the child size stays positive.
        var content = ImGui.GetContentRegionAvail() - new Vector2(0, ImGui.GetTextLineHeightWithSpacing());
        content.Y = Math.Max(1, content.Y);
        // Tree width is clamped to between 1 and 55% of the content width; with content 1000 wide,
        // a stored width giving 700 becomes 550.
        var treeWidth = layout.FilesTreeVisible ?? false
            ? Math.Clamp(S(layout.FilesTreeWidth), 1,
                Math.Max(1, content.X * 0.55f)) : 0;
        if (treeWidth > 0)
        {
            ImGui.BeginChild("files-tree", new Vector2(treeWidth, content.Y), ImGuiChildFlags.None, ImGuiWindowFlags.HorizontalScrollbar);
            DrawFolderTree(panel, view);
            ImGui.EndChild();
            ImGui.SameLine(0, 0);
            ImGui.InvisibleButton("tree-width", new Vector2(S(6), Math.Max(1, content.Y)));
            Record("files.tree.split." + panel.Id);
            if (ImGui.IsItemHovered() || ImGui.IsItemActive())
                ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeEW);
            // Dragging adds the mouse delta, divides by scale back to stored units and clamps that
            // to 64–800; the layout is saved once on release, not on every frame.
            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
                layout.FilesTreeWidth = Math.Clamp((treeWidth + ImGui.GetIO().MouseDelta.X) / scale,
                    64f, 800f);
            if (ImGui.IsItemDeactivated()) SaveLayout();
            ImGui.SameLine(0, 0);
        }
        // The content child takes the width left after the tree and the 6-wide splitter.
        ImGui.BeginChild("favourite-files", new Vector2(Math.Max(1,
            content.X - treeWidth - (treeWidth > 0 ? S(6) : 0)),
            content.Y), ImGuiChildFlags.None, ImGuiWindowFlags.HorizontalScrollbar);
        var entries = Settings.Favourites.Children(panel.FavouriteGroupId)
            .Where(e => FilterText(FilterOf(panel).Text, e.Name)).ToArray();
        var step = ItemViewStep(panel);
        // HandleItemZoom is given row height, columns and top from the previous frame's
        // DrawFavouriteRows, and its result is applied only when the step changed.
        var wheel = HandleItemZoom("favourites." + panel.Id, step, entries.Length,
            view.RowHeight, view.TileColumns,
            FileViewGeometry.Tiles(step) ? FileViewGeometry.TileSide(step) : 0, view.RowTop0);
        if (wheel != step) SetItemViewStep(panel, wheel);
        var visibleIds = entries.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
        // Selected ids no longer among the filtered entries are dropped, so hidden entries stay
        // unselected.
        view.FavouriteSelected.RemoveWhere(id => !visibleIds.Contains(id));
        var shortcuts = entries.Where(e => e.Shortcut).Select(FavouriteBrowseEntry).ToArray();
        // Only shortcuts are published as file rows. The cursor is saved first and put back if it
        // still names an entry, so a cursor on a group or search survives publishing.
        var groupCursor = view.Cursor;
        PublishFilesRows(panel, shortcuts, true);
        if (entries.Any(e => FavouriteEntryKey(e) == groupCursor)) view.Cursor = groupCursor;
        // The table rows are built only when the lambda runs. A saved search without Search is
        // summarised from a default definition.
        OfferTable(panel, new[] { "Name", "Kind", "Target" },
            () => entries.Select(e => new object[]
            {
                e.Name,
                e.Group ? "group" : e.SavedSearch ? "saved search"
                    : e.SystemPlace ? "system place" : e.Directory ? "folder" : "file",
                e.Group ? FavouriteLocations.Key(e.Id) : e.SavedSearch ? QuerySummary(e.Search ?? new("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true))
                    : e.SystemPlace && e.Place is { } library ? FavouriteLibrary.PlaceName(library) : e.Path
            }));
        if (entries.Length == 0) TextDisabled("Drop files or folders here to add shortcuts, or create a group.");
        DrawFavouriteRows(panel, view, entries);
        var blank = ImGui.IsWindowHovered() && !ImGui.IsAnyItemHovered()
            && ImGui.IsMouseClicked(ImGuiMouseButton.Left);
        // A click on blank space without Ctrl clears both selections and the inspection, while
        // Ctrl keeps them.
        if (blank && !ImGui.GetIO().KeyCtrl) { view.Selected.Clear(); view.FavouriteSelected.Clear(); ClearFileInspection(panel.Id); }
        if (SmallButton("New group…")) AskFavouriteName(panel.FavouriteGroupId);
        Record("files.fav.new.body." + panel.Id);
        Tip("New favourite group [Ctrl+Shift+N]");
        if (ImGui.IsWindowHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Right) && !ImGui.IsAnyItemHovered())
            ImGui.OpenPopup("favourite-background");
        if (ImGui.BeginPopup("favourite-background"))
        {
            if (ImGui.MenuItem("New group…")) AskFavouriteName(panel.FavouriteGroupId);
            // The saved search opens as a query location with default settings, its parent group
            // and a starting name set through the with-expression.
            if (ImGui.MenuItem("New saved search…"))
                BrowseTo(panel, FilesLocation.ForQuery(new SearchDefinition("", null, true, SearchKind.Both,
                    SearchDateMode.Any, null, null, SearchSort.Modified, true)) with
                { ParentGroupId = panel.FavouriteGroupId, Name = "New search" }, true);
            if (ImGui.MenuItem("Paste shortcuts", "Ctrl+V")) PasteFavouriteLinks(panel.FavouriteGroupId);
            // The current sort, columns, tree state, view mode and item step become the defaults
            // for files views.
            if (ImGui.MenuItem("Use this view as default"))
            { Settings.FilesDefaults = new FilesViewDefaults(panel.SortColumn, panel.SortDescending,
                panel.FilesColumns, layout.FilesTreeVisible ?? false, layout.FilesTreeWidth,
                panel.FilesViewMode, ItemViewStep(panel)); SaveLayout(); }
            EndPopup();
        }
        ImGui.PushItemFlag(ImGuiItemFlags.NoNav, true);
        // The invisible button fills the space below the rows, so that empty area takes clicks,
        // right-clicks and drops for the current group.
        ImGui.InvisibleButton("favourite-drop-background", new(Math.Max(1,
            ImGui.GetContentRegionAvail().X), Math.Max(1, ImGui.GetContentRegionAvail().Y)));
        if (ImGui.IsItemClicked(ImGuiMouseButton.Left) && !ImGui.GetIO().KeyCtrl)
        { view.Selected.Clear(); view.FavouriteSelected.Clear(); ClearFileInspection(panel.Id); }
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) ImGui.OpenPopup("favourite-background");
        FavouriteDropTarget(panel.FavouriteGroupId);
        ImGui.PopItemFlag();
        var min = ImGui.GetWindowPos();
        // The whole child window rectangle is also a drop spot for the current group.
        DropSpotHere(min, min + ImGui.GetWindowSize(), FavouriteLocations.Key(panel.FavouriteGroupId));
        if (ImGui.IsWindowHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Left))
            focusedPanel = panel.Id;
        if (ActiveFilesPanel(panel))
        {
            // Home, End, Up and Down first focus this window so that FavouriteKeys acts on the
            // favourites list.
            if (ImGui.IsKeyPressed(ImGuiKey.Home, false) || ImGui.IsKeyPressed(ImGuiKey.End, false)
                || ImGui.IsKeyPressed(ImGuiKey.UpArrow, false) || ImGui.IsKeyPressed(ImGuiKey.DownArrow, false))
                ImGui.SetWindowFocus();
            FavouriteKeys(panel, view, entries);
        }
        ImGui.EndChild();
        // The count covers filtered entries only; N0 adds thousands separators.
        TextDisabled($"{entries.Length:N0} entries · {view.FavouriteSelected.Count:N0} selected");
    }

    /// <summary>
    /// unsafe is needed for the native list clipper constructor.
    /// </summary>
    private unsafe void DrawFavouriteRows(PanelState panel, FilesView view, FavouriteEntry[] entries)
    {
        var tiles = ItemViewTiles(panel);
        var gap = S(8);
        var rowWidthSpan = Math.Max(1, ImGui.GetContentRegionAvail().X);
        // In list mode there is one column, tileSide is the row width but at least S(160), and
        // size is the list item height for the step.
        var tileSide = tiles ? FileViewGeometry.TileSide(ItemViewStep(panel)) : Math.Max(S(160), rowWidthSpan);
        var columns = tiles ? FileViewGeometry.Columns(rowWidthSpan, tileSide, gap) : 1;
        var size = tiles ? tileSide : ItemListHeight(ItemViewStep(panel));
        view.TileColumns = columns;
        // RowHeight includes vertical item spacing, and RowTop0 records where the first row
        // starts; scroll-to-cursor and the next frame's zoom both use them.
        view.RowHeight = size + ImGui.GetStyle().ItemSpacing.Y; view.RowTop0 = ContentY(ImGui.GetCursorScreenPos().Y);
        if (view.RestoreScroll is { } fav)
        {
            // A pending scroll is applied once the content is tall enough, or after more than
            // PageWalkLimit frames of waiting, clamped to the maximum scroll.
            if (ImGui.GetScrollMaxY() + 1f >= fav || ++view.RestoreFrames > PageWalkLimit)
            { ImGui.SetScrollY(Math.Min(fav, ImGui.GetScrollMaxY())); view.RestoreScroll = null; }
        }
        if (view.ScrollToCursor)
        {
            var index = Array.FindIndex(entries, e =>
                FavouriteEntryKey(e).Equals(view.Cursor, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                // Worked example: index 7 with 3 columns is row 2, so top = RowTop0 + 2·RowHeight.
                // The view scrolls up if that row is above, or until its bottom is visible if
                // below, and the flag clears even when the cursor is not found.
                var top = view.RowTop0 + index / columns * view.RowHeight;
                var scrollY = ImGui.GetScrollY(); var visible = ImGui.GetWindowHeight();
                if (top < scrollY) ImGui.SetScrollY(top);
                else if (top + view.RowHeight > scrollY + visible) ImGui.SetScrollY(top + view.RowHeight - visible);
            }
            view.ScrollToCursor = false;
        }
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        // The row count rounds up: 10 entries in 3 columns make 4 rows, and the clipper draws only
        // visible ones.
        clipper.Begin((entries.Length + columns - 1) / columns, view.RowHeight);
        ImGui.PushItemFlag(ImGuiItemFlags.NoNav, true);
        while (clipper.Step())
            for (var row = clipper.DisplayStart; row < clipper.DisplayEnd; row++)
                for (var column = 0; column < columns; column++)
                {
                    var index = row * columns + column;
                    // The last row may be partial, so drawing stops at the final entry.
                    if (index >= entries.Length) break;
                    if (column > 0) ImGui.SameLine(0, gap);
                    DrawFavouriteContentRow(panel, view, entries, index,
                        new Vector2(tileSide, size), tiles);
                }
        ImGui.PopItemFlag();
        clipper.End();
        // End and then Destroy free the native clipper made above.
        clipper.Destroy();
        // Scroll position and window height are kept for use on later frames.
        view.ListScroll = ImGui.GetScrollY();
        view.ListHeight = ImGui.GetWindowHeight();
    }
}
