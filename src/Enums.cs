/*
 * Named value sets used across the program. Every enum here is int-backed with implicit values
 * counting from zero in declaration order. So the first member is each enum's default value, and
 * inserting or reordering members shifts the numbers of those after them. Two enums,
 * FileOperationOutcome and Relief, give a second name to an existing value, and such an alias
 * compares equal to the member it copies.
 */
namespace BrariVo;

/// <summary>
/// Added is 0 and so the default; Contained, last, is 17.
/// </summary>
public enum ActivityKind
{
    Added,
    Modified,
    Renamed,
    Deleted,
    ProcessStarted,
    ProcessStopped,
    Gap,
    Snapshot,
    FileRead,
    FileWrite,
    FileOpened,
    FileClosed,
    FileFlushed,
    FileRenamed,
    FileDeleted,
    FileIoBurst,
    FileIoLimited,
    /// <summary>An ancestor of a changed entry: something inside it changed.</summary>
    Contained,
}

public enum AreaMetric
{
    Bytes,
    Files,
}

public enum BurstKind
{
    Write,
    Read,
    Change,
    Started,
    Network,
    Mcp,
}

public enum DetailsMode
{
    Selection,
    App,
}

public enum DockZone
{
    Center,
    Left,
    Right,
    Top,
    Bottom,
}

public enum EntityKind
{
    Folder,
    File,
    Process,
    NetworkEndpoint,
}

/// <summary>
/// A fresh value is Unexplored, the member numbered 0.
/// </summary>
public enum ExplorationLoadState
{
    Unexplored,
    Loading,
    Loaded,
    Partial,
    Unavailable,
}

public enum FavouriteKind
{
    Group,
    Shortcut,
    SavedSearch,
    SystemPlace,
}

public enum FavouriteSaveResult
{
    Saved,
    Conflict,
    Missing,
    Invalid,
    Ambiguous,
}

/// <summary>
/// Read to Delete are 0 to 6, while the like-named ActivityKind members FileRead to FileDeleted run
/// in the same order but from 8 to 14, so the two differ in number as well as name.
/// </summary>
public enum FileIoOperation
{
    Read,
    Write,
    Open,
    Close,
    Flush,
    Rename,
    Delete,
}

public enum FileOperationKind
{
    Copy,
    Move,
    Recycle,
    Rename,
    Restore,
    DeletePermanently,
}

/// <summary>
/// Aborted takes Cancelled's value, 2, so the two can't be told apart at run time and one switch
/// can't have a case for each; Failed keeps 3.
/// </summary>
public enum FileOperationOutcome
{
    Completed,
    Skipped,
    Cancelled,
    Failed,
    /// <summary>A run the shell aborted or the user cancelled mid-way; counted with Cancelled.</summary>
    Aborted = Cancelled,
}

public enum FilesViewMode
{
    List,
    Tiles,
}

public enum FilesystemViewMode
{
    DiskMap,
    Exploration,
    NestedCircles,
    FolderBands,
    TreeV,
}

public enum FilterDisplayMode
{
    Dim,
    Hide,
}

public enum FilterDomain
{
    All,
    Processes,
    Files,
    Connections,
    Activity,
}

/// <summary>
/// Any is 34; the GPU engine fields follow it as 35 to 42, after every other field.
/// </summary>
public enum FilterField
{
    Name,
    Path,
    Type,
    Status,
    Pid,
    ProcessKey,
    Cpu,
    Gpu,
    Memory,
    IoRate,
    NetworkRate,
    Extension,
    Size,
    Modified,
    Protocol,
    LocalAddress,
    RemoteAddress,
    LocalPort,
    RemotePort,
    ReceiveRate,
    SendRate,
    Source,
    Kind,
    Observed,
    Root,
    Attribution,
    ConnectionKey,
    EndpointKey,
    ExecutablePath,
    Country,
    Owner,
    Directory,
    PreviousName,
    PreviousPath,
    Any,
    // A program's GPU load on one kind of engine, or on any of them.
    ProcessGpuAny,
    ProcessGpuRender,
    ProcessGpuCompute,
    ProcessGpuCopy,
    ProcessGpuDecode,
    ProcessGpuEncode,
    ProcessGpuVideo,
    ProcessGpuProcessing,
}

/// <summary>
/// Contains is 0, so an unset operator reads as Contains.
/// </summary>
public enum FilterOperator
{
    Contains,
    Equals,
    GreaterOrEqual,
    LessOrEqual,
    Under,
    After,
    Before,
}

public enum FollowFileMode
{
    All,
    Touched,
    Written,
}

public enum GraphStyle
{
    Bars,
    Line,
    Area,
}

/// <summary>How far a disk measurement can be trusted: complete, or why not.</summary>
public enum MeasurementState
{
    /// <summary>
    /// Complete is 0, so an unset state reads as complete.
    /// </summary>
    Complete,
    Partial,
    Stale,
    AccessLimited,
    Unsupported,
}

/// <summary>
/// Unknown sits last at 4, so a default value reads NotInstalled, not Unknown.
/// </summary>
public enum IndexServiceState
{
    NotInstalled,
    Stopped,
    Starting,
    Running,
    Unknown,
}

public enum InstrumentTool
{
    Space,
    Activity,
    Processes,
    Network,
    Watch,
}

public enum KnownPlace
{
    Home,
    Desktop,
    Downloads,
    Documents,
    Pictures,
    Music,
    Videos,
}

