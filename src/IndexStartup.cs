namespace BrariVo;

/// <summary>
/// The background index is optional. When its service is installed, starting the app starts it if
/// it stopped, and once it answers with a version other than this app's, and updates are
/// automatic, it is asked to update itself on the app's channel. Nothing here installs it.
/// </summary>
internal static class IndexStartup
{
    internal static async Task EnsureAsync(bool automatic, string channel, CancellationToken token)
    {
        IndexServiceState state = IndexClient.State(out _);
        if (state is IndexServiceState.NotInstalled or IndexServiceState.Unknown) return;
        if (state == IndexServiceState.Stopped && !IndexClient.Control(true)) return;
        // A started service takes a moment to open its pipe; it is given half a minute.
        for (int attempt = 0; attempt < 30 && !token.IsCancellationRequested; attempt++)
        {
            if (IndexClient.Status() is { } status)
            {
                if (automatic && status.Version != AppVersion.Number) IndexClient.Update(channel);
                return;
            }
            await Task.Delay(1000, token).ConfigureAwait(false);
        }
    }
}
