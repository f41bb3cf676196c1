/*
 * SearchRequest holds one index search (query, sort, paging and filters), and Normalize returns a
 * trimmed, clamped and validated copy or throws on bad filters. MatchKey and OrderKey serialize
 * the state that decides which entries match and in what order. SearchPattern compiles the query
 * text through SearchSyntax.Parse into AND groups of OR terms. Matches tests a lowered UTF-8 name,
 * MatchesPath tests a full path, and Anchor exposes one byte fragment taken from the query.
 */
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// Value object for an index search.
public sealed record SearchRequest(string Query,
    SearchSort Sort = SearchSort.Modified, bool Descending = true,
    int Offset = 0, int Limit = SearchRequest.PageLimit) {
    /// <summary>
    /// Default page size and the upper bound Normalize applies to Limit.
    /// </summary>
    public const int PageLimit = 300;
    /// <summary>
    /// Normalize keeps Offset plus Limit within this bound; for example, offset 99,950 and limit
    /// 300 give a limit of 50.
    /// </summary>
    public const int ResultLimit = 100_000;
    /// <summary>
    /// These four strings default to empty rather than null, and none of them is part of MatchKey
    /// or OrderKey.
    /// </summary>
    public string? ClientId { get; init; } = "";
    public string? QueryToken { get; init; } = "";
    public string? IndexRevision { get; init; } = "";
    public string? PageCursor { get; init; } = "";
    /// <summary>
    /// Null means no folder scope; Normalize passes the value through
    /// SearchDefinition.NormalizeFolder.
    /// </summary>
    public string? Folder { get; init; }
    public bool Recursive { get; init; } = true;
    /// <summary>
    /// Zero means no kind filter; MatchesMetadata treats Folders as "directory only" and any other
    /// defined non-zero kind as "files only".
    /// </summary>
    public SearchKind Kind { get; init; }
    /// <summary>
    /// The lower bound is inclusive and the upper bound exclusive, both compared as ticks; an entry
    /// whose modified value is zero or less fails whenever either bound is set.
    /// </summary>
    public DateTime? ModifiedFromUtc { get; init; }
    public DateTime? ModifiedUntilUtc { get; init; }
    /// <summary>True when any date bound is present.</summary>
    public bool HasDateFilter => ModifiedFromUtc is not null || ModifiedUntilUtc is not null;
    /// <summary>
    /// Sort, paging and Recursive alone never make this true.
    /// </summary>
    public bool HasFilters => Folder is not null || Kind != 0 || HasDateFilter;
    /// <summary>
    /// Equal keys mean equal match sets: the query is canonicalized, the folder is upper-cased so
    /// case variants collide, and sort and paging are left out.
    /// </summary>
    internal string MatchKey => JsonSerializer.Serialize(new {
        Query = SearchPattern.Canonical(Query), Folder = Folder?.ToUpperInvariant(),
        Recursive, Kind, ModifiedFromUtc, ModifiedUntilUtc });
    /// <summary>
    /// Produces, for example, MatchKey + "|Relevance|True|alpha"; only relevance order adds
    /// RelevanceTerm.
    /// </summary>
    internal string OrderKey => MatchKey + "|" + Sort + "|" + Descending + (
        Sort == SearchSort.Relevance ? "|" + RelevanceTerm : "");
    /// <summary>Applies only persisted file or directory metadata.</summary>
    internal bool MatchesMetadata(bool directory, long modified) =>
        (Kind == 0 || directory == (Kind == SearchKind.Folders)) &&
        (!HasDateFilter || (modified > 0
            && (ModifiedFromUtc is null || modified >= ModifiedFromUtc.Value.Ticks)
            && (ModifiedUntilUtc is null || modified < ModifiedUntilUtc.Value.Ticks)));

    /// <summary>Scopes an entry by its parent folder.</summary>
    internal bool MatchesFolder(string parent) => Folder is null
        || (Recursive ? Paths.Under(parent, Folder)
            : parent.Equals(Folder, StringComparison.OrdinalIgnoreCase));
    /// <summary>True when the root contains the folder scope or lies
    /// under it.</summary>
    internal bool RelevantRoot(string root) =>
        Folder is null || Paths.Under(Folder, root) || Paths.Under(root, Folder);
    /// <summary>Engine-only continuation state for relevance order.</summary>
    internal string RelevanceTerm { get; init; } = "";

    /// <summary>Trims and caps the query and the page; dates without the
    /// UTC kind are rejected instead of guessing a timezone, and a
    /// backwards range is likewise rejected rather than returning an
    /// unexplained empty result.</summary>
    public SearchRequest Normalize() {
        // A null query becomes empty, so the split below never sees null.
        var query = (Query ?? "").Trim();
        // The cap of 99,999 leaves room for at least one result under ResultLimit.
        int offset = Math.Clamp(Offset, 0, 99_999);
        // Bad filters throw instead of being corrected: an undefined Kind, a date whose Kind is
        // not Utc, or a lower bound at or after the upper bound. Equal bounds are rejected because
        // the exclusive upper bound would match nothing.
        if (!Enum.IsDefined(Kind)
            || ModifiedFromUtc is { Kind: not DateTimeKind.Utc }
            || ModifiedUntilUtc is { Kind: not DateTimeKind.Utc }
            || (ModifiedFromUtc is { } from
                && ModifiedUntilUtc is { } until && from >= until))
            throw new InvalidOperationException("The search filters are invalid.");
        // The folder is normalized first because Recursive below depends on whether it came back
        // null.
        string? folder = SearchDefinition.NormalizeFolder(Folder);
        // The query is cut to 256 characters after trimming, an undefined Sort falls back to
        // Modified, and Recursive is forced true without a folder. RelevanceTerm is the first word
        // of the untruncated query, so "  alpha beta " gives "alpha".
        return this with {
            Query = query[..Math.Min(query.Length, 256)],
            Sort = Enum.IsDefined(Sort) ? Sort : SearchSort.Modified,
            Offset = offset,
            Limit = Math.Min(Math.Clamp(Limit, 1, PageLimit), ResultLimit - offset),
            Folder = folder, Recursive = folder is null || Recursive,
            RelevanceTerm = query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? ""
        };
    }
}
/// <summary>Compiled query syntax: an AND of OR groups of terms. ASCII
/// globs match in bytes; non-ASCII globs decode each candidate.</summary>
internal sealed class SearchPattern {
    /// <summary>
    /// The outer array is ANDed and each inner array ORed; it is empty when parsing failed.
    /// </summary>
    private readonly SearchPattern.Term[][] groups;
    public const string Feature = "query-syntax";
    /// <summary>
    /// Used by MatchKey so that equivalent queries serialize alike.
    /// </summary>
    internal static string Canonical(string query) =>
        SearchSyntax.CanonicalNames(query);
    /// <summary>
    /// UTF-8 of the longest fragment drawn from single-term, non-negated groups; it is empty when
    /// there is none or parsing failed.
    /// </summary>
    internal byte[] Anchor { get; }
    /// <summary>
    /// When set, both Matches and MatchesPath return false.
    /// </summary>
    internal bool Empty { get; }
    /// <summary>
    /// Matches treats path terms as satisfied, so only MatchesPath actually tests them.
    /// </summary>
    internal bool NeedsPath { get; }
    /// <summary>
    /// Prefix and Suffix are glob shortcuts; All marks a lone "*".
    /// </summary>
    private sealed class Term {
        public SearchSyntax.TermKind Kind;
        public bool Negated, Ascii, All;
        public string Text = "";
        public byte[] Bytes = [];
        public byte[]? Prefix, Suffix;
        public byte[][] Suffixes = [];
    }
    private static Term Compile(SearchSyntax.Term source) {
        var term = new Term {
            Kind = source.Kind, Negated = source.Negated, Text = source.Text,
            Bytes = Encoding.UTF8.GetBytes(source.Text),
            Ascii = Ascii.IsValid(source.Text)
        };
        // Extensions ["pdf","txt"] give suffixes ".pdf" and ".txt" and Text "ext:pdf;txt"; the
        // constructor strips the four-character "ext:" when building the anchor.
        if (source.Kind == SearchSyntax.TermKind.Extensions) {
            term.Suffixes = source.Extensions
                .Select(e => Encoding.UTF8.GetBytes("." + e)).ToArray();
            term.Text = "ext:" + string.Join(';', source.Extensions);
        }
        // "abc*" sets Prefix to "abc" and "*.txt" sets Suffix to ".txt", while "a*b" gets neither
        // and falls back to full glob matching.
        if (source.Kind == SearchSyntax.TermKind.Glob) {
            string g = source.Text;
            term.All = g == "*";
            term.Prefix = g[^1] == '*' && g.AsSpan(0, g.Length - 1).IndexOfAny("*?") < 0
                ? Encoding.UTF8.GetBytes(g[..^1]) : null;
            term.Suffix = g[0] == '*' && g.AsSpan(1).IndexOfAny("*?") < 0
                ? Encoding.UTF8.GetBytes(g[1..]) : null;
        }
        return term;
    }

