namespace BrariVo;

/// <summary>
/// Search everywhere: the index service answers for the drives it keeps live, and the saved scans for
/// the folders it doesn't cover. Rows from both are put in one order before the page is cut, so a page
/// is the same whichever source its rows came from. A service that can't be trusted with the request
/// leaves the saved scans to answer alone; a failed or busy one is an error, never an empty answer.
/// </summary>
public static class EverywhereSearch
{
    /// <summary>Plain text as typed, ranked by how well the names match it.</summary>
    public static NameResults Find(NameIndex names, string query, CancellationToken cancellation, string clientId)
        => Find(names, new SearchRequest(query, SearchSort.Relevance, false) { ClientId = clientId }, cancellation);

    public static NameResults Find(NameIndex names, SearchRequest request, CancellationToken cancellation = default)
    {
        // With no service running there is nothing to ask: the saved scans answer alone.
        if (IndexClient.State(out _) != IndexServiceState.Running)
            return Saved(names, request.Normalize(), "The background index is not running", "saved", cancellation);
        return Find(names, request, asked => IndexClient.Search(asked, cancellation), cancellation);
    }

    /// <summary>The search with <paramref name="service"/> answering for the index service.</summary>
    public static NameResults Find(NameIndex names, SearchRequest request, Func<SearchRequest, IndexReply?> service, CancellationToken cancellation = default)
    {
        request = request.Normalize();
        var reply = Answered(service(request));
        cancellation.ThrowIfCancellationRequested();
        // Drives the service doesn't cover are no failure: the saved scans answer for them.
        if (reply.Outcome == SearchOutcome.Unavailable && reply.ErrorCode == "coverage-unavailable")
            return Saved(names, request, reply.State, "saved", cancellation);
        // A service without filtered search would ignore the filters, and one without sorted paging
        // can't put its rows in one order with the saved ones.
        if (reply.Features?.Contains(request.HasFilters ? IndexSearch.FilterFeature : IndexSearch.Feature) != true)
            return Saved(names, request, "The background index is too old for this search", "legacy", cancellation);
        // A folder the user may not list is not searched from older saved rows instead.
        if (!reply.ScopeAvailable)
            return NameResults.Empty(request.Query, reply.State) with
            {
                Live = true, ScopeAvailable = false, Offset = request.Offset, DateMetadataState = reply.DateMetadataState ?? "legacy"
            };
        // Filters the service can't apply leave its drives out; the saved rows keep the filters.
        if (!reply.FiltersAvailable)
        {
            var filtered = names.Find(request, cancellation);
            return filtered with
            {
                State = reply.State + "; only saved scans could apply the filters · " + filtered.State,
                FiltersAvailable = false, DateMetadataState = reply.DateMetadataState ?? "legacy"
            };
        }

        // Saved scans of folders on a live drive are left out: the service answers for those.
        var live = reply.Drives.Where(d => d.State.StartsWith("live", StringComparison.Ordinal)).Select(d => d.Root).ToArray();
        var end = request.Offset + request.Limit;
        var saved = names.Find(request with { Offset = 0, Limit = Math.Min(end, SearchRequest.PageLimit) }, cancellation, true, live);
        var indexing = reply.Drives.Any(d => d.State.StartsWith("indexing", StringComparison.Ordinal));
        var roots = reply.Drives.Length + saved.Roots;
        var entries = reply.Drives.Sum(d => (long)d.Files) + saved.Entries;
        if (saved.Total == 0)
            return new(request.Query, Hits(reply), reply.Total, reply.Capped, roots, entries, reply.State, true, reply.Offset, reply.More,
                reply.SortAvailable, reply.DateMetadataState ?? "legacy", reply.QueryToken, reply.IndexRevision, reply.RevisionExpired,
                reply.Timings, reply.Cursor ?? "", reply.FiltersAvailable, reply.ScopeAvailable, indexing);

        // Both sources up to the end of the page, in one order, and then the page.
        var rows = new List<NameHit>(saved.Hits);
        for (var at = saved.Hits.Length; saved.HasMore && saved.Hits.Length > 0 && at < end; at += saved.Hits.Length)
        {
            saved = names.Find(request with { Offset = at, Limit = Math.Min(end - at, SearchRequest.PageLimit) }, cancellation, true, live);
            rows.AddRange(saved.Hits);
        }
        var last = reply;
        if (request.Offset == 0) rows.AddRange(Hits(reply));
        else
            for (var at = 0; at < end; )
            {
                // Each page continues the one before it, so the service can carry on where it stopped.
                last = Answered(service(request with
                {
                    Offset = at, Limit = Math.Min(end - at, SearchRequest.PageLimit),
                    QueryToken = last.QueryToken, IndexRevision = last.IndexRevision, PageCursor = at > 0 ? last.Cursor ?? "" : ""
                }));
                cancellation.ThrowIfCancellationRequested();
                rows.AddRange(Hits(last));
                if (!last.More || last.Hits.Length == 0 || last.Offset != at) break;
                at += last.Hits.Length;
            }
        var page = rows.OrderBy(h => h, Comparer<NameHit>.Create((a, b) => SearchPageBuilder.Compare(a, b, request)))
            .Skip(request.Offset).Take(request.Limit).ToArray();
        var total = Math.Min((long)last.Total + saved.Total, SearchRequest.ResultLimit);
        // The page cursor is the service's alone, so a merged page hands on none.
        return new(request.Query, page, (int)total, last.Capped || saved.TotalCapped || total >= SearchRequest.ResultLimit, roots, entries,
            $"{last.State}; saved scans for the folders it doesn't cover · {saved.State}", true, request.Offset,
            request.Offset + page.Length < total, last.SortAvailable && saved.SortAvailable, last.DateMetadataState ?? "legacy",
            last.QueryToken, last.IndexRevision, false, last.Timings, "", true, true, indexing);
    }

