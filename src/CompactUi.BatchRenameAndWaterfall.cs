/*
 * Draws a modal dialog that renames many items at once from a live preview, and two activity
 * charts: a single ranked bar row and a waterfall of paths over time bins. The dialog lives only
 * while `batch` holds a view; setting it to null ends the dialog, and `BatchOpen` reports it. The
 * preview plan is rebuilt only when the options change, and confirmed renames go to `QueueRename`.
 * That method hands them to the job queue when one exists, so `FilesUndo` can step them back
 * through its history, and otherwise runs them through the shell. The waterfall uses `TimeTicks`
 * and `TickLabel` for its time axis.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
	/// <summary>Renaming many items at once with a live preview.
	/// Escape closes it.</summary>
	private unsafe void DrawBatchRename()
	{
		// No view means no dialog, so nothing is drawn until something assigns one.
		var view = this.batch;
		if (view is null) return;

		// `Requested` is a one-shot flag, cleared at once so `OpenPopup` runs for one frame per
		// request rather than every frame.
		if (view.Requested)
		{
			view.Requested = false;
			ImGui.OpenPopup("Rename items###brarivo.batch");
		}

		//@ pos batch-rename
		ImGui.SetNextWindowSize(new(MathF.Min(viewport.X - S(32), S(720)), 0), ImGuiCond.Always);
		// Size and position are reapplied every frame. The width is min(viewport width − 32, 720)
		// scaled, height 0 lets auto-resize choose, and the 0.5/0.5 pivot puts the window's centre
		// on the viewport's centre.
		ImGui.SetNextWindowPos(viewport / 2, ImGuiCond.Always, new(0.5f, 0.5f));
		var open = true;
		// When the user closes the modal with its close button, `open` turns false and the view is
		// dropped, so `BatchOpen` turns false.
		if (!ImGui.BeginPopupModal("Rename items###brarivo.batch", ref open, ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings))
		{
			if (!open) this.batch = null;
			return;
		}
		ActionDialogOpen = true;
		//@ id batch-rename

		UiFonts.Push(UiFonts.Strong);
		ImGui.TextUnformatted($"Rename {view.Items.Length:N0} items");
		ImGui.PopFont();

		var label = S(92);
		var third = S(220);
		// A row's caption in the label column; what follows it starts where the column ends.
		void RowCaption(string caption) {
			ImGui.AlignTextToFramePadding();
			TextDisabled(caption, false);
			ImGui.SameLine(label);
		}

		//@ pos batch-rename-find
		//@ more The words to replace in each name.
		RowCaption("Find");
		//@ click Find
		//@ more Inside the popup now; the first field is where the typing belongs.
		if (ImGui.IsWindowAppearing()) ImGui.SetKeyboardFocusHere();
		ImGui.SetNextItemWidth(third);
		InputText("##batch-find", ref view.Find, 260);
		Record("batch.find");
		Tip("Text to replace in each name. Leave it empty to change only the case, the additions or the numbers.");
		ImGui.SameLine(0, S(12));
		TextDisabled("with");
		ImGui.SameLine();
		ImGui.SetNextItemWidth(third);
		InputText("##batch-replace", ref view.Replace, 260);
		Record("batch.replace");
		// Indents the option checkboxes by the label column's width so they sit under the fields,
		// not under the captions.
		ImGui.SetCursorPosX(ImGui.GetCursorPosX() + label);
		Checkbox("regular expression", ref view.Regex);
		Tip("Find is a .NET regular expression; with it, $1 in the replacement puts back the first group.");
		ImGui.SameLine(0, S(12));
		Checkbox("match case", ref view.MatchCase);
		ImGui.SameLine(0, S(12));
		Checkbox("extension too", ref view.Extension);
		Tip("Off: a file's extension (.jpg) is kept as it is. Folders are always renamed whole.");

		RowCaption("Letters");
		var casing = Segmented("batch-case", BatchCases, view.Case, null, true, "batch.case");
		if (casing != view.Case) view.Case = casing;

		RowCaption("Add");
		ImGui.SetNextItemWidth(third);
		InputTextWithHint("##batch-before", "before the name", ref view.Before, 120);
		ImGui.SameLine(0, S(12));
		ImGui.SetNextItemWidth(third);
		InputTextWithHint("##batch-after", "after the name", ref view.After, 120);

		RowCaption("Number");
		var numbers = Segmented("batch-number", BatchNumbers, view.Number, null, true, "batch.number");
		if (numbers != view.Number) view.Number = numbers;
		// Start, step and digits are shown only for a numbering mode other than 0, and their
		// values stay in the view while hidden. `ValueField` is given 0–1,000,000 for start,
		// 1–1000 for step and 1–9 for digits.
		if (view.Number != 0)
		{
			var small = S(48);
			ImGui.SameLine(0, S(12));
			TextDisabled("from");
			ImGui.SameLine();
			ValueField("batch-start", ref view.Start, 0, 1000000, 1, small);
			ImGui.SameLine(0, S(8));
			TextDisabled("step");
			ImGui.SameLine();
			ValueField("batch-step", ref view.Step, 1, 1000, 1, small);
			ImGui.SameLine(0, S(8));
			TextDisabled("digits");
			ImGui.SameLine();
			ValueField("batch-digits", ref view.Digits, 1, 9, 1, small);
			Tip("At least this many digits, with zeros in front: 2 gives 01, 02 … 10.");
		}
		//@ pos batch-rename-rows

		var options = BatchOptions(view);
		if (view.PlanFor != options)
		{
			// The plan is rebuilt only when the options differ from those it was last built for,
			// so idle frames reuse it. The unticked set `Left` is not part of the options, so
			// ticking rows never re-plans. `Taken.Contains` goes to `Plan` as its test for names.
			view.Plan = BatchRename.Plan(view.Items, options, view.Taken.Contains);
			view.PlanFor = options;
		}

		//@ more Grey: the name stays. Amber: the name cannot be used, and Rename stays off until it can.
		ImGui.Spacing();
		// The height holds the rows plus the header, capped at 14 lines. For example, 5 rows give
		// 6 lines, and 40 rows give 14 lines with the rest reached by scrolling.
		var height = MathF.Min(view.Plan.Length + 1, 14) * ImGui.GetFrameHeightWithSpacing();
		if (ImGui.BeginTable("batch-rows", 3, ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.ScrollY, new(0, height)))
		{
			ImGui.TableSetupColumn("", ImGuiTableColumnFlags.WidthFixed, ImGui.GetFrameHeight());
			ImGui.TableSetupColumn("Name now", ImGuiTableColumnFlags.WidthStretch);
			ImGui.TableSetupColumn("New name", ImGuiTableColumnFlags.WidthStretch);
			// Freezes the header row so the column titles stay visible while scrolling.
			ImGui.TableSetupScrollFreeze(0, 1);
			HeaderRow(["Untick a row to leave that item as it is.",
				"",
				"Grey when the name stays; amber when it cannot be used (point at it for why)."]);

			// The clipper visits only the rows on screen, so long plans cost little per frame. It
			// is created natively here and must be ended and destroyed after the loop.
			var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
			clipper.Begin(view.Plan.Length);
			while (clipper.Step())
				for (var r = clipper.DisplayStart; r < clipper.DisplayEnd; r++)
				{
					var row = view.Plan[r];
					ImGui.TableNextRow();
					ImGui.TableNextColumn();
					// `Left` holds the paths the user unticked. A path missing from it counts as
					// chosen, so ticking removes it and unticking adds it.
					var chosen = !view.Left.Contains(row.Path);
					if (Checkbox($"##batch-row{r}", ref chosen))
						if (chosen) view.Left.Remove(row.Path);
						else view.Left.Add(row.Path);

					ImGui.TableNextColumn();
					ImGui.AlignTextToFramePadding(); // so the name sits level with its checkbox
					if (chosen) Text(row.Name);
					else TextDisabled(row.Name);
					ImGui.TableNextColumn();
					ImGui.AlignTextToFramePadding();
					// A new name is grey when its row is unticked, or when it neither changes nor
					// has a problem. It is amber with the problem as a tip when it cannot be used,
					// and normal text otherwise.
					if (!chosen || row.Problem is null && !row.Changes) TextDisabled(row.NewName);
					else if (row.Problem is not null)
					{
						TextColored(Palette.Warn, row.NewName);
						Tip(row.Problem);
					}
					else Text(row.NewName);
				}
			clipper.End();
			clipper.Destroy();
			ImGui.EndTable();
		}

		//@ pos batch-rename-foot
		//@ more The renames are one step of the history, so one Ctrl+Z puts them all back.
		var chosenRows = view.Plan.Where(r => !view.Left.Contains(r.Path)).ToArray();
		var changed = chosenRows.Count(r => r.Changes);
		var blocked = chosenRows.Count(r => r.Problem is not null);
		if (blocked > 0)
			TextColored(Palette.Warn, $"{blocked:N0} name{(blocked == 1 ? "" : "s")} cannot be used as {(blocked == 1 ? "it stands" : "they stand")}: change the options, or untick {(blocked == 1 ? "that row" : "those rows")}.");
		else TextDisabled(changed > 0 ? $"{changed:N0} item{(changed == 1 ? "" : "s")} will be renamed, as one step that Ctrl+Z undoes." : "No name changes yet.");
		var close = false;
		// Rename stays off when no chosen row changes, when any chosen row is blocked, or while
		// `Frozen` is set.
		ImGui.BeginDisabled(changed == 0 || blocked > 0 || Frozen);
		if (Button(changed > 0 ? $"Rename {changed:N0}" : "Rename"))
		{
			// Only rows whose name actually changes are sent, each paired with the target path
			// that `BatchRename.Target` builds for it.
			QueueRename([.. chosenRows.Where(r => r.Changes).Select(r => (r.Path, BatchRename.Target(r)))]);
			close = true;
		}
		ImGui.EndDisabled();
		Record("batch.confirm");
		ImGui.SameLine();
		// Escape closes the dialog only when no text field wants input, so pressing Escape inside
		// a field does not close it.
		if (Button("Cancel") || (ImGui.IsKeyPressed(ImGuiKey.Escape, false) && !ImGui.GetIO().WantTextInput))
			close = true;
		Record("batch.cancel");
		if (close)
		{
			// `EndPopup` still follows because `BeginPopupModal` returned true this frame.
			this.batch = null;
			ImGui.CloseCurrentPopup();
		}
		EndPopup();
	}

	/// <summary>
	/// `EnqueueHistory` returning null means nothing was queued. The message tells an empty history
	/// apart from a queue that would not take the step.
	/// </summary>
	private void FilesUndo(bool redo = false)
	{
		if (Jobs is not { } j) return;
		if (j.EnqueueHistory(redo, JobOriginId, null) is null)
			session.ReportMessage(redo
				? (j.History.NextRedo is null ? "Nothing to redo." : "32 file jobs are waiting already.")
				: (j.History.NextUndo is null ? "Nothing to undo." : "32 file jobs are waiting already."));
	}

	private void QueueRename((string Path, string NewPath)[] pairs)
	{
		// An empty list queues nothing and never reaches the shell.
		if (pairs.Length == 0) return;
		if (Jobs is { } j)
		{
			// With a job queue, the whole list goes as one job. A null result means it was
			// refused, and the user is told to retry.
			if (j.EnqueueRename(pairs, JobOriginId) is null)
				session.ReportMessage("32 file jobs are waiting already; try again when some have finished.");
			return;
		}
		// Without a job queue, a single rename uses `ShellActions.Rename` with just the new file
		// name, and several use `FileRenames.Run`. After either, each distinct parent folder is
		// refreshed once; folders are compared case-insensitively, so two spellings of one folder
		// refresh once.
		Shell(owner =>
		{
			if (pairs.Length == 1) ShellActions.Rename(owner, pairs[0].Path, Path.GetFileName(pairs[0].NewPath));
			else FileRenames.Run(pairs);
			foreach (var folder in pairs.Select(p => Paths.Parent(p.Path)).Distinct(StringComparer.OrdinalIgnoreCase))
				session.Browser.Refresh(folder);
		});
	}

	internal bool BatchOpen => batch is not null;

	internal void SetBatchNumbering(int digits)
	{
		// Has effect only while the dialog is open. It switches numbering to mode 1 and sets the
		// digit count.
		if (batch is not { } view) return;
		view.Number = 1;
		view.Digits = digits;
	}

	/// <summary>
	/// Empty when there is no job queue or no step to undo.
	/// </summary>
	internal string UndoLabel => Jobs?.History.NextUndo?.Label ?? "";

	#region Recently changed files

	/// <summary>One ranked row: a name and a bar of writes, reads and changes out of the
	/// same maximum, so the counts compare at a glance.</summary>
	private bool RankedRow(string id, string prefix, string name, string suffix,
		long writes, long reads, long changes, long max, string value, string tip, bool watched = false, LinkRef? link = null)
	{
		// A full-width `Selectable` one text line tall takes the hover and click. Everything
		// visible is then drawn straight onto the window's draw list over it.
		var screen = ImGui.GetCursorScreenPos();
		var width = ImGui.GetContentRegionAvail().X;
		var height = ImGui.GetTextLineHeight();
		ImGui.PushID(id);
		var clicked = ImGui.Selectable("##ranked", false, ImGuiSelectableFlags.None, new(width, height));
		ImGui.PopID();
		Tip(tip);
		if (link is { } item)
		{
			HoverIf(item);
			MarkRow(screen, screen + new Vector2(width, height), item);
		}

		var draw = ImGui.GetWindowDrawList();
		var valueWidth = ImGui.CalcTextSize(value).X;
		// The name gets 46% of the width and the bar starts 8 scaled units after it. The bar's
		// width is what remains after the value and 16 units, never below 0. For example, with
		// width 500, value 40 and scale 1, the bar starts at x+238 and is 214 wide.
		var barWidth = width * 0.46f;
		var barX = screen.X + barWidth + S(8);
		var barSpace = MathF.Max(0, width - barWidth - valueWidth - S(16));

		// The name keeps its own end on screen, so depth never hides what sorts it apart.
		var at = screen.X;
		var kept = Fit(name, barWidth);
		var keepWidth = ImGui.CalcTextSize(kept).X;
		// The name is fitted first. The prefix gets only the width the name leaves, and no prefix
		// is drawn when that is nothing.
		var tail = prefix.Length > 0 ? FitStart(prefix, MathF.Max(0, barWidth - keepWidth)) : "";
		if (tail.Length > 0)
		{
			draw.AddText(new(at, screen.Y), Palette.U(Palette.Faint), tail);
			at += ImGui.CalcTextSize(tail).X;
		}
		draw.AddText(new(at, screen.Y), Palette.U(watched ? Palette.Watched : Palette.Primary), kept);
		at += keepWidth + S(5);
		// The suffix is drawn only if the name ended before the bar area, and it is fitted to the
		// gap left.
		if (suffix.Length > 0 && at < screen.X + barWidth)
			draw.AddText(new(at, screen.Y), Palette.U(Palette.Faint), Fit(suffix, screen.X + barWidth - at));

		var barTop = screen.Y + height * 0.3f;
		var barBottom = screen.Y + height * 0.7f;
		draw.AddRectFilled(new(barX, barTop), new(barX + barSpace, barBottom), Palette.U(Palette.Track));
		var total = writes + reads + changes;
		// The filled length is the total's share of `max`, and `Math.Max(1, max)` keeps a zero max
		// from dividing by zero. For example, a 214-wide bar with total 30 and max 60 fills 107.
		var fill = barSpace * total / Math.Max(1, max);
		var edge = barX;
		foreach (var (value_, color) in new[] { (writes, Palette.Write), (reads, Palette.Read), (changes, Palette.Change) })
			if (value_ > 0 && total > 0)
			{
				// Each nonzero kind gets at least 1 unit so tiny counts still show, drawn in
				// write, read, change order from the left.
				var piece = MathF.Max(1, fill * value_ / total);
				draw.AddRectFilled(new(edge, barTop), new(edge + piece, barBottom), Palette.U(color));
				edge += piece;
			}
		Bevel.Draw(draw, new(barX, barTop), new(barX + barSpace, barBottom), Relief.SoftSunken);
		draw.AddText(screen + new Vector2(width - valueWidth, 0), Palette.U(Palette.Body), value);
		return clicked;
	}

	#region Activity waterfall

	/// <summary>How far back a tick is: seconds under a minute, minutes beyond.</summary>
	private static string TickLabel(double secondsAgo)
	{
		// Zero or negative means "now". For example, 45 gives "−45s" and 180 gives "−3m".
		if (secondsAgo <= 0) return "now";
		return secondsAgo < 60 ? $"−{secondsAgo:0}s" : $"−{secondsAgo / 60:0}m";
	}

	/// <summary>Labels along a chart's foot at steps that grow with the window, so the axis
	/// reads in round units instead of arbitrary fractions.</summary>
	private void TimeTicks(ImDrawListPtr draw, float plotX, float plotWidth, float y, TimelineWindow window)
	{
		// Ticks fall every 60 s for windows up to 5 min, every 180 s up to 15 min, and every 600 s
		// beyond. The 0.5 s slack lets the far-end tick survive floating-point drift, so a 300 s
		// window gets labels at 0, 60, …, 300.
		var step = window.Seconds <= 300 ? 60.0 : window.Seconds <= 900 ? 180 : 600;
		for (var ago = 0.0; ago <= window.Seconds + 0.5; ago += step)
		{
			// Zero seconds ago maps to the plot's right edge, and the whole window maps to its
			// left edge.
			var x = plotX + plotWidth * (float)(1 - ago / window.Seconds);
			var label = TickLabel(ago);
			var width = ImGui.CalcTextSize(label).X;
			// The label centres on its tick but is clamped to stay inside the plot.
			var at = Clamp(x - width / 2, plotX, plotX + plotWidth - width);
			draw.AddLine(new(x, y - S(3)), new(x, y), Palette.U(Palette.Faint));
			draw.AddText(new(at, y + S(1)), Palette.U(Palette.Faint), label);
		}
	}

	/// <summary>Paths as rows over the chosen window, one cell per bin, shaded by how busy it
	/// was and coloured by the kind of access that led.</summary>
	private void Waterfall(string id, TimelineRow[] rows, TimelineWindow window, bool traced, string empty, string detail)
	{
		var size = ImGui.GetContentRegionAvail();
		if (rows.Length == 0)
		{
			// With no root open and none opening, the user is asked to open a folder. Otherwise
			// the empty message explains the blank chart.
			if (session.Status.Root.Length == 0 && !session.Opening) OpenFolderNote(detail);
			else EmptyNote(empty, detail);
			return;
		}
		var draw = ImGui.GetWindowDrawList();
		var origin = ImGui.GetCursorScreenPos();
		var textHeight = ImGui.GetTextLineHeight();
		var time = textHeight + S(4);
		var labelSpace = Clamp(size.X * 0.24f, S(110), S(240));
		var countSpace = S(52);
		var plotX = origin.X + labelSpace + S(8);
		var plotWidth = Math.Max(S(20), size.X - labelSpace - countSpace - S(16));
		// The rows share the height left after the axis, clamped between one text line + 2 and
		// max(that, 20). For example, 380 free units and 10 rows give 38, clamped to 20, and
		// `visible` is then min(10, 19) = 10.
		var at = Clamp((size.Y - time) / Math.Max(1, rows.Length), textHeight + S(2), Math.Max(textHeight + S(2), S(20)));
		var visible = Math.Max(0, Math.Min(rows.Length, (int)((size.Y - time) / at)));
		if (visible == 0) return;

		var bins = window.Bins;
		var cellWidth = plotWidth / bins;
		// `peak` starts at 1 so `scale` is at least log 2 and never zero. Only visible rows are
		// counted.
		var peak = 1f;
		for (var r = 0; r < visible; r++)
			for (var b = 0; b < bins; b++)
				peak = Math.Max(peak, rows[r].Writes[b] + rows[r].Reads[b] + rows[r].Changes[b]);
		var scale = Math.Log(1 + peak);

		draw.AddRectFilled(new(plotX, origin.Y), new(plotX + plotWidth, origin.Y + visible * at), Palette.U(Palette.Plot));
		var cursor = ImGui.GetMousePos();
		var hovered = -1;
		var hoveredTime = -1;
		// One invisible button over the rows and axis provides the hover and click. The cells
		// themselves are only drawn.
		ImGui.InvisibleButton($"{id}-waterfall", new(Math.Max(1, size.X), visible * at + time));
		var fresh = ImGui.IsItemHovered();
		var picked = ImGui.IsItemClicked();
		// A row is hovered only above the axis strip, and a bin only when the cursor is also
		// inside the plot.
		if (fresh && cursor.Y < origin.Y + visible * at)
		{
			hovered = (int)((cursor.Y - origin.Y) / at);
			if (cursor.X >= plotX && cursor.X < plotX + plotWidth)
			{
				hoveredTime = (int)((cursor.X - plotX) / cellWidth);
				PointTime(window, plotX, plotWidth, cursor.X);
			}
		}
		if (hovered >= 0) hoverNext = new LinkRef("", null, rows[hovered].Path, null, false, true, null);
		for (var r = 0; r < visible; r++)
		{
			var row = rows[r];
			var top = origin.Y + r * at;
			var mid = top + (at - textHeight) / 2;
			if (r == hovered) draw.AddRectFilled(new(origin.X - S(4), top), new(origin.X + size.X, top + at), Palette.U(Palette.Raised, 0.7f));
			else MarkRow(new(origin.X - S(4), top), new(origin.X + size.X, top + at), new LinkRef("", null, row.Path, null, false, true, null));

			// The names keep their own end on screen, so depth never hides what tells the rows apart.
			var leaf = Fit(row.Leaf, labelSpace);
			var leafWidth = ImGui.CalcTextSize(leaf).X;
			// The parent part gets whatever width the leaf leaves, and the pair is right-aligned
			// to the label column's edge.
			var tail = FitStart(row.Parent, labelSpace - leafWidth);
			var x = origin.X + labelSpace - leafWidth - ImGui.CalcTextSize(tail).X;
			if (tail.Length > 0) draw.AddText(new(x, mid), Palette.U(Palette.Faint), tail);
			draw.AddText(new(origin.X + labelSpace - leafWidth, mid), Palette.U(row.Direct ? Palette.WatchText : Palette.Body), leaf);

			// A 1-unit gap separates cells only when they are at least 3 units wide.
			var gap = cellWidth >= 3 ? 1 : 0;
			for (var b = 0; b < bins; b++)
			{
				var writes = (float)row.Writes[b];
				var reads = (float)row.Reads[b];
				var changes = (float)row.Changes[b];
				var both = writes + reads + changes;
				if (both <= 0) continue;
				// Ruled off by the bin with the largest mix of the three, on a log curve so a real
				// burst stands out from steady background traffic instead of flattening it; the
				// colour alone says which kind it was.
				var step = Math.Clamp((int)Math.Ceiling(Math.Log(1 + both) / scale * 5) - 1, 0, 4);
				// A bin with only changes uses the change ramp. Otherwise writes win ties against
				// reads.
				uint color = writes + reads <= 0 ? Palette.ChangeRamp[step]
					: writes >= reads ? Palette.WriteRamp[step] : Palette.ReadRamp[step];
				var cellX = plotX + b * cellWidth;
				draw.AddRectFilled(new(cellX, top + 1), new(cellX + Math.Max(1, cellWidth - gap), top + at - 1), color);
			}

			var count = Count(row.Total);
			draw.AddText(new(origin.X + size.X - ImGui.CalcTextSize(count).X, mid), Palette.U(Palette.Muted), count);
		}
		Bevel.Draw(draw, new(plotX, origin.Y), new(plotX + plotWidth, origin.Y + visible * at), Relief.SoftSunken);
		// Outlines the hovered bin's column across every visible row.
		if (hoveredTime >= 0) draw.AddRect(new(plotX + hoveredTime * cellWidth, origin.Y),
			new(plotX + (hoveredTime + 1) * cellWidth, origin.Y + visible * at), Palette.U(Palette.Primary, 0.35f));
		DrawTimeCursor(draw, window, plotX, plotWidth, origin.Y, origin.Y + visible * at);
		TimeTicks(draw, plotX, plotWidth, origin.Y + visible * at + S(3), window);
		if (hovered >= 0)
		{
			var row = rows[hovered];
			ImGui.BeginTooltip();
			ImGui.TextUnformatted(row.Path);
			if (hoveredTime >= 0)
			{
				// The last bin ends at `EndUtc`, and each earlier bin ends one `BinSeconds`
				// sooner. With 60 bins and bin 57 hovered, the bin ends two bin lengths before
				// `EndUtc`.
				var end = window.EndUtc - TimeSpan.FromSeconds((bins - 1 - hoveredTime) * window.BinSeconds);
				TextColored(Palette.Muted, $"{(end - TimeSpan.FromSeconds(window.BinSeconds)).ToLocalTime():HH:mm:ss}–{end.ToLocalTime():HH:mm:ss}");
				// Write and read counts appear only for traced data, while change counts always
				// do.
				if (traced) ImGui.TextUnformatted($"Writes {row.Writes[hoveredTime]:N0} · reads {row.Reads[hoveredTime]:N0} requests");
				ImGui.TextUnformatted($"Changes {row.Changes[hoveredTime]:N0}");
			}
			else TextColored(Palette.Muted, $"{window.Seconds / 60:0} min: writes {row.WriteTotal:N0} · reads {row.ReadTotal:N0} · changes {row.ChangeTotal:N0}");
			if (row.Direct) TextColored(Palette.WatchText, "Touched by the program itself");
			TextColored(Palette.Faint, "Counts are requests and notifications, not bytes. Click to locate.");
			EndTooltip();
			if (picked)
			{
				// A click locates only paths under the current root; any other path gets a message
				// instead.
				if (Paths.Under(row.Path, session.Status.Root)) LocatePath(row.Path, false);
				else session.ReportMessage("Outside the current root; it is not drawn on the map.");
			}
		}
		// Rows that did not fit are summarised by count under the chart.
		if (rows.Length > visible)
			draw.AddText(new(origin.X, origin.Y + visible * at + S(1)), Palette.U(Palette.Faint), $"+{rows.Length - visible} more");
	}
	#endregion
	#endregion
}
