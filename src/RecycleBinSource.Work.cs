namespace BrariVo;

public sealed partial class RecycleBinSource
{
    /// <summary>
    /// The worker: one walk at a time, only while someone shows the Bin. Each walk serves the
    /// newest request; a walk overtaken by a newer request or by lost demand is cancelled and its
    /// result dropped, so a stale generation never publishes rows.
    /// </summary>
    private void Work()
    {
        var watchers = WatchBins(out string? liveUpdates);
        try
        {
            long served = -1;
            while (true)
            {
                CancellationTokenSource cancel;
                long ticket;
                TimeSpan wait = Timeout.InfiniteTimeSpan;
                lock (gate)
                {
                    if (disposed) return;
                    ticket = -1;
                    if (!wanted)
                    {
                        // Without a consumer the rows are let go; the next showing walks afresh.
                        if (snapshot.Entries.Length > 0 || snapshot.Loading || snapshot.Error is not null)
                            snapshot = RecycleSnapshot.Empty with { Revision = snapshot.Revision + 1, LiveUpdates = liveUpdates };
                        served = request;
                    }
                    else if (request != served)
                    {
                        DateTime now = DateTime.UtcNow;
                        if (now < due) wait = due - now;
                        else ticket = request;
                    }
                    if (ticket < 0) cancel = null!;
                    else
                    {
                        current = cancel = new CancellationTokenSource();
                        snapshot = snapshot with { Loading = true };
                    }
                }
                if (ticket < 0)
                {
                    wake.WaitOne(wait);
                    continue;
                }

                RecycleSnapshot? result = null;
                string? error = null;
                try { result = enumerate(cancel.Token); }
                catch (OperationCanceledException) { }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                    or System.Runtime.InteropServices.COMException)
                {
                    error = "Windows could not list the Recycle Bin: " + e.Message;
                }
                lock (gate)
                {
                    current = null;
                    cancel.Dispose();
                    if (disposed) return;
                    // Only the newest request, still wanted, may publish; anything else goes round
                    // again and is served or dropped there.
                    if (!wanted || ticket != request || result is null && error is null) continue;
                    served = ticket;
                    if (result is null)
                        snapshot = snapshot with { Loading = false, Error = error, LiveUpdates = liveUpdates };
                    else
                    {
                        // The revision counts changes of the data, not walks: an identical listing
                        // keeps it.
                        bool same = result.Entries.SequenceEqual(snapshot.Entries);
                        snapshot = result with
                        {
                            Entries = same ? snapshot.Entries : result.Entries,
                            Revision = same ? snapshot.Revision : snapshot.Revision + 1,
                            Loading = false,
                            LiveUpdates = liveUpdates,
                        };
                    }
                }
            }
        }
        finally
        {
            foreach (var watcher in watchers) watcher.Dispose();
        }
    }

    /// <summary>
    /// Watches each local disk's $Recycle.Bin, so a change made anywhere (Explorer, another
    /// program, this one) brings a fresh walk; liveUpdates says when no Bin could be watched.
    /// </summary>
    private List<FileSystemWatcher> WatchBins(out string? liveUpdates)
    {
        List<FileSystemWatcher> watchers = [];
        string? problem = null;
        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { drives = []; problem = e.Message; }
        foreach (DriveInfo drive in drives)
        {
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                string bin = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
                if (!Directory.Exists(bin)) continue;
                var watcher = new FileSystemWatcher(bin)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
                };
                watcher.Created += (_, _) => OnBinChanged();
                watcher.Deleted += (_, _) => OnBinChanged();
                watcher.Renamed += (_, _) => OnBinChanged();
                // A lost notification may hide any change, so it counts as one.
                watcher.Error += (_, _) => OnBinChanged();
                watcher.EnableRaisingEvents = true;
                watchers.Add(watcher);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
            {
                problem = e.Message;
            }
        }
        liveUpdates = watchers.Count > 0 ? null
            : "Live updates are off" + (problem is null ? "" : " (" + problem + ")") + "; Refresh to check for changes";
        return watchers;
    }
}
