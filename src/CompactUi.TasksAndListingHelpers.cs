/*
 * Holds background tasks and listing helpers for the compact UI. The tasks evaluate recipes,
 * measure recycle targets, add favourites, resolve typed addresses and search below a folder. Most
 * of them check again after each await whether the panel, key, generation or disposal state has
 * changed, and drop the result if so. The listing helpers filter, sort and turn entries into table
 * rows, move the cursor and draw toolbar tools. A generic depth-first sort flattens trees.
 */
using System.ComponentModel;
using System.Diagnostics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// <summary>
    /// Evaluates a custom panel's recipe asynchronously. It writes the result, graph and timing
    /// into the shared RecipeState only if nothing that fed the evaluation has changed. It always
    /// releases the busy flag it owns and disposes the cancellation source.
    /// </summary>
    private async Task RunRecipeAsync(PanelState p, RecipeState state, Recipe recipe, RecipeParser.Parsed parsed, RecipeData data,
        RecipeQueryContext context, string filter, FilterQuery panelFilter, WorkspaceTab owner, string? bound, string origin,
        Func<string> currentOrigin, string key, bool scan, CancellationTokenSource cancellation)
    {
        try
        {
            long started = Stopwatch.GetTimestamp();
            RecipeResult result = await RecipeEvaluation.EvaluateAsync(
                recipe,
                parsed.Uses,
                data,
                session.ScanRecipes,
                context,
                filter,
                cancellation.Token);
            // The result is discarded if the run was cancelled or the RecipeState was replaced. It
            // is also discarded if the panel stopped being custom or its recipe text changed, or
            // if the panel left its workspace (the preview panel is exempt). Other reasons are a
            // changed bound context, origin, effective filter or recipe folder, a removed
            // workspace, or an owner paused while a result is already shown.
            if (cancellation.IsCancellationRequested || !recipeStates.TryGetValue(p.Id, out RecipeState? present) || present != state ||
                p.Kind != PanelKind.Custom || p.Recipe != state.Text ||
                (p.Id != RecipePreviewId && !ReferenceEquals(owner.Panel(p.Id), p) ||
                 (state.Context != bound || currentOrigin() != origin || !Settings.Workspaces.Contains(owner) ||
                  FilterKey(WorkspaceLayout.EffectiveFilter(owner, p).Normalize()) != FilterKey(panelFilter) ||
                  RecipeContext(recipe, owner).Folder != context.Folder ||
                  (owner.Context?.Paused ?? false) && state.Ready))) return;
            GraphData? graph = EvaluateGraph(recipe, result, data, state.History).Item2;
            RunningCost.Time("recipe", started);
            RecipeCoverage? coverage = result.Coverage;
            // Uses the query time reported by coverage when it is positive, otherwise the
            // wall-clock time since the run started.
            double elapsed = coverage is not null && coverage.QueryMilliseconds > 0
                ? coverage.QueryMilliseconds : Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            state.Result = result;
            state.Graph = graph;
            state.Key = key;
            state.Ready = true;
            state.Milliseconds = elapsed;
            // Picks a base delay that is treated as seconds. It is 1 when not scanning,
            // SearchDebounceMs for saved data, 2 for a live phase, and PageWalkLimit otherwise.
            // The next run waits at least ten times the elapsed time, so a scan with a live phase
            // that took 350 ms waits max(2000, 3500) = 3500 ms.
            double delayMs = !scan ? 1
                : result.Coverage?.Availability == "saved" ? SearchDebounceMs.TotalSeconds
                : result.Coverage?.Phase == "Live" ? 2 : PageWalkLimit;
            state.NextUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(delayMs * 1000, elapsed * 10));
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only clears Busy if this run's token source is still the current one, so a newer run
            // that replaced it keeps its own state.
            if (state.Cancellation == cancellation) { state.Busy = false; state.Cancellation = null; }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Matches processes whose key equals the flow's process key.
    /// </summary>
    private static Func<ProcessEntity, bool> OwnsFlow(NetworkFlow flow) => x => x.Key == flow.ProcessKey;

    /// <summary>Runs a shell action for a window owner and reports the usual
    /// shell failures as a message instead of letting them escape.</summary>
    private Action<nint> Reporting(Action<nint> action) => owner =>
    {
        try
        {
            action(owner);
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or ArgumentException or UnauthorizedAccessException or Win32Exception)
        {
            // Exception types other than the listed ones still propagate to the caller.
            session.ReportMessage(e.Message);
        }
    };

    /// <summary>
    /// Uses the process name for the end request when there is one, otherwise the item's label.
    /// </summary>
    private void EndItem(SceneItem item, ProcessEntity? process, bool tree) =>
        RequestEnd(process?.Name ?? item.Label, EndKeysOf(item, process), tree);

    /// <summary>
    /// For a file, the terminal opens in its parent folder.
    /// </summary>
    private static void OpenTerminalAt(SceneItem item) =>
        ShellActions.OpenTerminal(item.IsDirectory ? item.Path : Paths.Parent(item.Path));

    /// <summary>
    /// Compares case-insensitively against the rows the files panel currently shows.
    /// </summary>
    private bool ListedInFiles(PanelState files, string path) =>
        CurrentFilesRows(files).Any(row => row.Path.Equals(path, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Measures only the first requested path, and only when it lies under the session's scanned
    /// root. Otherwise it returns null and leaves the request unchanged.
    /// </summary>
    private async Task MeasureRecycleAsync(RecycleRequest request, int generation)
    {
        DiskEntry? entry = await Task.Run(() =>
            Paths.Under(request.Paths[0], session.Status.Root) ? session.Disk.Get(request.Paths[0]) : null);
        // The result is dropped if the UI was disposed or the session generation moved on during
        // the lookup.
        if (disposed || generation != session.Generation || entry == null) return;
        request.Bytes = entry.IsDirectory ? entry.TotalBytes : entry.Bytes;
        // A plain file counts as one file with its own size. A folder uses its recursive totals.
        request.Files = entry.IsDirectory ? entry.Files : 1L;
    }

    /// <summary>
    /// Resolves at most 2048 paths off the UI thread and keeps only targets whose third flag is
    /// set.
    /// </summary>
    private async Task AddFavouritesAsync(string[] paths, string group)
    {
        (string, bool, bool)[] targets = await Task.Run(() =>
            paths.Take(2048).Select(FavouriteTarget).Where(e => e.Item3).ToArray());
        if (disposed) return;
        if (!Settings.Favourites.IsGroup(group))
        {
            session.ReportMessage("The favourite group is no longer available.");
            return;
        }
        int added = 0;
        foreach ((string, bool, bool) target in targets)
            if (Settings.Favourites.Add(group, target.Item1, target.Item2) != null) added++;
        SaveFavourites();
        // The shortfall note appears whenever fewer were added than requested. This counts paths
        // beyond the cap, filtered targets and rejected adds.
        session.ReportMessage($"Added shortcuts for {added:N0} items."
            + (added < paths.Length ? " Some targets are unavailable or Favourites is full." : ""));
    }

    private async Task GoToAddressAsync(PanelState p, string typed, string current, string home)
    {
        // Existence probes run inside the background task and treat IO, access and argument errors
        // as "does not exist".
        AddressIntent intent = await Task.Run(() => ClassifyAddress(typed, current, home,
            path =>
            {
                try { return Directory.Exists(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
            },
            path =>
            {
                try { return File.Exists(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
            }));
        switch (intent.Kind)
        {
            case AddressKind.Open:
                BrowseTo(p, intent.Path, true);
                break;
            case AddressKind.File:
                ShowInFolder(p, intent.Path);
                break;
            // Keeps the typed text in edit mode so the address can be corrected rather than lost.
            case AddressKind.Missing:
                session.ReportMessage("There is no folder or file at " + intent.Path + ".");
                AddressState address = AddressOf(p);
                address.Typed = typed;
                address.KeepTyped = true;
                address.Edit = true;
                break;
            // Any other classification is treated as a search within the resolved folder.
            default:
                OpenAddressSearch(p, intent.Folder, intent.Query);
                break;
        }
    }

    private async Task DebouncedBelowAsync(FilesView view, string key, string folder, string filter, CancellationToken token)
    {
        try
        {
            // Debounces by 300 ms. Typing that changes BelowFor in the meantime makes this run
            // return without searching.
            await Task.Delay(300, token);
            if (view.BelowFor != key) return;
            (BrowseEntry[] rows, bool capped) = await Task.Run(() => session.Sizes.FindBelow(folder, filter, ListFileLimit), token);
            // The key is checked again after the search, because a newer request may have started
            // while it ran.
            if (token.IsCancellationRequested || view.BelowFor != key) return;
            view.Below = new FolderListing(folder, rows, DateTime.UtcNow, capped, null);
            view.BelowReadyFor = key;
            view.BelowCapped = capped;
            view.BelowSearching = false;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// An entry passes if hidden entries are allowed or it is not hidden. The panel's text filter
    /// is skipped when searching below. All conditions must match and the narrowing must accept it.
    /// </summary>
    private bool ListingPasses(BrowseEntry e, bool hidden, bool below, FilterQuery panelFilter, FilterQuery conditions, FilesNarrowing narrowing) =>
        (hidden || !e.Hidden)
        && (below || FilterText(panelFilter.Text, e.Name, Array.Empty<string>()))
        && (conditions.Clauses.Length == 0 || InvestigationFilter.Matches(conditions, FilesEntry(e), false))
        && narrowing.Passes(e);

    /// <summary>
    /// -1 marks a folder with no measured size.
    /// </summary>
    private static long FolderBytes(FolderSizes.Answer? sizes, BrowseEntry e) =>
        sizes != null && sizes.Folders.TryGetValue(e.Path, out var size) ? size.Bytes : -1L;

    /// <summary>
    /// Files sort by their own size, folders by their measured size.
    /// </summary>
    private static long SortBytes(FolderSizes.Answer? sizes, BrowseEntry e) =>
        e.IsDirectory ? FolderBytes(sizes, e) : e.Bytes;

    /// <summary>
    /// The This PC view uses its own ordering and ignores folder sizes.
    /// </summary>
    private static BrowseEntry[] OrderListing(BrowseEntry[] rows, bool thisPc, int column, bool descending, FolderSizes.Answer? sizes, FilesView view) =>
        thisPc ? ThisPc.Order(rows, column, descending)
            : OrderFolderRows(rows, column, descending, e => FolderBytes(sizes, e), view.Use);

    private int ColumnWidth(ListColumn c) => (int)DataColumnWidth(c.Width);

    /// <summary>A listing row as table cells: name, size (a folder's only
    /// once fully measured), modified time, type and path.</summary>
    private static object?[] TableRow(BrowseEntry e, FolderSizes.Answer? sizes) =>
    [
        e.Name,
        e.IsDirectory
            ? sizes != null && sizes.Folders.TryGetValue(e.Path, out var size) && !size.Partial ? (object?)size.Bytes : null
            : (object?)e.Bytes,
        e.ModifiedUtc,
        e.IsDirectory ? "folder" : FileType(e.Name),
        e.Path,
    ];

    private static bool AtCursor(FilesView view, BrowseEntry x) =>
        x.Path.Equals(view.Cursor, StringComparison.OrdinalIgnoreCase);

    private static bool IsSelected(FilesView view, BrowseEntry x) => view.Selected.Contains(x.Path);

    /// <summary>
    /// Without a grid, a cursor below zero moving one row down lands on row 0. Otherwise the cursor
    /// moves rowsDown times step: cursor 4, step 3 and rowsDown -1 give 1. With a grid, the result
    /// is clamped at 0.
    /// </summary>
    private static int MoveCursor(GroupedGrid? grid, int cursor, int step, int rowsDown)
    {
        if (grid == null)
            return cursor >= 0 || rowsDown != 1 ? cursor + rowsDown * step : 0;
        return Math.Max(0, grid.Move(cursor, rowsDown));
    }

    /// <summary>
    /// Draws either an icon button on the toolbar row or a menu item. Either way it is disabled
    /// while Frozen. Each draw records an id that combines the tool and the panel.
    /// </summary>
    private void FilesTool(PanelState panel, bool inMenu, string id, Icon icon, string label, string key, bool enabled, Action action, bool first = false)
    {
        if (!inMenu && !first) ImGui.SameLine(0, S(2));
        enabled &= !Frozen;
        bool pressed = !inMenu
            ? IconButton("files-tool-" + id, icon, label + " [" + key + "]", enabled, false, null, false, false, false)
            : ImGui.MenuItem(label, key, false, enabled);
        Record("files.tool." + id + "." + panel.Id);
        if (pressed) action();
    }

    private static string[] ItemPaths(BrowseEntry[] items) => items.Select(e => e.Path).ToArray();

    private void PasteIfInFolder(PanelState panel, bool inFolder)
    {
        if (inFolder) FilesPaste(panel);
    }

    /// <summary>
    /// A single item passes whether it is a folder. Several items pass null.
    /// </summary>
    private void RecycleItems(BrowseEntry[] items) =>
        RequestRecycle(ItemPaths(items), items.Length == 1 ? items[0].IsDirectory : null);

    /// <summary>
    /// Tab width is capped at S(160). Files tabs get wider padding but no close-button width.
    /// </summary>
    private float PanelTabWidth(PanelState p) =>
        Math.Min(S(160), ImGui.CalcTextSize(FileTabName(p)).X + S(p.Kind == PanelKind.Files ? 34 : 22)
            + (p.Kind == PanelKind.Files ? 0f : TabCloseWidth()));

    /// <summary>
    /// For example, the key "files.tool.copy.7" matches id "7".
    /// </summary>
    private static bool IsFilesKeyOf(string k, string id) =>
        k.StartsWith("files.", StringComparison.Ordinal) && k.Contains("." + id, StringComparison.Ordinal);

    /// <summary>Flattens a tree depth first, ordering each node's children by
    /// key (missing keys last, ties in original order).</summary>
    private static List<T> OrderTree<T>(T[] nodes, Dictionary<int, List<int>> children, int root, Func<T, object?> key, bool descending)
    {
        List<T> result = [];
        // Null keys sort after non-null ones in both directions. Equal keys keep index order,
        // which makes the sort stable.
        int Compare(int a, int b)
        {
            object? x = key(nodes[a]), y = key(nodes[b]);
            if (x == null || y == null)
            {
                if (x == null && y == null) return a.CompareTo(b);
                return x != null ? -1 : 1;
            }
            int order = HandComparer.Compare(x, y);
            if (order == 0) return a.CompareTo(b);
            return descending ? -order : order;
        }
        void Add(int parent)
        {
            if (!children.TryGetValue(parent, out List<int>? list)) return;
            // Sorts the children lists in place, so the caller's dictionary is reordered.
            list.Sort(Compare);
            foreach (int child in list)
            {
                result.Add(nodes[child]);
                Add(child);
            }
        }
        // The root itself is not included, only its descendants.
        Add(root);
        return result;
    }

    /// <summary>
    /// The final flag is true only for entries that have been scanned.
    /// </summary>
    private NameHit DiskHit(DiskEntry e) =>
        new(e.Path, e.Name, e.IsDirectory, e.TotalBytes, e.ModifiedUtc, session.Status.Root, DateTime.MinValue, false, !e.IsUnscanned);

    private string DiskIdentity(DiskEntry entry) => EntityIdentity.Disk(viewRoot, viewScope, entry.Id).Value;

    /// <summary>
    /// A panel stores its own step. Without a panel, the quick-find step is set and the layout is
    /// saved.
    /// </summary>
    private void SetResultStep(PanelState? panel, int next)
    {
        if (panel != null)
        {
            SetItemViewStep(panel, next);
            return;
        }
        QuickFindViewStep = next;
        SaveLayout();
    }

    private void ClickResult(ResultItems items, IReadOnlyList<DiskEntry> files, int index, Action<bool> afterSelect)
    {
        // Ctrl and Shift extend the selection, and a double-click then locates the clicked file.
        ImGuiIOPtr io = ImGui.GetIO();
        items.Select(index, io.KeyCtrl, io.KeyShift);
        afterSelect(true);
        if (ImGui.IsMouseDoubleClicked(ImGuiMouseButton.Left))
            Locate(FileItem(files[index]));
    }
}
