namespace BrariVo;

public sealed record ProgramUse (
    string AppKey, string Name, string ExecutablePath, string ProcessKey,
    double Value, int Instances, double Read = 0, double Write = 0, bool Connections = false);

public sealed record UsageBucket (
    DateTime StartUtc,
    ProgramUse [] Cpu, ProgramUse [] Memory, ProgramUse [] Disk,
    ProgramUse [] Network, IReadOnlyDictionary<string, ProgramUse []> Gpu) {

    /// <summary>
    /// Any kind other than the four named columns reads the GPU map by adapter; an unknown adapter
    /// yields an empty array, not null.
    /// </summary>
    public ProgramUse [] Of (UsageKind kind, string adapter = "") =>
        kind switch {
            UsageKind.Cpu => Cpu,
            UsageKind.Memory => Memory,
            UsageKind.Disk => Disk,
            UsageKind.Network => Network,
            _ => Gpu.TryGetValue (adapter, out var uses) ? uses : [
            ],
            };
}

/// <summary>
/// The attribution timeline: consecutive buckets of <see cref="BucketSeconds"/> each, the last
/// one ending at <see cref="EndUtc"/>. <see cref="NetworkRates"/> says whether the buckets'
/// network column holds transfer rates.
/// </summary>
public sealed record ProgramUsage (
    DateTime EndUtc, double BucketSeconds, UsageBucket [] Buckets, bool NetworkRates) {

    /// <summary>The bucket spanning the given time, if retained.</summary>
    public UsageBucket? At (DateTime utc) {
        if (this.Buckets.Length == 0)
            return null;
        var start = this.EndUtc - TimeSpan.FromSeconds (this.Buckets.Length * this.BucketSeconds);
        // Buckets are laid end to end from start, so the index is elapsed seconds over bucket
        // width, floored; e.g. 3 buckets of 5 s ending 12:00:15 start at 12:00:00, and 12:00:07
        // gives index 1.
        var idx = (int)Math.Floor ((utc - start).TotalSeconds / this.BucketSeconds);
        // Times before the first bucket or at or after EndUtc fall outside the range and give
        // null.
        return idx >= 0 && idx < this.Buckets.Length ? this.Buckets [idx] : null;
    }

    /// <summary>
    /// No buckets, so At always returns null here.
    /// </summary>
    public static ProgramUsage Empty { get; } = new (DateTime.MinValue, 5, [
    ], false);
}
