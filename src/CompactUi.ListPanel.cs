using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : System.IDisposable
{
    private void DrawListInputs(WorkspaceTab tab, PanelState p, float room)
    {
        if (Field("list-mode", ListLabel(p.ListOf), room, null, null,
                "What this list shows. Click a column header to sort by it, and again to reverse. The filter on the right is this list's own.",
                null, null, true, false, false, ImGuiButtonFlags.None))
            ImGui.OpenPopup("list-mode-menu");
        float modeWidth = ImGui.GetItemRectSize().X;
        Record("list.mode");
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("list-mode-menu"))
        {
            var modes = System.Enum.GetValues<ListMode>();
            float detail = MenuDetailOffset(modes.Select(ListLabel));
            foreach (var mode in modes)
            {
                // The extra inequality keeps clicking the mode already in force from resetting its
                // sort and saving the layout.
                if (ImGui.Selectable(ListLabel(mode) + "##mode" + mode, p.ListOf == mode) && p.ListOf != mode)
                {
                    p.ListOf = mode;
                    // A new mode has different columns, so the old sort index is dropped and the
                    // next table falls back to its default column.
                    p.SortColumn = -1;
                    // Descending is the starting direction after a mode change, matching how
                    // numeric columns open.
                    p.SortDescending = true;
                    SaveLayout();
                }
                Record("list.mode." + mode);
                ImGui.SameLine(detail);
                TextColored(Palette.Muted, ListPurpose(mode));
            }
            EndPopup();
        }
        ImGui.PopFont();
        // Width left after the mode button and its 8-pixel gap; below 40 scaled pixels nothing
        // else fits and the row ends there.
        float remaining = room - modeWidth - S(8f);
        if (remaining < S(40f)) return;
        ImGui.SameLine(0f, S(8f));
        if (PanelInputs.HasApp(p) && remaining >= S(120f))
        {
            var connections = p.ListOf == ListMode.Connections;
            // Above 260 scaled pixels, 90 are held back for the status text that follows; below
            // that the app input takes all of it.
            float appGroup = remaining >= S(260f) ? remaining - S(90f) : remaining;
            // Connections give the app input the whole group; other lists cap it at 220 scaled
            // pixels.
            float appWidth = connections ? appGroup : System.Math.Min(S(220f), appGroup);
            float used = AppInput(tab, p, appWidth);
            // For connections the input may use less than offered, so only the width it actually
            // used is taken off.
            remaining -= (connections ? used : appWidth) + S(8f);
            if (remaining < S(40f)) return;
            ImGui.SameLine(0f, S(8f));
        }
        // Process monitoring, network monitoring and the folder watcher are independent switches,
        // so each panel tells the truth about its own source rather than about "BrariVo".
        bool network = session.NetworkSnapshot.Enabled;
        switch (p.ListOf)
        {
            case ListMode.BusyFolders or ListMode.BusyPrograms:
            {
                // Segment index: 0 for 10 s, 2 for 300 s, and any other window counts as 60 s at
                // index 1.
                int heat = Context.HeatWindowSeconds == 10 ? 0 : Context.HeatWindowSeconds == 300 ? 2 : 1;
                int picked = Segmented("heat", ["10s", "60s", "5m"], heat,
                    new[] { "Rank by the last 10 seconds.", "Rank by the last 60 seconds.", "Rank by the last 5 minutes." },
                    true, "heat");
                if (picked != heat)
                {
                    // Maps the segment back to seconds; anything but 0 or 2 becomes the 60-second
                    // window.
                    Context.HeatWindowSeconds = picked == 0 ? 10 : picked == 2 ? 300 : 60;
                    Changed();
                }
                break;
            }
            case ListMode.Programs:
                // A paused monitor still shows a count while rows from before the pause remain;
                // "paused" appears only when there are none.
                Sentence(session.ProcessEnabled || ListRowsOf(p).Total > 0
                    ? $"{ListRowsOf(p).Total:N0} {(FilterOf(p).IsActive ? "match" : "running")}" : "paused", Palette.Muted, remaining);
                break;
            case ListMode.Connections:
                Sentence(!network ? "monitoring is off" : $"{ListRowsOf(p).Total:N0} {(FilterOf(p).IsActive ? "match" : "open")}", Palette.Muted, remaining);
                break;
            case ListMode.Files:
                Sentence($"{ListRowsOf(p).Total:N0} {(FilterOf(p).IsActive ? "match" : "indexed")}", Palette.Muted, remaining);
                break;
            case ListMode.Ports:
                Sentence(network ? $"{PortRows(p).Length:N0} open" : "monitoring is off", Palette.Muted, remaining);
                break;
            case ListMode.Sizes:
                Sentence(SizeTreeSummary(), Palette.Muted, remaining);
                break;
        }
    }

    /// <summary>Bring up a list worth knowing some other way. <paramref name="mode"/> is the question doing
    /// the asking and <paramref name="sort"/> its order. An existing List is re-pointed rather than
    /// duplicated, so repeating a question reuses one panel.</summary>
    private void OpenList(ListMode mode, FilterField? sort = null)
    {
        var tab = ActiveTab!;
        // A List already showing this mode is preferred; otherwise any List is re-pointed rather
        // than adding a new panel.
        var panel = tab.Panels.FirstOrDefault(p => p.Kind == PanelKind.List && p.ListOf == mode)
            ?? tab.Panels.FirstOrDefault(p => p.Kind == PanelKind.List);
        if (panel is null)
        {
            // The tab's panel limit is checked before trying to dock, so a full tab gets its own
            // message.
            if (!WorkspaceLayout.AllowsMore(tab))
            {
                session.ReportMessage("This tab is full; close a panel to add a List.");
                return;
            }
            // Beside Performance, where "what is this busiest at right now" is asked of.
            panel = WorkspaceLayout.TryAdd(tab, PanelKind.List,
                tab.Panels.FirstOrDefault(p => p.Kind == PanelKind.Performance)?.Id, DockZone.Bottom);
            // Docking can still fail even when the tab allows more panels, hence the second
            // message.
            if (panel is null)
            {
                session.ReportMessage("This workspace has no room for another List.");
                return;
            }
        }
        // Sort is reset only when the mode actually changes, so repeating a question keeps the
        // user's order.
        if (panel.ListOf != mode)
        {
            panel.ListOf = mode;
            panel.SortColumn = -1;
            panel.SortDescending = true;
        }
        var container = WorkspaceLayout.LeafOf(tab.Layout, panel.Id);
        // Brings the panel forward in its dock container; a panel not found there (-1) is clamped
        // to the first tab.
        if (container is not null) container.Active = System.Math.Max(0, container.Panels.IndexOf(panel.Id));
        focusedPanel = panel.Id;
        if (sort is { } column)
        {
            var request = session.InvestigationRequest;
            // A panel carrying its own program sort keeps it locally; otherwise the sort goes to
            // the session's investigation request.
            if (mode == ListMode.Programs && panel.ProgramSort is not null)
            {
                panel.ProgramSort = column;
                panel.ProgramSortDescending = true;
            }
            else
                session.SetInvestigation(mode == ListMode.Connections
                    ? request with { ConnectionSortField = column, ConnectionDescending = true, ConnectionOffset = 0 }
                    : request with { ProcessSortField = column, ProcessDescending = true, ProcessOffset = 0 });
            // Bumping the generation tells sorted tables their order was changed from outside a
            // header click.
            listSortGeneration++;
        }
        SaveLayout();
    }

    /// <summary>One List, drawn by the view its mode asks for.</summary>
    private void DrawListPanel(PanelState p)
    {
        switch (p.ListOf)
        {
            case ListMode.Programs: DrawListPrograms(p); break;
            case ListMode.Connections:
                if (!session.NetworkSnapshot.Enabled) NetworkOffNote();
                else DrawListConnections(p);
                break;
            case ListMode.Files: DrawListFiles(p); break;
            case ListMode.BusyFolders: DrawBusyFolders(p); break;
            case ListMode.BusyPrograms: DrawBusyPrograms(p); break;
            case ListMode.Sizes: DrawSizeTree(p); break;
            case ListMode.FilesItTouches: DrawTraceList(ActiveTab!, p); break;
            case ListMode.Ports:
                if (!session.NetworkSnapshot.Enabled) NetworkOffNote();
                else DrawPorts(p);
                break;
        }
    }

    private void NetworkOffNote()
    {
        EmptyNote("Network monitoring is off.", "It is opt-in; only local passive endpoint metadata is collected.");
        if (Button("Network controls")) OpenSource("network");
    }

    private void ProcessesPausedNote(bool compact = false)
    {
        if (compact)
        {
            TextDisabled("Process monitoring is paused.");
            Tip("BrariVo learns which programs used a resource from process monitoring. It was paused from the Processes field in the status bar, and stays paused until it is resumed.");
        }
        else
            EmptyNote("Process monitoring is paused.",
                "It was paused from the Processes field in the status bar, and stays paused until it is resumed.");
        if (Button("Process controls")) OpenSource("processes");
        Record("process.paused-controls");
    }

    /// <summary>One column header, sortable like Task Manager's. <paramref name="field"/> is the column to
    /// ask for; <paramref name="descending"/> is the direction in force when <paramref name="current"/> is
    /// that column.</summary>
    private void SortColumn(string label, FilterField? field, FilterField current, bool descending,
        float width = 0f, bool numeric = false, bool hidden = false)
        => SetupSortColumn(label, field, current, descending, DataColumnWidth(width), numeric, hidden);

    /// <summary>Sets up one column in a native table header. Its id is its <see cref="FilterField"/> + 1
    /// (0 = none), so a header click names the field. The column in force is the default sort in its
    /// direction; numeric columns open descending, like Task Manager; a column with no field cannot be
    /// sorted at all.</summary>
    internal static void SetupSortColumn(string label, FilterField? field, FilterField current, bool descending,
        float pixels, bool numeric = false, bool hidden = false, bool keep = false, bool matchesText = false)
    {
        var flags = ImGuiTableColumnFlags.WidthFixed;
        // An optional column starts hidden unless it is the one sorted by.
        if (hidden && field != current) flags |= ImGuiTableColumnFlags.DefaultHide;
        // A kept column cannot be hidden while the table is sorted by it.
        if (keep && field == current) flags |= ImGuiTableColumnFlags.NoHide;
        // Only a column that can be asked a question at all gets a sort.
        if (field is { } held)
        {
            if (held == current)
                flags |= ImGuiTableColumnFlags.DefaultSort | (descending
                    ? ImGuiTableColumnFlags.PreferSortDescending : ImGuiTableColumnFlags.PreferSortAscending);
            else if (numeric) flags |= ImGuiTableColumnFlags.PreferSortDescending;
        }
        else flags |= ImGuiTableColumnFlags.NoSort;
        // The user id is the field + 1 so that 0 can stand for "no field"; SortChange undoes the
        // same offset.
        ImGui.TableSetupColumn(label, flags, pixels, field is { } f ? (uint)f + 1 : 0);
    }

    /// <summary>Table flags for the Worker tables; without a shown sort, a header click can also clear
    /// the sort.</summary>
    internal static ImGuiTableFlags WorkerSortTable(bool sortShown)
    {
        var flags = ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable
            | ImGuiTableFlags.Sortable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV
            | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY;
        // Tristate lets a third click clear the sort, which is only wanted when no sort is shown
        // for the table.
        return sortShown ? flags : flags | ImGuiTableFlags.SortTristate;
    }

    /// <summary>Read the last frame's header click as column and direction, for the Worker tables.
    /// <see langword="null"/> when there was none or it names the order already in force.</summary>
    internal static (FilterField Field, bool Descending)? SortChange(FilterField current, bool descending)
    {
        // Column ids are field + 1, so 0 means a column with no field or no click at all;
        // subtracting 1 recovers the FilterField.
        if (HeaderSort() is not { Item1: > 0 } specs) return null;
        var field = (FilterField)(specs.Item1 - 1);
        // Returning null for the order already in force keeps a header that re-reports the same
        // sort every frame from re-querying or resetting offsets.
        return field == current && specs.Item2 == descending ? null : (field, specs.Item2);
    }

    /// <summary>One sort over a table already in memory: text compares case-insensitively, everything else
    /// by its default order.</summary>
    private static IEnumerable<T> Order<T>(IEnumerable<T> rows, System.Func<T, object?> key, bool descending,
        System.Func<T, object?> tie)
    {
        // Only string pairs compare case-insensitively; mixed or non-string keys go to the default
        // comparer, so a column's keys should share one type.
        var cmp = Comparer<object?>.Create((a, b) =>
            a is string x && b is string y ? string.Compare(x, y, System.StringComparison.OrdinalIgnoreCase) : Comparer<object?>.Default.Compare(a, b));
        // Always follow with a tie-break so equal keys land in one predictable order.
        return (descending ? rows.OrderByDescending(key, cmp) : rows.OrderBy(key, cmp)).ThenBy(tie, cmp);
    }

    /// <summary>A list that is a small local table: the Busy Folders and Busy Programs lenses and the like.
    /// The sort is the panel's own, and <paramref name="export"/> offers the ordered rows for copying.</summary>
    private void LocalTable<T>(PanelState p, string id, ListColumn[] columns, System.Func<T, object?>[] keys,
        int fallback, IEnumerable<T> rows, System.Action<T> drawRow,
        (string[] Headers, System.Func<T, object?[]> Row)? export = null)
    {
        // A persisted column that no longer exists for the current mode falls back to the default rather than
        // pointing past the end. Numeric columns open to the largest value first, like Task Manager.
        int col = p.SortColumn >= 0 && p.SortColumn < columns.Length ? p.SortColumn : fallback;
        // A remembered column keeps its remembered direction; a fallback column takes its type's
        // default, so numeric columns open descending and text ascending.
        bool desc = p.SortColumn == col ? p.SortDescending : columns[col].Numeric;
        if (!ImGui.BeginTable(id + p.Id, columns.Length,
                ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable
                | ImGuiTableFlags.Sortable | ImGuiTableFlags.RowBg | ImGuiTableFlags.BordersInnerV
                | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY,
                new Vector2(0f, System.Math.Max(50f, ImGui.GetContentRegionAvail().Y))))
            return;
        // Each column's id is its index + 1, so a header click names it.
        for (int i = 0; i < columns.Length; i++)
        {
            var flags = ImGuiTableColumnFlags.WidthFixed;
            if (i == col)
                flags |= ImGuiTableColumnFlags.DefaultSort | (desc
                    ? ImGuiTableColumnFlags.PreferSortDescending : ImGuiTableColumnFlags.PreferSortAscending);
            else if (columns[i].Numeric) flags |= ImGuiTableColumnFlags.PreferSortDescending;
            ImGui.TableSetupColumn(columns[i].Title, flags, DataColumnWidth(columns[i].Width), (uint)(i + 1));
        }
        ImGui.TableSetupScrollFreeze(0, 1);
        // The click this frame's header reports becomes the order, and is remembered on the panel.
        if (HeaderSort() is { Item1: > 0 } fresh && ((int)fresh.Item1 - 1 != col || fresh.Item2 != desc))
        {
            // The index stored on the panel is the column's position in this mode's column array,
            // which is why a stale value is range-checked above.
            col = p.SortColumn = (int)fresh.Item1 - 1;
            desc = p.SortDescending = fresh.Item2;
            SaveLayout();
        }
        HeaderRow([.. columns.Select(c => c.Tip)]);
        // Always follow with a tie-break so equal keys land in one predictable order.
        var ordered = Order(rows, keys[col], desc, keys[0]).ToArray();
        // The button sits with the rows it copies.
        var item = export;
        // The export closure captures the already ordered array, so a copy matches the rows drawn
        // this frame.
        if (item is { } table) OfferTable(p, table.Headers, () => ordered.Select(table.Row));
        foreach (var row in ordered)
        {
            ImGui.TableNextRow();
            drawRow(row);
        }
        ImGui.EndTable();
    }

    private void HeaderRow(string[] tips, string? recordPrefix = null, bool filesColumnsMenu = false)
    {
        // Whether the pointer is on a header, for the Files columns menu.
        bool onHeader = false;
        ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
        for (int i = 0; i < tips.Length; i++)
            if (ImGui.TableSetColumnIndex(i))
            {
                var header = ImGui.TableGetColumnName(i);
                ImGui.TableHeader(header);
                Record("table.header." + header);
                if (filesColumnsMenu && ImGui.IsItemHovered()) onHeader = true;
                if (recordPrefix is not null) Record(recordPrefix + header);
                if (tips[i].Length > 0) Tip(tips[i]);
            }
        if (filesColumnsMenu) OpenFilesColumnsPopup(onHeader);
    }

    /// <summary>Writes, reads and changes in proportion, drawn rather than printed as uneven numbers.</summary>
    private void BarCell(long writes, long reads, long changes, long max)
    {
        var drawList = ImGui.GetWindowDrawList();
        var origin = ImGui.GetCursorScreenPos();
        float width = System.Math.Max(1f, ImGui.GetContentRegionAvail().X);
        float height = ImGui.GetTextLineHeight();
        float y = origin.Y + height * 0.3f, bottom = origin.Y + height * 0.7f;
        float x = origin.X;
        drawList.AddRectFilled(new Vector2(origin.X, y), new Vector2(origin.X + width, bottom), Palette.U(Palette.Track));
        long total = writes + reads + changes;
        // The bar's filled length is this row's total relative to the largest row; max is floored
        // at 1 to avoid dividing by zero.
        float extent = width * total / System.Math.Max(1L, max);
        foreach (var (amount, colour) in new[] { (writes, Palette.Write), (reads, Palette.Read), (changes, Palette.Change) })
        {
            // Skipping when total is zero also keeps the division below from dividing by zero.
            if (amount <= 0 || total <= 0) continue;
            // Each non-zero part is at least one pixel wide, so a tiny count stays visible; parts
            // may then overrun the scaled extent slightly.
            float part = System.Math.Max(1f, extent * amount / total);
            drawList.AddRectFilled(new Vector2(x, y), new Vector2(x + part, bottom), Palette.U(colour));
            x += part;
        }
        Bevel.Draw(drawList, new Vector2(origin.X, y), new Vector2(origin.X + width, bottom), Relief.SoftSunken);
        ImGui.Dummy(new Vector2(width, height));
    }

    private static void NumberCell(long value)
    {
        ImGui.TableNextColumn();
        // Zero is shown dimmed so real activity stands out in the column.
        if (value > 0) Text(Count(value));
        else TextDisabled("0");
    }

    /// <summary>Where files change, from the folder watcher over the heat window. Writes, reads and
    /// changes are kept apart.</summary>
    private void DrawBusyFolders(PanelState p)
    {
        var rows = instruments.HotPaths.Where(r => Shown(p, Paths.Name(r.Path), r.Path)).ToArray();
        if (rows.Length == 0)
        {
            // Distinguishes no activity at all (or no folder open) from activity hidden by the
            // search.
            if (instruments.HotPaths.Length == 0)
            {
                if (session.Status.Root.Length == 0) OpenFolderNote("Open a folder to see where files change.");
                else EmptyNote("Quiet.", $"Nothing changed in the last {HeatLabel}.");
            }
            else EmptyNote("No busy folder matches the search.", "");
            return;
        }
        // Largest total among the filtered rows, so the busiest visible row fills its bar.
        long max = rows.Max(r => r.Writes + r.Reads + r.Changes);
        bool traced = instruments.FileIoTraced;
        LocalTable(p, "busy-folders", [
            new ListColumn("Folder"),
            new ListColumn("Writes", 64f, true, traced
                ? "Write requests by programs, from file-I/O tracing." : "File-I/O tracing is off, so writes are not attributed."),
            new ListColumn("Reads", 64f, true, traced
                ? "Read requests by programs, from file-I/O tracing." : "File-I/O tracing is off, so reads are not attributed."),
            new ListColumn("Changes", 70f, true, "Changes the folder watcher saw: created, modified, renamed and deleted files."),
            new ListColumn("Activity", 120f, true, $"All three over the last {HeatLabel}.")
        ], [r => r.Path, r => r.Writes, r => r.Reads, r => r.Changes, r => r.Writes + r.Reads + r.Changes], 4, rows, r =>
        {
            ImGui.TableNextColumn();
            // The empty key and null process mark this as a folder reference rather than a
            // program.
            var folderRef = new LinkRef("", null, r.Path, null, false, true, null);
            MarkTableRow(folderRef);
            if (ImGui.Selectable(FitCell(r.Parent + r.Leaf, true) + "###" + r.Path, IsSelectedRow(folderRef),
                ImGuiSelectableFlags.SpanAllColumns | ImGuiSelectableFlags.AllowDoubleClick))
                LocatePath(r.Path, ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left));
            if (ImGui.IsItemVisible()) RememberPreparedItemRow(r.Path);
            HoverIf(folderRef);
            Tip($"{r.Path}\nWrites {r.Writes:N0} · reads {r.Reads:N0} · changes {r.Changes:N0} in {HeatLabel}\nClick shows details; double-click to go in.");
            NumberCell(r.Writes);
            NumberCell(r.Reads);
            NumberCell(r.Changes);
            ImGui.TableNextColumn();
            BarCell(r.Writes, r.Reads, r.Changes, max);
        }, (["Folder", "Writes", "Reads", "Changes", "Total"],
            r => new object[] { r.Path, r.Writes, r.Reads, r.Changes, r.Writes + r.Reads + r.Changes }));
    }

    /// <summary>The programs behind file I/O over the heat window, with writes and reads kept apart and the
    /// CPU share of their running copies.</summary>
    private void DrawBusyPrograms(PanelState p)
    {
        if (!instruments.FileIoTraced)
        {
            EmptyNote("File I/O tracing is off.", "The folder watcher reports changes but not who made them.");
            if (Button("File I/O controls")) OpenSource("fileio");
            return;
        }
        var rows = instruments.Actors.Where(a => Shown(p, a.Name, a.Key)).ToArray();
        if (rows.Length == 0)
        {
            EmptyNote(instruments.Actors.Length == 0 ? $"No attributed requests in the last {HeatLabel}." : "No busy program matches the search.", "");
            return;
        }
        long max = rows.Max(a => a.Total);
        LocalTable(p, "busy-programs", [
            new ListColumn("Program"),
            new ListColumn("Copies", 70f, false, "The PID of the one running copy, ×N for several, or exited."),
            new ListColumn("Writes", 64f, true, $"Write requests in the window. Requested, not necessarily completed, bytes."),
            new ListColumn("Reads", 64f, true, $"Read requests in the window."),
            new ListColumn("CPU", 56f, true, $"Combined CPU of the running copies, as a share of the machine."),
            new ListColumn("Activity", 110f, true, $"Requests over the last {HeatLabel}.")
        ],
            [a => a.Name, a => a.Detail, a => a.Writes, a => a.Reads, a => a.CpuPercent ?? -1.0, a => a.Total], 5,
            rows, a =>
            {
                ImGui.TableNextColumn();
                // Keys beginning "process:" name a live process; any other key is treated as an
                // executable path.
                var busyRef = a.Key.StartsWith("process:", System.StringComparison.Ordinal)
                    ? ProcessRefByKey(a.Key) ?? new LinkRef(a.Key, null, null)
                    : ExecutableRef(a.Key, "");
                MarkTableRow(busyRef);
                if (a.Watched) ImGui.PushStyleColor(ImGuiCol.Text, Palette.Watched);
                if (ImGui.Selectable(FitCell(a.Name, false) + "###" + a.Key, IsSelectedRow(busyRef), ImGuiSelectableFlags.SpanAllColumns))
                    InspectActor(a.Key);
                if (a.Watched) ImGui.PopStyleColor();
                HoverIf(busyRef);
                if (ImGui.IsItemClicked(ImGuiMouseButton.Right)
                    && ActorProcess(a.Key) is { } actor)
                    OpenContext(ProcessItem(actor));
                // The path is always there: a row's name is shown fitted, and a program whose image could not
                // be read still has to be told apart from one with the same name.
                Tip($"{a.Name} · {a.Detail}\n{a.Key}\nWrites {a.Writes:N0} · reads {a.Reads:N0} requests in {HeatLabel}"
                    + (a.Watched ? "\nPart of what this tab is about" : "") + "\nClick to select it; right-click for its commands.");
                ImGui.TableNextColumn();
                TextDisabled(a.Detail);
                NumberCell(a.Writes);
                NumberCell(a.Reads);
                ImGui.TableNextColumn();
                if (a.CpuPercent is { } cpu) Text($"{cpu:0.0}%");
                else TextDisabled("—");
                ImGui.TableNextColumn();
                BarCell(a.Writes, a.Reads, 0, max);
            },
            (["Program", "Copies", "Writes", "Reads", "CPU %", "Requests", "Key"],
                a => new object[] { a.Name, a.Detail, a.Writes, a.Reads, a.CpuPercent, a.Total, a.Key }));
    }

    /// <summary>Ports that something on this machine has open to the network, each with the process behind
    /// it, narrowed to the panel's family and search.</summary>
    private PortRow[] PortRows(PanelState p)
    {
        var family = ListFamily(p);
        // A null family means no narrowing by process family; the port number and address are
        // searchable as text.
        return PortRowsAll().Where(r => (family is null || family.Contains(r.ProcessKey))
            && Shown(p, r.Program, r.Executable, r.Port.ToString(), r.Address)).ToArray();
    }

    /// <summary>One row per process, protocol, address and port among the listening flows, with the earliest
    /// time it was seen. Empty when monitoring is off.</summary>
    private PortRow[] PortRowsAll() => session.NetworkSnapshot.Enabled
        ? session.NetworkSnapshot.Flows.Where(ProcessSceneLayout.Listening)
            .GroupBy(f => (Process: f.ProcessKey ?? "pid:" + f.Pid, f.Protocol, f.LocalAddress, f.LocalPort))
            .Select(g =>
            {
                var f = g.First();
                return new PortRow(f.ProcessKey ?? "", f.ProcessName, f.ExecutablePath, f.Pid,
                    f.Protocol, f.LocalAddress, f.LocalPort, !ProcessSceneLayout.Loopback(f.LocalAddress),
                    g.Min(x => x.FirstObservedUtc));
            }).ToArray()
        : [];
}
