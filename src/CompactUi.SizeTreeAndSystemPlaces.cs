/*
 * Draws a folder's size tree: a table of entries, biggest first inside each folder, whose folders
 * open and close per panel. It also draws the performance readout and the exploration status line.
 * It draws the This PC and Recycle Bin shortcuts, menus and favourite star, and the paging
 * controls above the process list. DrawSizeTree builds its rows from a cached parent-to-children
 * index and keeps each panel's open folders and last rows in sizeTrees. SizeTreeRows reads those
 * rows back between frames. The place helpers all end in OpenSystemPlace or AddPlaceFavourite.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Groups the snapshot's entries by parent path, ignoring case, with each group sorted by
    /// TotalBytes descending and ties broken by name. The index is rebuilt only when a different
    /// snapshot object arrives; it is compared by reference, so an equal but new snapshot still
    /// triggers a rebuild. Entries with an empty Parent, such as a root, belong to no group.
    /// </summary>
    private Dictionary<string, DiskEntry[]> SizeChildren(DiskSnapshot disk)
    {
        if (ReferenceEquals(disk, sizeIndexFrom)) return sizeChildren;
        sizeIndexFrom = disk;
        sizeChildren = disk.Entries.Where(e => e.Parent.Length > 0)
            .GroupBy(e => e.Parent, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g
                .OrderByDescending(e => e.TotalBytes).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToArray(),
                StringComparer.OrdinalIgnoreCase);
        return sizeChildren;
    }
    private string SizeTreeSummary()
    {
        var disk = SizeTreeDisk;
        // Each early return matches a state DrawSizeTree shows as a note, so the summary and the
        // panel agree.
        if (disk is null) return Frozen ? "paused before this folder was prepared" : "preparing…";
        if (disk.Root.Length == 0) return "no folder";
        var root = disk.Entries.FirstOrDefault(e => e.Path.Equals(disk.Root, StringComparison.OrdinalIgnoreCase));
        if (root is null) return "reading…";
        return Bytes(root.TotalBytes) + " in " + Paths.Name(disk.Root) + (disk.Status.Provisional ? " · partial" : "");
    }
    private unsafe void DrawSizeTree(PanelState p)
    {
        var disk = SizeTreeDisk;
        if (disk is null) { if (!Frozen && session.DiskSnapshot.Root.Length == 0) OpenFolderNote("Open a folder to see what fills it."); else EmptyNote(Frozen ? "Paused before this folder was prepared." : "Preparing this folder's view…"); return; }
        var root = disk.Entries.FirstOrDefault(e => e.Path.Equals(disk.Root, StringComparison.OrdinalIgnoreCase));
        if (root is null) { EmptyNote("Reading the folder…"); return; }
        var children = SizeChildren(disk);
        // Tree state is kept per panel id, so two panels on the same folder open and close folders
        // independently.
        if (!sizeTrees.TryGetValue(p.Id, out var state))
            sizeTrees[p.Id] = state = new SizeTreeState();
        // A new root starts over with only the root open. Clearing Focus here makes the focus
        // check below run again for the new root.
        if (!state.Root.Equals(disk.Root, StringComparison.OrdinalIgnoreCase)) { state.Root = disk.Root; state.Focus = ""; state.Open.Clear(); state.Open.Add(disk.Root); }
        if (!state.Focus.Equals(disk.Focus, StringComparison.OrdinalIgnoreCase))
        {
            state.Focus = disk.Focus;
            // Opens every folder from the focus up to the root so the focused entry is reachable.
            // For example, a focus of root\a\b adds root\a\b, root\a and root, then stops after
            // the root. A focus outside the root adds nothing.
            for (var f = disk.Focus; f.Length > 0 && Paths.Under(f, disk.Root); f = f.Equals(disk.Root, StringComparison.OrdinalIgnoreCase) ? "" : Paths.Parent(f)) state.Open.Add(f);
        }
        var rows = new List<(DiskEntry e, int depth, long parentTotal)>();
        // Builds rows depth-first in the order the table draws them. Each row carries the total of
        // the folder it sits in, so its share can be worked out later.
        void Walk(DiskEntry e, int depth, long parentTotal)
        {
            rows.Add((e, depth, parentTotal));
            // Entries with Id <= 0 are never walked. Closed folders get a row, but their contents
            // are not walked. Files are always walked.
            if (e.IsDirectory && !state.Open.Contains(e.Path)) return;
            if (children.TryGetValue(e.Path, out var kids))
                foreach (var k in kids)
                    if (k.Id > 0) Walk(k, depth + 1, e.TotalBytes);
            // The hidden count covers placeholder entries (Id <= 0), but not closed folders or
            // files, which have rows of their own.
            int hidden = (children.TryGetValue(e.Path, out var all) ? all.Count(k => k.Id <= 0) : 0);
            if (hidden > 0)
            {
                long plussed = all?.Where(k => k.Id <= 0).Sum(k => k.TotalBytes) ?? 0;
                // The bytes counted here differ from the hidden count: they include visible files.
                // The summary row's size can therefore exceed what the items it counts hold.
                long fold = all?.Where(k => k.Id > 0 && !k.IsDirectory).Sum(k => k.TotalBytes) ?? 0;
                // The summary row gets Id -1 and a name starting with "+ ". The draw loop relies
                // on both to treat it as a summary rather than a real entry. Its parent total is
                // the folder's, so its share reads against that folder.
                rows.Add((new DiskEntry(-1, System.IO.Path.Combine(e.Path, "\u27e8more\u27e9"), e.Path, $"+ {hidden:N0} more items inside", false, 0, null, 0, plussed + fold), depth + 1, e.TotalBytes));
            }
        }
        // Rows are saved on the panel state so SizeTreeRows can report what was last built.
        Walk(root, 0, root.TotalBytes); state.Rows = rows;
        // Its Copy table (and MCP's get_panel) gives the rows as drawn, an unknown size as null.
        OfferTable(p, ["Folder", "Size (bytes)", "Share %", "Files", "Path"], () => rows.Select(r => new object?[]
        {
            r.e.Name.Length > 0 ? r.e.Name : r.e.Path,
            r.e.IsUnscanned ? null : r.e.TotalBytes,
            r.e.IsUnscanned || r.parentTotal <= 0 ? null : r.e.TotalBytes * 100d / r.parentTotal,
            r.e.IsDirectory || r.e.Id <= 0 ? r.e.Files : 1,
            r.e.Id <= 0 ? null : r.e.Path
        }));
        // The table takes at least 50 pixels of height, or all the remaining room, so it can
        // scroll on its own with the header frozen.
        if (!ImGui.BeginTable("size-tree", 4, ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY, new Vector2(0, Math.Max(50, ImGui.GetContentRegionAvail().Y)))) return;
        try
        {
            ImGui.TableSetupColumn("Folder", ImGuiTableColumnFlags.WidthFixed, DataColumnWidth()); ImGui.TableSetupColumn("Size", ImGuiTableColumnFlags.WidthFixed, S(150f)); ImGui.TableSetupColumn("Share", ImGuiTableColumnFlags.WidthFixed, S(52f)); ImGui.TableSetupColumn("Files", ImGuiTableColumnFlags.WidthFixed, S(76f));
            ImGui.TableSetupScrollFreeze(0, 1);
            HeaderRow(new[] { "Biggest first, inside each folder. Click the arrow to open a folder.", "Everything inside, with a bar for its share of the folder it is in.", "Its share of the folder it is in.", "Files inside, at any depth." });
            var draw = ImGui.GetWindowDrawList(); float lh = ImGui.GetTextLineHeight();
            // The clipper is created through the native API and must be destroyed in the finally
            // below. It limits the work to the rows in view, while rows still holds the whole
            // tree.
            var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
            try
            {
                clipper.Begin(rows.Count);
                // Computed once per frame, at the first visible size cell, and reused for every
                // later row.
                float? shareColumnPosition = null;
                while (clipper.Step())
                    for (int i = clipper.DisplayStart; i < clipper.DisplayEnd; i++)
                    {
                        var (e, depth, parentTotal) = rows[i];
                        // A summary row is recognised by its non-positive Id together with its "+
                        // " name prefix.
                        bool more = e.Id <= 0 && e.Name.StartsWith("+ ", StringComparison.Ordinal);
                        bool hasKids = e.IsDirectory && !more;
                        // A folder can only toggle when the index has children for it. Empty
                        // folders draw no arrow.
                        bool expandable = hasKids && children.ContainsKey(e.Path);
                        bool open = expandable && state.Open.Contains(e.Path);
                        ImGui.TableNextRow();
                        ImGui.TableNextColumn();
                        var origin = ImGui.GetCursorScreenPos();
                        // Each depth level indents by 14 scaled units. The arrow sits at the
                        // indent and the label starts 16 units after it.
                        float indent = depth * S(14f), arrowAt = indent, textX = indent + S(16f);
                        string label = FitCell(e.Name.Length > 0 ? e.Name : e.Path, false, textX, true);
                        var item = more ? null : FileItem(e);
                        var link = item is null ? (LinkRef?)null : new(item.Key, null, e.Path, null, false, e.IsDirectory);
                        if (link is { } sizeRow) MarkTableRow(sizeRow);
                        ImGui.PushID(i);
                        // Summary rows have no item or link, so they can never be selected and
                        // never react to clicks.
                        bool selected = link is { } rowLink && (session.SelectedKey == item!.Key || IsSelectedRow(rowLink));
                        if (ImGui.Selectable("##row", selected, ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowDoubleClick | ImGuiSelectableFlags.AllowOverlap) && item is not null)
                        {
                            // A click inside the arrow's 16-unit strip toggles the folder. Any
                            // other single click selects the entry, and a double-click on a folder
                            // goes into it.
                            if (expandable && ImGui.GetIO().MousePos.X < origin.X + arrowAt + S(16f))
                            {
                                // Remove returns false when the folder was closed, and then the
                                // folder is added. This gives a toggle in a single step.
                                if (!state.Open.Remove(e.Path)) state.Open.Add(e.Path);
                            }
                            else if (hasKids && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                                LocatePath(e.Path, true);
                            else SelectEntry(e);
                        }
                        if (link is { } sizeContext) { HoverIf(sizeContext); RowContext(item); }
                        Tip(more ? "What the map's view leaves out of this folder, summed." : $"{e.Path}{(hasKids ? "\nDouble-click to go in." : "")}{(e.IsUnscanned ? "\nNot scanned: its size is not known." : "")}");
                        ImGui.PopID();
                        if (expandable) DrawIcon(draw, open ? Icon.Down : Icon.Forward, new Vector2(origin.X + arrowAt + S(6f), origin.Y + lh / 2f), S(8f), Palette.U(Palette.Muted));
                        // Records the screen positions of the arrow and the label, keyed by row
                        // index. Only rows the clipper draws this frame are refreshed.
                        controls["sizes.arrow." + i] = new(origin.X + arrowAt + S(6f), origin.Y + lh / 2f);
                        controls["sizes.row." + i] = new(origin.X + arrowAt + S(40f), origin.Y + lh / 2f);
                        draw.AddText(new Vector2(origin.X + textX, origin.Y), Palette.U(more ? Palette.Muted : hasKids ? Palette.Primary : Palette.Body), label);
                        if (ImGui.TableNextColumn())
                        {
                            shareColumnPosition ??= SizeShareColumnOffset();
                            // An unscanned entry shows a dash instead of a size, and no bar value.
                            if (e.IsUnscanned) SizeShareCell("—", null, parentTotal, shareColumnPosition.Value, true);
                            else SizeShareCell(Bytes(e.TotalBytes), e.TotalBytes, parentTotal, shareColumnPosition.Value);
                        }
                        // The share is rounded to whole percent. For example, 300 bytes inside a
                        // 1,200-byte folder shows 25%. A parent total of zero or less shows a dash
                        // and avoids dividing by zero.
                        ImGui.TableNextColumn(); if (e.IsUnscanned || parentTotal <= 0) TextDisabled("—"); else ImGui.TextUnformatted($"{e.TotalBytes * 100d / parentTotal:0}%");
                        // Folders and summary rows show their file count. A plain file always
                        // counts as one.
                        ImGui.TableNextColumn(); if (e.IsDirectory || more) ImGui.TextUnformatted(Count(e.Files)); else TextDisabled("1");
                    }
                clipper.End();
            }
            finally { clipper.Destroy(); }
        }
        finally { ImGui.EndTable(); }
    }
    /// <summary>
    /// Reports the rows the panel last built, or an empty array if that panel has never drawn a
    /// tree. Expandable is checked against sizeChildren, the index of the most recently indexed
    /// snapshot.
    /// </summary>
    internal (string Path, bool Expandable, bool Open)[] SizeTreeRows(string panelId) =>
        sizeTrees.TryGetValue(panelId, out var s)
            ? s.Rows.Select(r => (r.e.Path, r.e.IsDirectory && r.e.Id > 0 && sizeChildren.ContainsKey(r.e.Path), s.Open.Contains(r.e.Path))).ToArray()
            : [];
    private void ShareBar(double value, double max, float width)
    {
        var draw = ImGui.GetWindowDrawList(); var o = ImGui.GetCursorScreenPos(); float lh = ImGui.GetTextLineHeight();
        // The bar fills the band from 30% to 70% of the line height, centred on the text line.
        float mid = o.Y + lh * 0.3f, floor = o.Y + lh * 0.7f;
        draw.AddRectFilled(new(o.X, mid), new(o.X + width, floor), Palette.U(Palette.Track));
        if (value > 0 && max > 0)
            draw.AddRectFilled(new(o.X, mid), new(o.X + Math.Max(1f, width * (float)Math.Min(1d, value / max)), floor), Palette.U(Palette.Created));
        Bevel.Draw(draw, new(o.X, mid), new(o.X + width, floor), Relief.SoftSunken);
        // The drawing itself does not move the cursor. The Dummy reserves the space so the next
        // item lays out after the bar.
        ImGui.Dummy(new(width, lh));
    }
    /// <summary>
    /// The first matching condition wins, so opening, having no root, pausing and errors take
    /// priority over Freeze and the folder limit. Otherwise the scene's message is shown, or a
    /// waiting note if the scene has none.
    /// </summary>
    internal string ExplorationStatusText => session.Opening ? "Opening root" :
        session.Status.Root.Length == 0 ? "Open a folder to explore" :
        session.CancelRequested || !session.Watching ? "Discovery paused - Rescan to resume" :
        session.Status.Phase == "Error" ? "Discovery stopped after an error - Rescan to retry" :
        Frozen ? "Discovery held by Freeze" :
        session.ExplorationFolderCount >= 256 ? $"Folder limit reached ({256})" :
        scene?.ExplorationView?.Message ?? "Waiting for root metadata";
    private void OpenRoot(string root)
    {
        // Freeze blocks opening a new root. Selection is cleared before the asynchronous open so
        // nothing stays selected from the old tree.
        if (Frozen) return;
        ClearSelection();
        Run(() => session.OpenFolderAsync(root));
    }
    private void OpenRootInNewTab(string root, bool newWindow = false) => OpenFolderOperation(FolderOperation.Sizes, root, newWindow);
    private void DrawPerformance()
    {
        ImGui.SetNextItemWidth(145f * scale); string rate = Settings.FrameRateLimit == 0 ? "Unlimited" : $"{Settings.FrameRateLimit} FPS";
        if (BeginCombo("Refresh", rate))
        {
            // Zero stands for no limit. Choosing an entry stores it and calls Changed so the
            // setting is kept.
            foreach (int limit in new[] { 0, 15, 30, 60, 90, 120, 144, 165, 240 })
            { if (ImGui.Selectable(limit == 0 ? "Unlimited" : $"{limit} FPS", Settings.FrameRateLimit == limit)) { Settings.FrameRateLimit = limit; Changed(); } Record("performance.rate." + limit); }
            EndCombo();
        }
        // Record, like Tip below, refers to the item drawn just before it, here the combo.
        Record("performance.refresh");
        Tip("Rendered frame limit. Unlimited disables the frame cap and VSync. Collectors keep their sampling intervals.");
        Clipped(stats.Adapter, ImGui.GetContentRegionAvail().X); ImGui.TextUnformatted(Fit("Text " + UiFonts.Description, ImGui.GetContentRegionAvail().X));
        Tip("JetBrains Mono sets text throughout BrariVo. It ships in the fonts folder next to the app. BrariVo can also use an installed copy, Cascadia Mono or Consolas.");
        ImGui.TextUnformatted($"Frame {stats.FrameIntervalMilliseconds:0.00} ms / CPU {stats.FrameMilliseconds:0.00}");
        ImGui.TextUnformatted($"GPU {stats.GpuMilliseconds:0.00} ms / layout {scene?.LayoutMilliseconds ?? 0d:0.00}");
        ImGui.TextUnformatted($"{stats.VisibleInstances:N0} instances / {Bytes(stats.UploadBytes)} upload");
        TextDisabled($"Budget 100k / process pins 512");
        TextDisabled($"Process loss {session.ProcessSnapshot.LostEvents:N0} / network {session.NetworkSnapshot.LostEvents:N0}");
        if (SmallButton("Clear notice")) session.ClearMessage();
    }
    private static SystemPlaceKind? CurrentSystemPlace(PanelState panel) => panel.FilesLocation.Kind switch
    {
        FilesLocationKind.ThisPC => SystemPlaceKind.ThisPC,
        FilesLocationKind.RecycleBin => SystemPlaceKind.RecycleBin,
        _ => null
    };
    private void OpenSystemPlace(PanelState panel, SystemPlaceKind place, bool newTab = false)
    {
        // A new tab returns at once and leaves focus where it was. Browsing in place also moves
        // focus to this panel.
        if (newTab) { NewFolderTab(panel, FilesLocation.ForPlace(place)); return; }
        BrowseTo(panel, FilesLocation.ForPlace(place), true);
        focusedPanel = panel.Id;
    }
    private void AddPlaceFavourite(string parent, SystemPlaceKind place)
    {
        // AddPlace returning null means the favourite was not added. The user is told why and
        // nothing is saved.
        if (Settings.Favourites.AddPlace(parent, place) is null) session.ReportMessage("The group is unavailable or Favourites is full.");
        else SaveFavourites();
    }
    private void DrawSystemPlaceStar(PanelState panel)
    {
        if (CurrentSystemPlace(panel) is not { } place) return;
        // Only favourites directly under the root are checked. A copy of the place inside a group
        // does not light the star.
        var existing = Settings.Favourites.Children("root").FirstOrDefault(e => e.SystemPlace && e.Place == place);
        if (IconButton("folder-star", Icon.Star, existing is null ? "Add to favourites; right-click to choose a group" : "Remove from favourites; right-click to choose a group", hot: existing is not null))
        {
            if (existing is null) AddPlaceFavourite("root", place);
            else { Settings.Favourites.Remove(existing.Id); SaveFavourites(); }
        }
        Record($"files.star.{panel.Id}");
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) ImGui.OpenPopup("system-place-star");
        if (ImGui.BeginPopup("system-place-star")) { DrawAddPlaceFavouriteMenu(place); EndPopup(); }
    }
    private void DrawSystemPlaceMenu(PanelState panel, SystemPlaceKind place)
    {
        // The ID scope makes the shared popup name "system-place-menu" unique for each place and
        // for each menu or sidebar copy.
        ImGui.PushID("system-place-menu-" + place);
        if (ImGui.MenuItem(FavouriteLibrary.PlaceName(place), "", CurrentSystemPlace(panel) == place)) OpenSystemPlace(panel, place);
        Record($"files.place.menu.{place}.{panel.Id}");
        // A middle click on the item opens the place in a new folder tab.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Middle)) OpenSystemPlace(panel, place, true);
        DrawSystemPlaceContext(panel, place);
        ImGui.PopID();
    }
    private void DrawSystemPlaceShortcut(PanelState panel, SystemPlaceKind place)
    {
        ImGui.PushID("system-place-sidebar-" + place);
        // The icon takes a square one text line high. The Dummy holds its space before the label
        // is placed on the same line.
        float size = ImGui.GetTextLineHeight(); var origin = ImGui.GetCursorScreenPos(); ImGui.Dummy(new(size));
        DrawSystemPlaceIcon(origin, new(size), place); ImGui.SameLine(0, S(4)); if (ImGui.Selectable(FavouriteLibrary.PlaceName(place), CurrentSystemPlace(panel) == place)) OpenSystemPlace(panel, place);
        Record($"files.place.{place}.{panel.Id}"); if (ImGui.IsItemClicked(ImGuiMouseButton.Middle)) OpenSystemPlace(panel, place, true);
        DrawSystemPlaceContext(panel, place);
        ImGui.PopID();
    }
    private void DrawSystemPlaceContext(PanelState panel, SystemPlaceKind place)
    {
        // The context popup belongs to the item drawn just before this call, so it must be called
        // right after the menu item or selectable.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) ImGui.OpenPopup("system-place-menu");
        if (!ImGui.BeginPopup("system-place-menu")) return;
        if (ImGui.MenuItem("Open")) OpenSystemPlace(panel, place); if (ImGui.MenuItem("Open in new folder tab")) OpenSystemPlace(panel, place, true);
        // This entry appears only when there is another files panel to open the place in.
        if (OtherFiles(panel) is { } other && ImGui.MenuItem("Open in the other panel")) OpenSystemPlace(other, place);
        DrawAddPlaceFavouriteMenu(place); EndPopup();
    }
    private void DrawAddPlaceFavouriteMenu(SystemPlaceKind place)
    {
        // Record runs before the open check so the submenu is recorded even while it is closed.
        bool open = ImGui.BeginMenu("Add to favourites"); Record("context.favourite.place.open"); if (!open) return;
        if (ImGui.MenuItem("Favourites")) AddPlaceFavourite("root", place); Record($"context.favourite.place.{place}");
        DrawPlaceFavouriteDestinations("root", place);
        Separator();
        if (ImGui.MenuItem("New group…")) AskFavouriteName("root", null, "", false, place);
        EndMenu();
    }
    private void DrawPlaceFavouriteDestinations(string parent, SystemPlaceKind place)
    {
        // Walks the groups recursively, so every nested group becomes a submenu that offers "Add
        // here". The "##" id suffix keeps groups that share a name apart.
        foreach (var child in Settings.Favourites.Children(parent).Where(e => e.Group))
        {
            bool open = ImGui.BeginMenu($"{child.Name}##{child.Id}"); Record($"context.favourite.place.group.{child.Id}"); if (!open) continue;
            if (ImGui.MenuItem("Add here")) AddPlaceFavourite(child.Id, place); Record($"context.favourite.place.here.{child.Id}"); DrawPlaceFavouriteDestinations(child.Id, place);
            EndMenu();
        }
    }
    private void DrawSystemPlaceIcon(Vector2 at, Vector2 room, SystemPlaceKind place)
    {
        // The icon is drawn in the largest square that fits the room, centred, with line thickness
        // scaled to the square but never under one pixel.
        var draw = ImGui.GetWindowDrawList(); float side = Math.Min(room.X, room.Y), thickness = Math.Max(1, side * 0.055f);
        var offset = at + (room - new Vector2(side)) * 0.5f;
        // Maps coordinates in a unit square onto that drawing square, so the shapes below are
        // written as fractions of the side.
        Vector2 Point(float x, float y) => offset + new Vector2(x * side, y * side);
        uint color = Palette.U(Palette.Disk);
        if (place == SystemPlaceKind.ThisPC)
        {
            draw.AddRect(Point(.08f, .12f), Point(.92f, .70f), color, side * .03f, 0, thickness);
            draw.AddRectFilled(Point(.16f, .21f), Point(.84f, .60f), Palette.U(Palette.Field));
            draw.AddLine(Point(.5f, .7f), Point(.5f, .87f), color, thickness);
            draw.AddLine(Point(.26f, .89f), Point(.74f, .89f), color, thickness);
            return;
        }
        // Every place other than ThisPC gets these strokes: a lid line, a handle box, a tapering
        // body and two ribs.
        draw.AddLine(Point(.14f, .25f), Point(.86f, .25f), color, thickness);
        draw.AddLine(Point(.22f, .30f), Point(.29f, .90f), color, thickness);
        draw.AddLine(Point(.78f, .30f), Point(.71f, .90f), color, thickness);
        draw.AddLine(Point(.29f, .90f), Point(.71f, .90f), color, thickness);
        draw.AddRect(Point(.37f, .10f), Point(.63f, .24f), color, 0, 0, thickness);
        draw.AddLine(Point(.42f, .40f), Point(.44f, .77f), color, thickness);
        draw.AddLine(Point(.58f, .40f), Point(.56f, .77f), color, thickness);
    }
    /// <summary>
    /// A width of zero or less falls back to 240 before scaling.
    /// </summary>
    private float DataColumnWidth(float width = 0) => S(width > 0 ? width : 240f);
    private void PageControls(FilterDomain domain, long count, int visible)
    {
        var request = session.InvestigationRequest;
        // Processes and connections page separately, each with its own offset in the investigation
        // request.
        int offset = FilterDomain.Processes == domain ? request.ProcessOffset : request.ConnectionOffset;
        // Moves this domain's page, leaving the other domains where they are.
        void Page(int value) => session.SetInvestigation(FilterDomain.Processes == domain
            ? request with { ProcessOffset = value } : request with { ConnectionOffset = value });
        // Previous steps back one page but never goes below zero. Both buttons are disabled while
        // frozen.
        ImGui.BeginDisabled(Frozen || offset == 0); if (SmallButton("Previous")) Page(System.Math.Max(0, offset - request.PageSize)); ImGui.EndDisabled();
        // Shows the one-based range and the total. For example, an offset of 50 with 50 visible
        // out of 120 reads "51–100 / 120", and nothing visible reads "0–0".
        ImGui.SameLine(); ImGui.AlignTextToFramePadding(); TextDisabled($"{(visible == 0 ? 0 : offset + 1):N0}–{offset + visible:N0} / {count:N0}"); ImGui.SameLine();
        // Next stays enabled until the last visible row reaches the count. The new offset is not
        // clamped to the count.
        ImGui.BeginDisabled(Frozen || offset + visible >= count); if (SmallButton("Next")) Page(offset + request.PageSize); ImGui.EndDisabled();
        if (view.SourceResultsLimited) TextWrapped("Source capacity reached. Results are partial; what is selected and the tab's program take priority.");
    }
    /// <summary>
    /// The Menu key or Shift+F10 opens a context menu, ignoring key repeat and never while text is
    /// being typed.
    /// </summary>
    private bool ItemContextKey => !ImGui.GetIO().WantTextInput && (ImGui.IsKeyPressed(ImGuiKey.Menu, false) || ImGui.GetIO().KeyShift && ImGui.IsKeyPressed(ImGuiKey.F10, false));
    private void RowContext(SceneItem item)
    {
        RememberPreparedItemRow(item);
        // A row counts as current when it has keyboard focus, or when keyboard navigation is
        // hidden and it holds the selected item.
        bool selectedRow = ImGui.IsItemFocused() || !ImGui.GetIO().NavVisible && Selected?.Key == item.Key;
        // A right click always opens the menu. The keyboard shortcut acts only in the focused
        // panel, and only on its current row.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right) || ItemContextKey && offeringPanel == focusedPanel && selectedRow) OpenContext(item);
    }
    private void DrawProcesses()
    {
        PageControls(FilterDomain.Processes, view.Counts.Processes, view.Processes.Length);
        // Page controls are drawn first, so paging back stays possible even when this page is
        // empty.
        if (view.Processes.Length == 0) { EmptyResults("processes"); return; }
        ProcessTable("process-list", view.Processes);
    }
    /// <summary>
    /// Each sortable column receives the current sort field and direction. Process and Path pass
    /// zero to the width function, and the other columns get fixed base widths.
    /// </summary>
    internal static void SetupProcessColumns(FilterField f, bool d, Func<float, float> width)
    {
        SetupSortColumn("Process", FilterField.Name, f, d, width(0));
        SetupSortColumn("PID", FilterField.Pid, f, d, width(50), true);
        SetupSortColumn("CPU", FilterField.Cpu, f, d, width(58), true);
        SetupSortColumn("RAM", FilterField.Memory, f, d, width(80), true);
        SetupSortColumn("Status", FilterField.Status, f, d, width(68));
        SetupSortColumn("Path", FilterField.Path, f, d, width(0), matchesText: true);
    }
}
