/*
 * Holds renderer diagnostics as public mutable fields: frame and GPU timings, upload byte counts
 * and counters.
 */
namespace BrariVo;

/// <summary>
/// Renderer timing and adapter diagnostics.
/// </summary>
public sealed class RenderStats
{
    public string Adapter = "Initializing";
    public double FrameMilliseconds;
    public double FrameIntervalMilliseconds;
    public double GpuMilliseconds;
    public long UploadBytes;
    public long TotalUploadBytes;
    public long GpuSampleCount;
    public int VisibleInstances;
    public long Frames;
}
