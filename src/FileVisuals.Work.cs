namespace BrariVo;

public static partial class FileVisuals
{
    /// <summary>
    /// One loader thread. Each queued entry is first checked against its source stamp: a file that
    /// is gone or may not be read clears the picture at every size; a file held open without
    /// sharing is only busy, keeps its picture and is retried after a growing delay; an unchanged
    /// stamp confirms the picture without decoding it again. Only a new stamp, or an entry with no
    /// picture that has not given up, is decoded.
    /// </summary>
    static void Work()
    {
        foreach ((FileVisualKey key, Entry entry) in pending.GetConsumingEnumerable())
        {
            VisualSourceStamp? known;
            bool pictured, givenUp;
            lock (gate)
            {
                // Work nobody waits for any more is dropped before a file is touched. A finished
                // entry keeps what it has until a later request finds it due; an unfinished one is
                // removed, so the next request starts it afresh.
                if (!Wanted(entry))
                {
                    entry.Queued = false;
                    if (!entry.Done) Remove(key, entry);
                    continue;
                }
                known = entry.Stamp;
                pictured = entry.Pixels is not null;
                givenUp = GivenUp(entry);
            }

            VisualSourceStamp? stamp = null;
            bool busy = false, tried = false;
            VisualPixels? loaded = null;
            try
            {
                stamp = SourceStamp(key);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException
                or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Gone or not readable: the stamp stays null and the source counts as unavailable.
            }
            catch (IOException)
            {
                // A sharing violation: another program holds the file open.
                busy = true;
            }

            if (stamp is { } current && (current != known || !pictured && !givenUp))
            {
                tried = true;
                try
                {
                    loaded = Load(key);
                }
                catch (Exception)
                {
                    // An undecodable image, a failed shell call or a missing shell all leave
                    // loaded null, which is counted as a failed load below.
                }
            }

            lock (gate)
            {
                entry.Done = true;
                entry.Checked = DateTime.UtcNow;
                if (stamp is null && !busy)
                {
                    Unavailable(key);
                    entry.Failures = entry.LoadFailures = 0;
                }
                else if (busy)
                    entry.Failures++;
                else if (!tried)
                {
                    // Unchanged and still readable: the picture is confirmed. An unchanged file
                    // that has given up stays given up.
                    if (pictured) entry.Failures = entry.LoadFailures = 0;
                }
                else if (loaded is not null)
                {
                    bytes -= entry.Pixels?.Rgba.Length ?? 0;
                    entry.Pixels = null;
                    while (bytes + loaded.Rgba.Length > MemoryLimit && Evict())
                    {
                    }
                    if (bytes + loaded.Rgba.Length <= MemoryLimit)
                    {
                        entry.Pixels = loaded;
                        bytes += loaded.Rgba.Length;
                    }
                    entry.Stamp = stamp;
                    entry.Failures = entry.LoadFailures = 0;
                    entry.Unavailable = false;
                }
                else
                {
                    entry.Failures++;
                    entry.LoadFailures++;
                    if (!pictured)
                    {
                        // With no picture to keep, the failed stamp is remembered so an unchanged
                        // file that has given up is not decoded again.
                        entry.Unavailable = true;
                        entry.Stamp = stamp;
                    }
                    else if (entry.LoadFailures >= MaximumRetries)
                    {
                        // A changed file that keeps failing is not a passing moment: the old
                        // picture goes, at every size, for the type icon.
                        Unavailable(key);
                        entry.Stamp = stamp;
                    }
                }
                // Cleared last: while queued the entry cannot be evicted to make room for itself.
                entry.Queued = false;
            }
        }
    }

    /// <summary>Clears the pictures of every cached size and kind of the same source.</summary>
    static void Unavailable(FileVisualKey key)
    {
        foreach (KeyValuePair<FileVisualKey, Entry> pair in entries)
        {
            if (!SameSource(pair.Key, key)) continue;
            bytes -= pair.Value.Pixels?.Rgba.Length ?? 0;
            pair.Value.Pixels = null;
            pair.Value.Unavailable = true;
        }
    }
}
