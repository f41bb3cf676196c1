using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BrariVo;

/// The program that opens a file type: its key (command path, or `app:` plus a friendly name) and its label.
public sealed record FileProgram(string Key, string Label);

/// Which program opens a file, keyed by its extension. One query per extension, not per file, resolved in
/// batches off the calling thread; the most recent answers are kept, oldest dropped first.
public sealed class FileAssociations : IDisposable
{
    public const int Capacity = 1024;
    public const int BatchSize = 32;
    public const string AppPrefix = "app:";

    readonly object gate = new();
    readonly Dictionary<string, FileProgram?> known = new(StringComparer.OrdinalIgnoreCase);
    readonly Queue<string> oldestFirst = new();
    readonly Queue<string> wanted = new();
    readonly HashSet<string> queued = new(StringComparer.OrdinalIgnoreCase);
    readonly Func<string, FileProgram?> resolver;
    bool running, disposed;
    CancellationTokenSource cancel = new();
    int generation;

    public FileAssociations(Func<string, FileProgram?>? resolver = null) => this.resolver = resolver ?? ReadFromWindows;

    public static FileAssociations Shared { get; } = new();

    /// Changes when any extension's program is learned.
    public int Generation => Volatile.Read(ref generation);

    public bool Busy { get { lock (gate) return running || wanted.Count > 0; } }

    /// The lower-case extension of `name`, dot included; `""` for a name with none, one that is too long,
    /// or one holding a path separator or colon.
    public static string ExtensionOf(string name)
    {
        var cut = name.LastIndexOf('.');
        // cut <= 0 rejects dotfiles such as ".gitignore", cut at the end rejects a trailing dot,
        // and the length test limits the extension to 32 characters, dot included.
        if (cut <= 0 || cut >= name.Length - 1 || name.Length - cut > BatchSize) return "";
        var extension = name[cut..];
        return extension.AsSpan().IndexOfAny('\\', '/', ':') < 0 ? extension.ToLowerInvariant() : "";
    }

    /// `false` means not known yet; `true` with `null` means Windows has no program for it.
    public bool TryGet(string extension, out FileProgram? program) { lock (gate) return known.TryGetValue(extension, out program); }

    public string LabelOf(string key)
    {
        lock (gate)
            foreach (var p in known.Values) if (p is not null && p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) return p.Label;
        return LabelFromKey(key);
    }

    public static string LabelFromKey(string key)
    {
        if (key.StartsWith(AppPrefix, StringComparison.Ordinal)) return key[AppPrefix.Length..];
        var s = key.Replace('/', '\\');
        var i = s.LastIndexOf('\\');
        if (i >= 0) s = s[(i + 1)..];
        // "C:/Tools/view.EXE" becomes "view".
        return s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? s[..^4] : s;
    }

    /// Queues the extensions not yet known or queued, in the order given, and starts resolving them.
    public void Request(IEnumerable<string> extensions)
    {
        lock (gate)
        {
            if (disposed) return;
            foreach (var x in extensions)
            {
                if (x.Length == 0 || known.ContainsKey(x) || queued.Contains(x)) continue;
                // Stops at Capacity pending items; the rest are dropped, not deferred, and must be
                // requested again.
                if (wanted.Count >= Capacity) break;
                wanted.Enqueue(x);
                queued.Add(x);
            }
            StartLocked();
        }
    }

    /// Resolves on the calling thread.
    internal void ResolveNow(IEnumerable<string> extensions, CancellationToken token = default)
    {
        var changed = 0;
        foreach (var x in extensions.Take(Capacity))
        {
            if (x.Length == 0) continue;
            if (token.IsCancellationRequested) break;
            FileProgram? answer;
            try { answer = resolver(x); }
            catch (Exception e) when (e is not OutOfMemoryException) { answer = null; }
            lock (gate)
            {
                // After Dispose, a late answer is dropped instead of refilling the cleared cache.
                if (!disposed)
                {
                    Store(x, answer);
                    changed++;
                }
            }
        }
        // Bumped once per batch, not per extension, so filter keys change at most once per batch.
        if (changed > 0) Interlocked.Increment(ref generation);
    }

    void Store(string extension, FileProgram? program)
    {
        if (!known.ContainsKey(extension))
        {
            while (known.Count >= Capacity && oldestFirst.TryDequeue(out var gone)) known.Remove(gone);
            oldestFirst.Enqueue(extension);
        }
        known[extension] = program;
    }

    void StartLocked()
    {
        if (running || wanted.Count == 0 || disposed) return;
        running = true;
        var token = cancel.Token;
        Task.Run(() => Work(token));
    }

