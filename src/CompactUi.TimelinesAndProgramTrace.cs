/*
 * Draws the workstation's three timeline panels and drives program file tracing. The folder,
 * program-run and CPU panels each filter rows through the panel's filter and order them by a sort
 * index: 1 for most recent activity, 2 for name, and source order otherwise. Each then copies the
 * rows to an array that both the table export callback and the chart read. CpuChart draws one heat
 * strip per program, with hover tooltips, and a click selects that program's busiest running
 * process. The trace half picks the trace button's state and hint, finds or creates a trace tab
 * before starting a trace, and builds list requests whose rows are served to MCP only while the
 * snapshot matches the live trace scope.
 */
namespace BrariVo;

using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;

/// <summary>The diagnostic workstation (dense part).</summary>
public sealed partial class CompactUi : IDisposable
{
    private void DrawFolderTimeline(PanelState p, int sort)
    {
        var scope = ScopePath(p);
        IEnumerable<TimelineRow> rows = p.LongSpan ? this.instruments.Folders : this.instruments.Folders;
        // For the long span the long-window rows replace the default list, and a null long list
        // gives no rows instead of the short one.
        if (p.LongSpan)
            rows = this.instruments.FoldersLong ?? [];
        // The long window is used only for a long-span panel; a short span, or a null long window,
        // falls back to the activity window.
        var win = (p.LongSpan ? this.instruments.LongWindow : null) ?? this.instruments.ActivityWindow;
        // A row passes when Paths.Under holds in either direction between its path and the scope,
        // so folders inside the scope and folders that enclose it both stay; an empty scope passes
        // every row.
        var shown = rows.Where(r => scope.Length == 0 || Paths.Under(r.Path, scope) || Paths.Under(scope, r.Path)).Where(r => this.Shown(p, Paths.Name(r.Path), [r.Path]));
        // Sort 1 orders by the latest of the row's write, read and change activity, with ties
        // broken by total; sort 2 orders by path, ignoring case.
        shown = sort switch
        {
            1 => shown.OrderByDescending(r => Math.Max(LastActive(r.Writes), Math.Max(LastActive(r.Reads), LastActive(r.Changes)))).ThenByDescending(r => r.Total),
            2 => shown.OrderBy(r => r.Path, StringComparer.OrdinalIgnoreCase),
            _ => shown,
        };
        this.Legend(this.instruments.FileIoTraced);
        // The query runs once here, so the table callback and the waterfall work on the same rows
        // rather than re-running the lazy filter.
        var raw = shown.ToArray();
        this.OfferTable(p, ["Folder", "Writes", "Reads", "Changes", "Total"], () => raw.Select(r => (object[])[r.Path, r.WriteTotal, r.ReadTotal, r.ChangeTotal, r.Total]));
        // The empty text gives the span in minutes, 15 for long and 5 for short. The hint depends
        // first on whether a root folder is open, then on whether file I/O is traced.
        this.Waterfall("activity" + p.Id, raw, win, this.instruments.FileIoTraced, this.session.Status.Root.Length != 0 ? $"No changes here in the last {(p.LongSpan ? 15 : 5)} minutes." : "No folder open.", this.session.Status.Root.Length == 0 ? "Open a folder to see where files change." : this.instruments.FileIoTraced ? "Activity is grouped three folders below the open folder." : "Changes come from Windows: the folder watcher, or the drive's change journal through the background service. Turn on File I/O to see who reads and writes.");
    }

