using System.IO;

namespace BrariVo;

/// One card in the shell's grid. A pure value: either a real filesystem item or a drive, which is the same kind
/// of thing to the layout, filter, sort, and picker, and only differs in how it is opened and named.
public sealed record BrowseEntry(
    string Path,
    string Name,
    bool IsDirectory,
    long Bytes,
    DateTime? ModifiedUtc,
    bool Hidden = false)
{
    /// <summary>
    /// Init-only extras; a plain file leaves the drive fields at their defaults.
    /// </summary>
    public DateTime? CreatedUtc { get; init; }
    /// <summary>
    /// False when Bytes is not a real size, so it should not be shown or sorted as one.
    /// </summary>
    public bool SizeKnown { get; init; } = true;
    public bool Drive { get; init; }
    public long? Available { get; init; }
    public long? Capacity { get; init; }
    public KnownPlace? Known { get; init; }
    public DriveType DriveKind { get; init; }
    public string Format { get; init; } = "";
}
