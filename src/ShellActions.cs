using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace BrariVo;

/// <summary>Standard Windows actions, via the shell.</summary>
public static class ShellActions
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint owner, ref OpenAsInfo info);

    [Flags] private enum OpenAsFlags : uint
    {
        AllowRegistration = 0x1, RegisterExt = 0x2, Exec = 0x4,
        ForceRegistration = 0x8, HideRegistration = 0x20,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        public string File, Class;
        public OpenAsFlags Flags;
    }

    private enum Operation : uint
    {
        Move = 1, Copy = 2, Delete = 3, Rename = 4,
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SHObjectProperties(
        nint owner, uint type, string name, string? page);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string path);

    [DllImport("shell32.dll")]
    private static extern void ILFree(nint pidl);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(
        nint folder, uint count, nint[]? items, uint flags);

    public static void Reveal(string path)
    {
        RecyclePaths.RequireOrdinary(path);
        // A relative path would be resolved against the current directory by the shell, so it is
        // ignored instead.
        if (!Path.IsPathFullyQualified(path)) return;
        if (Directory.Exists(path)) { OpenFolder(path); return; }
        var folder = Path.GetDirectoryName(path);
        if (folder is null) return;
        // With another program handling folders, selecting in Explorer would skip it, so the
        // containing folder is opened through the shell instead. A failed selection falls back the
        // same way.
        if (!CustomFileManager() && File.Exists(path) && SelectInExplorer(path)) return;
        OpenFolder(folder);
    }

    public static void OpenFolder(string folder)
    {
        RecyclePaths.RequireOrdinary(folder);
        Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Explorer itself, deliberately untouched by the file-manager chooser:
    /// this is the escape hatch, and it must keep meaning Explorer.
    /// </summary>
    public static void OpenInExplorer(string folder) => Start(ExplorerStart(folder, false));

    public static void RevealInExplorer(string item) => Start(ExplorerStart(item, true));
    internal static ProcessStartInfo ExplorerStart(string path, bool reveal)
    {
        RecyclePaths.RequireOrdinary(path);
        // The path is converted into a form for explorer.exe. Refusal is an argument error, so
        // nothing is started.
        if (!ApplicationRequest.TryPath(path, out var windows, out var reason))
            throw new ArgumentException(reason, nameof(path));
        // Explorer is taken from the Windows folder by full path and started without the shell, so
        // neither a folder handler nor the search path can stand in for it.
        return new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false,
            ArgumentList = { reveal ? "/select," + windows : windows } };
    }

    public static void Open(string path)
    {
        RecyclePaths.RequireOrdinary(path);
        if (Path.IsPathFullyQualified(path))
            Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>The Windows “Open with” chooser for a file.</summary>
    public static void OpenWith(nint owner, string file)
    {
        RecyclePaths.RequireOrdinary(file);
        var info = new OpenAsInfo { File = file,
            Flags = OpenAsFlags.AllowRegistration | OpenAsFlags.Exec | OpenAsFlags.HideRegistration };
        var result = SHOpenWithDialog(owner, ref info);
        // This is the HRESULT for a cancelled operation. Closing the chooser is a normal outcome,
        // not an error.
        const int canceled = unchecked((int)0x800704C7);
        if (result < 0 && result != canceled)
            throw new System.ComponentModel.Win32Exception(result);
    }

    /// <summary>Windows' own Properties dialog for a file or folder.</summary>
    public static void Properties(nint owner, string path)
    {
        RecyclePaths.RequireOrdinary(path);
        // SHOP_FILEPATH makes the string be read as a file system path, not as a printer or volume
        // name.
        if (!SHObjectProperties(owner, 2 /* SHOP_FILEPATH */, path, null))
        {
            var error = Marshal.GetLastWin32Error();
            throw new System.ComponentModel.Win32Exception(
                error, "Windows could not show the properties.");
        }
    }

    public static void OpenTerminal(string folder)
    {
        RecyclePaths.RequireOrdinary(folder);
        var modern = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "wt.exe");
        // Windows Terminal gets the folder through -d because it is started without the shell. The
        // PowerShell fallback uses WorkingDirectory instead.
        if (File.Exists(modern))
            Start(new ProcessStartInfo(modern) { UseShellExecute = false, ArgumentList = { "-d", folder } });
        else
            Start(new ProcessStartInfo("powershell.exe") { UseShellExecute = true, WorkingDirectory = folder });
    }

    public static void SearchWeb(string text) =>
        Start(new ProcessStartInfo(SearchUrl(text)) { UseShellExecute = true });

    public static string SearchUrl(string text) =>
        "https://duckduckgo.com/?q=" + Uri.EscapeDataString(text.Trim());

    /// <summary>Moves these to the Recycle Bin.</summary>
    public static bool Recycle(nint owner, params string[] paths)
    {
        // A drive root is refused because Path.GetPathRoot returns the path unchanged for it, for
        // example "C:\\".
        if (paths.Length == 0 || paths.Any(p => !Path.IsPathFullyQualified(p) ||
            Path.GetPathRoot(p) == p))
            throw new ArgumentException("Only full paths below a drive's root can be recycled.");
        return ShellFileOperations.Recycle(owner, paths, quiet: false).Succeeded;
    }

    public static bool CopyTo(nint owner, string[] paths, string folder) =>
        Transfer(owner, Operation.Copy, paths, folder);

    public static bool MoveTo(nint owner, string[] paths, string folder) =>
        Transfer(owner, Operation.Move, paths, folder);

    private static bool Transfer(nint owner, Operation operation,
        string[] paths, string folder)
    {
        // An empty selection counts as success without showing any dialog.
        if (paths.Length == 0) return true;
        var problem = TransferProblem(paths, folder, operation == Operation.Move);
        if (problem is not null) throw new ArgumentException(problem);
        return ShellFileOperations.Transfer(owner, paths, folder,
            operation == Operation.Move, quiet: false).Succeeded;
    }

    /// <summary>Several sources, several destinations, one dialog and one undo journal entry.</summary>
    public static bool MovePairs(nint owner,
        IReadOnlyList<(string From, string To)> pairs)
    {
        if (pairs.Count == 0) return true;
        // Only the sources are checked against the root; a destination may be a drive root.
        if (pairs.Any(p => !Path.IsPathFullyQualified(p.From) ||
            !Path.IsPathFullyQualified(p.To) || Path.GetPathRoot(p.From) == p.From))
            throw new ArgumentException("Only full paths below a drive's root can be moved.");
        return ShellFileOperations.MovePairs(owner, pairs.ToArray(), quiet: false).Succeeded;
    }

    /// <summary>What stands in the way of a copy or move, or null if nothing does.</summary>
    public static string? TransferProblem(
        IReadOnlyCollection<string> paths, string folder, bool move)
    {
        if (!Path.IsPathFullyQualified(folder)) return "Choose a folder to copy or move into.";
        if (paths.Count == 0) return "Nothing is selected.";
        if (paths.Any(p => !Path.IsPathFullyQualified(p) || Path.GetPathRoot(p) == p))
            return "Only files and folders below a drive's root can be copied or moved.";
        // This catches copying or moving a folder into itself or into one of its own subfolders.
        if (paths.Any(p => Paths.Under(folder, p)))
            return "A folder cannot go inside itself.";
        // The move is refused only when every item already sits in the target; a mix of items
        // still moves the ones that can.
        if (move && paths.All(p =>
            Paths.Parent(p).Equals(Paths.Normalize(folder), StringComparison.OrdinalIgnoreCase)))
            return "They are already in that folder.";
        return null;
    }

    /// <summary>
    /// Makes an empty folder called something free, so there is never a name
    /// dialog; returns the new path for its tile to be renamed into place.
    /// </summary>
    public static string NewFolder(string parent)
    {
        RecyclePaths.RequireOrdinary(parent);
        if (!Path.IsPathFullyQualified(parent) || !Directory.Exists(parent))
            throw new ArgumentException("That folder does not exist.");
        // Names run "New folder", "New folder (2)" up to "(999)". The first name that is free as
        // both a file and a folder is used.
        for (var n = 1; n < 1000; n++)
        {
            var candidate = Path.Combine(parent,
                n == 1 ? "New folder" : $"New folder ({n})");
            if (!Directory.Exists(candidate) && !File.Exists(candidate))
            {
                // Another program can take the name between the check and this call.
                // CreateDirectory succeeds on an existing folder, so a race may return a folder
                // that was already there.
                Directory.CreateDirectory(candidate);
                return candidate;
            }
        }
        throw new IOException("There are too many new folders here already.");
    }

    /// <summary>Puts the items on the clipboard, marked as waiting to be moved rather than copied when cut.</summary>
    public static void ClipboardSet(string[] paths, bool cut)
    {
        foreach (var path in paths) RecyclePaths.RequireOrdinary(path);
        var list = new System.Collections.Specialized.StringCollection();
        list.AddRange(paths);
        var data = new System.Windows.Forms.DataObject();
        data.SetFileDropList(list);
        // 2 = move, 5 = copy, written the way Explorer writes it so paste
        // into or from Explorer behaves as expected.
        data.SetData("Preferred DropEffect",
            new MemoryStream(BitConverter.GetBytes(cut ? 2 : 5)));
        // copy: true keeps the data on the clipboard after BrariVo exits.
        System.Windows.Forms.Clipboard.SetDataObject(data, copy: true);
    }

    /// <summary>The drag payload for one selection, shared with other programs.</summary>
    public static System.Windows.Forms.DataObject DragData(string[] paths)
    {
        foreach (var path in paths) RecyclePaths.RequireOrdinary(path);
        var list = new System.Collections.Specialized.StringCollection();
        list.AddRange(paths);
        var data = new System.Windows.Forms.DataObject();
        data.SetFileDropList(list);
        return data;
    }

    /// <summary>Hands its files to whatever it is dragged out onto.</summary>
    public static System.Windows.Forms.DragDropEffects DragOut(
        nint owner, string[] paths)
    {
        if (paths.Length == 0 ||
            System.Windows.Forms.Control.FromHandle(owner) is not { } window)
            return System.Windows.Forms.DragDropEffects.None;
        return window.DoDragDrop(DragData(paths), System.Windows.Forms.DragDropEffects.Copy
            | System.Windows.Forms.DragDropEffects.Move
            | System.Windows.Forms.DragDropEffects.Link);
    }

    /// <summary>The files on the clipboard and whether they are cut rather than copied.</summary>
    public static (string[] Paths, bool Cut) ClipboardFiles()
    {
        if (!System.Windows.Forms.Clipboard.ContainsFileDropList())
            return ([], false);
        var paths = System.Windows.Forms.Clipboard.GetFileDropList()
            .Cast<string>().Where(Path.IsPathFullyQualified).ToArray();
        var effect = System.Windows.Forms.Clipboard.GetData("Preferred DropEffect")
            as MemoryStream;
        // Only bit 2 (move) is tested, so a value such as 5 (copy) or anything shorter than four
        // bytes means copy.
        var cut = effect is { Length: >= 4 }
            && (BitConverter.ToInt32(effect.ToArray(), 0) & 2) != 0;
        return (paths, cut);
    }

    /// <summary>
    /// Pins dropped or pasted items into a favourites group as shortcuts: whether each is a folder
    /// is read off the UI thread, since a path may sit on a slow or absent drive. Gives the ids of
    /// the shortcuts that are new; one already in the group, or a library that is full, adds none.
    /// </summary>
    public static async Task<List<string>> AddFavouriteLinksAsync(UserSettings settings, string group, string[] paths)
    {
        var targets = await Task.Run(() => paths.Where(Path.IsPathFullyQualified)
            .Select(path => (Path: path, Directory: Directory.Exists(path))).ToArray()).ConfigureAwait(true);
        var library = settings.Favourites;
        List<string> added = [];
        foreach (var (path, directory) in targets)
        {
            var before = library.Entries.Length;
            if (library.Add(group, path, directory) is { } id && library.Entries.Length > before && !added.Contains(id))
                added.Add(id);
        }
        return added;
    }

    /// <summary>Renames in place.</summary>
    public static bool Rename(nint owner, string path, string newName)
    {
        var problem = RenameProblem(newName);
        if (problem is not null) throw new ArgumentException(problem);
        var parent = Path.GetDirectoryName(path)
            ?? throw new ArgumentException("A drive cannot be renamed.");
        var destination = Path.Combine(parent, newName);
        // An identical name means nothing to do. A change of letter case only passes the existence
        // check, because the existing item is the item itself.
        if (string.Equals(path, destination, StringComparison.Ordinal)) return true;
        if (!string.Equals(path, destination, StringComparison.OrdinalIgnoreCase)
            && (File.Exists(destination) || Directory.Exists(destination)))
            throw new IOException("Something called \"" + newName + "\" is already there.");
        return ShellFileOperations.Rename(owner, path, newName, false).Succeeded;
    }

    /// <summary>Why a new name is unacceptable to Windows, or null if it is fine.</summary>
    public static string? RenameProblem(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "The name is empty.";
        if (name != name.Trim()) return "The name starts or ends with a space.";
        if (name is "." or "..") return "That name is reserved.";
        if (name.EndsWith('.')) return "The name ends with a dot.";
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "The name contains a character Windows does not allow: \\ / : * ? \" < > |";
        // Device names stay reserved with any extension, so "nul.txt" and "COM1.log" are refused.
        // The check takes the text before the first dot.
        var stem = name.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL"
            || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal)
                || stem.StartsWith("LPT", StringComparison.Ordinal)) && char.IsAsciiDigit(stem[3])))
            return "Windows reserves that name.";
        // This limit applies to one name, not to the whole path.
        if (name.Length > 255) return "The name is longer than 255 characters.";
        return null;
    }

    static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System", "Registry", "Memory Compression", "MemCompression",
        "Secure System", "smss", "csrss", "wininit", "winlogon", "services",
        "lsass", "lsaiso", "svchost", "dwm", "fontdrvhost", "sihost", "LsaIso",
    };

    public static string? EndProblem(string name, int pid, int currentPid)
    {
        // PIDs 0 and 4 are refused before any name lookup, whatever name is passed.
        if (pid is 0 or 4) return "That is part of Windows itself.";
        if (pid == currentPid) return "That is BrariVo itself. Close it from its window instead.";
        // Only one ".exe" suffix is removed, so "lsass.exe" and "lsass" match the same entry.
        var bare = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4] : name;
        if (!Protected.Contains(bare)) return null;
        return bare + " is part of Windows. Ending it could log you out or crash the PC.";
    }

    /// <summary>
    /// Why ending a PID is no longer unambiguous, or null if it still is. The
    /// snapshot's start time settles the question when Windows permits the
    /// read; when it does not, nothing is ended.
    /// </summary>
    internal static string? IdentityProblem(DateTime sawUtc, bool estimated, DateTime? actualUtc) =>
        actualUtc is not { } start
            ? "Windows does not let BrariVo check this program, so it was left running."
            : estimated
                ? start > sawUtc.AddSeconds(2)
                ? "That program has already exited; another program now has its ID. Nothing was ended."
                : null
            : Math.Abs((start - sawUtc).TotalSeconds) > 2
                ? "That program has already exited; another program now has its ID. Nothing was ended."
                : null;

    /// <summary>
    /// The start time in UTC, or null when Windows does not allow reading it;
    /// an exited program is reported as an <see cref="ArgumentException"/>.
    /// </summary>
    internal static DateTime? StartTimeOf(Func<DateTime> read)
    {
        // Access denied gives null, which IdentityProblem treats as refusing to end the process.
        try { return read().ToUniversalTime(); }
        catch (System.ComponentModel.Win32Exception) { return null; }
        catch (InvalidOperationException exited)
        {
            throw new ArgumentException("The program has already exited.", exited);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>Ends it, optionally with everything it started.</summary>
    public static void End(int pid, DateTime startedUtc, bool startTimeEstimated, bool tree)
    {
        using var process = Process.GetProcessById(pid);
        // 0x1000 asks only to query limited information. Failure with error 87 (invalid parameter)
        // means the PID no longer exists.
        var handle = OpenProcess(0x1000, false, pid);
        try
        {
            if (handle == 0 && Marshal.GetLastWin32Error() == 87)
                throw new ArgumentException("The program has already exited.");
            // Without a handle the start time is not read, so identity cannot be confirmed and
            // IdentityProblem refuses.
            var start = handle != 0 ? StartTimeOf(() => process.StartTime) : null;
            if (IdentityProblem(startedUtc, startTimeEstimated, start) is { } identity)
                throw new InvalidOperationException(identity);
            if (!tree)
            {
                try { process.Kill(); }
                catch (System.ComponentModel.Win32Exception e)
                {
                    // Windows refuses to end a program with more privilege than
                    // BrariVo itself. Say what happened, not a bare code.
                    throw new InvalidOperationException(
                        "Windows refused: the program runs with higher rights than BrariVo. " + e.Message, e);
                }
                return;
            }
            // Ending a tree can fail partway. The error is rethrown as an AggregateException
            // carrying only the message, so callers can tell it apart from the single-process
            // errors.
            try { process.Kill(entireProcessTree: true); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception
                or InvalidOperationException)
            { throw new AggregateException(e.Message); }
        }
        finally
        {
            // The handle only supports the identity check and is closed whatever the outcome.
            if (handle != 0) CloseHandle(handle);
        }
    }

    /// <summary>
    /// Whether a program has replaced Explorer's own handling of folders. When it
    /// has, "open the folder" stops meaning what these buttons promise.
    /// </summary>
    public static bool CustomFileManager()
    {
        try
        {
            return IsCustomFileManager(
                RegisteredVerb("Directory"), RegisteredVerb("Folder"),
                RegisteredCommand("Directory"), RegisteredCommand("Folder"));
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // An unreadable registry counts as no takeover, so Explorer-based selection is still
            // used.
            return false;
        }
    }

    /// <summary>Standard Explorer verbs, which are not a handler taking over.</summary>
    static readonly string[] StandardVerbs =
        ["", "none", "open", "explore", "opennewwindow", "opennewtab",
         "opennewprocess", "pintohome"];

    /// <summary>The default verb registered for a type (Directory or Folder).</summary>
    internal static string? RegisteredVerb(string type)
    {
        using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(type + "\\shell");
        return key?.GetValue(null) as string;
    }

    /// <summary>The command registered for the open verb of a type (Directory or Folder).</summary>
    internal static string? RegisteredCommand(string type)
    {
        using var key = Microsoft.Win32.Registry.ClassesRoot
            .OpenSubKey(type + "\\shell\\open\\command");
        return key?.GetValue(null) as string;
    }

    public static bool IsCustomFileManager(string? directoryVerb,
        string? folderVerb, string? directoryOpen, string? folderOpen)
        => Hijacked(directoryVerb) || Hijacked(folderVerb)
            || ReplacesExplorer(directoryOpen) || ReplacesExplorer(folderOpen);

    /// <summary>
    /// A missing default verb (null) is not a takeover; an empty one is trimmed and matches the
    /// standard list.
    /// </summary>
    internal static bool Hijacked(string? verb) =>
        verb is not null && !StandardVerbs.Contains(verb.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any open command that does not mention explorer.exe counts as a replacement, including one
    /// that runs Explorer through another path.
    /// </summary>
    internal static bool ReplacesExplorer(string? command) =>
        !string.IsNullOrWhiteSpace(command)
        && !command.Contains("explorer.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>Selects the file in an Explorer window, opening one if none is.</summary>
    static bool SelectInExplorer(string file)
    {
        var pidl = ILCreateFromPathW(file);
        if (pidl == 0) return false;
        // count 0 with a full item ID list opens the parent folder and selects that item. The ID
        // list is freed whether or not this call succeeds.
        try { return SHOpenFolderAndSelectItems(pidl, 0, null, 0) >= 0; }
        finally { ILFree(pidl); }
    }

    private static void Start(ProcessStartInfo info)
    {
        // The started process is disposed at once; nothing keeps it or waits for it.
        try { Process.Start(info)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception e)
        {
            throw new InvalidOperationException("Windows could not open it: " + e.Message, e);
        }
    }
}
