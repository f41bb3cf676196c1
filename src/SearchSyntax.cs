namespace BrariVo;

//The search language. Words are separated by spaces and every one must match; | gives alternatives for
//one word (fbx|obj) and a leading ! leaves a word out. Quotes keep spaces in a word. * is any run of
//characters and ? one character. A word with \ is matched against the whole path rather than the name.
//file:, folder: and dm: narrow the search, and a leading absolute path scopes it to that folder.
public static class SearchSyntax
{
    //Size bounds for one search: at most 16 words, and 32 alternatives in all.
    public const int GroupLimit = 16, TermLimit = 32;

    //One parsed search: groups of alternatives separated by spaces, all of which must match, plus the
    //folder, file/folder and date modifiers. Throws InvalidOperationException with a reason the caller
    //shows as-is.
    public static Parsed Parse(string text)
    {
        var result = new Parsed();
        var tokens = Tokenize(text ?? "");

        //Fold the tokens into sentences of alternatives. A token that begins with | joins the alternatives
        //of the word before it, and one that ends with | takes the next token in; a | inside a token splits
        //it into alternatives, while a quoted | stays a character.
        var sentences = new List<List<(string Text, bool Negated)>>();
        bool joinToken = false;   //the next token attaches to the previous sentence's alternatives
        foreach (var (token, quoted) in tokens)
        {
            if (quoted)
            {
                // The true stored here marks the token as quoted, which is what ParseTerm later
                // receives. A quoted token therefore keeps a leading ! and an ext: prefix as plain
                // text, and a | inside it stays a character.
                if (joinToken && sentences.Count > 0) { sentences[^1].Add((token, true)); }
                else { sentences.Add([(token, true)]); }
                joinToken = false;
                continue;
            }
            var parts = token.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(p => (p, false)).ToList();
            // A bare "|" token keeps no parts but makes the next token join the previous sentence.
            // So "fbx | obj" folds into the single group fbx|obj, the same as "fbx|obj".
            if (parts.Count == 0) { joinToken = sentences.Count > 0; continue; }   //"|" or "|||" joins nothing
            // A token that starts with | ("fbx |obj") also joins the previous sentence. When there
            // is no previous sentence, it starts a new one.
            if ((joinToken || token.StartsWith('|')) && sentences.Count > 0) { sentences[^1].AddRange(parts); }
            else { sentences.Add(parts); }
            // The flag is set from this token only, so "fbx| obj" joins obj to fbx. The quoted
            // branch above always clears the flag.
            joinToken = token.EndsWith('|');
        }

        int terms = 0;
        void AddGroup(Term[] group)
        {
            // The count grows before either check, but an exception ends the parse, so a term
            // count over the limit is never kept.
            terms += group.Length;
            // The check runs before the add, so exactly 16 groups are accepted and the 17th
            // throws.
            if (result.Groups.Count >= GroupLimit) { throw new InvalidOperationException($"Use at most {GroupLimit} search words."); }
            if (terms > TermLimit) { throw new InvalidOperationException($"Use at most {TermLimit} alternatives in one search."); }
            result.Groups.Add(group);
        }
        for (int i = 0; i < sentences.Count; i++)
        {
            var functional = sentences[i];
            // Only a sentence made of one token can be a modifier. Only the first sentence (i ==
            // 0) may be read as a folder scope, so a path later in the text is an ordinary path
            // word.
            if (functional is [(string t0, bool q0)] && Modifier(result, t0, q0, i == 0, out string extra))
            {
                // The word after a prefix, such as *.png in file:*.png or in C:\WORK\*.png,
                // becomes a normal group. It counts towards both limits.
                if (extra.Length > 0) { AddGroup([ParseTerm(extra, false)]); }
                continue;
            }
            var group = new List<Term>();
            foreach (var (word, quoted) in functional)
            {
                // A modifier inside a group of alternatives, or after !, throws rather than being
                // matched as a name. A quoted modifier word is exempt and is searched as text.
                if (!quoted && IsModifier(word.TrimStart('!'))) { throw new InvalidOperationException($"{ModifierName(word.TrimStart('!'))} cannot be combined with | or !."); }
                group.Add(ParseTerm(word, quoted));
            }
            AddGroup([.. group]);
        }
        return result;
    }

