/*
 * Builds scenes through SceneBuilder, ProcessSceneLayout, StableSceneSlots and SceneBuilder.Pick,
 * and checks their geometry, grouping, budgets, fades, metering and picking. The inputs are a
 * small disk fixture, hand-made process lifetimes and synthetic network flows, all at one fixed
 * UTC epoch. Local helpers close over the shared fixtures, camera and builders. snapshot uses the
 * shared builder, while groupingBuilder, customExitBuilder, combinedBuilder and stableBuilder give
 * each sequence of compared builds a fresh builder of its own. Order matters: later checks compare
 * against positions captured earlier from the same builder (c, oldPosition, originalPins,
 * priorPeers). The first failed check throws; otherwise the count of passed checks is printed.
 */
using System.Numerics;

namespace BrariVo;

/// <summary>
/// Deterministic tests for the bounded process/network scene layers.
/// </summary>
public static class ProcessSceneTests
{
    /// <summary>
    /// Runs every check in sequence. A failure throws InvalidOperationException with the check's
    /// description, so later checks never run.
    /// </summary>
    public static void Run()
    {
        // Counts passed checks; only the local Assert increments it, and the final console line
        // reports it.
        int checks=0;
        // Every build uses this fixed instant as the current time, so offsets such as
        // AddSeconds(-5) give repeatable freshness and fade results.
        var epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The disk holds a root folder and one 100-byte file whose path equals the first process's
        // executable path, so that process has a containing folder to stand above and bind its
        // stem to.
        var disk = new DiskSnapshot(1, "C:\\SceneFixture", "C:\\SceneFixture",
            new[]{new DiskEntry(1,"C:\\SceneFixture","", "root",true,0,epoch,1,100,null,false),
                new DiskEntry(2,"C:\\SceneFixture\\app.exe","C:\\SceneFixture","app.exe",false,100,epoch,1,100,null,false)},
            Array.Empty<WorldActivity>(), new DiskStatus("Live","C:\\SceneFixture",2,1,100,0,0,false,null,0,false));
        // Shared default camera for most builds. The zoom and pan checks use their own cameras
        // (nearCamera, stableCamera), so they never disturb this one.
        var camera=new CameraState();
        // Baseline lifetime with key "process:4:1", a start one minute before the epoch, and
        // sample times equal to the epoch, so its measurements count as fresh. The variants below
        // change only named properties through with.
        ProcessEntity first=new("process:4:1",4,0,"app","C:\\SceneFixture\\app.exe",epoch.AddMinutes(-1),null,20,1024,epoch,
            false,true,true,epoch,epoch);
        // second shares first's executable path, so the two can form one executable group. third
        // has a different path and a key that sorts before first's.
        var second=first with { Key="process:5:1", Pid=5 };
        var third=first with { Key="process:3:1", Pid=3, ExecutablePath="C:\\SceneFixture\\second.exe" };
        var builder=new SceneBuilder();
        // Single-process baseline. c records the marker's minimum corner, and later checks compare
        // against it to prove the placement stays put.
        var one=snapshot(processes(first));
        var c=one.Items.Single(i=>i.IsProcess).Minimum;
        // Despite its name, folder holds the process marker; fld is the root folder item it should
        // sit over.
        var folder=one.Items.Single(i=>i.IsProcess); var fld=one.Items.Single(i=>i.Path=="C:\\SceneFixture");
        // Compares the X and Z centres, computed as (min+max)*0.5, with exact float equality.
        Assert((folder.Minimum.X+folder.Maximum.X)*.5f==(fld.Minimum.X+fld.Maximum.X)*.5f &&
            (folder.Minimum.Z+folder.Maximum.Z)*.5f==(fld.Minimum.Z+fld.Maximum.Z)*.5f,
            "first process marker is centered directly above its containing folder");
        // The single stem must be vertical at X=0, Z=0, running from the marker's underside down
        // to the folder's top. The binding must name the process key at end A and the folder key
        // at end B.
        Assert(one.Lines.Single().A==new Vector3(0,folder.Minimum.Y,0) &&
            one.Lines.Single().B==new Vector3(0,fld.Maximum.Y,0) &&
            one.LineBindings is [{AKey:"process:4:1"}] &&
            one.LineBindings[0].BKey==fld.Key,"each process stem binds the marker base to the associated folder's top surface");
        // Adds the lexically earlier third before first; first's minimum corner must still equal
        // c.
        var ordered=snapshot(processes(third,first));
        Assert(ordered.Items.Single(i=>i.Key==first.Key).Minimum==c,
            "inserting a lexically earlier process leaves existing position stable");
        // Raises CPU to 100 and the working set to about ten billion bytes. The bounds must not
        // change, but Meta.Z, the meter value, must grow.
        var busier=snapshot(processes(first with { CpuPercent=100, WorkingSet=9999999999L }));
        Assert(instance(one,first.Key).Bounds==instance(busier,first.Key).Bounds,
            "resource changes do not alter marker footprint");
        Assert(instance(one,first.Key).Meta.Z<
            instance(busier,first.Key).Meta.Z,"CPU changes update resource meter");
        // Color.W is the line alpha: selecting the process must make its stem more opaque than the
        // unselected baseline.
        Assert(one.Lines.Length==1 && snapshot(processes(first),selected:first.Key).Lines.Single().Color.W>
            one.Lines[0].Color.W,"aggregate runs-from link remains faint and emphasizes selection");
        Assert(snapshot(processes(first),options:new SceneOptions{HoveredKey=first.Key}).Lines.Single().Color.W>
            one.Lines[0].Color.W,"hover emphasizes executable relationship");
        // first and second share an executable, so they collapse into one process item whose group
        // lists both members. group.Key is reused below as the expansion key.
        var grouped=snapshot(processes(first,second));
        var group=grouped.Groups.Single();
        Assert(grouped.Items.Count(i=>i.IsProcess)==1 && group.MemberKeys.Length==2 &&
            grouped.Items.Single(i=>i.IsProcess).Label.Contains("×2"),"executable instances form a count-labelled group");
        // Naming the group's key in ExpandedProcessGroups switches it to one marker per lifetime.
        var expanded=snapshot(processes(first,second),options:new SceneOptions{
            ExpandedProcessGroups=new(){group.Key}});
        Assert(expanded.Items.Count(i=>i.IsProcess)==2 && expanded.Items.Any(i=>i.Key==second.Key)
            ,"expanded groups expose individual process instances");
        Assert(expanded.Lines.Length==2 && expanded.LineBindings.Select(b=>b.AKey).ToHashSet()
            .SetEquals([first.Key,second.Key]),"every expanded lifetime gets its own bound stem");
        // first's exact position in the expanded layout must equal c from the single-process
        // build.
        Assert(expanded.Items.Single(i=>i.Key==first.Key).Minimum==c,
            "single-to-expanded group membership does not repack the original exact lifetime");
        // second is selected while the group is collapsed, so the scene must show both the group
        // marker and second's own marker, each with a stem, for two lines in all.
        var individualSelection=snapshot(processes(first,second),selected:second.Key);
        Assert(individualSelection.Items.Any(i=>i.Key==second.Key),
            "individual selection stays visible inside collapsed group");
        Assert(individualSelection.Items.Single(i=>i.Key==second.Key).Minimum==
            expanded.Items.Single(i=>i.Key==second.Key).Minimum && individualSelection.Lines.Length==2,
            "an exact lifetime keeps its slot while the surrounding group collapses");
        // Separate builder for the grouping-mode checks, so the always and alwaysSingle builds are
        // compared in isolation.
        var groupingBuilder=new SceneBuilder();
        // Build always marks group.Key as expanded and second as spectated, so AlwaysGroup must
        // override both and still emit one marker with IndicatorCount 2.
        var always=Build(ProcessGroupingMode.AlwaysGroup,[first,second],first.Key);
        var alwaysGroup=always.Items.Single(i=>i.IsProcess);
        Assert(alwaysGroup.IsGroup && alwaysGroup.Key==group.Key && alwaysGroup.IndicatorCount==2 &&
            alwaysGroup.MemberKeys.ToHashSet().SetEquals([first.Key,second.Key]) && always.Groups is [{Expanded:false}],
            "Always group ignores expansion and keeps selected/watched lifetimes in one counted executable marker");
        // Meta.Y==1 is the highlight state checked on the aggregate when its member first is
        // selected. The scene must still hold one stem.
        Assert(instance(always,group.Key).Meta.Y==1 && always.Lines.Length==1,
            "selecting a grouped lifetime highlights its aggregate without adding an exact duplicate or extra stem");
        // Runs right after always on the same builder. The one remaining lifetime must keep the
        // group key and the exact minimum corner of the two-member marker.
        var alwaysSingle=Build(ProcessGroupingMode.AlwaysGroup,[second],second.Key).Items.Single(i=>i.IsProcess);
        Assert(alwaysSingle.IsGroup && alwaysSingle.Key==alwaysGroup.Key && alwaysSingle.IndicatorCount==1 &&
            alwaysSingle.Minimum==alwaysGroup.Minimum,
            "Always group preserves the same marker identity and position when only one lifetime remains");
        // In Individual mode, the Groups entry reports Expanded true even though no expansion was
        // asked for, and each process marker counts 1.
        var never=Build(ProcessGroupingMode.Individual,[first,second]);
        Assert(never.Items.Where(i=>i.IsProcess).All(i=>!i.IsGroup && i.IndicatorCount==1) &&
            never.Items.Count(i=>i.IsProcess)==2 && never.Groups is [{Expanded:true}],
            "Individual processes emits exact lifetimes and one-count indicators regardless of collapsed state");
        var different=Build(ProcessGroupingMode.AlwaysGroup,[first,third]);
        Assert(different.Items.Count(i=>i.IsProcess)==2,
            "Always group does not merge identical names with different executable paths");
        // Null executable paths give no shared identity, so even AlwaysGroup must keep the two
        // lifetimes apart.
        var unknownPaths=Build(ProcessGroupingMode.AlwaysGroup,[first with { ExecutablePath=null },
            second with { ExecutablePath=null }]);
        Assert(unknownPaths.Items.Count(i=>i.IsProcess)==2 &&
            unknownPaths.Items.Where(i=>i.IsProcess).All(i=>i.IndicatorCount==1),
            "Always group cannot combine unrelated lifetimes with unknown executable paths");
        // Same PID 4 but a different key suffix and start time: the group must hold two distinct
        // member keys, not merge them as one.
        var sameExecutableReusedPid=snapshot(processes(first,first with {
            Key="process:4:2",StartedUtc=epoch }));
        Assert(sameExecutableReusedPid.Groups.Single().MemberKeys.Distinct().Count()==2,
            "reused PID is not an identity collision");
        var unknownExecutable=snapshot(processes(first with {ExecutablePath=null},second with {ExecutablePath=null}));
        Assert(unknownExecutable.Items.Count(i=>i.IsProcess)==2,
            "unknown executable paths do not merge unrelated processes");
        // Pathless processes get no stems and sit at X>50. Network endpoints are checked below to
        // sit at X<-50, on the other side of the disk.
        Assert(unknownExecutable.Lines.Length==0 && unknownExecutable.Items.Where(i=>i.IsProcess)
            .All(i=>i.Minimum.X>50),"unknown executable paths remain outside the disk without invented folder stems");
        // A negative Meta.Z is the unknown-meter state, and the check requires it to differ from a
        // valid zero.
        var missingCpu=snapshot(processes(first with {CpuValid=false,MemoryValid=false}));
        Assert(instance(missingCpu,first.Key).Meta.Z<0,"unknown CPU is distinct from idle");
        // A sample five seconds older than the epoch must read as unknown, even with the validity
        // flags still true.
        var stale=snapshot(processes(first with {CpuSampledUtc=epoch.AddSeconds(-5)}));
        Assert(instance(stale,first.Key).Meta.Z<0,"stale CPU is explicitly unknown");
        Assert(instance(snapshot(processes(first with {CpuSampledUtc=null})),first.Key).Meta.Z<0,
            "missing CPU sample is unknown even when a validity flag was set");
        // A memory sample one second after the epoch is in the future relative to the build time,
        // so the memory meter must also be unknown.
        Assert(instance(snapshot(processes(first with {MemorySampledUtc=epoch.AddSeconds(1)}),
            options:new SceneOptions{ProcessMetric=ProcessMetric.Memory}),first.Key).Meta.Z<0,
            "future resource timestamps are not presented as current measurements");
        // Exited a minute before the epoch but observed only at the epoch. The fade is timed from
        // observation, so the marker is still present at the build's time 0.
        var stopped=first with { ExitedUtc=epoch.AddMinutes(-1),ObservedUtc=epoch };
        // Via the helper's time argument: at 0.5 s the marker still exists; at 1 s it is gone.
        // With the default duration this gives alpha = 1 - 0.5/1 = 0.5 at the halfway point.
        Assert(snapshot(processes(stopped),time:.5f).Items.Any(i=>i.Key==first.Key),
            "late stop observations retain a one-second visual fade");
        Assert(!snapshot(processes(stopped),time:1f).Items.Any(i=>i.IsProcess),
            "exit marker and picking target expire at one observed second");
        Assert(Math.Abs(instance(snapshot(processes(stopped),time:.5f),first.Key)
            .Color.W-.5f)<.0001f,"exit fade is linear and uses observation time");
        Assert(instance(snapshot(processes(stopped),time:.5f),first.Key).Meta.Z<0,
            "retained exit marker does not display a live resource measurement");
        // Fresh builder for the custom-duration builds, since the third call depends on the
        // earlier expiry on the same builder.
        var customExitBuilder=new SceneBuilder();
        {
            // Trace: at 1 s of 2, alpha is 1 - 1/2 = 0.5; at 2 s of 2 it expires. customPast then
            // asks for 2.1 s with a 5 s duration. Recomputed alone that would give alpha 0.58, so
            // the check requires the expiry to hold across builds.
            var customHalf=CustomExitSnapshot(1,2);
            var customComplete=CustomExitSnapshot(2,2);
            var customPast=CustomExitSnapshot(2.1f,5);
            Assert(Math.Abs(instance(customHalf,first.Key).Color.W-.5f)<.0001f &&
                customComplete.Items.All(i=>!i.IsProcess),
                "configured two-second exit fade is half strength at one second and unpickable at two");
            Assert(customPast.Items.All(i=>!i.IsProcess),
                "increasing duration cannot resurrect an already expired process exit");
        }
        // Exited two seconds before the epoch, observed at the epoch, still inside the default
        // one-second fade at time 0. Its high CPU, memory and invalid flags must not reach the
        // group meter.
        var quickExit=second with { ExitedUtc=epoch.AddSeconds(-2),ObservedUtc=epoch,CpuPercent=90,
            WorkingSet=9999999999L,CpuValid=false,MemoryValid=false };
        var retained=snapshot(processes(first,quickExit));
        // Label format "×1 / 1 exit": one live member and one retained exited member, and both
        // keys stay in MemberKeys.
        Assert(retained.Groups.Single().Label.Contains("×1 / 1 exit") &&
            retained.Groups.Single().MemberKeys.Length==2,
            "group label reports live count separately while retaining exited identity for fading");
        // With quickExit excluded, the group CPU meter equals exactly the normalized CPU of first
        // alone.
        Assert(instance(retained,group.Key).Meta.Z==ProcessMetricScale.Normalize(
            ProcessMetric.Cpu,first.CpuPercent),
            "exited process metrics and invalid flags cannot pollute live group CPU");
        var retainedMemory=snapshot(processes(first,quickExit),
            options:new(){ProcessMetric=ProcessMetric.Memory});
        Assert(instance(retainedMemory,group.Key).Meta.Z==
            ProcessMetricScale.Normalize(ProcessMetric.Memory,first.WorkingSet),
            "live group RAM excludes retained exited working sets");
        // Memory normalization divides by ProcessMetricScale.PhysicalMemoryBytes, so half of it
        // maps to 0.5.
        Assert(ProcessMetricScale.Normalize(ProcessMetric.Memory,
            ProcessMetricScale.PhysicalMemoryBytes/2)==.5f,
            "RAM meter is share of physical memory");
        // The network scale is fixed: this byte rate maps to exactly 1 whatever the machine.
        Assert(ProcessMetricScale.Normalize(ProcessMetric.Network,
            1073741824d)==1,
            "network intensity uses a fixed documented scale");
        // The first non-process item's key must equal the disk identity built from the root path,
        // false and 1.
        Assert(one.Items.First(i=>!i.IsProcess).Key==
            EntityIdentity.Disk("C:\\SceneFixture",false,1).Value,
            "disk scene identities include selected root and cache scope");

        // 620 lifetimes, each with its own executable, so none group and the process budget is
        // exercised directly.
        var manyProcesses=Enumerable.Range(0,620).Select(i=>first with { Key=$"process:{10000+i}:1",
            Pid=10000+i,ExecutablePath=$"C:\\SceneFixture\\p{i}.exe" }).ToArray();
        // Selects the last lifetime, which would otherwise compete for the budget by rank alone.
        var saturated=snapshot(processes(manyProcesses),selected:manyProcesses[^1].Key);
        // Exactly 513 process items plus an item keyed "process-overflow" stand in for the 620
        // inputs.
        Assert(saturated.Items.Count(i=>i.IsProcess)==513 &&
            saturated.Items.Any(i=>i.Key=="process-overflow"),
            "processes have a bounded pin budget and explicit overflow");
        Assert(saturated.Items.Any(i=>i.Key==manyProcesses[^1].Key),
            "selected process is retained ahead of process budget ranking");
        Assert(snapshot(processes(first),options:new SceneOptions{ShowProcesses=false}).Items
            .All(i=>!i.IsProcess),"hidden process layer contributes no pins");
        // Root plus 100100 one-byte files. Entry ids start at 2 for the files because the root is
        // prepended with id 1.
        var denseDisk=disk with { Entries=Enumerable.Range(0,100100).Select(i=>
            new DiskEntry(i+2,$"C:\\SceneFixture\\f{i}","C:\\SceneFixture",$"f{i}",false,1,epoch,
                1,1,null,false)).Prepend(new DiskEntry(1,"C:\\SceneFixture","","root",true,0,epoch,
                100100,100100,null,false)).ToArray() };
        var combinedBuilder=new SceneBuilder();
        // A 1000000×1000000 viewport and the selected last process push both the disk and process
        // layers to their caps in one build.
        var combined=combinedBuilder.Build(denseDisk,processes(manyProcesses),AreaMetric.Bytes,true,camera,
            1000000,1000000,0,epoch,manyProcesses[^1].Key,null,null);
        // Exact counts: 97310 disk items and 513 process items, with the instance total kept at or
        // under 100000.
        Assert(combined.Items.Count(i=>!i.IsProcess)==97310 &&
            combined.Items.Count(i=>i.IsProcess)==513 && combined.Instances.Length<=100000,
            "saturated disk respects reserved process and endpoint budgets");

        // 180 flows from first to distinct remote addresses, with a rate argument of i*1000. Flow
        // 0 is the quietest, which the quietKey checks depend on.
        var netFlows=Enumerable.Range(0,180).Select(i=>new NetworkFlow($"flow:{i}",first.Key,first.Pid,first.Name,
            first.ExecutablePath,"TCP","192.0.2.2",40000+i,$"198.51.100.{i}",443,"ESTABLISHED",epoch,epoch,0,0,
            i*1000,0,true)).ToArray();
        // Sampled at the epoch, so these rates count as current.
        var network=new NetworkSnapshot(1,netFlows,Array.Empty<WorldActivity>(),"Test",null,0,true,true,0,0,epoch);
        // One live flow plus a copy owned by the exited quickExit with a very high send rate. The
        // group's network meter must ignore the copy.
        var exitedFlows=network with { Flows=new[]{netFlows[1], netFlows[1] with {
            Key="exited-flow",ProcessKey=quickExit.Key,SendBytesPerSecond=9.99999999e8,RatesValid=true}}};
        var mixed=snapshot(processes(first,quickExit),options:new(){ProcessMetric=ProcessMetric.Network},
            network:exitedFlows);
        Assert(instance(mixed,group.Key).Meta.Z==
            ProcessMetricScale.Normalize(ProcessMetric.Network,netFlows[1].SendBytesPerSecond),
            "live group network meter excludes retained exited ownership");
        var bounded=snapshot(processes(first),network:network);
        // 33 network items: 32 visible endpoints plus one overflow group, whose count below is 180
        // - 32 = 148 endpoints.
        Assert(bounded.Items.Count(i=>i.IsNetwork)==33,
            "default network view bounds busiest endpoints and shows overflow");
        var boundedItems=bounded.Items.Where(i=>i.IsNetwork && !i.IsGroup).ToArray();
        Assert(boundedItems.All(i=>i.IndicatorCount==1) &&
            bounded.Items.Single(i=>i.IsNetwork && i.IsGroup).IndicatorCount==netFlows.Length-32,
            "network indicators count visible endpoint identities and omitted endpoint identities rather than transport flows");
        // Three flows with identical endpoint fields make one network item, with indicator count 1
        // and three member keys.
        var multi=snapshot(processes(first),network:network with {Flows=new[]{netFlows[0],netFlows[0] with {
            Key="second-flow" },netFlows[0] with {Key="third-flow" }}});
        var endpointGroup=multi.Items.Single(i=>i.IsNetwork);
        Assert(endpointGroup is { IndicatorCount:1 } && endpointGroup.MemberKeys is [_,_,_],
            "multiple flows to one endpoint remain one network indicator");
        var defaultVisible=bounded.Items.Where(i=>i.IsNetwork).ToArray();
        // The 33 default items must fit within a 16-unit square in X and Z.
        Assert(defaultVisible.Max(i=>i.Maximum.X)-defaultVisible.Min(i=>i.Minimum.X)<16 &&
            defaultVisible.Max(i=>i.Maximum.Z)-defaultVisible.Min(i=>i.Minimum.Z)<16,
            "default visible endpoints pack tightly regardless of hidden flow count");
        Assert(defaultVisible.All(i=>i.Maximum.X<-50),
            "network island is physically separate from the disk footprint");
        // Endpoint item keys are "endpoint:" plus NetworkSceneLayout.EndpointKey of the flow. Flow
        // 0 ranks lowest, so it is visible only when selected.
        var quietKey="endpoint:"+NetworkSceneLayout.EndpointKey(netFlows[0]);
        var selectedQuiet=snapshot(processes(first),quietKey,network:network);
        Assert(selectedQuiet.Items.Any(i=>i.Key==quietKey),
            "selected quiet endpoint is retained instead of losing to busiest ranking");
        // Selecting the flow key, not the endpoint key, must still keep flow 0's endpoint and set
        // its Meta.Y to 1.
        var selectedFlow=snapshot(processes(first),netFlows[0].Key,network:network);
        Assert(selectedFlow.Items.Any(i=>i.Key==quietKey),
            "flow selection retains associated endpoint");
        Assert(instance(selectedFlow,quietKey).Meta.Y==1,
            "flow selection highlights its endpoint marker");
        // Positional call: selected endpoint, SelectedOnly options, then the network.
        Assert(snapshot(processes(first),quietKey,new(){NetworkMode=NetworkDisplayMode.SelectedOnly},network)
            .Items.Count(i=>i.IsNetwork)==1,"selected-only network mode displays only related endpoints");
        Assert(snapshot(processes(first),options:new(){NetworkMode=NetworkDisplayMode.SelectedOnly},network:network)
            .Items.All(i=>!i.IsNetwork),"selected-only with no selection does not invent a default selection");
        // AllGrouped shows 129 of the 180 endpoints and at most 256 lines.
        var all=snapshot(processes(first),options:new(){NetworkMode=NetworkDisplayMode.AllGrouped},network:network);
        Assert(all.Items.Count(i=>i.IsNetwork)==129 && all.Lines.Length<=256,
            "all-grouped endpoints and links remain bounded");
        var fullPeers=all.Items.Where(i=>i.IsNetwork).ToArray();
        Assert(fullPeers.Max(i=>i.Maximum.X)-fullPeers.Min(i=>i.Minimum.X)<28 &&
            fullPeers.Max(i=>i.Maximum.Z)-fullPeers.Min(i=>i.Minimum.Z)<28 &&
            fullPeers.All(i=>i.Maximum.X<-50),
            "maximum endpoint budget fits in the detached compact island");
        // Every pair of network item minimum corners must be more than 2.19 units apart.
        Assert(fullPeers.All(a=>fullPeers.All(b=>a.Key==b.Key ||
            Vector3.Distance(a.Minimum,b.Minimum)>2.19f)),
            "all endpoint circles and overflow have distinct non-overlapping slots");
        // 20 distinct executables, each owning all 180 flows: 3600 flows in all, to test the line
        // cap on many-to-many traffic.
        var manyProcs=Enumerable.Range(0,20).Select(i=>first with { Key=$"process:net:{i}",Pid=20000+i,
            ExecutablePath=$"C:\\SceneFixture\\net{i}.exe" }).ToArray();
        var collision=network with { Flows=manyProcs.SelectMany(p=>netFlows.Select(f=>f with {
            Key=p.Key+f.Key,ProcessKey=p.Key,Pid=p.Pid,ExecutablePath=p.ExecutablePath})).ToArray() };
        var burst=snapshot(processes(manyProcs),options:new(){NetworkMode=NetworkDisplayMode.AllGrouped},network:collision);
        // Lines with Activity.Z>0 are the network connection lines, and exactly 256 remain.
        Assert(burst.Lines.Count(l=>l.Activity.Z>0)==256,
            "many-to-many network burst is bounded to 256 network connection lines");
        // oldPosition comes from the shared builder's selectedQuiet build, and reordered reverses
        // the flow order on the same builder.
        var oldPosition=selectedQuiet.Items.Single(i=>i.Key==quietKey).Minimum;
        var reordered=snapshot(processes(first),quietKey,network:network with {Flows=netFlows.Reverse().ToArray()});
        Assert(reordered.Items.Single(i=>i.Key==quietKey).Minimum==oldPosition,
            "endpoint positions survive rate/order changes");
        // With processes hidden, endpoints may still appear, but no line may lead to a process.
        var hiddenProcesses=snapshot(processes(first),options:new(){ShowProcesses=false},network:network);
        Assert(hiddenProcesses.Items.Any(i=>i.IsNetwork) && hiddenProcesses.Lines.Length==0,
            "network can show endpoints without invented links to hidden processes");
        // Selects the whole executable group with the process layer hidden and SelectedOnly
        // network mode; the group's peers must still show.
        var hiddenGroup=snapshot(processes(first,second),group.Key,
            new(){ShowProcesses=false,NetworkMode=NetworkDisplayMode.SelectedOnly},network);
        Assert(hiddenGroup.Items.Any(i=>i.IsNetwork) && hiddenGroup.Lines.Length==0,
            "selected executable group retains network peers when process map visibility is disabled");
        // all:false sets the Build flag that limits processes and flows to the selected root. This
        // flow's executable lies outside the root, so no endpoint appears.
        var externalFlow=netFlows[0] with {ExecutablePath="C:\\Other\\app.exe"};
        var filtered=snapshot(processes(first),network:network with {Flows=new[]{externalFlow}},all:false);
        Assert(filtered.Items.All(i=>!i.IsNetwork),"network obeys selected-root process filter");
        // outside is a process outside the root. The next checks show that selecting it, its flow
        // or its endpoint brings the related items in for that build only.
        var outside=first with {Key="process:outside",ExecutablePath="C:\\Other\\app.exe"};
        var externalEndpoint=netFlows[0] with {Key="outside-flow",ProcessKey=outside.Key,ExecutablePath=outside.ExecutablePath};
        var externalNetwork=network with {Flows=new[]{externalEndpoint}};
        Assert(snapshot(processes(outside),selected:outside.Key,all:false).Items.Any(i=>i.Key==outside.Key),
            "directly selected external process overrides default root filter without changing settings");
        var linkedFlow=snapshot(processes(outside),externalEndpoint.Key,network:externalNetwork,all:false);
        Assert(linkedFlow.Items.Any(i=>i.Key==outside.Key) && linkedFlow.Items.Any(i=>i.IsNetwork) &&
            linkedFlow.Lines.Any(l=>l.Activity.Z>0),
            "selected external flow temporarily includes its endpoint and owning process");
        var linkedEndpoint=snapshot(processes(outside),"endpoint:"+NetworkSceneLayout.EndpointKey(externalEndpoint),
            network:externalNetwork,all:false);
        Assert(linkedEndpoint.Items.Any(i=>i.Key==outside.Key) && linkedEndpoint.Items.Any(i=>i.IsNetwork),
            "selected external endpoint temporarily includes related process pins");
        // With no selection, the same inputs show neither the outside process nor its endpoint.
        Assert(snapshot(processes(outside),network:externalNetwork,all:false).Items.All(i=>!i.IsNetwork && !i.IsProcess),
            "clearing external selection restores normal root filtering");
        // A network snapshot sampled five seconds before the epoch must give an unknown meter and
        // no moving connection activity.
        var staleTraffic=snapshot(processes(first),options:new(){ProcessMetric=ProcessMetric.Network},
            network:network with {SampledUtc=epoch.AddSeconds(-5)});
        Assert(instance(staleTraffic,first.Key).Meta.Z<0 && staleTraffic.Lines.All(l=>l.Activity.Z==0),
            "stale traffic does not animate as live measurements");
        // Endpoints are known but traffic is unavailable, so the meter must read unknown rather
        // than zero.
        var endpointOnlyTraffic=snapshot(processes(first),options:new(){ProcessMetric=ProcessMetric.Network},
            network:network with {TrafficAvailable=false});
        Assert(instance(endpointOnlyTraffic,first.Key).Meta.Z<0,
            "endpoint-only monitoring does not imply measured zero traffic");
        var noFlows=snapshot(processes(first),options:new(){ProcessMetric=ProcessMetric.Network},
            network:network with {Flows=Array.Empty<NetworkFlow>()});
        Assert(instance(noFlows,first.Key).Meta.Z<0,
            "network window with no measured flows remains unknown");
        // One stale flow makes the whole window incomplete. Every instance with positive Meta.W
        // must then show an unknown Meta.Z, and no line may carry activity.
        var incomplete=snapshot(processes(first),options:new(){ProcessMetric=ProcessMetric.Network},
            network:network with {Flows=new[]{netFlows[0],netFlows[1] with {IsStale=true}}});
        Assert(incomplete.Instances.Where(i=>i.Meta.W>0).All(i=>i.Meta.Z<0) &&
            incomplete.Lines.All(l=>l.Activity.Z==0),
            "incomplete network window does not show any current rates or direction ticks");
        // Close zoom on the shared builder. This Build overload omits selection, options and
        // network.
        var nearCamera=new CameraState{Scale=500};
        var millionScene=builder.Build(disk,processes(first),AreaMetric.Bytes,true,nearCamera,1920,1080,0,epoch);
        var marker=millionScene.Items.Single(i=>i.IsProcess);
        // The marker is 0.5 units wide and 0.14 tall, with an 8-pixel pick radius, giving a
        // 16-pixel target.
        Assert(Math.Abs(marker.Maximum.X-marker.Minimum.X-.5f)<.001f &&
            Math.Abs(marker.Maximum.Y-marker.Minimum.Y-.14f)<.001f && marker.PickRadiusPixels==8,
            "processes use compact half-unit markers while retaining the sixteen-pixel pick target");
        // Projects the marker's top-face centre with a 16:9 view-projection into clip space.
        var visiblePoint=Vector4.Transform(new Vector4(new Vector3((marker.Minimum.X+marker.Maximum.X)/2,marker.Maximum.Y,
            (marker.Minimum.Z+marker.Maximum.Z)/2),1),nearCamera.ViewProjection(16f/9));
        // NDC to pixels for 1920×1080 with Y flipped: x=(ndc.x+1)*960, y=(1-ndc.y)*540, so NDC
        // (0,0) maps to (960,540).
        var visibleFocus=new Vector2((visiblePoint.X/visiblePoint.W+1)*960,(1-visiblePoint.Y/visiblePoint.W)*540);
        Assert(SceneBuilder.Pick(millionScene,nearCamera,visibleFocus,new Vector2(1920,1080))?.Key==marker.Key,
            "visible marker picking agrees with projected surface");
        // 7 pixels right of the centre is still inside the 8-pixel radius.
        Assert(SceneBuilder.Pick(millionScene,nearCamera,visibleFocus+new Vector2(7,0),new Vector2(1920,1080))?.Key==marker.Key,
            "expanded sixteen-pixel target selects near a small marker");
        // A non-process box spanning 10 units beyond the marker in X and Z and raised above it in
        // Y, with pick radius 0, so only its geometry can win the pick.
        var occluder=marker with { Key="occluder",IsProcess=false,PickRadiusPixels=0,
            Minimum=marker.Minimum+new Vector3(-10,5,-10),Maximum=marker.Maximum+new Vector3(10,20,10) };
        var occludedScene=millionScene with {Items=[..millionScene.Items,occluder]};
        Assert(SceneBuilder.Pick(occludedScene,nearCamera,visibleFocus,new Vector2(1920,1080))?.Key!=marker.Key,
            "expanded marker pick targets respect occluding geometry");
        // Get assigns a slot per owner and key; Prune keeps only the listed keys.
        var slots=new StableSceneSlots();
        var kept=slots.Get("owner","kept"); var vacant=slots.Get("owner","vacant");
        slots.Prune(new HashSet<string>{"kept"});
        // After "vacant" is pruned, a new key must take its freed slot while "kept" stays
        // unchanged.
        Assert(slots.Get("owner","replacement")==vacant && slots.Get("owner","kept")==kept,
            "stable slots reuse released vacancies without shifting surviving identities");
        // A folder with a 0.2 by 0.1 footprint (X 2 to 2.2, Z 3 to 3.1) and its top at Y 0.42.
        SceneItem tinyFolder=new(100,"tiny-folder","tiny","C:\\SceneFixture\\tiny",true,new(2,.24f,3),new(2.2f,.42f,3.1f),
            false,false,false,null,null,false,0,null,2.5f,1,null,0,false,null,default,null,null);
        // The layout is driven directly through Append, bypassing SceneBuilder, so the folder
        // lookup can be supplied by hand.
        var tinyLayout=new ProcessSceneLayout();
        // 24 lifetimes of one executable inside the tiny folder. tinyOptions expands their shared
        // group, so each gets its own slot.
        var tinyMembers=Enumerable.Range(0,24).Select(i=>first with{Key=$"tiny:{i}",Pid=100+i,
            ExecutablePath=tinyFolder.Path + "\\app.exe"}).ToArray();
        var tinyKey=ProcessSceneLayout.GroupKey(tinyMembers[0]);
        var tinyOptions=new SceneOptions{ExpandedProcessGroups=[tinyKey]};
        var tinyMany=SceneMany(tinyMembers,epoch);
        Assert(tinyMany.Items.All(i=>i.Minimum.X>=tinyFolder.Minimum.X && i.Maximum.X<=tinyFolder.Maximum.X &&
            i.Minimum.Z>=tinyFolder.Minimum.Z && i.Maximum.Z<=tinyFolder.Maximum.Z && i.PickRadiusPixels==8),
            "all compact slots and scaled marker footprints stay inside a very small associated folder");
        // Markers sit at Y 3.1, well above the folder's 0.42 top. Stems are vertical (same X and Z
        // at both ends) and end on the folder top.
        Assert(tinyMany.Items.All(i=>Math.Abs(i.Minimum.Y-3.1f)<.0001f) &&
            tinyMany.Lines.All(l=>l.B.Y==tinyFolder.Maximum.Y && l.A.X==l.B.X && l.A.Z==l.B.Z),
            "cached subtree height keeps markers above descendants while stems remain grounded on the folder");
        // Each binding's Index must point into Lines, and its A key must name an emitted marker.
        Assert(tinyMany.Bindings.Length==tinyMembers.Length && tinyMany.Bindings.All(b=>
            b.BKey==tinyFolder.Key && tinyMany.Items.Any(i=>i.Key==b.AKey) &&
            b.Index>=0 && b.Index<tinyMany.Lines.Length),
            "every tiny-folder marker carries an exact line binding");
        // Same tinyLayout 0.2 s later with only member 5 left: its minimum corner must equal its
        // slot in the 24-member build.
        var survivor=SceneMany([tinyMembers[5]],epoch.AddSeconds(.2));
        Assert(survivor.Items.Single().Minimum==tinyMany.Items.Single(i=>i.Key==tinyMembers[5].Key).Minimum,
            "removing other expanded group members does not recenter or repack the survivor");
        // Member 5 exits, observed at the epoch, and is built 0.5 s later, mid-fade; its placement
        // must not move.
        var exiting=SceneMany([tinyMembers[5] with {ExitedUtc=epoch,ObservedUtc=epoch}],epoch.AddSeconds(.5));
        Assert(exiting.Items.Single().Minimum==survivor.Items.Single().Minimum,
            "an exiting lifetime retains its stable placement throughout its fade");
        // Root holds branch/deep/app.exe (100 bytes) and bulk.bin (9900 bytes), so the
        // executable's folder is a small share of the byte-weighted layout.
        var nestedDisk=disk with { Entries=new[]{
            new DiskEntry(1,"C:\\SceneFixture","", "root",true,0,epoch,2,10000,null,false),
            new DiskEntry(2,"C:\\SceneFixture\\branch","C:\\SceneFixture","branch",true,0,epoch,1,100,null,false),
            new DiskEntry(3,"C:\\SceneFixture\\branch\\deep","C:\\SceneFixture\\branch","deep",true,0,epoch,1,100,null,false),
            new DiskEntry(4,"C:\\SceneFixture\\branch\\deep\\app.exe","C:\\SceneFixture\\branch\\deep","app.exe",
                false,100,epoch,1,100,null,false),
            new DiskEntry(5,"C:\\SceneFixture\\bulk.bin","C:\\SceneFixture","bulk",false,9900,epoch,1,9900,
                null,false)} };
        // Runs from the deepest folder, so its stem target depends on which disk detail is
        // present.
        var nestedProcess=first with {ExecutablePath="C:\\SceneFixture\\branch\\deep\\app.exe"};
        // Moves all 180 flows onto the nested executable's path.
        var nestedNetwork=network with {Flows=netFlows.Select(f=>f with {ExecutablePath=nestedProcess.ExecutablePath}).ToArray()};
        // The camera object is mutated between StableSnapshot calls (scale 125, 2, target pan,
        // 500, 125), and each snapshot reads its current state.
        var stableBuilder=new SceneBuilder();
        var stableCamera=new CameraState{Scale=125};
        var original=StableSnapshot();
        var originalPins=original.Items.Where(i=>i.IsProcess || i.IsNetwork).ToDictionary(i=>i.Key);
        // The line with Activity.W==0 is the executable wire; lines with W==1 are the curved
        // network connections checked below.
        var originalLine=original.Lines.Single(l=>l.Activity.W==0);
        // Endpoints sit at Y 22, 0.5 wide and 0.15 tall.
        Assert(original.Items.Where(i=>i.IsNetwork).All(i=>
            i.Minimum.Y==22&&Math.Abs(i.Maximum.Y-i.Minimum.Y-.15f)<.001f&&
            Math.Abs(i.Maximum.X-i.Minimum.X-.5f)<.001f),
            "network uses fixed world circles in an elevated layer");
        var networkLayer=original.Items.Where(i=>i.IsNetwork).Min(i=>i.Minimum.Y);
        Assert(networkLayer>original.Items.Where(i=>i.IsProcess).Max(i=>i.Maximum.Y),
            "network layer is above the process simulation");
        Assert(original.Lines.Count(l=>l.Activity.W==1)>0 && original.Relationships.Any(r=>
            r.Kind==RelationshipKind.CommunicatesWith),"curved network connections retain semantic endpoints");
        int detailCount=original.Items.Count(i=>!i.IsProcess && !i.IsNetwork);
        // Scale 2 must change the number of disk items, which shows the later pin comparisons
        // really cross a detail change.
        stableCamera.Scale=2;
        var zoomed=StableSnapshot();
        Assert(zoomed.Items.Count(i=>!i.IsProcess && !i.IsNetwork)!=detailCount,
            "regression fixture crosses a disk detail threshold");
        Assert(zoomed.Items.Where(i=>originalPins.ContainsKey(i.Key)).All(i=>
            i.Minimum==originalPins[i.Key].Minimum && i.Maximum==originalPins[i.Key].Maximum),
            "zoom-driven disk detail changes cannot move process anchors or network circles");
        // Pans 1000 units away in X and Z, taking the disk out of view.
        stableCamera.Target=new(1000,0,1000);
        var panned=StableSnapshot();
        Assert(panned.Items.Any(i=>i.Key==first.Key) &&
            panned.Items.Where(i=>originalPins.ContainsKey(i.Key)).All(i=>
            i.Minimum==originalPins[i.Key].Minimum && i.Maximum==originalPins[i.Key].Maximum),
            "panning the disk out of view preserves process and network world positions");
        Assert(panned.Lines.Single(l=>l.Activity.W==0).A==originalLine.A &&
            panned.Lines.Single(l=>l.Activity.W==0).B==originalLine.B,
            "executable wires do not jump to a new ancestor when their tile is culled");
        // Returns to the origin at a different scale, 500, and pins must match the scale-125
        // geometry.
        stableCamera.Target=Vector3.Zero; stableCamera.Scale=500;
        var panNetwork=StableSnapshot();
        Assert(panNetwork.Items.Where(i=>originalPins.ContainsKey(i.Key)).All(i=>
            i.Minimum==originalPins[i.Key].Minimum && i.Maximum==originalPins[i.Key].Maximum),
            "returning from offscreen at another zoom restores exactly the same marker geometry");
        // Keeps only the visible non-group endpoints, which promoting quietKey must not displace.
        var priorPeers=panNetwork.Items.Where(i=>i.IsNetwork && !i.IsGroup).ToDictionary(i=>i.Key);
        var promoted=StableSnapshot(selection:quietKey);
        Assert(promoted.Items.Where(i=>priorPeers.ContainsKey(i.Key)).All(i=>i.Minimum==priorPeers[i.Key].Minimum),
            "promoting a quiet endpoint never pushes existing busiest endpoints into other slots");
        // Inverts the rates to 180000 - i*1000, so flow 0 becomes the busiest (180000) and flow
        // 179 the quietest (1000), and reverses the order.
        var hotNetwork=nestedNetwork with { Flows=nestedNetwork.Flows.Select(f=>f with {
            SendBytesPerSecond=180000-f.SendBytesPerSecond}).Reverse().ToArray() };
        var reranked=StableSnapshot(hotNetwork,selection:quietKey);
        Assert(reranked.Items.Where(i=>priorPeers.ContainsKey(i.Key)).All(i=>i.Minimum==priorPeers[i.Key].Minimum),
            "traffic-rank changes keep shared endpoint positions fixed");
        // Back to scale 125 for the projected billboard pick.
        stableCamera.Scale=125;
        var stableNetwork=StableSnapshot(selection:quietKey);
        var selectedMarker=stableNetwork.Items.Single(i=>i.Key==quietKey);
        var markerPoint=Vector4.Transform(new Vector4((selectedMarker.Minimum+selectedMarker.Maximum)/2,1),
            stableCamera.ViewProjection(16f/9));
        var markerFocus=new Vector2((markerPoint.X/markerPoint.W+1)*960,(1-markerPoint.Y/markerPoint.W)*540);
        Assert(SceneBuilder.Pick(stableNetwork,stableCamera,markerFocus,new Vector2(1920,1080))?.Key==quietKey,
            "network picking follows the billboard center on the elevated layer");
        Console.WriteLine($"PASS {checks} process/network scene checks.");

        // Throws with the given description on the first false condition; otherwise counts the
        // check.
        void Assert(bool condition,string detail)
        {
            if(!condition)throw new InvalidOperationException("Process scene test: "+detail);
            checks++;
        }
        // Shared-builder helper. It defaults to the CPU metric, all=true and time 0, and its
        // positional order is processes, selection, options, network.
        SceneSnapshot snapshot(ProcessSnapshot p,string? selected=null,SceneOptions? options=null,
            NetworkSnapshot? network=null,float time=0,bool all=true)=>builder.Build(disk,p,AreaMetric.Bytes,all,
            camera,1920,1080,time,epoch,selected,options??new SceneOptions{ProcessMetric=ProcessMetric.Cpu},network);
        // Every mode build also passes group.Key as expanded and second as spectated, so each mode
        // is tested against both.
        SceneSnapshot Build(ProcessGroupingMode mode,ProcessEntity[] members,string? selection=null)=>
            groupingBuilder.Build(disk,processes(members),AreaMetric.Bytes,true,camera,1920,1080,0,epoch,selection,
            new SceneOptions{ProcessGrouping=mode,ExpandedProcessGroups=[group.Key],SpectatedProcessKeys=[second.Key]});
        // Always builds the stopped lifetime on customExitBuilder, varying only the build time and
        // the exit fade duration.
        SceneSnapshot CustomExitSnapshot(float at,float duration)=>customExitBuilder.Build(disk,
            processes(stopped),AreaMetric.Bytes,true,camera,1920,1080,at,epoch,null,new SceneOptions{EventDurationSeconds=duration});
        (SceneItem[] Items,SceneLine[] Lines,SceneLineBinding[] Bindings) SceneMany(ProcessEntity[] members,
            DateTime at)
        {
            // Fresh output lists on each call. Append adds to them, and the meshes list is
            // discarded.
            var items=new List<SceneItem>(); var meshes=new List<GpuInstance>(); var lines=new List<SceneLine>();
            var bindings=new List<SceneLineBinding>();
            // Appends the processes against the root path, with a folder lookup keyed by path that
            // holds only tinyFolder, the test camera, a 1080-pixel height, the given time and the
            // epoch.
            tinyLayout.Append(processes(members),NetworkSnapshot.Empty,tinyOptions,"C:\\SceneFixture",true,
                new Dictionary<string,SceneItem>{[tinyFolder.Path]=tinyFolder},camera,1080,at,epoch,null,meshes,items,lines,null,bindings);
            // Copies the lists into arrays, so the results of successive calls are compared
            // independently.
            return([..items],[..lines],[..bindings]);
        }
        // Builds on stableBuilder with the nested disk and process and all=false, reading
        // stableCamera's current state. The default network is nestedNetwork.
        SceneSnapshot StableSnapshot(NetworkSnapshot? net=null,string? selection=null)=>
            stableBuilder.Build(nestedDisk,processes(nestedProcess),AreaMetric.Bytes,false,stableCamera,1920,1080,0,epoch,
                selection,null,net??nestedNetwork);
    }
    /// <summary>
    /// Wraps the given lifetimes in a ProcessSnapshot with no world activity.
    /// </summary>
    internal static ProcessSnapshot processes(params ProcessEntity[] p)=>new(1,p,Array.Empty<WorldActivity>(),"Test",null,0,null);
    /// <summary>
    /// Relies on Items and Instances being parallel arrays. A missing key gives FindIndex -1, and
    /// the array access then throws IndexOutOfRangeException.
    /// </summary>
    internal static GpuInstance instance(SceneSnapshot scene,string key)=>scene.Instances[Array.FindIndex(scene.Items,i=>i.Key==key)];
}
