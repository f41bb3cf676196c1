/*
 * Draws the interface's small icons as vector strokes, so they stay crisp at any scale. DrawIcon
 * takes an icon, a centre and a half-size, and maps unit coordinates onto pixels through a few
 * local helpers: a point mapper, a single line, a polyline and a box. Each case of the switch is a
 * short list of strokes in that unit space, with -1..1 spanning the box and y growing downward. An
 * icon value the switch does not list draws nothing.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

// The surface's icons, drawn as lines in the text colour so they scale with the interface.
public sealed partial class CompactUi
{
    /// <summary>Draws an icon centred on c in a box of half-size r.</summary>
    static void DrawIcon(ImDrawListPtr draw, Icon icon, Vector2 c, float r, uint color, float scale)
    {
        // The stroke is 1.4 px per unit of scale but never thinner than 1 px. s shrinks the box to
        // 60% so strokes sit inside it: with r = 10, s = 6, and the unit point (.5, .5) lands 3 px
        // right of and below c.
        float t = MathF.Max(1f, 1.4f * scale), s = r * .6f;
        Vector2 P(float x, float y) => c + new Vector2(x * s, y * s);
        void L(float x0, float y0, float x1, float y1) => draw.AddLine(P(x0, y0), P(x1, y1), color, t);
        void Poly(params float[] xy)
        {
            // Joins consecutive x,y pairs, so six numbers make two segments. Repeating the first
            // pair at the end closes a shape, as Funnel and Folder do.
            for (int i = 0; i + 3 < xy.Length; i += 2) L(xy[i], xy[i + 1], xy[i + 2], xy[i + 3]);
        }
        // Box takes opposite corners in unit coordinates and draws an unfilled rectangle with
        // square corners.
        void Box(float x0, float y0, float x1, float y1) => draw.AddRect(P(x0, y0), P(x1, y1), color, 0, ImDrawFlags.None, t);
        switch (icon)
        {
            case Icon.Back: Poly(.3f, -.6f, -.3f, 0, .3f, .6f); break;
            case Icon.Forward: Poly(-.3f, -.6f, .3f, 0, -.3f, .6f); break;
            case Icon.Up: Poly(-.6f, .3f, 0, -.3f, .6f, .3f); break;
            case Icon.Down: Poly(-.6f, -.3f, 0, .3f, .6f, -.3f); break;
            case Icon.Close: L(-.6f, -.6f, .6f, .6f); L(-.6f, .6f, .6f, -.6f); break;
            case Icon.Plus: L(-.7f, 0, .7f, 0); L(0, -.7f, 0, .7f); break;
            case Icon.Menu: L(-.7f, -.5f, .7f, -.5f); L(-.7f, 0, .7f, 0); L(-.7f, .5f, .7f, .5f); break;
            case Icon.List: L(-.3f, -.5f, .7f, -.5f); L(-.3f, 0, .7f, 0); L(-.3f, .5f, .7f, .5f);
                // The three bullet dots take the stroke thickness as their radius, so they grow
                // with the lines.
                draw.AddCircleFilled(P(-.6f, -.5f), t, color); draw.AddCircleFilled(P(-.6f, 0), t, color); draw.AddCircleFilled(P(-.6f, .5f), t, color); break;
            case Icon.Details: Box(-.7f, -.7f, .7f, .7f); L(-.4f, -.3f, .4f, -.3f); L(-.4f, 0, .4f, 0); L(-.4f, .3f, .2f, .3f); break;
            case Icon.Tiles: Box(-.7f, -.7f, -.1f, -.1f); Box(.1f, -.7f, .7f, -.1f); Box(-.7f, .1f, -.1f, .7f); Box(.1f, .1f, .7f, .7f); break;
            case Icon.Dots: draw.AddCircleFilled(P(-.6f, 0), t * 1.2f, color); draw.AddCircleFilled(P(0, 0), t * 1.2f, color); draw.AddCircleFilled(P(.6f, 0), t * 1.2f, color); break;
            case Icon.Sidebar: Box(-.8f, -.7f, .8f, .7f); L(-.25f, -.7f, -.25f, .7f); break;
            case Icon.Funnel: Poly(-.8f, -.6f, .8f, -.6f, .15f, .1f, .15f, .7f, -.15f, .5f, -.15f, .1f, -.8f, -.6f); break;
            case Icon.Sort: Poly(-.5f, -.7f, -.5f, .7f); Poly(-.8f, .4f, -.5f, .7f, -.2f, .4f); Poly(.5f, .7f, .5f, -.7f); Poly(.2f, -.4f, .5f, -.7f, .8f, -.4f); break;
            // The lens radius is half of s, and the handle starts at (.2, .2), just outside a
            // circle centred at (-.15, -.15).
            case Icon.Search: draw.AddCircle(P(-.15f, -.15f), .5f * s, color, 0, t); L(.2f, .2f, .7f, .7f); break;
            case Icon.Folder: Poly(-.8f, -.5f, -.3f, -.5f, -.15f, -.3f, .8f, -.3f, .8f, .6f, -.8f, .6f, -.8f, -.5f); break;
            case Icon.NewFolder: Poly(-.8f, -.5f, -.3f, -.5f, -.15f, -.3f, .8f, -.3f, .8f, .6f, -.8f, .6f, -.8f, -.5f); L(-.3f, .15f, .3f, .15f); L(0, -.1f, 0, .4f); break;
            case Icon.Copy: Box(-.7f, -.4f, .3f, .7f); Poly(-.3f, -.4f, -.3f, -.7f, .7f, -.7f, .7f, .3f, .3f, .3f); break;
            case Icon.Paste: Box(-.6f, -.5f, .6f, .8f); Box(-.25f, -.75f, .25f, -.45f); break;
            case Icon.Cut: draw.AddCircle(P(-.4f, .5f), .25f * s, color, 0, t); draw.AddCircle(P(.4f, .5f), .25f * s, color, 0, t);
                L(-.25f, .3f, .5f, -.7f); L(.25f, .3f, -.5f, -.7f); break;
            case Icon.Rename: Box(-.8f, -.35f, .8f, .35f); L(.3f, -.6f, .3f, .6f); L(.15f, -.6f, .45f, -.6f); L(.15f, .6f, .45f, .6f); break;
            case Icon.Recycle: Poly(-.6f, -.5f, .6f, -.5f); Poly(-.2f, -.5f, -.2f, -.7f, .2f, -.7f, .2f, -.5f); Poly(-.45f, -.5f, -.35f, .75f, .35f, .75f, .45f, -.5f); break;
            case Icon.Terminal: Box(-.8f, -.65f, .8f, .65f); Poly(-.5f, -.25f, -.2f, 0, -.5f, .25f); L(0, .3f, .45f, .3f); break;
            case Icon.Star:
            {
                var points = new Vector2[10];
                for (int i = 0; i < 10; i++)
                {
                    // Ten points alternate between an outer radius of .85·s on even indices and an
                    // inner radius of .38·s on odd ones. They step 36° apart from -π/2, so point 0
                    // is the top tip.
                    float a = -MathF.PI / 2 + i * MathF.PI / 5, radius = (i % 2 == 0 ? .85f : .38f) * s;
                    points[i] = c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
                }
                // The modulo joins the last point back to the first, closing the outline.
                for (int i = 0; i < 10; i++) draw.AddLine(points[i], points[(i + 1) % 10], color, t);
                break;
            }
            case Icon.Gear:
                draw.AddCircle(c, .45f * s, color, 0, t);
                // Eight teeth, 45° apart, run radially from .55·s to .85·s, just outside the .45·s
                // ring. They are drawn 1.4 times thicker than the other strokes.
                for (int i = 0; i < 8; i++)
                {
                    float a = i * MathF.PI / 4;
                    var d = new Vector2(MathF.Cos(a), MathF.Sin(a));
                    draw.AddLine(c + d * .55f * s, c + d * .85f * s, color, t * 1.4f);
                }
                break;
        }
    }
}
