namespace BrariVo;

/// <summary>
/// One view's hold on a disk root the application shares: the root's source and monitoring are
/// the application's, while the exploration wishes, the view mode and scan mode, and the scene and
/// instrument builders belong to this view. Disposing releases the view's hold on the root.
/// </summary>
internal sealed class RootSession : IDisposable
{
    private readonly ApplicationSession application;
    private int disposed;

    internal RootSession(ApplicationSession application, ApplicationRoot shared, SessionController view)
    {
        this.application = application;
        Shared = shared;
        ViewSession = view;
    }

    internal ApplicationRoot Shared { get; }
    internal SessionController ViewSession { get; }
    internal string Root => Shared.Root;
    internal DiskSource Source => Shared.Source;

    /// <summary>Monitoring is a property of the physical root, so every view holding it sees the same value.</summary>
    internal bool Monitoring
    {
        get => Shared.Monitoring;
        set => Shared.Monitoring = value;
    }

    internal bool HeldByPauseAll => Shared.HeldByPauseAll;

    /// <summary>The folders this view asked to explore under the root, the root itself first.</summary>
    internal HashSet<string> ExplorationFolders { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal FilesystemViewMode View { get; set; }
    internal MapScanMode ScanMode { get; set; }
    internal SceneBuilder Layout { get; } = new();
    internal InstrumentProjector Instruments { get; } = new();

    public void Dispose()
    {
        // A root dropped by both SyncRoots and the view's own Dispose is released only once.
        if (Interlocked.Exchange(ref disposed, 1) == 0) application.ReleaseRoot(this);
    }
}
