using System.ComponentModel;
using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace BrariVo;

public sealed partial class IndexEngine
{
    /// <summary>
    /// The worker: opens each drive's volume, reads its file table, then keeps reading its journal; a drive
    /// whose journal could not be followed is read again.
    /// </summary>
    private async Task IndexLoop(CancellationToken token)
    {
        foreach (var drive in drives)
        {
            try
            {
                var volume = NtfsVolume.Open(drive.Root);
                lock (gate) { drive.Volume = volume; drive.Index = new VolumeIndex(drive.Root, volume.RootFile); }
            }
            catch (Exception e) when (e is Win32Exception or IOException or UnauthorizedAccessException or ArgumentException)
            {
                lock (gate) drive.State = "unavailable: " + e.Message;
            }
        }
        while (!token.IsCancellationRequested)
        {
            foreach (var drive in drives)
            {
                if (drive.Volume is null || token.IsCancellationRequested) continue;
                try
                {
                    lock (drive.Sync)
                    {
                        bool rebuild;
                        lock (gate) rebuild = !drive.Built || drive.NeedsRebuild;
                        if (rebuild)
                        {
                            // Changes are read again from the moment the file table is, since the old
                            // position is what could not be followed.
                            if (drive.Built) drive.Volume.ResetJournalPosition();
                            Rebuild(drive, token);
                        }
                        else if (!CatchUp(drive)) lock (gate) drive.NeedsRebuild = true;
                    }
                }
                catch (Win32Exception e)
                {
                    lock (gate) { drive.State = "unavailable: " + e.Message; drive.NeedsRebuild = true; }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Answers one connection: a request line in, then a reply line, or for a listing its frames. The
    /// connection is closed once the client has read the answer.
    /// </summary>
    internal async Task Answer(NamedPipeServerStream pipe, CancellationToken token)
    {
        try
        {
            var line = await ReadRequest(pipe, token).ConfigureAwait(false);
            if (line is null) return;
            IndexRequest? request = null;
            if (line.Length <= IndexClient.RequestLimit)
                try { request = JsonSerializer.Deserialize<IndexRequest>(line); }
                catch (JsonException) { }
            if (request is null)
            {
                await WriteLine(pipe, Reply("error", [], 0, false, "Unknown request."), token).ConfigureAwait(false);
                return;
            }
            // Strings sent as null read as empty, as if they had been left out.
            request = request with
            {
                Op = request.Op ?? "", Query = request.Query ?? "", Channel = request.Channel ?? "stable", Cursor = request.Cursor ?? "",
                ClientId = request.ClientId ?? "", RequestId = request.RequestId ?? "", QueryToken = request.QueryToken ?? "",
                IndexRevision = request.IndexRevision ?? "",
            };
            if (request.Op == ListWire.Feature)
            {
                await List(request, pipe, token).ConfigureAwait(false);
                return;
            }
            var reply = await Task.Run(() => Dispatch(request, pipe, token), token).ConfigureAwait(false);
            await WriteLine(pipe, reply, token).ConfigureAwait(false);
            try { pipe.WaitForPipeDrain(); }
            catch (Exception e) when (e is IOException or PlatformNotSupportedException or NotSupportedException or ObjectDisposedException) { }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally { pipe.Dispose(); }
    }

    /// <summary>
    /// The request line, read up to its end; a line longer than a request may be is cut off there and
    /// then fails to parse. Null when the client left without sending one.
    /// </summary>
    private static async Task<string?> ReadRequest(Stream pipe, CancellationToken token)
    {
        var line = new MemoryStream();
        var buffer = new byte[4096];
        while (line.Length <= IndexClient.RequestLimit)
        {
            var read = await pipe.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
            if (read == 0) return line.Length == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
            var end = Array.IndexOf(buffer, (byte)'\n', 0, read);
            line.Write(buffer, 0, end < 0 ? read : end);
            if (end >= 0) break;
        }
        return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
    }

    private IndexReply Dispatch(IndexRequest request, NamedPipeServerStream pipe, CancellationToken token) => request.Op switch
    {
        "status" => Reply("status", [], 0, false),
        "find" => Find(request, pipe),
        "changes" => Changes(request, pipe),
        "update" => BeginUpdate(request.Channel),
        "search-dates" => ConfigureSearchDates(request),
        "search-revision" => SearchRevisionReply(),
        "search-cancel" => CancelSearch(request, pipe),
        IndexSearch.Feature or IndexSearch.SessionFeature or IndexSearch.FilterFeature or IndexSearch.ContinuationFeature => Searched(request, pipe, token),
        _ => Reply(request.Op, [], 0, false, "Unknown request."),
    };

    /// <summary>
    /// Runs a search within <see cref="SearchExecutionLimit"/>. Criteria that do not hold are a failure the
    /// client should not retry; a search past its time is one it may.
    /// </summary>
    private IndexReply Searched(IndexRequest request, NamedPipeServerStream pipe, CancellationToken token)
    {
        bool session = request.Op == IndexSearch.ContinuationFeature;
        try { request.ToSearchRequest().Normalize(); }
        catch (InvalidOperationException e)
        {
            return SearchRevisionReply() with { Op = request.Op, Outcome = session ? SearchOutcome.Failed : null, Retryable = false,
                ErrorCode = "invalid-search", FiltersAvailable = false, State = e.Message };
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(SearchExecutionLimit);
        try
        {
            return request.Op == IndexSearch.Feature ? Search(request, pipe, deadline.Token) : SessionSearch(request, pipe, deadline.Token);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested && !token.IsCancellationRequested)
        {
            return SearchRevisionReply() with { Op = request.Op, Outcome = session ? SearchOutcome.TimedOut : null, Retryable = true,
                ErrorCode = "execution-timeout", State = "The search took longer than it may; retry shortly." };
        }
    }

    /// <summary>
    /// Sends a whole drive's listing as the client may see it. Only one listing runs at a time; the journal
    /// position it starts from is taken first, under the drive's lock, after the index caught up to it.
    /// </summary>
    private async Task List(IndexRequest request, NamedPipeServerStream pipe, CancellationToken token)
    {
        string root;
        try { root = Paths.Normalize(request.Query); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            VolumeFeed.Decline(pipe, "unavailable: not a folder");
            return;
        }
        var drive = DriveOf(root);
        if (drive?.Volume is not { } volume || !string.Equals(drive.Root, root, StringComparison.OrdinalIgnoreCase))
        {
            VolumeFeed.Decline(pipe, "unavailable: not an indexed drive");
            return;
        }
        await listing.WaitAsync(token).ConfigureAwait(false);
        try
        {
            string cursor;
            lock (drive.Sync)
            {
                if (!CatchUp(drive, repairs: 0)) { VolumeFeed.Decline(pipe, "busy"); return; }
                cursor = JournalChanges.Cursor(volume.JournalId, volume.NextUsn);
            }
            // Each folder's rights are asked as the client, so the listing holds what it could open.
            bool CanList(string folder)
            {
                bool? verdict = null;
                pipe.RunAsClient(() => verdict = VolumeListing.CanList(folder));
                return verdict == true;
            }
            await Task.Run(() => VolumeFeed.List(volume, drive.Root, cursor, pipe, CanList, token), token).ConfigureAwait(false);
            try { pipe.WaitForPipeDrain(); }
            catch (Exception e) when (e is IOException or PlatformNotSupportedException or NotSupportedException or ObjectDisposedException) { }
        }
        catch (Win32Exception e) { VolumeFeed.Decline(pipe, "unavailable: " + e.Message); }
        finally { listing.Release(); }
    }

    /// <summary>
    /// Turns keeping modified dates on or off and saves the choice. On, each drive reads its file table
    /// again with dates; off, the dates kept are dropped at once.
    /// </summary>
    private IndexReply ConfigureSearchDatesCore(IndexRequest request)
    {
        if (request.SearchDates is { } enabled && enabled != config.SearchDates)
        {
            var next = config with { SearchDates = enabled };
            next.SaveInstalled();
            lock (gate)
            {
                config = next;
                foreach (var drive in drives)
                {
                    if (enabled) drive.NeedsRebuild = drive.Built;
                    else { drive.Index?.DisableDates(); drive.DatesReady = false; }
                }
            }
        }
        return Reply("search-dates", [], 0, false);
    }

    /// <summary>
    /// Checks the channel for a newer signed release and, when one is ready, starts its installer, which
    /// waits for this service to stop before it replaces it.
    /// </summary>
    private async Task UpdateAsync(string channel)
    {
        string state;
        try
        {
            using var update = new UpdateService(folder, folder, channel);
            await update.CheckAsync(userInitiated: true, stop.Token).ConfigureAwait(false);
            var status = update.Status;
            state = status.Phase != UpdatePhase.Ready ? status.Detail
                : update.LaunchInstaller(relaunch: false, out var reason) ? "installing the update" : reason;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or HttpRequestException or InvalidOperationException)
        {
            state = "update failed: " + e.Message;
        }
        lock (gate) updateState = state;
    }
}