    //The text a saved search is known by: its words in canonical form, or the space-normalized text when
    //the query has modifiers or doesn't parse.
    internal static string CanonicalNames(string query)
    {
        try
        {
            var parsed = Parse(query);
            // NameText carries only the groups, so a query with a folder, file:/folder: or dm:
            // keeps its own spacing-normalized text. This stops the modifiers from being lost.
            return parsed.HasModifiers ? NormalizeSpaces(query) : parsed.NameText;
        }
        catch (InvalidOperationException)
        {
            return NormalizeSpaces(query);
        }
    }

    //The words separated by single spaces.
    private static string NormalizeSpaces(string text) => string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    //The text with a leading quoted folder unquoted, when its closing quote is followed by \ or /; text that
    //doesn't start with a quote is returned as is, and null when the quote doesn't close that way.
    private static string? UnquotedPath(string text)
    {
        if (!text.StartsWith('"')) { return text; }
        int close = text.IndexOf('"', 1);
        // close > 1 rejects an empty "" pair. The character after the closing quote must be \ or
        // /. For example, "C:\My Docs"\*.png becomes C:\My Docs\*.png, and "C:\My Docs" on its own
        // returns null.
        return close > 1 && close + 1 < text.Length && (text[close + 1] == '\\' || text[close + 1] == '/') ? text[1..close] + text[(close + 1)..] : null;
    }

    //An absolute path with spaces in it, possibly with its folder already quoted.
    internal static bool CanQuoteFolderCommand(string text) => UnquotedPath(text) is { } path && path.Contains(' ') && LooksAbsolute(path);

    //The text with its spaced folder quoted for the query box: the whole text when it is an existing folder,
    //or a wildcard name inside an existing spaced folder; otherwise the leading folder SplitCommand finds,
    //quoted, followed by the rest. Null when there is no spaced folder to quote.
    internal static string? QuoteFolderCommand(string text, Func<string, bool> isFolder)
    {
        text = text.Trim();
        if (!CanQuoteFolderCommand(text)) { return null; }
        text = UnquotedPath(text)!;
        // The whole text is an existing folder with no wildcard or separator characters, so it is
        // quoted as one piece.
        if (text.IndexOfAny(['*', '?', '|', '"']) < 0 && isFolder(text)) { return Quote(text); }
        int escape = text.LastIndexOfAny(['\\', '/']);
        // The last segment is a wildcard name without spaces, and the part before it is an
        // existing spaced folder. For example, C:\My Docs\*.png is quoted whole.
        if (escape > 0
            && text[(escape + 1)..] is var sub && sub.IndexOfAny(['*', '?']) >= 0 && sub.IndexOfAny([' ', '|', '"']) < 0
            && text[..escape] is var folder && folder.Contains(' ')
            && folder.IndexOfAny(['*', '?', '|', '"']) < 0 && isFolder(folder)) { return Quote(text); }
        var (path, _) = SplitCommand(text, isFolder);
        // SplitCommand returns a prefix of this already-trimmed text, so slicing by its length
        // yields the rest.
        return path?.Contains(' ') == true ? Quote(path) + " " + text[path.Length..].TrimStart() : null;
    }

    //A command's leading folder: a quoted absolute folder, or the longest absolute prefix, shortened one
    //space at a time, that is an existing folder. Rest is the text after it. Null folder when none is found.
    public static (string? Folder, string Remainder) SplitCommand(string text, Func<string, bool> isFolder)
    {
        text = text.Trim();
        if (text.StartsWith('"'))
        {
            int close = text.IndexOf('"', 1);
            return close > 1 && LooksAbsolute(text[1..close]) && isFolder(text[1..close])
                ? (text[1..close], text[(close + 1)..].Trim()) : (null, text);
        }
        if (!LooksAbsolute(text)) { return (null, text); }
        // Candidates are tried from the last space backwards, so the longest existing folder wins.
        // For C:\My Docs\a b, C:\My Docs\a is tried before C:\My. The whole text is never tested
        // here.
        for (int split = text.LastIndexOf(' '); split > 0; split = text.LastIndexOf(' ', split - 1))
        {
            string candidate = text[..split].TrimEnd();
            if (candidate.IndexOfAny(['*', '?', '|', '"']) < 0 && isFolder(candidate)) { return (candidate, text[(split + 1)..].Trim()); }
        }
        return (null, text);
    }

