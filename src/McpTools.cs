/*
 * Holds the MCP server's tools as data and derives two things from it: the listing sent to clients
 * and the check run on each incoming call. The static fields build the shared choice lists, the
 * mode text and the panel schema first, and the Catalog entries reuse them. The static constructor
 * then adds a windowId argument to the window tools. List turns every Field into JSON Schema and
 * adds hints chosen by level. Validate checks call arguments against those same Fields, so one
 * change to a Field alters both what clients see and what calls are accepted.
 */
namespace BrariVo;

using System.Text.Json;

/// <summary>
/// The MCP server's catalogue: the tools it offers, what each takes and how it is allowed. Descriptions
/// and schemas are shown to the AI client; the level decides what the user's setting must permit.
/// </summary>
internal static class McpTools
{
    /// <summary>
    /// 120 seconds, which matches the "up to two minutes" that the open, recycle and end_program
    /// descriptions promise for the user's answer.
    /// </summary>
    internal const int AskSeconds = 120;

    /// <summary>
    /// Static fields initialise in textual order, so these arrays and Modes must stay above
    /// PanelSpec and Catalog; moved below them, PanelSpec and Catalog would capture null. Inside
    /// PanelSpec these values reach the client only as the schema's enum, because Validate checks
    /// the panel argument's top-level kind, not its nested fields.
    /// </summary>
    internal static readonly string[] PanelKinds = ["map", "list", "details", "timeline", "log", "files",
        "world", "performance", "composition", "custom", "search"];
    /// <summary>
    /// The Choices of file_action's action. Validate tests membership with ordinal string equality,
    /// so "Open" or "new-folder" is refused.
    /// </summary>
    internal static readonly string[] FileActions = ["open", "reveal", "rename", "move", "copy", "new_folder", "recycle"];
    /// <summary>
    /// Used both as the PanelSpec enum for side and as move_panel's Choices, so a change here
    /// alters both places.
    /// </summary>
    internal static readonly string[] Sides = ["right", "left", "top", "bottom", "tab"];
    /// <summary>
    /// Shared by PanelSpec, update_panel and open_folder as the accepted scan values.
    /// </summary>
    internal static readonly string[] ScanDepths = ["default", "program_folders", "every_folder"];
    /// <summary>
    /// The lens Choices for update_tab.
    /// </summary>
    internal static readonly string[] Lenses = ["size", "type", "age"];
    /// <summary>
    /// The template Choices for create_tab. They are capitalised and compared with ordinal
    /// equality, so "activity" fails Validate while "Activity" passes.
    /// </summary>
    internal static readonly string[] Templates = ["Activity", "Disk", "Drive", "Process", "Network", "Programs", "Files", "Search", "Blank"];

    /// <summary>
    /// Built once from FilesystemViews.OfferedApiNames plus fixed text, and used as the mode
    /// description in both PanelSpec and update_panel. It is only text shown to the client;
    /// Validate checks mode by length alone.
    /// </summary>
    private static readonly string Modes = "map: " + FilesystemViews.OfferedApiNames
        + ". list: programs, connections, files, busy_folders, busy_programs, ports, sizes, files_it_touches. details: selection, app. "
        + "timeline: folders, runs, cpu. log: all, files, programs, network.";
    /// <summary>
    /// A const, so unlike the static readonly fields its position does not matter. It is the
    /// description for every tab argument that accepts a name as well as an id; get_workspace and
    /// save_workspace instead take an exact id of at most 32 characters.
    /// </summary>
    private const string TabField = "A tab id from get_view, or the tab's name. Default: the active tab.";

