using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>Drives a real session through two maps and the way folders join and leave tracing.</summary>
public static class FileActivityCoverageTests
{
    /// <summary>
    /// Polls every 30 ms for state that settles in the background, giving up after 15 seconds.
    /// </summary>
    internal static async Task Until(Func<bool> condition, string what)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > 15_000)
                throw new TimeoutException($"File activity coverage: {what}");
            await Task.Delay(30);
        }
    }

    /// <summary>
    /// Runs a live session over two folders in two tabs and checks that tracing follows the open
    /// maps, not the active tab.
    /// </summary>
    public static async Task RunAsync(string runtime)
    {
        int checks = 0;
        void Check(bool value, string name)
        {
            if (!value)
                throw new InvalidOperationException($"File activity coverage: {name}");
            checks++;
        }

        // A directory of its own, so the SessionController's log and settings writes cannot end up
        // in the working directory when the run cancels and unwinds mid-way.
        var directory = Path.Combine(runtime, "coverage-" + Guid.NewGuid().ToString("N")[..8]);
        // first and second get one file each, so each map has something to trace.
        var data = Path.Combine(directory, "cache");
        var first = Path.Combine(directory, "first");
        var second = Path.Combine(directory, "second");
        foreach (var folder in new[] { data, first, second })
            Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(first, "a.txt"), "a");
        File.WriteAllText(Path.Combine(second, "b.txt"), "b");
        try
        {
            using var session = new SessionController(data);
            // Skips the initial scan so that opening the folders is what drives the maps live.
            await session.StartAsync(requestElevation: true, restoreWorkspace: false);
            var firstTab = session.ActiveTab;
            await session.OpenFolderAsync(first);
            await Until(() => session.Status.Root == first && session.Status.Phase == "Live", "the first map is live");
            var secondTab = WorkspaceLayout.CreateTab("Disk");
            secondTab.MapPanel.Folder = second;
            session.Settings.Workspaces.Add(secondTab);
            // Activating the new tab starts a second map.
            session.ActivateTab(secondTab);
            await Until(() => session.Status.Root == second && session.Status.Phase == "Live", "the second map is live");

            // Two maps of two folders: tracing covers both, and a map's probes and histories see only its own folder.
            session.SyncRoots([first, second]);
            await session.SetFileIoEnabledAsync(true);
            var snapshot = session.FileIo.Snapshot();
            // Besides the roots, expects HelperProcessId to be null, meaning no separate helper
            // process was started for tracing.
            Check(snapshot.Enabled && snapshot.Roots.Length == 2 && snapshot.Roots.Contains(first, StringComparer.OrdinalIgnoreCase) &&
                snapshot.Roots.Contains(second, StringComparer.OrdinalIgnoreCase) && session.Tracing.HelperProcessId is null,
                "tracing covers both maps' folders, not only the current tab's");
            // The session's published snapshot may trail the FileIo snapshot, so it is waited for.
            await Until(() => session.FileIoSnapshot.Roots.Length == 2, "the session publishes both folders");
            Check(session.FileIoSnapshot.Covers(first) && session.FileIoSnapshot.Within(second).RootPath == second,
                "each map sees its own folder's file activity");

            // Switching tabs changes nothing in tracing.
            session.ActivateTab(firstTab);
            await Until(() => session.Status.Root == first, "back to the first map");
            Check(session.FileIo.Snapshot().Roots.Length == 2, "switching tabs changes nothing in tracing");

            // Pausing one map's watching is saved with its folder and leaves tracing on, and closing
            // a map takes its folder out of tracing.
            session.CancelScan();
            await Until(() => session.Status.Phase == "Cancelled", "the first map stops watching");
            Check(session.FileIo.Snapshot().Enabled && !session.Watching &&
                session.Workspace.RootState(first) is { DiskMonitoring: false },
                "pausing one map's watching is saved with its folder and leaves file activity tracing on");
            // Closing means dropping the tab from the settings and then syncing the remaining
            // roots.
            session.Settings.Workspaces.Remove(secondTab);
            session.SyncRoots([first]);
            await Until(() => session.FileIo.Snapshot().Roots.Length == 1, "tracing follows a closed map");
            Check(session.FileIo.Snapshot() is { } remaining && remaining.Enabled && remaining.Roots.Single().Equals(first, StringComparison.OrdinalIgnoreCase),
                "closing a map takes its folder out of tracing, which goes on for the rest");
            await session.SetFileIoEnabledAsync(false);
            Check(!session.FileIo.Snapshot().Enabled, "and tracing still stops by hand");
        }
        finally
        {
            // Release the SQLite pool so the directory can be taken away, and leave it if a file is
            // still in use rather than letting the failure mask the coverage result.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
                // nothing of ours depends on it being gone.
            }
        }

        Console.WriteLine($"PASS {checks} file activity coverage checks.");
    }
}
