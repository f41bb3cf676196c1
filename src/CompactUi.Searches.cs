using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi {
    // Where the Query shows its folders: its `scope:` source when it has one, else the
    // living panel's own location. Compared and recomputed rather than parsed each frame.
    internal static (string Scope, bool Typed) ScopeOf(SearchDefinition definition) {
        // A query that fails to parse falls back to the definition's folder instead of throwing,
        // so the scope display survives half-typed text.
        try { if (SearchSyntax.Parse(definition.Query).Folder is string typed)
            return (SearchDefinition.NormalizeFolder(typed), true); }
        catch (InvalidOperationException) { }
        return (definition.Folder, false);
    }
    static string QueryScope(SearchDefinition definition) => ScopeOf(definition).Scope;
    static string QueryScope(SearchView view) {
        var definition = view.Definition;
        // Caches the scope on the view and reparses only when the query text or the base folder
        // has changed since the last frame.
        if (definition.Query != view.ScopeQuery || definition.Folder != view.ScopeBase)
            (view.ScopeQuery, view.ScopeBase, (view.ScopeFolder, view.ScopeTyped)) = (definition.Query, definition.Folder, ScopeOf(definition));
        return view.ScopeFolder;
    }
    internal SearchView QueryState(string id) => searches.GetValueOrDefault(id);
    internal (string Query, NameResults Result)? SearchState(string id) =>
        searches.TryGetValue(id, out var view) ? (view.Text, view.Result) : null;
    SearchView QueryOf(PanelState panel) {
        if (searches.TryGetValue(panel.Id, out var found)) return found;
        // File query lenses start from their stored query, or from an empty query that searches
        // both kinds sorted newest first. Other panels map their table sort column into a search
        // sort, falling back to name. A negative column means descending.
        SearchDefinition fresh = panel.Kind == PanelKind.Files && panel.FilesLocation.IsQuery
            ? panel.FilesLocation.Query ?? new("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true)
            : new("", null, true, SearchKind.Both, SearchDateMode.Any, null, null,
                (SearchSort)(panel.SortColumn >= 0 && panel.SortColumn < searchSorts.Length ? (int)searchSorts[panel.SortColumn] : (int)SearchSort.Name), panel.SortColumn < 0 || panel.SortDescending);
        // Only file lenses restore a stored page offset. Other panels ask for keyboard focus on
        // their first draw.
        var view = searches[panel.Id] = new SearchView {
            Definition = fresh, Offset = panel.Kind == PanelKind.Files ? panel.FilesLocation.Offset : 0,
            Focus = panel.Kind != PanelKind.Files
        };
        // A query-lens restored this session still shows the rows it left with, until
        // the backend confirms them or says they no longer match.
        if (panel.Kind == PanelKind.Files && panel.FilesLocation.IsQuery
            && recentQueryRows.Recall(SearchRowStore.Key.Of(panel.FilesLocation)) is { } remembered) {
            view.Result = remembered;
            view.Items.Replace(remembered.Hits);
        }
        return view;
    }

    // Ctrl+F's landing: the panel that should show the search box. Most recent click
    // when that panel is still a Query or a file lens; otherwise the first one shown.
    internal void FocusWorkspaceQuery() {
        // Only panels that are not collapsed and are showing a Search or a file query lens on the
        // active tab are candidates.
        var candidates = ActiveTab.Layout.Leaves().Where(l => !l.Collapsed)
            .Select(l => ActiveTab.Panel(l.ActivePanel))
            .Where(p => p is { Kind: PanelKind.Search }
                or { Kind: PanelKind.Files, FilesLocation.IsQuery: true }).ToArray();
        var panel = candidates.FirstOrDefault(p => p.Id == focusedPanel) ?? candidates.FirstOrDefault();
        if (panel == null) return;
        // The box cannot be focused from outside its own draw, so the flag asks the
        // next frame's draw to take the keyboard.
        var view = QueryOf(panel);
        view.Focus = true;
        view.CaretToEnd = false;
        focusedPanel = panel.Id;
    }
    // A query-lens view belongs to its panel. When the panel stops showing it, a
    // running query stops first, and the rows it left with are remembered under the
    // lens address so coming back installs them at once.
    internal SearchRowStore RecentQueryRows => recentQueryRows;
    internal void StopQueryView(string panelId, FilesLocation leaving = null) {
        // Removing the view first makes a second stop for the same panel a no-op.
        if (!searches.Remove(panelId, out var view)) return;
        CancelQueryWork(view);
        ClearFileInspection(panelId);
        // Only rows that answer the lens being left are remembered, and never a failed
        // view's.
        if (leaving is { IsQuery: true } && view.Execution.Phase != SearchViewPhase.Failed
                && SearchRowStore.Answers(view.AnsweredDefinition, view.Result, leaving))
            recentQueryRows.Remember(SearchRowStore.Key.Of(leaving), view.Result);
    }
    // Reloading asks the backend again for what is on screen.
    internal void RefreshQueryView(string panelId) {
        if (!searches.TryGetValue(panelId, out var view)) return;
        CancelQueryWork(view);
        // A stopped execution stays stopped; refreshing cancels any work in flight but does not
        // restart it.
        if (view.Execution.Stopped) return;
        // A failed view keeps its failure display; clearing the revision and the
        // timestamp lets the next frame ask again.
        if (view.Execution.Phase == SearchViewPhase.Failed) {
            // An empty revision and a minimum timestamp make the next frame's one-second poll
            // throttle pass at once.
            view.ObservedRevision = "";
            view.Updated = DateTime.MinValue;
            return;
        }
        view.Execution.Reset();
        view.Error = "";
        view.Notice = "";
        view.Asked = null;
        view.ObservedRevision = "";
        view.Updated = DateTime.MinValue;
    }
    void PruneSearches() {
        var open = Settings.Workspaces.SelectMany(t => t.Panels)
            .Where(p => p.Kind == PanelKind.Search || p.Kind == PanelKind.Files && p.FilesLocation.IsQuery)
            .Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        // Panels that still exist keep their views; one not shown on the active tab
        // pauses a running search instead of leaving it spinning.
        var shown = ActiveTab.Layout.Leaves().Where(l => !l.Collapsed)
            .Select(l => l.ActivePanel).ToHashSet(StringComparer.Ordinal);
        foreach (var panelId in searches.Keys.ToArray()) {
            // A panel gone from every workspace loses its view and its table state. Hidden panels
            // with no pending query are left untouched.
            if (!open.Contains(panelId)) { StopQueryView(panelId); panelTables.Remove(panelId); continue; }
            if (shown.Contains(panelId) || searches[panelId].Pending == null) continue;
            var held = searches[panelId];
            CancelQueryWork(held);
            // The pause records whether results exist and whether they are non-empty, so the
            // paused display can tell the two apart.
            held.Execution.Pause(held.Result != null, held.Result?.Hits.Length > 0);
        }
    }
    static void CancelQueryWork(SearchView view) {
        // Bumping the generation makes any answer still on its way mismatch and be dropped, even
        // if cancellation arrives too late.
        view.Generation++;
        view.Pending?.Cancel();
        view.Pending = null;
        view.Held.Drop();
    }
    internal void CancelSearch(string panelId) {
        if (!searches.TryGetValue(panelId, out var view)) return;
        CancelQueryWork(view);
        view.Execution.Cancel();
        view.Error = "";
    }
    internal void RetrySearch(string panelId) {
        if (!searches.TryGetValue(panelId, out var view)) return;
        CancelQueryWork(view);
        view.Execution.Reset();
        view.Error = "";
        view.Notice = "";
        view.Asked = null;
        view.Updated = DateTime.MinValue;
    }
    void RequestSearch(PanelState panel, SearchView view) {
        // Records whether the mouse is still down on the results list, so a fresh answer does not
        // swap rows under a drag or a press.
        view.PointerHeld = view.Items.PointerLatched && ImGui.IsMouseDown(ImGuiMouseButton.Left);
        SearchDefinition definition;
        try {
            // A control error is raised through the same path as a normalisation failure, so both
            // end as a failed execution that does not restart the backend.
            if (view.ControlError.Length > 0) throw new InvalidOperationException(view.ControlError);
            definition = view.Definition.Normalize();
        } catch (Exception exception) when (exception is InvalidOperationException or ArgumentException) {
            CancelQueryWork(view);
            view.Error = exception.Message;
            view.Execution.Fail(exception.Message, false, DateTime.UtcNow);
            return;
        }
        bool definitionChanged = view.EvaluatedDefinition != definition;
        bool relativeBoundaryCrossed = false;
        if (definitionChanged) {
            CancelQueryWork(view);
            view.Execution.Reset();
            view.Error = "";
            view.Notice = "";
            view.Asked = null;
        }
        if (view.Execution.Stopped) return;
        // A definition with relative dates is re-resolved once a minute, so expressions like
        // "today" move with the clock. A failed view does not re-resolve on that timer alone.
        if (definitionChanged || view.Execution.Phase != SearchViewPhase.Failed && definition.IsRelativeDate && SearchClock.Invoke().UtcDateTime >= view.RefreshAt) {
            // A re-evaluated definition starts again at the first page.
            if (view.EvaluatedDefinition != null) view.Offset = 0;
            view.Evaluation = definition.Resolve(SearchClock.Invoke());
            view.EvaluatedDefinition = definition;
            view.RefreshAt = SearchClock.Invoke().UtcDateTime.AddMinutes(1);
            relativeBoundaryCrossed = !definitionChanged;
        }
        var request = view.Evaluation with { Offset = view.Offset };
        // A different request drops whatever answer was held for the previous one.
        bool changed = view.Asked != request;
        // Cancelling also bumps the generation. That happens only when work is pending, so an idle
        // view keeps its generation number.
        if (changed && view.Pending != null) CancelQueryWork(view);
        if (changed) view.Held.Drop();
        // A held answer is applied once the pointer and keyboard have settled; polls
        // need no throttle, the answer they would read is already here.
        if (!changed && view.Held.Has) {
            // Release hands back nothing until the pointer and keyboard are settled. The held
            // answer is applied only if no newer request has started since.
            var outcome = view.Held.Release(SearchRerunGate.Settled(view.PointerHeld, view.Items.KeyboardUtc, DateTime.UtcNow));
            if (outcome != null && outcome.Generation == view.Generation) ApplyQueryAnswer(panel, view, outcome);
            return;
        }
        // An unchanged request is polled at most once a second, and never while one is in flight.
        if (!changed && (view.Pending != null || (DateTime.UtcNow - view.Updated) < TimeSpan.FromSeconds(1))) return;
        // Whether an answer for exactly this request is already on screen.
        bool showing = view.Result != null && view.PreparedFor == request;
        var cause = SearchRerunGate.CauseOf(changed, relativeBoundaryCrossed, view.Execution.Phase == SearchViewPhase.Failed, showing);
        if (!view.Rerun.MayStart(cause, view.PointerHeld, view.Items.KeyboardUtc)) return;
        bool quiet = SearchRerunGate.IsQuiet(cause);
        // After a failure, an unchanged request waits until a retry is due.
        bool waitingForRetry = !changed && view.Execution.Phase == SearchViewPhase.Failed && !view.Execution.RetryDue(DateTime.UtcNow);
        // A new page or sort of the same definition starts a fresh execution.
        if (changed && !definitionChanged) {
            view.Execution.Reset();
            view.Error = "";
        }
        view.Asked = request;
        // An inactive definition, such as an empty query, clears the rows and selection at once
        // without asking the backend.
        if (!definition.IsActive) {
            view.Items.Replace([]);
            view.Result = null;
            view.PreparedFor = null;
            view.Pending = null;
            view.Error = "";
            view.Execution.Reset();
            ClearFileInspection(panel.Id);
            return;
        }
        var cancel = new CancellationTokenSource();
        view.Pending = cancel;
        long generation = ++view.Generation;
        // Begin runs only for a new request, or for a failed view whose retry is due. Plain polls
        // of an unchanged request leave the phase alone.
        if (changed || view.Execution.Phase == SearchViewPhase.Failed && !waitingForRetry)
            view.Execution.Begin(view.Result != null, DateTime.UtcNow, quiet);
        // The run debounces edits, reads the index revision and applies or holds its answer.
        Run(new QueryRun { cancel = cancel, ui = this, generation = generation, view = view, changed = changed,
            waitingForRetry = waitingForRetry, request = request, definition = definition, quiet = quiet, cause = cause,
            panel = panel }.RunAsync);
    }
    void ApplyQueryAnswer(PanelState panel, SearchView view, QueryAnswer outcome) {
        view.Result = outcome.Result;
        view.PreparedFor = outcome.Request;
        view.Asked = outcome.Request;
        view.AnsweredDefinition = outcome.Definition;
        if (outcome.ResetPaging) {
            // The operator was asking for a later page; telling them beats quietly
            // handing them page one.
            view.Notice = "Results changed; returned to first page.";
            view.NoticeUntilUtc = DateTime.UtcNow.AddSeconds(8);
        }
        // Compares the two requests with offsets ignored; any other difference means the
        // evaluation changed.
        if (view.Evaluation == null || view.Evaluation with { Offset = outcome.Request.Offset } != outcome.Request) {
            // An answer for a different evaluation restarts the relative-date refresh clock.
            view.RefreshAt = SearchClock.Invoke().UtcDateTime.AddMinutes(1);
        }
        view.Evaluation = outcome.Request with { Offset = 0 };
        // The answer's offset wins over the one asked for, since the backend may have moved the
        // page.
        view.Offset = outcome.Result.Offset;
        bool sameRows = SameRows(view.Items.Hits, outcome.Result.Hits);
        if (!sameRows) view.Items.Replace(outcome.Result.Hits);
        if (panel.Kind == PanelKind.Files && panel.FilesLocation.IsQuery) {
            panel.FilesLocation = panel.FilesLocation.WithOffset(view.Offset);
            BridgeQueryRows(panel, view.Items, view.Result);
        }
        // Quiet answers that list the same rows keep the selection as it was.
        if (!outcome.Quiet || !sameRows) ReconcileResultSelection(view.Items, panel.Id);
        view.Error = "";
        view.Execution.Complete(outcome.Result.Hits.Length > 0);
        view.AnsweredMs = outcome.AnsweredMs;
    }
    // Whether two answers list the same rows unchanged — lets quiet revision checks
    // skip replacing the row buffer under the cursor.
    static bool SameRows(NameHit[] shown, NameHit[] fresh) {
        if (shown.Length != fresh.Length) return false;
        for (int i = 0; i < shown.Length; i++) {
            var a = shown[i];
            var b = fresh[i];
            // Compares only the fields shown in a row. Paths are compared ordinally, so a change
            // of case alone counts as a different row.
            if (a.IsDirectory != b.IsDirectory || a.ModifiedUtc != b.ModifiedUtc || a.Bytes != b.Bytes
                || a.SizeKnown != b.SizeKnown || a.Live != b.Live || !string.Equals(a.Path, b.Path, StringComparison.Ordinal))
                return false;
        }
        return true;
    }
    void DrawSearchPanel(PanelState panel) {
        var view = QueryOf(panel);
        SyncSavedSearchLocation(panel, view);
        DrawQueryControls(panel, view);
        DrawQueryResults(panel, view, false);
        DrawQueryHelpPopup();
    }
}
