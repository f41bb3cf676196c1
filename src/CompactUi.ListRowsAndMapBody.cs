/*
 * Builds the list panels and the map's heads-up controls for the compact window. List panels get
 * their rows from ListRowsOf, which keeps a cache for each panel keyed on the snapshots, sort and
 * filter. It prepares programs, connections or disk entries on a worker task and stores a capped
 * slice for the Draw methods to pass to the table drawers and the export offer. DrawMapBody lays
 * out the map frame, the layout and lens menus, the fit and settings buttons and a bottom key
 * line, and registers occluder rectangles for every area that covers the map. The lens legend
 * keeps one isolated colour bucket, which is reset whenever the lens changes.
 */
using ImGuiNET;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private void DrawPorts(PanelState p)
    {
        // The unfiltered set is fetched only to choose the empty message: no ports at all means
        // nothing listens, while ports that exist but are all filtered out mean the search hides
        // them.
        var all = PortRowsAll();
        var rows = PortRows(p);
        if (rows.Length == 0)
        {
            EmptyNote(all.Length == 0 ? "No program accepts connections." : "No open port matches the search.",
                all.Length == 0 ? "Listening TCP sockets and bound UDP sockets appear here." : "");
            return;
        }
        // The second list gives one sort key per column in column order. Address sorts through
        // IpPlaces.AddressSortKey rather than as text, and Reach sorts as 1 for network and 0 for
        // this PC. The trailing tuple gives the export headers and cells, which add PID and Path
        // to the on-screen columns.
        LocalTable(p, "ports", [
            new("Program"), new("Port", 56f, true), new("Protocol", 84f), new("Address", 120f, false, "The local address it listens on. 0.0.0.0 and :: mean every network this PC is on."),
            new("Reach", 74f, true, "network: other machines can try to connect (the firewall decides). this PC: only programs on this computer."),
            new("Since", 70f, true, "When BrariVo first saw it in this session.")], [
            r => r.Program, r => r.Port, r => r.Protocol, r => IpPlaces.AddressSortKey(r.Address),
            r => r.Reachable ? 1 : 0, r => r.Since
        ], 4, rows, r =>
        {
            ImGui.TableNextColumn();
            // An empty ProcessKey is passed as null so the lookup falls back to a reference built
            // from the executable path alone. This way, rows whose owning process has no key can
            // still be marked and hovered.
            var target = ProcessRefByKey(r.ProcessKey.Length > 0 ? r.ProcessKey : null) ?? ExecutableRef(r.Executable, "");
            MarkTableRow(target);
            // The live process is looked up separately because selection and the context menu need
            // the entity itself. When it is not in the current snapshot, clicks still draw but
            // select nothing.
            var process = r.ProcessKey.Length > 0
                ? session.ProcessSnapshot.Processes.FirstOrDefault(x => x.Key == r.ProcessKey) : null;
            // The part after ### is the ImGui ID. It combines process key, protocol, address and
            // port, so one program listening on several ports gets a distinct, stable row ID even
            // though the visible label is the same.
            if (ImGui.Selectable($"{FitCell(r.Program, false)}###{r.ProcessKey}{r.Protocol}{r.Address}{r.Port}",
                    IsSelectedRow(target), ImGuiSelectableFlags.SpanAllColumns) && process is not null)
                SelectProcess(process);
            HoverIf(target);
            if (ImGui.IsItemClicked(ImGuiMouseButton.Right) && process is not null)
                OpenContext(ProcessItem(process));
            Tip($"{r.Program} · PID {r.Pid}\n{r.Executable ?? "Executable path unavailable"}" +
                $"\n{r.Protocol} {r.Address}:{r.Port}\nClick to select the program; its door shows on the map.");
            ImGui.TableNextColumn(); Text(r.Port.ToString());
            ImGui.TableNextColumn(); TextDisabled(r.Protocol);
            ImGui.TableNextColumn(); Text(r.Address);
            ImGui.TableNextColumn();
            // Reachable rows get the warning colour, because other machines may try to connect to
            // them.
            if (r.Reachable) TextColored(Palette.Warn, "network"); else TextColored(Palette.Muted, "this PC");
            // Since is stored in UTC and shown as local clock time only, without a date.
            ImGui.TableNextColumn(); TextDisabled(r.Since.ToLocalTime().ToString("HH:mm:ss"));
        }, (["Program", "PID", "Port", "Protocol", "Address", "Reach", "Since", "Path"], r => [r.Program, r.Pid, r.Port, r.Protocol, r.Address,
            r.Reachable ? "network" : "this PC", r.Since, r.Executable]));
    }
    /// <summary>
    /// A sort chosen on the panel itself overrides the session's process sort field and direction.
    /// When the panel has none, the session request passes through unchanged.
    /// </summary>
    private static InvestigationRequest ProgramRequest(PanelState panel, InvestigationRequest request) =>
        panel.ProgramSort is { } field ? request with
        {
            ProcessSortField = field,
            ProcessDescending = panel.ProgramSortDescending,
        } : request;

    /// <summary>
    /// Runs on a worker task from ListRowsOf and receives its snapshots and time as arguments, so
    /// it does not read session state directly.
    /// </summary>
    private static ProcessEntity[] PrepareProgramRows(
        ProcessSnapshot processes,
        NetworkSnapshot network,
        FilterQuery filter,
        HashSet<string>? family,
        InvestigationRequest request,
        DateTime now)
    {
        // Free text and domain are cleared from the structured conditions, because the text is
        // matched separately by FilterText against name, PID and path. The domain is forced to All
        // so the conditions apply to processes.
        var conditions = filter with { Text = "", Domain = FilterDomain.All };
        // Only the first 16384 processes are considered, before the family and filter checks.
        // ListRowsOf reports Capped when the snapshot is longer than that. A null family means no
        // family restriction.
        return [.. InvestigationProjector.SortProcesses(processes.Processes.Take(16384).Where(
            x => (family is null || family.Contains(x.Key))
                && FilterText(filter.Text, x.Name, [x.Pid.ToString(), x.ExecutablePath])
                && InvestigationFilter.Matches(conditions, x, network, now, null)), request)];
    }
    private static NetworkFlow[] PrepareConnectionRows(
        NetworkSnapshot network,
        FilterQuery filter,
        HashSet<string>? family,
        InvestigationRequest request)
    {
        // The same split as for programs: text goes to FilterText, and the remaining conditions go
        // to InvestigationFilter.
        var conditions = filter with { Text = "", Domain = FilterDomain.All };
        // Duplicates by Key are removed before the 50000 cap, so the first flow seen for each key
        // is kept. When a family is set, flows without a ProcessKey never match. The searchable
        // text includes both the country code and its full name, so either one finds a flow.
        return [.. InvestigationProjector.SortConnections(network.Flows.DistinctBy(f => f.Key)
            .Take(50000).Where(f => (family is null
                || (f.ProcessKey is string key && family.Contains(key)))
                && FilterText(filter.Text, f.ProcessName, [f.Pid.ToString(), f.ExecutablePath,
                    f.RemoteAddress, f.RemotePort.ToString(), f.LocalAddress, f.LocalPort.ToString(),
                    f.Protocol, f.Place?.Country, f.Place?.Country is { Length: > 0 } code
                        ? IpPlaces.CountryName(code) : null,
                    f.Place?.Owner])
                && InvestigationFilter.Matches(conditions, f)), request)];
    }
    /// <summary>
    /// Export entry point that works out the GPU value through ProgramFolds. The list panel uses
    /// the private overload with values already fetched in ListRowsOf.
    /// </summary>
    internal static object?[] ProgramCells(ProcessEntity p, DateTime now) =>
        ProgramCells(p, now, ProgramFolds.Gpu(p, now));
    /// <summary>
    /// Unknown measurements become null cells rather than zeros. CPU is null when the fold reports
    /// no current value, and the start time is null when it is only estimated.
    /// </summary>
    private static object?[] ProgramCells(ProcessEntity p, DateTime now, double? gpu) =>
    [
        p.Name, p.Pid,
        ProgramFolds.Cpu(p, now).HasValue ? p.CpuPercent : null,
        ProgramFolds.Memory(p, now),
        ProgramFolds.Io(p, now),
        gpu, InvestigationFilter.ProcessStatus(p, now), p.StartTimeEstimated ? null : p.StartedUtc, p.ExecutablePath
    ];
    /// <summary>
    /// The prepared value is used only when the process has a GPU sample that ProgramFolds.Fresh
    /// accepts and the mask dictionary has an entry for its key. Otherwise the cell is null.
    /// </summary>
    private static double? PreparedProgramGpu(ProcessEntity p, DateTime now,
        Dictionary<string, double> gpu) =>
        p.Gpu is { } g && ProgramFolds.Fresh(p, g.Valid, g.SampledUtc, now)
            && gpu.TryGetValue(p.Key, out var value) ? value : null;
    private static object?[] ConnectionCells(NetworkFlow f, DateTime now)
    {
        // Rates count only when they are valid, not stale and observed within the last 3 seconds.
        // For example, a flow last seen 4 seconds ago exports null for both rates instead of its
        // last figures.
        var fresh = f.RatesValid && !f.IsStale && (now - f.LastObservedUtc).TotalSeconds <= 3d;
        return
        [
            f.ProcessName, f.Pid, f.RemoteAddress, f.RemotePort,
            f.Place?.Country is { Length: > 0 } country ? country : null,
            f.Place?.Owner is { Length: > 0 } owner ? owner : null, f.Protocol, f.State,
            fresh ? f.ReceiveBytesPerSecond : null,
            fresh ? f.SendBytesPerSecond : null,
            f.LocalAddress, f.LocalPort, f.ExecutablePath
        ];
    }
    /// <summary>
    /// The returned bag may hold the previous results while a new preparation is running. Callers
    /// must check Ready before reading rows.
    /// </summary>
    private PanelRows ListRowsOf(PanelState p)
    {
        // Creates the bag for a panel the first time that panel is drawn, so each panel keeps its
        // own cache.
        var bag = panelRows.TryGetValue(p.Id, out var held) ? held : panelRows[p.Id] = new();
        if (Frozen && bag.Ready)
            // What was on screen when it was frozen.
            return bag;
        var filter = FilterOf(p);
        var request = ProgramRequest(p, session.InvestigationRequest);
        var processes = session.ProcessSnapshot;
        var network = session.NetworkSnapshot;
        var disk = session.DiskSnapshot;
        var family = ListFamily(p);
        // Any change in the inputs changes this key and starts a new preparation. The program key
        // uses the identity of the process snapshot object, so a newly published snapshot triggers
        // one even when its contents look alike. Network revision is included for programs because
        // filter conditions are checked against the network snapshot.
        var key = p.ListOf switch
        {
            ListMode.Programs => $"p|{RuntimeHelpers.GetHashCode(processes)}|{network.Revision}|{request.ProcessSortField}|{request.ProcessDescending}",
            ListMode.Connections => $"c|{network.Revision}|{request.ConnectionSortField}|{request.ConnectionDescending}",
            _ => $"f|{disk.Root}|{disk.Revision}|{request.SortField}|{request.Descending}",
        } + "|" + FilterKey(filter) + "|" + FamilySignature(family);
        // While a preparation is running, or when nothing has changed, the existing bag is
        // returned. At most one preparation runs per panel.
        if (bag.Busy || bag.Key == key)
            return bag;
        bag.Busy = true;
        var mode = p.ListOf;
        // The stamp is checked after each await. If the tab or panel changed meanwhile, the
        // results are dropped instead of being written into the bag.
        var preparedStamp = McpStamp(ActiveTab, p);
        var conditions = filter with { Text = "", Domain = FilterDomain.All };
        Run(async () =>
        {
            if (mode == ListMode.Programs)
            {
                var all = await Task.Run(() => PrepareProgramRows(processes, network, filter, family, request, DateTime.UtcNow));
                if (!McpStampMatches(ActiveTab, preparedStamp))
                    return;

                // Capped here means the 16384 input cap in PrepareProgramRows cut off processes,
                // not that the display cap was reached.
                bag.Capped = processes.Processes.Length > 16384;
                var processesSortField =
                    p.ProgramSort is { } field ? field : request.ProcessSortField;
                // GPU masks are fetched for every prepared key. When the sort is on a GPU engine
                // field, that engine's mask is requested. For any other sort, the Render mask is
                // used.
                bag.ProgramGpu = await session.GpuMasksAsync(
                        all.Select(q => q.Key).ToHashSet(),
                        processesSortField switch
                        {
                            not (FilterField.ProcessGpuAny or FilterField.ProcessGpuRender or
                                FilterField.ProcessGpuCompute or FilterField.ProcessGpuCopy or
                                FilterField.ProcessGpuDecode or FilterField.ProcessGpuEncode or
                                FilterField.ProcessGpuVideo or FilterField.ProcessGpuProcessing) => GpuLoadMask.Render,
                            var field0 => field0.ToProcessGpuMask(),
                        });
                if (!McpStampMatches(ActiveTab, preparedStamp))
                    return;
                bag.Processes = all.Take(MapRowCap).ToArray();
                // With a family or a large snapshot, the total is the prepared count. Otherwise it
                // is recounted over the whole snapshot with the structured conditions, which do
                // not include the free text.
                bag.Total = (family is not null || processes.Processes.Length >= MapRowCap) ? all.Length
                    : InvestigationFilter.CountMatches(conditions, processes.Processes).Value;
            }
            else if (mode == ListMode.Connections)
            {
                var all = await Task.Run(() => PrepareConnectionRows(network, filter, family, request));
                if (!McpStampMatches(ActiveTab, preparedStamp))
                    return;
                // For connections, reaching MapRowCap exactly already counts as capped, and Total
                // then reports only the shown count rather than the full match count.
                bag.Capped = all.Length >= MapRowCap;
                bag.Flows = all.Take(MapRowCap).ToArray();
                bag.Total = bag.Capped ? bag.Flows.Length : all.Length;
                // Peer places are recorded for all prepared flows, not just the displayed slice.
                session.RecordPeerPlaces(all);
            }
            else
            {
                var filtered = await Task.Run(() =>
                {
                    var all = InvestigationProjector.SortDisk(
                        disk.Entries.Where(e => FilterText(filter.Text, e.Name, [e.Extension, e.Parent])
                            && InvestigationFilter.Matches(conditions, e)), request).ToArray();
                    // The tuple's second element is the full match count, read below as
                    // filtered.Length.
                    return (all, all.Length);
                });
                if (!McpStampMatches(ActiveTab, preparedStamp))
                    return;
                bag.Files = filtered.Item1.Take(MapRowCap).ToArray();
                bag.Total = filtered.Length;
                bag.Capped = filtered.Length > MapRowCap;
                // Only the first true case is shown. A capped result reports the match count.
                // Otherwise unopened folders are reported. Otherwise the scan state is reported,
                // and a complete scan leaves the text empty.
                bag.Coverage = bag.Capped
                    ? $"{filtered.Length:N0} matched"
                    : disk.Entries.Count(e => e.IsUnscanned) is var missing and > 0
                        ? $"{missing:N0} folders not opened"
                        : disk.State switch
                        {
                            MeasurementState.Partial => "scan partial",
                            MeasurementState.Stale => "not rescanned",
                            MeasurementState.AccessLimited => "access limited",
                            MeasurementState.Unsupported => "not supported here",
                            _ => "",
                        };
            }
            // The key is stored and Busy cleared only after a preparation finishes without being
            // dropped, so the next frame compares against the inputs that produced these rows.
            bag.Key = key;
            bag.Busy = false;
        });
        return bag;
    }
    private void DrawListPrograms(PanelState p)
    {
        var bag = ListRowsOf(p);
        if (!bag.Ready)
        {
            TextDisabled("Filtering…");
            return;
        }
        // Rows are not shown while the family for this panel is still being worked out, even if
        // the bag already holds rows.
        if (FamilyPending(p))
        {
            EmptyNote("Preparing the program's family…", "");
            return;
        }
        if (bag.Processes.Length == 0)
        {
            // When process collection is turned off, the paused note is shown instead of a "no
            // programs" message, because the emptiness comes from collection and not from the
            // filter.
            if (!session.ProcessEnabled)
                ProcessesPausedNote(false);
            else
                EmptyList(p, "programs");
            return;
        }
        var shown = bag.Folds;
        var expansion = Context.ExpandedProcessGroups;
        // The grouped row list is rebuilt only when the folds or the expanded groups differ from
        // what was last drawn, so frames with nothing new reuse bag.ProgramRows.
        if (bag.DrawnFolds != shown || bag.DrawnExpansion != expansion)
        {
            bag.ProgramRows = ProgramFolds.Rows(shown, expansion);
            bag.DrawnFolds = shown;
            bag.DrawnExpansion = expansion;
        }
        var now = DisplayNow;
        var masks = bag.ProgramGpu;
        // Export is lazy and flattens every fold member, so collapsed groups are exported too. GPU
        // cells come from the masks fetched for this bag.
        OfferTable(p, ProgramHeaders, () => shown.SelectMany(f => f.Members).Select(x =>
            ProgramCells(x, now, PreparedProgramGpu(x, now, masks))));
        ProgramTable("list-programs" + p.Id, bag, p);
    }
    private void DrawListConnections(PanelState p)
    {
        var bag = ListRowsOf(p);
        // The places credit is drawn before the Ready check, so it stays visible while rows are
        // being filtered.
        PlacesCredit(!bag.Capped);
        if (!bag.Ready)
        {
            TextDisabled("Filtering…");
            return;
        }
        if (FamilyPending(p))
        {
            EmptyNote("Preparing the program's family…", "");
            return;
        }
        if (bag.Flows.Length == 0)
        {
            EmptyList(p, "connections");
            return;
        }
        var shown = bag.Flows;
        var now = DisplayNow;
        OfferTable(p, ConnectionHeaders, () => shown.Select(f => ConnectionCells(f, now)));
        ConnectionTable("list-connections" + p.Id, bag.Flows);
    }
    private void DrawListFiles(PanelState p)
    {
        var bag = ListRowsOf(p);
        if (!bag.Ready)
        {
            TextDisabled("Filtering…");
            return;
        }
        if (bag.Files.Length == 0)
        {
            EmptyList(p, "files");
            return;
        }
        // Which part of filesystem is the table looking at?
        if (bag.Capped || bag.Coverage.Length > 0)
            TextDisabled((bag.Capped ? $"The first {bag.Files.Length:N0} of {bag.Total:N0}" : "")
                + (bag.Capped && bag.Coverage.Length > 0 ? " · " : "") + bag.Coverage);
        var shown = bag.Files;
        OfferTable(p, ["Name", "Size (bytes)", "Modified", "Type", "Folder"],
            () => shown.Select(e => new object?[]
            { e.Name, e.IsUnscanned ? null : e.TotalBytes, e.ModifiedUtc,
                e.IsDirectory ? "folder" : FileType(e.Name), e.Parent }));
        FileTable("list-files" + p.Id, bag.Files, p);
    }
    private void EmptyList(PanelState p, string kind)
    {
        ImGui.Spacing();
        // The message tells apart an empty source and a filter that hides every row, and offers a
        // clear button only for the second case.
        TextWrapped(FilterOf(p).IsActive ? $"No {kind} match this panel's filter." : $"No {kind}.");
        if (FilterOf(p).IsActive)
        {
            if (Button("Clear the filter"))
                SetPanelFilter(p, new());
            Record("list.filter.clear." + p.Id);
            TextDisabled("Missing measurements do not match number conditions.");
        }
    }
    private void DrawMapBody(CanvasRect body)
    {
        // The rectangle and hover flags are stored in fields for the map drawing and input code.
        // The second flag still counts hovering when a popup blocks the window.
        mapRect = body;
        Bevel.Draw(ImGui.GetWindowDrawList(), body.Position, body.Position + body.Size, Relief.Sunken);
        mapHovered = ImGui.IsWindowHovered() && ImGui.IsMouseHoveringRect(body.Position, body.Position + body.Size, false);
        mapHoveredThroughMenus = ImGui.IsWindowHovered(ImGuiHoveredFlags.AllowWhenBlockedByPopup)
            && ImGui.IsMouseHoveringRect(body.Position, body.Position + body.Size, false);
        // Both sizes are rounded to whole pixels so the HUD controls and the occluder band line
        // up. All later HUD positions are derived from these two values.
        float mapInset = MathF.Round(S(6)), hudHeight = MathF.Round(S(22));
        float below = body.Y + mapInset + hudHeight + S(6);
        DrawMapStatus(new Vector2(body.X + mapInset, below));
        DrawMapOverlay?.Invoke();
        ImGui.SetCursorScreenPos(body.Position + new Vector2(mapInset));
        // The layout picker cannot be used while the view is frozen or the session is opening.
        ImGui.BeginDisabled(Frozen || session.Opening);
        var layoutClicked = Field("map-layout", FilesystemViews.DisplayName(FilesystemView), float.PositiveInfinity, null, null,
            "Map layout. Disk map represents known bytes or file count. Nested circles and TreeV hierarchy browse the same discovered folders. " +
            "TreeV connects folder platforms and shows file size with logarithmic column heights. Switching keeps collection and the program the tab is about. Saved.",
            "disk.map-mode");
        ImGui.EndDisabled();
        if (layoutClicked)
            ImGui.OpenPopup("map-layout-menu");
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("map-layout-menu"))
        {
            foreach (var mode in FilesystemViews.Offered)
            {
                if (ImGui.Selectable(FilesystemViews.DisplayName(mode), FilesystemView == mode))
                {
                    var requested = mode;
                    // The chosen mode is copied to a local before the async call so the lambda
                    // keeps that value. The change is applied through the session rather than set
                    // here.
                    Run(() => session.SetFilesystemViewAsync(requested));
                }
                Record("disk.map-mode." + mode);
            }
            EndPopup();
        }
        ImGui.PopFont();
        // The lens button is placed to the right of the layout field, using the width of the last
        // submitted item plus a small gap.
        DrawLensButton(body.Position + new Vector2(mapInset + ImGui.GetItemRectSize().X + S(4), mapInset));
        var fitWidth = ImGui.CalcTextSize("Fit").X + S(16);
        // Fit is right-aligned just left of the gear, which occupies a square hudHeight wide at
        // the right edge.
        ImGui.SetCursorScreenPos(new Vector2(body.X + body.Width - mapInset - hudHeight - S(4) - fitWidth,
            body.Y + mapInset));
        if (HudButton("map-fit", "Fit", fitWidth))
            fit();
        Record("view.fit");
        Tip("Fit the map [F]. Frame the selection with Shift+F.");
        ImGui.SetCursorScreenPos(new Vector2(body.X + body.Width - mapInset - hudHeight,
            body.Y + mapInset));
        if (IconButton("map-gear", Icon.Gear,
            "What this map shows: layers, area, layout, pins, labels, markers, highlights. The map stays live while it is open.", true, viewSettingsOpen))
        {
            viewSettingsOpen = !viewSettingsOpen;
            if (viewSettingsOpen)
                ImGui.SetWindowFocus("###brarivo.view-settings");
        }
        Record("map.gear");

        if (viewSettingsOpen)
        {
            // The settings window is anchored by its top-right corner (pivot 1,0) under the gear.
            // Its x is clamped between its own width plus margin and the viewport edge, so it
            // stays fully on screen.
            ImGui.SetNextWindowPos(
                new Vector2(Clamp(body.X + body.Width - mapInset, MathF.Min(viewSettingsWidth + S(8), viewport.X - S(8)), viewport.X - S(8)),
                    body.Y + mapInset + hudHeight + S(4)),
                ImGuiCond.Always, new(1, 0));
            DrawViewSettings(body);
        }

        var dl = ImGui.GetWindowDrawList();
        float lineHeight = ImGui.GetTextLineHeight();
        var overlayBottomLeft = new Vector2(body.X + mapInset + S(2), body.Y + body.Height - mapInset - lineHeight);
        bool explorationView = FilesystemViews.IsExploration(FilesystemView);
        bool treeLayout = FilesystemView == FilesystemViewMode.TreeV;
        (string Text, Vector4 Color)[] actions =
        [
            (treeLayout ? "platforms " : "area ", Palette.Muted),
            (treeLayout ? "hierarchy" : explorationView ? "browsing only" : Context.Metric == AreaMetric.Bytes ? "size" : "file count", Palette.Body),
            (treeLayout ? "  file height " : "", Palette.Muted),
            (treeLayout ? "logarithmic size" : "", Palette.Body),
            ("  heat ", Palette.Muted),
            ("writes", Palette.Write), ("/", Palette.Muted), ("reads", Palette.Read),
            (" " + HeatLabel, Palette.Muted),
            ("  pins ", Palette.Muted),
            ("processes", Palette.Process), ("  dots ", Palette.Muted),
            ("endpoints", Palette.Network),
        ];
        float pos = overlayBottomLeft.X, limit = body.X + body.Width - mapInset;
        // The key line appears only while the pointer is over the map. Runs are drawn left to
        // right, and drawing stops at the first run that would cross the right inset, so a narrow
        // map shows a prefix of it.
        if (MapHovered)
        {
            foreach (var (run, color) in actions)
            {
                float run_width = ImGui.CalcTextSize(run).X;
                if (pos + run_width > limit)
                    break;
                dl.AddText(new(pos, overlayBottomLeft.Y), Palette.U(color), run);
                pos += run_width;
            }
            // Only the width actually drawn is registered as an occluder.
            occluders.Add(new(overlayBottomLeft.X, overlayBottomLeft.Y, pos - overlayBottomLeft.X, lineHeight));
        }
        DrawLensLegend(new(body.X + mapInset, overlayBottomLeft.Y - S(4)), body);
        // Hover is cleared when a HUD widget is hovered or any popup is open, so map input does
        // not fire through controls drawn on top of it. The key line above still used the earlier
        // value.
        mapHovered &= !ImGui.IsAnyItemHovered() && !ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId);
        // The HUD band at the top.
        occluders.Add(new(body.X, body.Y, body.Width, mapInset + hudHeight + S(2)));

    }
    // The lens bucket kept lit, if any.
    internal int? LensIsolated => lensIsolate;
    /// <summary>
    /// Any lens other than Type or Age is named Size.
    /// </summary>
    private static string LensName(MapLens lens) => lens switch
    {
        MapLens.Type => "Type",
        MapLens.Age => "Age",
        _ => "Size",
    };
    private void DrawLensButton(Vector2 at)
    {
        // Exploration views have no colour lens, so neither the button nor its menu is drawn.
        if (FilesystemViews.IsExploration(FilesystemView))
            return;
        ImGui.SetCursorScreenPos(at);
        if (Field("map-lens", "Color: " + LensName(Context.Lens), float.PositiveInfinity, null, null,
            "The Lens: what the colours on the map mean. Type colours files by kind (from their names) and folders by what fills them most; " +
            "Age colours by last change, folders by their newest change. Click a legend entry to keep only that colour lit.", "map.lens"))
            ImGui.OpenPopup("map-lens-menu");
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("map-lens-menu"))
        {
            foreach (var lens in Enum.GetValues<MapLens>())
            {
                if (ImGui.Selectable(lens switch
                {
                    MapLens.Type => "Type: videos, images, programs…",
                    MapLens.Age => "Age: last change",
                    _ => "Size: the usual look",
                }, Context.Lens == lens))
                {
                    Context.Lens = lens;
                    // Choosing a lens drops the isolated bucket, because bucket IDs belong to the
                    // lens that made them.
                    lensIsolate = null;
                    Changed();
                }
                Record("map.lens." + lens);
            }
            Separator();
            // These two entries are drawn disabled and cannot be chosen.
            ImGui.BeginDisabled();
            ImGui.Selectable("Program: who last wrote it");
            ImGui.Selectable("Growth: what grew since your last visit");
            ImGui.EndDisabled();
            Tip("Coming with file tracing and the background service.");
            EndPopup();
        }
        ImGui.PopFont();
    }
    // The lens legend: one row per colour, with its byte share. Click an entry to keep
    // only that colour lit.
    private void DrawLensLegend(Vector2 bottomLeft, CanvasRect body)
    {
        // The isolated bucket is also reset when the lens changes from anywhere else, by comparing
        // against the lens seen on the previous frame.
        if (lensIsolateFor != Context.Lens)
        {
            lensIsolate = null;
            lensIsolateFor = Context.Lens;
        }
        var legend = scene?.Legend;
        // The legend is drawn only when the scene has entries built for the current lens. The Size
        // lens never gets one.
        if (legend is not { Entries.Length: > 0 } || legend.Lens != Context.Lens
            || Context.Lens == MapLens.Size)
            return;
        var dl = ImGui.GetWindowDrawList();
        float lineHeight = ImGui.GetTextLineHeight(), rowHeight = MathF.Round(S(19)),
            width = MathF.Round(S(230));
        // Shares are measured against the sum of all entries, not only the ten shown, and the sum
        // is floored at 1 so the percentages never divide by zero.
        long total = Math.Max(1, legend.Entries.Sum(e => e.Bytes));
        var rows = legend.Entries.Take(10).ToArray();
        // The height covers up to ten rows, padding and, for a partial legend, one extra text
        // line.
        float height = rows.Length * rowHeight + S(8) + (legend.Partial ? lineHeight + S(2) : 0);
        var min = new Vector2(bottomLeft.X, bottomLeft.Y - height);
        var max = new Vector2(min.X + width, bottomLeft.Y);
        // The legend is anchored by its bottom-left corner, so it grows upward and is skipped
        // entirely once its top would come within 40 scaled pixels of the map's top.
        if (min.Y < body.Y + S(40))
            return;                                // the window is too small for both legend and HUD
        dl.AddRectFilled(min, max, Palette.U(Palette.Ground, 0.9f));
        Bevel.Draw(dl, min, max, Relief.SoftRaised);
        occluders.Add(new(min.X, min.Y, width, height));
        float y = min.Y + S(4);
        foreach (var entry in rows)
        {
            var rowMin = new Vector2(min.X + S(4), y);
            var rowMax = new Vector2(max.X - S(4), y + rowHeight);
            ImGui.SetCursorScreenPos(rowMin);
            ImGui.PushID("lens" + entry.Id);
            if (ImGui.InvisibleButton("entry", rowMax - rowMin))
            {
                // Clicking the isolated entry again clears isolation. Clicking another entry
                // switches to it. Either way the scene is marked dirty so the map recolours.
                lensIsolate = lensIsolate == entry.Id ? null : entry.Id;
                session.MarkSceneDirty();
            }
            bool hovered = ImGui.IsItemHovered();
            ImGui.PopID();
            Record("lens.legend." + entry.Label);
            // The tooltip gives one decimal place and the row none. For example, 300 bytes out of
            // a 1,200 total shows 25% in both.
            Tip($"{entry.Label}: {Bytes(entry.Bytes)} in {entry.Files:N0} files " +
                $"({entry.Bytes * 100.0 / total:0.#}% of this folder{(legend.Partial ? " as far as it is loaded" : "")}).\nClick to keep only this colour lit; click again to show all.");
            var selected = lensIsolate == entry.Id;
            if (selected)
            {
                dl.AddRectFilled(rowMin, rowMax, Palette.U(Palette.Field, 1f));
                Bevel.Draw(dl, rowMin, rowMax, Relief.SoftSunken);
            }
            else if (hovered)
                dl.AddRectFilled(rowMin, rowMax, Palette.U(Palette.Hover, 1f));
            float centre = y + (rowHeight - lineHeight) / 2;
            float left = rowMin.X + S(4);
            // When some bucket is isolated, every other row is dimmed, with its swatch at 35%
            // opacity and its label in the muted colour.
            bool dim = lensIsolate.HasValue && !selected;
            dl.AddRectFilled(new(left, centre + lineHeight * 0.2f),
                new(left + S(10), centre + lineHeight * 0.8f), Palette.U(entry.Color, dim ? 0.35f : 1));
            dl.AddText(new(left + S(16), centre), Palette.U(dim ? Palette.Muted : Palette.Primary),
                entry.Label);
            var amount = $"{Bytes(entry.Bytes)}  {entry.Bytes * 100.0 / total:0}%";
            dl.AddText(new(rowMax.X - S(4) - ImGui.CalcTextSize(amount).X, centre),
                Palette.U(Palette.Muted), amount);
            y += rowHeight;
        }
        if (legend.Partial)
            dl.AddText(new(min.X + S(8), y + S(1)), Palette.U(Palette.Faint),
                "of what is loaded so far");
    }
}
