/*
 * Draws the details pane for the current selection, plus the helpers that lay out items as list
 * rows or hand-painted tiles. DrawInspector reads the selected entity and the view's inspector
 * snapshot, and draws no metadata until the snapshot's key matches the selection. It then branches
 * into file, single-process, program-group, connection, file-request and linked-activity sections.
 * DrawProcessDetails and DrawFileIo are shared sections, and DrawFileIo keeps separate paging
 * offsets for the inspector and the watch view. The item-view helpers turn a panel's stored step
 * and mode into one consistent layout, DrawItemTile paints one tile on the window draw list, and
 * two static factories build status lamps.
 */
using System.Linq;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private void DrawInspector()
    {
        var entity = Selected;
        // With nothing selected, only a hint is drawn, and none of the snapshot sections below
        // run.
        if (entity is null) { TextWrapped("Click an item on the map or in a list to see its details. Right-click for commands."); return; }
        // The keyboard context command opens the menu here only when the focused panel of the
        // active tab is a Details panel, so the same key elsewhere is left to that panel.
        if (ItemContextKey && ActiveTab.Panel(focusedPanel)?.Kind == PanelKind.Details) OpenContext(entity);
        if (SmallButton("More ▾")) OpenContext(entity);
        Flow("Frame", 0f);
        // Items whose key starts with "observed-file:" get a disabled Frame button rather than no
        // button, so the row's layout does not change with the kind of selection.
        ImGui.BeginDisabled(entity.Key.StartsWith("observed-file:", StringComparison.Ordinal));
        if (SmallButton("Frame")) FrameRequested?.Invoke(entity);
        ImGui.EndDisabled();
        Flow("Clear selection", 0f);
        if (SmallButton("Clear selection")) ClearSelection();
        Separator();
        TextColored(TypeColor(entity.IsProcess ? "processes" : (entity.IsNetwork ? "network" : "disk")), entity.Label);
        if (ImGui.IsItemClicked(ImGuiMouseButton.Right)) OpenContext(entity);
        var snapshot = view.Inspector;
        // The snapshot can lag a selection change by a frame or more; without this key check the
        // previous item's details would be shown under the new item's label.
        if (snapshot is null || snapshot.Key != entity.Key) { TextDisabled("Preparing source metadata…"); return; }
        TextDisabled(snapshot.State);
        if (snapshot.HiddenByFilters)
        {
            TextDisabled("Hidden by active filters");
            // This replaces the whole query with an empty FilterQuery, so every active filter is
            // cleared, not only the one hiding this item.
            if (SmallButton("Reveal selection")) SetQuery(new FilterQuery());
        }
        // This case is a path known only from observed requests, with no indexed file entry behind
        // it.
        if (snapshot.ObservedPath is { } attributed && snapshot.File is null)
        {
            Copyable(attributed);
            TextWrapped("Attributed path only. Disk identity, size, timestamps, and file/folder type are unknown until metadata is indexed. Selecting it does not read the file or start a scan.");
            if (snapshot.FileIo.Length == 0 && !WorkspaceLayout.IsTraceTab(ActiveTab))
                TextWrapped("The retained request has expired or tracing is paused. The selected path remains available to copy.");
        }
        if (snapshot.File is { } entry)
        {
            // Size is left empty for unscanned entries, and Files is left empty for plain files,
            // so the table carries no number that the scan has not established.
            OfferTable(new[] { "Field", "Value" }, () => new object[][] {
                ["Path", entry.Path],
                ["Kind", entry.IsDirectory ? "folder" : "file"],
                ["Size (bytes)", entry.IsUnscanned ? (object?)null : entry.TotalBytes],
                ["Files", entry.IsDirectory ? (object)entry.Files : null],
                ["Modified", entry.ModifiedUtc],
                ["Created", entry.CreatedUtc],
                ["Partial", entry.IsUnscanned]
            });
            InspectedEntry = entry;
            DrawFileIcon(entry.Path, entry.IsDirectory, large: true);
            Copyable(entry.Path); ImGui.TextUnformatted($"{(entry.IsDirectory ? "Folder" : "File")} · {Bytes(entry.TotalBytes)} · {entry.Files:N0} files");
            TextDisabled("Modified " + (entry.ModifiedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "unknown"));
            TextDisabled("Created " + (entry.CreatedUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "unknown"));
            if (entry.IsUnscanned) TextWrapped("Partial / cached metadata. This branch has not been completely scanned.");
            if (entry.IsDirectory && Button("Go in")) Navigate(entry.Path);
            // In follow-files mode, an entry that is neither a touched file nor one of its context
            // items gets a note and a way to switch the filter to all files.
            if (view.FollowFiles is { } followed && !followed.FileKeys.Contains(FileItem(entry).Key) && !followed.ContextKeys.Contains(FileItem(entry).Key))
            {
                TextWrapped("This selection is not one of the files the program touched.");
                if (SmallButton("Show all files")) SetFollowFiles(FollowFileMode.All);
            }
            if (!entry.IsDirectory) DrawPreview(entry.Path);
        }
        // Computed once here because both the process branch and the program-group branch below
        // depend on it.
        bool programSelected = ProgramSelected(entity);
        // A single process in the snapshot takes precedence; the program-group view and related
        // list appear only when the snapshot holds no process.
        if (snapshot.Process is { } one)
        {
            DrawProcessDetails(one);
            // The family block appears only when the selected app has a watch entry whose family
            // has more than one member.
            if (SelectedApp() is { } spectateTarget && WatchFor(spectateTarget) is { } watched){if (watched.Family is { Length: > 1 } family){Separator();TextDisabled("FAMILY OF "+spectateTarget.Label.ToUpperInvariant());DrawFamily(watched);}}
        }
        else if (programSelected || snapshot.RelatedProcesses.Length > 0)
        {
            var members = snapshot.RelatedProcesses;
            Separator();
            if (programSelected)
            {
                // The fold is recomputed only when a different RelatedProcesses array arrives; the
                // same array instance reuses the cached result. The result can be null when no
                // fold key matches the entity, which the fallbacks below handle.
                if (!ReferenceEquals(inspectorProgramMembers, members))
                {
                    inspectorProgramMembers = members;
                    inspectorProgram = ProgramFolds.Fold(members, FilterField.Name, false, DisplayNow).FirstOrDefault(f => f.Key == entity.Key);
                }
                var program = inspectorProgram;
                var name = program?.Name ?? entity.Label;
                var path = ProgramPathOf(program, entity.Path);
                // When no fold is found, live is 0, so the header reads "exited" and End task is
                // disabled.
                int live = program?.Live ?? 0;
                DrawFileIcon(path ?? "program.exe", false, false, false);
                Text(live != 0 ? $"{name} · {live} process{(live == 1 ? "" : "es")}" : name + " · exited");
                Copyable(path ?? "Executable path unavailable");
                Text("CPU " + ProgramPercent(program?.Cpu) + PartialMark(program?.CpuPartial ?? false));
                Text("RAM " + (program?.Memory is { } memory ? Bytes(memory) + PartialMark(program.MemoryPartial) : "—"));
                Tip("Working sets can include shared pages.");
                Text("I/O " + (program?.Io is { } io ? Bytes(io) + "/s" + PartialMark(program.IoPartial) : "—"));
                Text("GPU " + ProgramPercent(program?.Gpu));
                ImGui.BeginDisabled(Frozen || live == 0);
                // Ending a program sends the keys of its member processes, as chosen by
                // ProgramMemberKeys, not just one process.
                if (Button("End task")) RequestEnd(name, ProgramMemberKeys(members, entity.Key));
                ImGui.EndDisabled(); RecordProgramControl("details.end");
                Flow("Open file location", ButtonWidth("Open file location"));
                // Reveal is offered only for a fully qualified path; a null or relative path
                // leaves the button disabled.
                ImGui.BeginDisabled(path is null || !System.IO.Path.IsPathFullyQualified(path));
                if (Button("Open file location") && path is not null) Shell(_ => ShellActions.Reveal(path));
                ImGui.EndDisabled();
                RecordProgramControl("details.location");
                DrawProgramTraceButton(path, name, live > 0);
            }
            // The count covers every related lifetime, while the list below stops at the first
            // 128.
            TextDisabled($"{members.Length} related process lifetimes");
            foreach (var p in members.Take(128))
            {
                // Each row is an invisible, full-width Selectable with an ID-only label, then the
                // cursor is moved back so the visible text is drawn on top of it and the whole row
                // stays clickable.
                var rowTopLeft = ImGui.GetCursorScreenPos();
                if (ImGui.Selectable("##related" + p.Key, false, ImGuiSelectableFlags.None, new(0, ImGui.GetTextLineHeight()))) SelectProcess(p);
                RowContext(ProcessItem(p));
                ImGui.SetCursorScreenPos(rowTopLeft);
                Text($"{p.Pid} · {p.Name} · {Cpu(p)}");
            }
        }
        if (snapshot.Connections.Length > 0)
        {
            Separator(); TextDisabled($"RELATED CONNECTIONS / {snapshot.Connections.Length}");
            // The places credit is shown once, checked against the same first 128 rows that the
            // list draws.
            if (snapshot.Connections.Take(128).Any(f => f.Place?.Known == true)) PlacesCredit(true);
            foreach (var connection in snapshot.Connections.Take(128))
            {
                var place = PlaceText(connection);
                // The "##detail" suffix keeps the ImGui ID unique per connection key even when two
                // rows show the same text.
                if (ImGui.Selectable($"{connection.ProcessName} · {Endpoint(connection)}{(place.Length > 0 ? " · " + place : "")}##detail" + connection.Key)) SelectFlow(connection);
                RowContext(FlowItem(connection));
                Tip($"{connection.Protocol} · {connection.State}\nLocal {connection.LocalAddress}:{connection.LocalPort}\n{(place.Length > 0 ? $"Registered: {PlaceText(connection, true)} ({PlacesCreditText})\n" : "")}First {connection.FirstObservedUtc:O}\nLast observed {connection.LastObservedUtc:O}\n{(connection.ProcessKey is null ? "Attribution unknown" : connection.ProcessKey)}");
            }
        }
        DrawFileIo(snapshot.FileIo);
        DrawLinkedActivity(snapshot.Activity);
    }

    private void DrawProcessDetails(ProcessEntity p)
    {
        // CPU and memory cells are empty for exited processes or invalid samples, and the start
        // row is labelled "First seen" when the start time is only estimated.
        OfferTable(new[] { "Field", "Value" }, () => new object[][] { ["Program", p.Name],["PID", p.Pid],["Parent PID", p.ParentPid],["Path", p.ExecutablePath],
            ["CPU %", p.ExitedUtc is null && p.CpuValid ? (object)p.CpuPercent : null],["Memory (bytes)", p.ExitedUtc is null && p.MemoryValid ? (object)p.WorkingSet : null],
            [p.StartTimeEstimated ? "First seen" : "Started", p.StartedUtc],["Exited", p.ExitedUtc]});
        // Pushing the process key scopes widget IDs, so buttons here do not clash with
        // same-labelled buttons in the program view.
        ImGui.PushID(p.Key);
        Separator();
        DrawFileIcon(p.ExecutablePath ?? "program.exe", false, false, false);
        Text($"{p.Name} · PID {p.Pid} · parent {p.ParentPid}");
        Copyable(p.ExecutablePath ?? "Executable path unavailable");
        // The listening-socket badge is drawn only when DoorText returns text for this process
        // key.
        if (DoorText([p.Key]) is { } door)
        {
            ImGui.PushTextWrapPos(0);
            TextColored(Palette.Warn, door);
            ImGui.PopTextWrapPos();
            Tip("Sockets waiting for connections (TCP listening, UDP bound). Amber badge on the map: reachable from other machines unless the firewall blocks it; grey: only this PC.");
        }
        ImGui.TextUnformatted($"CPU {Cpu(p)}   RAM {Memory(p)}");
        Tip("CPU is percent of the machine. RAM is occupancy, not work. Dashes mean unavailable or stale.");
        // GPU is shown only for a valid sample younger than 3 seconds; a sample taken 2.5 s before
        // DisplayNow is shown, and one taken 3 s before shows a dash.
        bool gpuValid=p.Gpu is{Valid:true}gpu&&DisplayNow-gpu.SampledUtc<TimeSpan.FromSeconds(3);
        ImGui.TextUnformatted("GPU " + (gpuValid?$"{p.Gpu!.BusyPercent:0.0}% busiest engine":"—"));
        // I/O uses the same rule: valid and sampled less than 3 seconds before DisplayNow.
        bool ioV=p.Io is{Valid:true}io&&DisplayNow-io.SampledUtc<TimeSpan.FromSeconds(3);
        ImGui.TextUnformatted(ioV?$"I/O R {Bytes(p.Io!.ReadBytesPerSecond)}/s  W {Bytes(p.Io.WriteBytesPerSecond)}/s":"General I/O —");
        Tip("Process I/O includes non-disk I/O. It does not identify files or completed physical disk transfers.");
        TextDisabled((p.StartTimeEstimated ? "First seen " : "Started ") + p.StartedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
        if (p.ExitedUtc is { } exited) TextDisabled("Exited " + exited.ToLocalTime().ToString("HH:mm:ss"));
        ImGui.BeginDisabled(Frozen || p.ExitedUtc is not null);
        if (Button("End task")) RequestEnd(p.Name, [p.Key]);
        ImGui.EndDisabled(); RecordProgramControl("details.end");
        Flow("Open file location", ButtonWidth("Open file location"));
        string path = p.ExecutablePath;
        ImGui.BeginDisabled(path is null || !System.IO.Path.IsPathFullyQualified(path));
        if (Button("Open file location") && path is not null) Shell(_ => ShellActions.Reveal(path));
        ImGui.EndDisabled(); RecordProgramControl("details.location");
        // Whether the trace button treats the program as running comes from RunningInstance(p),
        // not from p's own exit time.
        DrawProgramTraceButton(path, p.Name, RunningInstance(p).ExitedUtc is null);
        if (SmallButton("Select this process")) SelectProcess(p);
        ImGui.PopID();
    }

    /// <summary>
    /// Pages rows McpPathLimit at a time. watch selects the watch view's offset and key fields
    /// instead of the inspector's.
    /// </summary>
    private void DrawFileIo(FileIoFlow[] flows, bool watch = false)
    {
        if (flows.Length == 0) return;
        // The identity is the spectate target plus the follow-files request for the watch view, or
        // the inspector key otherwise; any change to it resets that view's page to 0.
        string identity = watch ? view.Spectate?.Target.Identity + "|" + view.Request.FollowFiles : view.Inspector?.Key ?? "";
        if (watch && watchFileIoKey != identity) { watchFileIoKey = identity; watchFileIoOffset = 0; }
        if (!watch && inspectorFileIoKey != identity) { inspectorFileIoKey = identity; inspectorFileIoOffset = 0; }
        // The upper bound is the start of the last page. With 120 rows and a limit of 50, (119 /
        // 50) * 50 = 100, so an offset left over from a longer list falls back to 100.
        int offset = Math.Clamp(watch ? watchFileIoOffset : inspectorFileIoOffset, 0, (flows.Length - 1) / CompactUi.McpPathLimit * CompactUi.McpPathLimit);
        ImGui.PushID(watch ? "watch-file-requests" : "inspector-file-requests");
        Separator();
        TextDisabled($"FILE REQUESTS / {flows.Length:N0} prepared rows");
        // Exactly 512 rows is taken as the cap having been reached; the note is skipped in the
        // watch view while follow-files is active.
        if (flows.Length == 512 && (!watch || view.FollowFiles is null)) TextWrapped("This summary is limited to 512 request rows; additional observations may exist. Use Show files it touched for the full bounded list.");
        if (flows.Length > CompactUi.McpPathLimit)
        {
            ImGui.BeginDisabled(offset == 0);
            // The buttons change only the local offset, which is stored back below and used for
            // this same frame's rows.
            if (SmallButton("Previous requests")) offset = Math.Max(0, offset - CompactUi.McpPathLimit);
            ImGui.EndDisabled();
            ImGui.SameLine();
            ImGui.BeginDisabled(offset + CompactUi.McpPathLimit >= flows.Length);
            if (SmallButton("Next requests")) offset += CompactUi.McpPathLimit;
            ImGui.EndDisabled();
            // For offset 100 of 120 rows with a limit of 50, this reads "101–120 of 120".
            TextDisabled($"{offset + 1:N0}–{Math.Min(offset + CompactUi.McpPathLimit, flows.Length):N0} of {flows.Length:N0} prepared request rows");
        }
        if (watch) watchFileIoOffset = offset; else inspectorFileIoOffset = offset;
        foreach (var flow in flows.Skip(offset).Take(CompactUi.McpPathLimit))
        {
            ImGui.PushID(flow.Key);
            if (ImGui.Selectable($"{flow.ProcessName} · PID {flow.Pid} · {Paths.Name(flow.Path)}##io")) SelectObservedFile(flow.Path);
            Tip($"{flow.Path}\nLifetime {flow.ProcessKey ?? "unknown"}\nRequested read {Bytes(flow.ReadBytes)} / write {Bytes(flow.WriteBytes)}\nSource {flow.LastSourceUtc:O}\nObserved {flow.ObservedUtc:O}\nRequests do not prove physical transfer or successful completion.");
            ImGui.TextUnformatted($"Read {flow.ReadCount:N0} · Write {flow.WriteCount:N0} · Open {flow.OpenCount:N0} · Close {flow.CloseCount:N0}");
            if (flow.FlushCount > 0 || flow.RenameCount > 0 || flow.DeleteCount > 0) ImGui.TextUnformatted($"Flush {flow.FlushCount:N0} · Rename {flow.RenameCount:N0} · Delete {flow.DeleteCount:N0}");
            if (flow.ProcessKey is null) TextDisabled("Process lifetime attribution unknown");
            if (flow.IsStale) TextDisabled("Retained observation · rates stale");
            // The process is searched for in the inspector's related processes, then the spectated
            // instances, then the live snapshot unless Frozen; the first key match wins.
            var ioProcess = (view.Inspector?.RelatedProcesses ?? []).Concat(view.Spectate?.Instances ?? []).Concat(Frozen ? [] : session.ProcessSnapshot.Processes).FirstOrDefault(process => process.Key == flow.ProcessKey);
            ImGui.BeginDisabled(Frozen || ioProcess is null);
            if (SmallButton("Show the process") && ioProcess is not null) SelectProcess(ioProcess);
            ImGui.EndDisabled();
            if (ioProcess is null) Tip("This process lifetime is no longer present in retained process metadata. Its attribution key remains visible in the request tooltip.");
            Flow("Copy path", 0f);
            if (SmallButton("Copy path")) Copy(flow.Path);
            ImGui.PopID();
        }
        ImGui.PopID();
    }

    /// <summary>
    /// Set by DrawItemTile for the tile whose path matches VisualWatchPath, ignoring case; it keeps
    /// the last size drawn.
    /// </summary>
    internal Vector2 VisualWatchTileSize { get; private set; }

    /// <summary>
    /// Forces step and mode to agree: Tiles with a step below 3 becomes 3, and List with a step of
    /// 3 or more becomes 0. For example, Tiles with a stored step of 1 draws at step 3.
    /// </summary>
    private int ItemViewStep(PanelState panel)
    {
        var step = FileViewGeometry.Normalize(panel.ItemViewStep, panel.FilesViewMode);
        return panel.FilesViewMode == FilesViewMode.Tiles && step < 3 ? 3 : panel.FilesViewMode == FilesViewMode.List && step >= 3 ? 0 : step;
    }

    private bool ItemViewTiles(PanelState panel) => FileViewGeometry.Tiles(ItemViewStep(panel));

    /// <summary>
    /// A row is never shorter than one text line, even for icon factors below 1, plus S(4) of
    /// spacing.
    /// </summary>
    private float ItemListHeight(int step) => Math.Max(ImGui.GetTextLineHeight(), ImGui.GetTextLineHeight() * FileViewGeometry.IconFactor(step)) + S(4);

    /// <summary>
    /// The step is normalized first, the mode is derived from it (3 or more means Tiles), and the
    /// result is persisted through SaveLayout.
    /// </summary>
    private void SetItemViewStep(PanelState panel, int step) { panel.ItemViewStep = FileViewGeometry.Normalize(step, FilesViewMode.List); panel.FilesViewMode = panel.ItemViewStep >= 3 ? FilesViewMode.Tiles : FilesViewMode.List; SaveLayout(); }

    /// <summary>
    /// With tilesOnly, step 0 (the List entry) is left out of the menu.
    /// </summary>
    private void DrawItemViewSizes(PanelState panel, bool tilesOnly = false)
    {
        foreach (var s in FileViewGeometry.Steps)
            if (!tilesOnly || s != 0)
                if (ImGui.MenuItem(s == 0 ? "List" : $"Tiles · {FileViewGeometry.TileSide(s)} px", "", ItemViewStep(panel) == s)) { SetItemViewStep(panel, s); }
    }

    /// <summary>
    /// The icon is a square of text-line height times the step's factor, followed on the same line
    /// by an S(4) gap for the label.
    /// </summary>
    private void DrawItemListIcon(string path, bool directory, int step, bool group = false, long modified = 0, string place = null) { float side = ImGui.GetTextLineHeight() * FileViewGeometry.IconFactor(step); DrawFileVisual(path, directory, new(side), false, group, modified, place); ImGui.SameLine(0, S(4)); }

    //   problem: drawn as an amber ! in the top right corner
    private bool DrawItemTile(string id, string path, string name, bool directory, bool selected, bool focused, Vector2 room, bool group = false, long modified = 0, long? bytes = null, bool hidden = false, string problem = null, bool search = false, bool typeOnly = false, SystemPlaceKind? place = null, Vector4? wash = null, string visual = null, BrowseEntry drive = null)
    {
        // Records this tile's room as VisualWatchTileSize when its path is the watched visual
        // path.
        if (path.Equals(VisualWatchPath, System.StringComparison.OrdinalIgnoreCase))
            VisualWatchTileSize = room;
        var start = ImGui.GetCursorScreenPos();
        bool clicked = ImGui.Selectable("##tile-" + id, selected, ImGuiSelectableFlags.AllowDoubleClick | (ImGuiSelectableFlags)(1 << 26), room);
        bool hovered = ImGui.IsItemHovered();
        var draw = ImGui.GetWindowDrawList();
        var end = start + room;
        // The base fill is Selected, else Hover, else Field; an optional wash is then layered over
        // it.
        draw.AddRectFilled(start, end, Palette.U(selected ? Palette.Selected : hovered ? Palette.Hover : Palette.Field));
        if (wash is { } mark) draw.AddRectFilled(start, end, Palette.U(mark, 1));
        draw.AddRect(start, end, Palette.U(selected ? Palette.Disk : Palette.CardBorder));
        if (focused) DottedRect(start + new Vector2(2), end - new Vector2(2));
        // Padding is S(8), reduced to 8% of the tile width on narrow tiles.
        float pad = Math.Min(S(8), room.X * 0.08f), line = ImGui.GetTextLineHeight();
        // space means a file with a known non-negative size; volume means a drive for which ThisPc
        // has space data, which adds a bar footer.
        bool space = !directory && bytes is >= 0, volume = drive is not null && ThisPc.HasSpace(drive);
        float footer = volume ? S(6) + S(5) : 0;
        // below reserves the text lines (two when a size or drive line follows the name), an S(6)
        // gap, and the bar footer if any.
        float below = line * (space || drive is not null ? 2 : 1) + S(6) + footer;
        // The icon is the largest square that fits both ways. Taking S(8)=8 and a 16 px line, a
        // 120×140 file tile with a size gives pad 8, below 38 and side min(104, 78) = 78.
        float side = Math.Max(1, Math.Min(room.X - pad * 2, room.Y - below - pad * 3));
        var topLeft = start + new Vector2((room.X - side) / 2, pad);
        // Clipping keeps long icons and text inside the tile's rectangle.
        draw.PushClipRect(start, end, true);
        if (place is { } systemPlace) DrawSystemPlaceIcon(topLeft, new(side), systemPlace);
        else if (search) DrawSavedSearchIcon(topLeft, new(side));
        else DrawFileVisualAt(path, directory, topLeft, new(side), !directory && !group && !typeOnly && visual is null, group, modified, visual);
        // The name is fitted to the inner width, centred, and placed above the reserved lines and
        // footer.
        string text = Fit(name, Math.Max(1, room.X - pad * 2)); var textAt = start + new Vector2((room.X - ImGui.CalcTextSize(text).X) / 2, room.Y - pad - (below - footer));
        draw.AddText(textAt, Palette.U(hidden ? Palette.Muted : Palette.Body), text);
        if (drive is not null)
        {
            float availableWidth = Math.Max(1, room.X - pad * 2);
            // Pin the bar just above the name with a gap that does not vary with the tile's height
            if (volume) DrawSpaceBar(draw, new(start.X + pad, textAt.Y - S(5) - S(6)), new(start.X + room.X - pad, textAt.Y - S(5)), drive);
            string spaceText = ThisPc.TileSpace(drive);
            // If the full space text is too wide, the shorter form from ThisPc is tried, and Fit
            // still trims whatever remains too wide.
            if (ImGui.CalcTextSize(spaceText).X > availableWidth) spaceText = ThisPc.TileSpace(drive, null, true);
            // Drive space text sits one line below the name and turns to the warning colour when
            // ThisPc reports the drive full.
            draw.AddText(new(start.X + (room.X - ImGui.CalcTextSize(spaceText = Fit(spaceText, availableWidth)).X) / 2, textAt.Y + line), Palette.U(ThisPc.IsFull(drive) ? Palette.Warn : Palette.Muted), spaceText);
        }
        if (space)
        {
            string sizeText = Fit(Bytes(bytes.Value), Math.Max(1, room.X - pad * 2));
            draw.AddText(new(start.X + (room.X - ImGui.CalcTextSize(sizeText).X) / 2, textAt.Y + line), Palette.U(Palette.Muted), sizeText);
        }
        draw.PopClipRect();
        // The problem mark is drawn after the clip is popped, inset by pad from the tile's
        // top-right corner.
        if (problem is not null) draw.AddText(new(end.X - pad - ImGui.CalcTextSize("!").X, start.Y + pad), Palette.U(Palette.Warn), "!");
        return clicked;
    }

    /// <summary>
    /// Shows "none" in the Ok colour when no program is reachable from other machines; otherwise it
    /// shows the reachable count in the warning colour.
    /// </summary>
    internal static Lamp DoorsLamp(int listening, int reachable, Action select) => new("doors", "open to the network", (reachable == 0 ? "none" : $"{reachable} program{(reachable == 1 ? "" : "s")}"), reachable > 0, reachable > 0 ? Palette.Warn : Palette.Ok, $"{listening} programs accept connections; {reachable} of them on addresses other machines can try (the firewall decides).\nClick to select the first one; its door shows on the map.", select, "");
    /// <summary>
    /// The lamp is lit for any count above zero, and the newest program's name and the click hint
    /// appear only when newest is not null.
    /// </summary>
    internal static Lamp StartedLamp(int count, string newest, Action select) => new("started", count == 1 ? "program started" : "programs started", count.ToString(), count > 0, Palette.Process, $"{count} {(count == 1 ? "program started" : "programs started")} in the last minute.{(newest is null ? "" : " Newest: " + newest + ".\nClick to select it; the map shows what started it.")}", select, "");
}
