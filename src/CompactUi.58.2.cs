namespace BrariVo;

public sealed partial class CompactUi
{
    private sealed partial class Lambdas
    {
        // The one instance the cached delegates are bound to, and the delegates, made on first use.
        internal static readonly Lambdas qoy = new();
        internal static Func<ProcessEntity, bool>? qys, rda;
        internal static Func<ProcessEntity, double>? qyt, rdb;
    }
}
