using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
#region MCP
    private static async Task<object> McpJobAnswer(FileJobs.Job job, CancellationToken token)
    {
        var waited = Stopwatch.StartNew();
        while (!job.Done && waited.Elapsed < TimeSpan.FromSeconds(10) && !token.IsCancellationRequested) await Task.Delay(50, CancellationToken.None).ConfigureAwait(false);
        // Cancellation is checked before Done, because a job taken off the queue must never be
        // reported as a result.
        if (job.Cancelled) throw new McpRefusal("The user took it off the queue in BrariVo; nothing was done.");
        if (!job.Done) return new { job = job.Id, label = job.Label, state = job.Started ? "running" : "waiting", report = "Windows goes on with it in its own progress window; get_view lists it under jobs." };
        // An error with no completed changes is a plain refusal. Once some changes have landed,
        // the answer becomes a partial report so those changes stay visible.
        if (job.Error != null && !job.HasChanges) throw new McpRefusal(job.Error);
        return new { job = job.Id, label = job.Label, state = job.Succeeded ? "done" : job.HasChanges ? "partial" : "stopped", report = job.Report, details = job.Arrived, completed = job.CompletedCount, skipped = job.SkippedCount, cancelled = job.CancelledCount, failed = job.FailedCount, error = job.Succeeded ? null : "Windows stopped or skipped some items. Completed changes remain recorded; see the report." };
    }

    // Every step MCP takes, kept in this process rather than in the saved settings. A person
    // won't answer to this log; BrariVo's own history is the person's view of what changed.
    private List<McpRecord> mcpRecords => McpSession.Records;
    internal IReadOnlyList<McpRecord> McpRecords => mcpRecords;

    /// <summary>
    /// First throws when the value has no name. Callers must pass values present in the map, as
    /// McpKindName checks first.
    /// </summary>
    private static string Name<T>(Dictionary<string, T> names, T value) where T : notnull =>
        names.First(pair => EqualityComparer<T>.Default.Equals(pair.Value, value)).Key;

    private static string McpKindName(PanelKind kind) => McpKinds.ContainsValue(kind) ? Name(McpKinds, kind) : kind.ToString().ToLowerInvariant();

    // What the clients accept for a panel's display, whatever it is: the folder map's
    // projection, the list's subject, and so on. Panels with none (the file list) give null.
    private static string? McpModeName(PanelState p) => p.Kind switch
    {
        PanelKind.FolderMap => FilesystemViews.ApiName(p.View),
        PanelKind.List => Name(McpLists, p.ListOf),
        PanelKind.Details => Name(McpDetails, p.DetailsOf),
        PanelKind.Timeline => Name(McpTimelines, p.TimelineOf),
        PanelKind.Events => Name(McpLogs, p.Shows),
        _ => null
    };

    internal object McpAnswer(string client, string tool, JsonElement arguments, Action<string> focus, CancellationToken token = default)
    {
        // Tools that are not listed are logged at Arrange level, which includes the refusal for
        // "Unknown tool".
        var level = McpTools.Find(tool)?.Level ?? McpLevel.Arrange;
        try
        {
            var (answer, summary) = tool switch
            {
                "get_view" => (McpView(), "looked at the window"),
                "get_workspace" => McpGetWorkspace(arguments),
                "check_workspace" => McpCheckWorkspace(arguments),
                "apply_workspace" => McpApplyWorkspace(arguments),
                "get_panel" => McpGetPanel(arguments, token),
                "create_tab" => McpCreateTab(arguments),
                "update_tab" => McpUpdateTab(arguments),
                "switch_tab" => McpSwitchTab(arguments),
                "close_tab" => McpCloseTab(arguments),
                "add_panel" => McpAddPanel(arguments),
                "update_panel" => McpUpdatePanel(arguments),
                "move_panel" => McpMovePanel(arguments),
                "remove_panel" => McpRemovePanel(arguments),
                "open_folder" => McpOpenFolder(arguments),
                "focus" => McpFocus(arguments, focus),
                "select" => McpSelect(arguments),
                "rescan" => McpRescan(),
                "set_monitoring" => McpSetMonitoring(arguments),
                "check_recipe" => McpCheckRecipe(arguments),
                "file_action" => McpFileAction(client, arguments, token),
                "end_program" => McpEndProgram(client, arguments, token),
                "undo" => McpFileHistory(client, false, token),
                "redo" => McpFileHistory(client, true, token),
                _ => throw new McpRefusal("Unknown tool.")
            };
            // A null summary means the step is not logged, while refusals are always logged below.
            if (summary is not null) McpNote(new(DateTime.UtcNow, client, tool, level, summary));
            return answer;
        }
        catch (McpRefusal refusal)
        {
            // The tool name stands in as the summary, and the refusal text is kept alongside it.
            McpNote(new(DateTime.UtcNow, client, tool, level, tool, refusal.Message));
            throw;
        }
    }
    internal void McpRefused(string client, string tool, string reason) =>
        McpNote(new(DateTime.UtcNow, client, tool, McpTools.Find(tool)?.Level ?? McpLevel.Arrange, tool, reason));
    // Attributed to the window that made the change, so Activity can show every window's
    // doings and one person isn't shown the steps of another's.
    private void McpNote(McpRecord record)
    {
        // An empty JobOriginId is stored as null, meaning not attributed to any window.
        record = record with { WindowId = JobOriginId.Length > 0 ? JobOriginId : null };
        mcpRecords.Add(record);
        // Only the newest McpRecordLimit records are kept; the oldest are dropped from the front.
        if (mcpRecords.Count > McpRecordLimit) mcpRecords.RemoveRange(0, mcpRecords.Count - McpRecordLimit);
    }
    // The same work as bursts, so Changes can line it up with the person's own edits.
    private IEnumerable<ActivityBurst> McpBursts() => mcpRecords.Where(r=>r.Refusal is null && r.Level>=McpLevel.Arrange).Select(r => new ActivityBurst(r.Utc, r.Utc, BurstKind.Mcp, "MCP · " + r.Client, r.Summary, 1, "", r.Tool, false, ""));

    // The whole view as the clients will get it, taken as the user sees it rather than what
    // was asked for.
    private object McpView()
    {
        var active = ActiveTab;
        var chosen = RecycleSelectionForMcp();
        return new
        {
            level = Settings.McpLevel.ToString(),
            tab = active.Id,
            monitoring = McpMonitoring(),
            jobs = Jobs?.Pending.Select(j => new { job = j.Id, j.Label, state = j.Started ? "running" : "waiting" }).ToArray() ?? [],
            fileSteps = new { undo = Jobs?.History.NextUndo?.Label, redo = Jobs?.History.NextRedo?.Label },
            asks = mcpAsks.Count,
            asksFirst = Settings.McpAsks,
            tabs = Settings.Workspaces.Select(new TabDescriber { active = active, owner = this, open = session.OpenRoots }.DescribeTab).ToArray(),
            recycleBin = chosen,
            focus = chosen is null && ActiveTab.Panel(focusedPanel)?.FilesLocation.IsRecycleBin != true && Selected is { } item
                ? new { key = item.Key, label = item.Label, path = NullIfEmpty(item.Path), kind = item.IsProcess ? "program" : item.IsNetwork ? "connection" : item.IsDirectory ? "folder" : "file" }
                : null
        };
    }

    private object McpMapState(WorkspaceTab tab, PanelState map, bool active, IReadOnlyList<DiskSourcePool.OpenRoot> open)
    {
        // When the map's folder has no open root, FirstOrDefault yields a default entry whose
        // Status is taken as null, so the scan fields come back null.
        var scan = active ? session.Status : open.FirstOrDefault(r => r.Root.Equals(map.Folder, StringComparison.OrdinalIgnoreCase)).Status;
        // A status with an empty root means no scan, so its numbers are not reported.
        if (scan?.Root is { Length: 0 }) scan = null;
        return new
        {
            panel = map.Id,
            folder = NullIfEmpty(map.Folder),
            view = FilesystemViews.ApiName(map.View),
            scan = Name(McpScans, map.ScanMode),
            focus = active ? NullIfEmpty(session.Focus) : NullIfEmpty(tab.Context?.Focus ?? ""),
            watching = active ? (bool?)session.Watching : null,
            phase = scan?.Phase,
            entries = scan?.Entries,
            files = scan?.Files,
            bytes = scan?.Bytes,
            provisional = scan?.Provisional,
            errors = scan?.Errors
        };
    }

    private object McpMonitoring() => new
    {
        paused = session.PausedAll,
        capture = Collectors().Select(c => new { kind = c.Label, status = c.Status }).ToArray()
    };
    // The tab's watch target as it stands now, straight from the live fields rather than
    // what the tab was saved as.
    private static object? McpSubject(WorkspaceTab tab)
    {
        var target = tab.Context?.Spectate;
        return target is null ? null : new
        {
            kind = target.Kind == SpectateKind.Application ? "app" : "process",
            label = target.Label,
            path = target.Kind == SpectateKind.Application ? target.Identity : null,
            pid = target.Kind == SpectateKind.Process ? target.Identity : null
        };
    }
    private static object? McpCell(object? value) => value switch
    {
        null => null,
        // One format for every value BrariVo shows as a moment: a wire that cannot be
        // compared as text would be useless to check against, and the stores keep these as
        // UTC, which says nothing about the moment it shows.
        DateTime when value is DateTime d =>
            new DateTimeOffset(d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : DateTime.SpecifyKind(d, DateTimeKind.Local))
                .ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
        double d => double.IsFinite(d) ? d : null,
        float f => float.IsFinite(f) ? f : null,
        string or bool or int or long or uint or ulong or short or ushort or byte or decimal => value,
        _ => Cell(value)
    };

    private static object McpLayout(LayoutNode node) => !node.IsLeaf && node.A is not null && node.B is not null
        ? new { split = node.Split == "h" ? "side_by_side" : "stacked", ratio = MathF.Round(node.Ratio, 3), a = McpLayout(node.A), b = McpLayout(node.B) }
        : (object)new { panels = node.Panels.ToArray(), active = node.Collapsed ? null : node.ActivePanel, collapsed = node.Collapsed };

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
    // "tab" picks by id, then by name, so the id the other calls hand back always works and
    // a person's name does too; omitted, it's the active tab.
    private WorkspaceTab McpTab(JsonElement arguments)
    {
        if (!arguments.TryGetProperty("tab", out var given)) return ActiveTab;
        // A "tab" that is not a string makes GetString throw rather than falling back to the
        // active tab.
        var key = given.GetString()!;
        // An exact id match wins over a name match. Names are matched ignoring case, and the first
        // such tab is taken.
        return Settings.Workspaces.FirstOrDefault(t => t.Id == key)
            ?? Settings.Workspaces.FirstOrDefault(t => t.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? throw new McpRefusal($"No tab \"{key}\". get_view lists the tabs.");
    }

    // Opens a tab whole: a template's own panels, or the panels given, laid out as the
    // JSON arranges them. The window's tab limit is enforced here as well as in the
    // toolbar's New, which an assistant doesn't go through.
    private (object, string?) McpCreateTab(JsonElement a)
    {
        // The cross-window limit is checked first, so its fuller message wins over the per-window
        // 12-tab limit.
        if (WorkspaceCapacity?.Invoke() == false) throw new McpRefusal("The open-workspace limit has been reached across windows, including windows saved for restoration. Close an open workspace, or restore and close a saved window.");
        if (Settings.Workspaces.Count >= 12) throw new McpRefusal("At most 12 tabs. Close one first.");
        // Without the Tabs feature, any second tab is refused.
        if (!Allows(ProFeature.Tabs) && Settings.Workspaces.Count >= 1) throw new McpRefusal("More than 1 tabs is part of BrariVo Pro.");
        var template = a.TryGetProperty("template", out var templateArg) ? templateArg.GetString() : null;
        // The folder the tab's map looks at, for a tab whose template brings its own map;
        // with panels given it's theirs, and is said so rather than both.
        var folder = a.TryGetProperty("folder", out var folderArg) ? McpFolder(folderArg.GetString()!, "folder") : null;
        WorkspaceTab tab;
        if (a.TryGetProperty("panels", out var panelsArg))
        {
            // "Blank" counts as no template, so it may go with panels.
            if (template is not null and not "Blank") throw new McpRefusal("Give a template or panels, not both.");
            if (panelsArg.GetArrayLength() == 0) throw new McpRefusal("panels is empty; give at least one, or a template.");
            tab = WorkspaceLayout.CreateTab("Blank");
            var refs = new Dictionary<string, string>(StringComparer.Ordinal);
            string? lastInArray = null;
            var count = 0;
            foreach (var item in panelsArg.EnumerateArray())
            {
                var refusal = $"Panel {++count}";
                var s = McpSpec(item, refusal);
                // A panel without "beside" is placed next to the one just before it in the array.
                // A "beside" must name a ref given earlier, because refs are only recorded after
                // their panel is placed, so forward references are refused.
                var anchor = s.Beside switch { null => lastInArray, { } b => refs.GetValueOrDefault(b) ?? throw new McpRefusal($"{refusal}: no earlier panel has the ref \"{b}\".") };
                // The tab's folder stands in where the panel names none, so a map given in
                // panels is looking at the place the rest of the call's about.
                if (s.Kind == PanelKind.FolderMap && s.Folder is null) s = s with { Folder = folder ?? ActiveTab.MapPanel?.Folder };
                var panel = McpCreatePanel(s);
                if (!WorkspaceLayout.Place(tab, panel, anchor, s.Zone, s.Share)) throw new McpRefusal(McpPlaceRefusal(tab, s, refusal));
                // The ref is registered only after placement succeeds. A duplicate ref throws even
                // though the panel is already placed, which is harmless because the half-built tab
                // has not been inserted yet.
                if (s.Ref is { } r && !refs.TryAdd(r, panel.Id)) throw new McpRefusal($"{refusal}: the ref \"{r}\" is used twice.");
                lastInArray = panel.Id;
            }
            // folder with panels only feeds maps, so it is refused if no panel given is a map.
            if (folder is not null && tab.MapPanel is null) throw new McpRefusal("folder is for the tab's map, but no panel is a map.");
        }
        else
        {
            tab = WorkspaceLayout.CreateTab(template ?? "Blank");
            if (tab.MapPanel is { } map)
            {
                var source = ActiveTab.MapPanel;
                // When neither a folder nor the active map's folder is available, the map starts
                // with an empty folder.
                map.Folder = folder ?? source?.Folder ?? "";
                // A folder named without a depth is looked at with the current one, rather
                // than reverting to the panel's shipped default where a copy has none.
                if (folder is null && source is not null) { map.ScanMode = source.ScanMode; map.View = source.View; }
                // A drive's root defaults to a full scan, where a folder in the path says the
                // depth was deliberate; the panel template's own ScanMode handles the others.
                else if (folder is not null && IsDriveRoot(folder)) map.ScanMode = MapScanMode.Full;
            }
            else if (folder is not null) throw new McpRefusal($"The {tab.Template} template has no map for the folder; give panels with a map instead.");
        }
        tab.Context = Context.Preferences();
        if (a.TryGetProperty("name", out var n)) { tab.Name = n.GetString()!.Trim(); tab.AutoName = false; }
        // Auto-naming also applies when a given name trims to empty.
        if (tab.Name.Length == 0 || tab.AutoName) { tab.AutoName = true; tab.Name = AutoName(tab); }
        // Names are cut at 48 characters, after auto-naming, which may itself run long.
        if (tab.Name.Length > 48) tab.Name = tab.Name[..48];
        // Clone on the way is the repair path: a tab the app wouldn't accept is refused
        // here rather than saved and loaded back repaired into something else.
        var copy = WorkspaceLayout.Clone(tab);
        WorkspaceLayout.Normalize(copy, null);
        // Clone plus Normalize is the app's own repair path. If the normalized copy serializes
        // differently from the tab as built, the tab would load back as something else, so it is
        // refused before it is ever inserted or saved.
        if (JsonSerializer.Serialize(copy) != JsonSerializer.Serialize(tab)) throw new McpRefusal("The tab would need repair to load; check the panels and their places.");
        // An omitted "activate" means activate.
        var activate = !a.TryGetProperty("activate", out var act) || act.GetBoolean();
        // The new tab goes right after the active one. ActiveWorkspace is incremented afterwards,
        // so it lands on the inserted tab; incrementing first would point past it.
        Settings.Workspaces.Insert(Settings.ActiveWorkspace + 1, tab);
        if (activate)
        {
            var previous = ActiveTab;
            Settings.ActiveWorkspace++;
            Activate(previous, tab);
        }
        SaveLayout();
        return (new
        {
            tab = tab.Id,
            name = tab.Name,
            active = activate,
            panels = tab.Panels.Select(McpPanelKey).ToArray()
        }, $"created tab \"{tab.Name}\" with {tab.Panels.Count} panel{(tab.Panels.Count == 1 ? "" : "s")}");
    }

    // The working scope and the comparison lenses live on the tab as one set of fields;
    // only freezing or returning to Live needs the tab to be the active one.
    private (object, string) McpUpdateTab(JsonElement a)
    {
        var tab = McpTab(a);
        var context = tab.Context ??= new();
        var changed = new List<string>();
        // "frozen" only counts as a change when it differs from the current state. Asking an
        // already frozen tab to freeze does nothing and does not require the tab to be active.
        var frozen = a.TryGetProperty("frozen", out var f) && f.GetBoolean() != context.Paused;
        if (frozen && !ReferenceEquals(tab, ActiveTab)) throw new McpRefusal("Only the active tab can freeze or return to Live; switch to it first.");
        var watchApp = a.TryGetProperty("watch_app", out var wa);
        var watchProcess = a.TryGetProperty("watch_process", out var wp);
        if (watchApp && watchProcess) throw new McpRefusal("Give watch_app or watch_process, not both.");
        // Read first (the executable's path asked for can take a moment), then written where
        // the toolbar's own commands write, so the title and the sources move together.
        if ((watchApp || watchProcess) && (frozen ? !context.Paused : context.Paused)) throw new McpRefusal("The tab is frozen; return it to Live first (update_tab frozen false).");
        var setWatch = watchApp || watchProcess;
        // The target is resolved before anything is written. A refusal from the lookup then leaves
        // the name, lens and the other fields untouched.
        var watch = !setWatch ? null : watchApp ? McpAppTarget(wa.GetString()!) : McpProcessTarget(wp.GetInt32());
        var rename = a.TryGetProperty("name", out var namedArg) ? namedArg.GetString()!.Trim() : null;
        if (rename is { Length: 0 }) throw new McpRefusal("name must not be blank.");
        // ToggleFreeze works on the active tab, which the check above guarantees this tab is. The
        // note reads Frozen afterwards, so it reports the resulting state.
        if (frozen) { ToggleFreeze(); changed.Add(Frozen ? "froze it" : "returned it to Live"); }
        if (rename is not null) { tab.Name = rename; tab.AutoName = false; changed.Add("renamed it"); }
        if (a.TryGetProperty("lens", out var lens)) { context.Lens = Enum.Parse<MapLens>(lens.GetString()!, true); changed.Add("lens " + lens.GetString()); }
        if (a.TryGetProperty("metric", out var metric)) { context.Metric = Enum.Parse<AreaMetric>(metric.GetString()!, true); changed.Add("metric " + metric.GetString()); }
        if (a.TryGetProperty("show_programs", out var shows)) { context.ShowProcesses = shows.GetBoolean(); changed.Add(context.ShowProcesses ? "programs shown" : "programs hidden"); }
        if (setWatch)
        {
            context.Spectate = watch;
            // Only the active tab's live sources follow its watch target. For other tabs the
            // target is stored and only picked up when they are activated.
            if (ReferenceEquals(tab, ActiveTab)) SyncMapApp();
            changed.Add(watch is null ? "watches nothing" : "watches " + watch.Label);
        }
        // Refusing here also means Changed is never called for a call that changed nothing.
        if (changed.Count == 0) throw new McpRefusal("Nothing to change: give name, lens, metric, show_programs, frozen, watch_app or watch_process.");
        Changed();
        return (new { tab = tab.Id, name = tab.Name, subject = McpSubject(tab) }, $"tab \"{tab.Name}\": " + string.Join(", ", changed));
    }
    // Watching by name reads BrariVo's own process list, which is only as live as the
    // process collector, so ask for the one Monitoring switch that starts it rather than
    // saying "not found" about something merely not being collected: the list says which.
    private string? ProcessListMissing() => session.ProcessEnabled
        ? session.ProcessSnapshot.Processes.Any(p => !p.ExitedUtc.HasValue && p.MemoryValid) ? null : ProcessesStarting
        : ProcessesOff;
    // An app is by executable path, which is what Windows itself records as a launch (not
    // the product's own name, which nothing outside a binary's resources carries); a bare
    // name is looked up in BrariVo's process list and the executable found there, so one
    // free-form box covers both "notepad" and a path. The path is the tab's identity and
    // must match Windows's own spelling, so it is resolved here rather than stored as typed.
    private SpectateTarget? McpAppTarget(string value)
    {
        value = value.Trim();
        // An empty or blank value clears the watch rather than being refused, which is why
        // update_tab reports "watches nothing".
        if (value.Length == 0) return null;
        string path;
        if (value.IndexOfAny(['\\', '/']) < 0)
        {
            if (ProcessListMissing() is { } missing) throw new McpRefusal(missing);
            var named = session.ProcessSnapshot.Processes
                .Where(p => !p.ExitedUtc.HasValue && p.MemoryValid && !string.IsNullOrEmpty(p.ExecutablePath)
                    && (string.Equals(p.Name, value, StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(p.ExecutablePath).Equals(value, StringComparison.OrdinalIgnoreCase)))
                .Select(p => p.ExecutablePath).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToArray();
            if (named.Length == 0) throw new McpRefusal($"No running program named {value} with a known path; give its full path.");
            if (named.Length > 1) throw new McpRefusal($"Several programs are named {value}; give the full path of one: {string.Join("; ", named.Take(5))}.");
            path = named[0];
        }
        else
        {
            // The device paths route names through drivers rather than through any
            // program's executable, which is not what this watches.
            if (!Path.IsPathFullyQualified(value) || value.StartsWith(@"\\.\", StringComparison.Ordinal) || value.StartsWith(@"\\?\", StringComparison.Ordinal))
                throw new McpRefusal(@"watch_app takes a program's full path, such as C:\Program Files\App\app.exe, or its name.");
            // GetFullPath normalizes segments such as "..". The stored identity is the normalized
            // form, and its file name becomes the label.
            try { path = Path.GetFullPath(value); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { throw new McpRefusal("watch_app is not a valid path."); }
        }
        return new SpectateTarget(SpectateKind.Application, path, Path.GetFileName(path));
    }
    private SpectateTarget McpProcessTarget(int pid)
    {
        if (ProcessListMissing() is { } missing) throw new McpRefusal(missing);
        // Only processes that have not exited match. A PID that Windows has already reused for a
        // process outside the snapshot is reported as not found.
        var hit = session.ProcessSnapshot.Processes.FirstOrDefault(p => p.Pid == pid && !p.ExitedUtc.HasValue) ?? throw new McpRefusal($"No running program with PID {pid} in BrariVo's process list.");
        return new SpectateTarget(SpectateKind.Process, hit.Key, $"{hit.Name} · {hit.Pid}");
    }
    private (object, string) McpSwitchTab(JsonElement a)
    {
        var tab = McpTab(a);
        SwitchTab(Settings.Workspaces.IndexOf(tab), false);
        return (new { tab = tab.Id, name = tab.Name }, $"switched to \"{tab.Name}\"");
    }
    private (object, string) McpCloseTab(JsonElement a)
    {
        var tab = McpTab(a);
        // The count is checked before CloseTab, so the window always keeps one tab.
        if (Settings.Workspaces.Count <= 1) throw new McpRefusal("The last tab cannot be closed.");
        CloseTab(tab);
        // The reply reports the active tab after closing, which may differ if the closed tab was
        // active.
        return (new { tab = tab.Id, active = ActiveTab.Id }, $"closed tab \"{tab.Name}\"");
    }
#endregion
}
