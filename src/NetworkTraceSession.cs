/*
 * Runs a kernel trace of process and TCP/UDP activity on a background task and publishes it as
 * batched messages. Event callbacks fold each send, receive, connect, accept or disconnect into
 * one entry per connection in a shared batch under a single lock. Each entry's key includes the
 * process start time, so a reused pid stays apart. Every 250 ms the loop swaps the batch out,
 * publishes it in chunks with the elapsed interval, and reports a gap when events were dropped.
 * StopAsync cancels the linked token, which halts processing, then waits for the worker.
 */
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace BrariVo;

internal sealed class NetworkTraceSession {
    /// <summary>
    /// Linked to the lifetime token, so either the caller's lifetime ending or StopAsync halts the
    /// trace.
    /// </summary>
    private readonly CancellationTokenSource stop;
    private readonly Task worker;
    /// <summary>
    /// The trace starts on a background task; construction does not wait, and a "ready" message is
    /// published once handlers are wired.
    /// </summary>
    public NetworkTraceSession(int parentPid, long generation, Action<ProcessWire> publish, Func<long> takeLost, CancellationToken lifetime) {
        stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        worker = Task.Run(async () => {
            TraceEventSession? session = null;
            try {
                // The GUID suffix keeps session names unique per instance; StopOnDispose ends the
                // kernel session when it is disposed in the finally block.
                session = new TraceEventSession("BrariVo-network-" + parentPid + "-" + Guid.NewGuid().ToString("N"), TraceEventSessionOptions.Create | TraceEventSessionOptions.NoRestartOnCreate) { BufferSizeMB = 16, StopOnDispose = true };
                // Process events are enabled so start times can be tracked per pid; the second
                // argument requests no stack capture.
                session.EnableKernelProvider(KernelTraceEventParser.Keywords.Process | KernelTraceEventParser.Keywords.NetworkTCPIP, KernelTraceEventParser.Keywords.None);
                object gate = new();
                // Pid to start time, null when unknown; read into every batch key and observation.
                Dictionary<int, DateTime?> known = new();
                // Per-connection aggregates since the last flush, capped at 50,000 keys.
                Dictionary<string, NetworkObservation> batch = new();
                // Events dropped because the batch was full; reset at each flush.
                long overflow = 0;
                // For UDP receives, source and destination are swapped so local is the receiving
                // end; TCP events always keep source as local.
                void Observe(int pid, string protocol, string source, int sourcePort, string destination, int destinationPort, int size, bool receive, DateTime at, string state = "Active") {
                    if (pid < 0 || size < 0) return;
                    lock (gate) {
                        bool inverse = receive && protocol == "UDP";
                        string local = inverse ? destination : source, remote = inverse ? source : destination;
                        int localPort = inverse ? destinationPort : sourcePort, remotePort = inverse ? sourcePort : destinationPort;
                        string key = pid + "|" + (known.GetValueOrDefault(pid)?.Ticks) + "|" + protocol + "|" + local + "|" + localPort + "|" + remote + "|" + remotePort;
                        // Merging updates the last-seen time and state and adds size to one
                        // direction; connect, accept and disconnect pass size 0, so they change
                        // only the state.
                        if (batch.TryGetValue(key, out NetworkObservation? existing)) batch[key] = existing with { SourceUtc = at, State = state, SentBytes = existing.SentBytes + (receive ? 0 : size), ReceivedBytes = existing.ReceivedBytes + (receive ? size : 0) };
                        else if (batch.Count < 50_000) batch[key] = new(pid, protocol, local, localPort, remote, remotePort, state, at, receive ? 0 : size, receive ? size : 0, known.GetValueOrDefault(pid));
                        else overflow++;
                    }
                }
                // The native read runs outside the lock; the event timestamp is used when it
                // yields no start time.
                session.Source.Kernel.ProcessStart += e => { var process = ProcessNative.Read(e.ProcessID, 0, "Unknown", true); lock (gate) known[e.ProcessID] = process.StartedUtc ?? e.TimeStamp.ToUniversalTime(); };
                session.Source.Kernel.ProcessStop += e => { lock (gate) known.Remove(e.ProcessID); };
                session.Source.Kernel.TcpIpSend += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, e.size, false, e.TimeStamp.ToUniversalTime());
                session.Source.Kernel.TcpIpRecv += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, e.size, true, e.TimeStamp.ToUniversalTime());
                session.Source.Kernel.TcpIpSendIPV6 += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, e.size, false, e.TimeStamp.ToUniversalTime());
                session.Source.Kernel.TcpIpRecvIPV6 += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, e.size, true, e.TimeStamp.ToUniversalTime());
                session.Source.Kernel.UdpIpSend += e => Observe(e.ProcessID, "UDP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, e.size, false, e.TimeStamp.ToUniversalTime());
                session.Source.Kernel.UdpIpRecv += e => Observe(e.ProcessID, "UDP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, e.size, true, e.TimeStamp.ToUniversalTime());
                session.Source.Kernel.UdpIpSendIPV6 += e => Observe(e.ProcessID, "UDP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, e.size, false, e.TimeStamp.ToUniversalTime());
                session.Source.Kernel.UdpIpRecvIPV6 += e => Observe(e.ProcessID, "UDP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, e.size, true, e.TimeStamp.ToUniversalTime());
                session.Source.Kernel.TcpIpConnect += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, 0, false, e.TimeStamp.ToUniversalTime(), "Connected");
                session.Source.Kernel.TcpIpConnectIPV6 += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, 0, false, e.TimeStamp.ToUniversalTime(), "Connected");
                // Accepts count as receives; since they are TCP, no address swap happens.
                session.Source.Kernel.TcpIpAccept += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, 0, true, e.TimeStamp.ToUniversalTime(), "Connected");
                session.Source.Kernel.TcpIpAcceptIPV6 += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, 0, true, e.TimeStamp.ToUniversalTime(), "Connected");
                session.Source.Kernel.TcpIpDisconnect += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, 0, false, e.TimeStamp.ToUniversalTime(), "Closed");
                session.Source.Kernel.TcpIpDisconnectIPV6 += e => Observe(e.ProcessID, "TCP", e.saddr.ToString(), e.sport, e.daddr.ToString(), e.dport, 0, false, e.TimeStamp.ToUniversalTime(), "Closed");
                // Seeds processes already running; callbacks fire only once Process runs, so no
                // lock is needed yet.
                foreach (ProcessObservation p in ProcessNative.Enumerate(true)) known[p.Pid] = p.StartedUtc;
                publish(new("ready", null, null, null, 0, null, DateTime.UtcNow, null, 0, "network", generation));
                // Stopping the source makes Process return, which completes the loop; shutdown
                // errors are ignored.
                using var registration = stop.Token.Register(() => { try { session.Source.StopProcessing(); session.Stop(false); } catch { } });
                // Process blocks until stopped, so it gets its own long-running thread.
                Task<bool> processing = Task.Factory.StartNew(() => session.Source.Process(), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                long previousLost = 0;
                Stopwatch sampling = Stopwatch.StartNew();
                double lastSeconds = 0;
                while (!processing.IsCompleted) {
                    // On stop this throws OperationCanceledException, which leaves through the
                    // empty catch.
                    await Task.Delay(250, stop.Token).ConfigureAwait(false);
                    DateTime now = DateTime.UtcNow;
                    double seconds = sampling.Elapsed.TotalSeconds;
                    // Floored at 1 ms so the interval sent with each message is never zero.
                    double elapsed = Math.Max(.001, seconds - lastSeconds);
                    lastSeconds = seconds;
                    NetworkObservation[] activity;
                    long lost;
                    // Swapping under the lock lets callbacks keep filling a fresh batch while this
                    // one is published.
                    lock (gate) {
                        activity = batch.Values.ToArray();
                        batch.Clear();
                        lost = overflow;
                        overflow = 0;
                    }
                    // A quiet tick still publishes one empty message carrying the interval.
                    if (activity.Length == 0) publish(new("network", null, null, null, 0, null, now, null, 0, "network", generation, Array.Empty<NetworkObservation>(), elapsed));
                    foreach (NetworkObservation[] part in activity.Chunk(256)) publish(new("network", null, null, null, 0, null, now, null, 0, "network", generation, part, elapsed));
                    // EventsLost is cumulative, so only the rise since the last tick counts, plus
                    // overflow and takeLost. Example: 10 then 14 lost, 3 overflowed, 0 from
                    // takeLost gives 7.
                    long loss = Math.Max(0, session.EventsLost - previousLost) + lost + takeLost();
                    previousLost = session.EventsLost;
                    if (loss > 0) publish(new("gap", null, null, null, 0, null, now, "Network observations lost; rates and totals are partial. Connection state will reconcile.", loss, "network", generation));
                }
                await processing;
                // Process ending without cancellation is turned into an error message via the
                // catch below.
                if (!stop.IsCancellationRequested) throw new IOException("Network tracing ended unexpectedly.");
            } catch (OperationCanceledException) {
            } catch (Exception error) {
                // Failures are published as an "error" message instead of escaping the worker
                // task.
                publish(new("error", null, null, null, 0, null, DateTime.UtcNow, error.Message, 0, "network", generation));
            } finally { session?.Dispose(); }
        });
    }
    public async Task StopAsync() {
        stop.Cancel();
        try { await worker.ConfigureAwait(false); } catch { }
        // Disposed only after the worker ends, because the delay and the registration use its
        // token.
        stop.Dispose();
    }
}
