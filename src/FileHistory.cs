namespace BrariVo;

/// <summary>
/// Undo and Redo for file and folder work. It does not capture the whole
/// desk; it remembers the exact paths this run touched and can do the
/// opposite action for them.
/// </summary>
/// <remarks>
/// History is memory only.
/// </remarks>
public sealed class FileHistory
{
    /// <summary>Steps count, undo and redo together.</summary>
    public const int Limit = 100;

    /// <summary>
    /// Metadata budget across undo and redo, 32 MiB.
    /// </summary>
    public const long MetadataLimit = 32 * 1024 * 1024;

    private readonly object gate = new();
    private readonly List<Step> undo = [];
    private readonly List<Step> redo = [];

    /// <summary>
    /// One undoable change. Every variant stores the paths it touched, so
    /// <see cref="Inverse" /> can compute the action that puts them back.
    /// </summary>
    public abstract record Change
    {
        /// <summary>Identity guards, so undo never acts on a file that was replaced after the step.</summary>
        public FileIdentity[] Guards { get; init; } = [];
        /// <summary>Recycle Bin entries the change involves.</summary>
        public RecycleEntry[] RecycledItems { get; init; } = [];
    }

    /// <summary>A rename, both paths, so undo renames back.</summary>
    public sealed record Renamed((string From, string To)[] Pairs) : Change;

    /// <summary>A move, both paths. Undo moves the items back.</summary>
    public sealed record Moved((string To, string From)[] Pairs) : Change;

    /// <summary>A paste. Undo recycles the copies that appeared.</summary>
    public sealed record Appeared(string[] Paths) : Change;

    /// <summary>A recycle. Undo restores the items from the Recycle Bin.</summary>
    public sealed record Recycled(string[] Paths, DateTime AtUtc) : Change;

    /// <summary>A restore from the Recycle Bin. Undo recycles the restored items again.</summary>
    public sealed record Restored(string[] Paths, DateTime SinceUtc) : Change;

    /// <summary>Created a folder. Undo removes it, and a redo re-creates it.</summary>
    public sealed record MadeFolder(string Path) : Change;

    /// <summary>Removed a folder. Undo re-creates it, and a redo removes it again.</summary>
    public sealed record RemovedFolder(string Path) : Change;

    /// <summary>
    /// A labelled group of changes that are undone and redone together.
    /// </summary>
    public sealed record Step(string Label, Change[] Changes);

    /// <summary>The change the app would undo next, for its status line.</summary>
    public Step? NextUndo
    {
        get
        {
            // The lock makes the count check and the index read one atomic action against Take and
            // Trim running on another thread.
            lock (gate)
                return undo.Count > 0 ? undo[^1] : null;
        }
    }

    /// <summary>The change the app would redo next.</summary>
    public Step? NextRedo
    {
        get
        {
            lock (gate)
                return redo.Count > 0 ? redo[^1] : null;
        }
    }

    /// <summary>Undo steps held.</summary>
    public int UndoCount
    {
        get
        {
            lock (gate)
                return undo.Count;
        }
    }

    /// <summary>Approximate bytes the history holds.</summary>
    public long MetadataBytes
    {
        get
        {
            // This walks every step on each read, so its cost grows with the history size.
            lock (gate)
                return undo.Concat(redo).Sum(Size);
        }
    }

    /// <summary>Make room for a new metadata budget without calling anything undone.</summary>
    /// <param name="budget">The new byte limit one or both sides may fill.</param>
    /// <returns>True when steps were removed.</returns>
    internal bool TrimToBudget(long budget)
    {
        lock (gate)
        {
            var trimmed = false;
            // The sum is recomputed on each pass because every removal changes it. With both lists
            // empty the sum is zero, so a budget below zero is the only way to reach the break.
            while (undo.Concat(redo).Sum(Size) > budget)
            {
                if (undo.Count > 0)
                    undo.RemoveAt(0);
                else if (redo.Count > 0)
                    redo.RemoveAt(0);
                else
                    break;
                trimmed = true;
            }

            return trimmed;
        }
    }

    /// <summary>
    /// Rough byte estimate: 128 per step and per change, plus two bytes per character for labels,
    /// touched paths and recycle entry strings, plus each guard's own figure. A step labelled
    /// "Rename" (6 chars) with one change renaming "a.txt" to "b.txt" comes to 128 + 12 + 128 + 20
    /// = 288.
    /// </summary>
    internal static long Size(Step step) => 128 + step.Label.Length * 2L + step.Changes.Sum(c =>
        128
        + Touched(c).Sum(p => p.Length * 2L)
        + c.Guards.Sum(g => g.MetadataBytes)
        + c.RecycledItems.Sum(i => 128 + (i.Id.Value.Length + i.OriginalPath.Length + i.Name.Length) * 2L));

