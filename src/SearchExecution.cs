namespace BrariVo;

/// <summary>The visible life of a search, kept beside the other per-window view facts.</summary>
internal sealed class SearchExecution
{
    internal const int MaximumRetries = 3;
    internal SearchViewPhase Phase { get; private set; }
    internal string Error { get; private set; } = "";
    internal DateTime StartedUtc { get; private set; }
    internal DateTime? RetryAtUtc { get; private set; }
    internal int AutomaticRetries { get; private set; }

    internal bool Running => Phase is SearchViewPhase.Searching or SearchViewPhase.Refreshing;

    /// <summary>
    /// Whether this pass is one the user can be shown mid-way through rather than waited on: a delayed
    /// rerun over results that are already laid out, where the previous answer may stand on screen until
    /// the new one lands.
    /// </summary>
    internal bool Quiet { get; private set; }
    internal bool Held { get; private set; }

    /// <summary>
    /// Pins a quiet pass's short term off now. The pass still runs and will still be applied.
    /// </summary>
    internal void Hold() { if (Running && Quiet) Held = true; }

    /// <summary>
    /// Whether this moment ought to look like a search. A quiet pass waits out a short term before it
    /// does, so one that answers within it is carried invisibly; a pass with nothing laid out yet says
    /// so from the start rather than after it.
    /// </summary>
    internal bool ShowsRunning(DateTime now) => Running && !Held && (!Quiet || (now - StartedUtc).TotalMilliseconds >= 500);

    /// <summary>
    /// The phase as the window should draw it. A carried pass keeps showing the results already laid out
    /// until its answer is ready, and a carried pass running over nothing draws a blank view rather than
    /// the running one. Everything else draws as recorded.
    /// </summary>
    internal SearchViewPhase DisplayPhase(DateTime now, bool hasMatches)
        => !Running || ShowsRunning(now) ? Phase : hasMatches ? SearchViewPhase.Ready : SearchViewPhase.Empty;
    internal bool Stopped => Phase == SearchViewPhase.Cancelled;

    internal bool RetryDue(DateTime now) => Phase == SearchViewPhase.Failed && RetryAtUtc is { } whenDue && now >= whenDue;

    internal void Reset()
    {
        Phase = SearchViewPhase.Idle;
        Error = "";
        RetryAtUtc = null;
        AutomaticRetries = 0;
        StartedUtc = default;
        Quiet = false;
        Held = false;
    }

    internal void Begin(bool hasResults, DateTime now, bool quiet = false)
    {
        Phase = hasResults ? SearchViewPhase.Refreshing : SearchViewPhase.Searching;
        StartedUtc = now;
        Error = "";
        RetryAtUtc = null;
        // Only a pass over results already shown can be quiet; with nothing laid out it reports
        // itself from the start.
        Quiet = quiet && hasResults;
        Held = false;
    }

    internal void Complete(bool hasMatches)
    {
        Phase = hasMatches ? SearchViewPhase.Ready : SearchViewPhase.Empty;
        Error = "";
        RetryAtUtc = null;
        AutomaticRetries = 0;
        Quiet = false;
        Held = false;
    }

    internal void Fail(string message, bool retryable, DateTime now)
    {
        Phase = SearchViewPhase.Failed;
        Error = message;
        RetryAtUtc = null;
        Quiet = false;
        Held = false;
        if (retryable && AutomaticRetries < MaximumRetries)
        {
            // Backs off 1, 2, then 4 seconds. After three automatic retries a failure stays failed
            // until Complete or Reset clears the count.
            RetryAtUtc = now.AddSeconds(1 << AutomaticRetries);
            AutomaticRetries++;
        }
    }

    internal void Cancel()
    {
        Phase = SearchViewPhase.Cancelled;
        Error = "";
        RetryAtUtc = null;
        Quiet = false;
        Held = false;
    }

    internal void Pause(bool hasResults, bool hasMatches)
    {
        if (!Running) return;
        // Going back to idle with no results means a paused first search leaves a blank view
        // rather than an empty one.
        Phase = hasResults ? hasMatches ? SearchViewPhase.Ready : SearchViewPhase.Empty : SearchViewPhase.Idle;
        Quiet = false;
        Held = false;
    }
}
