/*
 * Turns a file selection into a command target, projects file I/O flows onto a 3D scene, and picks
 * colors for file entries. FileCommandTarget.Capture filters and deduplicates the selected paths
 * and attaches whatever listing metadata matches them. FileIoSceneProjector.Project turns each
 * flow under the scene root into timed activity observations on the matching region and its
 * ancestors. It also sums read and write traffic into lines between pinned process items and those
 * regions, then hands everything to the style's Encode. FileKinds colors folders with a fixed
 * color and files by extension.
 */
using System.Numerics;

namespace BrariVo;

public sealed record FileCommandTarget(string Path,bool IsDirectory,string[] Paths,string OriginPanelId,string WorkspaceId){public BrowseEntry[] Items{get;init;}=[];
/// <summary>
/// A directory pastes into itself; a file pastes into its parent folder.
/// </summary>
public string PasteDestination=>IsDirectory?Path:BrariVo.Paths.Parent(Path);
/// <summary>
/// Keeps only fully qualified, non-internal paths, deduplicated case-insensitively and capped at
/// 20000.
/// </summary>
public static FileCommandTarget Capture(string path,bool directory,IEnumerable<string> selected,string panel,string workspace,IEnumerable<BrowseEntry>? metadata=null){var paths=selected.Where(p=>System.IO.Path.IsPathFullyQualified(p)&&!RecyclePaths.IsInternal(p)).Distinct(StringComparer.OrdinalIgnoreCase).Take(20000).ToArray();
// When metadata repeats a path, the first entry wins.
var known=(metadata??[]).GroupBy(e=>e.Path,StringComparer.OrdinalIgnoreCase).ToDictionary(g=>g.Key,g=>g.First(),StringComparer.OrdinalIgnoreCase);
// Adds a placeholder entry of size 0 for the clicked path only when metadata lacks it. Items keeps
// only selected paths that have an entry, so the clicked path appears only if it was also
// selected.
known.TryAdd(path,new BrowseEntry(path,BrariVo.Paths.Name(path),directory,0,null,false));
return new FileCommandTarget(path,directory,paths,panel,workspace){Items=paths.Where(known.ContainsKey).Select(p=>known[p]).ToArray()};}}

