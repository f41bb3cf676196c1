namespace BrariVo;

/// <summary>
/// Admits at most one frame per interval of a frame-rate limit, on a monotonic clock in seconds.
/// A limit of 0 or less is unlimited. Each admitted frame starts a fresh interval, so no two frames
/// are closer than one interval and lateness never causes catch-up bursts. Changing the limit
/// admits at once and starts the new interval.
/// </summary>
public sealed class FramePacer
{
    private int limit;
    private double next;

    public bool TryBegin(int frameLimit, double now)
    {
        if (frameLimit <= 0 || frameLimit != limit)
        {
            limit = frameLimit;
            if (frameLimit > 0) next = now + 1.0 / frameLimit;
            return true;
        }
        if (now < next) return false;
        next = now + 1.0 / frameLimit;
        return true;
    }

    /// <summary>Seconds until the next frame may begin; 0 when it may begin now or there is no limit.</summary>
    public double DelaySeconds(int frameLimit, double now) =>
        frameLimit <= 0 || frameLimit != limit ? 0 : Math.Max(0, next - now);
}
