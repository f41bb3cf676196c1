/*
 * Turns recipe JSON text into a Recipe and reports every problem it finds, each tagged with a path
 * such as "steps[2].where.column". Parse reads the top-level keys in a fixed order: version,
 * title, source, scope, then steps, then view. It keeps a running list of columns that starts from
 * the source and is replaced or extended by the group, compute and columns steps, so each later
 * step and the view are checked against the columns in effect at that point. The helpers report
 * through a shared problem callback and look columns up through a function that also records every
 * name used. Cached puts a small cache keyed by text in front of Parse, and Suggest with Distance
 * adds "did you mean" hints.
 */
using System.Globalization;
using System.Text.Json;

namespace BrariVo;

/// <summary>JSON text to a <see cref="Recipe"/>: every mistake named, with where it is</summary>
public static class RecipeParser
{
   /// <summary>The last parses, by their own text</summary>
   private static readonly Dictionary<string, Parsed> cache = new(StringComparer.Ordinal);

   /// <summary>
   /// Recipe is non-null only when no problem was recorded, the source resolved and a view was
   /// built. Columns holds the column list after the last applied step, and Uses holds every column
   /// name the recipe referred to, found or not. The early failures built by No() leave both empty.
   /// </summary>
   public sealed record Parsed(
      Recipe? Recipe,
      RecipeProblem[] Problems,
      RecipeColumn[] Columns,
      string[] Uses)
   {
      public bool Clean => Recipe is not null && Problems.Length == 0;
   }

   /// <summary><see cref="Parse"/> that remembers the answer for the same text</summary>
   public static Parsed Cached(string text)
   {
      // Locking on the dictionary serialises all callers, so a miss runs Parse inside the lock
      // while other callers wait.
      lock (cache)
      {
         if (cache.TryGetValue(text, out var parsed)) return parsed;
         // At 64 entries the whole cache is emptied rather than one entry evicted, so the 65th
         // distinct text starts a cache holding only itself.
         if (cache.Count >= 64) cache.Clear();
         // Failed parses are stored too, and later callers with the same text get this same Parsed
         // instance.
         return cache[text] = Parse(text);
      }
   }

   /// <summary>
   /// Only an empty text, an over-long text, text that is not JSON or a root that is not an object
   /// stops early. Everything else records a problem and reads on, so that one pass reports as many
   /// mistakes as possible.
   /// </summary>
   public static Parsed Parse(string text)
   {
      var problems = new List<RecipeProblem>();
      // Past 20 problems, later ones are dropped. The count then stops growing, so the
      // before-and-after count checks in the step loop no longer see new problems.
      void Add(string at, string message) { if (problems.Count < 20) problems.Add(new(at, message)); }
      // A failure with the problems so far and no columns or uses.
      Parsed No() => new(null, [.. problems], [], []);

      if (string.IsNullOrWhiteSpace(text)) { Add("recipe", "The recipe is empty."); return No(); }
      // The limit counts UTF-16 characters of the string, not encoded bytes.
      if (text.Length > 8192) { Add("recipe", "The recipe is longer than 8 KB."); return No(); }

      JsonDocument document;
      try
      {
         // Comments are skipped and trailing commas accepted. Nesting deeper than 16 levels fails
         // as a JsonException and is reported like any other malformed JSON.
         document = JsonDocument.Parse(text, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, MaxDepth = 16 });
      }
      catch (JsonException error) { Add("recipe", $"This is not JSON: {error.Message}"); return No(); }

