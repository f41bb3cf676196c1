namespace BrariVo;

/// <summary>
/// What a user may see of a volume's file table, as a walk of its folders would find it: the folders from
/// a starting one down, each asked about with the user's rights once per security descriptor, not entered
/// when they cannot be listed or are links, and then the files in the folders that can be listed, by
/// each name the user can see. NTFS's own files and folders are never shown.
/// </summary>
public sealed class VolumeListing
{
    sealed record Folder(ulong Parent, string Name, FileAttributes Attributes, long Created, long Modified, uint SecurityId);

    readonly Dictionary<ulong, Folder> folders = [];
    readonly Dictionary<ulong, List<ulong>> children = [];
    /// <summary>The folders sent, by file number: their place in the list sent, and whether they could be listed.</summary>
    readonly Dictionary<ulong, (int At, bool Listable)> sent = [];

    VolumeListing() { }

    /// <summary>Folders the user was refused, found while sending them.</summary>
    public int Denied { get; private set; }
    /// <summary>Questions asked about the user's rights, one per security descriptor met.</summary>
    public int Checks { get; private set; }
    /// <summary>Folders sent.</summary>
    public int Folders => sent.Count;
    /// <summary>File names sent.</summary>
    public int Files { get; private set; }

    /// <summary>Reads the folder entries of a layout; file entries are passed over.</summary>
    public static VolumeListing Read(Action<Action<LayoutEntry>> read)
    {
        var listing = new VolumeListing();
        read(entry =>
        {
            // A folder has one name: it cannot be linked twice.
            if (!entry.IsDirectory || entry.Names.Length == 0) return;
            var name = entry.Names[0];
            listing.folders[entry.File] = new(name.Parent, name.Name, entry.Attributes, entry.Created, entry.Modified, entry.SecurityId);
            // The root names itself as its folder.
            if (name.Parent == entry.File) return;
            if (!listing.children.TryGetValue(name.Parent, out var inside)) listing.children[name.Parent] = inside = [];
            inside.Add(entry.File);
        });
        return listing;
    }

    /// <summary>
    /// Sends the folder <paramref name="folder"/>, named by its whole <paramref name="path"/>, and every
    /// folder below it that the user reaches, each after the folder it is in. False when the folder is not
    /// in the table.
    /// </summary>
    public bool SendFolders(ulong folder, string path, Func<string, bool> canList, Action<ListedFolder> each, CancellationToken cancellation)
    {
        if (!folders.ContainsKey(folder)) return false;
        sent.Clear();
        Denied = Checks = 0;
        var verdicts = new Dictionary<uint, bool>();
        var pending = new Queue<(ulong File, string Path, int Parent)>();
        pending.Enqueue((folder, path, -1));
        while (pending.Count > 0)
        {
            cancellation.ThrowIfCancellationRequested();
            var (file, full, parent) = pending.Dequeue();
            var record = folders[file];
            bool listable;
            // A link is shown but never opened, so nothing is asked about it.
            if ((record.Attributes & FileAttributes.ReparsePoint) != 0) listable = false;
            else
            {
                if (!verdicts.TryGetValue(record.SecurityId, out listable))
                {
                    Checks++;
                    verdicts[record.SecurityId] = listable = canList(full);
                }
                if (!listable) Denied++;
            }
            var at = sent.Count;
            sent[file] = (at, listable);
            each(new ListedFolder(parent, parent < 0 ? full : record.Name, record.Attributes, record.Created, record.Modified, file, listable));
            if (!listable || !children.TryGetValue(file, out var inside)) continue;
            foreach (var child in inside)
                if (!NtfsOwn(child) && !sent.ContainsKey(child) && folders.ContainsKey(child))
                    pending.Enqueue((child, full.EndsWith("\\", StringComparison.Ordinal) ? full + folders[child].Name : full + "\\" + folders[child].Name, at));
        }
        return true;
    }

    /// <summary>
    /// Sends the files of a layout that lie in folders sent and listable, once for each of their names
    /// there; a file with more than one name is marked linked.
    /// </summary>
    public void SendFiles(Action<Action<LayoutEntry>> read, Action<ListedFile> each) => read(entry =>
    {
        if (entry.IsDirectory || NtfsOwn(entry.File)) return;
        foreach (var name in entry.Names)
        {
            if (!sent.TryGetValue(name.Parent, out var folder) || !folder.Listable) continue;
            Files++;
            each(new ListedFile(folder.At, name.Name, entry.Attributes, entry.Size, entry.Allocated, entry.Created, entry.Modified,
                entry.File, entry.Names.Length > 1));
        }
    });

    /// <summary>
    /// NTFS keeps its own files in the first records of the file table ($MFT, $Extend …); only the root
    /// folder, record 5, is shown among them.
    /// </summary>
    static bool NtfsOwn(ulong file) => (file & 0x0000_FFFF_FFFF_FFFF) is < 24 and not 5;

    /// <summary>
    /// Whether the current user, or the client the thread acts for, may list a folder: true when it opens
    /// for listing, false when that is refused or the folder is not there, null when it could not be told.
    /// </summary>
    public static bool? CanList(string folder)
    {
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(folder).GetEnumerator();
            entries.MoveNext();
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or DirectoryNotFoundException or FileNotFoundException or System.Security.SecurityException)
        {
            return false;
        }
        catch (Exception e) when (e is IOException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
