/*
 * Backs Files panels that show the Recycle Bin, keeping one RecycleView per panel id along with
 * the toolbar, the name filter and the sorted row list. PrepareRecycleRows runs each frame: when
 * the snapshot revision, filter or sort changes, it starts a background build. On a later frame it
 * adopts the finished rows and prunes selection, cursor and anchor to ids that are still present.
 * ReconcileRecycleViews cancels work for hidden views and drops views whose panel has left every
 * workspace. The "ForExercise" members expose navigation and a JSON snapshot of this state.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

/// <summary>Files presentation detail and Recycle Bin controls.</summary>
public sealed partial class CompactUi
{
  internal bool RecipeEditorOpen => recipeEditor != null;
  internal RecipeDraft? EditorRecipeDraft => recipeEditor?.Draft;
  /// <summary>
  /// Does nothing unless panelId names a Files panel in the active tab. Otherwise it browses there
  /// and focuses that panel.
  /// </summary>
  internal void NavigateRecycleLocationForExercise(string panelId, FilesLocation location)
  {
    PanelState? panel = ActiveTab.Panel(panelId);
    if (panel?.Kind is not PanelKind.Files) return;
    BrowseTo(panel, location, true);
    focusedPanel = panelId;
  }
  internal void SaveRecycleExerciseLayout() => SaveLayout();
  /// <summary>
  /// Returns an empty array when the panel has no view yet.
  /// </summary>
  internal RecycleEntry[] RecycleRowsForExercise(string panelId) =>
    recycleViews.TryGetValue(panelId, out RecycleView? view) ? view.Rows.Items : [];
  internal string[] RecycleSelectedForExercise(string panelId) =>
    recycleViews.TryGetValue(panelId, out RecycleView? view) ? [.. view.Selected] : [];
  /// <summary>
  /// Serializes a diagnostic JSON object containing the panel's location and the active panel id of
  /// its layout leaf. It also holds the bin snapshot's revision, loading flag, error and entry
  /// count, and the view's fields with at most 12 rows (null when no view exists). Last come the
  /// control keys starting with "recycle." or "files.place.".
  /// </summary>
  internal string RecycleStateForExercise(string panelId) =>
    System.Text.Json.JsonSerializer.Serialize(new
    {
      panelId,
      focusedPanel,
      location = ActiveTab.Panel(panelId)?.FilesLocation,
      active = WorkspaceLayout.LeafOf(ActiveTab.Layout, panelId)?.ActivePanel,
      bin = new
      {
        revision = session.Application.Recycling.Snapshot.Revision,
        loading = session.Application.Recycling.Snapshot.Loading,
        error = session.Application.Recycling.Snapshot.Error,
        entries = session.Application.Recycling.Snapshot.Entries.Length
      },
      view = recycleViews.TryGetValue(panelId, out RecycleView? view)
        ? new
        {
          view.Asked,
          view.Filter,
          view.Cursor,
          view.Primary,
          selected = view.Selected.ToArray(),
          rows = view.Rows.Items.Take(12).ToArray(),
          pending = view.Pending != null
        }
        : null,
      controls = controls.Keys.Where(k => k.StartsWith("recycle.", StringComparison.Ordinal) ||
        k.StartsWith("files.place.", StringComparison.Ordinal)).ToArray()
    });
  /// <summary>True only when a live panel is explicitly showing Recycle Bin.</summary>
  public bool WantsRecycleBin =>
    !disposed && ActiveTab.Panels.Any(p => p.Kind is PanelKind.Files &&
      p.FilesLocation.IsRecycleBin && WorkspaceLayout.LeafOf(ActiveTab.Layout, p.Id) is { Collapsed: false } leaf &&
      leaf.ActivePanel == p.Id);
  /// <summary>
  /// Refreshes the shared bin snapshot only while some live panel is showing it.
  /// </summary>
  internal void RefreshRecycleBin()
  {
    if (WantsRecycleBin)
      session.Application.Recycling.Refresh();
  }
  /// <summary>
  /// Creates and stores a view on first use, so a panel keeps the same view across frames.
  /// </summary>
  RecycleView RecycleOf(PanelState panel)
  {
    if (!recycleViews.TryGetValue(panel.Id, out RecycleView? view))
      recycleViews[panel.Id] = view = new RecycleView();
    return view;
  }
  /// <summary>
  /// Cancels and disposes each view's token source before clearing the map.
  /// </summary>
  void DisposeRecycleViews()
  {
    foreach (RecycleView view in recycleViews.Values)
    {
      view.Cancellation?.Cancel();
      view.Cancellation?.Dispose();
    }
    recycleViews.Clear();
  }
  void ReconcileRecycleViews()
  {
    // valid holds Files panels from any workspace; visible applies the same test as
    // WantsRecycleBin to the active tab.
    HashSet<string> valid = Settings.Workspaces.SelectMany(t => t.Panels)
      .Where(p => p.Kind is PanelKind.Files).Select(p => p.Id).ToHashSet();
    HashSet<string> visible = ActiveTab.Panels.Where(p => p.Kind is PanelKind.Files &&
      p.FilesLocation.IsRecycleBin && WorkspaceLayout.LeafOf(ActiveTab.Layout, p.Id) is { Collapsed: false } leaf &&
      leaf.ActivePanel == p.Id).Select(p => p.Id).ToHashSet();
    foreach (string id in recycleViews.Keys.Where(id => !visible.Contains(id)).ToArray())
    {
      RecycleView view = recycleViews[id];
      // A hidden view has its in-flight build cancelled and Asked cleared, so a fresh build starts
      // when it is shown again. Its rows and selection are kept.
      if (view.Pending != null)
      {
        view.Cancellation?.Cancel();
        view.Pending = null;
        view.Asked = "";
      }
      // Views whose panel is no longer a Files panel in any workspace are disposed and removed.
      if (!valid.Contains(id))
      {
        view.Cancellation?.Cancel();
        view.Cancellation?.Dispose();
        recycleViews.Remove(id);
      }
    }
  }
  void DrawRecycleInputs(PanelState panel, float room)
  {
    AddressState? address = AddressOf(panel);
    // While the address is being edited or is active, the full address bar replaces these
    // controls.
    if (address is { Edit: true } or { Active: true }) { DrawAddressBar(FilesHost(panel), room); return; }
    FilesView files = FilesOf(panel);
    LayoutNode leaf = EnsureFilesView(panel);
    // Below S(300) of room, the navigation controls collapse into a "…" popup menu and the label
    // is clipped to the remaining width.
    if (room < S(300))
    {
      if (SmallButton("…##recycle-navigation")) ImGui.OpenPopup("recycle-navigation");
      Record("files.folder." + panel.Id);
      ImGui.SameLine(); ImGui.AlignTextToFramePadding();
      Clipped("Recycle Bin", Math.Max(1, room - S(30)));
      if (!ImGui.BeginPopup("recycle-navigation")) return;
      if (ImGui.MenuItem("Back", "Alt+Left", false, files.Back.Count > 0)) GoBack(panel);
      if (ImGui.MenuItem("Forward", "Alt+Right", false, files.Forward.Count > 0)) GoForward(panel);
      if (ImGui.MenuItem("Folder tree", "", leaf.FilesTreeVisible == true)) { leaf.FilesTreeVisible = leaf.FilesTreeVisible != true; SaveLayout(); }
      if (ImGui.BeginMenu("View size")) { DrawItemViewSizes(panel, false); EndMenu(); }
      DrawFolderPlaces(panel);
      DrawAddPlaceFavouriteMenu(SystemPlaceKind.RecycleBin);
      if (ImGui.MenuItem("Refresh", "F5")) session.Application.Recycling.Refresh();
      EndPopup();
      return;
    }
    if (IconButton("files-tree-toggle", CompactUi.Icon.Sidebar, "Show or hide folder tree", true, leaf.FilesTreeVisible == true))
    { leaf.FilesTreeVisible = leaf.FilesTreeVisible != true; SaveLayout(); }
    Record("files.tree.toggle." + panel.Id); ImGui.SameLine();
    if (IconButton("files-back", CompactUi.Icon.Back, "Back", files.Back.Count > 0)) GoBack(panel);
    Record("files.back"); ImGui.SameLine();
    if (IconButton("files-forward", CompactUi.Icon.Forward, "Forward", files.Forward.Count > 0)) GoForward(panel);
    Record("files.forward"); ImGui.SameLine();
    // Always disabled, because the bin has no parent to go up to.
    IconButton("files-up", CompactUi.Icon.Up, "Recycle Bin is a root location", false);
    ImGui.SameLine(); DrawFilesViewMode(panel); ImGui.SameLine();
    // Clicking the address opens a places popup, and a middle click opens the bin in a new folder
    // tab.
    if (Field("##recycle-address", "Recycle Bin", float.PositiveInfinity)) ImGui.OpenPopup("recycle-places");
    if (ImGui.IsItemClicked(ImGuiMouseButton.Middle)) NewFolderTab(panel, FilesLocation.RecycleBin);
    Record("recycle.address." + panel.Id);
    ImGui.SameLine();
    DrawSystemPlaceStar(panel);
    if (ImGui.BeginPopup("recycle-places"))
    {
      DrawFolderPlaces(panel);
      EndPopup();
    }
  }
  void DrawRecycleFilter(PanelState panel, float width)
  {
    FilterInput input = FilterInputOf(panel);
    // Below S(90) of width, the field moves into a popup behind a funnel button. The popup opens
    // on a click or when a focus request is pending.
    bool compact = width < S(90);
    if (compact)
    {
      if (IconButton("bin-filter", CompactUi.Icon.Funnel, "Filter recycled names", true, panel.RecycleFilter.Length > 0) || input.Focus)
        ImGui.OpenPopup("bin-filter-popup");
      Record("panel.filter." + panel.Id);
      if (!ImGui.BeginPopup("bin-filter-popup")) return;
    }
    ImGui.SetNextItemWidth(compact ? Math.Max(1, Math.Min(S(220), viewport.X - S(32))) : width);
    // Each focus request is consumed once.
    if (input.Focus) { ImGui.SetKeyboardFocusHere(); input.Focus = false; }
    string filter = panel.RecycleFilter;
    // Each change is stored on the panel and saved with the layout, and PrepareRecycleRows picks
    // it up on its next call.
    if (InputTextWithHint("##bin-filter", "Filter names", ref filter, 257))
    {
      panel.RecycleFilter = filter;
      SaveLayout();
    }
    input.Active = ImGui.IsItemActive();
    Record("recycle.filter." + panel.Id);
    Tip("Filter Recycle Bin names with text, * or ?. Ordinary folder conditions stay with the folder view.");
    if (compact) EndPopup();
  }
  void PrepareRecycleRows(PanelState panel, RecycleView view, RecycleSnapshot snapshot)
  {
    string filter = panel.RecycleFilter;
    // For revision 7, filter "*.txt", column 2 and descending, the key is "7\n*.txt\n2\nTrue". A
    // change to any part starts a rebuild.
    string key = snapshot.Revision + "\n" + filter + "\n" + panel.RecycleSortColumn + "\n" + panel.RecycleSortDescending;
    if (view.Asked != key)
    {
      // Only a filter change clears rows, selection and cursor at once. A new revision or sort
      // keeps the old rows shown until the new set arrives.
      if (view.Filter != filter)
      {
        view.Filter = filter; view.Rows = new("", [], new(StringComparer.Ordinal));
        view.Selected.Clear(); view.SelectionSnapshot = null; view.Primary = view.Cursor = view.Anchor = "";
      }
      // Cancels any earlier build, and each request gets its own token source.
      view.Cancellation?.Cancel(); view.Cancellation?.Dispose(); view.Cancellation = new();
      view.Asked = key;
      var token = view.Cancellation.Token;
      // The sort settings are copied into locals, so the background task reads these instead of
      // the panel.
      int column = panel.RecycleSortColumn;
      bool reverse = panel.RecycleSortDescending;
      view.Pending = Task.Run(() =>
      {
        RecycleEntry[] rows = snapshot.Entries.Where(e =>
        {
          // The token is checked per entry and per comparison, so a superseded build stops early
          // and the task ends as cancelled.
          token.ThrowIfCancellationRequested();
          return FilterText(filter, e.Name, []);
        }).ToArray();
        Array.Sort(rows, (a, b) =>
        {
          token.ThrowIfCancellationRequested();
          // Column 1 sorts by original folder, 2 by deletion time and 3 by size; any other value
          // sorts by name. Text comparisons ignore case, and missing times or sizes sort before
          // present ones.
          int result = column switch
          {
            1 => StringComparer.OrdinalIgnoreCase.Compare(a.OriginalFolder, b.OriginalFolder),
            2 => Nullable.Compare(a.DeletedUtc, b.DeletedUtc),
            3 => Nullable.Compare(a.Bytes, b.Bytes),
            _ => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name)
          };
          if (reverse) result = -result;
          // Descending flips the main comparison, but ties always fall back to ascending ordinal
          // id, so equal rows keep a fixed order.
          return result == 0 ? StringComparer.Ordinal.Compare(a.Id.Value, b.Id.Value) : result;
        });
        // Indices maps each entry id to its row position.
        return new RecycleRows(key, rows, rows.Select((e, i) => (e.Id.Value, i))
          .ToDictionary(p => p.Value, p => p.i, StringComparer.Ordinal));
      }, token);
    }
    // Returns until the task finishes. A faulted or cancelled task is dropped, and a result whose
    // key no longer matches Asked is ignored.
    if (view.Pending is not { IsCompleted: true } pending) return;
    view.Pending = null;
    if (!pending.IsCompletedSuccessfully) return;
    RecycleRows rows = pending.Result;
    if (rows.Key != view.Asked) return;
    // Captures the id of the row at the old First index before the rows are replaced.
    view.RestoreAnchor = view.Rows.Items.ElementAtOrDefault(view.First)?.Id.Value;
    view.Rows = rows;
    // Selection keeps only ids still present. The primary item falls back to any remaining
    // selected id or "", and cursor and anchor are cleared when their rows are gone.
    view.Selected.IntersectWith(rows.Indices.Keys);
    view.SelectionSnapshot = null;
    if (!view.Selected.Contains(view.Primary)) view.Primary = view.Selected.FirstOrDefault() ?? "";
    if (!rows.Indices.ContainsKey(view.Cursor)) view.Cursor = "";
    if (!rows.Indices.ContainsKey(view.Anchor)) view.Anchor = "";
  }
}
