/*
 * Turns one set of disk, process, network, file I/O and activity snapshots into a single display
 * snapshot for an investigation view. Build caps each list with Prioritized so that selected,
 * spectated and followed items survive truncation. It then filters and searches the lists,
 * collects highlight and ancestor keys, and assembles the inspector, spectate and follow-file
 * lenses. State kept between calls ties these together: the exact-path index is rebuilt only when
 * the disk entry array changes. The follow set, retained process, last live metrics and metric
 * history reset whenever the spectate target changes. The static sort helpers order rows for
 * paging, with a key or path breaking ties.
 */
using System.Collections.Frozen;

namespace BrariVo;

/// <summary>Every display uses one observed snapshot and cannot mix live and persisted freshness cohorts.</summary>
public sealed class InvestigationProjector
{
    /// <summary>
    /// Caps the process rows kept per build and also the number of process keys the follow set may
    /// gain from an application target.
    /// </summary>
    public const int ProcessLimit = 16384;
    /// <summary>
    /// Caps network flows and file I/O flows separately, so up to this many of each are kept.
    /// </summary>
    public const int FlowLimit = 50000;
    /// <summary>
    /// Exact-path lookup to disk entry, compared case-insensitively and holding only entries with
    /// Id above zero; when two entries share a path, the first one in the array wins.
    /// </summary>
    Dictionary<string, DiskEntry> indexedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reference to the entry array the index was built from; a different array instance triggers a
    /// rebuild, while the same instance reuses the index.
    /// </summary>
    DiskEntry[]? previousEntries;
    /// <summary>
    /// Incremented before use in Build, so the first snapshot carries revision 1.
    /// </summary>
    long revision;
    /// <summary>
    /// Rolling spectate samples, spaced at least 250 ms apart and trimmed to 120 entries and 30
    /// seconds.
    /// </summary>
    readonly Queue<SpectateSample> history = new();
    /// <summary>
    /// Process keys whose file activity the follow lens shows. It carries over between builds until
    /// the target changes, and it drops keys no longer seen in the bounded processes or file flows.
    /// </summary>
    readonly HashSet<string> followedLifetimes = new(StringComparer.Ordinal);
    /// <summary>
    /// Target last seen by Spectate, compared with the != operator to decide when to reset its
    /// retained state.
    /// </summary>
    SpectateTarget? previousTarget;
    /// <summary>
    /// Target last seen by the follow-set logic, kept apart from previousTarget because Build and
    /// BuildFollowFiles reset the follow set on their own.
    /// </summary>
    SpectateTarget? previousFollowTarget;
    /// <summary>
    /// Last observed instance of a process target, so the spectate view and inspector can still
    /// show it after it drops out of the process snapshot.
    /// </summary>
    ProcessEntity? retainedProcess;
    /// <summary>
    /// Metrics from the last build in which the target was active; returned in place of fresh ones
    /// once the target has exited.
    /// </summary>
    SpectateMetrics? lastLiveMetrics;

    /// <summary>
    /// Combines origin and activity id, so equal ids from different origins give distinct keys.
    /// </summary>
    public static string ActivityKey(SessionActivity entry) => "activity:" + entry.Origin + ":" + entry.Activity.Id;
    /// <summary>
    /// The key depends on the root and the process-paths-only flag as well as the id, so the same
    /// entry id under another root or mode yields a different key.
    /// </summary>
    public static string FileKey(DiskSnapshot disk, DiskEntry file)
        => EntityIdentity.Disk(disk.Root, disk.Status.ProcessPathsOnly, file.Id).Value;

    /// <summary>
    /// The normalized path is upper-cased so that paths differing only in case produce the same key
    /// under the ordinal comparisons used for selection.
    /// </summary>
    public static string ObservedFileKey(string path) => "observed-file:" + NormalizeExecutable(path).ToUpperInvariant();

    /// <summary>
    /// Falls back to the trimmed input when Paths.Normalize throws an argument, unsupported or
    /// too-long path exception; any other exception propagates to the caller.
    /// </summary>
    public static string NormalizeExecutable(string path)
    {
        try { return Paths.Normalize(path); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException) { return path.Trim(); }
    }

