using System.Globalization;
using System.Text.RegularExpressions;

namespace BrariVo;

public sealed partial class UserSettings
{
    /// <summary>The width the Files Size column is given by version 30, at the 17 px font of 1×.</summary>
    private const int SizeColumnWidth = 140;
    private const float ReferenceFontSize = 17f;
    private static readonly Regex SizeColumnLine = new(@"^Column[ \t]+1(?:[ \t]|\r?$)", RegexOptions.CultureInvariant);
    private static readonly Regex WidthField = new(@"(?<=[ \t])Width=([^ \t\r]+)", RegexOptions.CultureInvariant);

    /// <summary>
    /// Brings settings of any version up to <see cref="CurrentVersion"/> and every value into the
    /// range the views expect, in place. A second call changes nothing.
    /// </summary>
    internal void Normalize()
    {
        LastFolder ??= "";
        // Recent map roots keep their order, once each ignoring case, at most twelve.
        RecentFolders = (RecentFolders ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToArray();
        if (!Enum.IsDefined(Metric)) Metric = AreaMetric.Bytes;
        FilesystemView = FilesystemView.NormalizeSaved();
        if (!Enum.IsDefined(IndicatorLayout)) IndicatorLayout = ScreenIndicatorLayout.Grid;
        if (!Enum.IsDefined(ProcessGrouping)) ProcessGrouping = ProcessGroupingMode.Automatic;
        if (!Enum.IsDefined(NetworkMode)) NetworkMode = NetworkDisplayMode.BusiestAndSelected;
        if (!Enum.IsDefined(MapLabelMode)) MapLabelMode = MapLabelMode.Automatic;
        if (!Enum.IsDefined(ProcessMetric)) ProcessMetric = ProcessMetric.Overview;
        if (!Enum.IsDefined(Tool)) Tool = InstrumentTool.Activity;
        if (!Enum.IsDefined(McpLevel)) McpLevel = McpLevel.Nothing;
        // The old on switch is kept in step with the level, for readers that know only the switch.
        McpEnabled = McpLevel > McpLevel.Nothing;
        // Non-finite values take the default, since a clamp would pass NaN through; finite ones
        // are held to the ranges the tab contexts and controls use.
        IndicatorSpacing = float.IsFinite(IndicatorSpacing) ? Math.Clamp(IndicatorSpacing, 0f, 32f) : 4f;
        EventDurationSeconds = float.IsFinite(EventDurationSeconds) ? Math.Clamp(EventDurationSeconds, .1f, 5f) : 1f;
        AncestorDelaySeconds = float.IsFinite(AncestorDelaySeconds) ? Math.Clamp(AncestorDelaySeconds, 0f, .5f) : .08f;
        ActivityStrength = float.IsFinite(ActivityStrength) ? Math.Clamp(ActivityStrength, 0f, 3f) : 1.2f;
        TrailSeconds = float.IsFinite(TrailSeconds) ? TrailSeconds : .65f;
        UiScale = float.IsFinite(UiScale) ? Math.Clamp(UiScale, .75f, 2f) : 1f;
        HeatWindowSeconds = HeatWindowSeconds is 10 or 60 or 300 ? HeatWindowSeconds : 60;
        // Version 6 and earlier stored Unlimited, 0, as the default; it becomes 60 FPS once.
        if (Version < 7 && FrameRateLimit == 0) FrameRateLimit = 60;
        FrameRateLimit = Math.Clamp(FrameRateLimit, 0, 1000);
        FilesTintIntensity = Math.Clamp(FilesTintIntensity, 10, 300);
        // Network monitoring needed a consent of its own before version 9; that consent is retired,
        // so the session turns network monitoring on once for such a file.
        if (Version < 9) NetworkConsentRetired = true;
        WorkspaceShortcut ??= "Win+S";
        UpdateChannel ??= "stable";
        // The panel order keeps each known panel once, in its saved order, and then every one it lacks.
        string[] panels = ["disk", "processes", "network", "inspector", "activity", "performance"];
        PanelOrder = (PanelOrder ?? []).Where(panels.Contains).Concat(panels).Distinct(StringComparer.Ordinal).ToArray();
        CollapsedPanels ??= new(StringComparer.Ordinal);
        Investigation = (Investigation ?? new()).Normalize();
        DockWorkspace ??= new();
        DockWorkspace.Normalize();
        FilesDefaults = NormalizedDefaults(FilesDefaults);
        FilesColumnsShown = FilesColumnSet.Normalize(FilesColumnsShown);
        FolderViews = global::BrariVo.FolderViews.Normalize(FolderViews);
        FolderUse = global::BrariVo.FolderUse.Normalize(FolderUse, DateTime.UtcNow);
        RecentFileFolders = FolderPlaces.Normalize(RecentFileFolders);
        Favourites ??= new();
        Favourites.Normalize();
        // Before version 16 favourites were a plain list of folders; they join the library once, in
        // their order. From then on the list only mirrors the library's top-level folders.
        if (Version < 16)
            foreach (var folder in FolderPlaces.Normalize(FavouriteFolders ?? []))
                Favourites.Add(FavouriteLibrary.Root, folder, true);
        FavouriteFolders = Favourites.RootFolders;
        SharedValues = (SharedValues ?? []).Where(v => v is not null).ToList();

        Workspaces = (Workspaces ?? []).Where(t => t is not null).ToList();
        Windows = (Windows ?? []).Where(w => w is not null).ToList();
        SeedMainWindow();

        var tabs = AllTabs().ToList();
        // Version 2 kept the map layout and the view preferences for the whole app; each tab and
        // its map start from them.
        if (Version < 3)
            foreach (var tab in tabs)
                if (tab.MapPanel is { } map) map.View = FilesystemView;
        var seed = Version < 3 ? TabContext.FromLegacy(this) : null;
        foreach (var tab in tabs) WorkspaceLayout.Normalize(tab, seed);
        // Version 4 bound panels to shared values; each tab now holds its own subject.
        if (Version < 5) PanelInputs.Retire(SharedValues, tabs);
        // Before version 7 a tab's search filtered its map.
        if (Version < 7)
            foreach (var tab in tabs) WorkspaceLayout.AdoptTabFilter(tab);
        // Before version 11 a List followed the tab's program; it now shows every program.
        if (Version < 11)
            foreach (var panel in tabs.SelectMany(t => t.Panels).Where(p => p.Kind == PanelKind.List))
            { panel.FollowTab = false; panel.Target = null; }

        Workspaces = Workspaces.DistinctBy(t => t.Id, StringComparer.Ordinal).ToList();
        Windows = WorkspaceWindowRecord.Normalize(Windows, Workspaces);
        // Only one main window is remembered: an open one wins, and a closed one never holds a tab
        // an open window holds.
        if (Windows.Any(w => w.Main)) LastMainWindow = null;
        else if (LastMainWindow is { } last)
        {
            var open = Windows.SelectMany(w => w.Workspaces).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
            last.Workspaces = (last.Workspaces ?? []).Where(t => t is not null && !open.Contains(t.Id)).ToList();
            LastMainWindow = WorkspaceWindowRecord.Normalize([last], Workspaces).FirstOrDefault();
        }
        // Windows are settled first, so their copies keep the names the saved rows had.
        if (Version < 29) MigrateBuiltInWorkspaces();
        // Version 30 widens the Files Size column that earlier versions saved too narrow.
        if (Version < 30)
        {
            FilesDefaults = FilesDefaults with { Columns = WidenSizeColumn(FilesDefaults.Columns) };
            foreach (var panel in AllTabs().SelectMany(t => t.Panels).Where(p => p.Kind == PanelKind.Files))
                panel.FilesColumns = WidenSizeColumn(panel.FilesColumns);
        }
        LauncherHidden = LauncherList.NormalizeHidden(LauncherHidden, Workspaces.Select(t => t.Id));
        ActiveWorkspace = Math.Clamp(ActiveWorkspace, 0, Math.Max(0, Workspaces.Count - 1));
        Version = CurrentVersion;
    }

    /// <summary>
    /// Fresh settings, and settings from before windows held tabs (version 13 and earlier), get one
    /// main window: copies of the saved workspaces, each linked to its row, or else the default
    /// tabs with the one that matches the old instrument showing. Settings that were read never
    /// seed a window again, so closing every window stays closed.
    /// </summary>
    private void SeedMainWindow()
    {
        if ((Version < 14 || seedInitialWindow) && Windows.Count == 0 && LastMainWindow is null)
        {
            var main = new WorkspaceWindowRecord { Main = true };
            if (Version < 14 && Workspaces.Count > 0)
            {
                main.Workspaces = Workspaces.Select(WorkspaceLayout.Clone).ToList();
                foreach (var tab in main.Workspaces) main.Sources[tab.Id] = tab.Id;
                main.ActiveWorkspace = ActiveWorkspace;
            }
            else
            {
                main.Workspaces = WorkspaceLayout.Defaults();
                var template = Tool switch
                {
                    InstrumentTool.Space => "Disk",
                    InstrumentTool.Processes or InstrumentTool.Watch => "Programs",
                    InstrumentTool.Network => "Network",
                    _ => "Activity",
                };
                main.ActiveWorkspace = Math.Max(0, main.Workspaces.FindIndex(t => t.Template == template));
            }
            main.SyncTabs();
            Windows.Add(main);
        }
        seedInitialWindow = false;
    }

    /// <summary>Every tab the settings hold: the saved rows, the open windows' and the closed main window's.</summary>
    private IEnumerable<WorkspaceTab> AllTabs() =>
        Workspaces
            .Concat(Windows.SelectMany(w => w.Workspaces ?? []))
            .Concat(LastMainWindow?.Workspaces ?? [])
            .Where(t => t is not null);

    private static FilesViewDefaults NormalizedDefaults(FilesViewDefaults? defaults)
    {
        var d = defaults ?? new(-1, false, "", true, 184f, FilesViewMode.List, -1);
        var columns = FilesViewDefaults.WithoutVisible(d.Columns ?? "");
        // The step decides the mode, as it does for a pane.
        int step = FileViewGeometry.Normalize(d.ItemViewStep, Enum.IsDefined(d.ViewMode) ? d.ViewMode : FilesViewMode.List);
        return d with
        {
            Sort = d.Sort is >= -1 and < FilesColumnSet.Count ? d.Sort : -1,
            Columns = FilesViewDefaults.ValidColumns(columns, FilesColumnSet.Count) ? columns : "",
            TreeWidth = float.IsFinite(d.TreeWidth) ? Math.Clamp(d.TreeWidth, 0f, 800f) : 184f,
            ItemViewStep = step,
            ViewMode = step < 3 ? FilesViewMode.List : FilesViewMode.Tiles,
        };
    }

    /// <summary>
    /// A Files column layout whose Size column (column 1) is at least <see cref="SizeColumnWidth"/>
    /// wide, at the layout's own reference scale where it has one.
    /// </summary>
    private static string WidenSizeColumn(string columns)
    {
        if (string.IsNullOrEmpty(columns)) return columns ?? "";
        var lines = columns.Split('\n');
        float scale = lines.Where(l => l.StartsWith("RefScale=", StringComparison.Ordinal))
            .Select(l => float.TryParse(l["RefScale=".Length..].TrimEnd('\r'), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0 ? s / ReferenceFontSize : 0f)
            .FirstOrDefault(s => s > 0);
        int wanted = (int)MathF.Round(SizeColumnWidth * (scale > 0 ? scale : 1f));
        for (int i = 0; i < lines.Length; i++)
            if (SizeColumnLine.IsMatch(lines[i]))
                lines[i] = WidthField.Replace(lines[i], m =>
                    float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var width) && width < wanted
                        ? "Width=" + wanted.ToString(CultureInfo.InvariantCulture) : m.Value);
        return string.Join("\n", lines);
    }
}
