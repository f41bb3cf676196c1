using ImGuiNET;
using System.Numerics;

namespace BrariVo;

/// <summary>Tests for the Files panel: the address bar, typed addresses, the copy and move
/// queue, table export, and what stays selected after a job finishes.</summary>
public static partial class FilesPanelTests
{
    private sealed class Tally
    {
        public int checks;
        public string? from;

        public void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException($"Files panel: {name}");
            checks++;
        }

        /// <summary>
        /// The name is zero-padded to three digits, so 7 gives f007.txt; from must be set before
        /// this is called.
        /// </summary>
        public string Path(int i) => System.IO.Path.Combine(from!, $"f{i:000}.txt");
    }

    public static void Run(string runtime)
    {
        var checks = new Tally();
        FavouriteLibraryTests.Run(runtime);
        FilesCommandTests.Run();
        FilesNavigationTests.Run(runtime);
        RubberBandSelectionTests.Run();
        FolderViewsTests.Run(runtime);
        FilesColumnsTests.Run(runtime);
        FolderUseTests.Run(runtime);
        FileAssociationTests.Run(runtime);

        // The count is reset after the other suites run, so the PASS line reports only the checks
        // made below.
        checks.checks = 0;

        // The address bar. Each folder between separators is one part, each going to its own
        // path. C:\ is the folder of that name, a drive rather than a pile of empty parts, and a
        // network share is a folder of its own, named \\server\share rather than server.
        checks.Check(CompactUi.AddressCrumbs("").Select(c => c.Label).SequenceEqual(new[] { "This PC" }),
            "an empty address is This PC");
        checks.Check(CompactUi.AddressCrumbs(@"C:\").Select(c => c.Path).SequenceEqual(new[] { "", @"C:\" })
            && CompactUi.AddressCrumbs(@"C:\")[1].Label == "C:", "a drive is one part, named C:");
        checks.Check(CompactUi.AddressCrumbs(@"C:\Users\me\Downloads").Select(c => c.Label)
                .SequenceEqual(new[] { "This PC", "C:", "Users", "me", "Downloads" })
            && CompactUi.AddressCrumbs(@"C:\Users\me\Downloads")[3].Path == @"C:\Users\me",
            "a deep folder becomes one part per folder, each going to its own path");
        checks.Check(CompactUi.AddressCrumbs(@"\\server\share\docs") is [_, { Label: @"\\server\share" }, { Label: "docs", Path: @"\\server\share\docs" }],
            "a network share is one part, then its folders");

        // Typing an address is a pasted path, with what shells let you write around it. Names and
        // .. stay with the folder you are in, so two panels on different folders never disagree
        // about which folder is being typed; ~ and environment variables are already absolute.
        string user = @"C:\Users\me";
        checks.Check(CompactUi.ResolveAddress("  \"C:\\Windows\"  ", "", user) == @"C:\Windows", "quotes and spaces around a pasted path are dropped");
        checks.Check(CompactUi.ResolveAddress("~", "", user) == user && CompactUi.ResolveAddress(@"~\Music", "", user) == user + @"\Music", "~ is your folder");
        checks.Check(CompactUi.ResolveAddress("..", @"C:\Users\me\Downloads", user) == user
            && CompactUi.ResolveAddress("Music", user, user) == user + @"\Music", ".. and names go from the folder shown");
        checks.Check(CompactUi.ResolveAddress("%SystemRoot%", "", user).Equals(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase),
            "environment variables expand");
        checks.Check(CompactUi.ResolveAddress("This PC", @"C:\x", user) == null
            && CompactUi.ResolveAddress("  ", @"C:\x", user) == null, "This PC, or nothing, is the list of drives");

        // The copy and move queue. The shell's own copy dialog is what everyone dislikes, so the
        // work here is ours: jobs run one at a time in the order they were asked for, a job
        // that has not started can be taken back, and every finished job says so exactly once,
        // even a cancelled one.
        string work = Path.Combine(runtime, "files-jobs-" + Guid.NewGuid().ToString("N")[..8]);
        // Fewer files would let the first job finish before the cancel, and the cancelled job
        // could start.
        const int fileCount = 200; // enough work that the last job is still waiting when the cancel lands
        checks.from = Path.Combine(work, "from");
        string into = Path.Combine(work, "to");
        string late = Path.Combine(work, "late");
        Directory.CreateDirectory(checks.from);
        Directory.CreateDirectory(into);
        Directory.CreateDirectory(late);
        // The paths come out as f000.txt up to f199.txt in the from folder; three digits keep them
        // sorted by name.
        string[] spread = Enumerable.Range(0, fileCount).Select(checks.Path).ToArray();
        foreach (string path in spread) File.WriteAllText(path, "x");
        File.WriteAllText(Path.Combine(checks.from, "single.txt"), "y");

        // The owner callback hands the queue a zero window handle, so nothing here is parented to
        // a real window.
        using (var jobs = new FileJobs(() => nint.Zero))
        {
            FileJobs.Job? first = jobs.Enqueue(FileJobs.Kind.Copy, spread, into);
            FileJobs.Job? second = jobs.Enqueue(FileJobs.Kind.Copy, new[] { Path.Combine(checks.from, "single.txt") }, into);
            FileJobs.Job? cancelled = jobs.Enqueue(FileJobs.Kind.Copy, new[] { Path.Combine(checks.from, "single.txt") }, late);
            if (first is null || second is null || cancelled is null)
                throw new InvalidOperationException("The fixture jobs were not accepted by the queue.");
            // Cancel is called right after the third Enqueue, while the 200-file first job is
            // still running, so the third job has not started; if the first job were small the
            // cancel could arrive too late and this check would fail.
            checks.Check(jobs.Cancel(cancelled.Id), "jobs queue up, and one that has not started can be cancelled");
            // The wait is capped at 30 seconds so a stuck queue fails the checks below instead of
            // hanging the run; the loop exits early once all three jobs report Done.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while ((!first.Done || !second.Done || !cancelled.Done) && DateTime.UtcNow < deadline) Thread.Sleep(50);

            var finished = new List<FileJobs.Job>();
            while (jobs.TryTakeFinished(out FileJobs.Job job)) finished.Add(job);

            // The target must hold fileCount + 1 files: 200 from the first job plus single.txt
            // from the second, and nothing from the cancelled job, which points at a different
            // folder.
            checks.Check(first.Succeeded && second.Succeeded && Directory.GetFiles(into).Length == fileCount + 1
                         && finished.Count == 3 && finished.Select(j => j.Id).ToHashSet().SetEquals(new[] { first.Id, second.Id, cancelled.Id }),
                "both copies ran in turn and every terminal outcome, including cancellation, reported exactly once");
            checks.Check(!File.Exists(Path.Combine(late, "single.txt")) && !cancelled.Started && cancelled.Cancelled && cancelled.CancelledCount == 1,
                "the cancelled job never ran and reports its cancellation");
            // The labels name the target folder by its last part, which here is the folder called
            // "to", hence "to to".
            checks.Check(first.Label.StartsWith($"Copying {fileCount} items to to", StringComparison.Ordinal)
                         && second.Label == "Copying single.txt to to", "a job says what it does in plain words");
        }

        try
        {
            // The folder name carries a fresh eight-character suffix, so a folder left over from
            // an earlier run never collides with this one.
            Directory.Delete(work, true);
        }
        catch (IOException)
        {
            // Best effort tidying; an occupied directory neither fails the checks nor matters.
        }

        // Files export. A pasted table has to keep its shape and its tabs, because that is where a
        // spreadsheet gets Name, Size and Modified again. Text that starts with a character a
        // spreadsheet would evaluate is kept as text, and numbers keep full precision.
        string[] columns = { "Name", "Size (bytes)", "Modified" };
        object?[][] rows =
        {
            new object?[] { "report, final.txt", 1234L, new DateTime(2026, 10, 12, 8, 30, 0, DateTimeKind.Local) },
            new object?[] { "=cmd|' /C calc'!A0", null, null },
            new object?[] { "tab\there", 0.5, null }
        };
        string[] plain = CompactUi.TableText(columns, rows).Split("\r\n");
        // The tab inside "tab\there" becomes a space, so the row still splits into exactly three
        // cells; a null cell is empty, so the row ends in a bare tab.
        checks.Check(plain[0] == "Name\tSize (bytes)\tModified" && plain[1] == "report, final.txt\t1234\t2026-10-12 08:30:00"
                     && plain[3] == "tab here\t0.5\t", "a copied table is tab-separated, with a header, numbers plain and times local");
        // A leading apostrophe makes a spreadsheet read the cell as text instead of running it as
        // a formula; the two empty cells leave the line ending in two tabs.
        checks.Check(plain[2].StartsWith("'=cmd", StringComparison.Ordinal) && plain[2].EndsWith("\t\t", StringComparison.Ordinal),
            "text that a spreadsheet would run as a formula is kept as text; unknown is an empty cell");
        string[] csv = CompactUi.TableCsv(columns, rows).Split("\r\n");
        // Only the cell with a comma is quoted; the guarded formula cell has no comma, so it stays
        // unquoted.
        checks.Check(csv[0] == "Name,Size (bytes),Modified" && csv[1] == "\"report, final.txt\",1234,2026-10-12 08:30:00"
                     && csv[2] == "'=cmd|' /C calc'!A0,,", "CSV quotes cells with commas and guards formulas");
        // NaN gives an empty cell just like null, and 1234567 has no thousands separators, so the
        // value still reads back as a number.
        checks.Check(CompactUi.Cell(double.NaN) == "" && CompactUi.Cell(true) == "yes" && CompactUi.Cell(1234567L) == "1234567",
            "not-a-number is unknown; numbers have no grouping");

        CheckFilesHeader(runtime, checks.Check);
        CheckArrivalsKeepLaterPick(runtime, checks.Check);
        Console.WriteLine($"PASS {checks.checks} files panel checks.");
    }

    /// <summary>A finished job rechecks what is selected. A pick the user made after the job
    /// was created is left as it is; a job created after the pick replaces the selection with
    /// its arrivals.</summary>
    private static void CheckArrivalsKeepLaterPick(string runtime, Action<bool, string> Check)
    {
        using var controller = new SessionController(Path.Combine(runtime, "files-arrivals"));
        WorkspaceTab tab = WorkspaceLayout.CreateTab("Files");
        controller.Settings.Workspaces = new List<WorkspaceTab> { tab };
        controller.Settings.ActiveWorkspace = 0;
        using var ui = new CompactUi(controller, () => { }, () => { }, () => { });
        PanelState panel = WorkspaceLayout.VisibleFiles(tab)[0];

        string folder = Path.Combine(runtime, "files-arrivals-folder");
        Directory.CreateDirectory(folder);
        panel.FilesLocation = FilesLocation.ForFolder(folder);
        string made = Path.Combine(folder, "made by files");

        string itYou = Path.Combine(folder, "Tools");
        // Each call makes a new Job, so its creation time is taken at the call; the sleeps put
        // these times before or after the pick.
        FileJobs.Job Job()
        {
            return new FileJobs.Job
            {
                Id = 1, Kind = FileJobs.Kind.Rename, Paths = new[] { Path.Combine(folder, "New folder") }, Label = "rename",
                Succeeded = true, HasChanges = true, Arrived = new[] { made }
            };
        }

        FileJobs.Job makingYourFolder = Job();

        // The pick is made a step after the job was created, and is left exactly as it is when
        // that job finishes.
        Thread.Sleep(30);
        ui.SelectInFiles(panel.Id, new[] { itYou });
        ui.ReceiveJobCompletion(makingYourFolder, true);
        Check(ui.FilesSelection(panel.Id).SequenceEqual(new[] { itYou }),
            "a job's arrivals do not replace an item the user picked after the job was queued");

        // This sleep puts the second job's creation after the pick, so that job does replace the
        // selection.
        Thread.Sleep(30);
        ui.ReceiveJobCompletion(Job(), true);
        // The arrived path was never created on disk, so after the replacement the selection is
        // empty rather than holding it.
        Check(ui.FilesSelection(panel.Id).Length == 0,
            "a job queued after the pick still replaces the selection with its arrivals");
    }

    /// <summary>The header drawn on its own, in a context of its own: Ctrl+F and a typed key
    /// search the folder shown, and Up leaves the search for that folder, then goes above it.</summary>
    private static unsafe void CheckFilesHeader(string runtime, Action<bool, string> Check)
    {
        using var controller = new SessionController(Path.Combine(runtime, "files-header"));
        WorkspaceTab tab = WorkspaceLayout.CreateTab("Files");
        controller.Settings.Workspaces = new List<WorkspaceTab> { tab };
        controller.Settings.ActiveWorkspace = 0;
        string folder = Path.Combine(runtime, "files-header-folder", "inner");
        Directory.CreateDirectory(folder);
        nint saved = ImGui.GetCurrentContext();
        nint context = ImGui.CreateContext();
        try
        {
            ImGui.SetCurrentContext(context);
            ImGuiIOPtr io = ImGui.GetIO();
            io.NativePtr->IniFilename = null;
            io.DisplaySize = new Vector2(800f, 450f);
            io.DeltaTime = 1f / 60f;
            ImGuiRenderer.BuildFonts(1f);
            io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
            var ui = new CompactUi(controller, () => { }, () => { }, () => { });
            try
            {
                PanelState panel = WorkspaceLayout.VisibleFiles(tab)[0];
                panel.FilesLocation = FilesLocation.ForFolder(folder);
                ui.FocusFiles(panel.Id);
                DrawHeader(ref ui, panel);
                DrawHeader(ref ui, panel);

                PressKey(ImGuiKey.F, true, ref ui, panel, ref io);
                TypeCharacter('r', ref ui, panel, ref io);
                Check(panel.FilesLocation is { IsQuery: true, Query: { Query: "r" } query } && Paths.Same(query.Folder ?? "", folder),
                    "Ctrl+F and a typed key search the folder the panel shows");

                ClickControl("files.up", ref ui, panel, ref io);
                Check(!panel.FilesLocation.IsQuery && Paths.Same(panel.Folder, folder), "Up leaves a search for the folder it searched");
                ClickControl("files.up", ref ui, panel, ref io);
                Check(Paths.Same(panel.Folder, Paths.Parent(folder)), "Up goes to the folder above");
            }
            finally
            {
                ui.Dispose();
            }
        }
        finally
        {
            ImGui.DestroyContext(context);
            ImGui.SetCurrentContext(saved);
        }
    }

    private static void DrawHeader(ref CompactUi ui, PanelState panel)
    {
        ImGui.NewFrame();
        ImGui.SetNextWindowPos(new Vector2(10f, 10f));
        ImGui.SetNextWindowSize(new Vector2(760f, 400f));
        ImGui.Begin("Files header", ImGuiWindowFlags.NoSavedSettings);
        ui.DrawFilesInputs(panel, 700f);
        ImGui.End();
        ImGui.Render();
    }

    /// <summary>
    /// The key goes down and up across separate frames so ImGui sees a full press; Ctrl is pressed
    /// first and released last so the key counts as Ctrl held.
    /// </summary>
    private static void PressKey(ImGuiKey key, bool ctrl, ref CompactUi ui, PanelState panel, ref ImGuiIOPtr io)
    {
        if (ctrl)
        {
            io.AddKeyEvent(ImGuiKey.ModCtrl, true);
        }

        io.AddKeyEvent(key, true);
        DrawHeader(ref ui, panel);
        io.AddKeyEvent(key, false);
        if (ctrl)
        {
            io.AddKeyEvent(ImGuiKey.ModCtrl, false);
        }

        // Two more frames after the release let a change made on the key frame show up in the
        // drawn inputs.
        DrawHeader(ref ui, panel);
        DrawHeader(ref ui, panel);
    }

    /// <summary>
    /// The pointer moves in one frame and the button goes down and up in later ones, because ImGui
    /// needs the hover before it takes a click.
    /// </summary>
    private static void ClickControl(string name, ref CompactUi ui, PanelState panel, ref ImGuiIOPtr io)
    {
        // Control points are keyed by name plus panel id, so two panels never share a point.
        Vector2 point = ui.ControlPoint(name + "." + panel.Id);
        io.AddMousePosEvent(point.X, point.Y);
        DrawHeader(ref ui, panel);
        io.AddMouseButtonEvent(0, true);
        DrawHeader(ref ui, panel);
        io.AddMouseButtonEvent(0, false);
        DrawHeader(ref ui, panel);
    }

    private static void TypeCharacter(char value, ref CompactUi ui, PanelState panel, ref ImGuiIOPtr io)
    {
        io.AddInputCharacter(value);
        DrawHeader(ref ui, panel);
    }
}
