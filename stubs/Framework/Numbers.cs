// Stand-in for .NET Core number members that net48 lacks and Polyfill doesn't give:
// float/double.IsFinite, float.BitIncrement, Math.Log2, MathF.Tau, BitOperations.TrailingZeroCount
// and RoundUpToPowerOf2. Each does what its .NET namesake does.
using System.Numerics;

static class NumberShims
{
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        public static float BitIncrement(float value)
        {
            if (float.IsNaN(value) || float.IsPositiveInfinity(value)) return value;
            if (value == 0) return float.Epsilon;
            int bits = BitConverter.ToInt32(BitConverter.GetBytes(value), 0);
            bits += bits < 0 ? -1 : 1;
            return BitConverter.ToSingle(BitConverter.GetBytes(bits), 0);
        }
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Math)
    {
        public static double Log2(double value) => Math.Log(value, 2);
    }

    extension(MathF)
    {
        public static float Tau => 6.2831855f;
    }

    extension(BitOperations)
    {
        public static int TrailingZeroCount(ulong value)
        {
            if (value == 0) return 64;
            int count = 0;
            while ((value & 1) == 0) { value >>= 1; count++; }
            return count;
        }

        public static uint RoundUpToPowerOf2(uint value)
        {
            value--;
            value |= value >> 1; value |= value >> 2; value |= value >> 4; value |= value >> 8; value |= value >> 16;
            return value + 1;
        }
    }
}
