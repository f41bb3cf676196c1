namespace BrariVo;

/// <summary>One change record from the volume journal: what it names, and why it was written.</summary>
public readonly record struct UsnEntry(
    ulong File, ulong Parent, string Name, bool Directory, uint Reason, long TimeStamp, long Usn,
    long ModifiedTicks = 0);

/// <summary>
/// A name within its parent folder, as the journal reports it.
/// </summary>
public readonly record struct LayoutName(ulong Parent, string Name);
