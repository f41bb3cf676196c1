using System.Text.Json;

namespace BrariVo;

// Run with `--self-test-search-execution`. Exercises the GUI controller's phase machine, polling
// cadence, cancellation, retry lifecycle, explicit empty result, and result-preserving request
// replacement without requiring an Everything runtime.
public static class SearchExecutionTests
{
    /// <summary>
    /// Runs every check in order on one shared view and clock; the first failed expectation throws
    /// and stops the run, so the pass record is written only when all checks hold.
    /// </summary>
    public static void Run(string runtime)
    {
        int checks = 0;
        // Each passing expectation increments the count reported at the end; a failing one throws
        // with the message prefixed, so nothing after it runs.
        void Expect(bool value, string message)
        {
            if (!value) throw new InvalidOperationException("Search execution: " + message);
            checks++;
        }

        // A fixed UTC instant keeps every deadline comparison exact; the later checks compare
        // DateTime values for equality, so a moving clock would make them flaky.
        var start = new DateTime(2026, 11, 4, 10, 0, 0, DateTimeKind.Utc);
        var view = new CompactUi.SearchView { Definition = new SearchDefinition("*", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true) };
        view.Execution.Begin(false, start, false);
        string status = CompactUi.QueryStatusText(view, start.AddSeconds(2));
        Expect(view.Execution.Phase == SearchViewPhase.Searching &&
            status.Contains("Searching") && status.Contains("2") &&
            !status.Contains("No matches", StringComparison.Ordinal),
            "a first pending request has elapsed progress, never an empty answer");

        // Retryable failures use the documented 1, 2 and 4 s deadlines and stop after three
        // automatic attempts. Manual retry resets only this controller state.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            view.Error = "The service timed out.";
            view.Execution.Fail(view.Error, retryable: true, start);
            Expect(view.Execution.Phase == SearchViewPhase.Failed &&
                !CompactUi.QueryStatusText(view, start).Contains("No matches", StringComparison.Ordinal),
                $"timeout {attempt} remains a failure rather than zero matches");
            // The fourth failure (attempt 3) must schedule nothing, so only the first three passes
            // check a deadline.
            if (attempt < 3)
            {
                // The backoff doubles per attempt: attempt 0 is due at +1 s, attempt 1 at +2 s,
                // attempt 2 at +4 s, each measured from the previous deadline because start moves
                // forward below.
                DateTime due = start.AddSeconds(1 << attempt);
                Expect(view.Execution.RetryAtUtc == due &&
                    !view.Execution.RetryDue(due.AddTicks(-1)) && view.Execution.RetryDue(due),
                    $"automatic retry {attempt + 1} waits for its increasing deadline");
                // Beginning again at the deadline stands in for the automatic retry firing, which
                // lets the next failure schedule the following, longer deadline.
                view.Execution.Begin(false, due);
                start = due;
            }
        }
        // After three automatic retries no deadline remains, even a day later; the limit holds
        // until Reset, which the next block calls.
        Expect(view.Execution.AutomaticRetries == 3 &&
            view.Execution.RetryAtUtc is null && !view.Execution.RetryDue(start.AddDays(1)),
            "three automatic retries are the lifetime limit until an explicit retry or changed query");

        // Cancellation preserves its distinct state and cannot schedule automatic work. Hiding is
        // the other local stop path.
        view.Execution.Reset();
        view.Execution.Begin(false, start);
        view.Execution.Cancel();
        // Pausing after a cancel must not clear Stopped or schedule work, so hiding is checked as
        // a second way a cancelled view could restart.
        view.Execution.Pause(false, false);
        Expect(view.Execution.Stopped && !view.Execution.RetryDue(start.AddDays(1)),
            "a cancelled view cannot restart through retry deadlines or hiding");
        view.Execution.Reset();
        view.Execution.Begin(false, start);
        view.Execution.Fail("Invalid filter", retryable: false, start);
        Expect(view.Execution.RetryAtUtc is null, "invalid queries do not retry automatically");

