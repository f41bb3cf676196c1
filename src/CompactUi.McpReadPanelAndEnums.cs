/*
 * Lets an MCP client read one page of rows from a panel in a workspace tab, then declares small
 * enums for CompactUi. McpReadPanelAsync checks the access level and takes a slot from
 * mcpPanelWorkers. It snapshots the panel and session values on the calling thread, then either
 * reuses an already prepared table or captures a fresh page on a background task. After the work
 * finishes it checks that the target did not change, corrects state and sample time from live
 * collector data, and drops rows under private roots. The worker slot is released only once any
 * background work has completed.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Returns an anonymous page object, or throws McpRefusal when access, capacity, privacy,
    /// timeout or a change to the target prevents an answer.
    /// </summary>
    private async Task<object?> McpReadPanelAsync(
        WorkspaceTab owner,
        PanelState panel,
        int offset,
        int limit,
        CancellationToken token)
    {
        // Each gate runs before any snapshot, so a refused read leaves no state behind.
        token.ThrowIfCancellationRequested();
        if (Settings.McpLevel < McpLevel.Read) throw new McpRefusal("See access is no longer allowed.");
        // Wait(0) never blocks: if no slot is free the call is refused at once instead of
        // queueing.
        if (!mcpPanelWorkers.Wait(0)) throw new McpRefusal("Two panel reads are already preparing. Try again in a moment.");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source adds a 12-second limit on top of the caller's token, and the catch at
        // the end reports that limit as a timeout.
        stop.CancelAfter(TimeSpan.FromSeconds(12));
        // Declared outside the try so the finally block can tell whether a background task may
        // still be running and holding the slot.
        Task<McpPanelData>? work = null;
        try
        {
            // The stamp, revision and pause state captured here are compared again after the
            // await, and any difference rejects the result.
            var stamp = McpStamp(owner, panel);
            var startedRevision = WorkspaceDefinition.Revision(owner);
            var frozen = owner.Context?.Paused ?? false;
            var startedPaused = owner.Context?.PausedUtc;
            // Capture works on panel.Copy() rather than the live panel, and a Files copy is given
            // the stamp's location so the captured rows match the stamp compared later.
            var copy = panel.Copy();
            if (copy.Kind == PanelKind.Files) copy.FilesLocation = stamp.Location;
            var filter = WorkspaceLayout.EffectiveFilter(owner, panel).Normalize();
            var request = ProgramRequest(copy, session.InvestigationRequest);
            // Only Custom panels pass their recipe source; every other kind asks with an empty
            // source.
            var data = RecipeDataNow(copy.Kind == PanelKind.Custom
                ? RecipeParser.Cached(copy.Recipe).Recipe?.Source ?? ""
                : "", DateTime.UtcNow);
            var app = PanelInputs.HasApp(copy) ? PanelInputs.AppOf(owner, panel) : null;
            var instrument = app is null
                ? null
                : session.Instruments.Watches?.GetValueOrDefault(InstrumentProjector.WatchKey(app));
            // Member keys of the watched instrument's family are gathered with ordinal comparison;
            // family is null when the panel has no app or no watch.
            var family = instrument?.Family.SelectMany(n => n.MemberKeys)
                .ToHashSet(StringComparer.Ordinal);
            var context = copy.Kind == PanelKind.Custom
                ? RecipeParser.Cached(copy.Recipe).Recipe is { } recipe ? RecipeContext(recipe, owner) : null
                : null;
            var lastDrawn = panelDrawnUtc.TryGetValue(panel.Id, out var shown) ? shown : (DateTime?)null;
            // A panel counts as active only when its tab is the active tab, its layout leaf is not
            // collapsed and it is that leaf's active panel.
            var active = owner == ActiveTab
                && WorkspaceLayout.LeafOf(owner.Layout, panel.Id) is { Collapsed: false } leaf
                && leaf.ActivePanel == panel.Id;
            // The cached table is reused only when the stamp recorded for it equals the current
            // stamp.
            var table = mcpPanelStamps.GetValueOrDefault(panel.Id) == stamp
                ? panelTables.GetValueOrDefault(panel.Id) : null;
            var held = mcpFrozenPanels.GetValueOrDefault(panel.Id);
            // A held snapshot counts only while the context is paused and its stamp still matches.
            held = frozen && held is not null && held.Stamp == stamp ? held : null;
            var query = copy.Kind == PanelKind.Files ? copy.FilesLocation.Query
                : searches.GetValueOrDefault(panel.Id)?.Definition;
            var favouriteRows = copy.Kind == PanelKind.Files
                && copy.FilesLocation.Kind == FilesLocationKind.FavouriteGroup
                    ? Settings.Favourites.Children(copy.FilesLocation.GroupId).ToArray()
                    : Array.Empty<FavouriteEntry>();
            // Session values are read here on the calling thread so the background capture never
            // touches the session directly.
            var recycling = session.Application.Recycling.Snapshot;
            var familyDisk = session.DiskSnapshot;
            var pausedAll = session.PausedAll;
            var processMonitoring = session.Workspace.ProcessMonitoring;
            var networkMonitoring = session.Workspace.NetworkMonitoring;
            var demand = session.Demand;
            // Map coverage is computed only for unfrozen FolderMap panels; the flag tells whether
            // this tab is active and the panel folder equals the status root, ignoring case.
            var mapCoverage = frozen || copy.Kind != PanelKind.FolderMap
                ? null : McpMapState(owner, panel, owner == ActiveTab
                    && panel.Folder.Equals(session.Status.Root, StringComparison.OrdinalIgnoreCase), session.OpenRoots);
            Func<CancellationToken, Task>? prepareHook = McpPanelPreparationForExercise;
            // Empty entries are dropped before normalizing, so a missing runtime folder adds no
            // root.
            var privateRoots = new[]
            {
                RuntimeFolder, Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile), ".brarivo", "release-keys")
            }.Where(path => path.Length > 0).Select(Paths.Normalize).ToArray();

            // Only string arguments are checked; a value is refused when it equals a root or lies
            // beneath it. The separator appended to the root means ".../release-keys/a" is refused
            // but ".../release-keys-old" is not.
            bool Offerable(params object[] values) => !values.OfType<string>()
                .Where(value => value.Length > 0).Select(Paths.Normalize)
                .Any(value => privateRoots.Any(root => value.Equals(root, StringComparison.OrdinalIgnoreCase)
                    || value.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)));

            // These three refusals run before any rows are prepared, so a private folder is never
            // read at all.
            if (copy.Kind is PanelKind.Files && copy.Folder.Length > 0
                && !Offerable(copy.Folder))
                throw new McpRefusal("BrariVo's private runtime data and release keys are not available through MCP.");
            if (query?.Folder is { Length: > 0 } folder && !Offerable(folder))
                throw new McpRefusal("BrariVo's private runtime data and release keys are not available through MCP.");
            if (context?.Folder is { Length: > 0 }
                && !Offerable(context.Folder))
                throw new McpRefusal("BrariVo's private runtime data and release keys are not available through MCP.");
            // Sources are tried in order: a held table while paused, the drawn table when active,
            // a stale table for kinds outside the listed set, then the trace list. Null means the
            // page must be captured.
            McpPanelData? preparedPage = null;
            if (frozen && held?.Table is { } frozenTable)
                preparedPage = McpOfferedRows(frozenTable, held.Prepared, "held", offset, limit, Offerable, stop.Token);
            else if (!frozen && active && table is not null)
                preparedPage = McpOfferedRows(McpFilesOffer(panel, stamp.Location, table), lastDrawn, "ready",
                    offset, limit, Offerable, stop.Token);
            else if (!frozen && table is not null && copy.Kind is not (PanelKind.Performance or PanelKind.List
                or PanelKind.Files or PanelKind.Custom or PanelKind.Search))
                preparedPage = McpOfferedRows(table, lastDrawn, "stale", offset, limit, Offerable, stop.Token);
            else if (!frozen && copy.Kind == PanelKind.List && copy.ListOf == ListMode.FilesItTouches)
                preparedPage = ReadMcpTraceList(owner, panel, offset, limit, Offerable, stop.Token);
            var heldRecipe = frozen ? held?.Recipe : RecipeResultOf(panel.Id);
            // For Custom panels the totals, coverage and notes come from the recipe result, while
            // identities and groups are remapped through the page's source indices;
            // ElementAtOrDefault yields null for an index beyond the metadata.
            if (preparedPage is not null && copy.Kind == PanelKind.Custom && heldRecipe is not null)
            {
                McpPanelData metadata = McpRecipeRows(copy, heldRecipe, frozen ? held?.Graph : recipeStates.GetValueOrDefault(panel.Id)?.Graph);
                preparedPage = preparedPage with { Total = metadata.Total, Partial = metadata.Partial,
                    Coverage = metadata.Coverage, Notes = metadata.Notes,
                    Identities = preparedPage.SourceIndices?.Select(i => metadata.Identities?.ElementAtOrDefault(i)).ToArray(),
                    Groups = preparedPage.SourceIndices?.Select(i => metadata.Groups?.ElementAtOrDefault(i)).ToArray() };
            }
            // Up to 300 folder-use entries are copied, only when a fresh capture of a file-system
            // Files panel will run and folder counting is on.
            var folderUse = preparedPage is null && !frozen && copy.Kind == PanelKind.Files
                && copy.FilesLocation.IsFileSystem && Settings.CountFolderUse
                ? Settings.FolderUse.Take(300).Select(entry => entry.Copy()).ToArray()
                : Array.Empty<FolderUseEntry>();
            // When a prepared page exists the task returns it without capturing.
            work = Task.Run(async () => preparedPage ?? await CaptureMcpPanel(copy, owner, panel, stamp, request, query,
                filter, frozen, data, app, family, context, familyDisk, recycling, favouriteRows, folderUse,
                processMonitoring, networkMonitoring, demand, mapCoverage, privateRoots, prepareHook, stop.Token, offset, limit), stop.Token);
            // WaitAsync ends the wait at the timeout even if the task keeps running; the finally
            // block then defers the release.
            var result = await work.WaitAsync(stop.Token);
            stop.Token.ThrowIfCancellationRequested();
            // Access or the window may have gone during the await, so both are checked again
            // before anything is returned.
            if (disposed || Settings.McpLevel < McpLevel.Read)
                throw new McpRefusal("Panel read cancelled because See access was removed or the window closed.");
            if (!Settings.Workspaces.Contains(owner) || owner.Panel(panel.Id) != panel
                    || WorkspaceDefinition.Revision(owner) != startedRevision
                    || McpStamp(owner, panel) != stamp || (owner.Context?.Paused ?? false) != frozen
                    || owner.Context?.PausedUtc != startedPaused)
                throw new McpRefusal("The target panel changed while its rows were preparing. Read it again.");

            // An error wins and gives "unavailable"; otherwise a running collector keeps the
            // captured state, and a stopped one reads "paused" or "idle".
            string McpStateFor(bool on, bool paused, string? error) =>
                error is { Length: > 0 } ? "unavailable" : on ? result.State : paused ? "paused" : "idle";

            // Max over an empty sequence of nullable dates gives null, so a list with no processes
            // reports no sample time.
            if (!frozen && copy.Kind == PanelKind.List && copy.ListOf == ListMode.Programs)
                result = result with { State = !data.ProcessesOn
                        ? pausedAll || !processMonitoring ? "paused" : "idle"
                        : result.State,
                    Sampled = data.Processes.Processes.Select(p => (DateTime?)p.ObservedUtc).Max() };
            else if (!frozen && copy.Kind == PanelKind.List && copy.ListOf == ListMode.Connections)
                result = result with
                {
                    State = !data.Network.Enabled
                        ? pausedAll || !networkMonitoring ? "paused" : "idle" : result.State,
                    Sampled = data.Network.SampledUtc
                };
            else if (!frozen && copy.Kind == PanelKind.Custom && result.Coverage is null
                && result.State != "unavailable")
                result = RecipeParser.Cached(copy.Recipe).Recipe?.Source switch
                {
                    "programs" => result with { State = McpStateFor(
                        data.ProcessesOn, pausedAll || !processMonitoring, data.Processes.Error),
                        Sampled = data.Processes.Processes.Select(p => (DateTime?)p.ObservedUtc).Max() },
                    "connections" or "ports" or "countries" or "first_contacts" => result with
                    {
                        State = McpStateFor(data.Network.Enabled, pausedAll || !networkMonitoring,
                        data.Network.Error), Sampled = data.Network.SampledUtc
                    },
                    "performance" => result with
                    {
                        State = McpStateFor(demand.Machine && !pausedAll && data.Machine.Resources.Length > 0,
                        pausedAll, data.Machine.Error),
                        Sampled = data.Machine.EndUtc == default ? null : data.Machine.EndUtc
                    },
                    "files" => result with { State = McpStateFor(data.Files.Enabled, pausedAll, data.Files.Error),
                        Sampled = data.Files.SampledUtc },
                    _ => result
                };
            // Every returned row is checked again, since rows from held or cached tables never
            // went through the folder checks above.
            var keep = Enumerable.Range(0, result.Rows.Length)
                .Where(index => !McpRecordUnderPrivatePath(result, index)).ToArray();
            // Once any row is removed, the total is cleared and the page is marked partial,
            // because the filtered count no longer matches it; identities and groups are filtered
            // by the same indices.
            if (keep.Length != result.Rows.Length)
                result = result with
                {
                    Rows = keep.Select(index => result.Rows[index]).ToArray(),
                    Total = null,
                    Partial = true,
                    Notes = (result.Notes ?? []).Concat(
                        ["Private BrariVo data and release-key entries were excluded."]).ToArray(),
                    Identities = result.Identities is null
                        ? null : keep.Select(index => result.Identities[index]).ToArray(),
                    Groups = result.Groups is null
                        ? null : keep.Select(index => result.Groups[index]).ToArray(),
                };
            // A result that is already a page is not skipped again; otherwise the offset is
            // applied here. With offset 50, limit 20 and 200 unpaged rows, rows 50 to 69 are
            // returned.
            var returned = result.IsPage ? 0 : offset;
            var rows = result.Rows.Skip(returned).Take(limit)
                .Select(row => row.Select(McpCell).ToArray()).ToArray();
            // A result is aged when marked stale or, while not frozen, when its sample is more
            // than 3 seconds old; a frozen page never ages by time.
            var aged = result.State == "stale" || (!frozen && result.Sampled is { } sampled
                && (DateTime.UtcNow - sampled).TotalSeconds > 3);
            // A "ready" state is reported as "stale" when aged. truncated compares the total with
            // offset plus rows sent: total 120, offset 100 and 20 rows gives 120 > 120, false, so
            // only a partial result is flagged.
            return new
            {
                workspace = owner.Id,
                panel = panel.Id,
                kind = McpKindName(copy.Kind),
                mode = McpModeName(copy),
                filter = filter.IsActive ? NullIfEmpty(filter.Text) ?? DescribeFilter(filter) : null,
                when = lastDrawn,
                asOf = DateTime.UtcNow,
                collectedAt = result.Sampled,
                targetRevision = startedRevision,
                focused = active,
                visible = active,
                frozen,
                state = result.State == "ready" && aged ? "stale" : result.State,
                stale = aged,
                partial = result.Partial,
                columns = result.Columns,
                rows,
                total = result.Total,
                capped = result.Total >= 100000,
                available = result.Rows.Length,
                offset = result.IsPage ? result.PageOffset : offset,
                limit,
                truncated = result.Partial || result.Total > offset + rows.Length,
                coverage = result.Coverage,
                notes = result.Notes ?? Array.Empty<string>(),
                note = result.Notes is { Length: > 0 } notes ? string.Join(" ", notes) : null,
                identities = result.Identities?.Skip(returned).Take(limit).ToArray(),
                groups = result.Groups?.Skip(returned).Take(limit).ToArray()
            };
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached only when the caller's own token was not cancelled, so the cancellation came
            // from the 12-second limit.
            throw new McpRefusal("Panel preparation timed out; no panel or collector was changed.");
        }
        finally
        {
            // While the background task still runs, the slot is released by a continuation
            // instead, so it keeps counting against new reads until the work really ends.
            if (work is null || work.IsCompleted)
                mcpPanelWorkers.Release();
            else
                _ = work.ContinueWith(_ => mcpPanelWorkers.Release(), CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Members take implicit values from zero in declared order, so inserting or reordering changes
    /// the numeric value of later members.
    /// </summary>
    internal enum Icon
    {
        Back, Forward, Up, Gear, Close, Down, Folder, Menu, Plus, Funnel, Dots, Paste,
        Sidebar, Star, Details, NewFolder, Cut, Copy, Rename, Recycle, List, Tiles, Sort, Terminal, Search
    }

    internal enum TraceListAction { Pro, Stop, Start }
    internal enum FolderOperation { Files, Sizes, Changes }

    internal enum EndOutcome { Ended, NotAll, Nothing }

    /// <summary>
    /// Private, so these values can be used only inside CompactUi.
    /// </summary>
    private enum Going { To, Back, Forward, Up }

    internal enum AddressKind { Open, File, Search, Missing }
}
