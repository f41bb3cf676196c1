/*
 * Checks how panel demand, the user's own monitoring switches and Pause all combine to start and
 * stop collectors. CompactUi.CollectorDemandOf is tested on workspace layouts first; then real
 * SessionController instances run in a scratch folder under runtime. The session steps build on
 * each other: each change is followed by Wait, which polls until the session reaches the expected
 * state. The scratch folder is deleted in finally after SQLite pools are cleared, since pooled
 * connections can keep database files open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>
/// Checks that the collectors run when a panel needs what they collect, stop when
/// nothing does, and respect the user's own pauses.
/// </summary>
public static class CollectorDemandTests
{
    /// <summary>
    /// runtime is only the parent of the scratch folder; all files this test writes stay below it.
    /// </summary>
    public static async Task RunAsync(string runtime)
    {
        int checks = 0;
        void Check(bool value, string name) { if (!value) throw new InvalidOperationException("Collector demand: " + name); checks++; }
        // CollectorDemand is compared by value; going by the World case below, its three flags
        // mean processes, network and performance readings.
        Check(CompactUi.CollectorDemandOf(WorkspaceLayout.Defaults(), null, null) == CollectorDemand.All,
            "the default workspaces need processes, network and performance readings");
        Check(CompactUi.CollectorDemandOf(new[] { WorkspaceLayout.CreateTab("Files") }, null, null) == new CollectorDemand(false, false, false),
            "a Files workspace alone needs no collector");
        var world = WorkspaceLayout.CreateTab("Blank");
        WorkspaceLayout.Add(world, PanelKind.World, null, DockZone.Right);
        Check(CompactUi.CollectorDemandOf(new[] { world }, null, null) == new CollectorDemand(true, true, false),
            "a World panel needs processes and network, not performance readings");
        var disk = WorkspaceLayout.CreateTab("Disk");
        disk.Context = new TabContext { ShowProcesses = false };
        // Removing every panel except the World panel, together with ShowProcesses false, must
        // leave no demand at all.
        foreach (var panel in disk.Panels.Where(p => p.Kind != PanelKind.World).ToList()) WorkspaceLayout.Remove(disk, panel.Id);
        Check(CompactUi.CollectorDemandOf(new[] { disk }, null, null) == new CollectorDemand(false, false, false),
            "a map that hides programs needs neither processes nor network");
        // Eight hex characters of a new GUID keep each run's scratch folder separate.
        var owned = Path.Combine(runtime, "demand-" + Guid.NewGuid().ToString("N")[..8]);
        var cache = Path.Combine(owned, "cache");
        var folder = Path.Combine(owned, "folder");
        Directory.CreateDirectory(cache); Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
        try
        {
            var older = Path.Combine(owned, "older");
            Directory.CreateDirectory(older);
            // Settings saved at version 8 and a workspace with network monitoring off; loading
            // them must turn monitoring on and raise Version to 30.
            File.WriteAllText(Path.Combine(older, "settings.json"), "{\"Version\":8}");
            new WorkspaceState { Version = 2, NetworkMonitoring = false }.Save(older);
            using (var upgraded = new SessionController(older))
            {
                Check(upgraded.Settings.Version == 30 && upgraded.Workspace.NetworkMonitoring,
                    "an older install's network monitoring is turned on once by settings version 9");
                // This off switch is saved, so reopening the same folder must keep it off, which
                // shows the upgrade acts only once.
                await upgraded.SetNetworkMonitoringAsync(false);
            }
            using (var again = new SessionController(older))
            {
                Check(!again.Workspace.NetworkMonitoring, "after that, the user's own pause is kept");
            }

            using var session = new SessionController(cache);
            await session.StartAsync(false, true);
            await Wait(() => session.ProcessEnabled, "processes start");
            await Wait(() => session.NetworkSnapshot.Enabled, "network starts by itself");
            // Network must run from the start only because a panel needs it, and the session must
            // have no tracing helper process id.
            Check(session.Workspace.NetworkMonitoring && session.Tracing.HelperProcessId == null,
                "network runs while a panel needs it from the start, without administrator rights");
            await session.SetNetworkMonitoringAsync(false);
            await Wait(() => !session.NetworkSnapshot.Enabled, "the user's network pause");
            Check(!session.Workspace.NetworkMonitoring, "the user can still pause it");

            // With no demand, processes stop and Machine pauses, the mode text gives the reason,
            // and Workspace.ProcessMonitoring stays true.
            session.SetDemand(new CollectorDemand(false, false, false));
            await Wait(() => !session.ProcessEnabled && session.Machine.Paused
                && session.ProcessSnapshot.Mode.Contains("no panel needs it"), "idle when no panel needs them");
            Check(session.ProcessSnapshot.Mode.Contains("no panel needs it") && session.Workspace.ProcessMonitoring,
                "an idle collector says why, and the user's choice is unchanged");

            session.SetDemand(CollectorDemand.All);
            await Wait(() => session.ProcessEnabled && !session.Machine.Paused, "start again when a panel needs them");
            Check(true, "collectors start again when a panel needs them");

            // With full demand, the user's pause must still stop processes and show as a pause
            // rather than as idle.
            await session.SetProcessMonitoringAsync(false);
            await Wait(() => session.ProcessSnapshot.Mode.Contains("monitoring paused"), "the user's pause shows");
            Check(!session.ProcessEnabled && !session.Workspace.ProcessMonitoring, "the user's pause wins over what panels need");
            await session.SetProcessMonitoringAsync(true);
            await Wait(() => session.ProcessEnabled && !session.ProcessSnapshot.Mode.Contains("paused"), "resumed");
            Check(session.Workspace.ProcessMonitoring, "and resuming starts them again");
            await session.SetNetworkMonitoringAsync(true);
            await Wait(() => session.NetworkSnapshot.Enabled, "network on");
            Check(true, "resumed, network runs while a panel needs it");

            // Only network demand is dropped: network goes idle while Workspace.NetworkMonitoring
            // stays on.
            session.SetDemand(new CollectorDemand(true, false, true));
            await Wait(() => !session.NetworkSnapshot.Enabled, "network idle");
            Check(session.Workspace.NetworkMonitoring, "network goes idle when no panel shows connections, and stays turned on");
            session.SetDemand(CollectorDemand.All);
            await Wait(() => session.NetworkSnapshot.Enabled, "network back");
            Check(true, "and runs again when one does");

            // A live folder is needed so Pause all can be seen cancelling the map's watching as
            // well as the collectors.
            await session.OpenFolderAsync(folder);
            await Wait(() => session.Status.Phase == "Live", "the map's folder is live");
            await session.SetPausedAllAsync(true);
            await Wait(() => !session.ProcessEnabled && !session.NetworkSnapshot.Enabled && session.Machine.Paused
                && session.Status.Phase == "Cancelled" && session.ProcessSnapshot.Mode.Contains("paused with everything"), "everything pauses");
            Check(session.PausedAll && session.ProcessSnapshot.Mode.Contains("paused with everything")
                && session.Workspace.ProcessMonitoring && session.Workspace.NetworkMonitoring,
                "Pause all stops every collector and the map's watching, and keeps the user's own choices");
            // RootState may return null; ?? true counts a folder with no saved state as not
            // paused.
            Check(session.Workspace.RootState(folder)?.DiskMonitoring ?? true,
                "Pause all is not saved as the map's own pause");
            await session.SetPausedAllAsync(false);
            await Wait(() => session.ProcessEnabled && session.NetworkSnapshot.Enabled && !session.Machine.Paused
                && session.Status.Phase == "Live", "everything resumes");
            Check(!session.PausedAll, "Resume all starts collectors and the map's watching again");
            await session.SetNetworkMonitoringAsync(false);
        }
        finally
        {
            // Clearing pools releases pooled SQLite file handles before the delete; an IOException
            // from the delete is ignored.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(owned, true); }
            catch (IOException) { }
        }

        Console.WriteLine($"PASS {checks} collector demand checks.");
    }

    /// <summary>
    /// A bound rather than a delay; every iteration yields at least once, since
    /// a busy loop with no await could not observe the collectors at all.
    /// </summary>
    internal static async Task Wait(Func<bool> condition, string what)
    {
        // The condition is tested before any delay, so a state that already holds returns at once;
        // otherwise it polls every 30 ms and gives up after 15 seconds.
        var stopwatch = Stopwatch.StartNew();
        while (!condition())
        {
            if (stopwatch.ElapsedMilliseconds > 15000) throw new System.TimeoutException("Collector demand: " + what);
            await Task.Delay(30);
        }
    }
}
