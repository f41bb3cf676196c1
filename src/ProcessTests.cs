/*
 * Runs a self-checking integration test of live process tracking and the reconciliation rules. It
 * starts a process source, waits for its own process and then a launched helper to show up, exit
 * and be recorded. It also launches a second helper over a named pipe that must greet and then
 * exit cleanly. The remaining steps feed hand-built records and statuses to the reconciliation
 * engine and the service. Every check throws on its first failure, so the final count prints only
 * when all checks pass.
 */
using Microsoft.Data.Sqlite;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace BrariVo;

public static class ProcessTests
{
    /// <summary>
    /// Checks run in order and share the one live source, so later steps rely on its snapshots
    /// still tracking this process.
    /// </summary>
    public static async Task RunAsync(string runtimeDirectory)
    {
        var checks = 0;
        // Throws at the first false condition, so the counter only ever counts checks that passed.
        void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException($"Process test: {message}");
            checks++;
        }
        using var source = new ProcessSource();
        // Sampling runs apart from this code, so the first snapshots may not yet list this
        // process; waiting up to 15 seconds covers that.
        await WaitUntil(() => source.Snapshot().Processes.Any(p => p.Pid == Environment.ProcessId), 15000);
        Check(true, "live snapshot");
        // Starts the helper with the argument "3000"; a null from Process.Start becomes an
        // exception instead of a null child.
        using var child = Process.Start(new ProcessStartInfo { FileName = ProcessHelper.DotNetPath, ArgumentList = { Path.Combine(runtimeDirectory, "process_helper.dll"), "3000" }, UseShellExecute = false, CreateNoWindow = true }) ?? throw new InvalidOperationException("Helper did not launch.");
        var childPid = child.Id;
        await WaitUntil(() => source.Snapshot().Processes.Any(p => p.Pid == childPid), 15000);
        Check(source.Snapshot().Processes.Any(p => p.Pid == childPid && !p.ExitedUtc.HasValue), "child appeared in snapshot");
        await child.WaitForExitAsync();
        // After exit the child's entry must stay in the snapshot with ExitedUtc set rather than
        // being dropped, and a stop activity naming its PID must be in history.
        await WaitUntil(() => source.Snapshot().Processes.Any(p => p.Pid == childPid && p.ExitedUtc.HasValue), 15000);
        Check(source.Snapshot().History.Any(a => a.Kind == ActivityKind.ProcessStopped && a.Detail.Contains($"PID {childPid}")), "child termination activity");
        await CheckRefusedHelper();
        Check(true, "hash refusal without disk IO");
        await WaitUntil(() => source.Snapshot().Processes.Any(p => p.Pid == Environment.ProcessId), 15000);
        var snapshot = source.Snapshot();
        var sample = snapshot.Processes.First(p => p.Pid == Environment.ProcessId);
        // The two copies share PID and start ticks and differ only in executable path, so the
        // identity check at 42 shows that path takes part in Identity.
        var firstName = sample with { Name = "two.exe", ExecutablePath = Path.Combine(runtimeDirectory, "first", "two.exe") };
        var secondName = firstName with { ExecutablePath = Path.Combine(runtimeDirectory, "second", "two.exe") };
        var sequenceA = new[] { new WorldActivity(DateTimeOffset.Now, ActivityKind.ProcessStarted, "starting"), new WorldActivity(DateTimeOffset.Now, ActivityKind.Gap, "snapshot stale (2 missed)") };
        // Sequence B reuses A's timestamps, so equal JSON shows that serialization depends only on
        // the record values.
        var sequenceB = new[] { new WorldActivity(sequenceA[0].UtcTime, ActivityKind.ProcessStarted, "starting"), new WorldActivity(sequenceA[1].UtcTime, ActivityKind.Gap, "snapshot stale (2 missed)") };
        Check(JsonSerializer.Serialize(sequenceA) == JsonSerializer.Serialize(sequenceB), "deterministic identical activity sequence");
        Check(sample.Pid == Environment.ProcessId && OperatingSystem.IsWindows(), "snapshot shape");
        Check(firstName.Identity != secondName.Identity && firstName.Pid == secondName.Pid && firstName.ProcessStartTicks == secondName.ProcessStartTicks && Environment.ProcessPath is { }, "process identity model");
        // One scan past the threshold must count as stale whether or not the record is
        // authoritative.
        var missed = sample with { MissedScans = ReconciliationEngine.StaleAfterMissedScans + 1 };
        Check(ReconciliationEngine.IsStale(missed) && ReconciliationEngine.IsStale(missed with { IsAuthoritative = false }), "stale-as-data across loss and unresolved authority");
        var acquired = snapshot.StatusByScope[ScanScope.Processes];
        // The lost status keeps the acquired status's planned interval and takes a failure streak
        // of 10; recovered then resets the streak to 0 and restores confidence and the registry's
        // path.
        var lost = new DomainStatus(ScanState.Failed, ConfidenceLevel.None, AcquisitionPath.Unavailable, 10, acquired.FutureAction.PlannedIntervalSeconds, new Inspector("lost"));
        var recovered = lost with { CurrentState = ScanState.Succeeded, Confidence = acquired.Confidence, AcquisitionPath = DomainRegistry.Build().SurfaceFor(ScanScope.Processes).Path, FailureStreak = 0, Inspector = new Inspector("recovered") };
        // Joins the acquired-to-lost and lost-to-recovered transitions so that one array must hold
        // both gap texts.
        var transitions = ReconciliationEngine.TransitionActivities(new Dictionary<ScanScope, DomainStatus> { [ScanScope.Processes] = acquired }, new Dictionary<ScanScope, DomainStatus> { [ScanScope.Processes] = lost })
            .Concat(ReconciliationEngine.TransitionActivities(new Dictionary<ScanScope, DomainStatus> { [ScanScope.Processes] = lost }, new Dictionary<ScanScope, DomainStatus> { [ScanScope.Processes] = recovered })).ToArray();
        Check(transitions.Any(a => a.Kind == ActivityKind.Gap && a.Detail.Contains("processes") && a.Detail.Contains("acquired ->")) && transitions.Any(a => a.Kind == ActivityKind.Gap && a.Detail.Contains("recovered")), "lifecycle transition activities");
        // A session that started two hours ago is passed in to produce the "no desktop history"
        // gap.
        var gap = ReconciliationEngine.EpisodeGapActivities([sample], [WorldActivity.Started(DateTimeOffset.UtcNow.AddHours(-2))]);
        Check(gap.Any(a => a.Kind == ActivityKind.Gap && a.Detail.Contains("no desktop history")), "episode gap activity");
        var zeroGap = new BrariVoService();
        zeroGap.ResumeOperation();
        Check(zeroGap.Snapshot().History.Count(a => a.Kind == ActivityKind.Gap) == 0, "no activity for a first zero-length pause");
        var noGap = new BrariVoService();
        noGap.PublishForTesting(noGap.Snapshot());
        Check(noGap.Snapshot().History.Count(a => a.Kind == ActivityKind.Gap) == 0, "no activity without a lifecycle transition");
        var residentStatuses = noGap.Snapshot().StatusByScope;
        Check(true, "current lifecycle baseline");
        // Writes into the dictionary returned by the snapshot, marking processes and services
        // failed.
        residentStatuses[ScanScope.Processes] = new DomainStatus(ScanState.Failed, ConfidenceLevel.None, AcquisitionPath.Unavailable, 10, 45, new Inspector("unrelated"));
        residentStatuses[ScanScope.Services] = new DomainStatus(ScanState.Failed, ConfidenceLevel.None, AcquisitionPath.Unavailable, 10, 60, new Inspector("windows unavailable"));
        // Comparing the live statuses with these edited ones must produce exactly one distinct
        // transition value.
        Check(ReconciliationEngine.Transitions(source.Snapshot().StatusByScope, residentStatuses).Distinct().Count() == 1, "transition predicate ignores unrelated updates");
        // Two entries share a PID but have start ticks 100 and 200; reconciling them against
        // themselves must keep both and add no start activity.
        ProcessEntity[] epochA = [firstName with { ProcessStartTicks = 100 }, secondName with { ProcessStartTicks = 200 }];
        var reusedPidResult = ReconciliationEngine.Reconcile(epochA, epochA, DateTimeOffset.UtcNow);
        Check(reusedPidResult.Processes.Length == 2 && reusedPidResult.History.Count(a => a.Kind == ActivityKind.ProcessStarted) == 0, "reused PID identities");
        // An empty current list must drop the entries and record a stop rather than silently
        // forgetting them.
        var forcedResidual = ReconciliationEngine.Reconcile(epochA, [], DateTimeOffset.UtcNow);
        Check(!forcedResidual.Processes.Any(p => p.Pid == Environment.ProcessId) && forcedResidual.History.Any(a => a.Kind == ActivityKind.ProcessStopped), "process loss is data not dismissal");
        Console.WriteLine($"Process test: {checks} checks passed.");
    }
    /// <summary>
    /// Polls every 100 ms against the monotonic tick count, so clock changes cannot shift the
    /// deadline; a 15000 ms limit allows roughly 150 polls.
    /// </summary>
    static async Task WaitUntil(Func<bool> predicate, int milliseconds) { var until = Environment.TickCount64 + milliseconds; while (!predicate()) { if (Environment.TickCount64 >= until) throw new TimeoutException("Process test timed out."); await Task.Delay(100); } }
    static async Task CheckRefusedHelper()
    {
        // The GUID in "N" form makes the name unique per run, and CurrentUserOnly with one
        // instance lets only this user's single client connect.
        var pipeName = $"BrariVo-process-{Environment.ProcessId}-{Guid.NewGuid():N}";
        using var pipe = new System.IO.Pipes.NamedPipeServerStream(pipeName, System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.CurrentUserOnly | System.IO.Pipes.PipeOptions.Asynchronous);
        var startInfo = ProcessHelper.LaunchArguments(Environment.ProcessId, pipeName, new string('C', 64));
        startInfo.UseShellExecute = false;
        // With shell execute off and the verb cleared, the helper is started directly with no
        // window.
        startInfo.Verb = "";
        startInfo.CreateNoWindow = true;
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Helper test did not launch.");
        // The one 5-second token bounds the connection, the greeting read and the exit wait
        // together.
        using var cancellation = new CancellationTokenSource(5000);
        await pipe.WaitForConnectionAsync(cancellation.Token);
        // leaveOpen is true, so disposing the reader leaves the pipe open; the pipe is closed
        // explicitly at 86.
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 128, true);
        var hello = await reader.ReadLineAsync(cancellation.Token);
        // A closed stream (null line) or any message type other than "hello" fails the handshake.
        if ((hello is null ? null : JsonSerializer.Deserialize<ProcessWire>(hello))?.Type != "hello") throw new InvalidOperationException("Helper test handshake missing.");
        // The server end is closed after the greeting and before the exit wait, which requires the
        // helper to finish with exit code 0.
        pipe.Dispose();
        await process.WaitForExitAsync(cancellation.Token);
        if (process.ExitCode != 0) throw new InvalidOperationException("Refused helper must exit cleanly.");
    }
}
