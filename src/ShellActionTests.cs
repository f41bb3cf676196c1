/*
 * Runs BrariVo's shell-action checks in one pass, counting each passed check and printing the
 * total, while Check throws InvalidOperationException at the first failure. Checks on names,
 * process refusals, file-manager settings and search links need no disk. One fresh folder under
 * runtime is then reused by the rename, copy, move, listing, preview, duplicate and name-index
 * checks, so later checks rely on files that earlier ones left behind. That folder is deleted in a
 * finally block whether the checks pass or throw. Last, a cmd.exe helper is started and ended
 * through ShellActions.End; AddRoot writes scan databases into whatever folder the static
 * rootsFolder field holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace BrariVo;

// What BrariVo does to the user's own files and programs: renaming, copying,
// moving and creating folders in place, listing and previewing folders,
// finding duplicates and names in saved scans, ending programs and their
// children, and refusing every request that could ruin the machine. The file
// tests work on their own fresh folder and remove it; the process test starts
// a harmless helper, has BrariVo end it with everything it started, and
// confirms the work is done.
public static class ShellActionTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        // FileVisualTests runs its own checks first; the count starts from zero after it, so the
        // printed total covers only the checks below.
        FileVisualTests.Run(runtime);
        checks = 0;
        // RenameProblem returns null for an acceptable name and an explanation otherwise; "a.b.c"
        // shows that dots inside a name are allowed.
        Check(ShellActions.RenameProblem("report final.txt") == null
            && ShellActions.RenameProblem("a.b.c") == null, "ordinary names are accepted", ref checks);
        Check(ShellActions.RenameProblem("") != null
            && ShellActions.RenameProblem("  ") != null, "an empty name is refused", ref checks);
        Check(ShellActions.RenameProblem("a:b") != null
            && ShellActions.RenameProblem("a/b") != null
            && ShellActions.RenameProblem("what?") != null, "characters Windows forbids are refused", ref checks);
        // "nul.txt" shows that an extension or lower case does not get around a device name, and
        // "COMX" shows that the check matches whole device names, not every name that starts with
        // COM.
        Check(ShellActions.RenameProblem("CON") != null
            && ShellActions.RenameProblem("nul.txt") != null
            && ShellActions.RenameProblem("COM1") != null
            && ShellActions.RenameProblem("COMX") == null, "reserved device names are refused", ref checks);
        Check(ShellActions.RenameProblem("name.") != null
            && ShellActions.RenameProblem(" name") != null
            && ShellActions.RenameProblem("..") != null, "trailing dots, edge spaces and dot names are refused", ref checks);

        // The current process ID is passed so EndProblem can refuse BrariVo ending itself.
        int self = Environment.ProcessId;
        // The core names are refused whether written with or without ".exe" and in any letter
        // case.
        Check(ShellActions.EndProblem("System", 4, self) != null
            && ShellActions.EndProblem("csrss.exe", 600, self) != null
            && ShellActions.EndProblem("LSASS", 700, self) != null, "Windows core processes are refused", ref checks);
        Check(ShellActions.EndProblem("BrariVo", self, self) != null, "BrariVo does not end itself", ref checks);
        Check(ShellActions.EndProblem("notepad.exe", 1234, self) == null
            && ShellActions.EndProblem("chrome", 999, self) == null, "ordinary programs may be ended", ref checks);

        // IsCustomFileManager takes four settings; null values, the verbs "none" and "explore" and
        // an open command that runs Explorer all mean no replacement.
        Check(!ShellActions.IsCustomFileManager(null, "none", null, null)
            && !ShellActions.IsCustomFileManager("", "explore", "%SystemRoot%\\Explorer.exe", null),
            "Explorer's own settings mean Explorer", ref checks);
        Check(ShellActions.IsCustomFileManager("XYplorer", null, null, null),
            "a replacement's own default verb means a custom file manager", ref checks);
        Check(ShellActions.IsCustomFileManager(null, null,
                "\"C:\\Program Files\\GPSoftware\\Directory Opus\\dopusrt.exe\" /cmd Go \"%1\"", null),
            "an open command that is not Explorer means a custom file manager", ref checks);
        // The name is trimmed and its inner space escaped as %20 before it goes into the query.
        Check(ShellActions.SearchUrl(" my app.exe ") == "https://duckduckgo.com/?q=my%20app.exe",
            "a web search carries only the name, escaped", ref checks);

        // A GUID in "N" format is 32 hex digits with no hyphens, so each run gets its own folder
        // name.
        string folder = Path.Combine(runtime, "shell-actions-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string before = Path.Combine(folder, "before.txt");
            string taken = Path.Combine(folder, "taken.txt");
            File.WriteAllText(before, "fixture");
            File.WriteAllText(taken, "fixture");
            // Rename returns true on success, and the old path must be gone afterwards.
            Check(ShellActions.Rename(IntPtr.Zero, before, "after.txt")
                && File.Exists(Path.Combine(folder, "after.txt")) && !File.Exists(before),
                "rename moves the file to its new name in place", ref checks);
            // A clash with an existing name is expected to throw IOException rather than return
            // false; the content of taken.txt is checked afterwards to show it was not
            // overwritten.
            bool refused = false;
            try { ShellActions.Rename(IntPtr.Zero, Path.Combine(folder, "after.txt"), "taken.txt"); }
            catch (IOException) { refused = true; }
            Check(refused && File.Exists(Path.Combine(folder, "after.txt")) && File.ReadAllText(taken) == "fixture",
                "renaming onto an existing name is refused and changes nothing", ref checks);
            // Both names differ only in case, so a case-insensitive file system treats them as one
            // file; this checks that such a rename still reports success and shows the new case.
            Check(ShellActions.Rename(IntPtr.Zero, Path.Combine(folder, "after.txt"), "After.txt")
                && File.Exists(Path.Combine(folder, "After.txt")),
                "a change of letter case is a rename too", ref checks);

            string a = Path.Combine(folder, "a");
            string b = Path.Combine(folder, "b");
            Directory.CreateDirectory(a);
            Directory.CreateDirectory(b);
            string source = Path.Combine(a, "copy me.txt");
            File.WriteAllText(source, "fixture");
            // The third argument marks a move, so the same source is fine for a copy into b but
            // refused as a move into a, the folder it already sits in.
            Check(ShellActions.TransferProblem(new[] { source }, b, false) == null
                && ShellActions.TransferProblem(new[] { a }, Path.Combine(a, "inner"), false) != null
                && ShellActions.TransferProblem(new[] { source }, a, true) != null
                && ShellActions.TransferProblem(new[] { source }, "relative", false) != null
                && ShellActions.TransferProblem(Array.Empty<string>(), b, false) != null,
                "copy and move refuse a folder into itself, a move into its own folder, a relative destination and an empty selection",
                ref checks);
            Check(ShellActions.CopyTo(IntPtr.Zero, new[] { source }, b)
                && File.Exists(Path.Combine(b, "copy me.txt")) && File.Exists(source),
                "copy puts a copy there and leaves the original", ref checks);
            // Two calls on the same folder give "New folder" and then "New folder (2)"; made is
            // kept as the move target here and as a place for a duplicate further down.
            string made = ShellActions.NewFolder(b);
            string again = ShellActions.NewFolder(b);
            Check(Path.GetFileName(made) == "New folder" && Path.GetFileName(again) == "New folder (2)"
                && Directory.Exists(again),
                "new folders get the next free name", ref checks);
            Check(ShellActions.MoveTo(IntPtr.Zero, new[] { Path.Combine(b, "copy me.txt") }, made)
                && File.Exists(Path.Combine(made, "copy me.txt")) && !File.Exists(Path.Combine(b, "copy me.txt")),
                "move takes it along", ref checks);

            // The listing the browser pane shows: every entry with its kind,
            // size and date, folders first and sorted by how a person reads
            // names, one folder deep.
            Directory.CreateDirectory(Path.Combine(folder, "z dir"));
            // The folder now holds directories a, b, A dir and z dir and files After.txt,
            // taken.txt and b.bin, seven entries; the expected order puts "a" before "A dir" and
            // "b" before "z dir", so case is ignored when sorting.
            Directory.CreateDirectory(Path.Combine(folder, "A dir"));
            File.WriteAllBytes(Path.Combine(folder, "b.bin"), new byte[10]);
            // The second argument caps how many entries are returned; default passes an empty
            // cancellation token.
            FolderListing listing = FolderBrowser.ListFolder(folder, 100, default);
            Check(listing.Error == null
                && listing.Entries.TakeWhile(e => e.IsDirectory).Select(e => e.Name)
                    .SequenceEqual(new[] { "a", "A dir", "b", "z dir" })
                && listing.Entries.SkipWhile(e => e.IsDirectory).Select(e => e.Name)
                    .SequenceEqual(new[] { "After.txt", "b.bin", "taken.txt" })
                && listing.Entries.Single(e => e.Name == "b.bin").Bytes == 10
                && listing.Entries.All(e => e.ModifiedUtc != null),
                "a listing has folders first, names in any case, sizes and dates", ref checks);
            // With a cap of 2 on seven entries, the listing keeps two and sets Truncated.
            FolderListing capped = FolderBrowser.ListFolder(folder, 2, default);
            Check(capped != null && capped.Truncated && capped.Entries?.Length == 2,
                "a listing stops at its limit and says so", ref checks);
            // A missing folder gives a non-empty Error and an empty Entries array, not null.
            FolderListing missing = FolderBrowser.ListFolder(Path.Combine(folder, "missing"), 100, default);
            Check(missing != null && missing.Error is { Length: > 0 } && missing.Entries?.Length == 0,
                "a missing folder is an explained empty listing", ref checks);

            // The pane's own state: a background listing becomes available to
            // the pane later without that pane asking again, and only the
            // folders still on screen keep being watched.
            var browser = new FolderBrowser();
            try
            {
                // Get may return null while the background listing runs, so Watch polls until an
                // answer arrives; the seven entries are the ones counted above.
                FolderListing first = Watch(() => browser.Get(folder), l => l != null, ref checks);
                Check(first?.Entries is { Length: 7 }, "the browser lists a folder in the background", ref checks);
                // appeared.txt is written only after Show, so only a fresh listing made while the
                // folder is watched can include it.
                browser.Show(new[] { folder });
                File.WriteAllText(Path.Combine(folder, "appeared.txt"), "fixture");
                Check(browser.Watching == 1
                    && Watch(() => browser.Get(folder),
                        l => l != null && l.Entries.Any(e => e.Name == "appeared.txt"), ref checks) != null,
                    "a folder on screen is watched and listed again after it changes", ref checks);
                browser.Show(Array.Empty<string>());
                // The predicate ignores the listing and only waits for Watching to fall to zero,
                // with Get still being called on each poll.
                Watch(() => browser.Get(folder), l => browser.Watching == 0, ref checks);
                Check(browser.Watching == 0, "folders no longer on screen stop being watched off the frame", ref checks);

                // Previews: text and hex by content, never by trusting an
                // extension, a picture reduced to a small RGBA copy, and a
                // long file only ever read from its beginning.
                Check(FileContents.AsText("plain text\r\nline"u8) == "plain text\r\nline"
                    && FileContents.AsText([0xFF, 0xFE, (byte)'h', 0, (byte)'i', 0]) == "hi"
                    && FileContents.AsText([1, 0, 2, 3]) is null, "text is recognised by a byte-order mark or by having no NUL bytes", ref checks);
                // Bytes FF FE are the UTF-16 little-endian byte-order mark, so the bytes that
                // follow decode to "hi", while [1,0,2,3] has a NUL and no mark, so it is not text;
                // a hex row is the offset "0000", each byte as two hex digits, then a column in
                // which 0x00 and 0xFF show as dots.
                string hexed = FileContents.Hex([0x41, 0x00, 0xFF]);
                Check(hexed != null && hexed.StartsWith("0000  41 00 FF ", StringComparison.Ordinal)
                    && hexed.EndsWith(" A..", StringComparison.Ordinal), "hex rows show the offset, the bytes and the printable characters", ref checks);
                string textFile = Path.Combine(folder, "notes.txt");
                string binaryFile = Path.Combine(folder, "data.bin");
                string imageFile = Path.Combine(folder, "red.png");
                string bigFile = Path.Combine(folder, "big.log");
                File.WriteAllText(textFile, "first line\nsecond line");
                // The NUL byte among these four is what makes the file preview as binary.
                File.WriteAllBytes(binaryFile, [0x4D, 0x5A, 0x00, 0x01]);
                // 200,000 characters exceed 64 × 1024 = 65,536, so the preview must stop short of
                // the end.
                File.WriteAllText(bigFile, new string('x', 200_000));
                using (var image = new System.Drawing.Bitmap(40, 20))
                {
                    // Filling the whole bitmap with red makes the first pixel red 255, green 0 and
                    // alpha 255 in the RGBA bytes checked below.
                    using (var draw = System.Drawing.Graphics.FromImage(image)) draw.Clear(System.Drawing.Color.Red);
                    image.Save(imageFile, System.Drawing.Imaging.ImageFormat.Png);
                }
                FilePreview preview = FileContents.Preview(textFile, default);
                Check(preview?.Kind == PreviewKind.Text && preview.Text == "first line\nsecond line",
                    "a text file previews as its text", ref checks);
                preview = FileContents.Preview(binaryFile, default);
                Check(preview?.Kind == PreviewKind.Binary && preview.Text.StartsWith("0000  4D 5A 00 01", StringComparison.Ordinal),
                    "a binary file previews as hex", ref checks);
                preview = FileContents.Preview(imageFile, default);
                // At 40 by 20 the picture keeps its size, and Rgba holds four bytes per pixel in
                // R, G, B, A order.
                Check(preview?.Kind == PreviewKind.Image && preview.Width == 40 && preview.Height == 20
                    && preview.Rgba[0] == 255 && preview.Rgba[1] == 0 && preview.Rgba[3] == 255,
                    "a picture previews as a small RGBA copy", ref checks);
                preview = FileContents.Preview(bigFile, default);
                // The preview keeps exactly the first 65,536 characters and its Note says that
                // only the first part is shown.
                Check(preview?.Kind == PreviewKind.Text && preview.Text.Length == 64 * 1024
                    && preview.Note.Contains("first", StringComparison.Ordinal),
                    "a long file previews only its start, and says so", ref checks);
                // gone.txt is never created, so the preview must report a problem instead of
                // throwing.
                preview = FileContents.Preview(Path.Combine(folder, "gone.txt"), default);
                Check(preview?.Kind == PreviewKind.Problem, "a missing file is an explained problem, not a crash", ref checks);
            }
            finally { browser.Dispose(); }

            // Duplicate check: same name, same length, same bytes, with a byte
            // budget the read stops at.
            string dupA = Path.Combine(a, "dup.bin");
            // dupA and dupB share name, length and bytes; dupC has the same name and length but
            // different bytes.
            string dupB = Path.Combine(b, "dup.bin");
            string dupC = Path.Combine(made, "dup.bin");
            File.WriteAllBytes(dupA, [1, 2, 3, 4]);
            File.WriteAllBytes(dupB, [1, 2, 3, 4]);
            File.WriteAllBytes(dupC, [9, 9, 9, 9]);
            long budget = 1L << 33;
            // Compare takes the shared name and length, the paths, a byte budget it lowers by what
            // it reads, and a cancellation token.
            ContentGroup sameContent = FileContents.Compare("dup.bin", 4, new[] { dupA, dupB, dupC }, ref budget, default);
            // All three 4-byte files are read, dupC included, so the budget of 2^33 =
            // 8,589,934,592 drops by 12, and the two distinct contents give Kinds == 2.
            Check(sameContent.Kinds == 2 && sameContent.Identical[0].Length == 2
                && sameContent.Identical[0].Contains(dupA) && sameContent.Identical[0].Contains(dupB)
                && sameContent.Problem == null && budget == (1L << 33) - 12,
                "a duplicate check groups identical contents and counts what it read", ref checks);

            // Search everywhere: names found in every scan BrariVo has saved,
            // one scan per folder, tested against what each entry actually
            // carries.
            string scans = Path.Combine(folder, "runtime");
            // AddRoot reads this static field, so it must be set before the first AddRoot call.
            rootsFolder = Path.Combine(scans, "roots");
            Directory.CreateDirectory(rootsFolder);
            // AddRoot also adds a row for the scanned folder itself, so this scan has four rows.
            AddRoot("work.sqlite", @"D:\Work", (@"D:\Work\Reports", true, 0),
                (@"D:\Work\Reports\Annual Report 2026.pdf", false, 2048), (@"D:\Work\notes.txt", false, 10));
            // This second scan of the same folder has fewer rows; the expected results count one
            // scan per folder, so Roots stays 2 and its Reports row is not counted twice.
            AddRoot("work-process.sqlite", @"D:\Work", (@"D:\Work\Reports", true, 0));
            AddRoot("photos.sqlite", @"E:\Photos", (@"E:\Photos\report card.jpg", false, 4096), (@"E:\Photos\Ünïcode Résumé.png", false, 5));
            var index = new NameIndex(scans);
            NameResults found = index.Find("REPORT", default);
            // Total 3 is Annual Report, report card and Reports; notes.txt does not match, and the
            // hits come back in name order with case ignored.
            Check(found.Roots == 2 && found.Total == 3
                && found.Hits.Select(h => h.Name).SequenceEqual(new[] { "Annual Report 2026.pdf", "report card.jpg", "Reports" }),
                "search everywhere finds names in every saved scan, in any case, one scan per folder (the fuller one)", ref checks);
            NameHit pdf = found.Hits.Single(h => h.Name == "Annual Report 2026.pdf");
            // ModifiedUtc comes from the tick count AddRoot stores in the modified column.
            Check(pdf.Path == @"D:\Work\Reports\Annual Report 2026.pdf" && pdf.Bytes == 2048 && !pdf.IsDirectory
                && pdf.Root == @"D:\Work" && pdf.ModifiedUtc is { Year: 2026 },
                "a match carries its full path, size, date and the scanned folder it came from", ref checks);
            // Every word in the query must occur in the name, and "résumé" matches "Résumé"
            // despite the different case of accented letters.
            Check(index.Find("report 2026", default).Hits.Single().Name == "Annual Report 2026.pdf"
                && index.Find("résumé", default).Total == 1 && index.Find("nothing like this", default).Total == 0,
                "every word must match, letters beyond ASCII too", ref checks);
            // The scanned folder's own row is named "Work", so a search for "work" can return it
            // as a directory.
            Check(index.Find("work", default).Hits.Any(h => h.Path == @"D:\Work" && h.IsDirectory),
                "the scanned folder itself can be found", ref checks);
            // A budget of 5 is below the 12 bytes the three files need, so nothing is read and the
            // budget stays 5.
            long oneByteOnly = 5;
            ContentGroup tooBig = FileContents.Compare("dup.bin", 4, new[] { dupA, dupB, dupC }, ref oneByteOnly, default);
            Check(tooBig?.Identical is { Length: 0 } && tooBig.Problem is { Length: > 0 } && oneByteOnly == 5,
                "a check past its budget reads nothing and says so", ref checks);
        }
        finally
        {
            // Deletion is recursive; an IOException, such as from a file still held open, is
            // ignored so the process checks below still run.
            try { Directory.Delete(folder, true); }
            catch (IOException) { }
        }

        // Process actions against a helper that does nothing for a while.
        ProcessStartInfo helperInfo = new(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            "/c ping -n 30 127.0.0.1 >nul");
        helperInfo.UseShellExecute = false;
        helperInfo.CreateNoWindow = true;
        using (Process helper = Process.Start(helperInfo)!)
        {
            // StartTime is local time; it is converted to UTC before it is given to End.
            DateTime started = helper.StartTime.ToUniversalTime();
            bool refused = false;
            // A start time five minutes off must make End throw InvalidOperationException and
            // leave the helper running.
            try { ShellActions.End(helper.Id, started.AddMinutes(-5), false, true); }
            catch (InvalidOperationException) { refused = true; }
            Check(refused && !helper.HasExited, "a program whose start time does not match (a reused ID) is left running", ref checks);
            // With the matching start time, End must end the helper within five seconds.
            ShellActions.End(helper.Id, started, false, true);
            Check(helper.WaitForExit(5000), "End program and its children ends the program", ref checks);
        }

        Console.WriteLine($"PASS {checks} shell action checks.");
    }

    /// <summary>
    /// A failure throws with the check's name; only a pass raises the count.
    /// </summary>
    static void Check(bool value, string name, ref int checks)
    {
        if (!value) throw new InvalidOperationException("Shell actions: " + name);
        checks++;
    }

    // The browser is asynchronous by design, so a test keeps asking until the
    // answer it wants arrives or a generous time runs out.
    private static FolderListing Watch(Func<FolderListing?> ask, Func<FolderListing?, bool> done, ref int checks)
    {
        // Polls every 50 ms for up to 8 seconds and returns the last answer even if done never
        // held, so the caller checks the result again.
        DateTime waitUntil = DateTime.UtcNow.AddSeconds(8);
        FolderListing? latest;
        while (!done(latest = ask()) && DateTime.UtcNow < waitUntil) Thread.Sleep(50);
        return latest!;
    }
    private static string rootsFolder = "";

    /// <summary>
    /// Creates one SQLite scan file in rootsFolder holding the scanned folder and the given rows.
    /// </summary>
    private static void AddRoot(string file, string scanned, params (string Path, bool Directory, long Bytes)[] rows)
    {
        // Pooling=False releases the file when the connection is disposed, so the test folder can
        // be deleted afterwards.
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(rootsFolder, file) + ";Pooling=False");
        connection.Open();
        using (var command = connection.CreateCommand())
        {
            // Only some columns are filled below; identity and created stay null.
            command.CommandText = "CREATE TABLE entries(id INTEGER PRIMARY KEY AUTOINCREMENT,path TEXT NOT NULL UNIQUE COLLATE NOCASE,parent TEXT NOT NULL COLLATE NOCASE,name TEXT NOT NULL,directory INTEGER NOT NULL,bytes INTEGER NOT NULL,modified INTEGER,files INTEGER NOT NULL,totalbytes INTEGER NOT NULL,generation INTEGER NOT NULL,identity TEXT,created INTEGER)";
            command.ExecuteNonQuery();
        }
        // The scanned folder is put in front of the given rows as a directory of 0 bytes.
        foreach (var row in new[] { (Path: scanned, Directory: true, Bytes: 0L) }.Concat(rows))
        {
            using var command = connection.CreateCommand();
            // Each row gets files 0, totalbytes equal to its own bytes, and generation 1.
            command.CommandText = "INSERT INTO entries(path,parent,name,directory,bytes,modified,files,totalbytes,generation) VALUES($p,$parent,$n,$d,$b,$m,0,$b,1)";
            command.Parameters.AddWithValue("$p", row.Path);
            // The scanned folder has an empty parent; every other row's parent is its containing
            // path.
            command.Parameters.AddWithValue("$parent", row.Path == scanned ? "" : Path.GetDirectoryName(row.Path));
            // TrimEnd removes a trailing backslash so a folder path ending in one still yields its
            // last name, as in "Work" from D:\Work.
            command.Parameters.AddWithValue("$n", row.Path == scanned ? Path.GetFileName(scanned.TrimEnd('\\')) : Path.GetFileName(row.Path));
            command.Parameters.AddWithValue("$d", row.Directory ? 1 : 0);
            command.Parameters.AddWithValue("$b", row.Bytes);
            // Every row gets the same fixed UTC time, stored as a tick count.
            command.Parameters.AddWithValue("$m", new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc).Ticks);
            command.ExecuteNonQuery();
        }
    }
}
