/*
 * Runs the "everywhere" name search and draws its results, lets panels offer their visible rows as
 * an exportable table, and edits favourites. Both draw methods call SearchEverywhere on every
 * frame. It resolves sorted or structured queries, cancels any earlier background run and
 * publishes results into shared fields only while the query and order are still current. A panel
 * offers a table between BeginPanelOffer and EndPanelOffer through OfferTable, and the export menu
 * reads that table later. Every favourites change goes through Settings.Favourites and then
 * SaveFavourites.
 */
using ImGuiNET;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Called on every frame. It returns early while nothing has changed, but it lets an unchanged
    /// query run again at most once a second when no run is in flight.
    /// </summary>
    private void SearchEverywhere(string text)
    {
        // Trimming keeps trailing spaces from producing a new query key and a new run.
        text = text.Trim();
        // A query is structured when it has *, ? or |, or an ext: or dm: token. A structured query
        // gets a resolved request even when the user has chosen no sort.
        var structured = text.IndexOfAny(['*', '?', '|']) >= 0 ||
                         text.Contains("ext:", StringComparison.OrdinalIgnoreCase) ||
                         text.Contains("dm:", StringComparison.OrdinalIgnoreCase);
        // everywhereSort 2 means Modified and 3 means Folder, while 0 means Name only when the
        // sort was chosen explicitly. Otherwise the result is null, meaning relevance, unless the
        // query is structured. For example, "*.txt" with no chosen sort resolves to Modified.
        var sort = everywhereSort switch
        {
            2 => SearchSort.Modified,
            3 => SearchSort.Folder,
            0 when everywhereExplicitSort => SearchSort.Name,
            _ => structured ? (SearchSort?)SearchSort.Modified : null,
        };
        // With no chosen sort, only Modified runs descending, so the newest files come first.
        var descending = everywhereExplicitSort ? everywhereDescending : sort == SearchSort.Modified;
        SearchRequest? request = null;
        // Only sorted queries go through SearchDefinition. Relevance searches pass the raw text
        // straight to EverywhereSearch.Find.
        if (sort is { } currentSort)
        {
            var key = (text, currentSort, descending);
            // The query is resolved again when the text, sort or direction changes. It is also
            // resolved again once a minute for queries with dates, because Resolve takes the
            // current time and an older resolution would drift.
            if (key != everywhereResolvedFor || (SearchSyntax.HasDates(text) && DateTime.UtcNow - everywhereResolvedUtc > TimeSpan.FromMinutes(1)))
            {
                everywhereResolvedFor = key;
                everywhereResolvedUtc = DateTime.UtcNow;
                try
                {
                    // The `with` expression copies this UI's client id into the resolved request.
                    everywhereResolved = new SearchDefinition(text, null, true, SearchKind.Both, SearchDateMode.Any,
                        null, null, currentSort, descending).Resolve(DateTimeOffset.Now) with
                        { ClientId = everywhereClientId };
                    everywhereResolveError = "";
                }
                catch (InvalidOperationException broken)
                {
                    // A query that cannot be resolved leaves no request, and its message becomes
                    // the error shown.
                    everywhereResolved = null;
                    everywhereResolveError = broken.Message;
                }
            }
            // Running work is cancelled and results dropped only once per new text. After that the
            // stored error is shown again on each frame without another search.
            if (everywhereResolveError.Length > 0)
            {
                if (everywhereAsked != text)
                {
                    everywhereCancel?.Cancel();
                    everywhere = null;
                    everywhereAsked = text;
                }
                everywhereError = everywhereResolveError;
                return;
            }
            request = everywhereResolved;
        }
        // Lets an unchanged, non-empty query re-run once a second, so a change in the index
        // revision is picked up.
        var mustRetry = text.Length > 0 && !everywhereRunning &&
                        (DateTime.UtcNow - everywhereAskedUtc).TotalSeconds >= 1;
        // The requests are compared by value, since the type supports `with`, so an identical
        // re-resolved request does not count as a change.
        if (text == everywhereAsked && everywhereOrder == request && !mustRetry) return;

        // Captured before the fields are overwritten. The background task uses it to decide
        // whether it may skip the search.
        var changed = text != everywhereAsked || everywhereOrder != request;
        everywhereOrder = request;
        everywhereAsked = text;
        everywhereAskedUtc = DateTime.UtcNow;
        // Any earlier run is cancelled before the search starts again or is cleared.
        everywhereCancel?.Cancel();

        // Empty text clears both lists and the quick list's source, so the section starts fresh
        // when typing resumes.
        if (text.Length == 0)
        {
            everywhere = null;
            everywhereItems.Replace([]);
            quickIndexedItems.Replace([]);
            quickIndexedSource = null;
            return;
        }

        // The token source is kept both in the field and in a local. The finally block compares
        // the two by identity, so a superseded run cannot clear the state of a newer one.
        var cancel = everywhereCancel = new CancellationTokenSource();
        var token = cancel.Token;
        everywhereRunning = true;
        Run(async () =>
        {
            NameResults? results;
            try
            {
                results = await Task.Run(() =>
                {
                    // When neither the query nor the index revision has changed since the last
                    // shown result, this returns null and the current results stay on screen.
                    var revision = EverywhereSearch.Revision(session.Names, token);
                    if (!changed && everywherePreparedQuery == text &&
                        everywherePreparedOrder == request && everywhereError.Length == 0 &&
                        revision == everywhereRevision) return null;
                    // A null request means relevance order, which searches the raw text with the
                    // client id. Otherwise the resolved request carries the sort and direction.
                    var answer = request == null
                        ? EverywhereSearch.Find(session.Names, text, token, everywhereClientId)
                        : EverywhereSearch.Find(session.Names, request, token);
                    // The revision is recorded only for runs that are not cancelled, so a
                    // cancelled run never marks an index state as already seen.
                    if (!token.IsCancellationRequested) everywhereRevision = revision;
                    return answer;
                }, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is silent because a newer run owns the shared state.
                return;
            }
            catch (Exception broken) when (broken is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Errors from a run that was cancelled meanwhile are dropped, so they cannot
                // overwrite the state of the current query.
                if (!token.IsCancellationRequested) everywhereError = broken.Message;
                return;
            }
            finally
            {
                // Only the run that still owns everywhereCancel clears the running flag. Every run
                // disposes its own token source.
                if (ReferenceEquals(everywhereCancel, cancel))
                {
                    everywhereRunning = false;
                    everywhereCancel = null;
                }
                cancel.Dispose();
            }
            // Results are published only when they are still for the text and order currently
            // asked, and the UI has not been disposed.
            if (results != null && !disposed && !token.IsCancellationRequested && text == everywhereAsked && everywhereOrder == request)
            {
                everywhere = results;
                everywherePreparedQuery = text;
                everywherePreparedOrder = request;
                everywhereError = "";
            }
        });
    }

    /// <summary>
    /// A hit under the session root is located in the current tree. Any other hit opens in the
    /// files view, built from the hit's own fields.
    /// </summary>
    private void OpenHit(NameHit hit)
    {
        if (Paths.Under(hit.Path, session.Status.Root))
        {
            LocatePath(hit.Path);
            return;
        }

        ShowFileInFiles(new BrowseEntry(hit.Path, hit.Name, hit.IsDirectory, hit.Bytes, hit.ModifiedUtc));
    }

    /// <summary>
    /// A time within the last day shows as local HH:mm, and an older one as a local yyyy-MM-dd
    /// date.
    /// </summary>
    private static string Scanned(DateTime utc) => DateTime.UtcNow - utc < TimeSpan.FromDays(1) ? utc.ToLocalTime().ToString("HH:mm") : utc.ToLocalTime().ToString("yyyy-MM-dd");

    /// <summary>
    /// Shows one state in this order: error (drawing continues when older results exist),
    /// searching, indexing with no hits, no hits, and finally a summary with up to six hits.
    /// </summary>
    private void DrawEverywhereSection(Func<string, string, string, string, Vector4, bool> row)
    {
        SearchEverywhere(search);
        if (everywhereError.Length > 0 && !everywhereRunning)
        {
            TextColored(Palette.Warn, "everywhere: " + everywhereError);
            if (everywhere == null) return;
        }
        var results = everywhere;
        if (results == null)
        {
            TextColored(Palette.Muted, "everywhere: searching…");
            return;
        }
        if (results.Indexing && results.Hits.Length == 0)
        {
            TextColored(Palette.Muted, "everywhere: indexing… " + results.State);
            return;
        }
        if (results.Hits.Length == 0)
        {
            // With no roots to search, the service state is shown in place of "no matches".
            TextColored(Palette.Muted, "everywhere: " + (results.Roots == 0 ? results.State.ToLowerInvariant() : "no matches"));
            return;
        }

        // If any hit is live, the results are treated as covering whole drives. Otherwise they
        // come from scanned folders.
        var authoritative = results.Hits.Any(h => h.Live);
        TextColored(Palette.Muted,
            $"everywhere {results.Total:N0}{(results.TotalCapped ? "+" : "")} · {(authoritative ? "whole drives, live" : "scanned folders")}");
        Tip(authoritative
            ? "From the BrariVo index service: " + results.State + "."
            : "Every folder BrariVo has scanned (" + results.State + "). Results are as of each folder's last scan. The background service (menu) covers whole drives, always current.");

        // The quick list is rebuilt only when a different results object arrives, compared by
        // reference, so it is not replaced on every frame.
        if (!ReferenceEquals(quickIndexedSource, results))
        {
            quickIndexedSource = results;
            quickIndexedItems.Replace(results.Hits.Take(6).ToArray());
        }
        DrawQuickFileItems("find.indexed", quickIndexedItems);
    }

    /// <summary>
    /// The sort popup maps its labels to everywhereSort values, with -1 standing for relevance.
    /// Choosing the active sort again flips the direction. A new sort starts descending only for
    /// Modified, so picking Name while Name is ascending turns it descending.
    /// </summary>
    private void DrawEverywhereTable()
    {
        SearchEverywhere(search);
        if (Field("##find-order", "Sort", float.PositiveInfinity)) ImGui.OpenPopup("find-order");
        if (ImGui.BeginPopup("find-order"))
        {
            string[] labels = ["Relevance", "Name", "Modified", "Folder"];
            int[] sorts = [-1, 0, 2, 3];
            for (var i = 0; i < labels.Length; i++)
                if (ImGui.MenuItem(labels[i], "", i == 0 ? !everywhereExplicitSort : everywhereExplicitSort && everywhereSort == sorts[i]))
                {
                    if (i == 0) { everywhereExplicitSort = false; everywhereSort = 0; }
                    else { var same = everywhereExplicitSort && everywhereSort == sorts[i]; everywhereExplicitSort = true; everywhereSort = sorts[i]; everywhereDescending = same ? !everywhereDescending : i == 2; }
                }
            EndPopup();
        }
        var results = everywhere;
        // An error takes precedence over the service state, and the service state over the
        // searching placeholder.
        var status = everywhereError.Length > 0 ? everywhereError : results?.State ?? "Searching...";
        // Marks a run in flight whose query or order differs from the results now shown.
        if (everywhereRunning && (everywherePreparedQuery != everywhereAsked || everywherePreparedOrder != everywhereOrder))
            status = "Searching... " + status;
        Clipped(status, Math.Max(1, ImGui.GetContentRegionAvail().X));
        everywhereItems.Replace(results?.Hits ?? []);
        // Sort values map to table columns: Modified to 1, Folder to 3 and Name to 0, with -1
        // meaning no sorted column. The header callback maps columns back the same way, so any
        // other column becomes Name.
        var sortColumn = everywhereExplicitSort ? everywhereSort switch { 2 => 1, 3 => 3, _ => 0 } : -1;
        DrawResultItems(EverywhereInspectionOwner, everywhereItems, QuickFindViewStep, SetQuickFindViewStep, EverywhereInspectionOwner,
            OpenHit, sortColumn, everywhereDescending, (chosen, reverse) =>
            {
                everywhereExplicitSort = true;
                everywhereSort = chosen switch { 1 => 2, 3 => 3, _ => 0 };
                everywhereDescending = reverse;
            });
    }

    /// <summary>
    /// The step is normalized for list mode and then persisted with the layout.
    /// </summary>
    private void SetQuickFindViewStep(int step)
    {
        QuickFindViewStep = FileViewGeometry.Normalize(step, FilesViewMode.List);
        SaveLayout();
    }

    internal void OpenResults() => OpenSource("results", findAnchor.X);

    internal NameResults? Everywhere => everywhere;

    /// <summary>
    /// Stores a row factory, not rows, so rows are built only when a copy or export asks for them.
    /// </summary>
    private void OfferTable(PanelState p, string[] headers, Func<IEnumerable<object[]>> rows) =>
        panelTables[p.Id] = new ExportTable(headers, rows);

    /// <summary>
    /// Stores the table for the panel now being offered. It does nothing when called outside
    /// BeginPanelOffer and EndPanelOffer.
    /// </summary>
    private void OfferTable(string[] headers, Func<IEnumerable<object[]>> rows)
    { if (offeringPanel != null) panelTables[offeringPanel] = new ExportTable(headers, rows); }

    /// <summary>
    /// Clearing the old table and note means a panel that stops offering them keeps no stale entry.
    /// The draw-time map is emptied completely once it holds more than 384 entries.
    /// </summary>
    private void BeginPanelOffer(PanelState p)
    {
        BeginPreparedItemFrame();
        panelTables.Remove(p.Id);
        panelNotes.Remove(p.Id);
        offeringPanel = p.Id;
        if (panelDrawnUtc.Count > 384) panelDrawnUtc.Clear();
    }

    /// <summary>
    /// Stamps the draw time and records the offer after the panel has drawn.
    /// </summary>
    private void EndPanelOffer(PanelState p)
    {
        offeringPanel = null;
        panelDrawnUtc[p.Id] = DateTime.UtcNow;
        RememberMcpPanelOffer(p);
    }

    /// <summary>
    /// The first note per pass wins. The detail is appended after a space only when it is not
    /// empty.
    /// </summary>
    private void OfferNote(string text, string detail)
    { if (offeringPanel != null && !panelNotes.ContainsKey(offeringPanel)) panelNotes[offeringPanel] = detail.Length > 0 ? text + " " + detail : text; }

    /// <summary>
    /// Uses invariant formats so exported text does not depend on the locale. UTC times become
    /// local time, and non-finite numbers become empty. Doubles and floats are matched before
    /// IFormattable, so 1.23456 becomes "1.235" rather than its full precision.
    /// </summary>
    public static string Cell(object? value) => value switch
    {
        null => "",
        string s => s,
        DateTime t => (t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        double d => double.IsFinite(d) ? d.ToString("0.###", CultureInfo.InvariantCulture) : "",
        float f => float.IsFinite(f) ? f.ToString("0.###", CultureInfo.InvariantCulture) : "",
        bool b => b ? "yes" : "no",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static string Guarded(object? value)
    { // A spreadsheet runs a cell that begins with one of these as a formula.
        var text = Cell(value);
        // Only string values get the quote. A number such as -5 stays numeric, while "=SUM(A1)"
        // becomes "'=SUM(A1)".
        return value is string && text.Length > 0 && "=+-@".Contains(text[0]) ? "'" + text : text;
    }

    /// <summary>
    /// Tab-separated text with CRLF line ends. Header cells are not guarded, while every data cell
    /// is.
    /// </summary>
    public static string TableText(string[] headers, IEnumerable<object[]> rows)
    {
        var text = new StringBuilder(string.Join('\t', headers.Select(TsvField))).Append("\r\n");
        foreach (var row in rows) text.Append(string.Join('\t', row.Select(v => TsvField(Guarded(v))))).Append("\r\n");
        return text.ToString();
    }

    /// <summary>
    /// Same shape as TableText, but separated by commas and escaped through CsvField.
    /// </summary>
    public static string TableCsv(string[] headers, IEnumerable<object[]> rows)
    {
        var text = new StringBuilder(string.Join(',', headers.Select(CsvField))).Append("\r\n");
        foreach (var row in rows) text.Append(string.Join(',', row.Select(v => CsvField(Guarded(v))))).Append("\r\n");
        return text.ToString();
    }

    /// <summary>
    /// Both items are disabled when the panel has offered no table. Rows are enumerated once into
    /// an array, so the reported count matches the copied text.
    /// </summary>
    private void DrawExportItems(PanelState panel)
    {
        var has = panelTables.TryGetValue(panel.Id, out var table);
        if (ImGui.MenuItem("Copy table", "", false, has) && table != null)
        {
            var rows = table.Rows().ToArray();
            Copy(TableText(table.Headers, rows));
            session.ReportMessage($"Copied {rows.Length:N0} row{(rows.Length == 1 ? "" : "s")}; paste into a spreadsheet or anywhere else.");
        }
        Record("panel.copy-table." + panel.Id);
        Tip("The rows this panel shows, in its order and through its filter, with a header row. A spreadsheet puts them in cells.");
        if (ImGui.MenuItem("Export CSV…", "", false, has) && table != null) ExportCsv(panel, table);
        Record("panel.export." + panel.Id);
        Tip("The same rows as a CSV file, which Excel, LibreOffice and Google Sheets open.");
    }

    /// <summary>
    /// The file name uses local time to the minute. The dialog opens through Shell with the owner
    /// window handle.
    /// </summary>
    private void ExportCsv(PanelState panel, ExportTable table)
    {
        var name = $"BrariVo {Title(panel.Kind)} {DateTime.Now:yyyy-MM-dd HHmm}.csv";
        Shell(owner =>
        {
            using var dialog = new System.Windows.Forms.SaveFileDialog
            {
                FileName = name,
                Filter = "CSV file (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = "csv",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Title = "Export " + Title(panel.Kind) + " as CSV",
            };
            // A pending test path skips the dialog.
            if (testExportPath == null && dialog.ShowDialog(System.Windows.Forms.Control.FromHandle(owner)) != System.Windows.Forms.DialogResult.OK) return;
            var path = testExportPath ?? dialog.FileName;
            // The test path is consumed by one export only.
            testExportPath = null;
            var rows = table.Rows().ToArray();
            // Writes a UTF-8 byte order mark so spreadsheet programs read the file as UTF-8.
            File.WriteAllText(path, TableCsv(table.Headers, rows), new UTF8Encoding(true));
            session.ReportMessage($"Saved {rows.Length:N0} row{(rows.Length == 1 ? "" : "s")} to {Path.GetFileName(path)}.");
        });
    }

    /// <summary>
    /// Sets the path that the next CSV export writes to without showing the dialog.
    /// </summary>
    internal void TestExportTo(string path) => testExportPath = path;

    /// <summary>
    /// Returns null when the panel has no offered table.
    /// </summary>
    internal string? PanelTableText(string panelId) =>
        panelTables.TryGetValue(panelId, out var table) ? TableText(table.Headers, table.Rows()) : null;

    // Verification: make an offer without the render pass that builds one.
    internal void TestOfferTable(string panelId, string[] headers, object[][] rows)
    {
        // Does what a render pass would, from a fixed row array: stores the table, stamps the time
        // and records the offer when the panel exists.
        panelTables[panelId] = new ExportTable(headers, () => rows);
        panelDrawnUtc[panelId] = DateTime.UtcNow;
        var panel = Settings.Workspaces.SelectMany(t => t.Panels).FirstOrDefault(p => p.Id == panelId);
        if (panel != null) RememberMcpPanelOffer(panel);
    }

    private void SaveFavourites()
    {
        // Mirrors the root folders into FavouriteFolders before persisting, so that setting stays
        // in step with the tree.
        Settings.FavouriteFolders = Settings.Favourites.RootFolders;
        SaveLayout();
    }

    private void ToggleFavourite(string path, bool directory)
    {
        // Looks only at root-level shortcuts, matching paths case-insensitively. A path saved only
        // inside a group is therefore added to root again.
        var existing = Settings.Favourites.Children("root").FirstOrDefault(e => e.Shortcut && e.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (existing != null) Settings.Favourites.Remove(existing.Id);
        else if (Settings.Favourites.Add("root", path, directory) == null) session.ReportMessage("Favourites are full.");
        SaveFavourites();
    }

    internal string CreateFavouriteGroupForExercise(string parent, string name)
    {
        // Test helpers persist after each change and return the new id, which is null when Add
        // refuses the entry.
        var id = Settings.Favourites.AddGroup(parent, name);
        SaveFavourites();
        return id;
    }

    internal string? AddFavouriteForExercise(string parent, string path, bool directory)
    {
        var id = Settings.Favourites.Add(parent, path, directory);
        SaveFavourites();
        return id;
    }

    internal string FavouriteNavigationStateForExercise(string panelId)
    {
        var panel = ActiveTab.Panel(panelId);
        if (panel == null) return "missing panel";
        var view = FilesOf(panel);
        // A one-line snapshot of the panel, focus, history and input state, used to check
        // navigation.
        return $"panel={panel.Id}; activePanel={WorkspaceLayout.LeafOf(ActiveTab.Layout, panel.Id)?.ActivePanel}; text={ImGui.GetIO().WantTextInput}; actionDialog={ActionDialogOpen}; group={panel.FavouriteGroupId}; focused={focusedPanel}; back={string.Join(',', view.Back)}; forward={string.Join(',', view.Forward)}; keyboard={ActiveFilesPanel(panel)}; popup={ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId)}; alt={ImGui.GetIO().KeyAlt}; leftDown={ImGui.IsKeyDown(ImGuiKey.LeftArrow)}";
    }

    internal void NavigateFavouriteForExercise(string panelId, string groupId)
    {
        // Does nothing unless the panel exists and is a Files panel.
        if (ActiveTab.Panel(panelId) is { Kind: PanelKind.Files } panel) BrowseTo(panel, FavouriteLocations.Key(groupId));
    }

    /// <summary>
    /// Only stores the edit state and raises a flag, and DrawFavouriteEditor opens the popup on its
    /// next call. An empty id means a new group, optionally with a path or place to add into it.
    /// </summary>
    private void AskFavouriteName(string parent, FavouriteEntry? entry = null, string addPath = "", bool directory = false, SystemPlaceKind? addPlace = null)
    {
        favouriteEditParent = parent;
        favouriteEditId = entry?.Id ?? "";
        favouriteEditName = entry?.Name ?? "";
        favouriteAddPath = addPath;
        favouriteAddDirectory = directory;
        favouriteAddPlace = addPlace;
        favouriteEditorRequested = true;
    }

    private void DrawFavouriteEditor()
    {
        DrawSavedSearchEditor();
        if (favouriteEditorRequested)
        {
            // The flag is consumed here, so the popup opens only once per request and takes focus
            // on its first frame.
            favouriteEditorRequested = false;
            favouriteEditorFocus = true;
            ImGui.OpenPopup("Name favourite");
        }
        // The width is fixed to a bound derived from the viewport, while the height follows the
        // content.
        var size = PopupGeometry.BoundedSize(viewport, scale, 320f);
        ImGui.SetNextWindowSize(new Vector2(size.X, 0), ImGuiCond.Always);
        ImGui.SetNextWindowSizeConstraints(Vector2.One, size);
        if (!ImGui.BeginPopup("Name favourite", ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.HorizontalScrollbar)) return;
        TextDisabled(favouriteEditId.Length == 0 ? "New favourite group" : Settings.Favourites.Find(favouriteEditId)?.SavedSearch == true ? "Rename saved search" : "Rename shortcut or group");
        ImGui.SetNextItemWidth(Math.Max(1, ImGui.GetContentRegionAvail().X - ImGui.CalcTextSize("Name").X - ImGui.GetStyle().ItemInnerSpacing.X));
        if (favouriteEditorFocus) { ImGui.SetKeyboardFocusHere(); favouriteEditorFocus = false; }
        var submit = InputText("Name", ref favouriteEditName, 129u, ImGuiInputTextFlags.EnterReturnsTrue);
        Record("files.fav.name");
        Record("files.fav.name.input");
        if (Button("Save") || submit)
        {
            // One transaction, or a mistouched Enter strands shortcuts that cannot be named.
            var entriesNeeded = favouriteAddPath.Length > 0 || favouriteAddPlace.HasValue ? 2 : 1;
            // The capacity check runs before the group is created, so a group is never made
            // without room for its shortcut. For example, 2,047 entries plus a path needs 2,
            // making 2,049, which is over 2,048 and refused. Renames skip this check.
            if (favouriteEditId.Length == 0 && Settings.Favourites.Entries.Length + entriesNeeded > 2048)
            {
                session.ReportMessage("Favourites is full. Remove an entry before adding this group.");
                EndPopup();
                return;
            }
            if (favouriteEditId.Length > 0)
            {
                // A refused rename leaves the popup open so the name can be corrected.
                if (!Settings.Favourites.Rename(favouriteEditId, favouriteEditName))
                {
                    session.ReportMessage("Choose a name of up to 128 characters.");
                    EndPopup();
                    return;
                }
            }
            else
            {
                var created = Settings.Favourites.AddGroup(favouriteEditParent, favouriteEditName);
                if (created != null)
                {
                    // The pending shortcut or place goes into the newly created group.
                    if (favouriteAddPath.Length > 0) Settings.Favourites.Add(created, favouriteAddPath, favouriteAddDirectory);
                    if (favouriteAddPlace is { } place) Settings.Favourites.AddPlace(created, place);
                }
                else
                {
                    session.ReportMessage("Choose a name. Favourites allow 2,048 entries and 16 levels.");
                    EndPopup();
                    return;
                }
            }
            SaveFavourites();
            // The popup closes only after the change has been saved.
            ImGui.CloseCurrentPopup();
        }
        Record("files.fav.name.save");
        EndPopup();
    }

    private void AddFavouriteShortcut(string parent, string path, bool directory)
    {
        // A null from Add means the group was not found or Favourites is full. In that case
        // nothing is saved.
        if (Settings.Favourites.Add(parent, path, directory) == null)
        {
            session.ReportMessage("The group is unavailable or Favourites is full.");
            return;
        }
        SaveFavourites();
    }

    private void DrawAddFavouriteMenu(string path, bool directory)
    {
        // Record runs whether or not the menu opened, so each item is recorded on every frame.
        var open = ImGui.BeginMenu("Add to favourites");
        Record("context.favourite.open");
        if (!open) return;
        if (ImGui.MenuItem("Favourites")) AddFavouriteShortcut("root", path, directory);
        Record("context.favourite");
        DrawFavouriteDestinationMenu("root", path, directory);
        Separator();
        if (ImGui.MenuItem("New group…")) AskFavouriteName("root", addPath: path, directory: directory);
        EndMenu();
    }

    private void DrawFavouriteDestinationMenu(string parent, string path, bool directory)
    {
        // Recurses into one submenu per group. The ## suffix gives groups with the same name
        // distinct ImGui IDs.
        foreach (var group in Settings.Favourites.Children(parent).Where(e => e.Group))
        {
            var nested = ImGui.BeginMenu(group.Name + "##" + group.Id);
            Record("context.favourite.group." + group.Id);
            if (!nested) continue;
            if (ImGui.MenuItem("Add here")) AddFavouriteShortcut(group.Id, path, directory);
            Record("context.favourite.here." + group.Id);
            DrawFavouriteDestinationMenu(group.Id, path, directory);
            EndMenu();
        }
    }

    private void DrawFavouritePlaces(PanelState panel)
    {
        // The toggle appears only when the panel shows a real folder, not a favourites group.
        if (panel.FavouriteGroupId.Length == 0 && panel.Folder.Length > 0)
        {
            if (ImGui.MenuItem(Settings.Favourites.Children("root").Any(e => e.Shortcut && e.Path.Equals(panel.Folder, StringComparison.OrdinalIgnoreCase)) ? "Remove from favourites" : "Add to favourites"))
                ToggleFavourite(panel.Folder, true);
            Record("files.favourite." + panel.Id);
        }
        if (ImGui.MenuItem("Favourites")) BrowseTo(panel, FavouriteLocations.Key("root"));
        Record("files.fav.open." + panel.Id);
        if (ImGui.MenuItem("New favourite group…")) AskFavouriteName("root");
    }
}
