using System.Numerics;

namespace BrariVo;

/// <summary>
/// Shared failure helper for UI scale checks; counts each pass.
/// </summary>
public static class UiScaleTests
{
    /// <summary>
    /// Runs the UI scale checks. Of them only the failure helper below survives, so this runs no
    /// check and says so rather than claiming any.
    /// </summary>
    public static void Run() => Console.WriteLine("UI scale checks: none to run.");

    private static void Must(bool value, string text, ref int checks)
    {
        if (!value) throw new InvalidOperationException("UI scale: " + text);
        checks++;
    }
}
