using System.Diagnostics;
using System.Numerics;
using System.Text.Json;

namespace BrariVo;

// The exercise switches OnShown starts, each rebuilt from the steps and state of its own that
// survive: its closure classes and its named helpers.
public sealed partial class MainForm
{
    /// <summary>--event-highlight-exercise: explicit-time frames of one observed change and its
    /// ancestors, sampled from the backbuffer.</summary>
    private Task ExerciseEventHighlightAsync() => RunSmokeAsync();

    /// <summary>--indicator-exercise: screen-space markers' sizes, shapes, packing and picking.</summary>
    private Task ExerciseIndicatorAsync() => IndicatorArchitectureSmoke();

    /// <summary>--scope-exercise: a map scanning only where programs live, and every folder.</summary>
    private Task ExerciseScopeAsync() => RunScopeInteractionCheckAsync();

    /// <summary>
    /// --mcp-exercise: a Custom panel driven through the window's own tool entry (the path MCP
    /// clients take), its native menu, header filter, editor and scan recipes; the panel is
    /// removed again. Writes mcp-native-result.json and closes.
    /// </summary>
    private async Task ExerciseMcpAsync()
    {
        List<string> checks = [];
        string? failure = null;
        var stopwatch = Stopwatch.StartNew();
        string? panelId = null;
        async Task<JsonElement> Tool(string name, object arguments)
        {
            object? answer = await HandleMcpRequest(new McpLink.Request(McpLink.Version, "mcp-exercise", name,
                JsonSerializer.SerializeToElement(arguments)), lifetime.Token);
            // A panel read is prepared on its own and answers with the task that prepares it.
            if (answer is Task<object> prepared) answer = await prepared;
            return JsonSerializer.SerializeToElement(answer);
        }
        Task Frames(int count) => WaitFramesAsync(count);
        void Check(bool passed, string name)
        {
            if (!passed) throw new InvalidOperationException(name);
            checks.Add(name);
        }
        try
        {
            await WaitUntil(() => renderer?.Stats.Frames > 2 && scene != null, 15000);
            JsonElement added = await Tool("add_panel", new
            {
                panel = new { type = "custom", recipe = new { source = "programs", view = new { table = new { } } }, side = "bottom", ratio = 0.4 }
            });
            panelId = added.GetProperty("panel").GetString()!;
            await Frames(4);
            Check(ui.ActiveTab.Panel(panelId) is { Kind: PanelKind.Custom }, "add_panel creates a Custom panel in the active tab");
            await ExerciseRecipeControlsAsync(panelId, Tool, Frames, Check);
        }
        catch (Exception error)
        {
            failure = error.ToString();
            message = error.Message;
        }
        finally
        {
            if (panelId != null && !closing)
            {
                try { await Tool("remove_panel", new { panel = panelId }); }
                catch (Exception error) when (error is McpRefusal or InvalidOperationException) { failure ??= error.ToString(); }
            }
            File.WriteAllText(Path.Combine(runtime, "mcp-native-result.json"), JsonSerializer.Serialize(
                new { passed = failure == null, checks, failure, seconds = stopwatch.Elapsed.TotalSeconds },
                new JsonSerializerOptions { WriteIndented = true }));
            if (!closing) BeginInvoke(Close);
        }
    }