    /// <summary>True if the (already lowered) file or folder name matches
    /// every AND group, where each group is an OR of raw terms.</summary>
    internal bool Matches(ReadOnlySpan<byte> lowerName) {
        if (Empty) return false;
        // A term satisfies its group when its match result differs from Negated, so a negated term
        // counts when it does not match.
        foreach (var group in groups) {
            bool any = false;
            foreach (var term in group) {
                // Path terms never apply to names; any roots upstream
                // claimed them.
                if (term.Kind is SearchSyntax.TermKind.PathLiteral
                    or SearchSyntax.TermKind.PathGlob
                    || term.Negated != MatchesName(term, lowerName)) {
                    any = true;
                    break;
                }
            }
            if (!any) return false;
        }
        return true;
    }

    /// <summary>Parses raw syntax; invalid syntax also forms no anchor.</summary>
    internal SearchPattern(string query) {
        // A parse failure yields a pattern that matches nothing and has no anchor.
        SearchSyntax.Parsed parsed;
        try {
            parsed = SearchSyntax.Parse(query);
        } catch (InvalidOperationException) {
            groups = [];
            Anchor = [];
            Empty = true;
            return;
        }
        groups = parsed.Groups
            .Select(group => group.Select(Compile).ToArray()).ToArray();
        Empty = groups.Length == 0;
        NeedsPath = groups.Any(g => g.Any(t =>
            t.Kind is SearchSyntax.TermKind.PathLiteral or SearchSyntax.TermKind.PathGlob));
        // For groups [foo*bar] and [ext:pdf], the fragments are "foo", "bar" and ".pdf", so the
        // anchor is ".pdf". On equal lengths the earlier fragment wins, because OrderByDescending
        // is stable.
        Anchor = groups.Where(g => g.Length == 1 && !g[0].Negated).Select(g => g[0])
            .SelectMany(t => t.Kind switch {
                SearchSyntax.TermKind.Literal => new[] { t.Text },
                SearchSyntax.TermKind.Glob => t.Text.Split(['*', '?'],
                    StringSplitOptions.RemoveEmptyEntries),
                SearchSyntax.TermKind.Extensions when t.Suffixes.Length == 1
                    => new[] { "." + t.Text[4..].TrimStart('.') },
                _ => Array.Empty<string>()
            }).OrderByDescending(w => w.Length)
            .Select(Encoding.UTF8.GetBytes).FirstOrDefault() ?? [];
    }

