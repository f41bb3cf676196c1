/*
 * Serves MCP client requests to act on files, undo or redo file jobs, end programs, and read panel
 * rows. McpFileAction checks every argument before anything happens, then either acts at once,
 * queues a file job answered through McpJobAnswer, or wraps the work in an ask that runs only
 * through its Allowed callback. The second part turns a Files listing into filtered, ordered rows.
 * CaptureMcpPanel builds rows for each readable panel kind from copied data.
 * McpRecordUnderPrivatePath then tests whether a prepared row points into the program's own
 * folders.
 */
using System.IO;
using System.Text.Json;

namespace BrariVo;

// The file and program actions an MCP client may ask for: what runs at once, what asks the user
// first, and how each is answered once Windows is done with it.
public sealed partial class CompactUi
{
    /// <summary>
    /// file_action: reveal, rename, copy, move and new_folder run at once; open and recycle ask the
    /// user first. Every path is checked before anything is done, so a refusal changes nothing.
    /// </summary>
    (object, string?) McpFileAction(string client, JsonElement arguments, CancellationToken token)
    {
        // A missing or non-string action becomes "", which fails the check below.
        string action = arguments.TryGetProperty("action", out var actionValue) && actionValue.ValueKind == JsonValueKind.String
            ? actionValue.GetString() ?? "" : "";
        if (!McpTools.FileActions.Contains(action))
            throw new McpRefusal("action must be one of " + string.Join(", ", McpTools.FileActions) + ".");
        // A JSON null counts the same as an absent argument for paths, folder and name.
        bool hasPaths = arguments.TryGetProperty("paths", out var pathList) && pathList.ValueKind != JsonValueKind.Null;
        bool hasFolder = arguments.TryGetProperty("folder", out var folderValue) && folderValue.ValueKind != JsonValueKind.Null;
        bool hasName = arguments.TryGetProperty("name", out var nameValue) && nameValue.ValueKind != JsonValueKind.Null;
        bool takesFolder = action is "move" or "copy" or "new_folder";
        bool takesName = action is "rename" or "new_folder";
        // Extra arguments are refused before any action runs. For example, reveal with a name is
        // refused.
        if (hasName && !takesName) throw new McpRefusal(action + " takes no name.");
        if (hasFolder && !takesFolder) throw new McpRefusal(action + " takes no folder.");
        // A name that is present but not a string is refused, rather than ignored.
        string? name = hasName ? nameValue.ValueKind == JsonValueKind.String ? nameValue.GetString() : throw new McpRefusal("name must be a string.") : null;

        if (action == "new_folder")
        {
            if (hasPaths) throw new McpRefusal("new_folder takes a folder and a name, not paths.");
            if (!hasFolder) throw new McpRefusal("new_folder needs folder: the folder it is made in.");
            // A file-jobs queue is required here even though the folder is made directly. The
            // queue is then told of the new folder.
            FileJobs folderJobs = Jobs ?? throw new McpRefusal("File actions are not available in this window.");
            string parent = McpActPath(folderValue.GetString(), "folder");
            if (!Directory.Exists(parent)) throw new McpRefusal("Nothing is at " + parent + ".");
            string wanted = name ?? "New folder";
            if (ShellActions.RenameProblem(wanted) is { } nameProblem) throw new McpRefusal(nameProblem);
            // A taken name is numbered, as Explorer does: "made", then "made (2)".
            string made = Path.Combine(parent, wanted);
            // For example, when "New folder" and "New folder (2)" both exist, this yields "New
            // folder (3)". Numbers run up to 999, and at 1000 the request is refused.
            for (int n = 2; McpExists(made); n++)
            {
                if (n >= 1000) throw new McpRefusal("There are too many folders called " + wanted + " there already.");
                made = Path.Combine(parent, $"{wanted} ({n})");
            }
            // Only I/O and access errors become refusals; any other exception propagates.
            try { Directory.CreateDirectory(made); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { throw new McpRefusal("Windows could not make the folder: " + error.Message); }
            folderJobs.RecordFolder(made);
            session.Browser.Refresh(parent);
            return (Task.FromResult<object>(new { state = "done", made }), "made folder " + Paths.Name(made) + " in " + Paths.Name(parent));
        }

        // Every other action needs a non-empty array of paths.
        if (!hasPaths || pathList.ValueKind != JsonValueKind.Array || pathList.GetArrayLength() == 0)
            throw new McpRefusal(action + " needs paths: the files or folders, as full paths.");
        // reveal and rename take one path, open takes up to 16, and copy, move and recycle take up
        // to 64.
        int limit = action switch { "reveal" or "rename" => 1, "open" => 16, _ => 64 };
        if (pathList.GetArrayLength() > limit)
            throw new McpRefusal(limit == 1 ? action + " takes one path." : $"{action} takes at most {limit} paths.");
        string[] paths = McpItems(pathList);
        string what = paths.Length == 1 ? Paths.Name(paths[0]) : $"{paths.Length:N0} items";
        // Resolved on demand, so reveal and open work without a jobs queue.
        FileJobs Queue() => Jobs ?? throw new McpRefusal("File actions are not available in this window.");
        const string full = "32 file jobs are waiting already; try again when some have finished.";

        switch (action)
        {
            case "reveal":
            {
                string item = paths[0];
                // Reveal is answered "done" as soon as it is posted, without waiting for the file
                // manager.
                Post(() => ShellActions.Reveal(item));
                return (Task.FromResult<object>(new { state = "done" }), "showed " + what + " in the file manager");
            }
            case "rename":
            {
                if (name is null) throw new McpRefusal("rename needs name: the new name, without a folder.");
                if (ShellActions.RenameProblem(name) is { } problem) throw new McpRefusal(problem);
                string path = paths[0];
                // The new name stays in the item's own folder.
                string destination = Path.Combine(Paths.Parent(path), name);
                // A change of letter case alone is the item itself, not a clash.
                if (!destination.Equals(path, StringComparison.OrdinalIgnoreCase) && McpExists(destination))
                    throw new McpRefusal("Something called \"" + name + "\" is already there.");
                // Enqueue returns null when the queue is full, and that becomes the "waiting
                // already" refusal.
                FileJobs.Job job = Queue().EnqueueRename([(path, destination)], JobOriginId) ?? throw new McpRefusal(full);
                return (McpJobAnswer(job, token), "renamed " + Paths.Name(path) + " to " + name);
            }
            case "copy":
            case "move":
            {
                bool move = action == "move";
                if (!hasFolder) throw new McpRefusal(action + " needs folder: the folder they go into.");
                string folder = McpActPath(folderValue.GetString(), "folder");
                if (!Directory.Exists(folder)) throw new McpRefusal("Nothing is at " + folder + ".");
                // Transfer problems are checked before anything is queued, so a refused copy or
                // move leaves the queue unchanged.
                if (ShellActions.TransferProblem(paths, folder, move) is { } problem) throw new McpRefusal(problem);
                FileJobs.Job job = Queue().Enqueue(move ? FileJobs.Kind.Move : FileJobs.Kind.Copy, paths, folder, JobOriginId)
                    ?? throw new McpRefusal(full);
                return (McpJobAnswer(job, token), (move ? "moved " : "copied ") + what + " to " + Paths.Name(folder));
            }
            case "open":
            {
                McpAsk ask = new()
                {
                    Client = client,
                    Tool = "file_action",
                    Kind = "open",
                    Title = "open " + what,
                    Summary = "opened " + what,
                    Lines = McpItemLines(paths),
                    Note = "Each opens with the program Windows has for it.",
                    Allowed = () =>
                    {
                        // The paths are opened only when the ask's Allowed callback runs. The
                        // answer is "done" as soon as the open is posted.
                        Post(() => { foreach (string path in paths) ShellActions.Open(path); });
                        return Task.FromResult<object?>(new { state = "done" });
                    }
                };
                return McpAskFor(ask, token);
            }
            default:
            {
                // Any listed action not handled above lands here as a recycle. The queue is taken
                // before asking, so a window without file jobs refuses before the user is asked.
                FileJobs jobs = Queue();
                McpAsk ask = new()
                {
                    Client = client,
                    Tool = "file_action",
                    Kind = "recycle",
                    Title = "move " + what + " to the Recycle Bin",
                    Summary = "moved " + what + " to the Recycle Bin",
                    Lines = McpItemLines(paths),
                    Note = "You can restore " + (paths.Length == 1 ? "it" : "them") + " from the Recycle Bin.",
                    Allowed = async () =>
                    {
                        // The job is queued only once allowed, so a queue that has filled
                        // meanwhile still refuses at that point.
                        FileJobs.Job job = jobs.Enqueue(FileJobs.Kind.Recycle, paths, null, JobOriginId) ?? throw new McpRefusal(full);
                        return await McpJobAnswer(job, token).ConfigureAwait(false);
                    }
                };
                return McpAskFor(ask, token);
            }
        }
    }

    /// <summary>Takes the next undo or redo step, the one the request named, and answers once Windows is done.</summary>
    Task<object> McpHistoryStep(FileJobs jobs, FileHistory.Step step, bool redo, CancellationToken token)
    {
        // A null job has two causes: the history has no next step in that direction, or the queue
        // is full. The refusal names whichever applies.
        FileJobs.Job job = jobs.EnqueueHistory(redo, JobOriginId, step)
            ?? throw new McpRefusal((redo ? jobs.History.NextRedo : jobs.History.NextUndo) is null
                ? redo ? "Nothing to redo." : "Nothing to undo."
                : "32 file jobs are waiting already; try again when some have finished.");
        return McpJobAnswer(job, token);
    }

    /// <summary>Ends the program, and with tree what it started; a program that was already gone is a refusal.</summary>
    Task<object> McpEndTask(ProcessEntity process, bool tree) => Task.Run<object>(() =>
    {
        // Runs on a pool thread. Nothing ended is a refusal, a full end answers "done", and any
        // other outcome answers "partial" with the report.
        var (outcome, message) = EndOne(process, tree, Selectors.EndProcess);
        if (outcome == EndOutcome.Nothing) throw new McpRefusal(message);
        return new { pid = process.Pid, name = process.Name, state = outcome == EndOutcome.Ended ? "done" : "partial", report = message };
    });
}

public sealed partial class CompactUi
{
    /// <summary>
    /// A Files panel's rows as a client reads them: the listing through the panel's filter, its
    /// conditions and its kind tabs, then in the panel's order, at most McpPanelRowLimit.
    /// </summary>
    internal static BrowseEntry[] PrepareMcpBrowseRows(PanelState panel, FolderListing listing, FolderSizes.Answer? sizes,
        FilterQuery filter, bool hidden, bool below, IReadOnlyDictionary<string, FolderUse.Heat> use, CancellationToken token,
        FilesNarrowing? narrowing = null)
    {
        // The conditions are the same filter with its text cleared and its domain set to All. The
        // text is then matched separately against the name alone.
        var conditions = filter with { Text = "", Domain = FilterDomain.All };
        var rows = listing.Entries.Where(e =>
        {
            token.ThrowIfCancellationRequested();
            // Hidden entries are dropped unless hidden is set, and the text test is skipped when
            // below is set. The row cap is taken in listing order, before the kept rows are
            // sorted.
            return (hidden || !e.Hidden)
                && (below || FilterText(filter.Text, e.Name, Array.Empty<string>()))
                && (conditions.Clauses.Length == 0 || InvestigationFilter.Matches(conditions, McpFilesEntry(e, sizes), false))
                && (narrowing?.Passes(e) ?? true);
        }).Take(McpPanelRowLimit).ToArray();
        // This PC has its own ordering. Elsewhere the sort column is clamped, so a stored column
        // past the last falls back to the last column.
        return panel.FilesLocation.Kind == FilesLocationKind.ThisPC
            ? ThisPc.Order(rows, panel.SortColumn, panel.SortDescending)
            : OrderFolderRows(rows, Math.Clamp(panel.SortColumn, 0, FilesColumnSet.Count - 1), panel.SortDescending,
                e => FolderBytes(sizes, e), use);
    }

