namespace BrariVo;

/// <summary>
/// How a search asks again, kept apart from the window so the rule can be told plainly: how old a carried
/// answer may grow before something reruns it, and which runs are quiet. The interval is read as it
/// stands each time, so a change takes effect on the next check rather than only once the gate is rebuilt.
/// </summary>
internal sealed class SearchRerunGate
{
    internal const double BackgroundIntervalSeconds = 4;
    internal const double KeyboardSettleSeconds = 1;
    internal const double StatusDelayMilliseconds = 500;

    private readonly Func<DateTime> clock;
    private DateTime lastAnswerUtc;

    internal SearchRerunGate(Func<DateTime>? clock = null) => this.clock = clock ?? (() => DateTime.UtcNow);

    internal TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(BackgroundIntervalSeconds);

    /// <summary>When an answer last landed, and so when the current results took shape.</summary>
    internal DateTime LastAnswerUtc => lastAnswerUtc;

    /// <summary>
    /// Uses the injected clock so BackgroundDue measures against the same time source.
    /// </summary>
    internal void Answered() => lastAnswerUtc = clock();

    /// <summary>Why a run starts: a changed request, a failed one asked again, or an answered one rerun.</summary>
    internal static SearchRunCause CauseOf(bool requestChanged, bool clockRefresh, bool failed, bool answered)
    {
        // A changed request outranks a failure, so editing the request after an error starts a
        // user or clock run rather than a retry.
        if (requestChanged) return clockRefresh ? SearchRunCause.Clock : SearchRunCause.User;
        if (failed) return SearchRunCause.Retry;
        // With neither answered nor failed, a run is treated as the user's own.
        return answered ? SearchRunCause.Background : SearchRunCause.User;
    }

    /// <summary>
    /// Whether <paramref name="cause"/> is one a pointer or a key should not interrupt.
    /// </summary>
    internal static bool IsQuiet(SearchRunCause cause) => cause is SearchRunCause.Background or SearchRunCause.Clock;

    /// <summary>Whether a run of <paramref name="cause"/> may start now; only a background run waits.</summary>
    internal bool MayStart(SearchRunCause cause, bool pointerHeld, DateTime keyboardUtc)
        => cause != SearchRunCause.Background || BackgroundDue(pointerHeld, keyboardUtc);

    /// <summary>
    /// Whether the clock's elapsed time on its own should run the search, without a keystroke or a click:
    /// the input has settled and one interval has passed since the last answer landed.
    /// </summary>
    internal bool BackgroundDue(bool pointerHeld, DateTime keyboardUtc)
    {
        var now = clock();
        // With no answer yet, lastAnswerUtc is the default minimum, so the first background check
        // is due as soon as input settles.
        return Settled(pointerHeld, keyboardUtc, now) && now - lastAnswerUtc >= Interval;
    }

    /// <summary>
    /// Whether the held pointer and the last keystroke leave the way clear for a background pass; when
    /// they do not, it waits another tick rather than redrawing under them.
    /// </summary>
    internal static bool Settled(bool pointerHeld, DateTime keyboardUtc, DateTime now)
        => !pointerHeld && now - keyboardUtc >= TimeSpan.FromSeconds(KeyboardSettleSeconds);
}
