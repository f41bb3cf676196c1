/*
 * Draws the small time-series graphs and the sortable list headings. DrawGraph picks a window of
 * recent samples with ShownSeconds and GraphWindow, smooths each line into the shared graphSmooth
 * buffer and then into graphColumns, and draws bars or a line per pixel column. When a
 * GraphSettings is passed, it hands over to GraphChrome for the hover buttons and popups, which
 * edit the settings, normalize them and save the layout. The hand-sort part keeps one (column,
 * descending) pair per list in handSorts: SortTitle draws the heading and cycles that pair on
 * click, and HandOrder and SortSiblings read it to order rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;
using static ImGuiNET.ImGui;
using ImFonts = ImGuiNET.ImGui;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// The span an open graph would show, counted down from the most recent reading while any
    /// visible line has data for it.
    internal static double ShownSeconds(GraphSettings g, GraphData data)
    {
        // With FillWidth off the span is used as is; otherwise the span shrinks to the stretch
        // from the earliest finite reading on any line to the end.
        double span = g.SpanSeconds;
        if (!g.FillWidth) return span;
        int first = int.MaxValue, lines = data.Lines.Length != 0 ? data.Lines[0].Length : 0;
        foreach (var line in data.Lines)
            for (int i = 0; i < line.Length; i++)
                if (float.IsFinite(line[i])) { first = Math.Min(first, i); break; }
        // Example: span 300 s, 1 s samples, 300 bins, first finite reading at index 250 gives 50
        // s; one at index 298 gives 2 s, which is raised to the 10-sample floor of 10 s; no finite
        // reading at all keeps 300 s.
        return Math.Clamp(first == int.MaxValue ? span : (lines - first) * data.SampleSeconds,
            Math.Min(span, 10 * data.SampleSeconds), span);
    }

    /// The graph window as drawn and as returned to the caller.
    internal static TimelineWindow GraphWindow(GraphSettings g, GraphData data) =>
        new(data.EndUtc, Math.Max(1, (int)Math.Round(ShownSeconds(g, data) / data.SampleSeconds)),
            data.SampleSeconds);

    /// Base colour moved towards a warm red by 16% per `band`, keeping its own alpha.
    static Vector4 LevelColor(Vector4 accent, int band)
    {
        // Band 3 is the warmest used by the graphs, 48% of the way to the red.
        var c = Vector4.Lerp(accent, Palette.Hex(0xff6a3d), band * 0.16f);
        c.W = accent.W;
        return c;
    }

    /// <summary>
    /// The result lives in the shared graphSmooth buffer, so it must be used before the next call
    /// overwrites it.
    /// </summary>
    ReadOnlySpan<float> Smoothed(float[] values, int window) => Smooth(values, window, ref graphSmooth);

    /// Trailing average of the finite readings among the last `window` at each position, NaN stays NaN.
    internal static ReadOnlySpan<float> Smooth(float[] values, int window, ref float[] graphSmooth)
    {
        // A window of 0 or 1 returns the input itself, with no copy.
        if (window <= 1) return values;
        // The buffer only grows; the span returned is cut to the input length.
        if (graphSmooth.Length < values.Length) graphSmooth = new float[values.Length];
        double sum = 0;
        int count = 0;
        for (int i = 0; i < values.Length; i++)
        {
            if (float.IsFinite(values[i])) { sum += values[i]; count++; }
            // The reading that falls out of the window is taken back out, so sum and count always
            // cover positions i-window+1 through i.
            if (i - window >= 0 && float.IsFinite(values[i - window])) { sum -= values[i - window]; count--; }
            // Example with window 3 and readings [2, NaN, 4, 6]: the output is [2, NaN, 3, 5],
            // because at the last step 2 leaves and 4 and 6 remain.
            graphSmooth[i] = float.IsFinite(values[i]) && count > 0 ? (float)(sum / count) : float.NaN;
        }
        return graphSmooth.AsSpan(0, values.Length);
    }

    /// Draws a graph of `data` and returns the timeline it showed. A `settings` makes the graph a
    /// control: hover it to point at a time, right-click it for a menu of styles, spans, and options.
    TimelineWindow DrawGraph(string id, GraphSettings settings, GraphData data, Vector2 size, bool large,
        bool interactive = true, bool note = true, bool frame = true, Action clicked = null)
    {
        // A null settings draws with DefaultGraph but skips the menu and chrome further down.
        var g = settings ?? DefaultGraph;
        var window = GraphWindow(g, data);
        var draw = GetWindowDrawList();
        var min = GetCursorScreenPos();
        var max = min + size;
        bool hovered = false;
        if (interactive)
        {
            // The button is at least one pixel each way, because a zero-sized item would break
            // ImGui's item handling. Dear ImGui 1.89 lets an item be overlapped only once it is drawn.
            bool clickedNow = InvisibleButton("graph-" + id, Vector2.Max(Vector2.One, size));
            SetItemAllowOverlap();
            hovered = IsItemHovered();
            if (clicked != null)
            {
                if (hovered) SetMouseCursor(ImGuiMouseCursor.Hand);
                if (clickedNow) clicked();
            }
            if (large) Record("graph." + id);
            if (hovered) PointTime(window, min.X, size.X, GetIO().MousePos.X);
            // The right-click menu opens only for a real settings object, since edits to
            // DefaultGraph would not be saved.
            if (settings != null && IsItemClicked(ImGuiMouseButton.Right)) OpenPopup("graph-menu-" + id);
        }
        else
        {
            Dummy(Vector2.Max(Vector2.One, size));
        }

        if (frame) draw.AddRectFilled(min, max, Palette.U(Palette.Plot, 1f));

        // seen starts at 0, so negative readings never raise the automatic ceiling.
        double seen = 0;
        foreach (var line in data.Lines)
            foreach (float v in line)
                if (float.IsFinite(v) && v > seen) seen = v;
        // A positive data.Max wins; otherwise the largest reading is passed to Ceiling, and an
        // all-empty or non-positive graph falls back to 1 so the later divisions stay finite.
        double ceiling = data.Max is > 0 ? data.Max.Value : seen > 0 ? Ceiling(seen) : 1;
        if (large)
        {
            // Three grid lines at a quarter, half and three quarters of the height.
            for (int i = 1; i < 4; i++)
            {
                float y = MathF.Round(min.Y + size.Y * i / 4f);
                draw.AddLine(new Vector2(min.X + 1, y), new Vector2(max.X - 1, y), Palette.U(Palette.Grid, 1f));
            }
        }

        // One column per pixel inside the one-pixel frame border on each side; graphColumns is
        // reused across calls and only grows.
        int width = Math.Max(1, (int)size.X - 2);
        if (graphColumns.Length < width) graphColumns = new float[width];
        Span<float> columns = graphColumns.AsSpan(0, width);
        var plotMin = min + new Vector2(1, 1);
        float plotHeight = size.Y - 2;
        // Smoothing is turned from seconds into samples, e.g. 30 s at 2 s per sample averages over
        // 15 samples.
        int smoothBins = (int)Math.Round(g.SmoothSeconds / data.SampleSeconds);
        // Secondary line behind the main one, so where they cross still reads as the main line.
        for (int line = data.Lines.Length - 1; line >= 0; line--)
        {
            Columns(Smoothed(data.Lines[line], smoothBins), data.EndUtc, data.SampleSeconds, window.Bins, columns);
            bool main = line == 0;
            var color = main ? data.Accent : data.Second;
            // Only the main line can be drawn as bars or area; Area uses faint bars under a line,
            // Bars uses stronger bars and no line.
            if (main && g.Style is GraphStyle.Bars or GraphStyle.Area)
                Bars(draw, columns, plotMin, plotHeight, ceiling, color, g.LevelTint,
                    g.Style == GraphStyle.Area ? 0.28f : 0.75f);
            // Secondary lines are always drawn as plain, untinted lines.
            if (!main || g.Style is GraphStyle.Line or GraphStyle.Area)
                Line(draw, columns, plotMin, plotHeight, ceiling, color, main && g.LevelTint, 1);
        }
        DrawTimeCursor(draw, window, min.X, size.X, min.Y, max.Y);
        if (frame) Bevel.Draw(draw, min, max, Relief.SoftSunken);

        if (large)
        {
            // Percent graphs always label the top as 100% instead of formatting the ceiling.
            string ceilingText = data.Unit == MachineUnit.Percent ? "100%" : MachineText(data.Unit, ceiling);
            ShadowText(draw, min + new Vector2(S(4), S(2)), Palette.U(Palette.Body, 1f), ceilingText);
            if (data.Lines.Length > 1)
            {
                // Labels are laid out right to left starting from the last line, so left to right
                // they read in line order, ten scaled pixels apart.
                float right = max.X - S(4);
                float textY = max.Y - S(2) - GetTextLineHeight();
                for (int line = data.Lines.Length - 1; line >= 0; line--)
                {
                    string label = data.Labels[line];
                    right -= CalcTextSize(label).X;
                    ShadowText(draw, new Vector2(right, textY), Palette.U(line == 0 ? data.Accent : data.Second, 1f), label);
                    right -= S(10);
                }
            }
        }

        if (settings != null && interactive)
        {
            GraphChrome(id, settings, data, window, min, max, hovered, large, note);
            // GraphChrome places its own items, so the cursor is put back and a dummy of the
            // graph's size advances layout to just past the graph.
            SetCursorScreenPos(min);
            Dummy(Vector2.Max(Vector2.One, size));
        }
        return window;
    }

    /// Text with a dark shadow offset down and right, in the current font.
    void ShadowText(ImDrawListPtr draw, Vector2 at, uint color, string text) =>
        ShadowText(draw, ImFonts.GetFont(), ImFonts.GetFontSize(), at, color, text);

    void ShadowText(ImDrawListPtr draw, ImFontPtr font, float size, Vector2 at, uint color, string text)
    {
        // The shadow is at least one pixel away, even at small scales.
        float offset = Math.Max(1, MathF.Round(S(1)));
        // The shadow takes its alpha from the top byte of the packed colour, so a half-transparent
        // label gets a half-transparent shadow.
        draw.AddText(font, size, at + new Vector2(offset), Palette.U(Palette.Ground, (float)(color >> 24) / 255), text);
        draw.AddText(font, size, at, color, text);
    }

    /// NaN columns left empty.
    void Bars(ImDrawListPtr draw, ReadOnlySpan<float> columns, Vector2 min, float height, double ceiling,
        Vector4 color, bool tint, float alpha)
    {
        // Each pixel column gets a one-pixel-wide bar; step is a quarter of the plot height and
        // sets the tint bands.
        float bottom = min.Y + height, step = height / 4;
        for (int i = 0; i < columns.Length; i++)
        {
            if (!float.IsFinite(columns[i])) continue;
            // Any finite reading gets at least one pixel, even a zero or a negative one, so
            // present data stays visible beside gaps.
            float h = Math.Max(1, (float)Math.Clamp(columns[i] / ceiling, 0d, 1d) * height);
            float x = min.X + i;
            if (!tint)
            {
                draw.AddRectFilled(new Vector2(x, bottom - h), new Vector2(x + 1, bottom), Palette.U(color, alpha));
                continue;
            }
            // Example: height 100 and h 60 give step 25 and draw band 0 from 0 to 25, band 1 from
            // 25 to 50 and band 2 from 50 to 60; band 3 is skipped because 75 is not below 60.
            for (int band = 0; band < 4 && band * step < h; band++)
                draw.AddRectFilled(new Vector2(x, bottom - Math.Min(h, (band + 1) * step)),
                    new Vector2(x + 1, bottom - band * step), Palette.U(LevelColor(color, band), alpha));
        }
    }

    void Line(ImDrawListPtr draw, ReadOnlySpan<float> columns, Vector2 min, float height, double ceiling,
        Vector4 color, bool tint, float step = 1)
    {
        float bottom = min.Y + height;
        // The stroke is at least one pixel wide.
        float width = Math.Max(1, S(1.3f));
        Vector2? previous = null;
        float lastLevel = 0;
        for (int i = 0; i < columns.Length; i++)
        {
            // A missing column breaks the line, so the segments never bridge a gap in the data.
            if (!float.IsFinite(columns[i])) { previous = null; continue; }
            float level = (float)Math.Clamp(columns[i] / ceiling, 0d, 1d);
            // Levels are scaled by height-1, so a full reading stays inside the plot rather than
            // on its border row.
            var point = new Vector2(min.X + i * step + 0.5f, bottom - level * (height - 1));
            if (previous is { } p)
            {
                // The segment's tint uses the mean of its two ends, e.g. levels 0.6 and 0.8 give
                // 2.8, band 2.
                int band = Math.Clamp((int)((level + lastLevel) / 2 * 4), 0, 3);
                draw.AddLine(p, point, Palette.U(tint ? LevelColor(color, band) : color, 1f), width);
            }
            else
            {
                // A reading with no neighbour before it is shown as a one-pixel dot, so isolated
                // samples still appear.
                draw.AddRectFilled(point - new Vector2(0.5f), point + new Vector2(0.5f), Palette.U(color, 1f));
            }
            previous = point;
            lastLevel = level;
        }
    }

    void GraphChrome(string id, GraphSettings g, GraphData data, TimelineWindow window, Vector2 min, Vector2 max,
        bool hovered, bool large, bool note)
    {
        var draw = GetWindowDrawList();
        float textHeight = GetTextLineHeight();
        bool open = IsPopupOpen("graph-menu-" + id) || IsPopupOpen("graph-span-" + id);
        // The mouse-rectangle test keeps the buttons showing when the pointer is over the graph
        // but the invisible button is not the hovered item, and an open popup keeps them up as
        // well.
        bool showBar = hovered || open || IsMouseHoveringRect(min, max);
        var at = new Vector2(max.X - S(3), min.Y + S(2));
        bool changed = false;
        // The note appears only when the window is shorter than the chosen span, as with FillWidth
        // and little data; the half-sample slack stops a window that rounds to the full span from
        // counting as short.
        if (large && note && window.Seconds + data.SampleSeconds / 2 < g.SpanSeconds)
            ShadowText(draw, new Vector2(min.X + S(4), max.Y - S(2) - textHeight),
                Palette.U(Palette.Body, 1f), SpanText(Math.Round(window.Seconds)) + " of data so far");

        if (large || showBar)
        {
            var span = WordButton("graph." + id + ".span", SpanText(g.SpanSeconds), WordSlot("59.9 min", "3599 s"),
                ref at, showBar, true, true, "How much time the graph shows. Click for choices; drag or scroll to change.");
            if (span.Clicked) OpenPopup("graph-span-" + id);
            // Scroll notches move the span as much as PageWalkLimit pixels of drag each.
            int pixels = span.Pixels + span.Notches * PageWalkLimit;
            if (pixels != 0)
            {
                // Dragging keeps the span between 10 seconds and an hour, and Shift is passed on
                // to Dragged as a modifier.
                g.SpanSeconds = (int)Dragged(g.SpanSeconds, pixels, Duration with { Step = 10, Growth = 0.03 },
                    10, 3600, GetIO().KeyShift);
                changed = true;
            }
        }
        // The tint, fill, smooth and style buttons show only on large graphs under the pointer,
        // and only with the GraphControlsOnHover setting on.
        if (Settings.GraphControlsOnHover && showBar && large)
        {
            if (WordButton("graph." + id + ".tint", "tint", WordSlot("tint"), ref at, showBar, g.LevelTint, false,
                    "Warmer colour in each quarter of the height. Click to turn on or off.").Clicked)
            { g.LevelTint = !g.LevelTint; changed = true; }
            if (WordButton("graph." + id + ".fill", "fill", WordSlot("fill"), ref at, showBar, g.FillWidth, false,
                    "Use the whole width while there is less data than the span. Click to turn on or off.").Clicked)
            { g.FillWidth = !g.FillWidth; changed = true; }
            var smooth = WordButton("graph." + id + ".smooth", g.SmoothSeconds == 0 ? "smooth off" : "smooth " + SpanText(g.SmoothSeconds),
                WordSlot("smooth off", "smooth 1.9 min", "smooth 119 s"), ref at, showBar, g.SmoothSeconds > 0, true,
                "Average each reading with the ones before it. Click for the next amount; drag or scroll to change.");
            if (smooth.Clicked)
            {
                // A click moves to the first preset above the current amount; past the largest
                // preset, FindIndex gives -1 and smoothing turns off.
                int index = Array.FindIndex(GraphSettings.Smoothings, x => x > g.SmoothSeconds);
                g.SmoothSeconds = index < 0 ? 0 : GraphSettings.Smoothings[index];
                changed = true;
            }
            // For smoothing, one scroll notch counts as three pixels of drag.
            int delta = smooth.Pixels + smooth.Notches * 3;
            if (delta != 0)
            {
                g.SmoothSeconds = (int)Dragged(g.SmoothSeconds, delta, Duration, 0, 120, GetIO().KeyShift);
                changed = true;
            }
            if (WordButton("graph." + id + ".style", g.Style.ToString().ToLowerInvariant(), WordSlot("bars", "line", "area"), ref at, showBar, true, false,
                    "Bars, a line or an area. Click for the next.").Clicked)
            { g.Style = (GraphStyle)(((int)g.Style + 1) % 3); changed = true; }
        }

        // Both popups use the body font; it is popped through ImGui after them.
        UiFonts.Push(UiFonts.Body);
        if (BeginPopup("graph-span-" + id))
        {
            changed |= SpanChoices(id, g);
            EndPopup();
        }
        if (BeginPopup("graph-menu-" + id))
        {
            TextDisabled("show as");
            foreach (GraphStyle style in Enum.GetValues<GraphStyle>())
                if (MenuChoice(style.ToString().ToLowerInvariant(), g.Style == style))
                {
                    g.Style = style;
                    changed = true;
                }
            Separator();
            TextDisabled("span");
            // The right-click menu repeats the span choices so the span can also be changed from
            // there.
            changed |= SpanChoices(id, g);
            Separator();
            TextDisabled("smoothing");
            double smooth = g.SmoothSeconds;
            if (ValueField("smooth-" + id, ref smooth, 0, 120, 0, Duration, S(110), "Each reading averaged with the ones before it, over this long."))
            { g.SmoothSeconds = (int)smooth; changed = true; }
            Separator();
            bool fill = g.FillWidth, tint = g.LevelTint;
            if (MenuToggle("Fill the width while data is short", ref fill, ""))
            { g.FillWidth = fill; changed = true; }
            if (MenuToggle("Tint by level", ref tint, ""))
            { g.LevelTint = tint; changed = true; }
            Separator();
            // Copying exports the window shown now, not the whole history.
            if (MenuItem("Copy values")) Copy(GraphText(data, window));
            EndPopup();
        }
        ImFonts.PopFont();
        if (changed)
        {
            // Settings are normalized before saving, so the saved layout holds the normalized
            // values.
            g.Normalize();
            SaveLayout();
        }
    }

    /// The common spans, then "any value"; true when the span changed.
    bool SpanChoices(string id, GraphSettings g)
    {
        bool changed = false;
        foreach (int seconds in GraphSettings.Spans)
            if (MenuChoice(SpanText(seconds), g.SpanSeconds == seconds))
            {
                g.SpanSeconds = seconds;
                changed = true;
            }
        double custom = g.SpanSeconds;
        // The typed or dragged value is bounded to 10 through 3600 seconds.
        if (ValueField("span-" + id, ref custom, 10, 3600, 300, Duration, S(110), "Any span from 10 seconds to an hour."))
        {
            g.SpanSeconds = (int)custom;
            changed = true;
        }
        return changed;
    }

    /// The shown window, for Copy values.
    static string GraphText(GraphData data, TimelineWindow window)
    {
        // The header row is "time" followed by each line's label, separated by tabs.
        var text = new System.Text.StringBuilder("time\t" + string.Join("\t", data.Labels) + "\n");
        int count = data.Lines.Length != 0 ? data.Lines[0].Length : 0;
        for (int i = Math.Max(0, count - window.Bins); i < count; i++)
        {
            // Row times count back from EndUtc, e.g. with 2 s samples the last row is stamped 2 s
            // before EndUtc, and are shown in local time.
            var local = data.EndUtc.AddSeconds(-(count - i) * data.SampleSeconds).ToLocalTime();
            text.Append(local.ToString("HH:mm:ss"));
            foreach (var line in data.Lines)
                text.Append('\t').Append(float.IsFinite(line[i])
                    ? line[i].ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "");
            text.Append('\n');
        }
        return text.ToString();
    }

    (int Column, bool Descending) HandSort(string list) =>
        handSorts.TryGetValue(list, out var sort) ? sort : (-1, false);

    /// A clickable column heading; its arrow marks the sorted column, and which way it points the
    /// way it goes.
    void SortTitle(string list, int column, string title, Vector2 at, bool right = false, bool numeric = false)
    {
        // (-1, false) from HandSort means the list is in its usual order.
        var (sorted, descending) = HandSort(list);
        var size = CalcTextSize(title);
        float gap = S(9);
        var start = GetCursorScreenPos();
        SetCursorScreenPos(right ? at - new Vector2(size.X + gap, 0) : at);
        PushID(list + "." + column);
        // The hit area covers the title plus a gap for the arrow; a right-aligned heading grows
        // leftwards from at.
        bool clicked = InvisibleButton("sort", new Vector2(size.X + gap, Math.Max(1, size.Y)));
        bool hovered = IsItemHovered();
        PopID();
        Record("sort." + list + "." + column);
        Tip(sorted != column
            ? "Click to sort by " + title + (numeric ? ", largest first" : "") + "; again to reverse, a third time for the usual order."
            : $"Sorted by {title}, {(descending ? "largest or last first" : "smallest or first first")}. Click to {(descending == numeric ? "reverse" : "return to the usual order")}.");

        // The cursor is put back, so the heading draws over the row without moving the layout.
        SetCursorScreenPos(start);
        var draw = GetWindowDrawList();
        var titleAt = right ? at - new Vector2(size.X, 0) : at;
        draw.AddText(titleAt, Palette.U(sorted == column || hovered ? Palette.Primary : Palette.Muted, 1f), title);
        if (sorted == column)
        {
            float x = right ? titleAt.X - gap / 2 : titleAt.X + size.X + gap / 2;
            float y = titleAt.Y + size.Y / 2;
            float t = S(2.5f);
            uint color = Palette.U(Palette.Primary, 1f);
            // The arrow points down when descending and up when ascending.
            if (descending)
                draw.AddTriangleFilled(new Vector2(x - t, y - t * 0.6f), new Vector2(x + t, y - t * 0.6f),
                    new Vector2(x, y + t * 0.8f), color);
            else
                draw.AddTriangleFilled(new Vector2(x - t, y + t * 0.6f), new Vector2(x + t, y + t * 0.6f),
                    new Vector2(x, y - t * 0.8f), color);
        }

        // Click cycle: a new column starts largest-first if numeric, smallest-first otherwise; the
        // second click reverses it; the third returns to the usual order. Example for a numeric
        // column: (c, true), then (c, false), then (-1, false).
        if (clicked) handSorts[list] =
            sorted != column ? (column, numeric) :
            descending == numeric ? (column, !descending) : (-1, false);
    }

    /// `rows` in the list's chosen sort by one of `keys`; nulls last, then compared by HandComparer,
    /// ties in their given order.
    IEnumerable<T> HandOrder<T>(string list, IEnumerable<T> rows, params Func<T, object>[] keys)
    {
        var (column, descending) = HandSort(list);
        // No sort or a column without a key returns the rows as given; the query is lazy, so keys
        // are read only when it is enumerated.
        if (column < 0 || column >= keys.Length) return rows;
        var key = keys[column];
        var ordered = rows.Select((row, index) => (row, index))
            .OrderBy(x => key(x.row) is null);
        // The original index breaks ties, so equal keys keep the order they came in.
        return (descending ? ordered.ThenByDescending(x => key(x.row), HandComparer) : ordered.ThenBy(x => key(x.row), HandComparer))
            .ThenBy(x => x.index)
            .Select(x => x.row);
    }

    /// `nodes` as a tree by `depth`, each node's children sorted by `key` and kept under their parent.
    internal static T[] SortSiblings<T>(T[] nodes, Func<T, int> depth, Func<T, object> key, bool descending)
    {
        // children maps each parent index to its children's indexes in input order, with -1 as the
        // root; the stack holds the chain of ancestors of the current node.
        var children = new Dictionary<int, List<int>>();
        var parents = new Stack<int>();
        for (int i = 0; i < nodes.Length; i++)
        {
            while (parents.Count > 0 && depth(nodes[parents.Peek()]) >= depth(nodes[i])) parents.Pop();
            int parent = parents.Count > 0 ? parents.Peek() : -1;
            if (!children.TryGetValue(parent, out var list)) children[parent] = list = new List<int>();
            list.Add(i);
            parents.Push(i);
        }
        var result = new List<T>(nodes.Length);
        // The result is built depth-first from the roots, so each subtree stays right after its
        // parent and every node appears exactly once.
        AddChildren(-1);
        return result.ToArray();

        void AddChildren(int parent)
        {
            if (!children.TryGetValue(parent, out var list)) return;
            // Only siblings are compared with each other; the recursion goes as deep as the tree.
            var ordered = descending
                ? list.OrderByDescending(i => key(nodes[i]), HandComparer)
                : list.OrderBy(i => key(nodes[i]), HandComparer);
            foreach (int i in ordered)
            {
                result.Add(nodes[i]);
                AddChildren(i);
            }
        }
    }
}
