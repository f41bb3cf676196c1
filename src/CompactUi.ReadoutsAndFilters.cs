/*
 * Draws size rows and readout tile grids, and manages each panel's filter: its text, its
 * conditions, following another panel's filter, and the right-click menu. The panelFilters cache
 * holds each panel's effective filter. ApplyFilters rebuilds it for a tab, FilterOf reads it or
 * computes a value, and SetPanelFilter writes the panel state and the cache, then saves the
 * layout. The map panel's filter is passed on to the session's investigation request when its key
 * changes. Typed text is buffered per panel id in a FilterInput, and the buffer reloads from the
 * query only while the field is not being edited.
 */
using System.IO;
using System.Numerics;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable {
	// One size row: name on the left, the size and its share of the whole on the right,
	// and either a bar between them or, given a size column, the shared column's bar.
	private bool SizeRow(string id, string label, long bytes, long max, long whole, Vector4 color, LinkRef? link, string tip, (float Width, float Bar)? sizeColumn = null) {
		// The origin is taken before the Selectable moves the cursor, because the bar and the text
		// are drawn over the selectable's area afterwards.
		Vector2 origin = ImGui.GetCursorScreenPos();
		float width = ImGui.GetContentRegionAvail().X;
		float lineHeight = ImGui.GetTextLineHeight();
		float rowHeight = MathF.Round(S(20f));
		// Scoping by id gives each row's "##size" selectable its own identity.
		ImGui.PushID(id);
		// The selectable spans the full width and row height, so the whole row is the hover and
		// click target.
		bool clicked = ImGui.Selectable("##size", false, ImGuiSelectableFlags.AllowDoubleClick, new Vector2(width, rowHeight));
		ImGui.PopID();
		Tip(tip);
		if (link is { } target) {
			HoverIf(target);
			MarkRow(origin, origin + new Vector2(width, rowHeight), target);
		}
		ImDrawListPtr draw = ImGui.GetWindowDrawList();
		// Centers the text vertically, for example a row height of 20 and a line height of 14 give
		// an offset of 3.
		float textY = origin.Y + (rowHeight - lineHeight) / 2f;
		// For example, 250 bytes of a whole of 1000 shows "25%". When whole is 0 or less, no
		// percentage is added, which avoids a division by zero.
		string size = Bytes(bytes) + (whole > 0 ? $"  {bytes * 100d / whole:0}%" : "");
		float labelWidth;
		float sizeX;
		if (sizeColumn is { } column) {
			// The label gets at most 42% of the width and no more than the space left of the
			// column minus a gap of 8, never below 0. With a width of 400 and a column of 150:
			// min(168, 242) = 168.
			labelWidth = Math.Max(0f, Math.Min(width * 0.42f, width - column.Width - S(8f)));
			float columnX = origin.X + width - column.Width;
			// Bar is the width reserved for the shared bar inside the column. At 0 there is no
			// bar, and the size text starts at the column's left edge.
			if (column.Bar > 0f) {
				DrawSizeShareBar(draw, new Vector2(columnX, textY), bytes, max);
			}
			sizeX = columnX + column.Bar;
			// The size text is trimmed to the column width that is left after the bar.
			size = Fit(size, column.Width - column.Bar);
		} else {
			float sizeWidth = ImGui.CalcTextSize(size).X;
			sizeX = origin.X + width - sizeWidth;
			// Leaves at least 60 scaled units for the bar and its gaps between the label and the
			// size.
			labelWidth = Math.Min(width * 0.42f, width - sizeWidth - S(60f));
			float barX = origin.X + labelWidth + S(8f);
			// The bar fills the span between label and size, with a gap of 8 on each side, and is
			// clamped at 0.
			float barWidth = Math.Max(0f, width - labelWidth - sizeWidth - S(16f));
			Vector2 barMin = new(barX, textY + lineHeight * 0.3f);
			Vector2 barMax = new(barX + barWidth, textY + lineHeight * 0.7f);
			draw.AddRectFilled(barMin, barMax, Palette.U(Palette.Track, 1f));
			if (bytes > 0) {
				// The fill is bytes/max of the bar, at least 1 pixel so that any nonzero size
				// shows, and max is floored at 1. For example, a bar of 200 with 50 of 200 bytes
				// gives 50 pixels.
				draw.AddRectFilled(barMin, new Vector2(barX + Math.Max(1f, barWidth * bytes / Math.Max(1L, max)), barMax.Y), Palette.U(color, 1f));
			}
			Bevel.Draw(draw, barMin, barMax, Relief.SoftSunken);
		}
		// The texts are drawn last so that they sit on top of the selectable's highlight and the
		// bar.
		draw.AddText(new Vector2(origin.X, textY), Palette.U(Palette.Body, 1f), Fit(label, labelWidth));
		draw.AddText(new Vector2(sizeX, textY), Palette.U(Palette.Muted, 1f), size);
		return clicked;
	}

	// A grid of readouts: label, the value in the value font with its unit, a sparkline
	// beside the value where the tile is wide enough, and the detail line at the bottom.
	private void DrawReadoutTiles(Readout[] items, int? columns = null) {
		ImDrawListPtr draw = ImGui.GetWindowDrawList();
		float width = ImGui.GetContentRegionAvail().X;
		float lineHeight = ImGui.GetTextLineHeight();
		// Without a given column count, as many 150-wide tiles fit as the width allows, capped at
		// the item count and at least 1. A width of 620 fits 4, and 3 items give 3.
		int perRow = columns ?? Math.Max(1, Math.Min(items.Length, (int)(width / S(150f))));
		float tileWidth = width / perRow;
		float tileHeight = MathF.Round(S(66f));
		float pad = S(8f);
		ImFontPtr valueFont = UiFonts.Or(UiFonts.Value);
		Vector2 start = ImGui.GetCursorScreenPos();
		for (int i = 0; i < items.Length; i++) {
			Readout item = items[i];
			// Tiles are placed row by row, so with 4 per row item 5 lands in column 1, row 1.
			int column = i % perRow;
			int row = i / perRow;
			Vector2 min = start + new Vector2(column * tileWidth, row * tileHeight);
			Vector2 max = min + new Vector2(tileWidth, tileHeight);
			// Separator lines are drawn only between tiles, inset by 4, so the grid has no outer
			// border.
			if (column > 0) {
				draw.AddLine(new Vector2(min.X, min.Y + S(4f)), new Vector2(min.X, max.Y - S(4f)), Palette.U(Palette.CardBorder, 1f));
			}
			if (row > 0) {
				draw.AddLine(new Vector2(min.X + S(4f), min.Y), new Vector2(max.X - S(4f), min.Y), Palette.U(Palette.CardBorder, 1f));
			}
			ImGui.SetCursorScreenPos(min);
			// An invisible button covers the tile for hover and click. Its size is floored at 1×1
			// because ImGui rejects a zero-sized button.
			bool clicked = ImGui.InvisibleButton("readout" + i, Vector2.Max(Vector2.One, max - min));
			Tip(item.Help);
			Record("gauge." + item.Label);
			if (item.Busiest is { } busiest) {
				HoverIf(busiest);
			}
			if (item.Open != null && ImGui.IsItemHovered()) {
				draw.AddRectFilled(min + new Vector2(S(1f)), max - new Vector2(S(1f)), Palette.U(Palette.Hover, 0.6f));
			}
			// Clicks are ignored while Frozen, though the hover highlight still shows.
			if (clicked && item.Open != null && !Frozen) {
				item.Open();
			}
			float inner = tileWidth - pad * 2f;
			draw.AddText(min + new Vector2(pad, S(4f)), Palette.U(Palette.Body, 1f), Fit(item.Label, inner));
			float valueY = min.Y + S(4f) + lineHeight + S(1f);
			// The value gets 60% of the inner width, and the sparkline starts at 62%, which leaves
			// a small gap.
			string value = Fit(item.Value, inner * 0.6f);
			draw.AddText(valueFont, valueFont.FontSize, new Vector2(min.X + pad, valueY), Palette.U(item.ValueColor ?? Palette.Primary, 1f), value);
			// The value is measured in the value font so that the unit can be placed right after
			// it.
			Vector2 valueSize = valueFont.CalcTextSizeA(valueFont.FontSize, float.MaxValue, 0f, value);
			if (item.Unit.Length > 0) {
				// Aligns the bottom of the smaller unit text with the bottom of the value text.
				draw.AddText(new Vector2(min.X + pad + valueSize.X + S(3f), valueY + valueSize.Y - lineHeight - S(1f)), Palette.U(Palette.Muted, 1f), item.Unit);
			}
			double[]? spark = item.Spark;
			// A sparkline needs at least two points and an inner width over 110.
			if (spark != null && spark.Length > 1 && inner > S(110f)) {
				long step = TimeSpan.FromSeconds(5d).Ticks;
				// The end time is rounded up to the next multiple of five seconds, for example
				// 12.3 s becomes 15 s, so it stays the same from frame to frame within each
				// interval.
				DateTime end = new((DateTime.UtcNow.Ticks / step + 1) * step, DateTimeKind.Utc);
				// The graph takes the right 38% of the inner width and the value text's height
				// minus 3.
				ImGui.SetCursorScreenPos(new Vector2(min.X + pad + inner * 0.62f, valueY + S(2f)));
				DrawGraph("tile-" + i, null,
					new GraphData(new float[][] { Floats(spark) }, new string[] { item.Label }, null, MachineUnit.Count, end, 5d, item.Accent, item.Accent),
					new Vector2(inner * 0.38f, valueSize.Y - S(3f)), false, false, true, true, null);
			}
			draw.AddText(new Vector2(min.X + pad, max.Y - S(4f) - lineHeight), Palette.U(Palette.Muted, 1f), Fit(item.Sub, inner));
		}
		// Rounds up, so 5 items at 4 per row make 2 rows.
		int rows = (items.Length + perRow - 1) / perRow;
		// The tiles were drawn at absolute positions. Resetting the cursor and adding a Dummy of
		// the grid's size makes the layout continue below the grid.
		ImGui.SetCursorScreenPos(start);
		ImGui.Dummy(new Vector2(width, rows * tileHeight));
	}

	// A path as shown, relative to the root's name, turned back into a full path.
	private void LocateRelative(string display) {
		// If display equals the root's name, it maps to the root. If it starts with that name and
		// a backslash, the rest is joined onto the root. Anything else is used as it is.
		string root = session.Status.Root;
		string rootName = Paths.Name(root);
		string path = display.Equals(rootName, StringComparison.OrdinalIgnoreCase) ? root
			: display.StartsWith(rootName + "\\", StringComparison.OrdinalIgnoreCase) ? Path.Combine(root, display.Substring(rootName.Length + 1))
			: display;
		// A result that is not fully qualified is dropped without any message.
		if (Path.IsPathFullyQualified(path)) {
			LocatePath(path, false);
		}
	}

	// The running process a key names, by key or by executable path.
	private ProcessEntity? ActorProcess(string key) =>
		session.ProcessSnapshot.Processes
			.Where(p => p.ExitedUtc == null)
			.FirstOrDefault(p => p.Key == key || p.ExecutablePath != null && p.ExecutablePath.Equals(key, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// ActorProcess skips processes with an exit time and takes the first whose key or executable
	/// path (case-insensitive) equals the key.
	/// </summary>
	private void InspectActor(string key) {
		if (ActorProcess(key) is { } process) {
			SelectProcess(process);
			return;
		}
		session.ReportMessage("That process is no longer running.");
	}

	/// <summary>
	/// Does nothing if no running process matches. A process without an executable path is
	/// spectated as a process, any other as an application.
	/// </summary>
	private void WatchActor(string key) {
		if (ActorProcess(key) is { } process) {
			StartSpectating(process, string.IsNullOrWhiteSpace(process.ExecutablePath) ? SpectateKind.Process : SpectateKind.Application, FollowFileMode.All);
		}
	}

	/// <summary>
	/// Creates one FilterInput per panel id on first use, so the text buffer and the focus state
	/// persist across frames.
	/// </summary>
	private FilterInput FilterInputOf(PanelState p) {
		if (!filterInputs.TryGetValue(p.Id, out FilterInput? input)) {
			input = filterInputs[p.Id] = new FilterInput();
		}
		return input;
	}

	/// <summary>
	/// The cached effective filter is preferred. The fallback computes one from the layout but does
	/// not store it.
	/// </summary>
	private FilterQuery FilterOf(PanelState p) =>
		panelFilters.TryGetValue(p.Id, out FilterQuery? filter) ? filter! : WorkspaceLayout.EffectiveFilter(ActiveTab, p).Normalize();

	// Whether the panel's rows can be narrowed by conditions as well as by text.
	private static bool Conditional(PanelState p) =>
		p.Kind is PanelKind.FolderMap or PanelKind.Files or PanelKind.World
		|| p.Kind == PanelKind.List && p.ListOf is ListMode.Files or ListMode.Programs or ListMode.Connections;

	/// <summary>
	/// Files panels and file lists get file fields, World and connection lists get connection
	/// fields, and program lists get program fields. Any other kind gets all three lists joined
	/// with repeats removed.
	/// </summary>
	private static FilterField[] ConditionFields(PanelState p) {
		FilterField[] files = [FilterField.Name, FilterField.Path, FilterField.Type, FilterField.Extension, FilterField.Size, FilterField.Modified, FilterField.Status];
		FilterField[] programs = [FilterField.Name, FilterField.Path, FilterField.Status, FilterField.Pid, FilterField.Cpu, FilterField.Gpu, FilterField.Memory, FilterField.IoRate, FilterField.NetworkRate];
		FilterField[] connections = [FilterField.Name, FilterField.Path, FilterField.Status, FilterField.Pid, FilterField.Protocol, FilterField.RemoteAddress, FilterField.RemotePort, FilterField.LocalAddress, FilterField.LocalPort, FilterField.Country, FilterField.Owner, FilterField.ReceiveRate, FilterField.SendRate, FilterField.NetworkRate];
		return p.Kind switch {
			PanelKind.Files => files,
			PanelKind.World => connections,
			PanelKind.List => p.ListOf switch {
				ListMode.Programs => programs,
				ListMode.Connections => connections,
				_ => files,
			},
			_ => files.Concat(programs).Concat(connections).Distinct().ToArray(),
		};
	}

	// Recomputes every panel's effective filter for the tab, and hands the map's to the
	// investigation when it changed.
	private void ApplyFilters(WorkspaceTab tab) {
		// The cache is cleared first so that panels which left the tab or stopped being filterable
		// drop out.
		panelFilters.Clear();
		foreach (PanelState panel in tab.Panels) {
			if (WorkspaceLayout.Filterable(panel.Kind)) {
				panelFilters[panel.Id] = WorkspaceLayout.EffectiveFilter(tab, panel).Normalize();
			}
		}
		PanelState? map = tab.MapPanel;
		// The map's filter comes from the freshly rebuilt cache. A tab without a map yields an
		// empty query.
		FilterQuery query = map != null ? FilterOf(map) : new FilterQuery();
		// Comparing keys means an unchanged filter leaves the investigation alone. A change also
		// resets the file, process and connection offsets to 0. Nothing is sent while Frozen.
		if (!Frozen && FilterKey(query) != FilterKey(session.InvestigationRequest.Query)) {
			session.SetInvestigation(session.InvestigationRequest with { Query = query, FileOffset = 0, ProcessOffset = 0, ConnectionOffset = 0 });
		}
	}

	/// <summary>
	/// Enums are cast to int, and each clause's values are joined with the unit separator
	/// character, so two queries match only if every part matches in order.
	/// </summary>
	private static string FilterKey(FilterQuery q) =>
		$"{(int)q.Domain}|{(int)q.DisplayMode}|{q.Text}|"
		+ string.Join("|", q.Clauses.Select(c => $"{(int)c.Field},{(int)c.Operator},{c.Exclude},{string.Join('\u001F', c.Values)}"));

	// Plain text matches anywhere in the name or the extra values; * and ? match the name as a pattern.
	public static bool FilterText(string text, string name, params string?[] more) {
		// Text that is empty after trimming matches everything.
		text = text.Trim();
		if (text.Length == 0) {
			return true;
		}
		// Any * or ? switches to pattern matching against the name alone, and the extra values are
		// ignored.
		if (text.IndexOfAny(new[] { '*', '?' }) >= 0) {
			return FolderSizes.NameMatches(text, name);
		}
		// Otherwise the text must appear, in any case, in the name or in a non-null extra value,
		// so "jpg" matches "photo.JPG".
		return name.Contains(text, StringComparison.OrdinalIgnoreCase)
			|| more.Any(v => v != null && v.Contains(text, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Checks only the filter's text, not its clauses.
	/// </summary>
	private bool Shown(PanelState p, string name, params string?[] more) => FilterText(FilterOf(p).Text, name, more);

	/// <summary>
	/// Joins the trimmed text, each clause as "[not] field operator values", and a domain other
	/// than All, separated by " · ".
	/// </summary>
	public static string DescribeFilter(FilterQuery q) {
		List<string> parts = [];
		if (q.Text.Trim().Length > 0) {
			parts.Add(q.Text.Trim());
		}
		foreach (FilterClause clause in q.Clauses) {
			parts.Add($"{(clause.Exclude ? "not " : "")}{clause.Field} {OperatorWords(clause.Operator)} {string.Join(" | ", clause.Values)}");
		}
		if (q.Domain != FilterDomain.All) {
			parts.Add("only " + q.Domain.ToString().ToLowerInvariant());
		}
		return string.Join(" · ", parts);
	}

	/// <summary>
	/// Operators without a phrase of their own fall back to their lowercase enum name.
	/// </summary>
	private static string OperatorWords(FilterOperator op) => op switch {
		FilterOperator.GreaterOrEqual => "at least",
		FilterOperator.LessOrEqual => "at most",
		FilterOperator.Under => "inside",
		_ => op.ToString().ToLowerInvariant(),
	};

	private string FilterPanelLabel(PanelState p) {
		// A Files panel with a folder adds the folder's name with any trailing backslash trimmed.
		string name = p.Kind == PanelKind.FolderMap ? "the map" : Title(p.Kind);
		string detail = p.Kind switch {
			PanelKind.List => " · " + ListLabel(p.ListOf).ToLowerInvariant(),
			PanelKind.Files when p.Folder.Length > 0 => " · " + Paths.Name(p.Folder).TrimEnd('\\'),
			_ => "",
		};
		return name + detail;
	}

	// Gives the panel its own filter, which ends any following.
	private void SetPanelFilter(PanelState p, FilterQuery q) {
		// The panel stores the tidied query only while it is active, but the cache always gets it,
		// so FilterOf does not fall back to the layout. Clearing FilterFollows ends any following.
		FilterQuery tidy = WorkspaceLayout.Tidy(q);
		p.FilterFollows = "";
		p.Filter = tidy.IsActive ? tidy : null;
		panelFilters[p.Id] = tidy;
		SaveLayout();
	}

	private void SetMapFilterText(string text) {
		if (ActiveTab.MapPanel is { } map) {
			SetPanelFilter(map, FilterOf(map) with { Text = text });
		}
	}

	// The panel's filter: a text field, with a conditions button beside it where the
	// panel has conditions, or a funnel that opens the field in a popup where space is short.
	private void DrawPanelFilter(WorkspaceTab tab, PanelState p, float width) {
		FilterInput input = FilterInputOf(p);
		FilterQuery filter = FilterOf(p);
		// The leader is looked up from the FilterFollows id and may be null.
		PanelState? leader = p.FilterFollows.Length > 0 ? tab.Panel(p.FilterFollows) : null;
		float buttonSize = MathF.Round(S(22f));
		bool conditional = Conditional(p);
		bool narrow = width < S(90f);
		string tip = (filter.IsActive ? "Filter: " + DescribeFilter(filter) + "\n" : "")
			+ (leader != null ? "Follows " + FilterPanelLabel(leader) + "'s filter; type to give this panel its own.\n" : "")
			+ "Shows only rows with this text, or names that fit * and ? (*.jpg). Right-click to copy or paste it, take another panel's, or follow one."
			+ (p.Kind == PanelKind.FolderMap ? " On the map, what does not match is dimmed or hidden." : "");
		// Below 90 scaled units there is only a funnel button, which opens the text field in a
		// popup.
		if (narrow) {
			if (this.IconButton("panel-filter-button", Icon.Funnel, tip, true, filter.IsActive, null, false, false, false)) {
				ImGui.OpenPopup("panel-filter-pop");
				// Focus is set on open, so FilterTextField focuses the field on its first frame.
				input.Focus = true;
			}
			Record("panel.filter." + p.Id);
			if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) {
				ImGui.OpenPopup("panel-filter-menu");
			}
			// A pending focus request reopens the popup, so setting Focus reveals and focuses the
			// field even while it is closed.
			if (input.Focus && !ImGui.IsPopupOpen("panel-filter-pop")) {
				ImGui.OpenPopup("panel-filter-pop");
			}
			UiFonts.Push(UiFonts.Body);
			if (ImGui.BeginPopup("panel-filter-pop")) {
				FilterTextField(p, input, filter, leader, S(220f), tip);
				EndPopup();
			}
			// Pops the font on every path, which matches the push whether or not the popup opened.
			ImGui.PopFont();
		} else {
			if (conditional) {
				string conditionsTip = filter.Clauses.Length != 0
					? $"Conditions: {filter.Clauses.Length} [Ctrl+Shift+F]"
					: "Conditions such as size, age, country or owner [Ctrl+Shift+F]";
				if (this.IconButton("panel-filter-conditions", Icon.Funnel, conditionsTip, true, filter.Clauses.Length != 0, null, false, false, false)) {
					// Records the panel that asked for conditions. DrawConditions runs at the end
					// of this method when conditionsFor matches.
					conditionsFor = p.Id;
					conditionsRequested = true;
				}
				Record("panel.conditions." + p.Id);
				ImGui.SameLine(0f, S(2f));
				// Takes the button and its gap off the width, so the text field fills the rest, at
				// least 40.
				width -= buttonSize + S(2f);
			}
			FilterTextField(p, input, filter, leader, Math.Max(S(40f), width), tip);
			Record("panel.filter." + p.Id);
			if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) {
				ImGui.OpenPopup("panel-filter-menu");
			}
		}
		DrawFilterMenu(tab, p, filter, leader);
		if (conditionsFor == p.Id) {
			DrawConditions(p, filter);
		}
	}

	private void FilterTextField(PanelState p, FilterInput input, FilterQuery filter, PanelState? leader, float width, string tip) {
		// While the field is not being edited, the buffer reloads from the query, so a paste,
		// follow or clear shows at once.
		if (!input.Active) {
			input.Text = filter.Text;
		}
		if (input.Focus) {
			// Focuses the next widget, the input below, and clears the flag so that this happens
			// once.
			ImGui.SetKeyboardFocusHere();
			input.Focus = false;
		}
		float height = MathF.Round(S(22f));
		float lineHeight = ImGui.GetTextLineHeight();
		ImGui.SetNextItemWidth(width);
		// The vertical padding centers the text in a 22-high field, for example (22 − 14) / 2 = 4.
		ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(S(6f), Math.Max(0f, (height - lineHeight) / 2f)));
		string before = input.Text;
		// The hint shows the clauses in words, or the followed panel, and "Filter" only when there
		// are neither.
		string hint = filter.Clauses.Length != 0 ? DescribeFilter(filter with { Text = "" })
			: leader != null ? "follows " + Title(leader.Kind)
			: "Filter";
		InputTextWithHint("##panel-filter", hint, ref input.Text, 256u, ImGuiInputTextFlags.None);
		ImGui.PopStyleVar();
		input.Active = ImGui.IsItemActive();
		Tip(tip);
		if (filter.IsActive) {
			ImGui.GetWindowDrawList().AddRect(ImGui.GetItemRectMin(), ImGui.GetItemRectMax(), Palette.U(Palette.LinkedEdge, 1f), 0f, ImDrawFlags.None, MathF.Max(1f, S(1f)));
		}
		// Every edit goes through SetPanelFilter, so typing ends following and saves the layout on
		// each change.
		if (input.Text != before) {
			SetPanelFilter(p, filter with { Text = input.Text });
		}
	}

	// The filter's right-click menu: copy and paste, take or follow another panel's
	// filter, conditions, and clearing it.
	private void DrawFilterMenu(WorkspaceTab tab, PanelState p, FilterQuery filter, PanelState? leader) {
		UiFonts.Push(UiFonts.Body);
		if (ImGui.BeginPopup("panel-filter-menu")) {
			TextDisabled(filter.IsActive ? Fit(DescribeFilter(filter), S(320f)) : "No filter", false);
			Separator();
			if (ImGui.MenuItem("Copy filter", "", false, filter.IsActive)) {
				// Keeps the whole query and its words. PasteFilter compares the clipboard with
				// these words to bring the clauses back.
				copiedFilter = filter;
				copiedFilterText = DescribeFilter(filter);
				Copy(copiedFilterText);
			}
			Record("filter.copy." + p.Id);
			Tip("Copies it in words; pasted into another panel's filter, its conditions come along.");
			if (ImGui.MenuItem("Paste filter")) {
				PasteFilter(p);
			}
			Record("filter.paste." + p.Id);
			// Others are the other filterable panels, and only those with an active filter are
			// offered for copying.
			PanelState[] others = tab.Panels.Where(o => o.Id != p.Id && WorkspaceLayout.Filterable(o.Kind)).ToArray();
			PanelState[] filtered = others.Where(o => FilterOf(o).IsActive).ToArray();
			if (filtered.Length != 0) {
				Separator();
				for (int i = 0; i < filtered.Length; i++) {
					PanelState other = filtered[i];
					// The "##from" suffix with the index keeps menu IDs unique when labels repeat.
					if (ImGui.MenuItem($"Copy from {FilterPanelLabel(other)} · {Fit(DescribeFilter(FilterOf(other)), S(200f))}##from{i}")) {
						SetPanelFilter(p, FilterOf(other));
					}
					Record($"filter.from.{p.Id}.{i}");
				}
			}
			if (others.Length != 0) {
				Separator();
				for (int i = 0; i < others.Length; i++) {
					PanelState other = others[i];
					bool following = p.FilterFollows == other.Id;
					// Following is disabled where WorkspaceLayout.FilterCircle reports that it
					// would close a loop.
					bool circular = !following && WorkspaceLayout.FilterCircle(tab, p.Id, other.Id);
					if (ImGui.MenuItem($"Follow {FilterPanelLabel(other)}'s filter##follow{i}", "", following, !circular)) {
						if (following) {
							// Choosing the panel already followed detaches this one and keeps the
							// current effective filter as its own.
							SetPanelFilter(p, filter);
						} else {
							p.FilterFollows = other.Id;
							// The cache takes the leader's filter at once so that this frame shows
							// it. The panel's own Filter is left untouched.
							panelFilters[p.Id] = FilterOf(other);
							SaveLayout();
						}
					}
					Record($"filter.follow.{p.Id}.{i}");
					if (circular) {
						Tip(FilterPanelLabel(other) + " follows this panel's filter already.");
					}
				}
			}
			Separator();
			if (Conditional(p) && ImGui.MenuItem("Conditions…", "Ctrl+Shift+F")) {
				conditionsFor = p.Id;
				conditionsRequested = true;
			}
			if (p.Kind == PanelKind.Files) {
				if (ImGui.MenuItem("Look below this folder too", "", p.FilesBelow)) {
					ToggleFilesBelow(p);
				}
				Record("files.filter.below." + p.Id);
				Tip(FilesBelowTip);
			}
			// Enabled while following as well, because clearing also ends following.
			if (ImGui.MenuItem("Clear filter", "", false, filter.IsActive || leader != null)) {
				SetPanelFilter(p, new FilterQuery());
			}
			Record("filter.clear." + p.Id);
			EndPopup();
		}
		ImGui.PopFont();
	}

	private void ToggleFilesBelow(PanelState p) {
		FilesView view = FilesOf(p);
		p.FilesBelow = !p.FilesBelow;
		view.BelowFor = "";
		SaveLayout();
	}

	// Pastes the clipboard's first line as the filter text, or the copied filter whole
	// when the clipboard still holds its words.
	private void PasteFilter(PanelState p) {
		Shell(_ => {
			string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
			// Only the first line is used. Trim also removes a '\r' left by splitting on '\n'.
			text = text.Split('\n')[0].Trim();
			// Clipboard words equal to the copied description paste the whole copied query with
			// its clauses. Any other text becomes plain filter text, capped at 256 characters like
			// the field's buffer.
			if (copiedFilter != null && text == copiedFilterText) {
				SetPanelFilter(p, copiedFilter);
			} else if (text.Length > 0) {
				SetPanelFilter(p, new FilterQuery { Text = text.Substring(0, Math.Min(text.Length, 256)) });
			} else {
				session.ReportMessage("There is no text on the clipboard.");
			}
		});
	}
}