internal static class FileIoSceneProjector
{public const int LinkBudget = 256;
 public static SceneSnapshot Project(SceneSnapshot scene,FileIoSnapshot snapshot,IReadOnlyDictionary<string,SceneItem> pins,DateTime now,DateTime epoch,string? selected,ActivitySceneProjector style)
 {if(!snapshot.Enabled||!snapshot.Covers(scene.Root))return scene;scene=scene with{EventVisualUtc=now};style.Configure(scene,now);var duration=EventVisualTiming.Duration(scene.EventDurationSeconds);
  var regions=scene.Items.Where(i=>!i.IsProcess&&!i.IsNetwork&&!i.IsGroup).ToDictionary(i=>i.Path,StringComparer.OrdinalIgnoreCase);
  var observations=new List<SceneActivity>(scene.ActivityObservations??[]);var relations=new List<EntityRelationship>(scene.Relationships??[]);var lines=new List<SceneLine>(scene.Lines);var bindings=new List<SceneLineBinding>(scene.LineBindings??[]);var transfers=new Dictionary<(string A,string B,VisualActivityKind Kind),(SceneItem Source,SceneItem Target,double Rate,float Level)>();
  // Flows of the selected process or key go first, so they are emitted before the 4096-observation
  // cap is reached.
  foreach(var flow in snapshot.Flows.OrderByDescending(f=>f.ProcessKey==selected||f.Key==selected))
  {if(!Paths.Under(flow.Path,scene.Root))continue;var target=ActivitySceneProjector.Find(regions,flow.Path);if(target is null)continue;
   // Observed timestamps are preferred. Flush time falls back to LastOtherUtc when the last other
   // operation was a flush.
   var read=flow.LastReadObservedUtc??flow.LastReadUtc;var write=flow.LastWriteObservedUtc??flow.LastWriteUtc;var other=flow.LastOtherObservedUtc??flow.LastOtherUtc;var at=flow.LastFlushUtc??(flow.LastOtherOperation==FileIoOperation.Flush?flow.LastOtherUtc:null);var commit=flow.LastFlushObservedUtc??at;
   if(Accepted(flow.LastReadUtc??read,read))Emit(VisualActivityKind.Read,flow.LastReadUtc??read!.Value,read!.Value,flow.ReadCount,flow.ReadBytesPerSecond);
   if(Accepted(flow.LastWriteUtc??write,write))Emit(VisualActivityKind.Write,flow.LastWriteUtc??write!.Value,write!.Value,flow.WriteCount,flow.WriteBytesPerSecond);
   // Other operations are drawn only for Open or Delete.
   if(Accepted(flow.LastOtherUtc??other,other)&&flow.LastOtherOperation is FileIoOperation.Open or FileIoOperation.Delete)Emit(VisualActivityKind.OpenClose,flow.LastOtherUtc??other!.Value,other!.Value,1,0);
   if(Accepted(at??commit,commit))Emit(VisualActivityKind.Flush,at??commit!.Value,commit!.Value,1,0);
   void Emit(VisualActivityKind kind,DateTime at,DateTime detected,long count,double rate){
    // Energy is nonzero only for valid, fresh rates sampled at most 2 seconds before now. For
    // example, a sample taken 3 seconds earlier gives 0.
    var live=flow.RatesValid&&!flow.IsStale&&snapshot.SampledUtc is {} sampled&&sampled<=now&&(now-sampled).TotalSeconds<=2;var energy=live&&double.IsFinite(rate)?Math.Max(0,rate):0;
    // An item is skipped once its visual window has passed. With a delay of 0.5 and a duration of
    // 2, a detection 3 seconds old is skipped.
    foreach(var (item,depth,delay,level)in ActivitySceneProjector.Propagate(regions,flow.Path,scene.Root,scene.AncestorDelaySeconds)){if(observations.Count>=4096||(now-detected).TotalSeconds>=delay+duration)continue;
     observations.Add(new SceneActivity($"io:{flow.Key}:{kind}",new EntityIdentity(item.Key),kind,item.Minimum,item.Maximum,EventHighlightColors.For(kind),at,detected,Math.Max(1,count),energy,depth>0,null,new ActivityReference(null,flow.ProcessKey,flow.Key,null),delay,level,false,item.RegionShape));}
    // Only reads and writes whose process has a pinned item produce transfer lines.
    if(kind is not (VisualActivityKind.Read or VisualActivityKind.Write)||flow.ProcessKey is null||!pins.TryGetValue(flow.ProcessKey,out var source))return;
    // Flows sharing a source, target and kind sum their rates and keep the highest level.
    var transient=EventVisualTiming.Level(detected,now,duration,0,1);if(transient<=0)return;var key=(source.Key,target.Key,kind);transfers[key]=(source,target,energy+(transfers.GetValueOrDefault(key).Rate),Math.Max(transient,transfers.GetValueOrDefault(key).Level));}}
  bool Accepted(DateTime? source,DateTime? observed)=>source is DateTime s&&observed is DateTime o&&style.Accepts(scene,s,o,now,epoch);
  // Observations on the selected entity come first, then the newest.
  var observed=observations.OrderByDescending(a=>a.Entity.Value==selected).ThenByDescending(a=>a.ObservedUtc).Take(4096).ToArray();
  foreach(var t in transfers.Select(t=>(Fit:t.Value,t.Key)).OrderByDescending(t=>t.Key.Item1==selected||t.Key.Item2==selected).ThenByDescending(t=>t.Fit.Rate).Take(LinkBudget)){var (fit,key)=t;var (source,target,rate,fitLevel)=fit;
   // A read runs from target to source, so the line follows the data direction. The target end is
   // raised 0.12 on Y. The binding records the new line's index.
   var read=key.Kind==VisualActivityKind.Read;var start=(source.Minimum+source.Maximum)/2;var end=(target.Minimum+target.Maximum)/2+new Vector3(0,0.12f,0);var index=lines.Count;bindings.Add(new(index,read?target.Key:source.Key,read?source.Key:target.Key));lines.Add(new SceneLine{A=read?end:start,B=read?start:end,Color=ThemeColors.Alpha(EventHighlightColors.For(key.Kind),0.45f*fitLevel),Activity=new((float)rate,0,1,2)});
   relations.Add(new EntityRelationship(new EntityIdentity(source.Key),new EntityIdentity(target.Key),read?RelationshipKind.ReadsFrom:RelationshipKind.WritesTo));}
  return style.Encode(scene with{Lines=lines.ToArray(),LineBindings=bindings.ToArray(),Relationships=relations.ToArray()},observed,epoch);
 }
}

public static class FileKinds
{
    public static readonly Vector4 Folder = Palette.Hex(0xC0905A, 1f);

    public static Vector4 Of(string name, bool folder)
    {
        if (folder) return Folder;
        var dot = name.LastIndexOf('.');
        // A missing extension, a leading-dot-only name such as ".gitignore", or a trailing dot
        // falls back to the body color.
        if (dot <= 0 || dot == name.Length - 1) return Palette.Body;
        var vendor = MapLensColors.KindOf(name);
        // Any kind other than 10 uses its lens color; 10 falls through to hashing the extension.
        if (vendor != 10) return MapLensColors.KindColors[vendor];
        // FNV-1a over the lowercased extension; uint multiplication wraps on overflow.
        uint h = 0x811C9DC5; var ext = name[(dot + 1)..].ToLowerInvariant();
        foreach (var ch in ext) { h ^= ch; h *= 0x01000193; }
        return Hsv(h % 360 / 360f, 0.38f, 0.86f);
    }

    /// <summary>
    /// Blends 80% toward the kind color for folders and 70% for files, always fully opaque.
    /// </summary>
    public static Vector4 Tint(string name, bool folder) { var c = Vector4.Lerp(Palette.Body, Of(name, folder), folder ? 0.8f : 0.7f); c.W = 1; return c; }

    static Vector4 Hsv(float h, float s, float v)
    {
        var c = v * s; var x = c * (1 - MathF.Abs(h * 6 % 2 - 1)); var m = v - c;
        // The sector is h*6 truncated, and sector 5 is handled by the default arm.
        var (r, g, b) = (int)(h * 6) switch { 0 => (c, x, 0f), 1 => (x, c, 0f), 2 => (0f, c, x), 3 => (0f, x, c), 4 => (x, 0f, c), _ => (c, 0f, x) };
        return new(r + m, g + m, b + m, 1);
    }
}
