/*
 * Describes the recipe language as static data: limits, units, steps, operators, aggregates,
 * views, sources with their columns, and example recipes. Reference() projects those lists into an
 * anonymous object for check_recipe, so any change to a list or help string shows there directly.
 * Static fields initialize in textual order, and the compute step's help reads UnitNames, so
 * UnitNames must stay declared above Steps or string.Join gets null and initialization throws.
 * UnitOf matches names through UnitName, but UnitNames omits "text", so UnitOf("text") is null.
 * UsesPlaces counts countries, first_contacts and log outright, and programs or connections only
 * when country, owner or countries is used.
 */
using System.Linq;
using System.Text.Json;

namespace BrariVo;

// The vocabulary a recipe is written against: the sources and their columns, the steps and the views,
// the value types and comparisons, the examples. check_recipe describes itself from this.
public static class RecipeVocabulary
{
	// Raised when the vocabulary changes; a recipe states which it was written for.
	public const int Version = 1;

	/// <summary>
	/// Reference states this as TextLimit / 1024 KB using integer division. 8192 gives "8 KB", but
	/// a value such as 9000 would also read "8 KB", so a multiple of 1024 keeps the note exact.
	/// </summary>
	public const int TextLimit = 8192;
	/// <summary>
	/// Reference's limits note shows this as the number of steps a recipe may list. The note reads
	/// the constant, so it follows any change made here.
	/// </summary>
	public const int StepLimit = 16;
	/// <summary>
	/// Reference's limits note shows this as the column cap, 24. It is built from the constant
	/// rather than written as literal text.
	/// </summary>
	public const int ColumnLimit = 24;
	/// <summary>
	/// The limits note gives this as the values allowed in one where. Among the operators, equals
	/// is the one whose help accepts a list, "any of a list".
	/// </summary>
	public const int ValueLimit = 32;
	/// <summary>
	/// The limits note shows this as a 48-character title. Title is the top-level key shown in the
	/// format's shape line.
	/// </summary>
	public const int TitleLimit = 48;

	/// <summary>
	/// The top step's help spells its range as the literal text "1 to 1000" instead of reading this
	/// constant. Changing TopLimit therefore leaves that help text as it is. TableRows shares the
	/// value but is a separate constant.
	/// </summary>
	public const int TopLimit = 1000;
	/// <summary>
	/// This is interpolated into the table view's help as the most rows shown. Because it is a
	/// const, its value is fixed into the help string when Views initializes.
	/// </summary>
	public const int TableRows = 1000;
	/// <summary>
	/// The bars view's help gives this as its cap: at most 50 bars, one per row, each scaled to the
	/// largest value or to the view's max.
	/// </summary>
	public const int BarRows = 50;
	/// <summary>
	/// The graph view's help gives this as its cap: at most 8 lines, one per distinct value of the
	/// lines column. A missing value shows as a gap, never as 0.
	/// </summary>
	public const int GraphLines = 8;
	/// <summary>
	/// The readout view's help gives this as its cap: at most 6 tiles, one per row. Each tile turns
	/// warm once its value reaches warn_at, such as 70 in the temperatures example.
	/// </summary>
	public const int ReadoutTiles = 6;

	/// <summary>
	/// Wraps a RecipeColumn with its help text for the Sources lists. The unit defaults to Count,
	/// so text, path and time columns also carry Count, which TypeName hides because it shows units
	/// only for numbers. The last flag is set by column name alone, whatever the source or type.
	/// That makes it true for programs' parent (a process ID) and also for scan's parent, which is
	/// a Path, as well as for every pid, local_port and peer_port.
	/// </summary>
	static ColumnInfo C(string name, RecipeType type, string help, MachineUnit unit = MachineUnit.Count, bool varies = false) =>
		new(new RecipeColumn(name, type, unit, varies, "", name == "pid" || name == "parent" || name == "local_port" || name == "peer_port"), help);

