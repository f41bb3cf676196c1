/*
 * Decides whether one process, file entry, network connection or session activity matches a parsed
 * investigation query. Each Matches overload builds one search string for free text and two local
 * closures that map a filter field to a text or numeric value for its item. It then hands them to
 * Evaluate, which checks the domain, then the free text, then every clause in turn. Process
 * metrics and traffic rates count only while their samples are at most two seconds old, measured
 * against one shared notion of now.
 */
namespace BrariVo;

// The pure evaluator for one investigation query. Each domain supplies its
// own text and numeric fields through closures; evaluation is identical everywhere, so
// the same predicates and vocabularies mean the same thing in every table.
public static class InvestigationFilter
{
    public static bool Matches(FilterQuery query, ProcessEntity p,
        NetworkSnapshot network = null,
        DateTime? observedNow = null,
        IReadOnlyDictionary<string, double?> networkRates = null)
    {
        // Now is fixed once, so every freshness check and the Status field judge the process
        // against the same instant.
        DateTime now = observedNow ?? DateTime.UtcNow;
        // A stamp counts as live only if it is not in the future and is at most two seconds old: a
        // stamp 1.5 s before now is live, while one 2.1 s before now or one after now is not.
        bool Live(DateTime? stamp) =>
            stamp is { } value && value <= now && now - value <= TimeSpan.FromSeconds(2);
        double? NetworkRate()
        {
            // Null here makes every NetworkRate clause fail in Evaluate, including an excluding
            // one. That happens for exited processes, disabled or traffic-less snapshots, stale
            // snapshots and snapshots with no flows.
            if (p.ExitedUtc != null || network is not { TrafficAvailable: true, Enabled: true } ||
                !Live(network.SampledUtc) || network.Flows.Length == 0) return null;
            // With precomputed rates, a process missing from the dictionary counts as zero
            // traffic, not unknown. A null stored for the key passes through as unknown.
            if (networkRates is not null) return networkRates.TryGetValue(p.Key, out double? rate) ? rate : 0;
            // Deduplicating by flow key keeps a flow that appears twice in the snapshot from being
            // summed twice.
            NetworkFlow[] owned = network.Flows.Where(f => f.ProcessKey == p.Key).DistinctBy(f => f.Key).ToArray();
            // One invalid or stale owned flow makes the whole rate unknown. A process with no
            // owned flows gets a rate of 0, because All is true on an empty set.
            return owned.All(f => f.RatesValid && !f.IsStale)
                ? owned.Sum(f => f.ReceiveBytesPerSecond + f.SendBytesPerSecond)
                : null;
        }
        string Field(FilterField field) => field switch
        {
            FilterField.Name => p.Name,
            FilterField.Path => p.ExecutablePath,
            FilterField.Type => "process",
            FilterField.ExecutablePath => p.ExecutablePath,
            FilterField.Status => ProcessStatus(p, now),
            FilterField.ProcessKey => p.Key,
            _ => null
        };
        // Each metric is reported only for a running process whose sample is valid and live.
        // Otherwise it is null, so clauses on it reject the process.
        double? Number(FilterField field) => field switch
        {
            FilterField.Pid => p.Pid,
            FilterField.Cpu => p.ExitedUtc is null && p.CpuValid && Live(p.CpuSampledUtc) ? p.CpuPercent : null,
            FilterField.Memory => p.ExitedUtc is null && p.MemoryValid && Live(p.MemorySampledUtc) ? p.WorkingSet : null,
            FilterField.Gpu => p.ExitedUtc is null && p.Gpu is { Valid: true } gpu && Live(gpu.SampledUtc) ? gpu.BusyPercent : null,
            FilterField.IoRate => p.ExitedUtc is null && p.Io is { Valid: true } io && Live(io.SampledUtc)
                ? io.ReadBytesPerSecond + io.WriteBytesPerSecond + io.OtherBytesPerSecond : null,
            FilterField.NetworkRate => NetworkRate(),
            _ => null
        };
        // The free-text search runs over name, PID and path joined by spaces, so text such as "app
        // 42" can match a process named app with PID 42.
        return Evaluate(query, FilterDomain.Processes, p.Name + " " + p.Pid + " " + p.ExecutablePath, Field, Number);
    }

