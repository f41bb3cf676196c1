/*
 * Drives a live, isolated host through folder and selection activation, checking how requests
 * reach windows, tabs, Files panes, disk maps and the saved-workspace launcher, and writes each
 * check to a JSON result. It builds a fixture folder tree beside the runtime folder and seeds
 * Settings with one saved map workspace and two window records. It then sends secondary requests
 * through the real activation pipe and polls window state with WaitAsync. The order matters:
 * queued folders open only after the consent click, the saved map stays unscanned until its
 * explicit Start, and the capacity checks rely on the twelve filler launcher entries added before
 * them. A failed expectation throws, and the finally block always writes the result, sets
 * ExerciseExitCode and exits the host.
 */
using System; using System.Buffers; using System.Buffers.Binary; using System.Collections.Concurrent; using System.Collections.Generic; using System.Collections.Specialized; using System.ComponentModel; using System.Diagnostics; using System.Diagnostics.CodeAnalysis;using System.Diagnostics.Tracing;using System.Drawing; using System.Drawing.Drawing2D; using System.Drawing.Imaging; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Net; using System.Net.NetworkInformation; using System.Net.Http; using System.Net.Sockets; using System.Numerics; using System.Reflection; using System.Runtime; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Security.AccessControl; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Text.Json; using System.Text.Json.Serialization; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Channels; using System.Threading.Tasks; using System.Windows.Forms; using Microsoft.Win32; using System.Drawing.Text; using ImGuiNET;
namespace BrariVo;
internal sealed partial class ApplicationHost : ApplicationContext
{
    /// <summary>Executes saved-window, tab, Disk, Ducks and Files identity without raster output.</summary>
    internal async Task RunFolderIntegrationExerciseAsync()
    {
        // The exercise rewrites Settings and creates files and windows, so it refuses to run in a
        // host that is not isolated.
        if(!isolated)throw new InvalidOperationException("Folder activation exercises require an isolated host.");
        // The fixture is a sibling of the runtime folder, named from its last segment; for
        // example, runtime C:\t\run gives fixture C:\t\fixture-run. The result JSON and
        // screenshots go into runtime itself.
        var checks=new List<object>();bool passed=true;var fixture=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(runtime))!,"fixture-"+Path.GetFileName(runtime));
        // The folder names contain a percent sequence, a non-ASCII letter, an ampersand and
        // spaces, so argument parsing and path matching both see these characters.
        string a=Path.Combine(fixture,"First %s Žąsis"),b=Path.Combine(fixture,"Second"),c=Path.Combine(fixture,"Select & space"),d=Path.Combine(fixture,"New folder"),e=Path.Combine(fixture,"Mixed files"),mapFolder=Path.Combine(fixture,"Map");
        // The selection target's file name also contains a comma, and the file is created in c
        // before any request names it.
        var selected=Path.Combine(c,"target, %s Ž.txt");
        var missing=Path.Combine(fixture,"Not yet available");
        // failures collects messages from the FolderFailureForExercise hook. scansStarted is
        // compared with zero and with a saved value in later checks.
        var failures=new List<string>();var scansStarted=0;
        // An expectation is recorded; one that fails stops the exercise.
        void Expect(bool value,string step){checks.Add(new{step,passed=value});if(!value){passed=false;throw new InvalidOperationException(step);}}
        // A second launch of the program with these arguments, sent over the real activation pipe
        // off the window thread, which answers it.
        async Task ExerciseSecondaryRequest(string[] args)
        {
            // The arguments are parsed by the same ApplicationRequest.TryParse used for a real
            // command line, so a malformed array fails here before anything is sent.
            if(!ApplicationRequest.TryParse(args,out var request,out var error))throw new InvalidOperationException("The secondary request does not parse: "+error);
            // Send runs through Task.Run and returns a reply whose Accepted and Error fields are
            // checked next.
            var reply=await Task.Run(() => ApplicationActivation.Send(runtime,request,4000));
            // A refusal throws, and the outer catch records it as the exercise's final failed
            // step.
            if(!reply.Accepted)throw new InvalidOperationException("The running instance refused the secondary request: "+reply.Error);
        }
        try
        {
            // Only d, mapFolder and the selected file's folder get contents. The other folders
            // stay empty, which is enough for activation routing.
            foreach(var folder in new[]{a,b,c,d,e,mapFolder})Directory.CreateDirectory(folder);File.WriteAllText(selected,"owned activation fixture");File.WriteAllText(Path.Combine(d,"keep.txt"),"owned fixture");File.WriteAllText(Path.Combine(mapFolder,"map.txt"),"owned fixture");
            // Usage statistics, update checks and the workspace shortcut are switched off and the
            // shortcut change is applied. Every disk map start is then delayed by 320 ms.
            Settings.UsageStatistics=Settings.CheckForUpdates=Settings.WorkspaceShortcutEnabled=false;ApplyShortcut();Session.Disks.TestBeforeStart=() => Task.Delay(320);
            // The --fresh-consent argument sets FirstRunVersion to 0. Otherwise the expression
            // evaluates to 4.
            Settings.FirstRunVersion=arguments.Contains("--fresh-consent")?0:Math.Max(0,4);
            // Clearing both lists ensures that the only windows and workspaces present are the
            // ones built next.
            Settings.Windows.Clear();Settings.Workspaces.Clear();
            // Persist a restorable map but do not ask the host to read it.
            var saved=WorkspaceLayout.CreateTab("Disk");saved.Name="Saved map stays closed";saved.MapPanel.Folder=mapFolder;var mainRecord=WorkspaceWindowRecord.FromSaved(saved);mainRecord.Main=true;var copyRecord=WorkspaceWindowRecord.FromSaved(saved);
            Settings.Workspaces.Add(saved);Settings.Windows.AddRange([mainRecord,copyRecord]);
            // The lock serializes additions, because the list is also read by the capacity-refusal
            // wait.
            FolderFailureForExercise=(_,message) => {lock(failures)if(message is not null)failures.Add(message);};
            // This first request goes straight to AcceptActivation in process, while consent is
            // still pending. It must be accepted even though nothing opens yet.
            Expect(AcceptActivation(ApplicationRequest.New("folder",a)).Accepted,"cold folder request accepted before consent");
            await WaitAsync(() => windows.Count==1&&windows[0].Form.Interface.FirstRunOpen,"one welcome window");
            var first=windows[0];
            // Two pipe requests run concurrently. Folder a repeats the direct request above and b
            // is new, so two distinct activations are expected in the queue.
            await Task.WhenAll(ExerciseSecondaryRequest(["--open-folder",a]),ExerciseSecondaryRequest(["--open-folder",b]));
            // The two deferred windows are mainRecord and copyRecord, still unopened.
            Expect(windows.Count==1&&folderActivations.Count==2&&deferredWindows.Count==2,"consent queues distinct requests and deduplicates a repeated folder");
            // Until consent, every Files panel in the welcome window stays at the ThisPC location
            // instead of showing a requested path.
            Expect(first.Record.Workspaces.SelectMany(t => t.Panels).Where(p => p.Kind==PanelKind.Files).All(p => p.FilesLocation.Kind==FilesLocationKind.ThisPC),"requested paths wait until consent");
            Expect(Session.Disks.OpenCount==0&&first.Form.Interface.FirstRunFolder.Length==0,"external first launch neither restores maps nor maps home");
            // Control points are looked up by identifier from the interface, so the click lands
            // where the continue button is actually drawn.
            await first.Form.ClickForExercise(first.Form.Interface.ControlPoint("firstrun.continue"));
            // After consent the queue still holds both saved windows as deferred and starts no
            // disk map.
            await WaitAsync(() => windows.Count==1&&deferredWindows.Count==2&&Session.Disks.OpenCount==0,"queued folders open after consent");
            Expect(windows.Count==1&&deferredWindows.Count==2&&Session.Disks.OpenCount==0,"acceptance retains deferred windows without starting their maps");
            // Flushing first and then loading from disk means the check reads persisted settings,
            // not in-memory state.
            Session.FlushSettings();var afterConsent=UserSettings.Load(runtime);
            Expect(afterConsent.Windows.Any(w => w.Id==mainRecord.Id)&&afterConsent.Windows.Any(w => w.Id==copyRecord.Id),"external startup saves both prior window identities and copy state");
            OpenFreshFiles();
            var second=windows.Last();
            // The wait requires exactly one Files panel and settled race ducks before the pane is
            // navigated.
            await WaitAsync(() => second.Form.View.ActiveTab is {Template:"Files"} torn && torn.Panels.Count(p => p.Kind==PanelKind.Files)==1 && !second.Form.Interface.AreRaceDucksSettling(),"second Files window ready");
            var secondTab=second.Form.View.ActiveTab;var cPanel=secondTab.Panels.First(p => p.Kind==PanelKind.Files);
            second.Form.Interface.NavigateFilesForExercise(cPanel.Id,c);
            await WaitAsync(() => cPanel.Folder==c&&second.Form.View.GetVisibleFolder(c) is {Error:null},"selection fixture listed");
            // Bringing the first window forward and minimizing the second means the next request
            // must restore and focus the second window, because that window shows folder c.
            first.Form.BringForward(false);second.Form.WindowState=FormWindowState.Minimized;
            await ExerciseSecondaryRequest(["--open-folder",c]);
            await WaitAsync(() => second.Form.WindowState==FormWindowState.Normal&&second.Form.Visible,"external activation restores and focuses target window");
            Expect(second.Form.View.ActiveTab.Id==secondTab.Id&&second.Form.Interface.FocusedFilesPanel==cPanel.Id,"existing folder targets its original pane");
            var before=secondTab.Panels.Count;
            await ExerciseSecondaryRequest(["--open-folder",d]);
            await WaitAsync(() => secondTab.Panels.Count(p => p.Kind==PanelKind.Files)==before+1,"MRU window adds new sibling folder tab");
            // Single throws if no panel or more than one panel shows d at ThisPC, which would also
            // end the exercise.
            var dPanel=secondTab.Panels.Single(p => p.Kind==PanelKind.Files&&p.FilesLocation.Kind==FilesLocationKind.ThisPC&&p.Folder==d);
            Expect(cPanel.Folder==c&&first.Settings.Workspaces.SelectMany(t => t.Panels).Any(p => p.Kind==PanelKind.Files&&p.FilesLocation.Kind==FilesLocationKind.ThisPC&&p.Folder==a),"new request keeps both prior folders unchanged");
            await WaitAsync(() => dPanel.Folder==d&&second.Form.View.GetVisibleFolder(d) is not null,"new folder listing");
            // Applying a filter and a picked item gives the pane state that must survive an
            // equivalent request. The 200 ms pause lets it settle before the snapshot.
            second.Form.Interface.SetFilesFilter(dPanel.Id,"*.txt",false);second.Form.Interface.PickInFiles(dPanel.Id,Path.Combine(d,"keep.txt"));
            await Task.Delay(200);
            var preserved=second.Form.Interface.FolderActivationStateForExercise(dPanel.Id);
            // Folder d is upper-cased and given a trailing backslash, for example "...\New folder"
            // becomes "...\NEW FOLDER\". The request must match the existing pane rather than add
            // a tab.
            await ExerciseSecondaryRequest(["--open-folder",d.ToUpperInvariant()+@"\"]);
            await WaitAsync(() => folderActivations.Count==0,"exact request drained");
            Expect(secondTab.Panels.Count==before+1&&second.Form.Interface.FolderActivationStateForExercise(dPanel.Id)==preserved,"exact case/separator match preserves selection, filter, cursor, scroll and history");
            // A filter that matches nothing hides the selected file, so the selection request
            // cannot complete immediately.
            second.Form.Interface.SetFilesFilter(cPanel.Id,"does-not-match",false);
            await ExerciseSecondaryRequest(["--select",selected]);
            // The request stays pending on cPanel while the filter hides the target.
            await WaitAsync(() => second.Form.Interface.IsPendingExternalSelection(cPanel.Id,selected),"hidden selected item offers Clear filter");
            Expect(cPanel.Filter?.Text=="does-not-match"&&second.Form.Interface.FilesSelection(cPanel.Id).Length==0,"selection request preserves a hiding filter");
            // The clear-filter control's identifier includes the panel id, so this locates the
            // button for cPanel only.
            var clear=second.Form.Interface.ControlPoint("files.external.clear-filter."+cPanel.Id);await second.Form.ClickForExercise(clear);
            // The wait succeeds only when the filter text is empty and the real listing of c
            // contains the selected path, compared through PathOrder.Equal.
            await WaitAsync(() => cPanel.Filter is {Text.Length:0}&&second.Form.View.GetVisibleFolder(cPanel.Folder) is {Error:null} cleared&&cleared.Entries.Any(i => PathOrder.Equal(i.Path,selected)),"clearing the filter selects the requested item in the real list");
            Expect(string.IsNullOrEmpty(cPanel.Filter?.Text),"Clear filter is an explicit user action");
            // arrives-later.txt does not exist yet, so selecting it must stay pending rather than
            // fail.
            var later=Path.Combine(c,"arrives-later.txt");
            await ExerciseSecondaryRequest(["--select",later]);
            await WaitAsync(() => second.Form.Interface.IsPendingExternalSelection(cPanel.Id,later),"unavailable selected item is pending");
            // The frame count is recorded so the notice must be drawn in a frame rendered after
            // the request.
            var selectionFrames=second.Form.ExerciseFrames;
            await WaitAsync(() => second.Form.PendingExternalNoticeDrawn&&second.Form.ExerciseFrames>selectionFrames,"unavailable selection notice is drawn");
            // The row identifier combines the panel id and the full path of the existing selected
            // file.
            var rowPoint=second.Form.Interface.ControlPoint("files.row."+cPanel.Id+"."+selected);
            second.Form.ExerciseScreenshot(Path.Combine(runtime,"folder-activation-before-row-click.png"));
            await Task.Delay(400);
            await second.Form.ClickForExercise(rowPoint);
            await Task.Delay(400);
            second.Form.ExerciseScreenshot(Path.Combine(runtime,"folder-activation-after-row-click.png"));
            await Task.Delay(400);
            // The click point and the remaining pending selection are added to the result for
            // inspection alongside the two screenshots.
            checks.Add(new{step="row click point",passed=true,rowPoint.X,rowPoint.Y,pending=second.Form.Interface.PendingExternalSelectionForExercise(cPanel.Id)});
            await WaitAsync(() => second.Form.Interface.PendingExternalSelectionForExercise(cPanel.Id).Length==0,"manual row click cancels the pending selection");
            // Creating the delayed file and refreshing c's listing makes the item appear after the
            // manual click.
            File.WriteAllText(later,"owned delayed selection fixture");Session.Browser.Refresh(c);
            await WaitAsync(() => second.Form.View.GetVisibleFolder(cPanel.Folder) is {Error:null} delayed&&delayed.Entries.Any(i => PathOrder.Equal(i.Path,later)),"delayed item appears after manual selection");
            // The selection must be exactly the manually clicked file, so the late item did not
            // replace it.
            Expect(second.Form.Interface.FilesSelection(cPanel.Id).SequenceEqual(new[]{selected}),"manual row selection cancels pending external selection before a late listing arrives");
            // The mixed workspace pairs the saved map folder with a Files panel docked right on e.
            // It is added to the second window's settings but is not made active.
            var mixed=WorkspaceLayout.CreateTab("Disk");mixed.Name="Inactive mixed workspace";mixed.MapPanel.Folder=mapFolder;
            var mixedFiles=WorkspaceLayout.Add(mixed,PanelKind.Files,null,DockZone.Right);mixedFiles.Folder=e;
            second.Settings.Workspaces.Add(mixed);second.Form.View.SaveSettings();
            await ExerciseSecondaryRequest(["--open-folder",e]);
            // Requesting e switches the second window to the inactive mixed workspace and lists e
            // there.
            await WaitAsync(() => second.Form.View.ActiveTab.Id==mixed.Id&&mixedFiles.Folder==e&&second.Form.View.GetVisibleFolder(e) is {Error:null},"inactive mixed workspace opens Files without its map");
            // Neither the map configuration nor any scan counter may change from folder routing
            // alone.
            Expect(Session.Disks.OpenCount==0&&scansStarted==0&&mixed.MapPanel.Folder==mapFolder,"all folder launches leave recursive scans and map configuration untouched");
            await WaitAsync(() => second.Form.Interface.CanStartExistingMap,"unopened map offers explicit Start");
            second.Form.ExerciseScreenshot(Path.Combine(runtime,"folder-activation-no-scan.png"));
            // Existing explicit controls must remain the only source of recursion.
            await second.Form.ClickForExercise(second.Form.Interface.ControlPoint("map.start-existing"));
            // Only this explicit Start raises the open map count to 1 and sets the status root to
            // the map folder.
            await WaitAsync(() => Session.Disks.OpenCount==1&&second.Form.View.Status.Root==mapFolder,"explicit Start scans the saved map");
            var liveRoot=second.Form.View.Status.Root;
            // Repeating the request for e while the map is live must neither restart nor replace
            // it.
            await ExerciseSecondaryRequest(["--open-folder",e]);
            await WaitAsync(() => folderActivations.Count==0,"live map exact request drained");
            Expect(Session.Disks.OpenCount==1&&second.Form.View.Status.Root==liveRoot,"exact Files focus preserves an already active map");
            // Missing addresses are retained, reported and retried only by the user.
            await ExerciseSecondaryRequest(["--open-folder",missing]);
            // The Files panel keeps the missing path as its folder, and its listing reports an
            // error.
            await WaitAsync(() => mixedFiles.Folder==missing&&second.Form.View.GetVisibleFolder(missing) is {Error:not null},"missing address retained");
            // absent is the same panel, looked up through the workspace's own panel list by id.
            var absent=mixed.Panels.Single(p => p.Id==mixedFiles.Id);
            await WaitAsync(() => second.Form.Interface.DescribePane(mixedFiles.Id).RetryVisible,"unavailable folder offers Retry");
            Expect(absent.Folder==missing&&Session.Disks.OpenCount==1,"unavailable folder neither falls back nor starts another scan");
            // The folder is created only now, so the Retry click below is what makes the listing
            // succeed.
            Directory.CreateDirectory(missing);File.WriteAllText(Path.Combine(missing,"back.txt"),"owned retry fixture");
            await second.Form.ClickForExercise(second.Form.Interface.ControlPoint("files.retry."+absent.Id));
            await WaitAsync(() => second.Form.Interface.FilesFolder(mixedFiles.Id)==missing&&second.Form.View.GetVisibleFolder(missing) is {Error:null},"Retry recovers newly available folder");
            // Integration tabs continue to the existing tab limit. The shared 12-entry
            // launcher is saved-workspace storage only and must not consume tab capacity.
            while(WorkspaceLayout.AllowsMore(mixed))WorkspaceLayout.OpenFolderTab(mixed,mixedFiles.Id,e);
            // The launcher is padded to twelve Blank entries named "capacity fixture". Those
            // entries are removed again after the capacity refusal check.
            while(Settings.Workspaces.Count<12)
            {
                var filler=WorkspaceLayout.CreateTab("Blank");filler.Name="capacity fixture";Settings.Workspaces.Add(filler);
            }
            // Serialize the complete launcher before an ordinary transient tab.
            var catalogueBefore=System.Text.Json.JsonSerializer.Serialize(Settings.Workspaces);
            Expect(CanAddWorkspace(),"twelve saved launcher entries do not consume open workspace capacity");
            // The transient tab must be listed among the window record's copies while the launcher
            // serializes unchanged.
            var transient=second.Form.Interface.NewTab("Blank",false,false);CaptureView(second.Form.View);
            Expect(second.Record.Copies.Contains(transient.Id)&&System.Text.Json.JsonSerializer.Serialize(Settings.Workspaces)==catalogueBefore,"new tab is an independent session instance and preserves the full launcher");
            // A full launcher cannot gain an explicit saved entry.
            Expect(!SaveWorkspaceToLauncher(second.Record.Id,transient.Id)&&second.Settings.Workspaces.Contains(transient),"explicit save at launcher capacity keeps the open tab usable");
            // The reload checks that the second window's record persists even though the tab could
            // not be saved to the full launcher.
            Session.FlushSettings();var afterLimit=UserSettings.Load(runtime);
            Expect(afterLimit.Windows.Any(w => w.Id==second.Record.Id),"unsaved launcher entry still survives session settings reload");
            // CaptureView after closing records the view state before capacity is checked again.
            second.Form.Interface.CloseTab(transient);CaptureView(second.Form.View);
            Expect(CanAddWorkspace(),"closing a transient tab releases open capacity without deleting saved layouts");
            // A new window is session state; the full catalogue is already present.
            OpenFreshFiles();
            var freshAtCapacity=windows.Last();
            // Single throws unless the new Files tab has exactly one panel.
            await WaitAsync(() => freshAtCapacity.Form.View.ActiveTab.Template=="Files"&&freshAtCapacity.Form.View.GetVisibleFolder(freshAtCapacity.Form.View.ActiveTab.Panels.Single().Folder) is not null,"fresh Files with full launcher");
            // Three windows are expected here: the first, the second and the fresh one.
            Expect(windows.Count==3&&System.Text.Json.JsonSerializer.Serialize(Settings.Workspaces)==catalogueBefore,"fresh Files window opens with twelve saved entries without growing launcher");
            freshAtCapacity.Form.Close();
            second.Form.BringForward(false);
            await WaitAsync(() => second.Form.View.ActiveTab.Template=="Files"&&second.Form.View.GetVisibleFolder(second.Form.View.ActiveTab.Panels.Single().Folder) is not null,"full Files pane focused");
            // This folder is never created. After the fresh window closed, the request must open a
            // solo Files window, bringing the count back to three.
            await ExerciseSecondaryRequest(["--open-folder",Path.Combine(fixture,"Full launcher escape")]);
            await WaitAsync(() => windows.Count==3&&folderActivations.Count==0,"folder activation opens solo Files with full launcher");
            Expect(System.Text.Json.JsonSerializer.Serialize(Settings.Workspaces)==catalogueBefore,"external folder opening does not save another launcher entry");
            windows.Last().Form.Close();
            second.Form.BringForward(false);
            await WaitAsync(() => second.Form.View.ActiveTab.Template=="Files"&&second.Form.View.GetVisibleFolder(second.Form.View.ActiveTab.Panels.Single().Folder) is not null,"full Files pane refocused");
            // The blank tab count fills the remaining budget of twelve after the open windows' and
            // deferred records' workspaces; for example, 9 open and 2 deferred give 1 blank tab.
            var openWithoutCapacity=12-windows.Sum(w => w.Record.Workspaces.Count)-deferredWindows.Sum(w => w.Workspaces.Count);
            var capacityWindow=new WorkspaceWindowRecord{Workspaces=Enumerable.Range(0,openWithoutCapacity).Select(_ => WorkspaceLayout.CreateTab("Blank")).ToList()};
            deferredWindows.Add(capacityWindow);Expect(!CanAddWorkspace(),"actual open plus restorable workspace budget remains enforced");
            // The mixed workspace is serialized so the refused request can be shown to leave every
            // tab untouched.
            var full=System.Text.Json.JsonSerializer.Serialize(mixed);
            await ExerciseSecondaryRequest(["--open-folder",Path.Combine(fixture,"At capacity")]);
            // The refusal is detected through the failure hook message that names a new Files
            // workspace.
            await WaitAsync(() => failures.Any(f => f.Contains("new Files workspace")),"capacity refusal reported");
            Expect(System.Text.Json.JsonSerializer.Serialize(mixed)==full&&windows.Count==2,"full budgets preserve every tab and request explicit Explorer escape");
            // Removing the capacity record and the fillers restores room, so the launcher save
            // checks below can succeed.
            deferredWindows.Remove(capacityWindow);
            Settings.Workspaces.RemoveAll(t => t.Name=="capacity fixture");
            Expect(SaveWorkspaceToLauncher(first.Record.Id,first.Settings.Workspaces[0].Id),"explicit save adds a reusable launcher workspace when space is available");
            var afterAdd=Settings.Workspaces.Count;
            // A second save of the same workspace must return true and leave the launcher count
            // unchanged.
            Expect(SaveWorkspaceToLauncher(first.Record.Id,first.Settings.Workspaces[0].Id)&&Settings.Workspaces.Count==afterAdd,"saving an already saved workspace updates it without duplicating its identity");
            // sourceId is the launcher entry that the first window's workspace was saved to. Its
            // JSON is kept to show that later edits leave it unchanged.
            var sourceId=first.Record.SourceOf(first.Settings.Workspaces[0]);
            var originalSaved=System.Text.Json.JsonSerializer.Serialize(Settings.Workspaces.Single(t => t.Id==sourceId));
            // Opening the saved workspace creates a separate copy. Renaming only that
            // copy must never mutate its saved source.
            OpenWorkspace(sourceId);var savedCopyWindow=windows.Last();
            // The wait matches the Files-template readiness check used for the second window.
            await WaitAsync(() => savedCopyWindow.Form.View.ActiveTab is {Template:"Files"} torn && torn.Panels.Count(p => p.Kind==PanelKind.Files)==1 && !savedCopyWindow.Form.Interface.AreRaceDucksSettling(),"independent copy ready for explicit save");
            var independent=savedCopyWindow.Settings.Workspaces[0];
            // Only the opened copy is renamed before Save as new runs on it.
            RenameWorkspace(savedCopyWindow.Record.Id,independent.Id,"Explicit independent copy");
            ExecuteWorkspaceCommand(WorkspaceCommand.SaveAsNew,savedCopyWindow.Record.Id,independent.Id);
            var newSource=savedCopyWindow.Record.SourceOf(independent);
            // The new source must differ from both the original entry and the copy's id. The
            // original entry's JSON must be unchanged, and the renamed copy must appear in the
            // launcher and remain a listed copy.
            Expect(newSource!=sourceId&&newSource!=independent.Id&&System.Text.Json.JsonSerializer.Serialize(Settings.Workspaces.Single(t => t.Id==newSource))==originalSaved&&Settings.Workspaces.Any(t => t.Id==independent.Id&&t.Name=="Explicit independent copy")&&savedCopyWindow.Record.Copies.Contains(independent.Id),"Save as new keeps the original source and links the copy to its new entry");
            RemoveSavedWorkspace(newSource);
            // After its source is removed, the copy's window stays open and SourceOf returns an
            // empty string.
            Expect(windows.Contains(savedCopyWindow)&&savedCopyWindow.Record.SourceOf(independent)=="","removal leaves the window open as a detached copy");
            // savedCount is taken after the copy window closes and is the launcher size that later
            // reopenings must keep.
            savedCopyWindow.Form.Close();var savedCount=Settings.Workspaces.Count;
            foreach(var closing in windows.ToArray())closing.Form.Close();
            // With every window closed, the host stays resident, and every disk root in the
            // snapshot must report zero references.
            await WaitAsync(() => windows.Count==0&&Session.Disks.Snapshot().All(root => root.Refs==0),"closing windows leaves resident host and releases maps");
            var beforeTray=scansStarted;await ExerciseSecondaryRequest(["--open-folder",a]);
            await WaitAsync(() => windows.Count==1&&folderActivations.Count==0,"tray-only activation creates solo Files");
            // The tray-only launch must keep both deferred records, start no scan and hold no map
            // reference.
            Expect(windows[0].Record.Workspaces.Single().Panels.Any(p => p.Kind==PanelKind.Files&&p.FilesLocation.Kind==FilesLocationKind.ThisPC&&p.Folder==a)&&deferredWindows.Count==2&&scansStarted==beforeTray&&Session.Disks.Snapshot().All(root => root.Refs==0),"tray-only open retains saved windows and starts no map");
            // The first Files entry is a fresh copy, not a rename/write of the
            // independently saved Files workspace that the prior launch had restored.
            var tornTab=windows[0].Record.Workspaces.Single();
            // The reopened tab has its own id, records sourceId as its source, and is listed among
            // the record's copies, while the launcher count stays the same.
            Expect(Settings.Workspaces.Count==savedCount&&tornTab.Id!=sourceId&&windows[0].Record.SourceOf(tornTab)==sourceId&&windows[0].Record.Copies.Contains(tornTab.Id),"tray-only opening uses a copy of the saved Files workspace");
            // Each round closes all windows and requests a newly created folder. The same tornTab
            // object must gain that folder while still keeping folder a.
            for(var repeat=0;repeat<3;repeat++)
            {
                foreach(var closing in windows.ToArray())closing.Form.Close();
                var next=Path.Combine(fixture,"Repeated "+repeat);Directory.CreateDirectory(next);
                await ExerciseSecondaryRequest(["--open-folder",next]);
                // The wait reads tornTab directly, so it passes only if the reopened window reuses
                // that same workspace object.
                await WaitAsync(() => windows.Count==1&&tornTab.Panels.Any(p => p.Kind==PanelKind.Files&&p.FilesLocation.Kind==FilesLocationKind.ThisPC&&p.Folder==next),"repeated closed Files workspace reuse");
                Expect(Settings.Workspaces.Count==savedCount&&windows[0].Record.Workspaces.Single().Panels.Any(p => p.Kind==PanelKind.Files&&p.FilesLocation.Kind==FilesLocationKind.ThisPC&&p.Folder==a),"repeat "+repeat+" keeps the catalogue count and prior folder tabs");
            }
            windows[0].Form.ExerciseScreenshot(Path.Combine(runtime,"folder-activation-files.png"));
            // Every remaining window must report zero UI recovery errors.
            Expect(windows.All(w => w.Form.UiErrorCount==0),"native Files routing produces no UI recovery errors");
        }
        catch(Exception ex){passed=false;checks.Add(new{step="exercise completion",passed=false,error=ex.ToString()});}
        finally
        {
            // The exit code is 0 only if no expectation failed and nothing threw. The indented
            // JSON records every check, the fixture path and the UTC time.
            ExerciseExitCode=passed?0:1;File.WriteAllText(Path.Combine(runtime,"folder-integration-result.json"),System.Text.Json.JsonSerializer.Serialize(new{passed,checks,fixture,generatedUtc=DateTime.UtcNow},new JsonSerializerOptions{WriteIndented=true}));
            // The host exits whether the exercise passed or failed, after the result file has been
            // written.
            await ExitAsync(false,false,true);
        }
    }
}
