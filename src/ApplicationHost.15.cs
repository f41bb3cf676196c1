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
    private partial struct aav : IAsyncStateMachine
    {
        /// <summary>
        /// Resumable async state machine for one self-check run. State -1 means running, 0 to 30
        /// mark the await being resumed, and -2 means finished. Each step runs only while state is
        /// -1, so a resume skips forward through the earlier blocks to the matching ResumeAt.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            int state = mji;
            ApplicationHost host = mjn;
            try
            {
                TaskAwaiter mcl = default(TaskAwaiter);
                // States 1 to 30 fall inside the range 0 to 29 after subtracting one, so resuming
                // is true for any await after the first. The initial setup and the creation of the
                // two events must not run again on those resumes.
                bool resuming = (uint)(state - 1) <= 29u;
                if (!resuming)
                {
                    // State 0 means the initial search await is being resumed, so the query-state
                    // lookup and the wait are skipped and control goes straight to ResumeAt(0).
                    if (state != 0)
                    {
                        mjm.checks = checks;
                        mjk = new zd();
                        mjo = form.Interface;
                        mjk.view = mjo.QueryState(panelId);
                        mcl = gom(mjk.lzd, "initial real search", 15).GetAwaiter();
                        if (Suspended(ref mcl, 0, ref state))
                            return;
                    }
                    ResumeAt(0, ref state, ref mcl);
                    mcl.GetResult();
                    // The first real result is kept as the baseline. Later checks compare against
                    // it to show that rows survive the refresh, Stop and failure paths.
                    mjk.original = mjk.view.Result;
                    // The live find and revision delegates are saved here so the cleanup after the
                    // exercise can always put them back, even when a step throws.
                    mjp = mjo.QueryFindForExercise;
                    mjq = mjo.QueryRevisionForExercise;
                    mjk.oldRelease = new ManualResetEventSlim();
                }
                try
                {
                    if (!resuming)
                        mjk.oldCompleted = new ManualResetEventSlim();
                    try
                    {
                        if (state != 29 && state != 30)
                        {
                            if (state == -1)
                            {
                                // Counters and the revision tag are reset only on a fresh entry,
                                // state -1. The fixture delegates read these fields, and later
                                // checks expect exact counts, such as two requests after one
                                // Retry.
                                mjk.requested = 0;
                                mjk.failures = 0;
                                mjk.revisionTag = "owned-service:1|initial";
                                // The row control id is built from the path of the first hit, so
                                // the baseline result must contain at least one hit. An empty
                                // baseline throws here, before any control is clicked.
                                mjk.path = mjk.original.Hits[0].Path;
                                mjr = "search.row." + panelId + "." + mjk.path;
                                mjt = null;
                                mju = 0;
                            }
                            try
                            {
                                if (state == -1)
                                {
                                    mjl = new ze
                                    {
                                        mag = mjk
                                    };
                                    mcl = form.ClickSavedSearchControl(mjr, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref mcl, 1, ref state))
                                        return;
                                }
                                ResumeAt(1, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mjv = mjl.mag.view.Items.Primary;
                                    mjw = mjo.ControlPoint(mjr).Y;
                                    // The revision and find delegates are swapped before
                                    // RefreshQueryView. A refresh issued earlier would still go to
                                    // the real service.
                                    mjo.QueryRevisionForExercise = mjl.mag.lze;
                                    mjo.QueryFindForExercise = mjl.mag.lzf;
                                    mjo.RefreshQueryView(panelId);
                                    mcl = gom(mjl.mag.lzg, "slow replacement begins", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 2, ref state))
                                        return;
                                }
                                ResumeAt(2, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.view.Execution.Phase == SearchViewPhase.Refreshing
                                        && mjl.mag.view.Items.Primary == mjv && mjl.mag.view.Result == mjl.mag.original,
                                        "a real window retains rows and selection while replacement search runs", ref mjm);
                                    gol(mjo.HasControl("search.stop." + panelId), "active search exposes its Stop control", ref mjm);
                                    mcl = form.ClickSavedSearchControl("search.stop." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref mcl, 3, ref state))
                                        return;
                                }
                                ResumeAt(3, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = gom(mjl.mag.lzh, "Stop cancels this view", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 4, ref state))
                                        return;
                                }
                                ResumeAt(4, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    // The wait runs past any automatic retry delay. If a retry had
                                    // fired during it, requested would already be 2 when the next
                                    // check expects 1.
                                    mcl = Task.Delay(1200).GetAwaiter();
                                    if (Suspended(ref mcl, 5, ref state))
                                        return;
                                }
                                ResumeAt(5, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.requested == 1 && mjl.mag.view.Items.Primary == mjv
                                        && CompactUi.QueryStatusText(mjl.mag.view, DateTime.UtcNow).Contains("stopped"),
                                        "Stop retains selected rows and prevents automatic restart", ref mjm);
                                    // The row's Y position must stay within one pixel of where it
                                    // was before Stop. A moving status line or elapsed timer would
                                    // shift the rows and fail this check.
                                    gol(Math.Abs(mjo.ControlPoint(mjr).Y - mjw) < 1, "Stop and elapsed status leave result geometry stationary", ref mjm);
                                    // The fixture is swapped before Retry is clicked, so the
                                    // retried request is served by the new delegate and returns
                                    // current rows.
                                    mjo.QueryFindForExercise = mjl.mag.lzi;
                                    mcl = form.ClickSavedSearchControl("search.retry." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref mcl, 6, ref state))
                                        return;
                                }
                                ResumeAt(6, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = gom(mjl.mag.lzj, "Retry returns current rows", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 7, ref state))
                                        return;
                                }
                                ResumeAt(7, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.requested == 2 && mjl.mag.view.Items.Primary == mjv,
                                        "Retry explicitly resumes a stopped search with surviving selection", ref mjm);
                                    // Releasing the old worker only after Retry has finished lets
                                    // a cancelled request complete late. The check that follows
                                    // confirms its result is dropped rather than shown.
                                    mjl.mag.oldRelease.Set();
                                    mcl = gom(mjl.mag.lzk, "obsolete worker finishes", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 8, ref state))
                                        return;
                                }
                                ResumeAt(8, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    // This short pause gives the late completion time to be
                                    // delivered before the view is inspected.
                                    mcl = Task.Delay(180).GetAwaiter();
                                    if (Suspended(ref mcl, 9, ref state))
                                        return;
                                }
                                ResumeAt(9, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.view.Result?.Query != "obsolete ignored completion"
                                        && mjl.mag.view.Result?.Hits.Length > 0 && mjl.mag.view.Execution.Phase == SearchViewPhase.Ready,
                                        "a late cancelled completion cannot replace current results or execution state", ref mjm);
                                    // The wait covers at least one revision probe. With an
                                    // unchanged tag, requested has to stay at 2 and the row must
                                    // not move.
                                    mcl = Task.Delay(1400).GetAwaiter();
                                    if (Suspended(ref mcl, 10, ref state))
                                        return;
                                }
                                ResumeAt(10, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.requested == 2 && mjl.mag.view.Execution.Phase == SearchViewPhase.Ready
                                        && Math.Abs(mjo.ControlPoint(mjr).Y - mjw) < 1,
                                        "unchanged revision probes keep Ready quiet without rerunning or moving rows", ref mjm);
                                    mjo.QueryFindForExercise = mjl.mag.lzl;
                                    mjo.RefreshQueryView(panelId);
                                    // A longer timeout of 20 seconds covers the initial attempt
                                    // plus three retries, with the retry delays in between.
                                    mcl = gom(mjl.mag.lzm, "three automatic retries exhaust", 20).GetAwaiter();
                                    if (Suspended(ref mcl, 11, ref state))
                                        return;
                                }
                                ResumeAt(11, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.view.Execution.Phase == SearchViewPhase.Failed
                                        && mjl.mag.view.Items.Primary == mjv && !CompactUi.QueryStatusText(mjl.mag.view, DateTime.UtcNow).Contains("No matches"),
                                        "initial timeout plus three retries preserves rows and reports failure rather than an empty result", ref mjm);
                                    // Changing only the part after the bar leaves the service
                                    // identity before the bar unchanged. The retry budget should
                                    // not reset, so failures stays at 4, which is one initial
                                    // attempt plus three retries.
                                    Volatile.Write(ref mjl.mag.revisionTag, "owned-service:1|ordinary-journal-change");
                                    mcl = Task.Delay(1400).GetAwaiter();
                                    if (Suspended(ref mcl, 12, ref state))
                                        return;
                                }
                                ResumeAt(12, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.failures == 4, "ordinary journal revisions do not reset an exhausted retry budget", ref mjm);
                                    mjo.QueryFindForExercise = mjl.mag.lzn;
                                    // Bumping the part before the bar from 1 to 2 stands for a
                                    // restarted service. That alone has to reconnect the failed
                                    // view while failures stays at 4, so no new failed attempts
                                    // are made.
                                    Volatile.Write(ref mjl.mag.revisionTag, "owned-service:2|after-update");
                                    mcl = gom(mjl.mag.lzo, "service restart recovers failed view", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 13, ref state))
                                        return;
                                }
                                ResumeAt(13, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.view.Result?.Hits.Length > 0 && mjl.mag.failures == 4,
                                        "a changed service identity reconnects an exhausted view without manual Retry", ref mjm);
                                    // This builds a 300-row fixture. Three pages through the
                                    // cursor end at offset 600, as the churn check expects, which
                                    // implies 300 rows per page.
                                    mjl.full = Enumerable.Range(0, 300).Select(mjl.mag.lzp).ToArray();
                                    mjl.walked = 0;
                                    mjo.QueryFindForExercise = mjl.mah;
                                    mjo.RefreshQueryView(panelId);
                                    mcl = gom(mjl.mag.lzq, "full-page fixture is ready", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 14, ref state))
                                        return;
                                }
                                ResumeAt(14, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = form.ClickSavedSearchControl("search.next." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref mcl, 15, ref state))
                                        return;
                                }
                                ResumeAt(15, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = gom(mjl.mag.lzr, "page two through its cursor", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 16, ref state))
                                        return;
                                }
                                ResumeAt(16, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = form.ClickSavedSearchControl("search.next." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref mcl, 17, ref state))
                                        return;
                                }
                                ResumeAt(17, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = gom(mjl.mag.lzs, "page three through its cursor", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 18, ref state))
                                        return;
                                }
                                ResumeAt(18, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    // The walked count is recorded before the churn. A refresh at
                                    // page three must walk the cursor chain again, adding at least
                                    // two more page requests to get back to offset 600.
                                    mjx = Volatile.Read(in mjl.walked);
                                    Volatile.Write(ref mjl.mag.revisionTag, "owned-service:2|unrelated-file-changed");
                                    mcl = gom(mjl.mag.lzt, "churn refresh completes", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 19, ref state))
                                        return;
                                }
                                ResumeAt(19, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.view.PreparedFor?.Offset == 600
                                        && mjl.mag.view.Notice.Length == 0
                                        && !(Volatile.Read(in mjl.walked) < mjx + 2),
                                        "ordinary churn keeps the shown page, reached again through the page chain, without a notice", ref mjm);
                                    mcl = form.ClickSavedSearchControl("search.previous." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref mcl, 20, ref state))
                                        return;
                                }
                                ResumeAt(20, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = gom(mjl.mag.lzu, "previous page", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 21, ref state))
                                        return;
                                }
                                ResumeAt(21, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.view.Notice.Length == 0,
                                        "Previous from a deep page goes back one page, not to the first with a false notice", ref mjm);
                                    mjo.QueryFindForExercise = mjl.mag.lzv;
                                    mjo.RefreshQueryView(panelId);
                                    // The offset is set back to 0 so the plain fixture is not
                                    // asked for an old deep page.
                                    mjl.mag.view.Offset = 0;
                                    mcl = gom(mjl.mag.lzw, "back to the plain fixture", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 22, ref state))
                                        return;
                                }
                                ResumeAt(22, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mjl.narrowed = false;
                                    mjo.QueryFindForExercise = mjl.mai;
                                    mjo.RefreshQueryView(panelId);
                                    mcl = gom(mjl.mag.lzx, "paged fixture is ready", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 23, ref state))
                                        return;
                                }
                                ResumeAt(23, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = form.ClickSavedSearchControl("search.next." + panelId, MouseButtons.Left).GetAwaiter();
                                    if (Suspended(ref mcl, 24, ref state))
                                        return;
                                }
                                ResumeAt(24, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    mcl = gom(mjl.mag.lzy, "second page is displayed", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 25, ref state))
                                        return;
                                }
                                ResumeAt(25, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    // Narrowing is turned on before the scan-revision change, so
                                    // the refreshed snapshot no longer reaches the shown page. The
                                    // view should go back to the first page and show a notice
                                    // instead of an empty page.
                                    Volatile.Write(ref mjl.narrowed, true);
                                    Volatile.Write(ref mjl.mag.revisionTag, "owned-service:2|saved-scan-revision-changed");
                                    mcl = gom(mjl.mag.lzz, "changed snapshot resets paging", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 26, ref state))
                                        return;
                                }
                                ResumeAt(26, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(mjl.mag.view.Execution.Phase == SearchViewPhase.Ready
                                        && CompactUi.QueryStatusText(mjl.mag.view, DateTime.UtcNow).Contains("returned to first page"),
                                        "a changed saved-scan revision restarts paging with a notice rather than a false empty old offset", ref mjm);
                                    mjo.QueryFindForExercise = mjl.mag.maa;
                                    mjo.RefreshQueryView(panelId);
                                    mcl = gom(mjl.mag.mab, "successful zero-hit answer", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 27, ref state))
                                        return;
                                }
                                ResumeAt(27, ref state, ref mcl);
                                if (state == -1)
                                {
                                    mcl.GetResult();
                                    gol(CompactUi.QueryStatusText(mjl.mag.view, DateTime.UtcNow).StartsWith("No matches.") && mjl.mag.view.Items.Selected.Count == 0,
                                        "only a successful empty answer clears selection and reports No matches", ref mjm);
                                    // This failure is not retryable. The check after it expects no
                                    // RetryAtUtc and a status that is not mistaken for No matches.
                                    mjo.QueryFindForExercise = delegate
                                    {
                                        throw new SearchRequestException("Owned fixture coverage unavailable.", SearchOutcome.Unavailable, false);
                                    };
                                    mjo.RefreshQueryView(panelId);
                                    mcl = gom(mjl.mag.mac, "unavailable coverage", 15).GetAwaiter();
                                    if (Suspended(ref mcl, 28, ref state))
                                        return;
                                }
                                ResumeAt(28, ref state, ref mcl);
                                mcl.GetResult();
                                gol(mjl.mag.view.Execution.RetryAtUtc is null && !CompactUi.QueryStatusText(mjl.mag.view, DateTime.UtcNow).Contains("No matches"),
                                    "unavailable coverage is a distinct non-retrying failure", ref mjm);
                                form.ExerciseScreenshot(Path.Combine(host.runtime, "search-trust-failure.png"));
                                // The fixture references are cleared so the finished state machine
                                // does not keep them alive.
                                mjl = null;
                                mjv = null;
                            }
                            catch (Exception exception)
                            {
                                // The exception is held rather than thrown at once. The real
                                // delegates and the old worker's release must be restored first,
                                // because a later self-check depends on them.
                                mjt = exception;
                            }
                            // The old worker is released unconditionally, even when the exercise
                            // failed early, so a blocked fixture request cannot hang the cleanup
                            // wait.
                            mjk.oldRelease.Set();
                            mjo.QueryFindForExercise = mjp;
                            mjo.QueryRevisionForExercise = mjq;
                            mjo.RefreshQueryView(panelId);
                            // The cleanup wait is needed only if a fixture request was ever issued
                            // and the old worker has not yet signalled completion.
                            if (mjk.requested >= 1 && !mjk.oldCompleted.IsSet)
                            {
                                mcl = gom(mjk.mad, "owned worker cleanup", 5).GetAwaiter();
                                if (Suspended(ref mcl, 29, ref state))
                                    return;
                                mcl.GetResult();
                            }
                        }
                        else if (state == 29)
                        {
                            // On resuming state 29, control re-enters here so the restore and
                            // cleanup above are not run twice.
                            ResumeAt(29, ref state, ref mcl);
                            mcl.GetResult();
                        }
                        if (state == -1)
                        {
                            if (mjt is Exception pending)
                            {
                                // Capture().Throw() rethrows the held exception with its original
                                // stack trace, once cleanup has finished.
                                ExceptionDispatchInfo.Capture(pending).Throw();
                            }
                            mjt = null;
                            // A long timeout of 45 seconds allows the real service to answer again
                            // after the fixture delegates are removed.
                            mcl = gom(mjk.mae, "real service search resumes", 45).GetAwaiter();
                            if (Suspended(ref mcl, 30, ref state))
                                return;
                        }
                        ResumeAt(30, ref state, ref mcl);
                        mcl.GetResult();
                        gol(mjk.view.Execution.Phase == SearchViewPhase.Ready, "restoring the real service reconnects and displays current results", ref mjm);
                    }
                    finally
                    {
                        // The events are disposed only when the method is leaving, with state
                        // below 0. A suspension at an await returns with a non-negative state and
                        // must keep the events for the resume.
                        if (state < 0 && mjk.oldCompleted != null)
                        {
                            mjk.oldCompleted.Dispose();
                        }
                    }
                }
                finally
                {
                    if (state < 0 && mjk.oldRelease != null)
                    {
                        mjk.oldRelease.Dispose();
                    }
                }
            }
            catch (Exception exception)
            {
                // Setting state to -2 and clearing the checks value marks the machine finished
                // before the builder completes the task.
                mji = -2;
                mjm = default(zc);
                mjj.SetException(exception);
                return;
            }
            mji = -2;
            mjm = default(zc);
            mjj.SetResult();
        }

        /// <summary>
        /// If the awaiter has already completed, the caller continues inline. Otherwise the step is
        /// stored as the resume state and a continuation is registered.
        /// </summary>
        private bool Suspended(ref TaskAwaiter awaiter, int step, ref int state)
        {
            if (awaiter.IsCompleted)
                return false;
            state = mji = step;
            mjs = awaiter;
            mjj.AwaitUnsafeOnCompleted(ref awaiter, ref this);
            return true;
        }

        /// <summary>
        /// This does nothing unless the stored state is the given step. On a match it restores the
        /// awaiter and goes back to running state -1, so the step block that follows runs.
        /// </summary>
        private void ResumeAt(int step, ref int state, ref TaskAwaiter awaiter)
        {
            if (state != step)
                return;
            awaiter = mjs;
            mjs = default(TaskAwaiter);
            state = mji = -1;
        }
    }
}
