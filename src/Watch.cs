namespace BrariVo;

/// <summary>
/// Follows one drive's change journal, turning only the history behind a cursor into a batch of changes.
/// </summary>
/// <remarks>
/// Reading from a cursor is what makes listing reusable, because it changes what an update costs: NTFS records
/// everything that happens to the volume, so it already knows what has changed since the last listing.
/// Creations, renames, and deletions are reported by the volume itself, in the same order they happened, without
/// reading a single folder. Asking "what changed since the cursor" answers the same question a full listing does,
/// for the price of reading the latest records instead of rereading the disk.
/// </remarks>
public static class JournalChanges
{
    /// <summary>The reasons that change what a listing shows: contents, creations, deletions, renames, attributes, links and reparse points.</summary>
    const uint Shown = 0x11B307;

    /// <summary>
    /// The four reason bits tested one by one below; each of them is also part of Shown, so such
    /// records are never skipped.
    /// </summary>
    const uint USN_REASON_FILE_CREATE = 0x100;
    const uint USN_REASON_FILE_DELETE = 0x200;
    const uint USN_REASON_RENAME_OLD_NAME = 0x1000;
    const uint USN_REASON_RENAME_NEW_NAME = 0x2000;

    /// <summary>Spells out a cursor.</summary>
    public static string Cursor(ulong journalId, long usn) => $"{journalId:X}:{usn}";

    /// <summary>Reads a cursor back, refusing one that does not name a journal and a position.</summary>
    public static bool TryParse(string cursor, out ulong journalId, out long usn)
    {
        journalId = 0;
        usn = 0;

        // A null cursor reads as empty and fails the two-part check instead of throwing.
        var parts = (cursor ?? "").Split(':');
        // The journal half is hex and the position half decimal, matching Cursor; a negative
        // position is refused.
        return parts.Length == 2
            && ulong.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out journalId)
            && long.TryParse(parts[1], out usn) && usn >= 0;
    }

    /// <summary>
    /// The changes between records, already resolved to paths and trimmed to what the admin may read.
    /// </summary>
    /// <remarks>
    /// The old name is matched by reference number rather than by position: the two halves of a rename need not
    /// be adjacent. An old name with no path left came from outside the watched folder, which reads as a creation.
    /// </remarks>
    public static List<IndexChange> Resolve(
        IReadOnlyList<UsnEntry> records, Func<ulong, string> pathOf, string root,
        Func<string, bool?> canList, long startUsn, out long? resumeAt)
    {
        var changes = new List<IndexChange>();
        // Keyed by kind, path and old path in upper case, so the same change to one path in any
        // casing keeps its first slot.
        var seen = new Dictionary<(string Kind, string Path, string OldPath), int>();
        var visible = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Results are cached per folder, so a parent chain is checked against canList at most once
        // per batch.
        bool Visible(string folder)
        {
            if (visible.TryGetValue(folder, out var known)) return known;
            // A folder is readable only when every one along the way can be listed by its owner.
            var ok = Paths.Under(folder, root)
                && (folder.Equals(root, StringComparison.OrdinalIgnoreCase) || Visible(Paths.Parent(folder)))
                && canList(folder) == true;
            // A canList answer of null counts as not readable.
            return visible[folder] = ok;
        }

        // A rename arrives as two records, and which comes last tells whether it finished. A name going away
        // looked up now is gone either way, so the outcome has to be read off the records instead.
        var renamingFrom = new Dictionary<ulong, (string Path, long At)>();
        void Emit(string kind, string path, string oldPath, long time)
        {
            // A record without a usable time is stamped with the present.
            var at = time > 0 && time < DateTime.MaxValue.ToFileTimeUtc()
                ? DateTime.FromFileTimeUtc(time).Ticks : DateTime.UtcNow.Ticks;

            // A path reused within the batch leaves its final state in one place, in the order it came to be.
            var key = (kind, path.ToUpperInvariant(), oldPath?.ToUpperInvariant());
            // A repeat keeps the position of the first one and only takes the later time.
            if (seen.TryGetValue(key, out var at_))
            {
                changes[at_] = changes[at_] with { Ticks = at };
                return;
            }
            seen[key] = changes.Count;
            changes.Add(new(kind, path, oldPath, at));
        }

        // A rename whose new name is not in this batch yet finishes in a later one. Resuming from the oldest such
        // old name reads both halves together on the next pass, unless that would not move past the start.
        var unfinished = new Dictionary<ulong, long>();
        // First pass only finds renames whose new name never arrives in this batch; the second
        // pass uses the result to stop early.
        foreach (var record in records)
        {
            var from = (record.Reason & USN_REASON_RENAME_OLD_NAME) != 0;
            var to = (record.Reason & USN_REASON_RENAME_NEW_NAME) != 0;
            if (from && !to) unfinished.TryAdd(record.File, record.Usn);
            else if (to) unfinished.Remove(record.File);
        }
        resumeAt = null;
        // Example: start 100, unfinished old names at 140 and 180 give resumeAt 140, so records
        // from 140 on are left for the next pass. If the oldest is at or before 100, stopping
        // there would repeat the same batch forever, so the whole batch is read.
        if (unfinished.Count > 0 && unfinished.Values.Min() > startUsn) resumeAt = unfinished.Values.Min();

        foreach (var record in records)
        {
            // Records are assumed to be in position order, so the first one at or past the limit
            // ends the pass.
            if (resumeAt is long limit && record.Usn >= limit) break;
            if ((record.Reason & Shown) == 0) continue;

            var path = pathOf(record.Parent) is { } folder ? Path.Join(folder, record.Name) : null;
            // The root itself is never reported, and a path counts only when its parent folder is
            // readable.
            var shown = path is not null && !path.Equals(root, StringComparison.OrdinalIgnoreCase)
                && Paths.Under(path, root) && Visible(Paths.Parent(path));

            var from = (record.Reason & USN_REASON_RENAME_OLD_NAME) != 0;
            var to = (record.Reason & USN_REASON_RENAME_NEW_NAME) != 0;
            if (from && !to)
            {
                // A hidden old name is kept as null, so its new half reads as a creation rather
                // than a rename.
                renamingFrom[record.File] = (shown ? path : null, record.Usn);
                continue;
            }
            if (to)
            {
                var old = renamingFrom.Remove(record.File, out var pending) ? pending.Path : null;
                if (shown) Emit(old is not null ? "renamed" : "created", path, old, record.TimeStamp);
                else if (old is not null) Emit("deleted", old, null, record.TimeStamp);
                continue;
            }

            if (!shown) continue;
            Emit((record.Reason & USN_REASON_FILE_DELETE) != 0 ? "deleted"
                : (record.Reason & USN_REASON_FILE_CREATE) != 0 ? "created" : "changed",
                path!, null, record.TimeStamp);
        }
        // Old names still waiting after the pass never got a new name in this batch, so they are
        // reported gone, stamped with the present.
        foreach (var (path, _) in renamingFrom.Values)
            if (path is not null) Emit("deleted", path, null, 0);
        return changes;
    }
}

/// <summary>One change to a listed path.</summary>
public sealed record IndexChange(string Kind, string Path, string OldPath, long Ticks);
