/*
 * Checks program folding, column storage and table sorting for the Programs list, throwing
 * InvalidOperationException at the first failed check or, for the stored-column checks, once with
 * every failure listed. Run builds process entities around one fixed UTC instant and folds them
 * through ProgramFolds. It then compares keys, totals, partial marks, sort orders, rows, column
 * migration, settings upgrade, workspace round-trips, heat levels and export cells. SortTables and
 * StoredColumns then drive real Dear ImGui frames, where ProgramsList and Beside draw tables, feed
 * mouse and key events, and record what each table shows, sorts and answers. All three share one
 * pass counter through the Check delegate.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using ImGuiNET;

namespace BrariVo;

public static partial class ProgramFoldsTests
{
    /// <summary>
    /// Table id written into the settings text built by SettingsText and looked up by Captured by
    /// default; passing SettingsTable + 2 asks for a table the text does not contain.
    /// </summary>
    private const uint SettingsTable = 0x1234ABCD;

    /// <summary>
    /// Runs every check in turn; runtime is a writable folder under which a program-fold-settings
    /// folder is created for the settings file round-trip. SortTables and StoredColumns run last
    /// with the same counter, and the total is printed only when nothing has thrown.
    /// </summary>
    public static void Run(string runtime)
    {
        // Captured by the local Check and Keys helpers, so every check that runs, including those
        // passed on to SortTables and StoredColumns, adds one.
        int checks = 0;
        // One fixed UTC instant serves as both sample time and current time, so readings sampled
        // at now count as current while those sampled five seconds earlier are treated as stale by
        // the checks below.
        var now = new DateTime(2026, 11, 22, 12, 0, 0, DateTimeKind.Utc);
        // The first three I/O values, 100, 20 and 900, add up to the 1020 per member that the I/O
        // checks expect; two live members give 2040.
        var io = new ProcessIoMetrics(100, 20, 900, 0, 0, 0, now, true);
        // Two engines at 25 and 10 percent; the checks expect a member's GPU reading to be its
        // highest engine, 25 here, and a fold's to be the highest of its members.
        var gpu = new ProcessGpuMetrics(new[]
        {
            new GpuEngineUsage("a", "0", "3D", 25),
            new GpuEngineUsage("a", "1", "Copy", 10)
        }, now, true, null);
        // Builds a running, valid entity with the given pid, name and path, whose CPU of 4 and
        // memory of 1024 are sampled at now and which carries the shared io and gpu readings; the
        // fold totals below are multiples of these values.
        ProcessEntity Make(int pid, string name, string? path)
        {
            return new ProcessEntity($"process:{pid}", pid, 0, name, path, now.AddMinutes(-1), null,
                4, 1024, now, false, true, true, now, now, io, gpu);
        }

        var first = Make(31, "one.exe", @"C:\a\one.exe");
        // Same program as first with the path differing only in letter case; the fold check
        // expects both in one fold. Its engines peak at 38, which becomes the fold's GPU value
        // over first's 25.
        var second = Make(11, "one.exe", @"c:\A\one.exe") with
        {
            Gpu = gpu with
            {
                Engines = new[]
                {
                    new GpuEngineUsage("a", "0", "3D", 38),
                    new GpuEngineUsage("a", "1", "Copy", 17)
                }
            }
        };
        // Shares first's path but has exited, so it joins the fold as a member without counting as
        // live and adds nothing to the totals.
        var exited = Make(12, "one.exe", first.ExecutablePath!) with { ExitedUtc = now };
        // CPU 6 puts this fold between the one.exe fold (4 + 4 = 8) and a fold with no CPU reading
        // when sorting by CPU.
        var other = Make(20, "two.exe", @"C:\b\two.exe") with { CpuPercent = 6 };
        // Expected fold keys come from ProcessSceneLayout.GroupKey on a member, so a fold's key
        // must match the scene group key of its members.
        string firstKey = ProcessSceneLayout.GroupKey(first);
        string otherKey = ProcessSceneLayout.GroupKey(other);

        // Input order is first, other, exited, second, sorted by name ascending; the three one.exe
        // members fold together and the fold takes first's key and path.
        var folds = ProgramFolds.Fold(new[] { first, other, exited, second }, FilterField.Name, false, now);
        Check(folds.Length == 2 &&
              folds[0] is { Name: "one.exe", Members.Length: 3, Live: 2 } &&
              folds[0].Key == firstKey &&
              folds[0].ExecutablePath == first.ExecutablePath &&
              folds[1] is { Name: "two.exe", Members.Length: 1, Live: 1 } &&
              folds[1].Key == otherKey,
            "processes fold by executable path and count the live members");

        // Entities with no path: the check expects folding by path only, so two with the same name
        // and no path get one fold each, keyed as their own scene groups.
        var unknown = Make(40, "unknown.exe", null);
        var sameName = Make(41, unknown.Name, null);
        var unknownFolds = ProgramFolds.Fold(new[] { unknown, sameName }, FilterField.Name, false, now);
        Check(unknownFolds.Select(f => f.Key).SequenceEqual(new[]
                { ProcessSceneLayout.GroupKey(unknown), ProcessSceneLayout.GroupKey(sameName) }) &&
              unknownFolds.All(f => f.Members.Length == 1),
            "matching names without paths stay in separate folds");

        // Worked totals for the one.exe fold: CPU 4 + 4 = 8 and memory 1024 + 1024 = 2048 from the
        // two live members, I/O 1020 + 1020 = 2040, GPU max(25, 38) = 38; the exited member adds
        // nothing and no measure is partial.
        Check(folds[0] is { Cpu: 8, Memory: 2048, Io: 2040, Gpu: 38, CpuPartial: false, MemoryPartial: false, IoPartial: false } &&
              ProgramFolds.Io(first, now) == 1020,
            "CPU and memory sum, I/O sums reads, writes and other requests as the I/O rate filter does, and GPU takes the maximum");

        // Five seconds before now: readings stamped with it are stale, so largerCpu is live but
        // contributes none of its four measures.
        var otherSample = now.AddSeconds(-5);
        var largerCpu = Make(32, first.Name, first.ExecutablePath) with
        {
            CpuSampledUtc = otherSample,
            MemorySampledUtc = otherSample,
            Io = io with { SampledUtc = otherSample },
            Gpu = gpu with { SampledUtc = otherSample }
        };
        // Live with current timestamps but every measure marked not valid, so it contributes no
        // reading either.
        var invalid = Make(33, first.Name, first.ExecutablePath) with
        {
            CpuValid = false,
            MemoryValid = false,
            Io = io with { Valid = false },
            Gpu = gpu with { Valid = false }
        };
        // minimum has two live members (largerCpu and invalid) and neither gives a reading, so
        // every total stays null rather than zero; full adds first, whose 4, 1024, 1020 and 25
        // become the totals while the two readingless live members mark CPU, memory and I/O
        // partial.
        var minimum = ProgramFolds.Fold(new[] { exited, largerCpu, invalid }, FilterField.Cpu, true, now).Single();
        var full = ProgramFolds.Fold(new[] { exited, largerCpu, invalid, first }, FilterField.Cpu, true, now).Single();
        Check(minimum is { Live: 2, Cpu: null, Memory: null, Io: null, Gpu: null } &&
              full is { Live: 3, Cpu: 4, Memory: 1024, Io: 1020, Gpu: 25 },
            "exited, stale and invalid members contribute no values");

        // second keeps a valid memory reading but loses CPU validity and its I/O object, so CPU
        // and I/O carry only first's 4 and 1020 and are partial, while memory sums to 2048 and is
        // not.
        var partialFold = ProgramFolds.Fold(new[] { first, second with { CpuValid = false, Io = null } },
            FilterField.Name, false, now).Single();
        Check(full is { CpuPartial: true, MemoryPartial: true, IoPartial: true } &&
              minimum is { CpuPartial: false, MemoryPartial: false, IoPartial: false } &&
              partialFold is { Live: 2, Cpu: 4, Memory: 2048, Io: 1020, CpuPartial: true, MemoryPartial: false, IoPartial: true } &&
              CompactUi.PartialMark(true) == "+" && CompactUi.PartialMark(false) == "",
            "a total that leaves out live members with no current reading is marked partial, each measure by itself; a total with no reading at all stays unknown");

        // One fold without a CPU reading: the expected orders place it as if its CPU were -1, last
        // when descending (8, 6, unknown) and first when ascending.
        var unknownCpuOther = unknown with { CpuValid = false };
        var sortMembers = new[] { other, second, unknownCpuOther, first };
        string unknownKey = ProcessSceneLayout.GroupKey(unknownCpuOther);
        Check(Keys(sortMembers, FilterField.Cpu, true).SequenceEqual(new[] { firstKey, otherKey, unknownKey }) &&
              Keys(sortMembers, FilterField.Cpu, false).SequenceEqual(new[] { unknownKey, otherKey, firstKey }),
            "CPU sorts by the fold sum and orders unknown values as minus one");

        // Exited alpha.exe with pid 5 comes first ascending by name, by PID and by status in the
        // expected orders.
        var equalOne = Make(5, "alpha.exe", @"C:\c\alpha.exe") with { ExitedUtc = now };
        string equalOneKey = ProcessSceneLayout.GroupKey(equalOne);
        // The first entry takes second's pid 11 and the name ONE.EXE but keeps two.exe's path, so
        // it forms its own fold that ties the one.exe fold on name ignoring case, on lowest PID
        // (11) and on running status; in both directions the one.exe key comes first, so ties
        // break by key in one fixed order.
        var tieMembers = new[] { other with { Pid = second.Pid, Name = "ONE.EXE" }, first, equalOne, second };
        Check(Keys(tieMembers, FilterField.Name, false).SequenceEqual(new[] { equalOneKey, firstKey, otherKey }) &&
              Keys(tieMembers, FilterField.Name, true).SequenceEqual(new[] { firstKey, otherKey, equalOneKey }) &&
              Keys(tieMembers, FilterField.Pid, false).SequenceEqual(new[] { equalOneKey, firstKey, otherKey }) &&
              Keys(tieMembers, FilterField.Pid, true).SequenceEqual(new[] { firstKey, otherKey, equalOneKey }) &&
              Keys(tieMembers, FilterField.Status, false).SequenceEqual(new[] { equalOneKey, firstKey, otherKey }) &&
              Keys(tieMembers, FilterField.Status, true).SequenceEqual(new[] { firstKey, otherKey, equalOneKey }) &&
              Keys(tieMembers, FilterField.Path, true).SequenceEqual(new[] { equalOneKey, otherKey, firstKey }) &&
              Keys(tieMembers, FilterField.Root, false).SequenceEqual(new[] { equalOneKey, firstKey, otherKey }),
            "name, lowest PID and status sort in both directions with stable ordinal key ties");

        // Fold members keep the order they had in the input, not the sort order.
        Check(folds[0].Members.SequenceEqual(new[] { first, exited, second }),
            "members retain the incoming order");

        // Rows yields one row per fold with a null member; a fold whose key is in the open set and
        // has more than one member adds a row per member after its own, while a single-member fold
        // or an unknown key changes nothing.
        var closedRows = ProgramFolds.Rows(folds, Array.Empty<string>());
        var openRows = ProgramFolds.Rows(new[] { folds[0] }, [firstKey]);
        Check(closedRows.SequenceEqual(new[] { new ProgramRow(folds[0], null), new ProgramRow(folds[1], null) }) &&
              openRows.SequenceEqual(new[]
                  { new ProgramRow(folds[0], null), new ProgramRow(folds[0], first), new ProgramRow(folds[0], exited), new ProgramRow(folds[0], second) }) &&
              ProgramFolds.Rows(new[] { folds[1] }, [otherKey])
                  .SequenceEqual(new[] { new ProgramRow(folds[1], null) }) &&
              ProgramFolds.Rows(folds, ["absent"]).SequenceEqual(closedRows),
            "only a matching expansion key opens a fold with several members");

        // A six-column set in the older format, without io and gpu, with its own order, widths and
        // visibility.
        var columns = new[]
        {
            new ProgramColumn("pid", 64, false), new ProgramColumn("memory", 123, true),
            new ProgramColumn("path", 245, false), new ProgramColumn("name", 200, true),
            new ProgramColumn("status", 90, false), new ProgramColumn("cpu", 71, true)
        };
        // The expected migration inserts io at width 100 and gpu at 58, both visible, right after
        // the second stored column, keeping every other column's order, width and visibility.
        var extra = new List<ProgramColumn> { columns[0], columns[1], new("io", 100, true), new("gpu", 58, true) };
        extra.AddRange(columns[2..]);
        var stored = extra.ToArray();
        // Valid accepts the complete eight and the older six but rejects seven columns, a
        // duplicate key, an unknown key and a set with nothing visible; Complete on an already
        // complete set must return the same array instance, since == on arrays compares
        // references.
        Check(ProgramColumn.Valid(stored) && ProgramColumn.Valid(columns) &&
              !ProgramColumn.Valid(stored[..7]) &&
              !ProgramColumn.Valid([.. stored[..7], stored[0]]) &&
              !ProgramColumn.Valid([.. stored[..7], new ProgramColumn("unknown", 80, true)]) &&
              !ProgramColumn.Valid(stored.Select(c => c with { Visible = false }).ToArray()) &&
              ProgramColumn.Complete(columns).SequenceEqual(stored) &&
              ProgramColumn.Complete(stored) == stored,
            "column validation and migration preserve the original configuration in either format");

        // A version 29 settings file holding one tab with a Programs panel in the six-column
        // format is written to disk and loaded back.
        var tab = WorkspaceLayout.CreateTab("Blank");
        var panel = WorkspaceLayout.CreateList(ListMode.Programs);
        panel.ProgramColumns = columns;
        WorkspaceLayout.Place(tab, panel, null, DockZone.Center, 0.5f);
        string folder = Path.Combine(runtime, "program-fold-settings");
        Directory.CreateDirectory(folder);
        var settings = new UserSettings { Version = 29, Workspaces = new List<WorkspaceTab> { tab } };
        File.WriteAllText(Path.Combine(folder, "settings.json"), JsonSerializer.Serialize(settings));
        // The check expects Load to raise the version to 30 and replace the panel's columns with
        // the migrated eight.
        var loaded = UserSettings.Load(folder);
        Check(loaded.Version == 30 &&
              loaded.Workspaces.Single().Panel(panel.Id) is { } restored &&
              restored.ProgramColumns.SequenceEqual(stored),
            "loading the previous settings version upgrades the stored columns");

        // A workspace definition with the older six columns and the sort name io_rate must parse
        // to eight columns and FilterField.IoRate; the second Parse argument is null here and the
        // parsed tab on the round trip.
        var parsed = WorkspaceDefinition.Parse(JsonSerializer.SerializeToElement(
                new
                {
                    workspace = 1,
                    panels = new[]
                    {
                        new
                        {
                            // @ref escapes the C# keyword so the serialized JSON property is named
                            // ref.
                            @ref = "p", kind = "list", mode = "programs",
                            programs = new
                            {
                                sort = "io_rate",
                                columns = columns.Select(c => new { key = c.Key, width = c.Width, visible = c.Visible })
                            }
                        }
                    },
                    layout = new { panels = new[] { "p" } }
                }), null)
            .Tab;
        // Export must write all eight columns, and parsing that export again must give the same
        // columns and sort.
        var exported = WorkspaceDefinition.Export(parsed);
        var roundTrip = WorkspaceDefinition.Parse(exported, parsed).Tab;
        Check(parsed.Panels.Single().ProgramColumns.SequenceEqual(stored) &&
              parsed.Panels.Single().ProgramSort == FilterField.IoRate &&
              exported.GetProperty("panels")[0].GetProperty("programs").GetProperty("columns").GetArrayLength() == 8 &&
              roundTrip.Panels.Single().ProgramColumns.SequenceEqual(stored) &&
              roundTrip.Panels.Single().ProgramSort == FilterField.IoRate,
            "old workspace definitions gain the new columns and round-trip with them");

        // Heat pairs from one ramp: 2 percent CPU takes step 0, 8 step 1, 20 step 2 and 60 step 3,
        // each paired with step 4 except the top step, which is paired with step 0; 0.5 percent
        // gets no pair at all.
        Check(CompactUi.ProgramCpuHeat(0.5) is null &&
              CompactUi.ProgramCpuHeat(2) == (Palette.CpuRamp[0], Palette.CpuRamp[4]) &&
              CompactUi.ProgramCpuHeat(8) == (Palette.CpuRamp[1], Palette.CpuRamp[4]) &&
              CompactUi.ProgramCpuHeat(20) == (Palette.CpuRamp[2], Palette.CpuRamp[4]) &&
              CompactUi.ProgramCpuHeat(60) == (Palette.CpuRamp[3], Palette.CpuRamp[0]),
            "CPU heat uses the five levels and the expected contrast colors");
        Check(CompactUi.ProgramCpuHeat(double.NaN) is null && CompactUi.ProgramCpuHeat(-5) is null,
            "CPU heat has no colour for a reading that is not a number or is negative");
        // Memory thresholds against 17179869184 bytes of RAM: 1 percent is 171798691.84, 4 percent
        // 687194767.36, 10 percent 1717986918.4 and 25 percent 4294967296, and values just under
        // each stay on the lower level. The same 4294967296 bytes is 6.25 percent of 68719476736
        // (level 2) and 50 percent of 8589934592 (level 4).
        Check(CompactUi.MemoryLevel(0, 17179869184) == 0
              && CompactUi.MemoryLevel(170080704.9216, 17179869184) == 0
              && CompactUi.MemoryLevel(171798691.84, 17179869184) == 1
              && CompactUi.MemoryLevel(685476780.4416, 17179869184) == 1
              && CompactUi.MemoryLevel(687194767.36, 17179869184) == 2
              && CompactUi.MemoryLevel(1716268931.4816, 17179869184) == 2
              && CompactUi.MemoryLevel(1717986918.4, 17179869184) == 3
              && CompactUi.MemoryLevel(4293249309.0816, 17179869184) == 3
              && CompactUi.MemoryLevel(4294967296, 17179869184) == 4
              && CompactUi.MemoryLevel(17179869184, 17179869184) == 4
              && CompactUi.MemoryLevel(4294967296, 68719476736) == 2
              && CompactUi.MemoryLevel(4294967296, 8589934592) == 4,
            "memory heat follows 1, 4, 10 and 25 percent of the installed RAM it is given");
        Check(CompactUi.MemoryLevel(double.NaN, 17179869184) == 0
              && CompactUi.MemoryLevel(-1, 17179869184) == 0
              && CompactUi.MemoryLevel(double.PositiveInfinity, 17179869184) == 0
              && CompactUi.MemoryLevel(1073741824, 0) == 0
              && CompactUi.MemoryLevel(1073741824, double.NaN) == 0
              && CompactUi.MemoryLevel(1073741824, -17179869184) == 0,
            "memory heat has no colour for an unknown reading or an unknown RAM size");
        // Levels in decimal bytes per second: 100000 is 0.1 MB/s, 1000000 is 1, 10000000 is 10 and
        // 100000000 is 100; 99000 and 990000 fall just below the first two.
        Check(CompactUi.IoLevel(0) == 0
              && CompactUi.IoLevel(99000) == 0
              && CompactUi.IoLevel(100000) == 1
              && CompactUi.IoLevel(990000) == 1
              && CompactUi.IoLevel(1000000) == 2
              && CompactUi.IoLevel(9990000) == 2
              && CompactUi.IoLevel(10000000) == 3
              && CompactUi.IoLevel(99900000) == 3
              && CompactUi.IoLevel(100000000) == 4
              && CompactUi.IoLevel(5000000000) == 4
              && CompactUi.IoLevel(double.NaN) == 0
              && CompactUi.IoLevel(-1000000) == 0,
            "I/O heat follows 0.1, 1, 10 and 100 MB/s, decimal, and ignores unknown or negative readings");
        Check(CompactUi.GpuLevel(0) == 0
              && CompactUi.GpuLevel(0.9) == 0
              && CompactUi.GpuLevel(1) == 1
              && CompactUi.GpuLevel(3.9) == 1
              && CompactUi.GpuLevel(4) == 2
              && CompactUi.GpuLevel(11.9) == 2
              && CompactUi.GpuLevel(12) == 3
              && CompactUi.GpuLevel(29.9) == 3
              && CompactUi.GpuLevel(30) == 4
              && CompactUi.GpuLevel(100) == 4
              && CompactUi.GpuLevel(double.NaN) == 0
              && CompactUi.GpuLevel(-1) == 0,
            "GPU heat follows 1, 4, 12 and 30 percent and ignores unknown or negative readings");
        // Every load ramp must match the CPU ramp's length, and steps 0, 3 and 4 must each differ
        // between all four ramps.
        var ramps = new[] { Palette.CpuRamp, Palette.MemoryRamp, Palette.IoRamp, Palette.GpuRamp };
        Check(ramps.All(r => r.Length == Palette.CpuRamp.Length)
              && ramps.Select(r => r[3]).Distinct().Count() == ramps.Length
              && ramps.Select(r => r[4]).Distinct().Count() == ramps.Length
              && ramps.Select(r => r[0]).Distinct().Count() == ramps.Length,
            "each load column has a ramp of the same size as the CPU's with its own strongest step");
        // A heat pair takes ramp step level minus one: memory at 2 percent of 17179869184 is level
        // 1, step 0; at 50 percent it is level 4, step 3 paired with step 0; at 0.5 percent it is
        // level 0 with no pair. I/O at 2000000 is level 2, step 1; GPU at 20 is level 3, step 2.
        Check(CompactUi.ProgramMemoryHeat(85899345.92, 17179869184) is null
              && CompactUi.ProgramMemoryHeat(343597383.68, 17179869184) == (Palette.MemoryRamp[0], Palette.MemoryRamp[4])
              && CompactUi.ProgramMemoryHeat(8589934592, 17179869184) == (Palette.MemoryRamp[3], Palette.MemoryRamp[0])
              && CompactUi.ProgramIoHeat(0) is null
              && CompactUi.ProgramIoHeat(2000000) == (Palette.IoRamp[1], Palette.IoRamp[4])
              && CompactUi.ProgramIoHeat(500000000) == (Palette.IoRamp[3], Palette.IoRamp[0])
              && CompactUi.ProgramGpuHeat(0.2) is null
              && CompactUi.ProgramGpuHeat(20) == (Palette.GpuRamp[2], Palette.GpuRamp[4])
              && CompactUi.ProgramGpuHeat(60) == (Palette.GpuRamp[3], Palette.GpuRamp[0])
              && CompactUi.ProgramGpuHeat(double.NaN) is null,
            "memory, I/O and GPU heat take their own ramp's step and contrast text");
        // Euclidean distance between two RGBA colours taken as four-component vectors.
        float Gap(Vector4 a, Vector4 b) => (a - b).Length();
        // Besides the distance limits, the last steps of the memory, I/O and GPU ramps must be
        // three different colours.
        Check(Gap(Palette.Gpu, Palette.Disk) > 0.15f && Gap(Palette.Gpu, Palette.Network) > 0.2f &&
              Gap(Palette.Gpu, Palette.Write) > 0.3f &&
              ramps.Skip(1).Select(r => r[4]).Distinct().Count() == 3,
            "the GPU blue is clearly apart from the files blue, the network teal and the old orange");

        // Export cells for first in header order: CPU as float 4, memory as long 1024, I/O as
        // double 1020, GPU as double 25 (its highest engine), status running.
        object?[] expected = [first.Name, first.Pid, 4f, 1024L, 1020d, 25d, "running", first.StartedUtc, first.ExecutablePath];
        // Each of the two variants makes one of I/O and GPU invalid and the other stale, and both
        // cells must come out null while the CPU and memory cells stay.
        Check(CompactUi.ProgramHeaders.SequenceEqual(["Program", "PID", "CPU %", "Memory (bytes)",
                  "I/O (bytes/s)", "GPU %", "Status", "Started", "Path"]) &&
              CompactUi.ProgramCells(first, now).SequenceEqual(expected) &&
              CompactUi.ProgramCells(first with { Io = io with { Valid = false }, Gpu = gpu with { SampledUtc = otherSample } }, now)
                  .SequenceEqual([first.Name, first.Pid, 4f, 1024L, null, null, "running", first.StartedUtc, first.ExecutablePath]) &&
              CompactUi.ProgramCells(first with { Io = io with { SampledUtc = otherSample }, Gpu = gpu with { Valid = false } }, now)
                  .SequenceEqual([first.Name, first.Pid, 4f, 1024L, null, null, "running", first.StartedUtc, first.ExecutablePath]),
            "the export follows header order and leaves stale or invalid I/O and GPU cells empty");

        // Both take this Check, so their checks join the same count and the first failure there
        // also stops Run.
        SortTables(Check);
        StoredColumns(Check);
        Console.WriteLine($"PASS {checks} program fold checks.");

        // Counts the check before testing it and throws with the description on the first failure.
        void Check(bool pass, string description)
        {
            checks++;
            if (!pass)
            {
                throw new InvalidOperationException("Program folds: " + description);
            }
        }

        // Folds the input with the given sort and returns the fold keys in order, so sort results
        // compare as key sequences.
        string[] Keys(IReadOnlyList<ProcessEntity> input, FilterField field, bool descending) =>
            ProgramFolds.Fold(input, field, descending, now).Select(f => f.Key).ToArray();
    }

    /// <summary>
    /// Checks how Programs, process and result tables carry a sort into Dear ImGui and answer back.
    /// The checks read each Table result for Reported (sorts the table answered with), Sorted,
    /// Shown per column and Refused, the answer to a click on the column index passed, -1 meaning
    /// no click. Most setups run both in a panel and in a window that keeps settings.
    /// </summary>
    private static void SortTables(Action<bool, string> Check)
    {
        // Column widths of zero or less fall back to 240.
        Func<float, float> width = w => w > 0 ? w : 240f;
        // Columns the Programs list hides unless it is sorted by one of them.
        var startHidden = new[] { FilterField.Pid, FilterField.Status, FilterField.Path };

        // Sets up every program column with DefaultHide on PID, Status and Path even when one of
        // them is the sort column; the setups under test are compared against this one.
        void Hide(FilterField current, bool descending)
        {
            foreach (var f in ProgramColumn.Fields)
            {
                SetupColumn(f, current, descending, startHidden.Contains(f));
            }
        }

        ImGuiTableFlags flags = CompactUi.WorkerSortTable(true);
        // The answer a table gives when its default sort column starts hidden: Name ascending.
        var expected = new[] { (FilterField.Name, false) };
        // quiet true stands for a panel whose stored table settings do not bind, false for a
        // window that keeps them.
        foreach (bool quiet in new[] { true, false })
        {
            string way = quiet ? "in a panel" : "in a window that keeps settings";

            // Hiding PID while it is the default sort makes the table answer with Name ascending
            // and leave PID hidden, which shows this check can see such an unasked sort.
            var question = Table(8, flags, FilterField.Pid, true, () => Hide(FilterField.Pid, true), null, -1, quiet);
            Check(question.Reported.SequenceEqual(expected) && !question.Shown[Index(FilterField.Pid)],
                $"as it was, a Programs list sorted by PID answered with a sort by Program that nobody clicked ({way}; proof this check sees the fault)");

            foreach (var sort in startHidden)
            {
                foreach (bool down in new[] { true, false })
                {
                    // For each column hidden by default, in both directions: with the flags and
                    // setup the list uses, the sort column must show, carry the sort and produce
                    // no answer, while the other hidden-by-default columns stay hidden.
                    var table = Table(8, CompactUi.WorkerSortTable(ProgramColumn.Shows(Array.Empty<ProgramColumn>(), sort)),
                        sort, down, () => CompactUi.SetupProgramColumns(sort, down, width, false), null, -1, quiet);
                    Check(table.Reported.Count == 0 && table.Sorted == (sort, down) &&
                          table.Shown[Index(sort)] &&
                          startHidden.All(f => f == sort || !table.Shown[Index(f)]),
                        $"a Programs list sorted by {sort} ({(down ? "descending" : "ascending")}) shows that column, " +
                        $"carries the sort and answers with no sort of its own ({way})");
                }
            }

            // Clicking Memory, passed as its index, must answer Memory descending, highest first.
            var usual = Table(8, CompactUi.WorkerSortTable(ProgramColumn.Shows(Array.Empty<ProgramColumn>(), FilterField.Cpu)),
                FilterField.Cpu, true, () => CompactUi.SetupProgramColumns(FilterField.Cpu, true, width, false), null,
                Index(FilterField.Memory), quiet);
            Check(usual.Reported.Count == 0 && usual.Sorted == (FilterField.Cpu, true) &&
                  startHidden.All(f => !usual.Shown[Index(f)]) &&
                  usual.Refused.SequenceEqual(new[] { (FilterField.Memory, true) }),
                $"a Programs list sorted by CPU keeps PID, Status and Path hidden, and a click on Memory sorts by it, highest first ({way})");
            // Clicking the CPU header while sorted CPU descending must answer CPU ascending.
            var reversed = Table(8, flags, FilterField.Cpu, true, () => CompactUi.SetupProgramColumns(FilterField.Cpu, true, width, false),
                null, Index(FilterField.Cpu), quiet);
            Check(reversed.Refused.SequenceEqual(new[] { (FilterField.Cpu, false) }),
                $"a click on the header a Programs list is sorted by reverses it ({way})");

            // I/O rate and GPU have no column in the flat process table: set up with a hidden
            // default sort it answers Name, while SetupProcessColumns carries no sort at all and a
            // click on column 2 still answers CPU descending.
            foreach (var sort in new[] { FilterField.IoRate, FilterField.Gpu })
            {
                var shared = Table(6, flags, sort, true, () => ProcessColumns(sort, true), null, -1, quiet);
                var flat = Table(6, CompactUi.WorkerSortTable(CompactUi.ProcessTableFields.Contains(sort)), sort, true,
                    () => CompactUi.SetupProcessColumns(sort, true, width), null, 2, quiet);
                Check(shared.Reported.SequenceEqual(expected) &&
                      flat.Reported.Count == 0 && flat.Sorted is null &&
                      flat.Refused.SequenceEqual(new[] { (FilterField.Cpu, true) }),
                    $"the flat process table has no {sort} column: sorted by it, it carries no sort and leaves the shared one alone, " +
                    $"and a click on CPU still sorts ({way})");
            }

            // Path is the sixth column of the flat process table, so Shown[5] is Path.
            var flatProcesses = Table(6, CompactUi.WorkerSortTable(CompactUi.ProcessTableFields.Contains(FilterField.Path)), FilterField.Path, false,
                () => CompactUi.SetupProcessColumns(FilterField.Path, false, width), null, -1, quiet);
            Check(flatProcesses.Reported.Count == 0 && flatProcesses.Sorted == (FilterField.Path, false) &&
                  flatProcesses.Shown[5], $"the flat process table sorted by Path shows Path ({way})");
        }

        // Settings text laid out the way Dear ImGui stores a table: each default column for a Name
        // sort by its index in ProgramColumn.Keys, its width, visibility and order, with the
        // stored sort on the pid column.
        var defaults = ProgramColumn.Defaults(FilterField.Name);
        string stored = string.Join('\n', defaults.Select((c, order) =>
            $"Column {Array.IndexOf(ProgramColumn.Keys, c.Key)} Width={(int)c.Width} Visible={(c.Visible ? 1 : 0)} " +
            $"Order={order}" + (c.Key == "pid" ? " Sort=0v" : "")));
        // The defaults for a Name sort do not show PID, so Shows is false and the flags are those
        // for a hidden sort column.
        ImGuiTableFlags arranged = CompactUi.WorkerSortTable(ProgramColumn.Shows(defaults, FilterField.Pid));
        string arrangedSettings = CompactUi.ProgramColumnSettings(defaults, FilterField.Pid, true, 1f);
        // With stored settings that hide PID and bind, the Hide setup answers Name, while the
        // list's own setup carries no sort, keeps PID hidden and answers a click on column 0 with
        // Name.
        var showing = Table(8, flags, FilterField.Pid, true, () => Hide(FilterField.Pid, true), stored, -1, false);
        var arrangedTable = Table(8, arranged, FilterField.Pid, true, () => CompactUi.SetupProgramColumns(FilterField.Pid, true, width, false),
            arrangedSettings, 0, false);
        Check(!ProgramColumn.Shows(defaults, FilterField.Pid) && ProgramColumn.Shows(defaults, FilterField.Cpu) &&
              !ProgramColumn.Shows(Array.Empty<ProgramColumn>(), FilterField.NetworkRate) &&
              showing.Reported.SequenceEqual(expected) && arrangedTable.Reported.Count == 0 && arrangedTable.Sorted is null &&
              !arrangedTable.Shown[Index(FilterField.Pid)] &&
              arrangedTable.Refused.SequenceEqual(expected),
            "stored columns that hide the sort column, where they bind: the list carries no sort and leaves the real one alone, " +
            "and a click on Program sorts by it");

        // The same arranged settings in a panel: stored text does not bind, so PID shows and keeps
        // the sort.
        var quietShowing = Table(8, arranged, FilterField.Pid, true, () => CompactUi.SetupProgramColumns(FilterField.Pid, true, width, false),
            arrangedSettings, 0, true);
        Check(quietShowing.Reported.Count == 0 && quietShowing.Sorted == (FilterField.Pid, true) &&
              quietShowing.Shown[Index(FilterField.Pid)] &&
              quietShowing.Refused.SequenceEqual(expected),
            "the same list in a window that keeps no settings, where stored columns do not bind: PID shows and carries the sort, " +
            "nothing is answered, and a click on Program sorts by it");

        // Each direction: a five-column result table whose columns 2 and 4 cannot sort and whose
        // column 1 is the default sort; WithResultSort puts the sort on column 1 into the stored
        // text, and the loaded table must keep that direction and reverse on a click of column 1.
        foreach (bool down in new[] { true, false })
        {
            string direction = down ? "descending" : "ascending";
            const FilterField column = FilterField.Path;
            void FiveColumns()
            {
                for (int c = 0; c < 5; c++)
                {
                    string name = "c" + c;
                    bool unsorted = c == 2 || c == 4;
                    ImGui.TableSetupColumn(name,
                        ImGuiTableColumnFlags.WidthFixed | (unsorted ? ImGuiTableColumnFlags.NoSort : 0) |
                        (c != 1 ? 0 : ImGuiTableColumnFlags.DefaultSort |
                            (down ? ImGuiTableColumnFlags.PreferSortDescending : ImGuiTableColumnFlags.PreferSortAscending)),
                        80, (uint)(c + 1));
                }
            }
            var loaded = Table(5, flags, column, down, FiveColumns, CompactUi.WithResultSort("", 1, down), 1, false);
            Check(loaded.Reported.Count == 0 && loaded.Sorted == (column, down) &&
                  loaded.Refused.SequenceEqual(new[] { (column, !down) }),
                $"a result list sorted {direction} loads with that direction, and a click on that header reverses it" +
                $" (loaded {loaded.Sorted}, answered {string.Join(", ", loaded.Reported)}, click answered {string.Join(", ", loaded.Refused)})");
            // Stored default columns for a CPU sort must load in the given direction, and a click
            // on CPU must answer the opposite one.
            var table = Table(8, flags, FilterField.Cpu, down, () => CompactUi.SetupProgramColumns(FilterField.Cpu, down, width, false),
                CompactUi.ProgramColumnSettings(ProgramColumn.Defaults(FilterField.Cpu), FilterField.Cpu, down, 1f), Index(FilterField.Cpu), false);
            Check(table.Reported.Count == 0 && table.Sorted == (FilterField.Cpu, down) &&
                  table.Refused.SequenceEqual(new[] { (FilterField.Cpu, !down) }),
                $"stored columns sorted by CPU {direction} load with that direction, and a click on CPU reverses it" +
                $" (loaded {table.Sorted}, answered {string.Join(", ", table.Reported)}, click answered {string.Join(", ", table.Refused)})");
        }
    }

    /// <summary>
    /// Checks how a Programs list stores and restores its columns through
    /// CompactUi.ProgramColumnState, first on settings text and then on live ProgramsList frames
    /// beside other tables. Verify counts passes through Check but collects failures, so every
    /// failing description is reported together by the exception at the end.
    /// </summary>
    private static void StoredColumns(Action<bool, string> Check)
    {
        var failed = new List<string>();
        Func<float, float> width = w => w > 0 ? w : 240f;

        void Verify(bool pass, string description)
        {
            if (pass)
            {
                Check(true, description);
            }
            else
            {
                failed.Add(description);
            }
        }

        // Index of a field's column in ProgramColumn.Fields, the same index the table columns and
        // Shown use.
        int Column(FilterField f) => Array.IndexOf(ProgramColumn.Fields, f);
        // Copy of the columns with the one matching key replaced by change.
        ProgramColumn[] With(ProgramColumn[] columns, string key, Func<ProgramColumn, ProgramColumn> change) =>
            columns.Select(c => c.Key == key ? change(c) : c).ToArray();

        int nameColumn = Column(FilterField.Name), pidColumn = Column(FilterField.Pid), cpuColumn = Column(FilterField.Cpu);
        int memoryColumn = Column(FilterField.Memory), gpuColumn = Column(FilterField.Gpu);
        var programs = new PanelState { Kind = PanelKind.List, ListOf = ListMode.Programs };
        // A panel keeps table settings when LeafFlags leaves out NoSavedSettings; the check
        // expects this only for Programs lists and Files panes, and not for a null panel.
        Verify(KeepsSettings(programs) &&
               KeepsSettings(new PanelState { Kind = PanelKind.Files }) &&
               !KeepsSettings(new PanelState { Kind = PanelKind.List, ListOf = ListMode.Connections }) &&
               !KeepsSettings(new PanelState { Kind = PanelKind.FolderMap }) &&
               !KeepsSettings(null),
            "the window of a Programs list keeps table settings, as a Files pane's does, and no other panel's window does");

        // Variants of the CPU defaults: onlyMemory hides gpu, onlyCpu hides cpu, wide widens name
        // to 300, arranged is onlyMemory with the wide name, and swapped exchanges entries 2 and 3
        // (cpu and memory).
        var usual = ProgramColumn.Defaults(FilterField.Cpu);
        var onlyMemory = With(usual, "gpu", c => c with { Visible = false });
        var onlyCpu = With(usual, "cpu", c => c with { Visible = false });
        var wide = With(usual, "name", c => c with { Width = 300 });
        var arranged = With(onlyMemory, "name", c => c with { Width = 300 });
        var swapped = new[] { usual[0], usual[1], usual[3], usual[2], usual[4], usual[5], usual[6], usual[7] };
        // Settings text at scale 1 for the defaults and for arranged, used as bodies for
        // SettingsText.
        string stored = CompactUi.ProgramColumnSettings(usual, FilterField.Cpu, true, 1f);
        string keptWidths = CompactUi.ProgramColumnSettings(arranged, FilterField.Cpu, true, 1f);
        var plain = CompactUi.WorkerSortTable(true);

        // With nothing stored, Shows is true for every sort, each default column's visibility
        // equals ShowsColumn for that sort, and column 7 shows with a Path sort but not a CPU
        // sort; with stored columns, ShowsColumn follows them even for a PID sort.
        Verify(ProgramColumn.Fields.All(sort =>
                   ProgramColumn.Shows(Array.Empty<ProgramColumn>(), sort) &&
                   ProgramColumn.Defaults(sort).Select((c, i) => c.Visible == ProgramColumn.ShowsColumn(Array.Empty<ProgramColumn>(), sort, i)).All(same => same)) &&
               Enumerable.Range(0, usual.Length).All(i => ProgramColumn.ShowsColumn(arranged, FilterField.Pid, i) == arranged[i].Visible) &&
               ProgramColumn.ShowsColumn(Array.Empty<ProgramColumn>(), FilterField.Path, 7) &&
               !ProgramColumn.ShowsColumn(Array.Empty<ProgramColumn>(), FilterField.Cpu, 7) &&
               !ProgramColumn.Shows(onlyCpu, FilterField.Cpu) && ProgramColumn.Shows(onlyCpu, FilterField.Memory),
            "a list nobody arranged shows the usual columns for its sort (PID, Status and Path only when sorted by them), and an arranged one shows what it stored");

        // Replaces text in a settings body, throwing when the text to replace is absent so a
        // mistyped edit cannot leave the body unchanged and let a check pass.
        string Changed(string body, string from, string to)
        {
            if (!body.Contains(from))
            {
                throw new InvalidOperationException($"Program folds: the settings text has no '{from}'");
            }

            return body.Replace(from, to);
        }

        // binding runs as a Programs list's window (KeepsSettings is true, so not quiet) and must
        // apply arranged's hidden GPU; falling runs quiet, where GPU still shows.
        var binding = Table(8, plain, FilterField.Cpu, true, () => CompactUi.SetupProgramColumns(FilterField.Cpu, true, width, false),
            keptWidths, -1, !KeepsSettings(programs));
        var falling = Table(8, plain, FilterField.Cpu, true, () => CompactUi.SetupProgramColumns(FilterField.Cpu, true, width, false),
            keptWidths, -1, true);
        Verify(!binding.Shown[gpuColumn] &&
               binding.Sorted == (FilterField.Cpu, true) && binding.Reported.Count == 0 &&
               falling.Shown[gpuColumn],
            "stored columns that hide GPU bind in a Programs list's window (in a window that keeps no settings, as it was, GPU still showed)");

        // Captured returns null when nothing is to be stored: default text with nothing stored, a
        // table id absent from the text, or text that still matches the stored columns.
        Verify(Captured(stored, Array.Empty<ProgramColumn>()) is null &&
               Captured(stored, Array.Empty<ProgramColumn>(), 1, 13, SettingsTable + 2) is null &&
               Captured(keptWidths, arranged) is null,
            "a list nobody arranged stores no columns, stored columns that still match are left alone, and a table that is not in the settings changes nothing for it");

        // Turning column 5 (gpu) invisible in the text must give all eight columns with only gpu
        // hidden.
        var hideGpu = Captured(Changed(stored, "Column 5 Width=58 Visible=1", "Column 5 Width=58 Visible=0"), Array.Empty<ProgramColumn>());
        Verify(hideGpu is not null && hideGpu.SequenceEqual(onlyMemory),
            "hiding GPU stores all eight columns, GPU hidden and the others as they were");

        var widerName = Captured(Changed(stored, "Column 0 Width=240", "Column 0 Width=300"), Array.Empty<ProgramColumn>());
        Verify(widerName is not null && widerName.SequenceEqual(wide),
            "a wider Program column is stored with its width");

        // Swaps the orders of columns 2 and 3 through a temporary Order=9, so the second
        // replacement cannot also catch the result of the first.
        string dragged = Changed(Changed(stored, "Visible=1 Order=2", "Visible=1 Order=9"), "Visible=1 Order=3", "Visible=1 Order=2")
            .Replace("Order=9", "Order=3");
        var moved = Captured(dragged, Array.Empty<ProgramColumn>());
        Verify(moved is not null && moved.SequenceEqual(swapped),
            "Memory dragged before CPU is stored in that order");

        // At scale 0.75 widths are written scaled, so Program's 240 appears as 180; editing 180 to
        // 225 reads back as 225 / 0.75 = 300, the wide set, while the untouched text reads back as
        // nothing to store.
        string atScale = CompactUi.ProgramColumnSettings(usual, FilterField.Cpu, true, 0.75f);
        var uiScaled = Captured(Changed(atScale, "Column 0 Width=180", "Column 0 Width=225"), Array.Empty<ProgramColumn>(), 0.75f, 13);
        Verify(atScale.Contains("Column 1 Width=38 ") &&
               Captured(atScale, Array.Empty<ProgramColumn>(), 0.75f, 13) is null &&
               uiScaled is not null && uiScaled.SequenceEqual(wide),
            "at a UI scale of 75 % the usual widths read back as the usual widths, and a resized column takes only its own new width");

        // Text with widths only and the sort on column 2, as saved once GPU shows again: with
        // Program at 300, arranged reads back as wide.
        var afterSort = Captured("Column 0  Width=300\nColumn 1  Width=50\nColumn 2  Width=58 Sort=0^\nColumn 3  Width=80\nColumn 4  Width=100\nColumn 5  Width=58\nColumn 6  Width=68\nColumn 7  Width=240", arranged);
        Verify(afterSort is not null && afterSort.SequenceEqual(wide),
            "GPU shown again reads back as shown, with the stored width of Program kept (ImGui then saves the widths alone)");
        // Text carrying only a sort returns an empty array, nothing stored any more, when columns
        // were stored, also for an absent table id, but null when nothing was stored.
        Verify(Captured("Column 2  Sort=0^", onlyMemory) is { Length: 0 } &&
               Captured("Column 2  Sort=0^", swapped) is { Length: 0 } &&
               Captured("Column 2  Sort=0^", wide) is { Length: 0 } &&
               Captured("Column 2  Sort=0^", onlyMemory, 1, 13, SettingsTable + 2) is { Length: 0 } &&
               Captured("Column 2  Sort=0^", Array.Empty<ProgramColumn>()) is null,
            "a table put back on its usual columns reads back as no stored columns at all, whether ImGui saves its sort alone or leaves the table out: a hidden column shown again, a moved one moved back, a widened one narrowed back");
        // The wrapped text's RefScale is 13, so with font 16 widths are not read: the untouched
        // text stores nothing, while the hidden GPU is still read.
        var byScale = Captured(Changed(stored, "Column 5 Width=58 Visible=1", "Column 5 Width=58 Visible=0"), Array.Empty<ProgramColumn>(), 1.25f, 16);
        Verify(Captured(stored, Array.Empty<ProgramColumn>(), 1.25f, 16) is null &&
               byScale is not null && byScale.SequenceEqual(onlyMemory),
            "widths saved at another font size are not read, so a list nobody arranged stores nothing after a change of UI scale, and a column hidden meanwhile is still stored");

        // Program column width with nothing stored, the baseline for the stored width of 300.
        float clean;
        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            clean = list.Width(nameColumn);
        }

        // arranged stores name at 300, so Program must be 60 px wider than the baseline with GPU
        // hidden, one load and no store, and Stored still the same array.
        using (var list = new ProgramsList(arranged, FilterField.Cpu, true, null, null))
        {
            list.ClickAway();
            list.Frames(6);
            Verify(list.Reported.Count == 0 && !list.Shown[gpuColumn] && list.Shown[cpuColumn] && list.Sorted == cpuColumn &&
                   list.Stores == 0 && list.Loads == 1 && list.Stored == arranged &&
                   Math.Abs(list.Width(nameColumn) - clean - 60) < 0.5f,
                $"stored columns load into a Programs list's table once and show there, and a click elsewhere stores nothing back (Program {clean:0} px usually, {list.Width(nameColumn):0} px here; {list})");
        }

        // Enable hides GPU inside the table without the mouse; the list must store onlyMemory once
        // and not load again.
        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            list.Enable(gpuColumn, false);
            list.Frames(4);
            Verify(list.Reported.Count == 0 && !list.Shown[gpuColumn] &&
                   list.Stored.SequenceEqual(onlyMemory) && list.Stores == 1 && list.Loads == 1,
                $"a column hidden from the header's menu without the mouse is stored, the others as they were, and the table is not loaded again ({list})");

            list.Click(memoryColumn);
            list.Frames(6);
            Verify(list.Reported.SequenceEqual(new[] { (FilterField.Memory, true) }) && list.Sorted == memoryColumn &&
                   !list.Shown[gpuColumn] && list.Stored.SequenceEqual(onlyMemory),
                $"and a click on Memory then sorts by it, highest first, with GPU still hidden ({list})");
        }

        // Showing GPU again from onlyMemory matches the defaults, so the list stores an empty
        // array.
        using (var list = new ProgramsList(onlyMemory, FilterField.Cpu, true, null, null))
        {
            list.Enable(gpuColumn, true);
            list.Frames(4);
            Verify(list.Shown[gpuColumn] && list.Stored.Length == 0 && list.Stores == 1 &&
                   list.Reported.Count == 0 && list.Loads == 1,
                $"GPU shown again puts the list back on the usual columns, and nothing is stored for it any more ({list})");
        }

        (bool, string) hidden;
        // The same request with KeepSort off: the CPU column hides and the table answers (Name,
        // False), kept for the message of the next check.
        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null) { KeepSort = false })
        {
            list.Enable(cpuColumn, false);
            list.Frames(4);
            hidden = (list.Shown[cpuColumn], string.Join(", ", list.Reported));
        }

        // With KeepSort as constructed, asking to hide the sorted CPU column leaves it shown with
        // its arrow, and nothing is stored or answered.
        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            list.Enable(cpuColumn, false);
            list.Frames(4);
            Verify(list.Shown[cpuColumn] && list.Sorted == cpuColumn && list.Reported.Count == 0 &&
                   list.Stored.Length == 0 && hidden is { Item1: false, Item2: "(Name, False)" },
                $"the header's menu cannot hide the column a list is sorted by: asked to, the table keeps it and its arrow, " +
                $"and nothing is answered or stored ({list}; set up without that, the column went and the list answered " +
                $"{hidden.Item2}, a sort nobody clicked)");

            // After a click sorts by Memory, CPU is no longer the sort column and can be hidden,
            // stored as onlyCpu.
            list.Click(memoryColumn);
            list.Frames(6);
            list.Enable(cpuColumn, false);
            list.Frames(4);
            Verify(list.Reported.SequenceEqual(new[] { (FilterField.Memory, true) }) && list.Sorted == memoryColumn &&
                   !list.Shown[cpuColumn] && list.Stored.SequenceEqual(onlyCpu),
                $"once the list is sorted by another column, the first one can be hidden and is stored hidden ({list})");
        }

        using (var list = new ProgramsList(onlyCpu, FilterField.Cpu, true, null, null))
        {
            // Taken before any Enable: stored onlyCpu hides the sorted column, so the table has no
            // arrow and answers nothing.
            bool cpuShown = list.Sorted == -1 && !list.Shown[cpuColumn] && list.Reported.Count == 0;
            list.Enable(cpuColumn, true);
            list.Frames(4);
            Verify(cpuShown &&
                   list.Shown[cpuColumn] && list.Sorted == cpuColumn && list.Reported.Count == 0 &&
                   list.Stored.Length == 0 && list.Loads == 2,
                   $"the sorted column shown again from the header's menu gets its arrow back, the list answers with no sort of its own, " +
                   $"and it is back on the usual columns (without a sort at first: {cpuShown}; {list})");
        }

        bool pidShown;
        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            // Changing Field and Descending from outside must move the arrow to Memory ascending,
            // Sort=0v on its column in the saved ini, with a second load and no store.
            list.Field = FilterField.Memory;
            list.Descending = false;
            list.Frames(4);
            Verify(list.Sorted == memoryColumn && list.Reported.Count == 0 && list.Loads == 2 && list.Stores == 0 &&
                   Regex.IsMatch(list.Ini, $"Column {memoryColumn}\\s[^\\n]*Sort=0v"),
                $"a sort changed elsewhere moves the header arrow to its column, ascending, and the table answers with no sort of its own ({list})");
            // A PID sort from outside shows PID with the arrow; returning to CPU hides it again
            // and stores nothing.
            list.Field = FilterField.Pid;
            list.Descending = true;
            list.Frames(4);
            pidShown = list.Shown[pidColumn] && list.Sorted == pidColumn;
            list.Field = FilterField.Cpu;
            list.Descending = true;
            list.Frames(4);
            Verify(pidShown && !list.Shown[pidColumn] && list.Sorted == cpuColumn && list.Reported.Count == 0 && list.Stores == 0,
                $"sorted by PID from elsewhere, a list nobody arranged shows PID with the arrow, hides it again when the sort moves on, and stores nothing (PID shown with the arrow: {pidShown}; {list})");
        }

        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            // Drag pulls CPU's right border 60 px; the stored width must exceed 98, up from its
            // default of 58.
            float start = list.Width(cpuColumn);
            list.Drag(cpuColumn, 60);
            list.Frames(6);
            float kept = list.Stored.FirstOrDefault(c => c.Key == "cpu")?.Width ?? 0;
            Verify(list.Width(cpuColumn) > start + 40 && kept > 98 &&
                   list.Stored.Where(c => c.Key != "cpu").SequenceEqual(usual.Where(c => c.Key != "cpu")) &&
                   list.Reported.Count == 0 && list.Loads == 1,
                $"a column dragged wider is stored with its new width, the others as they were (CPU 58 to {kept:0}; {start:0} to {list.Width(cpuColumn):0} px; {list})");
        }

        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            // The sort changes in the frames right after the drag; the stored CPU width must
            // survive the reload the new sort causes.
            list.Drag(cpuColumn, 60);
            list.Field = FilterField.Memory;
            list.Descending = true;
            list.Frames(6);
            float keptWidth = list.Stored.FirstOrDefault(c => c.Key == "cpu")?.Width ?? 0;
            Verify(keptWidth > 98 && list.Sorted == memoryColumn && list.Loads == 2,
                $"a sort that changes in the frame after a column is let go does not load the old width over the new one (CPU stored {keptWidth:0}; {list})");
        }

        using (var list = new ProgramsList(swapped, FilterField.Cpu, true, null, null))
        {
            // Order lists visible columns left to right; swapped must show memory before cpu and
            // stay stored as the same array.
            Verify(list.Order == "name memory cpu io gpu" && list.Stored == swapped &&
                   list.Reported.Count == 0 && list.Sorted == cpuColumn,
                $"stored columns with Memory before CPU show in that order (from the left: {list.Order}; {list})");
        }

        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            // The first drag moves memory before cpu and stores swapped; a second drag of memory
            // onto cpu, now to its right, restores the default order and empties the stored set.
            list.Move(memoryColumn, cpuColumn);
            list.Frames(6);
            bool movedOnce = list.Order == "name memory cpu io gpu" && list.Stored.SequenceEqual(swapped);
            string dragOut = list.Order;
            list.Move(memoryColumn, cpuColumn);
            list.Frames(6);
            Verify(movedOnce && list.Order == "name cpu memory io gpu" && list.Stored.Length == 0 &&
                   list.Reported.Count == 0 && list.Sorted == cpuColumn && list.Loads == 1,
                $"the Memory header dragged onto CPU's moves the column before it and the list stores that order; " +
                $"dragged back, the list is on the usual columns and stores nothing (after the first drag: {dragOut}; " +
                $"then {list.Order}; {list})");
        }

        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            // Visible columns with their widths before and after the keyboard menu command; the
            // check expects the widths to change and the visibility to stay.
            string before = string.Join(" ", Enumerable.Range(0, usual.Length).Where(i => list.Shown[i]).Select(i => $"{ProgramColumn.Keys[i]} {list.Width(i):0}"));
            list.MenuByKeys(cpuColumn);
            list.Frames(8);
            string after = string.Join(" ", Enumerable.Range(0, usual.Length).Where(i => list.Shown[i]).Select(i => $"{ProgramColumn.Keys[i]} {list.Width(i):0}"));
            Verify(list.Stores == 1 && list.Stored.Length == 8 && list.Reported.Count == 0 &&
                   list.Sorted == cpuColumn && before != after &&
                   !list.Stored.Select(c => c.Width).SequenceEqual(usual.Select(c => c.Width)) &&
                   list.Stored.Select(c => c.Visible).SequenceEqual(usual.Select(c => c.Visible)),
                $"a command of the header's menu chosen from the keyboard is stored: columns fitted to their text ({before} to {after}; {list})");
        }

        // Frozen: a click on Memory goes to Refused, Field stays CPU and the arrow stays on CPU.
        // After unfreezing, hiding Memory stores all eight columns and still sorts nothing.
        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null) { Frozen = true })
        {
            list.Click(memoryColumn);
            list.Frames(6);
            bool unsorted = list.Sorted == cpuColumn && list.Field == FilterField.Cpu &&
                            list.Reported.Count == 0 && list.Refused.SequenceEqual(new[] { (FilterField.Memory, true) }) &&
                            list.Stored.Length == 0;
            string frozen = list.ToString();

            list.Frozen = false;
            list.Enable(memoryColumn, false);
            list.Frames(6);
            Verify(unsorted && list.Reported.Count == 0 && list.Sorted == cpuColumn &&
                   !list.Shown[memoryColumn] && list.Stored.Length == 8 && list.Field == FilterField.Cpu,
                $"a click on a header while the display is frozen sorts nothing and the arrow stays on the sort the list has; " +
                $"hiding the clicked column afterwards hides it and sorts nothing (frozen: {frozen}; then {list})");
        }

        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, null))
        {
            float start = list.Width(nameColumn);
            // ScaleTo 1.25 with font 16: Program grows by 240 × 0.25 = 60 px through a second
            // load, and nothing is stored.
            list.ScaleTo(1.25f, 16f);
            list.Frames(3);
            list.ClickAway();
            list.Frames(6);
            Verify(list.Stored.Length == 0 && list.Stores == 0 && Math.Abs(list.Width(nameColumn) - start - 60) < 0.5f &&
                   list.Loads == 2,
                $"at a larger UI scale a list loads its columns again at that scale and stores nothing (Program {start:0} to {list.Width(nameColumn):0} px; {list})");
        }

        // Stored columns keep their stored array and hidden GPU across the scale change.
        using (var list = new ProgramsList(arranged, FilterField.Cpu, true, null, null))
        {
            list.ScaleTo(1.25f, 16f);
            list.Frames(3);
            list.ClickAway();
            list.Frames(6);
            Verify(list.Stored == arranged && !list.Shown[gpuColumn] && list.Stores == 0,
                $"and stored columns stay as they are stored ({list})");
        }

        // Eight Files columns with their widths; the shown set is the default Files columns plus
        // kind.
        int[] filesWidths = [240, 90, 126, 64, 64, 126, 100, 72];
        string[] filesShown = [.. FilesColumnSet.DefaultShown, "kind"];

        // Builds Files table text: column i gets user id i + 1 and its width, with name's width
        // given, and with swap set columns 1 and 2 exchange their orders through 3 - i.
        string FilesLayout(int nameWidth, bool swap) =>
            string.Join('\n', filesWidths.Select((w, i) =>
                $"Column {i} UserID=0x{i + 1:X8} Width={(i == 0 ? nameWidth : w)} Order={(swap && i is 1 or 2 ? 3 - i : i)}"));

        // A Files table loaded from stored text (name 300, columns 1 and 2 swapped) with default
        // text where name is 240.
        Beside StoredFiles() => new Beside("files", 8, CompactUi.FolderTableFlags(true),
            () => CompactUi.SetupFolderColumns(filesShown, 2, true, width),
            table => CompactUi.LoadFilesColumnLayout(table, FilesLayout(300, true), FilesLayout(240, false), 2, true));

        // The same Files table with empty stored text, only the defaults.
        Beside NewFiles() => new Beside("files", 8, CompactUi.FolderTableFlags(true),
            () => CompactUi.SetupFolderColumns(filesShown, 2, true, width),
            table => CompactUi.LoadFilesColumnLayout(table, "", FilesLayout(240, false), 2, true));

        // This PC table with four fixed columns and the default sort on Name.
        Beside PcTable() => new Beside("pc", 4, plain,
            () =>
            {
                string[] names = ["Name", "Space", "Modified", "Kind"];
                float[] widths = [240, 270, 126, 150];
                for (int c = 0; c < 4; c++)
                {
                    ImGui.TableSetupColumn(names[c],
                        ImGuiTableColumnFlags.WidthFixed | (c == 0 ? ImGuiTableColumnFlags.DefaultSort : 0), widths[c],
                        (uint)(c + 1));
                }
            },
            table => CompactUi.LoadPcColumns(table, [240, 270, 126, 150], 1, true));

        // Recycle Bin table with Date deleted as a descending default sort; its stored text widens
        // Name to 300 and carries no sort.
        Beside RecycleTable() => new Beside("recycle", 4, plain,
            () =>
            {
                string[] names = ["Name", "Original folder", "Date deleted", "Size"];
                float[] widths = [240, 280, 150, 90];
                for (int c = 0; c < 4; c++)
                {
                    ImGui.TableSetupColumn(names[c],
                        ImGuiTableColumnFlags.WidthFixed |
                        (c == 2 ? ImGuiTableColumnFlags.DefaultSort | ImGuiTableColumnFlags.PreferSortDescending : 0),
                        widths[c], (uint)(c + 1));
                }
            },
            table => CompactUi.LoadRecycleColumns(table,
                "Column 0  UserID=0x00000001 Width=300\nColumn 1  UserID=0x00000002 Width=280\nColumn 2  UserID=0x00000003 Width=150\nColumn 3  UserID=0x00000004 Width=90",
                2, true));

        // Search result table with Size and Source not sortable; WithResultSort adds a sort on
        // column 1, Modified, to the stored text.
        Beside ResultsTable() => new Beside("results", 5, plain,
            () =>
            {
                string[] names = ["Name", "Modified", "Size", "Folder", "Source"];
                float[] widths = [240, 140, 90, 280, 120];
                for (int c = 0; c < 5; c++)
                {
                    string name = names[c];
                    ImGui.TableSetupColumn(name,
                        ImGuiTableColumnFlags.WidthFixed | (c == 2 || c == 4 ? ImGuiTableColumnFlags.NoSort : 0),
                        widths[c], (uint)(c + 1));
                }
            },
            table => CompactUi.LoadResultColumns(table, CompactUi.WithResultSort(
                "Column 0  UserID=0x00000001 Width=300\nColumn 1  UserID=0x00000002 Width=140\nColumn 2  UserID=0x00000003 Width=90\nColumn 3  UserID=0x00000004 Width=280\nColumn 4  UserID=0x00000005 Width=120", 1, true)));

        // Tables drawn beside the Programs list in its context: a Files pane and the Recycle Bin
        // above, another Programs list and a six-column process table below.
        var files = StoredFiles();
        var recycle = RecycleTable();
        var find = new Beside("find", 6, plain, () => CompactUi.SetupProcessColumns(FilterField.Cpu, true, width));
        // A second Programs list with its own column state, stored as arranged and sorted by
        // Memory ascending; its stores and answers are counted so the checks can show the first
        // list leaves it alone.
        var otherState = new CompactUi.ProgramColumnState();
        var otherStored = arranged;
        int otherStores = 0;
        var otherAnswered = new List<(FilterField Field, bool Descending)>();
        string otherShows = "";
        // LeafFlags(null) gives the window flags of a panel that keeps no settings, as the
        // KeepsSettings check showed.
        var card = CompactUi.LeafFlags(null);

        // Draws the second list in the same order ProgramsList.Frame uses: Restore before
        // BeginTable, setup and SortChange inside it, the header row and See before EndTable, and
        // Captured after it. A non-null Restore or Captured result replaces the stored columns and
        // counts as a store.
        void DrawOther()
        {
            var restored = otherState.Restore("other", otherStored, FilterField.Memory, false, 1f);
            if (restored is not null)
            {
                otherStored = restored;
                otherStores++;
            }

            bool shows = ProgramColumn.Shows(otherStored, FilterField.Memory);
            if (!ImGui.BeginTable("other", usual.Length, CompactUi.WorkerSortTable(shows), new Vector2(0, 60)))
            {
                return;
            }

            CompactUi.SetupProgramColumns(FilterField.Memory, false, width, shows);
            if (CompactUi.SortChange(FilterField.Memory, false) is { } change)
            {
                otherAnswered.Add(change);
            }

            otherShows = HeaderRow(usual.Length);
            otherState.See(otherStored, FilterField.Memory);
            ImGui.EndTable();
            var captured = otherState.Captured(otherStored, FilterField.Memory);
            if (captured is not null)
            {
                otherStored = captured;
                otherStores++;
            }
        }

        // Drawn in the window above the list.
        void DrawBefore()
        {
            files.Draw();
            recycle.Draw();
        }

        // Drawn below the list: the second Programs list, then the card window holding the process
        // table.
        void DrawBelow()
        {
            DrawOther();
            ImGui.SetNextWindowPos(new Vector2(10, 670));
            ImGui.SetNextWindowSize(new Vector2(1270, 150));
            ImGui.Begin("Card", card);
            find.Draw();
            ImGui.End();
        }

        // The first list runs with all neighbours, is then sorted from outside, clicked on GPU,
        // has CPU hidden and is sorted by Name; each neighbour's header row recorded after the
        // first frames must stay the same, and its answers may only repeat its own sort.
        using (var list = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, DrawBefore, DrawBelow))
        {
            // Runs once inside the process table: column 4 hidden and column 5 shown, the Status
            // and Path of the check's message, as if from its header menu.
            find.Once = () =>
            {
                ImGui.TableSetColumnEnabled(4, false);
                ImGui.TableSetColumnEnabled(5, true);
            };
            list.Frames(4);
            var stood = (Files: files.Shows, Recycle: recycle.Shows, Other: otherShows, Find: find.Shows);
            list.Field = FilterField.Memory;
            list.Descending = false;
            list.Frames(4);
            list.Click(gpuColumn);
            list.Frames(6);
            list.Enable(cpuColumn, false);
            list.Frames(4);
            list.Field = FilterField.Name;
            list.Descending = false;
            list.Frames(4);
            // Four loads: the first frames, the two outside sorts and the GPU click; hiding CPU
            // after sorting by GPU gives the one store.
            Verify(list.Loads == 4 && list.Sorted == nameColumn &&
                   list.Reported.SequenceEqual(new[] { (FilterField.Gpu, true) }) && list.Stores == 1,
                $"a Programs list beside other lists loads its columns four times: at first, for two sorts set elsewhere and for a click on its GPU header ({list})");
            // Tail extracts the sort part of a header row, so answers equal to it only restate the
            // sort the table already shows.
            Verify(Stands(stood.Files, "Name 30\\d, Modified \\d+\\*, Size \\d+, Type \\d+, Kind \\d+; sorted by column 3 descending") &&
                   files.Shows == stood.Files && files.Answered.All(sort => sort == Tail(stood.Files)),
                $"a Files pane's table beside it keeps its widths, its order, its hidden columns and its sort arrow, and answers no sort of its own (before [{stood.Files}], after [{files.Shows}], answered {files.Answered.Count}: {string.Join(", ", files.Answered)})");
            Verify(Stands(stood.Recycle, "Name 30\\d, Original folder \\d+, Date deleted \\d+\\*, Size \\d+; sorted by column 3 descending") &&
                   recycle.Shows == stood.Recycle && recycle.Answered.All(sort => sort == Tail(stood.Recycle)),
                $"so does the Recycle Bin's, whose stored columns carry no sort (before [{stood.Recycle}], after [{recycle.Shows}], answered {recycle.Answered.Count}: {string.Join(", ", recycle.Answered)})");
            Verify(Stands(stood.Other, "Program 30\\d, CPU \\d+, Memory \\d+\\*, I/O \\d+") &&
                   otherShows == stood.Other && otherStores == 0 && otherAnswered.Count == 0 && otherStored == arranged,
                $"so does another Programs list's, which stores nothing for it (before [{stood.Other}], after [{otherShows}], {otherStores} stores, answered {otherAnswered.Count})");
            Verify(Stands(stood.Find, "Process \\d+, PID \\d+, CPU \\d+\\*, RAM \\d+, Path \\d+; sorted by column \\d+ descending") &&
                   find.Shows == stood.Find && find.Answered.All(sort => sort == Tail(stood.Find)),
                $"and a table in a panel that keeps no settings, with Status hidden and Path shown from its header's menu, stays as it is (before [{stood.Find}], after [{find.Shows}], answered {find.Answered.Count}: {string.Join(", ", find.Answered)})");

            // Each neighbour is scaled to 1.25 once with the Programs list quiet and once with it
            // drawing its table; both runs must give the same before and after rows, Name growing
            // from 240 to about 300 or from 300 to about 375.
            var pc = (Alone: Scaled(false, PcTable), Shared: Scaled(true, PcTable));
            var bin = (Alone: Scaled(false, RecycleTable), Shared: Scaled(true, RecycleTable));
            var results = (Alone: Scaled(false, ResultsTable), Shared: Scaled(true, ResultsTable));
            // The new Files pane drawn after the list instead of before it must scale the same as
            // alone.
            string drawnAfter = ScaledAfter(NewFiles);
            Verify(pc.Alone == pc.Shared && Stands(pc.Alone, "Name 24\\d, Space \\d+\\*, .* -> Name (29|30)\\d, Space \\d+\\*, .*"),
                $"so do This PC's (alone [{pc.Alone}], beside [{pc.Shared}])");
            Verify(bin.Alone == bin.Shared && Stands(bin.Alone, "Name 30\\d, .*Date deleted \\d+\\*, .* -> Name 37\\d, .*Date deleted \\d+\\*, .*"),
                $"the Recycle Bin's (alone [{bin.Alone}], beside [{bin.Shared}])");
            Verify(results.Alone == results.Shared && Stands(results.Alone, "Name 30\\d, Modified \\d+\\*, .* -> Name 37\\d, Modified \\d+\\*, .*"),
                $"and a search's results in a Files pane (alone [{results.Alone}], beside [{results.Shared}])");
            var newPane = (Alone: Scaled(false, NewFiles), Shared: Scaled(true, NewFiles));
            var storedPane = (Alone: Scaled(false, StoredFiles), Shared: Scaled(true, StoredFiles));
            Verify(drawnAfter == newPane.Alone,
                $"whichever of the two windows is drawn first (the Files pane after the Programs list [{drawnAfter}], alone [{newPane.Alone}])");
            Verify(newPane.Alone == newPane.Shared && storedPane.Alone == storedPane.Shared &&
                   Stands(newPane.Alone, "Name 24\\d, .* -> Name (29|30)\\d, .*"),
                $"at a larger UI scale a Files pane's columns grow beside a Programs list as they do without one (new pane alone [{newPane.Alone}], beside [{newPane.Shared}]; stored columns alone [{storedPane.Alone}], beside [{storedPane.Shared}])");
        }

        // Whole-string regex match of a header row.
        bool Stands(string shows, string pattern) => Regex.IsMatch(shows, "^" + pattern + "$");

        // Builds the neighbour and runs four frames with the list quiet unless beside, records the
        // neighbour's header row, scales to 1.25 with font 16, runs six frames and returns both
        // rows joined by an arrow.
        string Scaled(bool beside, Func<Beside> table)
        {
            var drawn = table();
            using var scaled = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, drawn.Draw, null) { Quiet = !beside };
            scaled.Frames(4);
            string start = drawn.Shows;
            scaled.ScaleTo(1.25f, 16f);
            scaled.Frames(6);
            return start + " -> " + drawn.Shows;
        }

        // As Scaled, with the neighbour drawn in the window after the list and the list always
        // drawing its table.
        string ScaledAfter(Func<Beside> table)
        {
            var drawn = table();
            using var scaled = new ProgramsList(Array.Empty<ProgramColumn>(), FilterField.Cpu, true, null, drawn.Draw);
            scaled.Frames(4);
            string start = drawn.Shows;
            scaled.ScaleTo(1.25f, 16f);
            scaled.Frames(6);
            return start + " -> " + drawn.Shows;
        }

        // Reports every failed Verify at once after all stored-column checks have run.
        if (failed.Count > 0)
        {
            throw new InvalidOperationException("Program folds, stored columns:\n  - " + string.Join("\n  - ", failed));
        }
    }

    /// The labels and widths of the header row, left to right; the sorted column is marked with a star.
    private static string HeaderRow(int columns)
    {
        var shown = new List<(float X, string Entry)>();
        ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
        for (int c = 0; c < columns; c++)
        {
            // The sort flag is read before TableSetColumnIndex, for every column whether or not it
            // is drawn.
            bool sorted = (ImGui.TableGetColumnFlags(c) & ImGuiTableColumnFlags.IsSorted) != 0;
            // False for columns that are not visible, which leaves them out of the row.
            if (ImGui.TableSetColumnIndex(c))
            {
                ImGui.TableHeader(ImGui.TableGetColumnName(c));
                shown.Add((ImGui.GetItemRectMin().X,
                    $"{ImGui.TableGetColumnName(c)} {ImGui.GetItemRectMax().X - ImGui.GetItemRectMin().X:0}{(sorted ? "*" : "")}"));
            }
        }

        // Entries ordered by their left edge, so moved columns appear where they stand.
        return string.Join(", ", shown.OrderBy(s => s.X).Select(s => s.Entry));
    }

    private static int Index(FilterField field) => Array.IndexOf(ProgramColumn.Fields, field);

    private static void SetupColumn(FilterField field, FilterField current, bool descending, bool hidden)
    {
        // DefaultHide applies even to the sort column; Hide and ProcessColumns rely on this to
        // build a table whose default sort starts hidden.
        var flags = ImGuiTableColumnFlags.WidthFixed | (hidden ? ImGuiTableColumnFlags.DefaultHide : 0);
        if (field == current)
        {
            flags |= ImGuiTableColumnFlags.DefaultSort |
                     (descending ? ImGuiTableColumnFlags.PreferSortDescending : ImGuiTableColumnFlags.PreferSortAscending);
        }

        // Named after the field, fixed width 80, with the field's value plus one as user id.
        ImGui.TableSetupColumn(field.ToString(), flags, 80, (uint)field + 1);
    }

    private static void ProcessColumns(FilterField current, bool descending)
    {
        // The flat process table's fields, with only Path hidden by default.
        foreach (var field in CompactUi.ProcessTableFields)
        {
            SetupColumn(field, current, descending, field == FilterField.Path);
        }
    }

    /// <summary>
    /// True when the panel's window flags omit NoSavedSettings.
    /// </summary>
    private static bool KeepsSettings(PanelState? panel) =>
        !CompactUi.LeafFlags(panel).HasFlag(ImGuiWindowFlags.NoSavedSettings);

    /// <summary>
    /// Wraps a column body in ini text: a window entry, the target table with 8 columns and
    /// RefScale=13, and a second table with id 1 whose first column is hidden, so a reader must
    /// pick the right table.
    /// </summary>
    private static string SettingsText(string body) =>
        $"[Window][Debug##Default]\nPos=60,60\n\n[Table][0x{SettingsTable:X8},8]\nRefScale=13\n{body}\n\n[Table][0x00000001,8]\nColumn 0  Width=10 Visible=0\n\n";

    /// <summary>
    /// Runs CompactUi.CapturedProgramColumns on the wrapped text for a CPU sort; scale and font
    /// default to 1 and 13, which match the text's RefScale.
    /// </summary>
    private static ProgramColumn[]? Captured(string body, ProgramColumn[] stored, float scale = 1f, float font = 13f, uint table = SettingsTable) =>
        CompactUi.CapturedProgramColumns(SettingsText(body), table, stored, FilterField.Cpu, scale, font);

    /// <summary>
    /// Text after the last "; " of a header row, its sort part; with no separator LastIndexOf gives
    /// -1 and the result starts at the second character.
    /// </summary>
    private static string Tail(string shows) =>
        shows.Substring(shows.LastIndexOf("; ", StringComparison.Ordinal) + 2);

    private sealed partial class Beside
    {
        private string id;
        private int columns;
        private ImGuiTableFlags flags;
        private Action setup;
        /// <summary>
        /// Receives a table id and loads stored column text into it; PcTable, RecycleTable,
        /// ResultsTable and the Files tables pass their Load calls here.
        /// </summary>
        private Action<uint>? load;
        private int frames;
        /// <summary>
        /// Header row as last drawn, compared by the checks before and after the Programs list
        /// changes.
        /// </summary>
        public string Shows = "";
        /// <summary>
        /// Sorts this table answered with; the checks accept only ones equal to the sort part of
        /// Shows.
        /// </summary>
        public readonly List<string> Answered = new();
        /// <summary>
        /// Set by a check to run inside the table, as find.Once is.
        /// </summary>
        public Action? Once;

        public Beside(string id, int columns, ImGuiTableFlags flags, Action setup, Action<uint>? load = null)
        {
            this.id = id;
            this.columns = columns;
            this.flags = flags;
            this.setup = setup;
            this.load = load;
        }
    }

    private sealed partial class ProgramsList : IDisposable
    {
        /// <summary>
        /// Drawn in a window above the list when given; after is drawn below it.
        /// </summary>
        private readonly Action? before;
        private readonly Action? after;
        /// <summary>
        /// One-shot action run inside the table after setup, then cleared; Enable sets it.
        /// </summary>
        private Action? inTable;
        /// <summary>
        /// Columns the list stores; replaced by non-null Restore or Captured results, each
        /// replacement counting in Stores.
        /// </summary>
        public ProgramColumn[] Stored;
        public FilterField Field;
        public bool Descending;
        /// <summary>
        /// Skips the table: the window is begun and ended empty, so neighbours are drawn without
        /// this list's table.
        /// </summary>
        public bool Quiet;
        /// <summary>
        /// While set, sorts the table answers go to Refused and Field and Descending stay as they
        /// are.
        /// </summary>
        public bool Frozen;
        /// <summary>
        /// With Frozen, also resets state.Applied on a refused sort, so the next frame's Restore
        /// counts as a load.
        /// </summary>
        public bool ReloadRefused;
        /// <summary>
        /// Frames in which Restore changed state.Applied.
        /// </summary>
        public int Loads;
        public int Stores;
        /// <summary>
        /// Context that was current before; Dispose destroys context and makes this one current
        /// again.
        /// </summary>
        private readonly IntPtr previous;
        private readonly IntPtr context;
        private readonly CompactUi.ProgramColumnState state;
        private readonly ImGuiWindowFlags window;
        /// <summary>
        /// Header rectangles per column from the last frame that drew them; hidden columns keep
        /// their old values.
        /// </summary>
        private readonly Vector2[] min, max;
        /// <summary>
        /// Passed to Restore and multiplied into every column width in setup.
        /// </summary>
        public float Scale;
        /// <summary>
        /// Passed to SetupProgramColumns only while the stored columns show the sort column.
        /// </summary>
        public bool KeepSort;

        /// <summary>
        /// Sorts the table answered while not frozen, each also adopted as Field and Descending.
        /// </summary>
        public readonly List<(FilterField Field, bool Descending)> Reported = new();
        public readonly List<(FilterField Field, bool Descending)> Refused = new();
        public readonly bool[] Shown;
        /// <summary>
        /// Column carrying the sort arrow after the last frame, or -1.
        /// </summary>
        public int Sorted;

        public void Dispose()
        {
            // The list's context is destroyed before the earlier one is made current, so other
            // lists can carry on in theirs.
            ImGui.DestroyContext(context);
            ImGui.SetCurrentContext(previous);
        }

        /// <summary>
        /// Dear ImGui's ini text for the current context, which is this list's after its frames.
        /// </summary>
        public string Ini => ImGui.SaveIniSettingsToMemory();

        /// What this list is sorted by and how each column stands when a frame ends.
        public override string ToString()
            => $"sorted by {Field}{(Descending ? " descending" : "")}, arrow on {(Sorted < 0 ? "none" : ProgramColumn.Keys[Sorted])}, " +
               $"shows {string.Join(" ", ProgramColumn.Keys.Where((_, i) => Shown[i]))}, " +
               $"stores {(Stored.Length == 0 ? "nothing" : string.Join(" ", Stored.Select(c => (c.Visible ? "" : "-") + c.Key + ":" + c.Width)))}, " +
               $"{Loads} loads, {Stores} stores, " +
               $"answered {(Reported.Count == 0 ? "nothing" : string.Join(", ", Reported))}";

        /// <summary>
        /// Width of the column's header rectangle as last drawn.
        /// </summary>
        public float Width(int column) => max[column].X - min[column].X;

        private void Frame()
        {
            // Makes this list's context current, since several lists may exist at once.
            ImGui.SetCurrentContext(context);
            ImGui.NewFrame();
            if (before is not null)
            {
                ImGui.SetNextWindowPos(new Vector2(10, 300));
                ImGui.SetNextWindowSize(new Vector2(1270, 200));
                ImGui.Begin("Before", window);
                before();
                ImGui.End();
            }

            ImGui.SetNextWindowPos(new Vector2(10, 10));
            ImGui.SetNextWindowSize(new Vector2(1270, 280));
            ImGui.Begin("Programs", window);
            // A quiet frame still ends the window, draws the window after and renders, so every
            // frame completes.
            if (Quiet)
            {
                ImGui.End();
                DrawAfter();
                ImGui.Render();
                return;
            }
            // Applied before Restore, compared after it to count a load.
            var kept = state.Applied;
            // Restore runs before BeginTable; a non-null result is a new stored set.
            var kept2 = state.Restore("table", Stored, Field, Descending, Scale);
            if (kept2 is not null)
            {
                Stored = kept2;
                Stores++;
            }

            if (!kept.Equals(state.Applied))
            {
                Loads++;
            }

            // Whether the stored columns show the sort column decides both the table flags and
            // whether KeepSort takes effect.
            bool showing = ProgramColumn.Shows(Stored, Field);
            ImGuiTableFlags flags = CompactUi.WorkerSortTable(showing);
            if (ImGui.BeginTable("table", Shown.Length, flags, new Vector2(0, 150)))
            {
                // Unset widths become 240, and every width is multiplied by Scale.
                CompactUi.SetupProgramColumns(Field, Descending, w => (w > 0 ? w : 240f) * Scale, KeepSort && showing);
                // A non-null result is a sort the table answered with; frozen it is refused,
                // otherwise it becomes the list's sort.
                var fresh = CompactUi.SortChange(Field, Descending);
                if (fresh is { } f)
                {
                    if (Frozen)
                    {
                        Refused.Add(f);
                        if (ReloadRefused)
                        {
                            state.Applied = default;
                        }
                    }
                    else
                    {
                        Reported.Add(f);
                        (Field, Descending) = f;
                    }
                }

                // Runs the queued action once, after setup, so a column toggled here acts like a
                // change from the header menu.
                inTable?.Invoke();
                inTable = null;
                ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
                // Reset each frame; stays -1 when no column has IsSorted.
                Sorted = -1;
                for (int c = 0; c < Shown.Length; c++)
                {
                    if ((ImGui.TableGetColumnFlags(c) & ImGuiTableColumnFlags.IsSorted) != 0)
                    {
                        Sorted = c;
                    }

                    // Only visible columns get their header rectangles updated.
                    if (ImGui.TableSetColumnIndex(c))
                    {
                        ImGui.TableHeader(ImGui.TableGetColumnName(c));
                        min[c] = ImGui.GetItemRectMin();
                        max[c] = ImGui.GetItemRectMax();
                    }
                }

                // See records the table's columns before EndTable, and Captured after EndTable
                // turns changes into a new stored set, the same order DrawOther follows.
                state.See(Stored, Field);
                // Shown mirrors state.Shown after See.
                state.Shown.CopyTo(Shown, 0);
                ImGui.EndTable();
                var kept3 = state.Captured(Stored, Field);
                if (kept3 is not null)
                {
                    Stored = kept3;
                    Stores++;
                }
            }

            ImGui.End();
            DrawAfter();
            ImGui.Render();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frame();
            }
        }

        private void DrawAfter()
        {
            if (after is null)
            {
                return;
            }

            ImGui.SetNextWindowPos(new Vector2(10, 510));
            ImGui.SetNextWindowSize(new Vector2(1270, 150));
            ImGui.Begin("After", window);
            after();
            ImGui.End();
        }

        public void Enable(int column, bool enabled)
        {
            // Queues TableSetColumnEnabled for the next frame's table and runs that single frame.
            inTable = () => ImGui.TableSetColumnEnabled(column, enabled);
            Frames(1);
        }

        private void Press(Vector2 at)
        {
            // Pointer over the point for two frames, then one frame with the left button down and
            // one with it up; click targets come from the last drawn header rectangles.
            var io = ImGui.GetIO();
            io.AddMousePosEvent(at.X, at.Y);
            Frames(2);
            io.AddMouseButtonEvent(0, true);
            Frames(1);
            io.AddMouseButtonEvent(0, false);
            Frames(1);
        }

        /// Clicks a column's header: over it, one frame with the button down and one without it.
        public void Click(int column) => Press((min[column] + max[column]) / 2);

        /// A click well below the list.
        public void ClickAway() => Press(new Vector2(640, 265));

        /// Pulls a column's right border: over it, one frame with the button down, a row of
        /// frames moving the pointer on, and one with it off.
        public void Drag(int column, float by)
        {
            var io = ImGui.GetIO();
            // Right edge of the header, where the column's resize border is grabbed.
            float x = max[column].X;
            float y = (min[column].Y + max[column].Y) / 2;
            io.AddMousePosEvent(x, y);
            Frames(2);
            io.AddMouseButtonEvent(0, true);
            Frames(2);
            // Four equal steps of two frames each: with by 60 the pointer stands 15, 30, 45 and 60
            // px right of the border.
            for (int i = 1; i <= 4; i++)
            {
                io.AddMousePosEvent(x + by * i / 4, y);
                Frames(2);
            }

            io.AddMouseButtonEvent(0, false);
            Frames(1);
        }

        /// Opens the header's context menu with a right click and picks a command from the keyboard.
        public void MenuByKeys(int column)
        {
            var io = ImGui.GetIO();
            var location = (min[column] + max[column]) / 2;
            io.AddMousePosEvent(location.X, location.Y);
            Frames(2);
            // Button 1 is the right button, which opens the header's context menu.
            io.AddMouseButtonEvent(1, true);
            Frames(1);
            io.AddMouseButtonEvent(1, false);
            // Three frames let the context menu open before keys are sent. Down then Space picks
            // the second item (Space is the key the Dear ImGui served here activates an item with).
            Frames(3);
            // Each key goes down and up in separate frames, so each press is seen on its own.
            io.AddKeyEvent(ImGuiKey.DownArrow, true);
            Frames(1);
            io.AddKeyEvent(ImGuiKey.DownArrow, false);
            Frames(1);
            io.AddKeyEvent(ImGuiKey.Space, true);
            Frames(1);
            io.AddKeyEvent(ImGuiKey.Space, false);
            Frames(1);
        }

        /// The shown columns, in the order they stand.
        public string Order => string.Join(" ", Enumerable.Range(0, Shown.Length)
            .Where(i => Shown[i]).OrderBy(i => min[i].X).Select(i => ProgramColumn.Keys[i]));

        /// Moves a column onto another's, the way a header is dragged across one: over the
        /// first, one frame with the button down, a row of frames moving across to the second,
        /// and one with it off.
        public void Move(int column, int onto)
        {
            var io = ImGui.GetIO();
            var from = (min[column] + max[column]) / 2;
            var to = (min[onto] + max[onto]) / 2;
            io.AddMousePosEvent(from.X, from.Y);
            Frames(2);
            io.AddMouseButtonEvent(0, true);
            Frames(2);
            for (int i = 1; i <= 4; i++)
            {
                // Four equal steps along the header row towards the target's centre, keeping the
                // height of the first header.
                io.AddMousePosEvent(from.X + (to.X - from.X) * i / 4, from.Y);
                Frames(2);
            }

            io.AddMouseButtonEvent(0, false);
            Frames(1);
        }
    }
}
