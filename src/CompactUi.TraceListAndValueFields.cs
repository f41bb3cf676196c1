/*
 * Draws the "Files it touches" list for a trace tab and supplies the numeric value field used
 * elsewhere, along with its number and duration parsers and the small file-icon helpers. The trace
 * list reads the session's program-trace state each frame. It builds one status line and one
 * action button from that state, then fills a sortable table whose sort column is stored on the
 * PanelState and saved with the layout. The value field keeps its in-progress typing and dragging
 * in shared fields (valueEditId, valueEditText, valueEditFocus, valueEditFrames, valueDrag), so
 * only one field can be typed into or dragged at a time. Dragged and ParseNumber do the maths for
 * drags, wheel turns and typed input.
 */
using System.Globalization;
using System.Numerics;
using ImGuiNET;
using BrariVo;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Returns early with a note when the tab is not a trace tab, or when there is no trace request
    /// or no spectate context, so everything below can rely on both being set.
    /// </summary>
    private unsafe void DrawTraceList(WorkspaceTab tab, PanelState panel)
    {
        if (!WorkspaceLayout.IsTraceTab(tab))
        {
            EmptyNote("Files it touches shows which files a traced program uses. Choose Trace a "
                + "program in Operations.", "");
            return;
        }
        var request = TraceRequest(tab, panel);
        var spectate = tab.Context?.Spectate;
        if (request == null || spectate == null)
        {
            EmptyNote("Not tracing. Choose a program in the About chip.", "");
            return;
        }

        bool tracking = session.Application.HasProgramTrace(tab.Id, request.Path);
        var trace = CurrentTraceRows(tab, request, instruments);
        // tracking means the application holds a trace for this tab and program path. active also
        // needs the current rows to be live and to carry a start time.
        bool active = tracking && trace is { Live: true, SinceUtc: not null };
        var traceScopes = session.Application.TraceScopes;
        // With four or more scopes already open and none of them for this path (compared
        // case-insensitively), the status shows the trace limit. Example: four scopes for other
        // programs gives true, while four scopes with one for this path gives false.
        bool atTraceLimit = traceScopes.Length >= 4 && !traceScopes.Any(
            scope => scope.Path.Equals(request.Path, StringComparison.OrdinalIgnoreCase));
        // starting means a trace exists but has not gone live, and nothing blocks it: elevation is
        // allowed, the user has not declined it, any error is only the attribution-requires
        // message, file I/O is enabled and nothing is paused.
        bool starting = tracking && !active && allowElevation
            && !ApplicationSession.TraceDeclined(trace?.Error)
            && (trace?.Error == null || trace.Error
                .StartsWith("File I/O attribution requires", StringComparison.Ordinal))
            && session.FileIoSnapshot.Enabled && !session.PausedAll;
        bool lost = trace is { LostEvents: > 0 } or { DroppedRecords: > 0 };
        // The branches are tried in order: Pro gate, live summary, limit, no elevation, declined,
        // starting, a reported error, and finally "Not tracing". Example: live since 14:05 with
        // 1234 paths, 50 more touched and a lower-bound flag gives "Tracing since 14:05 · 1,234
        // files listed · at least 50 more touched", with the digit grouping depending on the
        // current culture.
        string text = !TraceProAllowed ? TraceNeedsPro
            : active
                ? $"Tracing since {trace!.SinceUtc!.Value.ToLocalTime():HH:mm} · "
                    + $"{trace.ObservedPaths?.ToString("N0") ?? "—"} files"
                    + (trace.MoreTouched <= 0 ? ""
                        : $" listed · {(trace.MoreIsLowerBound ? "at least " : "")}"
                        + $"{trace.MoreTouched:N0} more touched")
                    + (trace.Running == false ? " · not running now" : "")
                : atTraceLimit ? TraceLimit
                : tracking && !allowElevation ? TraceNoElevation
                : tracking && ApplicationSession.TraceDeclined(trace?.Error)
                    ? "Windows said no to administrator rights."
                : starting ? "Starting: Windows asks for administrator rights"
                : tracking && trace?.Error is { Length: > 0 } reason
                    && session.FileIoSnapshot.Enabled ? reason
                : "Not tracing";
        if (lost) text += " · some activity was missed";
        TextWrapped(text);
        Record("trace.list");
        if (text == TraceNoElevation) Record("trace.no-administrator");
        if (lost) Tip($"{trace!.LostEvents:N0} events lost · {trace.DroppedRecords:N0} records " +
            "dropped.\nAfter Windows loses events, the helper follows the program again within " +
            "seconds. Files it had open stay unnamed until it reopens them.");
        // All trace buttons are disabled while Frozen. TraceListButton picks at most one of Pro,
        // Stop or Start.
        ImGui.BeginDisabled(Frozen);
        switch (TraceListButton(tracking, active, starting, TraceProAllowed))
        {
            case TraceListAction.Pro:
                if (SmallButton("BrariVo Pro")) ProRequired(ProFeature.FileIo);
                break;
            case TraceListAction.Stop:
                if (SmallButton("Stop tracing"))
                    Run(() => session.Application.StopProgramTraceAsync(tab.Id));
                break;
            case TraceListAction.Start:
                // Both clicks are read before the test, so a plain click and the new-window click
                // both queue the trace. addClicked tells the queue which of the two it was.
                bool startClicked = SmallButton(TraceAction);
                bool addClicked = NewWindowClick();
                if (startClicked || addClicked)
                    QueueTraceProgramFromUser(spectate, addClicked);
                Tip(TraceProgramHint(spectate.Identity, true)
                    + "\nMiddle-click: new window");
                break;
        }
        ImGui.EndDisabled();

        TraceFileRow[] rows = trace?.Rows ?? [];
        // The row source is lazy, and when called it checks again that the trace is still
        // registered and its scope is still listed. If not, it offers no rows.
        OfferTable(panel, TraceHeaders, () => trace is { } completed
            && session.Application.HasProgramTrace(tab.Id, request.Path)
            && session.Application.TraceScopes.Contains(completed.Scope)
                ? rows.Select(TraceCells) : []);
        // The table fills the remaining height but is never shorter than 50. When BeginTable
        // returns false the method returns without calling EndTable, which is how ImGui tables are
        // meant to be closed.
        if (!ImGui.BeginTable("trace-files" + panel.Id, TraceHeaders.Length,
            ImGuiTableFlags.Sortable | ImGuiTableFlags.Resizable
                | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY
                | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable
                | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV
                | ImGuiTableFlags.SizingFixedFit,
            new Vector2(0, Math.Max(50, ImGui.GetContentRegionAvail().Y)))) return;
        // Widths are given in column order. Column indices double as TraceFileSort values, as the
        // cast below shows.
        float[] traceWidths = [158, 200, 68, 68, 108, 62];
        for (int c = 0; c < TraceHeaders.Length; c++)
        {
            var flags = ImGuiTableColumnFlags.WidthFixed;
            // The stored sort column becomes the default sort in the stored direction. Read,
            // Written and Last otherwise sort descending on their first click.
            if (c == (int)request.Sort)
                flags |= ImGuiTableColumnFlags.DefaultSort | (request.Descending
                    ? ImGuiTableColumnFlags.PreferSortDescending
                    : ImGuiTableColumnFlags.PreferSortAscending);
            else if ((TraceFileSort)c is TraceFileSort.Read or TraceFileSort.Written
                or TraceFileSort.Last)
                flags |= ImGuiTableColumnFlags.PreferSortDescending;
            // Column user ids are index plus one, so a HeaderSort column of 0 means "no column".
            // That is why it is checked with > 0 and turned back into an index by subtracting one.
            ImGui.TableSetupColumn(TraceHeaders[c], flags, DataColumnWidth(traceWidths[c]),
                (uint)c + 1);
        }
        ImGui.TableSetupScrollFreeze(0, 1);
        if (!Frozen && HeaderSort() is { } sort && sort.Column > 0)
        {
            int stored = (int)sort.Column - 1;
            // The panel is written and the layout saved only when the header sort differs from the
            // stored one, so an unchanged sort saves nothing.
            if (stored != (int)request.Sort || sort.Descending != request.Descending)
            {
                panel.SortColumn = stored;
                panel.SortDescending = sort.Descending;
                SaveLayout();
            }
        }
        HeaderRow(["", "", "Bytes requested to read.", "Bytes requested to write.",
            "Other observed requests.", "Last observed operation time."]);
        // The clipper submits only the visible rows. It is created natively and destroyed after
        // End.
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        clipper.Begin(rows.Length);
        while (clipper.Step())
            for (int i = clipper.DisplayStart; i < clipper.DisplayEnd; i++)
                DrawTraceFile(rows[i], i);
        clipper.End();
        clipper.Destroy();
        ImGui.EndTable();
    }

    /// <summary>
    /// Draws one table row. PushID on the path keeps item ids unique across rows, and the name cell
    /// is a span-all selectable, so clicking anywhere in the row selects the file.
    /// </summary>
    private void DrawTraceFile(TraceFileRow row, int index)
    {
        var item = ObservedFileItem(row.Path);
        ImGui.TableNextRow();
        ImGui.TableNextColumn();
        ImGui.PushID(row.Path);
        // "###name" fixes the id, so a label shortened by FitCell still keeps the same identity.
        if (ImGui.Selectable(FitCell(row.Name) + "###name",
            Selected?.Path.Equals(row.Path, StringComparison.OrdinalIgnoreCase) ?? false,
            ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowDoubleClick))
        {
            SelectObservedFile(row.Path);
            if (!Frozen && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
            {
                // On double-click, a file under the session root (when a root is set) is located
                // relative to it. Any other file is opened in the Files browser through a fresh
                // BrowseEntry.
                if (session.Status.Root.Length > 0 && Paths.Under(row.Path, session.Status.Root))
                    LocateRelative(row.Folder);
                else ShowFileInFiles(
                    new BrowseEntry(row.Path, row.Name, false, 0, null, false), false);
            }
        }
        if (index == 0) Record("trace.list.row.0");
        RowContext(item);
        // Both flags give "The program and its descendants", Direct alone gives "The program", and
        // any other combination gives "A process it started".
        string actor = row.Direct && row.Descendant ? "The program and its descendants"
            : row.Direct ? "The program" : "A process it started";
        Tip($"{row.Path}\n{actor}\nFirst {row.FirstUtc.ToLocalTime():HH:mm:ss} · " +
            $"Last {row.LastUtc.ToLocalTime():HH:mm:ss}");
        ImGui.PopID();
        ImGui.TableNextColumn();
        TextDisabled(row.Folder, true);
        ImGui.TableNextColumn();
        // The byte counts show only when at least one request of that kind was seen. Otherwise the
        // cell shows a dash and has no tip.
        Text(row.Reads > 0 ? Bytes((long)row.ReadBytes) : "—");
        if (row.Reads > 0) Tip($"{row.Reads:N0} read requests");
        ImGui.TableNextColumn();
        Text(row.Writes > 0 ? Bytes((long)row.WrittenBytes) : "—");
        if (row.Writes > 0) Tip($"{row.Writes:N0} write requests");
        ImGui.TableNextColumn();
        TextDisabled(row.Also.Length > 0 ? row.Also : "—");
        ImGui.TableNextColumn();
        TextDisabled(row.LastUtc.ToLocalTime().ToString("HH:mm:ss"));
    }

    // ── Numeric entry ───────────────────────────────────────────────────────────────────────

    internal static ValueKind Decimal(string format, string unit = "", double step = .01) => new(
        v => v.ToString(format, CultureInfo.InvariantCulture) + unit, ParseNumber, step, .02);

    /// <summary>The numeric prefix that remains when the typed unit is stripped.</summary>
    internal static double? ParseNumber(string text)
    {
        // Keeps only the leading run of digits, dots, commas and signs, and turns commas into
        // dots. Examples: "12,5 px" becomes 12.5, "1,234" becomes 1.234, "1e5" stops at the e and
        // becomes 1, and text starting with a letter becomes null.
        string s = new string(text.Trim()
            .TakeWhile(c => char.IsDigit(c) || c is '.' or ',' or '-' or '+').ToArray())
            .Replace(',', '.');
        // IsFinite rejects a digit string so long that it parses to infinity.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
            && double.IsFinite(n) ? n : null;
    }

    /// <summary>Durations are typed with an optional h, min or s unit and returned in seconds.</summary>
    internal static double? ParseDuration(string text)
    {
        // Spaces are removed and the text is lowercased before the unit is looked at.
        string t = text.Trim().ToLowerInvariant().Replace(" ", "");
        // A trailing h means hours, min, mins or m means minutes, and anything else, including s,
        // means seconds. Example: "1.5 h" gives 5400 and "2 min" gives 120.
        double scale = t.EndsWith('h') ? 3600 : t.EndsWith("min") || t.EndsWith("mins") || t.EndsWith('m') ? 60 : 1;
        // TrimEnd strips any trailing run of the unit letters, so "90s" becomes "90" and "2mins"
        // becomes "2".
        double? n = ParseNumber(t.TrimEnd('h', 'm', 'i', 'n', 's'));
        return n is not { } value ? null : value * scale;
    }

    /// <summary>
    /// Hours are used only when the seconds are a multiple of 360 (a tenth of an hour), and minutes
    /// only for a multiple of 6 (a tenth of a minute), so one decimal place is always exact.
    /// Example: 5400 gives "1.5 h", 90 gives "1.5 min" and 3601 gives "3601 s".
    /// </summary>
    internal static string SpanText(double seconds) => seconds >= 3600
        && seconds % 360 == 0 ? $"{seconds / 3600:0.#} h"
        : seconds >= 60 && seconds % 6 == 0 ? $"{seconds / 60:0.#} min" : $"{seconds:0} s";

    /// <summary>Each pixel of pointer movement is one step, growing with the value; Shift makes
    /// steps ten times finer. The result is snapped to the step and clamped.</summary>
    internal static double Dragged(double start, int pixels, ValueKind kind, double min,
        double max, bool fine)
    {
        double value = start, scale = fine ? .1 : 1;
        // The 4000 cap keeps an accidental large drag finite.
        for (int i = 0, n = Math.Min(Math.Abs(pixels), 4000); i < n; i++)
        {
            // Each step is the larger of the fixed step and a share of the current size. Example:
            // Decimal has step .01 and growth .02, so one pixel from 10 adds max(.01, .2) and
            // reaches 10.2.
            value += Math.Sign(pixels) * Math.Max(kind.Step, Math.Abs(value) * kind.Growth) * scale;
            // Stepping stops at the first bound reached. The clamp below then pulls any overshoot
            // back into range.
            if (value <= min || value >= max) break;
        }
        // Snapping uses a grid ten times finer when fine is set. Example: step .01 with Shift
        // snaps to .001.
        return Math.Clamp(Math.Round(value / (kind.Step * scale)) * kind.Step * scale,
            min, max);
    }

    /// <summary>A number field: drag or scroll to change it, click to type, right-click to
    /// reset, copy or paste. Returns whether the value changed.</summary>
    private bool ValueField(string id, ref double value, double min, double max, double defaultValue,
        ValueKind kind, float width, string tip = "")
    {
        // When this id is the one being typed into, the field shows a text input. Otherwise it is
        // a drawn drag frame.
        double initial = value;
        ImGui.PushID("value-" + id);
        float height = ImGui.GetFrameHeight();
        if (valueEditId == id)
        {
            ImGui.SetNextItemWidth(width);
            // Focus is requested only once. The frame counter restarts so the loss-of-focus check
            // below gives the input time to take focus.
            if (valueEditFocus) { ImGui.SetKeyboardFocusHere(); valueEditFocus = false;
                valueEditFrames = 0; }
            bool changed = ImGui.InputText("##type", ref valueEditText, 64,
                ImGuiInputTextFlags.AutoSelectAll | ImGuiInputTextFlags.EnterReturnsTrue);
            ItemRelief(Relief.Sunken);
            Record("value." + id);
            // With EnterReturnsTrue this is true only on Enter. Text that cannot be parsed leaves
            // the value as it was but still closes the edit.
            if (changed)
            {
                if (kind.Parse(valueEditText) is { } typed)
                    value = Math.Clamp(typed, min, max);
                valueEditId = "";
            }
            else if (ImGui.IsKeyPressed(ImGuiKey.Escape)
                // Escape, or losing focus once the edit has had two frames to take it, cancels.
                || (++valueEditFrames > 2 && !ImGui.IsItemActive()))
                valueEditId = "";
            ImGui.PopID();
            return value != initial;
        }
        var origin = ImGui.GetCursorScreenPos();
        var frame = new Vector2(Math.Max(1, width), height);
        // The invisible button only provides hover, press and drag handling. The frame and text
        // are painted later through the draw list.
        ImGui.InvisibleButton("##drag", frame);
        bool hovered = ImGui.IsItemHovered(), active = ImGui.IsItemActive();
        Record("value." + id);
        if (hovered || active) ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeNS);
        // Each wheel notch moves five drag steps; the item claims the wheel so nothing else
        // scrolls with it.
        var io = ImGui.GetIO();
        if (hovered && !active && io.MouseWheel != 0)
        {
            // Each notch counts as five pixels, and a fractional notch is rounded but never counts
            // as less than one. Example: a wheel value of -2 drags by -10.
            value = Dragged(value, Math.Sign(io.MouseWheel) * Math.Max(1,
                (int)MathF.Round(Math.Abs(io.MouseWheel))) * 5, kind, min, max, io.KeyShift);
            ImGui.SetItemKeyOwner(ImGuiKey.MouseWheelY);
        }
        // Capture the press origin: the value delta below is relative to where the mouse went down.
        if (ImGui.IsItemActivated())
            valueDrag = (id, io.MousePos, value, false);
        if (active && valueDrag is { Item1: var dragId } origin_ && dragId == id)
        {
            var delta = io.MousePos - origin_.Item2;
            // Moving right or up increases the value because screen Y grows downward. Example: a
            // delta of (10, -5) gives 15 pixels.
            int pixels = (int)MathF.Round(delta.X - delta.Y);
            if (!origin_.Item4 && Math.Abs(pixels) > 3) origin_ = (dragId, origin_.Item2,
                origin_.Item3, true);
            // The value is always recomputed from the value at the press rather than added to each
            // frame, so drift between frames cannot build up. Movement of 3 pixels or less is not
            // yet a drag.
            if (origin_.Item4) value = Dragged(origin_.Item3, pixels, kind, min, max, io.KeyShift);
            valueDrag = origin_;
        }
        // A press that never became a drag opens the typed edit.
        if (ImGui.IsItemDeactivated() && valueDrag is { Item1: var endId } pressed && endId == id)
        {
            // A press released without dragging opens the typed edit, filled with the current
            // formatted value.
            if (!pressed.Item4)
            { valueEditId = id; valueEditText = kind.Format(value); valueEditFocus = true; }
            valueDrag = null;
        }
        if (tip.Length > 0)
            Tip(tip + "\nDrag or scroll to change (Shift: finer), click to type, right-click for more.");
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) ImGui.OpenPopup("value-menu");
        // The body font pushed here is popped after the popup block whether or not the popup was
        // open.
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("value-menu"))
        {
            if (ImGui.MenuItem("Reset to " + kind.Format(defaultValue)))
                value = defaultValue;
            if (ImGui.MenuItem("Type a value"))
            { valueEditId = id; valueEditText = kind.Format(value); valueEditFocus = true; }
            Separator();
            if (ImGui.MenuItem("Copy")) Copy(kind.Format(value));
            // A pasted value that parses is clamped into range. Clipboard text that does not parse
            // leaves the value unchanged.
            if (ImGui.MenuItem("Paste") && kind.Parse(ImGui.GetClipboardText() ?? "")
                is { } pasted)
                value = Math.Clamp(pasted, min, max);
            EndPopup();
        }
        ImGui.PopFont();
        var dl = ImGui.GetWindowDrawList();
        var max_ = origin + frame;
        // The background shows the selected colour while dragging, a lighter shade on hover, and
        // the field colour otherwise.
        dl.AddRectFilled(origin, max_, Palette.U(active ? Palette.Selected
            : hovered ? Palette.Hex(0x12161B) : Palette.Field));
        Bevel.Draw(dl, origin, max_, Relief.Sunken);
        string text = Fit(kind.Format(value), width - S(10));
        // The text is shortened to fit inside a padded width and centred vertically in the frame.
        dl.AddText(new Vector2(origin.X + S(5), origin.Y + (frame.Y - ImGui.GetTextLineHeight()) / 2),
            Palette.U(Palette.Primary), text);
        ImGui.PopID();
        return value != initial;
    }

    /// <summary>Float and int properties go through the double field without changing their own
    /// types.</summary>
    private bool ValueField(string id, ref float value, float min, float max, float defaultValue,
        ValueKind kind, float width, string tip = "")
    {
        // The float is written back only when the value changed, so an untouched field does not
        // pick up a round-trip conversion.
        double d = value;
        bool changed = ValueField(id, ref d, min, max, defaultValue, kind, width, tip);
        if (changed) value = (float)d;
        return changed;
    }
    private bool ValueField(string id, ref int value, int min, int max, int defaultValue,
        float width, string tip = "")
    {
        double d = value;
        bool changed = ValueField(id, ref d, min, max, defaultValue, WholeNumber, width, tip);
        // Integers use the WholeNumber kind and are rounded back, so a snapped double such as
        // 4.9999 becomes 5.
        if (changed) value = (int)Math.Round(d);
        return changed;
    }
    internal string VisualWatchPath
    {
        get => visualWatchPath;
        // Changing the path clears the draw and fallback counts, the texture and the stamp, so the
        // state describes only the new path.
        set { visualWatchPath = value;
            visualWatchDraws = visualWatchFallbacks = 0;
            visualWatchTexture = 0;
            visualWatchStamp = null; }
    }

    /// <summary>
    /// Returns a snapshot of the visual-watch counters, texture and stamp as one tuple.
    /// </summary>
    internal (long Draws, long Fallbacks, IntPtr Texture, VisualSourceStamp? Stamp)
        VisualWatchState => (
            visualWatchDraws, visualWatchFallbacks, visualWatchTexture, visualWatchStamp);
    private void DrawFileIcon(string path, bool isDirectory, bool group = false,
        bool framed = false, bool large = false)
    {
        // A large icon is four lines high and shows the file's own picture where it has one.
        float size = ImGui.GetTextLineHeight() * (large ? 4 : 1), height = framed && !large
            ? ImGui.GetFrameHeight() : size;
        // When framed and not large the icon is centred vertically within the frame height.
        // Otherwise the height equals the icon size and the offset is zero.
        var origin = ImGui.GetCursorScreenPos() + new Vector2(0, (height - size) / 2);
        ImGui.Dummy(new Vector2(size, height));
        if (ImGui.IsItemVisible())
            DrawFileVisualAt(path, isDirectory, origin, new Vector2(size), large, group);
        // The scaled gap keeps following content on the same line as the icon.
        ImGui.SameLine(0, S(4));
    }

    private void DrawFileVisual(string path, bool directory, Vector2 room, bool thumbnail,
        bool group = false, long modified = 0, string? place = null)
    {
        // Space is reserved first, and drawing is skipped for items scrolled out of view.
        var pos = ImGui.GetCursorScreenPos();
        ImGui.Dummy(room);
        if (!ImGui.IsItemVisible()) return;
        DrawFileVisualAt(path, directory, pos, room, thumbnail, group, modified, place);
    }

}
