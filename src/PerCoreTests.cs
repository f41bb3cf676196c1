/*
 * Checks per-core CPU logic as fixed truth tables: a topology is built from core masks across two
 * processor groups, per-second readings are recorded into a history ring, and physical-core usage
 * is derived from sibling readings. That usage is wrapped in a CPU resource and snapshot, which
 * then feed the grid layout, collector demand and performance recipe checks, so the expected
 * values there follow from the readings recorded earlier. Check throws on the first failure and
 * counts passes for the final line.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Text.Json;

namespace BrariVo;

/// <summary>Per-core truth tables: topology I/O shapes, SMT attribution, history and physical utilization.</summary>
public static class PerCoreTests
{
    public static void Run()
    {
        int checks = 0;
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Per-core CPU: " + name);
            checks++;
        }

        // Each mask sets one bit per logical processor index within its group; the six set bits
        // are 63 in group 1, 1 in group 0, 0 and 2 in group 0, and 0 and 1 in group 1.
        var rows = new[]
        {
            new CpuCoreMask(1, 1UL << 63, false),
            new CpuCoreMask(0, 1UL << 1, false),
            new CpuCoreMask(0, (1UL << 0) | (1UL << 2), true),
            new CpuCoreMask(1, (1UL << 0) | (1UL << 1), true)
        };
        var topology = CpuTopology.FromCores(rows, 6)
            ?? throw new InvalidOperationException("Per-core CPU: valid topology rejected");
        var logical = topology.Logical.ToArray();
        // Expected result: processors are ordered by group then index, and cores are numbered in
        // that order, so group 0 bits 0 and 2 share core 0, bit 1 is core 1, group 1 bits 0 and 1
        // are core 2 and bit 63 is core 3.
        Check(logical.Select(p => (p.Group, p.Index, p.Core)).SequenceEqual(new (int, int, int?)[]
        {
            (0, 0, 0), (0, 1, 1), (0, 2, 0), (1, 0, 2), (1, 1, 2), (1, 63, 3)
        }), "SMT siblings and single processors map to their own physical cores across groups");
        // Rejected inputs: a count that disagrees with the masks, mask 3 (two processors) with the
        // flag false, and the same processor listed twice.
        Check(CpuTopology.FromCores(rows, 7) is null && CpuTopology.FromCores([new CpuCoreMask(0, 3, false)], 2)
            is null && CpuTopology.FromCores([
                new CpuCoreMask(0, 1, false), new CpuCoreMask(0, 1, false)
            ], 2) is null, "an incomplete or inconsistent core map stays unknown");

        // Every processor starts as NaN; second 10 has only processor 0 at 10, and second 11 adds
        // 70 and 60 for processors 1 and 2.
        var seconds = new CpuProcessorHistory();
        var readings = logical.ToDictionary(p => p.Key, _ => float.NaN);
        readings[logical[0].Key] = 10f;
        seconds.Record(10, readings);
        readings[logical[0].Key] = 20f;
        readings[logical[1].Key] = 70f;
        readings[logical[2].Key] = 60f;
        seconds.Record(11, readings);
        var usage = MachineSampler.BuildProcessorUsage(topology, logical, readings, logical.Length, 11, seconds);
        // Core 0 is processors (0,0) and (0,2), so second 11 averages 20 and 60 to 40; at second
        // 10 its sibling was NaN, so that core entry is NaN, while core 1 has only processor 1 at
        // 70.
        Check(usage.CoreCount == 4 && usage.Cores[0].Percent == 40f && usage.Cores[1].Percent == 70f
            && usage.Cores[0].History is { } core0 && core0[^1] == 40f && float.IsNaN(core0[^2]),
            "physical utilization averages sibling samples and leaves a gap when one sibling is missing");
        var unknown = MachineSampler.BuildProcessorUsage(null, logical, readings, logical.Length, 11, null);
        Check(unknown is not null && unknown.CoreCount is null && unknown.Cores?.Length == 0
            && unknown.Logical.All(p => p.History is null),
            "an unavailable topology yields no inferred cores and disabled history has no arrays");
        Check(usage.Logical[0].History is { } p0 && p0[^1] == 20f && p0[^2] == 10f,
            "the prepared history belongs to its processor and contains the recorded seconds");

        var two = new CpuProcessorHistory();
        var sample = new Dictionary<long, float> { [0] = 0 };
        // Records seconds 0 to 122 for key 0 with the value equal to the second, skipping 117, so
        // the ring has wrapped past its 120 slots.
        for (int index = 0; index < 123; index++) if (index != 117) { sample[0] = index; two.Record(index, sample); }
        var window = two.Window(0, 122);
        // The window ends at 122 and holds 120 values, so it starts at 3, and second 117 lands at
        // index 114 as NaN.
        Check(window.Length == 120 && window[0] == 3 && window[^1] == 122 && float.IsNaN(window[114]),
            "the ring returns the last 120 seconds in order and a skipped second is NaN even after wrapping");
        var wide = Enumerable.Range(0, 257).ToDictionary(i => (long)i, i => 1f);
        // 257 keys in one sample: the history keeps 256 processors, key 256 gets only NaN, and the
        // earlier window array still ends at 122 afterwards.
        two.Record(123, wide);
        Check(two.Count == 256
            && two.Window(256, 123).All(float.IsNaN)
            && window[^1] == 122, "history keeps at most 256 processors and published windows survive subsequent samples");

        // A width of 332 gives four 80-wide columns, while 79 still yields one column rather than
        // zero.
        Check(CompactUi.CpuGridLayout(9, 9, 332, 80, 4) == (9, 4, null as string)
            && CompactUi.CpuGridLayout(3, 3, 79, 80, 4) == (3, 1, null as string),
            "the grid fits as many 80-wide columns as possible and always has at least one column");
        // With 257 processors only 64 are laid out and the third value reports the truncation as
        // text.
        Check(CompactUi.CpuGridLayout(64, 64, 332, 80, 4) == (64, 4, null as string)
            && CompactUi.CpuGridLayout(257, 256, 332, 80, 4)
            == (64, 4, "first 64 of 257"),
            "the grid reports the count even when there are more processors than history can retain");

        var now = DateTime.UtcNow;
        var resource = new MachineResource("cpu", MachineKind.Cpu, "CPU", "", [], [], null, null)
            { ProcessorUsage = usage };
        var memory = new MachineResource("memory", MachineKind.Memory, "Memory", "", [], [], null, null);
        var snapshot = new MachineSnapshot(now, 3600, [resource, memory]);
        var workspace = WorkspaceLayout.CreateTab("Blank");
        PanelState performance = WorkspaceLayout.Add(workspace, PanelKind.Performance);
        // CpuView 0 needs no history, views 1 and 2 do, and switching the panel to the memory
        // resource drops the demand without resetting CpuView.
        Check(!CompactUi.CollectorDemandOf([workspace], null, snapshot).CpuHistory, "Overall has no processor history demand");
        performance.CpuView = 1;
        Check(CompactUi.CollectorDemandOf([workspace], null, snapshot).CpuHistory, "the logical CPU grid requests history");
        performance.CpuView = 2;
        Check(CompactUi.CollectorDemandOf([workspace], null, snapshot).CpuHistory, "the physical core grid requests history");
        performance.Resource = "memory";
        Check(!CompactUi.CollectorDemandOf([workspace], null, snapshot).CpuHistory, "another resource releases history while remembering its CPU view");

        var custom = new PanelState { Kind = PanelKind.Custom, Recipe = """{"recipe":1,"title":"Cores","source":"performance","view":{"table":{}}}""" };
        // A Custom recipe reading the performance source asks for machine readings but not for CPU
        // history.
        Check(CompactUi.CollectorDemandOf([], custom, null) is { Machine: true, CpuHistory: false },
            "Custom recipes request current readings without starting the processor rings");
        RecipeTable table = RecipeSources.Build("performance", ["processor", "core", "group", "percent"],
            RecipeData.Of(new(0, [], [], "Stopped"), NetworkSnapshot.Empty, snapshot, now, true))!;
        RecipeRow physical = table.Rows.Single(r => Equals(r.Cells[table.Index("reading")], "Core 0"));
        RecipeRow unknown1 = table.Rows.Single(r => Equals(r.Cells[table.Index("reading")], "CPU 3"));
        // Ten rows are six logical processors plus four cores; the Core 0 row has no processor
        // number, the 40 computed above and the same history array.
        Check(table.Rows.Length == 10 && physical.Cells[table.Index("processor")] is null
            && Equals(physical.Cells[table.Index("core")], 0d)
            && Equals(physical.Cells[table.Index("percent")], 40d)
            && physical.Recent == usage.Cores[0].History, "performance recipes have physical core values and the available recent graph");
        // CPU 3 is the fourth logical entry, group 1 index 0 on core 2, which had no reading at
        // second 11, so its percent is null.
        Check(Equals(unknown1.Cells[table.Index("processor")], 3d)
            && Equals(unknown1.Cells[table.Index("group")], 1d)
            && Equals(unknown1.Cells[table.Index("kind")], "processor")
            && Equals(physical.Cells[table.Index("kind")], "core")
            && Equals(unknown1.Cells[table.Index("core")], 2d)
            && unknown1.Cells[table.Index("percent")] is null, "recipe processor rows name group and core, with unknown utilization when a sample is missing");

        Console.WriteLine($"Per-core CPU: {checks} passed");
    }
}