      // The document is disposed at the end of this block, so every JsonElement read has to happen
      // inside it. Only strings and built records leave the block.
      using (document)
      {
         var root = document.RootElement;
         if (root.ValueKind != JsonValueKind.Object) { Add("recipe", "A recipe is an object: { \"source\": ..., \"steps\": [...], \"view\": {...} }."); return No(); }

         // Unknown top-level keys are reported, with a suggestion, but parsing goes on.
         Known(root, "recipe", ["recipe", "title", "source", "steps", "view", "scope"], Add);
         var version = 1;
         // With no "recipe" key the version stays 1. A non-number such as "1" short-circuits
         // before TryGetInt32, and 2 parses into version but is reported, so the result fails
         // either way.
         if (root.TryGetProperty("recipe", out var declared)
            && (declared.ValueKind != JsonValueKind.Number || !declared.TryGetInt32(out version) || version != 1))
            Add("recipe", "recipe is the format's version: 1.");

         var title = "";
         // Title is optional. The trim is assigned inside the condition, so title holds the
         // trimmed text even when it is reported as too long; a non-string title leaves "".
         if (root.TryGetProperty("title", out var titled))
            if (titled.ValueKind != JsonValueKind.String) Add("title", "title is text.");
            else if ((title = titled.GetString()!.Trim()).Length > 48)
               Add("title", "title is longer than 48 characters.");

         // The source is the table the rows come from; it decides the columns and everything else.
         RecipeVocabulary.SourceInfo? source = null;
         // When the source is missing, not a string or unknown, source stays null. The column
         // lookup below then stays quiet, so one bad source does not set off a "No column" problem
         // for every step.
         if (!root.TryGetProperty("source", out var sourceProperty) || sourceProperty.ValueKind != JsonValueKind.String)
            Add("source", $"source names the data: {Names(RecipeVocabulary.Sources.Select(x => x.Name))}.");
         else if ((source = RecipeVocabulary.Source(sourceProperty.GetString())) is null)
            Add("source", $"No source \"{sourceProperty.GetString()}\".{Suggest(sourceProperty.GetString()!, RecipeVocabulary.Sources.Select(x => x.Name), "Sources")}");

         // Scope narrows the scan to where the recipe is said to run
         RecipeScope? scope = null;
         if (root.TryGetProperty("scope", out var scoped))
         {
            // A null source also trips this check, so a scope next to a bad source gets its own
            // problem as well.
            if (source?.Name != "scan")
               Add("scope", "Only the scan source takes a folder scope.");
            if (scoped.ValueKind != JsonValueKind.Object) Add("scope", "scope is an object with mode: tab, selection, root or fixed.");
            else
            {
               Known(scoped, "scope", ["mode", "folder"], Add);
               // A missing or non-string mode becomes "", which the next check rejects. The scope
               // is still built, but the recipe fails because of that problem.
               var mode = scoped.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "";
               if (mode is not ("tab" or "selection" or "root" or "fixed"))
                  Add("scope.mode", "mode is tab, selection, root or fixed.");

               string? folder = null;
               if (mode == "fixed")
               {
                  // Only a string that Path.IsPathFullyQualified accepts reaches Paths.Normalize.
                  // An ArgumentException from Normalize becomes a problem rather than escaping
                  // Parse.
                  if (!scoped.TryGetProperty("folder", out var given) || given.ValueKind != JsonValueKind.String
                     || !Path.IsPathFullyQualified(given.GetString()))
                     Add("scope.folder", "A fixed folder must be an absolute path.");
                  else try { folder = Paths.Normalize(given.GetString()!); }
                     catch (ArgumentException) { Add("scope.folder", "That folder path is not valid."); }
               }
               else if (scoped.TryGetProperty("folder", out _)) Add("scope.folder", "Only fixed scope takes a folder.");

               scope = new(mode, folder);
            }
         }

         // The columns the rows have at this point of the steps
         var columns = source?.Columns.Select(c => c.Column).ToList() ?? new List<RecipeColumn>();
         // Ordinal set, so "CPU" and "cpu" are recorded as different names.
         var uses = new HashSet<string>(StringComparer.Ordinal);
         var steps = new List<RecipeStep>();
         // Names where the current columns came from for error messages: the source name at first,
         // then "the rows after steps[1] (group)" once a group replaces them.
         var after = source?.Name ?? "the source";

         // A column the rows have now, or a problem that names the ones they have
         RecipeColumn? Column(string at, string name)
         {
            // The name is recorded before the lookup, so Uses also holds names that were not
            // found.
            uses.Add(name);
            var found = columns.FirstOrDefault(c => c.Name == name);
            // A miss is reported only when the source is known; with an unknown source the list is
            // empty, and every lookup would otherwise fail.
            if (found is null && source is not null)
               Add(at, $"No column \"{name}\" in {after}.{Suggest(name, columns.Select(c => c.Name), "Columns")}");
            // Null tells callers the problem has already been reported, or that the source was
            // unknown.
            return found;
         }

         // The steps, in order. A step with problems changes no columns.
         if (root.TryGetProperty("steps", out var stepper))
         {
            // Steps are optional, and an absent key means no steps. More than 16 entries is
            // rejected without checking any of them.
            if (stepper.ValueKind != JsonValueKind.Array) Add("steps", "steps is a list: [ { \"where\": ... }, { \"group\": ... } ].");
            else if (stepper.GetArrayLength() > 16)
               Add("steps", "At most 16 steps.");
            else
            {
               var at = 0;
               foreach (var entry in stepper.EnumerateArray())
               {
                  // The post-increment gives zero-based paths: the first step is "steps[0]".
                  var where = $"steps[{at++}]";
                  // One requires an object with exactly one key from the step vocabulary. On
                  // failure it has already recorded why, and the entry is skipped.
                  if (One(entry, where, RecipeVocabulary.Steps.Select(x => x.Name), "step", Add) is not (var kind, var body))
                     continue;
                  var here = $"{where}.{kind}";
                  // Group, compute and columns steps change the column list only if no new problem
                  // was recorded while they were read. Even an unknown key inside the step blocks
                  // the change, so later steps see the columns from before it.
                  var fault = problems.Count;

                  switch (kind)
                  {
                     case "where":
                        // A where step never changes the columns. Where returns null for most
                        // problems, but an unknown key or a bad "not" still yields a test; the
                        // recipe fails anyway because of the recorded problem.
                        if (Where(body, here, Column, Add) is { } test) steps.Add(test);
                        break;

                     case "group":
                        if (Group(body, here, Column, Add) is not (var grouped, var made)) break;
                        if (problems.Count != fault) break;
                        // The group's output replaces the list entirely, with the by columns first
                        // and then the added ones, so later steps can name only those.
                        steps.Add(grouped); columns = made;
                        after = $"the rows after {where} (group)";
                        break;

                     case "sort":
                        if (body.ValueKind != JsonValueKind.Object) { Add(here, "sort is { \"by\": \"column\", \"descending\": true }."); break; }
                        Known(body, here, ["by", "descending"], Add);
                        if (!body.TryGetProperty("by", out var by) || by.ValueKind != JsonValueKind.String)
                        { Add($"{here}.by", "by names the column to sort by."); break; }
                        // Descending defaults to false. A value that is not a boolean is reported
                        // below and also counts as false here.
                        var reversed = body.TryGetProperty("descending", out var flag) && flag.ValueKind == JsonValueKind.True;
                        if (body.TryGetProperty("descending", out flag)
                           && flag.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                           Add($"{here}.descending", "descending is true or false.");
                        // The column is looked up last, so the sort is added only when its by
                        // column exists now; sorting never changes the columns.
                        if (Column($"{here}.by", by.GetString()!) is not null)
                           steps.Add(new RecipeSort(by.GetString()!, reversed));
                        break;

                     case "compute":
                        if (Compute(body, here, columns, uses, Add) is not (var computed, var added)) break;
                        if (problems.Count != fault) break;
                        // The new column goes at the end. Spreading into a new list leaves the
                        // list that Compute was given unchanged.
                        steps.Add(computed); columns = [.. columns, added];
                        break;

                     case "top":
                        // TryGetInt32 rejects fractions such as 2.5 and numbers outside the int
                        // range, so both get the same message as 0 or 1001.
                        if (body.ValueKind == JsonValueKind.Number && body.TryGetInt32(out var limit) && limit is >= 1 and <= 1000)
                        { steps.Add(new RecipeTop(limit)); break; }
                        Add(here, "top is a whole number, 1 to 1000.");
                        break;

                     // Any other step name that One accepted is read as a columns step.
                     default:   // columns
                        if (Shown(body, here, Column, Add) is { } shown && problems.Count == fault)
                        {
                           steps.Add(new RecipeColumns(shown));
                           // Rebuilds the list in the shown order, each column copied with the
                           // given label or "". For [cpu, memory, program] and ["memory",
                           // {"column":"program","label":"Program"}] the result is [memory,
                           // program labelled "Program"]. First cannot miss, because Shown keeps
                           // only names the lookup found.
                           columns = shown.Select(x => columns.First(c => c.Name == x.Column) with { Label = x.Label ?? "" }).ToList();
                        }
                        break;
                  }
               }
            }
         }

         // The view: how the rows are shown
         RecipeView? view = null;
         // The view is required, and it is checked against the columns left after all steps.
         if (!root.TryGetProperty("view", out var viewed))
            Add("view", $"view says how to show the rows: {Names(RecipeVocabulary.Views.Select(x => x.Name))}.");
         else if (One(viewed, "view", RecipeVocabulary.Views.Select(x => x.Name), "view", Add) is (var shape, var settings))
            view = View(shape, settings, $"view.{shape}", columns, Column, Add);

         // On failure the columns and uses gathered so far are still returned alongside the
         // problems.
         if (problems.Count > 0 || source is null || view is null)
            return new(null, [.. problems], [.. columns], [.. uses]);

         return new(new(version, title, source.Name, steps.ToArray(), view, scope), [], [.. columns], [.. uses]);
      }
   }

