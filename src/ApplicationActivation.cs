using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Keeps one instance per user and install. The listener accepts a single client at a time, reads
/// one line, and answers only JSON requests.
/// </summary>
sealed class ApplicationActivation(string runtime, Func<ApplicationRequest, CancellationToken, Task<ActivationReply>> receive) :
    IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint process);

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(uint process);

    readonly CancellationTokenSource lifetime = new();
    readonly string name = Name(runtime);
    Task? worker;
    bool disposed;

    /// <summary>
    /// The name hashes the user SID (<see cref="McpLink.Account"/>) with the normalized,
    /// upper-cased install path, so a different user or install gets a different pipe and mutex.
    /// Only the first 20 hex digits, 80 bits, are used.
    /// </summary>
    internal static string Name(string runtime)
    {
        var user = McpLink.Account;
        var source = user + "|" + Path.GetFullPath(runtime).TrimEnd('\\').ToUpperInvariant();
        return "BrariVo.Host." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(source))).Substring(0, 20);
    }

    internal static bool Send(string runtime, string intent, int timeout = 1500)
    {
        // Plain intents get no reply; anything outside this list is never sent.
        if (intent is not ("open" or "find" or "background" or "exit")) return false;
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name(runtime), PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeout);
            var data = Encoding.UTF8.GetBytes(intent + "\n");
            pipe.Write(data);
            pipe.Flush();
            return true;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Whether a host listens for this runtime: its pipe takes a connection within 250 ms. The
    /// probe sends an empty line, which the host refuses without a reply by closing the
    /// connection; the read waits for that, so the host is ready for the next client after it.
    /// </summary>
    internal static bool Listening(string runtime)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name(runtime), PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(250);
            pipe.WriteByte((byte)'\n');
            pipe.Flush();
            pipe.ReadByte();
            return true;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
    }

    internal static ActivationReply Send(string runtime, ApplicationRequest request, int timeout = 4000) =>
        SendAsync(runtime, request, timeout).GetAwaiter().GetResult();

    static async Task<ActivationReply> SendAsync(string runtime, ApplicationRequest request, int timeout)
    {
        if (!request.Validate(out var valid, out var error)) return ActivationReply.Refused(error!);
        try
        {
            using var stop = new CancellationTokenSource(timeout);
            // Mono elsewhere may queue this connection on a listener that is closing after its
            // previous client, which resets it; a replay is idempotent, so the request goes again to
            // the next listener if one takes it within 250 ms.
            string? line;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var pipe = new NamedPipeClientStream(".", Name(runtime), PipeDirection.InOut,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await (attempt == 0 ? pipe.ConnectAsync(stop.Token) : pipe.ConnectAsync(250, stop.Token)).ConfigureAwait(false);
                    // Lets the server process take foreground focus when it shows its window for
                    // this request; a failed lookup, or one the system lacks (Mono elsewhere), only
                    // skips that.
                    try { if (GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server)) AllowSetForegroundWindow(server); }
                    catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
                    var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(valid) + "\n");
                    await pipe.WriteAsync(data, stop.Token).ConfigureAwait(false);
                    await pipe.FlushAsync(stop.Token).ConfigureAwait(false);
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
                    // Replies are limited to 4096 characters so a faulty server cannot grow the
                    // read without bound.
                    line = await TracingCoordinator.ReadBoundedLineAsync(reader, 4096, stop.Token).ConfigureAwait(false);
                    break;
                }
                catch (IOException) when (attempt < 3 && Type.GetType("Mono.Runtime") is not null) { }
            }
            return line is null
                ? new("unavailable", "The running BrariVo did not accept this request. Restart BrariVo and try again.")
                : JsonSerializer.Deserialize<ActivationReply>(line) ?? ActivationReply.Refused("BrariVo returned an invalid activation reply.");
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException or OperationCanceledException or JsonException)
        {
            return new("unavailable", "BrariVo is starting or finishing file work. Try again in a moment.");
        }
    }

    internal static bool RequestExitAndWait(string runtime, TimeSpan timeout)
    {
        Mutex mutex;
        // No mutex means no instance is running, which counts as already exited.
        try { mutex = Mutex.OpenExisting(@"Local\" + Name(runtime)); }
        catch (System.Threading.WaitHandleCannotBeOpenedException) { return true; }
        using (mutex)
        {
            var reply = Send(runtime, ApplicationRequest.New("maintenance-exit", "", ""));
            // Falls back to the plain exit intent only when the structured request got no usable
            // reply, as from an older listener; an explicit refusal stops here.
            if (!reply.Accepted && (reply.Status != "unavailable" || !Send(runtime, "exit"))) return false;
            bool acquired;
            // Getting the mutex means the running instance has released it. An abandoned mutex
            // means it ended without releasing, which also counts as exited.
            try { acquired = mutex.WaitOne(timeout); }
            catch (AbandonedMutexException) { acquired = true; }
            if (acquired) mutex.ReleaseMutex();
            return acquired;
        }
    }

    internal void Start()
    {
        worker ??= Task.Run(Listen);
    }

    async Task Listen()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                // FirstPipeInstance makes creation fail if another process already owns this name;
                // that failure and client errors delay 100 ms before the next try.
                using var pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 128, 128, McpLink.Security());
                // Mono's pipes ignore the token while they wait for a client; there closing the
                // pipe ends the wait.
                using (lifetime.Token.Register(pipe.Dispose))
                    await pipe.WaitForConnectionAsync(lifetime.Token).ConfigureAwait(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // Each client has two seconds in total to send its request, get it handled and
                // read the reply.
                timeout.CancelAfter(2000);
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 128, true);
                var line = await TracingCoordinator.ReadBoundedLineAsync(reader, 400000, timeout.Token).ConfigureAwait(false);
                ApplicationRequest? request = line is null ? null : ApplicationRequest.Decode(line);
                ActivationReply reply;
                if (request is null) reply = ActivationReply.Refused("Invalid BrariVo activation request.");
                else if (!request.Validate(out var valid, out var error)) reply = ActivationReply.Refused(error!);
                else reply = await receive(valid, timeout.Token).ConfigureAwait(false);
                // Plain-text intents from the simple Send never read a reply, so only JSON
                // requests get one.
                if (line?.StartsWith('{') == true)
                {
                    var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply) + "\n");
                    await pipe.WriteAsync(data, timeout.Token).ConfigureAwait(false);
                    await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) when (lifetime.IsCancellationRequested) { }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (!lifetime.IsCancellationRequested) await Task.Delay(100, lifetime.Token).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        // Waits for the listener to stop before the token source is disposed, so it never sees a
        // disposed token.
        try { worker?.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        finally { lifetime.Dispose(); }
    }
}
