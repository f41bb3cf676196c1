/*
 * Holds the user's preferences as public properties with defaults, read from and written to
 * settings.json inside a given runtime folder. Load deserializes case-insensitively, patches
 * values that older files lack by checking the raw JSON for property names, then normalizes. When
 * the file is missing, unreadable or malformed, Load falls back to a normalized default instance.
 * Save normalizes, writes a temporary file and moves it over the real one. Copy gives an
 * independent instance to edit, and MigrateBuiltInWorkspaces retires stored rows that only
 * duplicate a built-in workspace template.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>Preferences that survive process restarts.</summary>
public sealed partial class UserSettings
{
    /// <summary>
    /// New instances start at this version; Load sets Version to 1 for a file that has no Version
    /// property.
    /// </summary>
    public const int CurrentVersion = 30;

    public int Version { get; set; } = CurrentVersion;
    public string LastFolder { get; set; } = "";
    public string[] RecentFolders { get; set; } = [];
    public AreaMetric Metric { get; set; }
    public bool ShowProcesses { get; set; } = true;
    public bool AllProcesses { get; set; }
    public bool ProcessPathsOnly { get; set; }
    public FilesystemViewMode FilesystemView { get; set; }
    public bool ScreenSpaceIndicators { get; set; } = true;
    public ScreenIndicatorLayout IndicatorLayout { get; set; }
    public float IndicatorSpacing { get; set; } = 4f;
    public bool ShowMapText { get; set; } = true;
    public bool ShowFolderLabels { get; set; } = true;
    public bool ShowFileLabels { get; set; } = true;
    public bool ColorByKind { get; set; } = true;
    public ProcessGroupingMode ProcessGrouping { get; set; }
    public bool ShowProcessLabels { get; set; } = true;
    public bool ShowHiddenFiles { get; set; }
    public bool ShowNetworkLabels { get; set; } = true;
    public NetworkDisplayMode NetworkMode { get; set; }
    public bool ShowIndicatorCounts { get; set; } = true;
    public MapLabelMode MapLabelMode { get; set; }
    public bool ShowMapTooltips { get; set; } = true;
    public float ActivityStrength { get; set; } = 1.2f;
    public float TrailSeconds { get; set; } = 0.65f;
    public float EventDurationSeconds { get; set; } = 1f;
    public float AncestorDelaySeconds { get; set; } = 0.08f;
    public bool ReduceMotion { get; set; }
    public float UiScale { get; set; } = 1f;
    public bool GraphControlsOnHover { get; set; } = true;
    public int FrameRateLimit { get; set; } = 60;
    public ProcessMetric ProcessMetric { get; set; } = ProcessMetric.Overview;
    public InstrumentTool Tool { get; set; } = InstrumentTool.Activity;
    public int HeatWindowSeconds { get; set; } = 60;

    public List<WorkspaceTab> Workspaces { get; set; } = [];
    public int ActiveWorkspace { get; set; }

    public List<WorkspaceWindowRecord> Windows { get; set; } = [];
    public WorkspaceWindowRecord? LastMainWindow { get; set; }
    public string WorkspaceShortcut { get; set; } = "Win+S";
    public bool WorkspaceShortcutEnabled { get; set; } = true;
    public string[] LauncherHidden { get; set; } = [];
    public FilesViewDefaults FilesDefaults { get; set; } = new(-1, false, "", true, 184f, FilesViewMode.List, -1);
    public string[] FilesColumnsShown { get; set; } = FilesColumnSet.DefaultShown.ToArray();
    public bool RememberFolderViews { get; set; } = true;
    public List<FolderViewEntry> FolderViews { get; set; } = [];
    public bool CountFolderUse { get; set; } = true;
    public List<FolderUseEntry> FolderUse { get; set; } = [];
    public DateTime? FolderUseSinceUtc { get; set; }
    public bool PreviewSelectedImages { get; set; }
    public int FilesTintIntensity { get; set; } = 100;
    public string[] FavouriteFolders { get; set; } = [];
    public FavouriteLibrary Favourites { get; set; } = new();
    public string[] RecentFileFolders { get; set; } = [];

    public bool UsageStatistics { get; set; }

    public bool McpEnabled { get; set; }

    public McpLevel McpLevel { get; set; }

    /// <summary>
    /// Kept out of settings.json, so it is never read from or written to the file.
    /// </summary>
    [JsonIgnore]
    internal bool NetworkConsentRetired { get; private set; }

    public bool McpAsks { get; set; } = true;

    public List<SharedValue> SharedValues { get; set; } = [];

    public int FirstRunVersion { get; set; }

    public InvestigationPreferences Investigation { get; set; } = new();
    public DockWorkspaceSettings DockWorkspace { get; set; } = new();
    public string[] PanelOrder { get; set; } = ["disk", "processes", "network", "inspector", "activity", "performance"];
    /// <summary>
    /// Panel names match exactly by case; Copy builds its set with the same ordinal comparer.
    /// </summary>
    public HashSet<string> CollapsedPanels { get; set; } = new(StringComparer.Ordinal) { "performance" };

    public bool CheckForUpdates { get; set; } = true;
    public string UpdateChannel { get; set; } = "stable";
    /// <summary>
    /// Stays true only for instances that were not read from a file; Load clears it once
    /// deserialization succeeds.
    /// </summary>
    private bool seedInitialWindow = true;

    /// <summary>A copy that keeps every scalar while giving each collection and nested
    /// object its own copy.</summary>
    internal UserSettings Copy()
    {
        // MemberwiseClone copies every field, including seedInitialWindow, but shares reference
        // members; the lines below replace each shared collection or nested object so edits to the
        // copy do not reach this instance.
        var copy = (UserSettings)MemberwiseClone();
        copy.PanelOrder = [.. PanelOrder];
        copy.RecentFolders = [.. RecentFolders];
        copy.CollapsedPanels = new HashSet<string>(CollapsedPanels, StringComparer.Ordinal);
        copy.Investigation = Investigation.Normalize();
        copy.DockWorkspace = DockWorkspace.Copy();
        copy.Workspaces = Workspaces.Select(WorkspaceLayout.Clone).ToList();
        copy.Windows = Windows.Select(w => w.Copy()).ToList();
        copy.LastMainWindow = LastMainWindow?.Copy();
        copy.FilesDefaults = FilesDefaults with { };
        copy.FilesColumnsShown = [.. FilesColumnsShown];
        copy.FolderViews = [.. FolderViews.Select(v => v.Copy())];
        copy.FolderUse = FolderUse.Select(v => v.Copy()).ToList();
        copy.FavouriteFolders = [.. FavouriteFolders];
        copy.Favourites = Favourites.Copy();
        copy.RecentFileFolders = [.. RecentFileFolders];
        // The ?? [] turns a null array into an empty one rather than failing in the spread.
        copy.LauncherHidden = [.. LauncherHidden ?? []];
        copy.SharedValues = SharedValues.Select(v => v.Copy()).ToList();
        return copy;
    }

    public static UserSettings Load(string runtime)
    {
        try
        {
            var text = File.ReadAllText(Path.Combine(runtime, "settings.json"));
            // Case-insensitive matching means a file written as "lastfolder" or "LastFolder" fills
            // the same property.
            var settings = JsonSerializer.Deserialize<UserSettings>(text, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (settings is null)
            {
                var empty = new UserSettings(); empty.Normalize(); return empty;
            }
            // The JSON is parsed a second time because the deserialized object cannot tell a
            // property absent from the file from one left at its default.
            settings.seedInitialWindow = false;
            using var json = JsonDocument.Parse(text);
            // Without this, a file lacking Version would keep the initializer's value of 30 and
            // read as current.
            if (!json.RootElement.EnumerateObject().Any(p => p.Name.Equals("Version", StringComparison.OrdinalIgnoreCase))) settings.Version = 1;
            // A file from before levels holds only the on switch, which reads as Read, as the MCP
            // process reads it.
            if (settings.McpEnabled && !json.RootElement.EnumerateObject().Any(p => p.Name.Equals(nameof(McpLevel), StringComparison.OrdinalIgnoreCase))) settings.McpLevel = McpLevel.Read;
            settings.Normalize();
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            var empty = new UserSettings(); empty.Normalize(); return empty;
        }
    }

    public void Save(string runtime)
    {
        Normalize();
        Directory.CreateDirectory(runtime);
        var path = Path.Combine(runtime, "settings.json");
        var temp = path + ".tmp";
        // Writing to the .tmp file first leaves the existing settings.json intact if serialization
        // or the write fails partway.
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Overwriting replaces the old file whole; failures here and above are not caught and
        // reach the caller.
        File.Move(temp, path, true);
    }

    /// <summary>A stored row named after a built-in workspace is dropped while it is still
    /// an unmodified copy of its template, and every window lets go of it. A modified row
    /// stays as a personal save under a marked name.</summary>
    private void MigrateBuiltInWorkspaces()
    {
        // Iterates a snapshot because rows are removed from Workspaces inside the loop.
        foreach (var saved in Workspaces.ToArray())
        {
            // Only rows still carrying an automatic name are candidates; renamed rows are the
            // user's own.
            if (!saved.AutoName) continue;
            // Both the template and the name, compared case-insensitively, must match a built-in
            // entry.
            if (!BuiltInWorkspaces.All.Any(e => e.Template == saved.Template && e.Name.Equals(saved.Name, StringComparison.OrdinalIgnoreCase))) continue;

            var template = WorkspaceLayout.CreateTab(saved.Template);
            var live = saved.Panels.Select(p => (p.Kind, p.ListOf));
            // A row counts as untouched when its panel kinds and list modes match the template's
            // in order, or when it is a Files row with exactly two Programs file lists and a
            // selection details panel.
            var untouched =
                saved.Template == "Files"
                  && saved.Panels is [{ Kind: PanelKind.Files, ListOf: ListMode.Programs }, { Kind: PanelKind.Files, ListOf: ListMode.Programs },
                                      { Kind: PanelKind.Details, ListOf: ListMode.Programs, DetailsOf: DetailsMode.Selection }]
                   || live.SequenceEqual(template.Panels.Select(p => (p.Kind, p.ListOf)));
            if (!untouched)
            {
                // For example, "Files" becomes "Files (saved)"; clearing AutoName keeps later
                // passes from touching it again.
                saved.Name += " (saved)";
                saved.AutoName = false;
                continue;
            }

            // Windows drop the removed row's Id as a source, so none of them keeps referring to
            // it.
            Workspaces.Remove(saved);
            foreach (var w in Windows) w.RemoveSource(saved.Id);
            LastMainWindow?.RemoveSource(saved.Id);
        }
    }
}