    /// <summary>
    /// Each list is capped with priority items first, then filtered by the query for highlighting
    /// and searched by the find text for paging. Keys are collected into the matching, context and
    /// spectate-context sets, and the optional inspector, spectate and follow-file results are
    /// attached to one revisioned snapshot.
    /// </summary>
    public InvestigationSnapshot Build(InvestigationRequest request, int generation, DiskSnapshot disk, ProcessSnapshot processes,
        NetworkSnapshot network, FileIoSnapshot fileIo, SessionActivity[] activity, DiskQueryPage? filePage, DiskEntry? selectedFile, DateTime now)
    {
        var q = request.Query;
        // The find text is a separate search that narrows only the paged process and connection
        // rows; it never feeds the matching set.
        var find = new FilterQuery { Text = request.Find.Trim() };
        // Resets the follow set when the target changes; the same check in BuildFollowFiles then
        // finds nothing to do within this build.
        if (request.Spectate != previousFollowTarget)
        {
            followedLifetimes.Clear();
            previousFollowTarget = request.Spectate;
        }
        // The observed path counts only while the current selection is that path's observed-file
        // key, so a leftover path from an earlier selection is ignored.
        string? observedPath = request.SelectedObservedPath is { Length: > 0 } observed && request.SelectedKey == ObservedFileKey(observed)
            ? observed : null;
        var watchedExecutable = request.Spectate is { Kind: SpectateKind.Application } watched
            ? NormalizeExecutable(watched.Identity) : null;
        // When the selection is a flow or an endpoint, collects the owning process keys so those
        // processes are kept ahead of others when the list is capped.
        var selectedOwners = network.Flows.Where(f => f.Key == request.SelectedKey || "endpoint:" + NetworkSceneLayout.EndpointKey(f) == request.SelectedKey)
            .Select(f => f.ProcessKey).OfType<string>().ToHashSet(StringComparer.Ordinal);

        // One snapshot → bounded independent lenses. Connections never substitute process rows, and process rows never contain files.
        var boundedProcesses = Prioritized(processes.Processes, ProcessLimit, p => p.Key == request.SelectedKey || ProcessSceneLayout.GroupKey(p) == request.SelectedKey || selectedOwners.Contains(p.Key)
            || request.Spectate is { Kind: SpectateKind.Process } target && target.Identity == p.Key
            || watchedExecutable != null && p.ExecutablePath != null && NormalizeExecutable(p.ExecutablePath).Equals(watchedExecutable, StringComparison.OrdinalIgnoreCase));
        // Re-applies the priority test to the kept processes so flows and file I/O owned by a
        // prioritized process are kept as well. For example, a spectated process keeps its
        // connections even when more than 50,000 flows arrive.
        var priorityProcessKeys = boundedProcesses.Where(p => p.Key == request.SelectedKey || ProcessSceneLayout.GroupKey(p) == request.SelectedKey || selectedOwners.Contains(p.Key)
            || request.Spectate is { Kind: SpectateKind.Process } target && target.Identity == p.Key
            || watchedExecutable != null && p.ExecutablePath != null && NormalizeExecutable(p.ExecutablePath).Equals(watchedExecutable, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        // Duplicate flow keys are collapsed to their first occurrence before capping.
        var boundedFlows = Prioritized(network.Flows.ToArray().DistinctBy(f => f.Key).ToArray(), FlowLimit,
            f => f.Key == request.SelectedKey || "endpoint:" + NetworkSceneLayout.EndpointKey(f) == request.SelectedKey || f.ProcessKey != null && priorityProcessKeys.Contains(f.ProcessKey));
        // File I/O priority also covers processes followed by earlier builds, the observed path
        // and, for a selected directory, every flow under it.
        var boundedFileIo = Prioritized(fileIo.Flows.ToArray().DistinctBy(f => f.Key).ToArray(), FlowLimit,
            f => (f.ProcessKey != null && (priorityProcessKeys.Contains(f.ProcessKey)
                || request.Spectate is { Kind: SpectateKind.Process } t && t.Identity == f.ProcessKey || followedLifetimes.Contains(f.ProcessKey)))
                || observedPath != null && f.Path.Equals(observedPath, StringComparison.OrdinalIgnoreCase)
                || selectedFile != null && (selectedFile.IsDirectory ? Paths.Under(f.Path, selectedFile.Path) : f.Path.Equals(selectedFile.Path, StringComparison.OrdinalIgnoreCase)));
        // Compares the incoming array lengths, before duplicates are removed, against the caps.
        bool limited = processes.Processes.Length > ProcessLimit || network.Flows.Length > FlowLimit || fileIo.Flows.Length > FlowLimit;
        // Only the first 512 activity records, in the order given, take part in filtering, the
        // inspector and spectating.
        var activityRecords = activity.Take(512).ToArray();
        // Per-process network rates are built only when the query has a network-rate clause. A
        // process whose flows are 100+50 and 20+0 bytes/s gets 170, but if any of its flows is
        // stale or has invalid rates it gets null.
        var rawRates = q.Clauses.Any(c => c.Field == FilterField.NetworkRate) ? boundedFlows.Where(f => f.ProcessKey != null)
            .GroupBy(f => f.ProcessKey!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.All(f => f.RatesValid && !f.IsStale)
            ? (double?)g.Sum(f => f.ReceiveBytesPerSecond + f.SendBytesPerSecond) : null, StringComparer.Ordinal) : null;
        var rows = boundedProcesses.Where(p => InvestigationFilter.Matches(q, p, network, now, rawRates)).ToArray();
        var connectionRows = boundedFlows.Where(f => InvestigationFilter.Matches(q, f)).ToArray();
        // An empty find text reuses the bounded arrays as they are, so paging and counts cover
        // every kept row.
        var searchedRows = find.Text.Length == 0 ? boundedProcesses : boundedProcesses.Where(p => InvestigationFilter.Matches(find, p, network, now)).ToArray();
        var searchedConnections = find.Text.Length == 0 ? boundedFlows : boundedFlows.Where(f => InvestigationFilter.Matches(find, f)).ToArray();
        // Matching activity is listed newest first.
        var activityRows = activityRecords.Where(a => InvestigationFilter.Matches(q, a)).OrderByDescending(a => a.Activity.ObservedUtc).ToArray();
        // Keys the query matches across processes, program groups, connections, endpoints,
        // activity, referenced entities and files; the view uses them to mark matches.
        var matching = new HashSet<string>(StringComparer.Ordinal);
        foreach (var process in rows) { matching.Add(process.Key); matching.Add(ProcessSceneLayout.GroupKey(process)); }
        foreach (var connection in connectionRows) { matching.Add(connection.Key); matching.Add("endpoint:" + NetworkSceneLayout.EndpointKey(connection)); }
        foreach (var result in activityRows)
        {
            matching.Add(ActivityKey(result));
            if (result.Activity.Reference?.EntityKey is { } entity) matching.Add(entity);
            if (result.Activity.Reference?.ProcessKey is { } owner) matching.Add(owner);
        }

        // File matches are evaluated only while a query is active and a folder is selected, and
        // entries with Id at or below zero are never considered.
        if (q.IsActive && disk.Root.Length > 0)
            foreach (var entry in disk.Entries.Where(f => f.Id > 0 && InvestigationFilter.Matches(q, f, disk.Status.Provisional)))
                matching.Add(FileKey(disk, entry));
        // Keys of directories and executable images that give visual context to matches without
        // matching themselves.
        var context = new HashSet<string>(StringComparer.Ordinal);
        // Disk snapshots are immutable; project exact-path lookup once, not once per visible row.
        if (!ReferenceEquals(previousEntries, disk.Entries))
        {
            // Builds a case-insensitive path index once per distinct entry array, keeping the
            // first entry for each path.
            indexedPaths = disk.Entries.Where(e => e.Id > 0).DistinctBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase);
            previousEntries = disk.Entries;
        }
        // The local copy is what the nested AddAncestors function captures.
        var byPath = indexedPaths;
        void AddAncestors(string path)
        {
            // Walks upward while the parent stays under the root. For C:\r\a\b\f.txt with root
            // C:\r, it visits C:\r\a\b, C:\r\a and C:\r, then stops at the root. Parents missing
            // from the index are skipped without ending the walk.
            for (var parent = Paths.Parent(path); parent.Length > 0 && Paths.Under(parent, disk.Root); parent = Paths.Parent(parent))
            {
                // A directory key already in the set means an earlier walk has added everything
                // above it, so the loop ends early.
                if (byPath.TryGetValue(parent, out var dir) && !context.Add(FileKey(disk, dir))) break;
                if (parent.Equals(disk.Root, StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        if (q.IsActive && disk.Root.Length > 0)
        {
            foreach (var entry in disk.Entries.Where(e => e.Id > 0 && matching.Contains(FileKey(disk, e)))) AddAncestors(entry.Path);
            // For each matching process, its executable's indexed entry is added as context along
            // with that executable's indexed ancestors under the root.
            foreach (var process in rows.Where(p => p.ExecutablePath != null)) { if (byPath.TryGetValue(process.ExecutablePath!, out var image)) context.Add(FileKey(disk, image)); AddAncestors(process.ExecutablePath!); }
        }

        // Spectate runs before BuildFollowFiles, and both run after the path index is refreshed,
        // because both read it.
        var spectate = Spectate(request.Spectate, boundedProcesses, boundedFlows, boundedFileIo, activityRecords, network, fileIo, matching, q.IsActive, now);
        var fileLens = BuildFollowFiles(request, disk, boundedProcesses, boundedFileIo, fileIo, limited, now);
        // Any capped list marks the spectate metrics partial, even if every instance reported
        // valid values.
        if (limited && spectate is not null) spectate = spectate with { Metrics = spectate.Metrics with { Partial = true } };
        // Keys linked to the spectated target, including the indexed entries for its executables
        // and for its file I/O paths.
        var spectateContext = new HashSet<string>(StringComparer.Ordinal);
        if (spectate is not null)
        {
            foreach (var process in spectate.Instances) { spectateContext.Add(process.Key); spectateContext.Add(ProcessSceneLayout.GroupKey(process)); }
            foreach (var connection in spectate.Connections) { spectateContext.Add(connection.Key); spectateContext.Add("endpoint:" + NetworkSceneLayout.EndpointKey(connection)); }
            foreach (var image in spectate.Instances.Where(p => p.ExecutablePath != null)) if (byPath.TryGetValue(image.ExecutablePath!, out var entry)) spectateContext.Add(FileKey(disk, entry));
            foreach (var flow in spectate.FileIo) if (byPath.TryGetValue(flow.Path, out var file)) spectateContext.Add(FileKey(disk, file));
        }
        InspectorSnapshot? inspector = null;
        if (request.SelectedKey.Length > 0)
        {
            var key = request.SelectedKey;
            // Falls back to the retained process when the selection is a process that has left the
            // current snapshot.
            var p = boundedProcesses.FirstOrDefault(p => p.Key == key) ?? (retainedProcess?.Key == key ? retainedProcess : null);
            // An explicit selected file takes precedence; otherwise the key is resolved by
            // scanning the disk entries, which only happens when a folder is selected.
            var file = selectedFile ?? (disk.Root.Length == 0 ? null : disk.Entries.FirstOrDefault(e => e.Id > 0 && FileKey(disk, e) == key));
            // Non-empty only when the selection is a program group key; its member processes then
            // pull in their flows and file I/O.
            var groupKeys = boundedProcesses.Where(p => ProcessSceneLayout.GroupKey(p) == key).Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
            var selectedEvents = activityRecords.Where(a => ActivityKey(a) == key).ToArray();
            var eventReference = selectedEvents.FirstOrDefault()?.Activity.Reference;
            // When the selection is an activity record, the process it references becomes the
            // inspected process if nothing else resolved.
            if (eventReference?.ProcessKey is { } owner && p is null) p = boundedProcesses.FirstOrDefault(candidate => candidate.Key == owner);
            // The related lists are each capped at 512 and draw only from the bounded arrays, so
            // an item dropped by capping never appears here.
            var relatedFiles = boundedFileIo.Where(f => f.ProcessKey == key || observedPath != null && f.Path.Equals(observedPath, StringComparison.OrdinalIgnoreCase) || file is not null && (file.IsDirectory ? Paths.Under(f.Path, file.Path) : f.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase)) || f.ProcessKey is not null && groupKeys.Contains(f.ProcessKey)).Take(512).ToArray();
            var relatedConnections = boundedFlows.Where(f => f.ProcessKey == key || f.Key == key || "endpoint:" + NetworkSceneLayout.EndpointKey(f) == key || f.ProcessKey is not null && groupKeys.Contains(f.ProcessKey) || eventReference?.FlowKey == f.Key).Take(512).ToArray();
            var relatedKeys = relatedFiles.Select(f => f.ProcessKey).Concat(relatedConnections.Select(f => f.ProcessKey)).OfType<string>().ToHashSet(StringComparer.Ordinal);
            var relatedProcesses = boundedProcesses.Where(q => relatedKeys.Contains(q.Key) || groupKeys.Contains(q.Key) || file is not null && q.ExecutablePath is { } path && (file.IsDirectory ? Paths.Under(path, file.Path) : path.Equals(file.Path, StringComparison.OrdinalIgnoreCase))).Take(512).ToArray();
            // A selected activity record shows only itself; otherwise events are gathered by
            // reference keys, by the observed path, or by path under the selected file when the
            // event's root is absent or equals the disk root. At most 200 are kept.
            var visibleEvents = selectedEvents.Length > 0 ? selectedEvents : activityRecords.Where(a => a.Activity.Reference?.EntityKey == key || a.Activity.Reference?.ProcessKey == key || a.Activity.Reference?.FlowKey == key || (observedPath != null && a.Activity.Path.Equals(observedPath, StringComparison.OrdinalIgnoreCase)) || (file is not null && (a.Root is null || a.Root.Equals(disk.Root, StringComparison.OrdinalIgnoreCase)) && (file.IsDirectory ? Paths.Under(a.Activity.Path, file.Path) : a.Activity.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase)))).Take(200).ToArray();
            // The first case that applies decides the label: a live process status, then
            // unscanned, cached or indexed file, observed path, program group, connections,
            // history, and finally unavailable.
            var state = p is not null ? InvestigationFilter.ProcessStatus(p, now) : file is { IsUnscanned: true } ? "Unscanned" : file is not null ? disk.Status.Provisional ? "Cached" : "Indexed" : observedPath is not null ? "Observed path · disk metadata unknown" : groupKeys.Count > 0 ? "Program group" : relatedConnections.Length > 0 ? "Observed connections" : visibleEvents.Length > 0 ? "Historical observation" : "Unavailable in current observations";
            // The filtered-out flag is set when a query is active and the selection is not among
            // its matches.
            inspector = new InspectorSnapshot(key, p, file, relatedProcesses, relatedConnections, relatedFiles, visibleEvents, state, q.IsActive && !matching.Contains(key), observedPath);
        }
        var fileMessage = disk.Root.Length == 0 ? "No folder selected" : filePage == null ? "Preparing indexed results…"
            : filePage.Partial ? $"{filePage.TotalMatches:N0} indexed matches · partial or cached coverage" : $"{filePage.TotalMatches:N0} indexed matches";
        // Pages are cut from the sorted searched rows using the request offsets and page size,
        // while the counts report the full searched lengths.
        return new InvestigationSnapshot(++revision, generation, now, request, SortProcesses(searchedRows, request).Skip(request.ProcessOffset).Take(request.PageSize).ToArray(),
            filePage?.Entries ?? [], SortConnections(searchedConnections, request).Skip(request.ConnectionOffset).Take(request.PageSize).ToArray(), activityRows,
            new InvestigationCounts(searchedRows.Length, filePage?.TotalMatches ?? 0, searchedConnections.Length, activityRows.Length), fileMessage, inspector,
            spectate, matching, context, spectateContext, limited, fileLens);
    }

    /// <summary>
    /// Updates the follow set for the current target and then, unless every file is shown, returns
    /// the follow target's flows filtered by the write or touch rule. It also returns their indexed
    /// file and ancestor keys and a coverage explanation. It returns null when there is no target
    /// or the mode is All.
    /// </summary>
    FollowFileLens? BuildFollowFiles(InvestigationRequest request, DiskSnapshot disk, ProcessEntity[] processes, FileIoFlow[] flows, FileIoSnapshot source, bool limited, DateTime now)
    {
        if (request.Spectate != previousFollowTarget) { followedLifetimes.Clear(); previousFollowTarget = request.Spectate; }
        var target = request.Spectate;
        if (target is null) return null;
        // Follow keys survive while they still appear as a bounded process or as the owner of a
        // bounded file flow, so a process that has exited stays followed while its flows remain.
        var retainedKeys = flows.Select(flow => flow.ProcessKey).Concat(processes.Select(process => process.Key)).OfType<string>().ToHashSet(StringComparer.Ordinal);
        followedLifetimes.RemoveWhere(key => !retainedKeys.Contains(key));
        // A process target follows its own key, while an application target adds every bounded
        // process at the same executable location until ProcessLimit keys are held.
        if (target.Kind == SpectateKind.Process) followedLifetimes.Add(target.Identity);
        else
        {
            var watched = NormalizeExecutable(target.Identity);
            foreach (var process in processes)
                if (process.ExecutablePath != null && NormalizeExecutable(process.ExecutablePath).Equals(watched, StringComparison.OrdinalIgnoreCase)
                    && followedLifetimes.Count < ProcessLimit) followedLifetimes.Add(process.Key);
        }
        // The All mode still keeps the follow set current above before returning, because Build
        // uses that set to prioritize file I/O.
        if (request.FollowFiles == FollowFileMode.All) return null;
        // Written mode needs at least one write. Touched mode accepts any counted operation, so
        // flows with all-zero counters never show.
        bool matches(FileIoFlow flow) => request.FollowFiles == FollowFileMode.Written
            ? flow.WriteCount > 0 : flow.ReadCount > 0 || flow.WriteCount > 0 || flow.OpenCount > 0 || flow.CloseCount > 0 || flow.FlushCount > 0 || flow.RenameCount > 0 || flow.DeleteCount > 0;
        // Newest observations come first, with the flow key breaking ties for a stable order.
        var filtered = flows.Where(flow => flow.ProcessKey is { } owner && followedLifetimes.Contains(owner) && matches(flow))
            .OrderByDescending(flow => flow.ObservedUtc).ThenBy(flow => flow.Key, StringComparer.Ordinal).ToArray();
        var paths = filtered.Select(flow => flow.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var fileKeys = new HashSet<string>(StringComparer.Ordinal);
        var ancestors = new HashSet<string>(StringComparer.Ordinal);
        int unresolvedPathCount = 0, outsideRootCount = 0;
        // A path missing from the index counts as unresolved, and it also counts as outside the
        // root if it lies outside the root, so one path can add to both counters.
        foreach (var path in paths)
        {
            if (indexedPaths.TryGetValue(path, out var file)) fileKeys.Add(FileKey(disk, file));
            else unresolvedPathCount++;
            if (disk.Root.Length == 0 || !Paths.Under(path, disk.Root)) { outsideRootCount++; continue; }
            // Unlike AddAncestors, this walk never stops early and adds every indexed ancestor up
            // to the root.
            for (var parent = Paths.Parent(path); parent.Length > 0 && Paths.Under(parent, disk.Root); parent = Paths.Parent(parent))
            {
                if (indexedPaths.TryGetValue(parent, out var directory)) ancestors.Add(FileKey(disk, directory));
                if (parent.Equals(disk.Root, StringComparison.OrdinalIgnoreCase)) break;
            }
        }
        // The trace is fresh when it was sampled within the last three seconds and not later than
        // now.
        bool fresh = source.SampledUtc is { } sampled && sampled <= now && now - sampled <= TimeSpan.FromSeconds(3);
        bool traceUnavailable = source.Error is not null || !fresh || source.Mode.Contains("unavailable", StringComparison.OrdinalIgnoreCase);
        // Any lost, dropped or unresolved records, a disabled or stale trace, a full follow set or
        // a stale listed flow marks the lens limited.
        bool isLimited = limited || followedLifetimes.Count >= ProcessLimit || source.LostEvents > 0 || source.DroppedRecords > 0 || source.UnresolvedPaths > 0 || !source.Enabled
            || traceUnavailable || filtered.Any(flow => flow.IsStale);
        // Checked in this order: tracing off, then unavailable or stale, then no paths, then the
        // path count.
        var explanation = !source.Enabled ? "File tracing is off or paused. Enable it from the File I/O chip in the status bar to observe attributed requests."
            : traceUnavailable ? "File tracing unavailable or stale; only retained observations are shown."
            : paths.Length == 0 ? "No matching attributed requests in retained observations. This does not prove no file activity."
            : $"{paths.Length:N0} observed paths · retained attributed requests";
        if (source.Error is not null) explanation += " " + source.Error;
        if (source.LostEvents > 0 || source.DroppedRecords > 0 || source.UnresolvedPaths > 0 || limited)
            explanation += " Coverage is incomplete: observations were lost, unresolved, or limited.";
        // The follow set is copied so that later builds changing it leave this lens unchanged.
        return new FollowFileLens(request.FollowFiles, explanation, filtered, fileKeys, ancestors, new HashSet<string>(followedLifetimes, StringComparer.Ordinal),
            isLimited, unresolvedPathCount, outsideRootCount);
    }

    /// <summary>
    /// Returns the input array itself when it fits. Otherwise it keeps priority records first and
    /// then fills the remaining slots with the rest, each group in its original order. For example,
    /// with limit 3 and records A, B*, C, D*, E (starred = priority), the result is B, D, A.
    /// </summary>
    static T[] Prioritized<T>(T[] records, int limit, Func<T, bool> priority)
    {
        if (records.Length <= limit) return records;
        var selected = new List<T>(limit);
        // If priority records alone reach the limit, the remaining records are never added.
        foreach (var record in records) if (priority(record)) { selected.Add(record); if (selected.Count == limit) return selected.ToArray(); }
        foreach (var record in records) if (!priority(record)) { selected.Add(record); if (selected.Count == limit) break; }
        return selected.ToArray();
    }

    /// <summary>
    /// Finds the target's instances, sums their fresh per-process metrics with the network and file
    /// rates of their flows, and records a rolling history. It returns the last live metrics once a
    /// process target has exited.
    /// </summary>
    SpectateSnapshot? Spectate(SpectateTarget? target, ProcessEntity[] processes, NetworkFlow[] networkFlows,
        FileIoFlow[] ioFlows, SessionActivity[] activity, NetworkSnapshot network, FileIoSnapshot fileIo,
        HashSet<string> matches, bool filtered, DateTime now)
    {
        // A new target discards the retained process, last live metrics and history so that values
        // from the old target never carry over.
        if (target != previousTarget)
        {
            retainedProcess = null;
            lastLiveMetrics = null;
            history.Clear();
            previousTarget = target;
        }
        if (target is null) return null;
        ProcessEntity[] instances;
        string state;
        if (target.Kind == SpectateKind.Process)
        {
            var current = processes.FirstOrDefault(p => p.Key == target.Identity);
            if (current is not null) retainedProcess = current;
            instances = current is not null ? [current] : retainedProcess is not null ? [retainedProcess] : [];
            // Exited applies when the shown instance, current or retained, has an exit time; a
            // process that is gone without one reads Unavailable.
            state = instances.FirstOrDefault()?.ExitedUtc is not null ? "Exited" : current is null ? "Unavailable" : InvestigationFilter.ProcessStatus(current, now);
        }
        else
        {
            var identity = NormalizeExecutable(target.Identity);
            // An application target counts only running processes whose normalized executable path
            // equals the target's, compared case-insensitively.
            instances = processes.Where(p => p.ExitedUtc is null && p.ExecutablePath is { } location && NormalizeExecutable(location).Equals(identity, StringComparison.OrdinalIgnoreCase)).ToArray();
            state = instances.Length == 0 ? "Waiting for matching instances" : instances.Length + " running · same executable location";
        }
        var keys = instances.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
        var connections = networkFlows.Where(f => f.ProcessKey is { } owner && keys.Contains(owner)).ToArray();
        var io = ioFlows.Where(f => f.ProcessKey is { } owner && keys.Contains(owner)).ToArray();
        // Application targets also pick up activity referencing the same executable, even from
        // processes not currently running. At most 200 records are kept.
        var spectateActivities = activity.Where(a => a.Activity.Reference?.ProcessKey is { } owner && keys.Contains(owner)
            || target.Kind == SpectateKind.Application && a.Activity.Reference?.ExecutablePath is { } location
            && NormalizeExecutable(location).Equals(NormalizeExecutable(target.Identity), StringComparison.OrdinalIgnoreCase)).Take(200).ToArray();
        bool active = state is not "Unavailable" and not "Exited" && instances.Length > 0;
        // Returns null when the target is inactive or no instance supplied a value. For example,
        // CPU readings of 12 and null over two instances sum to 12.
        double? Sum(Func<ProcessEntity, double?> value) =>
            active ? instances.Select(value).Where(v => v is not null).ToArray() is { Length: > 0 } values ? values.Sum(v => v!.Value) : null : null;
        // A sample is fresh when it is at most two seconds old and not later than now.
        bool Fresh(DateTime? sample) => sample is { } value && value <= now && now - value <= TimeSpan.FromSeconds(2);
        double? cpu = Sum(p => p.CpuValid && Fresh(p.CpuSampledUtc) ? p.CpuPercent : null);
        double? memory = Sum(p => p.MemoryValid && Fresh(p.MemorySampledUtc) ? p.WorkingSet : null);
        double? disk = Sum(p => p.Io is { Valid: true } metrics && Fresh(metrics.SampledUtc) ? metrics.ReadBytesPerSecond + metrics.WriteBytesPerSecond + metrics.OtherBytesPerSecond : null);
        ProcessGpuMetrics[] gpus = [.. instances.Where(p => p.Gpu is { Valid: true } gpu && Fresh(gpu.SampledUtc)).Select(p => p.Gpu!)];
        // Reports the busiest engine across all fresh GPU readings of all instances rather than a
        // sum.
        double? gpu = active && gpus.Length > 0 ? ProcessGpuMetrics.BusiestEngine(gpus.SelectMany(g => g.Engines)) : null;
        var networkRates = connections.Where(f => f.RatesValid && !f.IsStale).ToArray();
        var fileRates = io.Where(f => f.RatesValid && !f.IsStale).ToArray();
        // Network rates count only when tracing is on, traffic is available and fresh, and either
        // there are no connections or at least one connection has valid, current rates.
        bool hasNetwork = active && network.Enabled && network.TrafficAvailable && Fresh(network.SampledUtc) && (connections.Length == 0 || networkRates.Length > 0);
        bool hasDisk = active && fileIo.Enabled && Fresh(fileIo.SampledUtc) && (io.Length == 0 || fileRates.Length > 0);
        // Any instance with an invalid or stale reading, missing traffic or disk data, lost or
        // dropped events, or a flow without usable rates marks the metrics partial.
        bool partial = instances.Any(p => !p.CpuValid || !p.MemoryValid || !Fresh(p.CpuSampledUtc) || !Fresh(p.MemorySampledUtc)
            || p.Gpu?.Valid != true || p.Io?.Valid != true) || !hasNetwork || !hasDisk
            || network.LostEvents > 0 || fileIo.LostEvents > 0 || fileIo.DroppedRecords > 0 || networkRates.Length != connections.Length || fileRates.Length != io.Length;
        double? receive = hasNetwork ? networkRates.Sum(f => f.ReceiveBytesPerSecond) : null;
        double? send = hasNetwork ? networkRates.Sum(f => f.SendBytesPerSecond) : null;
        double? read = hasDisk ? fileRates.Sum(f => f.ReadBytesPerSecond) : null;
        double? write = hasDisk ? fileRates.Sum(f => f.WriteBytesPerSecond) : null;
        var measured = new SpectateMetrics(cpu, gpu, memory, disk, receive, send, read, write, partial);
        if (active) lastLiveMetrics = measured;
        // The history keeps the values measured in this build, while the returned metrics switch
        // to the last live values once the target has exited.
        var displayed = measured;
        if (state == "Exited" && lastLiveMetrics is not null) measured = lastLiveMetrics;
        // A sample is added only when at least 250 ms have passed since the newest one, so rapid
        // builds do not crowd the history.
        if (history.Count == 0 || now - history.Last().SampledUtc >= TimeSpan.FromMilliseconds(250))
            history.Enqueue(new SpectateSample(now, displayed));
        while (history.Count > 120 || (history.TryPeek(out var old) && now - old.SampledUtc > TimeSpan.FromSeconds(30))) history.Dequeue();
        // The final flag is true when a query is active and none of the instances matched it.
        return new SpectateSnapshot(target, state, instances, measured, [.. history], connections.Take(512).ToArray(), io.Take(512).ToArray(),
            spectateActivities, filtered && !instances.Any(p => matches.Contains(p.Key)));
    }

    /// <summary>
    /// Name, path and status sort as case-insensitive text; the other fields sort as numbers, with
    /// the process key breaking ties so paging stays stable.
    /// </summary>
    internal static IEnumerable<ProcessEntity> SortProcesses(IEnumerable<ProcessEntity> values, InvestigationRequest request)
    {
        var field = request.ProcessSortField; bool desc = request.ProcessDescending;
        bool text = field is FilterField.Name or FilterField.Path or FilterField.Status;
        Func<ProcessEntity, string> tf = field == FilterField.Path ? p => p.ExecutablePath ?? ""
            : field == FilterField.Status ? p => p.ExitedUtc is not null ? "Exited" : "Live"
            : p => p.Name;
        // Invalid readings map to -1, so they sort below every real value in ascending order;
        // fields not listed fall back to the process id.
        Func<ProcessEntity, double> nf = field switch { FilterField.Pid => p => p.Pid, FilterField.Cpu => p => p.CpuValid ? p.CpuPercent : -1, FilterField.Gpu => p => p.Gpu is { Valid: true } gpu ? gpu.BusyPercent : -1, FilterField.Memory => p => p.MemoryValid ? p.WorkingSet : -1, FilterField.IoRate => p => p.Io is { Valid: true } io ? io.ReadBytesPerSecond + io.WriteBytesPerSecond + io.OtherBytesPerSecond : -1, _ => p => p.Pid };
        return text ? (desc ? values.OrderByDescending(tf, StringComparer.OrdinalIgnoreCase) : values.OrderBy(tf, StringComparer.OrdinalIgnoreCase)).ThenBy(p => p.Key)
            : desc ? values.OrderByDescending(nf).ThenBy(p => p.Key) : values.OrderBy(nf).ThenBy(p => p.Key);
    }

    /// <summary>
    /// Files sort like the other lists: text fields case-insensitively, sizes and times as
    /// numbers with an unknown time below every real one, and the path breaking ties so paging
    /// stays deterministic. Without a sort field the list goes by path.
    /// </summary>
    internal static IEnumerable<DiskEntry> SortDisk(IEnumerable<DiskEntry> values, InvestigationRequest request)
    {
        var field = request.SortField; bool desc = request.Descending;
        bool text = field is not (FilterField.Size or FilterField.Modified);
        // For the type field, "file" sorts before "folder" in ascending order.
        Func<DiskEntry, string> tf = field switch { FilterField.Name => e => e.Name, FilterField.Extension => e => Path.GetExtension(e.Name), FilterField.Type => e => e.IsDirectory ? "folder" : "file", _ => e => e.Path };
        // Unscanned sizes and unknown times both map to -1.
        Func<DiskEntry, double> nf = field == FilterField.Size ? e => e.IsUnscanned ? -1 : e.TotalBytes : e => e.ModifiedUtc?.Ticks ?? -1;
        return text ? (desc ? values.OrderByDescending(tf, StringComparer.OrdinalIgnoreCase) : values.OrderBy(tf, StringComparer.OrdinalIgnoreCase)).ThenBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            : (desc ? values.OrderByDescending(nf) : values.OrderBy(nf)).ThenBy(e => e.Path, StringComparer.OrdinalIgnoreCase);
    }

    internal static IEnumerable<NetworkFlow> SortConnections(IEnumerable<NetworkFlow> values, InvestigationRequest request)
    {
        var field = request.ConnectionSortField; bool desc = request.ConnectionDescending;
        // Owner, country and other text fields compare case-insensitively, while ports, pid and
        // rates compare as numbers.
        bool text = field is FilterField.Name or FilterField.Status or FilterField.Protocol or FilterField.RemoteAddress or FilterField.Country or FilterField.Owner;
        Func<NetworkFlow, string> tf = field switch { FilterField.Protocol => f => f.Protocol, FilterField.RemoteAddress => f => IpPlaces.AddressSortKey(f.RemoteAddress), FilterField.Status => f => f.State, FilterField.Country => f => f.Place?.Country ?? "", FilterField.Owner => f => f.Place?.Owner ?? "", _ => f => f.ProcessName };
        // The fallback sums the receive and send rates without checking validity or staleness,
        // unlike the two single-rate fields.
        Func<NetworkFlow, double> nf = field switch { FilterField.Pid => f => f.Pid, FilterField.LocalPort => f => f.LocalPort, FilterField.RemotePort => f => f.RemotePort, FilterField.ReceiveRate => f => f.RatesValid && !f.IsStale ? f.ReceiveBytesPerSecond : -1, FilterField.SendRate => f => f.RatesValid && !f.IsStale ? f.SendBytesPerSecond : -1, _ => f => f.ReceiveBytesPerSecond + f.SendBytesPerSecond };
        // For text sorts, rows with an empty sort value go after all rows with a value in either
        // direction, because false orders before true; numeric sorts do not use this step.
        var firstOrder = values.OrderBy(f => tf(f).Length == 0);
        return text ? (desc ? firstOrder.ThenByDescending(tf, StringComparer.OrdinalIgnoreCase) : firstOrder.ThenBy(tf, StringComparer.OrdinalIgnoreCase)).ThenBy(f => f.Key)
            : desc ? values.OrderByDescending(nf).ThenBy(f => f.Key) : values.OrderBy(nf).ThenBy(f => f.Key);
    }
}
