/*
 * Self-tests for the network monitor. RunAsync feeds synthetic observations at fixed timestamps
 * into NetworkTable to check counters, rolling one-second rates, staleness, closing, expiry, PID
 * reuse and capacity limits. It then checks the bounded IPC line reader and tracing-command JSON,
 * and runs a real NetworkSource in its unelevated endpoint fallback against loopback sockets.
 * RunLiveAsync asks for the elevated trace, sends known loopback TCP and UDP traffic, and polls
 * snapshots until this process's flows show those byte counts. It records every check, writes them
 * to JSON and then throws if any failed. Both tests rely on polling helpers; UntilLive returns
 * false on timeout, while WaitUntil throws.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BrariVo;

public static class NetworkTests
{
    /// <summary>
    /// One result row serialized into network-live.json. State is "passed" or "failed", and
    /// Milliseconds is null when no stopwatch was given.
    /// </summary>
    private sealed record LiveCheck(string Test, string State, string Detail, double? Milliseconds = null);
    /// <summary>
    /// The observed count must be at least the bytes sent, plus a tolerance of the larger of 512
    /// bytes or 10%. For 262144 expected that is 26214, so 262144..288358 passes; for 16384 it is
    /// 1638; for 100 it is 512.
    /// </summary>
    private static bool BoundedBytes(long observed, long expected) =>
        observed >= expected && observed <= expected + Math.Max(512, expected / 10);
    /// <summary>
    /// Matches only this process's flows by protocol and both ports. If several entries match, it
    /// takes the one with the most total bytes; it returns null when none match.
    /// </summary>
    private static NetworkFlow? Find(NetworkSource source, string protocol, int local, int remote) =>
        source.Snapshot().Flows
            .Where(f => f.Pid == Environment.ProcessId && f.Protocol == protocol && f.LocalPort == local && f.RemotePort == remote)
            .OrderByDescending(f => f.SentBytes + f.ReceivedBytes)
            .FirstOrDefault();
    /// <summary>
    /// An ArgumentException means no process has that id, so it counts as exited. A Win32Exception,
    /// raised when the process cannot be queried, counts as still running, so the caller keeps
    /// waiting until its timeout.
    /// </summary>
    private static bool HasExited(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return process.HasExited; }
        catch (ArgumentException) { return true; }
        catch (Win32Exception) { return false; }
    }
    /// <summary>
    /// Polls every 25 ms and returns false on timeout instead of throwing, so the caller can record
    /// a failure and go on.
    /// </summary>
    private static async Task<bool> UntilLive(Func<bool> condition, TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed >= timeout) return false;
            await Task.Delay(25);
        }
        return true;
    }
    /// <summary>
    /// Live capture through the administrator trace (Windows only; it asks for elevation): known
    /// loopback traffic of this process must reach its TCP and UDP flows with the bytes it sent
    /// and received, and the helper must end once capture ends. Every check is written to
    /// network-live.json; any that did not pass fails the run.
    /// </summary>
    public static async Task RunLiveAsync(string runtimeDirectory)
    {
        // The process source and the final JSON write both use this directory.
        Directory.CreateDirectory(runtimeDirectory);
        var results = new List<LiveCheck>();
        void Record(string test, bool passed, string detail, Stopwatch? watch = null) =>
            results.Add(new LiveCheck(test, passed ? "passed" : "failed", detail, watch?.Elapsed.TotalMilliseconds));
        // Read inside the using block but checked after it, once the coordinator has been
        // disposed.
        int? helper = null;
        using (var coordinator = new TracingCoordinator())
        using (var processes = new ProcessSource(runtimeDirectory, coordinator))
        using (var network = new NetworkSource(coordinator, processes))
        {
            var watch = Stopwatch.StartNew();
            // Asks for the elevated trace, which can show an elevation prompt.
            await network.StartAsync(requestElevation: true);
            // The wait covers the elevation prompt and the helper's start.
            bool live = await UntilLive(() => coordinator.NetworkLive, TimeSpan.FromSeconds(60));
            // Taken after the wait, so it reflects whether a helper actually started.
            helper = coordinator.HelperProcessId;
            // Passes only when the trace is live and reports traffic. The detail shows the mode on
            // success and the error otherwise.
            Record("elevated network trace", live && network.Snapshot().TrafficAvailable,
                live ? network.Snapshot().Mode : network.Snapshot().Error ?? "no live trace", watch);
            // The byte checks run only with a live trace; otherwise only the trace and helper-exit
            // rows are recorded.
            if (live)
            {
                // 256 KiB out and 64 KiB back. The counts differ, so swapped directions would fail
                // the bound check.
                const int sent = 256 * 1024, received = 64 * 1024;
                // Port 0 lets the OS choose a free port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                try
                {
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    using var client = new TcpClient();
                    // Accept is pending before the connect, so the connect completes against it.
                    var accept = listener.AcceptTcpClientAsync();
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    using var server = await accept;
                    // The flow is matched from the client side: its local port is this ephemeral
                    // port and its remote port is the listener's.
                    int local = ((IPEndPoint)client.Client.LocalEndPoint!).Port;
                    await client.GetStream().WriteAsync(new byte[sent], 0, sent);
                    // Each side reads everything before the next step, so all bytes have crossed
                    // the socket before timing starts.
                    await ReadExactly(server.GetStream(), sent);
                    await server.GetStream().WriteAsync(new byte[received], 0, received);
                    await ReadExactly(client.GetStream(), received);
                    // The recorded time measures the delay from finished traffic to the flow
                    // showing it.
                    watch.Restart();
                    bool tcp = await UntilLive(() => Find(network, "TCP", local, port) is { } f
                        && BoundedBytes(f.SentBytes, sent) && BoundedBytes(f.ReceivedBytes, received), TimeSpan.FromSeconds(10));
                    // Queried again for the detail text. A null flow leaves the counts blank.
                    var flow = Find(network, "TCP", local, port);
                    Record("tcp bytes", tcp,
                        $"sent {flow?.SentBytes} of {sent}, received {flow?.ReceivedBytes} of {received}", watch);
                }
                finally { listener.Stop(); }

                // Both UDP sockets are bound to loopback, so their ports are known before sending.
                using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                using var sender = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                var to = (IPEndPoint)receiver.Client.LocalEndPoint!;
                int from = ((IPEndPoint)sender.Client.LocalEndPoint!).Port;
                const int datagrams = 16, size = 1024;
                // 16 datagrams of 1024 bytes make 16384 bytes. The receiver never reads, so only
                // the sender's sent bytes are checked.
                for (int i = 0; i < datagrams; i++) await sender.SendAsync(new byte[size], size, to);
                watch.Restart();
                bool udp = await UntilLive(() => Find(network, "UDP", from, to.Port) is { } f
                    && BoundedBytes(f.SentBytes, datagrams * size), TimeSpan.FromSeconds(10));
                Record("udp bytes", udp, $"sent {Find(network, "UDP", from, to.Port)?.SentBytes} of {datagrams * size}", watch);
            }
            // Stops capture before the using block disposes the sources and the coordinator.
            await network.StopAsync();
        }
        // Capture is over and the coordinator is gone, so its elevated helper must end too.
        var ended = Stopwatch.StartNew();
        // A null helper passes at once; otherwise the check waits up to 15 s for that PID to exit.
        Record("helper exit", helper is not { } pid || await UntilLive(() => HasExited(pid), TimeSpan.FromSeconds(15)),
            helper is null ? "no helper was started" : "PID " + helper, ended);
        // Written before any throw, so failed runs still leave their results.
        File.WriteAllText(Path.Combine(runtimeDirectory, "network-live.json"),
            JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true }));
        // Any state other than "passed" counts as failed.
        var failed = results.Where(r => r.State != "passed").ToArray();
        if (failed.Length > 0)
            throw new InvalidOperationException("Network live test: " +
                string.Join("; ", failed.Select(r => r.Test + " (" + r.Detail + ")")));
        Console.WriteLine($"PASS {results.Count} live network checks.");

        // Reuses one 64 KiB buffer and never asks for more than remains, so 262144 bytes take at
        // least four reads. A zero-byte read means the peer closed and raises IOException.
        static async Task ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[64 * 1024];
            for (int read = 0; read < count;)
            {
                int got = await stream.ReadAsync(buffer, 0, Math.Min(buffer.Length, count - read));
                if (got == 0) throw new IOException("Network live test: the loopback peer closed early.");
                read += got;
            }
        }
    }
    public static async Task RunAsync(string runtimeDirectory)
    {
        var checks = 0;
        // Throws on the first false condition, so later checks do not run. The count includes only
        // passed checks.
        void Pass(bool condition, string text)
        {
            if (!condition) throw new InvalidOperationException("Network test: " + text);
            checks++;
        }

        var now = DateTime.UtcNow;
        // Fixture process with PID 42 and key "stable-process"; the resolvers below return it for
        // every observation.
        var process = new ProcessEntity("stable-process", 42, 1, "test",
            @"C:\fixture\test.exe", now.AddMinutes(-1), null, 0f, 0, now, false, true, true, null, null, null, null);
        var table = new NetworkTable();
        // A single TCP observation carrying 100 bytes sent and 20 received.
        var send = new NetworkObservation(42, "TCP", "127.0.0.1", 1234, "127.0.0.1", 5678,
            "Established", now, 100, 20);
        table.Apply([send], now, 0.25, _ => process);
        var flow = table.Snapshot(now).Single();
        Pass(flow.ProcessKey == process.Key && flow.SentBytes == 100 && flow.ReceivedBytes == 20,
            "network observation resolves stable process identity");
        // After one 0.25 s interval, the rate equals that interval's bytes, but the test expects
        // the one-second window to be marked incomplete.
        Pass(flow.SendBytesPerSecond == 100 && flow.ReceiveBytesPerSecond == 20 && !flow.RatesValid,
            "one-second rate window warms up without claiming a complete sample");
        var delayedTable = new NetworkTable();
        // The last argument is when the batch was observed; the observation's own time stays the
        // source time.
        delayedTable.Apply([send], now, 0.25,
            _ => process, now.AddSeconds(3));
        Pass(delayedTable.Activities()[0].SourceUtc == now &&
             delayedTable.Activities()[0].ObservedUtc == now.AddSeconds(3) &&
             !delayedTable.Snapshot(now.AddSeconds(3))[0].RatesValid,
            "delayed delivery preserves source time and observation time without claiming fresh rates");

        // Same endpoint with zero byte counts, standing for an endpoint poll rather than trace
        // bytes.
        var endpointSnapshot = send with { SentBytes = 0, ReceivedBytes = 0 };
        table.Reconcile([endpointSnapshot], now.AddMilliseconds(50), _ => process);
        Pass(table.Sent == 100 && table.Snapshot(now).Single().SentBytes == 100,
            "endpoint snapshots do not fabricate or reset counters");
        // 50 more bytes make 150 sent; received stays at 20.
        table.Apply([send with { SentBytes = 50, ReceivedBytes = 0 }],
            now.AddMilliseconds(250), 0.25, _ => process);
        Pass(table.Sent == 150 && table.Received == 20, "deltas accumulate once");
        // Three seconds with no traffic must mark the flow stale and its rates invalid.
        Pass(!table.Snapshot(now.AddSeconds(3)).Single().RatesValid && table.Snapshot(now.AddSeconds(3)).Single().IsStale,
            "silent tracing becomes stale and invalid");
        // The false argument stands for traffic being unavailable.
        Pass(!table.Snapshot(now, false).Single().RatesValid, "fallback never claims throughput");
        // Intervals at 0, 250, 500 and 750 ms carry 100, 50, 75 and 0 sent bytes, which sum to 225
        // over the four-interval second.
        table.Apply([send with { SentBytes = 75, ReceivedBytes = 0 }],
            now.AddMilliseconds(500), 0.25, _ => process);
        table.Apply([], now.AddMilliseconds(750), 0.25, _ => process);
        var rolling = table.Snapshot(now.AddMilliseconds(750)).Single();
        Pass(rolling.RatesValid && rolling.SendBytesPerSecond == 225 && rolling.ReceiveBytesPerSecond == 20,
            "one-second rates combine four intervals rather than showing only the latest interval");
        // Empty intervals at 1.0, 1.25 and 1.5 s join the empty 750 ms interval, so the latest
        // four intervals hold no bytes and the rate is 0.
        table.Apply([], now.AddSeconds(1), 0.25, _ => process);
        table.Apply([], now.AddSeconds(1.25), 0.25, _ => process);
        table.Apply([], now.AddSeconds(1.5), 0.25, _ => process);
        Pass(table.Snapshot(now.AddSeconds(1.5)).Single().SendBytesPerSecond == 0,
            "empty intervals advance the rolling second and settle rate to zero");

        // An empty endpoint list at 2 s means the TCP endpoint is gone.
        table.Reconcile([], now.AddSeconds(2), _ => process);
        var closed = table.Snapshot(now.AddSeconds(2)).Single();
        Pass(closed.State == "Closed", "missing TCP endpoint closes");
        // 33 s is more than thirty seconds after the close at 2 s.
        Pass(table.Snapshot(now.AddSeconds(33), false).Length == 0,
            "closed endpoints expire after thirty seconds");

        var udp = new NetworkTable();
        // The IPv6 loopback addresses must come through unchanged.
        udp.Apply([send with { Protocol = "UDP", LocalAddress = "::1", RemoteAddress = "::1" }],
            now, 0.25, _ => process);
        Pass(udp.Snapshot(now)[0].LocalAddress == "::1", "IPv6 metadata is preserved");
        // UDP flows stay open even when an empty endpoint list is reconciled.
        udp.Reconcile([], now.AddSeconds(1), _ => process);
        Pass(udp.Snapshot(now.AddSeconds(1))[0].State != "Closed",
            "UDP remote flows are not invalidated by local bind snapshots");
        // 31 s after its only traffic at now, the idle UDP flow must be gone.
        Pass(udp.Snapshot(now.AddSeconds(31), false).Length == 0,
            "idle UDP flows expire after thirty seconds");

        var identity = new NetworkTable();
        identity.Apply([send], now, 0.25, _ => process);
        // Same PID and ports, but the resolver now returns another key and start time, so the
        // flows must stay separate.
        identity.Apply([send], now.AddSeconds(1), 0.25,
            _ => process with { Key = "different-process", StartedUtc = now.AddMilliseconds(500) });
        Pass(identity.Snapshot(now.AddSeconds(1)).Length == 2,
            "PID reuse does not merge process-instance flows");

        var bounded = new NetworkTable();
        // 50001 distinct PIDs, one more than the flow count the check expects to be kept.
        var own = Enumerable.Range(0, 50001).Select(i => send with { Pid = i + 1 }).ToArray();
        bounded.Apply(own, now, 0.25, _ => null);
        Pass(bounded.Snapshot(now).Length == 50000 && bounded.Dropped > 0 &&
             bounded.Activities().Any(a => a.Kind == ActivityKind.Gap), "flow limit stays bounded and reports omitted data");
        // A drain must return at most 10000 activities, include a history-overflow gap, and leave
        // nothing for a second drain.
        var drained = bounded.DrainActivities();
        Pass(drained.Length <= 10000 &&
             drained.Any(a => a.Kind == ActivityKind.Gap && a.Detail.Contains("history overflow")) &&
             bounded.DrainActivities().Length == 0,
            "network activity drain is bounded, reports history loss, and delivers once");
        var backlog = new NetworkTable();
        // 10000 new flows fill the undrained activity queue; the next new flow evicts its oldest
        // entry, which is history loss, not flow capacity.
        backlog.Apply(Enumerable.Range(0, 10000).Select(i => send with { Pid = i + 1 }).ToArray(), now, 0.25, _ => null);
        backlog.Apply([send with { Pid = 20000 }], now.AddMilliseconds(250), 0.25, _ => null);
        Pass(!backlog.Activities().Any(a => a.Kind == ActivityKind.Gap),
            "a full activity queue is not reported as reaching flow capacity");

        // Both lines are exactly three characters. The reader must not lose the buffered second
        // line after returning the first.
        using (var complete = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("one\ntwo\n"))))
        {
            Pass(await TracingCoordinator.ReadBoundedLineAsync(complete, 3) == "one" &&
                await TracingCoordinator.ReadBoundedLineAsync(complete, 3) == "two",
                "bounded IPC reader preserves subsequent buffered frames");
        }
        var rejected = false;
        // "oversized" has nine characters, over the limit of three, so an IOException is expected.
        using (var oversized = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("oversized\n"))))
        {
            try { await TracingCoordinator.ReadBoundedLineAsync(oversized, 3); }
            catch (IOException) { rejected = true; }
        }
        Pass(rejected, "oversized IPC command is rejected before unbounded allocation");
        rejected = false;
        // The unknown ProviderGuid property must make deserialization fail rather than be ignored.
        try { JsonSerializer.Deserialize<TracingCommand>(@"{""Version"":1,""ProviderGuid"":""arbitrary""}"); }
        catch (JsonException) { rejected = true; }
        Pass(rejected, "helper controls reject arbitrary provider fields");
        // From here on, a real network source runs without elevation.
        using var coordinator = new TracingCoordinator();
        using var processes = new ProcessSource(runtimeDirectory, coordinator);
        using var network = new NetworkSource(coordinator, processes);
        Pass(!network.Snapshot().Enabled && network.Snapshot().Flows.Length == 0, "network starts disabled");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var client = new TcpClient();
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, port);
        using var server = await accept;
        // Bound but never used to send, so it has a local port only.
        using var udpSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var udpPort = ((IPEndPoint)udpSocket.Client.LocalEndPoint!).Port;
        // No elevation is requested, so the checks below expect the endpoint fallback.
        await network.StartAsync();
        // Waits up to 5 s for this process's TCP socket on the listener port; it throws on
        // timeout.
        await WaitUntil(() => network.Snapshot().Flows.Any(f => f.Pid == Environment.ProcessId &&
            f.Protocol == "TCP" && f.LocalPort == port), 5000);
        Pass(network.Snapshot().Flows.Any(f => f.Protocol == "UDP" && f.LocalPort == udpPort &&
                f.RemoteAddress.Length == 0),
            "fallback exposes local UDP binds without inventing remote endpoints");
        Pass(!network.Snapshot().TrafficAvailable && network.Snapshot().Flows.All(f => !f.RatesValid),
            "fallback endpoint monitoring reports unavailable traffic rates");
        // The process source has not been started yet.
        Pass(processes.Snapshot().Mode == "Stopped", "network runs independently with process source stopped");
        await network.StopAsync();
        Pass(!network.Snapshot().Enabled, "network stops without stopping shared coordinator");
        // Starting the process source first shows that network stop and start leave it running.
        await processes.StartAsync();
        await network.StartAsync();
        await WaitUntil(() => network.Snapshot().Flows.Length != 0 && processes.Snapshot().Processes.Length != 0, 5000);
        await network.StopAsync();
        Pass(processes.Snapshot().Processes.Length != 0, "disabling network leaves process collection active");
        Console.WriteLine($"PASS {checks} network checks (passive endpoint fallback and synthetic trace batches; elevated capture not exercised).");
    }
    /// <summary>
    /// Uses a TickCount64 deadline and polls every 100 ms. Unlike UntilLive, it throws
    /// TimeoutException on timeout.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition, int milliseconds)
    {
        var end = Environment.TickCount64 + milliseconds;
        while (!condition())
        {
            if (Environment.TickCount64 >= end) throw new TimeoutException("Network test timed out.");
            await Task.Delay(100);
        }
    }
}