	// The columns a source offers and what each means; the types and units are the column's own (RecipeColumn).
	// DiskQuery marks the source that reads folder scans.
	public sealed record SourceInfo(string Name, string Rows, ColumnInfo[] Columns, string Needs, bool DiskQuery = false);

	// A column and what it means, as check_recipe describes it.
	public sealed record ColumnInfo(RecipeColumn Column, string Help);

	// A column's unit, by its name as recipes write it; null: no column has that name.
	public static MachineUnit? UnitOf(string name) =>
		UnitNames.Contains(name) ? Enum.GetValues<MachineUnit>().First(u => UnitName(u) == name) : null;

	// The source a name names; null: there is none.
	public static SourceInfo? Source(string name) => Sources.FirstOrDefault(s => s.Name == name);

	// Whether sum, average, min and max take a column of this type: numbers only.
	public static bool Numeric(RecipeType type) => type == RecipeType.Number;

	// Whether the recipe shows country or owner: it must carry DB-IP's credit.
	public static bool UsesPlaces(RecipeParser.Parsed parsed) =>
		parsed.Recipe is { Source: "countries" or "first_contacts" or "log" } ||
		parsed.Recipe is { Source: "programs" or "connections" } &&
		parsed.Uses.Concat(parsed.Columns.Select(c => c.Name)).Any(n => n is "country" or "owner" or "countries");

	// The reading examples, then the folder scan examples.
	public static IEnumerable<(string Title, string Json)> AllExamples => Examples.Concat(ScanExamples);

	// A unit's name as recipes write it.
	public static string UnitName(MachineUnit unit) => unit switch
	{
		MachineUnit.Percent => "percent",
		MachineUnit.Bytes => "bytes",
		MachineUnit.BytesPerSecond => "bytes/s",
		MachineUnit.BitsPerSecond => "bits/s",
		MachineUnit.Celsius => "celsius",
		MachineUnit.Gigahertz => "GHz",
		MachineUnit.Milliseconds => "ms",
		MachineUnit.Rpm => "rpm",
		MachineUnit.Duration => "duration",
		MachineUnit.Text => "text",
		_ => "count"
	};

	// What check_recipe tells about the recipe language, built from the lists below.
	public static object Reference() => new
	{
		format = new
		{
			shape = """{ "recipe": 1, "title": "...", "source": "...", "steps": [ ... ], "view": { ... } }""",
			version = Version,
			note = new[]
			{
				"Steps run in order; each step and the view is an object with one key.",
				"Unknown values stay unknown: they are null in rows, gaps in graphs, never 0, and never match a number condition.",
				"check_recipe checks a recipe against this and the open window's data, and shows the rows it gives, without changing anything. add_panel (kind custom, recipe) builds the panel.",
				$"Limits: {RecipeVocabulary.TextLimit / 1024} KB of text, {RecipeVocabulary.StepLimit} steps, {RecipeVocabulary.ColumnLimit} columns, {RecipeVocabulary.ValueLimit} values per where, a {RecipeVocabulary.TitleLimit}-character title.",
				"Columns from DB-IP data (country, owner) carry the credit \"IP Geolocation by DB-IP\" wherever they show."
			}
		},
		sources = Sources.Select(s => new { name = s.Name, rows = s.Rows, needs = s.Needs, columns = s.Columns.Select(c => new { name = c.Column.Name, type = TypeName(c.Column), help = c.Help }) }),
		scan = new
		{
			source = "scan",
			using_ = "Optional scope: {mode: tab|selection|root|fixed, folder: absolute path only for fixed}",
			modes = new[]
			{
				new { name = "tab", fallback = "Default (also when omitted): the destination tab's focused folder." },
				new { name = "selection", fallback = "Selected folder or a selected file's parent; unsuitable selection falls back to the tab's folder." },
				new { name = "root", fallback = "The tab map's whole root." },
				new { name = "fixed", fallback = "The absolute folder carried by this recipe, including after copy/paste." }
			},
			choice = "Live first, then one saved covering scan: full before process-paths, then longest root, then newest cache. No merging. A known empty live scan wins. Missing data has total null; an empty known result has total 0. Folder size totals overlap; use file_size or explicit kind and depth filters."
		},
		steps = Steps.Select(s => new { name = s.Name, help = s.Help }),
		expression_functions = RecipeFormula.Functions.Select(f => new { name = f.Name, gives = f.Help }),
		operators = Operators.Select(o => new { name = o.Name, reads = o.Help }),
		aggregates = Aggregates.Select(a => new { name = a.Name, reads = a.Help }),
		views = Views.Select(v => new { name = v.Name, help = v.Help }),
		examples = AllExamples.Select(e => new { title = e.Title, recipe = JsonDocument.Parse(e.Json).RootElement.Clone() })
	};

