/*
 * Runs a self-contained series of assertions over process and network filtering, the SQLite-backed
 * disk index, the investigation projector and settings persistence, and stops at the first failed
 * expectation with an InvalidOperationException. Fixtures are built once near the top from a
 * single captured timestamp: four processes, 800 synthetic files under a fresh GUID-named folder
 * inside the runtime directory, and duplicated network flows. All projector checks go through the
 * local Build helper and one shared InvestigationProjector, so their order matters: later
 * expectations, such as an exact process staying Unavailable or Exited, only hold because earlier
 * calls already saw that process. The settings checks save and load inside the same folder and end
 * by overwriting settings.json with older-version content.
 */
using System.Collections.Concurrent;

namespace BrariVo;

public static class InvestigationTests
{
    /// <summary>
    /// The runtime argument must be a directory that can be written to, because each run creates
    /// its own investigation-prefixed subfolder there and writes the SQLite index and settings
    /// files into it.
    /// </summary>
    public static void Run(string runtime)
    {
        var checks = 0;
        // Expect counts each passing check so the final console line reports how many ran, and it
        // throws on the first false value with the detail text prefixed by "Investigation: ".
        void Expect(bool value, string detail)
        {
            if (!value) throw new InvalidOperationException("Investigation: " + detail);
            checks++;
        }
        // Every fixture timestamp comes from this one value, so freshness checks are exact:
        // observing at now plus 3 seconds makes the now-stamped samples 3 seconds old, and now
        // plus 40 seconds makes them stale for the history check.
        var now = DateTime.UtcNow;
        var owned = Path.Combine(runtime, "investigation-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(owned);
        var root = Path.Combine(owned, "root");
        var executable = Path.Combine(root, "app.exe");
        // Each process gets CPU 2 unless overridden, working set 1000, I/O sampled at now, and one
        // 3D GPU engine at 35, so two matching instances are expected to sum to CPU 4, memory 2000
        // and GPU 70.
        ProcessEntity Process(string key, int pid, string? path, float cpu = 2)
            => new(key, pid, 0, "app.exe", path, now.AddMinutes(-1), null, cpu, 1000, now,
                false, true, true, now, now,
                new ProcessIoMetrics(10, 20, 5, 1, 2, 0, now, true),
                new ProcessGpuMetrics([new GpuEngineUsage("adapter", "3d", "3D", 35)], now, true));
        var p41 = Process("p:41:one", 41, executable);
        // The upper-cased path is the same executable in a different case, while the next process
        // has the same file name in another folder; together they test how the application watch
        // matches paths.
        var p42 = Process("p:42:one", 42, executable.ToUpperInvariant());
        var other = Process("p:43:one", 43, Path.Combine(owned, "elsewhere", "app.exe"));
        // The with expression copies the process but clears CPU and memory validity and drops the
        // GPU and I/O metrics, giving a process whose numbers are unknown rather than zero.
        var unavailable = Process("p:44:one", 44, null) with
        {
            CpuValid = false, MemoryValid = false, Gpu = null, Io = null
        };
        Expect(InvestigationFilter.Matches(new(), unavailable, null), "unfiltered results include unavailable processes");
        Expect(!InvestigationFilter.Matches(Q(FilterDomain.Processes, FilterField.Cpu, FilterOperator.LessOrEqual, "0"), unavailable, null), "unknown CPU never matches zero");
        // The trailing true marks the clause as excluded, judging by the detail text; the check
        // expects that excluding CPU equal to 0 still does not match a process whose CPU is
        // unknown.
        Expect(!InvestigationFilter.Matches(new FilterQuery { Clauses = [new(FilterField.Cpu, FilterOperator.Equals, ["0"], true)] }, unavailable, null), "excluded numeric conditions do not turn unknown into evidence");
        Expect(InvestigationFilter.Matches(Q(FilterDomain.Processes, FilterField.Pid, FilterOperator.Equals, "41", "42"), p42, null), "values in one chip use OR");
        // Two clauses are combined here: PID 41 matches p41 but the name other.exe does not, so
        // the whole query is expected to fail.
        Expect(!InvestigationFilter.Matches(new FilterQuery { Clauses =
        [
            Q(FilterDomain.All, FilterField.Pid, FilterOperator.Equals, "41").Clauses[0],
            Q(FilterDomain.All, FilterField.Name, FilterOperator.Equals, "other.exe").Clauses[0]
        ] }, p41, null), "separate chips use AND");
        Expect(InvestigationFilter.Matches(Q(FilterDomain.All, FilterField.Status, FilterOperator.Equals, "unavailable"), unavailable, null), "unavailable is explicitly filterable");
        Expect(!InvestigationFilter.Matches(new() { Domain = FilterDomain.Files }, p41, null), "domains separate field meanings");
        // 1.5 MiB is expected to parse to 1.5 × 1024 × 1024 = 1,572,864 bytes, using binary units.
        Expect(InvestigationFilter.TryNumber("1.5 MiB", false, out var parsed) && parsed == 1.5 * 1024 * 1024,
            "binary display units parse without locale dependence");
        Expect(!InvestigationFilter.TryNumber("NaN", false, out _), "invalid numeric criteria are rejected");
        // The query matches on value (CPU 2 is at least 1), but observing 3 seconds after the
        // sample time is expected to make that value too old to count.
        Expect(!InvestigationFilter.Matches(
            Q(FilterDomain.Processes, FilterField.Cpu, FilterOperator.GreaterOrEqual, "1"),
            p41,
            null,
            now.AddSeconds(3)),
            "stale CPU observations cannot satisfy numeric filters");
        Expect(!InvestigationFilter.Matches(
            Q(FilterDomain.Processes, FilterField.Cpu, FilterOperator.GreaterOrEqual, "1"),
            p41 with { CpuSampledUtc = null },
            null,
            now),
            "observation time does not substitute for missing metric sample time");

        // 320400 is the sum of the file sizes 1 through 800 (800 × 801 / 2), which the root entry
        // also carries as its aggregate byte count.
        var status = new DiskStatus("Live", root, 802, 800, 320400, 0, 0, false, null, 0, false);
        // File i has id i + 1 (ids 2 to 801, leaving 1 for the root), a size of i bytes and a
        // modified time i days ago, so size and date predicates map straight onto the file number.
        var generated = Enumerable.Range(1, 800).Select(i => new DiskEntry(
            i + 1, Path.Combine(root, $"item-{i:0000}.bin"), root, $"item-{i:0000}.bin", false,
            i, now.AddDays(-i), 1, i, null)).ToArray();
        var rootEntry = new DiskEntry(1, root, "", "root", true, 0, now, 800, 320400, null);
        var disk = new DiskSnapshot(1, root, root, [rootEntry, .. generated], [], status);
        using (var store = new DiskStore(Path.Combine(owned, "query.sqlite"), root))
        {
            // Only the 800 files are imported, not the root entry; the store is constructed with
            // the root path separately.
            store.Import(generated, 1);
            // Arguments after the query are offset, page size, sort field and descending flag;
            // this first page starts at offset 0 and sorts by ascending size.
            var first = store.Query(Q(FilterDomain.Files, FilterField.Size, FilterOperator.GreaterOrEqual, "750"),
                0, 20, FilterField.Size, false, DiskScanScope.Full, false);
            var second = store.Query(Q(FilterDomain.Files, FilterField.Size, FilterOperator.GreaterOrEqual, "750"),
                20, 20, FilterField.Size, false, DiskScanScope.Full, false);
            // Files sized 750 through 800 give 51 matches; the expected 52 also counts the root
            // folder aggregate, whose 320400 bytes also pass the at-least-750 test.
            Expect(first.TotalMatches == 52 && first.Entries.Length == 20, "full index count includes matching aggregate folder while page stays bounded");
            // In ascending size order the first page starts at 750, and offset 20 skips 750 to
            // 769, so the second page starts at 770.
            Expect(first.Entries[0].Bytes == 750 && second.Entries[0].Bytes == 770, "numeric sort and offset traverse indexed records");
            Expect(!first.Entries.Select(e => e.Id).Intersect(second.Entries.Select(e => e.Id)).Any(), "stable tie breaking prevents duplicate pages");
            var text = store.Query(new() { Domain = FilterDomain.Files, Text = "item-0800" }, 0, 200, FilterField.Name);
            Expect(text.TotalMatches == 1 && text.Entries[0].Bytes == 800, "search finds records beyond any display page");
            // The text looks like a SQL fragment; zero matches shows it was compared as literal
            // text and did not widen the query.
            var injection = store.Query(new() { Text = "%' OR 1=1 --" }, 0, 200, FilterField.Name);
            Expect(injection.TotalMatches == 0, "search patterns remain parameterized literal metadata");
            // Only files 1 and 2 were modified after three days ago; file 3 lies exactly on the
            // boundary, so After is expected to exclude it.
            var recent = store.Query(Q(FilterDomain.Files, FilterField.Modified, FilterOperator.After, now.AddDays(-3).ToString("O")),
                0, 200, FilterField.Name);
            Expect(recent.TotalMatches == 2, "date predicates operate on UTC metadata timestamps");
            var enumerated = store.Query(Q(FilterDomain.Files, FilterField.Extension, FilterOperator.Equals, ".bin"),
                0, 500, FilterField.Name);
            // All 800 files have the .bin extension, but the result page is expected to stop at
            // the requested 500 while the total still reports 800.
            Expect(enumerated.TotalMatches == 800 && enumerated.Entries.Length == 500,
                "extensions and full-index counts preserve a strict page limit");
            Expect(store.Query(Q(FilterDomain.Files, FilterField.Extension, FilterOperator.Contains, "bi"),
                0, 20, FilterField.Name).TotalMatches == 800,
                "indexed extension operators agree with prepared scene predicates");
            using (var canceled = new CancellationTokenSource())
            {
                // Cancelling before the call checks that the query gives up before doing any work
                // rather than returning results.
                canceled.Cancel();
                var rejected = false;
                try
                {
                    store.Query(new(), 0, 20, FilterField.Name, false, DiskScanScope.Full, false, canceled.Token);
                }
                catch (OperationCanceledException) { rejected = true; }
                Expect(rejected, "superseded queries accept cancellation before work");
                // The final true argument is expected to come back as Partial on the result, so
                // coverage is reported rather than assumed complete.
                Expect(store.Query(new(), 0, 20, FilterField.Name, false, DiskScanScope.Full, true).Partial, "cached query coverage remains explicit");
            }
        }

        // flowA receives 10 and flowB receives 20 bytes per second; the snapshot lists flowA
        // twice, so the expected total of 30 (not 40) shows duplicates are counted once.
        var flowA = Flow("flow-a", p41, 10);
        var flowB = Flow("flow-b", p42, 20);
        var network = new NetworkSnapshot(1, [flowA, flowA, flowB], [], "Live", null, 0, true, true, 30, 60, now);
        // This query asks for a network rate of exactly 0; both following checks expect it to fail
        // when the traffic is invalid or has not been observed yet.
        var unavailableEndpoint = Q(FilterDomain.Processes, FilterField.NetworkRate, FilterOperator.Equals, "0");
        Expect(!InvestigationFilter.Matches(unavailableEndpoint, p41,
            network with { Flows = [flowA with { RatesValid = false }] }, now),
            "unavailable attributed traffic cannot match zero");
        Expect(!InvestigationFilter.Matches(unavailableEndpoint, p41,
            network with { Flows = [] }, now),
            "initial empty traffic window is unknown");
        var io = new FileIoSnapshot(1, root, true, "Live", null, 0, [], [], now, 0, 0);
        var source = new ProcessSnapshot(1, [p41, p42, other, unavailable], [], "Live", null, 0);
        var projector = new InvestigationProjector();
        // The application target is the lowercase executable path; it is expected to match p41 and
        // the upper-case p42 but not the same-named file in the other folder.
        var target = new SpectateTarget(SpectateKind.Application, executable, "app.exe");
        var request = new InvestigationRequest { Spectate = target, SelectedKey = p41.Key };
        // The disk page holds only the first 20 generated entries out of 800, with the non-partial
        // flag set to false.
        var page = new DiskQueryPage(generated[..20], 800, root, 1, false);
        var built = Build(request);
        Expect(built.Spectate.Instances.Length == 2, "application watches normalize executable case and exclude same-name executables elsewhere");
        Expect(built.Spectate.Metrics.CpuPercent == 4 &&
            built.Spectate.Metrics.WorkingSet == 2000,
            "application CPU and memory sum participating lifetimes");
        Expect(built.Spectate.Metrics.GpuPercent == 70,
            "application GPU aggregates the busiest physical engine");
        Expect(built.Spectate.Metrics.ReceiveBytesPerSecond == 30,
            "duplicated flow records cannot double-count observed traffic");
        Expect(built.Inspector.Process?.Key == p41.Key,
            "inspection resolves from source snapshots without any rendered scene");
        var differentSelection = Build(request with { SelectedKey = other.Key });
        Expect(differentSelection.Spectate.Target == target && differentSelection.Inspector.Process?.Key == other.Key,
            "selection does not retarget spectating");
        var zeroInstances = source with { Processes = [] };
        Expect(Build(request, zeroInstances).Spectate.State == "Waiting for matching instances",
            "application watch waits across zero running instances");

        var replacement = p41 with { Key = "p:41:two", StartedUtc = now };
        var replacementSource = source with { Processes = [replacement] };
        Expect(Build(request, replacementSource).Spectate.Instances.Single().Key == replacement.Key,
            "application watch follows a matching restart");
        // The process watch targets p41's exact key, and this first Build lets the shared
        // projector record that lifetime before the following checks run.
        var processRequest = request with { Spectate = new(SpectateKind.Process, p41.Key, p41.Name) };
        Build(processRequest);
        // The replacement reuses PID 41 under a new key; the exact watch is expected to stay on
        // p41 as Unavailable instead of following the new process or assuming an exit.
        var reused = source with { Processes = [replacement] };
        var reusedResult = Build(processRequest, reused);
        Expect(reusedResult.Spectate.State == "Unavailable" &&
            reusedResult.Spectate.Instances.Single().Key == p41.Key,
            "exact lifetime never follows reused PID or infers exit from missing observation");
        var exited = Build(processRequest, source with { Processes = [p41 with { ExitedUtc = now }] });
        Expect(exited.Spectate.State == "Exited" &&
            exited.Spectate.Metrics.CpuPercent == 2,
            "observed exit retains last live summary");
        // The source is now empty, yet the state is expected to stay Exited because the previous
        // call recorded the exit.
        var retained = Build(processRequest, zeroInstances);
        Expect(retained.Spectate.State == "Exited",
            "terminal summary survives source retention pruning");
        // The search text matches nothing, but the watched target and the inspected item are
        // expected to stay in place with a hidden flag.
        var hidden = Build(request with { Query = new() { Text = "never-match" } });
        Expect(hidden.Spectate.HiddenByFilters && hidden.Inspector.HiddenByFilters,
            "filtered targets stay selected and visibly identified as hidden");

        var grouped = Build(request with { SelectedKey = ProcessSceneLayout.GroupKey(p41) });
        Expect(grouped.Inspector.RelatedProcesses.Length == 2,
            "source-based group inspection returns all same-executable instances");
        var connection = Build(request with { SelectedKey = "endpoint:" + NetworkSceneLayout.EndpointKey(flowA) });
        Expect(connection.Inspector.Connections.Length == 2,
            "grouped endpoint inspection includes every contributing flow");
        // The disk snapshot is cut down to the root alone and the page holds items 1 to 20, so
        // item 800 is only reachable through the prepared selection passed after the page.
        var file = projector.Build(request with { SelectedKey = InvestigationProjector.FileKey(disk, generated[^1]) },
            1, disk with { Entries = [rootEntry] }, source, network, io, [], page, generated[^1], now);
        Expect(file.Inspector.File?.Id == generated[^1].Id,
            "prepared indexed selection can inspect a file outside current scene and result page");
        // TrafficAvailable is true but the only flow has invalid rates, so the receive rate is
        // expected to be null rather than 0.
        var unavailableResult = projector.Build(request, 1, disk, source,
            network with { Flows = [flowA with { RatesValid = false }], TrafficAvailable = true },
            io, [], page, null, now);
        Expect(!unavailableResult.Spectate.Metrics.ReceiveBytesPerSecond.HasValue,
            "fully invalid endpoint rates remain unavailable rather than zero");
        // 160 builds at 250 ms steps cover 0 to 39.75 seconds; at one sample every 250 ms, 120
        // entries span the expected thirty-second window.
        for (var i = 0; i < 160; i++) Build(request, null, now.AddMilliseconds(250 * i));
        Expect(Build(request, null, now.AddSeconds(40)).Spectate.History.Length <= 120,
            "spectate history stays bounded to thirty seconds");
        // At now plus 40 seconds every sample is 40 seconds old, so the newest history point is
        // expected to carry a null CPU value.
        Expect(Build(request, null, now.AddSeconds(40)).Spectate.History.Last().Metrics.CpuPercent is null,
            "stale observations create a graph gap rather than live activity");
        // 16384 filler processes plus p41 at the very end form 16385 records, so p41 sits last
        // where a bounded preparation would cut it off unless the watched lifetime is kept.
        var boundedResults = Enumerable.Range(0, 16384)
            .Select(Filler).Append(p41).ToArray();
        var bounded = Build(processRequest, source with { Processes = boundedResults });
        Expect(bounded.SourceResultsLimited && bounded.Spectate.Instances.Single().Key == p41.Key,
            "selected exact lifetime survives the bounded preparation limit");
        Expect(bounded.Spectate.Metrics.Partial,
            "source truncation is explicit in aggregate coverage");
        var programOrder = Build(processRequest with
        {
            ProcessSortField = FilterField.Pid,
            PageSize = 20
        }, source with { Processes = boundedResults });
        var programSecond = Build(processRequest with
        {
            ProcessSortField = FilterField.Pid,
            PageSize = 20,
            ProcessOffset = 20
        }, source with { Processes = boundedResults });
        // Only the file sort fields differ from programOrder, so an identical PID sequence shows
        // the process list keeps its own sort.
        var fileSorted = Build(processRequest with
        {
            SortField = FilterField.Size,
            Descending = true,
            ProcessSortField = FilterField.Pid,
            PageSize = 20
        }, source with { Processes = boundedResults });
        Expect(fileSorted.Processes.Select(process => process.Pid)
            .SequenceEqual(programOrder.Processes.Select(process => process.Pid)),
            "the program list keeps its own sort when the file list's sort changes");
        var programDescending = Build(processRequest with
        {
            ProcessSortField = FilterField.Pid,
            ProcessDescending = true,
            PageSize = 20
        }, source with { Processes = boundedResults });
        // The descending page is compared against a copy of itself sorted high to low, so the
        // order is checked without hard-coding PIDs.
        Expect(programDescending.Processes.Select(process => process.Pid)
            .SequenceEqual(programDescending.Processes.Select(process => process.Pid).OrderByDescending(p => p)),
            "programs sort by PID, highest first");
        Expect(programOrder.Processes.Length == 20 && programSecond.Processes.Length == 20 &&
            !programOrder.Processes.Select(p => p.Key).Intersect(programSecond.Processes.Select(p => p.Key)).Any(),
            "process pages cover bounded source results without duplication");

        // 50000 copies of flowB come before flowA, which is appended last, so the watched flow
        // lies beyond any ordinary bound.
        var manyFlows = Enumerable.Range(0, 50000).Select(Bulk).Append(flowA).ToArray();
        var limited = projector.Build(processRequest, 1, disk, source, network with { Flows = manyFlows },
            io, [], page, null, now);
        Expect(limited.Spectate.Connections.Any(Watched),
            "watched flows are prioritized even beyond the ordinary source bound");
        // Offset 200 with page size 200 is expected to return a full page that shares no key with
        // the first page, even though every bulk flow has the same sort values.
        var connectionPage = projector.Build(processRequest with { PageSize = 200, ConnectionOffset = 200 }, 1, disk, source,
            network with { Flows = manyFlows }, io, [], page, null, now);
        Expect(connectionPage.Connections.Length == 200 &&
            !connectionPage.Connections.Select(f => f.Key).Intersect(limited.Connections.Select(f => f.Key)).Any(),
            "connection pages remain stable with shared sort keys");
        // Each input is out of range: -1 is expected to clamp to 0, int.MaxValue to 100,000,000,
        // and a page size of 9000 to 500.
        var clamped = new InvestigationRequest { ProcessOffset = -1, ConnectionOffset = int.MaxValue,
            PageSize = 9000 }.Normalize();
        Expect(clamped.ProcessOffset == 0 && clamped.ConnectionOffset == 100_000_000 && clamped.PageSize == 500,
            "paging inputs are bounded before preparation");

        var settings = new UserSettings
        {
            Investigation = new()
            {
                Query = Q(FilterDomain.Files, FilterField.Extension, FilterOperator.Equals, ".bin"),
                Spectate = target,
                SavedFilters = [new("Binaries", new() { Domain = FilterDomain.Files, Text = ".bin" })],
                SortField = FilterField.Size,
                Descending = true
            },
            ReduceMotion = true,
            Workspaces =
            [
                SavedTab("First"),
                SavedTab("Second")
            ],
            LastFolder = root,
            RecentFolders = [root, .. Enumerable.Range(0, 20).Select(i => Path.Combine(owned, "recent-" + i))]
        };
        settings.Save(owned);
        var restored = UserSettings.Load(owned);
        Expect(restored.ReduceMotion && restored.Investigation.Spectate == target &&
            restored.Investigation.SavedFilters.Length == 1,
            "new preferences persist additively");
        // Only the first tab is given a watch target and query, so the second tab is expected to
        // come back with neither after save and load.
        restored.Workspaces[0].Context.Spectate = target;
        restored.Workspaces[0].Context.Query = settings.Investigation.Query;
        restored.Save(owned);
        restored = UserSettings.Load(owned);
        Expect(restored.Workspaces[0].Context.Spectate == target && restored.Workspaces[0].Context.Query.IsActive &&
            restored.Workspaces[1].Context.Spectate is null && !restored.Workspaces[1].Context.Query.IsActive,
            "each tab keeps its own search and watched app across a save and load");
        Expect(restored.RecentFolders.Length == 12 && restored.RecentFolders[0] == root,
            "recent roots remain bounded and retain the successful current root first");
        // A separate folder holds settings whose last folder is root but whose recent list omits
        // it, checking that loading does not put root back.
        var roaming = Directory.CreateDirectory(Path.Combine(owned, "forgotten-recent")).FullName;
        new UserSettings { LastFolder = root, RecentFolders = [Path.Combine(owned, "recent-0")] }.Save(roaming);
        Expect(UserSettings.Load(roaming).RecentFolders.SequenceEqual([Path.Combine(owned, "recent-0")]),
            "a current root removed from the recent list is not added back on load");
        Expect(restored.Investigation.SortField == FilterField.Size && restored.Investigation.Descending,
            "ordinary table sorting survives settings restoration");
        // The copy is taken before the original's filter value is changed; it is expected to keep
        // ".bin", showing the two do not share the filter arrays.
        var background = settings.Copy();
        settings.Investigation.Query.Clauses[0].Values[0] = "changed";
        Expect(background.Investigation.Query.Clauses[0].Values[0] == ".bin",
            "background settings snapshots own their filter arrays");
        // The raw string literal writes a version-2 file with an empty last folder and no
        // investigation section, standing in for settings saved before these preferences existed.
        System.IO.File.WriteAllText(Path.Combine(owned, "settings.json"), """{"Version":2,"LastFolder":""}""");
        Expect(!UserSettings.Load(owned).Investigation.Query.IsActive,
            "older settings start without an unintended filter");
        Console.WriteLine($"Investigation checks passed: {checks}.");

        // The helper copies the owner's key, PID, name and path, so flows are attributed to the
        // given process; rx sets the receive rate, and the final true marks the rates as valid.
        NetworkFlow Flow(string key, ProcessEntity owner, double rx = 10)
            => new(key, owner.Key, owner.Pid, owner.Name, owner.ExecutablePath, "TCP", "127.0.0.1", 5000,
                "192.0.2.1", 443, "Established", now, now, 10, 20, 5, rx, true);
        // Unless overridden, every call reuses the shared disk, network, I/O and page fixtures,
        // the default process snapshot and the fixed timestamp, all through the one stateful
        // projector.
        InvestigationSnapshot Build(InvestigationRequest request, ProcessSnapshot? processes = null,
            DateTime? observed = null) => projector.Build(request, 1, disk, processes ?? source, network,
                io, [], page, null, observed ?? now);
        // Fillers copy the process from the other folder, so they never match the application
        // target; their PIDs start at 1000, clear of 41 to 44.
        ProcessEntity Filler(int i) => other with { Key = "filler:" + i, Pid = 1000 + i };
        // Bulk flows copy flowB with only the key changed, so they all share the same sort values
        // and are told apart by key alone.
        NetworkFlow Bulk(int i) => flowB with { Key = "bulk-flow:" + i };
        bool Watched(NetworkFlow flow) => flow.Key == flowA.Key;
    }

    /// <summary>
    /// The tab is built by the workspace layout and then given a fixed name with automatic naming
    /// turned off.
    /// </summary>
    private static WorkspaceTab SavedTab(string name)
    {
        var tab = WorkspaceLayout.CreateTab("Activity");
        tab.Name = name;
        tab.AutoName = false;
        return tab;
    }
    /// <summary>
    /// Q builds a query in the given domain holding one clause; all values passed go into that
    /// single clause, where the tests expect them to combine with OR.
    /// </summary>
    private static FilterQuery Q(FilterDomain domain, FilterField field, FilterOperator op, params string[] values)
        => new() { Domain = domain, Clauses = [new(field, op, values)] };
}
