/*
 * Holds the state of a compact ImGui-based surface and manages its workspace tabs, selection and
 * search, handing each change to the session. Tab operations change Settings.Workspaces and
 * Settings.ActiveWorkspace, then call Activate so the session switches to the new tab, then save
 * settings and call presentationChanged. EnsureWorkspaces must run before ActiveTab indexes the
 * list, so the constructor calls it and ActiveTab repeats it. Selection goes through SelectItem,
 * which updates Selected, the session selection, the remembered per-tab selection and the
 * investigation request. UpdateScene and UpdateDisplayedScene keep Selected pointing at the newest
 * item with the same key.
 */
using System.Numerics;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    public string JobOriginId { get; set; } = "";
    public bool ManageJobCompletions { get; set; } = true;
    public string FirstRunFolder { get; set; } = "";
    string renameInput = "", actionError = "";
    readonly Dictionary<string, AddressState> addressStates = new();
    readonly Dictionary<string, string> followSeen = new();
    readonly List<ClosedPanelState> closedPanels = new();
    /// <summary>
    /// Screen points of the controls drawn, keyed by id with exact ordinal matching; HasControl and
    /// ControlPoint read it.
    /// </summary>
    readonly Dictionary<string, Vector2> controls = new(StringComparer.Ordinal);
    readonly Queue<Func<Task>> commands = new();
    readonly List<PanelRectangle> panels = new();
    readonly List<CanvasRect> occluders = new();
    readonly List<CanvasRect> floating = new();
    bool followActivity = true;
    string search = "";
    string filterName = "";
    string clauseValue = "";
    string[] menuPaths = Array.Empty<string>();
    NetworkFlow[] menuFlows = Array.Empty<NetworkFlow>();
    string viewRoot = "";
    InvestigationSnapshot view = InvestigationSnapshot.Empty;
    InstrumentSnapshot instruments = InstrumentSnapshot.Empty;
    readonly Dictionary<string, HeldState> held = new();
    RenderStats stats = new();
    float scale = 1;
    internal string IndicatorCrowding { get; set; } = "";
    readonly Dictionary<string, Vector2> controlCorners = new(StringComparer.Ordinal);
    readonly Dictionary<string, RecipeState> recipeStates = new(StringComparer.Ordinal);
    readonly Dictionary<string, (string Selection, string? Path)> recipeSelections = new(StringComparer.Ordinal);
    readonly List<DropSpot> dropSpots = new();
    string[] dragFiles = Array.Empty<string>(), externalFiles = Array.Empty<string>();
    string everywhereAsked = "";
    /// <summary>
    /// A new GUID for each instance, in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    readonly string everywhereClientId = Guid.NewGuid().ToString("N");
    string everywhereRevision = "", everywherePreparedQuery = "", everywhereError = "";
    (string Query, SearchSort Sort, bool Hidden) everywhereResolvedFor = ("\0", SearchSort.Name, false);
    string everywhereResolveError = "";
    readonly ResultItems everywhereItems = new();
    readonly Dictionary<string, ExportTable> panelTables = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> panelNotes = new(StringComparer.Ordinal);
    readonly Dictionary<string, DateTime> panelDrawnUtc = new(StringComparer.Ordinal);
    string favouriteEditParent = "root", favouriteEditId = "", favouriteEditName = "", favouriteAddPath = "", favouriteDrag = "", favouriteContextId = "", favouriteContextPanel = "", favouriteKeyboardMenu = "";
    /// <summary>
    /// Keys here and in favouriteTargetRequests compare paths case-insensitively, so "C:\A" and
    /// "c:\a" share one entry.
    /// </summary>
    readonly Dictionary<string, (DateTime Validated, BrowseEntry? Entry, string Error)> favouriteTargets = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> favouriteTargetRequests = new(StringComparer.OrdinalIgnoreCase);
    readonly object favouriteTargetGate = new();
    readonly Dictionary<string, HashSet<string>> favouriteExpanded = new(StringComparer.Ordinal);
    string filesDetailsOwner = "", filesDetailsWorkspace = "", externalInspectionPanel = "", externalInspectionWorkspace = "", emptyResultInspectionOwner = "";
    readonly Dictionary<string, int> transientResultFrames = new(StringComparer.Ordinal);
    internal string DetailsFilePath { get; private set; } = "";
    readonly Dictionary<string, Vector2> preparedItemRows = new(StringComparer.Ordinal);
    int preparedItemRowsFrame = -1;
    readonly Dictionary<string, FilesView> filesViews = new(StringComparer.Ordinal);
    readonly List<string> foldersOnScreen = new();
    readonly Dictionary<string, FilesCurrentView> filesOrder = new(StringComparer.Ordinal);
    long rowMax = 1;
    internal FileAssociations Associations { get; set; } = FileAssociations.Shared;
    readonly Dictionary<string, OpensRows> filesOpensRows = new(StringComparer.Ordinal);
    readonly Dictionary<string, FilesSearchInput> filesSearchInputs = new(StringComparer.Ordinal);
    /// <summary>
    /// Fixed scratch buffers of 2048 and 4096 floats.
    /// </summary>
    float[] graphColumns = new float[2048], graphSmooth = new float[4096];
    readonly Dictionary<string, (int Column, bool Descending)> handSorts = new(StringComparer.Ordinal);
    readonly Dictionary<string, IndexedItemView> indexedItemViews = new(StringComparer.Ordinal);
    string inspectorFileIoKey = "", watchFileIoKey = "";
    readonly Dictionary<string, ItemZoomAnchor> itemZoomAnchors = new(StringComparer.Ordinal);
    Lamp[] litLamps = Array.Empty<Lamp>();
    string licenseKey = "", licenseReason = "";
    readonly Dictionary<string, PanelRows> panelRows = new();
    string[] mcpSnippets = Array.Empty<string>();
    readonly List<McpAsk> mcpAsks = new();
    internal McpSessionState McpSession { get; set; } = new();
    /// <summary>
    /// Lets at most two holders in at once; both slots start free.
    /// </summary>
    readonly SemaphoreSlim mcpPanelWorkers = new(2, 2);
    readonly Dictionary<string, McpPanelStamp> mcpPanelStamps = new(StringComparer.Ordinal);
    readonly Dictionary<string, McpHeldPanel> mcpFrozenPanels = new(StringComparer.Ordinal);
    readonly List<string> operationControls = new();
    readonly HashSet<string> logSwitchInHeader = new(StringComparer.Ordinal);
    readonly Dictionary<string, FilterInput> filterInputs = new(StringComparer.Ordinal);
    readonly Dictionary<string, FilterQuery> panelFilters = new(StringComparer.Ordinal);
    string copiedFilterText = "";
    string conditionsFor = "";
    string focusedPanel = "";
    string spaceRequestKey = "";
    string targetRequestKey = "";
    string[] spaceRequestPaths = Array.Empty<string>();
    string lastSelectionKey = "";
    /// <summary>
    /// Keyed by node identity rather than value equality, so two equal-looking layout nodes get
    /// separate entries; leafWindowIds uses the same comparer.
    /// </summary>
    readonly Dictionary<LayoutNode, int> beforeInspector = new(ReferenceEqualityComparer.Instance);
    readonly UiRecoveryState panelBodyRecovery = new();
    string syncedMapApp = "";
    string rootRequestKey = "";
    readonly List<(CanvasRect band, ArrangedSeam seam)> seamBands = new();
    /// <summary>
    /// Both coordinates start at -1.
    /// </summary>
    Vector2 seamPointer = new(-1);
    CanvasRect[] seamCovers = Array.Empty<CanvasRect>();
    readonly List<(CanvasRect rect, LayoutNode leaf)> leafRects = new();
    MachineSnapshot shownMachine = MachineSnapshot.Empty;
    Dictionary<string, ProcessEntity> liveByKey = new(StringComparer.Ordinal), liveByApp = new(StringComparer.Ordinal);
    ProgramUsage shownUsage = ProgramUsage.Empty;
    readonly Dictionary<string, float> pinnedBodyHeights = new(StringComparer.Ordinal);
    string previewPath = "";
    readonly Dictionary<string, ContentGroup> contentChecks = new(StringComparer.OrdinalIgnoreCase);
    string contentChecking = "";
    public string RuntimeFolder { get; set; } = "";
    bool firstRunUpdates = true;
    readonly Dictionary<string, ProgramColumnState> programColumnStates = new(StringComparer.Ordinal);
    readonly List<string> programRowControls = new();
    readonly Dictionary<string, SearchView> searches = new(StringComparer.Ordinal);
    /// <summary>
    /// Time source for searches, UtcNow by default; internal code can replace it.
    /// </summary>
    internal Func<DateTimeOffset> SearchClock { get; set; } = () => DateTimeOffset.UtcNow;
    readonly SearchRowStore recentQueryRows = new();
    readonly Dictionary<string, (NameHit[] Hits, BrowseEntry[] Entries)> queryRows = new(StringComparer.Ordinal);
    readonly Dictionary<string, RecycleView> recycleViews = new(StringComparer.Ordinal);
    readonly ResultItems quickLocalItems = new(), quickIndexedItems = new();
    string saveSearchPanel = "", saveSearchName = "", saveSearchParent = "root";
    IndexServiceState serviceState = IndexServiceState.Unknown;
    string serviceMessage = "";
    DateTime servicePolledUtc = DateTime.MinValue;
    string renameBuffer = "";
    readonly Dictionary<string, SizeTreeState> sizeTrees = new(StringComparer.Ordinal);
    Dictionary<string, DiskEntry[]> sizeChildren = new(StringComparer.OrdinalIgnoreCase);
    readonly List<ClosedFolderState> closedFolders = new();
    readonly Dictionary<LayoutNode, string> leafWindowIds = new(ReferenceEqualityComparer.Instance);
    string valueEditId = "", valueEditText = "";
    readonly Dictionary<FileVisualKey, VisualTexture> visualTextures = new();
    readonly CancellationTokenSource visualLifetime = new();
    string visualWatchPath = "";
    /// <summary>
    /// Starts with all four flags false and a "Checking…" message until a real status is stored.
    /// </summary>
    WindowsIntegrationStatus windowsIntegrationStatus = new(false, false, false, false, "Checking…");
    string windowsIntegrationMessage = "";
    internal ShellMenuClient ShellMenus { get; set; } = ShellMenuClient.Shared;
    string draggedWord = "";
    readonly Dictionary<string, WorldView> worldViews = new(StringComparer.Ordinal);
    long worldTallyRevision = -1;
    string worldTallyFor = "", worldMenuCountry = "";
    Vector2[] ringScratch = new Vector2[256];

    /// <summary>
    /// Stores the session and the host callbacks, then calls EnsureWorkspaces so ActiveTab has a
    /// tab to return from the first use.
    /// </summary>
    public CompactUi(SessionController session, Action chooseFolder, Action fit, Action presentationChanged, bool allowElevation = true)
    { this.session = session; this.chooseFolder = chooseFolder; this.fit = fit; this.presentationChanged = presentationChanged; this.allowElevation = allowElevation; EnsureWorkspaces(); search = ""; }

    public bool HasControl(string id) => controls.ContainsKey(id);
    public bool PopupOpen { get; private set; }
    /// <summary>
    /// Unlike HasControl, this throws InvalidOperationException naming the id when the control was
    /// not recorded.
    /// </summary>
    public Vector2 ControlPoint(string id) => controls.TryGetValue(id, out Vector2 point) ? point : throw new InvalidOperationException("UI control is not visible: " + id);
    public SceneOptions SceneOptions(string? hovered)
    {
        // Every tab-specific option comes from the active tab's context; only FilesystemView,
        // Frozen, hover, lensIsolate and the spectate keys come from elsewhere.
        TabContext tab = Context;
        // An explicit hovered key wins; otherwise hoverNow's Key is used, or its Alt when Key is
        // empty. HoveredPath is only set when no explicit key was given. LensIsolate is dropped
        // for the Size lens, and the expanded groups are built into a new collection with an
        // ordinal comparer.
        return new(){FilesystemView = FilesystemView, ExplorationPaused = Frozen, Metric = tab.Metric,AllProcesses = tab.AllProcesses, HeatWindowSeconds = tab.HeatWindowSeconds, ShowProcesses = tab.ShowProcesses, ProcessMetric = tab.ProcessMetric, NetworkMode = tab.NetworkMode, ProcessGrouping = tab.ProcessGrouping, ExpandedProcessGroups = new(tab.ExpandedProcessGroups, StringComparer.Ordinal), HoveredKey = hovered ?? (hoverNow is { } link ? link.Key.Length > 0 ? link.Key : link.Alt : null), HoveredPath = hovered is not null ? null : hoverNow?.Path, Lens = tab.Lens, LensIsolate = tab.Lens == MapLens.Size ? null : lensIsolate, SpectatedProcessKeys = view.SpectateKeys, EventDurationSeconds = tab.EventDurationSeconds, AncestorDelaySeconds = tab.AncestorDelaySeconds};
    }
    /// <summary>
    /// Gives up the pointer only when it is inside the map, the map counts as hovered (through
    /// menus when asked) and no panel is being dragged; a seam drag claims the pointer even then.
    /// </summary>
    public bool CapturesPointer(Vector2 p, bool throughMenus = false) => !(MapRect.Contains(p) && (throughMenus ? mapHoveredThroughMenus : MapHovered) && dragPanel is null) || SeamDragging;

    public event Action? RestartToUpdateRequested;
    public void ReviewReports() => reportReviewRequested = true;
    public bool ReportReviewOpen { get; private set; }
    /// <summary>
    /// Axis-aligned overlap test with strict comparisons, so shared edges do not count: a box at
    /// X=10 with width 5 ends at 15 and does not overlap a panel starting at X=15.
    /// </summary>
    public bool OverlapsPanel(Vector2 p, Vector2 size) => occluders.Concat(floating).Any(r => p.X < r.X + r.Width && p.X + size.X > r.X && p.Y < r.Y + r.Height && p.Y + size.Y > r.Y);
    public void FocusPath()
    {
        // Does nothing when the active tab has no map panel; otherwise switches that panel's
        // address into edit mode.
        if (ActiveTab.MapPanel is { } map)
            AddressOf(map).Edit = true;
    }
    public void FocusSearch() => searchFocus = true;
    /// <summary>The surface's filter changed: the query becomes the session request's Find.</summary>
    public void SetSearch(string value)
    {
        search = value;
        // Paging offsets go back to 0 so results for the new query start at the first page.
        session.SetInvestigation(session.InvestigationRequest with { Find = value, FileOffset = 0, ProcessOffset = 0, ConnectionOffset = 0 });
    }
    public IReadOnlyList<WorkspaceTab> Tabs => Settings.Workspaces;
    /// <summary>
    /// Clamps the stored index, so a stale ActiveWorkspace of 5 with three tabs returns the tab at
    /// index 2.
    /// </summary>
    public WorkspaceTab ActiveTab { get { EnsureWorkspaces(); return Settings.Workspaces[Math.Clamp(Settings.ActiveWorkspace, 0, Settings.Workspaces.Count - 1)]; } }
    void EnsureWorkspaces()
    {
        // Defaults are only loaded when there are no tabs, so saved workspaces are never replaced.
        if (Settings.Workspaces.Count > 0)
            return;
        Settings.Workspaces = WorkspaceLayout.Defaults();
        Settings.ActiveWorkspace = Math.Clamp(Settings.ActiveWorkspace, 0, Settings.Workspaces.Count - 1);
    }
    public void SwitchTab(int index, bool alt = false, bool restoreSelection = true)
    {
        // Out-of-range indexes and the tab already active are ignored, so no save or reactivation
        // happens.
        if (index < 0 || index >= Settings.Workspaces.Count || index == Settings.ActiveWorkspace)
            return;
        var previous = ActiveTab;
        Settings.ActiveWorkspace = index;
        // A panel drag or tab rename in progress belongs to the outgoing tab and is dropped.
        dragPanel = null;
        renameTab = null;
        // A switch with Alt only browses the tab; its map is not reopened.
        Activate(previous, ActiveTab, alt, restoreSelection: restoreSelection);
        // Settings are saved before the host is told the presentation changed.
        session.SaveSettings();
        presentationChanged();
    }
    void Activate(WorkspaceTab previous, WorkspaceTab next, bool browseOnly = false, bool reopenMap = false,
        bool preloadInactivePanels = true, bool restoreSelection = true)
    {
        // The outgoing tab's selection is recorded before the session switches, and
        // lastSelectionKey keeps its key after Selected is cleared. A switch that does not restore
        // selections (a tab a client just built) leaves the outgoing record alone.
        if (restoreSelection) RememberRecipeSelection(previous, Selected);
        session.ActivateTab(next, browseOnly, reopenMap);
        // Records the watch key of the spectated item, or empty when the request spectates
        // nothing.
        syncedMapApp = session.InvestigationRequest.Spectate is { } spectate ? InstrumentProjector.WatchKey(spectate) : "";
        // Captured before Selected is cleared; after this line the selection is empty until the
        // new tab's scene sets it.
        lastSelectionKey = Selected?.Key ?? "";
        Selected = null;
        InspectedEntry = null;
        // Subscribers get both tabs after the session has already switched.
        TabChanged?.Invoke(previous, next);
    }
    public WorkspaceTab NewTab(string template, bool rename = true, bool newWindow = false) => BuildNewTab(template, rename, newWindow, ActiveTab);
    internal WorkspaceTab DuplicateTab(WorkspaceTab source, bool newWindow = false)
    {
        // In the same window the source becomes active first, because InsertNewTab places the new
        // tab right after the active one.
        if (!OpensNewWindow(newWindow))
            SwitchTab(Settings.Workspaces.IndexOf(source));
        return BuildNewTab("Duplicate", true, newWindow, source);
    }
    WorkspaceTab BuildNewTab(string template, bool rename, bool newWindow, WorkspaceTab source)
    {
        // When no tab may be opened, the current tab is returned and nothing changes.
        if (!CanOpenTab(newWindow))
            return ActiveTab;
        // Lets listeners capture the live view state of the tab being copied; only done when that
        // tab is the active one.
        if (template == "Duplicate" && ReferenceEquals(source, ActiveTab))
            CapturingTabView?.Invoke(source);
        var tab = template == "Duplicate" ? WorkspaceLayout.Duplicate(source) : WorkspaceLayout.CreateTab(template);
        // Tabs built from a template take the current context's preferences instead of the
        // template's own.
        if (template != "Duplicate") tab.Context = Context.Preferences();
        // A new map panel opens on the same folder, scan mode and view as the active tab's map
        // when both tabs have one.
        if (template != "Duplicate" && tab.MapPanel is { } createdMap && ActiveTab.MapPanel is { } currentMap)
        {
            createdMap.Folder = currentMap.Folder;
            createdMap.ScanMode = currentMap.ScanMode;
            createdMap.View = currentMap.View;
        }
        InsertNewTab(tab, new(rename), newWindow);
        return tab;
    }
    bool OpensNewWindow(bool newWindow) => newWindow && OpenTabInNewWindowRequested is not null;
    bool CanOpenTab(bool newWindow = false)
    {
        if (OpensNewWindow(newWindow))
            return true;
        // Tabs sent to a new window skip this limit; in the current window a 12th tab is the last
        // one allowed, and the refusal is reported to the user.
        if (Settings.Workspaces.Count >= 12) { session.ReportMessage("At most 12 tabs."); return false; }
        return CanAddTab();
    }
    static bool NewWindowClick(bool closePopup = true)
    {
        // Looks at the last drawn item: a middle click counts as a request to open in a new
        // window.
        bool command = ImGuiNET.ImGui.IsItemClicked(ImGuiNET.ImGuiMouseButton.Middle);
        if (command && closePopup) ImGuiNET.ImGui.CloseCurrentPopup();
        return command;
    }
    internal void InsertNewTab(WorkspaceTab tab, NewTabOpening opening, bool newWindow = false)
    {
        // Auto-named tabs get their name before they are handed to a window or inserted.
        if (tab.AutoName) tab.Name = AutoName(tab);
        if (newWindow)
        {
            // With no new-window handler the code falls through, inserts the tab here and then
            // reports the fallback below.
            if (OpenTabInNewWindowRequested is { } openWindow)
            {
                openWindow(tab, opening);
                return;
            }
        }
        var previous = ActiveTab;
        // Inserts right after the active tab and moves the active index onto it, so with tabs A B
        // C and B active the new tab becomes index 2, before C.
        Settings.Workspaces.Insert(Settings.ActiveWorkspace + 1, tab);
        Settings.ActiveWorkspace++;
        // The previous tab is passed so its selection is recorded before the new tab takes over.
        Activate(previous, tab, reopenMap: opening.ReopenMap);
        ApplyNewTabOpening(opening);
        session.SaveSettings();
        presentationChanged();
        // The touched workspace stays usable even if its requested secondary window cannot be
        // realized; say so instead of leaving an apparently ignored placement request.
        if (newWindow)
            ReportNewWindowFallback();
    }

    void ReportNewWindowFallback()
    {
        session.ReportMessage(NewWindowFallback);
        Trace.TraceInformation(NewWindowFallback);
    }

    internal void ApplyNewTabOpening(NewTabOpening opening)
    {
        // Starting a rename on the new tab; otherwise any rename in progress is cancelled.
        if (opening.Rename)
            BeginRename(ActiveTab);
        else
            renameTab = null;
        if (opening.FocusQuery)
            FocusWorkspaceQuery();
        if (opening.FocusPath)
            FocusPath();
    }
    public void CloseTab(WorkspaceTab tab)
    {
        int index = Settings.Workspaces.IndexOf(tab);
        if (index < 0)
            return;
        // The last tab is never removed; closing it asks the host to close the window.
        if (Settings.Workspaces.Count == 1)
        {
            CloseWindowRequested?.Invoke();
            return;
        }
        var previous = ActiveTab;
        Settings.Workspaces.RemoveAt(index);
        // Drops the held state stored under the closed tab's id.
        held.Remove(tab.Id);
        // Keeps the same tab active when possible: with A B C D and C (2) active, closing B makes
        // 1 point at C again; closing C itself makes B active; closing D leaves 2 unchanged;
        // closing tab 0 while it is active leaves 0, now the next tab.
        if (Settings.ActiveWorkspace >= index && Settings.ActiveWorkspace > 0) Settings.ActiveWorkspace--;
        Settings.ActiveWorkspace = Math.Clamp(Settings.ActiveWorkspace, 0, Settings.Workspaces.Count - 1);
        // Activation runs only when the active tab object actually changed, so closing an inactive
        // tab does not reload the session.
        if (!ReferenceEquals(previous, ActiveTab)) Activate(previous, ActiveTab);
        session.SaveSettings();
        presentationChanged();
    }
    public void RequestNewTab() => operationsMenuRequested = true;
    /// <summary>
    /// Ignored while a tab is being renamed.
    /// </summary>
    public void CloseActiveTab() { if (renameTab is null) CloseTab(ActiveTab); }
    public void CycleTab(int direction)
    { int count = Settings.Workspaces.Count; if (count < 2) return; SwitchTab((Settings.ActiveWorkspace + direction + count) % count); }
    void SaveLayout()
    { session.SaveSettings(); presentationChanged(); }
    public void Escape()
    {
        // While the recipe editor is open Escape does nothing here; otherwise each press closes
        // one thing, in the order drag, find, view settings, source panel, then selection.
        if (recipeEditor is not null)
            return;
        if (dragPanel is not null)
            dragPanel = null;
        else if (findOpen)
            findOpen = false;
        else if (viewSettingsOpen)
            viewSettingsOpen = false;
        else if (sourcePanel is not null)
            sourcePanel = null;
        else
            ClearSelection();
    }
    void SetQuery(FilterQuery query)
    { if (Frozen) return; if (ActiveTab.MapPanel is { } map) SetPanelFilter(map, query); Changed(); }
    public void UpdateScene(SceneSnapshot value)
    {
        scene = value;
        // When the session's selected key differs, Selected is looked up again by that key and
        // becomes null if the scene lacks it.
        if (Selected?.Key != session.SelectedKey)
            Selected = value.Items.FirstOrDefault(i => i.Key == session.SelectedKey);
        // Swaps in the new snapshot's item with the same key, keeping the old item when the key is
        // no longer present.
        if (Selected is not null)
            Selected = value.Items.FirstOrDefault(i => i.Key == Selected.Key) ?? Selected;
    }
    internal void UpdateProcessPose(SceneItem item)
    {
        // Only replaces the selection with a newer pose of the same item; other items are ignored.
        if (Selected?.Key == item.Key)
            Selected = item;
    }
    internal void UpdateDisplayedScene(SceneSnapshot value, SceneItem? selectedPose)
    {
        scene = value;
        // Unlike UpdateScene, this never changes which item is selected, only the instance for the
        // same key.
        if (selectedPose is not null && Selected?.Key == selectedPose.Key)
            Selected = selectedPose;
    }
    public void SelectItem(SceneItem? item)
    {
        // Selection is locked while frozen or while the shown data is not current.
        if (Frozen || !CurrentData)
            return;
        // The selected preview is cleared only when the selection moves to another item or is
        // cleared, not when the same item is picked again.
        if (item is null || Selected?.Key != item.Key)
            ClearSelectedPreview();
        Selected = item;
        InspectedEntry = null;
        // A null item is passed on as the empty key, both here and in the investigation request
        // below.
        session.SetSelection(item?.Key ?? "");
        RememberRecipeSelection(ActiveTab, item);
        session.SetInvestigation(session.InvestigationRequest with { SelectedKey = item?.Key ?? "" });
    }
    /// <summary>
    /// Same path as selecting null, so the same frozen and current-data checks apply.
    /// </summary>
    public void ClearSelection() => SelectItem(null);
}
