/*
 * Runs a self-checking test of ScreenSpaceIndicatorPresenter. It first compiles the renderer's
 * shader entry points, then drives one presenter through camera, DPI, viewport, layout, motion and
 * screen-mode changes over fixture scenes and asserts on indicator sizes, centers, hiding, crowd
 * counts, packing footprints, attached line endpoints and picking. The same presenter instance is
 * reused throughout, so each step starts from the state and cached arrays left by the previous
 * Update calls. Small static helpers build a coincident scene, compute item centers, project world
 * points to canvas pixels, measure projected glyph size and test rectangle overlap.
 */
using System.Numerics;
namespace BrariVo;
public static class ScreenSpaceIndicatorTests {
  public static void Run() {
    int checks = 0;
    // The first failed condition throws with its message prefixed, and checks only counts passes,
    // so the closing total prints only when every check has passed.
    void Ok(bool ok, string text) { if (!ok) throw new InvalidOperationException("Screen indicators: " + text); checks++; }
    // ShaderSource is a private static constant, so its literal is read through reflection with
    // GetRawConstantValue instead of being read from an instance.
    string shaders = (string)typeof(GpuRenderer).GetField("ShaderSource", System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static)!.GetRawConstantValue()!;
    // The profile follows the entry name's suffix: "BoxVS" compiles as vs_5_0 and "BoxPS" as
    // ps_5_0; a zero-length bytecode result counts as a failure.
    foreach (string entry in new[]{"BoxVS","BoxPS","LineVS","LinePS","OverlayVS","OverlayPS"}) Ok(GpuRenderer.Compile(shaders, entry, entry.EndsWith("VS", StringComparison.Ordinal) ? "vs_5_0" : "ps_5_0").Length > 0, entry + " compiles with the pinned native D3D shader compiler");
    // Element copies are taken before any Update so the later no-mutation check can compare the
    // source arrays against them.
    var source = ProcessMotionTests.Fixture(0, 1, "process:42:first-lifetime"); var items = (SceneItem[])source.Items.Clone(); var instances = (GpuInstance[])source.Instances.Clone(); var lines = (SceneLine[])source.Lines.Clone();
    var camera = new CameraState { Azimuth = .4f, Elevation = .7f, Scale = 60, Target = Vector3.Zero }; var viewport = new Vector2(1000,600); var presenter = new ScreenSpaceIndicatorPresenter();
    // The fifth argument turns screen mode on and off, the 1 is the DPI factor, and the checks
    // further down treat the numeric 4 as the packing gap and the following bool as the switch for
    // count badges.
    Ok(presenter.Update(source, camera, viewport, 1, true, null, ScreenIndicatorLayout.Grid, 4, true, null) && presenter.SourceChanged, "first source creates transformed display buffers");
    // These references are kept so a later check can prove that camera and DPI changes reuse the
    // same arrays.
    var display = presenter.Display; var displayInstances = display.Instances; var displayItems = display.Items;
    Ok(!ReferenceEquals(display, source) && !ReferenceEquals(display.Instances, source.Instances) && !(display.Items == source.Items), "screen geometry uses owned arrays instead of the source arrays");
    Ok(presenter.InstanceIndices.SequenceEqual(new[]{2,3}) && presenter.LineIndices.SequenceEqual(new[]{0,1,2,3}), "only process, endpoint and attached line indices are patched");
    Ok(presenter.Indicators.Length == 2 && presenter.Indicators.All(i=>i.IndicatorSize==10 && !i.IndicatorHidden), "processes and endpoints use the same ten-pixel glyph size");
    Ok(presenter.Indicators.All(i=>Math.Abs(ProjectedDiameter(i,camera,viewport)-10)<.001f), "3D indicator silhouettes project to ten pixels along their longest side");
    var sourceProcessExtent=source.Items[2].Maximum-source.Items[2].Minimum; var displayProcessExtent=display.Items[2].Maximum-display.Items[2].Minimum;
    // Comparing the Y/X and Z/X ratios of the two extents proves that the process box was scaled
    // uniformly on all three axes.
    Ok(Math.Abs(displayProcessExtent.Y/displayProcessExtent.X-sourceProcessExtent.Y/sourceProcessExtent.X)<.0001f && Math.Abs(displayProcessExtent.Z/displayProcessExtent.X-sourceProcessExtent.Z/sourceProcessExtent.X)<.0001f, "process scaling preserves its original world-oriented slab proportions");
    Ok(presenter.Indicators.All(i=>Vector3.Distance(Center(i),Center(source.Items.Single(s=>s.Key==i.Key)))<.00001f), "separated indicators retain exact source centers and stem alignment");
    // An indicator's 3D center, projected with the test's own math, must land within a thousandth
    // of a pixel of the canvas center the presenter stored.
    Ok(presenter.Indicators.All(i=>Vector2.Distance(Project(Center(i),camera,viewport),i.IndicatorCenter!.Value)<.001f), "unprojected display centers match the packed canvas-local centers");
    Ok(display.Instances[2].Signal.Y==1 && display.Instances[3].Signal.Y==1, "both marker types use the visible screen-space GPU flag");
    Ok(display.Instances[2].Signal.X==source.Instances[2].Signal.X && display.Instances[2].Meta==source.Instances[2].Meta, "metric samples and entity identity survive screen projection unchanged");
    Ok(display.Lines[0].B==source.Lines[0].B && display.Lines[0].A==Center(display.Items[2]), "stem stays attached to the exact source folder point");
    Ok(display.Lines[1].A==Center(display.Items[2]) && display.Lines[1].B==Center(display.Items[3]) && display.Lines[2].B==Center(display.Items[2]) && display.Lines[3].A==Center(display.Items[2]), "network and read/write endpoints connect to the displayed indicators");
    Ok(source.Items.SequenceEqual(items) && source.Instances.SequenceEqual(instances) && source.Lines.SequenceEqual(lines), "projection never mutates source items, GPU instances or line endpoints");
    // Update returns false when neither source nor camera changed, which lets callers skip GPU
    // uploads.
    Ok(!presenter.Update(source,camera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null)&&!presenter.SourceChanged,"unchanged camera and source produce no geometry updates");
    // Scale 240 is four times the previous 60, so the world boxes have to grow to keep the same
    // 10-pixel projection.
    camera.Scale=240; presenter.Update(source,camera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null); Ok(presenter.Indicators.All(i=>Math.Abs(ProjectedDiameter(i,camera,viewport)-10)<.001f),"zooming out preserves pixel size for both types");
    // A DPI factor of 2 doubles the glyph to 20 pixels, in both the stored IndicatorSize and the
    // measured projection.
    presenter.Update(source,camera,viewport,2,true,null,ScreenIndicatorLayout.Grid,4,true,null); Ok(presenter.Indicators.All(i=>i.IndicatorSize==20 && Math.Abs(ProjectedDiameter(i,camera,viewport)-20)<.001f),"DPI scaling enlarges both glyph types consistently");
    Ok(ReferenceEquals(displayInstances,presenter.Display.Instances) && ReferenceEquals(displayItems,presenter.Display.Items),"camera and DPI changes reuse the owned full-scene arrays");
    Ok(presenter.Resolve(source.Items[2])==presenter.Display.Items[2],"cached labels and selected items resolve displayed geometry");
    // Coincident returns a new snapshot reference with a higher revision, so this Update must
    // rebuild the cached indicator state; the process key is also passed as the seventh argument.
    var overlap=Coincident(source,5,3); camera.Scale=60; camera.Target=Center(overlap.Items[2]); presenter.Update(overlap,camera,viewport,1,true,overlap.Items[2].Key,ScreenIndicatorLayout.Grid,4,true,null);
    Ok(presenter.SourceChanged && presenter.Indicators.All(i=>!i.IndicatorHidden), "new source reference repopulates its bounded indicator cache");
    // Each footprint is rebuilt at scale 1 from the stored center, count and footprint, so the
    // overlap test sees the same rectangles the packer reserved.
    var packed=presenter.Indicators.Select(i=>ScreenIndicatorPacking.Bounds(new(i.Key,i.IndicatorCenter!.Value,i.IndicatorCount,false,i.IndicatorFootprint,null),i.IndicatorCenter!.Value,1)).ToArray();
    Ok(!Overlaps(packed[0],packed[1]), "coincident process and endpoint indicators reserve separate glyph-and-count footprints");
    Ok(presenter.Indicators.All(i=>i.IndicatorSize==10), "group counts expand packing footprints without enlarging the circle");
    Ok(presenter.Display.Lines[0].B==overlap.Lines[0].B, "packing displacement cannot move the folder end of a stem");
    // A 14×14 canvas cannot fit two 10-pixel glyphs plus their count footprints, so both
    // indicators become crowded.
    presenter.Update(overlap,camera,new(14,14),1,true,null,ScreenIndicatorLayout.Grid,4,true,null);
    // The crowd totals sum IndicatorCount rather than indicators: 5 processes and 3 endpoints come
    // from the counts that Coincident set.
    Ok(presenter.CrowdedCount==2 && presenter.CrowdedProcesses==5 && presenter.CrowdedEndpoints==3,"unplaceable badges report exact process and endpoint crowd counts");
    // GPU instances carry Signal.Y of -1 when hidden, compared with 1 when visible.
    Ok(presenter.Indicators.All(i=>i.IndicatorHidden) && presenter.InstanceIndices.All(i=>presenter.Display.Instances[i].Signal.Y==-1),"crowded indicators are explicitly hidden in CPU and GPU records");
    Ok(presenter.LineIndices.All(i=>presenter.Display.Lines[i].Color.W==0), "links with a crowded indicator endpoint are hidden too");
    // The target moves 10,000 units along the camera's first basis axis, which ProjectedDiameter
    // treats as screen right, pushing the whole scene off to one side of the canvas.
    camera.Target+=camera.Basis().Item1*1e4f; presenter.Update(overlap,camera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null);
    Ok(presenter.Indicators.All(i=>i.IndicatorHidden) && presenter.CrowdedCount==0,"offscreen indicators stay offscreen without becoming crowded edge markers");
    Ok(presenter.LineIndices.All(i=>presenter.Display.Lines[i].Color.W>0), "links to offscreen markers stay drawn; the window's edge cuts them");
    // Split territory: a program's large enough marker is visible even though a remote indicator lies off the canvas.
    var splitCamera=new CameraState{Azimuth=.4f,Elevation=.7f,Scale=4,Target=Center(source.Items[2])};
    presenter.Update(source,splitCamera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null);
    var onSplitProgram=presenter.Display.Items[2]; var offSplitRemote=presenter.Display.Items[3];
    Ok(!onSplitProgram.IndicatorHidden && offSplitRemote.IndicatorHidden && presenter.CrowdedCount==0,"split view: the program shows and its remote end is off screen");
    Ok(presenter.Display.Lines[1].Color.W>0 && presenter.Display.Lines[1].A==Center(onSplitProgram) && presenter.Display.Lines[1].B==source.Lines[1].B,"a link with one end off screen keeps its world end and stays drawn");
    // The view follows the anchor it frames; a *depth* offset of the Target must not hide any marker behind the camera.
    camera.Target=Center(overlap.Items[2])+camera.Basis().Item3*2000; presenter.Update(overlap,camera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null);
    Ok(presenter.Indicators.All(i=>!i.IndicatorHidden), "Target moved along the view's axis hides no marker");
    // With zero elevation and a 40,000-unit offset along the third axis, the markers are
    // far-clipped, and the expected result is that they stay hidden instead of being counted as
    // crowded.
    var flatCamera=new CameraState{Azimuth=.4f,Elevation=0,Scale=60,Target=Center(overlap.Items[2])}; flatCamera.Target+=flatCamera.Basis().Item3*40000;
    presenter.Update(overlap,flatCamera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null); Ok(presenter.Indicators.All(i=>i.IndicatorHidden) && presenter.CrowdedCount==0,"far-clipped markers are not packed back into view");
    // With screen mode off, Display is the source object itself rather than a transformed copy,
    // and the switch still reports a change.
    Ok(presenter.Update(overlap,camera,viewport,1,false,null,ScreenIndicatorLayout.Grid,4,true,null) && ReferenceEquals(presenter.Display,overlap),"disabling screen indicators restores the exact source snapshot");
    Ok(presenter.Display.Instances.SequenceEqual(overlap.Instances) && presenter.Display.Lines.SequenceEqual(overlap.Lines) && presenter.Indicators.Length==0 && presenter.CrowdedCount==0,"world mode restores source marker sizes and original lines without screen counts");
    // Two targets with different fixture offsets give the motion presenter an in-flight animation
    // whose Display arrays Advance updates in place.
    var motion=new ProcessMotionPresenter(); motion.SetTarget(ProcessMotionTests.Fixture(-4,1,"process:42:first-lifetime"),0); motion.SetTarget(ProcessMotionTests.Fixture(4,2,"process:42:first-lifetime"),1);
    var movingSource=motion.Display; camera.Target=Vector3.Zero; camera.Scale=60; presenter.Update(movingSource,camera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null);
    // The presenter's display is its own copy, so advancing the motion source leaves it unchanged
    // until the next Update.
    var firstEnd=presenter.Display.Items[2]; motion.Advance(1.175f); Ok(presenter.Display.Items[2]==firstEnd,"source motion cannot mutate a held display before its caller requests an update");
    Ok(presenter.Update(movingSource,camera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null) && !presenter.SourceChanged && presenter.Display.Items[2].IndicatorCenter!=firstEnd.IndicatorCenter,"in-place motion changes are reflected without recloning the full scene");
    // Even while Display aliases the moving source, Update must return true after in-place motion
    // so the caller re-uploads it.
    presenter.Update(movingSource,camera,viewport,1,false,null,ScreenIndicatorLayout.Grid,4,true,null); motion.Advance(1.3f); Ok(presenter.Update(movingSource,camera,viewport,1,false,null,ScreenIndicatorLayout.Grid,4,true,null) && ReferenceEquals(presenter.Display,movingSource),"in-place motion still requests bounded uploads with screen mode disabled");
    presenter.Update(movingSource,camera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null);
    Ok(presenter.Indicators.All(i=>!i.IndicatorHidden) && presenter.LineIndices.All(i=>presenter.Display.Lines[i].Color.W>0),"reenabling onscreen indicators restores visible markers and connected lines");
    // A zero-sized canvas must hide every indicator without reporting any as crowded.
    presenter.Update(movingSource,camera,Vector2.Zero,1,true,null,ScreenIndicatorLayout.Grid,4,true,null); Ok(presenter.Indicators.All(i=>i.IndicatorHidden) && presenter.CrowdedCount==0,"temporarily empty canvas safely hides indicators");
    foreach (ScreenIndicatorLayout layout in Enum.GetValues<ScreenIndicatorLayout>()) {
      // Scale 1200 crowds the markers enough with gap 20 to force packing offsets, and the zoom-in
      // to Scale 30 that follows must remove every offset.
      camera.Scale=1200; camera.Target=Vector3.Zero; presenter.Update(source,camera,viewport,1,true,null,layout,20,true,null);
      camera.Scale=30; presenter.Update(source,camera,viewport,1,true,null,layout,20,true,null);
      Ok(presenter.Indicators.All(i=>Vector3.Distance(Center(i),Center(source.Items.Single(s=>s.Key==i.Key)))<.00001f),layout+" releases every packing offset when zooming in leaves enough space");
      // The 3×3 orbit includes elevation π/2 (top view) and elevation 0 (side view); only visible
      // indicators are measured, with a looser tolerance of .002.
      foreach(float azimuth in new[]{0f,.4f,1.7f}) foreach(float evenElevation in new[]{0f,.7f,MathF.PI/2}) {
        camera.Azimuth=azimuth;camera.Elevation=evenElevation;camera.Target=Center(source.Items[2]); presenter.Update(source,camera,viewport,1,true,null,layout,4,true,null);
        Ok(presenter.Indicators.Where(i=>!i.IndicatorHidden).All(i=>Math.Abs(ProjectedDiameter(i,camera,viewport)-10)<.002f),layout+" retains projected longest side while orbiting including top and side views");
      }
    }
    camera.Azimuth=.4f;camera.Elevation=.7f;camera.Scale=60;
    foreach (bool network in new[]{false,true}) {
      var item=source.Items[network?3:2]; camera.Target=Center(item);
      // Each pass keeps only the process or only the endpoint, with no lines, so the picking
      // checks see a single marker.
      var filtered=source with {Items=new[]{item},Instances=new[]{source.Instances[network?3:2]},Lines=Array.Empty<SceneLine>(),LineBindings=Array.Empty<SceneLineBinding>()};
      presenter.Update(filtered,camera,viewport,1,true,null,ScreenIndicatorLayout.Grid,4,true,null); var moved=presenter.Display.Items[0];
      Vector2 center=moved.IndicatorCenter!.Value; Ok(SceneBuilder.Pick(presenter.Display,camera,center,viewport)?.Key==moved.Key,"visible 3D marker center picks its true geometry");
      // The occluder is a 2-unit cube centered 5 units along the third basis axis from the
      // marker's center.
      Vector3 occluderCenter=Center(moved)+camera.Basis().Item3*5;
      var occluder=new SceneItem(9,"occluder","occluder","fixture",true,occluderCenter-Vector3.One,occluderCenter+Vector3.One,false,false,false,null,null,false,0,null,null,1,null,0,false,null,SceneRegionShape.Rectangle,null,null);
      // The occluder is built without the indicator flags, and the marker is still expected to win
      // the pick at its own center.
      var surface=presenter.Display with{Items=new[]{moved,occluder}}; Ok(SceneBuilder.Pick(surface,camera,center,viewport)?.Key==moved.Key,"the "+(network?"sphere":"slab")+" retains its foreground indicator layer above nearer map surfaces");
      // The copy keyed "foreground" is shifted 2 units along the third axis and placed after moved
      // in the array, so winning the pick proves that depth decides the pick, not array order.
      var behind=moved with{Key="foreground",Minimum=moved.Minimum+camera.Basis().Item3*2,Maximum=moved.Maximum+camera.Basis().Item3*2}; var stacked=presenter.Display with{}; stacked.Items=new[]{moved,behind};
      Ok(SceneBuilder.Pick(stacked,camera,center,viewport)?.Key==behind.Key,"overlapping screen indicators pick the nearer 3D surface instead of source enumeration order");
    }
    camera.Azimuth=0;camera.Elevation=.2f;camera.Scale=60;camera.Target=Center(source.Items[2]);
    // Both items share one bounds box and one GPU instance and differ only in key and count, 1000
    // versus 1, so they start out exactly coincident.
    var thousand=source.Items[2] with{IndicatorCount=1000}; var few=thousand with{Key="second-process",IndicatorCount=1}; var density=source with{Items=new[]{thousand,few},Instances=new[]{source.Instances[2],source.Instances[2]},Lines=Array.Empty<SceneLine>(),LineBindings=Array.Empty<SceneLineBinding>()};
    foreach(ScreenIndicatorLayout layout in Enum.GetValues<ScreenIndicatorLayout>()){
      // Gap 0 with count badges off leaves only the glyph silhouettes to separate.
      presenter.Update(density,camera,viewport,1,true,null,layout,0,false,null); var hiddenBadges=presenter.Indicators;
      // At elevation .2 the slab projects to a wide, short shape: 10 pixels along its long side
      // and under 5 pixels tall.
      Ok(hiddenBadges.All(i=>i.IndicatorFootprint is {} f && f.Y<5 && Math.Abs(f.X-10)<.001f),layout+" packs shallow slabs using their actual projected silhouette instead of a square");
      Vector2 hiddenGap=Vector2.Abs(hiddenBadges[0].IndicatorCenter!.Value-hiddenBadges[1].IndicatorCenter!.Value), hiddenLong=hiddenBadges[0].IndicatorFootprint!.Value;
      // With zero gap, the two centers share X and differ in Y by exactly one footprint height, so
      // the slabs touch edge to edge.
      Ok(hiddenGap.X<.001f && Math.Abs(hiddenGap.Y-hiddenLong.Y)<.001f,layout+" zero gap allows coincident thin slabs to touch along their nearest projected edges");
      Ok(hiddenBadges[0].IndicatorCount==1000 && hiddenBadges[1].IndicatorCount==1,"hiding count text never changes represented instance counts");
      // The centers recorded with badges hidden are reused in the next two checks, first to show
      // that badges shift placement, then that hiding them restores it exactly.
      var unused=hiddenBadges.Select(i=>i.IndicatorCenter!.Value).ToArray(); presenter.Update(density,camera,viewport,1,true,null,layout,0,true,null); Ok(!presenter.Indicators.Select(i=>i.IndicatorCenter!.Value).SequenceEqual(unused),layout+" showing count badges reserves their footprint immediately");
      presenter.Update(density,camera,viewport,1,true,null,layout,0,false,null); Ok(presenter.Indicators.Select(i=>i.IndicatorCenter!.Value).SequenceEqual(unused),layout+" hiding badges releases all their reserved space without stale offsets");
    }
    Console.WriteLine($"Screen indicator presentation checks: {checks} passed.");
  }
  static SceneSnapshot Coincident(SceneSnapshot source,int processCount,int endpointCount){
    // Clones the arrays so that the source snapshot, which the other checks still use, is never
    // changed.
    var items=(SceneItem[])source.Items.Clone(); var instances=(GpuInstance[])source.Instances.Clone(); var lines=(SceneLine[])source.Lines.Clone();
    items[2]=items[2] with{IndicatorCount=processCount}; var target=Center(items[2])-Center(items[3]); items[3]=items[3] with{Minimum=items[3].Minimum+target,Maximum=items[3].Maximum+target,IndicatorCount=endpointCount}; instances[3].Bounds.X+=target.X;instances[3].Bounds.Y+=target.Z;instances[3].Shape.X+=target.Y;lines[1].B=Center(items[3]);
    // The higher revision and new arrays make the result a different snapshot from the source.
    return source with{Revision=source.Revision+1,Items=items,Instances=instances,Lines=lines};
  }
  static Vector3 Center(SceneItem item)=>(item.Minimum+item.Maximum)*.5f;
  static Vector2 Project(Vector3 world,CameraState camera,Vector2 viewport){
    // Uses the same ViewProjection as the renderer, with aspect ratio width/height, e.g. 1000/600.
    var clip=Vector4.Transform(new Vector4(world,1),camera.ViewProjection(viewport.X/viewport.Y));
    // Perspective divide, then NDC to pixels: x/w = 0 maps to 500 on a 1000-wide canvas, and Y is
    // flipped so that y/w = 1 maps to 0 at the top.
    return new Vector2((clip.X/clip.W+1)*viewport.X*.5f,(1-clip.Y/clip.W)*viewport.Y*.5f);
  }
  static float ProjectedDiameter(SceneItem item,CameraState camera,Vector2 viewport){
    // Pixels per world unit are viewport height divided by Scale, e.g. 600/60 = 10, so a sphere 1
    // unit across measures 10 pixels.
    var extent=item.Maximum-item.Minimum; if(item.IsNetwork) return extent.X*viewport.Y/camera.Scale;
    // Dotting the box extent with the absolute right and up axes gives the box's screen-aligned
    // width and height in world units; the larger one is converted to pixels.
    var (right,up,_)=camera.Basis(); return Math.Max(Vector3.Dot(Vector3.Abs(right),extent),Vector3.Dot(Vector3.Abs(up),extent))*viewport.Y/camera.Scale;
  }
  /// <summary>
  /// The inequalities are strict, so rectangles that only share an edge do not overlap, which the
  /// zero-gap touching check depends on.
  /// </summary>
  static bool Overlaps(CanvasRect a,CanvasRect b)=>a.X<b.X+b.Width&&a.X+a.Width>b.X&&a.Y<b.Y+b.Height&&a.Y+a.Height>b.Y;
}
