/*
 * Holds the compact UI's per-view state as plain mutable classes and records nested in CompactUi.
 * It covers batch rename inputs and plan, held snapshots, recipe evaluation, drop targets, export
 * tables, the files browser's navigation, selection, sweep, band and edit state, and search input.
 * Apart from DropSpot's area and hit test, the only logic is FilesView.StepDown. With no grouped
 * grid matching the rows, cursor 5, n 2 and step 4 give 13, and with cursor -1 moving down gives 0
 * while moving up gives -1. Most string sets and dictionaries compare case-insensitively, so keys
 * differing only in letter case count as one.
 */
using System.Numerics;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable {
    private sealed partial class BatchView {
        public string PanelId = "";
        public (string, bool)[] Items = [];
        /// <summary>
        /// Case-insensitive, so two names that differ only in letter case count as the same taken
        /// name.
        /// </summary>
        public HashSet<string> Taken = new(StringComparer.OrdinalIgnoreCase);
        public string Find = "";
        public string Replace = "";
        public string Before = "";
        public string After = "";
        public bool Requested = true;
        public int Start = 1;
        public int Digits = 1;
        public int Step = 1;
        /// <summary>
        /// Readonly, so the set itself is never replaced, only cleared or changed in place.
        /// </summary>
        public readonly HashSet<string> Left = new(StringComparer.OrdinalIgnoreCase);
        public BatchRename.Row[] Plan = [];
    }

    /// <summary>
    /// Pairs a workspace name with the layout of a panel closed in it.
    /// </summary>
    private sealed record ClosedPanelState(string Workspace, ClosedPanel Layout);

    private sealed class HeldState {
        public SceneSnapshot Scene;
        public DiskSnapshot Disk;
        public bool Scope;
        public InvestigationSnapshot View = InvestigationSnapshot.Empty;
        public InstrumentSnapshot Instruments = InstrumentSnapshot.Empty;
        public Dictionary<string, SpaceComposition> Spaces = new(StringComparer.OrdinalIgnoreCase);
        public string Root = "";
    }

    private sealed class RecipeState {
        /// <summary>
        /// Marked required, so every object initializer creating a RecipeState must set Text.
        /// </summary>
        public required string Text;
        public RecipeParser.Parsed Parsed;
        public bool Busy;
        public bool Ready;
        public RecipeResult Result;
        public GraphData? Graph;
        public CancellationTokenSource? Cancellation;
        public DateTime NextUtc;
        public double Milliseconds;
        public (RecipeResult, int, bool) SortedKey;
        public string Key = "";
        public RecipeHistory History = new();
        public string Context = "";
        public RecipeRow[] Sorted = [];
    }

    /// <summary>
    /// A screen rectangle that a drag can land on, naming a folder and the action to run for it.
    /// </summary>
    private sealed record DropSpot(Vector2 Min, Vector2 Max, string Folder, Action Open) {
        /// <summary>
        /// Width times height: Min (0,0) and Max (4,3) give 12.
        /// </summary>
        public float Area => (Max.X - Min.X) * (Max.Y - Min.Y);

        /// <summary>
        /// Half-open test: Min edges are inside and Max edges outside. With Min (0,0) and Max
        /// (10,10), the point (0,5) is inside and (10,5) is not, so two spots sharing an edge never
        /// both claim a point on it.
        /// </summary>
        public bool Contains(Vector2 at) {
            return at.X >= Min.X && at.Y >= Min.Y && at.X < Max.X && at.Y < Max.Y;
        }
    }

    /// <summary>
    /// Rows is a delegate, so rows are produced only when it is invoked, and each call can
    /// enumerate again.
    /// </summary>
    private sealed record ExportTable(string[] Headers, Func<IEnumerable<object[]>> Rows);

    private sealed class FilesView {
        public bool Reveal;
        public nint ColumnsContext;
        public uint ColumnsTable;
        public int CaptureColumns;
        public int RevealFrames;
        public bool SortColumnShown;
        public FolderListing SortedFor;
        public bool SortedDescending;
        public bool SortedHidden;
        public DateTime? SortedSizes;
        public FolderListing Below;
        public bool BelowCapped;
        public bool BelowSearching;
        public CancellationTokenSource? BelowCancel;
        public bool UseOn;
        public List<FolderUseEntry>? UseStore;
        public bool SweepActive;
        public bool SweepTarget;
        public bool SweepRecursive;
        public bool TwistyPress;
        public int SweepLevel;
        public float SweepLastY;
        public HashSet<string>? SweepUndo;
        public HashSet<string>? SweepUndoAuto;
        public bool TreeFocused;
        public DateTime SelectUntilUtc;
        public int SelectionSeen;
        public DateTime SelectionChangedUtc;
        public bool ScrollToCursor;
        public float? RestoreScroll;
        public int RestoreFrames;
        public float ListScroll;
        public DateTime TypeAheadUtc;
        public float RowTop0;
        public float RowHeight;
        public float ListHeight;
        public float TileWidth;
        public float RowLeft0;
        public GroupedGrid Grid;
        public (int, bool)? PcSortShown;
        public float ListBottomScreen;
        public Vector2? Band;
        public Vector2 BandPress;
        public bool BandMoved;
        public bool BandRowPress;
        public BandMode BandMode;
        public (int, int, float, float, BrowseEntry[]) BandCovered;
        public bool EditFocus;
        public (int, int)? EditSelect;
        public DateTime EditUntilUtc;
        /// <summary>
        /// Readonly like the other sets here, so code holding a reference always sees the current
        /// selection.
        /// </summary>
        public readonly HashSet<string> Selected = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Expanded = new(StringComparer.OrdinalIgnoreCase);
        public readonly Stack<FilesLocation> Back = new();
        public string Anchor = "";
        public int SortedColumn = -2;
        public string SortedSearch = "";
        public string BelowFor = "";
        public string BelowReadyFor = "";
        public string PendingRecent = "";
        public readonly FolderUse.Visit Visit = new();
        public Dictionary<string, FolderUse.Heat> Use = new(StringComparer.OrdinalIgnoreCase);
        public string UseFor = "";
        public int UseRevision = -1;
        public long UseHour = -1;
        public BrowseEntry[] Sorted = [];
        public readonly HashSet<string> AutoExpanded = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Swept = new(StringComparer.OrdinalIgnoreCase);
        public string SweepStart = "";
        /// <summary>
        /// One entry per row the sweep passes, with its depth, top position and a flag.
        /// </summary>
        public readonly List<(string Path, int Level, float Top, bool Can)> SweepRows = new();
        public readonly List<(string Path, int Depth, bool Expanded)> TreeRows = new();
        public readonly HashSet<string> TreeSeen = new(StringComparer.OrdinalIgnoreCase);
        public string[] SelectWhenListed = [];
        public string ExternalSelection = "";
        public readonly Stack<FilesLocation> Forward = new();
        public string Cursor = "";
        /// <summary>
        /// Per-key scroll offset and cursor, keyed case-insensitively.
        /// </summary>
        public readonly Dictionary<string, (float Scroll, string Cursor)> Memory = new(StringComparer.OrdinalIgnoreCase);
        public string TypeAhead = "";
        public readonly FolderViews.Seen FolderViewSeen = new();
        public int TileColumns = 1;
        /// <summary>
        /// Unlike the path sets above, this compares ordinally, so entries differing only in case
        /// stay distinct.
        /// </summary>
        public readonly HashSet<string> FavouriteSelected = new(StringComparer.Ordinal);
        public string FavouriteAnchor = "";
        public readonly HashSet<string> BandBase = new(StringComparer.OrdinalIgnoreCase);
        public string Editing = "";
        public string EditText = "";
        public string EditWhenListed = "";

        /// <summary>
        /// The row n visual rows below a cursor (above for a negative n): through the grouped grid
        /// where one lays these rows out, else a whole line of step entries at a time. With no
        /// cursor, moving down starts at the first row.
        /// </summary>
        public int StepDown(BrowseEntry[] rows, int cursor, int n, int step) =>
            Grid is { } grid && grid.IsFor(rows) ? grid.Move(cursor, n)
            : cursor < 0 ? (n > 0 ? 0 : -1) : cursor + n * step;
    }

    /// <summary>
    /// Folder defaults to null and Query to empty, so a plain intent needs only a kind and a path.
    /// </summary>
    internal readonly record struct AddressIntent(AddressKind Kind, string Path, string? Folder = null, string Query = "");

    /// <summary>
    /// Record equality compares the Rows array by reference, so two instances with equal contents
    /// in separate arrays are not equal.
    /// </summary>
    private sealed record OpensRows(FolderListing Listing, bool Hidden, int Generation, string Chosen, (FileProgram, int)[] Rows);

    /// <summary>
    /// The only constructor takes a generation, so every instance carries one, and Everywhere
    /// starts false.
    /// </summary>
    private sealed class FilesSearchInput {
        public bool Everywhere;
        public int Generation;

        public FilesSearchInput(int generation) {
            Generation = generation;
        }
    }

    internal readonly partial struct FilesToolbarFit { }
}
