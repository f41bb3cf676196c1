/*
 * Runs a headless chain of self-counting assertions over the search engine. Fixed definitions are
 * resolved against one clock instant and then queried in several ways: synthetic VolumeIndex trees
 * through IndexSearch and PreparedSearch streaming, a temporary SQLite file through NameIndex,
 * stubbed IndexReply delegates through EverywhereSearch, and an IndexEngine over a pipe session.
 * Every check goes through the local True helper, so the first false condition throws and stops
 * the run. The local functions at the bottom capture `now`, `basis`, `index`, `broadNames` and
 * `daylight`, so each of these must be assigned before the function that reads it is first called.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BrariVo;

// Headless coverage for the Saved Search engine: immutable intent, calendar-day
// resolution, scope/date filtering before global pagination and sorting,
// sort-independent predicates, repair/path invalidation and indexed-versus-saved equality.
public static class SavedSearchTests
{
    /// <summary>
    /// The runtime argument is only a parent directory for the temporary fixture folder, which the
    /// finally block deletes.
    /// </summary>
    public static void Run(string runtime)
    {
        // The counter rises only after a condition passes, and a failure throws at once. The final
        // PASS line is therefore reached only when every check passed, and it reports how many
        // ran.
        var checks = 0; void True(bool value, string text) { if (!value) throw new InvalidOperationException("Saved Search: " + text); checks++; }
        // Returns true only for InvalidOperationException. Any other exception type propagates out
        // of Run instead of counting as a rejection, and an action that completes returns false.
        bool Throws(Func<object> action) { try { _ = action(); return false; } catch (InvalidOperationException) { return true; } }

        // With a zero offset, now.UtcDateTime has the same clock value, so the expected relative
        // bounds can be written directly from it.
        var now = new DateTimeOffset(2026, 11, 4, 12, 0, 0, TimeSpan.Zero);
        var blank = new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Past7Days, null, null, SearchSort.Modified, true);
        var filterOnly = blank.Resolve(now);
        // Worked example: Past7Days at 2026-11-04 12:00 UTC resolves to a range from 2026-10-28
        // 12:00 to 2026-11-04 12:00, and the empty query becomes "*".
        True(blank.IsActive && blank.IsRelativeDate && filterOnly.Query is "*" && filterOnly.ModifiedFromUtc == now.AddDays(-7).UtcDateTime && filterOnly.ModifiedUntilUtc == now.UtcDateTime,
            "filter-only searches resolve a relative definition against one supplied clock instant");
        // A `with` copy keeps the already resolved bounds. Resolving again one minute later moves
        // the lower bound to 12:01, which is the only way the window advances.
        True((filterOnly with { Offset = 300 }).ModifiedFromUtc == filterOnly.ModifiedFromUtc
             && (blank.Resolve(now.AddMinutes(1)).ModifiedFromUtc != filterOnly.ModifiedFromUtc),
            "paging retains its pinned bounds and deliberate clock refresh advances the window without index changes");
        // The same empty definition with an Any date and Both kind is inactive and resolves to an
        // empty query. Changing only the kind to Files makes it resolve to "*".
        True(!new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).IsActive
             && new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).Resolve(now).Query.Length == 0
             && new SearchDefinition("", null, true, SearchKind.Files, SearchDateMode.Any, null, null, SearchSort.Modified, true).Resolve(now).Query == "*",
            "a fresh empty search stays idle while a kind-only search runs");
        // Invalid state is a programming defect and must never be normalized into a
        // broader query or a silent failure path.
        True(Throws(() => new SearchDefinition("", "relative", true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).Normalize())
                && Throws(() => new SearchDefinition("", "", true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).Normalize())
                && Throws(() => new SearchDefinition("", "C:\\" + new string('a', 1100), true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).Normalize())
                && Throws(() => new SearchDefinition("", null, true, (SearchKind)88, SearchDateMode.Any, null, null, SearchSort.Modified, true).Normalize())
                && Throws(() => new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Custom, new DateOnly(2026, 2, 2), new DateOnly(2026, 2, 1), SearchSort.Modified, true).Normalize()),
            "invalid scope, oversized scope, unknown kind and reversed dates reject rather than broaden the query");

        // Fixed offsets prove transition lengths; conversion to UTC proves effective midnight.
        var daylight = TimeZoneInfo.CreateCustomTimeZone("SavedSearchTestZone", TimeSpan.FromHours(-5), "Test", "Standard", "Daylight", new[]
        {
            TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(new DateTime(2020, 1, 1), new DateTime(2030, 12, 31), TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 2, DayOfWeek.Sunday),
                TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 11, 1, DayOfWeek.Sunday))
        });
        // March 8 local midnight is 05:00 UTC and March 9 midnight is 04:00 UTC, so the inclusive
        // day spans 23 hours.
        var springDay = Resolve(new DateOnly(2026, 3, 8));
        // November 1 midnight is 04:00 UTC and November 2 midnight is 05:00 UTC, so the inclusive
        // day spans 25 hours.
        var fallDay = Resolve(new DateOnly(2026, 11, 1));
        True(springDay.ModifiedUntilUtc - springDay.ModifiedFromUtc == TimeSpan.FromHours(23)
             && fallDay.ModifiedUntilUtc - fallDay.ModifiedFromUtc == TimeSpan.FromHours(25),
             "inclusive calendar dates end at next local midnight across both DST transitions");

        // The round trip must compare equal with ==. Normalize must trim " x " to "x" and drop the
        // trailing separator from the folder.
        True(JsonSerializer.Deserialize<SearchDefinition>(JsonSerializer.Serialize(blank)) == blank
             && new SearchDefinition(" x ", @"X:\Scope\", false, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true).Normalize()
                == new SearchDefinition("x", @"X:\Scope", false, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true),
            "saved immutable intent round-trips independently of execution state and normalizes folder separators");

        // One deterministic indexed tree exercises folder and descendant scope before the
        // 300-row global cutoff, date predicates through repairs, and path invalidation.
        var basis = now.AddDays(-2).UtcDateTime.Ticks;
        // The tree comes from Enumerate: Outside holds items 0000–0349, Scope holds 0350–0699 plus
        // item-unknown.txt, and Deep (under Scope) holds 0700–0749.
        var index = Tree("X:\\");
        const string filterScope = @"X:\Scope";
        // A non-recursive files-only Name search of X:\Scope. Its first hit being item-0350 shows
        // ascending order.
        var exact = new SearchDefinition("item*", filterScope, false, SearchKind.Files, SearchDateMode.Any, null, null, SearchSort.Name, false).Resolve(now);
        // If the scope were applied after a global 300-row cutoff, Outside's items 0000–0349 would
        // fill this page instead.
        var folderPage = Find(exact);
        // Scope has 351 direct files: 0350–0699 plus item-unknown.txt. Offset 300 therefore leaves
        // 51, starting at item-0650 and ending with item-unknown, which sorts after the digits.
        var folderSecond = Find(exact with { Offset = 300 });
        True(folderPage.Hits.Length == 300 && folderPage.Hits[0].Name == "item-0350.txt"
             && folderSecond.Hits.Length == 51 && folderSecond.Hits[0].Name == "item-0650.txt"
             && folderSecond.Total == 351 && !folderSecond.HasMore,
            "folder filtering precedes the global 300-row cutoff and eligible page offsets");

        // Adding Deep's 50 files gives 401 and a second page of 101. ScopeOther shares the "Scope"
        // prefix but must not match, and the file under Denied must stay hidden.
        var recursive = Find(exact with { Recursive = true, Offset = 300 });
        True(recursive.Hits.Length == 101 && recursive.Total == 401
             && recursive.Hits.Any(h => h.Path.Contains("\\Deep\\"))
             && recursive.Hits.All(h => !h.Path.Contains("ScopeOther") && !h.Path.Contains(@"\Denied\")),
            "recursive scope includes descendants, excludes sibling prefixes and preserves denied-ancestor checks");

        // Names are sorted with Order before comparison, so only membership is asserted and not
        // result order.
        var folders = Find(exact with { Query = "*", Kind = SearchKind.Folders });
        True(folders.Hits.Select(h => h.Name).Order().SequenceEqual(new[] { "Deep", "Denied" })
             && folders.Hits.All(h => h.Path != filterScope),
            "folder kind returns direct child folders but not the scope folder itself");

        // The item at basis+650 is included by the lower bound, and item-0700 would be excluded by
        // the upper bound. This leaves items 0650–0699; item-unknown, stamped 0, falls outside.
        var strictDate = exact with
        {
            ModifiedFromUtc = new DateTime(basis + 650, DateTimeKind.Utc),
            ModifiedUntilUtc = new DateTime(basis + 700, DateTimeKind.Utc)
        };
        // All 50 matches lie past the first 300 unfiltered rows, so they are only found if the
        // date filter runs before paging.
        var datePage = Find(strictDate);
        True(datePage.Total == 50 && datePage.Hits.Length == 50 && datePage.Hits[0].Name == "item-0650.txt"
             && datePage.Hits[^1].Name == "item-0699.txt" && datePage.Hits.All(h => h.ModifiedUtc is not null),
            "date range uses inclusive lower/exclusive upper bounds, excludes unknown dates and filters beyond the unfiltered first page");
        // The dates argument replaces "ready". With "off" or "warming", the expected answer is
        // zero hits with FiltersAvailable false, not an unfiltered page.
        var disabled = Find(strictDate, "off");
        True(disabled is { FiltersAvailable: false, Hits.Length: 0 } && Find(strictDate, "warming") is { FiltersAvailable: false, Hits.Length: 0 },
            "unavailable retained dates never degrade a date predicate to unfiltered results");
        // IsVisible rejects X:\Scope\Denied, so the scope is unavailable rather than searched
        // through its parent.
        var denied = Find(exact with { Folder = @"X:\Scope\Denied" }, "ready");
        True(denied is { ScopeAvailable: false, Hits.Length: 0 },
            "an inaccessible selected scope explicitly fails without searching a wider folder");

        // Each sort first runs once, then moves item-0650's timestamp (entry 1000 + 650) to
        // basis-1 and expects 49 matches. It then restores basis+650 and expects 50, so every
        // iteration starts from the same index state.
        foreach (var sort in new[] { SearchSort.Name, SearchSort.Folder, SearchSort.Modified })
        {
            var request = strictDate with { Sort = sort };
            _ = Find(request);
            index.RepairModified(1650UL, basis - 1);
            var removed = Find(request);
            True(removed.Total == 49 && removed.Hits.All(h => h.Name != "item-0650.txt"), $"date repairs invalidate filtered membership for {sort}");
            index.RepairModified(1650UL, basis + 650);
            True(Find(request).Total == 50, $"date repair reintroduces membership for {sort}");
        }

        // Streaming must apply precisely the same scope predicate in its raw
        // per-drive stream before offset.
        var lazyRequest = (exact with { Offset = 300, Limit = 80 }).Normalize();
        var lazy = PreparedSearch.Streaming([index], lazyRequest, true, IsVisible, _ => true, default, null);
        True(lazy.Hits.Select(h => h.Path).SequenceEqual(folderSecond.Hits.Select(h => h.Path)),
            "bounded streaming applies the same scope before its raw batches and eligible page offsets");
        var lazyDate = PreparedSearch.Streaming([index], strictDate.Normalize(), true, IsVisible, _ => true, default, null);
        True(lazyDate.Hits.Select(h => h.Path).SequenceEqual(datePage.Hits.Select(h => h.Path)),
            "streaming applies the same date predicate before its sorted batches");

        // QueryBuilds is snapshotted so that the next two Find calls, which change only the sort,
        // can be shown not to rebuild anything.
        var builds = index.QueryBuilds;
        _ = Find(strictDate with { Sort = SearchSort.Folder });
        _ = Find(strictDate with { Sort = SearchSort.Modified });
        True(index.QueryBuilds == builds, "sort changes reuse filtered candidate identities");
        // Re-parenting entry 102 (Deep) under 100 (Outside) removes Deep's 50 files from Scope's
        // descendants, so the recursive total drops from 401 to 351.
        index.Apply(new UsnEntry(102, 100, "Deep", true, 8192, 0, 0, 0));
        True(Find(exact with { Recursive = true, Offset = 300 }).Total == 351,
            "moving an ancestor out of scope invalidates cached descendant membership");

        // A 110,000-name broad flat tree is used because its lexicographic order differs
        // from case-insensitive creation order.
        var broad = new VolumeIndex(@"B:\", 5);
        // Prefixes cycle z, _, a, K, é. Under OrdinalIgnoreCase, case folding puts a- before K-
        // before z- before _- before é-. Ascending pages therefore come entirely from the a-
        // names, unlike creation order.
        var broadNames = Enumerable.Range(0, 110_000).Select(i => ((i % 5) switch
        {
            0 => "z-", 1 => "_-", 2 => "a-", 3 => "K-", _ => "é-"
        }) + i.ToString("D6") + ".txt").ToArray();
        broad.Build(EnumerateBroad, true);
        foreach (var descending in new[] { false, true })
        {
            var request = new SearchRequest("*", SearchSort.Name, descending, 0, 300) { Kind = SearchKind.Files };
            // The expected sequence uses the same OrdinalIgnoreCase comparer that the engine's
            // Name order must reproduce.
            var expected = descending
                ? broadNames.OrderByDescending(n => n, StringComparer.OrdinalIgnoreCase)
                : broadNames.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
            // HasMore must be true, since 110,000 files exceed one 300-row page.
            var naturalFirst = IndexSearch.Find([broad], request, _ => true, "ready", default, _ => true);
            True(naturalFirst.Hits.Select(h => h.Name).SequenceEqual(expected.Take(300))
                 && naturalFirst.HasMore,
                $"broad Name {(descending ? "descending" : "ascending")} preserves global punctuation/Unicode ordering before its first page");
            // The second page must continue exactly where the first ended. It is compared against
            // the expected sequence after skipping 300 and taking 300.
            var lazyFirst = IndexSearch.Find([broad], request with { Offset = 300 }, _ => true, "ready", default, _ => true);
            True(lazyFirst.Hits.Select(h => h.Name).SequenceEqual(expected.Skip(300).Take(300)),
                $"streaming lookahead preserves the next page boundary in {(descending ? "descending" : "ascending")} Name order");
        }

        // A random six-hex-digit suffix keeps concurrent or leftover runs from sharing a folder.
        // The database goes into its roots subfolder, where NameIndex is expected to find it.
        var saved = Path.Combine(runtime, "saved-search-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(Path.Combine(saved, "roots"));
        try
        {
            // Pooling is off, so disposing the connection releases the file before the finally
            // block deletes the folder.
            var builder = new SqliteConnectionStringBuilder { DataSource = Path.Combine(saved, "roots", "saved.sqlite"), Pooling = false };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using var create = connection.CreateCommand(); create.CommandText = "CREATE TABLE entries(path TEXT,parent TEXT,name TEXT,directory INTEGER,bytes INTEGER,modified INTEGER)"; create.ExecuteNonQuery();
                using var transaction = connection.BeginTransaction();
                using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO entries VALUES($p,$parent,$n,$d,$b,$m)";
                // The six parameters are created once and overwritten for each row, so Insert
                // reuses one prepared command inside the single transaction.
                foreach (var name in new[] { "$p", "$parent", "$n", "$d", "$b", "$m" }) insert.Parameters.Add(new SqliteParameter(name, null!));
                void Insert(string path, string parent, bool directory, long modified)
                {
                    insert.Parameters[0].Value = path; insert.Parameters[1].Value = parent;
                    insert.Parameters[2].Value = Paths.Name(path); insert.Parameters[3].Value = directory ? 1 : 0;
                    // A nonzero byte count lets the later check assert that saved hits report
                    // SizeKnown.
                    insert.Parameters[4].Value = 12; insert.Parameters[5].Value = modified;
                    _ = insert.ExecuteNonQuery();
                }
                // Only the root, Scope and Outside are stored, with no Deep and no unknown-date
                // file. Scope therefore has 350 saved files, not 351.
                Insert(@"X:\", "", true, basis); Insert(filterScope, @"X:\", true, basis); Insert(@"X:\Outside", @"X:\", true, basis);
                for (int i = 0; i < 700; i++)
                {
                    var parent = i < 350 ? @"X:\Outside" : filterScope;
                    // The timestamps repeat basis + i from the indexed tree, so saved and indexed
                    // date filters must choose the same items.
                    Insert(Path.Join(parent, $"item-{i:D4}.txt"), parent, false, basis + i);
                }
                transaction.Commit();
            }

            var names = new NameIndex(saved);
            // 350 saved files lie in scope, so offset 300 leaves 50, starting at item-0650.
            var fromSaved = names.Find(exact with { Offset = 300 }, default, true);
            True(fromSaved.Total == 350 && fromSaved.Hits.Length == 50 && fromSaved.Hits[0].Name == "item-0650.txt"
                 && fromSaved.Hits.All(h => h.SizeKnown),
                 "saved scans retain ancestor roots and filter globally before paging with known sizes intact");
            True(names.Find(strictDate, default, true).Hits.Select(h => h.Path).SequenceEqual(datePage.Hits.Select(h => h.Path)),
                "saved and indexed filters share date bounds and ordering");

            // The live and saved sources merge in one global order before offset/limit.
            var otherDrive = Tree(@"Y:\");
            // Across all drives recursively, saved X: and live Y: each contribute 0650–0699 under
            // strictDate, for a total of 100. The merged, sorted list is then cut by skipping 25
            // and taking 60.
            var hybridRequest = strictDate with { Folder = null, Recursive = true, Offset = 25, Limit = 60 };
            var hybrid = EverywhereSearch.Find(names, hybridRequest, LiveDate, default);
            // The expected page is built independently: both sources are concatenated, sorted with
            // SearchPageBuilder.Compare under the same request, and paged only afterwards.
            var expected = datePage.Hits.Concat(IndexSearch.Find([otherDrive], hybridRequest with { Offset = 0, Limit = 300 }, IsVisible, "ready", default, _ => true).Hits)
                .OrderBy(h => h, Comparer<NameHit>.Create((a, b) => SearchPageBuilder.Compare(a, b, hybridRequest))).Skip(25).Take(60).ToArray();
            True(hybrid.Hits.Select(h => h.Path).SequenceEqual(expected.Select(h => h.Path)) && hybrid.Total == 100,
                "live and saved date-filtered sources merge into one global order before the requested offset and limit");
            True(!hybrid.Indexing, "a live drive is not reported as indexing");
            // A live drive still being read must be visible as pending rather than final.
            var indexing = EverywhereSearch.Find(names, hybridRequest, request => LiveDate(request) with
            {
                Drives = [new IndexDrive(@"Y:\", 0, 0, now.UtcDateTime, "indexing · 120,000 names read", null)]
            }, default);
            True(indexing.Indexing, "a drive the service is still reading marks the answer as pending, not as a final empty result");

            // An older service must not be trusted with filters: correctly filtered saved
            // rows remain useful, but the answer is never labelled Live.
            var savedFallback = EverywhereSearch.Find(names, strictDate,
                _ => new IndexReply("search3", [], 0, false, [new IndexDrive(@"X:\", 1000, 0, now.UtcDateTime, "live", null)], "old",
                    "ignored unknown fields", 0, ["search2", "search3"], null, null, false, false, 0, false, null, false, "", "", false, null, true, true, false, null, ""),
                default);
            True(!savedFallback.Live && savedFallback.Hits.Length == 50 && savedFallback.State.Contains("saved scans only"),
                "an older search3 service cannot silently ignore filters or exclude saved scans on its drive");

            // The client must distinguish a *transient* service failure from an old/absent
            // service.
            var transientTimedOut = false;
            // Each flag is set only inside its catch, so a call that returns normally leaves it
            // false and fails the check. A null reply must map to TimedOut and a "Busy" reply to
            // Busy, both retryable.
            try { _ = EverywhereSearch.Find(names, strictDate, _ => null!, default); }
            catch (SearchRequestException failure) { transientTimedOut = failure is { Outcome: SearchOutcome.TimedOut, Retryable: true }; }
            var transientBusy = false;
            try { _ = EverywhereSearch.Find(names, strictDate, _ => new IndexReply("search4", [], 0, false, [], "fixture", "Busy", 0, null, null, null, false, false, 0, false, null, false, "", "", false, null, true, true, true, null, ""), default); }
            catch (SearchRequestException failure) { transientBusy = failure is { Outcome: SearchOutcome.Busy, Retryable: true }; }
            True(transientTimedOut && transientBusy, "transient timeout or busy reply enters the UI's retained-row retry path instead of permanently claiming legacy saved-only coverage");

            // If a service cannot apply the date predicate, the saved rows keep it and the
            // answer reports that filters are unavailable.
            var untrusted = EverywhereSearch.Find(names, strictDate,
                _ => new IndexReply("search4", [], 0, false, [new IndexDrive(@"X:\", 1000, 0, now.UtcDateTime, "live", null)], "test", "dates off", 0, ["search4"], null, null, false, false, 0, false, null, false, "", "", false, null, false, true, false, null, ""), default);
            True(!untrusted.FiltersAvailable && untrusted.Hits.Length == 50 && untrusted.State.Contains("dates off"),
                "date-unavailable service fallback keeps the predicate and reports lost live coverage");
            // A reply with outcome Unavailable and code "coverage-unavailable" must still yield
            // the 50 saved hits, marked "saved scans only" and not Live.
            var noLiveCoverage = EverywhereSearch.Find(names, strictDate,
                _ => new IndexReply("search5", [], 0, false, [], "fixture", "No indexed drive covers this folder.", 0,
                    ["search2", "search4", "search5"], null, null, false, false, 0, false, null, false, "", "", false, null, true, true, false,
                    SearchOutcome.Unavailable, "coverage-unavailable"), default);
            True(noLiveCoverage.Hits.Length == 50 && noLiveCoverage.State.Contains("saved scans only") && !noLiveCoverage.Live,
                "a running service without relevant coverage retains correctly filtered saved-scan results");
            // Although 50 saved rows match, a live scope denial must produce zero hits with
            // ScopeAvailable false.
            var deniedLive = EverywhereSearch.Find(names, strictDate,
                _ => new IndexReply("search4", [], 0, false, [new IndexDrive(@"X:\", 1000, 0, now.UtcDateTime, "live", null)], "test", "scope unavailable", 0, ["search4"], null, null, false, false, 0, false, null, false, "", "", false, null, true, false, false, null, ""), default);
            True(!deniedLive.ScopeAvailable && deniedLive.Hits.Length == 0,
                "a live scope access denial cannot be replaced with stale rows from saved scans");

            // Built from strictDate's fields, so after the JSON round trip the normalized MatchKey
            // must equal strictDate's.
            var request4 = new IndexRequest("search4", strictDate.Query, 300, "stable", "", SearchSort.Name, true, 0,
                null, "", "", "", "", 0, strictDate.Folder!, strictDate.Recursive, strictDate.Kind, strictDate.ModifiedFromUtc, strictDate.ModifiedUntilUtc);
            True(JsonSerializer.Deserialize<IndexRequest>(JsonSerializer.Serialize(request4))!.ToSearchRequest().Normalize().MatchKey == strictDate.MatchKey,
                "scope, kind and pinned date bounds survive the JSON wire contract");
            // A real on-disk folder holding one file, so the service can check the scope's
            // existence and access.
            var live = Path.Combine(saved, "live");
            Directory.CreateDirectory(live);
            File.WriteAllText(Path.Combine(live, "one.txt"), "owned fixture");
            // The volume root is the live folder. The single file is stamped basis, two days
            // before now, which is inside the request's seven-day window.
            var serviceVolume = new VolumeIndex(live + "\\", 5); serviceVolume.Build(each => each(new UsnEntry(100, 5, "one.txt", false, 0, 0, 0, basis)), true);
            // Y: is built with false where every other volume passes true. The checks below treat
            // Y: as still warming.
            var otherVolume = new VolumeIndex(@"Y:\", 5); otherVolume.Build(each => each(new UsnEntry(100, 5, "other.txt", false, 0, 0, 0, 0)), false);
            // The using declaration disposes the engine at the end of the try block, before
            // finally deletes its folder.
            using var serviceIndex = new IndexEngine(saved, [serviceVolume, otherVolume], null);
            var serviceRequest = new IndexRequest("search4", "*", 300, "stable", "", SearchSort.Name, true, 0,
                null, "saved-search-test", "first", "", "", 1, live, true, SearchKind.Files, now.AddDays(-7).UtcDateTime, now.UtcDateTime);
            var answer = FastSearchNativeTests.SessionOverPipe(serviceIndex, serviceRequest);
            // Only the live folder's drive is relevant, so exactly one drive and one hit are
            // expected.
            True(answer is { FiltersAvailable: true, Hits.Length: 1 }
                 && answer.DateMetadataState == "ready" && answer.Features.Contains("search4")
                 && answer.Drives.Length == 1,
                 "search4 handler uses readiness and coverage of the relevant drive only under actual pipe impersonation");
            // Y: is still warming here, so an all-drive date search is partial.
            var partial = FastSearchNativeTests.SessionOverPipe(serviceIndex, serviceRequest with { Folder = null });
            True(partial is { FiltersAvailable: true, Hits.Length: 1 }
                 && partial.DateMetadataState == "ready" && partial.State.Contains("partial")
                 && partial.State.Contains("Y:"),
                 "all-drive date search answers from the drive whose dates are ready and names the drive still warming");
            var noDate = FastSearchNativeTests.SessionOverPipe(serviceIndex, serviceRequest with
            {
                Folder = null, ModifiedFromUtc = null, ModifiedUntilUtc = null,
                Sort = SearchSort.Name, ClientId = "saved-search-named", RequestId = "named"
            });
            // With the dates cleared as well, Y:'s warming state no longer limits coverage, so the
            // answer is not partial.
            True(noDate.FiltersAvailable && !noDate.State.Contains("partial"),
                "a search without dates covers every drive, warming or not");
            // The token, revision and cursor are reused from the files answer while only the kind
            // changes. The stale page must expire, restart at offset 0 and get a new token.
            var kindChanged = FastSearchNativeTests.SessionOverPipe(serviceIndex, serviceRequest with
            {
                Kind = SearchKind.Folders,
                Offset = 1, QueryToken = answer.QueryToken, IndexRevision = answer.IndexRevision, Cursor = answer.Cursor
            });
            True(kindChanged.RevisionExpired && kindChanged.Offset == 0 && kindChanged.QueryToken != answer.QueryToken,
                "changing filter identity invalidates a previous page token even with an unchanged index");
            // "relative" is rejected as a scope, so the answer is empty with FiltersAvailable
            // false.
            var invalid = FastSearchNativeTests.SessionOverPipe(serviceIndex, serviceRequest with { Folder = "relative" });
            True(!invalid.FiltersAvailable && invalid.Hits.Length == 0,
                "the actual service rejects invalid scope without widening it");
            // The folder under the live root does not exist, so the answer must be unavailable and
            // empty.
            var missing = FastSearchNativeTests.SessionOverPipe(serviceIndex, serviceRequest with { Folder = Path.Combine(live, "missing") });
            True(!missing.ScopeAvailable && missing.Hits.Length == 0 && missing.State.Contains("unavailable"),
                "a missing folder reports unavailable through the real service without any scan or broader query");

            // Runs the real IndexSearch over Y: and wraps it as a search4 reply, passing through
            // total, HasMore, offset and state. A missing modified time is sent as 0 ticks.
            IndexReply LiveDate(SearchRequest request)
            {
                var results = IndexSearch.Find([otherDrive], request, IsVisible, "ready", default, _ => true);
                return new IndexReply("search4", results.Hits.Select(h => new IndexHitWire(h.Path, h.IsDirectory, 0, h.ModifiedUtc?.Ticks ?? 0)).ToArray(),
                    results.Total, results.TotalCapped, [new IndexDrive(@"Y:\", otherDrive.Count, 0, now.UtcDateTime, "live", null)], "fixture", results.State, 0,
                    ["search2", "search4"], null, null, false, results.HasMore, results.Offset, results.SortAvailable, "ready", false, "", "", false, null, true, true, false, null, "");
            }
        }
        finally { Directory.Delete(saved, recursive: true); }

        // Reached only when no check threw.
        Console.WriteLine($"PASS {checks} saved Search engine checks.");

        VolumeIndex Tree(string drive)
        {
            // The second constructor argument is the parent id (5) that the enumerators use for
            // top-level entries.
            var volume = new VolumeIndex(drive, 5);
            volume.Build(Enumerate, true);
            return volume;
        }
        void EnumerateBroad(Action<UsnEntry> each)
        {
            // Ids start at 1000, and every file shares one timestamp, so ordering can only come
            // from names.
            for (var i = 0; i < broadNames.Length; i++) each(new(1000UL + (uint)i, 5, broadNames[i], false, 0, 0, 0, basis));
        }
        void Enumerate(Action<UsnEntry> each)
        {
            // Root-level folders are Outside (100), Scope (101) and ScopeOther (103). Deep (102)
            // and Denied (104) sit under Scope.
            each(new(100, 5, "Outside", true, 0, 0, 0, basis)); each(new(101, 5, "Scope", true, 0, 0, 0, basis));
            each(new(102, 101, "Deep", true, 0, 0, 0, basis)); each(new(103, 5, "ScopeOther", true, 0, 0, 0, basis));
            each(new(104, 101, "Denied", true, 0, 0, 0, basis));
            // Items 0–349 go to Outside, 350–699 to Scope and 700–749 to Deep, each stamped basis
            // + i.
            for (var i = 0; i < 750; i++) each(new(1000UL + (uint)i, i < 350 ? 100UL : i < 700 ? 101UL : 102UL,
                $"item-{i:D4}.txt", false, 0, 0, 0, basis + i));
            // Lives in ScopeOther, whose path starts with the Scope path text, so a plain prefix
            // test would wrongly include it.
            each(new(2000, 103, "item-prefix-trap.txt", false, 0, 0, 0, basis + 2000));
            // A modified value of 0 stands for an unknown date, which every date-filtered query
            // must exclude.
            each(new(2001, 101, "item-unknown.txt", false, 0, 0, 0, 0));
            // Lies under Denied, so it is reachable only if the visibility check on ancestors is
            // skipped.
            each(new(2002, 104, "item-denied.txt", false, 0, 0, 0, basis + 3000));
        }
        // Every local query runs against the shared X: tree with "ready" dates unless a state is
        // passed.
        NameResults Find(SearchRequest request, string dates = "ready") =>
            IndexSearch.Find([index], request, IsVisible, dates, default, _ => true);
        // A one-day Custom range resolved in the daylight zone. Start and end are the same date,
        // so the span is that whole local day.
        SearchRequest Resolve(DateOnly day) => new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Custom,
            day, day, SearchSort.Modified, true).Resolve(now, daylight);
        // Case-insensitive suffix test: any path whose text ends in "Denied" is hidden, but its
        // children are not matched by this test itself.
        static bool IsVisible(string path) => !path.EndsWith("Denied", StringComparison.OrdinalIgnoreCase);
    }
}
