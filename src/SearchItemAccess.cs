/*
 * Tests whether a file can be opened and queried, and reads its last-write time, through Win32
 * CreateFile and GetFileInformationByHandle on extended-length paths.
 */
using System.Runtime.InteropServices; using Microsoft.Win32.SafeHandles;
namespace BrariVo;
public static class SearchItemAccess {
 const uint FileRead = 0x80, ShareAll = 7, OpenExisting = 3, FileFlags = 0x02200000;
 /// <summary>
 /// True only when the handle opens and the information call succeeds; the handle is disposed
 /// either way.
 /// </summary>
 public static bool CanRead(string path) { using var handle = Open(path); return !handle.IsInvalid && GetFileInformationByHandle(handle, out Information _); }
 /// <summary>
 /// Null when either call fails; otherwise the Written FILETIME is converted by
 /// SearchDateMetadata.FileTimeTicks.
 /// </summary>
 public static long? Modified(string path) { using var handle = Open(path); return handle.IsInvalid || !GetFileInformationByHandle(handle, out Information information) ? null : SearchDateMetadata.FileTimeTicks(information.Written); }
 static SafeFileHandle Open(string path) => CreateFile(LongPath(path), FileRead, ShareAll, nint.Zero, OpenExisting, FileFlags, nint.Zero);
 /// <summary>
 /// Already-prefixed paths pass through, "\\server\share" becomes "\\?\UNC\server\share", and
 /// "C:\a" becomes "\\?\C:\a".
 /// </summary>
 static string LongPath(string path) => path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path : path.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + path[2..] : @"\\?\" + path;
 [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
 static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);
 [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetFileInformationByHandle(SafeFileHandle file, out Information information);
 /// <summary>
 /// The field order and 4-byte packing must match BY_HANDLE_FILE_INFORMATION, with each FILETIME
 /// read as a long.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, Pack = 4)] struct Information {
  public uint Attributes; public long Created, Accessed, Written; public uint VolumeSerial, SizeHigh, SizeLow, Links, FileIndexHigh, FileIndexLow;
 }
}
