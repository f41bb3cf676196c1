/*
 * Collects search matches into one result page plus counts. Count tallies each match, while Add
 * keeps only the Offset + Limit + 1 best hits in a heap whose root is the worst kept hit.
 * MightKeep and MightKeepName compare cheap keys against that root, so a candidate can be rejected
 * before a full hit is built. Compare gives the sort order: the requested sort first, then name
 * and path ties, so repeated requests see the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo
{
    /// Ranks only the page the user asked for and coarse lookahead.
    /// Total size and exactness are
    /// unaffected by LIMIT or OFFSET.
    internal sealed class SearchPageBuilder
    {
        private readonly SearchRequest request;
        private readonly IComparer<NameHit> order;
        /// <summary>
        /// Inverted comparer makes this a max-heap under order, so Peek returns the worst kept hit;
        /// each hit is its own priority.
        /// </summary>
        private readonly PriorityQueue<NameHit, NameHit> best;
        private readonly int keep;

        /// <summary>
        /// Counts every match, kept or not, so totals do not depend on the page window.
        /// </summary>
        private int total;

        private bool incomplete;
        internal SearchPageBuilder(SearchRequest request)
        {
            this.request = request.Normalize();
            // One extra slot beyond the page lets Page(lookahead) show whether another item
            // follows; Offset 20 and Limit 10 keep 31 hits.
            keep = this.request.Offset
                 + this.request.Limit + 1;
            order = Comparer<NameHit>.Create((a, b) =>
                Compare(a, b, this.request));
            best = new PriorityQueue<NameHit, NameHit>(
                Comparer<NameHit>.Create((a, b) =>
                    order.Compare(b, a)));
        }

        /// <summary>
        /// Reported totals saturate at 100000; Capped tells the caller the real count was larger or
        /// unfinished.
        /// </summary>
        internal int Total =>
            Math.Min(total, 100000);

        internal bool Capped =>
            incomplete || total > 100000;

        internal void Incomplete() => incomplete = true;

        internal bool Full => best.Count >= keep;

        internal void Count()
        {
            // Saturates instead of wrapping to a negative count.
            if (total < int.MaxValue) total++;
        }

        internal bool MightKeep(long bytes, long modified)
        {
            // Until the heap is full every candidate is accepted.
            if (best.Count < keep) return true;
            var worst = best.Peek();
            // Returns true on a tie with the worst key, because name and path tiebreaks may still
            // rank the candidate ahead; sorts without a cheap key always pass.
            return request.Sort switch
            {
                SearchSort.Modified =>
                    CompareKnown(
                        modified,
                        worst.ModifiedUtc?.Ticks ?? 0,
                        request.Descending, 0) <= 0,
                SearchSort.Size =>
                    CompareKnown(
                        bytes,
                        worst.SizeKnown ? worst.Bytes : -1,
                        request.Descending, -1) <= 0,
                _ => true
            };
        }

        /// ASCII comparison between lower-case and cached upper-case
        /// is the same ordinal order as String.Compare. Invalid ASCII
        /// must keep its full comparer semantics.
        private NameHit? nameCutoffHit;
        /// <summary>
        /// Upper-cased ASCII bytes of nameCutoffHit's name, or null when that name is not ASCII and
        /// the exact comparer must decide.
        /// </summary>
        private byte[]? nameCutoff;

        internal bool MightKeepName(
            ReadOnlySpan<byte> lowerName)
        {
            if (request.Sort != SearchSort.Name ||
                best.Count < keep ||
                !System.Text.Ascii.IsValid(lowerName)) return true;
            var worst = best.Peek();
            // The cached cutoff is rebuilt only when the heap root changes identity.
            if (!ReferenceEquals(worst, nameCutoffHit))
            {
                nameCutoffHit = worst;
                nameCutoff = System.Text.Ascii.IsValid(worst.Name)
                    ? System.Text.Encoding.ASCII.GetBytes(
                        worst.Name.ToUpperInvariant())
                    : null;
            }
            if (nameCutoff is null) return true;
            var value = 0;
            var shared = Math.Min(
                lowerName.Length,
                nameCutoff.Length);
            for (var i = 0; i < shared; i++)
            {
                var b = lowerName[i];
                // Upper-casing a to z matches the cached cutoff; "apple" against "BANANA" stops at
                // 'A' (65) versus 'B' (66), giving -1.
                if (b is >= (byte)'a' and <= (byte)'z')
                    b = (byte)(b - 32);
                value = b.CompareTo(nameCutoff[i]);
                if (value != 0) break;
            }
            // Equal shared prefix: the shorter name sorts first.
            if (value == 0)
                value = lowerName.Length.CompareTo(
                    nameCutoff.Length);
            // Ties pass, since path tiebreaks may still favour the candidate.
            return Direction(value, request.Descending) <= 0;
        }

        internal void Add(NameHit hit)
        {
            if (best.Count < keep)
            {
                // Below capacity every hit is kept without comparison.
                best.Enqueue(hit, hit);
                return;
            }

            // Keep the exact worst row at the root and replace it once.
            if (order.Compare(hit, best.Peek()) < 0)
                best.DequeueEnqueue(hit, hit);
        }

        /// <summary>
        /// Same test as Add without changing the heap; a hit equal to the worst is not kept.
        /// </summary>
        internal bool WouldKeep(NameHit hit) =>
            best.Count < keep ||
            order.Compare(hit, best.Peek()) < 0;

        internal NameHit[] Page(bool lookahead = false)
        {
            // UnorderedItems are in heap order, so the kept hits are fully sorted before the
            // window is cut.
            return best.UnorderedItems.Select(x => x.Element)
                .OrderBy(x => x, order)
                .Skip(request.Offset)
                .Take(request.Limit + (lookahead ? 1 : 0))
                .ToArray();
        }

        /// <summary>
        /// Offset 20, Limit 10 and total 35 give 30 &lt; 35, so true.
        /// </summary>
        internal bool HasMore =>
            request.Offset + request.Limit <
            Math.Min(total, 100000);

        /// Groups first, then full path, so every page request uses
        /// the same total order.
        internal static int Compare(NameHit a, NameHit b,
            SearchRequest request)
        {
            // Path tiebreaks make this a total order, so the same hits always land on the same
            // page.
            var group = CompareGroup(a, b, request);
            if (group != 0) return group;

            var byPath = StringComparer.OrdinalIgnoreCase
                .Compare(a.Path, b.Path);
            // Ordinal comparison separates paths differing only in case.
            return byPath != 0 ? byPath
                : StringComparer.Ordinal.Compare(a.Path, b.Path);
        }

        internal static int CompareGroup(NameHit a, NameHit b,
            SearchRequest request)
        {
            // Relevance compares NameRank values ascending and ignores Descending.
            var relation = request.Sort switch
            {
                SearchSort.Relevance =>
                    NameRank.Of(
                            a.Name,
                            request.RelevanceTerm)
                        .CompareTo(
                            NameRank.Of(
                                b.Name,
                                request.RelevanceTerm)),
                SearchSort.Modified =>
                    CompareKnown(
                        a.ModifiedUtc?.Ticks ?? 0,
                        b.ModifiedUtc?.Ticks ?? 0,
                        request.Descending, 0),
                SearchSort.Size =>
                    CompareKnown(
                        a.SizeKnown ? a.Bytes : -1,
                        b.SizeKnown ? b.Bytes : -1,
                        request.Descending, -1),
                SearchSort.Folder =>
                    Direction(
                        StringComparer.OrdinalIgnoreCase.Compare(
                            Paths.Parent(a.Path),
                            Paths.Parent(b.Path)),
                        request.Descending),
                _ =>
                    Direction(
                        StringComparer.OrdinalIgnoreCase.Compare(
                            a.Name,
                            b.Name),
                        request.Descending)
            };

            // The name tiebreak is always ascending, whatever the direction.
            return relation != 0 ? relation :
                StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
        }

        internal static int Direction(int value, bool descending) =>
            descending ? -value : value;

        /// <summary>
        /// The unknown marker sorts after known values in either direction: size -1 against 500
        /// returns 1, and two unknowns return 0.
        /// </summary>
        internal static int CompareKnown(
            long a, long b, bool descending, long unknown)
        {
            if (a == unknown || b == unknown)
            {
                if (a == b) return 0;
                return a == unknown ? 1 : -1;
            }
            return Direction(
                a.CompareTo(b),
                descending);
        }
    }
}
