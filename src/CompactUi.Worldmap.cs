using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

/// <summary>
/// The world map panel. It paints country outlines, shades each country by the connections
/// to it, and draws a line from this PC's country to every other country it talks to.
/// </summary>
public sealed partial class CompactUi
{
    /// <summary>
    /// Counts the current connections by country under this panel's filter, leaving its country
    /// clauses out so the map keeps every country; the same snapshot and filter reuse the last count.
    /// </summary>
    WorldTally TallyWorld(SpectateTarget? app, FilterQuery filter)
    {
        var network = session.NetworkSnapshot;
        // Country clauses are dropped so every country stays lit while one is picked alone; the
        // picked one is shown by dimming the others instead.
        var kept = filter with { Clauses = filter.Clauses.Where(c => c.Field != FilterField.Country).ToArray(), Domain = FilterDomain.All };
        var family = app is null || WatchFor(app) is null ? null : FamilyKeys(app);
        // The cache key joins the app, its family and the filter without its country clauses, so a
        // change to any of these makes a fresh count.
        string key = (app is null ? "" : app.Kind + ":" + app.Identity + ":" + FamilySignature(family)) + "|" + FilterKey(kept);
        // Reuses the last tally only while the snapshot revision and key match and the place data
        // is loaded. While IpPlaces is still loading, it recounts every frame.
        if (worldTally is not null && worldTallyRevision == network.Revision && worldTallyFor == key && IpPlaces.Shared is not null)
            return worldTally;
        // The free-text part of the filter is left out of matching here, though it is still part
        // of the cache key.
        var conditions = kept with { Text = "" };
        var flows = network.Flows.Where(f => LiveFlowShown(f, app, family, conditions, conditions)).ToArray();
        int local = 0, unknown = 0;
        var byCountry = new Dictionary<string, List<NetworkFlow>>(StringComparer.Ordinal);
        foreach (var flow in flows)
        {
            // Local places are counted first and never reach a country, even if they carry a
            // country code.
            if (flow.Place?.IsLocal == true)
            {
                local++;
                continue;
            }
            if (flow.Place is { Country.Length: > 0 } place)
            {
                if (!byCountry.TryGetValue(place.Country, out var list))
                    byCountry[place.Country] = list = new List<NetworkFlow>();
                list.Add(flow);
                continue;
            }
            // Flows with no place, or with an empty country, fall through to unknown.
            unknown++;
        }
        var countries = byCountry.ToDictionary(pair => pair.Key, pair => ToWorldPlace(pair, network), StringComparer.Ordinal);
        // Max stays 0 when no country was counted. The shading and the legend read 0 as "nothing
        // to shade".
        worldTally = new WorldTally(countries, local, unknown, flows.Length, countries.Count == 0 ? 0 : countries.Values.Max(c => c.Connections));
        worldTallyRevision = network.Revision;
        worldTallyFor = key;
        return worldTally;
    }

