namespace BrariVo;

/// <summary>
/// Why the change journal wrote a record: the reason bits of a <see cref="UsnEntry"/>, under the names
/// the index applies them by. The same bits stand in <see cref="NtfsVolume"/> as its Reason constants.
/// </summary>
public static class UsnReason
{
    public const uint DataOverwrite = 0x0001;
    public const uint DataExtend = 0x0002;
    public const uint DataTruncation = 0x0004;
    public const uint Created = NtfsVolume.ReasonCreate;
    public const uint Deleted = NtfsVolume.ReasonDelete;
    /// <summary>The record names the entry as it was before a rename or move.</summary>
    public const uint RenameOld = NtfsVolume.ReasonRenameOld;
    /// <summary>The record names the entry as it is after a rename or move.</summary>
    public const uint Rename = NtfsVolume.ReasonRenameNew;
    public const uint BasicInfo = 0x8000;
    public const uint Close = NtfsVolume.ReasonClose;
}