    /// <summary>
    /// --instrument-exercise: the instruments on the map, reached through the window's own
    /// controls: the settings popup's instrument controls, a process's screen-space marker, a
    /// process group expanded into its members, the source drawers' network toggle and the
    /// performance readings, two programs that talk joined by a line, and the World panel's
    /// country filter. Writes instrument-native-result.json and closes.
    /// </summary>
    private async Task ExerciseInstrumentAsync()
    {
        List<string> checks = [];
        string? failure = null;
        var stopwatch = Stopwatch.StartNew();
        var steps = new InstrumentExercise { form = this, checks = checks };
        PanelState? worldPanel = null;
        try
        {
            await WaitUntil(() => scene != null && renderer != null && processSnapshot.Processes.Length > 0 &&
                scene.Items.Any(i => i.IsProcess), 15000);
            await Frames(3);

            // Every instrument control in the settings popup can be scrolled to and used.
            await steps.ClickAsync("map.gear");
            var reach = new PopupReach { steps = steps, label = "instrument" };
            foreach (string id in new[] { "settings.screenspace-indicators", "settings.indicator-layout",
                "settings.indicator-spacing", "settings.process-grouping", "settings.event-duration", "settings.ancestor-delay" })
                await reach.EnsureReachable(id);
            await ClosePopupAsync();

            if (scene!.Items.FirstOrDefault(i => i.IsProcess && !i.IndicatorHidden && i.IndicatorCenter != null) is { } candidate)
            {
                var indicator = new IndicatorCheck { candidate = candidate };
                steps.Check(scene.Items.Any(indicator.HasIndicator), "a process on the map carries its screen-space marker");
            }

            // A process group opens into its members and closes again.
            var groups = new GroupCheck { steps = steps };
            if (scene.Items.FirstOrDefault(i => i.IsProcess && i.IsGroup && i.MemberKeys?.Length > 1) is { } group)
            {
                groups = new GroupCheck { group = group, steps = steps, frame = renderer!.Stats.Frames };
                ui.ToggleGroup(group.Key, false);
                await WaitUntil(groups.IsExpanded, 5000);
                await WaitUntil(groups.HasNewFrame, 5000);
                steps.Check(scene.Items.Any(groups.IsFirstMemberItem), "an expanded group shows its members as pins of their own");
                if (processSnapshot.Processes.FirstOrDefault(groups.IsFirstMemberProcess) is { } member)
                {
                    var shown = new ProcessCheck { process = member, groupCheck = groups };
                    ui.SelectProcess(member);
                    await WaitUntil(shown.IsShown, 5000);
                    steps.Check(selectedKey == member.Key, "a member of an open group can be selected on its own");
                }
                ui.ToggleGroup(group.Key, false);
                await Frames(3);
            }

            // The network source toggles from its drawer and back, and readings keep coming.
            var toggle = new ToggleCheck
            {
                initialNetwork = session.NetworkSnapshot.Enabled, machineAt = session.Machine.Snapshot.EndUtc, groupCheck = groups
            };
            await steps.ClickSourceControl("network.toggle");
            await WaitUntil(toggle.NetworkChanged, 5000);
            steps.Check(true, "the network drawer's toggle changes network monitoring");
            await steps.ClickSourceControl("network.toggle");
            await WaitUntil(toggle.NetworkRestored, 5000);
            steps.Check(true, "the network drawer's toggle restores network monitoring");
            ui.Escape();
            await WaitUntil(toggle.MachineRefreshed, 5000);
            steps.Check(true, "performance readings keep coming while the instruments are used");

            if (session.NetworkSnapshot.Enabled)
            {
                // Two programs on this PC that talk to each other are joined by a line once one is selected.
                var talk = new FlowTalk { flows = session.NetworkSnapshot.Flows, groupCheck = groups };
                var pair = talk.flows.Select(talk.WithPeer).FirstOrDefault(p => p.second != null);
                if (pair.second != null)
                {
                    talk.talk = pair;
                    var peers = new FlowPeers { p = (pair.first, pair.second) };
                    SceneItem? one = scene.Items.FirstOrDefault(peers.IsFirst);
                    SceneItem? two = scene.Items.FirstOrDefault(peers.IsSecond);
                    if (one != null && two != null && one.Key != two.Key && scene.Items.Any(talk.IsFirstTalker) && scene.Items.Any(talk.IsSecondTalker))
                    {
                        ui.SelectItem(one);
                        var link = new FlowLineCheck { one = one, two = two, flowTalk = talk };
                        await WaitUntil(link.IsLinked, 5000);
                        steps.Check(true, "selecting a program joins it to the program it talks to");
                        ui.ClearSelection();
                    }
                }

                // One click on the busiest country keeps only it in the World panel's filter.
                worldPanel = WorkspaceLayout.Add(ui.ActiveTab, PanelKind.World, ui.ActiveTab.MapPanel?.Id, DockZone.Bottom);
                await Frames(4);
                if (ui.WorldCountries().FirstOrDefault() is { } busiest && ui.WorldPointOf(worldPanel.Id, busiest) is { } at)
                {
                    var country = new CountryClick { at = at, busiest = busiest, flowTalk = talk };
                    await country.ClickAt();
                    steps.Check(ui.PanelFilterOf(worldPanel.Id).Clauses.Any(country.IsBusiestFilter),
                        "clicking the busiest country keeps only it in the World panel's filter");
                }
            }
            await CaptureShot("instrument-native.png");
        }
        catch (Exception error)
        {
            failure = error.ToString();
            message = error.Message;
        }
        finally
        {
            if (worldPanel != null) WorkspaceLayout.Remove(ui.ActiveTab, worldPanel.Id);
            File.WriteAllText(Path.Combine(runtime, "instrument-native-result.json"), JsonSerializer.Serialize(
                new { passed = failure == null, checks, failure, seconds = stopwatch.Elapsed.TotalSeconds, adapter = renderer?.Stats.Adapter },
                new JsonSerializerOptions { WriteIndented = true }));
            if (!closing) BeginInvoke(Close);
        }
    }

