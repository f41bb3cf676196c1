/*
 * Draws a Custom panel's recipe status line and menu items, builds the status-bar lamp for a
 * pinned readout recipe, answers MCP recipe checks, and runs file drag-and-drop onto registered
 * drop spots. Recipe results live in recipeStates keyed by panel id; SetRecipe and
 * PruneRecipeStates drop entries whose recipe changed or whose panel is gone. Drop spots are
 * rectangles added with DropSpotHere, and SpotAt resolves a pointer to the smallest one containing
 * it. An internal drag starts with BeginFileDrag and is advanced by UpdateDrag until release,
 * Escape, freezing or leaving the window. An external drag is driven by ExternalDragOver,
 * ExternalDrop and ExternalDragLeave, while UpdateDrag draws its feedback.
 */
using System.Numerics;
using System.Text.Json;
using System.Windows.Forms;
using ImGuiNET;
using Microsoft.Win32;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private void DrawCustomInputs(PanelState p, float room)
    {
        // An empty recipe is never parsed, so the line reads "No recipe yet" with no detail.
        var parsedText = p.Recipe.Length == 0 ? null : RecipeParser.Cached(p.Recipe);
        var reading = parsedText is null ? "No recipe yet" : "Recipe";
        string detail;
        if (parsedText is not null)
        {
            // A clean recipe shows its row count, or the coverage availability when there is no
            // total, followed by the coverage notes; for example a total of 1 with partial saved
            // coverage gives "1 row · saved · partial". Runs over 20 ms add a note, and no state
            // or no result yet reads "working". A recipe with problems shows only their count.
            detail = parsedText.Clean
                ? (recipeStates.TryGetValue(p.Id, out var state) ? state.Result is { } result
                    ? (result.Total is { } total ? $"{total:N0} row{(total == 1 ? "" : "s")}" : result.Coverage?.Availability ?? "unavailable")
                    + (result.Coverage is { } c ? " · " + c.Availability + (c.Partial ? " · partial" : "") + (c.Stale ? " · stale" : "") : "")
                    + (state.Milliseconds > 20 ? $" · {state.Milliseconds:0} ms, so less often" : "")
                    : "working" : "working")
                : $"{parsedText.Problems.Length} problem{(parsedText.Problems.Length == 1 ? "" : "s")}";
        }
        else
            detail = "";
        // Without a recipe title the reading label comes first, at most 60% of the room. The
        // detail then goes on the same line only if more than S(60) would remain beside it.
        if (RecipeTitle(p) is null)
        {
            var unclosedWidth = MathF.Min(ImGui.CalcTextSize(reading).X + S(4), room * 0.6f);
            Sentence(reading, parsedText is not null && !parsedText.Clean ? Palette.Warn : Palette.Body, unclosedWidth);
            if (detail.Length == 0 || room - unclosedWidth <= S(60)) return;
            ImGui.SameLine(0, S(8));
            room -= unclosedWidth + S(8);
        }
        Sentence(detail, recipeStates.GetValueOrDefault(p.Id)?.Result?.Coverage?.Stale == true ? Palette.Warn : Palette.Muted, room);
        // The tooltip reports where the result came from and when. For saved data it explains that
        // the source time is the cache write time; otherwise it shows the coverage phase.
        if (recipeStates.TryGetValue(p.Id, out var refresh) && refresh.Result?.Coverage is { } freshness)
            Tip($"{freshness.Availability}{(freshness.Partial ? " · partial coverage" : "")}{(freshness.Stale ? " · stale" : "")}\nFolder: {freshness.Folder}\nScan root: {freshness.Root}\nSource timestamp (UTC): {freshness.AsOfUtc:O}\nPrepared (UTC): {freshness.PreparedUtc:O}\n{(freshness.Availability == "saved" ? "The source time is the cache write time; saved data may be stale." : freshness.Phase)}");
    }

    private void DrawRecipeItems(PanelState p)
    {
        if (ImGui.MenuItem(p.Recipe.Length == 0 ? "Create a recipe…" : "Edit recipe…"))
            OpenRecipeEditor(p);
        Record("recipe.edit." + p.Id);
        if (ImGui.MenuItem("Copy recipe", "", false, p.Recipe.Length > 0)) { Copy(p.Recipe); session.ReportMessage("Copied the recipe."); }
        Record("recipe.copy." + p.Id);
        Tip("The recipe as text: to keep, to share, or to paste into another Custom panel.");
        if (ImGui.MenuItem("Paste recipe")) PasteRecipe(p);
        Record("recipe.paste." + p.Id);
        Tip("Shows what the recipe on the clipboard describes. A recipe is data: it can only show what BrariVo shows, and never changes anything.");
        if (ImGui.BeginMenu("Start from an example"))
        {
            var examples = RecipeVocabulary.AllExamples.ToArray();
            for (var i = 0; i < examples.Length; i++)
            {
                var (title, text) = examples[i];
                if (ImGui.MenuItem(title)) SetRecipe(p, text);
                Record("recipe.example." + p.Id + "." + i);
            }
            EndMenu();
        }
        Record("recipe.examples." + p.Id);
        // Pinning needs a readout view. The toggle stays enabled while already pinned, so a pin
        // can still be removed after the view stops being a readout.
        var canPin = p.Recipe.Length > 0 && RecipeParser.Cached(p.Recipe) is { Recipe.View.Kind: "readout" };
        var pinned = p.Pinned;
        if (MenuToggle("Show in the status bar", ref pinned, "", canPin || p.Pinned)) { p.Pinned = pinned; SaveLayout(); }
        Record("recipe.pin." + p.Id);
        Tip(canPin ? "Its first tile shows in the status bar beside the lamps, whichever tab is open: green, or warm once it reaches warn_at. A click there shows this panel." : "For a readout view: its first tile then shows in the status bar.");
    }

    /// The readout lamp of a pinned recipe panel, whichever tab it lives in; absent until the
    /// recipe has produced a row to read (a lamp never shows a value it does not have).
    private Lamp? RecipeLamp(WorkspaceTab tab, PanelState p)
    {
        var state = RecipeOf(p, tab);
        var recipe = state.Parsed?.Recipe;
        // Returns no lamp unless the recipe is a readout and its result has at least one row; only
        // the first row feeds the lamp face.
        if (recipe is not { View.Kind: "readout" } || state.Result?.Table is not { Rows: { Length: > 0 } rows }) return null;
        var columns = state.Result.Table.Columns;
        var valueIndex = RecipeRunner.Index(columns, recipe.View.Value);
        // Without a label column the first column labels the lamp.
        var labelIndex = recipe.View.Label is { } asLabel ? RecipeRunner.Index(columns, asLabel) : 0;
        var row = rows[0];
        // A non-number cell becomes null, which shows muted. Because a comparison with null is
        // false, it also never turns warm.
        var number = row.Cells[valueIndex] as double?;
        // For example, a warn_at of 80 and a first-row value of 85 turns the lamp warm; 79 stays
        // green.
        var warn = recipe.View.WarnAt is { } w && number >= w;
        var caption = recipe.Title.Length > 0 ? recipe.Title : "Custom panel";
        // The tooltip lists every row, not just the first, and the click action switches to the
        // panel's tab.
        return new Lamp($"recipe.{p.Id}", CellOrDash(row.Cells[labelIndex], columns[labelIndex], row), MachineText(UnitOf(columns[valueIndex], row), number), true, number is null ? Palette.Muted : warn ? Palette.Warn : Palette.Ok,
            $"{caption}, from the Custom panel in \"{tab.Name}\":\n{string.Join("\n", state.Result.Table.Rows.Select(r => CellOrDash(r.Cells[labelIndex], columns[labelIndex], r) + " " + MachineText(UnitOf(columns[valueIndex], r), r.Cells[valueIndex] as double?)))}{(recipe.View.WarnAt is { } level ? $"\nWarm at {MachineText(UnitOf(columns[valueIndex], row), level)} or more." : "")}\nClick to show the panel.",
            () => { ShowPanel(tab, p); });
    }

    private void ShowPanel(WorkspaceTab tab, PanelState p)
    {
        SwitchTab(Settings.Workspaces.IndexOf(tab), false);
        var leaf = WorkspaceLayout.LeafOf(tab.Layout, p.Id);
        // IndexOf gives -1 if the id is missing from the leaf, and clamping to 0 keeps the active
        // index valid.
        if (leaf is not null) leaf.Active = Math.Max(0, leaf.Panels.IndexOf(p.Id));
        focusedPanel = p.Id;
    }

    private void PasteRecipe(PanelState p) => Run(() =>
    {
        // The 8192-character limit matches the one McpRecipeText enforces on recipes sent over
        // MCP.
        var text = Clipboard.ContainsText() ? Clipboard.GetText().Trim() : "";
        if (text.Length == 0) session.ReportMessage("There is no text on the clipboard.");
        else if (text.Length > 8192) session.ReportMessage("That text is longer than a recipe may be (8 KB).");
        else SetRecipe(p, text);
        // The clipboard work is synchronous, so it hands Run an already completed task.
        return Task.CompletedTask;
    });

    private void ForgetRecipe(string id)
    {
        // Cancels any evaluation still running for the panel before dropping its cached tables,
        // notes and draw times.
        if (recipeStates.Remove(id, out var state)) state.Cancellation?.Cancel();
        panelTables.Remove(id);
        panelNotes.Remove(id);
        panelDrawnUtc.Remove(id);
    }

    /// Replaces a recipe and clears what it produced, so the panel computes again instead of
    /// showing the previous recipe's rows under the new name.
    private void SetRecipe(PanelState p, string text)
    {
        text = text.Trim();
        // State is cleared only when the text really changes, so pasting the same recipe again
        // keeps its current result.
        if (p.Recipe != text) ForgetRecipe(p.Id);
        p.Recipe = text;
        // The sort column is reset because the new recipe may produce different columns.
        p.SortColumn = -1;
        SaveLayout();
    }

    /// What a recipe editor's "Result" tab shows for this panel, if it has run.
    internal RecipeResult? RecipeResultOf(string panelId) => recipeStates.TryGetValue(panelId, out var state) ? state.Result : null;

    private RecipeCoverage? RecipeCoverageOf(string panelId)
    {
        if (!recipeStates.TryGetValue(panelId, out var state) || state.Result?.Coverage is not { } coverage) return null;
        // While the panel is busy recomputing, the shown coverage counts as stale even if the last
        // result was fresh.
        return coverage with { Stale = coverage.Stale || state.Busy };
    }

    private void PruneRecipeStates()
    {
        var live = Settings.Workspaces.SelectMany(t => t.Panels).Where(p => p.Kind == PanelKind.Custom).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // The recipe editor's preview has no panel in any workspace, so its state is kept alive
        // while the editor is open.
        if (recipeEditor is not null) live.Add(RecipePreviewId);
        // The keys are copied first because entries are removed inside the loop. Each dropped
        // state's run is cancelled as well.
        foreach (var id in recipeStates.Keys.Where(id => !live.Contains(id)).ToArray())
        {
            recipeStates[id].Cancellation?.Cancel();
            recipeStates.Remove(id);
        }
        // Selections are keyed by workspace tab id and are dropped once their tab no longer
        // exists.
        foreach (var id in recipeSelections.Keys.Where(id => Settings.Workspaces.All(t => t.Id != id)).ToArray()) recipeSelections.Remove(id);
    }

    private static string McpRecipeText(JsonElement value, string which)
    {
        // An object argument is used as its raw JSON text and a string is used as written. Any
        // other JSON kind is refused with a short description of the expected shape.
        var text = value.ValueKind switch
        {
            JsonValueKind.Object => value.GetRawText(),
            JsonValueKind.String => value.GetString()!,
            _ => throw new McpRefusal(which + @" is an object: { ""source"": ..., ""steps"": [...], ""view"": {...} }; recipe_reference describes it.")
        };
        // The length is checked before trimming, so surrounding whitespace counts toward the 8 KB
        // limit.
        if (text.Length > 8192) throw new McpRefusal($"{which} is longer than 8 KB.");
        return text.Trim();
    }

    private static void McpCheckClean(string text, string which)
    {
        var parsed = RecipeParser.Cached(text);
        if (!parsed.Clean) throw new McpRefusal($"{which} has {parsed.Problems.Length} problem{(parsed.Problems.Length == 1 ? "" : "s")}; nothing changed. check_recipe shows them too.\n" + string.Join("\n", parsed.Problems.Select(x => x.Where + ": " + x.Message)));
    }

    private static object? McpRecipeShown(PanelState p)
    {
        if (p.Recipe.Length == 0) return null;
        // Clone is needed because the document is disposed on return; text that is not JSON is
        // handed back as the plain string.
        try { using var document = JsonDocument.Parse(p.Recipe); return document.RootElement.Clone(); }
        catch (JsonException) { return p.Recipe; }
    }

    private (object Value, string Reason) McpCheckRecipe(JsonElement args)
    {
        // Parses fresh rather than through the cache. A recipe with problems returns them at once,
        // without evaluating.
        var parsed = RecipeParser.Parse(McpRecipeText(args.GetProperty("recipe"), "recipe"));
        if (!parsed.Clean) return (new { ok = false, problems = parsed.Problems.Select(x => new { where = x.Where, message = x.Message }).ToArray() }, "checked a recipe: it has problems");
        var recipe = parsed.Recipe;
        var data = RecipeDataNow(recipe.Source, DateTime.UtcNow);
        var context = RecipeContext(recipe);
        // The value is a task that evaluates the recipe against the data snapshot taken just above
        // and yields the reply object.
        return (Task.Run<object>(async () =>
        {
            var result = await RecipeEvaluation.EvaluateAsync(recipe, parsed.Uses, data, session.ScanRecipes, context);
            var columns = result.Table.Columns;
            // The reply carries at most the first 20 rows; the full count is in total.
            var top = result.Table.Rows.Take(20).ToArray();
            return new
            {
                ok = result.Problems.Length == 0 && result.Coverage?.Availability is not ("error" or "busy"), recipe.Title, recipe.Source, view = recipe.View.Kind,
                columns = columns.Select(c => new { name = c.Name, label = c.Label.Length > 0 ? c.Label : null, type = c.Type.ToString().ToLowerInvariant(), unit = c.Type != RecipeType.Number ? null : c.Varies ? "each row's own (units)" : RecipeVocabulary.UnitName(c.Unit) }).ToArray(),
                rows = top.Select(r => r.Cells.Select(McpCell).ToArray()).ToArray(),
                unit = columns.Any(c => c.Varies) ? top.Select(r => r.Unit is { } unit ? RecipeVocabulary.UnitName(unit) : null).ToArray() : null,
                total = result.Total, notes = result.Table.Notes, coverage = result.Coverage,
                disk_items = top.Select(row => row.Item is RecipeDiskItem item ? EntityIdentity.Disk(item.Root, item.ProcessPathsOnly, item.Entry.Id).Value : null).ToArray(),
                disk_groups = top.Select(row => row.GroupKey).ToArray(),
                problems = result.Problems.Select(x => new { where = x.Where, message = x.Message }).ToArray()
            };
        }), $"checked the recipe \"{(recipe.Title.Length > 0 ? recipe.Title : recipe.Source)}\"");
    }

    /// Registers a folder to drop onto this pass.
    private void DropSpotHere(Vector2 min, Vector2 max, string folder, Action? open = null)
    {
        // Empty folders are ignored and registration stops at 4096 spots.
        if (folder.Length == 0 || dropSpots.Count >= 4096) return;
        dropSpots.Add(new DropSpot(min, max, folder, open));
    }

    /// <summary>
    /// The smallest containing spot wins. A 20×200 folder row inside a 400×300 panel spot is chosen
    /// over the panel.
    /// </summary>
    private DropSpot? SpotAt(Vector2 at) => dropSpots.Where(s => s.Contains(at)).OrderBy(s => s.Area).FirstOrDefault();

    private void BeginFileDrag(string[] paths)
    {
        // A second drag cannot start while one is active or while the UI is frozen.
        if (paths.Length == 0 || Frozen || dragActive) return;
        dragFiles = paths;
        dragActive = true;
        dragRest = null;
        dragRestOpened = false;
    }

    private void EndDrag()
    {
        dragActive = false;
        dragFiles = Array.Empty<string>();
        dragRest = null;
    }

    /// <summary>
    /// Ctrl alone copies and Shift alone moves. With neither or both held, the files move only when
    /// every path shares the folder's drive root, compared case-insensitively. For example,
    /// C:\a\x.txt dropped on D:\b copies, while dropped on C:\b it moves.
    /// </summary>
    public static bool DropMoves(IReadOnlyCollection<string> paths, string folder, bool ctrl, bool shift)
    {
        if (ctrl && !shift) return false;
        if (shift && !ctrl) return true;
        var root = Path.GetPathRoot(folder);
        return paths.All(p => string.Equals(Path.GetPathRoot(p), root, StringComparison.OrdinalIgnoreCase));
    }

    private static (bool Move, string? Problem) DropPlan(string[] paths, string folder, bool ctrl, bool shift, bool moveAllowed = true)
    {
        // A favourites group never moves files and reports no transfer problem, because dropping
        // there only adds favourites.
        if (FavouriteLocations.TryGroup(folder, out _)) return (false, null);
        var move = moveAllowed && DropMoves(paths, folder, ctrl, shift);
        return (move, ShellActions.TransferProblem(paths, folder, move));
    }

    private static string DropLabel(string[] paths, string folder, bool move)
    {
        var what = paths.Length == 1 ? Paths.Name(paths[0]) : $"{paths.Length:N0} items";
        if (FavouriteLocations.TryGroup(folder, out _)) return "Add " + what + " to favourites";
        var name = Paths.Name(folder).TrimEnd('\\');
        return $"{(move ? "Move" : "Copy")} {what} to {(name.Length > 0 ? name : folder)}";
    }

    private void UpdateDrag()
    {
        var io = ImGui.GetIO();
        if (dragActive)
        {
            var mouse = io.MousePos;
            if (ImGui.IsKeyPressed(ImGuiKey.Escape, false) || Frozen)
            {
                EndDrag();
                return;
            }
            // Leaving the window with the button still held hands the files to a shell drag-out.
            // The internal drag ends first, and the source folders are refreshed afterwards.
            if ((mouse.X < 0 || mouse.Y < 0 || mouse.X >= viewport.X || mouse.Y >= viewport.Y) && io.MouseDown[0])
            {
                var files = dragFiles;
                EndDrag();
                Shell(owner =>
                {
                    ShellActions.DragOut(owner, files);
                    foreach (var parent in files.Select(Paths.Parent).Distinct(StringComparer.OrdinalIgnoreCase))
                        session.Browser.Refresh(parent);
                });
                return;
            }
            var spot = SpotAt(mouse);
            Rest(spot);
            // With no spot under the pointer there is nothing to plan, so the result is a copy
            // with no problem.
            var (move, problem) = spot is null ? (false, null) : DropPlan(dragFiles, spot.Folder, io.KeyCtrl, io.KeyShift);
            // Releasing the button drops: a favourites group receives the paths, any other folder
            // gets a queued move or copy job, and a spot with a transfer problem does nothing.
            if (!io.MouseDown[0])
            {
                if (spot is not null && problem is null)
                {
                    if (FavouriteLocations.TryGroup(spot.Folder, out var group)) AddFavouritePaths(group, dragFiles);
                    else QueueJob(move ? FileJobs.Kind.Move : FileJobs.Kind.Copy, dragFiles, spot.Folder);
                }
                EndDrag();
                return;
            }
            DrawDropFeedback(spot, problem, spot is null
                ? dragFiles.Length == 1 ? Paths.Name(dragFiles[0]) : $"{dragFiles.Length:N0} items"
                : DropLabel(dragFiles, spot.Folder, move));
            return;
        }
        // External drags are only drawn here. Their state comes from ExternalDragOver, and the
        // drop itself happens in ExternalDrop.
        if (externalAt is { } at && externalFiles.Length != 0)
        {
            var spot = SpotAt(at);
            Rest(spot);
            var (move, problem) = spot is null ? (false, null) : DropPlan(externalFiles, spot.Folder, externalCtrl, externalShift, externalMoveAllowed);
            DrawDropFeedback(spot, problem, spot is null ? "" : DropLabel(externalFiles, spot.Folder, move), at);
        }
    }

    private void Rest(DropSpot? spot)
    {
        // A different folder, or the same folder whose rectangle moved by more than 1 pixel,
        // restarts the resting timer.
        if (spot is null || dragRest is null || spot.Folder != dragRest.Folder || Vector2.Distance(spot.Min, dragRest.Min) > 1)
        {
            dragRest = spot;
            dragRestSince = DateTime.UtcNow;
            dragRestOpened = false;
            return;
        }
        // After resting 1 second on the same spot, its open action runs once for this stay.
        if (!dragRestOpened && spot.Open is not null && (DateTime.UtcNow - dragRestSince).TotalSeconds >= 1)
        {
            dragRestOpened = true;
            spot.Open();
        }
    }

    private void DrawDropFeedback(DropSpot? spot, string? problem, string label, Vector2? pointer = null)
    {
        var drawList = ImGui.GetForegroundDrawList();
        if (spot is not null)
            drawList.AddRect(spot.Min, spot.Max, Palette.U(problem is null ? Palette.LinkedEdge : Palette.Muted, 1), 0, ImDrawFlags.None, MathF.Max(1, S(2)));
        if (label.Length == 0) return;
        // External drags pass the pointer, because the tooltip is placed beside it explicitly.
        if (pointer is { } at) ImGui.SetNextWindowPos(at + new Vector2(S(16), S(12)));
        ImGui.BeginTooltip();
        Text(label, false);
        if (problem is not null) TextColored(Palette.Muted, problem);
        else if (spot is not null) TextDisabled("Ctrl copies, Shift moves.", false);
        ImGui.EndTooltip();
    }

    public int ExternalDragOver(string[] paths, Vector2 at, bool ctrl, bool shift, bool moveAllowed)
    {
        // Only fully qualified paths are kept. Both the filtered list and the key state are stored
        // for UpdateDrag to draw.
        externalFiles = paths.Where(Path.IsPathFullyQualified).ToArray();
        externalAt = at;
        externalCtrl = ctrl;
        externalShift = shift;
        externalMoveAllowed = moveAllowed;
        if (Frozen || externalFiles.Length == 0 || SpotAt(at) is not { } spot) return 0;
        var (move, problem) = DropPlan(externalFiles, spot.Folder, ctrl, shift, moveAllowed);
        if (problem is not null) return 0;
        // Returns 0 for no drop, 1 for copy and 2 for move.
        return move ? 2 : 1;
    }

    public int ExternalDrop(string[] paths, Vector2 at, bool ctrl, bool shift, bool moveAllowed)
    {
        // The effect is worked out before the drag state is cleared, and the filtered files are
        // kept in a local because ExternalDragLeave empties them.
        var effect = ExternalDragOver(paths, at, ctrl, shift, moveAllowed);
        var spot = SpotAt(at);
        var files = externalFiles;
        ExternalDragLeave();
        if (effect == 0 || spot is null) return 0;
        if (FavouriteLocations.TryGroup(spot.Folder, out var group)) AddFavouritePaths(group, files);
        else QueueJob(effect == 2 ? FileJobs.Kind.Move : FileJobs.Kind.Copy, files, spot.Folder);
        return effect;
    }

    public void ExternalDragLeave()
    {
        externalFiles = Array.Empty<string>();
        externalAt = null;
        // Clearing dragRest stops a resting timer from carrying over into the next drag.
        dragRest = null;
    }

    internal bool Dragging => dragActive;

    /// <summary>
    /// Returns an empty string when no drop spot is under the point.
    /// </summary>
    internal string DropFolderAt(Vector2 at) => SpotAt(at)?.Folder ?? "";
}