/// <summary>
/// Internal, like SearchRunCause and WorkspaceCommand, so usable only within the assembly.
/// </summary>
internal enum LauncherRowKind
{
    BuiltIn,
    Saved,
    Customize,
}

public enum ListMode
{
    Programs,
    Connections,
    Files,
    BusyFolders,
    BusyPrograms,
    Ports,
    Sizes,
    FilesItTouches,
}

public enum LogShow
{
    All,
    Files,
    Programs,
    Network,
}

public enum MachineKind
{
    Cpu,
    Memory,
    Disk,
    Adapter,
    Gpu,
}

public enum MachineUnit
{
    Percent,
    Bytes,
    BytesPerSecond,
    BitsPerSecond,
    Celsius,
    Gigahertz,
    Milliseconds,
    Count,
    Rpm,
    Duration,
    Text,
}

public enum MapLabelMode
{
    Automatic,
    HoveredOrSelected,
    Always,
}

public enum MapLens
{
    Size,
    Type,
    Age,
}

/// <summary>
/// Default is also the enum's default value, 0.
/// </summary>
public enum MapScanMode
{
    Default,
    ProcessPaths,
    Full,
}

/// <summary>
/// Values rise from Nothing at 0 to Act at 4 in the order listed.
/// </summary>
public enum McpLevel
{
    Nothing,
    Read,
    See,
    Arrange,
    Act,
}

public enum NetworkDisplayMode
{
    BusiestAndSelected,
    SelectedOnly,
    AllGrouped,
}

public enum PanelKind
{
    FolderMap,
    Activity,
    Lifetimes,
    Process,
    Events,
    Processes,
    Connections,
    Composition,
    Inspector,
    Performance,
    HotFolders,
    TopActors,
    Settings,
    List,
    Details,
    Timeline,
    Files,
    World,
    Custom,
    Search,
}

public enum PanelScope
{
    OpenFolder,
    MapFolder,
    Selection,
    Fixed,
}

public enum PlaceGroup
{
    Folders,
    Drives,
}

public enum PreviewKind
{
    Text,
    Image,
    Binary,
    Problem,
}

public enum ProFeature
{
    Tabs,
    FileIo,
    Network,
    World,
}

public enum ProcessGroupingMode
{
    Automatic,
    AlwaysGroup,
    Individual,
}

public enum ProcessMetric
{
    Cpu,
    Memory,
    Network,
    Overview,
    Gpu,
    Io,
}

public enum RecipeType
{
    Text,
    Number,
    Time,
    Country,
    Path,
    Address,
}

public enum RelationshipKind
{
    Contains,
    RunsFrom,
    CommunicatesWith,
    ReadsFrom,
    WritesTo,
}

/// <summary>
/// Flat is 4 and Pressed is 3, the same as SoftSunken, so a pressed control and a soft sunken edge
/// are one value.
/// </summary>
public enum Relief
{
    Raised,
    Sunken,
    SoftRaised,
    SoftSunken,
    /// <summary>No edge at all: a control at rest.</summary>
    Flat,
    /// <summary>A control held down: the soft sunken edge.</summary>
    Pressed = SoftSunken,
}

public enum SceneRegionShape
{
    Rectangle,
    Circle,
}

public enum ScreenIndicatorLayout
{
    Grid,
    Free,
}

public enum SearchDateMode
{
    Any,
    Past24Hours,
    Past7Days,
    Past30Days,
    Custom,
}

public enum SearchKind
{
    Both,
    Files,
    Folders,
}

public enum SearchOutcome
{
    Success,
    Busy,
    Cancelled,
    TimedOut,
    Unavailable,
    Failed,
}

internal enum SearchRunCause
{
    User,
    Retry,
    Clock,
    Background,
    Typed,
}

public enum SearchSort
{
    Name,
    Modified,
    Size,
    Folder,
    Relevance,
}

/// <summary>
/// Cancelled is 5 here but 2 in SearchOutcome, so same-named members of the two enums don't share
/// numbers.
/// </summary>
public enum SearchViewPhase
{
    Idle,
    Searching,
    Refreshing,
    Ready,
    Empty,
    Cancelled,
    Failed,
}

/// <summary>
/// Its names mirror SharedValues, but ToString yields "App" and "Folder", not the lowercase strings
/// held there.
/// </summary>
public enum SharedValueType
{
    App,
    Folder,
}

public enum ShellNewKind
{
    Folder,
    Empty,
    Data,
    Template,
    Command,
    Handler,
}

public enum SpectateKind
{
    Process,
    Application,
}

public enum SystemPlaceKind
{
    ThisPC,
    RecycleBin,
}

public enum TimelineMode
{
    Folders,
    Runs,
    Cpu,
}

public enum TraceFileSort
{
    File,
    Folder,
    Read,
    Written,
    Also,
    Last,
}

public enum UpdatePhase
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Failed,
}

public enum UsageKind
{
    Cpu,
    Memory,
    Disk,
    Network,
    Gpu,
}

/// <summary>
/// Added, Modified and Deleted match ActivityKind by name, but Moved, Read, Write, OpenClose and
/// Flush have no same-named member there.
/// </summary>
public enum VisualActivityKind
{
    Added,
    Modified,
    Moved,
    Deleted,
    Read,
    Write,
    OpenClose,
    Flush,
}

internal enum WorkspaceCommand
{
    Rename,
    Save,
    SaveAsNew,
    Remove,
}
