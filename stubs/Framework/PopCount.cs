// Stand-in for BitOperations.PopCount(ulong) (.NET Core 3.0+): the number of set bits.
using System.Numerics;

static class PopCountShim
{
    extension(BitOperations)
    {
        public static int PopCount(ulong value)
        {
            int count = 0;
            for (; value != 0; value &= value - 1) count++;
            return count;
        }
    }
}
