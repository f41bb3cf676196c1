using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BrariVo;

/// <summary>
/// What a file holds, read by content and never by trusting its extension: a text or hex preview
/// from the file's start, a reduced RGBA copy of a picture, and duplicate checks by bytes.
/// </summary>
public static class FileContents
{
    /// <summary>Text previews read at most the first 64 KiB; hex previews show the first 4 KiB.</summary>
    const int TextLimit = 64 * 1024, HexLimit = 4 * 1024;
    /// <summary>
    /// Pictures past 16384 pixels a side or 8192 × 8192 pixels in all are refused from their
    /// header, before any raster is decoded.
    /// </summary>
    const int SideLimit = 16384;
    const long PixelLimit = 8192L * 8192;

    public static bool IsImage(string path) => FileVisuals.IsImage(path);

    /// <summary>
    /// A picture is reduced to fit side pixels (never enlarged); other files preview as text when
    /// their start reads as text, else as hex. A missing or unreadable file is a problem preview.
    /// </summary>
    public static FilePreview Preview(string path, CancellationToken cancellation, int side = 640)
    {
        cancellation.ThrowIfCancellationRequested();
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (IsImage(path)) return Picture(path, stream, side, cancellation);
            byte[] head = new byte[TextLimit];
            int read = 0;
            for (int count; read < head.Length && (count = stream.Read(head, read, head.Length - read)) > 0;) read += count;
            bool partial = stream.Length > read;
            ReadOnlySpan<byte> start = head.AsSpan(0, read);
            if (AsText(start) is { } text)
                return new FilePreview(path, PreviewKind.Text, text, 0, 0, [],
                    partial ? $"Showing the first {TextLimit / 1024} KB of {stream.Length:N0} bytes." : "");
            return new FilePreview(path, PreviewKind.Binary, Hex(start[..Math.Min(read, HexLimit)]), 0, 0, [],
                partial || read > HexLimit ? $"Showing the first {HexLimit / 1024} KB of {stream.Length:N0} bytes as hex." : "");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            return Problem(path, "The file could not be read: " + exception.Message);
        }
    }

    static FilePreview Picture(string path, FileStream stream, int side, CancellationToken cancellation)
    {
        try
        {
            (int width, int height) = Dimensions(stream);
            if (ImageDimensionsProblem(width, height) is { } problem) return Problem(path, problem);
            cancellation.ThrowIfCancellationRequested();
            stream.Position = 0;
            using Image image = Image.FromStream(stream, false, true);
            // Only shrinks, keeping the aspect ratio: 1600x800 at side 640 gives 640x320.
            double scale = Math.Min(1, (double)side / Math.Max(image.Width, image.Height));
            int shownWidth = Math.Max(1, (int)(image.Width * scale)), shownHeight = Math.Max(1, (int)(image.Height * scale));
            using Bitmap bitmap = new(shownWidth, shownHeight, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (ImageAttributes attributes = new())
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Mirrored edges keep the filter from fading the border into transparency.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(image, new Rectangle(0, 0, shownWidth, shownHeight), 0, 0, image.Width, image.Height,
                    GraphicsUnit.Pixel, attributes);
            }
            VisualPixels pixels = FileVisuals.Pixels(bitmap);
            return new FilePreview(path, PreviewKind.Image, "", pixels.Width, pixels.Height, pixels.Rgba, "");
        }
        // GDI+ reports a damaged or unsupported picture as an invalid argument or as out of memory.
        catch (Exception exception) when (exception is ArgumentException or ExternalException or OutOfMemoryException)
        {
            return Problem(path, "The picture could not be decoded: " + exception.Message);
        }
    }

    /// <summary>
    /// A PNG's size is read from its IHDR header; other formats are opened without validating
    /// their image data, which reads only their headers.
    /// </summary>
    static (int Width, int Height) Dimensions(Stream stream)
    {
        byte[] header = new byte[24];
        int read = 0;
        for (int count; read < header.Length && (count = stream.Read(header, read, header.Length - read)) > 0;) read += count;
        stream.Position = 0;
        if (read == header.Length && header.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })
            && header.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return ((int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(16))),
                (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(20))));
        using Image image = Image.FromStream(stream, false, false);
        return (image.Width, image.Height);
    }

    /// <summary>Null when a picture of this size may be decoded for a preview; otherwise why not.</summary>
    public static string? ImageDimensionsProblem(int width, int height)
    {
        if (width <= 0 || height <= 0) return "The picture declares no size.";
        if (width > SideLimit || height > SideLimit || (long)width * height > PixelLimit)
            return $"The picture is {width:N0} × {height:N0} pixels, past the preview limit of {SideLimit:N0} pixels a side and {PixelLimit / 1_000_000:N0} megapixels.";
        return null;
    }

    /// <summary>
    /// Text is recognised by a byte-order mark (UTF-8, UTF-16 little or big endian) or, without
    /// one, by holding no NUL byte, and is then read as UTF-8. Anything else gives null.
    /// </summary>
    public static string? AsText(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return Encoding.UTF8.GetString(bytes[3..].ToArray());
        if (bytes.StartsWith(new byte[] { 0xFF, 0xFE })) return Encoding.Unicode.GetString(bytes[2..].ToArray());
        if (bytes.StartsWith(new byte[] { 0xFE, 0xFF })) return Encoding.BigEndianUnicode.GetString(bytes[2..].ToArray());
        return bytes.IndexOf((byte)0) >= 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Rows of 16 bytes: the offset, two spaces, each byte as two hex digits and a space, then a
    /// space and the printable ASCII characters, with a dot for every other byte.
    /// </summary>
    public static string Hex(ReadOnlySpan<byte> bytes)
    {
        StringBuilder text = new();
        for (int row = 0; row < bytes.Length; row += 16)
        {
            if (row > 0) text.Append('\n');
            text.Append(row.ToString("X4")).Append("  ");
            for (int column = 0; column < 16; column++)
                text.Append(row + column < bytes.Length ? bytes[row + column].ToString("X2") + " " : "   ");
            text.Append(' ');
            for (int index = row; index < Math.Min(row + 16, bytes.Length); index++)
                text.Append(bytes[index] is >= 0x20 and < 0x7F ? (char)bytes[index] : '.');
        }
        return text.ToString();
    }

    /// <summary>
    /// Groups files of one name and length by their bytes, largest group first. The check reads
    /// every file in full, so it runs only when all of them fit in what is left of the byte budget;
    /// the budget falls by the bytes actually read. A file that cannot be read is named in Problem.
    /// </summary>
    public static ContentGroup Compare(string name, long bytes, string[] paths, ref long budget, CancellationToken cancellation)
    {
        long needed = bytes * paths.Length;
        if (needed > budget)
            return new ContentGroup(name, bytes, paths, [],
                $"Comparing these {paths.Length} files would read {needed:N0} bytes, more than the {Math.Max(0, budget):N0} left for this check.");
        Dictionary<string, List<string>> byContent = new(StringComparer.Ordinal);
        List<string> unreadable = [];
        using SHA256 sha = SHA256.Create();
        foreach (string path in paths)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                string digest = Convert.ToBase64String(sha.ComputeHash(stream));
                budget -= stream.Position;
                if (!byContent.TryGetValue(digest, out List<string>? same)) byContent[digest] = same = [];
                same.Add(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                unreadable.Add(path);
            }
        }
        string[][] identical = byContent.Values.OrderByDescending(group => group.Count).Select(group => group.ToArray()).ToArray();
        return new ContentGroup(name, bytes, paths, identical,
            unreadable.Count == 0 ? null : $"{unreadable.Count} of {paths.Length} could not be read: {string.Join(", ", unreadable)}");
    }

    static FilePreview Problem(string path, string note) => new(path, PreviewKind.Problem, "", 0, 0, [], note);
}
