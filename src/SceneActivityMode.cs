namespace BrariVo;

/// <summary>
/// Values for a scene line's Activity.X. Flow is the nominal rate (8 KiB/s, the same figure
/// launch lines use) that makes a line without a measured rate still show travelling dashes.
/// </summary>
internal static class SceneActivityMode
{
    public const float Flow = 8192;
}
