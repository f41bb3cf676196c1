/*
 * Turns filesystem activities from a disk snapshot into timed visual pulses on scene regions.
 * Project filters recent events, maps each to a visual kind and spreads it up the ancestor regions
 * with growing delay and falling intensity. It also keeps ghost pulses at the previous regions of
 * deleted or renamed items. Encode merges new observations with earlier scheduled ones, refreshes
 * their bounds from the current scene and trims them with RetainScheduled. The ghosts, previous
 * regions, schedule and observation floor persist between calls; Configure resets them when the
 * timing settings change, and Project clears them when root, focus or the process-only flag
 * change.
 */
using System.Numerics;
namespace BrariVo;
internal sealed class ActivitySceneProjector {
 /// <summary>
 /// Budget caps the pulses kept after RetainScheduled, and Project collects at most twice that;
 /// GhostBudget caps both live ghosts and still-delayed pulses.
 /// </summary>
 public const int Budget=2048,GhostBudget=512;
 readonly Dictionary<string,SceneActivity> ghosts = new(StringComparer.Ordinal);
 /// <summary>
 /// Region map captured the last time disk.Entries changed, so deleted or renamed paths can still
 /// find the region they used to occupy.
 /// </summary>
 Dictionary<string,SceneItem> previous = new(StringComparer.OrdinalIgnoreCase); DiskEntry[] entries = null;
 readonly IActivityVisualStyle style = new InstrumentActivityStyle();
 SceneActivity[] scheduled = Array.Empty<SceneActivity>();
 // Only events observed at or after this timestamp are scheduled.
 DateTime observationFloor=DateTime.MinValue;
 float? configuredDuration,configuredDelay; string world="";
 public void Clear(){ ghosts.Clear(); previous.Clear(); scheduled=Array.Empty<SceneActivity>(); entries=null; world=""; }
 public SceneSnapshot Project(SceneSnapshot scene,DiskSnapshot disk,IReadOnlyDictionary<string,SceneItem> regions,DateTime now,DateTime epoch){
  scene=scene with { EventVisualUtc=now }; Configure(scene,now);
  // Any change in root, focus or process-only mode starts from an empty state, since old regions
  // and ghosts belong to a different layout.
  string currentWorld=disk.Root+"|"+disk.Focus+"|"+disk.Status.ProcessPathsOnly;
  if(world!=currentWorld){ Clear(); world=currentWorld; }
  float duration=EventVisualTiming.Duration(scene.EventDurationSeconds);
  // Ghosts are dropped once their own age reaches the visual duration.
  foreach(var key in ghosts.Where(p=>(now-p.Value.ObservedUtc).TotalSeconds>=duration).Select(p=>p.Key).ToArray()) ghosts.Remove(key);
  var disks=scene.Items.Where(i=>!i.IsProcess && !i.IsNetwork && !i.IsGroup).ToDictionary(i=>i.Path,StringComparer.OrdinalIgnoreCase);
  var current=new List<SceneActivity>();
  // Newest events are visited first, so when the Budget*2 limit is hit the oldest ones are the
  // ones dropped.
  foreach(var a in disk.Activities.OrderByDescending(a=>a.ObservedUtc)){
   if(current.Count>=Budget*2)break;
   if(!Accepts(scene,a.SourceUtc,a.ObservedUtc,now,epoch) || !a.Source.StartsWith("filesystem",StringComparison.Ordinal)
    || a.Kind is ActivityKind.Gap or ActivityKind.Snapshot)continue;
   var path=a.Details?.OriginalPath??a.Path; var oldPath=a.Details?.OriginalOldPath??a.OldPath??path;
   var vk=a.Kind switch { ActivityKind.Added=>VisualActivityKind.Added, ActivityKind.Deleted=>VisualActivityKind.Deleted, ActivityKind.Renamed=>VisualActivityKind.Moved, _=>VisualActivityKind.Modified };
   // The key combines id, kind and observed ticks, so the same event maps to the same ghost on
   // every call and is not duplicated.
   var key="disk-event:"+a.Id+":"+a.Kind+":"+a.ObservedUtc.Ticks; bool hasGhost=false;
   if(a.Kind is ActivityKind.Deleted or ActivityKind.Renamed){
    // A ghost is made only once per event, only if the old path had a region last time, only while
    // under GhostBudget and only while the pulse is still visible.
    if(!ghosts.ContainsKey(key) && previous.TryGetValue(oldPath,out var item) && ghosts.Count<GhostBudget && EventVisualTiming.Level(a.ObservedUtc,now,duration)>0)
     ghosts[key]=Make(item,vk,key,a) with { IsGhost=true };
    hasGhost=ghosts.ContainsKey(key);
   }
   foreach(var target in Propagate(disks,path,scene.Root,scene.AncestorDelaySeconds)){
    if(current.Count>=Budget*2)break;
    // For a delete that already has a ghost, the item itself is skipped; the ghost shows it at its
    // old region and only ancestors pulse.
    if(hasGhost && a.Kind==ActivityKind.Deleted && target.depth==0)continue;
    var result=Make(target.item,vk,key,a) with { DelaySeconds=target.delay, Intensity=target.intensity, Aggregated=target.depth>0 };
    // A pulse is kept while its age is under delay plus duration; with delay 0.5 and duration 2 it
    // survives until 2.5 seconds.
    if(current.Count<Budget*2 && (now-result.ObservedUtc).TotalSeconds<result.DelaySeconds+duration) current.Add(result);
   }
   // A rename across folders also pulses the old location's ancestors; depth 0 is left out, and
   // the ":old" key keeps these separate from the new-path pulses.
   if(a.Kind==ActivityKind.Renamed && !oldPath.Equals(path,StringComparison.OrdinalIgnoreCase)) foreach(var target in Propagate(disks,oldPath,scene.Root,scene.AncestorDelaySeconds).Where(p=>p.depth>0)){
    if(current.Count>=Budget*2)break;
    var result=Make(target.item,vk,key+":old",a) with { DelaySeconds=target.delay, Intensity=target.intensity, Aggregated=true };
    if(current.Count<Budget*2 && (now-result.ObservedUtc).TotalSeconds<result.DelaySeconds+duration) current.Add(result);
   }
  }
  var next=ghosts.Values.Concat(current).ToArray();
  // Regions are captured after the events are processed, so this call's deletes were matched
  // against the layout from before the change.
  if(!ReferenceEquals(entries,disk.Entries)){ previous=regions.ToDictionary(p=>p.Key,p=>p.Value,StringComparer.OrdinalIgnoreCase); entries=disk.Entries; }
  return Encode(scene,next,epoch);
 }
 public SceneSnapshot Encode(SceneSnapshot scene,IReadOnlyList<SceneActivity> observations,DateTime epoch){
  var now=scene.EventVisualUtc??epoch; Configure(scene,now);
  var current=scene.Items.Where(i=>!i.IsProcess && !i.IsNetwork && !i.IsGroup).ToDictionary(i=>i.Key,StringComparer.Ordinal);
  // Non-ghost pulses are kept only if their entity is still in the scene, and take that item's
  // current bounds and shape; ghosts keep their old geometry.
  var rescaled=scheduled.Where(a=>a.IsGhost || current.ContainsKey(a.Entity.Value))
   .Select(a=>a.IsGhost ? a : a with { Minimum=current[a.Entity.Value].Minimum, Maximum=current[a.Entity.Value].Maximum, RegionShape=current[a.Entity.Value].RegionShape });
  // Anything observed before the last timing change is discarded.
  scheduled=RetainScheduled(observations.Concat(rescaled).Where(a=>a.ObservedUtc >= observationFloor),now,epoch,scene.EventDurationSeconds);
  var instances=scheduled; return scene with { ActivityObservations=instances, ActivityInstances=style.Encode(instances,epoch,scene.EventDurationSeconds,scene.EventVisualUtc) };
 }
 /// <summary>
 /// The first call only records the settings; a later change of duration or delay moves the floor
 /// to now and drops ghosts and schedule.
 /// </summary>
 internal void Configure(SceneSnapshot scene,DateTime now){ float duration=EventVisualTiming.Duration(scene.EventDurationSeconds),delay=EventVisualTiming.AncestorDelay(scene.AncestorDelaySeconds); if(configuredDuration.HasValue && (configuredDuration!=duration || configuredDelay!=delay)){ observationFloor=now; ghosts.Clear(); scheduled=Array.Empty<SceneActivity>(); } configuredDuration=duration; configuredDelay=delay; }
 internal bool Accepts(SceneSnapshot scene,DateTime source,DateTime observed,DateTime now,DateTime epoch)=>observed>=observationFloor&&EventVisualTiming.Retained(source,observed,now,epoch,scene.EventDurationSeconds,scene.AncestorDelaySeconds);
 static SceneActivity Make(SceneItem item,VisualActivityKind kind,string key,WorldActivity a)=>new(key,new EntityIdentity(item.Key),kind,item.Minimum,item.Maximum,EventHighlightColors.For(kind),a.SourceUtc,a.ObservedUtc,Math.Max(1,a.Details?.NotificationCount??1),0,false,null,ActivityReferenceJson.Resolve(a.Reference,a.Details),0,1,false,item.RegionShape);
 /// <summary>
 /// Walks from path up to root inclusive, stopping if it leaves root or after 65 levels, and yields
 /// only levels that have a region. With root /a and path /a/b/c: depths 0, 1, 2 with delays 0, d,
 /// 2d, and totalDepth 2.
 /// </summary>
 internal static IEnumerable<(SceneItem item,int depth,float delay,float intensity)> Propagate(IReadOnlyDictionary<string,SceneItem> regions,string path,string root,float ancestorDelay){
  float delay=EventVisualTiming.AncestorDelay(ancestorDelay); var ancestors=new List<string>();
  for(int guard=0;path.Length>0 && guard<=64;){ if(!Paths.Under(path,root))yield break; ancestors.Add(path); if(path.Equals(root,StringComparison.OrdinalIgnoreCase))break; guard++; path=Paths.Parent(path); }
  int totalDepth=Math.Max(1,ancestors.Count-1);
  for(int depth=0;depth<ancestors.Count;depth++) if(regions.TryGetValue(ancestors[depth],out var item)) yield return (item,depth,depth*delay,EventVisualTiming.AncestorIntensity(depth,totalDepth));
 }
 /// <summary>
 /// One pulse per entity, kind, geometry and process; the peak represents the group with the
 /// largest count and rate, ordered by delay and trimmed to Budget.
 /// </summary>
 internal static SceneActivity[] Aggregate(IEnumerable<SceneActivity> observations,DateTime now,float duration)=>observations.GroupBy(a=>(a.Entity,a.Kind,a.Minimum,a.Maximum,a.RegionShape,a.Reference?.ProcessKey)).Select(g=> Peak(g,now,duration) with { Count=g.Max(a=>a.Count), Rate=g.Max(a=>a.Rate), Aggregated=g.Any(a=>a.Aggregated) }).OrderBy(a=>a.DelaySeconds).ThenByDescending(a=>a.ObservedUtc).Take(Budget).ToArray();
 internal static SceneActivity Peak(IEnumerable<SceneActivity> observations,DateTime now,float duration){
  // Among visible pulses, the winner has the highest level times its brightest colour channel
  // times alpha; if none is visible, the one that starts earliest wins.
  var all=observations.ToArray(); var visible=all.Where(a=>EventVisualTiming.Level(a.ObservedUtc,now,duration,a.DelaySeconds,a.Intensity)>0).ToArray();
  return visible.Length==0
   ? all.OrderBy(a=>a.ObservedUtc.AddSeconds(a.DelaySeconds)).ThenByDescending(a=>a.Intensity).First()
   : visible.OrderByDescending(a=>EventVisualTiming.Level(a.ObservedUtc,now,duration,a.DelaySeconds,a.Intensity)*Math.Max(a.TypeColor.X,Math.Max(a.TypeColor.Y,a.TypeColor.Z))*a.TypeColor.W).ThenByDescending(a=>a.ObservedUtc).First();
 }
 internal static SceneActivity[] RetainScheduled(IEnumerable<SceneActivity> observations,DateTime now,DateTime epoch,float duration){
  // Keeps pulses inside the epoch-to-now window and still within delay plus duration, then removes
  // exact duplicates.
  duration=EventVisualTiming.Duration(duration); var source=observations.Where(a=>a.SourceUtc>=epoch&&a.ObservedUtc>=epoch&&a.ObservedUtc<=now&&(now-a.ObservedUtc).TotalSeconds<a.DelaySeconds+duration)
   .DistinctBy(a=>(a.Entity,a.Kind,a.Minimum,a.Maximum,a.RegionShape,a.Reference?.ProcessKey,a.ObservedUtc,a.DelaySeconds,a.Intensity));
  var scheduled=source.GroupBy(a=>(a.Entity,a.Kind,a.Minimum,a.Maximum,a.RegionShape,a.Reference?.ProcessKey)).SelectMany(g=>{
   // Each group keeps at most two pulses: the peak of those already started and the earliest one
   // still pending.
   var started=g.Where(a=>a.ObservedUtc.AddSeconds(a.DelaySeconds)<=now).ToArray();
   var pending=g.Where(a=>a.ObservedUtc.AddSeconds(a.DelaySeconds)>now).OrderBy(a=>a.ObservedUtc.AddSeconds(a.DelaySeconds)).ThenByDescending(a=>a.Intensity).FirstOrDefault();
   // A delayed ancestor cannot reveal a previous event's later pulse through its old region.
   return (started.Length==0?Array.Empty<SceneActivity>():new[]{Peak(started,now,duration)}).Concat(pending==null?Array.Empty<SceneActivity>():new[]{pending});
  }).ToArray();
  var delayed=scheduled.Where(a=>a.ObservedUtc.AddSeconds(a.DelaySeconds)>now).OrderByDescending(a=>a.DelaySeconds).ThenBy(a=>a.ObservedUtc).Take(GhostBudget).ToArray();
  // Pending pulses take up to GhostBudget slots and started ones fill the rest, newest first; with
  // 600 pending, 512 are kept and 1536 started pulses follow.
  return scheduled.Where(a=>a.ObservedUtc.AddSeconds(a.DelaySeconds)<=now).OrderByDescending(a=>a.ObservedUtc).Take(Budget-delayed.Length).Concat(delayed).ToArray();
 }
 /// <summary>
 /// Returns the region of the nearest ancestor, checking at most 100 levels, or null if none has a
 /// region.
 /// </summary>
 internal static SceneItem? Find(IReadOnlyDictionary<string,SceneItem> regions,string path){ for(int i=0;path.Length > 0 && i < 100;i++,path=Paths.Parent(path))if(regions.TryGetValue(path,out var item))return item; return null; }
}