    /// <summary>One panel as arguments: a new tab's first panel fills it, each next sits beside an earlier one</summary>
    private static readonly object PanelSpec = new
    {
        type = "object",
        properties = new Dictionary<string, object?>
        {
            ["ref"] = new { type = "string", minLength = 1, maxLength = 32, description = "create_tab only: a name for this panel, so later panels can sit beside it." },
            ["kind"] = new { type = "string", @enum = PanelKinds,
                description = "map: the 3D map of a folder (one per tab). list: rows of programs, connections, files or sizes. details: the "
                    + "selection or one program. timeline: change over time. log: events. files: a folder's contents. search: indexed filenames. "
                    + "world: where connections go. performance: CPU, memory, disks, network and GPU. composition: what fills a folder by type and age. "
                    + "custom: what a recipe describes (give recipe)." },
            ["title"] = new { type = "string", maxLength = 48, description = "A descriptive panel tab title. Folder tabs use their address, and Custom defaults to its recipe title." },
            ["recipe"] = new { type = "object", description = "Custom only. Give the recipe a short, descriptive title: it labels the panel and its tab when stacked. See recipe_reference for the format and use check_recipe before creating it." },
            ["mode"] = new { type = "string", minLength = 1, maxLength = 32, description = "What the panel shows. " + Modes },
            ["folder"] = new { type = "string", minLength = 1, maxLength = 2048, description = "map: the folder or drive it maps. files: the folder it lists." },
            ["scan"] = new { type = "string", @enum = ScanDepths, description = "map: how deep it scans. every_folder for whole sizes; program_folders only where programs live." },
            ["filter"] = new { type = "string", maxLength = 256, description = "Text the panel's rows must contain, such as a name or *.log." },
            ["beside"] = new { type = "string", minLength = 1, maxLength = 32, description = "Which panel this one sits beside: in create_tab an earlier panel's ref (default: the previous panel); in add_panel a panel id (default: the tab's map, or its last panel)." },
            ["side"] = new { type = "string", @enum = Sides, description = "Where, beside that panel. tab: in the same place, as a tab behind it. Default: right." },
            ["share"] = new { type = "number", minimum = 0.1, maximum = 0.9, description = "The new panel's share of the space it splits, 0.1 to 0.9. Default: 0.5." },
        },
        required = new[] { "kind" },
        additionalProperties = false,
    };