	// The units a column may state, by the names recipes write them.
	public static readonly string[] UnitNames = ["count", "percent", "bytes", "bytes/s", "bits/s", "celsius", "GHz", "ms", "rpm", "duration"];

	/// <summary>
	/// Builds the type text Reference shows for each column. Only Number columns show a unit:
	/// memory (Bytes) gives "number, bytes", pid (default Count) gives "number, count", and
	/// performance's value, the one column made with varies, gives "number (each row's own unit)".
	/// Time, Country, Path and Address give their lower-case names. Any other type, Text included,
	/// falls to "text", and its unit is never shown.
	/// </summary>
	static string TypeName(RecipeColumn c) => c.Type switch
	{
		RecipeType.Number => c.Varies ? "number (each row's own unit)" : "number, " + UnitName(c.Unit),
		RecipeType.Time => "time",
		RecipeType.Country => "country",
		RecipeType.Path => "path",
		RecipeType.Address => "address",
		_ => "text"
	};

	// What each step takes and what it does; check_recipe describes itself from this.
	public static readonly Item[] Steps =
	[
		new("where", """{ "where": { "column": "cpu", "at_least": 5 } } keeps the rows that match. One operator; "not": true inverts it."""),
		new("group", """{ "group": { "by": ["program"], "add": { "memory": "sum memory", "copies": "count" } } } gives one row per distinct by, with the added columns. "by": [] gives one row of totals. After it, only the by and added columns exist."""),
		new("sort", """{ "sort": { "by": "memory", "descending": true } }. Unknown values sort last, both ways; ties keep their order."""),
		new("top", """{ "top": 10 } keeps the first rows, 1 to 1000."""),
		new("compute", $$"""{ "compute": { "name": "per_copy", "formula": "memory / copies", "unit": "bytes" } } adds a column worked out from the row's others: + - * /, = != < <= > >=, and, or, not, text in quotes, sizes such as 1GB, and the functions listed. A comparison gives yes or no, which a where tests with equals. unit (optional) says what a number result is in: {{string.Join(", ", UnitNames)}}; without it, a plain number. At most 256 characters; dividing by 0 and anything unknown give unknown."""),
		new("columns", """{ "columns": ["program", { "column": "memory", "label": "Memory" }] } chooses which columns show, in order, with optional labels.""")
	];

	// How each kind of condition reads against its column, where it differs.
	public static readonly Item[] Operators =
	[
		new("equals", "The value, or any of a list. Text ignores case; numbers take units as below."),
		new("contains", "Text anywhere, or a name fitting a * and ? pattern, as panel filters match. Text columns only."),
		new("at_least", "A number at least this. Sizes may say KB, MB or GB, shares %, rates /s. Number columns only."),
		new("at_most", "A number at most this. Number columns only."),
		new("under", "A path inside this folder. Path columns only."),
		new("within", "A time within the last duration: 30 s, 10 min, 2 h. Time columns only."),
		new("older_than", "A time longer ago than the duration. Time columns only."),
		new("known", "true: the value is known; false: it is unknown. An unknown value matches no other condition, inverted or not.")
	];

