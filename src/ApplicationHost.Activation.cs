/*
 * Routes requests that reach the running instance from outside to the UI thread, and holds a
 * self-exercise that drives a real Windows file-conflict question through closing and Exit.
 * AnswerActivationAsync posts each request to AcceptActivation, which validates it and then starts
 * Exit, queues a folder request or opens the main window. DrainFolderActivations handles at most
 * the head of folderActivations per call and removes it only once it has opened, failed with a
 * report, or cannot be placed. When a new window is created for a request, freshExternalTarget
 * carries that window's target to a later drain, which opens the folder once the window is ready.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Windows.Forms;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    /// <summary>Checks a window against the hidden dialog owner while file work is running.</summary>
    bool IsOwnedFileWorkDialog(nint window) =>
        FileWorkWindows.IsFileWork(window, dialogOwnerHandle, Jobs.Pending.Any(j => j.Started && !j.Done));
    /// <summary>
    /// Walks the owner chain for at most 16 steps and returns the 1-based step at which the hidden
    /// dialog owner appears, or 0. For example, a window owned by X, which is owned by the dialog
    /// owner, gives 2. The seen set ends the walk on a cycle, and a zero owner ends it too.
    /// </summary>
    int FileWorkOwnerDepth(nint window)
    {
        const uint GW_OWNER = 4;
        var seen = new HashSet<nint>();
        for (int depth = 1; depth <= 16 && window != 0 && seen.Add(window); ++depth)
        {
            window = FileWorkGetWindow(window, GW_OWNER);
            if (window == dialogOwnerHandle) return depth;
        }
        return 0;
    }

    /// <summary>
    /// Copies a file onto an existing file of the same name so that Windows asks about the
    /// conflict. The exercise then checks that the question survives closing its workspace, that
    /// Exit waits for it, and that the tray can bring it forward. Finally it cancels the question
    /// with WM_CLOSE, and each result is appended to checks.
    /// </summary>
    internal async Task ExerciseFileConflictAsync(string sourceId, string fixture, List<object> checks)
    {
        const uint WM_CLOSE = 0x0010;
        string source = Path.Combine(fixture, "Conflict", "From"), to = Path.Combine(fixture, "Conflict", "To");
        Directory.CreateDirectory(source); Directory.CreateDirectory(to);
        source = Path.Combine(source, "owned-conflict.txt");
        string destination = Path.Combine(to, "owned-conflict.txt");
        File.WriteAllText(source, "A different owned source, copied only to exercise the Windows name-conflict question.");
        File.WriteAllText(destination, "The owned destination must remain unchanged after cancellation.");
        // The ids of windows that already exist are recorded first, so the one window
        // OpenWorkspace adds can be told apart; SingleOrDefault throws if more than one is new.
        var prior = windows.Select(w => w.Record.Id).ToHashSet(StringComparer.Ordinal);
        OpenWorkspace(sourceId);
        var origin = windows.SingleOrDefault(w => !prior.Contains(w.Record.Id))
            ?? throw new InvalidOperationException("The owned conflict exercise could not open its temporary workspace.");
        FileJobs.Job? job = null; nint conflict = 0;
        Task ExerciseWaitAsync(Func<bool> ready, string text) => WaitForAsync(ready, text);
        try
        {
            await ExerciseWaitAsync(() => origin.Form.ActivationReady, "The owned conflict workspace did not open.");
            origin.Form.BringForward();
            job = Jobs.Enqueue(FileJobs.Kind.Copy, [source], to, origin.Record.Id)
                ?? throw new InvalidOperationException("The owned conflict job was refused.");
            // The assignment inside the condition keeps the handle of the dialog that satisfied
            // the wait; more than one owned dialog makes SingleOrDefault throw.
            await ExerciseWaitAsync(() => (conflict = OwnedFileWorkDialogs().SingleOrDefault()) != 0,
                "Windows did not show an owned file-conflict question.");
            await Task.Delay(250);
            checks.Add(Diagnostics.Check(!job.Done && IsOwnedFileWorkDialog(conflict),
                "a real Windows conflict question belongs to this application's active file work"));
            origin.Form.Close();
            await Task.Delay(180);
            checks.Add(Diagnostics.Check(origin.Form.IsDisposed && !job.Done && IsOwnedFileWorkDialog(conflict),
                "closing the origin preserves its real Windows conflict question"));
            bool waiting = false, reachable = false, cancelled = false;
            // The three flags are captured by the closure, so the check sees the values assigned
            // further down, not the false they hold now.
            exerciseExitAssertions = delegate
            {
                checks.Add(Diagnostics.Check(waiting && reachable && cancelled
                    && File.ReadAllText(destination) == "The owned destination must remain unchanged after cancellation.",
                    "Exit finishes only after the owned conflict is answered and leaves its destination unchanged"));
            };
            // Exit is started but not awaited here, so the exercise can observe it still pending
            // while the question is unanswered.
            Task exit = ExitAsync(false, false, false);
            await Task.Delay(150);
            waiting = !exit.IsCompleted && !job.Done && IsOwnedFileWorkDialog(conflict);
            checks.Add(Diagnostics.Check(waiting, "application Exit waits while the real Windows conflict question is unanswered"));
            // A topmost window first takes the foreground, so the later foreground check proves
            // that ShowFileWork brought the question forward rather than finding it already in
            // front.
            using (var cover = new Form { Text = "BrariVo file-work foreground fixture", Size = new Size(360, 130),
                StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false, TopMost = true })
            {
                cover.Show();
                cover.Activate();
                await Task.Delay(150);
                bool focused = await FocusHotkeyFixtureAsync(cover.Handle, Environment.ProcessId);
                checks.Add(Diagnostics.Check(focused, "the conflict reachability check first moves foreground to another owned window"));
                // TopMost is cleared so the cover cannot stay above the dialog that ShowFileWork
                // raises.
                cover.TopMost = false;
                ShowFileWork();
                await Task.Delay(150);
                reachable = IsOwnedFileWorkDialog(FileWorkForeground());
                checks.Add(Diagnostics.Check(reachable, "file work remains reachable from the tray after its workspace closes and during Exit"));
            }
            // Short-circuiting posts WM_CLOSE only to a handle that is still verified as owned
            // file work; closing the question cancels the copy, which is why the destination text
            // must stay unchanged.
            cancelled = IsOwnedFileWorkDialog(conflict) && FileWorkPost(conflict, WM_CLOSE, 0, 0);
            checks.Add(Diagnostics.Check(cancelled, "the exercise cancels only its verified owned conflict dialog"));
            await exit;
        }
        finally
        {
            // When the exercise stops early with the copy still running, every owned file-work
            // dialog is closed and the job is awaited, so no copy outlives the exercise.
            if (job is not null && !job.Done)
            {
                foreach (nint window in OwnedFileWorkDialogs())
                    FileWorkPost(window, WM_CLOSE, 0, 0);
                await ExerciseWaitAsync(() => job.Done, "The owned conflict job could not be cancelled during cleanup.");
            }
            if (!dialogOwner.IsDisposed) dialogOwner.Hide();
            if (!origin.Form.IsDisposed) origin.Form.Close();
        }
    }

    /// <summary>One named result of an exercise check, for its report.</summary>
    private static class Diagnostics
    {
        /// <summary>
        /// An anonymous object with name and passed, so the report records each check under its
        /// text.
        /// </summary>
        internal static object Check(bool passed, string name) => new { name, passed };
    }

    nint[] OwnedFileWorkDialogs() =>
        FileWorkWindows.Find(dialogOwnerHandle, Jobs.Pending.Any(j => j.Started && !j.Done));

    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller from running inline inside
    /// TrySetResult on the UI thread. Cancellation answers Busy; whichever TrySetResult comes first
    /// wins, and the later one is ignored. The posted callback checks the token again so that a
    /// request which was already answered Busy is not acted on.
    /// </summary>
    async Task<ActivationReply> AnswerActivationAsync(ApplicationRequest request, CancellationToken token)
    {
        var answer = new TaskCompletionSource<ActivationReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = token.Register(delegate { answer.TrySetResult(ActivationReply.Busy); });
        Post(() =>
        {
            if (token.IsCancellationRequested) return;
            answer.TrySetResult(AcceptActivation(request));
        });
        return await answer.Task.ConfigureAwait(false);
    }

    internal ActivationReply AcceptActivation(ApplicationRequest request)
    {
        // Validate may replace the request with its validated form. Because it runs before the
        // exiting check, a malformed request is refused even while closing.
        if (!request.Validate(out request, out string refusal))
            return ActivationReply.Refused(refusal);
        if (exiting) return new ActivationReply("busy", "BrariVo is finishing file work and closing. Try again after it closes.");
        if (request.IsExit)
        {
            // Exit is posted rather than run here, so the caller receives Ok before shutdown
            // begins.
            Post(delegate { _ = ExitAsync(false, false, true); });
            return ActivationReply.Ok;
        }
        if (request.IsFolder)
        {
            // The queue's own reply is returned, and draining is scheduled only when the request
            // was accepted.
            var folderReply = folderActivations.Add(request);
            if (folderReply.Accepted) Post(DrainFolderActivations);
            return folderReply;
        }
        // Any intent other than open or find is answered Ok with no action.
        if (request.Intent is "open" or "find") Post(() => OpenMain(request.Intent == "find"));
        return ActivationReply.Ok;
    }

    /// <summary>Before the first external window opens, keeps copies of the saved windows for later
    /// restoration.</summary>
    void PreserveExternalStartupWindows()
    {
        // Runs at most once, and only while no window is open. Saved window records not already
        // deferred are copied, so an external window opened first does not take the place of the
        // saved layout.
        if (importedExternalWindows || windows.Count > 0) return;
        importedExternalWindows = true;
        foreach (var record in Settings.Windows)
            if (!deferredWindows.Any(w => w.Id == record.Id))
            {
                deferredWindows.Add(record.Copy());
            }
    }

    void DrainFolderActivations()
    {
        // The drainingFolders flag blocks re-entry during the try block below; a request that is
        // left queued waits for a later call.
        if (drainingFolders || exiting || !folderActivations.TryPeek(out var request)) return;
        drainingFolders = true;
        try
        {
            if (windows.Count == 0)
            {
                PreserveExternalStartupWindows();
                SuppressFirstRunMapping = true;
                // When creation fails, CreateExternalFiles has already reported the failure, so
                // the request is dropped. On success the request stays queued and is handled
                // through freshExternalTarget.
                if (!CreateExternalFiles(request)) { folderActivations.Remove(); return; }
            }
            // While first-run consent is pending, the request stays queued.
            if (Settings.FirstRunVersion < 5) { FocusPendingConsent(); return; }
            if (freshExternalTarget is { } fresh)
            {
                var created = windows.FirstOrDefault(w => w.Record.Id == fresh.WindowId);
                if (created is not null)
                {
                    // A fresh window that is not ready yet leaves the request queued for the next
                    // drain. If opening in it fails, the target is cleared and ordinary routing is
                    // tried.
                    if (!created.Form.ActivationReady) return;
                    if (created.Form.OpenExternalFolder(fresh.WorkspaceId, fresh.PanelId, request, createNewIfBusy: false,
                        operationDisplaced: true))
                    { freshExternalTarget = null; folderActivations.Remove(); return; }
                    freshExternalTarget = null;
                }
            }
            var route = FolderActivationRouting.Find(windows.Select(w => new FolderRouteWindow(w.Record.Id, w.Settings.Workspaces,
                w.Settings.ActiveWorkspace, w.Form.Interface.FocusedFilesPanel, w.LastFocus)).ToArray(), request.Path);
            // With no route, a new window is created; on success the request stays queued for that
            // window.
            if (route is null) { if (!CreateExternalFiles(request)) folderActivations.Remove(); return; }
            var target = windows.FirstOrDefault(w => w.Record.Id == route.WindowId);
            if (target is null || !target.Form.ActivationReady) return;
            // A route to a panel that does not exist yet lets the form create one if the target is
            // busy.
            if (!target.Form.OpenExternalFolder(route.WorkspaceId, route.PanelId, request,
                createNewIfBusy: !route.Existing, operationDisplaced: false))
                FolderOpenFailure(request, "The destination changed before the folder could open. Try again.");
            // The request is removed whether it opened or its failure was reported.
            folderActivations.Remove();
        }
        finally { drainingFolders = false; }
    }

    /// <summary>
    /// Tries, in order, a deferred saved window that shows the path, a saved workspace that is not
    /// already hosted, and a new Files workspace. It returns true only when a window was created,
    /// and every false result is reported through FolderOpenFailure.
    /// </summary>
    bool CreateExternalFiles(ApplicationRequest request)
    {
        var savedWindow = deferredWindows.FirstOrDefault(w => w.Workspaces.Any(t => t.Panels.Any(p => PathOrder.Equal(
            FilesNavigation.LocationPath(p) ?? p.FilesPath, request.Path))));
        if (savedWindow is not null)
        {
            // Do not mutate a same-process restore/Later reservation: its identity set and queued
            // persisted window remain authoritative until that window is actually created or removed.
            var copy = savedWindow.Copy();
            // Clamp keeps an out-of-range ActiveWorkspace in bounds, so 5 with three workspaces
            // becomes 2. If that workspace does not show the path, the first workspace that does
            // becomes active; one exists because savedWindow matched.
            if (!copy.Workspaces[Math.Clamp(copy.ActiveWorkspace, 0, copy.Workspaces.Count - 1)].Panels.Any(p => PathOrder.Equal(
                FilesNavigation.LocationPath(p) ?? p.FilesPath, request.Path)))
                copy.ActiveWorkspace = copy.Workspaces.FindIndex(t => t.Panels.Any(p => PathOrder.Equal(FilesNavigation.LocationPath(p) ?? p.FilesPath, request.Path)));
            var restored = CreateWindow(copy); if (restored is not null) { restored.BringForward(); return true; }
            FolderOpenFailure(request, "The saved Files window cannot open within the current workspace limits."); return false;
        }
        var hosted = windows.SelectMany(w => w.Record.Workspaces.Select(w.Record.SourceOf))
            .Concat(deferredWindows.SelectMany(w => w.Workspaces.Select(w.SourceOf))).ToHashSet(StringComparer.Ordinal);
        // A saved workspace qualifies only if one of its panels shows the path and none of its
        // panel paths are in the hosted set.
        var saved = Settings.Workspaces.FirstOrDefault(t => t.Panels.Any(p => PathOrder.Equal(FilesNavigation.LocationPath(p) ?? p.FilesPath, request.Path))
            && !t.Panels.Any(p => hosted.Contains(FilesNavigation.LocationPath(p) ?? p.FilesPath ?? "")));
        // The first limit reached wins, counting open and deferred windows together. Seven open
        // plus one deferred gives eight and the window message. Without the Tabs feature, any one
        // open workspace blocks another.
        string? quotaFailure = windows.Count + deferredWindows.Count >= 8
            ? "Eight windows are open or saved for restoration. Close or restore one first."
            : windows.Sum(w => w.Record.Workspaces.Count) + deferredWindows.Sum(w => w.Workspaces.Count) >= 12 ? "Twelve workspaces are open or saved for restoration. Close or restore one first."
            : !License.Allows(ProFeature.Tabs) && windows.Sum(w => w.Record.Workspaces.Count) >= 1 ? "Another workspace requires BrariVo Pro. Your open workspace has been kept unchanged." : null;
        if (quotaFailure is not null) { FolderOpenFailure(request, quotaFailure); return false; }
        if (saved is not null)
        {
            var restored = CreateWindow(WorkspaceWindowRecord.FromSaved(saved)); if (restored is not null) { restored.BringForward(); return true; }
            FolderOpenFailure(request, "The saved Files workspace could not open."); return false;
        }
        // Every Files panel starts at This PC. The first one is stored in freshExternalTarget so
        // that a later drain opens the requested folder there.
        var workspace = WorkspaceLayout.CreateTab("Files");
        foreach (var panel in workspace.Panels.Where(p => p.Kind == PanelKind.Files)) panel.FilesLocation = FilesLocation.ThisPC;
        var files = workspace.Panels.First(p => p.Kind == PanelKind.Files);
        var record = new WorkspaceWindowRecord { Workspaces = [workspace], Copies = [workspace.Id] };
        var window = CreateWindow(record); if (window is null) { FolderOpenFailure(request, "There is no room for a new Files window."); return false; }
        freshExternalTarget = (record.Id, workspace.Id, files.Id);
        window.BringForward();
        return true;
    }

    void FolderOpenFailure(ApplicationRequest request, string reason)
    {
        if (FolderFailureForExercise is not null) { FolderFailureForExercise(request, reason); return; }
        // A failure hook set for the exercise takes precedence. Otherwise the most recently
        // focused window shows the failure, and with no window a message box offers Windows
        // Explorer instead.
        var owner = windows.OrderByDescending(w => w.LastFocus).FirstOrDefault()?.Form;
        if (owner is not null) { owner.ShowExternalFolderFailure(request, reason); return; }
        if (MessageBox.Show(dialogOwner, reason + "\n\nOpen this folder in Windows Explorer?", "Open folder",
            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) OpenFolderInExplorer(request);
    }

    internal static void OpenFolderInExplorer(ApplicationRequest request)
    {
        // A request with a selection reveals those items; otherwise it opens the folder path.
        if (request.Selection.Length > 0) ShellActions.RevealInExplorer(request.Selection);
        else ShellActions.OpenInExplorer(request.Path);
    }

    void ShowWindowsIntegration()
    {
        if (exiting) return;
        // With no window open, the main window is opened first. The integration view then goes to
        // the most recently focused window, if there is one.
        if (windows.Count == 0) OpenMain(false);
        windows.OrderByDescending(w => w.LastFocus).FirstOrDefault()?.Form.ShowWindowsIntegration();
    }
}
