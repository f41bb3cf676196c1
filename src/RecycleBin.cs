using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace BrariVo;

/// <summary>
/// Exact Recycle Bin items. An item is named by its ID list in the Bin's own namespace; it is read
/// again from the shell before anything acts on it, and its original path and deletion time come
/// from the $I record Windows keeps beside the recycled $R data.
/// </summary>
public static class RecycleBin
{
    /// <summary>The entry a Bin identity names now, or null when it is not a direct Bin item or is
    /// gone. A filesystem identity of the same data never qualifies.</summary>
    public static RecycleEntry? ReadItem(RecycleItemId id)
    {
        if (!RecycleShell.TryPidl(id, out nint pidl)) return null;
        ShellCom.IShellItem? item = null;
        try
        {
            Guid shellItem = typeof(ShellCom.IShellItem).GUID;
            if (ShellCom.SHCreateItemFromIDList(pidl, ref shellItem, out item) < 0) return null;
            return RecycleShell.Entry(item, id.Value);
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException) { return null; }
        finally
        {
            ShellCom.Release(item);
            Marshal.FreeCoTaskMem(pidl);
        }
    }

    /// <summary>The Bin entry an exact recycle receipt stands for: the receipt names the recycled
    /// data on disk, and the entry is the Bin item holding that very data.</summary>
    public static RecycleEntry? FromReceiptId(RecycleItemId receipt) =>
        FromReceiptIds([receipt]).GetValueOrDefault(receipt.Value);

    /// <summary>Bin entries by receipt id; receipts whose data is no longer in the Bin are left
    /// out. The Bin is walked once for all of them.</summary>
    public static Dictionary<string, RecycleEntry> FromReceiptIds(IEnumerable<RecycleItemId> receipts)
    {
        var found = new Dictionary<string, RecycleEntry>(StringComparer.Ordinal);
        var wanted = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (RecycleItemId receipt in receipts.Distinct())
        {
            // A receipt that already names a Bin item needs no conversion.
            if (ReadItem(receipt) is { } entry) { found[receipt.Value] = entry; continue; }
            string physical;
            ShellCom.IShellItem? item = null;
            try
            {
                item = ShellCom.FromId(receipt.Value);
                physical = ShellCom.Name(item, ShellCom.FileSystemPath);
            }
            catch (Exception e) when (e is COMException or IOException or ArgumentException or FormatException) { continue; }
            finally { ShellCom.Release(item); }
            if (physical.Length == 0) continue;
            if (!wanted.TryGetValue(physical, out var ids)) wanted[physical] = ids = [];
            ids.Add(receipt.Value);
        }
        if (wanted.Count == 0) return found;
        // A Bin that cannot be walked leaves the remaining receipts without an entry, as receipts
        // whose data is gone are.
        try
        {
            RecycleShell.Walk(CancellationToken.None, child =>
            {
                string physical = ShellCom.Name(child, ShellCom.FileSystemPath);
                if (!wanted.TryGetValue(physical, out var ids)) return true;
                wanted.Remove(physical);
                if (RecycleShell.Entry(child, ShellCom.Id(child)) is { } entry)
                    foreach (string id in ids) found[id] = entry;
                return wanted.Count > 0;
            });
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or InvalidCastException) { }
        return found;
    }

