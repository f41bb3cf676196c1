/*
 * Runs one search query for a search view in the background and publishes its answer. RunAsync may
 * debounce, then reads the index revision on a worker through QueryAttempt.ReadRevision, skips the
 * fetch when nothing changed, and fetches through QueryAttempt.Fetch before holding or applying
 * the answer. After each await, Current() checks that this run's generation and cancellation
 * source are still the view's, so a superseded run drops its results. FindExact walks pages from
 * offset zero to recover a page whose cursor no longer holds. FolderPick and QueryEdit connect a
 * folder dialog and an ImGui text callback to the UI.
 */
using System.Diagnostics;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    sealed class QueryRun
    {
        public CancellationTokenSource cancel;
        public CompactUi ui;
        public long generation;
        public SearchView view;
        public bool changed;
        public bool waitingForRetry;
        public SearchRequest request;
        public SearchDefinition definition;
        public bool quiet;
        public SearchRunCause cause;
        public PanelState panel;

        internal bool Current()
        {
            // A run is current only if it is not cancelled, the UI is alive, the view's generation
            // still matches, and this run's source is still the view's Pending one.
            return !cancel.IsCancellationRequested && !ui.disposed && generation == view.Generation && view.Pending == cancel;
        }

        internal async Task RunAsync()
        {
            try
            {
                var attempt = new QueryAttempt { run = this };
                if (changed)
                {
                    // Only edited queries are debounced; a cancellation during the delay throws
                    // OperationCanceledException, which the first catch below swallows.
                    await Task.Delay(SearchDebounceMs, cancel.Token);
                    if (!Current()) return;
                }
                var stamp = Stopwatch.GetTimestamp();
                // Lightweight mode is used for an edited first page of a fixed-date query with no
                // test hooks and a prior result with an index revision; ReadRevision then skips
                // the full revision read and returns an empty revision.
                attempt.lightweight = changed && !waitingForRetry && request.Offset == 0 && !definition.IsRelativeDate && ui.QueryRevisionForExercise == null && ui.QueryFindForExercise == null && view.Result?.IndexRevision.Length > 0;
                attempt.savedRevision = "";
                (attempt.revision, attempt.identity) = await Task.Run(attempt.ReadRevision, cancel.Token);
                if (!Current()) return;
                // While waiting to retry, an unchanged service identity means the service that
                // failed is still the one answering, so the run stops without touching the view.
                if (waitingForRetry && attempt.identity == view.AttemptServiceIdentity) return;
                if (waitingForRetry)
                {
                    view.Execution.Reset();
                    view.Error = "";
                }
                // An unchanged request that already has a result for the same revision and no
                // error needs no fetch.
                if (!changed && view.PreparedFor == request && view.Error.Length == 0 && attempt.revision == view.ObservedRevision) return;
                // An execution that is already running is not restarted, so it keeps its original
                // start.
                if (!view.Execution.Running) view.Execution.Begin(view.Result != null, DateTime.UtcNow, quiet);
                view.Error = "";
                view.AttemptServiceIdentity = attempt.identity;
                attempt.previous = view.Result;
                // In lightweight mode revision is empty, so revisionChanged is forced false rather
                // than compared.
                attempt.revisionChanged = !attempt.lightweight && view.ObservedRevision.Length > 0 && attempt.revision != view.ObservedRevision;
                var (shown, nextRevision, truth, hadExpired) = await Task.Run(attempt.Fetch, cancel.Token);
                if (!Current()) return;
                view.Rerun.Answered();
                view.ObservedRevision = nextRevision;
                // && binds tighter than ||: fail when scope is missing, when filters are missing
                // and there are no roots, or when there are no roots, no hits and no indexing in
                // progress.
                if (!shown.ScopeAvailable || (!shown.FiltersAvailable && shown.Roots == 0 || shown.Roots == 0 && shown.Hits.Length == 0 && !shown.Indexing))
                    throw new SearchRequestException(shown.State.Contains("saved scans only", StringComparison.Ordinal)
                        ? "Nothing to search yet: the background index is not running and no folder has been scanned. Open Background service to install or start it, or scan a folder."
                        : $"{shown.State}; no eligible coverage is available. Open Background service or scan a folder.", SearchOutcome.Unavailable, false);
                var done = new QueryAnswer(shown, truth, hadExpired, definition, quiet, Stopwatch.GetElapsedTime(stamp).TotalMilliseconds, generation);
                // Background reruns that finish while the pointer is held or keys were just
                // pressed are kept in view.Held rather than applied, so results do not shift under
                // the user.
                if (cause == SearchRunCause.Background && !SearchRerunGate.Settled(view.PointerHeld, view.Items.KeyboardUtc, DateTime.UtcNow))
                {
                    view.Held.Hold(done);
                    view.Execution.Hold();
                }
                else ui.ApplyQueryAnswer(panel, view, done);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                // Errors from a superseded run are ignored so they cannot overwrite the current
                // run's state.
                if (!Current()) return;
                // A request that ended as Cancelled clears the error instead of being recorded as
                // a failure.
                if (ex is SearchRequestException { Outcome: SearchOutcome.Cancelled })
                {
                    view.Execution.Cancel();
                    view.Error = "";
                }
                else
                {
                    view.Error = ex.Message;
                    view.Execution.Fail(ex.Message, ex is SearchRequestException { Retryable: true }, DateTime.UtcNow);
                }
            }
            finally
            {
                // Only the installed cancellation owns in-flight state. A quick replacement may already
                // be Pending+Running, and disposing this stale token must not end that replacement.
                if (view.Pending == cancel)
                {
                    view.Pending = null;
                    view.Updated = DateTime.UtcNow;
                }
                // The source is disposed here whether or not it was still installed, since this
                // run created it.
                cancel.Dispose();
            }
        }

        internal NameResults Find(SearchRequest find)
        {
            // The exercise hook, when set, replaces the real name search.
            return ui.QueryFindForExercise?.Invoke(find, cancel.Token) ?? EverywhereSearch.Find(ui.session.Names, find, cancel.Token);
        }

        internal NameResults FindExact(SearchRequest target)
        {
            // Starts from the first page with no token, revision or cursor, then follows each
            // reply's token, revision and cursor; e.g. target offset 100 with pages of 50 fetches
            // offsets 0, 50 and 100, then returns the page at 100 if it has hits and has not
            // expired.
            var result = Find(target with { Offset = 0, ClientId = view.ClientId, QueryToken = "", IndexRevision = "", PageCursor = "" });
            // The walk is bounded by PageWalkLimit and stops when the revision expires; both cases
            // return null.
            for (int pages = 0; pages < PageWalkLimit && !result.RevisionExpired; pages++)
            {
                var next = result.Offset + result.Hits.Length;
                // Gives up when there are no more pages, a page is empty, or the next offset would
                // pass the target because page edges do not line up with it.
                if (!result.HasMore || result.Hits.Length == 0 || next > target.Offset) return null;
                result = Find(target with { Offset = next, ClientId = view.ClientId, QueryToken = result.QueryToken, IndexRevision = result.IndexRevision, PageCursor = result.PageCursor });
                if (result.Offset == target.Offset)
                    return result is { RevisionExpired: false, Hits.Length: > 0 } ? result : null;
            }
            return null;
        }
    }

    sealed class QueryAttempt
    {
        public bool lightweight;
        public string savedRevision;
        public string revision;
        public bool revisionChanged;
        public NameResults previous;
        public string identity;
        public QueryRun run;

        internal (string revision, string identity) ReadRevision()
        {
            // Lightweight reads only keep the saved revision for Fetch to combine later, and
            // return an empty revision with the service identity.
            if (lightweight)
            {
                this.savedRevision = EverywhereSearch.SavedRevision(run.ui.session.Names);
                return ("", EverywhereSearch.ServiceIdentity());
            }
            var value = run.ui.QueryRevisionForExercise?.Invoke(run.cancel.Token) ?? EverywhereSearch.Revision(run.ui.session.Names, run.cancel.Token);
            // The identity is the text before the first '|', or the whole value if there is none;
            // e.g. "abc|12" gives "abc".
            return (value, value.Split('|', 2)[0]);
        }

        internal (NameResults shown, string nextRevision, SearchRequest truth, bool hadExpired) Fetch()
        {
            // An expired cursor is an ordinary revision race: normalize this worker
            // attempt the same current way CLI page 2 does, but remain single-flight.
            bool expired = false;
            // A relative-date query is resolved again against the current clock when the index
            // revision moved, keeping the requested offset.
            var rematerialized = run.definition.IsRelativeDate && revision != run.view.ObservedRevision;
            var basis = rematerialized ? run.definition.Resolve(run.ui.SearchClock(), null) with { Offset = run.request.Offset } : run.request;
            // Tokens are reused only when the revision did not change and the prepared request
            // equals this basis apart from its offset.
            var sameBasis = !revisionChanged && run.view.PreparedFor is { } p && p with { Offset = basis.Offset } == basis;
            var attempt = basis with { ClientId = run.view.ClientId, QueryToken = sameBasis ? previous?.QueryToken ?? "" : "",
                IndexRevision = sameBasis ? previous?.IndexRevision ?? "" : "",
                PageCursor = basis.Offset > 0 && sameBasis && previous != null && basis.Offset == previous.Offset + previous.Hits.Length ? previous.PageCursor : "" };
            NameResults r = run.Find(attempt);
            // Retry when the reply expired, or when a later page came back at another offset or
            // empty.
            if (r.RevisionExpired || basis.Offset > 0 && (r.Offset != basis.Offset || r.Hits.Length == 0))
            {
                var exact = basis.Offset > 0 ? run.FindExact(basis) : null;
                if (exact is not null) r = exact;
                else
                {
                    expired = basis.Offset > 0; // fail closed: never synthesize the continuation
                    // Fallback is the first page of a freshly resolved definition; this basis is
                    // returned as the truth so the caller sees that the offset was reset.
                    basis = run.definition.Resolve(run.ui.SearchClock(), null) with { Offset = 0 };
                    r = run.Find(basis with { ClientId = run.view.ClientId });
                }
            }
            // The next revision is the revision read earlier if there is one; in lightweight mode
            // it is built from the identity, the reply's index revision and the saved revision, or
            // read in full when the reply has none.
            var next = revision.Length > 0 ? revision
                : r.IndexRevision.Length > 0 ? EverywhereSearch.RevisionFrom(identity, r.IndexRevision, savedRevision)
                : EverywhereSearch.Revision(run.ui.session.Names, run.cancel.Token);
            return (r, next, basis, expired);
        }
    }

    sealed class FolderPick
    {
        public CompactUi ui;
        public PanelState panel;
        public SearchView view;

        internal void Pick(nint owner)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Search this folder using existing coverage", UseDescriptionForTitle = true })
            {
                // The modal dialog is owned by the window handle; the folder is applied only on OK
                // and if the UI was not disposed while the dialog was open. The rest of the
                // definition is kept.
                if (dlg.ShowDialog(System.Windows.Forms.Control.FromHandle(owner)) == System.Windows.Forms.DialogResult.OK && !ui.disposed)
                    ui.ApplyQueryDefinition(panel, view, view.Definition with { Folder = dlg.SelectedPath });
            }
        }
    }

    sealed class QueryEdit
    {
        public CompactUi ui;
        public SearchView view;
        public string before;
        public string replacement;

        internal unsafe int Callback(ImGuiInputTextCallbackData* data)
        {
            // Passes ImGui's raw callback data to the UI together with the text captured before
            // the edit and its replacement.
            return ui.QueryFieldCallback(view, before, replacement, data);
        }
    }
}
