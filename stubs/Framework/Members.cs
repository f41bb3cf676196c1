// Stand-in for members of .NET 5+ types that net48 lacks and Polyfill doesn't give: nint.Zero and
// nint.Add, Array.Fill, string.Replace with a StringComparison, PipeOptions.CurrentUserOnly and FirstPipeInstance,
// FileAttributes.None, TcpListener.AcceptTcpClientAsync and TcpClient.ConnectAsync with a CancellationToken, and
// FolderBrowserDialog.UseDescriptionForTitle. Each does what its .NET namesake does, as far as net48
// can.
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;

static class MemberShims
{
    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
        public static nint Add(nint pointer, int offset) => IntPtr.Add(pointer, offset);
    }

    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++) array[i] = value;
        }
    }

    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        if (oldValue.Length == 0) throw new ArgumentException("The string to replace can't be empty.", nameof(oldValue));
        var result = new StringBuilder(text.Length);
        int at = 0;
        for (int found; (found = text.IndexOf(oldValue, at, comparison)) >= 0; at = found + oldValue.Length)
            result.Append(text, at, found - at).Append(newValue);
        return result.Append(text, at, text.Length - at).ToString();
    }

    extension(PipeOptions)
    {
        // net48's pipes refuse .NET's flag; there the pipe security the code sets limits the pipe
        // to its user instead.
        public static PipeOptions CurrentUserOnly => PipeOptions.None;

        // net48 refuses .NET's flag too; there a pipe made with one instance allowed is already
        // the only one.
        public static PipeOptions FirstPipeInstance => PipeOptions.None;
    }

    extension(FileAttributes)
    {
        public static FileAttributes None => 0;
    }

    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken token)
    {
        // net48 can't cancel an accept; stopping the listener ends it, as cancellation does.
        using (token.Register(listener.Stop))
        {
            try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }
    }

    public static async Task ConnectAsync(this TcpClient client, IPAddress address, int port, CancellationToken token)
    {
        // net48 can't cancel a connect; closing the client ends it, as cancellation does.
        using (token.Register(client.Close))
        {
            try { await client.ConnectAsync(address, port).ConfigureAwait(false); }
            catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        // net48's dialog always shows its own title; the description is shown inside it instead.
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
