namespace BrariVo;

/// <summary>
/// What the Explorer's folders have taught us about where the user actually works: a score that a folder earns on
/// every visit and that fades, with half life, on every read. Nothing in here draws or touches the disk, so the file
/// this learns from can fail to appear without spending any of what has already been learned.
/// </summary>
public static class FolderUse
{
    /// <summary>How many folders are kept. Longer use evicts the folder scored lowest right now.</summary>
    public const int Max = 300;
    /// <summary>Days for a folder's score to halve with no further visits.</summary>
    public const double HalfLifeDays = 30d;
    /// <summary>Longest folder path a memory file may claim. Longer is damage, not a folder.</summary>
    private const int MaxPath = 1024;
    /// <summary>
    /// How long a folder has to be the one the slider is on before its opening counts. Arrowing through folders
    /// passes over them; thirty of those must not read as thirty visits each.
    /// </summary>
    public const double DwellSeconds = 2d;
    /// <summary>Score a folder starts glowing at; new folders appear from a score of one.</summary>
    public const double TintFrom = 1.5d;
    /// <summary>Score a fully warm name reaches.</summary>
    public const double TintFull = 20d;

    /// <summary>Bounds and default of the user's warmth setting.</summary>
    public const int IntensityDefault = 100;
    public const int IntensityMin = 10;
    public const int IntensityMax = 300;

    /// <summary>
    /// A folder's stored score decayed to <paramref name="nowUtc"/>.
    /// </summary>
    public static double ScoreAt(FolderUseEntry entry, DateTime nowUtc)
    {
        // A visit stamped after now counts as age zero, so a clock that moved backwards never
        // raises a score above what was stored.
        var ageDays = Math.Max(0.0, (nowUtc - entry.LastUtc).TotalDays);
        // Worked example: a score of 8 untouched for 60 days, two half lives, reads as 2.
        return entry.Score * Math.Pow(2.0, -ageDays / HalfLifeDays);
    }
    /// <summary>
    /// What a folder's name is painted with, 0..1: nothing at <see cref="TintFrom"/>, white at
    /// <see cref="TintFull"/>, one quiet logarithmic curve between the two. Nothing for the folders before it.
    /// </summary>
    public static float? Warmth(double score)
    {
        // Written as a negation so NaN also yields null, since every comparison with NaN is false.
        if (!(score >= TintFrom))
        {
            return null;
        }
        var span = Math.Log(TintFull / TintFrom);
        // Worked example: score 1.5 gives 0, score 20 gives 1, and the geometric middle, about
        // 5.5, gives 0.5.
        return (float)Math.Clamp(Math.Log(score / TintFrom) / span, 0.0, 1.0);
    }
    /// <summary>
    /// The stored form of a folder, or null when there is no folder to remember: nothing, or a path too long to be one.
    /// </summary>
    private static string? Key(string folder)
    {
        var key = FolderPlaces.Key(folder);
        // A key is either a non-empty string of at most MaxPath characters or null, so Observe and
        // ShellOpens never store an empty or damaged folder.
        return key is { Length: > 0 } && key.Length <= MaxPath ? key : null;
    }
    /// <summary>
    /// One visit to <paramref name="folder"/>: its score decays to now and gains one. True whenever the store
    /// changed, so the caller knows to write it down. The eviction takes whichever existing folder is cold now,
    /// so the table holds recent and frequent work and drops the past.
    /// </summary>
    public static bool Observe(List<FolderUseEntry> store, string folder, DateTime nowUtc)
    {
        var key = Key(folder);
        if (key is null)
        {
            return false;
        }
        // Matching ignores case, so two spellings of one folder share a single entry.
        var entry = store.Find(e => e.Folder.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (entry is not null)
        {
            // Decay is folded in before the new visit, so LastUtc must move to now in the same
            // step or the old age would be charged again.
            entry.Score = ScoreAt(entry, nowUtc) + 1.0;
            // Opens saturates at int.MaxValue rather than wrapping to a negative count.
            if (entry.Opens < int.MaxValue)
            {
                entry.Opens++;
            }
            entry.LastUtc = nowUtc;
            return true;
        }
        entry = new FolderUseEntry { Folder = key, Score = 1.0, Opens = 1, LastUtc = nowUtc };
        store.Add(entry);
        if (store.Count > Max)
        {
            FolderUseEntry? coldest = null;
            var worst = double.MaxValue;
            foreach (var e in store)
            {
                if (ReferenceEquals(e, entry))
                {
                    continue;
                }
                var now = ScoreAt(e, nowUtc);
                if (now < worst)
                {
                    worst = now;
                    coldest = e;
                }
            }
            if (coldest is not null)
            {
                store.Remove(coldest);
            }
        }
        return true;
    }
    /// <summary>
    /// A clean copy of loaded entries: empty, overlong, duplicate or scoreless folders are dropped, opens count at
    /// least one, and no visit lies in the future. Past <see cref="Max"/> the warmest folders stay, in their order.
    /// </summary>
    public static List<FolderUseEntry> Normalize(IEnumerable<FolderUseEntry> entries, DateTime nowUtc)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<FolderUseEntry>();
        foreach (var entry in entries ?? Array.Empty<FolderUseEntry>())
        {
            var folder = entry?.Folder;
            // The score test rejects NaN, infinities, zero and negatives. A duplicate is caught by
            // the seen set only after the other checks pass, so the first valid spelling wins.
            if (folder is not { Length: > 0 } || folder.Length > MaxPath
                || !double.IsFinite(entry!.Score) || entry.Score <= 0.0 || !seen.Add(folder))
            {
                continue;
            }
            kept.Add(new FolderUseEntry
            {
                Folder = folder,
                Score = entry.Score,
                Opens = Math.Max(1, entry.Opens),
                LastUtc = entry.LastUtc > nowUtc ? nowUtc : entry.LastUtc,
            });
        }
        if (kept.Count <= Max)
        {
            return kept;
        }
        // Ties in current score are broken by load order, and the final sort by index restores the
        // stored order, so trimming never reorders what stays.
        return kept
            .Select((e, i) => (Entry: e, Index: i, Now: ScoreAt(e, nowUtc)))
            .OrderByDescending(x => x.Now)
            .ThenBy(x => x.Index)
            .Take(Max)
            .OrderBy(x => x.Index)
            .Select(x => x.Entry)
            .ToList();
    }
    public readonly record struct Heat(float? Warmth, double Score, int Opens, DateTime LastUtc);

