/*
 * Turns selected processes, files and network flows into scene items, opens the item command menu,
 * runs the per-frame draw pass, queues background commands and keeps recipe panels evaluated.
 * Selection and menu methods look up or build a SceneItem and hand it to SelectItem or the
 * context-menu state, which Draw reads on its next frame. Freezing stores a HeldState per tab;
 * while it exists, Draw, SpaceFor and the recipe runner read that snapshot instead of live session
 * data. Run queues async actions that DispatchCommandsAsync starts together and awaits. RecipeOf
 * uses that queue to evaluate each panel's recipe off the frame, caching results in recipeStates
 * keyed by data revision and context.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ImGuiNET;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVo;

public sealed partial class CompactUi:IDisposable{
 /// <summary>
 /// Reuses the scene's item with the same key when one exists; otherwise builds a placeholder whose
 /// id is the negated pid and whose label joins name and pid, so pid 1234 of "app" becomes id
 /// -1234, label "app · 1234".
 /// </summary>
 SceneItem ProcessItem(ProcessEntity p){
  return scene?.Items.FirstOrDefault(i=>i.Key==p.Key)??new(-p.Pid,p.Key,$"{p.Name} · {p.Pid}",p.ExecutablePath??"",false,Vector3.Zero,Vector3.Zero,true,false,false);
 }
 /// <summary>
 /// The key depends on the current viewRoot and viewScope, so the same entry seen under another
 /// root or scope gets a different key and misses the scene lookup.
 /// </summary>
 SceneItem FileItem(DiskEntry e){
  return scene?.Items.FirstOrDefault(i=>i.Key==EntityIdentity.Disk(viewRoot,viewScope,e.Id).Value)??new(e.Id,EntityIdentity.Disk(viewRoot,viewScope,e.Id).Value,e.Name,e.Path,e.IsDirectory,Vector3.Zero,Vector3.Zero,false,false,e.IsUnscanned);
 }
 /// <summary>
 /// Flow items are always built fresh rather than looked up in the scene, with the flow's own key
 /// as their only member key.
 /// </summary>
 SceneItem FlowItem(NetworkFlow f){
  return new(0,f.Key,Endpoint(f),f.RemoteAddress,false,Vector3.Zero,Vector3.Zero,false,false,false,null,new[]{f.Key},true,0,NetworkSceneLayout.EndpointKey(f));
 }
 public void SelectEntry(DiskEntry entry){
  // File selection is ignored while frozen or when the view is not showing current data;
  // InspectedEntry is set only after SelectItem.
  if(Frozen||!CurrentData)return;SelectItem(FileItem(entry));InspectedEntry=entry;
 }
 public void SelectProcess(ProcessEntity p){
  SelectItem(ProcessItem(p));
 }
 public void SelectFlow(NetworkFlow f){
  SelectItem(FlowItem(f));
 }
 public void ToggleGroup(string key,bool fromList=false){
  // Toggling from the map needs Automatic grouping; toggling from a list is always allowed.
  if(Frozen)return;var tab=Context;
  if(!fromList&&tab.ProcessGrouping!=ProcessGroupingMode.Automatic){session.ReportMessage("Switch Process grouping to Automatic in the map settings to expand or collapse groups.");return;}
  // A key already present is removed; a new key is appended and only the last McpPathLimit keys
  // are kept, so the oldest expanded group drops out first. Changed then persists and redraws.
  tab.ExpandedProcessGroups=tab.ExpandedProcessGroups.Contains(key)?tab.ExpandedProcessGroups.Where(k=>k!=key).ToArray():tab.ExpandedProcessGroups.Append(key).TakeLast(McpPathLimit).ToArray();Changed();
 }
 bool IsGroupExpanded(string key){return Context.ExpandedProcessGroups.Contains(key);}
 void OpenContext(SceneItem item,string[] paths,string filesPanel){
  // The base overload resets all menu state first; this one then replaces the paths only when the
  // caller passed any, copying the array, and recaptures the file target with the panel name.
  OpenContext(item);
  menuPaths=paths.Length>0?paths.ToArray():menuPaths;
  menuFilesPanel=filesPanel;
  CaptureMenuFileTarget(item,menuPaths,filesPanel);
 }
 public void OpenContext(SceneItem item){
  // Network items and items without a path give the menu no file paths.
  menuPaths=item!=null&&!item.IsNetwork&&!string.IsNullOrEmpty(item.Path)?new[]{item.Path}:Array.Empty<string>();
  menuFilesPanel=null;
  menuItem=item;
  CaptureMenuFileTarget(item,menuPaths,null);
  // Flows are gathered from the view, inspector, spectate view and, unless frozen, the live
  // snapshot; DistinctBy keeps the first copy of each key, so view copies win over live ones, and
  // at most 256 are kept.
  menuFlows=item!=null&&item.IsNetwork?view.Connections.Concat(view.Inspector?.Connections??Array.Empty<NetworkFlow>()).Concat(view.Spectate?.Connections??Array.Empty<NetworkFlow>()).Concat(Frozen?Array.Empty<NetworkFlow>():session.NetworkSnapshot.Flows).Where(f=>f.Key==item.Key||item.MemberKeys?.Contains(f.Key)==true).DistinctBy(f=>f.Key).Take(256).ToArray():Array.Empty<NetworkFlow>();
  // Draw picks this flag up on its next frame and opens the menu there.
  contextRequested=true;
 }
 /// <summary>
 /// Items whose key starts with "observed-file:" are never framed.
 /// </summary>
 public void FrameSelection(){var p=Selected;if(p!=null&&!p.Key.StartsWith("observed-file:",StringComparison.Ordinal))FrameRequested?.Invoke(p);}
 public void NavigateHistory(int offset){if(!Frozen)HistoryRequested?.Invoke(offset);}
 public void Navigate(string path){if(!Frozen)NavigateRequested?.Invoke(path);}
 public void ToggleFreeze(){var tab=ActiveTab;var context=Context;
  // Resuming clears the pause flags and drops this tab's held snapshot.
  if(Frozen){context.Paused=false;context.PausedUtc=null;held.Remove(tab.Id);ClearFrozenMcpPanels(tab);}
  else{CaptureFrozenMcpPanels(tab);var live=session.DiskSnapshot;var state=new HeldState{View=view,Instruments=instruments,Scene=scene,Root=viewRoot,Scope=viewScope,Disk=PreparedSizeTree(CurrentData,viewRoot,viewScope,live)?live:null};foreach(var path in spaceRequestPaths)state.Spaces[path]=session.SpaceFor(path);held[tab.Id]=state;context.Paused=true;context.PausedUtc=DateTime.UtcNow;}
  FreezeChanged?.Invoke(Frozen);
 }
 HeldState Held=>Frozen?held.GetValueOrDefault(ActiveTab.Id):null;
 /// <summary>
 /// While paused, a folder that was not captured gets an empty composition with a message instead
 /// of live data.
 /// </summary>
 SpaceComposition SpaceFor(string path){var h=Held;return h==null?session.SpaceFor(path):h.Spaces.GetValueOrDefault(path)??SpaceComposition.Empty(path,"Paused before this folder was summarized");}
 void Changed(){session.MarkSceneDirty();session.SaveSettings();presentationChanged();}
 /// <summary>
 /// Stores both the centre and the top-left corner of the last ImGui item; ControlCorner throws for
 /// an id with no stored entry, and Draw removes several ids at the start of every frame.
 /// </summary>
 void Record(string id){controls[id]=(ImGui.GetItemRectMin()+ImGui.GetItemRectMax())*.5f;controlCorners[id]=ImGui.GetItemRectMin();}
 public Vector2 ControlCorner(string id){return controlCorners.TryGetValue(id,out var p)?p:throw new InvalidOperationException("UI control is not visible: "+id);}
 internal void Run(Func<Task>action){
  if(disposed)return;
  // Queued plus running actions share the McpPathLimit cap; an action over it is dropped with a
  // message, not delayed.
  if(commands.Count+activeCommands>=McpPathLimit){session.ReportMessage("Controls are busy; wait for pending actions.");return;}
  commands.Enqueue(action);
 }
 internal async Task DispatchCommandsAsync(){
  if(disposed)return;
  var running=new List<Task>();
  while(!disposed&&commands.TryDequeue(out var action))running.Add(ExecuteCommand(action));
  await Task.WhenAll(running);
 }
 async Task ExecuteCommand(Func<Task>action){
  // Counting running actions here lets Run's cap include them.
  activeCommands++;
  try{await action();}
  catch(Exception error){if(!disposed)session.ReportMessage(error.Message);}
  finally{activeCommands--;}
 }
 public void Draw(SceneSnapshot frame,SceneItem hovered,RenderStats renderStats,Vector2 client,float uiScale){
  // Per-frame control records are removed before drawing so only controls drawn this frame can be
  // found.
  foreach(var id in programRowControls){controls.Remove(id);controlCorners.Remove(id);}
  programRowControls.Clear();
  foreach(var id in operationControls){controls.Remove(id);controlCorners.Remove(id);}
  operationControls.Clear();controls.Remove("tab.about.clear");controlCorners.Remove("tab.about.clear");MapTooltipVisible=false;Animated=false;panels.Clear();occluders.Clear();controls.Remove("settings.popup-min");controls.Remove("settings.popup-max");scene=frame;stats=renderStats;viewport=client;scale=uiScale;hintScale=uiScale;Bevel.SetScale(uiScale);EnsureWorkspaces();TakeFinishedJobs();dropSpots.Clear();
  // A paused tab draws its held view and instruments; otherwise the live session ones.
  var pausedView=Held;var heldView=pausedView?.View;view=heldView??session.Investigation;BeginLinking(hovered);var pausedInstruments=pausedView?.Instruments;instruments=pausedInstruments??session.Instruments;
  // Root and scope follow live status only when not frozen and showing current data; otherwise
  // they keep the held or earlier values.
  if(pausedView!=null){viewRoot=pausedView.Root;viewScope=pausedView.Scope;}else if(!Frozen&&CurrentData){viewRoot=session.Status.Root;viewScope=session.Status.ProcessPathsOnly;}
  // At scale 1 and an 800-pixel-high viewport, the top bar takes 32, the status bar 24, and the
  // work area starts at 32 with height 744; both sizes are clamped to at least 1.
  float topHeight=MathF.Round(S(32)),bottomHeight=MathF.Round(S(24));workArea=new(0,topHeight,Math.Max(1,viewport.X),Math.Max(1,viewport.Y-topHeight-bottomHeight));
  DrawTopBar(new(0,0,viewport.X,topHeight));DrawWorkspace(workArea);DrawStatusBar(new(0,viewport.Y-bottomHeight,viewport.X,bottomHeight));floating.Clear();DrawFloatingInspector();DrawSourcePanel();DrawFindPalette();UpdatePanelRequests();ReconcileRecycleViews();UpdateAutoNames();
  // The ImGui menu opens unless the target is a FileCommandTarget for which WantsWindowsMenu
  // returns true; that case goes to UpdateWindowsMenuRequest instead.
  if(contextRequested){contextRequested=false;ForgetShellMenus();if(menuFileTarget is not FileCommandTarget shellTarget||!WantsWindowsMenu(shellTarget.Paths,""))ImGui.OpenPopup("Item commands");}
  // The body font pushed here stays on for the rest of the frame and is popped at the end of Draw.
  UpdateWindowsMenuRequest();UiFonts.Push(UiFonts.Body);ContextMenuOpen=ImGui.BeginPopup("Item commands");if(ContextMenuOpen){DrawCommands(menuItem);EndPopup();}
  DrawReportReview();DrawDataWindow();DrawServiceWindow();DrawWindowsIntegration();DrawLicenseWindow();DrawActionDialogs();DrawMcpAsk();DrawBatchRename();DrawFavouriteEditor();DrawRecipeEditor();UpdateDrag();DrawFirstRun();
  // Measured after every popup and dialog is drawn, so seam blocking reflects this frame.
  PopupOpen=ImGui.IsPopupOpen("",ImGuiPopupFlags.AnyPopupId);
  seamBlocked=PopupOpen||ActionDialogOpen;
  // The settings button rectangle joins the covers only while settings are open and both of its
  // corners were recorded this frame.
  seamCovers=floating.Concat(viewSettingsOpen&&controls.TryGetValue("settings.popup-min",out var buttonMin)&&controls.TryGetValue("settings.popup-max",out var buttonMax)?new[]{new CanvasRect(buttonMin.X,buttonMin.Y,buttonMax.X-buttonMin.X,buttonMax.Y-buttonMin.Y)}:System.Array.Empty<CanvasRect>()).ToArray();
  // The map tooltip needs the text policy, a hovered item over the map, and the item menu closed.
  if(MapTextPolicy.TooltipsVisible(Context)&&hovered!=null&&MapHovered&&!ImGui.IsPopupOpen("Item commands")){MapTooltipVisible=true;ImGui.BeginTooltip();ImGui.TextUnformatted(hovered.Label);
   // The exploration folder for the hovered item is matched by path, ignoring case.
   if(FilesystemViews.IsExploration(FilesystemView)&&!hovered.IsProcess&&!hovered.IsNetwork){var current=session.DiskSnapshot;var folder=current.Exploration?.FirstOrDefault(f=>f.Path.Equals(hovered.Path,StringComparison.OrdinalIgnoreCase));ImGui.PushTextWrapPos(480*scale);if(folder?.Detail is string detail)TextWrapped(detail);
    if(FilesystemView==FilesystemViewMode.TreeV){if(hovered.IsDirectory)TextDisabled("Platforms and bridges show folder hierarchy; known subtree totals are partial.");else {if(hovered.FileBytes is long bytes)Text($"{Bytes(bytes)} ({bytes:N0} bytes)");else TextDisabled("Size unavailable in the current metadata snapshot.");TextDisabled("File height uses a logarithmic size scale.");}if(current.Status.Provisional)TextDisabled("Partial metadata snapshot.");}
    else if(hovered.IsDirectory)TextDisabled("Region size is for browsing; known subtree totals are partial.");
    ImGui.PopTextWrapPos();}
   // A count above one means the item stands for several endpoints or process instances.
   if(hovered.IndicatorCount>1)ImGui.TextUnformatted($"Represents {hovered.IndicatorCount:N0} {(hovered.IsNetwork?"endpoints":"process instances")}.");
   if(hovered.IsNetwork)TextDisabled(session.NetworkSnapshot.TrafficAvailable?"Dashes on its lines: blue toward the program = received, orange away = sent.":"Lines stay still: transfer rates are unknown until transfer tracing is on.");
   if(hovered.IsProcess){ImGui.PushTextWrapPos(480*scale);
    string? door=DoorText(hovered.MemberKeys??new[]{hovered.Key});if(door!=null)TextColored(Palette.Warn,door);
    TextWrapped("Placement follows the executable's containing folder, or a prepared ancestor. Processes outside this map stay separate.");TextWrapped("The stem marks that location, not current file I/O. Its base snaps to layout changes; the marker follows in 350 ms. CPU and RAM changes do not move it.");ImGui.PopTextWrapPos();}
   DrawEventTooltip(hovered);
   TextDisabled("Click: details · Right-click: commands · Right-drag: tumble around this point");EndTooltip();}
  ImGui.PopFont();
 }
 void DrawEventTooltip(SceneItem item){
  // Paused views measure event age from the freeze time, so fading stops while frozen.
  DateTime now=FrozenUtc??DateTime.UtcNow;
  // Shows at most four events, one per kind, keeping the first match, and only while its visual
  // level is above zero.
  foreach(var pending in(scene?.ActivityObservations??Array.Empty<SceneActivity>()).Where(a=>a.Entity.Value==item.Key&&EventVisualTiming.Level(a.ObservedUtc,now,scene.EventDurationSeconds,a.DelaySeconds,a.Intensity)>0).DistinctBy(a=>a.Kind).Take(4)){
   string kind=pending.Kind switch{VisualActivityKind.Read=>"Read request",VisualActivityKind.Write=>"Write request",VisualActivityKind.Added=>"Created",VisualActivityKind.Deleted=>"Deleted",VisualActivityKind.Moved=>"Renamed / moved",VisualActivityKind.Modified=>"Metadata changed",_=>pending.Kind.ToString()};
   TextColored(EventHighlightColors.For(pending.Kind),(pending.Aggregated?"Descendant event: ":"Event: ")+kind);
   if(pending.Aggregated)TextDisabled("Inherited from a descendant; the folder itself may be unchanged.");
  }
 }
 static Vector4 TypeColor(string id)=>id switch{"disk"or"files"=>ThemeColors.Disk,"processes"=>ThemeColors.Process,"network"=>ThemeColors.Network,_=>ThemeColors.Text};
 /// <summary>
 /// Divides by 1024 until below 1024 or at TiB: 1536 gives "1.5 KiB", 1024 gives "1 KiB", and
 /// anything past TiB stays in TiB.
 /// </summary>
 static string Bytes(double n){string[] u={"B","KiB","MiB","GiB","TiB"};int i=0;for(;n>=1024&&i<u.Length-1;n/=1024,i++);return $"{n:0.#} {u[i]}";}
 /// <summary>
 /// Flows with no remote address show their local endpoint.
 /// </summary>
 static string Endpoint(NetworkFlow f)=>f.RemoteAddress.Length>0?$"{f.RemoteAddress}:{f.RemotePort}":$"{f.LocalAddress}:{f.LocalPort} (local)";
 DateTime DisplayNow=>FrozenUtc??DateTime.UtcNow;
 /// <summary>
 /// A reading older than three seconds against display time shows a dash; while frozen, display
 /// time is the freeze time, so frozen readings stay visible.
 /// </summary>
 string Cpu(ProcessEntity p)=>p.CpuValid&&p.CpuSampledUtc is DateTime c&&(DisplayNow-c).TotalSeconds<3?$"{p.CpuPercent:0.0}%":"—";
 string Memory(ProcessEntity p)=>p.MemoryValid&&p.MemorySampledUtc is DateTime m&&(DisplayNow-m).TotalSeconds<3?Bytes(p.WorkingSet):"—";
 /// <summary>
 /// Hovering the item only draws a small pin at its top-left; the tooltip opens only near the pin.
 /// At hint scale 1 the pin sits 4 pixels in from the corner with radius 3 and opens within 8
 /// pixels.
 /// </summary>
 static void Tip(string value){if(value.Length==0||!ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))return;float radius=3*hintScale;Vector2 pin=ImGui.GetItemRectMin()+new Vector2(radius+hintScale);bool close=Vector2.Distance(ImGui.GetMousePos(),pin)<=radius+5*hintScale;var w=ImGui.GetWindowDrawList();var clipMin=w.GetClipRectMin();var clipMax=w.GetClipRectMax();if(pin.X>=clipMin.X&&pin.Y>=clipMin.Y&&pin.X<=clipMax.X&&pin.Y<=clipMax.Y){var draw=ImGui.GetForegroundDrawList();draw.AddRectFilled(pin-new Vector2(radius),pin+new Vector2(radius),Palette.U(close?Palette.Primary:Palette.Muted,close?1:.7f));}if(!close)return;UiFonts.Push(UiFonts.Body);ImGui.BeginTooltip();ImGui.PushTextWrapPos(ImGui.GetFontSize()*36);ImGui.TextUnformatted(value);ImGui.PopTextWrapPos();EndTooltip();ImGui.PopFont();}
 /// <summary>
 /// The full text is offered as a tip only when Fit shortened it.
 /// </summary>
 static void Clipped(string value,float width){string fit=Fit(value,width);ImGui.TextUnformatted(fit);if(fit!=value)Tip(value);}
 /// <summary>
 /// Clipboard access goes through the command queue, so a failure is reported as a message.
 /// </summary>
 void Copy(string text)=>Run(()=>{Clipboard.SetText(text);return Task.CompletedTask;});
 void Copyable(string text){if(SmallButton("Copy##"+text))Copy(text);ImGui.SameLine();Clipped(text,ImGui.GetContentRegionAvail().X);}
 /// <summary>
 /// disposed is set first so Run and dispatch stop taking work while the rest is torn down.
 /// </summary>
 public void Dispose(){disposed=true;DisposeRecycleViews();DisposeVisualAssets();everywhereCancel?.Cancel();foreach(var search in searches.Values)search.Pending?.Cancel();
searches.Clear();
CancelMcpRequests("The target window closed.");DisposeFilesStates();panelBodyRecovery.Dispose();foreach(var state in recipeStates.Values)state.Cancellation?.Cancel();commands.Clear();}
 RecipeState RecipeOf(PanelState p,WorkspaceTab owner=null){
  // State is kept per panel id; a changed recipe text cancels the old run and starts fresh, with
  // no parse for empty text.
  if(!recipeStates.TryGetValue(p.Id,out var state)||state.Text!=p.Recipe){state?.Cancellation?.Cancel();recipeStates[p.Id]=state=new(){Text=p.Recipe,Parsed=p.Recipe.Length==0?null:RecipeParser.Cached(p.Recipe)};}
  // A paused owner keeps showing its last ready result without rerunning.
  owner??=ActiveTab;if(owner.Context?.Paused==true&&state.Ready)return state;
  var parsed=state.Parsed;if(parsed==null||!parsed.Clean)return state;var recipe=parsed.Recipe;var now=DateTime.UtcNow;var data=RecipeDataNow(recipe.Source,now);
  // RuntimeHelpers.GetHashCode gives object identity, so a new snapshot object counts as a change
  // even with equal contents; performance uses only the machine sample end time.
  string revision=recipe.Source switch{"programs"=>$"{RuntimeHelpers.GetHashCode(data.Processes)}|{data.Network.Revision}","connections"or"ports"=>$"{data.Network.Revision}|{RuntimeHelpers.GetHashCode(data.Processes)}","performance"=>$"{data.Machine.EndUtc.Ticks}","files"=>$"{data.Files.Revision}|{RuntimeHelpers.GetHashCode(data.Processes)}","log"=>$"{data.Log.Length}|{data.Log.Select(b=>b.LastUtc).DefaultIfEmpty().Max().Ticks}|{RuntimeHelpers.GetHashCode(data.Processes)}",_=>$"{RuntimeHelpers.GetHashCode(data.Places)}|{RuntimeHelpers.GetHashCode(data.Processes)}"};
  bool scan=RecipeVocabulary.Source(recipe.Source)?.DiskQuery==true;var context=RecipeContext(recipe,owner);var panelFilter=WorkspaceLayout.EffectiveFilter(owner,p).Normalize();
  // The folder enters the context only for disk-query sources, upper-cased so case-only path
  // changes match.
  string bound=(scan?context.Folder.ToUpperInvariant()+"|":"")+"|"+FilterKey(panelFilter);
  // A new folder or filter discards the result, graph and history.
  if(state.Context!=bound){state.Cancellation?.Cancel();state.Context=bound;state.Busy=state.Ready=false;state.Result=null;state.Graph=null;state.History=new();state.NextUtc=DateTime.MinValue;}
  // Skips while a run is in flight or before NextUtc; non-scan recipes without clock use also skip
  // when their key is unchanged and ready, while scan recipes rerun each time NextUtc passes.
  string key=revision+"|"+bound;if(state.Busy||now<state.NextUtc||(!scan&&state.Key==key&&state.Ready&&!RecipeText.UsesClock(recipe)))return state;
  // Each run gets its own token; the finally block clears Busy only if this run is still current,
  // so a superseded run cannot release a newer one.
  state.Busy=true;var cancellation=new CancellationTokenSource();state.Cancellation=cancellation;var filter=panelFilter.Text;Run(async()=>{
   var watch=System.Diagnostics.Stopwatch.StartNew();
   try{
    var result=await RecipeEvaluation.EvaluateAsync(recipe,parsed.Uses,data,session.ScanRecipes,context,filter,cancellation.Token);
    // Clock-based recipes refresh every second unless the source is "process"; others every five
    // seconds. A graph view adds this result to its history and draws what the history holds.
    if(cancellation.IsCancellationRequested)return;state.Key=key;state.NextUtc=DateTime.UtcNow.AddSeconds(RecipeText.UsesClock(recipe)&&recipe.Source!="process"?1:5);(state.Result,state.Graph)=EvaluateGraph(recipe,result,data,state.History);state.Ready=true;
   }
   // A formula or filter the data cannot take is shown as the recipe's problem, and tried again a
   // second later.
   catch(ArgumentException error){if(!cancellation.IsCancellationRequested){state.Key=key;state.NextUtc=DateTime.UtcNow.AddSeconds(1);state.Graph=null;state.Result=new(new RecipeTable([],[],[]),null,[new RecipeProblem("recipe",error.Message)]);state.Ready=true;}}
   // A run that ends for any reason frees the recipe for its next one; its time tells how often it may run.
   finally{if(ReferenceEquals(state.Cancellation,cancellation)){state.Busy=false;state.Milliseconds=watch.Elapsed.TotalMilliseconds;}}
  });return state;
 }
 RecipeData RecipeDataNow(string source,DateTime now){
  var activities=Array.Empty<ActivityBurst>();
  // Only the log source collects activity; other sources get an empty list.
  if(source=="log"){
   // Each first sighting becomes a network burst with equal start and end times, worded by whether
   // the program or the country is new.
   var firsts=session.Places.Firsts.Select(f=>new ActivityBurst(f.Utc,f.Utc,BurstKind.Network,f.Program,f.NewProgram?"first time on the internet":"first time in "+IpPlaces.CountryName(f.Country),1,"",(f.NewProgram?IpPlaces.CountryName(f.Country)+" · ":"")+(f.Owner.Length>0?f.Owner+" · ":"")+f.Address,false,"",f.ProcessKey));
   activities=session.Instruments.Bursts.Concat(firsts).Concat(McpBursts()).ToArray();
  }
  return new(session.ProcessSnapshot,session.ProcessEnabled,session.NetworkSnapshot,session.Machine.Snapshot,session.FileIoSnapshot,session.Places,activities,now);
 }
 RecipeQueryContext RecipeContext(Recipe recipe,WorkspaceTab owner=null)
 {
  // Focus comes from the owner's stored context for a background tab and from the session for the
  // active tab; it becomes the root only if it lies under the map folder.
  owner??=ActiveTab;RememberRecipeSelection(ActiveTab,Selected);var map=MapFolder(owner);
  var focus=(object)owner!=ActiveTab?owner.Context?.Focus??"":session.Focus;
  var root=map.Length>0&&focus.Length>0&&Paths.Under(focus,map)?focus:map;
  // A remembered selection path is used only while its key still matches the owner's selected key.
  var selected=recipeSelections.TryGetValue(owner.Id,out var keyed)&&keyed.Selection==(owner.Context?.SelectedKey??"")?keyed.Path:null;
  // Fixed scope uses the recipe's folder, root uses the map, selection uses the selected path when
  // under the map, and anything else uses the root.
  var folder=recipe.Scope?.Mode switch{"fixed"=>recipe.Scope.Folder,"root"=>map,"selection"=>selected!=null&&Paths.Under(selected,map)?selected:root,_=>root};
  return new(folder);
 }
}
