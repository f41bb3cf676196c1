/*
 * Tracks a runtime's error reports waiting on disk and lets the caller send or delete them one at
 * a time, keeping a status message with its UTC time. Refresh reloads the pending list from
 * ErrorReports, leaving out the report being sent. SendAsync removes that report from the list
 * first, and its finally block clears the in-flight state before refreshing. Fields shared across
 * threads are accessed through volatile, Volatile or Interlocked operations.
 */
using System.Text.Json;

namespace BrariVo;

public sealed class ErrorReportInbox
{
    readonly string runtime;
    readonly string server;
    volatile bool sending;
    /// <summary>
    /// Written and read through Interlocked so the 64-bit tick count is never seen half-written.
    /// </summary>
    long outcomeTicks;
    (string Path, ErrorReport Report)[] pending = Array.Empty<(string, ErrorReport)>();
    volatile string outcome = "";
    volatile string sendingPath = "";

    public ErrorReportInbox(string runtime, string? server = null)
    {
        this.runtime = runtime;
        // An explicit server wins, then the BRARIVO_UPDATE_SERVER variable, then the built-in
        // address.
        this.server = server ?? Environment.GetEnvironmentVariable("BRARIVO_UPDATE_SERVER") ?? "https://reports.example";
    }

    public (string Path, ErrorReport Report)[] Pending => Volatile.Read(ref pending);

    public string Outcome => outcome;

    public DateTime OutcomeUtc => new DateTime(Interlocked.Read(ref outcomeTicks), DateTimeKind.Utc);

    public bool Sending => sending;

    public string Server => server;

    public void Refresh()
    {
        var files = ErrorReports.Pending(runtime);
        var skip = sendingPath;
        Volatile.Write(ref pending, skip.Length == 0 ? files : files.Where(p => p.Path != skip).ToArray());
    }

    public void RefreshInBackground() => Task.Run(Refresh);

    public void ClearOutcome() => outcome = "";

    void Say(string text) { outcome = text; Interlocked.Exchange(ref outcomeTicks, DateTime.UtcNow.Ticks); }

    public void Discard(string path)
    {
        ErrorReports.Discard(path);
        Say("Error report deleted. Nothing was sent.");
        RefreshInBackground();
    }

    public async Task SendAsync(string path, ErrorReport report, HttpMessageHandler? handler = null)
    {
        // A call made while a send is in flight returns without doing anything.
        if (sending) return;
        sending = true;
        sendingPath = path;
        Say("Sending the error report…");
        Volatile.Write(ref pending, Volatile.Read(ref pending).Where(p => p.Path != path).ToArray());
        try
        {
            var id = await ErrorReports.SendAsync(report, server, handler).ConfigureAwait(false);
            ErrorReports.Discard(path);
            // Long ids are cut to eight characters, so "a1b2c3d4e5" shows as "a1b2c3d4"; shorter
            // ids are shown whole.
            Say("Error report sent. Thank you. (report " + id[..Math.Min(8, id.Length)] + ")");
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException or JsonException)
        {
            Say("Could not send the error report ("
                + (e is OperationCanceledException ? "no answer in time" : e.Message)
                + "). It stays here for later.");
        }
        finally
        {
            sending = false;
            // Cleared before Refresh so that a report kept after a failed send reappears in the
            // list.
            sendingPath = "";
            Refresh();
        }
    }
}