    private void DrawRunsTimeline(WorkspaceTab tab, PanelState p, int sort)
    {
        // A linked watch supplies both the lifetimes and the window; without one, the
        // instrument-wide values are used.
        var watch = this.LinkedWatch(tab, p);
        var lifetimes = watch?.Lifetimes ?? this.instruments.Lifetimes;
        var win = watch?.Window ?? this.instruments.ActivityWindow;
        var shown = lifetimes.Where(r => this.Shown(p, r.Name, [r.ExecutablePath]));
        // Sort 1 takes each row's latest bar end and counts an open bar as the window end; a row
        // with no bars gets DateTime.MinValue and sinks last. Both explicit sorts set Depth to 0
        // on every row, while the default order keeps each row's depth.
        shown = sort switch
        {
            1 => shown.OrderByDescending(r => r.Bars.Select(b => (DateTime?)b.EndUtc ?? win.EndUtc).DefaultIfEmpty(DateTime.MinValue).Max()).Select(r => r with { Depth = 0 }),
            2 => shown.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Select(r => r with { Depth = 0 }),
            _ => shown,
        };
        var raw = shown.ToArray();
        // First start is null when there are no bars. Last end is null while any run is still
        // open, and also for no bars, because Max over nullable DateTime values of an empty
        // sequence yields null.
        this.OfferTable(p, ["Program", "Runs", "Running now", "First start", "Last end", "Path"], () => raw.Select(r => (object[])
        [r.Name, r.Runs, r.Live, r.Bars.Length != 0 ? r.Bars.Min(b => b.StartUtc) : null,
            r.Bars.Any(b => b.EndUtc is null) ? null : r.Bars.Max(b => b.EndUtc), r.ExecutablePath]));
        this.LifetimeChart("lifetimes" + p.Id, raw, win,
              watch != null ? "No family lifetimes in the window." : "No processes started or exited in the last 5 minutes.");
    }