    /// <summary>
    /// The service's identity, its index revision and the saved scans' revision: while it stays the
    /// same, a search would answer the same.
    /// </summary>
    public static string Revision(NameIndex names, CancellationToken cancellation = default)
    {
        var identity = ServiceIdentity();
        cancellation.ThrowIfCancellationRequested();
        var index = IndexClient.State(out _) == IndexServiceState.Running ? IndexClient.SearchRevision()?.IndexRevision ?? "" : "";
        return RevisionFrom(identity, index, SavedRevision(names));
    }

    /// <summary>A revision built from a search answer's index revision, without asking the service again.</summary>
    public static string RevisionFrom(string identity, string indexRevision, string savedRevision)
        => identity + "|" + indexRevision + "|" + savedRevision;

    /// <summary>The saved scans' revision; a scan saved since the last look is read in the background.</summary>
    public static string SavedRevision(NameIndex names)
    {
        names.EnsureLoaded();
        return names.Revision;
    }

    /// <summary>The service's state and process, which change when it stops, starts or is replaced.</summary>
    public static string ServiceIdentity() => $"{IndexClient.State(out var process)}:{process}";

    /// <summary>The saved scans alone, saying why.</summary>
    static NameResults Saved(NameIndex names, SearchRequest request, string reason, string dates, CancellationToken cancellation)
    {
        var saved = names.Find(request, cancellation);
        return saved with { State = reason + "; saved scans only · " + saved.State, DateMetadataState = dates };
    }

    /// <summary>
    /// The reply when the service answered the search; otherwise the failure it gave. No reply at all
    /// is a timeout, and a busy or timed-out search may be asked again.
    /// </summary>
    static IndexReply Answered(IndexReply? reply)
    {
        if (reply is null)
            throw new SearchRequestException("The background index did not answer in time.", SearchOutcome.TimedOut, true);
        var outcome = reply.Outcome ?? (reply.Retryable ? SearchOutcome.Busy : SearchOutcome.Success);
        // An unavailable scope, filter or coverage is answered for by the caller.
        if (outcome == SearchOutcome.Success || outcome == SearchOutcome.Unavailable
            && (!reply.ScopeAvailable || !reply.FiltersAvailable || reply.ErrorCode == "coverage-unavailable"))
            return reply;
        throw new SearchRequestException(reply.State, outcome, reply.Retryable || outcome is SearchOutcome.Busy or SearchOutcome.TimedOut);
    }

    /// <summary>The service's rows as hits: live, of the drive they are on, with no size known.</summary>
    static NameHit[] Hits(IndexReply reply) => [.. reply.Hits.Select(hit =>
    {
        var drive = reply.Drives.FirstOrDefault(d => Paths.Under(hit.Path, d.Root));
        return new NameHit(hit.Path, Paths.Name(hit.Path), hit.Directory, hit.Bytes,
            hit.ModifiedTicks > 0 ? new DateTime(hit.ModifiedTicks, DateTimeKind.Utc) : null,
            drive?.Root ?? "", drive?.BuiltUtc ?? DateTime.UtcNow, true, false);
    })];
}
