using System.Globalization;
using System.Numerics;

namespace BrariVo;

// The surface's limits, fixed words and the names its automation side accepts.
public sealed partial class CompactUi
{
    // ── Limits ──────────────────────────────────────────────────────────────────────────────

    /// <summary>Remembered paths, pending commands and history entries: past this many the oldest go.</summary>
    internal const int McpPathLimit = 64;
    /// <summary>Items opened at once, and the longest short argument automation may pass.</summary>
    internal const int McpOpenLimit = 16;
    /// <summary>Records of automation requests kept for the MCP window.</summary>
    internal const int McpRecordLimit = 200;
    /// <summary>Rows automation may page through in one panel: offsets run 0–99,999.</summary>
    internal const int McpPanelRowLimit = 100_000;
    /// <summary>Pages walked to reach a search page again, frames waited for a scroll, and rows moved by Page Up/Down.</summary>
    internal const int PageWalkLimit = 20;
    /// <summary>Rows a list takes from the map's snapshot.</summary>
    internal const int MapRowCap = 5_000;
    /// <summary>Rows in one folder listing and in the size tree.</summary>
    internal const int SizeTreeRowLimit = 10_000;
    /// <summary>Children of one folder listed in the size tree before the rest are summed up.</summary>
    internal const int SizeTreeChildren = 200;
    /// <summary>Names a list of files below a folder or a search index reply carries.</summary>
    internal const int ListFileLimit = 1_000;
    /// <summary>The search field's buffer, in UTF-8 bytes.</summary>
    internal const int QueryBufferSize = 1024;
    /// <summary>Memory file visuals may hold on the GPU.</summary>
    const long VisualTextureLimit = 256L << 20;
    /// <summary>How long typing pauses before a search runs.</summary>
    static readonly TimeSpan SearchDebounceMs = TimeSpan.FromMilliseconds(250);

    // ── Ids ─────────────────────────────────────────────────────────────────────────────────

    /// <summary>The panel id the recipe editor's preview runs under; no saved panel has it.</summary>
    internal const string RecipePreviewId = "recipe-editor-preview";
    const string EverywhereInspectionOwner = "find.everywhere";
    const string LocalResultsInspectionOwner = "find.results";
    const string QuickLocalInspectionOwner = "find.local.results";
    const string QuickIndexedInspectionOwner = "find.indexed.results";
    const string QueryHelpPopup = "query-help";
    const string FilesColumnsPopup = "files-columns";

    // ── Words ───────────────────────────────────────────────────────────────────────────────

    const string NewWindowTip = "Middle-click to open it in a new window.";
    const string NewWindowFallback = "A new window is unavailable. Opened the workspace in this window.";
    const string OperationsLabel = "Operations";
    const string ShowInExplorerLabel = "Show in Explorer";
    const string PreviewPickedLabel = "Preview the picked file";
    const string FilesBelowTip = "Also lists names in every folder below this one, from existing scans and the search index; no new scan is started.";
    const string TraceAction = "Trace this program";
    const string TraceNeedsPro = "Tracing the files a program touches is part of BrariVo Pro.";
    const string TraceNoElevation = "Tracing needs administrator rights, and this window was started without them (--no-elevation).";
    const string TraceLimit = "Four programs are being traced already. Close one of their tabs to trace another.";
    const string ProcessesStarting = "BrariVo's program list is still starting. Try again in a moment.";
    const string ProcessesOff = "Process monitoring is paused, so BrariVo's program list may be out of date. Resume it with set_monitoring processes.";
    const string SeveralPrograms = "These are several programs. BrariVo ends one program at a time.";
    const string WithoutChildren = " Choose End task without its children instead.";
    const string WithoutTree = " Call end_program without tree to end only this program.";
    const string PlacesCreditText = "IP Geolocation by DB-IP";
    const string PlacesCreditUrl = "https://db-ip.com";
    const string ProPage = "https://vendor.example/pro.html";
    const string QueryHint = "Search names: report*.pdf · ext:jpg · dm:today · or paste a folder";
    const string QueryTip = "Type part of a name. * and ? match any text and one character; ext: picks types, dm: a date, size: a size, folder: a place. Enter opens the first result.";

