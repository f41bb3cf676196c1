using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>
/// Checks of recipes, the small JSON programs behind custom panels. They cover the parts that need
/// no window: that the reference page talks about the same names as the parser, and that every
/// example in it checks clean. They cover the checker's problems, the runner, formulas, history,
/// sources and the editor's draft. Last come the window's own commands for custom panels.
/// </summary>
internal static class RecipeTests
{
    internal static async Task RunAsync(string runtime)
    {
        var checks = 0;
        // The first failed check throws and stops the whole run; checks counts only the ones that
        // passed.
        void Check(bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException("Recipes: " + description);
            checks++;
        }
        Vocabulary(Check);
        Checker(Check);
        Runner(Check);
        Formula(Check);
        History(Check);
        Sources(Check);
        MoreSources(Check);
        Draft(Check);
        // Scan recipes get a subfolder of the shared runtime, separate from the window's owned
        // folder below.
        await ScanRecipeTests.RunAsync(Path.Combine(runtime, "scan-recipes"), Check);
        // Window() builds a whole application, with its own session and collectors. Give it its
        // own runtime folder, so that nothing else in this run shares its database or data files.
        var owned = Path.Combine(runtime, "recipes-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            await Window(Path.Combine(owned, "cache"), Check);
        }
        finally
        {
            // The window's services are disposed by now. Clearing the pooled Sqlite connections
            // lets the folder be deleted; if it still cannot be, it is left behind.
            SqliteConnection.ClearAllPools();
            // Only IOException is caught, so a folder still in use is simply left behind.
            try { Directory.Delete(owned, recursive: true); }
            catch (IOException) { }
        }
        Console.WriteLine($"PASS {checks} recipe checks.");
    }

    /// <summary>
    /// Each problem becomes one "where: message" line. A clean recipe gives an empty string, so a
    /// Contains test on it fails.
    /// </summary>
    private static string Problems(string text) => string.Join("\n", RecipeParser.Parse(text).Problems.Select(p => p.Where + ": " + p.Message));

    /// <summary>
    /// What the editor's structured view promises about editing: that nothing here is a program
    /// reformatting the user's file. An edit keeps the keys it does not touch, and the other steps
    /// keep their numbers, unit spellings and labels. Text stays the user's own text from open
    /// until there is a change to report. None of this needs the window; parser and draft are the
    /// whole of it.
    /// </summary>
    private static void Draft(Action<bool, string> check)
    {
        foreach (var (title, json) in RecipeVocabulary.Examples)
        {
            var draft = new RecipeDraft(json);
            // Opening must not rewrite anything; the text has to be the original string exactly.
            check(draft.Document is not null && draft.Parsed.Clean && draft.Text == json,
                "opening an existing recipe preserves its exact text: " + title);
            // An edit leaves everything it does not touch as it was; this is what the editor's
            // title field and every topbar button go through.
            var changed = JsonNode.Parse(json)!.AsObject();
            changed["title"] = "Changed %s";
            // The draft is edited through Change while the same edit is made on a freshly parsed
            // copy, so the two documents must come out equal.
            draft.Change(r => r["title"] = "Changed %s");
            check(draft.Parsed.Clean && JsonNode.DeepEquals(draft.Document, changed),
                "changing a title retains every recipe detail: " + title);
        }

        // A change retains exactly what the user typed where it still means the same. This covers
        // the 1 GB and the [1,"2",3] spellings, and a label's spelling rather than the column's name.
        var keep = new RecipeDraft("""
            {"recipe":1,"source":"programs","title":"Preserve values","steps":[
              {"where":{"column":"pid","equals":[1,"2",3],"not":true}},
              {"where":{"column":"cpu","at_least":"5%"}},
              {"columns":[{"column":"program","label":"App %s"},"memory"]}],
             "view":{"bars":{"value":"memory","label":"program","max":"1 GB"}}}
            """);
        check(keep.Parsed.Clean, "an editor draft accepts all native value forms and column labels");
        keep.Change(root => root["title"] = "Retitled");
        // The list mixes numbers and text and the size keeps its unit text. Retitling must leave
        // these as typed rather than turn them into canonical numbers.
        check(keep.Text.Contains("[1,\"2\",3]") && keep.Text.Contains("1 GB") && keep.Text.Contains("App %s"),
            "an edit keeps number/text choices, units and labels without coercion");

        // Optional editor arrays remain absent instead of becoming present empty arrays.
        var optional = new RecipeDraft("{\"source\":\"programs\",\"view\":{\"table\":{}}}");
        // Steps is an empty list, not null, yet the text still has no "steps" key.
        check(optional.Parsed.Clean && optional.Steps?.Count == 0 && !optional.Text.Contains("steps"),
            "optional steps are editable without rewriting untouched text");

        // Broken text is kept so the editor's raw view can repair it. A malformed step keeps the
        // draft in text mode until it is repaired.
        var broken = new RecipeDraft("{ broken");
        check(broken.Document is null && !broken.Parsed.Clean && broken.Text == "{ broken",
            "broken text stays available to repair");
        // A null step parses as JSON but gives no Document, so the draft stays in text mode.
        broken.Load("{\"source\":\"programs\",\"steps\":[null],\"view\":{\"table\":{}}}");
        check(broken.Document is null && !broken.Parsed.Clean,
            "a malformed step is kept in text mode");
        broken.Load("{\"recipe\":1,\"title\":\"Custom panel\",\"source\":\"programs\",\"steps\":[],\"view\":{\"table\":{}}}");
        check(broken.Document is not null && broken.Parsed.Clean,
            "repairing text restores the controls");

        // A recipe with duplicate keys still parses, but the draft stays text-only rather than guess
        // which key wins. Its view kind is still read.
        var duplicate = new RecipeDraft("{\"source\":\"connections\",\"source\":\"performance\",\"view\":{\"readout\":{\"value\":\"value\"}}}");
        // Parsing reports the recipe clean, yet Document stays null. The view kind comes from the
        // text.
        check(duplicate.Parsed.Clean && duplicate.Document is null && duplicate.ViewKind == "readout",
            "a recipe with duplicate JSON keys safely stays editable as text with its native view preserved");

        // A column that a step derives is offered by the steps *after* it. Memory per copy, for
        // example, needs copies counted first. The editor offers the same to the view's column pickers.
        var source = RecipeVocabulary.Examples.First(e => e.Title.StartsWith("Memory per copy"));
        var derived = new RecipeDraft(source.Json);
        // Before(i) gives the columns step i can use: copies exists only after step 0 has counted
        // it.
        check(derived.Before(1).Columns.Any(c => c.Name == "copies") && derived.Before(0).Columns.All(c => c.Name != "copies"),
            "column choices come from earlier steps only");
        // Swapping the first two steps puts the formula ahead of the count it needs; swapping back
        // restores the original order.
        derived.Move(1, 0);
        check(!derived.Parsed.Clean && derived.Parsed.Problems.Any(p => p.Message.Contains("copies")),
            "moving a formula before its inputs gives the existing parser's problem");
        derived.Move(0, 1);
        check(derived.Parsed.Clean, "moving a step back repairs the draft");
        derived.SetView("graph");
        check(derived.Parsed.Clean && derived.ViewKind == "graph", "switching views uses the resulting columns");

        // A total is renamed only to a name that is free, and it keeps its place.
        var totals = new JsonObject { ["memory"] = "sum memory", ["copies"] = "count" };
        // Rename returns false when the new name is taken, and the table keeps both entries
        // unchanged.
        check(!RecipeDraft.Rename(totals, "memory", "copies") && totals.Count == 2 && RecipeDraft.String(totals["memory"]) == "sum memory",
            "a duplicate total name cannot replace an existing total");
        // The renamed key stays first, ahead of copies.
        check(RecipeDraft.Rename(totals, "memory", "ram") && totals.Select(p => p.Key).SequenceEqual(new[] { "ram", "copies" }),
            "renaming a total retains its position");

        // The editor's quick-add defaults: all six step kinds, added to an empty draft, form a usable pipeline.
        var first = new RecipeDraft("");
        // Two empty drafts: `all` gets one step of each kind, and `first` is filled with top steps
        // up to the limit.
        var all = new RecipeDraft("");
        foreach (var kind in new[] { "where", "group", "compute", "sort", "top", "columns" }) all.Add(kind);
        check(all.Parsed.Clean && all.Parsed.Recipe!.Steps.Length == 6,
            "all six editor step defaults form a usable pipeline");
        for (var i = 0; i < 16; i++) first.Add("top");
        // Sixteen steps fill the limit, so the seventeenth Add returns false and the draft is left
        // as it was.
        check(!first.Add("top") && first.Parsed.Clean && first.Steps.Count == 16,
            "the editor cannot add beyond the step limit");

        // An unsaved preview asks for its source's collector only while it is shown.
        var preview = new PanelState
        {
            Kind = PanelKind.Custom,
            Recipe = RecipeVocabulary.Examples.First(e => e.Title.StartsWith("Temperatures")).Json
        };
        // The same demand query runs with and without the preview, so Machine is set only because
        // the preview is present.
        check(CompactUi.CollectorDemandOf([], preview, null).Machine
              && !CompactUi.CollectorDemandOf([], null, null).Machine,
            "an unsaved performance preview requests its collector only while it is present");

        check(RecipeVocabulary.UsesPlaces(RecipeParser.Parse(RecipeVocabulary.Examples[0].Json)),
            "country-derived grouped counts retain DB-IP attribution");
        check(RecipeVocabulary.UsesPlaces(RecipeParser.Parse(R("programs", "{\"columns\":[\"program\",\"countries\"]}", "{\"table\":{}}"))),
            "a program's country count retains DB-IP attribution");
        check(!RecipeVocabulary.UsesPlaces(RecipeParser.Parse(RecipeVocabulary.Examples[1].Json)),
            "a memory-only recipe does not imply geographic data");
    }

