/*
 * Read asks the Windows shell for a thumbnail of a path at side by side pixels, receives a GDI
 * bitmap handle, and Pixels copies that bitmap's bits into top-down RGBA bytes with straight
 * alpha. Read owns both the shell item and the bitmap and frees them in its finally, whatever the
 * outcome. A failed call, a bitmap that is not 32-bit, or one of the caught exceptions gives null.
 * The COM interface and structs mirror Windows layouts, so their field order must not change.
 */
using System.Runtime.InteropServices;

namespace BrariVo;

/// <summary>
/// A file's thumbnail as Windows draws it for Explorer (videos, documents, anything a thumbnail
/// handler knows), fitted into a square of the given side. Only real thumbnails are asked for;
/// a file without one gives null and keeps its icon.
/// </summary>
internal static class ShellThumbnail
{
    /// <summary>
    /// Asks for a real thumbnail only, so a file without a thumbnail handler fails here instead of
    /// returning its icon.
    /// </summary>
    private const uint SIIGBF_THUMBNAILONLY = 0x8;

    public static VisualPixels? Read(string path, int side)
    {
        ShellCom.IShellItem? item = null;
        nint bitmap = 0;
        try
        {
            item = ShellCom.FromPath(path);
            if (item is not IShellItemImageFactory factory) return null;
            // A negative HRESULT is failure; a zero handle is also treated as no thumbnail.
            if (factory.GetImage(new SIZE { cx = side, cy = side }, SIIGBF_THUMBNAILONLY, out bitmap) < 0 || bitmap == 0) return null;
            return Pixels(bitmap);
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or ArgumentException or DllNotFoundException) { return null; }
        finally
        {
            // The caller owns the returned HBITMAP, so it is deleted here once Pixels has copied
            // its bytes.
            if (bitmap != 0) DeleteObject(bitmap);
            ShellCom.Release(item);
        }
    }

    // The thumbnail is a 32-bit DIB section with premultiplied alpha; bitmaps that carry no alpha
    // at all are opaque.
    private static VisualPixels? Pixels(nint bitmap)
    {
        if (GetObject(bitmap, Marshal.SizeOf<DIBSECTION>(), out DIBSECTION dib) == 0 || dib.dsBm.bmBitsPixel != 32 || dib.dsBm.bmBits == 0)
            return null;
        int width = dib.dsBm.bmWidth, height = dib.dsBm.bmHeight, stride = dib.dsBm.bmWidthBytes;
        // A negative height marks top-down rows; otherwise rows run bottom-up and row y is read
        // from height-1-y.
        bool topDown = dib.dsBmih.biHeight < 0;
        byte[] bgra = new byte[stride * height];
        Marshal.Copy(dib.dsBm.bmBits, bgra, 0, bgra.Length);
        bool alpha = false;
        // If every alpha byte is zero, the bitmap is taken as having no alpha and every pixel gets
        // 255.
        for (int i = 3; i < bgra.Length && !alpha; i += 4) alpha = bgra[i] != 0;
        byte[] rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            int from = (topDown ? y : height - 1 - y) * stride;
            for (int x = 0; x < width; x++)
            {
                // The source offset uses the stride, which may include row padding; the
                // destination rows are packed, at width*4 bytes each.
                int s = from + x * 4, d = (y * width + x) * 4;
                byte a = alpha ? bgra[s + 3] : (byte)255;
                // The source is BGRA, so bytes 2 and 0 swap places to give RGBA.
                rgba[d] = Straight(bgra[s + 2], a, alpha);
                rgba[d + 1] = Straight(bgra[s + 1], a, alpha);
                rgba[d + 2] = Straight(bgra[s], a, alpha);
                rgba[d + 3] = a;
            }
        }
        return new VisualPixels(width, height, rgba);
    }

    /// <summary>
    /// Undoes premultiplication: value 64 at alpha 128 becomes 64*255/128 = 127; value 200 at alpha
    /// 100 gives 510, clamped to 255.
    /// </summary>
    private static byte Straight(byte value, byte a, bool premultiplied) =>
        !premultiplied || a == 255 ? value : a == 0 ? (byte)0 : (byte)Math.Min(255, value * 255 / a);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, uint flags, out nint bitmap);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public nint bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DIBSECTION
    {
        public BITMAP dsBm;
        public BITMAPINFOHEADER dsBmih;
        public uint dsBitfield0, dsBitfield1, dsBitfield2;
        public nint dshSection;
        public uint dsOffset;
    }

    [DllImport("gdi32.dll")]
    private static extern int GetObject(nint handle, int size, out DIBSECTION value);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);
}
