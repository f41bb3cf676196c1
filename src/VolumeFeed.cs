using System.Diagnostics;

namespace BrariVo;

/// <summary>
/// The service's side of a volume feed: an indexed drive's listing, read from its file table and sent in
/// <see cref="ListWire"/> frames with only what the asking user may see, ended by a summary that carries
/// the journal position the listing's changes are read from afterwards.
/// </summary>
public static class VolumeFeed
{
    /// <summary>
    /// Lists the drive of <paramref name="volume"/> into <paramref name="pipe"/>. <paramref name="cursor"/> is
    /// the journal position taken before the file table is read, so no change between the two is missed.
    /// </summary>
    public static void List(NtfsVolume volume, string root, string cursor, Stream pipe, Func<string, bool> canList, CancellationToken cancellation)
    {
        var timer = Stopwatch.StartNew();
        using var writer = new ListWire.Writer(pipe);
        var listing = VolumeListing.Read(each => volume.Layout(true, each, cancellation));
        if (!listing.SendFolders(volume.RootFile, root, canList, writer.Folder, cancellation))
        {
            writer.End(new ListSummary(cursor, 0, 0, 0, listing.Checks, timer.Elapsed.TotalSeconds, "The drive's root folder is not in its file table."));
            return;
        }
        listing.SendFiles(each => volume.Layout(false, each, cancellation), writer.File);
        writer.End(new ListSummary(cursor, listing.Folders, listing.Files, listing.Denied, listing.Checks, timer.Elapsed.TotalSeconds));
    }

    /// <summary>An end with nothing listed, saying why: the reader stops without taking a position.</summary>
    public static void Decline(Stream pipe, string reason)
    {
        using var writer = new ListWire.Writer(pipe);
        writer.End(new ListSummary("", 0, 0, 0, 0, 0, reason));
    }
}