    /// <summary>A listing row as a disk entry for the condition test, with the folder size the answer knows.</summary>
    static DiskEntry McpFilesEntry(BrowseEntry e, FolderSizes.Answer? sizes)
    {
        // A file's size is always known. A folder's size is known only when the sizes answer has
        // an entry for its path.
        bool known = !e.IsDirectory || sizes != null && sizes.Folders.ContainsKey(e.Path);
        long bytes = e.IsDirectory ? FolderBytes(sizes, e) : e.Bytes;
        // The parent comes from the path with a trailing separator trimmed, so C:\a\b\ gives C:\a.
        // The size is kept at zero or above, and the last argument carries whether it is unknown.
        return new DiskEntry(0, e.Path, Path.GetDirectoryName(e.Path.TrimEnd(Path.DirectorySeparatorChar)) ?? "", e.Name,
            e.IsDirectory, e.Bytes, e.ModifiedUtc, 0, Math.Max(0, bytes), null, !known);
    }
}

public sealed partial class CompactUi
{
    /// <summary>
    /// A panel's rows prepared off the window thread from what was copied for it, for the kinds
    /// whose rows can be read without drawing them: Files and searches, Performance, recipes, and
    /// the Programs and Connections lists. Any other panel is read from what it drew.
    /// </summary>
    async Task<McpPanelData> CaptureMcpPanel(PanelState copy, WorkspaceTab owner, PanelState panel, McpPanelStamp stamp,
        InvestigationRequest request, SearchDefinition? query, FilterQuery filter, bool frozen, RecipeData data,
        SpectateTarget? app, HashSet<string>? family, RecipeQueryContext? context, DiskSnapshot familyDisk,
        RecycleSnapshot recycling, FavouriteEntry[] favouriteRows, FolderUseEntry[] folderUse, bool processMonitoring,
        bool networkMonitoring, CollectorDemand demand, object? mapCoverage, string[] privateRoots, Func<CancellationToken, Task>? prepareHook,
        CancellationToken token, int offset = 0, int limit = McpPanelRowLimit)
    {
        // The hook is awaited before the cancellation check, so a cancel raised during the hook
        // stops the capture here.
        if (prepareHook != null) await prepareHook(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // One timestamp serves every row's cells, so ages in a capture agree.
        var now = DateTime.UtcNow;
        switch (copy.Kind)
        {
            case PanelKind.Files:
            case PanelKind.Search:
                return McpFilesRows(copy, filter, query, favouriteRows, recycling, Settings.ShowHiddenFiles, folderUse, now,
                    offset, limit, token);
            case PanelKind.Performance:
                return McpPerformanceRows(copy, data.Machine, now);
            case PanelKind.Custom:
            {
                var parsed = RecipeParser.Cached(copy.Recipe);
                // With no recipe, a parse with problems, or no query context, the panel answers as
                // unavailable. The message depends on whether the recipe text is empty.
                if (parsed?.Recipe is not { } recipe || !parsed.Clean || context is null)
                    return new McpPanelData([], [], null, "unavailable",
                        [copy.Recipe.Length == 0 ? "This panel has no recipe." : "The recipe has problems; check_recipe names them."]);
                var result = await RecipeEvaluation.EvaluateAsync(recipe, parsed.Uses, data, session.ScanRecipes, context,
                    filter.Text, token).ConfigureAwait(false);
                // The graph comes from the live panel's recipe state, keyed by panel.Id rather
                // than by the copy.
                return McpRecipeRows(copy, result, recipeStates.GetValueOrDefault(panel.Id)?.Graph);
            }
            case PanelKind.List when copy.ListOf == ListMode.Programs:
            {
                // Only programs still running are listed, limited to the family when one is given.
                // They are sorted by CPU descending; an invalid reading counts as -1 and sinks to
                // the end, and ties fall back to name.
                var rows = data.Processes.Processes
                    .Where(p => p.ExitedUtc is null && (family is null || family.Contains(p.Key))
                        && FilterText(filter.Text, p.Name, p.ExecutablePath))
                    .OrderByDescending(p => p.CpuValid ? p.CpuPercent : -1)
                    .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                    .Take(McpPanelRowLimit).ToArray();
                return new McpPanelData(ProgramHeaders, rows.Select(p => ProgramCells(p, now)).ToArray(), rows.Length)
                {
                    // Each row is identified by its executable path, or by its process key when
                    // that is null.
                    Identities = rows.Select(p => p.ExecutablePath ?? p.Key).ToArray(),
                };
            }
            case PanelKind.List when copy.ListOf == ListMode.Connections:
            {
                // Connections keep the network data's order and are only filtered and capped.
                var flows = data.Network.Flows
                    .Where(f => (family is null || family.Contains(f.ProcessKey))
                        && FilterText(filter.Text, f.ProcessName, f.ExecutablePath, f.RemoteAddress))
                    .Take(McpPanelRowLimit).ToArray();
                return new McpPanelData(ConnectionHeaders, flows.Select(f => ConnectionCells(f, now)).ToArray(), flows.Length)
                {
                    Identities = flows.Select(f => f.ExecutablePath ?? f.ProcessKey).ToArray(),
                };
            }
            // Offset and limit apply only to Files and Search. Every kind not listed here returns
            // unavailable together with the map coverage.
            default:
                return new McpPanelData([], [], null, "unavailable",
                    ["This panel's rows come from what it shows. Show it in BrariVo (switch_tab, or make it the panel on top), then read it again."])
                {
                    Coverage = mapCoverage,
                };
        }
    }

    /// <summary>Whether a prepared row names BrariVo's private data or release keys, in a cell or its identity.</summary>
    bool McpRecordUnderPrivatePath(McpPanelData result, int index)
    {
        // The private roots are the runtime folder and the .brarivo release-keys folder under the
        // user profile. Empty roots are dropped before normalising.
        var roots = new[]
        {
            RuntimeFolder, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".brarivo", "release-keys")
        }.Where(path => path.Length > 0).Select(Paths.Normalize).ToArray();
        bool Private(string? value)
        {
            // Empty or relative values never count as private, and a value that fails to normalise
            // counts as not private.
            if (string.IsNullOrEmpty(value) || !Path.IsPathFullyQualified(value)) return false;
            string path;
            try { path = Paths.Normalize(value); }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
            return roots.Any(root => Paths.Under(path, root));
        }
        // A row is private when any of its string cells, or its identity when one exists at that
        // index, lies under a root.
        return result.Rows[index].OfType<string>().Any(Private)
            || result.Identities is { } identities && index < identities.Length && Private(identities[index]);
    }
}