    // ── Table headings ──────────────────────────────────────────────────────────────────────

    internal static readonly string[] ProgramHeaders = ["Program", "PID", "CPU %", "Memory (bytes)", "I/O (bytes/s)", "GPU %", "Status", "Started", "Path"];
    static readonly string[] ProgramHeaderTips =
    [
        "The program's name; a group holds every process of one program.",
        "The process ID Windows gave it.",
        "Share of the whole machine's processor time, averaged over the last moments.",
        "Working set: the memory it holds in RAM now.",
        "Bytes read and written per second, on disk and network.",
        "Share of the graphics processor it uses.",
        "Whether it is running, and since when it exited.",
        "When it started.",
        "Where its program file is.",
    ];
    static readonly string[] ConnectionHeaders = ["Program", "PID", "Remote address", "Remote port", "Country", "Network", "Protocol", "State", "Received (bytes/s)", "Sent (bytes/s)", "Local address", "Local port", "Path"];
    static readonly string[] QueryHeaders = ["Name", "Modified", "Size (bytes)", "Folder", "Source"];
    internal static readonly string[] TraceHeaders = ["File", "Folder", "Read (bytes)", "Written (bytes)", "Also", "Last used"];
    static readonly string[] McpBrowseHeaders = ["Name", "Size (bytes)", "Modified", "Type", "Path"];
    static readonly string[] McpFolderHeaders = [.. McpBrowseHeaders, "Opens"];

    // ── Choices ─────────────────────────────────────────────────────────────────────────────

    /// <summary>The Operations menu's presets, three to a line: the template and what a tab of it holds.</summary>
    internal static readonly (string Template, string Tip)[] OperationPresets =
    [
        ("Activity", "A map of a folder, its busy folders, the log of file changes and the selection's details."),
        ("Disk", "A map of a folder by size, what fills it, its largest folders and how it grew."),
        ("Drive", "A whole drive mapped by size, every folder scanned."),
        ("Process", "One program: where it lives, its runs, what it did and its details."),
        ("Network", "Where connections go on a world map, open ports and every connection."),
        ("Programs", "Every running program by CPU, the machine's performance and the selection's details."),
        ("Files", "A folder's contents, to browse and work with files."),
        ("Search", "Indexed file names on every drive."),
        ("Blank", "An empty tab to fill with panels."),
    ];
    static readonly (FolderOperation Operation, string Start, string Label, string Drive, string Tip)[] folderOperations =
    [
        (FolderOperation.Files, "files", "Browse files in…", "Browse files", "A Files tab at the folder."),
        (FolderOperation.Sizes, "sizes", "See what fills…", "See what fills it", "A Disk tab that maps the folder by size."),
        (FolderOperation.Changes, "changes", "Watch changes in…", "Watch changes", "An Activity tab that shows where files change."),
    ];
    // In the order of the result table's sortable columns: Name, Modified, Folder.
    static readonly SearchSort[] searchSorts = [SearchSort.Name, SearchSort.Modified, SearchSort.Folder];
    static readonly string[] CpuViewNames = ["Total", "Each core", "Each processor"];
    static readonly string[] LogShowLabels = ["all", "files", "programs", "network"];
    static readonly string[] WorldSpans = ["now", "today"];
    static readonly string[] SpanLabels = ["hour", "day"];
    static readonly string[] TimelineSorts = ["busiest", "name", "latest"];
    static readonly string[] TimelineSortTips = ["The busiest rows first.", "By name.", "The most recent first."];
    static readonly string[] BatchCases = ["as is", "lower", "UPPER", "Title"];
    static readonly string[] BatchNumbers = ["none", "before", "after"];
    /// <summary>A folder's eight columns, in FilesColumnSet's order.</summary>
    static readonly ListColumn[] FolderColumns =
    [
        new("Name", 0, false, ""),
        new("Size", 140, true, "Files by their size; folders by what BrariVo's scans and the search index know of them."),
        new("Modified", 126, true, ""),
        new("Type", 64, false, ""),
        new("Opens", 64, true, "How often you opened the folder lately; warmer is more often."),
        new("Created", 126, true, ""),
        new("Kind", 100, false, "Files by kind, from their names."),
        new("Age", 72, false, "How long since it last changed."),
    ];
    /// <summary>The sort fields the flat process table has columns for, in column order.</summary>
    internal static readonly FilterField[] ProcessTableFields = [FilterField.Name, FilterField.Pid, FilterField.Cpu, FilterField.Memory, FilterField.Status, FilterField.Path];

