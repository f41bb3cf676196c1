/*
 * Exercises the favourite library from a legacy settings file through to a reload. It writes
 * version 15 settings, loads them to check migration, then builds groups and shortcuts on the
 * migrated library to check deduplication, moves, path rewrites, removal and copy independence. A
 * Files panel pointed at a group in tile view is saved and reloaded along with the library, and a
 * stale legacy folder list must not come back. Each check throws on failure, so the final count
 * prints only when every check passes.
 */
using System.Text.Json;

namespace BrariVo;

/// <summary>The folder-library model: stable identities, grouping, deduplication, undo,
/// virtual-location persistence, and legacy migration.</summary>
public static class FavouriteLibraryTests
{
    public static void Run(string runtime)
    {
        var c = new Checks();
        var directory = Path.Combine(runtime, "favourite-library");
        Directory.CreateDirectory(directory);
        var folder = Path.Combine(directory, "Project");
        var file = Path.Combine(folder, "notes.txt");
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, "original");
        var settingsPath = Path.Combine(directory, "settings.json");

        // V15 favourite array is migrated once; a later v16 save ignores it entirely.
        var legacy = new UserSettings { Version = 15, FavouriteFolders = [folder, directory] };
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(legacy));
        // The anonymous object serializes a null entries array under favourites, so loading must
        // repair the library before migrating its single legacy folder.
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(new
        {
            version = 15,
            favouriteFolders = new[] { folder },
            favourites = new
            {
                entries = (FavouriteEntry[]?)null,
            },
        }));
        c.Check(UserSettings.Load(directory).Favourites.RootFolders.SequenceEqual([folder]),
            "malformed legacy library normalizes before migration");
        legacy = new UserSettings { Version = 15, FavouriteFolders = [folder, directory] };
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(legacy));
        var settings = UserSettings.Load(directory);
        // A version 15 file is expected to load as version 30, with both legacy folders kept in
        // their written order.
        c.Check(settings.Version == 30 &&
            settings.Favourites.RootFolders.SequenceEqual([folder, directory]), "v15 favourites migrate in order");

        var library = settings.Favourites;
        // AddGroup returns the new group's id, and that id is stored on the checker for the panel
        // lookup after the reload.
        var group = library.AddGroup("root", "Project A")!;
        c.Group = group;
        var child = library.AddGroup(group, "References")!;
        var firstShortcut = library.Add(child, file)!;
        var secondShortcut = library.Add(group, file)!;
        // A repeat Add of the same file into the same group returns the existing id instead of
        // creating a second entry.
        c.Check(firstShortcut != secondShortcut && library.Add(child, file) == firstShortcut,
            "targets repeat across groups and deduplicate within a group");
        c.Check(!library.Move(group, child), "moving a group into its descendant is rejected");
        // The group holds the child group and then the second shortcut, so moving the shortcut up
        // one place puts it at index 0.
        c.Check(library.MoveBy(secondShortcut, -1) && library.Children(group)[0].Id == secondShortcut,
            "keyboard order changes preserve stable identities");

        var renamed = Path.Combine(folder, "renamed.txt");
        // Rewrite takes old and new path pairs and applies them to every shortcut with a matching
        // target, in any group.
        c.Check(library.Rewrite([(file, renamed)]) && library.Find(firstShortcut)?.Path == renamed &&
            library.Find(secondShortcut)?.Path == renamed, "successful file rename updates every shortcut");
        c.Check(library.Rewrite([(renamed, file)]) && library.Find(firstShortcut)?.Path == file,
            "undo restores every shortcut target");

        // The group already holds a shortcut to the same file, so after ungrouping only the second
        // shortcut's id is expected to remain.
        c.Check(library.Remove(child) && library.Find(secondShortcut)?.Parent == group &&
            library.Find(firstShortcut) is null && File.ReadAllText(file) == "original",
            "ungroup promotes shortcuts and leaves the file intact");
        c.Check(library.Remove(secondShortcut) && File.Exists(file),
            "removing a shortcut preserves its target");

        // Renaming the copy must leave the original library's group name unchanged.
        var snapshot = library.Copy();
        snapshot.Rename(group, "Independent");
        c.Check(library.Find(group)?.Name == "Project A", "settings snapshots own independent library arrays");

        // Files virtual locations survive closing, tile mode, settings, and restart.
        var tab = WorkspaceLayout.CreateTab("Files");
        var panel = tab.Panels.First(p => p.Kind == PanelKind.Files);
        panel.FavouriteGroupId = group;
        // The empty folder leaves the group as the panel's only location.
        panel.Folder = "";
        panel.FilesViewMode = FilesViewMode.Tiles;
        var closed = WorkspaceLayout.CloseFolder(tab, panel.Id)!;
        var placeholder = tab.Panel(closed.PlaceholderId);
        // The placeholder is given the same group before the restore, and the restore must keep
        // that group.
        placeholder.FavouriteGroupId = group;
        var reopened = WorkspaceLayout.RestoreFolder(tab, closed, placeholder.Id);
        c.Check(reopened is not null && tab.Panel(placeholder.Id)?.FavouriteGroupId == group,
            "reopening a closed tab preserves a placeholder already used for a group");
        settings.Workspaces = [tab];
        settings.FavouriteFolders = [folder, directory]; // stale mirror must not be reimported.
        // The loose root shortcuts are removed so that an empty root list after the reload can
        // only mean the legacy mirror was ignored. ToArray lets the loop remove entries while
        // iterating.
        foreach (var entry in library.Children("root").Where(entry => !entry.Group).ToArray())
            library.Remove(entry.Id);
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings));
        var restored = UserSettings.Load(directory);
        c.Check(restored.Favourites.RootFolders.Length == 0 && restored.Favourites.Find(group)?.Name == "Project A",
            "v16 ignores stale legacy mirrors");
        // The predicate matches the group id stored on the checker earlier.
        var restoredPanel = restored.Workspaces[0].Panels.First(c.IsGroupFilesPanel);
        c.Check(restoredPanel.FavouriteGroupId == group && restoredPanel.FilesViewMode == FilesViewMode.Tiles,
            "virtual location and tile mode survive restart");

        // Entries a and b name each other as parent, forming a cycle, and the third entry names a
        // parent that does not exist.
        var malformed = new FavouriteLibrary
        {
            Entries =
            [
                new FavouriteEntry("a", "b", "A", "", false),
                new FavouriteEntry("b", "a", "B", "", false),
                new FavouriteEntry("bad", "missing", "Recovered", "", false),
            ],
        };
        malformed.Normalize();
        c.Check(malformed.Entries.All(entry => entry.Parent == "root"),
            "normalization repairs cycles and missing parents");
        var deep = group;
        var depth = 0;
        // Groups are nested until AddGroup returns null, and depth counts only the successful
        // adds.
        while (true)
        {
            var next = library.AddGroup(deep, "Deeper");
            if (next is null)
                break;
            deep = next;
            depth++;
        }
        c.Check(depth < 16, "group depth is bounded");
        Console.WriteLine($"Favourite library tests: {c.Count} checks passed.");
    }

    private sealed class Checks
    {
        public int Count;
        public string Group = "";

        public void Check(bool condition, string label)
        {
            if (!condition)
                throw new InvalidOperationException($"Favourite library test: {label}");
            Count++;
        }

        public bool IsGroupFilesPanel(PanelState p) => p.Kind == PanelKind.Files && p.FavouriteGroupId == Group;
    }
}
