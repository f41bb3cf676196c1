/*
 * Holds only a check helper that throws "UI recovery:" failures or counts passes by ref.
 */
using System.Numerics;

namespace BrariVo;

internal static class UiRecoveryTests
{
    private static void Must(bool value, string text, ref int checks)
    {
        if (!value) throw new InvalidOperationException("UI recovery: " + text);
        checks++;
    }
}