    /// <summary>How many of the processes the query matches, each evaluated as Matches does without a network snapshot.</summary>
    public static int? CountMatches(FilterQuery query, IEnumerable<ProcessEntity> processes) =>
        processes.Count(p => Matches(query, p));

    /// <summary>
    /// The cached flag affects only the Status field, which otherwise reads indexed for scanned
    /// entries.
    /// </summary>
    public static bool Matches(FilterQuery query, DiskEntry file, bool cached = false)
    {
        // The extension includes its leading dot, so report.txt yields .txt. A name without an
        // extension yields an empty string rather than null.
        string Extension() => Path.GetExtension(file.Name);
        string Field(FilterField field) => field switch
        {
            FilterField.Name => file.Name,
            FilterField.Path => file.Path,
            FilterField.Type => file.IsDirectory ? "folder" : "file",
            FilterField.Extension => Extension(),
            FilterField.Status => file.IsUnscanned ? "unscanned" : cached ? "cached" : "indexed",
            _ => null
        };
        // Unscanned entries have no size, so size clauses reject them. Modified is exposed in
        // ticks, which Evaluate compares as a date.
        double? Number(FilterField field) => field switch
        {
            FilterField.Size => file.IsUnscanned ? null : file.TotalBytes,
            FilterField.Modified => file.ModifiedUtc?.Ticks,
            _ => null
        };
        return Evaluate(query, FilterDomain.Files, file.Name + " " + file.Path, Field, Number);
    }

    public static bool Matches(FilterQuery query, NetworkFlow flow)
    {
        // Staleness overrides the connection's reported state in the Status field.
        string Field(FilterField field) => field switch
        {
            FilterField.Name => flow.ProcessName,
            FilterField.Path => flow.ExecutablePath,
            FilterField.Type => "connection",
            FilterField.Status => flow.IsStale ? "stale" : flow.State,
            FilterField.ProcessKey => flow.ProcessKey,
            FilterField.Protocol => flow.Protocol,
            FilterField.ExecutablePath => flow.ExecutablePath,
            FilterField.EndpointKey => NetworkSceneLayout.EndpointKey(flow),
            FilterField.ConnectionKey => flow.Key,
            FilterField.LocalAddress => flow.LocalAddress,
            FilterField.RemoteAddress => flow.RemoteAddress,
            FilterField.Country => Country(flow),
            FilterField.Owner => Owner(flow),
            _ => null
        };
        // Rates are withheld while they are invalid or the flow is stale, so rate clauses then
        // reject the connection.
        double? Number(FilterField field) => field switch
        {
            FilterField.Pid => flow.Pid,
            FilterField.LocalPort => flow.LocalPort,
            FilterField.RemotePort => flow.RemotePort,
            FilterField.ReceiveRate => flow.RatesValid && !flow.IsStale ? flow.ReceiveBytesPerSecond : null,
            FilterField.SendRate => flow.RatesValid && !flow.IsStale ? flow.SendBytesPerSecond : null,
            FilterField.NetworkRate => flow.RatesValid && !flow.IsStale ? flow.ReceiveBytesPerSecond + flow.SendBytesPerSecond : null,
            _ => null
        };
        // A missing country or owner concatenates as empty text, so the search string still forms.
        return Evaluate(query, FilterDomain.Connections,
            flow.ProcessName + " " + flow.Pid + " " + flow.ExecutablePath + " " + flow.Protocol + " " +
            flow.LocalAddress + " " + flow.LocalPort + " " + flow.RemoteAddress + " " + flow.RemotePort + " " +
            Country(flow) + " " + Owner(flow), Field, Number);
    }

    /// <summary>
    /// The code and its full name are joined by a newline, so an Equals clause matches either one
    /// while Contains sees both.
    /// </summary>
    private static string Country(NetworkFlow f) => f.Place is { Country.Length: > 0 } p
        ? p.Country + "\n" + IpPlaces.CountryName(p.Country) : null;
    /// <summary>
    /// The owner and the autonomous system number prefixed with AS are newline-joined, so Equals
    /// can match either form.
    /// </summary>
    private static string Owner(NetworkFlow f) => f.Place is { Owner.Length: > 0 } p
        ? p.Owner + "\nAS" + p.Asn : null;

