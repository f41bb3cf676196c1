/*
 * Seeds a SQLite scan database with 1,607 entries and checks that the SQL-backed ScanRecipeQuery
 * gives the same tables as the in-memory RecipeRunner over rows read straight from that database.
 * RunAsync drives the checks. Parse builds recipes, Reference builds the comparison table and
 * Compare checks it cell by cell. Scheduler, Sharing and Coverage then test ScanRecipes caching,
 * the concurrency bounds, deadlines, cancellation and coverage choice. The static hooks
 * ScanRecipeQuery.TestStarted, TestBeforeRows and Budget are shared by every step, so each step
 * resets them in a finally block. Order matters because the open writer's metadata changes what
 * later queries report.
 */
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>Execution and cache proofs for the standard Scan query.</summary>
static class ScanRecipeTests
{
    /// <summary>
    /// Wraps raw step JSON into a scan recipe. For example, Parse("{\"top\":2}") yields
    /// {"recipe":1,"source":"scan","steps":[{"top":2}],"view":{"table":{}}}. An unclean parse
    /// throws with every problem listed, so a malformed candidate stops the run instead of giving a
    /// misleading comparison.
    /// </summary>
    internal static Recipe Parse(string steps = "", string? scope = null, string view = "\"table\":{}")
    {
        // Steps, view and scope are spliced in verbatim, so callers must pass valid JSON
        // fragments. The scope key is added only when a scope is given.
        string json = "{\"recipe\":1,\"source\":\"scan\",\"steps\":[" + steps + "],\"view\":{" + view + "}"
            + (scope == null ? "" : ",\"scope\":" + scope) + "}";
        var parsed = RecipeParser.Parse(json);
        if (!parsed.Clean)
            throw new InvalidOperationException(json + ": "
                + string.Join(';', parsed.Problems.Select(p => p.Where + " " + p.Message)));
        // The null-forgiving operator relies on a clean parse always carrying a recipe.
        return parsed.Recipe!;
    }