    /// <summary>Matches a full path: path terms against the lowered path,
    /// all other terms against its last component.</summary>
    internal bool MatchesPath(string fullPath) {
        if (Empty) return false;
        // Only backslash separates components: "C:\Docs\Report.PDF\" gives the name "report.pdf",
        // while path terms see the whole lowered string.
        string lowered = fullPath.ToLowerInvariant();
        string name = lowered.TrimEnd('\\');
        name = name[(name.LastIndexOf('\\') + 1)..];
        byte[] utf8 = Encoding.UTF8.GetBytes(name);
        foreach (var group in groups) {
            bool any = false;
            foreach (var term in group) {
                // Path literals are ordinal substrings of the whole lowered path, path globs must
                // match the whole path, and every other kind is tested against the name bytes.
                bool matched = term.Kind switch {
                    SearchSyntax.TermKind.PathLiteral => lowered.Contains(term.Text, StringComparison.Ordinal),
                    SearchSyntax.TermKind.PathGlob => Glob(lowered.AsSpan(), term.Text.AsSpan()),
                    _ => MatchesName(term, utf8)
                };
                if (term.Negated != matched) { any = true; break; }
            }
            if (!any) return false;
        }
        return true;
    }

    /// <summary>
    /// Suffix is checked before Prefix. A byte glob is used only when both the term and the name
    /// are ASCII; otherwise the name is decoded so that '?' consumes one character rather than one
    /// byte.
    /// </summary>
    static bool MatchesName(Term term, ReadOnlySpan<byte> lowerName) => term.Kind switch {
        SearchSyntax.TermKind.Literal => lowerName.IndexOf(term.Bytes) >= 0,
        SearchSyntax.TermKind.Extensions => AnySuffix(term.Suffixes, lowerName),
        SearchSyntax.TermKind.Glob => term.All
            || (term.Suffix is not null ? lowerName.EndsWith(term.Suffix)
            : term.Prefix is not null ? lowerName.StartsWith(term.Prefix)
            : term.Ascii && Ascii.IsValid(lowerName) ? Glob(lowerName, term.Bytes)
            : Glob(Encoding.UTF8.GetString(lowerName).AsSpan(), term.Text.AsSpan())),
        // Path-only kinds are left to MatchesPath.
        _ => true
    };
    static bool AnySuffix(byte[][] suffixes, ReadOnlySpan<byte> name) {
        foreach (var suffix in suffixes)
            if (name.EndsWith(suffix)) return true;
        return false;
    }

