/*
 * Runs the volume feed's self-checks in order, throwing InvalidOperationException at the first
 * that fails and printing how many passed. A layout buffer is built by hand in the shape
 * NtfsVolume.ParseLayout reads. Layout entries are fed to VolumeListing, and listing frames are
 * round-tripped through ListWire. Journal records are resolved by JournalChanges, and DiskSource
 * maps are opened over a temporary folder under the runtime path. One WalkFeed is shared by every
 * map, and its Lists counter and Cursor build up from map to map, so the map steps depend on
 * running in the order written.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>
/// Checks for the volume feed: a drive's layout as read, the listing a user may see, its
/// frames, journal records as changes, and maps of a folder kept in step by the feed.
/// </summary>
public static class VolumeFeedTests
{
    /// <summary>
    /// Used only to give the fixture a second name for b.bin; its false result on failure turns the
    /// hard-link checks off rather than failing the run.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateHardLink(string link, string existing, nint security);

    /// <summary>
    /// runtime is the folder under which the fixture and the map stores are created and then
    /// deleted.
    /// </summary>
    public static void Run(string runtime)
    {
        // Counts passed checks only, because Check increments after its throw, so the final line
        // reports how many expectations held.
        var checks = 0;
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Volume feed: " + name);
            checks++;
        }

        // The layout buffer: each record's names, parents, size, times and security. The
        // first record here is a folder; the second a file with a short name and a hard link.
        var buffer = LayoutBuffer(
            (281474976710704, 0x10u,
                new[] { (1407374883553285UL, "Users", 1u) },
                Array.Empty<(uint, string, long, long)>(),
                ((long, long, uint)?)(100, 200, 7)),
            (281474976710705, 0x20u,
                new[] { (281474976710704UL, "Report 2026.pdf", 1u), (281474976710704UL, "REPORT~1.PDF", 2u),
                        (1407374883553285UL, "link.pdf", 0u) },
                new (uint, string, long, long)[]
                {
                    (0x80, "", 4096, 1234),
                    (0x80, ":Zone.Identifier:$DATA", 4096, 26),
                },
                ((long, long, uint)?)(300, 400, 8)),
            // A small file whose data is kept in its record has a size but nothing allocated.
            (281474976710706, 0x20u,
                new[] { (281474976710704UL, "tiny.txt", 3u) },
                new[] { (0x80u, "::$DATA", (long)0, (long)5) },
                ((long, long, uint)?)null));
        // The callback receives one LayoutEntry per record read; the second argument false reads
        // files as well as folders.
        var read = new List<LayoutEntry>();
        NtfsVolume.ParseLayout(buffer, false, read.Add);
        Check(read.Count == 3
              && read[0] is { File: 281474976710704, IsDirectory: true, Created: 100, Modified: 200, SecurityId: 7 }
              && read[0].Names is [{ Parent: 1407374883553285, Name: "Users" }],
              "a folder's record gives its name, folder, times and security id");
        var file = read[1];
        // The file has two 0x80 streams, an unnamed one of size 1234 and the Zone.Identifier one
        // of size 26; the size comes from the unnamed one. Of its three names, the one flagged 2
        // is dropped.
        Check(file.Size == 1234 && file.Allocated == 4096 && file.SecurityId == 8
              && file.Names is { Length: 2 } && file.Names[0].Name == "Report 2026.pdf"
              && file.Names[1] is { Parent: 1407374883553285, Name: "link.pdf" },
              "a file's size is its unnamed data's; short names are left out and each hard link's name and folder kept");
        // tiny.txt's only stream has allocated 0 and size 5, and its times were null, so
        // LayoutBuffer wrote a zero time offset and Created reads as 0.
        var tiny = read[2];
        Check(tiny.Size == 5 && tiny.Allocated == 0 && tiny.Created == 0
              && tiny.Names is [{ Name: "tiny.txt" }],
              "a small file kept in its record has its size too, and no times when none were given");
        read.Clear();
        NtfsVolume.ParseLayout(buffer, true, read.Add);
        Check(read.Count == 1 && read[0].IsDirectory, "a read of folders only skips files");
        read.Clear();
        // The first record spans 144 bytes from offset 16: a 40-byte fixed part, a 40-byte name
        // item and 64 bytes of times. A 60-byte slice stops inside its name item, so nothing may
        // be emitted.
        NtfsVolume.ParseLayout(buffer.AsSpan(0, 60), false, read.Add);
        Check(read.Count == 0, "a record cut short by the buffer is not read past");

        // The listing: built from layout entries, it shows what a scan would; folders a user
        // cannot list, and links, show without being opened, and each security descriptor
        // is asked about once.
        var listing = VolumeListing.Read(each => { foreach (var entry in new[]
        {
            FolderEntry(1407374883553285, 1407374883553285, ".", 9),
            FolderEntry(272, 1407374883553285, "Users", 1),
            FolderEntry(273, 272, "me", 1),
            FolderEntry(274, 273, "Documents", 1),
            FolderEntry(275, 272, "other", 2),
            FolderEntry(276, 275, "inner", 1),
            FolderEntry(277, 273, "Link", 1, FileAttributes.ReparsePoint),
            FolderEntry(3096224743817227, 1407374883553285, "$Extend", 9),
            FolderEntry(304, 3096224743817227, "$RmMetadata", 9),
        }) each(entry); });
        // Records every path the listing asks about; the predicate answers false only for a path
        // ending in \other.
        var asked = new List<string>();
        var folders = new List<ListedFolder>();
        // Arguments are the root's file id, the path it is shown as, the listability question, the
        // sink and a token; the bool says whether that id was in the table.
        Check(listing.SendFolders(1407374883553285, @"C:\",
                  path => { asked.Add(path); return !path.EndsWith("\\other", StringComparison.Ordinal); },
                  folders.Add, CancellationToken.None),
              "the folder asked for is in the table");
        // Parent is an index into the sent list, so Parent < i means the parent was sent first;
        // the root alone has -1.
        Check(folders.Select((f, i) => f.Parent < i).All(x => x) &&
              folders[0] is { Parent: -1 } root1 && root1.Listable, "each folder comes after the folder it is in");
        // Rebuilds full paths by joining each name to its parent's already built path, which works
        // only because parents precede children; the root's Name is already a full path.
        string[] FolderPaths()
        {
            var list = new List<string>();
            foreach (var folder in folders)
                list.Add(folder.Parent < 0 ? folder.Name : Path.Join(list[folder.Parent], folder.Name));
            return list.ToArray();
        }
        // inner is missing because its parent other is not listable, while $Extend and $RmMetadata
        // are left out as NTFS's own folders.
        Check(FolderPaths().Order().SequenceEqual(new[]
        {
            @"C:\", @"C:\Users", @"C:\Users\me", @"C:\Users\me\Documents", @"C:\Users\me\Link", @"C:\Users\other",
        }), "the user sees what a scan would: not inside a folder they cannot list, nor NTFS's own folders");
        // Two folders are unlistable but Denied is 1: only other counts as a denial, while Link is
        // a reparse point shown unopened.
        Check(folders.Single(f => f.Name == "other") is { Listable: false }
              && folders.Single(f => f.Name == "Link") is { Listable: false }
              && listing.Denied == 1,
              "a folder the user cannot list shows, as does a reparse point, neither opened");
        // The sent folders carry security ids 9, 1 and 2, so three questions; C:\Users\other is
        // asked because it is the only sent folder with id 2.
        Check(listing.Checks == 3 && asked.Count == 3 && asked.Contains(@"C:\Users\other"),
              "the user's rights are asked once for each security descriptor, by a folder that has it");

        // Files come with their folder, their hard links by the names the user can see,
        // and only in folders the user can list.
        var files = new List<ListedFile>();
        // Traced: a.txt is in Documents and kept; secret.txt's folder inner was never sent;
        // hidden.txt sits in unlistable other. shared.bin keeps only its name in me, $MFT is
        // NTFS's own, and the late folder entry yields no file.
        listing.SendFiles(each => { foreach (var entry in new[]
        {
            FileEntry(320, 10, new LayoutName(274, "a.txt")),
            FileEntry(321, 20, new LayoutName(276, "secret.txt")),     // in a folder the user cannot list
            FileEntry(322, 30, new LayoutName(275, "hidden.txt")),     // in the folder itself
            FileEntry(323, 40, new LayoutName(273, "shared.bin"), new LayoutName(275, "shared.bin")),
            FileEntry(1, 50, new LayoutName(1407374883553285, "$MFT")), // NTFS's own file
            FolderEntry(324, 273, "late", 1),                           // written after the folder tables
        }) each(entry); }, files.Add);
        // ListedFile.Folder is an index into the folders sent above, so paths are rebuilt after
        // SendFiles to map each file to its folder.
        var paths = FolderPaths();
        Check(files.Select(f => System.IO.Path.Join(paths[f.Folder], f.Name)).Order().SequenceEqual(new[]
        {
            @"C:\Users\me\Documents\a.txt", @"C:\Users\me\shared.bin",
        }) && files.All(f => f.Size > 0), "files show only in folders the user can list; a hard link shows by the names they can see; NTFS's own files never");

        // A listing can start below the root; a folder not in the table is missing.
        var listed = VolumeListing.Read(each => { foreach (var entry in new[]
        {
            FolderEntry(272, 1407374883553285, "Users", 1),
            FolderEntry(273, 272, "me", 1),
        }) each(entry); });
        // The first folder sent is named by the path passed in, here C:\Users, and me follows; id
        // 153 is absent, so that call returns false.
        var later = new List<ListedFolder>();
        Check(listed.SendFolders(272, @"C:\Users", _ => true, later.Add, CancellationToken.None)
              && later.Count == 2 && later[0] is { Name: @"C:\Users" }
              && !listed.SendFolders(153, @"C:\x", _ => true, _ => { }, CancellationToken.None),
              "a listing can start below the root, and a folder not in the table is said to be missing");

        // A 20,000-file listing survives its frames in order, with its end.
        List<ListFrame> TrialRead(MemoryStream frames)
        {
            // Rewinds the stream the writer just filled, then reads frames until ReadAsync returns
            // null.
            frames.Position = 0;
            var frame = new List<ListFrame>();
            while (ListWire.ReadAsync(frames, CancellationToken.None).GetAwaiter().GetResult() is { } f) frame.Add(f);
            return frame;
        }

        // The writer's using block closes before TrialRead runs, so reading starts only after the
        // writer is disposed.
        using var big = new MemoryStream();
        using (var writer = new ListWire.Writer(big))
        {
            writer.Folder(new ListedFolder(-1, @"C:\", FileAttributes.Directory, 1, 2, 1407374883553285, true));
            for (var at = 0; at < 20000; at++)
                writer.File(new ListedFile(0, $"file {at} ünï.txt", FileAttributes.Archive, at, at * 2, 3, 4, (ulong)at, at % 3 == 0));
            writer.End(new ListSummary("1A:77", 1, 20000, 0, 1, 0.5, null));
        }
        var frames = TrialRead(big);
        // More than three frames shows the 20,000 files were split up; the root folder must be
        // alone in the first frame and the summary in the last.
        Check(frames.Count > 3 &&
              frames.SelectMany(f => f.Files).Select(f => f.Name).SequenceEqual(
                  Enumerable.Range(0, 20000).Select(i => $"file {i} ünï.txt")) // in order
              && frames.SelectMany(f => f.Files).All(f => f.Linked == (f.File % 3 == 0) && f.Allocated == f.Size * 2)
              && frames[0].Folders.Single() is { Name: @"C:\" }
              && frames[^1].Summary is { Cursor: "1A:77", Files: 20000 },
              "a listing survives its frames, in order, with its end");
        var refused = false;
        try
        {
            // Reading these five bytes must throw InvalidDataException; any other exception
            // escapes Run.
            var oversized = new MemoryStream([2, 0, 0, 0, 127]);
            _ = ListWire.ReadAsync(oversized, CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (InvalidDataException) { refused = true; }
        Check(refused, "a frame larger than the bound is refused");
        // These three bytes must read as null rather than as a frame or an exception.
        var unfinished = new MemoryStream([2, 8, 0]);
        Check(ListWire.ReadAsync(unfinished, CancellationToken.None).GetAwaiter().GetResult() is null,
              "a listing cut off before its end says so");

        // Journal records become changes: one of each kind per path, in order; a move in or
        // out of a folder the user cannot list is a creation or a deletion, and what the
        // user cannot see is left out.
        var places = new Dictionary<ulong, string>
        {
            [1407374883553285] = "C:\\",
            [272] = "C:\\Users",
            [273] = "C:\\Users\\me",
            [275] = "C:\\Users\\other",
        };
        // Ids absent from places, such as 1911, give null, the case of a folder the service never
        // sent.
        string? Name(ulong file) => places.GetValueOrDefault(file);
        // Mirrors the listing's rule: a folder ending in \other cannot be listed.
        bool? Allow(string folder) => !folder.EndsWith("\\other", StringComparison.Ordinal);
        // Every record shares one timestamp and differs only in file, parent, name, reason bits
        // and usn.
        UsnEntry R(ulong file, ulong parent, string name, uint reason, long usn) =>
            new(file, parent, name, false, reason, 133000000000000000, usn, 0);
        UsnEntry[] history =
        [
            R(80, 273, "new.txt", 0x100, 10),                                 // created
            R(80, 273, "new.txt", 0x100 | 0x2, 11),                           // and written to
            R(80, 273, "new.txt", 0x80000002, 12),                            // and closed
            R(81, 273, "old name.txt", 0x1000, 13),                           // a rename's old name
            R(81, 273, "new name.txt", 0x2000, 14),                           // and its new one
            R(82, 275, "in.txt", 0x1000, 15),                                 // from a folder the user cannot list
            R(82, 273, "in.txt", 0x2000, 16),
            R(83, 273, "out.txt", 0x1000, 17),                                // to one
            R(83, 275, "out.txt", 0x2000, 18),
            R(84, 275, "hidden.txt", 0x100, 19),                              // anywhere the user cannot see
            R(85, 1911, "orphan.txt", 0x100, 20),                             // in a folder the service never sent
            R(86, 273, "gone.txt", 0x80000000u | 0x200, 21),                  // deleted
            R(87, 273, "secured.txt", 0x80000000u | 0x800, 22),               // a change to its security only
            R(88, 273, "stream.txt", 0x20, 23),                               // a named stream's change
        ];
        // Traced: 80's three records give created then changed, and 81's pair gives one rename. 82
        // moving out of other becomes a creation, 83 moving into it a deletion, and 84, 85, 87 and
        // 88 give nothing. next stays null.
        var resolved = JournalChanges.Resolve(history, Name, @"C:\", Allow, 9, out var next);
        Check(next == null && resolved.Select(c => (c.Kind, c.Path, c.OldPath)).SequenceEqual(
                  [
                      ("created", @"C:\Users\me\new.txt", null),
                      ("changed", @"C:\Users\me\new.txt", null),
                      ("renamed", @"C:\Users\me\new name.txt", @"C:\Users\me\old name.txt"),
                      ("created", @"C:\Users\me\in.txt", null),
                      ("deleted", @"C:\Users\me\out.txt", null),
                      ("deleted", @"C:\Users\me\gone.txt", null),
                  ]),
              "records become one change of each kind per path; moving in or out of a folder the user cannot list is a creation or a deletion; hidden and orphaned records, and changes a map does not show, are left out");
        // With other as the root and everything allowed, only records whose folder is 275 remain:
        // in.txt, out.txt and hidden.txt, three changes.
        var below = JournalChanges.Resolve(history, Name, @"C:\Users\other", _ => true, 9, out _);
        Check(below.All(c => c.Path.StartsWith(@"C:\Users\other\", StringComparison.Ordinal)) && below.Count == 3,
              "only changes below the folder asked about come back");

        // Where the records stop with a rename cut in two, reading goes on again from its
        // first half; where that would not move on, the old name counts as gone.
        var cut = JournalChanges.Resolve(new[] { R(96, 273, "a.txt", 0x100, 30), R(97, 273, "half.txt", 0x1000, 31), R(98, 273, "b.txt", 0x100, 32) },
            Name, @"C:\", Allow, 29, out var nextRead);
        Check(nextRead == 31 && cut.Single().Path == @"C:\Users\me\a.txt",
              "a rename cut in two is read again from its first half, with what came after it");
        // Starting at 31, the same half record would resume where it began, so it resolves to a
        // deletion and no resume point is given.
        var gone = JournalChanges.Resolve([R(97, 273, "half.txt", 0x1000, 31)], Name, @"C:\", Allow, 31, out var stopped);
        Check(stopped == null && gone.Single() is { Kind: "deleted", Path: @"C:\Users\me\half.txt" },
              "when reading again would not move on, the old name counts as gone");
        // A cursor built from journal 7578 and place 4242 must parse back to both; a text not in
        // that form is refused.
        Check(JournalChanges.TryParse(JournalChanges.Cursor(7578, 4242), out var journal, out var place)
              && journal == 7578 && place == 4242 && !JournalChanges.TryParse("x:1", out _, out _),
              "a cursor reads back as the journal and place it names");

        // Maps of one folder end to end: one walked, one fed by a listing (with a folder the
        // user cannot list), then reopened, resynced, fallen back to a walk, declined, and
        // listed late. The stores' pools are cleared before they are deleted.
        var fixture = Path.Combine(runtime, "volume-feed-" + Guid.NewGuid().ToString("N")[..8]);
        // File sizes sum to 1000 + 300 + 50 + 7 = 1357, the walked map's total; the locked
        // folder's 7 bytes are what the fed map lacks.
        Directory.CreateDirectory(Path.Combine(fixture, "docs", "deep"));
        Directory.CreateDirectory(Path.Combine(fixture, "locked", "inside"));
        File.WriteAllBytes(Path.Combine(fixture, "docs", "a.bin"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(fixture, "docs", "deep", "b.bin"), new byte[300]);
        File.WriteAllBytes(Path.Combine(fixture, "top.bin"), new byte[50]);
        File.WriteAllBytes(Path.Combine(fixture, "locked", "inside", "c.bin"), new byte[7]);
        // A second name for a file keeps its size, counted once at the record's first name.
        Directory.CreateDirectory(Path.Combine(fixture, "links"));
        // When this fails, the links folder stays empty and Listed drops its paths, so both maps
        // still compare.
        var linkedFixture = CreateHardLink(Path.Combine(fixture, "links", "b-link.bin"),
            Path.Combine(fixture, "docs", "deep", "b.bin"), IntPtr.Zero);
        var stores = Path.Combine(runtime, "volume-feed-stores-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // The feed's Deny set makes locked unlistable to the fed map only; the walked map
            // still reads c.bin inside it.
            var feed = new WalkFeed(fixture) { Deny = { Path.Combine(fixture, "locked") } };

            // Polls every 50 ms for up to 20 seconds and returns the status even when not Live, so
            // a failed check can report the phase it reached.
            DiskStatus WaitLive(DiskSource source)
            {
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while (source.Status.Phase != "Live" && DateTime.UtcNow < deadline)
                    Thread.Sleep(50);
                return source.Status;
            }
            // Feed = null makes this map walk the folder, giving the reference that the fed map is
            // compared with.
            using (var walked = new DiskSource(Path.Combine(stores, "walked"), null) { Feed = null })
            using (var fed = new DiskSource(Path.Combine(stores, "fed"), null) { Feed = feed })
            {
                walked.OpenAsync(fixture, DiskScanScope.Full).GetAwaiter().GetResult();
                fed.OpenAsync(fixture, DiskScanScope.Full).GetAwaiter().GetResult();
                WaitLive(walked);
                var status = WaitLive(fed);
                Check(status.Phase == "Live" && feed.Lists == 1,
                    "a fed map lists once and goes live (" + status.Phase + ")");
                // The fed map's totals settle once its folders have counted what is in them.
                var settleBy = DateTime.UtcNow.AddSeconds(5);
                while (!Listed(fed).SequenceEqual(Listed(walked)) && DateTime.UtcNow < settleBy) Thread.Sleep(50);
                var fedListed = Listed(fed);
                var walkedListed = Listed(walked);
                // Finds the first differing row only to put it in the failure message; it is empty
                // when the maps agree.
                var differ = fedListed.Zip(walkedListed).Where(p => p.First != p.Second)
                    .Select(p => "fed " + p.First + " / walked " + p.Second).FirstOrDefault() ?? "";
                // 1357 - 1350 = 7, the size of locked\inside\c.bin, which the fed map cannot see.
                Check(fedListed.SequenceEqual(walkedListed)      // paths, sizes, times and totals alike
                    && !fedListed.Any(r => r.EndsWith("missing"))
                    && fed.Status.Bytes == 1350
                    && walked.Status.Bytes == 1357,
                    $"a fed map holds what a walk finds, sizes, times and totals, a hard-linked file counted once at its first path ({fed.Status.Bytes} and {walked.Status.Bytes} bytes{(differ.Length > 0 ? "; " + differ : "")})");
                // && binds tighter than ||, so without a hard link the whole check passes; with
                // one, links must total 0 while b-link.bin shows 300.
                Check(!linkedFixture || fed.Get(Path.Combine(fixture, "links")) is { TotalBytes: 0, Files: 0 }
                      && fed.Get(Path.Combine(fixture, "links", "b-link.bin")) is { Bytes: 300 },
                    "the other name of a hard-linked file shows its size, but its folder does not count it again");
                // The one error is the unlistable locked folder, which also marks the map
                // provisional.
                Check(fed.Get(Path.Combine(fixture, "locked")) is { IsDirectory: true }
                      && fed.Get(Path.Combine(fixture, "locked", "inside")) == null
                      && status.Errors == 1 && status.Provisional,
                    "a folder the user cannot list shows, without what is in it, and the map says it is partial");

                // A change from the feed is merged into the map.
                File.WriteAllBytes(Path.Combine(fixture, "docs", "new.bin"), new byte[64]);
                // The file is written before the change is sent so the map finds it on disk; docs
                // then totals 1000 + 300 + 64 = 1364.
                feed.Next(new IndexChange("created", Path.Combine(fixture, "docs", "new.bin"), null, DateTime.UtcNow.Ticks));
                var merged = DateTime.UtcNow.AddSeconds(10);
                while (fed.Get(Path.Combine(fixture, "docs", "new.bin")) == null && DateTime.UtcNow < merged) Thread.Sleep(50);
                Check(fed.Get(Path.Combine(fixture, "docs", "new.bin"))?.Bytes == 64
                    && fed.Get(Path.Combine(fixture, "docs")) is { TotalBytes: 1364 },
                    "a change from the service updates the map and its totals");
            }
            // Checked after the map is disposed, against the feed's own record of where reading
            // got to.
            Check(feed.Cursor > 1, "the map kept asking for changes from where it was");
            // top.bin goes while no map is open, so the reopened map must pick it up from the
            // feed: 1350 + 64 - 50 = 1364 bytes.
            File.Delete(Path.Combine(fixture, "top.bin"));
            feed.Next(new IndexChange("deleted", Path.Combine(fixture, "top.bin"), null, DateTime.UtcNow.Ticks));

            // Reopening resumes from the saved place instead of listing again.
            using (var reopened = new DiskSource(Path.Combine(stores, "fed"), null) { Feed = feed })
            {
                reopened.OpenAsync(fixture, DiskScanScope.Full).GetAwaiter().GetResult();
                var back = WaitLive(reopened);
                // Lists still at 1 shows the reopened store resumed rather than listing again.
                Check(back.Phase == "Live" && feed.Lists == 1 && reopened.Get(Path.Combine(fixture, "top.bin")) == null
                      && back.Bytes == 1364 && back.Errors == 1,
                    $"reopening catches up from the saved place instead of listing ({feed.Lists} listings, {back.Bytes} bytes, {back.Errors} errors)");

                // A gap asks for the drive to be listed again.
                feed.GapNext = true;
                var resynced = DateTime.UtcNow.AddSeconds(10);
                while (feed.Lists < 2 && DateTime.UtcNow < resynced) Thread.Sleep(50);
                Check(WaitLive(reopened).Phase == "Live"
                      && feed.Lists == 2 && reopened.Status.Overflows == 1,
                    "a gap in the journal lists the drive again");
            }

            // Falling back to the folder watcher when the service stops answering.
            using (var fallback = new DiskSource(Path.Combine(stores, "fallback"), null) { Feed = feed, FeedPatience = TimeSpan.FromMilliseconds(300) })
            {
                fallback.OpenAsync(fixture, DiskScanScope.Full).GetAwaiter().GetResult();
                Check(WaitLive(fallback).Phase == "Live" && feed.Lists == 3,
                    "another map of the drive is listed by the feed");
                // The wait for a second error marks the map noticing the silent feed before the
                // new file is written.
                feed.Silent = true;
                var retried = DateTime.UtcNow.AddSeconds(10);
                while (fallback.Status.Errors < 2 && DateTime.UtcNow < retried) Thread.Sleep(50);
                WaitLive(fallback);
                File.WriteAllBytes(Path.Combine(fixture, "watched.bin"), new byte[9]);
                var watched = DateTime.UtcNow.AddSeconds(10);
                while (fallback.Get(Path.Combine(fixture, "watched.bin")) == null && DateTime.UtcNow < watched) Thread.Sleep(50);
                // A walk reads locked again, so 1364 + 7 + 9 = 1380 bytes.
                Check(fallback.Get(Path.Combine(fixture, "watched.bin"))?.Bytes == 9
                      && fallback.Status.Bytes == 1380,
                    $"when the service stops answering, a folder watcher takes over and the drive is walked ({fallback.Status.Bytes} bytes)");
            }

            // A map opened while the service does not answer is walked and watched instead.
            using (var declined = new DiskSource(Path.Combine(stores, "declined"), null) { Feed = feed })
            {
                // The feed is still silent here, so Lists staying at 3 shows this map was walked,
                // again totalling 1380 bytes.
                declined.OpenAsync(fixture, DiskScanScope.Full).GetAwaiter().GetResult();
                Check(WaitLive(declined).Phase == "Live"
                      && declined.Status.Bytes == 1380 && feed.Lists == 3,
                    "a map the service will not list is walked and watched");
            }
            // Turned back on so the next map's listing can succeed once the feed stops being away.
            feed.Silent = false;

            // When the service is up but away for a moment, the map is listed once it answers.
            feed.Away = true;
            using (var late = new DiskSource(Path.Combine(stores, "late"), null) { Feed = feed, FeedRetry = TimeSpan.Zero })
            {
                // The hook clears Away before the map starts, so with FeedRetry zero the map is
                // listed straight away.
                late.TestBeforeStart = () => { feed.Away = false; return Task.CompletedTask; };
                late.OpenAsync(fixture, DiskScanScope.Full).GetAwaiter().GetResult();
                var returned = WaitLive(late);
                // A listing again hides locked's 7 bytes: 1380 - 7 = 1373, with watched.bin still
                // 9.
                Check(returned.Phase == "Live" && feed.Lists == 4
                      && returned.Bytes == 1373 && late.Get(Path.Combine(fixture, "watched.bin"))?.Bytes == 9,
                    $"a drive walked because the service did not answer is listed once it answers ({feed.Lists} listings, {returned.Bytes} bytes)");
            }
        }
        finally
        {
            // Pooled SQLite connections keep the stores' database files open, which would make
            // Directory.Delete fail; an IOException on deletion is swallowed.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(fixture, true); Directory.Delete(stores, true); } catch (IOException) { }
        }

        // What a map holds for each path of the folder, to compare one map with another.
        string[] Listed(DiskSource source)
        {
            // Captures fixture and linkedFixture from Run; each row is a path with its kind,
            // sizes, file count, totals and both times.
            string[] paths =
            [
                Path.Combine(fixture, "docs"), Path.Combine(fixture, "docs", "a.bin"),
                Path.Combine(fixture, "docs", "deep"), Path.Combine(fixture, "docs", "deep", "b.bin"),
                Path.Combine(fixture, "top.bin"), Path.Combine(fixture, "links"),
                Path.Combine(fixture, "links", "b-link.bin"),
            ];
            return paths.Where(p => linkedFixture || !p.Contains("\\links")).Select(p => source.Get(p) is { } e
                ? $"{e.Path}|{e.IsDirectory}|{e.Bytes}|{e.Files}|{e.TotalBytes}|{e.ModifiedUtc:O}|{e.CreatedUtc:O}"
                : p + "|missing").ToArray();
        }

        // Reached only when no check threw, so the count printed is every check made.
        Console.WriteLine($"PASS {checks} volume feed checks.");
    }

    /// <summary>A layout buffer as the volume returns it, built from each record's names,
    /// streams and times.</summary>
    static byte[] LayoutBuffer(params (ulong File, uint Attributes, (ulong Parent, string Name, uint Short)[] Names,
        (uint Stream, string Name, long Allocated, long Size)[] Streams, (long Created, long Modified, uint Security)? Times)[] entries)
    {
        // Rounds up to a multiple of 8: Pad(34) = 40.
        static int Pad(int n) => (n + 7) & ~7;
        // The 16-byte header holds the entry count at 0 and, at 4, the value 16, where the first
        // record begins.
        var b = new List<byte>(new byte[16]);
        BitConverter.TryWriteBytes(CollectionsMarshal.AsSpan(b), entries.Length);
        BitConverter.TryWriteBytes(CollectionsMarshal.AsSpan(b)[4..], 16);
        for (var at = 0; at < entries.Length; at++)
        {
            var (file, attributes, names, streams, times) = entries[at];
            // The 40-byte fixed part is filled last, once the name, stream and time offsets and
            // the record's length are known.
            var record = new List<byte>(new byte[40]);
            // Offsets are relative to the record, so a name list always starts at 40, and 0 means
            // there are no names.
            var nameAt = names.Length > 0 ? record.Count : 0;
            for (var i = 0; i < names.Length; i++)
            {
                var bytes = Encoding.Unicode.GetBytes(names[i].Name);
                // "Users" is 10 bytes of UTF-16, so its item is Pad(34) = 40 bytes.
                var total = Pad(24 + bytes.Length);
                var item = new byte[total];
                // Each item stores its own length as the step to the next one, and 0 marks the
                // last.
                BitConverter.TryWriteBytes(item.AsSpan(0), i + 1 < names.Length ? total : 0);
                BitConverter.TryWriteBytes(item.AsSpan(4), names[i].Short);
                BitConverter.TryWriteBytes(item.AsSpan(8), names[i].Parent);
                BitConverter.TryWriteBytes(item.AsSpan(16), bytes.Length);
                bytes.CopyTo(item, 24);
                record.AddRange(item);
            }
            var runsAt = streams.Length > 0 ? record.Count : 0;
            for (var i = 0; i < streams.Length; i++)
            {
                var bytes = Encoding.Unicode.GetBytes(streams[i].Name);
                // The unnamed stream's item is 48 bytes; the 22-character Zone.Identifier name
                // makes Pad(92) = 96.
                var total = Pad(48 + bytes.Length);
                var item = new byte[total];
                BitConverter.TryWriteBytes(item.AsSpan(0), 1);
                BitConverter.TryWriteBytes(item.AsSpan(4), i + 1 < streams.Length ? total : 0);
                BitConverter.TryWriteBytes(item.AsSpan(16), streams[i].Allocated);
                BitConverter.TryWriteBytes(item.AsSpan(24), streams[i].Size);
                BitConverter.TryWriteBytes(item.AsSpan(36), streams[i].Stream);
                BitConverter.TryWriteBytes(item.AsSpan(44), bytes.Length);
                bytes.CopyTo(item, 48);
                record.AddRange(item);
            }
            // The 64-byte times chunk puts created at 0, modified at 16 and the security id at 44,
            // leaving the rest zero.
            var timeAt = times != null ? record.Count : 0;
            if (times is (var created, var modified, var security))
            {
                var chunk = new byte[64];
                BitConverter.TryWriteBytes(chunk.AsSpan(0), created);
                BitConverter.TryWriteBytes(chunk.AsSpan(16), modified);
                BitConverter.TryWriteBytes(chunk.AsSpan(44), security);
                record.AddRange(chunk);
            }
            var span = CollectionsMarshal.AsSpan(record);
            BitConverter.TryWriteBytes(span[0..], 1);
            // The step to the next record is this record's length, 144 for the first, and 0 for
            // the last.
            BitConverter.TryWriteBytes(span[4..], at + 1 < entries.Length ? record.Count : 0);
            BitConverter.TryWriteBytes(span[12..], attributes);
            BitConverter.TryWriteBytes(span[16..], file);
            BitConverter.TryWriteBytes(span[24..], nameAt);
            BitConverter.TryWriteBytes(span[28..], runsAt);
            BitConverter.TryWriteBytes(span[32..], timeAt);
            // Zero length alongside a zero offset is how a record without times is written.
            BitConverter.TryWriteBytes(span[36..], times is null ? 0 : 64);
            b.AddRange(record);
        }
        return b.ToArray();
    }

    /// <summary>
    /// Folders share times 1 and 2 and sizes 0; extra adds a flag such as ReparsePoint to
    /// Directory.
    /// </summary>
    static LayoutEntry FolderEntry(ulong file, ulong parent, string name, uint security, FileAttributes extra = default) => new(
        file, FileAttributes.Directory | extra, 1, 2, 0, 0, security,
        [new LayoutName(parent, name)]);

    /// <summary>
    /// Files use times 3 and 4, security id 1, and the same value for allocated and size.
    /// </summary>
    static LayoutEntry FileEntry(ulong file, long size, params LayoutName[] names) => new(
        file, FileAttributes.Archive, 3, 4, size, size, 1, names);

}
