using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace BrariVo;

internal static class McpLevels
{
    /// <summary>The levels offered, weakest first; each one's wording is <see cref="What"/>.</summary>
    internal static readonly McpLevel[] Offered =
    [
        McpLevel.Nothing, McpLevel.Read, McpLevel.See, McpLevel.Arrange, McpLevel.Act
    ];

    internal static string What(McpLevel level) => level switch
    {
        McpLevel.Read => "Saved scans, programs, connections, performance and history, as BrariVo shows them.",
        McpLevel.See => "Also workspace layouts and available panel rows, including panels behind other tabs, the map's state, the selection, and what BrariVo monitors. A client can open the window.",
        McpLevel.Arrange => "Also create, change, switch and close workspaces and panels, save and open layouts in Win+S, and arrange maps and monitoring. Turning on file activity tracing still asks you in Windows' administrator prompt.",
        McpLevel.Act => "Also file actions, as you take them: reveal, rename, move, copy, new folder, undo and redo run at once, and Undo reverses changes that can still be verified. Opening a file, the Recycle Bin and ending a program ask you here first, unless you turn Ask first off. Nothing is ever deleted permanently.",
        _ => "MCP clients can connect, but every tool call is refused."
    };

    /// <summary>
    /// The words in which a tool refuses, for an answer and in the window's history.
    /// Only the user can allow more (menu → MCP…), so the client asks them.
    /// </summary>
    internal static string Refusal(McpLevel needed) =>
        $"This needs \"{needed}\" in BrariVo's MCP window (menu → MCP…). Only the user can allow it there; ask them.";
}

/// <summary>A tool's refusal; the message is all a client is meant to read.</summary>
internal sealed class McpRefusal(string message) : Exception(message);

/// <summary>
/// How the stdio half (brarivo --mcp) reaches the BrariVo window that is running.
/// One JSON line each way over a named pipe that only the same person can open.
/// </summary>
internal static class McpLink
{
    internal const int Version = 1;

    /// <summary>The request line a client sends may not exceed this many bytes.</summary>
    internal const int RequestLimit = 64 * 1024;

    /// <summary>The answer line a client reads may not exceed this many bytes.</summary>
    internal const int ReplyLimit = 512 * 1024;

    internal const string ClosedMessage =
        "BrariVo is not open. Call open_brarivo to start it, or ask the user to open it.";

    /// <summary>
    /// The pipe's name. A parent process sets BRARIVO_MCP_PIPE on BrariVo and on the client
    /// it starts, so the two always meet; otherwise the name follows the user's account,
    /// which is unique on the machine.
    /// </summary>
    internal static string PipeName
    {
        get
        {
            var pipe = Environment.GetEnvironmentVariable("BRARIVO_MCP_PIPE");
            // Only a name of 1 to 128 letters, digits, '-', '.' or '_' is taken as given; anything
            // else falls back to the account's name rather than failing.
            if (pipe is { Length: > 0 and <= 128 } && pipe.All(c =>
                    char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
                return pipe;
            return $"BrariVo.App.{Account}";
        }
    }

    /// <summary>
    /// The account the per-user names follow: its SID, or the user's name where the system has
    /// no Windows accounts (Mono has no SID to give and throws).
    /// </summary>
    internal static string Account
    {
        get
        {
            try { return System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value ?? "unknown"; }
            catch (NotImplementedException) { return Environment.UserName; }
        }
    }

    /// <summary>
    /// Who may connect: this account only, and never the network. Where the system has no
    /// Windows accounts (Mono), there is no access list to set: null leaves the pipe what the
    /// system makes it, a socket file that its file permissions guard.
    /// </summary>
    internal static PipeSecurity? Security()
    {
        var rule = new PipeSecurity();
        SecurityIdentifier user;
        try
        {
            user = System.Security.Principal.WindowsIdentity.GetCurrent().User
                ?? throw new InvalidOperationException("No user identity.");
        }
        catch (NotImplementedException) { return null; }
        rule.AddAccessRule(new(user, PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        // The Deny entry for network logons holds even for this same account, so the pipe cannot
        // be opened over the network.
        rule.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl,
            System.Security.AccessControl.AccessControlType.Deny));
        return rule;
    }

    /// <summary>
    /// Sends one tool call and returns BrariVo's answer. Called by the stdio half.
    /// </summary>
    internal static async Task<JsonElement> AskAsync(
        string client, string tool, JsonElement arguments, CancellationToken token, string? pipeName = null)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName ?? PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // A timeout here means no server is listening under this name, so the client is told
        // BrariVo is closed; a cancellation passes through unchanged.
        try { await pipe.ConnectAsync(1500, token).ConfigureAwait(false); }
        catch (TimeoutException) { throw new McpRefusal(ClosedMessage); }

        var request = JsonSerializer.SerializeToUtf8Bytes(new Request(Version, client, tool, arguments));
        // This is checked on the request without its newline, and only a length below RequestLimit
        // is sent, which leaves room for the newline under the server's bound.
        if (request.Length >= RequestLimit) throw new McpRefusal("The request exceeds 64 KB.");
        await pipe.WriteAsync(request, token).ConfigureAwait(false);
        await pipe.WriteAsync("\n"u8.ToArray(), token).ConfigureAwait(false);
        await pipe.FlushAsync(token).ConfigureAwait(false);

        using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, true);
        string? line;
        try { line = await TracingCoordinator.ReadBoundedLineAsync(reader, ReplyLimit, token).ConfigureAwait(false); }
        catch (IOException) { line = null; }
        if (line is null) throw new McpRefusal("BrariVo closed the link before answering.");
        var reply = JsonSerializer.Deserialize<Reply>(line, Json)
            ?? throw new McpRefusal("BrariVo's answer was unreadable.");
        if (!reply.Ok) throw new McpRefusal(reply.Error ?? "BrariVo refused the request.");
        // A success with no result reads as an empty object, so a caller always gets an element.
        return reply.Result ?? JsonSerializer.SerializeToElement(new { });
    }

