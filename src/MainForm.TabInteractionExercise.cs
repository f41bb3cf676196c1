/*
 * Runs folder-tab, workspace-tab and stacked panel-tab interactions end to end inside the live
 * form, and records each outcome in the caller's checks list. It creates fixture folders on disk
 * and inserts a two-pane files workspace. It opens extra folder tabs with Ctrl+T, then drives
 * clicks, drags, middle-clicks, close buttons and reopen commands, waiting a few frames after each
 * so the UI settles before a Check reads state. Each workspace it opens is recorded in temporary,
 * so the finally block can close it, remove its saved copy and return to the starting tab even
 * when a step throws.
 */
using System.Security.Principal;
using System.Text.Json;

namespace BrariVo
{
    public sealed partial class MainForm : Form
    {
        internal async Task ExerciseTabInteractionAsync(string fixture, List<object> checks)
        {
            // Kept as an ID, not an index, because tabs are inserted and removed before the
            // finally block looks it up again.
            string original = ui.ActiveTab.Id;
            // IDs of the workspaces this method opens; cleanup closes and unsaves each one.
            var temporary = new List<string>();
            // The tab controls' own steps: checks, frames, keys and a drag between two points.
            var probe = new TabControlsProbe { checks = checks, form = this };
            // These local wrappers forward to the probe; PauseAsync waits a number of frames, not
            // milliseconds.
            void Check(bool value, string text) => probe.Check(value, text);
            Task PauseAsync(int count) => probe.WaitFrames(count);
            Task PressAsync(Keys key) => probe.PressKey(key);
            Task DragForExercise(System.Numerics.Vector2 from, System.Numerics.Vector2 to) => probe.Drag(from, to);
            try
            {
                string left = Path.Combine(fixture, "T1"), other = Path.Combine(fixture, "T2"),
                       third = Path.Combine(fixture, "T3");
                foreach (string directory in new[] { left, other, third }) Directory.CreateDirectory(directory);
                // The first folder gets 220 files so the list is long enough that pressing End has
                // to scroll, which the scroll check before reordering needs.
                for (int i = 0; i < 220; i++) File.WriteAllText(Path.Combine(left, $"tab-{i:000}.txt"), "owned tab fixture");

                WorkspaceTab files = WorkspaceLayout.CreateTwoPaneFilesTab();
                files.Context = ui.Context.Preferences();
                ui.InsertNewTab(files, new(), false);
                // Recorded right after insertion so cleanup still covers this tab if a later step
                // fails.
                temporary.Add(files.Id);
                // First and Last pick different panels only while the layout holds at least two
                // files panels.
                PanelState firstPanel = files.Panels.First(p => p.Kind == PanelKind.Files), secondPanel = files.Panels.Last(p => p.Kind == PanelKind.Files);
                ui.NavigateFilesForExercise(firstPanel.Id, left);
                ui.NavigateFilesForExercise(secondPanel.Id, other);
                await PauseAsync(5);
                ui.FocusFiles(firstPanel.Id);
                // The new folder tab is read back as the leaf's active panel, so this step expects
                // Ctrl+T to open and activate it in the focused panel's leaf.
                await PressAsync(Keys.T | Keys.Control);
                LayoutNode leaf = WorkspaceLayout.LeafOf(files.Layout, firstPanel.Id);
                string second = leaf.ActivePanel;
                ui.NavigateFilesForExercise(second, other);
                await PauseAsync(3);
                await PressAsync(Keys.T | Keys.Control);
                // The second Ctrl+T runs while the previous new tab is active, giving three folder
                // tabs in one leaf: T1, T2 and T3.
                string thirdPanel = leaf.ActivePanel;
                ui.NavigateFilesForExercise(thirdPanel, third);
                await PauseAsync(3);

                // Clicking the first tab makes it active again, so its folder is the one whose
                // scroll and selection are measured.
                await ClickForExercise(ui.ControlPoint("files.tab." + firstPanel.Id), MouseButtons.Left);
                ui.SetFilesFilter(firstPanel.Id, "*.txt", false);
                ui.FocusFiles(firstPanel.Id);
                await PauseAsync(5);
                await PressAsync(Keys.End);
                await PauseAsync(4);
                (int history, float scroll, string[] selected) before = ui.FolderStateForExercise(firstPanel.Id);
                // Stored so the check after the drag can tell whether the same leaf survived the
                // reorder or was rebuilt.
                string leafIdentity = ui.LeafIdentityForExercise(firstPanel.Id);
                Check(before.scroll > 0f && before.selected.Length == 1, "the active folder tab has a real scrolled selection before reordering");

                // The drop point is the first tab's corner plus (3, 10), just inside its left
                // edge, so the dragged third tab should land in front of it, at index 0.
                await DragForExercise(ui.ControlPoint("files.tab." + thirdPanel),
                    ui.ControlCorner("files.tab." + firstPanel.Id) + new System.Numerics.Vector2(3, 10));
                (int history, float scroll, string[] selected) reordered = ui.FolderStateForExercise(firstPanel.Id);
                Check(leaf.Panels[0] == thirdPanel && leaf.ActivePanel == firstPanel.Id,
                    "dragging an inactive folder tab inserts it without changing the active tab");
                // Scroll may differ by less than 2 units to absorb small float drift; selection
                // must match exactly.
                Check(ui.LeafIdentityForExercise(firstPanel.Id) == leafIdentity &&
                      Math.Abs(before.scroll - reordered.scroll) < 2 && before.selected.SequenceEqual(reordered.selected),
                      "folder reorder retains native leaf identity, scroll and selection");

                // The second tab is inactive here, so the check also confirms that the active tab
                // stays the first panel.
                await ClickForExercise(ui.ControlPoint("files.tab." + second), MouseButtons.Middle);
                await PauseAsync(3);
                Check(files.Panel(second) == null && leaf.ActivePanel == firstPanel.Id,
                    "middle-click closes the inactive folder tab only");
                await ClickForExercise(ui.ControlPoint("files.tab.close." + thirdPanel));
                await PauseAsync(3);
                Check(files.Panel(thirdPanel) == null && leaf.ActivePanel == firstPanel.Id,
                    "the visible X closes its folder tab without stealing focus");

                // Both other folder tabs are already closed, so this closes the last folder tab in
                // the leaf.
                await ClickForExercise(ui.ControlPoint("files.tab.close." + firstPanel.Id));
                await PauseAsync(3);
                string blank = leaf.ActivePanel;
                Check(blank != firstPanel.Id && files.Panel(blank) is { Folder: "", Kind: PanelKind.Files } &&
                      leaf.Panels.Count == 1, "closing the last folder tab leaves a fresh This PC tab");
                ui.FocusFiles(blank);
                // Run from the blank tab; the check expects the reopened folder to replace it, so
                // the leaf still holds one panel, under an ID that is neither old one.
                await PressAsync(Keys.Control | Keys.Shift | Keys.T);
                await PauseAsync(4);
                string recoveredId = leaf.ActivePanel;
                Check(recoveredId != firstPanel.Id && recoveredId != blank &&
                      files.Panel(recoveredId)?.Folder == left && leaf.Panels.Count == 1,
                    "Ctrl+Shift+T restores the folder over its untouched This PC with a fresh ID");
                // History is compared as a back count against the value taken before the reorder,
                // while the filter is the one set before pressing End.
                Check(files.Panel(recoveredId)?.Filter?.Text == "*.txt" &&
                      ui.FolderStateForExercise(recoveredId).Back == before.history,
                    "reopened folder retains its filter and navigation history");

                // Two blank workspaces are added and the files workspace is then reselected, so
                // both are inactive drag and close targets.
                WorkspaceTab firstTab = ui.NewTab("Blank", false);
                temporary.Add(firstTab.Id);
                WorkspaceTab secondTab = ui.NewTab("Blank", false);
                temporary.Add(secondTab.Id);
                ui.SwitchTab(ui.Tabs.ToList().FindIndex(t => t.Id == files.Id), false);
                await PauseAsync(3);
                // Workspace tab controls are named by position, so indices are looked up again
                // after every change.
                int firstIndex = ui.Tabs.ToList().FindIndex(t => t.Id == firstTab.Id);
                int secondIndex = ui.Tabs.ToList().FindIndex(t => t.Id == secondTab.Id);
                await DragForExercise(ui.ControlPoint("tab." + secondIndex),
                    ui.ControlCorner("tab." + firstIndex) + new System.Numerics.Vector2(3, 10));
                Check(ui.ActiveTab.Id == files.Id && ui.Tabs.ToList().FindIndex(t => t.Id == secondTab.Id) <
                      ui.Tabs.ToList().FindIndex(t => t.Id == firstTab.Id),
                    "workspace drag reorders an inactive target while preserving the active workspace");
                // The drag swapped the order, so the stale index would now point at the wrong tab.
                firstIndex = ui.Tabs.ToList().FindIndex(t => t.Id == firstTab.Id);
                await ClickForExercise(ui.ControlPoint("tab." + firstIndex), MouseButtons.Middle);
                await PauseAsync(3);
                Check(ui.Tabs.All(t => t.Id != firstTab.Id) && ui.ActiveTab.Id == files.Id,
                    "workspace middle-click closes the inactive workspace");
                secondIndex = ui.Tabs.ToList().FindIndex(t => t.Id == secondTab.Id);
                await ClickForExercise(ui.ControlPoint("tab.close." + secondIndex));
                await PauseAsync(3);
                Check(ui.Tabs.All(t => t.Id != secondTab.Id) && ui.ActiveTab.Id == files.Id,
                    "workspace X closes its target without switching workspaces");
                ExerciseScreenshot(Path.Combine(runtime, "tab-controls.png"));
                await PauseAsync(3);

                WorkspaceTab stackedTab = ui.NewTab("Blank", false);
                temporary.Add(stackedTab.Id);
                // The null-forgiving results assume each TryAdd succeeds; the later checks expect
                // the list, details and timeline panels to share one leaf.
                PanelState stackedList = WorkspaceLayout.TryAdd(stackedTab, PanelKind.List, null, DockZone.Right)!;
                PanelState details = WorkspaceLayout.TryAdd(stackedTab, PanelKind.Details, stackedList.Id, DockZone.Center)!;
                PanelState extra = WorkspaceLayout.TryAdd(stackedTab, PanelKind.Timeline, stackedList.Id, DockZone.Center)!;
                ui.SwitchTab(ui.Tabs.ToList().FindIndex(t => t.Id == stackedTab.Id), false);
                await PauseAsync(5);
                LayoutNode stackedLeaf = WorkspaceLayout.LeafOf(stackedTab.Layout, stackedList.Id);
                ExerciseScreenshot(Path.Combine(runtime, "tab-controls-stacked.png"));
                await PauseAsync(3);
                await ClickForExercise(ui.ControlPoint("panel.tab." + details.Id), MouseButtons.Middle);
                await PauseAsync(3);
                // Closed-panel count: 1 after this close, 2 after the next, then back down one per
                // reopen.
                Check(stackedTab.Panel(details.Id) == null && stackedLeaf.Panels.Count == 2 && ui.ClosedPanelsForExercise == 1,
                    "middle-click closes a stacked panel tab and remembers it");
                await ClickForExercise(ui.ControlPoint("panel.tab.close." + extra.Id));
                await PauseAsync(3);
                Check(stackedTab.Panel(extra.Id) == null && stackedLeaf.Panels.SequenceEqual([stackedList.Id]) &&
                      ui.ClosedPanelsForExercise == 2, "the stacked tab's X closes it");
                // The menu control name embeds the panel kind and ID; List matches the kind of the
                // stacked list panel.
                await ClickForExercise(ui.ControlPoint("panel.menu.List." + stackedList.Id));
                await PauseAsync(3);
                await ClickForExercise(ui.ControlPoint("panel.reopen"));
                await PauseAsync(4);
                // The first reopen brings back the timeline, the panel closed last, so reopening
                // goes last-closed first.
                Check(stackedTab.Panels.Any(p => p.Kind == PanelKind.Timeline) && stackedLeaf.Panels.Count == 2 &&
                      ui.ClosedPanelsForExercise == 1, "Reopen closed panel in the panel menu brings the last one back into its pane");
                // Which panel is active after the reopen is not fixed here, so the kind and ID are
                // read from the leaf.
                await ClickForExercise(ui.ControlPoint("panel.menu." + stackedTab.Panel(stackedLeaf.ActivePanel)!.Kind + "." + stackedLeaf.ActivePanel));
                await PauseAsync(3);
                await ClickForExercise(ui.ControlPoint("panel.reopen"));
                await PauseAsync(4);
                Check(stackedTab.Panels.Count == 3 && stackedLeaf.Panels.Count == 3,
                    "reopening twice restores both closed panels");
                PanelState reopenedDetails = stackedTab.Panels.First(p => p.Kind == PanelKind.Details);
                // Right-click opens the tab menu; the following click picks its entry for closing
                // the other tabs.
                await ClickForExercise(ui.ControlPoint("panel.tab." + reopenedDetails.Id), MouseButtons.Right);
                await PauseAsync(3);
                await ClickForExercise(ui.ControlPoint("panel.tab.menu.others." + reopenedDetails.Id));
                await PauseAsync(4);
                // Both reopens emptied the closed list, so closing the two other tabs brings the
                // count from 0 to 2.
                Check(stackedLeaf.Panels.SequenceEqual([reopenedDetails.Id]) && ui.ClosedPanelsForExercise == 2,
                    "the tab's right-click menu closes the other tabs");
            }
            finally
            {
                // Feeds an empty key before cleanup, so the last combination pressed above is not
                // left as the current key input.
                FeedKey(new(Keys.None), false);
                // The pattern match skips workspaces the steps already closed, such as the two
                // blank ones.
                foreach (string id in temporary) if (ui.Tabs.FirstOrDefault(t => t.Id == id) is { } tab) ui.CloseTab(tab);
                // The saved copy is removed for every recorded ID, including tabs closed during
                // the steps; nothing happens when applicationHost is null.
                foreach (string id in temporary) applicationHost?.RemoveSavedWorkspace(id);
                int index = ui.Tabs.ToList().FindIndex(t => t.Id == original);
                // If the starting tab no longer exists, the form stays on whatever tab closing
                // left active.
                if (index >= 0) ui.SwitchTab(index, false);
                await PauseAsync(3);
            }
        }
    }
}
