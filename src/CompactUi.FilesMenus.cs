/*
 * Draws the Files pane's popup menus: the folder menu opened from the toolbar, and the compact
 * chip menu with its optional address bar for the single-panel toolbar. Both read the pane's
 * navigation history through FilesOf and its tree layout through EnsureFilesView. Both change the
 * pane or the shared Settings directly, then persist with SaveLayout or Changed. The folder menu
 * adapts to the toolbar: commands the toolbar could not fit, as the fit flags report, are drawn
 * here instead. A query tab stops early, after the navigation and places part.
 */
using System;
using System.IO;
using System.Linq;
using ImGuiNET;
using System.Numerics;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// <summary>
    /// The font is pushed before BeginPopup and popped at the end whether or not the popup is open,
    /// so pushes and pops stay balanced every frame; the popup itself must be opened elsewhere
    /// under the id "files-folder-menu".
    /// </summary>
    void DrawFilesFolderMenu(PanelState p, FilesToolbarFit fit)
    {
        var view = FilesOf(p);
        var layout = EnsureFilesView(p);
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("files-folder-menu"))
        {
            bool queryTab = p.FilesLocation.IsQuery;
            // The edit tools appear here only when fit.Edit is false, and view and sort only when
            // fit.ViewSort is false, so each command shows in exactly one of the toolbar and this
            // menu.
            if (!fit.Edit)
            {
                DrawFilesEditTools(p, true);
                Separator();
            }
            if (!fit.ViewSort)
            {
                if (ImGui.BeginMenu("View"))
                {
                    DrawFilesViewChoices(p);
                    EndMenu();
                }

                // A query's order belongs to its definition.
                if (!queryTab) DrawFilesSortMenu(p, false);
            }
            if (!queryTab && !fit.Places)
            {
                DrawFilesTerminal(p, true);
                if (p.FilesLocation.Kind == FilesLocationKind.ThisPC)
                    DrawFilesPlaceFavouriteItem(SystemPlaceKind.ThisPC, p.Id);
            }
            // The clipboard command goes through a host, so a query tab's paste uses its own
            // command host rather than the folder address box.
            var host = queryTab ? QueryCommandHost(p, QueryOf(p)) : FilesHost(p);
            // Query tabs have no address bar history buttons of their own, so Back, Forward and Up
            // are offered here; Up is never disabled.
            if (queryTab)
            {
                if (ImGui.MenuItem("Back", "Alt+Left", false, view.Back.Count > 0)) GoBack(p);
                if (ImGui.MenuItem("Forward", "Alt+Right", false, view.Forward.Count > 0)) GoForward(p);
                if (ImGui.MenuItem("Up", "Alt+Up")) GoUp(p);
            }
            if (ImGui.MenuItem("Go to the path on the clipboard", "", false, !Frozen)) GoToClipboardPath(host);
            Record("files.address.paste." + p.Id);
            Separator();
            DrawFolderPlaces(p);
            // This early exit skips the EndPopup and PopFont at the end of the method, so it has
            // to do both itself.
            if (queryTab)
            {
                EndPopup();
                ImGui.PopFont();
                return;
            }
            // The tree is made visible before RevealFilesTree is asked to scroll to the folder,
            // and the layout is saved so the open tree persists.
            if (ImGui.MenuItem("Reveal current folder in tree", "", false, p.Folder.Length > 0))
            {
                layout.FilesTreeVisible = true;
                RevealFilesTree(p.Id);
                SaveLayout();
            }
            if (ImGui.MenuItem("Use this view as default"))
            {
                // Snapshots this pane's sort, columns, tree visibility (unset counts as hidden),
                // tree width, view mode and item step as the defaults for new panes; FilesBaseView
                // is cleared after the snapshot.
                Settings.FilesDefaults = new FilesViewDefaults(
                    p.SortColumn, p.SortDescending, p.FilesColumns, layout.FilesTreeVisible ?? false,
                    layout.FilesTreeWidth, p.FilesViewMode, ItemViewStep(p));
                p.FilesBaseView = null;
                SaveLayout();
                session.ReportMessage("New Files panes, and folders here you have not changed, will use this view.");
            }
            Record("files.default." + p.Id);
            if (ImGui.MenuItem("Remember view per folder", "", Settings.RememberFolderViews))
            {
                Settings.RememberFolderViews = !Settings.RememberFolderViews;
                SaveLayout();
            }
            Record("files.remember-views." + p.Id);
            Tip("On: list or tile size and sorting are remembered for each folder you change them in, and come back when you return. Folders you have not changed keep this pane's own view. Which columns show is one choice for every folder: right-click a column header. Off: the pane keeps one view wherever it goes.");
            // Only offered when something is remembered; N0 groups digits, so 1234 folders shows
            // as "1,234" under an English culture.
            if (Settings.FolderViews.Count > 0
                && ImGui.MenuItem($"Forget remembered views ({Settings.FolderViews.Count:N0} folders)"))
            {
                Settings.FolderViews.Clear();
                SaveLayout();
            }
            // Enabled only while per-folder views are on and this location's key has an entry;
            // because of the &&, ForgetCurrent runs only on a click, and the column context reset
            // and save happen only if it reports a removal.
            bool hadMine = Settings.RememberFolderViews
                && FolderViews.Has(Settings.FolderViews, FolderViews.Key(p.FilesLocation));
            if (ImGui.MenuItem("Forget this folder's view", "", false, hadMine)
                && FolderViews.ForgetCurrent(p, view.FolderViewSeen, Settings.FolderViews))
            {
                view.ColumnsContext = 0;
                SaveLayout();
            }
            Record("files.forget-view." + p.Id);
            Tip("Drops the view remembered for this folder only; it shows this pane's own view again until you change it. Other folders keep theirs.");
            if (ImGui.MenuItem("Show folder use", "", Settings.CountFolderUse))
            {
                Settings.CountFolderUse = !Settings.CountFolderUse;
                // folderUseRevision is bumped here and when the counts are cleared, so it changes
                // whenever the switch or the counted data does.
                folderUseRevision++;
                SaveLayout();
            }
            Record("files.folder-use." + p.Id);
            Tip("On: BrariVo counts how often you open each folder in Files; a folder also counts what you open in the folders inside it. The most used folders get a tint, from green to red, which fades over a few weeks without a visit. A folder with a counted open but less use gets a faint grey mark, and one with none stays plain. The counts stay on this PC. Off: nothing is counted and no tint or mark shows.");
            if (Settings.FolderUse.Count > 0)
            {
                if (ImGui.MenuItem($"Forget folder use ({Settings.FolderUse.Count:N0} folders)"))
                {
                    Settings.FolderUse.Clear();
                    Settings.FolderUseSinceUtc = null;
                    folderUseRevision++;
                    SaveLayout();
                }
                Record("files.folder-use-forget." + p.Id);
            }
            if (Settings.CountFolderUse)
            {
                // The integer setting is edited as a double between 10 and 300, with 100 as the
                // default, then rounded back; 87.6 is stored as 88.
                var intensity = (double)Settings.FilesTintIntensity;
                if (ValueField("files-tint-intensity." + p.Id, ref intensity, 10, 300, 100, Decimal("0", " %", 1), S(72),
                    "How strong the folder use tint and the grey mark are. 100 % is the usual strength; lower is fainter, higher is stronger."))
                {
                    Settings.FilesTintIntensity = (int)Math.Round(intensity);
                    SaveLayout();
                }
                ImGui.SameLine();
                TextDisabled("Heatmap intensity", false);
            }
            Separator();
            // The listing for the empty path is the top level, This PC; while it is not yet
            // available, Get returns null and no entries are drawn.
            var def = session.Browser.Get("");
            if (def != null)
                foreach (var e in def.Entries)
                {
                    if (ImGui.MenuItem(e.Name)) BrowseTo(p, e.Path, true);
                    Tip(e.Path);
                }
            Separator();
            string mapFolder = MapFocusFolder();
            if (ImGui.MenuItem("The map's folder", "", false, mapFolder.Length > 0))
                BrowseTo(p, mapFolder, true);
            Tip(mapFolder.Length > 0 ? mapFolder : "This tab has no map folder.");
            var other = OtherFiles(p);
            // Disabled when both panels already show the same location; this overload of BrowseTo
            // takes the whole location, so query and system places carry over too.
            if (other != null && ImGui.MenuItem("Same as the other panel", "", false,
                other.FilesLocation != p.FilesLocation))
                BrowseTo(p, other.FilesLocation, true);
            Separator();
            if (ImGui.MenuItem("Filter names…"))
            {
                // Only records which pane asked; the filter UI reads filesFilterRequested when it
                // draws.
                filesFilterRequested = p.Id;
            }
            Tip("Open the listing filters.");
            if (ImGui.MenuItem("Refresh", "", false, p.Folder.Length > 0))
                session.Browser.Refresh(p.Folder);
            if (ImGui.MenuItem("Copy path", "", false, p.Folder.Length > 0))
                Copy(p.Folder);
            DrawFolderOperations(p.Folder);
            Separator();
            if (ImGui.MenuItem("Show hidden items", "", Settings.ShowHiddenFiles))
            {
                Settings.ShowHiddenFiles = !Settings.ShowHiddenFiles;
                // The hidden and colour toggles call Changed rather than SaveLayout.
                Changed();
            }
            Record("files.hidden");
            Tip("Hidden and system files and folders, such as $Recycle.Bin. Off by default, as in Explorer.");
            if (ImGui.MenuItem("Colour names by kind", "", Settings.ColorByKind))
            {
                Settings.ColorByKind = !Settings.ColorByKind;
                Changed();
            }
            Tip("Folders brown; files in the colour of their type, such as pictures lilac, archives red and programs green. Other types get a steady colour of their own.");
            EndPopup();
        }
        ImGui.PopFont();
    }

    /// Files' slice of the single-panel toolbar. The little chip beside the
    /// address bar opens this.
    void DrawCompactFilesInputs(PanelState panel, float room)
    {
        // The chip button opens "files-compact-menu", and the popup is drawn further down in this
        // same call, so the button and the popup share one frame.
        var view = FilesOf(panel);
        var layout = EnsureFilesView(panel);
        if (SmallButton("…##files-compact-menu"))
            ImGui.OpenPopup("files-compact-menu");
        Record("files.folder." + panel.Id);
        Record("files.compact." + panel.Id);
        // A non-empty FavouriteGroupId means the pane lists a favourite group, not a folder: there
        // is no address bar, search, refresh or path copy for it.
        bool group = panel.FavouriteGroupId.Length > 0;
        // With at least S(110) of room, the address bar or group label sits beside the chip, S(30)
        // narrower than the room and never below 1 pixel; with less room, the address bar moves
        // into the popup instead.
        if (room >= S(110))
        {
            ImGui.SameLine(0F, S(3));
            float field = Math.Max(1F, room - S(30));
            if (group)
            {
                // A group is read-only text.
                ImGui.AlignTextToFramePadding();
                Clipped(Settings.Favourites.Label(panel.FavouriteGroupId), field);
            }
            else
            {
                DrawAddressBar(FilesHost(panel), field);
            }
        }
        if (!ImGui.BeginPopup("files-compact-menu")) return;
        // Inside the popup, the bar's width is kept between S(80) and S(300), and narrower when
        // the viewport is small.
        if (!group && room < S(110))
            DrawAddressBar(FilesHost(panel), Math.Max(S(80), Math.Min(S(300), viewport.X - S(32))));
        if (ImGui.MenuItem("Back", "Alt+Left", false, view.Back.Count > 0)) GoBack(panel);
        if (ImGui.MenuItem("Forward", "Alt+Right", false, view.Forward.Count > 0)) GoForward(panel);
        // Up is enabled for any group, since a group always has a parent up to "root", but for a
        // folder only when the folder path is non-empty.
        if (ImGui.MenuItem("Up", "Alt+Up", false, group || panel.Folder.Length > 0)) GoUp(panel);
        if (!group)
        {
            if (ImGui.MenuItem("Search…", "Ctrl+F")) StartFilesSearch(panel, "", false);
            Record("files.search.compact." + panel.Id);
            if (ImGui.BeginMenu("Search scope"))
            {
                DrawFilesSearchScope(panel);
                EndMenu();
            }
        }
        Separator();
        if (ImGui.MenuItem("Folder tree", "", layout.FilesTreeVisible ?? false))
        {
            layout.FilesTreeVisible = !(layout.FilesTreeVisible ?? false);
            SaveLayout();
        }
        if (ImGui.BeginMenu("View size"))
        {
            DrawFilesViewChoices(panel);
            EndMenu();
        }
        DrawFilesSortMenu(panel, false);
        if (group && ImGui.MenuItem("New group…")) AskFavouriteName(panel.FavouriteGroupId, null, "", false, null);
        // System places offer their own add-to-favourites menu, chosen by the Recycle Bin check;
        // ordinary folders get the favourite toggle instead.
        if (panel.FilesLocation.IsSystemPlace)
            DrawAddPlaceFavouriteMenu(panel.FilesLocation.IsRecycleBin
                ? SystemPlaceKind.RecycleBin : SystemPlaceKind.ThisPC);
        else if (!group && ImGui.MenuItem("Favourite this folder", "", false, panel.Folder.Length > 0))
            ToggleFavourite(panel.Folder, true);
        DrawFolderPlaces(panel);
        // Walks the parent chain one step per row, treating a missing group as "root". For group
        // a, whose parent is b, whose parent is root, it shows "Up to b" then "Up to root", then
        // stops; there are never more than McpOpenLimit rows.
        if (group && panel.FavouriteGroupId != "root")
        {
            // Up is the parent group, capped at McpOpenLimit rows.
            string at = panel.FavouriteGroupId;
            for (int i = 0; i < McpOpenLimit && at != "root"; i++)
            {
                at = Settings.Favourites.Find(at)?.Parent ?? "root";
                if (ImGui.MenuItem("Up to " + Settings.Favourites.Label(at) + "##" + at))
                    BrowseTo(panel, FavouriteLocations.Key(at), true);
            }
        }
        // Same snapshot as the folder menu's default command, without the confirmation message.
        if (ImGui.MenuItem("Use this view as default"))
        {
            Settings.FilesDefaults = new FilesViewDefaults(
                panel.SortColumn, panel.SortDescending, panel.FilesColumns, layout.FilesTreeVisible ?? false,
                layout.FilesTreeWidth, panel.FilesViewMode, ItemViewStep(panel));
            panel.FilesBaseView = null;
            SaveLayout();
        }
        if (!group && ImGui.MenuItem("Refresh", "Ctrl+R")) session.Browser.Refresh(panel.Folder);
        if (!group && ImGui.MenuItem("Copy path", "", false, panel.Folder.Length > 0))
            Copy(panel.Folder);
        EndPopup();
    }

}
