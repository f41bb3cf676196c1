/*
 * Draws the address bar that panels share and works out which folder each panel stands for. A
 * panel's AddressHost bundles its shown path, tips and callbacks: Go for a clicked crumb, Typed
 * for entered text and optional middle-click and menu handlers. DrawAddressBar draws either a text
 * field or a row of crumbs from the host and opens the right-click menu that DrawAddressMenu
 * draws. Edit and menu state for each panel lives in addressStates and is created on first use.
 * PanelAddress gives each panel's folder; ApplyFollows uses it to move followers after their
 * leader, and followSeen records the last leader address each follower acted on, so each change is
 * applied once.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    // Goes to what an activity row is about: its process, its connection or its item, when it is still there.
    private void NavigateActivity(SessionActivity item)
    {
        // While Frozen is set, clicking a row does nothing at all.
        if (Frozen) return;
        var reference = item.Activity.Reference;
        // The keys are tried in order: a process still in the current snapshot, then a flow, then
        // a scene item. The first match wins and later keys are not checked.
        if (reference?.ProcessKey is { } processKey &&
            session.ProcessSnapshot.Processes.FirstOrDefault(x => x.Key == processKey) is { } process)
        {
            SelectProcess(process);
            return;
        }
        if (reference?.FlowKey is { } flowKey &&
            session.NetworkSnapshot.Flows.FirstOrDefault(x => x.Key == flowKey) is { } flow)
        {
            SelectFlow(flow);
            return;
        }
        if (reference?.EntityKey is { } key)
        {
            if (scene?.Items.FirstOrDefault(x => x.Key == key) is { } entity)
            {
                SelectItem(entity);
                return;
            }
            // Otherwise the key may name a disk cache record, but only when the row's root is the
            // session's current root, ignoring case. For example, a key made of "disk:", the
            // root's cache identity, a colon and 42 parses to id 42.
            if (item.Root != null && item.Root.Equals(session.Status.Root, StringComparison.OrdinalIgnoreCase))
            {
                var prefix = "disk:" + DiskCacheIdentity.For(item.Root, session.Status.ProcessPathsOnly) + ":";
                if (key.StartsWith(prefix, StringComparison.Ordinal) && long.TryParse(key.Substring(prefix.Length), out var id))
                {
                    // The generation is read now, before Run defers the lookup, and is passed
                    // along with the id.
                    var generation = session.Generation;
                    Run(() => SelectDiskItem(id, generation));
                    return;
                }
            }
        }
        // Reached whenever nothing matched, including a disk key with another prefix or an id that
        // is not a number.
        session.ReportMessage("The attributed item is no longer retained or belongs to another root. The observation remains in history.");
    }

    /// <summary>
    /// Creates and stores an empty state the first time a panel id is asked for, so later frames
    /// get the same object.
    /// </summary>
    private AddressState AddressOf(PanelState p) =>
        addressStates.TryGetValue(p.Id, out var state) ? state : addressStates[p.Id] = new AddressState();

    /// <summary>
    /// Returns null when the panel follows nothing or when its leader is no longer in the active
    /// tab. For a map, the note is extended when the leader's folder lies outside the map's folder
    /// or when the map has no folder yet.
    /// </summary>
    private string? FollowStatus(PanelState p)
    {
        if (p.Follows.Length == 0 || ActiveTab.Panel(p.Follows) is not { } leader) return null;
        var status = "follows " + PanelName(leader);
        if (p.Kind == PanelKind.FolderMap && PanelAddress(leader) is { Length: > 0 } folder &&
            (p.Folder.Length == 0 || !Paths.Under(folder, p.Folder))) status += " · outside this map";
        return status;
    }

    // Keeps every follower where its leader is; a leader that is gone or is the panel itself ends the follow.
    private void ApplyFollows(WorkspaceTab tab)
    {
        foreach (var p in tab.Panels)
        {
            if (p.Follows.Length == 0) continue;
            var leader = tab.Panel(p.Follows);
            if (leader == null || ReferenceEquals(leader, p)) { p.Follows = ""; continue; }
            // A leader with no address leaves the follower where it is, and the follow is kept.
            if (PanelAddress(leader) is not { } address) continue;
            // Each leader address acts only once: the follower moves only when the address
            // differs, ignoring case, from the last one seen. So a follower the user moves
            // afterwards is not pulled back every frame.
            if (followSeen.TryGetValue(p.Id, out var seen) && seen.Equals(address, StringComparison.OrdinalIgnoreCase)) continue;
            followSeen[p.Id] = address;
            switch (p.Kind)
            {
                case PanelKind.Files:
                    // A Files panel browses only when the key of the leader's address differs from
                    // its own folder.
                    if (!FolderBrowser.Key(address).Equals(p.Folder, StringComparison.OrdinalIgnoreCase)) BrowseTo(p, address, false);
                    break;
                case PanelKind.FolderMap:
                    // A map follows only within its own folder. An empty address, or one outside
                    // the folder, is ignored instead of remapping, and Navigate is skipped when
                    // the map already shows that address.
                    if (address.Length > 0 && p.Folder.Length > 0 && Paths.Under(address, p.Folder) &&
                        !address.Equals(MapAddress(p), StringComparison.OrdinalIgnoreCase)) Navigate(address);
                    break;
                case PanelKind.Composition:
                case PanelKind.Timeline:
                    // Composition and timeline panels get pinned to the leader's folder. The scope
                    // becomes Fixed and the layout is saved only when this changes something.
                    if (address.Length > 0 && (p.Scope != PanelScope.Fixed || !p.Folder.Equals(address, StringComparison.OrdinalIgnoreCase)))
                    {
                        p.Scope = PanelScope.Fixed;
                        p.Folder = address;
                        SaveLayout();
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Gives an empty string when the panel has no state yet; unlike AddressOf, it creates none.
    /// </summary>
    internal string AddressMenuPart(string panelId) =>
        addressStates.TryGetValue(panelId, out var state) ? state.MenuPart : "";

    /// <summary>
    /// An empty path is the computer level, shown as This PC. When Paths.Name gives nothing, the
    /// path is shown with its trailing backslashes trimmed.
    /// </summary>
    private static string AddressName(string path) => path.Length == 0 ? "This PC" : Paths.Name(path) is { Length: > 0 } name ? name : path.TrimEnd('\\');

    // A path copied from somewhere: plain text first, otherwise a file or folder copied in Explorer.
    // Empty when nothing usable is there.
    private static string ClipboardPath() { try {
        // Only the first non-blank line is used, trimmed. Text longer than 1024 characters is set
        // aside, and the copied file list is tried instead.
        var text = (Clipboard.ContainsText() ? Clipboard.GetText() : "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(line => line.Length > 0) ?? "";
        if (text.Length is > 0 and <= 1024) return text;
        // Falls back to the first path in the copied file list, or to an empty string.
        return ShellActions.ClipboardFiles().Item1.FirstOrDefault() ?? "";
    } catch (ExternalException) { return ""; } }

    // Every other panel's folder, for adopting; each folder once, and not this panel's own.
    private List<(string Label, string Path)> OtherAddresses(PanelState self, string own)
    {
        var result = new List<(string, string)>();
        // Seeding the set with own keeps this panel's folder out of the list, and a failed Add
        // drops later duplicates. So two panels on one folder give a single entry, under the first
        // panel's label.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { own };
        foreach (var q in PanelsInOrder().Where(q => q.Id != self.Id))
            if (PanelAddress(q) is { Length: > 0 } address && seen.Add(address))
                result.Add((PanelLabel(q), address));
        return result;
    }

    /// <summary>
    /// Yields panels in layout order, leaf by leaf; ids with no panel in the tab are dropped by
    /// OfType.
    /// </summary>
    private IEnumerable<PanelState> PanelsInOrder() =>
        ActiveTab.Layout.Leaves().SelectMany(l => l.Panels).Select(id => ActiveTab.Panel(id)).OfType<PanelState>();

    // A panel by what it is and where it is ("Files · Root"), for the follow menus and their notes.
    private string PanelLabel(PanelState q) => $"{PanelName(q)} · {AddressName(PanelAddress(q) ?? "")}";

    /// <summary>
    /// A map is called "the map"; other kinds use their title.
    /// </summary>
    private static string PanelName(PanelState q) => q.Kind == PanelKind.FolderMap ? "the map" : Title(q.Kind);

    // Panels this one could follow: every other, with the label its menu shows it by.
    private List<(PanelState Panel, string Label)> FollowCandidates(PanelState self) =>
        PanelsInOrder().Where(q => q.Id != self.Id && PanelAddress(q) != null).Select(q => (q, PanelLabel(q))).ToList();

    private void DrawAddressBar(AddressHost host, float width)
    {
        var state = AddressOf(host.Panel);
        var row = MathF.Round(S(22f)); var textH = ImGui.GetTextLineHeight();
        var start = ImGui.GetCursorScreenPos();
        ImGui.PushID(host.Record + "." + host.Panel.Id);
        // Edit is a request for the next frame, set by a click or by the menu. Here it turns into
        // Active: the field is filled with the shown path unless KeepTyped is set, and it is
        // focused.
        if (state.Edit && !state.Active)
        {
            if (!state.KeepTyped) state.Typed = host.Path; // KeepTyped = Enter found nothing: keep the edit to fix.
            state.KeepTyped = false; state.Completion = null;
            ImGui.SetKeyboardFocusHere(); state.Active = true;
            state.Edit = false;
        }
        if (state.Active)
        {
            ImGui.SetNextItemWidth(width);
            // The vertical padding centres the text in the row. For example, a 22-point row with a
            // 16-point line gives 3 points above and below.
            ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(S(6f), (row - textH) / 2f));
            var flags = ImGuiInputTextFlags.EnterReturnsTrue | ImGuiInputTextFlags.AutoSelectAll |
                        ImGuiInputTextFlags.CallbackCompletion;
            // The completion callback is made once per state and kept in Input, so the same
            // delegate is passed every frame.
            var enter = ImGui.InputTextWithHint("##typed", host.Hint, ref state.Typed, 1024, flags, state.Input ??= CompletionOf(state));
            ImGui.PopStyleVar();
            ItemRelief(Relief.Sunken);
            Record(host.Record + ".edit." + host.Panel.Id);
            Tip(host.Record == "files.address"
                ? "Type or paste a path and Enter goes there; anything else searches: *.fbx everywhere, or a folder then a search (C:\\WORK *.png). Ctrl+F or Ctrl+E focuses Search. Tab completes a folder's name, Esc returns. ~ is your folder; .. and names go from here."
                : "Type or paste a path, Tab completes a folder's name, Enter goes there, Esc returns. ~ is your folder; .. and names go from here.");
            // Enter hands the text to the host and leaves editing. Losing focus or pressing Esc
            // only leaves editing, and the next edit starts again from the shown path.
            if (enter) { state.Active = false; host.Typed(state.Typed); }
            else if (ImGui.IsItemDeactivated() || ImGui.IsKeyPressed(ImGuiKey.Escape, false)) state.Active = false;
            // In a frame where the field is shown, no crumbs are drawn; the early return still
            // pops the id pushed above.
            ImGui.PopID(); return;
        }
        // Crumbs that do not fit fold into the « button at the front, which opens a menu of them.
        ImGui.Dummy(new Vector2(width, row)); var dl = ImGui.GetWindowDrawList();
        // at is the bar's bottom-right corner. Crumbs are placed by screen position between start
        // and at, and the Dummy reserves that space in the layout.
        var at = start + new Vector2(width, row);
        dl.AddRectFilled(start, at, Palette.U(Palette.Field, 1f));
        Bevel.Draw(dl, start, at, Relief.Sunken);
        // root0 keeps room at the right end for the click-to-type area. The budget is what the
        // crumbs may use after padding on both sides and that room.
        var pad = S(4f); var gap = S(12f); var root0 = S(28f); var texty = start.Y + (row - textH) / 2f;
        var crumbs = AddressCrumbs(host.Path);
        // The This PC crumb, which has an empty path, shows only when the host allows the computer
        // level.
        if (!host.Computer) crumbs.RemoveAll(c => c.Path.Length == 0);
        // A path deeper than the shown one: the rest of it follows in its own colour.
        var ghost = state.Ghost.Length > 0 && Paths.Under(state.Ghost, host.Path) &&
                    !state.Ghost.Equals(host.Path, StringComparison.OrdinalIgnoreCase) ? [.. AddressCrumbs(state.Ghost).Skip(AddressCrumbs(host.Path).Count)] : new List<(string Label, string Path)>();
        // What the crumbs from `folded` on take, with the ghost tail, and the « once anything is folded.
        float CrumbWidth(int folded) =>
            crumbs.Skip(folded).Concat(ghost).Sum(c => TextWidth(c.Label) + gap) + (folded > 0 ? TextWidth("«") + gap : 0f);
        // Crumbs are folded from the front, one at a time, and folding stops with two crumbs left;
        // after that, the ghost tail loses its deepest crumbs first. Example: with a budget of 200
        // and crumbs needing 260, the first crumb folds, which saves its width but adds the « and
        // a gap.
        var folded = 0; var budget = MathF.Max(0f, width - pad * 2f - root0);
        while (folded < crumbs.Count - 2 && CrumbWidth(folded) > budget) folded++;
        while (ghost.Count > 0 && CrumbWidth(folded) > budget) ghost.RemoveAt(ghost.Count - 1);
        // fold is the room kept for each crumb right of the one being drawn: a 16-point minimum
        // plus its › separator.
        var fold = S(16f) + gap;
        // In a very narrow bar, one more crumb folds so that only one stays. This happens when the
        // budget is under two minimum crumbs plus the «.
        if (folded < crumbs.Count - 1 && CrumbWidth(folded) > budget && budget < 2f * fold + TextWidth("«")) folded++;
        var x = start.X + pad; string? menu = null; var onSegment = false;
        // The « stands for all folded crumbs. Right-clicking it opens the general menu with no
        // crumb chosen, and its popup lists the folded crumbs nearest-first.
        if (folded > 0)
        {
            ImGui.SetCursorScreenPos(new Vector2(x, start.Y));
            if (CrumbButton("«", TextWidth("«"), row, Palette.Muted)) ImGui.OpenPopup("address-folded");
            if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) menu = "";
            Tip("Folders above");
            x += TextWidth("«");
            UiFonts.Push(UiFonts.Body);
            if (ImGui.BeginPopup("address-folded"))
            {
                foreach (var (label, path) in crumbs.Take(folded).Reverse())
                {
                    if (ImGui.Selectable(label + "##" + path)) host.Go(path);
                    FolderRowCommands(path, label, host.Panel.Id);
                }
                EndPopup();
            }
            ImGui.PopFont();
        }
        // Visible crumbs come first, then ghost crumbs marked Goal. Ghost crumbs are drawn muted
        // but still navigate.
        var outlines = crumbs.Skip(folded)
            .Select(c => (c.Label, c.Path, Goal: false)).Concat(ghost.Select(g => (g.Label, g.Path, Goal: true))).ToList();
        for (var i = 0; i < outlines.Count; i++)
        {
            // right reserves fold for every crumb still to come, so a long label is cut short to
            // leave them their minimum width.
            var (label, path, goal) = outlines[i]; var right = (outlines.Count - i - 1) * fold;
            // The width is the label's own width, capped by what is left of the budget and never
            // below one point.
            var w = MathF.Max(1f, MathF.Min(TextWidth(label), start.X + pad + budget - x - gap - right));
            // A crumb above host.Inside counts as outside: it is drawn muted and gets the host's
            // OutsideTip. Crumbs with an empty path, and hosts with no Inside, never count as
            // outside.
            var outside = host.Inside.Length > 0 && path.Length > 0 && !Paths.Under(path, host.Inside);
            ImGui.SetCursorScreenPos(new Vector2(x, start.Y)); ImGui.PushID(i);
            // The last real crumb is the current folder and is drawn in the primary colour, even
            // when ghost crumbs follow it.
            var last = i == outlines.Count - 1 || !goal && i + 1 < outlines.Count && outlines[i + 1].Goal;
            if (CrumbButton(Fit(label, w - S(4f)), w, row, goal || outside ? Palette.Muted : last ? Palette.Primary : Palette.Body))
                host.Go(path);
            Record(host.Record + ".segment." + host.Panel.Id + "." + (folded + i));
            DropSpotHere(ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), path);
            Tip(FolderLabel(path) + "\n" + (outside && host.OutsideTip.Length > 0 ? host.OutsideTip : host.PartTip));
            // A middle-click uses the host's handler when it has one; otherwise it shows the
            // folder in a Files panel.
            if (ImGui.IsItemClicked(ImGuiMouseButton.Middle))
            {
                if (host.Middle is { } middle) middle(path);
                else ShowFileInFiles(new BrowseEntry(path, label, true, 0, null, false), true, host.Panel.Id);
            }
            // Right-clicking a crumb or its › makes the menu act on that crumb's folder instead of
            // the bar's path.
            if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) { menu = path; onSegment = true; }
            x += w;
            ImGui.SetCursorScreenPos(new Vector2(x, start.Y));
            // The › opens that folder's subfolder popup and requests the folder from
            // session.Browser.
            if (CrumbButton("›", gap, row, Palette.Faint)) { ImGui.OpenPopup("crumb-folders"); session.Browser.Get(path); }
            if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) { menu = path; onSegment = true; }
            Record(host.Record + ".separator." + host.Panel.Id + "." + (folded + i));
            Tip("Folders in " + FolderLabel(path));
            DrawCrumbFolders(host, path, i + 1 < outlines.Count ? outlines[i + 1].Path : null);
            x += gap; ImGui.PopID();
        }
        // With no crumbs at all, the host's hint is drawn in their place.
        if (outlines.Count == 0) dl.AddText(new Vector2(x + S(2f), texty), Palette.U(Palette.Faint, 1f), Fit(host.Hint, at.X - x - pad));
        // end is where the crumbs stop, but never later than root0 before the right edge, so the
        // click-to-type area always has some width.
        var end = MathF.Min(x, at.X - root0);
        // A follow note takes precedence over the host's status. Either one is drawn right-aligned
        // only when it fits between the crumbs and the edge with padding, and never on an empty
        // bar.
        var follow = FollowStatus(host.Panel) ?? host.Status;
        if (follow.Length > 0 && ImGui.CalcTextSize(follow).X + pad * 2f < at.X - end && outlines.Count > 0)
            dl.AddText(new Vector2(at.X - pad - ImGui.CalcTextSize(follow).X, texty), Palette.U(host.Panel.Follows.Length > 0 ? Palette.LinkedEdge : Palette.Faint, 1f), follow);
        ImGui.SetCursorScreenPos(new Vector2(end, start.Y));
        // Clicking the empty area right of the crumbs asks for edit mode in the next frame.
        if (ImGui.InvisibleButton("address-end", new Vector2(MathF.Max(1f, at.X - end), row))) state.Edit = true;
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) menu = "";
        Record(host.Record + "." + host.Panel.Id);
        Tip("Click to type or paste a path; the path is selected, ready to copy. Right-click to copy it, paste one or take another panel's folder.");
        // Moves back to the bar's start and reserves the full row once more, so whatever follows
        // is laid out below the bar.
        ImGui.SetCursorScreenPos(start); ImGui.Dummy(new(width, row));
        // MenuPart = the folder when a crumb was right-clicked ("" otherwise): actions mean that folder.
        if (menu != null)
        {
            state.MenuPart = menu;
            state.MenuPath = onSegment ? menu : host.Path;
            state.MenuClip = ""; // read on the window's thread before the menu draws.
            Shell(_ => state.MenuClip = ClipboardPath());
            ImGui.OpenPopup("address-menu");
        }
        // Called every frame, so the popup stays open after the frame that opened it.
        DrawAddressMenu(host, state);
        ImGui.PopID();
    }

    private void DrawAddressMenu(AddressHost host, AddressState state)
    {
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("address-menu"))
        {
            var part = state.MenuPart; var id = host.Panel.Id;
            TextDisabled(FolderLabel(state.MenuPath), false);
            Separator();
            if (ImGui.MenuItem("Copy path", "", false, state.MenuPath.Length > 0)) Copy(state.MenuPath);
            Record(host.Record + ".copy." + id);
            Tip(FolderLabel(state.MenuPath));
            // A separate copy entry appears only when the right-clicked crumb is not the current
            // folder.
            if (part.Length > 0 && !part.Equals(host.Path, StringComparison.OrdinalIgnoreCase))
            {
                if (ImGui.MenuItem("Copy \"" + AddressName(part) + "\" path"))
                    Copy(part);
                Record(host.Record + ".copy-part." + id);
                Tip(part);
            }
            // Disabled while MenuClip is empty. A pasted path goes through the same Typed handling
            // as a typed one.
            if (ImGui.MenuItem("Paste path and go", "", false, state.MenuClip.Length > 0))
                host.Typed(state.MenuClip);
            Record(host.Record + ".paste-menu." + id);
            Tip(state.MenuClip.Length > 0 ? state.MenuClip : "The clipboard holds no path. Copy one as text, or copy a file or folder in Explorer.");
            if (ImGui.MenuItem("Type a path")) state.Edit = true;
            // Each "Copy from" entry moves this panel to another panel's folder; it does not copy
            // text.
            var others = OtherAddresses(host.Panel, host.Path);
            if (others.Count > 0)
            {
                Separator();
                for (var i = 0; i < others.Count; i++)
                {
                    var (label, path) = others[i];
                    if (ImGui.MenuItem("Copy from " + label + "##from" + i)) host.Go(path);
                    Record(host.Record + ".from." + id + "." + i);
                    Tip("Go to the folder " + label + " shows:\n" + path);
                }
            }
            var candidates = FollowCandidates(host.Panel);
            if (candidates.Count > 0)
            {
                Separator();
                for (var i = 0; i < candidates.Count; i++)
                {
                    var (leader, label) = candidates[i];
                    var following = host.Panel.Follows == leader.Id;
                    // The item is disabled when following would close a circle. The current
                    // leader's item is never disabled this way, so a follow can always be ended.
                    var circle = !following && WorkspaceLayout.FollowCircle(ActiveTab, host.Panel.Id, leader.Id);
                    if (ImGui.MenuItem("Follow " + label + "##follow" + i, "", following, !circle))
                    {
                        // Clicking toggles: the current leader is dropped, and any other leader
                        // replaces it. Removing followSeen lets the next ApplyFollows pass move
                        // this panel to the leader's folder.
                        host.Panel.Follows = following ? "" : leader.Id;
                        followSeen.Remove(host.Panel.Id);
                        SaveLayout();
                    }
                    Record(host.Record + ".follow." + id + "." + i);
                    Tip(circle ? label + " already follows this panel." : following ? "Click to stop following." : "Keep going where " + label + " goes: whenever its folder changes, this one goes there too. You can still move this one meanwhile.");
                }
            }
            var shown = state.MenuPath;
            // File commands act on the menu's path: the right-clicked crumb, or otherwise the
            // bar's own path.
            if (shown.Length > 0) DrawInlineFileCommands(new BrowseEntry(shown, AddressName(shown), true, 0, null, false), host.Panel.Id);
            // Hosts may add their own items, which get the same path.
            if (host.Items is { } items) { Separator(); items(shown); }
            EndPopup();
        }
        ImGui.PopFont();
    }

    private void AddressPaste(AddressHost host)
    {
        // The button is disabled while Frozen is set.
        if (IconButton(host.Record + "-paste", Icon.Paste, "Paste a path and go there: text on the clipboard, or a file or folder copied in Explorer (a file opens its folder).", !Frozen))
            GoToClipboardPath(host);
        Record(host.Record + ".paste." + host.Panel.Id);
    }

    private void GoToClipboardPath(AddressHost host)
    {
        // The clipboard is read inside Shell. An empty result reports a message instead of
        // navigating.
        Shell(_ =>
        {
            if (ClipboardPath() is { Length: > 0 } path) host.Typed(path); else session.ReportMessage("The clipboard holds no path.");
        });
    }

    // Every other surface's address: a map panel's folder, the Files panel's folder, a timeline
    // panel's folder. A composition's address is its chosen folder.
    private string? PanelAddress(PanelState q) => q.Kind switch
    {
        PanelKind.Files when q.FilesLocation.Kind is FilesLocationKind.ThisPC or FilesLocationKind.Folder => q.Folder,
        PanelKind.FolderMap => MapAddress(q),
        PanelKind.Composition => ScopePath(q),
        PanelKind.Timeline when q.TimelineOf is TimelineMode.Folders => ScopePath(q),
        _ => null,
    };

    // Where a typed path goes, resolved against the panel's current folder and the user's folder.
    private void ResolveTyped(PanelState p, string typed, string current, Action<string, string?> go)
    {
        // ResolveAddress takes the current folder and the user profile into account. A null result
        // sends an empty address with no query.
        var text = ResolveAddress(typed, current, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (text == null) { go("", null); return; }
        Run(async () =>
        {
            // Turning the text into a target is asynchronous. go receives the address and the
            // query that Targets.Split returns.
            var (address, query) = Targets.Split(await Targets.FromTyped(text));
            go(address, query);
        });
    }

    // The map's address: the focused folder when it is inside the map's folder, otherwise the map's folder.
    private string MapAddress(PanelState map) => string.IsNullOrEmpty(map.Folder) ? "" : session.Focus.Length > 0 && Paths.Under(session.Focus, map.Folder) ? session.Focus : map.Folder;

    // Going to a folder: inside the map it is navigated to, otherwise it becomes the map's folder.
    private void MapGo(PanelState map, string path)
    {
        // Empty paths are ignored, and nothing happens while Frozen is set.
        if (path.Length == 0 || Frozen) return;
        // Inside the map's folder, the map just navigates. Anywhere else, or when the map has no
        // folder, the path is opened as a new root.
        if (map.Folder.Length > 0 && Paths.Under(path, map.Folder)) Navigate(path);
        else OpenRoot(path);
    }

    /// <summary>
    /// Only the folder part of a typed target reaches MapGo; any query is dropped.
    /// </summary>
    private AddressHost MapHost(PanelState map, string status) => new()
    {
        Panel = map, Record = "map.address", Path = MapAddress(map), Computer = false, Inside = map.Folder, Status = status,
        Hint = "Type or paste a folder to map, or open one from ▾",
        Go = path => MapGo(map, path),
        Typed = text => ResolveTyped(map, text, MapAddress(map), (folder, _) => MapGo(map, folder)),
        PartTip = "Click to go into this folder on the map; right-click to copy it, paste a path or take another panel's folder.",
        OutsideTip = "Above this map's folder: click to map this folder instead (it is scanned).",
        Items = DrawFolderOperations,
    };

    /// <summary>
    /// A scope panel's crumbs are judged against the tab's map folder, and clicking or typing a
    /// path pins the panel there. Any scope without its own name shows as pinned.
    /// </summary>
    private AddressHost ScopeHost(PanelState p)
    {
        var host = new AddressHost
        {
            Panel = p, Record = "panel.address", Path = ScopePath(p), Computer = false, Inside = MapFolder(ActiveTab),
            Status = p.Scope switch { PanelScope.MapFolder => "same as the tab", PanelScope.Selection => "selection", PanelScope.OpenFolder => "whole map", _ => "pinned" },
            Hint = "This tab has no map folder yet", Go = path => ScopePinned(p, path, ""), Typed = text => ResolveTyped(p, text, ScopePath(p), (folder, _) => ScopePinned(p, folder, "")),
            PartTip = "Click to keep this panel on that folder (▾ goes back to the tab's); right-click to copy it, paste a path or take another panel's folder.",
            OutsideTip = "Outside the map's folder, so nothing there is scanned yet.",
        };
        return host;
    }

    private void DrawScopeInputs(PanelState p, float room)
    {
        // small is one square button plus its gap. Two of them, paste and scope, sit to the right
        // of the bar, which keeps at least 60 scaled points.
        var small = MathF.Round(S(22f)) + S(2f);
        var host = ScopeHost(p);
        DrawAddressBar(host, System.Math.Max(S(60f), room - small * 2f));
        ImGui.SameLine(0f, S(2f));
        AddressPaste(host);
        ImGui.SameLine(0f, S(2f));
        if (IconButton("scope-follow", Icon.Down, "Which folder this panel covers. " + ScopeExplain(p), true)) ImGui.OpenPopup("scope-menu");
        Record("panel.scope." + p.Kind);
        DrawScopeMenu(p);
    }

    // The selected items in the list's own order, each marked as a folder or not, and the names already taken.
    private void OpenBatchRename(PanelState p, string[] paths)
    {
        // Known entries come from the browser's listing of the panel's folder; with no listing, no
        // entry is known.
        var folder = session.Browser.Get(p.Folder);
        var known = (folder?.Entries ?? []).ToDictionary(e => e.Path, e => e.IsDirectory, StringComparer.OrdinalIgnoreCase);
        var order = CurrentFilesRows(p).Select(r => r.Path).ToList();
        // Paths are sorted by their row index in the Files list. Paths not among the rows sort
        // last and keep their given order, since OrderBy is stable. guess is true only for a path
        // the listing knows as a directory.
        var selected = paths.OrderBy(x => { var index = order.FindIndex(o => o.Equals(x, StringComparison.OrdinalIgnoreCase)); return index < 0 ? int.MaxValue : index; })
            .Select(x => (x, guess: known.TryGetValue(x, out bool real) && real)).ToArray();
        // Every listed name counts as taken, including the selected ones.
        batch = new BatchView { PanelId = p.Id, Items = selected, Taken = new HashSet<string>(known.Keys, StringComparer.OrdinalIgnoreCase) };
    }
}
