using System.Collections.Concurrent;
using System.Globalization;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

// Small pieces the panels share: how a note, a field, a reading or a share bar looks, and how work
// reaches the window's thread.
public sealed partial class CompactUi
{
    /// <summary>Runs a native action (a shell verb, a file dialog) on the window's thread with the window as its owner.</summary>
    internal Action<Action<nint>>? NativeAction { get; set; }
    /// <summary>Asks the window for a folder and hands it on; null where the window has no picker.</summary>
    internal Action<Action<string>>? OperationFolderPicker { get; set; }
    readonly ConcurrentQueue<Action> posted = new();

    /// <summary>A shell action with the window as its owner: on the window's thread when it has one, else as a command.
    /// Its failure is reported in the status line either way.</summary>
    void Shell(Action<nint> action)
    {
        if (disposed) return;
        if (NativeAction is { } native) native(action);
        else Run(() => { action(OwnerWindow?.Invoke() ?? 0); return Task.CompletedTask; });
    }

    /// <summary>Hands a result from a worker thread back to the surface; it is applied on the next command dispatch.</summary>
    void Post(Action action)
    {
        if (disposed) return;
        posted.Enqueue(action);
        Run(() => { while (posted.TryDequeue(out var next)) next(); return Task.CompletedTask; });
    }

    /// <summary>Why a panel shows nothing: a plain line, a quieter detail, and the same words for a reader of the panel.</summary>
    void EmptyNote(string text, string detail = "")
    {
        OfferNote(text, detail);
        ImGui.Spacing();
        ImGui.PushTextWrapPos();
        TextColored(Palette.Body, text);
        if (detail.Length > 0) TextColored(Palette.Muted, detail);
        ImGui.PopTextWrapPos();
    }

    /// <summary>No folder is open: says so, offers to open one, and adds what the panel would show.</summary>
    void OpenFolderNote(string detail)
    {
        EmptyNote("No folder is open.", detail);
        ImGui.BeginDisabled(Frozen);
        if (SmallButton("Open a folder…")) chooseFolder();
        ImGui.EndDisabled();
        Record("panel.open-folder");
    }

    /// <summary>A short text on the current line, shortened to a width, in a colour; the whole text is its hint when shortened.</summary>
    void Sentence(string text, Vector4 color, float width)
    {
        var fit = Fit(text, Math.Max(0, width));
        ImGui.AlignTextToFramePadding();
        TextColored(color, fit);
        if (fit != text) Tip(text);
    }

    static float TextWidth(string text) => ImGui.CalcTextSize(text).X;

    // ── Fields ──────────────────────────────────────────────────────────────────────────────

    /// <summary>The text a field shows in a width and the width it takes: its label shortened to fit,
    /// the chevron given up before the label is, and room for a corner button.</summary>
    static (string Text, float Width) FieldLayout(string label, float width, float scale, bool chevron, bool corner)
    {
        float pad = 8 * scale, arrow = chevron ? 14 * scale : 0, clear = corner ? 18 * scale : 0;
        float natural = pad * 2 + ImGui.CalcTextSize(label).X + arrow + clear;
        if (natural <= width) return (label, natural);
        // A narrow field drops the chevron first, then shortens the label.
        float room = Math.Max(0, width - pad * 2 - clear);
        return (Fit(label, room), Math.Max(1, width));
    }

