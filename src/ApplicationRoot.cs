namespace BrariVo;

/// <summary>One disk root the app holds open, with the sessions that use it and its history state.</summary>
internal sealed class ApplicationRoot
{
    internal readonly DiskLease Lease;
    internal readonly SemaphoreSlim OpenGate;
    internal readonly Dictionary<RootSession, DiskScanScope> Consumers;
    internal DiskScanScope? OpenedScope;
    internal volatile bool Monitoring;
    internal volatile bool HeldByPauseAll;
    /// <summary>
    /// Incremented per cancellation so work started under an earlier revision can tell it is stale.
    /// </summary>
    internal int CancellationRevision;
    internal string HistoryOrigin;
    /// <summary>
    /// -1 means no history revision has been recorded yet.
    /// </summary>
    internal long HistoryRevision;

    public ApplicationRoot(DiskLease lease)
    {
        Lease = lease;
        // One slot lets only a single open of this root run at a time.
        OpenGate = new SemaphoreSlim(1, 1);
        Consumers = new Dictionary<RootSession, DiskScanScope>();
        Monitoring = true;
        HistoryOrigin = "";
        HistoryRevision = -1;
    }

    internal DiskSource Source => Lease.Source;

    internal string Root => Lease.Root;
}