    /// <summary>
    /// R builds a version-1 recipe around raw step and view JSON; the steps string goes inside the
    /// array as written.
    /// </summary>
    private static string R(string source, string steps, string view) =>
        $"{{ \"recipe\": 1, \"source\": \"{source}\", \"steps\": [{steps}], \"view\": {view} }}";

    private static void Vocabulary(Action<bool, string> check)
    {
        // Every example is a recipe a panel could show: a user who copies one wins. This is the
        // check that keeps the page from drifting away from the one the parser actually applies.
        foreach (var (title, json) in RecipeVocabulary.AllExamples)
            check(RecipeParser.Parse(json).Clean, $"the example \"{title}\" checks clean: {Problems(json)}");

        var reference = JsonSerializer.Serialize(RecipeVocabulary.Reference());
        // The serialized reference is searched as text: each source name must appear quoted, along
        // with one operator, one view and one example title.
        check(RecipeVocabulary.Sources.All(s => reference.Contains($"\"{s.Name}\"")) && reference.Contains("at_least") && reference.Contains("readout") && reference.Contains("Countries per program"),
            "the reference lists every source, operator, view and example");
        check(RecipeVocabulary.Sources.SelectMany(s => s.Columns).All(c => c.Help.Length > 0),
            "every column says what it holds");
    }

    private static void Checker(Action<bool, string> check)
    {
        // A wrong name is the commonest mistake, so it names the closest column, not a list.
        check(Problems(R("program", "", "{ \"table\": {} }")).Contains("Did you mean \"programs\"?"), "an unknown source names the closest one");
        check(Problems(R("connections", "{ \"where\": { \"column\": \"contry\", \"known\": true } }", "{ \"table\": {} }")).Contains("steps[0].where.column: No column \"contry\" in connections. Did you mean \"country\"?"),
            "an unknown column names its place and the closest column");

        // The columns a step can use are said by the steps before it, not every column there is.
        check(Problems(R("programs", "{ \"group\": { \"by\": [\"program\"], \"add\": { \"total\": \"sum memory\" } } }, { \"sort\": { \"by\": \"cpu\" } }", "{ \"table\": {} }"))
                .Contains("steps[1].sort.by: No column \"cpu\" in the rows after steps[0] (group)"), "after a group, only its columns exist");

        check(Problems(R("programs", "{ \"where\": { \"column\": \"cpu\", \"contains\": \"5\" } }", "{ \"table\": {} }")).Contains("contains tests text; cpu is a number"),
            "an operator on the wrong type is refused");
        check(Problems(R("programs", "{ \"where\": { \"column\": \"program\", \"at_least\": 5 } }", "{ \"table\": {} }")).Contains("at_least compares numbers"), "a number test on text is refused");
        check(Problems(R("connections", "{ \"group\": { \"by\": [], \"add\": { \"x\": \"sum country\" } } }", "{ \"table\": {} }")).Contains("sum needs a number; country is a country"),
            "an aggregate on the wrong type is refused");
        check(Problems(R("programs", "{ \"where\": { \"column\": \"started\", \"within\": \"soon\" } }", "{ \"table\": {} }")).Contains("not a duration"), "a bad duration is refused");
        check(Problems(R("programs", "{ \"where\": { \"column\": \"memory\", \"at_least\": \"lots\" } }", "{ \"table\": {} }")).Contains("not a number such as"), "a bad number is refused");

        check(Problems("{ \"source\": \"programs\", \"veiw\": { \"table\": {} } }").Contains("Did you mean \"view\"?"), "an unknown key names the closest one");
        check(Problems(R("programs", "{ \"top\": 0 }", "{ \"table\": {} }")).Contains("top is a whole number, 1 to 1000"), "top keeps to its limits");
        check(Problems(R("programs", "{ \"columns\": [\"program\", \"program\"] }", "{ \"table\": {} }")).Contains("shown twice"), "a column shown twice is refused");

        // The view reads the recipe's answer, so what it plots must be in it.
        check(Problems(R("programs", "", "{ \"bars\": { \"value\": \"program\" } }")).Contains("value must be a number column"), "a view's value must be a number");
        check(Problems(R("programs", "", "{ \"pie\": {} }")).Contains("No view \"pie\""), "an unknown view is refused, naming the views");
        check(Problems("{ \"source\": ").Contains("not JSON") && Problems("").Contains("empty"), "broken JSON and an empty recipe say so");
        // Ten spaces, a brace, 8192 x's and a brace make 8204 characters, past the 8192 limit.
        check(Problems(new string(' ', 10) + "{" + new string('x', 8192) + "}").Contains("longer than 8 KB"), "a recipe keeps to 8 KB");

        // Sizes and rates are numbers with the unit's name on them.
        check(RecipeParser.Parse(R("programs", "{ \"where\": { \"column\": \"memory\", \"at_least\": \"10 MB\" } }, { \"where\": { \"column\": \"io_write\", \"at_most\": \"2 MB/s\" } }", "{ \"table\": {} }")).Clean,
            "sizes and rates take their units");

        // Grouping keeps only the group key and the added count, in that order, and the view is
        // checked against those columns.
        var clean = RecipeParser.Parse(R("connections", "{ \"group\": { \"by\": [\"program\"], \"add\": { \"n\": \"count\" } } }", "{ \"graph\": { \"value\": \"n\" } }"));
        check(clean.Clean && clean.Uses.Contains("program") && clean.Columns.Select(c => c.Name).SequenceEqual(new[] { "program", "n" }),
            "a clean recipe names the columns it uses and its view sees");
    }

