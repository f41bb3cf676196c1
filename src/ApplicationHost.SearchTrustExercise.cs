/*
 * Runs a scripted exercise against a live search window: it swaps fixture query and revision
 * delegates into the interface, clicks saved-search controls, waits for fixture conditions and
 * records each expected behaviour through RecordSearchTrust. The work is an explicit async state
 * machine in which MoveNext advances step by step. Suspended parks it on an unfinished awaiter
 * under a step number, and ResumeAt restores that awaiter on the next MoveNext call. Any exception
 * from the steps is held until the real delegates are back and the released worker has had time to
 * finish, and only then rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrariVo;

internal sealed partial class ApplicationHost : ApplicationContext
{
    private partial struct SearchTrustStateMachine : IAsyncStateMachine
    {
        /// <summary>
        /// Each call continues from the step recorded in currentState. Every step block runs only
        /// while the local state is -1, so a resumed call skips the blocks before its step until
        /// the matching ResumeAt sets state back to -1. The first call must therefore start with
        /// currentState at -1, or the steps are skipped. -2 marks a finished run.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            int state = currentState;
            ApplicationHost host = owner;
            try
            {
                TaskAwaiter awaiter = default(TaskAwaiter);
                // The unsigned cast folds two range tests into one: states 1 through 30 give 0
                // through 29 and count as resuming. -1 becomes 4294967294 and 0 becomes
                // 4294967295, so both fall outside. State 0, the initial wait, is therefore
                // handled inside this setup block rather than below.
                bool resuming = (uint)(state - 1) <= 29u;
                if (!resuming)
                {
                    // State 0 means the initial wait was parked and is now resuming, so the
                    // fixture and view must not be created again.
                    if (state != 0)
                    {
                        // The checks collection is attached to trustChecks before any
                        // RecordSearchTrust call, because every check below records through it.
                        trustChecks.checks = checks;
                        fixture = new SearchTrustFixture();
                        ui = form.Interface;
                        fixture.view = ui.QueryState(panelId);
                        // Nothing is clicked until the view shows its first real search. Its
                        // result is kept as the baseline that later steps compare against.
                        awaiter = WaitForSearchTrust(fixture.InitialSearchShown, "initial real search", 15).GetAwaiter();
                        if (Suspended(ref awaiter, 0, ref state))
                            return;
                    }
                    ResumeAt(0, ref state, ref awaiter);
                    awaiter.GetResult();
                    // The original result is kept by reference. The check after the replacement
                    // begins tests that this same object is still shown.
                    fixture.original = fixture.view.Result;
                    // The real delegates are saved before any fixture delegate replaces them, so
                    // the cleanup after the steps can always put them back.
                    realFind = ui.QueryFindForExercise;
                    realRevision = ui.QueryRevisionForExercise;
                    // oldRelease is created outside the try blocks whose finally disposes it. An
                    // exception before this point therefore never reaches a dispose of an unset
                    // event.
                    fixture.oldRelease = new ManualResetEventSlim();
                }
                try
                {
                    // On a resumed call both events already exist from the first pass, so they are
                    // created only when not resuming.
                    if (!resuming)
                        fixture.oldCompleted = new ManualResetEventSlim();
                    try
                    {
                        // States 29 and 30 resume in the cleanup wait or the final real-service
                        // wait. Both bypass the scripted steps and the delegate restore, which
                        // have already run.
                        if (state != 29 && state != 30)
                        {
                            if (state == -1)
                            {
                                // The fixture's counters and revision tag are reset only on a
                                // fresh pass. Later checks read requested and failures as absolute
                                // counts from this point.
                                fixture.requested = 0;
                                fixture.failures = 0;
                                fixture.revisionTag = "owned-service:1|initial";
                                // The row under test is the first hit of the initial search. An
                                // empty initial result throws here, outside the step catch, and
                                // fails the whole run directly.
                                fixture.path = fixture.original.Hits[0].Path;
                                // This control id is used both to click the row and to measure its
                                // vertical position before and after status changes.
                                rowControl = "search.row." + panelId + "." + fixture.path;
                                heldException = null;
                                mju = 0;
                            }
                            try
                            {
                                if (state == -1)
                                {
                                    // Later steps reach the fixture through paging. Cleanup uses
                                    // the fixture field, so it still works after paging is cleared
                                    // at the end.
                                    paging = new SearchTrustPaging
                                    {
                                        fixture = fixture
                                    };
                                    awaiter = form.ClickSavedSearchControl(rowControl, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref awaiter, 1, ref state))
                                        return;
                                }
                                ResumeAt(1, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    primary = paging.fixture.view.Items.Primary;
                                    // rowY is the baseline for the geometry checks, which pass
                                    // when the row's Y differs from it by less than 1.
                                    rowY = ui.ControlPoint(rowControl).Y;
                                    // The fixture revision and find delegates are swapped in
                                    // before the refresh, so the refresh starts the slow
                                    // replacement search through the fixture.
                                    ui.QueryRevisionForExercise = paging.fixture.FixtureRevision;
                                    ui.QueryFindForExercise = paging.fixture.FindObsolete;
                                    ui.RefreshQueryView(panelId);
                                    awaiter = WaitForSearchTrust(paging.fixture.ReplacementBegun, "slow replacement begins", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 2, ref state))
                                        return;
                                }
                                ResumeAt(2, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // While the replacement runs, the view must be Refreshing and
                                    // must still show the same primary item and the same original
                                    // result object.
                                    RecordSearchTrust(paging.fixture.view.Execution.Phase == SearchViewPhase.Refreshing
                                        && paging.fixture.view.Items.Primary == primary && paging.fixture.view.Result == paging.fixture.original,
                                        "a real window retains rows and selection while replacement search runs", ref trustChecks);
                                    RecordSearchTrust(ui.HasControl("search.stop." + panelId), "active search exposes its Stop control", ref trustChecks);
                                    awaiter = form.ClickSavedSearchControl("search.stop." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref awaiter, 3, ref state))
                                        return;
                                }
                                ResumeAt(3, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = WaitForSearchTrust(paging.fixture.StopCancelled, "Stop cancels this view", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 4, ref state))
                                        return;
                                }
                                ResumeAt(4, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // The 1200 ms pause gives any automatic restart time to
                                    // happen. The next check then expects requested to still be 1.
                                    awaiter = Task.Delay(1200).GetAwaiter();
                                    if (Suspended(ref awaiter, 5, ref state))
                                        return;
                                }
                                ResumeAt(5, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // requested == 1 means only the stopped replacement reached
                                    // the fixture, and the status text must still say "stopped"
                                    // for the retained rows.
                                    RecordSearchTrust(paging.fixture.requested == 1 && paging.fixture.view.Items.Primary == primary
                                        && CompactUi.QueryStatusText(paging.fixture.view, DateTime.UtcNow).Contains("stopped"),
                                        "Stop retains selected rows and prevents automatic restart", ref trustChecks);
                                    RecordSearchTrust(Math.Abs(ui.ControlPoint(rowControl).Y - rowY) < 1, "Stop and elapsed status leave result geometry stationary", ref trustChecks);
                                    // FindCurrent is installed before Retry is clicked, so the
                                    // explicit retry is served by a delegate that returns current
                                    // rows.
                                    ui.QueryFindForExercise = paging.fixture.FindCurrent;
                                    awaiter = form.ClickSavedSearchControl("search.retry." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref awaiter, 6, ref state))
                                        return;
                                }
                                ResumeAt(6, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = WaitForSearchTrust(paging.fixture.RetryReturned, "Retry returns current rows", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 7, ref state))
                                        return;
                                }
                                ResumeAt(7, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // requested == 2 counts the stopped replacement plus the one
                                    // Retry. The primary item must survive both.
                                    RecordSearchTrust(paging.fixture.requested == 2 && paging.fixture.view.Items.Primary == primary,
                                        "Retry explicitly resumes a stopped search with surviving selection", ref trustChecks);
                                    // Setting oldRelease lets the cancelled worker complete late.
                                    // The wait confirms it finished before the check looks for its
                                    // result.
                                    paging.fixture.oldRelease.Set();
                                    awaiter = WaitForSearchTrust(paging.fixture.ObsoleteWorkerFinished, "obsolete worker finishes", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 8, ref state))
                                        return;
                                }
                                ResumeAt(8, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // The 180 ms pause gives the late completion time to reach the
                                    // view if it were going to be applied.
                                    awaiter = Task.Delay(180).GetAwaiter();
                                    if (Suspended(ref awaiter, 9, ref state))
                                        return;
                                }
                                ResumeAt(9, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // The late completion's result carries the query "obsolete
                                    // ignored completion". The view must not show that query, must
                                    // still have hits and must be Ready.
                                    RecordSearchTrust(paging.fixture.view.Result?.Query != "obsolete ignored completion"
                                        && paging.fixture.view.Result?.Hits.Length > 0 && paging.fixture.view.Execution.Phase == SearchViewPhase.Ready,
                                        "a late cancelled completion cannot replace current results or execution state", ref trustChecks);
                                    // The 1400 ms pause lets revision probes run against the
                                    // unchanged tag. requested staying at 2 shows none of them
                                    // started a search.
                                    awaiter = Task.Delay(1400).GetAwaiter();
                                    if (Suspended(ref awaiter, 10, ref state))
                                        return;
                                }
                                ResumeAt(10, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    RecordSearchTrust(paging.fixture.requested == 2 && paging.fixture.view.Execution.Phase == SearchViewPhase.Ready
                                        && Math.Abs(ui.ControlPoint(rowControl).Y - rowY) < 1,
                                        "unchanged revision probes keep Ready quiet without rerunning or moving rows", ref trustChecks);
                                    // The timing-out delegate is installed and a refresh forces a
                                    // new search. The wait has a limit of 20, above the usual 15,
                                    // because it spans the initial failure and three retries.
                                    ui.QueryFindForExercise = paging.fixture.FindTimedOut;
                                    ui.RefreshQueryView(panelId);
                                    awaiter = WaitForSearchTrust(paging.fixture.RetriesUsedUp, "three automatic retries exhaust", 20).GetAwaiter();
                                    if (Suspended(ref awaiter, 11, ref state))
                                        return;
                                }
                                ResumeAt(11, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // After retries run out, the view must be Failed and still
                                    // show the primary item. Its status must not read "No
                                    // matches", so a failure is never presented as an empty
                                    // result.
                                    RecordSearchTrust(paging.fixture.view.Execution.Phase == SearchViewPhase.Failed
                                        && paging.fixture.view.Items.Primary == primary && !CompactUi.QueryStatusText(paging.fixture.view, DateTime.UtcNow).Contains("No matches"),
                                        "initial timeout plus three retries preserves rows and reports failure rather than an empty result", ref trustChecks);
                                    // Volatile.Write publishes the new tag to code reading it on
                                    // other threads. Only the part after the bar changes here; the
                                    // service prefix stays "owned-service:1".
                                    Volatile.Write(ref paging.fixture.revisionTag, "owned-service:1|ordinary-journal-change");
                                    awaiter = Task.Delay(1400).GetAwaiter();
                                    if (Suspended(ref awaiter, 12, ref state))
                                        return;
                                }
                                ResumeAt(12, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // failures == 4 is the initial timeout plus three retries, 1 +
                                    // 3. A fifth failure would mean the ordinary revision change
                                    // restarted the exhausted budget.
                                    RecordSearchTrust(paging.fixture.failures == 4, "ordinary journal revisions do not reset an exhausted retry budget", ref trustChecks);
                                    // The recovering delegate is installed before the tag changes,
                                    // so the reconnect triggered by the new "owned-service:2"
                                    // prefix finds working results.
                                    ui.QueryFindForExercise = paging.fixture.FindAfterRestart;
                                    Volatile.Write(ref paging.fixture.revisionTag, "owned-service:2|after-update");
                                    awaiter = WaitForSearchTrust(paging.fixture.RestartRecovered, "service restart recovers failed view", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 13, ref state))
                                        return;
                                }
                                ResumeAt(13, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // failures is still 4 here, which shows the recovery came from
                                    // the new service identity and not from another failed
                                    // attempt.
                                    RecordSearchTrust(paging.fixture.view.Result?.Hits.Length > 0 && paging.fixture.failures == 4,
                                        "a changed service identity reconnects an exhausted view without manual Retry", ref trustChecks);
                                    // A 300-hit list backs the cursor fixture. walked is reset so
                                    // the churn check can count cursor steps from a known start.
                                    paging.full = Enumerable.Range(0, 300).Select(paging.fixture.FixtureHit).ToArray();
                                    paging.walked = 0;
                                    ui.QueryFindForExercise = paging.FindByCursor;
                                    ui.RefreshQueryView(panelId);
                                    awaiter = WaitForSearchTrust(paging.fixture.FullPageReady, "full-page fixture is ready", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 14, ref state))
                                        return;
                                }
                                ResumeAt(14, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = form.ClickSavedSearchControl("search.next." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref awaiter, 15, ref state))
                                        return;
                                }
                                ResumeAt(15, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = WaitForSearchTrust(paging.fixture.PageTwoReached, "page two through its cursor", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 16, ref state))
                                        return;
                                }
                                ResumeAt(16, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = form.ClickSavedSearchControl("search.next." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref awaiter, 17, ref state))
                                        return;
                                }
                                ResumeAt(17, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = WaitForSearchTrust(paging.fixture.PageThreeReached, "page three through its cursor", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 18, ref state))
                                        return;
                                }
                                ResumeAt(18, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // walkedBefore is read after page three is reached. The churn
                                    // check compares it with later walks to prove the page was
                                    // reached again.
                                    walkedBefore = Volatile.Read(in paging.walked);
                                    Volatile.Write(ref paging.fixture.revisionTag, "owned-service:2|unrelated-file-changed");
                                    awaiter = WaitForSearchTrust(paging.fixture.ChurnRefreshed, "churn refresh completes", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 19, ref state))
                                        return;
                                }
                                ResumeAt(19, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // The shown page must still be prepared at offset 600 with no
                                    // notice. walked must have grown by at least two: if
                                    // walkedBefore is 5, the check needs walked of 7 or more, one
                                    // step for each cursor link from the first page.
                                    RecordSearchTrust(paging.fixture.view.PreparedFor?.Offset == 600
                                        && paging.fixture.view.Notice.Length == 0
                                        && !(Volatile.Read(in paging.walked) < walkedBefore + 2),
                                        "ordinary churn keeps the shown page, reached again through the page chain, without a notice", ref trustChecks);
                                    awaiter = form.ClickSavedSearchControl("search.previous." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref awaiter, 20, ref state))
                                        return;
                                }
                                ResumeAt(20, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = WaitForSearchTrust(paging.fixture.PreviousPageShown, "previous page", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 21, ref state))
                                        return;
                                }
                                ResumeAt(21, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // An empty notice after Previous shows the view went back one
                                    // page rather than resetting to the first page with a notice.
                                    RecordSearchTrust(paging.fixture.view.Notice.Length == 0,
                                        "Previous from a deep page goes back one page, not to the first with a false notice", ref trustChecks);
                                    ui.QueryFindForExercise = paging.fixture.FindPlain;
                                    ui.RefreshQueryView(panelId);
                                    // Offset is cleared after switching to the plain fixture, so
                                    // the paged fixture that follows starts from the first page.
                                    paging.fixture.view.Offset = 0;
                                    awaiter = WaitForSearchTrust(paging.fixture.PlainFixtureShown, "back to the plain fixture", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 22, ref state))
                                        return;
                                }
                                ResumeAt(22, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // narrowed starts false so the paged fixture serves its full
                                    // set for the next-page step. It is turned on only together
                                    // with the revision change below.
                                    paging.narrowed = false;
                                    ui.QueryFindForExercise = paging.FindNarrowable;
                                    ui.RefreshQueryView(panelId);
                                    awaiter = WaitForSearchTrust(paging.fixture.PagedFixtureReady, "paged fixture is ready", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 23, ref state))
                                        return;
                                }
                                ResumeAt(23, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = form.ClickSavedSearchControl("search.next." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref awaiter, 24, ref state))
                                        return;
                                }
                                ResumeAt(24, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    awaiter = WaitForSearchTrust(paging.fixture.SecondPageShown, "second page is displayed", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 25, ref state))
                                        return;
                                }
                                ResumeAt(25, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // narrowed is set before the revision tag changes, so the
                                    // refresh triggered by the new tag sees the narrowed set. The
                                    // check then expects paging to restart on the first page with
                                    // a notice.
                                    Volatile.Write(ref paging.narrowed, true);
                                    Volatile.Write(ref paging.fixture.revisionTag, "owned-service:2|saved-scan-revision-changed");
                                    awaiter = WaitForSearchTrust(paging.fixture.PagingReset, "changed snapshot resets paging", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 26, ref state))
                                        return;
                                }
                                ResumeAt(26, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    RecordSearchTrust(paging.fixture.view.Execution.Phase == SearchViewPhase.Ready
                                        && CompactUi.QueryStatusText(paging.fixture.view, DateTime.UtcNow).Contains("returned to first page"),
                                        "a changed saved-scan revision restarts paging with a notice rather than a false empty old offset", ref trustChecks);
                                    ui.QueryFindForExercise = paging.fixture.FindNothing;
                                    ui.RefreshQueryView(panelId);
                                    awaiter = WaitForSearchTrust(paging.fixture.EmptyAnswerShown, "successful zero-hit answer", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 27, ref state))
                                        return;
                                }
                                ResumeAt(27, ref state, ref awaiter);
                                if (state == -1)
                                {
                                    awaiter.GetResult();
                                    // A successful zero-hit answer must report "No matches." and
                                    // clear the selection. The failure checks above require the
                                    // opposite, so only this case may empty the selection.
                                    RecordSearchTrust(CompactUi.QueryStatusText(paging.fixture.view, DateTime.UtcNow).StartsWith("No matches.") && paging.fixture.view.Items.Selected.Count == 0,
                                        "only a successful empty answer clears selection and reports No matches", ref trustChecks);
                                    // A delegate that always throws Unavailable stands in for
                                    // missing coverage. The check then expects no RetryAtUtc and
                                    // no "No matches" text.
                                    ui.QueryFindForExercise = delegate
                                    {
                                        throw new SearchRequestException("Owned fixture coverage unavailable.", SearchOutcome.Unavailable, false);
                                    };
                                    ui.RefreshQueryView(panelId);
                                    awaiter = WaitForSearchTrust(paging.fixture.UnavailableShown, "unavailable coverage", 15).GetAwaiter();
                                    if (Suspended(ref awaiter, 28, ref state))
                                        return;
                                }
                                ResumeAt(28, ref state, ref awaiter);
                                awaiter.GetResult();
                                RecordSearchTrust(paging.fixture.view.Execution.RetryAtUtc is null && !CompactUi.QueryStatusText(paging.fixture.view, DateTime.UtcNow).Contains("No matches"),
                                    "unavailable coverage is a distinct non-retrying failure", ref trustChecks);
                                // A screenshot of the final failure state is written to the host's
                                // runtime folder before the exercise leaves the fixture delegates.
                                form.ExerciseScreenshot(Path.Combine(host.runtime, "search-trust-failure.png"));
                                paging = null;
                                primary = null;
                            }
                            catch (Exception exception)
                            {
                                // A step failure is held rather than thrown, so the event release,
                                // delegate restore and refresh below run before the failure
                                // surfaces.
                                heldException = exception;
                            }
                            // The event is set again here because an earlier exception may have
                            // skipped the release step. Without it, a worker blocked on it could
                            // hold up the cleanup wait.
                            fixture.oldRelease.Set();
                            ui.QueryFindForExercise = realFind;
                            ui.QueryRevisionForExercise = realRevision;
                            ui.RefreshQueryView(panelId);
                            // The cleanup wait runs only if a request reached the fixture and
                            // oldCompleted is still unset. Its limit is 5.
                            if (fixture.requested >= 1 && !fixture.oldCompleted.IsSet)
                            {
                                awaiter = WaitForSearchTrust(fixture.WorkerCleanedUp, "owned worker cleanup", 5).GetAwaiter();
                                if (Suspended(ref awaiter, 29, ref state))
                                    return;
                                awaiter.GetResult();
                            }
                        }
                        else if (state == 29)
                        {
                            // When resuming at 29, state returns to -1 here, so the held-exception
                            // and final-wait block below runs.
                            ResumeAt(29, ref state, ref awaiter);
                            awaiter.GetResult();
                        }
                        if (state == -1)
                        {
                            if (heldException is Exception pending)
                            {
                                // ExceptionDispatchInfo rethrows with the original stack trace.
                                // The rethrow happens only after the real delegates are back and
                                // cleanup has been awaited.
                                ExceptionDispatchInfo.Capture(pending).Throw();
                            }
                            heldException = null;
                            // This wait has the largest limit, 45, for the restored real service
                            // to run a search again.
                            awaiter = WaitForSearchTrust(fixture.RealServiceResumed, "real service search resumes", 45).GetAwaiter();
                            if (Suspended(ref awaiter, 30, ref state))
                                return;
                        }
                        ResumeAt(30, ref state, ref awaiter);
                        awaiter.GetResult();
                        RecordSearchTrust(fixture.view.Execution.Phase == SearchViewPhase.Ready, "restoring the real service reconnects and displays current results", ref trustChecks);
                    }
                    finally
                    {
                        // These finally blocks also run when MoveNext returns after parking at a
                        // step. state < 0 keeps the events alive while the machine is only paused
                        // and disposes them once it finishes or fails.
                        if (state < 0 && fixture.oldCompleted != null)
                        {
                            fixture.oldCompleted.Dispose();
                        }
                    }
                }
                finally
                {
                    if (state < 0 && fixture.oldRelease != null)
                    {
                        fixture.oldRelease.Dispose();
                    }
                }
            }
            catch (Exception exception)
            {
                // -2 marks the run finished before the task faults. Resetting trustChecks means
                // the finished machine holds no reference through it.
                currentState = -2;
                trustChecks = default(SearchTrustChecks);
                builder.SetException(exception);
                return;
            }
            // A normal finish reaches this point only after the final check, with state -1, so
            // both events have already been disposed.
            currentState = -2;
            trustChecks = default(SearchTrustChecks);
            builder.SetResult();
        }

        /// <summary>
        /// Returns false when the awaiter has already completed, so execution continues
        /// synchronously on the same call.
        /// </summary>
        private bool Suspended(ref TaskAwaiter awaiter, int step, ref int state)
        {
            if (awaiter.IsCompleted)
                return false;
            // The step number goes into both the local and the field. The local makes the finally
            // blocks skip disposal, and the field tells the next MoveNext where to resume.
            state = currentState = step;
            // The awaiter is kept in a field because the local copy is lost when MoveNext returns.
            // ResumeAt reads it back from there.
            pendingAwaiter = awaiter;
            // The builder calls MoveNext again when the awaited task completes, which re-enters at
            // the stored step.
            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
            return true;
        }

        /// <summary>
        /// Acts only on the call that resumes this exact step, so the ResumeAt calls for other
        /// steps pass through with no effect.
        /// </summary>
        private void ResumeAt(int step, ref int state, ref TaskAwaiter awaiter)
        {
            if (state != step)
                return;
            awaiter = pendingAwaiter;
            // Clearing the field drops the reference to the completed task once the awaiter has
            // been handed back.
            pendingAwaiter = default(TaskAwaiter);
            // Setting state to -1 lets every step block after this point run again on the current
            // call.
            state = currentState = -1;
        }
    }
}
