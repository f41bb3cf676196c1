/*
 * Drives an IndexEngine over a synthetic volume through pipe sessions and asserts the typed
 * outcomes of the search5 protocol. It then checks the startup policy of IndexStartup.EnsureAsync
 * with fake callbacks. A throwaway folder holding two .txt files is mirrored into a VolumeIndex by
 * fake USN records, so every reply can be checked against known hits. Requests are derived from
 * one base request with `with`, mostly under rising Sequence values. Each passing check increments
 * a counter, and the folder is deleted even when a check throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace BrariVo {
    internal static class SearchProtocolTests {
        internal static void Run(string runtime) {
            int checks = 0;
            string owned = Path.Combine(runtime, "protocol-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(owned);
            void OwnedFile(string name) {
                string path = Path.Combine(owned, name); File.WriteAllText(path, "owned");
            }
            // Throws on the first failed expectation, so checks counts only passes.
            void Check(bool value, string message) {
                if (!value) throw new InvalidOperationException("Search protocol: " + message); checks++;
            }
            // Emits one directory record per component of the folder path below the root, each
            // parented to the previous reference, then both files under the last directory. For
            // example, C:\rt\protocol-x gives rt as 100 under 5 and protocol-x as 101 under 100,
            // with both files under 101. Here 5 matches the root reference given to VolumeIndex.
            void Enumerate(Action<UsnEntry> each) {
                ulong parent = 5, reference = 100; string root = Path.GetPathRoot(owned)!;
                foreach (string name in owned[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) {
                    each(new UsnEntry(reference, parent, name, true, 0, 0, 0, DateTime.UtcNow.Ticks)); parent = reference++;
                }
                each(new UsnEntry(9001, parent, "one.txt", false, 0, 0, 0, DateTime.UtcNow.Ticks));
                each(new UsnEntry(9002, parent, "two.txt", false, 0, 0, 0, DateTime.UtcNow.Ticks));
            }
            try {
                OwnedFile("one.txt"); OwnedFile("two.txt");
                var volume = new VolumeIndex(Path.GetPathRoot(owned)!, 5); volume.Build(Enumerate, true);
                using var engine = new IndexEngine(owned, new[] { volume });
                var first = new IndexRequest("search5", "*.txt", 1, "stable", "", SearchSort.Name, true, 0, null, "protocol-a", "one", "", "", 10);
                IndexReply r1 = FastSearchNativeTests.SessionOverPipe(engine, first);
                // With two matching files, the first page holds one hit and reports More with a
                // nonempty cursor.
                Check(r1.Outcome == SearchOutcome.Success && r1.Hits.Length == 1 && r1.More && (r1.Cursor?.Length ?? 0) > 0
                    && r1.Features.Contains("search5"), "search5 advertises itself and returns a typed nonempty success with a continuation");
                // Replays the query token, index revision and cursor from r1 at offset 1, so the
                // other file must come back.
                var second = first with { Offset = 1, QueryToken = r1.QueryToken, IndexRevision = r1.IndexRevision, Cursor = r1.Cursor, RequestId = "two", Sequence = 11 };
                IndexReply r2 = FastSearchNativeTests.SessionOverPipe(engine, second);
                Check(r2.Outcome == SearchOutcome.Success && !r2.RevisionExpired && r2.Hits.Length == 1 && r2.Hits[0].Path != r1.Hits[0].Path,
                    "opaque cursor advances the exact permitted result sequence");
                // Using that cursor under another client id, with an invented cursor, or with the
                // sort flipped must each report RevisionExpired at Offset 0, a restart from the
                // top.
                IndexReply other = FastSearchNativeTests.SessionOverPipe(engine, second with { ClientId = "protocol-b" });
                Check(other.RevisionExpired && other.Offset == 0, "another view cannot borrow the first view's cursor");
                IndexReply forged = FastSearchNativeTests.SessionOverPipe(engine, second with { Cursor = "not-a-cursor", Sequence = 12 });
                Check(forged.RevisionExpired && forged.Offset == 0, "an invented cursor restarts safely rather than entering raw traversal state");
                IndexReply changedSort = FastSearchNativeTests.SessionOverPipe(engine, second with { Descending = !first.Descending, Sequence = 13 });
                Check(changedSort.RevisionExpired && changedSort.Offset == 0, "sort changes invalidate an earlier continuation");
                // Sequence 1 is below the sequences already sent, so the reply must be superseded
                // cancellation.
                IndexReply stale = FastSearchNativeTests.SessionOverPipe(engine, first with { Sequence = 1 });
                Check(stale.Outcome == SearchOutcome.Cancelled && stale.ErrorCode == "superseded",
                    "an old sequence is cancellation, never empty success");
                IndexReply empty = FastSearchNativeTests.SessionOverPipe(engine, first with { Query = "no-owned-match.zzz", Sequence = 14 });
                Check(empty.Outcome == SearchOutcome.Success && empty.Hits.Length == 0, "only a completed zero-match query returns empty success");
                // An undefined kind value must fail with invalid-search rather than return an
                // empty success.
                IndexReply invalid = FastSearchNativeTests.SessionOverPipe(engine, first with { Kind = (SearchKind)999, Sequence = 15 });
                Check(invalid.Outcome == SearchOutcome.Failed && invalid.ErrorCode == "invalid-search",
                    "invalid criteria is a typed nonretryable failure");
                // The hook sleeps 90 ms at handler-registered, three times the 30 ms limit, so the
                // deadline expires mid-search and must yield a retryable execution-timeout.
                engine.SearchExecutionLimit = TimeSpan.FromMilliseconds(30);
                engine.SearchProgress = update => { if (update.Stage == "handler-registered") Thread.Sleep(90); };
                IndexReply timed = FastSearchNativeTests.SessionOverPipe(engine, first with { Sequence = 16 });
                Check(timed.Outcome == SearchOutcome.TimedOut && timed.Retryable && timed.ErrorCode == "execution-timeout",
                    "execution deadline produces a typed reply after its token expires");
                engine.SearchProgress = null; engine.SearchExecutionLimit = TimeSpan.FromSeconds(30);
                using (var registered = new ManualResetEventSlim())
                using (var release = new ManualResetEventSlim()) {
                    // Parks the search at handler-registered until release, so the search-cancel
                    // request targets a search that is really in flight. Both requests share
                    // client protocol-a and request id cancel-owned.
                    engine.SearchProgress = update => { if (update.Stage == "handler-registered") { registered.Set(); if (!release.Wait(TimeSpan.FromSeconds(5))) throw new IOException("Owned cancellation fixture did not release."); } };
                    var search = Task.Run(() => FastSearchNativeTests.SessionOverPipe(engine, first with { RequestId = "cancel-owned", Sequence = 17 }));
                    try {
                        Check(registered.Wait(TimeSpan.FromSeconds(5)), "a real search is registered before cancellation is requested");
                        FastSearchNativeTests.SessionOverPipe(engine, new("search-cancel", "", 300, "stable", "", SearchSort.Modified, true, 0, null, "protocol-a", "cancel-owned", "", "", 0));
                    } finally { release.Set(); }
                    IndexReply canceled = search.GetAwaiter().GetResult();
                    Check(canceled.Outcome == SearchOutcome.Cancelled && !canceled.Retryable,
                        "per-request cancellation returns cancellation rather than timeout or an empty result");
                    engine.SearchProgress = null;
                }
                // The older search3 op carries no typed Outcome but still returns the one-hit page
                // with a cursor.
                IndexReply legacy3 = FastSearchNativeTests.SessionOverPipe(engine, first with { Op = "search3", Sequence = 18 });
                Check(legacy3.Outcome == null && legacy3.Hits.Length == 1 && legacy3.Cursor?.Length > 0,
                    "legacy search3 remains a single compatible reply");
                // A folder that does not exist must report scope-unavailable rather than an empty
                // success.
                IndexReply unavailableScope = FastSearchNativeTests.SessionOverPipe(engine, first with { Folder = Path.Combine(owned, "missing-owned-scope"), Sequence = 19 });
                Check(unavailableScope.Outcome == SearchOutcome.Unavailable && !unavailableScope.ScopeAvailable
                    && unavailableScope.ErrorCode == "scope-unavailable",
                    "an unavailable scope cannot be presented as a completed empty result or widened search");
                // An engine with no volumes has no coverage to search.
                using (IndexEngine noCoverage = new IndexEngine(owned, Array.Empty<VolumeIndex>())) {
                    IndexReply unavailable = FastSearchNativeTests.SessionOverPipe(noCoverage, first);
                    Check(unavailable.Outcome == SearchOutcome.Unavailable && unavailable.ErrorCode == "coverage-unavailable",
                        "missing live coverage has a typed unavailable outcome");
                }
                // Dates are disabled on the shared volume before a new engine is built over it, so
                // a ModifiedFromUtc filter must come back unavailable with FiltersAvailable false.
                volume.DisableDates();
                using (var noDates = new IndexEngine(owned, new[] { volume })) {
                    IndexReply filterUnavailable = FastSearchNativeTests.SessionOverPipe(noDates, first with { ModifiedFromUtc = DateTime.UtcNow.AddDays(-7) });
                    Check(filterUnavailable.Outcome == SearchOutcome.Unavailable &&
                        !filterUnavailable.FiltersAvailable && filterUnavailable.ErrorCode == "filters-unavailable",
                        "date filtering without ready dates remains explicitly unavailable for saved-scan fallback");
                }

                // Counters record which fake callbacks EnsureAsync invokes. status is the reply
                // the fakes return, and it is treated as out of date except in the last call.
                int starts = 0, updates = 0, polls = 0; string selected = "";
                IndexReply status = new("status", Array.Empty<IndexHitWire>(), 0, false, Array.Empty<IndexDrive>(), "0.0.0", "live", 0, null, null, null);
                // The state callback reports Stopped on the first poll and Running afterwards, so
                // the expected path is one start, then one update request on the stable channel.
                IndexStartup.EnsureAsync(true, "stable",
                    () => (++polls == 1) ? IndexServiceState.Stopped : IndexServiceState.Running,
                    () => { starts++; return true; }, () => status,
                    channel => { updates++; selected = channel; return status; }, () => Task.CompletedTask, default).GetAwaiter().GetResult();
                Check(starts == 1 && updates == 1 && selected == "stable", "a stopped old service is started and then asked for a signed update");
                updates = 0;
                // With automatic updates off, the start and version callbacks throw if called, so
                // a running service must be left alone.
                IndexStartup.EnsureAsync(false, "stable", () => IndexServiceState.Running,
                    () => throw new Exception("Unexpected start"), () => throw new Exception("Updates disabled must not check version"),
                    _ => { updates++; return status; }, () => Task.CompletedTask, default).GetAwaiter().GetResult();
                Check(updates == 0, "disabled automatic updates never request an update");
                updates = starts = 0;
                // A NotInstalled service must be neither started nor updated, even with updates
                // enabled.
                IndexStartup.EnsureAsync(true, "stable", () => IndexServiceState.NotInstalled,
                    () => { starts++; return false; }, () => status, _ => { updates++; return status; }, () => Task.CompletedTask, default).GetAwaiter().GetResult();
                Check(starts == 0 && updates == 0, "startup never installs an absent optional service");
                updates = 0;
                // Reporting AppVersion.Number as the service version makes it current, so no
                // update is requested.
                IndexStartup.EnsureAsync(true, "stable", () => IndexServiceState.Running, () => true,
                    () => status with { Version = AppVersion.Number }, _ => { updates++; return status; }, () => Task.CompletedTask, default).GetAwaiter().GetResult();
                Check(updates == 0, "an up-to-date service is not asked to update");
                File.WriteAllText(Path.Combine(runtime, "search-protocol-result.json"),
                    JsonSerializer.Serialize(new { passed = true, checks, at = DateTime.UtcNow }));
                Console.WriteLine($"PASS {checks} Search protocol/startup checks.");
            } finally { Directory.Delete(owned, true); }
        }
    }
}
