/*
 * Implements the search-driven side of the Files panel and the Custom-panel recipe editor as part
 * of CompactUi. A search view's text box edits its buffer through an ImGui callback, and focus
 * then passes to the result list, which claims it on its next draw. Result hits are cached as row
 * entries and published to the Files view, with selection, cursor and row geometry copied between
 * the result items and the Files state in both directions, so that Files keyboard handling can
 * drive the result list. Path renames are pushed through search definitions, panel locations,
 * histories, pending selections and closed tabs. The recipe editor is created by OpenRecipeEditor,
 * drawn each frame as a modal by DrawRecipeEditor, and torn down by CloseRecipeEditor on Apply,
 * Cancel, Escape or window close.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// <summary>
    /// Always returns 0. A suggested replacement is applied only while the buffer still holds
    /// exactly the text it was made for (before), so a suggestion that the user has since typed
    /// past is dropped rather than overwriting their newer text.
    /// </summary>
    private unsafe int QueryFieldCallback(
        SearchView view, string before, string? replacement, ImGuiInputTextCallbackData* raw) {
        var data = new ImGuiInputTextCallbackDataPtr(raw);
        // Address suggestions edit the buffer here rather than copying it back afterwards, because a
        // copied-in buffer is longer and ImGui would not learn the new length until the next frame.
        if (replacement != null
            && Encoding.UTF8.GetString((byte*)data.Buf, data.BufTextLen) == before) {
            // Deleting the whole text and then inserting replaces it in place. CaretToEnd is set
            // so that the block below moves the caret past the inserted text during this same
            // callback.
            data.DeleteChars(0, data.BufTextLen);
            data.InsertChars(0, replacement);
            view.CaretToEnd = true;
        }
        // Also serves caret requests raised elsewhere. The caret is put at the end of the text
        // with an empty selection, so for "abc" the cursor, selection start and selection end all
        // become 3. The flag is cleared so the move happens only once.
        if (view.CaretToEnd) {
            var at = data.BufTextLen;
            data.CursorPos = data.SelectionStart = data.SelectionEnd = at;
            view.CaretToEnd = false;
        }
        return 0;
    }

    /// <summary>
    /// Moves from the query field to the results. It bumps the field generation and cancels any
    /// pending caret move. It also raises TakeFocus, which TakeResultFocus consumes on the list's
    /// next draw.
    /// </summary>
    private static void QueryToResults(SearchView view) {
        view.FieldGeneration++;
        view.CaretToEnd = false;
        view.Items.TakeFocus = true;
    }

    /// <summary>
    /// Runs its body only once per TakeFocus request. It focuses the current window and makes sure
    /// a visible hit is selected. For a Files panel it clears tree focus so that keys reach the
    /// list, and then it reconciles the selection.
    /// </summary>
    private void TakeResultFocus(ResultItems items, string? panelId) {
        if (!items.TakeFocus) {
            return;
        }
        items.TakeFocus = false;
        ImGui.SetWindowFocus();
        // With selection {A} and hits [B, C], none of the hits is selected, so B is selected and
        // the list scrolls to the top. If C were selected, the selection and scroll would be left
        // alone.
        if (items.Hits.Length != 0 && !items.Hits.Any(h => items.Selected.Contains(h.Path))) {
            items.Select(0, false, false);
            ImGui.SetScrollY(0);
        }
        if (panelId != null) {
            var panel = ActiveTab.Panel(panelId);
            if (panel != null && panel.Kind == PanelKind.Files) {
                FilesOf(panel).TreeFocused = false;
            }
        }
        ReconcileResultSelection(items, panelId, true);
    }

    /// <summary>
    /// Draws the "?" button. When a size is given it is drawn as a crumb button of that size,
    /// otherwise as a small button. Its ID is scoped under the popup name. A click opens the shared
    /// help popup by that same name.
    /// </summary>
    private void DrawQueryHelp(PanelState panel, Vector2? size = null) {
        ImGui.PushID(QueryHelpPopup);
        var clicked = size is { } s ? CrumbButton("?", s.X, s.Y, Palette.Muted) : SmallButton("?");
        ImGui.PopID();
        Record($"search.help.{panel.Id}");
        Tip("Search syntax");
        if (clicked) {
            ImGui.OpenPopup(QueryHelpPopup);
        }
        // The results pane carries its own (DrawSearchResults), out of view while a search is editing.
        if (panel.Kind != PanelKind.Search) {
            DrawQueryHelpPopup();
        }
    }

    /// <summary>
    /// The body font is pushed before the popup check and popped after it, which keeps the font
    /// stack balanced whether or not the popup is open. Each entry of SearchSyntax.Reference
    /// becomes one two-column row, with the form shown in primary colour and the meaning muted.
    /// </summary>
    private void DrawQueryHelpPopup() {
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup(QueryHelpPopup)) {
            TextDisabled("Search syntax · words are ANDed; case is ignored");
            if (ImGui.BeginTable("query-help-rows", 2, ImGuiTableFlags.SizingFixedFit)) {
                foreach (var (form, meaning) in SearchSyntax.Reference) {
                    ImGui.TableNextRow();
                    ImGui.TableNextColumn();
                    ImGui.PushStyleColor(ImGuiCol.Text, Palette.Primary);
                    ImGui.TextUnformatted(form);
                    ImGui.PopStyleColor();
                    ImGui.TableNextColumn();
                    ImGui.PushStyleColor(ImGuiCol.Text, Palette.Muted);
                    ImGui.TextUnformatted(meaning);
                    ImGui.PopStyleColor();
                }
                ImGui.EndTable();
            }
            Separator();
            TextDisabled("In Files, type any of these into the address bar (F4, Ctrl+L). "
                + "Ctrl+E searches the folder you are in.");
            EndPopup();
        }
        ImGui.PopFont();
    }

    /// <summary>
    /// Draws a sunken field, S(22) rounded high, and reserves its space with a Dummy. It then
    /// places the parts absolutely from left to right: saved-search icon, scope crumb, "›"
    /// separator, query field and help button. Afterwards it returns the cursor to the origin and
    /// emits a second Dummy, so that layout continues below the box whatever cursor position the
    /// last widget left.
    /// </summary>
    private void DrawQueryAddress(PanelState panel, SearchView view, float width) {
        var height = MathF.Round(S(22));
        var lineHeight = ImGui.GetTextLineHeight();
        var origin = ImGui.GetCursorScreenPos();
        var box = origin + new Vector2(width, height);
        ImGui.Dummy(new Vector2(width, height));

        var draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(origin, box, Palette.U(Palette.Field));
        Bevel.Draw(draw, origin, box, Relief.Sunken);

        var inset = S(4);
        var icon = S(16);
        var commandWidth = S(20);

        var cursor = origin.X + inset;
        DrawSavedSearchIcon(new Vector2(cursor, origin.Y + (height - icon) / 2f), new Vector2(icon));
        cursor += icon + S(2);

        var scope = QueryScope(view); // null = every covered drive
        // The label is fitted to the larger of S(40) and 30% of the width. For example, a 400-wide
        // bar gives a 120 limit, as long as S(40) is smaller than that.
        var scopeLabel = Fit(AddressName(scope ?? ""), MathF.Max(S(40), width * 0.3f));
        var scopeWidth = ImGui.CalcTextSize(scopeLabel).X + S(8);
        ImGui.SetCursorScreenPos(new Vector2(cursor, origin.Y));
        ImGui.PushID("query-scope");
        var openScope = CrumbButton(scopeLabel, scopeWidth, height, Palette.Body);
        ImGui.PopID();
        if (openScope) {
            // An unscoped search browses to an empty path.
            BrowseTo(panel, scope ?? "", byUser: true);
        }
        Record($"files.query.scope.{panel.Id}");
        Tip((scope == null ? "Searching every covered drive" : $"Searching {scope} and its subfolders")
            + "\nClick to open it. Start the search with a folder (C:\\WORK *.png) to search there; "
            + "right-click for more.");
        // The right-click test follows the crumb button directly, so it refers to the crumb. It
        // opens the scope menu drawn further down.
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) {
            ImGui.OpenPopup("query-scope-menu");
        }
        cursor += scopeWidth;
        draw.AddText(new Vector2(cursor, origin.Y + (height - lineHeight) / 2f),
            Palette.U(Palette.Faint), "›");
        cursor += S(10);

        ImGui.SetCursorScreenPos(new Vector2(cursor, origin.Y));
        view.HeaderFieldFrame = ImGui.GetFrameCount();
        // The field takes whatever width is left between the cursor and the help button. For
        // example, box.X 500, cursor 200, commandWidth 20 and inset 4 give 276.
        DrawQueryField(panel, view, box.X - cursor - commandWidth - inset, true, height);
        // The help button is pinned to the right edge, half an inset in from the border.
        ImGui.SetCursorScreenPos(new Vector2(box.X - commandWidth - inset / 2, origin.Y));
        DrawQueryHelp(panel, new Vector2(commandWidth, height));
        ImGui.SetCursorScreenPos(origin);
        ImGui.Dummy(new Vector2(width, height));

        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("query-scope-menu")) {
            TextDisabled(scope ?? "Every covered drive");
            Separator();
            // When the folder was typed at the start of the search text, the text owns it, so both
            // folder-changing items are disabled. "Every covered drive" is also disabled when the
            // search is already unscoped.
            var typed = view.ScopeTyped;
            if (ImGui.MenuItem("Search every covered drive", "", false, scope != null && !typed)) {
                ApplyQueryDefinition(panel, view, view.Definition with { Folder = null });
            }
            Tip(typed
                ? "The folder is typed at the start of the search; edit the text to change it."
                : "Search all indexed drives and saved scans.");
            if (ImGui.MenuItem("Search in a folder…", "", false, !typed)) {
                // Shell supplies an owner window handle that parents the folder dialog. The
                // dialog's result is applied only if the UI has not been disposed meanwhile. A
                // chosen folder is always searched recursively.
                Shell(owner => {
                    using var dialog = new FolderBrowserDialog {
                        Description = "Search this folder and its subfolders",
                        UseDescriptionForTitle = true
                    };
                    if (dialog.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK && !disposed) {
                        ApplyQueryDefinition(panel, view, view.Definition
                            with { Folder = dialog.SelectedPath, Recursive = true });
                    }
                });
            }
            if (ImGui.MenuItem("Edit as text", "F4")) {
                AddressOf(panel).Edit = true;
            }
            // The copy item is enabled only when the command text is non-empty.
            if (ImGui.MenuItem("Copy search", "", false, QueryCommand(view).Length > 0)) {
                Copy(QueryCommand(view));
            }
            EndPopup();
        }
        ImGui.PopFont();
    }

    /// <summary>
    /// The one-line command this Files panel shows: optional folder, then the query.
    /// </summary>
    internal static string QueryCommand(SearchView view) {
        // If there is no folder, or the folder is already part of the typed text (ScopeTyped), the
        // query alone is returned. Otherwise the folder is prefixed: Folder "C:\WORK" with Query
        // "*.png" gives "C:\WORK *.png", and with an empty query gives "C:\WORK".
        var definition = view.Definition;
        var scope = QueryScope(view);
        var folder = definition.Folder;
        if (folder == null || view.ScopeTyped) {
            return definition.Query;
        }
        return definition.Query.Length == 0 ? folder : folder + " " + definition.Query;
    }

    /// <summary>
    /// The address bar shows QueryCommand as its path. Picking a path browses there, while typed
    /// text goes to GoToAddress to be read as a folder, a search, or both.
    /// </summary>
    private AddressHost QueryCommandHost(PanelState panel, SearchView view) =>
        new() {
            Panel = panel,
            Record = "files.address",
            Path = QueryCommand(view),
            Hint = "A folder, a search, or a folder then a search",
            Go = path => BrowseTo(panel, path, byUser: true),
            Typed = text => GoToAddress(panel, text)
        };

    /// <summary>
    /// Returns true when a shortcut was handled. It acts only when this panel has focus, is the
    /// active panel of its layout leaf, and no popup of any kind is open. The Alt and F4 shortcuts
    /// are checked before the Ctrl-only group below.
    /// </summary>
    private bool QueryNavigationKeys(PanelState panel) {
        // Passing false for repeat means a held key fires only once.
        bool Key(ImGuiKey key) => ImGui.IsKeyPressed(key, false);
        if (focusedPanel != panel.Id
            || WorkspaceLayout.LeafOf(ActiveTab.Layout, panel.Id)?.ActivePanel != panel.Id
            || ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId)) {
            return false;
        }
        var keys = ImGui.GetIO();
        if (keys.KeyAlt && Key(ImGuiKey.LeftArrow)) {
            GoBack(panel);
            return true;
        }
        if (keys.KeyAlt && Key(ImGuiKey.RightArrow)) {
            GoForward(panel);
            return true;
        }
        if (keys.KeyAlt && Key(ImGuiKey.UpArrow)) {
            GoUp(panel);
            return true;
        }
        // F4 counts only without Ctrl or Alt. Alt+D is accepted without Ctrl.
        if ((Key(ImGuiKey.F4) && !keys.KeyCtrl && !keys.KeyAlt)
            || keys.KeyAlt && !keys.KeyCtrl && Key(ImGuiKey.D)) {
            AddressOf(panel).Edit = true;
            return true;
        }
        // Every shortcut below requires Ctrl without Alt, so any Ctrl+Alt combination returns
        // false here.
        if (!keys.KeyCtrl || keys.KeyAlt) {
            return false;
        }
        if (Key(ImGuiKey.T)) {
            if (keys.KeyShift) {
                ReopenFolderTab(panel);
            } else {
                NewFolderTab(panel);
            }
            return true;
        }
        // Ctrl+Shift+W is excluded and returns false.
        if (!keys.KeyShift && Key(ImGuiKey.W)) {
            CloseFolderTab(panel);
            return true;
        }
        if (Key(ImGuiKey.PageUp)) {
            SwitchFolderTab(panel, -1);
            return true;
        }
        if (Key(ImGuiKey.PageDown)) {
            SwitchFolderTab(panel, 1);
            return true;
        }
        if (Key(ImGuiKey.L)) {
            AddressOf(panel).Edit = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Row entries are cached per panel and keyed by the identity of the Hits array. They are
    /// rebuilt only when a different array arrives, not on every frame. The publish call's last
    /// argument tells whether a finished result exists.
    /// </summary>
    private void BridgeQueryRows(PanelState panel, ResultItems items, NameResults? result) {
        if (!queryRows.TryGetValue(panel.Id, out var cached) || !ReferenceEquals(cached.Hits, items.Hits)) {
            cached = (items.Hits, items.Hits.Select(ResultEntry).ToArray());
            queryRows[panel.Id] = cached;
        }
        PublishFilesRows(panel, cached.Entries, result != null);
        var files = FilesOf(panel);
        // Opening a query asks for a named item, but the rows arrive later. Select it as soon as they exist.
        if (files.RestoreScroll.HasValue && items.Cursor.Length == 0
            && items.Hits.Any(h => h.Path.Equals(files.Cursor, StringComparison.OrdinalIgnoreCase))) {
            items.Cursor = files.Cursor;
        }
        // SelectWhenListed holds paths waiting to be selected once a result lists them. The ones
        // already listed are selected, and the last of them becomes cursor, primary and anchor.
        // For example, with pending [a, b] and only a listed, the selection becomes {a} and the
        // list is kept until b appears or SelectUntilUtc passes.
        if (files.SelectWhenListed.Length > 0 && result != null) {
            var listed = cached.Entries.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var ready = files.SelectWhenListed.Where(listed.Contains).ToArray();
            if (ready.Length > 0) {
                items.Selected.Clear();
                items.Selected.UnionWith(ready);
                items.Cursor = items.Primary = items.Anchor = ready[^1];
            }
            if (ready.Length == files.SelectWhenListed.Length || DateTime.UtcNow > files.SelectUntilUtc) {
                files.SelectWhenListed = [];
            }
        }
        // Runs last, so that the Files state matches the result items after the selection changes
        // above.
        SyncQueryFilesSelection(panel.Id, items);
    }

    /// <summary>
    /// Copies a query panel's result selection, cursor and row layout into its Files view state.
    /// </summary>
    private void SyncQueryFilesSelection(string panelId, ResultItems items) {
        var panel = ActiveTab.Panel(panelId);
        // Only a Files panel that currently shows a query carries a Files view worth syncing.
        if (panel == null || panel.Kind != PanelKind.Files || !panel.FilesLocation.IsQuery) {
            return;
        }
        var files = FilesOf(panel);
        files.Selected.Clear();
        files.Selected.UnionWith(items.Selected);
        // An empty result cursor does not overwrite the Files cursor while a scroll restore is
        // pending. BridgeQueryRows is still waiting to match that cursor against the arriving
        // hits.
        if (items.Cursor.Length > 0 || !files.RestoreScroll.HasValue) {
            files.Cursor = items.Cursor;
        }
        files.Anchor = items.Anchor;
        files.TreeFocused = false;
        // Row height, first row top and tile columns are copied so that Files key handling works
        // on the same geometry as the result list.
        files.RowHeight = items.RowHeight;
        files.RowTop0 = items.RowTop;
        files.TileColumns = items.Columns;
    }

    /// <summary>
    /// A query result list still gets Explorer-style selection when the keyboard moves it. The Files key
    /// model owns the state update; the query side then writes the result back to its own persisted panel.
    /// </summary>
    private void QueryFilesKeys(PanelState panel, ResultItems items) {
        // The order is: sync the result state into Files, let FilesKeys update it, then copy
        // selection, cursor and anchor back. Reversing this would let stale Files state override
        // the list.
        SyncQueryFilesSelection(panel.Id, items);
        var files = FilesOf(panel);
        files.ListHeight = ImGui.GetWindowSize().Y;
        files.Grid = null;
        FilesKeys(panel, files, null);
        // Compared before the copy-back, so it reflects only what FilesKeys changed.
        var changed = !items.Selected.SetEquals(files.Selected);
        if (changed || !items.Cursor.Equals(files.Cursor, StringComparison.Ordinal)) {
            // A plain click also updates primary selection. Keep the keyboard-preview grace period only
            // after keyboard focus or key navigation changed the selected set.
            items.KeyboardUtc = DateTime.UtcNow;
        }
        items.Selected.Clear();
        items.Selected.UnionWith(files.Selected);
        items.Cursor = files.Cursor;
        items.Anchor = files.Anchor;
        if (changed || !ImGui.GetIO().KeyCtrl || ImGui.GetIO().KeyShift) {
            // Ctrl is reserved for toggling. Keeping an already-selected cursor as primary keeps the
            // embedded detail pane in sync without retaining a stale click target.
            if (items.Selected.Contains(files.Cursor)) {
                items.Primary = files.Cursor;
            }
        }
        // The scroll target is RowTop plus the cursor's row times RowHeight, with integer division
        // turning a tile index into a row. Index 7 with 3 columns, RowHeight 20 and RowTop 10
        // gives 10 + 2×20 = 50. Math.Max guards against zero columns. The flag is cleared even
        // when the cursor is not among the hits.
        if (files.ScrollToCursor) {
            var index = Array.FindIndex(items.Hits,
                hit => hit.Path.Equals(files.Cursor, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) {
                ImGui.SetScrollY(MathF.Max(0, items.RowTop
                    + index / Math.Max(1, items.Columns) * items.RowHeight));
            }
            files.ScrollToCursor = false;
        }
        ReconcileResultSelection(items, panel.Id, true);
    }

    /// <summary>
    /// Applies From→To path moves to every stored place that holds paths. Search definitions keep
    /// their old value when the rewrite returns null. The method also updates saved search
    /// locations, each Files panel's location and its back and forward stacks, pending query
    /// selections, and closed folder tabs.
    /// </summary>
    internal void RewriteQueryLocations((string From, string To)[] paths) {
        void Rewrite(Stack<FilesLocation> stack) {
            // ToArray lists a stack top first. Pushing the reversed array rebuilds it bottom
            // first, so the history order is preserved.
            var old = stack.ToArray();
            stack.Clear();
            foreach (var location in old.Reverse()) {
                stack.Push(location.Rewrite(paths, Settings.Favourites));
            }
        }

        foreach (var search in searches.Values) {
            search.Definition = FilesLocation.RewriteDefinition(search.Definition, paths) ?? search.Definition;
            if (search.SavedLocation != null) {
                search.SavedLocation = search.SavedLocation.Rewrite(paths, Settings.Favourites);
            }
        }
        foreach (var tab in Settings.Workspaces) {
            foreach (var panel in tab.Panels.Where(panel => panel.Kind == PanelKind.Files)) {
                if (panel.FilesLocation.IsQuery && QueryState(panel.Id) is { } query) {
                    // For each selected path the first matching pair wins. An exact match becomes
                    // To, and a descendant keeps its tail. With "C:\A"→"C:\B", "C:\A\x.txt"
                    // becomes "C:\B\x.txt", while "C:\AB" is unchanged because the next character
                    // is not a backslash.
                    var selected = query.Items.Selected.Select(path => {
                        foreach (var (from, to) in paths) {
                            if (path.Equals(from, StringComparison.OrdinalIgnoreCase)) {
                                return to;
                            }
                            if (path.Length > from.Length
                                && path.StartsWith(from, StringComparison.OrdinalIgnoreCase)
                                && path[from.Length] == '\\') {
                                return to + path[from.Length..];
                            }
                        }
                        return path;
                    }).ToArray();
                    // Moved paths are not written into the selection directly. They are queued
                    // with a 30-second deadline, and BridgeQueryRows selects them once the search
                    // lists them under their new paths.
                    if (!query.Items.Selected.SetEquals(selected)) {
                        var files = FilesOf(panel);
                        files.SelectWhenListed = selected;
                        files.SelectUntilUtc = DateTime.UtcNow.AddSeconds(30);
                    }
                }
                // Done after the selection mapping and for every Files panel, query or not.
                panel.FilesLocation = panel.FilesLocation.Rewrite(paths, Settings.Favourites);
                if (filesViews.TryGetValue(panel.Id, out var list)) {
                    Rewrite(list.Back);
                    Rewrite(list.Forward);
                }
            }
        }
        // Closed folder tabs are restorable views, so they need the same location rewrite.
        foreach (var closed in closedFolders) {
            closed.Layout.Panel.FilesLocation = closed.Layout.Panel.FilesLocation.Rewrite(paths, Settings.Favourites);
            if (closed.View is { } view) {
                Rewrite(view.Back);
                Rewrite(view.Forward);
            }
        }
    }

    /// <summary>
    /// The panel's recipe and pinned state are kept as originals. DrawRecipeEditor compares them
    /// against the live panel to detect outside changes. The draft is what the controls and the
    /// text editor change.
    /// </summary>
    private void OpenRecipeEditor(PanelState p) {
        recipeEditor = new RecipeEditor {
            Tab = ActiveTab.Id,
            Panel = p.Id,
            Original = p.Recipe,
            OriginalPinned = p.Pinned,
            Draft = new RecipeDraft(p.Recipe),
            Pinned = p.Pinned
        };
        // A recipe the controls cannot hold is shown as its text rather than rewritten in their place.
        recipeEditor.TextMode = recipeEditor.Draft.Document == null;
    }

    /// <summary>
    /// Any preview still running under RecipePreviewId is cancelled first. Then every per-panel
    /// dictionary entry kept for that preview ID is dropped, so the next editor starts with a fresh
    /// preview.
    /// </summary>
    private void CloseRecipeEditor() {
        if (recipeStates.TryGetValue(RecipePreviewId, out var state)) {
            // Closing the dialog cancels a preview that is still running; Apply changes the real panel separately.
            state.Cancellation?.Cancel();
        }
        recipeEditor = null;
        recipeStates.Remove(RecipePreviewId);
        panelTables.Remove(RecipePreviewId);
        panelNotes.Remove(RecipePreviewId);
        panelDrawnUtc.Remove(RecipePreviewId);
    }

    /// <summary>
    /// Drawn once per frame while an editor exists. The Requested flag opens the modal just once.
    /// </summary>
    private void DrawRecipeEditor() {
        var editor = recipeEditor;
        if (editor == null) {
            return;
        }
        if (editor.Requested) {
            editor.Requested = false;
            ImGui.OpenPopup("Edit recipe###brarivo.recipe-editor");
        }
        // When the viewport changed since the last frame, the saved size is shrunk to fit and the
        // position is clamped inside an S(8) margin. With S(16)=16, a 1000×760 window in an
        // 800×600 viewport becomes 784×584 at (8, 8).
        if (editor.Viewport != Vector2.Zero && editor.Viewport != viewport) {
            var size = Vector2.Min(editor.Size, viewport - new Vector2(S(16)));
            var position = Vector2.Clamp(editor.Position, new Vector2(S(8)),
                Vector2.Max(new Vector2(S(8)), viewport - size - new Vector2(S(8))));
            ImGui.SetNextWindowSize(size, ImGuiCond.Always);
            ImGui.SetNextWindowPos(position, ImGuiCond.Always);
        } else {
            // On first use, the width is min(viewport−S(32), S(1000)) but at least S(320), the
            // height is worked out the same way between S(280) and S(760), and the window is
            // centred.
            ImGui.SetNextWindowSize(new Vector2(
                    Math.Max(S(320), Math.Min(viewport.X - S(32), S(1000))),
                    Math.Max(S(280), Math.Min(viewport.Y - S(32), S(760)))),
                ImGuiCond.FirstUseEver);
            ImGui.SetNextWindowPos(viewport / 2, ImGuiCond.FirstUseEver, new Vector2(0.5f, 0.5f));
        }
        // The minimum size is S(420)×S(360), or less on small viewports, and the maximum is the
        // viewport minus S(16).
        ImGui.SetNextWindowSizeConstraints(
            new Vector2(Math.Min(viewport.X - S(16), S(420)), Math.Min(viewport.Y - S(16), S(360))),
            viewport - new Vector2(S(16)));
        var open = true;
        // If the modal is not showing and its close button cleared open, the editor state is
        // cleaned up. Otherwise nothing is drawn this frame.
        if (!ImGui.BeginPopupModal("Edit recipe###brarivo.recipe-editor", ref open, ImGuiWindowFlags.NoSavedSettings)) {
            if (!open) {
                CloseRecipeEditor();
            }
            return;
        }
        // Geometry is stored every frame so that a later viewport change resizes from the current
        // window.
        editor.Viewport = viewport;
        editor.Position = ImGui.GetWindowPos();
        editor.Size = ImGui.GetWindowSize();
        ActionDialogOpen = true;
        var current = Settings.Workspaces.FirstOrDefault(t => t.Id == editor.Tab)?.Panel(editor.Panel);
        // The draft counts as stale when its panel is gone, is no longer Custom, or had its recipe
        // or pin changed since opening. A stale draft cannot be applied.
        var changed = current == null || current.Kind != PanelKind.Custom
            || current.Recipe != editor.Original || current.Pinned != editor.OriginalPinned;
        var draft = editor.Draft;

        // The footer reserves more height when a stale-draft warning is shown.
        var footerHeight = ImGui.GetFrameHeightWithSpacing()
            + (changed ? S(72) : S(48));
        var contentSize = ImGui.GetContentRegionAvail();
        ImGui.BeginChild("recipe-editor-content",
            new Vector2(0, Math.Max(S(90), contentSize.Y - footerHeight)), 0);
        // These bounds are replaced by the builder column's bounds below when the layout is side
        // by side.
        controls["recipe.editor.content.min"] = ImGui.GetWindowPos();
        controls["recipe.editor.content.max"] = ImGui.GetWindowPos() + ImGui.GetWindowSize();
        // At S(760) or more of width, the editor and preview sit in two stretch columns split
        // 0.56/0.44. Below that they stack in one column.
        var sideBySide = ImGui.GetContentRegionAvail().X >= S(760);
        var columnHeight = Math.Max(S(80), ImGui.GetContentRegionAvail().Y
            - ImGui.GetStyle().CellPadding.Y * 2);
        if (ImGui.BeginTable("recipe-editor-layout", sideBySide ? 2 : 1,
                ImGuiTableFlags.SizingStretchProp)) {
            if (sideBySide) {
                ImGui.TableSetupColumn("Editor", ImGuiTableColumnFlags.WidthStretch, 0.56f);
                ImGui.TableSetupColumn("Preview", ImGuiTableColumnFlags.WidthStretch, 0.44f);
            }
            ImGui.TableNextColumn();
            if (sideBySide) {
                ImGui.BeginChild("recipe-builder", new Vector2(0, columnHeight), 0);
                controls["recipe.editor.content.min"] = ImGui.GetWindowPos();
                controls["recipe.editor.content.max"] =
                    ImGui.GetWindowPos() + ImGui.GetWindowSize();
            }
            ImGui.PushTextWrapPos(0);
            if (editor.TextMode) {
                DrawRecipeText(editor);
            } else {
                DrawRecipeBuilder(editor);
            }
            ImGui.PopTextWrapPos();
            if (sideBySide) {
                ImGui.EndChild();
            }

            ImGui.TableNextColumn();
            if (sideBySide) {
                ImGui.BeginChild("recipe-preview-column", new Vector2(0, columnHeight), 0);
            }
            DrawRecipePreview(editor);
            if (sideBySide) {
                ImGui.EndChild();
            }
            ImGui.EndTable();
        }
        ImGui.EndChild();
        Separator();

        ImGui.PushTextWrapPos(0);
        if (changed) {
            TextColored(Palette.Warn, current == null || current.Kind != PanelKind.Custom
                ? "This Custom panel is no longer available."
                : "The panel changed while this draft was open. Reopen the editor to edit "
                    + "its current recipe.");
        } else {
            TextDisabled("Changes stay here until Apply. Cancel keeps the panel as it was.");
        }
        ImGui.PopTextWrapPos();
        var cancel = Button("Cancel");
        Record("recipe.editor.cancel");
        ImGui.SameLine();
        // Apply stays disabled for a stale draft, a draft that did not parse cleanly, or a preview
        // reporting problems.
        ImGui.BeginDisabled(changed || !draft.Parsed.Clean || RecipeEditorPreviewHasProblems(editor));
        var apply = Button("Apply");
        Record("recipe.editor.apply");
        ImGui.EndDisabled();
        if (apply && current != null) {
            // Pinning is kept only for a readout view and is cleared for any other view kind.
            current.Pinned = editor.Pinned && draft.ViewKind == "readout";
            SetRecipe(current, draft.Text);
        }
        // Escape closes the editor only when no text field wants keyboard input, so pressing
        // Escape inside a text box does not dismiss it.
        if (apply || cancel || (ImGui.IsKeyPressed(ImGuiKey.Escape, false) && !ImGui.GetIO().WantTextInput)) {
            CloseRecipeEditor();
            ImGui.CloseCurrentPopup();
        }
        EndPopup();
    }

    /// <summary>
    /// Each edit reloads the draft from the text, even when the text does not parse. "Use the
    /// controls" stays disabled while the text yields no document.
    /// </summary>
    private void DrawRecipeText(RecipeEditor editor) {
        TextDisabled("Recipe text");
        var text = editor.Draft.Text;
        // 8193 is the buffer size passed to the multiline input.
        if (InputTextMultiline("##recipe-text", ref text, 8193, new Vector2(-1, S(310)))) {
            editor.Draft.Load(text);
        }
        Record("recipe.editor.text");
        Tip("The same JSON as Copy recipe and MCP. No fields are discarded; a broken recipe "
            + "stays here while you fix it.");
        ImGui.BeginDisabled(editor.Draft.Document == null);
        if (Button("Use the controls")) {
            editor.TextMode = false;
        }
        Record("recipe.editor.controls");
        ImGui.EndDisabled();
        ImGui.SameLine();
        if (Button("Copy recipe")) {
            Copy(editor.Draft.Text);
        }
        DrawRecipeExamples(editor);
    }
}
