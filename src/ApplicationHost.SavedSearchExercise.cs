/*
 * Runs an end-to-end check of saved searches across the first two windows that show Files panels,
 * plus a Search window it opens and closes itself, and records each outcome in checks. It writes
 * fixture files under Left and Right, builds a scoped and filtered query in the Search window, and
 * saves it into a new nested favourite group. It then opens that favourite in both windows' first
 * Files panels to exercise sorting, local drafts, save conflicts, duplicate names, clipboard,
 * paste, undo, rename, history, tab close and reopen, removal and settings persistence. On failure
 * it records a screenshot and the diagnostic state of both windows, then rethrows. The finally
 * block restores panels, layout, tree visibility, window bounds and the favourite library, then
 * saves settings.
 */
using System.Drawing;
using System.Numerics;
using System.Text.Json;
using System.Windows.Forms;

namespace BrariVo;
sealed partial class ApplicationHost : ApplicationContext
{
	/// <summary>
	/// Needs at least two windows whose active tab has visible Files panels. With fewer, indexing
	/// candidates throws before the try block, so nothing is recorded or restored.
	/// </summary>
	async Task SavedSearchWorkflowExercise(string fixture, List<object> checks)
	{
		// The wildcard matches every fixture name below, including the folder named
		// saved-native-folder.txt and the out-of-scope file, so only the filters can exclude them.
		string savedQuery = "saved-native-*.txt";
		// Windows are taken in their list order; the first becomes the owner that saves, and the
		// second edits the same favourite independently.
		var candidates = windows.Where(w => WorkspaceLayout.VisibleFiles(w.Form.View.ActiveTab).Length > 0).Take(2).ToArray();
		WindowEntry owner = candidates[0], other = candidates[1];
		MainForm form = owner.Form;
		CompactUi ui = form.Interface;
		WorkspaceTab tab = form.View.ActiveTab;
		PanelState panel = WorkspaceLayout.VisibleFiles(tab)[0], otherPanel = WorkspaceLayout.VisibleFiles(other.Form.View.ActiveTab)[0];
		// Used later as the Paste target; its Folder receives the copy of alpha.
		var destination = WorkspaceLayout.VisibleFiles(tab, panel.Id).First();
		// Captured so the finally block can navigate both panels back; only a Folder location gets
		// its path back, and any other kind navigates to an empty path.
		FilesLocation original = panel.FilesLocation, otherOriginal = otherPanel.FilesLocation;
		LayoutNode originalLeaf = WorkspaceLayout.LeafOf(tab.Layout, panel.Id);
		// Panel ids present before the run; any panel not in this set is removed in the finally
		// block.
		var originalPanels = tab.Panels.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
		Rectangle formBounds = form.Bounds, otherBounds = other.Form.Bounds;
		// Nullable so the finally block can restore an unset value as well as true or false.
		bool? originalTree = originalLeaf.FilesTreeVisible;
		string left = Path.Combine(fixture, "Left"), right = Path.Combine(fixture, "Right");
		string alpha = Path.Combine(left, "saved-native-alpha.txt"), beta = Path.Combine(left, "saved-native-beta.txt");
		string old = Path.Combine(left, "saved-native-old.txt"), child = Path.Combine(left, "Nested", "saved-native-child.txt");
		string outside = Path.Combine(right, "saved-native-outside.txt"), incoming = Path.Combine(fixture, "saved-native-incoming.txt");
		foreach (string p in new[] { alpha, beta, old, child, outside, incoming }) File.WriteAllText(p, "owned saved-search exercise fixture");
		// Sixty days back puts this file outside the Past7Days filter; it is later checked as
		// absent from the results.
		File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-60));
		// A directory whose name matches the query, so the Files kind filter must be what keeps it
		// out.
		Directory.CreateDirectory(Path.Combine(left, "saved-native-folder.txt"));
		// Refreshes both folders so the browser sees the files written above.
		Session.Browser.Refresh(left); Session.Browser.Refresh(right);
		// Both stay null until created; a null parent makes the finally block skip favourite
		// cleanup.
		string parent = null, saved = null;
		MainForm searchForm = null;
		// Each check is recorded under "Saved searches: " and the first that fails stops the
		// workflow; Save goes through the panel's own Save dialog.
		var savedSearchChecks = new SavedSearchChecks { checks = checks, host = this };
		void Check(bool value, string label) => savedSearchChecks.Check(value, label);
		Task SaveSearch(MainForm target, string panelId, string name, string group) => savedSearchChecks.SaveSearch(target, panelId, name, group);
		// Static adapters bind short local names to the shared helpers without capturing any local
		// state.
		static Task WaitFor(Func<bool> condition, string label) => WaitForSavedSearchesAsync(condition, label);
		static Task Click(MainForm target, string control) => ClickSavedSearchAsync(target, control);
		static Task SavedSearchControl(MainForm target, string panelId, string action) => RunSearchActionAsync(target, panelId, action);
		static Task Favourite(MainForm target, PanelState at, string group, string entry) => OpenFavouriteAsync(target, at, group, entry);
		// A file counts as shown once the query has it and its row is drawn.
		static Task FileFavourite(MainForm target, PanelState at, string path) =>
			WaitForSavedSearchesAsync(new ResultVisibility { target = target, at = at, path = path }.ResultShown, "the saved query shows " + Path.GetFileName(path));
		try
		{
			// Both forms get the same fixed size and the tree is hidden; the finally block
			// restores bounds and the tree setting.
			form.Size = other.Form.Size = new(1400, 950); originalLeaf.FilesTreeVisible = false;
			// Returns the new group's id, which becomes the parent of every favourite this run
			// creates.
			parent = await form.CreateSavedSearchGroup("root", "Saved search exercise %s");
			string nested = await form.CreateSavedSearchGroup(parent, "Recent text");
			// Reads the other window's settings to confirm the group is visible there with the
			// expected parent.
			Check(other.Settings.Favourites.Find(nested)?.Parent == parent, "native group creation reaches the independent window");
			// The new Search window is taken as the last entry in windows once OpenBuiltIn
			// returns.
			OpenBuiltIn("Search"); searchForm = windows.Last().Form;
			string searchId = searchForm.View.ActiveTab.Panels.Single().Id; searchForm.Size = new(1400, 950);
			await searchForm.ReplaceSavedSearchInput($"search.input.{searchId}", savedQuery);
			// Opens the filter controls, then the scope menu, so the folder scope item can be
			// clicked next.
			await Click(searchForm, $"search.filters.{searchId}"); await Click(searchForm, $"search.scope.{searchId}");
			// Scope is set to Left, which excludes the file written under Right.
			await Click(searchForm, $"search.scope.folder.{searchId}"); await searchForm.ReplaceSavedSearchInput($"search.folder.{searchId}", left);
			await Click(searchForm, $"search.kind.{searchId}");
			await Click(searchForm, $"search.kind.Files.{searchId}");
			await Click(searchForm, $"search.modified.{searchId}");
			await Click(searchForm, $"search.modified.Past7Days.{searchId}");
			await searchForm.PressFilesForExercise(Keys.Escape);
			// Waits until the Search window has prepared rows for the current filters before the
			// definition is read.
			await WaitFor(() => searchForm.Interface.QueryState(searchId).PreparedFor is not null, "scoped filtered Search prepares rows");
			SearchDefinition definition = searchForm.Interface.QueryState(searchId).Definition;
			Check(definition.Folder == left && definition.Kind == SearchKind.Files && definition.Dates == SearchDateMode.Past7Days, "folder, kind and modified-date controls form the saved definition");
			string[] columns = { "Name", "Modified", "Size", "Folder", "Source" };
			await searchForm.RefreshSavedSearchControls(columns.Select(c => $"search.header.{c}.{searchId}").ToArray());
			Check(columns.All(c => searchForm.Interface.ControlPoint($"search.header.{c}.{searchId}") != default), "Search results draw Name, Modified, Size, Folder and Source headers");
			// The clock delegate is kept for restoring later, and the wait makes sure the answered
			// definition matches the normalized one before time is moved.
			CompactUi queryUi = searchForm.Interface; var clock = queryUi.SearchClock; await WaitFor(() => queryUi.QueryState(searchId) is { PreparedFor: not null } answered && answered.AnsweredDefinition == definition.Normalize(), "relative-date controller settles before advancing its clock");
			CompactUi.SearchView renderedQuery = queryUi.QueryState(searchId); string initialRevision = renderedQuery.ObservedRevision;
			// Thirty-one days ahead moves well past the seven-day window. For example, a clock
			// reading day D becomes D plus 31.
			DateTime? boundBeforeExpiry = renderedQuery.PreparedFor?.ModifiedUntilUtc; DateTimeOffset future = clock().AddDays(31);
			try
			{
				// Sets a nonzero page offset and a future clock, so the check below can see the
				// view go back to offset 0 when the relative dates are reevaluated.
				renderedQuery.Offset = 300; queryUi.SearchClock = () => future;
				// Only the observed revision can change here; neither the definition nor any file
				// is touched.
				await WaitFor(() => queryUi.QueryState(searchId) is { ObservedRevision: { } r, PreparedFor: not null } && r != initialRevision, "rolling-date deadline expires without a definition or file change");
				CompactUi.SearchView expired = queryUi.QueryState(searchId);
				Check(expired.Definition == definition && expired.PreparedFor.Offset == 0, "rendered controller reevaluates relative dates and returns to page one when time advances");
				// Informational record, not a pass or fail. It stores both revisions and the
				// modified-until bounds before and after expiry for comparison.
				checks.Add(new { Name = "Saved searches: rolling-date source revision observation", Informational = true, SameRevision = expired.ObservedRevision == initialRevision, InitialRevision = initialRevision, ExpiredRevision = expired.ObservedRevision, Passed = false, BoundBeforeExpiry = boundBeforeExpiry, BoundAfterExpiry = expired.PreparedFor?.ModifiedUntilUtc });
			}
			finally { queryUi.SearchClock = clock; queryUi.RefreshQueryView(searchId); }
			await WaitFor(() => queryUi.QueryState(searchId) is { PreparedFor: not null } answered && answered.AnsweredDefinition == definition.Normalize(), "restoring the clock and explicit Refresh restore eligible relative-date results");
			// Clears the text so Save has only the filters to summarise into a suggested name.
			await searchForm.ReplaceSavedSearchInput($"search.input.{searchId}", "");
			await SavedSearchControl(searchForm, searchId, "search.save.");
			Check(searchForm.Interface.SavedSearchSuggestedNameForExercise.Length > 0 && searchForm.Interface.SavedSearchSuggestedNameForExercise != "Search", "a filter-only Save suggests a readable filter summary");
			await searchForm.PressFilesForExercise(Keys.Escape);
			await searchForm.ReplaceSavedSearchInput($"search.input.{searchId}", savedQuery);
			// Restores the query text first, then saves under the nested group, so the stored
			// search should equal the normalized definition.
			await SaveSearch(searchForm, searchId, "Recent native texts", nested);
			await WaitFor(() => Settings.Favourites.Children(nested).Any(e => e.SavedSearch), "Save search creates a nested favourite");
			// Single requires exactly one saved-search entry in the nested group at this point.
			saved = Settings.Favourites.Children(nested).Single(e => e.SavedSearch).Id;
			Check(Settings.Favourites.Find(saved).Search == definition.Normalize(), "Save stores query and sort intent through the shared owner");
			// The Search window is closed and cleared so the failure and finally paths do not use
			// it again.
			searchForm.Close(); searchForm = null;
			int tabCount = tab.Panels.Count;
			// The layout is serialized to JSON so it can be compared by content after the
			// favourite opens.
			string originalLayout = JsonSerializer.Serialize(tab.Layout); await Favourite(form, panel, nested, saved);
			// The child file lives in Left/Nested, so its appearance shows the folder scope
			// reaches subfolders.
			await FileFavourite(form, panel, alpha); await FileFavourite(form, panel, child);
			Check(!ui.QueryState(panel.Id).Result.Hits.Any(i => i.Path == outside || i.Path == old), "scope, date and kind exclude ineligible rows before display");
			Check(tab.Panels.Count == tabCount && JsonSerializer.Serialize(tab.Layout) == originalLayout, "opening a saved favourite replaces only the current Files location");
			// The panel's ordinary folder sort, which changing the query header sort must leave
			// untouched.
			int favouriteSort = panel.SortColumn; bool favouriteSortDescending = panel.SortDescending;
			await Click(form, $"query.header.{panel.Id}.Name");
			await WaitFor(() => panel.FilesLocation.Query?.Sort == SearchSort.Name, "Name header changes the local query sort");
			// The stored favourite must still sort by Modified, and the panel's own sort fields
			// must be unchanged.
			Check(panel.SortColumn == favouriteSort && panel.SortDescending == favouriteSortDescending && Settings.Favourites.Find(saved).Search.Sort == SearchSort.Modified, "query header sorting edits only the local draft and preserves ordinary folder sorting");
			await Click(form, $"search.sort.{panel.Id}");
			await Click(form, $"search.sort.Modified.{panel.Id}");
			await WaitFor(() => panel.FilesLocation.Query?.Sort == SearchSort.Modified, "Sort menu restores the saved Modified order");
			// Waits until alpha is in the rendered results so the row click lands on the current
			// row.
			await WaitFor(() => ui.QueryState(panel.Id).Result.Hits.Any(i => i.Path == alpha), "the rendered Modified page settles before capturing its row click target");
			await Click(form, $"result.item.{panel.Id}.{alpha}");
			await WaitFor(() => ui.DetailsFilePath == alpha && ui.FilesCommandPaths(panel.Id).SequenceEqual(new[] { alpha }), "query selection reaches Details and file commands");
			// Alt+Up leaves the query for the group that contains the saved favourite.
			await form.PressFilesForExercise(Keys.Alt | Keys.Up);
			await WaitFor(() => panel.FavouriteGroupId == nested, "Up opens the saved query's group");
			await form.ClickSavedSearchControl($"files.fav.row.{panel.Id}.{saved}", MouseButtons.Middle);
			await WaitFor(() => tab.Panels.Any(p => !originalPanels.Contains(p.Id)), "middle click opens a query tab");
			// Single requires that the middle click added exactly one new panel.
			PanelState queryTab = tab.Panels.Single(p => !originalPanels.Contains(p.Id));
			// Reference equality on the leaf shows the new tab sits in the same pane as the
			// original panel.
			Check(ReferenceEquals(originalLeaf, WorkspaceLayout.LeafOf(tab.Layout, queryTab.Id)) && panel.FavouriteGroupId == nested, "middle click creates an independent folder tab in the same pane");
			await Click(form, $"files.tab.close.{queryTab.Id}");
			await Favourite(form, panel, nested, saved);
			// Both windows now show the same saved favourite, ready for conflicting edits.
			await Favourite(other.Form, otherPanel, nested, saved);
			await form.ReplaceSavedSearchInput($"search.input.{panel.Id}", Path.GetFileName(alpha));
			await other.Form.ReplaceSavedSearchInput($"search.input.{otherPanel.Id}", Path.GetFileName(beta));
			// The stored query still holds the wildcard while both panels are marked dirty.
			Check(Settings.Favourites.Find(saved).Search.Query == savedQuery && panel.FilesLocation.IsDirty && otherPanel.FilesLocation.IsDirty, "both windows keep edited queries local until explicit Save");
			// This Save replaces the stored query with alpha's name while the other window still
			// holds its beta draft.
			await SaveSearch(form, panel.Id, "Recent native texts", nested);
			await WaitFor(() => Settings.Favourites.Find(saved).Search.Query == Path.GetFileName(alpha), "the other dirty editor detects the saved revision");
			Check(otherPanel.FilesLocation.Query.Query == Path.GetFileName(beta), "another window's Save cannot replace this local draft");
			// The other window saves over a revision it has not seen, which brings up the conflict
			// choice; Reload takes the stored rules.
			await SaveSearch(other.Form, otherPanel.Id, "Recent native texts", nested);
			await Click(other.Form, "search.conflict.reload");
			await WaitFor(() => otherPanel.FilesLocation.Query.Query == Path.GetFileName(alpha), "conflict Reload adopts saved rules");
			await other.Form.ReplaceSavedSearchInput($"search.input.{otherPanel.Id}", Path.GetFileName(beta));
			// A different name in the same group must produce a new favourite and leave saved
			// unchanged.
			await SaveSearch(other.Form, otherPanel.Id, "Separate native texts", nested);
			Check(otherPanel.FilesLocation.FavouriteId != saved && Settings.Favourites.Find(saved).Search.Query == Path.GetFileName(alpha), "a different Save name creates a separate favourite without changing the original");
			await form.ReplaceSavedSearchInput($"search.input.{panel.Id}", savedQuery);
			await SaveSearch(form, panel.Id, "Recent native texts", nested);
			await FileFavourite(form, panel, alpha);
			// Position of saved in the library, compared after a differently cased Save to show
			// the entry was not moved.
			int savedIndex = Array.FindIndex(Settings.Favourites.Entries, e => e.Id == saved);
			await SaveSearch(form, panel.Id, "  recent NATIVE texts  ", nested);
			Check(panel.FilesLocation.FavouriteId == saved && Array.FindIndex(Settings.Favourites.Entries, e => e.Id == saved) == savedIndex, "same-name Save ignores surrounding spaces and case while preserving identity and library order");
			// The same name in the parent group must not match the entry in nested.
			await SaveSearch(form, panel.Id, "Recent native texts", parent);
			Check(panel.FilesLocation.FavouriteId != saved && Settings.Favourites.Find(saved).Parent == nested, "the same Save name in another group creates an independent favourite");
			await Favourite(form, panel, nested, saved);
			await FileFavourite(form, panel, alpha);
			// Two entries whose names differ only in case; the second stores beta's name as its
			// query so a wrong overwrite would show.
			string firstDuplicate = ui.AddSavedSearchForExercise(parent, "Duplicate native", definition);
			string secondDuplicate = ui.AddSavedSearchForExercise(parent, "duplicate native", definition with { Query = Path.GetFileName(beta) });
			await SaveSearch(form, panel.Id, "Duplicate native", parent);
			// A duplicate name must bring up a target chooser rather than saving straight away.
			await WaitFor(() => ui.ControlPoint("search.save.target") != default, "duplicate names expose an explicit replacement chooser");
			Check(panel.FilesLocation.FavouriteId == saved && Settings.Favourites.Find(secondDuplicate).Search.Query == Path.GetFileName(beta), "Save cannot pick a duplicate identity implicitly");
			await Click(form, "search.save.target");
			await Click(form, $"search.save.target.{secondDuplicate}");
			await Click(form, "search.save.confirm");
			// After the chooser, both duplicates hold the normalized definition, the first because
			// it was created with it, and the panel now points at the chosen one.
			Check(panel.FilesLocation.FavouriteId == secondDuplicate && Settings.Favourites.Find(firstDuplicate).Search == definition.Normalize() && Settings.Favourites.Find(secondDuplicate).Search == definition.Normalize(), "native duplicate chooser replaces only the selected saved identity");
			await Favourite(form, panel, nested, saved);
			await FileFavourite(form, panel, alpha);
			await Click(form, $"result.item.{panel.Id}.{alpha}");
			await form.PressFilesForExercise(Keys.Control | Keys.C);
			Check(ShellActions.ClipboardFiles().Item1.Contains(alpha), "Copy puts the selected real query result on the file clipboard");
			// Puts the file in the fixture root on the clipboard; it sits outside Left, so a paste
			// into the scope would create a new file there.
			ShellActions.ClipboardSet(new[] { incoming }, false);
			// The fixed delay gives a paste time to happen, because this check looks for something
			// that must not appear.
			await form.PressFilesForExercise(Keys.Control | Keys.V); await Task.Delay(250);
			Check(!File.Exists(Path.Combine(left, Path.GetFileName(incoming))), "query keyboard Paste does not use its scope as a destination");
			var summaryPoint = ui.ControlPoint($"search.summary.{panel.Id}");
			// Both drag-over and drop on the query summary must report no effect.
			Check(ui.ExternalDragOver(new[] { incoming }, summaryPoint, false, false, true) == (int)DragDropEffects.None && ui.ExternalDrop(new[] { incoming }, summaryPoint, false, false, true) == (int)DragDropEffects.None, "query background rejects incoming file drops");
			await Click(form, $"result.item.{panel.Id}.{alpha}");
			await form.PressFilesForExercise(Keys.Control | Keys.C);
			await form.RefreshSavedSearchControls(new[] { $"files.star.{destination.Id}" });
			PanelRectangle destinationRect = ui.Panels.Single(p => p.Id == destination.Id);
			// Right-clicks at 80% of the destination rectangle. For a 1000 by 600 panel that is an
			// offset of (800, 480), which opens that panel's context menu for Paste.
			await form.ClickForExercise(destinationRect.Position + new Vector2(destinationRect.Size.X * .8f, destinationRect.Size.Y * .8f), MouseButtons.Right);
			await Click(form, $"files.paste.{destination.Id}");
			string copied = Path.Combine(destination.Folder, Path.GetFileName(alpha));
			await WaitFor(() => File.Exists(copied), "real folder receives copied result");
			Check(File.ReadAllText(copied) == File.ReadAllText(alpha), "query Copy and ordinary Files Paste use the shared job path");
			await Click(form, $"result.item.{panel.Id}.{alpha}");
			// Ctrl+Z with a query result selected must remove the copy made through the ordinary
			// Files paste.
			await form.PressFilesForExercise(Keys.Control | Keys.Z);
			await WaitFor(() => !File.Exists(copied), "query Undo reverses the copy");
			await Click(form, $"result.item.{panel.Id}.{alpha}");
			await form.PressFilesForExercise(Keys.F2);
			await form.ReplaceSavedSearchInput("action.rename.name", "saved-native-renamed.txt");
			await Click(form, "action.rename.confirm");
			string renamed = Path.Combine(left, "saved-native-renamed.txt");
			// Rename runs through the query's selection and the rename prompt; the wait requires
			// the old name to be gone and the new one present.
			await WaitFor(() => !File.Exists(alpha) && File.Exists(renamed), "rename completes");
			await FileFavourite(form, panel, renamed);
			Check(!ui.QueryState(panel.Id).Result.Hits.Any(i => i.Path == alpha), "live query drops the old identity after Rename");
			await Click(form, $"result.item.{panel.Id}.{renamed}");
			await form.PressFilesForExercise(Keys.Control | Keys.Z);
			await WaitFor(() => File.Exists(alpha) && !File.Exists(renamed), "Undo restores renamed item");
			await FileFavourite(form, panel, alpha);
			// Check(true) only records the step; the preceding waits are what verify it.
			Check(true, "Rename and Undo refresh the live saved query");
			await form.ReplaceSavedSearchInput($"search.input.{panel.Id}", Path.GetFileName(beta));
			await FileFavourite(form, panel, beta);
			await Click(form, $"result.item.{panel.Id}.{beta}");
			// The location object is captured so the waits below can see the panel move to a
			// different one.
			FilesLocation draftBeforeHistory = panel.FilesLocation;
			await form.PressFilesForExercise(Keys.Alt | Keys.Up);
			await WaitFor(() => panel.FilesLocation != draftBeforeHistory, "leave dirty query");
			await form.PressFilesForExercise(Keys.Alt | Keys.Left);
			await WaitFor(() => panel.FilesLocation.Query?.Query == Path.GetFileName(beta), "Back restores private query draft");
			// Focuses the query text field so the next Alt+Right is tested while text input has
			// focus.
			await Click(form, $"search.input.{panel.Id}");
			await form.PressFilesForExercise(Keys.Alt | Keys.Right);
			await WaitFor(() => panel.FilesLocation != draftBeforeHistory, "Forward restores group");
			Check(true, "Forward navigation works while the query text field has focus");
			await form.PressFilesForExercise(Keys.Alt | Keys.Left);
			await WaitFor(() => panel.FilesLocation.Query?.Query == Path.GetFileName(beta), "Back again restores query");
			Check(panel.FilesLocation.IsDirty, "Back and Forward retain unsaved query changes");
			await FileFavourite(form, panel, beta);
			await Click(form, $"result.item.{panel.Id}.{beta}");
			// The id is kept because panel is reassigned to the reopened panel after Ctrl+Shift+T.
			string closingId = panel.Id;
			await form.PressFilesForExercise(Keys.Control | Keys.W);
			await WaitFor(() => tab.Panels.All(p => p.Id != closingId), "query folder tab closes");
			// The panel the original leaf shows once the query tab has closed.
			PanelState placeholder = tab.Panel(originalLeaf.ActivePanel);
			ui.FocusFiles(placeholder.Id);
			await form.PressFilesForExercise(Keys.Control | Keys.Shift | Keys.T);
			// The reopened panel must differ from the placeholder and still carry the dirty draft.
			await WaitFor(() => tab.Panel(originalLeaf.ActivePanel) is { } reopened && reopened.Id != placeholder.Id && reopened.FilesLocation.IsDirty, "reopen restores typed query draft");
			// Later steps and the finally block now work on the reopened panel.
			panel = tab.Panel(originalLeaf.ActivePanel);
			await FileFavourite(form, panel, beta);
			Check(panel.FilesLocation.IsDirty, "close and reopen retain the draft and rerun its results");
			// The other window reopens the favourite so it has an open query when the favourite is
			// removed.
			await Favourite(other.Form, otherPanel, nested, saved);
			await Click(form, $"result.item.{panel.Id}.{beta}");
			await form.PressFilesForExercise(Keys.Alt | Keys.Up);
			await WaitFor(() => ui.ControlPoint($"files.fav.row.{panel.Id}.{saved}") != default, "saved favourite ready to remove");
			await form.ClickSavedSearchControl($"files.fav.row.{panel.Id}.{saved}", MouseButtons.Right);
			await Click(form, $"files.fav.remove.{saved}");
			await WaitFor(() => Settings.Favourites.Find(saved) is null, "open query observes removed favourite");
			// The other window must keep showing alpha after its favourite is removed.
			await FileFavourite(other.Form, otherPanel, alpha);
			Check(File.Exists(alpha) && File.Exists(beta), "removing a favourite leaves its open results and original files available");
			form.BringForward(false);
			ui.FocusFiles(panel.Id);
			await form.PressFilesForExercise(Keys.Alt | Keys.Left);
			// Back must bring back the beta draft even though its favourite no longer exists.
			await WaitFor(() => panel.FilesLocation.Query?.Query == Path.GetFileName(beta), "history restores detached query");
			await FileFavourite(form, panel, beta);
			// Views are captured, saved and flushed, then read back from runtime to inspect what a
			// restart would load.
			CaptureView(form.View); CaptureView(other.Form.View); Session.SaveSettings(); Session.FlushSettings();
			List<WorkspaceWindowRecord> savedWindows = UserSettings.Load(runtime).Windows;
			var panels = savedWindows.SelectMany(w => w.Workspaces).SelectMany(t => t.Panels).ToArray();
			// Both panels must be stored with a query location, showing each window keeps its own
			// detached query.
			Check(panels.Any(p => p.Id == panel.Id && p.FilesLocation.Query is not null) && panels.Any(p => p.Id == otherPanel.Id && p.FilesLocation.Query is not null), "restart snapshots preserve each window's independent detached query");
			string resultsScreenshot = Path.Combine(runtime, "saved-search-results.png");
			form.ExerciseScreenshot(resultsScreenshot);
			await WaitFor(() => File.Exists(resultsScreenshot), "saved query proof screenshot finishes");
			Check(form.UiErrorCount == 0 && other.Form.UiErrorCount == 0, "the complete workflow has no UI exceptions");
		}
		catch (Exception exception)
		{
			// Screenshots the Search window while it is still open, otherwise the owner form.
			MainForm captureForm = searchForm is null || searchForm.IsDisposed ? form : searchForm;
			string failureScreenshot = Path.Combine(runtime, "saved-search-failure.png");
			captureForm.ExerciseScreenshot(failureScreenshot);
			// Polls for up to three seconds, every 40 ms, keeping the form active until the
			// screenshot file appears.
			DateTime captureUntil = DateTime.UtcNow.AddSeconds(3);
			while (!File.Exists(failureScreenshot) && DateTime.UtcNow < captureUntil)
			{
				captureForm.ExerciseKeepActive();
				await Task.Delay(40);
			}
			// Records the failure with both windows' diagnostic state; throw then rethrows the
			// original exception with its stack trace.
			checks.Add(new { Name = "Saved searches: failure state", Passed = false, Screenshot = failureScreenshot, State = captureForm.SavedSearchDiagnosticState(panel.Id), OtherState = other.Form.SavedSearchDiagnosticState(otherPanel.Id), Error = exception.ToString() });
			throw;
		}
		finally
		{
			// Closes the Search window if the run ended before it was closed.
			if (searchForm is not null && !searchForm.IsDisposed) searchForm.Close();
			// ToArray copies the list first because removing panels changes tab.Panels.
			foreach (PanelState p in tab.Panels.Where(p => !originalPanels.Contains(p.Id)).ToArray()) WorkspaceLayout.Remove(tab, p.Id);
			// panel may now be the reopened panel, which sits in the original leaf.
			ui.NavigateFilesForExercise(panel.Id, original.Kind == FilesLocationKind.Folder ? original.Path : "");
			other.Form.Interface.NavigateFilesForExercise(otherPanel.Id, otherOriginal.Kind == FilesLocationKind.Folder ? otherOriginal.Path : "");
			originalLeaf.FilesTreeVisible = originalTree;
			if (parent is not null)
			{
				FavouriteLibrary library = owner.Settings.Favourites;
				HashSet<string> owned = [parent];
				// Each pass adds entries whose parent is already owned. Pass 0 adds nested and the
				// entries saved directly under parent; pass 1 adds saved and the other searches in
				// nested. Sixteen passes cover that depth many times over.
				for (int pass = 0; pass < 16; pass++) foreach (FavouriteEntry e in library.Entries.Where(e => owned.Contains(e.Parent)).ToArray()) owned.Add(e.Id);
				// Drops every owned entry and bumps Revision so observers of the library see the
				// change.
				library.Entries = library.Entries.Where(e => !owned.Contains(e.Id)).ToArray(); library.Revision++;
			}
			// Puts back the bounds captured before resizing, then captures and saves the restored
			// views.
			form.Bounds = formBounds; other.Form.Bounds = otherBounds;
			CaptureView(form.View); CaptureView(other.Form.View); Session.SaveSettings();
		}
	}
}
