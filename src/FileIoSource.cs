/*
 * Collects file I/O observations from a tracing coordinator and keeps those that fall inside a
 * chosen set of root folders or followed programs. Start and root-update calls normalise and
 * validate the scope, rebuild the activity table when the scope changes, and pass the scope on to
 * the coordinator. Incoming observations are filtered by generation and scope, then applied to the
 * table, with owning processes resolved through the process source. Burst and limited activities
 * are copied into a bounded per-root coverage queue that callers drain separately from the table's
 * own activities. One lock guards all shared state.
 */
namespace BrariVo;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The lock guards every field below. coverageLost counts entries discarded since the last overflow
/// notice, coverageDropped counts them for the whole lifetime, and lostAtStart is the coordinator's
/// lost count when the current scope began.
/// </summary>
public sealed class FileIoSource:System.IDisposable{readonly TracingCoordinator tracing;readonly ProcessSource processes;readonly object gate=new();FileIoTable table=new(0,50000,0);readonly System.Collections.Generic.Queue<(string Root,WorldActivity Activity)> coverage=new();readonly string runtime;string[] roots=[];string[] programs=[];long coverageLost;long coverageDropped;bool enabled,disposed;long lostAtStart;
public FileIoSource(TracingCoordinator tracing,ProcessSource processes,string runtimeDirectory){this.tracing=tracing;this.processes=processes;runtime=Paths.Normalize(runtimeDirectory);tracing.Observation+=OnObservation;}
/// <summary>
/// Blank entries are ignored and case-insensitive duplicates are removed before validation, so one
/// invalid folder fails the whole set.
/// </summary>
internal static string[] RootSet(System.Collections.Generic.IEnumerable<string> folders){var normalized=folders.Where(f=>!string.IsNullOrWhiteSpace(f)).Select(Paths.Normalize).Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
// Rejects the complete update rather than silently keeping a subset of the requested folders.
if(normalized.Any(f=>!TracingCoordinator.ValidLocalDirectory(f))) throw new System.ArgumentException("Select a local drive folder.");
// Collapse duplicates and ancestry into one explicit coverage boundary.
var effective=normalized.Where(f=>!normalized.Any(other=>!other.Equals(f,System.StringComparison.OrdinalIgnoreCase)&&Paths.Under(f,other))).OrderBy(f=>f,System.StringComparer.OrdinalIgnoreCase).ToArray();
 if(effective.Length>8) throw new System.ArgumentException($"File activity covers at most {8} folders.");return effective;}
internal static string[] ProgramSet(System.Collections.Generic.IEnumerable<string> executablePaths)
{
 // Each path is validated both before and after normalisation, and any failure rejects the whole
 // list.
 var programs=executablePaths.Select(path=>{
   if(!TracingCoordinator.ValidLocalDirectory(path)) throw new System.ArgumentException("Select a local executable path.");
   var normalized=Paths.Normalize(path);
   if(!TracingCoordinator.ValidLocalDirectory(normalized)) throw new System.ArgumentException("Select a local executable path.");
   return normalized;
 }).Distinct(System.StringComparer.OrdinalIgnoreCase).Take(5).ToArray();
 if(programs.Length>4) throw new System.ArgumentException($"File activity follows at most {4} programs.");
 // Sorting matters because Same compares arrays position by position.
 System.Array.Sort(programs,System.StringComparer.OrdinalIgnoreCase);return programs;
}
/// <summary>
/// Compares pairwise and ignores case, so it is only meaningful for arrays that are already sorted
/// by RootSet or ProgramSet.
/// </summary>
static bool Same(string[] a,string[] b)=>a.Length==b.Length&&a.Zip(b).All(p=>p.First.Equals(p.Second,System.StringComparison.OrdinalIgnoreCase));
public Task StartAsync(System.Collections.Generic.IEnumerable<string> folders,bool requestElevation=true)=>StartAsync(folders,System.Array.Empty<string>(),requestElevation);
/// <summary>
/// Restarting after a stop resets the scope even when it is unchanged, so a new session gets a
/// fresh table and lost-count baseline.
/// </summary>
public Task StartAsync(System.Collections.Generic.IEnumerable<string> folders,System.Collections.Generic.IEnumerable<string> executablePaths,bool requestElevation=true){var newRoots=RootSet(folders);var newPrograms=ProgramSet(executablePaths);if(newRoots.Length==0&&newPrograms.Length==0)throw new System.ArgumentException("Open a folder on a map first.");lock(gate){System.ObjectDisposedException.ThrowIf(disposed,this);if(!enabled||!Same(roots,newRoots)||!Same(programs,newPrograms))ResetScope(newRoots,newPrograms);enabled=true;return tracing.SetFileIoEnabledAsync(true,roots,programs,runtime,requestElevation);}}
public Task SetRootsAsync(System.Collections.Generic.IEnumerable<string> folders)=>SetRootsAsync(folders,System.Array.Empty<string>());
/// <summary>
/// When tracing is disabled, the new scope is only stored. An empty scope while enabled turns into
/// a stop, and this path never requests elevation.
/// </summary>
public Task SetRootsAsync(System.Collections.Generic.IEnumerable<string> folders,System.Collections.Generic.IEnumerable<string> executablePaths){var newRoots=RootSet(folders);var newPrograms=ProgramSet(executablePaths);lock(gate){System.ObjectDisposedException.ThrowIf(disposed,this);if(Same(roots,newRoots)&&Same(programs,newPrograms))return Task.CompletedTask;ResetScope(newRoots,newPrograms);if(!enabled)return Task.CompletedTask;if(roots.Length==0&&programs.Length==0)return StopAsync();return tracing.SetFileIoEnabledAsync(true,roots,programs,runtime,false);}}
/// <summary>
/// Pending activities are captured under the old roots before the swap. The new table continues the
/// activity ids and bumps the revision so snapshot readers notice the change.
/// </summary>
void ResetScope(string[] wantedRoots,string[] wantedPrograms){CaptureCoverage();roots=wantedRoots;programs=wantedPrograms;table=new(table.LastActivityId,50000,table.Revision+1);lostAtStart=tracing.FileIoLost;}
public Task StopAsync(){lock(gate){enabled=false;CaptureCoverage();return tracing.SetFileIoEnabledAsync(false,null,null,null,false);}}
public void RetryElevated(){lock(gate)if(enabled)tracing.RetryElevated("fileio");}
/// <summary>
/// The lost count is measured from the current scope's baseline and clamped at zero. Dropped adds
/// the coverage-queue discards to the table's own.
/// </summary>
public FileIoSnapshot Snapshot(){lock(gate){if(!enabled)return FileIoSnapshot.Empty with{Revision=table.Revision,Roots=roots,Programs=programs.ToArray()};return new FileIoSnapshot(table.Revision,"",true,tracing.FileIoLive?"Live file I/O metadata":"File I/O attribution unavailable",tracing.FileIoError,System.Math.Max(0,tracing.FileIoLost-lostAtStart),table.Snapshot(System.DateTime.UtcNow,tracing.FileIoLive),table.Activities(),table.SampledUtc,table.Unresolved,table.Dropped+coverageDropped){Roots=roots,Programs=programs.ToArray()};}}
public WorldActivity[] DrainActivities(){lock(gate)return table.DrainActivities();}
/// <summary>
/// The overflow notice has an empty root, and making room for it can evict one more entry.
/// </summary>
public (string Root,WorldActivity Activity)[] DrainCoverage(){lock(gate){CaptureCoverage();if(coverageLost>0){if(coverage.Count>=10000){coverage.Dequeue();coverageLost++;coverageDropped++;}coverage.Enqueue(("",table.CreateCoverageNotice(System.DateTime.UtcNow,$"File I/O coverage history overflow: {coverageLost} notices omitted across selected roots.")));coverageLost=0;}var values=coverage.ToArray();coverage.Clear();return values;}}
/// <summary>
/// This consumes the table's activities, so DrainActivities will not return them afterwards. Each
/// burst is copied once per root, so one burst with three roots adds three entries. With no roots,
/// it is stored once under an empty root.
/// </summary>
void CaptureCoverage(){foreach(var activity in table.DrainActivities()){if(activity.Kind is ActivityKind.FileIoBurst or ActivityKind.FileIoLimited)foreach(var root in roots.Length!=0?roots:[""]){if(coverage.Count>=10000){coverage.Dequeue();coverageLost++;coverageDropped++;}coverage.Enqueue((root,activity));}}}
ProcessEntity Resolve(FileIoObservation item)
{
 var known=processes.ResolveProcess(item.Pid,item.FirstSourceUtc);
 return ResolveIdentity(item,known);
}

internal static ProcessEntity ResolveIdentity(FileIoObservation item,ProcessEntity known)
{
 // The known process must share the PID, have started by the observation time, and not have exited
 // before it.
 bool observationPredatesExit=known!=null&&known.Pid==item.Pid&&known.StartedUtc<=item.FirstSourceUtc&&(known.ExitedUtc==null||item.FirstSourceUtc<=known.ExitedUtc);
 // Require the observed image start time rather than substituting an inferred snapshot start
 // for the PID ancestry assurance.
 bool startMatches=known!=null&&item.ProcessStartedUtc.HasValue&&((!known.StartTimeEstimated&&known.StartedUtc==item.ProcessStartedUtc.Value)||(known.StartTimeEstimated&&item.ProcessStartedUtc.Value<=known.StartedUtc));
 if(observationPredatesExit&&startMatches)return known;
 // This compact file catalogue is deliberately not a separate process inventory. If a valid start
 // time cannot be authenticated, report it as unavailable instead of adding a process that exited.
 if(!item.ProcessStartedUtc.HasValue||item.ProcessStartedUtc.Value>item.FirstSourceUtc)return null;
 var started=item.ProcessStartedUtc.Value;
 // A placeholder identity is built from the PID and the observed start ticks, so two lifetimes of
 // one PID stay distinct.
 return new ProcessEntity($"process:{item.Pid}:{started.Ticks}",item.Pid,0,item.ProcessName,null,started,null,0,0,System.DateTime.UtcNow,false,false,false,null,null,null,null);
}
internal void OnObservation(ProcessWire message){
if(message.Capability!="fileio")return;lock(gate){if(!enabled)return;
// A generation mismatch discards batches that belong to an earlier enable call.
if(message.Type=="fileio"&&message.FileIo!=null&&message.Generation==tracing.FileIoGeneration) table.Apply(message.FileIo.Where(InScope).ToArray(),message.SourceUtc,message.IntervalSeconds,Resolve,System.DateTime.UtcNow,message.UnresolvedPaths,message.DroppedRecords);
if(message.Type=="gap"||message.Type=="error"){table.Gap(System.DateTime.UtcNow,message.Error??"File I/O observation gap.");CaptureCoverage();}}}
/// <summary>
/// Paths under the runtime directory are always excluded. Followed items only need some program to
/// be followed, while all other items must lie under a root.
/// </summary>
bool InScope(FileIoObservation item)=>!Paths.Under(item.Path,runtime)&&(!item.Followed&&roots.Any(root=>Paths.Under(item.Path,root))||item.Followed&&programs.Length!=0);
/// <summary>
/// The flag makes repeated calls harmless. This call blocks until the stop completes and then
/// detaches from the coordinator.
/// </summary>
public void Dispose(){if(disposed)return;disposed=true;StopAsync().GetAwaiter().GetResult();tracing.Observation-=OnObservation;}}