    /// <summary>A field that opens a menu: a sunken frame with its value, a chevron and, when given, a small
    /// button at its right end. Returns whether the field itself was clicked.</summary>
    bool Field(string id, string label, float width, Vector4? color = null, Vector4? frame = null, string tip = "",
        string? record = null, (string Id, string Tip, bool Enabled, Action Act)? corner = null,
        bool chevron = true, bool open = false, bool align = false, ImGuiButtonFlags flags = ImGuiButtonFlags.None)
    {
        var (text, size) = FieldLayout(label, width, scale, chevron, corner is not null);
        float height = ImGui.GetFrameHeight(), clear = corner is not null ? S(18) : 0;
        var min = ImGui.GetCursorScreenPos();
        var max = min + new Vector2(size, height);
        bool clicked = ImGui.InvisibleButton(id, new Vector2(Math.Max(1, size - clear), height), flags);
        bool hovered = ImGui.IsItemHovered(), pressed = Pressed || open;
        if (record is not null) Record(record);
        Tip(tip);
        var draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(min, max, Palette.U(frame ?? (hovered ? Palette.Hover : Palette.Field)));
        Bevel.Draw(draw, min, max, pressed ? Relief.Pressed : Relief.Sunken);
        float textWidth = ImGui.CalcTextSize(text).X, arrow = chevron && text == label ? S(14) : 0;
        float inner = size - S(16) - arrow - clear;
        float x = align ? min.X + S(8) + Math.Max(0, (inner - textWidth) / 2) : min.X + S(8);
        float y = min.Y + (height - ImGui.GetTextLineHeight()) / 2;
        var shift = pressed ? new Vector2(Bevel.Line) : Vector2.Zero;
        draw.AddText(new Vector2(x, y) + shift, Palette.U(color ?? (hovered ? Palette.Primary : Palette.Body)), text);
        if (arrow > 0)
        {
            // A small downward triangle: this field opens a menu.
            var centre = new Vector2(max.X - clear - S(10), min.Y + height / 2) + shift;
            float r = S(3);
            draw.AddTriangleFilled(centre + new Vector2(-r, -r / 2), centre + new Vector2(r, -r / 2), centre + new Vector2(0, r), Palette.U(Palette.Muted));
        }
        if (corner is { } c)
        {
            ImGui.SetCursorScreenPos(new Vector2(max.X - clear, min.Y));
            ImGui.BeginDisabled(!c.Enabled);
            if (ImGui.InvisibleButton(c.Id, new Vector2(clear, height))) c.Act();
            bool over = ImGui.IsItemHovered();
            ImGui.EndDisabled();
            Record(c.Id);
            Tip(c.Tip);
            var centre = new Vector2(max.X - clear / 2, min.Y + height / 2);
            float r = S(3.5f);
            uint ink = Palette.U(over ? Palette.Primary : Palette.Muted, c.Enabled ? 1 : .5f);
            draw.AddLine(centre - new Vector2(r), centre + new Vector2(r), ink, S(1.5f));
            draw.AddLine(centre + new Vector2(-r, r), centre + new Vector2(r, -r), ink, S(1.5f));
            ImGui.SetCursorScreenPos(min);
            ImGui.Dummy(new Vector2(size, height));
        }
        return clicked;
    }

    // ── Names ───────────────────────────────────────────────────────────────────────────────

    /// <summary>What a kind of panel is called in menus and headers.</summary>
    static string Title(PanelKind kind) => kind switch
    {
        PanelKind.FolderMap => "Map",
        PanelKind.Events => "Log",
        PanelKind.List => "List",
        PanelKind.Details => "Details",
        PanelKind.Timeline => "Timeline",
        PanelKind.Files => "Files",
        PanelKind.World => "World",
        PanelKind.Performance => "Performance",
        PanelKind.Composition => "Composition",
        PanelKind.Custom => "Custom",
        PanelKind.Search => "Search",
        PanelKind.Processes => "Programs",
        PanelKind.HotFolders => "Busy folders",
        PanelKind.TopActors => "Busy programs",
        _ => kind.ToString(),
    };

    /// <summary>A panel's own title: the one given to it, else what it shows.</summary>
    string PanelTitle(PanelState panel) => panel.Title.Length > 0 ? panel.Title : panel.Kind switch
    {
        PanelKind.List => ListLabel(panel.ListOf),
        PanelKind.Custom => RecipeTitle(panel) ?? Title(panel.Kind),
        _ => Title(panel.Kind),
    };

    /// <summary>How wide a lone panel's title may grow: panels with inputs in their header keep most of it for them.</summary>
    float PanelTitleLimit(PanelState panel, float width) =>
        Math.Max(S(60), width * (panel.Kind is PanelKind.List or PanelKind.Timeline or PanelKind.Details or PanelKind.Custom
            or PanelKind.Events or PanelKind.World or PanelKind.Performance or PanelKind.FolderMap ? .3f : .6f));

    // ── Readings ────────────────────────────────────────────────────────────────────────────

