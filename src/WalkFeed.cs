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
