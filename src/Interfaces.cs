/*
 * Contracts for encoding scene activity into GPU records, a key store of named values, shell-new
 * class lookup, and a per-root volume feed.
 */
namespace BrariVo;

internal interface IActivityVisualStyle
{
    /// <summary>
    /// When a call goes through the interface type, the defaults for duration and now come from
    /// this declaration.
    /// </summary>
    GpuActivity[] Encode(IReadOnlyList<SceneActivity> observations, DateTime epoch, float duration = 1f, DateTime? now = null);
}

internal interface IIntegrationRegistry
{
    bool Exists(string key);
    IntegrationValue Read(string key, string name);
    string[] Names(string key);
    string[] Children(string key);
    void Write(string key, string name, IntegrationValue value);
    void DeleteValue(string key, string name);
    void DeleteEmptyKey(string key);
    void Flush();
}

public interface IShellNewRegistry
{
    IEnumerable<string> Classes();
    string[] SubKeys(string key);
    bool Exists(string key);
    object Value(string key, string name);
    string Text(string value);
    string FindTemplate(string name);
    bool FileExists(string path);
}

public interface IVolumeFeed
{
    bool Serves(string root);
    /// <summary>
    /// Listing is asynchronous and cancellable, while Changes is synchronous and takes a cursor
    /// string.
    /// </summary>
    Task<Stream> ListAsync(string root, CancellationToken cancellation);
    IndexReply Changes(string root, string cursor);
}