    private static RecipeTable Fixed()
    {
        var columns = new[]
        {
            new RecipeColumn("name", RecipeType.Text, MachineUnit.Count, false, "", false),
            new RecipeColumn("size", RecipeType.Number, MachineUnit.Bytes, false, "", false),
            new RecipeColumn("path", RecipeType.Path, MachineUnit.Count, false, "", false),
            new RecipeColumn("seen", RecipeType.Time, MachineUnit.Count, false, "", false),
            new RecipeColumn("kind", RecipeType.Text, MachineUnit.Count, false, "", false)
        };
        var now = new DateTime(2026, 10, 28, 12, 0, 0, DateTimeKind.Utc);
        return new RecipeTable(columns, new[]
        {
            Item("a", 100, @"C:\One\a", 1, "x"), Item("b", null, @"C:\One\b", 30, "x"), Item("c", 300, @"C:\Two\c", 5, "y"),
            Item("d", 50, null, 120, "y"), Item("e", 300, @"C:\One\e", 2, "z")
        }, Array.Empty<string>());

        // A row's second argument is its name, so each row stands for itself.
        RecipeRow Item(string name, double? size, string? path, int minutesAgo, string kind) =>
            new([name, size, path, now.AddMinutes(-minutesAgo), kind], name);
    }

    private static string[] Names(RecipeResult result) => result.Table.Rows.Select(r => (string)r.Cells[0]!).ToArray();

    private static RecipeResult Run(RecipeTable table, string steps, string view = "{ \"table\": {} }")
    {
        var recipe = new Recipe(1, "", "fixed", Steps(steps), View(view), null);
        // This clock is the same instant as Fixed's `now`, so the minutes-ago values stay exact
        // for "within".
        return RecipeRunner.Run(recipe, table, new DateTime(2026, 10, 28, 12, 0, 0, DateTimeKind.Utc), "");
    }

    /// <summary>
    /// A compact step syntax for the runner tests. Steps are split on ';' and words on spaces.
    /// "where column op a|b [not]" makes a test with a list of values. "group keys name=fn:column",
    /// where "-" means no keys, makes an aggregate. "sort column [desc]" and "top n" follow.
    /// Anything else is a columns step with "name=label".
    /// </summary>
    private static RecipeStep[] Steps(string steps) => steps.Length == 0 ? [] : steps.Split(';').Select(s => s.Trim()).Select<string, RecipeStep>(s =>
    {
        // Each step is written as words: its kind first, then its arguments.
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts[0] switch
        {
            "where" => new RecipeWhere(parts[1], parts[2], parts[3].Split('|'),
                parts.Length > 4 && parts[4] == "not"),
            "group" when parts[1] == "-" => new RecipeGroup([], parts.Skip(2).Select(a => a.Split('=')).Select(a => new RecipeAggregate(a[0], a[1].Split(':')[0], a[1].Contains(':') ? a[1].Split(':')[1] : null)).ToArray()),
            "group" => new RecipeGroup(parts[1].Split(','), parts.Skip(2).Select(a => a.Split('=')).Select(a => new RecipeAggregate(a[0], a[1].Split(':')[0], a[1].Contains(':') ? a[1].Split(':')[1] : null)).ToArray()),
            "sort" => new RecipeSort(parts[1], parts.Length > 2 && parts[2] == "desc"),
            "top" => new RecipeTop(int.Parse(parts[1])),
            _ => new RecipeColumns(parts.Skip(1).Select(c => new RecipeShown(c.Split('=')[0], c.Contains('=') ? c.Split('=')[1] : null)).ToArray())
        };
    }).ToArray();

    private static RecipeView View(string json)
    {
        using var document = JsonDocument.Parse(json);
        var property = document.RootElement.EnumerateObject().First();
        // Only the first property of the view JSON counts: its name is the view kind, and value,
        // label and lines are read from it.
        return new RecipeView(property.Name, Text("value"), Text("label"), Text("lines"), null, null);

        string? Text(string name) => property.Value.TryGetProperty(name, out var value) ? value.GetString() : null;
    }

