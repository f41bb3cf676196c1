using System.IO;
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
using WinFormsApplication = System.Windows.Forms.Application;
using WinFormsTextDataFormat = System.Windows.Forms.TextDataFormat;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    // The app-of-interest choice every app-following panel puts in its own head:
    // "The selection" (details panels, which can point at things that aren't apps), the tab's
    // own subject, and one entry per running program.
    private void DrawAppMenu(WorkspaceTab tab, PanelState p, string everything)
    {
        UiFonts.Push(UiFonts.Body);
        ImGui.SetNextWindowSizeConstraints(new Vector2(S(240), 0), new Vector2(S(420), S(440)));
        if (ImGui.BeginPopup("input-app-menu"))
        {
            var subject = PanelInputs.SubjectApp(tab);
            if (p.Kind == PanelKind.Details)
            {
                // The option is drawn while frozen but can't be chosen then.
                if (ImGui.Selectable("The selection", p.DetailsOf == DetailsMode.Selection) && !Frozen)
                {
                    p.DetailsOf = DetailsMode.Selection;
                    p.FollowTab = true;
                    p.Target = null;
                    Changed();
                }
                Record("details.selection");
                Tip("Show whatever is selected on the map or in a list; with nothing selected, the program this tab is about.");
                Separator();
            }
            // Details panels count as following the tab only in app mode; in selection mode they
            // also follow the tab but that is a different entry.
            bool all = p.FollowTab && (p.Kind != PanelKind.Details || p.DetailsOf == DetailsMode.App);
            if (ImGui.Selectable("Same as the tab" + (subject != null ? ": " + subject.Label : ""), all))
            {
                FollowTab(tab, p);
            }
            Record("panel.app.follow");
            Tip("Show whatever this tab is about; change that in the tab bar.");
            Separator();
            // Details panels get no everything entry, since they always show one thing.
            if (p.Kind != PanelKind.Details && ImGui.Selectable(everything, !p.FollowTab && p.Target == null))
            {
                SetApp(tab, p, null);
            }
            // A panel that follows the tab, or has no app, marks no running program as current.
            DrawAppChoices(target => SetApp(tab, p, target), p.FollowTab || !PanelInputs.HasApp(p) ? null : p.Target);
            EndPopup();
        }
        ImGui.PopFont();
    }

    /// <summary>
    /// The programs to choose from: the selected one first, then the running programs by how
    /// busy they are, each with that figure.
    /// </summary>
    private void DrawAppChoices(Action<SpectateTarget> choose, SpectateTarget? current, bool tracing = false)
    {
        // An empty key stands for no current choice.
        string currentKey = current == null ? "" : InstrumentProjector.WatchKey(current);
        int index = 0;
        // Only processes with a known program file are offered, since a choice names that file.
        var all = session.ProcessSnapshot.Processes.Where(p => (p.ExecutablePath ?? "").Length > 0);
        string? selectedPath = null;
        if (Selected is SceneItem s && s.IsProcess)
        {
            var program = ResolveProcess(s);
            if (program != null && (tracing || !string.IsNullOrWhiteSpace(program.ExecutablePath)))
            {
                // While tracing, the matching running process, when found, replaces the selected
                // one so the entry carries its figures.
                if (tracing && program.ExecutablePath is { } traced)
                    program = all.FirstOrDefault(p => Path.GetFullPath(p!.ExecutablePath).Equals(traced, StringComparison.OrdinalIgnoreCase)) ?? program;
                AppChoice(choose, currentKey, ref index, tracing, program, "Selected: " + program.Name, "selected");
                selectedPath = program.ExecutablePath;
            }
        }
        TextDisabled("Running programs, busiest first", false);
        // The selected program is left out of the busy list so it isn't shown twice.
        var rows = all
            .Where(p => selectedPath == null || !string.Equals(Path.GetFullPath(p.ExecutablePath), selectedPath, StringComparison.OrdinalIgnoreCase))
            .GroupBy(p => p.ExecutablePath, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Key.Length > 0)
            .Select(group => (process: group.First(), processes: group.Count(), cpu: group.Sum(p => (double)p.CpuPercent)))
            .OrderByDescending(row => row.cpu)
            .ThenBy(row => row.process.Name, StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .Select(row => (row.process, cpu: row.cpu, label: row.process.Name + " spread across " + row.processes + (row.processes == 1 ? " process" : " processes")))
            .ToArray();
        float cpuColumn = MenuDetailOffset(rows.Select(row => row.label));
        foreach (var (process, cpu, label) in rows)
        {
            AppChoice(choose, currentKey, ref index, tracing, process, label, process.Key);
            ImGui.SameLine(cpuColumn);
            TextDisabled($"{cpu:0.0}%", false);
        }
    }

    private void SetApp(WorkspaceTab tab, PanelState p, SpectateTarget? target)
    {
        // Frozen panels keep their app; the map sync and save are skipped too.
        if (Frozen) return;
        PanelInputs.SetOwnApp(tab, p, target);
        SyncMapApp();
        Changed();
    }

    private void FollowTab(WorkspaceTab tab, PanelState p)
    {
        if (Frozen) return;
        p.FollowTab = true;
        p.Target = null;
        if (p.Kind == PanelKind.Details) p.DetailsOf = DetailsMode.App;
        Changed();
    }

    private static bool IsAppDetails(PanelState p)
        => p.Kind == PanelKind.Details && p.DetailsOf == DetailsMode.App;

    private SpectateTarget? SelectedApp()
    {
        if (Selected is not { IsProcess: true, IsNetwork: false }) return null;
        var program = ResolveProcess(Selected);
        // Only programs with a known executable path can be followed, since the path is the
        // target's key.
        return program is { ExecutablePath.Length: > 0 }
            ? new SpectateTarget(SpectateKind.Application, program.ExecutablePath, program.Name)
            : null;
    }

    private void SetSubjectApp(WorkspaceTab tab, SpectateTarget? target)
    {
        // Frozen: the tab everything else follows doesn't move either.
        if (Frozen) return;
        (tab.Context ??= new TabContext()).Spectate = target;
        // A panel that followed the tab may have just gained or lost the map following.
        SyncMapApp();
        Changed();
    }

    internal void FollowApp(string panelId, SpectateTarget? target)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel != null) SetApp(ActiveTab, panel, target);
    }

    internal void FollowTabIn(string panelId)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel != null) FollowTab(ActiveTab, panel);
    }

    internal void SetSubjectForTest(SpectateTarget? target) => SetSubjectApp(ActiveTab, target);

    internal SpectateTarget? PanelApp(string panelId) =>
        ActiveTab.Panel(panelId) is { } panel ? PanelInputs.AppOf(ActiveTab, panel) : null;

    // The collector follows the applied tab's subject app, the app map with it.
    private void SyncMapApp()
    {
        if (Frozen) return;
        var tab = ActiveTab;
        var wanted = PanelInputs.SubjectApp(tab);
        var applied = session.InvestigationRequest.Spectate;
        string wantedKey = wanted == null ? "" : InstrumentProjector.WatchKey(wanted);
        string appliedKey = applied == null ? "" : InstrumentProjector.WatchKey(applied);
        // When the two already agree, remembering the key here lets the next change tell which
        // side moved.
        if (wantedKey == appliedKey) { syncedMapApp = appliedKey; return; }
        // The map's app follows the tab it's in when nothing else changed it; when something
        // else did, the tab takes that app over.
        if (appliedKey != syncedMapApp)
        {
            (tab.Context ??= new TabContext()).Spectate = applied;
            syncedMapApp = appliedKey;
            // Saved because the tab's context just changed without any UI action that would save
            // it.
            session.SaveSettings();
        }
        else
        {
            session.SetInvestigation(session.InvestigationRequest with
                {
                    Spectate = wanted,
                    // Leaving an app spectate drops that app's own filter, which would hide
                    // the rest of the export the spectate was about.
                    FollowFiles = wanted == null ? FollowFileMode.All : session.InvestigationRequest.FollowFiles,
                });
            syncedMapApp = wantedKey;
        }
    }

    internal static CollectorDemand CollectorDemandOf(
        IEnumerable<WorkspaceTab> workspaces,
        PanelState? preview = null,
        MachineSnapshot? machineSnapshot = null)
    {
        bool programs = false;
        bool network = false;
        bool performance = false;
        bool cpuHistory = false;
        // The editor's preview is counted as an extra tab so its recipe gets data before it is
        // saved.
        var panels = preview == null
            ? workspaces
            : workspaces.Append(new WorkspaceTab { Panels = [preview] });
        foreach (var workspace in panels)
        {
            foreach (var state in workspace.Panels)
            {
                if (state.Kind == PanelKind.Custom)
                {
                    // Empty, unparsed or unclean recipes ask for nothing, so a recipe being typed
                    // doesn't turn collectors on.
                    if (state.Recipe.Length == 0 || RecipeParser.Cached(state.Recipe) is not RecipeParser.Parsed parsed || parsed.Recipe == null) continue;
                    bool resolvesNames = parsed.Uses.Any(step => step is "connections" or "countries" or "received" or "sent");
                    programs |= parsed.Recipe.Source is "programs" or "connections" or "log" or "ports";
                    network |= parsed.Recipe.Source is "connections" or "log" or "ports" or "countries" or "first_contacts"
                        || (parsed.Recipe.Source == "programs" && resolvesNames);
                    performance |= parsed.Recipe.Source == "performance";
                    continue;
                }
                // A tree with no workspace context shows processes by default, so it asks for
                // them.
                bool needsProcesses = state.Kind == PanelKind.FolderMap && (workspace.Context?.ShowProcesses ?? true);
                programs |=
                    needsProcesses ||
                    state.Kind is PanelKind.Events or PanelKind.Performance or PanelKind.World ||
                    (state.Kind == PanelKind.Details && state.DetailsOf == DetailsMode.App) ||
                    (state.Kind == PanelKind.List && state.ListOf is ListMode.Programs or ListMode.Connections or ListMode.BusyPrograms or ListMode.Ports or ListMode.FilesItTouches) ||
                    (state.Kind == PanelKind.Timeline && state.TimelineOf != TimelineMode.Folders);
                network |=
                    needsProcesses ||
                    state.Kind is PanelKind.Events or PanelKind.World ||
                    (state.Kind == PanelKind.List && state.ListOf is ListMode.Connections or ListMode.Ports);
                performance |= state.Kind == PanelKind.Performance;
                cpuHistory |= CpuHistoryDemand(state, machineSnapshot);
            }
        }
        return new CollectorDemand(programs, network, performance) { CpuHistory = cpuHistory };
    }

    private void UpdatePanelRequests()
    {
        PruneRecipeStates();
        string[] roots = Settings.Workspaces
            .Select(MapFolder)
            .Where(f => f.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        string rootKey = string.Join('\n', roots);
        // Roots are sent only when the joined list changes, not on every frame; the same holds for
        // spaces and targets below.
        if (rootKey != rootRequestKey)
        {
            rootRequestKey = rootKey;
            session.SyncRoots(roots);
        }
        var editorPreview = recipeEditor?.Preview;
        // An unclean draft is sent as empty, which the demand skips.
        if (editorPreview != null)
            editorPreview.Recipe = recipeEditor!.Draft.Parsed.Clean ? recipeEditor.Draft.Text : "";
        session.SetDemand(CollectorDemandOf(Settings.Workspaces, editorPreview, session.Machine.Snapshot));
        session.SetTraceListRequests(Settings.Workspaces
            .Where(WorkspaceLayout.IsTraceTab)
            .SelectMany(tab => tab.Panels
                .Where(p => p.Kind == PanelKind.List && p.ListOf == ListMode.FilesItTouches)
                .Select(p => TraceRequest(tab, p)))
            .OfType<TraceListRequest>().ToArray());
        // While frozen the collector demand still tracks the layout, but the map app, spaces and
        // panel targets stay as they were.
        if (Frozen) return;
        SyncMapApp();
        spaceRequestPaths = ActiveTab.Panels
            .Where(p => p.Kind == PanelKind.Composition)
            .Select(ScopePath).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4).ToArray();
        string spaceKey = string.Join('\n', spaceRequestPaths);
        if (spaceKey != spaceRequestKey)
        {
            spaceRequestKey = spaceKey;
            session.RequestSpaces(spaceRequestPaths);
        }
        SpectateTarget[] panelTargets = Settings.Workspaces
            .SelectMany(t => t.Panels
                .Where(PanelInputs.HasApp)
                .Select(p => PanelInputs.AppOf(t, p)))
            .OfType<SpectateTarget>()
            .Concat(ActiveTab.Panels.Any(p => p.Kind == PanelKind.Details && p.DetailsOf == DetailsMode.Selection) && SelectedApp() is { } pointed
                ? new[] { pointed }
                : Array.Empty<SpectateTarget>())
            .ToArray();
        string targetKey = string.Join('\n', panelTargets.Select(InstrumentProjector.WatchKey));
        if (targetKey != targetRequestKey)
        {
            targetRequestKey = targetKey;
            session.SetPanelTargets(panelTargets);
        }
    }

    /// <summary>
    /// Whether the mouse is on a divider or a panel's corner, or a drag of either is under way.
    /// </summary>
    public bool SeamAt(Vector2 p) => seamDrag != null || cornerDrag != null || (!seamBlocked && dragPanel == null &&
        (seamBands.Any(s => s.band.Contains(p)) || CornerAt(p) != null) &&
        !seamCovers.Any(r => r.Contains(p)));

    /// <summary>A drag in progress takes the mouse to itself: the divider's or the corner's.</summary>
    public bool SeamDragging => seamDrag != null || cornerDrag != null;

    public void PointerAt(Vector2 p) => seamPointer = p;

    public void BeginSeamDrag(Vector2 p)
    {
        seamPointer = p;
        if (CornerAt(p) is { } corner)
        {
            cornerDrag = corner;
            cornerStart = p;
            return;
        }
        // Corners win over dividers where both lie under the pointer, because the corner is tested
        // first.
        foreach (var (band, seam) in seamBands)
            if (band.Contains(p)) { seamDrag = seam.Split; break; }
    }

    /// <summary>
    /// What the release decides: a divider keeps its drag's size; a corner's planned change runs
    /// now unless the drag was cancelled.
    /// </summary>
    public void EndSeamDrag()
    {
        // A corner drag ends before a divider one is considered; both can't be active at once
        // since BeginSeamDrag picks one.
        if (cornerDrag != null)
        {
            cornerDrag = null;
            if (!cornerCancelled) cornerAction?.Invoke();
            cornerAction = null;
            cornerCancelled = false;
            SaveLayout();
            return;
        }
        if (seamDrag == null) return;
        seamDrag = null;
        SaveLayout();
    }

    /// <summary>The window's cells as of the last frame - where a top-level drag may aim.</summary>
    internal CanvasRect[] LeafRects => leafRects.Select(l => l.rect).ToArray();

    /// <summary>
    /// The little L in a panel's corner, where its two edges meet.
    /// </summary>
    private Corner? CornerAt(Vector2 p)
    {
        // Rounded so the hit area matches the glyph drawn at the same scaled size.
        float near = MathF.Round(S(11));
        foreach (var (rect, leaf) in leafRects)
        {
            Vector2 outward;
            foreach (var (corner, box) in new[]
            {
                (rect.Position, new Vector2(1, 1)),
                (new Vector2(rect.X + rect.Width, rect.Y), new Vector2(-1, 1)),
                (new Vector2(rect.X, rect.Y + rect.Height), new Vector2(1, -1)),
                (rect.Position + rect.Size, new Vector2(-1, -1)),
            })
            {
                // Flipping by the corner's sign turns each corner into the same test: the point
                // has to lie inside the panel and inside the triangle whose two legs are "near"
                // long, so only the tip of the corner responds.
                outward = (p - corner) * box;
                if (outward.X >= 0 && outward.Y >= 0 && outward.X + outward.Y <= near)
                    return new Corner(leaf, rect, corner, box);
            }
        }
        return null;
    }

    private void DrawCorners(WorkspaceTab tab)
    {
        var draw = ImGui.GetForegroundDrawList();
        var size = MathF.Round(S(11));
        // The glyph, the pointer tests and the planned change share this frame's drawing state.
        var corners = new CornerDrag { draw = draw, size = size, ui = this, tab = tab };
        // Cleared every frame and rebuilt only while a corner drag is over a valid place, so a
        // release always runs the plan drawn in the last frame, or nothing.
        cornerAction = null;
        Corner corner;
        if (cornerDrag is { } held) corner = held;
        else
        {
            if (!(seamBlocked || dragPanel != null || seamDrag != null) && CornerAt(seamPointer) is { } hovered &&
                !seamCovers.Any(r => r.Contains(seamPointer)))
            {
                ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeAll);
                corners.DrawCorner(hovered, Palette.U(Palette.Muted));
                DragNote("drag in to split · into the next panel to join or extend over it", Palette.Body);
            }
            return;
        }
        // Any way out without landing: taking focus off the window (alt-tab, the OS dialogs on top
        // of it) - the release a press-and-drop of focus away never reports, so without this the
        // leg would stick to the cursor until the next press anywhere - or backing out with a keystroke.
        if (cornerCancelled || ImGui.IsKeyPressed(ImGuiKey.Escape, false))
        {
            cornerCancelled = true;
            return;
        }
        ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeAll);
        corners.DrawCorner(corner, Palette.U(Palette.Primary));
        var step = seamPointer - cornerStart;
        var rect = corner.Rect;
        // Below ten scaled pixels from the press, nothing is planned, so cornerAction stays null
        // from the reset above and a plain click on a corner changes nothing on release.
        if (step.Length() < S(10)) return; // a press on the corner never moves anything below this
        if (rect.Contains(seamPointer))
        {
            // The axis comes from the drag's larger component: a drag of (30, 12) splits with a
            // vertical line at the pointer's X; a tie counts as horizontal.
            bool horizontal = MathF.Abs(step.X) >= MathF.Abs(step.Y);
            float start = horizontal ? rect.X : rect.Y;
            float along = horizontal ? rect.Width : rect.Height;
            // Each side keeps at least 72 scaled pixels (0.6 of 120), or half the panel when
            // that's smaller, so the split never leaves an empty side; e.g. a 100-wide panel
            // clamps the line to its middle.
            float Pad() => MathF.Min(S(120) * 0.6f, along / 2);
            float Clamp() => Math.Clamp(horizontal ? seamPointer.X : seamPointer.Y, start + Pad(), start + along - Pad());
            float at = Clamp();
            // Dragging in from a left or top corner puts the new panel before the line; from a
            // right or bottom corner, after it.
            bool newFirst = horizontal ? corner.Inward.X > 0 : corner.Inward.Y > 0;
            Vector2 p1, p2, b1, b2;
            if (horizontal)
            {
                p1 = new Vector2(at, rect.Y);
                p2 = new Vector2(at + 1, rect.Y + rect.Height);
                (b1, b2) = newFirst
                    ? (rect.Position, new Vector2(at, rect.Y + rect.Height))
                    : (new Vector2(at, rect.Y), rect.Position + rect.Size);
            }
            else
            {
                p1 = new Vector2(rect.X, at);
                p2 = new Vector2(rect.X + rect.Width, at + 1);
                (b1, b2) = newFirst
                    ? (rect.Position, new Vector2(rect.X + rect.Width, at))
                    : (new Vector2(rect.X, at), rect.Position + rect.Size);
            }
            // Two layers, because the overlay has only two colours - the keep-side tint and the
            // line - and "fill it covers vs where the line is" has to read as two things: the
            // part that goes away is a light wash, the line itself is solid.
            draw.AddRectFilled(b1, b2, Palette.U(Palette.Disk, 0.1f));
            draw.AddRectFilled(p1, p2, Palette.U(Palette.Primary));
            var leaf = corner.Leaf;
            // The ratio is where the line falls within the panel, from 0 to 1: at 150 in a panel
            // starting at 100 and 200 wide, it is 0.25.
            float ratio = (at - start) / along;
            string split = horizontal ? "h" : "v";
            // The captured values are copied into locals so the action runs with this frame's plan
            // even after the corner or the pointer changes.
            cornerAction = new LeafSplit { leaf = leaf, split = split, ratio = ratio, newFirst = newFirst, seam = corners }.Apply;
            return;
        }
        var find = leafRects.FirstOrDefault(l => l.rect.Contains(seamPointer));
        if (find.leaf == null) return;
        // Joining a whole panel means sharing its space and free space, not stealing from
        // any other panel (PlanJoin): its live panels become a tab bar here.
        var plan = WorkspaceLayout.PlanJoin(tab, corner.Leaf, find.leaf, workspaceArea, 1f, S(120), out string blocked);
        // With no plan the hovered cell itself is tinted in the refusal colour and the reason from
        // PlanJoin is shown.
        var target = plan?.Covered ?? find.rect;
        draw.AddRectFilled(target.Position, target.Position + target.Size, Palette.U(plan != null ? Palette.Disk : Palette.Deleted, 0.18f));
        if (plan != null) draw.AddRect(target.Position, target.Position + target.Size, Palette.U(Palette.Primary));
        DragNote(plan == null ? blocked : plan.Joins ? "join: its panels become tabs here" :
            plan.Fresh != null ? "extend over this part; the rest splits in two" : "extend over this part; it keeps the rest",
            plan != null ? Palette.Primary : Palette.Deleted);
        if (plan != null)
        {
            corners.plan = plan;
            cornerAction = corners.ApplyJoin;
        }
    }

    /// <summary>The word on the other end of the drag, kept next to the cursor.</summary>
    private void DragNote(string text, Vector4 color)
    {
        var draw = ImGui.GetForegroundDrawList();
        var at = seamPointer + new Vector2(S(14), S(10));
        var pad = new Vector2(S(4), S(2));
        var size = ImGui.CalcTextSize(text);
        // Pushed left so the note stays inside the workspace near its right edge.
        at.X = Math.Min(at.X, workspaceArea.X + workspaceArea.Width - size.X - pad.X * 2);
        draw.AddRectFilled(at - pad, at + size + pad, Palette.U(Palette.Raised));
        draw.AddRect(at - pad, at + size + pad, Palette.U(color, 0.6f));
        draw.AddText(at, Palette.U(color), text);
    }
}