    // ── Names automation uses ───────────────────────────────────────────────────────────────

    static readonly Dictionary<string, PanelKind> McpKinds = new(StringComparer.Ordinal)
    {
        ["map"] = PanelKind.FolderMap, ["list"] = PanelKind.List, ["details"] = PanelKind.Details,
        ["timeline"] = PanelKind.Timeline, ["log"] = PanelKind.Events, ["files"] = PanelKind.Files,
        ["world"] = PanelKind.World, ["performance"] = PanelKind.Performance, ["composition"] = PanelKind.Composition,
        ["custom"] = PanelKind.Custom, ["search"] = PanelKind.Search,
    };
    static readonly Dictionary<string, ListMode> McpLists = new(StringComparer.Ordinal)
    {
        ["programs"] = ListMode.Programs, ["connections"] = ListMode.Connections, ["files"] = ListMode.Files,
        ["busy_folders"] = ListMode.BusyFolders, ["busy_programs"] = ListMode.BusyPrograms, ["ports"] = ListMode.Ports,
        ["sizes"] = ListMode.Sizes, ["files_it_touches"] = ListMode.FilesItTouches,
    };
    static readonly Dictionary<string, DetailsMode> McpDetails = new(StringComparer.Ordinal)
    {
        ["selection"] = DetailsMode.Selection, ["app"] = DetailsMode.App,
    };
    static readonly Dictionary<string, TimelineMode> McpTimelines = new(StringComparer.Ordinal)
    {
        ["folders"] = TimelineMode.Folders, ["runs"] = TimelineMode.Runs, ["cpu"] = TimelineMode.Cpu,
    };
    static readonly Dictionary<string, LogShow> McpLogs = new(StringComparer.Ordinal)
    {
        ["all"] = LogShow.All, ["files"] = LogShow.Files, ["programs"] = LogShow.Programs, ["network"] = LogShow.Network,
    };
    static readonly Dictionary<string, MapScanMode> McpScans = new(StringComparer.Ordinal)
    {
        ["default"] = MapScanMode.Default, ["program_folders"] = MapScanMode.ProcessPaths, ["every_folder"] = MapScanMode.Full,
    };
    static readonly Dictionary<string, DockZone> McpSides = new(StringComparer.Ordinal)
    {
        ["right"] = DockZone.Right, ["left"] = DockZone.Left, ["top"] = DockZone.Top, ["bottom"] = DockZone.Bottom, ["tab"] = DockZone.Center,
    };

    // ── Colours ─────────────────────────────────────────────────────────────────────────────

    static readonly Vector4[] LayerColors = [Palette.Disk, Palette.Process, Palette.Network, Palette.Gpu, Palette.Renamed, Palette.Created, Palette.Write, Palette.Read];
    static readonly Vector4 WorldSea = Palette.Hex(0x05080b), WorldLand = Palette.Hex(0x1b2229), WorldBorder = Palette.Hex(0x2c353f);

    // ── Number fields ───────────────────────────────────────────────────────────────────────

    /// <summary>What a number field holds: how it reads, how typing is read back, and how a drag steps it.</summary>
    internal sealed record ValueKind(Func<double, string> Format, Func<string, double?> Parse, double Step, double Growth);

    internal static readonly ValueKind WholeNumber = new(v => v.ToString("0", CultureInfo.InvariantCulture), ParseNumber, 1, .02);
    static readonly ValueKind Duration = new(SpanText, ParseDuration, 1, .02);
    static readonly GraphSettings DefaultGraph = new();
}
