/*
 * Draws the query side of a panel: the search text field, the filter, sort and view controls, the
 * status line with Stop or Retry, the paging buttons and the result list. Every control edit
 * builds a new SearchDefinition with `with` and passes it to ApplyQueryDefinition. That method
 * resets paging, copies the definition into the panel's files location or its saved location and
 * sort fields, and saves the layout. DrawQueryResults requests a search on each call, then draws
 * the status and pages of 300 hits. The query field starts a background folder classification, and
 * that result may rewrite the text on a later frame; an edit revision counter ties each result to
 * the text it was made for.
 */
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using ImGuiNET;
using Microsoft.Win32;
using Bitmap = System.Drawing.Bitmap;
using Icon = System.Drawing.Icon;
using Image = System.Drawing.Image;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private void DrawQueryResults(PanelState panel, SearchView view, bool files)
    {
        // RequestSearch runs on every draw before view.Result is read, so the status and list
        // below show whatever state that call leaves on the view.
        RequestSearch(panel, view);
        var result = view.Result;
        DrawQueryStatus(panel, view);
        // Paging is blocked while a search shows as running, while the prepared results belong to
        // a request other than the one asked (PreparedFor != Asked), and after a failure or
        // cancel, so Offset never moves against stale results.
        var busy = view.Execution.ShowsRunning(DateTime.UtcNow) || view.PreparedFor != view.Asked || view.Execution.Phase is SearchViewPhase.Failed or SearchViewPhase.Cancelled;
        ImGui.BeginDisabled(view.Offset == 0 || busy);
        if (SmallButton("<##search-previous"))
        {
            // Pages are 300 hits wide; Math.Max keeps the offset from going below zero, e.g. 600
            // becomes 300 and 300 becomes 0.
            view.Offset = Math.Max(0, view.Offset - 300);
            // Only a files panel showing a query keeps the offset in its location; the layout is
            // saved in either case.
            PersistQueryOffset(panel, view);
        }
        Record($"search.previous.{panel.Id}");
        ImGui.EndDisabled();
        ImGui.SameLine();
        // A null result counts as having no more pages, because only an explicit HasMore of true
        // enables the button.
        ImGui.BeginDisabled(result?.HasMore != true || busy);
        if (SmallButton(">##search-next"))
        {
            view.Offset += 300;
            PersistQueryOffset(panel, view);
        }
        Record($"search.next.{panel.Id}");
        ImGui.EndDisabled();
        ImGui.SameLine();

        // The label is a dash with no result and "0" with no hits; otherwise it is a one-based
        // range, e.g. Offset 300 with 120 hits shows "301–420".
        var page = result == null ? "—"
            : result.Hits.Length == 0 ? "0"
            : $"{result.Offset + 1:N0}–{result.Offset + result.Hits.Length:N0}";
        ImGui.AlignTextToFramePadding();
        // Math.Max(1, …) keeps the clip width positive when the region is collapsed to zero or
        // less.
        Clipped($"{page}  {view.Items.Selected.Count:N0} selected", Math.Max(1, ImGui.GetContentRegionAvail().X));
        // The placeholder applies only to the plain search panel. Selection and focus handling
        // still run first, and the early return skips the table export and the item list.
        if (!files && QueryShowsEmptyState(view))
        {
            ReconcileResultSelection(view.Items, panel.Id, preview: false);
            TakeResultFocus(view.Items, panel.Id);
            DrawEmptySearch();
            return;
        }

        // In files mode the query rows are handed to the panel's item list before the list is
        // drawn.
        if (files) BridgeQueryRows(panel, view.Items, result);
        if (result != null)
        {
            // The cells are passed as a lambda, so QueryCells runs only when OfferTable enumerates
            // the hits.
            OfferTable(panel, QueryHeaders, () => result.Hits.Select(QueryCells));
        }

        // Maps a position in searchSorts to a list column: sort 0 to column 0, sort 1 to column 1,
        // sort 2 to column 3. A sort missing from searchSorts falls back to column 1 as the shown
        // sort column.
        var columns = new[] { 0, 1, 3 };
        var sortIndex = Array.IndexOf(searchSorts, view.Definition.Sort);
        DrawResultItems(
            (files ? "files.query." : "search.") + panel.Id, view.Items, ItemViewStep(panel),
            step => SetItemViewStep(panel, step),
            panel.Id, hit => OpenFileItem(ResultEntry(hit), panel.Id), sortIndex >= 0 ? columns[sortIndex] : 1, view.Definition.Descending,
            (column, reverse) =>
            {
                // This is the reverse map: a click on column 3 gives index 2 and picks
                // searchSorts[2]. Columns with no sort, such as 2, are ignored.
                var found = Array.IndexOf(columns, column);
                if (found < 0) return;
                ApplyQueryDefinition(panel, view, view.Definition with { Sort = searchSorts[found], Descending = reverse });
            });
    }

    /// <summary>
    /// True only when all four conditions hold. A cleared query whose items still hold old hits
    /// therefore keeps showing the list, not the placeholder.
    /// </summary>
    internal static bool QueryShowsEmptyState(SearchView view)
        => view.Execution.Phase == SearchViewPhase.Idle
            && !view.Definition.IsActive
            && view.Result == null
            && view.Items.Hits.Length == 0;

    private void DrawEmptySearch()
    {
        OfferNote("Type a name, or paste a folder", "*.fbx · ext:jpg · dm:today");
        var origin = ImGui.GetCursorScreenPos();
        var available = ImGui.GetContentRegionAvail();
        // Centres horizontally within the region starting at the cursor origin. The clamp to zero
        // makes text wider than the region start at the left edge instead of left of it.
        Vector2 Centered(float width, float top)
            => new(origin.X + Math.Max(0, (available.X - width) / 2), top);

        var style = ImGui.GetStyle();
        var lineHeight = ImGui.GetTextLineHeight();
        var frame = ImGui.GetFrameHeight();
        var tipsWidth = ButtonWidth("? Tips");
        var firstText = Fit("Type a name, or paste a folder", available.X);
        var secondText = Fit("*.fbx · ext:jpg · dm:today", available.X);
        var secondWidth = ImGui.CalcTextSize(secondText).X;
        var secondLineWidth = secondWidth + style.ItemSpacing.X + tipsWidth;
        // If the second hint and the Tips button fit side by side they share a row; otherwise the
        // button moves to a third row.
        var oneLine = secondLineWidth <= available.X;
        // Height is the first line plus spacing plus a frame-height row for the button. The
        // wrapped layout adds one more text line and spacing for the separate hint row.
        var groupHeight = lineHeight + style.ItemSpacing.Y
            + frame
            + (oneLine ? 0 : lineHeight + style.ItemSpacing.Y);
        // Vertical centring is clamped to zero, so a region shorter than the group starts at its
        // top.
        var groupTop = origin.Y + Math.Max(0, (available.Y - groupHeight) / 2);

        ImGui.SetCursorScreenPos(Centered(ImGui.CalcTextSize(firstText).X, groupTop));
        TextColored(Palette.Primary, firstText);
        // Moves down past the first line so the next row is placed below it.
        groupTop += lineHeight + style.ItemSpacing.Y;

        ImGui.SetCursorScreenPos(Centered(oneLine ? secondLineWidth : secondWidth, groupTop));
        // On a shared row the text is aligned to frame padding so it sits level with the button
        // beside it.
        if (oneLine) ImGui.AlignTextToFramePadding();
        TextColored(Palette.Muted, secondText);
        if (oneLine)
            ImGui.SameLine();
        else
            ImGui.SetCursorScreenPos(Centered(tipsWidth, groupTop + lineHeight + style.ItemSpacing.Y));
        if (SmallButton("? Tips"))
            ImGui.OpenPopup(QueryHelpPopup);
        Record("search.empty.tips");
    }

    private static string AnsweredText(SearchView view)
    {
        // The result is empty when no answer time is recorded (NaN) or while a search still shows
        // as running.
        if (double.IsNaN(view.AnsweredMs) || view.Execution.ShowsRunning(DateTime.UtcNow)) return "";
        var timings = view.Result?.Timings;
        // Starts with a newline because it is appended to the status tooltip, e.g. "Answered in 42
        // ms (index 30 ms)." where index is PrepareMs plus AccessMs.
        return $"\nAnswered in {view.AnsweredMs:0} ms" + (timings != null ? $" (index {timings.PrepareMs + timings.AccessMs:0} ms)." : ".");
    }

    internal static string QueryStatusText(SearchView view, DateTime now)
    {
        var results = view.Result;
        // The display phase can differ from the real phase; whether hits exist is passed in to
        // decide that.
        var phase = view.Execution.DisplayPhase(now, results is { Hits.Length: > 0 });
        // The prefix appears only when old results are on screen, they were prepared for a
        // different request, and the shown phase matches the real phase.
        var previous = results != null && view.PreparedFor != view.Asked && phase == view.Execution.Phase
            ? "Showing previous results · " : "";
        var diagnosticSeconds = 0.0;
        // Elapsed seconds since the start, floored at zero and shown with one decimal, e.g. 2.36 s
        // shows as "2.4 s".
        var elapsed = Math.Max(diagnosticSeconds, (now - view.Execution.StartedUtc).TotalSeconds).ToString("0.0") + " s";
        // In the failed case the countdown is rounded up, e.g. 2.1 s left shows "in 3 s". The
        // default branch checks, in order: no results, indexing with zero hits, filters
        // unavailable, sort unavailable, then empty.
        var text = phase switch
        {
            SearchViewPhase.Idle => view.Definition.IsActive ? "Searching…" : "",
            SearchViewPhase.Searching => "Searching… " + elapsed,
            SearchViewPhase.Refreshing => "Updating results… " + elapsed,
            SearchViewPhase.Cancelled => "Search stopped. Choose Retry to search again.",
            SearchViewPhase.Failed => view.Error + (view.Execution.RetryAtUtc is { } retryAt
                ? $" · Retry {view.Execution.AutomaticRetries}/3 in {Math.Max(0.0, Math.Ceiling((retryAt - now).TotalSeconds))} s"
                : " · Choose Retry or change the search."),
            _ => results == null ? "Results unavailable." :
                results.Indexing && results.Hits.Length == 0 ? "Indexing… results appear by themselves when the drive is read. " + results.State :
                !results.FiltersAvailable ? "Filters unavailable. " + results.State :
                !results.SortAvailable ? "Showing Name order; " +
                    (view.Definition.Sort == SearchSort.Modified ? "modified dates are " + results.DateMetadataState + ". " : "the requested ordering is unavailable. ") + results.State :
                    phase == SearchViewPhase.Empty ? "No matches. " + results.State : results.State
        };
        // A notice is shown only until NoticeUntilUtc and sits between the previous-results prefix
        // and the phase text.
        return previous + (view.Notice.Length > 0 && now < view.NoticeUntilUtc ? view.Notice + " · " : "") + text;
    }

    private void DrawQueryStatus(PanelState panel, SearchView view)
    {
        // One button serves as Retry after a failure or cancel and as Stop otherwise. It is
        // disabled when the search has neither failed nor shows as running.
        var failed = view.Execution.Phase is SearchViewPhase.Failed or SearchViewPhase.Cancelled;
        // The cursor Y is saved before the buttons so the status text, placed after SameLine,
        // starts on the same row.
        var height = ImGui.GetCursorPosY();
        // Vertical frame padding is zeroed so the buttons fit a single text line height; the
        // matching pop follows both buttons.
        ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(ImGui.GetStyle().FramePadding.X, 0));
        ImGui.BeginDisabled(!failed && !view.Execution.ShowsRunning(DateTime.UtcNow));
        if (Button((failed ? "Retry" : "Stop") + "##query-action", new Vector2(S(52), ImGui.GetTextLineHeight())))
        {
            if (failed) RetrySearch(panel.Id);
            else CancelSearch(panel.Id);
        }
        Record((failed ? "search.retry." : "search.stop.") + panel.Id);
        ImGui.EndDisabled();
        ImGui.SameLine();
        if (Button("…##query-status-more", new Vector2(S(22), ImGui.GetTextLineHeight())))
            ImGui.OpenPopup("query-status-more");
        Record("search.status.more." + panel.Id);
        ImGui.PopStyleVar();
        if (ImGui.BeginPopup("query-status-more"))
        {
            if (ImGui.MenuItem("Background service…")) ShowService();
            Record("search.service." + panel.Id);
            EndPopup();
        }
        var status = QueryStatusText(view, DateTime.UtcNow);
        // With no status text only the buttons are drawn.
        if (status.Length == 0) return;
        ImGui.SameLine();
        ImGui.SetCursorPosY(height);
        Clipped(status, Math.Max(1, ImGui.GetContentRegionAvail().X));
        // The tooltip carries the full status plus timing, because the visible text may be
        // clipped.
        Tip(status + AnsweredText(view));
        Record("search.status." + panel.Id);
    }

    private void PersistQueryOffset(PanelState panel, SearchView view)
    {
        if (panel.Kind == PanelKind.Files && panel.FilesLocation.IsQuery)
            panel.FilesLocation = panel.FilesLocation.WithOffset(view.Offset);
        SaveLayout();
    }

    private void ApplyQueryDefinition(PanelState panel, SearchView view, SearchDefinition definition)
    {
        view.Definition = definition;
        view.Offset = 0;
        view.ControlError = "";
        // A files panel showing a query stores the whole definition in its location. Other panels
        // update the saved location if one exists and copy the sort into the panel's fields; a
        // sort missing from searchSorts gives SortColumn -1.
        if (panel.Kind == PanelKind.Files && panel.FilesLocation.IsQuery)
            panel.FilesLocation = panel.FilesLocation.Edit(definition);
        else
        {
            if (view.SavedLocation != null)
                view.SavedLocation = view.SavedLocation.Edit(definition);
            panel.SortColumn = Array.IndexOf(searchSorts, definition.Sort);
            panel.SortDescending = definition.Descending;
        }
        SaveLayout();
    }

    /// <summary>
    /// Any mode not listed, including Any, reads "Any time".
    /// </summary>
    private static string QueryDateLabel(SearchDateMode mode) => mode switch
    {
        SearchDateMode.Past24Hours => "Past 24 hours",
        SearchDateMode.Past7Days => "Past 7 days",
        SearchDateMode.Past30Days => "Past 30 days",
        SearchDateMode.Custom => "Custom dates",
        _ => "Any time"
    };

    private static string QuerySummary(SearchDefinition definition)
    {
        // For example, folder C:\Work, not recursive, kind Both and Past7Days give "C:\Work ·
        // direct children · Both · Past 7 days". Missing custom bounds read "Any start" or "Any
        // end".
        var scope = definition.Folder == null ? "All covered drives" : definition.Folder + (definition.Recursive ? " + subfolders" : " · direct children");
        var modified = definition.Dates == SearchDateMode.Custom
            ? (definition.FromDate?.ToString("yyyy-MM-dd") ?? "Any start") + " to " + (definition.ThroughDate?.ToString("yyyy-MM-dd") ?? "Any end")
            : QueryDateLabel(definition.Dates);
        return scope + " · " + definition.Kind + " · " + modified;
    }

    private void DrawQueryControls(PanelState panel, SearchView view)
    {
        // The text field is drawn here only if the panel header has not drawn it this frame, which
        // keeps it from being drawn twice.
        if (view.HeaderFieldFrame != ImGui.GetFrameCount())
        {
            // Reserves room for the "?" button: glyph width, padding on both sides and the spacing
            // before it.
            var helpWidth = ImGui.CalcTextSize("?").X
                + ImGui.GetStyle().FramePadding.X * 2 + ImGui.GetStyle().ItemSpacing.X;
            DrawQueryField(panel, view, ImGui.GetContentRegionAvail().X - helpWidth, false);
            ImGui.SameLine();
            DrawQueryHelp(panel);
        }

        var width = ImGui.GetContentRegionAvail().X;
        if (Field("##query-filters", "Filters", float.PositiveInfinity))
            ImGui.OpenPopup("query-filters");
        Record("search.filters." + panel.Id);
        ImGui.SameLine();
        if (Field("##query-sort", "Sort", float.PositiveInfinity))
            ImGui.OpenPopup("query-sort");
        Record("search.sort." + panel.Id);
        if (ImGui.BeginPopup("query-sort"))
        {
            foreach (var sort in searchSorts)
            {
                if (ImGui.MenuItem(sort.ToString(), "", view.Definition.Sort == sort))
                    ApplyQueryDefinition(panel, view, view.Definition with { Sort = sort, Descending = view.Definition.Sort == sort ? !view.Definition.Descending : sort == SearchSort.Modified });
                Record("search.sort." + sort + "." + panel.Id);
            }
            if (ImGui.MenuItem("Descending", "", view.Definition.Descending))
                ApplyQueryDefinition(panel, view, view.Definition with { Descending = !view.Definition.Descending });
            EndPopup();
        }
        // At 470 scaled pixels or more, View and the save buttons sit inline; narrower panels fold
        // them into a "…" menu that also holds the service entry.
        if (width >= S(470))
        {
            ImGui.SameLine();
            DrawQueryViewButton(panel);
            ImGui.SameLine();
            DrawQuerySaveButtons(panel, view, false);
        }
        else
        {
            ImGui.SameLine();
            if (SmallButton("…##query-more")) ImGui.OpenPopup("query-more");
            Record("search.more." + panel.Id);
            if (ImGui.BeginPopup("query-more"))
            {
                DrawItemViewSizes(panel);
                Separator();
                DrawQuerySaveButtons(panel, view, menu: true);
                if (ImGui.MenuItem("Background service…")) ShowService();
                EndPopup();
            }
        }

        // The size constraint applies to the next window opened, so it must come right before
        // BeginPopup.
        ImGui.SetNextWindowSizeConstraints(Vector2.One, PopupGeometry.BoundedSize(viewport, scale));
        if (ImGui.BeginPopup("query-filters", ImGuiWindowFlags.HorizontalScrollbar))
        {
            DrawQueryFilterPopup(panel, view);
            EndPopup();
        }
        var summary = QuerySummary(view.Definition);
        var saved = QuerySavedLocation(panel, view);
        // The saved-state label is chosen in this order: missing from favourites, changed
        // elsewhere, unsaved, saved.
        if (saved != null)
            summary = (saved.IsMissing(Settings.Favourites)
                    ? "Detached search" : saved.IsConflict(Settings.Favourites) ? "Changed in another window" : saved.IsDirty ? "Unsaved changes" : "Saved") + " · " + summary;
        Clipped(summary, Math.Max(1, width));
        Tip(summary);
        Record("search.summary." + panel.Id);
    }

    private void DrawQueryViewButton(PanelState panel)
    {
        if (Field("##query-view", "View", float.PositiveInfinity))
            ImGui.OpenPopup("query-view");
        Record("search.view." + panel.Id);
        if (ImGui.BeginPopup("query-view"))
        {
            DrawItemViewSizes(panel);
            EndPopup();
        }
    }

    private void DrawQueryFilterPopup(PanelState panel, SearchView view)
    {
        // Marks a control whose value the search text already sets, since the text takes
        // precedence.
        void Overridden(bool typed)
        {
            if (!typed) return;
            ImGui.SameLine();
            TextColored(Palette.Warn, "set in the search text");
            Tip("The search text says this (a folder first, file:, folder: or dm:), so the text wins. Edit the text to change it.");
        }
        var definition = view.Definition;
        var popupSize = PopupGeometry.BoundedSize(viewport, scale);
        var inputWidth = Math.Max(1, Math.Min(S(300), popupSize.X - S(100)));
        // The overrides are read once from the definition as it stood when the popup began
        // drawing.
        var overrides = definition.TextOverrides;
        ImGui.SetNextItemWidth(inputWidth);
        if (ImGui.BeginCombo("Location", definition.Folder == null ? "All covered drives" : "One folder"))
        {
            if (ImGui.Selectable("All covered drives", definition.Folder == null))
                ApplyQueryDefinition(panel, view, definition with { Folder = null });
            Record("search.scope.all." + panel.Id);
            if (ImGui.Selectable("One folder", definition.Folder != null))
                ApplyQueryDefinition(panel, view, definition with { Folder = definition.Folder ?? "" });
            Record("search.scope.folder." + panel.Id);
            ImGui.EndCombo();
        }
        ItemRelief(Relief.Sunken);
        Record("search.scope." + panel.Id);
        Overridden(overrides.Folder);
        // ApplyQueryDefinition may have replaced view.Definition above, so each section re-reads
        // it and builds on the latest value.
        definition = view.Definition;
        if (definition.Folder != null)
        {
            var folder = definition.Folder;
            ImGui.SetNextItemWidth(inputWidth);
            if (ImGui.InputTextWithHint("Folder##query-folder", "Absolute folder path", ref folder, 2049))
                ApplyQueryDefinition(panel, view, definition with { Folder = folder });
            ItemRelief(Relief.Sunken);
            Record("search.folder." + panel.Id);
            if (SmallButton("Choose folder…"))
            {
                // The dialog result is applied only if the UI is not disposed, and it builds on
                // view.Definition as it stands when the dialog closes, not on a captured copy.
                Shell(owner =>
                {
                    using var dialog = new FolderBrowserDialog
                    {
                        Description = "Search this folder using existing coverage",
                        UseDescriptionForTitle = true
                    };
                    if (dialog.ShowDialog(Control.FromHandle(owner)) == DialogResult.OK && !disposed)
                        ApplyQueryDefinition(panel, view, view.Definition with { Folder = dialog.SelectedPath });
                });
            }
            Record("search.choose-folder." + panel.Id);
            var recursive = view.Definition.Recursive;
            if (Checkbox("Include subfolders", ref recursive))
                ApplyQueryDefinition(panel, view, view.Definition with { Recursive = recursive });
            Record("search.recursive." + panel.Id);
        }
        definition = view.Definition;
        ImGui.SetNextItemWidth(inputWidth);
        if (ImGui.BeginCombo("Kind", definition.Kind.ToString()))
        {
            foreach (var kind in Enum.GetValues<SearchKind>())
            {
                if (ImGui.Selectable(kind.ToString(), kind == definition.Kind))
                    ApplyQueryDefinition(panel, view, view.Definition with { Kind = kind });
                Record($"search.kind.{kind}.{panel.Id}");
            }
            ImGui.EndCombo();
        }
        ItemRelief(Relief.Sunken);
        Record("search.kind." + panel.Id);
        Overridden(overrides.Kind);

        definition = view.Definition;
        ImGui.SetNextItemWidth(inputWidth);
        if (ImGui.BeginCombo("Modified", QueryDateLabel(definition.Dates)))
        {
            foreach (var mode in Enum.GetValues<SearchDateMode>())
            {
                if (ImGui.Selectable(QueryDateLabel(mode), mode == definition.Dates))
                    ApplyQueryDefinition(panel, view, definition with
                    {
                        Dates = mode,
                        FromDate = mode == SearchDateMode.Custom ? definition.FromDate ?? DateOnly.FromDateTime(DateTime.Today) : null,
                        ThroughDate = mode == SearchDateMode.Custom ? definition.ThroughDate ?? DateOnly.FromDateTime(DateTime.Today) : null
                    });
                Record($"search.modified.{mode}.{panel.Id}");
            }
            ImGui.EndCombo();
        }
        ItemRelief(Relief.Sunken);
        Record("search.modified." + panel.Id);
        Overridden(overrides.Date);
        definition = view.Definition;
        if (definition.Dates == SearchDateMode.Custom)
        {
            // The text buffers are refilled only when the definition differs from the one they
            // were filled for, so half-typed input survives between frames.
            if (view.DateInputsFor != definition)
            {
                view.FromInput = definition.FromDate?.ToString("yyyy-MM-dd") ?? "";
                view.ThroughInput = definition.ThroughDate?.ToString("yyyy-MM-dd") ?? "";
                view.DateInputsFor = definition;
            }
            ImGui.SetNextItemWidth(inputWidth);
            // The buffer limit is sized for a ten-character yyyy-MM-dd date.
            var inputsChanged = ImGui.InputTextWithHint("From", "YYYY-MM-DD or blank", ref view.FromInput, 11);
            ItemRelief(Relief.Sunken);
            Record("search.date-from." + panel.Id);
            ImGui.SetNextItemWidth(inputWidth);
            inputsChanged |= ImGui.InputTextWithHint("Through", "YYYY-MM-DD or blank", ref view.ThroughInput, 11);
            ItemRelief(Relief.Sunken);
            Record("search.date-through." + panel.Id);
            if (inputsChanged)
            {
                // Both fields must parse exactly or be blank; a blank field means an open bound.
                // Any other input, such as a single-digit month, sets the error and leaves the
                // definition unchanged.
                var fromOk = DateOnly.TryParseExact(view.FromInput, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from);
                var throughOk = DateOnly.TryParseExact(view.ThroughInput, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var through);
                if (fromOk || view.FromInput.Length == 0)
                {
                    if (throughOk || view.ThroughInput.Length == 0)
                    {
                        ApplyQueryDefinition(panel, view, definition with { FromDate = fromOk ? from : null, ThroughDate = throughOk ? through : null });
                        // Marking the buffers as belonging to the new definition keeps the user's
                        // text as typed instead of refilling it next frame.
                        view.DateInputsFor = view.Definition;
                    }
                    else view.ControlError = "Use YYYY-MM-DD for custom dates.";
                }
                else view.ControlError = "Use YYYY-MM-DD for custom dates.";
            }
            TextDisabled("Local calendar dates; the end day is included.", false);
        }
        if (view.ControlError.Length > 0)
            TextColored(Palette.Warn, view.ControlError);
        if (SmallButton("Clear filters"))
            ApplyQueryDefinition(panel, view, view.Definition with { Folder = null, Recursive = true, Kind = SearchKind.Both, Dates = SearchDateMode.Any, FromDate = null, ThroughDate = null });
        Record("search.filters-clear." + panel.Id);
        TextDisabled("Uses indexed drives and saved scans; does not start a scan.", false);
        if (SmallButton("Background service…"))
            ShowService();
    }

    internal bool QueryFieldFocusedForExercise(string panelId)
        => QueryState(panelId)?.FieldActive ?? false;

    private unsafe void DrawQueryField(PanelState panel, SearchView view, float width, bool frameless, float height = 0)
    {
        // A focus request is used once and then cleared.
        if (view.Focus) { ImGui.SetKeyboardFocusHere(); view.Focus = false; }
        var text = view.Definition.Query;
        var before = text;
        string? folderRewrite = null;
        var pending = view.FolderClassification;
        // A finished classification is always taken off the view. Its rewrite is used only if the
        // task succeeded and For accepts the current text and edit revision.
        if (pending is { IsCompleted: true })
        {
            view.FolderClassification = null;
            if (pending.IsCompletedSuccessfully) folderRewrite = pending.Result.For(before, view.FolderEditRevision);
            // A rewrite whose UTF-8 byte count would not fit in the text buffer is dropped.
            if (folderRewrite != null && Encoding.UTF8.GetByteCount(folderRewrite) >= QueryBufferSize)
                folderRewrite = null;
        }
        ImGui.SetNextItemWidth(Math.Max(1, width));
        if (frameless)
        {
            ImGui.PushStyleColor(ImGuiCol.FrameBg, Vector4.Zero);
            ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, Vector4.Zero);
            ImGui.PushStyleColor(ImGuiCol.FrameBgActive, Vector4.Zero);
            ImGui.PushStyleVar(ImGuiStyleVar.FrameBorderSize, 0);
            if (height > 0) ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(S(3), Math.Max(0, (height - ImGui.GetTextLineHeight()) / 2)));
        }
        // The per-frame callback is requested only when the caret must move to the end or a
        // rewrite is pending.
        var flags = ImGuiInputTextFlags.EscapeClearsAll
            | (view.CaretToEnd || folderRewrite != null ? ImGuiInputTextFlags.CallbackAlways : ImGuiInputTextFlags.None);
        // The widget ID includes FieldGeneration, so changing it gives ImGui a new widget with
        // fresh edit state.
        ImGui.InputTextWithHint("##query" + view.FieldGeneration, QueryHint, ref text,
            QueryBufferSize, flags, data =>
            {
                return QueryFieldCallback(view, before, folderRewrite, data);
            });
        var focused = view.FieldActive = ImGui.IsItemActive();
        // Sent means the field was deactivated this frame while Enter or keypad Enter was pressed.
        var sent = ImGui.IsItemDeactivated() && (ImGui.IsKeyPressed(ImGuiKey.Enter, false) || ImGui.IsKeyPressed(ImGuiKey.KeypadEnter, false));
        if (frameless)
        {
            // These pops match the pushes above: one or two style vars and three colours.
            ImGui.PopStyleVar(height > 0 ? 2 : 1);
            ImGui.PopStyleColor(3);
        }
        else ItemRelief(Relief.Sunken);
        Record("search.input." + panel.Id);
        Tip(QueryTip);
        if (!focused) view.CaretToEnd = false;
        // While unfocused, a pending rewrite replaces the text directly, but only if nothing was
        // typed this frame.
        if (!focused && text == before && folderRewrite != null) text = folderRewrite;
        if (text != before)
        {
            ApplyQueryDefinition(panel, view, view.Definition with { Query = text });
            // Each text change bumps the revision, so classifications started for older text no
            // longer match. FolderEditWhole is set for multi-character changes such as a paste.
            view.FolderEditRevision++;
            view.FolderEditWhole = WholeFolderEdit(before, text);
        }
        // Classification starts after a multi-character edit or whenever the field is not focused.
        if (view.FolderEditWhole || !focused) ClassifyQueryFolder(view);
        // Enter or the down arrow in the field moves focus to the results.
        if (sent || (focused && ImGui.IsKeyPressed(ImGuiKey.DownArrow))) QueryToResults(view);
    }

    internal static bool WholeFolderEdit(string before, string text)
    {
        // Counts the shared prefix, then a shared suffix that cannot overlap it, and returns true
        // when more than one new character lies between them. Typing one character ("ab" to "abc")
        // gives 3-2-0=1, so false. "abc" to "abXYc" gives 5-2-1=2, so true. Deletions never count.
        var prefix = 0;
        var limit = Math.Min(before.Length, text.Length);
        while (prefix < limit && before[prefix] == text[prefix]) prefix++;
        var suffix = 0;
        while (suffix < limit - prefix && before[^(suffix + 1)] == text[^(suffix + 1)]) suffix++;
        return text.Length - prefix - suffix > 1;
    }

    private static void ClassifyQueryFolder(SearchView view)
    {
        // At most one classification runs at a time, and a revision that has already been
        // classified is skipped.
        if (view.FolderClassification != null || view.ClassifiedFolderRevision == view.FolderEditRevision) return;
        var text = view.Text;
        // The revision is recorded before the check below, so text that cannot be quoted is not
        // checked again until the next edit.
        var revision = view.ClassifiedFolderRevision = view.FolderEditRevision;
        // The work runs on a thread-pool task because it calls Directory.Exists. Text and revision
        // are captured so DrawQueryField can match the result to them later.
        if (SearchSyntax.CanQuoteFolderCommand(text.Trim()))
            view.FolderClassification = Task.Run(() => new QueryFolderRewrite(text, revision, SearchSyntax.QuoteFolderCommand(text, Directory.Exists)));
    }
}
