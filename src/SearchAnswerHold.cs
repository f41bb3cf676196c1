namespace BrariVo;

/// <summary>
/// The one answer a window is holding back for its animation to finish, kept together where the window
/// can be asked whether it has one at all.
/// </summary>
internal sealed class SearchAnswerHold<T> where T : class
{
    private T? held;

    internal bool Has => held is not null;

    internal void Hold(T answer) => held = answer;

    internal void Drop() => held = null;

    /// <summary>
    /// Releases the held answer once the animation allows it, either after the driver settled it or
    /// because the screen it was waiting for has gone and the driver has nothing of it to settle.
    /// </summary>
    internal T? Release(bool settled)
    {
        // Keeps the answer held until settled. Releasing empties the hold, so each answer comes
        // out once.
        if (!settled || held is null) return null;
        var ready = held;
        held = null;
        return ready;
    }
}
