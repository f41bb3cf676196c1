/*
 * Draws the Recycle Bin view of a files panel: an optional resizable folder tree beside a body
 * that holds an action bar, status lines and either a tile grid or a sortable four-column table of
 * recycled entries. Row drawing, selection and keyboard handling share one RecycleView per panel,
 * which holds the selection set, cursor, range anchor, scroll anchoring and a cached selection
 * snapshot that every selection change resets to null. Clicks and keys feed RecycleSelect and
 * RecycleKeys. Actions go through QueueRecycleAction to the file-job host, or through Shell for
 * properties and the folder dialog. The rest of the file wraps ImGui text and input widgets so
 * that '%' is escaped, text fits table cells and each drawn item gets a bevel relief.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable {
	void DrawRecycleFiles(PanelState panel) {
		PublishFilesRows(panel, [], false);
		var state = RecycleOf(panel);
		var listing = session.Application.Recycling.Snapshot;
		// DateTime.MinValue marks a listing that has never completed, so rows are rebuilt only
		// after a first read; until then the status shows "Reading Recycle Bin…".
		if (listing.ListedUtc != DateTime.MinValue) PrepareRecycleRows(panel, state, listing);
		var view = EnsureFilesView(panel);
		var available = ImGui.GetContentRegionAvail();
		// The stored width is unscaled and S scales it; the clamp keeps at least S(40) for the
		// body, and the inner Math.Max stops min exceeding max in a narrow window, which would
		// make Math.Clamp throw; a hidden tree gives 0.
		var treeWidth = view.FilesTreeVisible == true
			? Math.Clamp(S(view.FilesTreeWidth), S(64), Math.Max(S(64), available.X - S(40))) : 0;
		if (treeWidth > 0) {
			ImGui.BeginChild("recycle-tree", new Vector2(treeWidth, Math.Max(1, available.Y)),
				ChildFlags.None, WindowFlags.HorizontalScrollbar);
			DrawFolderTree(panel, FilesOf(panel));
			ImGui.EndChild();
			ImGui.SameLine(0, 0);
			// Six-unit splitter: while dragged, the mouse delta is added to the scaled width and
			// divided by scale to store it unscaled, e.g. 300 at scale 1.5 with delta +15 stores
			// 210, clamped to 64..800.
			ImGui.InvisibleButton("recycle-tree-width", new Vector2(S(6), Math.Max(1, available.Y)));
			if (ImGui.IsItemHovered() || ImGui.IsItemActive())
				ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeEW);
			if (ImGui.IsItemActive())
				view.FilesTreeWidth = Math.Clamp((treeWidth + ImGui.GetIO().MouseDelta.X) / scale, 64, 800);
			// Saves the layout once when the drag ends rather than every frame.
			if (ImGui.IsItemDeactivated()) SaveLayout();
			ImGui.SameLine(0, 0);
		}
		// Sizes are kept at least 1 because ImGui reads a 0 child size as "use the remaining
		// space".
		ImGui.BeginChild("recycle-body", new Vector2(Math.Max(1, available.X - treeWidth - (treeWidth > 0 ? S(6) : 0)), Math.Max(1, available.Y)));
		DrawRecycleActions(panel, state.Selected.Count > 0 ? CaptureRecycleSelection(state) : [], false);
		Record($"recycle.actions.{panel.Id}");
		// Status priority: listing error, then still reading, then partial listing, otherwise the
		// plain title; live-update text is appended after it.
		var status = listing.Error ?? (listing.Loading || listing.ListedUtc == DateTime.MinValue
			? "Reading Recycle Bin…" : listing.Partial ? "Partial Recycle Bin listing" : "Recycle Bin");
		if (listing.LiveUpdates is { Length: > 0 } updates) status += $" · {updates}";
		Clipped(status, ImGui.GetContentRegionAvail().X);
		Tip(status);
		Clipped($"{state.Rows.Items.Length:N0} shown · {state.Selected.Count:N0} selected{(state.Pending is null ? "" : " · Updating")}",
			ImGui.GetContentRegionAvail().X);
		var rows = state.Rows.Items;
		OfferTable(panel, ["Name", "Original folder", "Date deleted", "Size (bytes)"],
			() => rows.Select(entry => new object[] { entry.Name, entry.OriginalFolder, entry.DeletedUtc, entry.Bytes }));
		var step = ItemViewStep(panel);
		// Per-line height: tiles use the tile side plus vertical item spacing, list rows use the
		// list item height plus top and bottom cell padding.
		var height = FileViewGeometry.Tiles(step)
			? FileViewGeometry.TileSide(step) + ImGui.GetStyle().ItemSpacing.Y
			: ItemListHeight(step) + ImGui.GetStyle().CellPadding.Y * 2;
		var available2 = Math.Max(1, ImGui.GetContentRegionAvail().Y);
		if (FileViewGeometry.Tiles(step)) {
			ImGui.BeginChild("recycle-tiles", new Vector2(0, available2), ChildFlags.None, WindowFlags.HorizontalScrollbar);
			var side = FileViewGeometry.TileSide(step);
			// Tile columns are recomputed from the width each frame; the S(8) gap matches the
			// SameLine spacing between tiles in DrawRecycleRows.
			state.Columns = FileViewGeometry.Columns(ImGui.GetContentRegionAvail().X, side, S(8));
			DrawRecycleRows(panel, state, step, side, height);
			ImGui.EndChild();
		} else DrawRecycleTable(panel, state, available2, height);
		ImGui.EndChild();
	}
	/// <summary>
	/// Injects the saved column layout into ImGui's settings as a table section keyed by the table
	/// ID in eight hex digits with four columns, with sort and font size merged in; an invalid
	/// saved string is ignored and ImGui's defaults apply.
	/// </summary>
	internal static void LoadRecycleColumns(uint table, string columns, int sort, bool descending) {
		if (!FilesViewDefaults.ValidColumns(columns, 4)) return;
		ImGui.LoadIniSettingsFromMemory(
			$"[Table][0x{table:X8},4]\n{FilesViewDefaults.WithFontSize(WithResultSort(columns, sort, descending), ImGui.GetFontSize())}\n");
	}
	void DrawRecycleTable(PanelState panel, RecycleView state, float height, float rowHeight) {
		var id = "recycle-table-" + panel.Id;
		var table = ImGui.GetID(id);
		// A new ImGui context starts without this table's settings, so the layout is loaded once
		// per context; InitialColumns keeps the first frame's sort specs from being taken as a
		// user change.
		if (state.Context != ImGui.GetCurrentContext()) {
			state.Context = ImGui.GetCurrentContext();
			state.InitialColumns = true;
			LoadRecycleColumns(table, panel.RecycleColumns, panel.RecycleSortColumn, panel.RecycleSortDescending);
		}
		if (!ImGui.BeginTable(id, 4, TableFlags.Resizable | TableFlags.Reorderable | TableFlags.Hideable
				| TableFlags.Sortable | TableFlags.RowBg | TableFlags.BordersInnerV
				| TableFlags.SizingFixedFit | TableFlags.ScrollX | TableFlags.ScrollY, new Vector2(0, height)))
			return;
		try {
			string[] names = ["Name", "Original folder", "Date deleted", "Size"];
			float[] widths = [240, 280, 150, 90];
			for (var i = 0; i < 4; i++)
				ImGui.TableSetupColumn(names[i], TableColumnFlags.WidthFixed |
					(panel.RecycleSortColumn == i ? TableColumnFlags.DefaultSort |
						(panel.RecycleSortDescending ? TableColumnFlags.PreferSortDescending
							: TableColumnFlags.PreferSortAscending) : 0),
					S(widths[i]), (uint)(i + 1));
			ImGui.TableSetupScrollFreeze(0, 1);
			// Only a sort that differs from the stored one, and not on the loading frame, is
			// saved.
			if (HeaderSort() is { } sort && !state.InitialColumns && sort.Column > 0 &&
				((int)sort.Column - 1 != panel.RecycleSortColumn || sort.Descending != panel.RecycleSortDescending)) {
				panel.RecycleSortColumn = (int)sort.Column - 1;
				panel.RecycleSortDescending = sort.Descending;
				SaveLayout();
			}
			state.InitialColumns = false;
			HeaderRow(["", "", "", ""], $"recycle.header.{panel.Id}.");
			state.Columns = 1;
			DrawRecycleRows(panel, state, 0, 0, rowHeight);
		} finally {
			ImGui.EndTable();
		}
		// A left release arms a two-frame countdown before ImGui's settings are read back, so a
		// finished resize or reorder is applied first; another release restarts it.
		if (ImGui.IsMouseReleased(ImGuiMouseButton.Left)) state.CaptureColumns = 2;
		else if (state.CaptureColumns > 0 && --state.CaptureColumns == 0) {
			var text = ImGui.SaveIniSettingsToMemory();
			var start = $"[Table][0x{table:X8},4]\n";
			// Finds this table's section; it ends at the next blank line or at the end of the
			// text.
			var begin = text.IndexOf(start, StringComparison.OrdinalIgnoreCase);
			if (begin >= 0) {
				begin += start.Length;
				var end = text.IndexOf("\n\n", begin, StringComparison.Ordinal);
				// Sort is stripped because it is stored separately, and bare eight-digit user IDs
				// gain a prefix, e.g. "UserID=00000003" becomes "UserID=0x00000003".
				var next = WithoutResultSort(Regex.Replace(text[begin..(end < 0 ? text.Length : end)].TrimEnd(),
					@"\bUserID=([0-9A-Fa-f]{8})\b", @"UserID=0x$1"));
				// Saves only a valid, changed layout, so an unchanged capture writes nothing.
				if (FilesViewDefaults.ValidColumns(next, 4) && panel.RecycleColumns != next) {
					panel.RecycleColumns = next;
					SaveLayout();
				}
			}
		}
	}
	/// <summary>
	/// Serves both modes: tiles (side &gt; 0, Columns from geometry) and table rows (side 0,
	/// Columns 1); items are laid out in lines of Columns entries each.
	/// </summary>
	unsafe void DrawRecycleRows(PanelState panel, RecycleView state, int step, int side, float rowHeight) {
		var rows = state.Rows.Items;
		state.RowHeight = rowHeight;
		state.RowTop = ContentY(ImGui.GetCursorScreenPos().Y);
		// When zoom changes the view step, drawing stops for this frame because the row height and
		// column count are stale.
		var next = HandleItemZoom("recycle." + panel.Id, step, rows.Length, rowHeight, state.Columns,
			side, state.RowTop);
		if (next != step) {
			SetItemViewStep(panel, next);
			return;
		}
		if (state.RestoreAnchor is { } anchor) {
			if (state.Rows.Indices.TryGetValue(anchor, out var target))
				ImGui.SetScrollY(Math.Max(0, state.RowTop + target / state.Columns * rowHeight + state.ScrollOffset));
			state.RestoreAnchor = null;
		}
		// First is the first item of the top visible line, and ScrollOffset is how far into that
		// line the view is scrolled; together they form the anchor used by the restore above.
		state.First = Math.Clamp((int)Math.Max(0, (ImGui.GetScrollY() - state.RowTop) / rowHeight) * state.Columns,
			0, Math.Max(0, rows.Length - 1));
		state.ScrollOffset = ImGui.GetScrollY() - state.RowTop - state.First / state.Columns * rowHeight;
		// The native clipper is created on each call and freed by Destroy after End, since the
		// pointer wrapper does not free it.
		var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
		// The line count rounds up, e.g. 10 rows in 3 columns give 4 lines, the last partly
		// filled.
		clipper.Begin((rows.Length + state.Columns - 1) / state.Columns, rowHeight);
		while (clipper.Step())
			for (var line = clipper.DisplayStart; line < clipper.DisplayEnd; line++)
				for (var column = 0; column < state.Columns && line * state.Columns + column < rows.Length; column++) {
					var index = line * state.Columns + column;
					var entry = rows[index];
					var itemId = entry.Id.Value;
					if (column > 0) ImGui.SameLine(0, S(8));
					// Pushing the item ID keeps widget and popup IDs tied to the entry through
					// sorting and filtering; "###recycled" keeps the selectable's ID fixed however
					// FitCell shortens the name.
					ImGui.PushID(itemId);
					var icon = "recycled-type" + Path.GetExtension(entry.Name);
					bool clicked;
					if (side > 0)
						clicked = DrawItemTile(itemId, icon, entry.Name, entry.Directory,
							state.Selected.Contains(itemId), state.Cursor == itemId, new(side), false,
							0, entry.Bytes, false, null, false, true);
					else {
						ImGui.TableNextRow(TableRowFlags.None, ItemListHeight(0));
						ImGui.TableNextColumn();
						DrawItemListIcon(icon, entry.Directory, 0, false, 0, null);
						clicked = ImGui.Selectable(FitCell(entry.Name) + "###recycled",
							state.Selected.Contains(itemId), SelectableFlags.SpanAllColumns
							| SelectableFlags.AllowDoubleClick, new Vector2(0, ItemListHeight(0)));
					}
					// A click updates the selection; a double click also opens the shell
					// properties for that entry.
					if (clicked) {
						RecycleSelect(state, index);
						focusedPanel = panel.Id;
						if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) RecycleProperties(entry);
					}
					Record("recycle.row." + panel.Id + "." + itemId);
					Tip(entry.OriginalPath + "\nDeleted " + (entry.DeletedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "—"));
					// Right-clicking an unselected item replaces the selection, while
					// right-clicking a selected item keeps a multi-selection; the items are
					// captured now so the popup acts on a fixed set.
					if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) {
						if (!state.Selected.Contains(itemId)) {
							state.Selected.Clear();
							state.Selected.Add(itemId);
						}
						state.SelectionSnapshot = null;
						state.ContextItems = CaptureRecycleSelection(state);
						state.Primary = state.Cursor = itemId;
						focusedPanel = panel.Id;
						ImGui.OpenPopup("recycle-item");
					}
					if (ImGui.BeginPopup("recycle-item")) {
						DrawRecycleActions(panel, state.ContextItems, true);
						EndPopup();
					}
					// In table mode the other three columns are filled after the name cell.
					if (side == 0) {
						ImGui.TableNextColumn(); TextDisabled(entry.OriginalFolder, true);
						ImGui.TableNextColumn(); TextDisabled(entry.DeletedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "—");
						ImGui.TableNextColumn(); TextDisabled(entry.Bytes is {} value ? Bytes(value) : "—");
					}
					ImGui.PopID();
				}
		clipper.End();
		clipper.Destroy();
		// A left click on empty space in the view clears the selection, cursor and anchor.
		if (ImGui.IsWindowHovered() && !ImGui.IsAnyItemHovered() && ImGui.IsMouseClicked(ImGuiMouseButton.Left)) {
			state.Selected.Clear();
			state.SelectionSnapshot = null;
			state.Primary = state.Cursor = state.Anchor = "";
			focusedPanel = panel.Id;
		}
		if (ImGui.IsWindowHovered(HoveredFlags.ChildWindows)) {
			// Mouse buttons 3 and 4 are ImGui's two extra buttons, mapped to back and forward.
			const ImGuiMouseButton back = (ImGuiMouseButton)3, forward = (ImGuiMouseButton)4;
			if (ImGui.IsMouseClicked(back)) GoBack(panel);
			else if (ImGui.IsMouseClicked(forward)) GoForward(panel);
		}
		if (KeyboardNavigation.ListKeysApply(true, ActiveFilesPanel(panel),
				ImGui.IsWindowFocused(FocusedFlags.ChildWindows), ImGui.GetIO().WantTextInput))
			RecycleKeys(panel, state);
	}
	/// <summary>
	/// Cached until a selection change sets the snapshot to null; selected IDs no longer in the
	/// rows are dropped.
	/// </summary>
	static RecycleEntry[] CaptureRecycleSelection(RecycleView state) => state.SelectionSnapshot ??=
		state.Selected.Select(id => state.Rows.Indices.TryGetValue(id, out var index) ? state.Rows.Items[index] : null)
			.OfType<RecycleEntry>().ToArray();
	/// <summary>
	/// Shift with a known anchor selects the inclusive range, e.g. anchor 2 and index 5 select
	/// 2..5, and Ctrl+Shift adds it to the selection; otherwise a click replaces the selection and
	/// Ctrl toggles the item, moving the anchor to it.
	/// </summary>
	static void RecycleSelect(RecycleView state, int index) {
		var id = state.Rows.Items[index].Id.Value;
		var io = ImGui.GetIO();
		if (io.KeyShift && state.Rows.Indices.TryGetValue(state.Anchor, out var anchor)) {
			if (!io.KeyCtrl) state.Selected.Clear();
			for (var i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++)
				state.Selected.Add(state.Rows.Items[i].Id.Value);
		} else {
			if (!io.KeyCtrl) state.Selected.Clear();
			// Add returns false when the ID is already present, so with Ctrl a second click
			// removes it.
			if (!state.Selected.Add(id) && io.KeyCtrl) state.Selected.Remove(id);
			state.Anchor = id;
		}
		state.Cursor = id;
		// Primary stays on the clicked item if it is still selected, otherwise falls back to any
		// selected item or "".
		state.Primary = state.Selected.Contains(id) ? id : state.Selected.FirstOrDefault() ?? "";
		state.SelectionSnapshot = null;
	}
	void RecycleKeys(PanelState panel, RecycleView state) {
		// Repeat is off, so a held key acts once.
		static bool Key(ImGuiKey key) => ImGui.IsKeyPressed(key, false);
		var io = ImGui.GetIO();
		// Shortcuts are checked in order and each returns, so arrow handling runs only when none
		// matched.
		if (io.KeyCtrl && Key(ImGuiKey.F)) {
			FilterInputOf(panel).Focus = true;
			return;
		}
		if (io.KeyCtrl && Key(ImGuiKey.A)) {
			state.Selected.UnionWith(state.Rows.Indices.Keys);
			state.SelectionSnapshot = null;
			state.Primary = state.Selected.FirstOrDefault() ?? "";
			return;
		}
		if (Key(ImGuiKey.F5)) {
			session.Application.Recycling.Refresh();
			return;
		}
		if (Key(ImGuiKey.Delete)) {
			QueueRecycleAction(panel, CaptureRecycleSelection(state), "delete");
			return;
		}
		if (Key(ImGuiKey.Enter) && state.Rows.Indices.TryGetValue(state.Primary, out var selected)) {
			RecycleProperties(state.Rows.Items[selected]);
			return;
		}
		// Ctrl+Shift+Z and Ctrl+Y both go to the redo branch of FilesUndo.
		if (io.KeyCtrl && Key(ImGuiKey.Z)) {
			FilesUndo(io.KeyShift);
			return;
		}
		if (io.KeyCtrl && Key(ImGuiKey.Y)) {
			FilesUndo(true);
			return;
		}
		if (state.Rows.Items.Length == 0 || !(Key(ImGuiKey.LeftArrow) || Key(ImGuiKey.RightArrow) ||
			Key(ImGuiKey.UpArrow) || Key(ImGuiKey.DownArrow) || Key(ImGuiKey.Home) || Key(ImGuiKey.End))) return;
		// A cursor that is not among the rows gives -1, which sends any arrow key to the first
		// item.
		var current = state.Rows.Indices.GetValueOrDefault(state.Cursor, -1);
		var target = Key(ImGuiKey.Home) ? 0
			: Key(ImGuiKey.End) ? state.Rows.Items.Length - 1
			: current < 0 ? 0
			: current + (Key(ImGuiKey.UpArrow) ? -state.Columns : Key(ImGuiKey.DownArrow) ? state.Columns
				: Key(ImGuiKey.LeftArrow) ? -1 : 1);
		target = Math.Clamp(target, 0, state.Rows.Items.Length - 1);
		// Ctrl without Shift moves only the cursor and leaves the selection alone.
		if (io.KeyCtrl && !io.KeyShift) state.Cursor = state.Rows.Items[target].Id.Value;
		else RecycleSelect(state, target);
		ImGui.SetScrollY(Math.Max(0, state.RowTop + target / state.Columns * state.RowHeight));
		focusedPanel = panel.Id;
	}
	/// <summary>
	/// In a narrow header below S(250) every action folds into one popup that redraws this method
	/// as a menu; the menu also offers Properties, for exactly one item, plus delete, empty and
	/// refresh.
	/// </summary>
	void DrawRecycleActions(PanelState panel, RecycleEntry[] items, bool menu) {
		// In a popup an action is a menu item; in the header it is a small button on the same row.
		bool Item(string label, bool available = true) => AddressMenuEntry(label, menu, available);
		// Selection-based actions need items and a view that is not Frozen.
		var enabled = items.Length > 0 && !Frozen;
		if (!menu && ImGui.GetContentRegionAvail().X < S(250)) {
			if (CompactUi.SmallButton("Actions…##recycle-actions")) ImGui.OpenPopup("recycle-actions");
			if (ImGui.BeginPopup("recycle-actions")) {
				DrawRecycleActions(panel, items, true);
				EndPopup();
			}
			return;
		}
		if (Item("Restore", enabled)) QueueRecycleAction(panel, items, "restore");
		Record($"recycle.restore.{panel.Id}");
		if (Item("Restore to…", enabled)) QueueRecycleAction(panel, items, "restore-to");
		Record($"recycle.restore-to.{panel.Id}");
		if (menu) {
			if (Item("Properties", items.Length == 1)) RecycleProperties(items[0]);
			if (Item("Delete permanently…", enabled)) QueueRecycleAction(panel, items, "delete");
			Separator();
			// Emptying uses no items, so it is enabled by Frozen alone.
			if (Item("Empty Recycle Bin…", !Frozen)) QueueRecycleAction(panel, [], "empty");
			Tip("Empties the whole available Recycle Bin, including items hidden by this view's filter. Windows asks first.");
			if (Item("Refresh")) session.Application.Recycling.Refresh();
		} else {
			if (CompactUi.SmallButton("…##recycle-actions")) ImGui.OpenPopup("recycle-actions");
			if (ImGui.BeginPopup("recycle-actions")) {
				DrawRecycleActions(panel, items, true);
				EndPopup();
			}
		}
	}
	/// <summary>
	/// Nothing is queued when Frozen, or with no items unless the action is "empty"; a null result
	/// from an enqueue call is reported as a full queue.
	/// </summary>
	void QueueRecycleAction(PanelState panel, RecycleEntry[] items, string action) {
		if (Frozen || action != "empty" && items.Length == 0) return;
		if (Jobs is not { } jobs) {
			session.ReportMessage("Recycle Bin actions need the resident file-job host.");
			return;
		}
		if (action == "restore-to") {
			// The folder dialog runs through Shell with the owner window handle, and restoring is
			// queued only after OK.
			Shell(owner => {
				using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Restore the selected items to this folder", UseDescriptionForTitle = true };
				if (dialog.ShowDialog(System.Windows.Forms.Control.FromHandle(owner)) == System.Windows.Forms.DialogResult.OK &&
					jobs.EnqueueRestore(items, dialog.SelectedPath, JobOriginId) is null)
					session.ReportMessage("The file-job queue is full.");
			});
		} else if (action switch {
			"restore" => jobs.EnqueueRestore(items, null, JobOriginId),
			"delete" => jobs.EnqueueDeleteBin(items, JobOriginId),
			_ => jobs.EnqueueEmptyBin(JobOriginId)
		} is null)
			session.ReportMessage("The file-job queue is full.");
	}
	void RecycleProperties(RecycleEntry entry) => Shell(
		owner => RecycleBin.Properties(owner, entry.Id));
	void DrawRecycleDetails(PanelState panel) {
		ClearSelectedPreview();
		var state = RecycleOf(panel);
		// Details are shown only when Primary is both among the rows and still selected.
		if (!state.Rows.Indices.TryGetValue(state.Primary, out var index) || !state.Selected.Contains(state.Primary)) {
			EmptyNote("Nothing selected in Recycle Bin.", "");
			return;
		}
		var entry = state.Rows.Items[index];
		Text(entry.Name);
		TextDisabled(entry.Directory ? "Recycled folder" : "Recycled file");
		TextWrapped("Original location: " + entry.OriginalPath);
		Text("Deleted: " + (entry.DeletedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "—"));
		Text("Size: " + (entry.Bytes is {} value ? Bytes(value) : "—"));
		DrawRecycleActions(panel, CaptureRecycleSelection(state), false);
		TextDisabled("Restore the item to open or preview its contents.");
	}
	/// <summary>
	/// Describes the selected recycled item for MCP; a details panel is resolved to its owning
	/// panel, and null is returned unless that panel shows the Recycle Bin with a valid selected
	/// primary.
	/// </summary>
	object RecycleSelectionForMcp() {
		var panel = ActiveTab.Panel(focusedPanel);
		if (panel?.Kind == PanelKind.Details) panel = ActiveTab.Panel(filesDetailsOwner);
		if (panel?.FilesLocation.IsRecycleBin != true || !recycleViews.TryGetValue(panel.Id, out var state) ||
			!state.Selected.Contains(state.Primary) || !state.Rows.Indices.TryGetValue(state.Primary, out var index))
			return null;
		var entry = state.Rows.Items[index];
		return new { type = "recycled-item", name = entry.Name, original = entry.OriginalPath, deleted = entry.DeletedUtc, bytes = entry.Bytes, folder = entry.Directory, selected = state.Selected.Count };
	}
	/// <summary>
	/// These ImGui calls treat the text as a printf-style format, so '%' is doubled, e.g. "50%"
	/// becomes "50%%".
	/// </summary>
	internal static string Literal(string text) => !text.Contains('%') ? text : text.Replace("%", "%%");
	/// <summary>
	/// Outside a table the text is returned unchanged; inside, it is shortened to the cell width
	/// minus leading, from the start when keepEnd is set.
	/// </summary>
	internal static string FitCell(string text, bool keepEnd = false, float leading = 0, bool drawnSeparately = false) {
		if (ImGui.TableGetColumnCount() == 0) return text;
		var column = ImGui.TableGetColumnIndex();
		if (column < 0) return text;
		var width = ImGui.GetContentRegionAvail().X - leading;
		var fit = keepEnd ? FitStart(text, width) : Fit(text, width);
		// In an enabled, resizable fixed-width column, a zero-height dummy as wide as the full
		// text makes the column's content width count the whole text, and the cursor is then put
		// back where it was.
		if ((fit != text || drawnSeparately) && (ImGui.TableGetColumnFlags(column) &
			(TableColumnFlags.IsEnabled | TableColumnFlags.WidthFixed | TableColumnFlags.NoResize))
			== (TableColumnFlags.IsEnabled | TableColumnFlags.WidthFixed)) {
			var start = ImGui.GetCursorScreenPos();
			ImGui.Dummy(new Vector2(leading + ImGui.CalcTextSize(text).X, 0));
			ImGui.SameLine(0, 0);
			ImGui.SetCursorScreenPos(start);
		}
		return fit;
	}
	static void Text(string text, bool keepEnd = false) => ImGui.Text(Literal(FitCell(text, keepEnd)));
	static void TextColored(Vector4 color, string text) =>
		ImGui.TextColored(color, Literal(FitCell(text)));
	static void TextDisabled(string text, bool keepEnd = false) => ImGui.TextDisabled(Literal(FitCell(text, keepEnd)));
	static void TextWrapped(string text) => ImGui.TextWrapped(Literal(text));
	static void BulletText(string text) => ImGui.BulletText(Literal(text));
	/// <summary>
	/// True while the last item is held down with the mouse still over it.
	/// </summary>
	static bool Pressed => ImGui.IsItemActive() && ImGui.IsItemHovered(HoveredFlags.AllowWhenBlockedByActiveItem);
	static void ItemRelief(Relief relief) => Bevel.Draw(ImGui.GetWindowDrawList(), ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), relief);
	/// <summary>
	/// Draws a raised relief on the last item while it is pressed and a flat one otherwise, then
	/// passes the click result through.
	/// </summary>
	static bool Pushed(bool clicked) { ItemRelief(Pressed ? Relief.Raised : Relief.Flat); return clicked; }
	static bool Button(string label) => Pushed(ImGui.Button(label));
	static bool Button(string label, Vector2 size) => Pushed(ImGui.Button(label, size));
	internal static bool SmallButton(string label) => Button(label, new Vector2(0, ImGui.GetFrameHeight()));
	static bool CollapsingHeader(string label) { var open = ImGui.CollapsingHeader(label); ItemRelief(Pressed ? Relief.Raised : Relief.Flat); return open; }
	/// <summary>
	/// Input widgets get a sunken relief around the field just drawn.
	/// </summary>
	static bool InputText(string label, ref string text, uint maxLength, InputTextFlags flags = InputTextFlags.None) { var edited = ImGui.InputText(label, ref text, maxLength, flags); ItemRelief(Relief.Sunken); return edited; }
	static bool InputText(string label, ref string text, uint maxLength, InputTextFlags flags, InputTextCallback callback) { var edited = ImGui.InputText(label, ref text, maxLength, flags, callback); ItemRelief(Relief.Sunken); return edited; }
	static bool InputTextWithHint(string label, string hint, ref string text, uint maxLength, InputTextFlags flags = InputTextFlags.None) { var edited = ImGui.InputTextWithHint(label, hint, ref text, maxLength, flags); ItemRelief(Relief.Sunken); return edited; }
	static bool InputInt(string label, ref int value) { var edited = ImGui.InputInt(label, ref value, 0, 0); ItemRelief(Relief.Sunken); return edited; }
	static bool InputTextMultiline(string label, ref string text, uint maxLength, Vector2 size, InputTextFlags flags = InputTextFlags.None) { var edited = ImGui.InputTextMultiline(label, ref text, maxLength, size, flags); ItemRelief(Relief.Sunken); return edited; }
	/// <summary>
	/// Returns the draw list and a frame-height rectangle starting at the cursor, without moving
	/// the cursor.
	/// </summary>
	static (ImDrawListPtr DrawList, Vector2 Min, Vector2 Max) NextFrame(float width) {
		var min = ImGui.GetCursorScreenPos();
		return (ImGui.GetWindowDrawList(), min, min + new Vector2(width, ImGui.GetFrameHeight()));
	}
}
