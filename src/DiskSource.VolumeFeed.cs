/*
 * Drives the feed side of a session: running the scan within an optional shared budget, deciding
 * whether the shared volume feed can take over monitoring again, polling it for changes, and
 * catching up from a saved cursor. `Take` turns feed changes into queued notifications and moves
 * `Cursor` forward. After the worker applies them, `Applied` copies the cursor to `AppliedCursor`,
 * and `SaveCursor` writes it to the store with a time limit. Repeated feed failure or a journal
 * gap clears the cursors and marks the session for resynchronization.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

public sealed partial class DiskSource
{
    /// <summary>
    /// Holds the store's consistent read open while the action runs, for tests.
    /// </summary>
    internal void TestHoldStore(Action hold)
    {
        var s = Volatile.Read(in current);
        // Runs the action inside the store's consistent read; nothing happens when no session is
        // open.
        s?.Store.ConsistentRead<int>(() => { hold(); return 0; });
    }
    /// <summary>
    /// Runs the scan, first waiting for a slot in the shared scan budget when
    /// there is one.
    /// </summary>
    private async Task ScanAsync(Session s)
    {
        // With no shared budget, the scan runs at once. Otherwise the session shows as queued and
        // provisional until a slot is free, and the slot is returned even if the scan throws.
        if (scanBudget is null) { await ScanCoreAsync(s); return; }
        s.Phase = "Queued"; s.Provisional = true;
        await scanBudget.EnterAsync(s.Cancellation.Token);
        try { await ScanCoreAsync(s); } finally { scanBudget.Leave(); }
    }
    private bool FeedReturned(Session s, DiskScanScope scope)
    {
        // The feed can take over only for a full scope, when the session has none, a shared feed
        // exists, at least FeedDeclinedPause has passed since a decline, and the feed serves this
        // root.
        if (s.VolumeFeed is not null || Feed is not { } shared || scope.ProcessPathsOnly || scope.Exploration)
            return false;
        var declined = s.FeedDeclinedUtc;
        return (declined is null || DateTime.UtcNow - declined.Value > FeedDeclinedPause) &&
            shared.Serves(s.Store.Root);
    }

    private static bool Monitored(Session s) => s.Watcher is not null || s.VolumeFeed is not null;

    /// <summary>
    /// Polls the shared volume service for changes under the root since the
    /// stored place. Sustained failure hands monitoring back to the session's
    /// own watcher, so a vanished service stops being a stall.
    /// </summary>
    private void Poll(Session s)
    {
        // Polling needs both a feed and a cursor to start from.
        if (s.VolumeFeed is not { } feed || s.Cursor is not { } cursor) return;
        var now = DateTime.UtcNow;
        var reply = feed.Changes(s.Store.Root, cursor);
        if (reply is null || reply.State.StartsWith("unavailable", StringComparison.Ordinal))
        {
            // Only the first failure time is kept. Retries come every 2 seconds; once failures
            // have lasted longer than FeedPatience, the session drops the feed, starts its own
            // watcher, and marks a gap counted as an error rather than an overflow.
            s.FeedFailingSinceUtc ??= now;
            s.NextPollUtc = now.AddSeconds(2);
            if (now - s.FeedFailingSinceUtc > FeedPatience)
            {
                s.VolumeFeed = null;
                s.Cursor = null;
                s.FeedFailingSinceUtc = null;
                StartWatcher(s);
                MarkGap(s, "The background service stopped answering; reconciling.", false);
            }
            return;
        }
        s.FeedFailingSinceUtc = null;
        // The journal no longer reaches the cursor, so both cursors are cleared and a
        // resynchronization is requested.
        if (reply.Gap)
        {
            s.Cursor = null;
            s.AppliedCursor = null;
            MarkGap(s, "The drive's change journal no longer reaches back to BrariVo's place; reconciling.");
            return;
        }
        if (reply.State == "busy")
        {
            s.NextPollUtc = now.AddSeconds(1);
            return;
        }
        Take(s, reply);
        // When the feed reports more pending changes, the next poll is due immediately.
        s.NextPollUtc = reply.More ? now : now.AddSeconds(1);
    }

    /// <summary>
    /// Queues a feed's changes as notifications and advances the cursor past them.
    /// </summary>
    private void Take(Session s, IndexReply reply)
    {
        foreach (var change in reply.Changes ?? Array.Empty<IndexChange>())
        {
            // Any unrecognised change kind is treated as a modification.
            var kind = change.Kind switch
            {
                "created" => WatcherChangeTypes.Created,
                "deleted" => WatcherChangeTypes.Deleted,
                "renamed" => WatcherChangeTypes.Renamed,
                _ => WatcherChangeTypes.Changed
            };
            // Only renames keep the old path. Ticks are clamped into the DateTime range, so
            // out-of-range values do not throw.
            Enqueue(s, new Notification(kind, change.Path, kind == WatcherChangeTypes.Renamed ? change.OldPath : null,
                new DateTime(Math.Clamp(change.Ticks, 0, DateTime.MaxValue.Ticks), DateTimeKind.Utc)));
        }
        // The cursor moves before the changes are applied; `AppliedCursor` follows only through
        // `Applied`.
        if (reply.Cursor is not null)
            s.Cursor = reply.Cursor;
    }

    private void Applied(Session s)
    {
        // A cursor is recorded as applied only while live with no rescan pending, so a saved
        // cursor never covers changes still waiting on a rescan.
        if (s.VolumeFeed is null || s.Cursor is null || s.NeedsRescan || s.Phase != "Live") return;
        s.AppliedCursor = s.Cursor;
        SaveCursor(s);
    }

    private static void SaveCursor(Session s, bool force = false)
    {
        var cursor = s.AppliedCursor;
        // Skipped when nothing has been applied or it is already saved, and, unless forced, within
        // 10 seconds of the last save.
        if (cursor is null || cursor == s.SavedCursor || !force && DateTime.UtcNow - s.CursorSavedUtc < TimeSpan.FromSeconds(10))
            return;
        // The error summary is saved alongside the cursor, so a later catch-up can restore it.
        s.Store.SetMeta(ScanKey, JsonSerializer.Serialize(new SavedScan(Interlocked.Read(ref s.Errors), s.ScanIncomplete, s.Error, s.ScanSeconds)));
        s.Store.SetMeta(JournalKey, cursor);
        s.SavedCursor = cursor;
        s.CursorSavedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Follows the feed from the stored cursor up to the present instead of
    /// rescanning. Returns false when the feed cannot reach back that far.
    /// </summary>
    private async Task<bool> CatchUpAsync(Session s)
    {
        if (s.VolumeFeed is not { } feed || s.Cursor is not { } start) return false;
        s.Phase = "Catching up";
        s.Provisional = true;
        var clock = Stopwatch.StartNew();
        var token = s.Cancellation.Token;
        // Saved error counts are restored before catching up. Unreadable JSON is ignored and
        // leaves the counters as they were.
        if (s.Store.GetMeta(ScanKey) is { } saved)
        {
            try
            {
                if (JsonSerializer.Deserialize<SavedScan>(saved) is { } scan)
                {
                    Interlocked.Exchange(ref s.Errors, scan.Errors);
                    s.ScanIncomplete = scan.Incomplete;
                    s.Error = scan.Error;
                }
            }
            catch (JsonException) { }
        }
        int round = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var reply = feed.Changes(s.Store.Root, s.Cursor!);
            // Any failure clears both cursors and returns false.
            if (reply is null || reply.Gap || reply.State.StartsWith("unavailable", StringComparison.Ordinal))
            {
                s.Cursor = null;
                s.AppliedCursor = null;
                return false;
            }
            if (reply.State == "busy")
            {
                // `round` counts every reply, busy or not, so busy replies are tolerated only
                // until more than 120 rounds have passed, with 500 ms between busy retries.
                if (round > 120) return false;
                await Task.Delay(500, token).ConfigureAwait(false);
            }
            else
            {
                Take(s, reply);
                // Each reply's changes are applied at once rather than left for the worker.
                Apply(s, Drain(s));
                if (!reply.More) break;
                await Task.Yield();
            }
            round++;
        }
        s.ScanSeconds = Math.Max(clock.Elapsed.TotalSeconds, 0.001);
        // Remains provisional if the changes raised a rescan or the restored scan was incomplete.
        s.Provisional = s.NeedsRescan || s.ScanIncomplete;
        s.Phase = s.NeedsRescan ? "Resynchronizing" : "Live";
        s.AppliedCursor = s.NeedsRescan ? null : s.Cursor;
        // Forced save, but only when the cursor actually moved during the catch-up.
        if (s.Cursor != start) SaveCursor(s, true);
        return true;
    }
}
