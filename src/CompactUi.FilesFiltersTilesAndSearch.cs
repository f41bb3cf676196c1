namespace BrariVo;

using System.Numerics;
using ImGuiNET;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>Replaces what the Files tree has selected.</summary>
    internal void SelectInFiles(string panelId, params string[] paths)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel != null)
        {
            var view = FilesOf(panel);
            view.Selected.Clear();
            foreach (var path in paths)
            {
                view.Selected.Add(path);
            }
            // The anchor for range selection is the last path given; with no paths it is empty, so
            // a later range select has no anchor.
            view.Anchor = paths.LastOrDefault() ?? "";
        }
    }
    /// <summary>Asks for Open in Background on the panel; the request is taken up where it is read.</summary>
    internal void OpenFilesBackground(string panelId) => filesBackgroundRequest = panelId;
    /// <summary>Opens the ordinary context menu on what is selected in a Files tree.</summary>
    internal void OpenFilesContext(string panelId)
    {
        var panel = ActiveTab.Panel(panelId);
        // Without a listing for the panel's folder there is nothing to build the menu from, so
        // nothing opens.
        if (panel == null || session.Browser.Get(panel.Folder) == null)
        {
            return;
        }

        var view = FilesOf(panel);
        // What the panel has selected, not its cursor: the row under the cursor may not be
        // selected at all, and what the menu holds is over the selection.
        var selected = CurrentFilesSelection(panel);
        if (selected.Length != 0)
        {
            // The first selected entry decides what kind of menu opens, while every selected path
            // goes along as the menu's subject.
            OpenContext(BrowseItem(selected[0]), selected.Select(e => e.Path).ToArray(), panel.Id);
        }
    }
    /// <summary>Gives the Files panel the keyboard. A test drives navigation without wanting to
    /// know which widget the panel shows in.</summary>
    internal void FocusFiles(string panelId)
    {
        focusedPanel = panelId;
        var panel = ActiveTab.Panel(panelId);
        if (panel != null)
        {
            // This clears the tree's own focus flag, so the keyboard follows focusedPanel rather
            // than staying with the tree.
            FilesOf(panel).TreeFocused = false;
        }
    }
    internal void NavigateFilesForExercise(string panelId, string path)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel?.Kind == PanelKind.Files)
        {
            BrowseTo(panel, path, true);
        }
    }
    /// <summary>Navigates as the tree does without adding a history entry: the revisit walks
    /// forward through history, and a navigation recorded while it does would erase the forward
    /// entries it is walking.</summary>
    internal void NavigateFilesQuietlyForExercise(string panelId, string path)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel?.Kind == PanelKind.Files)
        {
            BrowseTo(panel, path, false);
        }
    }
    /// <summary>What the panel's folder session is waiting on — <c>.Asked</c> once the user's yes
    /// has been sent.</summary>
    internal string FolderUseWaiting(string panelId) =>
        filesViews.TryGetValue(panelId, out var view) ? view.Visit.Asked : "";
    /// <summary>How many Files panels have a view.</summary>
    internal int FilesViewCount => filesViews.Count;
    /// <summary>Makes the Files tree show where the panel is open.</summary>
    internal void RevealFilesTree(string panelId)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel != null)
        {
            var view = FilesOf(panel);
            RevealInTree(view, panel.Folder);
            view.Reveal = true;
            view.RevealFrames = 0;
        }
    }
    internal string[] TreeRowsOf(string panelId) =>
        filesViews.TryGetValue(panelId, out var v)
            ? v.TreeRows.Select(r => $"{r.Depth}:{r.Path}:{(r.Expanded ? "open" : "")}").ToArray()
            : Array.Empty<string>();
    internal string TreeRevealState(string panelId)
    {
        if (!filesViews.TryGetValue(panelId, out var v)) { return ""; }
        // The index is -1 when the panel's folder has no row in the tree, for example before it
        // has been revealed.
        return $"{v.Reveal}/{v.RevealFrames}/rows {v.TreeRows.Count}/current {v.TreeRows.FindIndex(r => r.Path.Equals(ActiveTab.Panel(panelId)?.Folder, StringComparison.OrdinalIgnoreCase))}";
    }
    /// <summary>Types into a Files panel's filter from outside, as the field's keys would: the
    /// match-all-below flag follows the text being there.</summary>
    internal void SetFilesFilter(string panelId, string text, bool below)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel != null)
        {
            var view = FilesOf(panel);
            // The below flag only holds while there is text, the same way the field's keys set it.
            // An empty filter never looks below.
            panel.FilesBelow = below && text.Length > 0;
            // The panel's own query with only its text replaced, as the filter field writes it.
            SetPanelFilter(panel, FilterOf(panel) with { Text = text });
            // Let the match-all-below list run at once rather than after its debounce — this
            // drives state, not typing, and a test must not race a frame timing.
            view.BelowFor = "";
        }
    }
    /// <summary>The names a Files panel is showing, in order.</summary>
    internal string[] FilesShown(string panelId)
    {
        var panel = ActiveTab.Panel(panelId);
        return panel == null
            ? Array.Empty<string>()
            : CurrentFilesRows(panel).Select(r => r.Path).ToArray();
    }
    /// <summary>The size the panel has measured for a folder row, if it has one.</summary>
    internal long? FilesFolderSize(string panelId, string path)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel == null)
        {
            return null;
        }

        return session.Sizes.Get(panel.Folder) is { } answer && answer.Folders.TryGetValue(path, out var size)
            ? size.Bytes
            : null;
    }
    /// <summary>What decides whether the tree's own key handling runs — the moving part of it.</summary>
    internal (string PanelId, bool HasKeyboard, bool WantsText, string FilterText) FilesKeyStateForExercise(string panelId)
    {
        var panel = ActiveTab.Panel(panelId);
        return (focusedPanel, FilesHasKeyboard, ImGui.GetIO().WantTextInput,
            panel != null ? FilterInputOf(panel).Text : "");
    }
    /// <summary>Where the keyboard cursor is, for asserting that a click does not move it.</summary>
    internal string FilesCursor(string panelId) =>
        filesViews.TryGetValue(panelId, out var v) ? v.Cursor : "";
    internal bool TreeOpen(string panelId, string path) =>
        filesViews.TryGetValue(panelId, out var v) && v.Expanded.Contains(path);
    internal bool AddressEditing(string panelId) =>
        addressStates.TryGetValue(panelId, out var s) && (s.Active || s.Edit);
    internal string AddressTypedForExercise(string panelId) =>
        addressStates.TryGetValue(panelId, out var s) ? s.Typed : "";
    internal string[] FilesSelection(string panelId) =>
        filesViews.TryGetValue(panelId, out var v) ? v.Selected.ToArray() : Array.Empty<string>();
    /// <summary>Makes <paramref name="path"/> the cursor and selection in the panel's Files tree
    /// and gives the panel the keyboard; false when the folder does not list it.</summary>
    internal bool PickInFiles(string panelId, string path)
    {
        var panel = ActiveTab.Panel(panelId);
        var listing = panel == null ? null : session.Browser.Get(panel.Folder);
        // The match ignores case, as Windows paths do. A path the listing does not hold changes
        // neither selection nor focus.
        if (panel == null || listing?.Entries.FirstOrDefault(
                e => e.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) == null)
        {
            return false;
        }

        SelectInFiles(panelId, path);
        FilesOf(panel).Cursor = path;
        focusedPanel = panel.Id;
        return true;
    }

    /// <summary>The kind and opens-with narrowing of a panel's rows.</summary>
    private FilesNarrowing NarrowingOf(PanelState panel) => new(panel.FilesKinds, panel.FilesOpensWith, Associations);
    /// <summary>Whether anything narrows the Files view.</summary>
    internal bool FilesFilterActive(PanelState panel) =>
        FilterOf(panel).IsActive || panel.FilesKinds.Length != 0 || panel.FilesOpensWith.Length > 0;
    /// <summary>The button's caption — the filter's own <see cref="FilesNarrowing.ChipText"/> grammar.</summary>
    internal string FilesFilterChip(PanelState panel)
    {
        var query = FilterOf(panel);
        return FilesNarrowing.ChipText(query.Text, query.Clauses.Length, panel.FilesKinds,
            panel.FilesOpensWith.Length > 0 ? Associations.LabelOf(panel.FilesOpensWith) : null);
    }
    /// <summary>Clears the name filter, the kinds and the opens-with choice. Clearing an active name
    /// filter goes through <see cref="SetPanelFilter"/>; otherwise the layout is saved here.</summary>
    internal void ClearFilesFilters(PanelState panel)
    {
        panel.FilesKinds = Array.Empty<string>();
        panel.FilesOpensWith = "";
        if (FilterOf(panel).IsActive)
        {
            // SetPanelFilter saves the layout itself, so returning here keeps the layout from
            // being saved twice.
            SetPanelFilter(panel, new FilterQuery());
            return;
        }

        SaveLayout();
    }
    /// <summary>"N of M shown" while the list is the folder's own (even when the filter hides
    /// nothing), then whole-drive language: N found below, or still looking.</summary>
    internal static string FilesFilteredCount(int matched, int shown, bool lookingBelow, bool belowSearching, bool belowCapped) =>
        !lookingBelow ? $"{Count(matched)} of {Count(shown)} shown" :
        !belowSearching ? $"{Count(matched)} found below{(belowCapped ? " (the first 2,000)" : "")}" : "looking below…";
    private void DrawFilesFilterMenu(WorkspaceTab tab, PanelState panel)
    {
        var filterInput = FilterInputOf(panel);
        var filter = FilterOf(panel);
        var secondary = panel.FilterFollows.Length > 0 ? tab.Panel(panel.FilterFollows) : null;
        TextDisabled("Name", false);
        if (ImGui.IsWindowAppearing())
        {
            // Opening the menu hands its name field the keyboard.
            filterInput.Focus = true;
        }
        FilterTextField(panel, filterInput, filter, secondary, S(240),
            "Shows only names with this text, or names that fit * and ? (*.jpg). Folders are matched by name too.");
        Record("files.filter.name." + panel.Id);
        Record("panel.filter." + panel.Id);
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right))
        {
            ImGui.OpenPopup("panel-filter-menu");
        }
        DrawFilterMenu(tab, panel, filter, secondary);
        if (filterInput.Active && (ImGui.IsKeyPressed(ImGuiKey.Enter, false) || ImGui.IsKeyPressed(ImGuiKey.KeypadEnter, false)))
        {
            // Enter in the name field accepts the filter and closes the menu.
            ImGui.CloseCurrentPopup();
        }
        if (ImGui.MenuItem("Look below this folder too", "", panel.FilesBelow))
        {
            ToggleFilesBelow(panel);
        }
        Record("files.filter.below." + panel.Id);
        Tip(FilesBelowTip);
        if (Conditional(panel) && ImGui.MenuItem("Conditions…", "Ctrl+Shift+F"))
        {
            conditionsFor = panel.Id;
            conditionsRequested = true;
        }
        Record("files.filter.conditions." + panel.Id);
        Separator();
        TextDisabled("Kind", false);
        for (var i = 0; i < FilesNarrowing.KindNames.Length; i++)
        {
            var kind = FilesNarrowing.KindNames[i];
            var enabled = panel.FilesKinds.Contains(kind);
            if (Checkbox($"{kind}##kind{i}", ref enabled))
            {
                // The kinds are normalized after every tick or untick, so repeated kinds cannot
                // pile up in the list.
                panel.FilesKinds = FilesNarrowing.NormalizeKinds(enabled
                    ? panel.FilesKinds.Append(kind)
                    : panel.FilesKinds.Where(k => k != kind));
                SaveLayout();
            }
            Record($"files.filter.kind{i}.{panel.Id}");
            if (i == 0)
            {
                Tip("Shows only files of the ticked kinds, as the map's Lens sorts them by extension. Folders stay listed.");
            }
        }
        Separator();
        TextDisabled("Opens with", false);
        DrawFilesOpensWith(panel);
        Separator();
        ImGui.BeginDisabled(!FilesFilterActive(panel));
        if (ImGui.MenuItem("Clear filters"))
        {
            ClearFilesFilters(panel);
        }
        Record("files.filter.clear." + panel.Id);
        ImGui.EndDisabled();
    }
    /// <summary>"Opens with ▸" as choices, not commands: the current folder's top handlers (from
    /// the service's association index, asked for via <see cref="FilesNarrowing.Request"/>),
    /// each with the count of files it would show.</summary>
    private void DrawFilesOpensWith(PanelState panel)
    {
        var listing = panel.FilesLocation.IsFileSystem && panel.Folder.Length > 0
            ? session.Browser.Get(panel.Folder) : null;
        if (listing == null || listing.Error != null)
        {
            TextDisabled(
                listing?.Error != null ? "This folder cannot be listed."
                : panel.FilesLocation.IsFileSystem && panel.Folder.Length > 0 ? "Listing…" : "Open a folder to list its programs.",
                false);
            return;
        }
        var hidden = Settings.ShowHiddenFiles;
        var generation = Associations.Generation;
        // The rows are rebuilt whenever the listing object, the hidden-files setting, the
        // association generation or the chosen program changes. Otherwise the counts from an
        // earlier frame are reused.
        if (!filesOpensRows.TryGetValue(panel.Id, out var rows) || !ReferenceEquals(rows.Listing, listing) ||
            rows.Hidden != hidden || rows.Generation != generation || rows.Chosen != panel.FilesOpensWith)
        {
            FilesNarrowing.Request(Associations, listing, hidden);
            // The cache is dropped whole rather than trimmed once it passes the limit, so it
            // cannot grow without bound as panels come and go.
            if (filesOpensRows.Count > McpPathLimit)
            {
                filesOpensRows.Clear();
            }
            filesOpensRows[panel.Id] = rows = new OpensRows(listing, hidden, generation, panel.FilesOpensWith,
                FilesNarrowing.OpensWithRows(FilesNarrowing.ExtensionCounts(listing, hidden), Associations,
                    panel.FilesOpensWith, 12));
        }
        var matched = rows.Rows;
        for (var i = 0; i < matched.Length; i++)
        {
            var (program, count) = matched[i];
            var chosen = program.Key.Equals(panel.FilesOpensWith, StringComparison.OrdinalIgnoreCase);
            if (ImGui.Selectable($"{Fit(program.Label, S(170))}##opens{i}", chosen))
            {
                // Clicking the program already chosen clears the choice, so each row works as a
                // toggle.
                panel.FilesOpensWith = chosen ? "" : program.Key;
                SaveLayout();
            }
            Record($"files.filter.opens{i}.{panel.Id}");
            // The count right-aligned in the row's own width — which the menu gives every
            // selectable, so the columns line up down the list.
            var min = ImGui.GetItemRectMin();
            var max = ImGui.GetItemRectMax();
            var text = Count(count);
            var size = ImGui.CalcTextSize(text);
            // The text sits 6 scaled pixels in from the row's right edge and is centred in the
            // row's height.
            ImGui.GetWindowDrawList().AddText(new Vector2(max.X - size.X - S(6), min.Y + (max.Y - min.Y - size.Y) / 2),
                Palette.U(Palette.Muted), text);
            // Keys starting with "app:" show their label in the tip; other keys show the key
            // itself.
            Tip(program.Key.StartsWith("app:", StringComparison.Ordinal)
                ? program.Label : program.Key);
        }
        if (Associations.Busy)
        {
            TextDisabled("Reading file types…", false);
        }
        else if (matched.Length == 0)
        {
            TextDisabled("No programs open files here.", false);
        }
    }

    private unsafe void DrawFileTiles(PanelState panel, FilesView view, BrowseEntry[] ordered, bool grouped = false)
    {
        var gap = S(8);
        var avail = Math.Max(1, ImGui.GetContentRegionAvail().X);
        var side = FileViewGeometry.TileSide(ItemViewStep(panel));
        var tileH = side;
        var columns = FileViewGeometry.Columns(avail, side, gap);
        view.TileWidth = side;
        // The row start in screen coordinates with the horizontal scroll taken back out, so the
        // column geometry does not count the scroll twice.
        view.RowLeft0 = ImGui.GetCursorScreenPos().X + ImGui.GetScrollX();
        view.TileColumns = columns;
        view.RowHeight = tileH + ImGui.GetStyle().ItemSpacing.Y;
        // The clipper works in window-local rows, so its grid has to start at the child's content
        // start in those coordinates.
        view.RowTop0 = ContentY(ImGui.GetCursorScreenPos().Y);
        // This PC lists its places in groups, each under a label line (GroupedGrid).
        var starts = grouped ? ThisPc.GroupStarts(ordered) : Array.Empty<(PlaceGroup group, int start)>();
        view.Grid = grouped && ordered.Length > 0
            ? new GroupedGrid(ordered, starts.Select(g => g.start).ToArray(), columns, view.RowHeight,
                GroupLabelLineHeight())
            : null;
        if (view.RestoreScroll is { } restored)
        {
            // The restore is clamped to the current maximum scroll and used once. A content height
            // that has shrunk cannot leave the view past its end.
            ImGui.SetScrollY(Math.Min(restored, ImGui.GetScrollMaxY()));
            view.RestoreScroll = null;
        }
        if (view.ScrollToCursor)
        {
            var at = Array.FindIndex(ordered, entry => entry.Path.Equals(view.Cursor, StringComparison.OrdinalIgnoreCase));
            if (at >= 0)
            {
                // This puts the cursor's row one row below the top. With 4 columns and the cursor
                // at index 9, the row is 9 / 4 = 2. Its top is RowTop0 + 2 × RowHeight, and one
                // RowHeight less is scrolled to, never below 0.
                ImGui.SetScrollY(Math.Max(0, (view.Grid?.Top(at, view.RowTop0) ?? view.RowTop0 + at / columns * view.RowHeight) - view.RowHeight));
            }
            view.ScrollToCursor = false;
        }
        // ListClipper draws nothing above DisplayStart and nothing below DisplayEnd: a 100 000-file
        // folder is thousands of rows and the window shows a couple of dozen.
        var count = ordered.Length;
        // This is a ceiling division: 10 entries in 4 columns make 3 rows, the last holding 2.
        var rows = (count + columns - 1) / columns;
        if (view.Grid is { } layout)
        {
            // ImGui's own navigation skips the tiles. The flag is pushed and popped around the
            // tile drawing only.
            ImGui.PushItemFlag(ImGuiItemFlags.NoNav, true);
            for (var g = 0; g < starts.Length; g++)
            {
                DrawGroupLabelLine(starts[g].group);
                var end = g + 1 < starts.Length ? starts[g + 1].start : ordered.Length;
                for (var i = starts[g].start; i < end; i++)
                {
                    // A tile in any column past the first joins the previous tile's line. The
                    // grouped grid restarts its columns after each label.
                    if (layout.Column(i) > 0)
                    {
                        ImGui.SameLine(0, gap);
                    }
                    var entry = ordered[i];
                    FileRowName(panel, view, ordered, i, new LinkRef("", null, entry.Path, null, false, entry.IsDirectory, null),
                        default, new Vector2(side, tileH));
                }
            }
            ImGui.PopItemFlag();
            RubberBand(view, ordered);
            view.ListScroll = ImGui.GetScrollY();
            view.ListHeight = ImGui.GetWindowHeight();
            view.ListBottomScreen = ImGui.GetWindowPos().Y + view.ListHeight;
            // The grouped grid draws every tile without the clipper and returns before the
            // empty-folder message. It only exists when there are entries.
            return;
        }
        // The clipper is created natively, so it has to be ended and then destroyed below on every
        // pass.
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        clipper.Begin(rows, view.RowHeight);
        ImGui.PushItemFlag(ImGuiItemFlags.NoNav, true);
        while (clipper.Step())
        {
            for (var row = clipper.DisplayStart; row < clipper.DisplayEnd; row++)
            {
                for (var col = 0; col < columns; col++)
                {
                    var i = row * columns + col;
                    // The last row may be short; the loop stops at the final entry instead of
                    // indexing past it.
                    if (i >= count)
                    {
                        break;
                    }
                    if (col > 0)
                    {
                        ImGui.SameLine(0, gap);
                    }
                    var entry = ordered[i];
                    var link = new LinkRef("", null, entry.Path, null, false, entry.IsDirectory, null);
                    FileRowName(panel, view, ordered, i, link, default, new Vector2(side, tileH));
                }
            }
        }
        ImGui.PopItemFlag();
        clipper.End();
        clipper.Destroy();
        RubberBand(view, ordered);
        if (count == 0)
        {
            TextDisabled(FilesFilterActive(panel) ? "Nothing matches this filter." : "This folder is empty.", false);
        }
        view.ListScroll = ImGui.GetScrollY();
        view.ListHeight = ImGui.GetWindowHeight();
        // The viewport's bottom, which is the child window's while the tiles render inside one:
        // measured directly here rather than recovered from the other geometry.
        view.ListBottomScreen = ImGui.GetWindowPos().Y + view.ListHeight;
    }

    // ── Searching inside a Files panel ──
    // Two scopes, "this folder and below" and "everywhere". The panel's kind and its folder do
    // not change.

    /// <summary>The search a Files panel is waiting on, made on first need. Its scope is remembered
    /// for the panel rather than taken per search.</summary>
    private FilesSearchInput FilesSearchOf(PanelState panel)
    {
        if (!filesSearchInputs.TryGetValue(panel.Id, out var input))
        {
            // Negative, so the empty stamp can never equal a generation the field holds.
            filesSearchInputs[panel.Id] = input = new FilesSearchInput(--filesSearchGeneration);
        }
        return input;
    }

    private static bool FilesSearchLocation(PanelState panel) => panel.FilesLocation.Kind is FilesLocationKind.Folder or FilesLocationKind.ThisPC;
    private static bool FilesLiveQuery(PanelState panel) => panel.FilesLocation is { IsQuery: true, FavouriteId: "" };
    /// <summary>The Files header's fixed height in field rows: 3 while the panel is at a folder or
    /// drives location or shows a live query, 2 otherwise.</summary>
    private static int FilesHeaderRows(PanelState panel) => FilesSearchLocation(panel) || FilesLiveQuery(panel) ? 3 : 2;

    /// <summary>The Files panel's own Ctrl+F / Ctrl+E. If several panels are up it goes to the one
    /// the user is working in, so it only applies to the Files panel that has focus. Returns whether
    /// it asked for the field to open; the caller then puts the query in it via
    /// <see cref="StartFilesSearch"/>.</summary>
    private bool FilesSearchShortcut(PanelState panel)
    {
        // The shortcut does nothing when this panel lacks focus, an action dialog is up or any
        // popup is open, so only one panel answers it.
        if (focusedPanel != panel.Id || ActionDialogOpen || ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId))
        {
            return false;
        }
        var io = ImGui.GetIO();
        // Ctrl+F or Ctrl+E, with no other modifier held.
        if (!io.KeyCtrl || io.KeyAlt || io.KeyShift || !(ImGui.IsKeyPressed(ImGuiKey.F, false) || ImGui.IsKeyPressed(ImGuiKey.E, false)))
        {
            return false;
        }
        // Dropping the filter and address-bar focus and edit state lets the search field take the
        // keys that follow.
        FilterInputOf(panel).Focus = false;
        var state = AddressOf(panel);
        state.Edit = state.Active = state.KeepTyped = false;
        return true;
    }

    /// <summary>Opens a Files panel's search in the address bar with <paramref name="text"/>.
    /// <paramref name="reuseEdit"/> keeps the address bar's edit open with the caret where it
    /// already was, and gives the search box a fresh field.</summary>
    private void StartFilesSearch(PanelState panel, string text, bool reuseEdit = false)
    {
        var input = FilesSearchOf(panel);
        // A null origin means the search covers every drive. It is also null whenever the location
        // is not on the file system.
        var origin = panel.FilesLocation.IsFileSystem && !input.Everywhere ? panel.Folder : null;
        OpenAddressSearch(panel, origin, text);
        if (reuseEdit)
        {
            var query = QueryOf(panel);
            query.FieldGeneration = input.Generation;
            query.Focus = query.CaretToEnd = false;
            // A fresh negative generation changes the box's ImGui ID, so the next frame shows an
            // empty field rather than the text that moved to the address bar.
            input.Generation = --filesSearchGeneration;
        }
    }

    /// <summary>A Files panel's search box: the magnifier, the field and the scope choice on the
    /// right. The first key typed opens the search in the address bar.</summary>
    private void DrawFilesSearchBox(PanelState panel, float width, bool focus)
    {
        var input = FilesSearchOf(panel);
        // A location that is not on the file system has no folder to search below, so the scope is
        // always "all" there.
        var all = !panel.FilesLocation.IsFileSystem || input.Everywhere;
        var hint = all ? "Search everywhere" : "Search " + AddressName(panel.Folder);
        var height = MathF.Round(S(22));
        var pad = S(2);
        var magnifier = S(18);
        // The scope button is sized for "here" and also holds "all".
        var scopeWidth = FieldLayout("here", float.PositiveInfinity, scale, false, false).Item2;
        // The field gets what the magnifier, the scope button and the padding on both sides leave.
        var fieldWidth = width - scopeWidth - pad * 2 - magnifier;
        var min = ImGui.GetCursorScreenPos();
        var max = min + new Vector2(width, height);
        var draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(min, max, Palette.U(Palette.Field, 1));
        Bevel.Draw(draw, min, max, Relief.Sunken);
        this.DrawIcon(draw, Icon.Search, min + new Vector2(magnifier / 2 + pad, height / 2), S(9), Palette.U(Palette.Muted, 1));
        if (ImGui.InvisibleButton("files-search-magnifier", new Vector2(magnifier, height)))
        {
            focus = true;
        }
        ImGui.SameLine(0, 0);
        if (focus)
        {
            ImGui.SetWindowFocus();
            ImGui.SetKeyboardFocusHere();
        }
        ImGui.SetNextItemWidth(fieldWidth);
        ImGui.PushStyleColor(ImGuiCol.FrameBg, Vector4.Zero);
        ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, Vector4.Zero);
        ImGui.PushStyleColor(ImGuiCol.FrameBgActive, Vector4.Zero);
        ImGui.PushStyleVar(ImGuiStyleVar.FrameBorderSize, 0);
        ImGui.PushStyleVar(ImGuiStyleVar.FramePadding,
            new Vector2(S(3), Math.Max(0, (height - ImGui.GetTextLineHeight()) / 2)));
        var typed = "";
        // The typed text starts empty every frame and the buffer is 257 long. Any key typed is
        // handed on at once below instead of building up in this field.
        ImGui.InputTextWithHint($"##query{input.Generation}", Fit(hint, fieldWidth - S(6)), ref typed, 257,
            ImGuiInputTextFlags.EscapeClearsAll);
        ImGui.PopStyleVar(2);
        ImGui.PopStyleColor(3);
        Record("files.search." + panel.Id);
        Tip(hint + " [Ctrl+F or Ctrl+E]");
        ImGui.SetCursorScreenPos(new Vector2(max.X - scopeWidth, min.Y));
        if (Field("files-search-scope", all ? "all" : "here", scopeWidth, null, null, "Search scope",
                "files.search.scope." + panel.Id, null, false, false, true, ImGuiButtonFlags.None))
        {
            ImGui.OpenPopup("files-search-scope-menu");
        }
        // The cursor goes back to the box's start so one dummy of the full size reserves the
        // layout space for all the hand-placed parts.
        ImGui.SetCursorScreenPos(min);
        ImGui.Dummy(new Vector2(width, height));
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("files-search-scope-menu"))
        {
            DrawFilesSearchScope(panel);
            EndPopup();
        }
        ImGui.PopFont();
        if (typed.Length > 0)
        {
            StartFilesSearch(panel, typed, reuseEdit: true);
        }
    }

    private void DrawFilesSearchScope(PanelState panel)
    {
        var input = FilesSearchOf(panel);
        var here = panel.FilesLocation.IsFileSystem;
        // "This folder and below" is disabled, and never ticked, when the location is not on the
        // file system.
        if (ImGui.MenuItem("This folder and below", "", here && !input.Everywhere, here))
        {
            input.Everywhere = false;
        }
        Record("files.search.here." + panel.Id);
        if (ImGui.MenuItem("Everywhere (every covered drive)", "", !here || input.Everywhere))
        {
            input.Everywhere = true;
        }
        Record("files.search.all." + panel.Id);
    }

    /// <summary>The header of a Files panel showing a live query: navigation, then the query's
    /// address or field in the room that is left.</summary>
    private void DrawFilesLiveQueryInputs(PanelState panel, float room, bool focus)
    {
        var query = QueryOf(panel);
        var address = AddressOf(panel);
        var editing = address.Edit || address.Active;
        if (focus)
        {
            ImGui.SetWindowFocus();
            query.Focus = true;
        }
        // Escape in the empty query field goes back to the folder the search came from.
        FilesLocation? previous = null;
        // Escape only goes back when the query is empty, no popup is open, the address bar is not
        // editing and the query field itself holds the active ID.
        var back = !editing && query.Text.Length == 0 && ImGui.IsKeyPressed(ImGuiKey.Escape, false) &&
            !ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId) &&
            igGetActiveID() == ImGui.GetID($"##query{query.FieldGeneration}") &&
            FilesOf(panel).Back.TryPeek(out previous);
        // Back is taken only when the previous location is a folder or the drives list; other
        // history entries leave Escape to the field.
        back = back && previous!.Kind is FilesLocationKind.Folder or FilesLocationKind.ThisPC;
        if (back)
        {
            GoBack(panel);
            // After going back the panel is no longer a live query, so the ordinary Files header
            // is drawn in its place this frame.
            DrawFilesInputs(panel, room);
            return;
        }
        // Below 156 scaled pixels there is no room for navigation, so the field or the address bar
        // takes the whole width.
        if (room < S(156))
        {
            query.HeaderFieldFrame = ImGui.GetFrameCount();
            if (editing)
            {
                DrawAddressBar(QueryCommandHost(panel, query), room);
                return;
            }
            DrawQueryField(panel, query, room, false, 0);
            return;
        }
        var left = ImGui.GetCursorScreenPos().X;
        // From 210 scaled pixels the full Back, Forward and Up buttons fit; between 156 and 210
        // they fold into a menu.
        if (room >= S(210))
        {
            DrawFilesNavigation(panel, "The folder this searches [Alt+Up]", true);
        }
        else
        {
            var files = FilesOf(panel);
            if (this.IconButton("files-query-more", Icon.Dots, "Search navigation", true, false, null, false, false, false))
            {
                ImGui.OpenPopup("files-query-more");
            }
            if (ImGui.BeginPopup("files-query-more"))
            {
                if (ImGui.MenuItem("Back", "Alt+Left", false, files.Back.Count > 0))
                {
                    GoBack(panel);
                }
                if (ImGui.MenuItem("Forward", "Alt+Right", false, files.Forward.Count > 0))
                {
                    GoForward(panel);
                }
                if (ImGui.MenuItem("Up", "Alt+Up"))
                {
                    GoUp(panel);
                }
                EndPopup();
            }
            ImGui.SameLine(0, S(4));
        }
        if (!FilesLiveQuery(panel))
        {
            // The dummy keeps the header's row height when there is no query field to draw.
            ImGui.Dummy(new Vector2(1, S(22)));
            return;
        }
        query = QueryOf(panel);
        // The field takes whatever width the navigation left, and at least 1.
        var fieldWidth = Math.Max(1, room - (ImGui.GetCursorScreenPos().X - left));
        query.HeaderFieldFrame = ImGui.GetFrameCount();
        if (editing)
        {
            DrawAddressBar(QueryCommandHost(panel, query), fieldWidth);
            return;
        }
        DrawQueryAddress(panel, query, fieldWidth);
    }

    /// <summary>Back, Forward and Up for a Files panel.</summary>
    private void DrawFilesNavigation(PanelState panel, string upTip, bool canGoUp)
    {
        var files = FilesOf(panel);
        if (this.IconButton("files-back", Icon.Back, "Back [Alt+Left, or the mouse's back button]",
                files.Back.Count > 0, false, null, false, false, false))
        {
            GoBack(panel);
        }
        Record("files.back");
        Record("files.back." + panel.Id);
        ImGui.SameLine(0, S(2));
        if (this.IconButton("files-forward", Icon.Forward, "Forward [Alt+Right, or the mouse's forward button]",
                files.Forward.Count > 0, false, null, false, false, false))
        {
            GoForward(panel);
        }
        Record("files.forward");
        Record("files.forward." + panel.Id);
        ImGui.SameLine(0, S(2));
        if (this.IconButton("files-up", Icon.Up, upTip, canGoUp, false, null, false, false, false))
        {
            GoUp(panel);
        }
        Record("files.up");
        Record("files.up." + panel.Id);
        ImGui.SameLine(0, S(6));
    }
}