    private void DrawCpuTimeline(WorkspaceTab tab, PanelState p, int sort)
    {
        var all = p.LongSpan ? this.instruments.AppsLong : this.instruments.Apps;
        var win = (p.LongSpan ? this.instruments.LongWindow : null) ?? this.instruments.ActivityWindow;
        // The subject key is set only when the tab's subject is an application; otherwise it stays
        // an empty string, which the chart never treats as a match.
        var subject = PanelInputs.SubjectApp(tab) is { Kind: SpectateKind.Application } app ? InvestigationProjector.NormalizeExecutable(app.Identity).ToUpperInvariant() : "";
        var shown = (all ?? []).Where(r => this.Shown(p, r.Name, [r.ExecutablePath]));
        // Sort 1 ranks by the last bin at or above 0.5%, for example Cpu [0.2, 0.7, 0.1] gives 1,
        // so the most recently busy come first; a row that never reaches 0.5% gets -1. The default
        // order puts the subject's row first, then sorts by average.
        shown = sort switch
        {
            1 => shown.OrderByDescending(r => { for (var i = r.Cpu.Length - 1; i >= 0; i--) if (r.Cpu[i] >= 0.5f) return i; return -1; }).ThenByDescending(r => r.Average),
            2 => shown.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase),
            _ => shown.OrderByDescending(r => r.Key == subject).ThenByDescending(r => r.Average),
        };
        var raw = shown.ToArray();
        this.OfferTable(p, ["Program", "Average CPU %", "Peak CPU %", "Path"], () => raw.Select(r => (object[])[r.Name, r.Average, r.Peak, r.ExecutablePath]));
        this.CpuChart("cpu" + p.Id, raw, win, subject, this.FilterOf(p).Text.Trim().Length > 0);
    }

    /// <summary>
    /// Maps a percentage to a Palette.CpuRamp index from 0 to 4, so the ramp needs at least five
    /// entries. For example, 0.5 gives 0, 3 gives 1, 5 gives 2, 20 gives 3 and 30 or more gives 4.
    /// </summary>
    private static int CpuLevel(double percent) => percent < 1 ? 0 : percent < 4 ? 1 : percent < 12 ? 2 : percent < 30 ? 3 : 4;

    private void CpuChart(string id, CpuRow[] rows, TimelineWindow window, string subject, bool filtered)
    {
        var avail = ImGui.GetContentRegionAvail();
        if (rows.Length == 0)
        {
            this.EmptyNote(filtered ? "No program matches this panel's filter." : "No CPU samples yet.", "Programs appear once they use some CPU while BrariVo runs.");
            return;
        }
        var draw = ImGui.GetWindowDrawList();
        var origin = ImGui.GetCursorScreenPos();
        var line = ImGui.GetTextLineHeight();
        var headH = line + this.S(4);
        // The name column takes 24% of the width, kept between 110 and 240 scaled units.
        var nameW = Clamp(avail.X * 0.24f, this.S(110), this.S(240));
        var valW = this.S(52);
        var stripX = origin.X + nameW + this.S(8);
        var stripW = Math.Max(this.S(20), avail.X - nameW - valW - this.S(16));
        // Row height spreads the free height over the rows and is clamped between one text line
        // plus 2 and at most 20 scaled units. The upper bound is never below the lower, even for
        // tall text. For example, 282 free pixels over 5 rows gives 56.4, which clamps to 20.
        var rowH = Clamp((avail.Y - headH) / Math.Max(1, rows.Length), line + this.S(2), Math.Max(line + this.S(2), this.S(20)));
        // When not even one row fits, the method returns before adding the invisible button, so
        // nothing is drawn or hit-tested.
        var maxRows = Math.Max(0, Math.Min(rows.Length, (int)((avail.Y - headH) / rowH)));
        if (maxRows == 0) return;
        var bins = window.Bins;
        var binW = stripW / bins;
        // stripTop is the bottom edge of the row area; the time ticks are drawn below it.
        var stripTop = origin.Y + maxRows * rowH;
        draw.AddRectFilled(new Vector2(stripX, origin.Y), new Vector2(stripX + stripW, stripTop), Palette.U(Palette.Plot));
        var mouse = ImGui.GetMousePos();
        var hoverRow = -1;
        var hoverBin = -1;
        // One invisible button spans the rows plus the header band, and its hovered and clicked
        // state is read right away for the whole canvas.
        ImGui.InvisibleButton(id + "-cpu", new Vector2(Math.Max(1, avail.X), rowH * maxRows + headH));
        var canvasHovered = ImGui.IsItemHovered();
        var clickedCanvas = ImGui.IsItemClicked();
        // Hover counts only above stripTop, so the tick band below the rows never selects a row.
        // Because the button starts at origin, the computed row index stays between 0 and maxRows
        // - 1.
        if (canvasHovered && mouse.Y < stripTop)
        {
            hoverRow = (int)((mouse.Y - origin.Y) / rowH);
            if (mouse.X >= stripX && mouse.X < stripX + stripW)
            {
                hoverBin = (int)((mouse.X - stripX) / binW);
                this.PointTime(window, stripX, stripW, mouse.X);
            }
        }
        for (var i = 0; i < maxRows; i++)
        {
            var row = rows[i];
            var y = origin.Y + i * rowH;
            var ty = y + (rowH - line) / 2f;
            var subjectRow = ExecutableRef(row.ExecutablePath, "");
            // A hovered row gets the raised highlight instead of MarkRow's marking.
            if (i == hoverRow)
                draw.AddRectFilled(new Vector2(origin.X - this.S(4), y), new Vector2(origin.X + avail.X, y + rowH), Palette.U(Palette.Raised, 0.7f));
            else
                this.MarkRow(new(origin.X - this.S(4), y), new(origin.X + avail.X, y + rowH), subjectRow);
            // The length check stops an empty subject from matching a row whose key is also empty.
            var isSubject = row.Key == subject && subject.Length > 0;
            var name = Fit(row.Name, nameW);
            draw.AddText(new Vector2(origin.X + nameW - ImGui.CalcTextSize(name).X, ty), Palette.U(isSubject ? Palette.Watched : Palette.Body), name);
            // When bins are at least 3 pixels wide, each bin is drawn one pixel narrower, so
            // neighbouring bins show a gap.
            var outline = binW >= 3 ? 1 : 0;
            for (var i2 = 0; i2 < bins; i2++)
            {
                // Each row's Cpu array must hold at least window.Bins entries.
                var v = row.Cpu[i2];
                // Non-finite values mark bins that were not sampled; values below 0.05% are also
                // skipped, so they show the plot background.
                if (!float.IsFinite(v) || v < 0.05f) continue;
                var bx = stripX + i2 * binW;
                draw.AddRectFilled(new Vector2(bx, y + 1), new Vector2(bx + Math.Max(1, binW - outline), y + rowH - 1), Palette.CpuRamp[CpuLevel(v)]);
            }
            // Averages of 10 or more show no decimals and smaller ones show one. For example, 12.4
            // shows as "12%" and 3.46 as "3.5%".
            var value = row.Average >= 10 ? $"{row.Average:0}%" : $"{row.Average:0.0}%";
            draw.AddText(new Vector2(origin.X + avail.X - ImGui.CalcTextSize(value).X, ty), Palette.U(Palette.Muted), value);
        }
        Bevel.Draw(draw, new(stripX, origin.Y), new(stripX + stripW, stripTop), Relief.SoftSunken);
        if (hoverBin >= 0)
            draw.AddRect(new Vector2(stripX + hoverBin * binW, origin.Y), new Vector2(stripX + (hoverBin + 1) * binW, stripTop), Palette.U(Palette.Primary, 0.35f));
        this.DrawTimeCursor(draw, window, stripX, stripW, origin.Y, stripTop);
        this.TimeTicks(draw, stripX, stripW, stripTop + this.S(3), window);
        if (hoverRow >= 0)
        {
            var row = rows[hoverRow];
            this.hoverNext = ExecutableRef(row.ExecutablePath, "");
            ImGui.BeginTooltip();
            ImGui.TextUnformatted(row.Name);
            TextColored(Palette.Muted, row.ExecutablePath ?? "Executable path unavailable");
            if (hoverBin >= 0)
            {
                // The last bin ends at window.EndUtc and each earlier bin ends one BinSeconds
                // sooner. For example, with 60 bins of 5 seconds, hovering bin 57 covers
                // EndUtc-15s to EndUtc-10s.
                var end = window.EndUtc - TimeSpan.FromSeconds((bins - 1 - hoverBin) * window.BinSeconds);
                TextColored(Palette.Muted, $"{(end - TimeSpan.FromSeconds(window.BinSeconds)).ToLocalTime():HH:mm:ss}–{end.ToLocalTime():HH:mm:ss}");
                var bv = row.Cpu[hoverBin];
                ImGui.TextUnformatted(float.IsFinite(bv) ? $"CPU {bv:0.0}% of the machine" : "Not running or not sampled");
            }
            TextColored(Palette.Muted, $"Average {row.Average:0.0}% · peak {row.Peak:0.0}% while running, last {window.Seconds / 60d:0} min");
            TextColored(Palette.Faint, "All its processes together. Click to select its busiest running process.");
            EndTooltip();
            // A click picks, among live processes with this row's app key, the one with the
            // highest CPU, ranking invalid readings as -1. If none is running, the click does
            // nothing.
            if (clickedCanvas && this.session.ProcessSnapshot.Processes.Where(x => x.ExitedUtc is null && InstrumentProjector.AppKey(x) == row.Key)
                .OrderByDescending(x => x.CpuValid ? x.CpuPercent : -1).FirstOrDefault() is { } pick) this.SelectProcess(pick);
        }
        // Rows that do not fit are counted below the strip rather than scrolled.
        if (rows.Length > maxRows)
            draw.AddText(new Vector2(origin.X, stripTop + this.S(1)), Palette.U(Palette.Faint), $"+{rows.Length - maxRows} more");
    }

    /// <summary>What the Trace list's button does for one state.</summary>
    internal static TraceListAction TraceListButton(bool picked, bool live, bool starting, bool pro) =>
        !pro ? TraceListAction.Pro : !picked || (!live && !starting) ? TraceListAction.Start : TraceListAction.Stop;

    /// <summary>Whether a path names a directory that can be traced.</summary>
    internal static bool Traceable(string path) => TracingCoordinator.ValidLocalDirectory(path);

    /// <summary>Why the trace button is not enabled — and the one caveat every
    /// trace shares, which only anyone tracing a launcher ever meets.</summary>
    private static string TraceProgramHint(string? path, bool running) => string.IsNullOrWhiteSpace(path) ?
        "Windows does not give this program's path." :
        Traceable(path) ? running ?
            "Trace the program that does the work, not its launcher. A launcher that exits within about a second can be missed along with everything it starts." :
            "This program is not running now." : "File activity tracing needs a complete path on a local drive.";

    /// <summary>
    /// An exited process that has a path is swapped for a live process with the same path, ignoring
    /// case; if there is none, or the input is still running, the input is returned.
    /// </summary>
    private ProcessEntity RunningInstance(ProcessEntity process) => process.ExitedUtc is not null && process.ExecutablePath != null
        ? this.session.ProcessSnapshot.Processes.FirstOrDefault(p => p.ExitedUtc is null && string.Equals(p.ExecutablePath, process.ExecutablePath, StringComparison.OrdinalIgnoreCase)) ?? process
        : process;

    private void QueueTraceProgramFromUser(SpectateTarget target, bool newWindow = false) =>
        this.Run(() => this.StartProgramTraceFromUserAsync(target, newWindow));

    /// <summary>Creates or attaches the program tab, then starts the trace.</summary>
    internal Task StartProgramTraceFromUserAsync(SpectateTarget target, bool newWindow = false)
    {
        // Only application targets whose identity passes Traceable can start a trace; anything
        // else finishes at once.
        if (target.Kind != SpectateKind.Application || !Traceable(target.Identity)) return Task.CompletedTask;
        var path = Paths.Normalize(target.Identity);
        var tab = FindProgramTraceTab(this.Settings.Workspaces, path);
        var duplicate = OpensNewWindow(newWindow);
        // Three cases: no tab yet means a new trace tab is created for the normalized path; an
        // existing tab with a duplicate request is copied; otherwise the existing tab is
        // activated.
        if (tab is null)
        {
            if (!this.CanOpenTraceTab(newWindow)) return Task.CompletedTask;
            tab = WorkspaceLayout.CreateTab("Trace");
            tab.Context = this.Context.Preferences();
            tab.Context.Spectate = target with { Identity = path };
            this.InsertNewTab(tab, new(false, false, false, false, duplicate), newWindow);
        }
        else if (duplicate)
        {
            // The active tab is handed to CapturingTabView before WorkspaceLayout.Duplicate copies
            // it.
            if (tab == this.ActiveTab) this.CapturingTabView?.Invoke(tab);
            this.InsertNewTab(WorkspaceLayout.Duplicate(tab), new(false, false, false, false, true), true);
        }
        else
        {
            this.SwitchTab(this.Settings.Workspaces.IndexOf(tab));
            if (newWindow) this.ReportNewWindowFallback();
        }
        // Whenever duplicate is set, including for a freshly created tab, and whenever the pro
        // check fails, this method starts no trace.
        return duplicate || !this.TraceProAllowed
            ? Task.CompletedTask
            : this.session.Application.TraceProgramFromUserAsync(tab, path, this.allowElevation);
    }

    /// <summary>An existing trace tab for a program.</summary>
    internal static WorkspaceTab? FindProgramTraceTab(IEnumerable<WorkspaceTab> tabs, string path) =>
        tabs.FirstOrDefault(t => WorkspaceLayout.IsTraceTab(t) && t.Context?.Spectate is { Kind: SpectateKind.Application } subject
            && InvestigationProjector.NormalizeExecutable(subject.Identity).Equals(path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Starts the trace for a tab that has already been placed, using the identity stored in its
    /// context.
    /// </summary>
    internal void QueueNewWindowTrace(WorkspaceTab tab)
    {
        if (tab.Context?.Spectate is not { Kind: SpectateKind.Application } target) return;
        this.Run(() => this.TraceProAllowed
            ? this.session.Application.TraceProgramFromUserAsync(tab, target.Identity,
                this.allowElevation && !this.session.Application.TraceScopes.Any(s => s.Path.Equals(target.Identity, StringComparison.OrdinalIgnoreCase)))
            : Task.CompletedTask);
    }

    /// <summary>
    /// Both this UI and the application must allow file I/O for traces to start.
    /// </summary>
    private bool TraceProAllowed => this.Allows(ProFeature.FileIo) && this.session.Application.Allows(ProFeature.FileIo);

    private bool CanOpenTraceTab(bool newWindow)
    {
        // Without pro access, a trace tab is refused only when the application reports no free tab
        // space, and the pro prompt is shown; otherwise the general tab check decides.
        if (!this.TraceProAllowed && !this.session.Application.HasFreeTabSpace) { this.ProRequired(ProFeature.FileIo); return false; }
        return this.CanOpenTab(newWindow);
    }

    private void DrawTraceProgramChoices()
    {
        var index = 0;
        string? selectedPath = null;
        var running = this.session.ProcessSnapshot.Processes
            .Where(p => p.ExitedUtc is null && p.ExecutablePath != null);
        // The selected process, swapped for a running process with the same path when one exists,
        // is listed first under the id "selected".
        if (this.Selected is { IsProcess: true } selected && this.ResolveProcess(selected) is { } current)
        {
            ProcessEntity candidate = current;
            string? path = candidate.ExecutablePath;
            if (path != null) candidate = running.FirstOrDefault(p => p.ExecutablePath!.Equals(path, StringComparison.OrdinalIgnoreCase)) ?? candidate;
            Select(candidate, "Selected: " + candidate.Name, "selected");
            selectedPath = candidate.ExecutablePath;
        }
        TextDisabled("Running programs, busiest first");
        // Running processes are grouped by path, ignoring case, with the selected path left out.
        // Each group shows its first process with a valid CPU reading, or its first process
        // otherwise, and the average of its valid readings, or 0 if there are none. The 24 busiest
        // are kept, with ties ordered by name.
        var ranked = running
            .GroupBy(p => p.ExecutablePath!, StringComparer.OrdinalIgnoreCase)
            .Where(group => !group.Key.Equals(selectedPath, StringComparison.OrdinalIgnoreCase))
            .Select(candidates =>
            {
                var process = candidates.FirstOrDefault(p => p.CpuValid) ?? candidates.First();
                var average = candidates.Where(p => p.CpuValid).Select(p => p.CpuPercent).DefaultIfEmpty(0).Average();
                return (process, average, process.Name);
            })
            .OrderByDescending(program => program.average)
            .ThenBy(program => program.Name, StringComparer.OrdinalIgnoreCase)
            .Take(24).ToArray();
        // One shared offset lines up the percentage column after the longest name.
        var detailX = this.MenuDetailOffset(ranked.Select(program => program.Item3));
        foreach (var (process, average, name) in ranked)
        {
            Select(process, name, process.Key);
            ImGui.SameLine(detailX);
            TextDisabled($"{average:0.0}%");
        }

        void Select(ProcessEntity process, string name, object id)
        {
            // index counts rows in draw order across both the selected entry and the ranked list.
            var rowIndex = index++;
            this.SelectableText(name, rowIndex == 0, rowIndex, false);
            var subject = ExecutableRef(process.ExecutablePath, "");
            if (ImGui.IsItemHovered())
            {
                this.hoverNext = subject;
                ImGui.BeginTooltip();
                ImGui.TextUnformatted(process.Name);
                TextColored(Palette.Muted, process.ExecutablePath ?? "Executable path unavailable");
                TextColored(Palette.Muted, $"Process {process.Pid}");
                EndTooltip();
            }
            if (ImGui.IsItemClicked()) this.LinkClick(subject, LiveValue.Identity(process), id);
        }

    }
    /// <summary>Starts the program's trace.</summary>
    private void DrawProgramTraceButton(string path, string name, bool running)
    {
        this.Flow(TraceAction, ButtonWidth(TraceAction));
        // The button is disabled while frozen, while the program is not running, or while its path
        // is not a traceable local directory; the hover tip then gives the reason.
        ImGui.BeginDisabled(this.Frozen || !running || !Traceable(path));
        var clicked = Button(TraceAction);
        // A middle-click is read as a request for a new window and takes the same queueing path as
        // a normal click.
        var newWindow = NewWindowClick(false);
        if ((clicked || newWindow) && path != null)
            this.QueueTraceProgramFromUser(new SpectateTarget(SpectateKind.Application, path, name), newWindow);
        ImGui.EndDisabled();
        this.RecordProgramControl("details.trace");
        Tip(TraceProgramHint(path, running) + "\nMiddle-click: new window");
    }

    internal static TraceListRequest? TraceRequest(WorkspaceTab tab, PanelState panel)
    {
        // Returns null unless the tab is a trace tab whose application subject is traceable.
        if (!WorkspaceLayout.IsTraceTab(tab) || tab.Context?.Spectate is not { Kind: SpectateKind.Application } subject
            || !Traceable(subject.Identity))
            return null;
        // A sort column outside TraceFileSort falls back to Last, descending. For example,
        // SortColumn 99 gives Last with descending set to true.
        var parsed = Enum.IsDefined(typeof(TraceFileSort), panel.SortColumn);
        return new(panel.Id, InvestigationProjector.NormalizeExecutable(subject.Identity),
            WorkspaceLayout.EffectiveFilter(tab, panel).Normalize().Text,
            parsed ? (TraceFileSort)panel.SortColumn : TraceFileSort.Last,
            !parsed || panel.SortDescending);
    }

    /// <summary>
    /// Read bytes, written bytes and the Also list are given as null rather than zero or empty when
    /// there is nothing to show.
    /// </summary>
    internal static object?[] TraceCells(TraceFileRow row) => [row.Name, row.Folder,
        row.Reads > 0 ? row.ReadBytes : null, row.Writes > 0 ? row.WrittenBytes : null,
        row.Also.Length > 0 ? row.Also : null, row.LastUtc];

    /// <summary>The coordinator snapshot only when it was captured for this
    /// same trace scope and request.</summary>
    private ProgramTraceFiles? CurrentTraceRows(WorkspaceTab tab, TraceListRequest request, InstrumentSnapshot snapshot)
    {
        // No rows are returned unless this tab holds a program trace for the path.
        if (!this.session.Application.HasProgramTrace(tab.Id, request.Path)) return null;
        var scope = this.session.Application.TraceScopes.FirstOrDefault(s => s.Path.Equals(request.Path, StringComparison.OrdinalIgnoreCase));
        var rows = snapshot.TraceListFor(request);
        // Snapshot rows are used only when their Scope compares equal, with ==, to the
        // coordinator's current scope for the path, so rows from an older or different trace are
        // dropped.
        return scope != null && rows?.Scope == scope ? rows : null;
    }

    private McpPanelData ReadMcpTraceList(WorkspaceTab tab, PanelState panel, int offset, int limit,
        Func<object?[], bool> publicRow, CancellationToken token)
    {
        var request = TraceRequest(tab, panel);
        var rows = request == null ? null : this.CurrentTraceRows(tab, request, this.session.Instruments);
        var body = rows?.Rows ?? [];
        // Rows are filtered on their path through publicRow before being turned into cells. The
        // state reads "ready" only while the trace is live and "idle" otherwise.
        var data = McpOfferedRows(new(TraceHeaders,
            () => body.Where(row => publicRow([row.Path])).Select(TraceCells)),
            rows?.SampledUtc, rows is { Live: true } ? "ready" : "idle", offset, limit, publicRow, token);
        return data
            with
        {
            // The list is marked partial when paging already is, or when the trace reports files
            // beyond the list, lost events or dropped records.
            Partial = data.Partial || (rows is not null
                && (rows.MoreTouched > 0 || rows.LostEvents > 0 || rows.DroppedRecords > 0)),
            Notes = request != null
                ? rows is { Live: true } ? Array.Empty<string>() : ["Not tracing."]
                : ["Choose Trace a program in Operations."],
        };
    }
}
