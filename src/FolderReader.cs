/*
 * Lists a Windows folder by opening it with CreateFile under backup semantics and calling
 * GetFileInformationByHandleEx repeatedly with a per-thread 64 KB buffer. Each call fills the
 * buffer with a batch of packed FILE_ID_BOTH_DIR_INFO records, and Parse turns them into
 * FolderItem values until ERROR_NO_MORE_FILES ends the listing. Open and Failure are shared by
 * Read and VolumeSerial, and they turn Win32 error codes into .NET exceptions. Identity joins a
 * volume serial with a file ID so that keys stay distinct across volumes. Time converts raw
 * FILETIME values.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BrariVo;

public readonly record struct FolderItem(string Name, FileAttributes Attributes, long Size, long Allocated, long Created, long Modified, long FileId)
{
    public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
    public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
}

public static class FolderReader
{
    // The buffer is FILE_ID_BOTH_DIR_INFO followed by the name.
    private const int FileIdBothDirectoryInfo = 10;
    private const int NoMoreFiles = 18; // ERROR_NO_MORE_FILES: the listing has ended.
    /// <summary>
    /// One array per thread, reused by every Read call on that thread, so concurrent readers never
    /// share a buffer.
    /// </summary>
    [ThreadStatic] private static byte[]? listing;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass, byte[] buffer, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

    public static List<FolderItem> Read(string folder)
    {
        var items = new List<FolderItem>();
        using var directory = Open(folder);
        var buffer = listing ??= new byte[64 * 1024];
        while (true)
        {
            // Each call on the same handle continues from where the previous batch ended,
            // overwriting the buffer.
            if (!GetFileInformationByHandleEx(directory, FileIdBothDirectoryInfo, buffer, buffer.Length))
            {
                int error = Marshal.GetLastWin32Error();
                if (error == NoMoreFiles)
                    return items;
                throw Failure(error, folder);
            }
            Parse(buffer, items);
        }
    }

    // The volume's identity. Nothing in the items reveals it: Windows fills FileId with the NTFS file
    // reference, which is unique only within one volume.
    public static uint VolumeSerial(string folder)
    {
        using var directory = Open(folder);
        if (!GetFileInformationByHandle(directory, out var information))
            throw Failure(Marshal.GetLastWin32Error(), folder);
        return information.VolumeSerial;
    }

    /// <summary>
    /// The ulong cast prints negative IDs without a sign, for example serial 0x1A2B and fileId -1
    /// give "00001A2B:FFFFFFFFFFFFFFFF".
    /// </summary>
    public static string Identity(uint volumeSerial, long fileId)
        => $"{volumeSerial:X8}:{(ulong)fileId:X16}";

    public static void Parse(ReadOnlySpan<byte> buffer, List<FolderItem> items)
    {
        int offset = 0;
        // 104 is the fixed record header: times at 8 to 32, sizes at 40 and 48, attributes at 56,
        // name length at 60, FileId at 96, and the name starts at 104.
        while (offset + 104 <= buffer.Length)
        {
            var entry = buffer[offset..];
            int next = BitConverter.ToInt32(entry);
            // The length is in bytes, not chars, so "ab" gives 4 and the cast below yields two
            // UTF-16 chars.
            int length = BitConverter.ToInt32(entry[60..]);
            if (104 + length > entry.Length)   // a name reaching past the buffer would read out of range
                return;
            string name = MemoryMarshal.Cast<byte, char>(entry.Slice(104, length)).ToString();
            bool metadata = name is "." or "..";
            if (!metadata)
                items.Add(new(
                    name,
                    (FileAttributes)BitConverter.ToUInt32(entry[56..]),
                    BitConverter.ToInt64(entry[40..]),
                    BitConverter.ToInt64(entry[48..]),
                    BitConverter.ToInt64(entry[8..]),
                    BitConverter.ToInt64(entry[24..]),
                    BitConverter.ToInt64(entry[96..])));
            // A zero NextEntryOffset marks the last record of this batch, and a negative offset is
            // treated the same way so the loop never moves backwards.
            if (next <= 0)
                return;
            offset += next;
        }
    }

    public static DateTime? Time(long fileTime)
    {
        // Zero or negative means unset, and the upper bound keeps FromFileTimeUtc from throwing.
        if (fileTime <= 0 || fileTime > DateTime.MaxValue.ToFileTimeUtc())
            return null;
        var time = DateTime.FromFileTimeUtc(fileTime);
        // 1601 is the FILETIME epoch year, so times inside that year are treated as unset.
        return time.Year <= 1601 ? null : time;
    }

    internal static SafeFileHandle Open(string folder)
    {
        // For example, \\server\share becomes \\?\UNC\server\share and C:\x becomes \\?\C:\x.
        string native = folder.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + folder[2..] : @"\\?\" + folder;
        var directory = CreateFile(native,
            /* FILE_LIST_DIRECTORY | SYNCHRONIZE */ 0x100001,
            /* read | write | delete: Directory.Delete and Directory.Move still open the folder */ 7,
            IntPtr.Zero,
            /* OPEN_EXISTING */ 3,
            /* backup semantics */ 0x02000000,
            IntPtr.Zero);
        if (directory.IsInvalid)
        {
            // The error is read before Dispose, so a later native call cannot overwrite it.
            int error = Marshal.GetLastWin32Error();
            directory.Dispose();
            throw Failure(error, folder);
        }
        return directory;
    }

    /// <summary>
    /// Returns rather than throws, so callers write "throw Failure(...)".
    /// </summary>
    private static Exception Failure(int error, string folder)
        => error switch
        {
            2 or 3 => new DirectoryNotFoundException("Not found: " + folder),   // FILE_NOT_FOUND, PATH_NOT_FOUND
            5 => new UnauthorizedAccessException("Access is denied: " + folder),   // ACCESS_DENIED
            _ => new IOException(new Win32Exception(error).Message + ": " + folder, error),
        };

    /// <summary>
    /// Pack = 4 matches the native layout, where each time value sits at a 4-byte offset; default
    /// packing would pad Created out to offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct FileInformation   // BY_HANDLE_FILE_INFORMATION
    {
        public uint Attributes;
        public long Created, Accessed, Written;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, FileIndexHigh, FileIndexLow;
    }
}
