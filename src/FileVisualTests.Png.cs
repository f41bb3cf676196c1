using System.Buffers.Binary;
using System.IO.Compression;

namespace BrariVo;

public static partial class FileVisualTests
{
    /// <summary>
    /// A valid PNG that declares 40000 × 40000 RGB pixels while holding only a few hundred bytes:
    /// one zlib stream of zero rows, well short of the declared image. Only a header limit can
    /// refuse it without decoding.
    /// </summary>
    static void WriteOversizedPng(string file)
    {
        using var stream = File.Create(file);
        stream.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, 40000);
        BinaryPrimitives.WriteUInt32BigEndian(header[4..], 40000);
        // Bit depth 8, colour type 2 (RGB), deflate, adaptive filtering, no interlace.
        header[8] = 8;
        header[9] = 2;
        WriteChunk(stream, "IHDR"u8, header);
        // A zlib stream: header, deflated zero bytes (filter 0 rows), then the Adler-32 of the
        // uncompressed data, which for all zeros is 1 + 0 in the low half and the length in the high.
        var rows = new byte[64 * 1024];
        using var data = new MemoryStream();
        data.Write([0x78, 0x9C]);
        using (var deflate = new DeflateStream(data, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(rows, 0, rows.Length);
        Span<byte> adler = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(adler, (uint)(rows.Length % 65521) << 16 | 1);
        data.Write(adler);
        WriteChunk(stream, "IDAT"u8, data.ToArray());
        WriteChunk(stream, "IEND"u8, ReadOnlySpan<byte>.Empty);
    }
}