	/// <summary>
	/// Lists the operators whose help limits them to number columns. contains, under, within and
	/// older_than also name a column type in their help but are not in this list. equals and known
	/// carry no type restriction at all.
	/// </summary>
	public static readonly string[] NumberOperators = ["at_least", "at_most"];

	// Aggregates on their own, with what each takes as its argument.
	public static readonly Item[] Aggregates =
	[
		new("count", "How many rows the group has."),
		new("distinct", "distinct <column>: how many different known values."),
		new("sum", "sum <column>: a number column's total over known values."),
		new("average", "average <column>: a number column's mean over known values."),
		new("min", "min <column>: a number column's least known value."),
		new("max", "max <column>: a number column's greatest known value.")
	];

	/// <summary>
	/// Each help is a $$ raw interpolated string, so a single brace stays literal JSON while {{ }}
	/// interpolates. For example, { "table": {} } is kept as written and {{TableRows}} becomes
	/// 1000. Reference emits these as name and help pairs, in this order.
	/// </summary>
	public static readonly Item[] Views =
	[
		new("table", $$"""{ "table": {} }: the rows, with sortable column titles; at most {{TableRows}}."""),
		new("bars", $$"""{ "bars": { "label": "program", "value": "memory", "max": 100 } }: a bar per row, at most {{BarRows}}, scaled to the largest or to max. label defaults to the first column."""),
		new("graph", $$"""{ "graph": { "value": "cpu", "lines": "program" } }: the graph element; each refresh adds the value to the row's line, named by lines (default: the first column). At most {{GraphLines}} lines; a missing value is a gap, never 0; kept for this session, up to an hour."""),
		new("readout", $$"""{ "readout": { "value": "value", "label": "resource", "warn_at": 70 } }: a tile per row, at most {{ReadoutTiles}}: a large number and its label, warm once it reaches warn_at. For status displays.""")
	];

