/*
 * Runs the tray-resident host process for one runtime: the first instance to own a named
 * per-runtime mutex builds the host and pumps its message loop, while later instances forward
 * their request over the local activation channel and exit with 0 or 2. The host owns the session,
 * update, report, usage and license services, the tray menu, the workspace hotkey, and the
 * activation and MCP servers. Work from other sources reaches the single UI thread through Post,
 * which queues onto a hidden control whose handle is created in the constructor. A 100 ms
 * heartbeat timer drives Tick, and Focused keeps a per-window focus order.
 */
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
namespace BrariVo;
internal sealed partial class ApplicationHost:ApplicationContext{
 internal readonly ApplicationSession Session;
 internal readonly UpdateService Updates;
 internal readonly ErrorReportInbox Reports;
 internal readonly UsageStatistics Usage;
 internal readonly LicenseService License;
 internal readonly CompactUi.McpSessionState McpSession=new();
 private readonly string runtime;
 private readonly string[] arguments;
 /// <summary>
 /// Hidden owner window for shell file-operation dialogs; FileJobs receives its handle, and a user
 /// close only hides it, so the handle stays valid.
 /// </summary>
 private readonly Form dialogOwner=new(){Text="BrariVo file work",ShowInTaskbar=false,StartPosition=FormStartPosition.CenterScreen,Size=new Size(480,140)};
 private readonly nint dialogOwnerHandle;
 private readonly Control dispatcher=new();
 private readonly NotifyIcon tray;
 private readonly LauncherWindow workspaceMenu;
 private readonly System.Windows.Forms.Timer heartbeat=new(){Interval=100};
 private readonly WindowFrameScheduler frames;
 private readonly WorkspaceHotkey hotkey;
 private readonly ApplicationActivation activation;
 private readonly McpLinkServer mcp;
 private readonly Mutex? legacyTrayClaim;
 private readonly CancellationTokenSource lifetime=new();
 private readonly List<WindowEntry> windows=[];
 private readonly List<WorkspaceWindowRecord> deferredWindows=[];
 private readonly Stopwatch sessionClock=Stopwatch.StartNew();
 private readonly bool isolated;
 internal readonly ProcessLaunchPolicy LaunchPolicy=ProcessLaunchPolicy.Read();
 private bool launchPolicyWarningShown;
 internal FileJobs Jobs{get;private set;}
 internal UserSettings Settings=>Session.Settings;
 /// <summary>
 /// Builds a new array on every read, so callers can iterate it while windows are added or removed.
 /// </summary>
 internal IReadOnlyList<MainForm> Windows=>[.. windows.Select(w=>w.Form)];
 internal nint DialogOwner=>dialogOwnerHandle;
 internal bool Exiting=>exiting;
 internal bool Isolated=>isolated;
 internal bool SuppressFirstRunMapping{get;private set;}
 private bool shutdownCaptured,exiting,preservingSession,capturing,startedServices,markedSession;
 private bool sessionSnapshotFrozen;
 private Task? sessionStart;
 private long focusSequence;
 private DateTime nextUsage=DateTime.UtcNow;
 /// <summary>
 /// MaxValue means no name refresh is scheduled until something sets a real time.
 /// </summary>
 private DateTime namesRefreshDue=DateTime.MaxValue;
 private int scheduleCursor;
 private string shortcutApplied="";
 private bool countingUsage;
 private readonly FolderActivationQueue folderActivations=new();
 private bool drainingFolders;
 private bool importedExternalWindows;
 private(string WindowId,string WorkspaceId,string PanelId)? freshExternalTarget;
 internal Action<ApplicationRequest,string>? FolderFailureForExercise;
 /// <summary>
 /// One slot, so only one workspace apply can hold the gate at a time.
 /// </summary>
 private readonly SemaphoreSlim workspaceApplyGate=new(1,1);
 private bool workspaceMcpExerciseStarted;
 private Action? exerciseExitAssertions;
 private const string TabRestoreNames="tab-restore-names.json";
 /// <summary>
 /// Ordinal comparer, so keys differing only in case are kept apart.
 /// </summary>
 private readonly Dictionary<string,string> savedWorkspaceNames=new(StringComparer.Ordinal);
 /// <summary>
 /// Each import binds a user32 entry point under a local name; GetForegroundWindow,
 /// GetWindowThreadProcessId and SendMessageW are each bound more than once.
 /// </summary>
 [DllImport("user32.dll",EntryPoint="GetWindow")]private static extern nint FileWorkGetWindow(nint window,uint command);
 [DllImport("user32.dll",EntryPoint="GetForegroundWindow")]private static extern nint FileWorkForeground();
 [DllImport("user32.dll",EntryPoint="PostMessage")]private static extern bool FileWorkPost(nint window,uint message,nint w,nint l);
 [DllImport("user32.dll",EntryPoint="GetWindowRect")]private static extern bool HotkeyRectangle(nint window,out HotkeyRect rectangle);
 [DllImport("user32.dll",EntryPoint="mouse_event")]private static extern void HotkeyMouse(uint flags,uint dx,uint dy,uint data,nuint extra);
 [DllImport("user32.dll",EntryPoint="WindowFromPoint")]private static extern nint FixtureWindowAt(Point point);
 [DllImport("user32.dll",EntryPoint="keybd_event")]private static extern void HotkeyInput(byte key,byte scan,uint flags,nuint extra);
 [DllImport("user32.dll",EntryPoint="GetAsyncKeyState")]private static extern short HotkeyState(int key);
 [DllImport("user32.dll",EntryPoint="GetForegroundWindow")]private static extern nint HotkeyForeground();
 [DllImport("user32.dll",EntryPoint="GetWindowThreadProcessId")]private static extern uint HotkeyWindowProcess(nint window,out uint process);
 [DllImport("user32.dll",EntryPoint="EnumWindows")]private static extern bool HotkeyEnumWindows(HotkeyWindowCallback callback,nint parameter);
 [DllImport("user32.dll",EntryPoint="IsWindowVisible")]private static extern bool HotkeyVisible(nint window);
 [DllImport("user32.dll",EntryPoint="SendMessageW")]private static extern nint MenuMessage(nint window,uint message,nint w,nint l);
 [DllImport("user32.dll",EntryPoint="GetWindowTextW",ExactSpelling=true,CharSet=CharSet.Unicode)]private static extern int RecycleWindowText(nint window,StringBuilder text,int capacity);
 [DllImport("user32.dll",EntryPoint="GetClassNameW",ExactSpelling=true,CharSet=CharSet.Unicode)]private static extern int RecycleClassName(nint window,StringBuilder text,int capacity);
 [DllImport("user32.dll",EntryPoint="GetDlgItem")]private static extern nint RecycleDialogButton(nint dialog,int id);
 [DllImport("user32.dll",EntryPoint="GetParent")]private static extern nint RecycleParent(nint window);
 [DllImport("user32.dll",EntryPoint="GetWindowThreadProcessId")]private static extern uint RecycleWindowProcess(nint window,out uint process);
 [DllImport("user32.dll",EntryPoint="SendMessageW")]private static extern nint RecycleDialogMessage(nint window,uint message,nint w,nint l);
 [DllImport("user32.dll",EntryPoint="SendMessageW")]private static extern nint TabRestoreSend(nint window,int message,nint wParam,nint lParam);
 internal static int Run(string runtime,string[] args,ApplicationRequest? request=null){
  // Any request that is still missing, whether parsing failed or yielded null, becomes a plain
  // open request with empty arguments.
  if(request==null&&!ApplicationRequest.TryParse(args,out request,out _))request=ApplicationRequest.New("open","","");request??=ApplicationRequest.New("open","","");
  // The launcher-only exercise is refused with exit code 2 unless LauncherExerciseAllowed accepts
  // both the runtime and the arguments.
  if(args.Contains("--launcher-only")&&!LauncherExerciseAllowed(runtime,args)){Console.Error.WriteLine("The launcher exercise requires --multiwindow-exercise --no-elevation, an isolated runtime and an MCP pipe of its own.");return 2;}
  // The mutex is named per runtime and requested as initially owned, so owns is true only for the
  // first process; that process keeps it until Application.Run ends.
  using var owner=new Mutex(true,"Local\\"+ApplicationActivation.Name(runtime),out bool owns);
  // Mono's named mutexes are each process's own, so there the running host is found by its
  // activation pipe answering instead.
  if(owns&&Type.GetType("Mono.Runtime")!=null&&ApplicationActivation.Listening(runtime))owns=false;
  // The one out-of-process surface the application accepts is its local
  // activation channel. Request construction stays here, before traffic can
  // reach the worker thread; the worker parses, authenticates and answers it.
  if(!owns){
   // Another host holds the mutex, so this process only relays the request, waiting up to 4000 ms
   // for a reply.
   ActivationReply reply=ApplicationActivation.Send(runtime,request,4000);
   if(!reply.Accepted&&request.IsExit)return 2;
   if(!reply.Accepted&&request.Intent!="background")MessageBox.Show(reply.Error??"BrariVo could not accept this request.","BrariVo",MessageBoxButtons.OK,MessageBoxIcon.Information);
   if(reply.Accepted&&request.IsExit){
    bool exited;
    // The running host releases the mutex when its message loop ends, so acquiring it here means
    // that host has exited. An abandoned mutex, left by a host that died without releasing it,
    // counts as exited too.
    try{exited=owner.WaitOne(TimeSpan.FromMinutes(2));}catch(AbandonedMutexException){exited=true;}
    if(!exited)return 2;
    // WaitOne gave this process ownership in both cases, so it must release the mutex before
    // disposal.
    owner.ReleaseMutex();
   }
   return reply.Accepted?0:2;
  }
  // This process owns the mutex, so no host is running and an exit request has nothing to stop.
  if(request.IsExit)return 0;
  // Post only queues the work. It runs once Application.Run pumps messages, and after the
  // StartServices item the constructor queued first, because BeginInvoke items run in order.
  using var host=new ApplicationHost(runtime,args);host.Post(()=>{
   if(args.Contains("--folder-integration-exercise"))_=host.RunFolderIntegrationExerciseAsync();
   else if(args.Contains("--multiwindow-exercise"))_=args.Contains("--launcher-only")?host.RunLauncherExerciseAsync():host.RunNativeExerciseAsync();
   else host.AcceptActivation(request);
  });
  // Releasing the mutex in finally lets a waiting exit request see this host as gone even when the
  // loop throws.
  try{Application.Run(host);}finally{owner.ReleaseMutex();}
  // Normal runs return whatever ExerciseExitCode holds; the exercises report their result through
  // it.
  return host.ExerciseExitCode;
 }
 internal ApplicationHost(string runtime,string[] args){this.runtime=runtime;arguments=args;
  // Exercise flags or BRARIVO_ISOLATED_APP=1 mark the instance isolated, which keeps it off the
  // shared tray claim and the optional index below.
  isolated=args.Contains("--multiwindow-exercise")||args.Contains("--folder-integration-exercise")||args.Contains("--workspace-mcp-exercise")||Environment.GetEnvironmentVariable("BRARIVO_ISOLATED_APP")=="1";
  // Reading Handle forces both handles to be created on this thread. That binds the dispatcher to
  // the UI thread so Post works before any form is shown, and it fixes the owner handle used for
  // file jobs.
  _=dispatcher.Handle;dialogOwnerHandle=dialogOwner.Handle;
  dialogOwner.Controls.Add(new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,Text="Windows is finishing file work. Its progress or question window may be in front of this window."});
  // Closes for other reasons, such as application exit, are not cancelled.
  dialogOwner.FormClosing+=(_,e)=>{if(e.CloseReason!=CloseReason.UserClosing)return;e.Cancel=true;dialogOwner.Hide();};
  // The settings dispatcher runs an action inline when already on the UI thread and otherwise
  // queues it through Post.
  Session=new(runtime){CaptureViewSettings=CaptureView,SettingsDispatcher=action=>{if(dispatcher.InvokeRequired)Post(action);else action();}};
  Updates=new UpdateService(runtime,AppContext.BaseDirectory,Settings.UpdateChannel,installable:!Program.DevelopmentLayout);
  Reports=new ErrorReportInbox(runtime);Usage=new UsageStatistics(runtime);License=new LicenseService(runtime);
  Jobs=new FileJobs(()=>dialogOwnerHandle);frames=new WindowFrameScheduler(DrawWindows);workspaceMenu=new LauncherWindow(this);
  var menu=new ContextMenuStrip();
  menu.Items.Add("Workspaces…",null,(_,_)=>ShowWorkspaceMenu());
  menu.Items.Add("Open main window",null,(_,_)=>OpenMain(false));menu.Items.Add("Search everywhere…",null,(_,_)=>OpenBuiltIn("Search"));var restoreWindows=new ToolStripMenuItem("Restore previous windows",null,(_,_)=>RestoreDeferredWindows());menu.Items.Add(restoreWindows);menu.Items.Add(new ToolStripSeparator());
  menu.Items.Add("File work…",null,(_,_)=>ShowFileWork());
  menu.Items.Add("Workspace shortcut…",null,(_,_)=>EditShortcut());
  menu.Items.Add("Windows integration…",null,(_,_)=>ShowWindowsIntegration());
  var index=new ToolStripMenuItem("Background index"){Enabled=false};menu.Items.Add(index);
  menu.Items.Add(new ToolStripMenuItem("Linked-folder policy: "+LaunchPolicy.Summary){Enabled=false});
  // Reads the index state and the deferred-window count each time the menu opens, so both are
  // current without a timer.
  menu.Opening+=(_,_)=>{index.Text="Index: "+IndexClient.State(out _);restoreWindows.Visible=deferredWindows.Count>0;};
  menu.Items.Add(new ToolStripSeparator());menu.Items.Add("Exit BrariVo",null,(_,_)=>ExitAsync(false,false,false));
  // A private tray is an instrument used only by the exercises above.
  // Neither it nor its file-work target may claim this shared icon
  // from the auto-start tray.
  if(!isolated&&!Program.DevelopmentLayout){IndexTray.RelinquishLegacyTray();bool exists;legacyTrayClaim=new Mutex(true,"Local\\BrariVo.Tray",out exists);}
  tray=new(){Text=isolated?"BrariVo (isolated)":"BrariVo",Icon=Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!,ContextMenuStrip=menu,Visible=true};tray.DoubleClick+=(_,_)=>OpenMain(false);
  hotkey=new(ShowWorkspaceMenu);ApplyShortcut();
  activation=new(runtime,AnswerActivationAsync);activation.Start();
  // The MCP server reads the level on each use through a delegate, so settings changes take effect
  // without a restart; refusal notes go through Post to reach the UI thread.
  mcp=new(()=>Settings.McpLevel,AnswerMcpAsync,null,(request,reason)=>Post(()=>NoteMcpRefusal(request,reason)));mcp.Start();
  // StartServices is queued rather than called, so it runs only after the constructor returns and
  // the message loop starts.
  heartbeat.Tick+=(_,_)=>Tick();heartbeat.Start();Post(()=>{StartServices();if(!isolated&&!Program.DevelopmentLayout)StartOptionalIndex();});}
 /// <summary>
 /// The dispatcher is checked before queueing and again when the action runs, so an action queued
 /// before disposal is dropped. InvalidOperationException, which BeginInvoke throws once the handle
 /// is gone, is swallowed for the same reason.
 /// </summary>
 internal void Post(Action action){ if(dispatcher.IsDisposed) return;try{dispatcher.BeginInvoke(()=>{if(!dispatcher.IsDisposed)action();});}catch(InvalidOperationException){}}
 /// <summary>
 /// Each call hands out the next sequence number, so the highest LastFocus marks the most recently
 /// focused window: with focusSequence at 3, the form gets 4. Forms not in the list are ignored.
 /// </summary>
 internal void Focused(MainForm form){ var entry=windows.FirstOrDefault(w=>ReferenceEquals(w.Form,form));if(entry!=null)entry.LastFocus=++focusSequence;}
}
