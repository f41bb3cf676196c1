/*
 * Holds an assertion helper that throws with the given text on failure and counts each passing
 * check.
 */
namespace BrariVo;

internal static class RendererRecoveryTests
{
    private static void Check(bool value, string text, ref int checks)
    {
        if (!value) throw new InvalidOperationException("Renderer recovery: " + text);
        checks++;
    }

}
