namespace BrariVo;

/// <summary>
/// An <see cref="IVolumeFeed"/> source for the ordinary folders under one root, which are walked rather than read
/// from the filesystem index.
/// </summary>
public sealed class WalkFeed : IVolumeFeed
{
    public WalkFeed(string root)
    {
        this.root = root;
        Deny = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        gate = new object();
        pending = new Queue<IndexChange>();
        // The generation starts at one and only grows.
        Cursor = 1;
    }

    private string root;
    private readonly object gate;
    private readonly Queue<IndexChange> pending;

    /// <summary>Deny-listed folder fragments, compared case-insensitively.</summary>
    public HashSet<string> Deny { get; }

    /// <summary>How many folders have been listed.</summary>
    public int Lists { get; private set; }

    /// <summary>The walk's current generation, as it reports it.</summary>
    public long Cursor { get; private set; }

    /// <summary>While set, a journal read reports a gap instead of changes.</summary>
    public bool GapNext { get; set; }

    /// <summary>Answer unavailable, as a volume whose file references are invalid does.</summary>
    public bool Silent { get; set; }

    /// <summary>Set while a search is not allowed to reach this volume; it then serves no folder.</summary>
    public bool Away { get; set; }

    /// <summary>Whether this volume's walk covers the folder, and is allowed to reach this volume right now.</summary>
    public bool Serves(string folder)
    {
        // Only the root itself matches, compared case-insensitively; subfolders are not served.
        return !Away && folder.Equals(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lists the root as the service does: every folder first, each after the folder it is in, then
    /// every file, then the summary with the place changes continue from. A deny-listed folder and
    /// a reparse point are listed without what is in them. Answers nothing while silent or away.
    /// </summary>
    public Task<Stream> ListAsync(string folder, CancellationToken cancellation)
    {
        if (Silent || Away || !Serves(folder))
        {
            return Task.FromResult<Stream>(null!);
        }

        return Task.Run<Stream>(() =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var folders = new List<(ListedFolder Record, string Path)>();
            var files = new List<ListedFile>();
            int denied = 0;
            bool native = true;
            // The root travels under its full path; every other folder under its name.
            var top = new DirectoryInfo(root);
            folders.Add((new ListedFolder(-1, root, top.Attributes, FileTime(top.CreationTimeUtc), FileTime(top.LastWriteTimeUtc), 0, true), root));
            for (int at = 0; at < folders.Count; at++)
            {
                cancellation.ThrowIfCancellationRequested();
                var (record, path) = folders[at];
                if (!record.Listable)
                {
                    continue;
                }

                List<FolderItem> items;
                try
                {
                    items = native ? FolderReader.Read(path) : Items(path);
                }
                catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
                {
                    // Without the Windows listing call the folder is read through System.IO, which
                    // gives no file references.
                    native = false;
                    items = Items(path);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    denied++;
                    continue;
                }

                foreach (var item in items)
                {
                    var full = Path.Join(path, item.Name);
                    if (item.IsDirectory)
                    {
                        bool refused = Deny.Any(fragment => full.Contains(fragment, StringComparison.OrdinalIgnoreCase));
                        if (refused)
                        {
                            denied++;
                        }

                        folders.Add((new ListedFolder(at, item.Name, item.Attributes, item.Created, item.Modified, (ulong)item.FileId, !refused && !item.IsReparsePoint), full));
                    }
                    else
                    {
                        files.Add(new ListedFile(at, item.Name, item.Attributes, item.Size, item.Allocated, item.Created, item.Modified, (ulong)item.FileId, false));
                    }
                }
            }

            // A file reference met more than once inside the root is a file with several names.
            var shared = files.Where(f => f.File != 0).GroupBy(f => f.File).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
            var pipe = new MemoryStream();
            using (var writer = new ListWire.Writer(pipe))
            {
                foreach (var (record, _) in folders)
                {
                    writer.Folder(record);
                }

                foreach (var file in files)
                {
                    writer.File(shared.Contains(file.File) ? file with { Linked = true } : file);
                }

                string cursor;
                lock (gate)
                {
                    cursor = JournalChanges.Cursor(29, Cursor);
                }

                writer.End(new ListSummary(cursor, folders.Count, files.Count, denied, 0, clock.Elapsed.TotalSeconds));
            }

            lock (gate)
            {
                Lists++;
            }

            pipe.Position = 0;
            return pipe;
        }, cancellation);
    }

    /// <summary>A folder's items through System.IO, with times as FILETIMEs and no file references.</summary>
    private static List<FolderItem> Items(string folder) => new DirectoryInfo(folder).EnumerateFileSystemInfos()
        .Select(info => new FolderItem(info.Name, info.Attributes, info is FileInfo file ? file.Length : 0, info is FileInfo sized ? sized.Length : 0,
            FileTime(info.CreationTimeUtc), FileTime(info.LastWriteTimeUtc), 0))
        .ToList();

    /// <summary>A time as a FILETIME; zero for a time before 1601, which a FILETIME cannot hold.</summary>
    private static long FileTime(DateTime utc) => utc.Year <= 1601 ? 0 : utc.ToFileTimeUtc();

    /// <summary>Queues one journal-shaped change for the next read.</summary>
    public void Next(IndexChange change)
    {
        lock (gate)
        {
            pending.Enqueue(change);
        }
    }

    /// <summary>Stand-in for the journal read, queued changes and all.</summary>
    public IndexReply? Changes(string folder, string cursor)
    {
        // An unavailable answer is checked before taking the lock and leaves the queue and cursor
        // unchanged.
        if (Silent)
        {
            return null;
        }

        lock (gate)
        {
            IndexReply reply = new IndexReply("changes", [], 0, false, [], "test", "live", 0, null, null, null);
            // A gap reply returns before the queue is touched, so queued changes stay for the
            // first read after GapNext is cleared.
            if (GapNext)
            {
                return reply with { Gap = true };
            }

            // The drain and the clear share one lock with Next, so a change queued between them is
            // never lost.
            IndexChange[] queued = pending.ToArray();
            pending.Clear();
            if (queued.Length > 0)
            {
                // The generation advances only when changes were handed out, so an empty read
                // leaves the cursor as it was.
                Cursor++;
            }

            return reply with { Changes = queued, Cursor = JournalChanges.Cursor(29, Cursor) };
        }
    }
}