    /// <summary>
    /// Heat for the immediate child folders of <paramref name="parent"/>, or for the drive roots when there is no
    /// parent, keyed by the exact path spelling so the Explorer can paint rows without making each row rerun its own
    /// full store pass. Deeper folders count towards the child they lie under.
    /// </summary>
    public static Dictionary<string, Heat> Under(IReadOnlyList<FolderUseEntry> store, string parent, DateTime nowUtc)
    {
        var sums = new Dictionary<string, (double score, long opens, DateTime last)>(StringComparer.OrdinalIgnoreCase);
        void Add(string child, FolderUseEntry entry)
        {
            sums.TryGetValue(child, out var current);
            // A missing child starts from the default tuple: zero score, zero opens and
            // DateTime.MinValue, so the first entry sets the last-visit time.
            sums[child] = (current.score + ScoreAt(entry, nowUtc), current.opens + entry.Opens, entry.LastUtc > current.last ? entry.LastUtc : current.last);
        }
        if (string.IsNullOrWhiteSpace(parent) || parent == "")
        {
            foreach (var entry in store)
            {
                string? drive;
                try
                {
                    // A malformed stored path throws here and is skipped, so one damaged entry
                    // cannot stop the roots from being listed.
                    drive = entry?.Folder is { Length: > 0 } path ? Path.GetPathRoot(path) : null;
                }
                catch (ArgumentException)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(drive))
                {
                    Add(drive, entry!);
                }
            }
        }
        else
        {
            // Both separators are trimmed and the system's separator is added, so "C:\Work" and
            // "C:\Work\" give the same prefix, and "C:\Workshop" does not match it.
            var prefix = parent.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (var entry in store)
            {
                var folder = entry?.Folder;
                // An entry equal to the parent itself is not a child and is skipped by the length
                // test.
                if (folder is null || folder.Length <= prefix.Length || !folder.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var slash = folder.IndexOf(Path.DirectorySeparatorChar, prefix.Length);
                var name = slash < 0 ? folder[prefix.Length..] : folder[prefix.Length..slash];
                if (name.Length > 0)
                {
                    // Entries nested more deeply are summed into the child they lie under. The key
                    // uses the prefix spelling, which can differ in case from the stored path, and
                    // the result dictionary ignores case for this reason.
                    Add(prefix + name, entry!);
                }
            }
        }
        var result = new Dictionary<string, Heat>(sums.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var (folder, sum) in sums)
        {
            // Opens are summed as long so that many saturated entries cannot overflow, and the
            // total is then capped back to int.
            result[folder] = new Heat(Warmth(sum.score), sum.score, (int)Math.Min(int.MaxValue, sum.opens), sum.last);
        }
        return result;
    }

