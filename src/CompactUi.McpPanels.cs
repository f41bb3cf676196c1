/*
 * Handles the panel commands of a JSON tool interface: it parses and checks panel specifications,
 * then creates, places, updates, moves and removes panels in a workspace tab, and opens, focuses,
 * selects and rescans folders on the map. Each handler reads a JsonElement of arguments. It
 * refuses bad input by throwing McpRefusal with a message the caller can act on, and otherwise
 * returns result data paired with a short message. McpSpec and McpCheckMode validate a
 * specification before McpCreatePanel turns it into a PanelState, which McpAddPanel places with
 * WorkspaceLayout. Work on the active tab's map goes through the session, often via Run, and
 * several handlers refuse it while the view is Frozen.
 */
using ImGuiNET;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Turns a JSON object into a McpPanelSpec in two passes. The loop reads each field and checks
    /// only its JSON type and length. The checks after the loop test the fields against the panel
    /// kind, because kind may come after the fields that depend on it. which prefixes every refusal
    /// so the caller knows which object was wrong. Unknown fields are refused rather than ignored.
    /// Fields not given keep their defaults: share 0.5, an empty title and side Right.
    /// </summary>
    private CompactUi.McpPanelSpec McpSpec(JsonElement p, string which)
    {
        double share;
        if (p.ValueKind != JsonValueKind.Object) throw new McpRefusal(which + " must be an object.");
        string? reference = null, kind = null, mode = null, folder = null, scan = null, filter = null;
        string? beside = null, side = null, recipe = null;
        // Half, unless a share field overrides it; the value passes through to the placement
        // unchanged.
        float shareOfArea = 0.5f;
        string title = "";
        foreach (var property in p.EnumerateObject())
        {
            JsonElement v = property.Value;
            // Accepts only a JSON string no longer than max and refuses anything else by field
            // name. For example, a 40-character ref fails Text(32), and a number given for folder
            // fails as well.
            string Text(int max) => v.ValueKind == JsonValueKind.String && v.GetString() is { } text && text.Length <= max
                ? text : throw new McpRefusal(which + ": " + property.Name + " must be text of at most " + max + " characters.");
            switch (property.Name)
            {
                case "ref": reference = Text(32); break;
                case "kind": kind = Text(McpOpenLimit); break;
                // The length check runs before Trim, so surrounding spaces count toward the 48
                // characters.
                case "title": title = Text(48).Trim(); break;
                case "mode": mode = Text(32); break;
                case "folder": folder = Text(2048); break;
                case "scan": scan = Text(McpOpenLimit); break;
                case "filter": filter = Text(256); break;
                case "beside": beside = Text(32); break;
                case "side": side = Text(8); break;
                case "share":
                    // Only a JSON number from 0.1 to 0.9 inclusive is taken. The bounds themselves
                    // pass, while 0.05, 1 or the string "0.5" are refused.
                    if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out share) || share is < 0.1 or > 0.9)
                        throw new McpRefusal(which + ": share must be a number from 0.1 to 0.9.");
                    shareOfArea = (float)share; break;
                case "recipe": recipe = McpRecipeText(v, which + ": recipe"); break;
                default: throw new McpRefusal(which + ": unknown field \"" + property.Name + "\".");
            }
        }
        // kind is the one required field; McpKinds maps its name to a PanelKind, and the refusal
        // lists every accepted name.
        if (kind is null || !McpKinds.TryGetValue(kind, out var panelKind))
            throw new McpRefusal(which + ": kind must be one of " + string.Join(", ", McpKinds.Keys) + ".");
        // The mode is checked only when given; McpCreatePanel later supplies a default for each
        // kind that has modes.
        if (mode is not null) McpCheckMode(panelKind, mode, which);
        if (folder is not null)
        {
            // Only these four kinds carry a folder. The text is replaced by what McpFolder returns
            // for it.
            if (panelKind is not (PanelKind.FolderMap or PanelKind.Composition or PanelKind.Timeline or PanelKind.Files))
                throw new McpRefusal(which + ": a " + kind + " panel has no folder.");
            folder = McpFolder(folder, which + ": folder");
        }
        MapScanMode? mapScan = null;
        if (scan is not null)
        {
            // A scan depth applies to a map alone, and its name is mapped through McpScans into
            // the spec.
            if (panelKind != PanelKind.FolderMap) throw new McpRefusal(which + ": only a map has a scan depth.");
            if (!McpScans.TryGetValue(scan, out var parsedScan))
                throw new McpRefusal(which + ": scan must be one of " + string.Join(", ", McpScans.Keys) + ".");
            mapScan = parsedScan;
        }
        if (filter is not null && !WorkspaceLayout.Filterable(panelKind))
            throw new McpRefusal(which + ": a " + kind + " panel has no filter.");
        // Only the name is checked here; it is mapped to a DockZone when the spec is built, with
        // Right as the default.
        if (side is not null && !McpSides.ContainsKey(side))
            throw new McpRefusal(which + ": side must be one of " + string.Join(", ", McpSides.Keys) + ".");
        if (recipe is not null && panelKind != PanelKind.Custom)
            throw new McpRefusal(which + ": only a custom panel takes a recipe.");
        // A custom panel and a recipe go together both ways: a recipe on another kind is refused
        // above, and a custom panel without one is refused here.
        if (panelKind == PanelKind.Custom)
        {
            if (recipe is null)
                throw new McpRefusal(which + ": a custom panel needs a recipe; recipe_reference describes them, and check_recipe checks one.");
            McpCheckClean(recipe, which + ": the recipe");
        }
        // reference and beside are passed on unchecked; the caller checks them against the tab, as
        // McpAddPanel does.
        return new McpPanelSpec(reference, panelKind, mode, folder, mapScan, filter,
            beside, side is null ? DockZone.Right : McpSides[side], shareOfArea, recipe, title);
    }

    /// <summary>
    /// Returns quietly when mode names a mode of that kind and throws otherwise. A map mode is
    /// parsed by FilesystemViews, while List, Details, Timeline and Events each look up their own
    /// table.
    /// </summary>
    private static void McpCheckMode(PanelKind kind, string mode, string which)
    {
        // Any other kind falls through to false at the end of the chain, so a mode given for, say,
        // a Files panel is always refused.
        if (kind == PanelKind.FolderMap ? FilesystemViews.ParseApiName(mode) is not null
            : kind == PanelKind.List ? McpLists.ContainsKey(mode)
            : kind == PanelKind.Details ? McpDetails.ContainsKey(mode)
            : kind == PanelKind.Timeline ? McpTimelines.ContainsKey(mode)
            : kind == PanelKind.Events && McpLogs.ContainsKey(mode)) return;
        // offered stays null for kinds with no modes, which chooses the "has no modes" wording
        // below over a list of names.
        string? offered = kind switch
        {
            PanelKind.FolderMap => FilesystemViews.OfferedApiNames,
            PanelKind.List => string.Join(", ", McpLists.Keys),
            PanelKind.Details => string.Join(", ", McpDetails.Keys),
            PanelKind.Timeline => string.Join(", ", McpTimelines.Keys),
            PanelKind.Events => string.Join(", ", McpLogs.Keys),
            _ => null,
        };
        throw new McpRefusal(offered is null ? which + ": a " + McpKindName(kind) + " panel has no modes."
            : which + ": mode must be one of " + offered + ".");
    }

    /// <summary>Create the panel a specification describes, the classic way.</summary>
    private PanelState McpCreatePanel(McpPanelSpec s)
    {
        // The lookups in McpLists, McpDetails and McpTimelines rely on McpSpec having already
        // passed the mode through McpCheckMode. Without a mode, a List shows Programs, a Details
        // panel shows Selection and a Timeline shows Folders.
        var panel = s.Kind switch
        {
            PanelKind.List => WorkspaceLayout.CreateList(s.Mode is null ? ListMode.Programs : McpLists[s.Mode]),
            PanelKind.Details => WorkspaceLayout.CreateDetails(s.Mode is null ? DetailsMode.Selection : McpDetails[s.Mode]),
            PanelKind.Timeline => WorkspaceLayout.CreateTimeline(s.Mode is null ? TimelineMode.Folders : McpTimelines[s.Mode]),
            _ => WorkspaceLayout.Create(s.Kind),
        };
        // Events panels are created without a mode and get theirs afterwards through Shows.
        if (s.Kind == PanelKind.Events && s.Mode is not null) panel.Shows = McpLogs[s.Mode];
        if (s.Kind == PanelKind.FolderMap)
        {
            // The null-forgiving Value is sound only because McpCheckMode has already accepted
            // this name for a map.
            if (s.Mode is not null) panel.View = FilesystemViews.ParseApiName(s.Mode)!.Value;
            panel.Folder = s.Folder ?? "";
            // An explicit scan wins. Otherwise a drive root gets Full and anything else gets
            // Default; for example, a drive root given without scan opens with Full.
            panel.ScanMode = s.Scan ?? (s.Folder is not null && IsDriveRoot(s.Folder) ? MapScanMode.Full : MapScanMode.Default);
        }
        else if (s.Folder is not null)
        {
            panel.Folder = s.Folder;
            // A Files panel keeps its own place; any other panel stays on the folder it was given.
            if (s.Kind != PanelKind.Files) panel.Scope = PanelScope.Fixed;
        }
        // An empty filter string leaves the panel's default filter, and a non-empty one passes
        // through Tidy before it is stored.
        if (s.Filter is not null && s.Filter.Length > 0)
            panel.Filter = WorkspaceLayout.Tidy(new FilterQuery { Text = s.Filter });
        if (s.Recipe is not null) panel.Recipe = s.Recipe;
        // The title is always written, even when it is empty.
        panel.Title = s.Title;
        return panel;
    }

    /// <summary>Why a panel could not be placed, in the words the caller can act on.</summary>
    private static string McpPlaceRefusal(WorkspaceTab tab, McpPanelSpec spec, string which)
    {
        // Called after Place has failed, so it guesses the reason in order: a full tab first, then
        // a second map. Otherwise it reports a missing neighbour or too-deep nesting, which it
        // cannot tell apart.
        if (!WorkspaceLayout.AllowsMore(tab)) return which + ": a tab holds at most " + McpOpenLimit + " panels.";
        return !WorkspaceLayout.AllowsAnother(tab, spec.Kind) ? which + ": a tab has at most one map."
            : which + ": it cannot go there: the panel beside it is missing, or the layout would be more than " + 8 + " splits deep.";
    }

    /// <summary>
    /// Adds one panel to an existing tab. The spec is parsed, the panel is created and placed, the
    /// layout is saved, and a new map on the active tab starts its analysis.
    /// </summary>
    private (object Data, string Message) McpAddPanel(JsonElement a)
    {
        var tab = McpTab(a);
        var spec = McpSpec(a.GetProperty("panel"), "The panel");
        // ref is refused here because add_panel names neighbours by panel id, not by references
        // made within one create_tab.
        if (spec.Ref is not null) throw new McpRefusal("ref is for create_tab; add_panel places the panel beside a panel id.");
        // Without beside, the panel goes next to the tab's map, or gets null when the tab has no
        // map.
        string? beside = spec.Beside ?? tab.MapPanel?.Id;
        if (spec.Beside is not null && tab.Panel(spec.Beside) is null)
            throw new McpRefusal("No panel \"" + spec.Beside + "\" in tab \"" + tab.Name + "\".");
        // A map given no folder takes the folder of the active tab's map.
        if (spec.Kind == PanelKind.FolderMap && spec.Folder is null) spec = spec with { Folder = ActiveTab.MapPanel?.Folder };
        var panel = McpCreatePanel(spec);
        // Place returns false instead of throwing, and McpPlaceRefusal turns that into a reason.
        if (!WorkspaceLayout.Place(tab, panel, beside, spec.Zone, spec.Share))
            throw new McpRefusal(McpPlaceRefusal(tab, spec, "The panel"));
        SaveLayout();
        // Only a map on the active tab is activated right away; a map added to another tab only
        // keeps its folder in the layout.
        if (panel.Kind == PanelKind.FolderMap && tab == ActiveTab)
            Run(() => session.ActivateMapAsync(tab, true, null, false, false));
        return (new { tab = tab.Id, panel = panel.Id, title = FileTabName(panel) }, "added a " + McpKindName(panel.Kind) + " panel to \"" + tab.Name + "\"");
    }

    /// <summary>
    /// Looks the panel up by the id in the panel argument; a miss is refused with a pointer to
    /// get_view.
    /// </summary>
    private PanelState McpPanel(WorkspaceTab tab, JsonElement a)
    {
        var name = a.GetProperty("panel").GetString()!;
        return tab.Panel(name) ?? throw new McpRefusal("No panel \"" + name + "\" in tab \"" + tab.Name + "\". get_view lists them.");
    }

    /// <summary>
    /// Applies any mix of optional changes to one panel in two phases. Everything up to the pinned
    /// checks only validates, so a refused request leaves the panel untouched. The rest writes each
    /// change and records a phrase for it in changed, and the reply joins those phrases, for
    /// example "filter cleared, follows nothing". A request that names nothing reaches the end with
    /// changed empty and is refused.
    /// </summary>
    private (object Data, string Message) McpUpdatePanel(JsonElement a)
    {
        var tab = McpTab(a);
        var panel = McpPanel(tab, a);
        var changed = new List<string>();
        var isActive = tab == ActiveTab;
        string kind = McpKindName(panel.Kind);
        // An absent field reads as null and means leave it alone. For follows, filter_follows and
        // filter, an empty string instead means clear it.
        string? mode = a.TryGetProperty("mode", out var mo) ? mo.GetString() : null;
        string? scanName = a.TryGetProperty("scan", out var sc) ? sc.GetString() : null;
        string? folder = a.TryGetProperty("folder", out var fo) ? McpFolder(fo.GetString(), "folder") : null;
        string? filterText = a.TryGetProperty("filter", out var fi) ? fi.GetString() : null;
        string? follows = a.TryGetProperty("follows", out var fl) ? fl.GetString() : null;
        string? filterFollows = a.TryGetProperty("filter_follows", out var ff) ? ff.GetString() : null;
        bool? watching = a.TryGetProperty("watching", out var wa) ? wa.GetBoolean() : null;
        bool? show = a.TryGetProperty("show", out var sh) ? sh.GetBoolean() : null;
        // Map changes on the active tab act on the live session, so they are refused while the
        // view is frozen.
        if ((mode is not null || folder is not null || scanName is not null || watching is not null)
            && isActive && Frozen && panel.Kind == PanelKind.FolderMap)
            throw new McpRefusal("The tab is frozen; return it to Live first (update_tab frozen false).");
        if (mode is not null) McpCheckMode(panel.Kind, mode, "mode");
        if (scanName is not null && panel.Kind != PanelKind.FolderMap) throw new McpRefusal("Only a map has a scan depth.");
        if (scanName is not null && !McpScans.ContainsKey(scanName))
            throw new McpRefusal("scan must be one of " + string.Join(", ", McpScans.Keys) + ".");
        if (folder is not null)
        {
            if (panel.Kind is not (PanelKind.FolderMap or PanelKind.Composition or PanelKind.Timeline or PanelKind.Files))
                throw new McpRefusal("A " + kind + " panel has no folder.");
            // Only a map requires the folder to exist at this point.
            if (panel.Kind == PanelKind.FolderMap && !Directory.Exists(folder))
                throw new McpRefusal("No folder " + folder + ".");
        }
        if (filterText is not null && !WorkspaceLayout.Filterable(panel.Kind))
            throw new McpRefusal("A " + kind + " panel has no filter.");
        // An empty follows passes untested because it only stops following. A named target must be
        // another panel of this tab, and FollowCircle must not report a loop.
        if (follows is not null && follows.Length > 0)
        {
            var followTarget = follows;
            if (tab.Panel(followTarget) is null || followTarget == panel.Id
                || WorkspaceLayout.FollowCircle(tab, panel.Id, followTarget))
                throw new McpRefusal("It cannot follow \"" + followTarget + "\": that is not another panel of this tab, or it would follow itself round a circle.");
        }
        // Sharing a filter needs both panels to be filterable, in this tab and distinct, with
        // FilterCircle reporting no loop.
        if (filterFollows is not null && filterFollows.Length > 0)
        {
            var sharingTarget = filterFollows;
            var other = tab.Panel(sharingTarget);
            if (other is null || sharingTarget == panel.Id || !WorkspaceLayout.Filterable(panel.Kind)
                || !WorkspaceLayout.Filterable(other.Kind) || WorkspaceLayout.FilterCircle(tab, panel.Id, sharingTarget))
                throw new McpRefusal("It cannot use the filter of \"" + sharingTarget + "\": both panels need filters, in this tab, without a circle.");
        }
        // Which app the panel shows, checked before anything is written, like every other change here.
        string? appText = a.TryGetProperty("app", out var ap) ? ap.GetString()!.Trim() : null;
        // Stays null for "tab" and "all". For "all", null is what SetOwnApp receives, and the
        // reply reads it as "shows every program".
        SpectateTarget? appTarget = null;
        if (appText is not null)
        {
            // Details always accepts an app. Other kinds are asked through McpProbe with the
            // requested mode, so a mode change in the same request counts.
            if (panel.Kind != PanelKind.Details && !PanelInputs.HasApp(McpProbe(panel, mode)))
                throw new McpRefusal("This " + kind + " panel shows no app. The Log, World, a Timeline of runs, Details and a List of programs, connections or open ports do.");
            if (panel.Kind == PanelKind.Details && (appText == "all" || mode == "selection"))
                throw new McpRefusal("A Details panel shows the selection (mode selection) or one app (app tab, or a program).");
            if (isActive && Frozen) throw new McpRefusal("The tab is frozen; return it to Live first (update_tab frozen false).");
            // Any text other than "tab" or "all" must resolve through McpAppTarget, or the request
            // is refused.
            if (appText != "tab" && appText != "all") appTarget = McpAppTarget(appText) ?? throw new McpRefusal("app is empty: give tab, all or a program.");
        }
        // Watching belongs to the map of the active tab.
        if (watching is not null && panel.Kind != PanelKind.FolderMap)
            throw new McpRefusal("Only a map watches its folder.");
        if (watching is not null && !isActive)
            throw new McpRefusal("Only the active tab's map pauses or resumes watching; switch_tab first.");
        // Watching needs a folder, either already on the map or given in this same request.
        if (watching == true && panel.Folder.Length == 0 && folder is null)
            throw new McpRefusal("The map shows no folder; open_folder first.");
        if (show == false)
            throw new McpRefusal("show brings a panel to the front; give true, or show the panel it should give way to.");
        // A replacement recipe is parsed like a created one's, so a custom panel is always carrying a clean one.
        string? recipeText = a.TryGetProperty("recipe", out var rcp) ? McpRecipeText(rcp, "recipe") : null;
        if (recipeText is not null)
        {
            if (panel.Kind != PanelKind.Custom) throw new McpRefusal("A " + kind + " panel has no recipe; a custom panel does.");
            McpCheckClean(recipeText, "The recipe");
        }
        bool? pinned = a.TryGetProperty("pinned", out var pn) ? pn.GetBoolean() : null;
        // Pinning parses the new recipe when one is given, and otherwise the panel's current one,
        // and needs its view kind to be "readout".
        if (pinned == true)
        {
            var pinInput = panel.Kind == PanelKind.Custom ? RecipeParser.Cached(recipeText ?? panel.Recipe)?.Recipe?.View : null;
            if (pinInput?.Kind != "readout")
                throw new McpRefusal("Only a custom panel with a readout view shows in the status bar.");
        }
        // Unpinning is limited to custom panels too, though it needs no readout.
        if (pinned is not null && panel.Kind != PanelKind.Custom)
            throw new McpRefusal("A " + kind + " panel does not show in the status bar; a custom readout does.");
        // Set only by a scan change, and cleared again when a folder change re-opens the active
        // map, so the map is not analysed twice.
        bool reanalyse = false;
        if (mode is not null)
        {
            switch (panel.Kind)
            {
                // The active map changes through the session, asynchronously. An inactive one has
                // its View set directly. mode is then rewritten to the canonical API name so the
                // reply shows that name.
                case PanelKind.FolderMap:
                    FilesystemViewMode view = FilesystemViews.ParseApiName(mode)!.Value;
                    if (isActive) Run(() => session.SetFilesystemViewAsync(view));
                    else panel.View = view;
                    mode = FilesystemViews.ApiName(view);
                    break;
                // A new mode is a new question: its measure and order belong to that question, not to the old one.
                case PanelKind.List: panel.ListOf = McpLists[mode]; panel.SortColumn = -1; panel.SortDescending = true; break;
                case PanelKind.Details: panel.DetailsOf = McpDetails[mode]; break;
                // A timeline's sort column is reset; its sort direction is left as it was.
                case PanelKind.Timeline: panel.TimelineOf = McpTimelines[mode]; panel.SortColumn = -1; break;
                case PanelKind.Events: panel.Shows = McpLogs[mode]; break;
            }
            changed.Add("mode " + mode);
        }
        if (scanName is not null) { panel.ScanMode = McpScans[scanName]; reanalyse = true; changed.Add("scan " + scanName); }
        // The tab's folder is the session's business: setting it re-opens the map on the chosen folder.
        if (folder is not null)
        {
            switch (panel.Kind)
            {
                case PanelKind.FolderMap:
                    // OpenRoot re-opens the map on the new folder, which covers any scan change
                    // made in the same request.
                    if (isActive) { reanalyse = false; OpenRoot(folder); } else panel.Folder = folder;
                    break;
                // The Files panel is its own cursor: re-point it here, leaving where the map was browsed alone.
                case PanelKind.Files:
                    // The active Files panel browses there at once. An inactive one only stores
                    // the location and leaves the visit of any view already open for it.
                    if (isActive) BrowseTo(panel, FilesLocation.ForFolder(folder), false);
                    else { panel.FilesLocation = FilesLocation.ForFolder(folder); if (filesViews.TryGetValue(panel.Id, out var fv)) fv.Visit.Leave(); }
                    break;
                // Like McpCreatePanel, any other kind is pinned to the given folder with a Fixed
                // scope.
                default: panel.Folder = folder; panel.Scope = PanelScope.Fixed; break;
            }
            changed.Add("folder " + folder);
        }
        if (filterText is not null)
        {
            // Only the text of the filter is replaced; its other settings are kept.
            SetPanelFilter(panel, FilterOf(panel) with { Text = filterText });
            changed.Add(filterText.Length == 0 ? "filter cleared" : "filter \"" + filterText + "\"");
        }
        if (follows is not null)
        {
            panel.Follows = follows;
            changed.Add(follows.Length == 0 ? "follows nothing" : "follows " + follows);
        }
        if (filterFollows is not null)
        {
            panel.FilterFollows = filterFollows;
            changed.Add(filterFollows.Length == 0 ? "own filter" : "uses the filter of " + filterFollows);
        }
        if (appText is not null)
        {
            if (appText == "tab")
            {
                // Following the tab drops any app of the panel's own, and a Details panel switches
                // to App so that it shows that app.
                panel.FollowTab = true;
                panel.Target = null;
                if (panel.Kind == PanelKind.Details) panel.DetailsOf = DetailsMode.App;
            }
            else PanelInputs.SetOwnApp(tab, panel, appTarget);
            // Changes on the active tab are pushed to the map at once.
            if (isActive) SyncMapApp();
            changed.Add(appText == "tab" ? "follows the tab's subject" : appTarget is null ? "shows every program" : "shows " + appTarget.Label + " and everything it starts");
        }
        if (show == true)
        {
            // Finds the layout leaf holding the panel, un-collapses it and makes the panel its
            // active one. Math.Max turns an IndexOf miss of -1 into the first panel.
            var placed = WorkspaceLayout.LeafOf(tab.Layout, panel.Id);
            if (placed is not null)
            {
                placed.Collapsed = false;
                placed.Active = Math.Max(0, placed.Panels.IndexOf(panel.Id));
            }
            changed.Add("brought to the front");
        }
        if (watching is bool stream)
        {
            // Resuming rescans unless a folder was also given, since re-opening the map already
            // scans it. Pausing runs CancelScan on the thread pool.
            if (stream && folder is null) Run(session.RescanAsync);
            else if (!stream) Run(() => Task.Run(session.CancelScan));
            changed.Add(stream ? "watching" : "watching paused");
        }
        if (recipeText is not null)
        {
            // A replaced recipe sheds anything the old one learnt: its columns and what its inputs resolved to.
            if (panel.Recipe != recipeText) ForgetRecipe(panel.Id);
            panel.Recipe = recipeText;
            // A new recipe brings its own columns, so the old sort column no longer applies.
            panel.SortColumn = -1;
            // The reply names the recipe by its title when it has one, and otherwise just says it
            // was replaced.
            changed.Add("recipe " + ((RecipeParser.Cached(recipeText).Recipe?.Title is { Length: > 0 } recipeTitle) ? "\"" + recipeTitle + "\"" : "replaced"));
        }
        if (pinned is { } wanted) { panel.Pinned = wanted; changed.Add(wanted ? "shows in the status bar" : "leaves the status bar"); }
        // The title is trimmed and stored as given.
        if (a.TryGetProperty("title", out var ti)) { panel.Title = ti.GetString()!.Trim(); changed.Add("updated the title"); }
        if (changed.Count == 0) throw new McpRefusal("Nothing to change: give title, mode, folder, scan, filter, follows, filter_follows, app, show, watching, recipe or pinned.");
        // A new scan depth re-analyses the active tab's map.
        if (reanalyse && isActive) Run(() => session.ActivateMapAsync(tab, true, null, false, false));
        SaveLayout();
        // Saving the layout alone does not redraw the scene, so the scene is also marked dirty.
        session.MarkSceneDirty();
        return (new { tab = tab.Id, panel = panel.Id, kind, mode = McpModeName(panel), title = FileTabName(panel) },
            kind + " panel in \"" + tab.Name + "\": " + string.Join(", ", changed));
    }

    /// <summary>The panel as the outcome of changing its mode would shape it: that is what the change reads.</summary>
    private static PanelState McpProbe(PanelState panel, string? mode)
    {
        // Copies the kind and the three mode fields, then applies the requested mode, so checks
        // can read the panel as the change would shape it without touching the real one. The
        // lookups rely on McpCheckMode having passed the mode first.
        var probe = new PanelState { Kind = panel.Kind, ListOf = panel.ListOf, DetailsOf = panel.DetailsOf, TimelineOf = panel.TimelineOf };
        if (mode is not null)
            switch (panel.Kind)
            {
                case PanelKind.List: probe.ListOf = McpLists[mode]; break;
                case PanelKind.Details: probe.DetailsOf = McpDetails[mode]; break;
                case PanelKind.Timeline: probe.TimelineOf = McpTimelines[mode]; break;
            }
        return probe;
    }

    /// <summary>
    /// Moves a panel next to another panel of the same tab. The side defaults to Right and the
    /// share to 0.5, and a share outside 0.1 to 0.9 is refused before anything moves.
    /// </summary>
    private (object Data, string Message) McpMovePanel(JsonElement a)
    {
        var tab = McpTab(a);
        var panel = McpPanel(tab, a);
        var otherName = a.GetProperty("beside").GetString()!;
        if (tab.Panel(otherName) is null) throw new McpRefusal("No panel \"" + otherName + "\" in tab \"" + tab.Name + "\".");
        var zone = a.TryGetProperty("side", out var se) ? McpSides[se.GetString()!] : DockZone.Right;
        float shareOfArea = 0.5f;
        if (a.TryGetProperty("share", out var sh))
        {
            double share = sh.GetDouble();
            if (share is < 0.1 or > 0.9) throw new McpRefusal("share must be from 0.1 to 0.9.");
            shareOfArea = (float)share;
        }
        // Move returns false rather than throwing, which is turned into a refusal naming the two
        // reasons it can fail.
        if (!WorkspaceLayout.Move(tab, panel.Id, otherName, zone, shareOfArea))
            throw new McpRefusal("It cannot go there: the layout would be more than " + 8 + " splits deep, or it is the same panel.");
        SaveLayout();
        return (new { tab = tab.Id, panel = panel.Id, layout = McpLayout(tab.Layout) },
            "moved a " + McpKindName(panel.Kind) + " panel in \"" + tab.Name + "\"");
    }

    private (object Data, string Message) McpRemovePanel(JsonElement a)
    {
        var tab = McpTab(a);
        var panel = McpPanel(tab, a);
        // RemovePanel does the removal; the reply carries only the removed id.
        RemovePanel(tab, panel);
        return (new { tab = tab.Id, removed = panel.Id }, "removed a " + McpKindName(panel.Kind) + " panel from \"" + tab.Name + "\"");
    }

    /// <summary>
    /// Points a tab's map at a folder, which must exist. The active tab re-opens through OpenRoot,
    /// while another tab only stores the folder and saves the layout.
    /// </summary>
    private (object Data, string Message) McpOpenFolder(JsonElement a)
    {
        var tab = McpTab(a);
        var panel = tab.MapPanel ?? throw new McpRefusal("Tab \"" + tab.Name + "\" has no map; add one with add_panel (kind map).");
        string folder = McpFolder(a.GetProperty("folder").GetString(), "folder");
        if (!Directory.Exists(folder)) throw new McpRefusal("No folder " + folder + ".");
        // An explicit scan wins, and a drive root otherwise gets Full. Any other folder keeps the
        // map's current scan depth rather than resetting it.
        if (a.TryGetProperty("scan", out var sc)) panel.ScanMode = McpScans[sc.GetString()!];
        else if (IsDriveRoot(folder)) panel.ScanMode = MapScanMode.Full;
        if (tab == ActiveTab)
        {
            if (Frozen) throw new McpRefusal("The tab is frozen; return it to Live first (update_tab frozen false).");
            OpenRoot(folder);
        }
        else { panel.Folder = folder; SaveLayout(); }
        // opening tells the caller whether the map is loading now, which happens only on the
        // active tab.
        return (new { tab = tab.Id, panel = panel.Id, folder, scan = Name(McpScans, panel.ScanMode), opening = tab == ActiveTab }, "opened " + folder + " on the map of \"" + tab.Name + "\"");
    }

    /// <summary>
    /// Moves the map's focus to a folder through the focus callback, which the caller chooses. The
    /// folder must lie under the session's current root and must exist. The reply reports the
    /// session's Focus after the callback has run.
    /// </summary>
    private (object Data, string Message) McpFocus(JsonElement a, Action<string> focus)
    {
        string folder = McpFolder(a.GetProperty("path").GetString(), "path");
        if (Frozen) throw new McpRefusal("The tab is frozen; return it to Live first (update_tab frozen false).");
        string root = session.Status.Root;
        // An empty root means the active map shows no folder, which gets its own message ahead of
        // the containment test.
        if (root.Length == 0 || !Paths.Under(folder, root))
            throw new McpRefusal(root.Length == 0 ? "The active tab's map shows no folder; open_folder first."
                : folder + " is not inside the map's folder " + root + ".");
        if (!Directory.Exists(folder)) throw new McpRefusal("No folder " + folder + ".");
        focus(folder);
        return (new { session.Focus }, "showed " + folder + " on the map");
    }

    /// <summary>
    /// Selects either a running program by pid or a path under the map's root. A pid takes
    /// precedence when both are given.
    /// </summary>
    private (object Data, string Message) McpSelect(JsonElement a)
    {
        if (Frozen) throw new McpRefusal("The tab is frozen; return it to Live first (update_tab frozen false).");
        // A missing process list is refused before any field is written.
        if (a.TryGetProperty("pid", out var pe))
        {
            if (ProcessListMissing() is { } noList) throw new McpRefusal(noList);
        }
        // view, viewRoot and viewScope are refreshed from the session before CurrentData is read.
        view = session.Investigation;
        if (!CurrentData) throw new McpRefusal("BrariVo is still preparing this tab's data; try again in a moment.");
        viewRoot = session.Status.Root;
        viewScope = session.Status.ProcessPathsOnly;
        if (a.TryGetProperty("pid", out var p))
        {
            int pid = p.GetInt32();
            // Only a process with no exit time counts, so a PID of a program that has exited is
            // refused.
            ProcessEntity? live = session.ProcessSnapshot.Processes.FirstOrDefault(x => x.Pid == pid && !x.ExitedUtc.HasValue);
            if (live is null) throw new McpRefusal($"No running program with PID {pid} in BrariVo's process list.");
            SelectProcess(live);
            return (new { program = live.Key, name = live.Name }, $"selected {live.Name} ({pid})");
        }
        if (!a.TryGetProperty("path", out var fp)) throw new McpRefusal("Give a path or a pid.");
        string folder = McpFolder(fp.GetString(), "path");
        string root = session.Status.Root;
        if (root.Length == 0 || !Paths.Under(folder, root))
            throw new McpRefusal(root.Length == 0 ? "The active tab's map shows no folder; open_folder first."
                : folder + " is not inside the map's folder " + root + ".");
        // The path is located on the map without selecting the program behind it.
        LocatePath(folder, selectProgram: false);
        return (new { path = folder }, "selected " + folder);
    }

    /// <summary>
    /// Rescans the active tab's map. It is refused while frozen or when the map has no folder, and
    /// the scan itself runs asynchronously through Run.
    /// </summary>
    private (object Data, string Message) McpRescan()
    {
        if (Frozen) throw new McpRefusal("The tab is frozen; return it to Live first (update_tab frozen false).");
        var map = ActiveTab.MapPanel;
        if (map is null || string.IsNullOrEmpty(map.Folder)) throw new McpRefusal("The active tab's map shows no folder; open_folder first.");
        Run(session.RescanAsync);
        return (new { folder = map.Folder }, "rescanned " + map.Folder);
    }
}
