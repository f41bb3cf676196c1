/*
 * Turns one snapshot of monitoring data into recipe tables and renders their cells as text. Build
 * looks up the source's columns in RecipeVocabulary and switches on the source name. Each branch
 * adds notes that explain why some values come out unknown, then emits RecipeRows whose cells line
 * up with those columns, each tied to the entity it names. RecipeText.Cell is the single renderer
 * for those cells, and Matches filters rows through it. UsesClock reports whether a recipe's steps
 * depend on the current time.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrariVo;

// The recipe's raw material: what the panel and the investigation could show this instant, as
// rows. Every row carries the entity a panel would use to open what it names, and, where the
// columns say "unit varies", the row's own unit and timeline -- the same readings, the same join,
// so opening a row and exporting the other source can never disagree.
public static class RecipeSources
{
    /// <summary>
    /// Returns columns, rows and notes for one source. A source name the vocabulary does not know
    /// gets an empty column list and still reaches the default branch below.
    /// </summary>
    public static RecipeTable Build(string source, IReadOnlyCollection<string> uses, RecipeData data)
    {
        // A missing vocabulary entry counts as not disk-backed, so only a source explicitly marked
        // DiskQuery is rejected here.
        if (RecipeVocabulary.Source(source)?.DiskQuery ?? false)
            throw new ArgumentException("The scan source uses asynchronous disk evaluation.");
        var columns = RecipeVocabulary.Source(source)?.Columns.Select(c => c.Column).ToArray() ?? [];
        var notes = new List<string>();
        var processes = data.Processes;
        var network = data.Network;
        var now = data.Now;
        // Traffic notes appear only when the recipe actually uses received or sent, not merely
        // connections.
        var needsTraffic = uses.Contains("received") || uses.Contains("sent");

        // "This program's" connections and rates join a row by its process identity: the key,
        // never the name, so reused names or int pids cannot smear one program's data onto
        // another. The index builds lazily -- only program rows pay for it.
        Dictionary<string, ProcessEntity>? keyed = null;
        // Returns null for a null key or for a key that has no running process. DistinctBy keeps
        // the first process per key, so duplicate keys cannot make ToDictionary throw.
        ProcessEntity? Match(string? key)
        {
            if (key is null) return null;
            keyed ??= processes.Processes.Where(p => !p.ExitedUtc.HasValue)
                .DistinctBy(p => p.Key).ToDictionary(p => p.Key, StringComparer.Ordinal);
            return keyed.GetValueOrDefault(key);
        }
        // Null means unknown: either no flow group was given or traffic counting is unavailable.
        // Otherwise only valid, non-stale rates count, so flows at 100 and 50 plus a stale one at
        // 30 sum to 150. An empty group sums to 0, not null.
        double? Traffic(Func<NetworkFlow, double> rate, NetworkFlow[]? own)
            => own is not null && network.TrafficAvailable
                ? own.Where(x => x.RatesValid && !x.IsStale).Sum(rate) : null;

        switch (source)
        {
            case "programs":
            {
                if (!data.ProcessesOn) notes.Add("Process monitoring is paused; Monitoring in the status bar resumes it.");
                // When monitoring is off, one note covers all four network columns, and the
                // traffic-only note is skipped.
                if ((uses.Contains("connections") || uses.Contains("countries") || needsTraffic) && !network.Enabled)
                    notes.Add("Network monitoring is not running, so connections, countries, received and sent are unknown.");
                else if (needsTraffic && !network.TrafficAvailable)
                    notes.Add("Traffic counting is off, so received and sent are unknown; it needs administrator rights (Monitoring in the status bar).");
                // Built only while network monitoring runs, so every program row gets null network
                // cells when it is off. Flows without a process key join no program.
                var traffic = network.Enabled
                    ? network.Flows.Where(f => f.ProcessKey is not null)
                        .GroupBy(f => f.ProcessKey!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal)
                    : null;
                var rows = new List<RecipeRow>();
                // Caps the table at 16,384 program rows.
                foreach (var process in processes.Processes.Take(16_384))
                {
                    var alive = process.ExitedUtc is null;
                    // With monitoring on, a program with no flows gets an empty group. That yields
                    // 0 connections, 0 countries and 0 traffic rather than unknown.
                    var own = traffic is null ? null : traffic.TryGetValue(process.Key, out var group) ? group : [];
                    // Exited processes keep their identity cells, but CPU, memory, GPU and I/O
                    // become null. Countries count distinct non-empty codes, ignoring case.
                    rows.Add(new(
                        [
                            process.Name, InvestigationFilter.ProcessStatus(process, now), (double)process.Pid, (double)process.ParentPid,
                            process.ExecutablePath, process.StartTimeEstimated ? null : process.StartedUtc,
                            alive && process.CpuValid ? (double)process.CpuPercent : null,
                            alive && process.MemoryValid ? (double)process.WorkingSet : null,
                            alive ? process.Gpu is { Valid: true } g ? g.BusyPercent : null : null,
                            alive ? process.Io is { Valid: true } i ? i.ReadBytesPerSecond : null : null,
                            alive ? process.Io is { Valid: true } o ? o.WriteBytesPerSecond : null : null,
                            (double?)own?.Length,
                            own is null ? null : (double)own.Select(x => x.Place?.Country).Where(c => c is { Length: > 0 })
                                .Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                            Traffic(x => x.ReceiveBytesPerSecond, own), Traffic(x => x.SendBytesPerSecond, own)
                        ],
                        process));
                }
                return new(columns, rows.ToArray(), notes.ToArray());
            }
            case "connections":
            {
                if (!network.Enabled)
                    notes.Add("Network monitoring is not running; it runs while a panel shows connections, unless it is paused in Monitoring.");
                else if (needsTraffic && !network.TrafficAvailable)
                    notes.Add("Traffic counting is off, so received and sent are unknown; it needs administrator rights (Monitoring in the status bar).");
                // Flows sharing a key keep only the first, and the table is capped at 50,000 rows.
                var rows = network.Flows.DistinctBy(f => f.Key).Take(50_000).Select(f =>
                {
                    // NULL rather than 0 when rates are not valid this instant: NULLs sort last
                    // either way, and a zero would read as "real and quiet".
                    var live = f.RatesValid && !f.IsStale;
                    // A flow with an empty remote address gets null for both remote address and
                    // remote port, rather than an empty string and a zero.
                    return new RecipeRow(
                        [
                            f.ProcessName, (double)f.Pid, f.ExecutablePath, f.Protocol, f.State,
                            f.LocalAddress, (double)f.LocalPort, f.RemoteAddress.Length > 0 ? f.RemoteAddress : null,
                            f.RemoteAddress.Length > 0 ? (double)f.RemotePort : null, f.Place?.Country is { Length: > 0 } c ? c : null,
                            f.Place?.Owner is { Length: > 0 } o ? o : null,
                            live ? f.ReceiveBytesPerSecond : null, live ? f.SendBytesPerSecond : null, f.FirstObservedUtc
                        ],
                        f);
                }).ToArray();
                return new(columns, rows, notes.ToArray());
            }
            case "performance":
            {
                // Rows may still follow from the CPU block below, even when this note is added.
                if (data.Machine.Resources.Length == 0) notes.Add("The machine readings are starting.");
                var rows = new List<RecipeRow>();
                // The key is resource id plus line label. If two graphs of one resource share a
                // label, only the first graph's line becomes a row.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // Whole-resource rows leave the last four cells null; only the per-processor rows
                // below fill them.
                foreach (var resource in data.Machine.Resources)
                    foreach (var graph in resource.Graphs)
                        foreach (var line in graph.Lines)
                            if (seen.Add(resource.Id + "\n" + line.Label))
                                rows.Add(new([resource.Name, KindName(resource.Kind), line.Label,
                                    line.Current, RecipeVocabulary.UnitName(graph.Unit), null, null, null, null],
                                    resource, Unit: graph.Unit, Recent: line.Values));
                // Per logical processor and per core of the CPU resource, when the snapshot
                // carries them: the recipe names logical and core, each with its own history.
                var processor = data.Machine.Find("cpu");
                var cpu = processor?.ProcessorUsage;
                if (processor is not null && cpu is not null)
                {
                    // At most 256 logical readings and 256 core readings are added, logical first.
                    // A reading with a processor number is labelled "processor", otherwise "core".
                    foreach (var reading in cpu.Logical.Take(256).Concat(cpu.Cores.Take(256)))
                    {
                        // NaN or infinite percentages become null. The same value fills both the
                        // current cell and the last cell.
                        var percent = float.IsFinite(reading.Percent) ? (double?)reading.Percent : null;
                        rows.Add(new([processor.Name, reading.Processor.HasValue ? "processor" : "core", reading.Label, percent,
                            "percent", (double?)reading.Processor, (double?)reading.Core, (double)reading.Group, percent],
                            processor, Unit: MachineUnit.Percent, Recent: reading.History));
                    }
                    // The note fires when readings are fewer than the reported total, for example
                    // 8 of 16. Readings beyond the 256 cap are not counted against it.
                    if (cpu.Logical.Length < cpu.LogicalCount)
                        notes.Add($"Logical processor readings available for {cpu.Logical.Length} of {cpu.LogicalCount}.");
                    // The core note appears only when a core total is known.
                    if (cpu.CoreCount is { } coreTotal && cpu.Cores.Length < coreTotal)
                        notes.Add($"Physical core readings available for {cpu.Cores.Length} of {coreTotal}.");
                }
                return new(columns, rows.ToArray(), notes.ToArray());
            }
            case "files":
            {
                if (!data.Files.Enabled) notes.Add("File activity tracing is off; it needs administrator rights, and only you turn it on (Monitoring in the status bar).");
                // The entity comes from Match, so activity from an exited or unknown process has
                // no entity to open.
                var rows = data.Files.Flows.Select(f =>
                {
                    // As with connections, rates that are not valid this instant stay null rather
                    // than zero.
                    var live = f.RatesValid && !f.IsStale;
                    return new RecipeRow([f.ProcessName, (double)f.Pid, f.Path, Paths.Parent(f.Path), (double)f.ReadBytes, (double)f.WriteBytes,
                        live ? f.ReadBytesPerSecond : null, live ? f.WriteBytesPerSecond : null, (double)f.ReadCount, (double)f.WriteCount, f.LastSourceUtc],
                        Match(f.ProcessKey));
                }).ToArray();
                return new(columns, rows, notes.ToArray());
            }
            case "log":
            {
                if (!data.ProcessesOn) notes.Add("Process monitoring is paused, so programs starting are missing.");
                // Newest entries come first, ordered by their last time. The path cell prefers the
                // full path, then the short path, and is null when both are empty.
                var rows = data.Log.OrderByDescending(b => b.LastUtc).Select(b => new RecipeRow(
                    [b.LastUtc, b.FirstUtc, b.Kind.ToString().ToLowerInvariant(), b.Actor, b.Verb, (double)b.Count,
                    b.FullPath.Length > 0 ? b.FullPath : b.Path.Length > 0 ? b.Path : null,
                    b.Detail.Length > 0 ? b.Detail : null], Match(b.ActorKey))).ToArray();
                return new(columns, rows, notes.ToArray());
            }
            case "ports":
            {
                if (!network.Enabled)
                    notes.Add("Network monitoring is not running; it runs while a panel shows connections, unless it is paused in Monitoring.");
                // Only listening flows, deduplicated by key, become rows. The last cell is "no"
                // for a loopback local address and "yes" otherwise.
                var rows = network.Flows.DistinctBy(f => f.Key).Where(ProcessSceneLayout.Listening).Select(f => new RecipeRow(
                    [f.ProcessName, (double)f.Pid, f.ExecutablePath, f.Protocol, f.LocalAddress, (double)f.LocalPort,
                    ProcessSceneLayout.Loopback(f.LocalAddress) ? "no" : "yes"], Match(f.ProcessKey))).ToArray();
                return new(columns, rows, notes.ToArray());
            }
            case "countries":
            {
                if (!network.Enabled)
                    notes.Add("Network monitoring is not running; it runs while a panel shows connections, unless it is paused in Monitoring.");
                // Country rows carry no entity. Program names are joined with commas, and the cell
                // is null when there are none.
                var rows = data.Places.Today.Select(d => new RecipeRow([d.Country, (double)d.Addresses, (double)d.Programs.Length,
                    d.Programs.Length > 0 ? string.Join(", ", d.Programs) : null], null)).ToArray();
                return new(columns, rows, notes.ToArray());
            }
            // Every source name not matched above, including unrecognised ones, lands here and
            // lists the first-seen records.
            default:
            {
                if (!network.Enabled)
                    notes.Add("Network monitoring is not running; it runs while a panel shows connections, unless it is paused in Monitoring.");
                var rows = data.Places.Firsts.Select(f => new RecipeRow(
                    [f.Utc, f.Program, f.Executable, f.Country.Length > 0 ? f.Country : null,
                    f.Owner.Length > 0 ? f.Owner : null, f.Address, f.NewProgram ? "yes" : "no"], Match(f.ProcessKey))).ToArray();
                return new(columns, rows, notes.ToArray());
            }
        }
    }

    /// <summary>
    /// Adapter resources read as "network"; every other kind is its enum name in lower case.
    /// </summary>
    static string KindName(MachineKind kind) => kind switch
    {
        MachineKind.Adapter => "network",
        _ => kind.ToString().ToLowerInvariant()
    };
}

/// <summary>
/// Display and filtering share this rendering, so what the user sees is what the filter searches.
/// </summary>
public static class RecipeText
{
    // A cell's text -- the one rendering both the display and CSV export use. Country names come
    // out readable wherever the grouping needs a display value.
    public static string Cell(object? value, RecipeColumn column, MachineUnit? rowUnit = null) => value switch
    {
        null => "—",
        double number when !column.Identifier =>
            // A column whose rows disagree (varies) renders each row's own unit, named in its
            // "unit" cell.
            CompactUi.MachineText(column.Varies ? rowUnit ?? column.Unit : column.Unit, number),
        double number => number.ToString("0", CultureInfo.InvariantCulture),
        DateTime time => time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
        string text when column.Type == RecipeType.Country => IpPlaces.CountryName(text) is { Length: > 0 } name ? name : text,
        _ => value.ToString() ?? "—"
    };

    // The filter's needle test: the row's display texts in column order, then the generic
    // matcher with the first text as the name.
    public static bool Matches(string filter, RecipeRow row, IReadOnlyList<RecipeColumn> columns)
    {
        // A blank or whitespace-only filter matches every row.
        if (string.IsNullOrWhiteSpace(filter)) return true;
        // Null cells are dropped, so texts no longer lines up with columns. The name passed on is
        // the first non-null cell, which is not necessarily column 0. Cells are indexed against
        // columns, so a row longer than the column list would throw here.
        var texts = row.Cells.Select((x, i) => x is null ? null : Cell(x, columns[i], row.Unit)).OfType<string>().ToArray();
        // An all-null row still matches, with an empty name.
        return CompactUi.FilterText(filter, texts.FirstOrDefault() ?? "", texts);
    }

    /// <summary>
    /// True when any where step compares against now through within or older_than, or any computed
    /// formula calls age. The regex allows spaces before the parenthesis and ignores case, so "AGE
    /// (x)" counts. The word boundary means "page(" does not count.
    /// </summary>
    public static bool UsesClock(Recipe recipe) => recipe.Steps.Any(step => step switch
    {
        RecipeWhere { Operator: "within" or "older_than" } => true,
        RecipeCompute compute => Regex.IsMatch(compute.Formula, @"\bage\s*\(", RegexOptions.IgnoreCase),
        _ => false
    });
}
