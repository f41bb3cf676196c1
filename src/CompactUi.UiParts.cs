/*
 * Draws the compact interface's activity rows, log rows and the folder-composition panel with
 * ImGui. Each row or bar first reserves space with an ImGui item such as a Selectable, Dummy or
 * InvisibleButton. Tooltips and clicks then attach to that item, and the text and shapes are
 * painted through the window draw list at the saved screen position. Row text is laid out left to
 * right by moving an x cursor, with each piece trimmed by Fit or FitStart to the space that
 * remains. The composition panel reads one SpaceComposition for the panel's scope and draws, in
 * turn, a summary, a type strip and type rows, age bars, duplicate groups, the largest entries,
 * and archive and regenerable categories.
 */
using System.Numerics;
using System.Text.Json;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Draws one activity burst as a clickable fixed-height row: time, actor, verb, optional count,
    /// then the path or detail. A click can select the live process, locate the path on the map, or
    /// both.
    /// </summary>
    private void BurstRow(ActivityBurst burst)
    {
        var start = ImGui.GetCursorScreenPos();
        float avail = ImGui.GetContentRegionAvail().X;
        float lineHeight = ImGui.GetTextLineHeight();
        // Rounding gives the row a whole-pixel height; the same stride sizes the Selectable and
        // centres the text.
        float stride = MathF.Round(S(20));
        // Every row uses the label "##burst", so this pushed ID keeps them apart. It is built from
        // kind, actor, path and first-seen ticks, so two bursts equal in all four would share an
        // ID.
        ImGui.PushID(burst.Kind.ToString() + burst.Actor + burst.Path + burst.FirstUtc.Ticks);
        bool clicked = ImGui.Selectable("##burst",
            false, ImGuiSelectableFlags.AllowDoubleClick, new Vector2(avail, stride));
        // With AllowDoubleClick the Selectable reports a click on both presses of a double-click.
        // This check tells the second press apart.
        bool doubled = clicked && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left);
        ImGui.PopID();
        var actor = ProcessRefByKey(burst.ActorKey);
        // The link uses an empty key when no process matches, and a null path when FullPath is
        // empty, so hovering only lights what exists.
        var rowLink = new LinkRef(actor?.Key ?? "", actor?.Alt,
            burst.FullPath.Length > 0 ? burst.FullPath : null, actor?.Exe, false, true, null);
        HoverIf(rowLink);
        MarkRow(start, start + new Vector2(avail, stride), rowLink);
        Vector4 kindColor = burst.Kind switch
        {
            BurstKind.Write => Palette.Write,
            BurstKind.Read => Palette.Read,
            BurstKind.Started => Palette.Process,
            BurstKind.Network => Palette.Network,
            BurstKind.Mcp => Palette.Primary,
            _ => Palette.Change,
        };
        string actorLabel = InstrumentProjector.LogActorLabel(burst);
        // The text adapts to the burst. With an actor, a Write or Read burst with a path adds the
        // double-click hint. Without an actor, a path on Write, Read or Started adds "Click to
        // locate in the map". The `is … or …` pattern binds tighter than &&, so Kind is tested
        // against the whole list.
        string hoverText = $"{actorLabel} {burst.Verb} ×{burst.Count:N0}\n{burst.Path}\n" +
            $"{burst.FirstUtc.ToLocalTime():HH:mm:ss}–{burst.LastUtc.ToLocalTime():HH:mm:ss}"
            + (burst.Collapsed ? "\nRepeated loopback noise collapsed into one row." : "")
            + (burst.ActorKey != null
                ? "\nClick to select the program"
                    + (burst.Path.Length > 0 && burst.Kind is BurstKind.Write or BurstKind.Read
                        ? "; double-click to locate the folder." : ".")
                : burst.Path.Length > 0 && burst.Kind is BurstKind.Write or BurstKind.Read or BurstKind.Started
                    ? "\nClick to locate in the map." : "")
            + "\nPointing at it lights up the program and the place on the map.";
        Tip(hoverText);
        // Only a process that has not exited counts. If the actor has exited, a click falls
        // through to the map-locate branch.
        var actorProc = burst.ActorKey == null ? null
            : session.ProcessSnapshot.Processes.FirstOrDefault(
                p => p.Key == burst.ActorKey && p.ExitedUtc == null);
        bool wantsMap = burst.Path.Length > 0
            && burst.Kind is BurstKind.Write or BurstKind.Read or BurstKind.Started;
        // A Write burst from a live process, double-clicked: the first press selects the process,
        // the second (doubled) locates the path. A Network burst with no live actor does nothing,
        // because wantsMap is false.
        if (clicked && !doubled && actorProc != null) SelectProcess(actorProc);
        else if (clicked && wantsMap && (doubled || actorProc == null)) LocateRelative(burst.Path);

        var draw = ImGui.GetWindowDrawList();
        // Centres one text line in the stride; with stride 20 and line height 14 the text sits 3
        // pixels down.
        float y = start.Y + (stride - lineHeight) / 2f;
        float x = start.X;
        float right = start.X + avail;
        string time = burst.LastUtc.ToLocalTime().ToString("HH:mm:ss");
        time = Fit(time, avail);
        draw.AddText(new Vector2(x, y), Palette.U(Palette.Muted), time);
        x += ImGui.CalcTextSize(time).X + S(8);
        // The actor may take at most 30% of the row, or less if little remains after the time.
        string actorFit = Fit(actorLabel, MathF.Min(avail * 0.3f, right - x));
        draw.AddText(new Vector2(x, y), Palette.U(Palette.Primary), actorFit);
        // Adding the width of a trailing space leaves one space before the next piece.
        x += ImGui.CalcTextSize(actorFit + " ").X;
        string verb = Fit(burst.Verb, right - x);
        draw.AddText(new Vector2(x, y), Palette.U(kindColor), verb);
        x += ImGui.CalcTextSize(verb + " ").X;
        if (burst.Count > 1)
        {
            // Only counts above one are shown. Network and MCP bursts get a "×" prefix; other
            // kinds show the bare count.
            string count = (burst.Kind is BurstKind.Network or BurstKind.Mcp
                ? "×" : "") + Count(burst.Count);
            count = Fit(count, right - x);
            draw.AddText(new Vector2(x, y), Palette.U(Palette.Body), count);
            x += ImGui.CalcTextSize(count + " ").X;
        }
        // A non-empty path takes the last slot; otherwise the burst's detail text does.
        string foot = burst.Path.Length > 0
            ? FitStart(burst.Path, right - x) : Fit(burst.Detail, right - x);
        draw.AddText(new Vector2(x, y), Palette.U(Palette.Muted), foot);
    }

    // One family event as a fixed-height row: time, actor, value, then the detail
    private void LogRow(FamilyEvent e)
    {
        // Unlike BurstRow this row is not clickable: a Dummy reserves its space only so the
        // tooltip has an item to attach to.
        var start = ImGui.GetCursorScreenPos();
        float avail = ImGui.GetContentRegionAvail().X;
        float lineHeight = ImGui.GetTextLineHeight();
        float stride = MathF.Round(S(20));
        ImGui.Dummy(new Vector2(avail, stride));
        Tip(e.Text + "\n" + e.Detail + "\n" + e.Utc.ToLocalTime().ToString("HH:mm:ss"));

        var draw = ImGui.GetWindowDrawList();
        float y = start.Y + (stride - lineHeight) / 2f;
        float x = start.X;
        float right = start.X + avail;

        string time = e.Utc.ToLocalTime().ToString("HH:mm:ss");
        time = Fit(time, avail);
        draw.AddText(new Vector2(x, y), Palette.U(Palette.Muted), time);
        x += ImGui.CalcTextSize(time).X + S(8);

        Vector4 valueColor = e.Kind switch
        {
            BurstKind.Write => Palette.Write,
            BurstKind.Network => Palette.Network,
            _ => Palette.Process,
        };
        // actor, then the last word tinted by the event's kind
        int split = e.Text.LastIndexOf(' ');
        string actor = split > 0 ? e.Text[..split] : e.Text;
        string value = split > 0 ? e.Text[(split + 1)..] : "";
        actor = Fit(actor, MathF.Min(avail * 0.35f, right - x));
        draw.AddText(new Vector2(x, y), Palette.U(Palette.Primary), actor);
        x += ImGui.CalcTextSize(actor + " ").X;
        value = Fit(value, right - x);
        // An empty value draws nothing and adds no space, so the detail follows the actor
        // directly.
        if (value.Length > 0)
        {
            draw.AddText(new Vector2(x, y), Palette.U(valueColor), value);
            x += ImGui.CalcTextSize(value + " ").X;
        }
        draw.AddText(new Vector2(x, y), Palette.U(Palette.Muted), FitStart(e.Detail, right - x));
    }

    /// <summary>
    /// Shows what fills the panel's scope. When no summary has been prepared it shows a note
    /// instead; otherwise it draws each section in order below the previous one.
    /// </summary>
    private void DrawCompositionPanel(PanelState p)
    {
        string scope = ScopePath(p);
        SpaceComposition composition = SpaceFor(scope);
        // A MinValue timestamp means no summary has been prepared yet. Having no root and no scope
        // gets the open-folder prompt; any other case shows the composition's state.
        if (composition.PreparedUtc == DateTime.MinValue)
        {
            if (session.Status.Root.Length == 0 && scope.Length == 0)
            {
                OpenFolderNote("Open a folder to see what fills it: by type, by age, the largest.");
                return;
            }
            EmptyNote(composition.State, "Summaries come from indexed metadata; contents are never read.");
            return;
        }

        var draw = ImGui.GetWindowDrawList();
        float width = ImGui.GetContentRegionAvail().X;
        float lineHeight = ImGui.GetTextLineHeight();

        // one summary strip: total, counts, sample recency
        TextColored(Palette.Primary, Bytes(composition.Bytes));
        ImGui.SameLine();
        TextColored(Palette.Muted,
            $"{composition.Files:N0} files{(composition.Partial ? " · partial" : "")} · " +
            $"{composition.PreparedUtc.ToLocalTime():HH:mm:ss}");
        Tip(composition.State +
            "\nRefreshes at most every 20 seconds while the folder changes.");

        Section("by type");
        var stackStart = ImGui.GetCursorScreenPos();
        float stackHeight = S(8);
        float segment = stackStart.X;
        draw.AddRectFilled(stackStart,
            stackStart + new Vector2(width, stackHeight),
            Palette.U(Palette.Track));
        // Each extension gets a slice of the width in proportion to its bytes. With width 300 and
        // 25 of 100 bytes the slice is 75 pixels. Math.Max(1L, …) avoids dividing by zero on an
        // empty folder.
        for (int i = 0; i < composition.Extensions.Length; i++)
        {
            float share = width * composition.Extensions[i].Bytes
                / Math.Max(1L, composition.Bytes);
            // Slices under half a pixel are skipped without moving the segment cursor. The track
            // colour then shows at the right end for the bytes they hold.
            if (share < 0.5f)
            {
                continue;
            }
            // Each slice is drawn one pixel short, with a minimum of 1, leaving a thin gap between
            // neighbours. Colours follow the extension index and stay on the last Steel shade past
            // the palette's end.
            draw.AddRectFilled(
                new Vector2(segment, stackStart.Y),
                new Vector2(segment + Math.Max(1, share - 1), stackStart.Y + stackHeight),
                Palette.U(Palette.Steel[Math.Min(i, Palette.Steel.Length - 1)]));
            segment += share;
        }
        Bevel.Draw(draw, stackStart, stackStart + new Vector2(width, stackHeight),
            Relief.SoftSunken);
        // Draw-list shapes do not move the ImGui cursor, so this Dummy reserves the strip's height
        // plus a gap.
        ImGui.Dummy(new Vector2(width, stackHeight + S(4)));

        // Column header over the type rows
        var headerHit = ImGui.GetCursorScreenPos();
        // Header x positions match the row columns below: label at S(14), files at 38% of the
        // width, size ending at width − S(40), share at the right edge.
        SortTitle("types", 0, "type", headerHit + new Vector2(S(14), 0), false, false);
        SortTitle("types", 1, "files", headerHit + new Vector2(width * 0.38f, 0), false, true);
        SortTitle("types", 2, "size", headerHit + new Vector2(width - S(40), 0), true, true);
        SortTitle("types", 3, "share", headerHit + new Vector2(width, 0), true, true);
        ImGui.Dummy(new Vector2(width, lineHeight + S(2)));

        var sizedC = composition;
        var offeredFilter = FilterOf(p).Text; // captured once: the offered view runs only when shown
        // Builds one flat table of type, duplicate and largest rows, all filtered by the same
        // text. A largest folder lists its file count and total bytes, and a file counts as 1. An
        // unscanned entry gets null bytes.
        OfferTable(p, ["Section", "Name", "Files", "Bytes", "Extra bytes", "Path"], () =>
            sizedC.Extensions.Where(e => FilterText(offeredFilter, e.Label)).Select(e => (object[])["type", e.Label, e.Files, e.Bytes, null, null])
            .Concat(sizedC.Duplicates.Where(g => FilterText(offeredFilter, g.Name)).Select(g => (object[])["possible duplicate", g.Name, g.Copies, g.Bytes, g.Extra, null]))
            .Concat(sizedC.Largest.Where(e => FilterText(offeredFilter, e.Name, e.Path)).Select(e => (object[])["largest", e.Name, e.IsDirectory ? e.Files : 1L, e.IsUnscanned ? null : (object?)(e.IsDirectory ? e.TotalBytes : e.Bytes), null, e.Path])));
        // The index is paired before filtering and sorting, so each row's swatch keeps the colour
        // of its slice in the strip. Only the first eight extensions are listed.
        foreach (var (e, i) in HandOrder("types",
            composition.Extensions.Take(8).Select((e, i) => (e, i)).Where(x => Shown(p, x.e.Label)),
            x => x.e.Label, x => x.e.Files, x => x.e.Bytes, x => x.e.Bytes))
        {
            var start = ImGui.GetCursorScreenPos();
            ImGui.Dummy(new Vector2(width, MathF.Round(S(20))));
            Tip($"{e.Label}: {Bytes(e.Bytes)} in {e.Files:N0} files " +
                $"({e.Bytes * 100.0 / Math.Max(1, composition.Bytes):0.#}%)\n" +
                $"Average {Bytes(e.Bytes / (double)Math.Max(1, e.Files))} per file");
            float y = start.Y + (S(20) - lineHeight) / 2f;
            draw.AddRectFilled(
                new Vector2(start.X, y + lineHeight * 0.25f),
                new Vector2(start.X + S(8), y + lineHeight * 0.75f),
                Palette.U(Palette.Steel[Math.Min(i, Palette.Steel.Length - 1)]), S(1));
            draw.AddText(new Vector2(start.X + S(14), y), Palette.U(Palette.Body), Fit(e.Label, width * 0.3f));
            string files = $"{e.Files:N0}";
            string size = Bytes(e.Bytes);
            // The row shows a whole percent while the tooltip shows one decimal. Both divide by at
            // least 1.
            string share = $"{e.Bytes * 100.0 / Math.Max(1, composition.Bytes):0}%";
            draw.AddText(new Vector2(start.X + width * 0.38f, y),
                Palette.U(Palette.Muted), files);
            // Subtracting the measured width right-aligns the size so it ends S(40) before the
            // edge, under its header.
            draw.AddText(new Vector2(start.X + width - S(40) - ImGui.CalcTextSize(size).X, y),
                Palette.U(Palette.Primary), size);
            draw.AddText(new Vector2(start.X + width - ImGui.CalcTextSize(share).X, y),
                Palette.U(Palette.Muted), share);
        }

        Section("last modified");
        AgeBars(composition, S(84));

        Section("possible duplicates · same name and size ≥ 1 MiB");
        if (composition.Duplicates.Length == 0)
        {
            TextColored(Palette.Muted, "none found");
        }
        else
        {
            ImGui.AlignTextToFramePadding();
            TextColored(Palette.Muted, $"{Bytes(composition.DuplicateExtraBytes)} in " +
                $"{composition.DuplicateCopies:N0} extra copies, " +
                $"{composition.DuplicateGroups:N0} {(composition.DuplicateGroups == 1 ? "group" : "groups")}");
            ImGui.SameLine();
            DrawContentCheck(scope, composition.Duplicates);

            // Column header — the rows' own geometry, titles over the first line:
            // the name clears the verdict and the copies column before them
            float copiesEnd = width - S(70);
            var duplicatesHead = ImGui.GetCursorScreenPos();
            SortTitle("duplicates", 0, "name", duplicatesHead, false, false);
            SortTitle("duplicates", 1, "copies", duplicatesHead + new Vector2(copiesEnd, 0), true, true);
            SortTitle("duplicates", 2, "extra", duplicatesHead + new Vector2(width, 0), true, true);
            ImGui.Dummy(new Vector2(width, lineHeight + S(2)));
            // At most six groups are listed, taken after the shown-filter, so hidden names do not
            // use up slots.
            foreach (var g in HandOrder("duplicates", composition.Duplicates.Where(g => Shown(p, g.Name)).Take(6), g => g.Name, g => g.Copies, g => g.Extra))
            {
                var verdict = ContentVerdict(scope, g);
                var start = ImGui.GetCursorScreenPos();
                ImGui.PushID(g.Name + g.Bytes);
                bool clicked = ImGui.Selectable("##dup", false, ImGuiSelectableFlags.None,
                    new Vector2(width, MathF.Round(S(20))));
                ImGui.PopID();
                Tip($"{g.Name}\n{g.Copies} files of {Bytes(g.Bytes)} each; " +
                    $"{Bytes(g.Extra)} beyond one copy.\n" +
                    (verdict?.Detail ?? "Possible duplicates: same name and size. " +
                        "Check contents to compare them.") +
                    "\nClick to light this name on the map (the map's filter).");
                // A click puts the group's name into the map filter.
                if (clicked) SetMapFilterText(g.Name);
                float y = start.Y + (S(20) - lineHeight) / 2f;
                string copies = $"×{g.Copies}";
                string extra = Bytes(g.Extra);
                float sizeWidth = S(44);
                // The name's width shrinks to make room for the verdict. With width 400, copiesEnd
                // 330, sizeWidth 44 and a verdict 60 wide (labelWidth 70), the name gets 208
                // pixels and the verdict starts at 216.
                float labelWidth = verdict == null ? 0
                    : ImGui.CalcTextSize(verdict.Value.Text).X + S(10);
                draw.AddText(new Vector2(start.X, y), Palette.U(Palette.Body),
                    Fit(g.Name, copiesEnd - sizeWidth - labelWidth - S(8)));
                if (verdict != null)
                {
                    draw.AddText(new Vector2(start.X + copiesEnd - sizeWidth - labelWidth, y),
                        Palette.U(verdict.Value.Color), verdict.Value.Text);
                }
                draw.AddText(new Vector2(start.X + copiesEnd - ImGui.CalcTextSize(copies).X, y),
                    Palette.U(Palette.Warn), copies);
                draw.AddText(new Vector2(start.X + width - ImGui.CalcTextSize(extra).X, y),
                    Palette.U(Palette.Warn), extra);
            }
        }

        Section("largest inside");
        // DefaultIfEmpty(1) and the outer Max(1) keep the bar divisor non-zero when the list is
        // empty or every size is zero.
        long largestMax = Math.Max(1, composition.Largest
            .Select(e => e.IsDirectory ? e.TotalBytes : e.Bytes).DefaultIfEmpty(1).Max());
        float sizeColumnEnd = MathF.Max(0, width - S(8));
        // text/bar cut: the widest size-and-share text, at most 42% of the width
        string nearestLabel = "≥1023.9 MiB  100%";
        float nearestWidth = ImGui.CalcTextSize(nearestLabel).X;
        // With width 500 and S = 1, sizeColumnEnd is 492 and 492 − 210 = 282. If the sample is 120
        // wide, textEnd is 282. At width 200 the value 108 is raised to 120.
        float textEnd = Math.Min(sizeColumnEnd,
            Math.Max(sizeColumnEnd - width * 0.42f, nearestWidth));
        float sizeWidthNeeded = SizeShareTextOffset(textEnd, nearestWidth, scale);
        float text = Math.Min(textEnd, nearestWidth + sizeWidthNeeded);

        // column header: names left, sizes right (match the rows' spacing)
        if (composition.Largest.Length > 0)
        {
            var largestHead = ImGui.GetCursorScreenPos();
            SortTitle("largest", 0, "name", largestHead, false, false);
            SortTitle("largest", 1, "size", largestHead + new Vector2(width, 0), true, true);
            ImGui.Dummy(new Vector2(width, lineHeight + S(2)));
        }
        // The list is filtered, then capped at PageWalkLimit, then ordered by name or by the same
        // size used for the bar.
        foreach (var e in HandOrder("largest", composition.Largest.Where(e => Shown(p, e.Name, e.Path)).Take(PageWalkLimit), e => e.Name, e => e.IsDirectory ? e.TotalBytes : e.Bytes))
        {
            long size = e.IsDirectory ? e.TotalBytes : e.Bytes;
            if (SizeRow("largest" + e.Id, e.Name + (e.IsDirectory ? "\\" : ""), size, largestMax,
                    composition.Bytes, Palette.Disk, new LinkRef("", null, e.Path, null, false, e.IsDirectory, null),
                    e.Path + "\n" + Bytes(size) +
                    (e.IsDirectory ? $" · {e.Files:N0} files" : "") +
                    (e.IsUnscanned ? "\nPartial: not completely scanned" : "") +
                    "\nClick shows details; double-click a folder to go in.",
                    (text, sizeWidthNeeded)))
            {
                // A true result from SizeRow selects the entry. A double-click on a folder also
                // navigates into it.
                SelectEntry(e);
                if (e.IsDirectory && ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left)) Navigate(e.Path);
            }
        }

        // This section appears only when archives hold bytes or a regenerable kind exists.
        if (composition.Archives.Bytes > 0 || composition.RegenerableKinds.Length > 0)
        {
            Section("archives and regenerable · right-click to move one to the Recycle Bin");
            // One shared maximum across archives and every regenerable kind keeps these bars
            // comparable with each other.
            long categoryMax = Math.Max(1,
                Math.Max(composition.Archives.Bytes,
                    composition.RegenerableKinds.Select(k => k.Bytes).DefaultIfEmpty(0).Max()));
            if (composition.Archives.Bytes > 0)
            {
                SizeRow("archives", $"archives · {composition.Archives.Files:N0}",
                    composition.Archives.Bytes, categoryMax, composition.Bytes, Palette.Process,
                    "Compressed archives by extension. Contents are not opened.");
            }
            foreach (var kind in composition.RegenerableKinds.Where(k => Shown(p, k.Label)))
            {
                SizeRow("regen" + kind.Label, $"{kind.Label} · {kind.Files:N0}",
                    kind.Bytes, categoryMax, composition.Bytes, Palette.Hex(0xD9B06D),
                    "Rebuilt by the tools that created them. Listed for review only.");
            }
        }
    }

    private void Section(string title)
    {
        ImGui.Spacing();
        var start = ImGui.GetCursorScreenPos();
        float width = ImGui.GetContentRegionAvail().X;
        TextColored(Palette.Muted, title);
        // ImGui.Spacing runs first so the gap sits above the title. The etched line is placed S(2)
        // plus one bevel line above where the title starts.
        Bevel.Etched(ImGui.GetWindowDrawList(), start with { Y = start.Y - S(2) - Bevel.Line }, width);
    }

    // Pixel-height bars for the folder's last-modified ages.
    private void AgeBars(SpaceComposition composition, float height)
    {
        var draw = ImGui.GetWindowDrawList();
        float width = ImGui.GetContentRegionAvail().X;
        var start = ImGui.GetCursorScreenPos();
        // the first five bins always show; later ones only when they hold bytes
        var ages = composition.Ages.Where((a, i) => i < 5 || a.Bytes > 0).ToArray();
        if (ages.Length == 0) return;
        float lineHeight = ImGui.GetTextLineHeight();
        float gap = S(4);
        // Cells split the width after the gaps; with width 300, gap 4 and five bins, each cell is
        // (300 − 16) / 5 = 56.8 pixels.
        float cell = (width - gap * (ages.Length - 1)) / ages.Length;
        // The two label lines and S(4) come out of the given height: with height 84 and a line
        // height of 14 the bar is 52 tall, never less than S(12).
        float barHeight = Math.Max(S(12), height - lineHeight * 2 - S(4f));
        long max = Math.Max(1, ages.Max(a => a.Bytes));
        for (int i = 0; i < ages.Length; i++)
        {
            float x = start.X + i * (cell + gap);
            float barTop = barHeight * ages[i].Bytes / max;
            float baseline = start.Y + barHeight;
            draw.AddRectFilled(new Vector2(x, start.Y), new Vector2(x + cell, baseline), Palette.U(Palette.Plot));
            // A bin with any bytes shows at least a one-pixel bar; an empty bin shows only the
            // plot background.
            if (barTop > 0) draw.AddRectFilled(new Vector2(x, baseline - Math.Max(1, barTop)),
                new Vector2(x + cell, baseline), Palette.U(Palette.Steel[Math.Min(i, Palette.Steel.Length - 1)]));
            Bevel.Draw(draw, new Vector2(x, start.Y), new Vector2(x + cell, baseline),
                Relief.SoftSunken);
            draw.AddText(new Vector2(x, baseline + S(2)), Palette.U(Palette.Body), Fit(Bytes(ages[i].Bytes), cell));
            draw.AddText(new Vector2(x, baseline + S(2) + lineHeight), Palette.U(Palette.Muted), Fit(ages[i].Label, cell));
            // The cursor moves to each cell so an InvisibleButton covers its bar and labels,
            // giving every bin its own tooltip.
            ImGui.SetCursorScreenPos(new Vector2(x, start.Y));
            ImGui.InvisibleButton("age" + i, new Vector2(Math.Max(1, cell), barHeight + lineHeight * 2));
            Tip($"{ages[i].Label}: {Bytes(ages[i].Bytes)} ({ages[i].Bytes * 100.0 / Math.Max(1, composition.Bytes):0.#}% of the folder)\n" +
                "By last modified time from indexed metadata.");
        }
        // The cursor returns to the top-left and a Dummy of the requested height reserves the
        // block once. Only when the S(12) floor applies can the content run taller than that
        // height.
        ImGui.SetCursorScreenPos(start);
        ImGui.Dummy(new Vector2(width, height));
    }

    /// <summary>
    /// This overload passes null for the link and the layout pair, for rows such as archives that
    /// do not point at a path.
    /// </summary>
    private bool SizeRow(string id, string label, long bytes, long max, long whole, Vector4 color, string tip) =>
        SizeRow(id, label, bytes, max, whole, color, null, tip, null);
}
