using System.Diagnostics;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime;
using System.Security.Principal;
using Microsoft.Win32;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>The list clips on its own, so 100000 rows cost only the ones drawn.</summary>
    private unsafe void ProcessTable(string id, IReadOnlyList<ProcessEntity> processes)
    {
        // Appending the sort generation gives the table a new ImGui id whenever it changes, so the
        // flags chosen at BeginTable and any widths stored under the old id start over instead of
        // carrying into the new sort.
        id += listSortGeneration; // different columns widths per sort, flags fixed at Begin
        var request = session.InvestigationRequest;
        var field = request.ProcessSortField;
        var descending = request.ProcessDescending;
        // The height is never below 50 pixels, so the table keeps a usable body even when the
        // region above has taken nearly all the space. A zero width lets it span the region.
        if (!ImGui.BeginTable(id, 6, WorkerSortTable(Array.IndexOf(ProcessTableFields, field) >= 0), new Vector2(0f, Math.Max(50f, ImGui.GetContentRegionAvail().Y))))
        {
            return;
        }
        SetupProcessColumns(field, descending, DataColumnWidth);
        ImGui.TableSetupScrollFreeze(0, 1);
        // A header click only becomes a request here. Any new sort resets the offset to 0, because
        // the old page position means nothing under a different order.
        var requested = SortChange(field, descending);
        // While frozen the header still draws its sort state, but no new request reaches the
        // session.
        if (requested is { } sort && !Frozen)
        {
            session.SetInvestigation(request with { ProcessSortField = sort.Field, ProcessDescending = sort.Descending, ProcessOffset = 0 });
        }
        HeaderRow(["", "", "Share of the whole machine.", "Working set: memory in use, including pages shared with other programs.", "", "Right-click a header to show or hide columns."]);

        // The clipper is created through the native constructor and must be ended and destroyed
        // below on every path past this point. Nothing in the loop returns early, so both calls
        // are always reached.
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        clipper.Begin(processes.Count);
        while (clipper.Step())
        {
            for (int i = clipper.DisplayStart; i < clipper.DisplayEnd; i++)
            {
                var process = processes[i];
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                var item = ProcessItem(process);
                var linkRef = ProcessRef(process);
                MarkTableRow(linkRef);
                // The label after "###" is the row's ImGui id, so the visible name can be trimmed
                // or repeated while rows with equal names stay distinct.
                if (ImGui.Selectable(FitCell(process.Name) + "###" + process.Key, session.SelectedKey == process.Key || IsSelectedRow(linkRef), ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowDoubleClick))
                {
                    SelectProcess(process);
                    // A double click fires the Selectable twice. The first click selects the row,
                    // and the double click also asks for the item to be framed.
                    if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
                    {
                        FrameRequested?.Invoke(item);
                    }
                }
                HoverIf(linkRef);
                RowContext(item);
                Tip((process.ExecutablePath ?? "Executable path unavailable") + "\nRight-click for its commands.");
                ImGui.TableNextColumn();
                Text(process.Pid.ToString());
                ImGui.TableNextColumn();
                Text(Cpu(process));
                ImGui.TableNextColumn();
                Text(Memory(process));
                ImGui.TableNextColumn();
                TextDisabled(process.ExitedUtc is null ? "Live" : "Exited");
                ImGui.TableNextColumn();
                TextDisabled(process.ExecutablePath ?? "", true);
            }
        }
        clipper.End();
        clipper.Destroy();
        ImGui.EndTable();
    }

    private void DrawFiles()
    {
        TextDisabled(view.Counts.Files.ToString("N0") + " matches · " + view.FileCoverage);
        Tip("Search covers indexed metadata throughout the current root, wherever the map is. Unscanned branches are incomplete.");
        ImGui.BeginDisabled(Frozen);
        var request = session.InvestigationRequest;
        // Previous only acts when there is an earlier page, and it clamps at 0. With an offset of
        // 30 and a page size of 100, it goes to 0 rather than -70.
        if (SmallButton("Previous") && request.FileOffset > 0)
        {
            session.SetInvestigation(request with { FileOffset = Math.Max(0, request.FileOffset - request.PageSize) });
        }
        ImGui.SameLine();
        ImGui.AlignTextToFramePadding();
        // The range is 1-based for display. At offset 100 with 50 files shown, it reads "101–150".
        // On an empty page it reads "offset+1–offset", for example "1–0".
        TextDisabled((request.FileOffset + 1).ToString("N0") + "–" + (request.FileOffset + view.Files.Length).ToString("N0"));
        ImGui.SameLine();
        // Next only advances while rows remain past this page. The step is the page size, not the
        // number of rows shown.
        if (SmallButton("Next") && request.FileOffset + view.Files.Length < view.Counts.Files)
        {
            session.SetInvestigation(request with { FileOffset = request.FileOffset + request.PageSize });
        }
        ImGui.EndDisabled();
        // The empty state is checked after the pager is drawn, so a page past the end can still be
        // paged back from.
        if (view.Files.Length == 0)
        {
            EmptyResults("files");
            return;
        }
        FileTable("file-list", view.Files, null);
    }

    private void FileTable(string id, IReadOnlyList<DiskEntry> files, PanelState? panel = null)
    {
        DrawIndexedFileItems(id, files, panel);
    }

    /// <summary>The type of a name: the part after the last dot, lowercased; empty when there is none.</summary>
    private static string FileType(string name)
    {
        // A leading dot (dot == 0), as in ".gitignore", has no type, and neither does a trailing
        // one. For "Photo.JPG" the result is "jpg".
        var dot = name.LastIndexOf('.');
        return dot <= 0 || dot >= name.Length - 1 ? "" : name[(dot + 1)..].ToLowerInvariant();
    }

    private void DrawNetwork()
    {
        PageControls(FilterDomain.Connections, view.Counts.Connections, view.Connections.Length);
        PlacesCredit(!view.SourceResultsLimited);
        if (view.Connections.Length == 0)
        {
            EmptyResults(session.NetworkSnapshot.Enabled ? "connections" : "connections — enable monitoring from the Network chip");
            return;
        }
        ConnectionTable("connections", view.Connections);
    }

    private unsafe void ConnectionTable(string id, IReadOnlyList<NetworkFlow> flows)
    {
        // The sort generation in the id resets this table's ImGui state on each new sort, as in
        // ProcessTable.
        if (!ImGui.BeginTable(id + listSortGeneration,
                9, ImGuiTableFlags.Sortable | ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY,
                new Vector2(0f, Math.Max(50f, ImGui.GetContentRegionAvail().Y))))
        {
            return;
        }

        var request = session.InvestigationRequest;
        var field = request.ConnectionSortField;
        var descending = request.ConnectionDescending;
        SortColumn("Process", FilterField.Name, field, descending);
        SortColumn("PID", FilterField.Pid, field, descending, 50f, true, true);
        SortColumn("Peer", FilterField.RemoteAddress, field, descending);
        SortColumn("Country", FilterField.Country, field, descending, 58f);
        SortColumn("Owner", FilterField.Owner, field, descending);
        SortColumn("Protocol", FilterField.Protocol, field, descending, 64f);
        SortColumn("State", FilterField.Status, field, descending, 88f);
        SortColumn("RX/s", FilterField.ReceiveRate, field, descending, 72f, true);
        SortColumn("TX/s", FilterField.SendRate, field, descending, 72f, true);
        ImGui.TableSetupScrollFreeze(0, 1);
        // A new connection sort also returns to the first page.
        var requested = SortChange(field, descending);
        if (requested is { } sort && !Frozen)
        {
            session.SetInvestigation(request with { ConnectionSortField = sort.Field, ConnectionDescending = sort.Descending, ConnectionOffset = 0 });
        }
        HeaderRow(["", "",
            "The other end: address and port. Names are never looked up.",
            "Where the address is registered, from the IP data shipped with BrariVo and looked up on this PC. IP Geolocation by DB-IP.",
            "The network that owns the address (its AS), from the same data.", "", "",
            "Received per second, with transfer tracing on.", "Sent per second, with transfer tracing on."]);

        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        clipper.Begin(flows.Count);
        while (clipper.Step())
        {
            for (int i = clipper.DisplayStart; i < clipper.DisplayEnd; i++)
            {
                var flow = flows[i];
                // The endpoint reference ties this row to the scene's endpoint node, and
                // ProcessKey ties it to its process, so hover and selection can light up the same
                // flow elsewhere.
                var linkRef = new LinkRef(flow.Key, "endpoint:" + NetworkSceneLayout.EndpointKey(flow), null, flow.ExecutablePath, false, false, flow.ProcessKey);
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                MarkTableRow(linkRef);
                if (ImGui.Selectable(FitCell(flow.ProcessName) + "###" + flow.Key, session.SelectedKey == flow.Key || IsSelectedRow(linkRef), ImGuiSelectableFlags.SpanAllColumns))
                {
                    SelectFlow(flow);
                }
                HoverIf(linkRef);
                RowContext(FlowItem(flow));
                Tip(flow.ProcessKey is null ? "Attribution unknown" : $"PID {flow.Pid}\n{flow.ExecutablePath}");
                ImGui.TableNextColumn();
                TextDisabled(flow.Pid.ToString());
                ImGui.TableNextColumn();
                Text(Endpoint(flow));
                Tip("Local " + flow.LocalAddress + ":" + flow.LocalPort);
                ImGui.TableNextColumn();
                PlaceCountry(flow);
                ImGui.TableNextColumn();
                PlaceOwner(flow);
                ImGui.TableNextColumn();
                Text(flow.Protocol.ToString());
                ImGui.TableNextColumn();
                TextDisabled(flow.State.ToString());
                // A rate is shown only if it is valid, the flow is not stale, and it was observed
                // within the last 3 seconds of DisplayNow. Older figures show "—" instead of a
                // frozen rate.
                var rates = flow.RatesValid && !flow.IsStale && (DisplayNow - flow.LastObservedUtc).TotalSeconds <= 3;
                ImGui.TableNextColumn();
                Text(rates ? Bytes(flow.ReceiveBytesPerSecond) : "—");
                ImGui.TableNextColumn();
                Text(rates ? Bytes(flow.SendBytesPerSecond) : "—");
            }
        }
        clipper.End();
        clipper.Destroy();
        ImGui.EndTable();
    }

    private void EmptyResults(string kind)
    {
        ImGui.Spacing();
        TextWrapped("No matching " + kind + ".");
        // The clear button is offered only when a search is active, since that is the one cause of
        // emptiness this panel can undo.
        if (search.Length > 0 && Button("Clear the search"))
        {
            SetSearch("");
        }
    }

    public event Action? CloseWindowRequested;

    /// <summary>A leaf's ImGui window id, generated once and kept a second: string keys by value would
    /// hand two structurally equal empty leaves one window, and every Tree action edits a clone.</summary>
    private string LeafWindowId(WorkspaceTab tab, LayoutNode leaf)
    {
        // The dictionary is keyed by the leaf object, not its content, so two equal-looking leaves
        // still get separate ids. The id stays stable for as long as that object lives.
        if (!leafWindowIds.TryGetValue(leaf, out var id))
        {
            leafWindowIds[leaf] = id = WorkspaceLayout.NewId();
        }
        return $"###leaf.{tab.Id}.{id}";
    }

    /// <summary>Forgets per-folder state once its folder is gone. Things tied to a workspace go when the
    /// workspace goes; things tied to a folder live on as a closed tab until it is reopened or dismissed.</summary>
    private void PruneTabState()
    {
        // Ordinal comparison is used because workspace ids are matched exactly, not as user text.
        var workspaces = Settings.Workspaces.Select(w => w.Id).ToHashSet(StringComparer.Ordinal);
        closedFolders.RemoveAll(c => !workspaces.Contains(c.Workspace));
        closedPanels.RemoveAll(c => !workspaces.Contains(c.Workspace));
        // Leaves are compared by reference to match how leafWindowIds is keyed. A value comparer
        // would keep ids for replaced leaves that merely look the same.
        var leaves = Settings.Workspaces.SelectMany(w => w.Layout.Leaves()).ToHashSet(ReferenceEqualityComparer.Instance);
        // ToArray takes a copy of the stale keys first, because removing from the dictionary while
        // enumerating its key view would throw.
        foreach (var leaf in leafWindowIds.Keys.Where(k => !leaves.Contains(k)).ToArray())
        {
            leafWindowIds.Remove(leaf);
        }
        // A folder drag ends when its workspace is no longer the active tab or its panel is gone
        // from that tab. Otherwise a later release could reorder into a layout the drag never
        // started in.
        if (folderTabDrag is not null && (folderDragWorkspace != ActiveTab?.Id || ActiveTab.Panel(folderTabDrag) is null))
        {
            ClearFolderDrag();
        }
        if (workspaceTabDrag is not null && !workspaces.Contains(workspaceTabDrag))
        {
            workspaceTabDrag = null;
        }
    }

    /// <summary>Forgets the drag entirely; used when it ends, is cancelled, or its panel is closed.</summary>
    private void ClearFolderDrag()
    {
        // Both string fields are cleared in one assignment. The leaf is cleared too, so no drop
        // target matches a stale container.
        folderTabDrag = folderDragWorkspace = null;
        folderDragLeaf = null;
    }

    /// <summary>Whether there is at least one folder this workspace has closed and could take back.</summary>
    private bool HasClosedFolder => closedFolders.Any(c => c.Workspace == ActiveTab?.Id);
    /// <summary>Brings back the last folder closed in this workspace.</summary>
    private void ReopenFolderTab(PanelState source)
    {
        // The workspace and source ids are captured now. The deferred action then looks the
        // workspace up again by id, and does nothing if it has been removed by the time it runs.
        var workspace = ActiveTab!.Id;
        var sourceId = source.Id;
        Run(() =>
        {
            var tab = Settings.Workspaces.FirstOrDefault(t => t.Id == workspace);
            if (tab is null)
            {
                return Task.CompletedTask;
            }
            // The newest closed folder of this workspace is taken, which makes reopening last-in,
            // first-out.
            var index = closedFolders.FindLastIndex(c => c.Workspace == workspace);
            if (index < 0)
            {
                return Task.CompletedTask;
            }
            var state = closedFolders[index];
            var panel = WorkspaceLayout.RestoreFolder(tab, state.Layout, sourceId);
            if (panel is null)
            {
                // The entry stays in closedFolders when the restore is refused, so it can be tried
                // again once room is made.
                filesTabLimitRequested = true; // the window's folders are at its limit: say so rather than eating the attempt
                return Task.CompletedTask;
            }
            // The entry is removed only after RestoreFolder has produced a panel, so a failed
            // restore loses nothing.
            closedFolders.RemoveAt(index);
            if (state.View is { } view)
            {
                // It came back from Recently closed: start it settled, with nothing left over from the
                // frame it was closed in.
                view.SortedFor = null;
                view.Sorted = Array.Empty<BrowseEntry>();
                view.Below = null;
                view.BelowFor = "";
                view.BelowSearching = false;
                view.Band = null;
                view.SweepActive = false;
                view.Editing = "";
                view.EditWhenListed = "";
                view.ColumnsContext = 0;
                view.ColumnsTable = 0;
                view.CaptureColumns = 0;
                // Scrolling is replayed from the saved position. The frame counter starts over so
                // the restore can run again once the list is laid out.
                view.RestoreScroll = view.ListScroll;
                view.RestoreFrames = 0;
                view.PendingRecent = panel.Folder;
                // The view is keyed under the restored panel's id, which may differ from the id it
                // had when it was closed.
                view.Visit.Leave();
                filesViews[panel.Id] = view;
            }
            // The address bar starts fresh, except for the ghost text saved with the closed entry.
            addressStates[panel.Id] = new AddressState { Ghost = state.Ghost };
            // The active tab can change before this deferred action runs. Focus moves only if the
            // user is still on the workspace the folder returned to.
            if (ActiveTab.Id == workspace)
            {
                focusedPanel = panel.Id;
            }
            PruneFilesStates();
            SaveLayout();
            return Task.CompletedTask;
        });
    }

    /// <summary>Moves a folder within the container the drag picked it from, or does nothing when that
    /// container is no longer in the tab (closed, or the layout was reset mid-drag).</summary>
    private void ReorderFolder(string source, string target, bool after)
    {
        var workspace = ActiveTab!.Id;
        Run(() =>
        {
            var tab = Settings.Workspaces.FirstOrDefault(t => t.Id == workspace);
            if (tab is not null && WorkspaceLayout.ReorderInLeaf(tab, source, target, after))
            {
                SaveLayout();
            }
            return Task.CompletedTask;
        });
    }

    /// <summary>Moves a workspace to the given edge of another one, and keeps whichever one was open open
    /// through it: the order is saved positioned rather than active, so nothing else would have kept it.</summary>
    private void ReorderWorkspace(string source, string target, bool after)
    {
        Run(() =>
        {
            // The active workspace is read before the move, and its new index is looked up
            // afterwards. ActiveWorkspace is stored as an index, so it would otherwise point at
            // whichever tab slid into the old slot.
            var active = ActiveTab!.Id;
            if (TabOrder.Move(Settings.Workspaces, t => t.Id, source, target, after))
            {
                Settings.ActiveWorkspace = Settings.Workspaces.FindIndex(t => t.Id == active);
                SaveLayout();
            }
            return Task.CompletedTask;
        });
    }

    /// <summary>Draws the drop indicator for a tab being dragged along the tab bar.</summary>
    private void DrawInsertion(Vector2 min, Vector2 max, bool after)
    {
        // The line sits on the right edge when dropping after the tab, and on the left edge when
        // dropping before it.
        var x = after ? max.X : min.X;
        var draw = ImGui.GetForegroundDrawList();
        // The foreground draw list is used so the marker draws over the tabs, whatever window is
        // current. Its thickness is never under 2 pixels at small scales.
        draw.AddLine(new Vector2(x, min.Y), new Vector2(x, max.Y), Palette.U(Palette.Primary), Math.Max(2f, S(2f)));
    }

    /// <summary>Tests a folders tab for a drag in progress and reorders on release. Only the tabs of the
    /// container being dragged take part: a tab in another window has other tabs around it, and a second
    /// copy of the panel's id there would be rejected, or, worse, move across windows.</summary>
    private void FolderDropTarget(WorkspaceTab tab, LayoutNode leaf, string target, Vector2 min, Vector2 max, bool popup = false)
    {
        // A tab only reacts when it belongs to the same workspace and to the same leaf object the
        // drag started in. It never reacts to the dragged tab itself.
        if (folderTabDrag is null || folderDragWorkspace != tab.Id || !ReferenceEquals(leaf, folderDragLeaf) || target == folderTabDrag)
        {
            return;
        }
        var mouse = ImGui.GetMousePos();
        if (mouse.X < min.X || mouse.X > max.X || mouse.Y < min.Y || mouse.Y > max.Y)
        {
            return;
        }
        // In a popup list the tabs stack vertically, so the midpoint test uses Y. On the bar it
        // uses X. The far half of a tab means "after".
        var after = popup ? mouse.Y > (min.Y + max.Y) / 2f : mouse.X > (min.X + max.X) / 2f;
        if (popup)
        {
            var y = after ? max.Y : min.Y;
            var draw = ImGui.GetForegroundDrawList();
            draw.AddLine(new Vector2(min.X, y), new Vector2(max.X, y), Palette.U(Palette.Primary), Math.Max(2f, S(2f)));
        }
        else
        {
            DrawInsertion(min, max, after);
        }
        if (ImGui.IsMouseReleased(ImGuiMouseButton.Left))
        {
            ReorderFolder(folderTabDrag, target, after);
            // The drag is cleared right after the reorder is queued. The move itself runs later
            // through Run, so the tab's id is captured first as an argument.
            ClearFolderDrag();
            if (popup)
            {
                ImGui.CloseCurrentPopup();
            }
        }
    }

    /// <summary>Tests a workspace tab for a workspace drag in progress and reorders on release.</summary>
    private void WorkspaceDropTarget(string target, Vector2 min, Vector2 max, bool popup = false)
    {
        if (workspaceTabDrag is null || target == workspaceTabDrag)
        {
            return;
        }
        var mouse = ImGui.GetMousePos();
        if (mouse.X < min.X || mouse.X > max.X || mouse.Y < min.Y || mouse.Y > max.Y)
        {
            return;
        }
        var after = popup ? mouse.Y > (min.Y + max.Y) / 2f : mouse.X > (min.X + max.X) / 2f;
        if (popup)
        {
            var y = after ? max.Y : min.Y;
            var draw = ImGui.GetForegroundDrawList();
            draw.AddLine(new Vector2(min.X, y), new Vector2(max.X, y), Palette.U(Palette.Primary), Math.Max(2f, S(2f)));
        }
        else
        {
            DrawInsertion(min, max, after);
        }
        if (ImGui.IsMouseReleased(ImGuiMouseButton.Left))
        {
            // The workspace id is passed before the field is cleared, since the reorder runs later
            // through Run.
            ReorderWorkspace(workspaceTabDrag, target, after);
            workspaceTabDrag = null;
            if (popup)
            {
                ImGui.CloseCurrentPopup();
            }
        }
    }

    internal (int Back, float Scroll, string[] Selected) FolderStateForExercise(string id) =>
        filesViews.TryGetValue(id, out var view) ? (view.Back.Count, view.ListScroll, view.Selected.ToArray()) : (0, 0f, Array.Empty<string>());

    internal string LeafIdentityForExercise(string panel) =>
        LeafWindowId(ActiveTab!, WorkspaceLayout.LeafOf(ActiveTab!.Layout, panel));

    internal int ClosedFoldersForExercise => closedFolders.Count(c => c.Workspace == ActiveTab!.Id);

    private float TabCloseWidth() => MathF.Round(S(18));

    /// <summary>The tab's new-tab plus button: an invisible hit region over the same painted plus, so one
    /// mouse target is one control, the way the panel header's close x is.</summary>
    private bool TabAddButton(string id)
    {
        var size = MathF.Round(S(22));
        // The hit region is a square of 22 pixels at scale, rounded to whole pixels so the painted
        // plus stays crisp.
        var invoked = ImGui.InvisibleButton(id, new Vector2(size, size));
        var hovered = ImGui.IsItemHovered();
        // The button looks pressed only while it is held and the pointer is still over it.
        // Dragging off it shows it released.
        var active = ImGui.IsItemActive() && hovered;
        var min = ImGui.GetItemRectMin();
        var max = ImGui.GetItemRectMax();
        var draw = ImGui.GetWindowDrawList();
        TabLook.Draw(draw, min, max, active, hovered);
        DrawIcon(draw, Icon.Plus, (min + max) / 2 + (active ? new Vector2(Bevel.Line) : Vector2.Zero), size * 0.5f, Palette.U(TabLook.Ink(active, hovered)));
        return invoked;
    }

    /// <summary>Whether a row is a place: a drive or a known folder. Group headers are not places.</summary>
    private static bool IsPlaceRow(BrowseEntry entry) => entry.Drive || entry.Known is not null;

    private static void DrawSpaceBar(ImDrawListPtr draw, Vector2 min, Vector2 max, BrowseEntry drive)
    {
        DrawFlatShareBar(draw, min, max, ThisPc.UsedFraction(drive), ThisPc.IsFull(drive) ? Palette.Warn : Palette.Disk);
    }

    /// <summary>Space in This PC: an inline share bar beside the figures.</summary>
    private void PlaceSpaceCell(BrowseEntry e)
    {
        // Drives that report no sizes show a dash. The Available and Capacity values read further
        // down are only reached once HasSpace has passed.
        if (!ThisPc.HasSpace(e))
        {
            TextDisabled("—");
            if (e.Drive)
            {
                Tip("Windows gave no sizes for this drive (not ready).");
            }
            return;
        }
        var origin = ImGui.GetCursorScreenPos();
        var height = ImGui.GetTextLineHeight();
        var bar = S(56);
        var thickness = S(7);
        // The bar is centred vertically on the text line. With a line 16 high and a thickness of
        // 7, it spans y+4.5 to y+11.5.
        DrawSpaceBar(ImGui.GetWindowDrawList(), new Vector2(origin.X, origin.Y + (height - thickness) / 2), new Vector2(origin.X + bar, origin.Y + (height + thickness) / 2), e);
        ImGui.Dummy(new Vector2(bar, height));
        ImGui.SameLine(0, S(8));
        if (ThisPc.IsFull(e))
        {
            TextColored(Palette.Warn, ThisPc.Space(e));
        }
        else
        {
            Text(ThisPc.Space(e));
        }
        Tip(Bytes(e.Available!.Value) + " available of " + Bytes(e.Capacity!.Value) + "; " + ThisPc.UsedFraction(e).ToString("P0") + " used" + (ThisPc.IsFull(e) ? ". Nearly full." : ""));
    }

    // ---------- This PC grouping ----------
    /// <summary>Draws a group's heading above its rows, and reports where the rows begin, for marquee hit
    /// tests that run elsewhere. The heading is drawn by cursor placement rather than as a table row:
    /// ImGui's tables pad every cell, and the heading belongs flush with the list's first pixel.</summary>
    private float DrawGroupLabelRow(PanelState p, PlaceGroup group)
    {
        var lineHeight = ItemListHeight(ItemViewStep(p));
        // The height passed here is the row's minimum, so every column in this row is at least one
        // item line tall.
        ImGui.TableNextRow(ImGuiTableRowFlags.None, lineHeight); // raises the row's own minimum, so every column of a tall-row mode stays this tall
        ImGui.TableNextColumn(); // first column: that is where rows paint
        var origin = ImGui.GetCursorScreenPos();
        var position = ContentY(origin.Y);
        var label = FitCell(ThisPc.GroupName(group), false, 0f, true);
        ImGui.Dummy(new Vector2(1, lineHeight));
        // The text sits at 0.8 of the spare height, lower than centred, so the heading hugs the
        // rows beneath it. With a line of 24 and text of 16, it is offset by 6.4.
        ImGui.GetWindowDrawList().AddText(new Vector2(origin.X, origin.Y + (lineHeight - ImGui.GetTextLineHeight()) * 0.8f), Palette.U(Palette.Muted), label);
        return position;
    }

    private void DrawGroupLabelLine(PlaceGroup group) => TextDisabled(ThisPc.GroupName(group));

    /// <summary>A group heading's height: the text line plus the style's item spacing, so a heading and a
    /// row between them keep the same gap on either side as two rows have between each other.</summary>
    private static float GroupLabelLineHeight() => ImGui.GetTextLineHeight() + ImGui.GetStyle().ItemSpacing.Y;

    private static string TimelineLabel(TimelineMode mode) => mode switch
    {
        TimelineMode.Runs => "Program runs",
        TimelineMode.Cpu => "CPU by program",
        _ => "Folders"
    };

    private static string TimelinePurpose(TimelineMode mode) => mode switch
    {
        TimelineMode.Runs => "when programs started and exited",
        TimelineMode.Cpu => "every program's CPU, minute by minute",
        _ => "where files changed and who read or wrote them"
    };

    /// <summary>Swaps in the position every timeline drew last frame as what this frame's timelines show.
    /// It has to be sampled here rather than read during the draw: panels draw in whatever order their
    /// column layout gives them, not the one the tabs above are in, so each timeline would otherwise
    /// only see the cursor when a timeline happened to draw after the one being pointed at.</summary>
    private void BeginTimeCursor()
    {
        // What was pointed at last frame becomes this frame's cursor, and the next value is
        // cleared. The cursor disappears one frame after the pointer leaves every plot.
        timeCursor = timeCursorNext;
        timeCursorNext = null;
    }

    /// <summary>Where the pointer is along a timeline's plot, as an instant. The caller has checked the
    /// pointer is over the panel; this only needs the horizontal check.</summary>
    private void PointTime(TimelineWindow window, float plotX, float plotWidth, float mouseX)
    {
        if (mouseX < plotX || mouseX > plotX + plotWidth)
        {
            return;
        }
        // The pointer's share of the plot width gives the instant. On a 300-second window, 150
        // pixels into a plot 600 wide is StartUtc plus 75 s. Math.Max keeps a zero width from
        // dividing by zero.
        timeCursorNext = window.StartUtc + TimeSpan.FromSeconds(window.Seconds * (mouseX - plotX) / Math.Max(1, plotWidth));
    }

    private void DrawTimeCursor(ImDrawListPtr draw, TimelineWindow window, float plotX, float plotWidth, float top, float bottom)
    {
        // A cursor outside this window's range draws nothing, so timelines with different spans
        // simply skip it.
        if (timeCursor is not { } at || at < window.StartUtc || at > window.EndUtc)
        {
            return;
        }
        var x = MathF.Round(plotX + plotWidth * (float)((at - window.StartUtc).TotalSeconds / window.Seconds));
        draw.AddLine(new Vector2(x, top), new Vector2(x, bottom), Palette.U(Palette.Primary, 0.6f), Math.Max(1f, MathF.Round(S(1))));
    }

    internal DateTime? TimeCursor => timeCursor;

    /// <summary>The inputs above a timeline: what it shows, its scope, how its axis splits into columns
    /// (not for program runs), and how its rows sort when there is room for it.</summary>
    private void DrawTimelineInputs(WorkspaceTab tab, PanelState p, float room)
    {
        var modeWidth = Math.Min(room, S(150));
        if (Field("timeline-mode", TimelineLabel(p.TimelineOf), modeWidth, null, null, "What this timeline shows. Point at it to place the time cursor in every timeline of this tab."))
        {
            ImGui.OpenPopup("timeline-mode-menu");
        }
        Record("timeline.mode");
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("timeline-mode-menu"))
        {
            var modes = Enum.GetValues<TimelineMode>();
            // They come from an enum, so the longest is computed rather than assumed and the table grows
            // with a new one: the text column starts past it.
            var detailColumn = MenuDetailOffset(modes.Select(TimelineLabel));
            foreach (var mode in modes)
            {
                if (ImGui.Selectable(TimelineLabel(mode) + "##mode" + mode, p.TimelineOf == mode) && p.TimelineOf != mode)
                {
                    p.TimelineOf = mode;
                    // A sort of -1 means unset. Both the Math.Max below and the clamp in
                    // DrawTimelinePanel read it as the first sort.
                    p.SortColumn = -1; // the sorts mean something else on the other timeline
                    SaveLayout();
                }
                Record("timeline.mode." + mode);
                ImGui.SameLine(detailColumn);
                TextColored(Palette.Muted, TimelinePurpose(mode));
            }
            EndPopup();
        }
        ImGui.PopFont();
        // The other inputs need 8 pixels of gap plus at least 40 pixels of room. Below that, only
        // the mode picker shows.
        var next = room - modeWidth - S(8);
        if (next < S(40))
        {
            return;
        }
        ImGui.SameLine(0, S(8));
        var sortWidth = ChoiceWidth("sort: ", TimelineSorts) + S(8);
        // Program runs take no span control, so nothing is reserved for it.
        var segmentWidth = p.TimelineOf == TimelineMode.Runs ? 0 : SegmentWidth(SpanLabels) + S(8);
        // The sort picker only fits when the scope input would still get more than 120 pixels.
        // Otherwise it is dropped before the scope is squeezed.
        var sortFirst = next - sortWidth - segmentWidth > S(120);
        var scopeWidth = next - segmentWidth - (sortFirst ? sortWidth : 0);
        switch (p.TimelineOf)
        {
            case TimelineMode.Folders:
                // The scope input is never narrower than 60 pixels, even if that overruns the
                // room.
                DrawScopeInputs(p, Math.Max(S(60), scopeWidth - S(8)));
                break;
            case TimelineMode.Runs:
                AppInput(tab, p, Math.Max(S(60), scopeWidth - S(8)));
                break;
            case TimelineMode.Cpu:
                // The scope doesn't apply (a sweep of every program's CPU; any scope in it would
                // misrepresent every other row's silence), so the chrome says so rather than
                // letting a stale scope linger where this timeline ignores it.
                Sentence("share of the whole machine", Palette.Muted, Math.Max(0, scopeWidth - S(8)));
                break;
        }
        // The span control is drawn only if at least 60 pixels remain once it is taken out.
        if (segmentWidth > 0 && next - segmentWidth > S(60))
        {
            ImGui.SameLine(0, S(8));
            var marks = new[] { "2.5 s columns", "7.5 s columns" };
            var chosen = Segmented("span", SpanLabels, p.LongSpan ? 1 : 0, marks, true, "timeline.span");
            if (chosen != (p.LongSpan ? 1 : 0))
            {
                p.LongSpan = chosen == 1;
                SaveLayout();
            }
        }
        if (sortFirst)
        {
            ImGui.SameLine(0, S(8));
            var currentSort = Math.Max(0, p.SortColumn);
            var sortChosen = Choice("sort", "sort: ", TimelineSorts, currentSort, TimelineSortTips, "timeline.sort");
            if (sortChosen != currentSort)
            {
                p.SortColumn = sortChosen;
                SaveLayout();
            }
        }
    }

    // ---------- panels ----------
    /// <summary>A timeline panel's content: the scope line above and the matching chart below.</summary>
    private void DrawTimelinePanel(WorkspaceTab tab, PanelState p)
    {
        // The clamp keeps an unset (-1) or out-of-range stored sort within the current sort list.
        var column = Math.Clamp(p.SortColumn, 0, TimelineSorts.Length - 1);
        switch (p.TimelineOf)
        {
            case TimelineMode.Folders:
                DrawFolderTimeline(p, column);
                break;
            case TimelineMode.Runs:
                DrawRunsTimeline(tab, p, column);
                break;
            case TimelineMode.Cpu:
                DrawCpuTimeline(tab, p, column);
                break;
        }
    }

    /// <summary>The last bucket that has anything, so the moving column tops aren't dead air; -1 when
    /// there is nothing at all.</summary>
    private static int LastActive(float[] values)
    {
        for (var i = values.Length - 1; i >= 0; i--)
        {
            // Only positive values count, so buckets that are zero or negative are treated as
            // empty.
            if (values[i] > 0)
            {
                return i;
            }
        }
        return -1;
    }
}
