/*
 * Handles MCP requests against the open window: switching monitoring collectors, checking folder
 * paths, and reading a panel's rows as they were last drawn. McpSetMonitoring checks every
 * requested switch against administrator rights, Pro features and prerequisites before applying
 * any, then applies them through Run. Panel reads rely on stamps. RememberMcpPanelOffer records
 * each drawn panel's stamp in mcpPanelStamps, and CaptureFrozenMcpPanels keeps a hidden tab's
 * readings in mcpFrozenPanels only while the stamp still matches; ClearFrozenMcpPanels releases
 * them. McpOfferedRows, McpRecipeRows and McpPerformanceRows turn tables, recipe results or
 * machine readings into McpPanelData.
 */
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    (object Result, string Summary) McpSetMonitoring(JsonElement arguments)
    {
        // Gives the JSON boolean when the property is true or false, and null otherwise, and null
        // means "leave unchanged". For example, "processes": "yes" reads as null, not as true.
        bool? All(string property) => arguments.TryGetProperty(property, out var value)
                                      && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
        var paused = All("paused_all");
        var processes = All("processes");
        var network = All("network");
        var trace = All("file_activity");
        var counters = All("count_traffic");
        var names = All("exact_program_times");
        if (paused is null && processes is null && network is null && trace is null && counters is null && names is null)
            throw new McpRefusal("Nothing to change: give processes, network, file_activity, count_traffic, exact_program_times or paused_all.");
        // Counting and exact times can only be started here; asking for false is refused, because
        // they stop only with their parent monitoring.
        if (counters is false || names is false)
            throw new McpRefusal("count_traffic and exact_program_times only start (true); they stop when network or process monitoring does.");

        // Read before anything changes, so the rights check only applies when tracing actually
        // starts, and so the report can say the trace was already on or off.
        var wasTracing = session.FileIoSnapshot.Enabled;
        var startsTrace = trace == true && !wasTracing;
        // Only starting something needs administrator rights; pausing or stopping passes without
        // allowElevation.
        if (startsTrace || counters == true || names == true)
            if (!allowElevation)
                throw new McpRefusal("Administrator rights are turned off for this run of BrariVo, so it cannot ask Windows for them.");
        if (network == true && !Allows(ProFeature.Network))
            throw new McpRefusal("Network monitoring is part of BrariVo Pro.");
        if (startsTrace && !Allows(ProFeature.FileIo))
            throw new McpRefusal(TraceNeedsPro);
        if (startsTrace && !session.Application.CanStartFileIo)
            throw new McpRefusal("Open a folder on a map or choose a program to trace first.");
        // Counting needs network monitoring on, either requested in this same call or already
        // running. With network omitted and the network snapshot disabled, the request is refused.
        if (counters == true && network != true && !session.NetworkSnapshot.Enabled)
            throw new McpRefusal("Counting traffic needs network monitoring running: resume it (network true), with a panel that shows connections.");
        if (names == true && processes != true && !session.ProcessEnabled)
            throw new McpRefusal("Exact program times need process monitoring running: resume it (processes true), with a panel that shows programs.");

        var done = new List<string>();
        // The switches as they are applied, and the calls that apply them as commands.
        var toggles = new McpToggleRequest { args = arguments, owner = this };
        // Pausing or resuming everything runs before the individual switches, so a later switch in
        // the same call is applied after it.
        if (paused is { } sleep) { toggles.pause = sleep; Run(toggles.SetPausedAll); done.Add(toggles.pause ? "paused everything" : "resumed everything"); }
        if (processes is { } show)
        {
            toggles.processes = show;
            // Rights are requested with process monitoring only when it is being turned on and
            // exact times are asked for too.
            var elevate = toggles.processes && names == true;
            Run(new ProcessToggle { elevate = elevate, toggles = toggles }.SetProcessMonitoring);
            done.Add(toggles.processes
                ? "process monitoring resumed" + (elevate ? ", with exact program times; Windows asks the user for administrator rights" : "")
                : "process monitoring paused");
        }
        else if (names == true)
        {
            // Processes not given but exact times requested: the checks above ensured process
            // monitoring is running, so only its tracing is retried.
            Run(session.RetryProcessTracingAsync);
            done.Add("exact program times starting; Windows asks the user for administrator rights");
        }
        if (network is { } lookAtIt)
        {
            toggles.network = lookAtIt;
            var elevate = toggles.network && counters == true;
            Run(new NetworkToggle { elevate = elevate, toggles = toggles }.SetNetworkMonitoring);
            done.Add(toggles.network
                ? "network monitoring resumed" + (elevate ? ", counting traffic; Windows asks the user for administrator rights" : "")
                : "network monitoring paused");
        }
        else if (counters == true)
        {
            Run(session.RetryNetworkTracingAsync);
            done.Add("traffic counting starting; Windows asks the user for administrator rights");
        }
        if (trace is { } record)
        {
            toggles.trace = record;
            /// <summary>
            /// SetFileIo runs only on a real change; otherwise the report just says the state was
            /// already so.
            /// </summary>
            if (toggles.trace != wasTracing) Run(toggles.SetFileIo);
            done.Add(toggles.trace == wasTracing
                ? (toggles.trace ? "file activity tracing was already on" : "file activity tracing was already off")
                : (toggles.trace ? "file activity tracing starting; Windows asks the user for administrator rights" : "file activity tracing stopped"));
        }
        // The tuple is the structured result plus a one-line summary built from the same list of
        // changes.
        return (new
        {
            changed = done,
            note = "Changes apply in a moment; get_view shows each collector's state.",
            monitoring = McpMonitoring()
        }, "monitoring: " + string.Join(", ", done));
    }

    /// <summary>
    /// Returns a normalized absolute folder, or throws McpRefusal for relative, device-namespace,
    /// invalid or BrariVo-internal paths.
    /// </summary>
    string McpFolder(string value, string what)
    {
        value = value.Trim();
        // "C:" names that drive's current directory, not its root; everything else wants a full path.
        if (value.Length == 2 && char.IsAsciiLetter(value[0]) && value[1] == ':') value += "\\";
        // Paths starting with \\.\ or \\?\ count as fully qualified but are refused along with
        // relative ones.
        if (!Path.IsPathFullyQualified(value) || value.StartsWith(@"\\.\", StringComparison.Ordinal)
                                              || value.StartsWith(@"\\?\", StringComparison.Ordinal))
            throw new McpRefusal(what + " must be an absolute folder or drive path, such as C:\\Users.");
        string full;
        // Normalization failures become a refusal, so the caller gets a readable message instead
        // of an exception.
        try { full = Paths.Normalize(value); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new McpRefusal(what + " is not a valid path."); }
        // An external AI may not browse BrariVo's own data folder or its release keys.
        var appRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brarivo", "release-keys");
        // The runtime-folder test is skipped when RuntimeFolder is empty; the release-keys folder
        // is always checked.
        if (RuntimeFolder.Length > 0 && Paths.Under(full, Paths.Normalize(RuntimeFolder)) || Paths.Under(full, appRoot))
            throw new McpRefusal("BrariVo's own data and release keys are not available through MCP.");
        return full;
    }

    static bool IsDriveRoot(string folder)
    {
        // Path.GetPathRoot("C:\\") is "C:\\", so that is a root, while "C:\\Users" has root "C:\\"
        // and is not; a null root gives false.
        return Path.GetPathRoot(folder)?.Equals(folder, StringComparison.OrdinalIgnoreCase) == true;
    }

    static object[] QueryCells(NameHit hit)
    {
        // The size cell is null for folders and for unknown sizes, so neither is reported as 0
        // bytes.
        return [hit.Name, hit.ModifiedUtc, hit.IsDirectory || !hit.SizeKnown ? null : hit.Bytes,
            Paths.Parent(hit.Path), hit.Live ? "Live" : "Saved"];
    }

    /// <summary>
    /// Gathers every input that shapes a panel's rows; stamps are compared by value to tell whether
    /// a remembered reading still matches the panel. The search definition is included only for
    /// Search panels and the narrowing key only for Files panels.
    /// </summary>
    McpPanelStamp McpStamp(WorkspaceTab tab, PanelState panel) => new(
        panel.Kind, McpModeName(panel), FilterKey(WorkspaceLayout.EffectiveFilter(tab, panel).Normalize()),
        MapFolder(tab), tab.Context?.Focus ?? "", tab.Context?.SelectedKey ?? "", PanelInputs.AppOf(tab, panel),
        panel.Folder, McpFilesLocation(tab, panel), panel.FilesBelow, Settings.ShowHiddenFiles,
        panel.Recipe, panel.SortColumn, panel.SortDescending, panel.ProgramSort, panel.ProgramSortDescending,
        panel.Resource, string.Join('\n', panel.Hidden),
        string.Join('\n', panel.MainGraphs.OrderBy(x => x.Key).Select(x => x.Key + "|" + x.Value)),
        panel.RecycleFilter, panel.RecycleSortColumn, panel.RecycleSortDescending,
        panel.Kind == PanelKind.Search ? searches.GetValueOrDefault(panel.Id)?.Definition : null,
        panel.Kind == PanelKind.Files ? NarrowingOf(panel).Key : "");

    /// <summary>
    /// A Files panel that follows another panel shows the folder that source panel draws, not its
    /// own stored location.
    /// </summary>
    FilesLocation McpFilesLocation(WorkspaceTab tab, PanelState panel)
    {
        // With nothing followed, or a source that is no longer in the tab, the panel's own
        // location stands.
        if (panel.Kind != PanelKind.Files || panel.Follows.Length == 0 ||
            tab.Panel(panel.Follows) is not { } source)
            return panel.FilesLocation;
        // A folder map gives its focused folder when that lies under the map's folder; fixed
        // Composition and Timeline panels give their folder; other kinds give none.
        var drawn = source.Kind switch
        {
            PanelKind.Files => source.FilesLocation.IsFileSystem ? source.Folder : null,
            PanelKind.FolderMap => tab.Context?.Focus is { Length: > 0 } map && Paths.Under(map, source.Folder)
                ? map : source.Folder,
            PanelKind.Composition or PanelKind.Timeline => source.Scope == PanelScope.Fixed ? source.Folder : null,
            _ => null
        };
        // The own location also stands when followSeen already holds the same folder, compared
        // ignoring case.
        return drawn is null || followSeen.TryGetValue(panel.Id, out var seen) &&
               seen.Equals(drawn, StringComparison.OrdinalIgnoreCase)
            ? panel.FilesLocation
            : FilesLocation.ForFolder(drawn);
    }

    /// <summary>Keep one drawn list's meaning for MCP commands that read a later frame.</summary>
    void RememberMcpPanelOffer(PanelState panel)
    {
        // The panel must be the very object held by a workspace; a different object with the same
        // id is ignored.
        if (Settings.Workspaces.FirstOrDefault(tab => ReferenceEquals(tab.Panel(panel.Id), panel)) is not { } owner)
            return;
        // A rendered List names its rows before searching.
        if (panel.Kind == PanelKind.List && panel.ListOf is ListMode.Programs or ListMode.Files &&
            panelRows.TryGetValue(panel.Id, out var rows) && rows.PreparedStamp is { } prepared)
            mcpPanelStamps[panel.Id] = prepared;
        else mcpPanelStamps[panel.Id] = McpStamp(owner, panel);
        // Stale entries are pruned only once more than 192 stamps exist; stamps and frozen
        // readings for ids missing from every workspace are dropped.
        if (mcpPanelStamps.Count <= 192) return;
        var live = Settings.Workspaces.SelectMany(t => t.Panels).Select(p => p.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var id in mcpPanelStamps.Keys.Where(id => !live.Contains(id)).ToArray()) mcpPanelStamps.Remove(id);
        foreach (var id in mcpFrozenPanels.Keys.Where(id => !live.Contains(id)).ToArray()) mcpFrozenPanels.Remove(id);
    }

    /// <summary>Release MCP's held panel readings when a tab is actually on screen.</summary>
    void ClearFrozenMcpPanels(WorkspaceTab tab)
    {
        // Done when the tab is on screen again, so reads use the live panels.
        foreach (var panel in tab.Panels) mcpFrozenPanels.Remove(panel.Id);
    }

    /// <summary>Retain a hidden tab's last drawn panel readings.</summary>
    void CaptureFrozenMcpPanels(WorkspaceTab tab)
    {
        // Clearing first means a panel that fails the checks below keeps no older frozen reading.
        ClearFrozenMcpPanels(tab);
        foreach (var panel in tab.Panels)
        {
            var current = McpStamp(tab, panel);
            // A reading is frozen only if the stamp remembered at draw time equals the current one
            // and a draw time exists; a panel changed since its last draw is skipped.
            if (!mcpPanelStamps.TryGetValue(panel.Id, out var stamp) || stamp != current ||
                !panelDrawnUtc.TryGetValue(panel.Id, out var drawn)) continue;
            recipeStates.TryGetValue(panel.Id, out var recipe);
            mcpFrozenPanels[panel.Id] = new(
                current, drawn, McpPanelOffer(panel, current.Location),
                panelNotes.GetValueOrDefault(panel.Id),
                recipe?.Result, recipe?.Graph,
                panel.Kind == PanelKind.Performance ? shownMachine : null);
        }
    }

    (object Result, string Summary) McpGetPanel(JsonElement arguments, CancellationToken token)
    {
        // GetProperty throws when "panel" is absent.
        var id = arguments.GetProperty("panel").GetString()!;
        var owner = Settings.Workspaces.FirstOrDefault(t => t.Panel(id) is not null)
                    ?? throw new McpRefusal($"No panel \"{id}\". get_view lists them.");
        var panel = owner.Panel(id)!;
        var offset = arguments.TryGetProperty("offset", out var skip) ? skip.GetInt32() : 0;
        // The defaults are offset 0 and limit 50.
        var limit = arguments.TryGetProperty("limit", out var take) ? take.GetInt32() : 50;
        if (offset is < 0 or >= McpPanelRowLimit || limit is < 1 or > 500) throw new McpRefusal("offset is 0–99,999 and limit is 1–500.");
        // The summary names the panel kind and adds its mode when McpModeName returns one.
        return (McpReadPanelAsync(owner, panel, offset, limit, token),
            "read the " + McpKindName(panel.Kind) + " panel" +
            (McpModeName(panel) is { } mode ? " (" + mode + ")" : ""));
    }

    /// <summary>The panel's exact column headings and cells, before searching or paging.</summary>
    ExportTable? McpPanelOffer(PanelState panel, FilesLocation location)
    {
        // Null when no table has been recorded for the panel.
        return panelTables.GetValueOrDefault(panel.Id) is { } table ? McpFilesOffer(panel, location, table) : null;
    }

    ExportTable McpFilesOffer(PanelState panel, FilesLocation location, ExportTable table)
    {
        // Only a file-system Files panel with the browse headers, and a view built for that same
        // path, gains the extra column; anything else returns the table unchanged.
        if (panel.Kind != PanelKind.Files || !location.IsFileSystem ||
            !Enumerable.SequenceEqual(table.Headers, McpBrowseHeaders) ||
            !filesViews.TryGetValue(panel.Id, out var filesView) || filesView.UseFor != location.Path) return table;
        // The offer already has the five visible cells; add each folder's recorded open count.
        var rows = filesView.Sorted; var use = filesView.Use;
        return new(McpFolderHeaders, () => table.Rows().Select((cells, i) =>
        {
            // Row i is paired with sorted entry i, and the count is used only when that entry's
            // path equals the row's path cell; on a mismatch the cell is null.
            object[] row = [..cells, rows.ElementAtOrDefault(i) is { } entry && cells[4] as string is { } path && entry.Path == path
                ? McpFolderOpens(entry, use) : null];
            return row;
        }));
    }

    /// <summary>
    /// Null for files and for folders with no recorded use.
    /// </summary>
    static int? McpFolderOpens(BrowseEntry entry, IReadOnlyDictionary<string, FolderUse.Heat> use)
        => entry.IsDirectory && use.TryGetValue(entry.Path, out var heat) ? heat.Opens : null;

    /// <summary>One page of the rows that publicRow accepts, reading at most McpPanelRowLimit rows.</summary>
    static McpPanelData McpOfferedRows(ExportTable table, DateTime? drawn, string state, int offset, int limit,
        Func<object[], bool> publicRow, CancellationToken token)
    {
        var rows = new List<object[]>(limit); var indices = new List<int>(limit);
        var accepted = 0; var read = 0;
        foreach (var values in table.Rows())
        {
            token.ThrowIfCancellationRequested();
            // read counts every row, rejected ones included, so reading stops after
            // McpPanelRowLimit rows whatever the filter keeps.
            if (++read > McpPanelRowLimit) break;
            if (!publicRow(values)) continue;
            // With offset 10 and limit 5, accepted rows 10 to 14 are kept. indices stores their
            // positions in the full table, counting rejected rows.
            if (accepted >= offset && rows.Count < limit) { rows.Add(values.ToArray()); indices.Add(read - 1); }
            accepted++;
        }
        // The total is the count of accepted rows among those read, not the page size; Partial
        // marks that the read limit cut the table short.
        return new(table.Headers, rows.ToArray(), accepted, state, null)
        { Sampled = drawn, Partial = read > McpPanelRowLimit, IsPage = true, PageOffset = offset,
          SourceIndices = indices.ToArray() };
    }

    static McpPanelData McpRecipeRows(PanelState panel, RecipeResult result, GraphData? graph)
    {
        var recipe = RecipeParser.Cached(panel.Recipe).Recipe;
        var columns = result.Table.Columns;
        var rows = result.Table.Rows.AsEnumerable();
        // The panel orders this view before keeping 1,000 rows; MCP must not first cut an arbitrary 1,000.
        if (recipe.View.Kind == "table" && panel.SortColumn >= 0 && panel.SortColumn < columns.Length)
            rows = RecipeRunner.Sort(rows, panel.SortColumn, panel.SortDescending);
        var shown = rows.Take(1000).ToArray();
        var rowHeadings = columns.Select(Heading).ToArray();
        var shownRows = shown.Select(row => row.Cells).ToArray();
        // bars, readout and graph use one RecipeRunner label/value resolver; their MCP cells match the panel
        if (recipe.View.Kind is "bars" or "readout" or "graph" && columns.Length != 0)
        {
            var value = RecipeRunner.Index(columns, recipe.View.Value);
            // The label falls back to the view's Lines column, then to the first column; if either
            // index does not resolve, the full columns stay.
            var label = RecipeRunner.Index(columns, recipe.View.Label ?? recipe.View.Lines ?? columns[0].Name);
            if (value >= 0 && label >= 0)
            {
                rowHeadings = [Heading(columns[label]), Heading(columns[value])];
                shownRows = shown.Select(row => new object[] { row.Cells[label], row.Cells[value] }).ToArray();
            }
            // A graph row names its line and its newest value.
            if (recipe.View.Kind == "graph" && graph is { } preparedGraph)
            {
                rowHeadings = ["Line", "Newest"];
                // One row per graph line: its label and its newest value, or null when the line is
                // empty or its last value is NaN or infinite.
                shownRows = preparedGraph.Labels.Select((name, i) => new object?[]
                    {
                        name,
                        preparedGraph.Lines[i].Length == 0 || !float.IsFinite(preparedGraph.Lines[i][^1])
                            ? null : (double)preparedGraph.Lines[i][^1]
                    })
                    .ToArray();
            }
        }
        // Any problem, or coverage reporting error, busy, missing or unavailable, marks the data
        // unavailable; problems are added to the notes as "where: message".
        var data = new McpPanelData(rowHeadings, shownRows,
            result.Total,
            result.Problems.Length != 0 || result.Coverage?.Availability is "error" or "busy" or "missing" or "unavailable" ? "unavailable" : "ready",
            result.Table.Notes.Concat(result.Problems.Select(problem => problem.Where + ": " + problem.Message)).ToArray())
        {
            // Partial also holds when the result's total exceeds the rows the table carries.
            Coverage = result.Coverage, Partial = result.Coverage?.Partial == true || result.Total > result.Table.Rows.Length
        };
        // Expose the same row identity as the panel: a reopen intersects the matching Paths/Processes/Network/Connections rows.
        return data with
        {
            Identities = shown.Select<RecipeRow, string?>(row => row.Item switch
            {
                RecipeDiskItem disk => EntityIdentity.Disk(disk.Root, disk.ProcessPathsOnly, disk.Entry.Id).Value,
                ProcessEntity process => process.Key,
                NetworkFlow flow => flow.Key,
                _ => null
            }).ToArray(),
            Groups = shown.Select(row => row.GroupKey).ToArray(),
        };
    }

    /// <summary>MCP reads the same machine reading the panel just drew.</summary>
    static McpPanelData McpPerformanceRows(PanelState panel, MachineSnapshot snapshot, DateTime now)
    {
        var resources = ShownResources(panel, snapshot);
        // Falls back to the first shown resource when the panel's chosen one is not shown.
        var resource = resources.FirstOrDefault(r => r.Id == panel.Resource) ?? resources.FirstOrDefault();
        // With no resource, the snapshot's error is given if there is one, otherwise a fixed
        // message.
        if (resource is null) return new([], [], null, "unavailable", [snapshot.Error ?? "No machine readings are available; no collector was started."]);
        var rows = new List<object[]>();
        // A reading more than three seconds old is stale and gives no values.
        var currentEnough = (now - snapshot.EndUtc).TotalSeconds <= 3;
        // One row per graph line; the line's label is added to the title only when the graph has
        // several lines.
        foreach (var graph in resource.Graphs)
            foreach (var line in graph.Lines)
                rows.Add([resource.Name, graph.Title + (graph.Lines.Length > 1 ? " · " + line.Label : ""),
                    currentEnough && line.Values.Length != 0 && float.IsFinite(line.Values[^1]) ? (double)line.Values[^1] : null,
                    RecipeVocabulary.UnitName(graph.Unit)]);
        // Facts are left out when the panel hides its numbers; text facts keep their text even
        // when the reading is stale.
        if (!panel.Hidden.Contains("numbers"))
            foreach (var fact in resource.Facts)
                rows.Add([resource.Name, fact.Label,
                    fact.Unit is MachineUnit.Text ? fact.Text : currentEnough ? fact.Value : null,
                    RecipeVocabulary.UnitName(fact.Unit)]);
        // The total is the number of rows built, and Sampled carries the snapshot's end time.
        return new(new[] { "Resource", "Reading", "Value", "Unit" }, rows.ToArray(), rows.Count,
            currentEnough ? "ready" : "stale", snapshot.Error is { } error ? [error] : [])
        { Sampled = snapshot.EndUtc };
    }
}