   /// <summary>
   /// Reads one filter: the column, exactly one operator with its values, and an optional not.
   /// Values are normalised to strings and checked against the column's type before a RecipeWhere
   /// is built; most problems return null.
   /// </summary>
   private static RecipeWhere? Where(JsonElement element, string where, Func<string, string, RecipeColumn?> column, Action<string, string> problem)
   {
      if (element.ValueKind != JsonValueKind.Object)
      { problem(where, "where is { \"column\": \"cpu\", \"at_least\": 5 }."); return null; }

      var operators = RecipeVocabulary.Operators.Select(o => o.Name).ToArray();
      // Allowed keys are every operator name plus column and not.
      Known(element, where, [.. operators, "column", "not"], problem);

      if (!element.TryGetProperty("column", out var name) || name.ValueKind != JsonValueKind.String)
      { problem(where + ".column", "column names the column to test."); return null; }

      var given = operators.Where(o => element.TryGetProperty(o, out _)).ToArray();
      // Zero operators, or two such as at_least and at_most together, are both rejected.
      if (given.Length != 1) { problem(where, $"Give one operator: {Names(operators)}."); return null; }
      var op = given[0];
      var where_op = where + "." + op;

      var negated = false;
      if (element.TryGetProperty("not", out var not))
      {
         if (not.ValueKind is JsonValueKind.True or JsonValueKind.False) negated = not.GetBoolean();
         else problem(where + ".not", "not is true or false.");
      }

      // The column is looked up before the values are checked, so its name lands in Uses and a
      // miss is reported even if the values are bad too.
      var held = column(where + ".column", name.GetString()!);
      // Cannot throw: op was chosen from keys found on this element.
      var argument = element.GetProperty(op);
      string[] values;
      if (op == "known")
      {
         if (argument.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) { problem(where_op, "known is true or false."); return null; }
         // Known takes a boolean, stored as the string "true" or "false" so every operator carries
         // string values.
         values = [argument.GetBoolean() ? "true" : "false"];
      }
      else
      {
         // A single value is treated as a one-element list: "at_least": 5 gives ["5"], and
         // "equals": ["a", 3.5] gives ["a", "3.5"].
         var each = argument.ValueKind == JsonValueKind.Array ? argument.EnumerateArray().ToArray() : [argument];
         if (each.Length == 0 || each.Length > 32) { problem(where_op, $"Give 1 to {32} values."); return null; }
         if (each.Any(x => x.ValueKind is not (JsonValueKind.String or JsonValueKind.Number))) { problem(where_op, "Values are text or numbers."); return null; }
         // Numbers are written in the invariant culture, so 1e3 becomes "1000" whatever the
         // machine's locale.
         values = each.Select(x => x.ValueKind == JsonValueKind.Number ? x.GetDouble().ToString(CultureInfo.InvariantCulture) : x.GetString()!).ToArray();
      }

      // The type checks below need the column, so a missing one stops here after its values' shape
      // has been checked.
      if (held is null) return null;              // Named already, with what columns there are
      if (op == "contains" && !held.Textual)
      { problem(where_op, $"contains tests text; {held.Name} is {Kind(held)}."); return null; }
      else if ((op == "at_least" || op == "at_most") && held.Type != RecipeType.Number)
      { problem(where_op, $"{op} compares numbers; {held.Name} is {Kind(held)}."); return null; }
      else if (op == "under" && held.Type != RecipeType.Path)
      { problem(where_op, $"under tests a path; {held.Name} is {Kind(held)}."); return null; }
      else if ((op == "within" || op == "older_than") && held.Type != RecipeType.Time)
      { problem(where_op, $"{op} tests a time; {held.Name} is {Kind(held)}."); return null; }
      else if (op == "equals" && held.Type == RecipeType.Time)
      { problem(where_op, "Times are tested with within or older_than."); return null; }

      foreach (var written in values)
      {
         // Each value is checked for its operator: "within": "10 min" passes because Duration
         // gives 600. Equals on a number column needs a number, and on other columns any non-empty
         // text. Known's "true" and "false" pass the length test.
         var ok = op switch
         {
            "at_least" or "at_most" => Number(written) is not null,
            "equals" when held.Type == RecipeType.Number => Number(written) is not null,
            "within" or "older_than" => Duration(written) is not null,
            "under" => Path.IsPathFullyQualified(written),
            _ => written.Length > 0
         };
         if (!ok)
         {
            problem(where_op, op switch
            {
               "within" or "older_than" => $"\"{written}\" is not a duration such as 30 s, 10 min or 2 h.",
               "under" => $"\"{written}\" is not a full path to a folder.",
               _ when held.Type == RecipeType.Number => $"\"{written}\" is not a number such as 5, 5%, 10 MB or 2 MB/s.",
               _ => "A value is empty.",
            });
            // The first bad value ends the check, so only one value problem is reported per test.
            return null;
         }
      }
      return new RecipeWhere(held.Name, op, values, negated);
   }

