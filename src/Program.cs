/*
 * Routes a command-line launch to a console tool, a test or benchmark run, a background host, or
 * the normal windowed program, and returns the process exit code. Flags matched on the first
 * argument are checked first, before request parsing and before the runtime data folder exists.
 * The remaining flags may appear anywhere in the argument list. They run inside one try block
 * whose catch appends to last-error.txt in that folder. DefaultRuntime picks the data folder and
 * sets DevelopmentLayout as a side effect, and WaitForInstaller holds the windowed start until an
 * installer's mutex is free or sixty seconds pass.
 */
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Static entry class; its only shared state is DevelopmentLayout, which DefaultRuntime sets and
/// never clears.
/// </summary>
static class Program
{
    // True only when running from this project's folder tree.
    public static bool DevelopmentLayout { get; private set; }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs, the clipboard
    /// and drag and drop, so the attribute must stay on Main.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // These first-argument checks return before ApplicationRequest parsing, the isolation
        // guards and runtime folder creation, so none of them create the data folder.
        if (args.Length != 0 && args[0] == "--version")
        {
        Console.WriteLine(AppVersion.Informational);
        return 0;
        }
        if (args.Length != 0 && args[0] == "--shell-menu-host")
        return ShellMenuHost.Run();
        // At least three arguments are required; args[2..] passes everything after the second
        // argument to the dump, possibly as a single element.
        if (args.Length >= 3 && args[0] == "--shell-menu-dump")
        return ShellMenuTests.Dump(args[1], args[2..]);
        if (args.Length != 0 && args[0] == "--remove-windows-integration")
        {
        // DefaultRuntime sets DevelopmentLayout, by which RemoveCurrent leaves a development copy alone.
        DefaultRuntime();
        // Main returns whatever exit code the removal produces.
        return WindowsIntegration.RunRemove(args);
        }
        if (args.Length != 0 && args[0] == "--windows-integration-native")
        return WindowsIntegrationTests.Native(args);
        if (args.Length != 0 && args[0] == "--apply-update")
        return UpdateInstaller.Run(args);
        // Prefix matching sends every first argument beginning with "--release-" or "--license-"
        // to its tool, which then reads the exact subcommand itself.
        if (args.Length != 0 && args[0].StartsWith("--release-", StringComparison.Ordinal))
        return ReleaseTool.Run(args);
        if (args.Length != 0 && args[0].StartsWith("--license-", StringComparison.Ordinal))
        return LicenseTool.Run(args);
        if (args.Length != 0 && args[0] == "--service")
        return IndexServiceHost.Run();
        if (args.Length != 0 && args[0] == "--tray")
        return IndexTray.Run();
        if (args.Length >= 4 && args[0] == "--geo-build")
        {
        // The fifth argument is optional and defaults to the source label passed here; the build
        // result is printed as is.
        Console.WriteLine(IpPlaces.Build(args[1], args[2], args[3], args.Length > 4 ? args[4] : "DB-IP Lite"));
        return 0;
        }
        if (args.Length >= 3 && args[0] == "--world-build")
        {
        Console.WriteLine(WorldShapes.Build(args[1], args[2],
            args.Length > 3 ? args[3] : "Natural Earth 1:110m"));
        return 0;
        }
        if (args.Length >= 3 && args[0] == "--geo-lookup")
        {
        // The measured time covers only IpPlaces.Load. GetTotalMemory(true) forces a collection
        // first, and dividing by 1048576 gives whole mebibytes.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var places = IpPlaces.Load(args[1]);
        Console.WriteLine($"{places.Source}: loaded in {clock.ElapsedMilliseconds} ms, " +
            $"{GC.GetTotalMemory(true) / 1048576} MB managed");
        foreach (var address in args.Skip(2))
            Console.WriteLine(address + " → " + (places.Lookup(address)?.ToString() ?? "not an address"));
        return 0;
        }
        // Uses BRARIVO_RUNTIME when it is set and otherwise calls DefaultRuntime, which may set
        // DevelopmentLayout; this path does not create the folder.
        if (args.Length != 0 && args[0] == "--mcp")
        return McpServer.Run(Environment.GetEnvironmentVariable("BRARIVO_RUNTIME") ?? DefaultRuntime());
        if (args.Length != 0 && args[0] == "--service-install")
        return IndexServiceSetup.Install(args);
        if (args.Length != 0 && args[0] == "--service-remove")
        return IndexServiceSetup.Remove(args);
        if (args.Length != 0 && args[0] == "--service-restart")
        return IndexServiceSetup.RestartAfterStop();
        if (args.Length != 0 && args[0] == "--delete-data")
        {
        // Initialize must run before any form or message box exists, so it comes before RunDelete.
        ApplicationConfiguration.Initialize();
        return DataFolder.RunDelete(args);
        }