    /// <summary>
    /// --exercise (with --smoke on an owned fixture folder): the map of a live folder as a person
    /// meets it. A folder on the map is opened by double-clicking and left by Back; a file
    /// created, grown, found by name, renamed, selected and deleted is seen on the map each time,
    /// with how long each change took to show; a name holding format characters is shown and
    /// gone; three same-named copies are found as duplicates and their contents compared; and a
    /// minimized window draws nothing until it is restored. Writes exercise-result.json and closes.
    /// </summary>
    private async Task ExerciseAsync()
    {
        var test = new SelfTest { checks = [], form = this };
        string? failure = null;
        var stopwatch = Stopwatch.StartNew();
        void Check(bool passed, string name)
        {
            test.checks.Add(new { Name = name, Passed = passed });
            if (!passed) throw new InvalidOperationException(name);
        }
        try
        {
            string root = Option("--smoke") ?? throw new InvalidOperationException("--exercise needs --smoke <owned fixture folder>.");
            test.root = Paths.Normalize(root);
            await WaitUntil(() => lastStatus.Phase == "Live" && scene?.Root == test.root && scene.Items.Length > 0, 30000);
            await Frames(3);
            test.canvas = Canvas;
            test.viewport = Canvas.Size;

            test.focusBefore = scene!.Focus;
            if (test.FindFolder(out test.folderPath) is { } point)
            {
                var at = new Vector2(point.X, point.Y);
                await RightClickCanvas(at);
                await EscapeOnce();
                Check(test.FocusUnchanged(), "a right click on a folder leaves the map where it is");
                await DoubleClickCanvas(at);
                await WaitUntil(test.FolderFocus, 8000);
                Check(true, "double-clicking a folder on the map opens it");
                NavigateHistory(-1);
                await WaitUntil(test.FocusUnchanged, 8000);
                Check(true, "Back returns the map to the folder it showed");
            }

            test.folder = Path.Combine(test.root, "brarivo-exercise");
            Directory.CreateDirectory(test.folder);
            test.path = Path.Combine(test.folder, "observed.bin");
            test.renamed = Path.Combine(test.folder, "renamed.bin");
            await test.Observe("create", test.AddFile, test.FileAdded);
            await test.Observe("extend", test.Extend, test.FileExtended);
            test.id = disk.Get(test.path)!.Id;
            ui.SetSearch(Path.GetFileName(test.path));
            await WaitUntil(test.SearchResult, 5000);
            Check(true, "a new file is found by its name");
            ui.SetSearch("");
            await test.Observe("rename", test.RenameFile, test.RenameObserved);
            NavigateTo(test.folder);
            await WaitUntil(test.Focused, 8000);
            Check(true, "the changed folder can be opened on the map");
            SelectEntry(disk.Get(test.renamed)!);
            await WaitUntil(test.Selected, 5000);
            Check(true, "the renamed file keeps its identity and can be selected");
            ui.ClearSelection();
            await test.Observe("delete", test.DeleteFile, test.FileDeleted);

            test.percent = Path.Combine(test.folder, "100% %s %n.txt");
            File.WriteAllText(test.percent, "owned exercise fixture");
            await WaitUntil(test.PercentExists, 5000);
            await Frames(3);
            Check(UiErrorCount == 0, "a name holding format characters is shown as it is");
            File.Delete(test.percent);
            await WaitUntil(test.PercentGone, 5000);
            Check(true, "and its removal is seen");

            // Three copies of one file under one name, in three folders.
            byte[] copy = new byte[1_500_000];
            new Random(7).NextBytes(copy);
            for (int i = 0; i < 3; i++)
            {
                string holder = Path.Combine(test.folder, "copies " + i);
                Directory.CreateDirectory(holder);
                File.WriteAllBytes(Path.Combine(holder, "copy.dat"), copy);
            }
            session.RequestSpaces([test.root]);
            await WaitUntil(() => { session.RequestSpaces([test.root]); WakeFrame(false); return test.Duplicates(); }, 30000);
            Check(true, "three same-named copies are listed as duplicates");
            await WaitUntil(() => { WakeFrame(false); return test.ContentGroups(); }, 30000);
            Check(true, "their contents are compared");

            WindowState = FormWindowState.Minimized;
            test.minimizedFrame = renderer!.Stats.Frames;
            await Task.Delay(300);
            Check(renderer.Stats.Frames == test.minimizedFrame, "a minimized window draws nothing");
            WindowState = FormWindowState.Normal;
            await WaitUntil(test.StatusWork, 3000);
            var restored = new FrameWait { frame = renderer.Stats.Frames, test = test };
            await WaitUntil(() => { WakeFrame(false); return restored.Advanced(); }, 5000);
            Check(true, "a restored window draws again");
            renderer.SaveScreenshot(Path.Combine(runtime, "exercise.png"));
            await Frames(2);
        }
        catch (Exception error)
        {
            failure = error.ToString();
            message = error.Message;
        }
        finally
        {
            File.WriteAllText(Path.Combine(runtime, "exercise-result.json"), JsonSerializer.Serialize(
                new { passed = failure == null, checks = test.checks, failure, seconds = stopwatch.Elapsed.TotalSeconds, adapter = renderer?.Stats.Adapter },
                new JsonSerializerOptions { WriteIndented = true }));
            if (!closing) BeginInvoke(Close);
        }
    }
}
