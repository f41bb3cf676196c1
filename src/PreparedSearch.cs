/*
 * Answers name searches over several volume indexes, keeping only hits whose folder chain can be
 * listed and whose item can be read, then paging them by Offset and Limit. Streaming pulls 300-hit
 * batches from every index and resumes each batch from the previous batch's last hit. Find calls
 * FindOnce, which merges each index's ordered matches through a priority queue. Find retries with
 * a larger row count when an index reports it ran out of top rows. Both paths cache folder checks
 * per call and report progress and timings in the returned NameResults.
 */
using System.Diagnostics;
namespace BrariVo;
internal static class PreparedSearch {
 /// <summary>
 /// Counts, across all threads, how often Find widened the row count and retried; it is incremented
 /// atomically.
 /// </summary>
 internal static long TopRowsWidened;
 internal static NameResults Streaming(IReadOnlyList<VolumeIndex> indexes, SearchRequest request, bool dates,
   Func<string, bool> canList, Func<string, bool> canReadItem, CancellationToken cancellation, Action<SearchPreparationProgress>? progress = null) {
  Stopwatch timer = Stopwatch.StartNew(); double raw = 0; Dictionary<string, bool> access = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase); double maxDirectoryMs = 0;
  int directories = 0, eligible = 0, read = 0; double maxItemMs = 0; HashSet<string> roots = indexes.Select(i => i.Root.TrimEnd('\\')).ToHashSet(StringComparer.OrdinalIgnoreCase);
  List<NameHit> kept = []; bool more = false;
  NameHit? cursor = null;
  int chunks = 0; int batchHits = 0;
  while (true) {
   cancellation.ThrowIfCancellationRequested();
   double started = timer.Elapsed.TotalMilliseconds;
   // Offset is forced to 0 because paging is applied afterwards, to hits that pass the access
   // checks, through the eligible counter.
   SearchRequest batch = request with { Offset = 0, Limit = 300 };
   SearchPageBuilder current = new(batch);
   chunks++;
   foreach (VolumeIndex index in indexes) {
    progress?.Invoke(new SearchPreparationProgress("raw-start", index.Root, chunks, batchHits, eligible, timer.Elapsed.TotalMilliseconds));
    // Both filter delegates accept everything, so access is checked after ranking; cursor is null
    // for the first batch.
    index.Search(batch, current, _ => true, _ => true, dates, cancellation, cursor);
    progress?.Invoke(new SearchPreparationProgress("raw-complete", index.Root, chunks, batchHits, eligible, timer.Elapsed.TotalMilliseconds));
   }
   NameHit[] shortlist = current.Page(true);
   raw += timer.Elapsed.TotalMilliseconds - started; batchHits += shortlist.Length;
   // An empty batch means no index returned more hits, so the loop ends with whatever was kept.
   if (shortlist.Length == 0) break;
   foreach (NameHit hit in shortlist) {
    cancellation.ThrowIfCancellationRequested();
    // Hits whose parent folder fails Access are skipped before the read check and are not counted
    // in read.
    if (!Access(Paths.Parent(hit.Path)!)) continue;
    // Progress is sampled: item-start fires when read is 0, 32, 64…, and item-complete below tests
    // read-1 after the increment, so the two events pair up.
    if (read % 32 == 0) progress?.Invoke(new SearchPreparationProgress("item-start", hit.Path, chunks, batchHits, eligible, timer.Elapsed.TotalMilliseconds));
    read++; long readStarted = Stopwatch.GetTimestamp(); bool readable = canReadItem(hit.Path);
    if ((read - 1) % 32 == 0) progress?.Invoke(new SearchPreparationProgress("item-complete", hit.Path, chunks, batchHits, eligible, timer.Elapsed.TotalMilliseconds));
    maxItemMs = Math.Max(maxItemMs, Stopwatch.GetElapsedTime(readStarted).TotalMilliseconds); if (!readable) continue;
    // Every readable hit counts toward eligible. With Offset 20 and Limit 10, hits 1–20 are
    // skipped, 21–30 are kept, and the 31st sets more and stops, leaving eligible at 31.
    if (eligible++ < request.Offset) continue;
    if (kept.Count == request.Limit) { more = true; break; }
    kept.Add(hit);
   }
   progress?.Invoke(new SearchPreparationProgress("access-complete", "", chunks, batchHits, eligible, timer.Elapsed.TotalMilliseconds));
   if (more) break;
   // The next batch resumes from the last ranked hit of this batch, not the last kept one, so
   // filtered hits are not fetched again.
   cursor = shortlist[^1];
  }
  return new NameResults(request.Query, [.. kept], eligible, more, indexes.Count, indexes.Sum(i => i.Count),
   "Live results from indexed drives" + (more ? "; more matches available" : ""), true, request.Offset, more, true, dates ? "ready" : "off",
   "", "", false, new SearchTimings(raw, timer.Elapsed.TotalMilliseconds - raw, directories, read, false, maxDirectoryMs, maxItemMs));

