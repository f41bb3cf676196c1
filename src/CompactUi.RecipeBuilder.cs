/*
 * Draws a form-based editor for a recipe draft in an ImGui panel: title, data source with optional
 * folder scope, an ordered list of steps, and the result view. Edits to the draft's JSON go
 * through the draft's Change, Move, Add, SetView or Load calls, and each widget is followed by a
 * Record call with a dotted id. Each step's column choices come from draft.Before(index), so a
 * step sees the columns produced by the steps above it, and the view sees the columns left after
 * every step. The RecipeEditor fields Step, AddKind, Pinned and TextMode carry UI state between
 * frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading.Channels;
using ImGuiNET;
using Microsoft.Data.Sqlite;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private void DrawRecipeBuilder(RecipeEditor e)
    {
        var d = e.Draft;
        // Without a parsed document and a step array the form has nothing to bind to, so the
        // editor switches to text mode and draws nothing this frame.
        if (d.Document is not { } b || d.Steps is not { } steps) { e.TextMode = true; return; }
        EditorText(d, b, "title", "Panel title", 49, "recipe.editor.title");
        if (SmallButton("Recipe text…")) e.TextMode = true;
        Record("recipe.editor.show-text");
        DrawRecipeExamples(e);

        Section("source");
        // The source is captured before the choice widget so a change made this frame can be
        // detected below.
        var previous = d.Source;
        EditorChoice(d, b, "source", "Read data from",
            RecipeVocabulary.Sources.Select(s => s.Name), "recipe.editor.source", display: EditorSourceName);
        if (d.Source == "scan") DrawRecipeScope(d, b);
        else if (previous != d.Source && b.ContainsKey("scope")) d.Change(r => r.Remove("scope"));
        if (RecipeVocabulary.Source(d.Source) is { } source)
        {
            TextWrapped(source.Rows);
            TextColored(Palette.Muted, "Needs " + source.Needs + ".");
            if (CollapsingHeader("Available source columns"))
                foreach (var c in source.Columns)
                {
                    Text(c.Column.Name + (c.Column.Type == RecipeType.Number
                        ? " (" + (c.Column.Varies ? "each row's unit" : RecipeVocabulary.UnitName(c.Column.Unit)) + ")" : ""), false);
                    Tip(c.Help);
                }
        }

        Section("steps · run from top to bottom");
        // Each step is a JSON object whose first property names its kind, for example {"sort":
        // {...}}. Entries that are not objects are skipped and get no row.
        for (int i = 0; i < steps.Count; i++) if (steps[i] is JsonObject step)
        {
            // The index is pushed as an ImGui ID so the identically labelled arrow and × buttons
            // of different rows do not collide.
            ImGui.PushID(i);
            var pair = step.First();
            int move = -1; var remove = false;
            // Clicking the summary toggles the row: it opens this step, or sets Step to -1 to
            // close it when it is already open.
            if (SmallButton((e.Step == i ? "− " : "+ ") + (i + 1) + ". " + EditorStepSummary(pair.Key, pair.Value)))
                e.Step = e.Step == i ? -1 : i;
            Record("recipe.editor.step." + i);
            // The arrow buttons share the summary's line only when more than S(105) of width
            // remains; otherwise they wrap below it.
            if (ImGui.GetContentRegionAvail().X > S(105)) ImGui.SameLine();
            ImGui.BeginDisabled(i == 0); if (SmallButton("↑")) move = i - 1; Record("recipe.editor.up." + i); ImGui.EndDisabled();
            ImGui.SameLine(); ImGui.BeginDisabled(i == steps.Count - 1);
            if (SmallButton("↓")) move = i + 1; Record("recipe.editor.down." + i); ImGui.EndDisabled();
            ImGui.SameLine(); if (SmallButton("×")) remove = true; Record("recipe.editor.remove." + i);
            if (e.Step == i) DrawRecipeStep(e, i, step);
            ImGui.PopID(); Separator();
            // Removal and moving happen after PopID so the ID stack stays balanced. The loop then
            // breaks because the step list no longer matches the indices still to be drawn.
            if (remove)
            {
                d.Change(_ => steps.RemoveAt(i));
                // Keeps the open row in range. Removing step index 2 of 3 leaves a count of 2, so
                // Step becomes min(2, 1) = 1.
                e.Step = Math.Min(i, steps.Count - 1);
                break;
            }

            if (move >= 0) { d.Move(i, move); e.Step = move; break; }
        }

        ImGui.SetNextItemWidth(Math.Min(S(230), Math.Max(S(100), ImGui.GetContentRegionAvail().X - S(58))));
        // The step names are joined with '\0' and end with an extra '\0', following ImGui's
        // zero-separated combo item list.
        Combo("##recipe-add-kind", ref e.AddKind, string.Join('\0', EditorStepNames) + "\0");
        Record("recipe.editor.add-kind");
        ImGui.SameLine();
        // Adding is disabled once the step count reaches McpOpenLimit.
        ImGui.BeginDisabled(steps.Count >= McpOpenLimit);
        // The open row is set to the last index, expecting Add to append the new step.
        if (Button("Add")) { d.Add(EditorSteps[e.AddKind]); e.Step = steps.Count - 1; }
        Record("recipe.editor.add"); ImGui.EndDisabled();

        Section("view");
        foreach (var v in RecipeVocabulary.Views.Select(v => v.Name))
        {
            if (v != "table") ImGui.SameLine(0, S(4));
            var selected = d.ViewKind == v;
            // The label capitalises the first letter of the view name, so "table" shows as
            // "Table". It relies on each view name having at least one character.
            var clicked = ImGui.Button(v[0].ToString().ToUpperInvariant() + v[1..]);
            ItemRelief(selected || Pressed ? Relief.Sunken : Relief.Raised);
            if (clicked)
            {
                d.SetView(v);
                // Pinning to the status bar only makes sense for a readout, so choosing any other
                // view clears it.
                if (v != "readout") e.Pinned = false;
            }
            Record("recipe.editor.view." + v);
        }
        if (d.View is { } view && d.ViewKind != "table")
        {
            // The label and value pickers offer the columns left after all steps, because the view
            // renders the final result.
            var visible = d.Before(steps.Count).Columns;
            // Graphs store the name column under "lines" and other views under "label". Either may
            // be left empty, which falls back to the first column.
            EditorChoice(d, view, d.ViewKind == "graph" ? "lines" : "label",
                d.ViewKind == "graph" ? "Line names" : "Labels",
                visible.Select(c => c.Name), "recipe.editor.label", optional: true);
            EditorChoice(d, view, "value", "Values",
                visible.Where(c => c.Type == RecipeType.Number).Select(c => c.Name), "recipe.editor.value");
            if (d.ViewKind == "bars")
                EditorOptionalNumber(d, view, "max", "Scale maximum (blank = largest)", "recipe.editor.maximum");
            if (d.ViewKind == "readout")
                EditorOptionalNumber(d, view, "warn_at", "Warm at (optional)", "recipe.editor.warning");
        }
        // This also clears a pin when the view changed by another route, such as loading an
        // example or text.
        if (d.ViewKind != "readout") e.Pinned = false;
        ImGui.BeginDisabled(d.ViewKind != "readout");
        Checkbox("Show the first readout in the status bar", ref e.Pinned); Record("recipe.editor.pin"); ImGui.EndDisabled();
        Tip("A readout's first tile stays visible whichever tab is open. It is grey while unknown and warm once it reaches the threshold.");
    }
    private void DrawRecipeExamples(RecipeEditor e)
    {
        ImGui.SetNextItemWidth(Math.Min(S(330), ImGui.GetContentRegionAvail().X));
        if (BeginCombo("##recipe-examples", "Start from an example…"))
        {
            var examples = RecipeVocabulary.AllExamples.ToArray();
            for (int i = 0; i < examples.Length; i++)
            {
                var (Name, Json) = examples[i];
                // Loading an example replaces the whole draft, so the pin and the open step row
                // are reset with it.
                if (ImGui.Selectable(Name)) { e.Draft.Load(Json); e.Pinned = false; e.Step = -1; }
                Record("recipe.editor.example." + i);
            }
            EndCombo();
        }
        Record("recipe.editor.examples");
        Tip("Replaces this draft. The panel keeps its saved recipe until you click Apply.");
    }
    private static string EditorStepSummary(string kind, JsonNode node)
    {
        var summary = kind switch
        {
            "where" when node is JsonObject f => "Filter " + E(f["column"]),
            "group" when node is JsonObject g => "Group by " + (g["by"] is JsonArray a && a.Count > 0 ? string.Join(", ", a.Select(E)) : "nothing (totals)"),
            "compute" when node is JsonObject c => E(c["name"]) + " = " + E(c["formula"]),
            "sort" when node is JsonObject s => "Sort " + E(s["by"]),
            "top" => "Keep first " + E(node),
            "columns" => "Choose columns",
            _ => kind
        };
        // Summaries longer than 44 characters are cut to 41 plus an ellipsis. A 50-character
        // summary shows as 42 characters.
        return summary.Length <= 44 ? summary : summary[..41] + "…";
    }
    private void DrawRecipeScope(RecipeDraft d, JsonObject root)
    {
        static string Label(string m) => m switch { "selection" => "Selected folder", "root" => "Whole tab map root", "fixed" => "Fixed folder", _ => "Same as the tab" };
        // A missing or empty scope mode is treated as "tab".
        var mode = RecipeDraft.String(root["scope"]?["mode"]); if (mode.Length == 0) mode = "tab";
        TextDisabled("Folder binding"); ImGui.SetNextItemWidth(-1);
        if (BeginCombo("##recipe-scope", Label(mode)))
        {
            foreach (var choice in new[] { "tab", "selection", "root", "fixed" })
            {
                // Each selection replaces the whole scope object. Only "fixed" gets a folder,
                // taken from MapFocusFolder() at the moment of choosing, which later entries can
                // edit.
                if (ImGui.Selectable(Label(choice), choice == mode)) d.Change(r =>
                    r["scope"] = choice == "fixed" ? new JsonObject { ["mode"] = choice, ["folder"] = MapFocusFolder() } : new JsonObject { ["mode"] = choice });
                Record("recipe.editor.scope." + choice);
            }
            EndCombo();
        }
        Record("recipe.editor.scope.mode");
        Tip("Travels with Copy recipe and MCP. A selected file supplies its parent folder; with no suitable selection it uses the tab's folder. Recipes use existing metadata and never start a scan.");
        // The folder field appears only in fixed mode and edits the folder inside the scope
        // object.
        if (root["scope"] is JsonObject body && RecipeDraft.String(body["mode"]) == "fixed") EditorText(d, body, "folder", "Absolute folder", 32768, "recipe.editor.scope.folder");
    }
    private void EditorText(RecipeDraft d, JsonObject body, string key, string label, int limit, string record = "")
    {
        TextDisabled(label);
        var value = RecipeDraft.String(body[key]);
        ImGui.SetNextItemWidth(-1);
        // The buffer size is the larger of the limit and the current length plus one for ImGui's
        // terminator, so a stored value longer than the limit is not cut. A 60-character title
        // with limit 49 gets a buffer of 61.
        if (InputText("##" + key, ref value, (uint)Math.Max(limit, value.Length + 1), ImGuiInputTextFlags.None))
            d.Change(_ => body[key] = value);
        // A folder field being typed into counts as the folder picker being open.
        if (key == "folder" && ImGui.IsItemActive()) folderPickerFrame = ImGui.GetFrameCount();
        if (record.Length > 0) Record(record);
    }
    private static string EditorSourceName(string name) => name switch
    {
        "scan" => "Scanned files and folders",
        "programs" => "Programs",
        "connections" => "Connections",
        "performance" => "Performance",
        "files" => "File activity",
        "log" => "Log events",
        "ports" => "Open ports",
        "countries" => "Today's countries",
        "first_contacts" => "First contacts",
        _ => name
    };
    private void EditorChoice(RecipeDraft d, JsonObject body, string key, string label, IEnumerable<string> choices, string record = "", bool optional = false, Func<string, string>? display = null)
    {
        TextDisabled(label); var value = RecipeDraft.String(body[key]); ImGui.SetNextItemWidth(-1);
        // The preview shows the current value through display when one is given. When the value is
        // empty it shows the default label for optional keys and "Choose…" otherwise.
        if (BeginCombo("##" + key, value.Length > 0 ? display?.Invoke(value) ?? value : optional ? "First column (default)" : "Choose…"))
        {
            // For optional keys the default entry removes the key rather than storing an empty
            // string.
            if (optional && ImGui.Selectable("First column (default)", value.Length == 0)) d.Change(_ => body.Remove(key));
            foreach (var choice in choices)
            {
                if (ImGui.Selectable(display?.Invoke(choice) ?? choice, value == choice)) d.Change(_ => body[key] = choice);
                if (record.Length > 0) Record(record + "." + choice);
            }
            EndCombo();
        }
        if (record.Length > 0) Record(record);
    }

    private void EditorOptionalNumber(RecipeDraft d, JsonObject body, string key, string label, string record)
    {
        TextDisabled(label);
        var value = RecipeDraft.String(body[key]); ImGui.SetNextItemWidth(-1);
        if (InputText("##" + key, ref value, 128, ImGuiInputTextFlags.None)) d.Change(_ =>
        {
            // The text is stored as a string, not parsed, so unit suffixes survive. A blank or
            // whitespace entry removes the key.
            if (string.IsNullOrWhiteSpace(value)) body.Remove(key); else body[key] = value;
        });
        Record(record);
        Tip("Accepts the same units as filters: 70, 80%, 5 MB or 2 MB/s. Leave blank for no fixed setting.");
    }

    private void DrawRecipeStep(RecipeEditor e, int index, JsonObject step)
    {
        var draft = e.Draft;
        var pair = step.First();
        // Only columns produced before this step are offered, so a step cannot refer to a column a
        // later step creates.
        var columns = draft.Before(index).Columns;
        var id = "recipe.editor." + index;
        // The row count is stored as a JSON number when it parses as an int, and otherwise as the
        // raw text. Typing "25" stores 25, while "25x" stays a string.
        if (pair.Key == "top") { TextDisabled("Number of rows (1–1,000)"); var amount = RecipeDraft.String(pair.Value); ImGui.SetNextItemWidth(-1); if (InputText("##top", ref amount, 16, ImGuiInputTextFlags.None)) draft.Change(_ => step["top"] = int.TryParse(amount, out var n) ? JsonValue.Create(n) : amount); Record(id + ".top"); return; }
        // A columns step holds an array rather than an object, so it is handled before the object
        // check below.
        if (pair.Key == "columns" && pair.Value is JsonArray chosen) { DrawRecipeColumns(draft, chosen, columns, id); return; }
        // Any other step kind whose value is not an object gets no editor.
        if (pair.Value is not JsonObject body) return;

        switch (pair.Key)
        {
            case "where": DrawRecipeWhere(draft, body, columns, id); break;
            case "group": DrawRecipeGroup(draft, body, columns, id); break;
            case "compute":
                EditorText(draft, body, "name", "New column name", 33, id + ".name");
                EditorText(draft, body, "formula", "Formula", QueryBufferSize, id + ".formula");
                DrawFormulaHelpers(draft, body, columns, id);
                TextDisabled("Unit (number results only; blank is a plain number)"); var unit = RecipeDraft.String(body["unit"]); ImGui.SetNextItemWidth(-1);
                if (BeginCombo("##unit", unit.Length == 0 ? "Plain number / text / time" : unit))
                {
                    if (ImGui.Selectable("Plain number / text / time", unit.Length == 0)) draft.Change(_ => body.Remove("unit"));
                    // Picking a unit stores its name, and the plain entry above removes the key so
                    // the result has no unit.
                    foreach (var name in RecipeVocabulary.UnitNames) if (ImGui.Selectable(name, unit == name)) draft.Change(_ => body["unit"] = name);
                    EndCombo();
                }
                Record(id + ".unit");
                break;
            case "sort":
                EditorChoice(draft, body, "by", "Column", columns.Select(c => c.Name), id + ".by");
                var descending = RecipeDraft.Bool(body["descending"]);
                // The flag is written only when the checkbox changes. An absent key is read
                // through RecipeDraft.Bool.
                if (Checkbox("Largest / Z first", ref descending)) draft.Change(_ => body["descending"] = descending);
                Record(id + ".descending");
                break;
        }
    }

    private void DrawRecipeWhere(RecipeDraft d, JsonObject body, RecipeColumn[] columns, string id)
    {
        EditorChoice(d, body, "column", "Column", columns.Select(c => c.Name), id + ".column");
        // The descriptor is null when no column is chosen or the name is not among the earlier
        // columns.
        var descriptor = columns.FirstOrDefault(c => c.Name == RecipeDraft.String(body["column"]));
        // The operator is the first key of the condition object that matches a known operator
        // name. An empty result means none is set yet.
        var op = body.Select(p => p.Key).FirstOrDefault(k => RecipeVocabulary.Operators.Any(o => o.Name == k)) ?? "";
        TextDisabled("Condition"); ImGui.SetNextItemWidth(-1);
        if (BeginCombo("##operator", op.Length > 0 ? op : "Choose…"))
        {
            foreach (var choice in RecipeVocabulary.Operators)
            {
                // Type-specific operators are offered only for a matching column. With no
                // descriptor, only the operators in the default branch can be chosen.
                var available = choice.Name switch
                {
                    "at_least" or "at_most" => descriptor?.Type == RecipeType.Number,
                    "contains" => descriptor is { Textual: true },
                    "under" => descriptor?.Type == RecipeType.Path,
                    "within" or "older_than" => descriptor?.Type == RecipeType.Time,
                    _ => true
                };
                // Reselecting the current operator does nothing, so its value is not reset.
                if (available && ImGui.Selectable(choice.Name, op == choice.Name) && op != choice.Name)
                {
                    d.Change(_ =>
                    {
                        // All operator keys are removed first so the condition holds exactly one.
                        // The new one then gets its starting value: true for known, "5 min" for
                        // within and older_than, and an empty string otherwise.
                        foreach (var o in RecipeVocabulary.Operators) body.Remove(o.Name);
                        body[choice.Name] = choice.Name == "known" ? true : choice.Name is "within" or "older_than" ? "5 min" : "";
                    });
                    op = choice.Name;
                }
                Tip(choice.Help); // Hover previews syntax/semantics without selecting.
            }
            EndCombo();
        }
        Record(id + ".operator");
        if (op == "known")
        {
            var value = RecipeDraft.Bool(body[op]);
            if (Checkbox("Value is known", ref value)) d.Change(_ => body[op] = value);
            Record(id + ".known");
        }
        else if (op.Length > 0)
        {
            // An array value means the condition matches any of several entries, each edited as
            // its own row.
            if (body[op] is JsonArray values)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    ImGui.PushID(i);
                    var value = RecipeDraft.String(values[i]);
                    // The index is copied because the lambda closes over the single shared
                    // for-loop variable. The copy keeps this row's index even if Change runs the
                    // lambda later.
                    int captured = i;
                    ImGui.SetNextItemWidth(Math.Max(S(60), ImGui.GetContentRegionAvail().X - S(38)));
                    if (InputText("##value", ref value, 8193, ImGuiInputTextFlags.None))
                        d.Change(_ => values[captured] = value);
                    Record(id + ".value." + i); ImGui.SameLine(); var remove = SmallButton("×"); ImGui.PopID();
                    // The loop breaks after a removal because the later indices shift.
                    if (remove) { d.Change(_ => values.RemoveAt(captured)); break; }
                }
                // Adding values is disabled once 32 entries exist.
                ImGui.BeginDisabled(values.Count >= 32);
                if (SmallButton("Add value")) d.Change(_ => values.Add(""));
                ImGui.EndDisabled();
            }
            else
            {
                EditorText(d, body, op, "Value", 8193, id + ".value");
                if (op == "equals" && SmallButton("Match any of several values"))
                    d.Change(_ => body[op] = new JsonArray(body[op]?.DeepClone(), ""));
            }
        }
        // The not flag sits beside the operator key in the same object and inverts whichever
        // operator is set.
        var invert = RecipeDraft.Bool(body["not"]);
        if (Checkbox("Invert this condition", ref invert)) d.Change(_ => body["not"] = invert);
        Record(id + ".not");
        TextDisabled("Unknown values match only a test for unknown, inverted or not.");
    }
}
