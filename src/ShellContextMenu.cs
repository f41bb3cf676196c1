/*
 * Wraps the context menu that the Windows shell itself builds for files, for a folder's
 * background, or for a folder's New submenu. Each static factory turns paths into shell item ID
 * lists, asks the shell for an IContextMenu, and hands it to the private constructor. The
 * constructor has that menu fill a Win32 popup with command ids from First to Last. Callers then
 * either walk the popup with Read or show it with Track, forward owner-window messages through
 * HandleMessage while it is open, and run the chosen id with Invoke. Dispose destroys the popup
 * and releases the menu object.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BrariVo;

// Windows Explorer's own menu. This is not a lookalike: Windows builds it, including Open with,
// Send to, shell extensions, Pin, and Properties.

internal sealed class ShellContextMenu : IDisposable
{
    /// <summary>
    /// Screen point laid out as the Win32 POINT, used as the invoke position in
    /// CMINVOKECOMMANDINFOEX.
    /// </summary>
    internal struct POINT
    {
        public int X, Y;
    }

    /// <summary>
    /// Command ids the shell may assign; starting at 1 keeps 0 free, because TrackPopupMenuEx with
    /// TPM_RETURNCMD returns 0 when nothing is chosen.
    /// </summary>
    private const uint First = 1, Last = 0x7FFF;
    private readonly IContextMenu menu;
    private readonly IContextMenu2 menu2;
    private readonly IContextMenu3 menu3;

    public nint Handle { get; private set; }
    public string Folder { get; }

    private ShellContextMenu(IContextMenu menu, string folder, bool items, bool extended)
    {
        this.menu = menu;
        // These casts are null when the handler lacks the newer interfaces; Fill and HandleMessage
        // check them before use.
        menu2 = menu as IContextMenu2;
        menu3 = menu as IContextMenu3;
        Folder = folder;
        Handle = CreatePopupMenu();
        if (Handle == nint.Zero) throw new InvalidOperationException("Windows could not make a menu.");
        // CMF_ITEMMENU is set only for menus on selected items; CMF_EXTENDEDVERBS adds the verbs
        // Explorer shows when Shift is held.
        uint flags = CMF_NORMAL | (items ? CMF_ITEMMENU : 0u) | (extended ? CMF_EXTENDEDVERBS : 0u);
        // The result is an HRESULT; a negative value means failure, and on success it is not used
        // further.
        int count = menu.QueryContextMenu(Handle, 0, First, Last, flags);
        if (count < 0)
        {
            // The constructor owns the menu object from here on, so on failure it releases it and
            // the popup before throwing.
            Dispose();
            Marshal.ThrowExceptionForHR(count);
        }
    }

    public static ShellContextMenu ForItems(IReadOnlyList<string> paths, nint owner, bool extended)
    {
        // A non-null string from PathsProblem is the reason the list cannot be used, and it
        // becomes the exception message.
        string problem = ShellMenuRules.PathsProblem(paths, "");
        if (problem != null) throw new ArgumentException(problem);
        var items = new List<nint>();
        nint folder = nint.Zero;
        try
        {
            foreach (string path in paths)
            {
                // Each call allocates an absolute ID list that the finally block frees with
                // FreeCoTaskMem, even when a later path fails.
                if (SHParseDisplayName(path, nint.Zero, out nint item, 0, out _) < 0 || item == nint.Zero)
                    throw new FileNotFoundException("Windows cannot find " + path + ".");
                items.Add(item);
            }
            Guid folders = typeof(IShellFolder).GUID;
            // The parent folder is found from the first path only, and GetUIObjectOf below
            // receives every item relative to that folder.
            Marshal.ThrowExceptionForHR(SHBindToParent(items[0], ref folders, out folder, out _));
            // GetObjectForIUnknown takes its own reference on the wrapper, so the raw pointer is
            // still released separately in the finally block.
            var parent = (IShellFolder)Marshal.GetObjectForIUnknown(folder);
            try
            {
                // ILFindLastID returns pointers into the absolute lists rather than new
                // allocations, so those lists must stay alive until GetUIObjectOf returns.
                nint[] last = items.Select(ILFindLastID).ToArray();
                Guid menus = typeof(IContextMenu).GUID;
                Marshal.ThrowExceptionForHR(parent.GetUIObjectOf(owner, (uint)last.Length, last, ref menus,
                    nint.Zero, out nint unknown));
                try
                {
                    // The working folder handed to Invoke is the parent of the first path.
                    return new ShellContextMenu((IContextMenu)Marshal.GetObjectForIUnknown(unknown),
                        Paths.Parent(paths[0]), true, extended);
                }
                finally { Marshal.Release(unknown); }
            }
            finally { ShellCom.Release(parent); }
        }
        finally
        {
            if (folder != nint.Zero) Marshal.Release(folder);
            foreach (nint item in items) Marshal.FreeCoTaskMem(item);
        }
    }

    public static ShellContextMenu ForBackground(string folderPath, nint owner, bool extended)
    {
        if (!Path.IsPathFullyQualified(folderPath) || !Directory.Exists(folderPath))
            throw new DirectoryNotFoundException("That folder is not there.");
        // The absolute ID list is relative to the desktop, which is why the desktop folder is
        // bound first.
        Marshal.ThrowExceptionForHR(SHParseDisplayName(folderPath, nint.Zero, out nint item, 0, out _));
        nint desktop = nint.Zero, folder = nint.Zero;
        try
        {
            Marshal.ThrowExceptionForHR(SHGetDesktopFolder(out desktop));
            var root = (IShellFolder)Marshal.GetObjectForIUnknown(desktop);
            try
            {
                Guid folders = typeof(IShellFolder).GUID;
                Marshal.ThrowExceptionForHR(root.BindToObject(item, nint.Zero, ref folders, out folder));
                var current = (IShellFolder)Marshal.GetObjectForIUnknown(folder);
                try
                {
                    Guid menus = typeof(IContextMenu).GUID;
                    // CreateViewObject with the IContextMenu id gives the folder's background
                    // menu, so the constructor gets items set to false.
                    Marshal.ThrowExceptionForHR(current.CreateViewObject(owner, ref menus, out nint unknown));
                    try
                    {
                        return new ShellContextMenu((IContextMenu)Marshal.GetObjectForIUnknown(unknown),
                            folderPath, false, extended);
                    }
                    finally { Marshal.Release(unknown); }
                }
                finally { ShellCom.Release(current); }
            }
            finally { ShellCom.Release(root); }
        }
        finally
        {
            if (folder != nint.Zero) Marshal.Release(folder);
            if (desktop != nint.Zero) Marshal.Release(desktop);
            Marshal.FreeCoTaskMem(item);
        }
    }

    public static ShellContextMenu ForNew(string folderPath)
    {
        if (!Path.IsPathFullyQualified(folderPath) || !Directory.Exists(folderPath))
            throw new DirectoryNotFoundException("That folder is not there.");
        Marshal.ThrowExceptionForHR(SHParseDisplayName(folderPath, nint.Zero, out nint item, 0, out _));
        object? value = null;
        try
        {
            // Creates the shell's New menu handler from the NewMenuClass class id; the true
            // argument makes a missing class throw instead of returning null.
            value = Activator.CreateInstance(Type.GetTypeFromCLSID(NewMenuClass, true)!)!;
            // Initializing with the folder's ID list tells the handler where new items are
            // created.
            Marshal.ThrowExceptionForHR(((IShellExtInit)value).Initialize(item, nint.Zero, nint.Zero));
            var result = new ShellContextMenu((IContextMenu)value, folderPath, false, false);
            // Clearing value after the constructor returns hands the object to the new instance,
            // so the finally block no longer releases it.
            value = null;
            return result;
        }
        finally
        {
            ShellCom.Release(value);
            Marshal.FreeCoTaskMem(item);
        }
    }

    public ShellMenuItem[] Read(out int hidden)
    {
        // One budget of 400 labelled items is shared across the whole tree; hidden counts what was
        // skipped.
        int budget = 400, unnamed = 0;
        var result = Read(Handle, 0, ref budget, ref unnamed);
        hidden = unnamed;
        return result;
    }

    private ShellMenuItem[] Read(nint handle, int depth, ref int budget, ref int hidden)
    {
        // Walks one menu level by position, recursing into submenus with the same budget and
        // hidden counters.
        int count = GetMenuItemCount(handle);
        var items = new List<ShellMenuItem>();
        var text = new StringBuilder(512);
        for (int i = 0; i < count; i++)
        {
            // Once the budget is spent, every remaining item at this level counts as hidden.
            if (budget <= 0) { hidden += count - i; break; }
            var info = new MENUITEMINFO { cbSize = Marshal.SizeOf<MENUITEMINFO>(),
                fMask = MIIM_STATE | MIIM_ID | MIIM_SUBMENU | MIIM_FTYPE };
            // Items whose info cannot be read are skipped without being counted as hidden.
            if (!GetMenuItemInfoW(handle, (uint)i, true, ref info)) continue;
            // Separators are kept and do not use up the budget.
            if ((info.fType & MFT_SEPARATOR) != 0) { items.Add(new ShellMenuItem { Separator = true }); continue; }
            text.Clear();
            // Owner-drawn items are treated as having no text and end up hidden.
            int length = (info.fType & MFT_OWNERDRAW) != 0 ? 0
                : GetMenuStringW(handle, (uint)i, text, text.Capacity, MF_BYPOSITION);
            if (length <= 0) { hidden++; continue; }
            // The budget drops for every item that has text, including ones hidden just below for
            // an empty label or for depth.
            budget--;
            var (label, shortcut) = ShellMenuRules.Label(text.ToString());
            if (label.Length == 0) { hidden++; continue; }
            bool disabled = (info.fState & MFS_DISABLED) != 0;
            if (info.hSubMenu != nint.Zero)
            {
                // The root is depth 0, so submenus are read down to depth 3; a submenu found at
                // depth 3 is hidden instead of being read.
                if (depth + 1 >= 4) { hidden++; continue; }
                // Handlers often fill submenus only when told they are opening, so this must run
                // before the recursive Read.
                Fill(info.hSubMenu, i);
                items.Add(new ShellMenuItem { Text = label, Disabled = disabled,
                    Children = Read(info.hSubMenu, depth + 1, ref budget, ref hidden) });
                continue;
            }
            // Only ids inside First..Last came from this handler, so only they are asked for a
            // verb; other ids get an empty verb.
            items.Add(new ShellMenuItem { Id = (int)info.wID, Text = label, Shortcut = shortcut,
                Verb = info.wID is >= First and <= Last ? Verb(info.wID - First) : "", Disabled = disabled,
                Checked = (info.fState & MFS_CHECKED) != 0, Default = (info.fState & MFS_DEFAULT) != 0 });
        }
        return items.ToArray();
    }

    private void Fill(nint submenu, int index)
    {
        // Failures from a handler are ignored so that one extension cannot stop the whole menu
        // from being read.
        try
        {
            // For WM_INITMENUPOPUP the submenu handle goes in wParam and its position in the
            // parent goes in lParam.
            if (menu3 != null) { _ = menu3.HandleMenuMsg2(WM_INITMENUPOPUP, submenu, index, out _); return; }
            menu2?.HandleMenuMsg(WM_INITMENUPOPUP, submenu, index);
        }
        catch (Exception e) when (e is COMException or InvalidCastException or ArgumentException) { }
    }

    private string Verb(uint offset)
    {
        // 512 bytes hold 256 UTF-16 characters; the 255 passed to GetCommandString leaves room for
        // the terminator.
        nint text = Marshal.AllocHGlobal(512);
        try
        {
            // A zero first character means a handler that returns success without writing still
            // yields an empty verb.
            Marshal.WriteInt16(text, 0);
            if (menu.GetCommandString(offset, GCS_VERBW, nint.Zero, text, 255) < 0) return "";
            string verb = Marshal.PtrToStringUni(text) ?? "";
            // Verbs longer than 64 characters are returned as empty.
            return verb.Length > 64 ? "" : verb;
        }
        catch (Exception e) when (e is COMException or ArgumentException) { return ""; }
        finally { Marshal.FreeHGlobal(text); }
    }

    public void Invoke(int id, nint owner, int x, int y, bool shift, bool ctrl)
    {
        // The id is turned into an offset from First and passed as the verb, the integer form of a
        // command rather than a verb string.
        if (id < First || id > Last) throw new ArgumentException("That command is not in this menu.");
        var info = new CMINVOKECOMMANDINFOEX {
            cbSize = Marshal.SizeOf<CMINVOKECOMMANDINFOEX>(),
            fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE | CMIC_MASK_ASYNCOK
                | (shift ? CMIC_MASK_SHIFT_DOWN : 0u) | (ctrl ? CMIC_MASK_CONTROL_DOWN : 0u),
            hwnd = owner, lpVerb = (nint)(id - First), lpVerbW = (nint)(id - First),
            lpDirectory = Folder.Length > 0 ? Folder : null, lpDirectoryW = Folder.Length > 0 ? Folder : null,
            nShow = 1, ptInvoke = new POINT { X = x, Y = y },
        };
        int result = menu.InvokeCommand(ref info);
        // One specific failure code from InvokeCommand is ignored; every other negative result is
        // thrown.
        if (result < 0 && result != unchecked((int)0x800704C7)) Marshal.ThrowExceptionForHR(result);
    }

    /// <summary>
    /// TPM_RETURNCMD makes the call return the chosen id instead of posting a message, with 0 when
    /// the menu is dismissed; the result can go straight to Invoke.
    /// </summary>
    public int Track(nint window, int x, int y)
        => (int)TrackPopupMenuEx(Handle, TPM_RETURNCMD | TPM_RIGHTBUTTON | TPM_LEFTALIGN | TPM_TOPALIGN,
            x, y, window, nint.Zero);

    /// <summary>
    /// A flags value of 0 looks the item up by command id, not by position, so this searches
    /// submenus too.
    /// </summary>
    public string Name(int id)
    {
        var text = new StringBuilder(512);
        return GetMenuStringW(Handle, (uint)id, text, text.Capacity, 0) > 0
            ? ShellMenuRules.Label(text.ToString()).Text : "";
    }

    /// <summary>
    /// While the popup is open, the owner window passes menu messages here so that owner-drawn
    /// items and late-filled submenus work; it returns true when the handler reports success.
    /// </summary>
    public bool HandleMessage(int message, nint wParam, nint lParam, out nint result)
    {
        result = nint.Zero;
        try
        {
            if (menu3 != null) return menu3.HandleMenuMsg2((uint)message, wParam, lParam, out result) >= 0;
            if (menu2 != null)
            {
                bool handled = menu2.HandleMenuMsg((uint)message, wParam, lParam) >= 0;
                // IContextMenu2 has no out result, so for WM_MENUCHAR the result is set to zero.
                if (message == WM_MENUCHAR) result = nint.Zero;
                return handled;
            }
        }
        catch (Exception e) when (e is COMException or InvalidCastException or ArgumentException) { }
        return false;
    }

    public void Dispose()
    {
        // Zeroing Handle keeps a second Dispose from destroying the popup again.
        if (Handle != nint.Zero) { DestroyMenu(Handle); Handle = nint.Zero; }
        ShellCom.Release(menu);
    }

    /// <summary>
    /// Internal so the owner window can tell which messages to route through HandleMessage.
    /// </summary>
    internal const int WM_INITMENUPOPUP = 0x0117, WM_DRAWITEM = 0x002B, WM_MEASUREITEM = 0x002C, WM_MENUCHAR = 0x0120;
    private const uint CMF_NORMAL = 0x0000, CMF_ITEMMENU = 0x0080, CMF_EXTENDEDVERBS = 0x0100;
    private const uint GCS_VERBW = 4;
    private const uint MIIM_STATE = 0x00000001, MIIM_ID = 0x00000002, MIIM_SUBMENU = 0x00000004, MIIM_FTYPE = 0x00000100;
    private const uint MF_BYPOSITION = 0x00000400;
    private const uint MFT_SEPARATOR = 0x00000800, MFT_OWNERDRAW = 0x00000100;
    private const uint MFS_DISABLED = 0x00000003, MFS_CHECKED = 0x00000008, MFS_DEFAULT = 0x00001000;
    private const uint TPM_RETURNCMD = 0x0100, TPM_RIGHTBUTTON = 0x0002, TPM_LEFTALIGN = 0x0000, TPM_TOPALIGN = 0x0000;
    private const uint CMIC_MASK_UNICODE = 0x00004000, CMIC_MASK_PTINVOKE = 0x20000000, CMIC_MASK_ASYNCOK = 0x00100000;
    private const uint CMIC_MASK_SHIFT_DOWN = 0x10000000, CMIC_MASK_CONTROL_DOWN = 0x40000000;
    /// <summary>
    /// Class id that ForNew creates; it is used only through Type.GetTypeFromCLSID.
    /// </summary>
    private static readonly Guid NewMenuClass = new("D969A300-E7FF-11d0-A93B-00A0C90F2719");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string name, nint context, out nint pidl, uint request, out uint attributes);
    [DllImport("shell32.dll")]
    private static extern int SHBindToParent(nint pidl, ref Guid riid, out nint folder, out nint last);
    [DllImport("shell32.dll")]
    private static extern int SHGetDesktopFolder(out nint folder);
    [DllImport("shell32.dll")]
    private static extern nint ILFindLastID(nint pidl);
    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();
    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);
    [DllImport("user32.dll")]
    private static extern int GetMenuItemCount(nint menu);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMenuItemInfoW(nint menu, uint item, bool byPosition, ref MENUITEMINFO info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMenuStringW(nint menu, uint item, StringBuilder text, int max, uint flags);
    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint window, nint parameters);

    /// <summary>
    /// PreserveSig returns each HRESULT as an int instead of throwing, and the methods must stay in
    /// the same order as the native vtable.
    /// </summary>
    [ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IContextMenu
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, nint name, uint size);
    }

    /// <summary>
    /// COM interop does not inherit vtable slots from a base interface, so IContextMenu2 and
    /// IContextMenu3 repeat the earlier methods in order.
    /// </summary>
    [ComImport, Guid("000214F4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IContextMenu2
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, nint name,
            uint size);
        [PreserveSig] int HandleMenuMsg(uint message, nint wParam, nint lParam);
    }

    [ComImport, Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IContextMenu3
    {
        [PreserveSig] int QueryContextMenu(nint menu, uint index, uint first, uint last, uint flags);
        [PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFOEX info);
        [PreserveSig] int GetCommandString(nuint command, uint type, nint reserved, nint name, uint size);
        [PreserveSig] int HandleMenuMsg(uint message, nint wParam, nint lParam);
        [PreserveSig] int HandleMenuMsg2(uint message, nint wParam, nint lParam, out nint result);
    }

    [ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellFolder
    {
        [PreserveSig] int ParseDisplayName(nint hwnd, nint context,
            [MarshalAs(UnmanagedType.LPWStr)] string name, out uint eaten, out nint pidl, ref uint attributes);
        [PreserveSig] int EnumObjects(nint hwnd, uint flags, out nint list);
        [PreserveSig] int BindToObject(nint pidl, nint context, ref Guid riid, out nint value);
        [PreserveSig] int BindToStorage(nint pidl, nint context, ref Guid riid, out nint value);
        [PreserveSig] int CompareIDs(nint lParam, nint first, nint second);
        [PreserveSig] int CreateViewObject(nint owner, ref Guid riid, out nint value);
        [PreserveSig] int GetAttributesOf(uint count, [MarshalAs(UnmanagedType.LPArray)] nint[] items, ref uint attributes);
        [PreserveSig] int GetUIObjectOf(nint owner, uint count,
            [MarshalAs(UnmanagedType.LPArray)] nint[] items, ref Guid riid, nint reserved, out nint value);
        [PreserveSig] int GetDisplayNameOf(nint pidl, uint flags, nint name);
        [PreserveSig] int SetNameOf(nint hwnd, nint pidl, [MarshalAs(UnmanagedType.LPWStr)] string name,
            uint flags, out nint result);
    }

    [ComImport, Guid("000214E8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellExtInit
    {
        [PreserveSig] int Initialize(nint folder, nint data, nint progIdKey);
    }

    /// <summary>
    /// Field order and types follow the native structure, which carries both ANSI and wide strings;
    /// Invoke sets CMIC_MASK_UNICODE so the wide fields are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize;
        public uint fMask;
        public nint hwnd;
        public nint lpVerb;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpParameters;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public nint hIcon;
        [MarshalAs(UnmanagedType.LPStr)] public string? lpTitle;
        public nint lpVerbW;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpParametersW;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpDirectoryW;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpTitleW;
        public POINT ptInvoke;
    }

    /// <summary>
    /// Read fills only state, id, submenu and type; text is fetched separately with GetMenuStringW,
    /// so dwTypeData and cch stay unused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MENUITEMINFO
    {
        public int cbSize;
        public uint fMask, fType, fState, wID;
        public nint hSubMenu, hbmpChecked, hbmpUnchecked, dwItemData, dwTypeData;
        public uint cch;
        public nint hbmpItem;
    }
}