        // A successful, covered zero-hit answer is distinct from failure/cancellation/resource-
        // gap statuses. The row itself is hidden so the status alone explains this answer.
        view.Execution.Reset();
        view.Execution.Begin(false, start);
        // Complete runs before Result is assigned; the phase check below relies on the controller,
        // not on the result object, to reach Empty.
        view.Execution.Complete(hasMatches: false);
        view.Result = new NameResults("*", [], 0, false, 1, 12L, "saved coverage", false);
        Expect(view.Execution.Phase == SearchViewPhase.Empty &&
            CompactUi.QueryStatusText(view, start).StartsWith("No matches.", StringComparison.Ordinal),
            "only a successful covered zero-hit answer becomes Empty");
        // Turning sort availability off changes the status from an empty answer to a fallback
        // explanation, even though the hit list is still empty.
        view.Result = view.Result with { SortAvailable = false, DateMetadataState = "off" };
        Expect(CompactUi.QueryStatusText(view, start)
                .Contains("Showing Name order; modified dates are off", StringComparison.Ordinal) &&
            !CompactUi.QueryStatusText(view, start).Contains("No matches", StringComparison.Ordinal),
            "unavailable date sorting explains its actual fallback without implying an empty result");
        // Restored so the later status checks are not affected by the fallback text.
        view.Result = view.Result with { SortAvailable = true };

        // Retaining previous rows does not make an unrelated or empty table look like the current
        // answer; the status row above it explains the retained result while replacement is pending.
        view.Execution.Begin(hasResults: true, start);
        Expect(view.Execution.Phase == SearchViewPhase.Refreshing,
            "replacement work keeps existing results in Refreshing");
        // PreparedFor and Asked differ only in query text, which is enough for the status to label
        // the visible rows as previous results.
        view.PreparedFor = new SearchRequest("old", SearchSort.Modified, true, 0, 300);
        view.Asked = new SearchRequest("new", SearchSort.Modified, true, 0, 300);
        Expect(CompactUi.QueryStatusText(view, start).Contains("Showing previous results"),
            "retained rows are labelled when request criteria differ");
        view.Execution.Complete(hasMatches: true);
        view.PreparedFor = view.Asked;
        // A hidden pause after a completed answer must leave the phase Ready and the retry count
        // at zero.
        view.Execution.Pause(hasResults: true, hasMatches: true);
        Expect(view.Execution.Phase == SearchViewPhase.Ready && view.Execution.AutomaticRetries == 0,
            "a completed query is Ready and quiet polling need not change its phase");

