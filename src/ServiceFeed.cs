namespace BrariVo;

/// <summary>
/// A running index service feed. It serves whole drives through the
/// service's textual list and change requests.
/// </summary>
public sealed class ServiceFeed : IVolumeFeed
{
    public static readonly ServiceFeed Shared = new();

    /// <summary>
    /// Only a bare drive root qualifies: GetPathRoot must return the path unchanged, so a subfolder
    /// falls to another feed even on an indexed drive.
    /// </summary>
    public bool Serves(string root)
    {
        var drive = Path.GetPathRoot(root);
        return drive is not null &&
            drive.Equals(root, StringComparison.OrdinalIgnoreCase) &&
            IndexClient.Supports("list2", root) &&
            IndexClient.Supports("changes", root);
    }

    public Task<Stream> ListAsync(string root, CancellationToken cancellation)
        => IndexClient.ListAsync(root, cancellation);

    /// <summary>
    /// The change request is always made with 3000 as its third argument.
    /// </summary>
    public IndexReply Changes(string root, string cursor)
        => IndexClient.Changes(root, cursor, 3000);
}