    void DrawWorldPanel(WorkspaceTab tab, PanelState p)
    {
        WorldShapes.LoadShared();
        IpPlaces.LoadShared();
        var shapes = WorldShapes.Shared;
        if (shapes is null)
        {
            TextDisabled(WorldShapes.LoadError ?? "Loading the world map…");
            return;
        }
        bool on = session.NetworkSnapshot.Enabled;
        bool today = p.LongSpan;
        var places = session.Places;
        // With monitoring off and the today view not chosen, an empty tally leaves every country
        // plain land.
        var tally = today ? TodayTally(places) : on ? TallyWorld(PanelInputs.AppOf(tab, p), FilterOf(p)) : new WorldTally(new Dictionary<string, WorldPlace>(), 0, 0, 0, 0);

        // What the picture says, for anyone who cannot see it, with the same list controls as a
        // table panel underneath.
        OfferTable(p, today ? ["Country", "Code", "Addresses today", "Programs"]
            : ["Country", "Code", "Connections", "Programs", "Networks", "Received (bytes/s)", "Sent (bytes/s)"], () =>
        {
            if (today)
                return places.Today.Select(d => new object[] { WorldShapes.Shared?.CountryName(d.Country) ?? d.Country,
                    d.Country.Length == 0 ? "-" : d.Country, d.Addresses, string.Join(", ", d.Programs.Take(8)) });
            return tally.Countries.Values.OrderByDescending(c => c.Connections).Select(c => new object[]
            {
                WorldShapes.Shared?.CountryName(c.Country) ?? (c.Country.Length == 0 ? "Unknown place" : c.Country),
                c.Country.Length == 0 ? "-" : c.Country, c.Connections,
                string.Join(", ", c.Programs.Where(x => x.Count > 1).Select(x => $"{x.Program} ×{x.Count}")
                    .Concat(c.Programs.Where(x => x.Count == 1).Select(x => x.Program)).Take(8)),
                string.Join(", ", c.Owners.Select(x => x.Count > 1 ? $"{x.Owner} ×{x.Count}" : x.Owner).Take(8)),
                c.RatesValid ? c.Receive : 0d, c.RatesValid ? c.Send : 0d });
        });

        var view = WorldOf(p);
        if (!view.Placed)
        {
            view.Center = (shapes.Min + shapes.Max) / 2f;
            view.Placed = true;
        }
        var io = ImGui.GetIO();
        float line = ImGui.GetTextLineHeight();
        var origin = ImGui.GetCursorScreenPos();
        var avail = ImGui.GetContentRegionAvail();
        var canvas = new Vector2(MathF.Max(1f, avail.X), MathF.Max(S(60f), avail.Y - line - S(8f)));
        bool pressed = ImGui.InvisibleButton("world", canvas, ImGuiButtonFlags.MouseButtonLeft | ImGuiButtonFlags.MouseButtonRight);
        // A press only counts as a click when the mouse moved under 4 scaled pixels, so a pan does
        // not toggle the filter.
        bool clicked = io.MouseDragMaxDistanceSqr[0] < S(4f) * S(4f);
        bool hovered = ImGui.IsItemHovered(), dragging = ImGui.IsItemActive();
        Record("world.canvas." + p.Id);

        var span = shapes.Max - shapes.Min;
        // Fits the map's bounds to the smaller of the two canvas ratios, with 4% of margin.
        float fit = MathF.Min(canvas.X / span.X, canvas.Y / span.Y) * 0.96f;
        var mid = origin + canvas / 2f;
        float scale = fit * view.Zoom;
        // Map points to the screen and back, with the placement of this frame.
        Vector2 Screen(Vector2 w) => WorldToScreen(view, mid, scale, w);
        Vector2 Back(Vector2 s) => ScreenToWorld(view, mid, scale, s);

        if (dragging && ImGui.IsMouseDragging(ImGuiMouseButton.Left, 2f))
            view.Center -= new Vector2(io.MouseDelta.X, -io.MouseDelta.Y) / scale;
        if (hovered && io.MouseWheel != 0f)
        {
            // Keeps the map point under the cursor fixed while zooming. It is read back before and
            // after the scale changes, and Center moves by the difference.
            var before = Back(io.MousePos);
            // Zoom stays between 1x and 16x. At 1.25 in and 0.8 out, two steps return exactly to
            // the same zoom.
            view.Zoom = Math.Clamp(view.Zoom * (io.MouseWheel > 0f ? 1.25f : 0.8f), 1f, 16f);
            scale = fit * view.Zoom;
            view.Center += before - Back(io.MousePos);
        }
        if (hovered && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
        {
            view.Center = (shapes.Min + shapes.Max) / 2f;
            view.Zoom = 1f;
            scale = fit;
        }
        // The center stays within the map's bounds, so panning can never lose the map entirely.
        view.Center = Vector2.Clamp(view.Center, shapes.Min, shapes.Max);

        // Stored for WorldPointOf, which answers from the last frame's placement.
        view.Mid = mid;
        view.Scale = scale;

        var draw = ImGui.GetWindowDrawList();
        draw.PushClipRect(origin, origin + canvas, true);
        draw.AddRectFilled(origin, origin + canvas, Palette.U(WorldSea));

        // No hover while dragging, so a pan shows no tooltip and no hand cursor.
        var hover = hovered && !ImGui.IsMouseDragging(ImGuiMouseButton.Left, 2f) ? shapes.At(Back(io.MousePos)) : null;
        string? highlight = WorldFilterCountry(p);
        foreach (var co in shapes.Countries)
        {
            // Every triangle of a country in one color, dimmed toward the sea when the filter
            // keeps another country alone.
            var fill = WorldFill(tally, co.Code);
            if (highlight != null && co.Code != highlight)
                fill = Vector4.Lerp(fill, WorldSea, 0.55f);
            FillTriangles(draw, co.Points, co.Triangles, Screen, Palette.U(fill));
        }
        // Borders go on top: one hairline around every ring, with the quiet border color unless
        // hovering or showing only a country.
        uint border = Palette.U(WorldBorder);
        float borderWidth = MathF.Max(1f, S(0.8f));
        foreach (var co in shapes.Countries)
            DrawRings(draw, co, Screen, co == hover || (co.Code == highlight && highlight != null) ? Palette.U(Palette.Primary) : border, co == hover ? MathF.Max(1.5f, S(1.5f)) : borderWidth);

        // This PC's own country, with every other country this machine talked to a line into it.
        // A line is bolder with how many connections reach that country, so the busiest route is
        // the strongest.
        if (places.Home.Length == 2)
        {
            var source = shapes.Countries.FirstOrDefault(c => c.Code == places.Home);
            if (source is not null)
            {
                var from = Screen(source.Inside);
                double seconds = ImGui.GetTime();
                // The least busy lines draw first, so the busiest ones end up on top.
                foreach (var place in tally.Countries.Values.OrderBy(c => c.Connections))
                {
                    if (place.Country == source.Code)
                        continue;
                    var destination = shapes.Countries.FirstOrDefault(c => c.Code == place.Country);
                    if (destination is null)
                        continue;
                    var to = Screen(destination.Inside);
                    // Log scale from 0 to 1. For example, with Max 100, 1 connection gives log 2 /
                    // log 101, about 0.15, and 100 connections give 1. When Max is 1 or less,
                    // every line gets full weight.
                    float weight = tally.Max <= 1 ? 1f : (float)(Math.Log(1 + place.Connections) / Math.Log(1 + tally.Max));
                    bool elsewhere = highlight != null && place.Country != highlight;
                    // The control point rises above the midpoint by 22% of the line's length, so
                    // each line bends upward.
                    var control = (from + to) / 2f - new Vector2(0f, Vector2.Distance(from, to) * 0.22f);
                    draw.AddBezierQuadratic(from, control, to, Palette.U(Palette.Network, elsewhere ? 0.08f : 0.25f + 0.55f * weight), MathF.Max(1f, S(0.8f + 1.4f * weight)));
                    // A light travelling a line while traffic flows on it.
                    if (!today && !elsewhere && place.RatesValid && place.Receive + place.Send > 0)
                    {
                        // Its phase follows the clock and the country, so each line has a light of its own.
                        float phase = (float)(((seconds * 0.5) + (Math.Abs(place.Country.GetHashCode() % 97) / 97d)) % 1d);
                        // Asks for continuous redraws while any light is moving.
                        Animated = true;
                        draw.AddCircleFilled(Bezier(from, control, to, phase), MathF.Max(1.5f, S(2f)), Palette.U(Palette.Primary, 0.9f));
                    }
                }
                draw.AddCircleFilled(from, MathF.Max(2f, S(3f)), Palette.U(Palette.Primary));
                draw.AddCircle(from, MathF.Max(4f, S(5.5f)), Palette.U(Palette.Primary, 0.6f), 0, MathF.Max(1f, S(1f)));
            }
        }

        // The clip is popped before the bevel and the paused notice, which sit over the canvas
        // edge.
        draw.PopClipRect();
        Bevel.Draw(draw, origin, origin + canvas, Relief.Sunken);
        if (!on)
        {
            string msg = "Network monitoring is paused: resume it in the Monitoring menu to see where connections go.";
            var at = origin + new Vector2(S(8f), S(6f));
            draw.AddRectFilled(at - new Vector2(S(4f), S(2f)), at + ImGui.CalcTextSize(msg) + new Vector2(S(4f), S(2f)), Palette.U(Palette.Raised));
            draw.AddText(at, Palette.U(Palette.Warn), msg);
        }
        if (hover is not null)
        {
            ImGui.SetMouseCursor(ImGuiMouseCursor.Hand);
            string name = hover.Code.Length > 0 ? IpPlaces.CountryName(hover.Code) : hover.Name;
            string country = hover.Code == places.Home && places.Home.Length == 2 ? "\nYour country, from Windows' region setting." : "";
            if (today && tally.Countries.TryGetValue(hover.Code, out var day))
            {
                WorldTip($"{name} · today: {day.Connections:N0} address{(day.Connections == 1 ? "" : "es")}\n"
                    + $"Programs: {string.Join(", ", day.Programs.Select(x => x.Program))}"
                    + "\n" + (highlight == hover.Code ? "Click to show every country again." : "Click to keep only this country in this panel's filter (Lists can follow it).")
                    + country);
            }
            else if (!today && tally.Countries.TryGetValue(hover.Code, out var place))
            {
                string programs = string.Join(", ", place.Programs.Select(x => x.Count > 1 ? $"{x.Program} ×{x.Count}" : x.Program));
                string networks = string.Join(", ", place.Owners.Select(x => x.Count > 1 ? $"{x.Owner} ×{x.Count}" : x.Owner));
                WorldTip($"{name} · {place.Connections:N0} connection{(place.Connections == 1 ? "" : "s")}"
                    + (place.RatesValid ? $" · in {Bytes(place.Receive)}/s, out {Bytes(place.Send)}/s" : "")
                    + $"\nPrograms: {programs}" + (networks.Length > 0 ? "\nNetworks: " + networks : "")
                    + "\n" + (highlight == hover.Code ? "Click to show every country again." : "Click to keep only this country in this panel's filter (Lists can follow it).")
                    + "\nWhere addresses are registered, not where servers stand." + country);
            }
            else
            {
                WorldTip(name + "\n" + (today ? "Nothing today." : on ? "No current connections." : "No current connections: network monitoring is off.") + country);
            }
            // Toggles only on a release that was a click started on this canvas. Places with no
            // code, shown by name alone, cannot be filtered.
            if (pressed && clicked && ImGui.IsMouseReleased(ImGuiMouseButton.Left) && hover.Code.Length > 0)
                ToggleWorldFilter(p, hover.Code);
            if (ImGui.IsMouseClicked(ImGuiMouseButton.Right))
            {
                // The code is kept because the popup draws on later frames after the hover has
                // moved away.
                worldMenuCountry = hover.Code;
                ImGui.OpenPopup("world-menu");
            }
        }

        DrawWorldMenu(p);
        ImGui.SetCursorScreenPos(new Vector2(origin.X, origin.Y + canvas.Y + S(4f)));
        DrawWorldLegend(tally, canvas.X, on, today ? places : null);
    }

    /// <summary>A point on one curve between two places, for the little light travelling it.</summary>
    static Vector2 Bezier(Vector2 a, Vector2 control, Vector2 b, float t)
    {
        // Quadratic Bezier at t from 0 to 1. For example, at t = 0.5 it gives 0.25a + 0.5control +
        // 0.25b.
        return (1 - t) * (1 - t) * a + 2 * (1 - t) * t * control + t * t * b;
    }

    /// <summary>A still tally for today, for the window over time: each country is as bright as
    /// how many addresses it holds.</summary>
    static WorldTally TodayTally(PlaceSnapshot places)
    {
        // ToDictionary throws on a duplicate country, so the snapshot's Today list must hold each
        // country at most once.
        var countries = places.Today.ToDictionary(
            d => d.Country, d => new WorldPlace(d.Country, d.Addresses,
                [.. d.Programs.Select(n => (n, 1))], [], 0, 0, false), StringComparer.Ordinal);
        return new WorldTally(countries, 0, 0, places.Today.Sum(d => d.Addresses),
            places.Today.Length == 0 ? 0 : places.Today.Max(d => d.Addresses));
    }

    /// <summary>
    /// Keeps only this country's connections in the panel's filter, which a Connections list
    /// underneath follows too, or opens one keeping it if this tab's workspace has none.
    /// </summary>
    void ShowOnlyCountry(string code)
    {
        if (Frozen || code.Length == 0)
            return;
        var panel = ActiveTab.Panels.FirstOrDefault(x => x.Kind == PanelKind.World);
        if (panel is null)
        {
            OpenList(ListMode.Connections);
            // After OpenList, the list's Connections panel becomes the one to filter.
            panel = ActiveTab.Panels.FirstOrDefault(x => x.Kind == PanelKind.List && x.ListOf == ListMode.Connections);
        }
        if (panel is null)
            return;
        var filter = FilterOf(panel);
        SetPanelFilter(panel, filter with
        {
            Clauses = [.. filter.Clauses.Where(c => c.Field != FilterField.Country),
                new FilterClause(FilterField.Country, FilterOperator.Equals, [code])]
        });
    }

    /// <summary>Keeps only one program's connections in this panel's filter, which a Connections list underneath follows too, or opens one keeping them.</summary>
    void ShowProgramConnections(string program)
    {
        if (Frozen || program.Length == 0)
            return;
        OpenList(ListMode.Connections);
        var panel = ActiveTab.Panels.FirstOrDefault(x => x.Kind == PanelKind.List && x.ListOf == ListMode.Connections);
        if (panel is not null)
            SetPanelFilter(panel, new FilterQuery { Text = program });
    }

    /// <summary>One place's tooltip, in the body font at a wrapping width so a list of programs and
    /// a second line of explanation read as sentences rather than one tinier overlong strip.</summary>
    void WorldTip(string text)
    {
        ImGui.BeginTooltip();
        UiFonts.Push(UiFonts.Body);
        ImGui.PushTextWrapPos(S(380f));
        TextWrapped(text);
        ImGui.PopTextWrapPos();
        ImGui.PopFont();
        ImGui.EndTooltip();
    }

    /// <summary>The right-click menu over the map: this country's connections alone, or the reverse.</summary>
    void DrawWorldMenu(PanelState p)
    {
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup("world-menu"))
        {
            // Set whenever this popup is opened, before it can begin.
            string code = worldMenuCountry!;
            string name = IpPlaces.CountryName(code);
            TextDisabled(name);
            Separator();
            if (ImGui.MenuItem(WorldFilterCountry(p) == code ? "Show every country" : "Show only " + name))
                ToggleWorldFilter(p, code);
            var filter = FilterOf(p);
            if (ImGui.MenuItem("Hide " + name))
                SetPanelFilter(p, filter with
                {
                    Clauses = [.. filter.Clauses.Where(c => c.Field != FilterField.Country),
                        new FilterClause(FilterField.Country, FilterOperator.Equals, [code], Exclude: true)]
                });
            Tip("This panel's filter leaves out connections to " + name + "; Lists that follow it do too. Clear it in the filter.");
            if (ImGui.MenuItem("Copy name"))
                Copy(name);
            ImGui.EndPopup();
        }
        ImGui.PopFont();
    }

