/*
 * Runs a search over per-volume indexes. The request is normalized, indexes irrelevant to it are
 * dropped, and the folder scope is checked for listability before any index is read. Requests the
 * index cannot fully serve are answered empty or narrowed: date filters need ready date metadata,
 * and an unavailable sort falls back to name order. PreparedSearch.Find is tried first, then
 * OrderedSearch.Find, then streaming, and every answer passes through Finish, which caps totals
 * and paging at 100,000 results.
 */
using System.Diagnostics;
namespace BrariVo;

/// The service's one search implementation: immutable per-volume indexes + filter/sort/paging.
public static class IndexSearch {
	/// <summary>
	/// Operation names that are also advertised as feature strings; IndexClient picks among them
	/// from what the service lists.
	/// </summary>
	public const string Feature = "search2";
	public const string SessionFeature = "search3";
	public const string FilterFeature = "search4";
	public const string ContinuationFeature = "search5";
	public static NameResults Find ( IReadOnlyList<VolumeIndex> indexes, SearchRequest request, Func<string, bool> canList, string dateMetadataState, CancellationToken cancellation = default, Func<string, bool>? canReadItem = null, Action<SearchPreparationProgress>? progress = null ) {
		request = request.Normalize();
		cancellation.ThrowIfCancellationRequested();
		indexes = indexes.Where(index => request.RelevantRoot(index.Root)).ToArray();
		// Walks from the search folder up through its parents until it reaches an index root or
		// runs out of parents, and each level must be listable; an unlistable level answers empty
		// instead of widening the scope.
		if( request.Folder is { } foundFolder && indexes.Count > 0 ) {
			var candidateRoots = indexes.Select(index => index.Root.TrimEnd('\\')).ToHashSet(StringComparer.OrdinalIgnoreCase);
			var current = foundFolder;
			while( true ) {
				cancellation.ThrowIfCancellationRequested();
				if( !canList(current) ) {
					return NameResults.Empty(request.Query, "The search folder is unavailable or cannot be listed; no wider scope was searched.")
						with { Live = true, ScopeAvailable = false, DateMetadataState = dateMetadataState };
				}
				if( candidateRoots.Contains(current.TrimEnd('\\')) ) break;
				var next = Paths.Parent(current);
				if( next.Length == 0 || next == current ) break;
				current = next;
			}
		}
		if( indexes.Count == 0 ) return NameResults.Empty(request.Query, request.Folder is null ? "No indexed drives are available." : "No indexed drive covers the search folder.") with { Live = true, DateMetadataState = dateMetadataState };
		// Date filters need ready date metadata in the index.
		if( request.HasDateFilter && dateMetadataState != "ready" )
			return NameResults.Empty(request.Query, "Modified-date filter unavailable: index dates are " + dateMetadataState + ".")
				with { Live = true, FiltersAvailable = false, DateMetadataState = dateMetadataState, Offset = request.Offset };
		// Size sorting is unavailable; Modified sorting needs ready date metadata.
		var available = request.Sort != SearchSort.Size && (request.Sort != SearchSort.Modified || dateMetadataState == "ready");
		var metadataRequest = available ? request : request with { Sort = SearchSort.Name, Descending = false };
		// Relevance over a query whose words are all "*" has nothing to rank, so it sorts by name
		// while SortAvailable stays true.
		var ranked = metadataRequest.Sort == SearchSort.Relevance && SearchPattern.Canonical(metadataRequest.Query).Split(' ').All(word => word == "*")
			? metadataRequest with { Sort = SearchSort.Name, Descending = false } : metadataRequest;
		NameResults Finish ( NameResults answer ) {
			// The service contract speaks of a bounded interactive window, not one exact count for the
			// whole corpus. Keep edge stability under total reads by never advertising after-100,000
			// navigation or exposing a cursor beyond exactly 100,000 results.
			var wasEnumerated = answer.Offset + answer.Hits.Length >= 100000;
			return answer with {
				Total = Math.Min(answer.Total, 100000),
				HasMore = answer.HasMore && !wasEnumerated,
				PageCursor = wasEnumerated ? "" : answer.PageCursor,
				SortAvailable = available,
				DateMetadataState = dateMetadataState,
				State = wasEnumerated && answer.HasMore ? answer.State + "; 100,000-result limit reached" : answer.State
			};
		}
		// A null from a strategy means it cannot answer and the next one is tried; the streamed
		// answer is used as is and may report preparation progress.
		var prepared = PreparedSearch.Find(indexes, ranked, dateMetadataState == "ready", canList, canReadItem ?? SearchItemAccess.CanRead, cancellation);
		if( prepared != null ) return Finish(prepared);
		var ordered = OrderedSearch.Find(indexes, ranked, dateMetadataState == "ready", canList, canReadItem ?? SearchItemAccess.CanRead, cancellation);
		if( ordered != null ) return Finish(ordered);
		var streamStart = Stopwatch.GetTimestamp();
		var streamed = PreparedSearch.Streaming(indexes, ranked, dateMetadataState == "ready", canList, canReadItem ?? SearchItemAccess.CanRead, cancellation, progress);
		SearchTrace.Step("streamed", streamStart, "answered");
		return Finish(streamed);
	}
}