        // TryParse runs only after every early flag above has had its chance. Its return value is
        // kept in parsed and decides at the end whether ApplicationHost.Run receives the request.
        var parsed = ApplicationRequest.TryParse(args, out var request, out var answer);
        if (answer != null)
        {
        // No window has been created yet, so the normal dialog is safe.
        ApplicationConfiguration.Initialize();
        MessageBox.Show(answer, "BrariVo",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // Exit code 2 marks an invocation that was answered or refused without doing any work,
        // here and in the two guards below.
        return 2;
        }

        // The null-coalescing operator falls back only when the variable is absent, so
        // DefaultRuntime is skipped, and DevelopmentLayout stays unset, whenever BRARIVO_RUNTIME
        // is present.
        var runtime = Environment.GetEnvironmentVariable("BRARIVO_RUNTIME") ?? DefaultRuntime();
        // Paths are compared after normalising, ignoring case, so a BRARIVO_RUNTIME that names the
        // default folder with different capitals still counts as the default and is refused. The
        // guard also refuses when the isolation flag is not exactly "1" or when either variable is
        // blank.
        if (args.Contains("--workspace-mcp-exercise")
        && (Environment.GetEnvironmentVariable("BRARIVO_ISOLATED_APP") != "1"
            || string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARIVO_RUNTIME"))
            || string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARIVO_MCP_PIPE"))
            || Paths.Normalize(runtime).Equals(
            Paths.Normalize(DefaultRuntime()), StringComparison.OrdinalIgnoreCase)))
        {
        Console.Error.WriteLine(
            "The workspace MCP exercise requires an isolated app, runtime and pipe.");
        return 2;
        }
        if ((args.Contains("--sheet-only") || args.Contains("--files-keys-only"))
        && (!args.Contains("--multiwindow-exercise") || !args.Contains("--no-elevation")
            || Environment.GetEnvironmentVariable("BRARIVO_ISOLATED_APP") != "1"
            || string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARIVO_RUNTIME"))
            || !Directory.Exists(Environment.GetEnvironmentVariable("BRARIVO_RUNTIME"))
            || string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("BRARIVO_MCP_PIPE"))
            || Paths.Normalize(runtime).Equals(
            Paths.Normalize(DefaultRuntime()), StringComparison.OrdinalIgnoreCase)))
        {
        Console.Error.WriteLine(
            "The picture sheet and the Files keys exercise need " +
            "--multiwindow-exercise --no-elevation and --sheet-only or " +
            "--files-keys-only, BRARIVO_ISOLATED_APP=1, BRARIVO_MCP_PIPE set and " +
            "BRARIVO_RUNTIME set to an existing folder that is not the installed " +
            "copy's data folder. Nothing was changed.");
        return 2;
        }
        // The folder is created before the try block because its catch writes last-error.txt
        // inside it.
        Directory.CreateDirectory(runtime);

