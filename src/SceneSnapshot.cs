/*
 * Carries one scene's state as a positional record: a revision, GPU instance and line arrays,
 * items, root and focus strings, record count and layout time, plus optional streams and view
 * settings that default when omitted.
 */
using System.Buffers;
using System.Buffers.Binary;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace BrariVo;

/// <summary>
/// Record equality compares these arrays by reference, so two snapshots holding equal contents in
/// separate arrays are unequal; omitted optionals are null except event duration 1 second, ancestor
/// delay 0.08 seconds and the DiskMap view.
/// </summary>
public sealed record SceneSnapshot(long Revision, GpuInstance[] Instances, SceneLine[] Lines,
  SceneItem[] Items, string Root, string Focus, long TotalRecords, double LayoutMilliseconds,
  SceneGroup[]? Groups=null,EntityRelationship[]? Relationships=null,
  EntityMeasurement[]? Measurements=null,EntityChange[]? Changes=null,
  SceneActivity[]? ActivityObservations=null,GpuActivity[]? ActivityInstances=null,
  float EventDurationSeconds=1,float AncestorDelaySeconds=.08f,DateTime? EventVisualUtc=null,
  SceneLineBinding[]? LineBindings=null,
  FilesystemViewMode FilesystemView=FilesystemViewMode.DiskMap,
  string[]? ExplorationDemand=null,
  SceneItem? FocusItem=null,
  ExplorationViewStatus? ExplorationView=null,
  LensLegend? Legend=null,
  MapFindings? Findings=null,
  SceneBounds? FocusFrame=null)
{
  // Filters and tests narrow a copy made with `with` in place, so these streams are settable.
  public SceneItem[] Items { get; set; } = Items;
  /// <summary>
  /// Each redeclared property starts from its same-named parameter, so an omitted stream stays
  /// null.
  /// </summary>
  public SceneGroup[]? Groups { get; set; } = Groups;
  public EntityRelationship[]? Relationships { get; set; } = Relationships;
  public EntityMeasurement[]? Measurements { get; set; } = Measurements;
  public EntityChange[]? Changes { get; set; } = Changes;
  public SceneActivity[]? ActivityObservations { get; set; } = ActivityObservations;
  public GpuActivity[]? ActivityInstances { get; set; } = ActivityInstances;
  public SceneLineBinding[]? LineBindings { get; set; } = LineBindings;
}
