/*
 * Sizes a modal from a viewport and interface scale, replacing non-finite or non-positive inputs
 * with 1 and keeping each result dimension at least 1.
 */
using System.Numerics;

namespace BrariVo;

internal static class PopupGeometry
{
    /// <summary>Size a top-level modal for the current user interface scale and
    /// viewport.</summary>
    internal static Vector2 BoundedSize(
        Vector2 viewport, float scale, float preferredWidth = 480f)
    {
        float width = Math.Max(1, float.IsFinite(viewport.X) ? viewport.X : 1);
        float height = Math.Max(1, float.IsFinite(viewport.Y) ? viewport.Y : 1);
        float usedScale = float.IsFinite(scale) && scale > 0 ? scale : 1;
        // The border is 16 scaled pixels or 5% of the side, whichever is smaller. For example,
        // scale 2 on a 1000-wide viewport gives a border of 32 and a width of min(960, 936).
        float borderX = Math.Min(16 * usedScale, width * .05f);
        float borderY = Math.Min(16 * usedScale, height * .05f);
        return new Vector2(Math.Max(1, Math.Min(
            preferredWidth * usedScale, width - borderX * 2)),
            Math.Max(1, height - borderY * 2));
    }
}