    /// <summary>A reading in its unit, as graphs, cards and recipe cells show it; no reading is a dash.</summary>
    internal static string MachineText(MachineUnit unit, double? value)
    {
        if (value is not { } v || !double.IsFinite(v)) return "—";
        return unit switch
        {
            MachineUnit.Percent => v < 10 ? $"{v:0.0}%" : $"{v:0}%",
            MachineUnit.Bytes => Bytes(v),
            MachineUnit.BytesPerSecond => Bytes(v) + "/s",
            MachineUnit.BitsPerSecond => Bits(v),
            MachineUnit.Celsius => $"{v:0} °C",
            MachineUnit.Gigahertz => $"{v:0.00} GHz",
            MachineUnit.Milliseconds => v < 10 ? $"{v:0.0} ms" : $"{v:0} ms",
            MachineUnit.Rpm => $"{v:N0} rpm",
            MachineUnit.Duration => InstrumentProjector.Duration(TimeSpan.FromSeconds(Math.Max(0, v))),
            MachineUnit.Count => Count(v),
            _ => v.ToString("0.##", CultureInfo.CurrentCulture),
        };
        // Line speeds step by 1000, as networks are counted: 1500 gives "1.5 kbit/s".
        static string Bits(double n)
        {
            string[] u = ["bit/s", "kbit/s", "Mbit/s", "Gbit/s"];
            int i = 0;
            for (; n >= 1000 && i < u.Length - 1; n /= 1000, i++) ;
            return $"{n:0.#} {u[i]}";
        }
    }

    /// <summary>Each resource's colour, the same in cards, graphs and bars.</summary>
    static Vector4 Accent(MachineKind kind) => kind switch
    {
        MachineKind.Cpu => Palette.Process,
        MachineKind.Memory => Palette.Renamed,
        MachineKind.Disk => Palette.Disk,
        MachineKind.Adapter => Palette.Network,
        MachineKind.Gpu => Palette.Gpu,
        _ => Palette.Body,
    };

    /// <summary>The colour of a resource's second line: writes and sends against reads and receives, else a quiet tone.</summary>
    static Vector4 SecondAccent(MachineKind kind) => kind switch
    {
        MachineKind.Disk or MachineKind.Adapter => Palette.Write,
        _ => Palette.Muted,
    };

    // ── Share bars ──────────────────────────────────────────────────────────────────────────

    const float ShareTrack = 46, ShareGap = 8;

    /// <summary>Pixels of a track a share fills: none for nothing, at least one for any share at all.</summary>
    internal static float ShareFillWidth(double share, float track) =>
        !(share > 0) ? 0f : MathF.Max(1f, MathF.Round((float)Math.Min(1, share) * track));

    /// <summary>The room every size cell keeps for its bar: the scaled track and gap once the column fits the
    /// longest usual label beside them, else none, so all rows of a column line up.</summary>
    internal static float SizeShareTextOffset(float width, float labelWidth, float scale) =>
        width >= labelWidth + (ShareTrack + ShareGap) * scale ? (ShareTrack + ShareGap) * scale : 0f;

    /// <summary>Where in the current cell the size text ends, the same for every row of the frame.</summary>
    float SizeShareColumnOffset()
    {
        float width = ImGui.GetContentRegionAvail().X;
        return width - SizeShareTextOffset(width, ImGui.CalcTextSize("≥1023.9 MiB").X, scale);
    }

    /// <summary>A size cell: the size right-aligned at the shared offset, and a bar for its share of the largest.
    /// A size that is not final is drawn quieter; an unknown one has no bar.</summary>
    void SizeShareCell(string text, long? bytes, long max, float valueRight, bool unsure = false)
    {
        var start = ImGui.GetCursorScreenPos();
        float available = ImGui.GetContentRegionAvail().X;
        string fit = Fit(text, Math.Max(0, valueRight));
        float textWidth = ImGui.CalcTextSize(fit).X;
        ImGui.SetCursorScreenPos(new Vector2(start.X + Math.Max(0, valueRight - textWidth), start.Y));
        if (unsure) ImGui.TextDisabled(Literal(fit)); else ImGui.TextUnformatted(fit);
        if (fit != text) Tip(text);
        if (bytes is { } b && available - valueRight >= (ShareTrack + ShareGap) * scale)
            DrawSizeShareBar(ImGui.GetWindowDrawList(), new Vector2(start.X + valueRight + S(ShareGap), start.Y), b, max);
    }

    /// <summary>A share bar beside a size: a track one text line high, filled by the share of the whole.</summary>
    void DrawSizeShareBar(ImDrawListPtr draw, Vector2 at, long bytes, long max)
    {
        float line = ImGui.GetTextLineHeight();
        var min = at + new Vector2(0, line * .25f);
        var end = min + new Vector2(S(ShareTrack), line * .5f);
        draw.AddRectFilled(min, end, Palette.U(Palette.Track));
        float fill = ShareFillWidth(max > 0 ? (double)bytes / max : 0, S(ShareTrack));
        if (fill > 0) draw.AddRectFilled(min, new Vector2(min.X + fill, end.Y), Palette.U(Palette.Disk));
    }