   // A group: the key columns, then what each adds up for
   private static (RecipeGroup, List<RecipeColumn>)? Group(JsonElement element, string where, Func<string, string, RecipeColumn?> column, Action<string, string> problem)
   {
      // Reads a group: the key columns from by and the aggregates from add. It builds the output
      // column list and returns it with the RecipeGroup; the caller applies it only if no problem
      // was recorded.
      if (element.ValueKind != JsonValueKind.Object)
      { problem(where, "group is { \"by\": [\"program\"], \"add\": { \"memory\": \"sum memory\" } }."); return null; }

      Known(element, where, ["by", "add"], problem);

      var names = new List<string>();
      // by is one column or a list of them; [] gives one row of totals
      if (element.TryGetProperty("by", out var by))
      {
         // By may be one name or a list; an empty list is accepted and leaves only the added
         // columns.
         var each = by.ValueKind == JsonValueKind.Array ? by.EnumerateArray().ToArray() : [by];
         if (each.Any(x => x.ValueKind != JsonValueKind.String)) { problem(where + ".by", "by is a list of column names; [] gives one row of totals."); return null; }
         names.AddRange(each.Select(x => x.GetString()!));
      }
      else { problem(where + ".by", "by is a list of column names; [] gives one row of totals."); return null; }

      var columns = new List<RecipeColumn>();
      foreach (var name in names)
      {
         var held = column(where + ".by", name);
         if (held is not null)
         {
            // A repeated by column is reported and kept once, so the output has no duplicate
            // names.
            if (columns.Any(o => o.Name == name)) problem(where + ".by", $"{name} is named twice.");
            else columns.Add(held);
         }
      }

      var aggregates = new List<RecipeAggregate>();
      if (element.TryGetProperty("add", out var added))
      {
         if (added.ValueKind != JsonValueKind.Object) { problem(where + ".add", "add is { \"name\": \"sum memory\", \"copies\": \"count\" }."); return null; }
         foreach (var property in added.EnumerateObject())
         {
            var here = where + ".add." + property.Name;
            // IsName requires 1 to 32 characters, a lower-case ASCII letter first, then lower-case
            // letters, digits or _.
            if (!IsName(property.Name)) { problem(here, "A new column's name is lower-case letters, digits and _, starting with a letter, at most 32."); continue; }
            // Clashes are checked against the by columns and the columns added so far in this
            // group, not against the columns the rows had before.
            if (columns.Any(o => o.Name == property.Name)) { problem(here, $"{property.Name} is a column already."); continue; }
            if (property.Value.ValueKind != JsonValueKind.String || property.Value.GetString() is not string text)
            { problem(here, "Say what it adds up: count, or distinct, sum, average, min or max and a column, such as \"sum memory\"."); continue; }

            // A count takes no column; the rest take one
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // For example, "sum memory" splits into ["sum", "memory"], and extra spaces are
            // dropped by RemoveEmptyEntries.
            var aggregate = words.Length > 0 ? words[0] : "";
            if (RecipeVocabulary.Aggregates.All(x => x.Name != aggregate))
            {
               problem(here, $"No way to add up \"{aggregate}\".{Suggest(aggregate, RecipeVocabulary.Aggregates.Select(x => x.Name), "They are")}");
               continue;
            }
            if (aggregate == "count")
            {
               if (words.Length != 1) { problem(here, "count takes no column."); continue; }
               aggregates.Add(new(property.Name, aggregate, null));
               // A count is a Number column with the Count unit.
               columns.Add(new(property.Name, RecipeType.Number, MachineUnit.Count, false, "", false));
               continue;
            }
            // Every aggregate except count needs exactly two words: its name and one column.
            if (words.Length != 2) { problem(here, $"{aggregate} takes one column, such as \"{aggregate} memory\"."); continue; }

            var source = column(here, words[1]);
            if (source is null) continue;
            // Distinct works on a column of any type; the rest need a number column.
            if (aggregate != "distinct" && source.Type != RecipeType.Number)
            { problem(here, $"{aggregate} needs a number; {source.Name} is {Kind(source)}."); continue; }

            aggregates.Add(new(property.Name, aggregate, source.Name));
            // Distinct yields a count, while the other aggregates keep the source column's unit
            // and Varies flag.
            columns.Add(aggregate == "distinct"
               ? new(property.Name, RecipeType.Number, MachineUnit.Count, false, "", false)
               : new(property.Name, RecipeType.Number, source.Unit, source.Varies, "", false));
         }
      }

      // Checked after duplicate and bad entries have been reported, so those problems stand even
      // when the group is rejected here.
      if (columns.Count > 24) { problem(where, "At most 24 columns."); return null; }
      if (columns.Count == 0) { problem(where, "A group needs by columns or added ones."); return null; }
      // The names go in as written, including any that were reported; the caller's count check
      // then discards such a group.
      return (new(names.ToArray(), aggregates.ToArray()), columns);
   }

