/*
 * Draws the recipe editor's form controls. Each control sends its edit through the draft's Change
 * callback instead of writing to the JSON it reads; the one exception is creating a missing "add"
 * object. DrawRecipeGroup edits the "by" list and the "add" map of named aggregate expressions.
 * DrawRecipeColumns edits the ordered "shown" list, and DrawFormulaHelpers appends text to the
 * "let" or "filter" expression. DrawRecipePreview shows parse problems or a live preview, and
 * reports figures only from a cached preview state whose text matches the current draft.
 */
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
  /// <summary>
  /// Draws nothing when "by" is not a JSON array. The add controls are disabled or ignored once
  /// groupings plus totals, or shown columns, reach 24.
  /// </summary>
  void DrawRecipeGroup(RecipeDraft d, System.Text.Json.Nodes.JsonObject body, RecipeColumn[] columns, string id)
  {
    if (body["by"] is not System.Text.Json.Nodes.JsonArray by) return;
    for (int i = 0; i < by.Count; i++)
    {
      ImGui.PushID(i);
      // The index is copied because the lambdas passed to Change capture variables, and the for
      // loop's i is a single variable that keeps changing.
      int at = i;
      string current = RecipeDraft.String(by[i]);
      TextDisabled("Group by");
      ImGui.SetNextItemWidth(System.Math.Max(S(60), ImGui.GetContentRegionAvail().X - S(38)));
      if (BeginCombo("##group-by", current))
      {
        foreach (RecipeColumn c in columns)
          if (ImGui.Selectable(c.Name, c.Name == current))
            d.Change(j => j["by"]![at] = c.Name);
        EndCombo();
      }
      Record(id + ".by." + i);
      ImGui.SameLine(); bool remove = SmallButton("×");
      ImGui.PopID();
      // PopID has already run, so the ID stack stays balanced when the loop stops after a removal.
      if (remove) { d.Change(j => j["by"]!.AsArray().RemoveAt(at)); break; }
    }
    if (by.Count == 0)
      TextDisabled("No grouping: one row of totals.");
    // Lists the columns not yet used for grouping. "Add grouping" appends the first of them, so
    // with columns A, B and C where A is grouped, it adds B.
    RecipeColumn[] available = columns.Where(c => !by.Any(o => RecipeDraft.String(o) == c.Name)).ToArray();
    ImGui.BeginDisabled(available.Length == 0 || by.Count >= 24);
    if (SmallButton("Add grouping")) d.Change(j => j["by"]!.AsArray().Add(available[0].Name));
    Record(id + ".add-group"); ImGui.EndDisabled();
    // A missing or non-object "add" is replaced directly on body, outside Change, so the loop
    // below always has an object to walk.
    if (body["add"] is not System.Text.Json.Nodes.JsonObject add)
    { add = new(); body["add"] = add; }
    int row = 0;
    // Walks a copy of the pairs, so the rows drawn this frame stay fixed even when a change alters
    // add.
    foreach (var pair in add.ToArray())
    {
      ImGui.PushID("aggregate" + row);
      string oldName = pair.Key;
      string expression = RecipeDraft.String(pair.Value);
      string name = oldName;
      TextDisabled("New column");
      ImGui.SetNextItemWidth(-1);
      // Renames only to a name not already in add. Typing another existing name reports a message
      // instead, and an unchanged name does neither. The buffer size is at least 33 and never
      // smaller than the current name plus one.
      if (InputText("##name", ref name, (uint)System.Math.Max(33, name.Length + 1)))
      {
        if (!add.ContainsKey(name))
        {
          d.Change(j => j["add"]!.AsObject().Rename(oldName, name));
          // Later edits in this row use the new name as their key.
          oldName = name;
        }
        else if (name != oldName)
          session.ReportMessage("That total already has a column with this name.");
      }
      Record(id + ".aggregate." + row + ".name");
      // The expression has the form "op column": "sum Size" gives op "sum" and column "Size". An
      // empty expression falls back to op "count" and column "".
      string[] tokens = expression.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
      string op = tokens.FirstOrDefault() ?? "count", column = tokens.ElementAtOrDefault(1) ?? "";
      TextDisabled("Aggregate");
      ImGui.SetNextItemWidth(-1);
      if (BeginCombo("##aggregate", op))
      {
        foreach (var choice in RecipeVocabulary.Aggregates)
        {
          if (ImGui.Selectable(choice.Name, choice.Name == op))
          {
            // Switching aggregate preselects the first numeric column, or else the first column.
            // With Name (text) and Size (numeric), choosing "sum" writes "sum Size", and "count"
            // always writes a bare "count".
            string? picked = columns.FirstOrDefault(c => RecipeVocabulary.Numeric(c.Type))?.Name
              ?? columns.FirstOrDefault()?.Name;
            d.Change(j => j["add"]!.AsObject()[oldName] = choice.Name is "count" ? "count"
              : choice.Name + " " + (picked ?? ""));
          }
          Tip(choice.Help);
        }
        EndCombo();
      }
      // "count" takes no column. "distinct" may use any column, and the other aggregates only
      // numeric ones.
      if (op != "count")
      {
        TextDisabled("Of column");
        ImGui.SetNextItemWidth(-1);
        if (BeginCombo("##aggregate-column", column))
        {
          foreach (RecipeColumn c in columns.Where(c => op is "distinct" || RecipeVocabulary.Numeric(c.Type)))
            if (ImGui.Selectable(c.Name, c.Name == column))
              d.Change(j => j["add"]![oldName] = op + " " + c.Name);
          EndCombo();
        }
      }
      bool removeAggregate = SmallButton("Remove total");
      Record(id + ".aggregate." + row + ".remove"); ImGui.PopID();
      // PopID has already run; a removal ends the loop for this frame.
      if (removeAggregate)
      { d.Change(j => j["add"]!.AsObject().Remove(oldName)); break; }
      row++;
    }
    // Groupings and totals share a single cap of 24.
    ImGui.BeginDisabled(add.Count + by.Count >= 24);
    if (SmallButton("Add total"))
    d.Change(j => { var o = j["add"]!.AsObject(); string n = "total"; for (int k = 1; o.ContainsKey(n); n = "total" + ++k) { } o[n] = "count"; });
    Record(id + ".add-total"); ImGui.EndDisabled();
  }
  /// <summary>
  /// Each entry of shown is either a plain column-name string or an object with "column" and an
  /// optional "label".
  /// </summary>
  void DrawRecipeColumns(RecipeDraft d, System.Text.Json.Nodes.JsonArray shown, RecipeColumn[] columns, string id)
  {
    for (int i = 0; i < shown.Count; i++)
    {
      ImGui.PushID(i);
      int at = i;
      string column = shown[i] is System.Text.Json.Nodes.JsonObject o ? RecipeDraft.String(o["column"]) : RecipeDraft.String(shown[i]);
      Text(column);
      string label = shown[i] is System.Text.Json.Nodes.JsonObject o2 ? RecipeDraft.String(o2["label"]) : "";
      TextDisabled("Label (blank = column name)"); ImGui.SetNextItemWidth(-1);
      // Editing a label turns a string entry into an object holding its column name. Clearing the
      // label removes the key rather than storing an empty string.
      if (InputText("##label", ref label, (uint)System.Math.Max(33, label.Length + 1)))
        d.Change(j => { var o = j["shown"]![at] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject { ["column"] = RecipeDraft.String(j["shown"]![at]) };
          if (label.Length == 0) o.Remove("label"); else o["label"] = label; j["shown"]![at] = o; });
      Record(id + ".label." + i);
      // Up is disabled on the first row and down on the last, so the target index at-1 or at+1
      // stays in range.
      ImGui.BeginDisabled(i == 0); bool up = SmallButton("↑"); ImGui.EndDisabled();
      ImGui.SameLine(); ImGui.BeginDisabled(i == shown.Count - 1); bool down = SmallButton("↓"); ImGui.EndDisabled();
      ImGui.SameLine(); bool remove = SmallButton("×"); ImGui.PopID();
      if (remove) { d.Change(j => j["shown"]!.AsArray().RemoveAt(at)); break; }
      // Moves an entry by removing it and inserting a deep copy at the neighbouring index, then
      // stops the loop for this frame.
      if (up || down) { d.Change(j => { var item = j["shown"]![at]!.DeepClone(); j["shown"]!.AsArray().RemoveAt(at); j["shown"]!.AsArray().Insert(up ? at - 1 : at + 1, item); }); break; }
    }
    TextDisabled("Add a column"); ImGui.SetNextItemWidth(-1);
    // Offers only columns not already shown, matching object entries by "column" and string
    // entries by value. A pick is ignored once 24 columns are shown.
    if (BeginCombo("##add-column", "Choose…")) { foreach (RecipeColumn c in columns.Where(c => !shown.Any(o => RecipeDraft.String((o as System.Text.Json.Nodes.JsonObject)?["column"] ?? o) == c.Name)))
      if (ImGui.Selectable(c.Name) && shown.Count < 24) d.Change(j => j["shown"]!.AsArray().Add(c.Name)); EndCombo(); }
    Record(id + ".add-column");
  }
  /// <summary>
  /// Both combos append to the formula through Append. The function combo shares the column combo's
  /// line only when more than S(330) of width remains.
  /// </summary>
  void DrawFormulaHelpers(RecipeDraft d,System.Text.Json.Nodes.JsonObject body,RecipeColumn[] columns,string id)
  {
    ImGui.SetNextItemWidth(System.Math.Min(S(155),ImGui.GetContentRegionAvail().X));
    if(BeginCombo("##insert-column","Insert column…")){foreach(RecipeColumn c in columns)if(ImGui.Selectable(c.Name))Append(c.Name);EndCombo();}Record(id+".insert-column");Tip("Appends a column name to the formula; only columns from earlier steps are offered.");
    if(ImGui.GetContentRegionAvail().X>S(330))ImGui.SameLine();ImGui.SetNextItemWidth(System.Math.Min(S(155),ImGui.GetContentRegionAvail().X));
    if(BeginCombo("##insert-function","Insert function…")){foreach(string s in EditorFunctions)if(ImGui.Selectable(s))Append(s+"(");EndCombo();}Record(id+".insert-function");Tip("Appends the function and an opening parenthesis. Fill in its arguments in the formula.");
    if(CollapsingHeader("Formula reference")){TextWrapped("Arithmetic: + − * /. Comparisons: = != < <= > >=. Conditions: and, or, not. Sizes: 512 MB, 1GB. Text uses quotes.");foreach(var f in RecipeFormula.Functions)TextWrapped(f.Name+": "+f.Help);}
    // Appends to "let" when it has text and otherwise to "filter", adding a space unless the
    // target is empty. For example, "Size >" plus "Name" becomes "Size > Name".
    void Append(string text){string key=RecipeDraft.String(body["let"]).Length==0?"filter":"let";string old=RecipeDraft.String(body[key]);d.Change(j=>j[key]=old.Length==0?text:old+" "+text);}
  }
  void DrawRecipePreview(RecipeEditor e)
  {
    Section("preview");
    // Anything other than a clean parse lists each problem, or nothing when there is no parse yet,
    // and returns before the preview is drawn.
    if(e.Draft.Parsed is not {Clean:true}){ImGui.PushTextWrapPos();foreach(RecipeProblem p in e.Draft.Parsed?.Problems??[])TextColored(Palette.Warn,p.Where+": "+p.Message);ImGui.PopTextWrapPos();TextDisabled("Fix the problems to preview and apply this recipe.");return;}
    e.Preview.Recipe=e.Draft.Text;
    ImGui.BeginChild("recipe-preview",new(0,S(280)),ImGuiChildFlags.Borders);DrawCustomPanel(e.Preview);ImGui.EndChild();
    // Figures appear only when the cached preview state was computed from exactly the current
    // draft text, so a result from an older edit is never reported. Without a Total, the line
    // shows scan coverage instead of row counts.
    if(recipeStates.TryGetValue(RecipePreviewId,out RecipeState? s)&&s.Text==e.Draft.Text&&s.Result is {} r)
    {TextDisabled(r.Total is {} total?$"{r.Table.Rows.Length:N0} shown · {total:N0} rows after the steps":"Scan data "+r.Coverage?.Availability);if(s.Milliseconds>20)TextDisabled($"{s.Milliseconds:0} ms, so refreshed less often.");if(e.Pinned&&e.Draft.ViewKind=="readout")TextDisabled("Status bar: the first tile, grey while unknown, warm at the threshold.");}
    if(Frozen)TextDisabled("Tab paused: the preview holds its first result.");
  }
  /// <summary>
  /// True only when the cached preview matches the current draft text and its result lists at least
  /// one problem. A missing result or problem list counts as false.
  /// </summary>
  bool RecipeEditorPreviewHasProblems(RecipeEditor e)=>recipeStates.TryGetValue(RecipePreviewId,out RecipeState? s)&&s.Text==e.Draft.Text&&s.Result?.Problems?.Length>0;
}
