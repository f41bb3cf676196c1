/*
 * Holds a user's file search settings as an immutable record, validates them, and turns them into
 * a SearchRequest. Normalize checks enum values and custom date ranges, trims and caps the query,
 * and canonicalises the folder. Resolve normalizes first, then lets folder, kind and date terms
 * parsed from the query text take precedence over the record's own settings. TextOverrides reports
 * which settings the text would shadow.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace BrariVo;

/// <summary>A complete, editable file/folder search specification.</summary>
public sealed record SearchDefinition(
    string Query = "", string? Folder = null, bool Recursive = true,
    SearchKind Kind = SearchKind.Both, SearchDateMode Dates = SearchDateMode.Any,
    DateOnly? FromDate = null, DateOnly? ThroughDate = null,
    SearchSort Sort = SearchSort.Modified, bool Descending = true)
{
    /// <summary>The longest folder spelling a search accepts.</summary>
    public const int FolderLengthLimit = 1024;

    /// <summary>
    /// Recursive, Sort and the custom dates alone don't make a search active; only a query, folder,
    /// kind filter or date mode does.
    /// </summary>
    [JsonIgnore] public bool IsActive => !string.IsNullOrWhiteSpace(Query) || Folder is not null || Kind != SearchKind.Both || Dates != SearchDateMode.Any;
    /// <summary>
    /// True when the resolved date window depends on the clock: a rolling mode, or date terms in
    /// the query text.
    /// </summary>
    [JsonIgnore] public bool IsRelativeDate => Dates is SearchDateMode.Past24Hours or SearchDateMode.Past7Days or SearchDateMode.Past30Days || SearchSyntax.HasDates(Query);

    /// <summary>Validates UI-controlled values and bounds the query that can become a saved search.</summary>
    public SearchDefinition Normalize()
    {
        if (!Enum.IsDefined(Kind) || !Enum.IsDefined(Dates) || !Enum.IsDefined(Sort))
            throw new InvalidOperationException("The search contains an unsupported filter or sort.");
        // A custom range needs at least one end, and when both are given the start may not follow
        // the end.
        if (Dates == SearchDateMode.Custom && (FromDate is null && ThroughDate is null || (FromDate is not null && ThroughDate is not null && FromDate > ThroughDate)))
            throw new InvalidOperationException("Choose a valid modified-date range.");
        // Resolve adds a day to the through date, which would overflow on the last representable
        // day.
        if (Dates == SearchDateMode.Custom && ThroughDate == DateOnly.MaxValue)
            throw new InvalidOperationException("The through date is outside the supported range.");
        string query = (Query ?? "").Trim();
        // The query is cut to its first 256 characters after trimming, before it is parsed.
        query = query[..Math.Min(query.Length, 256)];
        SearchSyntax.Parsed parsed = SearchSyntax.Parse(query);
        // Validates a folder term in the text now, so a bad path fails here; the result is
        // discarded.
        if (parsed.Folder is not null) NormalizeFolder(parsed.Folder);
        // Recursive is forced true when no folder is set, and explicit dates are dropped unless
        // the mode is Custom.
        SearchDefinition normalized = this with
        {
            Query = query,
            Folder = NormalizeFolder(Folder),
            Recursive = Folder is null || Recursive,
            FromDate = Dates == SearchDateMode.Custom ? FromDate : null,
            ThroughDate = Dates == SearchDateMode.Custom ? ThroughDate : null,
        };
        return normalized;
    }

    /// <summary>Validates an operator path and produces the walked folder in its engine spelling.</summary>
    internal static string NormalizeFolder(string? folder)
    {
        // Null means no folder restriction and passes through unchanged.
        if (folder is null) return folder!;
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException("Choose the folder to search.");
        // Rejects relative and device-prefixed paths, wildcard and reserved characters, and any
        // colon from index 2 on, so "C:\a:b" fails.
        if (folder.Length > FolderLengthLimit || !Path.IsPathFullyQualified(folder)
            || folder.StartsWith("\\\\?\\", StringComparison.Ordinal) || folder.StartsWith("\\\\.\\", StringComparison.Ordinal)
            || folder.IndexOfAny(['*', '?', '\0', '"', '<', '>', '|']) >= 0 || folder.AsSpan(2).Contains(':'))
            throw new InvalidOperationException("Choose an absolute folder path of at most 1,024 characters.");
        // Path errors are rewrapped so callers catch only InvalidOperationException.
        try { return Paths.Normalize(folder); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new InvalidOperationException("The search folder is not a valid absolute path.", ex); }
    }

    /// <summary>Resolves relative dates once, using an injected clock for deterministic tests.</summary>
    public SearchRequest Resolve(DateTimeOffset now, TimeZoneInfo? timeZone = null)
    {
        SearchDefinition definition = Normalize();
        TimeZoneInfo zone = timeZone ?? TimeZoneInfo.Local;
        SearchSyntax.Parsed parsed = SearchSyntax.Parse(definition.Query);
        DateTime? from = null, until = null;
        // Date terms in the query text replace the Dates mode entirely.
        if (parsed.Dates is not null)
        {
            (from, until) = SearchSyntax.ResolveDates(parsed.Dates, now, zone);
        }
        else if (definition.Dates is SearchDateMode.Past24Hours or SearchDateMode.Past7Days or SearchDateMode.Past30Days)
        {
            until = now.UtcDateTime;
            // Rolling windows end at now in UTC; Past7Days resolved at 12:00 UTC starts seven days
            // earlier at 12:00 UTC.
            int days = definition.Dates == SearchDateMode.Past24Hours ? 1 : definition.Dates == SearchDateMode.Past7Days ? 7 : 30;
            from = until.Value.AddDays(-days);
        }
        else if (definition.Dates == SearchDateMode.Custom)
        {
            if (definition.FromDate is { } fromDate) from = MidnightUtc(fromDate, zone);
            // The through date is inclusive, so the upper bound is the next day's local midnight:
            // 3 to 5 March ends at midnight starting 6 March in the zone.
            if (definition.ThroughDate is { } throughDate) until = MidnightUtc(throughDate.AddDays(1), zone);
        }
        string text = parsed.NameText;
        // A search with filters but no name words sends "*" in place of empty text.
        bool structured = definition.IsActive || parsed.HasModifiers;
        // A folder term in the text replaces the record's folder and forces a recursive walk.
        string? folder = parsed.Folder is null ? definition.Folder : SearchDefinition.NormalizeFolder(parsed.Folder);
        return new SearchRequest(text.Length == 0 && structured ? "*" : text, definition.Sort, definition.Descending, 0, 300)
        {
            Folder = folder,
            Recursive = parsed.Folder is not null || definition.Recursive,
            Kind = parsed.Kind ?? definition.Kind,
            ModifiedFromUtc = from,
            ModifiedUntilUtc = until,
        }.Normalize();
    }

    /// <summary>The filters the query text overrides, so the window can grey out the control it shadows.</summary>
    [JsonIgnore] public (bool Folder, bool Kind, bool Date) TextOverrides
    {
        get
        {
            try
            {
                // Parse failures yield all false, so a half-typed query greys out nothing.
                SearchSyntax.Parsed parsed = SearchSyntax.Parse(Query);
                return (parsed.Folder is not null, parsed.Kind is not null, parsed.Dates is not null);
            }
            catch (InvalidOperationException) { return default; }
        }
    }

    internal static DateTime MidnightUtc(DateOnly day, TimeZoneInfo zone)
    {
        DateTime wall = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
        // A midnight skipped by a daylight-saving jump moves forward a minute at a time to the
        // first valid local time, stopping after 1,440 steps.
        for (int step = 0; zone.IsInvalidTime(wall) && step < 1_440; step++) wall = wall.AddMinutes(1);
        // For an ambiguous time the larger offset gives the earlier UTC instant, the first
        // occurrence.
        return zone.IsAmbiguousTime(wall)
            ? new DateTimeOffset(wall, zone.GetAmbiguousTimeOffsets(wall).Max()).UtcDateTime
            : TimeZoneInfo.ConvertTimeToUtc(wall, zone);
    }
}
