/*
 * Draws one row of a program panel's table and turns its CPU, memory, I/O and GPU readings into
 * heat colours. A row is either a fold of processes or one member process. A fold with several
 * members and no member is a group summary, with an expand arrow and summed readings. Each reading
 * goes to a level from 0 to 4 via LevelOf. ProgramHeat maps that level to a background and text
 * colour from the metric's ramp, and DrawProgramLoad paints the cell. A missing reading shows a
 * dash and gets no heat.
 */
using System;
using System.Linq;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi {
    void DrawProgramRow(PanelState panel, PanelRows rows, ProgramRow row, int anchor, DateTime now) {
        var (fold, member) = row;
        // A fold with a single member is not grouped; it acts on that one process, as a member row
        // does.
        bool grouped = member == null && fold.Members.Length > 1;
        ProcessEntity focus = grouped ? null : member ?? fold.Members[0];
        // Without a focus process, the row reuses the scene item with the fold's key, or else
        // builds a stand-alone item that lists the keys of every member.
        SceneItem item = focus != null
            ? ProcessItem(focus)
            : scene?.Items.FirstOrDefault(i => i.Key == fold.Key) ?? new(0, fold.Key, fold.Name, fold.ExecutablePath ?? "", false, default, default, true, true, false, null,
                [.. fold.Members.Select(p => p.Key)], false, 0, null, null, 1, null, 0, false, null, SceneRegionShape.Rectangle, null, null);
        LinkRef linked = focus != null ? ProcessRef(focus) : RefOf(item);
        string path = member == null ? fold.ExecutablePath : member.ExecutablePath;
        string tip = (path ?? "Executable path unavailable") + (grouped ? $"\n{fold.Members.Length} processes. Click the arrow to {(IsGroupExpanded(fold.Key) ? "hide" : "list")} them." : "") +
            (grouped && (fold.CpuPartial || fold.MemoryPartial || fold.IoPartial) ? "\nA + marks a total that leaves out processes with no current reading." : "") +
            "\nRight-click for its commands.";
        ImGui.TableNextRow();
        // The name cell is drawn only when the row starts at column 0 and that column is visible.
        bool show = ImGui.TableSetColumnIndex(anchor) && anchor == 0;
        MarkTableRow(linked);
        // The ID scope keeps each row's "##arrow" and "##row" widgets distinct; it must stay
        // paired with the PopID further down.
        ImGui.PushID(member?.Key ?? fold.Key);
        var top = ImGui.GetCursorScreenPos();
        float height = ImGui.GetTextLineHeight(), cell = S(16);
        bool flexed = false;
        if (show && grouped) {
            // The arrow button is submitted before the row's Selectable, and the cursor then goes
            // back to the cell's top-left. The Selectable still spans the whole row, and a click
            // on the arrow registers as the arrow.
            flexed = ImGui.InvisibleButton("##arrow", new(cell, height));
            RecordProgramControl($"programs.arrow.{panel.Id}.{fold.Key}");
            if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) RowContext(item);
            ImGui.SetCursorScreenPos(top);
        }
        bool chosen = ImGui.Selectable("##row", session.SelectedKey == item.Key || IsSelectedRow(linked),
            ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowDoubleClick, new(0, height));
        if (member == null) RecordProgramControl($"programs.row.{panel.Id}.{fold.Key}");
        // An arrow click only expands or collapses the group and does not select the row.
        if (flexed) ToggleGroup(fold.Key, true);
        else if (chosen) {
            // On a double click, a process row raises FrameRequested with its item, while a group
            // summary toggles its member list.
            bool twice = ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left);
            if (focus != null) {
                SelectProcess(focus);
                if (twice) FrameRequested?.Invoke(item);
            } else {
                SelectItem(item);
                if (twice) ToggleGroup(fold.Key, true);
            }
        }
        HoverIf(linked);
        RowContext(item);
        Tip(tip);
        if (show) {
            if (grouped) DrawIcon(ImGui.GetWindowDrawList(), IsGroupExpanded(fold.Key) ? Icon.Down : Icon.Forward, top + new Vector2(cell / 2, height / 2), S(8), Palette.U(Palette.Muted, 1));
            // Member rows are indented by a further S(12) past the arrow cell, so they sit under
            // the group's name.
            ImGui.SetCursorScreenPos(top + new Vector2(cell + (member != null ? S(12) : 0), 0));
            if (member != null) TextColored(Palette.Muted, $"PID {member.Pid}");
            else Text(fold.Live > 1 ? $"{fold.Name} ({fold.Live})" : fold.Name);
        }
        ImGui.PopID();
        if (anchor == 1) ImGui.TableSetColumnIndex(0);
        if (ImGui.TableSetColumnIndex(1)) Text(focus?.Pid.ToString() ?? "");
        // The partial plus applies only to group totals; a member's own reading is never marked.
        if (ImGui.TableSetColumnIndex(2)) DrawProgramCpu(member == null ? fold.Cpu : ProgramFolds.Cpu(member, now), member == null && fold.CpuPartial);
        if (ImGui.TableSetColumnIndex(3)) {
            // A null byte count shows a dash, with no heat.
            var bytes = member == null ? fold.Memory : ProgramFolds.Memory(member, now);
            DrawProgramLoad(bytes is long get ? Bytes(get) + PartialMark(member == null && fold.MemoryPartial) : "—",
                bytes is long got ? ProgramMemoryHeat(got) : null);
        }
        if (ImGui.TableSetColumnIndex(4)) {
            var rate = member == null ? fold.Io : ProgramFolds.Io(member, now);
            DrawProgramLoad(rate is double how ? Bytes(how) + "/s" + PartialMark(member == null && fold.IoPartial) : "—",
                rate is double done ? ProgramIoHeat(done) : null);
        }
        if (ImGui.TableSetColumnIndex(5)) {
            var percent = member == null ? fold.Gpu : PreparedProgramGpu(member, now, rows.ProgramGpu);
            DrawProgramLoad(ProgramPercent(percent),
                percent is double ini ? ProgramGpuHeat(ini) : null);
        }
        // A group reads Live while any of its members is live.
        if (ImGui.TableSetColumnIndex(6)) TextDisabled((member == null ? fold.Live > 0 : member.ExitedUtc == null) ? "Live" : "Exited");
        if (ImGui.TableSetColumnIndex(7)) TextDisabled(path ?? "—", true);
    }
    // The visible rows a program panel is listing, in the order they show, each with
    // the pid the row acts on (null for a group summary).
    internal (string Key, int? Pid, int Members)[] ProgramRowsShown(string panelId) =>
        panelRows.TryGetValue(panelId, out var r)
            ? [.. r.ProgramRows.Select(row => (row.Fold.Key, row.Member?.Pid, row.Fold.Members.Length))]
            : [];
    // A measured zero is a real measurement and reads `0.0%`; what has not been
    // measured reads `—`, never a false zero.
    static string ProgramPercent(double? percent) => percent is double value ? $"{value:0.0}%" : "\u2014";
    // A summed total that leaves out members without a reading carries a plus;
    // empty when nothing is left out.
    internal static string PartialMark(bool partial) => partial ? "+" : "";
    // The level's colours from the ramp, else no heat and the default text colour.
    static (uint Background, uint Text)? ProgramHeat(uint[] ramp, int level) => level is > 0
        ? (ramp[Math.Min(level, 4) - 1], ramp[level <= 3 ? 4 : 0])
        : null;
    /// <summary>
    /// Non-finite values and values below the first threshold give 0, and each threshold reached
    /// adds one level. For example, with thresholds 1, 4, 10, 25, a value of 5 gives 2 and a value
    /// of 30 gives 4.
    /// </summary>
    static int LevelOf(double value, double first, double second, double third, double fourth) =>
        !double.IsFinite(value) || value < first ? 0 :
        value < second ? 1 : value < third ? 2 : value < fourth ? 3 : 4;
    // Memory heat is the share of installed memory; without a usable installed size
    // the reading stays unmarked.
    internal static int MemoryLevel(double bytes, double installedBytes) =>
        !double.IsFinite(installedBytes) || installedBytes <= 0
            ? 0 : LevelOf(bytes / installedBytes * 100, 1, 4, 10, 25);
    /// <summary>
    /// Rates are compared in megabytes per second: 2,500,000 B/s becomes 2.5, which falls between 1
    /// and 10 and gives level 2.
    /// </summary>
    internal static int IoLevel(double bytesPerSecond) => LevelOf(bytesPerSecond / 1_000_000, 0.1, 1, 10, 100);
    // GPU has no installed scale to divide against, so its heat reads the percentage
    // directly.
    internal static int GpuLevel(double percent) => LevelOf(percent, 1, 4, 12, 30);
    /// <summary>
    /// Non-finite CPU values skip CpuLevel and get no heat.
    /// </summary>
    internal static (uint Background, uint Text)? ProgramCpuHeat(double percent) =>
        ProgramHeat(Palette.CpuRamp, double.IsFinite(percent) ? CpuLevel(percent) : 0);
    internal static (uint Background, uint Text)? ProgramMemoryHeat(double bytes, double installedBytes) =>
        ProgramHeat(Palette.MemoryRamp, MemoryLevel(bytes, installedBytes));
    /// <summary>
    /// Compares against ProcessMetricScale.PhysicalMemoryBytes. With 16 GiB installed, 2 GiB is
    /// 12.5% and gives level 3.
    /// </summary>
    static (uint Background, uint Text)? ProgramMemoryHeat(double bytes) =>
        ProgramMemoryHeat(bytes, ProcessMetricScale.PhysicalMemoryBytes);
    internal static (uint Background, uint Text)? ProgramIoHeat(double bytesPerSecond) =>
        ProgramHeat(Palette.IoRamp, IoLevel(bytesPerSecond));
    internal static (uint Background, uint Text)? ProgramGpuHeat(double percent) =>
        ProgramHeat(Palette.GpuRamp, GpuLevel(percent));
    /// <summary>
    /// ProgramHeat uses ramp entry level−1 as the background. Levels 1 to 3 take their text colour
    /// from ramp[4] and level 4 takes it from ramp[0]. So level 3 gives ramp[2] on ramp[4].
    /// </summary>
    static void DrawProgramLoad(string text, (uint Background, uint Text)? heat) {
        if (heat is { } colours) {
            // CellBg colours only the current cell, so each metric column carries its own heat.
            ImGui.TableSetBgColor(ImGuiTableBgTarget.CellBg, colours.Background);
            TextColored(ImGui.ColorConvertU32ToFloat4(colours.Text), text);
        } else Text(text);
    }
    /// <summary>
    /// The plus is added only beside a reading; a missing total shows a bare dash.
    /// </summary>
    static void DrawProgramCpu(double? percent, bool partial = false) =>
        DrawProgramLoad(ProgramPercent(percent) + PartialMark(partial && percent != null),
            percent is double value ? ProgramCpuHeat(value) : null);
}