    private static void Runner(Action<bool, string> check)
    {
        var table = Fixed();

        // Comparisons. Unknown never matches, either way.
        check(Names(Run(table, "where size at_least 100")).SequenceEqual(["a", "c", "e"]), "at_least keeps known numbers at least it; unknown never matches");
        // Inverting keeps d (50) but still not b. Unknown fails the test and also fails its
        // negation.
        check(Names(Run(table, "where size at_least 100 not")).SequenceEqual(["d"]), "inverted, unknown still does not match");
        check(Names(Run(table, "where size known false")).SequenceEqual(["b"]), "known false finds the unknown");
        check(Names(Run(table, "where path under C:\\One")).SequenceEqual(["a", "b", "e"]), "under keeps paths inside a folder");
        // Seen 1, 30, 5, 120 and 2 minutes before the fixed clock, so only a (1), c (5) and e (2)
        // fall within 10 minutes.
        check(Names(Run(table, "where seen within 10min")).SequenceEqual(["a", "c", "e"]), "within keeps recent times");
        check(Names(Run(table, "where seen within 10mins")).SequenceEqual(["a", "c", "e"]), "within reads \"mins\" as minutes");
        // Kinds are x, x, y, y, z; the list X|Z matches a, b and e only if case is ignored. "?"
        // matches any one character, so every name matches.
        check(Names(Run(table, "where name contains ?")).Length == 5 && Names(Run(table, "where kind equals X|Z")).SequenceEqual(["a", "b", "e"]),
            "patterns, and equals any of a list ignoring case");

        // Sorting keeps unknown values last whichever way, and ties in their order.
        check(Names(Run(table, "sort size desc")).SequenceEqual(["c", "e", "a", "d", "b"])
              && Names(Run(table, "sort size")).SequenceEqual(["d", "a", "c", "e", "b"]), "sorting keeps unknown last both ways, and ties in their order");

        // Grouping: each group once, with what the steps ask of it over every row in it.
        var grouped = Run(table, "group kind n=count total=sum:size mean=average:size low=min:size high=max:size kinds=distinct:path");
        object?[] Item(string kind) => grouped.Table.Rows.First(r => (string)r.Cells[0]! == kind).Cells;
        // Group x holds a (100) and b (unknown): count 2, sum, mean, min and max all 100, because
        // the unknown is skipped, and 2 distinct paths. Group y holds c (300) and d (50): count 2,
        // sum 350, mean 175, min 50, max 300, and 1 distinct path, since d has none.
        check(grouped.Table.Columns.Select(c => c.Name).SequenceEqual(["kind", "n", "total", "mean", "low", "high", "kinds"])
              && Item("x") is [_, 2.0, 100.0, 100.0, 100.0, 100.0, 2.0] && Item("y") is [_, 2.0, 350.0, 175.0, 50.0, 300.0, 1.0],
            "group counts, adds up and skips unknown values");
        // Nothing to add up gives an unknown sum, while the count is 0.
        var empty = Run(table, "where size at_least 1000; group - n=count total=sum:size");
        // No row reaches 1000, so the group has no rows. Its count is 0.0 and its sum is null,
        // never 0.
        check(empty.Table.Rows is [{ Cells: [0.0, null] }], "totals of no rows: a count of 0, a sum unknown, never 0");
        check(grouped.Table.Columns[2].Unit == MachineUnit.Bytes && grouped.Table.Columns[1].Unit == MachineUnit.Count,
              "added columns keep their unit; counts are counts");

        // Reordering, limiting and labels.
        var shown = Run(table, "sort size desc; top 2; columns name=Who size");
        // Total is 2 after top, not 5: it counts the rows left by the steps.
        check(Names(shown).SequenceEqual(["c", "e"]) && shown.Table.Columns is [{ Name: "name", Label: "Who" }, { Name: "size" }] && shown.Total == 2, "top keeps the first rows; columns pick, order and label");
        var many = Run(new RecipeTable(table.Columns, Enumerable.Range(0, 80).Select(i => new RecipeRow([$"n{i}", (double)i, null, null, "x"])).ToArray(), Array.Empty<string>()),
            "", "{ \"bars\": { \"value\": \"size\" } }");
        // 80 rows go in, the bars view keeps 50, and Total still reports 80.
        check(many.Table.Rows.Length == 50 && many.Total == 80, "bars show at most 50 and say how many there were");

        // One graph, one scale: percentages and bytes per second cannot share one. Adding them up
        // gives unknown, and a problem says why.
        var readings = new RecipeTable(new[]
        {
            new RecipeColumn("reading", RecipeType.Text, MachineUnit.Count, false, "", false),
            new RecipeColumn("value", RecipeType.Number, MachineUnit.Count, true, "", false)
        }, new[] { new RecipeRow(new object?[] { "Utilization", 20.0 }, null, false, MachineUnit.Percent), new RecipeRow(new object?[] { "Read", 1_000_000.0 }, null, false, MachineUnit.BytesPerSecond) }, Array.Empty<string>());
        // The two rows carry their own units (percent and bytes/s) although the column is a plain
        // count, so one graph cannot scale both.
        check(Run(readings, "", "{ \"graph\": { \"value\": \"value\" } }").Problems is [{ Message: var text }] && text.Contains("percent and bytes/s"), "one scale: values in two units are a problem, named");
        var summed = Run(readings, "group - all=sum:value", "{ \"table\": {} }");
        check(summed.Table.Rows[0].Cells[0] is null && summed.Problems.Length == 1,
              "adding up two units gives unknown and says why");
        var program = new ProcessEntity("p1", 1, 0, "app.exe", @"C:\App\app.exe", DateTime.UtcNow, null, 1, 1, DateTime.UtcNow, false, true, true, null, null);
        var byProgram = new RecipeTable(new[] { new RecipeColumn("program", RecipeType.Text, MachineUnit.Count, false, "", false), new RecipeColumn("status", RecipeType.Text, MachineUnit.Count, false, "", false) }, new[]
        {
            new RecipeRow(new object?[] { "app.exe", "running" }, program), new RecipeRow(new object?[] { "app.exe", "idle" }, program)
        }, Array.Empty<string>());
        var joined = RecipeRunner.Run(new Recipe(1, "", "programs", Steps("group program n=count"),
            new RecipeView("table", null, null, null, null, null), null), byProgram, DateTime.UtcNow, "");
        var notLinked = RecipeRunner.Run(new Recipe(1, "", "programs", Steps("group status n=count"),
            new RecipeView("table", null, null, null, null, null), null), byProgram, DateTime.UtcNow, "");
        // Both rows share one ProcessEntity, so grouping by program links the group to it.
        // Grouping by status splits the rows into groups that link to nothing.
        check(joined.Table.Rows[0] is { Item: ProcessEntity, Grouped: true } && notLinked.Table.Rows.All(r => r.Item is null),
              "a row grouped by program stays linked to it; by anything else it links nothing");
    }

