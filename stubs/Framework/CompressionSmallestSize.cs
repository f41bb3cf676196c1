// Stand-in for CompressionLevel.SmallestSize (.NET 6+): net48's strongest level is Optimal.
using System.IO.Compression;

static class CompressionLevelShim
{
    extension(CompressionLevel)
    {
        public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
    }
}
