using System.Text.Json;

namespace BrariVo;

/// <summary>Checks persisted window records, their restoration and application activation.</summary>
public static class WindowSessionTests
{
    public static void Run(string runtime)
    {
        var checks = 0;
        // A fresh folder per run keeps settings.json from earlier runs or parallel runs out of
        // these checks.
        var t = Path.Combine(runtime, "window-settings-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(t);

        // Existing windows are lifted into one main window, preserving one-window sessions.
        var saved = WorkspaceLayout.CreateTab("Files");
        saved.Name = "Work files";
        saved.Panels.First(p => p.Kind == PanelKind.Files).Folder = @"C:\fixture\source";
        var sourceId = saved.Id;
        var v13 = new UserSettings { Version = 13, Workspaces = [saved], ActiveWorkspace = 0, McpLevel = McpLevel.Arrange, FirstRunVersion = 1 };
        // Written with the plain serializer rather than Save, so Load sees the raw version 13
        // shape and must run the migration itself.
        File.WriteAllText(Path.Combine(t, "settings.json"), JsonSerializer.Serialize(v13));
        var migrated = UserSettings.Load(t);
        // The loaded version must be the current one, 30, whatever version was on disk.
        Check(migrated.Version == 30, "version13 migrates to current settings");
        Check(migrated.Workspaces.Single().Id == sourceId && migrated.Windows.Single().Workspaces.Single().Id == sourceId
            && migrated.Windows[0].Copies.SetEquals([sourceId]) && migrated.Windows[0].SourceOf(migrated.Windows[0].Workspaces[0]) == sourceId,
            "version 13 seeds the main window with a sourced copy and keeps only the existing catalogue entry");
        Check(migrated.Windows[0].Main && migrated.Windows[0].ActiveWorkspace == 0,
            "old session becomes a main window record");
        Check(migrated.McpLevel == McpLevel.Arrange && migrated.FirstRunVersion == 1,
            "migration preserves consent and MCP permissions");

        // Normal duplicates are saved sessions. Suppression keeps only this copy's source reference.
        var copy = WorkspaceLayout.Duplicate(saved);
        copy.Panels.First(p => p.Kind == PanelKind.Files).Folder = @"C:\fixture\copy";
        var copyWindow = new WorkspaceWindowRecord {
            Workspaces = [copy], Copies = [copy.Id], Sources = new() { [copy.Id] = sourceId },
            X = -50000, Y = 50000, Width = 99999, Height = 1 };
        migrated.Windows.Add(copyWindow);
        migrated.Favourites.Add("root", @"C:\fixture\source", true);
        // The same path differing only in drive letter case, so deduplication must ignore case to
        // leave one favourite.
        migrated.Favourites.Add("root", @"c:\fixture\source", true);
        migrated.RecentFileFolders = [@"C:\fixture\one", @"C:\fixture\two"];
        migrated.Save(t);
        var copied = UserSettings.Load(t);
        Check(copied.Windows.Count == 2 && copied.Workspaces.Count == 1, "copies persist independently from the saved catalogue");
        var copiedWindow = copied.Windows.Single(w => w.Id == copyWindow!.Id);
        Check(copiedWindow.SourceOf(copiedWindow.Workspaces.Single()) == sourceId,
            "copy source identity survives restart");
        Check(copiedWindow.Workspaces.Single().Panels.First(p => p.Kind == PanelKind.Files).Folder == @"C:\fixture\copy",
            "copy folder does not get replaced by source folder");
        Check(copied.Workspaces.Single(t => t.Id == sourceId).Panels.First(p => p.Kind == PanelKind.Files).Folder == @"C:\fixture\source",
            "copy persistence keeps the catalogue's folder");
        // Width 99999 must come back clamped to exactly 16384, while Height 1 is kept as is.
        Check(copiedWindow.X >= short.MinValue && copiedWindow.Y <= 32768 && copiedWindow.Width == 16384 && copiedWindow.Height == 1,
            "invalid placement is bounded before native restore");
        Check(copied.FavouriteFolders.Length == 1 && copied.RecentFileFolders.Length == 2,
            "places deduplicate and retain successful history order");
        var writerCapture = copied.Copy();
        // The capture is mutated, not the original, so a shallow copy sharing window lists would
        // fail this check.
        writerCapture.Windows[1].Workspaces[0].Name = "Changed capture";
        Check(copied.Windows[1].Workspaces[0].Name != "Changed capture", "writer capture owns its nested window state");

        // A newer session may have no open windows; clean exit must not treat this as corruption.
        copied.Windows = [];
        copied.Save(t);
        var closed = UserSettings.Load(t);
        Check(closed.Windows.Count == 0 && closed.Workspaces.Count == 1, "closing every window keeps the catalogue and leaves the windows closed");
        var v14 = new UserSettings {
            Version = 14,
            Workspaces = [WorkspaceLayout.Clone(saved)],
            Windows = Enumerable.Range(0, 20).Select(Window).ToList()
        };
        v14.Save(t);
        var loaded = UserSettings.Load(t);
        Check(loaded.Windows.Count == 8 && loaded.Windows.Sum(w => w.Workspaces.Count) <= 12,
            "persisted windows and instances obey global limits");
        var detached = WorkspaceLayout.Duplicate(saved);
        var removed = new WorkspaceWindowRecord { Workspaces = [detached], Copies = [detached.Id] };
        // No Sources entry was given, so the copy has no source and an empty string is expected.
        Check(removed.SourceOf(detached) == "", "detached copies cannot recreate a removed source");
        var stale = WorkspaceLayout.Clone(saved);
        stale.Name = "Stale window version";
        var duplicate = new WorkspaceWindowRecord { Workspaces = [stale, detached] };
        // The stale tab appears in two records, so normalization must keep it once; the second
        // record is dropped and the count falls to 2.
        WorkspaceWindowRecord[] restored = [duplicate, new() { Workspaces = [stale] }, copiedWindow];
        var normalized = WorkspaceWindowRecord.Normalize(restored, [saved]);
        Check(normalized.Count == 2 && normalized[0].Workspaces[0].Name == saved.Name
            && normalized[0].SourceOf(stale) == stale.Id,
            "normalization takes the saved content for an old primary and keeps its id as the source, once");
        Check(normalized[0].SourceOf(detached) == "" && normalized.All(w => w.Copies.SetEquals(w.Workspaces.Select(t => t.Id))),
            "every normalized tab is a copy, including an old tab without a saved entry");
        var captured = JsonSerializer.Serialize(normalized[1]);
        // Normalizing an already normalized list a second time must leave the copy window byte for
        // byte the same.
        WorkspaceWindowRecord.Normalize(normalized, [saved]);
        Check(JsonSerializer.Serialize(normalized[1]) == captured, "a normalized copy keeps exactly its own window state");

        // Every executable takes the same callback, while their unrelated version numbers cannot satisfy it.
        Check(ApplicationCapabilities.HasHost(typeof(WindowSessionTests).Assembly.Location),
            "service bootstrap recognizes the explicit host capability in this viewer");
        Check(!ApplicationCapabilities.HasHost(typeof(object).Assembly.Location),
            "unrelated assemblies and version numbers cannot claim host capability");
        // A path that does not exist must give false rather than throw.
        Check(!ApplicationCapabilities.HasHost(Path.Combine(t, "missing.exe")), "a missing viewer safely remains a fallback case");

        // History access is serialized with shared queue shutdown without blocking the viewer.
        var closingQueue = new FileJobs(() => nint.Zero);
        closingQueue.RecordFolder(t);
        var resumedHistory = closingQueue.History;
        closingQueue.Dispose();
        // Waiting for Completion ensures the first queue has fully shut down before its history is
        // handed to a second queue.
        closingQueue.Completion.GetAwaiter().GetResult();
        var resumedQueue = new FileJobs(() => nint.Zero, resumedHistory);
        Check(ReferenceEquals(resumedQueue.History, resumedHistory) && resumedQueue.History.NextUndo != null,
            "resuming after a failed Exit keeps the shared undo history");
        resumedQueue.Dispose();
        resumedQueue.Completion.GetAwaiter().GetResult();

        // Keep the stored undo live: a same-title or same-shape replacement cannot silently reverse it.
        var undoFolder = Path.Combine(t, "approved-folder");
        Directory.CreateDirectory(undoFolder);
        var before = Path.Combine(t, "before.txt");
        var after = Path.Combine(t, "after.txt");
        File.WriteAllText(before, "owned fixture");
        var entered = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        int calls;
        using (entered)
        using (release)
        {
            calls = 0;
            var undoQueue = new FileJobs(Root);
            undoQueue.RecordFolder(undoFolder);
            var expected = undoQueue.History.NextUndo!;
            var renamedFile = undoQueue.EnqueueRename([(before, after)]);
            Check(entered.Wait(TimeSpan.FromSeconds(3)), "a prior job holds the queue before the approved undo");
            // Enqueued while the rename is still blocked, so by the time it runs the history step
            // it was approved against is no longer the newest one.
            var staleUndo = undoQueue.EnqueueHistory(false, "approved-window", expected);
            release.Set();
            // Dispose lets already queued jobs finish; awaiting Completion makes the checks below
            // see both results.
            undoQueue.Dispose();
            undoQueue.Completion.GetAwaiter().GetResult();
            Check(renamedFile.Succeeded && File.Exists(after), "the accepted earlier job completes before undo is checked");
            Check(!staleUndo.Succeeded && (staleUndo.Error?.Contains("changed", StringComparison.OrdinalIgnoreCase) ?? false),
                "a queued MCP undo refuses a replacement history step");
            Check(Directory.Exists(undoFolder) && File.Exists(after) && undoQueue.History.NextUndo?.Changes.Any(c => c is FileHistory.Renamed) == true,
                "refusal preserves both approved items and the newer step");
        }

        // Screened per-tab consent moves a record out of the portable session without losing its state.
        var own = WorkspaceLayout.Duplicate(saved);
        var orderedWindow = new WorkspaceWindowRecord {
            Workspaces = [copy, own], Copies = [copy.Id, own.Id],
            Sources = new() { [copy.Id] = sourceId, [own.Id] = sourceId }, ActiveWorkspace = 1
        };
        // An allowance of 1 keeps only the active tab, index 1, and moves the other copy into a
        // pending record.
        var split = WindowSessionRestoration.ForAllowance(orderedWindow, 1);
        Check(split.Record.Workspaces.Single().Id == own.Id && split.Pending?.Workspaces.Single().Id == copy.Id,
            "limited restoration opens the active copy and retains the other copy as pending");
        Check(split.Pending?.Copies.Contains(copy.Id) == true && split.Pending.SourceOf(split.Pending.Workspaces[0]) == sourceId,
            "pending restoration preserves independent copy ownership and source");
        // The input record must still hold both tabs and its active index after the split.
        Check(orderedWindow.Workspaces.Count == 2 && orderedWindow.ActiveWorkspace == 1,
            "licence partitioning never mutates the saved session being recovered");
        Check(split.Record.Copies.SetEquals([own.Id]), "the allowed tab remains a copy");

        // The launcher and the remembered main window.
        ClosedMainWindow(t, Check);

        SaveRules(Check);

        // An installer may replace the application only when no owner holds it.
        var inactive = Path.Combine(t, "inactive-app");
        // With a zero timeout the call must return at once; true is expected here because no mutex
        // for this path exists.
        Check(ApplicationActivation.RequestExitAndWait(inactive, TimeSpan.Zero),
            "installer shutdown succeeds when no application owner exists");
        // The mutex is created already owned under the same local name the activation code
        // derives, standing in for a running instance that has no pipe yet.
        using (var owner = new Mutex(true, "Local\\" + ApplicationActivation.Name(inactive)))
        {
            Check(!ApplicationActivation.RequestExitAndWait(inactive, TimeSpan.Zero),
                "an owner that has not started its pipe blocks replacement rather than appearing absent");
            // Released before disposal so the mutex is not left abandoned for later runs.
            owner.ReleaseMutex();
        }
        Console.WriteLine($"Window session checks passed ({checks}).");

        void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("Window sessions: " + message);
            checks++;
        }

        // One persisted window holding a single copy of the saved tab.
        WorkspaceWindowRecord Window(int index)
        {
            var tab = WorkspaceLayout.Duplicate(saved);
            return new WorkspaceWindowRecord {
                Workspaces = [tab],
                Copies = [tab.Id],
                Sources = new() { [tab.Id] = sourceId }
            };
        }

        // Only the first call to Root blocks, so the rename job holds the queue while the undo is
        // enqueued behind it; every later call returns at once.
        nint Root() => Interlocked.Increment(ref calls) == 1 ? Blocked() : nint.Zero;

        nint Blocked()
        {
            entered.Set();
            // The wait is bounded so a failed check before release cannot hang the run for good.
            release.Wait(TimeSpan.FromSeconds(10));
            return nint.Zero;
        }
    }

