using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Each call first clears ServiceWindowOpen and sets it again only after BeginPopupModal
    /// succeeds, so the flag is true only when the modal was actually drawn by this call.
    /// </summary>
    private void DrawServiceWindow()
    {
        ServiceWindowOpen = false;
        // serviceRequested is a one-shot request. It is cleared here so OpenPopup is issued only
        // once, and the old message is cleared. servicePolledUtc is set to DateTime.MinValue, as
        // the background actions also do when they finish, so the last poll time reads as the
        // earliest possible.
        if (serviceRequested)
        {
            serviceRequested = false;
            serviceMessage = "";
            servicePolledUtc = DateTime.MinValue;
            // ImGui uses the text after "###" as the popup's ID, so this string must match the
            // BeginPopupModal call below exactly.
            ImGui.OpenPopup("Background service###brarivo.service");
        }
        // The size is bounded by the viewport and scale, with 620 as the requested width. The
        // window is re-centred on every call because ImGuiCond.Always is used with a 0.5/0.5
        // pivot.
        Vector2 size = PopupGeometry.BoundedSize(viewport, scale, 620f);
        SetNextPinnedWindowSize("service", size.X, size.Y);
        ImGui.SetNextWindowPos(viewport / 2f, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        bool open = true;
        // Passing open by ref gives the modal a close button. BeginPopupModal returns false when
        // the popup is not open, and nothing else is drawn in that case.
        if (!ImGui.BeginPopupModal("Background service###brarivo.service", ref open,
            ImGuiWindowFlags.NoSavedSettings | ImGuiWindowFlags.NoScrollWithMouse | ImGuiWindowFlags.NoScrollbar))
        {
            return;
        }
        ServiceWindowOpen = true;
        PollService();
        // The body is capped at S(596), narrower than the 620 requested above. BeginPinnedBody is
        // paired with EndPinnedBody further down, and that width is reused for wrapping and for
        // the drive rows.
        float width = Math.Min(BeginPinnedBody("service"), S(596));
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + width);
        TextColored(Palette.Body, "An optional Windows service keeps file names from this PC's NTFS drives in memory and follows their changes, so Search covers whole drives without walking their folders.");
        Section("how it works");
        TextColored(Palette.Muted, "It reads each drive's file table and change journal: names, folders, sizes and times, never what is inside files. It normally retains names and folder links only. The date option below also retains last-write dates in memory. It writes no index and sends nothing. Maps receive sizes and times when requested. Answers include only folders this Windows account can list, checked as this account. It starts with Windows and keeps running when you exit BrariVo, so search is ready the moment BrariVo opens; Stop or Remove below ends it. Closing workspace windows keeps one tray launcher.");
        TextColored(Palette.Muted, "Installing needs administrator rights once. BrariVo copies itself to Program Files for it, because a service must not run a file your account can change.");
        Section("state");
        // This is the version the service reports, or "" when there is no status. An empty value
        // turns off the update offer below.
        string running = serviceStatus?.Version ?? "";
        // installed is assigned twice with different meanings. It first holds whether the service
        // reports search dates are on, and later whether the service is registered in any state.
        bool installed;
        switch (serviceState)
        {
            case IndexServiceState.NotInstalled:
                TextColored(Palette.Muted, "Not installed.");
                break;
            case IndexServiceState.Stopped:
                TextColored(Palette.Warn, "Installed, but stopped (Stop below, or Windows has not started it yet).");
                break;
            case IndexServiceState.Starting:
                TextColored(Palette.Muted, "Starting…");
                break;
            case IndexServiceState.Running:
                // A Running state with no status object means Windows reports the service running,
                // but it gave this account no answer.
                if (serviceStatus is not null)
                {
                    TextColored(Palette.Ok, "Running, version " + serviceStatus.Version
                        + (serviceStatus.MemoryBytes > 0 ? $" · {serviceStatus.MemoryBytes / 1048576.0:N0} MB of memory." : "."));
                    // The states "live" and "indexing" need no extra line. Any other state text is
                    // shown, in the warning colour when it starts with "update failed".
                    if (serviceStatus.State is not ("live" or "indexing"))
                    {
                        TextColored(serviceStatus.State.StartsWith("update failed", StringComparison.Ordinal)
                            ? Palette.Warn : Palette.Muted, Fit(serviceStatus.State, width));
                    }
                    // Each drive row is painted with the draw list at fixed scaled columns: root
                    // at 0, name count at S(60) and state at S(200). The Dummy reserves one line
                    // plus S(2) so layout moves past the painted text.
                    foreach (IndexDrive drive in serviceStatus.Drives)
                    {
                        Vector2 at = ImGui.GetCursorScreenPos();
                        float lineHeight = ImGui.GetTextLineHeight();
                        ImDrawListPtr list = ImGui.GetWindowDrawList();
                        ImGui.Dummy(new Vector2(width, lineHeight + S(2)));
                        list.AddText(at, Palette.U(Palette.Primary), drive.Root);
                        // A drive with zero files shows an empty count rather than "0 names".
                        string names = drive.Files > 0 ? $"{drive.Files:N0} names" : "";
                        list.AddText(at + new Vector2(S(60), 0), Palette.U(Palette.Body), names);
                        // Only states starting with "live" are muted. The state text is shortened
                        // to the width left after the S(200) column.
                        list.AddText(at + new Vector2(S(200), 0),
                            Palette.U(drive.State.StartsWith("live", StringComparison.Ordinal) ? Palette.Muted : Palette.Warn),
                            Fit(drive.State, width - S(200)));
                    }
                }
                else
                {
                    TextColored(Palette.Warn, "Running, but not answering BrariVo on this account.");
                }
                break;
            default:
                TextColored(Palette.Muted, "Checking…");
                break;
        }
        Section("search dates");
        // The checkbox shows the state reported by the service, not a local setting.
        installed = serviceStatus?.SearchDates == true;
        // The checkbox is disabled while busy, when frozen, when the service is not running, or
        // when the service does not list the "search-dates" feature. A null Features list counts
        // as missing.
        ImGui.BeginDisabled(serviceBusy || Frozen || serviceState != IndexServiceState.Running
            || serviceStatus?.Features?.Contains("search-dates") != true);
        // dates is a per-call copy of the reported state. Only a user toggle calls
        // SetServiceSearchDates, and otherwise the box keeps showing whatever the status says.
        bool dates = installed;
        if (Checkbox("Keep last-write dates in memory for sorting and date filters", ref dates))
        {
            SetServiceSearchDates(dates);
        }
        ImGui.EndDisabled();
        Record("service.search-dates");
        Tip("Off initially, for this installation. Uses extra memory so Search can filter and order all matching names by their actual modified dates before showing a page. Turning it off drops the retained dates. File sizes and contents are not retained by this option.");
        // An older running service that lacks the feature gets the update hint. Otherwise the note
        // depends on the checkbox and on whether DateMetadataState is exactly "ready".
        if (serviceState == IndexServiceState.Running && serviceStatus?.Features?.Contains("search-dates") != true)
        {
            TextDisabled("Update the service to enable date sorting and filters.", false);
        }
        else if (dates)
        {
            TextDisabled(serviceStatus?.DateMetadataState == "ready"
                ? "Dates ready. Changes are repaired from the file's actual last-write metadata."
                : "Dates are warming. Date-filtered coverage is partial until they are ready.", false);
        }
        else
        {
            TextDisabled("Names only. Modified-date sorting and filters remain available for dated saved scans.", false);
        }
        if (serviceMessage.Length > 0)
        {
            // Only messages starting with "Done" show as success. Error strings returned by the
            // setup calls, which are used directly as the message, show in the warning colour.
            TextColored(serviceMessage.StartsWith("Done", StringComparison.Ordinal)
                ? Palette.Ok : Palette.Warn, serviceMessage);
        }
        ImGui.PopTextWrapPos();
        EndPinnedBody("service");
        // The wrap position is pushed again after EndPinnedBody so the button row below the pinned
        // body wraps at the same width.
        ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + width);
        installed = serviceState is IndexServiceState.Running or IndexServiceState.Stopped or IndexServiceState.Starting;
        // An update is offered only when the running version is known and ReleaseSigning.IsNewer
        // judges this app's version newer. A stopped service with no status therefore never shows
        // "Update".
        bool needsUpdate = installed && running.Length > 0
            && ReleaseSigning.IsNewer(AppVersion.Number, running);
        // The first button is disabled when the service is installed, current and running, which
        // is the case that shows the "Installed" label.
        ImGui.BeginDisabled(serviceBusy || Frozen
            || (installed && !needsUpdate && serviceState == IndexServiceState.Running));
        bool quickStart = serviceState == IndexServiceState.Stopped;
        // Labels in order of precedence: not installed gives "Install", an update gives "Update to
        // <version>", stopped gives "Start", and anything else gives "Installed".
        if (Button(!installed ? "Install" : needsUpdate ? "Update to " + AppVersion.Number
            : quickStart ? "Start" : "Installed"))
        {
            // Stopped and current goes to StartService. An update while running goes through the
            // running service via UpdateService. Everything else uses the elevated setup,
            // including a fresh install and an update while stopped or starting, since needsUpdate
            // blocks the first branch.
            if (quickStart && !needsUpdate)
            {
                StartService();
            }
            else if (needsUpdate && serviceState == IndexServiceState.Running)
            {
                UpdateService();
            }
            else
            {
                ChangeService(true);
            }
        }
        ImGui.EndDisabled();
        Record("service.install");
        Tip(quickStart && !needsUpdate ? "Starts the background index again, without administrator rights. It also starts with Windows."
            : needsUpdate ? "The service fetches this version's signed release from api.releases.example, checks its signature as BrariVo's updater does, and restarts on it. A service from before 0.10.2 needs administrator rights once for this."
            : "Windows asks for administrator rights. BrariVo copies itself to Program Files, registers the service and starts it.");
        ImGui.SameLine();
        // Stop is enabled only while the service is Running or Starting.
        ImGui.BeginDisabled(serviceBusy || Frozen
            || serviceState is not (IndexServiceState.Running or IndexServiceState.Starting));
        if (Button("Stop"))
        {
            StopService();
        }
        ImGui.EndDisabled();
        Record("service.stop");
        Tip("Stops the background index until you start it here or Windows starts again, without administrator rights. Search then covers saved scans only.");
        ImGui.SameLine();
        ImGui.BeginDisabled(serviceBusy || Frozen || !installed);
        if (Button("Remove"))
        {
            ChangeService(false);
        }
        ImGui.EndDisabled();
        Record("service.remove");
        Tip("Windows asks for administrator rights. Stops the service, removes it and its copy in Program Files, and closes its icon.");
        ImGui.SameLine();
        // Close is never disabled, so the modal can be dismissed while a service action is still
        // in flight.
        if (Button("Close"))
        {
            ImGui.CloseCurrentPopup();
        }
        Record("service.close");
        if (serviceBusy)
        {
            ImGui.SameLine();
            TextDisabled("Waiting for Windows…", false);
        }
        ImGui.PopTextWrapPos();
        EndPopup();
    }

    /// <summary>
    /// Converts a size given at scale 1 into the current scale. For example, S(14) at scale 1.5 is
    /// 21.
    /// </summary>
    private float S(float value) => value * scale;

    private void SetServiceSearchDates(bool enabled)
    {
        // serviceBusy is set before Run so the service controls are disabled at once on the next
        // draw.
        serviceBusy = true;
        serviceMessage = "";
        Run(() => SetSearchDatesAsync(enabled));
    }

    private void UpdateService()
    {
        serviceBusy = true;
        serviceMessage = "";
        // The runtime folder and update channel are read into locals here, so the background task
        // uses the values from the moment of the click.
        string runtime = RuntimeFolder;
        string channel = Settings.UpdateChannel;
        Run(() => UpdateIndexServiceAsync(channel, runtime));
    }

    /// <summary>Registered, but stopped. Starting it elevates only when a plain start fails.</summary>
    private void StartService()
    {
        serviceBusy = true;
        serviceMessage = "";
        string runtime = RuntimeFolder;
        Run(async () =>
        {
            try
            {
                // A plain start through IndexClient.Control runs on the thread pool. Only when it
                // returns false does the elevated setup run, and a null result from that means
                // success.
                if (await Task.Run(() => IndexClient.Control(true)))
                {
                    serviceMessage = "Done: the service is starting. Its icon appears near the clock.";
                    return;
                }
                string? error = await IndexServiceSetup.RunElevatedAsync(true, runtime);
                serviceMessage = error ?? "Done: the service is installed and starting. Its icon appears near the clock.";
            }
            finally
            {
                serviceBusy = false;
                servicePolledUtc = DateTime.MinValue;
            }
        });
    }

    private void StopService()
    {
        serviceBusy = true;
        serviceMessage = "";
        Run(async () =>
        {
            try
            {
                // Stopping has no elevated fallback. A false result leaves a message that points
                // the user to Remove.
                bool stopping = await Task.Run(() => IndexClient.Control(false));
                serviceMessage = stopping
                    ? "Done: the service is stopping. Start, or restarting Windows, starts it again."
                    : "Windows did not allow the service to stop. Remove takes it away with administrator rights.";
            }
            finally
            {
                serviceBusy = false;
                servicePolledUtc = DateTime.MinValue;
            }
        });
    }

    private void ChangeService(bool install)
    {
        serviceBusy = true;
        serviceMessage = "";
        string runtime = RuntimeFolder;
        Run(async () =>
        {
            try
            {
                // Install and removal both go through the elevated setup. A null return means
                // success, and any other string is shown as the message.
                string? error = await IndexServiceSetup.RunElevatedAsync(install, runtime);
                serviceMessage = error ?? (install
                    ? "Done: the service is installed and starting. Its icon appears near the clock."
                    : "Done: the service is removed.");
            }
            finally
            {
                serviceBusy = false;
                servicePolledUtc = DateTime.MinValue;
            }
        });
    }

    internal static float Clamp(float value, float min, float max)
    {
        // Math.Clamp throws when min exceeds max, so that case returns min instead. For example,
        // Clamp(5, 10, 8) gives 10.
        return max < min ? min : Math.Clamp(value, min, max);
    }
    internal string RenameState => $"renaming={renameTab is not null} pendingFocus={renameFocus}";
    public bool SourcePanelOpen => sourcePanel is not null;

    public void OpenSource(string id, float? anchor = null)
    {
        // The process, network and file I/O ids all open the single "monitoring" panel.
        if (id is "processes" or "network" or "fileio") id = "monitoring";
        sourcePanel = id;
        sourceFocus = true;
        // An explicit anchor wins. Otherwise the panel is placed S(40) left of the recorded status
        // button, and "history" uses the monitoring button. If neither exists, the previous anchor
        // is kept.
        if (anchor is { } pointer) sourceAnchor = pointer;
        else if (controls.TryGetValue("status." + (id == "history" ? "monitoring" : id), out Vector2 button))
        {
            sourceAnchor = button.X - S(40);
        }
    }

    private void ToggleSource(string id, float anchor)
    {
        // The comparison uses the raw id before aliasing. So toggling "processes" while
        // "monitoring" is open reopens the panel instead of closing it.
        if (sourcePanel == id)
        {
            sourcePanel = null;
        }
        else
        {
            OpenSource(id, anchor);
        }
    }

    private static string Fit(string text, float width) => FitText(text, width, keepEnd: false);
    private static string FitStart(string text, float width) => FitText(text, width, keepEnd: true);
    private static string FitText(string text, float width, bool keepEnd)
    {
        // Keeps count characters, the last ones with a leading ellipsis when keepEnd is set,
        // otherwise the first ones with a trailing ellipsis. A cut that would split a surrogate
        // pair moves so that the whole pair is dropped.
        string Shortened(int count)
        {
            int cut = keepEnd ? text.Length - count : count;
            if (cut > 0 && cut < text.Length && char.IsSurrogatePair(text, cut - 1))
                cut += keepEnd ? 1 : -1;
            return keepEnd ? "…" + text[cut..] : text[..cut] + "…";
        }

        // Empty or already fitting text is returned unchanged. A width narrower than the ellipsis
        // alone gives "".
        if (text.Length == 0 || ImGui.CalcTextSize(text).X <= width) return text;
        if (width < ImGui.CalcTextSize("…").X) return "";
        int low = 0, high = text.Length;
        while (low < high)
        {
            // Rounding up makes low = count always move forward, so the binary search ends on the
            // largest count whose shortened form fits. For example, low 0 and high 1 tests count
            // 1. A result of 0 yields just "…".
            int count = (low + high + 1) / 2;
            if (ImGui.CalcTextSize(Shortened(count)).X <= width) low = count;
            else high = count - 1;
        }
        return Shortened(low);
    }

    /// <summary>
    /// Each threshold is where rounding would reach the next format. 9_995 shows "10.0k" instead of
    /// "9,995", 99_950 shows "100k", and 9_999_500 shows "10M". Also, 12_345 shows "12.3k" and
    /// 12_500_000 shows "12.5M".
    /// </summary>
    private static string Count(double value) => value switch
    {
        >= 9_999_500 => $"{value / 1e6:0.#}M",
        >= 99_950 => $"{value / 1e3:0}k",
        >= 9_995 => $"{value / 1e3:0.0}k",
        _ => $"{value:N0}"
    };

    /// <summary>
    /// Values below 10 keep an optional decimal, so 3.14 shows "3.1" and 2.0 shows "2". From 10 to
    /// below 100 the value is rounded, and 100 and above use Count.
    /// </summary>
    private static string Rate(double value) => value switch
    {
        >= 100 => Count(value),
        >= 10 => $"{value:0}",
        _ => $"{value:0.#}"
    };

    private static string Ago(DateTime utc, DateTime now) => InstrumentProjector.Duration(now - utc) + " ago";

    /// <summary>
    /// Places the next item so it ends width before the right padding edge. It never places it left
    /// of the current cursor, so it cannot overlap the previous item.
    /// </summary>
    private void RightAligned(float width) =>
        ImGui.SameLine(Math.Max(ImGui.GetCursorPosX(), ImGui.GetWindowWidth()
            - ImGui.GetStyle().WindowPadding.X - width));

    /// <summary>
    /// Passing true to CalcTextSize skips any "##" suffix, so hidden IDs do not widen the button.
    /// </summary>
    private static float ButtonWidth(string label) => ImGui.CalcTextSize(label, true).X + ImGui.GetStyle().FramePadding.X * 2;

    /// <summary>Keeps a label and its neighbours together instead of stranding one at the right edge.</summary>
    private void Flow(string nextLabel, float width = 0)
    {
        // Without an explicit width, the label is measured up to "##", plus frame padding on both
        // sides and S(4).
        if (width <= 0)
        {
            int end = nextLabel.IndexOf("##", StringComparison.Ordinal);
            width = ImGui.CalcTextSize(end >= 0 ? nextLabel[..end] : nextLabel).X
                + ImGui.GetStyle().FramePadding.X * 2 + S(4);
        }
        float line = ImGui.GetCursorScreenPos().X + ImGui.GetContentRegionAvail().X;
        // SameLine is called only when the previous item's right edge, plus item spacing and
        // width, still fits. Otherwise the next item starts a new line.
        if (ImGui.GetItemRectMax().X + ImGui.GetStyle().ItemSpacing.X + width <= line) ImGui.SameLine();
    }

    /// <summary>
    /// Each segment is its text plus S(14), the same width Segmented uses. The extra S(2) covers
    /// the S(1) inset on each side.
    /// </summary>
    private float SegmentWidth(string[] labels) =>
        labels.Sum(l => ImGui.CalcTextSize(l).X + S(14)) + S(2);

    /// <summary>Aligns one column after every label in that menu, whatever those labels contain.</summary>
    private float MenuDetailOffset(IEnumerable<string> labels) =>
        ImGui.GetCursorPosX()
        + labels.Select(label => ImGui.CalcTextSize(label, true).X).DefaultIfEmpty(0).Max()
        + S(12);

    /// <summary>
    /// The width comes from the prefix plus the label with the most characters, plus the rounded
    /// S(22) and S(20) padding.
    /// </summary>
    private float ChoiceWidth(string prefix, string[] labels) =>
        ImGui.CalcTextSize(prefix + labels.MaxBy(l => l.Length)!).X + MathF.Round(S(22)) + S(20);

    private int Choice(string id, string prefix, string[] labels, int current, string[] tips, string record)
    {
        int result = current;
        // current is clamped only for display, so an out-of-range value still shows a label. The
        // loop below reads tips by index for every label, so tips needs at least as many entries
        // as labels.
        if (Field(id, prefix + labels[Math.Clamp(current, 0, labels.Length - 1)], ChoiceWidth(prefix, labels),
            null, null, tips[Math.Clamp(current, 0, tips.Length - 1)]))
        {
            ImGui.OpenPopup(id + "-choice");
        }
        Record(record);
        // The body font is pushed whether or not the popup opens, and PopFont below always
        // balances it.
        UiFonts.Push(UiFonts.Body);
        if (ImGui.BeginPopup(id + "-choice"))
        {
            float tipAt = MenuDetailOffset(labels);
            for (int i = 0; i < labels.Length; i++)
            {
                if (ImGui.Selectable(labels[i] + "##" + id + i, i == current))
                {
                    result = i;
                }
                Record(record + "." + i);
                // Each option has a different length, so its description is aligned after the widest option
                // instead of wherever that option's own label happens to end.
                ImGui.SameLine(tipAt);
                TextDisabled(tips[i], false);
            }
            EndPopup();
        }
        ImGui.PopFont();
        // Returns the clicked index, or current when nothing was picked.
        return result;
    }

    /// <summary>Segments that share an outline, so they read as one group rather than separate buttons.</summary>
    private int Segmented(string id, string[] labels, int current, string[]? tips = null, bool enabled = true,
        string? record = null)
    {
        int result = current;
        ImGui.PushID(id);
        float height = MathF.Round(S(22));
        // The segments are invisible buttons placed by hand from origin. Afterwards the cursor
        // goes back to origin and a Dummy of the total width makes layout treat the group as one
        // item.
        Vector2 origin = ImGui.GetCursorScreenPos();
        float total = SegmentWidth(labels);
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        float x = origin.X + S(1);
        float labelHeight = ImGui.GetTextLineHeight();
        for (int i = 0; i < labels.Length; i++)
        {
            float segment = ImGui.CalcTextSize(labels[i]).X + S(14);
            ImGui.SetCursorScreenPos(new Vector2(x, origin.Y));
            ImGui.BeginDisabled(!enabled);
            // Clicks and hover are ignored when disabled, so a disabled group always returns
            // current.
            bool clicked = ImGui.InvisibleButton(labels[i], new Vector2(segment, height)) && enabled;
            bool hovered = ImGui.IsItemHovered() && enabled;
            bool latched = i == current || (enabled && Pressed);
            ImGui.EndDisabled();
            if (tips is not null)
            {
                Tip(tips[i]);
            }
            if (record is not null)
            {
                Record(record + "." + i);
            }
            if (clicked)
            {
                result = i;
            }
            Vector2 min = new(x, origin.Y), max = new(x + segment, origin.Y + height);
            TabLook.Draw(draw, min, max, latched, hovered);
            Vector4 tone = !enabled ? Palette.Faint : TabLook.Ink(latched, hovered);
            float depth = latched ? Bevel.Line : 0;
            // The label sits S(7) in, half of the S(14) padding, and is centred vertically. It
            // shifts down and right by Bevel.Line when latched, for a pressed look.
            draw.AddText(new Vector2(x + S(7) + depth, origin.Y + (height - labelHeight) / 2 + depth),
                Palette.U(tone), labels[i]);
            x += segment;
        }
        ImGui.SetCursorScreenPos(origin);
        ImGui.Dummy(new Vector2(total, height));
        ImGui.PopID();
        return result;
    }

    private bool IconButton(string id, Icon icon, string tip, bool enabled = true, bool active = false,
        float? size = null, bool framed = false, bool dropdown = false, bool linked = false, bool hot = false)
        => IconButton(id, icon, tip, scale, enabled, active, size, framed, dropdown, linked, hot);

    internal static bool IconButton(string id, Icon icon, string tip, float scale, bool enabled = true,
        bool active = false, float? size = null, bool framed = false, bool dropdown = false, bool linked = false,
        bool hot = false)
    {
        // The default size is 22 at scale 1, rounded to whole pixels. A dropdown button is 30 ×
        // scale wide to make room for its caret.
        float dim = size ?? MathF.Round(22 * scale);
        ImGui.BeginDisabled(!enabled);
        bool clicked = ImGui.InvisibleButton(id, new Vector2(dropdown ? 30 * scale : dim, dim));
        bool hovered = ImGui.IsItemHovered();
        bool latched = enabled && (active || Pressed);
        ImGui.EndDisabled();
        Vector2 min = ImGui.GetItemRectMin(), max = ImGui.GetItemRectMax();
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        // The linked style takes precedence and is drawn only when enabled. Otherwise a bevelled
        // background appears only when framed, latched or hovered.
        if (linked && enabled)
        {
            draw.AddRectFilled(min, max, Palette.U(Palette.Linked));
            draw.AddRect(min, max, Palette.U(Palette.LinkedEdge));
        }
        else if (framed || latched || (enabled && hovered))
        {
            draw.AddRectFilled(min, max, Palette.U(latched ? Palette.Card
                : enabled && hovered ? Palette.Hover : Palette.Raised, latched || hovered ? 1 : .92f));
            // Framed buttons switch between sunken and flat. Unframed ones switch between pressed
            // and raised.
            Bevel.Draw(draw, min, max, framed ? (latched ? Relief.Sunken : Relief.Flat)
                : latched ? Relief.Pressed : Relief.Raised);
        }
        Vector2 c = (min + max) / 2f + (latched ? new Vector2(Bevel.Line) : Vector2.Zero);
        // A hot icon (a favourite already kept, say) stays lit in the watch colour.
        uint color = Palette.U(!enabled ? Palette.Faint : linked ? Palette.LinkedEdge
            : hot ? Palette.Watched : hovered || active ? Palette.Primary : Palette.Body);
        // With a dropdown, the icon moves 4 × scale left and a 7 × scale caret is drawn 8 × scale
        // right of centre.
        DrawIcon(draw, icon, c - new Vector2(dropdown ? 4 * scale : 0, 0), dim * .5f, color, scale);
        if (dropdown) DrawIcon(draw, Icon.Down, c + new Vector2(8 * scale, 0), 7 * scale, color, scale);
        Tip(tip);
        return clicked && enabled;
    }

    /// <summary>
    /// Instance shortcut that supplies this window's scale.
    /// </summary>
    private void DrawIcon(ImDrawListPtr draw, Icon icon, Vector2 c, float r, uint color) =>
        DrawIcon(draw, icon, c, r, color, scale);
}
