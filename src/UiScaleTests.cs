using System.Numerics;
using ImGuiNET;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace BrariVo;

/// <summary>
/// Shared failure helper for UI scale checks; counts each pass.
/// </summary>
public static class UiScaleTests
{
    /// <summary>
    /// A window's renderer set to a scale, as a frame sets it from the UI scale setting and the
    /// display's DPI: the style grows from its unscaled sizes, the faces grow with it, and every
    /// control row keeps its height of 22 units.
    /// </summary>
    public static void Run()
    {
        int checks = 0;
        var previous = ImGui.GetCurrentContext();
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0 }, out var device, out var context).CheckError();
        var gui = new ImGuiRenderer(device, context);
        try
        {
            // Frame height and item spacing as the current style and face give them.
            float Frame() => MathF.Round(UiFonts.Mono.FontSize + 2 * ImGui.GetStyle().FramePadding.Y);
            Vector2 Spacing() => ImGui.GetStyle().ItemSpacing;

            gui.ActivateContext();
            float face = UiFonts.Mono.FontSize;
            Must(Frame() == 22 && Spacing() == new Vector2(6, 4), $"at 1x a control row is 22 px high and items 6 px apart (row {Frame()}, spacing {Spacing()})", ref checks);

            // 1.5x is a 1.0 setting on a 144 DPI display.
            gui.SetScale(1.5f);
            Must(Frame() == 33 && Spacing() == new Vector2(9, 6) && ImGui.GetStyle().FramePadding.X == 9,
                $"at 1.5x rows, spacing and padding grow by half (row {Frame()}, spacing {Spacing()})", ref checks);
            Must(Math.Abs(UiFonts.Mono.FontSize - face * 1.5f) <= 1, $"the faces grow with the scale ({face} px to {UiFonts.Mono.FontSize} px)", ref checks);

            // Back to 1x the style comes from its unscaled sizes, not from the 1.5x ones.
            gui.SetScale(1f);
            Must(Frame() == 22 && Spacing() == new Vector2(6, 4) && UiFonts.Mono.FontSize == face,
                $"returning to 1x restores the 1x sizes exactly (row {Frame()}, spacing {Spacing()}, face {UiFonts.Mono.FontSize} px)", ref checks);

            // A scale past the largest is held at 4x.
            gui.SetScale(10f);
            Must(Frame() == 88 && Spacing() == new Vector2(24, 16), $"a scale past 4x is held at 4x (row {Frame()}, spacing {Spacing()})", ref checks);
        }
        finally
        {
            gui.Dispose();
            context.Dispose();
            device.Dispose();
            ImGui.SetCurrentContext(previous);
        }
        Console.WriteLine($"UI scale checks passed: {checks}.");
    }

    private static void Must(bool value, string text, ref int checks)
    {
        if (!value) throw new InvalidOperationException("UI scale: " + text);
        checks++;
    }
}
