using System.Numerics;
using ImGuiNET;

namespace BrariVo;

// The Performance panel: a tile per resource, the chosen one drawn large with its graphs, facts
// and who used it.
public sealed partial class CompactUi
{
    /// <summary>The panel's body. While paused it keeps the machine reading it showed when the pause began.</summary>
    void DrawPerformancePanel(PanelState p)
    {
        if (!Frozen)
        {
            shownMachine = session.Machine.Snapshot;
            shownUsage = session.Usage;
        }
        var machine = shownMachine;
        var shown = ShownResources(p, machine);
        if (shown.Length == 0)
        {
            EmptyNote(machine.Error ?? (Frozen ? "Paused before the first machine readings." : "Waiting for the first machine readings…"),
                "Processor, memory, disks, network and graphics appear here once they are read.");
            return;
        }
        var chosen = shown.FirstOrDefault(r => r.Id == p.Resource) ?? shown[0];
        ResourceTiles(p, machine, shown, chosen);
        ImGui.Spacing();
        DrawResource(p, chosen, machine);
    }

    /// <summary>The resources a Performance panel shows: every one the machine reads, except those the panel hides.</summary>
    static MachineResource[] ShownResources(PanelState panel, MachineSnapshot snapshot) =>
        snapshot.Resources.Where(r => !panel.Hidden.Contains(r.Id)).ToArray();

    /// <summary>Whether a Performance panel shows one of its sections (graphs, composition, numbers, who).</summary>
    static bool Shows(PanelState p, string section) => !p.Hidden.Contains(section);

    /// <summary>The resource's graph the panel draws large: the one chosen for it, else its first.</summary>
    static MachineGraph? MainGraph(PanelState p, MachineResource r) =>
        p.MainGraphs.TryGetValue(r.Id, out var title) && r.Graphs.FirstOrDefault(g => g.Title == title) is { } chosen
            ? chosen : r.Graphs.FirstOrDefault();

    void ChooseMain(PanelState p, MachineResource r, MachineGraph graph)
    {
        if (Frozen) return;
        p.MainGraphs[r.Id] = graph.Title;
        SaveLayout();
    }

    void Choose(PanelState p, MachineResource r)
    {
        if (Frozen || p.Resource == r.Id) return;
        p.Resource = r.Id;
        SaveLayout();
    }

    /// <summary>A card's control id: the resource's kind and its place among resources of that kind.</summary>
    static string ResourceRecord(MachineSnapshot machine, MachineResource r) =>
        "performance.resource." + r.Kind.ToString().ToLowerInvariant() + "." +
        machine.Resources.Where(x => x.Kind == r.Kind).ToList().IndexOf(r);

    /// <summary>A card's second line: its main reading now.</summary>
    static string CardSummary(MachineResource r, MachineGraph? graph) =>
        graph is { Lines.Length: > 0 } g
            ? string.Join(" · ", g.Lines.Select(l => (g.Lines.Length > 1 ? l.Label + " " : "") + MachineText(g.Unit, l.Current)))
            : r.Model;

    /// <summary>A fact as text: its own text when it has one, else its value in its unit, with what it is out of.</summary>
    static string FactText(MachineFact fact) =>
        fact.Text.Length > 0 ? fact.Text
        : fact.Value is null ? "—"
        : MachineText(fact.Unit, fact.Value) + (fact.Of is { } of ? " of " + MachineText(fact.Unit, of) : "");

    /// <summary>Which of the program usage columns tells who used a resource.</summary>
    static UsageKind UsageOf(MachineKind kind) => kind switch
    {
        MachineKind.Memory => UsageKind.Memory,
        MachineKind.Disk => UsageKind.Disk,
        MachineKind.Adapter => UsageKind.Network,
        MachineKind.Gpu => UsageKind.Gpu,
        _ => UsageKind.Cpu,
    };

    /// <summary>Running processes by key and by program, rebuilt when the process snapshot changes.</summary>
    (Dictionary<string, ProcessEntity> ByKey, Dictionary<string, ProcessEntity> ByApp) LiveProcesses()
    {
        var snapshot = session.ProcessSnapshot;
        if (!ReferenceEquals(liveFrom, snapshot))
        {
            liveFrom = snapshot;
            liveByKey = new(StringComparer.Ordinal);
            liveByApp = new(StringComparer.Ordinal);
            foreach (var process in snapshot.Processes.Where(p => p.ExitedUtc is null))
            {
                liveByKey[process.Key] = process;
                liveByApp.TryAdd(InstrumentProjector.AppKey(process), process);
            }
        }
        return (liveByKey, liveByApp);
    }
    ProcessSnapshot? liveFrom;

    /// <summary>Whether the panel's CPU view needs the per-processor history: its grid is shown.</summary>
    static bool CpuHistoryDemand(PanelState p, MachineSnapshot? machine) =>
        p.Kind == PanelKind.Performance && p.CpuView != 0 && machine is not null &&
        (ShownResources(p, machine).FirstOrDefault(r => r.Id == p.Resource) ?? ShownResources(p, machine).FirstOrDefault())?.Kind == MachineKind.Cpu;

    /// <summary>The Performance header: the parts shown under the large graph.</summary>
    void DrawPerformanceInputs(PanelState p, float room)
    {
        string[] sections = ["graphs", "composition", "numbers", "who"];
        string[] names = ["Graphs", "Composition", "Numbers", "Who used it"];
        if (Field("performance-show", "Show", Math.Min(room, S(90)), null, null, "The parts shown under the large graph.", "performance.show"))
            ImGui.OpenPopup("performance-show-menu");
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("performance-show-menu"))
        {
            for (int i = 0; i < sections.Length; i++)
            {
                bool on = Shows(p, sections[i]);
                if (MenuToggle(names[i], ref on, "", !Frozen))
                {
                    if (on) p.Hidden.Remove(sections[i]); else p.Hidden.Add(sections[i]);
                    SaveLayout();
                }
                Record("performance.show." + sections[i]);
            }
            EndPopup();
        }
        ImGui.PopFont();
    }
}