    /// <summary>A fresh user action invalidates Redo, as every editor does.</summary>
    internal void ForgetRedo()
    {
        lock (gate)
            redo.Clear();
    }

    // The count cap and byte budget both trim whole spare steps, oldest first.
    public void Record(Step step)
    {
        // An empty step is ignored and leaves Redo intact, so a no-op action does not cost the
        // user their redo history.
        if (step.Changes.Length == 0)
            return;

        lock (gate)
        {
            // A fresh action clears Redo.
            redo.Clear();
            // A step larger than the whole budget is dropped instead of added, because adding it
            // would make Trim empty both lists. Redo has already been cleared at this point all
            // the same.
            if (Size(step) > MetadataLimit)
                return;
            undo.Add(step);
            // Trim runs inside the caller's lock and takes none of its own, so it must only be
            // called while gate is held.
            Trim();
        }
    }

    private void Trim()
    {
        // Steps are removed from the front, so the oldest go first. Undo is emptied before any
        // redo step is touched, and a step is never split.
        while (undo.Count + redo.Count > Limit || undo.Concat(redo).Sum(Size) > MetadataLimit)
        {
            if (undo.Count > 0)
                undo.RemoveAt(0);
            else if (redo.Count > 0)
                redo.RemoveAt(0);
            else
                break;
        }
    }

    /// <summary>Take the last step for undo or redo, or null.</summary>
    public Step? Take(bool redo, Step? expected = null)
    {
        lock (gate)
        {
            // Redo and undo are both last-in first-out, so the top of each list is the most recent
            // step.
            var stack = redo ? this.redo : undo;
            // Identity keeps two equal captures in the right order; nothing was done when the next Undo/Redo changes.
            if (expected is not null && (stack.Count == 0 || !ReferenceEquals(stack[^1], expected)))
                throw new InvalidOperationException(
                    "The file steps changed while the job waited; nothing was done. " +
                    "Check the next Undo or Redo step and try again.");
            if (stack.Count == 0)
                return null;

            var step = stack[^1];
            // The step is removed here, before the caller performs it. If the work then fails, the
            // step stays gone unless the caller files it again with Done.
            stack.RemoveAt(stack.Count - 1);
            return step;
        }
    }

    /// <summary>After undo or redo, file the reverse step where the other direction finds it.</summary>
    public void Done(Step reverse, bool back)
    {
        if (reverse.Changes.Length == 0)
            return;

        lock (gate)
        {
            // An oversized reverse step is not filed, which leaves that direction without a way
            // back for this change.
            if (Size(reverse) > MetadataLimit)
                return;
            (back ? undo : redo).Add(reverse);
            Trim();
        }
    }

    /// <summary>The paths one change touched.</summary>
    public static IEnumerable<string> Touched(Change change) => change switch
    {
        Renamed (var pairs) => pairs.SelectMany(p => new[] { p.From, p.To }),
        Moved (var pairs) => pairs.SelectMany(p => new[] { p.To, p.From }),
        Appeared (var paths) => paths,
        Recycled (var paths, _) => paths,
        Restored (var paths, _) => paths,
        MadeFolder (var path) => [path],
        RemovedFolder (var path) => [path],
        _ => [],
    };

    /// <summary>
    /// The change that puts the paths back. Guards and recycle memory stay with the original so undo can find the moved item.
    /// </summary>
    public static Change Inverse(Change change) => change switch
    {
        Renamed (var pairs) => (Change)new Renamed(pairs.Select(p => (p.To, p.From)).ToArray()),
        Moved (var pairs) => new Moved(pairs.Select(p => (p.From, p.To)).ToArray()),
        Appeared (var paths) => new Recycled(paths, DateTime.MinValue),
        Recycled (var paths, var atUtc) => new Restored(paths, atUtc),
        Restored (var paths, _) => new Recycled(paths, DateTime.MinValue),
        MadeFolder (var path) => new RemovedFolder(path),
        RemovedFolder (var path) => new MadeFolder(path),
        _ => throw new ArgumentException("Unknown change."),
    } with { Guards = change.Guards, RecycledItems = change.RecycledItems };
}
