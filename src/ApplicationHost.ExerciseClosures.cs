/*
 * Holds the state and the small predicate and helper methods behind the Recycle Bin, saved search,
 * favourite and search-service exercises of ApplicationHost. The exercise code fills the public
 * fields of each holder, then passes its parameterless predicates to WaitForRecycle or
 * WaitForSavedSearches, which poll them until they return true or the time limit runs out. Most
 * predicates combine panel state, favourites settings, pending file jobs and file existence, so a
 * step only counts as finished once all of these agree. The Check helpers record a named pass or
 * fail and throw on failure, which stops the exercise at the first failing step.
 */
using System.Linq;
using System.Security.Principal;
using System.Threading.Channels;
using System.Windows.Forms;
using BrariVo;
using ImGuiNET;
namespace BrariVo;
internal sealed partial class ApplicationHost : ApplicationContext
{
    private sealed partial class RecycleFilesState
    {
        /// <summary>
        /// Waits until a row with this id is listed for the panel, then refreshes the control map
        /// so the row control can be found before it is clicked. For example, panel id "p1" and
        /// item 42 give the control name "recycle.row.p1.42".
        /// </summary>
        internal async System.Threading.Tasks.Task ClickOwnedRecycleRow(PanelState at, RecycleItemId id) {
            await ApplicationHost.WaitForRecycle(new System.Func<bool>(() => ui.RecycleRowsForExercise(at.Id).Any(e => e.Id == id)), "owned Bin row prepared", 30000);
            await form.RefreshSavedSearchControls(new[] { "recycle.row." + at.Id + "." + id.Value });
            Trace("before owned row click");
            await ApplicationHost.ClickControl(form, "recycle.row." + at.Id + "." + id.Value, System.Windows.Forms.MouseButtons.Left);
            Trace("after owned row click");
        }
        /// <summary>
        /// Selects the owned row, presses Delete, waits for the owned confirmation, checks its
        /// default button, answers it, and then waits for the job to drain. Each step depends on
        /// the one before it: the prompt handle that the later steps use is only set by
        /// PermanentPromptAppeared.
        /// </summary>
        internal async System.Threading.Tasks.Task DeletePermanently(PanelState at, RecycleItemId id, bool yes)
        {
            await ClickOwnedRecycleRow(at, id);
            await form.PressFilesForExercise(System.Windows.Forms.Keys.Delete);
            await ApplicationHost.WaitForRecycle(new System.Func<bool>(PermanentPromptAppeared), "an owned permanent-delete confirmation appears", 30000);
            FileWorkWindows.BringForward(permanentPrompt);
            // Gives the window 80 ms after it is brought forward before it is queried.
            await System.Threading.Tasks.Task.Delay(80);
            // Only the low 16 bits of the reply are compared. The check's label gives the value 7
            // as the No default, so any set upper bits do not affect the result.
            var d = (long)RecycleDialogMessage(permanentPrompt, 0x400, System.IntPtr.Zero, System.IntPtr.Zero);
            run.Check((d & 0xffffL) == 7, "permanent deletion defaults to No");
            run.Check(run.AnswerPrompt(permanentPrompt, yes), "the exercise answers only its owned permanent-delete confirmation with " + (yes ? "Yes" : "No"));
            // Finished means no pending file jobs remain and the owned prompt no longer satisfies
            // run.IsOwnedDialog. Both are required, because the dialog can close before the job drains.
            await ApplicationHost.WaitForRecycle(new System.Func<bool>(PermanentDeleteFinished), "confirmed permanent-delete job finishes", 30000);
            // Clears the stored handle so the finished prompt is not kept for a later call.
            permanentPrompt = System.IntPtr.Zero;
        }
        internal bool PermanentPromptAppeared() {
            // Takes the first owned file-work dialog accepted by run.IsOwnedDialog and stores it, or
            // IntPtr.Zero when there is none.
            permanentPrompt = run.host.OwnedFileWorkDialogs().FirstOrDefault(run.IsOwnedDialog);
            return permanentPrompt != System.IntPtr.Zero;
        }
        internal bool PermanentDeleteFinished() { return run.host.Jobs.Pending.Length == 0 && !run.IsOwnedDialog(permanentPrompt); }
        /// <summary>
        /// originalPanels is the set of panel ids recorded before the exercise. A panel counts as
        /// new only when its id is absent from that set and it shows the Recycle Bin. The two
        /// single-panel forms below apply the same test to one panel.
        /// </summary>
        internal bool AnyNewRecyclePanel() { return tab.Panels.Any(p => !originalPanels.Contains(p.Id) && p.FilesLocation.IsRecycleBin); }
        internal bool IsNewRecyclePanel(PanelState p) { return !originalPanels.Contains(p.Id) && p.FilesLocation.IsRecycleBin; }
        internal bool IsAddedRecyclePanel(PanelState p) { return !originalPanels.Contains(p.Id) && p.FilesLocation.IsRecycleBin; }
        internal bool OtherPanelInRecycleBin() { return otherPanel.FilesLocation.IsRecycleBin; }
        /// <summary>
        /// Both conditions are needed: the file can disappear while its job is still listed as
        /// pending, and in that case this stays false.
        /// </summary>
        internal bool AlphaRemoved() { return !System.IO.File.Exists(alpha) && run.host.Jobs.Pending.Length == 0; }
        /// <summary>
        /// Requires the panel to be showing the Recycle Bin and run.NewestRecycled to find an entry
        /// for alpha's original path.
        /// </summary>
        internal bool AlphaRecycled() { return panel.FilesLocation.IsRecycleBin && run.NewestRecycled(alpha) != null; }
        internal bool AlphaRestored() { return System.IO.File.Exists(alpha) && run.host.Jobs.Pending.Length == 0; }
        internal bool BetaRecycled() { return run.NewestRecycled(beta) != null; }
        internal bool ItemViewAtStepThree() { return panel.ItemViewStep == 3; }
        internal bool ItemViewAtStepZero() { return panel.ItemViewStep == 0; }
        internal bool RecycleRowsEmpty() { return ui.RecycleRowsForExercise(panel.Id).Length == 0; }
        internal bool PanelInRecycleBin() { return panel.FilesLocation.IsRecycleBin; }
        internal bool PanelAtThisPC() { return panel.FilesLocation == FilesLocation.ThisPC; }
        internal bool PanelStillInRecycleBin() { return panel.FilesLocation.IsRecycleBin; }
        /// <summary>
        /// The filter must match exactly. For example, prefix "bv_" requires RecycleFilter to be
        /// "bv_*", and any other pattern on the same panel is rejected.
        /// </summary>
        internal bool IsFilteredRecyclePanel(PanelState p) { return p.Id == panel.Id && p.FilesLocation.IsRecycleBin && p.RecycleFilter == prefix + "*"; }
        internal bool IsOtherRecyclePanel(PanelState p) { return p.Id == otherPanel.Id && p.FilesLocation.IsRecycleBin; }
        /// <summary>
        /// Keeps only entries whose original path lies under the fixture folder and whose name
        /// starts with the prefix. The prefix comparison is ordinal, so it is case-sensitive.
        /// </summary>
        internal bool IsOwnedFixtureEntry(RecycleEntry e) { return Paths.Under(e.OriginalPath, run.fixture) && e.Name.StartsWith(prefix, StringComparison.Ordinal); }
        internal bool IsNewOtherPanel(PanelState p) { return !originalPanels.Contains(p.Id) && p.Id != panel.Id; }
    }
    /// <summary>
    /// Holds the jobs, entries and paths created by the Recycle Bin follow-up steps. Each predicate
    /// dereferences its own field (and recycle), so that field must be assigned before the
    /// predicate is polled.
    /// </summary>
    private sealed class RecycleFollowUp
    {
        public RecycleEntry recycledAlpha;
        public FileJobs.Job toJob;
        public FileJobs.Job undoRestore;
        public string restoredBeta;
        public RecycleEntry betaAgain;
        public FileJobs.Job recycleGamma;
        public RecycleEntry recycledGamma;
        public string nested;
        public string closingId;
        public PanelState placeholder;
        public string screenshot;
        public FileJobs.Job cleanup;
        public RecycleFilesState recycle;
        /// <summary>
        /// True once no row listed for the panel carries the recycled alpha entry's Id. This
        /// includes the case where the list is empty.
        /// </summary>
        internal bool AlphaRowGone() { return !recycle.ui.RecycleRowsForExercise(recycle.panel.Id).Any(IsRecycledAlpha); }
        internal bool IsRecycledAlpha(RecycleEntry e) { return e.Id == recycledAlpha.Id; }
        internal bool MoveJobDone() { return toJob.Done; }
        /// <summary>
        /// The undo must have finished and also removed the restored file. A done job that leaves
        /// the file in place keeps this false.
        /// </summary>
        internal bool UndoRestoreDone() { return undoRestore.Done && !System.IO.File.Exists(restoredBeta); }
        internal bool RestoredBetaRecycled() { return recycle.run.NewestRecycled(restoredBeta) != null; }
        internal bool IsBetaAgain(RecycleEntry e) { return e.Id == betaAgain.Id; }
        /// <summary>
        /// A finished job is not enough on its own: run.NewestRecycled must also find gamma in the
        /// bin.
        /// </summary>
        internal bool GammaRecycled() { return recycleGamma.Done && recycle.run.NewestRecycled(recycle.gamma) != null; }
        internal bool GammaRowGone() { return !recycle.ui.RecycleRowsForExercise(recycle.panel.Id).Any(IsRecycledGamma); }
        internal bool IsRecycledGamma(RecycleEntry e) { return e.Id == recycledGamma.Id; }
        internal bool PanelInNestedGroup() { return recycle.panel.FavouriteGroupId == nested; }
        internal bool ClosingPanelGone() { return recycle.tab.Panel(closingId) == null; }
        /// <summary>
        /// The leaf's active panel must no longer be the placeholder and must resolve in the tab to
        /// a panel showing the Recycle Bin. If the id no longer resolves, ?? turns the null into
        /// false.
        /// </summary>
        internal bool ActivePanelInRecycleBin() { return recycle.leaf.ActivePanel != placeholder.Id && (recycle.tab.Panel(recycle.leaf.ActivePanel)?.FilesLocation.IsRecycleBin ?? false); }
        internal bool ScreenshotSaved() { return System.IO.File.Exists(screenshot); }
        internal bool CleanupDone() { return cleanup.Done; }
    }
    private sealed class RecycleCleanup
    {
        public RecycleBinSource cleanupSource;
        /// <summary>
        /// ListedUtc above DateTime.MinValue shows that a listing time has been recorded. Loading
        /// must also be false, so a refresh that is still running does not count.
        /// </summary>
        internal bool CleanupSourceListed() { return cleanupSource.Snapshot.ListedUtc > System.DateTime.MinValue && !cleanupSource.Snapshot.Loading; }
    }
    private sealed class Recovery
    {
        public string recover;
        public FileJobs.Job recovery;
        /// <summary>
        /// Directory.CreateDirectory also succeeds when the folder already exists and returns its
        /// DirectoryInfo.
        /// </summary>
        internal System.IO.DirectoryInfo CreateRecoverDirectory() { return System.IO.Directory.CreateDirectory(recover); }
        internal bool RecoveryDone() { return recovery.Done; }
    }
    private sealed class OwnedFavourites
    {
        /// <summary>
        /// owned holds group ids. IsInOwnedGroup tests an entry's parent against the set, while
        /// IsNotOwned tests the entry's own id.
        /// </summary>
        public System.Collections.Generic.HashSet<string> owned;
        internal bool IsInOwnedGroup(FavouriteEntry e) { return owned.Contains(e.Parent); }
        internal bool IsNotOwned(FavouriteEntry e) { return !owned.Contains(e.Id); }
    }
    private sealed class SavedSearchChecks
    {
        public System.Collections.Generic.List<object> checks;
        public ApplicationHost host;
        /// <summary>
        /// Adds an anonymous Test/Passed record whose label is prefixed with "Saved searches: ",
        /// then throws on failure. The failing check is therefore the last record in the list.
        /// </summary>
        internal void Check(bool value, string label)
        {
            checks.Add(new { Test = "Saved searches: " + label, Passed = value });
            if (!value) throw new InvalidOperationException(label);
        }
        /// <summary>
        /// Opens the save flow through the "search.save." action, checks that the suggested name is
        /// the panel's current query, and replaces it with name. It then opens the group chooser,
        /// picks the entry for parent and confirms, in that order.
        /// </summary>
        internal async System.Threading.Tasks.Task SaveSearch(MainForm target, string panelId, string name, string parent)
        {
            await RunSearchAction(target, panelId, "search.save.");
            Check(target.Interface.SavedSearchSuggestedNameForExercise == target.Interface.QueryState(panelId).Definition.Query, "Save suggests the current query rather than an earlier saved name");
            await target.ReplaceSavedSearchInput("search.save.name", name);
            await ClickSavedSearch(target, "search.save.group");
            await ClickSavedSearch(target, "search.save.group." + parent);
            await ClickSavedSearch(target, "search.save.confirm");
        }
    }
    private sealed class SavedSearchScenario
    {
        public CompactUi ui;
        public PanelState panel;
        public MainForm form;
        public WindowEntry owner;
        public MainForm searchForm;
        public string alpha;
        public string child;
        public string old;
        public string outside;
        public WorkspaceTab tab;
        public System.Collections.Generic.HashSet<string> originalPanels;
        public string saved;
        public PanelState otherPanel;
        public WindowEntry other;
        public PanelState destination;
        public LayoutNode originalLeaf;
        public SavedSearchChecks savedSearchChecks;
        /// <summary>
        /// Navigates the panel's favourites to parent, refreshes so the new-group control is
        /// mapped, and then enters and saves the name. It waits up to 45000 for owner's settings to
        /// list a matching group under parent. Single throws if no group, or more than one group,
        /// with that name exists there.
        /// </summary>
        internal async System.Threading.Tasks.Task<string> CreateGroup(string parent, string name) {
            ui.NavigateFavouriteForExercise(panel.Id, parent);
            await form.RefreshSavedSearchControls(["files.fav.new.body." + panel.Id]);
            await ClickSavedSearch(form, "files.fav.new.body." + panel.Id);
            await form.ReplaceSavedSearchInput("files.fav.name.input", name);
            await ClickSavedSearch(form, "files.fav.name.save");
            await WaitForSavedSearches(() => owner.Settings.Favourites.Children(parent).Any(e => e.Group && e.Name == name), "new group is shared", 45000);
            return owner.Settings.Favourites.Children(parent).Single(e => e.Group && e.Name == name).Id;
        }
        internal bool IsAlphaHit(NameHit h) { return h.Path == alpha; }
        internal bool IsAlphaResult(NameHit h) { return h.Path == alpha; }
        /// <summary>
        /// Treats the old file, the outside file and any directory hit as results that must not
        /// appear.
        /// </summary>
        internal bool IsExcludedHit(NameHit h) { return h.Path == old || h.Path == outside || h.IsDirectory; }
        /// <summary>
        /// The property pattern also fails when FilesLocation is null. The draft must be dirty and
        /// sorted by Name.
        /// </summary>
        internal bool DirtyNameSortDraft() { return panel.FilesLocation is { IsDirty: true, Query.Sort: SearchSort.Name }; }
        internal bool CleanModifiedSortQuery() { return panel.FilesLocation is { IsDirty: false, Query.Sort: SearchSort.Modified }; }
        /// <summary>
        /// Besides a Ready phase with no pending request, the evaluated definition must equal the
        /// current definition and PreparedFor must equal Asked. This ensures the shown result
        /// belongs to the latest Modified-sorted request and not an earlier one.
        /// </summary>
        internal bool ModifiedSortRequestReady() { return ui.QueryState(panel.Id) is { Pending: null, Execution.Phase: SearchViewPhase.Ready, PreparedFor.Sort: SearchSort.Modified } request && request.EvaluatedDefinition == request.Definition && request.PreparedFor == request.Asked; }
        /// <summary>
        /// The command paths must be exactly one element, alpha. A selection holding alpha together
        /// with other paths fails.
        /// </summary>
        internal bool DetailsBoundToAlpha() { return ui.DetailsFilePath == alpha && ui.FilesCommandPaths(panel.Id).SequenceEqual(new[] { alpha }); }
        internal bool AnyNewSavedPanel() { return tab.Panels.Any(p => !originalPanels.Contains(p.Id) && p.FilesLocation.FavouriteId == saved); }
        internal bool IsNewSavedPanel(PanelState p) { return !originalPanels.Contains(p.Id) && p.FilesLocation.FavouriteId == saved; }
        internal bool IsAddedSavedPanel(PanelState p) { return !originalPanels.Contains(p.Id) && p.FilesLocation.FavouriteId == saved; }
        /// <summary>
        /// The conflict is judged against the other window's favourites, not the owner's.
        /// </summary>
        internal bool OtherPanelConflicts() { return otherPanel.FilesLocation.IsConflict(other.Settings.Favourites); }
        internal bool OtherPanelShowsAlphaQuery() { return !otherPanel.FilesLocation.IsDirty && otherPanel.FilesLocation.Query.Query == System.IO.Path.GetFileName(alpha); }
        internal bool IsSavedEntry(FavouriteEntry e) { return e.Id == saved; }
        internal bool IsSavedFavourite(FavouriteEntry e) { return e.Id == saved; }
        internal bool SaveTargetShown() { return ui.HasControl("search.save.target"); }
        /// <summary>
        /// The star control's point must fall inside the rectangle with id "files".
        /// </summary>
        internal bool StarInsideFilesPanel(PanelRectangle p) { return p.Id == "files" && p.Contains(ui.ControlPoint("files.star." + destination.Id)); }
        internal bool IsAlphaMatch(NameHit h) { return h.Path == alpha; }
        internal bool SavedRowShown() { return ui.HasControl("files.fav.row." + panel.Id + "." + saved); }
        internal bool OtherPanelMissing() { return otherPanel.FilesLocation.IsMissing(other.Settings.Favourites); }
        /// <summary>
        /// Requires a query location that is missing from the owner window's favourites.
        /// </summary>
        internal bool PanelQueryMissing() { return panel.FilesLocation.IsQuery && panel.FilesLocation.IsMissing(owner.Settings.Favourites); }
        /// <summary>
        /// Matches the panel's id with the same query as the live panel and a dirty flag. A clean
        /// copy with the same query does not match.
        /// </summary>
        internal bool IsDirtyPanelCopy(PanelState p) { return p.Id == panel.Id && p.FilesLocation.Query == panel.FilesLocation.Query && p.FilesLocation.IsDirty; }
        internal bool IsOtherPanelCopy(PanelState p) { return p.Id == otherPanel.Id && p.FilesLocation.Query == otherPanel.FilesLocation.Query; }
        internal bool IsNewOtherPanel(PanelState p) { return !originalPanels.Contains(p.Id) && p.Id != panel.Id; }
    }
    private sealed class ResultVisibility
    {
        public MainForm target;
        public PanelState at;
        public string path;
        /// <summary>
        /// Both the result data and the on-screen row must show the path. If the query state or its
        /// result is null, the == true comparison turns that into false.
        /// </summary>
        internal bool ResultShown() {
            CompactUi.SearchView request = target.Interface.QueryState(at.Id);
            return request?.Result?.Hits.Any(IsPath) == true && target.Interface.HasControl("result.item." + at.Id + "." + path);
        }
        /// <summary>
        /// Compares paths ordinally but ignoring case, unlike the exact == path comparisons
        /// elsewhere here.
        /// </summary>
        internal bool IsPath(NameHit h) { return h.Path.Equals(path, StringComparison.OrdinalIgnoreCase); }
    }
    private sealed class SearchFollowUp
    {
        public string searchId;
        public CompactUi queryUi;
        public System.DateTimeOffset future;
        public System.DateTime? boundBeforeExpiry;
        public string nested;
        public string copied;
        public string renamed;
        public FilesLocation draftBeforeHistory;
        public string closingId;
        public PanelState placeholder;
        public string resultsScreenshot;
        public SavedSearchScenario scenario;
        internal bool SearchFormFoundAlpha() {
            return scenario.searchForm.Interface.QueryState(searchId)?.Result?.Hits.Any(h => h.Path == scenario.alpha) == true;
        }
        /// <summary>
        /// For example, searchId "s1" and name "Name" give "query.header.s1.Name". HeaderShown
        /// builds the same string.
        /// </summary>
        internal string HeaderControl(string name) { return "query.header." + searchId + "." + name; }
        internal bool HeaderShown(string name) { return scenario.searchForm.Interface.HasControl("query.header." + searchId + "." + name); }
        /// <summary>
        /// Needs no pending request and a non-null result before the hits are searched for the
        /// child path.
        /// </summary>
        internal bool QueryFoundChild() { return queryUi.QueryState(searchId) is { Pending: null, Result: { } result } && result.Hits.Any(h => h.Path == scenario.child); }
        internal System.DateTimeOffset Future() { return future; }
        internal bool EmptyAfterExpiry() {
            CompactUi.SearchView request = queryUi.QueryState(searchId);
            // Requires an empty first page with nothing pending, and a prepared lower Modified
            // bound strictly later than the one recorded before expiry. For example, a recorded
            // bound of 10:00 and a new one of 10:05 pass, an unchanged 10:00 fails, and either
            // bound being null fails.
            return request is { Pending: null, Offset: 0, Result: { Hits.Length: 0 } } &&
                request.PreparedFor?.ModifiedFromUtc is { } queryBound && boundBeforeExpiry is { } expiringBound && queryBound > expiringBound;
        }
        internal bool QueryFoundAlpha() { return queryUi.QueryState(searchId)?.Result?.Hits.Any(h => h.Path == scenario.alpha) == true; }
        internal bool NestedHasSavedSearch() { return scenario.savedSearchChecks.host.Settings.Favourites.Children(nested).Any(e => e.SavedSearch); }
        internal bool PanelInNestedGroup() { return scenario.panel.FavouriteGroupId == nested; }
        /// <summary>
        /// Waits for the copy to exist and for the host's job queue to be empty, so the undo that
        /// follows runs after the job has drained.
        /// </summary>
        internal bool CopyFinished() { return System.IO.File.Exists(copied) && scenario.savedSearchChecks.host.Jobs.Pending.Length == 0; }
        internal bool CopyUndone() { return !System.IO.File.Exists(copied); }
        internal bool AlphaRenamed() { return System.IO.File.Exists(renamed) && !System.IO.File.Exists(scenario.alpha); }
        internal bool RenameUndone() { return System.IO.File.Exists(scenario.alpha) && !System.IO.File.Exists(renamed); }
        internal bool BackInNestedGroup() { return scenario.panel.FavouriteGroupId == nested; }
        /// <summary>
        /// Compares by FilesLocation equality with the draft captured before history navigation.
        /// BackInNestedGroup and ForwardInNestedGroup check the group side of the same round trip.
        /// </summary>
        internal bool DraftRestored() { return scenario.panel.FilesLocation == draftBeforeHistory; }
        internal bool ForwardInNestedGroup() { return scenario.panel.FavouriteGroupId == nested; }
        internal bool DraftRestoredAgain() { return scenario.panel.FilesLocation == draftBeforeHistory; }
        internal bool ClosingPanelGone() { return scenario.tab.Panel(closingId) == null; }
        /// <summary>
        /// Same placeholder test as in the Recycle Bin follow-up, but the resolved panel must show
        /// the saved draft location.
        /// </summary>
        internal bool ActivePanelShowsDraft() { return scenario.originalLeaf.ActivePanel != placeholder.Id && scenario.tab.Panel(scenario.originalLeaf.ActivePanel)?.FilesLocation == draftBeforeHistory; }
        internal bool ResultsScreenshotSaved() { return System.IO.File.Exists(resultsScreenshot); }
    }
    private sealed class OwnedGroups
    {
        public System.Collections.Generic.HashSet<string> owned;
        internal bool IsInOwnedGroup(FavouriteEntry e) { return owned.Contains(e.Parent); }
        internal bool IsNotOwned(FavouriteEntry e) { return !owned.Contains(e.Id); }
    }
    private sealed class FavouriteChecks
    {
        public System.Collections.Generic.List<object> checks;
        public MainForm first;
        /// <summary>
        /// Records the test name unprefixed and throws on failure, like the saved-search Check.
        /// </summary>
        internal void Check(bool value, string test)
        {
            checks.Add(new { Test = test, Passed = value });
            if (!value) throw new InvalidOperationException(test);
        }
    }
    private sealed class PathStar
    {
        public string nested;
        public string rar;
        public WindowEntry filesOwner;
        public PanelState filesPanel;
        public string link;
        public FileJobs.Job rename;
        public string renamed;
        public FileJobs.Job undo;
        public FavouriteChecks favouriteChecks;
        /// <summary>
        /// Every lookup here reads the first window's favourites. The link predicates go through
        /// Find, whose null result becomes a failed comparison.
        /// </summary>
        internal bool NestedHasRar() { return favouriteChecks.first.View.Settings.Favourites.Children(nested).Any(IsRar); }
        internal bool IsRar(FavouriteEntry e) { return e.Path == rar; }
        internal bool IsRarEntry(FavouriteEntry e) { return e.Path == rar; }
        internal bool FavouriteRowShown() { return filesOwner.Form.Interface.HasControl("files.fav.row." + filesPanel.Id + "." + link); }
        internal bool RenameDone() { return rename.Done; }
        /// <summary>
        /// The favourite must follow the rename job to the renamed path. LinkRestored expects it
        /// back at rar after the undo.
        /// </summary>
        internal bool LinkRenamed() { return favouriteChecks.first.View.Settings.Favourites.Find(link)?.Path == renamed; }
        internal bool UndoDone() { return undo.Done; }
        internal bool LinkRestored() { return favouriteChecks.first.View.Settings.Favourites.Find(link)?.Path == rar; }
    }
    private sealed partial class SearchTrustFixture
    {
        /// <summary>
        /// Supplies fake search-service callbacks and predicates for one CompactUi.SearchView.
        /// requested and failures count callback invocations. oldRelease holds the obsolete search
        /// until the test releases it, and oldCompleted reports that it returned.
        /// </summary>
        public CompactUi.SearchView view;
        public string revisionTag;
        public int requested;
        public System.Threading.ManualResetEventSlim oldRelease;
        public NameResults original;
        public System.Threading.ManualResetEventSlim oldCompleted;
        public int failures;
        public string path;
        internal bool HasHits() { return view.Pending == null && view.Result != null && view.Result.Hits.Length != 0; }
        /// <summary>
        /// The token is not used. Volatile.Read makes a tag written from another thread visible to
        /// the service callback.
        /// </summary>
        internal string RevisionTag(System.Threading.CancellationToken token) { return System.Threading.Volatile.Read(ref revisionTag); }
        /// <summary>
        /// Blocks for at most 25 seconds on oldRelease; Wait returns false on timeout rather than
        /// throwing. It then returns a copy of original with no hits. The finally block sets
        /// oldCompleted on every exit, so OldCompleted can be waited on even if this call throws.
        /// </summary>
        internal NameResults ObsoleteSearch(SearchRequest request, System.Threading.CancellationToken token)
        {
            System.Threading.Interlocked.Increment(ref requested);
            try
            {
                oldRelease.Wait(System.TimeSpan.FromSeconds(25));
                return original with { Query = "obsolete ignored completion", Hits = System.Array.Empty<NameHit>(), Total = 0 };
            }
            finally { oldCompleted.Set(); }
        }
        /// <summary>
        /// Exactly one invocation must have been counted. A second invocation, such as a retry or
        /// duplicate, keeps this false.
        /// </summary>
        internal bool FirstRequestRunning() { return System.Threading.Volatile.Read(ref requested) == 1 && view.Execution.Running; }
        internal bool StoppedAfterSupersede() { return view.Execution.Stopped && view.Pending == null; }
        internal NameResults CurrentSearch(SearchRequest request, System.Threading.CancellationToken token)
        {
            System.Threading.Interlocked.Increment(ref requested);
            // Echoes the request's query into a copy of original, keeping its hits.
            return original with { Query = request.Query };
        }
        internal bool ReadyWithoutPending() { return view.Execution.Phase == SearchViewPhase.Ready && view.Pending == null; }
        internal bool OldCompleted() { return oldCompleted.IsSet; }
        internal NameResults TimedOutSearch(SearchRequest request, System.Threading.CancellationToken token)
        {
            System.Threading.Interlocked.Increment(ref failures);
            // Counts the call and then throws a timed-out SearchRequestException every time, so
            // each retry adds one failure.
            throw new SearchRequestException("Owned fixture service timeout.", SearchOutcome.TimedOut, true);
        }
        /// <summary>
        /// Expects exactly four failed calls, nothing pending and no retry scheduled.
        /// </summary>
        internal bool RetriesExhausted() { return failures == 4 && view.Pending == null && !view.Execution.RetryAtUtc.HasValue; }
        internal NameResults RetrySearch(SearchRequest request, System.Threading.CancellationToken token) { return original with { Query = request.Query }; }
        internal bool PendingDoneAndReady() { return view.Pending == null && view.Execution.Phase == SearchViewPhase.Ready; }
        /// <summary>
        /// Derives a distinct hit from the first original hit. For example, path "a.txt" with i 5
        /// gives path and name "a.txt.5". original must contain at least one hit.
        /// </summary>
        internal NameHit PagedHit(int i) { return original.Hits[0] with { Path = original.Hits[0].Path + "." + i, Name = original.Hits[0].Name + "." + i }; }
        /// <summary>
        /// The page offsets checked here and below are 0, 300 and 600, read from PreparedFor.
        /// </summary>
        internal bool FirstPageHasMore() { return view.Pending == null && view.Execution.Phase == SearchViewPhase.Ready && view.PreparedFor?.Offset == 0 && view.Result.HasMore; }
        internal bool SecondPageReady() { return view.Pending == null && view.PreparedFor?.Offset == 300 && view.Execution.Phase == SearchViewPhase.Ready; }
        internal bool ThirdPageReady() { return view.Pending == null && view.PreparedFor?.Offset == 600 && view.Execution.Phase == SearchViewPhase.Ready; }
    }
}
