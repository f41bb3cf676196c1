/*
 * Supports scripted exercise runs of the app by polling conditions, reading panel, settings and
 * control state through a window's form, and driving clicks on saved searches and favourites. Most
 * wait helpers re-check a condition on a short delay and throw TimeoutException with a
 * run-specific message once their deadline passes. The check recorders append name, passed and
 * detail records to a caller's list, and most of them throw on the first failure. SheetWalk takes
 * named pictures of the app's layouts: it reads command-line options, chooses or builds the
 * folders it shows, resets settings, and runs async steps under a generation counter so that work
 * from an older shot stops. A watchdog ends the process with an exit code when reports are final
 * or the walk overruns.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BrariVo;

sealed partial class ApplicationHost : ApplicationContext
{
    private void PostMcpRefusal(McpLink.Request request, string reason) =>
        Post(() => NoteMcpRefusal(request, reason));

    private void OnTick(object? sender, EventArgs e) => Tick();

    /// <summary>
    /// Services start first; the optional index starts only when the host is neither isolated nor
    /// using the development layout.
    /// </summary>
    private void StartBackgroundWork()
    {
        StartServices();
        if (!isolated && !Program.DevelopmentLayout) StartOptionalIndex();
    }

    /// <summary>
    /// Polls every 40 ms for up to 15 s. Ready is tested before the deadline, so a condition that
    /// already holds returns without any delay.
    /// </summary>
    internal static async Task WaitForFavouritesAsync(Func<bool> ready)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        while (!ready())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Favourites and visuals did not settle.");
            await Task.Delay(40);
        }
    }

    /// <summary>
    /// Works like the other polling waits but defaults to 8000 ms and adds the caller's description
    /// to the timeout message.
    /// </summary>
    internal static async Task WaitForFilesKeysAsync(Func<bool> ready, string what, int milliseconds = 8000)
    {
        DateTime stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!ready())
        {
            if (DateTime.UtcNow > stop) throw new TimeoutException("Files keys condition timed out: " + what);
            await Task.Delay(30);
        }
    }

    internal static bool IsInFolder(PanelState pane, string folder) =>
        pane.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Steps 0, 1 and 2 count as small items; step 3 and above do not.
    /// </summary>
    internal static bool HasSmallItems(PanelState pane) => pane.ItemViewStep < 3;

    internal static async Task WaitForAsync(Func<bool> ready, string text, int milliseconds = 15000)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!ready())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException(text);
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// A tab qualifies when it has at least one Files panel and every panel is either Files or a
    /// Details panel showing the selection. Because &amp;&amp; binds tighter than ||, the Details
    /// kind and the Selection mode form one alternative. An empty tab fails the Any test.
    /// </summary>
    internal static bool IsFilesOnlyTab(WorkspaceTab tab) =>
        tab.Panels.Any(panel => panel.Kind == PanelKind.Files)
        && tab.Panels.All(panel => panel.Kind == PanelKind.Files
            || panel.Kind == PanelKind.Details && panel.DetailsOf == DetailsMode.Selection);

    /// <summary>
    /// Measures elapsed time with a Stopwatch rather than the wall clock, so a change to the system
    /// clock during the wait does not move its deadline.
    /// </summary>
    internal static async Task WaitTimedAsync(Func<bool> condition, string what, int milliseconds = 15000)
    {
        Stopwatch stop = Stopwatch.StartNew();
        while (!condition())
        {
            if (stop.ElapsedMilliseconds > milliseconds) throw new TimeoutException(what);
            await Task.Delay(35);
        }
    }

    internal static async Task WaitForFolderUseAsync(Func<bool> ready, int milliseconds = 15000)
    {
        DateTime stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!ready())
        {
            if (DateTime.UtcNow > stop) throw new TimeoutException("Folder use condition timed out.");
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// Folder-use helpers act on the first visible Files panel of the active tab.
    /// </summary>
    internal static PanelState FolderUseFiles(WindowEntry w) =>
        WorkspaceLayout.VisibleFiles(w.Form.View.ActiveTab, null)[0];

    internal static UserSettings SettingsOf(WindowEntry w) => w.Form.View.Settings;

    internal static FolderUseEntry FolderUseOf(WindowEntry w, string folder) =>
        SettingsOf(w).FolderUse.Find(entry => entry.Folder.Equals(folder, StringComparison.OrdinalIgnoreCase));

    internal static float? WarmthOf(WindowEntry w, string folder) =>
        w.Form.Interface.FolderUseWarmth(FolderUseFiles(w).Id, folder);

    /// <summary>
    /// Control names are built as "files.use." + panel id + "." + folder. For example, panel p1 and
    /// folder C:\A give files.use.p1.C:\A.
    /// </summary>
    internal static bool HasUseMark(WindowEntry w, string folder) =>
        w.Form.Interface.HasControl("files.use." + FolderUseFiles(w).Id + "." + folder);

    internal static bool HasVisitedMark(WindowEntry w, string folder) =>
        w.Form.Interface.HasControl("files.visited." + FolderUseFiles(w).Id + "." + folder);

    /// <summary>
    /// Navigates the pane and waits up to 8 s until its folder matches, ignoring case, and it shows
    /// at least one file. A further 250 ms then passes before returning.
    /// </summary>
    internal static async Task OpenFolderUseAsync(WindowEntry w, string folder)
    {
        w.Form.NavigateFilesForExercise(FolderUseFiles(w).Id, folder);
        await WaitForFolderUseAsync(() =>
            FolderUseFiles(w).Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)
            && w.Form.FilesShownForExercise(FolderUseFiles(w).Id).Length != 0, 8000);
        await Task.Delay(250);
    }

    /// <summary>
    /// After opening, this also waits until the pane has no folder-use work waiting, then pauses
    /// 150 ms.
    /// </summary>
    internal static async Task VisitFolderUseAsync(WindowEntry w, string folder)
    {
        await OpenFolderUseAsync(w, folder);
        await WaitForFolderUseAsync(() => w.Form.Interface.FolderUseWaiting(FolderUseFiles(w).Id).Length == 0, 8000);
        await Task.Delay(150);
    }

    /// <summary>
    /// Scores are rounded to two decimals for the report; for example, 1.2371 becomes 1.24.
    /// </summary>
    internal static object FolderUseRows(WindowEntry w) =>
        SettingsOf(w).FolderUse.Select(entry => new { entry.Folder, entry.Opens, Score = Math.Round(entry.Score, 2) });

    /// <summary>
    /// Records the check first and then throws on failure, so the first failed check ends the run.
    /// Because passed is a ref parameter, it is set to false before the throw and the caller sees
    /// that value.
    /// </summary>
    private static void FolderUseCheck(bool value, string text, object? detail, List<object> checks, ref bool passed)
    {
        checks.Add(new { name = text, passed = value, detail });
        if (!value) { passed = false; throw new InvalidOperationException(text); }
    }

    internal static async Task WaitForFolderViewAsync(Func<bool> ready, int milliseconds = 15000)
    {
        DateTime stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!ready())
        {
            if (DateTime.UtcNow > stop) throw new TimeoutException("Folder view condition timed out.");
            await Task.Delay(30);
        }
    }

    internal static PanelState FolderViewFiles(WindowEntry w) =>
        WorkspaceLayout.VisibleFiles(w.Form.View.ActiveTab, null)[0];

    internal static async Task OpenFolderViewAsync(WindowEntry w, string folder)
    {
        w.Form.NavigateFilesForExercise(FolderViewFiles(w).Id, folder);
        await WaitForFolderViewAsync(() =>
            FolderViewFiles(w).Folder.Equals(folder, StringComparison.OrdinalIgnoreCase)
            && w.Form.FilesShownForExercise(FolderViewFiles(w).Id).Length != 0, 8000);
        await Task.Delay(250);
    }

    internal static object FolderViewState(WindowEntry w)
    {
        PanelState pane = FolderViewFiles(w);
        return new { pane.ItemViewStep, pane.SortColumn, pane.SortDescending, pane.Folder };
    }

    internal static async Task WaitBrieflyAsync(Func<bool> condition, string description, int seconds = 3)
    {
        DateTime stop = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > stop) throw new TimeoutException(description);
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Calls HotkeyKey with false and then true for the same key. Only the low byte of the Keys
    /// value is passed, so any modifier flags in the high bits are dropped.
    /// </summary>
    internal static void TapKey(Keys key)
    {
        HotkeyKey((byte)key, false);
        HotkeyKey((byte)key, true);
    }

    internal static async Task WaitForWindowsAsync(Func<bool> ready, int milliseconds = 15000)
    {
        DateTime stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!ready())
        {
            if (DateTime.UtcNow > stop) throw new TimeoutException("Multiwindow condition timed out.");
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// Two windows count as drawn only when each has rendered more than three exercise frames.
    /// </summary>
    private bool TwoWindowsDrawn() =>
        windows.Count == 2 && windows.All(w => w.Form.ExerciseFrames > 3);

    private bool OneWindowDrawn() =>
        windows.Count == 1 && windows[0].Form.ExerciseFrames > 2;

    /// <summary>
    /// The last window in the list is treated as the newly opened one.
    /// </summary>
    private bool NewWindowDrawn() =>
        windows.Count == 2 && windows.Last().Form.ExerciseFrames > 2;

    internal static async Task WaitForRecycleAsync(Func<bool> ready, string label, int milliseconds = 30000)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!ready())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Recycle Files: " + label);
            await Task.Delay(40);
        }
    }

    internal static async Task ClickControlAsync(MainForm at, string control, MouseButtons button = MouseButtons.Left) =>
        await at.ClickSavedSearchControl(control, button);

    /// <summary>
    /// Clears the pane's Files filter and navigates to the parent favourite before clicking the row
    /// control files.fav.row.&lt;panel&gt;.&lt;entry&gt;. Setting middle clicks with the middle
    /// button.
    /// </summary>
    internal static async Task ClickFavouriteRowAsync(MainForm target, PanelState at, string parent, string entry, bool middle = false)
    {
        target.Interface.SetFilesFilter(at.Id, "", false);
        target.Interface.NavigateFavouriteForExercise(at.Id, parent);
        await ClickControlAsync(target, "files.fav.row." + at.Id + "." + entry, middle ? MouseButtons.Middle : MouseButtons.Left);
    }

    internal static async Task WaitForSavedSearchesAsync(Func<bool> condition, string label, int milliseconds = 45000)
    {
        DateTime stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > stop) throw new TimeoutException("Saved searches: " + label);
            await Task.Delay(40);
        }
    }

    internal static async Task ClickSavedSearchAsync(MainForm target, string control) =>
        await target.ClickSavedSearchControl(control, MouseButtons.Left);

    /// <summary>
    /// The action is a control-name prefix joined to the panel id. Both that control and the pane's
    /// "more" control are refreshed first. If the action is not present but "more" is, "more" is
    /// clicked to reveal the action, and then the action is clicked.
    /// </summary>
    internal static async Task RunSearchActionAsync(MainForm target, string panelId, string action)
    {
        await target.RefreshSavedSearchControls(new[] { action + panelId, "search.more." + panelId });
        if (!target.Interface.HasControl(action + panelId) && target.Interface.HasControl("search.more." + panelId))
            await ClickSavedSearchAsync(target, "search.more." + panelId);
        await ClickSavedSearchAsync(target, action + panelId);
    }

    /// <summary>
    /// Brings the form forward and navigates to the parent, then waits up to 45 s for the row
    /// control to appear and clicks it. It finishes once the pane's location is a query whose
    /// favourite id equals the entry.
    /// </summary>
    internal static async Task OpenFavouriteAsync(MainForm target, PanelState at, string parent, string entry)
    {
        target.BringForward(false);
        target.Interface.NavigateFavouriteForExercise(at.Id, parent);
        await target.RefreshSavedSearchControls(new[] { "files.fav.row." + at.Id + "." + entry });
        await WaitForSavedSearchesAsync(() => target.Interface.HasControl("files.fav.row." + at.Id + "." + entry), "favourite row appears");
        await ClickSavedSearchAsync(target, "files.fav.row." + at.Id + "." + entry);
        await WaitForSavedSearchesAsync(() => at.FilesLocation.IsQuery && at.FilesLocation.FavouriteId == entry, "favourite opens in its Files pane");
    }

    internal static async Task WaitForRarProjectAsync(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("RAR project workflow did not settle.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Unlike the other recorders, this one has no passed flag. A failure is reported only by the
    /// thrown exception.
    /// </summary>
    private static void RarProjectCheck(bool value, string text, List<object> checks)
    {
        checks.Add(new { name = text, passed = value });
        if (!value) throw new InvalidOperationException(text);
    }

    /// <summary>
    /// Here the deadline is compared with &gt;=, so a condition still false exactly at the deadline
    /// times out.
    /// </summary>
    internal static async Task WaitAsync(Func<bool> condition, string message, int seconds = 15)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("Search trust: " + message);
            await Task.Delay(40);
        }
    }

    internal static async Task WaitDelayedAsync(Func<bool> ready, string text, int seconds = 20)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!ready())
        {
            if (DateTime.UtcNow >= deadline) throw new TimeoutException(text);
            await Task.Delay(20);
        }
    }

    private static void SearchTrustCheck(
        bool value,
        string text,
        object? detail,
        List<object> checks,
        ref bool passed)
    {
        checks.Add(new { name = text, passed = value, detail });
        if (!value) { passed = false; throw new InvalidOperationException(text); }
    }

    /// <summary>
    /// Records a soft check without throwing. Because passed &amp;= value is used, one false leaves
    /// passed false for the rest of the run.
    /// </summary>
    private static void SearchTrustNote(bool value, string text, object? detail, List<object> checks, ref bool passed)
    {
        checks.Add(new { name = text, passed = value, detail });
        passed &= value;
    }

    /// <summary>
    /// Overload resolution separates this from the other WaitAsync by its parameters. A call with
    /// only a condition, or a condition and an int, lands here and uses the tab-restore message.
    /// </summary>
    internal static async Task WaitAsync(Func<bool> ready, int milliseconds = 15000)
    {
        DateTime until = DateTime.UtcNow + TimeSpan.FromMilliseconds(milliseconds);
        while (!ready())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Tab restore condition timed out.");
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// Ids are sorted ordinally, so comparing two windows' workspace id lists does not depend on
    /// their stored order.
    /// </summary>
    internal static string[] WindowIds(WindowEntry entry) =>
        [.. entry.Form.View.Settings.Workspaces.Select(tab => tab.Id).Order(StringComparer.Ordinal)];

    internal static string[] Ids(IEnumerable<string> ids) => [.. ids.Order(StringComparer.Ordinal)];

    internal static int VisibleFilesCount(WorkspaceTab tab) =>
        tab.Panels.Count(panel => panel.Kind == PanelKind.Files);

    /// <summary>
    /// Holds one window's form together with its stored record and settings. LastFocus is the only
    /// field that can change after construction.
    /// </summary>
    internal sealed class WindowEntry
    {
        internal readonly MainForm Form;
        internal readonly WorkspaceWindowRecord Record;
        internal readonly UserSettings Settings;
        internal long LastFocus;
        public WindowEntry(MainForm form, WorkspaceWindowRecord record, UserSettings settings) =>
            (Form, Record, Settings) = (form, record, settings);
    }

    /// <summary>One named picture the walk takes.</summary>
    sealed class SheetShot
    {
        public required string Id;
        public required string Group;
        public required string Title;
        /// <summary>Drives the app into the state the shot shows.</summary>
        public Func<Task>? Setup;
        /// <summary>True once the screen shows what the shot draws.</summary>
        public Func<bool>? Ready;
        /// <summary>Runs just before the picture is taken.</summary>
        public Func<Task>? Adjust;
        /// <summary>Runs after the picture is taken.</summary>
        public Func<Task>? Cleanup;
        /// <summary>
        /// Position of the shot in the walk's ordering.
        /// </summary>
        public int Order;
        /// <summary>Name of the file written for it.</summary>
        public string File = "";
        /// <summary>What the shot's setup found.</summary>
        public string Note = "";
        /// <summary>Why there is no picture; null when the shot is taken.</summary>
        public string? NotImplemented { get; set; }
        /// <summary>How long the walk waits for the shot to become ready.</summary>
        public int ReadyMs = 6000;
        /// <summary>How long the picture settles once the setup is done.</summary>
        public int SettleMs = 300;
        /// <summary>
        /// These flags are volatile because the shot's async steps and the watchdog's report path
        /// can read them from different threads.
        /// </summary>
        public volatile bool Captured;
        public volatile bool IsReady;
        public volatile bool Reached;
        public volatile bool Finished;
    }

    /// <summary>
    /// A walk over the app's layouts that takes named 1600x1000-pixel pictures. The sheet is the
    /// --sheet-folder given on the command line or a fixture the walk itself builds beside the
    /// runtime folder; a second fixture copy under browse\Work gives the browsing layouts
    /// something to browse instead of the --sheet-folder, which they would show unexplored.
    /// </summary>
    sealed partial class SheetWalk
    {
        private readonly ApplicationHost host;
        private const int Width = 1600;
        private const int Height = 1000;
        private const int ShotLimitMs = 60000;
        private readonly List<SheetShot> shots = [];
        private readonly List<string> notes = [];
        private readonly List<string> stirFiles = [];
        /// <summary>
        /// Guards fatal and shots; Passed and the watchdog read them under this lock.
        /// </summary>
        private readonly object gate = new();
        private readonly Stopwatch shotsClock = new();
        private readonly DateTime started = DateTime.UtcNow;
        private DateTime? finished;
        private WindowEntry entry = null!;
        private WorkspaceTab shown = null!;
        private string sheet = "";
        private string fixtureWork = "";
        private string browse = "";
        private string baseId = "";
        private string imageSize = "";
        private string windowText = "";
        private string clientText = "";
        private string fatal = "";
        private string[] requestedGroups = [];
        private bool groupsGiven;
        private bool ownFixture;
        private bool reportsFinal;
        private float dpiScale = 1f;
        private System.Threading.Timer? watchdog;
        /// <summary>
        /// Each new shot moves generation forward. shotGeneration flows with the async context that
        /// started a shot, so that context can tell whether it is still current.
        /// </summary>
        private int generation;
        private readonly AsyncLocal<int> shotGeneration = new();
        private string? picked;
        private const uint FsctlSetSparse = 0x000900C4;

        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize, nint output, int outputSize, out int returned, nint overlapped);

        public SheetWalk(ApplicationHost host) => this.host = host;

        /// <summary>
        /// Returns false once the walk has moved past the generation that the current async flow
        /// was started under. Pollers use this to stop early.
        /// </summary>
        private bool Live => shotGeneration.Value == generation;
        private string Runtime => host.runtime;
        private MainForm Form => entry.Form;
        private SessionController S => entry.Form.View;
        private CompactUi Ui => entry.Form.Interface;
        /// <summary>
        /// Id of the first panel in the shown tab.
        /// </summary>
        private string P0 => shown.Panels[0].Id;

        /// <summary>
        /// Returns the argument after the first occurrence of name. It returns null when the flag
        /// is absent, is the last argument, or is followed by another -- option. For example,
        /// "--sheet-folder --x" yields null.
        /// </summary>
        private string? Option(string name)
        {
            int at = Array.IndexOf(host.arguments, name);
            if (at < 0 || at + 1 >= host.arguments.Length || host.arguments[at + 1].StartsWith("--", StringComparison.Ordinal))
                return null;
            return host.arguments[at + 1];
        }

        /// <summary>
        /// A walk passes only with no fatal message, at least one shot, and every shot either
        /// captured or marked as not implemented.
        /// </summary>
        private bool Passed
        {
            get
            {
                lock (gate)
                    return fatal.Length == 0 && shots.Count > 0 && shots.All(shot => shot.NotImplemented != null || shot.Captured);
            }
        }

        /// <summary>
        /// Exit codes are 0 when finished reports pass, 1 when they fail, and 4 when the watchdog
        /// ends an unfinished walk. Any earlier fatal message is kept. Failures while writing
        /// reports are swallowed so the process still exits.
        /// </summary>
        private void Watchdog()
        {
            if (reportsFinal) Environment.Exit(Passed ? 0 : 1);
            try
            {
                lock (gate)
                    fatal = fatal.Length > 0 ? fatal : "the walk did not finish in time; ended by the watchdog";
                finished = DateTime.UtcNow;
                WriteReports();
            }
            catch (Exception) { }
            Environment.Exit(4);
        }

        /// <summary>
        /// Splits on commas, trims the parts, drops empty ones, lowercases them and removes
        /// duplicates. For example, "Maps, files,,maps" becomes maps and files. groupsGiven is set
        /// even if nothing survives.
        /// </summary>
        private void ParseGroups()
        {
            string? given = Option("--sheet-groups");
            if (given == null) return;
            groupsGiven = true;
            requestedGroups = [.. given.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(group => group.ToLowerInvariant()).Distinct()];
        }

        private void ChooseFolders()
        {
            // The fixture sits beside the runtime folder and is named "fixture-" plus that
            // folder's name. For example, runtime C:\run\rt gives C:\run\fixture-rt, with its
            // sheet in C:\run\fixture-rt\Work.
            string fixture = Paths.Normalize(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Runtime))!, "fixture-" + Path.GetFileName(Runtime)));
            fixtureWork = Paths.Normalize(Path.Combine(fixture, "Work"));
            string browseWork = Paths.Normalize(Path.Combine(fixture, "browse", "Work"));
            string? given = Option("--sheet-folder");
            if (given != null)
            {
                try
                {
                    string folder = Paths.Normalize(given);
                    if (Directory.Exists(folder))
                    {
                        sheet = folder;
                        AddNote("maps, Composition, Sizes and Files show the --sheet-folder given (read only)");
                    }
                    else AddNote("--sheet-folder does not exist; the walk's own fixture is used instead");
                }
                catch (Exception exception) when (exception is ArgumentException or NotSupportedException or IOException)
                {
                    AddNote("--sheet-folder is not a usable path; the walk's own fixture is used instead");
                }
            }
            // Reached when no folder was given, when the given folder does not exist, or when its
            // path was rejected. Only in these cases is the fixture built, with a separate browse
            // copy.
            if (sheet.Length == 0)
            {
                ownFixture = true;
                sheet = fixtureWork;
                browse = browseWork;
                BuildFixture(fixture);
                AddNote("maps, Composition, Sizes and Files show the walk's own fixture beside the runtime folder");
                AddNote("the browsing layouts (nested, bands, TreeV) show the fixture's identical copy under browse\\Work");
                return;
            }
            // With a given folder, browsing uses the same folder as the sheet.
            browse = sheet;
            AddNote("the browsing layouts share the --sheet-folder with the walk's Disk map, so they show its folders unexplored (the app's bug, see map-treev-switched)");
        }

        private void PrepareSettings()
        {
            // Update checks, statistics and the workspace shortcut are turned off. ApplyShortcut
            // runs after the shortcut flag is cleared so that the change takes effect.
            host.Settings.CheckForUpdates = false;
            host.Settings.UsageStatistics = false;
            host.Settings.FirstRunVersion = 5;
            host.Settings.WorkspaceShortcutEnabled = false;
            host.ApplyShortcut();
            // Stored windows and workspaces are cleared so the walk starts from an empty layout.
            host.Settings.Windows.Clear();
            host.Settings.Workspaces.Clear();
        }

        /// <summary>
        /// Unlike the static waits, this returns false instead of throwing. An exception from ready
        /// counts as not ready, and the wait also ends early when the calling flow is no longer
        /// Live.
        /// </summary>
        private async Task<bool> UntilAsync(Func<bool> ready, int milliseconds)
        {
            DateTime stop = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (true)
            {
                bool done;
                try { done = ready(); }
                catch (Exception) { done = false; }
                if (done) return true;
                if (!Live || DateTime.UtcNow > stop) return false;
                await Task.Delay(40);
            }
        }

        /// <summary>
        /// The target is fixed from the current frame count. For example, 10 frames and count 3
        /// wait for at least 13 within 4 s. The form is kept active on every poll so that frames
        /// keep coming.
        /// </summary>
        private async Task<bool> FramesAsync(int count, int milliseconds = 4000)
        {
            Form.ExerciseKeepActive();
            long target = Form.ExerciseFrames + count;
            return await UntilAsync(() =>
            {
                Form.ExerciseKeepActive();
                return Form.ExerciseFrames >= target;
            }, milliseconds);
        }
    }
}
