/*
 * Runs one recipe against a scan catalog in SQLite by turning each step into a common table
 * expression (q0, q1, …) that reads the one before it, with C# callbacks registered as SQLite
 * functions for predicates, formulas, grouping keys and scope checks. Run opens the catalog, sets
 * up cancellation and a time budget that interrupt SQLite, and switches the connection to
 * read-only. It then opens a deferred transaction, checks that the folder exists, builds the CTE
 * chain and counts the rows when there is no top step. Finally it reads the displayed rows, joined
 * back to their catalog entries. The columns and origins lists are rewritten step by step, and a
 * single parameter list collects the values bound by every step.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrariVo;
//
// Execution of one validated recipe over a scan snapshot. Every value and operator filter
// is a bound parameter; identifiers exist only as vocabulary-owned SQL fragments and newly materialized names.
//
internal static class ScanRecipeQuery {
  /// <summary>
  /// Both the timeout source and the progress handler read this, so changing it affects every later
  /// Run.
  /// </summary>
  internal static TimeSpan Budget = TimeSpan.FromSeconds(10);
  /// <summary>
  /// Optional hooks that Run calls after startup and just before the row query; when null they do
  /// nothing.
  /// </summary>
  internal static Action TestStarted, TestBeforeRows;

  // Decoding follows the column's type: numbers become doubles, times decode their ticks to the
  // UTC instant, and anything else becomes text.
  internal static object Value(object sql, RecipeColumn column) => Value(sql, column.Type);

  /// <summary>
  /// Null and DBNull both decode to null before the type is considered; for example, a stored long
  /// 5 in a Number column becomes 5.0.
  /// </summary>
  private static object Value(object sql, RecipeType type) {
    if (sql == null || sql is DBNull) return null;
    return type switch
    {
      RecipeType.Number => Convert.ToDouble(sql),
      RecipeType.Time => new DateTime(Convert.ToInt64(sql), DateTimeKind.Utc),
      _ => Convert.ToString(sql),
    };
  }

  /// <summary>
  /// Aggregate state for brarivo_first: the lowest order seen so far and the value that came with
  /// it.
  /// </summary>
  private sealed record First(long Order, object Value);
  /// <summary>
  /// Converts formula results back into values SQLite can store: DateTime becomes ticks, so that
  /// Value decodes it again as Time, and bool becomes "yes" or "no" text.
  /// </summary>
  private static object SqlValue(object value) => value switch
  {
    DateTime date => date.Ticks,
    bool bit => bit ? "yes" : "no",
    _ => value,
  };

  //
  // Folder totals are measured only for a fully scanned root; otherwise they are reported as
  // partial. A folder without metadata in the scan yields an empty table with a notice.
  //
  public static RecipeResult Run(Recipe recipe, string filter, string folder, ScanRead scan, CancellationToken cancel, DateTime? clock = null) {
    // Fixed once, so every time filter and formula in this run measures against the same instant.
    DateTime now = clock ?? DateTime.UtcNow;
    // Used both for the budget check in the progress handler and for the duration reported in
    // coverage.
    long start = Stopwatch.GetTimestamp();
    using SqliteConnection db = ScanCatalog.Open(scan.File);
    using CancellationTokenRegistration cancellation = cancel.Register(() => SQLitePCL.raw.sqlite3_interrupt(db.Handle));
    // Shared by the timer callback, the progress handler and the catch filters; it is an int so
    // Volatile can read and write it.
    int expired = 0;
    using CancellationTokenSource timeout = new(Budget);
    CancellationToken transactionToken = timeout.Token;
    using CancellationTokenRegistration budget = transactionToken.Register(() => {
      Volatile.Write(ref expired, 1);
      SQLitePCL.raw.sqlite3_interrupt(db.Handle);
    });
    // A nonzero return aborts the current SQLite statement. Checking the elapsed time here as well
    // enforces the budget even if the timer callback has not fired yet.
    var progress = new SQLitePCL.delegate_progress(_ => {
      if (Stopwatch.GetElapsedTime(start) >= Budget) Volatile.Write(ref expired, 1);
      return cancel.IsCancellationRequested || Volatile.Read(in expired) != 0 ? 1 : 0;
    });
    // Runs the handler every 1000 virtual-machine instructions; the finally block removes it again
    // before the connection is disposed.
    SQLitePCL.raw.sqlite3_progress_handler(db.Handle, 1000, progress, null);
    try {
    // Cancellation and the bounded-work budget remain effective during SQLite preparation and reads.
    cancel.ThrowIfCancellationRequested();
    TestStarted?.Invoke();
    using (SqliteCommand query = db.CreateCommand()) {
      // Read-only, with a bounded page cache and in-memory temporary storage.
      query.CommandText = "PRAGMA query_only=ON; PRAGMA cache_size=-8192; PRAGMA temp_store=MEMORY";
      query.ExecuteNonQuery();
    }
    using SqliteTransaction snapshot = db.BeginTransaction(deferred: true);
    // Completeness is read in the same transaction as the rows; a live partial scan or a
    // process-only snapshot never counts as complete.
    bool complete = ScanCatalog.Complete(db, snapshot) && (!scan.Live || !scan.Partial) && !scan.ProcessPathsOnly;
    // If the entries table has no created column, that column is selected as NULL instead of
    // failing.
    bool createdPresent = false;
    using (SqliteCommand shape = db.CreateCommand()) {
      shape.Transaction = snapshot; shape.CommandText = "PRAGMA table_info(entries)";
      using SqliteDataReader fields = shape.ExecuteReader();
      while (fields.Read()) if (fields.GetString(1) == "created") createdPresent = true;
    }
    // Case-insensitive ordinal comparison, used by the folder fallback lookup, text equality and
    // sorting.
    db.CreateCollation("brarivo_ordinal", static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a, b));
    using (SqliteCommand exists = db.CreateCommand()) {
      exists.Transaction = snapshot; exists.CommandText = "SELECT directory FROM entries WHERE path=$folder LIMIT 1";
      exists.Parameters.AddWithValue("$folder", folder);
      object rootInformation = exists.ExecuteScalar();
      // An exact match first, then a case-insensitive one.
      if (rootInformation == null) {
        exists.CommandText = "SELECT directory FROM entries WHERE path=$folder COLLATE brarivo_ordinal LIMIT 1";
        rootInformation = exists.ExecuteScalar();
      }
      // A missing row and a row whose directory flag is 0 (a file) both lead to the empty result.
      if (rootInformation == null || Convert.ToInt64(rootInformation) == 0) {
        var empty = new RecipeTable([], [], ["The covering scan has no folder metadata for this scope. Open it in a map to scan it."]);
        // Returned as information, not a row-level problem; only the scope disclosure is shown.
        return new RecipeResult(empty, null, [], new RecipeCoverage("missing", folder, scan.Root, scan.Written, DateTime.UtcNow, true, false, 0, 0, "", 0));
      }
    }
    // Only rows strictly below the pinned folder; Paths.Under ends the match on a separator, so a
    // sibling such as a folder named with the same prefix plus more letters falls outside the scope.
    db.CreateFunction("brarivo_inside", (string p) => p.Length > folder.Length && Paths.Under(p, folder), true);
    // The extension column and its grouping key share one culture-invariant rule.
    db.CreateFunction("brarivo_extension", (string p) => Path.GetExtension(p).ToLowerInvariant(), true);
    // Folders never reach this function; distinctionKey gives them the key of null instead.
    db.CreateFunction("brarivo_extension_key", (string p) => RecipeRunner.KeyOf(Path.GetExtension(p).ToLowerInvariant()), true);
    // A path's depth below the pinned folder (1 for the root's immediate children), counting the
    // system separator as well as \, as Paths does.
    db.CreateFunction("brarivo_depth", (string p) => p.Substring(folder.TrimEnd('\\', Path.DirectorySeparatorChar).Length).Count(c => c == '\\' || c == Path.DirectorySeparatorChar), true);
    // A scan's scope decides which rows were observed and which folders were enumerated;
    // an unscoped scan observes everything.
    db.CreateFunction("brarivo_observed", (string p) => scan.Scope?.Observes(p, scan.Root) ?? true, true);
    // When the scan has no scope, a folder counts as enumerated unless the scan recorded process
    // paths only.
    db.CreateFunction("brarivo_expanded", (string p) => scan.Scope?.Enumerates(p, scan.Root) ?? !scan.ProcessPathsOnly, true);
    // Value-level grouping keys.
    db.CreateFunction("brarivo_textkey", (string v) => RecipeRunner.KeyOf(v), true);
    db.CreateFunction("brarivo_numberkey", (double? v) => RecipeRunner.KeyOf(v), true);
    // Decodes the stored ticks the same way Value does for Time, so grouping keys match the
    // displayed instants.
    db.CreateFunction("brarivo_timekey", (long? v) => RecipeRunner.KeyOf(v is long ticks ? (object)new DateTime(ticks, DateTimeKind.Utc) : null), true);
    // Keeps the value from the row with the smallest order, and on equal orders the first row
    // seen. For example, rows (3,'a') and (1,'b') yield 'b'.
    db.CreateAggregate("brarivo_first", (First)null, (First state, object[] args) =>
      state == null || Convert.ToInt64(args[1]) < state.Order ? new First(Convert.ToInt64(args[1]), args[0]) : state,
      state => state?.Value, true);
    // columns describes the current cN outputs; origins gives the source column name behind each
    // one, or null for computed and aggregate columns. Both lists are replaced as steps run.
    List<RecipeColumn> columns = RecipeVocabulary.Source("scan").Columns.Select(c => c.Column).ToList();
    List<string> origins = columns.Select(c => c.Name).ToList();
    // parameter() names each value after the list size, so the first value added becomes $p1,
    // because $folder already takes slot 0.
    var parameters = new List<(string Name, object Value)> { ("$folder", folder) };
    string parameter(object value) { string name = "$p" + parameters.Count; parameters.Add((name, value)); return name; }
    // Resolves a name against the current columns list, so its result depends on which steps have
    // already run.
    string column(string name) => "c" + RecipeRunner.Index(columns, name);
    // Builds the SQL key used for GROUP BY and distinct counts, reading columns and origins as
    // they are at the moment of the call.
    string distinctionKey(int i) {
      int path = origins.IndexOf("path"), kind = origins.IndexOf("kind");
      if (origins[i] == "extension" && path >= 0 && kind >= 0)
        return $"CASE WHEN c{kind}='folder' THEN {parameter(RecipeRunner.KeyOf(null))} ELSE brarivo_extension_key(c{path}) END";
      // Other columns are keyed by their type: number, time, or text for everything else.
      return (columns[i].Type == RecipeType.Number ? "brarivo_numberkey" : columns[i].Type == RecipeType.Time ? "brarivo_timekey" : "brarivo_textkey") + "(c" + i + ")";
    }
    // Observation is checked per row only for a scope limited to process paths; otherwise the
    // constant 1 keeps every row observed.
    string observed = (scan.Scope?.ProcessPathsOnly ?? false) ? "brarivo_observed(path)" : "1";
    string expanded = scan.ProcessPathsOnly ? "brarivo_expanded(path)" : "1";
    // Each expression's position becomes its cN name, and column() resolves names through the
    // vocabulary list by the same index, so this array has to follow that list's order.
    string[] sourceFields = [
      "name", "path", "parent", "CASE directory WHEN 1 THEN 'folder' ELSE 'file' END",
      "CASE WHEN directory=0 THEN brarivo_extension(path) END",
      // Unobserved rows have no size; folders report totals only for a complete scan.
      $"CASE WHEN NOT {observed} THEN NULL WHEN directory=0 THEN CAST(bytes AS REAL) WHEN {(complete ? 1 : 0)}=1 THEN CAST(totalbytes AS REAL) END",
      "CASE WHEN directory=0 AND " + observed + " THEN CAST(bytes AS REAL) END",
      "CASE WHEN directory=0 THEN 1.0 WHEN " + (complete ? 1 : 0) + "=1 THEN CAST(files AS REAL) END",
      createdPresent ? "created" : "NULL", "modified", "brarivo_depth(path)",
      "CASE WHEN NOT " + observed + " OR (directory=1 AND NOT " + expanded + ") THEN 'unscanned' ELSE '" + (scan.Live ? "indexed" : "cached") + "' END",
    ];
    // __ord and __link both start as the entry id, and __group starts as NULL; only rows below the
    // folder enter the chain.
    var statements = new List<string> {
      "q0 AS (SELECT " + string.Join(',', sourceFields.Select((expression, i) => expression + " AS c" + i)) +
    ",id AS __ord,id AS __link,NULL AS __group FROM entries WHERE brarivo_inside(path))" };
    // Always names the newest CTE, which the next step selects from.
    string current = "q0";

    // A sort step can advance id past a top step it absorbs.
    for (int id = 0; id < recipe.Steps.Length; id++) {
      RecipeStep step = recipe.Steps[id];
      string output = "q" + (id + 1);
      // The cN names of the columns as they are before this step changes them.
      string[] sources = Enumerable.Range(0, columns.Count).Select(i => "c" + i).ToArray();
      string statement;
      switch (step) {
        case RecipeWhere where: {
          int index = RecipeRunner.Index(columns, where.Column);
          RecipeColumn input = columns[index];
          Func<object, bool> test = RecipeRunner.Test(where, input, now);
          string predicate = "brarivo_where" + id;
          // The C# test is the fallback predicate; the function name includes the step id so that
          // each step registers its own.
          db.CreateFunction(predicate, (object v) => test(Value(v, input)), true);
          string field = "c" + index;
          string sql = predicate + "(" + field + ")";
          // Values[0] compared with "true", XOR Not, chooses IS NOT NULL: "known true" gives IS
          // NOT NULL, and "known true" with Not gives IS NULL.
          if (where.Operator == "known") sql = field + " IS " + ((where.Values[0] == "true") != where.Not ? "NOT " : "") + "NULL";
          else {
            string condition = null;
            if (input.Type == RecipeType.Number) {
              // The values are parsed with a non-null assertion, so they must already be valid
              // numbers.
              double[] values = where.Values.Select(v => RecipeParser.Number(v)!.Value).ToArray();
              // equals allows a relative tolerance: v=2000 allows 2e-6, v=0.5 allows 1e-9.
              // at_least takes the smallest value and at_most the largest, so at_least 10 or 20
              // becomes >=10.
              condition = where.Operator switch
              {
                "equals" => "(" + string.Join(" OR ", values.Select(v => "ABS(" + field + "-" + parameter(v) + ")<=" + parameter(1e-9 * Math.Max(1, Math.Abs(v))))) + ")",
                "at_least" => field + ">=" + parameter(values.Min()),
                "at_most" => field + "<=" + parameter(values.Max()),
                _ => null
              };
            } else if (where.Operator == "equals") {
              // Kind values compare case-insensitively in SQLite's sense; other text uses the ordinal collation.
              condition = field + " COLLATE " + (origins[index] == "kind" ? "NOCASE" : "brarivo_ordinal") + " IN (" +
                string.Join(',', where.Values.Select(v => parameter(v))) + ")";
            } else if (where.Operator is "within" or "older_than") {
              // The age is computed as (now ticks minus stored ticks) / 1e7, which is seconds.
              // within uses the largest duration and older_than the smallest; for example, within
              // 3600 keeps ages of at most 3600 seconds.
              double[] durations = where.Values.Select(v => RecipeParser.Duration(v)!.Value).ToArray();
              condition = "(" + parameter(now.Ticks) + "-" + field + ")/10000000.0" + (where.Operator == "within" ? "<=" + parameter(durations.Max()) : ">" + parameter(durations.Min()));
            }
            // The IS NOT NULL guard keeps unknown values out whether or not Not is set. When
            // condition stays null, the callback predicate is used instead.
            if (condition != null) sql = field + " IS NOT NULL AND " + (where.Not ? "NOT " : "") + "(" + condition + ")";
          }
          statement = "SELECT * FROM " + current + " WHERE " + sql;
          break;
        }
        case RecipeTop top:
          // Display order is synthetic and stable here; final query orders by it.
          statement = "SELECT * FROM " + current + " ORDER BY __ord LIMIT " + parameter(top.Count);
          break;
        case RecipeSort sort: {
          string by = column(sort.By);
          // Nulls sort last because (x IS NULL) is 0 before 1, and the previous __ord breaks ties
          // so the result is stable.
          string order = "(" + by + " IS NULL)," + by + " COLLATE brarivo_ordinal " + (sort.Descending ? "DESC" : "ASC") + ",__ord";
          string source = current;
          // A directly following top is applied in the same ordering and consumed here.
          if (id + 1 < recipe.Steps.Length && recipe.Steps[id + 1] is RecipeTop limit) {
            source = "(SELECT * FROM " + current + " ORDER BY " + order + " LIMIT " + parameter(limit.Count) + ")";
            id++;
          }
          // ROW_NUMBER renumbers __ord so that later steps and the final output follow this sort.
          statement = "SELECT " + string.Join(',', sources) + ",ROW_NUMBER() OVER (ORDER BY " + order + ") AS __ord,__link,__group FROM " + source;
          break;
        }
        case RecipeCompute compute: {
          // A copy made before columns.Add, so the callback decodes its arguments with the columns
          // that existed before this step.
          RecipeColumn[] inputs = columns.ToArray();
          RecipeFormula.Compiled formula = RecipeFormula.Compile(compute.Formula, columns, out string _);
          string compiled = "brarivo_compute" + id;
          // Arguments are decoded with Value using each input column's type, and the result is
          // encoded again with SqlValue.
          db.CreateFunction(compiled, (object[] args) => SqlValue(formula.Evaluate(args.Select((v, i) => Value(v, inputs[i])).ToArray(), now)), true);
          statement = "SELECT " + string.Join(',', sources) + "," + compiled + "(" + string.Join(',', sources) + ") AS c" + columns.Count + ",__ord,__link,__group FROM " + current;
          // The new column's type follows the formula's kind; without a unit it gets Count.
          columns.Add(new RecipeColumn(compute.Name, formula.Kind == RecipeFormula.Kind.Number ? RecipeType.Number : formula.Kind == RecipeFormula.Kind.Time ? RecipeType.Time : RecipeType.Text, compute.Unit ?? MachineUnit.Count, false, "", false));
          origins.Add(null);
          break;
        }
        case RecipeColumns shown: {
          // The chosen columns are renumbered c0, c1, … in the order they are listed.
          statement = "SELECT " + string.Join(',', shown.Shown.Select((s, i) => column(s.Column) + " AS c" + i)) + ",__ord,__link,__group FROM " + current;
          // This must run before columns is replaced, because Index still has to resolve the old
          // names.
          origins = shown.Shown.Select(s => origins[RecipeRunner.Index(columns, s.Column)]).ToList();
          columns = shown.Shown.Select(s => columns[RecipeRunner.Index(columns, s.Column)] with { Label = s.Label ?? "" }).ToList();
          break;
        }
        case RecipeGroup group: {
          int[] by = group.By.Select(n => RecipeRunner.Index(columns, n)).ToArray();
          // Without min or max the bare column and __link are taken as-is; with them, brarivo_first
          // picks the member with the lowest __ord so the values stay deterministic.
          bool bareFirst = group.Add.All(a => a.Aggregate is not ("min" or "max"));
          // The group-by columns come first, as c0 up to cK-1.
          var aggregates = by.Select((b, i) => (bareFirst ? $"c{b}" : $"brarivo_first(c{b},__ord)") + " AS c" + i).ToList();
          var outputs = by.Select(b => columns[b]).ToList();
          foreach (RecipeAggregate aggregate in group.Add) {
            // An aggregate without a column uses index -1 and counts all rows.
            int index = aggregate.Column is null ? -1 : RecipeRunner.Index(columns, aggregate.Column);
            // Averages cannot be inferred from a FILTER/SUM pair: SQLite's AVG skips NULL operands.
            string argument = index < 0 ? "*" : "c" + index;
            // distinct counts the distinct keys of non-null values; any other aggregate name is
            // uppercased into a SQL function (sum becomes SUM), and average becomes AVG.
            string sql = aggregate.Aggregate == "distinct"
              ? $"COUNT(DISTINCT CASE WHEN {argument} IS NOT NULL THEN {distinctionKey(index)} END)"
              : (aggregate.Aggregate == "average" ? "AVG" : aggregate.Aggregate.ToUpperInvariant()) + "(" + argument + ")";
            aggregates.Add(sql + " AS c" + outputs.Count);
            // count and distinct report in Count; other aggregates keep the unit of their source
            // column.
            outputs.Add(aggregate.Aggregate is "count" or "distinct" ? new RecipeColumn(aggregate.Name, RecipeType.Number, MachineUnit.Count, false, "", false)
              : new RecipeColumn(aggregate.Name, RecipeType.Number, columns[index].Unit, false, "", false));
          }
          // parentKey holds when every key is a path or parent column, passthrough when one of
          // them is path, and single when the only key is parent.
          bool parentKey = by.Length > 0 && by.All(b => origins[b] is "path" or "parent");
          bool passthrough = parentKey && by.Any(b => origins[b] == "path");
          bool single = by.Length == 1 && origins[by[0]] == "parent";
          // A group keeps a link to one entry only when all of its members share it.
          string link = bareFirst ? "__link" : "brarivo_first(__link,__ord)";
          string parentValue = single ? (bareFirst ? $"c{by[0]}" : $"brarivo_first(c{by[0]},__ord)") : "NULL";
          // With a path key, the link survives only if every member has one and they are all
          // equal. With a single parent key, the parent text becomes the link, and the final join
          // resolves it by path.
          string groupLink = passthrough ? "CASE WHEN COUNT(__link)=COUNT(*) AND COUNT(DISTINCT __link)=1 THEN " + link + " END"
            : single ? $"CASE WHEN COUNT(DISTINCT CAST(c{by[0]} AS BLOB))=1 THEN {parentValue} END" : "NULL";
          // The group sorts by its earliest member; with no GROUP BY and no input rows, the single
          // row gets 0.
          aggregates.Add("COALESCE(MIN(__ord),0) AS __ord");
          aggregates.Add(groupLink + " AS __link");
          aggregates.Add("NULL AS __group");
          // Built before columns and origins are reassigned, because distinctionKey must see the
          // columns as they were before grouping.
          string groupedInput = "SELECT " + string.Join(',', aggregates) + " FROM " + current + (by.Length == 0 ? "" : " GROUP BY " + string.Join(',', by.Select(distinctionKey)));
          columns = outputs;
          origins = by.Select(b => origins[b]).Concat(group.Add.Select(_ => (string)null)).ToList();
          statements.Add(output + "g AS (" + groupedInput + ")");
          RecipeColumn[] groupColumns = columns.Take(by.Length).ToArray();
          string signature = "brarivo_group" + id;
          // Serializes the group-by names and decoded key values. Text longer than 512 characters
          // is cut to 512 and marks the key as bounded; for example, a 600-character path is
          // stored as its first 512 characters with bounded true.
          db.CreateFunction(signature, (object[] args) => {
            object[] decoded = args.Select((v, i) => Value(v, groupColumns[i])).ToArray();
            bool bounded = decoded.Any(v => v is string text && text.Length > 512);
            return JsonSerializer.Serialize(new RecipeGroupKey(group.By, decoded.Select(v => v is string text && text.Length > 512 ? text[..512] : v).ToArray(), bounded));
          }, true);
          // Reads the grouped CTE and adds the JSON key as __group for each row.
          statement = "SELECT " + string.Join(',', Enumerable.Range(0, columns.Count).Select(i => "c" + i)) + ",__ord,__link," + signature + "(" + string.Join(',', Enumerable.Range(0, by.Length).Select(i => "c" + i)) + ") AS __group FROM " + output + "g";
          break;
        }
        default:
          // Reached only by step types this switch does not handle.
          throw new InvalidOperationException("Unchecked recipe step.");
      }
      // Each step becomes the next CTE, so a later step reads it through current.
      statements.Add(output + " AS (" + statement + ")");
      current = output;
    }

    // The header filter runs after all the steps, so it sees the final columns.
    if (!string.IsNullOrWhiteSpace(filter)) {
      RecipeColumn[] final = columns.ToArray();
      // Header filtering decodes through the same Value rules as the table.
      db.CreateFunction("brarivo_header", (object[] args) => RecipeText.Matches(filter, new RecipeRow(args.Select((v, i) => Value(v, final[i])).ToArray(), null, false, null, null, null), final), true);
      statements.Add("filtered AS (SELECT * FROM " + current + " WHERE brarivo_header(" + string.Join(',', Enumerable.Range(0, columns.Count).Select(i => "c" + i)) + "))");
      current = "filtered";
    }

    string prefix = "WITH " + string.Join(',', statements) + " ", rowsSql;
    using SqliteCommand command = db.CreateCommand();
    command.Transaction = snapshot;
    // One set of bindings serves both the count query and the row query, since both run on this
    // command.
    foreach ((string name, object value) in parameters) command.Parameters.AddWithValue(name, value);
    bool hasTop = Enumerable.Any(recipe.Steps, s => s is RecipeTop);
    long? before = null;
    // With a top step, the total reported later is simply the number of rows returned.
    if (!hasTop) {
      command.CommandText = prefix + "SELECT COUNT(*) FROM " + current;
      before = Convert.ToInt64(command.ExecuteScalar());
    }
    TestBeforeRows?.Invoke();

    // Without a top step the displayed rows are capped at a thousand; the count above covers the
    // whole filtered set.
    rowsSql = prefix.TrimEnd() + ",displayed AS MATERIALIZED (SELECT * FROM " + current + " ORDER BY __ord" + (hasTop ? "" : " LIMIT 1000") + ") " + "SELECT " +
      string.Join(',', Enumerable.Range(0, columns.Count).Select(i => "q.c" + i)) +
      ",q.__group,e.id,e.path,e.parent,e.name,e.directory,e.bytes,e.modified,e.files,e.totalbytes," +
      (createdPresent ? "e.created" : "NULL") + " FROM displayed q LEFT JOIN entries e ON e.id=CASE WHEN typeof(q.__link)='integer' THEN q.__link ELSE (SELECT id FROM entries WHERE path=q.__link COLLATE NOCASE LIMIT 1) END ORDER BY q.__ord";
    // An integer __link is an entry id; a text __link is a parent path, matched without regard to
    // case. After the recipe columns come __group and then the entry fields, read from tail+1 to
    // tail+10.
    command.CommandText = rowsSql;
    var result = new List<RecipeRow>();
    using (SqliteDataReader reader = command.ExecuteReader()) {
      // Turns stored ticks into UTC times, keeping NULL as null.
      DateTime? time(int i) => reader.IsDBNull(i) ? null : new DateTime(reader.GetInt64(i), DateTimeKind.Utc);
      while (reader.Read()) {
      // Checked on every row, since the read loop can be long after SQLite has produced its rows.
      cancel.ThrowIfCancellationRequested();
      object[] map = columns.Select((col, i) => Value(reader.GetValue(i), col)).ToArray();
      // The group key and the linked entry's metadata follow the recipe's columns.
      int tail = columns.Count; RecipeGroupKey grouping = reader.IsDBNull(tail) ? null : JsonSerializer.Deserialize<RecipeGroupKey>(reader.GetString(tail));
      // The last argument marks the entry as unscanned: for a folder when it was not enumerated,
      // for a file when it was not observed. Index tail+2 holds the path.
      RecipeDiskItem disk = reader.IsDBNull(tail + 1) ? null : new RecipeDiskItem(scan.Root, scan.ProcessPathsOnly, new DiskEntry(reader.GetInt64(tail + 1), reader.GetString(tail + 2), reader.GetString(tail + 3), reader.GetString(tail + 4), reader.GetInt64(tail + 5) != 0, reader.GetInt64(tail + 6), time(tail + 7), reader.GetInt64(tail + 8), reader.GetInt64(tail + 9), time(tail + 10), reader.GetInt64(tail + 5) != 0 ? !(scan.Scope?.Enumerates(reader.GetString(tail + 2), scan.Root) ?? !scan.ProcessPathsOnly) : !(scan.Scope?.Observes(reader.GetString(tail + 2), scan.Root) ?? true)));
      result.Add(new RecipeRow(map, disk, grouping != null, null, null, grouping));
      }
    }
    // The progress handler can set the flag without an exception reaching this point, so an
    // expired budget is reported here too.
    if (Volatile.Read(in expired) != 0) throw new TimeoutException("The scan query exceeded its ten-second execution budget.");
    var coverage = new RecipeCoverage(scan.Live ? "live" : "saved", folder, scan.Root, scan.Written,
      DateTime.UtcNow, !complete, false, scan.Generation, scan.Revision, scan.Phase, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
    var table = new RecipeTable(columns.ToArray(), result.ToArray(),
      complete ? [] : ["Partial coverage: folder totals and descendant-file counts are unknown. Recorded file bytes remain available."]);
    // Without a top step this is the full filtered count, which can be larger than the 1000 rows
    // shown.
    return new RecipeResult(table, before ?? result.Count, [], coverage);
    } catch (SqliteException) when (cancel.IsCancellationRequested) {
      // SQLite reports an interrupted statement as SqliteException, so that exception is mapped
      // back to the cause that triggered the interrupt.
      throw new OperationCanceledException(cancel);
    } catch (SqliteException) when (Volatile.Read(in expired) != 0) {
      // Reached when the budget flag caused the interrupt.
      throw new TimeoutException("The scan query exceeded its ten-second execution budget.");
    } finally { SQLitePCL.raw.sqlite3_progress_handler(db.Handle, 0, null, null); }
  }
}
