// Stand-in for System.Collections.Generic.ReferenceEqualityComparer (.NET 5+), which net48 lacks:
// equality by object identity, hashing by RuntimeHelpers.GetHashCode.
using System.Collections;
using System.Runtime.CompilerServices;

namespace System.Collections.Generic;

public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>, IEqualityComparer
{
    ReferenceEqualityComparer() { }

    public static ReferenceEqualityComparer Instance { get; } = new();

    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);

    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
}
