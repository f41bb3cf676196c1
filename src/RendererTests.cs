using ImGuiNET;
using System.Numerics;

namespace BrariVo;

// Tests for the renderer's pure math: no GPU and no windows.
public static class RendererTests
{
    public static void Run()
    {
        int checks = 0;
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Renderer: " + name);
            checks++;
        }

        // Arguments are the clip rectangle as min x, min y, max x, max y, the display origin, and
        // the framebuffer width and height. The result is x, y, width, height, e.g. 110-10 gives
        // 100 and 220-20 gives 200.
        var box = ImGuiRenderer.Scissor(new Vector4(10, 20, 110, 220), Vector2.Zero, 1600, 960);
        Check(box is (10, 20, 100, 200), "a clip rectangle becomes its corner, width and height");

        // A panel whose body ends at the work area must not draw a pixel past it.
        var panel = ImGuiRenderer.Scissor(new Vector4(1056, 332, 1600, 936), Vector2.Zero, 1600, 960);
        // 936 - 332 = 604 high; top plus bottom would give 1268.
        Check(panel is (1056, 332, 544, 604), "a panel body ends at its own bottom edge, not top plus bottom");

        var leftOff = ImGuiRenderer.Scissor(new Vector4(-30, -5, 50, 40), Vector2.Zero, 1600, 960);
        Check(leftOff is (0, 0, 50, 40), "a rectangle starting off screen is clamped to the framebuffer");

        var rightOff = ImGuiRenderer.Scissor(new Vector4(1500, 900, 1700, 1000), Vector2.Zero, 1600, 960);
        // Width 1600-1500 = 100 and height 960-900 = 60 after clamping.
        Check(rightOff is (1500, 900, 100, 60), "a rectangle ending off screen is clamped to the framebuffer");

        var origin = ImGuiRenderer.Scissor(new Vector4(110, 220, 130, 240), new Vector2(100, 200), 1600, 960);
        // 110-100 = 10 and 220-200 = 20 give the corner; the size stays 20 by 20.
        Check(origin is (10, 20, 20, 20), "the display origin is subtracted");

        // Zero width, or starting past the 1600 px framebuffer, gives null instead of a zero-sized
        // box.
        Check(ImGuiRenderer.Scissor(new Vector4(50, 50, 50, 90), Vector2.Zero, 1600, 960) is null
                && ImGuiRenderer.Scissor(new Vector4(1700, 10, 1800, 20), Vector2.Zero, 1600, 960) is null,
            "empty or off-screen rectangles draw nothing");

        // A clamp whose lower bound lands above its upper one must not throw:
        // the lower bound wins, so a pinned width cannot shrink below its floor.
        Check(CompactUi.Clamp(5f, 10f, 3f) == 10f
               && CompactUi.Clamp(5f, 0f, 3f) == 3f
               && CompactUi.Clamp(2f, 0f, 3f) == 2f
               && CompactUi.Clamp(2750f, 2750f, 2253f) == 2750f,
            "a clamp whose upper bound falls below the lower one keeps the lower bound instead of throwing");

        Console.WriteLine($"Renderer checks: {checks} passed.");
    }
}
