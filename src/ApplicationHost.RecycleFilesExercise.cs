/*
 * Drives a scripted end-to-end check of the Recycle Bin features across two windows, then puts the
 * workspace back as it was. It writes three fixture files whose names share a random prefix,
 * builds a nested favourite group holding This PC and Bin places, and opens the Bin from those
 * favourites. It then recycles, restores, undoes, zooms, permanently deletes, filters, navigates,
 * closes, reopens and persists the Bin views, recording each result in the shared checks list. The
 * finally block recovers any fixture entries still in the Bin by that prefix, removes added panels
 * and the favourite group, and restores window bounds and folders.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Diagnostics.Tracing;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace BrariVo;

internal sealed partial class ApplicationHost:System.Windows.Forms.ApplicationContext
{
    /// <summary>
    /// Uses the first two windows whose active tab shows a files pane, one as owner and one as the
    /// independent second window; fewer than two such windows makes the index into windowEntries
    /// throw before any fixture is written.
    /// </summary>
    private async System.Threading.Tasks.Task ExerciseRecycleFilesAsync(System.Collections.Generic.List<object> checks,string fixture)
    {
        var windowEntries=windows.Where(w=>WorkspaceLayout.VisibleFiles(w.Form.View.ActiveTab).Length>0).Take(2).ToArray();
        var owner=windowEntries[0];
        var other=windowEntries[1];
        var form=owner.Form;var ui=form.Interface;var tab=form.View.ActiveTab;
        var panel=WorkspaceLayout.VisibleFiles(tab)[0];
        var otherPanel=WorkspaceLayout.VisibleFiles(other.Form.View.ActiveTab)[0];
        // These original folders, panel ids, bounds and tree visibility are what the finally block
        // restores, whatever point the run reached.
        var originalFolder=panel.FilesLocation;
        var originalOtherFolder=otherPanel.FilesLocation;
        var leaf=WorkspaceLayout.LeafOf(tab.Layout,panel.Id);
        // Any panel id outside this ordinal set was created by this run; the set is how the
        // middle-click Bin tab is found and how extra panels are removed during cleanup.
        var originalPanels=tab.Panels.Select(p=>p.Id).ToHashSet(StringComparer.Ordinal);
        var originalBounds=form.Bounds;var originalOtherBounds=other.Form.Bounds;
        var originalTree=leaf.FilesTreeVisible;
        // Eight hex characters of a fresh Guid make fixture names unique per run, and cleanup only
        // touches Bin entries whose file name starts with this exact prefix.
        var prefix="brarivo-bin-native-%s-"+Guid.NewGuid().ToString("N")[..8];
        var left=System.IO.Path.Combine(fixture,"Left");var right=System.IO.Path.Combine(fixture,"Right");
        var alpha=System.IO.Path.Combine(left,prefix+"-alpha.txt");
        var beta=System.IO.Path.Combine(left,prefix+"-beta.txt");
        var gamma=System.IO.Path.Combine(left,prefix+"-gamma.txt");
        System.IO.Directory.CreateDirectory(left);System.IO.Directory.CreateDirectory(right);
        System.IO.File.WriteAllText(alpha,"owned Recycle Bin native fixture alpha");
        System.IO.File.WriteAllText(beta,"owned Recycle Bin native fixture beta");
        System.IO.File.WriteAllText(gamma,"owned Recycle Bin permanent-delete confirmation fixture");
        // group stays null until the favourite group exists, so cleanup deletes favourites only
        // when one was made; keepFixture is set by the catch block so a cleanup error does not
        // replace the original exception.
        string group=null;bool keepFixture=false;
        // permanentPrompt is refreshed after every permanent-delete attempt, even a failed one, so
        // the finally block can dismiss a prompt left open.
        var permanentPrompt=IntPtr.Zero;var inputTrace=new System.Collections.Generic.List<object>();
        // Logs every key press in either window, tagged by sender as owner or other window; the
        // log is attached to the failure record to show which window received input.
        KeyPressEventHandler keyTrace=(sender,e)=>inputTrace.Add(new{
            Window=sender==form?owner.Record.Id:other.Record.Id,
            e.KeyChar,
            KeyCode=(int)e.KeyChar,
            Now=DateTime.UtcNow,
            Handle=sender is Form item&&item.IsHandleCreated?item.Handle.ToString():null});
        // Both handlers are detached first thing in the finally block.
        form.KeyPress+=keyTrace;other.Form.KeyPress+=keyTrace;
        // run owns the checks list and Bin queries, while recycle bundles the pane, leaf and
        // fixture paths its row-click and delete helpers need.
        var run=new RecycleFilesRun{host=this,fixture=fixture,checks=checks};
        var recycle=new RecycleFilesState{run=run,ui=ui,form=form,tab=tab,panel=panel,otherPanel=otherPanel,leaf=leaf,originalPanels=originalPanels,prefix=prefix,alpha=alpha,beta=beta,gamma=gamma,inputTrace=inputTrace};
        void Checks(bool value,string text)=>run.Check(value,text);
        // These static wrappers capture nothing; the non-static ones close over run, recycle or
        // the prompt handle.
        static Task WaitUntil(Func<bool> ready,string label,int milliseconds)=>WaitForRecycleAsync(ready,label,milliseconds);
        static Task Click(MainForm at,string control,MouseButtons button)=>ClickControlAsync(at,control,button);
        static Task PressControlMouse(MainForm at,PanelState pane,string parent,string entry,bool middle)=>ClickFavouriteRowAsync(at,pane,parent,entry,middle);
        void Trace(string step)=>recycle.Trace(step);
        // Throws when the Bin has no entry for the path, which sends the run into the catch block
        // with a screenshot.
        RecycleEntry FindRecycled(string path)=>run.NewestRecycled(path)??throw new InvalidOperationException("The Bin shows no entry recycled from "+path);
        bool IsPromptOpen(IntPtr window)=>run.IsOwnedDialog(window);
        bool PromptReplyPending(IntPtr prompt,bool yes)=>run.AnswerPrompt(prompt,yes);
        Task SelectRecycled(PanelState at,RecycleItemId id)=>recycle.ClickOwnedRecycleRow(at,id);
        // Runs the permanent-delete dialog and answers it Yes or No; the finally copies the prompt
        // handle out even when the call throws.
        async Task ConfirmPermanentDelete(PanelState at,RecycleItemId id,bool yes)
        {
            try{await recycle.DeletePermanently(at,id,yes);}
            finally{permanentPrompt=recycle.permanentPrompt;}
        }
        // A new favourite group, made where the user makes one and waited for in the other window.
        async Task<string> FavouriteGroup(string parent,string name)
        {
            // The group is created in the owner window, and the wait passes only once the other
            // window's own settings can find the same id.
            var id=ui.CreateFavouriteGroupForExercise(parent,name);
            await WaitUntil(()=>other.Settings.Favourites.Find(id)!=null,"favourite group "+name+" reaches the other window",30000);
            return id;
        }
        // A system place filed into a favourite group, shared with the other window.
        async Task SystemPlaceToFolder(SystemPlaceKind place,string group)
        {
            // AddPlace returns null when no slot is left, which is turned into an exception.
            var id=form.View.Settings.Favourites.AddPlace(group,place)??throw new InvalidOperationException("Favourites are full.");
            // Bumping the revision, capturing the view and saving settings is what publishes the
            // change; the wait then needs both this host's settings and the other window's to find
            // it.
            form.View.Settings.Favourites.Revision++;CaptureView(form.View);Session.SaveSettings();
            await WaitUntil(()=>Settings.Favourites.Find(id)!=null&&other.Settings.Favourites.Find(id)!=null,FavouriteLibrary.PlaceName(place)+" is filed in the group",30000);
        }
        // The Bin pane's own name filter, as typed into it.
        async Task SetRecycleFilter(MainForm at,PanelState pane,string filter)
        {
            // Sets the filter on the pane state directly, then waits until the rendered pane state
            // text reports it.
            pane.RecycleFilter=filter;
            await WaitUntil(()=>at.Interface.FilesStateForExercise(pane.Id).Contains("Filter: "+filter),"the Bin filter shows "+filter,30000);
        }
        try
        {
            // Fixed sizes keep the named controls on screen for the clicks; the window is narrowed
            // later to test Places and restored afterwards.
            form.Size=new System.Drawing.Size(1500,950);other.Form.Size=new System.Drawing.Size(1400,900);
            leaf.FilesTreeVisible=true;ui.FocusFiles(panel.Id);
            group=await FavouriteGroup("root","Recovery exercise %s");
            var nested=await FavouriteGroup(group,"System places");
            Checks(other.Settings.Favourites.Find(nested)?.Parent==group,"nested group changes reach the independent window");
            await SystemPlaceToFolder(SystemPlaceKind.ThisPC,nested);
            await SystemPlaceToFolder(SystemPlaceKind.RecycleBin,nested);
            // Single throws unless exactly one entry of each kind sits in the nested group.
            var thisPC=Settings.Favourites.Children(nested).Single(e=>e.Place==SystemPlaceKind.ThisPC).Id;
            var binTag=Settings.Favourites.Children(nested).Single(e=>e.Place==SystemPlaceKind.RecycleBin).Id;
            // A typed system place must carry an empty path, so it cannot be mistaken for a
            // folder.
            Checks(Settings.Favourites.Children(nested).Length is 2&&Settings.Favourites.Find(thisPC)?.Path is""&&Settings.Favourites.Find(binTag)?.Path is"","This PC and Bin favourites have typed targets, not file paths");
            // A middle click (true) must open a new tab in the same leaf; the new panel is the
            // only id missing from originalPanels, and it is closed straight away by its close
            // control.
            await PressControlMouse(form,panel,nested,binTag,true);
            await WaitUntil(()=>tab.Panels.Any(p=>!originalPanels.Contains(p.Id)),"middle click creates a Bin tab",30000);
            var openedTab=tab.Panels.Single(p=>!originalPanels.Contains(p.Id));
            Checks(WorkspaceLayout.LeafOf(tab.Layout,openedTab.Id)==leaf&&panel.FavouriteGroupId==nested,"middle click preserves its source and opens in the same pane");
            await Click(form,"files.tab.close."+openedTab.Id,MouseButtons.Left);
            // An ordinary click in the second window navigates otherPanel in place; before any
            // filter is set, its state reports "Filter: empty".
            await PressControlMouse(other.Form,otherPanel,nested,binTag,false);
            await WaitUntil(()=>{var item=other.Form.Interface.FilesStateForExercise(otherPanel.Id);return item.Contains("Bin")&&item.Contains("Filter: empty");},"second window opens the shared Bin favourite",30000);
            await SetRecycleFilter(other.Form,otherPanel,string.Concat(prefix,"*"));
            // Points the owner pane at the Left fixture folder with the prefix filter, and the
            // refresh makes alpha's row exist before it is clicked.
            ui.NavigateFilesForExercise(panel.Id,left);ui.SetFilesFilter(panel.Id,string.Concat(prefix,"*"),false);ui.FocusFiles(panel.Id);
            Session.Browser.Refresh(left);
            await Click(form,"files.row."+panel.Id+"."+alpha,MouseButtons.Left);
            // Delete only opens the recycle confirmation, and clicking confirm starts the job; the
            // wait then proves the file left disk.
            await form.PressFilesForExercise(Keys.Delete);
            await Click(form,"action.recycle.confirm",MouseButtons.Left);
            await WaitUntil(()=>!System.IO.File.Exists(alpha),"owned alpha is recycled through the confirmed UI job",30000);
            // Opening the Bin favourite in the same pane, the wait expects the Bin view to show
            // the prefix filter already in place.
            await PressControlMouse(form,panel,nested,binTag,false);
            await WaitUntil(()=>{var item=form.Interface.FilesStateForExercise(panel.Id);return item.Contains("Bin")&&item.Contains("Filter: "+prefix+"*");},"Bin source observes confirmed recycling",30000);
            await SetRecycleFilter(form,panel,string.Concat(prefix,"*"));
            // Takes the newest Bin entry recycled from alpha's path, so an older entry with that
            // name is never chosen.
            var recycledAlpha=FindRecycled(alpha);
            await SelectRecycled(panel,recycledAlpha.Id);
            Checks(panel.RecycleFilter==string.Concat(prefix,"*"),"the filter stays unchanged before adding Details");
            var panelCount=tab.Panels.Count;
            var explicitAnchor=WorkspaceLayout.VisibleFiles(tab,panel.Id).First();
            // Details is docked below the first visible files panel of the tab; the layout is
            // saved and the restore control refreshed before checks read it.
            var detailsResult=WorkspaceLayout.TryAdd(tab,PanelKind.Details,explicitAnchor.Id,DockZone.Bottom);
            ui.SaveRecycleExerciseLayout();
            await form.RefreshSavedSearchControls(new[]{"recycle.restore."+panel.Id});
            Trace("after adding standalone Details");
            // The recycled selection is held by Bin item id while the ordinary command-path list
            // stays empty.
            Checks(ui.RecycleSelectedForExercise(panel.Id).SequenceEqual(new[]{recycledAlpha.Id.Value})&&ui.FilesCommandPaths(panel.Id).Length==0,"recycled selection stays separate from ordinary file paths");
            Checks(detailsResult!=null&&tab.Panels.Count==panelCount+1,"Details is explicitly added as a standalone panel");
            var selectionPanelCount=tab.Panels.Count;
            // Selecting again must not grow the panel count captured just before.
            await SelectRecycled(panel,recycledAlpha.Id);
            Checks(tab.Panels.Count==selectionPanelCount,"selecting a recycled item never adds another Details panel");
            // Details is removed and the layout saved again before Restore, so a later refresh
            // cannot refer to it.
            WorkspaceLayout.Remove(tab,detailsResult.Id);detailsResult=null;
            ui.SaveRecycleExerciseLayout();
            await Click(form,"recycle.restore."+panel.Id,MouseButtons.Left);
            await WaitUntil(()=>System.IO.File.Exists(alpha),"Restore returns the exact selected alpha version",30000);
            Checks(System.IO.File.ReadAllText(alpha)is"owned Recycle Bin native fixture alpha","restored alpha retains its owned content");
            await WaitUntil(()=>!ui.RecycleRowsForExercise(panel.Id).Any(i=>i.Id==recycledAlpha.Id),"restored row disappears from the prepared selection",30000);
            // Once the restored row leaves the Bin, selection must be empty too.
            Checks(ui.RecycleSelectedForExercise(panel.Id).Length==0,"refresh clears selection and Details when the item leaves the Bin");

            // Recycling through the shell directly skips the job queue, so the Bin can learn of it
            // only from a shell notification, which the pane reports as a stale filter.
            var externallyRecycled=ShellActions.Recycle(form.Handle,new[]{beta});
            Checks(externallyRecycled&&!System.IO.File.Exists(beta),"owned beta is recycled outside the shared job queue");
            await WaitUntil(()=>ui.FilesStateForExercise(panel.Id).Contains("filter is stale"),"Shell notification observes external recycling",30000);
            var recycledBeta=FindRecycled(beta);
            await SelectRecycled(panel,recycledBeta.Id);
            // Restore-to sends beta to the Right folder under its own file name, credited to the
            // other window.
            var restoreTo=Jobs.EnqueueRestore(new[]{recycledBeta},right,other.Record.Id);
            await WaitUntil(()=>System.IO.File.Exists(System.IO.Path.Combine(right,System.IO.Path.GetFileName(beta)))&&!System.IO.File.Exists(beta),"Restore to finishes",30000);
            var restoredBeta=System.IO.Path.Combine(right,System.IO.Path.GetFileName(beta));
            Checks(restoreTo.Succeeded&&System.IO.File.Exists(restoredBeta)&&!System.IO.File.Exists(beta),"Restore to uses a chosen physical destination");
            // The history job runs for the other window, whose latest action is the Restore to, so
            // it must recycle only the restored copy in Right.
            var undoRestore=Jobs.EnqueueHistory(false,other.Record.Id,null);
            await WaitUntil(()=>!System.IO.File.Exists(restoredBeta),"Undo of Restore to recycles only its actual output",30000);
            Checks(undoRestore.Succeeded&&System.IO.File.Exists(alpha),"Undo of restored beta leaves alpha intact");
            // That undo recycles the file from Right, so the new Bin entry's original path is
            // restoredBeta, not beta.
            await WaitUntil(()=>ui.RecycleRowsForExercise(panel.Id).Any(i=>i.OriginalPath==restoredBeta),"Bin observes the Undo recycle receipt",30000);
            var betaAgain=FindRecycled(restoredBeta);
            await SelectRecycled(panel,betaAgain.Id);
            await form.RefreshSavedSearchControls(new[]{"recycle.row."+panel.Id+"."+betaAgain.Id.Value});
            // A positive wheel delta over the row must move ItemViewStep off 0; the row is
            // reselected before the negative delta that must return it to 0.
            await form.WheelForPolishExercise(ui.ControlPoint("recycle.row."+panel.Id+"."+betaAgain.Id.Value),120);
            await WaitUntil(()=>panel.ItemViewStep!=0,"Ctrl+wheel changes List directly to 128px tiles",30000);
            Checks(ui.RecycleRowsForExercise(panel.Id).Any(i=>i.Id==betaAgain.Id),"zoom keeps the same prepared recycled item identity");
            await SelectRecycled(panel,betaAgain.Id);
            await form.WheelForPolishExercise(ui.ControlPoint("recycle.row."+panel.Id+"."+betaAgain.Id.Value),-120);
            await WaitUntil(()=>panel.ItemViewStep==0,"Ctrl+wheel returns to List",30000);

            // gamma goes through the shared job queue, unlike beta, so permanent deletion is
            // tested on a queue-recycled entry.
            var recycleGamma=Jobs.Enqueue(FileJobs.Kind.Recycle,new[]{gamma},null,owner.Record.Id);
            await WaitUntil(()=>!System.IO.File.Exists(gamma),"owned gamma enters the Bin",30000);
            Checks(recycleGamma.Succeeded,"permanent-delete fixture was recycled through the shared job path");
            var recycledGamma=FindRecycled(gamma);
            // Answering No must leave both gamma and beta in the Bin; Yes must then remove only
            // gamma, with beta's entry and restored alpha untouched.
            await ConfirmPermanentDelete(panel,recycledGamma.Id,false);
            Checks(RecycleBin.ReadItem(recycledGamma.Id)!=null&&RecycleBin.ReadItem(betaAgain.Id)!=null,"No cancels permanent deletion and preserves both owned recycled entries");
            await ConfirmPermanentDelete(panel,recycledGamma.Id,true);
            await WaitUntil(()=>!ui.RecycleRowsForExercise(panel.Id).Any(i=>i.Id==recycledGamma.Id),"permanently deleted gamma leaves the displayed Bin",30000);
            Checks(RecycleBin.ReadItem(recycledGamma.Id)==null&&RecycleBin.ReadItem(betaAgain.Id)!=null&&System.IO.File.Exists(alpha),"Yes permanently deletes only the captured owned gamma while beta and alpha survive");

            // A filter matching nothing leaves the pane with no rows, so Escape and then Ctrl+A
            // have nothing visible to select.
            await SetRecycleFilter(form,panel,"no-bin-match-"+prefix);
            await WaitUntil(()=>!ui.RecycleRowsForExercise(panel.Id).Any(),"filter yields no owned rows",30000);
            ui.FocusFiles(panel.Id);await form.PressFilesForExercise(Keys.Escape);await form.PressFilesForExercise(Keys.Control|Keys.A);
            // Ctrl+A over an empty filtered Bin must select neither recycled items nor ordinary
            // file paths.
            Checks(ui.RecycleSelectedForExercise(panel.Id).Length==0&&ui.FilesCommandPaths(panel.Id).Length==0,"filtered-empty Ctrl+A cannot target hidden or ordinary files");
            await SetRecycleFilter(form,panel,prefix+"*");
            await SelectRecycled(panel,betaAgain.Id);
            // Alt+Left must return to the favourite group the Bin was opened from, and Alt+Right
            // back to the Bin.
            await form.PressFilesForExercise(Keys.Alt|Keys.Left);
            await WaitUntil(()=>panel.FavouriteGroupId==nested,"Back restores the containing favourite group",30000);
            await form.PressFilesForExercise(Keys.Alt|Keys.Right);
            await WaitUntil(()=>ui.FilesStateForExercise(panel.Id).Contains("Bin"),"Forward restores Bin location",30000);
            await SelectRecycled(panel,betaAgain.Id);
            var closingId=panel.Id;
            await Click(form,"files.tab.close."+closingId,MouseButtons.Left);
            await WaitUntil(()=>tab.Panels.All(p=>p.Id!=closingId),"Bin folder tab closes",30000);
            // After closing, the leaf's active panel is whatever took its place; Ctrl+Shift+T must
            // bring back a different panel.
            var placeholder=tab.Panel(leaf.ActivePanel);
            ui.FocusFiles(placeholder.Id);
            await form.PressFilesForExercise(Keys.Control|Keys.Shift|Keys.T);
            await WaitUntil(()=>tab.Panel(leaf.ActivePanel) is{} reopened&&reopened.Id!=placeholder.Id,"closed Bin tab reopens",30000);
            // panel is reassigned to the reopened tab, so every later step and the finally block
            // use the reopened panel's id.
            panel=tab.Panel(leaf.ActivePanel);
            Checks(panel.RecycleFilter==prefix+"*"&&panel.ItemViewStep==0,"reopened Bin retains its private filter and zoom");
            // Hiding the tree and shrinking to 420 by 370 checks that the folder menu still
            // reaches Places; Back must then return to the Bin, not stay at This PC.
            leaf.FilesTreeVisible=false;form.Size=new System.Drawing.Size(420,370);
            await form.RefreshSavedSearchControls(new[]{"files.folder."+panel.Id});
            await Click(form,"files.folder."+panel.Id,MouseButtons.Left);
            await Click(form,"files.place.menu.ThisPC."+panel.Id,MouseButtons.Left);
            await WaitUntil(()=>ui.FilesStateForExercise(panel.Id).Contains("This PC"),"Places remains usable with a hidden tree and narrow window",30000);
            await form.PressFilesForExercise(Keys.Alt|Keys.Left);
            await WaitUntil(()=>ui.FilesStateForExercise(panel.Id).Contains("Bin"),"Back returns from This PC without conflating root identities",30000);
            form.Size=new System.Drawing.Size(1500,950);
            await form.RefreshSavedSearchControls(new[]{"recycle.filter."+panel.Id});
            // Settings are captured from both windows, saved, flushed and reloaded from disk, so
            // the checks read what a restart would load.
            CaptureView(form.View);CaptureView(other.Form.View);Session.SaveSettings();Session.FlushSettings();
            var restartSettings=UserSettings.Load(runtime);
            var restartPanels=restartSettings.Windows.SelectMany(w=>w.Workspaces).SelectMany(t=>t.Panels).ToArray();
            // Both Bin tabs must keep the prefix filter, and both nested favourites must keep
            // their place kinds.
            Checks(restartSettings.Version is 30&&restartPanels.Any(p=>p.Id==panel.Id&&p.RecycleFilter==prefix+"*")&&restartPanels.Any(p=>p.Id==otherPanel.Id&&p.RecycleFilter==prefix+"*"),"restart snapshots retain both independent Bin tabs");
            Checks(restartSettings.Favourites.Find(binTag)is{Place:SystemPlaceKind.RecycleBin}&&restartSettings.Favourites.Find(thisPC)is{Place:SystemPlaceKind.ThisPC},"restart retains typed nested system-place favourites");
            await SelectRecycled(panel,betaAgain.Id);
            // The screenshot is written asynchronously, so the run waits until the file exists.
            var screenshot=System.IO.Path.Combine(runtime,"recycle-files.png");form.ExerciseScreenshot(screenshot);
            await WaitUntil(()=>System.IO.File.Exists(screenshot),"proof screenshot completes",30000);
            Checks(form.UiErrorCount==0&&other.Form.UiErrorCount==0,"complete recovery workflow has no UI errors");
            // Runs only when the host arguments include this flag.
            if(System.Linq.Enumerable.Contains(arguments, "--recycle-search-benchmark"))
            {
                var benchmarkStarted=DateTime.UtcNow;var stopwatch=Stopwatch.StartNew();
                var renderedBefore=form.ExerciseFrames;
                // The benchmark runs off the UI thread so the forms keep drawing; the frame
                // counter taken before it must have grown by the end.
                await Task.Run(RunSearchBenchmark);
                stopwatch.Stop();
                using var benchmark=JsonDocument.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(runtime,"saved-search-benchmark.json")));
                var passed=benchmark.RootElement.GetProperty("Passed").GetBoolean();
                checks.Add(new{Name="Recycle Files: Search benchmark while two Bin views are active",Passed=passed,Started=benchmarkStarted,Finished=DateTime.UtcNow,Elapsed=stopwatch.Elapsed.TotalSeconds,RenderedFrames=form.ExerciseFrames-renderedBefore,Revision=Session.Recycling.Snapshot.Revision,Entries=benchmark.RootElement.GetProperty("Entries").GetInt64(),Details=System.IO.Path.Combine(runtime,"saved-search-benchmark.json")});
                Checks(passed&&form.ExerciseFrames>renderedBefore,"warm Search retains its p95 target while both Bin views keep drawing");
            }

            // beta's remaining Bin entry is restored to the same Right path, which is free again
            // because the undo earlier recycled it.
            var cleanup=Jobs.EnqueueRestore(new[]{betaAgain},right,owner.Record.Id);
            await WaitUntil(()=>cleanup.Succeeded&&System.IO.File.Exists(restoredBeta),"owned fixture recovery completes",30000);
            Checks(cleanup.Succeeded&&System.IO.File.Exists(restoredBeta),"the remaining owned fixture is recovered after validation");
        }
        catch(Exception ex)
        {
            // Marks the failure so cleanup errors are logged without being thrown over this
            // exception, then polls up to three seconds in 40 ms steps, keeping the form active,
            // until the failure screenshot exists.
            keepFixture=true;
            var screenshot=System.IO.Path.Combine(runtime,"recycle-files-failure.png");form.ExerciseScreenshot(screenshot);
            var deadline=DateTime.UtcNow.AddSeconds(3);
            while(!System.IO.File.Exists(screenshot)&&DateTime.UtcNow<deadline){form.ExerciseKeepActive();await Task.Delay(40);}
            // The failure record carries the Bin state of the current panel and the key-press log
            // before the exception is rethrown.
            checks.Add(new{Name="Recycle Files: failure state",Passed=false,Error=ex.ToString(),Screenshot=screenshot,State=ui.RecycleStateForExercise(panel.Id),InputTrace=inputTrace});throw;
        }
        finally
        {
            form.KeyPress-=keyTrace;other.Form.KeyPress-=keyTrace;
            Exception failure=null;
            try
            {
                // When a permanent-delete prompt is still open and AnswerPrompt with No returns
                // false, message 16 is posted to that window directly.
                if(IsPromptOpen(permanentPrompt)&&!PromptReplyPending(permanentPrompt,false))
                    FileWorkPost(permanentPrompt,16,IntPtr.Zero,IntPtr.Zero);
                // Jobs still pending could recycle or restore fixture files during the sweep
                // below, so cleanup waits up to 15 seconds for the queue to drain.
                await WaitUntil(()=>Jobs.Pending.Length==0,"accepted fixture jobs finish before cleanup",15000);
                // A separate Bin source gives a fresh snapshot; revision 0 means nothing read yet,
                // and a reported error aborts the sweep.
                using var cleanupSource=new RecycleBinSource();
                cleanupSource.Show(true);
                await WaitUntil(()=>cleanupSource.Snapshot.Revision>0,"fresh recovery metadata for fixture cleanup",15000);
                if(cleanupSource.Snapshot.Error!=null)throw new System.IO.IOException(cleanupSource.Snapshot.Error);
                // Matches only entries whose original path lies inside the fixture folder
                // (case-insensitive) and whose file name starts with the exact run prefix
                // (ordinal).
                var fixtureEntries=cleanupSource.Snapshot.Entries.Where(i=>i.OriginalPath.StartsWith(fixture+@"\",StringComparison.OrdinalIgnoreCase)&&System.IO.Path.GetFileName(i.OriginalPath).StartsWith(prefix,StringComparison.Ordinal)).ToArray();
                // A private job queue, kept quiet, restores fixtures without using the session's
                // queue or any window.
                using var fixtureRestore=new FileJobs(()=>IntPtr.Zero,null);fixtureRestore.QuietForTests=true;
                foreach(var item in fixtureEntries)
                {
                    // Each entry gets its own Guid folder under Recovered, so several versions
                    // with the same name never collide.
                    var recover=System.IO.Path.Combine(fixture,"Recovered",Guid.NewGuid().ToString("N"));
                    await Task.Run(()=>System.IO.Directory.CreateDirectory(recover));
                    var recovery=fixtureRestore.EnqueueRestore(new[]{item},recover,null);
                    // Waits for either outcome, then throws with the job report when the restore
                    // did not succeed.
                    await WaitUntil(()=>recovery.Succeeded||recovery.Error!=null,"restore the exact remaining owned fixture",15000);
                    if(!recovery.Succeeded)throw new System.IO.IOException("Fixture recovery did not complete: "+recovery.Report+" "+recovery.Error);
                }
                // The queue is disposed and its completion awaited before the success record,
                // which counts the entries recovered.
                fixtureRestore.Dispose();await fixtureRestore.Completion;
                checks.Add(new{Name="Recycle Files: remaining owned fixture items recovered without emptying the Bin",Passed=true,Remaining=fixtureEntries.Length});
            }
            catch(Exception cleanupFailure)
            {
                // The cleanup failure is recorded but held, so the panel, folder and favourite
                // resets below still run.
                failure=cleanupFailure;
                checks.Add(new{Name="Recycle Files: fixture recovery cleanup",Passed=false,Error=cleanupFailure.ToString()});
            }
            // Removes every panel whose id was not present at the start.
            foreach(var added in tab.Panels.Where(p=>!originalPanels.Contains(p.Id)).ToArray()) WorkspaceLayout.Remove(tab,added.Id);
            // Both panes return to their starting folders; panel is the reopened tab by now when
            // the run got that far.
            ui.NavigateRecycleLocationForExercise(panel.Id,originalFolder);
            other.Form.Interface.NavigateRecycleLocationForExercise(otherPanel.Id,originalOtherFolder);
            leaf.FilesTreeVisible=originalTree;
            if(group!=null)
            {
                // Collects the group and all its descendants: each pass adds children whose parent
                // is already collected, so group gives nested on pass 0 and This PC and Bin on
                // pass 1; 16 passes reach 16 levels down.
                var owned=new System.Collections.Generic.HashSet<string>{group};
                var favourites=owner.Settings.Favourites;
                for(var pass=0;pass<16;pass++)
                    foreach(var entry in favourites.Entries.Where(e=>owned.Contains(e.Parent)).ToArray())owned.Add(entry.Id);
                // Removing the whole set at once and bumping the revision publishes the deletion
                // at the save below.
                favourites.Entries=favourites.Entries.Where(e=>!owned.Contains(e.Id)).ToArray();
                favourites.Revision++;
            }
            // Bounds go back before the views are captured, so the saved settings hold the
            // original window geometry.
            form.Bounds=originalBounds;other.Form.Bounds=originalOtherBounds;CaptureView(form.View);CaptureView(other.Form.View);Session.SaveSettings();
            // A cleanup failure is thrown only when the main run succeeded; after a run failure,
            // the exception from the catch block propagates instead.
            if(failure!=null&&!keepFixture)throw new System.IO.IOException("Recycle fixture cleanup failed.",failure);
        }
    }

    /// <summary>The saved-search benchmark as --saved-search-benchmark runs it; it writes
    /// saved-search-benchmark.json into the runtime folder.</summary>
    private void RunSearchBenchmark()=>SavedSearchBenchmark.Run(runtime,null);
}
