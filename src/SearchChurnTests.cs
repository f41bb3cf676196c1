/*
 * Checks that prepared Search queries on a VolumeIndex give correct answers while entries change
 * through Apply and RepairModified. Answers are compared with fixed expectations, with an index
 * built fresh from the same entries, or with a sort computed directly over a dictionary model. Run
 * builds a small index, prepares name, date and folder orders, churns it, and reads counters such
 * as QueryBuilds, QuerySorts, OrderBuilds and TopRowBuilds to show which work was reused. It then
 * runs a series of scenario methods that share its Check delegate. FolderDrive and ChurnDrive keep
 * a model beside an index and change both together. The ...ForTests delegates inject changes
 * mid-selection or mid-sort and clear themselves on their first call.
 */
using System.Diagnostics;
using System.Linq;

namespace BrariVo;

// Prepared Search queries under churn: files and folders created, renamed,
// moved, written and deleted after a query was prepared must give the same
// rows in the same order as an index built fresh, or as a model of the drive.
internal static class SearchChurnTests
{
	/// <summary>Runs every check, throwing on the first one that fails.</summary>
	internal static void Run()
	{
		// Counts passed checks only. Check throws on the first failure, so the figure printed at
		// the end is the number of checks that ran.
		var checks = 0;
		// Passed as an Action<bool, string> to every scenario method below, so they all share this
		// counter and this one failure path.
		void Check(bool value, string text)
		{
			if (!value)
				throw new InvalidOperationException($"Search churn: {text}");
			// Counted only after the value passed, so a thrown check is never counted.
			checks++;
		}

		// Two answers list the same paths, with the same dates, in the same order.
		static string[] Paths(NameResults result) =>
			result.Hits.Select(h => $"{h.Path}|{h.ModifiedUtc?.Ticks}").ToArray();

		// Every row is in the request's order against the row before it.
		static bool Sorted(NameResults result, SearchRequest request)
		{
			// Normalizing once gives SearchPageBuilder.Compare the same page settings the search
			// ran with. With zero or one hit the loop never runs and the answer counts as sorted.
			var page = request.Normalize();
			for (var i = 1; i < result.Hits.Length; i++)
				if (SearchPageBuilder.Compare(result.Hits[i - 1], result.Hits[i], page) > 0)
					return false;
			return true;
		}

		// A clip folder and files that match, each a minute apart.
		var basis = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
		// Every clip below is dated a whole number of minutes past this basis. clip-007, for
		// example, sits at basis plus 7 minutes.
		const long minute = TimeSpan.TicksPerMinute;
		// The second argument is the parent id of entries at the drive root. Alpha and Beta use 5
		// as their parent, so their paths are X:\Alpha and X:\Beta.
		var index = new VolumeIndex(@"X:\", 5);
		index.Build(each =>
		{
			each(new(100, 5, "Alpha", true, 0, 0, 0, basis));
			each(new(101, 5, "Beta", true, 0, 0, 0, basis));
			// Deep's parent is Alpha, so its path is X:\Alpha\Deep and its files sit one level
			// lower.
			each(new(102, 100, "Deep", true, 0, 0, 0, basis));
			for (var i = 0; i < 60; i++)
			{
				// i % 3 spreads the rows over the three folders. For example, i = 0 goes to Alpha,
				// i = 1 to Beta and i = 2 to Deep, so each folder gets 20 clips and 20 other
				// files.
				var parent = i % 3 == 0 ? 100UL : i % 3 == 1 ? 101UL : 102UL;
				// Matching clips and non-matching .txt files share dates. clip-059 is the newest
				// match, at 59 minutes past basis.
				each(new(1000 + (ulong)i, parent, $"clip-{i:D3}.blend", false, 0, 0, 0, basis + i * minute));
				each(new(2000 + (ulong)i, parent, $"other-{i:D3}.txt", false, 0, 0, 0, basis + i * minute));
			}
			// The same name under both branches, so the tie breaks by path.
			each(new(3000, 100, "clip-same.blend", false, 0, 0, 0, basis));
			// Same name, same date and a different parent, so only the path can order the two:
			// X:\Alpha\clip-same.blend comes before X:\Beta\clip-same.blend.
			each(new(3001, 101, "clip-same.blend", false, 0, 0, 0, basis));
		}, fallback: true);

		// A single-index search. The dates state is passed as "ready", and the last predicate,
		// which decides which paths can be read, admits every path.
		NameResults Query(SearchRequest request) =>
			IndexSearch.Find([index], request, _ => true, "ready", CancellationToken.None, _ => true);

		// A date read again: first unknown, then the new one.
		void Written(ulong file, long ticks)
		{
			// Setting 0 first leaves the date unknown. The next call sets the new one, so the pair
			// plays a file whose date is read again after a write.
			index.RepairModified(file, 0);
			index.RepairModified(file, ticks);
		}

		// The build uses no ids this high, so entries made here never collide with built ones.
		var oddId = 50_000UL;
		// A page of up to 300 rows at offset 0. That is more than the 62 matches, so each answer
		// holds every match.
		var byName = new SearchRequest("clip", SearchSort.Name, false, 0, 300);
		var byNewer = new SearchRequest("clip", SearchSort.Modified, true, 0, 300);
		var byFolder = new SearchRequest("clip", SearchSort.Folder, false, 0, 300);
		// These first three calls prepare one order per sort, and the counters are read only after
		// all three.
		var first = Query(byName);
		Query(byNewer);
		Query(byFolder);
		var builds = index.QueryBuilds;
		// queryBuilds holds the sort count, not the build count. Each later check compares
		// QuerySorts against it.
		var queryBuilds = index.QuerySorts;

		// A folder and a file that never match, created and deleted.
		var oddFolder = oddId++;
		// Taken in turn from oddId, so the folder and the file get different ids.
		var oddFile = oddId++;
		// The "~" names and ".txt" names contain no "clip", so none of these five changes touches
		// a match.
		index.Apply(new(oddFolder, 100, "~tmp-folder", true, UsnReason.Created, 0, 0, 0));
		index.Apply(new(oddFile, oddFolder, "~write.tmp", false, UsnReason.Created, 0, 0, 0));
		// The file is deleted before its folder, the order a real drive reports.
		index.Apply(new(oddFile, oddFolder, "~write.tmp", false, UsnReason.Deleted, 0, 0, 0));
		index.Apply(new(oddFolder, 100, "~tmp-folder", true, UsnReason.Deleted, 0, 0, 0));
		// 2005 is other-005.txt, an existing row that never matched.
		index.Apply(new(2005, 101, "other-005.txt", false, UsnReason.Deleted, 0, 0, 0));
		// Paths compares path and date together, so a shifted row or a changed date would both
		// show. The two counters show that nothing was selected or sorted again.
		Check(
			Paths(Query(byName)).SequenceEqual(Paths(first)) && index.QueryBuilds == builds
				&& index.QuerySorts == queryBuilds,
			"an unrelated folder or file created or deleted keeps the prepared matches and orders"
		);

		// A folder created and moved, with no matches below it.
		var brand = oddId++;
		// The folder is created under Beta and then renamed and moved to Alpha in one Rename
		// entry. That entry carries both the new parent and the new name.
		index.Apply(new(brand, 101, "~new-folder", true, UsnReason.Created, 0, 0, 0));
		index.Apply(new(brand, 100, "~moved-folder", true, UsnReason.Rename, 0, 0, 0));
		Query(byName);
		Query(byNewer);
		Query(byFolder);
		// The same three queries were asked again, yet neither counter moved.
		Check(
			index.QueryBuilds == builds && index.QuerySorts == queryBuilds,
			"an unrelated new folder renamed or moved, with no matches below it, keeps everything"
		);

		// A matching folder and a matching file created: both are there in
		// the next answer, in order.
		var moved = oddId++;
		var added = oddId++;
		// "Clip-Folder" matches "clip" despite its case, and it is a directory, so the check looks
		// for IsDirectory as well as the path.
		index.Apply(new(moved, 101, "Clip-Folder", true, UsnReason.Created, 0, 0, 0));
		// Parent 102 is Deep, so the new file's path is X:\Alpha\Deep\clip-new.blend.
		index.Apply(new(added, 102, "clip-new.blend", false, UsnReason.Created, 0, 0, 0));
		var now = Query(byName);
		Check(
			now.Hits.Any(h => h.Path == @"X:\Beta\Clip-Folder" && h.IsDirectory)
				&& now.Hits.Any(h => h.Path == @"X:\Alpha\Deep\clip-new.blend")
				&& Sorted(now, byName),
			"a matching new folder and file appear in the next answer, in order"
		);
		// New baseline: the two creations above may have built, and the delete check below must
		// measure from here.
		builds = index.QueryBuilds;

		// A matching row deleted. The count is the answer's and the build
		// count says nothing was built for it.
		index.Apply(new(1003, 101, "clip-003.blend", false, UsnReason.Deleted, 0, 0, 0));
		// gone.Total must be exactly one less than now.Total. The total follows the deletion
		// without a new selection.
		var gone = Query(byName);
		Check(
			!gone.Hits.Any(h => h.Name == "clip-003.blend") && gone.Total == now.Total - 1
				&& index.QueryBuilds == builds,
			"a deleted match leaves the answer and its count"
		);

		// A matching row renamed away and a non-matching row renamed in.
		index.Apply(new(1004, 102, "renamed-away.blend", false, UsnReason.Rename, 0, 0, 0));
		// other-010.txt sat in Beta and becomes clip-renamed-in.txt in Alpha, so a row that never
		// matched now does.
		index.Apply(new(2010, 100, "clip-renamed-in.txt", false, UsnReason.Rename, 0, 0, 0));
		var renamed = Query(byName);
		Check(
			!renamed.Hits.Any(h => h.Name == "renamed-away.blend")
				&& renamed.Hits.Any(h => h.Path == @"X:\Alpha\clip-renamed-in.txt"),
			"renamed matches leave and arrive"
		);

		// A folder renamed and moved under another: its matches take the new
		// paths, a search scoped to the new place brings them in, and path
		// words follow the move.
		var inside = byName with { Folder = @"X:\Beta" };
		// The word ending in a backslash is matched against the folders in a row's path. "deep\"
		// finds rows under Deep, and after Deep becomes Deeper only "deeper\" does.
		var insideSub = new SearchRequest(@"deep\ clip", SearchSort.Name, false, 0, 300);
		// All four are asked before the baseline, so the move below is measured against prepared
		// queries.
		Query(byName); Query(byNewer); Query(inside); Query(insideSub);
		builds = index.QueryBuilds;
		queryBuilds = index.QuerySorts;
		// Deep (102) is renamed Deeper and moved from Alpha to Beta in one entry. Its 20 clips and
		// clip-new.blend now sit under X:\Beta\Deeper.
		index.Apply(new(102, 101, "Deeper", true, UsnReason.Rename, 0, 0, 0));
		var moved300 = Query(byName);
		// Only rows whose path holds \Deeper\ are tested for the new prefix. The second condition
		// makes sure no row kept the old \Deep\ path.
		Check(
			moved300.Hits.Where(h => h.Name.StartsWith("clip-0") && h.Path.Contains(@"\Deeper\"))
					.All(h => h.Path.StartsWith(@"X:\Beta\Deeper\"))
				&& !moved300.Hits.Any(h => h.Path.Contains(@"\Deep\"))
				&& Sorted(moved300, byName),
			"a renamed and moved parent folder gives the new paths, in order"
		);
		// QueryBuilds is unchanged: the move updates paths without selecting again.
		Check(
			index.QueryBuilds == builds,
			"a moved folder keeps the plain query's matches"
		);
		var modified300 = Query(byNewer);
		Check(
			Sorted(modified300, byNewer)
				&& modified300.Hits.Any(h => h.Path.StartsWith(@"X:\Beta\Deeper\")),
			"the date order after the move uses the new paths"
		);
		// inside was prepared while Deep lay under Alpha and out of scope. After the move its rows
		// must join, and every row must still lie under X:\Beta.
		var insideNew = Query(inside);
		Check(
			insideNew.Hits.Any(h => h.Path.StartsWith(@"X:\Beta\Deeper\"))
				&& insideNew.Hits.All(h => h.Path.StartsWith(@"X:\Beta\")),
			"a folder moved into a search's scope brings its matches in"
		);
		// Checks both sides: the old path word now finds nothing, and the new one finds rows.
		Check(
			Query(insideSub).Hits.Length == 0 && Query(insideSub with { Query = @"deeper\ clip" }).Hits.Length != 0,
			"path words follow the moved folder"
		);

		// A date order: an unrelated write changes nothing, a written match
		// moves to its new place without sorting again, and a match whose
		// date still has to be read joins the unknown dates at the end.
		Query(byNewer);
		Query(byName);
		builds = index.QueryBuilds;
		queryBuilds = index.QuerySorts;
		// 2020 is other-020.txt, which never matches. 599400000000 ticks is 999 minutes past
		// basis.
		Written(2020, basis + 599400000000); // an unrelated file
		var newer = Query(byNewer);
		Check(
			index.QueryBuilds == builds && index.QuerySorts == queryBuilds && Sorted(newer, byNewer),
			"an unrelated file written keeps the date order"
		);
		// 3000000000000 ticks is 5000 minutes. No other known clip date passes 59 minutes, so
		// clip-030 must come first newest-first.
		Written(1030, basis + 3000000000000); // past the rest of the list
		var later = Query(byNewer);
		// QuerySorts is unchanged, so the written row was placed into the kept order rather than
		// the order being sorted again.
		Check(
			later.Hits[0].Name == "clip-030.blend" && Sorted(later, byNewer)
				&& index.QueryBuilds == builds && index.QuerySorts == queryBuilds,
			"a written match moves to its new place without sorting the rest"
		);
		// A lone 0 leaves clip-030's date unknown. The check requires it after every dated row and
		// that every row from it on has no date.
		index.RepairModified(1030, 0);
		var unknown = Query(byNewer);
		var unknownAt = Array.FindIndex(unknown.Hits, h => h.Name == "clip-030.blend");
		Check(
			unknownAt > 0 && !unknown.Hits[unknownAt].ModifiedUtc.HasValue
				&& unknown.Hits.Skip(unknownAt).All(h => !h.ModifiedUtc.HasValue)
				&& Sorted(unknown, byNewer)
				&& index.QuerySorts == queryBuilds,
			"a match whose date is being read again goes among the unknown dates, last"
		);
		// Gives clip-030 back its 5000-minute date, which the date filter below depends on.
		Written(1030, basis + 3000000000000);

		// A write during the query's own sort is caught up before this
		// query's answer is built, and the order stays cached as it is.
		{
			// Ascending date order has not been prepared yet, so this query sorts and fires
			// QuerySortStartedForTests.
			var ascending = byNewer with { Descending = false };
			// The delegate clears itself before writing, so the write inside it happens once,
			// during this sort only.
			index.QuerySortStartedForTests = () =>
			{
				index.QuerySortStartedForTests = null;
				// 864000000000 ticks is ten days, so clip-040 is dated before every other known
				// date and must come first in ascending order.
				Written(1040, basis - 864000000000); // 10 days early, mid-sort
			};
			var during = Query(ascending);
			Check(Sorted(during, ascending) && during.Hits[0].Name == "clip-040.blend",
				"a date written during a sort is in its place in that answer");
			// The sort count is taken after the caught-up query, so the repeat must reuse the
			// order and return identical rows.
			queryBuilds = index.QuerySorts;
			var again = Query(ascending);
			Check(index.QuerySorts == queryBuilds
				&& Paths(again).SequenceEqual(Paths(during)),
				"the caught-up order is kept and reused");
		}

		// A date filter answers from the dates already kept: a write outside
		// the range does not change the answer, and a match written into the
		// range does.
		{
			// From basis plus 4000 minutes. Only clip-030, at 5000 minutes, lies in range, since
			// every other known clip date is at most 59 minutes or earlier.
			var filtered = byName with
			{
				ModifiedFromUtc = new DateTime(basis + 2400000000000, DateTimeKind.Utc),
			};
			var windowed = Query(filtered);
			Check(windowed.Hits.Select(h => h.Name).SequenceEqual(["clip-030.blend"]),
				"the date filter answers from retained dates");
			builds = index.QueryBuilds;
			// other-021.txt is dated 6000 minutes, inside the range but not a match, so nothing
			// may be built.
			Written(2021, basis + 3600000000000); // not a match
			Query(filtered);
			Check(index.QueryBuilds == builds,
				"an unrelated write keeps a date-filtered query");
			// clip-041 moves to 6000 minutes. By name it follows clip-030, giving the two-row
			// answer below.
			Written(1041, basis + 3600000000000); // inside the range
			Check(Query(filtered).Hits.Select(h => h.Name).SequenceEqual(["clip-030.blend", "clip-041.blend"]),
				"a match written into the date range arrives");
		}

		// Every prepared order the churn left is in order and holds no row
		// twice.
		foreach (var request in new[] { byName, byNewer, byFolder, inside })
		{
			// Rows are compared case-insensitively by path, so a row kept twice under
			// case-differing paths also counts as a repeat.
			var result = Query(request);
			Check(
				Sorted(result, request)
					&& result.Hits.Select(h => h.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()
						== result.Hits.Length,
				$"every prepared order stays sorted and free of repeats after churn: {request.Sort}"
			);
		}

		// Each scenario builds its own index. The static counters on PreparedSearch and
		// OrderedSearch are read as before-and-after differences, so scenarios run earlier do not
		// sway them.
		BroadPages(Check);
		DateOrders(Check);
		BroadDates(Check);
		TopRows(Check);
		FolderTopRows(Check);
		FolderTopRowsAncestorFirst(Check);
		FolderTopRowsRandom(Check);
		FolderTopRowsDeviceNames(Check);
		RandomChurn(Check);
		RecycleRestore(Check);
		RefusedOrder(Check);
		TraceNeverWaits(Check);

		Console.WriteLine($"PASS {checks} prepared Search churn checks.");
	}

	/// <summary>
	/// Same test as Sorted inside Run. The scenario methods are separate methods and cannot reach
	/// that local function.
	/// </summary>
	private static bool InOrder(NameResults result, SearchRequest request)
	{
		var page = request.Normalize();
		for (var i = 1; i < result.Hits.Length; i++)
			if (SearchPageBuilder.Compare(result.Hits[i - 1], result.Hits[i], page) > 0)
				return false;
		return true;
	}

	// A date order sorted once and changed since: rows deleted and a row
	// written among them, a bulk of writes caught up without sorting again,
	// an overflowed date log sorted again, and folder scopes across moves.
	private static void DateOrders(Action<bool, string> check)
	{
		// i % 5 picks one of five folders: 200 is Y:\A, 201 is Y:\A\S, 202 is Y:\A\T, 203 is Y:\B
		// and 204 is Y:\B\U. Row 7, for example, lands in Y:\A\T.
		static ulong FolderFor(int i) => (i % 5) switch
		{
			0 => 200,
			1 => 201,
			2 => 202,
			3 => 203,
			_ => 204,
		};

		var basis = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
		const long minute = TimeSpan.TicksPerMinute;
		var index = new VolumeIndex(@"Y:\", 6);
		index.Build(each =>
		{
			each(new(200, 6, "A", true, 0, 0, 0, basis));
			each(new(201, 200, "S", true, 0, 0, 0, basis));
			each(new(202, 200, "T", true, 0, 0, 0, basis));
			each(new(203, 6, "B", true, 0, 0, 0, basis));
			each(new(204, 203, "U", true, 0, 0, 0, basis));
			// 200 clips dated i minutes past basis, so clip-199 is the newest.
			for (var i = 0; i < 200; i++)
				each(new(5000 + (ulong)i, FolderFor(i), $"clip-{i:D3}.blend",
					false, 0, 0, 0, basis + i * minute));
		}, fallback: true);

		NameResults Query(SearchRequest request) => IndexSearch.Find(
			[index], request, _ => true, "ready", CancellationToken.None, _ => true);
		// Takes the row number rather than the id. Row 10 is id 5010.
		void Written(int i, long ticks)
		{
			index.RepairModified((ulong)(5000 + i), 0);
			index.RepairModified((ulong)(5000 + i), ticks);
		}

		var newer = new SearchRequest("clip", SearchSort.Modified, true, 0, 300);
		// Prepares the newest-first order once, and sorts is its sort count.
		Query(newer);
		var sorts = index.QuerySorts;

		// Rows 190 to 198 deleted, and an old row written to a date among them.
		for (var i = 190; i < 199; i++)
			index.Apply(new(5000 + (ulong)i, FolderFor(i), $"clip-{i:D3}.blend", false, UsnReason.Deleted, 0, 0, 0));
		// Writes clip-010 to 195 minutes, inside the gap the deletions left. Newest-first must
		// then read clip-199, clip-010, clip-189.
		Written(10, basis + 195 * minute);
		var later = Query(newer);
		check(InOrder(later, newer) && later.Hits.Take(3).Select(h => h.Name)
			.SequenceEqual(["clip-199.blend", "clip-010.blend", "clip-189.blend"])
			&& !later.Hits.Any(h => h.Name is "clip-190.blend" or "clip-195.blend")
			&& index.QuerySorts == sorts, "a row re-placed among rows that went lands exactly where its date belongs");

		// Most of the list written at once: every written row exactly in its
		// place and the order not sorted again.
		var written = new Dictionary<string, long>();
		for (var i = 0; i < 190; i++)
		{
			// i * 37 % 190 binds as (i * 37) % 190. Since 37 and 190 share no factor, rows 0 to
			// 189 get 190 distinct dates, 1000 to 1189 minutes, in shuffled order. For example, i
			// = 1 gives 1037 and i = 6 gives 1032.
			var ticks = basis + (1000 + i * 37 % 190) * minute;
			Written(i, ticks);
			written[$"clip-{i:D3}.blend"] = ticks;
		}
		var bulk = Query(newer);
		// 191 rows: clip-000 to clip-189 plus clip-199, since 190 to 198 were deleted. Each
		// written row must show the exact date recorded in written.
		check(InOrder(bulk, newer) && bulk.Hits.Length == 191
			&& bulk.Hits.Where(h => written.ContainsKey(h.Name))
				.All(h => h.ModifiedUtc?.Ticks == written[h.Name])
			&& index.QuerySorts == sorts, "190 writes to matches are caught up in bounded batches, exactly, without sorting again");

		// Writes past what the date log holds: the order is sorted again and
		// answers right, once, with the order kept.
		for (var i = 0; i < 8300; i++)
			Written(20, basis + (5000 + i) * minute);
		var overflowed = Query(newer);
		// QuerySorts == sorts + 1: this time the order was sorted again, once.
		check(InOrder(overflowed, newer) && overflowed.Hits[0].Name == "clip-020.blend"
			&& overflowed.Hits[0].ModifiedUtc?.Ticks == basis + 13299 * minute
			&& index.QuerySorts == sorts + 1,
			"an order behind an overflowed date log is sorted again and answers right");
		sorts = index.QuerySorts;
		Query(newer);
		check(index.QuerySorts == sorts, "the order sorted again is kept");

		// Scopes across folder moves: a scope inside a renamed folder, and a
		// folder moved out of a scope.
		var under = new SearchRequest("clip", SearchSort.Name, false, 0, 300) { Folder = @"Y:\A\S" };
		var outside = new SearchRequest("clip", SearchSort.Name, false, 0, 300) { Folder = @"Y:\B" };
		var before = Query(under).Hits.Length;
		var outsideBefore = Query(outside);
		// Counts the rows under Y:\B\U before U moves, so the scope's loss can be checked exactly.
		var movedMatches = outsideBefore.Hits.Count(h => h.Path.StartsWith(@"Y:\B\U\"));
		// Renaming A to A2 changes the paths of S and T below it. The old scope must find nothing,
		// and the new path must find the same number of rows.
		index.Apply(new(200, 6, "A2", true, UsnReason.Rename, 0, 0, 0));
		var afterMove = Query(under with { Folder = @"Y:\A2\S" });
		check(before > 0 && Query(under).Hits.Length == 0 && afterMove.Hits.Length == before
			&& afterMove.Hits.All(h => h.Path.StartsWith(@"Y:\A2\S\")),
			"a scope inside a moved folder no longer matches its old path; the new path has the same matches");
		// U moves from B to the root as U-out, so Y:\B must lose exactly the counted rows.
		index.Apply(new(204, 6, "U-out", true, UsnReason.Rename, 0, 0, 0));
		var afterOutside = Query(outside);
		check(movedMatches > 0 && afterOutside.Hits.Length == outsideBefore.Hits.Length - movedMatches
			&& afterOutside.Hits.All(h => h.Path.StartsWith(@"Y:\B\") && !h.Path.Contains(@"\U\")),
			"a folder moved out of a scope takes its matches with it");
	}

	// A date order over a whole drive: a folder moved, a match written and
	// a top folder renamed keep the answer exact; turning dates off drops
	// the whole-drive orders.
	private static void BroadDates(Action<bool, string> check)
	{
		var basis = new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
		// With top rows off, a broad query can be answered only from a whole-drive order, which
		// OrderBuilds counts.
		var index = new VolumeIndex(@"V:\", 7) { TopRowsEnabled = false };
		index.Build(each =>
		{
			each(new(90, 7, "top", true, 0, 0, 0, basis));
			for (var i = 0; i < 50; i++)
				each(new(100 + (ulong)i, 90, $"folder-{i:D2}", true, 0, 0, 0, basis));
			// 110,000 files spread over the 50 folders by i % 50 and dated one second apart.
			// shot-109999 is the newest.
			for (var i = 0; i < 110_000; i++)
				each(new(1000 + (ulong)i, 100 + (ulong)i % 50, $"shot-{i:D6}.png",
					false, 0, 0, 0, basis + i * 10_000_000L)); // 1 s apart
		}, fallback: true);

		NameResults Query(SearchRequest request, string dates = "ready") =>
			IndexSearch.Find([index], request, _ => true, dates, CancellationToken.None, _ => true);

		var newer = new SearchRequest("png", SearchSort.Modified, true, 0, 300);
		var plain = new SearchRequest("png", SearchSort.Name, false, 0, 300);
		var answer = Query(newer);
		check(answer.Hits.Length == 300 && answer.Hits[0].Name == "shot-109999.png" && InOrder(answer, newer),
			"a whole-drive date order answers newest first");
		// Counts builds of the whole-drive order.
		var builds = index.OrderBuilds;

		// A folder moved: the order is kept and its rows show the new path.
		index.Apply(new(101, 90, "folder-01-moved", true, UsnReason.Rename, 0, 0, 0));
		var away = Query(newer);
		check(index.OrderBuilds == builds && InOrder(away, newer)
			&& away.Hits.Select(h => h.Name).SequenceEqual(answer.Hits.Select(h => h.Name))
			&& away.Hits.Where(h => h.Name.EndsWith("01.png") || h.Name.EndsWith("51.png"))
				.All(h => h.Path.StartsWith(@"V:\top\folder-01-moved\")),
			"a whole-drive date order keeps its order through a folder move and shows the new paths");

		// An old match written: it moves to the top.
		index.RepairModified(1005, 0);
		// 2000000000000 ticks is 200,000 seconds, past the newest shot at 109,999 seconds, so
		// shot-000005 goes to the top.
		index.RepairModified(1005, basis + 2000000000000);
		var wrote = Query(newer);
		check(index.OrderBuilds == builds && wrote.Hits[0].Name == "shot-000005.png" && InOrder(wrote, newer),
			"a write moves an old match to the top of the whole-drive date order");

		// More than 20,000 rows moved with the top folder: the order is
		// built again.
		index.Apply(new(90, 7, "top-renamed", true, UsnReason.Rename, 0, 0, 0));
		var rebuilt = Query(newer);
		check(index.OrderBuilds == builds + 1 && rebuilt.Hits.Length == 300 && InOrder(rebuilt, newer)
			&& rebuilt.Hits.All(h => h.Path.StartsWith(@"V:\top-renamed\")) && rebuilt.Hits[0].Name == "shot-000005.png",
			"more than 20,000 moved rows build the whole-drive order again");

		// Turning dates off evicts the whole-drive orders and answers
		// without dates.
		Query(plain);
		builds = index.OrderBuilds;
		index.DisableDates();
		// Passes "off" as the dates state. The name order is built again once, nothing stays
		// prepared, and no row carries a date.
		var plainOff = Query(plain, "off");
		check(
			index.OrderBuilds == builds + 1 && index.PreparedQueries == 0
				&& plainOff.Hits.Length == 300 && InOrder(plainOff, plain)
				&& plainOff.Hits[0].Name == "shot-000000.png"
				&& plainOff.Hits.All(h => !h.ModifiedUtc.HasValue),
			"turning dates off evicts the whole-drive orders and answers without dates");
	}

	// The rows a query shows, path, kind and read date, in order, with its
	// count and paging.
	private static string Shown(NameResults result) =>
		string.Join('\n', result.Hits.Select(h => $"{h.Path}|{h.IsDirectory}|{h.ModifiedUtc?.Ticks}"))
		+ $"\n#{result.Total}|{result.HasMore}|{result.Offset}";

	// A broad query keeps the first rows of each order: changes that land
	// in them are shown in place, a deeper page keeps more first rows, a
	// page past them reads the whole-drive order, and rows that cannot be
	// read widen the first rows kept.
	private static void TopRows(Action<bool, string> check)
	{
		// Static, taking the index as an argument, so the same query can run on the live index and
		// on a fresh one.
		static NameResults Query(VolumeIndex index, SearchRequest request) =>
			IndexSearch.Find([index], request, _ => true, "ready", CancellationToken.None, _ => true);

		// Only rows inside folder-07 count as readable, about one in fifty.
		static bool Readable(string path) => path.Contains(@"\folder-07\");

		var basis = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
		const long second = TimeSpan.TicksPerSecond;
		// The model of the drive. Fresh builds a new index from it each call, so every change made
		// to live must also be made here.
		var entries = new Dictionary<ulong, UsnEntry>();
		for (var i = 0; i < 50; i++)
			entries[(ulong)(100 + i)] = new((ulong)(100 + i), 9, $"folder-{i:D2}", true, 0, 0, 0, basis);
		for (var i = 0; i < 110_000; i++)
			entries[(ulong)(1000 + i)] = new((ulong)(1000 + i), (ulong)(100 + i % 50), $"shot-{i:D6}.png",
				false, 0, 0, 0, basis + i * second);

		// An index built fresh from the model entries.
		VolumeIndex Fresh()
		{
			var index = new VolumeIndex(@"T:\", 9);
			index.Build(each =>
			{
				foreach (var entry in entries.Values)
					each(entry);
			}, fallback: true);
			return index;
		}

		var live = Fresh();

		// Compares rows, count and paging of live against an index built now from the model.
		bool Same(SearchRequest request) => Shown(Query(live, request)) == Shown(Query(Fresh(), request));

		// Plays a new file: its creation, a write-close record and then the date read. The model
		// gets the finished entry in one step.
		void Put(ulong file, ulong folder, string name, long ticks)
		{
			live.Apply(new(file, folder, name, false, UsnReason.Created, 0, 0, 0));
			live.Apply(new(file, folder, name, false, UsnReason.DataExtend | UsnReason.Close, 0, 0, 0));
			live.RepairModified(file, ticks);
			entries[file] = new(file, folder, name, false, 0, 0, 0, ticks);
		}

		// newest orders by date descending and all orders by name ascending, both pages of 300.
		var newest = new SearchRequest("png", SearchSort.Modified, true, 0, 300);
		var all = new SearchRequest("png", SearchSort.Name, false, 0, 300);

		var answer = Query(live, newest);
		Query(live, all);
		// TopRowBuilds == 2 means one set of first rows per order. OrderBuilds == 0 means no
		// whole-drive order was needed.
		check(answer.Hits.Length == 300 && answer.Hits[0].Name == "shot-109999.png"
			&& live.TopRowBuilds == 2 && live.OrderBuilds == 0,
			"a broad query keeps its first rows for each order, without a whole-drive order");

		// Matching files created, written, renamed and deleted.
		var queries = live.QueryBuilds;
		// 200,000 seconds is past every shot, so render-new is dated newest until 1007 is written
		// further on.
		Put(900000, 105, "render-new.png", basis + 200000 * second);
		// Dated at basis, but by name "aaa-first" sorts before every "shot-".
		Put(900001, 106, "aaa-first.png", basis);
		live.Apply(new(110998, 148, "shot-109998-v2.png", false, UsnReason.Rename, 0, 0, 0));
		entries[110998] = entries[110998] with { Name = "shot-109998-v2.png" };
		// shot-109997 becomes a .bak and stops matching "png".
		live.Apply(new(110997, 147, "shot-109997.bak", false, UsnReason.Rename, 0, 0, 0));
		entries[110997] = entries[110997] with { Name = "shot-109997.bak" };
		live.Apply(new(1005, 105, "shot-000005.png", false, UsnReason.Deleted, 0, 0, 0));
		entries.Remove(1005);
		// shot-000007 moves to 300,000 seconds, past render-new. Newest-first must now start
		// shot-000007, render-new.
		live.RepairModified(1007, 0);
		live.RepairModified(1007, basis + 300000 * second);
		entries[1007] = entries[1007] with { ModifiedTicks = basis + 300000 * second };
		var byDate = Query(live, newest);
		var byName = Query(live, all);
		// QueryBuilds is unchanged, so all six changes were fitted into the kept first rows.
		check(
			live.QueryBuilds == queries
				&& byDate.Hits.Take(2).Select(h => h.Name)
					.SequenceEqual(["shot-000007.png", "render-new.png"])
				&& byName.Hits[0].Name == "aaa-first.png"
				&& !byName.Hits.Any(h => h.Name == "shot-000005.png"),
			"matching files created, written, renamed and deleted keep a broad query's first rows and land in place"
		);

		check(
			Same(newest) && Same(all),
			"a broad query's first rows answer as a fresh index does after churn"
		);
		var widened = PreparedSearch.TopRowsWidened;
		// Offset 6000 lies beyond the first rows kept. A third build of first rows, not a
		// widening, must answer it.
		check(
			Same(newest with { Offset = 6000 }) && PreparedSearch.TopRowsWidened == widened
				&& live.TopRowBuilds == 3,
			"a deeper page keeps more first rows and answers right"
		);
		// Offset 99800 is past any first rows. The name order needs a whole-drive order, built
		// once here.
		check(
			Same(all with { Offset = 99800 }) && live.OrderBuilds == 1,
			"a page past every row a query keeps reads the whole-drive order and answers right"
		);

		// With only folder-07 readable, most kept rows are dropped. The check asks for the full
		// 300 rows and a widening of the first rows kept.
		var limited = IndexSearch.Find([live], newest, _ => true, "ready", CancellationToken.None, Readable);
		var expected = IndexSearch.Find([Fresh()], newest, _ => true, "ready", CancellationToken.None, Readable);
		check(
			Shown(limited) == Shown(expected) && limited.Hits.Length == 300
				&& PreparedSearch.TopRowsWidened > widened,
			"rows the user cannot read widen the first rows kept, and the page is exact"
		);
	}

	// A query by Folder keeps its first rows: files and folders created,
	// renamed, moved, sent to the Recycle Bin and restored, and folders the
	// index never saw, each answer as the model sorts them, both ways.
	private static void FolderTopRows(Action<bool, string> check)
	{
		// folderIds maps each relative path, such as a\b, to its id, so later steps can find
		// folders by name.
		var drive = new FolderDrive();
		var folderIds = new Dictionary<string, ulong>(StringComparer.Ordinal);
		// The folder's own name is the last segment of its relative path: "deep\one\two" is named
		// "two".
		ulong AddFolder(string relative, ulong parent) =>
			folderIds[relative] = drive.Add(parent, relative.Split('\\')[^1], true);

		// "a", "a b", "a.b" and "a\b" sort next to each other. Ignoring case, space sorts before
		// '.', and '.' before '\', so their folder keys order F:\a, F:\a b, F:\a.b, F:\a\b.
		var a = AddFolder("a", FolderDrive.RootFile);
		AddFolder("a b", FolderDrive.RootFile);
		AddFolder("a.b", FolderDrive.RootFile);
		AddFolder(@"a\b", a);
		// Pics and PICS differ only in case, so their folder keys tie and name, then path, then
		// ordinal path break the tie.
		AddFolder("Pics", FolderDrive.RootFile);
		AddFolder("PICS", FolderDrive.RootFile);
		// A folder whose own name contains "png" is itself a match, listed as a directory.
		AddFolder("png-exports", FolderDrive.RootFile);
		var deep = AddFolder("deep", FolderDrive.RootFile);
		var one = AddFolder(@"deep\one", deep);
		var two = AddFolder(@"deep\one\two", one);
		AddFolder(@"deep\one\two\three", two);
		for (var i = 0; i < 60; i++)
		{
			var folder = AddFolder($"f-{i:D3}", FolderDrive.RootFile);
			AddFolder($@"f-{i:D3}\inner", folder);
		}
		// The model's PathOf gives null for anything below a root folder starting with '$', so
		// files in here never reach the expected rows.
		var bin = drive.Add(FolderDrive.RootFile, "$Recycle.Bin", true);
		var user = drive.Add(bin, "S-1-5-21-1001", true);
		// A folder already in the Recycle Bin when the index is built. It is restored later.
		var binned = drive.Add(user, "$R0BASE", true);
		var folders = folderIds.Values.ToList();
		for (var i = 0; i < 5; i++)
			drive.Add(binned, $"binned-{i}.png", false);
		// Each of the 131 named folders gets 23 png files and one note.txt. Every fourth name (i =
		// 0, 4, …, 20) starts "Img-", so case varies within a folder.
		for (var f = 0; f < folders.Count; f++)
		{
			for (var i = 0; i < 23; i++)
			{
				drive.Add(folders[f], (i % 4 == 0 ? "Img-" : "img-") + $"{i:D3}.png", false);
				if (i == 0)
					drive.Add(folders[f], "note.txt", false);
			}
		}
		// Two single files that later move across folders: solo-out from the early a\b to f-041,
		// and solo-in from f-040 to a.b.
		var soloOut = drive.Add(folderIds[@"a\b"], "solo-out.png", false);
		var soloIn = drive.Add(folderIds["f-040"], "solo-in.png", false);
		// Row limit 1000 and top-row floor 64 for the index built from every model entry.
		drive.Build(drive.Model.Values.ToList(), 1000, 64);
		var index = drive.Index;
		var model = drive.Model;
		// Counted over the whole model, including the five files in the Recycle Bin that are never
		// shown.
		var matches = model.Values.Count(e => e.Name.Contains("png", StringComparison.OrdinalIgnoreCase));

		// Pages of 50 in folder order, ascending and descending.
		var ascending = new SearchRequest("png", SearchSort.Folder, false, 0, 50);
		var descending = ascending with { Descending = true };
		// Holds the first mismatch. Later Pages calls still run but cannot overwrite it, because
		// ??= assigns only while it is null.
		string difference = null;

		// The pages both ways at these offsets, or at 0 and 50, against the
		// model; the first difference is kept.
		bool Pages(string step, params int[] offsets)
		{
			// With no offsets given, offsets 0 and 50 are asked in both directions, four pages in
			// all.
			var pages = new[] { ascending, descending }.SelectMany(r =>
				(offsets.Length == 0 ? new[] { 0, 50 } : offsets).Select(o => r with { Offset = o }));
			difference ??= drive.Differs(step, pages);
			return difference == null;
		}

		// Paths holding device names, with an extension, a trailing space or a superscript digit.
		// The checks below require all of them to be refused by PlainFolder.
		string[] devices = [@"F:\a\con", @"F:\a\con.txt", @"F:\nul\x", @"F:\COM1", @"F:\lpt9.log\x", @"F:\Aux .x\y", @"F:\com¹", @"F:\PRN.tar.gz"];
		// Edge paths: the root, spaces, trailing dots, dot-only names, non-ASCII letters, and
		// look-alikes such as cons, com10, conx.txt and lpt that are not device names.
		string[] paths =
		[
			@"F:\", @"F:\a", @"F:\a b\c", @"F:\dots.\x", @"F:\x\dots.", @"F:\space \x", @"F:\...\x", @"F:\Ä\ß",
			@"F:\.hidden\x", @"F:\cons", @"F:\com10\x", @"F:\a\conx.txt", @"F:\lpt", .. devices,
		];
		// Keys made from a path without a full path lookup must equal Paths.Parent. That holds for
		// a folder taken as a parent, for a file in it, and for a file named with a trailing dot.
		check(paths.All(s =>
				VolumeIndex.FolderSortKey(s) == Paths.Parent(Path.Join(s, "x"))
				&& VolumeIndex.RowFolderKey(Path.Join(s, "n.png")) == Paths.Parent(Path.Join(s, "n.png"))
				&& VolumeIndex.RowFolderKey(Path.Join(s, "n.")) == Paths.Parent(Path.Join(s, "n."))),
			"Folder sort keys made without a full path equal Paths.Parent");
		check(devices.All(s => !VolumeIndex.PlainFolder(s))
				&& VolumeIndex.PlainFolder(@"F:\cons") && VolumeIndex.PlainFolder(@"F:\com10\x"),
			"a path with a device name in it (con, nul, COM1, lpt9.log) never takes the plain-key shortcut");

		// Baseline for the number of folder keys made while selecting.
		var keys = index.SelectionFolderKeys;
		var topRows = index.TopRowBuilds;
		var firstPages = Pages("first pages");
		var directories = model.Values.Count(e => e.Directory);
		// TopRowBuilds rises by two, one per direction, and no whole-drive order is built.
		check(firstPages && index.TopRowBuilds == topRows + 2 && index.OrderBuilds == 0,
			$"broad pages by Folder, both directions, answer from top rows and equal the model's ({matches} matches)");
		// The keys made stay within twice the folder count and under a tenth of the matches, so
		// keys are made per folder, not per match.
		check(index.SelectionFolderKeys - keys <= 2 * directories && index.SelectionFolderKeys - keys < matches / 10,
			$"selecting top rows by Folder makes a path a folder, not one a match ({index.SelectionFolderKeys - keys} for {directories} folders, {matches} matches)");
		topRows = index.TopRowBuilds;
		// Offset 600 is deeper than the first rows kept so far. More first rows are built, still
		// with no whole-drive order.
		check(Pages("a deep page", 600) && index.TopRowBuilds > topRows && index.OrderBuilds == 0,
			"a deep page by Folder keeps more first rows and is exact");
		// Offset 1200 lies past the 1000-row limit, so the whole-drive order is read.
		check(Pages("past every row kept", 1200) && index.OrderBuilds > 0,
			"a page past every row a query keeps reads the whole-drive order and is exact");

		var builds = index.QueryBuilds;
		// new-first.png lands in the early folder "a" and new-late.png in f-030, near the end
		// ascending.
		drive.Create(a, "new-first.png");
		drive.Create(folderIds["f-030"], "new-late.png");
		var note = model.Values.First(e => e.Parent == folderIds["a b"] && e.Name == "note.txt").File;
		// note.txt in "a b" gains a .png name and becomes a match. img-005.png in "a" becomes .txt
		// and stops being one.
		drive.Rename(note, folderIds["a b"], "note-now.png");
		var image = model.Values.First(e => e.Parent == a && e.Name == "img-005.png").File;
		drive.Rename(image, a, "img-005.txt");
		drive.Rename(soloIn, folderIds["a.b"], "solo-in.png");
		drive.Rename(soloOut, folderIds["f-041"], "solo-out.png");
		// QueryBuilds is unchanged: every file change fitted into the kept first rows.
		check(Pages("files created, renamed and moved") && index.QueryBuilds == builds,
			"files created, renamed in and out and moved between folders keep the top rows by Folder and land in place");

		// "f-030-renamed" still sorts between f-029 and f-031, because '0' before '1' decides
		// first. The folder keeps its place.
		drive.Rename(folderIds["f-030"], FolderDrive.RootFile, "f-030-renamed");
		check(Pages("a folder renamed after the bound") && index.QueryBuilds == builds,
			"a folder renamed to a place after the first row left out, both ways, keeps the top rows");
		// '0' sorts before every letter, so "0-early" becomes the first folder ascending. This
		// time the folder crosses the kept rows' bound and is taken in by a new selection.
		drive.Rename(folderIds["f-045"], FolderDrive.RootFile, "0-early");
		check(Pages("a folder renamed across the bound") && index.QueryBuilds > builds,
			"a folder renamed into the first rows is taken in");
		// "zz-a" moves "a" and its sub-folder a\b to the end ascending and near the front
		// descending.
		drive.Rename(a, FolderDrive.RootFile, "zz-a");
		check(Pages("a folder renamed out of the first rows"),
			"a folder renamed out of the first rows ascending and into them descending");
		// f-050 moves under deep\one with the same name, so its key becomes F:\deep\one\f-050.
		drive.Rename(folderIds["f-050"], one, "f-050");
		check(Pages("a folder moved under another"),
			"a folder moved under another, into the first rows");

		// Offset 947 descending is the page just before the first row left out.
		// ForgetQueriesForTests drops what was prepared, so FromPrepared has to prepare again.
		var beforeBound = descending with { Offset = 947 };
		index.ForgetQueriesForTests();
		check(drive.FromPrepared(beforeBound),
			"the page before the first row left out by Folder descending is read from the rows kept");
		// Null when the descending query kept no top rows, which the else branch fails.
		var bound = index.TopRowsBoundForTests(descending);
		if (bound is not null)
		{
			var boundFolder = Paths.Parent(bound.Path);
			var parentPath = FolderDrive.ParentOf(boundFolder);
			var leaf = boundFolder[(boundFolder.LastIndexOf('\\') + 1)..];
			// A parent path of three characters or fewer is the root, "F:\". Otherwise the folder
			// whose model path equals it is looked up.
			var parent = parentPath.Length <= 3
				? FolderDrive.RootFile
				: folderIds.FirstOrDefault(p => drive.PathOf(p.Value) == parentPath).Value;
			check(leaf.Length > 1 && parent != 0, $"the descending bound's folder can be prefixed ({boundFolder})");
			builds = index.QueryBuilds;
			// Renames f-010 into the bound's parent with the bound folder's name minus its last
			// character, which sorts just before the bound's folder. If that folder were
			// F:\f-020\inner, f-010 would become F:\f-020\inne.
			drive.Rename(folderIds["f-010"], parent, leaf[..^1]);
			// Only the page just before the bound is compared here. The ??= keeps any earlier
			// mismatch.
			difference ??= drive.Differs("a folder renamed to a prefix of the bound's folder", [beforeBound]);
			check(difference == null,
				$"a folder renamed to a prefix of the first row left out's folder ({boundFolder}): the page before that row equals the model's: {difference}");
			check(index.QueryBuilds > builds && drive.FromPrepared(beforeBound),
				$"a folder renamed to a prefix of the first row left out's folder ({boundFolder}) is not kept descending; the page before that row is read from rows kept");
			check(Pages("a folder renamed to a prefix of the bound's folder", 0, 50, 947),
				"after a folder renamed to a prefix of the bound's folder, every page both ways is exact");
		}
		else
			check(false, "a descending Folder query keeps top rows");

		var recycled = model.Values.First(e => e.Parent == folderIds["a.b"] && e.Name == "img-001.png").File;
		// The file moves into the bin's user folder as $R1.png. The model then hides it, because
		// its root folder starts with '$'.
		drive.Rename(recycled, user, "$R1.png");
		var sent = Pages("a file sent to the Recycle Bin");
		drive.Rename(recycled, folderIds["a.b"], "img-001.png");
		check(sent && Pages("a file restored from the Recycle Bin"),
			"a matching file sent to the Recycle Bin and restored");
		// The whole folder, with its 23 matches, goes to the bin and comes back.
		drive.Rename(folderIds["a.b"], user, "$R2");
		var sentFolder = Pages("a folder sent to the Recycle Bin");
		drive.Rename(folderIds["a.b"], FolderDrive.RootFile, "a.b");
		check(sentFolder && Pages("a folder restored from the Recycle Bin"),
			"a folder holding matches sent to the Recycle Bin and restored");
		// This folder sat in the bin when the index was built. Restored to the root as
		// "0-restored", its five files sort first.
		drive.Rename(binned, FolderDrive.RootFile, "0-restored");
		check(Pages("a folder from before the read restored", 0, 50, 600),
			"a folder in the Recycle Bin when the file table was read, restored into the first rows");

		// Asked for its effect only, so the QueryBuilds baseline below starts from prepared pages.
		// A mismatch is still kept in difference.
		Pages("before a new folder", 0, 50, 947);
		builds = index.QueryBuilds;
		// Made under f-030's id, now f-030-renamed. Neither the new folder nor its two files may
		// force a new selection.
		var made = drive.Create(folderIds["f-030"], "made-now", true);
		drive.Create(made, "made-0.png");
		drive.Create(made, "made-1.png");
		check(Pages("a new folder", 0, 50, 947) && index.QueryBuilds == builds,
			"a folder made since the read, with matches, keeps the top rows by Folder");

		// Files created in a folder the index never saw, then the folder
		// first recorded without its creation.
		var unseen = drive.Next++;
		for (var i = 0; i < 30; i++)
			drive.Create(unseen, $"unseen-{i:D2}.png");
		var neverSeen = Pages("matches in a folder never seen", 0, 50, 947);
		// The folder enters the model and the index together as a write-close record, not a
		// creation, named to sort first.
		drive.Model[unseen] = new(unseen, FolderDrive.RootFile, "0-unseen", true, 0, 0, 0, 0);
		index.Apply(new(unseen, FolderDrive.RootFile, "0-unseen", true, UsnReason.DataExtend | UsnReason.Close, 0, 0, 0));
		var recorded = Pages("a folder never seen, first recorded at the start", 0, 50, 947);
		// "zzzz-unseen" sends the same 30 matches to the end ascending and the front descending.
		drive.Rename(unseen, FolderDrive.RootFile, "zzzz-unseen");
		check(neverSeen && recorded && Pages("a folder never seen, then moved to the end", 0, 50, 947),
			"a folder the index never knew, first recorded without its creation, brings its matches into the first rows both ways");
		// Printed after all checks so the first mismatch can be read, even when the check that
		// failed names only its step.
		if (difference != null)
			Console.WriteLine(difference);
	}

	// Matches in an ancestor of the bound's folder, a sibling and a
	// sub-folder, read in every order, answer as the model sorts them.
	private static void FolderTopRowsAncestorFirst(Action<bool, string> check)
	{
		// Three read orders for the same four folders. The files of the first folder listed reach
		// the index first: the empty string is F:\a, and the others are m, z and m\d under it.
		foreach (var order in new[]
		{
			new[] { "m", "", "z", @"m\d" },
			new[] { "z", "", "m", @"m\d" },
			new[] { @"m\d", "", "z", "m" },
		})
		{
			var drive = new FolderDrive();
			var top = drive.Add(FolderDrive.RootFile, "a", true);
			var m = drive.Add(top, "m", true);
			var z = drive.Add(top, "z", true);
			var d = drive.Add(m, "d", true);
			var ids = new Dictionary<string, ulong> { [""] = top, ["m"] = m, ["z"] = z, [@"m\d"] = d };
			// Taken while only the folders exist, so the files below are added in the chosen
			// folder order.
			var entries = drive.Model.Values.ToList();
			foreach (var folder in order)
			{
				for (var i = 0; i < 400; i++)
				{
					// Files are named after the folder key's last character, or "a" for the top.
					// For example, m\d gives d-000.png to d-399.png.
					var file = drive.Add(ids[folder], $"{(folder.Length == 0 ? "a" : folder[^1..])}-{i:D3}.png", false);
					entries.Add(drive.Model[file]);
				}
			}
			// 1600 matches against a row limit of 1000, so offset 1200 lies past the kept rows and
			// offset 947 just before the bound.
			drive.Build(entries, 1000, 64);
			var pages = new[] { false, true }.SelectMany(descending =>
				new[] { 0, 50, 947, 1200 }.Select(offset =>
					new SearchRequest("png", SearchSort.Folder, descending, 0, 50) { Offset = offset }));
			var difference = drive.Differs("files met " + string.Join(", ", order.Select(f => @"F:\a\" + f)), pages);
			check(difference == null,
				$"matches in an ancestor of the bound's folder met first, then a sibling and a sub-folder that sort before the bound, both ways: {difference}");
			// method group: each offset-947 page must be answered from the kept rows.
			check(pages.Where(p => p.Offset == 947).All(drive.FromPrepared),
				"the page before the first row left out is read from the rows kept");
		}
	}

	// A drive with a device-named folder answers by Folder without top rows;
	// look-alike names keep them; a device-named folder created, renamed or
	// first recorded drops them.
	private static void FolderTopRowsDeviceNames(Action<bool, string> check)
	{
		// Pages of 20 at offsets 0, 20 and 177, both ways. 177 plus 20 still fits in the 240 or
		// 300 rows these drives hold.
		var pages = new[] { false, true }.SelectMany(descending =>
			new[] { 0, 20, 177 }.Select(offset =>
				new SearchRequest("png", SearchSort.Folder, descending, 0, 20) { Offset = offset })).ToArray();

		// Finds a folder's id by its model path. It throws if no folder has that path.
		static ulong FolderId(FolderDrive drive, string path) =>
			drive.Model.Values.First(n => n.Directory && drive.PathOf(n.File) == path).File;

		// con under a and nul.txt under b are device-named folders read at build time.
		var device = DeviceDrive("a", @"a\con", "b", @"b\nul.txt", "z");
		var builds = device.Index.TopRowBuilds;
		// TopRowBuilds stays unchanged and no page comes from prepared rows, yet every page still
		// matches the model.
		check(device.Differs("a device-named folder in the read", pages) == null
				&& device.Index.TopRowBuilds == builds && !pages.Any(device.FromPrepared),
			"a drive with a device-named folder answers by Folder like the model, both ways, without top rows");

		// cons and com10 only look like device names, so top rows are built and every page is read
		// from them.
		var alike = DeviceDrive("a", @"a\cons", "b", @"b\com10", "z");
		builds = alike.Index.TopRowBuilds;
		check(alike.Differs("look-alike names", pages) == null
				&& alike.Index.TopRowBuilds > builds && pages.All(alike.FromPrepared),
			"folders named cons and com10 keep top rows by Folder");

		foreach (var how in new[] { "created", "renamed", "first recorded" })
		{
			// Starts with no device name. The before check prepares top rows so the drop can be
			// seen.
			var drive = DeviceDrive("a", @"a\m", "b", "z");
			check(drive.Differs("before", pages) == null && pages.All(drive.FromPrepared),
				"top rows by Folder are kept before a device-named folder is " + how);
			// Must be above 0, so the drop to 0 below shows the new folder evicting what was kept.
			var prepared = drive.Index.PreparedQueries;
			ulong folder;
			if (how == "created")
				folder = drive.Create(FolderId(drive, @"F:\a"), "CON", true);
			else if (how == "renamed")
			{
				folder = FolderId(drive, @"F:\a\m");
				// a\m is renamed lpt1.txt and moved under b.
				drive.Rename(folder, FolderId(drive, @"F:\b"), "lpt1.txt");
			}
			else
			{
				folder = drive.Next++;
				// "aux" reaches the model and the index as a write-close record, without a
				// creation.
				drive.Model[folder] = new(folder, FolderId(drive, @"F:\z"), "aux", true, 0, 0, 0, 0);
				drive.Index.Apply(new(folder, FolderId(drive, @"F:\z"), "aux", true, UsnReason.DataExtend | UsnReason.Close, 0, 0, 0));
			}
			check(prepared > 0 && drive.Index.PreparedQueries == 0,
				$"a device-named folder {how} drops the top rows by Folder kept ({prepared} before)");
			// Thirty matches inside the device-named folder, so the pages have rows to list from
			// it.
			for (var i = 0; i < 30; i++)
				drive.Create(folder, $"dev-{i:D2}.png");
			builds = drive.Index.TopRowBuilds;
			check(drive.Differs("a device-named folder " + how, pages) == null
					&& drive.Index.TopRowBuilds == builds && !pages.Any(drive.FromPrepared),
				"after a device-named folder is " + how + ", Folder answers like the model without top rows");
		}
	}

	// Over 300 random drives, read in random orders, with random churn of
	// files and folders through the Recycle Bin and back, every Folder page
	// both ways equals the model's sort and page of the model rows.
	private static void FolderTopRowsRandom(Action<bool, string> check)
	{
		// 300 drives, one per seed. Only the first 24 are churned.
		const int Drives = 300;
		// Folder names chosen to sort close: punctuation, case-only differences, umlauts, and
		// "png", which makes the folder itself a match.
		string[] names = ["a", "a b", "a.b", "ab", "a-b", "A", "aB", "a0", "m", "M", "z", "Z", "ä", "Ä", "png", "a~"];
		var watch = Stopwatch.StartNew();
		var pagesAsked = 0;
		var steps = 0;
		for (var seed = 1; seed <= Drives; seed++)
		{
			// Each seed gives the same drive and churn on every run, so a reported seed and step
			// can be replayed.
			var random = new Random(seed * 7919 + 2026);
			var drive = new FolderDrive();
			var folders = new List<ulong>();

			// How many folders are above this one, up to the root.
			int Depth(ulong folder)
			{
				// Stops after 64 steps, or when an ancestor is missing from the model.
				var depth = 0;
				while (folder != FolderDrive.RootFile && drive.Model.TryGetValue(folder, out var entry) && depth < 64)
				{
					depth++;
					folder = entry.Parent;
				}
				return depth;
			}

			// Compares names exactly, with case, so "a" and "A" may sit side by side here.
			// ChurnDrive.Free ignores case.
			bool Free(ulong parent, string name) =>
				!drive.Model.Values.Any(e => e.Parent == parent && e.Name == name);

			string FreeName(ulong parent, IReadOnlyList<string> choices)
			{
				// Up to eight random tries. Null when none was free, and the caller then skips the
				// step.
				for (var i = 0; i < 8; i++)
				{
					var name = choices[random.Next(choices.Count)];
					if (Free(parent, name))
						return name;
				}
				return null;
			}

			// The root one time in six, or whenever no folder exists yet.
			ulong AnyFolder() =>
				random.Next(6) != 0 && folders.Count != 0 ? folders[random.Next(folders.Count)] : FolderDrive.RootFile;

			// Seven in eight are png names from seven letters and 60 numbers, such as "Z-07.png".
			// The rest are note .txt files that never match.
			string FileName() =>
				random.Next(8) != 0
					? $"{"abmzAMZ"[random.Next(7)]}-{random.Next(60):D2}.png"
					: $"note-{random.Next(1000)}.txt";

			for (var count = random.Next(6, 24); count > 0; count--)
			{
				var parent = AnyFolder();
				// A new folder goes only under the root or under a folder fewer than four levels
				// deep.
				if (parent == FolderDrive.RootFile || Depth(parent) < 4)
				{
					var name = FreeName(parent, names);
					if (name != null)
						folders.Add(drive.Add(parent, name, true));
				}
			}
			var bin = drive.Add(FolderDrive.RootFile, "$Recycle.Bin", true);
			var user = drive.Add(bin, "S-1-5-21-1001", true);
			var binned = drive.Add(user, "$R0", true);
			// Up to 29 files already in the bin when the index is built.
			for (var count = random.Next(0, 30); count > 0; count--)
			{
				var name = FileName();
				if (Free(binned, name))
					drive.Add(binned, name, false);
			}
			for (var count = random.Next(240, 420); count > 0; count--)
			{
				var folder = AnyFolder();
				var name = FileName();
				if (Free(folder, name))
					drive.Add(folder, name, false);
			}

			// The read order: shuffled, folder by folder, or folders taken in
			// random runs.
			var groups = drive.Model.Values.GroupBy(e => e.Parent)
				.Select(g => g.OrderBy(_ => random.Next()).ToList())
				.OrderBy(_ => random.Next())
				.ToList();
			var order = new List<UsnEntry>();
			// Picks one of three read orders: fully shuffled, folder by folder, or runs of 1 to 20
			// entries taken from random folders.
			switch (random.Next(3))
			{
				case 0:
					order.AddRange(drive.Model.Values.OrderBy(_ => random.Next()));
					break;
				case 1:
					foreach (var group in groups)
						order.AddRange(group);
					break;
				default:
					while (groups.Count > 0)
					{
						var group = groups[random.Next(groups.Count)];
						var take = Math.Min(group.Count, random.Next(1, 21));
						order.AddRange(group.Take(take));
						group.RemoveRange(0, take);
						if (group.Count == 0)
							groups.Remove(group);
					}
					break;
			}
			// Row limit 200 and floor 16, low enough that the offset-177 pages reach the bound.
			drive.Build(order, 200, 16);

			var binnedFolders = new List<ulong> { binned };
			var binnedFiles = new List<(ulong file, ulong parent, string name)>();
			var next = 1;
			var step = "first pages";
			// Round 0 only checks the first pages. The first 24 seeds then run 12 churn rounds
			// each.
			for (var round = 0; round <= (seed <= 24 ? 12 : 0); round++)
			{
				if (round > 0)
				{
					steps++;
					// Leaves out files directly in the bin's user folder, but keeps files inside
					// binned folders.
					var files = drive.Model.Values.Where(e => !e.Directory && e.Parent != user).Select(e => e.File).ToList();
					// When a case's when-guard fails, control falls to default, which makes a new
					// folder instead.
					switch (random.Next(10))
					{
						case 0:
						{
							// One time in five the file is created inside a binned folder, where
							// the model hides it.
							var parent = random.Next(5) == 0 && binnedFolders.Count > 0
								? binnedFolders[random.Next(binnedFolders.Count)]
								: AnyFolder();
							var name = FileName();
							if (Free(parent, name))
							{
								drive.Create(parent, name);
								step = $"file {name} created";
							}
							break;
						}
						case 1 when files.Count > 0:
						{
							var file = files[random.Next(files.Count)];
							var name = FileName();
							var parent = drive.Model[file].Parent;
							if (Free(parent, name))
							{
								drive.Rename(file, parent, name);
								step = "file renamed to " + name;
							}
							break;
						}
						case 2 when files.Count > 0:
						{
							var file = files[random.Next(files.Count)];
							var folder = AnyFolder();
							var name = drive.Model[file].Name;
							if (Free(folder, name))
							{
								drive.Rename(file, folder, name);
								step = $"file {name} moved to {drive.PathOf(folder) ?? "(not shown)"}";
							}
							break;
						}
						case 3 when folders.Count > 0:
						{
							var folder = folders[random.Next(folders.Count)];
							var parent = drive.Model[folder].Parent;
							var name = FreeName(parent, names);
							if (name != null)
							{
								var was = drive.PathOf(folder) ?? "(not shown)";
								drive.Rename(folder, parent, name);
								step = $"folder {was} renamed to {name}";
							}
							break;
						}
						case 4 when folders.Count > 0:
						{
							var folder = folders[random.Next(folders.Count)];
							var parent = AnyFolder();
							var name = drive.Model[folder].Name;
							// Within stops a folder from moving into itself or below itself.
							if (!drive.Within(parent, folder) && Free(parent, name))
							{
								var was = drive.PathOf(folder) ?? "(not shown)";
								drive.Rename(folder, parent, name);
								step = $"folder {was} moved to {drive.PathOf(folder) ?? "(not shown)"}";
							}
							break;
						}
						case 5 when folders.Count > 0:
						{
							var folder = folders[random.Next(folders.Count)];
							var was = drive.PathOf(folder) ?? "(not shown)";
							// The $R name is unique per drive through next.
							drive.Rename(folder, user, $"$R{next++}");
							binnedFolders.Add(folder);
							step = $"folder {was} sent to the Recycle Bin";
							break;
						}
						case 6 when binnedFolders.Count > 0:
						{
							var folder = binnedFolders[random.Next(binnedFolders.Count)];
							var parent = AnyFolder();
							if (!drive.Within(parent, folder))
							{
								var name = FreeName(parent, names);
								if (name != null)
								{
									drive.Rename(folder, parent, name);
									binnedFolders.Remove(folder);
									// The folder is added back to the folder list only if it is
									// missing, so the list never holds it twice.
									if (!folders.Contains(folder))
										folders.Add(folder);
									step = "folder restored from the Recycle Bin to " + (drive.PathOf(folder) ?? "(not shown)");
								}
							}
							break;
						}
						case 7 when files.Count > 0:
						{
							var file = files[random.Next(files.Count)];
							var entry = drive.Model[file];
							drive.Rename(file, user, $"$R{next++}.png");
							// Keeps the original parent and name so case 8 can restore the file
							// there.
							binnedFiles.Add((file, entry.Parent, entry.Name));
							step = $"file {entry.Name} sent to the Recycle Bin";
							break;
						}
						case 8 when binnedFiles.Count > 0:
						{
							var (file, parent, name) = binnedFiles[random.Next(binnedFiles.Count)];
							// A restore happens only while the old name is still free in its old
							// folder.
							if (Free(parent, name))
							{
								drive.Rename(file, parent, name);
								binnedFiles.RemoveAll(b => b.file == file);
								step = $"file {name} restored";
							}
							break;
						}
						case 9 when files.Count > 0:
						{
							var file = files[random.Next(files.Count)];
							// The step text is built before the delete, while the model still
							// holds the name.
							step = $"file {drive.Model[file].Name} deleted";
							drive.Delete(file);
							break;
						}
						default:
						{
							// Nothing to change of that kind: a folder is made,
							// with a few files in it.
							var parent = AnyFolder();
							var name = FreeName(parent, names);
							if (name != null && (parent == FolderDrive.RootFile || Depth(parent) < 4))
							{
								var made = drive.Create(parent, name, true);
								folders.Add(made);
								for (var count = random.Next(1, 6); count > 0; count--)
								{
									var file = FileName();
									if (Free(made, file))
										drive.Create(made, file);
								}
								step = $"folder {drive.PathOf(made) ?? "(not shown)"} made";
							}
							break;
						}
					}
				}
				// Four pages per step: offsets 0 and 177, 20 rows, both directions.
				var pages = new[] { false, true }.SelectMany(descending =>
					new[] { 0, 177 }.Select(offset =>
						new SearchRequest("png", SearchSort.Folder, descending, 0, 20) { Offset = offset }));
				pagesAsked += 4;
				var difference = drive.Differs($"seed {seed}, step {round} ({step})", pages);
				// check(false, …) throws, so the first drive and step that differ end the run.
				if (difference != null)
					check(false, "random Folder top rows: " + difference);
			}
		}
		// One passed check stands for the whole random run.
		check(true, "random Folder top rows");
		Console.WriteLine($"Random Folder top rows: {Drives} drives, {steps} churn steps, {pagesAsked} pages equal the model's in {watch.ElapsedMilliseconds} ms.");
	}

	// Two drives churned at random, with changes landing while a query
	// selects or sorts: every page of every query equals an index built
	// fresh and, where it can be worked out, the model's own sort.
	private static void RandomChurn(Action<bool, string> check)
	{
		// Fixed seed, so the same churn and the same compared pages come on each run.
		var random = new Random(20261120);
		var basis = new DateTime(2026, 4, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
		const long minute = TimeSpan.TicksPerMinute;
		// Also feeds unique names for renamed, restored and made folders.
		var renames = 0;

		// A mix of names. Some hold "png" in different places or cases (Shot-…PNG, a_png-…,
		// ab-png-…, the bare "png", non-ASCII names), and a .txt holds "png" inside it. Others
		// never match: .dll, .jpg, .dat.
		string RandomName() => random.Next(17) switch
		{
			0 or 1 or 2 => $"shot-{random.Next(200):D3}.png",
			3 => "icon.png",
			4 => $"Shot-{random.Next(200):D3}.PNG",
			5 => $"png-sheet-{random.Next(1000)}.txt",
			6 => $"lib{random.Next(40)}.dll",
			7 => "png",
			8 => $"render-{random.Next(5000)}.png",
			9 => $"photo-{random.Next(500)}.jpg",
			10 => $"a_png-{random.Next(300)}.png",
			11 => $"ab-png-{random.Next(300)}.png",
			12 => $"Šešėlis-{random.Next(300)}.png",
			13 => $"ÄÖ-{random.Next(300)}.PNG",
			14 => $"naïve_{random.Next(300)}.jpg",
			_ => $"item-{random.Next(100000)}.dat",
		};

		// Mostly a spread of dates, some all the same, a few unknown.
		long RandomTicks() =>
			random.Next(25) == 0 ? 0
			: random.Next(6) == 0 ? basis + 77 * minute
			: basis + random.Next(100000) * minute;

		ChurnDrive NewDrive(string root, ulong rootFile)
		{
			var drive = new ChurnDrive { Root = root, RootFile = rootFile };
			// Five root folders Top0 to Top4, each with sub-0 to sub-2.
			for (var t = 0; t < 5; t++)
			{
				var top = drive.Next++;
				drive.Put(new(top, rootFile, $"Top{t}", true, 0, 0, 0, 0));
				drive.Tops.Add(top);
				for (var s = 0; s < 3; s++)
				{
					var sub = drive.Next++;
					drive.Put(new(sub, top, $"sub-{s}", true, 0, 0, 0, 0));
					drive.Subs.Add(sub);
				}
			}
			var bin = drive.Next++;
			drive.Put(new(bin, rootFile, "$Recycle.Bin", true, 0, 0, 0, 0));
			drive.BinUser = drive.Next++;
			drive.Put(new(drive.BinUser, bin, "S-1-5-21-1001", true, 0, 0, 0, 0));
			var binned = drive.Next++;
			drive.Put(new(binned, drive.BinUser, "$R0BASE", true, 0, 0, 0, 0));
			drive.BinnedFolders.Add(binned);
			// Six png files inside the bin folder, hidden from answers but present in the index.
			for (var i = 0; i < 6; i++)
			{
				var file = drive.Next++;
				drive.Put(new(file, binned, $"a-photo-{i}.png", false, 0, 0, 0, basis + i * minute));
				drive.Files.Add(file);
			}
			for (var i = 0; i < 900; i++)
			{
				var sub = drive.Subs[random.Next(drive.Subs.Count)];
				var name = RandomName();
				// ChurnDrive.Free ignores case, so a name is skipped when any case of it is taken.
				if (drive.Free(sub, name))
				{
					var file = drive.Next++;
					drive.Put(new(file, sub, name, false, 0, 0, 0, RandomTicks()));
					drive.Files.Add(file);
				}
			}
			// Live starts as a fresh build of the model. Its limits are then lowered so 900 files
			// are enough to reach top rows, widening and the query cap.
			drive.Live = drive.Fresh();
			drive.Live.RowLimit = 400;
			drive.Live.TopRowsFloor = 32;
			drive.Live.QueryCountMaximum = 32;
			return drive;
		}

		// A sub-folder three times in four, otherwise a root folder.
		ulong AnyFolder(ChurnDrive d) =>
			random.Next(4) != 0 ? d.Subs[random.Next(d.Subs.Count)] : d.Tops[random.Next(d.Tops.Count)];

		void Create(ChurnDrive d, ulong file, ulong folder, string name, long? ticks = null)
		{
			d.Live.Apply(new(file, folder, name, false, UsnReason.Created, 0, 0, 0));
			// The model entry starts undated. WriteFile then dates both the index and the model.
			d.Put(new(file, folder, name, false, 0, 0, 0, 0));
			d.Files.Add(file);
			WriteFile(d, file, ticks ?? RandomTicks());
		}

		// New matches dated after every other row.
		void Burst(ChurnDrive d, int count)
		{
			// d.Next++ is evaluated first, so the name uses the next value. Dates of 200,000+
			// minutes are past every RandomTicks date, so these rows go to the top newest-first.
			for (var i = 0; i < count; i++)
				Create(d, d.Next++, d.Subs[random.Next(d.Subs.Count)], $"0burst-{d.Next}.png",
					basis + (200000L + (long)d.Next) * minute);
		}

		// Two drives, Z:\ with root 8 and Y:\ with root 9. Every query runs over both.
		var drives = new[] { NewDrive(@"Z:\", 8), NewDrive(@"Y:\", 9) };
		// Sorts by name, date, relevance and folder in both directions. The list also holds a
		// Z:\Top1 scope, a date filter, a non-matching "dll", alternatives with and without
		// spaces, and a path word.
		var queries = new List<SearchRequest>
		{
			new("png", SearchSort.Name, false, 0, 50),
			new("png", SearchSort.Name, true, 0, 50),
			new("png", SearchSort.Modified, true, 0, 50),
			new("png", SearchSort.Modified, false, 0, 50),
			new("png", SearchSort.Relevance, false, 0, 50),
			new("png", SearchSort.Folder, false, 0, 50),
			new("png", SearchSort.Folder, true, 0, 50),
			new("shot", SearchSort.Name, false, 0, 50) { Folder = @"Z:\Top1" },
			new("png", SearchSort.Modified, true, 0, 50)
			{
				ModifiedFromUtc = new DateTime(basis + 50000 * minute, DateTimeKind.Utc),
			},
			new("dll", SearchSort.Modified, true, 0, 50),
			new("png | jpg", SearchSort.Relevance, false, 0, 50),
			new("png|jpg", SearchSort.Relevance, false, 0, 50),
			new(@"sub-1\ png", SearchSort.Name, false, 0, 50),
		};
		var compared = 0;
		string difference = null;

		// One random change on one of the drives.
		void Churn()
		{
			var d = drives[random.Next(drives.Length)];
			// Of 32 kinds, any not taken by an earlier branch falls to the file changes at the
			// end. That includes 14 to 19 when their guard fails, and from 14 upward such a
			// fall-through writes the file.
			var kind = random.Next(32);
			if (kind < 4)
			{
				var folder = AnyFolder(d);
				var name = RandomName();
				if (d.Free(folder, name))
					Create(d, d.Next++, folder, name);
				return;
			}
			if (kind == 4)
			{
				var top = d.Tops[random.Next(d.Tops.Count)];
				// Top1 is never renamed, so the query scoped to Z:\Top1 keeps pointing at a real
				// folder.
				if (d.Model[top].Name != "Top1")
					MoveEntry(d, top, d.RootFile, $"Top-r{++renames}", true);
				return;
			}
			if (kind == 5)
			{
				var sub = d.Subs[random.Next(d.Subs.Count)];
				var top = d.Tops[random.Next(d.Tops.Count)];
				var name = random.Next(2) != 0 ? $"sub-m{++renames}" : d.Model[sub].Name;
				// Skipped when the move would change nothing, or when the new name is taken under
				// the target.
				if ((d.Model[sub].Parent != top || d.Model[sub].Name != name) && d.Free(top, name))
					MoveEntry(d, sub, top, name, true);
				return;
			}
			// Keeps more than eight sub-folders, so AnyFolder always has a spread to pick from.
			if (kind == 15 && d.Subs.Count > 8)
			{
				var sub = d.Subs[random.Next(d.Subs.Count)];
				// The folder goes to the bin under a hex $R name and leaves Subs, so it is no
				// longer picked as a live folder.
				MoveEntry(d, sub, d.BinUser, $"$R{++renames:X6}", true);
				d.Subs.Remove(sub);
				d.BinnedFolders.Add(sub);
				return;
			}
			if (kind == 16 && d.BinnedFolders.Count > 0)
			{
				var at = random.Next(d.BinnedFolders.Count);
				var folder = d.BinnedFolders[at];
				var top = d.Tops[random.Next(d.Tops.Count)];
				var name = $"Restored-{++renames}";
				if (!d.Free(top, name))
					return;
				MoveEntry(d, folder, top, name, true);
				d.BinnedFolders.RemoveAt(at);
				d.Subs.Add(folder);
				return;
			}
			if (kind == 17)
			{
				var top = d.Tops[random.Next(d.Tops.Count)];
				var name = $"made-{++renames}";
				var folder = d.Next++;
				d.Live.Apply(new(folder, top, name, true, UsnReason.Created, 0, 0, 0));
				d.Put(new(folder, top, name, true, 0, 0, 0, 0));
				d.Subs.Add(folder);
				return;
			}
			if (kind == 18 && d.Subs.Count > 8)
			{
				var sub = d.Subs[random.Next(d.Subs.Count)];
				// Files first, then the folder, the order a delete of a folder tree is reported
				// in.
				foreach (var file in d.Model.Values.Where(e => e.Parent == sub).Select(e => e.File).ToArray())
					DeleteEntry(d, file);
				DeleteEntry(d, sub);
				d.Subs.Remove(sub);
				return;
			}
			if (kind == 19 && d.Deleted.Count > 0)
			{
				// A deleted record reused under the next sequence number.
				var at = random.Next(d.Deleted.Count);
				var old = d.Deleted[at];
				d.Deleted.RemoveAt(at);
				// + binds before <<, so the top 16 bits rise by one and the low 48 are kept. For
				// example, old 0x0000_0000_0000_0123 becomes 0x0001_0000_0000_0123.
				var file = ((old >> 48) + 1 << 48) | (old & 0xFFFF_FFFF_FFFF);
				var folder = AnyFolder(d);
				var name = RandomName();
				if (!d.Model.ContainsKey(file) && d.Free(folder, name))
					Create(d, file, folder, name);
				return;
			}
			if (kind == 14 && d.BinnedFiles.Count > 0)
			{
				var at = random.Next(d.BinnedFiles.Count);
				var (file, parent, name) = d.BinnedFiles[at];
				// The original folder may have been deleted since, or its name reused. Then the
				// file stays in the bin.
				if (!d.Model.ContainsKey(parent) || !d.Free(parent, name))
					return;
				MoveEntry(d, file, parent, name, false);
				d.BinnedFiles.RemoveAt(at);
				d.Files.Add(file);
				return;
			}
			if (d.Files.Count == 0)
				return;
			var picked = d.Files[random.Next(d.Files.Count)];
			var entry = d.Model[picked];
			if (kind < 9)
			{
				// One time in four the whole name flips case. Free is skipped for that, since it
				// ignores case and would find the file's own name.
				var recase = random.Next(4) == 0;
				var name = recase
					? entry.Name.Any(char.IsLower) ? entry.Name.ToUpperInvariant() : entry.Name.ToLowerInvariant()
					: RandomName();
				if (!recase && !d.Free(entry.Parent, name))
					return;
				MoveEntry(d, picked, entry.Parent, name, false);
				return;
			}
			if (kind < 11)
			{
				var folder = AnyFolder(d);
				if (folder != entry.Parent && d.Free(folder, entry.Name))
					MoveEntry(d, picked, folder, entry.Name, false);
				return;
			}
			if (kind < 13)
			{
				DeleteEntry(d, picked);
				return;
			}
			if (kind == 13)
			{
				// The $R name keeps the original extension.
				var name = $"$R{++renames:X6}{Path.GetExtension(entry.Name)}";
				MoveEntry(d, picked, d.BinUser, name, false);
				d.Files.Remove(picked);
				d.BinnedFiles.Add((picked, entry.Parent, entry.Name));
				return;
			}
			WriteFile(d, picked, RandomTicks());
		}

		// The model's own answer to a page, or null where it cannot say:
		// path words are left to the fresh index.
		string Model(SearchRequest page)
		{
			// A backslash marks a path word, which this model does not evaluate. The caller then
			// compares live with fresh only.
			if (page.Query.Contains('\\'))
				return null;
			// Spaces go before splitting on '|'. "png | jpg" and "png|jpg" both become the words
			// png and jpg, and a name matches if it holds either.
			var words = page.Query.Replace(" ", "").ToLowerInvariant().Split('|');
			// The first space-separated token, for example "png" from "png | jpg", is what
			// relevance ranks names against.
			var term = page.Query.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
			var sign = page.Descending ? -1 : 1;
			var ignoring = StringComparer.OrdinalIgnoreCase;
			var rows = new List<(string path, string name, bool directory, long ticks)>();
			foreach (var drive in drives)
			{
				foreach (var entry in drive.Model.Values)
				{
					var lower = entry.Name.ToLowerInvariant();
					if (!words.Any(word => lower.Contains(word)))
						continue;
					var path = drive.PathOf(entry.File);
					// Drops rows hidden under a '$' root folder, and rows whose path CanRead
					// refuses.
					if (path == null || !CanRead(path))
						continue;
					var folder = page.Folder;
					// A row is in scope when its folder equals the scope or lies below it,
					// ignoring case. A row in Z:\Top10 is not under Z:\Top1, because the "\" is
					// appended.
					if (folder != null && !FolderOf(path).Equals(folder, StringComparison.OrdinalIgnoreCase)
						&& !FolderOf(path).StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
						continue;
					// With a date filter, unknown dates are dropped as well as dates before the
					// start.
					if (page.ModifiedFromUtc is { } from && (entry.ModifiedTicks <= 0 || entry.ModifiedTicks < from.Ticks))
						continue;
					rows.Add((path, entry.Name, entry.Directory, entry.ModifiedTicks));
				}
			}
			rows.Sort((x, y) =>
			{
				var order = page.Sort switch
				{
					SearchSort.Relevance => NameRank.Of(x.name, term).CompareTo(NameRank.Of(y.name, term)),
					SearchSort.Modified => x.ticks == y.ticks ? 0
						: x.ticks == 0 ? 1
						: y.ticks == 0 ? -1
						: sign * x.ticks.CompareTo(y.ticks),
					SearchSort.Folder => sign * ignoring.Compare(FolderOf(x.path), FolderOf(y.path)),
					_ => sign * ignoring.Compare(x.name, y.name),
				};
				// Ties break by name and then by path, ignoring case and always ascending. Last
				// comes the ordinal path, so case-only differences still order.
				if (order != 0)
					return order;
				var name = ignoring.Compare(x.name, y.name);
				if (name != 0)
					return name;
				var path = ignoring.Compare(x.path, y.path);
				return path != 0 ? path : StringComparer.Ordinal.Compare(x.path, y.path);
			});
			var lines = rows.Skip(page.Offset).Take(page.Limit)
				.Select(r => $"{r.path}|{r.directory}|{(r.ticks > 0 ? r.ticks.ToString() : "")}");
			// HasMore is true when rows remain past this page. For example, 120 rows at offset 50
			// with limit 50 gives true.
			return string.Join("\n", lines) + $"\n#{rows.Count > page.Offset + page.Limit}|{page.Offset}";
		}

		// Three pages of each query, live against fresh and the model; the
		// first difference is kept.
		void Compare(int round, IEnumerable<SearchRequest> asked)
		{
			var live = drives.Select(d => d.Live).ToArray();
			var fresh = drives.Select(d => d.Fresh()).ToArray();
			foreach (var request in asked)
			{
				foreach (var offset in new[] { 0, 50, 450 })
				{
					var page = request with { Offset = offset };
					var got = Snap(Ask(live, page));
					var rebuilt = Snap(Ask(fresh, page));
					var model = Model(page);
					compared++;
					// Without a model answer, live must equal fresh. Otherwise live must equal the
					// model, and then fresh must too.
					var wrong = model == null
						? got == rebuilt ? null : "live:\n" + got + "\nfresh:\n" + rebuilt
						: got != model ? "live:\n" + got + "\nmodel:\n" + model
						: rebuilt != model ? "fresh:\n" + rebuilt + "\nmodel:\n" + model
						: null;
					if (wrong != null)
					{
						difference = $"round {round}, \"{page.Query}\" {page.Sort} {(page.Descending ? "desc" : "asc")} offset {page.Offset}:\n{wrong}";
						// Stops at the first difference. The rounds loop then ends, because
						// difference is no longer null.
						return;
					}
				}
			}
		}

		// Drops the prepared queries on each live index, so the next query selects and sorts anew
		// and the hooks set below can fire.
		void Forget()
		{
			foreach (var drive in drives)
				drive.Live.ForgetQueriesForTests();
		}

		void Twelve()
		{
			for (var i = 0; i < 12; i++)
				Churn();
		}

		static void DuringSelect(VolumeIndex live, Action churn) =>
			live.QuerySelectingForTests = () =>
			{
				// Each delegate clears itself before running the churn, so it fires once even if
				// the churn leads to another selection or sort.
				live.QuerySelectingForTests = null;
				churn();
			};

		static void DuringSort(VolumeIndex live, Action churn) =>
			live.QuerySortStartedForTests = () =>
			{
				live.QuerySortStartedForTests = null;
				churn();
			};

		var first = drives[0].Live;
		var topRowBuilds = first.TopRowBuilds;
		var widened = PreparedSearch.TopRowsWidened;
		// Counters read from drive Z only. The checks at the end need their rise over the run.
		var dropped = first.SelectionsDropped;
		var failed = first.CatchUpsFailed;
		for (var round = 0; round < 64 && difference == null; round++)
		{
			for (var i = 0; i < 25; i++)
				Churn();
			// Rounds with round % 8 of 4 or 5 use query 0, 2 or 5. Others use queries[round / 8 %
			// 9]: round 20 takes queries[5], and round 9 takes queries[1].
			var request = round % 8 is 4 or 5
				? queries[(round / 8 % 3) switch { 0 => 0, 1 => 2, _ => 5 }]
				: queries[round / 8 % 9];
			var d0 = drives[0];
			switch (round % 8)
			{
				// Twelve changes land while the next query selects.
				case 1:
					Forget();
					DuringSelect(d0.Live, Twelve);
					break;
				// Twelve changes land while the next query sorts.
				case 2:
					Forget();
					DuringSort(d0.Live, Twelve);
					break;
				// During selection, dates are turned off and the index is built again from the
				// model, as a new file-table read would do.
				case 3:
					Forget();
					DuringSelect(d0.Live, () =>
					{
						d0.Live.DisableDates();
						d0.Live.Build(each =>
						{
							foreach (var entry in d0.Model.Values)
								each(entry);
						}, fallback: true);
					});
					break;
				// A build log of 3 with a burst of 8 new matches mid-selection.
				case 4:
					Forget();
					d0.Live.BuildLogMaximum = 3;
					DuringSelect(d0.Live, () => Burst(d0, 8));
					break;
				// A change log of 4 with a burst of 10 new dated matches mid-sort.
				case 5:
					Forget();
					d0.Live.ChangeLogMaximum = 4;
					DuringSort(d0.Live, () => Burst(d0, 10));
					break;
				// JoinMaximum of 2. The request is prepared first and the burst lands afterwards,
				// before the comparison below.
				case 6:
					d0.Live.JoinMaximum = 2;
					Ask(drives.Select(d => d.Live).ToArray(), request);
					Burst(d0, 6);
					break;
			}
			// For rounds 1 to 5 the answer given during the churn is compared with the model. When
			// the model cannot answer, live is compared with fresh.
			if (round % 8 is >= 1 and <= 5)
			{
				var during = Snap(Ask(drives.Select(d => d.Live).ToArray(), request));
				compared++;
				// Cleared in case the query never reached the selection or sort that would have
				// fired them.
				d0.Live.QuerySelectingForTests = null;
				d0.Live.QuerySortStartedForTests = null;
				var model = Model(request);
				if (model != null && during != model)
					difference = $"round {round}, the answer given during churn, \"{request.Query}\" {request.Sort}:\nlive:\n{during}\nmodel:\n{model}";
				else
					Compare(round, [request]);
			}
			// The limits go back up after every round, so the lowered ones apply only to the round
			// that set them.
			d0.Live.BuildLogMaximum = 16384;
			d0.Live.JoinMaximum = 16384;
			d0.Live.ChangeLogMaximum = 16384;
			if (difference == null)
				Compare(round, queries);
		}
		if (difference != null)
			Console.WriteLine(difference);
		check(difference == null,
			$"after random churn on two drives every answer equals the model's ({compared} pages compared)");
		// Makes sure the churn reached the code it is meant to cover.
		check(first.TopRowBuilds > topRowBuilds && PreparedSearch.TopRowsWidened > widened,
			"the random churn exercised top rows and widening them");
		check(first.SelectionsDropped > dropped && first.CatchUpsFailed > failed,
			"selections dropped while made (new file table read, build log full) and orders whose catch-up failed were made again");

		// Any path with a '7' is unreadable, such as a file named shot-070.png. The model applies
		// the same rule.
		static bool CanRead(string path) => !path.Contains('7');

		static NameResults Ask(VolumeIndex[] indexes, SearchRequest request) =>
			IndexSearch.Find(indexes, request, _ => true, "ready", CancellationToken.None, CanRead);

		// Leaves out Total, since the model works out only HasMore and Offset.
		static string Snap(NameResults result) =>
			string.Join("\n", result.Hits.Select(h => $"{h.Path}|{h.IsDirectory}|{h.ModifiedUtc?.Ticks}"))
			+ $"\n#{result.HasMore}|{result.Offset}";

		static string FolderOf(string path)
		{
			var slash = path.LastIndexOf('\\');
			// "Z:\a.png" gives "Z:\", the slash at index 2 keeping the root's backslash.
			// "Z:\Top0\x.png" gives "Z:\Top0".
			return slash > 2 ? path[..slash] : path[..3];
		}
	}

	// A folder in the Recycle Bin hides its matches; restored, they join
	// the prepared query, with every match kept or with first rows only.
	private static void RecycleRestore(Action<bool, string> check)
	{
		// Run once with every match kept, and once with row limit and floor 9, so that only first
		// rows are kept.
		foreach (var limited in new[] { false, true })
		{
			var index = new VolumeIndex(@"X:\", 5);
			index.Build(each =>
			{
				// The bin under root 5, with a user folder and a $R folder holding three pngs that
				// must stay hidden.
				each(new(40, 5, "$Recycle.Bin", true, 0, 0, 0, 0));
				each(new(41, 40, "S-1-5-21-1001", true, 0, 0, 0, 0));
				each(new(42, 41, "$R0ABCDE", true, 0, 0, 0, 0));
				each(new(43, 5, "Keep", true, 0, 0, 0, 0));
				for (var i = 0; i < 3; i++)
					each(new((ulong)(100 + i), 42, $"a-photo-{i}.png", false, 0, 0, 0, 0));
				for (var i = 0; i < 10; i++)
					each(new((ulong)(200 + i), 43, $"keep-{i:D2}.png", false, 0, 0, 0, 0));
			}, fallback: true);
			if (limited)
			{
				index.RowLimit = 9;
				index.TopRowsFloor = 9;
			}
			// A page of three. The visible matches are ten keep-*.png files.
			var byName = new SearchRequest("png", SearchSort.Name, false, 0, 3);
			var state = "";

			// Also records the state and total into state, for the check message.
			string Listed()
			{
				var result = IndexSearch.Find([index], byName, _ => true, "ready", CancellationToken.None, _ => true);
				state = $"{result.State} {result.Total}";
				return string.Join(",", result.Hits.Select(h => h.Path));
			}

			var before = Listed();
			check(before == @"X:\Keep\keep-00.png,X:\Keep\keep-01.png,X:\Keep\keep-02.png",
				$"matches in the Recycle Bin are not shown ({limited}: {before}; {state}; {index.Count} names)");
			// The binned folder is restored into Keep as Restored. By name its a-photo files now
			// come before every keep-* file.
			index.Apply(new(42, 43, "Restored", true, UsnReason.Rename, 0, 0, 0));
			var after = Listed();
			// One selection in all, and no whole-drive order: the restore was fitted into what was
			// prepared.
			check(after == @"X:\Keep\Restored\a-photo-0.png,X:\Keep\Restored\a-photo-1.png,X:\Keep\Restored\a-photo-2.png"
					&& (!limited || index.TopRowBuilds == 1) && index.QueryBuilds == 1 && index.OrderBuilds == 0,
				$"a folder restored from the Recycle Bin brings its matches into the prepared query ({(limited ? "first rows" : "every match")}: {after}; {index.TopRowBuilds} top-row builds, {index.QueryBuilds} selections, {index.OrderBuilds} whole-drive orders)");
		}
	}

	// A whole-drive order that does not fit beside what the order cache
	// holds is declined and the page streams; one too big for the cache is
	// refused and held, and tried again after the held time or a new read.
	private static void RefusedOrder(Action<bool, string> check)
	{
		// 50 folders at root 5 and 110,000 undated files. Refilling an existing index plays a new
		// read of the file table.
		static void Fill(VolumeIndex index) =>
			index.Build(each =>
			{
				for (var i = 0; i < 50; i++)
					each(new((ulong)(100 + i), 5, $"folder-{i:D2}", true, 0, 0, 0, 0));
				for (var i = 0; i < 110_000; i++)
					each(new((ulong)(1000 + i), (ulong)(100 + i % 50), $"shot-{i:D6}.png", false, 0, 0, 0, 0));
			}, fallback: false);

		static VolumeIndex NewDrive(string letter)
		{
			// Top rows off, so a broad name page needs a whole-drive order and the cache's room
			// matters.
			var index = new VolumeIndex(letter, 5) { TopRowsEnabled = false };
			Fill(index);
			return index;
		}

		static string Listed(VolumeIndex index, bool descending = false) =>
			string.Join(",", IndexSearch.Find([index], new SearchRequest("png", SearchSort.Name, descending, 0, 300),
				_ => true, "off", CancellationToken.None, _ => true).Hits.Select(h => h.Path));

		// All the cache's room but a little less than one order needs.
		static long LeaveTooLittle() => 268435456L - SearchOrderCache.Bytes - 5242880L - 100000L;

		var started = 0;
		var bigStarted = 0;
		// Reserves all that can be obtained and gives it back at once. ?. skips Dispose when
		// Reserve returns null.
		SearchOrderCache.Reserve(SearchOrderCache.Obtainable)?.Dispose();
		var drive = NewDrive(@"U:\");
		drive.OrderBuildStartedForTests = () => started++;
		string first;
		// The room is held only inside this block. The check after it relies on the room being
		// free again once the block ends.
		using (var room = SearchOrderCache.Reserve(LeaveTooLittle()))
		{
			first = Listed(drive);
			// The build starts once and is declined, not refused, and the page still returns 300
			// streamed rows.
			check(room != null && drive.OrdersDeferred == 1 && drive.OrdersRefused == 0 && drive.OrderBuilds == 0
					&& started == 1 && first.Split(',').Length == 300,
				$"an order that fits an empty cache but not beside what memory holds now: the page streams, nothing held ({drive.OrdersDeferred} declined, {drive.OrdersRefused} held)");
		}
		// With room back, the same request builds the order and gives the same rows.
		check(Listed(drive) == first && started == 2 && drive.OrderBuilds == 1 && drive.OrdersRefused == 0,
			$"the next request after the room frees builds the order and answers the same rows ({started} started, {drive.OrderBuilds} built)");

		// Caches an order for a second drive, so the declined build below can be shown to leave it
		// alone.
		var other = NewDrive(@"V:\");
		Listed(other);
		using (var room = SearchOrderCache.Reserve(LeaveTooLittle()))
		{
			// The cache's bytes must be the same after the declined descending build.
			var bytes = SearchOrderCache.Bytes;
			var deferred = drive.OrdersDeferred;
			var descending = Listed(drive, true);
			var after = SearchOrderCache.Bytes;
			check(room != null && drive.OrdersDeferred == deferred + 1 && drive.OrderBuilds == 1 && after == bytes
					&& descending.Split(',').Length == 300
					&& !string.IsNullOrEmpty(Listed(other)) && other.OrderBuilds == 1
					&& Listed(drive) == first && drive.OrderBuilds == 1,
				$"a declined order leaves the other cached orders in place ({bytes} bytes before, {after} after; {other.OrderBuilds} and {drive.OrderBuilds} builds)");
		}

		var big = NewDrive(@"T:\");
		// 1048576 bytes is 1 MiB, too small for this order even with an empty cache.
		big.OrderCacheLimit = 1048576; // 1 MiB
		big.OrderBuildStartedForTests = () => bigStarted++;
		var streamed = Listed(big);
		// Refused and held, with folder paths estimated once, and the page streamed.
		check(big.OrdersRefused == 1 && big.OrdersDeferred == 0 && big.OrderBuilds == 0 && big.PathEstimates == 1
				&& streamed.Split(',').Length == 300,
			$"an order too big for the empty cache is refused and held; the page streams ({big.OrdersRefused} held, {big.PathEstimates} estimates)");
		check(Listed(big) == streamed && bigStarted == 1 && big.PathEstimates == 1 && big.OrderBuilds == 0,
			"within the held time no second build starts and the folder paths are not estimated again");
		// A zero hold lets the next request estimate again. The limit is still 1 MiB, so the order
		// is refused a second time.
		big.OrderRefusalHeld = TimeSpan.Zero;
		check(Listed(big) == streamed && bigStarted == 2 && big.PathEstimates == 2 && big.OrdersRefused == 2,
			"after the held time the order is estimated again (and still refused)");
		// The larger limit alone does not end the hold, as stillHeld shows. The new read of the
		// file table does, and the order is then built.
		big.OrderRefusalHeld = TimeSpan.FromMinutes(10);
		big.OrderCacheLimit = 268435456; // 256 MiB
		var stillHeld = Listed(big) == streamed && big.OrderBuilds == 0 && bigStarted == 2;
		Fill(big);
		check(stillHeld && Listed(big) == streamed && big.OrderBuilds == 1 && big.OrdersRefused == 2,
			$"a new read of the file table tries the order again ({big.OrderBuilds} built, {big.OrdersRefused} refused)");
	}

	// A traced request finishes and disposes at once while another thread
	// holds the index lock, and still reports the wait under way.
	private static void TraceNeverWaits(Action<bool, string> check)
	{
		var index = new VolumeIndex(@"Q:\", 5);
		index.Build(each => each(new(100, 5, "folder", true, 0, 0, 0, 0)), fallback: false);
		// Both traces begin before the lock is taken, so each has a wait under way when it ends.
		var disposed = SearchTrace.Begin([index], Stopwatch.GetTimestamp());
		var finished = SearchTrace.Begin([index], Stopwatch.GetTimestamp());
		using (var held = new ManualResetEventSlim())
		{
			// held.Set is the callback handed to HoldLockForTests, and Wait returns only once it
			// has run. The thread is a background thread, so it cannot keep the process alive.
			var holder = new Thread(() => index.HoldLockForTests(TimeSpan.FromMilliseconds(300), held.Set))
			{
				IsBackground = true,
			};
			holder.Start();
			held.Wait();
			// Lets about 100 ms of lock wait pass inside the 300 ms hold, so LockWaitMs has time
			// to grow above zero.
			Thread.Sleep(100);
			var finishStart = Stopwatch.GetTimestamp();
			var timings = finished.Finish(null);
			var finishMs = Stopwatch.GetElapsedTime(finishStart).TotalMilliseconds;
			var disposeStart = Stopwatch.GetTimestamp();
			disposed.Dispose();
			var disposeMs = Stopwatch.GetElapsedTime(disposeStart).TotalMilliseconds;
			// Joined before the checks, so the lock is free again for anything after.
			holder.Join();
			// 50 ms is far below the 300 ms the lock is held, so neither call can have waited for
			// it.
			check(finishMs < 50 && disposeMs < 50,
				$"a traced request ends at once while another thread holds the index lock (Finish {finishMs:0.0} ms, Dispose {disposeMs:0.0} ms)");
			check(timings.LockWaitMs > 0,
				$"the lock wait under way is still reported ({timings.LockWaitMs} ms)");
		}
	}

	// A broad first page answered from the whole-drive order: creates,
	// deletes and folder moves keep it, moves during a page are taken in,
	// and too many moved folders build it again.
	private static void BroadPages(Action<bool, string> check)
	{
		// Top rows off, so every broad page here reads the whole-drive order.
		var index = new VolumeIndex(@"W:\", 5) { TopRowsEnabled = false };
		index.Build(each =>
		{
			for (var i = 0; i < 50; i++)
				each(new((ulong)(100 + i), 5, $"folder-{i:D2}", true, 0, 0, 0, 0));
			for (var i = 0; i < 110_000; i++)
				each(new((ulong)(1000 + i), (ulong)(100 + i % 50), $"shot-{i:D6}.png", false, 0, 0, 0, 0));
		}, fallback: false);

		// Name order, ascending, with dates off.
		NameResults Page() =>
			IndexSearch.Find([index], new SearchRequest("png", SearchSort.Name, false, 0, 300),
				_ => true, "off", CancellationToken.None, _ => true);
		NameResults ByFolder() =>
			IndexSearch.Find([index], new SearchRequest("png", SearchSort.Folder, false, 0, 300),
				_ => true, "off", CancellationToken.None, _ => true);
		void MoveFolders(int from, int to)
		{
			for (var i = from; i < to; i++)
				index.Apply(new((ulong)(110 + i % 5), 5, $"folder-{10 + i % 5:D2}-moved-{i}", true, UsnReason.Rename, 0, 0, 0));
		}

		// RevisionExpired false means the page was answered against the current index.
		check(Page() is { Hits.Length: 300, RevisionExpired: false },
			"a broad first page answers from the whole-drive order");
		var builds = index.OrderBuilds;
		index.Apply(new(900000, 100, "temporary", true, UsnReason.Created, 0, 0, 0));
		index.Apply(new(900000, 100, "temporary", true, UsnReason.Deleted, 0, 0, 0));
		// shot-000001 lives in folder 101. Deleting it must not rebuild.
		index.Apply(new(1001, 101, "shot-001001.png", false, UsnReason.Deleted, 0, 0, 0));
		check(Page() is { Hits.Length: 300 } && index.OrderBuilds == builds,
			"folders and files created or deleted keep the whole-drive order");

		// folder-02's 2,200 rows, 110,000 spread over 50 folders, take the new path.
		index.Apply(new(102, 5, "folder-02-renamed", true, UsnReason.Rename, 0, 0, 0));
		var renamed = Page();
		check(renamed is { Hits.Length: 300, RevisionExpired: false } && index.OrderBuilds == builds
				&& renamed.Hits.Any(h => h.Path.StartsWith(@"W:\folder-02-renamed\"))
				&& !renamed.Hits.Any(h => h.Path.StartsWith(@"W:\folder-02\"))
				&& renamed.Hits.Select(h => h.Name)
					.SequenceEqual(renamed.Hits.Select(h => h.Name).Order(StringComparer.OrdinalIgnoreCase)),
			"a renamed file-table folder keeps the whole-drive order and gives its rows their new paths");
		// 50 folders kept, and 2,200 moved rows, which is the count in folder-02 alone.
		check(index.MovedRowsFoldersKept == 50 && index.MovedRowsKept == 2200,
			"a broad query keeps folders and moved rows only, not a row per match");

		index.Apply(new(104, 5, "folder-04-before", true, UsnReason.Rename, 0, 0, 0));
		// Fires once while moved rows are worked out and renames folder-05. The page must show
		// both renames without a restart.
		index.MovedRowsScannedForTests = () =>
		{
			index.MovedRowsScannedForTests = null;
			index.Apply(new(105, 5, "folder-05-during", true, UsnReason.Rename, 0, 0, 0));
		};
		var restarts = OrderedSearch.FreshPageRestarts;
		var during = Page();
		check(index.MovedRowsScannedForTests == null && OrderedSearch.FreshPageRestarts == restarts
				&& index.OrderBuilds == builds && during.Hits.Length == 300
				&& during.Hits.Any(h => h.Path.StartsWith(@"W:\folder-05-during\"))
				&& during.Hits.Any(h => h.Path.StartsWith(@"W:\folder-04-before\"))
				&& !during.Hits.Any(h => h.Path.StartsWith(@"W:\folder-05\") || h.Path.StartsWith(@"W:\folder-04\")),
			"a folder moved while moved rows are worked out is taken in without restarting the page");

		// A scan limit of 10 is too few for the folders involved, so the order is built again. The
		// limit is restored straight after.
		index.MovedFolderScanLimit = 10;
		index.Apply(new(106, 5, "folder-06-limit", true, UsnReason.Rename, 0, 0, 0));
		var limited = Page();
		index.MovedFolderScanLimit = 262144;
		check(index.OrderBuilds == builds + 1 && limited.Hits.Length == 300
				&& limited.Hits.Any(h => h.Path.StartsWith(@"W:\folder-06-limit\"))
				&& !limited.Hits.Any(h => h.Path.StartsWith(@"W:\folder-06\")),
			"matches in more folders than are decided build the order again");

		var started = 0;
		builds = index.OrderBuilds;
		// Only the first build start renames folder-01 to folder-moved. The descending page must
		// show the new path after one build.
		index.OrderBuildStartedForTests = () =>
		{
			if (started++ == 0)
				index.Apply(new(101, 5, "folder-moved", true, UsnReason.Rename, 0, 0, 0));
		};
		var restarted = IndexSearch.Find([index], new SearchRequest("png", SearchSort.Name, true, 0, 300),
			_ => true, "off", CancellationToken.None, _ => true);
		index.OrderBuildStartedForTests = null;
		check(started == 1 && index.OrderBuilds == builds + 1 && restarted.Hits.Length == 300
				&& restarted.Hits.Any(h => h.Path.StartsWith(@"W:\folder-moved\"))
				&& !restarted.Hits.Any(h => h.Path.StartsWith(@"W:\folder-01\")),
			"a folder moved while the first page was read restarts it on the newer index");

		builds = index.OrderBuilds;
		// A hundred renames across five folders keep the order, since the moved-folder list holds
		// them.
		MoveFolders(0, 100);
		var moved = Page();
		check(moved.Hits.Length == 300 && index.OrderBuilds == builds
				&& moved.Hits.Any(h => h.Path.StartsWith(@"W:\folder-10-moved-95\"))
				&& !moved.Hits.Any(h => h.Path.StartsWith(@"W:\folder-10\")),
			"a hundred folder moves keep the whole-drive order, with the latest paths");
		// Thirty more renames overflow the list, and the order is built once more.
		MoveFolders(100, 130);
		var more = Page();
		check(more.Hits.Length == 300 && index.OrderBuilds == builds + 1
				&& more.Hits.Any(h => h.Path.StartsWith(@"W:\folder-10-moved-125\"))
				&& !more.Hits.Any(h => h.Path.StartsWith(@"W:\folder-10\")),
			"more moved folders than the list holds build the order again");

		// A folder created after the read and renamed holds no file-table
		// rows, so the order is kept.
		index.Apply(new(900001, 5, "new-holder", true, UsnReason.Created, 0, 0, 0));
		Page();
		builds = index.OrderBuilds;
		index.Apply(new(900001, 5, "new-holder-renamed", true, UsnReason.Rename, 0, 0, 0));
		check(Page() is { Hits.Length: 300 } && index.OrderBuilds == builds,
			"renaming a folder holding only newer entries keeps the whole-drive order");
		// folder-03 moves into the new folder. "W:\new-holder-renamed\folder-03" sorts after
		// "W:\folder-00", so folder-00 stays first.
		index.Apply(new(103, 900001, "folder-03", true, UsnReason.Rename, 0, 0, 0));
		check(ByFolder().Hits[0].Path.StartsWith(@"W:\folder-00\"),
			"a file-table folder moved into a later-sorting folder leaves the first folder first");
		// "W:\a-first\folder-03" sorts before "W:\folder-00", so folder-03's rows must lead the
		// Folder order.
		index.Apply(new(900001, 5, "a-first", true, UsnReason.Rename, 0, 0, 0));
		check(ByFolder().Hits[0].Path.StartsWith(@"W:\a-first\folder-03\"),
			"renaming the folder that holds it orders its file-table rows by their new paths");
	}

	// A drive of these folders, 60 matches in each, with a top-row limit
	// small enough for the pages asked.
	private static FolderDrive DeviceDrive(params string[] folders)
	{
		var drive = new FolderDrive();
		// Maps each relative path to its id. A path with no backslash sits at the root, under the
		// empty key.
		var ids = new Dictionary<string, ulong> { [""] = FolderDrive.RootFile };
		foreach (var path in folders)
		{
			var slash = path.LastIndexOf('\\');
			// Every parent must appear in the arguments before its children, since ids holds only
			// folders already added.
			var folder = drive.Add(ids[slash < 0 ? "" : path[..slash]], path[(slash + 1)..], true);
			ids[path] = folder;
			for (var i = 0; i < 60; i++)
				drive.Add(folder, $"{"amz"[i % 3]}-{i:D2}.png", false);
		}
		// Row limit 200 and floor 16.
		drive.Build(drive.Model.Values.ToList(), 200, 16);
		return drive;
	}

	// A file written: its date read again, in the index and in the model.
	private static void WriteFile(ChurnDrive d, ulong file, long ticks)
	{
		var entry = d.Model[file];
		// The write-close record comes first, then an unknown date, then the new date, as a write
		// read again. The model gets the same date.
		d.Live.Apply(new(file, entry.Parent, entry.Name, false, UsnReason.DataExtend | UsnReason.Close, 0, 0, 0));
		d.Live.RepairModified(file, 0);
		d.Live.RepairModified(file, ticks);
		d.Put(entry with { ModifiedTicks = ticks });
	}

	// A file or folder renamed or moved, in the index and in the model.
	private static void MoveEntry(ChurnDrive d, ulong file, ulong parent, string name, bool isDirectory)
	{
		// Rename carries both the new parent and the new name, so one entry covers a rename, a
		// move or both.
		d.Live.Apply(new(file, parent, name, isDirectory, UsnReason.Rename, 0, 0, 0));
		d.Put(d.Model[file] with { Parent = parent, Name = name });
	}

	// A file or folder deleted, in the index and in the model.
	private static void DeleteEntry(ChurnDrive d, ulong file)
	{
		var entry = d.Model[file];
		// The entry's current parent and name are sent with the delete.
		d.Live.Apply(new(file, entry.Parent, entry.Name, entry.Directory, UsnReason.Deleted, 0, 0, 0));
		d.Remove(file);
		d.Files.Remove(file);
		// Kept so a later churn step can reuse the record under a raised sequence number.
		d.Deleted.Add(file);
	}

	// A drive for the Folder tests: a model of its entries, an index built
	// from them, and the model's own sort and page by Folder.
	private sealed class FolderDrive
	{
		/// <summary>
		/// Parent id of root entries. It is also the second argument of every index Build makes
		/// here.
		/// </summary>
		public const ulong RootFile = 7;

		public readonly Dictionary<ulong, UsnEntry> Model = [];
		public VolumeIndex Index;
		/// <summary>
		/// Ids start at 1000. Tests also take one from Next with no model entry to play a folder
		/// the index never saw.
		/// </summary>
		public ulong Next = 1000;

		/// <summary>
		/// Changes the model only. Before Build that is how the drive is set up. After Build,
		/// Create also tells the index.
		/// </summary>
		public ulong Add(ulong parent, string name, bool directory)
		{
			var file = Next++;
			Model[file] = new(file, parent, name, directory, 0, 0, 0, 0);
			return file;
		}

		public void Build(IEnumerable<UsnEntry> order, int rowLimit, int floor)
		{
			// A fresh index each call, fed the entries in the order given, since that order is
			// what the read-order tests vary.
			Index = new("F:\\", RootFile) { RowLimit = rowLimit, TopRowsFloor = floor };
			Index.Build(each => { foreach (var entry in order) each(entry); }, fallback: false);
		}

		// The path of an entry: its names up to the volume root. Null for
		// the Recycle Bin's own folders, which the live index treats as not
		// there.
		public string PathOf(ulong file)
		{
			// Walks up at most 64 levels. It returns null when an ancestor is missing from the
			// model.
			var parts = new List<string>();
			var current = file;
			for (var depth = 0; depth < 64; depth++)
			{
				if (!Model.TryGetValue(current, out var entry))
					return null;
				parts.Add(entry.Name);
				if (entry.Parent == RootFile)
				{
					// Top-level names starting with '$', such as $Recycle.Bin, hide everything
					// below them.
					if (entry.Name.StartsWith('$'))
						return null;
					parts.Reverse();
					return "F:\\" + string.Join('\\', parts);
				}
				current = entry.Parent;
			}
			return null;
		}

		// An independent sort and page of the model rows: the parent folder
		// in the chosen direction, the name, then the path. The parent of a
		// top folder is the root.
		public static string ParentOf(string path)
		{
			// "F:\a\b" gives "F:\a". "F:\a" gives "F:\", because its only slash is at index 2.
			var slash = path.LastIndexOf('\\');
			return slash > 2 ? path[..slash] : path[..3];
		}

		public List<(string path, bool directory)> Sorted(bool descending)
		{
			// OrdinalIgnoreCase, so Pics and PICS tie on their folder.
			var ignoring = StringComparer.OrdinalIgnoreCase;
			// Every "png" match that is shown.
			var all = Model.Values.Where(e => e.Name.Contains("png", StringComparison.OrdinalIgnoreCase))
				.Select(e => (PathOf(e.File), e.Directory)).Where(r => r.Item1 != null)
				.Select(r => (path: r.Item1, directory: r.Directory)).ToList();
			all.Sort((x, y) =>
			{
				// Only the folder comparison flips with the direction. Name and path tie-breaks
				// stay ascending both ways.
				var folder = ignoring.Compare(ParentOf(x.path), ParentOf(y.path)) * (descending ? -1 : 1);
				if (folder != 0)
					return folder;
				var name = ignoring.Compare(x.path[(x.path.LastIndexOf('\\') + 1)..],
					y.path[(y.path.LastIndexOf('\\') + 1)..]);
				if (name != 0)
					return name;
				var match = ignoring.Compare(x.path, y.path);
				// The ordinal path comparison orders paths that differ only in case.
				return match != 0 ? match : string.CompareOrdinal(x.path, y.path);
			});
			return all;
		}

		public string Expected(SearchRequest page, List<(string path, bool directory)> sorted = null)
		{
			// The caller can pass a sort already made, so several pages share one sort.
			IEnumerable<(string path, bool directory)> rows = sorted ?? Sorted(page.Descending);
			return string.Join('\n', rows.Skip(page.Offset).Take(page.Limit).Select(r => $"{r.path}|{r.directory}"))
				+ $"\n#{rows.Count() > page.Offset + page.Limit}|{page.Offset}";
		}

		public string Got(SearchRequest page)
		{
			// Dates off, so only path and kind are compared.
			var result = IndexSearch.Find([Index], page, _ => true, "off", CancellationToken.None, _ => true);
			return string.Join('\n', result.Hits.Select(h => $"{h.Path}|{h.IsDirectory}"))
				+ $"\n#{result.HasMore}|{result.Offset}";
		}

		// Whether a page is answered from the rows a prepared query keeps.
		public bool FromPrepared(SearchRequest page) =>
			PreparedSearch.Find([Index], page.Normalize(), false,
				_ => true, _ => true, CancellationToken.None) is not null;

		// The first page that does not agree with the model, or null.
		public string Differs(string step, IEnumerable<SearchRequest> pages)
		{
			// One model sort per direction, reused for every page in this call.
			var sortedFor = new Dictionary<bool, List<(string path, bool directory)>>();
			foreach (var page in pages)
			{
				if (!sortedFor.TryGetValue(page.Descending, out var sorted))
					sortedFor[page.Descending] = sorted = Sorted(page.Descending);
				var reply = Got(page);
				var model = Expected(page, sorted);
				if (reply != model)
					return $"{step}: {(page.Descending ? "desc" : "asc")} offset {page.Offset}:\nlive:\n{reply}\nmodel:\n{model}";
			}
			return null;
		}

		public void Rename(ulong file, ulong parent, string name)
		{
			var before = Model[file];
			// The index gets the entry's kind from the model, and the model then takes the new
			// parent and name.
			Index.Apply(new(file, parent, name, before.Directory, UsnReason.Rename, 0, 0, 0));
			Model[file] = before with { Parent = parent, Name = name };
		}

		public ulong Create(ulong parent, string name, bool directory = false)
		{
			var file = Add(parent, name, directory);
			// Adds to the model and sends a creation to the index.
			Index.Apply(new(file, parent, name, directory, UsnReason.Created, 0, 0, 0));
			return file;
		}

		public void Delete(ulong file)
		{
			var before = Model[file];
			// The current parent and name go with the delete, taken before the model entry is
			// removed.
			Index.Apply(new(file, before.Parent, before.Name, before.Directory, UsnReason.Deleted, 0, 0, 0));
			Model.Remove(file);
		}

		// Whether a folder is the other one or lies below it, so a folder is
		// never moved into its own inside.
		public bool Within(ulong folder, ulong above)
		{
			// Walks up from folder for at most 64 steps, stopping at the root or at an unknown id.
			for (var steps = 0; folder != RootFile && Model.ContainsKey(folder) && steps < 64; steps++)
			{
				if (folder == above)
					return true;
				folder = Model[folder].Parent;
			}
			// When above is the root, the walk ends there and this returns true. So Within(x,
			// RootFile) is true for every folder x.
			return folder == above;
		}
	}

	// A drive for the random churn: the live index and a model of every
	// entry it should hold.
	private sealed class ChurnDrive
	{
		/// <summary>
		/// Ends in a backslash, such as "Z:\", since PathOf joins it straight onto the names.
		/// </summary>
		public required string Root;
		public required ulong RootFile;
		/// <summary>
		/// Ids start at 100. The drive's own setup takes the first ones.
		/// </summary>
		public ulong Next = 100;

		// The model the live index is checked against: every entry it holds,
		// keyed by its file reference number, and the names already taken in
		// each folder, so two entries never end up on one path.
		public readonly Dictionary<ulong, UsnEntry> Model = [];
		/// <summary>
		/// Names are stored upper-cased, so Free treats "a.png" and "A.PNG" as the same name in one
		/// folder.
		/// </summary>
		private readonly HashSet<(ulong parent, string name)> taken = [];
		public readonly List<ulong> Tops = [], Subs = [], Files = [], Deleted = [], BinnedFolders = [];
		public readonly List<(ulong file, ulong parent, string name)> BinnedFiles = [];
		public ulong BinUser;
		public VolumeIndex Live;

		/// <summary>
		/// The name is upper-cased the same way as the stored keys.
		/// </summary>
		public bool Free(ulong folder, string name) => !taken.Contains((folder, name.ToUpperInvariant()));

		public void Put(UsnEntry entry)
		{
			// The old name is released before the new one is taken, so a rename or move frees its
			// old slot.
			if (Model.TryGetValue(entry.File, out var before))
				taken.Remove((before.Parent, before.Name.ToUpperInvariant()));
			Model[entry.File] = entry;
			taken.Add((entry.Parent, entry.Name.ToUpperInvariant()));
		}

		public void Remove(ulong file)
		{
			// Removes the name only if the entry was there.
			if (Model.Remove(file, out var before))
				taken.Remove((before.Parent, before.Name.ToUpperInvariant()));
		}

		// What the model says the index should be: an index built from the
		// model's entries.
		public VolumeIndex Fresh()
		{
			var index = new VolumeIndex(Root, RootFile);
			// Built from the model as it is now, with every call making a new index.
			index.Build(each => { foreach (var entry in Model.Values) each(entry); }, fallback: true);
			return index;
		}

		public string PathOf(ulong file)
		{
			var parts = new List<string>();
			var current = file;
			for (var depth = 0; depth < 64; depth++)
			{
				if (!Model.TryGetValue(current, out var entry))
					return null;
				parts.Add(entry.Name);
				if (entry.Parent == RootFile)
				{
					// Like FolderDrive.PathOf: a top folder starting with '$' hides its entries.
					if (entry.Name.StartsWith('$'))
						return null;
					parts.Reverse();
					return Root + string.Join('\\', parts);
				}
				current = entry.Parent;
			}
			return null;
		}
	}
}
