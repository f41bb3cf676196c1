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
    [AsyncStateMachine(typeof(aav))]
    private Task ExerciseSearchTrustAsync(MainForm form, string panelId, List<object> checks)
    {
        aav stateMachine = default(aav);
        stateMachine.mjj = AsyncTaskMethodBuilder.Create();
        stateMachine.mjn = this;
        stateMachine.form = form;
        stateMachine.panelId = panelId;
        stateMachine.checks = checks;
        stateMachine.mji = -1;
        stateMachine.mjj.Start(ref stateMachine);
        return stateMachine.mjj.Task;
    }

    // The search trust exercise's state: its arguments, the awaiter being resumed, the saved real
    // find and revision delegates, the row it watches and the exception held through cleanup.
    private partial struct aav
    {
        public int mji;
        public AsyncTaskMethodBuilder mjj;
        public ApplicationHost mjn;
        public MainForm form;
        public string panelId;
        public List<object> checks;
        private zd mjk;
        private ze mjl;
        private zc mjm;
        private CompactUi mjo;
        private Func<SearchRequest, CancellationToken, NameResults> mjp;
        private Func<CancellationToken, string> mjq;
        private string mjr;
        private TaskAwaiter mjs;
        private object mjt;
        private int mju;
        private string mjv;
        private float mjw;
        private int mjx;

        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            mjj.SetStateMachine(stateMachine);
        }
    }

    // What the exercise's checks write to.
    private struct zc
    {
        public List<object> checks;
    }

    /// <summary>Records one named search trust result.</summary>
    private static void gol(bool passed, string name, ref zc closure)
    {
        closure.checks.Add(new { name, passed });
    }

    private static Task gom(Func<bool> condition, string message, int seconds) { return WaitAsync(condition, message, seconds); }

    private sealed partial class zd
    {
        internal bool lzd() { return HasHits(); }
        internal string lze(System.Threading.CancellationToken token) { return RevisionTag(token); }
        internal NameResults lzf(SearchRequest request, System.Threading.CancellationToken token) { return ObsoleteSearch(request, token); }
        internal bool lzg() { return FirstRequestRunning(); }
        internal bool lzh() { return StoppedAfterSupersede(); }
        internal NameResults lzi(SearchRequest request, System.Threading.CancellationToken token) { return CurrentSearch(request, token); }
        internal bool lzj() { return ReadyWithoutPending(); }
        internal bool lzk() { return OldCompleted(); }
        internal NameResults lzl(SearchRequest request, System.Threading.CancellationToken token) { return TimedOutSearch(request, token); }
        internal bool lzm() { return RetriesExhausted(); }
        internal NameResults lzn(SearchRequest request, System.Threading.CancellationToken token) { return RetrySearch(request, token); }
        internal bool lzo() { return PendingDoneAndReady(); }
        internal NameHit lzp(int i) { return PagedHit(i); }
        internal bool lzq() { return FirstPageHasMore(); }
        internal bool lzr() { return SecondPageReady(); }
        internal bool lzs() { return ThirdPageReady(); }
        /// <summary>
        /// A revision refresh is complete once the view has observed the current tag and nothing is
        /// pending.
        /// </summary>
        internal bool lzt() { return view.Pending == null && view.ObservedRevision == System.Threading.Volatile.Read(ref revisionTag); }
        internal bool lzu() { return view.Pending == null && view.PreparedFor?.Offset == 300 && view.Execution.Phase == SearchViewPhase.Ready; }
        internal NameResults lzv(SearchRequest request, System.Threading.CancellationToken token) { return original with { Query = request.Query }; }
        internal bool lzw() { return view.Pending == null && view.PreparedFor?.Offset == 0 && view.Execution.Phase == SearchViewPhase.Ready; }
        internal bool lzx() { return view.Pending == null && view.Execution.Phase == SearchViewPhase.Ready && view.PreparedFor?.Offset == 0 && view.Result.HasMore; }
        internal bool lzy() { return view.Pending == null && view.PreparedFor?.Offset == 300 && view.Execution.Phase == SearchViewPhase.Ready; }
        internal bool lzz() { return view.Pending == null && view.ObservedRevision == System.Threading.Volatile.Read(ref revisionTag); }
        /// <summary>A successful answer with no hits.</summary>
        internal NameResults maa(SearchRequest request, System.Threading.CancellationToken token) { return original with { Query = request.Query, Hits = System.Array.Empty<NameHit>(), Total = 0 }; }
        internal bool mab() { return view.Pending == null && view.Result != null && view.Result.Hits.Length == 0; }
        internal bool mac() { return view.Pending == null && view.Execution.Phase == SearchViewPhase.Failed; }
        internal bool mad() { return oldCompleted.IsSet; }
        internal bool mae() { return view.Pending == null && view.Execution.Phase == SearchViewPhase.Ready && view.Result?.Hits.Length > 0; }
    }

    // The paging fixtures of the search trust exercise: the rows every page holds, how many later
    // pages were reached through their cursor, and whether the snapshot has narrowed to one page.
    private sealed class ze
    {
        public zd mag;
        public NameHit[] full;
        public int walked;
        public bool narrowed;
        /// <summary>
        /// Full pages without end. A later page is served only through the cursor the page before
        /// it handed out; a request without it (after a revision change, or going back) expires, so
        /// the view has to walk the page chain again from the first page.
        /// </summary>
        internal NameResults mah(SearchRequest request, System.Threading.CancellationToken token)
        {
            if (request.Offset > 0 && request.PageCursor != "owned-page:" + request.Offset)
                return mag.original with { Query = request.Query, Hits = System.Array.Empty<NameHit>(), Offset = request.Offset, RevisionExpired = true };
            if (request.Offset > 0) System.Threading.Interlocked.Increment(ref walked);
            return mag.original with { Query = request.Query, Hits = full, Offset = request.Offset, HasMore = true, PageCursor = "owned-page:" + (request.Offset + full.Length) };
        }
        /// <summary>
        /// Full pages at any offset while the snapshot reaches them. Narrowed, the snapshot holds the
        /// first page only, so a later page comes back empty.
        /// </summary>
        internal NameResults mai(SearchRequest request, System.Threading.CancellationToken token)
        {
            bool narrow = System.Threading.Volatile.Read(ref narrowed);
            if (narrow && request.Offset > 0)
                return mag.original with { Query = request.Query, Hits = System.Array.Empty<NameHit>(), Offset = request.Offset, HasMore = false };
            return mag.original with { Query = request.Query, Hits = full, Offset = request.Offset, HasMore = !narrow };
        }
    }
}