        try
        {
        // Each test flag returns 0 as soon as its group finishes. A failing test throws into the
        // catch below, which logs the exception and returns 1, so the exit code carries the
        // result.
        if (args.Contains("--windows-integration-tests"))
        {
        WindowsIntegrationTests.Run();
        return 0;
        }
        if (args.Contains("--folder-activation-tests"))
        {
        FolderActivationTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--places-tests"))
        {
        SystemPlacesTests.Run(runtime);
        RecycleBinProviderTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--file-operation-tests"))
        {
        FileOperationTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--file-history-outcome-tests"))
        {
        FileHistoryOutcomeTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--recycle-provider-native"))
        {
        RecycleBinProviderTests.Native(runtime);
        return 0;
        }
        if (args.Contains("--exploration-tests"))
        {
        ExplorationLayoutTests.Run();
        TreeVLayoutTests.Run();
        SceneRegionShapeTests.Run();
        FollowFileTests.Run();
        // The async suite is waited on synchronously; GetResult rethrows its first exception as is
        // instead of wrapping it in an AggregateException.
        ExplorationSessionTests.RunAsync(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--indicator-tests"))
        {
        UiScaleTests.Run();
        ScreenSpaceSettingsTests.Run(runtime);
        MapTextTests.Run();
        ScreenIndicatorPackingTests.Run();
        ScreenSpaceIndicatorTests.Run();
        SceneTests.Run();
        return 0;
        }
        if (args.Contains("--ui-scale-tests"))
        {
        UiScaleTests.Run();
        // The boolean tells the keyboard navigation tests whether the extra flag was given; the
        // self-test run passes false.
        FilesKeyboardNavTests.Run(args.Contains("--without-fix"));
        return 0;
        }
        if (args.Contains("--process-motion-tests"))
        {
        ProcessMotionTests.Run();
        SceneTests.Run();
        SceneDisplayFilterTests.Run();
        SceneSemanticsTests.Run();
        return 0;
        }
        if (args.Contains("--event-highlight-tests"))
        {
        EventHighlightSettingsTests.Run(runtime);
        ActivitySceneTests.Run();
        SceneDisplayFilterTests.Run();
        return 0;
        }
        if (args.Contains("--investigation-tests"))
        {
        ItemCommandFiltersTests.Run();
        InstrumentNavigationTests.Run(runtime);
        InvestigationTests.Run(runtime);
        ActivityReferenceTests.Run(runtime);
        SceneDisplayFilterTests.Run();
        TabInteractionTests.Run();
        WorkspaceLayoutTests.Run(runtime);
        SharedValueTests.Run();
        ConnectedTests.Run();
        LensTests.Run();
        InstrumentProjectorTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--instrument-tests") ||
        args.Contains("--self-test"))
        PerCoreTests.Run();
        if (args.Contains("--instrument-tests"))
        {
        TabInteractionTests.Run();
        WorkspaceLayoutTests.Run(runtime);
        ProgramFoldsTests.Run(runtime);
        ProgramsTabTests.Run();
        SharedValueTests.Run();
        ConnectedTests.Run();
        LensTests.Run();
        InstrumentProjectorTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--architecture-tests"))
        {
        DiskSourcePoolTests.RunAsync(runtime).GetAwaiter().GetResult();
        ArchitectureTests.RunAsync(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--workspace-tests"))
        {
        TabInteractionTests.Run();
        NewWindowTabTests.RunAsync(runtime).GetAwaiter().GetResult();
        WindowSessionTests.Run(runtime);
        WorkspaceHotkeyTests.Run();
        LauncherListTests.Run(runtime);
        LauncherModelTests.Run();
        SharedApplicationSessionTests.RunAsync(runtime).GetAwaiter().GetResult();
        DiskSourcePoolTests.RunAsync(runtime).GetAwaiter().GetResult();
        WorkspaceTests.RunAsync(runtime).GetAwaiter().GetResult();
        CollectorDemandTests.RunAsync(runtime).GetAwaiter().GetResult();
        FileActivityCoverageTests.RunAsync(runtime).GetAwaiter().GetResult();
        CameraTests.Run();
        return 0;
        }
        // Helper invocations are recognised only after all the test flags above, so a test flag in
        // the same arguments takes precedence.
        if (ProcessHelper.IsHelperArgs(args))
        {
        ProcessHelper.RunAsync(args).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Length == 2 && args[0] == "--fileio-fixture")
        {
        FileIoTests.RunFixtureAsync(args[1]).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--fileio-live-test"))
        {
        FileIoTests.RunLiveAsync(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--metrics-live-test"))
        {
        ProcessMetricsTests.RunLiveAsync(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--activity-tests"))
        {
        FilesystemObservationTests.RunAsync(runtime).GetAwaiter().GetResult();
        ProcessMetricsTests.Run(runtime);
        FileIoTests.RunAsync(runtime).GetAwaiter().GetResult();
        ActivitySceneTests.Run();
        FoundationTests.RunAsync(runtime).GetAwaiter().GetResult();
        ScanScopeTests.RunAsync(runtime).GetAwaiter().GetResult();
        // The result file is written only when every suite in this group returned without
        // throwing, so its presence alone shows a full pass.
        File.WriteAllText(Path.Combine(runtime, "activity-test-result.json"),
            JsonSerializer.Serialize(new { Passed = true, Finished = DateTime.UtcNow }));
        return 0;
        }
        if (args.Contains("--network-live-test"))
        {
        NetworkTests.RunLiveAsync(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--storage-benchmark"))
        {
        DiskBenchmarks.Run(runtime);
        return 0;
        }
        // The benchmark path must follow the flag. With "--scan-benchmark D:\ --twice" the scan
        // gets D:\ and a count of 2; if the flag is the last argument, nothing matches here and
        // the checks continue.
        var scanIndex = Array.IndexOf(args, "--scan-benchmark");
        if (scanIndex >= 0 && scanIndex + 1 < args.Length)
        {
        ScanBenchmark.RunAsync(runtime, args[scanIndex + 1],
            args.Contains("--twice") ? 2 : 1, args.Contains("--fed"),
            args.Contains("--no-feed"), args.Contains("--with-views"))
            .GetAwaiter().GetResult();
        return 0;
        }
        // Returns the listing check's own exit code, and --verify may appear anywhere after the
        // folder argument.
        if (args.Length >= 2 && args[0] == "--index-list")
        return ServiceListingCheck.RunAsync(args[1], args.Contains("--verify")).GetAwaiter().GetResult();
        if (args.Contains("--scene-tests"))
        {
        SceneTests.Run();
        return 0;
        }
        if (args.Contains("--presentation-tests"))
        {
        FontTests.Run();
        RendererTests.Run();
        SceneRegionShapeTests.Run();
        FollowFileTests.Run();
        ProcessMotionTests.Run();
        SceneTests.Run();
        CameraTests.Run();
        SceneSemanticsTests.Run();
        ActivitySceneTests.Run();
        UiTests.Run();
        FramePacerTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--network-tests"))
        {
        NetworkTests.RunAsync(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--update-tests"))
        {
        UpdateTests.RunAsync(runtime).GetAwaiter().GetResult();
        PrivacyTests.Run(runtime);
        LicenseTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--shell-tests"))
        {
        ShellActionTests.Run(runtime);
        ShellMenuTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--polish-tests"))
        {
        InfrastructurePolishTests.Run(runtime);
        ItemPolishTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--search-syntax-tests"))
        {
        SearchSyntaxTests.Run(runtime);
        AddressSearchTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--address-search-tests"))
        {
        AddressSearchTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--search-trust-tests"))
        {
        SearchSyntaxTests.Run(runtime);
        AddressSearchTests.Run(runtime);
        SearchProtocolTests.Run(runtime);
        SearchOrderConcurrencyTests.Run();
        SearchExecutionTests.Run(runtime);
        BroadSearchTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--saved-search-tests"))
        {
        SavedSearchTests.Run(runtime);
        SavedSearchModelTests.Run(runtime);
        SavedSearchSaveTests.Run(runtime);
        NameIndexFreshnessTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--index-tests"))
        {
        IndexServiceTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--machine-tests"))
        {
        MachineTests.Run(runtime);
        GraphTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--workspace-definition-tests"))
        {
        WorkspaceDefinitionTests.Run();
        WorkspaceDefinitionTests.HandlerChecks(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--mcp-tests"))
        {
        McpTests.RunAsync(runtime).GetAwaiter().GetResult();
        McpQueriesTests.Run(runtime);
        McpControlTests.RunAsync(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--recipe-tests"))
        {
        RecipeTests.RunAsync(runtime).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Length == 2 && args[0] == "--recipe-scan-benchmark")
        {
        // int.Parse throws on a non-number. The catch then logs it, and since this flag is in the
        // silent list, the process returns 1 without a dialog.
        RecipeScanBenchmark.RunAsync(runtime, int.Parse(args[1])).GetAwaiter().GetResult();
        return 0;
        }
        if (args.Contains("--places-tests"))
        {
        IpPlacesTests.Run(runtime);
        WorldShapesTests.Run(runtime);
        PlaceHistoryTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--files-tests"))
        {
        FilesPanelTests.Run(runtime);
        FolderSizesTests.Run(runtime);
        FileUndoTests.Run(runtime);
        return 0;
        }
        if (args.Contains("--scan-tests"))
        {
        FolderReaderTests.Run(runtime);
        VolumeFeedTests.Run(runtime);
        return 0;
        }
        if (args.Length >= 1 && args[0] == "--index-update")
        {
        // The channel defaults to "stable". A null reply means the service did not answer, and the
        // service state is printed instead.
        var reply = IndexClient.Update(args.Length > 1 ? args[1] : "stable", 1500);
        Console.WriteLine(reply == null
            ? $"No answer (service {IndexClient.State(out _)})."
            : "Asked; version " + reply.Version + ", " + reply.State);
        // Polls up to 150 times, two seconds apart, about five minutes in all. Success needs a
        // different version than the one reported when asked, together with the state "live"; a
        // null first reply skips the loop and returns 1.
        for (int waited = 0; waited < 150 && reply != null; waited++)
        {
        Thread.Sleep(2000);
        var status = IndexClient.Status(3000);
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} service {IndexClient.State(out _)}" +
            (status == null ? "" : ", version " + status.Version + ", " + status.State));
        if (status != null && status.Version != reply.Version && status.State == "live")
            return 0;
        }
        return 1;
        }
        if (args.Length == 2 && args[0] == "--index-find")
        {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The stopwatch covers only the Find call, so the printed milliseconds include the round
        // trip to the service.
        var reply = IndexClient.Find(args[1], 20, 5000);
        var millis = clock.ElapsedMilliseconds;
        if (reply == null)
        {
            Console.WriteLine($"No answer (service {IndexClient.State(out _)}).");
            return 1;
        }
        foreach (var drive in reply.Drives)
            Console.WriteLine($"{drive.Root} {drive.Files:N0} names, {drive.Changes:N0} changes, {drive.State}");
        // A trailing "+" marks a capped total, meaning the real match count is at least that
        // number.
        Console.WriteLine($"\"{args[1]}\": {reply.Total:N0}{(reply.Capped ? "+" : "")} matches in {millis} ms, version {reply.Version}");
        // At most eight hits are printed: directories end in a backslash, and files show their
        // size in bytes.
        foreach (var hit in reply.Hits.Take(8))
            Console.WriteLine("  " + hit.Path + (hit.Directory ? "\\" : $" ({hit.Bytes:N0} B)"));
        return 0;
        }
        if (args.Length >= 2 && args[0] == "--search-probe")
        return SearchProbe.Run(runtime, args[1], args.Length > 2 ? args[2] : "modified");
        if (args.Contains("--real-search-benchmark"))
        {
        RealSearchBenchmark.Run(runtime);
        return 0;
        }
        if (args.Contains("--search-trust-benchmark"))
        {
        SearchTrustBenchmark.Run(runtime, null);
        return 0;
        }
        var savedIndex = Array.IndexOf(args, "--saved-search-benchmark");
        if (savedIndex >= 0)
        {
        // The argument after the flag is passed without checking, so another flag there is passed
        // as is; when the flag comes last, null is passed.
        SavedSearchBenchmark.Run(runtime, savedIndex + 1 < args.Length ? args[savedIndex + 1] : null);
        return 0;
        }
        var fastIndex = Array.IndexOf(args, "--fast-search-benchmark");
        if (fastIndex >= 0)
        {
        // A missing or non-integer count falls back to 3,000,000. "--fast-search-benchmark 50000"
        // runs 50000 files, while "--fast-search-benchmark --x" runs the default.
        var files = fastIndex + 1 < args.Length &&
        int.TryParse(args[fastIndex + 1], out var number) ? number : 3000000;
        FastSearchBenchmark.Run(runtime, files);
        return 0;
        }

        // These two variants are tested before the plain churn benchmark because all three contain
        // the same flag; when both --real and --drives are given, --real wins.
        if (args.Contains("--search-churn-benchmark") && args.Contains("--real"))
        {
        var where = runtime;
        // The journal is on unless --no-journal is given. --typed sets gui, and --only takes a
        // comma-separated list, empty when the flag or its value is missing.
        var gpu = !args.Contains("--no-journal");
        var gui = args.Contains("--typed");
        var onlyIndex = Array.IndexOf(args, "--only");
        var only = onlyIndex >= 0 && onlyIndex + 1 < args.Length
        ? args[onlyIndex + 1].Split(',') : Array.Empty<string>();
        SearchRealShapeBenchmark.Run(where, gpu, gui, only);
        return 0;
        }
        if (args.Contains("--search-churn-benchmark") && args.Contains("--drives"))
        {
        var where = runtime;
        var journal = Array.IndexOf(args, "--journal");
        // The journal churn is clamped to 0 through 100000: "--journal 250000" gives 100000,
        // "--journal -5" gives 0, and a missing or unparsable value gives 0.
        SearchDrivesBenchmark.Run(where,
        journal >= 0 && journal + 1 < args.Length && int.TryParse(args[journal + 1], out var churn)
        ? Math.Clamp(churn, 0, 100000) : 0,
        args.Contains("--at-cap"));
        return 0;
        }
        var churnIndex = Array.IndexOf(args, "--search-churn-benchmark");
        if (churnIndex >= 0)
        {
        // The optional count must directly follow the flag; otherwise it defaults to 1,200,000. If
        // a flag such as --journal follows directly, it fails to parse and the default is used.
        var files = churnIndex + 1 < args.Length &&
        int.TryParse(args[churnIndex + 1], out var explicitCount) ? explicitCount : 1200000;
        var where = runtime;
        var count = files;
        var costsOnly = args.Contains("--costs-only");
        var matchingChurn = !args.Contains("--no-matching-churn");
        var churnOnly = args.Contains("--churn-only");
        var journal = Array.IndexOf(args, "--journal");
        SearchChurnBenchmark.Run(where, count, costsOnly, matchingChurn, churnOnly, journal >= 0 && journal + 1 < args.Length
        && int.TryParse(args[journal + 1], out var churn) ? Math.Clamp(churn, 0, 100000) : 0);
        return 0;
        }

        if (args.Contains("--search-bench"))
        {
        // The memory figures before and after come from forced collections, so the difference
        // approximates what the loaded index holds.
        var before = GC.GetTotalMemory(true);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var index = new NameIndex(runtime);
        // The first Find includes loading the index, so its time is reported as load time. The
        // later queries in the loop measure search on an already loaded index.
        var first = index.Find("a", CancellationToken.None, true);
        var load = clock.ElapsedMilliseconds;
        var after = GC.GetTotalMemory(true);
        // The bytes-per-name figure is guarded against zero entries, so an empty index prints 0
        // and does not divide by zero.
        Console.WriteLine($"{first.State}; load {load} ms; about {(after - before) / 1048576.0:0} MiB held " +
            $"({(first.Entries > 0 ? (double)(after - before) / first.Entries : 0):0} bytes a name)");
        foreach (var term in new[] { "e", "report", "config json", "zzzq" })
        {
            clock.Restart();
            var result = index.Find(term, CancellationToken.None, true);
            Console.WriteLine($"\"{term}\": {result.Total:N0}{(result.TotalCapped ? "+" : "")} matches in {clock.Elapsed.TotalMilliseconds:0.0} ms");
        }
        return 0;
        }

        // Runs nearly every suite in one process, in this order, and reaches the result file only
        // if none throws. A failure lands in the catch, is logged, and returns 1 without a dialog
        // because this flag is in the silent list.
        if (args.Contains("--self-test"))
        {
        FolderActivationTests.Run(runtime);
        WindowsIntegrationTests.Run();
        SearchSyntaxTests.Run(runtime);
        AddressSearchTests.Run(runtime);
        SearchProtocolTests.Run(runtime);
        SearchOrderConcurrencyTests.Run();
        SearchExecutionTests.Run(runtime);
        BroadSearchTests.Run(runtime);
        SystemPlacesTests.Run(runtime);
        RecycleBinProviderTests.Run(runtime);
        FileHistoryOutcomeTests.Run(runtime);
        WindowSessionTests.Run(runtime);
        WorkspaceHotkeyTests.Run();
        LauncherListTests.Run(runtime);
        SharedApplicationSessionTests.RunAsync(runtime).GetAwaiter().GetResult();
        NewWindowTabTests.RunAsync(runtime).GetAwaiter().GetResult();
        InfrastructurePolishTests.Run(runtime);
        ItemPolishTests.Run(runtime);
        SavedSearchTests.Run(runtime);
        SavedSearchModelTests.Run(runtime);
        SavedSearchSaveTests.Run(runtime);
        NameIndexFreshnessTests.Run(runtime);
        ExplorationLayoutTests.Run();
        TreeVLayoutTests.Run();
        SceneRegionShapeTests.Run();
        FollowFileTests.Run();
        ExplorationSessionTests.RunAsync(runtime).GetAwaiter().GetResult();
        UiScaleTests.Run();
        FilesKeyboardNavTests.Run(false);
        FontTests.Run();
        RendererTests.Run();
        ScreenSpaceSettingsTests.Run(runtime);
        MapTextTests.Run();
        ScreenIndicatorPackingTests.Run();
        ScreenSpaceIndicatorTests.Run();
        ProcessMotionTests.Run();
        EventHighlightSettingsTests.Run(runtime);
        ItemCommandFiltersTests.Run();
        InstrumentNavigationTests.Run(runtime);
        InvestigationTests.Run(runtime);
        ActivityReferenceTests.Run(runtime);
        SceneDisplayFilterTests.Run();
        TabInteractionTests.Run();
        WorkspaceLayoutTests.Run(runtime);
        ProgramFoldsTests.Run(runtime);
        ProgramsTabTests.Run();
        SharedValueTests.Run();
        ConnectedTests.Run();
        LensTests.Run();
        InstrumentProjectorTests.Run(runtime);
        DiskTests.Run(runtime);
        ProcessMetricsTests.Run(runtime);
        FileIoTests.RunAsync(runtime).GetAwaiter().GetResult();
        ActivitySceneTests.Run();
        SceneTests.Run();
        CameraTests.Run();
        ScanScopeTests.RunAsync(runtime).GetAwaiter().GetResult();
        FoundationTests.RunAsync(runtime).GetAwaiter().GetResult();
        NetworkTests.RunAsync(runtime).GetAwaiter().GetResult();
        UiTests.Run();
        FramePacerTests.Run(runtime);
        DiskSourcePoolTests.RunAsync(runtime).GetAwaiter().GetResult();
        WorkspaceTests.RunAsync(runtime).GetAwaiter().GetResult();
        CollectorDemandTests.RunAsync(runtime).GetAwaiter().GetResult();
        FileActivityCoverageTests.RunAsync(runtime).GetAwaiter().GetResult();
        ArchitectureTests.RunAsync(runtime).GetAwaiter().GetResult();
        UpdateTests.RunAsync(runtime).GetAwaiter().GetResult();
        PrivacyTests.Run(runtime);
        LicenseTests.Run(runtime);
        ShellActionTests.Run(runtime);
        ShellMenuTests.Run(runtime);
        IndexServiceTests.Run(runtime);
        FilesPanelTests.Run(runtime);
        McpTests.RunAsync(runtime).GetAwaiter().GetResult();
        McpQueriesTests.Run(runtime);
        McpControlTests.RunAsync(runtime).GetAwaiter().GetResult();
        IpPlacesTests.Run(runtime);
        WorldShapesTests.Run(runtime);
        PlaceHistoryTests.Run(runtime);
        FolderSizesTests.Run(runtime);
        FileUndoTests.Run(runtime);
        FolderReaderTests.Run(runtime);
        VolumeFeedTests.Run(runtime);
        MachineTests.Run(runtime);
        GraphTests.Run(runtime);
        RecipeTests.RunAsync(runtime).GetAwaiter().GetResult();
        WorkspaceDefinitionTests.Run();
        WorkspaceDefinitionTests.HandlerChecks(runtime).GetAwaiter().GetResult();
        File.WriteAllText(Path.Combine(runtime, "self-test-result.json"),
        JsonSerializer.Serialize(new
        {
        Passed = true,
        Finished = DateTime.UtcNow,
        }));
        return 0;
        }

        // When the variable matches this build's version number, startup exits with code 5 before
        // the UI or the installer wait; the windowed path is the only one that reaches this check.
        if (Environment.GetEnvironmentVariable("BRARIVO_TEST_FAIL_VERSION") == AppVersion.Number)
        return 5;
        // Runs before Initialize, so no window exists while it waits up to a minute.
        WaitForInstaller();

        ApplicationConfiguration.Initialize();
        // Must be set before any control is created, or Windows Forms throws. CatchException sends
        // UI-thread exceptions to the application's thread exception handling instead of ending
        // the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // Background-thread failures are appended to last-error.txt, and a failed write is
        // ignored. An error report is recorded only when no argument starts with "--", so plain
        // launches, including ones given only a path, report while tool and test runs do not.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
        try
        {
            File.AppendAllText(Path.Combine(runtime, "last-error.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Unhandled on a background thread: " +
                $"{e.ExceptionObject}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception) { }
        if (!args.Any(a => a.StartsWith("--", StringComparison.Ordinal)))
            ErrorReports.Record(runtime, "background", e.ExceptionObject as Exception);
        };
        // Unobserved task failures are only logged to the file and never produce an error report.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
        try
        {
            File.AppendAllText(Path.Combine(runtime, "last-error.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Unobserved task error: {e.Exception}" +
                $"{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception) { }
        };
        // Shell integration, import and export run in a hidden
        // application object, like live capture, so they never
        // require opening the window.
        if (args.Contains("--multiwindow-exercise")
        || args.Contains("--folder-integration-exercise")
        || args.Contains("--workspace-mcp-exercise"))
        return ApplicationHost.Run(runtime, args);
        // A request that parsed is handed to the hidden host, and its exit code is returned.
        if (parsed)
        return ApplicationHost.Run(runtime, args, request);

        // Application.Run blocks until the main form closes; only then does Main return 0.
        Application.Run(new MainForm(runtime, args));
        return 0;
        }
        catch (Exception exception)
        {
        try
        {
            // The log write has its own try block, so an unwritable folder cannot stop the
            // reporting and dialog logic below.
            File.AppendAllText(Path.Combine(runtime, "last-error.txt"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Fatal: {exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception) { }
        // The silent list holds flags for automated runs with nobody to dismiss a dialog.
        // Membership affects only the dialog; every failure still returns 1.
        var safe = args.Any(a => a is "--self-test" or "--benchmark" or "--exploration-tests"
        or "--storage-benchmark" or "--network-live-test" or "--metrics-live-test" or "--activity-exercise"
        or "--exploration-exercise" or "--smoke" or "--scene-tests" or "--ui-exercise" or "--presentation-tests" or "--network-tests"
        or "--view-exercise" or "--investigation-tests" or "--instrument-exercise" or "--instrument-tests"
        or "--network-exercise" or "--fileio-live-test" or "--scope-exercise" or "--activity-tests"
        or "--fileio-fixture" or "--exercise" or "--event-highlight-exercise" or "--event-highlight-tests" or "--fileio-exercise")
        || args.Contains("--recipe-scan-benchmark")
        // A silent, hidden run depends on nobody
        // reading a dialog that never appears.
        || args.Contains("--workspace-mcp-exercise");
        // As with background failures, an error report is recorded only for launches without any
        // "--" argument.
        if (!args.Any(a => a.StartsWith("--", StringComparison.Ordinal)))
        ErrorReports.Record(runtime, "fatal", exception);
        // The dialog appears only when the run is not silent, no argument ends in "-tests" or
        // "-benchmark", none of the listed names occurs, and the arguments are not helper
        // arguments. A plain launch with no arguments therefore shows the message and returns 1.
        if (!safe && !args.Any(a => a.EndsWith("-tests", StringComparison.Ordinal)
            || a.EndsWith("-benchmark", StringComparison.Ordinal)
            || a is "--index-find" or "--index-list" or "--ui-scale-tests" or "--indicator-tests" or "--workspace-tests" or "--indicator-exercise" or "--architecture-tests"
            or "--process-motion-tests" or "--process-motion-exercise" or "--recovery-exercise" or "--workspace-reopen-exercise" or "--privacy-exercise")
        && !ProcessHelper.IsHelperArgs(args))
            MessageBox.Show(exception.Message, "BrariVo could not start",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
        }
    }

    // The installer is the one file that can replace this program, so never
    // overwrite one that is still running. Waiting here covers the window
    // between the installer closing this process and its mutex going away.
    static void WaitForInstaller()
    {
        // With no such mutex, no installer is running, and startup continues at once.
        if (!Mutex.TryOpenExisting(@"Local\BrariVo.Update", out var installer)) return;
        // The using block disposes the opened handle whether the wait succeeds, times out or
        // throws.
        using (installer)
        {
            try
            {
                // The mutex is only waited on, not held: it is released as soon as it is acquired.
                // If sixty seconds pass without acquiring it, startup goes ahead anyway.
                if (installer.WaitOne(TimeSpan.FromSeconds(60))) installer.ReleaseMutex();
            }
            catch (AbandonedMutexException)
            {
                // An AbandonedMutexException means the wait still acquired the mutex from a
                // process that exited while holding it, so this thread owns it and must release
                // it.
                installer.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Looks for BrariVo.csproj in the program folder and up to five parent folders. If it is found,
    /// data goes in a "runtime" folder beside the project and DevelopmentLayout is set. Otherwise
    /// data goes in a "runtime" folder beside the executable.
    /// </summary>
    static string DefaultRuntime()
    {
        // Development keeps its data beside the sources. Anything else, notably
        // the installed copy, keeps it beside the files.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the program folder plus five parents, six folders in all, and stops early at a
        // drive root where Parent is null. A build folder three levels below the project folder
        // finds BrariVo.csproj at i = 3.
        for (var i = 0; directory != null && i < 6; i++, directory = directory.Parent)
            if (File.Exists(Path.Combine(directory.FullName, "BrariVo.csproj")))
            {
                // Only set to true here and never reset, so one earlier call is enough for later
                // readers to see the development layout.
                DevelopmentLayout = true;
                return Path.Combine(directory.FullName, "runtime");
            }
        // With no project file found, the data stays beside the executable and DevelopmentLayout
        // keeps its current value.
        return Path.Combine(AppContext.BaseDirectory, "runtime");
    }
}
