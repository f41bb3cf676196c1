using System.IO.Pipes;

namespace BrariVo;

internal sealed partial class McpLinkServer
{
    /// <summary>
    /// Keeps a pipe instance waiting for the next client; each connection is answered on its own
    /// task, so the loop returns at once to listen again. With <see cref="Instances"/> connections
    /// open, Windows refuses another instance until one is released. Who may connect is the pipe's
    /// security (<see cref="McpLink.Security"/>).
    /// </summary>
    private async Task ServeAsync(CancellationToken token)
    {
        PipeSecurity? security = McpLink.Security();
        try
        {
            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                try
                {
                    pipe = NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, Instances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
                }
                catch (IOException) { await Task.Delay(TimeSpan.FromSeconds(1), token).ConfigureAwait(false); continue; }
                Serving = true;
                // Mono's pipes ignore the token while they wait for a client; there closing the
                // pipe ends the wait.
                try { using (token.Register(pipe.Dispose)) await pipe.WaitForConnectionAsync(token).ConfigureAwait(false); }
                catch (Exception e) when (e is OperationCanceledException || e is ObjectDisposedException && token.IsCancellationRequested)
                { pipe.Dispose(); break; }
                catch (IOException) { pipe.Dispose(); continue; }
                _ = Task.Run(() => ConnectionAsync(pipe, token));
            }
        }
        catch (OperationCanceledException) { }
        finally { Serving = false; }
    }
}
