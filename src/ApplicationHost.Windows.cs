/*
 * Tracks the host's top-level windows: opening the main window, saved and built-in workspaces, and
 * tabs in new windows, and restoring windows deferred from a saved session. Each open path goes
 * through CreateWindow, which checks window, workspace and license limits through CanOpen,
 * registers a WindowEntry and writes open plus deferred records back to Settings.Windows before
 * saving. Shared options flow from one window's view into the host settings in CaptureView, then
 * back out to every window through CopyGlobals. Open requests return early while exiting or while
 * first-run consent (FirstRunVersion below 5) is still pending on an open window. Tick drains
 * finished jobs and schedules refreshes, and DrawWindows rotates which window ticks first.
 */
namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    /// <summary>
    /// Focuses an existing main window if there is one; otherwise restores the saved window list on
    /// the very first open, or reopens a remembered main window, or creates a main window with a
    /// single Files tab. The find flag is only passed on to BringForward.
    /// </summary>
    internal void OpenMain(bool find = false)
    {
        if (exiting || FocusPendingConsent())
        {
            return;
        }
        // Open windows with no main among them while a deferred record is main: restoring the
        // deferred windows first lets the lookup below find that main window instead of creating a
        // second one.
        if (windows.Count > 0 && windows.All(w => !w.Record.Main) &&
            deferredWindows.Any(w => w.Main))
        {
            RestoreDeferredWindows();
        }
        if (windows.FirstOrDefault(w => w.Record.Main) is { } existing)
        {
            existing.Form.BringForward(find);
            return;
        }
        // With nothing open yet but saved windows present, this is session restore.
        if (windows.Count == 0 && Settings.Windows.Count > 0)
        {
            // The loop walks its own snapshot because deferredWindows changes inside it, and
            // deferredWindows starts as a full copy so every record that does not open stays
            // deferred and is saved.
            var restore = Settings.Windows.Select(w => w.Copy()).ToArray();
            deferredWindows.Clear();
            deferredWindows.AddRange(restore.Select(w => w.Copy()));
            foreach (var saved in restore)
            {
                // Before consent is given only the first saved window opens; each later record is
                // replaced in the deferred list by a fresh copy.
                if (Settings.FirstRunVersion < 5 && windows.Count > 0)
                {
                    deferredWindows.RemoveAll(w => w.Id == saved.Id);
                    deferredWindows.Add(saved.Copy());
                    continue;
                }
                // Allowance is 12 with the Tabs license, otherwise 1 minus the open workspace
                // count, floored at 0. For example, one window already holding one workspace gives
                // 0, which ends the loop and leaves the rest deferred.
                var limit = License.Allows(ProFeature.Tabs)
                    ? 12
                    : Math.Max(0, 1 - windows.Sum(w => w.Record.Workspaces.Count));
                if (limit == 0)
                {
                    break;
                }
                // ForAllowance splits the saved record into the part to open now and an optional
                // remainder that is kept deferred.
                var (current, pending) = WindowSessionRestoration.ForAllowance(saved, limit);
                deferredWindows.RemoveAll(w => w.Id == saved.Id);
                if (pending is not null)
                {
                    deferredWindows.Add(pending);
                }
                // The record's id was already removed from deferredWindows above, so a refused
                // window is put back here rather than inside CreateWindow.
                if (CreateWindow(current) is null)
                {
                    deferredWindows.Add(current);
                }
            }
            // The highest LastFocus is the most recently registered or focused window.
            windows.OrderByDescending(w => w.LastFocus).FirstOrDefault()?.Form.BringForward(find);
            Settings.Windows = CaptureWindowRecords();
            Session.SaveSettings();
            return;
        }
        // Ids of every open or deferred workspace, together with the source ids of open
        // workspaces, are what MainToReopen receives to choose from the last main window and the
        // saved workspaces.
        var current_tabs = windows.SelectMany(w => w.Record.Workspaces)
            .Concat(deferredWindows.SelectMany(w => w.Workspaces))
            .Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        var open_sources = windows.SelectMany(w => w.Record.Workspaces.Select(w.Record.SourceOf))
            .ToHashSet(StringComparer.Ordinal);
        var remembered = WindowSessionRestoration.MainToReopen(
            Settings.LastMainWindow, Settings.Workspaces, current_tabs, open_sources);
        var remaining = License.Allows(ProFeature.Tabs)
            ? 12
            : Math.Max(0, 1 - windows.Sum(w => w.Record.Workspaces.Count));
        // With no allowance left, nothing new opens and the most recent window is focused instead.
        if (remaining == 0)
        {
            windows.OrderByDescending(w => w.LastFocus).FirstOrDefault()?.Form.BringForward(find);
            return;
        }
        // With nothing to reopen, a new main record with one Files tab is built, that tab also
        // listed in Copies.
        if (remembered is null)
        {
            var tab = WorkspaceLayout.CreateTab("Files");
            remembered = new()
            {
                Main = true,
                Workspaces = [tab],
                Copies = [tab.Id]
            };
        }
        var (source, pendingRecord) = WindowSessionRestoration.ForAllowance(remembered, remaining);
        var fallback = CreateWindow(source);
        if (fallback is not null)
        {
            if (pendingRecord is not null)
            {
                deferredWindows.Add(pendingRecord);
            }
            // The last main window is cleared only after a window was created; Closed sets it
            // again when a main window closes.
            Settings.LastMainWindow = null;
            Settings.Windows = CaptureWindowRecords();
            Session.SaveSettings();
            fallback.BringForward(find);
        }
    }

    /// <summary>
    /// Returns the new window's id and its first workspace's id, or null when exiting, when consent
    /// is pending, when the saved workspace is gone, or when CreateWindow refuses.
    /// </summary>
    internal (string WindowId, string TabId)? OpenWorkspace(string sourceId)
    {
        if (exiting || FocusPendingConsent())
        {
            return null;
        }
        var tab = Settings.Workspaces.FirstOrDefault(t => t.Id == sourceId);
        if (tab is null)
        {
            Notify("That workspace was removed.");
            return null;
        }
        var record = WorkspaceWindowRecord.FromSaved(tab);
        var form = CreateWindow(record);
        if (form is null)
        {
            return null;
        }
        form.BringForward(false);
        return (record.Id, record.Workspaces[0].Id);
    }

    internal (string WindowId, string TabId)? OpenBuiltIn(string template)
    {
        if (exiting || FocusPendingConsent())
        {
            return null;
        }
        // The new window shows the template's tab through ShowWorkspace rather than BringForward.
        var tab = WorkspaceLayout.CreateTab(template);
        var record = new WorkspaceWindowRecord
        {
            Workspaces = [tab],
            Copies = [tab.Id]
        };
        var form = CreateWindow(record);
        if (form is null)
        {
            return null;
        }
        form.ShowWorkspace(tab.Id);
        return (record.Id, tab.Id);
    }

    internal void OpenFreshFiles()
    {
        if (exiting || FocusPendingConsent())
        {
            return;
        }
        var tab = WorkspaceLayout.CreateTab("Files");
        // CanOpen(1) reports a capacity or license problem before any record is built.
        if (!CanOpen(1))
        {
            return;
        }
        var record = new WorkspaceWindowRecord
        {
            Workspaces = [tab],
            Copies = [tab.Id]
        };
        if (CreateWindow(record) is { } form)
        {
            form.BringForward(false);
        }
    }

    internal void ShowTabInNewWindow(MainForm origin, WorkspaceTab tab, NewTabOpening opening) =>
        OpenTabInNewWindow(tab, opening, origin.View);

    internal void OpenTabInNewWindow(WorkspaceTab tab, NewTabOpening opening, SessionController origin)
    {
        if (exiting || FocusPendingConsent()) { return; }
        // When tracing a program, if the originating window has no trace tab for that application
        // but another open window does, the new window gets a duplicate of that existing tab in
        // place of the passed one.
        if (opening.TraceProgram && tab.Context?.Spectate is { Kind: SpectateKind.Application } target &&
            CompactUi.FindProgramTraceTab(origin.Settings.Workspaces, target.Identity) is null &&
            CompactUi.FindProgramTraceTab(windows.SelectMany(w => w.Settings.Workspaces), target.Identity) is { } existing)
        {
            tab = WorkspaceLayout.Duplicate(existing);
        }
        var record = new WorkspaceWindowRecord { Workspaces = [tab], Copies = [tab.Id] };
        // Passing origin lets CanOpen report a refusal to the originating controller as well as
        // through Notify.
        if (CreateWindow(record, opening, origin) is not { } form) return;
        if (opening.TraceProgram)
        {
            form.Interface.QueueNewWindowTrace(tab);
        }
        form.BringForward(false);
    }

    /// <summary>
    /// Open windows come first, so DistinctBy keeps an open window's record over a deferred one
    /// with the same id.
    /// </summary>
    private List<WorkspaceWindowRecord> CaptureWindowRecords() =>
        windows.Select(w => w.Record.Copy()).Concat(deferredWindows.Select(w => w.Copy()))
            .DistinctBy(w => w.Id).ToList();

    internal void RestoreDeferredWindows()
    {
        if (exiting || FocusPendingConsent())
        {
            return;
        }
        // Snapshot, because each pass removes and re-adds entries in deferredWindows; records left
        // after a break stay deferred and are saved below.
        var restore = deferredWindows.Select(w => w.Copy()).ToArray();
        foreach (var saved in restore)
        {
            var limit = License.Allows(ProFeature.Tabs)
                ? 12
                : Math.Max(0, 1 - windows.Sum(w => w.Record.Workspaces.Count));
            if (limit == 0)
            {
                Notify("More than one open workspace is part of BrariVo Pro. Your other windows stay saved.");
                break;
            }
            var (current, pending) = WindowSessionRestoration.ForAllowance(saved, limit);
            deferredWindows.RemoveAll(w => w.Id == saved.Id);
            if (pending is not null)
            {
                deferredWindows.Add(pending);
            }
            if (CreateWindow(current) is null)
            {
                deferredWindows.Add(current);
            }
        }
        Settings.Windows = CaptureWindowRecords();
        Session.SaveSettings();
    }

    /// <summary>
    /// True only while consent is pending (FirstRunVersion below 5) and at least one window is
    /// open; that first window is brought forward and the caller abandons its request.
    /// </summary>
    private bool FocusPendingConsent()
    {
        var entry = windows.FirstOrDefault();
        if (Settings.FirstRunVersion >= 5 || entry is null)
        {
            return false;
        }
        entry.Form.BringForward(false);
        return true;
    }

    private bool CanOpen(int instances, SessionController? origin = null)
    {
        var problem = OpenCapacityProblem(instances);
        if (problem is null)
        {
            return true;
        }
        origin?.ReportMessage(problem);
        Notify(problem);
        return false;
    }

    /// <summary>
    /// Checks run in order: at most 8 windows open or deferred, then at most 12 workspaces open,
    /// deferred and requested, then without the Tabs license at most one open workspace. For
    /// example, one open workspace plus one requested gives 2, which is over 1 and returns the Pro
    /// message; deferred workspaces count toward 12 but not toward the license limit.
    /// </summary>
    private string? OpenCapacityProblem(int instances)
    {
        var current = windows.Sum(w => w.Record.Workspaces.Count);
        if (windows.Count + deferredWindows.Count >= 8)
        {
            return "Eight BrariVo windows are open or saved for restoration. Restore or close one first.";
        }
        if (current + deferredWindows.Sum(w => w.Workspaces.Count) + instances > 12)
        {
            return "Twelve workspaces are open or saved for restoration. Restore or close one first.";
        }
        return License.Allows(ProFeature.Tabs) || current + instances <= 1
            ? null : "More than one workspace is part of BrariVo Pro.";
    }

    /// <summary>
    /// The strict "&lt; 12" means adding one keeps the total at 12 or below; counts come from each
    /// window's Settings rather than its Record.
    /// </summary>
    internal bool CanAddWorkspace() =>
        !exiting &&
        windows.Sum(w => w.Settings.Workspaces.Count) +
            deferredWindows.Sum(w => w.Workspaces.Count) < 12 &&
        (License.Allows(ProFeature.Tabs) || windows.Sum(w => w.Settings.Workspaces.Count) < 1);

    private MainForm? CreateWindow(WorkspaceWindowRecord record,
        NewTabOpening? opening = null, SessionController? origin = null)
    {
        // A shutdown snapshot was taken but the host did not exit, so opening a window clears all
        // three flags and normal capture and saving resume.
        if (shutdownCaptured && !exiting)
        {
            shutdownCaptured = preservingSession = sessionSnapshotFrozen = false;
        }
        // The record's id leaves the deferred list while opening and goes back only if the window
        // is refused.
        var removed = deferredWindows.FirstOrDefault(w => w.Id == record.Id);
        if (removed is not null)
        {
            deferredWindows.Remove(removed);
        }
        // A record with no workspaces is refused without calling CanOpen.
        if (record.Workspaces.Count == 0 || !CanOpen(record.Workspaces.Count, origin))
        {
            if (removed is not null)
            {
                deferredWindows.Add(removed);
            }
            return null;
        }
        record.SyncTabs();
        RefreshSavedWorkspaceNames();
        // Each window gets its own copy of the host settings, with only the workspace list and
        // active workspace taken from the record.
        var settings = Settings.Copy();
        settings.Workspaces = record.Workspaces;
        settings.ActiveWorkspace = record.ActiveWorkspace;
        var form = new MainForm(this, record, settings, arguments, opening);
        // focusSequence only increases, so the newest entry sorts first in
        // OrderByDescending(LastFocus).
        var entry = new WindowEntry(form, record, settings) { LastFocus = ++focusSequence };
        windows.Add(entry);
        // Closed and Tick set the interval back to 1000 once no windows are open and no jobs are
        // pending.
        heartbeat.Interval = 100;
        form.FormClosed += (_, _) => Closed(entry);
        // The new record is saved before the form is shown.
        Settings.Windows = CaptureWindowRecords();
        Session.SaveSettings();
        form.Show();
        // The launch policy warning appears at most once per host and never in isolated mode.
        if (!isolated && LaunchPolicy.Enforced && !launchPolicyWarningShown)
        {
            launchPolicyWarningShown = true;
            form.ShowLaunchPolicyWarning(LaunchPolicy);
        }
        return form;
    }

    internal static bool IsSharedOption(string name) =>
        globalOptions.Any(p => p.Name == name);

    /// <summary>
    /// Only the properties listed in globalOptions are written, read through reflection from a copy
    /// of from; every other property of to keeps its value.
    /// </summary>
    internal static void CopyGlobals(UserSettings from, UserSettings to)
    {
        // Copy first so the target never shares collections with its source.
        var source = from.Copy();
        foreach (var property in globalOptions)
        {
            property.SetValue(to, property.GetValue(source));
        }
    }

    // Shared options changed in one window are copied into the host settings,
    // then to every open window. Workspace state stays with its own window.
    private void CaptureView(SessionController view)
    {
        // Off the dispatcher thread the call is reposted to it, and settings are saved after that
        // deferred capture.
        if (dispatcher.InvokeRequired)
        {
            Post(() => { CaptureView(view); Session.SaveSettings(); });
            return;
        }
        // Skipped during a capture already in progress, after the shutdown snapshot is frozen, and
        // while exiting unless the session is being preserved.
        if (capturing || sessionSnapshotFrozen || (exiting && !preservingSession))
        {
            return;
        }
        var entry = windows.FirstOrDefault(w => ReferenceEquals(w.Form.View, view));
        if (entry is null)
        {
            return;
        }
        capturing = true;
        // Computed before CopyGlobals so it compares the host's previous FirstRunVersion with the
        // view's.
        var firstWindowConsent = Settings.FirstRunVersion < 5 &&
            view.Settings.FirstRunVersion >= 5;
        try
        {
            // Taken before the copy so the drop below McpLevel.Act can be detected.
            var oldMcpLevel = Settings.McpLevel;
            CopyGlobals(view.Settings, Settings);
            // Lowering MCP permission below control cancels the requests
            // queued in every window.
            if (oldMcpLevel >= McpLevel.Act && Settings.McpLevel < McpLevel.Act)
            {
                foreach (var window in windows)
                {
                    window.Form.Interface.CancelMcpRequests("MCP permission was reduced; nothing was done.");
                }
            }
            // Only the capturing window's record takes this view's workspace state.
            entry.Record.Workspaces = view.Settings.Workspaces;
            entry.Record.ActiveWorkspace = view.Settings.ActiveWorkspace;
            entry.Record.SyncTabs();
            Settings.Windows = CaptureWindowRecords();
            foreach (var window in windows)
            {
                CopyGlobals(Settings, window.Settings);
                window.Form.RefreshTitle();
            }
            ApplyShortcut();
            StartServices();
        }
        finally
        {
            capturing = false;
        }
        // Once first-run consent is given, restore deferred windows and
        // deliver queued folder requests.
        if (firstWindowConsent)
        {
            // Posted, so deferred restore and folder activations run after this capture has
            // finished.
            Post(() => 
            {
                if (!SuppressFirstRunMapping && deferredWindows.Count > 0)
                {
                    RestoreDeferredWindows();
                }
                DrainFolderActivations();
            });
        }
    }

    // Removes a saved workspace and detaches it from every open and deferred window.
    internal void RemoveSavedWorkspace(string sourceId)
    {
        // Returns without saving when no saved workspace has that id.
        if (Settings.Workspaces.RemoveAll(t => t.Id == sourceId) == 0) { return; }
        RefreshSavedWorkspaceNames();
        // The hidden launcher list is normalized against the saved workspace ids that remain.
        Settings.LauncherHidden = LauncherList.NormalizeHidden(
            Settings.LauncherHidden, Settings.Workspaces.Select(t => t.Id));
        Settings.LastMainWindow?.RemoveSource(sourceId);
        foreach (var window in deferredWindows)
        {
            window.RemoveSource(sourceId);
        }
        foreach (var entry in windows)
        {
            entry.Record.RemoveSource(sourceId);
            CopyGlobals(Settings, entry.Settings);
        }
        Settings.Windows = CaptureWindowRecords();
        Session.SaveSettings();
    }

    /// <summary>
    /// Forms not registered in windows are ignored; placement goes into the record before the view
    /// is captured.
    /// </summary>
    internal void CaptureWindow(MainForm form)
    {
        var entry = windows.FirstOrDefault(w => ReferenceEquals(w.Form, form));
        if (entry is null)
        {
            return;
        }
        form.CapturePlacement(entry.Record);
        CaptureView(form.View);
    }

    /// <summary>
    /// Runs once per shutdown. The three flags keep Closed from overwriting Settings.Windows and
    /// LastMainWindow as windows close, and stop CaptureView, so the captured session survives.
    /// </summary>
    internal void PreserveForShutdown()
    {
        if (exiting || shutdownCaptured) return;
        foreach (var window in windows.ToArray()) CaptureWindow(window.Form);
        Settings.Windows = CaptureWindowRecords();
        shutdownCaptured = preservingSession = sessionSnapshotFrozen = true;
        Session.SaveSettings();
        Session.FlushSettings();
    }

    /// <summary>
    /// While the session is preserved, closing windows does not change the saved window list, so
    /// they reopen with the session.
    /// </summary>
    private void Closed(WindowEntry entry)
    {
        windows.Remove(entry);
        if (windows.Count == 0)
        {
            heartbeat.Interval = Jobs.Pending.Length == 0 ? 1000 : 100;
        }
        if (!preservingSession)
        {
            Settings.Windows = CaptureWindowRecords();
        }
        if (!preservingSession && entry.Record.Main)
        {
            Settings.LastMainWindow = entry.Record.Copy();
        }
        if (!exiting)
        {
            // Save and flush happen only when not exiting.
            Session.SaveSettings();
            Session.FlushSettings();
        }
    }

    private void Tick()
    {
        DrainFolderActivations();
        Session.Recycling.Show(windows.Any(w => w.Form.Interface.WantsRecycleBin));
        // Each finished job is handled once, in the order TryTakeFinished returns them.
        while (Jobs.TryTakeFinished(out var job))
        {
            if (job.HasChanges)
            {
                // Each job that changed files pushes the deadline 1 s ahead; for example, jobs
                // finishing at 0.0 s and 0.5 s refresh names at 1.5 s or later.
                namesRefreshDue = DateTime.UtcNow.AddSeconds(1);
                Session.Recycling.Refresh();
            }
            if (job.RewrittenPaths.Length > 0)
            {
                // Rewritten paths update favourites and every Files panel location in the host
                // workspaces, then the shared options are pushed to each window.
                Settings.Favourites.Rewrite(job.RewrittenPaths);
                Settings.FavouriteFolders = Settings.Favourites.RootFolders;
                foreach (var tab in Settings.Workspaces)
                {
                    foreach (var files in tab.Panels.Where(p => p.Kind == PanelKind.Files))
                    {
                        files.FilesLocation = files.FilesLocation.Rewrite(
                            job.RewrittenPaths, Settings.Favourites);
                    }
                }
                foreach (var window in windows)
                {
                    CopyGlobals(Settings, window.Settings);
                }
            }
            // Parent folders of touched paths, or of the job's paths when nothing was touched, are
            // refreshed once each, compared without case.
            foreach (var changed in (job.Touched.Length > 0 ? job.Touched : job.Paths)
                .Select(Paths.Parent).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                Session.Browser.Refresh(changed);
            }
            // Refresh the job's own folder as well.
            if (job.Folder is not null)
            {
                Session.Browser.Refresh(job.Folder);
            }
            foreach (var window in windows.ToArray())
            {
                if (job.RewrittenPaths.Length > 0)
                {
                    window.Form.Interface.RewriteQueryLocations(job.RewrittenPaths);
                }
                // The second argument is true only for the window whose record id matches the
                // job's OriginViewId.
                window.Form.ReceiveJob(job, job.OriginViewId == window.Record.Id);
            }
            // Paths changed; capture every window so the shared settings follow.
            if (job.RewrittenPaths.Length > 0)
            {
                foreach (var window in windows.ToArray())
                {
                    CaptureView(window.Form.View);
                }
                Session.SaveSettings();
            }
        }
        // Refresh names one second after the last job that changed files.
        if (DateTime.UtcNow >= namesRefreshDue)
        {
            // MaxValue disarms the refresh until another job changes files.
            namesRefreshDue = DateTime.MaxValue;
            Session.Names.Invalidate();
        }
        // Frames are requested on every tick while any window is open.
        if (windows.Count > 0)
        {
            frames.Request();
        }
        else
        {
            heartbeat.Interval = Jobs.Pending.Length == 0 ? 1000 : 100;
        }
        // Usage is observed at most once every 30 seconds.
        if (DateTime.UtcNow >= nextUsage)
        {
            nextUsage = DateTime.UtcNow.AddSeconds(30);
            ObserveUsage();
        }
    }

    internal void RequestFrames() => frames.Request();

    private void DrawWindows()
    {
        if (windows.Count == 0)
        {
            return;
        }
        var array = windows.ToArray();
        // The start index rotates on each call; for example, 3 windows with the cursor at 4 start
        // at index 1 and run 1, 2, 0.
        var start = scheduleCursor++ % array.Length;
        foreach (var entry in array.Skip(start).Concat(array.Take(start)))
        {
            entry.Form.HostTick();
        }
    }

}
