/*
 * Builds a temporary workspace tab holding five panels over a fixture folder and sends get_panel
 * requests to each through the UI's MCP entry point, passing every outcome to the caller's check
 * callback. The local read helper issues the request, Refused converts an McpRefusal into its
 * message, and Settle pauses a read inside panel preparation so a change can land mid-flight. The
 * steps run in order and share panel state, so each step that alters a panel, the permission level
 * or the active tab puts it back before the next one. The finally block removes the tab, restores
 * the saved settings and clears the preparation hook.
 */
namespace BrariVo;

using System.Text.Json;

/// <summary>
/// Exercises the panel-targeted read action through its route, privacy,
/// change-detection and cancellation handling.
/// </summary>
internal static class McpPanelReadbackTests
{
    internal static async Task RunAsync(SessionController session, CompactUi ui, string fixture, Action<bool, string> check)
    {
        // The active workspace index and MCP level are saved here so the finally block can restore
        // them even if a check throws.
        UserSettings settings = session.Settings;
        int active = settings.ActiveWorkspace;
        McpLevel previousLevel = settings.McpLevel;

        WorkspaceTab tab = WorkspaceLayout.CreateTab("Blank");
        tab.Name = "Background reads";
        tab.Context = new TabContext();

        // Two .txt files and one .png are written, so the *.txt filter leaves a total of 2, and
        // descending order on column 0 puts b.txt before a.txt.
        PanelState files = WorkspaceLayout.Create(PanelKind.Files);
        files.Folder = Path.Combine(fixture, "readback");
        files.Filter = new FilterQuery { Text = "*.txt" };
        files.SortColumn = 0;
        files.SortDescending = true;
        Directory.CreateDirectory(files.Folder);
        File.WriteAllText(Path.Combine(files.Folder, "a.txt"), "a");
        File.WriteAllText(Path.Combine(files.Folder, "b.txt"), "bb");
        File.WriteAllText(Path.Combine(files.Folder, "other.png"), "png");

        PanelState programs = WorkspaceLayout.CreateList(ListMode.Programs);
        // The random GUID suffix ensures no process name matches. FollowTab is off, so any rows
        // must come from this panel's own filter.
        programs.Filter = new FilterQuery { Text = "no-such-process-" + Guid.NewGuid().ToString("N") };
        programs.FollowTab = false;
        programs.ProgramSort = FilterField.Name;
        programs.ProgramSortDescending = false;

        PanelState scan = WorkspaceLayout.Create(PanelKind.Custom);
        // This path is never created, so neither the scan recipe nor the FolderMap panel has any
        // coverage to report.
        string unmapped = Path.Combine(fixture, "unmapped-" + Guid.NewGuid().ToString("N"));
        scan.Recipe = JsonSerializer.Serialize(new
        {
            source = "scan",
            scope = new { kind = "fixed", path = unmapped },
            view = new { table = new { } },
        });
        PanelState map = WorkspaceLayout.Create(PanelKind.FolderMap);
        map.Folder = unmapped;
        PanelState query = WorkspaceLayout.Create(PanelKind.Files);
        query.FilesLocation = FilesLocation.ForQuery(new SearchDefinition(
            "a.txt", Path.Combine(fixture, "inner"), false, SearchKind.Both, SearchDateMode.Any,
            null, null, SearchSort.Name, false));

        // Each panel docks into the centre of the tab's first panel at a 0.5 split. For the first
        // placement that id is null because the tab is still empty.
        foreach (PanelState panel in new[] { files, programs, scan, map, query })
            WorkspaceLayout.Place(tab, panel, tab.Panels.FirstOrDefault()?.Id, DockZone.Center, 0.5f);
        settings.Workspaces.Add(tab);

        // Reads run at See level. Dropping to Read later is expected to revoke access.
        settings.McpLevel = McpLevel.See;
        // These baselines are compared at the end to show that background reads opened no map
        // roots, changed no collector demand and left the selection alone.
        CollectorDemand initialDemand = session.Demand;
        int initialRoots = session.OpenRootCount;
        string selected = ui.ActiveTab.Context.SelectedKey;
        try
        {
            // With limit 1 and descending order the page is [b.txt] while total still counts both
            // matches. Offset 1 below then yields a.txt.
            JsonElement result = await read(files, limit: 1);
            check(result.GetProperty("background").GetBoolean()
                  && result.GetProperty("rows")[0][0].GetString() == "b.txt"
                  && result.GetProperty("total").GetInt32() == 2,
                "background Files uses its own folder, filter, descending order and page size");
            result = await read(files, offset: 1);
            check(result.GetProperty("rows")[0][0].GetString() == "a.txt",
                "background Files pages preserve order");

            result = await read(programs);
            check(result.GetProperty("rows").GetArrayLength() == 0,
                "a background Programs filter does not use the active tab's rows");
            // The filter is cleared and the panel targets this test's own process. First throws if
            // the current snapshot has no live entry for this process.
            programs.Filter = null;
            ProcessEntity self = session.ProcessSnapshot.Processes.First(p => p.Pid == Environment.ProcessId && !p.ExitedUtc.HasValue);
            programs.Target = new SpectateTarget(SpectateKind.Process, self.Key, self.Name);
            result = await read(programs);
            check(result.GetProperty("rows").EnumerateArray().Any(r => r[1].GetInt32() == Environment.ProcessId),
                "an inactive Programs panel resolves its own watched process family from existing snapshots");

            result = await read(scan);
            check(result.GetProperty("state").GetString() == "unavailable"
                  && result.GetProperty("coverage").ValueKind == JsonValueKind.Object,
                "a scan recipe with no coverage reports unavailable without opening a map");
            result = await read(map);
            check(result.GetProperty("state").GetString() == "unavailable"
                  && result.GetProperty("coverage").GetProperty("folder").GetString() == unmapped
                  && result.GetProperty("coverage").GetProperty("phase").ValueKind == JsonValueKind.Null,
                "an unopened map reports its own folder and unknown scan status without scanning");
            result = await read(query);
            check(result.GetProperty("columns")[4].GetString() == "Source"
                  && result.GetProperty("coverage").ValueKind == JsonValueKind.Object
                  && result.GetProperty("rows").EnumerateArray().All(row => row[0].GetString() == "a.txt"),
                "typed Files queries use Search execution and scope, not a physical-folder fallback");

            // The recipe and monitoring flag are saved because this block switches the recipe to a
            // programs source and turns monitoring off. The inner finally restores both.
            string originalRecipe = scan.Recipe;
            bool monitored = session.Workspace.ProcessMonitoring;
            scan.Recipe = JsonSerializer.Serialize(new
            {
                source = "programs",
                view = new { table = new { } },
            });
            try
            {
                // Turning monitoring off pauses the collector behind the programs source, which
                // the answer should report as the "paused" state.
                await session.SetProcessMonitoringAsync(false, false);
                result = await read(scan);
                check(result.GetProperty("state").GetString() == "paused"
                      && result.GetProperty("notes").GetArrayLength() > 0,
                    "a background Custom recipe reports its primary collector's pause with the existing notes and rows");
            }
            finally
            {
                scan.Recipe = originalRecipe;
                await session.SetProcessMonitoringAsync(monitored, false);
            }

            // The filter is changed while the read is held in preparation, so the read must be
            // refused with a "changed" message. The original filter is set back right after.
            string discarded = await Settle(files, () => files.Filter = new FilterQuery { Text = "a*" });
            check(discarded.Contains("changed"), "a target filter edit discards an in-flight read");
            files.Filter = new FilterQuery { Text = "*.txt" };

            discarded = await Settle(files, () => tab.Context.SelectedKey = "changed-selection");
            check(discarded.Contains("changed"), "a target selection change discards an in-flight read");
            // Lowering the level during an in-flight read must produce an "access" refusal. See is
            // restored straight after.
            discarded = await Settle(files, () => settings.McpLevel = McpLevel.Read);
            check(discarded.Contains("access"), "permission removal discards an in-flight read");
            settings.McpLevel = McpLevel.See;

            // The token is cancelled before the request is made, so the read must throw
            // OperationCanceledException instead of returning.
            using (CancellationTokenSource cancelled = new())
            {
                cancelled.Cancel();
                bool stopped = false;
                try { await read(files, token: cancelled.Token); }
                catch (OperationCanceledException) { stopped = true; }
                check(stopped, "a cancelled request performs no panel preparation");
            }

            string oldFolder = files.Folder;
            // Pointing the panel at the UI runtime folder must be refused as private. The saved
            // folder is put back afterwards.
            files.Folder = ui.RuntimeFolder;
            discarded = await Refused(read(files));
            check(discarded.Contains("private"), "a private Files scope is refused before enumeration");
            files.Folder = oldFolder;

            FilesLocation oldLocation = query.FilesLocation;
            query.FilesLocation = FilesLocation.ForQuery(new SearchDefinition(
                "a", ui.RuntimeFolder, true, SearchKind.Both, SearchDateMode.Any,
                null, null, SearchSort.Modified, true));
            discarded = await Refused(read(query));
            check(discarded.Contains("private"), "a private typed-query scope is refused before Search execution");
            query.FilesLocation = oldLocation;

            // Making the tab and its Files panel active lets the offered table count as the
            // visible rows. The two rows test path filtering (one row points into the runtime
            // folder) and a NaN value that should come back as null.
            settings.ActiveWorkspace = settings.Workspaces.IndexOf(tab);
            tab.Layout.Active = tab.Layout.Panels.IndexOf(files.Id);
            ui.TestOfferTable(files.Id, new[] { "Name", "Path", "Unknown" }, new object?[][]
            {
                new object?[] { "offered", Path.Combine(files.Folder, "a.txt"), double.NaN },
                new object?[] { "private", Path.Combine(ui.RuntimeFolder, "settings.json"), 10.0 },
            });
            result = await read(files);
            check(result.GetProperty("rows").GetArrayLength() == 1
                  && result.GetProperty("rows")[0][0].GetString() == "offered"
                  && result.GetProperty("rows")[0][2].ValueKind == JsonValueKind.Null,
                "compatible visible rows win over recomputation, with private paths excluded and unknown values null");

            // After freezing, a fresh table is offered and the tab is made inactive again. The
            // read must still return the earlier "offered" row with state "held".
            ui.ToggleFreeze();
            ui.TestOfferTable(files.Id, new[] { "Name" }, new object?[][] { new object?[] { "new live value" } });
            settings.ActiveWorkspace = active;
            result = await read(files);
            check(result.GetProperty("frozen").GetBoolean()
                  && result.GetProperty("state").GetString() == "held"
                  && result.GetProperty("rows")[0][0].GetString() == "offered",
                "a frozen background panel reads only the held offered rows");
            // The Programs panel was never given a table, so even while frozen it has no held rows
            // and must answer "unavailable".
            result = await read(programs);
            check(result.GetProperty("state").GetString() == "unavailable",
                "an undrawn frozen panel never substitutes current live data");
            check(session.OpenRootCount == initialRoots
                  && session.Demand == initialDemand
                  && settings.ActiveWorkspace == active
                  && ui.ActiveTab.Context.SelectedKey == selected,
                "background reads leave open map roots, collectors, active tab and its selection unchanged");
        }
        finally
        {
            // This repeats the cleanup Settle does, so a failure partway through never leaves a
            // preparation hook installed.
            ui.McpPanelPreparationForExercise = null;
            settings.ActiveWorkspace = active;
            settings.Workspaces.Remove(tab);
            settings.McpLevel = previousLevel;
        }

        // McpAnswer can return either a finished value or a Task<object?>. The Task is awaited,
        // and the value is serialized using its runtime type so every property reaches the
        // JsonElement. The fourth argument is handed an empty lambda.
        async Task<JsonElement> read(
            PanelState panel,
            int offset = 0,
            int limit = 50,
            CancellationToken token = default)
        {
            object? result = ui.McpAnswer("readback-tests", "get_panel", JsonSerializer.SerializeToElement(new
            {
                panel = panel.Id,
                offset,
                limit,
            }), _ => { }, token);
            if (result is Task<object?> pending)
                result = await pending;
            return JsonSerializer.SerializeToElement(result, result!.GetType());
        }

        // Returns an empty string when the read succeeds, so the callers' Contains checks fail
        // unless a refusal actually happened.
        async Task<string> Refused(Task<JsonElement> pending)
        {
            try { await pending; return ""; }
            catch (McpRefusal error) { return error.Message; }
        }

        // Both sources run continuations asynchronously, so completing one does not run the
        // awaiting code inline on the thread that completed it.
        async Task<string> Settle(PanelState panel, Action change)
        {
            TaskCompletionSource entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource released = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The hook signals that preparation has been entered, then blocks until released or
            // until the request token is cancelled.
            ui.McpPanelPreparationForExercise = async token =>
            {
                entered.TrySetResult();
                await released.Task.WaitAsync(token);
            };
            try
            {
                Task<JsonElement> pending = read(panel);
                // If the read never reaches preparation within three seconds, WaitAsync throws a
                // TimeoutException instead of hanging the test.
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(3));
                change();
                released.SetResult();
                return await Refused(pending);
            }
            finally
            {
                // Releasing again here unblocks a read left waiting after an exception.
                // TrySetResult is a no-op if the source is already completed.
                released.TrySetResult();
                ui.McpPanelPreparationForExercise = null;
            }
        }
    }
}
