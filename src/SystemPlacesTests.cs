/*
 * Runs one self-checking pass over system places (the ThisPC and RecycleBin kinds) as they appear
 * in favourites, panel locations, saved settings, the This PC listing, its grouped grid layout and
 * its icons. Each step builds state with the real library types and hands a condition to Check,
 * which counts passes and throws on the first failure, so no later step runs after a broken one.
 * Steps share state in order: the favourites and the tab built early are later serialised,
 * reshaped into an older settings form, migrated, saved and reloaded under the runtime folder.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrariVo;

public static class SystemPlacesTests
{
    /// <summary>
    /// runtime must name a folder that can be written to. A subfolder is created under it for the
    /// settings round trip, and this method removes nothing from it afterwards.
    /// </summary>
    public static void Run(string runtime)
    {
        int checks = 0;
        // Throws with the label prefixed, so a failure names the claim that broke and stops the
        // whole run; checks is only incremented on success, so the final count is the number of
        // conditions that held.
        void Check(bool condition, string label)
        {
            if (!condition)
            {
                throw new InvalidOperationException("System places: " + label);
            }
            checks++;
        }

        FavouriteLibrary favourites = new();
        string areaId = favourites.AddGroup("root", "Project");
        string recoveryId = favourites.AddGroup(areaId, "Recovery");
        // Builds Project > Recovery holding ThisPC then RecycleBin, plus a second RecycleBin
        // straight under root, so the same place kind exists in two different groups.
        string thisPcId = favourites.AddPlace(recoveryId, SystemPlaceKind.ThisPC);
        string binId = favourites.AddPlace(recoveryId, SystemPlaceKind.RecycleBin);
        string rootBinId = favourites.AddPlace("root", SystemPlaceKind.RecycleBin);
        Check(thisPcId != binId && binId != rootBinId &&
            favourites.Children(recoveryId).Select(e => e.Id).SequenceEqual(new[] { thisPcId, binId }),
            "system places have independent ordered identities");
        // Adding a place that its group already holds returns the existing id instead of creating
        // a second entry.
        Check(favourites.AddPlace(recoveryId, SystemPlaceKind.RecycleBin) == binId &&
            favourites.ContainsPlace(SystemPlaceKind.RecycleBin, recoveryId),
            "each group deduplicates a place target");
        FavouriteEntry? binEntry = favourites.Find(binId);
        // A system-place entry carries no file data: an empty Path, Directory false and no saved
        // search.
        Check(binEntry is not null && binEntry.SystemPlace && binEntry.Path == "" && !binEntry.Directory &&
            binEntry.Search is null,
            "system place never becomes a file target");
        // Even though the bin entry's Path is empty, Contains("") must not match it, it must not
        // count as a root folder, and Relink to a real drive must be refused.
        Check(!favourites.Contains("") && favourites.RootFolders.Length == 0 &&
            !favourites.Relink(binId, @"C:\", true),
            "place is excluded from filesystem shortcut commands");
        // MoveBy with -1 swaps the bin ahead of ThisPC, so index 0 of Recovery becomes the bin
        // while its id stays the same.
        Check(favourites.Rename(binId, "Project recovery") && favourites.MoveBy(binId, -1) &&
            favourites.Children(recoveryId)[0].Id == binId,
            "rename and reordering retain place identity");
        // Root already holds rootBinId, which targets RecycleBin, so moving a second RecycleBin
        // entry there is refused rather than creating a duplicate.
        Check(!favourites.Move(binId, "root", null), "moving to a group already containing that place is rejected");
        // Renaming in the copy must leave the original untouched, which only holds if Copy does
        // not share entry storage with its source.
        FavouriteLibrary snapshot = favourites.Copy();
        snapshot.Rename(binId, "Private snapshot");
        Check(favourites.Find(binId)!.Name == "Project recovery", "library copies have independent arrays");
        // Rewrite is expected to return false here because the library has no path-based entries
        // left to change, and the bin entry must keep its place kind.
        Check(favourites.Rewrite([(@"C:\Old", @"C:\New")]) == false &&
            favourites.Find(binId)!.Place == SystemPlaceKind.RecycleBin,
            "physical moves cannot rewrite system places");

        // Four hand-made entries: the Recovery bin moved under root (now a second root RecycleBin
        // next to rootBinId), the original root bin, an entry with an undefined place value 9, and
        // a ThisPC entry that wrongly carries a path, directory flag and search.
        FavouriteLibrary malformed = new()
        {
            Entries =
            [
                favourites.Find(binId)! with { Parent = "root" },
                favourites.Find(rootBinId)!,
                new FavouriteEntry("bad", "root", "Invalid place", "", false)
                {
                    Kind = FavouriteKind.SystemPlace,
                    Place = (SystemPlaceKind)9,
                },
                new FavouriteEntry("wrong-fields", "root", "Computer", "", false)
                {
                    Kind = FavouriteKind.SystemPlace,
                    Place = SystemPlaceKind.ThisPC,
                    Path = @"C:\bad",
                    Directory = true,
                    Search = new("*.txt", null, true, SearchKind.Both, SearchDateMode.Any, null, null,
                        SearchSort.Modified, true),
                },
            ],
        };
        malformed.Normalize();
        // Two survivors out of four: "bad" is dropped for its undefined kind, one of the two root
        // RecycleBin entries is dropped as a duplicate, and "wrong-fields" is kept with its file
        // fields cleared.
        Check(malformed.Entries.Length == 2 && malformed.Find("bad") is null &&
            malformed.Find("wrong-fields") is { } fixedPlace && fixedPlace.Path == "" &&
            !fixedPlace.Directory && fixedPlace.Search is null,
            "normalization validates place kinds, clears file fields and deduplicates per group");

        // Removing the Recovery group moves its children up one level to Project instead of
        // deleting them.
        Check(favourites.Remove(recoveryId) && favourites.Find(binId)?.Parent == areaId &&
            favourites.Find(thisPcId)?.Parent == areaId,
            "ungroup promotes system-place favourites");
        // Removing Project moves ThisPC and the bin to root; root already had rootBinId as a
        // RecycleBin, so the existing root entry is kept and the promoted bin disappears.
        Check(favourites.Remove(areaId) && favourites.Find(rootBinId) != null &&
            favourites.Find(binId) == null && favourites.Find(thisPcId)?.Parent == "root",
            "ungroup preserves existing parent target identities when deduplicating");
        Check(FilesLocation.ForPlace(SystemPlaceKind.ThisPC) == FilesLocation.ThisPC &&
            FilesLocation.ForFavourite(favourites.Find(rootBinId)!) == FilesLocation.RecycleBin,
            "favourites resolve typed system locations");
        // A RecycleBin location deliberately loaded with a path, a group id and a search draft,
        // none of which a bin address can use.
        FilesLocation messyBin = FilesLocation.RecycleBin with
        {
            Path = @"C:\Windows",
            GroupId = "bad",
            Draft = new("*.rar", null, true, SearchKind.Both, SearchDateMode.Any, null, null,
                SearchSort.Modified, true),
        };
        // Normalize must strip all of that back to the plain RecycleBin value, which is not a
        // filesystem location and has no query.
        Check(messyBin.Normalize() == FilesLocation.RecycleBin && !FilesLocation.RecycleBin.IsFileSystem &&
            FilesLocation.RecycleBin.Query is null,
            "Bin normalization clears filesystem and query state");
        Check(FilesLocation.RecycleBin.Rewrite([(@"C:\Old", @"C:\New")], null) == FilesLocation.RecycleBin,
            "Bin address is invariant under path rewrites");

        // Sets up one Files panel showing the bin with a folder sort (column 0, ascending) that
        // differs from its bin sort (column 1, ascending), plus bin columns, a bin filter and a
        // zoom step, so each can be told apart after copying and reloading.
        WorkspaceTab files = TestTabs.Own(WorkspaceLayout.CreateTab("Files"), "My files");
        PanelState folders = files.Panels.First(p => p.Kind == PanelKind.Files);
        folders.FilesLocation = FilesLocation.RecycleBin;
        folders.SortColumn = 0;
        folders.SortDescending = false;
        folders.RecycleSortColumn = 1;
        folders.RecycleSortDescending = false;
        folders.RecycleColumns = "Column 0 Width=190\nColumn 1 Width=240";
        folders.RecycleFilter = "*.txt";
        folders.ItemViewStep = 5;
        // While on the bin, the folder and favourite-group accessors read as empty, yet
        // FavouriteLocations.Of still yields a non-empty key for the bin.
        Check(folders.Folder == "" && folders.FavouriteGroupId == "" &&
            FavouriteLocations.Of(folders) != "",
            "legacy accessors expose no Bin file target while its navigation key stays distinct");
        // Opening a new tab from this panel must carry over the bin location and every bin view
        // setting listed below.
        PanelState recoveryTab = WorkspaceLayout.OpenFolderTab(files, folders.Id, null);
        Check(recoveryTab.FilesLocation == FilesLocation.RecycleBin &&
            recoveryTab.RecycleSortColumn == 1 && !recoveryTab.RecycleSortDescending &&
            recoveryTab.RecycleColumns == folders.RecycleColumns &&
            recoveryTab.ItemViewStep == 5 && recoveryTab.RecycleFilter == "*.txt",
            "new tabs copy the Bin view without sharing mutable state");
        // Changing the new tab afterwards must not show through in the source panel, which would
        // happen if the two shared one settings object.
        recoveryTab.FilesLocation = FilesLocation.ThisPC;
        recoveryTab.RecycleSortColumn = 3;
        Check(folders.FilesLocation == FilesLocation.RecycleBin && folders.RecycleSortColumn == 1,
            "independent tab edits leave their source alone");
        // Closing the source panel and restoring it next to recoveryTab must bring back both the
        // bin address and its column layout.
        ClosedFolderPanel closed = WorkspaceLayout.CloseFolder(files, folders.Id);
        PanelState restored = WorkspaceLayout.RestoreFolder(files, closed, recoveryTab.Id);
        Check(restored.FilesLocation == FilesLocation.RecycleBin &&
            restored.RecycleColumns == folders.RecycleColumns,
            "closed-tab restore retains the Bin address and presentation");

        string persisted = Path.Combine(runtime, "system-places-model");
        Directory.CreateDirectory(persisted);
        // Version 18 is written out as the starting point so that the load below has to run
        // migration up to the current version.
        UserSettings settings = new()
        {
            Version = 18,
            Workspaces = [files],
            Favourites = favourites,
        };
        // Turns the settings into a JSON tree and deletes every Recycle* property from each panel,
        // so the file looks as if it came from a version that had no separate bin view.
        JsonNode old = JsonSerializer.SerializeToNode(settings)!;
        foreach (JsonNode? panel in old["Workspaces"]![0]!["Panels"]!.AsArray())
        {
            panel!.AsObject().Remove("RecycleSortColumn");
            panel.AsObject().Remove("RecycleSortDescending");
            panel.AsObject().Remove("RecycleColumns");
            panel.AsObject().Remove("RecycleFilter");
        }
        // Replaces the favourites with one group and one folder link, giving migration plain
        // entries whose ids and order it must keep.
        old["Favourites"] = JsonSerializer.SerializeToNode(new FavouriteLibrary
        {
            Entries =
            [
                new("keep-group", "root", "Keep group", "", false),
                new("keep-link", "keep-group", "Keep folder", persisted, true),
            ],
        });
        // Points every panel at the ordinary persisted folder, so no panel starts out on the bin.
        foreach (JsonNode? panel in old["Workspaces"]![0]!["Panels"]!.AsArray())
        {
            panel!["FilesLocation"] = JsonSerializer.SerializeToNode(FilesLocation.ForFolder(persisted));
        }
        File.WriteAllText(Path.Combine(persisted, "settings.json"), old.ToJsonString());

        UserSettings migrated = UserSettings.Load(persisted);
        // Loading the reshaped file must report version 30 and keep keep-group before keep-link
        // with their ids unchanged.
        Check(migrated.Version == 30 &&
            migrated.Favourites.Entries.Select(e => e.Id).SequenceEqual(["keep-group", "keep-link"]),
            "v18 migration preserves favourite identities and order");
        // With the Recycle* properties absent, migration must give each Files panel the bin
        // defaults: sort column 2, descending, and empty columns.
        Check(migrated.Workspaces[0].Panels.Where(p => p.Kind == PanelKind.Files).All(p =>
            p.RecycleSortColumn == 2 && p.RecycleSortDescending &&
            p.RecycleColumns == ""),
            "v18 gets a separate newest-deleted-first Bin view");
        // Puts the live favourites and tab back into the migrated settings, then saves and reloads
        // them to test a full restart.
        migrated.Favourites = favourites;
        migrated.Workspaces = [files];
        migrated.Save(persisted);
        UserSettings reloaded = UserSettings.Load(persisted);
        // The first panel on the bin after reload is the restored source panel, because
        // recoveryTab was switched to ThisPC before saving.
        PanelState reloadedBin = reloaded.Workspaces[0].Panels.First(p => p.FilesLocation.IsRecycleBin);
        // After reload the folder sort (0, ascending) and the bin sort (1, ascending) must both
        // survive separately, along with the bin columns, the bin filter and the zoom step of 5.
        Check(reloaded.Version == 30 && reloadedBin.ItemViewStep == 5 &&
            reloadedBin.SortColumn == 0 && !reloadedBin.SortDescending &&
            reloadedBin.RecycleSortColumn == 1 && !reloadedBin.RecycleSortDescending &&
            reloadedBin.RecycleColumns == folders.RecycleColumns && reloadedBin.RecycleFilter == "*.txt",
            "restart retains separate folder/Bin sort, columns and shared tab zoom");
        Check(reloaded.Favourites.Find(rootBinId) is { Place: SystemPlaceKind.RecycleBin } &&
            reloaded.Favourites.Find(thisPcId) is { Place: SystemPlaceKind.ThisPC },
            "system-place targets survive restart");

        string deletedRoot = @"C:\$Recycle.Bin\S-1-5-21-fixture\$Rowned.txt";
        // A location built from a file path inside the bin folder must come out as the bin, and
        // capturing that same path as a command target must yield no paths.
        Check(FilesLocation.ForFolder(deletedRoot).IsRecycleBin &&
            FileCommandTarget.Capture(deletedRoot, false, [deletedRoot], null, "fixture", null).Paths.Length == 0,
            "raw Bin paths become recovery locations and cannot enter ordinary command selections");
        // Adding such a path as a favourite must pin the RecycleBin place with an empty Path
        // rather than store the file itself.
        string added = favourites.Add("root", deletedRoot, false);
        Check(favourites.Find(added) is { Place: SystemPlaceKind.RecycleBin } && favourites.Find(added)!.Path == "",
            "adding an internal Bin path pins the system place instead of a raw recovery file");

        CultureInfo invariant = CultureInfo.InvariantCulture;
        // Drives takes capacity and then free bytes; BareDrive leaves both unset, which is how a
        // drive with no readable size is modelled.
        BrowseEntry fixedDisk = Drives("C", DriveType.Fixed, "NTFS", 1984274890752, 112742891520);
        BrowseEntry progress = Drives("D", DriveType.Fixed, "NTFS", 499289948160, 386547056640);
        BrowseEntry tip = Drives("H", DriveType.Removable, "exFAT", 68719476736, 471040, "Stick");
        BrowseEntry mapped = Drives("Z", DriveType.Network, "NTFS", 1099511627776, 549755813888);
        BrowseEntry disc = BareDrive("E", DriveType.CDRom);
        BrowseEntry noMedium = Drives("F", DriveType.Fixed, "NTFS", 107374182400, 0);
        // The listing mixes folders and drives in no order, so each ordering check below only
        // passes if sorting really happened.
        BrowseEntry[] listing =
        [
            Shortcuts(KnownPlace.Videos), mapped, Shortcuts(KnownPlace.Home), tip,
            progress, Shortcuts(KnownPlace.Documents), disc, fixedDisk,
            Shortcuts(KnownPlace.Pictures), Shortcuts(KnownPlace.Music),
            Shortcuts(KnownPlace.Downloads), noMedium, Shortcuts(KnownPlace.Desktop),
        ];
        string[] folderNames = ["Home", "Desktop", "Downloads", "Documents", "Pictures", "Music", "Videos"];
        // Runs every sort column, including the out-of-range -1 and 9, in both directions: folders
        // must always come first in their fixed order, and OrderFor on the raw choice must agree
        // with Order after Arrange.
        foreach (int sort in new[] { -1, 0, 1, 2, 3, 9 })
        {
            foreach (bool descending in new[] { false, true })
            {
                var (arrangedSort, arrangedDescending) = ThisPc.Arrange(sort, descending);
                BrowseEntry[] ordered = ThisPc.Order(listing, arrangedSort, arrangedDescending);
                BrowseEntry[] read = ThisPc.OrderFor(listing, sort, descending);
                int drives = ordered.Count(x => !x.Drive);
                Check(ordered.Length == listing.Length && drives == 7 && ordered.Take(drives).All(x => !x.Drive) &&
                    ordered.Skip(drives).All(x => x.Drive),
                    $"groups stay Folders then Drives (sort {sort}, descending {descending})");
                Check(ordered.Take(7).Select(x => x.Name).SequenceEqual(folderNames),
                    $"the folders keep their fixed order under every sort (sort {sort}, descending {descending})");
                Check(read.Select(x => x.Path).SequenceEqual(ordered.Select(x => x.Path)),
                    $"the pane's saved sort and its reading give one order (sort {sort}, descending {descending})");
            }
        }
        // The This PC listing has no filesystem path of its own; its folders keep their fixed
        // order and its six drives follow by letter, C: through Z:.
        Check(FolderBrowser.ComputerListing(listing).Entries.Select(x => x.Name).Take(7)
                .SequenceEqual(folderNames) &&
            FolderBrowser.ComputerListing(listing).Path == "" &&
            FolderBrowser.ComputerListing(listing).Entries.Skip(7).Select(ThisPc.Letter)
                .SequenceEqual(["C:", "D:", "E:", "F:", "H:", "Z:"]),
            "This PC lists its folders in order, then its drives by letter");
        Check(ThisPc.Order(listing, 0, false).Skip(7).Select(ThisPc.Letter)
                .SequenceEqual(["C:", "D:", "E:", "F:", "H:", "Z:"]),
            "drives go by letter by default");
        Check(ThisPc.Order(listing, 0, true).Skip(7).Select(ThisPc.Letter)
                .SequenceEqual(["Z:", "H:", "F:", "E:", "D:", "C:"]),
            "drives by letter, descending");
        // Ascending free space puts E first because, as a bare drive, it has no known size; then F
        // with 0 bytes, H with 460 KiB, C with 105 GiB, D with 360 GiB and Z with 512 GiB.
        Check(ThisPc.Order(listing, 1, false).Skip(7).Select(ThisPc.Letter)
                .SequenceEqual(["E:", "F:", "H:", "C:", "D:", "Z:"]),
            "drives by free space: unknown first, then the least free");
        Check(ThisPc.Order(listing, 1, true).Skip(7).Select(ThisPc.Letter)
                .SequenceEqual(["Z:", "D:", "C:", "H:", "F:", "E:"]),
            "drives by free space, most first");
        // By kind the expected order is fixed disks C, D and F, then network Z, then disc E, then
        // removable H; drives of the same kind stay in letter order.
        Check(ThisPc.Order(listing, 3, false).Skip(7).Select(ThisPc.Letter)
                .SequenceEqual(["C:", "D:", "F:", "Z:", "E:", "H:"]),
            "drives by kind, ties by letter");
        // Descending reverses the kind groups (removable, disc, network, fixed) while C, D and F
        // keep their ascending letter order.
        Check(ThisPc.Order(listing, 3, true).Skip(7).Select(ThisPc.Letter)
                .SequenceEqual(["H:", "E:", "Z:", "C:", "D:", "F:"]),
            "drives by kind, descending, ties by letter");
        // Arrange maps column 2, any out-of-range column and any direction chosen with them to (0,
        // false); columns 0, 1 and 3 keep the direction they were given.
        Check(ThisPc.Arrange(2, true) == (0, false) && ThisPc.Arrange(2, false) == (0, false) &&
            ThisPc.Arrange(-1, true) == (0, false) && ThisPc.Arrange(9, true) == (0, false) &&
            ThisPc.Arrange(1, true) == (1, true) && ThisPc.Arrange(3, false) == (3, false) &&
            ThisPc.Arrange(0, true) == (0, true),
            "Modified, no choice or an unknown column mean Name, ascending; the others keep theirs");
        Check(ThisPc.OrderFor(listing, 2, true).Select(x => x.Name).Take(7).SequenceEqual(folderNames) &&
            ThisPc.OrderFor(listing, 2, true).Skip(7).Select(ThisPc.Letter)
                .SequenceEqual(["C:", "D:", "E:", "F:", "H:", "Z:"]),
            "Modified, newest first reads as Home to Videos, then C: to Z:");
        // GroupStarts gives one (group, first index) pair for each group present: Folders at 0 and
        // Drives at 7 for the full list, nothing for an empty list, only Drives at 0 for a list of
        // drives.
        Check(ThisPc.GroupStarts(ThisPc.Order(listing, 0, false)) is
                [(PlaceGroup.Folders, 0), (PlaceGroup.Drives, 7)] &&
            ThisPc.GroupStarts([]).Length == 0 &&
            ThisPc.GroupStarts(ThisPc.Order(listing.Where(x => x.Drive), 0, false)) is
                [(PlaceGroup.Drives, 0)],
            "group starts name the labels to draw");
        // For C, 112742891520 free bytes is exactly 105 GiB and 1984274890752 total bytes is about
        // 1.80 TiB, which shows as 1.8.
        Check(ThisPc.Space(fixedDisk, invariant) == "105 GiB free of 1.8 TiB",
            "Space: free of total");
        // H has 471040 free bytes, which is 460 KiB out of 64 GiB; far under 1% free, so IsFull is
        // true even though some space is left.
        Check(ThisPc.Space(tip, invariant) == "460 KiB free of 64 GiB" && ThisPc.IsFull(tip),
            "Space: a nearly full drive says how much is left (its bar shows it full)");
        Check(ThisPc.Space(noMedium, invariant) == "full · 100 GiB" && ThisPc.IsFull(noMedium),
            "Space: no space at all says full and the drive's size");
        // On a 1000 GiB drive, 11 GiB free (1.1%) is not full and 9 GiB free (0.9%) is, placing
        // the limit at 1% free.
        Check(!ThisPc.IsFull(Drives("G", DriveType.Fixed, "NTFS", 1073741824000, 11811160064)) &&
            ThisPc.IsFull(Drives("G", DriveType.Fixed, "NTFS", 1073741824000, 9663676416)),
            "full means under 1% free");
        // Folders and drives with no size get a dash for space, and UsedFraction returns NaN
        // instead of a number.
        Check(ThisPc.Space(disc, invariant) == "—" && ThisPc.Space(Shortcuts(KnownPlace.Music), invariant) == "—" &&
            double.IsNaN(ThisPc.UsedFraction(disc)),
            "Space: folders and drives that are not ready have none");
        // For D, (499289948160 - 386547056640) / 499289948160 = 112742891520 / 499289948160, about
        // 0.2258 of the drive in use.
        Check(Math.Abs(ThisPc.UsedFraction(progress) - 0.22580645161290325) < 1E-9,
            "the bar's used share");
        Check(ThisPc.Kind(fixedDisk) == "Local disk · NTFS" && ThisPc.Kind(tip) == "USB disk · exFAT" &&
            ThisPc.Kind(mapped) == "Network drive" && ThisPc.Kind(disc) == "Not ready",
            "Kind of drives");
        Check(ThisPc.Kind(Drives("E", DriveType.CDRom, "CDFS", 734003200, 0)) == "Disc" &&
            ThisPc.Kind(Drives("Q", DriveType.Fixed, "", 1073741824, 536870912)) == "Local disk",
            "Kind: a disc, and a drive without a known format");
        Check(ThisPc.Kind(Shortcuts(KnownPlace.Home)) == "Your folder" &&
            ThisPc.Kind(Shortcuts(KnownPlace.Videos)) == "Folder",
            "Kind of folders");
        // With the short flag set, a tile's second line drops the total; the "full" text and "Not
        // ready" read the same either way, and a null culture is accepted for a drive that is not
        // ready.
        Check(ThisPc.TileSpace(fixedDisk, invariant, false) == "105 GiB free of 1.8 TiB" &&
            ThisPc.TileSpace(fixedDisk, invariant, true) == "105 GiB free" &&
            ThisPc.TileSpace(tip, invariant, true) == "460 KiB free" &&
            ThisPc.TileSpace(noMedium, invariant, true) == "full · 100 GiB" &&
            ThisPc.TileSpace(disc, null, false) == "Not ready",
            "a drive tile's second line");
        // Downloads must map to the GUID shown, and all seven places must map to seven different
        // GUIDs.
        Check(ThisPc.KnownFolderId(KnownPlace.Downloads) ==
                new Guid("374DE290-123F-4565-9164-39C4925E467B") &&
            Enum.GetValues<KnownPlace>().Select(ThisPc.KnownFolderId).Distinct().Count() == 7,
            "each place has its own known folder");

        // Takes the first three folders and the first two drives, giving five entries whose groups
        // start at 0 and 3.
        BrowseEntry[] oneGroup = ThisPc.Order(listing, 0, false).Take(3)
            .Concat(ThisPc.Order(listing, 0, false).Skip(7).Take(2)).ToArray();
        // Two columns with 100-high rows and 20-high labels: group 0 holds three tiles in two rows
        // and group 1 holds two tiles in one row, so Rows is 3 and column numbers restart at 0 in
        // each group.
        GroupedGrid flow = new(oneGroup, [0, 3], 2, 100, 20);
        Check(flow.Rows == 3 && flow.GroupOf(2) == 0 && flow.GroupOf(3) == 1 &&
            flow.Row(2) == 1 && flow.Row(3) == 2 && flow.Column(1) == 1 && flow.Column(4) == 1,
            "grid rows and columns restart in each group");
        // Positions add up as label 0 to 20, rows at 20 and 120, the second label at 220 and its
        // row at 240; Top(4, 5) is expected to be 245, five more than Top(3, 0), since tiles 3 and
        // 4 share a row.
        Check(flow.LabelTop(0, 0) == 0 && flow.Top(0, 0) == 20 && flow.Top(2, 0) == 120 &&
            flow.LabelTop(1, 0) == 220 && flow.Top(3, 0) == 240 && flow.Top(4, 5) == 245,
            "grid label and row positions (a label shorter than a row)");
        // Moving from tile 1 (column 1) down lands on 2, the only tile in the next row; moving
        // from 4 up also lands on 2; moving past the first or last row stays put, -1 moving down
        // starts at 0, and a step of 9 stops at tile 3.
        Check(flow.Move(0, 1) == 2 && flow.Move(1, 1) == 2 && flow.Move(2, 1) == 3 &&
            flow.Move(4, -1) == 2 && flow.Move(3, 1) == 3 && flow.Move(4, 1) == 4 &&
            flow.Move(0, -1) == 0 && flow.Move(-1, 1) == 0 && flow.Move(0, 9) == 3,
            "Up and Down move by rows across the groups and stay at the edges");
        // A vertical span from 110 to 130 crosses both rows of group 0, and the two ends may be
        // given in either order; a span of 0 to 15 lies inside the first label and covers no tile.
        Check(flow.Covered(110, 130, 0, 10, 0, 0, 128, 8).SequenceEqual([0, 2]) &&
            flow.Covered(130, 110, 0, 300, 0, 0, 128, 8).SequenceEqual([0, 1, 2]) &&
            flow.Covered(0, 15, 0, 300, 0, 0, 128, 8).Count == 0,
            "a band covers the tiles it reaches, none over a label alone");
        // other holds the same entries in a new array, so IsFor has to tell arrays apart by
        // identity, not by their contents or length.
        BrowseEntry[] other = oneGroup.ToArray();
        Check(flow.IsFor(oneGroup) && !flow.IsFor(other) && !flow.IsFor([]),
            "a grid applies only to the very list it was made for, never to another of the same length (search results)");
        // With one column and 10-high rows and labels, tops run 10, 20, 30, then the second label
        // at 40, then 50 and 60.
        GroupedGrid rows = new(oneGroup, [0, 3], 1, 10, 10);
        float At(int i) => rows.Top(i, 0);
        Check(Enumerable.Range(0, 5).Select(At).SequenceEqual([10, 20, 30, 50, 60]) &&
            rows.LabelTop(1, 0) == 40 && rows.Move(2, 1) == 3 && rows.Move(3, -1) == 2,
            "a list is a one-column grid whose labels are rows");
        // 45 to 55 reaches only tile 3 at 50; 41 to 45 lies inside the label at 40; 25 to 52
        // reaches tiles 1, 2 and 3; Move on an empty grid returns -1.
        Check(rows.Covered(45, 55, 0, 1, 0, 0, 0, 0).SequenceEqual([3]) &&
            rows.Covered(41, 45, 0, 1, 0, 0, 0, 0).Count == 0 &&
            rows.Covered(25, 52, 0, 1, 0, 0, 0, 0).SequenceEqual([1, 2, 3]) &&
            new GroupedGrid([], [], 3, 1, 1).Move(0, 1) == -1,
            "a band over a list covers its rows; an empty grid has nothing");

        // Places bring their own pictures: a folder's is which folder it is, a drive's its kind.
        Check(PlaceIcons.IdOf(Shortcuts(KnownPlace.Downloads)) == "known:Downloads" &&
            PlaceIcons.IdOf(fixedDisk) == "stock:8" &&
            PlaceIcons.IdOf(tip) == "stock:7" &&
            PlaceIcons.IdOf(mapped) == "stock:9" &&
            PlaceIcons.IdOf(disc) == "stock:11" &&
            PlaceIcons.IdOf(BareDrive("Y", DriveType.Fixed)) == "stock:58" &&
            PlaceIcons.IdOf(BareDrive("Y", DriveType.Network)) == "stock:10",
            "each folder and kind of drive asks for its own icon");
        // Split is expected to give a null file for locations outside the Windows folder or
        // written as relative paths, and to keep the index of a location that expands into the
        // Windows folder.
        Check(PlaceIcons.Split(@"C:\Users\x\evil.dll,0").Item1 is null &&
            PlaceIcons.Split(@"..\evil.dll,0").Item1 is null &&
            PlaceIcons.Split(@"%SystemRoot%\system32\imageres.dll,-184") is (string stock, -184) &&
            stock.EndsWith("imageres.dll", StringComparison.OrdinalIgnoreCase),
            "icon locations are read only from Windows' own folder");
        // InWindows must reject a user folder, a network share and a path that climbs out of the
        // system folder with "..", even though that last one begins inside it.
        Check(PlaceIcons.InWindows(Path.Combine(Environment.SystemDirectory, "imageres.dll")) &&
            !PlaceIcons.InWindows(@"C:\Users\x\evil.dll") &&
            !PlaceIcons.InWindows(@"\\server\share\evil.dll") &&
            !PlaceIcons.InWindows(Path.Combine(Environment.SystemDirectory, "..", "..", "Users", "x", "evil.dll")),
            "the Windows-folder rule holds for stock icon locations too");
        // Read may return null, for example when the picture cannot be loaded, so only a picture
        // that was returned is checked to hold four bytes for each pixel.
        foreach (string id in Enum.GetValues<KnownPlace>().Select(p => "known:" + p)
                     .Concat(new[] { "stock:7", "stock:8", "stock:9", "stock:10", "stock:11", "stock:58" }))
        {
            VisualPixels? art = PlaceIcons.Read(id, 32);
            if (art is not null)
            {
                Check(art.Width > 0 && art.Height > 0 && art.Rgba.Length == art.Width * art.Height * 4,
                    "an icon for " + id + " is a picture");
            }
        }
        FileVisualKey placeKey = FileVisuals.PlaceKey("known:Downloads", 16);
        using CancellationTokenSource placeCancel = new();
        VisualRequest placeState = FileVisuals.RequestState(placeKey, placeCancel.Token);
        FileVisualKey pathKey = FileVisuals.Key(@"C:\x", true, false, 16, 0);
        // Place keys start with "place:" and are not rooted paths, and a directory key built from
        // a real path reads as "folder"; the request may have no pixels yet, but any pixels it has
        // must be complete.
        Check(placeKey.Path == "place:known:Downloads" && placeKey.Directory &&
            !Path.IsPathRooted(placeKey.Path) && pathKey.Path == "folder" &&
            (placeState.Pixels is null || placeState.Pixels.Rgba.Length ==
                placeState.Pixels.Width * placeState.Pixels.Height * 4),
            "a place's picture is asked of the bounded cache under a key that is no path");
        Console.WriteLine($"System places model tests: {checks} checks passed.");
    }

    /// <summary>
    /// A folder entry under a fixed user path, named by the enum value and marked with Known so
    /// that sorting and icons can tell which place it is.
    /// </summary>
    internal static BrowseEntry Shortcuts(KnownPlace place) => new(
        @"C:\Users\x\" + place,
        place.ToString(),
        true,
        0,
        null,
        false) { Known = place };

    /// <summary>
    /// The fourth constructor argument is given capacity minus free, so it carries the used bytes;
    /// the name reads like "Disk (C:)" unless a label is passed.
    /// </summary>
    internal static BrowseEntry Drives(
        string letter,
        DriveType kind,
        string format,
        long capacity,
        long free,
        string label = "Disk") => new(
            letter + ":\\",
            label + " (" + letter + ":)",
            true,
            capacity - free,
            null,
            false)
        {
            Drive = true,
            DriveKind = kind,
            Format = format,
            Capacity = capacity,
            Available = free,
        };

    /// <summary>
    /// A drive with only a letter and a kind, leaving format, capacity and free space unset; the
    /// checks above treat such a drive as not ready.
    /// </summary>
    internal static BrowseEntry BareDrive(string letter, DriveType kind) => new(
        letter + ":\\",
        letter + ":\\",
        true,
        0,
        null,
        false)
        {
            Drive = true,
            DriveKind = kind,
        };
}