	// The sources a recipe may read, with the columns each offers.
	public static readonly SourceInfo[] Sources =
	[
		new("scan", "Files and folders below the scoped folder, excluding the folder itself. One covering live or saved scan, never a new scan. Folder sizes include descendants: summing mixed sizes overlaps; sum file_size for usage totals.",
			[
				C("name", RecipeType.Text, "The file or folder name."),
				C("path", RecipeType.Path, "Its full path."),
				C("parent", RecipeType.Path, "Its containing folder."),
				C("kind", RecipeType.Text, "file or folder."),
				C("extension", RecipeType.Text, "A file's final extension, lower case with its dot; empty for extensionless files, unknown for folders."),
				C("size", RecipeType.Number, "File bytes or a folder's recursive total. Folder totals overlap descendants; unknown where coverage cannot establish them.", MachineUnit.Bytes),
				C("file_size", RecipeType.Number, "File bytes only; unknown for folders. Sum this to avoid overlapping folder totals.", MachineUnit.Bytes),
				C("files", RecipeType.Number, "1 for a file; a folder's recursive file count, unknown if unscanned. Folder counts overlap their descendants."),
				C("created", RecipeType.Time, "Creation time, unknown where not recorded."),
				C("modified", RecipeType.Time, "Modification time, unknown where not recorded."),
				C("depth", RecipeType.Number, "Depth from the scoped folder: immediate children are 1."),
				C("status", RecipeType.Text, "indexed, cached or unscanned. The result separately reports partial coverage and freshness.")
			], "an existing live or saved folder scan; no tracing and no new scan", true),
		new("programs", "One row per process, as the List of programs has them. A row stands for its process.",
			[
				C("program", RecipeType.Text, "The process name."),
				C("status", RecipeType.Text, "running, idle, unavailable or exited, as the List says."),
				C("pid", RecipeType.Number, "Its process ID."),
				C("parent", RecipeType.Number, "Its parent's process ID."),
				C("path", RecipeType.Path, "The executable; unknown where Windows does not say."),
				C("started", RecipeType.Time, "When it started; unknown when the start time is estimated."),
				C("cpu", RecipeType.Number, "Share of the whole machine; unknown until measured.", MachineUnit.Percent),
				C("memory", RecipeType.Number, "The working set.", MachineUnit.Bytes),
				C("gpu", RecipeType.Number, "The busiest GPU engine it uses.", MachineUnit.Percent),
				C("io_read", RecipeType.Number, "Read through its I/O counters (any device, not only disks).", MachineUnit.BytesPerSecond),
				C("io_write", RecipeType.Number, "Written through its I/O counters.", MachineUnit.BytesPerSecond),
				C("connections", RecipeType.Number, "Its open connections; unknown while network monitoring is paused."),
				C("countries", RecipeType.Number, "The distinct countries its peers are registered in (DB-IP data on this PC); unknown while network monitoring is paused."),
				C("received", RecipeType.Number, "Received over its connections; unknown unless traffic counting is on (administrator rights).", MachineUnit.BytesPerSecond),
				C("sent", RecipeType.Number, "Sent over its connections; unknown unless traffic counting is on.", MachineUnit.BytesPerSecond)
			], "process monitoring; connections, countries, received and sent also need network monitoring"),
		new("connections", "One row per TCP or UDP connection. A row stands for its connection.",
			[
				C("program", RecipeType.Text, "The program that owns it."),
				C("pid", RecipeType.Number, "That program's process ID."),
				C("path", RecipeType.Path, "That program's executable."),
				C("protocol", RecipeType.Text, "TCP or UDP."),
				C("state", RecipeType.Text, "The TCP state, such as Established or Listen."),
				C("local_address", RecipeType.Address, "The address on this PC."),
				C("local_port", RecipeType.Number, "The port on this PC."),
				C("peer_address", RecipeType.Address, "The other end's address; names are never looked up."),
				C("peer_port", RecipeType.Number, "The other end's port."),
				C("country", RecipeType.Country, "Where the peer address is registered: a two-letter code, from DB-IP data on this PC."),
				C("owner", RecipeType.Text, "The network that owns the peer address (DB-IP)."),
				C("received", RecipeType.Number, "Received; unknown unless traffic counting is on.", MachineUnit.BytesPerSecond),
				C("sent", RecipeType.Number, "Sent; unknown unless traffic counting is on.", MachineUnit.BytesPerSecond),
				C("opened", RecipeType.Time, "When BrariVo first saw it.")
			], "network monitoring"),
		new("performance", "One row per machine reading, including logical processor and physical core utilization when available. A value per second.",
			[
				C("resource", RecipeType.Text, "CPU, Memory, a disk (Disk 0 (C:)), a network adapter or a GPU, by name."),
				C("kind", RecipeType.Text, "cpu, memory, disk, network or gpu; processor and core for each logical processor and physical core."),
				C("reading", RecipeType.Text, "Utilization, Speed, CPU 0, Core 0, In use, Committed, Active time, Read, Write, Temperature, Receive, Send, Dedicated memory, or a GPU engine by name."),
				C("value", RecipeType.Number, "The newest value, in the reading's own unit.", varies: true),
				C("unit", RecipeType.Text, "The value's unit: percent, bytes, bytes/s, bits/s, celsius, GHz, ms, count, rpm or duration."),
				C("processor", RecipeType.Number, "Logical processor number as shown in the CPU view. Unknown on other rows."),
				C("core", RecipeType.Number, "Physical core number on core and logical processor rows, when Windows provides the topology."),
				C("group", RecipeType.Number, "Windows processor group on core and logical processor rows."),
				C("percent", RecipeType.Number, "The latest core or logical processor utilization. Unknown when the reading is missing.", MachineUnit.Percent)
			], "the machine readings"),
		new("files", "One row per program and file it read or wrote, in the folders the maps show, while file activity tracing runs. Requested bytes, not disk traffic. A row stands for its program.",
			[
				C("program", RecipeType.Text, "The program that asked."),
				C("pid", RecipeType.Number, "Its process ID."),
				C("path", RecipeType.Path, "The file."),
				C("folder", RecipeType.Path, "The file's folder."),
				C("read", RecipeType.Number, "Bytes it asked to read.", MachineUnit.Bytes),
				C("written", RecipeType.Number, "Bytes it asked to write.", MachineUnit.Bytes),
				C("read_rate", RecipeType.Number, "Reading now; unknown while there is no rate yet.", MachineUnit.BytesPerSecond),
				C("write_rate", RecipeType.Number, "Writing now; unknown while there is no rate yet.", MachineUnit.BytesPerSecond),
				C("reads", RecipeType.Number, "Read requests."),
				C("writes", RecipeType.Number, "Write requests."),
				C("last", RecipeType.Time, "When it last read or wrote the file.")
			], "file activity tracing, which needs administrator rights (Monitoring in the status bar); nothing starts it but the user"),
		new("log", "One row per event the Log shows for the last few minutes: a program doing one thing in one place, merged within 15 seconds, with first connections to new countries and MCP clients' changes. A row stands for its program.",
			[
				C("time", RecipeType.Time, "When it last happened."),
				C("first", RecipeType.Time, "When it first happened."),
				C("kind", RecipeType.Text, "write, read, change, started, network or mcp."),
				C("program", RecipeType.Text, "Who did it."),
				C("did", RecipeType.Text, "What it did, in words."),
				C("count", RecipeType.Number, "How many times, merged."),
				C("place", RecipeType.Path, "The file or folder, when there is one."),
				C("detail", RecipeType.Text, "More about it, such as a country and the network that owns an address.")
			], "process and network monitoring; reads and writes need file activity tracing, changes a map's folder watcher"),
		new("ports", "One row per open port: a program accepting connections. A row stands for its program.",
			[
				C("program", RecipeType.Text, "The program listening."),
				C("pid", RecipeType.Number, "Its process ID."),
				C("path", RecipeType.Path, "Its executable."),
				C("protocol", RecipeType.Text, "TCP or UDP."),
				C("local_address", RecipeType.Address, "The address it listens on."),
				C("local_port", RecipeType.Number, "The port."),
				C("reachable", RecipeType.Text, "yes when other machines can try to connect (the firewall decides); no when only this PC can.")
			], "network monitoring"),
		new("countries", "One row per country this PC talked to today, since midnight, kept between runs.",
			[
				C("country", RecipeType.Country, "Where the addresses are registered (DB-IP data on this PC)."),
				C("addresses", RecipeType.Number, "How many addresses in it."),
				C("programs", RecipeType.Number, "How many programs talked to it."),
				C("names", RecipeType.Text, "Those programs, by name.")
			], "network monitoring"),
		new("first_contacts", "One row per first contact: a program connecting to a country it had not used before, or to the internet for the first time once BrariVo has watched for a day. Kept between runs, the newest first.",
			[
				C("time", RecipeType.Time, "When it happened."),
				C("program", RecipeType.Text, "The program."),
				C("path", RecipeType.Path, "Its executable, when known."),
				C("country", RecipeType.Country, "Where the address is registered (DB-IP)."),
				C("owner", RecipeType.Text, "The network that owns the address (DB-IP)."),
				C("address", RecipeType.Address, "The address."),
				C("new_program", RecipeType.Text, "yes when it was the program's first time on the internet.")
			], "network monitoring")
	];

