/*
 * Reads the machine's TCP and UDP endpoint tables through iphlpapi and merges them, together with
 * traced network events, into one NetworkTable. NetworkNative.Enumerate turns each native table
 * into NetworkObservation records. NetworkSource polls it every 500 ms on a background task, reads
 * the identities of the PIDs it sees, and reconciles the table under _gate. Events from
 * TracingCoordinator update the same table under the same lock, and both paths tie endpoints to
 * processes through Resolve. Nothing is recorded until StartAsync runs; StopAsync or Dispose ends
 * the polling worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVo;

internal static class NetworkNative
{
    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(nint table,ref int bytes,bool sorted,int family,int tableClass,uint reserved);
    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedUdpTable(nint table,ref int bytes,bool sorted,int family,int tableClass,uint reserved);
    /// <summary>
    /// Walks four tables in turn (TCP and UDP, each for families 2 and 23) and stops adding rows
    /// once 50,000 observations are collected across all of them; every row shares one sample time.
    /// </summary>
    internal static NetworkObservation[] Enumerate()
    {
        var items = new List<NetworkObservation>();
        DateTime sampled = DateTime.UtcNow;
        foreach (bool tcp in new[] { true,false })
        {
            foreach (int family in new[] { 2,23 })
            {
                int size = 0;
                // Passes size by ref, so each call leaves behind the buffer size the API reported,
                // and the next call uses that size.
                uint Query(nint target) { return tcp ? GetExtendedTcpTable(target,ref size,false,family,5,0) : GetExtendedUdpTable(target,ref size,false,family,1,0); }
                uint result = Query(nint.Zero);
                // A first call with no buffer is only a size probe, so status 122 is accepted here
                // along with success.
                if (result != 122 && result != 0) throw new Win32Exception((int)result);
                // A table smaller than 4 bytes cannot even hold its leading row count, so it is
                // skipped.
                if (size < 4) continue;
                if (size > 64 * 1024 * 1024) throw new IOException("Network endpoint table exceeds safe read size.");
                nint table = nint.Zero;
                try {
                    // If the table grows between calls, the API returns 122 with a larger size;
                    // the buffer is freed and reallocated up to four times, and whatever status
                    // the last attempt returns is checked below.
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        if (table != nint.Zero) Marshal.FreeHGlobal(table);
                        table = Marshal.AllocHGlobal(size);
                        result = Query(table);
                        if (result != 122 || attempt == 3) break;
                        if (size > 64 * 1024 * 1024) throw new IOException("Network endpoint table exceeds safe read size.");
                    }
                    if (result != 0) throw new Win32Exception((int)result);
                    int rows = Marshal.ReadInt32(table);
                    // Bytes per row for each protocol and family, matching the field offsets read
                    // below.
                    int row = tcp ? (family == 2 ? 24 : 56) : (family == 2 ? 12 : 28);
                    // Rejects a count the buffer cannot hold: with size 100 and 24-byte rows, at
                    // most (100-4)/24 = 4 rows fit.
                    if (rows < 0 || rows > (size - 4) / row) throw new IOException("Invalid endpoint table.");
                    for (int index = 0; index < rows && items.Count < 50000; index++) {
                        nint p = nint.Add(table,4 + index * row);
                        string protocol;
                        string localAddress;
                        int localPort;
                        string remoteAddress;
                        int remotePort;
                        uint pid;
                        uint stateRaw;
                        if (family == 2 && tcp) { stateRaw = Read(p,0);protocol = "TCP";localAddress = IP(4,false,p:p);localPort = Port(p,8);remoteAddress = IP(12,false,p:p);remotePort = Port(p,16);pid = Read(p,20); }
                        else if (tcp) { stateRaw = Read(p,48);protocol = "TCP";localAddress = IP(0,true,16,p);localPort = Port(p,20);remoteAddress = IP(24,true,40,p);remotePort = Port(p,44);pid = Read(p,52); }
                        else if (family == 2) { stateRaw = 0;protocol = "UDP";localAddress = IP(0,false,p:p);localPort = Port(p,4);remoteAddress = "";remotePort = 0;pid = Read(p,8); }
                        else { stateRaw = 0;protocol = "UDP";localAddress = IP(0,true,16,p);localPort = Port(p,20);remoteAddress = "";remotePort = 0;pid = Read(p,24); }
                        string state = tcp ? TcpState(stateRaw) : "Bound";
                        // Listening sockets have no peer, so any remote address and port reported
                        // for them are cleared.
                        if (tcp && state == "Listening") { remoteAddress = "";remotePort = 0; }
                        items.Add(new NetworkObservation((int)pid,protocol,localAddress,localPort,remoteAddress,remotePort,state,sampled));
                    }
                }
                finally { if (table != nint.Zero) Marshal.FreeHGlobal(table); }
            }
        }
        return items.ToArray();
    }
    private static string TcpState(uint value) => value switch { 1=>"Closed",2=>"Listening",3=>"Connecting",4=>"Accepting",5=>"Established",6=>"Closing",7=>"Closing",8=>"Close wait",9=>"Closing",10=>"Closing",11=>"Time wait",12=>"Delete TCB",_=>"Unknown" };
    private static uint Read(nint p,int offset){return unchecked((uint)Marshal.ReadInt32(p, offset));}
    /// <summary>
    /// Ports are stored in network byte order in the low two bytes: bytes 0x01,0xBB give 1*256+187
    /// = 443.
    /// </summary>
    private static int Port(nint p,int offset){var v=Read(p, offset);return ((int)v&255)*256+((int)(v>>8)&255);}
    /// <summary>
    /// IPv4 addresses are read as one 32-bit value; IPv6 copies 16 bytes and adds the scope id read
    /// at scopeOffset.
    /// </summary>
    private static string IP(int offset, bool ipv6, int scopeOffset = 0, nint p = default) { if (!ipv6) return new IPAddress(Read(p, offset)).ToString(); var bytes = new byte[16]; Marshal.Copy(nint.Add(p, offset), bytes, 0, 16); return new IPAddress(bytes, Read(p, scopeOffset)).ToString(); }
}
public sealed class NetworkSource : IDisposable
{
    /// <summary>
    /// _gate guards _table, _run, _polling, _pollError and _identities across the poller, tracing
    /// callbacks and public calls.
    /// </summary>
    private readonly TracingCoordinator _tracing; private readonly ProcessSource _processes; private readonly object _gate=new(); private NetworkTable _table=new(0);
    private CancellationTokenSource? _run; private Task? _polling; private string? _pollError; private bool _disposed;
    /// <summary>
    /// Identities read during the latest poll, keyed by PID, used by Resolve when ProcessSource
    /// cannot attribute an endpoint.
    /// </summary>
    private readonly Dictionary<int,ProcessObservation> _identities=new();
    public NetworkSource(TracingCoordinator tracing,ProcessSource processes){_tracing=tracing;_processes=processes;tracing.Observation+=OnObservation;}
    public Task StartAsync(bool requestElevation = true)
    {
        CancellationToken token;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed,this);
            // Repeated starts while running reuse the existing worker. A fresh table keeps
            // LastActivityId so activity ids keep counting across restarts.
            if (_run is null)
            {
                _run=new CancellationTokenSource();
                _table=new NetworkTable(_table.LastActivityId);
                _identities.Clear();
                token=_run.Token;
                _polling=Task.Run(()=>PollAsync(token));
                IpPlaces.LoadShared();
            }
        }
        // Runs on every call, even when already running, so elevation can be requested again.
        return _tracing.SetNetworkEnabledAsync(true,requestElevation);
    }
    public async Task StopAsync()
    {
        // Cancelling and clearing the fields under the lock makes later snapshots and events see a
        // stopped source at once.
        Task? worker;CancellationTokenSource? stopped;lock(_gate){stopped=_run;_run=null;stopped?.Cancel();worker=_polling;_polling=null;}
        await _tracing.SetNetworkEnabledAsync(false,false).ConfigureAwait(false);
        if(worker is not null)try{await worker.ConfigureAwait(false);}catch(OperationCanceledException){}
        // The token source is disposed only after the worker has finished, since the worker uses
        // its token until then.
        stopped?.Dispose();
    }
    public void RetryElevated() { if (_run is not null) _tracing.RetryElevated("network"); }
    /// <summary>
    /// A stopped source returns the empty snapshot but keeps the table's revision; dropped counts
    /// add trace losses to table drops, and a polling error takes precedence over the tracing
    /// error.
    /// </summary>
    public NetworkSnapshot Snapshot(){lock(_gate) return _run is null?NetworkSnapshot.Empty with{Revision=_table.Revision}:new NetworkSnapshot(_table.Revision,_table.Snapshot(DateTime.UtcNow,_tracing.NetworkLive),_table.Activities(),_tracing.NetworkLive?"Live network metadata":"Limited network monitoring",_pollError ?? _tracing.NetworkError,_tracing.NetworkLost+_table.Dropped,true,_tracing.NetworkLive,_table.Sent,_table.Received,_table.SampledUtc);}
    public WorldActivity[] DrainActivities(){lock(_gate)return _table.DrainActivities();}
    private async Task PollAsync(CancellationToken token)
    {
        while(!token.IsCancellationRequested)
        {
            try {
                var items=NetworkNative.Enumerate(); DateTime now=DateTime.UtcNow;
                // PID 0 is excluded, and each PID is read only once per poll.
                var identities=items.Select(x=>x.Pid).Distinct().Where(x=>x>0).ToDictionary(x=>x,x=>ProcessNative.Read(x));
                // Continuing here skips the delay, and the loop condition then ends the worker
                // because the token is cancelled.
                lock(_gate){ if(token.IsCancellationRequested)continue;_identities.Clear();foreach(var identity in identities)_identities[identity.Key]=identity.Value;_table.Reconcile(items,now,Resolve);
                    _pollError=null;
                    // Reaching the enumeration cap means rows were left out, so a gap is recorded
                    // along with the error.
                    if(items.Length>=50000){_pollError="Endpoint snapshot reached its 50,000-entry limit; coverage is incomplete.";_table.Gap(now,_pollError);}
                }
            } catch(Exception exception) when(exception is not OperationCanceledException){lock(_gate)_pollError="Endpoint snapshot failed: "+exception.Message;}
            // Cancellation during the wait exits the loop at once rather than finishing the delay.
            try{await Task.Delay(500,token).ConfigureAwait(false);}catch(OperationCanceledException){break;}
        }
    }

    /// <summary>
    /// Called under _gate from Reconcile and Apply.
    /// </summary>
    private ProcessEntity? Resolve(NetworkObservation item)
    {
        var owner = _processes.ResolveProcess(item.Pid, item.SourceUtc);
        // The ProcessSource entity is trusted when the observation carries no start time, when the
        // entity's start time is estimated, or when the two start times match.
        if (owner is not null && (item.ProcessStartedUtc == null || owner.StartTimeEstimated || owner.StartedUtc == item.ProcessStartedUtc)) return owner;
        if (!_identities.TryGetValue(item.Pid, out var process)) return null;
        var started = item.ProcessStartedUtc ?? process.StartedUtc;
        // The fallback needs a known start time that agrees with the polled identity and is not
        // later than the observation, so a reused PID is not credited to a different process.
        if (started == null || process.StartedUtc == null || started != process.StartedUtc || started > item.SourceUtc) return null;
        return new ProcessEntity($"process:{item.Pid}:{started.Value.Ticks}",item.Pid,process.ParentPid,process.Name,process.ExecutablePath,started.Value,null,0,0,item.SourceUtc,false,false,false,null,null);
    }
    private void OnObservation(ProcessWire message)
    {
        // Only network-capability messages are handled; anything arriving after StopAsync is
        // ignored.
        if (message.Capability != "network") return;
        lock (_gate) { if (_run is null) return;
            if (message.Type == "network" && message.Network is not null) _table.Apply(message.Network,message.SourceUtc,message.IntervalSeconds,Resolve,DateTime.UtcNow);
            if (message.Type is "gap" or "error") _table.Gap(DateTime.UtcNow,message.Error ?? "Network observation gap.");
        }
    }
    /// <summary>
    /// The flag makes repeat calls no-ops; it blocks until the worker stops, then unsubscribes from
    /// tracing.
    /// </summary>
    public void Dispose() { if(_disposed)return;_disposed=true;StopAsync().GetAwaiter().GetResult();_tracing.Observation-=OnObservation; }
}