    /// <summary>Which country this panel's filter picks out alone, or null open as all.</summary>
    string? WorldFilterCountry(PanelState p)
    {
        var country = FilterOf(p).Clauses.FirstOrDefault(c => c.Field == FilterField.Country
            && c.Operator == FilterOperator.Equals && !c.Exclude && c.Values.Length == 1);
        // Upper-cased so it compares with the map's codes, whatever case the filter holds.
        return country?.Values[0].ToUpperInvariant();
    }

    /// <summary>Picks a country to keep connections to alone, or put every country back.</summary>
    void ToggleWorldFilter(PanelState p, string code)
    {
        if (Frozen || code.Length == 0)
            return;
        var filter = FilterOf(p);
        var rest = filter.Clauses.Where(c => c.Field != FilterField.Country).ToArray();
        SetPanelFilter(p, filter with
        {
            Clauses = WorldFilterCountry(p) == code ? rest
                : [.. rest, new FilterClause(FilterField.Country, FilterOperator.Equals, [code])]
        });
    }

    static Vector4 WorldFill(WorldTally tally, string code)
    {
        if (code.Length <= 0 || !tally.Countries.TryGetValue(code, out var place))
            return WorldLand;
        return WorldShade(place.Connections, tally.Max);
    }

    /// <summary>How strongly through the land/sea colors one country shades: a place blends a fixed part of the way toward network blue at
    /// 1 connection and the rest of the way at however many make the most.</summary>
    static Vector4 WorldShade(int connections, int max)
    {
        // Zero or less on either side gives plain land, which also keeps the log below from
        // dividing by zero.
        if (connections <= 0 || max <= 0)
            return WorldLand;
        // For example, with 9 connections and Max 99, the weight is log 10 / log 100 = 0.5, so the
        // blend is 0.65.
        float weight = (float)(Math.Log(1 + connections) / Math.Log(1 + Math.Max(1, max)));
        // One connection starts 30% of the way toward network blue, and Max reaches 100%.
        return Vector4.Lerp(WorldLand, Palette.Network, 0.30f + 0.70f * weight);
    }