   // A computed column: a formula over the columns the rows have
   private static (RecipeCompute, RecipeColumn)? Compute(JsonElement element, string where, List<RecipeColumn> columns, HashSet<string> uses, Action<string, string> problem)
   {
      // Reads a computed column: a new name, a formula compiled against the current columns and an
      // optional unit. It returns the step together with the column it adds.
      if (element.ValueKind != JsonValueKind.Object)
      { problem(where, "compute is { \"name\": \"per_copy\", \"formula\": \"memory / copies\", \"unit\": \"bytes\" }."); return null; }
      Known(element, where, ["name", "formula", "unit"], problem);

      if (!element.TryGetProperty("name", out var named) || named.ValueKind != JsonValueKind.String || !IsName(named.GetString()))
      { problem(where + ".name", "name is the new column's name: lower-case letters, digits and _, starting with a letter, at most 32."); return null; }
      var name = named.GetString()!;
      // A new name may not repeat any column the rows have at this step.
      if (columns.Any(c => c.Name == name)) { problem(where + ".name", name + " is a column already."); return null; }

      if (!element.TryGetProperty("formula", out var written) || written.ValueKind != JsonValueKind.String)
      { problem(where + ".formula", "formula is text, such as \"memory / copies\"."); return null; }
      MachineUnit? unit = null;
      if (element.TryGetProperty("unit", out var given))
      {
         // A non-string unit, or one that RecipeVocabulary.UnitOf does not know, ends as null and
         // is reported.
         unit = given.ValueKind == JsonValueKind.String ? RecipeVocabulary.UnitOf(given.GetString()) : null;
         if (unit is null) { problem(where + ".unit", "unit is one of " + Names(RecipeVocabulary.UnitNames) + "."); return null; }
      }

      // Compile returns null with a reason on failure. The reason becomes the formula problem as
      // it stands.
      var compiled = RecipeFormula.Compile(written.GetString()!, columns, out var reason);
      if (compiled is null) { problem(where + ".formula", reason!); return null; }
      // Columns the formula reads are added to Uses, because they do not pass through the column
      // lookup.
      foreach (var used in compiled.Uses) uses.Add(used);

      // A unit is allowed only when the formula gives a number; the message names what it gives
      // instead.
      if (unit is not null && compiled.Kind != RecipeFormula.Kind.Number)
      { problem(where + ".unit", "Only a number has a unit; this formula gives " + (compiled.Kind == RecipeFormula.Kind.Time ? "a time." : "text.")); return null; }

      // The formula's result kind picks the column type. A number without a unit gets Count, and
      // time and text columns also carry Count.
      var made = compiled.Kind switch
      {
         RecipeFormula.Kind.Number => new RecipeColumn(name, RecipeType.Number, unit ?? MachineUnit.Count, false, "", false),
         RecipeFormula.Kind.Time => new RecipeColumn(name, RecipeType.Time, MachineUnit.Count, false, "", false),
         _ => new RecipeColumn(name, RecipeType.Text, MachineUnit.Count, false, "", false),
      };
      // The step keeps the formula text as written, not the compiled form.
      return (new(name, written.GetString()!, unit), made);
   }

