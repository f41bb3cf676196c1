// Stand-in for IReadOnlySet<T> (.NET 5+). net48's HashSet<T> doesn't implement it, so the code's
// HashSet<T> is this subclass that does; ToHashSet gives one too, and so does a collection
// expression written for an IReadOnlySet<T>.
using System.Runtime.CompilerServices;

namespace System.Collections.Generic
{
    [CollectionBuilder(typeof(BrariVo.HashSetShims), nameof(BrariVo.HashSetShims.Create))]
    public interface IReadOnlySet<T> : IReadOnlyCollection<T>
    {
        bool Contains(T item);
        bool IsSubsetOf(IEnumerable<T> other);
        bool IsSupersetOf(IEnumerable<T> other);
        bool Overlaps(IEnumerable<T> other);
        bool SetEquals(IEnumerable<T> other);
    }
}

namespace BrariVo
{
    public class HashSet<T> : System.Collections.Generic.HashSet<T>, IReadOnlySet<T>
    {
        public HashSet() { }
        public HashSet(IEqualityComparer<T>? comparer) : base(comparer) { }
        public HashSet(IEnumerable<T> collection) : base(collection) { }
        public HashSet(IEnumerable<T> collection, IEqualityComparer<T>? comparer) : base(collection, comparer) { }
        public HashSet(int capacity) : base(capacity) { }
        public HashSet(int capacity, IEqualityComparer<T>? comparer) : base(capacity, comparer) { }
    }

    public static class HashSetShims
    {
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> source, IEqualityComparer<T>? comparer = null) => new(source, comparer);

        public static IReadOnlySet<T> Create<T>(ReadOnlySpan<T> items) => new HashSet<T>(items.ToArray());
    }
}
