/*
 * Draws the Favourites view of a files panel and handles input for it. Each favourite row is a
 * shortcut, group, saved search or system place, shown as a tile or a list row that reacts to
 * clicks, middle-clicks, drag and drop and context menus, while keyboard commands move the cursor
 * and selection over the same entry array. Shortcut targets are probed on a background task and
 * cached per path under favouriteTargetGate, so drawing only reads the cache and asks again once
 * an entry is over five seconds old. Stored changes such as moves, removals, relinks and additions
 * go through Settings.Favourites and are followed by SaveFavourites. Selection lives in two sets:
 * FavouriteSelected holds entry ids of every kind, and Selected holds paths of shortcuts only, so
 * file commands receive real paths.
 */
using System.IO;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// <summary>
    /// Draws one favourite each frame and reacts to it; the row item submitted here is the last
    /// item that the click, drag, drop, menu and tooltip checks below refer to.
    /// </summary>
    void DrawFavouriteContentRow(PanelState panel, FilesView view, FavouriteEntry[] entries,
        int index, Vector2 room, bool tiles)
    {
        var entry = entries[index];
        // Scopes the "##favourite" selectable and the "favourite-menu" popup by entry id so rows
        // never share ImGui ids; the PopID at the end must stay balanced with this push.
        ImGui.PushID(entry.Id);
        var origin = ImGui.GetCursorScreenPos();
        // Only shortcuts have a probed target; for every other kind the default tuple gives a null
        // record and a null problem, so no size, time or warning is shown.
        var target = entry.Shortcut ? FavouriteTarget(entry) : default;
        // Tile mode lets DrawItemTile draw icon and label, passing a size only for a shortcut to a
        // file whose size is known; list mode uses a blank selectable spanning the row, and its
        // icon and label are drawn by hand below.
        var activated = tiles
            ? DrawItemTile(entry.Id, entry.Path, entry.Name, entry.Directory || entry.Group,
                view.FavouriteSelected.Contains(entry.Id),
                focusedPanel == panel.Id && view.Cursor == FavouriteEntryKey(entry),
                room, entry.Group, target.Item1?.ModifiedUtc?.Ticks ?? 0,
                entry.Shortcut && !entry.Directory && target.Item1?.SizeKnown == true
                    ? target.Item1.Bytes : null,
                false, target.Item2, entry.SavedSearch, place: entry.Place)
            : ImGui.Selectable("##favourite", view.FavouriteSelected.Contains(entry.Id),
                ImGuiSelectableFlags.AllowDoubleClick, room);
        // The row rectangle is taken from the row item and reused for text clipping and for the
        // group drop spot.
        var rowMin = ImGui.GetItemRectMin();
        var rowMax = ImGui.GetItemRectMax();
        Record("files.fav.row." + panel.Id + "." + entry.Id);
        // Only list rows draw their own icon and label, and only while visible, which skips
        // off-screen work.
        if (ImGui.IsItemVisible() && !tiles)
        {
            // The icon edge is the text line height times the factor for the panel's current view
            // step.
            var iconSize = new Vector2(ImGui.GetTextLineHeight()
                * FileViewGeometry.IconFactor(ItemViewStep(panel)));
            if (entry.SystemPlace && entry.Place is { } place)
                DrawSystemPlaceIcon(origin, iconSize, place);
            else if (entry.SavedSearch)
                DrawSavedSearchIcon(origin, iconSize);
            else
                DrawFileVisualAt(entry.Path, entry.Directory || entry.Group, origin,
                    iconSize, false, entry.Group);
            // AddText clips only its item rectangle; clip the text, too, so a
            // deep library label cannot cross into the row beside it.
            var text = origin + new Vector2(iconSize.X + S(4), (room.Y - ImGui.GetTextLineHeight()) / 2);
            var draw = ImGui.GetWindowDrawList();
            var suffix = target.Item2;
            // A target problem is appended in parentheses, e.g. "Docs (Unavailable)", and switches
            // the label to the warning colour.
            var label = entry.Name + (suffix == null ? "" : " (" + suffix + ")");
            draw.PushClipRect(rowMin, rowMax, true);
            draw.AddText(text, Palette.U(suffix == null ? Palette.Body : Palette.Warn, 1),
                Fit(label, room.X - (text.X - origin.X) - S(4)));
            draw.PopClipRect();
        }
        // On activation the panel takes focus, the cursor moves to this row and the selection
        // updates before any open, so the opened view starts from the clicked row.
        if (activated)
        {
            focusedPanel = panel.Id;
            view.TreeFocused = false;
            view.Cursor = FavouriteEntryKey(entry);
            SelectFavourite(view, entries, index, ImGui.GetIO().KeyShift, ImGui.GetIO().KeyCtrl);
            // && binds tighter than ||, so groups, saved searches and system places open on a
            // plain single click, while a double-click opens any kind, shortcuts included, even
            // with modifiers held.
            if ((entry.Group || entry.SavedSearch || entry.SystemPlace)
                && !ImGui.GetIO().KeyCtrl && !ImGui.GetIO().KeyShift
                || ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
            {
                if (entry.Group)
                    BrowseTo(panel, FavouriteLocations.Key(entry.Id), true);
                else if (entry.SavedSearch)
                    OpenSavedSearch(panel, entry.Id, false);
                else if (entry.SystemPlace && entry.Place is { } place)
                    OpenSystemPlace(panel, place, false);
                else OpenFileItem(FavouriteBrowseEntry(entry), panel.Id);
            }
        }
        // Middle-click opens in a new tab; a shortcut to a file has no folder to open and does
        // nothing.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Middle))
        {
            if (entry.SavedSearch) OpenSavedSearch(panel, entry.Id, true);
            else if (entry.SystemPlace && entry.Place is { } place)
                OpenSystemPlace(panel, place, true);
            else if (entry.Group || entry.Directory)
                NewFolderTab(panel, entry.Group ? FavouriteLocations.Key(entry.Id) : entry.Path);
        }
        FavouriteDragSource(entry);
        // The top quarter of the row is the ordering edge; with a 20 pixel row, only the top 5
        // pixels count as the edge.
        var edgeZone = ImGui.GetMousePos().Y < rowMin.Y + room.Y * .25f;
        // A drop on the lower three-quarters of a group row moves into the
        // group, leaving the top edge for ordering.
        if (entry.Group && !edgeZone)
        {
            DropSpotHere(rowMin, rowMax, FavouriteLocations.Key(entry.Id));
            FavouriteDropTarget(entry.Id);
        }
        else FavouriteDropTarget(entry.Parent, entry.Id);
        FavouriteRowMenu(panel, entry);
        if (entry.Shortcut)
        {
            // Reads the cache again; it does not block, and a stale entry only queues another
            // probe.
            var problem = FavouriteTarget(entry).Item2;
            Tip(entry.Path + (problem == null ? ""
                : "\n" + problem + " · Right-click to locate the target."));
        }
        else if (entry.SavedSearch)
            Tip(entry.Name + "\n" + QuerySummary(entry.Search ?? new SearchDefinition("", null, true,
                SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true)));
        else if (entry.SystemPlace && entry.Place is { } place)
            Tip(FavouriteLibrary.PlaceName(place));
        ImGui.PopID();
    }

    /// <summary>A favourite as a library item, for the file commands that
    /// already speak BrowseEntry; the stored name is what the user chose.</summary>
    BrowseEntry FavouriteBrowseEntry(FavouriteEntry entry)
    {
        // Until a probe has succeeded, the item is built from stored data with its size marked
        // unknown; afterwards the probed record is copied with the stored name substituted.
        var target = FavouriteTarget(entry).Item1;
        return target == null
            ? new BrowseEntry(entry.Path, entry.Name, entry.Directory, 0, null) { SizeKnown = false }
            : target with { Name = entry.Name };
    }

    (BrowseEntry?, string?) FavouriteTarget(FavouriteEntry entry)
    {
        // Non-shortcuts never touch the cache or start probes.
        if (!entry.Shortcut) return default;
        lock (favouriteTargetGate)
        {
            (DateTime, BrowseEntry?, string?) cached = favouriteTargets.GetValueOrDefault(entry.Path);
            // A probe starts only when the cache entry is stale, fewer than McpOpenLimit probes
            // are pending, and Add registers this path as newly pending, so rows showing the same
            // path share one probe.
            if ((DateTime.UtcNow - cached.Item1).TotalSeconds > 5
                && favouriteTargetRequests.Count < McpOpenLimit
                && favouriteTargetRequests.Add(entry.Path))
            {
                // The probe runs off the UI thread; its result is seen by the first call after it
                // writes the cache.
                _ = Task.Run(() =>
                {
                    BrowseEntry? result = null;
                    string? error = null;
                    try
                    {
                        // FileInfo.Length would fail for a directory, so directories record a
                        // length of 0 instead.
                        var info = new FileInfo(entry.Path);
                        // File.Exists denies a directory link, while the
                        // Favourites Library is specifically meant to target
                        // folders. Fetch the small record once, keep it fresh
                        // briefly, and coalesce every row showing the same link.
                        bool directory = (File.GetAttributes(entry.Path)
                            & FileAttributes.Directory) != 0;
                        result = new BrowseEntry(entry.Path, entry.Name, directory,
                            directory ? 0 : info.Length, info.LastWriteTimeUtc);
                    }
                    catch (UnauthorizedAccessException) { error = "Access denied"; }
                    catch (Exception ex) when (ex is IOException or ArgumentException
                        or NotSupportedException) { error = "Unavailable"; }
                    lock (favouriteTargetGate)
                    {
                        // Bounds the cache at 2048 paths by dropping whichever key the dictionary
                        // enumerates first.
                        if (favouriteTargets.Count >= 2048)
                            favouriteTargets.Remove(favouriteTargets.Keys.First());
                        // Failures are cached too, with the finish time, so a missing target is
                        // retried no more than once every five seconds.
                        favouriteTargets[entry.Path] = (DateTime.UtcNow, result, error);
                        // The pending mark is cleared under the same lock as the cache write, so a
                        // later call sees either pending or cached, never neither.
                        favouriteTargetRequests.Remove(entry.Path);
                    }
                });
            }
            // Always answers from the cache at once, even if it is stale or empty; the call never
            // waits for a probe.
            return (cached.Item2, cached.Item3);
        }
    }

    /// <summary>Right-click every row kind: one row for a file and another for
    /// a virtual group should not have entirely different menu handlers.</summary>
    void FavouriteRowMenu(PanelState panel, FavouriteEntry entry)
    {
        // Shortcuts use the shared file context menu with real paths; groups, saved searches and
        // system places use the local popup below.
        if (entry.Shortcut)
        {
            if (ImGui.IsItemClicked(ImGuiMouseButton.Right))
            {
                var view = FilesOf(panel);
                var paths = new[] { entry.Path };
                // A right-click deliberately outside the selection names the
                // clicked shortcut. Inside it, Explorer-style bulk commands
                // keep the whole selection the pointer is pointing into.
                if (panel.FavouriteGroupId == entry.Parent)
                {
                    // Right-clicking outside the selection replaces both selection sets with this
                    // row.
                    if (!view.Selected.Contains(entry.Path))
                    {
                        view.Selected.Clear(); view.Selected.Add(entry.Path);
                        view.FavouriteSelected.Clear(); view.FavouriteSelected.Add(entry.Id);
                    }
                    // Selected paths are collected in the current row order; if none match, the
                    // clicked path is used alone.
                    paths = [.. CurrentFilesRows(panel).Where(row => view.Selected.Contains(row.Path))
                        .Select(row => row.Path)];
                    if (paths.Length == 0) paths = [entry.Path];
                }
                OpenContext(BrowseItem(FavouriteBrowseEntry(entry)), paths, panel.Id);
                // Remembering the entry and panel lets DrawFavouriteItemCommands add shortcut
                // commands to that file menu.
                favouriteContextId = entry.Id;
                favouriteContextPanel = panel.Id;
            }
            return;
        }
        // FavouriteKeys requests the menu by setting favouriteKeyboardMenu; clearing it here makes
        // the request open the popup once.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)
            || favouriteKeyboardMenu == entry.Id)
        {
            favouriteKeyboardMenu = "";
            ImGui.OpenPopup("favourite-menu");
        }
        // The item flag is pushed on every call and popped on both exits, so the stack stays
        // balanced whether or not the popup is open.
        ImGui.PushItemFlag(ImGuiItemFlags.NoNav, false);
        if (!ImGui.BeginPopup("favourite-menu"))
        {
            ImGui.PopItemFlag();
            return;
        }
        if (entry.SavedSearch && ImGui.MenuItem("Edit search"))
        {
            OpenSavedSearch(panel, entry.Id, false);
            QueryOf(panel).Focus = true;
        }
        if (entry.SystemPlace && entry.Place is { } place && ImGui.MenuItem("Open"))
            OpenSystemPlace(panel, place, false);
        if (ImGui.MenuItem("Open in new tab"))
        {
            if (entry.SavedSearch) OpenSavedSearch(panel, entry.Id, true);
            else if (entry.SystemPlace && entry.Place is { } tabPlace)
                OpenSystemPlace(panel, tabPlace, true);
            else NewFolderTab(panel, FavouriteLocations.Key(entry.Id));
        }
        if (ImGui.MenuItem(entry.SavedSearch ? "Rename saved search…"
            : entry.SystemPlace ? "Rename shortcut…" : "Rename group…"))
            AskFavouriteName(entry.Parent, entry);
        Record("files.fav.rename." + entry.Id);
        // Moves shift the entry by one position, and each change is saved at once.
        if (ImGui.MenuItem("Move up", "Ctrl+Shift+Up"))
        {
            Settings.Favourites.MoveBy(entry.Id, -1);
            SaveFavourites();
        }
        if (ImGui.MenuItem("Move down", "Ctrl+Shift+Down"))
        {
            Settings.Favourites.MoveBy(entry.Id, 1);
            SaveFavourites();
        }
        if (ImGui.BeginMenu("Move to group"))
        {
            // The move menu starts at the root and descends through groups.
            DrawFavouriteMoveMenu(entry, "root");
            EndMenu();
        }
        if (ImGui.MenuItem(entry.Group ? "Ungroup"
            : entry.SavedSearch ? "Remove saved search" : "Remove shortcut"))
        {
            Settings.Favourites.Remove(entry.Id);
            SaveFavourites();
        }
        Record((entry.Group ? "files.fav.ungroup." : "files.fav.remove.") + entry.Id);
        EndPopup();
        ImGui.PopItemFlag();
    }

    /// <summary>Shortcut commands added to the file context menu when it was
    /// opened from a favourite shortcut in the same panel.</summary>
    void DrawFavouriteItemCommands(string path)
    {
        // Commands appear only when the remembered entry still exists, the menu belongs to the
        // same panel, and the paths match ignoring case.
        var item = Settings.Favourites.Find(favouriteContextId);
        if (item == null || favouriteContextPanel != menuFilesPanel
            || !item.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) return;
        Separator();
        if (ImGui.MenuItem("Rename shortcut…")) AskFavouriteName(item.Parent, item);
        if (ImGui.MenuItem("Locate target…")) LocateFavourite(item.Id);
        if (ImGui.MenuItem("Move shortcut up"))
        {
            Settings.Favourites.MoveBy(item.Id, -1);
            SaveFavourites();
        }
        if (ImGui.MenuItem("Move shortcut down"))
        {
            Settings.Favourites.MoveBy(item.Id, 1);
            SaveFavourites();
        }
        if (ImGui.BeginMenu("Move shortcut to group"))
        {
            DrawFavouriteMoveMenu(item, "root");
            EndMenu();
        }
        if (ImGui.MenuItem("Remove shortcut"))
        {
            Settings.Favourites.Remove(item.Id);
            SaveFavourites();
        }
        Record("files.fav.remove." + item.Id);
    }

    /// <summary>
    /// Builds a nested menu of group targets for one entry, recursing into child groups.
    /// </summary>
    void DrawFavouriteMoveMenu(FavouriteEntry entry, string parent)
    {
        // "Move here" is disabled for the entry itself and for its current parent; the "##" suffix
        // keeps each level's item id unique.
        if (ImGui.MenuItem("Move here##" + parent, "",
            false, parent != entry.Id && parent != entry.Parent))
        {
            Settings.Favourites.Move(entry.Id, parent);
            SaveFavourites();
        }
        // The entry is left out of its own group list, so its subtree is never entered and a group
        // cannot be moved into itself or its descendants.
        foreach (var group in Settings.Favourites.Children(parent)
            .Where(e => e.Group && e.Id != entry.Id))
        {
            if (ImGui.BeginMenu(group.Name + "##" + group.Id))
            {
                DrawFavouriteMoveMenu(entry, group.Id);
                EndMenu();
            }
        }
    }

    /// <summary>Let the user point the stored link at its current location.</summary>
    void LocateFavourite(string id)
    {
        var entry = Settings.Favourites.Find(id);
        if (entry == null) return;
        // Shell supplies the owner window handle; a folder shortcut gets a folder picker and a
        // file shortcut a file picker.
        Shell(owner =>
        {
            string? selected = null;
            if (entry.Directory)
            {
                using var dialog = new FolderBrowserDialog
                {
                    Description = "Locate the folder for this shortcut",
                    UseDescriptionForTitle = true
                };
                if (dialog.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK)
                    selected = dialog.SelectedPath;
            }
            else
            {
                using var dialog = new OpenFileDialog
                {
                    Title = "Locate the file for this shortcut",
                    CheckFileExists = true
                };
                if (dialog.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK)
                    selected = dialog.FileName;
            }
            // Cancelling either dialog leaves the stored link unchanged.
            if (selected != null)
            {
                Settings.Favourites.Relink(id, selected, entry.Directory);
                SaveFavourites();
            }
        });
    }

    unsafe void FavouriteDragSource(FavouriteEntry entry)
    {
        if (!ImGui.BeginDragDropSource()) return;
        // The dragged id travels in favouriteDrag, not in the payload; the int payload only marks
        // the drag as a favourite.
        favouriteDrag = entry.Id;
        int v = 1;
        // ImGui copies the payload bytes, so pointing at a local is enough.
        ImGui.SetDragDropPayload("BRARIVO_FAVOURITE", new IntPtr(&v), sizeof(int));
        Text(entry.Name);
        ImGui.EndDragDropSource();
    }

    /// <summary>Drop target for a dragged favourite. <paramref name="before"/>
    /// names the row to insert ahead of, or null to append to the group.</summary>
    unsafe void FavouriteDropTarget(string group, string? before = null)
    {
        if (!ImGui.BeginDragDropTarget()) return;
        var payload = ImGui.AcceptDragDropPayload("BRARIVO_FAVOURITE");
        // The payload is read each hovered frame, but the move runs only on delivery, when the
        // mouse is released.
        if (payload.NativePtr != null && payload.IsDelivery())
        {
            // A null before appends the favourite to the group.
            Settings.Favourites.Move(favouriteDrag, group, before);
            SaveFavourites();
        }
        ImGui.EndDragDropTarget();
    }

    void PasteFavouriteLinks(string group)
    {
        Shell(_ =>
        {
            // Only the file list from the clipboard is used; the second value is ignored.
            var (paths, _) = ShellActions.ClipboardFiles();
            AddFavouritePaths(group, paths);
        });
    }

    void AddFavouritePaths(string group, string[] paths)
    {
        Run(async () =>
        {
            // Adding links is awaited off the frame; an empty result skips the save and the
            // notice.
            var added = await ShellActions.AddFavouriteLinksAsync(Settings, group, paths);
            if (added.Count == 0) return;
            SaveFavourites();
            // Each added id is animated within the group it was added to.
            foreach (var id in added) AnimateFavouriteAddition(group, id);
            favouriteNotice = added.Count == 1 ? "Shortcut added" : added.Count + " shortcuts added";
        });
    }

    /// <summary>
    /// Updates both selection sets for a click or key at index. For example, with anchor 2 a Shift
    /// action at 5 selects rows 2 to 5 and keeps the anchor at 2, while Ctrl alone flips row 5
    /// only.
    /// </summary>
    static void SelectFavourite(FilesView view, FavouriteEntry[] entries,
        int index, bool extend, bool toggle)
    {
        // Extending starts from the stored anchor; if that entry is gone, FindIndex gives -1 and
        // the range falls back to the row itself.
        int anchor = extend ? Array.FindIndex(entries, e => e.Id == view.FavouriteAnchor) : index;
        if (anchor < 0) anchor = index;
        // Without Ctrl the previous selection is cleared; Ctrl+Shift adds the range to it.
        if (!toggle)
        {
            view.Selected.Clear();
            view.FavouriteSelected.Clear();
        }
        for (int i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++)
        {
            var row = entries[i];
            // Rows in the range are added, except in a Ctrl-only toggle, which removes a row
            // already selected.
            if (extend || !toggle || !view.FavouriteSelected.Contains(row.Id))
            {
                view.FavouriteSelected.Add(row.Id);
                // Only shortcuts put a path into Selected.
                if (row.Shortcut) view.Selected.Add(row.Path);
            }
            else
            {
                view.FavouriteSelected.Remove(row.Id);
                if (row.Shortcut) view.Selected.Remove(row.Path);
            }
        }
        // Only non-extending actions move the anchor.
        if (!extend) view.FavouriteAnchor = entries[index].Id;
    }

    void FavouriteKeys(PanelState panel, FilesView view, FavouriteEntry[] entries)
    {
        var io = ImGui.GetIO();
        if (io.KeyAlt && ImGui.IsKeyPressed(ImGuiKey.LeftArrow, false))
            { GoBack(panel); return; }
        if (io.KeyAlt && ImGui.IsKeyPressed(ImGuiKey.RightArrow, false))
            { GoForward(panel); return; }
        if (io.KeyAlt && ImGui.IsKeyPressed(ImGuiKey.UpArrow, false)
            || ImGui.IsKeyPressed(ImGuiKey.Backspace, false)) { GoUp(panel); return; }
        if (io.KeyCtrl && io.KeyShift && ImGui.IsKeyPressed(ImGuiKey.N, false))
        {
            AskFavouriteName(panel.FavouriteGroupId, null);
            return;
        }
        // -1 when the cursor is not on any entry in this list.
        int index = Array.FindIndex(entries, e => FavouriteEntryKey(e) == view.Cursor);
        // In tiles a vertical step crosses a whole line of columns; lists step one entry.
        int columns = panel.FilesViewMode == FilesViewMode.Tiles
            ? Math.Max(1, view.TileColumns) : 1;
        if (io.KeyCtrl && io.KeyShift && index >= 0)
        {
            // Ctrl+Shift+Up/Down reorders the cursor entry and saves instead of moving the cursor.
            if (ImGui.IsKeyPressed(ImGuiKey.UpArrow) || ImGui.IsKeyPressed(ImGuiKey.DownArrow))
            {
                Settings.Favourites.MoveBy(entries[index].Id,
                    ImGui.IsKeyPressed(ImGuiKey.UpArrow) ? -1 : 1);
                SaveFavourites();
                return;
            }
        }
        // A page is the number of visible rows times the columns; a 400 pixel list of 24 pixel
        // rows in 3 columns pages 16 × 3 = 48 entries.
        int page = Math.Max(1, (int)(view.ListHeight / Math.Max(1, view.RowHeight))) * columns;
        // Down with no cursor starts at the first entry; other keys may run out of range and are
        // clamped below.
        int? next = ImGui.IsKeyPressed(ImGuiKey.Home) ? 0
            : ImGui.IsKeyPressed(ImGuiKey.End) ? entries.Length - 1
            : ImGui.IsKeyPressed(ImGuiKey.PageDown) ? index + page
            : ImGui.IsKeyPressed(ImGuiKey.PageUp) ? index - page
            : ImGui.IsKeyPressed(ImGuiKey.DownArrow) ? index < 0 ? 0 : index + columns
            : ImGui.IsKeyPressed(ImGuiKey.UpArrow) ? index - columns
            : panel.FilesViewMode == FilesViewMode.Tiles && ImGui.IsKeyPressed(ImGuiKey.RightArrow) ? index + 1
            : panel.FilesViewMode == FilesViewMode.Tiles && ImGui.IsKeyPressed(ImGuiKey.LeftArrow) ? index - 1
            : null;
        if (next is { } target && entries.Length > 0 && !io.KeyAlt)
        {
            // For example, index 10 plus a page of 48 in a 20 entry list clamps to 19.
            int row = Math.Clamp(target, 0, entries.Length - 1);
            var favourite = entries[row];
            view.Cursor = FavouriteEntryKey(favourite);
            view.ScrollToCursor = true;
            // Ctrl alone moves only the cursor, leaving the selection; Shift extends from the
            // anchor.
            if (!io.KeyCtrl || io.KeyShift)
                SelectFavourite(view, entries, row, io.KeyShift, io.KeyCtrl);
        }
        else if (index >= 0 && (ImGui.IsKeyPressed(ImGuiKey.Menu)
            || (io.KeyShift && ImGui.IsKeyPressed(ImGuiKey.F10))))
        {
            var favourite = entries[index];
            if (favourite.Shortcut)
            {
                // The Menu key and Shift+F10 show exactly the context menu a
                // right-click exposes, over the selected rows rather than
                // only the cursor's stored link.
                var paths = CurrentFilesRows(panel).Where(row => view.Selected.Contains(row.Path))
                    .Select(row => row.Path).ToArray();
                if (paths.Length == 0) paths = [favourite.Path];
                OpenContext(BrowseItem(FavouriteBrowseEntry(favourite)), paths, panel.Id);
                favouriteContextId = favourite.Id;
                favouriteContextPanel = panel.Id;
            }
            else favouriteKeyboardMenu = favourite.Id;
        }
        else if (index >= 0 && ImGui.IsKeyPressed(ImGuiKey.F2))
        {
            AskFavouriteName(entries[index].Parent, entries[index]);
        }
        else if (index >= 0 && entries[index].Group
            && ImGui.IsKeyPressed(ImGuiKey.Enter))
        {
            BrowseTo(panel, FavouriteLocations.Key(entries[index].Id), true);
        }
        else if (index >= 0 && entries[index].SavedSearch
            && ImGui.IsKeyPressed(ImGuiKey.Enter))
        {
            OpenSavedSearch(panel, entries[index].Id, false);
        }
        else if (index >= 0 && entries[index].SystemPlace && entries[index].Place is { } key
            && ImGui.IsKeyPressed(ImGuiKey.Enter))
        {
            OpenSystemPlace(panel, key, false);
        }
        else if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.C))
        {
            // Explorer semantics: Ctrl+C copies files, never the shortcut
            // objects themselves. Paste in Favourites later recreates links.
            FilesClipboard(entries.Where(e => e.Shortcut
                && view.FavouriteSelected.Contains(e.Id)).Select(e => e.Path).ToArray(),
                false);
        }
        else if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.V))
        {
            PasteFavouriteLinks(panel.FavouriteGroupId);
        }
        else if (ImGui.IsKeyPressed(ImGuiKey.Delete))
        {
            // Removes every selected entry in this list, then saves once.
            foreach (var e in entries.Where(e => view.FavouriteSelected.Contains(e.Id)))
                Settings.Favourites.Remove(e.Id);
            SaveFavourites();
        }
        else if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.A))
        {
            // Select all fills both sets, putting paths in Selected only for shortcuts.
            view.Selected.Clear();
            view.FavouriteSelected.Clear();
            foreach (var e in entries)
            {
                view.FavouriteSelected.Add(e.Id);
                if (e.Shortcut) view.Selected.Add(e.Path);
            }
        }
        else if (ImGui.IsKeyPressed(ImGuiKey.Backspace) || io.KeyAlt && ImGui.IsKeyPressed(ImGuiKey.UpArrow))
            GoUp(panel);
        else if (io.KeyAlt && ImGui.IsKeyPressed(ImGuiKey.LeftArrow)) GoBack(panel);
        else if (io.KeyAlt && ImGui.IsKeyPressed(ImGuiKey.RightArrow)) GoForward(panel);
        else if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.T))
        {
            // Ctrl+Shift+T reopens a tab; Ctrl+T opens a new one.
            if (io.KeyShift) ReopenFolderTab(panel);
            else NewFolderTab(panel);
        }
        else if (io.KeyCtrl && ImGui.IsKeyPressed(ImGuiKey.W)) CloseFolderTab(panel);
        else if (ImGui.IsKeyPressed(ImGuiKey.Enter))
            // Only shortcuts open as files; groups, saved searches and system
            // places have no real path to hand to the shell.
            foreach (var selected in entries.Where(e => e.Shortcut
                && view.Selected.Contains(e.Path)).Take(McpOpenLimit))
                OpenFileItem(FavouriteBrowseEntry(selected), panel.Id);
    }

    /// <summary>The owners of transient find results.</summary>
    static bool IsTransientResultOwner(string owner) => owner is QuickLocalInspectionOwner
        or QuickIndexedInspectionOwner or EverywhereInspectionOwner or LocalResultsInspectionOwner;
}
