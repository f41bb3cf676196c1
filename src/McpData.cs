/*
 * Answers a fixed set of named, read-only tool calls. Each answer is an anonymous object built
 * from live process, connection, performance and index-service observations, or from saved SQLite
 * scan caches, session history and the settings file under the runtime folder. CallAsync checks
 * that the arguments form an object and picks a handler by tool name on a worker thread. Each
 * handler rejects unknown argument names and then parses bounded strings and integers. Paths taken
 * from arguments, caches and the index service are filtered through PublicPath, which rejects
 * anything under the runtime folder or the release-keys folder. Answers set truncated and
 * fieldsUnavailable when a row, walk or cache bound is reached or a source cannot be read.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>
/// All data sources are injected as delegates in the constructor, so a caller can replace the
/// native enumerators and index client. The defaults call the real ones.
/// </summary>
sealed internal class McpData
{
    /// <summary>
    /// Upper bound on rows returned by most list tools. Callers may ask for less, but never more.
    /// </summary>
    internal const int RowLimit = 200;
    /// <summary>
    /// At most this many .sqlite files in the roots folder are opened. The next file sets capped
    /// and stops the enumeration.
    /// </summary>
    internal const int CacheLimit = 128;
    /// <summary>
    /// Maximum path length accepted from arguments and read back from caches. Longer stored paths
    /// are skipped rather than returned.
    /// </summary>
    internal const int PathLimit = 2048;
    /// <summary>
    /// Bounds both the folders dequeued by Largest and the connection rows examined by
    /// ListConnections. Reaching it marks the answer truncated.
    /// </summary>
    internal const int WalkLimit = 50000;
    /// <summary>
    /// Queries fetch one row beyond RowLimit. If a 201st row arrives, more results exist, and no
    /// separate count is needed.
    /// </summary>
    const int LimitPlus1 = RowLimit + 1;
    const string SnapshotNote = "Saved metadata; its completeness is not recorded and it may be stale. scannedUtc is the cache write time, not a proven scan completion time.";
    /// <summary>
    /// Directories report their totalbytes and files their bytes in column 3. Children come largest
    /// first, so Largest can stop reading a folder at the first child below its floor. Largest
    /// reads the columns by position, so their order must not change.
    /// </summary>
    internal const string ChildrenQuery = "SELECT path,name,directory,CASE WHEN directory=1 THEN totalbytes ELSE bytes END,modified,files,identity FROM entries WHERE parent=$parent ORDER BY totalbytes DESC";
    /// <summary>
    /// Finds whether another file with the same identity has a path that sorts earlier. Largest
    /// uses it to list a multiply linked file only at its lowest path.
    /// </summary>
    internal const string FirstNameQuery = "SELECT 1 FROM entries WHERE identity=$identity AND directory=0 AND path<$path LIMIT 1";
    /// <summary>
    /// Same first five columns, in the same order, as ChildrenQuery, so Row can read results from
    /// either query by position.
    /// </summary>
    static readonly string SavedColumns = "path,name,directory,CASE WHEN directory=1 THEN totalbytes ELSE bytes END,modified";
    readonly string runtimeFolder;
    /// <summary>
    /// Canonical form of the user's release-keys folder. PublicPath hides it together with the
    /// runtime folder.
    /// </summary>
    readonly string releaseKeys;
    /// <summary>
    /// The delegates below are the only way this class reaches live system state. The null defaults
    /// in the constructor bind them to the native process and network enumerators and to the index
    /// client.
    /// </summary>
    readonly Func<ProcessObservation[]> processes;
    readonly Func<NetworkObservation[]> connections;
    readonly Func<IndexServiceState> indexState;
    readonly Func<IndexReply?> indexStatus;
    readonly Func<string, int, IndexReply?> indexSearch;
    readonly Func<int, DateTime?> processStarted;

    /// <summary>
    /// Both private folders are canonicalized once here, so PublicPath compares already normalized
    /// forms on every call.
    /// </summary>
    internal McpData(string runtimeFolder, Func<ProcessObservation[]>? processes = null,
                   Func<NetworkObservation[]>? connections = null,
                   Func<IndexServiceState>? indexState = null,
                   Func<IndexReply?>? indexStatus = null,
                   Func<string, int, IndexReply?>? indexSearch = null,
                   Func<int, DateTime?>? processStarted = null)
    {
        this.runtimeFolder = Canonical(runtimeFolder);
        releaseKeys = Canonical(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brarivo", "release-keys"));
        this.processes = processes ?? (() => ProcessNative.Enumerate(true));
        this.connections = connections ?? NetworkNative.Enumerate;
        this.indexState = indexState ?? (() => IndexClient.State(out _));
        this.indexStatus = indexStatus ?? (() => IndexClient.Status(800));
        this.indexSearch = indexSearch ?? ((query, limit) => IndexClient.Find(query, limit, 1500));
        this.processStarted = processStarted ?? ProcessNative.ReadStartedUtc;
    }

    /// <summary>
    /// The handlers are synchronous and may block on SQLite or native enumeration, so they run
    /// through Task.Run. The token is checked before the work and again after it completes. An
    /// unknown tool name throws inside the task and surfaces from the await as ArgumentException.
    /// </summary>
    internal async Task<object> CallAsync(string name, JsonElement arguments,
                                        CancellationToken token = default)
    {
        // Handlers call EnumerateObject and TryGetProperty, which throw InvalidOperationException
        // on a JsonElement that is not an object. Rejecting arrays, strings and null here turns
        // that into an argument error.
        if (arguments.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("Tool arguments must be an object.");
        token.ThrowIfCancellationRequested();
        var result = await Task.Run<object>(() => name switch
        {
            "search_files" => Search(arguments, token),
            "folder_sizes" => FolderSizes(arguments, token),
            "folder_use" => ReadFolderUse(arguments),
            "largest_files" => LargestFiles(arguments, token),
            "list_processes" => ListProcesses(arguments, token),
            "process_details" => ProcessDetails(arguments, token),
            "list_connections" => ListConnections(arguments, token),
            "recent_changes" => RecentChanges(arguments, token),
            "machine_performance" => MachinePerformance(arguments, token),
            "index_status" => IndexStatus(arguments),
            "brarivo_info" => BrariVoInfo(arguments),
            "recipe_reference" => RecipeVocabulary.Reference(),
            _ => throw new ArgumentException("Unknown tool.")
        }, token).ConfigureAwait(false);
        // A result that finished only after cancellation was requested is discarded rather than
        // returned.
        token.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Whitelist of argument names, compared ordinally and so case-sensitively. For example,
    /// {"Limit":5} is rejected by a tool that allows "limit". With no allowed names, any property
    /// is rejected.
    /// </summary>
    static void Arguments(JsonElement arguments, params string[] allowed)
    {
        foreach (var property in arguments.EnumerateObject())
            if (!allowed.Contains(property.Name, StringComparer.Ordinal))
                throw new ArgumentException("Unknown argument: " + property.Name);
    }

    /// <summary>
    /// A missing property returns the fallback, or throws when there is none. A present property
    /// must be a JSON string, not null, within max characters and free of NUL. The length is
    /// checked before trimming, so surrounding spaces count against max. Because the result is
    /// trimmed, "   " comes back as "", which Search then rejects.
    /// </summary>
    static string String(JsonElement arguments, string name, string? fallback = null,
                         int max = 256)
    {
        if (!arguments.TryGetProperty(name, out var value))
            return fallback ?? throw new ArgumentException(name + " is required.");
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text ||
            text.Length > max || text.IndexOf('\0') >= 0)
            throw new ArgumentException(name + " must be a string of at most " + max + " characters.");
        return text.Trim();
    }

    /// <summary>
    /// An absent property returns the fallback without any range check. ProcessDetails relies on
    /// this by using 0 as a fallback below its minimum of 1. Fractions such as 5.5 and numbers
    /// beyond Int32 fail TryGetInt32 and are rejected.
    /// </summary>
    static int Integer(JsonElement arguments, string name, int fallback, int minimum,
                       int maximum)
    {
        if (!arguments.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var number) ||
            number < minimum || number > maximum)
            throw new ArgumentException(name + " must be an integer between " + minimum + " and " + maximum + ".");
        return number;
    }

    /// <summary>
    /// Turns a path argument into a canonical absolute path outside the private folders, or throws
    /// ArgumentException with a fixed message.
    /// </summary>
    string InputPath(JsonElement arguments, string name)
    {
        var text = String(arguments, name, max: PathLimit);
        // "C:" alone is drive-relative and not fully qualified, so it becomes the drive root "C:\"
        // before the check below.
        if (text.Length == 2 && char.IsAsciiLetter(text[0]) && text[1] == ':') text += @"\";
        // Device paths starting with \\.\ are refused outright, even though
        // Path.IsPathFullyQualified accepts them.
        if (!Path.IsPathFullyQualified(text) || text.StartsWith(@"\\.\", StringComparison.Ordinal))
            throw new ArgumentException(name + " must be an absolute folder or drive path.");
        string path;
        // Any path error from Canonical is rethrown as a plain ArgumentException, so callers see
        // one kind of failure.
        try { path = Canonical(text); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new ArgumentException(name + " is not a valid path."); }
        if (!PublicPath(path))
            throw new ArgumentException("BrariVo's private runtime data and release keys are not available through MCP.");
        return path;
    }

    /// <summary>
    /// Strips the extended-length prefix before normalizing. For example, \\?\UNC\host\share
    /// becomes \\host\share and \\?\C:\x becomes C:\x. The UNC form is matched case-insensitively
    /// and the plain prefix ordinally.
    /// </summary>
    static string Canonical(string path)
    {
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            path = @"\\" + path[8..];
        else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            path = path[4..];
        return Paths.Normalize(path);
    }

    /// <summary>
    /// Cheap checks run first. The path is then canonicalized and its length checked again, since
    /// normalization can change the length. A path that cannot be parsed counts as not public, so
    /// the entry is hidden rather than failing the whole call.
    /// </summary>
    bool PublicPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > PathLimit || !Path.IsPathFullyQualified(path))
            return false;
        try
        {
            path = Canonical(path);
            return path.Length <= PathLimit && !Paths.Under(path, runtimeFolder) && !Paths.Under(path, releaseKeys);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException
                                                     or PathTooLongException)
        { return false; }
    }

    /// <summary>
    /// An executable path under a private folder is reported as null rather than dropping the whole
    /// process row.
    /// </summary>
    string? PublicExecutable(string? path) => path is null || !PublicPath(path) ? null : path;

    /// <summary>
    /// Zero, negative or out-of-range tick counts become null instead of throwing
    /// ArgumentOutOfRangeException from the DateTime constructor.
    /// </summary>
    static DateTime? Utc(long ticks) => ticks > 0 && ticks <= DateTime.MaxValue.Ticks
        ? new DateTime(ticks, DateTimeKind.Utc) : null;
    /// <summary>
    /// Cuts strings to the limit, for example a 300-character name to its first 256 characters.
    /// </summary>
    static string Bounded(string value, int limit = 256) => value.Length <= limit ? value : value[..limit];
    /// <summary>
    /// instance joins PID and start ticks, so a reused PID gets a different identifier. It is set
    /// only when the start time is exact rather than estimated. cpuPercent is always null because
    /// one snapshot has no rate. A parent PID of zero or below is reported as null.
    /// </summary>
    object ProcessRow(ProcessObservation process) => new {
        pid = process.Pid,
        parentPid = process.ParentPid is > 0 and var parent ? parent : (int?)null,
        name = Bounded(process.Name),
        executablePath = PublicExecutable(process.ExecutablePath),
        instance = process.StartedUtc is DateTime started && !process.StartTimeEstimated
            ? "process:" + process.Pid + ":" + started.Ticks : null,
        startedUtc = process.StartTimeEstimated ? null : process.StartedUtc,
        cpuPercent = (double?)null,
        workingSet = process.MemoryValid && process.MetricsAvailable ? process.WorkingSet : (long?)null
    };

    /// <summary>
    /// Keeps the first 10,000 processes of one enumeration. capped tells callers the rest were
    /// dropped.
    /// </summary>
    ProcessObservation[] ProcessSample(out bool capped)
    {
        var all = processes();
        capped = all.Length > 10_000;
        return all.Take(10_000).ToArray();
    }

    /// <summary>
    /// sort defaults to memory. Processes whose memory is not valid sort as -1, after every
    /// measured one, and ties are broken by PID. truncated is set when the sample was capped or
    /// more processes exist than the limit.
    /// </summary>
    object ListProcesses(JsonElement arguments, CancellationToken token)
    {
        Arguments(arguments, "sort", "limit");
        var sort = String(arguments, "sort", "memory");
        if (sort is not ("memory" or "name" or "pid"))
            throw new ArgumentException("sort must be memory, name or pid.");
        var limit = Integer(arguments, "limit", 100, 1, RowLimit);
        var all = ProcessSample(out var capped);
        token.ThrowIfCancellationRequested();
        IOrderedEnumerable<ProcessObservation> ordered = sort switch
        {
            "memory" => all.OrderByDescending(p => p.MemoryValid && p.MetricsAvailable
                ? p.WorkingSet : -1).ThenBy(p => p.Pid),
            "pid" => all.OrderBy(p => p.Pid).ThenBy(p => p.Name),
            _ => all.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Pid)
        };
        return new
        {
            source = "native_process_snapshot",
            sampledUtc = DateTime.UtcNow,
            note = "One-shot metadata; CPU rates need a previous sample and are unknown.",
            sort,
            processes = ordered.Take(limit).Select(ProcessRow).ToArray(),
            truncated = capped || all.Length > limit,
            fieldsUnavailable = capped
        };
    }

    /// <summary>
    /// owners has already been pruned by the caller to PIDs whose process instance was verified.
    /// ownerInstance is also refused when the owner started after the row was observed. The peer
    /// location lookup runs once per remote field. Rows with an empty remote address get null
    /// remote endpoint, port and location.
    /// </summary>
    object ConnectionRow(NetworkObservation row, IReadOnlyDictionary<int, ProcessObservation> owners)
    {
        owners.TryGetValue(row.Pid, out var owner);
        return new
        {
            pid = row.Pid,
            owner = owner is null ? null : Bounded(owner.Name),
            ownerExecutablePath = owner is null ? null : PublicExecutable(owner.ExecutablePath),
            ownerInstance = (owner?.StartedUtc) is DateTime started && !owner.StartTimeEstimated &&
                           started <= row.SourceUtc ? "process:" + row.Pid + ":" + started.Ticks : null,
            protocol = row.Protocol,
            localEndpoint = Bounded(row.LocalAddress),
            localPort = row.LocalPort,
            remoteEndpoint = row.RemoteAddress.Length == 0 ? null : Bounded(row.RemoteAddress),
            remotePort = row.RemoteAddress.Length == 0 ? (int?)null : row.RemotePort,
            connectionState = Bounded(row.State),
            observedUtc = row.SourceUtc,
            bytesSent = (long?)null,
            bytesReceived = (long?)null,
            remoteCountry = Place(row)?.Country is { Length: > 0 } country ? country : (string?)null,
            remoteOwner = Place(row)?.Owner is { Length: > 0 } owner2 ? Bounded(owner2) : (string?)null,
            remoteAsn = Place(row) is { Asn: > 0 } loaded ? loaded.Asn : (int?)null,
            remoteIsLocal = Place(row)?.IsLocal
        };
    }

    /// <summary>
    /// Looks up only non-empty remote addresses. SharedNow may return null, leaving every place
    /// field null.
    /// </summary>
    static PeerPlace? Place(NetworkObservation row) => row.RemoteAddress.Length != 0
        ? IpPlaces.SharedNow()?.Lookup(row.RemoteAddress) : null;

    /// <summary>
    /// An empty filter matches all rows. Otherwise the filter is a case-insensitive substring of
    /// protocol, state, either address or the owner's name, or exactly the PID. For example, "12"
    /// matches PID 12 but not PID 123, unless 123's addresses contain "12".
    /// </summary>
    static bool Matches(NetworkObservation row, ProcessObservation? owner, string filter) =>
        filter.Length == 0 || row.Protocol.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
        row.State.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
        row.LocalAddress.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
        row.RemoteAddress.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
        owner?.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) == true ||
        row.Pid.ToString(CultureInfo.InvariantCulture) == filter;

    /// <summary>
    /// Connections are sampled before processes, so a process listed as owner must be re-verified
    /// against the row's observation time.
    /// </summary>
    object ListConnections(JsonElement arguments, CancellationToken token)
    {
        Arguments(arguments, "filter", "limit");
        var filter = String(arguments, "filter", "");
        var limit = Integer(arguments, "limit", RowLimit, 1, RowLimit);
        var all = connections();
        token.ThrowIfCancellationRequested();
        // Indexes the process sample by PID, keeping the first entry when a PID appears twice.
        var owners = ProcessSample(out var capped).GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
        // Examines at most WalkLimit rows and stops after limit+1 matches. The extra match only
        // signals truncation.
        var matches = all.Take(WalkLimit)
            .Where(c => Matches(c, owners.GetValueOrDefault(c.Pid), filter))
            .Take(limit + 1).ToArray();
        // An owner is kept only if its start time is exact, a fresh read of that PID's start time
        // still equals it, and no matched row for that PID was observed before the process
        // started.
        foreach (var pid in matches.Select(c => c.Pid).Distinct())
        {
            if (owners.TryGetValue(pid, out var known) &&
                known.StartedUtc is { } started && !known.StartTimeEstimated &&
                processStarted(pid) == started &&
                !matches.Any(c => c.Pid == pid && started > c.SourceUtc)) continue;
            owners.Remove(pid); // PID recycling is never named as the row's process
        }

        var rows = matches;
        return new
        {
            source = "native_tcp_udp_tables",
            sampledUtc = DateTime.UtcNow,
            note = "Addresses are reported as observed. No DNS, probes, packet payloads or transfer-rate tracing." +
                   " Owners are observed by PID; a PID can be reused between samples. Peer country and owner are" +
                   " where the address is registered, not where the server stands.",
            geoSource = IpPlaces.SharedNow() is { } places ? "IP Geolocation by DB-IP (https://db-ip.com), " +
                                                            places.Source + ", CC BY 4.0" : null,
            connections = rows.Take(limit).Select(c => ConnectionRow(c, owners)).ToArray(),
            truncated = rows.Length > limit || all.Length >= WalkLimit,
            fieldsUnavailable = capped || all.Length >= WalkLimit
        };
    }

    /// <summary>
    /// A missing pid falls back to 0, which is below the minimum and so is caught here as required.
    /// Connection rows are matched by PID, up to RowLimit+1.
    /// </summary>
    object ProcessDetails(JsonElement arguments, CancellationToken token)
    {
        Arguments(arguments, "pid");
        var pid = Integer(arguments, "pid", 0, 1, int.MaxValue);
        if (pid == 0) throw new ArgumentException("pid is required.");
        var all = ProcessSample(out var capped);
        var process = all.FirstOrDefault(p => p.Pid == pid);
        var rows = connections().Where(c => c.Pid == pid).Take(RowLimit + 1).ToArray();
        token.ThrowIfCancellationRequested();
        // fresh requires the process's recorded start time to equal a new read. If it does not,
        // the connection rows are returned without an owner and fieldsUnavailable is set.
        var fresh = process?.StartedUtc is { } started && !process.StartTimeEstimated &&
                    processStarted(pid) == started;
        var owners = fresh ? new Dictionary<int, ProcessObservation> { [pid] = process! } : new Dictionary<int, ProcessObservation>();
        return new
        {
            source = "native_process_snapshot_and_tcp_udp_tables",
            sampledUtc = DateTime.UtcNow,
            note = process is null ? "No current process was found with this PID."
                : "One-shot metadata; CPU rate is unknown. Connections are a separate observation, associated only after creation time is verified.",
            process = process is null ? null : ProcessRow(process),
            connections = rows.Take(RowLimit).Select(c => ConnectionRow(c, owners)).ToArray(),
            truncated = rows.Length > RowLimit || capped,
            fieldsUnavailable = capped || !fresh
        };
    }

    /// <summary>
    /// The three named units get explicit snake-case names. Every other unit is its enum name in
    /// lower case.
    /// </summary>
    static string UnitName(MachineUnit unit) => unit switch
    {
        MachineUnit.BytesPerSecond => "bytes_per_second",
        MachineUnit.BitsPerSecond => "bits_per_second",
        MachineUnit.Duration => "seconds",
        _ => unit.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Takes two process snapshots and two sampler readings about one second apart. Process CPU and
    /// I/O rates are the differences between them divided by the measured interval.
    /// </summary>
    object MachinePerformance(JsonElement arguments, CancellationToken token)
    {
        Arguments(arguments, "limit");
        var limit = Integer(arguments, "limit", 10, 1, 50);
        using var sampler = new MachineSampler();
        var clock = Stopwatch.StartNew();
        var before = ProcessSample(out var beforeCapped);
        sampler.Sample(DateTime.UtcNow, machine: false);
        var startedAt = clock.Elapsed.TotalSeconds;
        // Waits up to 1,000 ms but returns early if the token is cancelled, and the next line then
        // throws.
        token.WaitHandle.WaitOne(1_000);
        token.ThrowIfCancellationRequested();
        var now = ProcessSample(out var nowCapped);
        sampler.Sample(DateTime.UtcNow, machine: false);
        // The interval runs from just after the first sampler reading to after the second. It is
        // floored at 0.2 s, so a very short interval, for example 0.05 s, cannot inflate the
        // rates.
        var seconds = Math.Max(0.2, clock.Elapsed.TotalSeconds - startedAt);
        var machine = sampler.Build();
        // Network adapter ids are replaced by the resource's position among Adapter resources. For
        // example, the third adapter becomes net.2.
        var resources = machine.Resources.Select(r => new {
            id = r.Id.StartsWith("net.", StringComparison.Ordinal)
                ? "net." + Array.IndexOf(machine.Resources.Where(x => x.Kind == MachineKind.Adapter).ToArray(), r) : r.Id,
            kind = r.Kind.ToString().ToLowerInvariant(),
            name = Bounded(r.Name), model = Bounded(r.Model),
            temperature = r.Temperature,
            temperatureWarning = r.TemperatureWarning,
            samples = r.Graphs.SelectMany(g => g.Lines.Select(l => new {
                metric = Bounded(g.Lines.Length > 1 ? g.Title + " " + l.Label : g.Title), unit = UnitName(g.Unit),
                value = l.Current, max = g.Max })).ToArray(),
            facts = r.Facts.Select(f => { var label = f.Label.Trim(); var unit = UnitName(f.Unit);
                // Text facts carry only text, which is null when empty. Numeric facts carry only
                // value.
                return new { label, unit,
                    value = f.Unit == MachineUnit.Text ? null : (double?)f.Value,
                    text = f.Unit == MachineUnit.Text && f.Text.Length > 0 ? Bounded(f.Text) : null,
                    of = f.Of }; }).ToArray(),
            cores = r.Cores
        }).ToArray();

        // The process rates are computed only across the second's own two enumerations.
        var earlier = before.Where(p => p.StartedUtc is not null && p.CpuValid)
            .GroupBy(p => (p.Pid, p.StartedUtc)).ToDictionary(g => g.Key, g => g.First());
        // CPU percent is spread over all logical processors, so one fully busy thread on 8
        // processors reads about 12.5.
        var cores = Math.Max(1, Environment.ProcessorCount);
        // Only processes present in both snapshots with the same PID and start time, and with
        // valid CPU readings, get rates. This excludes reused PIDs and new processes.
        var computed = now.Where(p => p.StartedUtc is { } s && p.CpuValid &&
                                     earlier.ContainsKey((p.Pid, s)))
            .Select(p => { var prior = earlier[(p.Pid, p.StartedUtc)];
                // CpuTicks are 100-nanosecond units, hence the division by 10,000,000. For
                // example, a rise of 5,000,000 ticks over 1 s on 4 processors gives 0.5 / 1 / 4 *
                // 100 = 12.5. The clamp keeps the result within 0 to 100.
                var cpu = Math.Clamp((p.CpuTicks - prior.CpuTicks) / 10_000_000d / seconds / cores * 100, 0, 100);
                // The I/O rate is the rise between the two snapshots over the elapsed time, like CPU above.
                double? rate = p.IoCounters is { } io && prior.IoCounters is { } priorIo &&
                    io.ReadBytes >= priorIo.ReadBytes && io.WriteBytes >= priorIo.WriteBytes
                    ? (io.ReadBytes - priorIo.ReadBytes + io.WriteBytes - priorIo.WriteBytes) / seconds
                    : null;
                return (process: p, cpu, rate); }).ToArray();
        // Formats the first limit entries of each ranking. StartedUtc is not null here because
        // computed only holds processes that had a start time.
        object Processes(IEnumerable<(ProcessObservation process, double cpu, double? rate)> rows) => rows.Take(limit).Select(
            m => new { pid = m.process.Pid, name = Bounded(m.process.Name),
                executablePath = PublicExecutable(m.process.ExecutablePath),
                instance = "process:" + m.process.Pid + ":" + m.process.StartedUtc!.Value.Ticks,
                cpuPercent = Math.Round(m.cpu, 2),
                workingSet = m.process.MemoryValid ? m.process.WorkingSet : (long?)null,
                ioRateBytesPerSecond = m.rate.HasValue ? Math.Round(m.rate.Value) : (double?)null }).ToArray();

        // topIo lists only processes with a positive rate. truncated is set when either snapshot
        // was capped or the sampler reported an error.
        return new
        {
            source = "performance_counters_and_device_properties",
            sampledUtc = DateTime.UtcNow, seconds = Math.Round(seconds, 3),
            note = "One-second sample. Temperatures appear only where the device reports one;" +
                   " a spinning disk is asked only while busy. CPU and motherboard sensors are not read. Per-program I/O" +
                   " covers every drive and device.",
            resources,
            topCpu = Processes(computed.OrderByDescending(value => value.cpu)),
            topMemory = Processes(computed.OrderByDescending(value => value.process.MemoryValid
                ? value.process.WorkingSet : -1L)),
            topIo = Processes(computed.Where(value => value.rate is > 0)
                .OrderByDescending(value => value.rate)),
            fieldsUnavailable = machine.Error, truncated = beforeCapped || nowCapped || machine.Error is not null
        };
    }

    /// <summary>
    /// Asks for detailed status only when the service reports Running. installed and running are
    /// null while the state is Unknown.
    /// </summary>
    object IndexStatus(JsonElement arguments)
    {
        Arguments(arguments);
        var state = indexState();
        var status = state == IndexServiceState.Running ? indexStatus() : null;
        // Lists the first RowLimit drives, then drops any whose root is not public. totalFiles
        // below sums those same first RowLimit drives without that filter.
        var drives = status?.Drives.Take(RowLimit).Where(d => PublicPath(d.Root)).Select(d => new
        {
            root = d.Root, files = (long?)d.Files, changes = (long?)d.Changes,
            builtUtc = d.BuiltUtc == DateTime.MinValue ? null : (DateTime?)d.BuiltUtc,
            state = Bounded(d.State)
        }).ToArray() ?? [];
        // fieldsUnavailable marks a running service that gave no status, or a state that could not
        // be determined.
        return new
        {
            source = "index_service", sampledUtc = DateTime.UtcNow, state = state.ToString(),
            installed = state == IndexServiceState.Unknown ? (bool?)null : state != IndexServiceState.NotInstalled,
            running = state == IndexServiceState.Unknown ? (bool?)null : state == IndexServiceState.Running,
            totalFiles = status is null ? (long?)null : status.Drives.Take(RowLimit).Sum(d => (long)d.Files),
            drives,
            note = status is null ? "No index-service status answer is available." : Bounded(status.State),
            truncated = status?.Drives.Length > RowLimit,
            fieldsUnavailable = state == IndexServiceState.Running && status is null || state == IndexServiceState.Unknown
        };
    }

    /// <summary>
    /// Reports a few allowlisted preferences from settings.json. Any read or parse failure leaves
    /// every preference null and read false, and the answer marks the fields unavailable.
    /// </summary>
    object BrariVoInfo(JsonElement arguments)
    {
        Arguments(arguments);
        bool? mcp = null, update = null, usage = null;
        bool read = false;
        string? level = null;
        try
        {
            var path = Path.Combine(runtimeFolder, "settings.json");
            // A settings file that is a reparse point is not opened, which leaves the preferences
            // unknown. A missing file makes GetAttributes throw, and the catch below handles it.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            {
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                // The buffer is one byte larger than the bound. If the file grew after the Length
                // check, reading 262,145 bytes shows it, and the read throws instead of parsing a
                // cut-off document.
                if (file.Length <= 262_144)
                {
                    var bytes = new byte[262_145];
                    var total = 0;
                    int read2;
                    while (total < bytes.Length && (read2 = file.Read(bytes, total, bytes.Length - total)) > 0)
                        total += read2;
                    if (total > 262_144) throw new IOException("Settings exceed the read bound.");
                    using var document = JsonDocument.Parse(bytes.AsMemory(0, total), new JsonDocumentOptions { MaxDepth = 64 });
                    if (document.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // An absent key takes the default shown. A present key that is not true or
                        // false yields null. For example, "McpEnabled": "yes" reports null while a
                        // missing McpEnabled reports false.
                        bool? Bool(string key, bool fallback) =>
                            document.RootElement.TryGetProperty(key, out var value)
                                ? value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null
                                : fallback;
                        mcp = Bool("McpEnabled", false);
                        update = Bool("CheckForUpdates", true);
                        usage = Bool("UsageStatistics", false);
                        read = true;
                        // The activity level is read only after the settings parsed as an object.
                        var serverLevel = McpServer.LevelFrom(runtimeFolder);
                        level = serverLevel.ToString();
                    }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or JsonException) { }
        return new
        {
            source = "configuration_allowlist",
            sampledUtc = DateTime.UtcNow,
            version = AppVersion.Number,
            runtimeFolder,
            mcpEnabled = mcp,
            activityLevel = level,
            checkForUpdates = update,
            usageStatistics = usage,
            note = read ? "Enabled preferences only. Live collection belongs to the BrariVo window; this server starts none."
                       : "Settings are unavailable; enabled preferences are unknown.",
            fieldsUnavailable = !read
        };
    }

    /// <summary>
    /// Opens the file read-only without pooling, so disposing the connection releases the file.
    /// DefaultTimeout sets the command timeout in seconds. If Open fails, the connection is
    /// disposed before the exception propagates.
    /// </summary>
    static SqliteConnection OpenReadOnly(string file)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
            DefaultTimeout = 2
        }.ToString());
        try { connection.Open(); return connection; }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// When under is given, only folders strictly below it are listed, not the folder itself. Rows
    /// are ordered by opens, then most recent use, then name. One extra row is read to detect
    /// truncation.
    /// </summary>
    object ReadFolderUse(JsonElement arguments)
    {
        Arguments(arguments, "under", "limit");
        var under = arguments.TryGetProperty("under", out var u) ? InputPath(arguments, "under") : null;
        var limit = Integer(arguments, "limit", 50, 1, 300);
        var now = DateTime.UtcNow;
        var saved = SavedFolderUse(now);
        var enabled = saved.Enabled;
        var rows = saved.Entries.Where(entry => PublicPath(entry.Folder) &&
            (under is null || Paths.Under(Canonical(entry.Folder), under) &&
             !Canonical(entry.Folder).Equals(under, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(entry => entry.Opens).ThenByDescending(entry => entry.LastUtc)
            .ThenBy(entry => entry.Folder, StringComparer.OrdinalIgnoreCase).Take(limit + 1).ToArray();
        // An Unspecified last-use time is taken as already UTC, while Local or Utc values are
        // converted. warmth is derived from the entry's score at the same now used for
        // normalizing.
        var bounded = rows.Take(limit).Select(entry => new
        {
            folder = entry.Folder,
            opens = entry.Opens,
            lastUtc = entry.LastUtc.Kind == DateTimeKind.Unspecified
                ? DateTime.SpecifyKind(entry.LastUtc, DateTimeKind.Utc) : entry.LastUtc.ToUniversalTime(),
            warmth = FolderUse.Warmth(FolderUse.ScoreAt(entry, now))
        }).ToArray();
        // fieldsUnavailable explains the tri-state: null means the settings could not be read, and
        // false means counting is turned off.
        return new
        {
            countFolderUse = enabled,
            folders = bounded,
            truncated = rows.Length > limit,
            fieldsUnavailable =
                enabled switch
                {
                    null => "Saved folder use is unavailable.",
                    false => "Folder use is turned off in Files.",
                    _ => null
                }
        };
    }

    (bool? Enabled, List<FolderUseEntry> Entries) SavedFolderUse(DateTime now)
    {
        // Returns null when settings are unreadable or malformed, false when CountFolderUse is
        // false, and true otherwise, including when the key is absent. Only the first 300
        // FolderUse elements are read, and elements that deserialize to null are dropped.
        try
        {
            var path = Path.Combine(runtimeFolder, "settings.json");
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                return (null, []);
            using var handle = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Files over 1 MiB are refused. After this check, the cast of Length to int cannot
            // overflow.
            if (handle.Length > 1_048_576) return (null, []);
            var bytes = new byte[(int)handle.Length];
            // If the file shrank since Length was read, ReadExactly throws EndOfStreamException,
            // an IOException, and the catch returns unavailable.
            handle.ReadExactly(bytes);
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
            if (document.RootElement.ValueKind != JsonValueKind.Object) return (null, []);
            if (document.RootElement.TryGetProperty("CountFolderUse", out var counting))
                switch (counting.ValueKind)
                {
                    case JsonValueKind.False: return (false, []);
                    case JsonValueKind.True: break;
                    default: return (null, []);
                }
            // A missing or null FolderUse means counting is on but nothing has been recorded yet.
            if (!document.RootElement.TryGetProperty("FolderUse", out var value) ||
                value.ValueKind == JsonValueKind.Null) return (true, []);
            if (value.ValueKind != JsonValueKind.Array) return (null, []);
            return (true, FolderUse.Normalize(value.EnumerateArray().Take(300)
                .Select(entry => entry.Deserialize<FolderUseEntry>()).OfType<FolderUseEntry>(), now));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or JsonException or NotSupportedException) { return (null, []); }
    }

    /// <summary>
    /// Lists the saved scan caches in the roots folder. A cache is kept only if it is readable, not
    /// a reparse point, and has a public root row (the entry with an empty parent). Any skipped
    /// cache sets capped. The result keeps one cache per root.
    /// </summary>
    List<SavedCache> SavedCaches(CancellationToken token, out bool capped)
    {
        capped = false;
        var caches = new List<SavedCache>();
        var folder = Path.Combine(runtimeFolder, "roots");
        try
        {
            // A missing roots folder simply means no caches and is not reported as capped.
            if (!Directory.Exists(folder)) return caches;
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return FileFailed(ref capped);
            var scanned = 0;
            foreach (var file in Directory.EnumerateFiles(folder, "*.sqlite", SearchOption.TopDirectoryOnly))
            {
                token.ThrowIfCancellationRequested();
                // The post-increment lets CacheLimit files through. Meeting a 129th file sets
                // capped and ends the loop.
                if (scanned++ >= CacheLimit) { capped = true; break; }
                try
                {
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) { capped = true; continue; }
                    using var db = OpenReadOnly(file);
                    using var command = db.CreateCommand();
                    command.CommandText = "SELECT path FROM entries WHERE parent='' AND length(path)<=2048 LIMIT 1";
                    if (command.ExecuteScalar() is not string root || !PublicPath(root)) { capped = true; continue; }
                    // A file whose name ends in -process is marked as holding only process paths,
                    // not a full scan.
                    caches.Add(new SavedCache(file, Canonical(root), File.GetLastWriteTimeUtc(file),
                        Path.GetFileNameWithoutExtension(file).EndsWith("-process", StringComparison.OrdinalIgnoreCase)));
                }
                catch (Exception exception) when (exception is SqliteException or IOException
                                                              or UnauthorizedAccessException)
                { capped = true; }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return FileFailed(ref capped); }
        // For each root, a full scan is preferred over a process-paths cache, then the newest
        // write wins. For example, for D:\, an older full scan beats a newer -process cache
        // because false sorts before true.
        return caches.GroupBy(c => c.Root, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(c => c.ProcessPathsOnly).ThenByDescending(c => c.WrittenUtc).First()).ToList();

        // Marks the listing as capped and returns whatever caches were collected before the
        // failure.
        List<SavedCache> FileFailed(ref bool capped)
        {
            capped = true;
            return caches;
        }
    }

    /// <summary>
    /// Among caches whose root contains the path, full scans come first, then the deepest root. For
    /// example, for D:\a\b with caches at D:\ and D:\a, the D:\a cache is chosen.
    /// </summary>
    static SavedCache? Covering(List<SavedCache> caches, string path) => caches
        .Where(c => Paths.Under(path, c.Root))
        .OrderBy(c => c.ProcessPathsOnly).ThenByDescending(c => c.Root.Length).FirstOrDefault();

    /// <summary>
    /// Escapes for LIKE ... ESCAPE '!'. The ! character is doubled first so the escapes added
    /// afterwards are not escaped again. For example, "a_b%" becomes "a!_b!%".
    /// </summary>
    static string Escape(string value) => value.Replace("!", "!!", StringComparison.Ordinal)
        .Replace("%", "!%", StringComparison.Ordinal).Replace("_", "!_", StringComparison.Ordinal);
    /// <summary>
    /// The trailing backslash keeps C:\foo from matching C:\foobar. For example, C:\a_b gives the
    /// pattern C:\a!_b\%.
    /// </summary>
    static string Prefix(string path) => Escape(path.TrimEnd('\\') + @"\") + "%";

    /// <summary>
    /// Exposes PublicPath to SQL as brarivo_public. The token is checked on every call, so a long
    /// query can be cancelled from inside its row evaluation.
    /// </summary>
    void PublicFunctions(SqliteConnection db, CancellationToken token) =>
        db.CreateFunction("brarivo_public", (string path) =>
        {
            token.ThrowIfCancellationRequested();
            return PublicPath(path);
        }, isDeterministic: false);

    /// <summary>
    /// Reads columns by position in SavedColumns order. Negative or null sizes become null, and
    /// modification ticks go through Utc. Cache root, write time and process flag come from the
    /// cache, not the row.
    /// </summary>
    SavedRow Row(SqliteDataReader reader, SavedCache cache, int? depth = null, long? files = null) =>
        new(reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0,
            !reader.IsDBNull(3) && reader.GetInt64(3) >= 0 ? reader.GetInt64(3) : null,
            !reader.IsDBNull(4) ? Utc(reader.GetInt64(4)) : null,
            cache.Root, cache.WrittenUtc, cache.ProcessPathsOnly, depth, files);

    /// <summary>
    /// completeness distinguishes process-path caches from full scans, whose completeness is not
    /// recorded per row.
    /// </summary>
    object SavedDto(SavedRow row) => new {
        path = row.Path, name = row.Name, isDirectory = row.IsDirectory,
        bytes = row.Bytes, modifiedUtc = row.ModifiedUtc, cacheRoot = row.Root,
        scannedUtc = row.ScannedUtc, sourceTimeKind = "saved_cache_write",
        processPathsOnly = row.ProcessPathsOnly,
        completeness = row.ProcessPathsOnly ? "process_paths_only" : "saved_scan_completeness_unknown",
        depth = row.Depth, files = row.Files
    };

    /// <summary>
    /// Every space-separated term must appear in the name, case-insensitively, and results are
    /// ranked by how the name matches the first term. Index-service hits come from the running
    /// service. Saved caches fill in only for drives the service does not cover.
    /// </summary>
    object Search(JsonElement arguments, CancellationToken token)
    {
        Arguments(arguments, "query", "limit");
        var query = String(arguments, "query", max: 256);
        if (query.Length == 0) throw new ArgumentException("query must contain a file-name search term.");
        var limit = Integer(arguments, "limit", 100, 1, RowLimit);
        // For example, "big log" gives the terms "big" and "log", and a name must contain both.
        var terms = query.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length > 16) throw new ArgumentException("query may have at most 16 search terms.");
        var caches = SavedCaches(token, out var capped);
        // Saved scans are searched only for drives the index service reports no files for.
        var status = indexState() == IndexServiceState.Running ? indexSearch(query, LimitPlus1) : null;
        // A drive counts as covered by the service only when it reports more than zero files.
        var indexed = status?.Drives.Where(d => d.Files > 0).Take(RowLimit).Select(d => d.Root).ToArray()
                      ?? [];
        var kept = new List<SavedRow>();
        long total = 0;
        // A cache is skipped when its root lies on or under a covered drive.
        foreach (var cache in caches.Where(c => !indexed.Any(
            drive => Paths.Under(c.Root, drive))))
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var db = OpenReadOnly(cache.File);
                PublicFunctions(db, token);
                db.CreateFunction("brarivo_match", (string name) =>
                    terms.All(term => name.Contains(term, StringComparison.OrdinalIgnoreCase)),
                    isDeterministic: true);
                db.CreateFunction("brarivo_rank", (string name) => NameRank.Of(name, terms[0]),
                    isDeterministic: true);
                // Orders names and paths case-insensitively within SQL, matching the in-memory
                // ordering used when results are merged below.
                db.CreateCollation("brarivo_names", StringComparer.OrdinalIgnoreCase.Compare);
                using (var count = db.CreateCommand())
                {
                    // The inner LIMIT 100001 stops counting early. Seeing 100,001 means more than
                    // 100,000 matches, so the total adds 100,000 and the answer is marked capped.
                    count.CommandText = "SELECT count(*) FROM (SELECT 1 FROM entries WHERE length(path)<=2048 AND length(name)<=512 AND brarivo_public(path)=1 AND brarivo_match(name)=1 LIMIT 100001)";
                    var actual = Convert.ToInt64(count.ExecuteScalar());
                    total += Math.Min(100_000, actual);
                    if (actual > 100_000) capped = true;
                }
                using var command = db.CreateCommand();
                // Each cache contributes at most LimitPlus1 rows, already in rank, name, path
                // order.
                command.CommandText = "SELECT " + SavedColumns + " FROM entries WHERE length(path)<=2048 AND length(name)<=512 AND brarivo_public(path)=1 AND brarivo_match(name)=1 ORDER BY brarivo_rank(name),name COLLATE brarivo_names,path COLLATE brarivo_names LIMIT " + LimitPlus1;
                using var reader = command.ExecuteReader();
                while (reader.Read()) { token.ThrowIfCancellationRequested(); kept.Add(Row(reader, cache)); }
            }
            catch (Exception exception) when (exception is SqliteException or IOException
                                                          or UnauthorizedAccessException)
            { capped = true; }
        }
        IEnumerable<IndexHitWire> indexedHits = status?.Hits.Take(LimitPlus1) ?? [];
        // Index hits become rows with the last path segment as name, the drive root as root and
        // now as their time. Listing them before saved rows lets DistinctBy keep the index version
        // of a path found in both. The merged list is then reranked as a whole.
        var ordered = indexedHits.Where(h => PublicPath(h.Path)).Select(h => new SavedRow(
                h.Path, Path.GetFileName(h.Path.TrimEnd('\\')), h.Directory,
                h.Bytes >= 0 ? h.Bytes : null, Utc(h.ModifiedTicks),
                Path.GetPathRoot(h.Path) ?? string.Empty, DateTime.UtcNow, false)).Select(r => (r, true))
            .Concat(kept.Select(r => (r, false)))
            .DistinctBy(r => r.Item1.Path, StringComparer.OrdinalIgnoreCase)
            .OrderBy(r => NameRank.Of(r.Item1.Name, terms[0]))
            .ThenBy(r => r.Item1.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Item1.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        // The answer is also capped when the service says so, sends more drives or hits than are
        // read, or any read hit was hidden as private.
        capped = capped || (status?.Capped == true) || status?.Drives.Length > RowLimit ||
                 status?.Hits.Length > LimitPlus1 || (status?.Hits.Take(LimitPlus1)
                     .Any(hit => !PublicPath(hit.Path)) ?? false);
        // totalCount is given only for a saved-scan answer with no bound reached. truncated also
        // covers a total larger than the rows actually kept.
        return new
        {
            source = status is null ? "saved_scans" : kept.Count > 0 ? "index_service_and_saved_scans"
                : "index_service",
            sampledUtc = DateTime.UtcNow, note = (status is null
                ? "" : "Current metadata from the index service, with saved scans for drives it does not cover. " +
                       (kept.Count > 0 ? SnapshotNote : "")) +
                (status is null ? SnapshotNote : ""),
            results = ordered.Take(limit).Select(value => new
            {
                path = value.Item1.Path, name = value.Item1.Name, isDirectory = value.Item1.IsDirectory,
                bytes = value.Item1.Bytes, modifiedUtc = value.Item1.ModifiedUtc,
                cacheRoot = value.Item1.Root,
                scannedUtc = value.Item2 ? null : (DateTime?)value.Item1.ScannedUtc,
                indexedAtUtc = value.Item2 ? (DateTime?)value.Item1.ScannedUtc : null,
                sourceTimeKind = value.Item2 ? "live_observation" : "saved_cache_write",
                source = value.Item2 ? "index_service" : "saved_scan",
                processPathsOnly = value.Item1.ProcessPathsOnly
            }).ToArray(),
            totalCount = status is null && !capped ? total : (long?)null,
            truncated = capped || ordered.Length > limit || total > kept.Count,
            companions = capped || status is null || kept.Count > 0,
            fieldsUnavailable = capped ? "Some caches or service results were unreadable, omitted or reached a bound." : null
        };
    }

    /// <summary>
    /// A best-first walk that keeps the wanted largest entries below folder. A folder's recorded
    /// size serves as a bound for its entries. Once wanted rows are held, folders and children
    /// smaller than the smallest kept size are not read. visible decides which paths may be listed
    /// or descended into.
    /// </summary>
    internal static (List<(SavedRow Row, int Depth)> Entries, bool Capped) Largest(
        SqliteConnection db, SavedCache cache, string folder, int depth, bool filesOnly,
        int wanted, Func<string, bool> visible, CancellationToken token)
    {
        // A min-heap on size, so Dequeue drops the smallest kept entry. On equal sizes, the
        // negated path comparison evicts the later path first, so ties keep the earlier path.
        var kept = new PriorityQueue<(SavedRow Row, int Depth), (long Bytes, string Path)>(
            Comparer<(long Bytes, string Path)>.Create((a, b) =>
                a.Bytes != b.Bytes ? a.Bytes.CompareTo(b.Bytes)
                                   : -DiskStore.ComparePaths(a.Path, b.Path)));
        // The reversed comparer makes this a max-heap, so the folder with the largest recorded
        // size is read next.
        var frontier = new PriorityQueue<(string Folder, int Depth), long>(
            Comparer<long>.Create((a, b) => b.CompareTo(a)));
        // The floor is -1 until wanted rows are held, so every entry is accepted at first. After
        // that it is the smallest kept size.
        long Floor() => kept.Count >= wanted && kept.TryPeek(out _, out var lowest)
            ? lowest.Bytes : -1;
        // The start folder gets the highest priority so it is always read first, whatever the
        // floor.
        frontier.Enqueue((folder, 0), long.MaxValue);
        using var children = db.CreateCommand();
        children.CommandText = ChildrenQuery;
        // The commands and parameters are created once and only their values change per folder and
        // per file.
        var parent = children.Parameters.AddWithValue("$parent", "");
        using var known = db.CreateCommand();
        known.CommandText = FirstNameQuery;
        var identity = known.Parameters.AddWithValue("$identity", "");
        var path = known.Parameters.AddWithValue("$path", "");
        var visited = 0;
        var capped = false;
        while (frontier.TryDequeue(out var next, out var priority))
        {
            token.ThrowIfCancellationRequested();
            // A folder is read only if it is no smaller than the floor. Equal sizes still proceed,
            // since path order can let a tie in.
            if (priority < Floor()) break;
            // Beyond WalkLimit folder reads the walk stops and reports capped.
            if (++visited > WalkLimit) { capped = true; break; }
            parent.Value = next.Folder;
            using var reader = children.ExecuteReader();
            while (reader.Read())
            {
                // Null or negative sizes count as 0.
                var size = reader.IsDBNull(3) ? 0 : Math.Max(0, reader.GetInt64(3));
                // Children arrive in descending totalbytes order, so the loop stops at the first
                // child below the floor.
                if (size < Floor()) break;
                var childPath = reader.GetString(0);
                var childName = reader.GetString(1);
                var directory = reader.GetInt64(2) != 0;
                // Over-long or private children are neither listed nor descended into, so their
                // whole subtree is left out.
                if (childPath.Length > PathLimit || childName.Length > 512 || !visible(childPath))
                    continue;
                // Direct children sit at depth 1, and a folder is queued only if its own children
                // would still be within depth. With depth 1, nothing is queued. With depth 2, the
                // start folder's subfolders are queued and their children listed.
                if (directory && next.Depth + 1 < depth)
                    frontier.Enqueue((childPath, next.Depth + 1), size);
                // In files-only mode, folders are still walked but never listed.
                if (directory && filesOnly) continue;
                // A file is skipped when another file with the same identity has an earlier path,
                // so a file with several names appears only once.
                if (!directory && !reader.IsDBNull(6))
                {
                    identity.Value = reader.GetString(6);
                    path.Value = childPath;
                    if (known.ExecuteScalar() is not null) continue;
                }
                var row = new SavedRow(childPath, childName, directory, size,
                    !reader.IsDBNull(4) ? Utc(reader.GetInt64(4)) : null,
                    cache.Root, cache.WrittenUtc, cache.ProcessPathsOnly,
                    next.Depth + 1, !reader.IsDBNull(5) ? reader.GetInt64(5) : null);
                kept.Enqueue((row, next.Depth + 1), (size, childPath));
                // Holding at most wanted entries keeps memory bounded however large the tree is.
                if (kept.Count > wanted) kept.Dequeue();
            }
        }
        // The heap empties smallest first, so reversing the list gives largest first.
        var result = new List<(SavedRow, int)>(kept.Count);
        while (kept.TryDequeue(out var value, out _)) result.Add(value);
        result.Reverse();
        return (result, capped);
    }

    /// <summary>
    /// A cache is finished when its meta table has a finished row. That row's JSON may set
    /// unreadable to true when some folders could not be read. A missing row gives (false, false).
    /// </summary>
    internal static (bool Finished, bool Unreadable) Finished(SqliteConnection db)
    {
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = "SELECT value FROM meta WHERE key='finished'";
            if (command.ExecuteScalar() is not string value) return (false, false);
            using var document = JsonDocument.Parse(value);
            return (true, document.RootElement.TryGetProperty("unreadable", out var flag) &&
                          flag.ValueKind == JsonValueKind.True);
        }
        // A legacy cache or one whose marker can't be read at all is "completeness
        // unknown" (Finished == false), not "definitely unfinished".
        catch (Exception exception) when (exception is SqliteException or JsonException)
        { return (false, false); }
    }

    /// <summary>
    /// Chooses the note for the three cases: finished, finished with unreadable folders, and no
    /// finish marker.
    /// </summary>
    static string Completeness(bool finished, bool unreadable) => finished
        ? (unreadable
            ? "Saved metadata from a scan that finished, but some folders could not be read, so totals leave out what is in them; it may also be stale. scannedUtc is the cache write time."
            : "Saved metadata from a scan that finished; it may be stale. scannedUtc is the cache write time.")
        : "Saved metadata; this scan did not record that it finished (an older version, or a scan that stopped early), so it may be partial. scannedUtc is the cache write time, not a proven scan completion time.";

    /// <summary>
    /// Walks the covering cache from the requested folder down to depth levels, 1 to 8, and returns
    /// up to RowLimit of the largest entries. Nothing is walked unless the cache holds a directory
    /// row for exactly this path.
    /// </summary>
    object FolderSizes(JsonElement arguments, CancellationToken token)
    {
        Arguments(arguments, "path", "depth");
        var folder = InputPath(arguments, "path");
        var depth = Integer(arguments, "depth", 1, 1, 8);
        var caches = SavedCaches(token, out var capped);
        var cache = Covering(caches, folder);
        var rows = new List<SavedRow>();
        var found = false;
        var finished = (Finished: false, Unreadable: false);
        if (cache is not null)
        {
            try
            {
                using var db = OpenReadOnly(cache.File);
                using (var exact = db.CreateCommand())
                {
                    // Only a directory row with this exact path counts, so a file path or a folder
                    // the cache does not hold leaves found false.
                    exact.CommandText = "SELECT path FROM entries WHERE path=$path AND directory=1 LIMIT 1";
                    exact.Parameters.AddWithValue("$path", folder);
                    if (exact.ExecuteScalar() is string actual)
                    {
                        found = true;
                        folder = actual;
                    }
                }
                if (found)
                {
                    finished = Finished(db);
                    // Asks for LimitPlus1 entries so that more rows than RowLimit sets truncated
                    // below.
                    var (entries, walkCapped) = Largest(db, cache, folder, depth, false,
                        LimitPlus1, PublicPath, token);
                    rows.AddRange(entries.Select(r => r.Row));
                    capped |= walkCapped;
                }
            }
            catch (Exception exception) when (exception is SqliteException or IOException
                                                          or UnauthorizedAccessException)
            { capped = true; }
        }
        // fieldsUnavailable is also set when nothing was found, since finished then stays false,
        // and when the cache holds only process paths.
        return new
        {
            source = "saved_scan", sampledUtc = DateTime.UtcNow, folder, depth, found,
            scannedUtc = found ? (DateTime?)cache!.WrittenUtc : null,
            sourceTimeKind = "saved_cache_write",
            scanFinished = found ? (bool?)finished.Finished : null,
            note = found ? Completeness(finished.Finished, finished.Unreadable)
                         : "There is no readable saved scan of this folder. This tool does not start a scan.",
            folders = rows.Take(RowLimit).Select(SavedDto).ToArray(),
            truncated = capped || rows.Count > RowLimit,
            fieldsUnavailable = !finished.Finished || finished.Unreadable || cache?.ProcessPathsOnly == true,
            fieldsUnavailableReason = capped ? "Some saved caches could not be read or reached a bound." : null
        };
    }

    /// <summary>
    /// With a cache covering the path, only that cache is walked. Otherwise every cache whose root
    /// lies under the path is used, shortest root first. For example, for D:\ with caches at D:\a
    /// and D:\b, both are walked.
    /// </summary>
    object LargestFiles(JsonElement arguments, CancellationToken token)
    {
        Arguments(arguments, "path_or_drive", "limit");
        var path = InputPath(arguments, "path_or_drive");
        var limit = Integer(arguments, "limit", 100, 1, RowLimit);
        var caches = SavedCaches(token, out var capped);
        var cache = Covering(caches, path);
        var selected = cache is not null ? new[] { cache } : caches.Where(c => Paths.Under(c.Root, path))
            .OrderBy(c => c.Root.Length).ToArray();
        var searched = new List<SavedCache>();
        var rows = new List<SavedRow>();
        var allFinished = true;
        var anyUnreadable = false;
        foreach (var item in selected)
        {
            token.ThrowIfCancellationRequested();
            // A cache whose root lies under an already searched root would repeat rows, so it is
            // skipped.
            if (searched.Any(parent => Paths.Under(item.Root, parent.Root))) continue;
            try
            {
                using var db = OpenReadOnly(item.File);
                var folder = item.Root;
                var (finished, unreadable) = Finished(db);
                allFinished &= finished;
                anyUnreadable |= unreadable;
                // Inside a covering cache, the path's own row is looked up first. If it is
                // missing, nothing is added. If it is a file, that single file is the result. If
                // it is a folder, its stored path becomes the walk start.
                if (cache is not null)
                {
                    using var direct = db.CreateCommand();
                    direct.CommandText = "SELECT " + SavedColumns + " FROM entries WHERE path=$path LIMIT 1";
                    direct.Parameters.AddWithValue("$path", path);
                    using var reader = direct.ExecuteReader();
                    if (!reader.Read()) continue;
                    if (reader.GetInt64(2) == 0)
                    {
                        if (PublicPath(reader.GetString(0))) rows.Add(Row(reader, item));
                        searched.Add(item);
                        continue;
                    }
                    folder = reader.GetString(0);
                }
                // Unlimited depth, files only, limit+1 entries per cache, so the merged list can
                // show truncation.
                var (entries, walkCapped) = Largest(db, item, folder, int.MaxValue,
                    true, limit + 1, PublicPath, token);
                rows.AddRange(entries.Select(r => r.Row));
                capped |= walkCapped;
                searched.Add(item);
            }
            catch (Exception exception) when (exception is SqliteException or IOException
                                                          or UnauthorizedAccessException)
            { capped = true; }
        }
        // Rows from several caches are merged, duplicate paths removed, then sorted by size
        // descending with path as the tiebreak. A null size sorts last.
        var ordered = rows.DistinctBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(r => r.Bytes).ThenBy(r => r.Path,
                StringComparer.OrdinalIgnoreCase).ToArray();
        return new
        {
            source = "saved_scans", sampledUtc = DateTime.UtcNow, path, found = searched.Count > 0,
            scanFinished = searched.Count > 0 ? allFinished : (bool?)null,
            note = searched.Count == 0
                ? "No readable saved scan covers this folder or drive. This tool does not start a scan."
                : Completeness(allFinished, anyUnreadable) + " A file with several names (hard links) is listed at its first path only.",
            files = ordered.Take(limit).Select(SavedDto).ToArray(),
            truncated = capped || ordered.Length > limit,
            fieldsUnavailable = searched.Count == 0 || !allFinished || anyUnreadable
                || searched.Any(c => c.ProcessPathsOnly),
            saved = searched.Select(c => new { cacheRoot = c.Root, scannedUtc = c.WrittenUtc,
                sourceTimeKind = "saved_cache_write", processPathsOnly = c.ProcessPathsOnly }).ToArray(),
            fieldsUnavailableReason = capped ? "Some saved caches could not be read or reached a bound." : null
        };
    }

    /// <summary>
    /// minutes ranges from 1 to 10,080. Events are selected by observation time since that cutoff,
    /// from the session activity database in the runtime folder.
    /// </summary>
    object RecentChanges(JsonElement arguments, CancellationToken token)
    {
        Arguments(arguments, "path", "minutes");
        var path = InputPath(arguments, "path");
        var minutes = Integer(arguments, "minutes", 60, 1, 10_080);
        var since = DateTime.UtcNow.AddMinutes(-minutes);
        var readingFile = Path.Combine(runtimeFolder, "session-activity.sqlite");
        var rows = new List<object>();
        var found = false;
        var capped = false;
        DateTime? windowCovered = null;
        long? coverageGaps = null;
        try
            {
                // A missing or reparse-point history file leaves found false and no rows, without
                // marking the answer capped.
                if (File.Exists(readingFile) && (File.GetAttributes(readingFile) & FileAttributes.ReparsePoint) == 0)
                {
                    using var db = OpenReadOnly(readingFile);
                    PublicFunctions(db, token);
                    // True when a recorded watched root is public and contains the requested path,
                    // so events for a watched ancestor count toward coverage.
                    db.CreateFunction("brarivo_covers", (string root) =>
                    {
                        token.ThrowIfCancellationRequested();
                        return PublicPath(root) && Paths.Under(path, Canonical(root));
                    }, isDeterministic: false);
                    using (var coverage = db.CreateCommand())
                    {
                        // Counts every retained row touching the path through a covering root, the
                        // path itself or anything below it, as old or new path. The earliest
                        // observation becomes windowCoveredSinceUtc.
                        coverage.CommandText = "SELECT min(observedutc),count(*) FROM session_activity WHERE "
                            + "brarivo_covers(root)=1 OR path=$path COLLATE NOCASE OR path LIKE $prefix ESCAPE '!' COLLATE NOCASE OR "
                            + "oldpath=$path COLLATE NOCASE OR oldpath LIKE $prefix ESCAPE '!' COLLATE NOCASE";
                        coverage.Parameters.AddWithValue("$path", path);
                        coverage.Parameters.AddWithValue("$prefix", Prefix(path));
                        using var coverageReader = coverage.ExecuteReader();
                        if (coverageReader.Read())
                        {
                            found = coverageReader.GetInt64(1) > 0;
                            windowCovered = coverageReader.IsDBNull(0) ? (DateTime?)null : Utc(coverageReader.GetInt64(0));
                        }
                    }
                    using (var count = db.CreateCommand())
                    {
                        // Gap rows since the cutoff count against this path when they have no root
                        // or a covering one.
                        count.CommandText = "SELECT count(*) FROM session_activity WHERE kind=$gap AND "
                            + "observedutc>=$since AND (root IS NULL OR brarivo_covers(root)=1)";
                        count.Parameters.AddWithValue("$gap", (int)ActivityKind.Gap);
                        count.Parameters.AddWithValue("$since", since.Ticks);
                        coverageGaps = Convert.ToInt64(count.ExecuteScalar());
                    }
                    using var command = db.CreateCommand();
                    // Only the listed event kinds, newest first with id breaking ties, at most
                    // LimitPlus1 rows. Rows with private or over-long paths are excluded in SQL.
                    command.CommandText = "SELECT kind,path,oldpath,sourceutc,observedutc,source,root FROM session_activity WHERE kind IN (0,1,2,3,13,14)"
                        + " AND observedutc>=$since AND (path=$path COLLATE NOCASE OR path LIKE $prefix ESCAPE '!' COLLATE NOCASE OR oldpath=$path COLLATE NOCASE OR oldpath LIKE $prefix ESCAPE '!' COLLATE NOCASE)"
                        + " AND length(path)<=2048 AND brarivo_public(path)=1"
                        + " ORDER BY observedutc DESC,id DESC LIMIT " + LimitPlus1;
                    command.Parameters.AddWithValue("$path", path);
                    command.Parameters.AddWithValue("$prefix", Prefix(path));
                    command.Parameters.AddWithValue("$since", since.Ticks);
                    using var reader = command.ExecuteReader();
                    // Deleted and Renamed kinds get short names, and other kinds use their enum
                    // name. Private old paths and watched roots are reported as null rather than
                    // dropping the event.
                    while (reader.Read()) { token.ThrowIfCancellationRequested(); rows.Add(new {
                        type = (ActivityKind)reader.GetInt32(0) switch
                        {
                            ActivityKind.FileDeleted => "Deleted",
                            ActivityKind.FileRenamed => "Renamed",
                            var kind => kind.ToString()
                        },
                        path = reader.GetString(1),
                        oldPath = reader.IsDBNull(2) || !PublicPath(reader.GetString(2)) ? null : reader.GetString(2),
                        sourceUtc = Utc(reader.GetInt64(3)),
                        observedUtc = Utc(reader.GetInt64(4)), source = Bounded(reader.GetString(5)),
                        watchedRoot = reader.IsDBNull(6) || !PublicPath(reader.GetString(6)) ? null : reader.GetString(6) }); }
                }
            }
        catch (Exception exception) when (exception is SqliteException or IOException
                                                      or UnauthorizedAccessException)
        { capped = true; }
        // truncated also covers a history read that failed partway through, since rows gathered
        // before the exception are still returned.
        return new {
            source = "saved_session_history", sampledUtc = DateTime.UtcNow, path,
            minutes, since, found,
            note = found ? "Retained observed changes only; history is bounded and does not prove the folder was watched for this entire interval. Selection uses observation time; source time is separate."
                         : "BrariVo has no readable recorded session history for this folder. This tool does not start watching it.", changes = rows.Take(RowLimit).ToArray(),
            windowCoveredSinceUtc = windowCovered, recordedCoverageGaps = coverageGaps,
            truncated = capped || rows.Count > RowLimit, observedOnly = true,
            fieldsUnavailable = capped ? "The saved history could not be read completely." : null
        };
    }

    /// <summary>
    /// One chosen cache file: its canonical root, its last write time used as scan time, and
    /// whether it holds only process paths.
    /// </summary>
    internal sealed record SavedCache(string File, string Root, DateTime WrittenUtc, bool ProcessPathsOnly);
    /// <summary>
    /// One entry from a cache or an index hit. Depth and Files are filled only by the Largest walk.
    /// </summary>
    internal sealed record SavedRow(string Path, string Name, bool IsDirectory, long? Bytes,
        DateTime? ModifiedUtc, string Root, DateTime ScannedUtc, bool ProcessPathsOnly,
        int? Depth = null, long? Files = null);
}
