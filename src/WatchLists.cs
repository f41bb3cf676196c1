namespace BrariVo;

/// <summary>One watched file with its write and read counts and the time of its last activity.</summary>
/// <remarks>SizeChange is in bytes, or null when it is unknown.</remarks>
public sealed record WatchedFile(string Path, long Writes, long Reads, DateTime LastUtc, bool Direct, long? SizeChange = null);

/// <summary>A program path to trace and the time the trace was requested.</summary>
public sealed record ProgramTraceScope(string Path, DateTime RequestedUtc);

/// <summary>A request for a filtered, sorted table of traced files for one panel.</summary>
public sealed record TraceListRequest(string PanelId, string Path, string Filter, TraceFileSort Sort, bool Descending);

/// <summary>
/// One traced file's totals for the table, split into name and folder. Direct and Descendant flag
/// whether the watched program or one of its child processes touched it. Also lists opened, renamed
/// and deleted in that order, and is empty when all three counts are zero.
/// </summary>
public sealed record TraceFileRow(
    string Path,
    string Name,
    string Folder,
    long Reads,
    long ReadBytes,
    long Writes,
    long WrittenBytes,
    long Opens,
    long Renames,
    long Deletes,
    DateTime FirstUtc,
    DateTime LastUtc,
    bool Direct,
    bool Descendant)
{
    /// <summary>The non-zero secondary operations as text.</summary>
    public string Also => string.Join(", ", new[] { Opens > 0 ? "opened" : "", Renames > 0 ? "renamed" : "", Deletes > 0 ? "deleted" : "" }.Where(word => word.Length > 0));
}
