/*
 * Runs an end-to-end test of the workspace tools through a real stdio MCP client: the form starts
 * a second copy of its own executable with --mcp, exchanges newline-delimited JSON-RPC with it,
 * and compares each answer with its own UI, session and settings state. The create phase builds,
 * freezes, saves and archives workspaces, steps through permission levels and capacity, then
 * writes a checkpoint and flushes settings. The reopen phase runs after a restart and reads that
 * checkpoint back. Requests, replies and passed checks build up in shared lists, and a finally
 * block always writes them out.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace BrariVo;

partial class MainForm
{
    /// <summary>
    /// Any exception, whether a failed Check or an unexpected refusal, ends the run at once; the
    /// catch records it and the finally still writes the transcript and result files.
    /// </summary>
    async Task ExerciseWorkspaceMcpAsync()
    {
        // Holds only the checks that passed, in order, so the result file shows how far the run
        // got before a failure.
        var checks = new List<string>();
        string failure = null;
        Process client = null;
        // The reopen phase depends on the checkpoint file that an earlier create phase wrote into
        // the same runtime directory.
        string phase = args.Contains("--workspace-mcp-reopen") ? "reopen" : "create";
        string resultPath = Path.Combine(runtime, "workspace-mcp-" + phase + "-result.json");
        // Holds every request object and every cloned reply in send order, for the transcript
        // file.
        var transcript = new List<object>();
        try
        {
            // Requires an isolated host and a runtime path under a fixed root prefix, so settings
            // and files written below belong only to this run.
            Check(applicationHost != null && applicationHost.Isolated && Path.GetFullPath(runtime).StartsWith("C:\\T\\", StringComparison.OrdinalIgnoreCase), "native workspace exercise belongs to an isolated resident and owned runtime");
            var host = applicationHost;
            SetLevel(McpLevel.Arrange);
            // Setting the level alone is not enough: the loop waits up to 10000 ms until the level
            // read back from the runtime directory matches, because that is the level the child
            // server sees.
            await WaitUntil(() => McpServer.LevelFrom(runtime) == McpLevel.Arrange, 10000);

            // UTF8Encoding(false) writes no byte-order mark, so the first request line starts
            // directly with JSON.
            var start = new ProcessStartInfo(Environment.ProcessPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
            };
            start.ArgumentList.Add("--mcp");
            client = Process.Start(start) ?? throw new IOException("Could not start owned stdio client.");
            _ = client.Handle;
            // Stderr is read to the end in the background, so a full stderr pipe cannot stall the
            // child; the text is awaited at the end and must be empty.
            Task<string> stderr = client.StandardError.ReadToEndAsync();
            int sequence = 0;

            // Every request below goes through Request, which pairs each written line with the
            // next line read from stdout.
            JsonElement initialized = await Request("initialize", new
            {
                protocolVersion = "2025-06-18",
                capabilities = new { },
                clientInfo = new { name = "BrariVo workspace release proof", version = "1" },
            });
            Check(initialized.GetProperty("serverInfo").GetProperty("name").GetString() == "brarivo", "real stdio initializes against the candidate");
            // This notification has no id and gets no reply, so it is written directly rather than
            // through Request, which would wait for an answer line.
            await client.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            await client.StandardInput.FlushAsync();
            JsonElement listed = await Request("tools/list", new { });
            HashSet<string> tools = listed.GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToHashSet();
            // Tool discovery must include all five workspace tools before either phase goes on.
            Check(new[] { "get_workspace", "check_workspace", "apply_workspace", "save_workspace", "open_workspace" }.All(tools.Contains), "stdio discovers all five workspace tools");

            string checkpointPath = Path.Combine(runtime, "workspace-mcp-checkpoint.json");
            // The reopen phase compares the restarted state with what the create phase recorded
            // just before it exited.
            if (phase == "reopen")
            {
                using JsonDocument saved = JsonDocument.Parse(File.ReadAllText(checkpointPath));
                JsonElement checkpoint = saved.RootElement;
                string tab = checkpoint.GetProperty("tab").GetString();
                JsonElement restored = await CallTool("get_workspace", new { tab });
                // The definitions are compared as raw JSON text, so property order and formatting
                // must also match exactly.
                Check(restored.GetProperty("definition").GetRawText() == checkpoint.GetProperty("definition").GetRawText(), "open panel settings and layout round-trip through actual Exit and restart");
                string source = checkpoint.GetProperty("workspaceId").GetString();
                JsonElement opened = await CallTool("open_workspace", new { workspaceId = source });
                JsonElement reopened = await CallTool("open_workspace", new { workspaceId = source });
                // Opening the same saved id twice must give two tabs and two windows that differ
                // from each other, and neither tab may be the checkpointed one.
                Check(opened.GetProperty("tab").GetString() != tab
                    && opened.GetProperty("tab").GetString() != reopened.GetProperty("tab").GetString()
                    && opened.GetProperty("windowId").GetString() != reopened.GetProperty("windowId").GetString(), "open_workspace opens a new copy in its own window on each call");
                // The settings version must equal the same fixed number that the create phase
                // checks after flushing.
                Check(settings.Version == 30, "restarted settings retain the current version");
                JsonElement archive = await CallTool("get_workspace", new { tab = checkpoint.GetProperty("archiveTab").GetString() });
                Check(archive.GetProperty("definition").GetRawText() == checkpoint.GetProperty("archiveDefinition").GetRawText(), "detached Files query and its view settings survive restart");
            }
            else
            {
                string source = ui.ActiveTab.Id;
                int initialRoots = session.OpenRootCount;
                bool processes = session.ProcessEnabled;
                bool network = session.NetworkSnapshot.Enabled;
                object memorySettings = new
                {
                    version = 1,
                    title = "Memory %s",
                    source = "programs",
                    series = new object[] { new { top = 8 } },
                    options = new { filter = new { } },
                };
                // The definition is serialized once into a JsonElement so the same value can be
                // checked, applied, retried and renamed later. It has three panels and a
                // horizontal split: Programs alone in the first leaf, Performance and Custom
                // stacked in the second with Performance active.
                JsonElement definition = JsonSerializer.SerializeToElement(new
                {
                    version = 1,
                    name = "Processes %s proof",
                    panels = new object[]
                    {
                        new
                        {
                            id = "programs",
                            view = "list",
                            content = "programs",
                            title = "Top CPU",
                            settings = new
                            {
                                sort = "cpu",
                                descending = true,
                                columns = new[]
                                {
                                    new { key = "name", width = 220, visible = true },
                                    new { key = "pid", width = 70, visible = true },
                                    new { key = "cpu", width = 80, visible = true },
                                    new { key = "memory", width = 100, visible = true },
                                    new { key = "status", width = 100, visible = true },
                                    new { key = "path", width = 260, visible = false },
                                },
                            },
                        },
                        new { id = "perf", content = "performance", settings = new { metric = "cpu" } },
                        new { id = "custom", content = "custom", settings = memorySettings },
                    },
                    layout = new
                    {
                        split = "h",
                        ratio = 0.55,
                        first = new { panels = new[] { "programs" }, active = "programs" },
                        second = new { panels = new[] { "perf", "custom" }, active = "perf" },
                    },
                });
                // Only a refusal matters here: a rejected definition throws McpRefusal, and the
                // returned value is ignored.
                await CallTool("check_workspace", new { definition });
                // The create request id makes apply idempotent: the same id with the same content
                // returns the same tab, and with changed content it is refused.
                string requestId = "native-processes-" + Guid.NewGuid().ToString("N");
                JsonElement applied = await CallTool("apply_workspace", new { definition, requestId });
                string tab = applied.GetProperty("tab").GetString();
                // The applied answer maps each local panel id from the definition to the id the
                // workspace assigned.
                string programs = PanelIdFrom(applied, "programs");
                string perf = PanelIdFrom(applied, "perf");
                string custom = PanelIdFrom(applied, "custom");
                Check(ui.ActiveTab.Id == source, "apply defaults to background creation and preserves the active workspace");
                JsonElement retried = await CallTool("apply_workspace", new { definition, requestId });
                Check(retried.GetProperty("tab").GetString() == tab, "retrying the same create returns one workspace identity");
                await ExpectRefusal(() => CallTool("apply_workspace", new { definition = RenamedDefinition(definition, "Processes changed proof"), requestId }), "reusing a create request identity with changed content is refused");
                // First a target edit, then a permission revocation, each during panel
                // preparation; the helper restores the title and the Arrange level afterwards.
                await ProveBackgroundWorkspaceAsync(CallTool, tab, programs, false);
                await ProveBackgroundWorkspaceAsync(CallTool, tab, programs, true);
                await ReadPanelTable(programs);
                await CallTool("get_panel", new { panel = perf });
                await CallTool("get_panel", new { panel = custom });
                Check(ui.ActiveTab.Id == source && session.OpenRootCount == initialRoots && session.ProcessEnabled == processes && session.NetworkSnapshot.Enabled == network, "background inspection leaves focus, roots and collector permissions unchanged");

                // After switching, the loop waits several frames so the native panel state exists
                // before it is read.
                await CallTool("switch_tab", new { tab });
                await WaitFramesAsync(8);
                await ReadPanelTable(programs);
                PanelState programsPanel = ui.ActiveTab.Panel(programs);
                // The definition named six Programs columns; the native panel must hold eight,
                // adding I/O and GPU as visible, while keeping the CPU descending sort and the
                // hidden Path column.
                Check(programsPanel.ProgramSort == FilterField.Cpu
                    && programsPanel.ProgramSortDescending
                    && programsPanel.ProgramColumns.Length == 8
                    && !programsPanel.ProgramColumns.Single(c => c.Key == "path").Visible
                    && programsPanel.ProgramColumns.Single(c => c.Key == "io").Visible
                    && programsPanel.ProgramColumns.Single(c => c.Key == "gpu").Visible, "native Programs completes legacy columns and preserves the named CPU sort and Path visibility");
                // LeafOf can return null, and that counts as failure rather than throwing.
                Check(WorkspaceLayout.LeafOf(ui.ActiveTab.Layout, perf)?.Panels.Contains(custom) ?? false, "native Performance and Custom share the requested stack");

                // Freezing the tab holds its rows, so the MCP read and the drawn table can be
                // compared exactly.
                await CallTool("update_tab", new { tab, frozen = true });
                await WaitFramesAsync(4);
                JsonElement held = await ReadPanelTable(programs);
                JsonElement? drawn = ui.WorkspaceMcpDrawnTable(programs, 200);
                bool tableMatches = drawn.HasValue
                    && drawn.Value.GetProperty("columns").GetRawText() == held.GetProperty("columns").GetRawText()
                    && drawn.Value.GetProperty("rows").GetRawText() == held.GetProperty("rows").GetRawText();
                // The mismatch description is appended only when the tables differ, so a passing
                // check records the plain text.
                Check(tableMatches, "MCP columns and rows exactly match the frozen native prepared Programs table" + (tableMatches ? "" : DescribeTableMismatch(held, drawn)));

                string[] columns = held.GetProperty("columns").EnumerateArray().Select(c => c.GetString()).ToArray();
                int cpuColumn = Array.IndexOf(columns, "CPU %");
                int pathColumn = Array.IndexOf(columns, "Path");
                (string Program, double? Cpu)[] entries = held.GetProperty("rows").EnumerateArray().Select((row, index) => ProgramCpuEntry(row, index, cpuColumn, pathColumn)).ToArray();
                // GroupBy keeps groups in order of first appearance and members in row order, so
                // the SequenceEqual below holds only when the rows of each program are contiguous.
                IGrouping<string, (string Program, double? Cpu)>[] groups = entries.GroupBy(member => member.Program, StringComparer.Ordinal).ToArray();
                // Sum over nullable doubles skips nulls; a group with no CPU value gets -1 so it
                // must sort last. For example, rows A 5, A 3, B 6, C none give totals 8, 6, -1 and
                // pass, while A 5, B 6 fails.
                double?[] totals = groups.Select(group => group.Any(m => m.Cpu.HasValue) ? group.Sum(m => m.Cpu) : (double?)-1).ToArray();
                Check(columns.SequenceEqual(new[] { "Program", "PID", "CPU %", "Memory (bytes)", "I/O (bytes/s)", "GPU %", "Status", "Started", "Path" })
                    && entries.SequenceEqual(groups.SelectMany(group => group))
                    && entries.Count(m => m.Cpu.HasValue) >= 2
                    && totals.Zip(totals.Skip(1)).All(pair => pair.First >= pair.Second), "frozen Programs exports nine columns, with processes together in descending fold CPU order");
                renderer.SaveScreenshot(Path.Combine(runtime, "workspace-mcp-processes.png"));

                // While the tab is frozen and in the background, reads must return the held rows
                // and must not switch the active tab.
                await CallTool("switch_tab", new { tab = source });
                await WaitFramesAsync(3);
                JsonElement background = await ReadPanelTable(programs);
                Check(background.GetProperty("rows").GetRawText() == held.GetProperty("rows").GetRawText() && ui.ActiveTab.Id == source, "frozen background inspection keeps held rows without switching tabs");
                await CallTool("switch_tab", new { tab });
                // The tab is made active again before unfreezing, so the edits below run on the
                // active workspace.
                await CallTool("update_tab", new { tab, frozen = false });

                JsonElement current = await CallTool("get_workspace", new { tab });
                string revision = current.GetProperty("revision").GetString();
                // Revisions act as an optimistic lock: this edit succeeds and produces a new
                // revision, so reusing the old revision next is refused.
                JsonElement edited = await CallTool("apply_workspace", new { tab, revision, definition = RenamedDefinition(current.GetProperty("definition"), "Processes saved proof") });
                await ExpectRefusal(() => CallTool("apply_workspace", new { tab, revision, definition = RenamedDefinition(current.GetProperty("definition"), "Processes stale proof") }), "stale workspace revisions cannot overwrite a newer edit");
                JsonElement firstSave = await CallTool("save_workspace", new { tab, revision = edited.GetProperty("revision").GetString() });
                string workspaceId = firstSave.GetProperty("workspaceId").GetString();
                // The launcher id from save differs from the tab id, and the answer still names
                // the tab.
                Check(workspaceId != tab && firstSave.GetProperty("tab").GetString() == tab, "save_workspace returns a distinct launcher id and the original tab id");
                current = await CallTool("get_workspace", new { tab });
                // A second save with the current revision must keep the launcher id from the first
                // save.
                JsonElement secondSave = await CallTool("save_workspace", new { tab, revision = current.GetProperty("revision").GetString() });
                Check(secondSave.GetProperty("workspaceId").GetString() == workspaceId, "repeated explicit save preserves the launcher identity");

                // Applying an exported definition under a fresh request id must produce new tab
                // and panel ids; the copy is then closed so it does not count toward capacity.
                JsonElement copy = await CallTool("apply_workspace", new { definition = RenamedDefinition(current.GetProperty("definition"), "Independent copy"), requestId = "copy-" + Guid.NewGuid().ToString("N") });
                Check(copy.GetProperty("tab").GetString() != tab
                    && !copy.GetProperty("panels").EnumerateArray().Select(p => p.GetProperty("id").GetString())
                        .Intersect(current.GetProperty("panels").EnumerateArray().Select(p => p.GetProperty("id").GetString())).Any(), "creating from an exported definition gives independent workspace and panel identities");
                await CallTool("close_tab", new { tab = copy.GetProperty("tab").GetString() });

                // The archive fixture sits next to the runtime directory rather than inside it.
                string fixture = Path.Combine(Path.GetDirectoryName(runtime), "workspace-archives");
                Directory.CreateDirectory(fixture);
                DateTime newer = new DateTime(2026, 11, 4, 12, 0, 0, DateTimeKind.Utc);
                // The synchronous fixture writing and search run on the thread pool, so the
                // awaiting form thread is not blocked.
                await Task.Run(() => WriteArchiveFixture(fixture, newer));
                NameResults found = await Task.Run(() => SearchArchiveFixture(fixture, newer));
                // The saved-scan search must find both eligible archives, put the newest first,
                // and report none as live.
                Check(found.Hits.Length == 2 && found.Hits[0].Name == "new Žąsis.rar" && found.Hits.All(h => !h.Live), "owned saved-scan metadata independently returns the newest scoped RAR first");

                JsonElement archives = await CallTool("apply_workspace", new
                {
                    requestId = "archives-" + Guid.NewGuid().ToString("N"),
                    definition = new
                    {
                        version = 1,
                        name = "Recent archives",
                        panels = new object[]
                        {
                            new
                            {
                                id = "archives",
                                content = "files",
                                settings = new
                                {
                                    location = new { kind = "query", query = new { pattern = "*.rar", root = fixture, recursive = true, sort = "modified", descending = true } },
                                    scroll = 0,
                                },
                            },
                        },
                        layout = new { panels = new[] { "archives" }, active = "archives" },
                    },
                });
                string archiveTab = archives.GetProperty("tab").GetString();
                string archivePanel = PanelIdFrom(archives, "archives");
                JsonElement backgroundArchive = await ReadPanelTable(archivePanel);
                Check(ui.ActiveTab.Id == tab && backgroundArchive.GetProperty("rows").GetArrayLength() == 2, "background archive query prepares eligible rows without activation");
                await CallTool("switch_tab", new { tab = archiveTab });
                await WaitFramesAsync(8);
                // Preparing the visible query can take time after activation, so this waits up to
                // 20000 ms for the drawn panel.
                await WaitUntil(() => ArchivePanelPrepared(archivePanel), 20000);
                JsonElement visibleArchive = await ReadPanelTable(archivePanel);
                Check(visibleArchive.GetProperty("rows").GetArrayLength() == 2
                    && visibleArchive.GetProperty("rows")[0].EnumerateArray().Any(c => c.ValueKind == JsonValueKind.String && c.GetString().Contains("new Žąsis.rar")), "detached scoped archive query returns newest eligible filename first");
                Check(ui.ActiveTab.Panel(archivePanel).FilesLocation.Kind == FilesLocationKind.Query && session.OpenRootCount == initialRoots, "archive query is a typed Files location and starts no map scan");
                JsonElement? drawnArchive = ui.WorkspaceMcpDrawnTable(archivePanel, 200);
                // The comparison file is written before the checks, so it is there even when one
                // of them fails.
                File.WriteAllText(Path.Combine(runtime, "workspace-mcp-archive-comparison.json"), JsonSerializer.Serialize(new { background = backgroundArchive, visible = visibleArchive, drawn = drawnArchive }));
                Check(drawnArchive.HasValue
                    && drawnArchive.Value.GetProperty("columns").GetRawText() == visibleArchive.GetProperty("columns").GetRawText()
                    && drawnArchive.Value.GetProperty("rows").GetRawText() == visibleArchive.GetProperty("rows").GetRawText(), "archive API columns and rows match the displayed Files prepared rows");
                Check(backgroundArchive.GetProperty("rows").GetRawText() == visibleArchive.GetProperty("rows").GetRawText(), "background archive rows match the visible prepared query rows");
                renderer.SaveScreenshot(Path.Combine(runtime, "workspace-mcp-archives.png"));
                JsonElement archiveWorkspace = await CallTool("get_workspace", new { tab = archiveTab });
                // Saving the archive workspace keeps it for the reopen phase, which compares its
                // definition.
                await CallTool("save_workspace", new { tab = archiveTab, revision = archiveWorkspace.GetProperty("revision").GetString() });

                // Each level change waits for the persisted level. See allows get and check but
                // refuses apply, save and open; Read refuses get_workspace; Nothing refuses
                // list_workspaces.
                SetLevel(McpLevel.See);
                await WaitUntil(() => McpServer.LevelFrom(runtime) == McpLevel.See, 10000);
                await CallTool("get_workspace", new { tab });
                await CallTool("check_workspace", new { definition });
                await ExpectRefusal(() => CallTool("apply_workspace", new { definition, requestId = "see-" + Guid.NewGuid().ToString("N") }), "See cannot apply a workspace");
                await ExpectRefusal(() => CallTool("save_workspace", new { tab, revision = current.GetProperty("revision").GetString() }), "See cannot save to the launcher");
                await ExpectRefusal(() => CallTool("open_workspace", new { workspaceId }), "See cannot activate a launcher workspace");
                SetLevel(McpLevel.Read);
                await WaitUntil(() => McpServer.LevelFrom(runtime) == McpLevel.Read, 10000);
                await ExpectRefusal(() => CallTool("get_workspace", new { tab }), "Read cannot inspect a live workspace definition");
                SetLevel(McpLevel.Nothing);
                await WaitUntil(() => McpServer.LevelFrom(runtime) == McpLevel.Nothing, 10000);
                await ExpectRefusal(() => CallTool("list_workspaces", new { }), "Nothing rejects live workspace reads");
                // Arrange is restored before the capacity test, because creating workspaces needs
                // it.
                SetLevel(McpLevel.Arrange);
                await WaitUntil(() => McpServer.LevelFrom(runtime) == McpLevel.Arrange, 10000);

                var fillers = new List<string>();
                bool capacityRefused = false;
                try
                {
                    // Up to thirteen creates are tried; the first refusal ends the loop, and if
                    // none comes the check below fails.
                    for (int i = 0; i <= 12; i++)
                    {
                        try
                        {
                            JsonElement filler = await CallTool("apply_workspace", new { definition = RenamedDefinition(definition, "Capacity " + i.ToString()), requestId = "capacity-" + Guid.NewGuid().ToString("N") });
                            fillers.Add(filler.GetProperty("tab").GetString());
                        }
                        catch (McpRefusal)
                        {
                            capacityRefused = true;
                            break;
                        }
                    }
                    Check(capacityRefused, "bounded workspace capacity refuses another create without evicting existing work");
                    // Hitting the capacity limit must not remove the processes workspace or the
                    // archive workspace.
                    Check(settings.Workspaces.Any(w => w.Id == tab) && settings.Workspaces.Any(w => w.Id == archiveTab), "capacity refusal preserves both workflow workspaces");
                    JsonElement view = await CallTool("get_view", new { });
                    Check(view.TryGetProperty("capacity", out _) && view.TryGetProperty("launcher", out _), "get_view exposes saved/open capacity and launcher identities");
                }
                finally
                {
                    // Every filler that was created is closed, even when a check above fails, so
                    // the checkpoint and later runs see the workspace count from before the test.
                    foreach (string filler in fillers)
                        await CallTool("close_tab", new { tab = filler });
                }

                // Both definitions are read again after the fillers close, so the checkpoint holds
                // the final state that reopen will compare.
                current = await CallTool("get_workspace", new { tab });
                archiveWorkspace = await CallTool("get_workspace", new { tab = archiveTab });
                File.WriteAllText(checkpointPath, JsonSerializer.Serialize(new
                {
                    workspaceId,
                    tab,
                    definition = current.GetProperty("definition"),
                    archiveTab,
                    archiveDefinition = archiveWorkspace.GetProperty("definition"),
                }));
                // Save and then flush, so the settings are on disk before the process exits and
                // restarts.
                host.Session.SaveSettings();
                host.Session.FlushSettings();
                Check(settings.Version == 30, "the candidate migrated the owned v19 runtime through its settings owner");
            }

            // Closing stdin sends EOF, which must end the child; WaitAsync throws a
            // TimeoutException if it is still running after ten seconds.
            client.StandardInput.Close();
            await client.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            // A clean exit needs both exit code zero and empty stderr text.
            bool clean = client.ExitCode == 0 && (await stderr).Length == 0;
            Check(clean, "real stdio exits cleanly on EOF without stderr");

            void SetLevel(McpLevel level) => host.Session.SetMcpLevel(level);

            // Each request gets the next integer id. Exactly one stdout line is read as its reply,
            // so the child must answer in order with nothing interleaved.
            async Task<JsonElement> Request(string method, object parameters)
            {
                var request = new { jsonrpc = "2.0", id = ++sequence, method, @params = parameters };
                transcript.Add(request);
                await client.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request));
                await client.StandardInput.FlushAsync();
                string line = await client.StandardOutput.ReadLineAsync() ?? throw new IOException("Owned stdio client closed its output.");
                using JsonDocument document = JsonDocument.Parse(line);
                // The reply is cloned because the parsed document is disposed when this method
                // returns.
                JsonElement reply = document.RootElement.Clone();
                transcript.Add(reply);
                // A JSON-RPC error becomes an McpRefusal, which ExpectRefusal and the capacity
                // loop catch.
                if (reply.TryGetProperty("error", out JsonElement error)) throw new McpRefusal(error.GetProperty("message").GetString());
                return reply.GetProperty("result");
            }

            // A tool's payload is the JSON inside the text of the first content item, parsed and
            // cloned; isError true raises McpRefusal with that text instead.
            async Task<JsonElement> CallTool(string name, object arguments)
            {
                JsonElement result = await Request("tools/call", new { name, arguments });
                string text = result.GetProperty("content")[0].GetProperty("text").GetString();
                if (result.TryGetProperty("isError", out JsonElement isError) && isError.GetBoolean()) throw new McpRefusal(text);
                using JsonDocument document = JsonDocument.Parse(text);
                return document.RootElement.Clone();
            }

            Task<JsonElement> ReadPanelTable(string panel) => CallTool("get_panel_table", new { panel });
        }
        catch (Exception ex)
        {
            // The full exception text goes to the result file, and the message to the form's
            // message field.
            failure = ex.ToString();
            message = ex.Message;
        }
        finally
        {
            if (client != null)
            {
                try
                {
                    // Kill only runs if the child did not exit on EOF; InvalidOperationException,
                    // raised when the process is already gone, is ignored so Dispose and the file
                    // writes still run.
                    if (!client.HasExited) client.Kill();
                }
                catch (InvalidOperationException) { }
                client.Dispose();
            }
            File.WriteAllText(Path.Combine(runtime, "workspace-mcp-" + phase + "-transcript.json"), JsonSerializer.Serialize(transcript));
            // The ok flag is true only when no exception was caught, and checks lists what passed
            // up to that point.
            File.WriteAllText(resultPath, JsonSerializer.Serialize(new { ok = failure == null, phase, checks, failure, finishedUtc = DateTime.UtcNow }, new JsonSerializerOptions { WriteIndented = true }));
        }

        void Check(bool ok, string text)
        {
            // Throwing stops the run at the first false check; passed checks are recorded only
            // after their condition held.
            if (!ok) throw new InvalidOperationException("Workspace MCP check failed: " + text);
            checks.Add(text);
        }

        async Task ExpectRefusal(Func<Task<JsonElement>> call, string text)
        {
            // Only McpRefusal counts as the expected outcome; a success fails the check, and any
            // other exception propagates unchanged.
            try { await call(); }
            catch (McpRefusal)
            {
                checks.Add(text);
                return;
            }
            Check(false, text);
        }

        // The workspace proof's reading of answers and fixtures, as its shared scope holds them.
        string PanelIdFrom(JsonElement answer, string local) => Local(answer, local);
        JsonElement RenamedDefinition(JsonElement definition, string name) => Named(definition, name);
        string DescribeTableMismatch(JsonElement held, JsonElement? drawn) =>
            new WorkspaceScope { held = held, drawn = drawn }.DescribeDrawnDifference();
        (string Program, double? Cpu) ProgramCpuEntry(JsonElement row, int index, int cpuColumn, int pathColumn) =>
            new WorkspaceScope { cpuColumn = cpuColumn, pathColumn = pathColumn }.RowKey(row, index);
        WorkspaceScope Archives(string fixture, DateTime newer, string archivePanel = null) => new()
        {
            fixture = fixture, newer = newer, archivePanel = archivePanel,
            Client = new StdioClient { host = applicationHost, Exercise = new WorkspaceExercise { Form = this, checks = checks, phase = phase, transcript = transcript } }
        };
        void WriteArchiveFixture(string fixture, DateTime newer) => Archives(fixture, newer).WriteArchiveFixture();
        NameResults SearchArchiveFixture(string fixture, DateTime newer) => Archives(fixture, newer).FindArchives();
        // Only the panel id is used here to ask whether the archive panel has been drawn.
        bool ArchivePanelPrepared(string archivePanel) => Archives("", default, archivePanel).ArchiveDrawn();

        // A panel answer already being prepared is discarded when, meanwhile, permission is
        // lowered (revoke) or the target is edited: preparation is held open through the hook
        // until the change has landed.
        async Task ProveBackgroundWorkspaceAsync(Func<string, object, Task<JsonElement>> callTool, string tab, string panel, bool revoke)
        {
            // RunContinuationsAsynchronously keeps TrySetResult from running the waiting code
            // inline on the caller's thread.
            var entered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The hook signals that preparation has started, then blocks until release is set or
            // preparation is cancelled through its token.
            ui.McpPanelPreparationForExercise = async token =>
            {
                entered.TrySetResult(true);
                await release.Task.WaitAsync(token);
            };
            // The panel is taken from saved settings, and its title is kept so the finally block
            // can restore it.
            PanelState saved = settings.Workspaces.Single(w => w.Id == tab).Panel(panel);
            string title = saved.Title;
            try
            {
                // The request starts before the change is made, so its answer is already being
                // prepared when the change lands.
                Task<JsonElement> pending = callTool("get_panel", new { panel });
                // If preparation does not start within five seconds, a TimeoutException ends the
                // run.
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
                if (revoke) applicationHost!.Session.SetMcpLevel(McpLevel.Read);
                else saved.Title = "Edited while preparing";
                release.TrySetResult(true);
                await ExpectRefusal(() => pending, revoke
                    ? "permission revocation discards an already-preparing real stdio panel answer"
                    : "a target edit discards an already-preparing real stdio panel answer");
            }
            finally
            {
                // Setting release again is harmless if already set and unblocks the hook on any
                // failure path. Clearing the hook and restoring the title and the Arrange level
                // lets the second call and later steps start from the same state.
                release.TrySetResult(true);
                ui.McpPanelPreparationForExercise = null;
                saved.Title = title;
                applicationHost!.Session.SetMcpLevel(McpLevel.Arrange);
            }
        }
    }
}