    /// <summary>The saved-list rules of Save and Save as new, checked without opening any window.</summary>
    private static void SaveRules(Action<bool, string> Check)
    {
        // A name is only assigned where its workspace is saved: windows may repeat "Files", the list may not.
        Check(ApplicationHost.UniqueSavedWorkspaceName("Files", []) == "Files 2", "a saved name skips the built-in Files");
        Check(ApplicationHost.UniqueSavedWorkspaceName("Work", ["Work", "Work 2"]) == "Work 3", "a saved name skips occupied suffixes");
        // The suffix is added to the requested spelling, not to the spelling already in the list.
        Check(ApplicationHost.UniqueSavedWorkspaceName("work", ["WORK"]) == "work 2", "name collisions ignore case");
        // A name with no collision is returned as given; suffixing starts only on a clash.
        Check(ApplicationHost.UniqueSavedWorkspaceName("Studio", ["Work"]) == "Studio", "a free saved name stays the same");
        var used = WorkspaceLayout.CreateTab("Files");
        var window = new WorkspaceWindowRecord { Workspaces = [used], Copies = [used.Id] };
        var saved = new List<WorkspaceTab>();

        // Save gives the new entry its own identity and makes it the copy's source.
        var first = ApplicationHost.SaveWorkspace(saved, window, used, false);
        Check(ReferenceEquals(saved.Single(), first) && first.Id != used.Id && first.Name == "Files 2"
            && window.SourceOf(used) == first.Id && window.Copies.Contains(used.Id),
            "Save creates a unique entry with a fresh id and links the tab as a copy");
        // Both name and folder change in the copy; the later Save must take the folder but keep
        // the saved name.
        used.Name = "Work"; used.Panels[0].Folder = @"C:\fixture\changed";
        Check(first.Name == "Files 2" && first.Panels[0].Folder != used.Panels[0].Folder,
            "edits in the copy leave the saved entry alone");

        // Save updates it in place: same entry and id, new content, still the name given in Customize list.
        var updated = ApplicationHost.SaveWorkspace(saved, window, used, false);
        Check(ReferenceEquals(saved.Single(), updated) && updated.Id == first.Id && updated.Name == "Files 2"
            && updated.Panels[0].Folder == used.Panels[0].Folder,
            "Save updates the sourced entry's layout and keeps its id and the name given in Customize list");

        // Save as new with the next free name; the tab now follows that entry.
        var branch = ApplicationHost.SaveWorkspace(saved, window, used, true);
        // Save as new takes its name from the copy, Work, which is still free in the list.
        Check(saved.Count == 2 && branch.Name == "Work" && branch.Id != updated.Id
            && window.SourceOf(used) == branch.Id && window.Copies.Contains(used.Id),
            "Save as new keeps the original entry and changes the copy's source");

        // A copy whose source was deleted makes a new entry instead of reviving the old one.
        saved.Remove(branch);
        // The copy still points at the removed id, so Save must make a fresh entry rather than
        // reuse that id.
        var replacement = ApplicationHost.SaveWorkspace(saved, window, used, false);
        Check(replacement.Id != branch.Id && window.SourceOf(used) == replacement.Id,
            "Save makes a new entry if the previous source disappeared");

        // A full list refuses new entries; Save as new must preserve the current source-copy link.
        while (saved.Count < 12)
            saved.Add(WorkspaceLayout.CreateTab("Blank"));
        Check(ApplicationHost.SaveWorkspace(saved, window, used, true) is null && window.SourceOf(used) == replacement.Id,
            "a full saved list keeps the current source when Save as new is refused");
        // Saving into an existing source adds no entry, so it stays allowed at the limit and the
        // count stays 12.
        Check(ApplicationHost.SaveWorkspace(saved, window, used, false)?.Id == replacement.Id && saved.Count == 12,
            "a full saved list still allows saving into the existing source");
    }

