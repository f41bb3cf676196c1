namespace BrariVo;

/// <summary>
/// What one file image is cached under: a file's own path (thumbnails and executables), a shared
/// lowercase extension, "folder" or a "place:" id, with the kind, the pixel side and, for files
/// keyed by their own path, the modified time the listing reported.
/// </summary>
public readonly record struct FileVisualKey(string Path, bool Directory, bool Thumbnail, int Side, long Modified = 0);

/// <summary>Decoded pixels, four bytes per pixel in R, G, B, A order. Shared by reference between windows.</summary>
public sealed record VisualPixels(int Width, int Height, byte[] Rgba);

/// <summary>
/// The size, last write and creation times of a source file. An unchanged stamp means the
/// pixels made from it still stand; files that are not on disk carry an all-zero stamp.
/// </summary>
public readonly record struct VisualSourceStamp(long Length, long LastWriteTicks, long CreationTicks);

/// <summary>
/// The answer to one image request: the pixels to show (possibly lent from another size or an
/// earlier stamp), the stamp they were made from, whether a load or recheck is still to come,
/// and whether the source is known to be unavailable.
/// </summary>
public readonly record struct VisualRequest(VisualPixels? Pixels, VisualSourceStamp? Stamp, bool Pending, bool Unavailable);

/// <summary>
/// A GPU texture made from visual pixels: its image id, the stamp of the pixels uploaded, its
/// size, the bytes it holds and the tick it was last used at.
/// </summary>
public sealed record VisualTexture(nint Id, VisualSourceStamp? Stamp, int Width, int Height, long Bytes, long Used);