    private static void Formula(Action<bool, string> check)
    {
        var columns = new[]
        {
            new RecipeColumn("program", RecipeType.Text, MachineUnit.Count, false, "", false),
            new RecipeColumn("memory", RecipeType.Number, MachineUnit.Bytes, false, "", false),
            new RecipeColumn("copies", RecipeType.Number, MachineUnit.Count, false, "", false),
            new RecipeColumn("started", RecipeType.Time, MachineUnit.Count, false, "", false),
            new RecipeColumn("cpu", RecipeType.Number, MachineUnit.Percent, false, "", false)
        };
        var now = new DateTime(2026, 10, 29, 12, 0, 0, DateTimeKind.Utc);
        var cells = new object?[] { "Chrome.exe", 400.0, 4.0, now.AddMinutes(-2), 60.0 };
        var unknown = new object?[] { "x.exe", null, 0.0, null, null };

        object? Calculate(string formula, object?[] row)
        {
            var compiled = RecipeFormula.Compile(formula, columns, out var problem);
            return compiled is null ? "problem: " + problem : compiled.Evaluate(row, now);
        }

        string Refused(string formula)
        {
            RecipeFormula.Compile(formula, columns, out var problem);
            return problem ?? "";
        }

        // 400 bytes over 4 copies is 100; the second row has unknown memory, so the result is
        // unknown.
        check(Calculate("memory / copies", cells) is 100.0 && Calculate("memory / copies", unknown) is null,
              "arithmetic over a row's cells; unknown in, unknown out");
        // copies is 4, so the divisor is 0.
        check(Calculate("memory / (copies - 4)", cells) is null, "dividing by 0 is unknown, never infinity");
        check(Calculate("cpu > 50 and contains(program, 'chrome')", cells) is true
              && Calculate("not (cpu >= 60)", cells) is false, "comparisons, and, not, and text tests ignoring case");
        check(Calculate("if(cpu > 50, \"busy\", \"calm\")", cells) as string == "busy" && Calculate("if(cpu > 50, 'busy', 'calm')", unknown) is null,
              "if picks a branch; an unknown condition is unknown");
        // started is two minutes before `now`, so age is 120 seconds. The unknown row's memory is
        // null.
        check(Calculate("age(started)", cells) is 120.0 && Calculate("known(memory)", unknown) is false,
              "age gives seconds since a time; known tests for unknown");
        // 2GB / 1MB = 2048 shows that size literals use 1024 steps. 400 / 3 = 133.33…, rounded to
        // one place gives 133.3.
        check(Calculate("2GB / 1MB", cells) is 2048.0 && Calculate("round(memory / 3, 1)", cells) is 133.3
              && Calculate("max(1, cpu, 7)", cells) is 60.0 && Calculate("-abs(-2)", cells) is -2.0,
              "sizes in literals, round, max and minus");
        // "Chrome.exe" lowered and joined with "!" gives "chrome.exe!"; the name is 10 characters
        // long.
        check(Calculate("lower(program) + '!'", cells) as string == "chrome.exe!" && Calculate("len(program)", cells) is 10.0,
              "text joins and functions");

        // Every refusal says what is wrong, and an unknown name says what came closest, as it
        // does for a mistyped column in a step.
        check(Refused("memroy + 1").Contains("Did you mean \"memory\"?"), "an unknown name says the closest column");
        check(Refused("cpu + program").Contains("+ takes a number, not text") && Refused("if(cpu, 1, 2)").Contains("if takes true or false"),
              "types are checked before anything runs");
        check(Refused("foo(1)").Contains("No function \"foo\"") && Refused("(1 + 2").Contains("has no )") && Refused("cpu >").Contains("ends too soon"),
              "unknown functions and broken formulas are refused");
        // Forty 1s joined by " + " are 79 parts (40 numbers, 39 operators), over 64. The second
        // formula is one 300-character token, over 256.
        check(Refused(string.Join(" + ", Enumerable.Repeat("1", 40))).Contains("at most 64 parts") && Refused(new string('1', 300)).Contains("at most 256"),
              "a formula keeps to its limits");

        // A compute column is a step: the later steps see it, the view may plot it, and a formula
        // may start with the one just before it.
        var database = RecipeParser.Parse(R("programs", "{ \"group\": { \"by\": [\"program\"], \"add\": { \"memory\": \"sum memory\", \"copies\": \"count\" } } }, " +
            "{ \"compute\": { \"name\": \"per_copy\", \"formula\": \"memory / copies\", \"unit\": \"bytes\" } }, " +
            "{ \"compute\": { \"name\": \"big\", \"formula\": \"per_copy > 1GB\" } }", "{ \"bars\": { \"value\": \"per_copy\" } }"));
        check(database.Clean && database.Columns is [.., { Name: "per_copy", Type: RecipeType.Number, Unit: MachineUnit.Bytes }, { Name: "big", Type: RecipeType.Text }],
              "compute adds a column: a number in its unit, or a comparison as text");

        // A refusal names the step and the column it is about, and a name in use is never replaced.
        check(Problems(R("programs", "{ \"compute\": { \"name\": \"cpu\", \"formula\": \"1\" } }", "{ \"table\": {} }")).Contains("cpu is a column already")
              && Problems(R("programs", "{ \"compute\": { \"name\": \"x\", \"formula\": \"program\", \"unit\": \"bytes\" } }", "{ \"table\": {} }")).Contains("Only a number has a unit")
              && Problems(R("programs", "{ \"compute\": { \"name\": \"x\", \"formula\": \"cpu\", \"unit\": \"furlongs\" } }", "{ \"table\": {} }")).Contains("unit is one of"),
              "compute's name, unit and formula are checked");

        // Through the runner: each row's value, unknown stays unknown, and the unit asked for.
        var table = new RecipeTable(columns, new[] { new RecipeRow(cells), new RecipeRow(unknown) }, Array.Empty<string>());
        var withColumns = RecipeRunner.Run(new Recipe(1, "", "programs", new RecipeStep[]
        {
            new RecipeCompute("busy", "cpu > 50"), new RecipeCompute("each", "memory / copies", MachineUnit.Bytes)
        }, new RecipeView("table", null, null, null, null, null), null), table, now, "");
        // Two computed columns are appended in order: "busy" is second to last and "each" is last.
        // The comparison becomes the text "yes", and the unknown row's cpu gives an unknown
        // "busy".
        check(withColumns.Table.Rows[0].Cells[^2] as string == "yes" && withColumns.Table.Rows[0].Cells[^1] is 100.0
              && withColumns.Table.Rows[1].Cells[^2] is null && withColumns.Table.Columns[^1].Unit == MachineUnit.Bytes,
              "the runner adds computed cells: yes or no, numbers in their unit, unknown kept");
    }

    private static void History(Action<bool, string> check)
    {
        var history = new RecipeHistory();
        var t0 = new DateTime(2026, 10, 28, 12, 0, 0, DateTimeKind.Utc);

        // A second with no reading is a gap: a number that is simply not there must stay not there,
        // never 0, so a plotted line cannot fall to zero between samples.
        history.Record(t0, [("a", 1.0, null, t0)]);
        history.Record(t0.AddSeconds(1), [("a", 2.0, null, t0)]);
        history.Record(t0.AddSeconds(3), [("a", 4.0, null, t0), ("b", null, null, t0)]);
        var (names, lines) = history.Lines();
        // Records at seconds 0, 1 and 3 make 4 one-second slots, and slot 2 has no reading, so it
        // is NaN. b appears only at second 3 with an unknown value, so every one of its slots is
        // NaN.
        check(history.Count == 4 && names.SequenceEqual(new[] { "a", "b" })
              && lines[0] is [1, 2, float unknown, 4] && float.IsNaN(unknown) && lines[1].All(float.IsNaN),
              "a second without a value is a gap, and an unknown value too, never 0");

        // A reading's own past comes with it, so its line starts full rather than empty.
        var seeded = new RecipeHistory();
        seeded.Record(t0, [("cpu", 50.0, new float[] { 10, 20, 30, 40, 50 }, t0)]);
        // Five past values come with the one reading, so Count is 5 from a single Record call.
        check(seeded.Count == 5 && seeded.Lines().Values[0].SequenceEqual(new float[] { 10, 20, 30, 40, 50 }),
              "a reading brings its last minutes, so its line starts full");

        // At most eight lines: a new one takes the place of the one gone longest.
        var many = new RecipeHistory();
        for (var i = 0; i < 10; i++) many.Record(t0.AddSeconds(i), [($"line{i}", (double)i, null, t0)]);
        var standing = many.Lines().Names;
        // Ten lines recorded one second apart with a cap of 8: line0 and line1 are the two gone
        // longest and are dropped, and line9 is kept.
        check(standing.Length == 8 && standing.Contains("line9") && !standing.Contains("line0"), "at most 8 lines; a new one takes the place of the one gone longest");

        var hour = new RecipeHistory();
        hour.Record(t0, [("a", 1.0, null, t0)]);
        hour.Record(t0.AddHours(3), [("a", 2.0, null, t0)]);
        // Readings 3 hours apart would need 10801 slots; the history holds 3600, one hour of
        // seconds, and the newest value stays last.
        check(hour.Count == 3600 && hour.Lines().Values[0][^1] == 2, "history keeps to an hour");
    }

