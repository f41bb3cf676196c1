/*
 * Runs the checks for the Files view columns and stops at the first failure: each local `Check`
 * throws `InvalidOperationException` with the check's text, or counts a pass, and the total is
 * printed at the end. The checks cover column keys and texts, `Normalize`/`Toggle`, cell texts,
 * saved settings and a version-24 upgrade, layout string edits, folder sorts, and real Dear ImGui
 * frames. A unique folder under `runtime` is used for the folder listing, the settings file and
 * the MCP rows. The frame helpers each draw one whole `NewFrame`…`Render` frame with an
 * eight-column table, and pass results back through `ref` structs so callers can read them between
 * frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using ImGuiNET;

namespace BrariVo;

// Checks for the eight columns of Files view: their keys and texts, saved settings and layouts,
// sorting, and the Dear ImGui table they drive.
public static partial class FilesColumnsTests
{
    /// <summary>
    /// Four column lines without UserIDs, where Size (column 1) has Order=0 and Name has Order=1,
    /// so Size sits left of Name; the widths 240, 110, 126, 64 are what the legacy table run
    /// expects to read back.
    /// </summary>
    private const string LegacyLayout = "Column 0 Width=240 Order=1\nColumn 1 Width=110 Order=0\nColumn 2 Width=126 Order=2\nColumn 3 Width=64 Order=3";

    // The default widths, each column under its own identity, in the order they sit from the left.
    private static readonly string DefaultLayout = string.Join('\n', new[] { 240, 140, 126, 64, 64, 126, 100, 72 }
        .Select((width, i) => $"Column {i} UserID=0x{i + 1:X8} Width={width} Order={i}"));

    /// <summary>
    /// `runtime` is the folder that receives the scratch folder; the checks run in order and share
    /// `now`, `root`, `heat` and `original`, so later checks depend on the values set up by earlier
    /// ones.
    /// </summary>
    public static void Run(string runtime)
    {
        // Incremented only by the local `Check`, including the checks that `FittedCellAutoFit`
        // makes through the delegate it is given.
        int checks = 0;
        // A zero share gives an empty track, but a share as small as 0.0001 of 46 still gets one
        // whole pixel.
        Check(CompactUi.ShareFillWidth(0, 46) == 0f, "a zero share leaves the size track empty");
        Check(CompactUi.ShareFillWidth(0.0001, 46) == 1f, "a small positive size share still fills a pixel");
        // At scale 1 the offset switches from 0 to 54 between widths 138 and 139; at scale 2, with
        // every input doubled, it is 108, twice 54.
        Check(CompactUi.SizeShareTextOffset(138, 85, 1) == 0f
            && CompactUi.SizeShareTextOffset(139, 85, 1) == 54f
            && CompactUi.SizeShareTextOffset(278, 170, 2) == 108f,
            "all size cells reserve the same scaled bar and gap once the column fits the longest usual label");

        // The four default keys; they are reused as the expected default list and as the shown
        // list for the table runs.
        string[] original = ["name", "size", "modified", "type"];
        // Column indices used later follow this order: 4 is opens, 5 created, 6 kind and 7 age.
        Check(FilesColumnSet.Keys.SequenceEqual([.. original, "opens", "created", "kind", "age"])
            && FilesColumnSet.Titles.SequenceEqual(["Name", "Size", "Modified", "Type", "Opens", "Created", "Kind", "Age"])
            && FilesColumnSet.DefaultShown.SequenceEqual(original),
            "the eight columns and the four defaults are in declaration order");

        // Example: ["age","nope","size","age"] gives ["name","size","age"]: "nope" is dropped,
        // "age" is kept once, "name" is added, and the result follows declaration order rather
        // than input order. Null and empty input both give the defaults.
        Check(FilesColumnSet.Normalize(["age", "nope", "size", "age"]).SequenceEqual(["name", "size", "age"])
            && FilesColumnSet.Normalize(null).SequenceEqual(original)
            && FilesColumnSet.Normalize(Array.Empty<string>()).SequenceEqual(original),
            "the shown list keeps known keys once in order, always includes Name and defaults when empty");

        // Toggle takes a column index. Index 4 appends "opens" and a second toggle removes it,
        // while index 0 leaves the list unchanged. `added` is reused for the table runs.
        var added = FilesColumnSet.Toggle(original, 4);
        Check(added.SequenceEqual([.. original, "opens"])
            && FilesColumnSet.Toggle(added, 4).SequenceEqual(original)
            && FilesColumnSet.Toggle(original, 0).SequenceEqual(original),
            "Opens can toggle and Name stays on");

        // A folder is "Folder" whatever its extension, and both an unknown extension and no
        // extension give "Other".
        Check(FilesColumnSet.KindText("a.mp4", true) == "Folder"
            && FilesColumnSet.KindText("a.mp4", false) == "Video"
            && FilesColumnSet.KindText("a.zzzz", false) == "Other"
            && FilesColumnSet.KindText("plain", false) == "Other",
            "Kind uses the map's categories");

        // A fixed UTC clock, so ages and the created and modified dates of the listing rows do not
        // depend on when the checks run.
        var now = new DateTime(2026, 11, 22, 12, 0, 0, DateTimeKind.Utc);
        // Each date pairs with the expected text at the same index. 90 s gives "1 min" and 3599 s
        // gives "59 min" (both rounded down), 47 h gives "1 d", 30 days gives "1 mo", 364 days "12
        // mo", 365 "1 y", 800 "2 y". A date 5 minutes ahead gives "now" and null gives "".
        DateTime?[] ages =
        [
            null, now.AddSeconds(-30), now.AddSeconds(-90), now.AddSeconds(-3599), now.AddMinutes(-60),
            now.AddHours(-47), now.AddDays(-29), now.AddDays(-30), now.AddDays(-364), now.AddDays(-365),
            now.AddDays(-800), now.AddMinutes(5),
        ];
        Check(ages.Select(date => FilesColumnSet.AgeText(date, now)).SequenceEqual(["", "now", "1 min", "59 min", "1 h", "1 d", "29 d", "1 mo", "12 mo", "1 y", "2 y", "now"]),
            "Age rounds down at each unit and handles missing and future dates");

        // The count of 1234 is compared with `ToString("N0")` in the current culture, not with a
        // literal, so the check holds whatever the group separator is.
        var heat = new FolderUse.Heat(null, 0, 1234, now);
        Check(FilesColumnSet.OpensText(true, heat) == 1234.ToString("N0")
            && FilesColumnSet.OpensText(true, null) == ""
            && FilesColumnSet.OpensText(false, heat) == "", "Opens is formatted for counted folders only");

        // The first 8 hex digits of a new GUID give a fresh folder on each run. It serves as the
        // listing root, the settings folder and the MCP folder.
        var root = Path.Combine(runtime, "files-columns-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(root, "folder"));
        File.WriteAllText(Path.Combine(root, "file.txt"), "");
        var listing = FolderBrowser.ListFolder(root, 10, CancellationToken.None);
        Check(listing.Entries.Any(e => e is { Name: "folder", IsDirectory: true, CreatedUtc: not null })
            && listing.Entries.Any(e => e is { Name: "file.txt", IsDirectory: false, CreatedUtc: not null }),
            "folder enumeration supplies Created for files and folders");

        // An ini-style layout with a RefScale line and Visible fields. It is reused as the pane
        // layout and as the folder and base-view layouts in the upgrade check.
        var layout = "RefScale=13\nColumn 0 Width=240 Visible=1 Order=1\nColumn 1 Width=110 Visible=0 Order=0 Sort=0^";
        // Only the " Visible=…" fields are removed; RefScale, Width, Order and the Sort suffix
        // stay as written.
        Check(FilesViewDefaults.WithoutVisible(layout) == "RefScale=13\nColumn 0 Width=240 Order=1\nColumn 1 Width=110 Order=0 Sort=0^",
            "only the visibility fields are stripped");
        // With eight columns, index 7 is valid and 8 is not. `WithSort` with descending false
        // appends a new line ending "Sort=0v".
        Check(FilesViewDefaults.ValidColumns("Column 7 Width=80", 8)
            && !FilesViewDefaults.ValidColumns("Column 8 Width=80", 8)
            && FilesViewDefaults.WithSort("Column 7 Width=80", 6, false) == "Column 7 Width=80\nColumn 6 Sort=0v",
            "column validation and saved sorts use eight columns");

        var settings = new UserSettings { FilesColumnsShown = ["name", "size", "opens"] };
        settings.Save(root);
        var loaded = UserSettings.Load(root);
        // Changing the copy's list must leave `loaded` untouched; the check below expects "size"
        // still at index 1.
        loaded.Copy().FilesColumnsShown[1] = "kind";

        // Saving again with an unknown key and a repeated key; the reloaded list comes back
        // normalized to ["name","age"].
        settings.FilesColumnsShown = ["age", "nope", "age"];
        settings.Save(root);
        Check(loaded.FilesColumnsShown.SequenceEqual(["name", "size", "opens"])
            && UserSettings.Load(root).FilesColumnsShown.SequenceEqual(["name", "age"]),
            "settings keep the chosen keys, own their copy and normalize unknown or repeated keys");

        var tab = TestTabs.Own(WorkspaceLayout.CreateTab("Files"), "My files");
        var panel = tab.Panels.First(p => p.Kind == PanelKind.Files);
        panel.FilesColumns = layout;
        // Step 4, Sort 1, ascending; the upgrade check expects exactly these values back on the
        // base view.
        panel.FilesBaseView = new FolderView(4, 1, false);

        // Settings at version 24 are serialized and edited so the file lacks `FilesColumnsShown`
        // and carries `Columns` layouts on the folder view and on the pane's base view.
        var oldForm = new UserSettings { Version = 24, FirstRunVersion = 1, Workspaces = [tab], FolderViews = [new() { Folder = root, Step = 5, Sort = 2, Descending = true }] };
        var json = System.Text.Json.JsonSerializer.SerializeToNode(oldForm)!.AsObject();
        // With this key gone, `Load` has to supply the shared default list.
        json.Remove("FilesColumnsShown");
        json["FolderViews"]![0]!["Columns"] = layout;
        // Finds the pane's JSON node by Id and gives its base view the layout too.
        json["Workspaces"]![0]!["Panels"]!.AsArray().Single(node => node!["Id"]!.GetValue<string>() == panel.Id)!["FilesBaseView"]!["Columns"] = layout;
        File.WriteAllText(Path.Combine(root, "settings.json"), json.ToJsonString());
        // After the upgrade: version 30, the default shown keys, the folder view's step, sort and
        // direction kept, the pane layout with its Visible fields stripped, and the base view
        // kept.
        var upgraded = UserSettings.Load(root);
        var upgradedPanel = upgraded.Workspaces.Single(t => t.Id == tab.Id).Panel(panel.Id);
        Check(upgraded.Version == 30
            && upgraded.FilesColumnsShown.SequenceEqual(original)
            && FolderViews.Find(upgraded.FolderViews, root) is { Step: 5, Sort: 2 } saved && saved.Descending
            && upgradedPanel is { FilesColumns: "RefScale=13\nColumn 0 Width=240 Order=1\nColumn 1 Width=110 Order=0 Sort=0^" }
            && upgradedPanel.FilesBaseView is { Step: 4, Sort: 1 } baseView && !baseView.Descending,
            "version 24 keeps the folder and base views and the pane's layout while adopting shared defaults");

        // Three folders and a file, all with size 0 and no dates, so only the Opens count and the
        // folder/file split decide the order. "none" has no entry in `use`.
        BrowseEntry[] entries =
        [
            new BrowseEntry("five", "five", true, 0, null, false), new BrowseEntry("none", "none", true, 0, null, false),
            new BrowseEntry("twelve", "twelve", true, 0, null, false), new BrowseEntry("file", "file", false, 0, null, false),
        ];
        var use = new Dictionary<string, FolderUse.Heat> { ["five"] = heat with { Opens = 5 }, ["twelve"] = heat with { Opens = 12 } };
        // Descending gives 12, 5, then the folder without a count; ascending reverses the folders.
        // The folder without a count sorts as the lowest, and the file stays last in both
        // directions.
        Check(AfterSort(true).SequenceEqual(["twelve", "five", "none", "file"])
            && AfterSort(false).SequenceEqual(["none", "five", "twelve", "file"]),
            "Opens sorts by count in both directions with folders above files");

        (bool HelperFound, bool ShowsOpens, bool FilesHelper, bool OwnOpened, bool OwnHidden, float NameAt, float SizeAt, int[] Widths) preserved = ImGuiTable(original, added);
        // Opens (column 4) must be disabled for the four defaults and enabled once the shown list
        // becomes `added`.
        Check(!preserved.HelperFound && preserved.ShowsOpens, "the production table disables Opens and enables it after the toggle");
        Check(!preserved.FilesHelper && preserved.OwnOpened && preserved.OwnHidden, "a header right-click opens BrariVo's popup only with the helper and replaces the default popup");
        // Because the legacy layout gives Size order 0, Size's header X is left of Name's, and all
        // four saved widths survive loading.
        Check(preserved.SizeAt < preserved.NameAt && preserved.Widths.SequenceEqual([240, 110, 126, 64]),
            $"the legacy layout keeps Size before Name and all four widths (Name X={preserved.NameAt}, Size X={preserved.SizeAt}, widths={string.Join(", ", preserved.Widths)})");

        // The four legacy lines stay verbatim and use orders 0–3, the four new columns take the
        // unused orders 4–7, and completing the result again returns it unchanged.
        var completed = FilesViewDefaults.Completed(LegacyLayout, DefaultLayout);
        var completedLines = completed.Split('\n');
        Check(completedLines.Length == 8
            && completedLines.All(line => line.StartsWith("Column ", StringComparison.Ordinal))
            && completedLines.Take(4).SequenceEqual(LegacyLayout.Split('\n'))
            && completedLines.Select(line => int.Parse(line.Split("Order=")[1])).Order().SequenceEqual(Enumerable.Range(0, 8))
            && FilesViewDefaults.Completed(completed, DefaultLayout) == completed,
            "completing a legacy layout preserves its lines and fills the unused display orders once");

        // `ColumnLines` drops the RefScale line, and `With` counts the column lines that carry a
        // given field.
        static string[] ColumnLines(string text) => text.Split('\n').Where(line => line.StartsWith("Column ", StringComparison.Ordinal)).ToArray();
        static int With(string[] lines, string field) => lines.Count(line => line.Contains($" {field}=", StringComparison.Ordinal));

        // Created/modified days ago: c 2/2, a 3/1, B 1/3; "a.txt" is the only file.
        var mcpListing = new FolderListing(root, new[] { Entry("c", true, 2, 2), Entry("a", true, 3, 1), Entry("B", true, 1, 3), Entry("a.txt", false, 0, 0) }, now, false, null);
        var mcpPanel = WorkspaceLayout.Create(PanelKind.Files);
        mcpPanel.FilesLocation = FilesLocation.ForFolder(root);
        // Opens for c, a folder beneath c and B; "a" has no use entry.
        var listingUse = FolderUse.Under(
        [
            new FolderUseEntry { Folder = Path.Combine(root, "c"), Score = 2, Opens = 5, LastUtc = now },
            new FolderUseEntry { Folder = Path.Combine(root, "c", "deep"), Score = 8, Opens = 7, LastUtc = now },
            new FolderUseEntry { Folder = Path.Combine(root, "B"), Score = 20, Opens = 5, LastUtc = now },
        ], root, now);
        // For Created descending, B (created 1 day ago) comes before c (2) and a (3), and the file
        // stays last in every case.
        Check(After(5, true).SequenceEqual(["B", "c", "a", "a.txt"])
            && After(7, false).SequenceEqual(["a", "c", "B", "a.txt"])
            && After(4, true).SequenceEqual(["c", "B", "a", "a.txt"])
            && After(4, false).SequenceEqual(["a", "B", "c", "a.txt"]),
            "MCP folder readback uses the Files Created, Age and Opens sorts, with folders first");

        var (sortedAt, sortedWidths) = LoadedTable("RefScale=13\nColumn 0  Sort=0v", original, 0, false);
        var (bareAt, bareWidths) = LoadedTable("Column 0 UserID=0x00000001 Sort=0v\nColumn 1 UserID=0x00000002\nColumn 2 UserID=0x00000003\nColumn 3 UserID=0x00000004", original, 0, false);
        // Size's default width, the second entry of `DefaultLayout`.
        int sizeWidth = 140;
        // Neither layout has widths, so all four columns take the default widths, and with no
        // saved order Name stays left of Size.
        Check(sortedWidths.Take(4).SequenceEqual([240, sizeWidth, 126, 64])
            && bareWidths.Take(4).SequenceEqual([240, sizeWidth, 126, 64])
            && sortedAt[0] < sortedAt[1] && bareAt[0] < bareAt[1],
            $"a layout saved without widths keeps the default widths (sorted only: {string.Join(", ", sortedWidths.Take(4))}; no widths: {string.Join(", ", bareWidths.Take(4))})");

        // Saved widths with Size narrowed to 57 and no Order fields.
        var widthsLayout = "RefScale=13\nColumn 0  Width=280 Sort=0^\nColumn 1  Width=57\nColumn 2  Width=126\nColumn 3  Width=64";
        var (widthsAt, savedWidths) = LoadedTable(widthsLayout, original, 0, false);
        // Adding Created (index 5), which has no line in the saved layout, must keep the four
        // saved widths and give Created its default width of 126.
        var (_, createdWidths) = LoadedTable(widthsLayout, [.. original, "created"], 5, true);
        Check(savedWidths.Take(4).SequenceEqual([280, 57, 126, 64]) && widthsAt[0] < widthsAt[1]
            && createdWidths.Take(4).SequenceEqual([280, 57, 126, 64]) && createdWidths[5] == 126,
            $"a layout saved with widths and no order keeps them, and a sort on a new column leaves that column its default width (widths: {string.Join(", ", savedWidths.Take(4))}; Created: {createdWidths[5]})");

        // Three cases. Sort-only stays without widths or orders and its line loses the double
        // space. Widths-only gets eight widths, no orders, and keeps RefScale. Mixed gets every
        // field on every line in the order Width, Order, Sort; column 0 takes Order=1 because
        // column 1 already holds 0, and column 2 comes from `DefaultLayout` with its UserID.
        var sortedOnly = ColumnLines(FilesViewDefaults.Completed("RefScale=13\nColumn 0  Sort=0v", DefaultLayout));
        var widthsOnly = ColumnLines(FilesViewDefaults.Completed(widthsLayout, DefaultLayout));
        var mixed = ColumnLines(FilesViewDefaults.Completed("Column 0 Sort=0v Width=200\nColumn 1 Order=0", DefaultLayout));
        Check(sortedOnly.Length == 8 && With(sortedOnly, "Width") == 0 && With(sortedOnly, "Order") == 0 && sortedOnly[0] == "Column 0 Sort=0v"
            && widthsOnly.Length == 8 && With(widthsOnly, "Width") == 8 && With(widthsOnly, "Order") == 0
            && widthsOnly[0] == "Column 0 Width=280 Sort=0^"
            && FilesViewDefaults.Completed(widthsLayout, DefaultLayout).StartsWith("RefScale=13\n", StringComparison.Ordinal)
            && mixed.Length == 8 && With(mixed, "Width") == 8 && With(mixed, "Order") == 8
            && mixed[0] == "Column 0 Width=200 Order=1 Sort=0v"
            && mixed[1] == $"Column 1 Width={sizeWidth} Order=0"
            && mixed[2] == "Column 2 UserID=0x00000003 Width=126 Order=2"
            && mixed.Select(line => int.Parse(line.Split("Order=")[1].Split(' ')[0])).Order().SequenceEqual(Enumerable.Range(0, 8)),
            "a completed layout has a line for every column, with a width on all of them or none and an order on all of them or none, each field where Dear ImGui reads it");

        // Columns 1, 2, 4 and 5 start descending. Re-picking the current column keeps its
        // direction, while picking another uses that column's start: Size (1) gives descending and
        // Kind (6) ascending.
        Check(Enumerable.Range(0, 8).Where(FilesColumnSet.DescendingFirst).SequenceEqual([1, 2, 4, 5])
            && FilesColumnSet.Pick(4, false, 4) == (4, false)
            && FilesColumnSet.Pick(0, true, 0) == (0, true)
            && FilesColumnSet.Pick(0, false, 1) == (1, true)
            && FilesColumnSet.Pick(4, true, 6) == (6, false),
            "Size, Modified, Opens and Created start descending, and picking the current key keeps its direction");

        (int ShownCount, int NoneKeys, (int, uint, ImGuiSortDirection) Fallback, (int, uint, ImGuiSortDirection) After, (int, uint, ImGuiSortDirection) ClickHidden) hiddenOpens = FolderTableSorts(original, added);
        // UserIDs are index + 1 in `DefaultLayout`, so 1u is Name and 5u below is Opens.
        var nameAscending = (1, 1u, ImGuiSortDirection.Ascending);
        Check(hiddenOpens.ShownCount == 0 && hiddenOpens.NoneKeys == 0 && hiddenOpens.Fallback == nameAscending,
            $"hidden Opens leaves no sort spec with tristate and falls back to Name ascending without it (hidden: {hiddenOpens.ShownCount}, {hiddenOpens.NoneKeys}, fallback: {hiddenOpens.Fallback})");
        Check(hiddenOpens.After == (1, 5u, ImGuiSortDirection.Descending),
            $"showing Opens and reloading the layout restores Opens descending (spec: {hiddenOpens.After})");
        Check(hiddenOpens.ClickHidden == nameAscending,
            $"clicking Name while Opens is hidden gives Name ascending (spec: {hiddenOpens.ClickHidden})");

        // Given the local `Check`, so its checks count towards the same total and stop the run the
        // same way.
        FittedCellAutoFit(Check);
        Console.WriteLine($"PASS {checks} files column checks.");

        // Throws on the first failure, so later checks never run after a failed one.
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Files columns: " + name);
            checks++;
        }

        // Sorts by column 4 (Opens). Every row's size is -1, so sizes cannot affect the order.
        string[] AfterSort(bool descending) => CompactUi.OrderFolderRows(entries, 4, descending, _ => -1L, use)
            .Select(e => e.Name).ToArray();

        // A row under `root` whose modified and created dates are set back from `now` by the given
        // days.
        BrowseEntry Entry(string name, bool folder, int createdDaysAgo, int modifiedDaysAgo)
            => new(Path.Combine(root, name), name, folder, 0, now.AddDays(-modifiedDaysAgo), false) { CreatedUtc = now.AddDays(-createdDaysAgo) };

        // Changes the shared `mcpPanel` sort before each preparation, so each result reflects only
        // the column and direction set in that call.
        string[] After(int column, bool descending)
        {
            mcpPanel.SortColumn = column;
            mcpPanel.SortDescending = descending;
            return CompactUi.PrepareMcpBrowseRows(mcpPanel, mcpListing, null, new FilterQuery(), false, false, listingUse, CancellationToken.None)
                .Select(e => e.Name).ToArray();
        }
    }

    /// <summary>
    /// Filled by `SmokeFrame`. `followingItemInPlace` is only ever ANDed, so the caller must set it
    /// true before the frames are drawn.
    /// </summary>
    private struct Metrics
    {
        public float width;
        public Vector2 border;
        public bool clipped;
        public bool followingItemInPlace;
        public float fullWidth, scroll;
    }

    /// <summary>
    /// The centre of the Name header, which gives a point for mouse events.
    /// </summary>
    private struct Opens { public Vector2 nameAt; }

    /// <summary>
    /// Carries inputs (the shown keys, caller-sized `widths` and `positions`, `useHelper`, `io`)
    /// and the outputs of each `Headers` frame across frames.
    /// </summary>
    private struct HeaderRun
    {
        public string[] shown;
        public bool enabled;
        public int[] widths;
        public float[] positions;
        public Vector2 headerAt;
        public bool useHelper;
        public bool ownPopup, anyPopup;
        public ImGuiIOPtr io;
    }

    /// <summary>
    /// Draws one frame with a two-column fixed-fit table in a 220×150 area. It measures the Name
    /// cell and shows `FitCell`'s text for a long name, recording whether it was cut with '…',
    /// whether items still land where the cursor was, the full text width and the horizontal scroll
    /// range.
    /// </summary>
    private static void SmokeFrame(ref Metrics metrics)
    {
        ImGui.NewFrame();
        ImGui.SetNextWindowPos(new(10, 10));
        ImGui.SetNextWindowSize(new(620, 280));
        ImGui.Begin("Auto-fit");
        if (ImGui.BeginTable("fit", 2, ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Hideable | ImGuiTableFlags.RowBg
            | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY, new(220, 150)))
        {
            ImGui.TableSetupColumn("Other", ImGuiTableColumnFlags.WidthFixed, 70);
            ImGui.TableSetupColumn("Name", ImGuiTableColumnFlags.WidthFixed, 70);
            ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
            ImGui.TableNextColumn(); ImGui.TableHeader("Other");
            ImGui.TableNextColumn();
            metrics.width = ImGui.GetContentRegionAvail().X;
            // A point at the right edge of the Name cell plus cell padding, half a text line down,
            // on the column border.
            metrics.border = ImGui.GetCursorScreenPos() + new Vector2(metrics.width + ImGui.GetStyle().CellPadding.X, ImGui.GetTextLineHeight() / 2);
            ImGui.TableHeader("Name");
            ImGui.TableNextRow(); ImGui.TableSetColumnIndex(1);
            var at = ImGui.GetCursorScreenPos();
            string shown = CompactUi.FitCell("A very long file name in the last column.txt");
            ImGui.TextUnformatted(shown);
            metrics.clipped = shown.EndsWith('…');
            float rightAfter = ImGui.GetItemRectMax().X;
            metrics.followingItemInPlace &= ImGui.GetItemRectMin() == at;
            ImGui.SameLine(0, 0);
            // A zero-size item on the same line with no spacing starts where the text item ended,
            // so its min X should match `rightAfter`.
            ImGui.Dummy(System.Numerics.Vector2.Zero);
            metrics.followingItemInPlace &= ImGui.GetItemRectMin().X == rightAfter;
            metrics.fullWidth = ImGui.CalcTextSize("A very long file name in the last column.txt").X;
            metrics.scroll = ImGui.GetScrollMaxX();
            ImGui.EndTable();
        }
        ImGui.End();
        ImGui.Render();
    }

    /// <summary>
    /// Draws one Files table frame, optionally loading the layout first. It returns (-1, 0, None)
    /// when there are no sort specs, a count of 0 when specs are empty, and otherwise the count and
    /// the first spec's UserID and direction. It also stores the Name header centre in `opens`.
    /// </summary>
    private static unsafe (int Count, uint Key, ImGuiSortDirection Direction) Headers(string[] shown, bool sortColumnShown,
        [Optional, DefaultParameterValue(false)] bool load, [Optional, DefaultParameterValue("files-test")] string table, ref Opens opens)
    {
        (int Count, uint Key, ImGuiSortDirection Direction) spec = (-1, 0u, ImGuiSortDirection.None);
        ImGui.NewFrame();
        ImGui.SetNextWindowPos(new(10, 10));
        ImGui.SetNextWindowSize(new(620, 280));
        ImGui.Begin("Files");
        if (load)
        {
            CompactUi.LoadFilesColumnLayout(ImGui.GetID(table), "", DefaultLayout, 4, true);
        }
        if (ImGui.BeginTable(table, 8, CompactUi.FolderTableFlags(sortColumnShown), new(0, 150)))
        {
            // Positive widths pass through unchanged; zero or negative widths become 240.
            CompactUi.SetupFolderColumns(shown, 4, true, w => w > 0 ? w : 240);
            var specs = ImGui.TableGetSortSpecs();
            // A null pointer means the table gave no sort specs, so `spec` keeps its -1 marker.
            if (specs.NativePtr != null)
            {
                spec = specs.SpecsCount == 0
                    ? (0, 0u, ImGuiSortDirection.None)
                    : (specs.SpecsCount, specs.Specs.ColumnUserID, specs.Specs.SortDirection);
            }
            ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
            for (int i = 0; i < 8; i++)
            {
                // Dear ImGui returns false for columns that are hidden or clipped, so no header is
                // drawn for them.
                if (!ImGui.TableSetColumnIndex(i)) continue;
                ImGui.TableHeader(ImGui.TableGetColumnName(i));
                if (i == 0) opens.nameAt = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) / 2;
            }
            ImGui.EndTable();
        }
        ImGui.End();
        ImGui.Render();
        return spec;
    }

    /// <summary>
    /// Draws one Files table frame with fixed flags. It records whether Opens is enabled, the width
    /// and left X of each drawn header while the arrays have room, and the Name header centre. With
    /// `useHelper` it asks the helper to open the columns popup when any header is hovered, then
    /// records whether that popup or any popup is open.
    /// </summary>
    private static void Headers([Optional, DefaultParameterValue(false)] bool loadLegacy, ref HeaderRun run)
    {
        ImGui.NewFrame();
        ImGui.SetNextWindowPos(new(10, 10));
        ImGui.SetNextWindowSize(new(620, 280));
        ImGui.Begin("Files");
        if (loadLegacy)
        {
            CompactUi.LoadFilesColumnLayout(ImGui.GetID("files-test"), LegacyLayout, DefaultLayout, 0, false);
        }
        if (ImGui.BeginTable("files-test", 8, ImGuiTableFlags.Resizable | ImGuiTableFlags.Reorderable | ImGuiTableFlags.Sortable | ImGuiTableFlags.RowBg
            | ImGuiTableFlags.BordersInnerV | ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.ScrollX | ImGuiTableFlags.ScrollY, new(0, 150)))
        {
            CompactUi.SetupFolderColumns(run.shown, 0, false, w => w > 0 ? w : 240);
            ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
            // Column 4 is Opens.
            run.enabled = (ImGui.TableGetColumnFlags(4) & ImGuiTableColumnFlags.IsEnabled) != 0;
            bool hovered = false;
            for (int i = 0; i < 8; i++)
            {
                if (!ImGui.TableSetColumnIndex(i)) continue;
                // At the start of a cell, the available X is the column's content width, rounded
                // to whole pixels for comparison.
                if (i < run.widths.Length) run.widths[i] = (int)MathF.Round(ImGui.GetContentRegionAvail().X);
                ImGui.TableHeader(ImGui.TableGetColumnName(i));
                if (i < run.positions.Length) run.positions[i] = ImGui.GetItemRectMin().X;
                hovered |= ImGui.IsItemHovered();
                if (i == 0) run.headerAt = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) / 2;
            }
            if (run.useHelper) CompactUi.OpenFilesColumnsPopup(hovered);
            // Queried in the same window and table as the helper's open call, so the popup ID
            // matches.
            run.ownPopup = ImGui.BeginPopup("files-columns");
            if (run.ownPopup)
            {
                ImGui.Dummy(new(80, 20));
                ImGui.EndPopup();
            }
            // Also counts Dear ImGui's own header context menu, which is how a run can tell
            // whether the default popup still appears.
            run.anyPopup = ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopup);
            ImGui.EndTable();
        }
        ImGui.End();
        ImGui.Render();
    }

    // A right-click on the first header, then whether our popup and any popup are open on two frames after it.
    private static (bool OwnOpened, bool OwnVisible) RightClick(ref HeaderRun run)
    {
        // Move the mouse first and draw two frames, so the header is hovered before the button
        // goes down.
        run.io.AddMousePosEvent(run.headerAt.X, run.headerAt.Y);
        Headers(false, ref run);
        Headers(false, ref run);
        // Press and release fall in separate frames, so Dear ImGui sees a full right-click.
        run.io.AddMouseButtonEvent(/*Right*/ 1, true);
        Headers(false, ref run);
        run.io.AddMouseButtonEvent(/*Right*/ 1, false);
        Headers(false, ref run);
        Headers(false, ref run);
        // Two frames after the release and again one frame later; both must show the popup open,
        // so a popup that closes at once fails.
        var during = (run.ownPopup, run.anyPopup);
        Headers(false, ref run);
        return (during.ownPopup && run.ownPopup, during.anyPopup && run.anyPopup);
    }
}
