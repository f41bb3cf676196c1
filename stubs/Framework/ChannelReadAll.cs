// Stand-in for ChannelReader<T>.ReadAllAsync, which System.Threading.Channels gives only on
// .NET Core 3.0+ (netstandard2.1): every item as it arrives until the channel completes.
using System.Runtime.CompilerServices;
using System.Threading.Channels;

static class ChannelReadAllShim
{
    public static async IAsyncEnumerable<T> ReadAllAsync<T>(this ChannelReader<T> reader,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            while (reader.TryRead(out T? item))
                yield return item;
    }
}