	/// <summary>
	/// Reference parses each JSON string with JsonDocument.Parse and clones the RootElement so the
	/// element outlives its document. Malformed JSON here therefore throws when Reference runs, not
	/// when the class loads. Each example writes "recipe": 1 as literal text, which does not follow
	/// Version. Together the six examples use every step and every view kind. AllExamples lists
	/// them before ScanExamples.
	/// </summary>
	public static readonly (string Title, string Json)[] Examples =
	[
		("Which programs talk to the most countries?", """
{ "recipe": 1, "title": "Countries per program", "source": "connections",
  "steps": [ { "where": { "column": "country", "known": true } },
             { "group": { "by": ["program"], "add": { "countries": "distinct country", "connections": "count" } } },
             { "sort": { "by": "countries", "descending": true } }, { "top": 15 } ],
  "view": { "bars": { "label": "program", "value": "countries" } } }
"""),
		("Memory by program, copies added up", """
{ "recipe": 1, "title": "Memory by program", "source": "programs",
  "steps": [ { "group": { "by": ["program"], "add": { "memory": "sum memory" } } },
             { "sort": { "by": "memory", "descending": true } }, { "top": 10 } ],
  "view": { "bars": { "label": "program", "value": "memory" } } }
"""),
		("Temperatures as a status display", """
{ "recipe": 1, "title": "Temperatures", "source": "performance",
  "steps": [ { "where": { "column": "reading", "equals": "Temperature" } } ],
  "view": { "readout": { "label": "resource", "value": "value", "warn_at": 70 } } }
"""),
		("Open ports other machines can reach", """
{ "recipe": 1, "title": "Reachable ports", "source": "ports",
  "steps": [ { "where": { "column": "reachable", "equals": "yes" } },
             { "columns": ["program", "protocol", "local_port", "local_address"] } ],
  "view": { "table": {} } }
"""),
		("Memory per copy of each program", """
{ "recipe": 1, "title": "Memory per copy", "source": "programs",
  "steps": [ { "group": { "by": ["program"], "add": { "memory": "sum memory", "copies": "count" } } },
             { "compute": { "name": "per_copy", "formula": "memory / copies", "unit": "bytes" } },
             { "sort": { "by": "per_copy", "descending": true } }, { "top": 10 } ],
  "view": { "bars": { "label": "program", "value": "per_copy" } } }
"""),
		("The five busiest programs over time", """
{ "recipe": 1, "title": "Busiest programs", "source": "programs",
  "steps": [ { "group": { "by": ["program"], "add": { "cpu": "sum cpu" } } },
             { "sort": { "by": "cpu", "descending": true } }, { "top": 5 } ],
  "view": { "graph": { "value": "cpu", "lines": "program" } } }
""")
	];

