/*
 * Gates Pro-only actions behind a license check, draws the license modal, links hovered and
 * selected items across lists and the map, and builds the status-bar lamps. When a check refuses,
 * ProRequired stores a reason, reports it and raises licenseRequested, and DrawLicenseWindow opens
 * the popup the next time it runs. For linking, HoverIf records a hovered row in hoverNext while
 * rows are drawn, and BeginLinking moves it into hoverNow at the start of the next frame. MarkRow
 * and MarkTableRow then test rows against hoverNow and selectedRef through Matches. Lamps builds
 * every lamp, and DrawStatusLamps draws only the lit ones from a copy it refreshes at most every
 * 250 ms.
 */
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>Checks and keeps the Pro key on this PC.</summary>
    public LicenseService? License { get; set; }

    /// <summary>True while the license window is drawn this frame.</summary>
    public bool LicenseWindowOpen { get; private set; }

    /// <summary>True when the key on this PC allows the feature, or when the edition does not enforce it.</summary>
    bool Allows(ProFeature feature) => License?.Allows(feature) ?? !Edition.Enforced;

    /// <summary>Explains what the visitor tried and offers the license window.</summary>
    void ProRequired(ProFeature feature)
    {
        // The reason stays set until the window is closed, and DrawLicenseWindow shows it in the
        // warning colour above the key status.
        licenseReason = Edition.Describe(feature) + " is part of BrariVo Pro.";
        session.ReportMessage(licenseReason);
        ShowLicense();
    }

    /// <summary>False with the prompt shown when another workspace could not be created.</summary>
    bool CanAddTab()
    {
        // Comparing with false means an unset capacity callback never blocks. The capacity check
        // runs before the license check, so the limit message wins even when Pro is allowed.
        if (WorkspaceCapacity?.Invoke() == false)
        {
            session.ReportMessage("The open-workspace limit has been reached across windows, including windows saved for restoration. Close an open workspace, or restore and close a saved window.");
            return false;
        }
        // With no workspace yet, the first tab is always allowed. For example, a count of 0
        // returns true without Pro, while a count of 1 without Pro shows the prompt.
        if (Allows(ProFeature.Tabs) || Settings.Workspaces.Count < 1)
        {
            return true;
        }
        ProRequired(ProFeature.Tabs);
        return false;
    }

    /// <summary>False with the prompt shown when a new panel uses a Pro feature.</summary>
    bool KindAllowed(PanelKind kind)
    {
        // Only the World kind is gated here; every other kind is allowed at once.
        if (kind != PanelKind.World || Allows(ProFeature.World))
        {
            return true;
        }
        ProRequired(ProFeature.World);
        return false;
    }

    /// <summary>Opens the license window.</summary>
    public void ShowLicense() => licenseRequested = true;

    /// <summary>The license window: the status of this PC's key, where to buy, and adding or removing a key.</summary>
    void DrawLicenseWindow()
    {
        // Reset on every call so the flag is true only in frames where the modal actually began.
        LicenseWindowOpen = false;
        if (licenseRequested)
        {
            // The request flag is cleared so OpenPopup runs once per request. The part after ###
            // is the ID, which keeps the popup the same across calls.
            licenseRequested = false;
            ImGui.OpenPopup("BrariVo license###brarivo.license");
        }
        // The width is capped at S(560) and leaves an S(32) margin on narrow viewports. For
        // example, a 400-wide viewport at scale 1 gives 368. A height of 0 with AlwaysAutoResize
        // lets the content set the height.
        ImGui.SetNextWindowSize(new Vector2(MathF.Min(viewport.X - S(32), S(560)), 0), ImGuiCond.Always);
        ImGui.SetNextWindowPos(viewport / 2f, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        var open = true;
        // When the modal is not drawn and its close button cleared open, the reason is dropped, so
        // a later opening shows no stale message.
        if (!ImGui.BeginPopupModal("BrariVo license###brarivo.license", ref open, ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.AlwaysAutoResize))
        {
            if (!open) licenseReason = "";
            return;
        }
        LicenseWindowOpen = true;
        // The wrap width is kept S(24) below the window width in both cases (560 against 536, and
        // 32 against 56 of margin), so wrapped text stays inside the window.
        var width = MathF.Min(viewport.X - S(56), S(536));
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + width);
        // The service is read once, so the whole frame uses one instance, together with its record
        // and details.
        var service = License;
        var record = service?.Record;
        var details = service?.Details;
        if (licenseReason.Length > 0)
        {
            TextColored(Palette.Warn, licenseReason);
            ImGui.Spacing();
        }
        UiFonts.Push(UiFonts.Strong);
        ImGui.TextUnformatted(record != null ? "BrariVo Pro" : "BrariVo");
        ImGui.PopFont();
        // The Pro text needs both the stored record and its parsed details; if either is missing,
        // the edition text is shown instead.
        if (record != null && details != null)
        {
            TextColored(Palette.Body, $"Key {details.Id} · issued {details.Issued:d} · on this PC since {record.AddedUtc.ToLocalTime():d}. Thank you for supporting BrariVo.");
            TextColored(Palette.Muted, "The key is checked on this PC. BrariVo never sends it anywhere, and it keeps working offline.");
        }
        else
        {
            // Enforced chooses between the free-edition wording and the wording for the period
            // when everything is unlocked.
            var freeEdition = Edition.Enforced;
            TextColored(Palette.Body, freeEdition
                ? "Free edition: one tab with every panel. Pro adds more tabs and folders, file-activity tracing, network monitoring and shared values."
                : "During the open beta every feature is unlocked for everyone. A Pro key bought now covers BrariVo Pro from 1.0 on, with every update included.");
        }
        TextColored(Palette.Muted, "One-time purchase, no subscription.");
        Section("key");
        ImGui.SetNextItemWidth(width - S(110));
        // 600 is the maximum length passed to the input helper.
        InputTextWithHint("##license-key", "Paste your license key", ref licenseKey, 600);
        Record("license.key");
        ImGui.SameLine();
        // The button is disabled without a service, or when the field holds only whitespace.
        ImGui.BeginDisabled(service == null || licenseKey.Trim().Length == 0);
        if (Button("Add key"))
        {
            // The key is copied so the background task checks the value from the moment of the
            // click, even if the field is edited later.
            var key = licenseKey;
            // Add runs on a thread-pool task, so the frame does not wait for it. The field is
            // cleared only when Add returns true, so a rejected key stays in the field and can be
            // corrected.
            Run(() => Task.Run(() =>
            {
                if (service!.Add(key))
                {
                    licenseKey = "";
                }
            }));
        }
        ImGui.EndDisabled();
        Record("license.activate");
        Tip("Checks the key on this PC and keeps it. Nothing is sent.");
        if (record != null)
        {
            if (SmallButton("Remove from this PC"))
            {
                // Removal also runs off the UI thread. Later frames see its result through
                // service.Record.
                Run(() => Task.Run(() => service!.Remove()));
            }
            Tip("Forgets the key on this PC. You can add it again at any time, here or on another PC.");
        }
        // Whatever message the service currently holds is shown muted; null or empty messages are
        // skipped.
        var message = service?.Message;
        if (message is { Length: > 0 })
        {
            TextColored(Palette.Muted, message);
        }
        Section("buy");
        if (Button("BrariVo Pro…"))
        {
            OpenLink(ProPage);
        }
        Record("license.buy");
        Tip("Opens vendor-shop.example with the price and what Pro includes.");
        ImGui.SameLine();
        if (Button("Close"))
        {
            // Closing here clears the reason, just as the title-bar close does.
            licenseReason = "";
            ImGui.CloseCurrentPopup();
        }
        // Pops the wrap position pushed after the modal began, before the popup is ended.
        ImGui.PopTextWrapPos();
        EndPopup();
    }

    /// <summary>The linked set of this frame, taken from the map's hovered item or the last hovered row.</summary>
    public LinkRef? LinkedHover => hoverNow;

    /// <summary>
    /// Call once per frame before rows are drawn. A hovered map item takes priority over the row
    /// that was hovered in the previous frame.
    /// </summary>
    void BeginLinking(SceneItem? mapHovered)
    {
        // hoverNext was filled by HoverIf while the previous frame drew, so hovering a row lights
        // its linked rows one frame later.
        hoverNow = mapHovered != null ? RefOf(mapHovered) : hoverNext;
        // Cleared so that a row no longer hovered stops lighting its links in the next frame.
        hoverNext = null;
        BeginTimeCursor();
        // The selection reference is rebuilt every frame, so it follows changes to Selected
        // straight away.
        selectedRef = Selected != null ? RefOf(Selected) : null;
    }

    /// <summary>
    /// A process ref carries its key, its group key, its executable only when that path is fully
    /// qualified, and IsGroup as the flag for standing for every process of the executable. A
    /// network item carries only its key. Any other item carries its path (null when empty) and
    /// whether it is a directory.
    /// </summary>
    static LinkRef RefOf(SceneItem item) => item.IsProcess
        ? new(item.Key, item.GroupKey, null, Path.IsPathFullyQualified(item.Path) ? item.Path : null,
            item.IsGroup, false, null)
        : item.IsNetwork ? new(item.Key, null, null)
        : new(item.Key, null, item.Path.Length > 0 ? item.Path : null, null, false, item.IsDirectory, null);

    /// <summary>Lets a hover highlight the row under it; call right after drawing a selectable.</summary>
    void HoverIf(LinkRef link)
    {
        // AllowWhenBlockedByActiveItem keeps hover working while another item, such as a drag, is
        // active.
        if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem))
        {
            hoverNext = link;
        }
    }

    /// <summary>True when a row and a target name the same process, group, executable or path; loose also links
    /// a folder with what lies under it.</summary>
    static bool Matches(LinkRef row, LinkRef target, bool loose)
    {
        // An empty key never matches, so refs built with the default empty key link only through
        // their executable or path.
        if (row.Key.Length > 0 && (row.Key == target.Key || row.Key == target.Alt || row.Key == target.Owner))
        {
            return true;
        }
        if (row.Alt is { Length: > 0 } && row.Alt == target.Key)
        {
            return true;
        }
        if (row.Owner is { Length: > 0 } && row.Owner == target.Key)
        {
            return true;
        }
        // a shared executable links only when either side stands for every process of it.
        if (SameFile(row.Exe, target.Exe) && (row.ExeWide || target.ExeWide))
        {
            return true;
        }
        // An identical path links whether or not matching is loose.
        if (SameFile(row.Path, target.Path))
        {
            return true;
        }
        // Only loose matching links a folder with anything under it. For example, a row folder
        // C:\A links a target C:\A\b.txt, because the target's path lies under the row's path.
        return loose
            && row.Path != null && target.Path != null
            && ((row.Folder && Paths.Under(target.Path, row.Path)) || (target.Folder && Paths.Under(row.Path, target.Path)));
    }

    /// <summary>
    /// Exposes Matches unchanged to other code in the assembly.
    /// </summary>
    internal static bool LinkMatches(LinkRef row, LinkRef target, bool loose) => Matches(row, target, loose);

    /// <summary>True when a row's process is part of the linked group. Uses the per-frame hoverNow.</summary>
    bool IsLinked(LinkRef row) => hoverNow is { } h && Matches(row, h, true);
    /// <summary>
    /// Selection uses strict matching, so a selected folder does not tint its contents; hover uses
    /// loose matching and does.
    /// </summary>
    bool IsSelectedRow(LinkRef row) => selectedRef is { } sel && Matches(row, sel, false);

    /// <summary>Tints a list row: selected, hovered, or linked to the hovered item, the last with an accent line at its left edge.</summary>
    void MarkRow(Vector2 min, Vector2 max, LinkRef row)
    {
        // The branches are ordered selected, then hovered, then linked, so each row gets at most
        // one tint.
        var draw = ImGui.GetWindowDrawList();
        if (IsSelectedRow(row))
        {
            draw.AddRectFilled(min, max, Palette.U(Palette.Selected));
            Bevel.Draw(draw, min, max, Relief.SoftSunken);
        }
        else if (ImGui.IsWindowHovered() && ImGui.IsMouseHoveringRect(min, max))
        {
            // The hover tint needs this window to be hovered, so a rect covered by another window
            // is not lit.
            draw.AddRectFilled(min, max, Palette.U(Palette.Hover));
        }
        else if (IsLinked(row))
        {
            draw.AddRectFilled(min, max, Palette.U(Palette.Linked));
            // The linked tint adds an accent bar LinkedEdgeWidth wide at the row's left edge.
            draw.AddRectFilled(min, new Vector2(min.X + LinkedEdgeWidth, max.Y), Palette.U(Palette.LinkedEdge));
        }
    }

    /// <summary>
    /// At least 2 pixels even when scaling shrinks S(2). For example, S(2) = 1.5 gives 2.
    /// </summary>
    float LinkedEdgeWidth => MathF.Max(2, S(2));

    /// <summary>Same for a table row, which is the full width it was drawn with; called first in the row.</summary>
    void MarkTableRow(LinkRef row)
    {
        // Only linked rows that are not selected get this background and bar.
        if (!IsLinked(row) || IsSelectedRow(row))
        {
            return;
        }
        // RowBg1 sets the background colour of the current row.
        ImGui.TableSetBgColor(ImGuiTableBgTarget.RowBg1, Palette.U(Palette.Linked));
        // At the start of the row the cursor sits inside the first cell, so subtracting the cell
        // padding reaches the row's top-left corner. The bar is one text line tall plus padding
        // above and below.
        var p = ImGui.GetCursorScreenPos();
        var pad = ImGui.GetStyle().CellPadding;
        ImGui.GetWindowDrawList().AddRectFilled(
            new Vector2(p.X - pad.X, p.Y - pad.Y),
            new Vector2(p.X - pad.X + LinkedEdgeWidth, p.Y + ImGui.GetTextLineHeight() + pad.Y),
            Palette.U(Palette.LinkedEdge));
    }

    /// <summary>
    /// A single process links by its key, its group key and its executable path.
    /// </summary>
    static LinkRef ProcessRef(ProcessEntity p) => new(p.Key, ProcessSceneLayout.GroupKey(p), null, p.ExecutablePath);
    /// <summary>
    /// The group key is built from the upper-cased executable, so paths differing only in case give
    /// one key. For example, c:\x.exe becomes process-group:C:\X.EXE. The last argument marks the
    /// ref as standing for every process of that executable.
    /// </summary>
    static LinkRef ExecutableRef(string? exe, string key = "") => new(key, exe != null ? $"process-group:{exe.ToUpperInvariant()}" : null, null, exe, true);

    /// <summary>"Accepts connections" for a process's listening sockets, with the reachability said out loud:
    /// a socket bound to anything but loopback is seen by other machines too, and decided by the firewall.
    /// Null when the processes have none of these.</summary>
    string? DoorText(IEnumerable<string> processKeys)
    {
        // Returns null when network monitoring is off, just as when no sockets are found.
        if (!session.NetworkSnapshot.Enabled)
        {
            return null;
        }
        // An ordinal set gives a fast, case-sensitive key lookup for each flow.
        var keys = processKeys.ToHashSet(StringComparer.Ordinal);
        var sockets = session.NetworkSnapshot.Flows
            .Where(f => f.ProcessKey != null && keys.Contains(f.ProcessKey) && ProcessSceneLayout.Listening(f))
            .ToArray();
        if (sockets.Length == 0)
        {
            return null;
        }
        // A single non-loopback socket is enough to describe the processes as reachable from other
        // machines.
        var open = sockets.Any(f => !ProcessSceneLayout.Loopback(f.LocalAddress));
        // Lists at most 8 distinct protocol and port pairs and appends an ellipsis when there are
        // more. For example, 10 distinct pairs show 8 followed by ", …".
        var ports = string.Join(", ",
            sockets.Select(f => $"{f.Protocol} {f.LocalPort}").Distinct().Take(8))
            + (sockets.Select(f => f.Protocol + f.LocalPort).Distinct().Count() > 8 ? ", …" : "");
        return "Accepts connections: " + ports + " · " + (open
            ? "other machines can try to connect (the firewall decides)"
            : "only from this PC");
    }

    LinkRef? ProcessRefByKey(string? key)
    {
        if (key == null)
        {
            return null;
        }
        // A key missing from the snapshot still yields a bare ref, so rows can match it by key
        // alone.
        var p = session.ProcessSnapshot.Processes.FirstOrDefault(p => p.Key == key);
        return p != null ? ProcessRef(p) : new LinkRef(key, null, null);
    }

    /// <summary>
    /// Modes without a named label fall back to the enum name.
    /// </summary>
    static string ListLabel(ListMode mode) => mode switch
    {
        ListMode.BusyFolders => "Busy folders",
        ListMode.BusyPrograms => "Busy programs",
        ListMode.Ports => "Open ports",
        ListMode.Sizes => "Sizes",
        ListMode.FilesItTouches => "Files it touches",
        _ => mode.ToString()
    };

    /// <summary>
    /// Modes not listed here have no purpose text.
    /// </summary>
    static string ListPurpose(ListMode mode) => mode switch
    {
        ListMode.Programs => "every program, by CPU, memory or name",
        ListMode.Connections => "network connections and their traffic",
        ListMode.Files => "files in the map's folder: largest, newest, by type",
        ListMode.BusyFolders => "folders with the most changes right now",
        ListMode.BusyPrograms => "programs making the most file requests",
        ListMode.Ports => "programs that accept connections",
        ListMode.Sizes => "what fills the map's folder, as a tree",
        ListMode.FilesItTouches => "which files the traced program and its family use",
        _ => ""
    };

    /// <summary>Every status lamp, lit or not, in display order.</summary>
    Lamp[] Lamps()
    {
        // Display order: pinned custom recipe lamps in workspace and panel order, then old files,
        // regenerable, duplicates, listening programs, new countries, new programs online, and
        // recently started processes.
        var chips = new List<Lamp>();
        foreach (var tab in Settings.Workspaces)
        {
            foreach (var panel in tab.Panels)
            {
                // RecipeLamp may return null, in which case that panel adds no lamp.
                if (panel is { Kind: PanelKind.Custom, Pinned: true } && RecipeLamp(tab, panel) is { } recipe)
                {
                    chips.Add(recipe);
                }
            }
        }
        var folder = MapFolder(ActiveTab);
        var findings = scene?.Findings;
        // The old-files lamp needs both scene findings and a map folder, and it is lit only when
        // OldBytes is above 0.
        if (findings != null && folder.Length > 0)
        {
            // The focused path names the place when one is set; otherwise the map folder does.
            var name = Paths.Name(session.Focus.Length > 0 ? session.Focus : folder);
            chips.Add(new Lamp("old", "unchanged 3+ years",
                findings.OldBytes > 0 ? Bytes(findings.OldBytes) : "none",
                findings.OldBytes > 0,
                Palette.Warn,
                $"{Bytes(findings.OldBytes)} in {findings.OldFiles:N0} files in {name} not changed for over three years{(findings.Partial ? ", as far as the folder is loaded" : "")}.\nClick to colour the map by age with only those lit.",
                () =>
                {
                    // Switches the map to the age lens, isolates it at setting 5 and calls Changed
                    // so the new view takes effect.
                    Context.Lens = MapLens.Age;
                    lensIsolateFor = MapLens.Age;
                    lensIsolate = 5;
                    Changed();
                },
                ""));
        }
        // A default PreparedUtc has 0 ticks, so the space lamps wait until the summary has been
        // prepared.
        if (folder.Length > 0 && SpaceFor(folder) is { } space && space.PreparedUtc.Ticks > 0)
        {
            // The largest regenerable kind by bytes drives the click, which filters the map by the
            // first word of its label. For example, a label "A B" filters by "A". With no kinds,
            // the lamp has no action.
            var regenerable = space.RegenerableKinds.OrderByDescending(k => k.Bytes).FirstOrDefault();
            chips.Add(new Lamp("regenerable", "regenerable",
                space.Regenerable.Bytes > 0 ? Bytes(space.Regenerable.Bytes) : "none",
                space.Regenerable.Bytes > 0,
                Palette.Warn,
                $"{Bytes(space.Regenerable.Bytes)} in {space.Regenerable.Files:N0} files that their tools rebuild (debug symbols, precompiled headers and the like) in {Paths.Name(folder)}."
                    + (regenerable != null ? "\nClick to find the largest kind." : ""),
                regenerable == null ? null : () => SetMapFilterText(regenerable.Label.Split(' ')[0]),
                ""));
            // The duplicate group with the most extra bytes drives the click, which filters by its
            // name.
            var duplicate = space.Duplicates.OrderByDescending(d => d.Extra).FirstOrDefault();
            chips.Add(new Lamp("duplicates", "possible duplicates",
                space.DuplicateExtraBytes > 0 ? Bytes(space.DuplicateExtraBytes) : "none",
                space.DuplicateExtraBytes > 0,
                Palette.Warn,
                $"{Bytes(space.DuplicateExtraBytes)} in {space.DuplicateCopies:N0} extra copies: files with the same name and size (1 MiB or more). Contents are not compared."
                    + (duplicate != null ? "\nClick to find the largest group." : ""),
                duplicate == null ? null : () => SetMapFilterText(duplicate.Name),
                ""));
        }
        if (session.NetworkSnapshot.Enabled)
        {
            var listening = session.NetworkSnapshot.Flows
                .Where(f => f.ProcessKey != null && ProcessSceneLayout.Listening(f))
                .ToArray();
            // programs counts distinct listening processes, and reachable counts those with at
            // least one non-loopback socket.
            var programs = listening.Select(f => f.ProcessKey).Distinct().ToArray();
            var reachable = listening
                .Where(f => !ProcessSceneLayout.Loopback(f.LocalAddress))
                .Select(f => f.ProcessKey)
                .Distinct()
                .Count();
            chips.Add(DoorsLamp(programs.Length, reachable, programs.Length == 0 ? null : () =>
            {
                // The click selects the first listening program, but only if it is still in the
                // process snapshot.
                var process = session.ProcessSnapshot.Processes.FirstOrDefault(p => p.Key == programs[0]);
                if (process != null)
                {
                    SelectProcess(process);
                }
            }));
        }
        var places = session.Places;
        // up to five of today's first contacts, one line each.
        string Today(bool newProgram) => string.Join("\n", places.Firsts
            .Where(f => f.NewProgram == newProgram && f.Utc.ToLocalTime().Date == places.Day)
            .Take(5)
            .Select(f => $"{f.Utc.ToLocalTime():HH:mm} {f.Program} → {IpPlaces.CountryName(f.Country)}{(f.Owner.Length > 0 ? " · " + f.Owner : "")}"));
        // Needs a nonzero count today and at least one entry that is not a new program. The click
        // shows the country of the first such entry, and this lamp is always lit.
        if (places.FirstsToday > 0 && places.Firsts.FirstOrDefault(f => !f.NewProgram) is { } latest)
        {
            chips.Add(new Lamp("new-countries", "new countries · today",
                places.FirstsToday.ToString(),
                true,
                Palette.Network,
                $"{places.FirstsToday} times today a program connected to a country it had not used before:\n{Today(false)}\nClick to show only {IpPlaces.CountryName(latest.Country)}'s connections in every list.",
                () => ShowOnlyCountry(latest.Country),
                $"{places.FirstsToday} new countr{(places.FirstsToday == 1 ? "y" : "ies")} today"));
        }
        // The same as above for programs that went online for the first time. The click lists the
        // connections of the first such entry.
        if (places.NewProgramsToday > 0 && places.Firsts.FirstOrDefault(f => f.NewProgram) is { } newest)
        {
            chips.Add(new Lamp("new-online", "new online · today",
                places.NewProgramsToday.ToString(),
                true,
                Palette.Network,
                $"{places.NewProgramsToday} program{(places.NewProgramsToday == 1 ? "" : "s")} connected to the internet for the first time today:\n{Today(true)}\nClick to list {newest.Program}'s connections.",
                () => ShowProgramConnections(newest.Program),
                $"{places.NewProgramsToday} new online today"));
        }
        var now = DisplayNow;
        // Keeps processes whose start time is not estimated and that started 0 to 60 seconds
        // before DisplayNow, which excludes negative ages. They are ordered newest first, so the
        // click selects the most recent one.
        var started = session.ProcessSnapshot.Processes
            .Where(p => !p.StartTimeEstimated && (now - p.StartedUtc).TotalSeconds is >= 0 and < 60)
            .OrderByDescending(p => p.StartedUtc)
            .ToArray();
        // This lamp is always added; StartedLamp decides whether it is lit.
        chips.Add(StartedLamp(started.Length, started.FirstOrDefault()?.Name, started.Length == 0 ? null : () => SelectProcess(started[0])));
        return chips.ToArray();
    }

    /// <summary>Draws the lit lamps from x on, as far as limit allows; returns where the next item goes.</summary>
    float DrawStatusLamps(ImDrawListPtr draw, CanvasRect r, float x, float limit)
    {
        var fs = ImGui.GetTextLineHeight();
        var pad = S(6);
        var chip = MathF.Round(S(7));
        // refreshed at most 4 times a second.
        if (DateTime.UtcNow - lampsAt > TimeSpan.FromMilliseconds(250))
        {
            lampsAt = DateTime.UtcNow;
            litLamps = Lamps().Where(l => l.Lit).ToArray();
        }
        foreach (var lamp in litLamps)
        {
            var text = lamp.Text;
            // Width: padding, the square, a gap of S(5), the text, then padding again.
            var w = pad + chip + S(5) + ImGui.CalcTextSize(text).X + pad;
            // Stops at the first lamp that does not fit, so later lamps never skip ahead of it and
            // the order is kept.
            if (x + w > limit)
            {
                break;
            }
            ImGui.SetCursorScreenPos(new Vector2(x, r.Y + 1));
            // The lamp's id keeps each invisible button, which is always labelled "lamp", unique.
            ImGui.PushID("lamp" + lamp.Id);
            var click = ImGui.InvisibleButton("lamp", new Vector2(w, r.Height - 1));
            var hover = ImGui.IsItemHovered();
            var held = Pressed;
            ImGui.PopID();
            Record("lamp." + lamp.Id);
            Tip(lamp.Tip);
            // A click does nothing when the lamp has no action, or while Frozen is set.
            if (click && lamp.Act != null && !Frozen)
            {
                lamp.Act();
            }
            var (p0, p1) = StatusField(r, x, w);
            // Fill colour: held wins, then hovered with an action, then the raised colour.
            draw.AddRectFilled(p0, p1, Palette.U(held ? Palette.Card : hover && lamp.Act != null ? Palette.Hover : Palette.Raised));
            Bevel.Draw(draw, p0, p1, held ? Relief.Sunken : Relief.Raised);
            // the square is a solid colour at a glance, not a moving pixel.
            var cp = new Vector2(x + pad, r.Y + (r.Height - chip) / 2f);
            draw.AddRectFilled(cp, cp + new Vector2(chip), Palette.U(lamp.Color));
            Bevel.Draw(draw, cp, cp + new Vector2(chip), Relief.SoftSunken);
            draw.AddText(new Vector2(cp.X + chip + S(5), r.Y + (r.Height - fs) / 2f), Palette.U(Palette.Body), text);
            // Moves past this lamp and an S(6) gap, and the returned x is where the caller places
            // the next item.
            x += w + S(6);
        }
        return x;
    }
}