    public static bool Matches(FilterQuery query, SessionActivity item)
    {
        WorldActivity activity = item.Activity;
        // Attribution reads unavailable whenever the activity carries no process key, even if it
        // has other reference data.
        string Field(FilterField field) => field switch
        {
            FilterField.Name => Paths.Name(activity.Path),
            FilterField.Path => activity.Path,
            FilterField.Root => item.Root,
            FilterField.Type => "activity",
            FilterField.Source => activity.Source,
            FilterField.Kind => activity.Kind.ToString(),
            FilterField.Status => activity.Kind == ActivityKind.Gap ? "partial" : "observed",
            FilterField.ProcessKey => activity.Reference?.ProcessKey,
            FilterField.ExecutablePath => activity.Reference?.ExecutablePath,
            FilterField.ConnectionKey => activity.Reference?.FlowKey,
            FilterField.Attribution => activity.Reference?.ProcessKey is null ? "unavailable" : "attributed",
            _ => null
        };
        // The observation time is the only numeric field, in ticks, and Evaluate treats it as a
        // date.
        double? Number(FilterField field) => field == FilterField.Observed ? activity.ObservedUtc.Ticks : null;
        return Evaluate(query, FilterDomain.Activity,
            activity.Path + " " + activity.OldPath + " " + activity.Detail + " " + activity.Source + " " +
            activity.Kind + " " + item.Root, Field, Number);
    }

    public static string ProcessStatus(ProcessEntity p, DateTime? observedNow = null)
    {
        DateTime now = observedNow ?? DateTime.UtcNow;
        // An exit outranks all sample data.
        if (p.ExitedUtc is not null) return "exited";
        if (p.CpuValid && p.MemoryValid &&
            p.CpuSampledUtc is { } cpu && cpu <= now &&
            p.MemorySampledUtc is { } memory && memory <= now &&
            now - cpu <= TimeSpan.FromSeconds(2) &&
            now - memory <= TimeSpan.FromSeconds(2))
        {
            // Running needs CPU above 0.01 percent with both samples valid and live: a CPU of
            // 0.005 yields idle.
            return p.CpuPercent > 0.01f ? "running" : "idle";
        }
        return "unavailable";
    }

    private static bool Evaluate(FilterQuery q, FilterDomain domain, string search,
        Func<FilterField, string> text, Func<FilterField, double?> number)
    {
        // A query for All domains reaches every overload. Any other domain admits only its own
        // items.
        if (q.Domain != FilterDomain.All && q.Domain != domain) return false;
        // Empty free text skips this check. Otherwise it is a case-insensitive substring test over
        // the item's search string.
        if (q.Text.Length > 0 && !search.Contains(q.Text, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (FilterClause c in q.Clauses)
        {
            string s = text(c.Field);
            double? n = number(c.Field);
            // A field with neither a text nor a numeric value fails the clause outright, even when
            // the clause excludes.
            if (s is null && n is null) return false;
            // A numeric value takes precedence over text, and a clause's values are ORed. Clauses
            // themselves are ANDed by the loop.
            bool any = c.Values.Any(v => n is { } x
                ? CompareNumber(x, c.Operator, v, c.Field is FilterField.Modified or FilterField.Observed) : CompareText(s, c.Operator, v));
            // An excluding clause fails when any value matches. A normal clause fails when none
            // does.
            if (c.Exclude ? any : !any) return false;
        }
        return true;
    }

    internal static bool CompareText(string value, FilterOperator op, string desired) => op switch
    {
        FilterOperator.Equals => value.Split('\n').Any(v => v.Equals(desired, StringComparison.OrdinalIgnoreCase)),
        FilterOperator.Contains => value.Contains(desired, StringComparison.OrdinalIgnoreCase),
        FilterOperator.Under => Paths.Under(value, desired),
        _ => false
    };

    internal static bool CompareNumber(double actual, FilterOperator op, string value, bool date)
    {
        // An unparsable desired value or a non-finite actual value never matches, so an excluding
        // clause then lets the item through.
        if (!TryNumber(value, date, out double x) || !double.IsFinite(actual)) return false;
        return op switch
        {
            FilterOperator.Equals => actual == x,
            FilterOperator.GreaterOrEqual => actual >= x,
            FilterOperator.LessOrEqual => actual <= x,
            FilterOperator.After => actual > x,
            FilterOperator.Before => actual < x,
            _ => false
        };
    }

    // Thin delegate to FilterValues.
    public static bool TryNumber(string value, bool date, out double number) =>
        FilterValues.TryNumber(value, date, out number);
}
