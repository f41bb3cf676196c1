/*
 * Serves folder listings to a browsing window from a case-insensitive cache without ever making
 * the caller wait: Get and HasFolders answer from memory and start background work (List, Probe)
 * when an answer is missing or stale. Background results are stored under the single gate lock,
 * bump Revision, and are trimmed to fixed limits. Show reports which folders are on screen, and
 * one reconcile worker at a time creates watchers for the first WatchLimit of them and disposes
 * the rest. After Dispose sets its flag, background paths drop their results instead of storing
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVo;

/// <summary>
/// When Error is set, Entries is empty and Truncated is false; LiveUpdates is not stored in the
/// cache but filled in on each Get from the current watcher state.
/// </summary>
public sealed record FolderListing(string Path, BrowseEntry[] Entries, DateTime ListedUtc, bool Truncated, string Error = null) {
    public string LiveUpdates { get; init; }
}

// Listings come straight from the disk and a per-folder watcher keeps the answer live; opening a page
// never waits on a filesystem walk.
public sealed partial class FolderBrowser : IDisposable {
    // One page. A folder with millions of entries must not stall the window it is lazily listed in.
    public const int EntryLimit = 20000;
    // Listings and watchers are memory; keep both bounded no matter how many folders the user has visited.
    public const int CacheLimit = 128;
    public const int WatchLimit = 32;
    /// <summary>
    /// Once more probe answers than this are remembered, the oldest quarter is dropped in one pass.
    /// </summary>
    public const int ProbeLimit = 4096;
    /// <summary>
    /// Key for the whole-machine listing of drives and known folders; Key returns it for any blank
    /// path.
    /// </summary>
    public const string Computer = "";
    /// <summary>
    /// A change mark must be this old before Get relists, so a burst of changes costs one listing,
    /// not one per event.
    /// </summary>
    static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(400);
    readonly object gate = new();
    readonly Dictionary<string, FolderListing> cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last time each key was requested through Get; cache eviction drops the least recently asked
    /// first.
    /// </summary>
    readonly Dictionary<string, DateTime> asked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys marked as changed on disk, with the time of the mark; Get consumes the mark when it
    /// starts a relist.
    /// </summary>
    readonly Dictionary<string, DateTime> changed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys with a List already queued or running, so repeated Gets never start a second walk of
    /// the same folder.
    /// </summary>
    readonly HashSet<string> listing = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, FileSystemWatcher> watchers = new(StringComparer.OrdinalIgnoreCase);
    readonly object watchSetup = new();
    readonly Dictionary<string, string> watchErrors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Watched keys whose watcher has failed; the reconcile worker throws these watchers away and
    /// recreates them if still wanted.
    /// </summary>
    readonly HashSet<string> faultedWatches = new(StringComparer.OrdinalIgnoreCase);
    Task watchWorker;
    /// <summary>
    /// At most WatchLimit keys that should have a watcher, in the order Show received them;
    /// requestedWatches holds every key shown, up to CacheLimit.
    /// </summary>
    string[] wantedWatches = [];
    DateTime watchesReconciledUtc;
    bool managedWatches;
    HashSet<string> requestedWatches = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cheap yes/no answers about child folders for folders that have no usable cached listing: any
    /// folder at all, and any folder that is neither hidden nor system.
    /// </summary>
    readonly Dictionary<string, (bool Folders, bool Visible, DateTime Probed)> probes =
        new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> probing = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// At most four probes enumerate the disk at once; the rest wait asynchronously.
    /// </summary>
    readonly SemaphoreSlim probeSlots = new(4);
    long revision;
    bool disposed;

    // Bumped whenever anything here changed, so the UI knows a repaint has a reason to come.
    public long Revision => Interlocked.Read(ref revision);

    // One identity for a path, so C:\Temp and c:\temp are the same listing and the same watcher.
    public static string Key(string path) {
        if (string.IsNullOrWhiteSpace(path)) return Computer;
        try { return Paths.Normalize(path); } catch (ArgumentException) { return path; }
    }

    // Returns whatever is answered for this folder right now; a listing that is missing or stale is
    // requested rather than waited for, and a fresh repeated visit is free. Never blocks on the disk.
    public FolderListing Get(string path) {
        string key = Key(path);
        DateTime now = DateTime.UtcNow;
        lock (gate) {
            if (disposed) return null;
            asked[key] = now;
            cache.TryGetValue(key, out FolderListing answered);
            // Stale means never listed, or the Computer listing is at least 15 seconds old (drives
            // come and go without a watcher), or a change mark has been quiet for Settle. Example:
            // a change marked at 10.000s is ignored by a Get at 10.300s and triggers a relist at
            // 10.400s.
            bool stale = answered == null || key == Computer && now - answered.ListedUtc >= TimeSpan.FromSeconds(15)
                || changed.TryGetValue(key, out DateTime when) && now - when >= Settle;
            if (stale && listing.Add(key)) {
                changed.Remove(key);
                _ = Task.Run(() => List(key));
            }
            // A stale listing is still returned while the new one is built, so the window shows
            // something immediately.
            return answered is null ? null : answered with { LiveUpdates = WatchState(key) };
        }
    }

    // "Refresh" is an explicit request to look again; the next Get answers from the disk.
    public void Refresh(string path) {
        lock (gate) {
            // MinValue makes the mark look infinitely settled, so the very next Get relists
            // instead of waiting 400 ms.
            changed[Key(path)] = DateTime.MinValue;
            probes.Remove(Key(path));
        }
    }

    /// <summary>
    /// Returns whether the folder has child folders to expand, or null while nothing is known yet.
    /// A good cached listing answers exactly; otherwise a probe result is used and refreshed once
    /// it is older than 30 seconds.
    /// </summary>
    public bool? HasFolders(string path, bool hidden) {
        string key = Key(path);
        DateTime now = DateTime.UtcNow;
        if (key == Computer) return true;
        lock (gate) {
            if (disposed) return null;
            if (cache.TryGetValue(key, out FolderListing known) && known.Error == null)
                return known.Entries.Any(e => e.IsDirectory && (hidden || !e.Hidden));
            bool remembered = probes.TryGetValue(key, out var answer);
            if (!remembered || now - answer.Probed > TimeSpan.FromSeconds(30)) {
                // The 256 cap bounds how many probe tasks can be queued behind the four semaphore
                // slots; beyond it the request is simply skipped until a later call.
                if (probing.Count < 256 && probing.Add(key)) _ = Task.Run(() => Probe(key));
            }
            return !remembered ? null : hidden ? answer.Folders : answer.Visible;
        }
    }

    // Stops at the first visible child folder; nothing else about the children is read.
    async Task Probe(string key) {
        await probeSlots.WaitAsync().ConfigureAwait(false);
        bool folders = false, visible = false;
        try {
            foreach (DirectoryInfo child in new DirectoryInfo(key).EnumerateDirectories()) {
                folders = true;
                // A child that is hidden or system counts toward folders but does not stop the
                // loop, since a visible one may still follow.
                if ((child.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0) {
                    visible = true;
                    break;
                }
            }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { }
        finally {
            probeSlots.Release();
        }
        lock (gate) {
            probing.Remove(key);
            if (disposed) return;
            probes[key] = (folders, visible, DateTime.UtcNow);
            if (probes.Count > ProbeLimit) {
                // Example: the 4097th answer evicts the 1024 least recently probed, leaving 3073.
                foreach (string evicted in probes.OrderBy(p => p.Value.Probed).Take(ProbeLimit / 4)
                    .Select(p => p.Key).ToArray()) probes.Remove(evicted);
            }
        }
        Interlocked.Increment(ref revision);
    }

    // Exactly the paths the window drew rows for; watchers follow the rows, not history.
    public void Show(IEnumerable<string> paths) {
        // Duplicates and the Computer key are dropped first, so the WatchLimit cut below counts
        // distinct real folders.
        string[] wanted = paths.Select(Key).Where(k => k != Computer)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(CacheLimit).ToArray();
        lock (gate) {
            if (disposed) return;
            managedWatches = true;
            string[] limited = wanted.Take(WatchLimit).ToArray();
            bool unchanged = wantedWatches.SequenceEqual(limited, StringComparer.OrdinalIgnoreCase);
            wantedWatches = limited;
            requestedWatches = wanted.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An identical request is ignored while a worker is running or if reconciling finished
            // under 3 seconds ago; after that, the same set is reconciled again, which also
            // replaces faulted watchers.
            if (unchanged && (watchWorker != null || DateTime.UtcNow - watchesReconciledUtc < TimeSpan.FromSeconds(3)))
                return;
            // Only one worker runs; a new wanted set arriving meanwhile is picked up by its
            // re-check loop.
            watchWorker ??= Task.Run(ReconcileWatches);
        }
    }

    /// <summary>
    /// Runs in rounds: under the lock it detaches watchers no longer wanted or faulted, then
    /// disposes them and calls EnsureWatch outside the lock, and finishes only if wantedWatches did
    /// not change during the round; otherwise it goes round again.
    /// </summary>
    void ReconcileWatches() {
        while (true) {
            string[] desired;
            FileSystemWatcher[] obsolete;
            lock (gate) {
                if (disposed) {
                    watchWorker = null;
                    break;
                }
                desired = wantedWatches;
                string[] stale = watchers.Keys.Where(k => !desired.Contains(k, StringComparer.OrdinalIgnoreCase)
                    || faultedWatches.Contains(k)).ToArray();
                obsolete = stale.Select(k => watchers[k]).ToArray();
                foreach (string removeKey in stale) {
                    watchers.Remove(removeKey);
                    watchErrors.Remove(removeKey);
                    faultedWatches.Remove(removeKey);
                }
            }
            foreach (FileSystemWatcher watcher in obsolete) watcher.Dispose();
            foreach (string key in desired) EnsureWatch(key);
            lock (gate) {
                if (desired.SequenceEqual(wantedWatches, StringComparer.OrdinalIgnoreCase)) {
                    watchesReconciledUtc = DateTime.UtcNow;
                    watchWorker = null;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Called under gate from Get. A recorded error wins, a working watcher means live updates are
    /// on (null), and a folder shown but beyond the first WatchLimit gets the limit message.
    /// </summary>
    string WatchState(string key) {
        if (key == Computer) return null;
        if (watchErrors.TryGetValue(key, out string error)) return error;
        if (watchers.ContainsKey(key)) return null;
        return requestedWatches.Contains(key) && !wantedWatches.Contains(key, StringComparer.OrdinalIgnoreCase)
            ? $"Live updates limited to {WatchLimit} folders; Refresh to check for changes"
            : "Live updates are connecting";
    }

    public int Watching { get { lock (gate) return watchers.Count; } }

    void List(string key) {
        // The watch is requested before the disk walk starts.
        EnsureWatch(key);
        FolderListing answer = key == Computer ? ListComputer() : ListFolder(key, EntryLimit);
        lock (gate) {
            listing.Remove(key);
            if (disposed) return;
            cache[key] = answer;
            // A fresh listing clears a leftover watch error only when a healthy watcher exists for
            // the key.
            if (watchers.ContainsKey(key) && !faultedWatches.Contains(key)) watchErrors.Remove(key);
            if (cache.Count > CacheLimit) {
                // Never evict a folder whose watcher is running: its watcher still invalidates it.
                foreach (string k in cache.Keys.Where(k => !watchers.ContainsKey(k))
                    .OrderBy(k => asked.GetValueOrDefault(k)).Take(cache.Count - CacheLimit).ToArray()) {
                    cache.Remove(k);
                    asked.Remove(k);
                }
            }
        }
        Interlocked.Increment(ref revision);
    }

    public static FolderListing ListFolder(string path, int limit, CancellationToken cancellation = default) {
        try {
            // FindFirstFile/FindNextFile: names and attributes only, none of the per-file kernel queries a
            // FileInfo object performs lazily.
            EnumerationOptions options = new() { IgnoreInaccessible = true, RecurseSubdirectories = false,
                AttributesToSkip = FileAttributes.None, ReturnSpecialDirectories = false };
            List<BrowseEntry> rows = [];
            bool truncated = false;
            foreach (FileSystemInfo info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", options)) {
                cancellation.ThrowIfCancellationRequested();
                // The check comes before adding, so a folder of exactly limit entries is not
                // marked truncated; only an entry beyond the limit sets it.
                if (rows.Count >= limit) { truncated = true; break; }
                bool directory = (info.Attributes & FileAttributes.Directory) != 0;
                DateTime updated = info.LastWriteTimeUtc, created = info.CreationTimeUtc;
                // Year 1601 is the file-time epoch a missing timestamp maps to, so such dates
                // become null rather than a misleading value.
                rows.Add(new BrowseEntry(info.FullName, info.Name, directory, directory ? 0 : ((FileInfo)info).Length,
                    updated.Year > 1601 ? updated : null,
                    (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) { CreatedUtc = created.Year > 1601 ? created : null });
            }
            // Folders sort before files, then by name ignoring case.
            return new FolderListing(path, rows.OrderByDescending(entry => entry.IsDirectory).ThenBy(
                entry => entry.Name, StringComparer.OrdinalIgnoreCase).ToArray(), DateTime.UtcNow, truncated, null);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) {
            string why = e is UnauthorizedAccessException ? "Windows does not let BrariVo list this folder."
                : e is DirectoryNotFoundException ? "This folder no longer exists." : e.Message;
            // Failures become a listing with an empty Entries array and a readable reason rather
            // than an exception for the caller.
            return new FolderListing(path, [], DateTime.UtcNow, false, why);
        }
    }

    // A drive that cannot be read becomes a row in the answer, not a reason the whole listing fails.
    internal static FolderListing ListComputer() {
        List<BrowseEntry> rows = [];
        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            try {
                if (!drive.IsReady) {
                    rows.Add(new BrowseEntry(drive.Name, drive.Name, true, 0, null, false) { Drive = true, DriveKind = drive.DriveType });
                    continue;
                }
                // Used space is total minus all free space, while Available is AvailableFreeSpace,
                // which can be smaller when the user has a quota.
                string label = drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : drive.DriveType == DriveType.Network ? "Network drive" : "Local disk";
                long total = drive.TotalSize;
                rows.Add(new BrowseEntry(drive.RootDirectory.FullName, $"{label} ({drive.Name.TrimEnd('\\')})",
                    true, total - drive.TotalFreeSpace, null, false) {
                    Drive = true, Capacity = total, Available = drive.AvailableFreeSpace, DriveKind = drive.DriveType, Format = drive.DriveFormat });
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                rows.Add(new BrowseEntry(drive.Name, drive.Name, true, 0, null, false) { Drive = true, DriveKind = drive.DriveType });
            }
        }
        foreach (KnownPlace place in Enum.GetValues<KnownPlace>()) {
            string path = KnownFolderPath(ThisPc.KnownFolderId(place));
            // A known folder is listed only if it resolves and exists on disk.
            if (path is { Length: > 0 } && Directory.Exists(path))
                rows.Add(new BrowseEntry(path, place.ToString(), true, 0, null, false) { Known = place });
        }
        return ComputerListing(rows);
    }

    internal static FolderListing ComputerListing(IEnumerable<BrowseEntry> entries) =>
        new(Computer, ThisPc.Order(entries), DateTime.UtcNow, false, null);

    // SHGetKnownFolderPath is the known folders' only source of truth; %USERPROFILE% guesses wrong
    // for a redirected one.
    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr token, out IntPtr path);

    static string KnownFolderPath(Guid id) {
        int hr;
        IntPtr buffer;
        // Without the Windows shell (Mono on another system) no known folder resolves.
        try { hr = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out buffer); }
        catch (DllNotFoundException) { return ""; }
        // The buffer is freed in finally on both the success and the failure branch.
        try { return hr < 0 ? "" : Marshal.PtrToStringUni(buffer) ?? ""; }
        finally { Marshal.FreeCoTaskMem(buffer); }
    }

    public void Dispose() {
        lock (gate) {
            if (disposed) return;
            disposed = true;
            // Watchers are disposed here, while probes and listings already in flight see disposed
            // and discard their results.
            foreach (FileSystemWatcher watcher in watchers.Values) watcher.Dispose();
            watchers.Clear();
            cache.Clear();
        }
    }
}
