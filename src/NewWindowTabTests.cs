/*
 * Drives a CompactUi over a three-tab session and records every call to its
 * OpenTabInNewWindowRequested hook, then checks that each new-window entry point (insert, preset,
 * folder operations, duplicate, program trace) hands the hook a tab plus opening flags while the
 * source window keeps its tab count and active tab. A second view built around the transferred tab
 * checks that the receiving side applies those flags. The file ends with plain in-window creation
 * and with the hook-less fallback, whose Trace output is captured through a temporarily attached
 * listener. Check throws on the first failed condition, so each later check assumes the earlier
 * ones held.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace BrariVo;

/// <summary>
/// The hook is the whole side effect in-memory window tabs may have: everything
/// that reaches the session always stays in this window.
/// </summary>
internal static class NewWindowTabTests
{
    internal static async Task RunAsync(string runtime)
    {
        int checks = 0;
        // Throws with the labelled condition on the first failure; only passing checks are counted
        // for the summary line at the end.
        void Check(bool value, string text)
        {
            if (!value) throw new InvalidOperationException("New window tabs: " + text);
            checks++;
        }

        using var app = new ApplicationSession(Path.Combine(runtime, "new-tabs"));
        var original = WorkspaceLayout.CreateTab("Blank");
        var inactive = WorkspaceLayout.CreateTab("Disk");
        // The inactive tab gets a folder and a camera so that the duplicate made from it later can
        // be compared field by field.
        inactive.MapPanel.Folder = @"C:\tab-fixture";
        inactive.Camera = [1, 2, 3, 4, 5, 6];
        var trace = WorkspaceLayout.CreateTab("Trace");
        // This Spectate subject matches the one traced later, so the trace path finds an existing
        // Trace tab to copy instead of building one.
        trace.Context = new() { Spectate = new SpectateTarget(SpectateKind.Application, @"C:\tab-fixture\program.exe", "program") };
        using var session = app.CreateView(new UserSettings { Workspaces = [original, inactive, trace] });
        using var ui = new CompactUi(session, () => { }, () => { }, () => { });
        // Hook calls are appended in order, so requests[0] through requests[5] below correspond to
        // the six new-window actions in sequence.
        List<(WorkspaceTab, NewTabOpening)> requests = [];
        ui.OpenTabInNewWindowRequested = (tab, opening) => requests.Add((tab, opening));

        // Baseline tab count; every new-window action must leave it unchanged, and only in-window
        // insertions add to it.
        int count = ui.Tabs.Count;
        var transferred = WorkspaceLayout.CreateTab("Disk");
        transferred.MapPanel.Folder = @"C:\tab-fixture";
        transferred.Context = new() { Focus = @"C:\tab-fixture", SelectedKey = "selected-item" };
        // With newWindow set, the tab goes to the hook and is not inserted here; the check also
        // expects it to be given its automatic name first.
        ui.InsertNewTab(transferred, new NewTabOpening(Rename: true, ReopenMap: true), newWindow: true);
        Check(requests.Count == 1 && ReferenceEquals(requests[0].Item1, transferred)
            && transferred.Name == CompactUi.AutomaticTabName(transferred),
            "the window hook receives the same named tab once");
        Check(ui.Tabs.Count == count && ReferenceEquals(ui.ActiveTab, original)
            && ReferenceEquals(session.ActiveTab, original),
            "the source window keeps its tab count and active tab");
        var request = requests[0].Item2;
        Check(request.Rename && request.ReopenMap && transferred.MapPanel.Folder == @"C:\tab-fixture"
            && transferred.Context.SelectedKey == "selected-item",
            "rename, map reopen and selection travel with the request");

        // The receiving view is built around the same tab object, as a separate window would be,
        // and is disposed before the source checks continue.
        using (var solo = app.CreateView(new() { Workspaces = [transferred] }))
        using (var receiving = new CompactUi(solo, () => { }, () => { }, () => { }))
        {
            // Applying the request's flags must select the tab, restore its selected key into the
            // view and start a rename with focus pending.
            receiving.ApplyNewTabOpening(requests[0].Item2);
            Check(ReferenceEquals(receiving.ActiveTab, transferred)
                && solo.SelectedKey == "selected-item" && receiving.RenameState == "renaming=True pendingFocus=True",
                "the solo window starts on the requested tab with its selection and name edit ready");
        }

        var preset = ui.NewTab("Programs", newWindow: true);
        Check(requests.Count == 2 && ReferenceEquals(requests[1].Item1, preset)
            && preset.Template == "Programs" && preset.Panels.Any(p =>
                p is { Kind: PanelKind.List, ListOf: ListMode.Programs }),
            "a Programs preset reaches the hook with its programs panel");

        // OpenFolderOperation only queues the work; the hook is reached once DispatchCommandsAsync
        // runs it, so the count is checked after dispatch.
        ui.OpenFolderOperation(CompactUi.FolderOperation.Sizes, @"C:\tab-fixture", newWindow: true);
        await ui.DispatchCommandsAsync();
        Check(requests.Count == 3
            && requests[2].Item1 is { Template: "Disk", MapPanel.Folder: @"C:\tab-fixture" }
            && requests[2].Item2.ReopenMap,
            "the size job opens its requested folder and asks to reopen the map");
        ui.OpenFolderOperation(CompactUi.FolderOperation.Files, @"C:\tab-fixture", newWindow: true);
        await ui.DispatchCommandsAsync();
        Check(requests.Count == 4 && requests[3].Item1.Panels.Single().FilesLocation.Query?.Folder == @"C:\tab-fixture"
            && requests[3].Item2.FocusQuery,
            "the files job carries its folder query and keyboard focus");

        var copy = ui.DuplicateTab(inactive, newWindow: true);
        Check(requests.Count == 5 && ReferenceEquals(requests[4].Item1, copy) && copy.Id != inactive.Id
            && copy.MapPanel?.Folder == @"C:\tab-fixture" && copy.Camera.SequenceEqual(inactive.Camera)
            && ReferenceEquals(ui.ActiveTab, original),
            "Duplicate copies the targeted inactive tab and leaves the source window in place");

        // TraceScopes staying empty shows the source application started no trace itself; the
        // TraceProgram flag carries it to the destination.
        await ui.StartProgramTraceFromUserAsync(
            new(SpectateKind.Application, @"C:\tab-fixture\program.exe", "program"), newWindow: true);
        Check(requests.Count == 6 && requests[5].Item1.Id != trace.Id
            && requests[5].Item1.Context?.Spectate?.Identity == @"C:\tab-fixture\program.exe"
            && requests[5].Item2.TraceProgram && app.TraceScopes.Length == 0,
            "an existing Trace tab is copied with its subject and the trace request goes to the destination");

        // The hook is still set here, so this checks that newWindow false bypasses it and builds
        // an equal preset with a new Id.
        var fallback = ui.NewTab("Programs", newWindow: false);
        Check(fallback.Id != preset.Id && fallback.Name == preset.Name
            && fallback.Panels.Select(p => p.Kind).SequenceEqual(preset.Panels.Select(p => p.Kind)),
            "the window and plain paths build the same preset with independent identities");
        // The original tab sits at index 0 and is active, so inserting after the active tab puts
        // the new one at index 1.
        Check(ui.Tabs.Count == count + 1 && ReferenceEquals(ui.Tabs[1], fallback)
            && ReferenceEquals(ui.ActiveTab, fallback) && ReferenceEquals(session.ActiveTab, fallback)
            && requests.Count == 6,
            "plain creation inserts after the active tab, selects it and leaves the hook alone");

        // Clearing the hook turns new-window requests into in-window insertions with a fallback
        // message.
        ui.OpenTabInNewWindowRequested = null;
        using var log = new StringWriter();
        using var listener = new TextWriterTraceListener(log);
        Trace.Listeners.Add(listener);
        try
        {
            var blank = ui.NewTab("Blank", newWindow: true);
            // Count plus two because the plain Programs tab above was already inserted in this
            // window.
            Check(ui.Tabs.Count == count + 2 && ReferenceEquals(ui.ActiveTab, blank)
                && session.Message == "A new window is unavailable. Opened the workspace in this window.",
                "without a hook, a new-window request inserts in the current window and reports the fallback");
            Check(log.ToString().Contains("A new window is unavailable. Opened the workspace in this window.", StringComparison.Ordinal),
                "the fallback is logged");
        }
        finally
        {
            // Removing the listener in finally keeps a failed check from leaving it attached to
            // the process-wide Trace.Listeners.
            Trace.Listeners.Remove(listener);
        }

        Console.WriteLine($"PASS {checks} new-window tab checks.");
    }
}
