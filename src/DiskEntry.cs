namespace BrariVo;

/// <summary>
/// Scanned file or folder. Bytes is the entry's own size, while Files and TotalBytes presumably
/// aggregate its contents.
/// </summary>
public sealed record DiskEntry(
    long Id,
    string Path,
    string? Parent,
    string Name,
    bool IsDirectory,
    long Bytes,
    DateTime? ModifiedUtc,
    long Files,
    long TotalBytes,
    DateTime? CreatedUtc = null,
    bool IsUnscanned = false)
{
    /// <summary>A file's extension with its dot, as Path.GetExtension gives it; empty for a folder.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Extension => IsDirectory ? "" : System.IO.Path.GetExtension(Name);
}
