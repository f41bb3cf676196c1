using System.Runtime.InteropServices;

namespace BrariVo;

// The shell's own item and file-operation objects. Items are named by their ID list, written as
// base64, so an exact item can be found again later; every object handed out is released by the
// caller through Release.

internal static class ShellCom
{
    /// <summary>SIGDN_FILESYSPATH: the item's path on disk.</summary>
    internal const uint FileSystemPath = 0x80058000;

    private static readonly Guid ItemInterface = typeof(IShellItem).GUID;

    /// <summary>The shell item for a path on disk.</summary>
    public static IShellItem FromPath(string path)
    {
        Guid item = ItemInterface;
        Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, nint.Zero, ref item, out IShellItem result));
        return result;
    }

    /// <summary>The shell item an <see cref="Id"/> names. A value that is not a whole ID list is
    /// refused before the shell sees it.</summary>
    public static IShellItem FromId(string id)
    {
        nint pidl = Pidl(Convert.FromBase64String(id)) ?? throw new ArgumentException("That is not a Windows item identity.");
        try
        {
            Guid item = ItemInterface;
            Marshal.ThrowExceptionForHR(SHCreateItemFromIDList(pidl, ref item, out IShellItem result));
            return result;
        }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    /// <summary>The item's full ID list, as base64.</summary>
    public static string Id(IShellItem item)
    {
        Marshal.ThrowExceptionForHR(SHGetIDListFromObject(item, out nint pidl));
        try { return Convert.ToBase64String(Bytes(pidl)); }
        finally { Marshal.FreeCoTaskMem(pidl); }
    }

    /// <summary>The item's name of the given SIGDN kind; "" when there is no item or it has no
    /// name of that kind (a Recycle Bin folder has no path on disk).</summary>
    public static string Name(IShellItem? item, uint kind)
    {
        if (item is null || item.GetDisplayName(kind, out nint name) < 0 || name == nint.Zero) return "";
        try { return Marshal.PtrToStringUni(name) ?? ""; }
        finally { Marshal.FreeCoTaskMem(name); }
    }

    /// <summary>Lets go of a COM object now instead of at the next collection; anything else, or
    /// null, is ignored.</summary>
    public static void Release(object? value)
    {
        if (value is not null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }

    /// <summary>
    /// A copy of an ID list in COM memory, or null unless the bytes are one: items of at least two
    /// bytes each, at least one of them, and the two-byte terminator exactly at the end.
    /// </summary>
    internal static nint? Pidl(byte[] bytes)
    {
        int offset = 0;
        while (offset + 2 <= bytes.Length)
        {
            int size = BitConverter.ToUInt16(bytes, offset);
            if (size == 0)
            {
                if (offset == 0 || offset != bytes.Length - 2) return null;
                nint pidl = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, pidl, bytes.Length);
                return pidl;
            }
            if (size < 2 || offset + size > bytes.Length - 2) return null;
            offset += size;
        }
        return null;
    }

    /// <summary>The bytes of an ID list, terminator included.</summary>
    internal static byte[] Bytes(nint pidl)
    {
        byte[] bytes = new byte[ILGetSize(pidl)];
        Marshal.Copy(pidl, bytes, 0, bytes.Length);
        return bytes;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint context, ref Guid riid, out IShellItem item);
    [DllImport("shell32.dll")]
    internal static extern int SHCreateItemFromIDList(nint pidl, ref Guid riid, out IShellItem item);
    [DllImport("shell32.dll")]
    private static extern int SHGetIDListFromObject([MarshalAs(UnmanagedType.IUnknown)] object value, out nint pidl);
    [DllImport("shell32.dll")]
    private static extern uint ILGetSize(nint pidl);

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        [PreserveSig] int BindToHandler(nint context, ref Guid handler, ref Guid riid, out nint value);
        [PreserveSig] int GetParent(out IShellItem parent);
        [PreserveSig] int GetDisplayName(uint kind, out nint name);
        [PreserveSig] int GetAttributes(uint mask, out uint attributes);
        [PreserveSig] int Compare(IShellItem other, uint hint, out int order);
    }

    [ComImport, Guid("70629033-e363-4a28-a567-0db78006e6d7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IEnumShellItems
    {
        [PreserveSig] int Next(uint count, out IShellItem item, out uint fetched);
        [PreserveSig] int Skip(uint count);
        [PreserveSig] int Reset();
        [PreserveSig] int Clone(out IEnumShellItems copy);
    }

    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileOperation
    {
        [PreserveSig] int Advise(IFileOperationProgressSink sink, out uint cookie);
        [PreserveSig] int Unadvise(uint cookie);
        [PreserveSig] int SetOperationFlags(uint flags);
        [PreserveSig] int SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
        [PreserveSig] int SetProgressDialog(nint dialog);
        [PreserveSig] int SetProperties(nint properties);
        [PreserveSig] int SetOwnerWindow(nint owner);
        [PreserveSig] int ApplyPropertiesToItem(IShellItem item);
        [PreserveSig] int ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object items);
        [PreserveSig] int RenameItem(IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name, IFileOperationProgressSink? sink);
        [PreserveSig] int RenameItems([MarshalAs(UnmanagedType.IUnknown)] object items, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int MoveItem(IShellItem item, IShellItem? folder, [MarshalAs(UnmanagedType.LPWStr)] string? name, IFileOperationProgressSink? sink);
        [PreserveSig] int MoveItems([MarshalAs(UnmanagedType.IUnknown)] object items, IShellItem folder);
        [PreserveSig] int CopyItem(IShellItem item, IShellItem? folder, [MarshalAs(UnmanagedType.LPWStr)] string? name, IFileOperationProgressSink? sink);
        [PreserveSig] int CopyItems([MarshalAs(UnmanagedType.IUnknown)] object items, IShellItem folder);
        [PreserveSig] int DeleteItem(IShellItem item, IFileOperationProgressSink? sink);
        [PreserveSig] int DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object items);
        [PreserveSig] int NewItem(IShellItem folder, uint attributes, [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string? template, IFileOperationProgressSink? sink);
        [PreserveSig] int PerformOperations();
        [PreserveSig] int GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    [ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFileOperationProgressSink
    {
        [PreserveSig] int StartOperations();
        [PreserveSig] int FinishOperations(int result);
        [PreserveSig] int PreRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int PostRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name, int result, IShellItem created);
        [PreserveSig] int PreMoveItem(uint flags, IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int PostMoveItem(uint flags, IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string name, int result, IShellItem created);
        [PreserveSig] int PreCopyItem(uint flags, IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int PostCopyItem(uint flags, IShellItem item, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string name, int result, IShellItem created);
        [PreserveSig] int PreDeleteItem(uint flags, IShellItem item);
        [PreserveSig] int PostDeleteItem(uint flags, IShellItem item, int result, IShellItem created);
        [PreserveSig] int PreNewItem(uint flags, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string name);
        [PreserveSig] int PostNewItem(uint flags, IShellItem folder, [MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string template, uint attributes, int result, IShellItem created);
        [PreserveSig] int UpdateProgress(uint total, uint done);
        [PreserveSig] int ResetTimer();
        [PreserveSig] int PauseTimer();
        [PreserveSig] int ResumeTimer();
    }
}
