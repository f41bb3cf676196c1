/*
 * Runs an elevated helper copy of the application that traces activity for a parent process and
 * streams JSON lines back over the parent's named pipe. LaunchArguments builds the runas start
 * info carrying the parent pid, pipe name and token. RunAsync checks those arguments, connects,
 * verifies the pipe server's pid and completes a hello/accepted handshake. It then reads commands
 * whose generation numbers decide when the process, network and file-I/O sessions are stopped and
 * rebuilt. Every session publishes into one bounded channel drained by a single sender task, and
 * one cancellation source, also cancelled when the parent exits, ends everything.
 */
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Channels;

namespace BrariVo;

public static class ProcessHelper
{
  /// <summary>
  /// Bound passed to ReadBoundedLineAsync for each command line; commands can carry file-I/O root
  /// and program lists, so it is far larger than the 128 used for the handshake reply.
  /// </summary>
  internal const int CommandLineLimit = 81920;

  /// <summary>
  /// An empty array returns false instead of indexing past the end.
  /// </summary>
  public static bool IsHelperArgs(string[] args) =>
    args.Length is not 0 && args[0] == "--process-helper";

  /// <summary>
  /// Relaunches the same executable elevated through the runas verb, which needs UseShellExecute,
  /// with a hidden window. RunAsync checks the argument order (flag, pid, pipe name, token) by
  /// position.
  /// </summary>
  internal static ProcessStartInfo LaunchArguments(int parentPid,
    string pipeName, string token)
  {
    string runtime = Environment.ProcessPath ??
      throw new InvalidOperationException(
        "Application executable is unavailable.");
    var info = new ProcessStartInfo(runtime)
    {
      UseShellExecute = true,
      Verb = "runas",
      WindowStyle = ProcessWindowStyle.Hidden
    };

    // Under the dotnet host, ProcessPath is the host itself, so the assembly path goes first to
    // tell the host which app to run; the host does not pass it on to Main, which leaves the flag
    // at index 0.
    if (Path.GetFileNameWithoutExtension(runtime)
      .Equals("dotnet", StringComparison.OrdinalIgnoreCase))
      info.ArgumentList.Add(
        System.Reflection.Assembly.GetExecutingAssembly().Location);

    info.ArgumentList.Add("--process-helper");
    info.ArgumentList.Add(parentPid.ToString());
    info.ArgumentList.Add(pipeName);
    info.ArgumentList.Add(token);
    return info;
  }

