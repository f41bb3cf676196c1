namespace BrariVo;

public sealed partial class CompactUi
{
    private sealed partial class Lambdas
    {
        // The one instance the cached delegates are bound to, and the delegates, made on first use.
        internal static readonly Lambdas Instance = new();
        internal static Func<ProcessEntity, bool>? hasCpuFilter, appHasCpuFilter;
        internal static Func<ProcessEntity, double>? cpuSelector, appCpuSelector;
    }
}
