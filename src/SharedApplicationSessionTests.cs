/*
 * Checks one ApplicationSession owner serving two views over a temporary folder tree, which it
 * deletes afterwards. Collectors, disk sources, browser watches and collection demand are expected
 * to be shared and unioned across views, while focus, selection and prepared scenes stay per view.
 * The steps depend on each other and run in order: create views, open the same root, navigate,
 * show folders, raise demand, close the left view, cancel a queued root, then close the right
 * view. Background work settles asynchronously, so most conditions are polled with Eventually
 * before the matching require.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>One owned collector graph, two visual sessions: no duplicated collectors or watches.</summary>
public static class SharedApplicationSessionTests
{
    public static async Task RunAsync(string runtime)
    {
        // Counts passed requires for the PASS line; a failed one throws at once.
        int checks = 0;
        void require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("Shared application session: " + message);
            checks++;
        }

        // Eight hex characters of a fresh Guid give each run its own directory under runtime.
        string owned = Path.Combine(runtime, "shared-session-" + Guid.NewGuid().ToString("N")[..8]);
        // Two sibling subfolders, each with one file, let focus and visible-folder watches point
        // at different folders under one root.
        string root = Path.Combine(owned, "folder"), first = Path.Combine(root, "first"), second = Path.Combine(root, "second");
        Directory.CreateDirectory(first);
        Directory.CreateDirectory(second);
        File.WriteAllText(Path.Combine(first, "one.txt"), "one");
        File.WriteAllText(Path.Combine(second, "two.txt"), "two");
        try
        {
            using var owner = new ApplicationSession(Path.Combine(owned, "data"));
            require(owner.ViewCount == 0 && owner.Demand == new CollectorDemand(false, false, false),
                "a resident owner without views has no collection demand");
            // The views differ only in scan mode, so opening the same root later shows whether a
            // narrow source is upgraded rather than duplicated.
            using var left = owner.CreateView(Settings(owner, MapScanMode.ProcessPaths), "left");
            using var right = owner.CreateView(Settings(owner, MapScanMode.Full), "right");
            require(left.Processes == right.Processes && left.Network == right.Network && left.FileIo == right.FileIo
                && left.Machine == right.Machine, "windows borrow exactly the same physical collectors");
            require(left.Disks == right.Disks && left.Browser == right.Browser && left.ActivityStore == right.ActivityStore
                && left.ScanRecipes == right.ScanRecipes, "disk, browser, history and scan-query ownership is shared");
            // All-false demand keeps collectors idle until the demand section further down.
            left.SetDemand(new CollectorDemand(false, false, false));
            right.SetDemand(new CollectorDemand(false, false, false));
            await left.StartAsync(false, false);
            await right.StartAsync(false, false);

            int opens = 0;
            // Interlocked is used because the hook may run off the test thread; the count expected
            // later is 2: the scoped scan plus one upgrade.
            left.TestBeforeStart = () => { Interlocked.Increment(ref opens); return Task.CompletedTask; };
            await left.OpenFolderAsync(root);
            await Eventually(() => left.Status.Phase == "Live", "initial scoped scan");
            await right.OpenFolderAsync(root);
            await Eventually(() => left.Status.Phase == "Live" && right.Status.Phase == "Live"
                && !right.Status.ProcessPathsOnly, "full coverage upgrade shared by both views");
            require(left.Disk == right.Disk && owner.Disks.OpenCount == 1, "the same folder has one physical source");
            require(opens == 2, "a narrow scan upgrades once when another view requests full coverage");
            // Re-activating the narrower map is expected neither to reopen the source nor to set
            // ProcessPathsOnly again.
            left.ActivateTab(left.ActiveTab, false, false);
            await left.ActivateMapAsync(left.ActiveTab, false);
            require(opens == 2 && !left.Disk.Status.ProcessPathsOnly, "a narrower consumer does not reopen or downgrade the broader source");

            left.SetFocus(first);
            right.SetFocus(second);
            left.SetSelection("left-selection");
            right.SetSelection("right-selection");
            SceneSnapshot leftScene = null, rightScene = null;
            await Eventually(() =>
            {
                // TakePendingScene consumes the scene, so `??` keeps the last one taken; without
                // it a later poll that returns null would lose a scene already seen.
                leftScene = left.TakePendingScene() ?? leftScene;
                rightScene = right.TakePendingScene() ?? rightScene;
                return leftScene?.Focus == first && rightScene?.Focus == second;
            }, "independent scene preparation");
            require(left.Focus == first && right.Focus == second && left.SelectedKey == "left-selection"
                && right.SelectedKey == "right-selection", "navigation and selection stay independent");
            require(!ReferenceEquals(leftScene, rightScene), "each view owns its own prepared scene and consuming mailbox");

            left.ShowFolders([first]);
            right.ShowFolders([second]);
            // Each view shows one distinct folder, so a count of 2 means the owner watches the
            // union.
            await Eventually(() => owner.Browser.Watching == 2, "union of visible folder watches");
            require(owner.Browser.Watching == 2, "one view cannot replace the other's visible-folder watches");

            left.SetDemand(CollectorDemand.All);
            right.SetDemand(new CollectorDemand(false, false, false));
            await Eventually(() => owner.ProcessEnabled && !owner.Machine.Paused, "union collection starts");
            // Right's all-false demand arrives after left's All, yet the owner keeps All.
            require(owner.Demand == CollectorDemand.All, "a quiet window cannot disable another window's collectors");

            left.Dispose(); // outside `using`: subsequent dispose is an idempotent no-op
            // Only left's watch and All demand go, leaving right's single watch and all-false
            // demand: processes off, machine paused.
            await Eventually(() => owner.ViewCount == 1 && owner.Browser.Watching == 1
                && !owner.ProcessEnabled && owner.Machine.Paused, "closing one view removes only its demands");
            require(right.Disk.Status.Phase == "Live" && owner.Disks.OpenCount == 1,
                "closing one window does not cancel a physical scan still in use");
            File.WriteAllText(Path.Combine(second, "after-close.txt"), "survivor");
            await Eventually(() => right.Disk.Get(Path.Combine(second, "after-close.txt")) != null,
                "surviving window observes a later file change");
            // Passing true only counts the step; the real check is the Eventually above.
            require(true, "the surviving window's shared source stays live after origin closure");

            using (var queued = owner.AcquireRoot(right, root))
            {
                // The revision is read before CancelRoot, so passing it into EnsureRootAsync lets
                // that call see a cancel issued after the root was queued.
                int before = queued.Shared.CancellationRevision;
                owner.CancelRoot(queued);
                bool cancelledBeforeStart = false;
                try { await owner.EnsureRootAsync(queued, DiskScanScope.Full, true, true, CancellationToken.None, before); }
                catch (OperationCanceledException) { cancelledBeforeStart = true; }
                // opens still 2 confirms the cancelled open never started.
                require(cancelledBeforeStart && !queued.Monitoring && opens == 2,
                    "Stop before a queued open begins cannot be undone by that open's monitor request");
            }

            right.Dispose(); // outside `using`: subsequent dispose is an idempotent no-op
            await Eventually(() => owner.ViewCount == 0 && owner.Browser.Watching == 0
                && owner.Demand == new CollectorDemand(false, false, false), "last view releases watch and collection demand");
            // Counts the check that the Eventually above already proved.
            require(true, "a windowless owner retains no view-driven collection or listing watch");
        }
        finally
        {
            // Clearing pooled Sqlite connections releases their files before the directory is
            // deleted.
            SqliteConnection.ClearAllPools();
            // IOException is swallowed so a failed cleanup does not replace the test's own
            // outcome.
            try { Directory.Delete(owned, true); } catch (IOException) { }
        }

        Console.WriteLine($"PASS {checks} shared application session checks.");
    }

    /// <summary>
    /// The condition is tested before any delay, so an already-true condition returns at once;
    /// otherwise it is rechecked every 30 ms until 15 s pass, and side effects in it run on each
    /// check.
    /// </summary>
    internal static async Task Eventually(Func<bool> condition, string message)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(15))
                throw new TimeoutException("Shared application session: " + message);
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// A copy of the owner's settings with a single blank tab whose only added panel is a FolderMap
    /// in the given mode; index 0 selects that tab.
    /// </summary>
    internal static UserSettings Settings(ApplicationSession owner, MapScanMode mode)
    {
        UserSettings settings = owner.Settings.Copy();
        WorkspaceTab tab = WorkspaceLayout.CreateTab("Blank");
        WorkspaceLayout.Add(tab, PanelKind.FolderMap).ScanMode = mode;
        tab.Context = new TabContext { ShowProcesses = false };
        settings.Workspaces = [tab];
        settings.ActiveWorkspace = 0;
        return settings;
    }
}
