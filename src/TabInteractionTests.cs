/*
 * Exercises workspace tab behavior through a chain of checks: reordering folder tabs within one
 * pane, closing and reopening folder tabs, panel-budget limits, a JSON round trip through
 * Normalize, the generic TabOrder list helpers, and closing and reopening docked panels. Every
 * check goes through the local ok helper. Later checks reuse the tab state that earlier ones leave
 * behind, so their order matters. The pass count is printed at the end.
 */
using System.Text.Json;

namespace BrariVo;

internal static class TabInteractionTests
{
    internal static void Run()
    {
        int n = 0;
        // Throws on the first failing check, with the check's text prefixed, so n counts only the
        // checks that passed before it.
        void ok(bool value, string text) { if (!value) throw new InvalidOperationException("Tab interaction: " + text); n++; }
        var tab = WorkspaceLayout.CreateTwoPaneFilesTab();
        var first = tab.Panels.First(p => p.Kind == PanelKind.Files);
        // These distinctive folder, filter, sort and column values let later checks see which
        // settings carry over to the placeholder and to the reopened tab.
        first.Folder = @"C:\One";
        first.Filter = new FilterQuery { Text = "*.txt" };
        first.SortColumn = 2;
        first.SortDescending = true;
        first.FilesColumns = "Column 0 Order=2\n";
        first.FilesViewInitialized = true;
        var second = WorkspaceLayout.OpenFolderTab(tab, first.Id, @"C:\Two");
        var third = WorkspaceLayout.OpenFolderTab(tab, first.Id, @"C:\Three");
        var files = WorkspaceLayout.LeafOf(tab.Layout, first.Id);
        // Makes first the active tab, so the reorder checks can confirm that activity follows the
        // panel ID rather than the position.
        files.Active = files.Panels.IndexOf(first.Id);
        // Keep the original objects so the check can confirm that reordering moves IDs only and
        // keeps the same panel records.
        var firstBefore = first; var secondBefore = second;
        // False inserts before the target, so moving third before first in [first, second, third]
        // gives [third, first, second].
        ok(WorkspaceLayout.ReorderInLeaf(tab, third.Id, first.Id, false) &&
           files.Panels.SequenceEqual(new[] { third.Id, first.Id, second.Id }),
            "insertion moves an inactive folder tab before an active tab");
        ok(files.ActivePanel == first.Id && ReferenceEquals(tab.Panel(first.Id), firstBefore) &&
           ReferenceEquals(tab.Panel(second.Id), secondBefore),
            "reorder retains active identity, records, filters and navigation owners");
        // A files panel outside this pane, taken from the two-pane tab's other pane.
        var lastFile = tab.Panels.Last(p => p.Kind == PanelKind.Files && p.Id != third.Id && p.Id != second.Id && p.Id != first.Id);
        // This snapshot proves that the refused cross-pane reorder leaves the whole tab unchanged,
        // not only the return value.
        var beforeBlankStrip = JsonSerializer.Serialize(tab);
        ok(!WorkspaceLayout.ReorderInLeaf(tab, third.Id, lastFile.Id, true) &&
           JsonSerializer.Serialize(tab) == beforeBlankStrip,
            "strip reorder cannot transfer a tab into another pane");
        // True inserts after the target, so moving third after second restores [first, second,
        // third].
        ok(WorkspaceLayout.ReorderInLeaf(tab, third.Id, second.Id, true) &&
           files.Panels.SequenceEqual(new[] { first.Id, second.Id, third.Id }) &&
           files.ActivePanel == first.Id,
            "moving after a target preserves the active tab");
        // Kept for later, to test a reopen that would have to add a panel to a full workspace.
        var middleClose = WorkspaceLayout.CloseFolder(tab, second.Id);
        ok(files.ActivePanel == first.Id && tab.Panel(second.Id) == null && files.Panels.Count == 2,
            "closing an inactive tab leaves the active tab alone");
        WorkspaceLayout.CloseFolder(tab, third.Id);
        // First is now the only tab in its pane, so closing it reports a placeholder ID for the
        // This PC tab that replaces it.
        var activeClose = WorkspaceLayout.CloseFolder(tab, first.Id);
        var placeholder = tab.Panel(activeClose.PlaceholderId)!;
        ok(placeholder != null && placeholder.Kind == PanelKind.Files && placeholder.Folder == "" && placeholder.Filter == null &&
           placeholder.Id != first.Id && files.Panels.Count == 1 && files.ActivePanel == placeholder.Id,
            "closing the final folder tab creates a fresh This PC in the same pane");
        ok(placeholder.SortColumn == 2 && placeholder.SortDescending && placeholder.FilesColumns == first.FilesColumns,
            "the replacement retains useful presentation settings");
        // Passing the placeholder ID lets the restore take over that untouched tab, so the pane
        // still holds one panel.
        var reopened = WorkspaceLayout.RestoreFolder(tab, activeClose, placeholder.Id)!;
        ok(reopened.Id != first.Id && reopened.Id != placeholder.Id && tab.Panel(placeholder.Id) == null &&
           files.Panels.Count == 1, "reopen replaces its untouched This PC with a fresh identity");
        ok(reopened.Folder == @"C:\One" && reopened.Filter?.Text == "*.txt" &&
           reopened.FilesColumns == first.FilesColumns, "reopen restores folder, filter, sort and columns");

        while (WorkspaceLayout.AllowsMore(tab)) WorkspaceLayout.OpenFolderTab(tab, reopened.Id, null);
        int full = tab.Panels.Count;
        // Restoring middleClose would need one more panel, so at the budget it returns null and
        // the count stays at full.
        ok(WorkspaceLayout.RestoreFolder(tab, middleClose, reopened.Id) == null && tab.Panels.Count == full,
            "a full pane refuses a growing reopen without discarding a live tab");
        // Closing lastFile leaves a placeholder in its pane, so the count is unchanged, and
        // restoring it swaps the placeholder out instead of adding one.
        var lastSaved = WorkspaceLayout.CloseFolder(tab, lastFile.Id);
        ok(WorkspaceLayout.RestoreFolder(tab, lastSaved, reopened.Id) != null && tab.Panels.Count == full,
            "placeholder replacement can reopen even at the panel budget");
        var saved = JsonSerializer.Deserialize<WorkspaceTab>(JsonSerializer.Serialize(tab))!;
        WorkspaceLayout.Normalize(saved, null);
        // Distinct IDs across all leaves must match the panel count, so no panel is dropped or
        // placed twice.
        ok(saved.Panels.Count == full &&
           saved.Layout.Leaves().SelectMany(l => l.Panels).Distinct().Count() == full,
            "close/reopen survives normalization without dropped or duplicate panels");

        // The identity key selector makes each string its own stable ID.
        var list = new List<string> { "one", "two", "three" };
        ok(TabOrder.Move(list, s => s, "three", "one", false) &&
           list.SequenceEqual(["three", "one", "two"]), "launcher insertion moves stable IDs");
        ok(!TabOrder.Move(list, s => s, "missing", "one", false) && !TabOrder.Move(list, s => s, "one", "one", true),
            "stale and self targets cannot change order");
        list.Add("added-while-dialog-open");
        // Unknown IDs like "deleted" and the second "two" are skipped, and the unlisted
        // "added-while-dialog-open" keeps its place after the ordered items.
        ok(TabOrder.Apply(list, s => s, ["two", "deleted", "two", "three", "one"]) &&
           list.SequenceEqual(["two", "three", "one", "added-while-dialog-open"]),
            "applying a stale organizer ignores deleted/duplicate IDs and retains concurrent additions");
        // Apply returns false when the requested order equals the current one.
        ok(!TabOrder.Apply(list, s => s, list.ToArray()), "applying the same order is a no-op");

        // Closing and reopening individual panels: place the remembered panel back where it was.
        var pt = WorkspaceLayout.CreateTab("Blank");
        var anchor = WorkspaceLayout.TryAdd(pt, PanelKind.List, null, DockZone.Right)!;
        // Center stacks details in anchor's pane, while Right below gives timeline a pane of its
        // own.
        var details = WorkspaceLayout.TryAdd(pt, PanelKind.Details, anchor.Id, DockZone.Center)!;
        var timeline = WorkspaceLayout.TryAdd(pt, PanelKind.Timeline, anchor.Id, DockZone.Right)!;
        int ptCount = pt.Panels.Count;
        var stack = WorkspaceLayout.LeafOf(pt.Layout, anchor.Id)!;
        // The result remembers the zone and the neighbor (Beside) that ReopenPanel uses to put the
        // panel back.
        var closedDetails = WorkspaceLayout.ClosePanel(pt, details.Id)!;
        ok(closedDetails.Zone == DockZone.Center && closedDetails.Beside == anchor.Id &&
           pt.Panel(details.Id) == null && stack.Panels.SequenceEqual([anchor.Id]),
            "closing a stacked panel remembers its pane and removes only it");
        var againDetails = WorkspaceLayout.ReopenPanel(pt, closedDetails)!;
        ok(againDetails.Kind == PanelKind.Details && ReferenceEquals(WorkspaceLayout.LeafOf(pt.Layout, againDetails.Id), stack) &&
           pt.Panels.Count == ptCount, "reopening puts a stacked panel back in its pane");
        var closedTimeline = WorkspaceLayout.ClosePanel(pt, timeline.Id)!;
        ok(closedTimeline.Zone == DockZone.Right && closedTimeline.Beside == anchor.Id &&
           pt.Layout.Leaves().Count() == 1, "closing a panel alone in its pane collapses the pane and remembers the side");
        var againTimeline = WorkspaceLayout.ReopenPanel(pt, closedTimeline)!;
        var paneAgain = WorkspaceLayout.LeafOf(pt.Layout, againTimeline.Id);
        // B of the root split is the right-hand pane, which matches the remembered Right zone.
        ok(pt.Layout.Leaves().Count() == 2 && !ReferenceEquals(paneAgain, WorkspaceLayout.LeafOf(pt.Layout, anchor.Id)) &&
           ReferenceEquals(pt.Layout.B, paneAgain),
            "reopening restores a separate pane on the same side");
        ok(WorkspaceLayout.ClosePanel(pt, "missing") == null, "closing a panel that is not in the tab does nothing");
        var closedAgain = WorkspaceLayout.ClosePanel(pt, againTimeline.Id)!;
        while (WorkspaceLayout.AllowsMore(pt)) WorkspaceLayout.TryAdd(pt, PanelKind.List, anchor.Id, DockZone.Center);
        ok(WorkspaceLayout.ReopenPanel(pt, closedAgain) == null, "a full workspace refuses to reopen a closed panel");

        Console.WriteLine($"PASS {n} tab interaction checks.");
    }
}