    internal static async Task RunAsync(string runtime, Action<bool, string> check)
    {
        // The root holds the SQL LIKE wildcards % and _ plus accented and CJK letters, so path
        // matching is tested against characters that are special to SQL or outside ASCII.
        string root = @"C:\recipe-fixture\quota%_!é你好";
        string file = Path.Combine(runtime, "roots", "fixture.sqlite");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // A fixed clock lets both runners compute the same ages and time filters.
        var now = new DateTime(2026, 10, 31, 12, 0, 0, DateTimeKind.Utc);
        // Two folders sit at depth one. The folder "empty" never gets children and is used later
        // to show a known empty result.
        var rows = new List<DiskEntry> { new(0, root + @"\A", root, "A", true, 0, null, 0, 0, null, false),
            new(0, root + @"\empty", root, "empty", true, 0, now, 0, 0, null, false) };
        // This adds 1,605 files, giving 1,607 rows with the two folders, which is the total the
        // later checks expect. Even indexes go under the root and odd ones under A. Extensions
        // rotate through .TXT, .txt, .bin and none to exercise case folding. Index 1604 is even,
        // so the last, specially named file lands directly under the root.
        for (int i = 0; i < 1605; i++)
        {
            string parent = i % 2 == 0 ? root : root + @"\A";
            string name = i == 1604 ? "tail-你好%_!'é.bin"
                : $"entry-{i:0000}" + (i % 4 == 0 ? ".TXT" : i % 4 == 1 ? ".txt" : i % 4 == 2 ? ".bin" : "");
            // Sizes cycle 0 to 30 through i % 31. Every third row gets a null first timestamp and
            // every fifth a null second one, so known/unknown filters and null handling see both
            // cases.
            rows.Add(new(0, parent + @"\" + name, parent, name, false, i % 31,
                i % 3 == 0 ? null : now.AddHours(-i), 1, i % 31, i % 5 == 0 ? null : now.AddDays(-i), false));
        }
        RecipeTable reference;
        // The writer stays open for the whole run, so it can act as the independent committer in
        // the snapshot check below.
        using (var writer = new DiskStore(file, root))
        {
            writer.BeginBulk();
            writer.Import(rows, 1, CancellationToken.None);
            writer.EndBulk();
            // Finishing the snapshot and then writing the "finished" metadata marks the scan
            // complete. Clearing that key later makes the same data look partial.
            writer.FinishSnapshot(1, CancellationToken.None);
            writer.SetMeta("finished", "{\"unreadable\":false}");
            // The reference table is read after the import, so it holds exactly the rows the SQL
            // path queries.
            reference = Reference(file, root);
            var scan = new ScanRead(file, root, false, File.GetLastWriteTimeUtc(file), false, 0, 0);

            // Every bundled scan example must pass the parser cleanly.
            foreach (var (which, recipeJson) in RecipeVocabulary.ScanExamples)
                check(RecipeParser.Parse(recipeJson).Clean, "scan example checks: " + which);
            foreach (string mode in new[] { "tab", "selection", "root" })
                check(Parse(scope: "{\"mode\":\"" + mode + "\"}").Scope?.Mode == mode, "scope " + mode);
            // Serializing the scope escapes the root's backslashes and non-ASCII letters, so the
            // parsed folder must equal root exactly.
            check(Parse(scope: System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
                {
                    ["mode"] = "fixed",
                    ["folder"] = root
                })).Scope?.Folder == root,
                "fixed absolute folder survives checking");
            // These scopes are parsed directly because Parse would throw on them. They are null, a
            // bare string, a fixed mode with a relative folder, a tab mode that names a folder,
            // and an unknown mode.
            foreach (string scope in new[] { "null", "\"fixed\"", "{\"mode\":\"fixed\",\"folder\":\"relative\"}",
                "{\"mode\":\"tab\",\"folder\":\"C:\\\\elsewhere\"}", "{\"mode\":\"unknown\"}" })
                check(!RecipeParser.Parse("{\"source\":\"scan\",\"scope\":" + scope + ",\"view\":{\"table\":{}}}").Clean,
                    "invalid scope rejected: " + scope);
            // The draft starts from a fixed scope. After a where step is added, both the full
            // recipe and the prefix before step zero must still parse and keep the folder.
            var scopedDraft = new RecipeDraft(System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    source = "scan",
                    scope = new { mode = "fixed", folder = root },
                    view = new { table = new { } }
                }));
            scopedDraft.Add("where");
            check(scopedDraft.Parsed.Clean && scopedDraft.Before(0).Clean
                && scopedDraft.Parsed.Recipe!.Scope?.Folder == root,
                "draft and prefix retain a portable scope");

            // Each candidate is a steps list run both ways. It covers no steps, top, sorts, an
            // ungrouped total, chained groups, column labels with a compute, and aggregates over
            // an empty match or over folders, whose file_size is null.
            var candidates = new List<string>
            {
                "",
                "{\"top\":2}",
                "{\"sort\":{\"by\":\"size\",\"descending\":true}}",
                "{\"sort\":{\"by\":\"modified\"}}",
                "{\"sort\":{\"by\":\"name\",\"descending\":true}},{\"sort\":{\"by\":\"size\"}}",
                "{\"top\":5},{\"group\":{\"by\":[],\"add\":{\"n\":\"count\",\"bytes\":\"sum file_size\",\"all\":\"sum size\"}}}",
                "{\"group\":{\"by\":[\"extension\"],\"add\":{\"n\":\"count\",\"bytes\":\"sum file_size\",\"avg\":\"average size\",\"min\":\"min size\",\"max\":\"max size\",\"distinct\":\"distinct modified\"}}}",
                "{\"group\":{\"by\":[\"parent\",\"kind\"],\"add\":{\"n\":\"count\"}}},{\"group\":{\"by\":[\"kind\"],\"add\":{\"n\":\"sum n\"}}}",
                "{\"columns\":[{\"column\":\"name\",\"label\":\"Name %s\"},\"file_size\"]},{\"compute\":{\"name\":\"twice\",\"formula\":\"file_size * 2\",\"unit\":\"bytes\"}}",
                "{\"where\":{\"column\":\"kind\",\"equals\":\"missing\"}},{\"group\":{\"by\":[],\"add\":{\"n\":\"count\",\"sum\":\"sum file_size\",\"d\":\"distinct extension\"}}}",
                "{\"where\":{\"column\":\"kind\",\"equals\":\"folder\"}},{\"group\":{\"by\":[],\"add\":{\"sum\":\"sum file_size\",\"n\":\"count\"}}}"
            };
            // Each filter is added once plain and once negated, making 22 candidates.
            // bool.ToString yields "False", so it is lowercased to form JSON, as in
            // {"where":{"column":"size","equals":[0,3,17],"not":false}}.
            foreach (var (column, op, value) in new (string, string, string)[]
            {
                ("size", "equals", "[0,3,17]"), ("size", "at_least", "7"), ("size", "at_most", "20"),
                ("name", "equals", "\"entry-0000.txt\""), ("name", "contains", "[\"*TXT\",\"你好\"]"),
                ("modified", "within", "\"24 h\""), ("modified", "older_than", "\"100 h\""),
                ("modified", "known", "false"), ("extension", "known", "true"), ("depth", "equals", "1"),
                ("path", "under", System.Text.Json.JsonSerializer.Serialize(root + @"\A"))
            })
                foreach (bool negate in new[] { false, true })
                    candidates.Add($"{{\"where\":{{\"column\":\"{column}\",\"{op}\":{value},\"not\":{negate.ToString().ToLowerInvariant()}}}}}");
            // The formulas cover division by zero, nulls, string concatenation, rounding and
            // boolean logic. Each becomes a compute step named calculated, with the formula
            // serialized so its quotes are escaped.
            foreach (string formula in new[] { "file_size / 0", "file_size / 2 + size * 3 - 1",
                "if(known(modified), age(modified), 0)", "round(min(size, 10) + max(size, 2))",
                "abs(-size)", "contains(lower(name), 'txt')", "starts(upper(name), 'ENTRY')",
                "ends(name, '.bin')", "len(name)", "if(known(created), created, modified)",
                "size >= 7 and size != 9", "not known(modified) or size < 1",
                "name + ' suffix'", "round(file_size / 3, 2)" })
                candidates.Add("{\"compute\":{\"name\":\"calculated\",\"formula\":"
                    + System.Text.Json.JsonSerializer.Serialize(formula) + "}}");
            foreach (string json in candidates)
            {
                var recipe = Parse(json);
                // Every candidate must match the reference in total, columns, row order and
                // values.
                Compare(ScanRecipeQuery.Run(recipe, "", root, scan, CancellationToken.None, now),
                    RecipeRunner.Run(recipe, reference, now), check, json);
            }
            // The header text goes to ScanRecipeQuery.Run as its second argument and to
            // RecipeRunner.Run as its last, so both must filter the same way.
            foreach (string header in new[] { "tail-你好", "*.bin", "—", "2026-10", "17", "no-match" })
                Compare(ScanRecipeQuery.Run(Parse(), header, root, scan, CancellationToken.None, now),
                    RecipeRunner.Run(Parse(), reference, now, header), check, "header " + header);

            // The tail file was inserted last, after more than 1,000 other rows, so finding it
            // shows filtering happens before the 1,000-row output cap.
            var tailHeader = ScanRecipeQuery.Run(Parse(), "tail-你好", root, scan, CancellationToken.None, now);
            check(tailHeader.Total == 1 && tailHeader.Table.Rows.Length == 1,
                "header filter searches past 1,000 rows before capping");
            var cap = ScanRecipeQuery.Run(Parse(), "", root, scan, CancellationToken.None, now);
            // The total counts all 1,607 rows while only 1,000 are returned. Each returned row
            // carries an item naming its root.
            check(cap.Total == 1607 && cap.Table.Rows.Length == 1000
                && cap.Table.Rows[0].Item is RecipeDiskItem item && item.Root == root,
                "64-bit total, bounded output and qualified identities");
            var empty = ScanRecipeQuery.Run(Parse(), "", root + @"\empty", scan, CancellationToken.None, now);
            check(empty.Total == 0 && empty.Coverage?.Availability == "saved",
                "known empty folder has zero and saved provenance");
            // ToUpperInvariant changes both the ASCII and the accented letters of the root, and
            // the scope must still match all 1,607 rows.
            check(ScanRecipeQuery.Run(Parse(), "", root.ToUpperInvariant(), scan, CancellationToken.None, now)
                .Total == 1607,
                "Unicode folder case uses ordinal matching rather than SQLite's ASCII-only collation");
            writer.SetMeta("finished", null);
            var partial = ScanRecipeQuery.Run(Parse(), "", root, scan, CancellationToken.None, now);
            // Compare showed the default order follows the reference's id order. So rows 0 and 1
            // are the two folders and row 2 is the first file. Cells 5 and 7 are the folder totals
            // and cell 6 is the file's own bytes.
            check(partial.Coverage?.Partial == true
                && partial.Table.Rows[0].Cells[5] == null && partial.Table.Rows[0].Cells[7] == null
                && partial.Table.Rows[2].Cells[6] is double,
                "unfinished scans leave folder totals null and file bytes known");
            // Restoring the completion marker keeps the later checks on a finished scan.
            writer.SetMeta("finished", "{\"unreadable\":false}");
            // Each parent value is a single folder, so every group row can link to that folder
            // with a one-value key.
            var unambiguous = ScanRecipeQuery.Run(
                Parse("{\"group\":{\"by\":[\"parent\"],\"add\":{\"n\":\"count\"}}}"),
                "", root, scan, CancellationToken.None, now);
            check(unambiguous.Table.Rows.All(r => r.Item is RecipeDiskItem && r.GroupKey?.Values.Length == 1),
                "unambiguous folder groups link with bounded key provenance");
            // An extension group spans many files, so no single item may be attached.
            check(ScanRecipeQuery.Run(
                    Parse("{\"group\":{\"by\":[\"extension\"],\"add\":{\"n\":\"count\"}}}"),
                    "", root, scan, CancellationToken.None, now).Table.Rows.All(r => r.Item == null),
                "extension groups do not pick arbitrary members");

            // The hook commits a new row between the count query and the row query. Its name sorts
            // first by name, so any leak into the rows would be visible.
            ScanRecipeQuery.TestBeforeRows = () => writer.Upsert(new DiskEntry(0, root + @"\000-new.txt", root,
                "000-new.txt", false, 9, null, 1, 9, null, false), 1, DateTime.UtcNow, false);
            RecipeResult freshCount;
            try
            {
                freshCount = ScanRecipeQuery.Run(Parse("{\"sort\":{\"by\":\"name\"}}"), "", root, scan,
                    CancellationToken.None, now);
                // The total stays 1,607 and no row shows the new file, yet the writer can read it
                // back. This proves the commit landed outside the query's snapshot.
                check(freshCount.Total == 1607 && freshCount.Table.Rows.All(
                    r => (string)r.Cells[0]! != "000-new.txt") && writer.Get(root + @"\000-new.txt") != null,
                    "count and rows share a read snapshot while an independent WAL writer commits");
            }
            finally
            {
                ScanRecipeQuery.TestBeforeRows = null;
                // Removing the inserted row keeps the later totals at 1,607.
                writer.Remove(root + @"\000-new.txt", DateTime.UtcNow, false);
            }

            long before;
            // No pool is passed, so this catalog depends on the saved database under runtime's
            // roots folder.
            using (var queries = new ScanRecipes(new ScanCatalog(null, runtime)))
            {
                var missing = await queries.EvaluateAsync(Parse(), new RecipeQueryContext(@"C:\not-in-a-scan"));
                // A folder outside every scan reports a null total with missing coverage, unlike
                // the empty folder's zero with saved coverage.
                check(missing.Total == null && missing.Coverage?.Availability == "missing",
                    "missing coverage differs from known empty");
                before = queries.Executed;
                // Eight identical concurrent requests must cause one execution and return the very
                // same result object.
                var ok = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ =>
                    queries.EvaluateAsync(Parse(), new RecipeQueryContext(root))));
                check(queries.Executed - before == 1 && ok.All(r => ReferenceEquals(r, ok[0])),
                    "equivalent requests share a single prepared result");
                // Twenty distinct top values overflow the cache, which must then hold exactly
                // sixteen entries.
                for (int i = 0; i < 20; i++)
                    await queries.EvaluateAsync(Parse("{\"top\":" + (i + 1) + "}"), new RecipeQueryContext(root));
                check(queries.CachedCount == 16, "prepared results have a sixteen-entry bound");
            }

            await Scheduler(runtime, root, scan, check);
            await Sharing(runtime, root, check);

            // The lambda reads this local, so moving it 61 seconds ahead makes the age-based
            // cached result stale and forces one more execution.
            var clock = now;
            using (var timed = new ScanRecipes(new ScanCatalog(null, runtime), () => clock))
            {
                var clockDependent = Parse("{\"compute\":{\"name\":\"age\",\"formula\":\"age(modified)\"}}");
                await timed.EvaluateAsync(clockDependent, new RecipeQueryContext(root));
                before = timed.Executed;
                clock = clock.AddSeconds(61);
                await timed.EvaluateAsync(clockDependent, new RecipeQueryContext(root));
                check(timed.Executed == before + 1, "clock-dependent results expire without a metadata revision");
            }
            await Coverage(runtime, check);

            // The legacy database is made by a normal store, which is then stripped of the created
            // column and the meta table to imitate an older schema.
            string legacy = Path.Combine(runtime, "legacy.sqlite");
            using (var old = new DiskStore(legacy, root))
                old.Upsert(new DiskEntry(0, root + @"\old.txt", root, "old.txt", false, 4, null, 1, 4, null, false),
                    1, now, false);
            using (var direct = new SqliteConnection(
                new SqliteConnectionStringBuilder { DataSource = legacy, Pooling = false }.ToString()))
            {
                direct.Open();
                using var command = direct.CreateCommand();
                command.CommandText = "ALTER TABLE entries DROP COLUMN created; DROP TABLE meta";
                command.ExecuteNonQuery();
            }
            var oldResult = ScanRecipeQuery.Run(Parse(), "", root, new ScanRead(legacy, root, false, now, false, 0, 0),
                CancellationToken.None, now);
            // Cell 8 is the creation time, which is null without its column. The missing meta
            // table makes the result partial.
            check(oldResult != null && oldResult.Total == 1 && oldResult.Coverage?.Partial == true
                && oldResult.Table.Rows[0].Cells[8] == null,
                "older caches without creation timestamps or completion metadata remain readable");

            using (var direct = new SqliteConnection(
                new SqliteConnectionStringBuilder { DataSource = legacy, Pooling = false }.ToString()))
            {
                direct.Open();
                using var add = direct.CreateCommand();
                // These two names differ only in the case of é. A case-folded path group merges
                // them into one group with a count of 2.
                add.CommandText = "INSERT INTO entries(path,parent,name,directory,bytes,files,totalbytes,generation) VALUES"
                    + "($a,$root,'é.txt',0,1,1,1,1),($b,$root,'É.txt',0,2,1,2,1)";
                add.Parameters.AddWithValue("$root", root);
                add.Parameters.AddWithValue("$a", root + @"\é.txt");
                add.Parameters.AddWithValue("$b", root + @"\É.txt");
                add.ExecuteNonQuery();
            }
            var ambiguous = ScanRecipeQuery.Run(
                Parse("{\"group\":{\"by\":[\"path\"],\"add\":{\"n\":\"count\"}}}"), "", root,
                new ScanRead(legacy, root, false, now, false, 0, 0), CancellationToken.None, now);
            // That merged group has no single member to link, so its item stays null while its key
            // is kept.
            check(ambiguous.Table.Rows.Single(r => r.Cells[1] is double d && d == 2).Item == null,
                "ambiguous case-folded path groups retain keys without selecting an arbitrary identity");

            string drive = Path.Combine(runtime, "drive.sqlite");
            // The drive root already ends in a backslash. The depth calculation trims it, so
            // C:\one.txt has depth one and the root row itself is excluded.
            using (var drivePlant = new DiskStore(drive, "C:\\"))
                drivePlant.Upsert(new DiskEntry(0, "C:\\one.txt", "C:\\", "one.txt", false, 1, null, 1, 1, null, false),
                    1, now, false);
            var wholeDrive = ScanRecipeQuery.Run(Parse(), "", "C:\\", new ScanRead(drive, "C:\\", false, now, false, 0, 0),
                CancellationToken.None, now);
            check(wholeDrive.Total == 1 && wholeDrive.Table.Rows[0].Cells[10] is double depth && depth == 1,
                "whole-drive scopes exclude their root and give immediate children depth one");
        }
    }

    /// <summary>
    /// First checks total, column list and row count, then compares each cell in order. Doubles may
    /// differ by 1e-8 times max(1, |expected|): for an expected 1000 the allowed gap is 1e-5, and
    /// for 0.5 it is 1e-8. Other values use Equals, so nulls, strings and DateTimes must match
    /// exactly.
    /// </summary>
    static void Compare(RecipeResult actual, RecipeResult expected, Action<bool, string> check, string description)
    {
        check(actual.Total == expected.Total
            && actual.Table.Columns.SequenceEqual(expected.Table.Columns)
            && actual.Table.Rows.Length == expected.Table.Rows.Length,
            "SQL schema/count: " + description);
        for (int r = 0; r < expected.Table.Rows.Length; r++)
            for (int c = 0; c < expected.Table.Columns.Length; c++)
            {
                object? a = actual.Table.Rows[r].Cells[c], b = expected.Table.Rows[r].Cells[c];
                bool same = a is double x && b is double y ? Math.Abs(x - y) <= 1e-8 * Math.Max(1, Math.Abs(y))
                    : Equals(a, b);
                // A mismatch throws instead of calling check, so the message names the exact row
                // and column. Reaching the end records one passing value check.
                if (!same)
                    throw new InvalidOperationException($"SQL differential {description}: row {r}, {expected.Table.Columns[c].Name}: {a ?? "null"} != {b ?? "null"}");
            }
        check(true, "SQL values/order: " + description);
    }

    /// <summary>
    /// Reads every entry in id order and keeps only rows strictly below the folder. Each row
    /// becomes a cell array in the scan source's column order, the form RecipeRunner consumes.
    /// </summary>
    internal static RecipeTable Reference(string file, string folder)
    {
        using var conn = ScanCatalog.Open(file);
        using var command = conn.CreateCommand();
        command.CommandText = "SELECT name,path,parent,directory,totalbytes,bytes,files,created,modified,id FROM entries ORDER BY id";
        var rows = new List<RecipeRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string path = reader.GetString(1);
            // OrdinalIgnoreCase equality drops the scope folder itself, and Paths.Under drops
            // anything outside it.
            if (path.Equals(folder, StringComparison.OrdinalIgnoreCase) || !Paths.Under(path, folder)) continue;
            bool directory = reader.GetInt64(3) != 0;
            // Timestamps are stored as UTC ticks, and SQL NULL becomes a null time.
            DateTime? Time(int index) => reader.IsDBNull(index)
                ? null : new DateTime(reader.GetInt64(index), DateTimeKind.Utc);
            // For folders, the extension and the file's own bytes are null. The extension is
            // lowercased, so .TXT groups with .txt. Depth counts the backslashes after the trimmed
            // folder: root\A\entry-0001.txt leaves \A\entry-0001.txt, giving 2.
            rows.Add(new(new object?[]
            {
                reader.GetString(0), path, reader.GetString(2), directory ? "folder" : "file",
                directory ? null : Path.GetExtension(path).ToLowerInvariant(), (double)reader.GetInt64(4),
                directory ? null : (double)reader.GetInt64(5), (double)reader.GetInt64(6),
                Time(7), Time(8), (double)path[folder.TrimEnd('\\').Length..].Count(c => c == '\\'),
                "cached"
            }));
        }
        // The cell array is positional, so its order must line up with these vocabulary columns.
        // The table carries no notes.
        return new(RecipeVocabulary.Source("scan").Columns.Select(c => c.Column).ToArray(), rows.ToArray(),
            Array.Empty<string>());
    }

    /// <summary>
    /// The start hook blocks every query worker until released. The countdown of two confirms that
    /// two queries run at once before more requests are queued.
    /// </summary>
    static async Task Scheduler(string runtime, string root, ScanRead scan, Action<bool, string> check)
    {
        using var entered = new CountdownEvent(2);
        using var release = new ManualResetEventSlim();
        ScanRecipeQuery.TestStarted = () =>
        {
            entered.Signal();
            if (!release.Wait(5000)) throw new TimeoutException("test gate");
        };
        using var scheduler = new ScanRecipes(new ScanCatalog(null, runtime));
        using var cancel = new CancellationTokenSource();
        try
        {
            var first = scheduler.EvaluateAsync(Parse("{\"top\":1}"), new RecipeQueryContext(root), cancellationToken: cancel.Token);
            var second = scheduler.EvaluateAsync(Parse("{\"top\":2}"), new RecipeQueryContext(root), cancellationToken: cancel.Token);
            if (!await Task.Run(() => entered.Wait(5000))) throw new TimeoutException("two query workers");
            var queued = Enumerable.Range(3, 64).Select(i => scheduler.EvaluateAsync(
                Parse("{\"top\":" + i + "}"), new RecipeQueryContext(root), cancellationToken: cancel.Token)).ToArray();
            // With two running and 64 queued, the next distinct request returns busy at once, so
            // pending is 66.
            var busy = await scheduler.EvaluateAsync(Parse("{\"top\":100}"), new RecipeQueryContext(root));
            check(busy.Coverage?.Availability == "busy" && scheduler.PendingCount == 66,
                "two concurrent queries and a bounded 64-request queue report overflow");
            // Cancelling before releasing makes the blocked and queued requests end in
            // cancellation, which is swallowed here.
            cancel.Cancel();
            release.Set();
            try { await Task.WhenAll(queued.Append(first).Append(second)); }
            catch (OperationCanceledException) { }
        }
        finally
        {
            ScanRecipeQuery.TestStarted = null;
            release.Set();
        }

        var previous = ScanRecipeQuery.Budget;
        try
        {
            // A zero budget must make the aggregate throw TimeoutException while SQLite is still
            // running it.
            ScanRecipeQuery.Budget = TimeSpan.Zero;
            bool stopped = false;
            try
            {
                ScanRecipeQuery.Run(Parse("{\"group\":{\"by\":[],\"add\":{\"n\":\"sum size\"}}}"), "", root, scan,
                    CancellationToken.None);
            }
            catch (TimeoutException) { stopped = true; }
            check(stopped, "native SQLite progress enforces an execution deadline during aggregation");
        }
        finally { ScanRecipeQuery.Budget = previous; }

        using var cancelled = new CancellationTokenSource();
        // The hook cancels the token just after the query starts, so cancellation must come from
        // interrupting the running query.
        ScanRecipeQuery.TestStarted = cancelled.Cancel;
        try
        {
            bool interrupted = false;
            try { ScanRecipeQuery.Run(Parse(), "", root, scan, cancelled.Token); }
            catch (OperationCanceledException) { interrupted = true; }
            check(interrupted, "native interrupt cancels the query-owned connection");
        }
        finally { ScanRecipeQuery.TestStarted = null; }
    }

    /// <summary>
    /// Uses its own runtime folder, so only the databases created here compete for coverage.
    /// </summary>
    static async Task Coverage(string runtime, Action<bool, string> check)
    {
        string rt = Path.Combine(runtime, "coverage");
        string folder = Path.Combine(runtime, "empty-live"), sub = Path.Combine(folder, "child");
        Directory.CreateDirectory(folder); Directory.CreateDirectory(sub);
        string roots = Path.Combine(rt, "roots");
        Directory.CreateDirectory(roots);
        // old.sqlite covers the outer folder with one child folder row. narrow, newest and
        // new-process cover the inner folder.
        using (var older = new DiskStore(Path.Combine(roots, "old.sqlite"), folder))
            older.Upsert(new DiskEntry(0, folder + @"\old", folder, "old", true, 0, null, 4, 100, null, false), 1, DateTime.UtcNow, false);
        using (new DiskStore(Path.Combine(roots, "narrow.sqlite"), sub)) { }
        using (new DiskStore(Path.Combine(roots, "newest.sqlite"), sub)) { }
        // Backdating narrow.sqlite leaves newest.sqlite as the latest written of the stores
        // created without the extra flag.
        File.SetLastWriteTimeUtc(Path.Combine(roots, "narrow.sqlite"), DateTime.UtcNow.AddHours(-1));
        using (new DiskStore(Path.Combine(roots, "new-process.sqlite"), sub, true)) { }
        var saved = new ScanCatalog(null, rt);
        // Resolve(sub) must choose newest.sqlite over the shorter-rooted old.sqlite, the backdated
        // narrow.sqlite and new-process.sqlite.
        check(saved.Resolve(sub)?.File.EndsWith("newest.sqlite") == true,
            "saved precedence prefers full coverage, longest root, then newest write time");

        using var pool = new DiskSourcePool(rt);
        using var lease = pool.Acquire(folder);
        // A full live scan of the outer folder is started, then polled for up to five seconds
        // until it reports the Live phase.
        await lease.Source.OpenAsync(folder, DiskScanScope.Full);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (lease.Source.Status.Phase != "Live" && watch.ElapsedMilliseconds < 5000) await Task.Delay(20);
        var live = new ScanCatalog(pool, rt);
        check(live.Resolve(sub)?.Live == true, "live coverage wins before row counts are examined");
        var answer = new FolderSizes(pool, rt).Look(sub);
        // The live scan sees no subfolders under child, and that empty answer must not be replaced
        // by the saved old folder.
        check(answer.Live && answer.Folders.Count == 0, "empty live folder sizes do not fall back to an older saved scan");
        using var queries = new ScanRecipes(live);
        var emptyLive = await queries.EvaluateAsync(Parse(), new RecipeQueryContext(sub));
        check(emptyLive.Total == 0 && emptyLive.Coverage?.Availability == "live",
            "empty live scan is an authoritative recipe result");
        using var heldRead = new ManualResetEventSlim();
        using var freeRead = new ManualResetEventSlim();
        // TestHoldStore runs the callback while holding the store. The callback signals, then
        // blocks until freed or five seconds pass.
        var writer = Task.Run(() => lease.Source.TestHoldStore(() =>
        {
            heldRead.Set();
            freeRead.Wait(5000);
        }));
        try
        {
            await Task.Run(() => heldRead.Wait(5000));
            var independent = queries.EvaluateAsync(Parse("{\"top\":1}"), new RecipeQueryContext(folder));
            // While the store is held, a recipe on the outer folder must finish within two seconds
            // and report its single child directory.
            check(await Task.WhenAny(independent, Task.Delay(2000)) == independent
                && (await independent).Total == 1,
                "long recipe readers do not acquire the writer's application lock");
        }
        finally { freeRead.Set(); await writer; }

        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        ScanRecipeQuery.TestStarted = () =>
        {
            entered.Set();
            release.Wait(5000);
        };
        try
        {
            var oldResult = queries.EvaluateAsync(Parse("{\"top\":3}"), new RecipeQueryContext(folder));
            if (!await Task.Run(() => entered.Wait(5000))) throw new TimeoutException("late-result gate");
            // Reopening the scan while the first query waits at its start starts a new generation.
            // Once released, that query's result must be rejected with cancellation.
            await lease.Source.OpenAsync(folder, DiskScanScope.Full);
            release.Set();
            bool rejected = false;
            try { await oldResult; }
            catch (OperationCanceledException) { rejected = true; }
            check(rejected, "a result from an obsolete scan generation is rejected after preparation");
        }
        finally { ScanRecipeQuery.TestStarted = null; release.Set(); }
    }

    /// <summary>
    /// Two identical requests share one execution. Only the first carries the token, so cancelling
    /// it must leave the second to finish with all 1,607 rows.
    /// </summary>
    static async Task Sharing(string runtime, string root, Action<bool, string> check)
    {
        using var queries = new ScanRecipes(new ScanCatalog(null, runtime));
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // A wide-scope aggregate can outlive one consumer while another still watches it.
        using var cancel = new CancellationTokenSource();
        ScanRecipeQuery.TestStarted = () => { entered.Set(); release.Wait(5000); };
        try
        {
            var first = queries.EvaluateAsync(Parse(), new RecipeQueryContext(root), cancellationToken: cancel.Token);
            var second = queries.EvaluateAsync(Parse(), new RecipeQueryContext(root));
            if (!await Task.Run(() => entered.Wait(5000))) throw new TimeoutException("sharing gate");
            cancel.Cancel();
            bool stopped = false;
            try { await first; }
            catch (OperationCanceledException) { stopped = true; }
            release.Set();
            var result = await second;
            check(stopped && result.Total == 1607 && queries.Executed == 1,
                "superseding one consumer does not cancel another consumer's equivalent query");
        }
        finally { ScanRecipeQuery.TestStarted = null; release.Set(); }

        string failure = Path.Combine(runtime, "failure");
        string file = Path.Combine(failure, "roots", "unreadable.sqlite");
        using (new DiskStore(file, root)) { }
        var catalog = new ScanCatalog(null, failure);
        // Saved scans are listed while the database exists, and then the file is deleted. The
        // evaluation must report an error without a total and keep the file path out of its notes.
        catalog.Saved();
        File.Delete(file);
        using var failed = new ScanRecipes(catalog);
        var error = await failed.EvaluateAsync(Parse(), new RecipeQueryContext(root));
        check(error.Total == null && error.Coverage?.Availability == "error"
            && error.Table.Notes.All(n => !n.Contains(file)),
            "query failure is explicit without exposing an internal cache path");
    }
}