  public static async Task RunAsync(string[] args)
  {
    // Exactly four arguments are required: a positive pid, a pipe name of at most 128 characters
    // that starts with the prefix embedding that pid, and a 64-character token. Anything else ends
    // the helper without output.
    if (args.Length is not 4 || !int.TryParse(args[1], out int parentPid) ||
      parentPid <= 0 ||
      !args[2].StartsWith($"BrariVo-process-{parentPid}-", StringComparison.Ordinal) ||
      args[2].Length > 128 || args[3].Length is not 64)
      return;

    // The single cancellation source for the helper. Parent exit, sender failure, the end of the
    // command loop and the finally block all cancel it.
    using var lifetime = new CancellationTokenSource();
    using var pipe = new NamedPipeClientStream(".", args[2],
      PipeDirection.InOut, PipeOptions.Asynchronous);
    Process? parent = null;
    ProcessTraceSession? process = null;
    NetworkTraceSession? network = null;
    FileIoTraceSession? fileIo = null;

    try
    {
      parent = Process.GetProcessById(parentPid);
      // Reading Handle opens the parent process now, so an access failure surfaces here as a
      // Win32Exception and is caught below.
      _ = parent.Handle;
      // Watcher task: when the parent exits, lifetime is cancelled, which ends the command loop,
      // the sender and every session. If lifetime is cancelled first, the wait throws and the
      // exception is swallowed.
      _ = Task.Run(async () =>
      {
        try
        {
          await parent.WaitForExitAsync(lifetime.Token);
          lifetime.Cancel();
        }
        catch (OperationCanceledException)
        {
        }
      });

      // The pipe work runs only when the parent's executable path matches this process's path,
      // ignoring case; otherwise the helper falls through to finally.
      if (Environment.ProcessPath is not null &&
        Environment.ProcessPath.Equals(
          ProcessNative.Read(parentPid, 0, "Unknown",
            readExecutablePath: true).ExecutablePath,
          StringComparison.OrdinalIgnoreCase))
      {
        await pipe.ConnectAsync(10_000, lifetime.Token);
        // After connecting, the pid reported for the pipe's server must equal the parent pid, so a
        // pipe with this name created by another process is rejected.
        if (!ProcessNative.GetNamedPipeServerProcessId(pipe.SafePipeHandle,
          out uint serverPid) || serverPid != parentPid)
          return;

        // leaveOpen keeps disposal of the reader and writer from closing the pipe, which the
        // pipe's own using disposes. AutoFlush sends each JSON line as soon as it is written.
        using var input = new StreamReader(pipe, System.Text.Encoding.UTF8,
          detectEncodingFromByteOrderMarks: false,
          bufferSize: 4096, leaveOpen: true);
        using StreamWriter output = new(pipe, new System.Text.UTF8Encoding(false),
          bufferSize: 65_536, leaveOpen: true) { AutoFlush = true };

        // Handshake: send hello with the token, then require the exact reply accepted within 5
        // seconds, or before lifetime ends, with the reply bounded to 128.
        await output.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(
          new ProcessWire("hello", args[3])));
        using var handshakeTimeout =
          CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        handshakeTimeout.CancelAfter(TimeSpan.FromSeconds(5));
        if (await TracingCoordinator.ReadBoundedLineAsync(input,
          128, handshakeTimeout.Token) is not "accepted")
          return;
        // A helper whose token is not in the Administrators role returns after the handshake
        // without tracing.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent())
          .IsInRole(WindowsBuiltInRole.Administrator))
          return;

        // Publish uses TryWrite, so once 4096 messages are pending a write fails instead of
        // waiting; Wait mode affects only WriteAsync. The dropped message is then counted under
        // its capability.
        var channel = Channel.CreateBounded<ProcessWire>(
          new BoundedChannelOptions(4096)
          {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.Wait
          });
        // These drop counters are shared with the sessions' takeLost callbacks. Each callback
        // reads and zeroes its counter with Interlocked.Exchange, so every drop is reported in
        // exactly one gap.
        long processLost = 0, networkLost = 0, fileIoLost = 0;
        void Publish(ProcessWire message)
        {
          if (!channel.Writer.TryWrite(message))
          {
            // Any capability other than network or fileio counts against processLost, which
            // includes process messages.
            if (message.Capability == "network")
              Interlocked.Increment(ref networkLost);
            else if (message.Capability == "fileio")
              Interlocked.Increment(ref fileIoLost);
            else
              Interlocked.Increment(ref processLost);
          }
        }
        // The only reader of the channel writes each message as one JSON line. An IO failure,
        // cancellation or a disposed pipe cancels lifetime, which also stops the command loop.
        var sending = Task.Run(async () =>
        {
          try
          {
            await foreach (ProcessWire message in channel.Reader
              .ReadAllAsync(lifetime.Token))
              await output.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(
                message).AsMemory(), lifetime.Token);
          }
          catch (Exception ex) when (ex is IOException or OperationCanceledException
            or ObjectDisposedException)
          {
            lifetime.Cancel();
          }
        });