    /// <summary>
    /// The answer a request gets, sized to the link: an answer too big for it names itself
    /// instead, so the client hears a sentence; only then does it fail on its own.
    /// </summary>
    internal static byte[] ReplyBytes(Reply reply)
    {
        // One byte is kept back for the newline written after the answer, so answer and newline
        // together stay within ReplyLimit, which the client reads with the same bound.
        try { return McpServer.SerializeBounded(reply, ReplyLimit - 1); }
        catch (McpServer.ReplyTooLargeException)
        {
            // The fallback is a short fixed sentence, so it always fits; the client then gets a
            // refusal it can read instead of a cut-off line.
            return JsonSerializer.SerializeToUtf8Bytes(
                new Reply(false, Error: "The answer exceeds 512 KB; ask for less."), Json);
        }
    }

    internal static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, value.GetType(), Json);

    private static readonly JsonSerializerOptions Json = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    internal sealed record Request(int V, string Client, string Tool, JsonElement Arguments);

    internal sealed record Reply(bool Ok, JsonElement? Result = null, string? Error = null);
}

/// <summary>
/// Answers the tool calls of the stdio half, as far as the level the user chose allows.
/// Each connection handles one request and is released, so a client that never reads
/// cannot keep the window busy. At most <see cref="Instances"/> clients connect at once.
/// </summary>
internal sealed partial class McpLinkServer(Func<McpLevel> level,
    Func<McpLink.Request, CancellationToken, Task<object>> answer, string? pipeName = null,
    Action<McpLink.Request, string>? refused = null) : IDisposable
{
    private readonly Func<McpLevel> level = level;
    private readonly Func<McpLink.Request, CancellationToken, Task<object>> answer = answer;
    /// <summary>What it heard but turned away, for the window's history.</summary>
    private readonly Action<McpLink.Request, string>? refused = refused;
    private readonly string pipeName = pipeName ?? McpLink.PipeName;
    private readonly CancellationTokenSource lifetime = new();
    private readonly Queue<DateTime> changes = [];
    /// <summary>The limit has been said to a client, until an admitted change.</summary>
    private bool limitHeard;
    /// <summary>
    /// A reply gets at most this long to come back. An answer may ask its people — a
    /// question waits on them — so a question gets far longer than any other answer.
    /// </summary>
    internal static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(15);

    internal static readonly TimeSpan AskTimeLimit = TimeSpan.FromSeconds(140);
    /// <summary>At most this many changes a minute, so a looping client cannot keep BrariVo busy.</summary>
    internal const int ChangesPerMinute = 60;
    internal const int Instances = 4;
    private Task? loop;

    /// <summary>Whether the listener is up.</summary>
    public bool Serving { get; private set; }

    public void Start()
    {
        // Repeated calls start only one loop.
        loop ??= Task.Run(() => ServeAsync(lifetime.Token));
    }

    private async Task ConnectionAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        using var _ = pipe;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The connection's limit is the answer's limit plus five seconds, so the answer's own
        // timeout fires first and the client still gets a sentence before the pipe is dropped.
        timeout.CancelAfter(TimeLimit + TimeSpan.FromSeconds(5));
        try
        {
            using var reader = new StreamReader(pipe, System.Text.Encoding.UTF8, false, 4096, true);
            var line = await TracingCoordinator.ReadBoundedLineAsync(reader, McpLink.RequestLimit, timeout.Token)
                .ConfigureAwait(false);
            if (line is null) return;
            // A question may wait on the user, so the limit grows once the request is in.
            timeout.CancelAfter(AskTimeLimit + TimeSpan.FromSeconds(5));
            var reply = await AnswerAsync(line, timeout.Token).ConfigureAwait(false);
            await pipe.WriteAsync(McpLink.ReplyBytes(reply), timeout.Token).ConfigureAwait(false);
            await pipe.WriteAsync("\n"u8.ToArray(), timeout.Token).ConfigureAwait(false);
            await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        { }
    }

    internal async Task<McpLink.Reply> AnswerAsync(string line, CancellationToken token)
    {
        McpLink.Request? request;
        try { request = JsonSerializer.Deserialize<McpLink.Request>(line); }
        catch (JsonException) { return Refused("The request was unreadable."); }

        var known = request is { V: McpLink.Version }
            && request.Client is { Length: > 0 } && request.Client.Length <= 128
            && request.Tool is { Length: > 0 } && request.Tool.Length <= 64
            && request.Arguments.ValueKind == JsonValueKind.Object;
        var tool = known ? McpTools.Find(request!.Tool) : null;
        // Tools below See are refused here as if unknown, so this pipe never answers Nothing or
        // Read tools, whatever the chosen level. Validation runs before the level check, so a
        // malformed call never reaches the user's history.
        if (tool is null || tool.Level < McpLevel.See || !McpTools.Validate(request!.Tool, request.Arguments))
            return Refused("Unknown tool or invalid arguments; see tools/list.");

        // Only a call that is known and valid but above the chosen level is told to the user,
        // since only the user can raise the level.
        if (level() < tool.Level)
            return Heard(request!, McpLevels.Refusal(tool.Level), tell: true);
        // The rate limit comes after the level check, so refused calls never use up the minute's
        // allowance; only Arrange and Act calls count.
        if (tool.Level >= McpLevel.Arrange && !Admit(out var first))
            return Heard(request!, $"At most {ChangesPerMinute} changes a minute; wait a moment and try again.", first);

        // An answer that does not come back (a stuck scan, a wall clock) ends the request.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Only answers that may ask the user wait that long.
        limit.CancelAfter(tool.MayAsk ? AskTimeLimit : TimeLimit);
        try
        {
            var result = await answer(request!, limit.Token).ConfigureAwait(false);
            // A panel read or a question to the user answers with the task that settles it.
            if (result is Task<object> pending) result = await pending.WaitAsync(limit.Token).ConfigureAwait(false);
            return new(true, McpLink.Element(result));
        }
        catch (McpRefusal ex) { return Refused(ex.Message); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { return Refused("BrariVo did not answer in time; it may be busy. Try again."); }
    }

    /// <summary>Admits a change under the limit; <paramref name="first"/> says whether to tell the user.</summary>
    private bool Admit(out bool first)
    {
        // A lock on the queue, because up to Instances connections answer at once and limitHeard
        // changes with the queue.
        lock (changes)
        {
            var now = DateTime.UtcNow;
            // The window slides: entries older than a minute drop off, so at 60 a minute the 61st
            // change within any 60 seconds is refused until the oldest one ages out.
            while (changes.TryPeek(out var oldest) && now - oldest > TimeSpan.FromMinutes(1))
                changes.Dequeue();
            if (changes.Count >= ChangesPerMinute)
            {
                // Only the first refusal after an admitted change reaches the window's history, so
                // a looping client makes one entry, not one per call.
                first = !limitHeard;
                limitHeard = true;
                return false;
            }
            changes.Enqueue(now);
            // An admitted change resets this, so the next time the limit is hit it is told again.
            limitHeard = false;
            first = false;
            return true;
        }
    }

    private McpLink.Reply Heard(McpLink.Request request, string reason, bool tell)
    {
        if (tell) refused?.Invoke(request, reason);
        return Refused(reason);
    }

    private static McpLink.Reply Refused(string reason) => new(false, Error: reason);

    public void Dispose()
    {
        lifetime.Cancel();
        // Shutdown waits at most two seconds for the loop, and any failure from the loop is
        // dropped.
        try { loop?.Wait(2000); } catch (AggregateException) { }
    }
}
