/*
 * Records visited folders in the recent list, draws the places menus, and applies folder-open
 * requests that come with an `ApplicationRequest` to a Files panel. `OpenedInNewTab` and
 * `OpenExternalFolder` set `PendingRecent`, and `RememberSuccessfulFolder` uses it once a matching
 * listing arrives. `OpenExternalFolder` also sets `ExternalSelection`, which
 * `DrawExternalSelectionNotice` later either applies to the listed rows or lets the user dismiss.
 */
using System.Runtime.CompilerServices;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// <summary>
    /// `changed` collects both the open count and the recent-list update, so one `SaveLayout`
    /// covers both. The recent list is replaced only when it actually differs, ignoring case.
    /// </summary>
    private void RememberSuccessfulFolder(FilesView view, FolderListing? listing)
    {
        bool changed = CountFolderOpen(view, listing);
        if (view.PendingRecent.Length > 0 && listing is not null)
        {
            string pending = view.PendingRecent;
            string[] recent = FolderPlaces.ObserveVisit(Settings.RecentFileFolders, pending, listing);
            // `PendingRecent` is cleared only when the listing is for the pending path, so the
            // listing of a different folder leaves it waiting.
            if (listing.Path.Equals(pending, StringComparison.OrdinalIgnoreCase))
                view.PendingRecent = "";
            if (!recent.SequenceEqual(Settings.RecentFileFolders, StringComparer.OrdinalIgnoreCase))
            {
                Settings.RecentFileFolders = recent;
                changed = true;
            }
        }
        if (changed)
            SaveLayout();
    }

    private void OpenedInNewTab(PanelState panel)
    {
        if (panel.FilesLocation.Kind != FilesLocationKind.Folder || panel.Folder.Length == 0)
            return;
        FilesView state = FilesOf(panel);
        state.PendingRecent = panel.Folder;
        state.Visit.Ask(panel.Folder);
    }
    private void DrawFolderPlaces(PanelState panel)
    {
        DrawSystemPlaceMenu(panel, SystemPlaceKind.ThisPC);
        DrawSystemPlaceMenu(panel, SystemPlaceKind.RecycleBin);
        DrawFavouritePlaces(panel);
        if (ImGui.BeginMenu("Recent folders", Settings.RecentFileFolders.Length > 0))
        {
            string[] before = Settings.RecentFileFolders;
            if (RecentFolderRows(before, path => BrowseTo(panel, path, true), panel.Id, "files.recent-clear." + panel.Id) is string[] updated)
            {
                Settings.RecentFileFolders = updated;
                SaveLayout();
            }
            EndMenu();
        }
        Record("files.recent." + panel.Id);
    }
    /// <summary>
    /// Returns null when nothing changed, an empty array after "Clear list", or the list without
    /// the removed path. If both happen in one frame, the clear wins.
    /// </summary>
    private string[]? RecentFolderRows(string[] list, Action<string> open, string? filePanelId, string clearRecord)
    {
        string? remove = null;
        bool clear = false;
        foreach (string path in list)
        {
            // `PushID(path)` gives each row its own "recent-entry" context popup.
            ImGui.PushID(path);
            if (ImGui.MenuItem(path)) open(path);
            Tip(path + "\nRight-click to remove it from this list.");
            if (filePanelId is not null && ImGui.IsItemClicked(ImGuiMouseButton.Middle))
                ShowFileInFiles(new(path, Paths.Name(path), true, 0, null, false), true, filePanelId);
            if (ImGui.BeginPopupContextItem("recent-entry"))
            {
                if (ImGui.MenuItem("Remove from list")) { remove = path; ImGui.CloseCurrentPopup(); }
                if (filePanelId is not null && ImGui.MenuItem("More commands…"))
                    OpenFileItemContext(new(path, Paths.Name(path), true, 0, null, false), filePanelId);
                ImGui.EndPopup();
            }
            ImGui.PopID();
        }
        Separator();
        if (ImGui.MenuItem("Clear list")) clear = true;
        Record(clearRecord);
        Tip("Forgets every folder in this list. Nothing on disk changes.");
        return clear ? [] : remove is null ? null : FolderPlaces.Forget(list, remove);
    }
    /// <summary>
    /// Serializes the panel's location, filter, cursor, scroll, selection and history stacks to
    /// JSON, or returns "" if the panel is not in the active workspace. The selection is sorted so
    /// the output does not depend on set order.
    /// </summary>
    internal string FolderActivationStateForExercise(string panelId)
    {
        PanelState? panel = ActiveTab.Panel(panelId);
        if (panel is null)
            return "";
        FilesView state = FilesOf(panel);
        return System.Text.Json.JsonSerializer.Serialize(new
        {
            location = panel.FilesLocation,
            filter = panel.Filter,
            cursor = state.Cursor,
            scroll = state.ListScroll,
            selected = state.Selected.OrderBy(path => path).ToArray(),
            back = state.Back.ToArray(),
            forward = state.Forward.ToArray(),
        });
    }

    internal string FocusedFilesPanel =>
        ActiveTab.Panel(focusedPanel)?.Kind == PanelKind.Files ? focusedPanel : "";

    internal string PendingExternalSelectionForExercise(string panelId) =>
        filesViews.GetValueOrDefault(panelId)?.ExternalSelection ?? "";

    private static void CancelExternalSelection(FilesView state)
    {
        if (state.ExternalSelection.Length == 0) return;
        state.ExternalSelection = "";
        state.SelectWhenListed = [];
    }

    /// <summary>
    /// Works in three modes. `addTab` opens a new tab at the path and fails if there is no room;
    /// `replaceFresh` re-targets the panel in place; otherwise the call succeeds only if the panel
    /// already shows that folder. It then switches to the workspace, expands the leaf and activates
    /// and focuses the panel.
    /// </summary>
    internal bool OpenExternalFolder(string workspaceId, string panelId, ApplicationRequest request,
                                     bool addTab, bool replaceFresh)
    {
        WorkspaceTab? tab = Settings.Workspaces.FirstOrDefault(t => t.Id == workspaceId);
        PanelState? original = tab?.Panel(panelId);
        if (original is null || original.Kind != PanelKind.Files)
            return false;
        PanelState panel = original;
        if (addTab)
        {
            PanelState? fresh = WorkspaceLayout.OpenFolderTab(tab!, original.Id, FilesLocation.ForFolder(request.Path));
            if (fresh is null) return false;
            panel = fresh;
        }
        else if (replaceFresh)
        {
            panel.FilesLocation = FilesLocation.ForFolder(request.Path);
        }
        else if (panel.FilesLocation.Kind != FilesLocationKind.Folder ||
                 !ApplicationRequest.SamePath(panel.FilesLocation.Path, request.Path))
        {
            return false;
        }
        SwitchTab(Settings.Workspaces.IndexOf(tab!), true);
        LayoutNode? leaf = WorkspaceLayout.LeafOf(tab!.Layout, panel.Id);
        if (leaf is null) return false;
        leaf.Collapsed = false;
        leaf.Active = leaf.Panels.IndexOf(panel.Id);
        focusedPanel = panel.Id;
        FilesView state = FilesOf(panel);
        state.TreeFocused = false;
        if (addTab || replaceFresh)
        {
            state.PendingRecent = request.Path;
            // If `clientShellOpens.Take` accepts the path, the visit is left alone; otherwise a
            // visit to the panel's folder is asked for.
            if (clientShellOpens.Take(request.Path, DateTime.UtcNow))
                state.Visit.Leave();
            else
                state.Visit.Ask(panel.Folder);
        }
        // The requested item becomes the cursor and the pending external selection, with a
        // 15-second window after which the notice stops waiting. The folder is refreshed so a
        // newly created item can appear.
        if (request.Selection.Length > 0)
        {
            state.Cursor = request.Selection;
            state.Anchor = "";
            state.Selected.Clear();
            state.SelectWhenListed = [];
            state.ExternalSelection = request.Selection;
            state.SelectUntilUtc = DateTime.UtcNow.AddSeconds(15);
            state.ScrollToCursor = true;
            session.Browser.Refresh(panel.Folder);
        }
        SaveLayout();
        return true;
    }

    private void DrawExternalSelectionNotice(PanelState panel, FilesView state, FolderListing listing,
                                             BrowseEntry[] rows)
    {
        // When a shown row matches, it becomes the only selection and the request ends. Otherwise
        // the notice explains why the item is missing: it is hidden by the filter, the
        // below-folder view or the hidden-files setting; it lies outside a truncated listing; or
        // it has not arrived, which shows as waiting until `SelectUntilUtc` passes.
        if (state.ExternalSelection.Length == 0) return;
        string requested = state.ExternalSelection;
        if (rows.Any(e => ApplicationRequest.SamePath(e.Path, requested)))
        {
            state.Selected.Clear();
            state.Selected.Add(requested);
            state.Anchor = state.Cursor = requested;
            state.ScrollToCursor = true;
            state.SelectWhenListed = [];
            state.ExternalSelection = "";
            return;
        }
        BrowseEntry? hidden = listing.Entries.FirstOrDefault(
            e => ApplicationRequest.SamePath(e.Path, requested));
        if (hidden is not null || panel.FilesBelow)
        {
            TextColored(Palette.Warn, "The requested item is hidden by this view.");
            if (FilesFilterActive(panel) && SmallButton("Clear filter"))
            {
                panel.FilesBelow = false;
                ClearFilesFilters(panel);
                SaveLayout();
            }
            Record("files.external.clear-filter." + panel.Id);
            if (panel.FilesBelow && SmallButton("Show this folder only"))
            { panel.FilesBelow = false; SaveLayout(); }
            if (hidden is not null && hidden.Hidden && !Settings.ShowHiddenFiles &&
                SmallButton("Show hidden items"))
            { Settings.ShowHiddenFiles = true; SaveLayout(); }
        }
        else if (listing.Truncated)
        {
            TextColored(Palette.Warn,
                "The requested item is outside this bounded listing. Use Search to find it.");
        }
        else
        {
            TextDisabled(DateTime.UtcNow <= state.SelectUntilUtc ?
                "Waiting for the requested item…" : "The requested item is not available in this folder.", false);
        }
        if (SmallButton("Dismiss##external-selection"))
        {
            state.ExternalSelection = "";
            state.SelectWhenListed = [];
        }
        Record("files.external.dismiss." + panel.Id);
    }

    /// <summary>
    /// Returns the float copy held in `floatCopies` for this array, creating it with the converter
    /// when none exists yet.
    /// </summary>
    private static float[] Floats(double[] values) =>
        floatCopies.GetValue(values, v => Array.ConvertAll(v, x => (float)x));
}
