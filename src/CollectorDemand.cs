namespace BrariVo;

/// <summary>Which collectors do any work this frame.</summary>
public sealed record CollectorDemand(bool Processes, bool Network, bool Machine)
{
    /// <summary>
    /// CpuHistory sits outside the positional parameters, so it stays false unless set with an
    /// initializer, even on All.
    /// </summary>
    public bool CpuHistory { get; init; }

    public static readonly CollectorDemand All = new(true, true, true);
}
