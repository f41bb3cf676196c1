/*
 * Runs native pickers and other native actions between rendering frames, and keeps a per-tab back
 * and forward history of focus and camera. It also frames scene items and holds scripted exercises
 * that drive the live window and write JSON results into the runtime folder. A native request
 * stores one closure and posts DispatchNativeDialog, which runs it only outside a frame; the
 * closure suspends rendering and input, and afterwards resets input state and passes the chosen
 * path to OpenPickedAsync. The history list is copied to and from the active tab's stored context
 * by LoadNavigation and SaveNavigation, and NavigateTo drops forward entries and keeps at most 64.
 */
using System.Data;
using System.Diagnostics;
using System.Text.Json;
using ImGuiNET;
namespace BrariVo;

public sealed partial class MainForm:Form
{
 /// <summary>
 /// When DiagnosticPicker is set, it supplies the path (called with false) instead of a dialog. The
 /// dialog starts in settings.LastFolder only if that folder still exists, and a cancelled dialog
 /// yields null, so open is never called.
 /// </summary>
 void PickFolder(string description,Func<string,Task> open,bool allowFrozen=false){QueueNativeDialog(()=>
 {
  if(DiagnosticPicker!=null)return DiagnosticPicker(false);
  using var dialog=new FolderBrowserDialog{Description=description,UseDescriptionForTitle=true,ShowNewFolderButton=false,SelectedPath=Directory.Exists(settings.LastFolder)?settings.LastFolder:""};
  return dialog.ShowDialog(this)==DialogResult.OK?dialog.SelectedPath:null;
 },open,"Could not open picker: ",allowFrozen);}
 // The event is queued after the menu that raised it closes: opening a dialog while the
 // invoking window moves underneath the cursor makes Windows report a click that was never made.
 void QueueNativeAction(Action<IntPtr> action)=>QueueNativeDialog(()=>{action(Handle);return null;},_=>Task.CompletedTask);
 /// <summary>
 /// At most one native request waits at a time: while nativeDialogQueued is set, any further
 /// request is dropped, not queued behind it.
 /// </summary>
 void QueueNativeDialog(Func<string?> pick,Func<string,Task> open,string failure="Could not open picker: ",bool allowFrozen=false)
 {
  // Frozen the rendering context is not presenting, so input posted then is never cleared:
  // a dialog queued then waited for a release that never arrived and stayed up with the
  // application hung behind it. Nothing may reach the hidden model behind a frozen window.
  if(closing||(ui.Frozen&&!allowFrozen)||IsDisposed||!IsHandleCreated||nativeDialogQueued)return;
  // Set before posting, so a second request from the same frame is refused at the guard above.
  nativeDialogQueued=true;
  pendingNativeDialog=()=>
  {
   string? chosen=null;
   // The timer's state is remembered so the finally block restarts it only if it was already
   // running.
   bool resume=timer.Enabled;
   // The window's context is made current so the ImGui calls below reach it. Drag, capture and
   // held keys are cleared because the modal dialog takes the release events that would end them.
   renderer?.ActivateContext();renderingSuspended=true;timer.Stop();dragging=MouseButtons.None;releasedMoved=false;Capture=false;ReleaseKeys();
   // Tell ImGui the window has lost focus while the dialog owns input.
   if(renderer!=null)ImGui.GetIO().AddFocusEvent(false);
   try{chosen=pick();}
   catch(Exception ex){session.ReportMessage(failure+ex.Message);}
   finally
   {
    // Cleared in finally so a picker that throws does not block every later request.
    nativeDialogQueued=false;renderingSuspended=false;
    // An automatic update can restart us inside an open dialog; a window that is gone takes
    // nothing behind it with it.
    if(!closing)
    {
     renderer?.ActivateContext();
     if(renderer!=null)
     {
      var io=ImGui.GetIO();io.AddFocusEvent(true);
      // ImGui buttons 0 to 2 (left, right, middle) are marked released, since a press that began
      // before the dialog has its release taken by it.
      for(int button=0;button<3;button++)io.AddMouseButtonEvent(button,false);
      SyncModifiers();
     }
     if(resume)timer.Start();
     WakeFrame();
    }
   }
   // open is started after rendering has resumed and is not awaited; OpenPickedAsync reports its
   // failures.
   if(chosen!=null&&!closing)OpenPickedAsync(chosen,open);
  };
  // Posted rather than called, so the dialog runs after the current message, and the menu that
  // raised it, has finished.
  BeginInvoke(new Action(DispatchNativeDialog));
 }
 void DispatchNativeDialog()
 {
  // On close the stored closure is dropped and the flag cleared, so nothing opens behind a closing
  // window.
  if(closing){pendingNativeDialog=null;nativeDialogQueued=false;return;}
  // During a frame, or while another dialog has rendering suspended, the closure and the flag are
  // left as they are for a later call.
  if(frameInProgress||renderingSuspended)return;
  // Taken and cleared before running, so a dispatch reached from inside the dialog's message loop
  // cannot run it a second time.
  var pending=pendingNativeDialog;pendingNativeDialog=null;
  if(pending==null)return;
  pending();
 }
 /// <summary>
 /// A failure from open becomes a session message, except while the window is closing.
 /// </summary>
 async Task OpenPickedAsync(string path,Func<string,Task> open)
 {
  try{await open(path);}catch(Exception ex){if(!closing)session.ReportMessage(ex.Message);}
 }
 TabContext context=>ui.Context;
 /// <summary>
 /// When the map is hidden, the client area is used with each side at least 1, so a minimized 0×0
 /// window gives 1×1 and never a zero side.
 /// </summary>
 CanvasRect Canvas=>ui.MapRect.IsVisible?ui.MapRect:new(0,0,Math.Max(1,ClientSize.Width),Math.Max(1,ClientSize.Height));
 void InitializeNavigation()=>LoadNavigation(ui.ActiveTab);
 void LoadNavigation(WorkspaceTab tab)
 {
  navigation.Clear();
  // Creates the tab's context on first use, so SaveNavigation writes to the same object later.
  var stored=(tab.Context??=new());
  foreach(var bookmark in stored.Navigation)navigation.Add(new(bookmark.Root,bookmark.Focus,bookmark.Selection,new(bookmark.X,bookmark.Y,bookmark.Z),bookmark.Scale,bookmark.Azimuth,bookmark.Elevation,bookmark.FilesystemView));
  // The stored index is clamped to the list: 5 with three entries gives 2, and an empty list gives
  // Clamp(x,-1,-1), which is -1.
  navigationIndex=Math.Clamp(stored.NavigationIndex,-1,navigation.Count-1);
 }
 void SaveNavigation()=>SaveNavigation(ui.ActiveTab);
 void SaveNavigation(WorkspaceTab tab)
 {
  // If the current entry has another root (compared case-insensitively), the history belonged to
  // an earlier root and is discarded.
  if(navigationIndex>=0&&navigationIndex<navigation.Count&&!navigation[navigationIndex].Root.Equals(session.Status.Root,StringComparison.OrdinalIgnoreCase)){navigation.Clear();navigationIndex=-1;}
  // The current entry is refreshed from the live camera and focus before the list is stored.
  if(navigationIndex>=0&&navigationIndex<navigation.Count)navigation[navigationIndex]=CurrentNavigation();
  var stored=(tab.Context??=new());
  // Each point is flattened into a bookmark, with its target split into X, Y and Z.
  stored.Navigation=navigation.Select(p=>new NavigationBookmark(p.Root,p.Focus,p.Selection,p.Target.X,p.Target.Y,p.Target.Z,p.Scale,p.Azimuth,p.Elevation,p.FilesystemView)).ToArray();
  stored.NavigationIndex=navigationIndex;
 }
 NavigationPoint CurrentNavigation()=>new(session.Status.Root,session.Focus,session.SelectedKey,camera.Target,camera.Scale,camera.Azimuth,camera.Elevation,presentedFilesystemView);
 void NavigateTo(string path)
 {
  if(ui.Frozen)return;
  // Empty paths and paths outside the session root are ignored.
  if(path.Length==0||!Paths.Under(path,session.Status.Root))return;
  if(navigationIndex>=0&&!navigation[navigationIndex].Root.Equals(session.Status.Root,StringComparison.OrdinalIgnoreCase)){navigation.Clear();navigationIndex=-1;}
  // The place being left is recorded first: as the first entry when history is empty, otherwise
  // over the current entry.
  if(navigationIndex<0){navigation.Add(CurrentNavigation());navigationIndex=0;}else navigation[navigationIndex]=CurrentNavigation();
  // Forward entries are dropped: with five entries and index 1, three are removed (indices 2 to
  // 4).
  if(navigationIndex+1<navigation.Count)navigation.RemoveRange(navigationIndex+1,navigation.Count-navigationIndex-1);
  SetFocus(path);
  // Appended after SetFocus, so the new entry holds the state at the new focus.
  navigation.Add(CurrentNavigation());navigationIndex=navigation.Count-1;
  // Past 64 entries the oldest is removed and the index moves down with it, so it still points at
  // the new entry.
  if(navigation.Count>64){navigation.RemoveAt(0);navigationIndex--;}
  SaveNavigation();session.SaveSettings();
 }
 /// <summary>
 /// direction is added to the index repeatedly, so -1 steps back and +1 steps forward.
 /// </summary>
 void NavigateHistory(int direction)
 {
  if(ui.Frozen)return;
  // A This-folder window's history only holds its own views, so the arrows skip bookmarks that
  // came from the other view rather than sending it somewhere it was never looking.
  int index=navigationIndex+direction;
  while(index>=0&&index<navigation.Count&&navigation[index].FilesystemView!=presentedFilesystemView)index+=direction;
  // When no entry of the presented view lies in that direction, nothing changes.
  if(index<0||index>=navigation.Count)return;
  var destination=navigation[index];
  // An entry from another root is not applied; only a message is shown.
  if(!destination.Root.Equals(session.Status.Root,StringComparison.OrdinalIgnoreCase)){message="This navigation entry belongs to a different root.";return;}
  // The entry being left keeps the current camera, so stepping back to it returns here.
  if(navigationIndex>=0)navigation[navigationIndex]=CurrentNavigation();
  navigationIndex=index;
  session.SetFocus(destination.Focus);session.SetSelection(destination.Selection);explorationFocusPending=null;
  camera.Target=destination.Target;camera.Scale=destination.Scale;camera.Azimuth=destination.Azimuth;camera.Elevation=destination.Elevation;
  restoringCamera=true;initialFit=true;
  CameraChanged();SaveNavigation();session.SaveSettings();
 }
 /// <summary>
 /// Searches the motion target's items if there is one, otherwise the scene's: first for the item's
 /// own key, then for an item whose MemberKeys contain it.
 /// </summary>
 void FrameItem(SceneItem item){
  // An item folded into an aggregate is framed through the aggregate that holds it.
  var item2=(processMotion.Target?.Items??scene?.Items)?.FirstOrDefault(i=>i.Key==item.Key)
   ??(processMotion.Target?.Items??scene?.Items)?.FirstOrDefault(i=>i.MemberKeys?.Contains(item.Key)==true);
  if(item2==null){message="This item is outside the visible map. Use Locate or reveal its filters first.";return;}
  // After fitting the bounds, the scale is raised to at least 14 for process or network items and
  // 4 for others, never lowered.
  camera.FitBounds(item2.Minimum,item2.Maximum,Canvas.Aspect);camera.Scale=Math.Max(camera.Scale,item2.IsProcess||item2.IsNetwork?14f:4f);CameraChanged();
 }
 /// <summary>
 /// Opens a loopback TCP pair, sends 64 KiB, waits for that flow in the network snapshot, selects
 /// it and then its owning process, and writes network-ui-result.json whether it passes or throws.
 /// </summary>
 async Task ExerciseNetworkAsync()
 {
  var checks=new List<object>();
  try
  {
   int serverPort=0,clientPort=0;
   await WaitUntil(()=>session.NetworkSnapshot.TrafficAvailable,15000);
   // One eight-second token bounds the accept, connect, write and read.
   using var limit=new CancellationTokenSource(TimeSpan.FromSeconds(8));
   // Port 0 lets the system choose a free port, read back after Start.
   var listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);
   listener.Start();serverPort=((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
   using var client=new System.Net.Sockets.TcpClient();
   // Accept is started before connecting, so the incoming connection has a pending accept.
   var accept=listener.AcceptTcpClientAsync(limit.Token);
   await client.ConnectAsync(System.Net.IPAddress.Loopback,serverPort,limit.Token);
   // The client's local port, together with serverPort, identifies this exact flow in the
   // snapshot.
   using var server=await accept;clientPort=((System.Net.IPEndPoint)client.Client.LocalEndPoint!).Port;
   // Timing starts before the write; the first check passes if the flow reaches the selected map
   // endpoint within 2000 ms.
   var stopwatch=Stopwatch.StartNew();
   await client.GetStream().WriteAsync(new byte[64*1024],limit.Token);
   await server.GetStream().ReadExactlyAsync(new byte[64*1024],limit.Token);
   NetworkFlow? flow=null;
   await WaitUntil(()=>(flow=session.NetworkSnapshot.Flows.FirstOrDefault(f=>f.RemoteAddress=="127.0.0.1"&&f.RemotePort==serverPort&&f.LocalPort==clientPort))!=null,4000);
   ui.SelectFlow(flow);
   await WaitUntil(()=>selectedKey==flow?.Key&&(scene?.Relationships?.Any(r=>r.From.Value==selectedKey||r.To.Value==selectedKey)??false),3000);
   checks.Add(new{scenario="observed network flow reaches selected map endpoint",passed=stopwatch.Elapsed.TotalMilliseconds<=2000,latencyMs=stopwatch.Elapsed.TotalMilliseconds});
   // First throws when no process owns the flow; the catch below records this as a failed run.
   var process=processSnapshot.Processes.First(p=>session.NetworkSnapshot.Flows.Any(f=>f.RemoteAddress=="127.0.0.1"&&f.RemotePort==serverPort&&f.LocalPort==clientPort&&f.Pid==p.Pid));
   ui.SelectProcess(process);
   await WaitUntil(()=>selectedKey==process.Key,3000);
   checks.Add(new{scenario="network owner can be revealed and selected",passed=selectedKey==process.Key});
   checks.Add(new{scenario="communication relationship is typed",passed=scene!.Relationships?.Any(r=>r.Kind==RelationshipKind.CommunicatesWith)==true});
   // The checks are anonymous objects, so passed is read by reflection; a check without a true
   // bool passed fails the run.
   bool passed=checks.All(check=>check.GetType().GetProperty("passed")?.GetValue(check) is bool value&&value);
   File.WriteAllText(Path.Combine(runtime,"network-ui-result.json"),JsonSerializer.Serialize(new{passed,checks},new JsonSerializerOptions{WriteIndented=true}));
  }
  catch(Exception ex)
  {
   message=ex.Message;
   File.WriteAllText(Path.Combine(runtime,"network-ui-result.json"),JsonSerializer.Serialize(new{passed=false,error=ex.ToString(),checks},new JsonSerializerOptions{WriteIndented=true}));
  }
 }
 async Task ExercisePrivacyAsync()
 {
  List<string> checks=[];string? failure=null;var stopwatch=Stopwatch.StartNew();
  // The first failed check ends the run; the ones before it stay listed.
  void Check(bool passed,string name){if(!passed)throw new InvalidOperationException(name);checks.Add(name);}
  Task ClickAsync(System.Numerics.Vector2 at)=>ClickCanvas(at);
  try
  {
   await WaitUntil(()=>renderer?.Stats.Frames>2,10000);
   var usageFolder=Path.Combine(runtime,"usage");
   Check(!settings.UsageStatistics&&settings.FirstRunVersion==0&&!Directory.Exists(usageFolder),"a fresh runtime starts with statistics off and the dialog not yet accepted");
   Check(settings.Workspaces.All(t=>!(t.MapPanel?.Folder?.Length>0)),"a fresh runtime has no folder mapped");
   // A temporary home with a random eight-character suffix and one file under Documents, so the
   // mapped folder has content.
   var home=Path.Combine(Path.GetTempPath(),"brarivo-home-fixture-"+Guid.NewGuid().ToString("N")[..8]);Directory.CreateDirectory(Path.Combine(home,"Documents"));File.WriteAllText(Path.Combine(home,"Documents","note.txt"),"fixture");
   ui.FirstRunFolder=home;ui.FirstRunPending=true;
   await Frames(3);
   Check(ui.FirstRunOpen,"the first-launch dialog opens");
   await ClickAsync(ui.ControlPoint("firstrun.preview"));
   renderer!.SaveScreenshot(Path.Combine(runtime,"privacy-firstrun.png"));
   await Frames(2);
   Check(!Directory.Exists(usageFolder),"showing what would be sent collects nothing");
   await ClickAsync(ui.ControlPoint("firstrun.usage"));
   await ClickAsync(ui.ControlPoint("firstrun.continue"));
   await Frames(2);
   // Continue is expected to record first-run version 5 and turn on both statistics and update
   // checks.
   Check(!ui.FirstRunOpen&&settings.FirstRunVersion==5&&settings.UsageStatistics&&settings.CheckForUpdates,$"Continue saves the choices: updates on, statistics opted in (open {ui.FirstRunOpen}, accepted {settings.FirstRunVersion}, statistics {settings.UsageStatistics}, updates {settings.CheckForUpdates})");
   // The settings file is reloaded until the saved values match, so the check covers what reached
   // disk.
   await WaitUntil(()=>{var saved=UserSettings.Load(runtime);return saved!=null&&saved.UsageStatistics&&saved.FirstRunVersion==5;},5000);
   Check(true,"the choices are written to settings");
   // A timeout is replaced by an error that carries the root, phase, opening state and notice at
   // that moment.
   try{await WaitUntil(()=>session.Status.Root.Equals(Paths.Normalize(home),StringComparison.OrdinalIgnoreCase),8000);}
   catch(TimeoutException)
   {
    throw new InvalidOperationException($"The first-launch folder did not open: root '{session.Status.Root}', phase {session.Status.Phase}, opening {session.Opening}, notice '{session.Message}'.");
   }
   Check(settings.Workspaces.All(t=>t.MapPanel==null||t.MapPanel.Folder.Equals(Paths.Normalize(home),StringComparison.OrdinalIgnoreCase)),"accepting the first-launch dialog maps the user's folder in every tab");
   // Exactly one JSON file must appear in the usage folder.
   await WaitUntil(()=>Directory.Exists(usageFolder)&&Directory.GetFiles(usageFolder,"*.json").Length==1,3000);
   Check(true,"opting in starts counting this session");
   ui.ShowData();
   await Frames(4);
   Check(ui.DataWindowOpen,"Your data opens");
   await Frames(10);
   renderer!.SaveScreenshot(Path.Combine(runtime,"privacy-data.png"));
   await Frames(2);
   await ClickAsync(ui.ControlPoint("data.close"));
   await Frames(2);
   Check(!ui.DataWindowOpen&&Directory.Exists(runtime),"closing it deletes nothing");
   ui.ShowUsagePreview();
   await Frames(3);
   await ClickAsync(ui.ControlPoint("usage.toggle"));
   await Frames(2);
   // Deletion is awaited before the flag is checked.
   await WaitUntil(()=>!Directory.Exists(usageFolder),3000);
   Check(!settings.UsageStatistics,"turning statistics off from the preview deletes what was kept for them");
  }
  catch(Exception ex){failure=ex.ToString();message=ex.Message;}
  finally
  {
   // Written in finally, so a failed run still lists the checks that passed before it.
   File.WriteAllText(Path.Combine(runtime,"privacy-result.json"),JsonSerializer.Serialize(new{passed=failure==null,checks,failure,seconds=stopwatch.Elapsed.TotalSeconds},new JsonSerializerOptions{WriteIndented=true}));
   // After a passing run the first-run dialog is shown again and its quit control is clicked with
   // synthesized move, press and release events, each given frames to register.
   bool quitClicked=false;
   if(failure==null&&!closing)
   {
    try
    {
     ui.FirstRunPending=true;
     await Frames(3);
     var quit=ui.ControlPoint("firstrun.quit");
     // The move comes first so the control is hovered before the press.
     OnMouseMove(this,new MouseEventArgs(MouseButtons.None,0,(int)quit.X,(int)quit.Y,0));
     await Frames(2);
     OnMouseDown(this,new MouseEventArgs(MouseButtons.Left,1,(int)quit.X,(int)quit.Y,0));
     await Frames(2);
     OnMouseUp(this,new MouseEventArgs(MouseButtons.Left,1,(int)quit.X,(int)quit.Y,0));
     WakeFrame();
     quitClicked=true;
    }
    catch(Exception ex) when(ex is TimeoutException or InvalidOperationException or KeyNotFoundException)
    {
    }
   }
   // When the live window cannot be searched, quit directly rather than leaving an
   // MCP-start result that waits for a capture that can no longer be taken.
   if(!quitClicked&&!closing)BeginInvoke(Close);
  }
 }
 /// <summary>
 /// Exercises the Custom panel's native menu, live refresh and header filter, restores the recipe,
 /// then runs the editor and scan exercises. The clipboard is saved first and restored in finally,
 /// or cleared if nothing was there.
 /// </summary>
 async Task ExerciseRecipeControlsAsync(string id,Func<string,object,Task<JsonElement>> tool,Func<int,Task> frames,Action<bool,string> check)
 {
  // The Custom panel's native menu: Copy, Paste and the examples go through the clipboard
  // and change the panel's recipe.
  var panel=ui.ActiveTab.Panel(id);
  var original=panel.Recipe;
  var clipboard=Clipboard.GetDataObject();
  // Clicks and keys the way the Custom panel's own steps give them; a menu command is reached
  // through the panel's native menu and given frames to show its effect.
  var recipe=new RecipeScope{form=this,frames=frames,id=id};
  Task ClickAsync(string control)=>recipe.ClickAsync(control);
  Task TypeAsync(Keys key)=>recipe.PressKeyAsync(key);
  // Each menu command opens the panel menu first and is given three frames to take effect.
  async Task ClickObservedAsync(string control){await recipe.ClickAsync("panel.menu.Custom."+id);await recipe.ClickAsync(control);await frames(3);}
  try
  {
   await ClickObservedAsync("recipe.copy."+id);
   check(Clipboard.ContainsText()&&Clipboard.GetText()==original,"Copy recipe in the native menu copies the exact recipe");
   // Each example is reached through the examples submenu and compared with its trimmed JSON.
   for(int e=0;e<RecipeVocabulary.Examples.Length;e++)
   {
    await ClickAsync("panel.menu."+"Custom."+id);
    await ClickAsync("recipe.examples."+id);
    await ClickAsync("recipe.example."+id+"."+e);
    check(panel.Recipe==RecipeVocabulary.Examples[e].Json.Trim(),"the native example menu applies: "+RecipeVocabulary.Examples[e].Title);
   }
   // The original text goes on the clipboard so the paste restores the recipe after the examples
   // replaced it.
   Clipboard.SetText(original);
   await ClickObservedAsync("recipe.paste."+id);
   await WaitUntil(()=>panel.Recipe==original,5000);
   check(true,"Paste recipe in the native menu restores the copied recipe");
   // A paste is applied even when the clipboard does not hold a runnable recipe: giving up
   // silently would leave nothing for the user to look at but the error line it caused.
   Clipboard.SetText("{ broken recipe");
   await ClickObservedAsync("recipe.paste."+id);
   // Clean turns false when the parser finds problems in the kept recipe.
   await WaitUntil(()=>!RecipeParser.Cached(panel.Recipe).Clean,5000);
   check(!RecipeParser.Cached(panel.Recipe).Clean,"a broken pasted recipe is kept with problems so it can be fixed");
   renderer!.SaveScreenshot(Path.Combine(runtime,"mcp-custom-paste-problem.png"));
   await frames(2);
   // A programs recipe filtered to total greater than 0 gives rows whose refreshes can be watched.
   await tool("update_panel",new{id,patch=new
   {
    schemaVersion=1,
    name="Header filter check",
    subject="programs",
    filter=new
    {
     type="and",
     children=new[]{new{type="predicate",column="total",comparison="greater_than",value=0L}}
    }
   }});
   await frames(4);
   await WaitUntil(()=>ui.RecipeResultOf(id)!=null,5000);
   await frames(2);
   string firstRow="recipe.row."+id+".0";
   float rowY=ui.ControlPoint(firstRow).Y;
   var initialResult=ui.RecipeResultOf(id);
   bool stayedPut=true;
   long started=Stopwatch.GetTimestamp();
   // Runs frame by frame until the result object is replaced or 5 seconds pass; stayedPut holds
   // only if the first row moved less than half a pixel on every frame.
   do{await frames(1);stayedPut&=MathF.Abs(ui.ControlPoint(firstRow).Y-rowY)<0.5f;}
   while(ReferenceEquals(initialResult,ui.RecipeResultOf(id))&&Stopwatch.GetElapsedTime(started)<TimeSpan.FromSeconds(5));
   check(stayedPut&&!ReferenceEquals(initialResult,ui.RecipeResultOf(id)),"a live recipe refresh replaces its results without moving the first row");
   // The rows prepared before any filter, which the filtered rows are compared with below.
   int preparedRows=ui.RecipeResultOf(id)!.Table.Rows.Length;
   // The native header filter is the panel's own control.
   await ClickAsync("panel.filter."+id);
   check(ImGui.GetIO().WantTextInput,"the Custom panel's native header filter accepts typing");
   // Each character is fed to ImGui as text input to the focused filter field.
   foreach(char character in "BrariVo")ImGui.GetIO().AddInputCharacter(character);
   await frames(4);
   // Waits until a filter exists and fewer rows remain than before it.
   await WaitUntil(()=>panel.Filter!=null&&ui.RecipeResultOf(id).Table.Rows.Length<preparedRows,10000);
   int filtered=ui.RecipeResultOf(id).Table.Rows.Length;
   check(panel.Filter?.Text=="BrariVo","typing filters the Custom panel's prepared rows");
   renderer!.SaveScreenshot(Path.Combine(runtime,"mcp-custom-filter.png"));
   await frames(2);
   // Ctrl+A then Backspace empties the field.
   await TypeAsync(Keys.Control|Keys.A);
   await TypeAsync(Keys.Back);
   await WaitUntil(()=>ui.RecipeResultOf(id).Table.Rows.Length>filtered,10000);
   check(true,"clearing the native header filter restores the other program rows");
   // Escape leaves the filter field before the recipe is replaced.
   await TypeAsync(Keys.Escape);
   using var copiedDocument=JsonDocument.Parse(original);
   // Clone gives an element that stays valid after the document is disposed.
   await tool("update_panel",new{id,patch=copiedDocument.RootElement.Clone()});
   // The editor and scan exercises start from the restored recipe.
   await ExerciseRecipeEditorAsync(id,tool,frames,check);
   await ExerciseScanRecipesAsync(id,tool,frames,check);
  }
  finally{if(clipboard!=null)Clipboard.SetDataObject(clipboard,true);else Clipboard.Clear();}
 }
}
