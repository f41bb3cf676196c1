/*
 * Turns per-core affinity masks into a checked topology. FromCores sorts the cores, expands each
 * set mask bit into a logical-processor record that points back at its core's position in the
 * sorted array, and returns null instead of throwing when the masks don't fit together.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;

namespace BrariVo;

/// <summary>
/// Processor--core topology: per-core records in group-then-bit order and per-LP records
/// ordered by key.
/// </summary>
internal sealed class CpuTopology
{
    public ImmutableArray<CpuCoreMask> Cores { get; }
    public ImmutableArray<CpuLogicalProcessor> Logical { get; }

    private CpuTopology(ImmutableArray<CpuCoreMask> cores, ImmutableArray<CpuLogicalProcessor> logical)
    {
        Cores = cores;
        Logical = logical;
    }

    internal static CpuTopology? FromCores(IEnumerable<CpuCoreMask> records, int activeProcessors)
    {
        var ordered = records.OrderBy(c => c.Group).ThenBy(c => BitOperations.TrailingZeroCount(c.Mask)).ToImmutableArray();
        var logical = new Dictionary<long, CpuLogicalProcessor>();

        for (var index = 0; index < ordered.Length; index++)
        {
            var (_, mask, hasSmt) = ordered[index];
            var count = BitOperations.PopCount(mask);
            // A mask with bits 2 and 3 set counts 2, so its HasSmt must be true; an empty mask or
            // a mismatched flag rejects the whole input.
            if (count == 0 || hasSmt != count > 1)
                return null;

            // Each pass takes the lowest set bit as the LP index, then clears it with bits & (bits
            // - 1).
            for (var bits = mask; bits != ulong.MinValue; bits &= bits - 1)
            {
                var processor = new CpuLogicalProcessor(ordered[index].Group, BitOperations.TrailingZeroCount(bits), index);
                // Two cores claiming the same group and bit give the same key, which rejects the
                // input.
                if (!logical.TryAdd(processor.Key, processor))
                    return null;
            }
        }

        // The number of distinct LPs must equal activeProcessors exactly.
        return logical.Count <= 0 || logical.Count != activeProcessors
            ? null
            : new(ordered, logical.Values.OrderBy(processor => processor.Key).ToImmutableArray());
    }
}
