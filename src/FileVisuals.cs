/*
 * Caches icon and thumbnail pixels for file-grid cards, keyed by FileVisualKey and shared across
 * callers. RequestState runs under one lock: it returns any cached pixels straight away, records
 * which cancellation tokens still want the entry, and adds new or due entries to a bounded queue.
 * Two background STA threads drain that queue through the partial Work method. Load picks the
 * pixel source: a place icon, a decoded image, a shell thumbnail, or a shell icon looked up by
 * path, by extension or as a generic folder. The bytes total tracks pixel memory per entry against
 * MemoryLimit, and Evict keeps the entry count under EntryLimit.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BrariVo;

public static partial class FileVisuals
{
    /// <summary>
    /// 64 MiB of RGBA data, counted per entry, so a pixel array shared by two entries is counted
    /// twice.
    /// </summary>
    public const long MemoryLimit = 64L << 20;
    const int EntryLimit = 2048;
    const int QueueLimit = 256;
    internal static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(15);
    internal const int MaximumRetries = 3;
    internal static readonly TimeSpan RetryBase = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan RetryCap = TimeSpan.FromMinutes(1);
    static readonly object gate = new();
    static readonly Dictionary<FileVisualKey, Entry> entries = new();
    /// <summary>
    /// Bounded to QueueLimit, and Queue uses a non-blocking TryAdd, so a full queue makes a request
    /// fail fast instead of blocking the caller while it holds the lock.
    /// </summary>
    static readonly BlockingCollection<(FileVisualKey Key, Entry Entry)> pending = new(QueueLimit);
    static long bytes;

    static readonly HashSet<string> imageTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".ico"
    };

    static readonly HashSet<string> videoTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".m4v", ".mkv", ".avi", ".mov", ".wmv", ".webm"
    };

    /// <summary>
    /// Counts every Load call, including ones that return null, and is updated with Interlocked
    /// because both worker threads call Load.
    /// </summary>
    internal static long LoadCalls;

    static FileVisuals()
    {
        // Both threads use a single-threaded apartment, which the shell icon and thumbnail calls
        // expect.
        for (int t = 0; t < 2; t++)
        {
            Thread thread = new(Work) { IsBackground = true, Name = "BrariVo visible file images " + t };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
    }

    /// <summary>
    /// Doubles from RetryBase for each failure and caps at RetryCap: 1 gives 2s, 3 gives 8s, 5
    /// gives 32s, and 6 would give 64s, so it returns 60s. From 16 failures up the cap is returned
    /// without shifting, which keeps the shift count bounded.
    /// </summary>
    internal static TimeSpan RetryDelay(int failures)
    {
        if (failures <= 0)
            return RecheckInterval;
        return failures >= 16
            ? RetryCap
            : TimeSpan.FromTicks(Math.Min(RetryCap.Ticks, RetryBase.Ticks << (failures - 1)));
    }

    static TimeSpan DueAfter(Entry entry)
    {
        return entry.Failures <= 0 || GivenUp(entry) ? RecheckInterval : RetryDelay(entry.Failures);
    }

    /// <summary>
    /// True once a load with no pixels has failed often enough that the backoff has reached
    /// RetryCap (6 or more failures); DueAfter then rechecks such entries at RecheckInterval.
    /// </summary>
    static bool GivenUp(Entry entry)
    {
        return entry.Pixels is null && entry.Done && entry.Failures > 0 && RetryDelay(entry.Failures) >= RetryCap;
    }

    /// <summary>
    /// Returns the failure streak and the time of the next recheck, or (0, default) when the key
    /// has no entry.
    /// </summary>
    internal static (int Streak, DateTime Due) RetryState(FileVisualKey key)
    {
        lock (gate)
            return entries.TryGetValue(key, out Entry? entry)
                ? (entry.Failures, entry.Checked + DueAfter(entry))
                : (0, default);
    }

    public static bool IsImage(string path) => imageTypes.Contains(Path.GetExtension(path));

    internal static (int Entries, long Bytes, int Queued) CacheState
    {
        get { lock (gate) return (entries.Count, bytes, pending.Count); }
    }

    public static FileVisualKey Key(string path, bool directory = false, bool thumbnail = true, int side = 32, long modified = 0)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // Only images and videos with thumbnails requested, plus any .exe, get a key for their own
        // path; other files share one key per extension and directories share "folder". A .exe
        // keeps Thumbnail false, so Load fetches its own shell icon rather than a thumbnail.
        bool thumb = !directory && ((thumbnail && (imageTypes.Contains(extension) || videoTypes.Contains(extension))) || extension == ".exe");
        // Examples: Key("C:\a\b.PNG", side: 8) gives path "C:\a\b.PNG", Thumbnail true and Side
        // 16; Key("C:\x.txt") gives path ".txt", Thumbnail false and modified 0.
        return new FileVisualKey(thumb ? path : directory ? "folder" : extension, directory, thumbnail && thumb && extension != ".exe",
            Math.Clamp(side, 16, 1024), thumb ? modified : 0);
    }

    /// <summary>
    /// The "place:" prefix is stripped again by Load; such a key is not rooted, so if PlaceIcons
    /// returns nothing it falls back to a generic folder icon.
    /// </summary>
    public static FileVisualKey PlaceKey(string id, int side) => new("place:" + id, Directory: true, Thumbnail: false, Math.Clamp(side, 16, 1024));

    public static VisualPixels? Request(FileVisualKey key, CancellationToken owner) => RequestState(key, owner).Pixels;

    internal static VisualRequest RequestState(FileVisualKey key, CancellationToken owner)
        => RequestState(key, owner, DateTime.UtcNow);

    internal static VisualRequest RequestState(FileVisualKey key, CancellationToken owner, DateTime now)
    {
        // A cancelled owner gets Unavailable without touching the cache, so a request from a card
        // that is gone creates no entry.
        if (owner.IsCancellationRequested)
            return new VisualRequest(null, null, Pending: false, Unavailable: true);
        lock (gate)
        {
            if (entries.TryGetValue(key, out Entry? current))
            {
                current.Touched = now;
                // Dead tokens are pruned on each request so that Owners does not grow as cards
                // come and go.
                current.Owners.RemoveAll(t => t.IsCancellationRequested);
                if (!current.Owners.Contains(owner))
                    current.Owners.Add(owner);
                // Only finished, unqueued, real-path entries are rechecked, and only after their
                // DueAfter interval has passed since the last check.
                if (current.Done && !current.Queued && Path.IsPathRooted(key.Path) && now - current.Checked >= DueAfter(current))
                    Queue(key, current);
                return State(current);
            }
            // Evict returns false when every entry is still loading or queued, which ends the
            // loop; the table can then stay full, and the caller is told Pending so it asks again
            // later.
            while (entries.Count >= EntryLimit && Evict())
            {
            }
            if (entries.Count >= EntryLimit)
                return new VisualRequest(null, null, Pending: true, Unavailable: false);
            Entry entry = new();
            entry.Owners.Add(owner);
            if (Path.IsPathRooted(key.Path))
            {
                // related is the most recently checked entry for the same file at any size, and
                // the new entry takes its Unavailable flag from it.
                Entry? related = entries.Where(pair => SameSource(pair.Key, key)).Select(pair => pair.Value).MaxBy(entry => entry.Checked);
                // visual is the most recently touched entry for the same file at the same size;
                // its pixels are copied in as a placeholder, but only when they fit under
                // MemoryLimit.
                Entry? visual = entries.Where(pair => SameVisual(pair.Key, key)).Select(pair => pair.Value).MaxBy(entry => entry.Touched);
                entry.Unavailable = related?.Unavailable ?? false;
                if (!entry.Unavailable && visual is { Unavailable: false, Pixels: VisualPixels pixels } && bytes + pixels.Rgba.Length <= MemoryLimit)
                {
                    entry.Pixels = pixels;
                    entry.Stamp = visual.Stamp;
                    bytes += pixels.Rgba.Length;
                }
            }
            entries.Add(key, entry);
            // If the queue is full the new entry is removed again, which also subtracts any
            // placeholder bytes, so a later request can try again.
            if (!Queue(key, entry))
                Remove(key, entry);
            return State(entry);
        }
    }

    static bool SameSource(FileVisualKey a, FileVisualKey b)
    {
        // Side and the modified stamp are ignored, and paths are compared case-insensitively.
        return a.Directory == b.Directory && a.Thumbnail == b.Thumbnail && a.Path.Equals(b.Path, StringComparison.OrdinalIgnoreCase);
    }

    static bool SameVisual(FileVisualKey a, FileVisualKey b) => a.Side == b.Side && SameSource(a, b);

    static VisualRequest State(Entry entry)
        => new(entry.Pixels, entry.Stamp, Pending: entry.Queued || !entry.Done, Unavailable: entry.Unavailable);

    static bool Queue(FileVisualKey key, Entry entry)
    {
        if (!pending.TryAdd((key, entry)))
            return false;
        entry.Queued = true;
        return true;
    }

    static bool Wanted(Entry entry)
    {
        // An entry counts as wanted only if it was requested within the last two seconds and at
        // least one owner token is still live.
        return DateTime.UtcNow - entry.Touched < TimeSpan.FromSeconds(2) && entry.Owners.Any(owner => !owner.IsCancellationRequested);
    }

    /// <summary>
    /// Compares by reference, so a stale Entry whose key now maps to a newer entry is never removed
    /// or uncounted twice.
    /// </summary>
    static bool Current(FileVisualKey key, Entry entry) => entries.TryGetValue(key, out Entry? current) && ReferenceEquals(entry, current);

    static void Remove(FileVisualKey key, Entry entry)
    {
        if (!Current(key, entry)) return;
        entries.Remove(key);
        bytes -= entry.Pixels?.Rgba.Length ?? 0;
    }

    static bool Evict()
    {
        // Only finished entries that are not queued can be evicted, the least recently touched
        // first; entries still in flight are never dropped.
        KeyValuePair<FileVisualKey, Entry> old = entries.Where(pair => pair.Value.Done && !pair.Value.Queued).OrderBy(pair => pair.Value.Touched).FirstOrDefault();
        if (old.Value is null) return false;
        Remove(old.Key, old.Value);
        return true;
    }

    static VisualPixels? Load(FileVisualKey key)
    {
        const uint SHGFI_ICON = 0x100, SHGFI_SMALLICON = 0x1, SHGFI_USEFILEATTRIBUTES = 0x10;
        const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;
        Interlocked.Increment(ref LoadCalls);
        // Key.Path[6..] removes the "place:" prefix; if PlaceIcons returns null, loading falls
        // through to the icon lookup below.
        if (key.Path.StartsWith("place:", StringComparison.Ordinal) && PlaceIcons.Read(key.Path[6..], key.Side) is { } place) return place;
        if (Path.IsPathRooted(key.Path))
        {
            // A real path that fails CanReadLocalImage gets null, with no icon fallback.
            if (!CanReadLocalImage(key.Path)) return null;
            if (key.Thumbnail)
            {
                if (IsImage(key.Path))
                {
                    FilePreview preview = FileContents.Preview(key.Path, CancellationToken.None, key.Side);
                    return preview.Kind == PreviewKind.Image ? Resize(new VisualPixels(preview.Width, preview.Height, preview.Rgba), key.Side) : null;
                }
                return ShellThumbnail.Read(key.Path, key.Side);
            }
        }
        // Sides of 24 or less ask the shell for its small icon, and larger sides for the normal
        // icon.
        uint flags = SHGFI_ICON | (key.Side <= 24 ? SHGFI_SMALLICON : 0);
        bool actual = Path.IsPathRooted(key.Path);
        if (!actual) flags |= SHGFI_USEFILEATTRIBUTES;
        ShellInfo info = new();
        // Without a real path, SHGFI_USEFILEATTRIBUTES makes the shell answer from the name and
        // attributes alone: ".txt" is passed as "file.txt", and directories are passed as
        // "folder".
        SHGetFileInfo(actual ? key.Path : key.Directory ? "folder" : "file" + key.Path, key.Directory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf<ShellInfo>(), flags);
        if (info.Icon == IntPtr.Zero) return null;
        try
        {
            using Icon icon = Icon.FromHandle(info.Icon);
            using Bitmap bitmap = icon.ToBitmap();
            return Pixels(bitmap);
        }
        finally
        {
            // Icon.FromHandle does not own the handle, so the shell icon is destroyed here, after
            // the bitmap has been copied out.
            DestroyIcon(info.Icon);
        }
    }

    static VisualSourceStamp? SourceStamp(FileVisualKey key)
    {
        // Keys with no real path (extension icons, folder and place keys) get a fixed all-zero
        // stamp, so their source never appears to change.
        if (!Path.IsPathRooted(key.Path)) return new VisualSourceStamp(0, 0, 0);
        if (!CanReadLocalImage(key.Path)) return null;
        using FileStream stream = new(key.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        FileInfo info = new(key.Path);
        return new VisualSourceStamp(stream.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks);
    }

    public static bool CanReadLocalImage(string path)
    {
        const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
        const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;
        // UNC paths and paths that are not fully qualified are refused outright.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || !Path.IsPathFullyQualified(path)) return false;
        // Refuses reparse points and files that are offline or marked for recall on open or on
        // data access; any IO, access or argument error also counts as unreadable.
        try { return (File.GetAttributes(path) & (FileAttributes.ReparsePoint | FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) == 0; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    static VisualPixels Resize(VisualPixels pixels, int side)
    {
        // Nearest-neighbour downscale only: a 400x200 image at side 100 gets scale 0.25 and
        // becomes 100x50. An image already within side is returned unchanged.
        double scale = Math.Min(1, (double)side / Math.Max(pixels.Width, pixels.Height));
        if (scale == 1) return pixels;
        // The Max(1, …) keeps very thin images visible; for example 1000x1 at side 100 gives
        // height (int)0.1 = 0, which is raised to 1.
        int width = Math.Max(1, (int)(pixels.Width * scale));
        int height = Math.Max(1, (int)(pixels.Height * scale));
        byte[] output = new byte[width * height * 4];
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
                Buffer.BlockCopy(pixels.Rgba, ((int)(row / scale) * pixels.Width + (int)(column / scale)) * 4, output, (row * width + column) * 4, 4);
        return new VisualPixels(width, height, output);
    }

    internal static VisualPixels Pixels(Bitmap bitmap)
    {
        Rectangle all = new(0, 0, bitmap.Width, bitmap.Height);
        using Bitmap clone = bitmap.Clone(all, PixelFormat.Format32bppArgb);
        BitmapData data = clone.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] output = new byte[clone.Width * clone.Height * 4];
        try
        {
            byte[] row = new byte[clone.Width * 4];
            for (int y = 0; y < clone.Height; y++)
            {
                // Rows are copied one at a time because Stride can include padding beyond Width *
                // 4 bytes.
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < clone.Width; x++)
                {
                    int from = x * 4;
                    int to = (y * clone.Width + x) * 4;
                    // GDI+ stores 32bpp ARGB pixels in memory as B, G, R, A, so red and blue are
                    // swapped to produce RGBA.
                    output[to] = row[from + 2];
                    output[to + 1] = row[from + 1];
                    output[to + 2] = row[from];
                    output[to + 3] = row[from + 3];
                }
            }
        }
        finally
        {
            clone.UnlockBits(data);
        }
        return new VisualPixels(clone.Width, clone.Height, output);
    }

    sealed class Entry
    {
        public VisualPixels? Pixels;
        public VisualSourceStamp? Stamp;
        /// <summary>
        /// Done means a load has finished; Queued means the entry is waiting in pending or is being
        /// worked on. Eviction and rechecks both test these two flags.
        /// </summary>
        public bool Done;
        public bool Queued;
        public bool Unavailable;
        /// <summary>
        /// Failures is the streak that drives RetryDelay and GivenUp.
        /// </summary>
        public int Failures;
        public int LoadFailures;
        /// <summary>
        /// Checked is the time of the last check; adding DueAfter to it gives the time of the next
        /// recheck.
        /// </summary>
        public DateTime Checked;
        /// <summary>
        /// Touched is the time of the last request; it orders eviction, picks the placeholder
        /// source, and gates Wanted.
        /// </summary>
        public DateTime Touched = DateTime.UtcNow;
        public readonly List<CancellationToken> Owners = new();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShellInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Sequential Unicode layout matching the shell's SHFILEINFO, with the 260-character display
    /// name and the 80-character type name inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellInfo
    {
        public IntPtr Icon;
        public int Index;
        public uint Attributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string Display;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string Type;
    }
}
