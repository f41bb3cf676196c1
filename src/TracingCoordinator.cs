/*
 * Runs an optional administrator tracing helper process and exchanges JSON lines with it over an
 * authenticated named pipe. The setters change enabled flags and per-capability generation
 * counters under one lock, start RunAsync when elevation is wanted and not denied, and then send
 * the whole configuration as one command. RunAsync launches the helper, checks the pipe peer's
 * process id and a random token, then reads bounded lines. It drops observations from stale
 * generations, updates the Live, Error and Lost state, and raises Observation. When a session ends
 * or fails, all capabilities go not-live, fallback messages are set and pending acknowledgements
 * are cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVo;

public sealed partial class TracingCoordinator : IDisposable
{
    /// <summary>
    /// gate guards every mutable field below; writeGate is separate so the lock is never held
    /// across an awaited pipe write.
    /// </summary>
    private readonly object gate = new();
    private readonly SemaphoreSlim writeGate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Keyed by request id; completed when the helper answers "configured", cancelled and cleared
    /// when the session ends.
    /// </summary>
    private readonly Dictionary<long,TaskCompletionSource> acknowledgements = [];
    private Task? helperTask;
    private NamedPipeServerStream? pipe;
    private StreamWriter? writer;
    /// <summary>
    /// denied is set after a helper failure and keeps the setters from relaunching until
    /// RetryElevated clears it.
    /// </summary>
    private bool processEnabled,networkEnabled,fileIoEnabled,denied,disposed;
    private string[]? fileIoRoots;
    private string[]? fileIoPrograms;
    private string? runtimeExclusion;
    internal const int MaxFileIoRoots=8;
    internal const int MaxFileIoPrograms=4;
    /// <summary>
    /// A generation rises on every effective change, and observations carry the generation they
    /// were produced for, so RunAsync can ignore events from an earlier configuration.
    /// </summary>
    private long processGeneration,networkGeneration,fileIoGeneration,requestId;
    private int helperProcessId;
    internal event Action<ProcessWire>? Observation;
    public bool ProcessLive{get;private set;}
    public bool NetworkLive{get;private set;}
    public bool FileIoLive{get;private set;}
    public long FileIoLost{get;private set;}
    public string? FileIoError{get;private set;}="File I/O attribution requires optional administrator tracing.";
    public string? ProcessError{get;private set;}="500 ms snapshots; brief processes can be missed.";
    public string? NetworkError{get;private set;}="Traffic rates require optional administrator tracing.";
    public long ProcessLost{get;private set;}
    public long NetworkLost{get;private set;}
    /// <summary>
    /// Zero means no helper has been started in the current session.
    /// </summary>
    internal int? HelperProcessId{get{lock(gate)return helperProcessId==0?null:helperProcessId;}}
    internal long FileIoGeneration{get{lock(gate)return fileIoGeneration;}}
    internal void DisconnectHelperForTest(){lock(gate)pipe?.Dispose();}

    public Task SetProcessEnabledAsync(bool enabled,bool requestElevation=true)=>SetEnabled(true,enabled,requestElevation);
    public Task SetNetworkEnabledAsync(bool enabled,bool requestElevation=true)=>SetEnabled(false,enabled,requestElevation);
    public Task SetFileIoEnabledAsync(bool enabled,IReadOnlyList<string> roots,IReadOnlyList<string> programs,string? runtime,bool requestElevation=true)
    {
        // Null lists are treated as empty, so a disable call may pass null.
        roots??=[];programs??=[];
        if(enabled&&!ValidFileIoScope(roots,programs,runtime))throw new ArgumentException("File I/O requires local folders or executable paths and a runtime exclusion.");
        lock(gate)
        {
            if(disposed)return Task.CompletedTask;
            // Disabling clears the scope to null, so the next command carries no roots, programs
            // or runtime.
            var normalizedRoots=enabled?roots.Select(Paths.Normalize).ToArray():null;
            var normalizedPrograms=enabled?programs.Select(Paths.Normalize).ToArray():null;
            runtime=enabled?Paths.Normalize(runtime!):null;
            // Order-sensitive but case-insensitive comparison; only a real change bumps the
            // generation and clears FileIoLive, so resending an identical scope keeps live
            // tracing.
            if(fileIoEnabled!=enabled||!(fileIoRoots??[]).SequenceEqual(normalizedRoots??[],StringComparer.OrdinalIgnoreCase)||!(fileIoPrograms??[]).SequenceEqual(normalizedPrograms??[],StringComparer.OrdinalIgnoreCase)||!string.Equals(runtimeExclusion,runtime,StringComparison.OrdinalIgnoreCase))
            {fileIoEnabled=enabled;fileIoRoots=normalizedRoots;fileIoPrograms=normalizedPrograms;runtimeExclusion=runtime;fileIoGeneration++;FileIoLive=false;}
            // A new helper starts only when none is running; requestElevation false updates the
            // configuration without launching one.
            if(enabled&&requestElevation&&!denied&&(helperTask==null||helperTask.IsCompleted))helperTask=Task.Run(()=>RunAsync(lifetime.Token));
        }
        // Completes at once when no authenticated writer exists; otherwise it waits for the
        // helper's acknowledgement.
        return SendConfigurationAsync();
    }
    /// <summary>
    /// At least one root or program is required, up to 8 and 4; a null runtime becomes "" and fails
    /// the length check, so a runtime exclusion is mandatory.
    /// </summary>
    internal static bool ValidFileIoScope(IReadOnlyList<string> roots,IReadOnlyList<string> programs,string? runtime)=>roots.Count<=MaxFileIoRoots&&programs.Count<=MaxFileIoPrograms&&(roots.Count>0||programs.Count>0)&&roots.All(ValidLocalDirectory)&&programs.All(ValidLocalDirectory)&&ValidLocalDirectory(runtime??"");
    /// <summary>
    /// Accepts drive-absolute paths such as "C:\" (length 3) up to 1024 chars; rejects relative or
    /// UNC forms, NUL, and any colon after the drive letter.
    /// </summary>
    internal static bool ValidLocalDirectory(string path)=>path!=null&&path.Length is>=3 and<=1024&&char.IsAsciiLetter(path[0])&&path[1]==':'&&path[2]=='\\'&&!path.Contains('\0')&&!path.AsSpan(2).Contains(':');
    private Task SetEnabled(bool process,bool enabled,bool requestElevation)
    {
        lock(gate)
        {
            if(disposed)return Task.CompletedTask;
            // The single bool picks the capability: true for process, false for network.
            if(process&&processEnabled!=enabled){processEnabled=enabled;processGeneration++;ProcessLive=false;}
            if(!process&&networkEnabled!=enabled){networkEnabled=enabled;networkGeneration++;NetworkLive=false;}
            if(enabled&&requestElevation&&!denied&&(helperTask==null||helperTask.IsCompleted))helperTask=Task.Run(()=>RunAsync(lifetime.Token));
        }
        return SendConfigurationAsync();
    }
    /// <summary>
    /// Sends the current capabilities, generations and file I/O scope to the helper as one
    /// command and waits for its "configured" reply. Without an authenticated helper there is
    /// nothing to send: the helper gets the configuration current when it connects.
    /// </summary>
    private async Task SendConfigurationAsync()
    {
        TracingCommand command;TaskCompletionSource acknowledged;
        // Commands go out whole and in request order, because the helper ends the session on a
        // request id that does not rise; the id is therefore taken under the write gate.
        await writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            StreamWriter target;
            lock(gate)
            {
                // Before authentication there is no writer; RunAsync sends the configuration
                // itself once it connects.
                if(disposed||writer==null)return;
                target=writer;
                // The id is incremented inside both gates, so ids reach the pipe in the same order
                // they are assigned.
                command=new TracingCommand(TracingCommand.CurrentVersion,++requestId,processEnabled,networkEnabled,processGeneration,networkGeneration,fileIoEnabled,fileIoGeneration,fileIoRoots,runtimeExclusion,fileIoPrograms);
                // Asynchronous continuations keep the awaiting caller from running inline inside
                // the reader loop's lock.
                acknowledged=new(TaskCreationOptions.RunContinuationsAsynchronously);
                acknowledgements[command.RequestId]=acknowledged;
            }
            await target.WriteLineAsync(JsonSerializer.Serialize(command)).ConfigureAwait(false);
        }
        finally{writeGate.Release();}
        // Waiting happens after writeGate is released so other commands can go out; if the session
        // ends the wait throws a cancellation.
        try{await acknowledged.Task.ConfigureAwait(false);}
        finally{lock(gate)acknowledgements.Remove(command.RequestId);}
    }
    public void RetryElevated(string? capability=null)
    {
        var restart=false;
        lock(gate)
        {
            if(disposed||(!processEnabled&&!networkEnabled&&!fileIoEnabled))return;
            // While a helper task runs, capabilities that are enabled but not live get a new
            // generation, which makes earlier events stale and resends the configuration; if it is
            // still connecting, nothing happens.
            if(helperTask is{IsCompleted:false})
            {
                if(writer==null)return;
                if(processEnabled&&!ProcessLive&&(capability==null||capability=="process")){processGeneration++;restart=true;}
                if(networkEnabled&&!NetworkLive&&(capability==null||capability=="network")){networkGeneration++;restart=true;}
                if(fileIoEnabled&&!FileIoLive&&(capability==null||capability=="fileio")){fileIoGeneration++;restart=true;}
            }
            else {denied=false;helperTask=Task.Run(()=>RunAsync(lifetime.Token));}
        }
        // Fire-and-forget: the caller does not wait for the acknowledgement.
        if(restart)_=SendConfigurationAsync();
    }
    /// <summary>
    /// The pid, message type, version 2 and a 64-character token must all match; FixedTimeEquals
    /// compares in constant time and returns false when lengths differ.
    /// </summary>
    internal static bool Authenticate(ProcessWire? hello,string token,uint actualPid,int expectedPid)=>actualPid==expectedPid&&hello?.Type=="hello"&&hello.Version==2&&hello.Token is {Length:64}attempt&&System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(token),Encoding.ASCII.GetBytes(attempt));

    // Authenticated helper traffic is bounded, but ReadLineAsync can retain one
    // arbitrarily large malformed line before the application sees it.
    private static readonly ConditionalWeakTable<StreamReader,ReaderState> readers=new();
    /// <summary>
    /// The buffer survives across calls, so characters after a newline stay for the next read; the
    /// weak table ties its lifetime to the reader.
    /// </summary>
    private sealed class ReaderState{public readonly char[] Buffer=new char[8192];public int Offset,Count;}
    /// <summary>
    /// Example: the buffer holds "abc\ndef" (Count 7, Offset 0); the newline is at 3, "abc" is
    /// returned and Offset becomes 4, so the next call starts at 'd'. A clean end of stream returns
    /// null, but an end in mid-line throws.
    /// </summary>
    internal static async Task<string?> ReadBoundedLineAsync(StreamReader reader,int limit,CancellationToken token=default)
    {
        var state=readers.GetValue(reader,_=>new());
        var result=new StringBuilder(Math.Min(limit,1024));
        for(;;)
        {
            if(state.Offset==state.Count)
            {
                state.Offset=0;
                state.Count=await reader.ReadAsync(state.Buffer.AsMemory(),token).ConfigureAwait(false);
                if(state.Count==0){if(result.Length>0)throw new IOException("Incomplete tracing frame.");return null;}
            }
            var newline=Array.IndexOf(state.Buffer,'\n',state.Offset,state.Count-state.Offset);
            var length=(newline<0?state.Count:newline)-state.Offset;
            // The limit counts the chars before '\n', including any '\r'; checking before
            // appending means the builder never grows past it.
            if(length>limit-result.Length)throw new IOException("Tracing frame exceeds its limit.");
            result.Append(state.Buffer,state.Offset,length);
            state.Offset+=length;
            // Skips the newline itself, and a CRLF terminator loses its '\r'.
            if(newline>=0){state.Offset++;return result.ToString().TrimEnd('\r');}
        }
    }

    public void Dispose()
    {
        // Cancelling lifetime and disposing the pipe break any pending connect or read, so
        // RunAsync can reach its cleanup.
        lock(gate)
        {
            if(disposed)return;
            disposed=true;
            lifetime.Cancel();
            pipe?.Dispose();
        }
        // Waits up to 5 s; a faulted or unfinished helper task is ignored.
        try{helperTask?.Wait(5000);}catch{}
    }

    private async Task RunAsync(CancellationToken token)
    {
        NamedPipeServerStream? pipe=null;
        Process? helper=null;
        Exception? failure=null;
        try
        {
            try
            {
                // The process id and a fresh GUID make the pipe name unique to each attempt.
                var name=$"BrariVo-process-{Environment.ProcessId}-{Guid.NewGuid():N}";
                // 32 random bytes become 64 hex chars, matching the length Authenticate requires.
                var helperToken=Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                // A single instance, limited to the current user.
                pipe=new(name,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.CurrentUserOnly|PipeOptions.Asynchronous,65536,65536);
                // Published so Dispose can dispose it while a wait is pending.
                lock(gate)this.pipe=pipe;
                helper=Process.Start(ProcessHelper.LaunchArguments(Environment.ProcessId,name,helperToken)) ?? throw new IOException("Tracing helper failed to start.");
                lock(gate)helperProcessId=helper.Id;
                using var source=CancellationTokenSource.CreateLinkedTokenSource(token);
                // The 30 s limit covers the connection and the hello line; the main loop uses the
                // unlimited token.
                source.CancelAfter(TimeSpan.FromSeconds(30));
                await pipe.WaitForConnectionAsync(source.Token).ConfigureAwait(false);
                // The connecting process must be the very helper that was started.
                if(!ProcessNative.GetNamedPipeClientProcessId(pipe.SafePipeHandle,out var peerId)||peerId!=helper.Id)throw new IOException("Unexpected helper peer.");
                using var reader=new StreamReader(pipe,Encoding.UTF8,false,65536,true);
                var line=await ReadBoundedLineAsync(reader,4096,source.Token).ConfigureAwait(false);
                if(!Authenticate(line==null?null:JsonSerializer.Deserialize<ProcessWire>(line),helperToken,peerId,helper.Id)) throw new IOException("Helper authentication failed.");
                using var writer=new StreamWriter(pipe,new UTF8Encoding(false),65536,true){AutoFlush=true};
                // "accepted" is written before the writer is published, so configuration commands
                // always follow it.
                await writer.WriteLineAsync("accepted".AsMemory(),token).ConfigureAwait(false);
                lock(gate)this.writer=writer;
                _=SendConfigurationAsync();
                while(!token.IsCancellationRequested)
                {
                    // Observation lines may be up to 4 MiB; end of stream counts as a disconnect.
                    var payload=await ReadBoundedLineAsync(reader,4*1024*1024,token).ConfigureAwait(false) ?? throw new IOException("Tracing helper disconnected.");
                    var observation=JsonSerializer.Deserialize<ProcessWire>(payload);
                    if(observation?.Version!=2)throw new IOException("Unsupported tracing protocol.");
                    if(observation.Type=="configured")
                    {lock(gate)if(acknowledgements.TryGetValue(observation.RequestId,out var acknowledgement))acknowledgement.TrySetResult();continue;}
                    lock(gate)
                    {
                        // An unknown or null capability evaluates to false and is dropped, so the
                        // last else branch sees only "process".
                        var current=observation.Capability=="network"?networkEnabled&&observation.Generation==networkGeneration:observation.Capability=="process"?processEnabled&&observation.Generation==processGeneration:observation.Capability=="fileio"&&fileIoEnabled&&observation.Generation==fileIoGeneration;
                        if(!current)continue;
                        if(observation.Capability=="fileio")
                        {
                            if(observation.Type=="ready"){FileIoLive=true;FileIoError=null;}
                            // A gap keeps the capability live but records its error and lost
                            // count; an error also ends live state.
                            if(observation.Type is "error" or "gap"){FileIoError=observation.Error;if(observation.Type=="error")FileIoLive=false;FileIoLost+=observation.Lost;}
                        }
                        else if(observation.Capability=="network")
                        {
                            if(observation.Type=="ready"){NetworkLive=true;NetworkError=null;}
                            if(observation.Type is "error" or "gap"){NetworkError=observation.Error;if(observation.Type=="error")NetworkLive=false;NetworkLost+=observation.Lost;}
                        }
                        else
                        {
                            if(observation.Type=="ready"){ProcessLive=true;ProcessError=null;}
                            if(observation.Type is "error" or "gap"){ProcessError=observation.Error;if(observation.Type=="error")ProcessLive=false;ProcessLost+=observation.Lost;}
                        }
                    }
                    // Raised outside the lock on the helper task's thread, only for current
                    // observations.
                    Observation?.Invoke(observation);
                }
            }
            catch(OperationCanceledException) when(token.IsCancellationRequested){}
            catch(Exception ex)
            {
                // 1223 is the Windows error returned when the user cancels the elevation prompt.
                var declined=ex is System.ComponentModel.Win32Exception{NativeErrorCode:1223};
                var reason=declined?"Administrator tracing declined.":$"Tracing unavailable: {ex.Message}";
                lock(gate){ProcessLive=NetworkLive=FileIoLive=false;ProcessError=$"{reason} 500 ms snapshots; brief processes can be missed.";NetworkError=$"{reason} Endpoint snapshots only; traffic rates unavailable.";FileIoError=$"{reason} File attribution unavailable; filesystem watching is independent.";denied=true;}
                // These gaps bypass the generation filter; the first has no capability and stands
                // for process tracing.
                Observation?.Invoke(new("gap",null,null,null,0,null,DateTime.UtcNow,Error:reason));
                Observation?.Invoke(new("gap",null,null,null,0,null,DateTime.UtcNow,Error:reason,Capability:"network"));
                Observation?.Invoke(new("gap",null,null,null,0,null,DateTime.UtcNow,Error:reason,Capability:"fileio"));
            }
        }
        catch(Exception ex){failure=ex;}
        lock(gate)
        {
            this.writer=null;this.pipe=null;helperProcessId=0;ProcessLive=NetworkLive=FileIoLive=false;
            // Pending SendConfigurationAsync callers see a cancellation rather than waiting
            // forever.
            foreach(var acknowledgement in acknowledgements.Values)acknowledgement.TrySetCanceled();
            acknowledgements.Clear();
        }
        pipe?.Dispose();
        if(helper!=null)
        {
            // Waits up to 4 s for the helper to exit; the helper is not killed.
            try{await helper.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(4)).ConfigureAwait(false);}catch{}
            helper.Dispose();
        }
        // Rethrows with its original stack, faulting helperTask; Dispose ignores that fault.
        if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
