/*
 * Small objects bound to one edit each, changing a recipe draft's JSON in place: the "by" array of
 * grouping columns, the "add" object mapping aggregate names to "count" or "op column", the shown
 * columns array, and the formula text. The JsonObject argument of their edit methods is ignored;
 * each edits the captured array or object directly, except FormulaEdit, which goes through the
 * draft's Change. ByAt and ShownAt keep an index captured when drawn, so the array must not change
 * before they run. SearchDatesChange sends a search-dates setting to the index service on a worker
 * and stores the reply's state.
 */
using System.Numerics;
using System.Text.Json.Nodes;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    sealed class GroupEdit
    {
        public JsonArray by;
        public RecipeColumn[] available;
        public JsonObject add;

        internal bool Unused(RecipeColumn c)
        {
            // A column counts as unused when no "by" entry has its name.
            return !by.Any(n => RecipeDraft.String(n) == c.Name);
        }

        /// <summary>
        /// Appends the first available column whether or not it is already grouped; available must
        /// not be empty, because index 0 is read.
        /// </summary>
        internal void AddBy(JsonObject a)
        {
            by.Add(available[0].Name);
        }

        internal void AddTotal(JsonObject a)
        {
            // Adds a "count" aggregate whose name is "total" made unique against existing
            // aggregate names and grouping columns.
            add[RecipeDraft.Unique(add.Select(p => p.Key).Concat(by.Select(RecipeDraft.String)), "total")] = "count";
        }
    }

    sealed class ByAt
    {
        public int at;
        public GroupEdit group;

        internal void Remove(JsonObject a)
        {
            group.by.RemoveAt(at);
        }
    }

    sealed class ByChoice
    {
        public RecipeColumn c;
        public ByAt slot;

        internal void Set(JsonObject a)
        {
            slot.group.by[slot.at] = c.Name;
        }
    }

    sealed class AggregateEdit
    {
        public string name;
        public string renamed;
        public string column;
        public string op;
        public GroupEdit group;
        public Func<RecipeColumn, bool> fitsColumn;

        internal void Rename(JsonObject a)
        {
            // Renames the aggregate's key from name to renamed in the "add" object.
            RecipeDraft.Rename(group.add, name, renamed);
        }

        internal bool Fits(RecipeColumn c)
        {
            // distinct fits a column of any type; every other op needs a Number column.
            return op == "distinct" || c.Type == RecipeType.Number;
        }

        internal void Remove(JsonObject a)
        {
            group.add.Remove(name);
        }
    }

    sealed class AggregateOp
    {
        public RecipeVocabulary.Item choice;
        public AggregateEdit aggregate;

        internal bool IsCurrent(RecipeColumn c)
        {
            // The column is current only if it is the selected one and still fits the chosen op.
            return c.Name == aggregate.column && (choice.Name == "distinct" || c.Type == RecipeType.Number);
        }

        internal bool Fits(RecipeColumn c)
        {
            return choice.Name == "distinct" || c.Type == RecipeType.Number;
        }
    }

    sealed class AggregateOpPick
    {
        public string picked;
        public AggregateOp chosen;

        internal void Set(JsonObject a)
        {
            // count is stored alone; other ops are stored as "op column", e.g. "sum size".
            chosen.aggregate.group.add[chosen.aggregate.name] = chosen.choice.Name == "count" ? (JsonNode)"count" : $"{chosen.choice.Name} {picked}";
        }
    }

    sealed class AggregateColumn
    {
        public RecipeColumn c;
        public AggregateEdit aggregate;

        internal void Set(JsonObject a)
        {
            // Keeps the op and replaces the column: op "max" with column "age" gives "max age".
            aggregate.group.add[aggregate.name] = $"{aggregate.op} {c.Name}";
        }
    }

    sealed class ShownEdit
    {
        public JsonArray shown;
        public Func<RecipeColumn, bool> unusedColumn;

        internal bool Unused(RecipeColumn c)
        {
            // A shown entry is either a plain column name or an object with a "column" field; both
            // forms are compared by column name.
            return !shown.Any(n => (n is JsonObject o ? RecipeDraft.String(o["column"]) : RecipeDraft.String(n)) == c.Name);
        }
    }

    sealed class ShownAt
    {
        public int at;
        public string label;
        public string column;
        public bool up;
        public ShownEdit edit;

        internal void Relabel(JsonObject a)
        {
            // An empty label stores the bare column name; otherwise an object such as
            // {"column":"size","label":"Size"}.
            edit.shown[at] = label.Length == 0 ? JsonValue.Create(column)
                : new JsonObject { ["column"] = column, ["label"] = label };
        }

        internal void Remove(JsonObject a)
        {
            edit.shown.RemoveAt(at);
        }

        internal void Move(JsonObject a)
        {
            // Moving up needs at > 0 and moving down needs at < Count-1, or Insert is out of
            // range; e.g. [a,b,c] with at 0 moving down gives [b,a,c].
            var node = edit.shown[at];
            edit.shown.RemoveAt(at);
            edit.shown.Insert(up ? at - 1 : at + 1, node);
        }
    }

    sealed class ShownAdd
    {
        public RecipeColumn c;
        public ShownEdit edit;

        internal void Add(JsonObject a)
        {
            edit.shown.Add(c.Name);
        }
    }

    sealed class FormulaEdit
    {
        public JsonObject body;
        public RecipeDraft d;
        public CompactUi ui;

        internal void Append(string token)
        {
            var current = RecipeDraft.String(body["formula"]);
            // A space is added only between non-empty text without a trailing space and the token;
            // e.g. "a +" and "b" give "a + b".
            var next = current + (current.Length > 0 && !current.EndsWith(' ') ? " " : "") + token;
            // The 256-character limit applies to the combined text; longer text is rejected with a
            // message and the formula stays as it was.
            if (next.Length <= 256) d.Change(_ => body["formula"] = next);
            else ui.session.ReportMessage($"A formula is at most {256} characters.");
        }
    }

    sealed partial class SearchDatesChange
    {
        public bool enabled;
        public CompactUi ui;
        public Func<IndexReply> send;

        internal async Task ApplyAsync()
        {
            // The send delegate is cached in the field and run on a worker thread.
            var reply = await Task.Run(send ??= Send);
            ui.indexStatus = reply.State;
            // A reply with an error code is a failure; its state says what went wrong.
            ui.indexFailure = reply.ErrorCode.Length == 0 ? null : reply.State;
        }

        internal IndexReply Send()
        {
            return IndexClient.SetSearchDates(enabled, ListFileLimit);
        }
    }
}