	// Examples that read a folder scan.
	public static readonly (string Title, string Json)[] ScanExamples =
	[
		("Largest scanned files", """{"recipe":1,"title":"Largest files","source":"scan","steps":[{"where":{"column":"kind","equals":"file"}},{"sort":{"by":"size","descending":true}},{"top":20},{"columns":["name","size","path"]}],"view":{"table":{}}}"""),
		("Old large scanned files", """{"recipe":1,"title":"Old large files","source":"scan","steps":[{"where":{"column":"kind","equals":"file"}},{"where":{"column":"size","at_least":"100 MB"}},{"where":{"column":"modified","older_than":"2160 h"}},{"sort":{"by":"size","descending":true}},{"top":20}],"view":{"table":{}}}"""),
		("Scanned bytes by extension", """{"recipe":1,"title":"Bytes by extension","source":"scan","steps":[{"where":{"column":"kind","equals":"file"}},{"group":{"by":["extension"],"add":{"bytes":"sum file_size","count":"count"}}},{"sort":{"by":"bytes","descending":true}},{"top":20}],"view":{"bars":{"label":"extension","value":"bytes"}}}"""),
		("Immediate-child folder sizes", """{"recipe":1,"title":"Folder sizes","source":"scan","steps":[{"where":{"column":"kind","equals":"folder"}},{"where":{"column":"depth","equals":1}},{"sort":{"by":"size","descending":true}},{"top":20}],"view":{"bars":{"label":"name","value":"size"}}}""")
	];
	/// <summary>
	/// A name with its help text, used for Steps, Operators, Aggregates and Views. Reference
	/// outputs Steps and Views as name and help, and Operators and Aggregates as name and reads.
	/// </summary>
	public sealed record Item(string Name, string Help);
}
