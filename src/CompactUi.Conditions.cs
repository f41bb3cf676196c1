/*
 * Draws one panel's conditions popup, where clauses on fields such as size or age are listed,
 * removed and added beside the filter text. The chosen field, operator and exclude setting are
 * kept in fields between frames. A pending request opens the popup once and clears the typed
 * value. Each change goes through SetPanelFilter with a new clause array built from the filter
 * passed in.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

// A panel's conditions: clauses on size, age, country, owner and the rest, beside its filter text.
public sealed partial class CompactUi
{
    /// <summary>
    /// These choices outlive the frame, so the add row keeps the last field, operator and "not"
    /// between clauses; only the typed value is cleared after an add.
    /// </summary>
    FilterField conditionField = FilterField.Size;
    FilterOperator conditionOperator = FilterOperator.GreaterOrEqual;
    bool conditionExclude;

    /// <summary>The conditions popup of one panel: its clauses, each removable, and a row that adds one.</summary>
    void DrawConditions(PanelState p, FilterQuery filter)
    {
        if (conditionsRequested)
        {
            conditionsRequested = false;
            clauseValue = "";
            var fields = ConditionFields(p);
            // A field left over from another panel's choices falls back to this panel's first
            // field.
            if (Array.IndexOf(fields, conditionField) < 0) conditionField = fields[0];
            ImGui.OpenPopup("conditions." + p.Id);
        }
        UiFonts.Push(UiFonts.Body);
        if (!ImGui.BeginPopup("conditions." + p.Id))
        {
            // The font pushed above is popped on this path too, so the font stack stays balanced.
            ImGui.PopFont();
            // A popup closed by a click outside ends the editing for this panel.
            if (!ImGui.IsPopupOpen("conditions." + p.Id)) conditionsFor = "";
            return;
        }
        TextDisabled("Conditions · every one must hold", false);
        ImGui.BeginDisabled(Frozen);
        for (int i = 0; i < filter.Clauses.Length; i++)
        {
            var clause = filter.Clauses[i];
            ImGui.PushID("clause" + i);
            if (SmallButton("×"))
            {
                // Removing a clause leaves the rest of this loop working on a stale array, so the
                // ID is popped and the loop stops; the shortened list draws next frame.
                SetPanelFilter(p, filter with { Clauses = filter.Clauses.Where((_, at) => at != i).ToArray() });
                ImGui.PopID();
                break;
            }
            Record("conditions.remove." + p.Id + "." + i);
            ImGui.SameLine();
            ImGui.AlignTextToFramePadding();
            Text($"{(clause.Exclude ? "not " : "")}{clause.Field} {OperatorWords(clause.Operator)} {string.Join(" | ", clause.Values)}");
            ImGui.PopID();
        }
        if (filter.Clauses.Length != 0) Separator();
        var choices = ConditionFields(p);
        int field = Math.Max(0, Array.IndexOf(choices, conditionField));
        ImGui.SetNextItemWidth(S(120));
        // ImGui's combo takes its items as one string, each item ended by a zero character.
        if (Combo("##condition-field", ref field, string.Join('\0', choices.Select(c => c.ToString())) + "\0")) conditionField = choices[field];
        Record("conditions.field." + p.Id);
        ImGui.SameLine();
        var operators = Enum.GetValues<FilterOperator>();
        int op = Math.Max(0, Array.IndexOf(operators, conditionOperator));
        ImGui.SetNextItemWidth(S(90));
        if (Combo("##condition-operator", ref op, string.Join('\0', operators.Select(OperatorWords)) + "\0")) conditionOperator = operators[op];
        Record("conditions.operator." + p.Id);
        ImGui.SameLine();
        ImGui.SetNextItemWidth(S(140));
        bool enter = InputTextWithHint("##condition-value", "value, or a | b", ref clauseValue, 256, InputTextFlags.EnterReturnsTrue);
        Record("conditions.value." + p.Id);
        Tip("Numbers take units (10 MB, 2 h); dates take 2024-05-01 or 7 d for seven days ago. Several values joined with | mean any of them.");
        Checkbox("not", ref conditionExclude);
        ImGui.SameLine();
        // For example, "10 MB | | 2 h" gives two values, "10 MB" and "2 h"; empty parts are
        // dropped.
        var values = clauseValue.Split('|').Select(v => v.Trim()).Where(v => v.Length > 0).ToArray();
        ImGui.BeginDisabled(values.Length == 0 || filter.Clauses.Length >= 24);
        // The Enter path repeats the value and 24-clause checks, since the disabled block covers
        // only the button, not the input above it.
        if (Button("Add") || enter && values.Length > 0 && filter.Clauses.Length < 24)
        {
            SetPanelFilter(p, filter with { Clauses = [.. filter.Clauses, new FilterClause(conditionField, conditionOperator, values, conditionExclude)] });
            clauseValue = "";
        }
        ImGui.EndDisabled();
        Record("conditions.add." + p.Id);
        ImGui.EndDisabled();
        EndPopup();
        ImGui.PopFont();
    }
}
