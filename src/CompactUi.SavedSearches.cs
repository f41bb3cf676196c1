/*
 * Persists a result table's column layout through ImGui's ini text, draws the bounded quick-find
 * result list, and keeps query panes' saved-search state in step with Favourites. A query's saved
 * pin lives either on a Files pane's location or on its SearchView; QuerySavedLocation and
 * SetQuerySavedLocation always read and write the same one of the two. Saving is split across
 * frames: AskSaveSearch fills the saveSearch* fields and raises saveSearchRequested,
 * DrawSavedSearchEditor opens the popup on its next call and resolves the draft, and
 * CompleteSearchSave adopts the stored entry into the panel whose id was kept in saveSearchPanel.
 * Column capture reads ImGui's layout only on the second call after a mouse release. Service
 * status is polled at most every two seconds off the UI path, and only the last observation is
 * kept.
 */
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Loads settings only when they pass the five-column check, wrapping them in an ini section
    /// keyed by the table id as eight hex digits and a count of 5. For example, table 0x1A2B gives
    /// the header "[Table][0x00001A2B,5]". The body is first rewritten by
    /// FilesViewDefaults.WithFontSize for the current font size.
    /// </summary>
    internal static void LoadResultColumns(uint table, string settings)
    {
        if (!FilesViewDefaults.ValidColumns(settings, 5)) return;
        ImGui.LoadIniSettingsFromMemory(
            $"[Table][0x{table:X8},5]" + "\n" + FilesViewDefaults.WithFontSize(settings, ImGui.GetFontSize()) + "\n");
    }
    /// <summary>
    /// Returns the body of this table's section in ImGui's saved ini, or "" when ImGui holds no
    /// section for the id yet.
    /// </summary>
    private static string ResultColumnSettings(uint tableId)
    {
        string ini = ImGui.SaveIniSettingsToMemory();
        string header = $"[Table][0x{tableId:X8},5]\n";
        // The header match ignores case, so a lower-case hex id in the saved text still matches.
        int start = ini.IndexOf(header, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return "";
        start += header.Length;
        // A blank line ends an ini section; without one the section runs to the end of the text.
        int end = ini.IndexOf("\n\n", start, StringComparison.Ordinal);
        // Prefixes a bare eight-digit UserID with 0x, so "UserID=ABCDEF12" becomes
        // "UserID=0xABCDEF12". An already prefixed "UserID=0x0000ABCD" is left alone because 'x'
        // is not a hex digit.
        return System.Text.RegularExpressions.Regex.Replace(
            (end < 0 ? ini[start..] : ini[start..end]).TrimEnd(),
            @"\bUserID=([0-9A-Fa-f]{8})\b", "UserID=0x$1");
    }
    /// <summary>
    /// Drops carriage returns and every whitespace-led Sort token, so "Column 2 Width=120 Sort=0v"
    /// becomes "Column 2 Width=120".
    /// </summary>
    private static string WithoutResultSort(string settings)
    {
        return System.Text.RegularExpressions.Regex.Replace(
            settings.Replace("\r", ""), @"[ \t]+Sort=\S+", "");
    }
    internal static string WithResultSort(string settings, int column, bool descending)
    {
        // Existing sort tokens are removed first, so at most one column carries a sort afterwards.
        // Empty lines are discarded.
        var lines = WithoutResultSort(settings)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        // A negative column means no sort, and only the stripped layout is returned.
        if (column < 0) return string.Join('\n', lines);
        // The trailing space in the prefix test keeps "Column 1" from matching "Column 12".
        int index = lines.FindIndex(l => l == "Column " + column
            || l.StartsWith("Column " + column + " ", StringComparison.Ordinal));
        // When the column has no line yet, a bare "Column N" line is appended to carry the sort.
        if (index < 0) { index = lines.Count; lines.Add("Column " + column); }
        // For example, column 3 descending turns "Column 3 Width=80" into "Column 3 Width=80
        // Sort=0^"; ascending appends "Sort=0v" instead.
        lines[index] += " Sort=0" + (descending ? "^" : "v");
        return string.Join('\n', lines);
    }
    private void CaptureResultColumns(PanelState panel, ResultItems items)
    {
        if (ImGui.IsMouseReleased(ImGuiMouseButton.Left))
        {
            // Drag and incomplete click events may leave the table state pending.
            // Two frames covers the release transition without watching every frame.
            items.CaptureColumns = 2;
            return;
        }
        // Trace: a release sets the counter to 2. The next call decrements it to 1 and returns.
        // The call after that decrements it to 0 and reads the layout. With the counter already at
        // 0, nothing is read.
        if (items.CaptureColumns <= 0 || --items.CaptureColumns > 0) return;
        // Width, order and visibility are durable. Scroll position and transient
        // ImGui-owned sort direction are not stored in this layout field.
        string normalized = WithoutResultSort(ResultColumnSettings(items.TableId));
        // The layout is written only when the stripped text differs from the stored one and still
        // passes the five-column check, so unchanged frames cause no save.
        if (normalized != panel.ItemColumns && FilesViewDefaults.ValidColumns(normalized, 5))
        {
            panel.ItemColumns = normalized;
            SaveLayout();
        }
    }
    // Use a bounded, scrollable child independently of the root surface. It has
    // an explicit height.
    private void DrawQuickFileItems(string id, ResultItems items)
    {
        // The "find.local" section uses the local inspection owner; every other id uses the
        // indexed owner. The owner is marked and the selection reconciled before anything is
        // drawn.
        string owner = id == "find.local" ? QuickLocalInspectionOwner : QuickIndexedInspectionOwner;
        MarkTransientResultOwner(owner);
        ReconcileResultSelection(items, owner);
        // The height is capped at S(280) or 35% of the viewport height, then capped again by the
        // content. In tile mode the content is ceil(hits / columns) rows of tile side; in list
        // mode it is hits times the row height. It is never less than one row height and 1 pixel.
        // For example, 10 tiles in 4 columns need 3 rows.
        float height = Math.Min(S(280f), viewport.Y * 0.35f);
        height = Math.Min(Math.Max(1f, height), Math.Max(ItemListHeight(QuickFindViewStep),
            FileViewGeometry.Tiles(QuickFindViewStep)
                ? FileViewGeometry.TileSide(QuickFindViewStep) * (float)Math.Ceiling(
                    items.Hits.Length / (double)FileViewGeometry.Columns(
                        ImGui.GetContentRegionAvail().X,
                        FileViewGeometry.TileSide(QuickFindViewStep), S(8f)))
                : items.Hits.Length * ItemListHeight(QuickFindViewStep)));
        ImGui.BeginChild(id + ".section", new Vector2(0, height), ImGuiChildFlags.None,
            ImGuiWindowFlags.HorizontalScrollbar);
        // The finally block pairs EndChild with BeginChild on both early returns as well.
        try
        {
            if (FileViewGeometry.Tiles(QuickFindViewStep))
            {
                DrawResultItems(id, items, QuickFindViewStep, SetQuickFindViewStep,
                    owner, n => OpenQuickResult(n), -1, false, null);
                return;
            }
        // Zoom handling reads RowHeight and RowTop from the previous frame, because they are only
        // refreshed below. A changed step is applied, and drawing is skipped for this frame.
        int next = HandleItemZoom(id, QuickFindViewStep, items.Hits.Length, items.RowHeight, 1, 0f, items.RowTop);
        if (next != QuickFindViewStep) { SetQuickFindViewStep(next); return; }
        // The row stride includes the item spacing, so the stored height matches the distance
        // between drawn rows for ResultScroll and later zoom handling.
        items.RowHeight = ItemListHeight(QuickFindViewStep) + ImGui.GetStyle().ItemSpacing.Y;
        items.RowTop = ContentY(ImGui.GetCursorScreenPos().Y); items.Columns = 1;
        ResultScroll(items, null);
        for (int i = 0; i < items.Hits.Length; i++)
        {
            var hit = items.Hits[i];
            // Pushing the path makes each row's ID unique, and "###" keeps the selectable's ID
            // independent of its visible name.
            ImGui.PushID(hit.Path);
            DrawItemListIcon(hit.Path, hit.IsDirectory, QuickFindViewStep);
            if (ImGui.Selectable(hit.Name + "###quick-file", items.Selected.Contains(hit.Path),
                ImGuiSelectableFlags.AllowDoubleClick,
                new Vector2(Math.Max(1f, ImGui.GetContentRegionAvail().X), ItemListHeight(QuickFindViewStep)))) ResultClicked(items, i, owner, OpenQuickResult);
            ResultItemCommands(items, i, owner, OpenQuickResult);
            ImGui.PopID();
        }
        // Empty-area clicks and keyboard handling run after all rows, so they see this frame's
        // selection.
        ResultEmptyClick(items, owner);
        ResultKeys(items, owner, OpenQuickResult);
        }
        finally { ImGui.EndChild(); }
    }
    // Keep Find dismissal only in the owning find window.
    private void OpenQuickResult(NameHit hit)
    {
        OpenHit(hit);
        findOpen = false;
    }
    // Assert the suggested edit state before invoking the ordinary save command.
    internal string SavedSearchSuggestedNameForExercise { get { return saveSearchName; } }
    /// <summary>
    /// Adds the search under the given parent, persists Favourites immediately, and returns the new
    /// entry's id.
    /// </summary>
    internal string AddSavedSearchForExercise(string parent, string name, SearchDefinition definition)
    {
        string id = Settings.Favourites.AddSearch(parent, name, definition);
        SaveFavourites();
        return id;
    }
    // Where THIS query is: the Files route's committed place when the pane
    // is a Files one, else the search's own pin.
    private FilesLocation QuerySavedLocation(PanelState panel, SearchView view)
    {
        // A null result means the query has no saved pin; callers treat it as unsaved.
        return panel.Kind == PanelKind.Files && panel.FilesLocation.IsQuery
            ? panel.FilesLocation : view.SavedLocation;
    }
    private void SetQuerySavedLocation(PanelState panel, SearchView view, FilesLocation location)
    {
        // Writes to the same place QuerySavedLocation reads. A Files pane always takes the
        // location, even one that is not a query.
        if (panel.Kind == PanelKind.Files)
        {
            panel.FilesLocation = location;
        }
        else
        {
            view.SavedLocation = location;
        }
        // A location without a query keeps the current definition, but the offset is always taken
        // from the location.
        if (location.Query != null) view.Definition = location.Query;
        view.Offset = location.Offset;
    }
    // Refresh a loaded saved query before a mutation or next render uses its
    // snapshot.
    private void SyncSavedSearchLocation(PanelState panel, SearchView view)
    {
        var saved = QuerySavedLocation(panel, view);
        if (saved == null) return;
        // When reconciling against current Favourites yields a different location, it is adopted
        // wholesale along with its query and offset.
        var reconciled = saved.Reconcile(Settings.Favourites);
        if (reconciled != saved)
        {
            SetQuerySavedLocation(panel, view, reconciled);
            return;
        }
        // Otherwise a Files pane's stored query wins over a definition that drifted from it.
        if (panel.Kind == PanelKind.Files && saved.Query is { } stored
            && stored != view.Definition)
        {
            view.Definition = stored;
        }
    }
    internal void SyncSavedSearchLocation(PanelState panel)
    {
        // Only query locations have a saved-search pin to sync; folder locations are skipped.
        if (panel.FilesLocation.IsQuery)
        {
            SyncSavedSearchLocation(panel, QueryOf(panel));
        }
    }
    internal void OpenSavedSearch(PanelState panel, string favouriteId, bool newTab = false)
    {
        var entry = Settings.Favourites.Find(favouriteId);
        // Unknown ids and entries that are not saved searches are ignored without feedback.
        if (entry == null || !entry.SavedSearch) return;
        var location = FilesLocation.ForSavedSearch(entry);
        if (newTab)
        {
            NewFolderTab(panel, location);
            return;
        }
        BrowseTo(panel, location);
    }

    private void DrawFilesQueryInputs(PanelState panel, float room)
    {
        var address = AddressOf(panel);
        var view = QueryOf(panel);
        // While the address is being edited or is active, only the address bar is drawn. The
        // current frame number is stamped on the view.
        if (address.Edit || address.Active)
        {
            view.HeaderFieldFrame = ImGui.GetFrameCount();
            DrawAddressBar(QueryCommandHost(panel, view), Math.Max(1, room));
            return;
        }
        float inputStart = ImGui.GetCursorPosX();
        var files = FilesOf(panel);
        var node = EnsureFilesView(panel);
        // The location is reconciled on every draw, so the name, parent and tooltip below reflect
        // the current Favourites.
        var saved = panel.FilesLocation.Reconcile(Settings.Favourites);
        bool isGroup = saved.FavouriteId.Length > 0;
        if (IconButton("files-tree-toggle", Icon.Sidebar,
            "Show or hide folder tree", true,
            node.FilesTreeVisible == true)) { node.FilesTreeVisible = node.FilesTreeVisible != true; SaveLayout(); }
        Record("files.tree.toggle." + panel.Id);
        ImGui.SameLine(0f, S(2f));
        // Back and Forward buttons need at least S(160) of room; otherwise they appear only in the
        // narrow popup.
        if (room >= S(160f))
        {
            if (IconButton("files-back", Icon.Back, "Back [Alt+Left]", files.Back.Count > 0)) GoBack(panel);
            Record("files.back");
            ImGui.SameLine(0f, S(2f));
            if (IconButton("files-forward", Icon.Forward, "Forward [Alt+Right]", files.Forward.Count > 0)) GoForward(panel);
            Record("files.forward");
            ImGui.SameLine(0f, S(2f));
        }
        if (IconButton("files-up", Icon.Up, isGroup ? "Containing Favourites group [Alt+Up]" : "The folder this searches [Alt+Up]", true)) GoUp(panel);
        Record("files.up"); ImGui.SameLine(0f, S(4f));
        // Below S(220), the address is replaced by a "…" popup holding navigation, text edit,
        // Favourites and folder places.
        if (room < S(220f))
        {
            if (SmallButton("…##query-places")) ImGui.OpenPopup("query-places");
            Record("files.folder." + panel.Id);
            if (ImGui.BeginPopup("query-places"))
            {
                if (ImGui.MenuItem("Back", "Alt+Left", false, files.Back.Count > 0)) GoBack(panel);
                if (ImGui.MenuItem("Forward", "Alt+Right", false, files.Forward.Count > 0)) GoForward(panel);
                if (ImGui.MenuItem("Edit search as text", "F4")) address.Edit = true;
                if (ImGui.MenuItem("Favourites")) BrowseTo(panel, FilesLocation.ForGroup("root"));
                DrawFolderPlaces(panel);
                EndPopup();
            }
        }
        else
        {
            // The saved-name button appears only with at least S(420) left, sized as text plus 12
            // and capped at 160. The address keeps at least S(120). For example, with 600 left and
            // a 100-wide name, the address gets 496.
            float remaining = Math.Max(1f, room - (ImGui.GetCursorPosX() - inputStart));
            string savedName = isGroup ? saved.Name : "";
            float nameWidth = isGroup && remaining >= S(420f)
                ? Math.Min(ImGui.CalcTextSize(savedName).X + S(12f), S(160f)) : 0f;
            DrawQueryAddress(panel, view, Math.Max(S(120f),
                remaining - (nameWidth > 0f ? nameWidth + S(4f) : 0f)));
            if (nameWidth > 0f)
            {
                ImGui.SameLine(0f, S(4f));
                // A parent that is no longer a group falls back to "root", so the button always
                // opens an existing group.
                string savedParent = Settings.Favourites.IsGroup(saved.ParentGroupId)
                    ? saved.ParentGroupId : "root";
                if (SmallButton(Fit(savedName, nameWidth - S(8f)) + "##query-saved-name"))
                    BrowseTo(panel, FilesLocation.ForGroup(savedParent));
                Record("files.query.saved." + panel.Id);
                Tip(savedName + " · saved in " + FavouriteGroupPath(savedParent) + "\n"
                    + QuerySummary(saved.Query ?? new(""))
                    + "\nClick to open its group.");
            }
        }
    }
    private void DrawFilesQuery(PanelState panel)
    {
        var node = EnsureFilesView(panel);
        var files = FilesOf(panel);
        var view = QueryOf(panel);
        // Syncing first means the controls and results below read the reconciled definition.
        SyncSavedSearchLocation(panel, view);
        var available = ImGui.GetContentRegionAvail();
        // The tree may take at most 55% of the available width, and it is hidden entirely when its
        // visibility is not true.
        float treeWidth = node.FilesTreeVisible == true
            ? Math.Clamp(S(node.FilesTreeWidth), 1f, Math.Max(1f, available.X * 0.55f))
            : 0f;
        if (treeWidth > 0f)
        {
            ImGui.BeginChild("files-tree", new Vector2(treeWidth, Math.Max(1f, available.Y)),
                ImGuiChildFlags.None, ImGuiWindowFlags.HorizontalScrollbar);
            DrawFolderTree(panel, files);
            ImGui.EndChild();
            ImGui.SameLine(0, 0);
            ImGui.InvisibleButton("tree-width", new Vector2(S(6f), Math.Max(1f, available.Y)));
            Record("files.tree.split." + panel.Id);
            if (ImGui.IsItemHovered() || ImGui.IsItemActive()) ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeEW);
            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
                node.FilesTreeWidth = Math.Clamp((treeWidth + ImGui.GetIO().MouseDelta.X) / scale, 64f, 800f);
            // The layout is saved once when the drag ends, not on every moved frame.
            if (ImGui.IsItemDeactivated()) SaveLayout();
            ImGui.SameLine(0, 0);
        }
        ImGui.BeginChild("files-query", new Vector2(Math.Max(1f, available.X - treeWidth - (treeWidth > 0 ? S(6f) : 0f)), Math.Max(1f, available.Y)),
            ImGuiChildFlags.None, ImGuiWindowFlags.HorizontalScrollbar);
        DrawQueryControls(panel, view);
        DrawQueryResults(panel, view, true);
        // The request is consumed and its popup opened inside this child, so OpenPopup and
        // DrawFilesBackgroundMenu share the same ID scope.
        if (filesBackgroundRequest == panel.Id)
        {
            filesBackgroundRequest = "";
            ImGui.OpenPopup("files-background");
        }
        DrawFilesBackgroundMenu(panel);
        ImGui.EndChild();
    }
    private bool ValidQueryToSave(SearchView view)
    {
        try
        {
            // A query can be saved only without a control error and when its normalized definition
            // is active.
            return view.ControlError.Length == 0
                && view.Definition.Normalize().IsActive;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }
    private void DrawQuerySaveButtons(PanelState panel, SearchView view, bool menu)
    {
        // Draws the action either as a menu item or as a small button, and records its id for the
        // panel.
        bool Action(string label, string id)
        {
            bool invoked = menu ? ImGui.MenuItem(label) : SmallButton(label);
            Record(id + panel.Id);
            return invoked;
        }
        var location = QuerySavedLocation(panel, view);
        // Revert applies only to a pin that has a favourite id and whose entry still exists.
        bool saved = location != null && location.FavouriteId.Length > 0 && !location.IsMissing(Settings.Favourites);
        ImGui.BeginDisabled(!ValidQueryToSave(view));
        if (Action("Save", "search.save.")) AskSaveSearch(panel, view);
        ImGui.EndDisabled();
        if (saved)
        {
            if (!menu) ImGui.SameLine();
            // Revert is enabled when the query differs from the stored one or the stored one has
            // changed underneath it.
            ImGui.BeginDisabled(!location.IsDirty && !location.IsConflict(Settings.Favourites));
            if (Action("Revert", "search.revert.")) ReloadSavedSearch(panel, view);
            ImGui.EndDisabled();
        }
    }
    private void AskSaveSearch(PanelState panel, SearchView view)
    {
        // Only fills the dialog state; DrawSavedSearchEditor opens the popup on its next call.
        if (!ValidQueryToSave(view)) return;
        var saved = QuerySavedLocation(panel, view);
        saveSearchPanel = panel.Id;
        // Suggest the query text rather than a summary, within the stored-name
        // length budget.
        saveSearchName = view.Definition.Query.Trim() is { Length: > 0 } words ? words
            : QuerySummary(view.Definition);
        // For example, a 200-character query is suggested as its first 128 characters.
        saveSearchName = saveSearchName[..Math.Min(saveSearchName.Length, 128)];
        saveSearchParent = saved?.ParentGroupId
            ?? "root";
        // Never retain or choose an unknown/deleted group after reopening.
        if (!Settings.Favourites.IsGroup(saveSearchParent)) saveSearchParent = "root";
        // The draft keeps the definition, the suggested name and parent, and the existing pin so
        // it can later detect replacements and conflicts.
        saveSearchDraft = new SavedSearchSaveDraft(Settings.Favourites,
            view.Definition, saveSearchName, saveSearchParent, saved);
        saveSearchRequested = true;
    }

    private void ReloadSavedSearch(PanelState panel, SearchView view)
    {
        var location = QuerySavedLocation(panel, view);
        // Returns quietly when the pin is gone or its entry is no longer a saved search; otherwise
        // re-pins to the stored version and clears any control error.
        if (location == null || Settings.Favourites.Find(location.FavouriteId) is not { SavedSearch: true } entry) return;
        SetQuerySavedLocation(panel, view, FilesLocation.ForSavedSearch(entry));
        view.ControlError = "";
        SaveLayout();
    }
    private string FavouriteGroupPath(string id)
    {
        var path = new List<string>();
        for (int steps = 0; id != "root" && steps < 16; steps++)
        {
            var entry = Settings.Favourites.Find(id);
            if (entry == null) break;
            path.Add(entry.Name);
            id = entry.Parent;
        }
        path.Reverse();
        return "Favourites" + (path.Count > 0 ? " > " + string.Join(" > ", path) : "");
    }

    private void DrawSearchGroupChoices(string parent)
    {
        if (ImGui.Selectable(FavouriteGroupPath(parent) + "##search-group-" + parent, saveSearchParent == parent))
            saveSearchParent = parent;
        Record("search.save.group." + parent);
        foreach (var child in Settings.Favourites.Children(parent).Where(entry => entry.Group))
            DrawSearchGroupChoices(child.Id);
    }
    private void DrawSavedSearchEditor()
    {
        // The request flag is consumed once: the popup is opened and the name field receives focus
        // on its first drawn frame.
        if (saveSearchRequested)
        {
            saveSearchRequested = false;
            saveSearchFocus = true;
            ImGui.OpenPopup("Save search to Favourites");
        }
        var maximum = PopupGeometry.BoundedSize(viewport, scale, 430f);
        // The width is fixed at the bounded maximum, while the height follows the content up to
        // that maximum.
        ImGui.SetNextWindowSize(new Vector2(maximum.X, 0), ImGuiCond.Always);
        // The height may grow after a destination or result error appears. Keep
        // this rectangle bounded below, above and sideways.
        ImGui.SetNextWindowSizeConstraints(Vector2.One, maximum);
        if (!ImGui.BeginPopup("Save search to Favourites", ImGuiWindowFlags.AlwaysAutoResize
            | ImGuiWindowFlags.HorizontalScrollbar))
        {
            return;
        }
        TextDisabled("Save search to Favourites");
        if (saveSearchFocus) { ImGui.SetKeyboardFocusHere(); saveSearchFocus = false; }
        ImGui.SetNextItemWidth(Math.Max(1f, ImGui.GetContentRegionAvail().X - S(44f)));
        bool submittedByEnter = InputText("Name", ref saveSearchName, 129,
            ImGuiInputTextFlags.EnterReturnsTrue);
        Record("search.save.name");
        ImGui.SetNextItemWidth(Math.Max(1f, ImGui.GetContentRegionAvail().X - S(44f)));
        if (ImGui.BeginCombo("Group", FavouriteGroupPath(saveSearchParent)))
        {
            DrawSearchGroupChoices("root");
            ImGui.EndCombo();
        }
        ItemRelief(Relief.Sunken);
        Record("search.save.group");
        // Resolve the edited name and destination immediately before reading
        // any of this frame's choice actions below.
        saveSearchDraft?.Destination(saveSearchName, saveSearchParent);
        if (saveSearchDraft is { } draft)
        {
            TextWrapped(QuerySummary(draft.Definition));
            // A replacement target has to be chosen explicitly only when several saved searches
            // share the name.
            if (draft.Candidates.Length > 1)
            {
                TextWrapped("Several saved searches have this name. Choose which one to replace.");
                if (ImGui.BeginCombo("Replace", draft.Target is { } selected
                        ? SavedSearchChoiceLabel(selected, Array.IndexOf(draft.Candidates, selected))
                        : "Choose a saved search"))
                {
                    for (int order = 0; order < draft.Candidates.Length; order++)
                    {
                        var candidate = draft.Candidates[order];
                        // Appending "##" and the entry id keeps candidates with identical labels
                        // distinct.
                        if (ImGui.Selectable(SavedSearchChoiceLabel(candidate, order)
                            + "##" + candidate.Id, draft.Target?.Id == candidate.Id))
                            draft.Select(candidate.Id);
                        Record("search.save.target." + candidate.Id);
                    }
                    ImGui.EndCombo();
                }
                ItemRelief(Relief.Sunken);
                Record("search.save.target");
            }
            if (draft.Target is not null)
            {
                TextDisabled("Replaces this saved search");
                Record("search.save.replaces");
            }
            // Only results other than Saved produce a warning, worded according to the result.
            if (draft.LastResult is { } result && result != FavouriteSaveResult.Saved)
            {
                ImGui.PushStyleColor(ImGuiCol.Text, Palette.Warn);
                string reason = result switch
                {
                    FavouriteSaveResult.Conflict
                        => "This saved search changed while you were editing. Reload it, choose a different name, or replace its newer version.",
                    FavouriteSaveResult.Missing
                        => "The saved search or group was removed. Choose a different name or group to save a new entry.",
                    FavouriteSaveResult.Ambiguous => "Choose the saved search to replace.",
                    _ => "Choose a name and an available group. Favourites may be full.",
                };
                TextWrapped(reason);
                ImGui.PopStyleColor();
                Record("search.save.error");
                // The review button is offered only while fewer than two candidates are loaded for
                // an ambiguous save.
                if (result == FavouriteSaveResult.Ambiguous && draft.Candidates.Length < 2)
                {
                    if (Button("Review matching searches")) draft.ReviewMatches(Settings.Favourites);
                    Record("search.save.review");
                }
                if (result == FavouriteSaveResult.Conflict)
                {
                    // Reload adopts the newer stored version into the pane and closes the dialog;
                    // replacing it requires CanReplace.
                    if (draft.NewerTarget(Settings.Favourites) is { } newer)
                    {
                        if (Button("Reload")) { AdoptSavedSearchFromDialog(newer); ImGui.CloseCurrentPopup(); }
                        Record("search.conflict.reload");
                        ImGui.SameLine();
                        ImGui.BeginDisabled(!draft.CanReplace(Settings.Favourites));
                        if (Button("Replace newer version"))
                            CompleteSearchSave(draft.Replace(Settings.Favourites, out var replaced), replaced);
                        Record("search.conflict.overwrite");
                        ImGui.EndDisabled();
                    }
                }
            }
        }
        // Enter in the name field submits exactly like the Save button; nothing happens when there
        // is no draft.
        if (Button("Save") || submittedByEnter)
        {
            if (saveSearchDraft is { } saveDraft)
                CompleteSearchSave(saveDraft.Save(Settings.Favourites, out var added), added);
        }
        Record("search.save.confirm"); ImGui.SameLine();
        if (Button("Cancel")) ImGui.CloseCurrentPopup();
        EndPopup();
    }

    private static string SavedSearchChoiceLabel(FavouriteEntry entry, int order)
    {
        // For example, order 0 with query "logs", sort Name and descending gives "1: logs · Name
        // descending". An empty query shows its summary instead.
        return (order + 1) + ": " + (entry.Search?.Query is { Length: > 0 } words
            ? words : QuerySummary(entry.Search ?? new("")))
            + " · " + entry.Search?.Sort + (entry.Search?.Descending == true ? " descending" : " ascending");
    }

    private void AdoptSavedSearchFromDialog(FavouriteEntry entry)
    {
        // The panel is looked up across every workspace by the id kept when the dialog opened.
        // Nothing happens unless that panel still exists and has a search view.
        var panel = Settings.Workspaces.SelectMany(tab => tab.Panels)
            .FirstOrDefault(p => p.Id == saveSearchPanel);
        if (panel != null && searches.TryGetValue(panel.Id, out var view))
        {
            SetQuerySavedLocation(panel, view, FilesLocation.ForSavedSearch(entry));
            view.ControlError = "";
            SaveLayout();
        }
    }

    private void CompleteSearchSave(FavouriteSaveResult result, FavouriteEntry entry)
    {
        // Any result other than Saved, or a missing entry, leaves the popup open and changes
        // nothing.
        if (result != FavouriteSaveResult.Saved || entry == null) return;
        AdoptSavedSearchFromDialog(entry);
        // Favourites are persisted only after the pane has adopted the stored entry.
        SaveFavourites();
        ImGui.CloseCurrentPopup();
    }

    private void DrawSavedSearchIcon(Vector2 at, Vector2 size)
    {
        var draw = ImGui.GetWindowDrawList();
        // Draws a circle with radius 27% of the side centred at 43% of the box, plus a handle line
        // toward 83% of the box. For example, a 20-pixel side gives radius 5.4 with a 1.5-wide
        // ring and a 2-wide handle.
        float side = Math.Min(size.X, size.Y), radius = side * .27f;
        var center = at + size * .43f;
        uint colour = Palette.U(Palette.Disk);
        draw.AddCircle(center, radius, colour, 16, Math.Max(1f, side * .075f));
        draw.AddLine(center + new Vector2(radius * .7f), at + size * .83f, colour, Math.Max(1f, side * .1f));
    }

    private void DrawFavouriteIcon(FavouriteEntry entry)
    {
        // Ordinary entries use file icons. Saved searches and system places reserve a text-line
        // square with Dummy and then draw into it.
        if (!entry.SavedSearch && !entry.SystemPlace)
        {
            DrawFileIcon(entry.Path, entry.Directory || entry.Group, entry.Group, entry.Group);
            return;
        }
        float side = ImGui.GetTextLineHeight();
        var at = ImGui.GetCursorScreenPos();
        ImGui.Dummy(new Vector2(side));
        // A system place without a Place value falls through to the saved-search icon.
        if (entry.SystemPlace && entry.Place is { } place)
            DrawSystemPlaceIcon(at, new Vector2(side), place);
        else DrawSavedSearchIcon(at, new Vector2(side));
        ImGui.SameLine(0f, S(4f));
    }

    /// <summary>
    /// The checks run in order, so the group flag wins over the saved-search and place flags. Saved
    /// searches and places are keyed by id and ordinary entries by path.
    /// </summary>
    private string FavouriteEntryKey(FavouriteEntry entry) => entry.Group ? FavouriteLocations.Key(entry.Id)
        : entry.SavedSearch ? "@saved-search/" + entry.Id
        : entry.SystemPlace ? "@place-favourite/" + entry.Id : entry.Path;

    // --------------------------------------------------------------------
    // Service management. Drawing uses only the last polled observation.
    // --------------------------------------------------------------------
    public bool ServiceWindowOpen { get; private set; }
    /// <summary>
    /// Only raises the request flag; the window is opened elsewhere.
    /// </summary>
    public void ShowService() => serviceRequested = true;
    internal (IndexServiceState State, IndexReply Status, string Result, bool Busy) Service
        => (serviceState, serviceStatus, serviceMessage, serviceBusy);
    private void PollService()
    {
        // The timestamp is set before the work starts, so calls within the two-second window start
        // no second poll.
        if ((DateTime.UtcNow - servicePolledUtc).TotalSeconds < 2) return;
        servicePolledUtc = DateTime.UtcNow;
        Run(async () =>
        {
            var (state, status) = await Task.Run(() =>
            {
                var observed = IndexClient.State(out _);
                // Status is requested only when the service reports Running; otherwise it is
                // stored as null alongside the state.
                return (observed, observed == IndexServiceState.Running ? IndexClient.Status(800) : null);
            });
            serviceState = state;
            serviceStatus = status;
        });
    }
}
