using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Anonymous usage counts, only while the person has turned them on. Each day is one file in the
/// usage folder holding that day's <see cref="UsageReport"/> in coarse buckets and nothing that
/// names a user, a computer or a path. A day is sent once, after it has ended, to the report
/// address and then deleted; a day older than <see cref="KeptDays"/> is deleted unsent.
/// </summary>
public sealed class UsageStatistics
{
    private const int Schema = 1;
    private const int KeptDays = 14;

    private static readonly string[] SessionBuckets = ["<10m", "10-60m", "1-4h", ">4h"];
    private static readonly string[] FolderBuckets = ["none", "<1k", "1k-10k", "10k-100k", "100k-1M", ">1M"];
    private static readonly string[] KnownPanels = Enum.GetNames(typeof(PanelKind));
    // The features the window reports; anything else is dropped.
    private static readonly string[] KnownFeatures = ["network", "fileio", "follow", "own-app", "layouts"];

    /// <summary>Stored days are indented to be read by hand and shown as the preview; the wire is compact.</summary>
    private static readonly JsonSerializerOptions Stored = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    private static readonly JsonSerializerOptions Wire = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly string runtime;
    private readonly Func<DateTime> clock;
    private readonly object gate = new();
    // When this process's counted session began; null while none is counted.
    private DateTime? started;