    /// <summary>Windows' own Properties sheet for one Bin item.</summary>
    public static void Properties(nint owner, RecycleItemId id)
    {
        if (!RecycleShell.TryPidl(id, out nint pidl)) throw new IOException("That item is no longer in the Recycle Bin.");
        try
        {
            var info = new SHELLEXECUTEINFO
            {
                cbSize = Marshal.SizeOf<SHELLEXECUTEINFO>(),
                fMask = SEE_MASK_INVOKEIDLIST,
                hwnd = owner,
                lpVerb = "properties",
                nShow = 1,
                lpIDList = pidl,
            };
            if (!ShellExecuteExW(ref info)) throw new Win32Exception();
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    /// <summary>
    /// The original path and deletion time in a $I record: the Vista form is a fixed 544 bytes
    /// with the path from byte 24; the Windows 10 form gives the path's length, terminator
    /// included, at byte 24 and the path from byte 28. Null for anything else.
    /// </summary>
    public static (string, DateTime)? ReadInfo(byte[] record)
    {
        if (record.Length < 28) return null;
        long version = BitConverter.ToInt64(record, 0);
        long deleted = BitConverter.ToInt64(record, 16);
        string path;
        if (version == 1 && record.Length >= 544)
        {
            path = Encoding.Unicode.GetString(record, 24, 520);
            int end = path.IndexOf('\0');
            if (end < 0) return null;
            path = path[..end];
        }
        else if (version == 2)
        {
            int count = BitConverter.ToInt32(record, 24);
            if (count < 2 || 28 + count * 2L > record.Length || BitConverter.ToUInt16(record, 28 + (count - 1) * 2) != 0) return null;
            path = Encoding.Unicode.GetString(record, 28, (count - 1) * 2);
        }
        else return null;
        if (path.Length == 0 || path.IndexOf('\0') >= 0 || deleted < 0 || deleted > DateTime.MaxValue.ToFileTimeUtc()) return null;
        return (path, DateTime.FromFileTimeUtc(deleted));
    }

    /// <summary>The size a $I record gives for what was recycled; for a folder, its whole
    /// contents.</summary>
    internal static long? RecordedBytes(byte[] record) =>
        record.Length >= 16 && BitConverter.ToInt64(record, 8) is >= 0 and var size ? size : null;

    /// <summary>Empties the whole Bin, with Windows' own confirmation; false when it did not
    /// happen.</summary>
    public static bool EmptyNative(nint owner) => SHEmptyRecycleBinW(owner, null, 0) >= 0;

    private const uint SEE_MASK_INVOKEIDLIST = 0x0000000C;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHELLEXECUTEINFO
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        public string? lpVerb;
        public string? lpFile;
        public string? lpParameters;
        public string? lpDirectory;
        public int nShow;
        public nint hInstApp;
        public nint lpIDList;
        public string? lpClass;
        public nint hkeyClass;
        public uint dwHotKey;
        public nint hIcon;
        public nint hProcess;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteExW(ref SHELLEXECUTEINFO info);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(nint owner, string? root, uint flags);
}

/// <summary>
/// The Recycle Bin's namespace, walked through the shell: the items Windows lists there, each
/// read back through its $I record, within fixed bounds on entries and on metadata reads.
/// </summary>
public static class RecycleShell
{
    /// <summary>The most entries one listing holds.</summary>
    public const int MaximumEntries = RecycleBinSource.EntryLimit;

    /// <summary>The most metadata reads one listing makes: an item's place on disk, its $I
    /// record and its size are three.</summary>
    public const int MaximumMetadataQueries = 3 * MaximumEntries;

    private static readonly Guid RecycleBinFolder = new("B7534046-3ECB-4C18-BE4E-64CD4CB7D6AC");
    private static readonly Guid EnumItems = new("94f60519-2850-4924-aa5a-d15e84868039");

    /// <summary>The Bin's entries now. A listing cut short by a bound is Partial; one Windows
    /// refused carries the reason in Error.</summary>
    public static RecycleSnapshot Enumerate(CancellationToken cancellation)
    {
        List<RecycleEntry> entries = [];
        long bytes = 0;
        int queries = 0;
        bool partial = false;
        try
        {
            Walk(cancellation, item =>
            {
                if (entries.Count >= MaximumEntries || queries + 3 > MaximumMetadataQueries) { partial = true; return false; }
                queries += 3;
                RecycleEntry? entry;
                try { entry = Entry(item, ShellCom.Id(item)); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { entry = null; }
                // An item without a readable record cannot be restored exactly, so it is not
                // offered; the listing says it is incomplete.
                if (entry is null) { partial = true; return true; }
                if (bytes + entry.MetadataBytes > RecycleBinSource.ByteLimit) { partial = true; return false; }
                bytes += entry.MetadataBytes;
                entries.Add(entry);
                return true;
            });
            return new RecycleSnapshot([.. entries], 0, DateTime.UtcNow, false, partial, null);
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or InvalidCastException
            or DllNotFoundException or EntryPointNotFoundException)
        {
            return new RecycleSnapshot([.. entries], 0, DateTime.UtcNow, false, true, "Windows could not list the Recycle Bin: " + e.Message);
        }
    }

    /// <summary>
    /// The ID list a Bin identity names, in COM memory the caller frees, when it is a whole ID
    /// list naming a direct child of the Bin; a deleted folder's contents, or any item elsewhere,
    /// is refused.
    /// </summary>
    public static bool TryPidl(RecycleItemId id, out nint pidl)
    {
        pidl = 0;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(id.Value); }
        catch (FormatException) { return false; }
        if (ShellCom.Pidl(bytes) is not { } parsed) return false;
        nint bin = 0, parent = 0;
        try
        {
            Guid folder = RecycleBinFolder;
            if (SHGetKnownFolderIDList(ref folder, 0, nint.Zero, out bin) < 0) return Refuse(parsed);
            parent = ILClone(parsed);
            if (parent == 0 || !ILRemoveLastID(parent) || !ILIsEqual(parent, bin)) return Refuse(parsed);
            pidl = parsed;
            return true;
        }
        finally
        {
            if (parent != 0) Marshal.FreeCoTaskMem(parent);
            if (bin != 0) Marshal.FreeCoTaskMem(bin);
        }

        static bool Refuse(nint parsed)
        {
            Marshal.FreeCoTaskMem(parsed);
            return false;
        }
    }

    /// <summary>Hands each Bin item to visit, which returns false to stop; every item is
    /// released after its visit.</summary>
    internal static void Walk(CancellationToken cancellation, Func<ShellCom.IShellItem, bool> visit)
    {
        Guid folder = RecycleBinFolder, shellItem = typeof(ShellCom.IShellItem).GUID;
        Marshal.ThrowExceptionForHR(SHGetKnownFolderItem(ref folder, 0, nint.Zero, ref shellItem, out ShellCom.IShellItem bin));
        nint list = 0;
        ShellCom.IEnumShellItems? items = null;
        try
        {
            Guid handler = EnumItems, enumerator = typeof(ShellCom.IEnumShellItems).GUID;
            Marshal.ThrowExceptionForHR(bin.BindToHandler(nint.Zero, ref handler, ref enumerator, out list));
            items = (ShellCom.IEnumShellItems)Marshal.GetObjectForIUnknown(list);
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                int result = items.Next(1, out ShellCom.IShellItem item, out uint fetched);
                Marshal.ThrowExceptionForHR(result);
                if (result != 0 || fetched == 0) break;
                try { if (!visit(item)) break; }
                finally { ShellCom.Release(item); }
            }
        }
        finally
        {
            ShellCom.Release(items);
            if (list != 0) Marshal.Release(list);
            ShellCom.Release(bin);
        }
    }

    /// <summary>
    /// One Bin item as an entry: its data is the $R file or folder on disk, and the $I record
    /// beside it gives the original path and deletion time. Null when either is missing.
    /// </summary>
    internal static RecycleEntry? Entry(ShellCom.IShellItem item, string id)
    {
        string data = ShellCom.Name(item, ShellCom.FileSystemPath);
        string name = Path.GetFileName(data);
        if (data.Length == 0 || !name.StartsWith("$R", StringComparison.OrdinalIgnoreCase)) return null;
        bool directory = Directory.Exists(data);
        if (!directory && !File.Exists(data)) return null;
        string record = Path.Combine(Path.GetDirectoryName(data) ?? "", "$I" + name[2..]);
        var info = new FileInfo(record);
        // A record is a few hundred bytes; anything far larger is not one.
        if (!info.Exists || info.Length > 64 << 10) return null;
        byte[] bytes = File.ReadAllBytes(record);
        if (RecycleBin.ReadInfo(bytes) is not (string original, DateTime deleted)) return null;
        return new RecycleEntry(new RecycleItemId(id), Paths.Name(original), original, deleted,
            directory ? RecycleBin.RecordedBytes(bytes) : new FileInfo(data).Length, directory);
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderItem(ref Guid folder, uint flags, nint token, ref Guid riid, out ShellCom.IShellItem item);
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderIDList(ref Guid folder, uint flags, nint token, out nint pidl);
    [DllImport("shell32.dll")]
    private static extern nint ILClone(nint pidl);
    [DllImport("shell32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ILRemoveLastID(nint pidl);
    [DllImport("shell32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ILIsEqual(nint first, nint second);
}

/// <summary>Why recycling a path could delete it for good instead, or null when the Bin can take
/// it. Recycling never turns into a permanent deletion.</summary>
public static class RecycleSafety
{
    public static string? Problem(string path)
    {
        try
        {
            if (!Path.IsPathFullyQualified(path) || path.StartsWith("\\\\", StringComparison.Ordinal))
                return "Only items on a local drive can go to the Recycle Bin. Nothing was deleted.";
            string root = Path.GetPathRoot(path) ?? "";
            if (root.Length == 0 || Path.GetFullPath(path).TrimEnd('\\').Length <= root.TrimEnd('\\').Length)
                return "A whole drive cannot go to the Recycle Bin. Nothing was deleted.";
            if (RecyclePaths.IsInternal(path))
                return "Recycle Bin contents require their recovery commands.";
            // Windows keeps a Recycle Bin only on local fixed disks; elsewhere a delete is final.
            if (new DriveInfo(root).DriveType != DriveType.Fixed)
                return "This drive has no Recycle Bin, so the item would be deleted for good. Nothing was deleted.";
            return null;
        }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException or System.Security.SecurityException)
        {
            return "This item cannot be safely recycled. Nothing was deleted.";
        }
    }
}
