/*
 * Holds one tab's view state: where the map is focused, its navigation bookmarks, its filter and
 * followed application, and its display preferences. Normalize repairs a deserialized instance in
 * place by resetting undefined enums, clamping numbers, filtering bookmarks and group keys, and
 * dropping an unusable spectate target. Clone copies the two arrays so edits to either copy's
 * lists stay separate. Preferences starts from a clone and resets the location, selection and
 * investigation fields, keeping only display settings. FromLegacy builds an instance from an older
 * UserSettings record.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrariVo;

public sealed class TabContext
{
    public const int MaxBookmarks = 64;
    public const int MaxExpandedGroups = 64;

    public string Focus { get; set; } = "";
    public string SelectedKey { get; set; } = "";
    public NavigationBookmark[] Navigation { get; set; } = [];
    /// <summary>
    /// -1 means no current bookmark; Normalize keeps the value between -1 and the last bookmark
    /// index.
    /// </summary>
    public int NavigationIndex { get; set; } = -1;
    /// <summary>
    /// Not serialized, so a loaded context always starts unpaused with no pause time.
    /// </summary>
    [JsonIgnore] public bool Paused { get; set; }
    [JsonIgnore] public DateTime? PausedUtc { get; set; }

    public AreaMetric Metric { get; set; } = AreaMetric.Bytes;
    public MapLens Lens { get; set; } = MapLens.Size;
    public bool ShowProcesses { get; set; } = true;
    public bool AllProcesses { get; set; }
    public ProcessMetric ProcessMetric { get; set; } = ProcessMetric.Overview;
    public NetworkDisplayMode NetworkMode { get; set; } = NetworkDisplayMode.BusiestAndSelected;
    public ProcessGroupingMode ProcessGrouping { get; set; } = ProcessGroupingMode.Automatic;
    public string[] ExpandedProcessGroups { get; set; } = [];
    public int HeatWindowSeconds { get; set; } = 60;
    public float EventDurationSeconds { get; set; } = 1f;
    public float AncestorDelaySeconds { get; set; } = .08f;
    public float ActivityStrength { get; set; } = 1.2f;
    public bool ScreenSpaceIndicators { get; set; } = true;
    public ScreenIndicatorLayout IndicatorLayout { get; set; } = ScreenIndicatorLayout.Grid;
    public float IndicatorSpacing { get; set; } = 4f;
    public bool ShowMapText { get; set; } = true;
    public bool ShowFolderLabels { get; set; } = true;
    public bool ShowFileLabels { get; set; } = true;
    public bool ShowProcessLabels { get; set; } = true;
    public bool ShowNetworkLabels { get; set; } = true;
    public bool ShowIndicatorCounts { get; set; } = true;
    public bool ShowMapTooltips { get; set; } = true;
    public MapLabelMode MapLabelMode { get; set; } = MapLabelMode.Automatic;
    public SpectateTarget? Spectate { get; set; }
    public FilterQuery Query { get; set; } = new();
    public FollowFileMode FollowFiles { get; set; } = FollowFileMode.All;

    public void Normalize()
    {
        Focus ??= "";
        SelectedKey ??= "";
        // A bookmark survives only with a defined view, a non-empty root and focus, a focus under
        // that root, and finite position, scale and angles; the last MaxBookmarks survivors are
        // kept, each with its view normalized.
        Navigation = (Navigation ?? [])
            .Where(n => n is not null && Enum.IsDefined(n.FilesystemView)
                && !string.IsNullOrEmpty(n.Root) && !string.IsNullOrEmpty(n.Focus)
                && Paths.Under(n.Focus, n.Root)
                && float.IsFinite(n.X) && float.IsFinite(n.Y) && float.IsFinite(n.Z)
                && float.IsFinite(n.Scale) && float.IsFinite(n.Azimuth)
                && float.IsFinite(n.Elevation))
            .TakeLast(MaxBookmarks).Select(n => n.NormalizeView()).ToArray();
        // Example: 70 valid bookmarks with index 100 leave 64 bookmarks and index 63. With no
        // bookmarks the range is -1 to -1, so the index becomes -1; the upper bound is never below
        // -1, so the bounds stay ordered.
        NavigationIndex = Math.Clamp(NavigationIndex, -1, Navigation.Length - 1);
        if (!Enum.IsDefined(Metric)) Metric = AreaMetric.Bytes;
        if (!Enum.IsDefined(Lens)) Lens = MapLens.Size;
        if (!Enum.IsDefined(ProcessMetric)) ProcessMetric = ProcessMetric.Overview;
        if (!Enum.IsDefined(NetworkMode)) NetworkMode = NetworkDisplayMode.BusiestAndSelected;
        if (!Enum.IsDefined(ProcessGrouping)) ProcessGrouping = ProcessGroupingMode.Automatic;
        if (!Enum.IsDefined(IndicatorLayout)) IndicatorLayout = ScreenIndicatorLayout.Grid;
        if (!Enum.IsDefined(MapLabelMode)) MapLabelMode = MapLabelMode.Automatic;
        if (!Enum.IsDefined(FollowFiles)) FollowFiles = FollowFileMode.All;
        // Duplicates are removed before the cap, so up to 64 distinct keys remain, compared
        // ordinally.
        ExpandedProcessGroups = (ExpandedProcessGroups ?? [])
            .Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal)
            .Take(MaxExpandedGroups).ToArray();
        // Only 10, 60 and 300 seconds are accepted; any other value, such as 30, becomes 60.
        HeatWindowSeconds = HeatWindowSeconds is 10 or 60 or 300 ? HeatWindowSeconds : 60;
        // NaN or infinity falls back to the default, while a finite value is clamped instead, so 9
        // becomes 5 and .01 becomes .1.
        EventDurationSeconds = float.IsFinite(EventDurationSeconds)
            ? Math.Clamp(EventDurationSeconds, .1f, 5f) : 1f;
        AncestorDelaySeconds = float.IsFinite(AncestorDelaySeconds)
            ? Math.Clamp(AncestorDelaySeconds, 0f, .5f) : .08f;
        ActivityStrength = float.IsFinite(ActivityStrength)
            ? Math.Clamp(ActivityStrength, 0f, 3f) : 1.2f;
        IndicatorSpacing = float.IsFinite(IndicatorSpacing)
            ? Math.Clamp(IndicatorSpacing, 0f, 32f) : 4f;
        Query = (Query ?? new FilterQuery()).Normalize();
        // The target is kept only if its Identity is non-null and non-empty and its Kind is
        // defined; otherwise the tab follows nothing.
        Spectate = Spectate is { Identity.Length: > 0 } spectate
                && Enum.IsDefined(spectate.Kind) ? spectate : null;
        // A pause needs its start time, so Paused without PausedUtc is cleared.
        if (Paused && PausedUtc is null) Paused = false;
    }

    public TabContext Clone()
    {
        // The shallow copy shares Query, Spectate and the bookmark objects with the original; only
        // the two arrays are replaced below.
        var copy = (TabContext)MemberwiseClone();
        copy.Navigation = (NavigationBookmark[])Navigation.Clone();
        copy.ExpandedProcessGroups = (string[])ExpandedProcessGroups.Clone();
        return copy;
    }

    public TabContext Preferences()
    {
        // Everything not reset below (metric, lens, labels, indicator and timing settings) carries
        // over unchanged.
        var copy = Clone();
        copy.Focus = "";
        copy.SelectedKey = "";
        copy.Navigation = [];
        copy.NavigationIndex = -1;
        copy.Paused = false;
        copy.PausedUtc = null;
        copy.ExpandedProcessGroups = [];
        copy.Query = new FilterQuery();
        copy.Spectate = null;
        copy.FollowFiles = FollowFileMode.All;
        return copy;
    }

    /// <summary>
    /// Display settings come from the top level of settings, while Query, Spectate and FollowFiles
    /// come from settings.Investigation. Lens and ExpandedProcessGroups keep their defaults, and
    /// nothing here calls Normalize.
    /// </summary>
    public static TabContext FromLegacy(UserSettings settings)
        => new()
        {
            Metric = settings.Metric,
            ShowProcesses = settings.ShowProcesses,
            AllProcesses = settings.AllProcesses,
            ProcessMetric = settings.ProcessMetric,
            NetworkMode = settings.NetworkMode,
            ProcessGrouping = settings.ProcessGrouping,
            HeatWindowSeconds = settings.HeatWindowSeconds,
            EventDurationSeconds = settings.EventDurationSeconds,
            AncestorDelaySeconds = settings.AncestorDelaySeconds,
            ActivityStrength = settings.ActivityStrength,
            ScreenSpaceIndicators = settings.ScreenSpaceIndicators,
            IndicatorLayout = settings.IndicatorLayout,
            IndicatorSpacing = settings.IndicatorSpacing,
            ShowMapText = settings.ShowMapText,
            ShowFolderLabels = settings.ShowFolderLabels,
            ShowFileLabels = settings.ShowFileLabels,
            ShowProcessLabels = settings.ShowProcessLabels,
            ShowNetworkLabels = settings.ShowNetworkLabels,
            ShowIndicatorCounts = settings.ShowIndicatorCounts,
            ShowMapTooltips = settings.ShowMapTooltips,
            MapLabelMode = settings.MapLabelMode,
            Query = settings.Investigation.Query,
            Spectate = settings.Investigation.Spectate,
            FollowFiles = settings.Investigation.FollowFiles
        };
}
