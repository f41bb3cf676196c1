using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// <para>Which countries each program has ever talked to, alive.</para>
/// <para>Two maps come out of this: everything that exists in the world, and the one slice of
/// it that is new. The second one is the whole point — a program already known and going to a
/// country it has gone to all month is background, not news.</para>
/// </summary>
public sealed partial class PlaceHistory
{
    // How long a program must have been known before a new country counts as a first contact.
    public static readonly System.TimeSpan Learning = System.TimeSpan.FromMinutes(10);

    // How old the whole history must be before a newly seen program counts as a first contact:
    // at startup every program is new.
    public static readonly System.TimeSpan HistoryLearning = System.TimeSpan.FromDays(1);

    public const string FileName = "places.json";

    public const int ProgramLimit = 2000, CountriesPerProgram = 64, DayLimit = 31, AddressesPerDay = 20000, FirstsKept = 200;

    /// <summary>Country of the Windows region setting: what to outline.
    /// Unset is "" and then the map outlines nothing.</summary>
    public string Home { get; }

    readonly string file; readonly object gate = new();
    readonly System.Func<System.DateTime, System.DateTime> localDay;
    Stored stored = new(); readonly HashSet<string> countedToday = new(System.StringComparer.Ordinal);
    string countedDay = ""; long lastRevision = -1;
    bool dirty; System.DateTime savedUtc = System.DateTime.MinValue;
    PlaceSnapshot snapshot = PlaceSnapshot.Empty;

[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
static extern int GetUserDefaultGeoName(System.Text.StringBuilder name, int count);

    /// <param name="localDay">Injectable local clock: "today" for the departures list is the
    /// user's day. Observe buckets flows by it and the snapshot counts first contacts by it,
    /// so both agree on the same midnight.</param>
    public PlaceHistory(string runtimeFolder, string home = null, System.Func<System.DateTime, System.DateTime> localDay = null)
    {
        file = runtimeFolder is null ? null : Path.Combine(runtimeFolder, FileName);
        this.localDay = localDay ?? ((System.DateTime utc) => utc.ToLocalTime().Date);
        Home = home ?? WindowsHome();
        // An unreadable or malformed file starts a fresh history rather than failing construction.
        if (file is not null && File.Exists(file)) try
        { stored = Normalize(JsonSerializer.Deserialize<Stored>(File.ReadAllText(file)) ?? new()); }
        catch (Exception ex) when (ex is IOException or JsonException or System.UnauthorizedAccessException) { stored = new(); }
        snapshot = Prepare(System.DateTime.UtcNow);
    }

    public PlaceSnapshot Snapshot { get { lock (gate) return snapshot; } }

    internal int ProgramCount { get { lock (gate) return stored.Programs.Count; } }

    /// <summary>Fold this tick's flows in; only when the kernel actually produced new rows.</summary>
    public void Observe(NetworkSnapshot network, System.DateTime now)
    {
        // Revision is checked outside the lock, so a repeated or disabled snapshot costs nothing;
        // lastRevision is written outside the lock too, which assumes a single observing thread.
        if (!network.Enabled || network.Revision == lastRevision) return;
        lastRevision = network.Revision;
        Record(network.Flows, now);
        // Saves at most once every 30 seconds; unsaved changes wait for the next observed revision
        // after that.
        if (dirty && now - savedUtc > System.TimeSpan.FromSeconds(30)) Save(now);
    }

    /// <summary>Folds flows in: each tick's from Observe, or the peers a view lists. Saving is left
    /// to Observe.</summary>
    public void Record(IEnumerable<NetworkFlow> flows, System.DateTime now)
    {
        lock (gate)
        {
            var day = localDay(now).ToString("yyyy-MM-dd");
            if (day != countedDay) { countedToday.Clear(); countedDay = day; }
            if (!stored.Days.TryGetValue(day, out var bucket)) { stored.Days[day] = bucket = new(); dirty = true; }
            if (stored.StartedUtc == default) { stored.StartedUtc = now; dirty = true; }
            foreach (var f in flows)
            {
                // Only open flows to a remote address placed in a country, owned by a process.
                if (f.Place is not { IsLocal: false, Country.Length: 2 } p || f.Pid <= 0 || f.RemoteAddress.Length == 0
                    || f.State is "Closed" or "Time wait" or "Closing" or "Delete TCB") continue;
                // The per-day set dedupes on country plus address, so an address seen on many
                // ticks counts once; past AddressesPerDay new addresses still feed the program
                // records but not the day's counts.
                if (countedToday.Count < AddressesPerDay && countedToday.Add(p.Country + "|" + f.RemoteAddress))
                {
                    bucket.Addresses[p.Country] = bucket.Addresses.GetValueOrDefault(p.Country) + 1;
                    // At most 8 program names kept per country.
                    if (!bucket.Programs.TryGetValue(p.Country, out var names))
                        bucket.Programs[p.Country] = names = new();
                    if (names.Count < 8 && !names.Contains(f.ProcessName)) names.Add(f.ProcessName);
                    dirty = true;
                }
                var key = ProgramKey(f);
                if (!stored.Programs.TryGetValue(key, out var seen))
                {
                    stored.Programs[key] = seen = new() { Name = f.ProcessName, FirstSeenUtc = now, LastSeenUtc = now }; dirty = true;
                    // Until the whole history is a day old, every program counts as new, so new
                    // programs are recorded but not reported as first contacts.
                    if (now - stored.StartedUtc >= HistoryLearning)
                    {
                        stored.Firsts.Add(new(now, f.ProcessName, f.ExecutablePath, f.ProcessKey, p.Country, p.Owner, f.RemoteAddress, true));
                        // Firsts is oldest first, so trimming from the front keeps the newest 200.
                        if (stored.Firsts.Count > FirstsKept) stored.Firsts.RemoveRange(0, stored.Firsts.Count - FirstsKept);
                    }
                }
                seen.LastSeenUtc = now;
                if (!seen.Countries.Contains(p.Country))
                {
                    // Past 64 countries a program's new places are neither remembered nor
                    // reported.
                    if (seen.Countries.Count < CountriesPerProgram)
                    {
                        seen.Countries.Add(p.Country); dirty = true;
                        // A program's early countries are its learning phase: within ten minutes
                        // of first sight they are remembered silently.
                        if (now - seen.FirstSeenUtc >= Learning)
                        {
                            stored.Firsts.Add(new(now, f.ProcessName, f.ExecutablePath, f.ProcessKey, p.Country, p.Owner, f.RemoteAddress, false));
                            if (stored.Firsts.Count > FirstsKept) stored.Firsts.RemoveRange(0, stored.Firsts.Count - FirstsKept);
                        }
                    }
                }
            }
            Bound();
            snapshot = Prepare(now);
        }
    }

    /// <summary>
    /// Writes what changed since the last save to the runtime folder, through a temporary file so
    /// an interrupted write leaves the previous history whole. A failed write keeps the changes
    /// for the next save and is thrown to the caller; without a runtime folder nothing is written.
    /// </summary>
    public void Save(System.DateTime now)
    {
        string json;
        lock (gate)
        {
            savedUtc = now;
            if (file is null || !dirty) return;
            json = JsonSerializer.Serialize(stored);
            dirty = false;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temporary = file + ".tmp";
            File.WriteAllText(temporary, json);
            if (File.Exists(file)) File.Replace(temporary, file, null);
            else File.Move(temporary, file);
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            lock (gate) dirty = true;
            throw;
        }
    }

    PlaceSnapshot Prepare(System.DateTime now)
    {
        var day = localDay(now);
        var today = stored.Days.TryGetValue(day.ToString("yyyy-MM-dd"), out var d)
            ? d.Addresses.Select(a => new PlaceDay(a.Key, a.Value,
                d.Programs.TryGetValue(a.Key, out var names) ? names.ToArray() : System.Array.Empty<string>()))
                .OrderByDescending(x => x.Addresses).ToArray()
            : System.Array.Empty<PlaceDay>();
        // Reversed once, here — not per frame: every consumer wants the newest first.
        var firsts = stored.Firsts.AsEnumerable().Reverse().Take(50).ToArray();
        // Counts compare local days, so a first contact from 23:50 yesterday is not counted in
        // today's total.
        return new(Home, firsts, stored.Firsts.Count(f => !f.NewProgram && localDay(f.Utc) == day), today, day,
            stored.Firsts.Count(f => f.NewProgram && localDay(f.Utc) == day));
    }

    void Bound()
    {
        // Evicts the least recently seen programs; an evicted program that returns is treated as
        // new again.
        if (stored.Programs.Count > ProgramLimit)
            foreach (var key in stored.Programs.OrderBy(p => p.Value.LastSeenUtc).Take(stored.Programs.Count - ProgramLimit).Select(p => p.Key).ToArray())
                stored.Programs.Remove(key);
        // Day keys are "yyyy-MM-dd", so ordinal order is date order and the oldest days go first.
        if (stored.Days.Count > DayLimit)   // ISO dates sort oldest first
            foreach (var key in stored.Days.Keys.OrderBy(k => k, System.StringComparer.Ordinal).Take(stored.Days.Count - DayLimit).ToArray())
                stored.Days.Remove(key);
    }

    static Stored Normalize(Stored s)
    {
        s.Programs ??= new(); s.Days ??= new(); s.Firsts ??= new();
        // Files without a start time take the earliest program sighting, so an existing history
        // does not restart its one-day learning.
        if (s.StartedUtc == default && s.Programs.Count > 0) s.StartedUtc = s.Programs.Values.Min(p => p.FirstSeenUtc);
        foreach (var p in s.Programs.Values)
        {
            p.Countries ??= new();
            // A file may hold more than the cap; the first 64 countries are kept in stored order.
            if (p.Countries.Count > CountriesPerProgram) p.Countries = p.Countries.Take(CountriesPerProgram).ToList();
        }
        foreach (var d in s.Days.Values) { d.Addresses ??= new(); d.Programs ??= new(); }
        // Keeps the newest entries, matching the front trimming in Observe.
        if (s.Firsts.Count > FirstsKept) s.Firsts = s.Firsts.TakeLast(FirstsKept).ToList();
        return s;
    }

    /// <summary>
    /// Keyed by upper-cased path so differently cased paths share one record; without a path the
    /// name is prefixed so it cannot collide with a path.
    /// </summary>
    static string ProgramKey(NetworkFlow f) =>
        f.ExecutablePath is { Length: > 0 } ? f.ExecutablePath.ToUpperInvariant() : "name:" + f.ProcessName.ToUpperInvariant();

    static string WindowsHome()
    {
        try
        {
            var buf = new System.Text.StringBuilder(16);
            // Anything other than a two-letter result leaves Home empty, so the map outlines
            // nothing.
            return GetUserDefaultGeoName(buf, buf.Capacity) > 0 && buf.Length == 2
                ? buf.ToString().ToUpperInvariant() : "";
        }
        catch (System.EntryPointNotFoundException) { return ""; }
        catch (System.DllNotFoundException) { return ""; }
    }

    sealed class Seen { public string Name { get; set; } = ""; public System.DateTime FirstSeenUtc { get; set; } public System.DateTime LastSeenUtc { get; set; } public List<string> Countries { get; set; } = new(); }
    sealed class Day { public Dictionary<string, int> Addresses { get; set; } = new(); public Dictionary<string, List<string>> Programs { get; set; } = new(); }
    sealed class Stored
    {
        public int Version { get; set; } = 1;
        public System.DateTime StartedUtc { get; set; }
        public Dictionary<string, Seen> Programs { get; set; } = new();
        public Dictionary<string, Day> Days { get; set; } = new();
        public List<FirstContact> Firsts { get; set; } = new();
    }
}
