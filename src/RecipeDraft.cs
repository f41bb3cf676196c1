/*
 * Keeps an editable recipe as both raw text and, when its shape passes the Buildable checks, a
 * mutable JSON DOM. Load parses the text with size and depth limits and keeps the DOM only if
 * Buildable accepts it. When the DOM is rejected, Document stays null and every edit does nothing,
 * but Parsed still follows the text. Every edit goes through Change, which rewrites Text from the
 * DOM; Refresh then re-parses it, clears the prefix cache and bumps Revision. Before parses only
 * the first N steps, so Add and SetView can choose defaults from the columns available at that
 * point.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariVo;

// Scope > Steps > View; Add inserts a row already bound — nothing can be half-written.
public sealed class RecipeDraft
{
    /// <summary>
    /// Used by the constructor when given an empty string: a table view with no steps, so the DOM
    /// is buildable and editable.
    /// </summary>
    public const string Empty =
        "{\"recipe\":1,\"title\":\"Custom panel\",\"source\":\"programs\",\"steps\":[],\"view\":{\"table\":{}}}";
    public string Text { get; private set; }
    public JsonObject Document { get; private set; }
    public int Revision { get; private set; }
    public RecipeParser.Parsed Parsed { get; private set; }
    public JsonArray Steps => Document?["steps"] as JsonArray;
    public string Source => String(Document?["source"]);
    /// <summary>
    /// Takes the single key of the view object; with no DOM it falls back to the parsed recipe's
    /// view kind, or "" when that has none.
    /// </summary>
    public string ViewKind => (Document?["view"] as JsonObject)?.FirstOrDefault().Key ?? Parsed.Recipe?.View.Kind ?? "";
    public JsonObject View => (Document?["view"] as JsonObject)?[ViewKind] as JsonObject;
    // Memoized per step count; cleared on every edit.
    readonly Dictionary<int, RecipeParser.Parsed> prefixes = [];

    public RecipeDraft(string text)
    {
        Text = "";
        Parsed = RecipeParser.Parse("");
        Load(text.Length == 0 ? Empty : text);
    }

    public void Load(string text)
    {
        Text = text;
        Document = null;
        // Bound the DOM too.
        if (text.Length <= 8192) try
        {
            var root = JsonNode.Parse(text, null,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 16 });
            if (root is JsonObject o && Buildable(o))
            {
                // A file that omits the list is buildable, but kind alone never
                // creates it — Add must not dereference a null array.
                o["steps"] ??= new JsonArray();
                Document = o;
            }
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) { }
        // Runs even when the DOM was rejected, so Parsed and Revision still track the loaded text.
        Refresh();
    }

    // Every edit writes canonical text, so there is exactly one writer here.
    public void Change(Action<JsonObject> edit)
    {
        if (Document is not { } root) return;
        edit(root);
        // Text is rebuilt from the DOM, so comments and trailing commas from loaded text are
        // dropped after the first edit.
        Text = root.ToJsonString();
        Refresh();
    }

    void Refresh()
    {
        Parsed = RecipeParser.Parse(Text);
        prefixes.Clear();
        Revision++;
    }

    /// <summary>
    /// Builds a table-view recipe from source, scope and the first index steps, then caches its
    /// parse until the next Refresh; an index past the end takes every step.
    /// </summary>
    public RecipeParser.Parsed Before(int index)
    {
        if (prefixes.TryGetValue(index, out var cached)) return cached;
        var prefix = new JsonObject
        {
            ["source"] = Source,
            ["steps"] = new JsonArray((Steps?.Take(index)
                .Select(s => s?.DeepClone()).ToArray()) ?? []),
            ["view"] = new JsonObject { ["table"] = new JsonObject() }
        };
        // Steps after the cut may rely on scoped columns — keep the context.
        if (Document?["scope"] is { } scope) prefix["scope"] = scope.DeepClone();
        return prefixes[index] = RecipeParser.Parse(prefix.ToJsonString());
    }

    public bool Add(string kind)
    {
        // The cap of 16 matches Buildable's limit, so the rewritten text still loads as editable.
        if (Steps is not { } steps || steps.Count >= 16) return false;
        // Reads the columns produced after the last existing step, which are the ones the new step
        // will see.
        var before = Before(steps.Count).Columns;
        var first = before.FirstOrDefault()?.Name ?? "";
        // Falls back to the first column when none is numeric, and to "" when there are no
        // columns.
        var numeric = before.FirstOrDefault(c => c.Type == RecipeType.Number)?.Name ?? first;
        var node = kind switch
        {
            "where" => new JsonObject { ["column"] = first, ["known"] = true },
            "group" => new JsonObject
            {
                ["by"] = new JsonArray(first),
                ["add"] = new JsonObject { ["total"] = "count" }
            },
            "sort" => new JsonObject { ["by"] = numeric, ["descending"] = true },
            "top" => (JsonNode)10,
            "compute" => new JsonObject { ["name"] = Unique(before.Select(c => c.Name), "calculated"), ["formula"] = numeric },
            "columns" => new JsonArray(before.Select(c => (JsonNode)c.Name).ToArray()),
            _ => throw new ArgumentException("Unknown recipe step.", nameof(kind))
        };
        var value = node;
        // steps is the same array held by the DOM, so the edit ignores its argument.
        Change(_ => steps.Add(new JsonObject { [kind] = value }));
        return true;
    }

    public void Move(int from, int to)
    {
        // Example: moving 0 to 2 in [a,b,c] removes a to give [b,c], then inserts at 2 to give
        // [b,c,a].
        if (Steps is not { } steps || from < 0 || to < 0 || from >= steps.Count || to >= steps.Count || from == to) return;
        Change(_ =>
        {
            var n = steps[from];
            steps.RemoveAt(from);
            steps.Insert(to, n);
        });
    }

    public void SetView(string kind)
    {
        // Does nothing for the current kind or for a name not in the view vocabulary.
        if (ViewKind == kind || RecipeVocabulary.Views.All(v => v.Name != kind)) return;
        var columns = Before(Steps?.Count ?? 0).Columns;
        var value = String(View?["value"]);
        // The old view keeps its label under "lines" for graph and "label" otherwise.
        var label = String(View?[ViewKind == "graph" ? "lines" : "label"]);
        // The value is kept only if it names a numeric column; otherwise the first numeric column
        // is used, or "".
        if (columns.All(c => c.Name != value || c.Type != RecipeType.Number))
            value = columns.FirstOrDefault(c => c.Type == RecipeType.Number)?.Name ?? "";
        if (columns.All(c => c.Name != label)) label = columns.FirstOrDefault()?.Name ?? "";
        var view = new JsonObject();
        // A table view gets an empty object.
        if (kind != "table")
        {
            view["value"] = value;
            view[kind == "graph" ? "lines" : "label"] = label;
        }
        Change(root => root["view"] = new JsonObject { [kind] = view });
    }

    /// <summary>
    /// String values come back raw, other nodes as JSON text (the number 5 gives "5"), and null
    /// gives "".
    /// </summary>
    public static string String(JsonNode value) => value is JsonValue v && v.TryGetValue<string>(out var s)
        ? s : value?.ToJsonString() ?? "";
    public static bool Bool(JsonNode value) => value is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static string Unique(IEnumerable<string> names, string name)
    {
        var taken = names.ToHashSet(StringComparer.Ordinal);
        if (!taken.Contains(name)) return name;
        // With "calculated" and "calculated2" taken, this returns "calculated3".
        for (var i = 2; ; i++) if (!taken.Contains(name + i)) return name + i;
    }

    // Order survives: Remove-then-Add would hand later keys to scans that enumerate them.
    // Returns false on a collision instead of clobbering.
    public static bool Rename(JsonObject columns, string before, string after)
    {
        // If before is absent, the object is rebuilt unchanged and the method still returns true.
        if (before == after) return true;
        if (columns.ContainsKey(after)) return false;
        var kept = columns.Select(p => (p.Key == before ? after : p.Key, p.Value?.DeepClone())).ToArray();
        columns.Clear();
        foreach (var (key, value) in kept) columns.Add(key, value);
        return true;
    }

    static bool Buildable(JsonObject root)
    {
        // Requires a string source, scope absent or an object, steps absent or an array, and a
        // view with exactly one key that names a known view and holds an object.
        if (!IsString(root["source"])
            || root["scope"] is not null and not JsonObject
            || root["steps"] is not null and not JsonArray
            || root["view"] is not JsonObject { Count: 1 } view
            || RecipeVocabulary.Views.All(v => v.Name != view.First().Key)
            || view.First().Value is not JsonObject) return false;
        if (root["steps"] is not JsonArray steps) return true;
        if (steps.Count > 16) return false;
        foreach (var node in steps)
        {
            if (node is not JsonObject step || step.Count != 1) return false;
            var (kind, value) = step.First();
            // top accepts any JSON scalar.
            if (kind == "top") { if (value is not JsonValue) return false; continue; }
            if (kind == "columns")
            {
                // Allows up to 24 entries, each a string or an object with a string column.
                if (value is JsonArray { Count: <= 24 } names && names.All(x =>
                    IsString(x) || x is JsonObject item && IsString(item["column"]))) continue;
                return false;
            }
            // Any other kind must be a known step name with an object argument; group also needs
            // at most 24 string by entries and, optionally, an add object of at most 24 entries.
            if (RecipeVocabulary.Steps.All(s => s.Name != kind) || value is not JsonObject arg
                || kind == "group" &&
                (arg["by"] is not JsonArray { Count: <= 24 } by || by.Any(x => !IsString(x)) ||
                 arg["add"] is not null and not JsonObject ||
                 arg["add"] is JsonObject { Count: > 24 })) return false;
            if (kind == "where" && arg.Any(p => p.Value is JsonArray { Count: > 32 })) return false;
        }
        return true;
    }

    internal static bool IsString(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out _);
}
