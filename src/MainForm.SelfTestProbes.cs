/*
 * Holds the state and checks for the form's self-test. Each nested class keeps fields that a test
 * step assigns, plus predicates that read the form's session, scene, UI and persisted tabs. The
 * test polls these predicates until they report the expected condition. SelfTestState is shared:
 * other probes reach the form, fixture and hot panel through their state field. Many predicates
 * create their filter delegate on first use and keep it in a field, so repeated polling reuses one
 * delegate. MenuCheck records each check and throws on the first failure, and it feeds mouse input
 * through the form's handlers with frame waits between steps.
 */
using System.Drawing;
using System.IO.Compression;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class MainForm : Form
{
 /// <summary>
 /// Checks that an item's drawn indicator sits near its item's projected position; owner supplies
 /// the cluster and the projection, and scale sizes the distance limit.
 /// </summary>
 private sealed class IndicatorProbe
 {
  public float scale;
  public MainForm.IndicatorExercise owner;
  public Func<SceneItem, bool> nearFilter;
  public IndicatorProbe()
  {
  }

  /// <summary>
  /// Finds the cluster item with the same key using Single, which throws unless exactly one
  /// matches, then projects its center to the canvas. The limit is 96 scaled plus a small
  /// tolerance: at scale 1.5 it is 144.02. Assumes the item has an indicator center.
  /// </summary>
  internal bool IsNearAnchor(SceneItem i) => Vector2.Distance(i.IndicatorCenter.Value, this.owner.projection.ToCanvas(MainForm.ItemCenter(Enumerable.Single(this.owner.cluster.Items, s => s.Key == i.Key)))) <= 96f * this.scale + 0.02f;
 }

 /// <summary>
 /// Layout checks over the indicators currently shown; the scale comes from probe and the line data
 /// comes from probe.owner.
 /// </summary>
 private sealed class LayoutProbe
 {
  /// <summary>
  /// Minimum spacing in unscaled units; it is multiplied by probe.scale before use.
  /// </summary>
  public float gap;
  public SceneItem[] shown;
  public Bitmap packed;
  public Bitmap floor;
  /// <summary>
  /// Item lookup by key for line endpoints; the indexer throws if a binding names a key that is not
  /// present.
  /// </summary>
  public Dictionary<string, SceneItem> items;
  public MainForm.IndicatorProbe probe;
  public LayoutProbe()
  {
  }

  /// <summary>
  /// True when this item's scaled bounds are at least gap times scale away from every other shown
  /// item. Items with the same key are skipped, and an empty shown array gives true.
  /// </summary>
  internal bool IsSeparated(SceneItem a) => Enumerable.All(this.shown, b => a.Key == b.Key || MainForm.AreSeparated(MainForm.IndicatorBounds(a, this.probe.scale), MainForm.IndicatorBounds(b, this.probe.scale), this.gap * this.probe.scale));

  /// <summary>
  /// Smallest scaled bounds distance to any other shown item. With no other item the sequence is
  /// empty and Min throws.
  /// </summary>
  internal float NearestGap(SceneItem a) => Enumerable.Min<SceneItem>(Enumerable.Where(this.shown, b => b.Key != a.Key), new Func<SceneItem, float>(b => MainForm.RectDistance(MainForm.IndicatorBounds(a, this.probe.scale), MainForm.IndicatorBounds(b, this.probe.scale))));

  /// <summary>
  /// Samples a square of half-size (int)(5 × scale) around the indicator center, so scale 1.5 gives
  /// 7. The item counts as covered when the first value from ChangedExtent is positive.
  /// </summary>
  internal bool IsCovered(SceneItem i) => MainForm.ChangedExtent(this.packed, this.floor, i.IndicatorCenter.Value, (int)(5f * this.probe.scale)).Item1 > 0;

  /// <summary>
  /// Line index b.Index must refer to the same line in both the current scene and the cluster. End
  /// B must equal the cluster's B exactly, while end A need only fall within 0.0001 of its item's
  /// center.
  /// </summary>
  internal bool KeepsLineEnd(SceneLineBinding b) => this.probe.owner.projection.current.scene.Lines[b.Index].B == this.probe.owner.cluster.Lines[b.Index].B && Vector3.Distance(this.probe.owner.projection.current.scene.Lines[b.Index].A, MainForm.ItemCenter(this.items[b.AKey])) < 0.0001f;

  /// <summary>
  /// Both ends must lie within 0.0001 of the centers of the items named by the binding.
  /// </summary>
  internal bool FollowsItems(SceneLineBinding b) => Vector3.Distance(this.probe.owner.projection.current.scene.Lines[b.Index].A, MainForm.ItemCenter(this.items[b.AKey])) < 0.0001f && Vector3.Distance(this.probe.owner.projection.current.scene.Lines[b.Index].B, MainForm.ItemCenter(this.items[b.BKey])) < 0.0001f;
 }

 /// <summary>
 /// Shared state for the self-test steps: values captured at one step and compared in later polls.
 /// </summary>
 private sealed class SelfTestState
 {
  public string fixture;
  public ProcessEntity ownProcess;
  public DiskEntry entry;
  public bool pickerOpened;
  public long processRevision;
  public SceneItem omit;
  public SceneItem keep;
  /// <summary>
  /// Item bounds keyed by item key, captured before a change; BoundsUnchanged compares items
  /// against them.
  /// </summary>
  public Dictionary<string, (Vector3 min, Vector3 max)> originalBounds;
  public SpectateTarget target;
  public WorkspaceTab dockTab;
  public PanelState hotPanel;
  public string busyFolder;
  public string several;
  public Vector2 menuHeader;
  public float cpuStoredAfter;
  public string originalMapFolder;
  public WorkspaceTab tabA;
  public WorkspaceTab tabB;
  public string second;
  public MainForm form;
  /// <summary>
  /// These delegate fields start null and are filled on first use, so each instance creates each
  /// delegate at most once.
  /// </summary>
  public Func<ProcessEntity, bool> ownProcessFilter;
  public Func<SceneItem, bool> keepFilter;
  public Func<SceneItem, bool> omitFilter;
  public Func<SceneItem, bool> omitPresentFilter;
  public Func<LayoutNode, bool> hotLeafFilter;
  public Func<string, bool> unsizedKeyFilter;
  public Func<ProgramColumn, bool> storedCpuFilter;
  public Func<PanelState, bool> storedPanelFilter;
  public Func<ProgramColumn, bool> storedCpuColumnFilter;
  public Func<PanelState, bool> hotPanelFilter;
  public Func<(string Folder, bool Loaded, bool Expanded), bool> busyRowFilter;
  public Func<WorkspaceTab, bool> otherTabFilter;
  public SelfTestState()
  {
  }

  internal bool MapIsLive()
  {
   // The phase is compared as the exact string "Live", and the map rectangle must also be visible.
   return this.form.session.Status.Phase == "Live" && this.form.scene?.Root == this.fixture && this.form.ui.MapRect.IsVisible;
  }

  internal bool OwnProcessSpectated()
  {
   SpectateSnapshot spectate = this.form.session.Investigation.Spectate;
   return spectate != null && Enumerable.Any(spectate.Instances, this.ownProcessFilter ?? (this.ownProcessFilter = new Func<ProcessEntity, bool>(this.IsOwnProcess)));
  }

  internal bool IsOwnProcess(ProcessEntity p) => p.Key == this.ownProcess.Key;

  internal bool InspectingEntry() => this.form.session.Investigation.Inspector?.File?.Id == this.entry.Id;

  /// <summary>
  /// Sets the flag whatever the argument is and returns null, so it can serve as a callback that
  /// returns a string.
  /// </summary>
  internal string MarkPickerOpened(bool opened)
  {
   this.pickerOpened = true;
   return null;
  }

  /// <summary>
  /// Needs a process snapshot revision strictly newer than the recorded one, plus a disk entry
  /// whose name matches exactly, case included.
  /// </summary>
  internal bool CollectedWhileFrozen() => this.form.session.ProcessSnapshot.Revision > this.processRevision && Enumerable.Any(this.form.session.DiskSnapshot.Entries, e => e.Name == "collected-while-frozen.bin");

  internal bool IsOmitted(SceneItem i) => i.Key == this.omit.Key;

  internal bool KeptWithoutOmitted() => this.form.scene != null && Enumerable.Any(this.form.scene.Items, this.keepFilter ?? (this.keepFilter = new Func<SceneItem, bool>(this.IsKept))) && !Enumerable.Any(this.form.scene.Items, this.omitFilter ?? (this.omitFilter = new Func<SceneItem, bool>(this.IsOmittedItem)));

  internal bool IsKept(SceneItem i) => i.Key == this.keep.Key;

  internal bool IsOmittedItem(SceneItem i) => i.Key == this.omit.Key;

  internal bool BoundsUnchanged(SceneItem i)
  {
   // Items with no recorded bounds count as unchanged.
   if (!this.originalBounds.TryGetValue(i.Key, out var bounds))
    return true;
   // Exact vector equality, with no tolerance.
   return bounds.min == i.Minimum && bounds.max == i.Maximum;
  }

  internal bool OmittedPresent() => this.form.scene != null && Enumerable.Any(this.form.scene.Items, this.omitPresentFilter ?? (this.omitPresentFilter = new Func<SceneItem, bool>(this.MatchesOmitted)));

  internal bool MatchesOmitted(SceneItem i) => i.Key == this.omit.Key;

  internal bool IsOmitTarget(SceneItem i) => i.Key == this.omit.Key;

  /// <summary>
  /// Matches a process item either by its own key or through MemberKeys, which covers items that
  /// contain several processes. Returns the first match in scene order, or null when there is no
  /// scene.
  /// </summary>
  internal SceneItem OwnProcessItem() => this.form.scene == null ? null : Enumerable.FirstOrDefault(this.form.scene.Items, i => i.IsProcess && (i.Key == this.ownProcess.Key || i.MemberKeys != null && Enumerable.Contains(i.MemberKeys, this.ownProcess.Key)));

  internal bool ContainsOwnProcess(SceneItem i) => i.IsProcess && (i.Key == this.ownProcess.Key || i.MemberKeys != null && Enumerable.Contains(i.MemberKeys, this.ownProcess.Key));

  internal bool HasOwnProcessItem()
  {
   return this.OwnProcessItem() != null;
  }

  /// <summary>
  /// The == true comparison turns a missing watch table into false.
  /// </summary>
  internal bool IsWatched() => this.form.session.Instruments.Watches?.ContainsKey(InstrumentProjector.WatchKey(this.target)) == true;

  internal bool DockHoldsHotPanel(WorkspaceTab t)
  {
   // The tab is matched by Id; any leaf of its layout may hold the hot panel.
   return t.Id == this.dockTab.Id && Enumerable.Any(t.Layout.Leaves(), this.hotLeafFilter ?? (this.hotLeafFilter = new Func<LayoutNode, bool>(this.LeafHoldsHotPanel)));
  }

  internal bool LeafHoldsHotPanel(LayoutNode l) => l.Panels.Contains(this.hotPanel.Id);

  internal bool HasPreparedRow() => this.form.ui.HasPreparedItemRow(this.busyFolder, this.hotPanel.Id);

  internal bool BusyFolderSelected()
  {
   // The pattern needs a non-null selection that is a directory. The path comparison ignores case.
   return this.form.ui.Selected is { IsDirectory: true } selected && selected.Path.Equals(this.busyFolder, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Focus is dereferenced directly and must be non-null. The tab.about.clear control must also be
  /// present.
  /// </summary>
  internal bool BusyFolderFocused() => this.form.session.Focus.Equals(this.busyFolder, StringComparison.OrdinalIgnoreCase) && this.form.ui.HasControl("tab.about.clear");

  /// <summary>
  /// For example, hot panel "p1" and key "cpu" give "programs.arrow.p1.cpu".
  /// </summary>
  internal string ArrowControl(string key) => "programs.arrow." + this.hotPanel.Id + "." + key;

  /// <summary>
  /// Queries the UI on every call, so each caller sees the rows as they are now.
  /// </summary>
  internal (string Key, int? Width, int Index)[] ProgramRows() => this.form.ui.ProgramRowsShown(this.hotPanel.Id);

  /// <summary>
  /// Counts rows with this key whose Width is set.
  /// </summary>
  internal int SizedRowCount(string key) => Enumerable.Count(this.ProgramRows(), r => r.Item1 == key && r.Item2.HasValue);

  /// <summary>
  /// Keeps rows accepted by RunsAsSeveral and takes their keys. It picks the first key that has no
  /// sized row and does have an arrow control. The result is stored in several even when it is
  /// null, and the method returns whether a key was found.
  /// </summary>
  internal bool FindUnsizedProgram() => (this.several = Enumerable.FirstOrDefault(Enumerable.Select(Enumerable.Where(this.ProgramRows(), MainForm.ExerciseLambdas.severalFilter ?? (MainForm.ExerciseLambdas.severalFilter = new Func<(string, int?, int), bool>(MainForm.ExerciseLambdas.Instance.RunsAsSeveral))), MainForm.ExerciseLambdas.severalKey ?? (MainForm.ExerciseLambdas.severalKey = new Func<(string, int?, int), string>(MainForm.ExerciseLambdas.Instance.SeveralKey))), this.unsizedKeyFilter ?? (this.unsizedKeyFilter = new Func<string, bool>(this.IsUnsizedWithArrow)))) != null;

  internal bool IsUnsizedWithArrow(string key) => this.SizedRowCount(key) == 0 && this.form.ui.HasControl(this.ArrowControl(key));

  /// <summary>
  /// Needs at least two sized rows for the chosen key.
  /// </summary>
  internal bool SeveralSized() => this.SizedRowCount(this.several) > 1;

  internal bool IsSeveralUnsized((string Key, int? Width, int Index) r) => r.Item1 == this.several && !r.Item2.HasValue;

  internal bool IsSeveralSized((string Key, int? Width, int Index) r) => r.Item1 == this.several && r.Item2.HasValue;

  internal bool NoSeveralSized() => this.SizedRowCount(this.several) == 0;

  internal bool ContainsMenuHeader(CanvasRect r) => r.Contains(this.menuHeader);

  internal bool CpuWidthStored()
  {
   // Flattens the persisted tabs into panels. True when the hot panel stores a cpu column whose
   // width equals cpuStoredAfter exactly, as a float.
   return Enumerable.Any(Enumerable.SelectMany(MainForm.PersistedTabs(this.form.runtime), MainForm.ExerciseLambdas.panelsForCpuWidth ?? (MainForm.ExerciseLambdas.panelsForCpuWidth = new Func<WorkspaceTab, IEnumerable<PanelState>>(MainForm.ExerciseLambdas.Instance.PanelsForCpuWidth))), this.storedPanelFilter ?? (this.storedPanelFilter = new Func<PanelState, bool>(this.PanelStoresCpuWidth)));
  }

  internal bool PanelStoresCpuWidth(PanelState p)
  {
   return p.Id == this.hotPanel.Id && Enumerable.Any(p.ProgramColumns, this.storedCpuFilter ?? (this.storedCpuFilter = new Func<ProgramColumn, bool>(this.IsStoredCpuColumn)));
  }

  internal bool IsStoredCpuColumn(ProgramColumn c) => c.Key == "cpu" && c.Width == this.cpuStoredAfter;

  /// <summary>
  /// Same cpu test as PanelStoresCpuWidth, plus at least one column accepted by IsHiddenColumn.
  /// </summary>
  internal bool PanelStoresCpuAndOther(PanelState p)
  {
   if (p.Id != this.hotPanel.Id)
    return false;
   if (!Enumerable.Any(p.ProgramColumns, this.storedCpuColumnFilter ?? (this.storedCpuColumnFilter = new Func<ProgramColumn, bool>(this.IsStoredCpuWidth))))
    return false;
   return Enumerable.Any(p.ProgramColumns, MainForm.ExerciseLambdas.hiddenColumnFilter ?? (MainForm.ExerciseLambdas.hiddenColumnFilter = new Func<ProgramColumn, bool>(MainForm.ExerciseLambdas.Instance.IsHiddenColumn)));
  }

  internal bool IsStoredCpuWidth(ProgramColumn c) => c.Key == "cpu" && c.Width == this.cpuStoredAfter;

  internal bool HotPanelsMatch()
  {
   // All over an empty selection is true, so this also passes when no persisted panel carries the
   // hot panel's Id.
   return Enumerable.All(Enumerable.Where(Enumerable.SelectMany(MainForm.PersistedTabs(this.form.runtime), MainForm.ExerciseLambdas.panelsForHotPanel ?? (MainForm.ExerciseLambdas.panelsForHotPanel = new Func<WorkspaceTab, IEnumerable<PanelState>>(MainForm.ExerciseLambdas.Instance.PanelsForHotPanel))), this.hotPanelFilter ?? (this.hotPanelFilter = new Func<PanelState, bool>(this.IsHotPanel))), MainForm.ExerciseLambdas.defaultColumnsFilter ?? (MainForm.ExerciseLambdas.defaultColumnsFilter = new Func<PanelState, bool>(MainForm.ExerciseLambdas.Instance.HasDefaultColumns)));
  }

  internal bool IsHotPanel(PanelState p) => p.Id == this.hotPanel.Id;

  internal bool HotPanelWithoutColumns(PanelState p) => p.Id == this.hotPanel.Id && p.ProgramColumns.Length == 0;

  /// <summary>
  /// True once more than one size tree row is shown.
  /// </summary>
  internal bool SizeTreeExpanded() => this.form.ui.SizeTreeRows(this.hotPanel.Id).Length > 1;

  internal bool BusyRowShown()
  {
   // The row folder is compared with ordinal ==, whereas FolderProbe compares folders ignoring
   // case.
   return this.form.session.Status.Root == this.originalMapFolder && !this.form.session.Opening && Enumerable.Any(this.form.ui.SizeTreeRows(this.hotPanel.Id), this.busyRowFilter ?? (this.busyRowFilter = new Func<(string Folder, bool Loaded, bool Expanded), bool>(this.IsBusyRow)));
  }

  internal bool IsBusyRow((string Folder, bool Loaded, bool Expanded) r) => r.Folder == this.busyFolder;

  internal bool MatchesBusyRow((string Folder, bool Loaded, bool Expanded) r) => r.Folder == this.busyFolder;

  internal bool OriginalMapOpen() => this.form.session.Status.Root == this.originalMapFolder && !this.form.session.Opening;

  internal bool OriginalMapSettled() => this.form.session.Status.Root == this.originalMapFolder && !this.form.session.Opening;

  internal bool ShowsFixture(WorkspaceTab t)
  {
   // The == true comparison makes a tab without a map panel count as false. The folder comparison
   // ignores case.
   return t.MapPanel?.Folder.Equals(this.fixture, StringComparison.OrdinalIgnoreCase) == true;
  }

  /// <summary>
  /// Compares by reference, not by Id, so an equal copy of tabA still counts as another tab.
  /// </summary>
  internal bool IsOtherTab(WorkspaceTab t) => !ReferenceEquals(t, this.tabA) && !ReferenceEquals(t, this.tabB);

  internal bool SecondLive()
  {
   return this.form.session.Status.Root == this.second && this.form.session.Status.Phase == "Live" && this.form.scene?.Root == this.second;
  }

  internal bool FixtureShown()
  {
   return this.form.session.Status.Root == this.fixture && this.form.scene?.Root == this.fixture;
  }

  internal bool SecondShowsOther()
  {
   // The case-insensitive suffix test also accepts a path such as x\another.bin.
   return this.form.session.Status.Root == this.second && this.form.scene?.Root == this.second && Enumerable.Any(this.form.scene.Items, i => i.Path.EndsWith("other.bin", StringComparison.OrdinalIgnoreCase));
  }

  internal bool SecondLiveWithOther()
  {
   return this.form.session.Status.Phase == "Live" && this.form.scene?.Root == this.second && Enumerable.Any(this.form.scene.Items, i => i.Path.EndsWith("other.bin", StringComparison.OrdinalIgnoreCase));
  }

  internal bool FixtureOpen() => this.form.session.Status.Root == this.fixture;

  /// <summary>
  /// Picks the pool entry for the second root once no references remain on it.
  /// </summary>
  internal bool SecondReleased(DiskSourcePool.OpenRoot r) => r.Root.Equals(this.second, StringComparison.OrdinalIgnoreCase) && r.Refs == 0;

  internal bool IsSecondRoot(DiskSourcePool.OpenRoot r) => r.Root.Equals(this.second, StringComparison.OrdinalIgnoreCase);
 }

 /// <summary>
 /// Checks on one programs list panel; it reads the form through state.
 /// </summary>
 private sealed class ProgramsProbe
 {
  public PanelState programsList;
  public string program;
  public Vector2 endAt;
  public MainForm.SelfTestState state;
  public Func<string, bool> rowFilter;
  public ProgramsProbe()
  {
  }

  /// <summary>
  /// An unset sort reads as the enum's default value.
  /// </summary>
  internal bool SortedByMemory() => this.programsList.ProgramSort.GetValueOrDefault() == FilterField.Memory;

  internal string RowControl(string key) => "programs.row." + this.programsList.Id + "." + key;

  internal bool FindProgram()
  {
   // Keeps rows accepted by IsOwnRow, takes their keys, and stores the first key that has a row
   // control in program. Returns whether such a key was found.
   return (this.program = Enumerable.FirstOrDefault(Enumerable.Select(Enumerable.Where(this.state.form.ui.ProgramRowsShown(this.programsList.Id), MainForm.ExerciseLambdas.ownRowFilter ?? (MainForm.ExerciseLambdas.ownRowFilter = new Func<(string, int?, int), bool>(MainForm.ExerciseLambdas.Instance.IsOwnRow))), MainForm.ExerciseLambdas.ownRowKey ?? (MainForm.ExerciseLambdas.ownRowKey = new Func<(string, int?, int), string>(MainForm.ExerciseLambdas.Instance.OwnRowKey))), this.rowFilter ?? (this.rowFilter = new Func<string, bool>(this.HasRow)))) != null;
  }

  internal bool HasRow(string key) => this.state.form.ui.HasControl(this.RowControl(key));

  /// <summary>
  /// The selected key must be the program, and all three detail controls must be present.
  /// </summary>
  internal bool DetailsShown() => this.state.form.session.SelectedKey == this.program && this.state.form.ui.HasControl("details.end") && this.state.form.ui.HasControl("details.location") && this.state.form.ui.HasControl("details.trace");

  internal bool ContainsProgramRow(CanvasRect l) => l.Contains(this.state.form.ui.ControlPoint(this.RowControl(this.program)));

  internal bool ContainsEndAt(CanvasRect l) => l.Contains(this.endAt);
 }

 private sealed class EndedProcessFactory
 {
  public ProcessEntity first;
  public EndedProcessFactory()
  {
  }

  /// <summary>
  /// Copies first through a with-expression. i = 0 gives key exercise-end-0 and Pid -1, and i = 4
  /// gives Pid -5, so every index gets its own key and negative Pid.
  /// </summary>
  internal ProcessEntity Create(int i) => this.first with
  {
   Key = ("exercise-end-" + i.ToString()),
   Pid = (-(i + 1))
  };
 }

 private sealed class OperationTabs
 {
  public WorkspaceTab diskOperation;
  public WorkspaceTab filesOperation;
  public MainForm.SelfTestState state;
  public OperationTabs()
  {
  }

  /// <summary>
  /// The null-forgiving operator does no runtime check, so the tab must have a map panel.
  /// WantTextInput means an ImGui text field currently takes keyboard input.
  /// </summary>
  internal bool EditingAddress() => this.state.form.ui.HasControl("map.address.edit." + this.diskOperation.MapPanel!.Id) && ImGui.GetIO().WantTextInput;

  /// <summary>
  /// Exact match on the name, including the middle-dot separator.
  /// </summary>
  internal bool NamedAfterFixture() => this.diskOperation.Name == "Disk · " + Paths.Name(this.state.fixture);

  /// <summary>
  /// Uses the tab's first panel, so the tab needs at least one.
  /// </summary>
  internal bool EditingSearch() => this.state.form.ui.HasControl("search.input." + this.filesOperation.Panels[0].Id) && ImGui.GetIO().WantTextInput;
 }

 private sealed class FolderProbe
 {
  public string folder;
  public MainForm.SelfTestState state;
  public Func<(string Folder, bool Loaded, bool Expanded), bool> expandedFilter;
  public FolderProbe()
  {
  }

  /// <summary>
  /// Looks at the hot panel's size tree, with the filter delegate cached on first use.
  /// </summary>
  internal bool FolderExpanded() => Enumerable.Any(this.state.form.ui.SizeTreeRows(this.state.hotPanel.Id), this.expandedFilter ?? (this.expandedFilter = new Func<(string Folder, bool Loaded, bool Expanded), bool>(this.IsExpandedRow)));

  /// <summary>
  /// The folder must match ignoring case and the row must be expanded.
  /// </summary>
  internal bool IsExpandedRow((string Folder, bool Loaded, bool Expanded) r) => r.Folder.Equals(this.folder, StringComparison.OrdinalIgnoreCase) && r.Expanded;

  internal bool IsExpanded((string Folder, bool Loaded, bool Expanded) r) => r.Folder.Equals(this.folder, StringComparison.OrdinalIgnoreCase) && r.Expanded;

  internal bool IsFolderRow((string Folder, bool Loaded, bool Expanded) r) => r.Folder.Equals(this.folder, StringComparison.OrdinalIgnoreCase);

  internal bool FolderFocused() => this.state.form.session.Focus.Equals(this.folder, StringComparison.OrdinalIgnoreCase);
 }

 private sealed class PerformanceProbe
 {
  public PanelState performance;
  public SceneItem chosen;
  public MainForm.SelfTestState state;
  public Func<PanelState, bool> panelFilter;
  public PerformanceProbe()
  {
  }

  /// <summary>
  /// Searches the persisted panels for the performance panel holding a graph keyed "main".
  /// </summary>
  internal bool GraphStored() => Enumerable.Any(Enumerable.SelectMany(MainForm.PersistedTabs(this.state.form.runtime), MainForm.ExerciseLambdas.panelsForGraph ?? (MainForm.ExerciseLambdas.panelsForGraph = new Func<WorkspaceTab, IEnumerable<PanelState>>(MainForm.ExerciseLambdas.Instance.PanelsForGraph))), this.panelFilter ?? (this.panelFilter = new Func<PanelState, bool>(this.HoldsMainGraph)));

  internal bool HoldsMainGraph(PanelState x)
  {
   return x.Id == this.performance.Id && x.Graphs.ContainsKey("main");
  }

  /// <summary>
  /// Compares a process key with the chosen scene item's key.
  /// </summary>
  internal bool IsChosen(ProcessEntity p) => p.Key == this.chosen.Key;
 }

 private sealed partial class MenuCheck
 {
  /// <summary>
  /// Receives a CheckResult for every check, passed or failed.
  /// </summary>
  public List<object> checks;
  public MainForm form;
  public MenuCheck()
  {
  }

  /// <summary>
  /// The result is recorded before the throw, so the failing check stays in the list while the
  /// exception stops the sequence.
  /// </summary>
  internal void Check(bool passed, string test)
  {
   this.checks.Add(new CheckResult<string, bool>("Item menus: " + test, passed));
   if (!passed)
    throw new InvalidOperationException("Item menus: " + test);
  }

  /// <summary>
  /// Each pass wakes one frame and then waits BackgroundFrameLimit. A count of zero or less returns
  /// at once.
  /// </summary>
  internal async Task Frames(int count = 3)
  {
   for (int i = 0; i < count; i++)
   {
    this.form.WakeFrame(false);
    await Task.Delay(BackgroundFrameLimit);
   }
  }

  /// <summary>
  /// Moves the pointer first so hover state settles before the press. Move, down and up are
  /// followed by 2, 2 and 3 frames, seven in all. Coordinates are truncated to integers.
  /// </summary>
  internal async Task Click(Vector2 point, MouseButtons button)
  {
   this.form.OnMouseMove(this.form, new MouseEventArgs(MouseButtons.None, 0, (int) point.X, (int) point.Y, 0));
   await this.Frames(2);
   this.form.OnMouseDown(this.form, new MouseEventArgs(button, 1, (int) point.X, (int) point.Y, 0));
   await this.Frames(2);
   this.form.OnMouseUp(this.form, new MouseEventArgs(button, 1, (int) point.X, (int) point.Y, 0));
   await this.Frames(3);
  }

  /// <summary>
  /// Looks for this process's own Pid with no exit time set.
  /// </summary>
  internal bool OwnProcessAlive() => Enumerable.Any(this.form.session.ProcessSnapshot.Processes, p => p.Pid == Environment.ProcessId && !p.ExitedUtc.HasValue);
 }
}
