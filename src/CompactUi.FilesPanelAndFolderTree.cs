using Microsoft.Data.Sqlite;
using ImGuiNET;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Principal;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private void DrawFilesPanel(PanelState p)
    {
        // EnsureFilesView runs first so the view and layout exist before FolderView.Of and FilesOf
        // read them; it runs again below to get the layout it returns.
        EnsureFilesView(p);
        var stamp = FolderView.Of(p);
        if (FolderViews.Sync(p, FilesOf(p).FolderViewSeen, Settings.FolderViews, Settings.RememberFolderViews))
        {
            // A remembered folder view that brings a different sort makes the cached column
            // context stale, so it is reset to 0 and rebuilt.
            if (p.SortColumn != stamp.Sort || p.SortDescending != stamp.Descending)
                FilesOf(p).ColumnsContext = 0;
            SaveLayout();
        }
        // The Recycle Bin, query results and favourite groups each draw their own list and return
        // early, so none of the folder listing, tree or status below applies to them.
        if (p.FilesLocation.IsRecycleBin)
        {
            if (!QueryNavigationKeys(p))
                DrawRecycleFiles(p);
            return;
        }
        if (p.FilesLocation.IsQuery)
        {
            if (!QueryNavigationKeys(p))
                DrawFilesQuery(p);
            return;
        }
        if (p.FavouriteGroupId.Length > 0)
        {
            DrawFavouriteFiles(p);
            return;
        }
        var view = FilesOf(p);
        if (p.Folder.Length > 0)
            foldersOnScreen.Add(p.Folder);
        // The listing is null while the folder is still being read, and carries an Error when
        // reading failed; every step below checks for both.
        var listing = session.GetVisibleFolder(p.Folder);
        RememberSuccessfulFolder(view, listing);
        // With "search below" on and a filter that is more than whitespace, the rows come from a
        // scan of the whole subtree instead of the folder itself.
        if (p.FilesBelow && FilterOf(p).Text.Trim().Length > 0)
            listing = BelowListing(p, view);
        var layout = EnsureFilesView(p);
        // Mouse buttons 4 and 5 are Back and Forward, Explorer's pair, and they
        // walk this panel's own destinations.
        if (ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows) && ImGui.IsMouseClicked((ImGuiMouseButton)3)) GoBack(p);
        else if (ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows) && ImGui.IsMouseClicked((ImGuiMouseButton)4)) GoForward(p);
        // DateTime.MaxValue asks about no time window; the call is made for what it updates on the
        // view.
        SelectionChangedSince(view, DateTime.MaxValue);
        // A pending selection is dropped once the user has selected anything outside it, so a late
        // listing never overrides a choice made by hand.
        if (view.SelectWhenListed.Length > 0 && !view.Selected.All(x => view.SelectWhenListed.Contains(x, StringComparer.OrdinalIgnoreCase)))
            view.SelectWhenListed = [];
        if (view.SelectWhenListed.Length > 0 && listing != null && listing.Error == null)
        {
            var here = listing.Entries.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var found = view.SelectWhenListed.Where(here.Contains).ToArray();
            // Only paths that are listed now are selected, and the anchor becomes the last of them
            // so Shift-range selection continues from there.
            if (found.Length > 0)
            {
                view.Selected.Clear();
                foreach (var path in found) view.Selected.Add(path);
                view.Anchor = found[^1];
            }
            // The request ends once every path has turned up, or when its deadline passes; until
            // then a later listing may still select the rest.
            if (found.Length == view.SelectWhenListed.Length || DateTime.UtcNow > view.SelectUntilUtc)
                view.SelectWhenListed = [];
        }
        // Selection follows its entries. Refreshing renumbers nothing, but a
        // filter change or a clipboard move can leave paths no longer listed.
        if (listing is { Error: null } && view.Selected.Count > 0)
        {
            var here = listing.Entries.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            view.Selected.RemoveWhere(s => !here.Contains(s));
        }
        // Always caught up, even while the selection anchors something, so an external
        // selection is never mistaken for a user's.
        view.SelectionSeen = SelectionStamp(view);
        // Without a good listing, a pending edit and the current edit are left alone, so an error
        // or a slow read does not cancel a rename.
        if (listing is { Error: null })
        {
            // A new item asks to be renamed once it appears; its request lapses at EditUntilUtc if
            // it never does.
            if (view.EditWhenListed.Length > 0 && listing.Entries.Any(e => e.Path.Equals(view.EditWhenListed, StringComparison.OrdinalIgnoreCase)))
            {
                BeginEdit(view, view.EditWhenListed, true);
                view.EditWhenListed = "";
            }
            else if (view.EditWhenListed.Length > 0 && DateTime.UtcNow > view.EditUntilUtc) view.EditWhenListed = "";
            // A rename finished, or was abandoned, when the entry is listed under a new name.
            if (view.Editing.Length > 0 && !listing.Entries.Any(e => e.Path.Equals(view.Editing, StringComparison.OrdinalIgnoreCase)))
                view.Editing = "";
        }
        var lineHeight = ImGui.GetTextLineHeightWithSpacing();
        // One line is kept free under both children for the status line drawn after them.
        var area = ImGui.GetContentRegionAvail() - new Vector2(0, lineHeight);
        var tree = layout.FilesTreeVisible == true;
        // The stored width is in unscaled units; S scales it, and the clamp keeps the tree at most
        // 55% of the area and always at least 1 pixel.
        var treeWidth = tree ? Math.Clamp(S(layout.FilesTreeWidth), 1F, Math.Max(1F, area.X * 0.55F)) : 0F;
        if (tree)
        {
            ImGui.BeginChild("files-tree", new Vector2(treeWidth, Math.Max(1F, area.Y)),
                ImGuiChildFlags.None, ImGuiWindowFlags.HorizontalScrollbar);
            DrawFolderTree(p, view);
            ImGui.EndChild();
            ImGui.SameLine(0, 0);
            // The 6-unit invisible button is the splitter grip; its width is taken off the list
            // child below so both fit the area.
            ImGui.InvisibleButton("tree-width", new Vector2(S(6), Math.Max(1F, area.Y)));
            Record("files.tree.split." + p.Id);
            var grip = ImGui.GetItemRectMin();
            ImGui.GetWindowDrawList().AddLine(new Vector2(grip.X + S(3), grip.Y), new Vector2(grip.X + S(3), grip.Y + area.Y), Palette.U(Palette.CardBorder));
            if (ImGui.IsItemHovered() || ImGui.IsItemActive()) ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeEW);
            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
                layout.FilesTreeWidth = Math.Clamp((treeWidth + ImGui.GetIO().MouseDelta.X) / scale, 64F, 800F);
            // The layout is saved once when the drag ends rather than on every frame of it.
            if (ImGui.IsItemDeactivated()) SaveLayout();
            ImGui.SameLine(0, 0);
        }
        ImGui.BeginChild("files-list", new Vector2(Math.Max(1F, area.X - treeWidth - (tree ? S(6) : 0)), Math.Max(1F, area.Y)),
            ImGuiChildFlags.None, ImGuiWindowFlags.HorizontalScrollbar);
        if (listing == null)
        {
            // An empty row set is still published while listing or on error, so anything reading
            // the rows never sees the last folder's.
            PublishFilesRows(p, [], false);
            TextDisabled(p.Folder.Length == 0 ? "Finding drives…" : "Listing…");
        }
        else if (listing.Error != null)
        {
            PublishFilesRows(p, [], false);
            EmptyNote(listing.Error, listing.Path);
            if (SmallButton("Retry")) session.Browser.Refresh(p.Folder);
            Record("files.retry." + p.Id);
        }
        else DrawFileList(p, view, listing);
        var start = ImGui.GetWindowPos();
        var end = start + ImGui.GetWindowSize();
        // The point near the bottom middle of the list child is recorded under this panel's id
        // alongside the other recorded controls.
        controls["files.listend." + p.Id] = new Vector2((start.X + end.X) / 2, end.Y - S(10));
        // A right-click on the empty space below the rows opens the folder's own menu.
        // A right-click on a row is another widget and asks for that row instead.
        if (ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows) && !ImGui.IsAnyItemHovered() &&
            ImGui.IsMouseClicked(ImGuiMouseButton.Right) && p.Folder.Length > 0)
        {
            // The background menu acts on the folder, so the selection is cleared and any
            // selection made from outside is cancelled first.
            CancelExternalSelection(view);
            view.Selected.Clear();
            // On the file system the Windows shell menu is shown instead when it is wanted;
            // otherwise, and for other locations, the panel's own menu opens.
            if (!p.FilesLocation.IsFileSystem || !WantsWindowsMenu([], p.Folder))
            {
                ForgetShellMenus();
                ImGui.OpenPopup("files-background");
            }
        }
        // A request from elsewhere, such as a key, opens the same menu; it is cleared at once so
        // it opens a single time.
        if (filesBackgroundRequest == p.Id)
        {
            filesBackgroundRequest = null;
            ForgetShellMenus();
            ImGui.OpenPopup("files-background");
        }
        DrawFilesBackgroundMenu(p);
        ImGui.EndChild();
        DropSpotHere(start, end, p.Folder);
        DrawFilesStatus(p, view, listing, CurrentFilesSelection(p).Select(e => e.Path).ToArray());
        // Keys are handled only when this panel holds the keyboard, so two visible Files panels
        // never both act on one key press.
        if (ActiveFilesPanel(p)) FilesKeys(p, view, listing);
    }

    private FolderListing BelowListing(PanelState p, FilesView view)
    {
        var folder = p.Folder;
        var query = FilterOf(p).Text.Trim();
        var key = CurrentFilesKey(p);
        // The key identifies the current folder and search; a new key cancels the scan still
        // running for the old one and starts another.
        if (view.BelowFor != key)
        {
            view.BelowCancel?.Cancel();
            view.BelowCancel?.Dispose();
            view.BelowCancel = new CancellationTokenSource();
            var token = view.BelowCancel.Token;
            view.BelowFor = key;
            // Clearing BelowReadyFor and Below keeps an earlier scan's result from showing against
            // the new key.
            view.BelowReadyFor = "";
            view.Below = null;
            // The first scan of a big tree takes a while; say so rather than sit blank.
            view.BelowSearching = true;
            // A cancelled scan writes nothing, so a slow, superseded scan cannot overwrite a
            // newer one's result.
            Run(() => DebouncedBelowAsync(view, key, folder, query, token));
        }
        // Until the scan for this key is ready, an empty listing is returned instead of null so
        // the list draws normally with no rows.
        return view.Below is { } below && view.BelowReadyFor == key
            ? below : new FolderListing(folder, [], DateTime.UtcNow, false);
    }

    private void DrawFilesStatus(PanelState p, FilesView view, FolderListing? listing, string[] selected)
    {
        if (listing == null || listing.Error != null)
        {
            // A blank line keeps the status line's height, so the layout does not jump while
            // listing or after an error.
            ImGui.Dummy(new Vector2(1F, ImGui.GetTextLineHeight()));
            return;
        }
        // What the list shows leaves out what the view filters keep back.
        var visible = Settings.ShowHiddenFiles
            ? listing.Entries : listing.Entries.Where(e => !e.Hidden).ToArray();
        var folders = visible.Count(e => e.IsDirectory);
        var files = visible.Length - folders;
        // Hidden counts the entries left out by the setting; with hidden files shown it is always
        // 0 and is not mentioned.
        var hidden = listing.Entries.Length - visible.Length;
        var status = $"{Count(folders)} folder{(folders == 1 ? "" : "s")} · {Count(files)} file{(files == 1 ? "" : "s")}"
            + (hidden > 0 ? " · " + Count(hidden) + " hidden" : "");
        var filter = FilterOf(p);
        if (FilesFilterActive(p))
            status = FilesFilteredCount(CurrentFilesRows(p).Length, visible.Length,
                p.FilesBelow && filter.Text.Trim().Length > 0,
                view.BelowSearching, view.BelowCapped);
        if (selected.Length > 0)
        {
            var picked = CurrentFilesSelection(p);
            // A folder's size is only as big as its last scan, so the total says
            // which of them are still unknown rather than guessing at zero.
            var sizes = session.Sizes.Get(p.Folder);
            long bytes = 0;
            var unknown = false;
            foreach (var e in picked)
            {
                // Files add their own size; a folder adds only a size from the last scan of this
                // folder, otherwise it marks the total as partly unknown.
                if (!e.IsDirectory) bytes += e.Bytes;
                else if (sizes is { } answer && answer.Folders.TryGetValue(e.Path, out var size))
                    bytes += size.Bytes;
                else unknown = true;
            }
            status += "   ·   " + Count(selected.Length) + " selected"
                + (bytes > 0 || !unknown ? ", " + Bytes(bytes) + (unknown ? " (some folders unknown)" : "") : "");
        }
        if (listing.LiveUpdates is { Length: > 0 } watching)
            TextColored(Palette.Warn, watching + " · " + status);
        else TextDisabled(status);
        Tip((listing.LiveUpdates is { Length: > 0 } note ? note + "\n" : "") +
            "Right-click an item or empty space for what you can do. Keys: Ctrl+C, Ctrl+X, Ctrl+V, Del, F2, F7 new folder, F5 copy and F6 move to the other panel, Backspace up.");
    }

    private void DrawFilesBackgroundMenu(PanelState p)
    {
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("files-background"))
        {
            var folder = p.Folder;
            var folderName = Paths.Name(folder).TrimEnd('\\');
            TextDisabled(folderName is { Length: > 0 } ? folderName : folder);
            Separator();
            // New folder and Paste are off while Frozen and in query results, which have no single
            // folder to write into.
            ImGui.BeginDisabled(Frozen || p.FilesLocation.IsQuery);
            if (ImGui.MenuItem("New folder", "F7")) FilesNewFolder(p);
            Record("files.newfolder." + p.Id);
            ImGui.EndDisabled();
            if (p.FilesLocation.IsFileSystem) DrawNewMenu(folder, p);
            ImGui.BeginDisabled(Frozen || p.FilesLocation.IsQuery);
            if (ImGui.MenuItem("Paste", "Ctrl+V")) FilesPaste(p);
            Record("files.paste." + p.Id);
            ImGui.EndDisabled();
            ImGui.BeginDisabled(Frozen);
            var history = Jobs?.History;
            if (ImGui.MenuItem(history?.NextUndo is { } toUndo ? "Undo " + toUndo.Label : "Undo",
                "Ctrl+Z", false, history?.NextUndo != null)) FilesUndo();
            Record("files.undo." + p.Id);
            Tip("Undoes BrariVo's latest rename, move, copy, Recycle Bin or new item, if nothing changed it since. Kept until BrariVo closes.");
            if (ImGui.MenuItem(history?.NextRedo is { } toRedo ? "Redo " + toRedo.Label : "Redo",
                "Ctrl+Y", false, history?.NextRedo != null)) FilesUndo(true);
            Record("files.redo." + p.Id);
            ImGui.EndDisabled();
            if (ImGui.MenuItem("Select all", "Ctrl+A"))
            {
                var filesView = FilesOf(p);
                CancelExternalSelection(filesView);
                filesView.Selected.Clear();
                // Select all takes the rows currently shown, so filtered-out entries stay
                // unselected.
                foreach (var entry in CurrentFilesRows(p)) filesView.Selected.Add(entry.Path);
            }
            Separator();
            DrawFilesSortMenu(p);
            if (ImGui.MenuItem("Refresh")) session.Browser.Refresh(folder);
            ImGui.BeginDisabled(p.FilesLocation.IsQuery);
            if (ImGui.MenuItem("Copy folder path")) Copy(folder);
            if (ImGui.MenuItem("Open terminal here")) Shell(_ => ShellActions.OpenTerminal(folder));
            if (ImGui.MenuItem("Open in default file manager")) Shell(_ => ShellActions.Open(folder));
            ImGui.EndDisabled();
            Separator();
            ImGui.BeginDisabled(p.FilesLocation.IsQuery);
            if (ImGui.MenuItem("Properties")) Shell(owner => ShellActions.Properties(owner, folder));
            ImGui.EndDisabled();
            if (p.FilesLocation.IsFileSystem) DrawWindowsMenu([], folder);
            EndPopup();
        }
        ImGui.PopFont();
    }

    // Keyboard for Files: what Explorer users reach for, within BrariVo's own keys.
    public bool FilesHasKeyboard
    {
        get
        {
            if (focusedPanel is not { } id || ActiveTab.Panel(id) is not { Kind: PanelKind.Files } p) return false;
            return ActiveFilesPanel(p);
        }
    }

    // Moves keyboard focus to the next or previous visible Files panel.
    public void CycleFilesPanel(bool back)
    {
        if (focusedPanel is not { } id || ActiveTab.Panel(id) is not { Kind: PanelKind.Files } p) return;
        var panels = WorkspaceLayout.VisibleFiles(ActiveTab);
        var index = Array.FindIndex(panels, x => x.Id == p.Id);
        // Adding panels.Length - 1 steps back without going negative: with 3 panels, from index 0
        // it goes to 2. If the focused panel is not among them, index is -1 and forward lands on
        // the first.
        if (panels.Length > 1) focusedPanel = panels[(index + (back ? panels.Length - 1 : 1)) % panels.Length].Id;
    }

    // Takes the keyboard if it's the focused panel and the one shown in its place, and no
    // text box, popup or dialog is.
    private bool ActiveFilesPanel(PanelState p) =>
        focusedPanel == p.Id &&
        WorkspaceLayout.LeafOf(ActiveTab.Layout, p.Id)?.ActivePanel == p.Id &&
        !ImGui.GetIO().WantTextInput && !ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId) &&
        !ActionDialogOpen;

    // The left strip: Favourites, then Places (This PC, the Recycle Bin and the listed
    // places that are not drives), then the drives and their nested tree.
    private void DrawFolderTree(PanelState p, FilesView view)
    {
        var rows = 0;
        view.TreeRows.Clear();
        view.TreeSeen.Clear();
        view.SweepRows.Clear();
        // The strip's rows stay out of keyboard navigation.
        ImGui.PushItemFlag(ImGuiItemFlags.NoNav, true);
        DrawFavouriteSidebar(p);
        TextDisabled("Places");
        DrawSystemPlaceShortcut(p, SystemPlaceKind.ThisPC);
        DrawSystemPlaceShortcut(p, SystemPlaceKind.RecycleBin);
        var drives = session.Browser.Get("");
        // The item flag pushed above is popped on this early return too, or ImGui's item flag
        // stack would be left unbalanced.
        if (drives == null)
        {
            TextDisabled("Finding drives…");
            ImGui.PopItemFlag();
            return;
        }
        // Entries with no capacity that are not drives are listed as places; drives follow under
        // their own heading.
        foreach (var entry in drives.Entries.Where(e => e.Capacity == null && !e.Drive))
            DrawPlaceShortcut(p, entry.Path, entry.Name, "place");
        TextDisabled("Drives");
        foreach (var entry in drives.Entries.Where(e => e.Drive)) TreeRow(p, view, entry.Path, entry.Name, 0, ref rows);
        ImGui.PopItemFlag();
        // A click on the tree gives it the keyboard.
        if (ImGui.IsWindowHovered() &&
            (ImGui.IsMouseClicked(ImGuiMouseButton.Left) || ImGui.IsMouseClicked(ImGuiMouseButton.Right)))
            view.TreeFocused = true;
        // Once the button is up and no sweep runs, a twisty press is over.
        if (!ImGui.IsMouseDown(ImGuiMouseButton.Left) && !view.SweepActive)
            view.TwistyPress = false;
        if (!view.SweepActive) return;
        // Escape or a right-click aborts: the tree goes back to how it was when the sweep began.
        if (ImGui.IsKeyPressed(ImGuiKey.Escape, false) || ImGui.IsMouseClicked(ImGuiMouseButton.Right))
        {
            // The saved sets exist only if the sweep recorded them; both are restored together so
            // the reveal's own rows stay known.
            if (view.SweepUndo != null)
            {
                view.Expanded.Clear(); view.Expanded.UnionWith(view.SweepUndo);
                view.AutoExpanded.Clear(); view.AutoExpanded.UnionWith(view.SweepUndoAuto!);
            }
            EndSweep(view);
            return;
        }
        // While the button is held the sweep follows the pointer; a closing sweep
        // closes the rows as it reaches them.
        if (ImGui.IsMouseDown(ImGuiMouseButton.Left))
        {
            view.SweepLastY = ContentY(ImGui.GetMousePos().Y);
            if (!view.SweepTarget) CloseSwept(p, view);
            return;
        }
        // On release, an opening sweep opens every row it passed.
        if (view.SweepTarget)
            foreach (var path in view.Swept)
                SetExpanded(p, view, path, true, recursive: view.SweepRecursive);
        EndSweep(view);
    }

    private static void EndSweep(FilesView view)
    {
        view.SweepActive = false;
        view.Swept.Clear();
        view.SweepUndo = view.SweepUndoAuto = null;
    }

    // Closes the rows at the sweep's level between the row it began on and the row
    // under the pointer.
    private void CloseSwept(PanelState p, FilesView view)
    {
        var rows = view.SweepRows;
        // The row the sweep began on; without it there is nothing to close.
        var from = rows.FindIndex(r => r.Level == view.SweepLevel && r.Path.Equals(view.SweepStart, StringComparison.OrdinalIgnoreCase));
        if (from < 0) return;
        var to = 0;
        while (to + 1 < rows.Count && rows[to + 1].Top <= view.SweepLastY) to++;
        for (var i = Math.Min(from, to); i <= Math.Max(from, to); i++)
        {
            var (path, level, _, target) = rows[i];
            // Only rows at the level the sweep began on close, and rows marked as targets are
            // skipped.
            if (level != view.SweepLevel || target) continue;
            // A row closes the first time the sweep reaches it, or again if it was opened since.
            if (view.Swept.Add(path) || view.Expanded.Contains(path))
                SetExpanded(p, view, path, false, recursive: view.SweepRecursive);
        }
    }

    // Scrolls so the row starting at the given point sits a third of the way down the child.
    private static void RevealRow(Vector2 start)
    {
        var top = start.Y - ImGui.GetWindowPos().Y + ImGui.GetScrollY();
        // The scroll never goes below 0, so a row near the top just shows at the top.
        ImGui.SetScrollY(Math.Max(0, top - ImGui.GetWindowHeight() * 0.3F));
    }

    // A screen-space y in the child's content space.
    private static float ContentY(float screenY)
        => screenY - ImGui.GetWindowPos().Y + ImGui.GetScrollY();

    // Opens or closes a row by hand, so it no longer counts as opened by a reveal.
    // "Recursive" also opens the folders beneath, up to three levels and 256 folders,
    // and closing takes the whole subtree away.
    private void SetExpanded(PanelState p, FilesView view, string path, bool open, bool recursive = false)
    {
        // A row changed by hand is no longer the reveal's, so a later reveal will not close it.
        view.AutoExpanded.Remove(path);
        if (!open)
        {
            view.Expanded.Remove(path);
            if (recursive)
            {
                view.Expanded.RemoveWhere(x => Paths.Under(x, path));
                view.AutoExpanded.RemoveWhere(x => Paths.Under(x, path));
            }
            return;
        }
        view.Expanded.Add(path);
        if (!recursive) return;
        var fresh = 0;
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((path, 0));
        // Breadth-first, so the 256-folder limit fills nearer levels first; folders not yet listed
        // are skipped rather than waited for.
        while (queue.Count > 0 && fresh < 256)
        {
            var (folder, depth) = queue.Dequeue();
            if (depth >= 3) continue;
            var listing = session.Browser.Get(folder);
            if (listing == null) continue;
            foreach (var child in listing.Entries.Where(e => e.IsDirectory && (Settings.ShowHiddenFiles || !e.Hidden)))
            {
                if (fresh >= 256)
                {
                    session.ReportMessage("Opened 256 folders; the rest stay closed.");
                    break;
                }
                view.Expanded.Add(child.Path);
                fresh++;
                queue.Enqueue((child.Path, depth + 1));
            }
        }
    }

    // Opens every ancestor of the folder the panel just moved to, and closes what the last
    // reveal opened that the destination no longer needs. Only what it opened itself goes:
    // rows opened by hand persist through it.
    private static void RevealInTree(FilesView view, string key)
    {
        var ancestors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (key.Length > 0)
            for (var a = key; a.Length > 0; a = Paths.Parent(a))
            {
                ancestors.Add(a);
                // The walk ends at the root, whose parent is itself, or when Parent gives an empty
                // path.
                if (Paths.Parent(a) == a) break;
            }
        // What the last jump opened there's no longer a reason for, goes back first.
        foreach (var path in view.AutoExpanded.Where(a => !ancestors.Contains(a)).ToArray())
        {
            view.AutoExpanded.Remove(path);
            view.Expanded.Remove(path);
        }
        // Ancestors that were closed are opened and marked as the reveal's own.
        foreach (var ancestor in ancestors)
            if (view.Expanded.Add(ancestor)) view.AutoExpanded.Add(ancestor);
    }
}
