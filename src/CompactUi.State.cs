using System.Numerics;
using System.Runtime.CompilerServices;

namespace BrariVo;

// The surface's own state: what the window hands it, what one frame leaves for the next, and the
// requests a menu or shortcut makes for a dialog drawn later in the frame.
public sealed partial class CompactUi
{
    // Handed over by the window that owns this surface.
    readonly SessionController session;
    readonly Action chooseFolder, fit, presentationChanged;
    readonly bool allowElevation;
    bool disposed;

    // This frame's geometry: the client size, the area between the top and status bars, the
    // workspace and the map inside it.
    Vector2 viewport;
    CanvasRect workArea, workspaceArea, mapRect;
    bool mapHovered, mapHoveredThroughMenus;
    SceneSnapshot? scene;
    bool viewScope;
    // The tooltip hint square scales with the surface; Tip is static, so the scale is too.
    static float hintScale = 1;

    // Services the window gives the surface after it is made.
    public FileJobs? Jobs { get; set; }
    public ErrorReportInbox? Reports { get; set; }
    public UpdateService? Updates { get; set; }
    internal WindowsIntegration? WindowsIntegration { get; set; }

    // Requests to the host; null when this window has no host to ask.
    internal Action<WorkspaceTab, NewTabOpening>? OpenTabInNewWindowRequested { get; set; }
    internal Action<WorkspaceCommand, string>? WorkspaceCommandRequested { get; set; }
    public Func<string, string?>? SavedWorkspaceNameRequested { get; set; }
    public Action? WorkspaceLauncherRequested { get; set; }
    public Action<string, string>? WorkspaceRenameCommitted { get; set; }

    // Exercise and test hooks.
    internal Func<SearchRequest, CancellationToken, NameResults>? QueryFindForExercise { get; set; }
    internal Func<CancellationToken, string>? QueryRevisionForExercise { get; set; }
    internal Func<CancellationToken, Task>? McpPanelPreparationForExercise { get; set; }
    internal bool TestFailNextPanel { get; set; }
    string? testEditText, testRenameText, testExportPath;

    // The command queue: commands waiting plus those running stay under McpPathLimit.
    int activeCommands;

    // The item commands menu and what it acts on.
    SceneItem? menuItem;
    FileCommandTarget? menuFileTarget;
    string? menuFilesPanel, offeringPanel;
    bool contextRequested;
    int shellMenuEpoch;
    PreparedShellMenu? windowsMenu, newMenu;
    (string[] Paths, string Folder)? nativeMenuWanted;
    Task<string?>? fullWindowsMenu;
    // Windows' New catalog is one per process: read at most once a minute, whichever window asks.
    static Task<ShellNewEntry[]>? shellNewCatalog;
    static DateTime shellNewCatalogUtc;
    static readonly object shellNewGate = new();

    // Confirmation dialogs for file and process actions.
    internal bool ActionDialogOpen { get; private set; }
    bool actionRequested;
    RecycleRequest? recycleRequest;
    RenameRequest? renameRequest;
    EndRequest? endRequest;
    BatchView? batch;

    // Dragging panels, folder tabs, workspace tabs, seams and corners.
    string? dragPanel, folderTabDrag, folderDragWorkspace, workspaceTabDrag;
    LayoutNode? folderDragLeaf, seamDrag;
    bool dragActive, seamBlocked;
    Corner? cornerDrag;
    Vector2 cornerStart;
    Action? cornerAction;
    bool cornerCancelled;
    DropSpot? dragRest;
    bool dragRestOpened;
    DateTime dragRestSince;
    Vector2? externalAt;
    bool externalCtrl, externalShift, externalMoveAllowed;
    FilesTransferChoice? filesTransferChoice;
    bool filesTransferRequested, filesTabLimitRequested;
    string? filesFilterRequested, filesBackgroundRequest;
    int filesSearchGeneration;

    // Workspace tabs.
    string? renameTab, contextTab;
    bool renameFocus, tabMenuRequested, operationsMenuRequested;

    // Panels beside the workspace: the find palette, the source panel and the view settings.
    bool findOpen, searchFocus, sourceFocus;
    string? sourcePanel;
    Vector2 findAnchor;
    float sourceAnchor;
    bool viewSettingsOpen;
    float viewSettingsWidth;

    // Linked hover and selection between the map and every list.
    LinkRef? hoverNow, hoverNext, selectedRef;
    int? lensIsolate;
    MapLens lensIsolateFor;
    DateTime? timeCursor, timeCursorNext;
    DateTime lampsAt;
    BrowseEntry? externalFileInspection;
    ProcessEntity[]? inspectorProgramMembers;
    ProgramFold? inspectorProgram;
    int inspectorFileIoOffset, watchFileIoOffset;
    SessionActivity[]? heldActivity;
    FilterQuery? copiedFilter;
    int listSortGeneration, folderUseRevision;
    FolderSizes.Answer? rowSizes;
    DiskSnapshot? sizeIndexFrom;
    WorldTally? worldTally;

    // Search everywhere.
    NameResults? everywhere;
    CancellationTokenSource? everywhereCancel;
    bool everywhereRunning, everywhereExplicitSort, everywhereDescending;
    int everywhereSort;
    SearchRequest? everywhereOrder, everywhereResolved, everywherePreparedOrder;
    DateTime everywhereAskedUtc, everywhereResolvedUtc;
    object? quickIndexedSource;
    string? indexStatus, indexFailure;

    // Preview and content checks.
    FilePreview? preview;
    bool previewLoading, previewShowing;
    nint previewImage;
    CancellationTokenSource? previewCancel, contentCancel;

    // File visuals on screen, and the one path a test watches.
    long visualTextureBytes, visualClock;
    long visualWatchDraws, visualWatchFallbacks;
    nint visualWatchTexture;
    VisualSourceStamp? visualWatchStamp;

    // Number fields.
    bool valueEditFocus;
    int valueEditFrames;
    (string, Vector2, double, bool)? valueDrag;

    // Dialogs asked for by a menu and opened on the next frame.
    bool licenseRequested, mcpRequested, mcpAskRequested, mcpAskForced, serviceRequested, reportReviewRequested;
    bool windowsIntegrationRequested, windowsIntegrationBusy, serviceBusy, conditionsRequested;
    DateTime windowsIntegrationReadUtc, updateAskedUtc;
    IndexReply? serviceStatus;
    int mcpClient, reportIndex;
    bool saveSearchRequested, saveSearchFocus;
    SavedSearchSaveDraft? saveSearchDraft;
    bool favouriteEditorRequested, favouriteEditorFocus, favouriteAddDirectory;
    SystemPlaceKind? favouriteAddPlace;
    string favouriteNotice = "";
    RecipeEditor? recipeEditor;
    bool firstRunOpened, firstRunPreview, firstRunUsage;
    bool dataRequested, usagePreviewRequested, dataConfirm;
    DataFolder.Part[]? dataParts;

    // Folders opened through the Windows shell lately, so the visit they make is not asked twice.
    readonly FolderUse.ShellOpens clientShellOpens = new();
    static readonly ConditionalWeakTable<double[], float[]> floatCopies = new();
}
