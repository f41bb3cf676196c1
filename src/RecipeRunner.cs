/*
 * Applies a recipe's steps in their listed order to a table's columns and rows, then applies a
 * free-text filter and trims the rows to what the chosen view shows. Run dispatches each step.
 * Where builds a predicate with Test, group buckets rows by KeyOf strings in Group, sort goes
 * through Sort with the Cells comparer, and compute and columns rebuild both the column list and
 * every row's cells. The column list and the row sequence are replaced step by step, so each step
 * resolves its column indexes against the columns as they stand at that point. Unit clashes are
 * collected as problems, while an unknown column or an uncompiled formula throws
 * ArgumentException.
 */
using System.Globalization;
namespace BrariVo;

/// <summary>Runs a recipe over a table it was fetched for. Fixed order, then the view.</summary>
public static class RecipeRunner
{
    /// <summary>
    /// Orders two cells of the same type: numbers by value, text ignoring case, times
    /// chronologically. A pair of different types, or of any other type, compares as equal.
    /// </summary>
    static readonly Comparer<object?> Cells = Comparer<object?>.Create((a, b) => a switch
    {
        double n when b is double m => n.CompareTo(m),
        string s when b is string t => string.Compare(s, t, StringComparison.OrdinalIgnoreCase),
        DateTime t when b is DateTime u => t.CompareTo(u),
        _ => 0
    });

    public static RecipeResult Run(Recipe recipe, RecipeTable source, DateTime now, string textFilter = "")
    {
        List<RecipeProblem> problems = new();
        List<RecipeColumn> columns = source.Columns.ToList();
        // Stays lazy until a group, compute or columns step materialises it with ToList.
        IEnumerable<RecipeRow> rows = source.Rows;
        // Only tables from these two sources let a program, path or pid group keep an item on its
        // rows.
        bool related = recipe.Source is "programs" or "connections";
        for (int i = 0; i < recipe.Steps.Length; i++)
        {
            switch (recipe.Steps[i])
            {
                case RecipeWhere w:
                    int c = Index(columns, w.Column);
                    // The predicate is built once per step, so values are parsed here and not once
                    // per row.
                    var test = Test(w, columns[c], now);
                    rows = rows.Where(r => test(r.Cells[c]));
                    break;
                case RecipeGroup g:
                    (columns, rows) = Group(g, columns, rows.ToList(), related, $"steps[{i}].group", problems);
                    break;
                case RecipeSort s:
                    rows = Sort(rows, Index(columns, s.By), s.Descending);
                    break;
                case RecipeTop t:
                    rows = rows.Take(t.Count);
                    break;
                case RecipeCompute compute:
                    var formula = RecipeFormula.Compile(compute.Formula, columns, out _)
                        ?? throw new ArgumentException($"The formula of {compute.Name} was not checked.");
                    rows = rows.Select(r =>
                    {
                        object? value = formula.Evaluate(r.Cells, now);
                        // A true or false result is stored as the text "yes" or "no", and the new
                        // cell is appended last to match the column added below.
                        return r with { Cells = [.. r.Cells, value is bool b ? (b ? "yes" : "no") : value] };
                    }).ToList();
                    columns.Add(formula.Kind switch
                    {
                        RecipeFormula.Kind.Number => new RecipeColumn(compute.Name, RecipeType.Number, compute.Unit ?? MachineUnit.Count),
                        RecipeFormula.Kind.Time => new RecipeColumn(compute.Name, RecipeType.Time),
                        _ => new RecipeColumn(compute.Name, RecipeType.Text)
                    });
                    break;
                case RecipeColumns shape:
                    int[] picked = shape.Shown.Select(x => Index(columns, x.Column)).ToArray();
                    // A shown column with no label gets an empty label rather than keeping its old
                    // one.
                    columns = shape.Shown.Select((x, j) => columns[picked[j]] with { Label = x.Label ?? "" }).ToList();
                    // Cells are reordered and dropped to match picked, so later indexes refer to
                    // the new layout.
                    rows = rows.Select(r => r with { Cells = Array.ConvertAll(picked, j => r.Cells[j]) }).ToList();
                    break;
            }
        }

        RecipeRow[] final = rows.Where(r => RecipeText.Matches(textFilter, r, columns)).ToArray();
        // The count covers every row that passed the text filter, before trimming to the view's
        // size.
        long count = final.Length;
        // Each view shows a fixed number of rows. A bar view shows 50, a graph 8, a readout 6 and
        // any other kind 1000.
        int shown = recipe.View.Kind switch { "bars" => 50, "graph" => 8, "readout" => 6, _ => 1000 };
        RecipeRow[] displayed = final.Take(shown).ToArray();

        // A bar from a mix of scales is a false comparison. The check is here, where units are.
        string? value = recipe.View.Value;
        if (value is not null && recipe.View.Kind is "bars" or "graph" && columns[Index(columns, value)].Varies)
        {
            // Only displayed rows that have a value are checked, so a unit that appears only in
            // trimmed or empty rows raises no problem.
            MachineUnit?[] units = displayed.Where(r2 => r2.Cells[Index(columns, value)] is not null)
                .Select(r => r.Unit).Distinct().ToArray();
            if (units.Length > 1)
                problems.Add(new($"view.{recipe.View.Kind}.value",
                    value + " mixes " + string.Join(" and ", units.Select(u => u is { } x ? RecipeVocabulary.UnitName(x) : "no unit")) +
                    ": add a where on reading or unit, so one scale fits."));
        }
        return new RecipeResult(new RecipeTable([.. columns], displayed, source.Notes), count, [.. problems]);
    }

