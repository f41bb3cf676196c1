using System.Runtime.CompilerServices;
using System.Windows.Forms;
namespace BrariVo;
internal sealed partial class ApplicationHost : ApplicationContext
{
    /// <summary>
    /// Drives the search trust exercise in a real Search window: an owned fixture stands in for the
    /// search service while Stop, Retry, retries, service restarts, paging and empty and unavailable
    /// answers are checked, and the real service is put back at the end.
    /// </summary>
    [AsyncStateMachine(typeof(SearchTrustStateMachine))]
    private Task ExerciseSearchTrustAsync(MainForm form, string panelId, List<object> checks)
    {
        SearchTrustStateMachine stateMachine = default(SearchTrustStateMachine);
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.owner = this;
        stateMachine.form = form;
        stateMachine.panelId = panelId;
        stateMachine.checks = checks;
        stateMachine.currentState = -1;
        stateMachine.builder.Start(ref stateMachine);
        return stateMachine.builder.Task;
    }

    // The search trust exercise's state: its arguments, the awaiter being resumed, the saved real
    // find and revision delegates, the row it watches and the exception held through cleanup.
    private partial struct SearchTrustStateMachine
    {
        public int currentState;
        public AsyncTaskMethodBuilder builder;
        public ApplicationHost owner;
        public MainForm form;
        public string panelId;
        public List<object> checks;
        private SearchTrustFixture fixture;
        private SearchTrustPaging paging;
        private SearchTrustChecks trustChecks;
        private CompactUi ui;
        private Func<SearchRequest, CancellationToken, NameResults> realFind;
        private Func<CancellationToken, string> realRevision;
        private string rowControl;
        private TaskAwaiter pendingAwaiter;
        private object heldException;
        private int mju;
        private string primary;
        private float rowY;
        private int walkedBefore;

        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            builder.SetStateMachine(stateMachine);
        }
    }

    // What the exercise's checks write to.
    private struct SearchTrustChecks
    {
        public List<object> checks;
    }

    /// <summary>Records one named search trust result.</summary>
    private static void RecordSearchTrust(bool passed, string name, ref SearchTrustChecks closure)
    {
        closure.checks.Add(new { name, passed });
    }

    private static Task WaitForSearchTrust(Func<bool> condition, string message, int seconds) { return WaitAsync(condition, message, seconds); }

    private sealed partial class SearchTrustFixture
    {
        internal bool InitialSearchShown() { return HasHits(); }
        internal string FixtureRevision(System.Threading.CancellationToken token) { return RevisionTag(token); }
        internal NameResults FindObsolete(SearchRequest request, System.Threading.CancellationToken token) { return ObsoleteSearch(request, token); }
        internal bool ReplacementBegun() { return FirstRequestRunning(); }
        internal bool StopCancelled() { return StoppedAfterSupersede(); }
        internal NameResults FindCurrent(SearchRequest request, System.Threading.CancellationToken token) { return CurrentSearch(request, token); }
        internal bool RetryReturned() { return ReadyWithoutPending(); }
        internal bool ObsoleteWorkerFinished() { return OldCompleted(); }
        internal NameResults FindTimedOut(SearchRequest request, System.Threading.CancellationToken token) { return TimedOutSearch(request, token); }
        internal bool RetriesUsedUp() { return RetriesExhausted(); }
        internal NameResults FindAfterRestart(SearchRequest request, System.Threading.CancellationToken token) { return RetrySearch(request, token); }
        internal bool RestartRecovered() { return PendingDoneAndReady(); }
        internal NameHit FixtureHit(int i) { return PagedHit(i); }
        internal bool FullPageReady() { return FirstPageHasMore(); }
        internal bool PageTwoReached() { return SecondPageReady(); }
        internal bool PageThreeReached() { return ThirdPageReady(); }
        /// <summary>
        /// A revision refresh is complete once the view has observed the current tag and nothing is
        /// pending.
        /// </summary>
        internal bool ChurnRefreshed() { return view.Pending == null && view.ObservedRevision == System.Threading.Volatile.Read(ref revisionTag); }
        internal bool PreviousPageShown() { return view.Pending == null && view.PreparedFor?.Offset == 300 && view.Execution.Phase == SearchViewPhase.Ready; }
        internal NameResults FindPlain(SearchRequest request, System.Threading.CancellationToken token) { return original with { Query = request.Query }; }
        internal bool PlainFixtureShown() { return view.Pending == null && view.PreparedFor?.Offset == 0 && view.Execution.Phase == SearchViewPhase.Ready; }
        internal bool PagedFixtureReady() { return view.Pending == null && view.Execution.Phase == SearchViewPhase.Ready && view.PreparedFor?.Offset == 0 && view.Result.HasMore; }
        internal bool SecondPageShown() { return view.Pending == null && view.PreparedFor?.Offset == 300 && view.Execution.Phase == SearchViewPhase.Ready; }
        internal bool PagingReset() { return view.Pending == null && view.ObservedRevision == System.Threading.Volatile.Read(ref revisionTag); }
        /// <summary>A successful answer with no hits.</summary>
        internal NameResults FindNothing(SearchRequest request, System.Threading.CancellationToken token) { return original with { Query = request.Query, Hits = System.Array.Empty<NameHit>(), Total = 0 }; }
        internal bool EmptyAnswerShown() { return view.Pending == null && view.Result != null && view.Result.Hits.Length == 0; }
        internal bool UnavailableShown() { return view.Pending == null && view.Execution.Phase == SearchViewPhase.Failed; }
        internal bool WorkerCleanedUp() { return oldCompleted.IsSet; }
        internal bool RealServiceResumed() { return view.Pending == null && view.Execution.Phase == SearchViewPhase.Ready && view.Result?.Hits.Length > 0; }
    }

    // The paging fixtures of the search trust exercise: the rows every page holds, how many later
    // pages were reached through their cursor, and whether the snapshot has narrowed to one page.
    private sealed class SearchTrustPaging
    {
        public SearchTrustFixture fixture;
        public NameHit[] full;
        public int walked;
        public bool narrowed;
        /// <summary>
        /// Full pages without end. A later page is served only through the cursor the page before
        /// it handed out; a request without it (after a revision change, or going back) expires, so
        /// the view has to walk the page chain again from the first page.
        /// </summary>
        internal NameResults FindByCursor(SearchRequest request, System.Threading.CancellationToken token)
        {
            if (request.Offset > 0 && request.PageCursor != "owned-page:" + request.Offset)
                return fixture.original with { Query = request.Query, Hits = System.Array.Empty<NameHit>(), Offset = request.Offset, RevisionExpired = true };
            if (request.Offset > 0) System.Threading.Interlocked.Increment(ref walked);
            return fixture.original with { Query = request.Query, Hits = full, Offset = request.Offset, HasMore = true, PageCursor = "owned-page:" + (request.Offset + full.Length) };
        }
        /// <summary>
        /// Full pages at any offset while the snapshot reaches them. Narrowed, the snapshot holds the
        /// first page only, so a later page comes back empty.
        /// </summary>
        internal NameResults FindNarrowable(SearchRequest request, System.Threading.CancellationToken token)
        {
            bool narrow = System.Threading.Volatile.Read(ref narrowed);
            if (narrow && request.Offset > 0)
                return fixture.original with { Query = request.Query, Hits = System.Array.Empty<NameHit>(), Offset = request.Offset, HasMore = false };
            return fixture.original with { Query = request.Query, Hits = full, Offset = request.Offset, HasMore = !narrow };
        }
    }
}
