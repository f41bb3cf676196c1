using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Security.Principal;
using System.Text.Json;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    // The default shows everything; the other three narrow the list to one kind.
    private void LogShowSwitch(PanelState p)
    {
        int picked = Choice("shows", "", LogShowLabels, (int)p.Shows, new[] { "Every event.", "File writes, reads and changes.", "Programs starting and exiting.", "New connections." }, "log.shows");
        if (picked != (int)p.Shows)
        {
            p.Shows = (LogShow)picked;
            SaveLayout();
        }
    }

    private static bool Shows(LogShow show, BurstKind kind) => show switch
    {
        LogShow.Files => kind is BurstKind.Write or BurstKind.Read or BurstKind.Change,
        LogShow.Programs => kind == BurstKind.Started,
        LogShow.Network => kind == BurstKind.Network,
        _ => true,
    };

    /// <summary>HeatSeconds in words a person uses: the five-minute case has to say five minutes, not three hundred.</summary>
    private string HeatLabel => instruments.HeatSeconds >= 300 ? "5 min" : $"{instruments.HeatSeconds:0}s";

    private void DrawPanelBody(WorkspaceTab tab, PanelState p)
    {
        // Runs only once per arm: the flag is cleared before the throw, so the next frame draws
        // normally. The pushed font, style var, group and ID are left open on purpose, so a panel
        // failure is exercised with unbalanced ImGui stacks.
        if (TestFailNextPanel)
        {
            TestFailNextPanel = false;
            UiFonts.Push(UiFonts.Strong);
            ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, Vector2.Zero);
            ImGui.BeginGroup();
            ImGui.PushID("diagnostic");
            throw new InvalidOperationException("diagnostic UI failure inside a panel");
        }
        BeginPanelOffer(p);
        // EndPanelOffer runs even if a panel draw throws, so every BeginPanelOffer is always
        // paired with its end.
        try
        {
            switch (p.Kind)
            {
                case PanelKind.Timeline: DrawTimelinePanel(tab, p); break;
                // Wrap position 0 wraps at the panel's right edge. The finally pops it even when
                // the details draw throws, keeping the style stack balanced.
                case PanelKind.Details: ImGui.PushTextWrapPos(0); try { DrawDetailsPanel(tab, p); } finally { ImGui.PopTextWrapPos(); } break;
                case PanelKind.Events: DrawEventsPanel(tab, p); break;
                case PanelKind.List: DrawListPanel(p); break;
                case PanelKind.Search: DrawSearchPanel(p); break;
                case PanelKind.Files: DrawFilesPanel(p); break;
                case PanelKind.World:
                    if (Allows(ProFeature.World)) DrawWorldPanel(tab, p);
                    else EmptyNote("The World panel is part of BrariVo Pro.", "Every other panel stays in the free edition.");
                    break;
                case PanelKind.Composition: DrawCompositionPanel(p); break;
                case PanelKind.Performance: DrawPerformancePanel(p); break;
                case PanelKind.Custom: DrawCustomPanel(p); break;
            }
        }
        finally
        {
            EndPanelOffer(p);
        }
    }

    /// <summary>One application's current instrument state. In a tab it is the tab's subject; in a panel it may be a private
    /// picker choice. Absent means the newest observer publication has not been adapted into window state yet.</summary>
    private WatchInstrument? LinkedWatch(WorkspaceTab tab, PanelState p)
    {
        SpectateTarget? app = PanelInputs.AppOf(tab, p);
        return app == null ? null : WatchFor(app);
    }

    private WatchInstrument? WatchFor(SpectateTarget target)
    {
        var watches = instruments.Watches;
        return watches == null ? null : watches.GetValueOrDefault(InstrumentProjector.WatchKey(target));
    }

    /// <summary>The member keys of what a panel covers, or null meaning no subject, which covers every observed process.</summary>
    private HashSet<string>? FamilyKeys(SpectateTarget? app)
    {
        if (app == null) return null;
        // A subject whose watch has not arrived, or which has no members, gives an empty set
        // rather than null, so the panel covers nothing instead of every process.
        return WatchFor(app)?.Family.SelectMany(f => f.MemberKeys).ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
    }

    /// <summary>The keys the panel's process list covers, or null when it has no subject: a subject with no running member covers nothing.</summary>
    private HashSet<string>? ListFamily(PanelState p) => PanelInputs.HasApp(p) ? FamilyKeys(PanelInputs.AppOf(ActiveTab, p)) : null;

    /// <summary>The panel's subject is known but the owner has not yet supplied its family data. This is distinct from an
    /// application with no running processes, which is a settled empty state rather than data in transit.</summary>
    private bool FamilyPending(PanelState p) => PanelInputs.HasApp(p) && PanelInputs.AppOf(ActiveTab, p) is { } app && WatchFor(app) == null;

    /// <summary>Folds a key set down to a short string, for cheap change detection.</summary>
    private static string FamilySignature(HashSet<string>? keys) => keys == null ? "all" : keys.Count + ":" + keys.Aggregate(0, (hash, key) => hash ^ key.GetHashCode());

    /// <summary>What a timeline's attention colours mean, said once. With a trace it names writes, reads and changes;
    /// without one only changes.</summary>
    private void Legend(bool traced)
    {
        var draw = ImGui.GetWindowDrawList();
        float line = ImGui.GetTextLineHeight();
        float width = ImGui.GetContentRegionAvail().X;
        var items = traced
            ? new[] { (Label: "writes", Color: Palette.WriteRamp[3]), (Label: "reads", Color: Palette.ReadRamp[3]), (Label: "changes", Color: Palette.ChangeRamp[3]) }
            : new[] { (Label: "changes", Color: Palette.ChangeRamp[3]) };
        // Each item takes its label width plus S(16): an 8-unit swatch, a 3-unit gap before the
        // label, and spacing after it. The same step advances the cursor below, so the block's
        // measured width matches what is drawn.
        float total = items.Sum(item => ImGui.CalcTextSize(item.Label).X + S(16));
        // Right-aligns the legend. Clamped at 0 so a panel narrower than the legend starts it at
        // the left edge rather than off to the left.
        var cursor = ImGui.GetCursorScreenPos() + new Vector2(Math.Max(0, width - total), 0);
        foreach (var (text, color) in items)
        {
            draw.AddRectFilled(cursor + new Vector2(0, line * 0.25f), cursor + new Vector2(S(8), line * 0.75f), color, S(1));
            draw.AddText(cursor + new Vector2(S(11), 0), Palette.U(Palette.Muted), text);
            cursor.X += ImGui.CalcTextSize(text).X + S(16);
        }
        // The legend is drawn straight to the draw list, which does not move the cursor. This
        // reserves its height so the next item lands below it.
        ImGui.Dummy(new Vector2(1, line + S(2)));
    }

    /// <summary>"What is this": the files in hand, the selection, or a program's family and its measured pattern.</summary>
    private void DrawDetailsPanel(WorkspaceTab tab, PanelState p)
    {
        // A panel-chosen program wins. Otherwise the panel shows the files in hand, then the selection, then the tab's subject.
        if (p.DetailsOf == DetailsMode.App)
        {
            if (PanelInputs.AppOf(tab, p) is not { } scoped)
            {
                EmptyNote(p.FollowTab
                    ? "This tab is not about a program yet."
                    : "Choose a program in the header.",
                    "Pick a program in the tab bar's About chip, or one for this panel in its header. The panel covers that program and every process it starts, including later restarts. A child belongs to the family only if its parent was running when it started.");
                return;
            }
            DrawAppDetails(scoped);
            return;
        }
        if (DrawCurrentFilesDetails())
            return;
        if (Selected != null)
        {
            DrawInspector();
            return;
        }
        if (PanelInputs.SubjectApp(tab) is { } focus)
        {
            TextColored(Palette.Muted, "Nothing selected · this tab is about:");
            Tip("Select something on the map or in a list to see it here instead.");
            DrawAppDetails(focus);
            return;
        }
        EmptyNote("Nothing selected.", "");
        Tip("Click something on the map or in a list to see it here; right-click for commands. When the tab is about a program, that program shows here while nothing is selected.");
    }

    private void DrawAppDetails(SpectateTarget target)
    {
        // Members of one application share an executable path, but the spectate key is a family id rather than a live process
        // key. Open-location, restart and copy therefore belong to whichever member is running now, never the stale spawn key.
        var watch = WatchFor(target);
        // An application target is matched by normalized executable path, ignoring case; any other
        // target is matched by its process key. Either way only a member with no exit time counts
        // as live.
        var live = target.Kind == SpectateKind.Application
            ? session.ProcessSnapshot.Processes.FirstOrDefault(p => p.ExitedUtc == null &&
                p.ExecutablePath != null && InvestigationProjector.NormalizeExecutable(p.ExecutablePath).Equals(InvestigationProjector.NormalizeExecutable(target.Identity), StringComparison.OrdinalIgnoreCase))
            : session.ProcessSnapshot.Processes.FirstOrDefault(p => p.Key == target.Identity && p.ExitedUtc == null);
        // For an application the trace button gets the target's own path even when nothing is
        // running; otherwise it gets the live process's path, which is null once the process has
        // exited.
        DrawProgramTraceButton(target.Kind == SpectateKind.Application ? target.Identity : live?.ExecutablePath, live?.Name ?? target.Label, live != null);
        // Without this note a fresh launch that is still filling in reads as "no activity" on a program that is actively working.
        if (watch == null) { EmptyNote("Preparing family data…", ""); return; }
        bool running = watch.Family.Any(f => f.Live > 0);
        // A family total is shown only when every live member has a sample. One missing reading
        // gives "—" rather than a sum that is silently too low. Exited members add 0 through the
        // null fallback.
        double? familyCpu = running && watch.Family.Where(f => f.Live > 0).All(f => f.CpuPercent.HasValue)
            ? watch.Family.Sum(f => f.CpuPercent ?? 0) : null;
        long? familyMemory = running && watch.Family.Where(f => f.Live > 0).All(f => f.WorkingSet.HasValue)
            ? watch.Family.Sum(f => f.WorkingSet ?? 0) : null;
        int live_ = watch.Family.Sum(f => f.Live);
        Readout[] readings =
        {
            new("cpu", familyCpu is { } value ? $"{value:0.0}" : "—", familyCpu is null ? "" : "%", watch.CpuPeak is { } peak ? $"peak {peak:0.0}%" : "no samples", Palette.Watched, null,
                "Combined CPU of the program and every observed descendant, as a share of the machine. Peak over 15 minutes."),
            new("memory", familyMemory is { } bytes ? Bytes(bytes) : "—", "", $"{live_:N0} running", Palette.Disk, null,
                "Sum of working sets across running family members. Shared pages count once per process."),
            new("started", watch.SpawnedRuns.ToString("N0"), "", "in 15 min", Palette.Process, null,
                "Child process lifetimes started in the last 15 minutes. Exit codes are not collected."),
        };
        DrawReadoutTiles(readings, 3);
        ImGui.Spacing();
        if (watch.Family.Length == 0) { EmptyNote("Not running.", "The panel resumes when the program starts again."); return; }
        DrawFamily(watch);
        string[] all = watch.Family.SelectMany(f => f.MemberKeys).ToArray();
        if (DoorText(all) is { } door) { ImGui.Spacing(); ImGui.PushTextWrapPos(); TextColored(Palette.Warn, door); ImGui.PopTextWrapPos(); Tip("Sockets waiting for connections (TCP listening, UDP bound). A List panel's Open ports shows them all."); }
        if (watch.Log.Length > 0)
        {
            ImGui.Spacing();
            Section("lately");
            foreach (var line in watch.Log.Take(8)) LogRow(line);
        }
    }

    /// <summary>The lineage, drawn as the tree it is.</summary>
    private void DrawFamily(WatchInstrument w)
    {
        float width = ImGui.GetContentRegionAvail().X;
        float cpu = S(56), memory = S(76);
        var row = ImGui.GetWindowDrawList();
        var origin = ImGui.GetCursorScreenPos();
        SortTitle("family", 0, "family", origin, false, false);
        SortTitle("family", 1, "cpu", origin + new Vector2(width - memory, 0), true, true);
        SortTitle("family", 2, "memory", origin + new Vector2(width, 0), true, true);
        ImGui.Dummy(new Vector2(width, ImGui.GetTextLineHeight() + S(2)));
        var (familySort, familyAsc) = HandSort("family");
        Func<FamilyNode, object?>[] familyColumns = { n => n.Name, n => n.CpuPercent, n => n.WorkingSet };
        // A negative sort index means the user has not chosen a column, and the tree keeps its
        // natural order. Otherwise siblings are sorted within each depth, so the lineage still
        // reads as a tree.
        var family = familySort < 0 ? w.Family : SortSiblings(w.Family, n => n.Depth, familyColumns[familySort], familyAsc);
        OfferTable(new[] { "Program", "Depth", "Running", "Lifetimes", "CPU %", "Memory (bytes)", "Path" }, () => family.Select(n => new object?[]
        {
            n.Name, n.Depth, n.Live, n.Runs, n.Live > 0 ? n.CpuPercent : null, n.Live > 0 ? n.WorkingSet : null, n.ExecutablePath,
        }));
        for (int i = 0; i < family.Length; i++)
        {
            var node = family[i];
            // A node is the last sibling when it is the final row or the next row climbs back to a
            // shallower depth. That decides between the └─ and ├─ connectors.
            bool last = i == family.Length - 1 || family[i + 1].Depth < node.Depth;
            // Each level below the first adds three spaces, matching the three-character
            // connector. For example, depth 3 gives 6 spaces then the connector.
            var prefix = node.Depth == 0 ? ""
                : new string(' ', (node.Depth - 1) * 3) + (last ? "└─ " : "├─ ");
            var origin2 = ImGui.GetCursorScreenPos();
            // Rounded so the baked row sits on the whole-pixel starts ImGui's rows use - a fractional row is visibly off.
            float rowHeight = MathF.Round(S(20));
            float line = ImGui.GetTextLineHeight();
            ImGui.PushID(node.Key);
            bool choose = ImGui.Selectable("##node", false, ImGuiSelectableFlags.None, new Vector2(width, rowHeight));
            ImGui.PopID();
            var reveal = ExecutableRef(node.ExecutablePath);
            HoverIf(reveal);
            MarkRow(origin2, origin2 + new Vector2(width, rowHeight), reveal);
            Tip($"{node.Name}\n{node.ExecutablePath ?? "Executable path unavailable"}\n{node.Live} running of {node.Runs} lifetimes in 15 minutes\nClick a running member to see its details.");
            // The click selects the first still-running process among the node's members. An
            // exited node selects nothing.
            if (choose && session.ProcessSnapshot.Processes.FirstOrDefault(x => node.MemberKeys.Contains(x.Key) && x.ExitedUtc == null) is { } child)
                SelectProcess(child);
            // Centres the text line vertically in the row. For example, a 20px row with a 13px
            // line gives 3.5px of top offset.
            float cy = origin2.Y + (rowHeight - line) / 2;
            float x = origin2.X;
            if (prefix.Length > 0) { row.AddText(new Vector2(x, cy), Palette.U(Palette.Muted), prefix); x += ImGui.CalcTextSize(prefix).X; }
            var nameColor = node.Live == 0 ? Palette.Muted : node.Root ? Palette.WatchText : Palette.Primary;
            // The name may use the width left after the cpu and memory columns and a 40-unit
            // margin, so that the detail suffix still has room.
            string text = Fit(node.Name, origin2.X + width - cpu - memory - x - S(40));
            row.AddText(new Vector2(x, cy), Palette.U(nameColor), text);
            x += ImGui.CalcTextSize(text).X;
            string detail = node.Live == 0 ? " exited" : node.Runs > 1 ? $" ×{node.Runs}" : "";
            // Adds "· N running" only when some lifetimes of a repeated node have ended, for
            // example "×4 · 2 running".
            if (node.Live > 0 && node.Live < node.Runs)
                detail += node.Runs > 1 ? $" · {node.Live} running" : "";
            row.AddText(new Vector2(x, cy), Palette.U(Palette.Muted), Fit(detail, origin2.X + width - cpu - memory - x - S(8)));
            // Each figure is right-aligned in its own column, so a short cpu figure never slides under the memory heading.
            string cpuText = node.CpuPercent is { } share ? $"{share:0.0}%" : node.Live > 0 ? "—" : "";
            string memText = node.WorkingSet is { } bytes ? Bytes(bytes) : node.Live > 0 ? "—" : "";
            // The cpu figure's right edge sits at the memory column's left boundary, and the
            // memory figure's at the panel's right edge.
            row.AddText(new Vector2(origin2.X + width - memory - ImGui.CalcTextSize(cpuText).X, cy), Palette.U(Palette.Body), cpuText);
            row.AddText(new Vector2(origin2.X + width - ImGui.CalcTextSize(memText).X, cy), Palette.U(Palette.Body), memText);
        }
    }

    /// <summary>Timestamped events: file activity, network events, process lifetimes, first contacts and recorded commands.</summary>
    private void DrawEventsPanel(WorkspaceTab tab, PanelState p)
    {
        // The show switch is drawn in the body only when the panel header does not already carry
        // it, so it never appears twice.
        if (!logSwitchInHeader.Contains(p.Id)) { LogShowSwitch(p); ImGui.Spacing(); }
        var watch = LinkedWatch(tab, p);
        // A linked program shows only its family's own log. With no link, the panel merges all
        // bursts, first contacts and recorded commands.
        if (watch != null)
        {
            if (watch.Log.Length == 0) { EmptyNote("Nothing yet.", "Starts, exits, direct writes and new connections of the family appear here."); return; }
            var family = watch.Log.Where(e => Shows(p.Shows, e.Kind) && Shown(p, e.Text, e.Detail)).ToArray();
            if (family.Length == 0) { EmptyNote("Nothing of this kind.", "Choose \"all\" in the header, or clear the search."); return; }
            OfferTable(p, new[] { "Time", "Kind", "Event", "Detail" }, () => family.Select(e => new object?[] { e.Utc, e.Kind.ToString(), e.Text, e.Detail }));
            foreach (var e in family) LogRow(e);
            return;
        }
        // This checks only the bursts and recorded commands, so first-contact entries alone do not
        // keep the panel from showing "Nothing yet".
        if (instruments.Bursts.Length == 0 && mcpRecords.Count == 0) { EmptyNote("Nothing yet.", "Events merge one actor doing one thing in one place within 15 seconds; repeated loopback noise collapses into one row."); return; }
        // Each first contact becomes a one-count network burst. A new program leads its detail
        // with the country; otherwise the country is in the verb. The owner is added only when it
        // is not empty.
        var firsts = session.Places.Firsts.Select(f => new ActivityBurst(f.Utc, f.Utc, BurstKind.Network, f.Program,
            f.NewProgram ? "first time on the internet" : "first time in " + IpPlaces.CountryName(f.Country),
            1, (f.NewProgram ? IpPlaces.CountryName(f.Country) + " · " : "") + (f.Owner.Length > 0 ? f.Owner + " · " : "") + f.Address, "", false, "", f.ProcessKey));
        // Change bursts can also be found by their display actor label, which may differ from the
        // raw actor. Sorting puts the most recently active rows first.
        var bursts = instruments.Bursts.Concat(firsts).Concat(McpBursts()).Where(b => Shows(p.Shows, b.Kind) && (Shown(p, b.Actor ?? "", b.Path, b.FullPath, b.Detail, b.Verb) || (b.Kind == BurstKind.Change && Shown(p, InstrumentProjector.LogActorLabel(b))))).OrderByDescending(b => b.LastUtc).ToArray();
        if (bursts.Length == 0) { EmptyNote("Nothing of this kind.", "Choose \"all\" in the header, or clear the search."); return; }
        OfferTable(p, new[] { "First", "Last", "Kind", "Program", "Did", "Count", "Place", "Detail" }, () => bursts.Select(LogBurstCells));
        foreach (var burst in bursts) BurstRow(burst);
    }

    internal static object?[] LogBurstCells(ActivityBurst burst) => new object?[]
    {
        burst.FirstUtc, burst.LastUtc, burst.Kind.ToString(), InstrumentProjector.LogActorLabel(burst), burst.Verb, burst.Count,
        burst.FullPath.Length > 0 ? burst.FullPath : burst.Path, burst.Detail,
    };
}
