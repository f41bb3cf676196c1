/*
 * Keeps a bounded table of network flows keyed by owning process and endpoint, fed by Reconcile
 * with endpoint listings and by Apply with per-interval byte counts, both through Observe. Observe
 * merges each observation into the stored flow and queues Added and Deleted activities. Apply also
 * keeps short per-flow rate samples that Snapshot turns into bytes per second over the second
 * before SampledUtc. Expire drops old flows, Gap resets rate coverage, and DrainActivities hands
 * pending activities to the caller once.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Diagnostics; using System.Diagnostics.CodeAnalysis; using System.Runtime.InteropServices; using System.Text; using System.Collections.Concurrent; using System.Text.RegularExpressions;
namespace BrariVo; internal sealed class NetworkTable { private readonly Dictionary<string,NetworkFlow> flows=new(); private readonly Dictionary<string,DateTime> closed=new(); private readonly Dictionary<string,Queue<RateSample>> rates=new(); private readonly record struct RateSample(DateTime End,double Seconds,long Sent,long Received); private readonly Queue<WorldActivity> activity=new(); private readonly Queue<WorldActivity> pending=new(); private DateTime? coverageStart; private long eventId; private long pendingLost; public NetworkTable(long initialActivityId=0)=>eventId=initialActivityId; public long LastActivityId=>eventId;public long Revision{get;private set;} public long Dropped{get;private set;} public long Sent{get;private set;} public long Received{get;private set;} public DateTime? SampledUtc{get;private set;}
 /// <summary>
 /// Without a resolved process the key falls back to PID and process start ticks, so it differs
 /// from the resolved key for the same endpoints.
 /// </summary>
 public static string Key(NetworkObservation e,ProcessEntity? p)=>$"network:{p?.Key??$"unknown:{e.Pid}:{e.ProcessStartedUtc?.Ticks}"}|{e.Protocol}|{e.LocalAddress}|{e.LocalPort}|{e.RemoteAddress}|{e.RemotePort}";
 /// <summary>
 /// Negative PIDs or byte counts and ports outside 0–65535 are ignored. Once the owner resolves, a
 /// flow stored under the unresolved key moves to the resolved key with its close time and rate
 /// samples, so one connection is not held twice.
 /// </summary>
 private NetworkFlow? Observe(NetworkObservation e,DateTime now,Func<NetworkObservation,ProcessEntity?> resolve,bool traffic,double interval){if(e.Pid<0||e.SentBytes<0||e.ReceivedBytes<0||e.LocalPort is<0 or>65535||e.RemotePort is<0 or>65535)return null;var owner=resolve(e);var key=Key(e,owner);if(!flows.ContainsKey(key)&&owner is not null){var weak=Key(e,null);if(flows.Remove(weak,out var f)){flows[key]=f with{Key=key,ProcessKey=owner.Key,ProcessName=owner.Name,ExecutablePath=owner.ExecutablePath};if(closed.Remove(weak,out var s))closed[key]=s;if(rates.Remove(weak,out var r))rates[key]=r;}}
  // New flows beyond 50,000 are counted in Dropped and not stored, while existing flows still
  // update.
  var existed=flows.TryGetValue(key,out var old);if(!existed&&flows.Count>=50_000){Dropped++;return null;}
  // Totals grow only for traffic observations, and rates are interval bytes over the interval
  // floored at 1 ms, so 500 bytes over 0.5 s gives 1000 B/s. Without traffic the old rates are
  // kept. The place lookup runs once per flow, only for a nonempty remote address.
  var next=new NetworkFlow(key,owner?.Key??old?.ProcessKey,e.Pid,owner?.Name??old?.ProcessName??$"PID {e.Pid} · unknown",owner?.ExecutablePath??old?.ExecutablePath,e.Protocol,e.LocalAddress,e.LocalPort,e.RemoteAddress,e.RemotePort,e.State,old?.FirstObservedUtc??now,now,(old?.SentBytes??0)+(traffic?e.SentBytes:0),(old?.ReceivedBytes??0)+(traffic?e.ReceivedBytes:0),traffic?e.SentBytes/Math.Max(.001,interval):old?.SendBytesPerSecond??0,traffic?e.ReceivedBytes/Math.Max(.001,interval):old?.ReceiveBytesPerSecond??0,traffic||(old?.RatesValid==true),false,old?.Place??(e.RemoteAddress.Length==0?null:IpPlaces.Shared?.Lookup(e.RemoteAddress)));
  flows[key]=next;if(traffic){Sent+=e.SentBytes;Received+=e.ReceivedBytes;}
  // TryAdd keeps the first close time, so repeated Closed observations record one Deleted activity
  // and do not push back the 30 s expiry.
  if(e.State=="Closed"){if(closed.TryAdd(key,now))Record(ActivityKind.Deleted,next,e.SourceUtc,now,"Connection closed");}else closed.Remove(key);
  if(!existed)Record(ActivityKind.Added,next,e.SourceUtc,now,"Endpoint observed");return next;}
 /// <summary>
 /// Absent flows are closed only if TCP or without a remote address, since remote UDP flows expire
 /// by idle time instead. LastObservedUtc &lt;= now spares flows seen after this listing.
 /// </summary>
 public void Reconcile(NetworkObservation[] entries,DateTime now,Func<NetworkObservation,ProcessEntity?> resolve){var present=new HashSet<string>();foreach(var e in entries){var f=Observe(e,now,resolve,false,0);if(f is not null)present.Add(f.Key);}foreach(var kv in flows.ToArray()){if(!present.Contains(kv.Key)&&(kv.Value.Protocol=="TCP"||kv.Value.RemoteAddress.Length==0)&&kv.Value.State!="Closed"&&kv.Value.LastObservedUtc<=now){flows[kv.Key]=kv.Value with{State="Closed"};closed[kv.Key]=now;Record(ActivityKind.Deleted,kv.Value,now,now,"Endpoint no longer present");}}Expire(now);Revision++;}
 public void Apply(NetworkObservation[] entries,DateTime now,double interval,Func<NetworkObservation,ProcessEntity?> resolve,DateTime? observedUtc=null)
 { if(!double.IsFinite(interval)||interval<=0)return;
  var observed=observedUtc??now;
  // Coverage restarts one interval before now on first use or after a pause over 1.5 intervals (at
  // least 0.75 s). With interval 2, a pause over 3 s restarts it.
  if(coverageStart is null||(SampledUtc is{}last&&now>last&&(now-last).TotalSeconds>Math.Max(.75,interval*1.5)))coverageStart=now.AddSeconds(-interval);
  var priorDropped=Dropped;var priorLost=pendingLost;
  foreach(var e in entries)
  { var flow=Observe(e,observed,resolve,true,interval);
    if(flow is null)continue;
    if(!rates.TryGetValue(flow.Key,out var samples))rates[flow.Key]=samples=new();
    while(samples.TryPeek(out var oldest)&&(oldest.End<=now.AddSeconds(-1)||samples.Count>=16))samples.Dequeue();
    samples.Enqueue(new(now,interval,e.SentBytes,e.ReceivedBytes));
  }
  SampledUtc=now;Expire(observed);Revision++;
  // Dropped also grows when pending activities overflow, so that share is subtracted to leave only
  // observations refused for capacity.
  var omitted=Dropped-priorDropped-(pendingLost-priorLost);
  if(omitted>0)Gap(observed,$"Flow capacity reached: {omitted} observations omitted; totals are partial.");}
 /// <summary>
 /// Closed flows go 30 s after closing, and open remote UDP flows go after 30 s unobserved.
 /// </summary>
 private void Expire(DateTime now){foreach(var k in flows.Where(p=>closed.TryGetValue(p.Key,out var s)?(now-s).TotalSeconds>30:p.Value.Protocol=="UDP"&&p.Value.RemoteAddress.Length>0&&(now-p.Value.LastObservedUtc).TotalSeconds>30).Select(p=>p.Key).ToArray()){flows.Remove(k);closed.Remove(k);rates.Remove(k);Revision++;}}
 public NetworkFlow[] Snapshot(DateTime now,bool live=true)
 { Expire(now);
   var recent=SampledUtc is{}last&&(now-last).TotalSeconds<=2;
   var end=SampledUtc??now;var begin=end.AddSeconds(-1);
   // Rates count as valid only once coverage reaches a full second before the last sample, with
   // 0.999 allowing rounding.
   var completeWindow=coverageStart is{}covered&&(end-covered).TotalSeconds>=.999;
   return flows.Values.Select(f=>{
      double sent=0,received=0;
      if(rates.TryGetValue(f.Key,out var samples))
      { while(samples.TryPeek(out var oldest)&&oldest.End<=begin)samples.Dequeue();
        foreach(var s in samples)
        { var start=s.End.AddSeconds(-s.Seconds);
          // Only a sample's overlap with the one-second window counts. A 2 s sample ending at end
          // adds half its bytes and a 0.5 s sample inside adds all, so the sums are bytes per
          // second.
          var covered=Math.Max(0,(s.End<end?s.End:end).Subtract(start>begin?start:begin).TotalSeconds);
          var fraction=Math.Min(1,covered/s.Seconds);
          sent+=s.Sent*fraction;received+=s.Received*fraction;
        }
      }
      return f with{RatesValid=live&recent&completeWindow,SendBytesPerSecond=sent,ReceiveBytesPerSecond=received,IsStale=live&&!recent};
   }).ToArray();}
 private void Record(ActivityKind kind,NetworkFlow f,DateTime source,DateTime observed,string text)=>Add(new(++eventId,kind,f.ExecutablePath??"",null,source,observed,"network",$"{text}: {f.Protocol} {f.LocalAddress}:{f.LocalPort} → {f.RemoteAddress}:{f.RemotePort} · PID {f.Pid}",null,new(f.Key,f.ProcessKey,f.Key,f.ExecutablePath)));
 /// <summary>
 /// Recent keeps the newest 120. When pending is full at 10,000, its oldest entry is lost and
 /// counted.
 /// </summary>
 private void Add(WorldActivity item){activity.Enqueue(item);while(activity.Count>120)activity.Dequeue();if(pending.Count==10_000){pending.Dequeue();Dropped++;pendingLost++;}pending.Enqueue(item);}
 /// <summary>
 /// With samples and coverage cleared, Snapshot reports rates invalid until a full second
 /// accumulates again.
 /// </summary>
 public void Gap(DateTime now,string detail){coverageStart=null;rates.Clear();Add(new(++eventId,ActivityKind.Gap,"",null,now,now,"network",detail,null,null));Revision++;}
 public WorldActivity[] Activities()=>activity.Reverse().ToArray();
 /// <summary>
 /// Losses are reported by one Gap entry added at drain time, itself under the 10,000 cap, after
 /// which pendingLost resets.
 /// </summary>
 public WorldActivity[] DrainActivities(){if(pendingLost>0){if(pending.Count==10_000){pending.Dequeue();Dropped++;pendingLost++;}var now=DateTime.UtcNow;pending.Enqueue(new(++eventId,ActivityKind.Gap,"",null,now,now,"network",$"Network history overflow: {pendingLost} activities lost.",null,null));pendingLost=0;}var all=pending.ToArray();pending.Clear();return all;}}
