/*
 * Keeps a searchable in-memory index of each fixed NTFS drive and answers clients over a local
 * named pipe. Start lists the drives and launches two background tasks: the index loop, which
 * fills and refreshes each Drive, and the pipe server, which hands every connection to its own
 * handler. Drive state, the configuration and the update task are read and written under gate.
 * Per-client search bookkeeping and paging continuations live under requestsGate, and each
 * volume's journal reads are serialized by its Drive.Sync. Searches, change listings and file
 * checks run while impersonating the client, so replies only contain paths that client could reach
 * itself.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// One service that keeps an in-memory index of each drive. It reads every change from a moment
/// before the first listing, so a file can never be missed.
/// </summary>
public sealed partial class IndexEngine : IDisposable {
    /// <summary>
    /// Sent in every reply so a client can see which request kinds and reply fields this service
    /// supports before using them.
    /// </summary>
    public static readonly string[] Features = ["list2", "changes", "search2", "search3", "search4", "search5", "search-revision", "search-dates", "query-syntax"];
    /// <summary>
    /// Per-volume state. Built turns true after the first completed build. NeedsRebuild is set when
    /// catching up with the journal fails. DatesReady says whether modified times can be searched.
    /// State is display text, and any value starting with "live" counts as searchable everywhere it
    /// is tested.
    /// </summary>
    private sealed class Drive {
        public Drive() { }
        /// <summary>
        /// Compared case-insensitively with Path.GetPathRoot results, so it must hold a root such
        /// as "C:\".
        /// </summary>
        public required string Root;
        public NtfsVolume Volume;
        public VolumeIndex Index;
        public bool DatesReady;
        public bool NeedsRebuild;
        public bool Built;
        public string State = "waiting";
        /// <summary>
        /// Locked by the change-listing request around its journal reads, so concurrent readers of
        /// one volume's journal take turns.
        /// </summary>
        public readonly object Sync = new();
        /// <summary>
        /// Files whose modified time must be read again; PendingSet holds the same ids so each file
        /// is queued at most once.
        /// </summary>
        public readonly Queue<ulong> PendingDates = new();
        public readonly HashSet<ulong> PendingSet = [];
    }

    /// <summary>
    /// Folder the tray executable is launched from.
    /// </summary>
    private readonly string folder;
    private readonly CancellationTokenSource stop = new();
    private readonly List<Drive> drives = [];
    /// <summary>
    /// One lock gives the new snapshot and catch-up through the same journal record a single
    /// ordered history: reading either side of the swap alone misses those changes.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Serializes configuration changes to date search so two requests cannot interleave.
    /// </summary>
    private readonly object searchConfigurationGate = new();
    private readonly SemaphoreSlim listing = new(1, 1);
    /// <summary>
    /// Replaced as a whole rather than edited, so a reader sees either the old or the new
    /// configuration, never a mix.
    /// </summary>
    private volatile IndexServiceConfig config;
    private Task worker, server;
    /// <summary>
    /// Upper bound on queued date repairs done by one catch-up pass, so a burst of changes is
    /// spread over several passes.
    /// </summary>
    private const int RepairsPerPass = 8192;
    /// <summary>
    /// Once this many distinct files await a date repair, the catch-up gives up and the drive is
    /// marked for a full rebuild instead.
    /// </summary>
    private const int PendingDateLimit = 65536;

    /// <summary>
    /// Lets a newer search from the same client, or an explicit cancel naming RequestId, stop this
    /// search.
    /// </summary>
    private sealed record ActiveSearch(string Request, CancellationTokenSource Cancellation);
    /// <summary>
    /// Stored under a random cursor handed to "search5" clients. Raw is the search's own
    /// continuation cursor, which never leaves the service. Seen orders entries for eviction, and
    /// Allocation is released whenever the entry is removed.
    /// </summary>
    private sealed record SearchContinuation(
        string Client,
        string QueryToken,
        string Revision,
        int Offset,
        string Raw,
        long Seen,
        SearchOrderCache.Reservation Allocation);

    /// <summary>
    /// Guards activeSearches, latestSearches, requestClock, continuations and searchesDisposed.
    /// </summary>
    private readonly object requestsGate = new();
    private readonly Dictionary<string, ActiveSearch> activeSearches = [];
    /// <summary>
    /// Per client key, the highest request sequence seen and the logical time it arrived, used to
    /// turn away out-of-order older searches.
    /// </summary>
    private readonly Dictionary<string, (long Sequence, long Seen)> latestSearches = [];
    /// <summary>
    /// Logical clock incremented under requestsGate; its values order clients and continuations
    /// from least to most recently used.
    /// </summary>
    private long requestClock;
    /// <summary>
    /// Random per service instance and part of every revision hash, so cursors from an earlier run
    /// never match this one.
    /// </summary>
    private readonly string searchEpoch = Guid.NewGuid().ToString("N");
    private readonly Dictionary<string, SearchContinuation> continuations = new(StringComparer.Ordinal);
    private readonly Func<string, bool> accessForBenchmarks;
    /// <summary>
    /// Most continuations kept at once; the least recently used ones are removed to make room.
    /// </summary>
    private const int ContinuationLimit = 512;
    /// <summary>
    /// A raw cursor longer than this is not stored, and that page is returned without a
    /// continuation cursor.
    /// </summary>
    private const int RawCursorLimit = 8192;
    /// <summary>
    /// Set once continuations are cleared on shutdown; from then on no new continuation memory is
    /// reserved.
    /// </summary>
    private bool searchesDisposed;
    /// <summary>
    /// Both update fields are read and written under gate; updateState is shown as the overall
    /// state while it is set.
    /// </summary>
    private Task updating;
    private string updateState;

    /// <summary>
    /// Loads the installed configuration, which supplies the permitted users and the date-search
    /// setting.
    /// </summary>
    public IndexEngine(string folder) { this.folder = folder; config = IndexServiceConfig.LoadInstalled(); }

    /// <summary>
    /// Lowering the priority may fail and is ignored. Only fixed, ready NTFS drives are indexed,
    /// and a drive that throws IOException while being checked is left out.
    /// </summary>
    public void Start() {
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal; } catch (System.ComponentModel.Win32Exception) { }
        foreach (var drive in DriveInfo.GetDrives())
            try { if (drive.DriveType == DriveType.Fixed && drive.IsReady && drive.DriveFormat == "NTFS") drives.Add(new Drive { Root = drive.RootDirectory.FullName }); }
            catch (System.IO.IOException) { }
        // The server starts before the index loop, so clients can connect and read "indexing"
        // states while the drives are still being read.
        server = Task.Run(() => ServeAsync(stop.Token));
        worker = Task.Run(() => IndexLoop(stop.Token));
    }

    /// <summary>Deletes old program copies a minute from now unless an update is still running.</summary>
    public void CleanUpLater() => Task.Run(async () => {
        // Stopping the service cancels the delay, and then nothing is deleted.
        try { await Task.Delay(TimeSpan.FromMinutes(1), stop.Token); }
        catch (OperationCanceledException) { return; }
        // Checked under gate because BeginUpdate replaces the update task under the same lock.
        lock (gate) if (updating is { IsCompleted: false }) return;
        IndexServiceSetup.CleanOldCopies(AppContext.BaseDirectory); });

    /// <summary>
    /// Rebuilds one drive's index from a full listing. With dates enabled, the listing also carries
    /// modified times and is followed by a journal catch-up.
    /// </summary>
    private void Rebuild(Drive drive, CancellationToken token) {
        var timer = Stopwatch.StartNew();
        bool dates;
        // The date setting is read once so the whole build uses one value, even if the
        // configuration changes meanwhile.
        lock (gate) dates = config.SearchDates;
        // A refresh of a built index that already had dates keeps DatesReady, so date searches
        // continue during the rebuild. Otherwise date searching stops until the rebuild completes.
        lock (gate) { drive.State = drive.Built ? "live · refreshing" : "indexing"; if (!dates || !drive.Built || !drive.Index.DatesEnabled) drive.DatesReady = false; drive.NeedsRebuild = false; }
        // The listing reads every modified time again, so queued repairs from before are no longer
        // needed.
        drive.PendingDates.Clear(); drive.PendingSet.Clear();
        bool cold = !drive.Built;
        if (dates) {
            // Starting now rather than at the last change we applied: whatever is missing between
            // the listing and the first catch-up is covered by the same duplicate check.
            drive.Volume.ResetJournalPosition();
            // Only the first name of each entry is indexed, and entries without any name are
            // skipped; the modified time is stored as file-time ticks.
            drive.Index.Build(each => drive.Volume.Layout(false, entry => {
                if (entry.Names.Length == 0) return;
                LayoutName name = entry.Names[0];
                each(new UsnEntry(entry.File, name.Parent, name.Name, entry.IsDirectory, 0, 0, 0,
                    SearchDateMetadata.FileTimeTicks(entry.Modified)));
            }, token), fallback: true);
        } else drive.Index.Build(each => drive.Volume.Enumerate(each, token));
        // A failed catch-up leaves the drive marked for another rebuild, and DatesReady stays
        // false below.
        if (dates && !CatchUp(drive)) lock (gate) drive.NeedsRebuild = true;
        // The first build compacts the large object heap once in a blocking collection, returning
        // the memory the initial listing used; later refreshes use a cheaper non-blocking
        // collection.
        if (cold) {
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
        } else GC.Collect(2, GCCollectionMode.Forced, blocking: false);
        // The setting is read again here because it may have been turned off during the build.
        // Dates become ready only if they were on at the start, are still on, and the catch-up
        // succeeded. The state becomes, for example, "live · read in 12.3 s".
        lock (gate) { if (!config.SearchDates) drive.Index.DisableDates(); drive.DatesReady = dates && config.SearchDates && !drive.NeedsRebuild; drive.Built = true; drive.State = $"live · read in {timer.Elapsed.TotalSeconds:0.0} s"; }
    }

    /// <summary>Brings the index up to the journal's last position, repairing names that only resolved once their folder arrived.</summary>
    private bool CatchUp(Drive drive, int repairs = RepairsPerPass) {
        // Applies every new journal record to the index. Records that need a date repair get their
        // modified time cleared and the file queued. Then up to repairs queued files are repaired.
        // Returns false, after clearing the queue and marking the drive for a rebuild, when the
        // journal read fails or the queue overflowed.
        var index = drive.Index;
        bool overflow = false;
        if (!drive.Volume.ReadChanges(entry => {
            index.Apply(entry);
            if (!index.DatesEnabled || !SearchDateMetadata.NeedsRepair(entry)) return;
            index.RepairModified(entry.File, 0);
            // After the limit is reached, later records are still applied but no longer queued,
            // and the pass fails once reading ends.
            if (drive.PendingSet.Count >= PendingDateLimit) { overflow = true; return; }
            if (drive.PendingSet.Add(entry.File)) drive.PendingDates.Enqueue(entry.File);
        }) || overflow) {
            drive.PendingDates.Clear(); drive.PendingSet.Clear();
            lock (gate) { drive.DatesReady = false; drive.NeedsRebuild = true; }
            return false;
        }
        // The limit is tested before dequeuing, so with repairs set to 0 the queue is left
        // untouched.
        for (int i = 0; i < repairs && drive.PendingDates.TryDequeue(out var file); i++) {
            drive.PendingSet.Remove(file);
            SearchDateMetadata.Repair(index, file, SearchDateMetadata.Read);
        }
        return true;
    }

    /// <summary>Full control goes only to the local system account; the listed accounts may read and write, and network logons are denied.</summary>
    public static PipeSecurity PipeSecurityFor(IEnumerable<string> users) {
        // Rule order: full control for the local system account, read and write rights for each
        // listed account, then full denial for network logons. A user entry that is not a valid
        // SID string is skipped.
        PipeSecurity security = new();
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        const PipeAccessRights read = PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize;
        foreach (var sid in users) try { security.AddAccessRule(new(new SecurityIdentifier(sid), read, System.Security.AccessControl.AccessControlType.Allow)); } catch (ArgumentException) { }
        security.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        return security;
    }

    /// <summary>
    /// Keeps one listening instance, up to 8 at once. After each connection the handler runs in the
    /// background and the loop creates the next instance immediately. A creation failure waits one
    /// second and retries; cancellation ends the loop.
    /// </summary>
    private async Task ServeAsync(CancellationToken token) {
        // Built once, so the user list present when the server starts applies to every pipe
        // instance.
        PipeSecurity denied = PipeSecurityFor(config.Users);
        while (!token.IsCancellationRequested) {
            NamedPipeServerStream pipe;
            try {
                pipe = NamedPipeServerStreamAcl.Create("BrariVo.Index", PipeDirection.InOut, 8,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 65536, denied);
            } catch (System.IO.IOException) { await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false); continue; }
            try { await pipe.WaitForConnectionAsync(token).ConfigureAwait(false); }
            catch (OperationCanceledException) { pipe.Dispose(); break; }
            _ = Task.Run(() => Answer(pipe, token));
        }
    }

    /// <summary>
    /// Finds the drive holding a path by comparing roots: for "d:\data\x" GetPathRoot gives "d:\",
    /// which matches "D:\". Drives that have no index or no volume are never returned.
    /// </summary>
    private Drive DriveOf(string folder) {
        var root = Path.GetPathRoot(folder);
        return drives.FirstOrDefault(d => d.Index != null && d.Volume != null && string.Equals(d.Root, root, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replies are newline-delimited JSON, one object per line, flushed right away so the client
    /// can read each reply as soon as it is written.
    /// </summary>
    private static async Task WriteLine(Stream pipe, IndexReply reply, CancellationToken token) {
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply) + "\n"), token).ConfigureAwait(false);
        await pipe.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists journal changes under a folder, starting from a client cursor that names a volume and
    /// a journal position. Replies carry the cursor to continue from, and More when further changes
    /// remain.
    /// </summary>
    private IndexReply Changes(IndexRequest request, NamedPipeServerStream pipe) {
        string root;
        try { root = Paths.Normalize(request.Query); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException) {
            // The requested folder could not be normalized, so no drive lookup is attempted.
            return Reply("changes", [], 0, false, "unavailable: not a folder");
        }
        var drive = DriveOf(root);
        if (drive?.Volume == null || drive.Index == null)
            return Reply("changes", [], 0, false, "unavailable: not an indexed drive");
        // Without a readable cursor there is no position to read from.
        if (!JournalChanges.TryParse(request.Cursor, out ulong volume, out long usn))
            return Reply("changes", [], 0, false, "unavailable: no cursor");
        // A rebuild can hold this volume's journal for minutes: answer with an empty, resumable
        // reply rather than waiting, since the client asks again shortly anyway.
        if (!Monitor.TryEnter(drive.Sync, TimeSpan.FromMilliseconds(500)))
            return Reply("changes", [], 0, false, "busy") with { Cursor = request.Cursor, Changes = [] };
        List<UsnEntry> records = [];
        (long Resume, bool More)? page;
        try {
            // Applies pending records first, without date repairs, so paths are resolved against
            // the latest names.
            if (!CatchUp(drive, repairs: 0))
                return Reply("changes", [], 0, false, "busy") with { Cursor = request.Cursor, Changes = [] };
            // Reads at most 4096 records starting at the client's position.
            page = drive.Volume.ReadFrom(volume, usn, 4096, records.Add);
        } catch (System.ComponentModel.Win32Exception e) {
            return Reply("changes", [], 0, false, "unavailable: " + e.Message);
        } finally { Monitor.Exit(drive.Sync); }
        // A null page is reported with Gap set and no changes.
        if (page == null) return Reply("changes", [], 0, false) with { Gap = true, Changes = [] };
        var (end, journalMore) = page.Value;
        List<IndexChange> changes = [];
        // Set by Resolve when it stops partway; the next cursor then resumes there instead of at
        // the page end, and More is set.
        long? resumeAt = null;
        // Resolve while still impersonating the client: answers must never reveal a path the
        // client could not have opened for itself, which the index cannot check.
        pipe.RunAsClient(() => changes = JournalChanges.Resolve(records, drive.Index.PathOfFile,
            root, VolumeListing.CanList, usn, out resumeAt));
        // With resumeAt null, the cursor moves to the end of the page that was read.
        return Reply("changes", [], 0, false) with {
            Cursor = JournalChanges.Cursor(volume, resumeAt ?? end), Changes = [.. changes],
            More = journalMore || resumeAt != null };
    }

    /// <summary>
    /// The update is performed in the service, which already runs with enough rights to replace
    /// its own executable; the client only asks and follows the returned status.
    /// </summary>
    private IndexReply BeginUpdate(string channel) {
        // Starts an update only when none is running, so repeated requests cannot start a second
        // one. An unknown channel name falls back to "stable".
        lock (gate) if (updating == null || updating.IsCompleted) {
            updateState = "checking for an update";
            updating = Task.Run(() => UpdateAsync(UpdateService.Channels.Contains(channel) ? channel : "stable"));
        }
        return Reply("update", [], 0, false);
    }

    /// <summary>
    /// Builds the common reply. Drive figures and states are copied under gate so one reply is
    /// consistent. The overall state is the explicit state if given, else the update state, else
    /// "live" when every drive state starts with "live", otherwise "indexing". With no drives the
    /// test passes, so the state is "live".
    /// </summary>
    private IndexReply Reply(string op, IndexHitWire[] hits, int total, bool capped, string state = null) {
        IndexDrive[] drives;
        string updateState;
        bool searchDates;
        string datesState;
        lock (gate) {
            drives = this.drives.Select(d => new IndexDrive(d.Root, d.Index?.Count ?? 0,
                d.Index?.Changes ?? 0, d.Index?.BuiltUtc ?? DateTime.MinValue, DriveState(d),
                !config.SearchDates ? "off" : d.DatesReady ? "ready" : "warming")).ToArray();
            updateState = this.updateState;
            searchDates = config.SearchDates;
            datesState = DatesState();
        }
        return new IndexReply(op, hits, total, capped, drives,
            AppVersion.Number, state ?? updateState ?? (drives.All(d => d.State.StartsWith("live", StringComparison.Ordinal)) ? "live" : "indexing"),
            Environment.WorkingSet, Features, null, null, false, false, 0, false, datesState, searchDates, "", "", false, null, true, true, false, null, "");
    }

    /// <summary>Reports whether every drive's dates are ready for searching.</summary>
    private string DatesState() {
        // With dates on but no drives, the result is "warming", since the count test fails.
        if (!config.SearchDates) return "off";
        bool complete = drives.Count > 0 && drives.All(d => d.Index != null && d.DatesReady);
        return complete ? "ready" : "warming";
    }

    /// <summary>
    /// Adds progress to the stored state text, for example "indexing · 1,234,567 names read" while
    /// reading, or "live · read in 12.3 s · 42 changed dates being read" while repairs are queued.
    /// </summary>
    private static string DriveState(Drive d) {
        var index = d.Index;
        if (d.State == "indexing" && index != null && index.Reading > 0) return $"indexing · {index.Reading:N0} names read";
        int pending = d.PendingSet.Count;
        if (pending <= 0 || !d.State.StartsWith("live", StringComparison.Ordinal)) return d.State;
        return d.State + $" · {pending:N0} changed dates being read";
    }

    internal TimeSpan SearchExecutionLimit { get; set; } = TimeSpan.FromSeconds(30);
    private IndexReply Search(IndexRequest request, NamedPipeServerStream pipe, CancellationToken cancellation)
        => SearchCore(request, pipe, cancellation);

    internal Action<SearchPreparationProgress> SearchProgress { get; set; }
    /// <summary>
    /// Builds an engine over indexes that are already built. These drives have no volume, so change
    /// listings never find them. The access delegate, when given, replaces both access checks used
    /// during searches.
    /// </summary>
    internal IndexEngine(string folder, VolumeIndex[] testIndexes, Func<string, bool> accessForBenchmarks = null) {
        this.accessForBenchmarks = accessForBenchmarks;
        this.folder = folder; config = new(Array.Empty<string>(), new Dictionary<string, string>(), true);
        foreach (var d in testIndexes) drives.Add(new Drive { Root = d.Root, Index = d, DatesReady = d.DatesEnabled, State = "live" });
    }

    /// <summary>
    /// Callers hold requestsGate; the entry's memory reservation is released along with it.
    /// </summary>
    private void RemoveContinuation(string cursor) {
        if (continuations.Remove(cursor, out var removed)) removed.Allocation.Dispose();
    }

    /// <summary>
    /// Clears continuations and blocks new reservations in one locked step, so no continuation is
    /// stored after shutdown begins.
    /// </summary>
    private void ClearContinuations() {
        lock (requestsGate) {
            searchesDisposed = true;
            foreach (var c in continuations.Values) c.Allocation.Dispose();
            continuations.Clear();
        }
    }

    /// <summary>
    /// Cursor for non-session paging. For example, token "AB", revision "CD" and offset 50 encode
    /// "AB|CD|50" in Base64.
    /// </summary>
    private static string PageCursor(string token, string revision, int offset)
        => Convert.ToBase64String(Encoding.UTF8.GetBytes($"{token}|{revision}|{offset}"));

    /// <summary>
    /// Hashes the instance epoch, the dates state and each drive's root, index revision and state
    /// text. Any change in these yields a new revision, which makes older cursors invalid. A drive
    /// without an index contributes -1.
    /// </summary>
    private string SearchRevision() {
        lock (gate) {
            string material = searchEpoch + ":" + DatesState() + ":" + string.Join(";", drives.Select(d => $"{d.Root}:{d.Index?.SearchRevision ?? -1}:{d.State}"));
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        }
    }

    private IndexReply SearchRevisionReply() => new("search-revision", [], 0, false, [], AppVersion.Number, "live", 0, Features,
        null, null, false, false, 0, false, null, false, "", SearchRevision(), false, null, true, true, false, null, "");

    /// <summary>
    /// Combines the caller's Windows SID, read while impersonating, with the client id when it has
    /// 1 to 64 characters; otherwise the request id is used.
    /// </summary>
    private static string ClientKey(IndexRequest request, NamedPipeServerStream pipe) {
        string user = "";
        pipe.RunAsClient(() => user = WindowsIdentity.GetCurrent().User?.Value ?? "");
        var client = request.ClientId is { Length: > 0 and <= 64 } ? request.ClientId : request.RequestId;
        return user + ":" + client;
    }

    /// <summary>
    /// Runs a search with per-client ordering and paging on top of SearchCore. A newer search from
    /// the same client cancels the older one. "search5" requests page through server-held
    /// continuations, and other requests page through self-checking cursors.
    /// </summary>
    private IndexReply SessionSearch(IndexRequest request, NamedPipeServerStream pipe, CancellationToken cancellation) {
        SearchProgress?.Invoke(new SearchPreparationProgress("handler-start"));
        long queued = Stopwatch.GetTimestamp();
        string client = ClientKey(request, pipe);
        using CancellationTokenSource current = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        ActiveSearch ownedSearch = new(request.RequestId, current);
        lock (requestsGate) {
            // A search whose sequence is below the newest seen for this client arrived late and is
            // turned away as superseded.
            if (latestSearches.TryGetValue(client, out var latest) && request.Sequence < latest.Sequence)
                return SearchRevisionReply() with { Op = request.Op, Outcome = request.Op == "search5" ? SearchOutcome.Cancelled : null, Retryable = true, ErrorCode = "superseded", State = "Search was superseded." };
            // At most 64 clients are remembered; a new client evicts the one seen least recently.
            if (latestSearches.Count >= 64 && !latestSearches.ContainsKey(client))
                latestSearches.Remove(latestSearches.MinBy(p => p.Value.Seen).Key);
            latestSearches[client] = (request.Sequence, ++requestClock);
            // Superseding is allowed only for the client's same request lineage; other clients
            // retain their own independent work.
            if (activeSearches.TryGetValue(client, out var existing)) existing.Cancellation.Cancel();
            else if (activeSearches.Count >= 8)
                return SearchRevisionReply() with { Op = request.Op, Outcome = request.Op == "search5" ? SearchOutcome.Busy : null, Retryable = true, ErrorCode = "busy", State = "Search is busy; retry shortly." };
            // At most 8 clients can search at once; a client replacing its own search does not
            // count against this limit.
            activeSearches[client] = ownedSearch;
        }
        try {
            VolumeIndex[] indexes;
            // These indexes are used only for the trace; the search chooses its own drives.
            lock (gate) indexes = drives.Select(drive => drive.Index).OfType<VolumeIndex>().ToArray();
            using var trace = SearchTrace.Begin(indexes, queued);
            SearchProgress?.Invoke(new SearchPreparationProgress("handler-registered"));
            string revision = SearchRevision();
            // Binds the token to the client and the normalized query order, so a cursor cannot be
            // reused by another client or for another query.
            string queryToken = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(client + "|" + request.ToSearchRequest().Normalize().OrderKey)));
            var session = request.Op == "search5";
            string raw = "";
            bool rejected;
            // Hold the request lock while resolving and updating one continuation so a stale
            // generation cannot race a newer page or make per-client accounting weakly ordered.
            if (session) lock (requestsGate) {
                // A later page is accepted only when its stored continuation exists and matches
                // this client, query, current revision and offset, and the request repeats the
                // same revision and token.
                rejected = request.Offset > 0
                    && (!continuations.TryGetValue(request.Cursor, out var continuation)
                        || continuation.Client != client || continuation.QueryToken != queryToken
                        || continuation.Revision != revision || continuation.Offset != request.Offset
                        || request.IndexRevision != revision || request.QueryToken != queryToken);
                if (!rejected && request.Offset > 0) raw = continuations[request.Cursor].Raw;
            }
            else rejected = request.Offset > 0 && ((request.IndexRevision.Length > 0 && request.IndexRevision != revision)
                || (request.QueryToken.Length > 0 && request.QueryToken != queryToken)
                || (request.Cursor.Length > 0 && request.Cursor != PageCursor(queryToken, revision, request.Offset)));
            try {
                // A rejected page starts again from offset 0 instead of failing, and
                // RevisionExpired tells the client its position was lost.
                var page = rejected ? request with { Offset = 0, Cursor = "" } : !session ? request
                    : request with { Cursor = raw };
                var result = SearchCore(page, pipe, current.Token);
                SearchProgress?.Invoke(new SearchPreparationProgress("handler-query-complete", "", 0, result.Hits.Length));
                string nextRevision = SearchRevision();
                // For non-session requests the next cursor encodes the next offset: a page at
                // offset 100 with 50 hits yields offset 150.
                string cursor = session ? "" : PageCursor(queryToken, revision, result.Offset + result.Hits.Length);
                // A continuation is stored only when more results exist and the raw cursor fits
                // the size limit.
                if (session && result.More && result.Cursor is { Length: <= RawCursorLimit }) {
                    cursor = Guid.NewGuid().ToString("N");
                    lock (requestsGate) {
                        while (continuations.Count >= ContinuationLimit)
                            RemoveContinuation(continuations.MinBy(p => p.Value.Seen).Key);
                        // Estimates the entry's memory as 320 bytes plus two bytes per character.
                        // For example, 70+64+64+200+32 characters give 320 + 860 = 1180 bytes.
                        long reserveBytes = 320L
                            + ((client.Length + queryToken.Length + revision.Length + result.Cursor.Length + cursor.Length) * 2L);
                        var allocation = searchesDisposed ? null : SearchOrderCache.Reserve(reserveBytes);
                        // Evicts the least recently used continuations until the reservation
                        // succeeds or none remain.
                        while (allocation == null && continuations.Count > 0 && !searchesDisposed) {
                            RemoveContinuation(continuations.MinBy(p => p.Value.Seen).Key);
                            allocation = SearchOrderCache.Reserve(reserveBytes);
                        }
                        // Not even an empty table frees enough memory, so the client is asked to
                        // retry.
                        if (allocation == null)
                            return SearchRevisionReply() with { Op = request.Op, Outcome = SearchOutcome.Busy, Retryable = true, ErrorCode = "cursor-budget", State = "Search continuation memory is busy; retry shortly." };
                        continuations[cursor] = new(client, queryToken, revision, result.Offset + result.Hits.Length, result.Cursor, ++requestClock, allocation);
                    }
                }
                // The revision is read again after the search; a difference marks the page expired
                // and says the index changed meanwhile.
                return result with { Op = request.Op, QueryToken = queryToken, IndexRevision = revision, Cursor = cursor, Timings = trace.Finish(result.Timings),
                    RevisionExpired = rejected || revision != nextRevision || result.RevisionExpired, State = result.State + (revision != nextRevision ? "; index changed while preparing this page" : "") };
            } catch (OperationCanceledException) when (session && current.IsCancellationRequested && !cancellation.IsCancellationRequested) {
                // Reached only when this search was cancelled by a newer search or a cancel
                // request, not by service shutdown; shutdown cancellation propagates instead.
                return SearchRevisionReply() with { Op = request.Op, Outcome = SearchOutcome.Cancelled, ErrorCode = "cancelled", State = "Search cancelled." };
            }
        } finally { lock (requestsGate) {
            // Removed only if the entry is still this search's own; a newer search from the same
            // client may already have replaced it.
            if (activeSearches.TryGetValue(client, out var owned) && ReferenceEquals(owned, ownedSearch))
                activeSearches.Remove(client);
        } }
    }

    /// <summary>
    /// Cancels only when the client's running search has the given request id. The reply says
    /// "cancelled" either way.
    /// </summary>
    private IndexReply CancelSearch(IndexRequest request, NamedPipeServerStream pipe) {
        string client = ClientKey(request, pipe);
        lock (requestsGate) if (activeSearches.TryGetValue(client, out var active) && active.Request == request.RequestId) active.Cancellation.Cancel();
        return new("search-cancel", [], 0, false, [], AppVersion.Number, "cancelled", 0, Features,
            null, null, false, false, 0, false, null, false, "", "", false, null, true, true, false, null, "");
    }

    /// <summary>
    /// Runs one query against the drives relevant to its root and turns the results into a reply.
    /// Extra notes in the state text report drives that were left out or are still settling.
    /// </summary>
    private IndexReply SearchCore(IndexRequest request, NamedPipeServerStream pipe, CancellationToken cancellation) {
        SearchRequest query = request.ToSearchRequest().Normalize();
        string coverage = "";
        // Only the relevant drives are queried and reported: a search under one root is not
        // pinned down by another root's gap.
        Drive[] drives; VolumeIndex[] indexes; string dates;
        lock (gate) {
            drives = this.drives.Where(d => query.RelevantRoot(d.Root)).ToArray();
            indexes = drives.Select(d => d.Index).OfType<VolumeIndex>().ToArray();
            // "unavailable" when no drive is relevant, "ready" when every relevant drive has an
            // index with dates ready, otherwise "warming".
            dates = !config.SearchDates ? "off"
                : drives.Length == 0 ? "unavailable"
                : drives.All(d => d.Index != null && d.DatesReady) ? "ready" : "warming";
            // A drive still reading dates cannot be ranked by date yet: answer from the drives
            // that are ready, with the missing ones stated.
            var ready = drives.Where(d => d.Index != null && d.DatesReady).ToArray();
            // For example, a date-sorted search over C:\ and D:\ where only C:\ is ready searches
            // C:\ alone and notes "partial: dates are still being read on D:".
            if (dates == "warming" && ready.Length > 0 && (query.Sort == SearchSort.Modified || query.HasDateFilter)) {
                coverage = $"; partial: dates are still being read on {string.Join(" ", drives.Except(ready).Select(d => d.Root.TrimEnd('\\')))}, whose matches follow when ready";
                indexes = ready.Select(d => d.Index).ToArray();
                dates = "ready";
            }
        }
        NameResults results = null;
        // Searched while still impersonating the client: the service's own access is not the client's.
        var access = accessForBenchmarks;
        // Folder listing rights and item read rights are checked as the client, or with the
        // supplied delegate when one is set.
        pipe.RunAsClient(() => results = IndexSearch.Find(indexes, query, access ?? (path => VolumeListing.CanList(path) == true), dates, cancellation,
            access ?? SearchItemAccess.CanRead, SearchProgress));
        NameResults results0 = results;
        string hidden, racing;
        lock (gate) {
            hidden = string.Join("; ", drives.Where(d => query.RelevantRoot(d.Root) && !d.State.StartsWith("live", StringComparison.Ordinal)).Select(d => d.Root + " " + DriveState(d)));
            // Only sorts and filters by date can be affected by queued date repairs, so only they
            // get this note.
            racing = query.Sort == SearchSort.Modified || query.HasDateFilter ? string.Join(" ", drives.Where(d => query.RelevantRoot(d.Root) && d.PendingSet.Count > 0).Select(d => d.Root.TrimEnd('\\'))) : "";
        }
        var reply = Reply("search2", results0.Hits.Select(h => new IndexHitWire(h.Path, h.IsDirectory, 0, h.ModifiedUtc?.Ticks ?? 0)).ToArray(),
            results0.Total, results0.TotalCapped,
            $"{results0.State}{coverage}{(hidden.Length > 0 ? $"; incomplete coverage: {hidden}" : "")}{(racing.Length > 0 ? $"; provisional: recently changed dates are still being read on {racing}" : "")}");
        // An outcome is set only for "search5". The error code reports the first of scope, filters
        // or no index that is missing, else an empty code.
        return reply with { Offset = results0.Offset, More = results0.HasMore, SortAvailable = results0.SortAvailable,
            DateMetadataState = results0.DateMetadataState, Timings = results0.Timings, FiltersAvailable = results0.FiltersAvailable,
            ScopeAvailable = results0.ScopeAvailable, Cursor = results0.PageCursor, RevisionExpired = results0.RevisionExpired,
            Outcome = request.Op == "search5"
                ? results0.ScopeAvailable && results0.FiltersAvailable && indexes.Length > 0 ? SearchOutcome.Success : SearchOutcome.Unavailable
                : null, ErrorCode = !results0.ScopeAvailable ? "scope-unavailable" : !results0.FiltersAvailable ? "filters-unavailable" : indexes.Length == 0 ? "coverage-unavailable" : "",
            Drives = reply.Drives.Where(d => query.RelevantRoot(d.Root)).ToArray() };
    }

    /// <summary>
    /// Delegates to the configuration change under its own lock.
    /// </summary>
    private IndexReply ConfigureSearchDates(IndexRequest request) { lock (searchConfigurationGate) return ConfigureSearchDatesCore(request); }
    /// <summary>Finds names on every indexed drive within a fixed examination budget and returns those the client can see.</summary>
    private IndexReply Find(IndexRequest request, NamedPipeServerStream pipe) {
        // Examines at most 100000 entries across all drives. Each drive gets what earlier drives
        // left, and hitting the limit stops the loop and marks the reply capped.
        var (strings, folders) = VolumeIndex.Terms(request.Query);
        var target = Math.Clamp(request.Limit, 1, 1000);
        const int budget = 100000;
        var visited = 0;
        bool incomplete = false;
        List<(string Path, bool IsDirectory, int Index)> found = [];
        foreach (var drive in drives) {
            if (drive.Index is not { } index) continue;
            var (itemsInDrive, examined) = index.Find(strings, folders, target, budget - visited);
            found.AddRange(itemsInDrive); visited += examined;
            if (visited >= budget) { incomplete = true; break; }
        }
        // Hits are merged by the Index each drive returned, then cut to the requested count, from
        // 1 to 1000.
        var ordered = found.OrderBy(h => h.Index).Take(target).ToList();
        var shown = new List<IndexHitWire>();
        // Checked as the client; entries whose Exists check fails from that view are dropped. The
        // reply total is the number of entries examined, not the number found.
        pipe.RunAsClient(() => {
            foreach (var (path, dir, _) in ordered) {
                FileSystemInfo info = dir ? new DirectoryInfo(path) : new FileInfo(path);
                if (info.Exists)
                    shown.Add(new IndexHitWire(path, dir, info is FileInfo file ? file.Length : 0, info.LastWriteTimeUtc.Ticks));
            }
        });
        return Reply("find", [.. shown], visited, incomplete);
    }

    /// <summary>Opens the tray companion in every active session.</summary>
    public void LaunchTrays() { foreach (uint session in TrayLauncher.ActiveSessions()) LaunchTray(session); }

    /// <summary>
    /// The tray receives the configured users and the executable from the install folder.
    /// </summary>
    public void LaunchTray(uint session) => TrayLauncher.Launch(session, config.Users, Path.Combine(folder, "BrariVo.exe"));

    /// <summary>
    /// Stops the tasks first and waits at most five seconds, then releases continuation memory and
    /// the volumes. Volume disposal does not wait for the background tasks to finish.
    /// </summary>
    public void Dispose() {
        stop.Cancel();
        try { Task.WaitAll([.. new[] { worker, server }.OfType<Task>()], TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        ClearContinuations();
        foreach (var d in drives) d.Volume?.Dispose();
        stop.Dispose();
    }
}