    public UsageStatistics(string runtime, Func<DateTime>? clock = null)
    {
        this.runtime = runtime;
        this.clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>Where the days wait; it exists only once a session was counted.</summary>
    public string Folder => Path.Combine(runtime, "usage");

    /// <summary>Counts a session of this version, channel and scale on today's report.</summary>
    public void BeginSession(string version, string channel, float uiScale)
    {
        lock (gate)
        {
            DateTime now = clock();
            var report = Stamp(Today(now), version, channel, uiScale);
            started = now;
            Save(report with { Sessions = report.Sessions + 1 });
        }
    }

    /// <summary>
    /// Adds what the session uses: the known panel kinds and features, the largest folder's bucket
    /// and the scale. Nothing is kept outside a counted session.
    /// </summary>
    public void Observe(IEnumerable<string> panels, IEnumerable<string> features, long largestFolder, float uiScale)
    {
        lock (gate)
        {
            if (started is null) return;
            DateTime now = clock();
            var report = Lasted(Today(now), now);
            Save(report with
            {
                UiScale = Scale(uiScale),
                Panels = [.. report.Panels.Union(panels.Where(KnownPanels.Contains)).OrderBy(p => p, StringComparer.Ordinal)],
                Features = [.. report.Features.Union(features.Where(KnownFeatures.Contains)).OrderBy(f => f, StringComparer.Ordinal)],
                LargestFolder = Larger(FolderBuckets, report.LargestFolder, FolderBucket(largestFolder)),
            });
        }
    }

    /// <summary>Counts a run that ended in a crash.</summary>
    public void NoteCrash()
    {
        lock (gate)
        {
            if (started is null) return;
            DateTime now = clock();
            var report = Lasted(Today(now), now);
            Save(report with { Crashes = report.Crashes + 1 });
        }
    }

    /// <summary>Today's report as it stands, as it would be sent; collects and writes nothing.</summary>
    public string Preview(string version, string channel, float uiScale)
    {
        lock (gate)
        {
            return JsonSerializer.Serialize(Stamp(Today(clock()), version, channel, uiScale), Stored);
        }
    }

    /// <summary>The days that are over and not yet sent, oldest first; days too old to send are deleted here.</summary>
    public (string Path, UsageReport Report)[] Pending()
    {
        lock (gate)
        {
            try
            {
                if (!Directory.Exists(Folder)) return [];
                DateTime today = clock().Date;
                var found = new List<(string, UsageReport)>();
                foreach (var path in Directory.GetFiles(Folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string name = Path.GetFileNameWithoutExtension(path);
                    if (!DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                        || day >= today) continue;
                    if (day < today.AddDays(-KeptDays))
                    {
                        File.Delete(path);
                        continue;
                    }
                    found.Add((path, Load(path, name) ?? Empty(name)));
                }
                return found.ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        }
    }

    /// <summary>
    /// Posts each finished day to the server's /v1/usage and deletes it once the server took it.
    /// Returns how many were sent; a day the server did not take, or could not be reached for,
    /// stays for a later try.
    /// </summary>
    public async Task<int> SendPendingAsync(string server, HttpMessageHandler? handler, CancellationToken token = default)
    {
        var pending = Pending();
        // No pending day, no connection.
        if (pending.Length == 0) return 0;
        using var http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BrariVo-Usage");
        int sent = 0;
        foreach (var (path, report) in pending)
        {
            using var content = new StringContent(JsonSerializer.Serialize(report, Wire), Encoding.UTF8, "application/json");
            try
            {
                using var response = await http.PostAsync(server.TrimEnd('/') + "/v1/usage", content, token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) break;
            }
            // A timeout cancels too; only the caller's own token ends the send with an exception.
            catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !token.IsCancellationRequested))
            {
                break;
            }
            lock (gate)
            {
                try { File.Delete(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { break; }
            }
            sent++;
        }
        return sent;
    }

    /// <summary>Deletes everything kept for the statistics and stops counting this session.</summary>
    public void Clear()
    {
        lock (gate)
        {
            started = null;
            try
            {
                if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
            }
            // Nothing is counted or sent while the statistics are off, whatever could not be deleted now.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>How long a session has lasted, in minutes, as a bucket.</summary>
    public static string SessionBucket(double minutes) => minutes switch
    {
        < 10 => SessionBuckets[0],
        < 60 => SessionBuckets[1],
        < 240 => SessionBuckets[2],
        _ => SessionBuckets[3],
    };

    /// <summary>The number of entries in the largest open folder, as a bucket.</summary>
    public static string FolderBucket(long entries) => entries switch
    {
        <= 0 => FolderBuckets[0],
        < 1_000 => FolderBuckets[1],
        < 10_000 => FolderBuckets[2],
        < 100_000 => FolderBuckets[3],
        <= 1_000_000 => FolderBuckets[4],
        _ => FolderBuckets[5],
    };

    /// <summary>The interface scale to the nearest quarter, such as "1.25"; a scale that is no number is "1.00".</summary>
    public static string Scale(float scale) =>
        (float.IsFinite(scale) ? Math.Round(scale * 4, MidpointRounding.AwayFromZero) / 4 : 1).ToString("0.00", CultureInfo.InvariantCulture);

    private static string Os => $"Windows {Environment.OSVersion.Version}";

    private static string Larger(string[] buckets, string kept, string seen) =>
        Array.IndexOf(buckets, seen) > Array.IndexOf(buckets, kept) ? seen : kept;

    private static UsageReport Empty(string day) =>
        new(Schema, day, "", "", Os, Scale(1), 0, SessionBucket(0), [], [], FolderBucket(0), 0);

    private static UsageReport Stamp(UsageReport report, string version, string channel, float uiScale) =>
        report with { Version = version, Channel = channel, Os = Os, UiScale = Scale(uiScale) };

    // The running session's length so far; a session that goes on past midnight counts on the new day too.
    private UsageReport Lasted(UsageReport report, DateTime now) => started is { } start
        ? report with
        {
            Sessions = Math.Max(report.Sessions, 1),
            LongestSession = Larger(SessionBuckets, report.LongestSession, SessionBucket((now - start).TotalMinutes)),
        }
        : report;

    private string PathOf(string day) => Path.Combine(Folder, day + ".json");

    private UsageReport Today(DateTime now)
    {
        string day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return Load(PathOf(day), day) ?? Empty(day);
    }

    // A day as stored; null when there is none, or it is damaged or not the day its name says.
    private static UsageReport? Load(string path, string day)
    {
        try
        {
            var report = File.Exists(path) ? JsonSerializer.Deserialize<UsageReport>(File.ReadAllText(path), Stored) : null;
            return report is { Panels: not null, Features: not null } && report.Day == day ? report : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    private void Save(UsageReport report)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(PathOf(report.Day), JsonSerializer.Serialize(report, Stored));
        }
        // Counts that cannot be written are not kept; the statistics never stop BrariVo.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