        // lastRequest lets Acceptable judge each command against the previous request id.
        // Generations start at -1, so a first command carrying any other generation sets up or
        // clears each session.
        long lastRequest = -1, processGeneration = -1, networkGeneration = -1;
        long fileIoGeneration = -1;
        while (!lifetime.IsCancellationRequested)
        {
          string? line = await TracingCoordinator.ReadBoundedLineAsync(input,
            CommandLineLimit, lifetime.Token);
          // A null line ends the loop. Malformed JSON throws JsonException, which the outer catch
          // absorbs.
          if (line is null)
            break;
          TracingCommand? command = System.Text.Json
            .JsonSerializer.Deserialize<TracingCommand>(line);
          // A command that fails Acceptable ends the helper rather than being skipped.
          if (command is null || !command.Acceptable(lastRequest))
            break;
          lastRequest = command.RequestId;

          // A session is rebuilt only when its generation changes: the old one is stopped and
          // awaited, then a new one is created if the command enables it. Example: generation 3 to
          // 4 with Processes false leaves no session. If the generation is unchanged, the running
          // session stays even when the flag differs.
          if (processGeneration != command.ProcessGeneration)
          {
            if (process is not null)
              await process.StopAsync();
            process = null;
            processGeneration = command.ProcessGeneration;
            if (command.Processes)
              process = new(parentPid, processGeneration, Publish,
                () => Interlocked.Exchange(ref processLost, 0), lifetime.Token);
          }
          if (networkGeneration != command.NetworkGeneration)
          {
            if (network is not null)
              await network.StopAsync();
            network = null;
            networkGeneration = command.NetworkGeneration;
            if (command.Network)
              network = new(parentPid, networkGeneration, Publish,
                () => Interlocked.Exchange(ref networkLost, 0),
                lifetime.Token);
          }
          if (fileIoGeneration != command.FileIoGeneration)
          {
            if (fileIo is not null)
              await fileIo.StopAsync();
            fileIo = null;
            fileIoGeneration = command.FileIoGeneration;
            // Roots, program paths and the runtime exclusion are normalized before the session
            // receives them, and missing lists become empty arrays.
            if (command.FileIo)
              fileIo = new(parentPid, fileIoGeneration,
                (command.FileIoRoots ?? []).Select(Paths.Normalize).ToArray(),
                (command.FileIoPrograms ?? []).Select(Paths.Normalize).ToArray(),
                Paths.Normalize(command.RuntimeExclusion), Publish,
                () => Interlocked.Exchange(ref fileIoLost, 0), lifetime.Token);
          }
          // Each command is acknowledged with configured and its request id once the session
          // changes are done. WriteAsync waits for room, so the acknowledgement is not dropped.
          await channel.Writer.WriteAsync(new ProcessWire("configured",
            Capability: "control", RequestId: command.RequestId), lifetime.Token);
        }

        // Cancelling lifetime and completing the channel stop the sender. It gets up to 2 seconds
        // to finish, and a timeout or failure is ignored.
        lifetime.Cancel();
        channel.Writer.TryComplete();
        try
        {
          await sending.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
      }
    }
    catch (Exception ex)
      when (ex is IOException or OperationCanceledException
        or System.ComponentModel.Win32Exception
        or InvalidOperationException or System.Text.Json.JsonException)
    {
    }
    finally
    {
      // Cancels lifetime so the parent watcher ends, stops whichever sessions were created,
      // waiting on each in turn, then releases the parent process.
      lifetime.Cancel();
      if (process is not null)
        await process.StopAsync();
      if (network is not null)
        await network.StopAsync();
      if (fileIo is not null)
        await fileIo.StopAsync();
      parent?.Dispose();
    }
  }
}

/// <summary>
/// Runs one kernel ETW session for process start and stop events on a background task until
/// StopAsync or lifetime ends it. Every message it emits is tagged with capability process and its
/// generation.
/// </summary>
internal sealed class ProcessTraceSession
{
  private readonly CancellationTokenSource stop;
  private readonly Task worker;