    /// <summary>
    /// Decides when the folder the user asked for counts as a visit: it has to list successfully and stay shown for
    /// <see cref="DwellSeconds"/>, and the same folder is not counted twice in a row.
    /// </summary>
    public sealed class Visit
    {
        private DateTime? shownUtc;
        private string asked = "";
        private string counted = "";

        public string Asked => asked;

        public void Ask(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                Leave();
                return;
            }
            asked = folder;
            shownUtc = null;
        }

        public void Leave()
        {
            asked = "";
            shownUtc = null;
        }

        /// <summary>The folder whose visit is due to be counted now, or null.</summary>
        public string? Due(string listed, bool succeeded, DateTime nowUtc)
        {
            if (asked.Length == 0 || !succeeded || listed is null || !listed.Equals(asked, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // The first matching listing only starts the clock. A start time later than now, from
            // a clock that moved backwards, starts it again instead of waiting out a negative
            // span.
            if (shownUtc is not { } shown || shown > nowUtc)
            {
                shownUtc = nowUtc;
                return null;
            }
            if ((nowUtc - shown).TotalSeconds < DwellSeconds)
            {
                return null;
            }
            var folder = asked;
            // The request is used up whether or not it counts, so further listings of the same
            // folder add nothing until Ask is called again.
            asked = "";
            shownUtc = null;
            // Returning to the folder counted last adds nothing. A different folder has to be
            // counted in between before it can count again.
            if (folder.Equals(counted, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            counted = folder;
            return folder;
        }
    }

    /// <summary>
    /// Folders opened through the shell, remembered for <see cref="Seconds"/> so a later listing of the same folder
    /// can be recognised as that opening.
    /// </summary>
    public sealed class ShellOpens
    {
        public const double Seconds = 30d;
        private const int Limit = 64;

        private readonly List<(string Folder, DateTime NotedUtc)> notes = new();

        public void Note(string path, DateTime nowUtc)
        {
            var key = Key(path);
            if (key is null)
            {
                return;
            }
            lock (notes)
            {
                // Lapsed notes are dropped before the Limit check, so stale notes do not block new
                // ones. Once 64 live notes exist, further notes are ignored.
                notes.RemoveAll(n => Lapsed(n.NotedUtc, nowUtc));
                if (notes.Count < Limit)
                {
                    notes.Add((key, nowUtc));
                }
            }
        }

        public bool Take(string path, DateTime nowUtc)
        {
            var key = Key(path);
            if (key is null)
            {
                return false;
            }
            lock (notes)
            {
                // Take removes only one matching note, so two shell openings of a folder can be
                // recognised by two listings.
                var index = notes.FindIndex(n => !Lapsed(n.NotedUtc, nowUtc) && n.Folder.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    return false;
                }
                notes.RemoveAt(index);
                return true;
            }
        }

        /// <summary>
        /// The absolute value treats a note from the future as lapsed once it is more than 30
        /// seconds off, so a clock jump cannot hold a note open.
        /// </summary>
        private static bool Lapsed(DateTime notedUtc, DateTime nowUtc) => Math.Abs((nowUtc - notedUtc).TotalSeconds) > Seconds;
    }
}
