// Stand-in for System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray (.NET Core 3+), which the
// compiler calls for an array sliced by a range (array[a..b]). This type takes the place of net48's
// RuntimeHelpers in this assembly, so the members the code also calls hand on to net48's.
using System.Reflection;

namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers
{
    private static readonly Type framework = typeof(object).Assembly.GetType("System.Runtime.CompilerServices.RuntimeHelpers")!;

    private static readonly Func<object, int> identityHash = (Func<object, int>)framework
        .GetMethod("GetHashCode", BindingFlags.Public | BindingFlags.Static, null, [typeof(object)], null)!
        .CreateDelegate(typeof(Func<object, int>));

    private static readonly Action<Array, RuntimeFieldHandle> initializeArray = (Action<Array, RuntimeFieldHandle>)framework
        .GetMethod("InitializeArray", BindingFlags.Public | BindingFlags.Static)!
        .CreateDelegate(typeof(Action<Array, RuntimeFieldHandle>));

    public static int OffsetToStringData { get; } = (int)framework.GetProperty("OffsetToStringData")!.GetValue(null)!;

    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }

    public static new int GetHashCode(object o) => identityHash(o);

    public static void InitializeArray(Array array, RuntimeFieldHandle fldHandle) => initializeArray(array, fldHandle);
}
