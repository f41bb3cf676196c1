/*
 * Draws the header bar of one workspace panel in ImGui, and keeps the per-panel state behind it:
 * the panel's kind, its own inputs and which folder it reads. DrawPanelHeader picks a layout by
 * width and stacking: a narrow header, a tab strip, a row of stacked title buttons or one title.
 * It then draws the kind menu, the panel's inputs through DrawPanelInputs, a filter and a trailing
 * menu. That menu splits, stacks, restores, duplicates, exports and closes panels. TitleButton
 * draws each title tab and sets the shared dragPanel field when a drag starts, which later clicks
 * and closes check. Layout edits are followed by SaveLayout, and ScopePath resolves a panel's
 * folder from its Scope, the active tab's map folder, the selection and the session focus.
 */
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// <summary>A panel's header: its title or tabs, its own inputs, its filter and its menu.</summary>
    private void DrawPanelHeader(WorkspaceTab tab, LayoutNode leaf, PanelState panel, float width, bool wrapped)
    {
        // Files panels fall back to the narrow header only below 100 scaled pixels, and other
        // kinds below 180. At a scale of 1, a 150-wide Files panel keeps the full header, while a
        // 150-wide List panel goes narrow.
        var folders = panel.Kind == PanelKind.Files;
        if (width < S(folders ? 100f : 180f))
        {
            DrawNarrowPanelHeader(tab, leaf, panel, width);
            return;
        }

        // row is the scaled 22-pixel button height. rowHeight adds 6 pixels of padding and is also
        // the width reserved for the square trailing menu button.
        var row = MathF.Round(S(22f));
        var rowHeight = row + S(6f);
        // Only Files panels count header rows; other kinds use 0, so the filter test below and the
        // wrapped third row depend on it only for folders.
        var headerRows = folders ? FilesHeaderRows(panel) : 0;
        // Two header rows leave room to type; three would clamp both inputs to a sliver.
        var filterable = WorkspaceLayout.Filterable(panel.Kind) && (!folders || panel.FilesLocation.IsRecycleBin || headerRows < 3);
        // The tab strip is used when any panel in the leaf is a Files panel. It is also used when
        // there is more than one panel and any of them is Custom or has a title of its own.
        if (leaf.Panels.Any(id => tab.Panel(id)?.Kind == PanelKind.Files)
            || leaf.Panels.Count > 1 && leaf.Panels.Any(id => tab.Panel(id) is { } other && (other.Kind == PanelKind.Custom || other.Title.Length > 0)))
        {
            // The tab strip gets the whole header bar, minus the header's trailing buttons.
            var trailing = filterable ? S(34f) : S(6f);
            // Example: width 400, rowHeight 28 and a filter leave 400 - 12 - 28 - 34 = 326 for the
            // tabs. The result never drops below 22 scaled pixels.
            var tabsWidth = MathF.Max(S(22f), width - S(12f) - rowHeight - trailing);
            DrawFolderTabStrip(tab, leaf, panel, tabsWidth);
        }
        else if (leaf.Panels.Count > 1)
        {
            // Stacked panels show as tabs: clicking the selected one opens its kind menu,
            // clicking another selects it.
            for (var index = 0; index < leaf.Panels.Count; index++)
            {
                // Ids that resolve to no panel are skipped, but the index still counts them, so
                // leaf.Active stays a position in leaf.Panels.
                var item = tab.Panel(leaf.Panels[index]);
                if (item == null)
                {
                    continue;
                }

                // Passing stacked as true makes TitleButton draw the selected tab with its pressed
                // look even when it is not held.
                var selected = item.Id == panel.Id;
                if (index > 0)
                {
                    ImGui.SameLine(0f, S(2f));
                }

                if (TitleButton("t" + item.Id, Title(item.Kind), selected, item.Id, true, close: () => ClosePanel(item),
                    menu: () => DrawPanelTabMenu(leaf, item)))
                {
                    // TitleButton returns true only for a click that did not start a drag, so
                    // dropping a dragged tab neither opens the menu nor switches tabs.
                    if (selected)
                    {
                        ImGui.OpenPopup("kind-menu");
                    }
                    else
                    {
                        // Selecting another stacked panel only changes the leaf's active index;
                        // the layout is not saved here.
                        leaf.Active = index;
                    }
                }
            }
        }
        else if (TitleButton("title", PanelTitle(panel), true, panel.Id, false, PanelTitleLimit(panel, width)))
        {
            ImGui.OpenPopup("kind-menu");
        }
        Record("panel.title." + panel.Kind);

        // The body font is pushed whether or not the popup opens, and popped after it, so the push
        // and pop always stay paired.
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("kind-menu"))
        {
            TextDisabled("Show in this panel");
            // Picking a kind resets the panel through ChangeKind and persists the layout at once.
            KindItems(tab, panel, kind =>
            {
                ChangeKind(panel, kind);
                SaveLayout();
            });
            EndPopup();
        }
        ImGui.PopFont();

        ImGui.SameLine(0f, S(6f));
        // menuSpace is the width left after the title, minus the trailing menu button and its
        // 6-pixel gap. The inputs and the filter share it.
        var menuSpace = width - ImGui.GetCursorPosX() - rowHeight - S(6f);
        // A recycle-bin Files panel counts its own RecycleFilter text, and other panels count
        // their filter's IsActive. Either also counts when its filter input reports Active, which
        // widens the box.
        var filterActive = filterable
            && (panel.Kind == PanelKind.Files && panel.FilesLocation.IsRecycleBin
                ? panel.RecycleFilter.Length > 0 || FilterInputOf(panel).Active
                : FilterOf(panel).IsActive || FilterInputOf(panel).Active);
        // Unwrapped example with menuSpace 500: an idle filter is 500 × 0.17 = 85, clamped up to
        // 90, and an active one is 500 × 0.30 = 150. Below 260 unwrapped, or 90 wrapped, the box
        // shrinks to a square of row size. When wrapped, the width is min(menuSpace, 140 or 220).
        var filterWidth = !filterable ? 0f : wrapped
            ? (menuSpace < S(90f) ? row : MathF.Round(MathF.Min(menuSpace, filterActive ? S(220f) : S(140f))))
            : (menuSpace < S(260f) ? row : MathF.Round(filterActive
                ? Math.Clamp(menuSpace * 0.30f, S(110f), S(220f))
                : Math.Clamp(menuSpace * 0.17f, S(90f), S(140f))));

        if (!wrapped)
        {
            // Unwrapped inputs sit on the title row and get menuSpace less the filter and its
            // 8-pixel gap. Wrapped inputs are drawn on their own row at the end.
            DrawPanelInputs(tab, panel, menuSpace - (filterable ? filterWidth + S(8f) : 0f));
        }

        if (filterable)
        {
            ImGui.SameLine();
            // The filter is right-aligned so that it, the menu button and the gap between them end
            // at the panel's right edge.
            RightAligned(rowHeight + filterWidth + S(6f));
            // The header row is 28 scaled pixels tall, so a 22-pixel control is centred at y = (28
            // - 22) / 2 = 3.
            ImGui.SetCursorPosY((MathF.Round(S(28f)) - row) / 2f);
            if (panel.Kind == PanelKind.Files && panel.FilesLocation.IsRecycleBin)
            {
                DrawRecycleFilter(panel, filterWidth);
            }
            else
            {
                DrawPanelFilter(tab, panel, filterWidth);
            }
        }

        ImGui.SameLine();
        RightAligned(rowHeight);
        ImGui.SetCursorPosY((MathF.Round(S(28f)) - row) / 2f);
        if (IconButton("panel-menu", Icon.Dots, "Split, duplicate, close"))
        {
            ImGui.OpenPopup("panel-menu");
        }
        Record("panel.menu." + panel.Kind);
        Record("panel.menu." + panel.Kind + "." + panel.Id);

        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("panel-menu"))
        {
            if (panel.Kind == PanelKind.Files)
            {
                // A folder tab's own commands come first in its menu.
                if (ImGui.MenuItem("New folder tab", "Ctrl+T"))
                {
                    // New folder tab is only offered on Files panels, at the top of their menu.
                    NewFolderTab(panel);
                }
                Record("files.tabs.new." + panel.Id);
                if (ImGui.BeginMenu("Show in this panel"))
                {
                    KindItems(tab, panel, kind =>
                    {
                        ChangeKind(panel, kind);
                        SaveLayout();
                    });
                    EndMenu();
                }
                Separator();
            }
            // Add a panel beside this one, below it, or stacked with it as a tab.
            foreach (var (label, zone) in new[] { ("Split right", DockZone.Right), ("Split down", DockZone.Bottom), ("Add as tab", DockZone.Center) })
            {
                if (!ImGui.BeginMenu(label))
                {
                    continue;
                }

                // An item is enabled only while the tab allows more panels and another of that
                // kind. KindAllowed is checked only after a click, because of the short-circuit
                // &&.
                foreach (var kind in Enum.GetValues<PanelKind>().Where(WorkspaceLayout.Offered))
                {
                    if (ImGui.MenuItem(Title(kind), "", false, WorkspaceLayout.AllowsMore(tab) && WorkspaceLayout.AllowsAnother(tab, kind)) && KindAllowed(kind))
                    {
                        // TryAdd returns null when the layout has no room, and the user gets a
                        // message instead.
                        var added = WorkspaceLayout.TryAdd(tab, kind, panel.Id, zone);
                        if (added == null)
                        {
                            session.ReportMessage("This workspace has no room for another panel.");
                        }
                        else
                        {
                            // The new panel takes focus. A new FolderMap panel also starts the
                            // map's asynchronous activation through Run.
                            focusedPanel = added.Id;
                            SaveLayout();
                            if (added.Kind == PanelKind.FolderMap)
                            {
                                Run(() => session.ActivateMapAsync(tab));
                            }
                        }
                    }
                }
                EndMenu();
            }

            // Bring back a collapsed split.
            foreach (var hidden in tab.Layout.Leaves().Where(item => item.Collapsed))
            {
                // A split holds every window the user put in it: the row is named for
                // all of them, not for whichever one is selected.
                var names = string.Join(", ", hidden.Panels.Select(tab.Panel).OfType<PanelState>().Select(PanelTitle));
                // Text after "##" is hidden from the label and used as the ImGui id. Keying it on
                // the first panel id keeps two hidden panes with the same titles apart.
                if (ImGui.MenuItem("Restore hidden pane: " + names + "##" + hidden.Panels.FirstOrDefault()))
                {
                    hidden.Collapsed = false;
                    // A pane with no active panel clears the focus to an empty id.
                    focusedPanel = hidden.ActivePanel ?? "";
                    SaveLayout();
                }
                Record("panel.restore." + hidden.Panels.FirstOrDefault());
            }

            // Duplicate is disabled for FolderMap panels and when the tab is full. The layout is
            // saved only if Place reports the copy was placed to the right.
            if (ImGui.MenuItem("Duplicate", "", false, panel.Kind != PanelKind.FolderMap && WorkspaceLayout.AllowsMore(tab)))
            {
                var copy = WorkspaceLayout.CopyPanel(panel);
                if (WorkspaceLayout.Place(tab, copy, panel.Id, DockZone.Right))
                {
                    SaveLayout();
                }
            }

            Separator();
            if (panel.Kind == PanelKind.Custom)
            {
                DrawRecipeItems(panel);
                Separator();
            }
            DrawExportItems(panel);
            Separator();
            // For Files panels the labels read as folder-tab commands, with Ctrl+W as the shown
            // shortcut.
            if (ImGui.MenuItem(panel.Kind == PanelKind.Files ? "Close folder tab" : "Close panel", panel.Kind == PanelKind.Files ? "Ctrl+W" : ""))
            {
                ClosePanel(panel);
            }
            Record("panel.close." + panel.Kind);
            // Reopen is enabled only while HasClosedPanel is true.
            if (ImGui.MenuItem("Reopen closed panel", "", false, HasClosedPanel))
            {
                ReopenClosedPanel();
            }
            Record("panel.reopen");

            EndPopup();
        }
        ImGui.PopFont();

        // A wrapped header puts the panel's inputs on their own row, and the folder
        // toolbar on a third when the files header needs it.
        if (wrapped)
        {
            // wrappedRow is the 28-pixel header row. The inputs go on the second row at y = 28 +
            // (28 - 22) / 2 = 31, inset 6 pixels.
            var wrappedRow = MathF.Round(S(28f));
            ImGui.SetCursorPos(new Vector2(S(6f), wrappedRow + (wrappedRow - row) / 2f));
            DrawPanelInputs(tab, panel, width - S(12f));
            // The files toolbar needs three rows both before and after the inputs are drawn.
            // FilesHeaderRows is read again because drawing the inputs may change it.
            if (headerRows == 3 && FilesHeaderRows(panel) == 3)
            {
                // The third row starts at y = 2 × 28 + 3 = 59 scaled pixels.
                ImGui.SetCursorPos(new Vector2(S(6f), 2f * wrappedRow + (wrappedRow - row) / 2f));
                DrawFilesToolbar(tab, panel, width - S(12f));
            }
        }
    }

    /// <summary>
    /// One title-bar tab: the panel's name, the kind menu when it is the selected one, and
    /// drag to move. Returns true when clicked (the caller opens its menu).
    /// </summary>
    private bool TitleButton(string id, string text, bool active, string panelId, bool stacked, float maximumWidth = float.PositiveInfinity, bool kindMenu = true, string? hint = null, Action? close = null, Action? menu = null)
    {
        // The tab is one button row tall. Its width is the text plus 22 pixels of padding plus the
        // close area, capped at maximumWidth.
        var height = MathF.Round(S(22f));
        var lineHeight = ImGui.GetTextLineHeight();
        var closeWidth = close == null ? 0f : TabCloseWidth();
        UiFonts.Push(UiFonts.Strong);
        var textWidth = ImGui.CalcTextSize(text).X;
        var width = Math.Min(textWidth + S(22f) + closeWidth, maximumWidth);
        var origin = ImGui.GetCursorScreenPos();
        var max = origin + new Vector2(width, height);
        // The tab is two hit areas: its name to switch to it, and its × at the right rim.
        var clicked = ImGui.InvisibleButton(id, new Vector2(Math.Max(1f, width - closeWidth), height));
        var hovered = ImGui.IsItemHovered();
        var pressed = Pressed;
        // A middle click on the name is remembered here, then combined with one on the × below.
        var middle = ImGui.IsItemClicked(ImGuiMouseButton.Middle);
        if (close != null)
        {
            Record("panel.tab." + panelId);
        }
        // Right-click opens a popup whose id includes the tab id. The popup is drawn later in this
        // same call.
        if (menu != null && ImGui.IsItemClicked(ImGuiMouseButton.Right))
        {
            ImGui.OpenPopup("tab-menu" + id);
        }
        // Dragging the held tab past a small threshold starts moving the panel.
        if (ImGui.IsItemActive() && dragPanel == null && ImGui.IsMouseDragging(ImGuiMouseButton.Left, S(6f)))
        {
            dragPanel = panelId;
        }

        // When the tab is narrower than its full text, the tooltip starts with the full name.
        Tip(hint ?? ((textWidth + S(22f) + closeWidth > width ? text + "\n" : "")
            + "Click to change what this panel shows. Drag to move it: drop on an edge to split, in the middle to stack as tabs."
            + (close != null ? " Middle-click closes it; right-click for more." : "")));
        var hoverClose = false;
        var clickClose = false;
        if (close != null)
        {
            // The × button is placed over the rightmost closeWidth pixels of the same row.
            ImGui.SetCursorScreenPos(new Vector2(max.X - closeWidth, origin.Y));
            clickClose = ImGui.InvisibleButton(id + "-close", new Vector2(closeWidth, height));
            // A middle click on the × closes the tab too.
            middle |= ImGui.IsItemClicked(ImGuiMouseButton.Middle);
            hoverClose = ImGui.IsItemHovered();
            Record("panel.tab.close." + panelId);
            Tip("Close this tab");
        }

        // Operator precedence makes this (pressed with no drag) or (active and stacked). The
        // selected stacked tab therefore always looks pressed.
        var pressLook = pressed && dragPanel == null || active && stacked;
        var list = ImGui.GetWindowDrawList();
        if (close != null)
        {
            // Closable tabs use TabLook for their whole look. Other tabs draw sunken when pressed,
            // raised when hovered, and nothing otherwise.
            TabLook.Draw(list, origin, max, active, hovered || hoverClose);
        }
        else if (pressLook)
        {
            list.AddRectFilled(origin, max, Palette.U(Palette.Card));
            Bevel.Draw(list, origin, max, Relief.SoftSunken);
        }
        else if (hovered)
        {
            list.AddRectFilled(origin, max, Palette.U(Palette.Hover));
            Bevel.Draw(list, origin, max, Relief.SoftRaised);
        }

        // Pressed non-closable tabs shift their text and arrow by one bevel line, so they look
        // pushed in.
        var pressedNudge = pressLook && close == null ? new Vector2(Bevel.Line) : Vector2.Zero;
        // The text stops 17 pixels before the × area when the drop arrow is drawn, and 5 pixels
        // before it otherwise.
        var textRight = max.X - closeWidth - S(active && kindMenu ? 17f : 5f);
        // Example: a 120-wide text in a tab capped at 100, with no close button and the kind
        // arrow, gives textRight = origin + 83. 120 > 78, so the text is clipped at 83 minus the
        // ellipsis width and "…" is drawn there.
        var clipText = textWidth > textRight - origin.X - S(5f);
        var ellipsis = clipText ? ImGui.CalcTextSize("…").X : 0f;
        var ink = Palette.U(close != null ? TabLook.Ink(active, hovered || hoverClose) : active ? Palette.Primary : Palette.Muted);
        list.PushClipRect(origin, new Vector2(Math.Max(origin.X, textRight - ellipsis), max.Y), true);
        list.AddText(new Vector2(origin.X + S(5f), origin.Y + (height - lineHeight) / 2f) + pressedNudge, ink, text);
        list.PopClipRect();
        if (clipText)
        {
            list.AddText(new Vector2(textRight - ellipsis, origin.Y + (height - lineHeight) / 2f) + pressedNudge, ink, "…");
        }

        ImGui.PopFont();
        if (active && kindMenu)
        {
            DrawIcon(list, Icon.Down, new Vector2(max.X - closeWidth - S(9f), origin.Y + height / 2f) + pressedNudge, S(9f),
                Palette.U(close != null ? TabLook.Ink(false, hovered) : Palette.Muted));
        }

        if (close != null)
        {
            DrawIcon(list, Icon.Close, new Vector2(max.X - closeWidth / 2f, origin.Y + height / 2f), S(9f),
                Palette.U(TabLook.CloseInk(hoverClose)));
        }
        if (close != null)
        {
            // The two invisible buttons moved the cursor piecewise. Resetting it and adding a
            // full-size Dummy makes the whole tab one layout item, so a following SameLine lands
            // after it.
            ImGui.SetCursorScreenPos(origin);
            ImGui.Dummy(new Vector2(width, height));
        }

        if (menu != null)
        {
            // The context menu draws in the body font, and the push and pop stay paired whether or
            // not it is open.
            UiFonts.Push(UiFonts.Body);
            if (ImGui.BeginPopup("tab-menu" + id))
            {
                menu();
                EndPopup();
            }
            ImGui.PopFont();
        }

        // A middle click that also moved the cursor is a drag, not a close.
        if (close != null && (clickClose || middle) && dragPanel == null)
        {
            close();
            return false;
        }

        return clicked && dragPanel == null;
    }

    /// <summary>Point a panel at another kind.</summary>
    private void ChangeKind(PanelState panel, PanelKind kind)
    {
        // Choosing the current kind again keeps all of its settings.
        if (panel.Kind == kind)
        {
            return;
        }

        // The map panel's folder is read before this panel is changed. A new FolderMap panel with
        // no folder of its own can then start on it.
        var shown = ActiveTab.MapPanel?.Folder ?? "";
        panel.Kind = kind;
        // Link, span, bindings, target and the files-below flag belong to the old kind, so they
        // are cleared, and the panel follows the tab again.
        panel.Link = "";
        panel.LongSpan = false;
        panel.FilesBelow = false;
        panel.Bindings.Clear();
        panel.Target = null;
        panel.FollowTab = true;
        // Each kind restarts on the thing it is about: a new Details panel shows the
        // selection, not whichever mode the kind it came from was left in.
        panel.DetailsOf = DetailsMode.Selection;
        // Activity, Composition and Timeline start on the tab's map folder, and every other kind
        // on the whole open folder.
        panel.Scope = kind is PanelKind.Activity or PanelKind.Composition or PanelKind.Timeline
            ? PanelScope.MapFolder
            : PanelScope.OpenFolder;
        panel.TimelineOf = TimelineMode.Folders;
        if (kind == PanelKind.FolderMap)
        {
            if (panel.Folder.Length == 0)
            {
                panel.Folder = shown;
            }
            // A FolderMap panel keeps its folder when it has one and starts map activation
            // asynchronously.
            Run(() => session.ActivateMapAsync(ActiveTab));
            return;
        }

        if (kind == PanelKind.Files)
        {
            // A Files panel opens where the map is focused, or at the map folder when nothing is
            // focused.
            panel.Folder = MapFocusFolder();
            return;
        }

        // Scope was just set to MapFolder or OpenFolder, so this clears Folder for every remaining
        // kind.
        panel.Folder = panel.Scope == PanelScope.Fixed ? panel.Folder : "";
    }

    /// <summary>The inputs that belong to a panel's own job, after its kind: none for the
    /// kinds with nothing of their own to choose.</summary>
    private void DrawPanelInputs(WorkspaceTab tab, PanelState p, float room)
    {
        switch (p.Kind)
        {
            default:
                return;
            case PanelKind.FolderMap:
                DiskStatus status = session.Status;
                // A scan counts as cancelled only when the map is not opening and has a root, and
                // either a cancel was requested or the phase reads "Cancelled".
                var cancelled = !session.Opening && status.Root.Length > 0 && (session.CancelRequested || status.Phase == "Cancelled");
                var activity = session.Opening ? "opening" : cancelled ? "paused" : status.Phase.ToLowerInvariant();
                // The state text shows only for a panel with a folder that is not plainly live.
                // For example, a provisional live scan shows "live · partial".
                var state = p.Folder.Length != 0 && (activity != "live" || status.Provisional)
                    ? activity + (status.Provisional && !cancelled ? " · partial" : "") : "";
                var root = MapHost(p, state);
                // step is one icon button plus its 2-pixel gap, and is used to take the side
                // buttons out of the address bar's width.
                var step = MathF.Round(S(22f)) + S(2f);
                // up + folder + this control + paste — four pushes the box below the panel's minimum.
                var two = room > S(200f);
                var three = room > S(160f);
                if (two)
                {
                    // Up is enabled only when the shown path is non-empty and differs, ignoring
                    // case, from the map's own folder, so it stays inside the map folder.
                    var up = root.Path.Length > 0 && !root.Path.Equals(p.Folder, StringComparison.OrdinalIgnoreCase);
                    if (IconButton("map-up", Icon.Up, "Up one folder inside this map's folder", up && !Frozen))
                    {
                        Navigate(Paths.Parent(root.Path));
                    }

                    Record("map.up");
                    ImGui.SameLine(0f, S(2f));
                }
                // Example: room 300 with both extras gives 300 - 24 × 3 - 2 = 226 for the address
                // bar. The folder button is always counted, and the bar is never narrower than 60.
                DrawAddressBar(root, Math.Max(S(60f), room - step * ((two ? 1 : 0) + (three ? 1 : 0) + 1) - S(2f)));
                if (three)
                {
                    ImGui.SameLine(0f, S(2f));
                    AddressPaste(root);
                }
                ImGui.SameLine(0f, S(2f));
                // The tooltip starts with the folder, the counts and the scan depth. Error and gap
                // counts and the last error are added only when present.
                var detail = p.Folder.Length > 0 && status.Root.Length > 0
                    ? $"{p.Folder}\n{status.Entries:N0} entries · {status.Files:N0} files · {Bytes(status.Bytes)} · {(status.ProcessPathsOnly ? "only where programs live" : "every folder")} · {activity}" + (status.Errors > 0 || status.Overflows > 0 ? $"\n{status.Errors:N0} errors · {status.Overflows:N0} gaps" : "") + (status.Error is { } error ? "\n" + error : "") + "\n"
                    : "";
                var detailEnd = detail;
                if (IconButton("map-folder", Icon.Down, detailEnd + "This map's folder: the tab's other panels use it. Open another or a recent one, rescan, pause or resume watching, or change how deep it scans.", true))
                {
                    ImGui.OpenPopup("map-folder-menu");
                }
                Record("map.folder");
                UiFonts.Push(UiFonts.Body);
                if (ImGui.BeginPopup("map-folder-menu"))
                {
                    // The whole menu is disabled while Frozen, and EndDisabled runs before
                    // EndPopup, so the pair always closes inside the popup.
                    ImGui.BeginDisabled(Frozen);
                    if (ImGui.MenuItem("Open folder…", "Ctrl+O"))
                    {
                        chooseFolder();
                    }
                    Record("disk.browse");
                    if (ImGui.BeginMenu("Recent", Settings.RecentFolders.Length != 0))
                    {
                        // A non-null result is stored as the new recent list and saved.
                        var recent = RecentFolderRows(Settings.RecentFolders, OpenRoot, null, "map.recent-clear");
                        if (recent != null)
                        {
                            Settings.RecentFolders = recent;
                            SaveLayout();
                        }
                        EndMenu();
                    }
                    Separator();
                    if (ImGui.MenuItem("Rescan", null, false, p.Folder.Length > 0))
                    {
                        Run(session.RescanAsync);
                    }
                    Record("map.rescan");
                    Tip("Reads this map's folder again and keeps watching it.");
                    // Resume is offered when the scan was paused, or when there is no root and
                    // nothing is opening; otherwise Pause is offered.
                    if (cancelled || status.Root.Length == 0 && !session.Opening)
                    {
                        if (ImGui.MenuItem("Resume watching", null, false, p.Folder.Length > 0))
                        {
                            Run(session.RescanAsync);
                        }
                        Record("map.resume");
                        Tip("Scans this map's folder again and watches it for changes.");
                    }
                    else
                    {
                        if (ImGui.MenuItem("Pause watching"))
                        {
                            // CancelScan runs on the thread pool, and the resulting task is handed
                            // to Run.
                            Run(() => Task.Run(session.CancelScan));
                        }
                        Record("map.pause");
                        Tip("Stops scanning and watching this map's folder; the map keeps what it shows. Resume reads it again.");
                    }

                    var pathsOnly = session.ProcessPathsOnly(p.ScanMode);
                    // The BeginMenu result is kept, so that Record runs for the menu whether or
                    // not it is open.
                    var opened = ImGui.BeginMenu("Scan depth", p.Folder.Length > 0);
                    Record("map.scan");
                    if (opened)
                    {
                        ScanModeItem(MapScanMode.Full, "Every folder", !pathsOnly);
                        ScanModeItem(MapScanMode.ProcessPaths, "Only where programs live", pathsOnly);
                        Tip("How deep this map scans its folder. Every folder is the default. Only where programs live follows running programs' folders and the folder you go into, and skims the rest: quicker on a huge folder, but its sizes are partial. Each depth keeps its own cache.");
                        EndMenu();
                    }
                    ImGui.EndDisabled();
                    EndPopup();
                }
                ImGui.PopFont();
                return;
            case PanelKind.Composition:
                DrawScopeInputs(p, room);
                return;
            case PanelKind.Timeline:
                DrawTimelineInputs(tab, p, room);
                return;
            case PanelKind.Files:
                DrawFilesInputs(p, room);
                return;
            case PanelKind.World:
                // This one has no folder to follow: its own app box, or what the tab is about.
                const float mix = 8f;
                // The app box gets the room left after the segmented span control and two 8-pixel
                // gaps, capped at 260 and never below 60 scaled pixels.
                var spans = SegmentWidth(WorldSpans) + S(mix);
                AppInput(tab, p, Math.Max(S(60f), Math.Min(room - spans - S(mix), S(260f))));
                ImGui.SameLine(0f, S(mix));
                var span = Segmented("world-span", WorldSpans, p.LongSpan ? 1 : 0,
                    new[]
                    {
                        "Connections open now, for the program on the left",
                        "Every country this PC talked to today, since midnight, for every program; kept between runs"
                    }, true, "world.span");
                // Segment 1 is the long span. The layout is saved only when the choice actually
                // changes.
                if (span != (p.LongSpan ? 1 : 0))
                {
                    p.LongSpan = span == 1;
                    SaveLayout();
                }
                return;
            case PanelKind.Events:
                const float logMix = 8f;
                var switchWidth = ChoiceWidth("", LogShowLabels) + S(logMix);
                // The show switch appears only if the app box still gets more than 140 scaled
                // pixels. Otherwise the app box takes the whole room.
                var fits = room - switchWidth > S(140f);
                AppInput(tab, p, fits ? room - switchWidth : room);
                if (fits)
                {
                    ImGui.SameLine(0f, S(logMix));
                    LogShowSwitch(p);
                    // The ids of Events panels whose switch was drawn in the header are collected
                    // in logSwitchInHeader.
                    logSwitchInHeader.Add(p.Id);
                }
                return;
            case PanelKind.Details:
                // The item selected, or one program in the same box as the tab's own.
                if (p.DetailsOf == DetailsMode.Selection)
                {
                    if (Field("app", "The selection", Math.Min(room, S(180f)), Palette.Muted, null,
                            "Shows what you click on the map or in any list; with nothing selected, the program this tab is about. Click to show one program here instead."))
                    {
                        ImGui.OpenPopup("input-app-menu");
                    }
                    Record("panel.app." + p.Kind);
                    Record("panel.app." + p.Id);
                    DrawAppMenu(tab, p, "");
                    return;
                }

                AppInput(tab, p, Math.Min(room, S(280f)));
                // The note is added only when a program is set and room exceeds 350. It gets what
                // is left past 320 pixels.
                if (PanelInputs.AppOf(tab, p) != null && room > S(350f))
                {
                    ImGui.SameLine(0f, S(8f));
                    Sentence("and everything it starts", Palette.Muted, room - S(320f));
                }
                return;
            case PanelKind.List:
                DrawListInputs(tab, p, room);
                return;
            case PanelKind.Performance:
                DrawPerformanceInputs(p, room);
                return;
            case PanelKind.Custom:
                DrawCustomInputs(p, room);
                return;
        }
    }

    /// <summary>
    /// The map panel's folder; the tab's other panels follow it. Empty before the first
    /// folder opens.
    /// </summary>
    private static string MapFolder(WorkspaceTab tab) => tab.MapPanel?.Folder ?? "";

    /// <summary>The folder a panel reads from, by its scope.</summary>
    private string ScopePath(PanelState p)
    {
        var map = MapFolder(ActiveTab);
        // Example: with Selection scope and a selected file under the map folder, the file's
        // parent folder is returned, and a selected folder is returned itself. A process, a
        // network item or a path outside the map falls back to the session focus, then to the map
        // folder.
        return p.Scope switch
        {
            PanelScope.OpenFolder => map,
            PanelScope.Selection => Selected is { IsProcess: false, IsNetwork: false } item && item.Path.Length > 0 && Paths.Under(item.Path, map)
                ? item.IsDirectory ? item.Path : Paths.Parent(item.Path)
                : session.Focus.Length > 0 ? session.Focus : map,
            PanelScope.Fixed => p.Folder.Length > 0 ? p.Folder : map,
            _ => session.Focus.Length > 0 ? session.Focus : map
        };
    }

    /// <summary>What a scoped panel shows in its folder box, and what its title is about.</summary>
    private string ScopeLabel(PanelState p)
    {
        // An empty path shows as "no folder", and the label adds the tab or selection marker for
        // those two scopes.
        var path = ScopePath(p);
        var shown = path.Length == 0 ? "no folder" : path;
        return p.Scope switch
        {
            PanelScope.MapFolder => "Tab: " + shown,
            PanelScope.Selection => shown + "  (selection)",
            _ => shown
        };
    }

    private string ScopeExplain(PanelState p) => p.Scope switch
    {
        PanelScope.OpenFolder => "Currently this tab's whole map folder.",
        PanelScope.Selection => "Currently the selected folder.",
        PanelScope.Fixed => "Currently pinned to one folder.",
        _ => "Currently same as the tab: the folder its map is in."
    };

    /// <summary>Which folder a scoped panel shows.</summary>
    private void DrawScopeMenu(PanelState p)
    {
        // Each scope choice is saved the moment it is picked.
        void Scope(PanelScope scope)
        {
            p.Scope = scope;
            SaveLayout();
        }

        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("scope-menu"))
        {
            if (ImGui.Selectable("Same as the tab", p.Scope == PanelScope.MapFolder))
            {
                Scope(PanelScope.MapFolder);
            }
            Record("panel.scope.follow");
            Tip("The folder this tab's map is in; it changes when the map goes into another folder.");

            Separator();
            if (ImGui.Selectable("Selected folder", p.Scope == PanelScope.Selection))
            {
                Scope(PanelScope.Selection);
            }
            if (ImGui.Selectable("This tab's whole map folder", p.Scope == PanelScope.OpenFolder))
            {
                Scope(PanelScope.OpenFolder);
            }
            // Pin records the folder the panel shows right now. It is checked only when the panel
            // is already pinned to that same folder, and disabled when there is no folder.
            var now = ScopePath(p);
            if (ImGui.Selectable("Pin to " + (now.Length > 0 ? Paths.Name(now) : "this folder"),
                    p.Scope == PanelScope.Fixed && p.Folder == now, now.Length > 0 ? ImGuiSelectableFlags.None : ImGuiSelectableFlags.Disabled))
            {
                p.Scope = PanelScope.Fixed;
                p.Folder = now;
                SaveLayout();
            }
            Tip("Keep this panel on the current folder even when the map moves.");
            EndPopup();
        }
        ImGui.PopFont();
    }

    /// <summary>The folder the map shows, or the map folder when the map shows nothing.</summary>
    private string MapFocusFolder()
    {
        // The session focus wins whenever it is non-empty, which matches the fallback in
        // ScopePath.
        var map = MapFolder(ActiveTab);
        return session.Focus.Length > 0 ? session.Focus : map;
    }

    /// <summary>
    /// Returns the drawn width of the app box, so callers can place what follows it.
    /// </summary>
    private float AppInput(WorkspaceTab tab, PanelState p, float width, bool ellipsizeEnd = false)
    {
        var inherited = PanelInputs.AppOf(tab, p);
        // The label shown when no program is set depends on the kind, and on the list mode for
        // List panels.
        var everything = p.Kind switch
        {
            PanelKind.Events => "Whole open folder",
            PanelKind.List => p.ListOf switch
            {
                ListMode.Connections => "All connections",
                ListMode.Ports => "All open ports",
                _ => "All programs"
            },
            PanelKind.Details => "Choose a program",
            _ => "All processes"
        };
        // For kinds that cover a program and what it starts, the label reads "Family of " plus the
        // program's label.
        var label = inherited == null ? everything
            : p.Kind is PanelKind.Lifetimes or PanelKind.Events or PanelKind.List or PanelKind.Timeline or PanelKind.World
                ? "Family of " + inherited.Label : inherited.Label;
        // A panel that follows the tab is prefixed with "Tab: ". With no program, Details shows
        // "no program" and other kinds show "everything".
        var shown = p.FollowTab ? "Tab: " + (inherited == null ? p.Kind == PanelKind.Details ? "no program" : "everything" : label) : label;
        // A program chosen for this panel only uses the watch colours, an inherited program uses
        // Primary, and no program uses Muted.
        var color = inherited != null && !p.FollowTab ? Palette.WatchText
            : inherited != null ? Palette.Primary
            : Palette.Muted;
        if (Field("app", shown, Math.Max(S(60f), width), color,
            inherited != null && !p.FollowTab ? Palette.Watched : null,
            p.FollowTab
                ? "Shows what this tab is about, chosen in the tab bar. Click to pick a program for this panel only."
                : "This panel's own program; what the tab is about does not change it. Click to go back to the tab's or pick another.",
            null, null, ellipsizeEnd))
        {
            ImGui.OpenPopup("input-app-menu");
        }

        // The field's size is read right after it is drawn, since GetItemRectSize refers to the
        // last item. Later widgets would change that item.
        var size = ImGui.GetItemRectSize();
        Record("panel.app." + p.Kind);
        Record("panel.app." + p.Id);
        DrawAppMenu(tab, p, everything);
        return size.X;
    }
}
