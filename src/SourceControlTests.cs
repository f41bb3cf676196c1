/*
 * Drives a SessionController's process, network and file I/O monitoring switches end to end, using
 * a scratch cache folder under the given runtime directory. One session pauses, resumes, retries
 * and repeats commands, including duplicates queued through CompactUi and concurrent pairs, and
 * checks that identities, history and other sources survive each step with no helper process id
 * set. Two further sessions on the same cache check which preferences are restored. A last session
 * on its own folder is disposed while commands are still queued. Each check throws on its first
 * failure, and Eventually polls for state that is published asynchronously.
 */
using System.Threading.Channels;

namespace BrariVo;
public static class SourceControlTests
{
    public static async Task RunAsync(string runtime)
    {
        // The GUID-named parent keeps every run's cache, fixture tree and closing cache apart;
        // cache and tree are siblings inside it.
        var cache = Path.Combine(runtime,$"source-controls-{Guid.NewGuid():N}",
            "cache");
        var root = Path.Combine(Path.GetDirectoryName(cache)!,"tree");
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root,"kept.txt"),"fixture");
        int checks=0;
        // Throws with the detail on failure and counts only passed checks, so the final PASS line
        // reports how many assertions held.
        void Assert(bool condition,string detail)
        {if(!condition)throw new InvalidOperationException("Source controls: "+detail);checks++;}
        using(var session=new SessionController(cache))
        {
            await session.StartAsync(false,true);
            // Waits until this test's own process shows up in a sample; its Key is kept to prove
            // later that pausing and restarting keep the same identity.
            await Eventually(()=>session.ProcessSnapshot.Processes.Any(p => p.Pid == Environment.ProcessId),"initial process sample");
            var ownKey=session.ProcessSnapshot.Processes.First(p => p.Pid == Environment.ProcessId).Key;
            Assert(session.Status.Root.Length == 0 && !session.Tracing.HelperProcessId.HasValue,
                "processes start without root or elevation");
            await session.SetNetworkMonitoringAsync(false,false);
            await session.SetProcessMonitoringAsync(false,false);
            // Both disables are awaited, but the paused mode is published later, so this polls for
            // it rather than checking once.
            await Eventually(()=>session.ProcessSnapshot.Mode.Contains("paused"),"paused publication");
            // Captured after the pause, so the later comparison shows that redundant disables
            // neither drop nor add rows.
            var retained=session.ProcessSnapshot.Processes.Select(p => p.Key).ToHashSet();
            // The no-op callbacks keep the UI passive; Run only queues the two repeated disables,
            // and DispatchCommandsAsync drains them before disposal.
            using(var ui=new CompactUi(session,()=>{},()=>{},()=>{},false))
            {
                ui.Run(()=>session.SetProcessMonitoringAsync(false,false));
                ui.Run(()=>session.SetProcessMonitoringAsync(false,false));
                await ui.DispatchCommandsAsync();
            }
            // Redundant disables must be semantic no-ops before queueing a
            // source invalidation; pausing must not destroy observed identity.
            await Task.Delay(300);
            Assert(retained.Contains(ownKey) && retained
                .SetEquals(session.ProcessSnapshot.Processes.Select(p => p.Key)),
                "queued duplicate pauses retain all cached identities");
            // Paused rows keep their identity but carry no valid measurements; the
            // null-conditional checks accept rows with no I/O or GPU data.
            Assert(session.ProcessSnapshot.Processes.All(p =>
                !p.CpuValid && !p.MemoryValid && p.Io?.Valid != true && p.Gpu?.Valid != true),
                "paused measurements remain invalid");
            Assert(!session.ProcessEnabled && !session.Workspace.ProcessMonitoring,
                "pause publishes and persists its requested state");
            await session.RetryProcessTracingAsync();
            Assert(!session.ProcessEnabled && !session.Tracing.HelperProcessId.HasValue,
                "tracing retry does not restart a paused process source");
            // Two concurrent enables must settle on one running source rather than racing into
            // two.
            await Task.WhenAll(session.SetProcessMonitoringAsync(true,false),
                session.SetProcessMonitoringAsync(true,false));
            await Eventually(()=>session.ProcessSnapshot.Processes
                .Any(p => p.Pid == Environment.ProcessId) &&
                !session.ProcessSnapshot.Mode.Contains("paused"),"resumed process sample");
            // Records a marked activity so the next resume can be shown not to wipe the activity
            // store.
            session.ActivityStore.Append("control-fixture",new[]{new WorldActivity(
                1,ActivityKind.Modified,"",null,DateTime.UtcNow,DateTime.UtcNow,"fixture",
                "retained history",null,null)},null);
            // The revision may advance after another start but must never fall below this captured
            // value.
            var running=session.Processes.Snapshot();
            await session.SetProcessMonitoringAsync(true,false);
            Assert(session.Processes.Snapshot().Revision >= running.Revision &&
                session.Processes.Snapshot().Processes.Any(process => process.Key == ownKey),
                "repeated start keeps the active process table and lifetime identity");
            Assert(session.ActivityStore.Read(120).Any(activity =>
                activity.Origin == "control-fixture" &&
                activity.Activity.Detail == "retained history"),"repeated resume preserves recorded history");
            // Network and file I/O are still off here, so these retries must stay no-ops.
            await session.RetryNetworkTracingAsync();
            await session.RetryFileIoTracingAsync();
            Assert(session.ProcessEnabled && !session.Network.Snapshot().Enabled &&
                !session.FileIo.Snapshot().Enabled && !session.Tracing.HelperProcessId.HasValue,
                "disabled-source retries neither enable them nor elevate the active process source");
            // Port 0 lets the OS pick a free loopback port, read back below; a listening socket
            // gives the network source a flow owned by this process to find.
            var listener=new System.Net.Sockets.TcpListener(
                System.Net.IPAddress.Loopback,0);
            listener.Start();
            int port=((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            await Task.WhenAll(session.SetNetworkMonitoringAsync(true,false),
                session.SetNetworkMonitoringAsync(true,false));
            await Eventually(()=>session.NetworkSnapshot.Flows.Any(f =>
                f.Pid == Environment.ProcessId && f.LocalPort == port),
                "local endpoint sample");
            var network=session.Network.Snapshot();
            await session.SetNetworkMonitoringAsync(true,false);
            Assert(session.Network.Snapshot().Revision>=network.Revision &&
                session.Network.Snapshot().Flows.Any(flow => flow.LocalPort == port),
                "repeated network start retains observed endpoints");
            // Pausing and retrying the process source while network is on checks that the two
            // sources do not share a switch.
            await session.SetProcessMonitoringAsync(false,false);
            await session.RetryProcessTracingAsync();
            Assert(session.Network.Snapshot().Enabled && !session.Tracing.HelperProcessId.HasValue,
                "network remains independent of process pause and retry");
            await Task.WhenAll(session.SetNetworkMonitoringAsync(false,false),
                session.SetNetworkMonitoringAsync(false,false));
            await Eventually(()=>!session.NetworkSnapshot.Enabled,
                "network pause publication");
            Assert(!session.Workspace.NetworkMonitoring,
                "duplicate network pauses persist disabled state");
            await session.SetNetworkMonitoringAsync(true,false);
            await Eventually(()=>session.NetworkSnapshot.Enabled,
                "network restart publication");
            Assert(session.Workspace.NetworkMonitoring,
                "network restart publishes and persists enabled state");
            // The folder scan must reach Live before file I/O tracing is enabled against it.
            await session.OpenFolderAsync(root);
            await Eventually(()=>session.Status.Phase == "Live","fixture root scan");
            await session.SetFileIoEnabledAsync(true,false);
            await session.RetryProcessTracingAsync();
            Assert(session.FileIo.Snapshot().Enabled && session.Network.Snapshot().Enabled &&
                !session.Tracing.HelperProcessId.HasValue,
                "paused process retry preserves other enabled capabilities without elevation");
        }
        // A new controller on the same cache reads the persisted workspace: process paused and
        // network on carry over, but file I/O does not.
        using(var restored=new SessionController(cache))
        {
            await restored.StartAsync(false,true);
            await Eventually(()=>restored.NetworkSnapshot.Enabled,"restored network monitoring");
            Assert(!restored.ProcessEnabled && restored.Workspace.NetworkMonitoring &&
                !restored.FileIo.Snapshot().Enabled && !restored.Tracing.HelperProcessId.HasValue,
                "workspace restores independent preferences without elevation or file I/O tracing");
            // Leaves network paused as well, so the next restart checks that both pauses persist.
            await restored.SetNetworkMonitoringAsync(false,false);
        }
        using(var restored=new SessionController(cache))
        {
            await restored.StartAsync(false,true);
            Assert(!restored.ProcessEnabled && !restored.Network.Snapshot().Enabled &&
                !restored.FileIo.Snapshot().Enabled && !restored.Tracing.HelperProcessId.HasValue,
                "paused process and network preferences survive another restart");
        }
        // Uses a separate cache so this shutdown test cannot change the preferences checked above.
        var closing=new SessionController(Path.Combine(
            Path.GetDirectoryName(cache)!,"closing"));
        await closing.StartAsync(false,true);
        // 16 rounds of 5 commands give 80 tasks, started and not awaited, so many are still queued
        // when Dispose runs.
        var pending=Enumerable.Range(0,16).SelectMany(_ => new[]
        {closing.SetProcessMonitoringAsync(false,false),closing.RetryProcessTracingAsync(),
            closing.SetNetworkMonitoringAsync(true,false),
            closing.SetNetworkMonitoringAsync(false,false),
            closing.RetryFileIoTracingAsync()}).ToArray();
        // Dispose runs on the thread pool with a 15 second bound; going over throws
        // TimeoutException and fails the run.
        await Task.Run(closing.Dispose).WaitAsync(TimeSpan.FromSeconds(15));
        // Cancellation is the expected outcome for queued commands and is ignored; any other
        // exception, including a 5 second timeout, ends the test.
        foreach(var task in pending)
            try { await task.WaitAsync(TimeSpan.FromSeconds(5)); }
            catch(OperationCanceledException) { }
        Assert(pending.All(t => t.IsCompleted) && !closing.Tracing.HelperProcessId.HasValue,
            "shutdown joins active commands and cancels queued commands without a helper");
        Console.WriteLine($"PASS {checks} source control checks.");
    }
    /// <summary>
    /// Checks the condition before each wait, so a condition that already holds returns at once;
    /// otherwise it polls every 25 ms and throws TimeoutException with the detail once more than
    /// 15000 ms have passed.
    /// </summary>
    internal static async Task Eventually(Func<bool> condition,string detail)
    {
        var timer=System.Diagnostics.Stopwatch.StartNew();
        while(!condition())
        {
            if(timer.ElapsedMilliseconds>15000)throw new TimeoutException(detail);
            await Task.Delay(25);
        }
    }
}
