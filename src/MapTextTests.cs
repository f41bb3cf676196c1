/*
 * Runs a self-check of the map text rules and throws InvalidOperationException at the first failed
 * expectation. It checks label, count and tooltip visibility, then name candidate ranking, then
 * folder depth and nesting. One TabContext is changed step by step, so each visibility check
 * depends on the settings left by the ones before it. After all seventeen checks pass, it prints
 * how many passed.
 */
namespace BrariVo;

public static class MapTextTests
{
    public static void Run()
    {
        int checks = 0;
        // Check counts only passing checks, because a failure throws before the increment, so the
        // printed total is always the full count.
        void Check(bool value, string detail)
        {
            if (!value) throw new InvalidOperationException("Map text: " + detail);
            checks++;
        }

        var settings = new TabContext();
        // Every other test item is made from this one with a with expression, which copies all
        // other fields and changes only the named ones.
        var file = new SceneItem(1, "file", "file", "file", false, System.Numerics.Vector3.Zero, System.Numerics.Vector3.One, false, false, false, null, null, false, 0, null, null);
        var items = new[] { file, file with { IsDirectory = true }, file with { IsProcess = true }, file with { IsNetwork = true } };
        settings.MapLabelMode = MapLabelMode.Always;
        Check(items.All(i => MapTextPolicy.LabelVisible(settings, i, false, 0, 1, FilesystemViewMode.DiskMap)), "Always mode allows every enabled category despite the zoom threshold");
        settings.ShowMapText = false;
        Check(items.All(i => !MapTextPolicy.LabelVisible(settings, i, true, 1000, 1, FilesystemViewMode.DiskMap)) && !MapTextPolicy.CountsVisible(settings) && !MapTextPolicy.TooltipsVisible(settings), "master-off hides every category, selected labels, counts and map hover details");
        settings.ShowMapText = true;
        settings.ShowFileLabels = false; settings.ShowFolderLabels = false; settings.ShowNetworkLabels = false;
        // With file, folder and network labels off, only index 2 stays visible, so process labels
        // must still be enabled from TabContext's initial state.
        Check(items.Select(i => MapTextPolicy.LabelVisible(settings, i, true, 1000, 1, FilesystemViewMode.DiskMap)).SequenceEqual(new[] { false, false, true, false }), "process-only names respect disabled categories even when selected or hovered");
        settings.ShowIndicatorCounts = false;
        Check(!MapTextPolicy.CountsVisible(settings) && MapTextPolicy.TooltipsVisible(settings), "count visibility and hover details are independently controlled");
        settings.ShowMapTooltips = false;
        Check(!MapTextPolicy.TooltipsVisible(settings) && MapTextPolicy.LabelVisible(settings, items[2], false, 0, 1, FilesystemViewMode.DiskMap), "hiding map tooltips leaves permitted persistent labels intact");
        settings.MapLabelMode = MapLabelMode.HoveredOrSelected;
        // Items[2] is unselected at 1000 and hidden, and selected at 0 and shown, so the number
        // argument has no effect in this mode.
        Check(!MapTextPolicy.LabelVisible(settings, items[2], false, 1000, 1, FilesystemViewMode.DiskMap) && MapTextPolicy.LabelVisible(settings, items[2], true, 0, 1, FilesystemViewMode.DiskMap), "hover-or-selection mode ignores object size and shows only important names");
        settings.MapLabelMode = MapLabelMode.Automatic;
        // The value 10 is not enough for an unselected label in Automatic mode, but selection
        // still shows it.
        Check(!MapTextPolicy.LabelVisible(settings, items[2], false, 10, 1, FilesystemViewMode.DiskMap) && MapTextPolicy.LabelVisible(settings, items[2], true, 10, 1, FilesystemViewMode.DiskMap), "automatic mode retains existing small-indicator and selected-name behavior");
        Check(!MapTextPolicy.LabelVisible(settings, items[2] with { IndicatorHidden = true }, true, 1000, 1, FilesystemViewMode.DiskMap), "hidden markers cannot leak labels");

        // Every folder is 100 units on each axis, so on size alone the folders would outrank every
        // file.
        var dirs = Enumerable.Range(0, 200).Select(i => file with
        {
            Key = "folder:" + i,
            IsDirectory = true,
            Maximum = new System.Numerics.Vector3(100)
        });
        var files = Enumerable.Range(0, 200).Select(i => file with { Key = "file:" + i });
        var ranked = MapTextPolicy.Candidates(new SceneSnapshot(1, Array.Empty<GpuInstance>(), Array.Empty<SceneLine>(), dirs.Concat(files).Append(items[2] with { Key = "process" }).ToArray(), "", "", 401, 0, null, null, null, null, null, null, 1, 0.08f, null), "file:199");
        // 401 items go in: 200 folders, 200 files and the process. The result must cap folders at
        // 160 yet keep 161 plain files and the process, so the selected "file:199" adds one file
        // beyond what the folders get.
        Check(ranked.Count(i => i.IsDirectory) == 160 && ranked.Count(i => !i.IsDirectory && !i.IsProcess) == 161 && ranked.Any(i => i.Key == "process"), "large folders cannot consume file or process name candidate budgets, and selection is retained");

        // A root with or without a trailing backslash counts the same, and a path outside the root
        // gives 0 rather than a negative or full depth.
        Check(MapTextPolicy.Depth(@"S:\linux", @"S:\") == 1
            && MapTextPolicy.Depth(@"S:\linux\drivers\pinctrl", @"S:\") == 3
            && MapTextPolicy.Depth(@"C:\WORK\a\b", @"C:\WORK") == 2
            && MapTextPolicy.Depth(@"C:\WORK", @"C:\WORK") == 0
            && MapTextPolicy.Depth(@"D:\x", @"C:\WORK") == 0,
            "depth counts folders below the one the map shows");

        SceneItem Dir(string path, float size) => file with
        {
            Key = "folder:" + path,
            Path = path,
            IsDirectory = true,
            Maximum = new System.Numerics.Vector3(size, 1, size)
        };

        // Pinctrl is largest at 90 but deepest, so the expected order puts depth before size:
        // linux 60, rust 40, then drivers 50, then pinctrl.
        var deepView = new SceneSnapshot(2, Array.Empty<GpuInstance>(), Array.Empty<SceneLine>(),
            new[] { Dir(@"S:\linux\drivers\pinctrl", 90), Dir(@"S:\linux", 60), Dir(@"S:\rust", 40), Dir(@"S:\linux\drivers", 50) },
            @"S:\", @"S:\", 4, 0, null, null, null, null, null, null, 1, 0.08f, null);
        var replaced = MapTextPolicy.Candidates(deepView, "", null).Select(i => i.Path).ToArray();
        Check(replaced.SequenceEqual(new[] { @"S:\linux", @"S:\rust", @"S:\linux\drivers", @"S:\linux\drivers\pinctrl" }),
            "names come one level at a time, biggest first within a level (" + string.Join(", ", replaced) + ")");
        var zoomed = MapTextPolicy.Candidates(deepView, "", null,
            include: i => i.Path.StartsWith(@"S:\linux\drivers", StringComparison.OrdinalIgnoreCase)).Select(i => i.Path).ToArray();
        Check(zoomed.SequenceEqual(new[] { @"S:\linux\drivers", @"S:\linux\drivers\pinctrl" }),
            "only places on screen compete for names (" + string.Join(", ", zoomed) + ")");
        // The include filter rejects everything, so the only result can come from the selected
        // key.
        var keptChoice = MapTextPolicy.Candidates(deepView, "folder:S:\\rust", null, _ => false);
        Check(keptChoice.Select(i => i.Path).SequenceEqual(new[] { @"S:\rust" }),
            "the selected place keeps its name candidate while off screen");

        // A folder with its own name on screen leaves the objects inside it to its children;
        // a folder whose name does not fit makes way for nothing.
        var onScreen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { @"S:\linux" };
        // The last argument is the test for whether a folder's name has a spot on screen; at depth
        // 1 the result holds whatever it returns.
        Check(MapTextPolicy.DeeperNameAllowed(@"S:\rust", 1, onScreen, _ => true),
            "what is directly in the shown folder is always allowed");
        Check(MapTextPolicy.DeeperNameAllowed(@"S:\linux\drivers", 2, onScreen, _ => true),
            "a name under a shown name is allowed");
        Check(!MapTextPolicy.DeeperNameAllowed(@"S:\rust\src", 2, onScreen, _ => true),
            "a name under an unnamed folder whose name has a spot waits for it");
        Check(MapTextPolicy.DeeperNameAllowed(@"S:\rust\src", 2, onScreen, _ => false),
            "a name under a folder whose name spot is off screen is allowed");

        Console.WriteLine($"Map text checks: {checks} passed.");
    }
}