    /// <summary>"1 — N connections" swatches in the map's own two colors, the connections it covers
    /// and state, and the DB-IP credit with a link to its source.</summary>
    void DrawWorldLegend(WorldTally tally, float width, bool network, PlaceSnapshot? today)
    {
        var draw = ImGui.GetWindowDrawList();
        var at = ImGui.GetCursorScreenPos();
        float line = ImGui.GetTextLineHeight();
        float x = at.X;
        float box = S(10f);
        void Swatch(Vector4 color, string label)
        {
            draw.AddRectFilled(new Vector2(x, at.Y + (line - box) / 2f), new Vector2(x + box, at.Y + (line + box) / 2f), Palette.U(color));
            x += box + S(4f);
            draw.AddText(new Vector2(x, at.Y), Palette.U(Palette.Muted), label);
            x += ImGui.CalcTextSize(label).X + S(10f);
        }
        if (tally.Max > 0)
        {
            Swatch(WorldShade(1, tally.Max), "1");
            if (tally.Max > 1)
                Swatch(WorldShade(tally.Max, tally.Max), tally.Max.ToString("N0"));
        }
        string counts = today is not null ? $"today: {tally.Countries.Count} countries · {tally.Total:N0} addresses · {today.FirstsToday:N0} new for their program"
                        : network ? $"{tally.Total:N0} connections · {tally.Countries.Count} countries · {tally.Local:N0} on this PC or network · {tally.Unknown:N0} unknown place" : "";
        // The counts are cut to fit the width left before the credit, which keeps its place at the
        // right edge.
        draw.AddText(new Vector2(x, at.Y), Palette.U(Palette.Muted), Fit(counts, Math.Max(0f, at.X + width - x - ImGui.CalcTextSize(PlacesCreditText).X - S(16f))));
        // The dummy reserves the row up to the credit, so SameLine places the credit
        // right-aligned.
        ImGui.Dummy(new Vector2(Math.Max(1f, width - ImGui.CalcTextSize(PlacesCreditText).X - S(4f)), line));
        ImGui.SameLine();
        PlacesCredit(false);
        var places = IpPlaces.Shared;
        Tip(places is not null ? "Countries and owners come from DB-IP's free data (" + places.Source + "), licensed CC BY 4.0, looked up on this PC. Country shapes: Natural Earth (public domain). Click to visit db-ip.com." : "");
    }

