/*
 * Runs in-process checks on FilesCurrentView, FileCommandTarget and the Details leaf of a two-pane
 * Files workspace, and prints the pass count once every check holds. The first false expectation
 * throws, so Run stops there. One case-insensitive selection set is reused across the view checks:
 * each Reconcile changes it in place, and it is refilled before later scenarios. The layout part
 * collapses the Details leaf, arranges the tab, saves and reloads it as JSON, normalizes it and
 * shows Details again, so each step depends on the state the previous one left.
 */
using System.Text.Json;

namespace BrariVo;

/// Executable checks for the extracted command state and keep the Files-only
/// Details presentation out of every other panel and workspace.
public static class FilesCommandTests
{
   public static void Run()
   {
      int checks = 0;
      // Counts each passing check and throws with the label on a failing one, so the printed total
      // is only reached when all checks pass.
      void Expect(bool value, string label)
      {
         if (!value) throw new InvalidOperationException("Files commands: " + label);
         checks++;
      }
      var a = Item(@"C:\Work\a.txt");
      var b = Item(@"C:\Work\b.txt");
      // OrdinalIgnoreCase makes paths that differ only in letter case count as one selected item.
      var selection = new HashSet<string>([a.Path, b.Path], StringComparer.OrdinalIgnoreCase);
      // Only a is visible under this view key, while the selection still holds both a and b.
      var generation = new FilesCurrentView("folder/filter-A", [a], listingReady: true);
      Expect(generation.Selected(selection).Select(entry => entry.Path)
         .SequenceEqual([a.Path]), "commands intersect stored selection with the visible rows");
      // Reconcile trims the caller's set in place, and the next check reads that same set.
      generation.Reconcile(selection);
      Expect(selection.SetEquals([a.Path]), "filtering removes the invisible item from selection");
      // RowsFor with any key other than the one the view was built for returns no rows, whether
      // the filter or the folder part differs.
      Expect(generation.RowsFor("folder/filter-B").Length == 0,
         "a filter transition cannot use the previous query's rows before redraw");
      Expect(generation.RowsFor("another-folder/filter-A").Length == 0,
         "a folder transition invalidates previous command rows");
      var empty = new FilesCurrentView("empty", [], listingReady: true);
      empty.Reconcile(selection);
      Expect(selection.Count == 0 && empty.Selected(selection).Length == 0,
         "an empty result has neither selection nor command targets");

      // The empty view's Reconcile cleared the set, so it is refilled to test the next view.
      selection.UnionWith([a.Path, b.Path]);
      // The label treats this Empty view as both the loading and the access-denied case.
      var loading = FilesCurrentView.Empty("loading");
      loading.Reconcile(selection);
      Expect(loading.RowsFor("loading").Length == 0 && selection.Count == 0,
         "loading and denied views discard actionable prior rows");
      selection.UnionWith([a.Path, b.Path]);
      // The rows are listed b then a, so the expected order b, a comes from the rows and not from
      // the selection set.
      var ordered = new FilesCurrentView("ready", [b, a], listingReady: true);
      Expect(ordered.Selected(selection).Select(entry => entry.Path)
            .SequenceEqual([b.Path, a.Path]),
         "keyboard and menu targets use displayed order");
      // Primary returns the cursor's row only while that path is still selected, so an empty
      // selection gives null even though a is visible.
      Expect(ordered.Primary(selection, a.Path)?.Path == a.Path,
         "Details follows the selected cursor row after sorting");
      Expect(ordered.Primary(new(StringComparer.OrdinalIgnoreCase), a.Path) is null,
         "an old cursor cannot keep Details populated after deselection");

      var sourcePaths = new[] { @"C:\Work\Child" };
      var captured = FileCommandTarget.Capture(sourcePaths[0], true, sourcePaths, "pane",
         "workspace", null);
      // The caller's array is changed after Capture, so Paths must hold its own copy of the
      // original path.
      sourcePaths[0] = @"C:\Elsewhere";
      Expect(captured.Paths.SequenceEqual([@"C:\Work\Child"]),
         "menu captures paths independently of caller mutation");
      Expect(captured.PasteDestination == @"C:\Work\Child", "Paste here targets the clicked child folder");
      // The second argument marks a directory: the folder itself is the paste target, while for a
      // file it is the parent, C:\Work.
      Expect(FileCommandTarget.Capture(a.Path, false, [a.Path], "pane", "workspace", null)
         .PasteDestination == @"C:\Work", "a file item pastes in its own parent");
      // The upper-case copy of a.Path collapses into the original and "relative" is dropped, which
      // leaves one path.
      Expect(FileCommandTarget.Capture(a.Path, false, [a.Path, a.Path.ToUpperInvariant(), "relative"],
         null, "w", null).Paths.Length == 1, "captured targets are qualified and deduplicated");

      var tab = WorkspaceLayout.CreateTwoPaneFilesTab();
      var details = tab.Panels.Single(p => p.Kind == PanelKind.Details);
      var panes = WorkspaceLayout.LeafOf(tab.Layout, details.Id);
      var area = new CanvasRect(0, 0, 1000, 800);
      var arranged = WorkspaceLayout.Arrange(tab.Layout, area, 1, 120);
      var visibleDetails = arranged.Leaves.Single(l => l.Leaf.ActivePanel == details.Id).Rect;
      // The ratio is read before collapsing, to show that hiding the leaf does not rewrite it.
      float storedRatio = tab.Layout.Ratio;
      panes.Collapsed = true;
      var collapsed = WorkspaceLayout.Arrange(tab.Layout, area, 1, 120);
      Expect(collapsed.Leaves.Count == arranged.Leaves.Count - 1
            && collapsed.Leaves.All(l => l.Leaf.ActivePanel != details.Id),
         "hidden Details leaves no arranged pane or action surface");
      // The lowest remaining leaf must reach the bottom of the 800-high area.
      Expect(collapsed.Leaves.Max(l => l.Rect.Y + l.Rect.Height) == area.Height,
         "Files receives the space of the hidden Details pane");
      Expect(tab.Panels.Contains(details) && tab.Layout.Ratio == storedRatio,
         "hiding preserves Details configuration and its split ratio");
      // The tab is saved and reloaded through System.Text.Json the way settings are, and then
      // normalized.
      var reloaded = JsonSerializer.Deserialize<WorkspaceTab>(
         JsonSerializer.Serialize(tab));
      WorkspaceLayout.Normalize(reloaded!);
      var reloadedPanes = WorkspaceLayout.LeafOf(reloaded!.Layout, details.Id);
      Expect(reloadedPanes.Collapsed && reloaded.Panels.Count == tab.Panels.Count,
         "hidden Details survives settings normalization without losing its panel");
      reloadedPanes.Collapsed = false;
      var restored = WorkspaceLayout.Arrange(reloaded.Layout, area, 1, 120)
         .Leaves.Single(l => l.Leaf.ActivePanel == details.Id).Rect;
      // Equality holds only if the split ratio survived the JSON round trip.
      Expect(restored == visibleDetails, "showing Details restores its previous size");
      // The original tab's Details leaf is still collapsed here, so the copy must keep that flag.
      Expect(WorkspaceLayout.Duplicate(tab).Layout.Leaves().Any(l => l.Collapsed),
         "independent workspace copies preserve the collapsed presentation");
      // All leaves are collapsed, and Normalize must still leave at least one leaf that Arrange
      // lays out.
      foreach (var leaf in reloaded.Layout.Leaves()) leaf.Collapsed = true;
      WorkspaceLayout.Normalize(reloaded);
      Expect(WorkspaceLayout.Arrange(reloaded.Layout, area, 1, 120).Leaves.Count > 0,
         "malformed all-hidden settings retain a usable visible pane");
      Console.WriteLine($"PASS {checks} files command and Details checks.");
   }

   /// <summary>
   /// Builds a non-directory entry by default. Its name comes from Paths.Name, and its remaining
   /// fields are fixed values these checks never read.
   /// </summary>
   internal static BrowseEntry Item(string path, bool directory = false)
      => new(path, Paths.Name(path), directory, 10, DateTime.UnixEpoch, false);
}
