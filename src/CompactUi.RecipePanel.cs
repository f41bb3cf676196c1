/*
 * Draws panels whose content comes from a parsed recipe and connects their rows back to the
 * application's selection. DrawCustomPanel gets the panel's recipe state, stops at recipe
 * problems, unfinished work or missing scan data, and otherwise hands the result to the table,
 * bars, graph or readout renderer picked by the view kind. Each renderer also offers its data
 * through OfferTable and reports rows that are empty or filtered out. Rows carry a process,
 * network flow or disk item that RecipeLink turns into a link and SelectRecipeRow turns into a
 * selection. EvaluateGraph adds each result to a RecipeHistory to build the graph's lines, and
 * RememberRecipeSelection keeps a small per-workspace memory of the selected key and folder.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    void RememberRecipeSelection(WorkspaceTab owner, SceneItem? selected)
    {
        // A null selection while the workspace still has a selected key leaves the earlier memory
        // untouched, so a passing deselection does not wipe it.
        if (selected is null && owner.Context?.SelectedKey is { Length: > 0 }) return;
        var root = MapFolder(owner);
        // Only a disk item with a path inside the workspace's map folder yields a folder: a
        // directory is kept as is and a file gives its parent; processes, flows and outside paths
        // store null.
        var remembered = selected is { IsProcess: false, IsNetwork: false } && selected!.Path.Length > 0 && Paths.Under(selected.Path, root)
            ? selected.IsDirectory ? selected.Path : Paths.Parent(selected.Path)
            : null;
        recipeSelections[owner.Id] = (owner.Context?.SelectedKey ?? "", remembered);
        // Pruning starts only past 12 entries and drops just the ids of workspaces that no longer
        // exist, so the map can stay above 12 when every entry is still live.
        if (recipeSelections.Count <= 12) return;
        foreach (var id in recipeSelections.Keys.Where(id => Settings.Workspaces.All(t => t.Id != id)).ToArray()) recipeSelections.Remove(id);
    }
    static (RecipeResult result, GraphData? graph) EvaluateGraph(
        Recipe recipe, RecipeResult result, RecipeData data, RecipeHistory history)
    {
        // When the result has coverage information the sample is stamped with the current UTC
        // time; otherwise the data's own Now is used.
        var time = result.Coverage is not null ? DateTime.UtcNow : data.Now;
        var machine = data.Machine;
        var columns = result.Table.Columns;
        // Any view other than a graph, any data problem, a missing total or a saved scan produces
        // no graph, and the result is passed back unchanged.
        if (recipe.View.Kind != "graph" || result.Problems.Length != 0 || result.Total is null
            || result.Coverage?.Availability == "saved") return (result, null);
        var value = RecipeRunner.Index(columns, recipe.View.Value);
        // Without a named lines column, column 0 names each line.
        var name = recipe.View.Lines is { } lines ? RecipeRunner.Index(columns, lines) : 0;
        // Stale coverage adds no sample, yet the lines already in the history are still returned,
        // so the graph keeps its last values instead of going blank.
        if (result.Coverage?.Stale != true) history.Record(time, result.Table.Rows.Select(r =>
            (r.Cells[name] is { } node ? RecipeText.Cell(node, columns[name], r.Unit) : "unknown",
                r.Cells[value] as double?, r.Recent, machine.EndUtc)));
        var (labels, lines2) = history.Lines();
        // For a column whose unit changes per row, the first row that has a unit decides it,
        // falling back to Count; for example, rows with units null, Bytes, Percent give Bytes.
        var unit = columns[value].Varies
            ? result.Table.Rows.Select(r => r.Unit).FirstOrDefault(u => u is not null) ?? MachineUnit.Count
            : columns[value].Unit;
        // Only a Count unit gets the McpRecordLimit value in GraphData; every other unit passes
        // null.
        return (result, new GraphData(lines2, labels, unit == MachineUnit.Count ? McpRecordLimit : null,
            unit, history.End, 1, Accent(MachineKind.Cpu), SecondAccent(MachineKind.Cpu)));
    }
    void DrawCustomPanel(PanelState p)
    {
        if (p.Recipe.Length == 0)
        {
            // A panel that shows nothing but instructions teaches the application a layout is a layout;
            // the empty state offers the actions that make it do anything.
            EmptyNote("This panel shows what a recipe describes.",
                "Create a recipe, start from an example or paste one in its … menu, or ask an MCP client to build one.");
            if (Button("Create a recipe…")) OpenRecipeEditor(p);
            Record("recipe.create." + p.Id);
            return;
        }
        // The recipe-editor preview panel is evaluated against the workspace the editor is open
        // on, and other panels pass no workspace.
        var state = RecipeOf(p, p.Id == RecipePreviewId ? Settings.Workspaces.FirstOrDefault(t => t.Id == recipeEditor?.Tab) : null);
        // Problems in the recipe itself stop drawing, while problems in the data are shown further
        // down and drawing goes on.
        if (state.Parsed is { Clean: false }) { RecipeProblems(state.Parsed.Problems, "The recipe has"); return; }
        if (!state.Ready || state.Result is not { } result) { TextDisabled("Working out the recipe…"); return; }
        var recipe = state.Parsed!.Recipe!;
        ImGui.PushTextWrapPos();
        foreach (var note in result.Table.Notes) TextColored(Palette.Muted, note);
        ImGui.PopTextWrapPos();
        if (result.Total is null)
        {
            // No machine snapshot means no evaluation and no table to sort or page through.
            OfferNote("Scan data unavailable", string.Join(" ", result.Table.Notes));
            // The map button appears only when the scan is reported missing and a folder is known.
            // Either click opens that folder, and the new-window click decides whether it opens in
            // a new window.
            if (result.Coverage?.Availability == "missing" && result.Coverage.Folder is { Length: > 0 })
            {
                var open = Button("Open in a map");
                var newWindow = NewWindowClick();
                if (open | newWindow) OpenRootInNewTab(result.Coverage.Folder, newWindow);
                Record("recipe.open-map." + p.Id); Tip(NewWindowTip);
            }
            return;
        }
        if (result.Problems.Length != 0) RecipeProblems(result.Problems, "The data has");
        if (RecipeVocabulary.UsesPlaces(state.Parsed!))
            PlacesCredit(false);
        // The preview of a non-table view is drawn disabled with DisabledAlpha set to 1, so it
        // keeps full colour but does not respond to input; the table preview is left enabled.
        var editorPreview = p.Id == RecipePreviewId && recipe.View.Kind != "table";
        if (editorPreview)
        {
            ImGui.PushStyleVar(ImGuiStyleVar.DisabledAlpha, 1);
            ImGui.BeginDisabled();
        }
        switch (recipe.View.Kind)
        {
            case "bars": RecipeBars(p, recipe, result); break;
            case "graph": RecipeGraph(p, state, result); break;
            case "readout": RecipeReadouts(p, recipe, result); break;
            default: RecipeTable(p, state, result); break;
        }
        if (editorPreview)
        {
            // EndDisabled comes before PopStyleVar so the two calls unwind in the reverse order of
            // the pushes above.
            ImGui.EndDisabled();
            ImGui.PopStyleVar();
        }
    }
    /// <summary>
    /// Puts the same count in the offered note and in the on-screen heading; for example, one
    /// problem with lead "The recipe has" reads "The recipe has 1 problem.".
    /// </summary>
    void RecipeProblems(RecipeProblem[] problems, string lead)
    {
        OfferNote($"{lead} {problems.Length} {(problems.Length == 1 ? "problem" : "problems")}.",
            string.Join(" ", problems.Select(x => x.Where + ": " + x.Message)));
        ImGui.PushTextWrapPos();
        TextColored(Palette.Warn, $"{lead} {problems.Length} {(problems.Length == 1 ? "problem" : "problems")}:");
        foreach (var problem in problems)
        {
            TextColored(Palette.Body, problem.Where); ImGui.SameLine(); TextWrapped(problem.Message);
        }
        TextDisabled("Copy recipe in the … menu gives its text, to fix it and paste it back.");
        ImGui.PopTextWrapPos();
    }
    /// <summary>
    /// Marked unsafe for the native ImGuiListClipper, which is created through ImGuiNative and must
    /// be ended and destroyed by hand.
    /// </summary>
    unsafe void RecipeTable(PanelState p, RecipeState state, RecipeResult result)
    {
        var preview = p.Id == RecipePreviewId;
        var columns = result.Table.Columns;
        var rows = result.Table.Rows;
        // This first offer runs before the empty check and before BeginTable, so the table data is
        // offered even when nothing gets drawn.
        OfferTable(p, columns.Select(Heading).ToArray(), () => rows.Select(r => r.Cells));
        if (rows.Length == 0) { EmptyNote(FilterOf(p).IsActive ? "No rows match this panel's filter." : "No rows.", ""); return; }
        // When the result holds fewer rows than its total, for example 500 of 12,000, a note tells
        // the user only the first rows are listed.
        if (result.Total is { } total && total > rows.Length) TextDisabled($"The first {rows.Length:N0} of {total:N0}");
        // Column -1, a header click arrow on a column from an older recipe or a sort equal to the
        // current one need no sorted copy or layout save.
        var sortColumn = p.SortColumn >= 0 && p.SortColumn < columns.Length ? p.SortColumn : -1;
        // The preview table cannot be sorted, reordered or hidden, and it saves no ImGui settings,
        // so trying a recipe leaves no layout behind.
        var flags = preview
            ? ImGuiTableFlags.Resizable | ImGuiTableFlags.NoSavedSettings | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV
                | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY
            : ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable | ImGuiTableFlags.Sortable
                | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.SizingFixedFit
                | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY | ImGuiTableFlags.SortTristate;
        // The table is always at least 50 pixels tall, even when little space is left in the
        // panel.
        if (!ImGui.BeginTable("recipe" + p.Id, columns.Length, flags, new(0, MathF.Max(50, ImGui.GetContentRegionAvail().Y)))) return;
        for (var c = 0; c < columns.Length; c++)
        {
            var numeric = columns[c].Type == RecipeType.Number;
            var column = ImGuiTableColumnFlags.WidthFixed;
            // The stored sort column gets ImGui's default sort in its stored direction; other
            // number columns start out descending on their first header click.
            if (c == sortColumn) column |= ImGuiTableColumnFlags.DefaultSort
                | (p.SortDescending ? ImGuiTableColumnFlags.PreferSortDescending : ImGuiTableColumnFlags.PreferSortAscending);
            else if (numeric) column |= ImGuiTableColumnFlags.PreferSortDescending;
            // Preview columns have no header button, so path padding is spent on readable values
            // rather than a large blank gap. Normal recipe tables keep their existing header-width
            // rule because that button needs room for its label.
            ImGui.TableSetupColumn(ColumnTitle(columns[c]), column,
                numeric ? S(84) : preview ? S(columns[c].Type == RecipeType.Path ? 180 : 130) : DataColumnWidth(0), (uint)(c + 1));
        }
        // Keeping the column heading visible makes a long, horizontally scrolled table readable.
        ImGui.TableSetupScrollFreeze(0, 1);
        var change = RecipeSortChange();
        // Only a sort that differs from the stored one is written to the panel, and the layout is
        // saved only outside the preview.
        if (change is (var picked, var descending) && (picked != sortColumn || descending != p.SortDescending))
        {
            p.SortColumn = sortColumn = picked; p.SortDescending = descending;
            if (!preview) SaveLayout();
        }
        HeaderRow(columns.Select(c => c.Label.Length > 0 ? c.Name : "").ToArray(), null, false);
        // Keep refresh allocation-light: only a changed source/order tuple creates the sorted view.
        var ordered = rows;
        if (sortColumn >= 0)
        {
            // The sorted copy is cached against the result, column and direction together, so a
            // new result or another sort rebuilds it and all other frames reuse it.
            if (state.SortedKey != (result, sortColumn, p.SortDescending))
            {
                state.Sorted = RecipeRunner.Sort(rows, sortColumn, p.SortDescending).ToArray();
                state.SortedKey = (result, sortColumn, p.SortDescending);
            }
            ordered = state.Sorted!;
        }
        // This second offer follows the on-screen order once sorting is applied.
        OfferTable(p, columns.Select(Heading).ToArray(), () => ordered.Select(r => r.Cells));
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        // The clipper emits only the rows in view, so a large table costs roughly one screen of
        // rows per frame.
        clipper.Begin(ordered.Length);
        while (clipper.Step()) for (var i = clipper.DisplayStart; i < clipper.DisplayEnd; i++)
        {
            var row = ordered[i];
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            // In the preview the first cell is plain text; otherwise it is a selectable spanning
            // the whole row, which carries the row's link, tips and context menu.
            if (preview) Cell(row.Cells[0], columns[0], row);
            else RecipeRowItem(row, CellOrDash(row.Cells[0], columns[0], row), "row" + i, columns[0].Type == RecipeType.Path);
            // This preview remains parseable text just like the saved table; making it interactive
            // would create an action path the recipe itself could not describe.
            if (!preview) Record("recipe.row." + p.Id + "." + i);
            for (var c = 1; c < columns.Length; c++)
            {
                ImGui.TableNextColumn();
                Cell(row.Cells[c], columns[c], row);
            }
        }
        clipper.End(); clipper.Destroy();
        ImGui.EndTable();
    }
    void RecipeBars(PanelState p, Recipe recipe, RecipeResult result)
    {
        var columns = result.Table.Columns;
        var rows = result.Table.Rows;
        var value = RecipeRunner.Index(columns, recipe.View.Value); // Naming resolves at run time.
        var label = recipe.View.Label is { } named ? RecipeRunner.Index(columns, named) : 0;
        OfferTable(p, [Heading(columns[label]), Heading(columns[value])],
            () => rows.Select(r => new object?[] { r.Cells[label], r.Cells[value] }));
        if (rows.Length == 0) { EmptyNote(FilterOf(p).IsActive ? "No rows match this panel's filter." : "No rows.", ""); return; }
        // A recipe Max sets the full bar length; otherwise the largest numeric value does, or 0
        // when no cell is a number. For values 2 and 5 with no Max, 5 is a full bar.
        var maximum = recipe.View.Max ?? rows.Select(r => r.Cells[value]).OfType<double>().DefaultIfEmpty(0).Max();
        if (!ImGui.BeginTable("recipe-bars" + p.Id, 3,
                ImGuiTableFlags.Resizable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV
                | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY,
                new(0, MathF.Max(50, ImGui.GetContentRegionAvail().Y)))) return;
        // The width is read before the columns are set up, so the bar column gets 40% of the whole
        // table width, with a floor of S(60).
        var width = ImGui.GetContentRegionAvail().X;
        ImGui.TableSetupColumn(ColumnTitle(columns[label]), ImGuiTableColumnFlags.WidthFixed, DataColumnWidth(0));
        ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, MathF.Max(S(60), width * 0.4f));
        ImGui.TableSetupColumn(ColumnTitle(columns[value]), ImGuiTableColumnFlags.WidthFixed, 96 * scale);
        ImGui.TableSetupScrollFreeze(0, 1);
        ImGui.TableHeadersRow();
        // Every row is drawn every frame, with no clipper as in the table view.
        for (var i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            RecipeRowItem(row, CellOrDash(row.Cells[label], columns[label], row), "bar" + i, columns[label].Type == RecipeType.Path);
            ImGui.TableNextColumn();
            // A cell that is not a number draws an empty bar.
            ShareBar(row.Cells[value] as double? ?? 0, maximum, ImGui.GetContentRegionAvail().X);
            ImGui.TableNextColumn();
            Cell(row.Cells[value], columns[value], row);
        }
        ImGui.EndTable();
    }
    void RecipeGraph(PanelState p, RecipeState state, RecipeResult result)
    {
        // The graph comes from the state's Graph, and it is drawn only once it has at least one
        // line.
        if (state.Graph is not { Lines.Length: > 0 } graph)
        {
            EmptyNote(result.Coverage?.Availability == "saved"
                ? "Saved scan · graphs gather live observations during this session."
                : result.Table.Rows.Length == 0 ? "No rows to draw." : "Gathering the first values…");
            return;
        }
        OfferTable(p, ["Line", "Newest"],
            () => graph.Labels.Select((name, i) => new object?[]
            {
                name,
                graph.Lines[i].Length == 0 || !float.IsFinite(graph.Lines[i][^1])
                    ? null : (double)graph.Lines[i][^1]
            }));
        var available = ImGui.GetContentRegionAvail();
        // Both sides are at least S(80), and S(4) is taken off the height so the graph stays
        // inside the remaining space.
        DrawGraph("recipe-" + p.Id, p.Graph("main", 300), graph, new(Math.Max(S(80), available.X), Math.Max(S(80), available.Y - S(4))),
            true, true, true, true);
    }
    void RecipeReadouts(PanelState p, Recipe recipe, RecipeResult result)
    {
        var columns = result.Table.Columns;
        var rows = result.Table.Rows;
        var value = RecipeRunner.Index(columns, recipe.View.Value);
        var label = recipe.View.Label is { } named ? RecipeRunner.Index(columns, named) : 0;
        OfferTable(p, [Heading(columns[label]), Heading(columns[value])],
            () => rows.Select(r => new object?[] { r.Cells[label], r.Cells[value] }));
        if (rows.Length == 0) { EmptyNote(FilterOf(p).IsActive ? "No rows match this panel's filter." : "No rows.", ""); return; }
        var tiles = rows.Select(r =>
        {
            var unit = UnitOf(columns[value], r);
            var number = r.Cells[value] as double?;
            // A tile turns warm when its value reaches WarnAt or more; with WarnAt 80, 85 is warm,
            // 79 is not, and a missing value never is.
            var warm = recipe.View.WarnAt is { } limit && number >= limit;
            var subtitle = CellOrDash(r.Cells[label], columns[label], r);
            var text = MachineText(unit, number, "");
            var detail = subtitle + ": " + text
                + (recipe.View.WarnAt is { } warmAt ? "\nWarm at " + MachineText(unit, warmAt, "") + " or more." : "");
            return new Readout(subtitle, text, "", "", Palette.Primary, null, detail, warm ? Palette.Warn : null,
                RecipeLink(r), r.Item is ProcessEntity or NetworkFlow ? () => SelectRecipeRow(r) : null);
        }).ToArray();
        DrawReadoutTiles(tiles);
    }
    void RecipeRowItem(RecipeRow r, string text, string id, bool path)
    {
        // The link drives both the row's selected look and its hover handling, so a row without a
        // link cannot look selected.
        var link = RecipeLink(r);
        if (link is { } reference) MarkTableRow(reference);
        // The text before ### is only the label, and the id after it keeps the widget's ImGui
        // identity fixed while the cell text changes.
        if (ImGui.Selectable(FitCell(text, path, 0, false) + "###" + id,
                link is { } marked && IsSelectedRow(marked), ImGuiSelectableFlags.SpanAllColumns)) SelectRecipeRow(r);
        if (link is { } selectedLink) HoverIf(selectedLink);
        switch (r.Item)
        {
            case ProcessEntity process:
                RowContext(ProcessItem(process));
                Tip((process.ExecutablePath ?? "Executable path unavailable")
                    + (r.Grouped ? "\nA click selects its first process." : "") + "\nRight-click for its commands.");
                break;
            case NetworkFlow flow:
                RowContext(FlowItem(flow));
                Tip(r.Grouped ? flow.ExecutablePath ?? flow.ProcessName : $"PID {flow.Pid}\n{flow.ExecutablePath}");
                break;
            case RecipeDiskItem disk:
                Tip(disk.Entry.Path + (r.Grouped ? "\nFolder/path group" : ""));
                break;
        }
    }
    /// <summary>
    /// A grouped process or flow links to its executable, or to nothing when the path is unknown;
    /// an ungrouped one links to the process itself or to the flow's endpoint.
    /// </summary>
    static LinkRef? RecipeLink(RecipeRow r) => r.Item switch
    {
        ProcessEntity p => r.Grouped
            ? p.ExecutablePath is { } processPath ? ExecutableRef(processPath, "") : (LinkRef?)null
            : ProcessRef(p),
        NetworkFlow f => r.Grouped
            ? f.ExecutablePath is { } flowPath ? ExecutableRef(flowPath, "") : (LinkRef?)null
            : new LinkRef(f.Key, "endpoint:" + NetworkSceneLayout.EndpointKey(f), null, f.ExecutablePath, false, false, f.ProcessKey),
        RecipeDiskItem d => new LinkRef(EntityIdentity.Disk(d.Root, d.ProcessPathsOnly, d.Entry.Id).Value, null,
            d.Entry.Path, null, false, d.Entry.IsDirectory, null),
        _ => null,
    };
    void SelectRecipeRow(RecipeRow r)
    {
        // While Frozen, clicks on recipe rows change no selection.
        if (Frozen) return;
        switch (r.Item)
        {
            case ProcessEntity process:
                SelectProcess(process);
                break;
            case NetworkFlow flow when !r.Grouped:
                SelectFlow(flow);
                break;
            case NetworkFlow flow:
                // A grouped flow selects the process with the flow's PID in the current snapshot,
                // and nothing happens when that process is no longer listed.
                if (session.ProcessSnapshot.Processes.FirstOrDefault(process => process.Pid == flow.Pid) is { } owner) SelectProcess(owner);
                break;
            case RecipeDiskItem disk:
            {
                var entry = disk.Entry;
                // A disk row is selected as a SceneItem built from its entry, with zero vectors
                // for its two Vector3 arguments, and the entry is also made the inspected one.
                SelectItem(new SceneItem(entry.Id, EntityIdentity.Disk(disk.Root, disk.ProcessPathsOnly, entry.Id).Value, entry.Name, entry.Path,
                    entry.IsDirectory, Vector3.Zero, Vector3.Zero, false, false, entry.IsUnscanned));
                InspectedEntry = entry;
                break;
            }
        }
    }
    /// <summary>
    /// A column whose unit varies per row takes that row's unit, or Count when the row has none.
    /// </summary>
    static MachineUnit UnitOf(RecipeColumn column, RecipeRow row) => column.Varies ? row.Unit ?? MachineUnit.Count : column.Unit;
    static string CellText(object value, RecipeColumn column, RecipeRow row) => RecipeText.Cell(value, column, row.Unit);
    static string CellOrDash(object? value, RecipeColumn column, RecipeRow row) => value is null ? "—" : CellText(value, column, row);
    static void Cell(object? value, RecipeColumn column, RecipeRow row)
    {
        if (value is null) TextDisabled("—");
        else Text(CellText(value, column, row), column.Type == RecipeType.Path);
    }
    static string ColumnTitle(RecipeColumn c) => c.Label.Length > 0 ? c.Label : c.Name;
    /// <summary>
    /// A number column gets its unit name in brackets only when the unit is fixed and not Count; a
    /// Count column or a per-row unit shows the bare title.
    /// </summary>
    static string Heading(RecipeColumn c) => ColumnTitle(c)
        + (c.Type == RecipeType.Number && !c.Varies && c.Unit != MachineUnit.Count ? " (" + RecipeVocabulary.UnitName(c.Unit) + ")" : "");
    // An empty or unparsable recipe has no text to show, let alone a title.
    static string? RecipeTitle(PanelState panel) => panel.Kind is PanelKind.Custom && panel.Recipe.Length > 0
        && RecipeParser.Cached(panel.Recipe) is { Clean: true, Recipe.Title.Length: > 0 } parsed
        ? parsed.Recipe!.Title : null;
}
