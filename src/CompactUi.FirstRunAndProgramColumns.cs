/*
 * Draws the first-run welcome modal, the data window with its usage-statistics popup, and the
 * per-panel program table whose column layout round-trips through ImGui's saved table settings.
 * The first-run and data popups follow one pattern: a per-frame open flag is cleared, a one-shot
 * request or seed block opens the popup, and local fields hold choices until a button commits them
 * to Settings. ShowData and ShowUsagePreview only raise flags, which DrawDataWindow consumes on
 * its next call. ProgramTable restores stored columns through a per-panel ProgramColumnState, sets
 * up and draws the table, then captures any column change back into the panel and saves the
 * layout. CapturedProgramColumns parses ImGui's ini text, and ProgramColumnSettings writes text in
 * that same line format.
 */
using ImGuiNET;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Runs every frame. FirstRunOpen is cleared first and set again only after BeginPopupModal
    /// succeeds, so it tells whether the modal was actually up this frame.
    /// </summary>
    private void DrawFirstRun()
    {
        FirstRunOpen = false;
        if (!FirstRunPending) return;
        // The seed block runs once per showing. The checkboxes start from the saved settings, and
        // later frames change only these local copies, so Settings stays untouched until Continue.
        if (!firstRunOpened)
        {
            firstRunOpened = true;
            firstRunUpdates = Settings.CheckForUpdates;
            firstRunUsage = Settings.UsageStatistics;
            ImGui.OpenPopup("Welcome to BrariVo###brarivo.firstrun");
        }
        // The size is recomputed and the centre re-pinned on every frame, so the modal stays
        // centred with pivot 0.5 even when the viewport is resized.
        var popupSize = PopupGeometry.BoundedSize(viewport, scale, 620);
        SetNextPinnedWindowSize("firstrun", popupSize.X, popupSize.Y);
        ImGui.SetNextWindowPos(viewport / 2, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        // No close button: quitting here is a choice they're shown, and it sends nothing.
        if (!ImGui.BeginPopupModal("Welcome to BrariVo###brarivo.firstrun",
            ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse | ImGuiWindowFlags.NoSavedSettings))
        {
            // When the modal is not open, clearing the flag makes the next frame reopen it and
            // re-seed the choices from Settings, because FirstRunPending is still true.
            firstRunOpened = false;
            return;
        }
        FirstRunOpen = true;
        // The returned width drives text wrapping and the same-line fit checks. Continue and Quit
        // come after EndPinnedBody, so they sit outside the pinned body.
        var width = BeginPinnedBody("firstrun");
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + width);

        UiFonts.Push(UiFonts.Strong);
        ImGui.TextUnformatted("BrariVo " + AppVersion.Display);
        ImGui.PopFont();
        TextColored(Palette.Body, "A live map of your files, programs and connections. This is a beta: it may have rough edges.");

        Section("what it reads");
        TextColored(Palette.Body, "BrariVo reads names, sizes and dates in folders you open. Its panels show programs, hardware readings and connection addresses and ports. It reads no packet contents. Visible program icons read executable resources. Remembered thumbnail views read visible local images and supported videos. The remembered image preview setting reads the selected local image. Preview and duplicate checks can read file contents on request.");
        TextColored(Palette.Muted, "Icons, thumbnails and previews stay in bounded memory. BrariVo writes no thumbnail cache and skips online-only files. The optional background service reads metadata only.");
        TextColored(Palette.Muted, "File-activity tracing stays off until you turn it on. Pause anything in the Monitoring menu, in the status bar.");
        TextColored(Palette.Muted, "MCP is off by default. See allows background panel reads. Arrange allows workspace edits and Win+S saves.");

        Section("where it keeps it");
        TextColored(Palette.Body, "Application data stays on this PC, in the folder below. Optional Windows folder integration also keeps commands and a small restoration record in your Windows registry. Your data removes owned integration before deleting application data.");
        TextColored(Palette.Muted, RuntimeFolder);

        Section("what it may send");
        Checkbox("Check for updates automatically", ref firstRunUpdates);
        Record("firstrun.updates");
        Tip("Asks api.vendor.example which version is current, shortly after start and every 6 hours. The request carries no identifier and nothing about you or this PC. Updates install only when you restart or close BrariVo.");
        Checkbox("Send anonymous usage statistics", ref firstRunUsage);
        Record("firstrun.usage");
        Tip("Once a day at most: the BrariVo and Windows versions, which panels and features were used, how long sessions were (in ranges) and whether BrariVo crashed. Never file, folder, program, user or computer names, never paths, and no ID that could tell your PC apart. Change it any time in the menu.");
        string previewLabel = firstRunPreview ? "Hide what is sent" : "Show what is sent";
        // The preview button joins the checkbox row only if the whole row fits: checkbox square,
        // label, inner spacing, item spacing and button. Example: with width 500 and a row needing
        // 520, the button wraps to its own line.
        if (width >= ImGui.GetFrameHeight() + ImGui.CalcTextSize("Send anonymous usage statistics").X
            + ImGui.GetStyle().ItemInnerSpacing.X + ImGui.GetStyle().ItemSpacing.X + ButtonWidth(previewLabel))
        {
            ImGui.SameLine();
        }
        if (SmallButton(previewLabel)) firstRunPreview = !firstRunPreview;
        Record("firstrun.preview");
        if (firstRunPreview)
        {
            string preview = UsagePreview();
            UiFonts.Push(UiFonts.Mono);
            // The buffer size of Length+1 leaves room for the terminating null. The text is
            // rebuilt from UsagePreview on each frame it shows, so ReadOnly only allows selecting
            // and copying.
            InputTextMultiline("##usage-preview", ref preview, (uint)(preview.Length + 1), new Vector2(width, S(150)), ImGuiInputTextFlags.ReadOnly);
            UiFonts.Pop();
        }
        TextColored(Palette.Muted, "Error reports are never sent on their own: each one is shown to you first, and you choose Send or Don't send.");

        Section("terms");
        TextColored(Palette.Body, "BrariVo is provided as is during the beta. By continuing you accept the license.");
        if (SmallButton("License")) OpenLink("https://vendor.example/license.html");
        if (width >= ButtonWidth("License") + ButtonWidth("Privacy") + ImGui.GetStyle().ItemSpacing.X) ImGui.SameLine();
        if (SmallButton("Privacy")) OpenLink("https://vendor.example/privacy.html");

        ImGui.PopTextWrapPos();
        EndPinnedBody("firstrun");

        if (Button("Continue"))
        {
            // Commit order matters: updates and version are written, usage goes through
            // SetUsageStatistics rather than a direct field write, and the settings are saved
            // before FirstRunPending is cleared and the folder is mapped.
            Settings.CheckForUpdates = firstRunUpdates;
            Settings.FirstRunVersion = 5;
            SetUsageStatistics(firstRunUsage);
            session.SaveSettings();
            FirstRunPending = false;
            firstRunOpened = false;
            ImGui.CloseCurrentPopup();
            MapFirstRunFolder();
        }
        Record("firstrun.continue");
        Tip("Saves these choices and starts BrariVo.");
        // The same fit check as above: Quit joins Continue's line only when both buttons and their
        // spacing fit in the width.
        if (width >= ButtonWidth("Continue") + ButtonWidth("Quit") + ImGui.GetStyle().ItemSpacing.X) ImGui.SameLine();
        // Quit saves nothing and leaves FirstRunPending set. Only subscribers to QuitRequested act
        // on it.
        if (Button("Quit")) QuitRequested?.Invoke();
        Record("firstrun.quit");
        Tip("Closes BrariVo without accepting. Nothing is sent; this window appears again next time.");

        EndPopup();
    }

    /// <summary>
    /// Only sets a flag. DrawDataWindow consumes it on its next call and opens the popup there.
    /// </summary>
    public void ShowData()
    {
        dataRequested = true;
    }

    /// <summary>
    /// Likewise consumed by DrawDataWindow, which opens the usage popup on its next call.
    /// </summary>
    public void ShowUsagePreview()
    {
        usagePreviewRequested = true;
    }

    // What data is kept, where, and the way to remove it.
    private void DrawDataWindow()
    {
        // Same open-flag pattern as the first-run modal: DataWindowOpen is true only on frames
        // where the modal body is drawn.
        DataWindowOpen = false;
        if (dataRequested)
        {
            // Each request starts over: the confirmation is unticked, and the null parts show
            // "Measuring…" until the new measurement lands.
            dataRequested = false;
            dataConfirm = false;
            dataParts = null;
            // Measuring walks the folder, so it runs off the UI thread.
            string folder = RuntimeFolder;
            // The task writes dataParts when it finishes; the draw code reads it into a local once
            // per frame, so each frame uses a single array.
            _ = Task.Run(() => dataParts = DataFolder.Measure(folder));
            ImGui.OpenPopup("Your BrariVo data###brarivo.data");
        }
        if (usagePreviewRequested)
        {
            usagePreviewRequested = false;
            ImGui.OpenPopup("Usage statistics###brarivo.usage");
        }

        // Called on every frame regardless of the data window, so the usage popup can open and
        // stay open on its own.
        DrawUsagePreview();

        var size = PopupGeometry.BoundedSize(viewport, scale, 640);
        SetNextPinnedWindowSize("data", size.X, size.Y, 2);
        ImGui.SetNextWindowPos(viewport / 2, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        // Passing keep by ref gives the modal a title-bar close button; ImGui closes the popup
        // when it is pressed.
        bool keep = true;
        if (!ImGui.BeginPopupModal("Your BrariVo data###brarivo.data", ref keep,
            ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse | ImGuiWindowFlags.NoSavedSettings))
        {
            return;
        }
        DataWindowOpen = true;
        // The content width is capped at S(616) even when the pinned body is wider.
        var contentWidth = Math.Min(BeginPinnedBody("data", 2), S(616));
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + contentWidth);

        TextColored(Palette.Body, "Application data is in this folder. Optional Windows folder integration keeps commands and a small restoration record in your Windows registry. Delete everything removes BrariVo's owned integration first, preserving a different folder handler chosen afterward.");
        UiFonts.Push(UiFonts.Mono);
        TextColored(Palette.Primary, RuntimeFolder);
        UiFonts.Pop();
        if (SmallButton("Open folder")) OpenLink(RuntimeFolder);
        Record("data.open");
        Tip("Opens the folder in File Explorer.");

        Section("what it holds");
        var parts = dataParts;
        if (parts == null)
        {
            TextColored(Palette.Muted, "Measuring…");
        }
        else if (parts.Length == 0)
        {
            TextColored(Palette.Muted, "The folder is empty.");
        }
        else
        {
            // One row per kind of data: label, detail and size.
            foreach (var part in parts)
            {
                // Dummy reserves the whole row, so layout advances and the tooltip covers the full
                // row. The texts are then drawn at the saved origin: label at 0, detail at S(170),
                // size right-aligned. Example at scale 1 with width 600: the detail is fitted to
                // 330 px, ending at 500.
                var origin = ImGui.GetCursorScreenPos();
                float height = ImGui.GetTextLineHeight();
                var drawList = ImGui.GetWindowDrawList();
                ImGui.Dummy(new Vector2(contentWidth, height + S(2)));
                Tip($"{part.Detail}\n{part.Files:N0} files");
                drawList.AddText(origin, Palette.U(Palette.Body), part.Label);
                drawList.AddText(origin + new Vector2(S(170), 0), Palette.U(Palette.Muted), Fit(part.Detail, contentWidth - S(270)));
                string bytes = Bytes(part.Bytes);
                drawList.AddText(origin + new Vector2(contentWidth - ImGui.CalcTextSize(bytes).X, 0), Palette.U(Palette.Primary), bytes);
            }
            // The totals are summed over the same parts array that was drawn above.
            TextColored(Palette.Muted, $"In all {Bytes(parts.Sum(p => p.Bytes))} in {parts.Sum(p => p.Files):N0} files.");
        }

        Section("delete");
        TextColored(Palette.Muted, "Error reports you already sent are anonymous and deleted from our server after 180 days. Usage statistics carry no ID, so they cannot be traced back to this PC or deleted one by one.");
        if (!DataDeletionAllowed) TextColored(Palette.Warn, "This is a development build: its folder also holds the build's packages, so it is not deleted from here.");

        ImGui.PopTextWrapPos();
        EndPinnedBody("data");
        // The wrap width is pushed again because the earlier push was popped before EndPinnedBody.
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + contentWidth);
        // Two nested disabled scopes: the outer one by DataDeletionAllowed, the inner one until
        // the confirmation is ticked. Both end before Close, so Close always works.
        ImGui.BeginDisabled(!DataDeletionAllowed);
        Checkbox("I understand: settings, tabs, scan caches and history are removed for good", ref dataConfirm);
        Record("data.confirm");
        ImGui.BeginDisabled(!dataConfirm);
        if (Button("Delete everything and quit"))
        {
            // The popup is closed before DeleteAllDataRequested is invoked.
            ImGui.CloseCurrentPopup();
            DeleteAllDataRequested?.Invoke();
        }
        Record("data.delete");
        Tip("Removes owned Windows folder integration, closes BrariVo, then deletes this folder. If integration cleanup fails, deletion stops so recovery remains possible. The program stays installed and starts fresh next time.");
        ImGui.EndDisabled();
        ImGui.EndDisabled();
        ImGui.SameLine();
        if (Button("Close")) ImGui.CloseCurrentPopup();
        Record("data.close");

        ImGui.PopTextWrapPos();
        EndPopup();
    }

    // What would be sent, as it stands.
    private void DrawUsagePreview()
    {
        // Width is the smaller of viewport minus S(32) and S(560). Height 0 with AlwaysAutoResize
        // lets the height follow the content. The inner width below is S(24) narrower.
        ImGui.SetNextWindowSize(new Vector2(MathF.Min(viewport.X - S(32), S(560)), 0), ImGuiCond.Always);
        ImGui.SetNextWindowPos(viewport / 2, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        bool keep = true;
        if (!ImGui.BeginPopupModal("Usage statistics###brarivo.usage", ref keep,
            ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings))
        {
            return;
        }

        float innerWidth = MathF.Min(viewport.X - S(56), S(536));
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + innerWidth);
        // The wording follows the current setting, so turning the checkbox below on or off changes
        // the text on the next frame.
        TextColored(Palette.Body, Settings.UsageStatistics
            ? "This is today's report so far. It is sent once, the next time BrariVo runs after today, and then deleted from this PC."
            : "Usage statistics are off; nothing is collected or sent. If you turn them on, a day's report looks like this:");
        string preview = UsagePreview();
        UiFonts.Push(UiFonts.Mono);
        InputTextMultiline("##usage", ref preview, (uint)(preview.Length + 1), new Vector2(innerWidth, S(220)), ImGuiInputTextFlags.ReadOnly);
        UiFonts.Pop();
        bool enabled = Settings.UsageStatistics;
        // Unlike the first run, a change here takes effect at once: the checkbox edits a copy, and
        // only a reported change calls SetUsageStatistics.
        if (Checkbox("Send anonymous usage statistics", ref enabled)) SetUsageStatistics(enabled);
        Record("usage.toggle");
        if (Button("Close")) ImGui.CloseCurrentPopup();
        ImGui.PopTextWrapPos();
        EndPopup();
    }

    // Each program table keeps its own column state, keyed by panel.
    internal bool[] ProgramColumnsShown(string panelId)
    {
        // A panel with no state yet gets an empty array, not null.
        return programColumnStates.TryGetValue(panelId, out var state) ? state.Shown : [];
    }

    private ProgramColumnState ProgramColumnsOf(PanelState panel)
    {
        // States are created lazily, the first time a panel's table draws.
        if (programColumnStates.TryGetValue(panel.Id, out var existing)) return existing;
        // Panels come and go; once the map grows large, states of panels that no longer exist are dropped.
        if (programColumnStates.Count >= 192)
        {
            // Live ids are gathered from every panel in all workspaces. The keys are copied with
            // ToArray before removal, because the dictionary can't be changed while it is
            // enumerated. If every id is still live, nothing is dropped and the check repeats for
            // each new panel.
            var live = Settings.Workspaces.SelectMany(t => t.Panels).Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
            foreach (string gone in programColumnStates.Keys.Where(id => !live.Contains(id)).ToArray()) programColumnStates.Remove(gone);
        }
        return programColumnStates[panel.Id] = new ProgramColumnState();
    }

    // A design width in screen pixels, as ImGui stores it.
    internal static int ProgramColumnPixels(float width, float scale)
    {
        // Example: design width 80 at scale 1.25 gives 100 pixels. Halves round to even, so 2.5
        // gives 2.
        return (int)Math.Round(width * scale);
    }

    internal static string ProgramColumnSettings(ProgramColumn[] columns, FilterField sort, bool descending, float scale)
    {
        // Each line names the column by its index in ProgramColumn.Keys and gives its position in
        // the array as Order. Visible is 0 only when Visible is explicitly false; null counts as
        // shown. Example: a width-80 column third in the array at scale 1.5 gives "Column k
        // Width=120 Visible=1 Order=2".
        var fragments = columns.Select((column, order) =>
            $"Column {Array.IndexOf(ProgramColumn.Keys, column.Key)} Width={ProgramColumnPixels(column.Width, scale)} Visible={(column.Visible != false ? 1 : 0)} Order={order}");
        // The sort column is reported as -1 when the sorted field's column isn't shown.
        int sortColumn = ProgramColumn.Shows(columns, sort) ? Array.IndexOf(ProgramColumn.Fields, sort) : -1;
        return WithResultSort(string.Join('\n', fragments), sortColumn, descending);
    }

    // Width, visibility and order of the layout ImGui saved for this table, or null when it is invalid or
    // unchanged. An empty array stands for the default layout.
    internal static ProgramColumn[] CapturedProgramColumns(string? ini, uint table, ProgramColumn[] stored,
        FilterField sort, float scale, float fontSize)
    {
        var defaults = ProgramColumn.Defaults(sort);
        var before = ProgramColumn.Effective(stored, sort);
        int?[] widths = new int?[defaults.Length];
        bool?[] shown = new bool?[defaults.Length];
        int?[] orders = new int?[defaults.Length];
        bool sameFontScale = true;
        // The section header holds the table id as eight hex digits and the column count. It is
        // matched case-insensitively and runs to the next blank line or the end of the text. A
        // null ini, or a header that isn't found, leaves every captured value null.
        string headerKey = $"[Table][0x{table:X8},{defaults.Length}]\n";
        int header = ini?.IndexOf(headerKey, StringComparison.OrdinalIgnoreCase) ?? -1;
        if (header >= 0)
        {
            header += headerKey.Length;
            int next = ini!.IndexOf("\n\n", header, StringComparison.Ordinal);
            foreach (string line in ini[header..(next < 0 ? ini.Length : next)].Split('\n'))
            {
                if (line.StartsWith("RefScale=", StringComparison.Ordinal))
                {
                    // Without a RefScale line the font scale counts as unchanged.
                    sameFontScale = float.TryParse(line.AsSpan(9), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var designScale) && Math.Abs(designScale - fontSize) < 0.01f;
                    continue;
                }
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines that aren't Column entries, or whose index is unparseable or out of range,
                // are ignored. A later line for the same index overwrites an earlier one.
                if (parts.Length < 2 || parts[0] != "Column" || !int.TryParse(parts[1], out var index) || index < 0 || index >= defaults.Length) continue;
                foreach (string part in parts.Skip(2))
                {
                    int equals = part.IndexOf('=');
                    // Items without '=' or without an integer value are skipped, and unknown keys
                    // fall through the switch.
                    if (equals < 0 || !int.TryParse(part.AsSpan(equals + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) continue;
                    switch (part[..equals])
                    {
                        case "Width": widths[index] = value; break;
                        case "Visible": shown[index] = value != 0; break;
                        case "Order": orders[index] = value; break;
                    }
                }
            }
        }
        var known = new (ProgramColumn Column, int Order)[defaults.Length];
        for (int i = 0; i < defaults.Length; i++)
        {
            // A changed font scale keeps the previous width. Otherwise a captured width equal to
            // the previous or default width in pixels maps back to that exact design width,
            // avoiding rounding drift; any other value is divided by scale, rounded and clamped to
            // 24–4096. Example at scale 1.25 with previous 80: 100 gives 80 and 130 gives 104. A
            // missing capture gives the default width.
            float beforeWidth = before.FirstOrDefault(c => c.Key == defaults[i].Key)?.Width ?? defaults[i].Width;
            float widthDesign = !sameFontScale ? beforeWidth
                : widths[i] is { } captured
                    ? captured == ProgramColumnPixels(beforeWidth, scale) ? beforeWidth
                    : captured == ProgramColumnPixels(defaults[i].Width, scale) ? defaults[i].Width
                    : Math.Clamp(MathF.Round(captured / scale), 24, 4096)
                    : defaults[i].Width;
            // A missing Visible falls back to the default, and a missing Order to the column's own
            // index.
            known[i] = (defaults[i] with
            {
                Width = widthDesign,
                Visible = shown[i] ?? defaults[i].Visible
            }, orders[i] ?? i);
        }
        // OrderBy is stable, so columns with equal Order keep their index order.
        var effective = known.OrderBy(c => c.Order).Select(c => c.Column).ToArray();
        // An invalid layout, or one equal to the current layout, reports no change.
        if (!ProgramColumn.Valid(effective) || effective.SequenceEqual(before)) return null;
        // The default layout is published as the empty layout; any other layout is carried whole.
        return effective.SequenceEqual(defaults) ? [] : effective;
    }

    /// <summary>
    /// Records the control like Record and also adds its id to programRowControls.
    /// </summary>
    private void RecordProgramControl(string id)
    {
        Record(id);
        programRowControls.Add(id);
    }

    internal static void SetupProgramColumns(FilterField field, bool descending, Func<float, float> width, bool keepSort = false)
    {
        // The width callback receives design widths; Program and Path pass 0. keepSort is passed
        // through to every column unchanged.
        SetupSortColumn("Program", FilterField.Name, field, descending, width(0), false, false, keepSort);
        SetupSortColumn("PID", FilterField.Pid, field, descending, width(50), true, true, keepSort);
        SetupSortColumn("CPU", FilterField.Cpu, field, descending, width(58), true, false, keepSort);
        SetupSortColumn("Memory", FilterField.Memory, field, descending, width(80), true, false, keepSort);
        SetupSortColumn("I/O", FilterField.IoRate, field, descending, width(100), true, false, keepSort);
        SetupSortColumn("GPU", FilterField.Gpu, field, descending, width(58), true, false, keepSort);
        SetupSortColumn("Status", FilterField.Status, field, descending, width(68), false, true, keepSort);
        SetupSortColumn("Path", FilterField.Path, field, descending, width(0), false, true, keepSort);
    }

    private unsafe void ProgramTable(string id, PanelRows rows, PanelState panel)
    {
        // A new sort generation gives the table a new id.
        id += listSortGeneration;
        // Sort field and direction come from the panel's effective request, which may be the
        // session's investigation request.
        InvestigationRequest request = ProgramRequest(panel, session.InvestigationRequest);
        FilterField sort = request.ProcessSortField;
        bool descending = request.ProcessDescending;
        var state = ProgramColumnsOf(panel);
        // S(1) is passed as the scale. A non-null result replaces the panel's stored columns and
        // is saved before the table is set up.
        var restored = state.Restore(id, panel.ProgramColumns, sort, descending, S(1));
        if (restored != null)
        {
            panel.ProgramColumns = restored;
            SaveLayout();
        }
        // Whether the sorted field's column is shown selects the table flags and is passed through
        // as keepSort.
        bool dataShown = ProgramColumn.Shows(panel.ProgramColumns, sort);
        if (!ImGui.BeginTable(id, ProgramColumn.Keys.Length, WorkerSortTable(dataShown),
            new Vector2(0, MathF.Max(50, ImGui.GetContentRegionAvail().Y))))
        {
            return;
        }

        SetupProgramColumns(sort, descending, DataColumnWidth, dataShown);
        ImGui.TableSetupScrollFreeze(0, 1);

        // While frozen, a header sort click is not applied and the captured state is reset.
        // Otherwise a panel with its own ProgramSort stores the change on the panel; a panel
        // without one changes the session request and resets ProcessOffset to 0.
        var change = SortChange(sort, descending);
        if (change != null && Frozen)
        {
            // While frozen the sort stays as it is; the applied state is reset instead.
            state.Applied = default;
        }
        else if (change != null)
        {
            var (changed, changedDescending) = change.Value;
            if (panel.ProgramSort != null) { panel.ProgramSort = changed; panel.ProgramSortDescending = changedDescending; SaveLayout(); }
            else session.SetInvestigation(request with { ProcessSortField = changed, ProcessDescending = changedDescending, ProcessOffset = 0 });
        }
        HeaderRow(ProgramHeaderTips);
        state.See(panel.ProgramColumns, sort);
        int dataStart;
        // Finds the first enabled column, stopping at the last one, so the rows know where data
        // starts. Example: with Program hidden and PID shown, dataStart is 1.
        for (dataStart = 0; dataStart + 1 < ProgramColumn.Keys.Length && !ImGui.TableGetColumnFlags(dataStart).HasFlag(ImGuiTableColumnFlags.IsEnabled); dataStart++) { }
        // One timestamp is shared by every row drawn this frame.
        var now = DisplayNow;
        // The clipper is allocated natively; only the rows in view are drawn, and End must precede
        // Destroy, which frees it.
        var clipper = new ImGuiListClipperPtr(ImGuiNative.ImGuiListClipper_ImGuiListClipper());
        clipper.Begin(rows.ProgramRows.Length);
        while (clipper.Step())
        {
            for (int row = clipper.DisplayStart; row < clipper.DisplayEnd; row++)
                DrawProgramRow(panel, rows, rows.ProgramRows[row], dataStart, now);
        }
        clipper.End();
        clipper.Destroy();
        ImGui.EndTable();
        // The capture runs after EndTable. A non-null layout replaces the panel's columns and is
        // saved.
        if (state.Captured(panel.ProgramColumns, sort) is { } captured)
        {
            panel.ProgramColumns = captured;
            SaveLayout();
        }
    }
}
