/*
 * Draws two time-based charts and handles closing and reopening workspace panels, followed by a
 * set of state properties read by other code. LifetimeChart gives each process row one lane,
 * places its lifetime bars across the plot with TimeX, and uses an invisible button for hover
 * tooltips and for selecting a running process on click. StackedArea stacks per-executable CPU
 * layers bin by bin, keeping a running lower edge so each layer sits on top of the layers before
 * it. Closed panel layouts go into closedPanels, capped at eight per workspace, and reopening
 * restores the most recent one for the active workspace. Close and reopen work is passed to Run as
 * closures that capture ids and look the workspace and panel up again inside.
 */
using ImGuiNET;
using System.Numerics;
namespace BrariVo;
public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Each row gets one lane, indented by its Depth. Each lifetime bar is placed by its start and
    /// end against the window. Rows that do not fit the available height are left out and counted
    /// in a "+N more" note.
    /// </summary>
    void LifetimeChart(string id, LifetimeRow[] rows, TimelineWindow window, string empty)
    {
        var available = ImGui.GetContentRegionAvail();
        if (rows.Length == 0) { EmptyNote(empty, "Long-running processes appear here only as parents of changing ones."); return; }
        var draw = ImGui.GetWindowDrawList(); var pos = ImGui.GetCursorScreenPos();
        // The axis strip below the lanes is reserved for TimeTicks labels.
        var line = ImGui.GetTextLineHeight(); var axis = line + S(4);
        // The name column is 24% of the width, clamped to the scaled range 110–240; a 600-wide
        // region gives 144. The value column on the right holds the state text.
        var label = Clamp(available.X * 0.24f, S(110), S(240)); var value = S(52);
        var plotX = pos.X + label + S(8); var plotWidth = Math.Max(S(20), available.X - label - value - S(16));
        // The height left after the axis is split among the rows, then clamped between line+2 and
        // the larger of line+2 and 20. At scale 1, with a 14-high line, a 300-high region and 10
        // rows: (300−18)/10 = 28.2, clamped to 20.
        var lane = Clamp((available.Y - axis) / Math.Max(1, rows.Length), line + S(2), Math.Max(line + S(2), S(20)));
        // This is how many lanes fit at that height; in the example, 282/20 = 14, limited to the
        // 10 rows. It is zero when the region is shorter than the axis plus one lane.
        var visible = Math.Max(0, Math.Min(rows.Length, (int)((available.Y - axis) / lane)));
        if (visible == 0) return;
        var windowStart = window.StartUtc; var windowEnd = window.EndUtc;
        var seconds = window.Seconds;
        // Where a time falls across the plot.
        float X(DateTime utc) => TimeX(utc, plotX, plotWidth, windowStart, seconds);
        draw.AddRectFilled(new(plotX, pos.Y), new(plotX + plotWidth, pos.Y + visible * lane), Palette.U(Palette.Plot));
        var mouse = ImGui.GetMousePos();
        // The button covers the lanes and the axis, so hover and click are read for the whole
        // chart and the cursor moves past it.
        ImGui.InvisibleButton(id + "-lifetimes", new(Math.Max(1, available.X), visible * lane + axis));
        bool hovered = ImGui.IsItemHovered(); bool press = ImGui.IsItemClicked();
        // Only the lane area counts for hover, not the axis strip. hot therefore stays below
        // visible and can index rows safely.
        int hot = hovered && mouse.Y < pos.Y + visible * lane ? (int)((mouse.Y - pos.Y) / lane) : -1;
        if (hot >= 0) PointTime(window, plotX, plotWidth, mouse.X);
        LifetimeBar? hotBar = null; LifetimeRow? hotRow = null;
        for (int n = 0; n < visible; n++)
        {
            var row = rows[n];
            float y = pos.Y + n * lane, textY = y + (lane - line) / 2, center = y + lane / 2;
            if (n == hot)
                draw.AddRectFilled(new(pos.X - S(4), y), new(pos.X + available.X, y + lane), Palette.U(Palette.Raised, .7f));
            else MarkRow(new(pos.X - S(4), y), new(pos.X + available.X, y + lane), ExecutableRef(row.ExecutablePath));
            // Indentation stops growing at depth 6 so deep trees keep some room for names. Child
            // rows get a short connector stub.
            float indent = Math.Min(row.Depth, 6) * S(10);
            if (row.Depth > 0) draw.AddLine(new(pos.X + indent - S(7), center), new(pos.X + indent - S(2), center), Palette.U(Palette.Faint));
            draw.AddText(new(pos.X + indent, textY), Palette.U(row.Watched ? Palette.Watched : row.Live > 0 ? Palette.Primary : Palette.Muted), Fit(row.Name, label - indent));
            float height = Math.Max(S(3), lane * .42f); var color = row.Watched ? Palette.Watched : Palette.Process;
            foreach (var bar in row.Bars)
            {
                // A lifetime with no end is drawn up to the window end.
                var end = bar.EndUtc ?? windowEnd;
                // Lifetimes that ended before the window are not drawn.
                if (end < windowStart) continue;
                // Each bar is at least 2 scaled pixels wide so very short lifetimes stay visible.
                float left = X(bar.StartUtc), right = Math.Max(left + S(2), X(end));
                bool open = bar.EndUtc is null;
                var edge = Palette.U(color, open ? .9f : .45f);
                // The start is either off-window or only estimated, so the left edge fades in from
                // transparent over up to 14 px instead of showing a hard start.
                if (bar.StartUtc < windowStart || bar.StartEstimated)
                {
                    float width = Math.Min(S(14), right - left);
                    draw.AddRectFilledMultiColor(new(left, center - height / 2), new(left + width, center + height / 2), Palette.U(color, 0), edge, edge, Palette.U(color, 0));
                    draw.AddRectFilled(new(left + width, center - height / 2), new(right, center + height / 2), edge);
                }
                else
                {
                    // The start is known and inside the window: draw a solid rounded bar with a
                    // start tick across the lane.
                    draw.AddRectFilled(new(left, center - height / 2), new(right, center + height / 2), edge, S(1.5f));
                    draw.AddLine(new(left, y + 2), new(left, y + lane - 2), Palette.U(Palette.Primary, .8f), Math.Max(1, S(1.2f)));
                }
                // The exit tick is drawn only when the exit falls inside the window.
                if (bar.EndUtc is { } ended && ended <= windowEnd)
                    draw.AddLine(new(right, y + 3), new(right, y + lane - 3), Palette.U(Palette.Muted), Math.Max(1, S(1.2f)));
                // The hover test allows 3 px of slack on each side. When bars overlap, the later
                // one in the row wins.
                if (n == hot && mouse.X >= left - S(3) && mouse.X <= right + S(3)) { hotBar = bar; hotRow = row; }
            }
            // The label shows ×N for repeated runs, and otherwise whether the process is still
            // live.
            string state = row.Runs > 1 ? $"×{row.Runs}" : row.Live > 0 ? "live" : "ended";
            draw.AddText(new(pos.X + available.X - ImGui.CalcTextSize(state).X, textY), Palette.U(Palette.Muted), state);
        }
        Bevel.Draw(draw, new(plotX, pos.Y), new(plotX + plotWidth, pos.Y + visible * lane), Relief.SoftSunken);
        DrawTimeCursor(draw, window, plotX, plotWidth, pos.Y, pos.Y + visible * lane);
        TimeTicks(draw, plotX, plotWidth, pos.Y + visible * lane + S(3), window);
        if (hot >= 0)
        {
            // hoverNext points at the exact process when a bar is hovered, and at the row's
            // executable otherwise.
            var row = hotRow ?? rows[hot]; hoverNext = hotBar is null ? ExecutableRef(row.ExecutablePath) : ProcessRefByKey(hotBar.ProcessKey);
            ImGui.BeginTooltip(); ImGui.TextUnformatted(row.Name); TextColored(Palette.Muted, row.ExecutablePath ?? "Executable path unavailable");
            ImGui.TextUnformatted($"{row.Runs} lifetimes in the window · {row.Live} running");
            if (hotBar is { } b)
            {
                Separator(); ImGui.TextUnformatted($"PID {b.Pid}");
                TextColored(Palette.Muted, (b.StartEstimated ? "First seen " : "Started ") + b.StartUtc.ToLocalTime().ToString("HH:mm:ss"));
                // Running time is measured to the window end, not to the current clock.
                TextColored(Palette.Muted, b.EndUtc is {} e ? $"Exited {e.ToLocalTime():HH:mm:ss} · ran {InstrumentProjector.Duration(e-b.StartUtc)}" : "Running for " + InstrumentProjector.Duration(window.EndUtc - b.StartUtc));
                if (b.StartEstimated) TextColored(Palette.Faint, "Already running when first observed; the true start may be earlier.");
            }
            TextColored(Palette.Faint, "Click a running bar to see its details. Exit codes are not collected.");
            EndTooltip();
            // A click selects only an open bar whose process key is still in the current process
            // snapshot; ended bars do nothing.
            if (press && hotBar is { EndUtc: null } bar && session.ProcessSnapshot.Processes.FirstOrDefault(p => p.Key == bar.ProcessKey) is { } running) SelectProcess(running);
        }
        if (rows.Length > visible) draw.AddText(new(pos.X, pos.Y + visible * lane + S(1)), Palette.U(Palette.Faint), $"+{rows.Length - visible} more");
    }
    /// <summary>
    /// layers[n] is one executable's CPU per bin and is indexed up to window.Bins−1. Non-finite
    /// values mean that bin has no sample.
    /// </summary>
    void StackedArea(float[][] layers, string[] names, TimelineWindow window, Vector2 avail)
    {
        if (layers.Length == 0 || avail.X < S(40) || avail.Y < S(24)) { EmptyNote("No CPU samples yet.", ""); return; }
        var draw = ImGui.GetWindowDrawList(); var origin = ImGui.GetCursorScreenPos();
        var line = ImGui.GetTextLineHeight(); var legend = line + S(4);
        float height = Math.Max(S(10), avail.Y - legend); var baseline = origin.Y + height;
        int bins = window.Bins; float step = avail.X / Math.Max(1, bins - 1);
        // The peak is the largest per-bin total across all layers, with missing samples counted as
        // 0.
        double peak = Enumerable.Range(0, bins).Max(i => layers.Sum(l => float.IsFinite(l[i]) ? (double)l[i] : 0));
        // The peak is rounded up to a multiple of 5, with a minimum of 1: 37.2 becomes 40, and 0
        // becomes 1.
        peak = Math.Max(1, Math.Ceiling(peak / 5) * 5);
        draw.AddRectFilled(origin, new(origin.X+avail.X, baseline), Palette.U(Palette.Plot));
        // lower holds, for each bin, the sum of the layers already drawn, which is the floor for
        // the next layer.
        var lower = new float[bins];
        for (int n = 0; n < layers.Length; n++)
        {
            uint color = Palette.U(LayerColors[n % LayerColors.Length], .75f);
            for (int i = 1; i < bins; i++)
            {
                // A segment with a missing sample at either end is skipped, leaving a gap.
                if (!float.IsFinite(layers[n][i]) || !float.IsFinite(layers[n][i-1])) continue;
                float y0 = baseline - (float)(lower[i-1] / peak) * height;
                float y1 = baseline - (float)(lower[i] / peak) * height;
                float y2 = baseline - (float)((lower[i-1] + layers[n][i-1]) / peak) * height;
                float y3 = baseline - (float)((lower[i] + layers[n][i]) / peak) * height;
                float x0 = origin.X + (i - 1) * step, x1 = origin.X + i * step;
                // The corners go top-left, top-right, bottom-right, bottom-left, so the filled
                // shape runs from the layer's top edge down to its floor.
                Vector2[] quad = [new(x0,y2),new(x1,y3),new(x1,y1),new(x0,y0)];
                draw.AddConvexPolyFilled(ref quad[0], 4, color);
            }
            // Only finite values raise the floor, so a gap does not shift the layers above it.
            for (int i = 0; i < bins; i++) if (float.IsFinite(layers[n][i])) lower[i] += layers[n][i];
        }
        Bevel.Draw(draw, origin, new(origin.X+avail.X, baseline), Relief.SoftSunken);
        DrawTimeCursor(draw, window, origin.X, avail.X, origin.Y, baseline);
        draw.AddText(origin + new Vector2(S(4), S(2)), Palette.U(Palette.Faint), $"{peak:0}%");
        float x = origin.X;
        for (int n = 0; n < names.Length && n < layers.Length; n++)
        {
            // Each name is trimmed to an equal share of the width, minus room for its swatch.
            string name = Fit(names[n], avail.X / Math.Max(1, names.Length) - S(14));
            draw.AddRectFilled(new(x, baseline + S(4) + line * .25f), new(x+S(8), baseline+S(4)+line*.75f), Palette.U(LayerColors[n%LayerColors.Length]), S(2));
            draw.AddText(new(x+S(11), baseline + S(4)), Palette.U(Palette.Muted), name);
            x += ImGui.CalcTextSize(name).X + S(20);
        }
        ImGui.InvisibleButton("cpu-area", avail);
        if (ImGui.IsItemHovered())
        {
            PointTime(window, origin.X, avail.X, ImGui.GetMousePos().X);
            // The mouse snaps to the nearest bin, since the bins are spaced step apart over bins−1
            // intervals.
            int i = Math.Clamp((int)Math.Round((ImGui.GetMousePos().X - origin.X) / step), 0, bins - 1);
            // The last bin sits at the window end and each earlier bin is one BinSeconds earlier.
            // With 60 bins, i = 0 is 59 bins before the end.
            ImGui.BeginTooltip(); var at = window.EndUtc - TimeSpan.FromSeconds((bins - 1 - i) * window.BinSeconds);
            TextColored(Palette.Muted, at.ToLocalTime().ToString("HH:mm:ss"));
            for (int n = 0; n < layers.Length && n < names.Length; n++) ImGui.TextUnformatted(names[n] + ": " + (float.IsFinite(layers[n][i]) ? $"{layers[n][i]:0.0}%" : "no sample"));
            TextColored(Palette.Faint, "Average CPU per executable in each bin, as a share of the machine.");
            EndTooltip();
        }
    }
    /// <summary>
    /// Only entries recorded for the active workspace count.
    /// </summary>
    bool HasClosedPanel => closedPanels.Any(c => c.Workspace == ActiveTab.Id);
    internal int ClosedPanelsForExercise => closedPanels.Count(c => c.Workspace == ActiveTab.Id);
    void ClosePanel(PanelState panel)
    {
        // The ids are captured now, so the closure acts on the workspace that was active at the
        // call. If the panel is gone by the time it runs, it returns quietly.
        string panelId = panel.Id, workspaceId = ActiveTab.Id;
        Run(() =>
        {
        var tab = Settings.Workspaces.FirstOrDefault(t => t.Id == workspaceId);
        var candidate = tab?.Panel(panelId);
        if (candidate is null) return Task.CompletedTask;
        // Files panels go through CloseFolderTab and are not added to closedPanels.
        if (candidate.Kind == PanelKind.Files)
        {
            CloseFolderTab(candidate);
            return Task.CompletedTask;
        }
        RemovePanel(tab!, candidate);
        return Task.CompletedTask;
        });
    }
    void RemovePanel(WorkspaceTab tab, PanelState panel)
    {
        // A null result means nothing was removed, so nothing is recorded or saved.
        var removed = WorkspaceLayout.ClosePanel(tab, panel.Id);
        if (removed is null) return;
        closedPanels.Add(new(tab.Id, removed));
        // Each workspace keeps at most 8 entries, dropping its oldest; other workspaces' entries
        // are untouched.
        while (closedPanels.Count(c => c.Workspace == tab.Id) > 8)
            closedPanels.RemoveAt(closedPanels.FindIndex(c => c.Workspace == tab.Id));
        // Links that follow the closed panel are cleared so no remaining panel refers to its id.
        foreach (var remaining in tab.Panels)
        {
            if (remaining.Follows == panel.Id) remaining.Follows = "";
            if (remaining.FilterFollows == panel.Id) remaining.FilterFollows = "";
        }
        // Focus moves to the panel recorded as Beside if it still exists, and is cleared
        // otherwise.
        if (focusedPanel == panel.Id) focusedPanel = tab.Panel(removed.Beside) is null ? "" : removed.Beside;
        SaveLayout();
        if (panel.Kind == PanelKind.FolderMap && tab == ActiveTab)
            Run(() => session.ActivateMapAsync(tab));
    }
    void ReopenClosedPanel()
    {
        string workspaceId = ActiveTab.Id;
        Run(() =>
        {
            var workspace = Settings.Workspaces.FirstOrDefault(t => t.Id == workspaceId);
            // The last matching index is the panel closed most recently in this workspace.
            int n = closedPanels.FindLastIndex(c => c.Workspace == workspaceId);
            if (workspace is null || n < 0) return Task.CompletedTask;
            var panel = WorkspaceLayout.ReopenPanel(workspace, closedPanels[n].Layout);
            // On failure the entry stays in closedPanels, so it can be reopened later.
            if (panel is null)
            {
                session.ReportMessage("This workspace has no room for that panel.");
                return Task.CompletedTask;
            }
            closedPanels.RemoveAt(n);
            focusedPanel = panel.Id;
            SaveLayout();
            if (panel.Kind == PanelKind.FolderMap) Run(() => session.ActivateMapAsync(workspace));
            return Task.CompletedTask;
        });
    }
    void DrawPanelTabMenu(LayoutNode leaf, PanelState panel)
    {
        if (ImGui.MenuItem(panel.Kind is PanelKind.Files ? "Close folder tab" : "Close tab")) ClosePanel(panel);
        Record("panel.tab.menu.close." + panel.Id);
        // These are the other panels in the same leaf; ids that no longer resolve are dropped.
        var others = leaf.Panels.Where(id => id != panel.Id).Select(ActiveTab.Panel).OfType<PanelState>().ToArray();
        if (ImGui.MenuItem("Close other tabs", "", false, others.Length > 0))
            foreach (var item in others) ClosePanel(item);
        Record("panel.tab.menu.others." + panel.Id);
        if (ImGui.MenuItem("Reopen closed panel", "", false, HasClosedPanel)) ReopenClosedPanel();
    }
    public Action DrawMapOverlay { get; set; }
    /// <summary>
    /// The view counts as current only when its generation equals the session's.
    /// </summary>
    bool CurrentData => view.Generation == session.Generation;
    /// <summary>
    /// The context is created on first access and stored on the active tab.
    /// </summary>
    public TabContext Context => ActiveTab.Context ??= new();
    public FilesystemViewMode FilesystemView => ActiveTab.MapPanel?.View ?? FilesystemViewMode.DiskMap;
    public bool Frozen => Context.Paused;
    public DateTime? FrozenUtc => Context.PausedUtc;
    public SceneSnapshot HeldScene =>
        held.GetValueOrDefault(ActiveTab.Id)?.Scene;
    public CanvasRect MapRect => mapRect;
    public bool MapHovered => mapHovered;
    public bool Animated { get; private set; }
    public event Action<SceneItem> FrameRequested;
    public event Action OverheadRequested;
    public event Action<string> NavigateRequested;
    public event Action<int> HistoryRequested;
    public event Action<bool> FreezeChanged;
    public event Action<WorkspaceTab, WorkspaceTab> TabChanged;
    public event Action<WorkspaceTab> CapturingTabView;
    public SceneItem Selected { get; private set; }
    public DiskEntry InspectedEntry { get; set; }
    /// <summary>
    /// This is pending while a selection exists but the inspector shows a different key or none.
    /// </summary>
    public bool InspectionPending => Selected is not null && view.Inspector?.Key != Selected.Key;
    internal bool MapTooltipVisible { get; private set; }
    public IReadOnlyList<PanelRectangle> Panels => panels;
    /// <summary>
    /// Every panel must lie inside the viewport, allowing half a pixel before the origin and one
    /// pixel past the far edge.
    /// </summary>
    public bool PanelGeometryMatches => Panels.All(p => p.Position.X >= -.5f && p.Position.Y >= -.5f &&
        p.Position.X + p.Size.X <= viewport.X + 1 && p.Position.Y + p.Size.Y <= viewport.Y + 1);
    UserSettings Settings => session.Settings;
    public string SearchText => search;
    public IReadOnlyList<DiskEntry> SearchResults => view.Files;
    internal bool HasCommands => commands.Count > 0;
    internal Func<bool> WorkspaceCapacity { get; set; }
}
