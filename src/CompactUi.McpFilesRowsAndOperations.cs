/*
 * Turns a Files-style panel into an `McpPanelData` table of headers, rows, total, state, notes and
 * row identities, and draws the Operations controls that open whole-drive tabs. The panel's kind
 * and location pick one data source: search results, the favourites list, the held Recycle Bin
 * snapshot, or a folder listing. Every menu item goes through `DrawFolderOperationItem` or its own
 * handler to `OpenFolderOperation`, which defers tab creation through `Run`. Each item calls
 * `RecordOperation` every frame it is drawn, so its id lands in both `Record` and
 * `operationControls` whether or not it was clicked.
 */
namespace BrariVo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Numerics = System.Numerics;
using ImGui = ImGuiNET.ImGui;

// The whole-disk operations menu. One button and one menu mean there is one place a
// disk-wide operation lives: a folder is one of its lines, and a recently used folder
// is its child rather than a new line. Every child opens in a NEW tab, never the active
// one: an operation applies to a whole drive rather than following the folder this tab
// is showing the way navigation does.
public sealed partial class CompactUi
{
    /// <summary>
    /// The branches are tested in a fixed order: search, favourite group, Recycle Bin, folder. The
    /// first that applies returns. In every result, `Identities` lines up index for index with the
    /// rows.
    /// </summary>
    private McpPanelData McpFilesRows(PanelState panel, FilterQuery filter, SearchDefinition? query, FavouriteEntry[] favourites, RecycleSnapshot recycling, bool hidden, IReadOnlyList<FolderUseEntry> folderUse, DateTime now, int offset, int limit, CancellationToken token)
    {
        // A search panel or a query location takes this branch before any location kind below is
        // looked at.
        if (panel.Kind == PanelKind.Search || panel.FilesLocation.IsQuery)
        {
            // `!= true` catches both a null query and an inactive one. Both give an "idle" table
            // with a total of 0 rather than null.
            if (query?.IsActive != true)
                return new McpPanelData(Array.Empty<string>(), Array.Empty<object[]>(), 0L, "idle", new[] { "This panel has no search criteria." });
            // The page size is capped at 300, so a limit of 1000 becomes 300 and a limit of 50
            // stays 50. The client id is tied to this panel's id.
            var request = query.Resolve(new DateTimeOffset(now), null) with { Offset = offset, Limit = Math.Min(limit, 300), ClientId = "mcp-panel-" + panel.Id };
            try
            {
                var found = EverywhereSearch.Find(session.Names, request, token);
                // The result counts as unavailable if either the scope or the filters could not be
                // applied.
                var unavailable = !found.ScopeAvailable || !found.FiltersAvailable;
                // "unavailable" wins over liveness; otherwise a live result is "ready" and a
                // non-live one is "stale". The result's own state string is the single note.
                return new McpPanelData(QueryHeaders, found.Hits.Select(QueryCells).ToArray(), (long)found.Total,
                    unavailable ? "unavailable" : found.Live ? "ready" : "stale", new[] { found.State })
                {
                    // `Partial` is set when the total was capped or the result is unavailable. For
                    // a non-live result, `Sampled` is the oldest scan time among the hits. It is
                    // null when there are no hits, because `Min` over nullable values of an empty
                    // sequence yields null.
                    IsPage = true,
                    PageOffset = found.Offset,
                    Partial = found.TotalCapped || unavailable,
                    Sampled = found.Live ? now : found.Hits.Min(h => (DateTime?)h.ScannedUtc),
                    Coverage = new { found.Live, found.Roots, found.Entries, found.ScopeAvailable, found.FiltersAvailable, found.SortAvailable, found.DateMetadataState, found.IndexRevision },
                    Identities = found.Hits.Select(h => h.Path).ToArray(),
                };
            }
            catch (SearchRequestException e)
            {
                // A rejected request yields an "unavailable" table with a null total and the
                // exception message as its only note.
                return new McpPanelData(Array.Empty<string>(), Array.Empty<object[]>(), null, "unavailable", new[] { e.Message });
            }
        }

        if (panel.FilesLocation.Kind == FilesLocationKind.FavouriteGroup)
        {
            // The panel filter is matched against each favourite's name and path. At most 2048
            // entries are kept.
            var shown = favourites.Where(e => FilterText(filter.Text, e.Name, new[] { e.Path })).Take(2048).ToArray();
            // Kind and Target take the first flag that holds, in the order group, saved search,
            // system place, folder, file. A saved search with no definition is summarised from a
            // default one. A system place without a `Place` value falls through to its path.
            return new McpPanelData(new[] { "Name", "Kind", "Target" }, shown.Select(e => new object[]
                {
                    e.Name,
                    e.Group ? "group" : e.SavedSearch ? "saved search" : e.SystemPlace ? "system place" : e.Directory ? "folder" : "file",
                    e.Group ? FavouriteLocations.Key(e.Id)
                        : e.SavedSearch ? QuerySummary(e.Search ?? new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true))
                        : e.SystemPlace && e.Place is { } place ? FavouriteLibrary.PlaceName(place)
                        : e.Path,
                }).ToArray(), (long)shown.Length, "ready", null)
            {
                // The favourites come in as an argument, so the call time serves as the sample
                // time.
                Sampled = now,
                Identities = shown.Select(e => e.Id).ToArray(),
            };
        }