    void Work(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var batch = new List<string>(BatchSize);
                lock (gate)
                    while (batch.Count < BatchSize && wanted.TryDequeue(out var x)) { queued.Remove(x); batch.Add(x); }
                if (batch.Count == 0) return;
                ResolveNow(batch, token);
            }
        }
        finally
        {
            // Clearing running and restarting under the same lock means work queued after the loop
            // saw an empty queue is not stranded.
            lock (gate) { running = false; StartLocked(); }
        }
    }

    /// Stops a resolution in flight and forgets what is still pending.
    public void Cancel()
    {
        // Swapping in a fresh source lets later requests run; the old worker keeps its cancelled
        // token and stops after its current extension.
        lock (gate) { cancel.Cancel(); cancel.Dispose(); cancel = new(); wanted.Clear(); queued.Clear(); }
    }

    public void Dispose()
    {
        lock (gate) { disposed = true; wanted.Clear(); queued.Clear(); known.Clear(); oldestFirst.Clear(); cancel.Cancel(); }
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "AssocQueryStringW")]
    private static extern int AssocQueryString(uint flags, int what, string association, string? extra, System.Text.StringBuilder output, ref uint size);

    const uint NotTruncated = 32;
    const uint IgnoreUnknown = 1024;
    const int Executable = 2;
    const int FriendlyAppName = 4;
    const int InsufficientBuffer = unchecked((int)0x8007007A);
    const int PointerTooSmall = unchecked((int)0x80004003);

    static string? Ask(int what, string extension)
    {
        // 520 characters to start; on a too-small result the call reports the needed size and one
        // retry uses it, unless it exceeds 32768.
        var size = 520u;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var output = new System.Text.StringBuilder((int)size);
            var result = AssocQueryString(NotTruncated | IgnoreUnknown, what, extension, null, output, ref size);
            if (result == 0) return output.ToString().Trim();
            // The && binds first: give up on any other error, or when the needed size is over
            // 32768.
            if (result != InsufficientBuffer && result != PointerTooSmall || size > 32768) return null;
        }
        return null;
    }

    static FileProgram? ReadFromWindows(string extension)
    {
        var command = Ask(Executable, extension);
        var friendly = Ask(FriendlyAppName, extension);
        if (!string.IsNullOrEmpty(command))
        {
            // Expanding variables here makes keys with and without %SystemRoot% style paths
            // compare equal.
            command = Environment.ExpandEnvironmentVariables(command);
            return new FileProgram(command, string.IsNullOrEmpty(friendly) ? LabelFromKey(command) : friendly);
        }
        // With no executable path, the friendly name with the app: prefix becomes the key so the
        // program can still be chosen.
        if (!string.IsNullOrEmpty(friendly)) return new FileProgram(AppPrefix + friendly, friendly);
        return null;
    }

}

/// The Files search criteria — kinds and the opening program — and the one way every Files caller reads them.
public sealed class FilesNarrowing
{
    public const int MenuRows = 12;
    public const int MostExtensions = 256;
    /// The longest program key accepted.
    public const int MaxKeyLength = 520;

    /// How many files of each extension the listing holds, counted once per listing; with `hidden` off,
    /// hidden files are left out.
    public static IReadOnlyDictionary<string, int> ExtensionCounts(FolderListing listing, bool hidden)
    {
        // Counted once per listing and kept only while the listing is alive, so both hidden
        // settings share one pass.
        var t = tallies.GetValue(listing, l =>
        {
            var tally = new Tally();
            foreach (var e in l.Entries)
            {
                if (e.IsDirectory) continue;
                var x = FileAssociations.ExtensionOf(e.Name);
                if (x.Length == 0) continue;
                tally.All[x] = tally.All.GetValueOrDefault(x) + 1;
                if (!e.Hidden) tally.Visible[x] = tally.Visible.GetValueOrDefault(x) + 1;
            }
            return tally;
        });
        if (!hidden) return t.Visible;
        return t.All;
    }

    /// <summary>
    /// Ties break by ordinal key so the 256 extensions requested are the same on every call.
    /// </summary>
    static string[] TopExtensions(FolderListing listing, bool hidden) =>
        ExtensionCounts(listing, hidden).OrderByDescending(x => x.Value).ThenBy(x => x.Key, StringComparer.Ordinal)
            .Take(MostExtensions).Select(x => x.Key).ToArray();

    /// Asks for the programs of the listing's most common extensions.
    public static void Request(FileAssociations associations, FolderListing listing, bool hidden)
    {
        associations.Request(TopExtensions(listing, hidden));
    }

