/*
 * Drives the running form through scripted interface checks and one update check, recording each
 * outcome in JSON files in the runtime folder. ExerciseUiAsync feeds synthetic input straight into
 * the form's own handlers (OnMouseMove, OnMouseDown, FeedKey). It also changes UI scale and client
 * size, docks and removes panels, and reads ImGui and renderer state back to judge what was drawn.
 * Every Assert goes through the route probe into one shared checks list, which is written with Ok
 * true at the end or Ok false with the exception text if any step throws. ExerciseUpdateAsync runs
 * one update check, writes its status, then either restarts into the update or closes.
 */
using Microsoft.Win32.SafeHandles;
using Microsoft.Data.Sqlite;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Numerics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Forms;
using DateTimeOffset = System.DateTimeOffset;
using Process = System.Diagnostics.Process;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Steps run strictly in sequence, and later steps depend on the state earlier ones leave
    /// behind. After the minimum-window block the scale is 2x; after the restore it is back to 1x
    /// and full size; the drawing-failure block leaves exactly one pending report for the review
    /// steps.
    /// </summary>
    private async Task ExerciseUiAsync()
    {
        // Shared by the route, source and verification probes so that every check, whichever
        // object records it, ends up in the same result file.
        var checks = new List<string>();
        // The interface checks' own steps: counted frames, screenshots, the source drawers'
        // toggles, reachable controls, hints and the settings popup's verification.
        var probe = new UiProbe { owner = this };
        var route = new SettingsRouteProbe { checks = checks, form = this };
        var sources = new InstrumentExercise { form = this, checks = checks };
        var verification = new InterfaceVerification { checks = checks, form = this };
        // Local shorthands keep the script readable; each one forwards to a probe or to a form
        // method.
        void Assert(bool value, string text) => route.Check(value, text);
        Task RenderFramesAsync(int count) => probe.WaitFrames(count);
        Task RenderPngAsync(string name) => CaptureShot(name);
        Task ClickToggle(string id) => sources.ClickSourceControl(id);
        Task ClickC(string id) => route.ClickControl(id);
        bool CustomTipOpen() => NativeTooltipIsVisible();
        Task CheckTipAsync(bool compact, string image, string label) => verification.VerifySettingsPopupAsync(label, image, compact);
        // One try covers the whole script, so a failed wait or a thrown check stops the run and
        // still produces a result file.
        try
        {
        // WaitUntil takes a timeout in milliseconds and throws TimeoutException when it runs out,
        // as the catches below show; the first process snapshot gets up to 12 s.
        await WaitUntil(() => session.ProcessSnapshot.Processes.Length != 0, 12000);
        Assert(processSnapshot.Processes.Length != 0, "processes usable without opening disk");
        // The timeout is swallowed on purpose so the Assert on the next line records the mismatch
        // as a check rather than ending the run at this point.
        try { await WaitUntil(() => session.NetworkSnapshot.Enabled == args.Contains("--network-smoke"), 10000); } catch (TimeoutException) { }
        Assert(session.NetworkSnapshot.Enabled == args.Contains("--network-smoke"), "network monitoring follows --network-smoke");
        // The source-drawer toggles are exercised only in a run started with --no-elevation.
        if (args.Contains("--no-elevation"))
        {
            ui.FocusPath();
            await RenderFramesAsync(3);
            await ClickToggle("process.toggle");
            // On timeout a screenshot is saved and the rethrown message carries the toggle's
            // point, the drawer's position and size, and the session state, so a failed pause can
            // be diagnosed from the result file alone.
            try { await WaitUntil(() => !session.ProcessEnabled && session.ProcessSnapshot.Mode.Contains("paused"), 5000); }
            catch (TimeoutException)
            {
                var panel = ui.Panels.FirstOrDefault(p => p.Id == "source");
                await RenderPngAsync("process-pause-timeout.png");
                throw new TimeoutException($"process drawer pause did not take effect (control {ui.ControlPoint("process.toggle")}, drawer {panel.Position}+{panel.Size}, enabled {session.ProcessEnabled}, mode {session.ProcessSnapshot.Mode})");
            }
            // Pausing stops process monitoring but must keep the list already collected.
            Assert(session.ProcessSnapshot.Processes.Length != 0, "process drawer pause keeps cached process identities");
            await ClickToggle("process.toggle");
            await WaitUntil(() => session.ProcessEnabled && !session.ProcessSnapshot.Mode.Contains("paused"), 5000);
            Assert(session.Workspace.ProcessMonitoring, "process drawer resume persists process monitoring");
            // The starting state is captured so the toggle test works whether network monitoring
            // began on or off; the two clicks return it to where it started.
            var initialNetwork = session.NetworkSnapshot.Enabled;
            await ClickToggle("network.toggle");
            await WaitUntil(() => session.NetworkSnapshot.Enabled == !initialNetwork, 5000);
            Assert(session.Workspace.NetworkMonitoring == !initialNetwork, "network drawer toggle persists its requested state");
            await ClickToggle("network.toggle");
            await WaitUntil(() => session.NetworkSnapshot.Enabled == initialNetwork, 5000);
            // With no elevation, no helper process may have started and file I/O must still be off
            // after both drawers were toggled.
            Assert(!session.Tracing.HelperProcessId.HasValue && !session.FileIoSnapshot.Enabled, "source drawers respect no-elevation and leave file I/O off");
            // The performance sample is the same one the chart plots; while a Performance panel is open the loop
            // must keep coming within its interval rather than only when the demand-driven poll happens to fire.
            var sampledAt = session.Machine.Snapshot.EndUtc;
            // The newest sample's end time must move past the one captured just above within 4 s;
            // the timeout message lists the pause flag, the demand and every open panel kind.
            try { await WaitUntil(() => session.Machine.Snapshot.EndUtc > sampledAt, 4000); }
            catch (TimeoutException) { throw new TimeoutException($"performance readings stopped while a Performance panel is open (paused {session.Machine.Paused}, demand {session.Demand}, panels {string.Join(",", settings.Workspaces.SelectMany(t => t.Panels).Select(p => p.Kind))})"); }
            Assert(!session.Machine.Paused && session.Demand.Machine, "performance readings keep coming while a Performance panel is open");
            await RenderPngAsync("source-controls-native.png");
            // A synthetic pointer move to half the width and a third of the height, followed by
            // six frames, before the drawer's content end is measured.
            OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, ClientSize.Width / 2, ClientSize.Height / 3, 0));
            await RenderFramesAsync(6);
            var sourcePanel = ui.Panels.First(p => p.Id == "source");
            var sourceContentEnd = ui.ControlPoint("source.content-end").Y;
            await RenderPngAsync("source-network-steady.png");
            ui.Escape(); await RenderFramesAsync(2);
            // The content must end below the drawer's top and at least 4 scaled pixels above its
            // bottom; at frameUiScale 1.5 that margin is 6 px.
            Assert(sourceContentEnd > sourcePanel.Position.Y && sourceContentEnd <= sourcePanel.Position.Y + sourcePanel.Size.Y - 4 * frameUiScale, $"network drawer content fits inside the drawer (content ends {sourceContentEnd:0}, drawer {sourcePanel.Position.Y:0}–{sourcePanel.Position.Y + sourcePanel.Size.Y:0})");
            // A second Escape and a switch to the first tab leave the UI where the scale checks
            // below expect to begin.
            ui.Escape();
            ui.SwitchTab(0, false);
            await RenderFramesAsync(3);
        }
        // Fractional scales, ending on 1x so the next loop starts from a whole scale. At each one
        // the ImGui minimum window size must stay finite and at least 1 px, and every panel must
        // lie inside the client area within 0.1 px.
        foreach (var scale in new[] { 0.99f, 0.75f, 0.83f, 1.25f, 1f })
        {
            settings.UiScale = scale;
            await RenderFramesAsync(3);
            var minimum = ImGuiNET.ImGui.GetStyle().WindowMinSize;
            Assert(float.IsFinite(minimum.X) && float.IsFinite(minimum.Y) && minimum.X >= 1 && minimum.Y >= 1, $"native frame retains valid window minimum after changing scale to {scale:0.00}x");
            Assert(ui.PanelGeometryMatches && ui.Panels.All(r => r.Position.X >= 0 && r.Position.Y >= 0 && r.Position.X + r.Size.X <= ClientSize.Width + .1f && r.Position.Y + r.Size.Y <= ClientSize.Height + .1f), $"fractional-scale panels fit after changing scale to {scale:0.00}x");
            await RenderPngAsync($"ui-scale-regression-{scale:0.00}.png");
        }
        // This loop waits a fixed 450 ms instead of counting frames before checking panel geometry
        // at each scale.
        foreach (var scale in new[] { 1f, 1.5f, 2f })
        {
            settings.UiScale = scale;
            await Task.Delay(450);
            Assert(ui.PanelGeometryMatches && ui.Panels.All(r => r.Position.X >= 0 && r.Position.Y >= 0 && r.Position.X + r.Size.X <= ClientSize.Width + .1f && r.Position.Y + r.Size.Y <= ClientSize.Height + .1f), $"actual ImGui panels fit at {scale:0.0}x");
            // The expected font size is 17.16 × scale × DPI / 96, rounded; at 1.5x and 96 DPI that
            // is 25.74, which rounds to 26.
            Assert(UiFonts.Description == "JetBrainsMono-Regular.ttf" && UiFonts.Mono.FontSize == MathF.Round(17.16f * scale * DeviceDpi / 96), $"bundled JetBrains Mono sets UI text at a 13 px em at {scale:0.0}x");
            await RenderPngAsync($"ui-{scale:0.0}.png");
            // The settings popup is checked only at 1x, in compact form when the client is
            // narrower than 900 logical pixels; at 144 DPI that threshold is 1350 device pixels.
            if (scale == 1f)
                await CheckTipAsync(ClientSize.Width < 900 * DeviceDpi / 96f, "settings-ui-1.0.png", "normal 1x");
        }
        // The interface keeps working at its smallest.
        var fullSize = ClientSize;
        // The previous size is kept in fullSize and restored further down, after the
        // minimum-window steps.
        ClientSize = new Size(960, 640);
        // This loop ends at 2x, so the toolbar, filter and stress checks below all run at the
        // minimum window and 2x.
        foreach (var scale in new[] { 1f, 1.5f, 2f })
        {
            settings.UiScale = scale;
            await Task.Delay(350);
            Assert(ui.PanelGeometryMatches && ui.Panels.All(r => r.Position.X >= 0 && r.Position.Y >= 0 && r.Position.X + r.Size.X <= ClientSize.Width + .1f && r.Position.Y + r.Size.Y <= ClientSize.Height + .1f), $"minimum window actual ImGui panels fit at {scale:0.0}x");
            await RenderPngAsync($"minimum-ui-{scale:0.0}.png");
        }
        // At the floor a blocked toolbar button strands its panel, so each button is checked where it sits now.
        foreach (var id in new[] { "map.folder", "view.freeze", "global.search", $"panel.filter.{ui.ActiveTab.MapPanel.Id}" })
        {
            // A control's point must fall inside the client area, using a strict less-than on
            // width and height.
            var control = ui.ControlPoint(id);
            Assert(control.X >= 0 && control.Y >= 0 && control.X < ClientSize.Width && control.Y < ClientSize.Height,
                "minimum 2x toolbar control remains reachable: " + id);
        }
        // The filter list is the longest popup the interface draws; at the minimum window and 2x it must fit
        // within the host like every other part, never overflowing off a small screen.
        ui.FocusFilters();
        await Task.Delay(250);
        await RenderPngAsync("minimum-filters-2.0.png");
        // The draw data is whatever ImGui produced for the last rendered frame, so the delay and
        // the screenshot above come first. Only draw lists whose owner name starts with "##Popup"
        // and that hold vertices are measured.
        var drawData = ImGuiNET.ImGui.GetDrawData();
        var popupSeen = false;
        for (var i = 0; i < drawData.CmdListsCount; i++)
        {
            var list = drawData.CmdListsRange[i];
            if (!list._OwnerName.ToString().StartsWith("##Popup", StringComparison.Ordinal) || list.VtxBuffer.Size == 0) continue;
            popupSeen = true;
            // Starting the bounds at the extremes lets the first vertex set both corners; the box
            // then has to lie inside the client area within half a pixel.
            var low = new Vector2(float.MaxValue);
            var high = new Vector2(float.MinValue);
            for (var j = 0; j < list.VtxBuffer.Size; j++)
            {
                low = Vector2.Min(low, list.VtxBuffer[j].pos);
                high = Vector2.Max(high, list.VtxBuffer[j].pos);
            }
            Assert(low.X >= -.5f && low.Y >= -.5f && high.X <= ClientSize.Width + .5f && high.Y <= ClientSize.Height + .5f, "minimum 2x filter popup geometry stays within the host");
        }
        // Without this check, a popup that never opened would pass the bounds test with no list
        // measured at all.
        Assert(popupSeen, "filter popup opens at minimum 2x size");
        // Escape is sent as a press and a release, with delays between them, to close the filter
        // popup.
        FeedKey(new KeyEventArgs(Keys.Escape), true);
        await Task.Delay(100);
        FeedKey(new KeyEventArgs(Keys.Escape), false);
        await Task.Delay(100);
        // The find list is its own scrollable table and hits its own columns; a settings-only shot never drew it.
        var errorsBefore = UiErrorCount;
        ui.SetSearch("a"); ui.FocusSearch();
        await RenderFramesAsync(3);
        var interrupted = ui.ActiveTab;
        var stressPanel = WorkspaceLayout.Add(interrupted, PanelKind.Performance, interrupted.MapPanel?.Id, DockZone.Bottom);
        var stressActivity = WorkspaceLayout.Add(interrupted, PanelKind.Timeline, stressPanel.Id, DockZone.Right);
        // Saving after both the additions and the removals keeps the stored workspace the same as
        // the drawn one.
        session.SaveSettings();
        await RenderFramesAsync(3);
        await RenderPngAsync("minimum-stress-2.0.png");
        Assert(UiErrorCount == errorsBefore, "the find list, a narrow activity chart and a Performance panel draw without a UI error at the minimum window and 2x (" + message + ")");
        ui.SetSearch(""); ui.Escape();
        // The Timeline is removed before the Performance panel it was docked beside.
        WorkspaceLayout.Remove(interrupted, stressActivity.Id); WorkspaceLayout.Remove(interrupted, stressPanel.Id);
        session.SaveSettings();
        await RenderFramesAsync(2);
        // A drawing bug in one panel must cost that panel its frame, not every panel and the window. The
        // failure reaches last-error.txt, and the next frame draws normally.
        var errorsBeforeFailure = UiErrorCount;
        var framesBeforeFailure = renderer.Stats.Frames;
        // Makes the next panel draw throw, so recovery can be checked.
        ui.TestFailNextPanel = true;
        await RenderFramesAsync(4);
        // A missing error file reads as an empty string, so the Contains test below fails instead
        // of throwing.
        var report = File.Exists(Path.Combine(runtime, "last-error.txt")) ? File.ReadAllText(Path.Combine(runtime, "last-error.txt")) : "";
        // A pass needs exactly one new error, at least three of the four frames drawn despite the
        // failure, a message starting "UI error" and the failure text in last-error.txt.
        Assert(UiErrorCount == errorsBeforeFailure + 1 && renderer.Stats.Frames >= framesBeforeFailure + 3 && message.StartsWith("UI error", StringComparison.Ordinal) && report.Contains("diagnostic UI failure inside a panel"),
            $"a panel that throws mid-frame is logged and shown while the window keeps drawing ({UiErrorCount - errorsBeforeFailure} errors, {renderer.Stats.Frames - framesBeforeFailure} frames, '{message}')");
        // Three further frames must add no error, so the failure was a single event.
        await RenderFramesAsync(3);
        Assert(UiErrorCount == errorsBeforeFailure + 1 && ui.PanelGeometryMatches, "frames after the recovered failure draw normally");
        // Clears the status message the failure left, before the next steps.
        session.ReportMessage("");
        FeedKey(new KeyEventArgs(Keys.Escape), true); await RenderFramesAsync(2); FeedKey(new KeyEventArgs(Keys.Escape), false); await RenderFramesAsync(2);
        // A left click in the middle of the map, sent as move, press and release with frames
        // between them, before the compact settings popup is checked at minimum 2x.
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)(ui.MapRect.X + ui.MapRect.Width * .5f), (int)(ui.MapRect.Y + ui.MapRect.Height * .5f), 0));
        OnMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, (int)(ui.MapRect.X + ui.MapRect.Width * .5f), (int)(ui.MapRect.Y + ui.MapRect.Height * .5f), 0));
        await RenderFramesAsync(2);
        OnMouseUp(this, new MouseEventArgs(MouseButtons.Left, 1, (int)(ui.MapRect.X + ui.MapRect.Width * .5f), (int)(ui.MapRect.Y + ui.MapRect.Height * .5f), 0));
        await RenderFramesAsync(2);
        await CheckTipAsync(true, "minimum-settings-2.0.png", "minimum 2x");
        // Back to the full size and 1x; the delay lets the layout settle before the report checks.
        ClientSize = fullSize;
        settings.UiScale = 1f; await Task.Delay(300);
        // The recovered drawing failure above leaves one report to review.
        await WaitUntil(() => reports.Pending.Length != 0, 3000);
        // There must be exactly one pending report, of kind "drawing", carrying the injected
        // failure's text.
        Assert(reports.Pending.Length == 1 && reports.Pending[0].Item2.Kind == "drawing" && reports.Pending[0].Item2.Error.Contains("diagnostic UI failure"), "a drawing error leaves one report for review");
        // The status bar's report entry opens the review, and the held report is gone the moment Don't send
        // is chosen.
        await RenderFramesAsync(2);
        await ClickC("status.report");
        await RenderFramesAsync(3);
        Assert(ui.ReportReviewOpen, "the status bar's error report entry opens the review");
        await RenderPngAsync("error-report-review.png");
        // The discard is confirmed both in memory and on disk through
        // ErrorReports.Pending(runtime), so a report left in the runtime folder would fail the
        // check.
        await ClickC("report.discard");
        await WaitUntil(() => reports.Pending.Length == 0, 3000);
        await RenderFramesAsync(2);
        Assert(reports.Outcome.StartsWith("Error report deleted", StringComparison.Ordinal) && ErrorReports.Pending(runtime).Length == 0, "Don't send deletes the report without sending it");
        Assert(!ui.ReportReviewOpen, "the review closes as soon as Don't send is chosen");
        // A control's hint shows a dot at its top-left corner; the pointer on that dot opens the hint, and moving
        // off the dot closes it again.
        var hintControl = ui.ControlPoint("status.performance");
        var hintCorner = ui.ControlCorner("status.performance");
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)hintControl.X, (int)hintControl.Y, 0));
        await RenderFramesAsync(4);
        Assert(!CustomTipOpen(), "hovering a control shows only its hint dot, not the hint");
        await RenderPngAsync("hint-dot.png");
        // The dot's centre is 4 scaled pixels right of and below the corner; with the scale back
        // at 1x that is 4 px on each axis.
        var dotCenter = hintCorner + new Vector2(4 * settings.UiScale);
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)MathF.Round(dotCenter.X), (int)MathF.Round(dotCenter.Y), 0));
        await RenderFramesAsync(4);
        Assert(CustomTipOpen(), "the pointer on the dot opens the hint");
        await RenderPngAsync("hint-open.png");
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)hintControl.X, (int)hintControl.Y, 0));
        await RenderFramesAsync(3);
        Assert(!CustomTipOpen(), "moving off the dot closes the hint");
        // Runs only when the scene holds a process group with more than one member; otherwise the
        // group checks are skipped.
        var group = scene.Items.FirstOrDefault(i => i.IsProcess && i.IsGroup && i.MemberKeys?.Length > 1);
        if (group != null)
        {
            ui.SelectItem(group);
            await WaitUntil(() => ui.Panels.Any(p => p.Id is "inspector" or "details"), 3000);
            Assert(selectedKey == group.Key, "group selection opens Details");
            // The first call expands the group; the second, after its members appear, collapses it
            // again.
            ui.ToggleGroup(group.Key, false);
            // Waits for a pin that is a process rather than a group and has the same process id as
            // the group's key.
            await WaitUntil(() => scene.Items.Any(i => i.IsProcess && !i.IsGroup && ((ProcessKey)i.Key)?.ProcessId == ((ProcessKey)group.Key)?.ProcessId), 5000);
            Assert(scene.Items.Any(i => i.IsProcess && !i.IsGroup && ((ProcessKey)i.Key)?.ProcessId == ((ProcessKey)group.Key)?.ProcessId), "expanded members are separate selectable pins");
            ui.ToggleGroup(group.Key, false);
            // Let at least one spatial sample expire before selecting an ordinary process; group summaries and
            // expanded members use distinct cell owners.
            await Task.Delay(350);
            // First throws when no snapshot process matches the group's key, which ends the run
            // with that exception.
            var process = processSnapshot.Processes.First(item => ProcessKeyIdentity.MatchProcess(group.Key, item.Key));
            ui.SelectProcess(process);
            // Selection is confirmed once ImGui wants the mouse and a Details or inspector panel
            // is open.
            await WaitUntil(() => ImGuiNET.ImGui.GetIO().WantCaptureMouse && ui.Panels.Any(p => p.Id is "inspector" or "details"), 5000);
            Assert(selectedKey == process.Key, "individual selection survives group collapse");
        }
        // Who talks to whom lives in the same List of connections: a drop-down picks which questions it asks.
        if (session.NetworkSnapshot.Enabled)
        {
            var listPanel = WorkspaceLayout.Add(ui.ActiveTab, PanelKind.List, ui.ActiveTab.MapPanel?.Id, DockZone.Bottom);
            // The drop-down changes how the list is built, and the build lands on a later sample, so for what
            // is actually listed the check waits for the list to have become the kind it was asked for.
            listPanel.ListOf = ListMode.Ports;
            // Waits until the list has been built as ports; the wait also ends early when there is
            // no listening socket to list.
            await WaitUntil(() => ui.HasControl("table.header.Reach") || !session.NetworkSnapshot.Flows.Any(ProcessSceneLayout.Listening), 5000);
            await RenderFramesAsync(3);
            Assert(!session.NetworkSnapshot.Flows.Any(ProcessSceneLayout.Listening) || ui.HasControl("table.header.Port"), "a List of open ports shows the listening sockets");
            await RenderPngAsync("ui-list-ports.png");
            if (ui.HasControl("table.header.Port"))
            {
                // Column 1 sorted descending is what a single click on the Port header must
                // produce.
                await ClickC("table.header.Port");
                Assert(listPanel.SortColumn == 1 && listPanel.SortDescending, "clicking the Port header sorts the ports in the panel, highest first");
            }
            listPanel.ListOf = ListMode.Connections;
            // The places are a shipped file read off disk, so wait for them rather than for the list.
            try { await WaitUntil(() => IpPlaces.Shared != null, 5000); } catch (TimeoutException) { }
            // The columns print once the list has changed to connections, so the check waits for those too.
            try { await WaitUntil(() => ui.HasControl("table.header.Country"), 5000); } catch (TimeoutException) { }
            // Extra settling time so the connection rows and their places are drawn before they
            // are read.
            await Task.Delay(1200);
            await RenderFramesAsync(3);
            // Connections count as remote when they have an address and the places lookup says the
            // address is not local.
            var remote = session.NetworkSnapshot.Flows.Where(f => f.RemoteAddress.Length > 0 && IpPlaces.Shared?.Lookup(f.RemoteAddress) is { IsLocal: false }).ToArray();
            Assert(IpPlaces.Shared != null, "the shipped IP data loads when network monitoring starts " + IpPlaces.LoadError);
            Assert(ui.HasControl("table.header.Country") && ui.HasControl("table.header.Owner"), "a List of connections has Country and Owner columns");
            // Passes when there are no such connections or when at least one has a known place.
            Assert(remote.Length == 0 || remote.Any(f => f.Place?.Known ?? false), $"connections to the internet show where their peer is registered ({remote.Length} such connections)");
            Assert(ui.HasControl("places.credit"), "the DB-IP credit shows with the places");
            // Clicking the Country header orders the connections by it. Country is only shown when the data
            // names one at all.
            if (ui.HasControl("table.header.Country"))
            {
                await ClickC("table.header.Country");
                await RenderFramesAsync(3);
                Assert(session.InvestigationRequest.ConnectionSortField == FilterField.Country, "clicking the Country header sorts the connections by country");
            }
            await RenderPngAsync("ui-list-connections.png");
            // The World panel: the shapes load off disk and the world is drawn.
            WorkspaceLayout.Remove(ui.ActiveTab, listPanel.Id);
            await RenderFramesAsync(2);
            var worldPanel = WorkspaceLayout.Add(ui.ActiveTab, PanelKind.World, ui.ActiveTab.MapPanel?.Id, DockZone.Bottom);
            try { await WaitUntil(() => WorldShapes.Shared != null, 5000); } catch (TimeoutException) { }
            await Task.Delay(800);
            await RenderFramesAsync(4);
            // The loaded shape set must hold exactly 177 countries; LoadError is appended to the
            // check text.
            Assert(WorldShapes.Shared?.Countries?.Length == 177, "the World panel's shapes load " + WorldShapes.LoadError);
            await RenderPngAsync("ui-world.png");
            // Uses whichever country WorldCountries lists first; the click test is skipped when
            // there is none or when WorldPointOf gives no point on the panel.
            var busiest = ui.WorldCountries().FirstOrDefault();
            if (busiest != null)
            {
                var point = ui.WorldPointOf(worldPanel.Id, busiest);
                if (point.HasValue)
                {
                    // One click keeps only that country in the panel's filter, and the same country again lets
                    // every country back in.
                    var at = point.Value;
                    // One click: move to the point, one frame, press and release at the same spot,
                    // then four frames so the filter change is drawn.
                    async Task Press() { OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, 0)); await RenderFramesAsync(1); OnMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, (int)at.X, (int)at.Y, 0)); OnMouseUp(this, new MouseEventArgs(MouseButtons.Left, 1, (int)at.X, (int)at.Y, 0)); await RenderFramesAsync(4); }
                    await Press();
                    // The filter is read after each click: the first must add a Country clause and
                    // the second must leave none.
                    var only = ui.PanelFilterOf(worldPanel.Id).Clauses.Any(c => c.Field == FilterField.Country);
                    await RenderPngAsync("ui-world-filtered.png");
                    await Press();
                    var cleared = !ui.PanelFilterOf(worldPanel.Id).Clauses.Any(c => c.Field == FilterField.Country);
                    Assert(only && cleared, $"clicking {busiest} on the World panel keeps only it in the panel's filter, and a second click every country again (only {only}, cleared {cleared})");
                }
            }
            // The World panel switches between now and today.
            if (ui.HasControl("world.span.1"))
            {
                await ClickC("world.span.1");
                await RenderFramesAsync(3);
                Assert(worldPanel.LongSpan, "the World panel switches to today");
                await RenderPngAsync("ui-world-today.png");
                await ClickC("world.span.0");
                await RenderFramesAsync(2);
                Assert(!worldPanel.LongSpan, "and back to now");
            }
            WorkspaceLayout.Remove(ui.ActiveTab, worldPanel.Id);
            await RenderFramesAsync(2);
            // Which programs talk to which: two processes of this account talking over this PC; selecting one
            // joins it to the program it reaches.
            var talking = session.NetworkSnapshot.Flows.Where(f => f.ProcessKey != null && f.State == "Established" && ProcessSceneLayout.Loopback(f.LocalAddress) && ProcessSceneLayout.Loopback(f.RemoteAddress)).ToArray();
            var talk = talking.Select(flow => (flow,
                match: talking.FirstOrDefault(other => other != flow && ((ProcessKey)other.ProcessKey)!.ProcessId != ((ProcessKey)flow.ProcessKey!)!.ProcessId
                    && ((ProcessKey)other.ProcessKey)!.UserSid == ((ProcessKey)flow.ProcessKey!)!.UserSid
                    && ((other.LocalPort == flow.RemotePort && other.RemotePort == flow.LocalPort && other.LocalAddress == flow.RemoteAddress && other.RemoteAddress == flow.LocalAddress)
                        || (other.LocalPort == flow.LocalPort && other.RemotePort == flow.RemotePort && other.LocalAddress == flow.LocalAddress && other.RemoteAddress == flow.RemoteAddress)))))
                .FirstOrDefault(pair => pair.match != null);
            if (talk.match != null)
            {
                // Both ends are looked up among the scene's pins by process id; First throws if
                // either has no pin.
                var from = scene.Items.First(i => ((ProcessKey?)i.Key)?.ProcessId == ((ProcessKey)talk.flow.ProcessKey!)!.ProcessId);
                var to = scene.Items.First(i => ((ProcessKey?)i.Key)?.ProcessId == ((ProcessKey)talk.match.ProcessKey!)!.ProcessId);
                ui.SelectItem(from);
                bool joined = false;
                // The timeout is swallowed so the Assert records the result; any link drawn for
                // either program counts as joined.
                try { await WaitUntil(() => ui.MapConnectionLinks().Any(link => link.Connection.Key == from.Key || link.Connection.Key == to.Key), 5000); joined = true; } catch (TimeoutException) { }
                await RenderPngAsync("ui-talk-lines.png");
                Assert(joined || from.Key == to.Key, "selecting a program joins it to the program it talks to on this PC");
                ui.ClearSelection();
                await RenderFramesAsync(2);
            }
        }
        // Each shortcut is sent as a key press, followed by 200 ms for ImGui to take the focus, a
        // check that it now wants text input, and the release.
        FeedKey(new KeyEventArgs(Keys.Control | Keys.F), true); await Task.Delay(200); Assert(ImGuiNET.ImGui.GetIO().WantTextInput, "Ctrl+F focuses search"); FeedKey(new KeyEventArgs(Keys.Control | Keys.F), false);
        FeedKey(new KeyEventArgs(Keys.Control | Keys.L), true); await Task.Delay(200); Assert(ImGuiNET.ImGui.GetIO().WantTextInput, "Ctrl+L focuses root path"); FeedKey(new KeyEventArgs(Keys.Control | Keys.L), false);
        ui.ClearSelection();
        // After the graphics are recreated, a few frames must draw and the scene must still have
        // visible instances.
        RecreateGraphics();
        await WaitUntil(() => renderer.Stats.Frames > 2, 5000);
        Assert(renderer.Stats.VisibleInstances > 0, "device recreation retains process scene");
        // Minimized, the frame count must not change over 300 ms.
        WindowState = FormWindowState.Minimized;
        var frame = renderer.Stats.Frames;
        await Task.Delay(300);
        Assert(renderer.Stats.Frames == frame, "minimized rendering suspended");
        // Restoring waits for panels to match their geometry and the client to be wider than 900
        // px again.
        WindowState = FormWindowState.Normal;
        await WaitUntil(() => ui.PanelGeometryMatches && ClientSize.Width > 900, 3000);
        // Reached only when every step before it returned; the list holds every check recorded
        // along the way.
        File.WriteAllText(Path.Combine(runtime, "ui-interaction-result.json"), JsonSerializer.Serialize(new { Ok = true, Checks = checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception exception)
        {
            // The exception's message is kept as the status message, and the full exception text
            // goes into the result file next to the checks made before it.
            message = exception.Message;
            File.WriteAllText(Path.Combine(runtime, "ui-interaction-result.json"), JsonSerializer.Serialize(new { Ok = false, Checks = checks, Error = exception.ToString() }, new JsonSerializerOptions { WriteIndented = true }));
            return;
        }
    }

    // Runs one update check, writes what it reported to update-exercise-result.json, and restarts into the
    // update when it can be installed.
    private async Task ExerciseUpdateAsync()
    {
        // The result file is written on both paths, so a caller always finds either a status or an
        // exception.
        var result = Path.Combine(runtime, "update-exercise-result.json");
        try
        {
            await updates.CheckAsync(true, CancellationToken.None);
            var status = updates.Status;
            // Records the phase, the version offered, the detail, whether it can be installed and
            // the running version, all read from the status after the check finishes.
            File.WriteAllText(result, JsonSerializer.Serialize(new { Phase = status.Phase.ToString(), offered = status.Release?.Version, detail = status.Detail, canInstall = status.CanInstall, running = AppVersion.Number }));
            // The form either restarts into the update or closes, so the run ends in both cases.
            if (status.CanInstall) RestartToUpdate();
            else Close();
        }
        catch (Exception exception)
        {
            // A thrown check is recorded with the phase "Exception" and the full exception text
            // before the form closes.
            File.WriteAllText(result, JsonSerializer.Serialize(new { Phase = "Exception", detail = exception.ToString() }));
            Close();
        }
    }
}
