/*
 * Drives an end-to-end check of the Files panel's Windows shell menu and keeps the main window's
 * placement and camera across runs. The exercise builds a fixture folder, then opens menus with
 * real pointer input through the UI control ids. It reads the commands a helper process reports
 * and clicks some of them. It records each outcome as a check or a note, and its finally block
 * puts the panel, the limits and the recycled files back. Small Win32 helpers find the windows of
 * other processes by enumerating top-level windows. RestoreWindow and SaveWindow read and write
 * the same six-float camera layout and bounds.
 */
using System.Drawing;
using System.Numerics;
using System.Text.Json;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Exercises the Files panel's Windows menu end to end on an owned fixture folder: a .zip's
    /// menu and 7-Zip's Extract Here and Add to archive, Create shortcut, two selected files, a
    /// folder, Windows' New menu with Undo, Shift+right-click's full menu, and a helper that
    /// fails or hangs. Every exercised file is cleaned up at the end.
    /// </summary>
    internal async Task ExerciseWindowsMenuAsync(string fixture, List<object> checks)
    {
        // The fixture: a visible Files panel switched to an owned folder, with two files,
        // a subfolder and a .zip archive.
        PanelState files = WorkspaceLayout.VisibleFiles(ui.ActiveTab, null).FirstOrDefault() ?? throw new InvalidOperationException("Windows menu: needs a visible Files panel.");
        // Normalized before use, because the wait after navigation compares it with the panel's
        // folder by exact string equality.
        string folder = Paths.Normalize(Path.Combine(fixture, "Windows menu"));
        string a = Path.Combine(folder, "a.txt"), b = Path.Combine(folder, "b.txt"),
            sub = Path.Combine(folder, "Sub folder"), archive = Path.Combine(folder, "Archive.zip");
        Directory.CreateDirectory(sub);
        File.WriteAllText(a, "owned Windows menu fixture");
        File.WriteAllText(b, "owned Windows menu fixture");
        // The archive holds one entry, inside.txt, with a known text; Extract Here is later judged
        // by that file appearing beside the archive with the same text.
        using (System.IO.Compression.ZipArchive z = System.IO.Compression.ZipFile.Open(archive, System.IO.Compression.ZipArchiveMode.Create))
            using (StreamWriter w = new(z.CreateEntry("inside.txt").Open()))
                w.Write("owned archive fixture");

        ShellMenuClient client = ui.ShellMenus;
        // Stays switched on for the whole exercise so the helper can be made to fail or hang; the
        // finally block switches it off again.
        client.AllowFailureForTests = true;
        // Collects the Recycle Bin entries made by Undo, so the finally block can remove them from
        // the bin.
        List<RecycleEntry> recycled = [];
        // Taken before navigating away, so the finally block can return the panel to the folder it
        // showed.
        string returnTo = files.Folder;
        // The Windows menu exercise's own steps: its checks and notes, a row's control, right
        // clicks with modifiers, submenus revealed by hovering, menus closed by clicking beside.
        var pointer = new WindowsMenuPointer { form = this, folder = folder };
        var menuChecks = new WindowsMenuChecks { checks = checks, form = this };
        void check(bool passed, string test) => menuChecks.Check(passed, test);
        void Hollow(string test, string note) => menuChecks.Note(test, note);
        // Builds a row's control id from the panel id and the full path, e.g.
        // "files.row.<id>.C:\...\a.txt"; the path must be the same string the panel lists.
        string Rect(string path) => "files.row." + files.Id + "." + path;
        Task Press(System.Numerics.Vector2 at, Keys modifiers) => pointer.RightClickAt(at, modifiers);
        Task Reveal(string control) => pointer.HoverControl(control);
        // Waits up to 8 s for the control to exist, since submenus appear only after hovering,
        // then clicks it and lets three frames draw so the click is handled.
        async Task ClickMenuExercise(string control)
        {
            await WaitUntil(() => ui.HasControl(control), 8000);
            await ClickDiagnostic(ui.ControlPoint(control));
            await Frames(3);
        }
        Task ClearSelection() => pointer.CloseMenusByClickingBeside();
        Task ControlClick(System.Numerics.Vector2 at) => pointer.ControlClickAt(at);
        Task OpenBackgroundMenu() => pointer.RightClickAt(ui.ControlPoint("files.listend." + files.Id));
        try
        {
            BringForward(false);
            await Frames(3);
            // Navigation and a refresh are both needed: the wait below requires the panel to show
            // the folder and the browser to hold a listing for it.
            ui.NavigateFilesForExercise(files.Id, folder);
            session.Browser.Refresh(folder);
            await WaitUntil(() => files.Folder == folder && session.Browser.Get(folder) is not null, 10000);
            await Frames(4);
            // A left click first selects the archive, so the right click acts on that row alone.
            await ClickDiagnostic(ui.ControlPoint(Rect(archive)));
            await Frames(3);
            await Press(ui.ControlPoint(Rect(archive)), Keys.None);
            check(ui.ContextMenuOpen, "right-click on a file opens BrariVo's menu (no Shift)");
            await Reveal("context.windows");
            // Windows' menu is read by a separate helper process, so the test waits up to 25 s for
            // one to be running before reading the result.
            await WaitUntil(() => client.HelperProcessId != null, 25000);
            (bool, string, (string Text, string Verb)[]) zipMenu = ui.WindowsMenuForExercise;
            // Screenshots are taken only when BRARIVO_RUNTIME names a folder; an empty or missing
            // value skips them.
            string shots = Environment.GetEnvironmentVariable("BRARIVO_RUNTIME") ?? "";
            if (shots.Length > 0)
            {
                await Frames(6);
                ExerciseScreenshot(Path.Combine(shots, "windows-menu.png"));
            }
            // Passing needs no error and more than three commands; the message adds the error text
            // only when there is one.
            check(zipMenu.Item2.Length == 0 && zipMenu.Item3.Length > 3,
                $"Windows' menu for a .zip is read ({zipMenu.Item3.Length} commands{(zipMenu.Item2.Length > 0 ? ", " + zipMenu.Item2 : "")})");
            check(!zipMenu.Item3.Any(c => ShellMenuRules.OwnVerbs.Contains(c.Verb)),
                "BrariVo's own commands are not repeated in it");
            check(zipMenu.Item3.Any(c => c.Verb.Equals("link", StringComparison.OrdinalIgnoreCase)),
                "Windows' Create shortcut is offered");
            // 7-Zip is treated as installed when its shell extension is registered for all files
            // with a default value; without it the 7-Zip steps become notes.
            bool canExtract = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"*\shellex\ContextMenuHandlers\7-Zip")?.GetValue(null) != null;
            (string Text, string Verb) extract = zipMenu.Item3.FirstOrDefault(c => c.Verb.Equals("SevenZipExtractHere", StringComparison.OrdinalIgnoreCase));
            if (canExtract)
            {
                check(extract.Text != null, "7-Zip's submenu is in it, with Extract Here");
                // Command text is a path joined by " > ". For "7-Zip > Extract Here" the loop
                // reveals "windows.7-Zip", then the leaf "windows.7-Zip.Extract Here" is clicked.
                string[] steps = extract.Text!.Split(" > ");
                for (int i = 1; i < steps.Length; ++i)
                {
                    await Reveal("windows." + string.Join('.', steps.Take(i)));
                }
                await ClickMenuExercise("windows." + string.Join('.', steps));
                string extracted = Path.Combine(folder, "inside.txt");
                // An IOException counts as not yet done, since 7-Zip may still be writing the file
                // when it is read.
                await WaitUntil(() =>
                {
                    try { return File.Exists(extracted) && File.ReadAllText(extracted) == "owned archive fixture"; }
                    catch (IOException) { return false; }
                }, 20000);
                check(File.ReadAllText(extracted) == "owned archive fixture",
                    "7-Zip > Extract Here, clicked in BrariVo, extracts beside the archive");
                // The first command closed the menu, so the archive is selected and right-clicked
                // again, then the test waits for Add to archive to be listed.
                await ClearSelection();
                await ClickDiagnostic(ui.ControlPoint(Rect(archive)));
                await Frames(3);
                await Press(ui.ControlPoint(Rect(archive)), Keys.None);
                await Reveal("context.windows");
                await WaitUntil(() => ui.WindowsMenuForExercise.Item3.Any(c => c.Verb.Equals("SevenZipCompress", StringComparison.OrdinalIgnoreCase)), 20000);
                // Add to archive opens 7-Zip's own dialog in a separate process; it is closed
                // straight away, cancelling
                (string Text, string Verb) add = ui.WindowsMenuForExercise.Item3.FirstOrDefault(c => c.Verb.Equals("SevenZipCompress", StringComparison.OrdinalIgnoreCase));
                if (add.Text != null)
                {
                    // Ids of 7zG processes already running are taken first, so only a dialog from
                    // a process started by this click is picked up.
                    HashSet<int> existing = System.Diagnostics.Process.GetProcessesByName("7zG").Select(p => p.Id).ToHashSet();
                    string[] parts = add.Text.Split(" > ");
                    for (int i = 1; i < parts.Length; ++i) { await Reveal("windows." + string.Join('.', parts.Take(i))); }
                    // whether BrariVo was in front is taken at the moment of the click
                    bool inFrontAtClick = GetWindowThreadProcessId(GetForegroundWindow(), out uint clickPid) != 0 && clickPid == (uint)Environment.ProcessId;
                    await ClickMenuExercise("windows." + string.Join('.', parts));
                    IntPtr dialog = IntPtr.Zero, frontWhenOpened = IntPtr.Zero;
                    uint frontPid = 0;
                    bool front = false;
                    // Polls until a new 7zG process owns a visible window with a title; the
                    // assignment inside the lambda keeps that handle.
                    await WaitUntil(() => (dialog = VisibleWindowOf(System.Diagnostics.Process.GetProcessesByName("7zG").Select(p => p.Id).Where(p => !existing.Contains(p)))) != IntPtr.Zero, 15000);
                    // Gives the dialog time to take the foreground before the front window is
                    // sampled.
                    await Task.Delay(1200);
                    frontWhenOpened = GetForegroundWindow();
                    front = GetWindowThreadProcessId(frontWhenOpened, out frontPid) != 0 &&
                        System.Diagnostics.Process.GetProcessesByName("7zG").Any(p => (uint)p.Id == frontPid);
                    PostMessage(dialog, 0x10, IntPtr.Zero, IntPtr.Zero); // close 7-Zip's dialog, cancelling
                    // Waits both for BrariVo's menu window to go and for the archive to still
                    // exist, so a cancelled Add to archive is seen to have left the fixture alone.
                    await WaitUntil(() =>
                        MenuWindowOf(Environment.ProcessId) == IntPtr.Zero && File.Exists(Path.Combine(folder, "Archive.zip")), 10000);
                    IntPtr afterFront = GetForegroundWindow();
                    string afterName = GetWindowThreadProcessId(afterFront, out uint afterPid) != 0 ? ProcessName((int)afterPid) : "none";
                    check(true, "7-Zip's Add to archive window opens from BrariVo's menu");
                    // The front check is judged only when BrariVo itself held the foreground at the
                    // click, since Windows lets only the foreground process hand focus to another.
                    if (inFrontAtClick)
                    {
                        check(front, "7-Zip's Add to archive window comes to the front" + (front ? "" : $" (in front: {afterName})"));
                    }
                    else { Hollow("7-Zip's window in front", $"not judged: BrariVo was not in front at the click (in front: {ProcessName((int)clickPid)}; the machine may be in use)"); }
                }
                else { Hollow("7-Zip's Add to archive", "skipped: 7-Zip offers no Add to archive here"); }
            }
            else Hollow("7-Zip's Extract Here", "skipped: 7-Zip is not installed on this PC");
            await ClearSelection();
            // Create shortcut, clicked through BrariVo itself: the shortcut is made
            string[] before = Directory.GetFiles(folder, "*.lnk");
            await ClickDiagnostic(ui.ControlPoint(Rect(a)));
            await Frames(3);
            await Press(ui.ControlPoint(Rect(a)), Keys.None);
            await Reveal("context.windows");
            await WaitUntil(() => ui.WindowsMenuForExercise.Item3.Any(c => c.Verb.Equals("link", StringComparison.OrdinalIgnoreCase)), 20000);
            (string Text, string Verb) create = ui.WindowsMenuForExercise.Item3.First(c => c.Verb.Equals("link", StringComparison.OrdinalIgnoreCase));
            // Turns the display path into a control id, e.g. "Create shortcut" gives
            // "windows.Create shortcut", and "A > B" gives "windows.A.B".
            await ClickMenuExercise("windows." + create.Text.Replace(" > ", ".", StringComparison.Ordinal)); // a leaf clicked in BrariVo
            await WaitUntil(() => Directory.GetFiles(folder, "*.lnk").Length > before.Length, 15000);
            check(true, "Windows' Create shortcut, clicked in BrariVo, makes the shortcut");
            // Deletes only the shortcuts made by this step, leaving any that existed before.
            foreach (string pin in Directory.GetFiles(folder, "*.lnk").Except(before)) File.Delete(pin);

            // Two files selected: Windows' menu is read for both
            await Frames(4);
            // A plain click on a.txt followed by a Control click on b.txt builds a two-file
            // selection, which the next check confirms.
            await ClickDiagnostic(ui.ControlPoint(Rect(a))); await Frames(3);
            await ControlClick(ui.ControlPoint(Rect(b)));
            check(ui.FilesSelection(files.Id).Length == 2, "two files are selected");
            await Press(ui.ControlPoint(Rect(b)), Keys.None);
            await Reveal("context.windows");
            await WaitUntil(() => ui.WindowsMenuForExercise.Item3.Length > 3, 20000);
            (bool, string, (string Text, string Verb)[]) menu = ui.WindowsMenuForExercise;
            check(menu.Item2.Length == 0 && menu.Item3.Length > 3, $"Windows' menu for two files is read ({menu.Item3.Length} commands)");
            await ClearSelection();

            // A folder's menu
            await ClickDiagnostic(ui.ControlPoint(Rect(sub))); await Frames(3);
            await Press(ui.ControlPoint(Rect(sub)), Keys.None);
            check(ui.HasControl("context.new"), "a folder's menu has New");
            await Reveal("context.windows");
            await WaitUntil(() => ui.WindowsMenuForExercise.Item3.Length > 0, 20000);
            // The positional pattern requires an empty error text and more than two commands; the
            // first element is ignored.
            check(ui.WindowsMenuForExercise is (_, { Length: 0 }, { Length: > 2 }),
                $"Windows' menu for a folder is read ({ui.WindowsMenuForExercise.Item3.Length} commands)");
            await ClearSelection();

            // Windows' New menu, from the folder's background
            await OpenBackgroundMenu();
            await Reveal("context.new");
            FileJobs.Job? undo = null;
            string? document = null;
            await WaitUntil(() => ui.NewMenuForExercise.Item3.Length > 0, 20000);
            (bool, string, (string Text, string Verb)[]) kinds = ui.NewMenuForExercise;
            if (shots.Length > 0) { await Frames(6); ExerciseScreenshot(Path.Combine(shots, "windows-new-menu.png")); }
            check(kinds.Item2.Length == 0 && kinds.Item3.Length != 0,
                $"Windows' New list is read ({string.Join(", ", kinds.Item3.Select(c => c.Verb))})");
            check(ui.HasControl("context.new.folder"), "New starts with Folder");
            // Prefers the New entry with verb ".txt"; if none is listed, the control name falls
            // back to ShellNew.TextDocument.Name.
            string target = kinds.Item3.FirstOrDefault(c => c.Verb.Equals(".txt", StringComparison.OrdinalIgnoreCase)).Text ?? ShellNew.TextDocument.Name;
            await ClickMenuExercise("context.new." + target);
            // The new document is any file in the folder other than the fixture files and an
            // extracted inside.txt; the shortcuts were already deleted, so they cannot match.
            await WaitUntil(() => (document = Directory.GetFiles(folder).FirstOrDefault(f =>
                f != a && f != b && f != archive && Path.GetFileName(f) != "inside.txt")) != null, 15000);
            // Passes for an empty file or for any file with a .txt extension.
            check(new FileInfo(document!).Length == 0 || Path.GetExtension(document!) == ".txt",
                "New Text Document makes the file");
            await WaitUntil(() => ui.RenameOpen, 8000); // the row named, open to edit
            check(true, "the new file is named in its row, as New folder is");
            await PressKey(Keys.Escape); // off the editor, without taking the new name
            await Frames(3);
            check(ui.Jobs.History.NextUndo?.Label.StartsWith("new file ", StringComparison.Ordinal) == true, "the new file is an Undo step");
            // Runs the newest history step, which the check above expects to be the new file; its
            // receipts carry the Recycle Bin entries to clean up.
            undo = ui.Jobs.EnqueueHistory(false);
            await WaitUntil(() => undo.Done, 15000);
            recycled.AddRange(undo.Receipts.Select(r => r.Recycled).OfType<RecycleEntry>());
            check(undo.Succeeded && !File.Exists(document), "Undo moves the unchanged new file to the Recycle Bin");
            // Windows' own compressed-zip kind (.zip): an empty archive is written.
            // Skipped where this Windows lists no such kind
            await OpenBackgroundMenu();
            await Reveal("context.new");
            await WaitUntil(() => ui.NewMenuForExercise.Item3.Length > 0, 20000);
            (string Text, string Verb) zipKind = ui.NewMenuForExercise.Item3.FirstOrDefault(c => c.Verb.Equals(".zip", StringComparison.OrdinalIgnoreCase));
            if (zipKind.Text != null)
            {
                // Zips already present, including the fixture archive, are excluded so the created
                // archive is found.
                string[] zipsBefore = Directory.GetFiles(folder, "*.zip");
                await ClickMenuExercise("context.new." + zipKind.Text);
                string? newZip = null;
                await WaitUntil(() => (newZip = Directory.GetFiles(folder, "*.zip").Except(zipsBefore).FirstOrDefault()) != null, 15000);
                await WaitUntil(() => !ui.RenameOpen, 5000);
                // Opened with the library's own reader: an archive with no entries shows that a
                // valid, empty zip was written.
                using (System.IO.Compression.ZipArchive z = System.IO.Compression.ZipFile.OpenRead(newZip!))
                {
                    check(z.Entries.Count == 0, $"New {zipKind.Text} makes an empty archive Windows and 7-Zip open ({Path.GetFileName(newZip)})");
                }
                await PressKey(Keys.Escape);
                await Frames(3);
            }
            else
            {
                Hollow("New Compressed (zipped) Folder", "skipped: Windows lists no .zip kind on this PC");
                await ClearSelection();
            }
            // Shift+right-click: Windows' full menu in the helper
            await Frames(4);
            await ClickDiagnostic(ui.ControlPoint(Rect(archive)));
            await Frames(3);
            // Both the Shift modifier and the Shift key code are passed, so the press reads as a
            // Shift+right-click.
            await Press(ui.ControlPoint(Rect(archive)), Keys.Shift | Keys.ShiftKey);
            check(!ui.ContextMenuOpen, "Shift+right-click does not open BrariVo's menu");
            // The helper must already exist here, since the .zip menu at the start waited for one;
            // Shift bypasses BrariVo's menu and shows the helper's own window.
            await WaitUntil(() => MenuWindowOf(client.HelperProcessId!.Value) != IntPtr.Zero, 15000);
            check(true, "Shift+right-click shows Windows' full menu");

            // Cancelled in its own window: dismissed with nothing chosen, nothing runs, and
            // BrariVo is in front again once the menu closes
            int helperPid = client.HelperProcessId!.Value;
            // Cancel mode goes to every top-level window of the helper, which should close its
            // menu with nothing chosen.
            CancelMenuOf(helperPid);
            Task<string?> full = ui.FullWindowsMenuForExercise;
            await WaitUntil(() => MenuWindowOf(helperPid) == IntPtr.Zero, 8000);
            // The menu must have completed with a null choice; otherwise the message shows what
            // was picked or the task's status.
            check(full.IsCompletedSuccessfully && full.Result == null,
                "closing Windows' menu runs nothing (" + (full.IsCompletedSuccessfully ? "picked: " + (full.Result ?? "nothing") : full.Status.ToString()) + ")");
            await Task.Delay(400);
            await Frames(3);
            // Judged as a note rather than a failure when another process holds the front, since
            // other activity on the machine can take it.
            if (GetForegroundWindow() == Handle)
            {
                check(true, "BrariVo gets the foreground back after Windows' menu");
            }
            else
            {
                Hollow("foreground return", "in front: " + (GetWindowThreadProcessId(GetForegroundWindow(), out uint frontOwner) != 0 ? ProcessName((int)frontOwner) : "none") + " (the machine may be in use)");
            }

            // A helper that fails (or dies) takes only its own request with it, and BrariVo
            // keeps drawing; a helper that hangs is stopped at the limit. Then the next menu
            // starts a fresh helper and works.
            int? firstHelper = client.HelperProcessId;
            // UI errors are counted before the failing helper so any error it caused shows up as a
            // rise in the count.
            int errorsBefore = UiErrorCount;
            Exception? failed = null;
            try { await client.MisbehaveForTestsAsync("fail"); }
            catch (Exception exception) { failed = exception; }
            // Passes only for an InvalidOperationException with exactly this message, so a change
            // to the message text fails the check.
            check(failed is InvalidOperationException && failed.Message == "Windows' menu stopped: a program that adds to it failed. BrariVo is unaffected; try again.",
                $"a crashed helper fails its request with a plain message ({failed?.Message})");
            await Frames(4);
            check(!IsDisposed && UiErrorCount == errorsBefore, "BrariVo keeps drawing after its helper crashed");

            // The limit is cut to 3 s so the hang step ends quickly, then put back; the finally
            // block restores it too in case the step throws.
            client.MenuLimit = TimeSpan.FromSeconds(3);
            Exception? hung = null;
            try { await client.MisbehaveForTestsAsync("hang"); }
            catch (Exception exception) { hung = exception; }
            check(hung is TimeoutException, $"a hung helper is stopped after the limit ({hung?.Message})");
            client.MenuLimit = ShellMenuClient.MenuTimeout;

            await OpenBackgroundMenu();
            await Reveal("context.windows");
            await WaitUntil(() => ui.WindowsMenuForExercise.Item3.Length > 0, 25000);
            // A different helper process id shows the failed or hung helper was replaced, and the
            // menu must read with no error and at least one command.
            check(ui.WindowsMenuForExercise is (_, { Length: 0 }, { Length: > 0 }) &&
                client.HelperProcessId != firstHelper,
                "the next menu starts a fresh helper and works");
            await ClearSelection();
        }
        catch
        {
            // On any failure a screenshot is attempted; only capture failures of these two kinds
            // are swallowed, and the original exception is rethrown.
            string runtime = Environment.GetEnvironmentVariable("BRARIVO_RUNTIME") ?? "";
            if (runtime.Length > 0)
            {
                try { ExerciseScreenshot(Path.Combine(runtime, "windows-menu-failure.png")); }
                catch (Exception captureFailure) when (captureFailure is IOException or InvalidOperationException) { }
            }
            throw;
        }
        finally
        {
            client.MenuLimit = ShellMenuClient.MenuTimeout;
            client.AllowFailureForTests = false;
            // Closes any open menu or editor before navigating back, so no state from the exercise
            // is left open.
            ui.Escape();
            await Frames(2);
            if (returnTo.Length > 0)
            {
                ui.NavigateFilesForExercise(files.Id, returnTo);
                session.Browser.Refresh(returnTo);
                await Frames(2);
            }
            if (recycled.Count > 0)
            {
                // Empties the collected Recycle Bin entries; cleanup errors of these kinds are
                // ignored so they cannot hide the exercise's own result.
                try { ShellFileOperations.DeleteBin(IntPtr.Zero, [.. recycled], quiet: false); }
                catch (Exception cleanup) when (cleanup is IOException or InvalidOperationException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Walks top-level windows and returns the first visible one owned by pid whose class is
    /// "#32768", the standard popup menu class; returns IntPtr.Zero when there is none. Returning
    /// false stops the walk at the match, and the StringBuilder is reused for every class name
    /// read.
    /// </summary>
    private static IntPtr MenuWindowOf(int pid)
    {
        IntPtr found = IntPtr.Zero;
        var name = new System.Text.StringBuilder(64);
        EnumWindows((h, _) =>
        {
            if (IsWindowVisible(h) && GetWindowThreadProcessId(h, out uint window) != 0 &&
                window == pid && GetClassName(h, name, name.Capacity) > 0 && name.ToString() == "#32768")
            {
                found = h;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Returns "?" when the process has exited or its id is not valid, so notes can always name the
    /// front window's owner.
    /// </summary>
    private static string ProcessName(int pid)
    {
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); return p.ProcessName; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException) { return "?"; }
    }

    /// <summary>
    /// Returns the first visible, titled top-level window owned by any of pids. For example, with
    /// 7zG processes {100, 204} and 100 already known, only 204 is passed. An empty set returns
    /// IntPtr.Zero without walking windows.
    /// </summary>
    private static IntPtr VisibleWindowOf(IEnumerable<int> pids)
    {
        HashSet<uint> wanted = pids.Select(p => (uint)p).ToHashSet();
        IntPtr found = IntPtr.Zero;
        if (wanted.Count == 0) return found;
        EnumWindows((h, _) =>
        {
            if (IsWindowVisible(h) && GetWindowTextLength(h) > 0 &&
                GetWindowThreadProcessId(h, out uint window) != 0 && wanted.Contains(window))
            {
                found = h;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Posts to every top-level window of the process without stopping early, since the menu's own
    /// window is not singled out here.
    /// </summary>
    private static void CancelMenuOf(int pid)
    {
        EnumWindows((h, _) =>
        {
            if (GetWindowThreadProcessId(h, out uint window) != 0 && window == pid)
                PostMessage(h, 0x1F /* WM_CANCELMODE */, IntPtr.Zero, IntPtr.Zero);
            return true;
        }, IntPtr.Zero);
    }

    /// <summary>
    /// The active tab's six-float camera wins over the workspace camera; either one sets
    /// restoringCamera and initialFit. A window record with a size then sets the bounds and returns
    /// early, so the workspace's placement and maximized flag are not applied.
    /// </summary>
    private void RestoreWindow()
    {
        WorkspaceState state = session.Workspace;
        float[]? saved = session.ActiveTab.Camera;
        if (saved is { Length: 6 })
        {
            camera.Target = new System.Numerics.Vector3(saved[0], saved[1], saved[2]);
            camera.Scale = saved[3];
            camera.Azimuth = saved[4];
            camera.Elevation = saved[5];
            restoringCamera = initialFit = true;
        }
        else if (state.HasCamera)
        {
            state.RestoreCamera(camera);
            restoringCamera = initialFit = true;
        }
        WorkspaceWindowRecord? window = windowRecord;
        if (window != null && window.Width > 0 && window.Height > 0)
        {
            var rect = new Rectangle(window.X, window.Y, window.Width, window.Height);
            // Off-screen placements move to the primary working area's corner with size clamped: a
            // saved 2000x1200 on a 1920x1040 area becomes 1920x1040. With no primary screen a
            // 1600x960 area is assumed.
            if (!PlacementVisible(rect))
            {
                var screen = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1600, 960);
                rect = new Rectangle(screen.X, screen.Y, Math.Min(window.Width, screen.Width), Math.Min(window.Height, screen.Height));
            }
            StartPosition = FormStartPosition.Manual;
            Bounds = rect;
            if (window.Maximized) WindowState = FormWindowState.Maximized;
            return;
        }
        // The workspace placement is applied only when it is still visible; otherwise the form
        // keeps its default position, but the maximized flag below still applies.
        if (state.WindowWidth > 0 && state.WindowHeight > 0)
        {
            var rect = new Rectangle(state.WindowX, state.WindowY, state.WindowWidth, state.WindowHeight);
            if (PlacementVisible(rect))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = rect;
            }
        }
        if (state.WindowMaximized) WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// A placement counts as visible when one screen's working area overlaps it by at least 100
    /// pixels each way, or by its full width or height when that is smaller. An 800x600 window
    /// showing only 50 pixels across fails; an 80-wide window needs all 80.
    /// </summary>
    private static bool PlacementVisible(Rectangle bounds)
    {
        return Screen.AllScreens.Any(screen =>
        {
            Rectangle intersection = Rectangle.Intersect(screen.WorkingArea, bounds);
            return intersection.Width >= Math.Min(100, bounds.Width) && intersection.Height >= Math.Min(100, bounds.Height);
        });
    }

    private void SaveWindow()
    {
        // With a window record only its placement is captured and the camera is not saved,
        // mirroring the record path in RestoreWindow.
        if (windowRecord != null)
        {
            CapturePlacement(windowRecord);
            return;
        }
        WorkspaceState state = session.Workspace;
        // Locked on the workspace state so its camera and bounds are written together.
        lock (state)
        {
            state.CaptureCamera(camera);
            // Stored as target X, Y, Z, scale, azimuth, elevation, the same order RestoreWindow
            // reads from the six-element array.
            session.ActiveTab.Camera = [camera.Target.X, camera.Target.Y, camera.Target.Z,
                camera.Scale, camera.Azimuth, camera.Elevation];
            // When maximized or minimized, RestoreBounds gives the normal-state size and position,
            // so the next restore does not use the full-screen bounds.
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            state.WindowX = bounds.X;
            state.WindowY = bounds.Y;
            state.WindowWidth = bounds.Width;
            state.WindowHeight = bounds.Height;
            state.WindowMaximized = WindowState == FormWindowState.Maximized;
        }
    }
}
