/*
 * Draws the workspace tab strip of the compact window's top bar with ImGui in immediate mode. Each
 * frame DrawTabs walks the precomputed layout slots and turns every visible tab into invisible
 * buttons painted as a bevelled folder tab, an inline rename box, or an entry in a "+N" overflow
 * popup. Fields that persist between frames carry interaction state: renameTab, renameBuffer and
 * renameFocus for renaming, workspaceTabDrag for dragging, and contextTab with tabMenuRequested
 * for the tab menu. A request raised elsewhere is acted on when DrawTabs reaches its popup code.
 * The menu helpers rename, reorder, reset and close entries of Settings.Workspaces, keeping
 * ActiveWorkspace on the same tab, and save settings afterwards. Also here are the tab's subject
 * chip, automatic tab names, the ready-drive list and right-to-left status-bar buttons.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security;
using ImGuiNET;
namespace BrariVo;
public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Runs once per frame in a fixed order: tab buttons, the baseline under the strip, the
    /// overflow button, the operations and subject controls, the popups, and last the drag reset.
    /// layout.Tabs must have an entry for every index of tabs.
    /// </summary>
    void DrawTabs(CanvasRect bar, WorkspaceTab[] tabs, TopBarLayout layout)
    {
        var draw = ImGui.GetWindowDrawList();
        float tabHeight = MathF.Round(S(24));
        float textHeight = ImGui.GetTextLineHeight();
        // Centres the tab row vertically in the bar; a 32-high bar with 24-high tabs puts the row
        // 4 below the bar's top.
        float tabY = bar.Y + MathF.Round((bar.Height - tabHeight) / 2);
        float closeWidth = MathF.Round(S(16));
        float overflowHeight = MathF.Round(S(22));
        // A snapshot taken before any button runs, so a drag that was already under way when the
        // frame began suppresses tab switching for the whole frame.
        bool dragging = workspaceTabDrag != null;
        float edge = bar.Y + bar.Height;
        Vector2? activeMin = null;
        Vector2? activeMax = null;
        // Tabs whose slot got zero width have no room in the strip. They are reached only through
        // the overflow popup, and their count becomes the "+N" label.
        int[] hidden = Enumerable.Range(0, tabs.Length).Where(i => layout.Tabs[i].Width == 0).ToArray();
        for (int index = 0; index < tabs.Length; index++)
        {
            BarSlot slot = layout.Tabs[index];
            if (slot.Width == 0) continue;
            WorkspaceTab tab = tabs[index];
            bool active = index == Settings.ActiveWorkspace;
            float left = bar.X + slot.X;
            float slotWidth = slot.Width;
            // Rename is its own clean pass: outside the folder's scissor, so
            // no clip, no bevel and no close button ride along into the box.
            if (renameTab == tab.Id)
            {
                // Same geometry as every widget in the strip: buttons live
                // 22 px into a 24 px slot, so their shared row centre is
                // mid-tab - tab_y + 1 px. A text box of the same height sits
                // in the same row; centring on tabHeight/2 - 1 instead would
                // put it exactly one pixel higher than the folders beside it.
                ImGui.SetCursorScreenPos(new Vector2(left, tabY + (tabHeight - S(22)) / 2));
                ImGui.SetNextItemWidth(slotWidth);
                // renameFocus is raised by BeginRename and cleared here, so keyboard focus is
                // grabbed only on the first frame of a rename and never stolen back afterwards.
                if (renameFocus)
                {
                    ImGui.SetWindowFocus();
                    ImGui.SetKeyboardFocusHere();
                    renameFocus = false;
                }
                // Horizontal padding is capped at a quarter of the slot so narrow slots keep room
                // for text. Vertical padding centres the text in a 22-high box: with 16-high text
                // that gives 3 above and 3 below.
                ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(Math.Min(S(8), slotWidth / 4), (S(22) - textHeight) / 2));
                ImGui.PushItemFlag(ImGuiItemFlags.NoTabStop, false);
                // The 48-character limit matches the truncation in CommitRename; EnterReturnsTrue
                // makes Enter the only way to commit.
                bool confirmed = InputText("##rename", ref renameBuffer, 48,
                    ImGuiInputTextFlags.EnterReturnsTrue | ImGuiInputTextFlags.AutoSelectAll);
                ImGui.PopItemFlag();
                ImGui.PopStyleVar();
                Record("tab.rename");
                if (confirmed) CommitRename(tab);
                else if (ImGui.IsItemDeactivated() && renameTab == tab.Id) renameTab = null;
                // A tab being renamed gets no folder face, close button or drop target this frame,
                // and it never counts as the active tab for the baseline gap.
                continue;
            }
            // The close button appears only if the tab keeps at least S(16) of its own; with
            // closeWidth 16 the slot must be 32 or wider.
            bool showClose = slotWidth >= closeWidth + S(16);
            float tabWidth = slotWidth - (showClose ? closeWidth : 0);
            // The active tab starts higher and reaches the bar's bottom edge, while inactive tabs
            // start lower and stop one bevel line short, so only the active tab joins the content
            // below.
            float tabTop = MathF.Round(active ? bar.Y + S(4) : bar.Y + S(7));
            float tabBottom = active ? edge : edge - Bevel.Line;
            Vector2 min = new(left, tabTop), max = new(left + slotWidth, tabBottom);
            ImGui.SetCursorScreenPos(min);
            ImGui.PushID(tab.Id);
            bool clicked = ImGui.InvisibleButton("tab", new Vector2(tabWidth, tabBottom - tabTop));
            bool hovered = ImGui.IsItemHovered();
            // A drag starts only while this button is held, no other tab is being dragged, and the
            // mouse has moved past the S(6) threshold; the first tab to qualify claims
            // workspaceTabDrag.
            bool drag = ImGui.IsItemActive() && workspaceTabDrag == null && ImGui.IsMouseDragging(ImGuiMouseButton.Left, S(6));
            if (drag) workspaceTabDrag = tab.Id;
            if (hovered && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) BeginRename(tab);
            // The popup is only flagged here and opened later, after PopID, so that
            // OpenPopup("tab-menu") and BeginPopup("tab-menu") resolve to the same ID outside this
            // tab's ID scope.
            if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) { contextTab = tab.Id; tabMenuRequested = true; }
            bool middle = ImGui.IsItemClicked(ImGuiMouseButton.Middle);
            Record("tab." + index);
            Tip($"{tab.Name} [Ctrl+{index + 1}]. Double-click to rename; right-click for more; middle-click closes it.");
            // The close button rides along even at the active tab: the
            // active tab is where the close intent lands.
            bool close = false, closeHover = false;
            if (showClose)
            {
                ImGui.SetCursorScreenPos(new Vector2(left + tabWidth, tabTop));
                close = ImGui.InvisibleButton("close", new Vector2(closeWidth, tabBottom - tabTop));
                closeHover = ImGui.IsItemHovered();
                // A middle-click on the close button counts the same as a middle-click on the tab.
                middle |= ImGui.IsItemClicked(ImGuiMouseButton.Middle);
                Record("tab.close." + index);
                Tip("Close " + tab.Name + " from this window. Use Save in the tab menu to keep a reusable layout. Closing the last tab closes this window to the tray.");
            }
            ImGui.PopID();
            bool marked = hovered || closeHover;
            // A click switches tabs only when no drag existed at frame start and none began this
            // frame, so releasing a dragged tab does not also select the tab under it.
            if (clicked && !dragging && workspaceTabDrag == null) SwitchTab(index);
            FolderTab(draw, min, max, Palette.U(active ? Palette.Raised : marked ? Palette.Hover : Palette.Field));
            if (active) { activeMin = min; activeMax = max; }
            // The caption inset is capped at a quarter of the clickable width, and Fit receives
            // the width left after insetting both sides.
            float inset = Math.Min(S(10), tabWidth / 4);
            string caption = Fit(tab.Name, tabWidth - inset * 2);
            draw.AddText(new Vector2(left + inset, tabTop + (tabBottom - tabTop - textHeight) / 2), Palette.U(active || marked ? Palette.Primary : Palette.Body), caption);
            if (showClose)
            {
                Vector2 c = new(left + tabWidth + closeWidth / 2, tabTop + (tabBottom - tabTop) / 2);
                if (closeHover) draw.AddRectFilled(c - new Vector2(S(6)), c + new Vector2(S(6)), Palette.U(Palette.Hover));
                DrawIcon(draw, Icon.Close, c, S(11), Palette.U(closeHover ? Palette.Primary : Palette.Muted));
            }
            // The drop area covers the whole slot rectangle, close button included.
            WorkspaceDropTarget(tab.Id, min, max);
            // Closing waits while any rename is open. The loop stops after a close, so the
            // remaining tabs are not drawn this frame.
            if ((close || middle) && renameTab == null) { CloseTab(tab); break; }
        }
        uint line = Palette.U(Palette.BevelHi);
        float joinWidth = Bevel.Line;
        float activeLeft = activeMin?.X ?? bar.X + bar.Width;
        float activeRight = activeMax?.X ?? bar.X + bar.Width;
        // The highlight line runs from the bar's left edge to just past the active tab's left
        // side. If no active tab was drawn, because it is hidden or being renamed, activeLeft
        // falls back to the bar's right edge and the line spans the whole bar.
        draw.AddRectFilled(new Vector2(bar.X, edge - joinWidth), new Vector2(activeLeft + joinWidth, edge), line);
        // The second segment resumes just inside the active tab's right side, leaving a gap under
        // the tab so it reads as joined to the area below.
        if (activeMax != null) draw.AddRectFilled(new Vector2(activeRight - joinWidth, edge - joinWidth), new Vector2(bar.X + bar.Width, edge), line);
        if (hidden.Length > 0)
        {
            ImGui.SetCursorScreenPos(new Vector2(bar.X + layout.Overflow.X, tabY + (tabHeight - S(22)) / 2));
            string moreLabel = $"+{hidden.Length}";
            float moreWidth = layout.Overflow.Width;
            var framePad = ImGui.GetStyle().FramePadding;
            // Horizontal padding centres the label but is kept between zero and the style's own
            // padding: a 40-wide button with an 18-wide label gives 11, clamped to the style value
            // if that is smaller.
            ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(Math.Clamp((moreWidth - ImGui.CalcTextSize(moreLabel).X) / 2, 0, framePad.X), framePad.Y));
            if (Button(moreLabel, new Vector2(moreWidth, overflowHeight))) ImGui.OpenPopup("more-tabs");
            ImGui.PopStyleVar();
            // While a tab is being dragged, hovering "+N" opens the popup so the tab can be
            // dropped on a hidden one. AllowWhenBlockedByActiveItem is needed because the dragged
            // tab's button stays the active item.
            if (workspaceTabDrag != null && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem)) ImGui.OpenPopup("more-tabs");
            Tip("More tabs");
            if (ImGui.BeginPopup("more-tabs"))
            {
                foreach (int index in hidden)
                {
                    // "##more" plus the index keeps IDs unique when tab names repeat; the active
                    // tab shows as selected, and selections during a drag are ignored.
                    if (ImGui.Selectable(tabs[index].Name + "##more" + index, index == Settings.ActiveWorkspace) && !dragging) SwitchTab(index);
                    WorkspaceDropTarget(tabs[index].Id, ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), true);
                }
                EndPopup();
            }
        }
        ImGui.SetCursorScreenPos(new Vector2(bar.X + layout.Operations.X, tabY + (tabHeight - S(22)) / 2));
        DrawOperationsButton(layout.Operations.Width);
        if (layout.About.Width > 0)
        {
            ImGui.SetCursorScreenPos(new Vector2(bar.X + layout.About.X, tabY + (tabHeight - S(22)) / 2));
            DrawSubjectPicker(layout.About.Width);
        }
        UiFonts.Push(UiFonts.Body);
        DrawOperationsMenu();
        // Opened here at window scope, one frame point for both right-clicks on tabs and
        // OpenTabMenu requests.
        if (tabMenuRequested) { tabMenuRequested = false; ImGui.OpenPopup("tab-menu"); }
        if (ImGui.BeginPopup("tab-menu"))
        {
            // The tab is looked up by id every frame, so if it has since closed the menu shows
            // nothing but stays until dismissed.
            var tab = Settings.Workspaces.FirstOrDefault(t => t.Id == contextTab);
            if (tab != null)
            {
                int index = Settings.Workspaces.IndexOf(tab);
                int total = Settings.Workspaces.Count;
                TextDisabled(tab.Name);
                Separator();
                if (ImGui.MenuItem("Rename", "double-click")) BeginRename(tab);
                Record("tab.menu.rename");
                string saved = SavedWorkspaceNameRequested?.Invoke(tab.Id);
                // Save is disabled when no WorkspaceCommandRequested handler is set, and a
                // disabled MenuItem returns false, so the handler is invoked only when present.
                // The label names the saved entry when one exists.
                if (ImGui.MenuItem(saved == null ? "Save to " + Settings.WorkspaceShortcut + " list" : "Save to “" + saved + "”", "", false, WorkspaceCommandRequested != null)) WorkspaceCommandRequested(WorkspaceCommand.Save, tab.Id);
                Record("tab.menu.save");
                if (saved != null && ImGui.MenuItem("Save as new")) WorkspaceCommandRequested(WorkspaceCommand.SaveAsNew, tab.Id);
                if (saved != null) Record("tab.menu.save-as-new");
                Separator();
                bool plain = ImGui.MenuItem("Duplicate");
                bool inNewWindow = NewWindowClick(true);
                if (plain || inNewWindow) DuplicateTab(tab, inNewWindow);
                Record("tab.menu.duplicate");
                Tip(NewWindowTip);
                // Move left and Move right are disabled at the ends of the list, matching the
                // bounds check in MoveTab.
                if (ImGui.MenuItem("Move left", "", false, index > 0)) MoveTab(index, -1);
                if (ImGui.MenuItem("Move right", "", false, index < total - 1)) MoveTab(index, 1);
                // Blank tabs have no template to rebuild from, so reset is disabled for them.
                if (ImGui.MenuItem("Reset to template", "", false, tab.Template != "Blank")) ResetTab(tab);
                Tip("Rebuilds this tab's panels from its template. Its name stays.");
                Separator();
                if (ImGui.MenuItem("Close tab", "middle-click")) CloseTab(tab);
                Record("tab.menu.close");
                // Take, Skip and Where are lazy over Settings.Workspaces; CloseTabs copies them to
                // an array before the first close.
                if (ImGui.MenuItem("Close tabs to the left", "", false, index > 0)) CloseTabs(Settings.Workspaces.Take(index), tab);
                Record("tab.menu.close-left");
                if (ImGui.MenuItem("Close tabs to the right", "", false, index < total - 1)) CloseTabs(Settings.Workspaces.Skip(index + 1), tab);
                Record("tab.menu.close-right");
                if (ImGui.MenuItem("Close other tabs", "", false, total > 1)) CloseTabs(Settings.Workspaces.Where(t => t != tab), tab);
                Record("tab.menu.close-others");
                Tip("Leaves only this tab. The folders the others mapped stay cached.");
            }
            EndPopup();
        }
        ImGui.PopFont();
        // The drag ends on mouse release or Escape only after this frame's drop targets have seen
        // it.
        if (ImGui.IsMouseReleased(ImGuiMouseButton.Left) || ImGui.IsKeyPressed(ImGuiKey.Escape)) workspaceTabDrag = null;
    }
    /// <summary>
    /// Paints a folder-tab shape open at the bottom, with strokes at least one whole pixel. The
    /// face is inset one stroke at top, left and right; the left side gets highlight colours and
    /// the right side dark shades. The top corners are stepped in by two strokes so they read as
    /// clipped.
    /// </summary>
    static void FolderTab(ImDrawListPtr draw, Vector2 min, Vector2 max, uint face)
    {
        float stroke = MathF.Max(1, MathF.Round(Bevel.Line));
        uint shade = Palette.U(Palette.BevelHi), light = Palette.U(Palette.BevelLight);
        uint sh = Palette.U(Palette.BevelShade), dark = Palette.U(Palette.BevelDark);
        draw.AddRectFilled(new Vector2(min.X + stroke, min.Y + stroke), new Vector2(max.X - stroke, max.Y), face);
        // Left edge and its inner highlight start two strokes down; the single square at 193 fills
        // the stepped top-left corner.
        draw.AddRectFilled(new Vector2(min.X, min.Y + 2 * stroke), new Vector2(min.X + stroke, max.Y), shade);
        draw.AddRectFilled(new Vector2(min.X + stroke, min.Y + 2 * stroke), new Vector2(min.X + 2 * stroke, max.Y), light);
        draw.AddRectFilled(new Vector2(min.X + stroke, min.Y + stroke), new Vector2(min.X + 2 * stroke, min.Y + 2 * stroke), shade);
        // The top edge and its inner highlight stop two strokes short of each side, leaving room
        // for the corner steps.
        draw.AddRectFilled(new Vector2(min.X + 2 * stroke, min.Y), new Vector2(max.X - 2 * stroke, min.Y + stroke), shade);
        draw.AddRectFilled(new Vector2(min.X + 2 * stroke, min.Y + stroke), new Vector2(max.X - 2 * stroke, min.Y + 2 * stroke), light);
        // Top-right corner square, then the outer dark right edge and an inner shade one stroke
        // inside it.
        draw.AddRectFilled(new Vector2(max.X - 2 * stroke, min.Y + stroke), new Vector2(max.X - stroke, min.Y + 2 * stroke), dark);
        draw.AddRectFilled(new Vector2(max.X - stroke, min.Y + 2 * stroke), new Vector2(max.X, max.Y), dark);
        draw.AddRectFilled(new Vector2(max.X - 2 * stroke, min.Y + 2 * stroke), new Vector2(max.X - stroke, max.Y), sh);
    }
    // The chip shows the subject by name, and whether there is a spotlight
    // to clear: a process, a folder, or nothing.
    internal static (string Chip, bool Spotlight) AboutChip(string program, string folder) => ("About: " + (program ?? folder ?? "everything"), program != null || folder != null);
    // The tab's broad "about" subject, set from the chip rather than
    // hand-rolled per panel.
    void DrawSubjectPicker(float width)
    {
        // The program subject takes priority over the folder; the chip's colour, text and clear
        // action all follow whichever applies.
        var tab = ActiveTab;
        SpectateTarget app = PanelInputs.SubjectApp(tab);
        string root = MapFolder(tab);
        string followed = session.Focus;
        // A folder subject exists only when the session focus differs from the map root, compared
        // case-insensitively: root C:\Data with focus C:\Data\Logs yields the folder's name, while
        // a focus equal to the root yields null.
        string selectedFolder = root.Length > 0 && followed.Length > 0
            && !followed.Equals(root, StringComparison.OrdinalIgnoreCase) ? Paths.Name(followed) : null;
        bool folder = app == null && selectedFolder != null;
        var (chip, spotlight) = AboutChip(app?.Label, selectedFolder);
        // The clear action appears only while a spotlight exists; it is disabled while Frozen, and
        // it drops the program and returns the map to its root.
        if (Field("subject", chip, width, app != null ? Palette.WatchText : folder ? Palette.Primary : Palette.Muted, app != null ? Palette.Watched : null,
            "What this tab is about: everything, one program (the map spotlights it) or one folder (the map shows it). Panels set to Same as the tab show it; any panel can pick its own in its header.", "tab.subject",
            spotlight ? ("tab.about.clear", "Back to everything.", !Frozen, () => { SetSubjectApp(tab, null); Navigate(root); }) : null))
            ImGui.OpenPopup("subject-menu");
        UiFonts.Push(UiFonts.Body);
        ImGui.SetNextWindowSizeConstraints(new Vector2(S(260), 0), new Vector2(S(440), S(480)));
        if (ImGui.BeginPopup("subject-menu"))
        {
            // Every choice in the menu is disabled while Frozen, but the menu can still be opened
            // and read.
            ImGui.BeginDisabled(Frozen);
            bool nothing = !spotlight;
            if (ImGui.Selectable("Everything", nothing)) { SetSubjectApp(tab, null); Navigate(root); }
            Record("tab.subject.everything");
            Tip("No spotlight, and the map shows its whole folder.");
            Separator();
            TextDisabled("A program: the map spotlights it and every process it starts");
            DrawAppChoices(a => SetSubjectApp(tab, a), app);
            Separator();
            TextDisabled("A folder: the map goes into it");
            var selected = Selected;
            // The current selection is offered only if it is a real directory entry, not a
            // process, with a non-empty path inside the map root.
            if (selected != null && selected.IsDirectory && !selected.IsProcess && selected.Path.Length > 0
                && Paths.Under(selected.Path, root) && ImGui.Selectable("Selected: " + Paths.Name(selected.Path)))
            {
                SetSubjectApp(tab, null);
                Navigate(selected.Path);
            }
            // Shown selected for information only; clicking it changes nothing.
            if (folder) ImGui.Selectable("Now: " + selectedFolder, true);
            TextColored(Palette.Faint, "Or double-click a folder on the map.");
            ImGui.EndDisabled();
            EndPopup();
        }
        ImGui.PopFont();
    }
    /// <summary>
    /// The buffer is seeded with the current name, and renameFocus makes DrawTabs grab keyboard
    /// focus on the next frame it draws the box.
    /// </summary>
    void BeginRename(WorkspaceTab tab)
    {
        renameTab = tab.Id;
        renameBuffer = tab.Name;
        renameFocus = true;
    }
    /// <summary>
    /// Trims the text and ignores an empty or unchanged name, otherwise truncating to 48
    /// characters. With no handler set it renames locally and clears AutoName so UpdateAutoNames
    /// stops overwriting it. The rename ends and settings are saved in every case.
    /// </summary>
    void CommitRename(WorkspaceTab tab)
    {
        string value = renameBuffer.Trim();
        if (value.Length > 0 && value != tab.Name)
        {
            value = value[..Math.Min(48, value.Length)];
            if (WorkspaceRenameCommitted == null) { tab.Name = value; tab.AutoName = false; }
            else WorkspaceRenameCommitted(tab.Id, value);
        }
        renameTab = null;
        session.SaveSettings();
    }
    /// <summary>
    /// The kept tab is skipped even if the sequence includes it. Afterwards the view switches to
    /// wherever it now sits, if it still exists.
    /// </summary>
    void CloseTabs(IEnumerable<WorkspaceTab> tabs, WorkspaceTab keep)
    {
        foreach (var tab in tabs.ToArray()) if (tab != keep) CloseTab(tab);
        int index = Settings.Workspaces.IndexOf(keep);
        if (index >= 0) SwitchTab(index);
    }
    /// <summary>
    /// Out-of-range indexes are ignored. The menu itself opens the next time DrawTabs reaches its
    /// popup code.
    /// </summary>
    internal void OpenTabMenu(int index)
    {
        if (index >= 0 && index < Settings.Workspaces.Count)
        {
            contextTab = Settings.Workspaces[index].Id;
            tabMenuRequested = true;
        }
    }
    /// <summary>
    /// Moves one entry and then finds the active tab again by reference. With A,B,C and C active,
    /// MoveTab(1, 1) gives A,C,B and ActiveWorkspace becomes 1.
    /// </summary>
    void MoveTab(int index, int offset)
    {
        int target = index + offset;
        if (target < 0 || target >= Settings.Workspaces.Count) return;
        var active = ActiveTab;
        var tab = Settings.Workspaces[index];
        Settings.Workspaces.RemoveAt(index);
        Settings.Workspaces.Insert(target, tab);
        Settings.ActiveWorkspace = Settings.Workspaces.IndexOf(active);
        session.SaveSettings();
    }
    /// <summary>
    /// The panels and layout come from a freshly built template tab, while the name and the map's
    /// folder, scan mode and view carry over.
    /// </summary>
    void ResetTab(WorkspaceTab tab)
    {
        var fresh = WorkspaceLayout.CreateTab(tab.Template);
        // Keep the folder the map is aimed at; a reset is a layout decision,
        // not a navigation one.
        if (tab.MapPanel is { } oldState && fresh.MapPanel is { } freshState)
        {
            freshState.Folder = oldState.Folder;
            freshState.ScanMode = oldState.ScanMode;
            freshState.View = oldState.View;
        }
        tab.Panels = fresh.Panels;
        tab.Layout = fresh.Layout;
        // Any panel drag refers to panels that were just replaced, so it is dropped.
        dragPanel = null;
        SaveLayout();
        // New panels have no scan of their own; build the map's from wherever
        // the tab was already standing instead of waiting for a navigation.
        Run(() => session.ActivateMapAsync(tab));
    }
    /// <summary>
    /// Errors are caught per drive so one unreadable drive does not drop the rest, and the outer
    /// catch covers enumeration itself. Drives that are not ready are left out.
    /// </summary>
    static ReadyDrive[] ReadyDrives()
    {
        var drives = new List<ReadyDrive>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady) continue;
                    string kind = drive.DriveType switch { DriveType.Removable => "removable", DriveType.Network => "network", DriveType.CDRom => "optical", _ => "fixed" };
                    // An empty volume label falls back to the drive kind; the entry text is the
                    // drive name without its trailing backslash, the label, then used and total
                    // size.
                    string label = drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : kind;
                    drives.Add(new ReadyDrive(drive.RootDirectory.FullName,
                        $"{drive.Name.TrimEnd('\\')}  {label}  {Bytes(drive.TotalSize - drive.AvailableFreeSpace)} / {Bytes(drive.TotalSize)}",
                        drive.TotalSize, drive.TotalSize - drive.AvailableFreeSpace, drive.DriveFormat));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return drives.ToArray();
    }
    string AutoName(WorkspaceTab tab) => AutomaticTabName(tab);
    /// <summary>
    /// Names are tried in priority order: "All files" tabs, single-recipe Blank tabs, trace tabs,
    /// then a template-based name.
    /// </summary>
    internal static string AutomaticTabName(WorkspaceTab tab)
    {
        // An "All files" tab keeps that form, followed by the scope of its first Files panel's
        // query when that scope is non-empty.
        if (tab.Template == "Blank" && (tab.Name == "All files" || tab.Name.StartsWith("All files · ", StringComparison.Ordinal)))
        {
            var query = tab.Panels.FirstOrDefault(p => p.Kind == PanelKind.Files)?.FilesLocation.Query;
            string scope = query != null ? ScopeOf(query).Item1 : null;
            return scope is { Length: > 0 } ? "All files · " + Paths.Name(scope) : "All files";
        }
        // Errand tabs: a tab whose only panel is a recipe (map or files)
        // is that errand, by name.
        if (tab.Template == "Blank" && tab.Panels.FirstOrDefault() is { } only)
        {
            var title = RecipeTitle(only);
            if (title != null) return title;
        }
        string folder = MapFolder(tab), name = Paths.Name(folder).TrimEnd('\\', ':');
        // True only when the folder is its own path root, such as D:\, so a Disk tab on a whole
        // drive is titled "Drive".
        bool drive = folder.Length > 0 && Path.GetPathRoot(folder) is { } root && root.Equals(folder, StringComparison.OrdinalIgnoreCase);
        // The subject of the tab's first app page that has one.
        SpectateTarget app = tab.Panels.Where(IsAppDetails).Select(p => PanelInputs.AppOf(tab, p)).FirstOrDefault(a => a != null);
        // Browser processes carry a long label, so the title keeps only the
        // part before the first separator.
        static string Short(string label) { int at = label.IndexOf(" · ", StringComparison.Ordinal); return at > 0 ? label[..at] : label; }
        // Trace titles are truncated to 48 characters, the same limit a manual rename gets.
        if (WorkspaceLayout.IsTraceTab(tab)) { var subject = tab.Context?.Spectate; string t = subject != null ? "Trace · " + Short(subject.Label) : "Trace"; return t[..Math.Min(t.Length, 48)]; }
        // A template without a matching case, or one whose condition fails, such as Disk with an
        // empty folder name, falls through to the template's own name.
        string value = tab.Template switch
        {
            "Process" when app != null => "Process · " + Short(app.Label),
            "Disk" when name.Length > 0 => (drive ? "Drive · " : "Disk · ") + name,
            "Drive" when name.Length > 0 => "Drive · " + name,
            "Activity" when name.Length > 0 => "Activity · " + name,
            "Blank" when app != null => "Process · " + Short(app.Label),
            "Blank" => "Workspace",
            _ => tab.Template
        };
        return value;
    }
    /// <summary>
    /// The tab being renamed is skipped so its name does not change under the open text box.
    /// Settings are saved only if some name actually changed.
    /// </summary>
    void UpdateAutoNames()
    {
        bool changed = false;
        foreach (var tab in Settings.Workspaces.Where(t => t.AutoName && t.Id != renameTab))
        {
            string next = AutoName(tab);
            if (next != tab.Name) { tab.Name = next; changed = true; }
        }
        if (changed) session.SaveSettings();
    }
    /// <summary>
    /// Lays out buttons from right to left. If the label does not fit past left plus S(8), nothing
    /// is drawn and right is returned unchanged. Otherwise it returns the next right edge: right
    /// 500 with a 40-wide label gives width 56, x 444, and a return of 440.
    /// </summary>
    float StatusAction(ImDrawListPtr draw, CanvasRect r, float left, float right, string id, string label, Vector4 color, string tip, Action click)
    {
        float padding = S(8);
        float width = ImGui.CalcTextSize(label).X + padding * 2;
        float x = right - width;
        if (x < left + S(8)) return right;
        ImGui.SetCursorScreenPos(new Vector2(x, r.Y + 1));
        if (ImGui.InvisibleButton(id, new Vector2(width, r.Height - 1))) click();
        Record(id);
        bool hovered = ImGui.IsItemHovered(), pressed = Pressed;
        Tip(tip);
        var (min, max) = StatusField(r, x, width);
        draw.AddRectFilled(min, max, Palette.U(pressed ? Palette.Card : hovered ? Palette.Hover : Palette.Raised));
        Bevel.Draw(draw, min, max, pressed ? Relief.Pressed : Relief.Raised);
        // While pressed, the label shifts by one bevel line right and down so it sinks with the
        // pressed relief.
        float push = pressed ? Bevel.Line : 0;
        draw.AddText(new Vector2(x + padding + push, r.Y + (r.Height - ImGui.GetTextLineHeight()) / 2 + push), Palette.U(color), label);
        return x - S(4);
    }
    // A status button's bevelled area, rounded to whole pixels.
    (Vector2 Min, Vector2 Max) StatusField(CanvasRect r, float x, float width) =>
        (new Vector2(x, r.Y + MathF.Round(S(3))), new Vector2(x + width, r.Y + r.Height - MathF.Round(S(2))));
}