    /// <summary>A flat bar across a rectangle, filled from the left by a fraction.</summary>
    static void DrawFlatShareBar(ImDrawListPtr draw, Vector2 min, Vector2 max, double fraction, Vector4 color)
    {
        draw.AddRectFilled(min, max, Palette.U(Palette.Track));
        float fill = ShareFillWidth(fraction, max.X - min.X);
        if (fill > 0) draw.AddRectFilled(min, new Vector2(min.X + fill, max.Y), Palette.U(color));
    }

    static void Dot(ImDrawListPtr draw, Vector2 centre, float radius, Vector4 color) =>
        draw.AddCircleFilled(centre, radius, Palette.U(color));

    // ── Tables ──────────────────────────────────────────────────────────────────────────────

    /// <summary>The sort the current table's header shows when it has changed since it was last read (a
    /// click, or the table's first frame): the column's user id (its index plus one) and whether it runs
    /// descending; none when the table has no sort or its sort is unchanged.</summary>
    internal static unsafe (uint Column, bool Descending)? HeaderSort()
    {
        var specs = ImGui.TableGetSortSpecs();
        if (specs.NativePtr == null || !specs.SpecsDirty || specs.SpecsCount == 0) return null;
        specs.SpecsDirty = false;
        var spec = specs.Specs;
        return (spec.ColumnUserID, spec.SortDirection == ImGuiSortDirection.Descending);
    }

    /// <summary>Orders text as a person does: numbers inside names by value, letters without regard to case.</summary>
    static readonly IComparer<object?> HandComparer = Comparer<object?>.Create(static (a, b) => (a, b) switch
    {
        (null, null) => 0,
        (null, _) => -1,
        (_, null) => 1,
        (string x, string y) => NaturalText.Compare(x, y),
        (IComparable x, _) when a.GetType() == b.GetType() => x.CompareTo(b),
        _ => NaturalText.Compare(Cell(a), Cell(b)),
    });

    static class NaturalText
    {
        public static int Compare(string x, string y)
        {
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    var a = x[si..i].TrimStart('0');
                    var b = y[sj..j].TrimStart('0');
                    int byLength = a.Length.CompareTo(b.Length);
                    if (byLength != 0) return byLength;
                    int byDigits = string.CompareOrdinal(a, b);
                    if (byDigits != 0) return byDigits;
                    continue;
                }
                int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (c != 0) return c;
                i++; j++;
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }

    // ── Paths ───────────────────────────────────────────────────────────────────────────────

    /// <summary>Whether two paths name the same file: an empty one never does.</summary>
    static bool SameFile(string? a, string? b) => a is { Length: > 0 } && b is { Length: > 0 } && Paths.Same(a, b);

    /// <summary>A read of one item that may fail while the item is being written or moved: tried three times,
    /// none when the item is gone or still refuses.</summary>
    static class Retry
    {
        internal static T? Run<T>(string path, Func<T?> read) where T : struct
        {
            for (int attempt = 0; ; attempt++)
            {
                if (!File.Exists(path) && !Directory.Exists(path)) return null;
                try { return read(); }
                catch (Exception error) when (attempt < 2 && error is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(100 * (attempt + 1));
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    return null;
                }
            }
        }
    }
}

public sealed partial class CompactUi
{
    /// <summary>Shows a path on the map: its entry there is selected, or the nearest folder above it the map lists.
    /// With selectProgram, a program file that is running stands for its program, and the map is brought to it.</summary>
    void LocatePath(string path, bool selectProgram = true)
    {
        if (Frozen || path.Length == 0) return;
        if (selectProgram && session.ProcessSnapshot.Processes.FirstOrDefault(p => p.ExitedUtc is null && SameFile(p.ExecutablePath, path)) is { } running)
        {
            SelectProcess(running);
            FrameSelection();
            return;
        }
        if (!Paths.Under(path, session.Status.Root))
        {
            session.ReportMessage("Outside the current root; it is not drawn on the map.");
            return;
        }
        var generation = session.Generation;
        Run(async () =>
        {
            string target = await FindEntryPath(generation, path);
            if (generation != session.Generation) return;
            if (!SelectEntryPath(target, selectProgram) && target != path)
                session.ReportMessage("Selected the containing folder; " + Paths.Name(path) + " is not on the map yet.");
        });
    }