    /// <summary>Index of a column; a missing one means the recipe was not checked.</summary>
    public static int Index(IReadOnlyList<RecipeColumn> columns, string name)
    {
        for (int i = 0; i < columns.Count; i++) if (columns[i].Name == name) return i;
        // Every step resolves names through here, so a name the recipe check missed stops the run
        // at that step.
        throw new ArgumentException($"No column {name}; the recipe was not checked.");
    }

    /// <summary>A wrong comparison means false: numbers and text never match a time test,
    /// and there is no error.</summary>
    internal static Func<object?, bool> Test(RecipeWhere w, RecipeColumn column, DateTime now)
    {
        if (w.Operator == "known")
        {
            bool wanted = w.Values[0] == "true";
            // This reads as ((x is not null) == wanted) != Not. With "true" and no Not, a non-null
            // cell matches. With "false", only a null cell matches.
            return x => x is not null == wanted != w.Not;
        }

        bool needsNumbers = column.Type == RecipeType.Number || w.Operator is "at_least" or "at_most";
        // A value that does not parse becomes NaN, and every comparison against NaN is false.
        double[] numbers = needsNumbers ? w.Values.Select(v => RecipeParser.Number(v) ?? double.NaN).ToArray() : Array.Empty<double>();
        bool needsSeconds = w.Operator is "within" or "older_than";
        // A duration that does not parse counts as zero seconds.
        double[] seconds = needsSeconds ? w.Values.Select(v => RecipeParser.Duration(v) ?? 0).ToArray() : Array.Empty<double>();

        string[] folders = w.Operator == "under" ? w.Values.Select(Paths.Normalize).ToArray() : Array.Empty<string>();

        Func<object?, bool> test = w.Operator switch
        {
            "equals" => column.Type == RecipeType.Number
                ? x => x is double d && numbers.Any(n => Math.Abs(d - n) <= 1e-9 * Math.Max(1, Math.Abs(n)))
                : x => x is string s && w.Values.Any(v => s.Equals(v, StringComparison.OrdinalIgnoreCase)),
            "contains" => x => x is string s && w.Values.Any(v =>
                v.IndexOfAny(['*', '?']) >= 0 ? FolderSizes.NameMatches(v, s) : s.Contains(v, StringComparison.OrdinalIgnoreCase)),
            "at_least" => x => x is double d && d >= numbers.Min(),
            "at_most" => x => x is double d && d <= numbers.Max(),
            "under" => x => x is string path && folders.Any(f => Paths.Under(path, f)),
            "within" => x => x is DateTime t && (now - t).TotalSeconds <= seconds.Max(),
            "older_than" => x => x is DateTime t && (now - t).TotalSeconds > seconds.Min(),
            _ => _ => false
        };
        // A null cell fails every operator except known, even when Not is set.
        return x => x is not null && test(x) != w.Not;
    }

