namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>One listening port and the program that holds it.</summary>
    private readonly partial struct PortRow
    {
        /// <summary>
        /// Out parameters follow this order, so positional deconstruction such as var (key,
        /// program, ...) = row binds by position and breaks if the order changes.
        /// </summary>
        public void Deconstruct(out string ProcessKey, out string Program, out string Executable, out int Pid,
            out string Protocol, out string Address, out int Port, out bool Reachable, out DateTime Since)
        {
            ProcessKey = this.ProcessKey;
            Program = this.Program;
            Executable = this.Executable;
            Pid = this.Pid;
            Protocol = this.Protocol;
            Address = this.Address;
            Port = this.Port;
            Reachable = this.Reachable;
            Since = this.Since;
        }
    }

    /// <summary>Rows prepared for one panel's table.</summary>
    sealed class PanelRows
    {
        public bool Busy;
        public bool Ready;
        /// <summary>
        /// These stay null until something assigns them; the non-null arrays below are never null.
        /// </summary>
        public ProgramFold[]? DrawnFolds;
        public string[]? DrawnExpansion;
        public long Total;
        public bool Capped;
        public McpPanelStamp? PreparedStamp;
        public string Key = "";
        /// <summary>
        /// Arrays start empty rather than null, so a panel that has not been filled still yields
        /// zero rows without null checks.
        /// </summary>
        public ProcessEntity[] Processes = Array.Empty<ProcessEntity>();
        public NetworkFlow[] Flows = Array.Empty<NetworkFlow>();
        public DiskEntry[] Files = Array.Empty<DiskEntry>();
        public ProgramFold[] Folds = Array.Empty<ProgramFold>();
        /// <summary>
        /// Program keys are compared ordinally, so names differing only in case get separate GPU
        /// entries.
        /// </summary>
        public Dictionary<string, double> ProgramGpu = new(StringComparer.Ordinal);
        public ProgramRow[] ProgramRows = Array.Empty<ProgramRow>();
        public string Coverage = "";
    }

    /// <summary>What to open: which panel, as which mode, rooted where,
    /// scanning how, matching what, narrowed by which recipe, at which size --
    /// the request that opens graphs or a filtered file lister.</summary>
    sealed record McpPanelSpec(string Ref, PanelKind Kind, string Mode, string Folder,
        MapScanMode? Scan, string Filter, string Beside, DockZone Zone, float Share,
        string? Recipe = null, string Title = "");

    /// <summary>The settings a panel stands at.</summary>
    sealed partial record McpPanelStamp(
        PanelKind Kind, string Mode, string Filter, string Root, string Focus, string Selection, SpectateTarget App,
        string Folder, FilesLocation Location, bool Below, bool HiddenFiles, string Recipe,
        int Sort, bool Descending, FilterField? ProgramSort, bool ProgramDescending,
        string Resource, string Hidden, string MainGraphs, string RecycleFilter,
        int RecycleSort, bool RecycleDescending, SearchDefinition Query,
        string Narrow = "");

    /// <summary>What the operator is shown at the prompt for one MCP access.</summary>
    sealed class McpAsk
    {
        /// <summary>
        /// Required members must be set in the object initializer; the compiler rejects any
        /// creation that leaves one out.
        /// </summary>
        public required string Client;
        public required string Tool;
        public required string Kind;
        public required string Title;
        public required string Summary;
        public required string[] Lines;
        public required Func<Task<object?>> Allowed;
        public int State;
        public string Note = "";
        public string Warning = "";
        /// <summary>
        /// Awaiters of Reply resume on the thread pool, not inline on whichever thread sets the
        /// result, so completing it from the UI loop does not run their continuations there.
        /// </summary>
        public readonly TaskCompletionSource<object?> Reply =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Gone = "";
    }

    /// <summary>One MCP access, for the log.</summary>
    internal sealed record McpRecord(DateTime Utc, string Client, string Tool, McpLevel Level,
        string Summary, string? Refusal = null, string? WindowId = null);
    internal sealed class McpSessionState
    {
        internal int Pending;
        internal readonly List<McpRecord> Records = new();
        /// <summary>
        /// Ordinal comparison makes matching exact and case-sensitive, so names differing only in
        /// case count as separate entries.
        /// </summary>
        internal readonly HashSet<string> Allowed = new(StringComparer.Ordinal);
    }
}