    /// <summary>The map entry for a path: the path itself once the map lists it, else the nearest folder above it
    /// that it lists. The map's scan gets two seconds to reach it; a new session generation stops the wait.</summary>
    async Task<string> FindEntryPath(int generation, string path)
    {
        var until = DateTime.UtcNow.AddSeconds(2);
        while (true)
        {
            var entries = session.DiskSnapshot.Entries;
            if (entries.Any(e => Paths.Same(e.Path, path))) return path;
            if (DateTime.UtcNow >= until || disposed || generation != session.Generation) break;
            await Task.Delay(100);
        }
        var listed = session.DiskSnapshot.Entries.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var folder = Paths.Parent(path); folder.Length > 0; folder = Paths.Parent(folder))
        {
            if (listed.Contains(folder)) return folder;
            if (Paths.Same(folder, session.Status.Root)) break;
        }
        return session.Status.Root.Length > 0 ? session.Status.Root : path;
    }

    /// <summary>Selects the map entry at a path, or else the nearest listed folder above it; says whether it was
    /// the path itself. With frame, the map is brought to the selection.</summary>
    bool SelectEntryPath(string path, bool frame)
    {
        var entries = session.DiskSnapshot.Entries;
        var exact = entries.FirstOrDefault(e => Paths.Same(e.Path, path));
        var entry = exact;
        for (var folder = Paths.Parent(path); entry is null && folder.Length > 0; folder = Paths.Parent(folder))
            entry = entries.FirstOrDefault(e => Paths.Same(e.Path, folder));
        if (entry is null) return false;
        SelectEntry(entry);
        if (frame) FrameSelection();
        return exact is not null;
    }
}

public sealed partial class CompactUi
{
    /// <summary>Explorer itself at an item: a folder opened in it, a file shown selected in its folder.</summary>
    void ShowInExplorer(string path, bool isDirectory) =>
        Shell(_ => { if (isDirectory) ShellActions.OpenInExplorer(path); else ShellActions.RevealInExplorer(path); });
}

public sealed partial class CompactUi
{
    // A zoom waiting for its new rows: the step it asked for and the row height it left.
    readonly Dictionary<string, (int Step, float RowHeight)> itemZoomFrom = new(StringComparer.Ordinal);

    /// <summary>
    /// Ctrl+wheel over a list or its tiles: the next larger or smaller item step, or the same one.
    /// Works from the last drawn geometry (row height, tiles per row, where rows begin); the item
    /// under the pointer is remembered and put back under it once the rows are measured at the new step.
    /// </summary>
    int HandleItemZoom(string id, int step, int count, float rowHeight, int columns, float tileSide, float rowTop)
    {
        columns = Math.Max(1, columns);
        if (itemZoomAnchors.TryGetValue(id, out var anchor) && itemZoomFrom.TryGetValue(id, out var from))
        {
            // Another step than the one asked for means the view moved on; the anchor is dropped.
            if (from.Step != step) { itemZoomAnchors.Remove(id); itemZoomFrom.Remove(id); }
            else if (rowHeight > 0 && Math.Abs(rowHeight - from.RowHeight) > .5f)
            {
                float y = rowTop + anchor.Index / columns * rowHeight + anchor.Fraction * rowHeight;
                ImGui.SetScrollY(Math.Max(0, y - (anchor.PointerY - ImGui.GetWindowPos().Y)));
                itemZoomAnchors.Remove(id);
                itemZoomFrom.Remove(id);
            }
        }
        var io = ImGui.GetIO();
        if (!io.KeyCtrl || io.MouseWheel == 0 || !ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows)) return step;
        var steps = FileViewGeometry.Steps.ToArray();
        int at = Array.IndexOf(steps, step);
        if (at < 0) return step;
        int next = steps[Math.Clamp(at + Math.Sign(io.MouseWheel), 0, steps.Length - 1)];
        if (next == step) return step;
        if (rowHeight > 0 && count > 0)
        {
            float content = io.MousePos.Y - ImGui.GetWindowPos().Y + ImGui.GetScrollY() - rowTop;
            int row = Math.Max(0, (int)(content / rowHeight));
            int column = tileSide > 0 ? Math.Clamp((int)((io.MousePos.X - ImGui.GetWindowPos().X) / Math.Max(1, tileSide)), 0, columns - 1) : 0;
            itemZoomAnchors[id] = new ItemZoomAnchor(Math.Min(count - 1, row * columns + column),
                Math.Clamp(content / rowHeight - row, 0, 1), io.MousePos.Y);
            itemZoomFrom[id] = (next, rowHeight);
        }
        return next;
    }
}