    /// The rows of the "Opens with" menu: each known program with the number of files it opens, sorted most
    /// files first, then by label, then by key, and cut to `max` rows; a chosen program not among them takes
    /// the last row.
    public static (FileProgram Program, int Count)[] OpensWithRows(IReadOnlyDictionary<string, int> extensions,
        FileAssociations associations, string chosen = "", int max = MenuRows)
    {
        var programs = new Dictionary<string, (FileProgram program, int files)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (x, count) in extensions)
            if (associations.TryGet(x, out var p) && p is not null)
                programs[p.Key] = programs.TryGetValue(p.Key, out var have)
                    ? (have.program, have.files + count) : (p, count);
        var rows = programs.Values
            .OrderByDescending(x => x.files).ThenBy(x => x.program.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.program.Key, StringComparer.OrdinalIgnoreCase).ToList();
        var cut = rows.Take(max).ToList();
        // With max 0 nothing is added, so an empty menu stays empty.
        if (chosen.Length > 0 && cut.All(r => !r.program.Key.Equals(chosen, StringComparison.OrdinalIgnoreCase)) && max > 0)
        {
            var kept = rows.FirstOrDefault(r => r.program.Key.Equals(chosen, StringComparison.OrdinalIgnoreCase));
            // Even when the folder no longer holds a file of it: a choice is what the menu stands on.
            if (kept.program is null) kept = (new FileProgram(chosen, associations.LabelOf(chosen)), 0);
            // The chosen program takes the last row, so the menu never grows past max.
            if (cut.Count >= max) cut.RemoveAt(cut.Count - 1);
            cut.Add(kept);
        }
        return cut.ToArray();
    }

    public string[] Kinds { get; }
    public string OpensWith { get; }

    public FilesNarrowing(IEnumerable<string> kinds, string opensWith, FileAssociations associations)
    {
        Kinds = NormalizeKinds(kinds);
        // An index of -1 for a kind missing from KindLabels matches only names whose KindOf is
        // also -1.
        lens = Kinds.Select(k => Array.IndexOf(MapLensColors.KindLabels, k)).ToArray();
        OpensWith = NormalizeProgramKey(opensWith);
        this.associations = associations;
    }

    readonly int[] lens;
    readonly FileAssociations associations;

    public bool IsActive => Kinds.Length != 0 || OpensWith.Length > 0;

    /// Canonical display order, unknown names dropped — two states that accept the same files share a filter key.
    public static string[] NormalizeKinds(IEnumerable<string> names)
    {
        var have = (names ?? Array.Empty<string>()).Where(n => n is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return KindNames.Where(have.Contains).ToArray();
    }

    /// A trimmed program key; an overlong or NUL-bearing key becomes `""`.
    public static string NormalizeProgramKey(string? key)
    {
        var k = (key ?? "").Trim();
        return k.Length <= MaxKeyLength && !k.Contains('\0') ? k : "";
    }

    /// Asks for the programs of the listing's extensions when "Opens with" is set.
    public void Prepare(FolderListing listing, bool hidden)
    {
        if (OpensWith.Length == 0) return;
        associations.Request(TopExtensions(listing, hidden));
    }

    /// The one row predicate everything shares — a directory always passes; a file must be of a chosen kind,
    /// when kinds are set, and open with the chosen program, when one is set.
    public bool Passes(BrowseEntry entry) => entry.IsDirectory || PassesFile(entry.Name);

    public bool PassesFile(string name)
    {
        if (lens.Length != 0 && Array.IndexOf(lens, MapLensColors.KindOf(name)) < 0) return false;
        if (OpensWith.Length == 0) return true;
        var x = FileAssociations.ExtensionOf(name);
        // An extension not yet learned fails the test, so matching files appear as answers arrive
        // and Generation changes the Key.
        return x.Length > 0 && associations.TryGet(x, out var p) && p is not null && p.Key.Equals(OpensWith, StringComparison.OrdinalIgnoreCase);
    }

    /// The filter key: the kinds and the program, plus the associations' generation while "Opens with" is set,
    /// so the key changes as programs are learned.
    public string Key => !IsActive ? "" : string.Join(',', Kinds) + "|" + OpensWith.ToLowerInvariant()
        + (OpensWith.Length > 0 ? "|" + associations.Generation : "");

    /// The chip's text; null when nothing is set.
    public static string? ChipText(string nameText, int conditions, IReadOnlyList<string> kinds, string? opensLabel)
    {
        nameText = nameText.Trim();
        var set = (nameText.Length > 0 ? 1 : 0) + (conditions > 0 ? 1 : 0) + (kinds.Count > 0 ? 1 : 0) + (opensLabel is not null ? 1 : 0);
        if (set == 0) return null;
        if (set > 1) return set + " filters";
        // Longer than 24 characters shows the first 23 plus an ellipsis, 24 in all.
        if (nameText.Length > 0) return "\"" + (nameText.Length > 24 ? nameText[..23] + "…" : nameText) + "\"";
        if (conditions > 0) return conditions == 1 ? "1 condition" : conditions + " conditions";
        if (opensLabel is not null) return "Opens with " + opensLabel;
        var joined = string.Join(", ", kinds);
        // A single kind is always shown by name, however long.
        return kinds.Count == 1 || joined.Length <= 24 ? joined : kinds.Count + " kinds";
    }

    /// The kinds offered, in display order; each is looked up in MapLensColors.KindLabels.
    public static readonly string[] KindNames = { "Images", "Audio", "Video", "Documents", "3D", "Archives" };

    /// Extension counts per listing: `All` counts every file, `Visible` leaves hidden files out.
    static readonly ConditionalWeakTable<FolderListing, Tally> tallies = new();

    sealed class Tally
    {
        public readonly Dictionary<string, int> All = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, int> Visible = new(StringComparer.OrdinalIgnoreCase);
    }
}