  // A folder passes only if it is an index root or its parent passes, and canList accepts it.
  // Results, including false, are cached case-insensitively, so each folder is listed at most once
  // per call. Roots are compared without a trailing backslash, so "C:\" and "C:" match.
  bool Access(string folder) {
   if (access.TryGetValue(folder, out bool result)) return result;
   cancellation.ThrowIfCancellationRequested(); bool root = roots.Contains(folder.TrimEnd('\\')); string parent = root ? "" : Paths.Parent(folder)!;
   // An empty parent, or a parent equal to the folder, stops the recursion with false unless the
   // folder is a root.
   bool under = root || (parent.Length > 0 && parent != folder && Access(parent));
   progress?.Invoke(new SearchPreparationProgress("directory-start", folder, 0, 0, eligible, timer.Elapsed.TotalMilliseconds));
   long started = Stopwatch.GetTimestamp(); result = under && canList(folder); maxDirectoryMs=Math.Max(maxDirectoryMs,Stopwatch.GetElapsedTime(started).TotalMilliseconds); directories++; access[folder] = result; return result;
  }
 }
 internal static NameResults? Find(IReadOnlyList<VolumeIndex> indexes, SearchRequest request, bool dates,
  Func<string, bool> canList, Func<string, bool> canReadItem, CancellationToken cancellation) {
  // Enough rows for the requested page plus one more to detect further matches; Offset 20 and
  // Limit 10 give 31.
  int handsFrom = request.Offset + request.Limit + 1;
  for (int attempt = 0; ; attempt++) {
   long ticks = Stopwatch.GetTimestamp();
   try {
    NameResults? won = FindOnce(indexes, request, dates, canList, canReadItem, cancellation, handsFrom);
    SearchTrace.Step("prepared", ticks, won is null ? "declined" : "answered");
    return won;
   } catch (VolumeIndex.TopRowsExhaustedException ran) {
    SearchTrace.Step("prepared", ticks, ran.Last ? "past the rows it may keep" : "needs more top rows");
    // Returns null, declining the search, when the index says it is past the rows it may keep or
    // after five attempts (0–4).
    if (ran.Last || attempt >= 4) return null;
    // Max keeps the requested row count from ever shrinking between attempts.
    handsFrom = Math.Max(handsFrom, ran.Keep);
    Interlocked.Increment(ref TopRowsWidened);
   }
  }
 }
 static NameResults? FindOnce(IReadOnlyList<VolumeIndex> indexes, SearchRequest request, bool dates,
   Func<string, bool> canList, Func<string, bool> canReadItem, CancellationToken cancellation, int wanted) {
  // The QueryBuilds totals before and after are compared so the timings flag is true only when no
  // index built a query during this call.
  Stopwatch timer = Stopwatch.StartNew(); long goneBefore = indexes.Sum(i => i.QueryBuilds);
  List<IEnumerator<NameHit>> lists = [];
  foreach (VolumeIndex index in indexes) {
   IEnumerable<NameHit>? match = index.OrderedMatches(request, dates, cancellation, wanted);
   // A single index declining makes the whole call decline.
   if (match is null) return null;
   lists.Add(match.GetEnumerator());
  }
  double raw = timer.Elapsed.TotalMilliseconds; timer.Restart();
  int directories = 0, candidates = 0, eligible = 0; double maxGone = 0, maxRead = 0; Dictionary<string, bool> access = new(StringComparer.OrdinalIgnoreCase);
  HashSet<string> roots = indexes.Select(i => i.Root.TrimEnd('\\')).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // Each queued element is a list number with that list's current head hit as its priority, so
  // TryDequeue yields the next hit in the request's order across all indexes.
  PriorityQueue<int, NameHit> ready = new(Comparer<NameHit>.Create((a, b) => SearchPageBuilder.Compare(a, b, request)));
  for (int i = 0; i < lists.Count; i++) if (lists[i].MoveNext()) ready.Enqueue(i, lists[i].Current);
  List<NameHit> kept = new(request.Limit); bool more = false;
  while (ready.TryDequeue(out int list, out NameHit? found)) {
   cancellation.ThrowIfCancellationRequested();
   // Refilling from the same list before the hit is filtered keeps at most one head per list in
   // the queue.
   if (lists[list].MoveNext()) ready.Enqueue(list, lists[list].Current);
   if (!Access(Paths.Parent(found.Path)!)) continue;
   candidates++;
   long started = Stopwatch.GetTimestamp(); bool readable = canReadItem(found.Path); maxRead = Math.Max(maxRead, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
   if (!readable) continue;
   if (eligible++ < request.Offset) continue;
   if (kept.Count == request.Limit) { more = true; break; }
   kept.Add(found);
  }
  long drives = indexes.Sum(i => i.QueryBuilds);
  return new NameResults(request.Query, [.. kept], eligible, more, indexes.Count, indexes.Sum(i => i.Count),
   "Live results from indexed drives" + (more ? "; more matches available" : ""), true, request.Offset, more, true, dates ? "ready" : "off", "", "", false,
   new SearchTimings(raw, timer.Elapsed.TotalMilliseconds, directories, candidates, drives == goneBefore, maxGone, maxRead));
  bool Access(string folder) {
   if (access.TryGetValue(folder, out bool result)) return result;
   cancellation.ThrowIfCancellationRequested(); bool root = roots.Contains(folder.TrimEnd('\\')); string parent = root ? "" : Paths.Parent(folder)!;
   bool under = root || (parent.Length > 0 && parent != folder && Access(parent)); long started = Stopwatch.GetTimestamp();
   result = under && canList(folder); maxGone = Math.Max(maxGone, Stopwatch.GetElapsedTime(started).TotalMilliseconds); directories++; access[folder] = result; return result;
  }
 }
}
