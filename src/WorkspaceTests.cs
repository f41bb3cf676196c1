/*
 * Runs an end-to-end recovery test of workspace persistence against a fresh folder tree under the
 * runtime directory. It writes a version-1 world file and settings, migrates them through
 * WorkspaceState, then drives several SessionController lifetimes that reopen, rescan, go offline
 * and cancel. Every assertion goes through a local Check that throws on failure and otherwise
 * counts a pass. WaitAsync polls state because session progress is asynchronous. The last three
 * sessions use the TestBeforeStart hook to park an open midway, so cancellation and tab switching
 * can be exercised at that exact point.
 */
namespace BrariVo;

using System.Diagnostics;
using System.Numerics;
using System.Text.Json;

public static class WorkspaceTests
{
    /// <summary>
    /// runtime is the base directory for the temporary tree, its caches and the final result file.
    /// </summary>
    public static async Task RunAsync(string runtime)
    {
        int checks = 0;
        // Check throws on the first failed assertion, so checks only counts assertions that were
        // reached and passed.
        void Check(bool condition, string description) { if (!condition) throw new InvalidOperationException("Workspace: " + description); checks++; }
        // The Guid suffix in "N" format gives each run its own directory, so a cache left by an
        // earlier run cannot affect Load.
        string testsRoot = Path.Combine(runtime, "workspace-tests-" + Guid.NewGuid().ToString("N"));
        string cache = Path.Combine(testsRoot, "cache");
        string root = Path.Combine(testsRoot, "tree");
        // The focus folder's name has non-ASCII characters, so saving and restoring focus is
        // tested with such a path.
        string focus = Path.Combine(root, "žemė");
        Directory.CreateDirectory(cache);
        Directory.CreateDirectory(focus);
        string keptPath = Path.Combine(focus, "kept.txt");
        // "before" is 6 bytes in UTF-8, which is why later checks expect Bytes == 6. The later
        // text "after - larger" is 14 bytes, matching Bytes == 14.
        File.WriteAllText(keptPath, "before");
        var oldSettings = new UserSettings { LastFolder = root, ProcessPathsOnly = false, Metric = AreaMetric.Files, FrameRateLimit = 30 };
        oldSettings.Save(cache);
        // This is the version-1 world.json shape: a camera, disk monitoring off, one cut path at
        // the focus folder and one alias root at the tree. The exact string is kept for a
        // byte-for-byte comparison after saving.
        string oldWorld = JsonSerializer.Serialize(new { SchemaVersion = 1, OpenFolderVisited = true, CameraX = 12f, CameraY = 2f, CameraZ = -5f, Scale = 88f, RotationX = 1.2f, RotationY = .6f, DiskMonitoring = false, HasSelection = false, SelectedKey = "old", CutPaths = new[] { new { Key = "old", SessionId = "disk-a", Path = focus } }, AliasRoots = new[] { new { SessionId = "disk-a", Kind = "disk", Path = root, Watch = false } } });
        File.WriteAllText(Path.Combine(cache, "world.json"), oldWorld);
        // The migrated state is expected to expose the tree as root and the cut path's folder as
        // focus, with both monitoring flags off.
        var migrated = WorkspaceState.Load(cache, oldSettings);
        Check(migrated.Root == root && migrated.Focus == focus && !migrated.DiskMonitoring && !migrated.ProcessMonitoring, "old world maps to one selected folder and paused monitoring");
        var camera = new CameraState();
        migrated.RestoreCamera(camera);
        Check(camera.Target == new Vector3(12,2,-5) && camera.Scale == 88, "legacy camera restored exactly");
        migrated.Save(cache);
        // An identical world.json shows that Save writes elsewhere. The later corruption test
        // targets workspace.json.
        Check(File.ReadAllText(Path.Combine(cache, "world.json")) == oldWorld, "migration leaves the archived world untouched");
        // Turning disk monitoring on before the first session lets StartAsync reach the "Live"
        // phase that the next wait expects.
        migrated.Root = root; migrated.Focus = focus; migrated.DiskMonitoring = true; migrated.Save(cache);
        long id;
        using (var session = new SessionController(cache))
        {
            await session.StartAsync(false, true);
            await WaitAsync(() => session.Status.Phase == "Live");
            Check(session.Focus == focus && session.Status.Bytes == 6 && session.Status.Files == 1, "saved root/focus reconcile and retain exact totals");
            // The index id of kept.txt is captured for two later uses: building a root-qualified
            // selection key and checking GetById after a restart.
            id = session.Disk.Get(keptPath).Id;
            session.SetSelection(EntityIdentity.Disk(root, false, id).Value);
            // CancelScan acts as Stop. The checks expect it to persist DiskMonitoring false for
            // the root, stop watching, and move the workspace to version 2 with the legacy
            // single-folder fields emptied.
            session.CancelScan();
            await WaitAsync(() => session.Status.Phase == "Cancelled");
            Check(session.Workspace.RootState(root)?.DiskMonitoring == false && !session.Watching, "Stop persists paused monitoring with the folder");
            Check(session.Workspace.Version == 2 && session.Workspace.Root.Length == 0 && session.Workspace.Focus.Length == 0 && session.Workspace.SelectedKey.Length == 0, "the version-1 single folder moved into the map and its tab, and is not kept");
            // The camera is captured and settings saved before Dispose, so the next session and
            // the reload at the end can read them.
            session.Workspace.CaptureCamera(camera); session.SaveSettings();
        }
        // The file grows to 14 bytes while no session runs. A paused reopening must still report
        // the cached 6 bytes until a rescan.
        File.WriteAllText(keptPath, "after - larger");
        using (var session = new SessionController(cache))
        {
            await session.StartAsync(false, true);
            // New disk and process roots begin paused; restoration must use its
            // metadata immediately without beginning an uncancellable collection.
            await WaitAsync(() => session.DiskSnapshot.Entries.Length != 0);
            Check(session.Status.Phase.Contains("Cached") && session.Status.Bytes == 6 && session.Status.Provisional, "paused reopening uses stored metadata without starting collection");
            Check(session.Focus == focus && session.SelectedKey == EntityIdentity.Disk(root, false, id).Value, "focus and root-qualified selection survive reopening");
            Check(session.Disk.GetById(id)?.Path == keptPath, "stable cache identity still resolves");
            // The delay gives any unwanted background collection time to change the totals. Bytes
            // staying at 6 shows nothing was started.
            await Task.Delay(550);
            Check(session.Status.Bytes == 6 && !session.ProcessEnabled, "paused disk/process controls remain paused");
            // The rescan is expected to pick up the 14 bytes, resume watching and persist
            // DiskMonitoring true, while keeping focus and selection.
            await session.RescanAsync();
            await WaitAsync(() => session.Status.Phase == "Live" && session.Status.Bytes == 14);
            Check(session.Focus == focus && session.SelectedKey == EntityIdentity.Disk(root, false, id).Value && session.Watching && session.Workspace.RootState(root)?.DiskMonitoring == true, "Rescan refreshes data without losing navigation");
            session.CancelScan(); session.SaveSettings();
        }
        // Moving the tree away makes the saved folder unavailable. The finally block moves it
        // back, so later sections that open root still find it.
        string offline = root + "-offline"; Directory.Move(root, offline);
        try
        {
            using var session = new SessionController(cache);
            await session.StartAsync(false, true);
            await WaitAsync(() => session.DiskSnapshot.Entries.Length != 0);
            Check(session.Status.Phase.Contains("unavailable") && session.Status.Bytes == 14, "unavailable folder remains inspectable from cache");
        }
        finally { Directory.Move(offline, root); }
        var restored = WorkspaceState.Load(cache, oldSettings); restored.RestoreCamera(camera);
        Check(camera.Target == new Vector3(12,2,-5) && camera.Scale == 88 && UserSettings.Load(cache).Metric == AreaMetric.Files, "camera/settings survive multiple source lifecycles");
        // A truncated "{" makes workspace.json unreadable. Load must then fall back to the
        // preserved world.json, which still names root.
        File.WriteAllText(Path.Combine(cache, "workspace.json"), "{"); Check(WorkspaceState.Load(cache, oldSettings).Root == root, "invalid workspace recovers through preserved legacy state");
        using (var session = new SessionController(Path.Combine(testsRoot, "cancel-cache")))
        {
            // Opening is deliberately blocked before disk work and directory
            // plans exist. Cancel that real boundary, then verify that a late
            // scan-ready cannot start the fake scan/live watcher it saved.
            session.Settings.ProcessPathsOnly = false;
            // RunContinuationsAsynchronously stops SetResult from running the awaiting
            // continuation inline, so the test keeps control of the order between cancelling and
            // releasing.
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The hook signals entered, then waits on release, which holds the open at that point
            // until the test lets it go.
            session.TestBeforeStart = async () => { entered.SetResult(); await release.Task; };
            var open = session.OpenFolderAsync(root);
            await entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Cancelling while the open is parked, then releasing and awaiting it, makes the late
            // continuation run. The check confirms it neither restarted monitoring nor went Live.
            session.CancelScan(); release.SetResult(); await open;
            Check(session.CancelRequested && session.Workspace.RootState(root)?.DiskMonitoring == false && session.Disk.Status.Phase != "Live", "late opens cannot restart a cancelled scan");
        }
        using (var session = new SessionController(Path.Combine(testsRoot, "activation-cache")))
        {
            // Start a different tab's folder, then immediately present an
            // empty selected tab. The next render must follow that tab's empty
            // map immediately instead of waiting for the saved folder's await.
            var original = session.ActiveTab;
            var replacement = WorkspaceLayout.CreateTab("Disk");
            session.Settings.Workspaces.Add(replacement);
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            session.TestBeforeStart = async () => { entered.SetResult(); await release.Task; };
            // Any failure is stored instead of thrown, so release and the await below always run
            // before the exception surfaces.
            var open = session.OpenFolderAsync(root); object? failure = null;
            try
            {
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
                session.ActivateTab(replacement, reopenMap: false);
                Check(session.ActiveTab == replacement && session.Status.Root.Length == 0 && session.Focus.Length == 0 && session.DiskSnapshot.Root.Length == 0 && !session.Opening && !session.CancelRequested && !session.Watching, "an empty map takes over immediately while a different tab's map is opening");
            }
            catch (Exception exception) { failure = exception; }
            // Release the abandoned open in every case so a failed assertion
            // cannot leave the loaded native library open during Dispose.
            release.TrySetResult();
            await open;
            session.TestBeforeStart = null;
            // ExceptionDispatchInfo rethrows the stored exception with its original stack trace,
            // after cleanup has finished.
            if (failure is Exception error) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            session.ActivateTab(original, reopenMap: false);
            // The wait expects the original tab's folder to become current again and opening to
            // finish, even though reopenMap is false.
            await WaitAsync(() => session.Status.Root == root && !session.Opening);
            Check(session.ActiveTab == original && session.Focus == root && original.MapPanel?.Folder == root, "switching back from an empty map restores the original tab's folder and focus");
        }
        using (var session = new SessionController(Path.Combine(testsRoot, "close-opening-cache")))
        {
            // Closing the only empty tab must not let its earlier TaskCompletion
            // continuation cancel the now-empty map immediately afterwards.
            var original = session.ActiveTab;
            var replacement = WorkspaceLayout.CreateTab("Disk");
            session.Settings.Workspaces.Add(replacement);
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var release = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            session.TestBeforeStart = async () => { entered.SetResult(); await release.Task; };
            var open = session.OpenFolderAsync(root); object? failure = null;
            try
            {
                await entered.Task.WaitAsync(TimeSpan.FromSeconds(10));
                session.ActivateTab(replacement, reopenMap: false);
                session.Settings.Workspaces.Remove(original);
                session.Settings.ActiveWorkspace = session.Settings.Workspaces.IndexOf(replacement);
                // Removing the original tab, pointing the active index at the replacement and
                // syncing an empty root set together stand in for closing the tab whose open is
                // still parked.
                session.SyncRoots([]);
            }
            catch (Exception exception) { failure = exception; }
            release.TrySetResult();
            await open;
            if (failure is Exception error) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            Check(session.ActiveTab == replacement && session.Status.Root.Length == 0 && session.Message.Length == 0, "closing a tab whose scan is opening leaves the active empty map without a cancellation message");
        }
        // This line is reached only when every check passed, so Success is always true and Checks
        // holds the total.
        File.WriteAllText(Path.Combine(runtime, "workspace-test-result.json"), JsonSerializer.Serialize(new { Success = true, Checks = checks }));
        Console.WriteLine($"PASS {checks} workspace recovery checks.");
    }
    /// <summary>
    /// Polls every 30 ms and throws TimeoutException after 15 seconds. The condition is tested
    /// before the first delay, so one that is already true returns at once.
    /// </summary>
    internal static async Task WaitAsync(Func<bool> condition) { var sw = Stopwatch.StartNew(); while (!condition()) { if (sw.ElapsedMilliseconds > 15000) throw new TimeoutException("Workspace reconciliation"); await Task.Delay(30); } }
}
