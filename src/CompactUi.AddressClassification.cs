namespace BrariVo;

// What typed address text means: a place to open, a file to show, a search (scoped by a folder
// first, or over every drive), or a place that names nothing.
public sealed partial class CompactUi
{
    /// <summary>
    /// Classifies typed text against folders and files that exist (the probes are given, so the
    /// disk is asked only through them). A bare word is asked about as a path only when there is a
    /// current folder to resolve it in.
    /// </summary>
    internal static AddressIntent ClassifyAddress(string typed, string current, string home,
        Func<string, bool> folder, Func<string, bool> file)
    {
        var text = typed.Trim();
        if (text.Length == 0 || text.Equals("This PC", StringComparison.OrdinalIgnoreCase)) return new(AddressKind.Open, "");
        static bool Drive(string s) => s.Length >= 2 && char.IsLetter(s[0]) && s[1] == ':' || s.StartsWith(@"\\", StringComparison.Ordinal);
        static bool Wild(string s) => s.IndexOfAny(['*', '?']) >= 0;
        // A candidate place, resolved against the current folder and home; none for text that is
        // no path here.
        string? Place(string candidate)
        {
            candidate = candidate.Trim();
            if (candidate.Length == 0 || Wild(candidate)) return null;
            bool pathLike = Path.IsPathRooted(candidate) || Drive(candidate) || candidate == "~"
                || candidate.StartsWith(@"~\", StringComparison.Ordinal) || candidate.StartsWith("~/", StringComparison.Ordinal);
            if (!pathLike && current.Length == 0) return null;
            return ResolveAddress(candidate, current, home);
        }
        static AddressIntent Search(string? scope, string query) => new(AddressKind.Search, scope ?? "", scope, query);

        // A quoted folder first: the quotes say where the place ends.
        if (text.StartsWith("\"", StringComparison.Ordinal) && text.IndexOf('"', 1) is var close and > 0)
        {
            var rest = text[(close + 1)..].Trim();
            if (Place(text[1..close]) is { } quoted)
            {
                if (folder(quoted)) return rest.Length == 0 ? new(AddressKind.Open, quoted) : Search(quoted, rest);
                if (rest.Length == 0 && file(quoted)) return new(AddressKind.File, quoted);
                return new(AddressKind.Missing, quoted);
            }
        }
        // The whole text as a place.
        if (Place(text) is { } whole)
        {
            if (folder(whole)) return new(AddressKind.Open, whole);
            if (file(whole)) return new(AddressKind.File, whole);
        }
        var first = text.Split(' ')[0];
        // A pattern or search syntax in the first word: the whole text is one query over every drive.
        if (Wild(first) || first.IndexOfAny(['|', '!']) >= 0 || first.Contains(':') && !Drive(first)) return Search(null, text);
        // A folder first, then the search: the longest existing folder before a space.
        for (int at = text.LastIndexOf(' '); at > 0; at = text.LastIndexOf(' ', at - 1))
        {
            var query = text[(at + 1)..].Trim();
            if (query.Length > 0 && Place(text[..at]) is { } scope && folder(scope)) return Search(scope, query);
        }
        // A place that names nothing is reported, never widened into a search of every drive.
        if ((Path.IsPathRooted(first) || Drive(first) || first.StartsWith("~", StringComparison.Ordinal)) && Place(first) is { } missing)
            return new(AddressKind.Missing, missing);
        return Search(null, text);
    }

    /// <summary>Typed text read against the disk, and split into where it goes and what it searches there.</summary>
    static class Targets
    {
        internal static Task<AddressIntent> FromTyped(string text) => Task.Run(() => ClassifyAddress(text, "",
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Exists(Directory.Exists), Exists(File.Exists)));

        internal static (string Address, string? Query) Split(AddressIntent intent) => intent.Kind switch
        {
            AddressKind.Search => (intent.Folder ?? "", intent.Query),
            AddressKind.File => (Paths.Parent(intent.Path), null),
            _ => (intent.Path, null),
        };

        // A probe that reads an unreachable or malformed path as not there.
        static Func<string, bool> Exists(Func<string, bool> probe) => path =>
        {
            try { return probe(path); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
        };
    }
}

public sealed partial class CompactUi
{
    /// <summary>Keeps a panel on a folder of its own, whatever the tab's map does; a query given with it becomes the panel's filter.</summary>
    void ScopePinned(PanelState p, string folder, string query)
    {
        if (Frozen || folder.Length == 0) return;
        p.Scope = PanelScope.Fixed;
        p.Folder = Paths.Normalize(folder);
        if (query.Length > 0) SetPanelFilter(p, FilterOf(p) with { Text = query });
        SaveLayout();
    }

    /// <summary>Selects a disk entry by its id once the map holds it, as long as the session is the one the
    /// click was made in; the map's scan gets two seconds to bring it in.</summary>
    async Task SelectDiskItem(long id, int generation)
    {
        var until = DateTime.UtcNow.AddSeconds(2);
        while (!disposed && generation == session.Generation)
        {
            if (session.DiskSnapshot.Entries.FirstOrDefault(e => e.Id == id) is { } entry)
            {
                SelectEntry(entry);
                return;
            }
            if (DateTime.UtcNow >= until) break;
            await Task.Delay(100);
        }
        if (!disposed) session.ReportMessage("The attributed item is no longer on the map. The observation remains in history.");
    }
}
