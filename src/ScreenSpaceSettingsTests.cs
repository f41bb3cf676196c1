/*
 * Exercises the persistence rules of UserSettings by saving and loading it in a fresh per-run
 * directory. It checks defaults, upgrades from older files, round trips, recovery from
 * out-of-range or non-finite values, and isolation of Copy snapshots from later edits. Run
 * performs one linear sequence of checks through a local Expect helper that stops at the first
 * failure and counts each pass. Many steps rely on the file or objects left by the step before, so
 * their order matters. At several points settings.json is written directly to stand in for
 * hand-edited or older content.
 */
using System.Text.Json;
using BrariVo;

namespace BrariVo;

public static class ScreenSpaceSettingsTests
{
    /// <summary>
    /// A single conjunction, so one false flag or any other label mode makes the whole default
    /// check fail; it is reused for fresh, missing-file and upgraded settings.
    /// </summary>
    internal static bool DefaultMapTextIsExplicit(UserSettings value) =>
        value.ShowMapText && value.ShowFolderLabels && value.ShowFileLabels
        && value.ShowProcessLabels && value.ShowNetworkLabels && value.ShowIndicatorCounts
        && value.ShowMapTooltips && value.MapLabelMode == MapLabelMode.Automatic;

    /// <summary>
    /// The runtime argument is only the parent folder; every file the test touches lives in a new
    /// subdirectory beneath it.
    /// </summary>
    public static void Run(string runtime)
    {
        // Counts each expectation reached, including every loop iteration, so the final total
        // grows whenever an enum gains a member.
        int checks = 0;

        void Expect(bool condition, string message)
        {
            // Throwing rather than recording means later checks never run after a failure, and the
            // prefix identifies this suite in the exception message.
            if (!condition) throw new InvalidOperationException("Screenspace settings: " + message);
            // The counter only advances after a condition has held.
            checks++;
        }

        // A GUID in "N" format is 32 hex digits without hyphens, so the folder is new and the
        // first Load below finds no settings file.
        string directory = Path.Combine(runtime, "screenspace-settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The raw writes and the JsonDocument check below only mean anything if Save and Load use
        // this same file name in the directory.
        string path = Path.Combine(directory, "settings.json");

        // Both the constructor and a Load with no file present are checked, so the two default
        // paths must agree.
        Expect(new UserSettings().ScreenSpaceIndicators
            && UserSettings.Load(directory).ScreenSpaceIndicators,
            "new installations and missing settings default to screenspace indicators");
        Expect(new UserSettings().ProcessGrouping == ProcessGroupingMode.Automatic
            && UserSettings.Load(directory).ProcessGrouping == ProcessGroupingMode.Automatic,
            "new installations and missing settings preserve Automatic process grouping");
        // Exact float equality is used here and below; 4f, 1.5f, 2.25f, 7.5f and 11.5f are all
        // exactly representable, so == is reliable.
        Expect(new UserSettings().IndicatorLayout == ScreenIndicatorLayout.Grid
            && new UserSettings().IndicatorSpacing == 4f
            && UserSettings.Load(directory).IndicatorLayout == ScreenIndicatorLayout.Grid
            && UserSettings.Load(directory).IndicatorSpacing == 4f,
            "new installations and missing settings default to Grid packing with a four-pixel logical gap");

        Expect(DefaultMapTextIsExplicit(new UserSettings())
               && DefaultMapTextIsExplicit(UserSettings.Load(directory)),
               "default map text preserves every category, hover details and Automatic visibility");

        // Settings written before this release are valid. The absent field
        // must enable the new presentation without resetting other preferences.
        foreach (int oldVersion in new[] { 1, 2 })
        {
            // An anonymous object serialized with default options keeps the C# property names,
            // giving an older-style file with only these four fields and every newer field absent.
            File.WriteAllText(path, JsonSerializer.Serialize(new
            {
                Version = oldVersion,
                UiScale = 1.5f,
                ShowProcesses = false,
                EventDurationSeconds = 2.25f
            }));
            // Each iteration overwrites the file, so this Load sees only that iteration's version
            // number.
            var loaded = UserSettings.Load(directory);
            // Absent fields must take their defaults while the three stored values survive
            // unchanged.
            Expect(loaded.ScreenSpaceIndicators
                   && loaded.ProcessGrouping == ProcessGroupingMode.Automatic
                   && loaded.IndicatorLayout == ScreenIndicatorLayout.Grid
                   && loaded.IndicatorSpacing == 4f
                   && loaded.UiScale == 1.5f
                   && !loaded.ShowProcesses
                   && loaded.EventDurationSeconds == 2.25f
                   && DefaultMapTextIsExplicit(loaded),
                   "older settings without the new field enable screenspace indicators and preserve unrelated choices");
        }

        // This instance is reused and mutated through most of the rest of the test, so its state
        // accumulates from one step to the next.
        var original = new UserSettings
        {
            ScreenSpaceIndicators = false,
            UiScale = 1.25f,
            AncestorDelaySeconds = .2f,
        };
        // Saves false for ScreenSpaceIndicators, the opposite of its default, so a lost field
        // would show up on reload.
        original.Save(directory);
        var reloaded = UserSettings.Load(directory);
        Expect(!reloaded.ScreenSpaceIndicators
               && reloaded.UiScale == 1.25f
               && reloaded.AncestorDelaySeconds == .2f,
               "explicit world-sized indicators persist alongside ordinary presentation settings");

        // Requires a literal JSON false under this exact property name, not an omitted field that
        // a later default of true could silently replace; using disposes the parsed document.
        using (var document = JsonDocument.Parse(File.ReadAllText(path)))
            Expect(document.RootElement.TryGetProperty("ScreenSpaceIndicators", out var property)
                   && property.ValueKind == JsonValueKind.False,
                   "persisted false is explicit under the stable ScreenSpaceIndicators field name");

        // An older background task may finish after the user enables the
        // mode. The immutable snapshot must not overwrite that later change.
        var staleBackgroundCopy = original.Copy();
        // The change comes after Copy, so the snapshot must still hold false for this check to
        // pass.
        original.ScreenSpaceIndicators = true;
        staleBackgroundCopy.Save(directory);
        // The file holds false from the stale save while the live object still says true, which
        // shows the copy did not share state with the original.
        Expect(!UserSettings.Load(directory).ScreenSpaceIndicators
               && original.ScreenSpaceIndicators,
               "a captured background save keeps its setting despite a later UI toggle");
        // Saving the live object restores true on disk, so the next Load must read true.
        original.Save(directory);
        Expect(UserSettings.Load(directory).ScreenSpaceIndicators,
               "reenabling screenspace indicators survives the next restart");

        // Exercise every stable mode value so a stale configuration
        // cannot masquerade as persistence.
        foreach (var mode in Enum.GetValues<ProcessGroupingMode>())
        {
            // Enum.GetValues covers every declared member, so adding a mode extends this round
            // trip automatically.
            original.ProcessGrouping = mode;
            original.Save(directory);
            Expect(UserSettings.Load(directory).ProcessGrouping == mode,
                   "each explicit process grouping mode survives restart");
        }

        // The file holds only two fields, and the grouping integer is one the test treats as
        // unknown; the stored false must survive its recovery.
        File.WriteAllText(path, "{\"ProcessGrouping\":999,\"ScreenSpaceIndicators\":false}");
        var normalized = UserSettings.Load(directory);
        Expect(normalized.ProcessGrouping == ProcessGroupingMode.Automatic
               && !normalized.ScreenSpaceIndicators,
               "an unknown grouping value normalizes safely without resetting the screen-space choice");

        // AlwaysGroup is captured, then the live value moves to Individual before the snapshot is
        // saved.
        original.ProcessGrouping = ProcessGroupingMode.AlwaysGroup;
        var staleGroupingCopy = original.Copy();
        original.ProcessGrouping = ProcessGroupingMode.Individual;
        staleGroupingCopy.Save(directory);
        Expect(UserSettings.Load(directory).ProcessGrouping == ProcessGroupingMode.AlwaysGroup,
               "background settings copies preserve grouping independently of later changes");

        // Packing is an explicit display preference. An existing install has no field and must receive
        // the documented Grid default while retaining all other choices.
        foreach (var mode in Enum.GetValues<ScreenIndicatorLayout>())
        {
            original.IndicatorLayout = mode;
            // Grid gets a zero gap and every other mode 11.5, which covers both the lower bound
            // and a fractional value across the loop.
            original.IndicatorSpacing = mode == ScreenIndicatorLayout.Grid ? 0f : 11.5f;
            original.Save(directory);
            var persisted = UserSettings.Load(directory);
            // Grouping is still AlwaysGroup from the earlier step, so changing the layout must not
            // reset it.
            Expect(persisted.IndicatorLayout == mode
                   && persisted.IndicatorSpacing == original.IndicatorSpacing
                   && persisted.ProcessGrouping == original.ProcessGrouping,
                   "each packing mode and an explicit zero or fractional gap survive restart without resetting grouping");
        }

        // No uncertain value is inferred from another field. Negative and non-finite spacing
        // recover independently while the explicit packing selection remains unchanged.
        original.IndicatorSpacing = -2f;
        // After the round trip, -2 is expected to come back as the lower bound 0 rather than as
        // the default 4.
        original.Save(directory);
        Expect(UserSettings.Load(directory).IndicatorSpacing == 0f,
               "negative saved spacing clamps to touching footprints");
        original.IndicatorSpacing = 100f;
        original.Save(directory);
        // 100 is expected to clamp to 32, not to return to the default.
        Expect(UserSettings.Load(directory).IndicatorSpacing == 32f,
               "excessive saved spacing clamps to the supported upper bound");
        // Non-finite values must reload as the default 4 instead of being clamped; a NaN result
        // would also fail, because NaN never equals 4f.
        foreach (float value in new[] { float.NaN, float.PositiveInfinity, float.NegativeInfinity })
        {
            original.IndicatorSpacing = value;
            // Free is set on every pass so the check can show that spacing recovery leaves the
            // layout alone.
            original.IndicatorLayout = ScreenIndicatorLayout.Free;
            original.Save(directory);
            var recovered = UserSettings.Load(directory);
            Expect(recovered.IndicatorSpacing == 4f
                   && recovered.IndicatorLayout == ScreenIndicatorLayout.Free,
                   "non-finite spacing restores its default without changing the selected packing mode");
        }

        // Spacing 7.5 is valid while the layout integer is not, so only the layout should fall
        // back to Grid.
        File.WriteAllText(path, "{\"IndicatorLayout\":999,\"IndicatorSpacing\":7.5,\"ScreenSpaceIndicators\":false}");
        var unknownLayout = UserSettings.Load(directory);
        Expect(unknownLayout.IndicatorLayout == ScreenIndicatorLayout.Grid
               && unknownLayout.IndicatorSpacing == 7.5f
               && !unknownLayout.ScreenSpaceIndicators,
               "unknown layout values recover Grid while preserving independent spacing and visibility choices");

        // A background save is immutable evidence of the rendering choice and cannot later
        // choose a different packer or inherit an unintended gap.
        original.IndicatorLayout = ScreenIndicatorLayout.Free;
        original.IndicatorSpacing = 7.5f;
        // The snapshot captures Free with 7.5 before the live object switches to Grid with 0.
        var staleLayout = original.Copy();
        original.IndicatorLayout = ScreenIndicatorLayout.Grid;
        original.IndicatorSpacing = 0f;
        staleLayout.Save(directory);
        var staleDisk = UserSettings.Load(directory);
        Expect(staleDisk.IndicatorLayout == ScreenIndicatorLayout.Free
               && staleDisk.IndicatorSpacing == 7.5f,
               "captured background saves retain packing mode and spacing independently of subsequent UI edits");

        // The master and every independent category/details checkbox are explicit false values,
        // not omissions that could allow settings recovery to enable suppressed text again.
        new UserSettings
        {
            // The instance is saved straight from the initializer; every flag is set to the
            // opposite of its default and the mode to a non-default value.
            ShowMapText = false,
            ShowFolderLabels = false,
            ShowFileLabels = false,
            ShowProcessLabels = false,
            ShowNetworkLabels = false,
            ShowIndicatorCounts = false,
            ShowMapTooltips = false,
            MapLabelMode = MapLabelMode.HoveredOrSelected
        }.Save(directory);
        var explicitFalse = UserSettings.Load(directory);
        Expect(!explicitFalse.ShowMapText && !explicitFalse.ShowFolderLabels
               && !explicitFalse.ShowFileLabels && !explicitFalse.ShowProcessLabels
               && !explicitFalse.ShowNetworkLabels && !explicitFalse.ShowIndicatorCounts
               && !explicitFalse.ShowMapTooltips
               && explicitFalse.MapLabelMode == MapLabelMode.HoveredOrSelected,
               "explicit false values for all map text categories and hover details survive restart");

        // A user may retain a different label policy for each category with the master switch off
        // and still intentionally reenable one individual class after restart.
        var masterDisabled = new UserSettings
        {
            ShowMapText = false,
            ShowFolderLabels = false,
            ShowFileLabels = true,
            ShowProcessLabels = false,
            ShowNetworkLabels = true,
            ShowIndicatorCounts = false,
            ShowMapTooltips = true,
            MapLabelMode = MapLabelMode.Always
        };
        // The master is off while the categories are mixed, so a load that derived categories from
        // the master would be caught.
        masterDisabled.Save(directory);
        var independent = UserSettings.Load(directory);
        Expect(!independent.ShowMapText && !independent.ShowFolderLabels
               && independent.ShowFileLabels && !independent.ShowProcessLabels
               && independent.ShowNetworkLabels && !independent.ShowIndicatorCounts
               && independent.ShowMapTooltips
               && independent.MapLabelMode == MapLabelMode.Always,
               "master-off persistence retains independent name, count, hover and visibility choices");

        // Only the master changes; the mixed category values must come back as they were, not all
        // switched on.
        independent.ShowMapText = true;
        independent.Save(directory);
        var reenabled = UserSettings.Load(directory);
        Expect(reenabled.ShowMapText && !reenabled.ShowFolderLabels
               && reenabled.ShowFileLabels && !reenabled.ShowProcessLabels
               && reenabled.ShowNetworkLabels && !reenabled.ShowIndicatorCounts
               && reenabled.ShowMapTooltips,
               "reenabling the map text master restores category choices rather than enabling every category");

        foreach (var mode in Enum.GetValues<MapLabelMode>())
        {
            // The other flags on masterDisabled stay as first set; only the label mode varies
            // across the loop.
            masterDisabled.MapLabelMode = mode;
            masterDisabled.Save(directory);
            Expect(UserSettings.Load(directory).MapLabelMode == mode,
                   "each map label visibility mode persists independently");
        }

        // ShowMapTooltips is missing from this file, so it must take its default of true while the
        // two stored false values are kept.
        File.WriteAllText(path, "{\"MapLabelMode\":999,\"ShowMapText\":false,\"ShowProcessLabels\":false}");
        var unknownVisibility = UserSettings.Load(directory);
        Expect(unknownVisibility.MapLabelMode == MapLabelMode.Automatic
               && !unknownVisibility.ShowMapText && !unknownVisibility.ShowProcessLabels
               && unknownVisibility.ShowMapTooltips,
               "unknown map visibility modes recover Automatic without resetting explicit text choices");

        masterDisabled.MapLabelMode = MapLabelMode.Always;
        // The snapshot holds master off, process labels off, counts off, tooltips on and Always;
        // the next five assignments flip each of them on the live object.
        var staleText = masterDisabled.Copy();
        masterDisabled.ShowMapText = true;
        masterDisabled.ShowProcessLabels = true;
        masterDisabled.ShowIndicatorCounts = true;
        masterDisabled.ShowMapTooltips = false;
        masterDisabled.MapLabelMode = MapLabelMode.Automatic;
        // Saving the snapshot must write the captured values, and the check below confirms that
        // none of the later edits reached the file.
        staleText.Save(directory);
        var staleTextDisk = UserSettings.Load(directory);
        Expect(!staleTextDisk.ShowMapText && !staleTextDisk.ShowProcessLabels
               && !staleTextDisk.ShowIndicatorCounts && staleTextDisk.ShowMapTooltips
               && staleTextDisk.MapLabelMode == MapLabelMode.Always,
               "captured background saves preserve map text preferences despite later UI edits");

        // Runs only when no Expect has thrown, so the printed count is the number of passed
        // checks.
        Console.WriteLine($"Screenspace settings checks passed: {checks}.");
    }
}