    /// <summary>
    /// Sends a triangle list through the same ImGui channel antialiased shapes use: reserve space,
    /// write the vertex and index buffers, every vertex at the font texture's white pixel. A shape
    /// with more vertices than 16-bit indices can safely reach is drawn one triangle at a time.
    /// </summary>
    unsafe static void FillTriangles(ImDrawListPtr draw, Vector2[] points, int[] triangles, Func<Vector2, Vector2> toScreen, uint color)
    {
        int n = points.Length, m = triangles.Length;
        if (n == 0 || m == 0) return;
        // Indices are 16-bit and are offset by the list's current vertex index, so a large shape
        // is drawn one triangle at a time through AddTriangleFilled rather than risk wrapping past
        // 65535.
        if (n > 60000)
        {
            for (int p = 0; p + 2 < m; p += 3)
                draw.AddTriangleFilled(toScreen(points[triangles[p]]), toScreen(points[triangles[p + 1]]), toScreen(points[triangles[p + 2]]), color);
            return;
        }
        // Reserves exactly m indices and n vertices, and both write loops fill every reserved
        // slot, so no slot is left holding garbage.
        draw.PrimReserve(m, n);
        var uv = ImGui.GetFontTexUvWhitePixel();
        var list = draw.NativePtr;
        // Writes straight into the memory PrimReserve just set aside, with every vertex on the
        // white pixel's uv so the color shows untextured.
        var vertices = (ImDrawVert*)list->_VtxWritePtr;
        var indices = (ushort*)list->_IdxWritePtr;
        uint first = list->_VtxCurrentIdx;
        for (int i = 0; i < n; i++)
        {
            vertices[i].pos = toScreen(points[i]);
            vertices[i].uv = uv;
            vertices[i].col = color;
        }
        for (int i = 0; i < m; i++)
            indices[i] = (ushort)(first + (uint)triangles[i]);
        // The write pointers and the current vertex index move forward by exactly what was
        // written; the next shape reserves from here.
        list->_VtxWritePtr = vertices + n;
        list->_IdxWritePtr = indices + m;
        list->_VtxCurrentIdx = first + (uint)n;
    }

