namespace BrariVo;

public sealed partial class FolderBrowser {
    // A watcher for one listed folder, so a change there marks its listing stale. Once the window
    // says which folders it shows, only those are watched; before that, folders are watched as
    // they are listed, up to WatchLimit. A folder that cannot be watched says why in WatchState.
    void EnsureWatch(string key) {
        if (key == Computer) return;
        // One setup at a time, so a listing and a reconciliation never make two watchers for one
        // folder.
        lock (watchSetup) {
            lock (gate) {
                if (disposed || watchers.ContainsKey(key)) return;
                if (managedWatches ? !wantedWatches.Contains(key, StringComparer.OrdinalIgnoreCase) : watchers.Count >= WatchLimit) return;
            }
            FileSystemWatcher watcher = null;
            try {
                watcher = new FileSystemWatcher(key) {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                        | NotifyFilters.LastWrite | NotifyFilters.Attributes | NotifyFilters.CreationTime,
                };
                watcher.Created += (_, _) => Changed(key);
                watcher.Deleted += (_, _) => Changed(key);
                watcher.Changed += (_, _) => Changed(key);
                watcher.Renamed += (_, _) => Changed(key);
                watcher.Error += (_, e) => Faulted(key, e.GetException());
                watcher.EnableRaisingEvents = true;
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException) {
                watcher?.Dispose();
                lock (gate) if (!disposed) watchErrors[key] = "Live updates are off here (" + e.Message + "); Refresh to check for changes";
                Interlocked.Increment(ref revision);
                return;
            }
            lock (gate) {
                if (disposed || watchers.ContainsKey(key)) { watcher.Dispose(); return; }
                watchers[key] = watcher;
                watchErrors.Remove(key);
            }
        }
        Interlocked.Increment(ref revision);
    }

    // The listing is relisted once the changes have settled; see Get.
    void Changed(string key) {
        lock (gate) {
            if (disposed) return;
            changed[key] = DateTime.UtcNow;
        }
        Interlocked.Increment(ref revision);
    }

    // A watcher that lost track may have missed any change: the folder is relisted at once and the
    // watcher is replaced at the next reconciliation.
    void Faulted(string key, Exception error) {
        lock (gate) {
            if (disposed) return;
            faultedWatches.Add(key);
            watchErrors[key] = "Live updates stopped (" + error.Message + "); Refresh to check for changes";
            changed[key] = DateTime.MinValue;
        }
        Interlocked.Increment(ref revision);
    }
}