    /// <summary>
    /// What sources report from fixed snapshots. Measured values come through as they are, and an
    /// unmeasured value is unknown. A note says which worker has nothing to say yet.
    /// </summary>
    private static void Sources(Action<bool, string> check)
    {
        var now = DateTime.UtcNow;
        var chrome = new ProcessEntity("p1", 10, 1, "app.exe", @"C:\App\app.exe", now.AddMinutes(-5), null, 12.5f, 1_000_000, now, false, true, true, now, now);
        var unmeasured = new ProcessEntity("p2", 11, 1, "other.exe", null, now, null, 0, 0, now, true, false, true);
        var processes = new ProcessSnapshot(1, [chrome, unmeasured], Array.Empty<WorldActivity>(), "Live");
        // Two connections from this PC (10.0.0.2): one to 8.8.8.8 (Google, US), one to 1.1.1.1 (Cloudflare, AU).
        var flows = new NetworkFlow[]
        {
            new("f1", "p1", 10, "app.exe", @"C:\App\app.exe", "TCP", "10.0.0.2", 50000, "8.8.8.8", 443, "Established", now, now, 0, 0, 0, 0, false, false, new PeerPlace("US", "Google", 15169, false)),
            new("f2", "p1", 10, "app.exe", @"C:\App\app.exe", "TCP", "10.0.0.2", 50001, "1.1.1.1", 443, "Established", now, now, 0, 0, 0, 0, false, false, new PeerPlace("AU", "Cloudflare", 13335, false))
        };
        var network = new NetworkSnapshot(1, flows, Array.Empty<WorldActivity>(), "Live", null, 0, true, false, 0, 0, now);
        var data = RecipeData.Of(processes, network, MachineSnapshot.Empty, now, true);
        var columns = new[] { "program", "connections", "countries", "received" };

        var programs = RecipeSources.Build("programs", columns, data);
        var measured = programs.Rows.First(r => (string)r.Cells[0]! == "app.exe").Cells;
        var unknown = programs.Rows.First(r => (string)r.Cells[0]! == "other.exe").Cells;
        // The two flows reach two countries (US and AU), so both connections and countries are 2.
        // The snapshot carries no traffic counts, so received is unknown.
        check(measured[programs.Index("cpu")] is 12.5 && measured[programs.Index("connections")] is 2.0 && measured[programs.Index("countries")] is 2.0 && measured[programs.Index("received")] is null,
              "programs: measured values, its connections and countries; received unknown without traffic counts");
        // A process with no connections counts 0.0, a known zero, unlike the unknown cpu, start
        // time and path.
        check(unknown[programs.Index("cpu")] is null && unknown[programs.Index("started")] is null && unknown[programs.Index("path")] is null && unknown[programs.Index("connections")] is 0.0,
              "unmeasured and estimated values stay unknown");
        check(programs.Notes.Any(n => n.Contains("Traffic counting is off")), "a note says why received is unknown");

        var ignorant = RecipeSources.Build("programs", columns, RecipeData.Of(processes, NetworkSnapshot.Empty, MachineSnapshot.Empty, now, true));
        // NetworkSnapshot.Empty stands for monitoring that is not running, so connections are
        // unknown rather than 0.
        check(ignorant.Rows.All(r => r.Cells[ignorant.Index("connections")] is null)
              && ignorant.Notes.Any(n => n.Contains("Network monitoring is not running")),
              "without network monitoring its columns are unknown, and a note says so");

        // connections: one row per connection, with the country of its far end.
        var connections = RecipeSources.Build("connections", ["country"], data);
        check(connections.Rows.Length == 2 && connections.Rows[0].Cells[connections.Index("country")] is "US" && connections.Rows[0].Item is NetworkFlow,
              "connections: one row each, with its country, standing for the connection");

        // The machine's readings: one row per reading, with its unit, its newest known value and its last minutes.
        var machine = new MachineSnapshot(now, 300,
            [
                new("cpu", MachineKind.Cpu, "CPU", "x", [new("Utilization", MachineUnit.Percent, 100, [new("Utilization", [1, 2, 3])])], [], null, null, null, null, "", ""),
                new("net.1", MachineKind.Adapter, "Ethernet", "x", [new("Throughput", MachineUnit.BitsPerSecond, null, [new("Receive", [5, float.NaN])])], [], null, null, null, null, "", "")
            ]);
        var performance = RecipeSources.Build("performance", ["value"], RecipeData.Of(processes, network, machine, now, true));
        // CPU's newest known value is 3 of [1, 2, 3]. The adapter's series [5, NaN] gives 5,
        // because the trailing NaN is not a known value.
        check(performance.Rows is [
            { Unit: MachineUnit.Percent, Cells: ["CPU", "cpu", "Utilization", 3.0, "percent", null, null, null, null], Recent: { Length: 3 } },
            { Cells: [_, "network", "Receive", 5.0, "bits/s", null, null, null, null] }
        ], "performance: a row per reading with its own unit, the newest known value and its last minutes");
    }

