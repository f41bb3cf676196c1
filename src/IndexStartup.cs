namespace BrariVo;

/// <summary>
/// The background index is optional. When its service is installed, starting the app starts it if
/// it stopped, and once it answers with a version other than this app's, and updates are
/// automatic, it is asked to update itself on the app's channel. Nothing here installs it.
/// </summary>
internal static class IndexStartup
{
    internal static Task EnsureAsync(bool automatic, string channel, CancellationToken token)
        => EnsureAsync(automatic, channel, () => IndexClient.State(out _), () => IndexClient.Control(true),
            () => IndexClient.Status(), chosen => IndexClient.Update(chosen), () => Task.Delay(1000, token), token);

    /// <summary>
    /// The service's state, start, status and update calls and the wait between polls are passed
    /// in, so a test can stand in for the service.
    /// </summary>
    internal static async Task EnsureAsync(bool automatic, string channel, Func<IndexServiceState> state,
        Func<bool> start, Func<IndexReply?> status, Func<string, IndexReply?> update, Func<Task> delay, CancellationToken token)
    {
        IndexServiceState current = state();
        if (current is IndexServiceState.NotInstalled or IndexServiceState.Unknown) return;
        if (current == IndexServiceState.Stopped && !start()) return;
        // With updates off there is nothing to ask the service for.
        if (!automatic) return;
        // A started service takes a moment to open its pipe; it is given half a minute.
        for (int attempt = 0; attempt < 30 && !token.IsCancellationRequested; attempt++)
        {
            if (status() is { } reply)
            {
                if (reply.Version != AppVersion.Number) update(channel);
                return;
            }
            await delay().ConfigureAwait(false);
        }
    }
}
