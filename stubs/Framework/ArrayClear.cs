// Stand-in for Array.Clear(Array), the one-argument form .NET 6 added and net48 lacks: it clears
// every element, as Array.Clear(array, 0, array.Length) does.
static class ArrayClearShims
{
    extension(Array)
    {
        public static void Clear(Array array)
        {
            if (array is null) throw new ArgumentNullException(nameof(array));
            Array.Clear(array, 0, array.Length);
        }
    }
}
