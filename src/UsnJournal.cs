namespace BrariVo;

/// <summary>One change record from the volume journal: what it names, and why it was written.</summary>
/// <remarks>
/// A class, not a struct: Mono drops the collector's write barrier when a struct this size that holds a
/// reference is stored into a dictionary, and the heap breaks under the records kept that way.
/// </remarks>
public sealed record UsnEntry(
    ulong File, ulong Parent, string Name, bool Directory, uint Reason, long TimeStamp, long Usn,
    long ModifiedTicks = 0);

/// <summary>
/// A name within its parent folder, as the journal reports it.
/// </summary>
public readonly record struct LayoutName(ulong Parent, string Name);