    /// <summary>A group is one row per distinct tuple of its columns; with no columns it is
    /// one total. A program, path or pid group carries its own item. Units are kept, and
    /// only summed where they agree.</summary>
    private static (List<RecipeColumn>, IEnumerable<RecipeRow>) Group(RecipeGroup g, List<RecipeColumn> columns, List<RecipeRow> rows, bool identities, string at, List<RecipeProblem> problems)
    {
        int[] by = g.By.Select(b => Index(columns, b)).ToArray();
        var buckets = new Dictionary<string, List<RecipeRow>>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (RecipeRow row in rows)
        {
            // Length-prefixed, because a name can contain any separator or none.
            // The type prefix keeps a number from ever being the same key as a time.
            string key = string.Concat(by.Select(i => KeyOf(row.Cells[i])).Select(s => s.Length + ":" + s));
            if (!buckets.TryGetValue(key, out List<RecipeRow>? members))
            {
                buckets[key] = members = new();
                // Groups come out in the order their first member appeared.
                order.Add(key);
            }
            members.Add(row);
        }
        // A group with no columns over no rows still yields one total row, where counts are 0 and
        // other aggregates stay null.
        if (by.Length == 0 && order.Count == 0) { buckets[""] = new(); order.Add(""); }

        List<RecipeColumn> result = by.Select(i => columns[i]).ToList();
        // Count has no source column, so its index is -1 and is never read.
        int[] source = g.Add.Select(a => a.Column is { } c ? Index(columns, c) : -1).ToArray();
        for (int i = 0; i < g.Add.Length; i++)
        {
            RecipeAggregate a = g.Add[i];
            result.Add(a.Aggregate is "count" or "distinct"
                ? new RecipeColumn(a.Name, RecipeType.Number)
                : new RecipeColumn(a.Name, RecipeType.Number, columns[source[i]].Unit, columns[source[i]].Varies));
        }

        bool reportMixedScales = false;
        bool byIdentifier = identities && by.Length > 0 && g.By.All(b => b is "program" or "path" or "pid");
        var groups = new List<RecipeRow>(order.Count);
        foreach (string key in order)
        {
            List<RecipeRow> members = buckets[key];
            object?[] cells = new object?[result.Count];
            for (int i = 0; i < by.Length; i++) cells[i] = members[0].Cells[by[i]];
            // A group row starts with its first member's unit and takes a measured unit if a
            // varying column agrees on one.
            MachineUnit? unit = members.Count > 0 ? members[0].Unit : default;
            for (int a = 0; a < g.Add.Length; a++)
            {
                RecipeAggregate aggregate = g.Add[a];
                int column = source[a];
                if (aggregate.Aggregate == "count") cells[by.Length + a] = (double)members.Count;
                else if (aggregate.Aggregate == "distinct")
                    cells[by.Length + a] = (double)members
                        .Select(m => m.Cells[column]).Where(x => x is not null).Select(KeyOf).Distinct().Count();
                else
                {
                    RecipeRow[] measured = members.Where(m => m.Cells[column] is double).ToArray();
                    if (columns[column].Varies)
                    {
                        MachineUnit?[] distinct = measured.Select(m => m.Unit).Distinct().ToArray();
                        // Mixed units leave this cell null and raise one problem for the whole
                        // step, but the group row is still produced.
                        if (distinct.Length > 1) { reportMixedScales = true; continue; }
                        if (distinct.Length == 1) unit = distinct[0];
                    }
                    // Non-number cells are skipped, and a group with no numbers leaves the
                    // aggregate null.
                    if (measured.Length == 0) continue;
                    double[] values = measured.Select(m => (double)m.Cells[column]!).ToArray();
                    cells[by.Length + a] = aggregate.Aggregate switch
                    {
                        "sum" => values.Sum(),
                        "average" => values.Average(),
                        "min" => values.Min(),
                        _ => values.Max()
                    };
                }
            }
            // A group row carries an item only when it is one group per program, path
            // or pid, and a recent time only when it holds exactly one member, because
            // a group that merged cannot name any one of them.
            groups.Add(new RecipeRow(cells, byIdentifier ? members[0].Item : null, true, unit, members.Count == 1 ? members[0].Recent : null));
        }
        if (reportMixedScales) problems.Add(new($"{at}.add", "Values in different units were added up, so those totals are unknown: add a where on reading or unit first."));
        return (result, groups);
    }

    /// <summary>
    /// Null, text, numbers and times each get their own prefix, so a value of one type never equals
    /// a key of another. Upper-casing makes text group case-insensitively, and "R" keeps enough
    /// digits that distinct doubles give distinct keys.
    /// </summary>
    internal static string KeyOf(object? value) => value switch
    {
        null => "\0",
        string s => "s" + s.ToUpperInvariant(),
        double n => "n" + n.ToString("R", CultureInfo.InvariantCulture),
        DateTime t => "t" + t.Ticks,
        _ => "o" + value
    };

    public static IEnumerable<RecipeRow> Sort(IEnumerable<RecipeRow> rows, int column, bool descending)
    {
        // The rows are materialised once, so the two passes below read the same rows.
        List<RecipeRow> all = rows.ToList();
        IEnumerable<RecipeRow> known = all.Where(r => r.Cells[column] is not null);
        // Null cells always go last, in their original order, whichever direction is chosen, and
        // the stable order keeps ties as they were.
        return (descending ? known.OrderByDescending(r => r.Cells[column], Cells) : known.OrderBy(r => r.Cells[column], Cells))
            .Concat(all.Where(r => r.Cells[column] is null)).ToList();
    }
}
