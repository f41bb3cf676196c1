/*
 * Runs a chain of self-checks on settings migration, file view sizing, toolbar folding and result
 * selection. It throws on the first failed condition, and otherwise prints how many checks passed.
 * The sections share state in order. The settings loaded after migration are saved and reloaded
 * for every view step, then serialized again as the base for the version 17 documents. The same
 * result items object carries its selection from one block into the next. Every settings file is
 * written as settings.json in an item-polish folder under the runtime directory.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariVo;

public static class ItemPolishTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        string root = Path.Combine(runtime, "item-polish");
        // The folder must exist before the first File.WriteAllText below. CreateDirectory does
        // nothing if it is already there.
        Directory.CreateDirectory(root);
        var source = TestTabs.Own(WorkspaceLayout.CreateTab("Files"), "My files");
        var files = source.Panels.First(p => p.Kind == PanelKind.Files);
        files.FilesViewMode = FilesViewMode.Tiles;
        // Step -1 in Tiles mode, saved as version 16, is the legacy shape that the next check
        // expects Load to turn into step 3 at version 30.
        files.ItemViewStep = -1;
        var old = new UserSettings { Version = 16, Workspaces = [source],
            FilesDefaults = new FilesViewDefaults(-1, false, "", true, 184f, FilesViewMode.Tiles, -1) };
        File.WriteAllText(Path.Combine(root, "settings.json"), JsonSerializer.Serialize(old));
        var migrated = UserSettings.Load(root);
        Check(migrated.Version == 30
            && migrated.Workspaces.Single().Panels.First(p => p.Kind == PanelKind.Files).ItemViewStep == 3,
            "v16 tiles migrate to the first square size", ref checks);
        Check(migrated.FilesDefaults.ItemViewStep == 3,
            "v16 default tile mode survives migration", ref checks);

        // Each step is saved and loaded back. The mode is List below 3 and Tiles from 3 up, which
        // matches the Zoom checks further down, where 0 is the list and 3 is the first tile step.
        foreach (int step in FileViewGeometry.Steps)
        {
            var value = migrated.Workspaces.Single().Panels.First(p => p.Kind == PanelKind.Files);
            value.ItemViewStep = step;
            value.FilesViewMode = step < 3 ? FilesViewMode.List : FilesViewMode.Tiles;
            migrated.Save(root);
            var mixedVersion = UserSettings.Load(root);
            var mixedFiles = mixedVersion.Workspaces.Single().Panels.First(p => p.Kind == PanelKind.Files);
            Check(mixedFiles.ItemViewStep == step, "each exact view size survives restart", ref checks);
            // The tab is opened from the reloaded workspace and panel id. The null-conditional
            // makes a null tab fail the check instead of throwing.
            var opened = WorkspaceLayout.OpenFolderTab(mixedVersion.Workspaces.Single(), mixedFiles.Id, null);
            Check(opened?.ItemViewStep == step, "new folder tabs inherit the exact view size", ref checks);
        }
        Check(FileViewGeometry.TileSide(6) == 1024 && FileViewGeometry.TileSide(3) == 128,
            "physical tile sizes match the chosen endpoints", ref checks);
        // Zoom takes a step and a direction. Zooming in from 0 jumps straight to 3, skipping 1 and
        // 2, and zooming out from 3 returns straight to 0.
        Check(FileViewGeometry.Zoom(0, 1) == 3 && FileViewGeometry.Zoom(3, -1) == 0,
            "the first zoom enters tiles and the reverse returns directly to the ordinary list", ref checks);
        Check(FileViewGeometry.Zoom(0, -1) == 0 && FileViewGeometry.Zoom(6, 1) == 6,
            "zoom stops at the list and largest tile endpoints", ref checks);

        // Room and chip widths are given unscaled and multiplied by the scale in Fit, so the same
        // folding order must hold at every scale; for example, 320 at 1.5 becomes 480.
        foreach (float scale in new[] { 1f, 1.5f, 2f })
        {
            var wide = Fit(360, scale);
            Check(wide.Edit && wide.ViewSort && wide.Places, "a wide Files toolbar shows all groups", ref checks);
            var withoutPlaces = Fit(320, scale);
            Check(withoutPlaces.Edit && withoutPlaces.ViewSort && !withoutPlaces.Places,
                "Terminal and Favourite fold first", ref checks);
            var compact = Fit(250, scale);
            Check(compact.Edit && !compact.ViewSort && !compact.Places,
                "View and Sort fold next", ref checks);
            var minimum = Fit(132, scale);
            Check(!minimum.Edit && !minimum.ViewSort && !minimum.Places, "the edit group folds last", ref checks);
            // A 128-unit chip is requested in a 132-unit pane. The check expects the chip to be
            // given a positive width below the scaled request, so it is shrunk rather than
            // dropped.
            var withChip = Fit(132, scale, 128);
            Check(withChip.Chip > 0 && withChip.Chip < 128 * scale,
                "an active filter chip fits beside the fixed buttons in a narrow pane", ref checks);
        }

        // Steps 1 and 2 lie between the list and the first tile size. Each pass writes them into a
        // version 17 document built by editing the JSON of the migrated settings.
        foreach (int size in new[] { 1, 2 })
        {
            var node = JsonNode.Parse(JsonSerializer.Serialize(migrated))!;
            node["Version"] = 17;
            node["FilesDefaults"]!["ItemViewStep"] = size;
            // The mode is written as the enum's numeric value.
            node["Workspaces"]![0]!["Panels"]![0]!["FilesViewMode"] = (int)FilesViewMode.List;
            node["Workspaces"]![0]!["Panels"]![0]!["ItemViewStep"] = size;
            // The Windows array holds one record with a duplicated workspace and the same size as
            // its Quick Find step, so the window migration path is covered too.
            var all = new WorkspaceWindowRecord { Workspaces = [WorkspaceLayout.Duplicate(source)], QuickFindViewStep = size };
            node["Windows"] = JsonNode.Parse(JsonSerializer.Serialize(new[] { all }));
            File.WriteAllText(Path.Combine(root, "settings.json"), node.ToJsonString());
            var migratedList = UserSettings.Load(root);
            Check(migratedList.Workspaces[0].Panels[0].ItemViewStep == 0
                && migratedList.FilesDefaults.ItemViewStep == 0,
                "retired enlarged-list settings become the ordinary list through the settings owner", ref checks);
            var migratedWindow = migratedList.Windows.Single();
            Check(migratedWindow.QuickFindViewStep == 0,
                "retired Quick Find icon sizes restore to the ordinary list", ref checks);
        }

        // The legacy layout has a weighted name column and a 90-wide second column in a 500-wide
        // view. The expected fixed name width is 500 - 90 = 410.
        Check(FilesViewDefaults.FixedColumns("RefScale=13\nColumn 0 Weight=1 Visible=1\nColumn 1 Width=90 Visible=1", 500, 13)
            .Contains("Width=410"), "legacy weighted name width becomes fixed without changing its measured size", ref checks);

        // Selection and cursor are tracked by path, so they survive Replace reordering the rows.
        // In these checks, Select's second flag toggles and its third extends a range.
        var results = new CompactUi.ResultItems();
        var alpha = NameHit("a"); var beta = NameHit("b"); var gamma = NameHit("c");
        results.Replace([alpha, beta, gamma]);
        results.Select(1, false, false);
        results.Replace([gamma, beta, alpha]);
        Check(results.Selected.SetEquals([beta.Path]) && results.Cursor == beta.Path,
            "refresh reordering preserves identity-based selection", ref checks);
        // After the reversal the order is gamma, beta, alpha. Extending from the beta cursor to
        // index 2 selects beta and alpha, not gamma.
        results.Select(2, false, true);
        Check(results.Selected.SetEquals([beta.Path, alpha.Path]),
            "shift selection follows the displayed order after refresh", ref checks);
        results.Replace([alpha]);
        Check(results.Selected.SetEquals([alpha.Path]),
            "a removed result leaves only eligible selected identities", ref checks);
        results.Replace([]);
        Check(results.Selected.Count == 0 && results.Cursor == "",
            "an empty replacement clears action targets", ref checks);

        results.Replace([alpha, beta, gamma]);
        // Alpha is selected first and gamma is then toggled in, so gamma becomes the primary.
        results.Select(0, false, false); results.Select(2, true, false);
        Check(results.PrimaryHit?.Path == gamma.Path, "the most recently selected result is primary", ref checks);
        results.Select(2, true, false);
        Check(results.PrimaryHit?.Path == alpha.Path, "toggling the primary off chooses a remaining selected result", ref checks);
        // The cursor is moved directly and ReconcilePrimary is called, as happens when keyboard
        // focus moves without selecting.
        results.Cursor = gamma.Path; results.ReconcilePrimary();
        Check(results.PrimaryHit?.Path == alpha.Path, "moving keyboard focus without selecting preserves the selection primary", ref checks);
        // The record copy keeps the path but is a new instance. ReferenceEquals proves the primary
        // now points at the replacement object.
        var refreshedAlpha = alpha with { Bytes = 77 };
        results.Replace([refreshedAlpha, beta, gamma]);
        Check(ReferenceEquals(results.PrimaryHit, refreshedAlpha), "replacement refreshes the primary metadata without changing selection", ref checks);
        results.Replace([]);
        Check(results.PrimaryHit is null, "empty results have no inspection primary", ref checks);

        // The entry ids 1 and 2 carry alpha's and beta's paths. The key selector turns an id into
        // a string, so the map key "2" resolves to beta.
        var indexed = new CompactUi.IndexedItemView();
        indexed.Source = new[]
        {
            new DiskEntry(1, alpha.Path, @"C:\fixture", alpha.Name, false, 1, null, 0, 1, null),
            new DiskEntry(2, beta.Path, @"C:\fixture", beta.Name, false, 1, null, 0, 1, null)
        };
        indexed.Items.Replace([alpha, beta]);
        indexed.ObserveMapSelection("2", true, entry => entry.Id.ToString());
        Check(indexed.Items.Selected.SetEquals([beta.Path]) && indexed.Items.PrimaryHit?.Path == beta.Path,
            "an external map selection selects the corresponding indexed row and inspection primary", ref checks);
        indexed.Items.Select(0, false, false);
        // With the flag false, the map is not focused, and the selection made in the indexed list
        // must stay.
        indexed.ObserveMapSelection("2", false, entry => entry.Id.ToString());
        Check(indexed.Items.Selected.SetEquals([alpha.Path]),
            "an indexed list keeps its own selection while another file view has focus", ref checks);
        indexed.ObserveMapSelection("2", true, entry => entry.Id.ToString());
        Check(indexed.Items.Selected.SetEquals([beta.Path]),
            "returning focus to the map restores linked selection even when its key is unchanged", ref checks);
        // No entry id matches this key, so the linked selection is emptied.
        indexed.ObserveMapSelection("outside", true, entry => entry.Id.ToString());
        Check(indexed.Items.Selected.Count == 0 && indexed.Items.PrimaryHit is null,
            "a map selection outside the displayed rows clears indexed selection and its footer count", ref checks);

        Console.WriteLine($"Item polish checks passed: {checks}");
    }
    static void Check(bool condition, string description, ref int checks)
    {
        // The description names the failed check in the exception.
        if (!condition) throw new InvalidOperationException("Item polish: " + description);
        checks++;
    }
    /// <summary>
    /// Both the room and the chip width are multiplied by the scale before FitFilesToolbar is
    /// called.
    /// </summary>
    static CompactUi.FilesToolbarFit Fit(float room, float scale, float chip = 0) =>
        CompactUi.FitFilesToolbar(room * scale, scale, false, chip * scale);
    /// <summary>
    /// Builds a fixture hit whose path is the name under C:\fixture, giving each name a distinct
    /// path to select by.
    /// </summary>
    internal static NameHit NameHit(string name) => new(@"C:\fixture\" + name, name, false, 1, null, "", DateTime.UtcNow, false, true);
}
