// Stand-in for System.Collections.Generic.PriorityQueue (.NET 6+), as far as the code uses it: a binary
// min-heap of elements by priority.
namespace System.Collections.Generic;

public class PriorityQueue<TElement, TPriority>
{
    /// <summary>
    /// A binary heap, where .NET keeps a four-ary one, so equal priorities and UnorderedItems can
    /// come out in another order than .NET's.
    /// </summary>
    private readonly List<(TElement Element, TPriority Priority)> nodes = [];
    private readonly IComparer<TPriority> comparer;

    public PriorityQueue() : this((IComparer<TPriority>?)null) { }
    public PriorityQueue(IComparer<TPriority>? comparer) => this.comparer = comparer ?? Comparer<TPriority>.Default;
    public PriorityQueue(int initialCapacity, IComparer<TPriority>? comparer = null) : this(comparer) => nodes.Capacity = initialCapacity;

    public int Count => nodes.Count;
    public IReadOnlyCollection<(TElement Element, TPriority Priority)> UnorderedItems => nodes;

    public void Enqueue(TElement element, TPriority priority)
    {
        nodes.Add((element, priority));
        Up(nodes.Count - 1);
    }

    public TElement Peek() => nodes.Count > 0 ? nodes[0].Element : throw new InvalidOperationException("The queue is empty.");

    public bool TryPeek(out TElement element, out TPriority priority)
    {
        (element, priority) = nodes.Count > 0 ? nodes[0] : default;
        return nodes.Count > 0;
    }

    public TElement Dequeue() => TryDequeue(out var element, out _) ? element : throw new InvalidOperationException("The queue is empty.");

    public bool TryDequeue(out TElement element, out TPriority priority)
    {
        if (nodes.Count == 0) { element = default!; priority = default!; return false; }
        (element, priority) = nodes[0];
        nodes[0] = nodes[^1];
        nodes.RemoveAt(nodes.Count - 1);
        if (nodes.Count > 0) Down(0);
        return true;
    }

    public TElement DequeueEnqueue(TElement element, TPriority priority)
    {
        if (nodes.Count == 0) throw new InvalidOperationException("The queue is empty.");
        var top = nodes[0].Element;
        nodes[0] = (element, priority);
        Down(0);
        return top;
    }

    public void Clear() => nodes.Clear();

    private void Up(int index)
    {
        while (index > 0)
        {
            int parent = (index - 1) / 2;
            if (comparer.Compare(nodes[index].Priority, nodes[parent].Priority) >= 0) return;
            (nodes[index], nodes[parent]) = (nodes[parent], nodes[index]);
            index = parent;
        }
    }

    private void Down(int index)
    {
        while (true)
        {
            int smallest = index, left = 2 * index + 1, right = left + 1;
            if (left < nodes.Count && comparer.Compare(nodes[left].Priority, nodes[smallest].Priority) < 0) smallest = left;
            if (right < nodes.Count && comparer.Compare(nodes[right].Priority, nodes[smallest].Priority) < 0) smallest = right;
            if (smallest == index) return;
            (nodes[index], nodes[smallest]) = (nodes[smallest], nodes[index]);
            index = smallest;
        }
    }
}