    /// <summary>A name can only persist in one window; an open window's copy beats a stale remembered one.</summary>
    private static void ClosedMainWindow(string folder, Action<bool, string> Check)
    {
        // The main window is reopened with the tabs it was closed with, not with the whole catalogue.
        var catalogue = Enumerable.Range(0, 12).Select(i => { var t = WorkspaceLayout.CreateTab(i % 2 == 0 ? "Files" : "Blank"); t.Name = "Saved " + i; return t; }).ToList();
        var blank = WorkspaceLayout.CreateTab("Files");
        blank.Name = "New tab";
        var main = new WorkspaceWindowRecord {
            Main = true,
            Workspaces = [WorkspaceLayout.Clone(catalogue[3]), blank, WorkspaceLayout.Clone(catalogue[7])],
            Copies = [blank.Id], ActiveWorkspace = 1
        };
        var nothingOpen = new HashSet<string>(StringComparer.Ordinal);
        var reopened = WindowSessionRestoration.MainToReopen(main, catalogue, nothingOpen, nothingOpen)!;
        Check(reopened.Main && reopened.Workspaces.Select(t => t.Id).SequenceEqual([catalogue[3].Id, blank.Id, catalogue[7].Id]),
            "a reopened main window has the tabs it was closed with, not all twelve saved entries");
        Check(reopened.ActiveWorkspace == 1 && reopened.Copies.SetEquals(reopened.Workspaces.Select(t => t.Id))
            && reopened.SourceOf(reopened.Workspaces[0]) == catalogue[3].Id,
            "the active tab and all copies come back with their sources");
        catalogue[3].Name = "Edited while closed";
        // The record is reopened after its catalogue entry was renamed; the tab must keep Saved 3,
        // not take the new name.
        Check(WindowSessionRestoration.MainToReopen(reopened, catalogue, nothingOpen, nothingOpen)!.Workspaces[0].Name == "Saved 3",
            "a closed window keeps its own name when its launcher entry changes");

        // A tab open in another window is not opened a second time, and the remainder stays.
        var sharing = new HashSet<string>([catalogue[3].Id], StringComparer.Ordinal);
        var leaner = WindowSessionRestoration.MainToReopen(reopened, catalogue, sharing, nothingOpen)!;
        // With the first tab removed, the active index must shift from 1 to 0 so it still marks
        // the blank tab.
        Check(leaner.Workspaces.Select(t => t.Id).SequenceEqual([blank.Id, catalogue[7].Id]) && leaner.ActiveWorkspace == 0,
            "a tab open in another window is not opened twice");

        // With no usable record a tab whose entry has no open copy opens as a new copy of it.
        var opened = new HashSet<string>([catalogue[0].Id], StringComparer.Ordinal);
        var fresh = WindowSessionRestoration.MainToReopen(null, catalogue, nothingOpen, opened)!;
        var tab = fresh.Workspaces.Single();
        // Entry 0 already has an open copy, so entry 1 is the first one without; the new tab gets
        // a new id and entry 1 as its source.
        Check(fresh.Main && tab.Id != catalogue[1].Id && fresh.Copies.SetEquals([tab.Id])
            && fresh.SourceOf(tab) == catalogue[1].Id, "without a remembered main window, the first saved entry with no open copy opens as a new copy");

        // Every saved entry already has an open copy: nothing is created, Files is the right fallback.
        var allOpen = catalogue.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        Check(WindowSessionRestoration.MainToReopen(null, catalogue, nothingOpen, allOpen) is null,
            "with an open copy of every saved entry the host uses the Files fallback");
        Check(WindowSessionRestoration.MainToReopen(null, [], nothingOpen, nothingOpen) is null,
            "an empty catalogue leaves the host to open built-in Files");

        // A tab whose entry is gone keeps its layout; the tab just loses the source of its name.
        var removed = catalogue[7];
        var orphaned = WindowSessionRestoration.MainToReopen(reopened, catalogue.Where(t => t != removed).ToList(), nothingOpen, nothingOpen)!;
        // The removed entry's tab keeps its place as the third tab and stays a copy, but now has
        // no source.
        Check(orphaned.Workspaces.Count == 3 && orphaned.Copies.Contains(removed.Id) && orphaned.SourceOf(orphaned.Workspaces[2]) == "",
            "a tab whose launcher entry was removed keeps its layout and loses its source");

        // v20 settings load unchanged: the launcher's whole catalogue, no remembered main window.
        var v20 = new UserSettings { Version = 20, Workspaces = catalogue.Select(WorkspaceLayout.Clone).ToList(),
            Windows = [new WorkspaceWindowRecord { Workspaces = [WorkspaceLayout.Clone(catalogue[5])] }], FirstRunVersion = 1 };
        File.WriteAllText(Path.Combine(folder, "settings.json"), JsonSerializer.Serialize(v20));
        var loaded = UserSettings.Load(folder);
        Check(loaded.Version == 30 && loaded.LastMainWindow is null
            && loaded.Windows.Single().Workspaces.Single().Id == catalogue[5].Id && loaded.Workspaces.Count == 12,
            "version 20 settings load unchanged, with no remembered main window");

        // Bounded like a window record, copied on capture, and never sharing a tab with an open window.
        var shared = main.Copy();
        // This tab shares an id with the open window in the loaded settings, so saving must strip
        // it from the remembered main window.
        shared.Workspaces.Add(WorkspaceLayout.Clone(catalogue[5]));
        for (var i = 0; i < 20; i++)
        { var more = WorkspaceLayout.CreateTab("Blank"); shared.Workspaces.Add(more); shared.Copies.Add(more.Id); }
        loaded.LastMainWindow = shared;
        loaded.Save(folder);
        var reloaded = UserSettings.Load(folder);
        var fromSettings = reloaded.LastMainWindow;
        Check(fromSettings is not null && fromSettings.Main
            && !fromSettings.Workspaces.Any(t => t.Id == catalogue[5].Id)
            && fromSettings.Workspaces.Count <= 12
            && fromSettings.Workspaces[1].Id == blank.Id,
            "the remembered main window is bounded and never shares a tab with an open window");
        var writer = reloaded.Copy();
        writer.LastMainWindow!.Workspaces[1].Name = "Changed copy";
        Check(reloaded.LastMainWindow!.Workspaces[1].Name is "New tab", "the settings writer's capture owns the remembered main window");

        // Once a main window is open, it alone is restored and the remembered one is dropped: a name
        // can only persist in one window, so a stale copy in settings must never overwrite it.
        var liveMain = new WorkspaceWindowRecord { Main = true, Workspaces = [WorkspaceLayout.Clone(catalogue[0])] };
        // An open main window now exists, so saving must drop the remembered one.
        reloaded.Windows.Add(liveMain);
        reloaded.Save(folder);
        Check(UserSettings.Load(folder).LastMainWindow is null,
            "once a main window is open, the remembered one is dropped");
        // The window list and remembered main window are per-window state and must not be passed
        // between windows, while UI scale is.
        Check(!ApplicationHost.IsSharedOption(nameof(UserSettings.LastMainWindow))
            && !ApplicationHost.IsSharedOption(nameof(UserSettings.Windows))
            && ApplicationHost.IsSharedOption(nameof(UserSettings.UiScale)),
            "a window's stale copy of the remembered main window never overwrites the host's");
    }
}
