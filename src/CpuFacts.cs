using System.Collections.Immutable;

namespace BrariVo;

/// <summary>
/// CPU identity, core and cache topology, and feature bits: the immutable static environment
/// later stages consume read-only.
/// </summary>
/// <param name="Name">Processor name.</param>
/// <param name="Sockets">Physical sockets.</param>
/// <param name="Cores">Physical cores.</param>
/// <param name="Logical">Logical processors.</param>
/// <param name="EfficientCores">Hybrid-efficient count, 0 when absent.</param>
/// <param name="L1">L1 cache bytes.</param>
/// <param name="L2">L2 cache bytes.</param>
/// <param name="L3">L3 cache bytes.</param>
/// <param name="BaseMhz">Vendor nominal MHz.</param>
/// <param name="Virtualization">VMX/SVM bit, null when undetermined.</param>
internal sealed record CpuFacts(
    string Name,
    int Sockets,
    int Cores,
    int Logical,
    int EfficientCores,
    long L1,
    long L2,
    long L3,
    double BaseMhz,
    bool? Virtualization
)
{
    public string Name { get; init; } = Name;
    public int Sockets { get; init; } = Sockets;
    public int Cores { get; init; } = Cores;
    public int Logical { get; init; } = Logical;
    public int EfficientCores { get; init; } = EfficientCores;
    public long L1 { get; init; } = L1;
    public long L2 { get; init; } = L2;
    public long L3 { get; init; } = L3;
    public double BaseMhz { get; init; } = BaseMhz;
    public bool? Virtualization { get; init; } = Virtualization;
}

/// <summary>One physical core's affinity mask plus the SMT flag.</summary>
/// <param name="Group">Processor group of the mask.</param>
/// <param name="Mask">Affinity bits within the group.</param>
/// <param name="HasSmt">More than one LP on the core.</param>
internal readonly record struct CpuCoreMask(int Group, ulong Mask, bool HasSmt)
{
    public int Group { get; init; } = Group;
    public ulong Mask { get; init; } = Mask;
    public bool HasSmt { get; init; } = HasSmt;
}

/// <summary>One logical processor's group-scoped index and owning core.</summary>
/// <param name="Group">Processor group.</param>
/// <param name="Index">LP index within the group.</param>
/// <param name="Core">Owning core slot index into the core-mask array.</param>
internal readonly record struct CpuLogicalProcessor(int Group, int Index, int? Core)
{
    public int Group { get; init; } = Group;
    public int Index { get; init; } = Index;
    /// <summary>
    /// Null means no owning core slot; FromCores always sets it to the core's position in the
    /// ordered core array.
    /// </summary>
    public int? Core { get; init; } = Core;
    /// <summary>
    /// Identifies the logical processor across groups; used to reject duplicate bits and to sort
    /// the logical array.
    /// </summary>
    public long Key => KeyOf(Group, Index);
    /// <summary>
    /// Keys are group times 4096 plus index, so group 1 index 3 gives 4099; indexes stay below
    /// 4096, which keeps keys unique and orders them group-then-index.
    /// </summary>
    public static long KeyOf(int group, int index) => group * 4096L + index;
}