        if (panel.FilesLocation.IsRecycleBin)
        {
            // A `ListedUtc` of `DateTime.MinValue` means no snapshot is held. This branch only
            // reads `recycling` and returns "unavailable" rather than starting anything.
            if (recycling.ListedUtc == DateTime.MinValue)
                return new McpPanelData(Array.Empty<string>(), Array.Empty<object[]>(), null, "unavailable", new[] { "No Recycle Bin snapshot is held. This read did not start its collector." });
            // This uses the panel's own Recycle filter, not `filter.Text`. The row cap is applied
            // before sorting, so only the entries kept are ordered.
            var entries = recycling.Entries.Where(e => FilterText(panel.RecycleFilter, e.Name, Array.Empty<string>())).Take(McpPanelRowLimit).ToArray();
            Array.Sort(entries, (a, b) =>
            {
                // Checking cancellation inside the comparer lets a long sort stop partway through.
                token.ThrowIfCancellationRequested();
                // Column 1 sorts by original folder, 2 by date deleted, 3 by size, and any other
                // value by name. `Nullable.Compare` puts a missing date or size before any present
                // one.
                var order = panel.RecycleSortColumn switch
                {
                    1 => StringComparer.OrdinalIgnoreCase.Compare(a.OriginalFolder, b.OriginalFolder),
                    2 => Nullable.Compare(a.DeletedUtc, b.DeletedUtc),
                    3 => Nullable.Compare(a.Bytes, b.Bytes),
                    _ => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name),
                };
                // Only the key order is reversed. The id tie-break below is not, so two entries
                // both named "a.txt" keep the same relative order in either direction.
                if (panel.RecycleSortDescending) order = -order;
                return order == 0 ? StringComparer.Ordinal.Compare(a.Id.Value, b.Id.Value) : order;
            });
            // A snapshot error makes the table "unavailable" and becomes its note. A snapshot
            // still loading makes it "stale".
            return new McpPanelData(new[] { "Name", "Original folder", "Date deleted", "Size (bytes)" },
                entries.Select(e => new object[] { e.Name, e.OriginalFolder, e.DeletedUtc, e.Bytes }).ToArray(), (long)entries.Length,
                recycling.Error != null ? "unavailable" : recycling.Loading ? "stale" : "ready",
                recycling.Error == null ? Array.Empty<string>() : new[] { recycling.Error })
            {
                // Time and partial flag are copied from the snapshot, not from this call.
                Sampled = recycling.ListedUtc,
                Partial = recycling.Partial,
                Identities = entries.Select(e => e.Id.Value).ToArray(),
            };
        }

        // A filter of only spaces trims to length 0, so it lists the folder normally instead of
        // searching below it.
        var below = panel.FilesBelow && filter.Text.Trim().Length > 0;
        FolderListing listing;
        if (below)
        {
            // Names below the folder come from `session.Sizes` under `ListFileLimit`. Its
            // truncated flag becomes the listing's `Truncated`.
            var (found, truncated) = session.Sizes.FindBelow(panel.Folder, filter.Text, ListFileLimit);
            listing = new FolderListing(panel.Folder, found, now, truncated, null);
        }
        else
        {
            // The This PC location lists the computer; any other location lists `panel.Folder`
            // capped at `SizeTreeRowLimit`.
            listing = panel.FilesLocation.Kind == FilesLocationKind.ThisPC ? FolderBrowser.ListComputer() : FolderBrowser.ListFolder(panel.Folder, SizeTreeRowLimit, token);
        }
        // Cancellation is checked once after listing, before any rows are built.
        token.ThrowIfCancellationRequested();
        // A listing error still reports when the listing was taken.
        if (listing.Error != null)
            return new McpPanelData(Array.Empty<string>(), Array.Empty<object[]>(), null, "unavailable", new[] { listing.Error }) { Sampled = listing.ListedUtc };

        // Folder sizes are looked up only for a non-empty folder; otherwise every folder's size
        // cell is null.
        var sizes = panel.Folder.Length > 0 ? session.Sizes.Look(panel.Folder) : null;
        var physicalFolder = panel.FilesLocation.IsFileSystem;
        var use = FolderUse.Under(folderUse, panel.Folder, now);
        var narrowing = NarrowingOf(panel);
        // The narrowing must be prepared with this listing and the hidden flag before
        // `PrepareMcpBrowseRows` uses it.
        narrowing.Prepare(listing, hidden);
        // File types count as pending only when the narrowing filters by opening program while
        // `Associations` is still busy.
        var typesPending = narrowing.OpensWith.Length > 0 && Associations.Busy;
        var rows = PrepareMcpBrowseRows(panel, listing, sizes, filter, hidden, below, use, token, narrowing);
        var notes = new List<string>();
        if (below) notes.Add("Names below the folder come from existing saved scans and index metadata; no recursive scan was started.");
        if (typesPending) notes.Add("File types are still being read; files whose program is not known yet are left out.");
        // Only a file-system location gets the folder headers, which carry one extra column filled
        // by `McpFolderOpens`.
        return new McpPanelData(physicalFolder ? McpFolderHeaders : McpBrowseHeaders, rows.Select(e =>
            {
                // A folder's size is reported only when the scan holds it and it is not partial;
                // otherwise the cell is null rather than an undercount. A file's size is null when
                // unknown.
                object[] cells =
                {
                    e.Name,
                    e.IsDirectory
                        ? (sizes != null && sizes.Folders.TryGetValue(e.Path, out var size) && !size.Partial ? (object)size.Bytes : null)
                        : e.SizeKnown ? (object)e.Bytes : null,
                    e.ModifiedUtc,
                    e.IsDirectory ? "folder" : FileType(e.Name),
                    e.Path,
                };
                if (!physicalFolder) return cells;
                // The extra cell keeps each row as long as `McpFolderHeaders`.
                return [.. cells, McpFolderOpens(e, use)];
            }).ToArray(), (long)rows.Length, below | typesPending ? "stale" : "ready", notes.ToArray())
        {
            // `Complete` is false whenever names came from below the folder. `Partial` also covers
            // a truncated listing or pending file types.
            Sampled = listing.ListedUtc,
            Partial = listing.Truncated | below | typesPending,
            Coverage = new { Folder = listing.Path, Below = below, Complete = !below, SizesRoot = sizes?.Root, SizesAsOf = sizes?.AsOfUtc, SizesLive = sizes?.Live ?? false },
            Identities = rows.Select(e => e.Path).ToArray(),
        };
    }

    /// <summary>
    /// Each row gives a label, a colour and a status for one collector. Faint means off, Ok means
    /// on without error, and Warn means on with an error, or, for Network, on without traffic data.
    /// </summary>
    private (string Label, Numerics.Vector4 Color, string Status)[] Collectors()
    {
        // The checks run in order: not chosen in the workspace, then everything paused, then
        // whether any panel needs it.
        string Idle(bool chosen, bool needed, string notChosen)
        {
            if (!chosen) return notChosen;
            if (session.PausedAll) return "paused with everything";
            return needed ? "starting" : "idle: no panel needs it";
        }
        var processes = session.ProcessSnapshot;
        var network = session.NetworkSnapshot;
        var io = session.FileIoSnapshot;
        var demand = session.Demand;
        return new (string Label, Numerics.Vector4 Color, string Status)[]
        {
            ("Processes",
                !session.ProcessEnabled ? Palette.Faint : processes.Error == null ? Palette.Ok : Palette.Warn,
                session.ProcessEnabled ? "on" : Idle(session.Workspace.ProcessMonitoring, demand.Processes, "paused")),
            ("Network",
                !network.Enabled ? Palette.Faint : network.TrafficAvailable ? Palette.Ok : Palette.Warn,
                network.Enabled
                    ? network.TrafficAvailable ? "connections and traffic" : "connections"
                    : !Allows(ProFeature.Network) && session.Workspace.NetworkMonitoring ? "part of BrariVo Pro" : Idle(session.Workspace.NetworkMonitoring, demand.Network, "paused")),
            ("File activity",
                !io.Enabled ? Palette.Faint : io.Error == null ? Palette.Ok : Palette.Warn,
                !io.Enabled ? "off" : (io.Roots.Length == 1 ? "tracing 1 folder" : $"tracing {io.Roots.Length} folders") + (io.LostEvents > 0L ? $", {io.LostEvents:N0} lost" : "")),
            ("Performance",
                session.Machine.Paused ? Palette.Faint : Palette.Ok,
                !session.Machine.Paused ? "on" : session.PausedAll ? "paused with everything" : "idle: no Performance panel"),
        };
    }

    /// <summary>
    /// Squeezes the panel header into a small button plus the fitted tab name. The full header is
    /// drawn at a fixed 414 width inside a popup.
    /// </summary>
    private void DrawNarrowPanelHeader(WorkspaceTab tab, LayoutNode leaf, PanelState panel, float width)
    {
        // The button is at most 22 scaled units wide and shrinks to the panel width minus a
        // margin, but never below 1.
        if (Button("…##compact-controls", new Numerics.Vector2(Math.Max(1, Math.Min(S(22), width - S(12))), S(22))))
            ImGui.OpenPopup("compact-panel-controls");
        Record("panel.compact." + panel.Id);
        Tip(FileTabName(panel) + " controls and tabs");
        ImGui.SameLine(0, S(4));
        TextDisabled(Fit(FileTabName(panel), Math.Max(0, width - S(50))), false);
        // The popup size is clamped to the viewport minus a margin and applied only when it
        // appears, so a later resize is kept.
        ImGui.SetNextWindowSize(new Numerics.Vector2(Math.Max(1, Math.Min(S(430), viewport.X - S(16))), Math.Min(S(96), Math.Max(1, viewport.Y - S(16)))), ImGuiNET.ImGuiCond.Appearing);
        // The content is wider than the popup can be on a small viewport; the horizontal scrollbar
        // flag lets the full header scroll.
        ImGui.SetNextWindowContentSize(new Numerics.Vector2(S(414), S(64)));
        // `EndPopup` runs only when `BeginPopup` succeeded, as ImGui requires.
        if (!ImGui.BeginPopup("compact-panel-controls", ImGuiNET.ImGuiWindowFlags.HorizontalScrollbar)) return;
        ImGui.SetCursorPos(new Numerics.Vector2(S(6), S(3)));
        DrawPanelHeader(tab, leaf, panel, S(414), true);
        EndPopup();
    }

    private void RecordOperation(string id)
    {
        Record(id);
        operationControls.Add(id);
    }

    /// <summary>
    /// Measured with unlimited room, so the width is what the label needs in full.
    /// </summary>
    private float OperationsWidth() => FieldLayout(OperationsLabel, float.PositiveInfinity, scale, false, false).Item2;

    private void DrawOperationsButton(float width)
    {
        var ob = Field("operations", OperationsLabel, width, null, null,
            "Open the Operations menu [Ctrl+T]\nMiddle-click an item to open it in a new window", "tab.new", null,
            true, ImGui.IsPopupOpen("tab-templates"), true, ImGuiNET.ImGuiButtonFlags.None);
        // The non-short-circuit `|` makes `NewWindowClick` run every frame, even when the button
        // itself was clicked.
        if (NewWindowClick(false) | ob) RequestNewTab();
    }

    private void DrawOperationsMenu()
    {
        // The request flag is cleared as it is consumed, so the popup is opened once per request.
        if (operationsMenuRequested)
        {
            operationsMenuRequested = false;
            ImGui.OpenPopup("tab-templates");
        }
        if (!ImGui.BeginPopup("tab-templates")) return;
        TextDisabled(OperationsLabel, false);
        // `RecordOperation` runs whether or not the submenu opened, but `EndMenu` only when it
        // did.
        foreach (var (operation, start, disc, _, tip) in folderOperations)
        {
            var opened = ImGui.BeginMenu(disc);
            RecordOperation("operation." + start);
            if (opened)
            {
                DrawOperationFolders(operation);
                EndMenu();
            }
            Tip(tip);
        }
        {
            // The extra braces give this submenu its own `opened` variable.
            var opened = ImGui.BeginMenu("Trace a program");
            RecordOperation("operation.trace");
            if (opened) { DrawTraceProgramChoices(); EndMenu(); }
            Tip("Opens a tab that follows one program and everything it starts: which files it reads and writes, anywhere on this PC. Windows asks for administrator rights.");
        }
        Separator();
        TextDisabled("New tab", false);
        for (var i = 0; i < OperationPresets.Length; i++)
        {
            // Presets sit three to a line: an index with `i % 3` of 0 (0, 3, 6) starts a line, and
            // the rest follow a faint dot on the same line.
            if (i % 3 > 0) { ImGui.SameLine(0, S(5)); TextColored(Palette.Faint, "·"); ImGui.SameLine(0, S(5)); }
            var (label, tab) = OperationPresets[i];
            // The selectable is sized to its label, so the three presets fit on one line.
            var chosen = ImGui.Selectable(label, false, ImGuiNET.ImGuiSelectableFlags.None,
                new Numerics.Vector2(ImGui.CalcTextSize(label).X, 0));
            var newWindow = NewWindowClick(true);
            // Either a normal pick or the new-window click opens the preset, and the click decides
            // the target window.
            if (chosen || newWindow) NewTab(label, true, newWindow);
            RecordOperation("tab.template." + label);
            Tip(tab + "\n" + NewWindowTip);
        }
        Separator();
        var launcher = WorkspaceLauncherRequested;
        // The launcher is read once, and null is checked both for enabling the item and before
        // invoking it.
        if (ImGui.MenuItem("Saved workspaces…", "", false, launcher != null) && launcher != null) launcher();
        RecordOperation("operation.saved");
        Tip("Your saved workspaces: the list your shortcut opens.");
        TextDisabled("Middle-click an item to open it in a new window", false);
        EndPopup();
    }

    /// <summary>The folder the active tab is looking at: its map, or the focused Files
    /// panel, else any Files panel. Empty when the tab shows none.</summary>
    private string OperationTabFolder()
    {
        // A map panel takes precedence even when a Files panel has focus.
        var tab = ActiveTab;
        if (tab.MapPanel is { } map) return MapAddress(map);
        if (tab.Panel(focusedPanel) is { Kind: PanelKind.Files, Folder.Length: > 0 } focused) return focused.Folder;
        return tab.Panels.FirstOrDefault(p => p.Kind == PanelKind.Files && p.Folder.Length > 0)?.Folder ?? "";
    }

    /// <summary>
    /// Items are drawn in order: typed folder, this tab's folder, Browse, ready drives, then up to
    /// six recent folders.
    /// </summary>
    private void DrawOperationFolders(FolderOperation operation)
    {
        var tabFolder = OperationTabFolder();
        // A null folder means no folder is chosen yet. For the non-Files operations,
        // `OpenFolderOperation` passes that on as a flag to `InsertNewTab`.
        DrawFolderOperationItem(operation, null, "Type or paste a folder", "operation.folder.type");
        if (tabFolder.Length > 0) DrawFolderOperationItem(operation, tabFolder, "This tab's folder", "operation.folder.tab", tabFolder, Paths.Name(tabFolder));
        var pick = OperationFolderPicker;
        var browse = ImGui.MenuItem("Browse…", "", false, pick is not null);
        var newWindow = NewWindowClick(true);
        // The picker must exist and a tab must be openable before it is shown. Its callback opens
        // the operation later with the `newWindow` captured now.
        if ((browse | newWindow) && pick is not null && CanOpenTab(newWindow))
        {
            pick(folder => OpenFolderOperation(operation, folder, newWindow));
        }
        RecordOperation("operation.folder.browse");
        Tip(NewWindowTip);
        var drives = ReadyDrives();
        if (drives.Length > 0) Separator();
        foreach (var drive in drives)
        {
            // Only the Sizes operation adds the note about scan time.
            var tip = $"{drive.Root}\n{Bytes(drive.Used)} used of {Bytes(drive.Size)} · {drive.Format}" +
                (operation == FolderOperation.Sizes
                    ? "\nA full scan of a large drive takes minutes to tens of minutes; only folder listings are read."
                    : "");
            // The record id takes the first character of the root, so "D:\" becomes
            // "operation.folder.drive.D".
            DrawFolderOperationItem(operation, drive.Root, drive.Label, "operation.folder.drive." + drive.Root[..1], tip);
        }
        var recent = Settings.RecentFolders;
        if (recent.Length == 0) return;
        Separator();
        TextDisabled("Recent", false);
        for (var i = 0; i < Math.Min(6, recent.Length); i++)
        {
            var folder = recent[i];
            // Two recent folders can share a name, so pushing the index gives each menu item a
            // distinct ImGui id.
            ImGui.PushID(i);
            DrawFolderOperationItem(operation, folder, Paths.Name(folder), "operation.folder.recent." + i, folder);
            ImGui.PopID();
        }
    }

    private void DrawFolderOperations(string folder)
    {
        // The menu is disabled when no folder is given, but its id is still recorded.
        var opened = ImGui.BeginMenu(OperationsLabel, folder.Length > 0);
        RecordOperation("context.operations");
        if (!opened) return;
        // Each operation appears under its drive label but acts on the given folder.
        foreach (var (operation, start, _, drive, tip) in folderOperations) DrawFolderOperationItem(operation, folder, drive, "context.operation." + start, tip);
        EndMenu();
    }

    private void DrawFolderOperationItem(FolderOperation operation, string? folder, string label, string record, string tip = "", string shortcut = "")
    {
        var opened = ImGui.MenuItem(label, shortcut);
        var newWindow = NewWindowClick(true);
        if (opened || newWindow) OpenFolderOperation(operation, folder, newWindow);
        RecordOperation(record);
        // A tip of its own goes above the shared new-window hint; with none, only the hint shows.
        Tip(tip.Length > 0 ? tip + "\n" + NewWindowTip : NewWindowTip);
    }

    internal void OpenFolderOperation(FolderOperation operation, string? folder, bool newWindow = false)
    {
        // The work is deferred through `Run`, and `CanOpenTab` is checked there rather than at
        // click time.
        Run(() =>
        {
            if (!CanOpenTab(newWindow)) return Task.CompletedTask;
            // Files builds an all-files tab around the folder; Sizes makes a "Disk" tab and
            // anything else an "Activity" tab.
            var created = operation == FolderOperation.Files
                ? WorkspaceLayout.CreateAllFilesTab(folder)
                : WorkspaceLayout.CreateTab(operation == FolderOperation.Sizes ? "Disk" : "Activity");
            created.Context = Context.Preferences();
            if (created.MapPanel is { } map && folder is not null)
            {
                map.Folder = Paths.Normalize(folder);
                if (operation == FolderOperation.Sizes)
                {
                    // Carry the open map's navigation over rather than arriving as if
                    // the requested folder always sat at the tab's default level. A
                    // drive root overrides that inherited level with a full scan.
                    if (ActiveTab.MapPanel is { } current) { map.ScanMode = current.ScanMode; map.View = current.View; }
                    // `Path.GetPathRoot("D:\\")` equals the folder, so a drive root gets a full
                    // scan; "D:\\Games" has root "D:\\", so it keeps the inherited mode.
                    if (string.Equals(Path.GetPathRoot(map.Folder), map.Folder, StringComparison.OrdinalIgnoreCase))
                        map.ScanMode = MapScanMode.Full;
                }
            }
            // The flags record whether the map has a folder, whether this is the Files operation,
            // and whether a non-Files operation opened with no folder.
            InsertNewTab(created,
                new NewTabOpening(false, created.MapPanel is { Folder.Length: > 0 }, operation == FolderOperation.Files, operation != FolderOperation.Files && folder is null, false),
                newWindow);
            return Task.CompletedTask;
        });
    }
}