    /// <summary>The outline of one country, every one of its rings, copying what ImGui's polyline
    /// reads into a scratch array this class keeps between frames instead of allocating per ring.</summary>
    void DrawRings(ImDrawListPtr draw, WorldShapes.Country country, Func<Vector2, Vector2> toScreen, uint color, float thickness)
    {
        for (int ring = 0; ring < country.Rings; ring++)
        {
            int start = country.RingStarts[ring], count = country.RingLength(ring);
            // A ring needs at least two points to make a line.
            if (count < 2)
                continue;
            // The scratch array only grows, doubling, so it reaches the largest ring and stays
            // that size.
            if (ringScratch.Length < count)
                ringScratch = new Vector2[Math.Max(count, ringScratch.Length * 2)];
            for (int i = 0; i < count; i++)
                ringScratch[i] = toScreen(country.Points[start + i]);
            draw.AddPolyline(ref ringScratch[0], count, color, ImDrawFlags.Closed, thickness);
        }
    }

    /// <summary>Where one country's point would be under a rendered map panel this frame, or null when the panel was never shown or the country is not on the map.</summary>
    internal Vector2? WorldPointOf(string panelId, string code)
    {
        if (!worldViews.TryGetValue(panelId, out var view) || view.Scale <= 0f)
            return null;
        var shapes = WorldShapes.Shared;
        var country = shapes?.Countries.FirstOrDefault(c => c.Code == code);
        if (country is null)
            return null;
        // Y is flipped here the same way the map is drawn.
        return new Vector2(view.Mid.X + (country.Inside.X - view.Center.X) * view.Scale,
            view.Mid.Y + (view.Center.Y - country.Inside.Y) * view.Scale);
    }

    /// <summary>The countries the last connection tally counted, busiest first.</summary>
    internal string[] WorldCountries()
    {
        return worldTally?.Countries.Values.OrderByDescending(c => c.Connections).Select(c => c.Country).ToArray() ?? [];
    }
}