public sealed partial class CompactUi
{
    /// <summary>Whether a disk snapshot is the size tree's to show: current data for the map's folder, read
    /// with the same scope, and holding that folder.</summary>
    static bool PreparedSizeTree(bool current, string root, bool scope, DiskSnapshot disk) =>
        current && root.Length > 0 && Paths.Same(disk.Root, root) && disk.Status.ProcessPathsOnly == scope
        && disk.Entries.Any(e => Paths.Same(e.Path, root));

    /// <summary>The snapshot the size tree draws: the one held at the pause, else the live one once it is prepared.</summary>
    DiskSnapshot? SizeTreeDisk => Frozen ? Held?.Disk
        : PreparedSizeTree(CurrentData, viewRoot, viewScope, session.DiskSnapshot) ? session.DiskSnapshot : null;
}

public sealed partial class CompactUi
{
    /// <summary>How often each name occurs, the most frequent first and then by name.</summary>
    static (string Name, int Count)[] Tally(IEnumerable<string> names) => names
        .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
        .Select(g => (g.Key, g.Count()))
        .OrderByDescending(x => x.Item2).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
        .ToArray();
}

public sealed partial class CompactUi
{
    /// <summary>One program in an app menu: chosen by its program file, checked when it is the current choice.
    /// Entries of the trace menu are recorded by their place in it, the others by what they stand for.</summary>
    void AppChoice(Action<SpectateTarget> choose, string currentKey, ref int index, bool tracing, ProcessEntity process, string label, string id)
    {
        var target = new SpectateTarget(SpectateKind.Application, process.ExecutablePath ?? process.Name, process.Name);
        int at = index++;
        ImGui.PushID("app-choice" + at);
        if (ImGui.Selectable(label, InstrumentProjector.WatchKey(target) == currentKey) && !Frozen) choose(target);
        ImGui.PopID();
        Record(tracing ? "operation.trace.program." + at : "panel.app." + id);
        Tip(process.ExecutablePath ?? process.Name);
    }
}

public sealed partial class CompactUi
{
    /// <summary>Whether rows prepared under a stamp still belong on screen: some panel of the tab still reads exactly that way.</summary>
    bool McpStampMatches(WorkspaceTab tab, McpPanelStamp stamp) => tab.Panels.Any(panel => McpStamp(tab, panel) == stamp);
}

public sealed partial class CompactUi
{
    /// <summary>
    /// Lays readings out in columns across the last `bins` samples: each column is the average of
    /// the finite readings whose second overlaps its slice, and a slice with none is a gap. The
    /// slices are fixed in time, so a new reading changes only the newest column until its slice
    /// is full, and then every column moves left by one unchanged.
    /// </summary>
    internal static void Columns(ReadOnlySpan<float> values, DateTime endUtc, double sampleSeconds, int bins, Span<float> columns)
    {
        int count = columns.Length;
        if (count == 0) return;
        long sample = Math.Max(1, (long)Math.Round(sampleSeconds * TimeSpan.TicksPerSecond));
        long width = Math.Max(1, (long)Math.Round(bins * sampleSeconds * TimeSpan.TicksPerSecond / count));
        long end = endUtc.Ticks, newest = (end - 1) / width * width;
        int length = values.Length;
        for (int c = 0; c < count; c++)
        {
            long from = newest - (long)(count - 1 - c) * width, to = from + width;
            // Reading i covers [end - (length - i) * sample, that + sample).
            long lo = (long)Math.Floor((double)(from - end) / sample) + length;
            long hi = (long)Math.Ceiling((double)(to - end) / sample) + length - 1;
            double sum = 0;
            int finite = 0;
            for (long i = Math.Max(0, lo); i <= Math.Min(length - 1, hi); i++)
                if (float.IsFinite(values[(int)i])) { sum += values[(int)i]; finite++; }
            columns[c] = finite > 0 ? (float)(sum / finite) : float.NaN;
        }
    }
}

public sealed partial class CompactUi
{
    /// <summary>The rename box's callback: a selection asked for (the name without its extension) is applied once,
    /// on the first frame the box has the text.</summary>
    unsafe int EditSelection(FilesView view, ImGuiInputTextCallbackData* raw)
    {
        if (view.EditSelect is not (var start, var end)) return 0;
        var data = new ImGuiInputTextCallbackDataPtr(raw);
        data.SelectionStart = Math.Clamp(start, 0, data.BufTextLen);
        data.SelectionEnd = data.CursorPos = Math.Clamp(end, 0, data.BufTextLen);
        view.EditSelect = null;
        return 0;
    }
}
