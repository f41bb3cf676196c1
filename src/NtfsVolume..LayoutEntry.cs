using System.IO;

namespace BrariVo;


/// <summary>
/// Record of the NTFS file layout data for one file.
/// </summary>
public readonly record struct LayoutEntry(
    ulong File, FileAttributes Attributes,
    long Created, long Modified,
    long Size, long Allocated,
    uint SecurityId,
    LayoutName[] Names)
{
    ///<summary>
    ///True if this entry is a folder rather than a file.
    ///</summary>
    public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
}
