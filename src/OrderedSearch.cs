/*
 * Merges the ordered name streams of several volume indexes into one page of hits that the caller
 * may see. Find runs FindOnce and, when the index order expires on a first page, starts it again,
 * up to a fixed number of attempts. FindOnce reserves a memory budget and restores each index's
 * position from a base64 JSON page cursor tied to a SHA-256 fingerprint of the order key. It then
 * merges the readers through a priority queue, filters hits by directory listing and read
 * permission, and skips visible hits up to the offset before filling the page. Its last step
 * writes the readers' positions into the next cursor, and a null result means memory or a reader
 * was declined.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace BrariVo;
static class OrderedSearch
{
    /// <summary>
    /// The filter below restarts only on attempts 1 and 2, so a first page runs at most three times
    /// before the expired result is returned.
    /// </summary>
    internal const int FreshPageAttempts = 3;
    /// <summary>
    /// Counts restarts across all calls, so it is only ever incremented through Interlocked.
    /// </summary>
    internal static long FreshPageRestarts;

    internal static NameResults Find(IReadOnlyList<VolumeIndex> indexes,
                                     SearchRequest request, bool dates,
                                     Func<string, bool> canList, Func<string, bool> canRead,
                                     CancellationToken cancellation)
    {
        for (var attempt = 1; ; attempt++)
        {
            var step = Stopwatch.GetTimestamp();
            try
            {
                var answer = FindOnce(indexes, request, dates, canList, canRead, cancellation);
                SearchTrace.Step("ordered", step, answer == null ? "declined (memory)" : "answered");
                return answer;
            }
            catch (SearchOrderExpiredException) when (request.PageCursor.Length == 0 && attempt < FreshPageAttempts)
            {
                SearchTrace.Step("ordered", step, "expired, started again");
                Interlocked.Increment(ref FreshPageRestarts);
                // A cancelled request throws here instead of starting another attempt.
                cancellation.ThrowIfCancellationRequested();
            }
            catch (SearchOrderExpiredException)
            {
                SearchTrace.Step("ordered", step, "expired");
                // Later pages are not retried, because their cursor positions belong to a revision
                // that no longer exists.
                return NameResults.Empty(request.Query, "The index changed; restart this page.")
                                  with { Live = true, RevisionExpired = true };
            }
        }
    }

    private static NameResults? FindOnce(IReadOnlyList<VolumeIndex> indexes,
                                         SearchRequest request, bool dates,
                                         Func<string, bool> canList, Func<string, bool> canRead,
                                         CancellationToken cancellation)
    {
        var time = Stopwatch.StartNew();
        var cursors = new List<VolumeIndex.OrderedCursor>();
        // Revisions are captured before any reader opens. They are stored in the next cursor and
        // compared again at the end to set liveChanges.
        var revisions = indexes.Select(i => i.SearchRevision).ToArray();
        // Compared with the sum at the end, so the timings report whether any index rebuilt its
        // order during this search.
        var builds = indexes.Sum(i => i.OrderBuilds);
        var skipped = 0;
        Cursor? restored = null;
        // A cursor made for a different order key carries a different fingerprint and fails the
        // Criteria check below.
        var fingerprint = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(request.OrderKey)));
        // Reserves 5 MiB (5 × 1024 × 1024). A null reservation makes FindOnce return null, which
        // Find reports as declined.
        using var budget = SearchOrderCache.Reserve(5_242_880);
        if (budget == null) return null;
        try
        {
        if (request.PageCursor.Length > 0)
        {
            // Oversized cursors are rejected before any decoding.
            if (request.PageCursor.Length > 8_192) throw new SearchOrderExpiredException();
            try
            {
                restored = JsonSerializer.Deserialize<Cursor>(Convert.FromBase64String(request.PageCursor));
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                throw new SearchOrderExpiredException();
            }
            // A cursor replayed with a different offset, a different index count or a missing
            // position counts as expired.
            if (restored == null || restored.Criteria != fingerprint
                || restored.Offset != request.Offset
                || restored.Positions == null || restored.Positions.Length != indexes.Count
                || restored.Positions.Any(p => p == null))
                throw new SearchOrderExpiredException();
            // Hits before the offset were counted on earlier pages, so the merge starts collecting
            // at once.
            skipped = restored.Offset;
        }
        for (var i = 0; i < indexes.Count; i++)
        {
            var position = restored?.Positions[i];
            if (position != null && (position.Root != indexes[i].Root || position.Revision != revisions[i]))
                throw new SearchOrderExpiredException();
            // Without a restored position, -1 and 0 open the reader from the start of its order.
            var reader = indexes[i].OpenOrdered(request, dates, cancellation,
                position?.Generation ?? -1, position?.Base ?? 0, position?.Overlay ?? 0,
                position?.Built ?? -1);
            // A declined reader aborts the whole search, and the finally block disposes the
            // readers already opened.
            if (reader == null) return null;
            cursors.Add(reader);
        }
        var setup = time.Elapsed.TotalMilliseconds;
        var heap = new PriorityQueue<int, NameHit>(Comparer<NameHit>.Create(
            (a, b) => SearchPageBuilder.Compare(a, b, request)));
        // Each cursor has at most one entry in the heap, its current head, so each dequeue yields
        // the smallest remaining hit.
        for (var i = 0; i < cursors.Count; i++) if (cursors[i].Peek() is { } hit) heap.Enqueue(i, hit);
        var permission = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var roots = indexes.Select(i => i.Root.TrimEnd('\\')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A directory is allowed only if canList accepts it and every ancestor up to a known root.
        // For C:\a\b, C:\a is checked first and then the root C:\, with each answer memoized.
        bool TopPermission(string path, ref int directories, ref double maxDirectory)
        {
            cancellation.ThrowIfCancellationRequested();
            if (permission.TryGetValue(path, out var known)) return known;
            var root = roots.Contains(path.TrimEnd('\\'));
            var parent = root ? "" : Paths.Parent(path);
            // The parent != path test stops the recursion when Parent returns the path itself, and
            // an empty parent denies access.
            var allowed = root || (parent.Length > 0 && parent != path && TopPermission(parent, ref directories, ref maxDirectory));
            var listing = Stopwatch.GetTimestamp();
            allowed = allowed && canList(path);
            maxDirectory = Math.Max(maxDirectory, Stopwatch.GetElapsedTime(listing).TotalMilliseconds);
            directories++;
            // The whole cache is dropped at 512 entries to bound memory, and paths over 4096
            // characters are never cached.
            if (permission.Count >= 512) permission.Clear();
            if (path.Length <= 4096) permission[path] = allowed;
            return allowed;
        }
        var directories = 0;
        var checks = 0;
        var maxDirectory = 0.0;
        var accessMs = 0.0;
        var page = new List<NameHit>();
        var more = false;
        while (heap.TryDequeue(out var winner, out var hit))
        {
            cancellation.ThrowIfCancellationRequested();
            var canView = false;
            if (TopPermission(Paths.Parent(hit.Path), ref directories, ref maxDirectory))
            {
                var access = Stopwatch.GetTimestamp();
                canView = canRead(hit.Path); checks++;
                accessMs = Math.Max(accessMs, Stopwatch.GetElapsedTime(access).TotalMilliseconds);
            }
            if (canView)
            {
                // The extra visible hit is found without advancing its cursor, so the next page
                // resumes on exactly that hit.
                if (skipped >= request.Offset && page.Count == request.Limit) { more = true; break; }
                // With no cursor, offset 50 and limit 25, the first 50 visible hits are skipped
                // and the next 25 are kept. The 26th then sets more.
                if (skipped++ >= request.Offset) page.Add(hit);
            }
            cursors[winner].Advance(hit);
            if (cursors[winner].Peek() is { } next) heap.Enqueue(winner, next);
        }
        // At 100,000 results no further cursor is issued.
        var summarized = more && request.Offset + page.Count >= 100_000;
        var nextCursor = more && !summarized
            ? Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new Cursor(
                  fingerprint, request.Offset + page.Count, cursors.Select((reader, i) =>
                  new Position(indexes[i].Root, reader.Generation, revisions[i],
                               reader.BasePosition, reader.OverlayPosition, reader.Built)).ToArray())))
            : "";
        var liveChanges = indexes.Where((index, i) => index.SearchRevision != revisions[i]).Any();
        // When more is set, the count is one above the visible hits seen, and it is capped at
        // 100,000.
        return new NameResults(request.Query, [.. page], Math.Min(100_000,
            more ? skipped + 1 : skipped), more, indexes.Count, indexes.Sum(i => i.Count),
            "Live results from indexed drives" + (summarized ? "; 100,000-result limit reached"
                : more ? "; more matches available" : ""), true, request.Offset, more && !summarized,
            true, dates ? "ready" : "off", "", "", liveChanges,
            new SearchTimings(setup, time.Elapsed.TotalMilliseconds - setup, directories, checks,
                              indexes.Sum(i => i.OrderBuilds) == builds, maxDirectory, accessMs),
            nextCursor, true, true, false);
        }
        finally { foreach (var reader in cursors) reader.Dispose(); }
    }

    /// <summary>
    /// Built defaults to -1, the same value a fresh reader is opened with.
    /// </summary>
    sealed record Position(string Root, long Generation, long Revision,
                           int Base, int Overlay, long Built = -1);
    sealed record Cursor(string Criteria, int Offset, Position[] Positions);
}