    private static void MoreSources(Action<bool, string> check)
    {
        var now = DateTime.UtcNow;
        var program = new ProcessEntity("p1", 10, 1, "app.exe", @"C:\App\app.exe", now.AddMinutes(-5), null, 1, 1, now, false, true, true, null, null);
        var processes = new ProcessSnapshot(1, [program], Array.Empty<WorldActivity>(), "Live");

        // ports: a socket listening on 0.0.0.0 is reachable from outside, one on 127.0.0.1 is not,
        // and an established connection is no port at all.
        var flows = new NetworkFlow[]
        {
            new("l1", "p1", 10, "app.exe", @"C:\App\app.exe", "TCP", "0.0.0.0", 8080, "", 0, "Listening", now, now, 0, 0, 0, 0, false, false, null),
            new("l2", "p1", 10, "app.exe", @"C:\App\app.exe", "TCP", "127.0.0.1", 9090, "", 0, "Listening", now, now, 0, 0, 0, 0, false, false, null),
            new("c1", "p1", 10, "app.exe", @"C:\App\app.exe", "TCP", "10.0.0.2", 50000, "8.8.8.8", 443, "Established", now, now, 0, 0, 0, 0, false, false, null)
        };
        var network = new NetworkSnapshot(1, flows, Array.Empty<WorldActivity>(), "Live", null, 0, true, false, 0, 0, now);

        // files: one file a program wrote to, in a known folder.
        var opened = new FileIoFlow("f1", "p1", 10, "app.exe", @"C:\Data\log.txt", 100, 2048, 0, 512, true, 1, 3, 1, 1, 0, 0, 0, 5, 0, 0, now.AddSeconds(-30), now.AddSeconds(-1), now,
            "Live", 0, null, null, null, null, false, null, null, null, null, null, null, null);
        var fileio = new FileIoSnapshot(1, @"C:\Data", true, "Live", null, 0, [opened], Array.Empty<WorldActivity>(), now, 0, 0);

        // countries and first contacts: today's countries with their programs, and one first contact.
        var lt = now.ToLocalTime();
        var firstContacts = new FirstContact[] { new(now.AddMinutes(-3), "app.exe", @"C:\App\app.exe", "p1", "US", "Google", "8.8.8.8", true) };
        var days = new PlaceDay[] { new("US", 3, ["app.exe", "other.exe"]), new("DE", 1, ["app.exe"]) };
        var places = new PlaceSnapshot("LT", firstContacts, 0, days, lt.Date, 1);
        var activity = new ActivityBurst[] { new(now.AddSeconds(-20), now.AddSeconds(-5), BurstKind.Write, "app.exe", "wrote", 3, "log.txt", "", false, @"C:\Data\log.txt", "p1") };
        var data = new RecipeData(processes, true, network, MachineSnapshot.Empty, fileio, places, activity, now);

        RecipeTable Build(string source) => RecipeSources.Build(source, Array.Empty<string>(), data);

        var ports = Build("ports");
        check(ports.Rows.Length == 2 && ports.Rows.Single(r => r.Cells[ports.Index("local_port")] is 8080.0).Cells[ports.Index("reachable")] is "yes"
              && ports.Rows.Single(r => r.Cells[ports.Index("local_port")] is 9090.0).Cells[ports.Index("reachable")] is "no"
              && ports.Rows.First().Item is ProcessEntity, "ports: one row per listening socket, reachable or only from this PC, standing for its program");

        var files = Build("files");
        // The single file row reports 2048 bytes written and a rate of 512, and its folder is the
        // file's parent.
        check(files.Rows is [{ Item: ProcessEntity } file]
              && file.Cells[files.Index("written")] is 2048.0 && file.Cells[files.Index("folder")] is @"C:\Data" && file.Cells[files.Index("write_rate")] is 512.0,
              "files: a program's reads and writes of one file, with its folder and rates");

        // Without tracing, a note says why there are no rows.
        var untraced = RecipeSources.Build("files", Array.Empty<string>(), data with { Files = FileIoSnapshot.Empty }).Notes;
        check(untraced.Any(n => n.Contains("File activity tracing is off")), "without tracing a note says so, and who turns it on");

        // What a source needs, read the way a layout holds it: a custom panel on a tab.
        bool Demands(string recipe, Func<CollectorDemand?, bool> test) => test(CompactUi.CollectorDemandOf([
            new WorkspaceTab { Panels = [new PanelState { Kind = PanelKind.Custom, Recipe = recipe }] }
        ], null, null));
        var log = Build("log");
        check(log.Rows is [{ Cells: [DateTime, DateTime, "write", "app.exe", "wrote", 3.0, @"C:\Data\log.txt", null], Item: ProcessEntity }],
              "log: one row per event, with its program and place");
        var countries = Build("countries");
        check(countries.Rows is [{ Cells: ["US", 3.0, 2.0, "app.exe, other.exe"] }, _],
              "countries: today's countries with their addresses and programs");
        var first = Build("first_contacts");
        check(first.Rows is [{ Cells: [DateTime, "app.exe", @"C:\App\app.exe", "US", "Google", "8.8.8.8", "yes"] }],
              "first contacts: who reached a new country, or the internet for the first time");

        // Every source offers exactly the columns it is described with, and no more: the page says
        // what each is, and a recipe naming one the source does not say is refused at check.
        foreach (var source in RecipeVocabulary.Sources.Where(s => !s.DiskQuery))
        {
            var built = Build(source.Name);
            // Disk-query sources are skipped here; every other source must produce exactly its
            // described columns in every row.
            check(built.Columns.Length == source.Columns.Length && built.Rows.All(r => r.Cells.Length == source.Columns.Length),
                  source.Name + ": every row has a cell per column");
        }

        // Each source asks only for the collectors it reads.
        check(Demands(R("ports", "", "{ \"table\": {} }"), d => d is { Network: true, Processes: true })
              && Demands(R("files", "", "{ \"table\": {} }"), d => d is { Network: false, Processes: false, Machine: false })
              && Demands(R("countries", "", "{ \"table\": {} }"), d => d!.Network),
              "the new sources need what their panels need; file activity needs nothing it could start");
    }

