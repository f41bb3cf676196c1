using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BrariVo;

/// <summary>
/// When something in BrariVo fails, the failure is written as a file in the runtime folder, and <see cref="SendAsync"/>
/// can carry it to the server. A file is deleted when it cannot be read, when there are more than
/// <see cref="MaxPending"/> of them (the oldest go first), or through <see cref="Discard"/>.
/// </summary>
public static partial class ErrorReports
{
    // Capped so that a crash loop cannot put thousands of files on the disk.
    private const int MaxPending = 20;

    /// <summary>Where the reports wait until they are sent.</summary>
    public static string Folder(string runtime) => Path.Combine(runtime, "reports");

    public sealed record Context(string Gpu = "", string Display = "", string Panels = "");

    /// <summary>
    /// Stored files are indented so they can be read by hand. Wire stays compact for sending and
    /// for markers. Both use camelCase, so either one reads the other's output.
    /// </summary>
    private static readonly JsonSerializerOptions Stored = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private static readonly JsonSerializerOptions Wire = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Stores one failure and returns it, or null when it could not be stored.
    /// </summary>
    public static ErrorReport? Record(string runtime, string kind, Exception? error, string details = "", Context? context = null)
    {
        try
        {
            // A missing context becomes empty strings, and Preview leaves out the lines for empty
            // fields.
            var c = context ?? new Context();
            var report = new ErrorReport(
                Schema: 1,
                Id: Guid.NewGuid().ToString("N"),
                Kind: kind,
                Utc: DateTime.UtcNow,
                Version: AppVersion.Informational,
                Os: $"Windows {Environment.OSVersion.Version}",
                Runtime: $".NET {Environment.Version}",
                Gpu: c.Gpu,
                Display: c.Display,
                Panels: c.Panels,
                // The type first: for an exception whose message is empty the type is all there is,
                // and the server should not have to look for the class name inside the stack trace.
                Error: Limit(error is null ? "" : Scrub(error.GetType().FullName + ": " + error.Message), 2000),
                Stack: Limit(error is null ? "" : Scrub(error.ToString()), 16000),
                Details: Limit(Scrub(details), 8000));

            var folder = Folder(runtime);
            Directory.CreateDirectory(folder);
            // The name starts with the UTC time, so ordinal order of the names is time order and
            // the newest sort last. The first eight characters of the id keep two reports from the
            // same second from overwriting each other.
            var name = $"{report.Utc:yyyyMMdd-HHmmss}-{report.Id[..8]}.json";
            File.WriteAllText(Path.Combine(folder, name), JsonSerializer.Serialize(report, Stored));

            // This runs after the new file is written, so the 20 kept always include the report
            // just stored. Sorting newest first and skipping 20 leaves only the older files to
            // delete. The sort is only correct while every name follows the format above.
            foreach (var stale in Directory.GetFiles(folder, "*.json").OrderByDescending(f => f, StringComparer.Ordinal).Skip(MaxPending))
                File.Delete(stale);
            return report;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The reports still waiting to be sent, newest first.</summary>
    public static (string Path, ErrorReport Report)[] Pending(string runtime)
    {
        try
        {
            var folder = Folder(runtime);
            if (!Directory.Exists(folder)) return [];
            var found = new List<(string, ErrorReport)>();
            foreach (var path in Directory.GetFiles(folder, "*.json").OrderByDescending(f => f, StringComparer.Ordinal))
            {
                try
                {
                    var report = JsonSerializer.Deserialize<ErrorReport>(File.ReadAllText(path), Stored);
                    if (report is not null) found.Add((path, report));
                }
                catch (JsonException) { File.Delete(path); } // unreadable - there is nothing that could send it
            }
            return found.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Removes a report that the server has accepted or that is no longer wanted.
    /// </summary>
    public static void Discard(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// What a stored report would look like on the server.
    /// </summary>
    public static string Preview(ErrorReport r)
    {
        var text = new StringBuilder();
        text.AppendLine($"What happened: {Describe(r.Kind)}");
        // Both times are shown: local time for the reader, and UTC as it is stored and sent.
        text.AppendLine($"When: {r.Utc.ToLocalTime():yyyy-MM-dd HH:mm:ss} (UTC {r.Utc:yyyy-MM-ddTHH:mm:ssZ})");
        text.AppendLine($"BrariVo: {r.Version}");
        text.AppendLine($"System: {r.Os} · {r.Runtime}");
        if (r.Gpu.Length > 0 || r.Display.Length > 0)
            text.AppendLine("Graphics: " + string.Join(" · ", new[] { r.Gpu, r.Display }.Where(s => s.Length > 0)));
        if (r.Panels.Length > 0) text.AppendLine($"Panels in the tab: {r.Panels}");
        // Each optional section is written only when it has content, so the preview of a report
        // without an exception has no empty "Error:" line.
        if (r.Error.Length > 0) text.AppendLine().AppendLine("Error: " + r.Error);
        if (r.Details.Length > 0) text.AppendLine().AppendLine(r.Details);
        if (r.Stack.Length > 0)
        {
            text.AppendLine().AppendLine("Where in BrariVo:");
            text.AppendLine(r.Stack);
        }
        text.AppendLine().Append("Report id: ").Append(r.Id).Append(" (random, for this report only)");
        return text.ToString();
    }

    /// <summary>One plain sentence per kind of report, for someone who has never seen the server.</summary>
    public static string Describe(string kind) => kind switch
    {
        "drawing" => "a panel failed to draw; BrariVo kept running",
        "fatal" => "BrariVo closed because of an error",
        "background" => "BrariVo closed because of an error in background work",
        "unclean" => "BrariVo closed unexpectedly",
        "graphics" => "the graphics device could not be recovered",
        _ => kind
    };

    /// <summary>
    /// Sends one stored report and returns the id the server gave it, or the report's own id. Throws when the server
    /// is unreachable or says no, which leaves the file for the next attempt.
    /// </summary>
    public static async Task<string> SendAsync(ErrorReport report, string server, HttpMessageHandler? handler = null, CancellationToken token = default)
    {
        // disposeHandler is false, so a handler passed in by the caller survives this client and
        // can be reused.
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BrariVo-Reports");

        using var content = new StringContent(JsonSerializer.Serialize(report, Wire), Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(server.TrimEnd('/') + "/v1/reports", content, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");

        // A reply that is not JSON throws here. That counts as a failed send, so the file stays.
        using var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        // A missing or null "id" falls back to the report's own id.
        return reply.RootElement.TryGetProperty("id", out var id) ? id.GetString() ?? report.Id : report.Id;
    }

    /// <summary>
    /// Takes personal paths out of a report. The file names inside BrariVo keep their meaning while the drive, the
    /// user name and the computer name do not leave the machine.
    /// </summary>
    public static string Scrub(string text)
    {
        // Null comes back as an empty string, so callers can always use the result as a string.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // A stack trace carries the path the code was compiled at, and that path has the user name in it. The source
        // line is the only part of the frame anyone needs, so the path is cut at `src\` and what is left is the file's
        // path inside the source tree.
        text = SourceFrame().Replace(text, m => " in " + m.Groups["relative"].Value);
        // A quoted path may contain spaces, so it is handled before the unquoted ones.
        text = QuotedPath().Replace(text, "'<path>'");
        text = DrivePath().Replace(text, "<path>");
        text = UncPath().Replace(text, "<path>");
        // Only names of at least three characters, and only as whole words.
        foreach (var (name, alias) in new[]
        {
            (Environment.UserName, "<user>"),
            (Environment.MachineName, "<computer>"),
            (Environment.UserDomainName, "<domain>"),
        })
        {
            // Names shorter than three characters are skipped, because they would match too many
            // ordinary words.
            if (name.Length >= 3)
                text = Regex.Replace(text, @"(?<![\w])" + Regex.Escape(name) + @"(?![\w])", alias, RegexOptions.IgnoreCase);
        }
        return text;
    }

    /// <summary>
    /// A text over the limit is cut and gets "…" appended. A 2500-character error becomes 2000
    /// characters plus the ellipsis.
    /// </summary>
    private static string Limit(string text, int length) => text.Length <= length ? text : text[..length] + "…";

    /// <summary>" in C:\…\src\Panels\X.cs:line 504": only what follows <c>src\</c> leaves the line itself</summary>
    [GeneratedRegex(@" in (?:[A-Za-z]:\\|/)[^\r\n]*?(?<relative>src[\\/][^\r\n:]+\.cs)(?=:line)")]
    private static partial Regex SourceFrame();

    [GeneratedRegex(@"'(?:[A-Za-z]:\\|\\\\)[^'\r\n]*'")]
    private static partial Regex QuotedPath();

    /// <summary>
    /// Text right after a word character or '&lt;' is not taken as the start of a drive path.
    /// </summary>
    [GeneratedRegex(@"(?<![\w<])[A-Za-z]:\\[^\s'""<>|]*")]
    private static partial Regex DrivePath();

    /// <summary>
    /// The '\' in the lookbehind keeps a run of more than two backslashes from being matched again
    /// in its middle.
    /// </summary>
    [GeneratedRegex(@"(?<![\w<\\])\\\\[^\s'""<>|]+")]
    private static partial Regex UncPath();

    // ── crashes ─────────────────────────────────────────────────────────────
    //
    // BrariVo writes a report when an exception reaches it, but not when the process is stopped by something that runs
    // no handler. A marker file per run finds such runs at the next start. The evidence for them is read from the
    // Application log (Application Error and .NET Runtime) and, failing that, from Kernel-Power event 41 in the System
    // log, which is written when the whole machine restarted without shutting down. These logs are only read.

    /// <summary>
    /// Must be the very first thing the program does: nothing that could stop it may run before the marker exists.
    /// The previous run's marker, if there is one, is how an exit that ran no handler is found.
    /// </summary>
    public static int BeginSession(string runtime) => BeginSession(runtime, WindowsRecords);

    internal static int BeginSession(string runtime, Func<int, DateTime, SessionEnding> recorded)
    {
        int unclean = 0;
        try
        {
            var folder = Folder(runtime);
            Directory.CreateDirectory(folder);
            foreach (var path in Directory.GetFiles(folder, "session-*.marker"))
            {
                SessionMarker? marker = null;
                // Markers are written and read with Wire. Both option sets use camelCase, so the
                // property names match either way.
                try { marker = JsonSerializer.Deserialize<SessionMarker>(File.ReadAllText(path), Wire); }
                catch (JsonException) { } // unreadable - nothing to attribute it to, but it must not stay
                // A marker whose process is still alive belongs to another BrariVo that is open
                // now. It is left alone so that instance can still remove it on exit.
                if (marker is not null && Running(marker.Pid)) continue; // that process is still here
                // The marker is deleted before that run is examined, so each ended run is looked
                // at only once. If recording fails after this point, the run is not examined again
                // at the next start.
                File.Delete(path);
                if (marker is null) continue;

                var ending = recorded(marker.Pid, marker.StartedUtc);
                if (ending.Crash is string crash)
                {
                    unclean++;
                    // Not when a report from that run or later already exists.
                    if (!Pending(runtime).Any(p => p.Report.Utc >= marker.StartedUtc)) Record(runtime, "unclean", null, crash);
                }
                else
                    // Windows recorded no crash of it, so it is noted in the shutdown log instead of being reported.
                    ShutdownWatch.Note(runtime, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} BrariVo {marker.Version.Split('+')[0]}, started {marker.StartedUtc.ToLocalTime():yyyy-MM-dd HH:mm}, ended without closing: " + (ending.Restart ?? "Windows recorded no crash of it") + ". No error report.");
            }

            // This run's marker is written only after the scan, so the scan never examines it. The
            // process id in the name is what EndSession uses to find it.
            File.WriteAllText(Path.Combine(folder, $"session-{Environment.ProcessId}.marker"),
                JsonSerializer.Serialize(new SessionMarker(Environment.ProcessId, DateTime.UtcNow, AppVersion.Informational), Wire));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Only runs with crash evidence are counted. A machine restart or an ending with no record
        // adds nothing.
        return unclean;
    }

    /// <summary>Removes this run's marker; called when the program closes normally.</summary>
    public static void EndSession(string runtime)
    {
        try { File.Delete(Path.Combine(Folder(runtime), $"session-{Environment.ProcessId}.marker")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static bool Running(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // The id is reused, so the name has to be confirmed as well.
            return process.ProcessName.Equals(nameof(BrariVo), StringComparison.OrdinalIgnoreCase) && !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>A failure of <paramref name="exe"/> specifically, as opposed to another program's.</summary>
    internal static bool CrashOf(string message, string exe)
        => message.Contains(exe, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// That the failure is of the process <paramref name="pid"/>: either the event was written by it, or its
    /// description names it as the faulting process id.
    /// </summary>
    internal static bool OfProcess(string message, int? writer, int pid)
    {
        if (writer == pid) return true;
        var m = FaultingProcess().Match(message);
        // The id in the description is hexadecimal, so "Faulting process id: 0x1a2c" gives 6700.
        return m.Success && int.TryParse(m.Groups["id"].Value, System.Globalization.NumberStyles.HexNumber, null, out var id) && id == pid;
    }

    [GeneratedRegex(@"Faulting process id:\s*0x(?<id>[0-9A-Fa-f]+)")]
    private static partial Regex FaultingProcess();

    private static SessionEnding WindowsRecords(int pid, DateTime sinceUtc)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "BrariVo.exe");
        // The window starts five seconds before the recorded start, so an event logged in the same
        // moment as the marker is not lost to rounding of the two timestamps.
        var since = sinceUtc.AddSeconds(-5);
        // The event query compares SystemTime against an ISO UTC string with a trailing Z. The
        // invariant culture keeps local digits and separators out of that string.
        var utc = since.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

        var evidence = new List<string>();
        string? restart = null;
        try
        {
            // Application Error and .NET Runtime: the two providers that record BrariVo itself failing.
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("Application",
                System.Diagnostics.Eventing.Reader.PathType.LogName,
                $"*[System[(Provider[@Name='Application Error'] or Provider[@Name='.NET Runtime']) and TimeCreated[@SystemTime>='{utc}']]]");
            using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
            // At most three matching events are kept, which bounds the size of the report's
            // details.
            for (var entry = reader.ReadEvent(); entry is not null && evidence.Count < 3; entry = reader.ReadEvent())
            {
                using (entry)
                {
                    var message = entry.FormatDescription() ?? "";
                    // Both tests are needed. The path keeps out other programs' failures, and the
                    // pid keeps out an earlier BrariVo run whose failure also falls inside the time
                    // window.
                    if (CrashOf(message, exe) && OfProcess(message, entry.ProcessId, pid))
                        evidence.Add($"Windows recorded ({entry.ProviderName}, event {entry.Id}, {entry.TimeCreated:yyyy-MM-dd HH:mm:ss}): {Limit(message.Replace("\r\n", " ").Trim(), 1500)}");
                }
            }
        }
        catch (Exception ex) when (ex is System.Diagnostics.Eventing.Reader.EventLogException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A log that cannot be read gives no evidence either way.
        }

        // The restart log is read only when no crash was found. This is what keeps at most one
        // field of SessionEnding set.
        if (evidence.Count == 0)
        {
            // Kernel-Power 41 on a machine where BrariVo still had a marker: the whole PC restarted while it was open.
            try
            {
                var query = new System.Diagnostics.Eventing.Reader.EventLogQuery("System",
                    System.Diagnostics.Eventing.Reader.PathType.LogName,
                    $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and TimeCreated[@SystemTime>='{utc}']]]");
                using var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
                // Only the first Kernel-Power 41 after the start is used.
                if (reader.ReadEvent() is { } entry)
                {
                    using (entry)
                    {
                        // The first property is the bugcheck code. Zero means no stop error, so
                        // the restart is described as a power loss. A missing property is treated
                        // as zero.
                        var code = entry.Properties.Count > 0 ? Convert.ToInt64(entry.Properties[0].Value) : 0;
                        restart = $"Windows restarted without shutting down ({entry.TimeCreated:yyyy-MM-dd HH:mm})" + (code != 0 ? $" after a stop error, code 0x{code:X}" : ", as when the power goes");
                    }
                }
            }
            catch (Exception ex) when (ex is System.Diagnostics.Eventing.Reader.EventLogException or UnauthorizedAccessException or InvalidOperationException or InvalidCastException or FormatException or OverflowException) { }
        }

        return new SessionEnding(evidence.Count > 0 ? string.Join(Environment.NewLine, evidence) : null, restart);
    }

    private sealed record SessionMarker(int Pid, DateTime StartedUtc, string Version);

    /// <summary>
    /// What the logs recorded about a run that ended without closing. At most one of the two is set: a crash, or a
    /// restart of the whole machine.
    /// </summary>
    internal sealed record SessionEnding(string? Crash, string? Restart);
}
