/*
 * Draws a grid of clickable resource cards and a detail view for one resource. Each card shows a
 * name, a temperature, a summary line and a sparkline. The detail view has a large graph with a
 * readout, a row of small graphs that can be clicked to become the large one, a CPU view switch
 * with a per-processor grid, a memory composition bar, a fact grid and a "who" section. Most
 * drawing goes straight to the window draw list at absolute positions; then the cursor is reset
 * and a Dummy reserves the space. The timeCursor field is shared by the pointer readers.
 * SectionsHeight must add up exactly what DrawResource draws below the large graph.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Lays the cards out in rows of equal width. Each card is placed at an absolute position, and
    /// one Dummy then reserves the whole block. With no resources, per is 1, rows is 0 and nothing
    /// is reserved.
    /// </summary>
    void ResourceTiles(PanelState p, MachineSnapshot machine, MachineResource[] shown, MachineResource chosen)
    {
        float width = ImGui.GetContentRegionAvail().X, spacing = S(4), height = MathF.Round(ImGui.GetTextLineHeight() * 2 + S(20));
        // Counts cards of at least S(130) that fit, with the spacing counted once per gap. With
        // width 600, spacing 4 and a minimum of 130, (604)/(134) = 4.5 gives 4. The result is
        // clamped to 1..shown.Length, so a short list stretches its cards across the row.
        int per = Math.Max(1, Math.Min(shown.Length, (int)((width + spacing) / (S(130) + spacing))));
        // Splits what is left after per-1 gaps; 600 wide, 4 per row and spacing 4 gives (600-12)/4
        // = 147 each.
        float cellWidth = (width - spacing * (per - 1)) / per;
        Vector2 base0 = ImGui.GetCursorScreenPos();
        for (int i = 0; i < shown.Length; i++)
            ResourceCard(p, machine, chosen, shown[i], base0 + new Vector2((i % per) * (cellWidth + spacing), (i / per) * (height + spacing)), new Vector2(cellWidth, height));
        // Ceiling division: 5 cards at 4 per row is 2 rows.
        int rows = (shown.Length + per - 1) / per;
        // The cards moved the cursor around; going back to the origin lets the Dummy claim the
        // full block, so later widgets start below the last row.
        ImGui.SetCursorScreenPos(base0);
        ImGui.Dummy(new Vector2(width, rows * (height + spacing)));
    }

    /// <summary>
    /// Draws one card. An invisible button supplies the hit area and hover state. The fill, then
    /// the face, then the bevel are drawn in that order, so the bevel lies over the content.
    /// </summary>
    void ResourceCard(PanelState p, MachineSnapshot machine, MachineResource chosen, MachineResource r, Vector2 min, Vector2 size)
    {
        var d = ImGui.GetWindowDrawList();
        float textHeight = ImGui.GetTextLineHeight(), pad = S(6);
        Vector2 max = min + size;
        ImGui.SetCursorScreenPos(min);
        // Scopes the button's "card" ID by resource Id; without it every card would share one ID
        // and clicks would mix up.
        ImGui.PushID("resource" + r.Id);
        // Vector2.Max keeps the button at least 1×1, since ImGui does not accept a zero-size
        // invisible button.
        bool clicked = ImGui.InvisibleButton("card", Vector2.Max(Vector2.One, size));
        // Hover must be read straight after the button, while it is still ImGui's last item.
        bool hover = ImGui.IsItemHovered(), down = Pressed;
        ImGui.PopID();
        Record(ResourceRecord(machine, r));
        Tip(r.Model.Length > 0 ? r.Model : r.Name);
        if (clicked) Choose(p, r);
        bool sel = r == chosen;
        // Colour precedence: selected or pressed first, then hovered, then the plain raised fill.
        d.AddRectFilled(min, max, Palette.U(sel || down ? Palette.Selected : hover ? Palette.Hover : Palette.Raised));
        // The face is inset by 2 on each side so its text and plot stay clear of the bevel drawn
        // next.
        ResourceFace(p, machine, r, min + new Vector2(2, 2), max - new Vector2(2, 2), sel);
        Bevel.Draw(d, min, max, sel || down ? Relief.SoftSunken : Relief.Raised);
    }

    /// <summary>
    /// The face has two text lines at the top: the name with an optional temperature, then a
    /// summary. Below them, when there is room, the main graph fills the rest as a sparkline.
    /// </summary>
    void ResourceFace(PanelState p, MachineSnapshot machine, MachineResource r, Vector2 min, Vector2 max, bool on)
    {
        var d = ImGui.GetWindowDrawList();
        float textHeight = ImGui.GetTextLineHeight(), pad = S(5);
        MachineGraph? sparkline = MainGraph(p, r);
        float top = min.Y + S(2);
        // The plot begins under both text lines plus a small gap.
        Vector2 plotMin = new(min.X, top + textHeight * 2 + S(2));
        // The sparkline is skipped when the graph has no lines or leaves 4 or less in either
        // direction, so very small cards show text only.
        if (sparkline is { Lines.Length: > 0 } && max.X - plotMin.X > 4 && max.Y - plotMin.Y > 4)
        {
            ImGui.SetCursorScreenPos(plotMin);
            // Uses the same p.Graph("main", 300) settings as the large graph in DrawResource.
            DrawGraph("face-" + r.Id, p.Graph("main", 300),
                      DataOf(sparkline, r.Kind, machine.EndUtc),
                      max - plotMin, false, false, true, false);
        }
        // An empty string means no reading; its length alone decides whether room is kept for the
        // temperature.
        string temperature = r.Temperature is { } now
            ? MachineText(MachineUnit.Celsius, now) : "";
        float inner = max.X - min.X - pad * 2;
        // Room for the temperature plus an S(8) gap is taken from the name's width so the two
        // never overlap.
        float text = temperature.Length > 0
            ? ImGui.CalcTextSize(temperature).X + S(8) : 0;
        string head = Fit(r.Name, inner - text),
               foot = Fit(CardSummary(r, sparkline), inner);
        float x = min.X + pad;
        ShadowText(d, new Vector2(x, top), Palette.U(Palette.Primary), head);
        // The temperature follows the fitted name's actual width rather than the right edge. It
        // turns Warn when a threshold exists and the reading is at or above it.
        if (text > 0)
            ShadowText(d, new Vector2(x + ImGui.CalcTextSize(head).X + S(8), top),
                       Palette.U(r.TemperatureWarning is { } hot && r.Temperature >= hot
                           ? Palette.Warn : Palette.Body), temperature);
        ShadowText(d, new Vector2(x, top + textHeight), Palette.U(Palette.Body), foot);
    }

    // One band's curve viewed for one resource; the lines and their scale travel together.
    static GraphData DataOf(MachineGraph graph, MachineKind kind, DateTime end) =>
        new(Array.ConvertAll(graph.Lines, l => l.Values), Array.ConvertAll(graph.Lines, l => l.Label),
            graph.Max, graph.Unit, end, 1, Accent(kind), SecondAccent(kind));

    // The sample under the pointer, or null when the pointer is off the plot and the bands show Now.
    int? PointedSample(TimelineWindow window, int length)
    {
        // Accepts only a time inside the half-open window [StartUtc, EndUtc).
        if (timeCursor is not { } at || at < window.StartUtc || at >= window.EndUtc) return null;
        // Counts whole bins back from the newest sample. With length 120 and 1-second bins, a
        // cursor 2.5 s before the end floors to 2 and gives sample 117.
        int sample = length - 1 - (int)Math.Floor((window.EndUtc - at).TotalSeconds / window.BinSeconds);
        // A cursor further back than the line has samples gives a negative index, which is
        // reported as null.
        return sample >= 0 ? sample : null;
    }

    // The time under the pointer, or null when the pointer is off the plot. Past the span's end (a
    // resource shorter than the span) every reader falls back to Now, so the cursor does too.
    DateTime? CursorIn(MachineSnapshot machine) =>
        timeCursor is { } at && at < machine.EndUtc && at >= machine.EndUtc.AddSeconds(-machine.Seconds) ? at : null;

    /// <summary>
    /// Draws the detail view top to bottom: the CPU switch for CPU resources, then the large graph
    /// or the processor grid, then small graphs, then the optional sections. The large graph gets
    /// whatever height the later parts leave.
    /// </summary>
    void DrawResource(PanelState p, MachineResource r, MachineSnapshot machine)
    {
        var d = ImGui.GetWindowDrawList();
        float width = ImGui.GetContentRegionAvail().X, textHeight = ImGui.GetTextLineHeight();
        // Non-CPU resources get 0 without drawing the switch; a non-zero view means the processor
        // grid replaces the large graph.
        int cpuView = r.Kind == MachineKind.Cpu ? DrawCpuView(p, r.ProcessorUsage, width) : 0;
        MachineGraph? main = cpuView == 0 ? MainGraph(p, r) : r.Graphs.FirstOrDefault();
        GraphSettings main_settings = p.Graph("main", 300);
        GraphData focusData = cpuView == 0 && main is not null
            ? DataOf(main, r.Kind, machine.EndUtc) : default;
        // Without a focus graph the window is fixed at 120 one-second bins ending at
        // machine.EndUtc, matching the switch's "last 120 seconds" text.
        TimelineWindow window = cpuView == 0 && main is not null
            ? GraphWindow(main_settings, focusData) : new TimelineWindow(machine.EndUtc, 120, 1);
        // Without readings the grid is replaced by a waiting line. The per-core bank is only
        // selectable when CoreCount exists, so GetValueOrDefault's 0 is not reached from that
        // view.
        if (cpuView != 0 && r.ProcessorUsage is { } current)
            DrawCpuGrid(cpuView == 1 ? current.Logical : current.Cores,
                        cpuView == 1 ? current.LogicalCount : current.CoreCount.GetValueOrDefault(), window, width);
        else if (cpuView != 0)
            TextDisabled("Waiting for processor readings…");

        // Model time under the pointer, as a sample of the focus graph. Raw view plots bin 0
        // left, so index 0 is its oldest; off the plot it is null and the readers show Now.
        int? pointed = PointedSample(window, main?.Lines.FirstOrDefault()?.Values.Length ?? 0);
        // A card with no graph far enough back to cover timeCursor reads Now, like off the plot.
        DateTime? pointedAt = pointed is { } ? timeCursor : null;
        // Small tiles are every graph except the main one, matched by reference, and only when the
        // "graphs" section is shown.
        MachineGraph[] small = Shows(p, "graphs")
            ? r.Graphs.Where(g => !ReferenceEquals(g, main)).ToArray() : [];
        float small_height = SmallGraphHeight;
        if (cpuView == 0 && main is { Lines.Length: > 0 })
        {
            // Height is what remains after the sections and a gap, but never under S(150); with
            // tall sections the content then grows past the window.
            float sections = SectionsHeight(p, r, small, width);
            float height = MathF.Round(Math.Max(S(150), ImGui.GetContentRegionAvail().Y - sections - S(4)));
            // The origin is captured before DrawGraph moves the cursor, so the readout can be
            // overlaid on the graph's lower left.
            Vector2 origin = ImGui.GetCursorScreenPos();
            DrawGraph("performance", main_settings, focusData, new Vector2(width, height),
                      true, true, false, true);
            GraphReadout(r, main, pointed, pointedAt, window, main_settings, machine, origin, new Vector2(width, height));
            ImGui.Dummy(new Vector2(1, S(2)));
        }

        if (small.Length > 0)
        {
            // In grid mode the pointer index was computed against the 120-second window. For the
            // small tiles it is recomputed over machine.Seconds one-second samples. With 300
            // seconds and a cursor 10 s back, that gives 289.
            if (cpuView != 0 && pointedAt is not null)
                pointed = PointedSample(new TimelineWindow(machine.EndUtc, machine.Seconds, 1), machine.Seconds);
            // Tiles are at least S(170) wide and there are at most as many per row as tiles;
            // SectionsHeight repeats this formula and the two must stay equal.
            int per = Math.Max(1, Math.Min(small.Length, (int)(width / S(170))));
            float cellWidth = (width - S(6) * (per - 1)) / per;
            for (int i = 0; i < small.Length; i++)
            {
                // SameLine joins every tile except the first of a row, so ImGui starts a new row
                // after each per tiles.
                if (i % per != 0) ImGui.SameLine(0, S(6));
                MachineGraph g = small[i];
                MachineGraph focused = g;
                Vector2 small_graph_min = ImGui.GetCursorScreenPos();
                DrawGraph("small" + i, p.Graph("small", 300), DataOf(g, r.Kind, machine.EndUtc),
                          new Vector2(cellWidth, small_height), false, true, true, true, () =>
                    {
                        // Leaves grid mode first, because in grid mode no large graph is drawn to
                        // receive the choice.
                        if (cpuView != 0) p.CpuView = 0;
                        ChooseMain(p, r, focused);
                    });
                Record($"performance.graph.{i}"); Tip($"Click to show {focused.Title} as the large graph. The large one joins these; click it here to bring it back.");

                // Each line contributes its label, when there are several, and its value. The
                // value is the finite sample under the pointer, or Current when the pointer is off
                // the plot. On the plot but past the line's length, or at a non-finite value, the
                // value is null rather than Current, so past and present readings are never mixed.
                string live = string.Join(" · ", g.Lines.Select(l =>
                    (g.Lines.Length > 1 ? l.Label + " " : "") +
                    // The finite value under the pointer; Now when the pointer is off the plot.
                    MachineText(g.Unit, pointed is { } q && q < l.Values.Length && float.IsFinite(l.Values[q])
                                ? l.Values[q] : (pointed is null ? l.Current : null))));
                // Text sits on the tile's bottom edge: bottom minus S(3) minus one line.
                float labelX = small_graph_min.X + S(5), textY = small_graph_min.Y + small_height - S(3) - textHeight;
                // The title is capped at 45% of the cell so the values keep the rest.
                string title = Fit(g.Title, cellWidth * 0.45f);
                ShadowText(d, new Vector2(labelX, textY), Palette.U(Palette.Body), title);
                labelX += ImGui.CalcTextSize(title).X + S(6);
                // Watched colour marks values read at the pointer's time rather than now.
                ShadowText(d, new Vector2(labelX, textY),
                    Palette.U(pointed is { } ? Palette.Watched : Palette.Primary),
                    Fit(live, small_graph_min.X + cellWidth - S(5) - labelX));
            }
        }

        // Same order and conditions as SectionsHeight; a change here needs the matching change
        // there.
        if (Shows(p, "composition") && r.Parts is { Length: > 0 } parts) PartsBar(parts, width);
        if (Shows(p, "numbers")) FactGrid(r.Facts, width);
        if (Shows(p, "who")) WhoUsedIt(r, pointedAt, false);
    }

    // Height of one small graph tile: its curve plus one line for the name and the live values.
    float SmallGraphHeight => MathF.Round(S(40) + ImGui.GetTextLineHeight());

    // Height of everything shown below the large graph, so the large graph takes the rest.
    float SectionsHeight(PanelState p, MachineResource r, MachineGraph[] small, float width)
    {
        // Each section's term includes ImGui item spacing for the items it submits.
        float textHeight = ImGui.GetTextLineHeight(), spacing = ImGui.GetStyle().ItemSpacing.Y, height = 0;
        if (small.Length > 0)
        {
            int per = Math.Max(1, Math.Min(small.Length, (int)(width / S(170))));
            // Integer row count times the tile height plus spacing; 5 tiles at 3 per row is 2
            // rows.
            height += (small.Length + per - 1) / per * (SmallGraphHeight + spacing);
        }
        if (Shows(p, "composition") && r.Parts is { Length: > 0 })
            height += textHeight * 2 + S(17) + spacing * 3;
        if (Shows(p, "numbers") && r.Facts.Length > 0)
        {
            // Uses FactGrid's column count and row height; empty facts add nothing, since FactGrid
            // returns early for them.
            int per = Math.Max(1, (int)(width / S(150)));
            height += (r.Facts.Length + per - 1) / per * (textHeight * 2 + S(6)) + spacing * 2;
        }
        if (Shows(p, "who"))
            height += textHeight + S(8) + spacing * 3 + 8 * (textHeight + S(2) + spacing);
        return height;
    }

    // The large graph's heading over its lower left: the name and the values, then the time line.
    void GraphReadout(MachineResource r, MachineGraph main, int? pointed, DateTime? pointedAt, TimelineWindow window, GraphSettings g,
                      MachineSnapshot machine, Vector2 graphMin, Vector2 graphSize)
    {
        // Builds the value line and the time line. The title and values are drawn in two fonts on
        // one shared baseline, with the time line beneath them, all inside the graph's lower left.
        var d = ImGui.GetWindowDrawList();
        float textHeight = ImGui.GetTextLineHeight(), padding = S(6);
        string values = string.Join("  ", main.Lines.Select(l =>
            // The track's finite value under the pointer; Now when the pointer is off the plot.
            (main.Lines.Length > 1 ? l.Label + " " : "") +
            MachineText(main.Unit, pointed is { } q && q < l.Values.Length && float.IsFinite(l.Values[q])
                        ? l.Values[q] : (pointed is null ? l.Current : null))));
        // The time line is the distance back from the snapshot's end, or "now" off the plot.
        string timing = pointedAt is { } at ? Ago((machine.EndUtc - at).TotalSeconds) : "now";
        // Byte graphs with a known maximum prefix that scale, as in "of 16 GB · now".
        if (main.Max is { } peak && main.Unit == MachineUnit.Bytes)
            timing = $"of {MachineText(main.Unit, peak)} · {timing}";
        // While less data than the span has arrived, say how much there is.
        if (window.Seconds + 0.5 < g.SpanSeconds)
            timing += $" · {SpanText(Math.Round(window.Seconds))} of data so far";
        // The readout spans 70% of the graph but never less than S(120).
        float width = Math.Max(S(120), graphSize.X * 0.7f);
        ImFontPtr stringFont = UiFonts.Or(UiFonts.Strong), valueFont = UiFonts.Or(UiFonts.Value);
        // The first graph is titled with the resource's name; any other graph promoted to main
        // keeps its own title.
        string title = Fit(ReferenceEquals(main, r.Graphs.FirstOrDefault()) ? r.Name : main.Title, width * 0.45f);
        // Measured with the strong font at its own size, since it differs from the current font.
        float titleWidth = stringFont.CalcTextSizeA(stringFont.FontSize, float.MaxValue, 0, title).X;
        string values_fit = Fit(values, width - titleWidth - S(8));
        float lineHeight = Math.Max(stringFont.FontSize, valueFont.FontSize);
        float left = graphMin.X + padding, y = graphMin.Y + graphSize.Y - padding - textHeight - lineHeight;
        // When the graph is too short to hold the readout beneath a top margin, nothing is drawn.
        if (y < graphMin.Y + textHeight + S(6)) return;
        // Both texts share the larger ascent as baseline, and each is raised by its own ascent so
        // glyphs of different sizes line up.
        float baseline = y + Math.Max(stringFont.Ascent, valueFont.Ascent);
        ShadowText(d, stringFont, stringFont.FontSize, new Vector2(left, baseline - stringFont.Ascent),
            Palette.U(Palette.Primary), title);
        ShadowText(d, valueFont, valueFont.FontSize, new Vector2(left + titleWidth + S(8), baseline - valueFont.Ascent),
            Palette.U(Palette.Primary), values_fit);
        ShadowText(d, new Vector2(left, y + lineHeight), Palette.U(pointedAt is { } ? Palette.Watched : Palette.Body),
            Fit(timing, width));
    }

    /// <summary>
    /// Under 1 s reads "now". Under a minute it shows rounded seconds, so 42.6 gives "43 s ago".
    /// Otherwise it shows whole minutes and two-digit seconds, so 125.7 gives "2 min 05 s ago".
    /// </summary>
    static string Ago(double seconds) => seconds < 1 ? "now" :
        seconds < 60 ? $"{seconds:0} s ago" : $"{(int)(seconds / 60)} min {(int)seconds % 60:00} s ago";

    // The first of {1,2,5,10}×10ⁿ at or above `peak`, so a usage reading never draws past the chart top.
    internal static double Ceiling(double peak)
    {
        // The power of ten at or below peak. For 37, log10 is about 1.57, which floors to 1 and
        // gives 10. Then 10 and 20 fall short and 50 is returned. For a peak of 0, power becomes 0
        // and 0 is returned.
        double power = Math.Pow(10, Math.Floor(Math.Log10(peak)));
        foreach (int half in new[] { 1, 2, 5, 10 }) if (half * power >= peak) return half * power;
        return 10 * power;
    }

    // The CPU view switch; returns the bank drawn (0 across, 1 per logical processor, 2 per
    // physical core).
    int DrawCpuView(PanelState p, CpuUsage? cpu, float width)
    {
        bool cores = cpu?.CoreCount is not null;
        // A saved view is kept only if still valid: 1 always, and 2 only with core topology.
        // Anything else falls back to 0.
        int view = p.CpuView == 1 || (p.CpuView == 2 && cores) ? p.CpuView : 0;
        // When Field returns true, the menu popup is opened under the ID that BeginPopup checks
        // below.
        if (Field("cpu-view", "CPU · " + CpuViewNames[view], Math.Min(width, S(245)), null, null,
                  "Choose how this panel shows CPU utilization. Processor graphs cover the last 120 seconds.",
                  "performance.cpu-view"))
            ImGui.OpenPopup("cpu-view-menu");
        if (ImGui.BeginPopup("cpu-view-menu"))
        {
            for (int i = 0; i < CpuViewNames.Length; i++)
            {
                bool available = i != 2 || cores;
                // A choice updates both the stored and the local view, so this frame's return
                // value already reflects it, and then calls SaveLayout.
                if (MenuChoice(available ? CpuViewNames[i] : "Each core (topology unavailable)", view == i, available))
                    { p.CpuView = view = i; SaveLayout(); }
                Record($"performance.cpu-view.{i}");
            }
            // Only reached when BeginPopup returned true, as ImGui requires.
            EndPopup();
        }
        return view;
    }

    // Every retained processor at once; McpPathLimit caps how many are drawn, and the sentence
    // tells the user when the machine has more.
    internal static (int Drawn, int PerRow, string? Sentence) CpuGridLayout(
        int total, int available, float width, float minCell, float gap)
    {
        // The count drawn is capped by McpPathLimit.
        int drawn = Math.Min(available, McpPathLimit);
        // Counts the cells that fit, with gaps counted once each, clamped to 1..drawn. At width
        // 500, gap 4 and a 80 minimum, 504/84 gives 6; with only 4 drawn, 4 are used per row.
        int per = Math.Clamp((int)((width + gap) / (minCell + gap)), 1, Math.Max(1, drawn));
        // The sentence also appears when fewer readings arrived than the machine's total.
        return (drawn, per, drawn < total ? $"first {drawn} of {total}" : null);
    }

    void DrawCpuGrid(CpuReading[] readings, int total, TimelineWindow window, float width)
    {
        // The early return also protects the readings[...-1] index below from an empty array.
        if (readings.Length == 0) { TextDisabled("Waiting for processor readings…"); return; }
        float gap = S(4), text = S(3);
        // The minimum cell width fits the last drawn label, "100%" and three pads, and is never
        // under S(80).
        float minCell = Math.Max(S(80), ImGui.CalcTextSize(readings[Math.Min(readings.Length, McpPathLimit) - 1].Label).X +
                                         ImGui.CalcTextSize("100%").X + text * 3);
        var (drawn, per, sentence) = CpuGridLayout(total, readings.Length, width, minCell, gap);
        if (sentence is not null) TextDisabled(sentence);
        var d = ImGui.GetWindowDrawList();
        float cell = (width - gap * (per - 1)) / per, header = ImGui.GetTextLineHeight() + S(4);
        float height = header + S(40);
        Vector4 color = Accent(MachineKind.Cpu);
        int group = -1, column = 0;
        for (int i = 0; i < drawn; i++)
        {
            var reading = readings[i];
            // Group headings appear only when the cap is exceeded. Resetting column makes each
            // group start a fresh row.
            if (total > McpPathLimit && reading.Group != group)
            {
                group = reading.Group; TextDisabled($"Processor group {group}"); column = 0;
            }
            if (column++ % per != 0) ImGui.SameLine(0, gap);
            Vector2 min = ImGui.GetCursorScreenPos();
            ImGui.PushID(i);
            // The button reserves the cell and provides hover; it is submitted before the
            // visibility test so off-screen cells still take up layout space.
            ImGui.InvisibleButton("cpu-graph", new Vector2(Math.Max(1, cell), height));
            ImGui.PopID();
            if (!ImGui.IsItemVisible()) continue;
            Vector2 plotMin = min + new Vector2(0, header), plotMax = min + new Vector2(cell, height);
            var mouse = ImGui.GetMousePos();
            // Only the plot area below the header sets the pointer time.
            if (ImGui.IsItemHovered() && mouse.Y >= plotMin.Y)
                PointTime(window, min.X, cell, mouse.X);
            d.AddRectFilled(plotMin, plotMax, Palette.U(Palette.Plot));
            // A line needs at least two points. The x step spreads them over cell-3, so a 103-wide
            // cell with 120 samples steps 100/119, about 0.84 each, on a 0–100 scale.
            if (reading.History is { Length: > 1 } history)
                Line(d, history, plotMin + Vector2.One, S(40) - 2, 100, color, false, Math.Max(0, cell - 3) / (history.Length - 1));
            DrawTimeCursor(d, window, plotMin.X, cell, plotMin.Y, plotMax.Y);
            Bevel.Draw(d, plotMin, plotMax, Relief.SoftSunken);
            string value = MachineText(MachineUnit.Percent, reading.Percent);
            // The value is right-aligned, and the label is fitted to the space left of it.
            float valueLeft = plotMax.X - text - ImGui.CalcTextSize(value).X;
            d.AddText(min + new Vector2(text, S(1)), Palette.U(Palette.Body), Fit(reading.Label, valueLeft - min.X - text * 2));
            d.AddText(new Vector2(valueLeft, min.Y + S(1)), Palette.U(Palette.Primary), value);
        }
    }

    void PartsBar(MachinePart[] parts, float width)
    {
        ImGui.Spacing(); TextColored(Palette.Muted, "Memory composition");
        var d = ImGui.GetWindowDrawList();
        Vector2 min = ImGui.GetCursorScreenPos();
        float height = MathF.Round(S(14));
        // Clamping to 1 avoids dividing by zero when every part has 0 bytes.
        long total = Math.Max(1, parts.Sum(x => x.Bytes));
        Vector4[] colors = [Palette.Renamed, Palette.Write, Palette.Steel[3], Palette.Track];
        float x0 = min.X;
        for (int i = 0; i < parts.Length; i++)
        {
            // Width is proportional to bytes; 2 GB of 8 GB across 400 gives 100.
            float segment = width * parts[i].Bytes / total;
            ImGui.SetCursorScreenPos(new Vector2(x0, min.Y));
            // One invisible button per segment carries that part's tooltip, and is at least 1
            // wide.
            ImGui.InvisibleButton("part" + i, new Vector2(Math.Max(1, segment), height));
            Tip($"{parts[i].Label}: {Bytes(parts[i].Bytes)}\n{parts[i].Tip}");
            // Colours cycle through the four entries by index; the legend uses the same index so
            // swatches match.
            d.AddRectFilled(new Vector2(x0, min.Y), new Vector2(x0 + segment, min.Y + height), Palette.U(colors[i % colors.Length]));
            x0 += segment;
        }
        Bevel.Draw(d, min, min + new Vector2(width, height), Relief.SoftSunken);
        // The legend sits one S(3) gap below the bar.
        ImGui.SetCursorScreenPos(new Vector2(min.X, min.Y + height + S(3)));
        float sx = min.X, textHeight = ImGui.GetTextLineHeight(), sy = ImGui.GetCursorScreenPos().Y;
        for (int i = 0; i < parts.Length; i++)
        {
            string label = $"{parts[i].Label} {Bytes(parts[i].Bytes)}";
            d.AddRectFilled(new Vector2(sx, sy + textHeight * 0.25f), new Vector2(sx + S(8), sy + textHeight * 0.75f), Palette.U(colors[i % colors.Length]));
            d.AddText(new Vector2(sx + S(11), sy), Palette.U(Palette.Muted), label);
            // Each legend entry advances by its label width plus room for the swatch and a gap;
            // the entries run on one line without wrapping.
            sx += ImGui.CalcTextSize(label).X + S(22);
        }
        ImGui.Dummy(new Vector2(width, textHeight + S(2)));
    }

    void FactGrid(MachineFact[] facts, float width)
    {
        // Returns before Spacing, so an empty list takes no height, matching SectionsHeight.
        if (facts.Length == 0) return;
        ImGui.Spacing(); var d = ImGui.GetWindowDrawList();
        float textHeight = ImGui.GetTextLineHeight();
        // Columns are at least S(150) wide, and cell spreads the whole width evenly across them.
        int per = Math.Max(1, (int)(width / S(150)));
        float cell = width / per, rowHeight = textHeight * 2 + S(6);
        Vector2 min = ImGui.GetCursorScreenPos();
        for (int i = 0; i < facts.Length; i++)
        {
            var fact = facts[i];
            Vector2 at = min + new Vector2((i % per) * cell, (i / per) * rowHeight);
            ImGui.SetCursorScreenPos(at);
            ImGui.InvisibleButton("fact" + i, new Vector2(Math.Max(1, cell - S(4)), rowHeight - S(2)));
            string full = FactText(fact);
            string valueText = Fit(full, cell - S(8));
            // When the value was truncated, the tooltip shows the full text followed by any tip;
            // otherwise it shows the tip alone.
            string detail = valueText != full ? full + (fact.Tip.Length > 0 ? "\n" + fact.Tip : "") : fact.Tip;
            if (detail.Length > 0) Tip(detail);
            d.AddText(at, Palette.U(Palette.Muted), Fit(fact.Label, cell - S(8)));
            // A bare "—" value is drawn faint.
            d.AddText(at + new Vector2(0, textHeight), Palette.U(full == "—" ? Palette.Faint : Palette.Primary), valueText);
        }
        // Returns to the grid's origin so the Dummy reserves every row, keeping later widgets
        // below it.
        ImGui.SetCursorScreenPos(min);
        ImGui.Dummy(new Vector2(width, ((facts.Length + per - 1) / per) * rowHeight));
    }
}