    /// <summary>
    /// The window itself: a custom panel made from a recipe through CompactUi's own commands, the
    /// answers those commands give about it, and what a stored layout is allowed to contain. Built
    /// over a live worker that has measured this process.
    /// </summary>
    private static async Task Window(string cache, Action<bool, string> check)
    {
        using var session = new SessionController(cache);
        await session.StartAsync(false, true);
        // RuntimeFolder points the window at the owned cache folder, so its files stay inside what
        // the test deletes.
        using var ui = new CompactUi(session, () => { }, () => { }, () => { }, false) { RuntimeFolder = cache };

        object Tool(string tool, object args) =>
            ui.McpAnswer("tests", tool, JsonSerializer.SerializeToElement<object>(args), _ => { }, default);

        string Refused(string tool, object args)
        {
            // A command that succeeds returns "", so a Contains check on it fails instead of
            // passing by accident.
            try { Tool(tool, args); return ""; }
            catch (McpRefusal refusal) { return refusal.Message; }
        }

        // Wait until the worker has measured this process, and it is still alive.
        var now = DateTime.UtcNow;
        var deadline = now.AddSeconds(15);
        // The loop polls every 100 ms for at most 15 seconds and can end without a measurement. If
        // this process is not in the snapshot at all, First below throws and fails the run.
        while (DateTime.UtcNow < deadline
               && !session.ProcessSnapshot.Processes.Any(p => p.Pid == Environment.ProcessId && p.CpuValid && p.ExitedUtc is null))
            await Task.Delay(100);

        var subject = session.ProcessSnapshot.Processes.First(p => p.Pid == Environment.ProcessId && p.ExitedUtc is null);
        var table = RecipeSources.Build("programs", ["cpu"], RecipeData.Of(session.ProcessSnapshot, session.NetworkSnapshot, MachineSnapshot.Empty, DateTime.UtcNow, true));
        var cells = table.Rows.First(r => r.Item is ProcessEntity p && p.Pid == Environment.ProcessId).Cells;
        // `is` binds tighter than `==`, so this compares CpuValid with whether the cpu cell holds
        // a double. The check therefore holds whether or not the wait above reached a measurement,
        // while memory must always be a number.
        check(subject.CpuValid == cells[table.Index("cpu")] is double && cells[table.Index("memory")] is double,
              $"a measured program has its CPU and memory (valid {subject.CpuValid}, cell {cells[table.Index("cpu")] ?? "null"})");

        // check_recipe may answer with a pending task; Answer waits for it before reading the
        // JSON.
        var checkedRecipe = await Answer(Tool("check_recipe", new { recipe = new { source = "connections", steps = new object[] { new { where = new { column = "contry", known = true } } }, view = new { table = new { } } } }));
        check(!checkedRecipe.GetProperty("ok").GetBoolean() && checkedRecipe.GetProperty("problems")[0].GetProperty("message").GetString()!.Contains("Did you mean \"country\"?"),
              "check_recipe answers a problem with the closest fit");

        var good = await Answer(Tool("check_recipe", new { recipe = RecipeExample(1) }));
        check(good.GetProperty("ok").GetBoolean() && good.GetProperty("columns").GetArrayLength() == 2 && good.GetProperty("columns")[1].GetProperty("unit").GetString() == "bytes" && good.GetProperty("view").GetString() == "bars",
              "check_recipe answers the columns, units and rows a panel would show");

        var added = ToolElement(Tool("add_panel", new { panel = new { kind = "custom", recipe = RecipeExample(2), side = "bottom" } }));
        var custom = ui.ActiveTab.Panel(added.GetProperty("panel").GetString()!);
        check(custom is { Kind: PanelKind.Custom } && RecipeParser.Parse(custom.Recipe).Recipe?.Title == "Temperatures", "add_panel builds a custom panel from a recipe");
        var polled = ToolElement(Tool("get_view", new { }));
        var reading = polled.GetProperty("tabs").EnumerateArray().First(t => t.GetProperty("active").GetBoolean()).GetProperty("panels").EnumerateArray().First(p => p.GetProperty("id").GetString() == custom!.Id);
        check(reading.GetProperty("kind").GetString() == "custom" && reading.GetProperty("recipe").GetProperty("source").GetString() == "performance",
              "get_view gives a custom panel's recipe");

        check(Refused("add_panel", new { panel = new { kind = "custom", recipe = new { source = "programz", view = new { table = new { } } } } }).Contains("Did you mean \"programs\"?"),
              "a recipe with problems is refused with them, and nothing is added");
        check(Refused("add_panel", new { panel = new { kind = "custom" } }).Contains("needs a recipe") && Refused("add_panel", new { panel = new { kind = "world", recipe = RecipeExample(0) } }).Contains("only a custom panel"),
              "a custom panel needs a recipe, and only it takes one");

        // Example 0 is a connections recipe, so after this call its source reads "connections".
        // The last record's summary names the recipe's title.
        Tool("update_panel", new { panel = custom!.Id, recipe = RecipeExample(0) });
        check(RecipeParser.Parse(custom.Recipe).Recipe?.Source == "connections" && ui.McpRecords[^1].Summary.Contains("Countries per program"),
              "update_panel replaces a custom panel's recipe, named in the list");
        var kept = custom.Recipe;
        // The panel must still hold the exact text it had before the refused update.
        check(Refused("update_panel", new { panel = custom.Id, recipe = new { source = "connections", view = new { bars = new { value = "program" } } } }).Contains("value must be a number")
              && custom.Recipe == kept, "a broken new recipe is refused and the panel keeps its own");

        // A custom panel's collectors follow its recipe's source.
        check(CompactUi.CollectorDemandOf([new WorkspaceTab { Panels = [new PanelState { Kind = PanelKind.Custom, Recipe = RecipeVocabulary.Examples[2].Json }] }], null, null) is { Machine: true, Network: false }
              && CompactUi.CollectorDemandOf([new WorkspaceTab { Panels = [new PanelState { Kind = PanelKind.Custom, Recipe = RecipeVocabulary.Examples[0].Json }] }], null, null) is { Network: true, Processes: true },
              "a custom panel needs what its recipe's source needs");
        // At this point the panel shows example 0, which is not a readout, so pinning is refused.
        // The next call switches to example 2 and pins it in one command.
        check(Refused("update_panel", new { panel = custom.Id, pinned = true }).Contains("readout"), "only a readout shows in the status bar");
        Tool("update_panel", new { panel = custom.Id, recipe = RecipeExample(2), pinned = true });
        var after = ToolElement(Tool("get_view", new { }));
        var pinned = after.GetProperty("tabs").EnumerateArray().First(t => t.GetProperty("active").GetBoolean()).GetProperty("panels").EnumerateArray().First(p => p.GetProperty("id").GetString() == custom.Id);
        check(custom.Pinned && pinned.GetProperty("pinned").GetBoolean(), "update_panel pins a readout to the status bar, and get_view says so");

        // What the file is allowed to contain: a recipe too long loads, cut to its limit;
        // a recipe pinned to the status bar stays a custom panel's choice, never any other kind's.
        var loaded = WorkspaceLayout.CreateTab("Blank");
        // One space and 8202 x's make 8203 characters; Normalize cuts the recipe to 8192.
        loaded.Panels.Add(new PanelState { Id = "c1", Kind = PanelKind.Custom, Recipe = " " + new string('x', 8192 + 10) });
        loaded.Panels.Add(new PanelState { Id = "w1", Kind = PanelKind.World, Pinned = true });
        // The second argument is null here; Normalize is called only for its clean-up of this tab.
        WorkspaceLayout.Normalize(loaded, null);
        // The World panel's Pinned is set on purpose, so the check shows Normalize clears it.
        check(loaded.Panel("c1")!.Recipe.Length == 8192 && !loaded.Panel("w1")!.Pinned, "a saved recipe keeps to its limit, and only a Custom panel stays pinned");
    }

    internal static JsonElement ToolElement(object value) => JsonSerializer.SerializeToElement(value, value.GetType());

    /// <summary>
    /// Tool answers are either a plain value or a Task&lt;object&gt;; both are serialized the same
    /// way once resolved.
    /// </summary>
    internal static async Task<JsonElement> Answer(object answer) =>
        ToolElement(answer is Task<object> pending ? await pending : answer);

    internal static object RecipeExample(int i)
    {
        using var document = JsonDocument.Parse(RecipeVocabulary.Examples[i].Json);
        // Cloning keeps the element usable after `using` disposes the document.
        return document.RootElement.Clone();
    }
}
