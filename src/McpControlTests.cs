/*
 * Runs a self-checking suite over the MCP control surface. RunAsync builds a local Check that
 * throws on the first false condition and counts the passes, then hands it, with the polling
 * WaitFor, to each group. The pure layout rules and the Trace list button table run first, with no
 * session. HandlerChecks then starts a real session and window over a throwaway runtime folder and
 * drives the tools through McpAnswer, going on into the trace-boundary, shared-scope, file-action
 * and readback groups, which all share that one session and window. LinkChecks tests the
 * named-pipe link and the stdio relay against stub handlers, and the static helpers at the end
 * turn answers into JSON and unwrap McpRefusal messages.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrariVo;

// MCP changes the controls a person would use: tabs, their layouts, their maps
// and files. The request, its answer and the window's applying are real; a
// callback stands in only for showing a folder, which cannot be seen without a
// window.
internal static class McpControlTests
{
    /// <summary>
    /// The runtime folder must be writable: everything the run creates goes into one uniquely named
    /// subfolder of it, which is deleted at the end even when a check throws.
    /// </summary>
    internal static async Task RunAsync(string runtime)
    {
        int checks = 0;
        // A failed condition throws at once with the description, so the run stops at its first
        // failure. The counter grows only on passes, so the printed total counts every check made
        // in a full passing run.
        void Check(bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException("MCP control: " + description);
            checks++;
        }

        // The layout service on its own: no session, no window.
        LayoutChecks((condition, description) => Check(condition, description));
        // The Trace list's button follows the pick, the live trace, its start and Pro.
        TraceListButtonChecks((condition, description) => Check(condition, description));

        // Eight hex characters of a fresh Guid keep repeated or concurrent runs in the same
        // runtime folder apart. The session's own data goes under cache; the maps, focus and file
        // actions work inside fixture.
        string owned = Path.Combine(runtime, "mcp-control-" + Guid.NewGuid().ToString("N")[..8]);
        string cache = Path.Combine(owned, "cache");
        string fixture = Path.Combine(owned, "fixture");
        Directory.CreateDirectory(Path.Combine(fixture, "inner"));
        // The inner folder and its one file give focus a subfolder to show, and give the scan of
        // the fixture something to read.
        File.WriteAllText(Path.Combine(fixture, "inner", "a.txt"), "a");

        try
        {
            // Check and WaitFor are wrapped in lambdas so each group gets plain delegates.
            // HandlerChecks and LinkChecks run one after the other because they share the counter
            // and the cleanup below.
            await HandlerChecks(cache, fixture, (condition, description) => Check(condition, description),
                                (condition, description) => WaitFor(condition, description));
            await LinkChecks((condition, description) => Check(condition, description),
                             (condition, description) => WaitFor(condition, description));
        }
        finally
        {
            // Pooled SQLite connections can keep database files under cache open, and on Windows
            // an open file stops Directory.Delete. Clearing the pools first lets the folder go. An
            // IOException from the delete is swallowed, so a lingering lock never turns a passing
            // run into a failure.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(owned, recursive: true); }
            catch (IOException) { }
        }

        Console.WriteLine($"PASS {checks} MCP control checks.");
    }

    private static void LayoutChecks(Action<bool, string> check)
    {
        // Works on WorkspaceTab objects alone, with no session or window. Each Place or Move
        // returns whether it was accepted, and the checks read the resulting Layout tree straight
        // back.
        WorkspaceTab layoutTab = WorkspaceLayout.CreateTab("Blank");
        PanelState first = WorkspaceLayout.Create(PanelKind.FolderMap);
        // The first panel of an empty tab fills it.
        check(WorkspaceLayout.Place(layoutTab, first, null, DockZone.Right, 0.5f)
              && layoutTab.Layout.IsLeaf && layoutTab.Layout.Panels.SequenceEqual(new[] { first.Id }),
            "the first panel fills an empty tab");

        // A panel to the right takes its share and keeps it when placed.
        PanelState second = WorkspaceLayout.CreateList(ListMode.Programs);
        // Placing to the right splits the first panel's leaf horizontally. The new panel becomes
        // B, and Ratio holds A's share: with 0.30 asked for the new panel, Ratio is 1 - 0.30 =
        // 0.70.
        check(WorkspaceLayout.Place(layoutTab, second, first.Id, DockZone.Right, 0.30f)
              && layoutTab.Layout.Split == "h" && Math.Abs(layoutTab.Layout.Ratio - 0.70f) < 1e-5f
              && layoutTab.Layout.B.Panels.SequenceEqual(new[] { second.Id }),
            "a panel on the right takes its share of the space it splits");

        // A panel on top comes first, and nested splits split what already sits
        // there.
        PanelState third = WorkspaceLayout.Create(PanelKind.Events);
        // Top makes a vertical split in which the new panel is A, so here Ratio equals the share
        // asked for, 0.25. The first panel's leaf, already A of the root, is the one split, so the
        // new split sits at root.A.
        check(WorkspaceLayout.Place(layoutTab, third, first.Id, DockZone.Top, 0.25f)
              && layoutTab.Layout.A is { Split: "v" } top && top.A is { Panels.Count: 1 } firstLeaf
              && firstLeaf.Panels[0] == third.Id && Math.Abs(top.Ratio - 0.25f) < 1e-5f,
            "a panel on top comes first, with its share");

        // The second map is refused, whatever is asked of it.
        check(!WorkspaceLayout.Place(layoutTab, WorkspaceLayout.Create(PanelKind.FolderMap), null, DockZone.Right, 0.5f)
              && layoutTab.Panels.Count == 3,
            "a second map is refused and nothing changes");
        // A neighbour id found nowhere in the tab refuses the placement, and the count of panels
        // stays at three.
        check(!WorkspaceLayout.Place(layoutTab, WorkspaceLayout.Create(PanelKind.World), "missing", DockZone.Right, 0.5f)
              && layoutTab.Panels.Count == 3,
            "a missing neighbour is refused");

        // Tabbed layouts place beside another panel's place, the panel arriving
        // as its front tab.
        PanelState details = WorkspaceLayout.CreateDetails(DetailsMode.Selection);
        // Center adds no split. The panel is appended to its neighbour's leaf after the panels
        // already there, which gives the order checked, third then details.
        check(WorkspaceLayout.Place(layoutTab, details, third.Id, DockZone.Center, 0.5f)
              && WorkspaceLayout.LeafOf(layoutTab.Layout, third.Id)!.Panels.SequenceEqual(new[] { third.Id, details.Id }),
            "tab places a panel behind another, in the same place");
        // The result is thrown away. The call matters only because it throws if a layout holding a
        // tabbed leaf cannot be serialized, which would stop the run.
        System.Text.Json.JsonSerializer.Serialize(layoutTab.Layout);

        // Moving a panel places it beside another, and a move onto itself or
        // from a missing panel changes nothing.
        check(WorkspaceLayout.Move(layoutTab, second.Id, first.Id, DockZone.Left, 0.40f)
              && WorkspaceLayout.LeafOf(layoutTab.Layout, second.Id) != null
              && layoutTab.Panels.Count == 4,
            "a panel moves beside another");
        // Moving a panel onto itself and moving beside an id that is not in the tab are both
        // refused.
        check(!WorkspaceLayout.Move(layoutTab, second.Id, second.Id, DockZone.Left, 0.4f)
              && !WorkspaceLayout.Move(layoutTab, second.Id, "missing", DockZone.Left, 0.4f),
            "a move onto itself or a missing panel is refused");

        // Splits stop at the depth limit, so a layout that would exceed it is
        // refused rather than flattened into a bad grid.
        WorkspaceTab deep = WorkspaceLayout.CreateTab("Blank");
        // Each attempt places the new panel below the last accepted one, so every accepted
        // placement nests one level deeper than the one before. A refused panel never becomes
        // last, so later attempts keep aiming at the deepest accepted panel.
        string? last = null;
        int placed = 0;
        for (int i = 0; i < 18; i++)
        {
            PanelState panel = WorkspaceLayout.Create(PanelKind.World);
            if (WorkspaceLayout.Place(deep, panel, last, DockZone.Bottom, 0.5f)) { placed++; last = panel.Id; }
        }
        // The first panel fills the empty tab with no split, so nine accepted means the first plus
        // eight nested splits. The other nine attempts are refused, and Panels holds exactly the
        // accepted ones.
        check(placed == 9 && deep.Panels.Count == placed,
            "splits stop at the depth limit, refused rather than flattened");

        // Tabbed placements share one place, up to the tab's limit of panels.
        WorkspaceTab tabbed = WorkspaceLayout.CreateTab("Blank");
        placed = 0;
        for (int i = 0; i < 18; i++)
        {
            // On the first pass the tab is empty, so the neighbour is null and the panel fills the
            // tab. Each later pass docks at Center on that first panel, so every accepted panel
            // shares a single leaf.
            if (WorkspaceLayout.Place(tabbed, WorkspaceLayout.Create(PanelKind.World), tabbed.Panels.FirstOrDefault()?.Id, DockZone.Center, 0.5f)) placed++;
        }
        // Of eighteen attempts, sixteen are accepted into the one leaf, and the last two are
        // refused.
        check(placed == 16, "a tab holds at most 16 panels");
    }

    // MCP tools against a real session, fixture and window: what the window
    // reports, what reading a panel and its table returns, what watching,
    // scanning, monitoring and selecting do, and every clear refusal. The
    // request path is the window's own MCP entry; answers are read back as JSON.
    private static async Task HandlerChecks(string cache, string fixture,
                                             Action<bool, string> check,
                                             Func<Func<bool>, string, Task> wait)
    {
        // The session's runtime folder is the cache folder, so the tests' settings and data stay
        // inside the folder deleted at the end.
        using var session = new SessionController(cache);
        await session.StartAsync(false, true);
        // The file jobs get a zero window handle and no further dependency: the tests have no real
        // window to own them.
        using var jobs = new FileJobs(() => IntPtr.Zero, null);
        using var ui = new CompactUi(session, () => { }, () => { }, () => { }, false)
        {
            // RuntimeFolder is set to cache so that refusals for the window's own data can be
            // tested against a real folder.
            RuntimeFolder = cache, Jobs = jobs
        };
        // Arrange is set before any request, since most tools below change tabs and panels and
        // would otherwise be refused.
        session.Settings.McpLevel = McpLevel.Arrange;
        string focused = "";
        // Sends a tool request the way an MCP client would: the client name "tests", the arguments
        // serialized to a JsonElement, and a focus callback that records the shown path in
        // focused. Tools that answer later return a Task<object?> rather than the answer itself.
        object? Answer(string tool, object? args)
            => (ui.McpAnswer("tests", tool, JsonSerializer.SerializeToElement(args), path => focused = path, default));
        // get_panel answers with a pending task. Then casts, awaits and converts the result, so a
        // read is one call.
        async Task<JsonElement> Then(object? args) => AsJson((await (Task<object?>)Answer("get_panel", args)!)!);
        // Returns "" when the request is accepted, so a check with Contains on the result fails
        // whenever a request expected to be refused went through.
        string Refused(string tool, object? args)
        {
            try { Answer(tool, args); return ""; }
            catch (McpRefusal error) { return error.Message; }
        }

        // What the window reports: every tab in order, which is active, each
        // tab's panels and layout, and each tab's map.
        var view = AsJson(Answer("get_view", new { })!);
        // The count of tabs must match the window's list, the reported active id must match
        // ActiveTab, and exactly one entry may carry active = true.
        check(view.GetProperty("tabs").GetArrayLength() == ui.Tabs.Count
              && view.GetProperty("tab").GetString() == ui.ActiveTab.Id
              && view.GetProperty("tabs").EnumerateArray().Count(t => t.GetProperty("active").GetBoolean()) == 1,
            "get_view lists every tab and marks the active one");
        // The first tab is the one the session started with; its map panel id must match what the
        // JSON reports.
        var first = view.GetProperty("tabs")[0];
        check(first.GetProperty("panels").GetArrayLength() == ui.Tabs[0].Panels.Count
              && first.GetProperty("layout").TryGetProperty("split", out _)
              && first.GetProperty("map").GetProperty("panel").GetString() == ui.Tabs[0].MapPanel!.Id,
            "each tab's panels, layout and map are described with their ids");

        // A whole dashboard in one call, which the window reports like its own.
        int baseline = ui.Tabs.Count;
        // Panels name earlier panels through ref and beside. Worked shares: the list placed right
        // with 0.35 leaves the map 0.65 of the root, and the timeline below the map with 0.30
        // leaves the map 0.70 of its column. The details panel, given side tab and no beside, is
        // checked below as sharing the timeline's place.
        var created = AsJson(Answer("create_tab", new
        {
            name = "Dashboard", folder = fixture,
            panels = new object[]
            {
                new { kind = "map", @ref = "map", mode = "treev" },
                new { kind = "list", mode = "programs", beside = "map", side = "right", share = 0.35 },
                new { kind = "timeline", mode = "runs", beside = "map", side = "bottom", share = 0.30 },
                new { kind = "details", mode = "selection", side = "tab" }
            }
        })!);
        // ActiveTab already points at the new tab here, which shows that create_tab switched to
        // it.
        var madeDash = ui.ActiveTab;
        check(ui.Tabs.Count == baseline + 1
              && madeDash.Name == "Dashboard" && !madeDash.AutoName && madeDash.Panels.Count == 4
              && created.GetProperty("panels").GetArrayLength() == 4,
            "create_tab builds a whole dashboard in one call, switches to it and returns its panels' ids");
        check(madeDash.MapPanel!.Folder == fixture && madeDash.MapPanel.View == FilesystemViewMode.TreeV,
            "its map shows the folder, in the layout asked for");
        // Pattern matching binds both ratios and checks them to 1e-3. column.B holding two panels
        // means the timeline and the details share one leaf.
        check(madeDash.Layout is { Split: "h", Ratio: var split } && Math.Abs(split - 0.65f) < 1e-3f
              && madeDash.Layout.A is { Split: "v", Ratio: var inner } column && Math.Abs(inner - 0.70f) < 1e-3f
              && column.B.Panels.Count == 2,
            "each panel sits where it was asked to, with its share; a tab placement shares the place");
        // The layout it came with loads: nothing is folded away.
        var reloaded = WorkspaceLayout.Clone(madeDash);
        WorkspaceLayout.Normalize(reloaded, null);
        check(JsonSerializer.Serialize(reloaded) == JsonSerializer.Serialize(madeDash),
            "the new tab needs no repair to load");
        // A workspace without a name takes the first recipe's title; the tab
        // closes below.
        var withPanel = AsJson(Answer("create_tab", new
        {
            activate = false,
            panels = new[]
            {
                new { kind = "custom", recipe = new { title = "Memory by program", source = "programs", steps = new object[] { new { columns = new[] { "memory" } } }, view = new { table = new { } } } }
            }
        })!);
        // The request gives no name, so the tab's name and the panel's title both come from the
        // recipe's title.
        check(withPanel.GetProperty("name").GetString() == "Memory by program"
              && withPanel.GetProperty("panels")[0].GetProperty("title").GetString() == "Memory by program",
            "a workspace without a name takes the first recipe title and returns the panel title");
        // Closed at once, so the tab count used in later checks is back to baseline + 1.
        Answer("close_tab", new { tab = withPanel.GetProperty("tab").GetString() });
        // Refusals, each with its reason, and nothing changed.
        check(Refused("create_tab", new { panels = new object[] { new { kind = "map" }, new { kind = "map" } } }).Contains("at most one map"),
            "a second map is refused with the reason");
        check(Refused("create_tab", new { panels = new object[] { new { kind = "gauges" } } }).Contains("kind must be one of"),
            "an unknown kind is refused, listing the kinds");
        check(Refused("create_tab", new { panels = new object[] { new { kind = "list", mode = "treev" } } }).Contains("mode must be one of programs"),
            "a mode of another kind is refused, listing the modes");
        check(Refused("create_tab", new { panels = new object[] { new { kind = "list" }, new { kind = "log", beside = "nowhere" } } }).Contains("no earlier panel"),
            "an unknown ref is refused");
        check(Refused("create_tab", new { template = "Disk", panels = new object[] { new { kind = "list" } } }).Contains("not both"),
            "a template with panels is refused");
        // A folder is accepted only as an absolute path; a path relative to no drive is refused by
        // its wording.
        check(Refused("create_tab", new { template = "Disk", folder = "relative\\path" }).Contains("absolute"),
            "a relative folder is refused");
        // cache is the session's own runtime folder, so asking a map to show it must be refused.
        check(Refused("create_tab", new { template = "Disk", folder = cache }).Contains("own data"),
            "BrariVo's own data folder stays out of MCP");
        check(Refused("create_tab", new { panels = new object[] { new { kind = "world", folder = fixture } } }).Contains("has no folder"),
            "a folder for a kind without one is refused");
        check(Refused("create_tab", new { panels = new object[] { new { kind = "list", x = 3 } } }).Contains("unknown field"),
            "an unknown panel field is refused");
        check(Refused("create_tab", new { panels = new object[] { new { kind = "list", side = "middle" } } }).Contains("side must be one of"),
            "an unknown side is refused, listing the sides");
        // A physical-device path and a path with the extended-length prefix are both refused as
        // not absolute, even though they start with backslashes.
        check(Refused("create_tab", new { template = "Disk", folder = @"\\.\PhysicalDrive0" }).Contains("absolute")
              && Refused("create_tab", new { template = "Disk", folder = @"\\?\C:\" }).Contains("absolute"),
            "device and \\\\?\\ paths are refused");
        // Built under the user profile the same way on any machine; the refusal is checked by its
        // wording only.
        string releaseInner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                            ".brarivo", "release-keys", "inner");
        check(Refused("create_tab", new { template = "Disk", folder = releaseInner }).Contains("release keys"),
            "the release keys stay out of MCP");
        // After every refusal above, the tab count and the active tab are exactly as the dashboard
        // left them.
        check(ui.Tabs.Count == baseline + 1 && ui.ActiveTab == madeDash, "refused requests change nothing");

        // Tabs open without switching to them, up to 12.
        var extra = new List<string>();
        // With activate false, each new tab opens in the background, and its id is kept for
        // closing. The loop stops at twelve tabs, so the next request must hit the limit.
        while (ui.Tabs.Count < 12)
            extra.Add(AsJson(Answer("create_tab", new { activate = false })!).GetProperty("tab").GetString()!);
        check(ui.ActiveTab == madeDash && Refused("create_tab", new { activate = false }).Contains("At most 12 tabs"),
            "tabs open without switching, up to 12");
        // Closing the extra tabs by id brings the count back to the baseline plus the dashboard.
        foreach (string tab in extra) Answer("close_tab", new { tab });
        check(ui.Tabs.Count == baseline + 1, "and close again");

        // Tabs: rename, and change how a tab shows things.
        Answer("update_tab", new { name = "Renamed", lens = "type", metric = "files", show_programs = false });
        check(madeDash != null && madeDash.Name == "Renamed"
              && madeDash.Context is { Lens: MapLens.Type, Metric: AreaMetric.Files, ShowProcesses: false },
            "update_tab renames and changes how the tab shows things");
        // Only the active tab freezes, and while frozen it refuses the map
        // requests it would otherwise take.
        check(Refused("update_tab", new { tab = ui.Tabs[0].Id, frozen = true }).Contains("active tab"),
            "only the active tab freezes");
        Answer("update_tab", new { frozen = true });
        // While the active tab is frozen, open_folder on it is refused with a reason that mentions
        // the freeze.
        check(ui.Frozen && Refused("open_folder", new { folder = fixture }).Contains("frozen"),
            "a frozen tab refuses map changes until it returns to Live");
        Answer("update_tab", new { frozen = false });
        check(!ui.Frozen, "and returns to Live");

        // Panels: add, change, move and remove.
        var added = AsJson(Answer("add_panel", new { panel = new { kind = "world", side = "bottom", share = 0.4 } })!);
        string added_id = added.GetProperty("panel").GetString()!;
        var addedPanel = madeDash.Panel(added_id);
        check(addedPanel != null && addedPanel.Kind == PanelKind.World
              && WorkspaceLayout.LeafOf(madeDash.Layout, added_id) != null,
            "add_panel places a panel beside the map by default");
        string listId = madeDash.Panels.First(p => p.Kind == PanelKind.List).Id;
        // The dashboard's list panel was created in programs mode, so this changes both its mode
        // and its filter text.
        Answer("update_panel", new { panel = listId, mode = "connections", filter = "chrome" });
        var listPanel = madeDash.Panel(listId);
        check(listPanel != null && listPanel.ListOf == ListMode.Connections && listPanel.Filter?.Text == "chrome",
            "update_panel changes a list's mode and filter");
        // The world panel now takes its filter from the list. Asking the list to follow the world
        // panel would close a loop, so it is refused.
        Answer("update_panel", new { panel = added_id, filter_follows = listId });
        check(madeDash.Panel(added_id)!.FilterFollows == listId
              && Refused("update_panel", new { panel = listId, filter_follows = added_id }).Contains("circle"),
            "a panel uses another's filter, and a circle is refused");
        // A world panel has no modes to choose from, so any mode is refused.
        check(Refused("update_panel", new { panel = added_id, mode = "programs" }).Contains("no modes"),
            "a mode for a panel without modes is refused");
        // side tab with beside moves the panel into the list's own leaf rather than splitting it.
        Answer("move_panel", new { panel = added_id, beside = listId, side = "tab" });
        check(WorkspaceLayout.LeafOf(madeDash.Layout, listId)!.Panels.Contains(added_id),
            "move_panel moves a panel beside another");
        Answer("remove_panel", new { panel = added_id });
        // The removed id no longer resolves. The list's FilterFollows stays empty, since its
        // earlier request to follow that panel was refused.
        check(madeDash.Panel(added_id) == null && madeDash.Panel(listId)!.FilterFollows == "",
            "remove_panel removes it");

        // Another tab's map accepts a folder without switching to that tab.
        var other = ui.Tabs.First(t => !ReferenceEquals(t, madeDash) && t.MapPanel != null);
        Answer("open_folder", new { tab = other.Id, folder = fixture });
        check(other.MapPanel!.Folder == fixture && ui.ActiveTab == madeDash,
            "open_folder on another tab sets its map's folder without switching");
        // The active map opens the fixture, as it would a person's folder.
        Answer("open_folder", new { folder = fixture });
        // open_folder on the active map only queues a command, so it must be dispatched before the
        // session starts opening the folder. The wait then polls until the root is the fixture and
        // the phase is Live.
        await ui.DispatchCommandsAsync();
        await wait(() => session.Status.Root == fixture && session.Status.Phase == "Live",
            "the active map opens the folder");
        // The same navigation an open panel's search field makes: into the
        // folder, never outside it.
        Answer("focus", new { path = Path.Combine(fixture, "inner") });
        check(focused == Path.Combine(fixture, "inner"), "focus shows a folder inside the map's folder");
        // The temp folder lies outside the fixture, which the map shows, so focus refuses it.
        check(Refused("focus", new { path = Path.GetTempPath() }).Contains("not inside"),
            "a folder outside the map's folder is refused");
        // A process, chosen by PID; an unknown PID is refused.
        await wait(() => session.ProcessSnapshot.Processes.Any(p => p.Pid == Environment.ProcessId)
              && session.Investigation.Generation == session.Generation,
            "own process sampled, panels prepared");
        Answer("select", new { pid = Environment.ProcessId });
        // Selection is compared by process key, not PID, since the window selects by that key.
        check(ui.Selected?.Key == session.ProcessSnapshot.Processes.First(p => p.Pid == Environment.ProcessId).Key,
            "select picks a running program by its PID");
        check(Refused("select", new { pid = int.MaxValue }).Contains("No running program"),
            "an unknown PID is refused");

        // Rescan is queued like the user's own.
        Answer("rescan", new { });
        check(ui.HasCommands, "rescan is queued like the user's own");
        await ui.DispatchCommandsAsync();

        // get_view reports what runs and what each tab watches.
        var monitoring = AsJson(Answer("get_view", new { })!);
        // Four collectors are expected in the monitoring block, and every tab entry must carry a
        // subject property.
        check(monitoring.GetProperty("monitoring").GetProperty("collectors").GetArrayLength() == 4
              && monitoring.GetProperty("tabs").EnumerateArray().All(t => t.TryGetProperty("subject", out _)),
            "get_view says what BrariVo monitors and what each tab watches");

        // get_panel reads what a panel shows, background tabs included: panels
        // without prepared rows say they are unavailable.
        var timelineId = madeDash.Panels.First(p => p.Kind == PanelKind.Timeline).Id;
        // The timeline sits behind details in its leaf and has no prepared rows, so the read
        // answers unavailable without bringing the panel forward.
        check((await Then(new { panel = timelineId })).GetProperty("state").GetString() == "unavailable",
            "a hidden panel without prepared rows reports unavailable without showing it");
        // The other tab's first panel is read while the dashboard stays active; the answer flags
        // it as a background read.
        var mapRead = await Then(new { panel = other.Panels[0].Id });
        check(mapRead.GetProperty("background").GetBoolean() && ui.ActiveTab == madeDash,
            "a background read leaves the active tab unchanged");
        // The Timeline sits behind Details in its place: show brings it forward.
        Answer("update_panel", new { panel = timelineId, show = true });
        // show makes the timeline the leaf's active panel, in front of the details panel it shares
        // the place with.
        check(WorkspaceLayout.LeafOf(madeDash.Layout, timelineId)!.ActivePanel == timelineId,
            "update_panel show brings a panel to the front");
        // A collapsed panel is not shown.
        WorkspaceLayout.LeafOf(madeDash.Layout, timelineId)!.Collapsed = true;
        var collapsedView = AsJson(Answer("get_view", new { })!);
        var collapsedPanel = collapsedView.GetProperty("tabs").EnumerateArray().First(t => t.GetProperty("id").GetString() == madeDash.Id)
                                          .GetProperty("panels").EnumerateArray().First(p => p.GetProperty("id").GetString() == timelineId);
        check(!collapsedPanel.GetProperty("shown").GetBoolean(),
            "collapsed panels are not reported as shown");
        // A collapsed panel without rows reads as unavailable, just as a hidden one does.
        check((await Then(new { panel = timelineId })).GetProperty("state").GetString() == "unavailable",
            "a collapsed panel without compatible rows reports unavailable");
        Answer("update_panel", new { panel = timelineId, show = true });
        // An explicit show from an Arrange request also clears the leaf's Collapsed flag.
        check(!WorkspaceLayout.LeafOf(madeDash.Layout, timelineId)!.Collapsed,
            "explicit Arrange show restores a collapsed panel");
        // A panel without rows answers with a note, not an empty table.
        var emptyPanel = await Then(new { panel = timelineId });
        check(emptyPanel.GetProperty("rows").GetArrayLength() == 0
              && emptyPanel.GetProperty("note").GetString()!.Length > 0,
            "a panel without rows answers with a note");
        // A fixed time in UTC comes back in the machine's local time, so no
        // check depends on where it runs.
        // Prepared rows in the panel's own shape: counts as numbers, times as
        // local text, an unknown value as nothing at all.
        var when = new DateTime(2026, 10, 24, 8, 0, 0, DateTimeKind.Utc);
        // Offers 120 rows straight to the panel. Row i holds the name "p" + i, a count of i as a
        // long, the fixed time, and a CPU value of i * 0.5, except row 0, whose CPU is NaN.
        ui.TestOfferTable(timelineId, ["Program", "Runs", "First start", "CPU"],
                          Enumerable.Range(0, 120)
                                    .Select(i => new object[] { "p" + i, (long)i, when, i == 0 ? double.NaN : i * 0.5 })
                                    .ToArray());
        // offset 10 and limit 5 should return rows p10 to p14. The first of them has count 10 and
        // CPU 10 * 0.5 = 5, while total still reports all 120 rows.
        var readPage = await Then(new { panel = timelineId, offset = 10, limit = 5 });
        var pageRows = readPage.GetProperty("rows");
        var firstRow = pageRows[0];
        // The time is compared only up to the minute, formatted with the invariant culture, so the
        // check does not depend on how seconds or the UTC offset are written.
        check(readPage.GetProperty("total").GetInt32() == 120
              && pageRows.GetArrayLength() == 5 && readPage.GetProperty("columns").GetArrayLength() == 4
              && firstRow[0].GetString() == "p10" && firstRow[1].GetInt64() == 10
              && firstRow[3].GetDouble() == 5
              && firstRow[2].GetString()!.StartsWith(when.ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal),
            "get_panel returns the rows shown, a page at a time, numbers as numbers and times local");
        // offset 0 with no limit starts at row p0, which is the NaN row. This check depends on
        // how offset is counted.
        var unknown = await Then(new { panel = timelineId, offset = 0 });
        // Row p0 holds the NaN CPU value, and the answer must give it as JSON null rather than a
        // number.
        check(unknown.GetProperty("rows")[0][3].ValueKind == JsonValueKind.Null,
            "an unknown value is null, never 0");
        // Monitoring: set_monitoring goes through the window's Monitoring menu.
        check(Refused("set_monitoring", new { }).Contains("Nothing to change"),
            "set_monitoring needs something to change");
        check(Refused("set_monitoring", new { count_traffic = false }).Contains("only start"),
            "traffic counting only starts");
        // In this window file activity cannot start: the refusal names administrator rights being
        // turned off.
        check(Refused("set_monitoring", new { file_activity = true }).Contains("Administrator rights are turned off"),
            "tracing is refused when BrariVo may not ask Windows for administrator rights");
        // Pausing processes is queued like the Monitoring menu's own command and takes effect only
        // when dispatched.
        Answer("set_monitoring", new { processes = false });
        await ui.DispatchCommandsAsync();
        check(!session.Workspace.ProcessMonitoring && !session.ProcessEnabled,
            "set_monitoring pauses process monitoring, as the Monitoring menu does");
        // With programs paused, nothing samples them, so selecting or watching one
        // is refused with the reason instead of answering with a stale snapshot.
        check(Refused("select", new { pid = Environment.ProcessId }).Contains("set_monitoring")
              && Refused("update_tab", new { watch_process = Environment.ProcessId }).Contains("set_monitoring"),
            "with programs paused, select and watch say why, and what resumes them");
        var paused = AsJson(Answer("get_view", new { })!);
        // The first collector in get_view's list is taken to be the process collector; its state
        // must read paused.
        var pausedProcesses = paused.GetProperty("monitoring").GetProperty("collectors")[0];
        check(pausedProcesses.GetProperty("state").GetString() == "paused",
            "get_view says process monitoring is paused");
        // Resuming it sets the workspace and the running session together, so
        // the lists sample again.
        Answer("set_monitoring", new { processes = true });
        await ui.DispatchCommandsAsync();
        // The wait requires a live, unexited entry for this process with valid memory, so it
        // passes only once a fresh sample has been taken after resuming.
        await wait(() => session.ProcessEnabled && session.ProcessSnapshot.Processes.Any(p
                       => p.Pid == Environment.ProcessId && !p.ExitedUtc.HasValue && p.MemoryValid),
                   "process monitoring resumes, sampling again");
        // paused_all pauses and resumes everything at once.
        Answer("set_monitoring", new { paused_all = true });
        await ui.DispatchCommandsAsync();
        check(session.PausedAll && !session.ProcessEnabled, "paused_all pauses everything");
        Answer("set_monitoring", new { paused_all = false });
        await ui.DispatchCommandsAsync();
        // Resuming everything must bring back the map's Live phase and a fresh process sample
        // before the watching checks run.
        await wait(() => !session.PausedAll && session.ProcessEnabled && session.Status.Phase == "Live"
                       && session.ProcessSnapshot.Processes.Any(p => p.Pid == Environment.ProcessId && !p.ExitedUtc.HasValue && p.MemoryValid),
                   "everything resumes, the map watching and programs sampled again");

        // Watching: the request carries every change, so get_view moves with it.
        var self = session.ProcessSnapshot.Processes.First(p => p.Pid == Environment.ProcessId && !p.ExitedUtc.HasValue);
        string defaultMapId = madeDash.MapPanel!.Id;
        Answer("update_tab", new { watch_process = Environment.ProcessId });
        // The tab's Spectate target and the session's investigation request must be the same
        // value, showing that the session watches what the tab names.
        check(madeDash.Context!.Spectate is { Kind: SpectateKind.Process } watched && watched.Identity == self.Key
              && session.InvestigationRequest.Spectate == watched,
            "watch_process makes one process the tab's subject, and the session watches it");
        Answer("update_tab", new { watch_app = self.ExecutablePath });
        // An application subject is matched on the executable path without regard to case.
        // get_view reports its kind as app.
        check(madeDash.Context.Spectate is { Kind: SpectateKind.Application, Identity: var app }
              && app.Equals(self.ExecutablePath, StringComparison.OrdinalIgnoreCase)
              && AsJson(Answer("get_view", new { })!).GetProperty("tabs").EnumerateArray()
                     .First(t => t.GetProperty("id").GetString() == madeDash.Id)
                     .GetProperty("subject").GetProperty("kind").GetString() == "app",
            "watch_app makes every copy of a program the subject, and get_view says so");
        // A random file name is used so that no running program can match it.
        check(Refused("update_tab", new { watch_app = "no-such-program-" + Guid.NewGuid().ToString("N")[..6] + ".exe" }).Contains("No running program named"),
            "an unknown program name is refused");
        // An empty watch_app together with watch_process is still refused as asking for both.
        check(Refused("update_tab", new { watch_app = "", watch_process = 1 }).Contains("not both"),
            "watch_app and watch_process together are refused");
        // The rename in the same request is not applied either: a refused update_tab leaves the
        // name as Renamed.
        check(Refused("update_tab", new { name = "Changed", watch_process = int.MaxValue }).Contains("No running program") && madeDash.Name == "Renamed",
            "a refused update_tab changes nothing, its name included");
        // A List follows the tab's subject, spelled "tab" next to names and
        // paths.
        Answer("update_panel", new { panel = listId, app = "tab" });
        check(madeDash.Panel(listId) is { FollowTab: true, Target: null }
              && PanelInputs.AppOf(madeDash, madeDash.Panel(listId)!) == madeDash.Context.Spectate,
            "a List follows the tab's subject when asked");
        var followView = AsJson(Answer("get_view", new { })!);
        var followPanel = followView.GetProperty("tabs").EnumerateArray().First(t => t.GetProperty("id").GetString() == madeDash.Id)
                                     .GetProperty("panels").EnumerateArray().First(p => p.GetProperty("id").GetString() == listId);
        check(followPanel.GetProperty("app").GetString() == "tab",
            "get_view says what app a panel shows");
        // Giving a path instead switches FollowTab off and fixes an application target for this
        // panel alone.
        Answer("update_panel", new { panel = listId, app = self.ExecutablePath });
        check(madeDash.Panel(listId) is { FollowTab: false } fixedPanel
              && fixedPanel.Target is { Kind: SpectateKind.Application } target
              && target.Identity.Equals(self.ExecutablePath, StringComparison.OrdinalIgnoreCase),
            "or one app of its own");
        // app = "all" clears both FollowTab and the target, so the list shows every program.
        Answer("update_panel", new { panel = listId, app = "all" });
        check(madeDash.Panel(listId) is { FollowTab: false, Target: null },
            "or every program again");
        // A map takes no app, and Details shows the selection or one app,
        // never everything.
        check(Refused("update_panel", new { panel = defaultMapId, app = "tab" }).Contains("shows no app"),
            "a map takes no app");
        string detailsId = madeDash.Panels.First(p => p.Kind == PanelKind.Details).Id;
        // Details refuses all, and the reason mentions the selection.
        check(Refused("update_panel", new { panel = detailsId, app = "all" }).Contains("selection"),
            "Details shows the selection or one app, never everything");
        // Asking Details to follow the tab also switches its mode to App.
        Answer("update_panel", new { panel = detailsId, app = "tab" });
        check(madeDash.Panel(detailsId) is { DetailsOf: DetailsMode.App, FollowTab: true },
            "Details follows the tab's subject when asked");
        // The details panel goes back to selection mode first, then an empty watch_app clears both
        // the tab's subject and the session's watch.
        Answer("update_panel", new { panel = detailsId, mode = "selection" });
        Answer("update_tab", new { watch_app = "" });
        check(madeDash.Context.Spectate == null && session.InvestigationRequest.Spectate == null,
            "an empty watch_app stops watching");
        // Only the active tab's map pauses its watching.
        string mapId = madeDash.MapPanel!.Id;
        // A list panel cannot pause watching, and a map on a background tab cannot either.
        check(Refused("update_panel", new { panel = listId, watching = false }).Contains("Only a map"),
            "only a map pauses watching");
        check(Refused("update_panel", new { tab = other.Id, panel = other.MapPanel!.Id, watching = false }).Contains("active tab"),
            "only the active tab's map");
        // Pausing the active map's watching is queued like the user's own command and is
        // dispatched before resuming.
        Answer("update_panel", new { panel = mapId, watching = false });
        check(ui.HasCommands, "pausing a map's watching is queued like the user's own");
        await ui.DispatchCommandsAsync();
        Answer("update_panel", new { panel = mapId, watching = true });
        await ui.DispatchCommandsAsync();
        // Resuming reads the folder fresh and watches it again, as the
        // Monitoring menu's own resume does.
        await wait(() => session.Status.Root == fixture && session.Status.Phase == "Live",
                   "and resuming reads the folder and watches it again");
        // A relative folder sinks the whole request, so the mode change to programs in it is not
        // applied either.
        check(Refused("update_panel", new { panel = listId, mode = "programs", folder = "relative" }).Contains("absolute")
              && madeDash.Panel(listId)!.ListOf == ListMode.Connections,
            "a refused update_panel changes nothing, its mode included");

        // Switching and closing tabs.
        Answer("switch_tab", new { tab = ui.Tabs[0].Name });
        check(ui.ActiveTab == ui.Tabs[0], "switch_tab switches by name");
        Answer("close_tab", new { tab = madeDash.Id });
        check(!ui.Tabs.Contains(madeDash) && ui.Tabs.Count == baseline, "close_tab closes a tab");
        while (ui.Tabs.Count > 1) Answer("close_tab", new { tab = ui.Tabs[^1].Id });
        check(Refused("close_tab", new { tab = ui.Tabs[0].Id }).Contains("last tab"), "the last tab stays");
        // Every request the session made is kept in its own list, refused ones
        // with their reason.
        check(ui.McpRecords.Any(r => r.Refusal != null)
              && ui.McpRecords.Any(r => r.Tool == "create_tab" && r.Refusal == null && r.Summary.Contains("Dashboard")),
            "the session's requests are kept, refused ones with their reason");
        // 120 refused requests in a row overflow the list. The check expects exactly 100 entries,
        // the newest of them a refusal.
        for (int i = 0; i < 120; i++) Refused("switch_tab", new { tab = "missing" });
        check(ui.McpRecords.Count == 100 && ui.McpRecords[^1].Refusal != null,
            "the request list keeps the newest 100");
        // Runs on the same session and window, now down to a single tab.
        await TraceProgramBoundaryChecks(session, ui, fixture, check, wait);

        // The schemas and the refusals name the offered map layouts.
        string described = JsonSerializer.Serialize(McpTools.List());
        check(described.Contains("map: disk_map, nested_circles, treev.", StringComparison.Ordinal)
              && !described.Contains("nested_regions", StringComparison.Ordinal)
              && !described.Contains("folder_bands", StringComparison.Ordinal),
            "schemas advertise the three offered map layouts");
        check(Refused("create_tab", new { panels = new[] { new { kind = "map", mode = "unknown" } } })
              .Contains("mode must be one of disk_map, nested_circles, treev.", StringComparison.Ordinal),
            "refusals list the three offered map layouts");
        // Each legacy mode name is still read in requests, but every answer reports it as
        // nested_circles.
        foreach (string legacyMode in new[] { "nested_regions", "folder_bands" })
        {
            // `create_tab` reads the legacy request, and the answer speaks the
            // offered mode's name for it.
            var legacyTab = AsJson(Answer("create_tab", new { activate = false, panels = new[] { new { kind = "map", mode = legacyMode } } })!);
            string legacyTabId = legacyTab.GetProperty("tab").GetString()!;
            string legacyMapId = legacyTab.GetProperty("panels")[0].GetProperty("id").GetString()!;
            check(legacyTab.GetProperty("panels")[0].GetProperty("mode").GetString() == "nested_circles"
                  && ui.Tabs.Single(t => t.Id == legacyTabId).MapPanel is { View: FilesystemViewMode.NestedCircles },
                $"create_tab reads and reports {legacyMode} as Nested circles");

            // `update_panel` and `get_view` do the same, once there is a map to
            // change rather than one just created.
            Answer("update_panel", new { tab = legacyTabId, panel = legacyMapId, mode = "disk_map" });
            var legacyPanel = AsJson(Answer("update_panel", new { tab = legacyTabId, panel = legacyMapId, mode = legacyMode })!);
            var legacyView = AsJson(Answer("get_view", new { })!);
            var inLegacyTab = legacyView.GetProperty("tabs").EnumerateArray().Single(t => t.GetProperty("id").GetString() == legacyTabId);
            check(legacyPanel.GetProperty("mode").GetString() == "nested_circles"
                  && inLegacyTab.GetProperty("map").GetProperty("layout").GetString() == "nested_circles"
                  && inLegacyTab.GetProperty("panels")[0].GetProperty("mode").GetString() == "nested_circles",
                $"update_panel and get_view report {legacyMode} as Nested circles");
            // The background tab is closed before the next legacy name, so each pass starts from
            // the same tabs.
            Answer("close_tab", new { tab = legacyTabId });
        }
        // ActChecks and the readback suite run last, on the same window and session at the Arrange
        // level.
        await ActChecks(ui, session, cache, fixture, check, wait);
        await McpPanelReadbackTests.RunAsync(session, ui, fixture, check);
    }

    // The Trace list's one button for each pick, live trace and start, with
    // and without Pro.
    private static void TraceListButtonChecks(Action<bool, string> check)
    {
        // With Pro, Stop shows only when a program is picked and its trace is live or starting;
        // otherwise Start shows. For example, picked with nothing live or starting gives Start,
        // while picked and starting gives Stop. Without Pro every combination shows Pro.
        foreach (var (picked, live, starting, expected) in new (bool, bool, bool, CompactUi.TraceListAction)[]
                 {
                     (false, false, false, CompactUi.TraceListAction.Start),
                     (false, false, true, CompactUi.TraceListAction.Start),
                     (false, true, false, CompactUi.TraceListAction.Start),
                     (false, true, true, CompactUi.TraceListAction.Start),
                     (true, false, false, CompactUi.TraceListAction.Start),
                     (true, false, true, CompactUi.TraceListAction.Stop),
                     (true, true, false, CompactUi.TraceListAction.Stop),
                     (true, true, true, CompactUi.TraceListAction.Stop)
                 })
        {
            check(CompactUi.TraceListButton(picked, live, starting, true) == expected,
                  $"Trace list shows only {expected} with Pro, picked={picked}, live={live}, starting={starting}");
            check(CompactUi.TraceListButton(picked, live, starting, false) == CompactUi.TraceListAction.Pro,
                  $"Trace list shows only BrariVo Pro without Pro, picked={picked}, live={live}, starting={starting}");
        }
    }

    // MCP acts on a folder or program the user chose without activating a trace
    // and without enabling file activity collectively. The request boundary is
    // the same public `CompactUi.McpAnswer` route used by MCP.
    private static async Task TraceProgramBoundaryChecks(SessionController session, CompactUi ui, string fixture,
                                                         Action<bool, string> check,
                                                         Func<Func<bool>, string, Task> wait)
    {
        // Fixed paths used only as the identities of chosen and watched programs; no check here
        // runs them.
        const string Chosen = @"C:\workspace-fixture\chosen.exe";
        const string Watched = @"C:\workspace-fixture\watched.exe";
        // The answer is serialized at once, so this helper suits only tools that answer
        // synchronously; shown paths are ignored.
        JsonElement Answer(string tool, object? args)
            => JsonSerializer.SerializeToElement(ui.McpAnswer("tests", tool, JsonSerializer.SerializeToElement(args), _ => { }, default));

        // Remembered so that the finally block can switch back before closing the Disk tab.
        string previous = ui.ActiveTab.Id;
        // The Disk map must be Live over the fixture before the scope checks, which switch to it.
        string map = TabOf(Answer("create_tab", new { template = "Disk", folder = fixture }));
        await wait(() => session.Status.Root.Equals(fixture, StringComparison.OrdinalIgnoreCase) && session.Status.Phase == "Live",
                   "trace boundary map is live");
        // No tool in the catalog is named trace_program.
        check(McpTools.Find("trace_program") == null, "MCP exposes no direct program-tracing route");

        // Every request MCP may make keeps the traced programs as they were.
        async Task ScopeKeptAsync(string[] expected, string description)
        {
            void Kept(string tool)
                => check(session.Application.TracedPrograms.SequenceEqual(expected),
                         tool + " preserves stored tracing scope " + description);

            check(session.Application.TracedPrograms.SequenceEqual(expected),
                  "the trace boundary fixture starts " + description);
            Answer("switch_tab", new { tab = map });
            // File activity is started from the session side without elevation, then MCP asks for
            // it to be on. The answer must say it was already on, and no elevated helper process
            // may appear.
            await session.SetFileIoEnabledAsync(true, false);
            await wait(() => session.FileIoSnapshot.Enabled, "the unelevated trace is visible to MCP");
            JsonElement monitoring = Answer("set_monitoring", new { file_activity = true });
            await ui.DispatchCommandsAsync();
            check(monitoring.GetProperty("requested")[0].GetString() == "file activity tracing was already on"
                  && !session.Tracing.HelperProcessId.HasValue,
                  "MCP handles file activity on for an unelevated running trace");
            Kept("set_monitoring on");
            // Turning file activity off through MCP stops the unelevated trace, and the stored
            // program scope still does not change.
            Answer("set_monitoring", new { file_activity = false });
            await ui.DispatchCommandsAsync();
            check(!session.FileIo.Snapshot().Enabled, "MCP stops the unelevated file activity trace");
            Kept("set_monitoring off");
            // Watching an app and then clearing the watch, while renaming in the same request,
            // must leave the traced programs alone.
            Answer("update_tab", new { tab = map, watch_app = Watched });
            await ui.DispatchCommandsAsync();
            check(ui.ActiveTab.Context?.Spectate?.Identity == Watched, "MCP update_tab sets the fixture watch");
            Kept("watch_app in update_tab");
            Answer("update_tab", new { tab = map, watch_app = "", name = "Trace boundary map" });
            Kept("update_tab clearing About and renaming");
            // Every template is opened in the background, its commands dispatched, the scope
            // checked and the tab closed again.
            foreach (string template in WorkspaceLayout.Templates)
            {
                string tab = TabOf(Answer("create_tab", new { template, activate = false }));
                await ui.DispatchCommandsAsync();
                Kept("create_tab " + template);
                Answer("close_tab", new { tab });
            }

            // A workspace definition about the watched program, holding one details panel in app
            // mode and a layout that names that panel by its ref.
            var definition = new
            {
                workspace = 1,
                name = "Watched program",
                watch = new { kind = "app", identity = Watched, label = "Watched" },
                panels = new[] { new { kind = "details", @ref = "details", mode = "app" } },
                layout = new { panels = new[] { "details" } }
            };
            // Each application gets a fresh request id.
            string saved = TabOf(Answer("apply_workspace", new { definition, request_id = Guid.NewGuid().ToString("N") }));
            await ui.DispatchCommandsAsync();
            Kept("apply_workspace");
            // The applied tab is copied into the application's saved workspaces so that opening it
            // by id can find it.
            session.Application.Settings.Workspaces.Add(WorkspaceLayout.Clone(
                session.Settings.Workspaces.Single(t => t.Id == saved)));
            var open = JsonSerializer.SerializeToElement(new { workspace_id = saved });
            // The callback switches this window to the given tab and returns the session's view id
            // with the now-active tab's id, as a window hosting the workspace would.
            object? opened = ApplicationHost.McpOpenSavedWorkspace(session.Application, new McpLink.Request(1, "tests", "open_workspace", open),
                                                                   id =>
                                                                   {
                                                                       Answer("switch_tab", new { tab = id });
                                                                       return (session.ViewId, ui.ActiveTab.Id);
                                                                   },
                                                                   (_, _) => { });
            await ui.DispatchCommandsAsync();
            check(TabOf(JsonSerializer.SerializeToElement(opened)) == saved
                  && ui.ActiveTab.Context?.Spectate?.Identity == Watched,
                  "MCP open_workspace opens the saved workspace about the watched program");
            Kept("open_workspace");
            // The Disk tab becomes active again before the saved tab is closed, and the saved copy
            // is removed from the application's settings.
            Answer("switch_tab", new { tab = map });
            Answer("close_tab", new { tab = saved });
            session.Application.Settings.Workspaces.RemoveAll(t => t.Id == saved);
        }

        try
        {
            // The first pass starts with no traced programs at all.
            await ScopeKeptAsync([], "with empty program scope");

            // The user's own action, not MCP, chooses the program. With elevation off, a Trace tab
            // opens and records the program, but no collection starts and no helper runs.
            await ui.StartProgramTraceFromUserAsync(new SpectateTarget(SpectateKind.Application, Chosen, "chosen"), false);
            WorkspaceTab trace = ui.ActiveTab;
            check(trace.Template == "Trace" && trace.Name == "Trace · chosen"
                  && session.Application.HasProgramTrace(trace.Id, Chosen)
                  && !session.FileIo.Snapshot().Enabled && !session.Tracing.HelperProcessId.HasValue,
                  "the user action opens the Trace tab and chooses the program without activating a trace when elevation is disabled");
            // The same path in upper case finds the existing Trace tab, so paths are matched
            // without regard to case and only one Trace tab exists.
            await ui.StartProgramTraceFromUserAsync(new SpectateTarget(SpectateKind.Application, Chosen.ToUpperInvariant(), "chosen"), false);
            check(ui.ActiveTab == trace && ui.Tabs.Count(WorkspaceLayout.IsTraceTab) == 1,
                  "the same executable reuses its existing Trace tab");

            // See reads the Trace list's offered row like any other panel's.
            PanelState files = trace.Panels.Single(p => p.ListOf == ListMode.FilesItTouches);
            var observed = new TraceFileRow(@"D:\trace-fixture\some.bin", "some.bin", @"D:\trace-fixture",
                                            1, 16, 0, 0, 1, 0, 0, DateTime.UtcNow, DateTime.UtcNow, true, false);
            ui.TestOfferTable(files.Id, CompactUi.TraceHeaders, new object[][] { CompactUi.TraceCells(observed) });
            // See is the lowest level that reads. It is restored to Arrange in the finally block,
            // since later requests change things.
            session.Settings.McpLevel = McpLevel.See;
            try
            {
                JsonElement read = JsonSerializer.SerializeToElement(
                    await (Task<object?>)ui.McpAnswer("tests", "get_panel", JsonSerializer.SerializeToElement(new { panel = files.Id }), _ => { }, default)!);
                // Column 1 holds the folder, column 2 the read bytes as a number, and column 3 an
                // unknown value that must come back as null.
                check(read.GetProperty("mode").GetString() == "files_it_touches"
                      && read.GetProperty("rows")[0][1].GetString() == observed.Folder
                      && read.GetProperty("rows")[0][2].GetInt64() == observed.ReadBytes
                      && read.GetProperty("rows")[0][3].ValueKind == JsonValueKind.Null,
                      "See reads the Trace list's offered row outside the maps, with the same folder, requested bytes and unknown cells");
            }
            finally { session.Settings.McpLevel = McpLevel.Arrange; }

            // Both the clone and the export are taken while the Trace tab still has its chosen
            // program, before later requests change its subject.
            WorkspaceTab launcher = WorkspaceLayout.Clone(trace);
            JsonElement exported = WorkspaceDefinition.Export(trace);
            await ScopeKeptAsync([Chosen], "with a user-selected program");

            // Changing a Trace tab's subject or closing it removes its program.
            Answer("update_tab", new { tab = trace.Id, watch_app = Watched });
            await wait(() => session.Application.TracedPrograms.Count == 0, "an About change removes the old trace program");
            check(session.Application.TraceScopes.Length == 0 && trace.Context?.Spectate?.Identity == Watched,
                  "MCP may change the Trace tab's subject and removes the earlier scope without adding the new subject");
            // A second Trace tab opened by the user and then closed through MCP also leaves no
            // traced programs and no scopes.
            Answer("close_tab", new { tab = trace.Id });
            await ui.StartProgramTraceFromUserAsync(new SpectateTarget(SpectateKind.Application, Chosen, "chosen"), false);
            Answer("close_tab", new { tab = ui.ActiveTab.Id });
            await wait(() => session.Application.TracedPrograms.Count == 0, "closing a trace via MCP removes the program");
            check(session.Application.TraceScopes.Length == 0, "MCP close_tab clears the associated user trace");

            // An exported Trace layout comes back stopped, about the same program.
            string reopened = TabOf(Answer("apply_workspace", new { definition = exported, request_id = "reopen-trace-fixture", activate = true }));
            check(WorkspaceLayout.IsTraceTab(ui.ActiveTab)
                  && ui.ActiveTab.Context?.Spectate?.Identity == Chosen
                  && !session.Application.HasProgramTrace(reopened, Chosen)
                  && session.Application.TracedPrograms.Count == 0,
                  "applying the exported Trace layout gives a stopped tab about the same program");
            Answer("close_tab", new { tab = reopened });

            // Saving and reopening the launcher's layout keeps its About
            // program and starts no trace.
            string launcherRuntime = Path.Combine(session.Application.Runtime, "trace-la");
            Directory.CreateDirectory(launcherRuntime);
            new UserSettings { Workspaces = [launcher] }.Save(launcherRuntime);
            using (var launched = new ApplicationSession(launcherRuntime))
            {
                // The callback returns a fixed window id and the tab id, so no window is needed to
                // open the saved workspace.
                object? opened = ApplicationHost.McpOpenSavedWorkspace(launched,
                    new McpLink.Request(1, "tests", "open_workspace", JsonSerializer.SerializeToElement(new { workspace_id = launcher.Id })),
                    id => ("fixture-window", id), (_, _) => { });
                check(TabOf(JsonSerializer.SerializeToElement(opened)) == launcher.Id
                      && launched.Settings.Workspaces.FirstOrDefault(t => t.Id == launcher.Id)?.Context?.Spectate?.Identity == Chosen
                      && launched.TraceScopes.Length == 0
                      && !launched.FileIo.Snapshot().Enabled,
                      "saving and reopening the launcher layout keeps its About program and leaves tracing off");
            }
        }
        finally
        {
            // Tracing is turned off and every Trace tab is closed even after a failed check, so
            // the shared session leaves this group as it entered.
            await session.SetFileIoEnabledAsync(false, false);
            foreach (WorkspaceTab tab in ui.Tabs.Where(WorkspaceLayout.IsTraceTab).ToArray())
                Answer("close_tab", new { tab = tab.Id });
            Answer("switch_tab", new { tab = previous });
            Answer("close_tab", new { tab = map });
        }
        // Runs after the cleanup, against a separate application session of its own.
        await SharedTraceScopeChecks(session, check);
    }

    // Program traces belong to the application, not one view: a tab moved
    // between views keeps its trace, and the budget of programs counts every
    // view's distinct paths.
    private static async Task SharedTraceScopeChecks(SessionController session, Action<bool, string> check)
    {
        const string Chosen = @"C:\workspace-fixture\chosen.exe";
        // A separate application session under the shared runtime folder, so traces here cannot
        // mix with the main session's.
        using var app = new ApplicationSession(Path.Combine(session.Application.Runtime, "trace-scope"));
        SessionController first = app.CreateView(new UserSettings { Workspaces = [WorkspaceLayout.CreateTab("Blank")] }, null);
        using var firstUi = new CompactUi(first, () => { }, () => { }, () => { }, false);
        // Arrange lets set_monitoring be asked through this view's windows.
        first.Settings.McpLevel = McpLevel.Arrange;
        // The one request body that every set_monitoring call in this group sends.
        JsonElement on = JsonSerializer.SerializeToElement(new { file_activity = true });

        // Without a map's folder or a chosen program, the start names both ways
        // to give it a scope.
        using (var unscoped = new CompactUi(first, () => { }, () => { }, () => { }, true))
        {
            string refusal = "";
            try { unscoped.McpAnswer("tests", "set_monitoring", on, _ => { }, default); }
            catch (McpRefusal error) { refusal = error.Message; }
            check(refusal == "Open a folder on a map or choose a program to trace first." && !unscoped.HasCommands,
                  "the unscoped start refuses with both ways to provide a scope");
        }

        var chosen = new SpectateTarget(SpectateKind.Application, Chosen, "chosen");
        // "unknown.exe" is not a whole local path, so the action opens no tab and adds no scope.
        await firstUi.StartProgramTraceFromUserAsync(chosen with { Identity = "unknown.exe" }, false);
        check(firstUi.Tabs.Count == 1 && app.TraceScopes.Length == 0,
              "a program without a whole local executable path adds no tab or scope");
        // Without File activity, the request is explained and opens nothing.
        app.Allows = feature => feature != ProFeature.FileIo;
        WorkspaceTab originalTab = firstUi.ActiveTab;
        bool? previousEnforcement = Edition.EnforcedOverride;
        try
        {
            Edition.EnforcedOverride = true;
            await firstUi.StartProgramTraceFromUserAsync(chosen, false);
            // The refusal leaves the window on its original single tab and sets the session's
            // message to the Pro wording for file activity.
            check(firstUi.Tabs.Count == 1
                  && ReferenceEquals(firstUi.ActiveTab, originalTab)
                  && app.TraceScopes.Length == 0
                  && !app.FileIo.Snapshot().Enabled
                  && first.Message == $"{Edition.Describe(ProFeature.FileIo)} is part of BrariVo Pro.",
                  "at the free tab limit Trace this program explains File activity Pro access and opens no tab or trace");
        }
        finally { Edition.EnforcedOverride = previousEnforcement; }
        app.Allows = _ => true;

        // The chosen program now opens a Trace tab, kept as the tab that later moves between
        // views.
        await firstUi.StartProgramTraceFromUserAsync(chosen, false);
        WorkspaceTab sourceTab = firstUi.ActiveTab;
        using (var scoped = new CompactUi(first, () => { }, () => { }, () => { }, true))
        {
            // The start request is accepted and queued without a map, and the application still
            // holds exactly one scope, with nothing collecting yet.
            scoped.McpAnswer("tests", "set_monitoring", on, _ => { }, default);
            check(scoped.HasCommands && app.TraceScopes.Length == 1 && !app.FileIo.Snapshot().Enabled
                  && !app.Tracing.HelperProcessId.HasValue,
                  "the MCP start request accepts a user-chosen scope without a map and leaves the scope unchanged");
        }
        // Starting collection from the view makes the file activity source trace only the chosen
        // program, with no folder roots.
        await first.SetFileIoEnabledAsync(true, false);
        FileIoSnapshot source = app.FileIo.Snapshot();
        check(source is { Roots.Length: 0, Enabled: true }
              && source.Programs.SequenceEqual(new[] { Chosen }),
              "a program-only source uses the path that the user chose");
        // Kept so the move between views below can be checked to keep this very scope.
        ProgramTraceScope firstScope = app.TraceScopes.Single();

        // The second view is created holding the very same tab object, as a tab moved between
        // windows would be.
        SessionController second = app.CreateView(new UserSettings
        {
            Workspaces = [WorkspaceLayout.CreateTab("Blank"), sourceTab]
        }, null);
        using var secondUi = new CompactUi(second, () => { }, () => { }, () => { }, false);
        // Move and save the tab from the first view into the second.
        firstUi.SwitchTab(0, false);
        first.Settings.Workspaces.Remove(sourceTab);
        first.SaveSettings();
        second.SaveSettings();
        check(app.TraceScopes.Single() == firstScope
              && app.HasProgramTrace(sourceTab.Id, Chosen),
              "moving a tab between open views keeps its trace and start time");

        // Stopping the only program trace, with no map folder, stops collection altogether, and
        // the tab stays open in the second view.
        await app.StopProgramTraceAsync(sourceTab.Id);
        check(app.TraceScopes.Length == 0 && !app.FileIo.Snapshot().Enabled
              && secondUi.Tabs.Contains(sourceTab),
              "stopping the last program without a map stops collection and leaves its tab");

        // Fill the app-wide budget, then the fifth distinct program is refused
        // while a duplicate path still shares its trace.
        for (int i = 1; i <= 4; i++)
            await firstUi.StartProgramTraceFromUserAsync(chosen with { Identity = $@"C:\{i}.exe" }, false);
        await secondUi.StartProgramTraceFromUserAsync(chosen with { Identity = @"c:\1.exe" }, false);
        WorkspaceTab duplicate = secondUi.ActiveTab;
        check(app.TraceScopes.Length == 4
              && app.HasProgramTrace(duplicate.Id, @"C:\1.exe"),
              "the app-wide budget counts distinct paths, including traces in other windows");
        // The chosen program is a fifth distinct path, so its existing Trace tab in the second
        // view comes forward without a trace.
        await secondUi.StartProgramTraceFromUserAsync(chosen, false);
        check(ReferenceEquals(secondUi.ActiveTab, sourceTab)
              && app.TraceScopes.Length == 4
              && !app.HasProgramTrace(sourceTab.Id, Chosen),
              "the fifth distinct program's tab opens without a trace");

        // The duplicate tab's trace stops, but C:\1.exe is still held by the first view's tab, so
        // four scopes remain and collection stays off.
        await app.StopProgramTraceAsync(duplicate.Id);
        check(app.TraceScopes.Length == 4
              && app.TraceScopes.Any(s => s.Path == @"C:\1.exe")
              && !app.FileIo.Snapshot().Enabled && !app.Tracing.HelperProcessId.HasValue,
              "stopping a duplicate leaves its other tab's trace selected");
    }

    // Undo, redo, renaming, copying, moving folders into another, recycling to
    // the Recycle Bin, and ending a program: a file change takes hold at once,
    // without asking; changes out in the world ask the user under their name,
    // and the window's Undo and Redo buttons operate on the same journal. Ending
    // or asking is refused where the program is BrariVo's own or part of Windows.
    private static async Task ActChecks(CompactUi ui, SessionController session, string cache, string fixture,
                                         Action<bool, string> check, Func<Func<bool>, string, Task> wait)
    {
        // All file actions work inside a fixture subfolder and a destination folder beside it, so
        // nothing outside the fixture is touched.
        string folder = Path.Combine(fixture, "act");
        string into = Path.Combine(fixture, "act-into");
        Directory.CreateDirectory(Path.Combine(folder, "inner"));
        Directory.CreateDirectory(into);
        string a = Path.Combine(folder, "a.txt"), b = Path.Combine(folder, "b.txt"),
               c = Path.Combine(folder, "c.txt"), copy = Path.Combine(into, "b.txt");
        File.WriteAllText(a, "a");
        File.WriteAllText(c, "c");

        // The cancellation token lets a caller stand for a client that stops waiting.
        object? Answer(string tool, object? args, CancellationToken token = default)
            => ui.McpAnswer("tests", tool, JsonSerializer.SerializeToElement(args), _ => { }, token);
        string Refused(string tool, object? args)
        {
            try { Answer(tool, args); return ""; }
            catch (McpRefusal error) { return error.Message; }
        }

        // SettledJson awaits a pending answer first. A rename answers done with nothing left
        // asking, since a rename inside the fixture is carried out without asking.
        var renamed = await SettledJson(Answer("file_action", new { action = "rename", paths = new[] { a }, name = "b.txt" })!);
        check(renamed.GetProperty("state").GetString() == "done" && File.Exists(b) && !File.Exists(a)
              && ui.McpAsksWaiting == 0,
            "file_action renames at once, without asking");
        // The rename's own summary names the step that undo would take back.
        check(ToJson(Answer("get_view", new { })!).GetProperty("fileSteps").GetProperty("undo").GetString() == "rename a.txt",
            "get_view names the step undo would take back");

        // Undo and redo walk the same journal in turn, moving a.txt and b.txt back and forth.
        await SettledJson(Answer("undo", new { })!);
        check(File.Exists(a) && !File.Exists(b), "undo takes it back, as Ctrl+Z does");

        await SettledJson(Answer("redo", new { })!);
        check(File.Exists(b) && !File.Exists(a), "redo does it again");

        // Copy into the destination keeps the source; move removes it.
        await SettledJson(Answer("file_action", new { action = "copy", paths = new[] { b }, folder = into })!);
        check(File.Exists(copy) && File.Exists(b), "file_action copies into a folder");

        await SettledJson(Answer("file_action", new { action = "move", paths = new[] { c }, folder = into })!);
        check(File.Exists(Path.Combine(into, "c.txt")) && !File.Exists(c), "and moves into one");

        // The answer names the new folder's full path, which must exist.
        var made = await SettledJson(Answer("file_action", new { action = "new_folder", folder = into, name = "made" })!);
        check(made.GetProperty("made").GetString() == Path.Combine(into, "made")
              && Directory.Exists(Path.Combine(into, "made")), "file_action makes a folder with the name given");
        // Undo takes back the newest step first, the new folder, and the next undo returns the
        // moved file.
        await SettledJson(Answer("undo", new { })!);
        check(!Directory.Exists(Path.Combine(into, "made")), "undo takes the empty new folder away again");

        await SettledJson(Answer("undo", new { })!);
        check(File.Exists(c) && !File.Exists(Path.Combine(into, "c.txt")), "and moves the moved file back");
        // Each action is a line in the window's list, with its result.
        check(ui.McpRecords.Any(r => r.Tool == "file_action" && r.Summary == "renamed a.txt to b.txt"),
              "the MCP window lists each file action");

        // Undoing a copy recycles the copy, which is a change made away from
        // BrariVo's own directory: it asks first, and waits for the answer.
        var asking = Answer("undo", new { });
        check(asking is Task<object?> && ui.McpAsksWaiting == 1 && File.Exists(copy),
              "undoing a copy recycles the copy, so it asks the user first");
        // Answers the waiting ask as denied, and not for the session, so the pending task ends in
        // a refusal.
        ui.TestAnswerMcpAsk(false, false);
        var denied = await RefusalOf(asking!);
        // The client gets a refusal with the reason; the request is listed with
        // it, and nothing is done.
        check(denied.Contains("denied") && File.Exists(copy)
              && ui.McpRecords is [.., { Tool: "undo", Refusal: "You denied it." }],
              "a denial is told to the client and listed in the MCP window, and nothing is done");

        // The Recycle Bin branch: the copy goes there instead of gone.
        var second = Answer("file_action", new { action = "recycle", paths = new[] { copy } });
        check(second is Task<object?> && ui.McpAsksWaiting == 1 && File.Exists(copy),
              "recycle asks the user first");
        ui.TestAnswerMcpAsk(true, false);
        var recycled = await SettledJson(second!);
        check(recycled.GetProperty("state").GetString() == "done" && !File.Exists(copy)
              && ui.McpRecords.Any(r => r.Summary == "moved b.txt to the Recycle Bin (allowed once)"),
              "allowed once, the item goes to the Recycle Bin, listed with the answer");
        // Undo takes it out of the Recycle Bin again, without asking a second
        // time for doing what the first answer allowed.
        await SettledJson(Answer("undo", new { })!);
        check(File.Exists(copy) && ui.McpAsksWaiting == 0,
              "undo restores it from the Recycle Bin, without asking");

        // "Allowed once" means once: redoing the Recycle Bin step is a second
        // recycle, and asks again.
        var redone = Answer("redo", new { });
        check(redone is Task<object?> && ui.McpAsksWaiting == 1, "redoing a Recycle Bin step asks again: allowed once means once");
        ui.TestAnswerMcpAsk(false, false);
        check((await RefusalOf(redone!)).Contains("denied") && File.Exists(copy), "and a denial leaves it");

        // Allowed for the session covers this MCP client's later recycles too.
        var once = Answer("file_action", new { action = "recycle", paths = new[] { copy } });
        ui.TestAnswerMcpAsk(true, true);
        await SettledJson(once!);
        await SettledJson(Answer("undo", new { })!);
        var again = Answer("file_action", new { action = "recycle", paths = new[] { copy } });
        check(ui.McpAsksWaiting == 0 && (await SettledJson(again!)).GetProperty("state").GetString() == "done"
              && !File.Exists(copy)
              && ui.McpRecords[^1].Summary.EndsWith("(allowed for this session)", StringComparison.Ordinal),
              "allowed for this session, the client's next recycle runs without asking");
        await SettledJson(Answer("undo", new { })!);
        check(File.Exists(copy), "and undo restores it");

        // A client that gives up while its request waits withdraws it: the user
        // is not answered into a void, and the file is not recycled.
        using (var gone = new CancellationTokenSource())
        {
            // A different client name shows that the earlier allowance does not carry over.
            // Cancelling its token withdraws the waiting ask, and the file stays.
            var waiting = ui.McpAnswer("another client", "file_action",
                                       ToJson(new { action = "recycle", paths = new[] { copy } }),
                                       _ => { }, gone.Token);
            check(ui.McpAsksWaiting == 1, "another client still asks: an allowance is one client's");
            gone.Cancel();
            check((await RefusalOf(waiting!)).Contains("did not answer") && ui.McpAsksWaiting == 0 && File.Exists(copy),
                  "a request whose client stopped waiting is withdrawn, and nothing is done");
        }

        // Opening a file or folder is a change out in the world too.
        var opening = Answer("file_action", new { action = "open", paths = new[] { copy } });
        check(opening is Task<object?> && ui.McpAsksWaiting == 1, "opening a file asks the user first");
        ui.TestAnswerMcpAsk(false, false);
        check((await RefusalOf(opening!)).Contains("denied"),
              "and a denial opens nothing");

        // And it asks on the user's behalf, so with Ask first off the same
        // request runs at once and is listed as such.
        session.Settings.McpAsks = false;
        var quiet = ui.McpAnswer("third client", "file_action", ToJson(new { action = "recycle", paths = new[] { copy } }),
                                 _ => { }, default);
        check(ui.McpAsksWaiting == 0 && (await SettledJson(quiet!)).GetProperty("state").GetString() == "done" && !File.Exists(copy)
              && ui.McpRecords[^1] is { Client: "third client", Refusal: null }
              && ui.McpRecords[^1].Summary.EndsWith("(Ask first is off)", StringComparison.Ordinal)
              && !ToJson(Answer("get_view", new { })!).GetProperty("asksFirst").GetBoolean(),
              "with Ask first off, any client recycles at once, listed as such, and get_view says so");
        session.Settings.McpAsks = true;
        await SettledJson(Answer("undo", new { })!);
        check(File.Exists(copy), "and undo restores it");

        // Refusals, each answered with its reason and doing nothing.
        check(Refused("file_action", new { action = "rename", paths = new[] { b }, name = "c.txt" }).Contains("already there"),
              "a rename onto a taken name is refused");
        check(Refused("file_action", new { action = "rename", paths = new[] { b, c }, name = "x.txt" }).Contains("one path"),
              "rename takes one path");
        check(Refused("file_action", new { action = "rename", paths = new[] { b }, name = "x?.txt" }).Contains("character"),
              "a name Windows does not allow is refused");
        check(Refused("file_action", new { action = "copy", paths = new[] { b } }).Contains("needs folder"),
              "copy needs a folder");
        check(Refused("file_action", new { action = "move", paths = new[] { folder }, folder = Path.Combine(folder, "inner") }).Contains("inside itself"),
              "a folder cannot move inside itself");
        check(Refused("file_action", new { action = "recycle", paths = new[] { Path.Combine(folder, "missing.txt") } }).Contains("Nothing is at"),
              "a missing item is refused");
        check(Refused("file_action", new { action = "recycle", paths = new[] { "relative.txt" } }).Contains("absolute"),
              "a relative path is refused");
        check(Refused("file_action", new { action = "recycle", paths = new[] { Path.Combine(cache, "workspace.json") } }).Contains("own data"),
              "BrariVo's own data is refused");
        // The parent of cache holds the window's own data, so moving it is refused as well.
        check(Refused("file_action", new { action = "move", paths = new[] { Path.GetDirectoryName(cache)! }, folder = into }).Contains("holds them"),
              "and so is a folder that holds it");
        check(Refused("file_action", new { action = "new_folder", folder = into, paths = new[] { b } }).Contains("not paths"),
              "new_folder takes no paths");
        check(Refused("file_action", new { action = "reveal", paths = new[] { b }, name = "x" }).Contains("takes no name"),
              "a field an action does not take is refused");
        // None of the refused requests asked or changed anything: b.txt and the copy are both
        // still in place.
        check(ui.McpAsksWaiting == 0 && File.Exists(b) && File.Exists(copy),
              "refused requests ask nothing and change nothing");

        // Ending a program on request; a refusal names what it refused to end.
        check(Refused("end_program", new { pid = Environment.ProcessId }).Contains("BrariVo itself"),
              "BrariVo itself is refused");
        // If no such core process is sampled, the check passes without making the request.
        var core = session.ProcessSnapshot.Processes.FirstOrDefault(p => p.Name.Equals("csrss.exe", StringComparison.OrdinalIgnoreCase)
                                                                         && !p.ExitedUtc.HasValue);
        check(core == null || Refused("end_program", new { pid = core.Pid }).Contains("part of Windows"),
              "and so are Windows' own core processes");
        // A long-running child with no window gives end_program a real target. Redirecting its
        // output keeps it off the test's console.
        using var child = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ping.exe", "-n 120 127.0.0.1")
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
        try
        {
            await wait(() => session.ProcessSnapshot.Processes.Any(p => p.Pid == child.Id && !p.ExitedUtc.HasValue),
                       "the started program is in the process list");
            // Ending a program asks first: the answer is pending and the child is still running.
            var asked = Answer("end_program", new { pid = child.Id });
            check(asked is Task<object?> && ui.McpAsksWaiting == 1 && !child.HasExited,
                  "end_program asks the user first");
            ui.TestAnswerMcpAsk(true, false);
            var ended = await SettledJson(asked!);
            // Allowed once, the answer echoes the PID, and the child must exit within five
            // seconds.
            check(ended.GetProperty("pid").GetInt32() == child.Id && child.WaitForExit(5000),
                  "allowed once, the program ends");
        }
        finally
        {
            // Kills the child if a failed check left it running.
            if (!child.HasExited) child.Kill();
        }
    }

    // The link between the MCP process and the window: who may open its pipe,
    // the levels the window enforces, the limits on size and rate, and the
    // relay of tools/call.
    private static async Task LinkChecks(Action<bool, string> check, Func<Func<bool>, string, Task> wait)
    {
        // The pipe's access rules are read as security identifiers. Exactly two must exist: allow
        // for the current account and deny for the network.
        PipeAccessRule[] rules = McpLink.Security().GetAccessRules(true, false, typeof(SecurityIdentifier))
                                        .Cast<PipeAccessRule>().ToArray();
        SecurityIdentifier? user = WindowsIdentity.GetCurrent().User;
        check(rules.Length == 2
              && rules.Any(r => r.IdentityReference.Equals(user) && r.AccessControlType == AccessControlType.Allow)
              && rules.Any(r => r.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.NetworkSid, null))
                                && r.AccessControlType == AccessControlType.Deny),
              "the pipe allows this account only and refuses the network");

        // A random pipe name keeps this server apart from any other instance.
        string pipe = "BrariVo.Tests." + Guid.NewGuid().ToString("N")[..8];
        // The server reads this local through its delegate on each request, so assigning it later
        // changes the level enforced at once.
        McpLevel level = McpLevel.See;
        McpLink.Request? seen = null;
        int answered = 0;
        var heard = new ConcurrentQueue<(string Tool, string Reason)>();
        // The stub records the last request and counts calls. For rescan it returns a string of
        // 524288 characters, 512 × 1024, which with its JSON wrapping is over 512 KB.
        using var server = new McpLinkServer(() => level, (request, token) =>
        {
            seen = request;
            answered++;
            return Task.FromResult<object>(request.Tool == "rescan"
                ? new { answered = new string('x', 524288) }
                : new { answered = request.Tool });
        }, pipe, (request, reason) => heard.Enqueue((request.Tool, reason)));

        // Returns "" when the answer comes back, or the refusal's message; on points the request
        // at another pipe.
        async Task<string> Refused(string tool, object args, string? on = null)
        {
            try
            {
                await McpLink.AskAsync("brarivo-tests", tool, JsonSerializer.SerializeToElement(args), CancellationToken.None, on ?? pipe);
                return "";
            }
            catch (McpRefusal error) { return error.Message; }
        }

        // Requests are sent only once the server reports it is serving.
        server.Start();
        await wait(() => server.Serving, "the link serves");
        JsonElement empty = JsonSerializer.SerializeToElement(new { });
        JsonElement reply = await McpLink.AskAsync("brarivo-tests", "get_view", empty, CancellationToken.None, pipe);
        check(reply.GetProperty("answered").GetString() == "get_view" && seen!.Client == "brarivo-tests",
              "the link carries a request and its answer, with the client's name");

        // At See the window refuses the Arrange tool before calling the handler, so answered stays
        // at one.
        string refusal = await Refused("switch_tab", new { tab = "x" });
        check(refusal.Contains("\"Arrange\"") && answered == 1,
              "the window refuses a level the user has not allowed, whatever the MCP process thinks");
        // The refusal reaches the window's callback once, with the tool name and the level in its
        // reason.
        check(heard.Count == 1 && heard.TryPeek(out var told) && told.Tool == "switch_tab" && told.Reason.Contains("\"Arrange\""),
              "a refusal for the level is told to the window, for its list");
        // A tool unknown to the window is refused, and the handler is not called.
        refusal = await Refused("search_files", new { query = "x" });
        check(refusal.Contains("Unknown tool") && answered == 1, "Read tools never go through the window");
        // A number where a tab name belongs fails the window's own check of the arguments, and
        // nothing is added to heard.
        refusal = await Refused("switch_tab", new { tab = 5 });
        check(refusal.Contains("invalid arguments") && answered == 1 && heard.Count == 1,
              "the window checks arguments again; an unreadable request is not listed");
        // Padding of 65536 characters, 64 × 1024, puts the request over 64 KB, so it is refused
        // before it reaches the pipe.
        refusal = await Refused("get_view", new { padding = new string('x', 65536) });
        check(refusal.Contains("64 KB"), "a request over 64 KB is refused before it is sent");

        level = McpLevel.Arrange;
        answered = 0;
        // The handler runs, so answered becomes one, but its oversized answer is refused rather
        // than cut short.
        refusal = await Refused("rescan", new { });
        check(refusal.Contains("512 KB") && answered == 1, "an answer over 512 KB is refused, not cut");

        // With answered reset to zero, the rescan made one change; 59 more accepted requests make
        // 60. The next one is over the limit and refused.
        for (int i = 1; i < 60; i++)
            await McpLink.AskAsync("brarivo-tests", "switch_tab", JsonSerializer.SerializeToElement(new { tab = "x" }), CancellationToken.None, pipe);
        check(answered == 60 && (await Refused("switch_tab", new { tab = "x" })).Contains("At most 60 changes a minute"),
              "at most 60 changes a minute");
        // A second refusal past the limit adds nothing to heard, which holds the level refusal and
        // one rate refusal.
        await Refused("switch_tab", new { tab = "x" });
        check(heard.Count == 2 && heard.Last().Reason.Contains("At most 60"),
              "a burst past the limit is listed once, not once per request");
        reply = await McpLink.AskAsync("brarivo-tests", "get_view", empty, CancellationToken.None, pipe);
        // get_view is accepted past the change limit.
        check(reply.GetProperty("answered").GetString() == "get_view", "looking is not limited");
        // No server listens on this fresh name, so the client reports the window as closed, with
        // the full text checked.
        refusal = await Refused("get_view", new { }, "BrariVo.Tests.closed." + Guid.NewGuid().ToString("N")[..8]);
        check(refusal == "BrariVo is not open. Call open_brarivo to start it, or ask the user to open it.",
              "a closed window is said so, with what to do");

        // The MCP server relays window tools to the link under the client's name.
        string relayPipe = pipe;
        McpServer? relay = null;
        // relay is assigned before any call runs, so the handler can read its ClientName. Tools at
        // See or above go over the link; any others answer locally.
        relay = new McpServer(() => McpLevel.Arrange, async (name, arguments, token) =>
        {
            if (McpTools.Find(name)!.Level >= McpLevel.See)
                return await McpLink.AskAsync(relay!.ClientName, name, arguments, token, relayPipe);
            return new { local = true };
        });
        // The window is put back to See, so the relayed close_tab is refused with the Arrange
        // reason.
        level = McpLevel.See;
        // Four input lines: initialize, a notification that gets no reply, and two tool calls, so
        // three output lines are expected.
        JsonElement[] lines = await Exchange(relay,
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"capabilities\":{},\"clientInfo\":{\"name\":\"brarivo-tests\",\"version\":\"1\"}}}\n"
            + "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n"
            + Call("get_view", new { }) + "\n"
            + Call("close_tab", new { tab = "x" }) + "\n");
        // The get_view call is relayed with the client name taken from initialize.
        check(lines.Length == 3
              && !lines[1].GetProperty("result").GetProperty("isError").GetBoolean()
              && seen!.Client == "brarivo-tests" && seen.Tool == "get_view",
              "tools/call relays a window tool with the client's name");
        check(lines[2].GetProperty("result").GetProperty("isError").GetBoolean()
              && McpTests.ToolErrorText(lines[2]).Contains("\"Arrange\""),
              "the window's refusal reaches the client as a tool error with the reason");

        // Arrange is still not enough for undo: the refusal names Act.
        level = McpLevel.Arrange;
        refusal = await Refused("undo", new { });
        check(refusal.Contains("\"Act\""), "file actions need Act, whatever else the user allows");
        // Every Act tool may ask, the link's time limit for asks is over 120 seconds, and Act is
        // among the levels offered.
        check(McpTools.Catalog.Where(t => t.Level == McpLevel.Act).All(t => t.MayAsk)
              && McpLinkServer.AskTimeLimit > TimeSpan.FromSeconds(120)
              && McpLevels.Offered.Contains(McpLevel.Act),
              "the MCP window offers Act, and its tools wait longer than the user's two minutes to answer");
    }

    /// <summary>
    /// Every call uses id 10; replies are matched by their order in the output, not by id.
    /// </summary>
    private static string Call(string name, object arguments)
        => JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 10, method = "tools/call", @params = new { name, arguments } });

    /// <summary>
    /// Runs the server over in-memory streams until the input ends, then parses each non-empty
    /// output line as its own JSON reply.
    /// </summary>
    private static async Task<JsonElement[]> Exchange(McpServer server, string text)
    {
        using var input = new MemoryStream(Encoding.UTF8.GetBytes(text));
        using var output = new MemoryStream();
        await server.RunAsync(input, output, TextWriter.Null, default);
        return Encoding.UTF8.GetString(output.ToArray())
                       .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                       .Select(line =>
                       {
                           using JsonDocument document = JsonDocument.Parse(line);
                           // Cloned so the element outlives the JsonDocument disposed at the end
                           // of the lambda.
                           return document.RootElement.Clone();
                       })
                       .ToArray();
    }

    /// <summary>
    /// Polls every 30 ms and throws a TimeoutException once 15 seconds pass without the condition
    /// holding.
    /// </summary>
    internal static async Task WaitFor(Func<bool> condition, string what)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > 15000) throw new TimeoutException("MCP control: " + what);
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// Serializes by the value's runtime type and returns the result as a JsonElement. ToJson below
    /// does the same.
    /// </summary>
    internal static JsonElement AsJson(object value) => JsonSerializer.SerializeToElement(value, value.GetType());

    /// <summary>
    /// Reads the tab id that create_tab and apply_workspace return.
    /// </summary>
    internal static string TabOf(JsonElement reply) => reply.GetProperty("tab").GetString()!;

    internal static JsonElement ToJson(object value) => JsonSerializer.SerializeToElement(value, value.GetType());

    /// <summary>
    /// Awaits a pending answer first, so synchronous and asking tools both yield their final JSON.
    /// </summary>
    internal static async Task<JsonElement> SettledJson(object answer)
        => ToJson(answer is Task<object?> pending ? (await pending)! : answer);

    /// <summary>
    /// A completed task gives "", and a refusal gives its message. Any other exception, including a
    /// failed cast for an answer that is not a task, passes through.
    /// </summary>
    internal static async Task<string> RefusalOf(object answer)
    {
        try
        {
            await (Task<object?>)answer;
            return "";
        }
        catch (McpRefusal error) { return error.Message; }
    }
}
