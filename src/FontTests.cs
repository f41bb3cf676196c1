/*
 * Checks that per-context UI state follows the current ImGui context. Two new contexts are set up
 * at scales 2 and 1, and switching back must restore the first one's mono font, frame padding and
 * bevel width. One context is then destroyed after its UiFonts, UiTheme and Bevel state is
 * cleared, and the survivor must be unchanged. The finally block tears down whatever remains and
 * restores the caller's context.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public static class FontTests
{
    public static void Run() => CheckContexts();

    private static unsafe void CheckContexts()
    {
        var first = ImGui.GetCurrentContext();
        var second = ImGui.CreateContext();
        var third = ImGui.CreateContext();
        try
        {
            ImGui.SetCurrentContext(second);
            // Clearing IniFilename stops ImGui from reading or writing a settings file for this
            // throwaway context.
            ImGui.GetIO().NativePtr->IniFilename = null;
            UiTheme.Apply(2f);
            ImGuiRenderer.BuildFonts(2f);
            Bevel.SetScale(2f);
            // The font is recorded as an address, so later checks compare identity rather than
            // contents.
            var secondMono = (nint)UiFonts.Mono.NativePtr;
            var secondPadding = ImGui.GetStyle().FramePadding.Y;

            ImGui.SetCurrentContext(third);
            ImGui.GetIO().NativePtr->IniFilename = null;
            UiTheme.Apply(1f);
            ImGuiRenderer.BuildFonts(1f);
            Bevel.SetScale(1f);
            if ((nint)UiFonts.Mono.NativePtr == secondMono || Bevel.Line != 1f)
                throw new InvalidOperationException("Fonts: second window must own its faces and scale.");

            // Switching back must restore the scale-2 font, padding and Bevel.Line without
            // rebuilding them.
            ImGui.SetCurrentContext(second);
            if ((nint)UiFonts.Mono.NativePtr != secondMono || Bevel.Line != 2f ||
                ImGui.GetStyle().FramePadding.Y != secondPadding)
                throw new InvalidOperationException("Fonts: window activation must restore its own faces, style and relief.");

            // A destroyed window forgets its owners; a surviving window is not touched.
            UiFonts.ForgetContext(third);
            UiTheme.ForgetContext(third);
            Bevel.ForgetContext(third);
            ImGui.DestroyContext(third);
            // Zeroing the handle keeps the finally block from destroying this context a second
            // time.
            third = IntPtr.Zero;
            if ((nint)UiFonts.Mono.NativePtr != secondMono || Bevel.Line != 2f)
                throw new InvalidOperationException("Fonts: closing another window must preserve the surviving window.");
        }
        finally
        {
            foreach (var context in new[] { second, third })
            {
                if (context != IntPtr.Zero)
                {
                    UiFonts.ForgetContext(context);
                    UiTheme.ForgetContext(context);
                    Bevel.ForgetContext(context);
                    ImGui.DestroyContext(context);
                }
            }
            // Restores whatever context was current before the test started.
            ImGui.SetCurrentContext(first);
        }
        Console.WriteLine("Window font/context checks: 3 passed.");
    }

    /// <summary>
    /// The counter is passed by ref because it is a struct; a copy would lose the increment.
    /// </summary>
    private static void Check(bool value, string text, ref Counter counter)
    {
        if (!value) throw new InvalidOperationException("Fonts: " + text);
        counter.checks++;
    }

    internal static float SizeOver(ImFontPtr face, float ratio)
    {
        return face.FontSize / ratio;
    }

    internal static float TextWidth(ImFontPtr face, string text)
    {
        // Measures at the face's own size with no width limit and zero wrap width, so the text is
        // laid out on one line.
        return face.CalcTextSizeA(face.FontSize, float.MaxValue, 0, text).X;
    }

    private struct Counter
    {
        public int checks;
    }
}
