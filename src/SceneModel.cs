
/*
 * Immutable records carry a scene's lens legend, map findings, groups and view settings.
 * SceneOptions gathers the display settings with their defaults. Its SameView method compares two
 * option sets field by field so a caller can redraw a built scene instead of rebuilding it.
 * Expanded groups compare as sets, while SpectatedProcessKeys, the only settable property, is left
 * out of that comparison.
 */
namespace BrariVo;

public sealed record LensLegend(MapLens Lens, LensEntry[] Entries, bool Partial);

public sealed record MapFindings(long OldBytes, long OldFiles, bool Partial);

public sealed record SceneGroup(string Key, string Label, string[] MemberKeys, bool Expanded);
/// <summary>
/// The record's generated Equals would compare the HashSet by reference, so two equal group sets
/// held in separate instances would differ. For that reason SameView uses SetEquals for this field.
/// </summary>
public sealed record SceneOptions
{
    public FilesystemViewMode FilesystemView { get; init; }
    public bool ExplorationPaused { get; init; }
    public AreaMetric Metric { get; init; } = AreaMetric.Bytes;
    public bool AllProcesses { get; init; }
    /// <summary>
    /// A change to this window makes SameView report a new view.
    /// </summary>
    public int HeatWindowSeconds { get; init; } = 60;
    public bool ShowProcesses { get; init; } = true;
    public ProcessMetric ProcessMetric { get; init; } = ProcessMetric.Overview;
    public NetworkDisplayMode NetworkMode { get; init; }
    public ProcessGroupingMode ProcessGrouping { get; init; } = ProcessGroupingMode.Automatic;
    // Sets of process keys, compared without regard to order.
    public HashSet<string> ExpandedProcessGroups { get; init; } = new(StringComparer.Ordinal);
    public IReadOnlySet<string> SpectatedProcessKeys { get; set; } = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Both durations compare with exact float equality in SameView, so 1f and 1.0000001f count as
    /// different views.
    /// </summary>
    public float EventDurationSeconds { get; init; } = 1f;
    public float AncestorDelaySeconds { get; init; } = 0.08f;
    public string? HoveredKey { get; init; }
    public string? HoveredPath { get; init; }
    public MapLens Lens { get; init; }
    /// <summary>
    /// The lens colour shown alone, every other one dimmed; null shows every colour.
    /// </summary>
    public int? LensIsolate { get; init; }

    /// <summary>True when two option sets describe the same view, so a
    /// previously built scene can be redrawn instead of rebuilt.</summary>
    public static bool SameView(SceneOptions a, SceneOptions b) =>
        a.FilesystemView == b.FilesystemView
        && a.ExplorationPaused == b.ExplorationPaused
        && a.Metric == b.Metric
        && a.AllProcesses == b.AllProcesses
        && a.HeatWindowSeconds == b.HeatWindowSeconds
        && a.ShowProcesses == b.ShowProcesses
        && a.ProcessMetric == b.ProcessMetric
        && a.NetworkMode == b.NetworkMode
        && a.ProcessGrouping == b.ProcessGrouping
        && a.EventDurationSeconds == b.EventDurationSeconds
        && a.AncestorDelaySeconds == b.AncestorDelaySeconds
        && a.HoveredKey == b.HoveredKey
        && a.HoveredPath == b.HoveredPath
        && a.Lens == b.Lens
        && a.LensIsolate == b.LensIsolate
        && a.ExpandedProcessGroups.SetEquals(b.ExpandedProcessGroups);
}