   // The columns to keep, in order, each by name or with a label of its own
   private static RecipeShown[]? Shown(JsonElement element, string where, Func<string, string, RecipeColumn?> column, Action<string, string> problem)
   {
      // Reads the columns to keep, in order. Each entry is a name, or an object with column and an
      // optional label. It returns the entries that name existing columns, even when problems were
      // recorded, because the caller compares problem counts.
      if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() == 0 || element.GetArrayLength() > 24)
      { problem(where, "columns is a list of 1 to 24 names, or { \"column\": \"memory\", \"label\": \"Memory\" }."); return null; }

      var shown = new List<RecipeShown>();
      var at = 0;
      foreach (var entry in element.EnumerateArray())
      {
         var here = $"{where}[{at++}]";
         string? name = null, label = null;
         if (entry.ValueKind == JsonValueKind.String) name = entry.GetString();
         else if (entry.ValueKind == JsonValueKind.Object)
         {
            Known(entry, here, ["column", "label"], problem);
            if (entry.TryGetProperty("column", out var named) && named.ValueKind == JsonValueKind.String) name = named.GetString();
            if (entry.TryGetProperty("label", out var labeled))
            {
               // The label is trimmed first, so "  Memory " is stored as "Memory", and a label of
               // only spaces is rejected.
               if (labeled.ValueKind == JsonValueKind.String && labeled.GetString()!.Trim() is { Length: > 0 and <= 32 } trimmed) label = trimmed;
               else problem(here + ".label", "label is text of 1 to 32 characters.");
            }
         }

         // An object entry without a string column key ends up here with no name.
         if (name is null) problem(here, "Name a column.");
         else if (column(here, name) is not null)
         {
            // Repeats are reported and kept once.
            if (shown.Any(x => x.Column == name)) problem(here, name + " is shown twice.");
            else shown.Add(new(name, label));
         }
      }
      return shown.ToArray();
   }

   // A view: a table, or bars, a graph or a readout of a number column
   private static RecipeView? View(string kind, JsonElement element, string where, List<RecipeColumn> columns, Func<string, string, RecipeColumn?> column, Action<string, string> problem)
   {
      // Reads the view settings for the given kind. Table takes no keys; bars, graph and readout
      // need a number column in value and take the extra keys listed next.
      if (element.ValueKind != JsonValueKind.Object)
      { problem(where, $"{kind} takes an object, such as {{ \"value\": \"memory\" }}; a table takes {{}}."); return null; }
      // Every kind other than bars, graph and readout allows no keys, so any key inside a table's
      // object is reported as unknown.
      Known(element, where, kind switch
      {
         "bars" => ["value", "label", "max"],
         "graph" => ["value", "lines"],
         "readout" => ["value", "label", "warn_at"],
         _ => [],
      }, problem);

      // A table returns before value is read, so it needs no column.
      if (kind == "table") return new(kind, null, null, null, null, null);

      // An absent key gives null with no problem; a non-string value or a column that is missing
      // is reported.
      string? Column(string key)
      {
         if (!element.TryGetProperty(key, out var property)) return null;
         if (property.ValueKind != JsonValueKind.String) { problem($"{where}.{key}", $"{key} names a column."); return null; }
         return column($"{where}.{key}", property.GetString()!)?.Name;
      }

      double? Number(string key)
      {
         if (!element.TryGetProperty(key, out var property)) return null;
         // Accepts a JSON number, or a string parsed by Number such as "80%". Anything else
         // becomes null and is reported below.
         var limit = property.ValueKind == JsonValueKind.Number ? property.GetDouble()
            : property.ValueKind == JsonValueKind.String ? RecipeParser.Number(property.GetString()!) : null;
         if (limit is null) problem($"{where}.{key}", $"{key} is a number in the value's unit, such as 70, 80% or 5 MB/s.");
         return limit;
      }

      var value = Column("value");
      // Value is required for these kinds. First cannot miss, because a non-null name came from a
      // lookup in this same list of columns.
      if (!element.TryGetProperty("value", out _)) problem($"{where}.value", "value names the number column to show.");
      else if (value is not null && columns.First(c => c.Name == value) is var number && number.Type != RecipeType.Number)
         problem($"{where}.value", $"value must be a number column; {value} is {Kind(number)}.");

      // The optional lookups run inside these arms, so their problems are recorded here. Bars
      // reads label and max, graph reads lines, and any other kind reads label and warn_at.
      return kind switch
      {
         "bars" => new RecipeView(kind, value, Column("label"), null, Number("max"), null),
         "graph" => new RecipeView(kind, value, null, Column("lines"), null, null),
         _ => new RecipeView(kind, value, Column("label"), null, null, Number("warn_at")),
      };
   }

   // A JSON number or a number with its unit, such as 70, 80% or 5 MB/s
   public static double? Number(string text)
   {
      var value = text.Trim();
      // A trailing "/s" is stripped case-insensitively before the rest goes to
      // FilterValues.TryNumber, so "5 MB/s" is parsed as "5 MB".
      if (value.EndsWith("/s", StringComparison.OrdinalIgnoreCase)) value = value[..^2];
      return FilterValues.TryNumber(value, false, out var number) ? number : null;
   }

   // A duration for within and older_than, in seconds: 30 s, 10 min, 2 h
   public static double? Duration(string text)
   {
      // Case and spaces are dropped first, so "10 Min" and "10min" read alike.
      var value = text.Trim().ToLowerInvariant().Replace(" ", "");
      // A leading sign or dot, as in "-5s" or ".5h", is rejected here.
      if (value.Length == 0 || !char.IsAsciiDigit(value[0])) return null;
      // The suffix sets only the scale: a trailing h gives 3600, then min, mins or m gives 60, and
      // anything else gives 1. So "2 h" is 7200, "10 min" is 600 and "30" is 30 seconds.
      var scale = value.EndsWith('h') ? 3_600.0 : value.EndsWith("min") || value.EndsWith("mins") || value.EndsWith('m') ? 60.0 : 1.0;
      // TrimEnd strips the whole trailing run of unit letters before parsing, so "1.5h" parses 1.5
      // and gives 5400. Infinite and negative results give null.
      return double.TryParse(value.TrimEnd('h', 'm', 'i', 'n', 's'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) && number >= 0 ? number * scale : null;
   }

   /// <summary>An object that must have exactly one key</summary>
   private static (string Name, JsonElement Value)? One(JsonElement element, string where, IEnumerable<string> allowed, string what, Action<string, string> problem)
   {
      var names = allowed.ToArray();
      // An empty object and one with two keys both get the same "one key" message listing the
      // allowed names.
      if (element.ValueKind != JsonValueKind.Object || element.EnumerateObject().Count() != 1)
      { problem(where, $"A {what} is an object with one key: {Names(names)}."); return null; }
      var property = element.EnumerateObject().First();
      // The key must be one of the allowed names, which is where a near miss gets its suggestion.
      if (!names.Contains(property.Name)) { problem(where, $"No {what} \"{property.Name}\".{Suggest(property.Name, names, "They are")}"); return null; }
      return (property.Name, property.Value);
   }

   private static void Known(JsonElement element, string where, string[] allowed, Action<string, string> problem)
   {
      // Every unknown key is reported on its own path, and reading continues.
      foreach (var property in element.EnumerateObject())
         if (!allowed.Contains(property.Name))
            problem($"{where}.{property.Name}", $"Unknown key \"{property.Name}\".{Suggest(property.Name, allowed, "Keys here")}");
   }

   private static bool IsName(string? name) => name
      is { Length: > 0 and <= 32 } and [var first, ..] && char.IsAsciiLetterLower(first)
      && name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '_');

   // A column's kind, the way the errors speak of it
   private static string Kind(RecipeColumn c) => c.Type switch
   {
      RecipeType.Number => "a number",
      RecipeType.Time => "a time",
      RecipeType.Path => "a path",
      RecipeType.Country => "a country",
      RecipeType.Address => "an address",
      _ => "text",
   };

   // Names, the way the errors list them
   private static string Names(IEnumerable<string> names) => string.Join(", ", names);

   /// <summary>The closest name to an unknown one, or a short list of them</summary>
   private static string Suggest(string given, IEnumerable<string> names, string listed)
   {
      var all = names.ToArray();
      // Only the given name is lower-cased; the candidates are compared as they are.
      var closest = all.Select(n => (Name: n, Distance: Distance(given.ToLowerInvariant(), n))).OrderBy(x => x.Distance).FirstOrDefault();
      // The allowed distance grows with the given name's length. "memroy" (6 letters) allows 2 and
      // is one swap from "memory", so it is suggested. A two-letter name allows only 1, and an
      // empty candidate list leaves Name null.
      if (closest.Name is not null && closest.Distance <= Math.Max(1, given.Length / 3)) return " Did you mean \"" + closest.Name + "\"?";
      // With no close match, up to 16 candidates are listed after the label; a longer list, or
      // none, adds nothing.
      return all.Length is > 0 and <= 16 ? $" {listed}: {Names(all)}." : "";
   }

   // Damerau-Levenshtein, so two swapped letters count as one edit
   private static int Distance(string a, string b)
   {
      // d[i, j] holds the edits between the first i characters of a and the first j of b. The
      // first row and column count pure insertions and deletions.
      var d = new int[a.Length + 1, b.Length + 1];
      for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
      for (var j = 0; j <= b.Length; j++) d[0, j] = j;
      for (var i = 1; i <= a.Length; i++)
         for (var j = 1; j <= b.Length; j++)
         {
            // The cheapest of deleting, inserting, or keeping or substituting the current
            // character.
            d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
               d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            // An adjacent swap costs one edit from two steps back: "ab" against "ba" gives d[2, 2]
            // = d[0, 0] + 1 = 1 instead of 2. Only a directly neighbouring pair is treated as one
            // swap.
            if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
         }
      return d[a.Length, b.Length];
   }
}