    /// <summary>Greedy backtracking glob; stars consume any run, question
    /// marks consume one element.</summary>
    static bool Glob(ReadOnlySpan<char> name, ReadOnlySpan<char> pattern) {
        // On a mismatch, the last star absorbs one more element and matching resumes after it. For
        // "abcd" against "a*d": 'a' matches, the star is recorded at name position 1, 'b' and 'c'
        // fail against 'd' and are absorbed, then 'd' matches and the pattern is used up.
        int n = 0, p = 0, star = -1, mark = 0;
        while (n < name.Length) {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == name[n]))
            { n++; p++; continue; }
            if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = n; }
            else if (star >= 0) { p = star + 1; n = ++mark; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        // Trailing stars match empty runs, so "ab*" matches "ab".
        return p == pattern.Length;
    }

    /// <summary>
    /// Byte twin of the char glob above; '?' consumes a single byte, which is why it is used only
    /// for ASCII input.
    /// </summary>
    static bool Glob(ReadOnlySpan<byte> name, ReadOnlySpan<byte> pattern) {
        int n = 0, p = 0, star = -1, mark = 0;
        while (n < name.Length) {
            if (p < pattern.Length && (pattern[p] == '?' || pattern[p] == name[n]))
            { n++; p++; continue; }
            if (p < pattern.Length && pattern[p] == '*') { star = p++; mark = n; }
            else if (star >= 0) { p = star + 1; n = ++mark; }
            else return false;
        }
        while (p < pattern.Length && pattern[p] == '*') p++;
        return p == pattern.Length;
    }
}
