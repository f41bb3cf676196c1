using System.Numerics;

namespace BrariVo;

/// <summary>
/// Shared failure helper for UI scale checks; counts each pass.
/// </summary>
public static class UiScaleTests
{
    private static void Must(bool value, string text, ref int checks)
    {
        if (!value) throw new InvalidOperationException("UI scale: " + text);
        checks++;
    }
}
