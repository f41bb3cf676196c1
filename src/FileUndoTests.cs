/*
 * Runs one pass of self-checks over batch renaming, drop behaviour, the drag-out file list, the
 * undo history, recycle-bin records, direct renames and queued file jobs, and throws on the first
 * check that fails. The pure planning and history checks use made-up X: paths and never touch the
 * disk. The rest works in a fresh folder under the given runtime folder, and the file contents
 * written there carry forward from check to check, so the order of the steps matters. Queued jobs
 * are awaited one at a time through Wait, and the folder is deleted at the end even after a
 * failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace BrariVo;

/// <summary>Checks of the renames and of what the file actions can take back.</summary>
public static class FileUndoTests
{
    /// <summary>
    /// Shared by every check: the number that passed so far, and the temporary folder that Item
    /// builds paths under. It is passed by ref so that Check's increment lasts.
    /// </summary>
    private struct State
    {
        public int checks;
        /// <summary>
        /// Null until Run sets it just before the disk checks, so Item cannot be used before then.
        /// </summary>
        public string root;
    }

    /// <summary>
    /// Wraps the FileJobs queue so Wait can take it by ref and drain its finished jobs.
    /// </summary>
    private struct Jobs
    {
        public FileJobs jobs;
    }

    /// <summary>
    /// Stops the whole run with the check's name on the first false value; only passing checks are
    /// counted.
    /// </summary>
    private static void Check(bool value, string name, ref State a)
    {
        if (!value)
        {
            throw new InvalidOperationException("File undo: " + name);
        }
        a.checks++;
    }

    /// <summary>
    /// Turns bare names into batch entries under X:\Batch, all marked as files, so planning sees an
    /// extension to keep.
    /// </summary>
    internal static (string Path, bool IsFolder)[] Batch(params string[] names)
    {
        return names.Select((n) => (System.IO.Path.Combine("X:\\Batch", n), false)).ToArray();
    }

    /// <summary>
    /// Plans a rename whose existence test always answers false, so the result depends only on the
    /// batch itself.
    /// </summary>
    internal static BatchRename.Row[] Rename(BatchRename.Options o, params string[] names)
    {
        return BatchRename.Plan(Batch(names), o, (_) => false);
    }

    /// <summary>
    /// Joins the parts under the test root, for example ["to", "first.txt"] becomes
    /// root\to\first.txt.
    /// </summary>
    private static string Item(string[] parts, ref State a)
    {
        return Path.Combine([a.root, .. parts]);
    }

    /// <summary>
    /// The runtime argument is the folder the temporary test folder is made in.
    /// </summary>
    public static void Run(string runtime)
    {
        State a = default;
        // "img_" matches "IMG_" without regard to case, so IMG_001.jpg becomes Trip 001.jpg and
        // every row reports a change.
        BatchRename.Row[] tripRows = Rename(new BatchRename.Options("img_", "Trip ", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), "IMG_001.jpg", "IMG_002.jpg");
        Check(tripRows.Select((r) => r.NewName).SequenceEqual(new string[2] { "Trip 001.jpg", "Trip 002.jpg" }) && tripRows.All((r) => r.Changes), "find and replace ignores case by default and keeps the extension", ref a);
        // "jpg" appears only in the extension, so with the extension left out nothing matches and
        // the row keeps its name.
        BatchRename.Row row = Rename(new BatchRename.Options("jpg", "png", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), "a.jpg")[0];
        Check(row != null && !row.Changes && row.NewName == "a.jpg" && Rename(new BatchRename.Options("jpg", "png", false, false, true, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), "a.jpg")[0].NewName == "a.png", "the extension changes only when asked", ref a);
        // The pattern captures 001, and $1 writes it back behind the #.
        Check(Rename(new BatchRename.Options("(\\d+)", "#$1", true, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), "IMG_001.jpg")[0].NewName == "IMG_#001.jpg", "a regular expression can put its groups back", ref a);
        // An unbalanced "(" is not a valid pattern, and each row, not just the first, must carry
        // the explanation.
        Check(Rename(new BatchRename.Options("(", "", true, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), "a.txt", "b.txt").All((r) => r.Problem != null && r.Problem.Contains("regular expression")), "a broken pattern is explained on every row", ref a);
        Check(Rename(new BatchRename.Options("", "", false, false, false, BatchRename.Letters.Upper, "", "", BatchRename.Numbering.None, 1, 1, 1), "a.txt")[0].NewName == "A.txt" && Rename(new BatchRename.Options("", "", false, false, false, BatchRename.Letters.Title, "", "", BatchRename.Numbering.None, 1, 1, 1), "my FILE name.txt")[0].NewName == "My File Name.txt", "letter case changes the name, not the extension", ref a);
        Check(Rename(new BatchRename.Options("", "", false, false, false, BatchRename.Letters.Keep, "old ", " (2019)", BatchRename.Numbering.None, 1, 1, 1), "trip.zip")[0].NewName == "old trip (2019).zip", "text goes before and after the name, ahead of the extension", ref a);
        // The three numbers are start, digit count and step: 1, 2 digits, step 1 gives 01 and 02,
        // while 10, 1 digit, step 5 gives 10 and 15.
        Check(Rename(new BatchRename.Options("", "", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.Before, 1, 2, 1), "a.txt", "b.txt").Select((r) => r.NewName).SequenceEqual(new string[2] { "01 a.txt", "02 b.txt" }) && Rename(new BatchRename.Options("", "", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.After, 10, 1, 5), "a.txt", "b.txt").Select((r) => r.NewName).SequenceEqual(new string[2] { "a 10.txt", "b 15.txt" }), "numbers go before or after, from a start, by a step, with zeros in front", ref a);
        // Both a and b are replaced by c, so both rows would become c.txt and both are refused.
        Check(Rename(new BatchRename.Options("[ab]", "c", true, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), "a.txt", "b.txt").All((r) => r.Problem == "Another item would get this name too."), "two items may not end up with one name", ref a);
        // The existence test reports z.txt as taken, and it is not a name any batch item gives up.
        Check(BatchRename.Plan(Batch("a.txt"), new BatchRename.Options("a", "z", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), (p) => p.EndsWith("z.txt", StringComparison.OrdinalIgnoreCase))[0].Problem == "Something called \"z.txt\" is already there.", "a name used by something outside the batch is refused", ref a);
        // The existence test says every path is taken, yet a becomes A and b becomes B, which
        // differ only in case from the names they already hold, so no row is refused.
        Check(BatchRename.Plan(Batch("a.txt", "b.txt"), new BatchRename.Options("^(a|b)$", "$1", true, false, false, BatchRename.Letters.Upper, "", "", BatchRename.Numbering.None, 1, 1, 1), (_) => true).All((r) => r.Problem == null && r.Changes), "a name the batch itself frees, or only a change of case, is fine", ref a);
        // b.txt contains no "a", so it stays b.txt and keeps that name for itself; a.txt turning
        // into b.txt then collides with it.
        Check(BatchRename.Plan(Batch("a.txt", "b.txt"), new BatchRename.Options("a", "b", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), (p) => p.EndsWith("b.txt", StringComparison.OrdinalIgnoreCase))[0].Problem == "Another item would get this name too.", "an item that keeps its name keeps it from the others", ref a);
        // ab.txt cannot become abb.txt, which is already there, so it stays put and a.txt may not
        // take its name.
        Check(BatchRename.Plan(Batch("a.txt", "ab.txt"), new BatchRename.Options("a", "ab", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), (p) => p.EndsWith("b.txt", StringComparison.OrdinalIgnoreCase))[0].Problem == "Something called \"ab.txt\" is already there.", "a name whose item is refused its rename stays taken", ref a);
        // A colon cannot appear in a Windows file name, so the planned a:.txt must carry a
        // problem.
        Check(Rename(new BatchRename.Options("a", "a:", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), "a.txt")[0].Problem != null, "names Windows refuses are marked", ref a);
        // Marked as a folder, v1.2 has no extension, so the dot is replaced too; as a file it
        // would have kept .2.
        Check(BatchRename.Plan(new[] { (@"X:\Batch\v1.2", true) }, new BatchRename.Options(".", "_", false, false, false, BatchRename.Letters.Keep, "", "", BatchRename.Numbering.None, 1, 1, 1), (_) => false)[0].NewName == "v1_2", "a folder's name is taken whole", ref a);
        // Without keys, the source and target drive letters decide: C to C moves, D to C copies.
        Check(CompactUi.DropMoves(new[] { "C:\\a\\x.txt" }, "C:\\b", ctrl: false, shift: false) && !CompactUi.DropMoves(new[] { "D:\\a\\x.txt" }, "C:\\b", false, false), "as in Explorer, a drop on the same drive moves and from another drive copies", ref a);
        Check(!CompactUi.DropMoves(new[] { "C:\\a\\x.txt" }, "C:\\b", ctrl: true, false) && CompactUi.DropMoves(new[] { "D:\\a\\x.txt" }, "C:\\b", ctrl: false, shift: true), "Ctrl copies and Shift moves", ref a);
        Check(ShellActions.DragData(new[] { "C:\\a\\x.txt", "C:\\a\\y.txt" }).GetFileDropList().Cast<string>().SequenceEqual(new string[2] { "C:\\a\\x.txt", "C:\\a\\y.txt" }), "files dragged out of BrariVo reach other programs as Explorer passes them", ref a);
        // Records 105 steps against a limit of 100, so the five oldest are dropped and step 104 is
        // next to undo.
        FileHistory fileHistory = new FileHistory();
        for (int i = 0; i < 105; i++)
        {
            fileHistory.Record(new FileHistory.Step($"step {i}", new FileHistory.Change[] { new FileHistory.MadeFolder($"X:\\f{i}") }));
        }
        Check(fileHistory.UndoCount == 100 && fileHistory.NextUndo?.Label == $"step {104}", "the history keeps the latest steps, at most its limit", ref a);
        // Taking a step for undo and then marking it done moves it to the redo side and leaves
        // step 103 on top.
        FileHistory.Step step = fileHistory.Take(redo: false, null)!;
        fileHistory.Done(step, back: false);
        Check(fileHistory.NextRedo == step && fileHistory.NextUndo?.Label == $"step {103}", "an undone step can be redone", ref a);
        fileHistory.Record(new FileHistory.Step("new", new FileHistory.Change[] { new FileHistory.MadeFolder("X:\\new") }));
        Check(fileHistory.NextRedo == null, "a new step means what was undone can no longer be redone", ref a);
        FileHistory.Renamed original = new FileHistory.Renamed(new (string, string)[] { ("X:\\a", "X:\\b") });
        // Inverting a rename twice gives the same pairs back, and each other change maps to its
        // opposite kind.
        Check(FileHistory.Inverse(FileHistory.Inverse(original)) is FileHistory.Renamed renamed && renamed.Pairs.SequenceEqual(original.Pairs) && FileHistory.Inverse(new FileHistory.Appeared(new string[] { "X:\\c" })) is FileHistory.Recycled && FileHistory.Inverse(new FileHistory.Recycled(new string[] { "X:\\c" }, DateTime.UtcNow)) is FileHistory.Restored && FileHistory.Inverse(new FileHistory.MadeFolder("X:\\d")) is FileHistory.RemovedFolder, "every change has its opposite", ref a);
        DateTime dateTime = new DateTime(2026, 10, 11, 12, 0, 0, DateTimeKind.Utc);
        // The same path is written into both record layouts below, and reading either must give it
        // back along with the deletion time.
        string text = "C:\\Users\\someone\\Documents\\report.docx";
        // This layout puts 2 at offset 0, 1234 at 8, the time as a UTC file time at 16, the
        // character count including a terminating zero at 24, and the UTF-16 path from 28; the
        // extra two bytes hold that zero.
        byte[] array = new byte[28 + (text.Length + 1) * 2];
        BitConverter.GetBytes(2L).CopyTo(array, 0);
        BitConverter.GetBytes(1234L).CopyTo(array, 8);
        BitConverter.GetBytes(dateTime.ToFileTimeUtc()).CopyTo(array, 16);
        BitConverter.GetBytes(text.Length + 1).CopyTo(array, 24);
        Encoding.Unicode.GetBytes(text).CopyTo(array, 28);
        // This layout puts 1 at offset 0, the time at 16 and the path from 24 with no count, in a
        // fixed 544 bytes that leaves 520 bytes for up to 260 two-byte characters, padded with
        // zeros.
        byte[] array2 = new byte[544];
        BitConverter.GetBytes(1L).CopyTo(array2, 0);
        BitConverter.GetBytes(dateTime.ToFileTimeUtc()).CopyTo(array2, 16);
        Encoding.Unicode.GetBytes(text).CopyTo(array2, 24);
        (string, DateTime)? info = RecycleBin.ReadInfo(array);
        bool newForm = info.HasValue && info.Value.Item1 == text && info.Value.Item2 == dateTime;
        bool bothForms;
        // The second layout is only read when the first one passed, so a single check covers both.
        if (newForm)
        {
            info = RecycleBin.ReadInfo(array2);
            bothForms = info.HasValue && info.Value.Item1 == text && info.Value.Item2 == dateTime;
        }
        else
        {
            bothForms = false;
        }
        Check(bothForms, "a record gives the original path and the time it was deleted (Windows 10 and Vista forms)", ref a);
        bool noRecord;
        // A 10-byte buffer and a 600-byte buffer of zeros must both give no record.
        if (!RecycleBin.ReadInfo(new byte[10]).HasValue)
        {
            noRecord = !RecycleBin.ReadInfo(new byte[600]).HasValue;
        }
        else
        {
            noRecord = false;
        }
        Check(noRecord, "anything else is no record", ref a);

        // Eight hex digits of a new GUID keep parallel or leftover runs from sharing a folder.
        a.root = Path.Combine(runtime, "undo-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(a.root);
        try
        {
            File.WriteAllText(Item(["a.txt"], ref a), "A");
            File.WriteAllText(Item(["b.txt"], ref a), "B");
            Directory.CreateDirectory(Item(["dir"], ref a));
            // a.txt and b.txt trade names, which needs a temporary name in between; afterwards
            // a.txt holds "B" and b.txt holds "A", as the later undo checks expect.
            FileRenames.Run(new[] {
                (Item(["a.txt"], ref a), Item(["b.txt"], ref a)),
                (Item(["b.txt"], ref a), Item(["a.txt"], ref a)),
            });
            Check(File.ReadAllText(Item(["a.txt"], ref a)) == "B" && File.ReadAllText(Item(["b.txt"], ref a)) == "A", "two items can swap names", ref a);
            // A rename from dir to DIR differs only in case, which the file system treats as the
            // same name.
            FileRenames.Run(new[] { (Item(["dir"], ref a), Item(["DIR"], ref a)) });
            Check(Directory.GetDirectories(a.root).Select(Path.GetFileName).Contains("DIR"), "a folder's name can change only its letter case", ref a);
            File.WriteAllText(Item(["c.txt"], ref a), "C");
            bool num3 = false;
            try
            {
                // c.txt exists and is not part of the batch, so this rename must throw and leave
                // both files as they were.
                FileRenames.Run(new[] { (Item(["a.txt"], ref a), Item(["c.txt"], ref a)) });
            }
            catch (IOException)
            {
                num3 = true;
            }
            Check(num3 && File.ReadAllText(Item(["a.txt"], ref a)) == "B" && File.ReadAllText(Item(["c.txt"], ref a)) == "C", "nothing is renamed onto something that stays", ref a);
            bool num4 = false;
            // Holding c.txt open with no sharing makes its rename fail after a.txt may already
            // have moved, which tests the rollback and the cleanup of ".brarivo-rename-" temporary
            // names.
            using (new FileStream(Item(["c.txt"], ref a), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                try
                {
                    FileRenames.Run(new[] {
                        (Item(["a.txt"], ref a), Item(["a2.txt"], ref a)),
                        (Item(["c.txt"], ref a), Item(["c2.txt"], ref a)),
                    });
                }
                catch (IOException)
                {
                    num4 = true;
                }
            }
            Check(num4 && File.Exists(Item(["a.txt"], ref a)) && !File.Exists(Item(["a2.txt"], ref a)) && File.Exists(Item(["c.txt"], ref a)) && Directory.GetFileSystemEntries(a.root).All((string e) => !Path.GetFileName(e).StartsWith(".brarivo-rename-", StringComparison.Ordinal)), "when one rename fails, the others are put back and no temporary names are left", ref a);
            // The window function returns a zero handle, and the second argument is null.
            Jobs a2 = new Jobs
            {
                jobs = new FileJobs(() => nint.Zero, null)
            };
            try
            {
                // a.txt ("B") becomes first.txt and b.txt ("A") becomes second.txt, recorded as a
                // single history step.
                Wait(a2.jobs.EnqueueRename(new[] {
                    (Item(["a.txt"], ref a), Item(["first.txt"], ref a)),
                    (Item(["b.txt"], ref a), Item(["second.txt"], ref a)),
                }, null), ref a2);
                Check(File.Exists(Item(["first.txt"], ref a)) && File.Exists(Item(["second.txt"], ref a)) && a2.jobs.History.NextUndo?.Label == "rename 2 items", "a batch rename is one step", ref a);
                // Undo must restore both names in one step, so a.txt holds "B" again and the
                // report names the step.
                FileJobs.Job job2 = Wait(a2.jobs.EnqueueHistory(redo: false, null, null), ref a2);
                Check(job2.Succeeded && File.ReadAllText(Item(["a.txt"], ref a)) == "B" && File.ReadAllText(Item(["b.txt"], ref a)) == "A" && !File.Exists(Item(["first.txt"], ref a)) && job2.Report == "Undid: rename 2 items.", "undo puts the names back", ref a);
                Wait(a2.jobs.EnqueueHistory(redo: true, null, null), ref a2);
                // After redo nothing is left to redo, and the same step is back on top of the undo
                // side.
                Check(File.Exists(Item(["first.txt"], ref a)) && File.Exists(Item(["second.txt"], ref a)) && a2.jobs.History.NextUndo?.Label == "rename 2 items" && a2.jobs.History.NextRedo == null, "redo renames them again", ref a);
                Directory.CreateDirectory(Item(["to"], ref a));
                // The target folder is named "to", which is why the label reads "move first.txt to
                // to".
                Wait(a2.jobs.Enqueue(FileJobs.Kind.Move, new[] { Item(["first.txt"], ref a) }, Item(["to"], ref a), null), ref a2);
                Check(File.Exists(Item(["to", "first.txt"], ref a)) && a2.jobs.History.NextUndo?.Label == "move first.txt to to", "a move is a step", ref a);
                Wait(a2.jobs.EnqueueHistory(redo: false, null, null), ref a2);
                Check(File.Exists(Item(["first.txt"], ref a)) && !File.Exists(Item(["to", "first.txt"], ref a)), "undo moves it back", ref a);
                Wait(a2.jobs.Enqueue(FileJobs.Kind.Copy, new[] { Item(["second.txt"], ref a) }, Item(["to"], ref a), null), ref a2);
                Check(File.Exists(Item(["to", "second.txt"], ref a)) && a2.jobs.History.NextUndo?.Label == "copy second.txt to to", "a copy is a step", ref a);
                // This file is added after the copy, so undoing the copy must recycle only what
                // the copy made.
                File.WriteAllText(Item(["to", "older.txt"], ref a), "kept");
                Wait(a2.jobs.EnqueueHistory(redo: false, null, null), ref a2);
                Check(!File.Exists(Item(["to", "second.txt"], ref a)) && File.Exists(Item(["second.txt"], ref a)) && File.Exists(Item(["to", "older.txt"], ref a)), "undo recycles the copy and nothing else", ref a);
                Wait(a2.jobs.EnqueueHistory(redo: true, null, null), ref a2);
                // second.txt came from b.txt, so the copy brought back out of the Recycle Bin must
                // still read "A".
                Check(File.ReadAllText(Item(["to", "second.txt"], ref a)) == "A", "redo takes the copy back out of the Recycle Bin", ref a);
                File.WriteAllText(Item(["bin me.txt"], ref a), "recycled");
                Wait(a2.jobs.Enqueue(FileJobs.Kind.Recycle, new[] { Item(["bin me.txt"], ref a) }, null, null), ref a2);
                Check(!File.Exists(Item(["bin me.txt"], ref a)) && a2.jobs.History.NextUndo?.Label == "recycle bin me.txt", "the Recycle Bin is a step", ref a);
                FileJobs.Job job3 = Wait(a2.jobs.EnqueueHistory(redo: false, null, null), ref a2);
                Check(File.ReadAllText(Item(["bin me.txt"], ref a)) == "recycled" && job3.Succeeded, "undo restores it from the Recycle Bin: " + job3.Report, ref a);
                // The folder is made outside the queue, so RecordFolder is what places it in the
                // history for undo.
                string text2 = ShellActions.NewFolder(a.root);
                a2.jobs.RecordFolder(text2);
                Wait(a2.jobs.EnqueueHistory(redo: false, null, null), ref a2);
                Check(!Directory.Exists(text2), "undo takes a new empty folder away", ref a);
                Wait(a2.jobs.EnqueueHistory(redo: true, null, null), ref a2);
                Check(Directory.Exists(text2), "redo makes it again", ref a);
                // Once the folder holds a file, undoing its creation must fail, keep the folder,
                // and give "not empty" in the report.
                File.WriteAllText(Path.Combine(text2, "inside.txt"), "x");
                FileJobs.Job job4 = Wait(a2.jobs.EnqueueHistory(redo: false, null, null), ref a2);
                bool num5 = Directory.Exists(text2) && job4.Report?.Contains("not empty") == true;
                Check(num5, "a folder that is no longer empty stays, and Undo says why", ref a);
                File.WriteAllText(Item(["moved away.txt"], ref a), "x");
                Wait(a2.jobs.EnqueueRename(new[] { (Item(["moved away.txt"], ref a), Item(["renamed.txt"], ref a)) }, null), ref a2);
                // Deleting the renamed file outside the queue leaves nothing for the undo to
                // rename back.
                File.Delete(Item(["renamed.txt"], ref a));
                FileJobs.Job job5 = Wait(a2.jobs.EnqueueHistory(redo: false, null, null), ref a2);
                // Undo must fail, say the item is no longer there, and not bring back the old
                // name.
                bool @new = !job5.Succeeded && (job5.Report?.Contains("no longer there") ?? false) && !File.Exists(Item(["moved away.txt"], ref a));
                Check(@new, "an item changed since is left as it is, and Undo says so", ref a);
            }
            finally
            {
                // Disposed even when a check throws; the null test covers the struct field.
                a2.jobs?.Dispose();
            }
        }
        finally
        {
            // Cleanup ignores IO and access errors, so a file still held open leaves the folder
            // behind instead of hiding the check that failed.
            try
            {
                Directory.Delete(a.root, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
        Console.WriteLine($"PASS {a.checks} rename and undo checks.");
    }

    /// <summary>
    /// Polls every 20 ms for up to 20 seconds, then takes every finished job from the queue so none
    /// is carried into the next Wait. A job still running after that stops the run, and a null job
    /// means the enqueue refused it.
    /// </summary>
    private static FileJobs.Job Wait(FileJobs.Job job, ref Jobs a)
    {
        if (job == null)
        {
            throw new InvalidOperationException("File undo: a job was not queued.");
        }
        DateTime utcNow = DateTime.UtcNow;
        DateTime dateTime = utcNow.AddSeconds(20.0);
        while (!job.Done && DateTime.UtcNow < dateTime)
        {
            Thread.Sleep(20);
        }
        FileJobs.Job finished;
        while (a.jobs.TryTakeFinished(out finished))
        {
        }
        if (!job.Done)
        {
            throw new InvalidOperationException("File undo: a job did not finish: " + job.Label);
        }
        return job;
    }
}