  public ProcessTraceSession(int parentPid, long generation,
    Action<ProcessWire> publish, Func<long> takeLost, CancellationToken lifetime)
  {
    // Linked to lifetime, so either StopAsync or helper shutdown ends the worker.
    stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
    worker = Task.Run(async () =>
    {
      TraceEventSession? session = null;
      try
      {
        try
        {
          // A fresh GUID gives each session its own name. StopOnDispose ends the kernel session
          // when the finally block disposes it.
          session = new TraceEventSession(
            $"BrariVo-process-{parentPid}-{Guid.NewGuid():N}",
            TraceEventSessionOptions.Create | TraceEventSessionOptions.NoRestartOnCreate)
          {
            StopOnDispose = true,
            BufferSizeMB = 16
          };
          session.EnableKernelProvider(KernelTraceEventParser.Keywords.Process,
            KernelTraceEventParser.Keywords.None);
          // Maps pid to start time so a stop event can report the start time recorded at start or
          // from the snapshot. The snapshot fills it before Process runs, so its writes don't
          // overlap the handlers.
          var known = new Dictionary<int, DateTime?>();
          session.Source.Kernel.ProcessStart += data =>
          {
            DateTime start = data.TimeStamp.ToUniversalTime();
            ProcessObservation observation = ProcessNative.Read(data.ProcessID,
              data.ParentID, data.ImageFileName, readExecutablePath: true);
            // If ProcessNative could not read a start time, the event timestamp is used and marked
            // as estimated.
            observation = observation.StartedUtc is null
              ? observation with { StartedUtc = start, StartTimeEstimated = true }
              : observation;
            known[data.ProcessID] = observation.StartedUtc;
            Emit(new ProcessWire("start", Entry: observation,
              SourceUtc: start));
          };
          session.Source.Kernel.ProcessStop += data =>
          {
            // A pid missing from known yields a null start time.
            known.Remove(data.ProcessID, out DateTime? start);
            Emit(new ProcessWire("stop", Pid: data.ProcessID,
              StartedUtc: start, SourceUtc: data.TimeStamp.ToUniversalTime()));
          };

          // The provider is enabled and the handlers attached before the snapshot is taken. The
          // receiver gets the snapshot, then ready, then live events.
          DateTime started = DateTime.UtcNow;
          ProcessObservation[] snapshot = ProcessNative.Enumerate(
            readExecutablePaths: true);
          foreach (ProcessObservation item in snapshot)
            known[item.Pid] = item.StartedUtc;
          Emit(new ProcessWire("snapshot", Entries: snapshot,
            SourceUtc: started));
          Emit(new ProcessWire("ready", SourceUtc: started));

          // Stopping halts processing and the session so that Process returns. Errors during this
          // teardown are ignored.
          using var registration = stop.Token.Register(() =>
          {
            try
            {
              session.Source.StopProcessing();
              session.Stop(false);
            }
            catch
            {
            }
          });
          // Process blocks until the session ends, so it runs on a LongRunning task without a
          // token; only the registration above ends it.
          Task<bool> processing = Task.Factory.StartNew(session.Source.Process,
            CancellationToken.None, TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

          // Every second, loss is the growth in EventsLost plus the channel drops taken from
          // takeLost. Example: EventsLost goes from 10 to 14 with 3 dropped messages, giving a gap
          // with Lost 7. On stop, Delay throws into the OperationCanceledException catch.
          long previousLost = 0;
          while (!processing.IsCompleted)
          {
            await Task.Delay(TimeSpan.FromSeconds(1), stop.Token);
            long lost = session.EventsLost;
            long delta = Math.Max(0, lost - previousLost) + takeLost();
            previousLost = lost;
            if (delta > 0)
              Emit(new ProcessWire("gap", SourceUtc: DateTime.UtcNow,
                Error: "Process events lost; snapshot reconciliation remains active.",
                Lost: delta));
          }
          // Awaiting surfaces exceptions from Process. Ending without a stop request is reported
          // as an error.
          await processing;
          if (!stop.IsCancellationRequested)
            throw new IOException("Process tracing ended unexpectedly.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
          // The error goes through publish with the same tags Emit adds; if the channel is full it
          // is dropped and counted like any other message.
          publish(new ProcessWire("error", SourceUtc: DateTime.UtcNow,
            Error: ex.Message, Capability: "process", Generation: generation));
        }
      }
      finally
      {
        session?.Dispose();
      }
    });

    void Emit(ProcessWire item) =>
      publish(item with { Capability = "process",
        Generation = generation });
  }

  /// <summary>
  /// Cancels, waits for the worker to dispose the session while ignoring its exceptions, and only
  /// then disposes stop.
  /// </summary>
  public async Task StopAsync()
  {
    stop.Cancel();
    try
    {
      await worker.ConfigureAwait(false);
    }
    catch
    {
    }
    stop.Dispose();
  }
}
