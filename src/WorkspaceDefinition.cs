/*
 * Validates a JSON workspace definition and turns it into a WorkspaceTab, and exports a tab back
 * into the same JSON shape. Parse reads the root, the view settings, each panel and then the
 * layout tree, and can carry identities and some state over from a previous tab. Every check
 * throws Invalid with a dotted path to the offending field. Panel links and layout panes use the
 * definition's "ref" keys, which are mapped to panel ids only after all panels are read. Export,
 * Canonical and Hash together give the round-trip check at the end of Parse, plus Revision and
 * Fingerprint.
 */
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>Strict v1 transport for workspace definitions. No Dear ImGui types cross this boundary.</summary>
public static class WorkspaceDefinition {
	public const int Version = 1;
	/// <summary>
	/// The limit is 48 * 1024 = 49152 UTF-8 bytes. It applies to the raw input in Parse and to the
	/// exported form in EnsureReplayable.
	/// </summary>
	public const int TextLimit = 48 * 1024;
	/// <summary>
	/// Shared serializer settings: snake_case names, unknown members throw instead of being
	/// dropped, and enums travel as snake_case strings with integer values refused.
	/// </summary>
	static readonly JsonSerializerOptions Json = new() {
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower, false) }
	};
	/// <summary>
	/// Maps public kind names to PanelKind. ExportPanel searches it in reverse with First, so a
	/// kind listed under two names would always export under the earlier one.
	/// </summary>
	static readonly Dictionary<string, PanelKind> Kinds = new(StringComparer.Ordinal) { ["map"] = PanelKind.FolderMap, ["list"] = PanelKind.List, ["details"] = PanelKind.Details, ["timeline"] = PanelKind.Timeline, ["log"] = PanelKind.Events, ["files"] = PanelKind.Files, ["world"] = PanelKind.World, ["performance"] = PanelKind.Performance, ["composition"] = PanelKind.Composition, ["custom"] = PanelKind.Custom, ["search"] = PanelKind.Search };
	/// <summary>
	/// These are the only TabContext properties that "view" may set, in their snake_case form. The
	/// same set decides which properties Parse copies and which ones Export writes.
	/// </summary>
	static readonly HashSet<string> ViewFields = ["metric", "lens", "show_processes", "all_processes", "process_metric", "network_mode", "process_grouping", "heat_window_seconds", "event_duration_seconds", "ancestor_delay_seconds", "activity_strength", "screen_space_indicators", "indicator_layout", "indicator_spacing", "show_map_text", "show_folder_labels", "show_file_labels", "show_process_labels", "show_network_labels", "show_indicator_counts", "show_map_tooltips", "map_label_mode", "follow_files"];

	/// <summary>
	/// Holds the parsed tab and the map from each definition "ref" to the panel id it received.
	/// </summary>
	public sealed record Candidate(WorkspaceTab Tab, IReadOnlyDictionary<string, string> Panels);
	/// <summary>
	/// Where holds a dotted path such as "definition.panels[2].kind", so a caller can point at the
	/// field that failed.
	/// </summary>
	public sealed class Invalid : Exception { public string Where { get; } public Invalid(string where, string message) : base(message) => Where = where; }

	/// <summary>
	/// When previous is given, its id, template, context, camera and any matching panel ids are
	/// reused, so the result can replace that tab in place. Nothing is changed until every check
	/// has passed.
	/// </summary>
	public static Candidate Parse(JsonElement definition, WorkspaceTab? previous = null) {
		// Measures the raw text of the element as given, before any parsing of the content.
		if (Encoding.UTF8.GetByteCount(definition.GetRawText()) > TextLimit) throw new Invalid("definition", $"at most {TextLimit} UTF-8 bytes are allowed.");
		// Refuses an object that names a field twice, at any depth, before any Reader looks at the
		// fields.
		UniqueFields(definition, "definition");
		var root = new Reader(definition, "definition", "workspace", "name", "watch", "view", "panels", "layout");
		// A missing "workspace" field falls back to -1, which fails this comparison. A present one
		// must be exactly 1.
		if (root.Int("workspace", -1, 1, 1) != Version) throw new Invalid("definition.workspace", "use version 1.");
		// When present, the name must hold non-whitespace text of at most 48 characters. When
		// absent, it falls back to the previous tab's name, or "" when there is none.
		var name = root.Text("name", 48, false, true, previous?.Name ?? "").Trim();
		// AutoName stays true only when no name is given and the previous tab was auto-named, or
		// when there is no previous tab.
		var tab = new WorkspaceTab {
			Id = previous?.Id ?? WorkspaceLayout.NewId(), Name = name, AutoName = !root.Has("name") && (previous?.AutoName ?? true),
			Template = previous?.Template ?? "Blank", Context = previous?.Context?.Clone() ?? new TabContext(), Camera = previous?.Camera?.ToArray() ?? []
		};
		// The context is cloned from the previous tab, so leaving out "watch" clears an earlier
		// spectate target rather than keeping it.
		tab.Context.Spectate = root.Has("watch") ? Watch(root.Value("watch"), "definition.watch") : null;
		if (root.Has("view")) {
			var viewElement = root.Value("view");
			// This Reader is built only for its checks, which require an object with no field
			// outside ViewFields. Its result is not used.
			new Reader(viewElement, "definition.view", [.. ViewFields]);
			var view = Model<TabContext>(viewElement, "definition.view");
			var normalized = view.Clone();
			normalized.Normalize();
			// Rejects any view whose values Normalize would change. For example, an out-of-range
			// window would be clamped, so the two serializations would differ.
			if (Serialize(view) != Serialize(normalized)) throw new Invalid("definition.view", "a view value is outside its supported range.");
			// Copies only the ViewFields properties onto the tab context. Properties the
			// definition did not set therefore keep their default value in the deserialized view.
			foreach (var property in typeof(TabContext).GetProperties().Where(p => ViewFields.Contains(JsonNamingPolicy.SnakeCaseLower.ConvertName(p.Name)))) {
				property.SetValue(tab.Context, property.GetValue(view));
			}
		}
		// "panels" is required, because Value throws when it is missing.
		var panelsElement = root.Value("panels");
		if (panelsElement.ValueKind != JsonValueKind.Array || panelsElement.GetArrayLength() > 16) throw new Invalid("definition.panels", "give an array of at most 16 panels.");
		var references = new Dictionary<string, string>(StringComparer.Ordinal);
		var used = new HashSet<string>(StringComparer.Ordinal);
		var links = new List<(PanelState Panel, string Follows, string FilterFollows)>();
		var index = 0;
		foreach (var item in panelsElement.EnumerateArray()) {
			// Builds the per-panel path, such as "definition.panels[0]", that is used in every
			// error for this item.
			var at = $"definition.panels[{index++}]";
			var reader = new Reader(item, at, "ref", "id", "kind", "title", "mode", "folder", "scope", "scan", "follow_tab", "target", "follows", "filter", "filter_follows", "sort", "graphs", "hidden", "long_span", "recipe", "pinned", "files", "programs", "performance");
			var key = reader.Text("ref", 64, true, true);
			var identity = reader.Text("id", 32);
			var kindName = reader.Text("kind", 32, true);
			if (!Kinds.TryGetValue(kindName, out var kind)) throw new Invalid(at + ".kind", "unknown panel kind.");
			// A previous panel is looked up by "id" when that field is given, otherwise by "ref".
			// A ref equal to an old panel id therefore also reuses that panel.
			var previousPanel = previous?.Panel(identity.Length > 0 ? identity : key);
			// Only an explicit "id" that matches nothing is an error. With no previous tab, "id"
			// is read but has no effect.
			if (previous != null && identity.Length > 0 && previousPanel == null) throw new Invalid(at + ".id", "that panel no longer belongs to this workspace.");
			var panel = WorkspaceLayout.Create(kind);
			// The old id is kept only when the kind is unchanged. A kind change produces a new
			// panel under a new id.
			panel.Id = previousPanel?.Kind == kind ? previousPanel.Id : WorkspaceLayout.NewId();
			if (previousPanel?.Kind == kind) panel.FilesViewInitialized = previousPanel.FilesViewInitialized;
			if (!references.TryAdd(key, panel.Id)) throw new Invalid(at + ".ref", "each reference must be unique.");
			// Stops two entries from claiming the same previous panel, whether through "id" or
			// through "ref".
			if (!used.Add(panel.Id)) throw new Invalid(at + ".id", "a panel identity can be matched only once.");
			panel.Title = reader.Text("title", 48).Trim();
			// Mode is applied before "folder" and "scope", because the folder check for a Timeline
			// depends on TimelineOf being set to Folders.
			if (reader.Has("mode")) SetMode(panel, reader.Text("mode", 32), at + ".mode");
			// The folder may be "", which AbsolutePath accepts and returns unchanged.
			if (reader.Has("folder")) { Require(panel.Kind is PanelKind.FolderMap or PanelKind.Composition or PanelKind.Files || panel.Kind is PanelKind.Timeline && panel.TimelineOf == TimelineMode.Folders, at + ".folder", "this panel has no folder input."); panel.Folder = AbsolutePath(reader.Text("folder", 2048), at + ".folder", true); }
			if (reader.Has("scope")) { Require(PanelInputs.HasFolder(panel), at + ".scope", "this panel has no folder scope."); panel.Scope = Model<PanelScope>(reader.Value("scope"), at + ".scope"); }
			// Runs even when neither "folder" nor "scope" was given, so the scope a panel starts
			// with is checked as well.
			if (panel.Scope == PanelScope.Fixed && PanelInputs.HasFolder(panel) && panel.Folder.Length == 0) throw new Invalid(at + ".folder", "a fixed scope needs an absolute folder.");
			if (reader.Has("scan")) {
				Require(panel.Kind == PanelKind.FolderMap, at + ".scan", "only a map has a scan mode.");
				// The public scan names differ from the enum names. For example, "program_folders"
				// maps to MapScanMode.ProcessPaths.
				panel.ScanMode = reader.Text("scan", 32) switch { "default" => MapScanMode.Default, "program_folders" => MapScanMode.ProcessPaths, "every_folder" => MapScanMode.Full, _ => throw new Invalid(at + ".scan", "unknown scan mode.") };
			}
			// When only "target" is given, follow_tab defaults to true. Giving "follow_tab" alone
			// clears any target.
			if (reader.Has("follow_tab") || reader.Has("target")) { Require(PanelInputs.HasApp(panel), at, "this panel has no independent app input."); panel.FollowTab = reader.Bool("follow_tab", true); panel.Target = reader.Has("target") ? Watch(reader.Value("target"), at + ".target") : null; }
			if (reader.Has("filter")) { Require(WorkspaceLayout.Filterable(panel.Kind), at + ".filter", "this panel has no filter."); panel.Filter = Filter(reader.Value("filter"), at + ".filter"); }
			if (reader.Has("sort")) {
				var sort = new Reader(reader.Value("sort"), at + ".sort", "column", "descending");
				// Column -1 is the default when the field is absent. The upper bound is 15.
				panel.SortColumn = sort.Int("column", -1, -1, 15);
				panel.SortDescending = sort.Bool("descending", true);
			}
			if (reader.Has("graphs")) panel.Graphs = Graphs(reader.Value("graphs"), at + ".graphs");
			if (reader.Has("hidden")) panel.Hidden = Strings(reader.Value("hidden"), at + ".hidden", 128, 128).ToList();
			if (reader.Has("long_span")) { Require(panel.Kind == PanelKind.Timeline, at + ".long_span", "only a Timeline has this span."); panel.LongSpan = reader.Bool("long_span", false); }
			if (panel.Kind == PanelKind.Custom) {
				// A Custom panel must carry a recipe object, because Value throws when it is
				// missing. The raw JSON text is stored, and then it must parse without problems.
				var recipe = reader.Value("recipe");
				Require(recipe.ValueKind == JsonValueKind.Object, at + ".recipe", "give a recipe object.");
				panel.Recipe = recipe.GetRawText();
				var parsed = RecipeParser.Parse(panel.Recipe);
				// All recipe problems are joined into one message, each as "where: message".
				if (!parsed.Clean) throw new Invalid(at + ".recipe", string.Join("; ", parsed.Problems.Select(x => $"{x.Where}: {x.Message}")));
				panel.Pinned = reader.Bool("pinned", false);
				Require(!panel.Pinned || parsed.Recipe?.View.Kind == "readout", at + ".pinned", "only a readout can be pinned.");
			} else Require(!reader.Has("recipe") && !reader.Has("pinned"), at, "recipe and pinned belong to Custom panels.");
			if (reader.Has("files")) { Require(panel.Kind == PanelKind.Files, at + ".files", "only a Files panel has these settings."); ReadFiles(panel, reader.Value("files"), at + ".files"); }
			if (reader.Has("programs")) { Require(panel.Kind == PanelKind.List && panel.ListOf == ListMode.Programs, at + ".programs", "these settings belong to a Programs list."); ReadPrograms(panel, reader.Value("programs"), at + ".programs"); }
			if (reader.Has("performance")) { Require(panel.Kind == PanelKind.Performance, at + ".performance", "these settings belong to Performance."); ReadPerformance(panel, reader.Value("performance"), at + ".performance"); }
			// When the new location equals the previous one apart from Offset, the previous value
			// is kept whole. The definition has no offset field, so re-sending an unchanged
			// definition keeps the old Offset.
			if (previousPanel?.Kind == panel.Kind && panel.Kind == PanelKind.Files && previousPanel.FilesLocation == panel.FilesLocation with { Offset = previousPanel.FilesLocation.Offset }) panel.FilesLocation = previousPanel.FilesLocation;
			tab.Panels.Add(panel);
			// Link keys are only collected here. They may name panels later in the array, so they
			// are resolved after the loop.
			links.Add((panel, reader.Text("follows", 64), reader.Text("filter_follows", 64)));
		}
		// With no name given anywhere, the tab is named after the first panel, using the first of
		// these that applies: its title, its recipe title or "Custom", its list mode, or its kind.
		// With no panels it is named "Workspace". The result is cut to 48 characters; for example,
		// an untitled Programs list gives "Programs".
		if (tab.Name.Length == 0) { var first = tab.Panels.FirstOrDefault(); tab.Name = (first?.Title is { Length: > 0 } title ? title : first?.Kind == PanelKind.Custom ? RecipeParser.Cached(first.Recipe).Recipe?.Title ?? "Custom" : first?.Kind == PanelKind.List ? first.ListOf.ToString() : first?.Kind.ToString() ?? "Workspace")[..Math.Min(first?.Title is { Length: > 0 } possibleTitle ? possibleTitle.Length : first?.Kind == PanelKind.Custom ? (RecipeParser.Cached(first.Recipe).Recipe?.Title ?? "Custom").Length : first?.Kind == PanelKind.List ? first.ListOf.ToString().Length : first?.Kind.ToString().Length ?? 9, 48)]; }
		Require(tab.Panels.Count(p => p.Kind == PanelKind.FolderMap) <= 1, "definition.panels", "a workspace has at most one map.");
		// Empty keys mean "no link". Filter links must join two filterable panels.
		foreach (var (panel, followsKey, filterFollowsKey) in links) { panel.Follows = Resolve(followsKey); panel.FilterFollows = Resolve(filterFollowsKey); if (panel.FilterFollows.Length > 0) Require(WorkspaceLayout.Filterable(panel.Kind) && WorkspaceLayout.Filterable(tab.Panel(panel.FilterFollows).Kind), "definition.panels", "filter links need two filterable panels."); }
		// Runs only after every link is resolved, since a cycle can pass through panels that
		// appear later in the array.
		foreach (var panel in tab.Panels) Require(!WorkspaceLayout.FollowCircle(tab, panel.Id, panel.Follows) && !WorkspaceLayout.FilterCircle(tab, panel.Id, panel.FilterFollows), "definition.panels", "panel links must not form a cycle.");
		var visible = new HashSet<string>(StringComparer.Ordinal);
		// visible collects the panel ids placed in panes. Layout refuses a second placement of an
		// id, so equal counts mean each panel appears exactly once.
		tab.Layout = Layout(root.Value("layout"), "definition.layout", references, visible, 0);
		Require(visible.Count == tab.Panels.Count, "definition.layout", "every panel must occur exactly once in the layout.");
		Require(tab.Layout.Leaves().Any(l => !l.Collapsed), "definition.layout", "at least one pane must be shown.");

		// Local helper used by the link loop. An empty key gives "", and a key not in references
		// throws.
		string Resolve(string key) => key.Length == 0 ? "" : references.GetValueOrDefault(key) ?? throw new Invalid("definition.panels", $"unknown panel reference '{key}'.");
		// Normalization works on a clone, so the tab that is returned is never changed by this
		// check.
		var normalizedTab = WorkspaceLayout.Clone(tab);
		WorkspaceLayout.Normalize(normalizedTab);
		// Both sides are exported and written with keys sorted, so only real differences in
		// content count, not the order of fields.
		Require(Canonical(Export(tab)) == Canonical(Export(normalizedTab)), "definition", "these settings would need repair when reopened; no changes were made.");
		// The exported form writes every field, so it can be larger than the input that passed the
		// first size check.
		EnsureReplayable(tab);
		return new(tab, references);
	}
	static void Require(bool condition, string at, string message) { if (!condition) throw new Invalid(at, message); }
	/// <summary>
	/// With integer values refused by the converter, this catches any value that deserializes but
	/// is not a named member of the enum. Only the first line of a JsonException is kept in the
	/// message.
	/// </summary>
	static T Model<T>(JsonElement value, string at) { try { var model = JsonSerializer.Deserialize<T>(value, Json) ?? throw new Invalid(at, "null is not allowed."); if (typeof(T).IsEnum && !Enum.IsDefined(typeof(T), model)) throw new Invalid(at, "unknown enum value."); return model; } catch (JsonException ex) { throw new Invalid(at, "unsupported field or value: " + ex.Message.Split('\n')[0]); } }
	static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Json);
	/// <summary>
	/// An explicit null means no target. An app identity must be an absolute path and is stored in
	/// normalized form.
	/// </summary>
	static SpectateTarget? Watch(JsonElement value, string at) {
		if (value.ValueKind == JsonValueKind.Null) return null;
		var reader = new Reader(value, at, "kind", "identity", "label");
		var kind = reader.Text("kind", 16, true);
		var identity = reader.Text("identity", 2048, true, true);
		var label = reader.Text("label", 256);
		Require(kind is "app" or "process", at + ".kind", "use app or process.");
		if (kind == "app") identity = AbsolutePath(identity, at + ".identity");
		// An empty label falls back to the file name of the identity. For example,
		// "C:\Tools\run.exe" gives "run.exe".
		return new(kind == "app" ? SpectateKind.Application : SpectateKind.Process, identity, label.Length == 0 ? Path.GetFileName(identity) : label);
	}
	public static string AbsolutePath(string value, string at, bool allowEmpty = false) {
		if (allowEmpty && value.Length == 0) return "";
		// Accepts fully qualified paths of at most 2048 characters. It refuses the \\?\ and \\.\
		// prefixes, wildcard and quote characters, NUL, and any colon from the third character on,
		// so "C:\a:b" fails while "C:\a" passes.
		Require(value.Length <= 2048 && Path.IsPathFullyQualified(value) && !value.StartsWith(@"\\?\") && !value.StartsWith(@"\\.\") && value.IndexOfAny(['*', '?', '\0', '"', '<', '>', '|']) < 0 && !value.AsSpan(2).Contains(':'), at, "give an ordinary absolute path, without wildcards or device syntax.");
		// Only these three exception types become Invalid. Any other exception from
		// Paths.Normalize passes through unchanged.
		try { return Paths.Normalize(value); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { throw new Invalid(at, "invalid absolute path."); }
	}
	static FilterQuery? Filter(JsonElement value, string at) {
		if (value.ValueKind == JsonValueKind.Null) return null;
		new Reader(value, at, "domain", "text", "clauses", "display_mode");
		var filter = Model<FilterQuery>(value, at);
		// The filter must already be in normalized form, and Text and Clauses must not be null.
		Require(filter.Text != null && filter.Clauses != null && Serialize(filter) == Serialize(filter.Normalize()), at, "filter exceeds its bounds or contains an invalid clause.");
		// A filter that is not active is stored as null. Export then writes null, so the
		// round-trip check still agrees.
		return filter.IsActive ? filter : null;
	}
	/// <summary>
	/// Allows at most 32 graphs, with keys of 1 to 128 characters. Each value must already equal
	/// its normalized copy.
	/// </summary>
	static Dictionary<string, GraphSettings> Graphs(JsonElement value, string at) { var graphs = Model<Dictionary<string, GraphSettings>>(value, at); Require(graphs.Count <= 32 && graphs.All(g => g.Key.Length is > 0 and <= 128 && g.Value != null && Serialize(g.Value) == Serialize(g.Value.Copy().Normalize())), at, "invalid graph settings or too many graphs."); return graphs; }
	/// <summary>
	/// Whitespace-only strings pass the length check here. Strings are compared ordinally, so "A"
	/// and "a" both count as distinct.
	/// </summary>
	static string[] Strings(JsonElement value, string at, int count, int length) { var values = Model<string[]>(value, at); Require(values.Length <= count && values.All(v => v != null && v.Length is > 0 && v.Length <= length) && values.Distinct(StringComparer.Ordinal).Count() == values.Length, at, "use bounded, distinct, nonempty strings."); return values; }
	static void SetMode(PanelState p, string mode, string at) {
		// The mode is wrapped in a JSON string so that Model parses it with the same snake_case
		// enum converter as the other fields.
		var value = JsonSerializer.SerializeToElement(mode);
		switch (p.Kind) {
			case PanelKind.FolderMap: p.View = FilesystemViews.ParseApiName(mode) ?? throw new Invalid(at, "unknown map mode."); break;
			case PanelKind.List: p.ListOf = Model<ListMode>(value, at); break;
			case PanelKind.Details: p.DetailsOf = Model<DetailsMode>(value, at); break;
			case PanelKind.Timeline: p.TimelineOf = Model<TimelineMode>(value, at); break;
			case PanelKind.Events: p.Shows = Model<LogShow>(value, at); break;
			default: throw new Invalid(at, "this panel has no mode.");
		}
	}
	static void ReadPrograms(PanelState p, JsonElement value, string at) {
		var r = new Reader(value, at, "sort", "descending", "columns");
		// A null or missing sort leaves whatever ProgramSort the panel already has. That value is
		// still checked on the next line.
		if (r.Has("sort") && r.Value("sort").ValueKind != JsonValueKind.Null) p.ProgramSort = Model<FilterField>(r.Value("sort"), at + ".sort");
		Require(p.ProgramSort is not { } sort || ProgramColumn.Fields.Contains(sort), at + ".sort", "unsupported Programs sort column.");
		p.ProgramSortDescending = r.Bool("descending", true);
		if (r.Has("columns")) {
			p.ProgramColumns = Model<ProgramColumn[]>(r.Value("columns"), at + ".columns");
			// An empty array passes and is passed to Complete.
			Require(p.ProgramColumns.Length == 0 || ProgramColumn.Valid(p.ProgramColumns), at + ".columns", "give all eight unique column keys or the six original keys, widths 24–4096, and at least one visible column; [] uses defaults.");
			p.ProgramColumns = ProgramColumn.Complete(p.ProgramColumns);
			// Fields and Keys are parallel arrays: the sort field's index in Fields picks the key
			// of the column that must be visible. This runs only when columns were given and the
			// completed list is not empty.
			if (p.ProgramSort is { } sortColumn && p.ProgramColumns.Length != 0) Require(p.ProgramColumns.Single(c => c.Key == ProgramColumn.Keys[Array.IndexOf(ProgramColumn.Fields, sortColumn)]).Visible, at + ".sort", "the sort column must be visible.");
		}
	}
	static void ReadPerformance(PanelState p, JsonElement value, string at) {
		var r = new Reader(value, at, "resource", "main_graphs", "cpu_view");
		p.Resource = r.Text("resource", 128);
		// cpu_view must be 0, 1 or 2, and is 0 when absent.
		p.CpuView = r.Int("cpu_view", 0, 0, 2);
		if (r.Has("main_graphs")) p.MainGraphs = Model<Dictionary<string, string>>(r.Value("main_graphs"), at + ".main_graphs");
		// Applies to the map already on the panel as well, so it runs even when "main_graphs" is
		// absent.
		Require(p.MainGraphs.Count <= 128 && p.MainGraphs.All(x => x.Key is { Length: > 0 and <= 128 } && x.Value is { Length: > 0 and <= 128 }), at, "invalid resource graph choice.");
	}
	static void ReadFiles(PanelState p, JsonElement value, string at) {
		var r = new Reader(value, at, "location", "use_defaults", "view_step", "columns", "item_columns", "recycle_columns", "below", "recycle_filter", "recycle_sort", "recycle_descending");
		// Without "location", the panel keeps the location it was created with.
		if (r.Has("location")) p.FilesLocation = Location(r.Value("location"), at + ".location");
		var step = r.Int("view_step", 0, 0, 6);
		// A view_step of 1 or 2 passes the range check but is refused here, before the panel would
		// store it as 0.
		Require(step is 0 or (>= 3 and <= 6), at + ".view_step", "use 0 for list or 3–6 for tiles.");
		p.ItemViewStep = step;
		// The column text goes through WithoutVisible before it is stored and before the check
		// below runs.
		p.FilesColumns = FilesViewDefaults.WithoutVisible(r.Text("columns", 4096));
		p.ItemColumns = r.Text("item_columns", 4096);
		p.RecycleColumns = r.Text("recycle_columns", 4096);
		Require((p.FilesColumns.Length == 0 || FilesViewDefaults.ValidColumns(p.FilesColumns, 8))
			&& (p.ItemColumns.Length == 0 || FilesViewDefaults.ValidColumns(p.ItemColumns, 5))
			&& (p.RecycleColumns.Length == 0 || FilesViewDefaults.ValidColumns(p.RecycleColumns, 4)), at, "invalid column layout.");
		p.FilesBelow = r.Bool("below", false);
		// This replaces the flag carried over from a matching previous panel. Leaving out
		// use_defaults marks the view as initialized.
		p.FilesViewInitialized = !r.Bool("use_defaults", false);
		p.RecycleFilter = r.Text("recycle_filter", 256);
		// Recycle sort columns run from 0 to 3, with 2 as the default.
		p.RecycleSortColumn = r.Int("recycle_sort", 2, 0, 3);
		p.RecycleSortDescending = r.Bool("recycle_descending", true);
	}
	static FilesLocation Location(JsonElement value, string at) {
		// The constructor admits the union of every kind's fields. Each branch then narrows the
		// set with Only, so a folder location that carries "query" is refused.
		var r = new Reader(value, at, "kind", "path", "group", "query", "favourite_id", "name", "parent_group", "base", "base_revision");
		var kind = r.Text("kind", 24, true);
		if (kind == "folder") { r.Only("kind", "path"); return FilesLocation.ForFolder(AbsolutePath(r.Text("path", 2048, true), at + ".path")); }
		if (kind == "group") { r.Only("kind", "group"); return FilesLocation.ForGroup(r.Text("group", 64, true, true)); }
		if (kind is "this_pc" or "recycle_bin") { r.Only("kind"); return kind == "this_pc" ? FilesLocation.ThisPC : FilesLocation.RecycleBin; }
		Require(kind == "query", at + ".kind", "use folder, group, query, this_pc or recycle_bin.");
		r.Only("kind", "query", "favourite_id", "name", "parent_group", "base", "base_revision");
		var query = ReadQuery(r.Value("query"), at + ".query");
		var favourite = r.Text("favourite_id", 64);
		// A query with no favourite_id is detached. It gets only a name and a parent group, which
		// defaults to "root".
		if (favourite.Length == 0) {
			Require(!r.Has("base") && !r.Has("base_revision"), at, "a detached query has no saved-search baseline.");
			return FilesLocation.ForQuery(query) with { Name = r.Text("name", 128), ParentGroupId = r.Text("parent_group", 64, false, false, "root") };
		}
		var baseDefinition = ReadQuery(r.Value("base"), at + ".base");
		var revision = r.Value("base_revision");
		// The revision must be a JSON integer within the Int64 range, and it cannot be negative.
		Require(revision.ValueKind == JsonValueKind.Number && revision.TryGetInt64(out var number) && number >= 0, at + ".base_revision", "give a nonnegative integer.");
		// Draft stays null when the edited query equals the normalized baseline, so an unchanged
		// saved search carries no draft.
		return new() { Kind = FilesLocationKind.Query, FavouriteId = favourite, Name = r.Text("name", 128), ParentGroupId = r.Text("parent_group", 64, false, false, "root"), BaseDefinition = baseDefinition, BaseRevision = revision.GetInt64(), Draft = query == baseDefinition ? null : query };
		// Bounds the raw text first, with the query at most 256 characters and the folder at most
		// 1024 or null, and then normalizes it. A normalization failure of either listed type
		// becomes Invalid for this path.
		SearchDefinition ReadQuery(JsonElement query, string where) { var p = Model<SearchDefinition>(query, where); Require(p.Query != null && p.Query.Length <= 256 && p.Folder is not { Length: > 1024 }, where, "query text or folder exceeds its limit."); try { return p.Normalize(); } catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { throw new Invalid(where, ex.Message); } }
	}
	/// <summary>
	/// Builds the layout tree recursively. seen is shared by every call, so a panel id placed in
	/// one pane cannot appear in another.
	/// </summary>
	static LayoutNode Layout(JsonElement value, string at, Dictionary<string, string> references, HashSet<string> seen, int depth) {
		// The root is depth 0, so at most eight nested splits are allowed.
		Require(depth <= 8, at, "layout is more than eight splits deep.");
		var r = new Reader(value, at, "split", "ratio", "a", "b", "panels", "shown", "visible", "files_tree", "files_tree_width");
		if (r.Has("split")) {
			r.Only("split", "ratio", "a", "b");
			var split = r.Text("split", 1, true);
			Require(split is "h" or "v", at + ".split", "use h or v.");
			// The ratio defaults to 0.5 and must lie within 0.1 to 0.9. Both children are
			// required, because Value throws when one is missing.
			return new() { Split = split, Ratio = r.Number("ratio", 1 / 2f, .1f, .9f), A = Layout(r.Value("a"), at + ".a", references, seen, depth + 1), B = Layout(r.Value("b"), at + ".b", references, seen, depth + 1) };
		}
		r.Only("panels", "shown", "visible", "files_tree", "files_tree_width");
		// Holds up to 16 distinct refs. An empty pane is allowed here.
		var keys = Strings(r.Value("panels"), at + ".panels", 16, 64);
		// files_tree stays null when absent, which ExportLayout reproduces by leaving the field
		// out.
		var node = new LayoutNode { Collapsed = !r.Bool("visible", true), FilesTreeVisible = r.Has("files_tree") ? r.Bool("files_tree", false) : null, FilesTreeWidth = r.Number("files_tree_width", 0, 0, 800) };
		foreach (var key in keys) { var id = references.GetValueOrDefault(key) ?? throw new Invalid(at + ".panels", $"unknown reference '{key}'."); Require(seen.Add(id), at + ".panels", "a panel can occur in only one pane."); node.Panels.Add(id); }
		// "shown" defaults to the pane's first ref, or "" for an empty pane, where only "" is then
		// accepted.
		var shown = r.Text("shown", 64, false, false, keys.FirstOrDefault() ?? "");
		Require(keys.Length == 0 ? shown.Length == 0 : keys.Contains(shown), at + ".shown", "shown must name a panel in this pane.");
		// Math.Max turns the -1 from an empty pane into index 0.
		node.Active = Math.Max(0, Array.IndexOf(keys, shown));
		return node;
	}
	/// <summary>
	/// Writes every supported field, including the defaults, in the shape that Parse accepts. Both
	/// "ref" and "id" carry the panel id, so re-parsing with the same previous tab matches every
	/// panel.
	/// </summary>
	public static JsonElement Export(WorkspaceTab tab) {
		var context = tab.Context ?? new TabContext();
		// Reads the ViewFields properties by reflection, under their snake_case names, which
		// matches how Parse copies them in.
		var view = typeof(TabContext).GetProperties().Where(p => ViewFields.Contains(JsonNamingPolicy.SnakeCaseLower.ConvertName(p.Name))).ToDictionary(p => JsonNamingPolicy.SnakeCaseLower.ConvertName(p.Name), p => p.GetValue(context));
		return JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["workspace"] = Version, ["name"] = tab.Name, ["watch"] = ExportWatch(context.Spectate), ["view"] = view, ["panels"] = tab.Panels.Select(ExportPanel).ToArray(), ["layout"] = ExportLayout(tab.Layout) }, Json);
	}
	static object? ExportWatch(SpectateTarget? target) => target is null ? null : new { kind = target.Kind == SpectateKind.Application ? "app" : "process", identity = target.Identity, label = target.Label };
	static string EnumName<T>(T value) where T : Enum => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());
	static object ExportPanel(PanelState p) {
		var item = new Dictionary<string, object?> { ["ref"] = p.Id, ["id"] = p.Id, ["kind"] = Kinds.First(x => x.Value == p.Kind).Key, ["title"] = p.Title, ["follows"] = p.Follows, ["filter_follows"] = p.FilterFollows, ["sort"] = new { column = p.SortColumn, descending = p.SortDescending }, ["graphs"] = p.Graphs, ["hidden"] = p.Hidden };
		if (WorkspaceLayout.Filterable(p.Kind)) item["filter"] = p.Filter is { } filter ? new { domain = filter.Domain, text = filter.Text, clauses = filter.Clauses, display_mode = filter.DisplayMode } : null;
		if (PanelInputs.HasApp(p)) { item["follow_tab"] = p.FollowTab; item["target"] = ExportWatch(p.Target); }
		// For a map panel the switch below writes "folder" again, with the same value.
		if (PanelInputs.HasFolder(p)) { item["scope"] = p.Scope; item["folder"] = p.Folder; }
		switch (p.Kind) {
			case PanelKind.FolderMap: item["mode"] = FilesystemViews.ApiName(p.View); item["folder"] = p.Folder; item["scan"] = p.ScanMode switch { MapScanMode.ProcessPaths => "program_folders", MapScanMode.Full => "every_folder", _ => "default" }; break;
			case PanelKind.List: item["mode"] = EnumName(p.ListOf); if (p.ListOf == ListMode.Programs) item["programs"] = new { sort = p.ProgramSort, descending = p.ProgramSortDescending, columns = ProgramColumn.Complete(p.ProgramColumns) }; break;
			case PanelKind.Details: item["mode"] = EnumName(p.DetailsOf); break;
			case PanelKind.Timeline: item["mode"] = EnumName(p.TimelineOf); item["long_span"] = p.LongSpan; break;
			case PanelKind.Events: item["mode"] = EnumName(p.Shows); break;
			// The recipe is emitted as a JSON object when its stored text parses, and as a plain
			// string when it does not.
			case PanelKind.Custom: item["recipe"] = RecipeElement(p.Recipe); item["pinned"] = p.Pinned; break;
			case PanelKind.Files: item["files"] = new { location = ExportLocation(p.FilesLocation), use_defaults = !p.FilesViewInitialized, view_step = p.ItemViewStep, columns = p.FilesColumns, item_columns = p.ItemColumns, recycle_columns = p.RecycleColumns, below = p.FilesBelow, recycle_filter = p.RecycleFilter, recycle_sort = p.RecycleSortColumn, recycle_descending = p.RecycleSortDescending }; break;
			case PanelKind.Performance: item["performance"] = new { resource = p.Resource, main_graphs = p.MainGraphs, cpu_view = p.CpuView }; break;
		}
		return item;
	}
	/// <summary>
	/// Clone is needed because the document is disposed when this method returns.
	/// </summary>
	static object? RecipeElement(string text) { try { using var document = JsonDocument.Parse(text); return document.RootElement.Clone(); } catch (JsonException) { return text; } }
	static object ExportLocation(FilesLocation location)
	{
		var target = new Dictionary<string, object?>();
		switch (location.Kind) {
			case FilesLocationKind.ThisPC: target["kind"] = "this_pc"; break;
			case FilesLocationKind.RecycleBin: target["kind"] = "recycle_bin"; break;
			case FilesLocationKind.Folder: target["kind"] = "folder"; target["path"] = location.Path; break;
			case FilesLocationKind.FavouriteGroup: target["kind"] = "group"; target["group"] = location.GroupId; break;
			case FilesLocationKind.Query:
				target["kind"] = "query"; target["query"] = location.Query; target["name"] = location.Name; target["parent_group"] = location.ParentGroupId;
				// Baseline fields are written only for saved searches, which matches Location's
				// rule that a detached query has none.
				if (location.FavouriteId.Length > 0) { target["favourite_id"] = location.FavouriteId; target["base"] = location.BaseDefinition; target["base_revision"] = location.BaseRevision; }
				break;
		}
		return target;
	}
	static object ExportLayout(LayoutNode node) {
		if (!node.IsLeaf) return new { split = node.Split, ratio = node.Ratio, a = ExportLayout(node.A!), b = ExportLayout(node.B!) };
		// An empty pane exports "shown" as "", which Layout requires for a pane with no panels.
		var result = new Dictionary<string, object?> { ["panels"] = node.Panels, ["shown"] = node.ActivePanel ?? "", ["visible"] = !node.Collapsed, ["files_tree_width"] = node.FilesTreeWidth };
		if (node.FilesTreeVisible is { } sidebar) result["files_tree"] = sidebar;
		return result;
	}
	/// <summary>
	/// Changes whenever any exported setting changes. The tab id is prefixed so that identical
	/// definitions in two tabs still get different revisions.
	/// </summary>
	public static string Revision(WorkspaceTab tab) => Hash(tab.Id + "\n" + Canonical(Export(tab)));
	public static void EnsureReplayable(WorkspaceTab tab) => Require(Encoding.UTF8.GetByteCount(Export(tab).GetRawText()) <= TextLimit, "definition", $"the normalized definition exceeds the {TextLimit / 1024} KB replay budget; shorten it or use fewer panels.");
	/// <summary>
	/// Hashes any definition in canonical form, together with the activate flag, so the same
	/// definition with a different flag gets a different fingerprint.
	/// </summary>
	public static string Fingerprint(JsonElement definition, bool activate = false) => Hash(Canonical(definition) + (activate ? "\ntrue" : "\nfalse"));
	/// <summary>
	/// Gives the SHA-256 digest as 64 lowercase hex characters.
	/// </summary>
	static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
	/// <summary>
	/// The writer is disposed, and so flushed, at the end of its using statement, before the stream
	/// is read. Reading the stream earlier could miss bytes still held in the writer.
	/// </summary>
	static string Canonical(JsonElement value) { using var stream = new MemoryStream(); using (var writer = new Utf8JsonWriter(stream)) WriteCanonical(writer, value); return Encoding.UTF8.GetString(stream.ToArray()); }
	/// <summary>
	/// Object properties are sorted ordinally at every level, while array order is kept because it
	/// matters for panels and pane lists.
	/// </summary>
	static void WriteCanonical(Utf8JsonWriter writer, JsonElement value) { if (value.ValueKind == JsonValueKind.Object) { writer.WriteStartObject(); foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal)) { writer.WritePropertyName(property.Name); WriteCanonical(writer, property.Value); } writer.WriteEndObject(); } else if (value.ValueKind == JsonValueKind.Array) { writer.WriteStartArray(); foreach (var item in value.EnumerateArray()) WriteCanonical(writer, item); writer.WriteEndArray(); } else value.WriteTo(writer); }
	/// <summary>
	/// The depth limit is 32, counting both objects and arrays. A field name that repeats within
	/// one object is refused, while the same name in different objects is allowed.
	/// </summary>
	static void UniqueFields(JsonElement value, string at, int depth = 0) { Require(depth <= 32, at, "definition is too deeply nested."); if (value.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in value.EnumerateObject()) { Require(names.Add(property.Name), at, $"duplicate field '{property.Name}'."); UniqueFields(property.Value, $"{at}.{property.Name}", depth + 1); } } else if (value.ValueKind == JsonValueKind.Array) foreach (var item in value.EnumerateArray()) UniqueFields(item, at, depth + 1); }

	/// <summary>
	/// Wraps one JSON object. The constructor rejects anything that is not an object, or that has a
	/// field not in the given list, and every error path starts from the wrapper's own path.
	/// </summary>
	sealed class Reader {
		readonly JsonElement value; readonly string at;
		public Reader(JsonElement value, string at, params string[] fields) { this.value = value; this.at = at; Require(value.ValueKind == JsonValueKind.Object, at, "give an object."); Only(fields); }
		/// <summary>
		/// Narrows the allowed fields after construction, when the set depends on a value already
		/// read, such as "kind" or "split".
		/// </summary>
		public void Only(params string[] fields) { foreach (var property in value.EnumerateObject()) Require(fields.Contains(property.Name), $"{at}.{property.Name}", "unknown or inapplicable field."); }
		public bool Has(string key) => value.TryGetProperty(key, out _);
		public JsonElement Value(string key) => value.TryGetProperty(key, out var item) ? item : throw new Invalid($"{at}.{key}", "required field is missing.");
		/// <summary>
		/// A missing field gives the fallback, or throws when required. max counts UTF-16
		/// characters, and nonempty also refuses whitespace-only text.
		/// </summary>
		public string Text(string key, int max, bool required = false, bool nonempty = false, string fallback = "") { if (!Has(key)) { if (required) throw new Invalid($"{at}.{key}", "required field is missing."); return fallback; } var item = Value(key); Require(item.ValueKind == JsonValueKind.String, $"{at}.{key}", "give text."); var text = item.GetString()!; Require(text.Length <= max && (!nonempty || !string.IsNullOrWhiteSpace(text)) && !text.Contains('\0'), $"{at}.{key}", "text is empty, too long or contains a NUL."); return text; }
		public bool Bool(string key, bool fallback) { if (!Has(key)) return fallback; var item = Value(key); Require(item.ValueKind is JsonValueKind.True or JsonValueKind.False, $"{at}.{key}", "give true or false."); return item.GetBoolean(); }
		/// <summary>
		/// TryGetInt32 refuses fractions such as 1.5 and values outside the Int32 range, before the
		/// bounds check runs.
		/// </summary>
		public int Int(string key, int fallback, int min, int max) { if (!Has(key)) return fallback; var item = Value(key); Require(item.ValueKind == JsonValueKind.Number && item.TryGetInt32(out var n) && n >= min && n <= max, $"{at}.{key}", $"give an integer from {min} to {max}."); return item.GetInt32(); }
		/// <summary>
		/// Requires a finite value that fits in a float and lies within the given bounds.
		/// </summary>
		public float Number(string key, float fallback, float min, float max) { if (!Has(key)) return fallback; var item = Value(key); Require(item.ValueKind == JsonValueKind.Number && item.TryGetSingle(out var n) && float.IsFinite(n) && n >= min && n <= max, $"{at}.{key}", $"give a finite number from {min} to {max}."); return item.GetSingle(); }
	}
}
