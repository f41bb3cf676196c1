/*
 * Runs an end-to-end check of the exploration filesystem view against a generated folder tree on
 * disk. It drives a SessionController through the camera so that folders load lazily, pauses and
 * resumes that loading, switches between views, and stops the scan. It then restores the saved
 * state in a second controller that shares the same cache directory. Each assertion goes through a
 * local counter that throws on the first failure. WaitUntil polls asynchronous results with a
 * fixed timeout, so a stalled load surfaces as a TimeoutException naming the step.
 */
using System.Numerics;

namespace BrariVo;

public static class ExplorationSessionTests
{
    public static async Task RunAsync(string runtime)
    {
        // A passing check adds one to checks; a failing one throws from inside the conditional, so
        // the run stops at the first broken expectation and reports its detail.
        var checks=0; void ok(bool value,string detail)=>checks+=value?1:throw new InvalidOperationException("Exploration session: "+detail);
        // The "N" format gives 32 hex digits without hyphens, so every run gets a fresh workspace.
        // Both controllers share the cache folder, which is where settings persist.
        var workspace=Path.Combine(runtime,"exploration-session-"+Guid.NewGuid().ToString("N"));
        var root=Path.Combine(workspace,"tree");var cache=Path.Combine(workspace,"cache");
        // 12 branches with 4 children each gives 48 leaf folders, each holding one file. The later
        // count of 13 entries matches the root plus its 12 branch folders, with no children
        // enumerated.
        for(var branch=0;branch<12;branch++)for(var child=0;child<4;child++){var path=Path.Combine(root,$"branch{branch:00}",$"child{child:00}");Directory.CreateDirectory(path);File.WriteAllText(Path.Combine(path,"leaf.txt"),"fixture");}

        checks=0;ok(new UserSettings().FilesystemView==FilesystemViewMode.DiskMap && WorkspaceLayout.CreateTab("Disk").MapPanel.View==FilesystemViewMode.DiskMap,"experiment is opt-in");
        // Casting 99 stores a mode outside the defined enum members, so Load must fall back to a
        // valid view.
        new UserSettings{FilesystemView=(FilesystemViewMode)99}.Save(cache);
        ok(UserSettings.Load(cache).Workspaces.All(t=>t.MapPanel?.View is null or FilesystemViewMode.DiskMap),"invalid persisted mode recovers to normal map");
        using(var session=new SessionController(cache))
        {
            session.Settings.ProcessPathsOnly=false;await session.SetFilesystemViewAsync(FilesystemViewMode.Exploration);
            // The camera starts aimed far from the tree, so the first check expects only the root
            // folder to be requested.
            var camera=new CameraState{Target=new(100000,0,100000),Scale=4,Azimuth=0,Elevation=MathF.PI/2};
            var options=new SceneOptions{FilesystemView=FilesystemViewMode.Exploration,ShowProcesses=false};session.UpdateView(camera,800,600,options);
            await session.StartAsync(false,false);await session.OpenFolderAsync(root);
            await WaitUntil(()=>session.DiskSnapshot.Exploration?.Any(f=>f.Path==root&&f.State==ExplorationLoadState.Loaded)==true,"root loaded");
            // The pause gives any unwanted folder requests time to appear before the entries are
            // counted.
            await Task.Delay(600);
            ok(session.DiskSnapshot.Entries.Length==13 && session.ExplorationFolderCount==1,"offscreen branches are not enumerated");
            ok(!session.Settings.ProcessPathsOnly && session.Status.ProcessPathsOnly,"exploration uses scoped metadata without changing normal map preference");
            var regions=new Dictionary<string,SceneItem>(StringComparer.OrdinalIgnoreCase);
            // The layout fills regions with world boxes keyed by path, ignoring case. The empty
            // collections leave out processes and other overlays.
            new ExplorationLayout().Append(session.DiskSnapshot,camera,800,600,null,[],[],[],regions,FilesystemViewMode.Exploration);
            var target=regions.Values.First(i=>i.Path!=root);
            // The box centre is (Minimum+Maximum)*0.5. Moving the camera there is what should
            // trigger loading of that branch alone.
            camera.Target=(target.Minimum+target.Maximum)*.5f;session.UpdateView(camera,800,600,options);
            await WaitUntil(()=>session.DiskSnapshot.Exploration?.Any(f=>f.Path==target.Path && f.State==ExplorationLoadState.Loaded)==true,"camera-driven request");
            // Every entry outside the root's own level must sit under the target, so no sibling
            // branch was expanded.
            ok(session.DiskSnapshot.Entries.Any(e=>e.Parent==target.Path)&&session.DiskSnapshot.Entries.Where(e=>e.Parent!=root&&e.Path!=root).All(e=>Paths.Under(e.Path,target.Path)),"visible branch discovery leaves unrelated root branches unloaded");
            var other=regions.Values.Last(i=>i.Path!=root&&i.Path!=target.Path);
            // The with expression copies the options record with only the pause flag changed,
            // leaving the shared options untouched.
            camera.Target=(other.Minimum+other.Maximum)*.5f;session.UpdateView(camera,800,600,options with{ExplorationPaused=true});
            await Task.Delay(800);ok(session.DiskSnapshot.Exploration?.Any(f=>f.Path==other.Path && f.State==ExplorationLoadState.Unexplored)==true,"freeze suppresses new viewport discovery");
            session.UpdateView(camera,800,600,options);await WaitUntil(()=>session.DiskSnapshot.Exploration?.Any(f=>f.Path==other.Path && f.State==ExplorationLoadState.Loaded)==true,"discovery resumes");
            session.SetFocus(target.Path);
            // TakePendingScene can return null when nothing new is ready, so ?? keeps the last
            // scene seen while polling.
            SceneSnapshot scene=null!;await WaitUntil(()=>(scene=session.TakePendingScene()??scene)?.Focus==target.Path && scene.FocusItem?.Path==target.Path,"focused node preparation");
            ok(scene.FilesystemView==FilesystemViewMode.Exploration&&scene.FocusItem!=null,"focused folder retains a frameable world anchor");
            ok((scene.FocusItem.Maximum.X-scene.FocusItem.Minimum.X)>=90f,"explicit focus gives a deep subtree a readable extent");
            session.UpdateView(camera,800,600,options with{ExplorationPaused=true});
            var follow=new SpectateTarget(SpectateKind.Application,Path.Combine(root,"example.exe"),"example");
            session.SetSelection(target.Key);
            session.SetInvestigation(session.InvestigationRequest with{Spectate=follow,FollowFiles=FollowFileMode.Written,SelectedKey=target.Key});
            // The generation is captured so the loop can confirm that view switches do not restart
            // collection. The loop ends on Exploration, back where it started.
            var generation=session.Generation;
            foreach(var mode in new[]{FilesystemViewMode.NestedCircles,FilesystemViewMode.TreeV,FilesystemViewMode.FolderBands,FilesystemViewMode.Exploration})
            {
                await session.SetFilesystemViewAsync(mode);
                ok(session.Generation==generation && session.Watching && session.Focus==target.Path,FilesystemViews.DisplayName(mode)+" retains the live collector generation and focus");
                ok(session.InvestigationRequest.Spectate==follow && session.InvestigationRequest.FollowFiles==FollowFileMode.Written,FilesystemViews.DisplayName(mode)+" retains application following and its file lens");
                ok(session.InvestigationRequest.SelectedKey==target.Key,FilesystemViews.DisplayName(mode)+" retains selected identity");
            }
            session.CancelScan();await WaitUntil(()=>session.Status.Phase=="Cancelled","stop discovery");
            // Moving to the origin with a large scale would normally expose new folders. After
            // cancelling, the request count must stay fixed.
            var requested=session.ExplorationFolderCount;camera.Target=Vector3.Zero;camera.Scale=1000;
            session.UpdateView(camera,800,600,options);await Task.Delay(650);ok(session.ExplorationFolderCount==requested,"paused monitoring suppresses new requests");
            await session.SetFilesystemViewAsync(FilesystemViewMode.DiskMap);
            ok(!session.Watching && session.Workspace.RootState(root)?.DiskMonitoring==false && !session.Settings.ProcessPathsOnly && session.FilesystemView==FilesystemViewMode.DiskMap,"switching to normal map preserves paused monitoring, saved with the folder, and original scan preference");
            await session.SetFilesystemViewAsync(FilesystemViewMode.TreeV);
            // Switching from the normal map to TreeV must bring back the branches explored earlier
            // from cache, without watching.
            await WaitUntil(()=>session.DiskSnapshot.Exploration!=null && session.DiskSnapshot.Entries.Any(e=>e.Parent==target.Path),"cached exploration restore");
            ok(session.Status.Provisional && !session.Watching,"switching back restores cached branches without starting collection");
        }

        using(var restored=new SessionController(cache))
        {
            await restored.StartAsync(false,true);
            await WaitUntil(()=>restored.DiskSnapshot.Exploration!=null,"saved experiment restore");
            // The property pattern binds state for the saved-folder check. More than one saved
            // exploration folder means branches beyond the root were persisted.
            ok(restored.FilesystemView==FilesystemViewMode.TreeV && !restored.Watching && restored.Workspace.RootState(root) is{DiskMonitoring:false} state && (state.ExplorationFolders?.Length??0)>1,"the active tab's map layout, its folder's pause and bounded explored paths survive restart");
            ok(restored.Workspace.Root.Length==0 && restored.Workspace.ExplorationFolders.Length==0,"no single-folder state from version 1 is kept");
            ok(!restored.Tracing.HelperProcessId.HasValue && !restored.FileIoSnapshot.Enabled,"restoration does not elevate or enable file tracing");
            ok(restored.InvestigationRequest.Spectate?.Kind==SpectateKind.Application && restored.InvestigationRequest.FollowFiles==FollowFileMode.Written,"follow target and file lens survive workspace restoration without enabling tracing");
        }
        Console.WriteLine($"PASS {checks} exploration session checks.");
    }
    /// <summary>
    /// Polls every 30 ms and throws TimeoutException with the step's detail once 15 seconds have
    /// passed. A condition that is already true returns without any delay.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition,string detail)
    {
        var timer=System.Diagnostics.Stopwatch.StartNew();
        while(!condition())
        {
            if(timer.ElapsedMilliseconds>15000)throw new TimeoutException(detail);
            await Task.Delay(30);
        }
    }
}