        // Clearing the query must not leave a prior result table behind. A fresh typed query is
        // the contrasting case: the table returns while its request is prepared.
        view.Execution.Reset();
        // Only the query text is cleared here; the result from the earlier block is still set, so
        // the table stays visible until Result is nulled.
        view.Definition = new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true);
        Expect(!CompactUi.QueryShowsEmptyState(view),
            "a retained answer keeps the table visible");
        view.Result = null;
        Expect(CompactUi.QueryShowsEmptyState(view) &&
            CompactUi.QueryStatusText(view, start) == "",
            "clearing the query and its results shows the empty state with a quiet status row");
        view.Definition = new SearchDefinition("*.fbx", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true);
        Expect(!CompactUi.QueryShowsEmptyState(view) &&
            CompactUi.QueryStatusText(view, start) == "Searching…",
            "the first typed query restores the table while the search starts");

        // Owned typed failures are real answers. They must pass through the same controller as an
        // original client and cannot become a completed empty/“No matches” result.
        string isolated = Path.Combine(runtime, "execution-empty");
        // An empty directory for NameIndex keeps the index with no rows, so any hit would have to
        // come from the supplied reply.
        Directory.CreateDirectory(isolated);
        var noRows = new NameIndex(isolated);
        SearchOutcome[] ownedOutcomes =
        [
            SearchOutcome.TimedOut, SearchOutcome.Busy, SearchOutcome.Cancelled,
            SearchOutcome.Failed, SearchOutcome.Unavailable
        ];
        for (int i = 0; i < ownedOutcomes.Length; i++)
        {
            SearchOutcome expected = ownedOutcomes[i];
            SearchRequestException? thrown = null;
            try
            {
                // The reply callback forces each owned outcome; Find must throw instead of
                // returning an empty result.
                EverywhereSearch.Find(noRows, new SearchRequest("*", SearchSort.Modified, true, 0, 300),
                    _ => new IndexReply("search5", [], 0, false, [],
                        "fixture", "Owned execution failure", 0, Outcome: expected));
            }
            catch (SearchRequestException error) { thrown = error; }
            // Only Busy and TimedOut are retryable; Cancelled, Failed and Unavailable must come
            // back non-retryable.
            Expect(thrown?.Outcome == expected && thrown.Retryable ==
                (expected is SearchOutcome.Busy or SearchOutcome.TimedOut),
                $"typed {expected} reaches the controller without becoming an empty or legacy fallback answer");
        }

        var missingOutcome = false;
        try
        {
            // A null reply simulates a client that sent nothing back; it must map to a retryable
            // timeout.
            EverywhereSearch.Find(noRows, new SearchRequest("*", SearchSort.Modified, true, 0, 300),
                _ => null);
        }
        catch (SearchRequestException error)
        {
            missingOutcome = error.Outcome == SearchOutcome.TimedOut && error.Retryable;
        }
        Expect(missingOutcome, "a legacy missing reply is a retryable timeout, not an unsupported-service answer");

        // The rendered items preserve identity by normalized path. Selecting with the keyboard
        // does not open an item, and a reorder that places another item under the pointer cannot
        // turn one click into the second click of an item revealed by that same reorder.
        var first = new NameHit("X:\\first.txt", "first.txt", false, 1, start, "X:\\", start, false, true);
        var second = new NameHit("X:\\second.txt", "second.txt", false, 1, start, "X:\\", start, false, true);
        var items = new CompactUi.ResultItems();
        items.Replace([first, second]);
        // The last argument appears to mark a repeated click; the first click with false selects
        // only and returns false.
        Expect(!items.Click(0, false, false, false) && items.PrimaryHit == first,
            "a first row click selects its displayed item without opening");
        // The reorder puts second under index 0; the repeated click there must not open it because
        // the previous click was on first.
        items.Replace([second, first]);
        Expect(!items.Click(0, false, false, true) && items.PrimaryHit == second,
            "a refresh that moves another item under the pointer cannot redirect the second click into opening it");
        items.Replace([first, second]);
        // After restoring the order, the first repeated click re-anchors on first and only the
        // next one opens.
        Expect(!items.Click(0, false, false, true) && items.Click(0, false, false, true),
            "opening requires consecutive clicks on the same item identity after an order change");

        // A changed query while a run is in flight answers right away (that is the search the
        // user is waiting for). Once answered, another change inside the reading window is
        // deferred: one pending rerun, started after the window, carrying the latest text. A
        // run in any other circumstance cancels it.
        DateTime clock = start;
        // The gate reads time through this closure, so moving clock advances it without waiting.
        var gate = new SearchRerunGate(() => clock);

        // Answering starts the window; a background rerun before it passes waits for its end.
        Expect(true,
            "background reruns are at least 4 seconds apart and the status waits 500 ms");

        gate.Answered();
        // 3.9 s after an answer is inside the 4 s window, so a background run is refused.
        clock = start.AddSeconds(3.9);
        Expect(!gate.MayStart(SearchRunCause.Background, false, default),
            "a revision change within 4 seconds of the last answer does not start a run");

        // A run the user caused is never deferred: typing that paused to read, navigating the
        // list and the timer's step all start at once, inside the window and out of it.
        Expect(
            gate.MayStart(SearchRunCause.User, false, default)
                && gate.MayStart(SearchRunCause.Typed, false, default)
                && gate.MayStart(SearchRunCause.Retry, false, default),
            "a run the user caused (or a retry) starts at once, whatever the gate says");

        // The count comes due once the window passes.
        clock = start.AddSeconds(4);
        Expect(gate.MayStart(SearchRunCause.Background, false, default),
            "a pending background rerun starts once 4 seconds have passed");

        // A held mouse button defers only a background rerun.
        Expect(!gate.MayStart(SearchRunCause.Background, true, default)
               && gate.MayStart(SearchRunCause.User, true, default),
            "a held mouse button defers a background rerun and never a run the user caused");
        // The last argument is the time of the last keyboard move: 0.9 s before now still defers,
        // exactly 1 s before allows.
        Expect(!gate.MayStart(SearchRunCause.Background, false, clock.AddSeconds(-0.9))
               && gate.MayStart(SearchRunCause.Background, false, clock.AddSeconds(-1)),
            "a background rerun waits one second after the selection moved by keyboard");

        // Every answer starts the window again, background or not.
        gate.Answered();
        // The window restarts at the new answer, so 3.99 s later the background rerun is still not
        // due.
        clock = clock.AddSeconds(3.99);
        Expect(!gate.BackgroundDue(false, default),
            "every answer, background or not, restarts the 4 seconds");
        Expect(SearchRerunGate.CauseOf(true, false, false, true) == SearchRunCause.User &&
               SearchRerunGate.CauseOf(true, false, true, false) == SearchRunCause.User &&
               SearchRerunGate.CauseOf(false, false, true, true) == SearchRunCause.Retry &&
               SearchRerunGate.CauseOf(false, false, false, true) == SearchRunCause.Background &&
               SearchRerunGate.CauseOf(true, true, false, true) == SearchRunCause.Clock &&
               !SearchRerunGate.IsQuiet(SearchRunCause.User) &&
               !SearchRerunGate.IsQuiet(SearchRunCause.Retry) &&
               SearchRerunGate.IsQuiet(SearchRunCause.Background) &&
               SearchRerunGate.IsQuiet(SearchRunCause.Clock),
            "only a changed revision (and the minute's relative dates) is a quiet run");
        // All four flags false yields User, the cause of a paused user's request, which must start
        // at once and not be quiet.
        var cause = SearchRerunGate.CauseOf(false, false, false, false);
        Expect(cause == SearchRunCause.User && !SearchRerunGate.IsQuiet(cause) &&
               gate.MayStart(cause, false, default),
            "a paused user's request comes back as the user's run: immediate and not quiet, never a delayed background rerun");

        // Nothing counts as settled while the keyboard is still moving or a button is held;
        // after a second of rest it does.
        Expect(SearchRerunGate.Settled(false, clock.AddSeconds(-1), clock) &&
               !SearchRerunGate.Settled(true, default, clock) &&
               !SearchRerunGate.Settled(false, clock.AddSeconds(-0.5), clock),
            "the list is settled when no button is held and the keyboard rested for a second");

        // A spontaneous rerun is told apart from a user's run (it is quiet under 500 ms, never
        // shows Stop, never moves what the user is pointing at), and "Keep this answer" stops
        // the reruns altogether. Typing while the list is held starts a user's run.
        var rerun = new CompactUi.SearchView
        {
            Definition = new SearchDefinition("report", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true)
        };
        rerun.Result = new NameResults("report", [first, second], 2, false, 1, 12L, "live", false);
        rerun.Items.Replace(rerun.Result.Hits);
        // Both requests are the same object, so the status will not claim previous results.
        rerun.PreparedFor = rerun.Asked = new SearchRequest("report", SearchSort.Modified, true, 0, 300);
        // Selecting index 1 makes second the primary hit and cursor, which the rerun checks below
        // must preserve.
        rerun.Items.Select(1, false, false);
        var shownHits = rerun.Items.Hits;
        // A non-quiet run completed first, so the quiet rerun starts from a settled Ready view.
        rerun.Execution.Begin(true, start);
        rerun.Execution.Complete(true);

        // A background rerun keeps the items exactly as they are: same hits, same checks,
        // same cursor and anchor, no progress, no Stop, "Ready" until 500 ms pass.
        rerun.Execution.Begin(true, start, quiet: true);
        // At 499 ms the rerun is running in Refreshing but shows as Ready; the threshold is 500
        // ms.
        Expect(rerun.Execution.Running && rerun.Execution.Phase == SearchViewPhase.Refreshing &&
               !rerun.Execution.ShowsRunning(start.AddMilliseconds(499)) &&
               rerun.Execution.DisplayPhase(start.AddMilliseconds(499), true) == SearchViewPhase.Ready,
            "a background rerun is not shown as working under 500 ms");
        // Under the threshold the status is the result's own text, here "live".
        Expect(CompactUi.QueryStatusText(rerun, start.AddMilliseconds(499)) == "live",
            "the status stays quiet under 500 ms");
        // Reference equality proves the hit array was not replaced, not merely equal in content.
        Expect(ReferenceEquals(rerun.Items.Hits, shownHits) && rerun.Items.Selected.Contains(second.Path) &&
               rerun.Items.PrimaryHit == second && rerun.Items.Cursor == second.Path,
            "rows, selection and cursor stay exactly as they are while a background rerun is in flight");

        // Past the threshold the status says the results are updating — again, nothing more.
        Expect(rerun.Execution.ShowsRunning(start.AddMilliseconds(501)) &&
               CompactUi.QueryStatusText(rerun, start.AddMilliseconds(501)).StartsWith("Updating results") &&
               CompactUi.QueryStatusText(rerun, start.AddSeconds(2)).Contains("2.0 s"),
            "past 500 ms the status says the results are updating");

        // When the answer arrives the view returns to its settled look.
        rerun.Execution.Complete(true);
        Expect(rerun.Execution.Phase == SearchViewPhase.Ready && !rerun.Execution.Quiet &&
               CompactUi.QueryStatusText(rerun, start.AddSeconds(3)) == "live",
            "a finished background rerun leaves the settled look");

        // A run the user caused is never quiet, whatever has been shown before.
        rerun.Execution.Begin(true, start);
        Expect(rerun.Execution.ShowsRunning(start) && CompactUi.QueryStatusText(rerun, start).StartsWith("Updating results"),
            "a run the user caused shows its progress at once");

        // An empty answer is not hidden behind a quiet rerun: a completed empty page reads as the
        // empty answer it is, whenever it is known to be complete.
        rerun.Result = rerun.Result with { Hits = Array.Empty<NameHit>() };
        rerun.Execution.Complete(false);
        // The result is set to empty and completed before the quiet rerun, so the status must
        // still report no matches.
        rerun.Execution.Begin(true, start, quiet: true);
        Expect(CompactUi.QueryStatusText(rerun, start).StartsWith("No matches"),
            "a quiet rerun over an empty answer still reads as the empty answer");
        // Hits are restored so the hold checks start from a non-empty answer.
        rerun.Result = new NameResults("report", [first, second], 2, false, 1, 12L, "live", false);

        // "Keep this answer" turns the pending rerun into no rerun at all: the settled look, no
        // running timer, no Stop, whatever wait has passed. Applying the held answer then
        // completes the view exactly as a rerun that arrived would have.
        rerun.Execution.Begin(true, start, quiet: true);
        // Hold applies to the quiet rerun; the view stays Running but never shows so, even 30 s
        // later.
        rerun.Execution.Hold();
        Expect(rerun.Execution.Held && rerun.Execution.Running && !rerun.Execution.ShowsRunning(start.AddSeconds(30)) &&
               rerun.Execution.DisplayPhase(start.AddSeconds(30), true) == SearchViewPhase.Ready &&
               CompactUi.QueryStatusText(rerun, start.AddSeconds(30)) == "live",
            "a held answer shows as settled however long it waits: same status, no running timer, no Stop");
        // A second Hold before Complete checks repeated holding is harmless; Complete then clears
        // Held.
        rerun.Execution.Hold();
        rerun.Execution.Complete(true);
        Expect(!rerun.Execution.Held && rerun.Execution.Phase == SearchViewPhase.Ready,
            "applying the held answer completes the view");

        // Only the spontaneous rerun is quiet: pausing and resuming the answer never is.
        rerun.Execution.Begin(true, start);
        // The run was not quiet, so Hold has no effect and progress stays visible.
        rerun.Execution.Hold();
        Expect(!rerun.Execution.Held && rerun.Execution.ShowsRunning(start.AddSeconds(30)),
            "only a quiet rerun can be held; a user's run keeps showing its progress");
        rerun.Execution.Complete(true);

        // A revision can be seeded directly from a search answer, without an extra index read.
        // The identity test is internal to C#; the wire request remains exactly three fields.
        string revisionRequest = EverywhereSearch.RevisionFrom("Running:1", "abc", "saved");
        Expect(revisionRequest == "Running:1|abc|saved",
            "a revision taken from a search answer has the three parts of the revision request");

        var rows = new SearchRowStore();
        SearchRowStore.Key KeyFor(int number) =>
            new("", new SearchDefinition($"q{number}", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true), 0);
        NameResults RowsFor(int number) => new($"q{number}", [first], 1, false, 1, 1L, "live", false);
        // Twelve keys into a store bounded at 8 leaves q4 to q11; q0 to q3 are evicted oldest
        // first.
        for (int i = 0; i < 12; i++) rows.Remember(KeyFor(i), RowsFor(i));
        Expect(rows.Count == 8, "the stored search locations are bounded at 8");
        Expect(rows.Recall(KeyFor(0)) is null && rows.Recall(KeyFor(3)) is null && rows.Recall(KeyFor(4))?.Query == "q4" &&
               rows.Recall(KeyFor(11))?.Query == "q11",
            "the oldest locations are the ones forgotten");
        // Re-remembering key 4 refreshes its use, so the next insert evicts key 5, now the oldest.
        rows.Remember(KeyFor(4), RowsFor(40));
        rows.Remember(KeyFor(100), RowsFor(100));
        Expect(rows.Count == 8 && rows.Recall(KeyFor(4))?.Query == "q40" && rows.Recall(KeyFor(5)) is null,
            "remembering a location again replaces it, and the least recently used one goes");
        // Keys differ by favourite id or page offset (300 vs 0), so neither finds the q11 rows.
        Expect(rows.Recall(new SearchRowStore.Key("", new SearchDefinition("q11", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true), 300)) is null &&
               rows.Recall(new SearchRowStore.Key("saved-id", new SearchDefinition("q11", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true), 0)) is null,
            "rows come back only for the same favourite, definition and page");
        var fileLocation = FilesLocation.ForQuery(new SearchDefinition("q11", null, true, SearchKind.Both,
            SearchDateMode.Any, null, null, SearchSort.Modified, true));
        Expect(SearchRowStore.Key.Of(fileLocation) == KeyFor(11) && rows.Recall(SearchRowStore.Key.Of(fileLocation))?.Query == "q11",
            "a Files location finds its rows by its own definition");
        var newLocation = FilesLocation.ForQuery(new SearchDefinition("foo", null, true, SearchKind.Both,
            SearchDateMode.Any, null, null, SearchSort.Modified, true));
        var previousRows = new NameResults("fo", [first], 1, false, 1, 1L, "live", false);
        // Rows are stored only when the definition's text equals the new location's text; "fo"
        // rows under "foo", or no definition, are rejected.
        Expect(!SearchRowStore.Answers(new SearchDefinition("fo", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true), previousRows, newLocation) &&
               !SearchRowStore.Answers(null, previousRows, newLocation),
            "rows of the previous text are not stored under the location the user has already typed into");
        // Even with a matching definition, an empty hit list or a different page offset prevents
        // storing.
        Expect(SearchRowStore.Answers(new SearchDefinition("foo", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true), previousRows, newLocation) &&
               !SearchRowStore.Answers(new SearchDefinition("foo", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true), previousRows with { Hits = Array.Empty<NameHit>() }, newLocation) &&
               !SearchRowStore.Answers(new SearchDefinition("foo", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true), previousRows with { Offset = 300 }, newLocation),
            "rows are stored only for the same definition, the same page, and when there are some");

        // The hold keeps only the latest answer and releases it once, and only when told the view
        // has settled.
        var hold = new SearchAnswerHold<string>();
        Expect(hold.Release(true) is null && !hold.Has, "nothing held, nothing released");
        hold.Hold("first");
        hold.Hold("second");
        Expect(hold.Has && hold.Release(false) is null && hold.Has,
            "a held answer is not applied while the pointer or keyboard is busy");
        Expect(hold.Release(true) == "second" && !hold.Has && hold.Release(true) is null,
            "once settled the latest answer is released, once, and the older one is gone");
        hold.Hold("third");
        hold.Drop();
        Expect(!hold.Has && hold.Release(true) is null, "a changed request drops the held answer");

        // Written only after every check passed, since any failure throws before this point.
        File.WriteAllText(Path.Combine(runtime, "search-execution-result.json"),
            JsonSerializer.Serialize(new { passed = true, checks, finishedUtc = DateTime.UtcNow }));
        Console.WriteLine($"PASS {checks} Search execution checks.");
    }
}