    //An absolute Windows path: drive-rooted C:\… or C:/… (bare C: included) or a UNC path \\server\share…
    //- device namespaces (\\?\, \\.\) are never folder scopes.
    internal static bool LooksAbsolute(string text) =>
        text.Length >= 2 && char.IsAsciiLetter(text[0]) && text[1] == ':' && (text.Length == 2 || text[2] == '\\' || text[2] == '/') ||
        text.StartsWith(@"\\", StringComparison.Ordinal) && !text.StartsWith(@"\\?\", StringComparison.Ordinal) &&
            !text.StartsWith(@"\\.\", StringComparison.Ordinal) && text.IndexOf('\\', 2) > 2;

    private static string Quote(string text) => text.Contains(' ') ? "\"" + text + "\"" : text;

    //Words split on white space where they aren't inside double quotes.
    private static List<(string, bool)> Tokenize(string text)
    {
        List<(string, bool)> tokens = [];
        var current = new System.Text.StringBuilder();
        bool wasQuoted = false, inQuotes = false;
        foreach (char c in text)
        {
            // Quotes toggle the mode and are dropped. A missing closing quote keeps the rest of
            // the text in one token.
            if (c == '"') { inQuotes = !inQuotes; wasQuoted = true; continue; }
            if (!inQuotes && char.IsWhiteSpace(c))
            {
                // A quoted token is emitted even when it is empty, then removed by the filter
                // below. So "" adds no word.
                if (current.Length > 0 | wasQuoted) { tokens.Add((current.ToString(), wasQuoted)); }
                current.Clear(); wasQuoted = false;
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0 | wasQuoted) { tokens.Add((current.ToString(), wasQuoted)); }
        return tokens.Where(t => t.Item1.Length > 0).ToList();
    }

    //Prefixes that change the mode instead of the words.
    private static readonly string[] kindFiles = ["file:", "files:"], kindFolders = ["folder:", "folders:"];

    //Date modified is dm:, with the long spelling accepted too.
    private static readonly string[] dateWords = ["dm:", "datemodified:"];

    //Words handled as modifiers, which therefore can't take part in | or !.
    private static bool IsModifier(string text) => Prefix(text, kindFiles) is not null || Prefix(text, kindFolders) is not null ||
                                                  Prefix(text, dateWords) is not null || text.StartsWith("size:", StringComparison.OrdinalIgnoreCase);

    private static string ModifierName(string text) => text[..(text.IndexOf(':') + 1)].ToLowerInvariant();

    private static string? Prefix(string text, string[] words) => words.FirstOrDefault(w => text.StartsWith(w, StringComparison.OrdinalIgnoreCase));

    private static bool Modifier(Parsed parsed, string text, bool quoted, bool first, out string extra)
    {
        extra = "";
        if (first && LooksAbsolute(text))
        {
            // A path with / is stored with \. C:/work becomes C:\work.
            string folder = text.Replace('/', '\\');
            if (folder.Length == 2) { folder += "\\"; }   //a bare drive means its root
            int wildcard = folder.IndexOfAny(['*', '?']);
            if (wildcard < 0) { parsed.Folder = folder; return true; }
            int slash = folder.LastIndexOf('\\');
            // The wildcard must be in the last segment. C:\WORK\*.png scopes to C:\WORK with *.png
            // as a word, and C:\*.png keeps the root C:\. A wildcard earlier in the path returns
            // false, so the token is parsed as a path glob.
            if (wildcard > slash && slash >= 2) { parsed.Folder = folder[..(slash == 2 ? 3 : slash)]; extra = folder[(slash + 1)..]; return true; }
            return false;
        }
        if (quoted) { return false; }
        if (Prefix(text, kindFiles) is { } filePrefix) { SetKind(parsed, SearchKind.Files, text); extra = text[filePrefix.Length..]; return true; }
        if (Prefix(text, kindFolders) is { } folderPrefix) { SetKind(parsed, SearchKind.Folders, text); extra = text[folderPrefix.Length..]; return true; }
        if (Prefix(text, dateWords) is { } datePrefix)
        {
            if (parsed.Dates is not null) { throw new InvalidOperationException("Use one dm: date in a search."); }
            string value = text[datePrefix.Length..];
            if (value.Length == 0) { throw new InvalidOperationException("dm: needs a date, for example dm:today, dm:7d or dm:2026-11."); }
            // This only checks the syntax against UTC. The stored lowercased text is resolved
            // again later by the caller.
            _ = ResolveDates(value, DateTimeOffset.UtcNow, TimeZoneInfo.Utc);   //validate the date now
            parsed.Dates = value.ToLowerInvariant();
            return true;
        }
        if (text.StartsWith("size:", StringComparison.OrdinalIgnoreCase)) { throw new InvalidOperationException("size: is not available: the index keeps names and dates only."); }
        return false;
    }

    private static void SetKind(Parsed parsed, SearchKind kind, string text)
    {
        if (parsed.Kind is not null && parsed.Kind != kind) { throw new InvalidOperationException("Use file: or folder:, not both."); }
        parsed.Kind = kind;
    }

    //One search word as a term: a leading ! excludes it unless quoted, it is lowercased with / read as \,
    //ext: takes a list of plain extensions (a leading dot is dropped), * and ? make it a wildcard, and a \
    //makes it a path word.
    private static Term ParseTerm(string text, bool quoted)
    {
        // A lone "!" has Length 1, so it stays a literal word rather than an empty exclusion.
        bool negated = !quoted && text.Length > 1 && text[0] == '!';
        if (negated) { text = text[1..]; }
        // Lowercasing happens before the ext: check, so EXT:FBX is accepted.
        string term = text.ToLowerInvariant().Replace('/', '\\');
        if (!quoted && term.StartsWith("ext:", StringComparison.Ordinal))
        {
            var exts = term[4..].Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                .Select(e => e.TrimStart('.')).Where(e => e.Length > 0).Distinct().ToArray();
            if (exts.Length == 0) { throw new InvalidOperationException("ext: needs an extension, for example ext:fbx;obj."); }
            // A dot in the middle is rejected, so ext:tar.gz throws. The leading dot was already
            // trimmed.
            if (exts.Any(e => e.IndexOfAny(['*', '?', '\\', '.']) >= 0)) { throw new InvalidOperationException("ext: takes plain extensions, for example ext:fbx;obj."); }
            if (exts.Length > GroupLimit) { throw new InvalidOperationException("ext: takes at most 16 extensions."); }
            return new Term(TermKind.Extensions, negated, term, exts);
        }
        if (term == "*.*") { term = "*"; }    //*.* means any name
        bool wild = term.IndexOfAny(['*', '?']) >= 0, path = term.Contains('\\');
        if (term.Length == 0) { throw new InvalidOperationException("Remove the empty search word."); }
        return new Term(path ? (wild ? TermKind.PathGlob : TermKind.PathLiteral) : (wild ? TermKind.Glob : TermKind.Literal), negated, term, []);
    }

    public static bool HasDates(string? text)
    {
        // The substring test skips the full parse for text that cannot hold a date.
        if (text is null || !text.Contains("dm:", StringComparison.OrdinalIgnoreCase) && !text.Contains("datemodified:", StringComparison.OrdinalIgnoreCase)) { return false; }
        try
        {
            return Parse(text) is { Dates: not null };
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    //A dm: value as a UTC range, half-open [since, until), either end possibly open. Dates start at local
    //midnight in the zone; today and yesterday are whole local days; week, month and year are rolling
    //windows of seven, thirty and 365 days back from now; 24h, 7d and 2w count back hours, days or weeks.
    public static (DateTime? Since, DateTime? Until) ResolveDates(string value, DateTimeOffset now, TimeZoneInfo zone)
    {
        DateTime Start(string text) => SearchDefinition.MidnightUtc(DayRange(text).First, zone);
        DateTime End(string text) => SearchDefinition.MidnightUtc(DayRange(text).Next, zone);
        string text = value.Trim().ToLowerInvariant();
        var utc = now.UtcDateTime;
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, zone));
        switch (text)
        {
            case "today": return (SearchDefinition.MidnightUtc(today, zone), SearchDefinition.MidnightUtc(today.AddDays(1), zone));
            case "yesterday": return (SearchDefinition.MidnightUtc(today.AddDays(-1), zone), SearchDefinition.MidnightUtc(today, zone));
            case "week": return (utc.AddDays(-7), utc);
            case "month": return (utc.AddDays(-30), utc);
            case "year": return (utc.AddDays(-365), utc);
        }
        // NumberStyles.None rejects signs, spaces and separators. Counts run from 1 to 9999, so
        // dm:0d and dm:10000h fall through to the date formats and throw.
        if (text.Length >= 2 && int.TryParse(text[..^1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int count) && count is > 0 and <= 9999 && text[^1] is 'd' or 'h' or 'w')
        {
            return (utc - (text[^1] == 'h' ? TimeSpan.FromHours(count) : TimeSpan.FromDays(count * (text[^1] == 'w' ? 7 : 1))), utc);
        }
        if (text.StartsWith(">=", StringComparison.Ordinal)) { return (Start(text[2..]), null); }
        if (text.StartsWith("<=", StringComparison.Ordinal)) { return (null, End(text[2..])); }
        // The strict forms exclude the whole period. dm:>2026-11 starts at the beginning of
        // December, and dm:<2026-11 ends at the start of November.
        if (text.StartsWith('>')) { return (End(text[1..]), null); }
        if (text.StartsWith('<')) { return (null, Start(text[1..])); }
        int dots = text.IndexOf("..", StringComparison.Ordinal);
        if (dots >= 0)
        {
            string start = text[..dots], end = text[(dots + 2)..];
            if (start.Length == 0 && end.Length == 0) { throw DateSyntaxError(); }
            DateTime? since = start.Length == 0 ? null : Start(start);
            DateTime? until = end.Length == 0 ? null : End(end);
            // When either end is open, the comparison is false and the open range is returned.
            if (since >= until) { throw new InvalidOperationException("dm: range must start before it ends."); }
            return (since, until);
        }
        return (Start(text), End(text));
    }
    internal static InvalidOperationException DateSyntaxError() => new("Use dm:today, dm:yesterday, dm:7d, dm:week, dm:2026-11 or dm:2026-11-01..2026-11-05.");

    //A date written as yyyy-MM-dd, yyyy-MM or yyyy: its first day and the day after the period ends.
    internal static (DateOnly First, DateOnly Next) DayRange(string text)
    {
        foreach (var format in new[] { "yyyy-MM-dd", "yyyy-MM", "yyyy" })
        {
            if (!DateTime.TryParseExact(text, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)) { continue; }
            int year = parsed.Year;
            // Years outside 1601..9998 are skipped. If no format is left, the syntax error is
            // thrown.
            if (year is < 1601 or >= 9999) { continue; }
            var day = DateOnly.FromDateTime(parsed);
            // The format's length tells the period apart: 10 means a day, 7 a month, 4 a year. For
            // 2026-11, the result is (2026-11-01, 2026-12-01).
            return (day, format.Length == 10 ? day.AddDays(1) : format.Length == 7 ? day.AddMonths(1) : day.AddYears(1));
        }
        throw DateSyntaxError();
    }

    //Examples of the syntax with what each means, for the help shown to the user.
    public static readonly (string Query, string Means)[] Reference =
    [
        ("*.fbx", "names ending in .fbx"),
        ("tex_??.png", "? is one character, * any run"),
        ("fbx export", "both words in the name"),
        ("fbx|obj", "either word"),
        ("!temp", "leave out names with temp"),
        ("\"my file\"", "keep the space"),
        ("ext:fbx;obj;blend", "any of these extensions"),
        (@"work\export", "words with \\ match the whole path"),
        (@"C:\WORK *.png", "only inside that folder"),
        ("file:  folder:", "only files or only folders"),
        ("dm:today  dm:yesterday", "modified that day"),
        ("dm:24h  dm:7d  dm:week", "modified in the past hours/days"),
        ("dm:2026-11  dm:2026-11-01..2026-11-05", "a month, a day or a range"),
    ];

    public sealed class Parsed
    {
        public string? Folder { get; internal set; }
        public SearchKind? Kind { get; internal set; }
        /// <summary>The dm: value, lowercased, or null when the search has no date.</summary>
        public string? Dates { get; internal set; }
        //Groups of terms; every group must match, by any of its terms.
        internal readonly List<Term[]> Groups = new();
        public bool HasModifiers => Folder is not null || Kind is not null || Dates is not null;
        //The words in canonical form: groups separated by single spaces, alternatives by |.
        public string NameText => string.Join(' ', Groups.Select(g => string.Join('|', g.Select(t => t.Format()))));
        //True for searches beyond plain words: more than eight words, alternatives, exclusions, extension
        //lists, path words or words with spaces.
        public bool Advanced => Groups.Count > 8 || Groups.Any(g =>
            g.Length > 1 || g.Any(t => t.Negated || t.Kind is >= TermKind.Extensions and <= TermKind.PathGlob || t.Text.Contains(' ')));
    }

    //How a term is matched.
    internal enum TermKind { Literal, Glob, Extensions, PathLiteral, PathGlob }
    //One search word: plain or with * and ? wildcards, a path word with backslashes, or an ext: list of
    //extensions, optionally excluded with a leading !.
    internal sealed record Term(TermKind Kind, bool Negated, string Text, string[] Extensions)
    {
        /// <summary>
        /// Text with spaces is quoted again, so NameText can be parsed back into the same terms.
        /// </summary>
        public string Format() => (Negated ? "!" : "") + (Kind == TermKind.Extensions ? "ext:" + string.Join(';', Extensions) : Quote(Text));
    }
}