    /// <summary>
    /// The order here is the order List reports. Tools without a Level get the record's default,
    /// Read, and the Act tools at the end are the only ones marked MayAsk. Min and Max change
    /// meaning with Type: a value range for integers, a length for strings and an item count for
    /// arrays. For example, if_revision with Min 64 and Max 64 must be exactly 64 characters. Each
    /// entry, including each bare new(), owns a separate Fields dictionary, which the static
    /// constructor relies on.
    /// </summary>
    internal static readonly Tool[] Catalog =
    [
        new("search_files", "Search names, best matches first, using the index service or saved scans. Reports the source and truncation.",
            new Dictionary<string, Field>
            {
                ["query"] = new("string", Required: true, Min: 1, Max: 256),
                ["limit"] = new("integer", Min: 1, Max: 200)
            }),
        new("folder_sizes", "Biggest subfolders and files from a saved scan only; reports cache time and missing or partial scans.",
            new Dictionary<string, Field> { ["path"] = new("string", Required: true, Min: 1, Max: 2048), ["depth"] = new("integer", Min: 1, Max: 8) }),
        new("folder_use", "Which folders the user opens most, to find their working folders. Lists direct opens, busiest by open count first, with the last open in UTC and the tint warmth (0 to 1, or null for no coloured tint). Shows nothing when folder use is off.",
            new Dictionary<string, Field>
            {
                ["under"] = new("string", Min: 1, Max: 2048, Description: "An absolute folder or drive path. Includes descendants at any depth, excluding this folder itself."),
                ["limit"] = new("integer", Min: 1, Max: 300, Description: "Maximum folders to return. Default: 50.")
            }),
        new("largest_files", "Largest files under a folder or drive from saved scans only. Does not scan the disk.",
            new Dictionary<string, Field> { ["path_or_drive"] = new("string", Required: true, Min: 1, Max: 2048), ["limit"] = new("integer", Min: 1, Max: 200) }),
        new("list_processes", "One-shot process metadata: name, path, memory, start time and parent. CPU rate is null without a baseline.",
            new Dictionary<string, Field> { ["sort"] = new("string", Choices: ["memory", "name", "pid"]), ["limit"] = new("integer", Min: 1, Max: 200) }),
        new("process_details", "One-shot metadata and open connections for a process. Does not start, trace or end a program.",
            new Dictionary<string, Field> { ["pid"] = new("integer", Required: true, Min: 1, Max: int.MaxValue) }),
        new("list_connections", "TCP and UDP tables with owning programs and literal addresses. Never resolves or probes peers.",
            new Dictionary<string, Field> { ["filter"] = new("string", Max: 256), ["limit"] = new("integer", Min: 1, Max: 200) }),
        new("recent_changes", "Bounded saved session history for a folder, ordered by observation time. Reports when no history exists.",
            new Dictionary<string, Field> { ["path"] = new("string", Required: true, Min: 1, Max: 2048), ["minutes"] = new("integer", Min: 1, Max: 10080) }),
        new("machine_performance", "CPU, memory, each disk, network adapter and GPU over one second, with Task Manager's numbers and the temperatures Windows reports, and the programs busiest in CPU, memory and I/O.",
            new Dictionary<string, Field> { ["limit"] = new("integer", Min: 1, Max: 50) }),
        new("index_status", "Installation and running state, indexed drives and counts from the optional index service.", new()),
        new("brarivo_info", "BrariVo version, runtime location, what the user allows MCP clients to do, and safe feature switches only. Never returns settings contents, keys or reports.", new()),
        new("recipe_reference", "What a recipe may say: the language of custom panels, which show any table, bars, graph or readouts of programs, connections or the machine's performance that the user asks for. Lists the sources and their columns with types, the steps (where, group, sort, top, columns), operators, ways to add up, views, limits and worked examples. A recipe is data that BrariVo checks and draws itself: it can show only what BrariVo shows, and changes nothing. No user data.", new()),

        new("open_brarivo", "Starts the BrariVo window if it is not open, so the window tools can answer. It opens on the user's screen. Needs See.", Level: McpLevel.See, Fields: new()),
        new("get_view", "What the open BrariVo window shows: its tabs (the active one marked), each tab's layout and panels with their kind, mode, folder and filter, each map's folder, scan state and focus, what each tab watches (its subject), the selection, whether a tab is frozen, and what BrariVo monitors (processes, network, file activity, performance: on, paused, or idle because no panel needs it). The ids it returns are what the other window tools take. Needs See.", Level: McpLevel.See, Fields: new()),
        new("get_panel", "The rows a panel of the active tab shows, as its Copy table gives them: in its order, through its filter, with the column names; times are local with their offset, unknown values null. A panel showing a message instead of rows (monitoring paused, nothing yet) answers with that message. The panel must be on screen: in the active tab and in front in its place (update_panel show). Returns up to limit rows from offset, and how many there are. Needs See.", Level: McpLevel.See, Fields: new()
        {
            ["panel"] = new("string", Required: true, Min: 1, Max: 32, Description: "The panel's id from get_view."),
            ["offset"] = new("integer", Min: 0, Max: 1000000, Description: "Rows to skip. Default: 0."),
            ["limit"] = new("integer", Min: 1, Max: 200, Description: "Rows to return. Default: 50."),
        }),
        new("check_recipe", "Checks a recipe (recipe_reference) against the vocabulary and the open window's data, changing nothing. Answers its problems, each with its place and the closest fit when a name is near one; or the columns and the first 20 rows a custom panel would show, how many there are, and notes on anything unknown (a paused monitor, no traffic counts). Use it until the rows make sense, then add_panel with kind custom. Needs See.", Level: McpLevel.See, Fields: new()
        {
            ["recipe"] = new("object", Required: true, Description: "The recipe: { \"recipe\": 1, \"title\": \"...\", \"source\": \"...\", \"steps\": [...], \"view\": {...} }."),
        }),
        new("get_workspace", "Reads one complete version-1 workspace definition and its revision without activating it. Includes panel identities, local layout references, titles, filters, recipes, Files query/view settings, Programs columns/sort and Performance graphs. Use the returned definition with apply_workspace to make one checked update. Needs See.", Level: McpLevel.See, Fields: new()
        {
            ["tab"] = new("string", Required: true, Min: 1, Max: 32, Description: "Exact open workspace id from get_view."),
        }),
        new("check_workspace", "Validates a version-1 workspace definition without changing tabs, monitoring, files or saved favourites. Unknown fields, invalid paths/recipes, cycles, duplicate references and out-of-range layouts/settings are refused. Returns ok and problems. Needs See.", Level: McpLevel.See, Fields: new()
        {
            ["definition"] = new("object", Required: true, Description: "Workspace definition: {workspace:1,name?,watch?:{kind:app|process,identity,label?},view?,panels:[{ref,id?,kind,title?,mode?,folder?,scope?,scan?,follow_tab?,target?,follows?,filter?,filter_follows?,sort?:{column,descending},graphs?,hidden?,long_span?,recipe?,pinned?,files?,programs?,performance?}],layout}. Panel kinds/modes match add_panel. Layout leaf: {panels:[refs],shown?:ref,visible?:true,files_tree?,files_tree_width?}; split: {split:h|v,ratio:0.1..0.9,a,b}. Every panel occurs once; at most 16 panels and eight splits deep. Files: {location:{kind:this_pc|folder|group|query|recycle_bin,path?,group?,query?:SearchDefinition,name?,favourite_id?,base?,base_revision?,parent_group?},view_step:0|3..6,columns?,item_columns?,recycle_columns?,below?}. SearchDefinition uses query,folder,recursive,kind:both|files|folders,dates:any|past24_hours|past7_days|past30_days|custom,from_date?,through_date?,sort:name|modified|folder,descending. Programs: {sort:name|pid|cpu|memory|io_rate|gpu|status|path,descending,columns:[{key,width,visible}]}. The column keys are name, pid, cpu, memory, io, gpu, status, path. Legacy arrays without io and gpu are accepted, and [] uses defaults. Performance: {resource,main_graphs}. Graphs maps places to {span_seconds,style:bars|line|area,smooth_seconds,fill_width,level_tint}."),
        }),
        new("apply_workspace", "Atomically creates or updates a complete version-1 workspace definition after validating every part. Create requires a unique request_id; retrying it with the same definition and activate value returns the retained workspace. Update requires exact tab and if_revision from get_workspace. Matching same-kind panel ids (or refs matching ids) are preserved. Defaults to activate:false, so hidden changes do not steal focus. This does not save to the launcher; use save_workspace explicitly. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["definition"] = new("object", Required: true, Description: "The version-1 definition accepted by check_workspace and returned by get_workspace."),
            ["request_id"] = new("string", Min: 1, Max: 64, Description: "Create only: a unique client retry key, retained with the workspace."),
            ["tab"] = new("string", Min: 1, Max: 32, Description: "Update only: exact open workspace id."),
            ["if_revision"] = new("string", Min: 64, Max: 64, Description: "Update only: the current revision from get_workspace."),
            ["activate"] = new("boolean", Description: "Activate the target workspace. Default false."),
        }),
        new("create_tab", "Creates a workspace tab and switches to it (unless activate is false). Give a template, or panels: the first panel fills the tab, and each next one sits beside an earlier one (beside), on a side, taking its share of that space. So a whole dashboard is one call. A tab has at most one map; at most 12 tabs, 16 panels a tab. Returns the tab id and each panel's id, in order. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["name"] = new("string", Min: 1, Max: 48, Description: "Give the workspace a short, descriptive name that matches the user's task. If omitted, BrariVo names it from what it shows, using the first panel's recipe title when applicable."),
            ["template"] = new("string", Choices: Templates, Description: "A ready layout. Not with panels."),
            ["folder"] = new("string", Min: 1, Max: 2048, Description: "The folder or drive the tab's map shows. Default: the active tab's."),
            ["panels"] = new("array", Max: 16, Description: "The panels, in order.", Schema: new
            {
                type = "array",
                minItems = 1,
                maxItems = 16,
                items = PanelSpec,
            }),
            ["activate"] = new("boolean", Description: "Switch to the new tab. Default: true."),
        }),
        new("update_tab", "Renames a tab or changes how it shows things: what the map's colours mean (lens), whether areas are by size or file count (metric), whether programs show on the map, Live or Frozen, and what the tab watches, its subject, as right-click → Watch does: the map spotlights it, and Details with nothing selected shows it with everything it starts. Watching needs process monitoring (set_monitoring). Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["tab"] = new("string", Min: 1, Max: 64, Description: TabField),
            ["name"] = new("string", Min: 1, Max: 48),
            ["lens"] = new("string", Choices: Lenses, Description: "size: plain. type: colour by file type. age: colour by last change."),
            ["metric"] = new("string", Choices: ["bytes", "files"], Description: "Map areas by bytes or by number of files."),
            ["show_programs"] = new("boolean", Description: "Pin running programs to the folders they run from on the map."),
            ["frozen"] = new("boolean", Description: "true holds what the tab's panels show; false returns to Live. BrariVo keeps collecting either way."),
            ["watch_app"] = new("string", Max: 2048, Description: "Watch a program, every copy of it: its full path (C:\\...\\app.exe), or its name (app.exe) when one program runs under that name. Empty stops watching."),
            ["watch_process"] = new("integer", Min: 1, Max: int.MaxValue, Description: "Watch one running process, by its PID."),
        }),
        new("save_workspace", "Saves an open workspace to the Win+S list: into the saved workspace it came from, or as a new entry. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["tab"] = new("string", Required: true, Min: 1, Max: 32, Description: "The exact workspace id from get_workspace."),
            ["if_revision"] = new("string", Required: true, Min: 64, Max: 64, Description: "The revision from get_workspace or apply_workspace."),
        }),
        new("open_workspace", "Opens a saved workspace in a new window, as Win+S does. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["workspace_id"] = new("string", Required: true, Min: 1, Max: 32, Description: "A launcher workspace id from get_view."),
        }),
        new("switch_tab", "Switches to a tab. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["tab"] = new("string", Required: true, Min: 1, Max: 64, Description: TabField),
        }),
        new("close_tab", "Closes a tab. The last tab cannot be closed. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["tab"] = new("string", Required: true, Min: 1, Max: 64, Description: TabField),
        }),
        new("add_panel", "Adds a panel to a tab, beside an existing panel. Returns its id. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["tab"] = new("string", Min: 1, Max: 64, Description: TabField),
            ["panel"] = new("object", Required: true, Description: "The panel to add.", Schema: PanelSpec),
        }),
        new("update_panel", "Changes a panel: what it shows (mode), its folder (a map opens it and scans it; a Files panel lists it), a map's scan depth, its filter text (empty clears it), the panel whose folder or filter it follows (empty stops following), the app it shows (an app is it and everything it started), bringing it to the front where panels share a place, pausing and resuming a map's watching, or a custom panel's recipe. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["tab"] = new("string", Min: 1, Max: 64, Description: TabField),
            ["panel"] = new("string", Required: true, Min: 1, Max: 32, Description: "The panel's id from get_view."),
            ["title"] = new("string", Max: 48, Description: "Panel tab title. Empty uses the automatic title."),
            ["mode"] = new("string", Min: 1, Max: 32, Description: Modes),
            ["folder"] = new("string", Min: 1, Max: 2048),
            ["scan"] = new("string", Choices: ScanDepths),
            ["filter"] = new("string", Max: 256),
            ["follows"] = new("string", Max: 32, Description: "Another panel of the tab whose folder this one follows; empty stops."),
            ["filter_follows"] = new("string", Max: 32, Description: "Another panel of the tab whose filter this one uses; empty stops."),
            ["app"] = new("string", Min: 1, Max: 2048, Description: "Panels with an app (Log, World, Timeline of runs, Details showing an app, and a List of programs, connections or open ports): tab follows the tab's subject; all shows every program (not for Details); or a program's full path, or its name when one program runs under it, shows that app and everything it started."),
            ["show"] = new("boolean", Description: "true brings the panel to the front of its place, where panels share a place as tabs."),
            ["recipe"] = new("object", Description: "A custom panel's new recipe (recipe_reference). One with problems is refused with them, and the panel keeps its recipe."),
            ["pinned"] = new("boolean", Description: "A custom panel with a readout view: true shows its first tile in the status bar, whichever tab is open (a status light); false takes it away."),
            ["watching"] = new("boolean", Description: "The active tab's map: false pauses scanning and watching its folder, keeping what it shows; true reads it again and watches it."),
        }),
        new("move_panel", "Moves a panel beside another panel of the same tab. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["tab"] = new("string", Min: 1, Max: 64, Description: TabField),
            ["panel"] = new("string", Required: true, Min: 1, Max: 32),
            ["beside"] = new("string", Required: true, Min: 1, Max: 32, Description: "The panel it moves beside."),
            ["side"] = new("string", Choices: Sides),
            ["share"] = new("number", Description: "Its share of the space it splits, 0.1 to 0.9."),
        }),
        new("remove_panel", "Removes a panel from a tab. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["tab"] = new("string", Min: 1, Max: 64, Description: TabField),
            ["panel"] = new("string", Required: true, Min: 1, Max: 32),
        }),
        new("open_folder", "Opens a folder or drive on a tab's map and starts scanning it. Returns at once; get_view shows the scan's progress. A whole drive is listed in seconds when BrariVo's background service runs. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["folder"] = new("string", Required: true, Min: 1, Max: 2048),
            ["tab"] = new("string", Min: 1, Max: 64, Description: TabField),
            ["scan"] = new("string", Choices: ScanDepths),
        }),
        new("focus", "Shows a folder on the active tab's map, as a double-click does: the map then shows what is inside it, names one level at a time. The folder must be inside the map's folder. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["path"] = new("string", Required: true, Min: 1, Max: 2048),
        }),
        new("select", "Selects a file or folder (path) or a running program (pid) in the active tab, as a click does; the map lights it and panels showing the selection follow. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["path"] = new("string", Min: 1, Max: 2048),
            ["pid"] = new("integer", Min: 1, Max: int.MaxValue),
        }),
        new("rescan", "Scans the active tab's map folder again and resumes watching it. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()),
        new("set_monitoring", "Pauses or resumes what BrariVo collects, for every tab, as the Monitoring menu in the status bar does. Collectors run while a panel needs them; one paused stays paused until resumed, also after a restart. Changes apply in a moment; get_view shows each one's state. Needs Arrange.", Level: McpLevel.Arrange, Fields: new()
        {
            ["processes"] = new("boolean", Description: "Process monitoring: programs, CPU, memory and lifetimes. false pauses it, true resumes it."),
            ["network"] = new("boolean", Description: "Network monitoring: connections from Windows' own tables. false pauses it, true resumes it."),
            ["file_activity"] = new("boolean", Description: "File activity tracing: which program reads or writes which file, in the folders the maps show. true starts it, and Windows asks the user for administrator rights; false stops it."),
            ["count_traffic"] = new("boolean", Description: "true starts counting what each program sends and receives; Windows asks the user for administrator rights. It stops when network monitoring does."),
            ["exact_program_times"] = new("boolean", Description: "true records exact program starts and stops; Windows asks the user for administrator rights. It stops when process monitoring does."),
            ["paused_all"] = new("boolean", Description: "true pauses everything (collectors, every map's watching, file activity tracing) until resumed or BrariVo restarts; false resumes."),
        }),
        new("file_action", "Acts on files and folders as the user's right-click menu does. reveal shows an item in the user's file manager; rename gives one item a new name; move and copy put items into a folder; new_folder makes a folder; open opens items with their default programs; recycle moves items to the Recycle Bin. Reveal, rename, move, copy and new folders run at once, and undo reverses changes that can still be verified. open and recycle ask the user in BrariVo first (Allow once, Allow for this session or Deny), which can take up to two minutes; a denial says so, and nothing is done. The user can turn asking off (get_view: asksFirst). Nothing is ever deleted permanently. Waits up to 10 s for Windows to finish; a longer copy or move goes on in Windows' progress window, and get_view lists it under jobs. BrariVo's own data folder and program folder are refused. Needs Act.", Level: McpLevel.Act, MayAsk: true, Fields: new()
        {
            ["action"] = new("string", Required: true, Choices: FileActions),
            ["paths"] = new("array", Max: 64, Description: "The files or folders, as full paths.", Schema: new
            {
                type = "array",
                minItems = 1,
                maxItems = 64,
                items = new { type = "string", minLength = 3, maxLength = 2048 },
                description = "The files or folders, as full paths: one for reveal and rename, up to 16 for open, up to 64 for move, copy and recycle. Not for new_folder.",
            }),
            ["folder"] = new("string", Min: 3, Max: 2048, Description: "move and copy: the folder they go into. new_folder: the folder it is made in."),
            ["name"] = new("string", Min: 1, Max: 255, Description: "rename: the new name, without a folder. new_folder: its name; default \"New folder\", numbered when taken."),
        }),
        new("end_program", "Ends a running program, as right-click → End task does; with tree, also every program it started. BrariVo asks the user first (Allow once, Allow for this session or Deny), which can take up to two minutes, unless they turned asking off (get_view: asksFirst); a denial says so. Unsaved work in the program is lost. Windows' own core processes and BrariVo itself are refused. Needs Act.", Level: McpLevel.Act, MayAsk: true, Fields: new()
        {
            ["pid"] = new("integer", Required: true, Min: 1, Max: int.MaxValue, Description: "The program's process ID, as get_panel or list_processes give it."),
            ["tree"] = new("boolean", Description: "true also ends every program it started. Default: false."),
        }),
        new("undo", "Undoes the latest file step BrariVo took this session, the user's or a client's, as Ctrl+Z does; get_view names it (fileSteps). Undoing a copy puts the copies in the Recycle Bin, so that asks the user first. Waits up to 10 s for Windows to finish. Needs Act.", Level: McpLevel.Act, MayAsk: true, Fields: new()),
        new("redo", "Redoes the latest step undo took back, as Ctrl+Y does; get_view names it (fileSteps). Redoing a step that recycled items asks the user first. Waits up to 10 s for Windows to finish. Needs Act.", Level: McpLevel.Act, MayAsk: true, Fields: new()),
    ];

    /// <summary>
    /// The filter runs over the finished Catalog, and because each tool holds its own Fields
    /// dictionary, writing windowId changes only the matching tools. Assigning by key rather than
    /// calling Add means a tool that already had windowId would have it replaced instead of
    /// throwing.
    /// </summary>
    static McpTools()
    {
        // Every tool whose level is See or above, except open_brarivo and open_workspace, takes an
        // optional windowId, because their tab and panel ids may exist in more than one open
        // window. Read tools (the default level) never get it. Because this runs in the static
        // constructor, windowId is already in each Fields dictionary before List or Validate can
        // read it, so it shows in the listed schema and is accepted by validation.
        foreach (var tool in Catalog.Where(t => t.Level >= McpLevel.See && t.Name is not ("open_brarivo" or "open_workspace")))
            tool.Fields["windowId"] = new Field("string", Min: 1, Max: 32, Description: "The target window id from get_view. Required when existing tab/panel ids do not identify one window unambiguously.");
    }

    /// <summary>
    /// A linear scan with exact, case-sensitive name comparison. An unknown name gives null, which
    /// Validate treats as a refusal.
    /// </summary>
    internal static Tool? Find(string name) => Catalog.FirstOrDefault(tool => tool.Name == name);

    /// <summary>
    /// Each tool becomes a Definition whose inputSchema lists every Field through Schema, names the
    /// Required ones and sets additionalProperties false, which matches Validate's refusal of
    /// unknown names. For the hints, a See tool such as get_view gets readOnlyHint true and
    /// idempotentHint true. An Arrange tool such as create_tab gets readOnlyHint false,
    /// destructiveHint false and idempotentHint false. An Act tool such as end_program also gets
    /// destructiveHint true.
    /// </summary>
    internal static Definition[] List() => [.. Catalog.Select(tool => new Definition(tool.Name, tool.Description,
        new
        {
            type = "object",
            properties = tool.Fields.ToDictionary(pair => pair.Key, pair => Schema(pair.Value)),
            required = tool.Fields.Where(pair => pair.Value.Required).Select(pair => pair.Key).ToArray(),
            additionalProperties = false,
        },
        // tools up to See change nothing and can be repeated (opening the window is not read-only);
        // Act tools are destructive
        tool.Level <= McpLevel.See
            ? new { readOnlyHint = tool.Name != "open_brarivo", destructiveHint = false, idempotentHint = true, openWorldHint = false }
            : new { readOnlyHint = false, destructiveHint = tool.Level >= McpLevel.Act, idempotentHint = false, openWorldHint = false }))];

    /// <summary>
    /// Converts one Field into the JSON Schema fragment List emits. A Field with its own Schema is
    /// emitted as that object alone, so its Description is not added; for example, create_tab's
    /// panels shows PanelSpec's array schema without the text "The panels, in order.".
    /// </summary>
    private static object Schema(Field field)
    {
        // The explicit schema wins over every other Field setting, so its own limits, such as
        // minItems and maxItems, are what the client sees.
        if (field.Schema != null) return field.Schema;
        // The type is always emitted; description, enum and limits are added only when they apply.
        var schema = new Dictionary<string, object?> { ["type"] = field.Type };
        // When Description is null the key is omitted rather than written as null.
        if (field.Description != null) schema["description"] = field.Description;
        // Choices take precedence over limits, so a string with Choices gets an enum and no length
        // bounds, matching Validate, which checks membership instead of length. For example,
        // search_files' limit becomes minimum 1, maximum 200, and a string with only Max 256 gets
        // minLength 0. Number, boolean, object and array fields without a Schema get only type and
        // description, so move_panel's share range of 0.1 to 0.9 appears only in its text.
        if (field.Choices != null) schema["enum"] = field.Choices;
        else if (field.Type == "integer") { schema["minimum"] = field.Min; schema["maximum"] = field.Max; }
        else if (field.Type == "string") { schema["minLength"] = field.Min; schema["maxLength"] = field.Max; }
        // Returned as a Dictionary, so the keys are exactly the strings written above, including
        // "enum".
        return schema;
    }

    /// <summary>
    /// Answers only yes or no for one call's arguments, checked against the same Fields that List
    /// publishes: the tool must exist, the arguments must be an object, each property must be
    /// known, appear once and fit its Field, and every Required field must be present.
    /// </summary>
    internal static bool Validate(string name, JsonElement arguments)
    {
        // The lookup is case-sensitive, so a differently cased tool name is treated as unknown.
        var tool = Find(name);
        // Arguments that are an array, a string or null are refused even for tools that take no
        // fields; those tools accept only {}.
        if (tool == null || arguments.ValueKind != JsonValueKind.Object) return false;
        // Records the names already met, both to catch repeats and for the final Required check.
        // Ordinal comparison makes "PID" a different, and therefore unknown, name from "pid".
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Every property is checked in document order, and the first failure ends the check.
        foreach (var property in arguments.EnumerateObject())
        {
            // JsonDocument keeps repeated keys, so without the seen check {"pid":1,"pid":2} would
            // pass with two values. A name missing from Fields is refused, which enforces
            // additionalProperties false on the server side too.
            if (!seen.Add(property.Name) || !tool.Fields.TryGetValue(property.Name, out var field))
                return false;
            // The value is tested only against its own Field; no rule here links one argument to
            // another.
            var value = property.Value;
            // Dispatches on the Field's declared Type. Example: for get_panel, offset 1000001
            // fails its Max, limit 0 fails its Min, and a pid given as "5" fails because it is a
            // string. A number needs only to be finite. A boolean must be a JSON true or false, so
            // the string "true" fails. An array must not exceed Max items (file_action with 65
            // paths fails), but its items are not inspected. Any other Type is treated as a
            // string: with Choices it must match one exactly, and otherwise its UTF-16 length must
            // lie in [Min, Max].
            var valid = field.Type switch
            {
                "integer" => value.TryGetInt32Safe(out var i) && i >= field.Min && i <= field.Max,
                "number" => value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var d) && double.IsFinite(d),
                "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
                "array" => value.ValueKind == JsonValueKind.Array && value.GetArrayLength() <= field.Max,
                "object" => value.ValueKind == JsonValueKind.Object,
                _ => value.ValueKind == JsonValueKind.String && value.GetString() is { } s && (field.Choices != null
                    ? field.Choices.Contains(s) : s.Length >= field.Min && s.Length <= field.Max),
            };
            // One bad value refuses the whole call, so no partial set of arguments passes.
            if (!valid) return false;
        }
        // Runs only after every present property has passed. For example, end_program with
        // {"tree":true} fails because pid was never seen, while a tool with no Required fields
        // accepts {}. windowId is never Required, so it can always be left out.
        return tool.Fields.Where(pair => pair.Value.Required).All(pair => seen.Contains(pair.Key));
    }
    /// <summary>
    /// Written as an extension so the integer case of the switch reads like the other cases.
    /// </summary>
    private static bool TryGetInt32Safe(this JsonElement value, out int number)
    {
        // An out parameter must be assigned on every path, including when the kind check
        // short-circuits and TryGetInt32 never runs.
        number = 0;
        // JsonElement.TryGetInt32 throws InvalidOperationException when the element is not a
        // Number, so checking the kind first turns a string or null into false rather than an
        // exception. A number outside the Int32 range, such as 3000000000, also gives false.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number);
    }

    /// <summary>A tool the server offers: its name, what it does (read by the AI client), the arguments it takes, the level it needs, and whether MCP may ask the user first.</summary>
    internal sealed record Tool(string Name, string Description, Dictionary<string, Field> Fields,
        McpLevel Level = McpLevel.Read, bool MayAsk = false);

    /// <summary>One argument of a tool: its type, whether it is required, its limits, and its description or exact schema when one is given</summary>
    internal sealed record Field(string Type, bool Required = false, int Min = 0, int Max = 0,
        string[]? Choices = null, string? Description = null, object? Schema = null);
    /// <summary>
    /// The shape of one List entry. The lowercase property names match the MCP keys name,
    /// description, inputSchema and annotations when serialised with member names as written.
    /// </summary>
    internal sealed record Definition(string name, string description, object inputSchema, object annotations);
}
