/*
 * Holds the application's colours, per-context fonts and the ImGui style. Palette turns 24-bit hex
 * values into ImGui colours, including warmth-based usage washes and five-step ramps packed for
 * draw lists. UiFonts and UiTheme both key their state by the current ImGui context pointer, so
 * each context keeps its own font set and unscaled style, and ForgetContext drops that state.
 * UiTheme.Apply builds the style once per context from Shape and Colour, then rescales from that
 * snapshot on every call. FitControls must run after Apply, because Apply's restore overwrites
 * FramePadding.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using ImGuiNET;

namespace BrariVo {
/// <summary>
/// Named colours as 0..1 RGBA vectors; every entry here is opaque, built through Hex with its
/// default alpha of 1.
/// </summary>
public static class Palette {
    public static readonly Vector4 Ground = Hex(0x000000),
        Card =         Hex(0x000000),
        CardBorder =   Hex(0x1c2128),
        Raised =       Hex(0x181d23),
        Selected =     Hex(0x1c2229),
        Field =        Hex(0x0a0c0f),
        FieldBorder =  Hex(0x262d35),
        FocusHeader =  Hex(0x0f1216),
        Track =        Hex(0x161b21),
        Plot =         Hex(0x07090b),
        Grid =         Hex(0x12161b),
        Primary =      Hex(0xe8ecef),
        Body =         Hex(0xa9b3ba),
        Muted =        Hex(0x7d8992),
        Faint =        Hex(0x4a545e),
        Write =        Hex(0xff9a57),
        Read =         Hex(0x5aa7ff),
        Change =       Hex(0x8a9bab),
        Created =      Hex(0x4fd29a),
        Deleted =      Hex(0xf26b6b),
        Renamed =      Hex(0xb49bff),
        Process =      Hex(0xe0bd7a),
        Network =      Hex(0x5cc2b4),
        Disk =         Hex(0x86a5c3),
        Gpu =          Hex(0x5b9be6),
        Watched =      Hex(0xffb27a),
        Ok =           Hex(0x4fd29a),
        Warn =         Hex(0xf0b44c),
        WatchChip =    Hex(0x22180f),
        WatchChipBorder = Hex(0x4a3220),
        WatchText =    Hex(0xffd8b8),
        WatchMuted =   Hex(0xc8a07f),
        Hover =        Hex(0x222831),
        Linked =       Hex(0x2d2717),
        LinkedEdge =   Hex(0xe0bd7a),
        BevelHi =      Hex(0x76828e),
        BevelLight =   Hex(0x3a434e),
        BevelShade =   Hex(0x0b0d10),
        BevelDark =    Hex(0x000000);

    // "Used" shifts by the warmth stored with each path; without a warmth the
    // neutral visited wash is used.
    static readonly Vector4 UseCool = Hex(0x35c46b), UseWarm = Hex(0xd9b93a), UseHot = Hex(0xee4b4b);
    /// <summary>
    /// Non-finite warmth falls back to 0 and non-finite intensity to 1, so a bad value still yields
    /// a usable tint rather than NaN.
    /// </summary>
    public static Vector4 UseTint(float warmth, float intensity = 1f) {
        warmth = float.IsFinite(warmth) ? Math.Clamp(warmth, 0, 1) : 0;
        intensity = float.IsFinite(intensity) ? Math.Max(0, intensity) : 1;
        // Two half-ranges, each rescaled to 0..1: warmth .25 gives t = .5 between UseCool and
        // UseWarm, and warmth .75 gives t = .5 between UseWarm and UseHot.
        var rgb = warmth < .5f ? Vector4.Lerp(UseCool, UseWarm, warmth * 2)
                               : Vector4.Lerp(UseWarm, UseHot, (warmth - .5f) * 2);
        // Lerp leaves alpha at 1, so it is replaced: at intensity 1, warmth 0 gives .10 and warmth
        // 1 gives .145. Intensity scales that and the cap is .6, which full warmth reaches at
        // intensity 4.2 (.609 before the cap).
        rgb.W = Math.Min(.6f, (.10f + .045f * warmth) * intensity);
        return rgb;
    }
    /// <summary>
    /// A white wash with alpha .085 per unit of intensity, capped at .6, which it reaches past
    /// intensity of about 7.06; intensity 2 gives .17.
    /// </summary>
    public static Vector4 VisitedTint(float intensity = 1f) {
        intensity = float.IsFinite(intensity) ? Math.Max(0, intensity) : 1;
        return new Vector4(1, 1, 1, Math.Min(.6f, .085f * intensity));
    }
    /// <summary>
    /// Heat without a warmth value falls back to the neutral visited wash; intensity passes
    /// unchanged to whichever tint is chosen.
    /// </summary>
    public static Vector4 UseWash(FolderUse.Heat heat, float intensity = 1f) =>
        heat.Warmth is { } warmth ? UseTint(warmth, intensity) : VisitedTint(intensity);

    /// <summary>
    /// Unpacks 0xRRGGBB into channels divided by 255, masking away any bits above the low 24;
    /// 0xff9a57 gives about (1, .604, .341).
    /// </summary>
    public static Vector4 Hex(int rgb, float alpha = 1) =>
        new((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f, alpha);
    /// <summary>
    /// Packs to ImGui's 32-bit colour form for draw-list calls.
    /// </summary>
    public static uint U(int rgb, float alpha = 1) => ImGui.ColorConvertFloat4ToU32(Hex(rgb, alpha));
    /// <summary>
    /// Multiplies the colour's own alpha rather than replacing it, so a colour at alpha .5 packed
    /// with alpha .5 comes out at .25.
    /// </summary>
    public static uint U(Vector4 color, float alpha = 1) {
        var c = color; c.W *= alpha; return ImGui.ColorConvertFloat4ToU32(c);
    }

    /// <summary>
    /// Five steps each, darkest to brightest, so an index reads as a level; they are packed once
    /// during static initialization.
    /// </summary>
    public static readonly uint[] WriteRamp = { U(0x3d1f0e), U(0x723513), U(0xb0531c), U(0xef7a35), U(0xffbb85) };
    public static readonly uint[] ReadRamp = { U(0x10243d), U(0x174476), U(0x2367b4), U(0x3f8fe6), U(0x94c8ff) };
    public static readonly uint[] ChangeRamp = { U(0x1b222a), U(0x2c3744), U(0x46566a), U(0x6e8197), U(0xa9b9ca) };
    public static readonly uint[] CpuRamp = { U(0x2a2112), U(0x4e3c1d), U(0x86682f), U(0xc9a35a), U(0xf2d9a2) };
    public static readonly uint[] MemoryRamp = { U(0x18122a), U(0x291d4e), U(0x452f86), U(0x765ac9), U(0xb6a2f2) };
    public static readonly uint[] IoRamp = { U(0x122a20), U(0x1d4e39), U(0x2f8661), U(0x5ac99a), U(0xa2f2d0) };
    public static readonly uint[] GpuRamp = { U(0x121d2a), U(0x1d344e), U(0x2f5786), U(0x5a8dc9), U(0xa2c7f2) };
    /// <summary>
    /// Six opaque steps kept as vectors rather than packed, running light to dark.
    /// </summary>
    public static readonly Vector4[] Steel = { Palette.Hex(0xa9c2da), Palette.Hex(0x86a5c3), Palette.Hex(0x6788a8),
                                     Palette.Hex(0x4d6d8c), Palette.Hex(0x3a5570), Palette.Hex(0x2a3e52) };
}

/// <summary>
/// Four font slots plus a description, read and written for whichever ImGui context is current at
/// the call.
/// </summary>
public static class UiFonts {
    sealed class Faces {
        public ImFontPtr Body, Strong, Value, Mono;
        public string Description = "";
    }
    /// <summary>
    /// Keyed by context pointer. An entry stays until ForgetContext, so a destroyed context that is
    /// not forgotten leaves its fonts behind, and a new context at the same address could pick them
    /// up.
    /// </summary>
    static readonly Dictionary<nint, Faces> contexts = new();
    static Faces Current {
        get {
            var key = ImGui.GetCurrentContext();
            // First access from a context creates its faces, so fonts that were never set read as
            // null pointers.
            if (!contexts.TryGetValue(key, out var faces)) contexts[key] = faces = new();
            return faces;
        }
    }
    public static ImFontPtr Body { get => Current.Body; set => Current.Body = value; }
    public static ImFontPtr Strong { get => Current.Strong; set => Current.Strong = value; }
    public static ImFontPtr Value { get => Current.Value; set => Current.Value = value; }
    public static ImFontPtr Mono { get => Current.Mono; set => Current.Mono = value; }
    public static string Description { get => Current.Description; set => Current.Description = value; }
    internal static void ForgetContext(nint context) => contexts.Remove(context);

    /// <summary>
    /// A font that was never set is replaced by the current font, so the push still happens and
    /// every Push stays balanced by exactly one Pop.
    /// </summary>
    public static unsafe void Push(ImFontPtr font) {
        if ((nint)font.NativePtr != 0) ImGui.PushFont(font);
        else ImGui.PushFont(ImGui.GetFont());
    }
    public static void Pop() => ImGui.PopFont();

    /// <summary>
    /// Same fallback as Push, for callers that need a usable font without pushing it.
    /// </summary>
    public static unsafe ImFontPtr Or(ImFontPtr font) => (nint)font.NativePtr != 0 ? font : ImGui.GetFont();
}

public static class UiTheme {
    /// <summary>
    /// Stores each context's styled but unscaled ImGuiStyle as a value copy of the native struct.
    /// </summary>
    static readonly Dictionary<nint, ImGuiStyle> unscaledStyles = new();
    internal static void ForgetContext(nint context) => unscaledStyles.Remove(context);

    /// <summary>
    /// Sets the current context's style at a scale. The unscaled style is kept per context, so
    /// each call scales from it rather than from an already scaled one, and a window keeps its own.
    /// </summary>
    public static unsafe void Apply(float scale) {
        // A non-finite, zero or negative scale falls back to 1x.
        scale = float.IsFinite(scale) && scale > 0 ? scale : 1;
        var context = ImGui.GetCurrentContext();
        var style = ImGui.GetStyle();
        // Only the first call for a context shapes and colours the live style, and it is
        // snapshotted before any scaling.
        if (!unscaledStyles.TryGetValue(context, out var unscaled)) {
            Shape(style);
            Colour(style);
            unscaled = *style.NativePtr;
            unscaledStyles[context] = unscaled;
        }
        *style.NativePtr = unscaled;
        style.ScaleAllSizes(scale);
        // Sizes land on whole pixels, and a window can never be made smaller than one.
        style.WindowMinSize = Vector2.Max(Vector2.One, Round(style.WindowMinSize));
        // FramePadding is not rounded here because FitControls sets it. MathF.Round sends a .5 to
        // its even neighbour.
        style.WindowPadding = Round(style.WindowPadding);
        style.ItemSpacing = Round(style.ItemSpacing);
        style.ItemInnerSpacing = Round(style.ItemInnerSpacing);
        style.CellPadding = Round(style.CellPadding);
        style.ScrollbarSize = MathF.Round(style.ScrollbarSize);
        style.GrabMinSize = MathF.Round(style.GrabMinSize);
        style.IndentSpacing = MathF.Round(style.IndentSpacing);
    }

    /// <summary>
    /// Frames take the height every control row is drawn to, 22 units, whatever the font: the
    /// padding shares what the text leaves above and below it.
    /// </summary>
    public static void FitControls(float fontSize, float scale) {
        // The same bad-scale fallback as Apply.
        scale = float.IsFinite(scale) && scale > 0 ? scale : 1;
        var style = ImGui.GetStyle();
        // Example: scale 1 with a 13 px font gives a frame of 22 and vertical padding of 4.5, so
        // 13 + 2 × 4.5 = 22; scale 1.5 with a 16 px font gives 33 and 8.5.
        float frame = MathF.Round(22 * scale);
        // Vertical padding is left fractional so an odd gap still sums exactly to the frame
        // height; a font taller than the frame clamps the padding to 0, and the row then grows
        // with the text.
        style.FramePadding = new Vector2(MathF.Round(6 * scale), Math.Max(0, (frame - fontSize) / 2));
    }

    static Vector2 Round(Vector2 v) => new(MathF.Round(v.X), MathF.Round(v.Y));

    /// <summary>Square corners, thin borders and the spacing the panels are laid out to, at 1x.</summary>
    static void Shape(ImGuiStylePtr style) {
        // These 1x values are the base every scale starts from; the FramePadding set here is later
        // replaced by FitControls.
        style.WindowPadding = new Vector2(8, 8);
        style.FramePadding = new Vector2(6, 3);
        style.ItemSpacing = new Vector2(6, 4);
        style.ItemInnerSpacing = new Vector2(4, 4);
        style.CellPadding = new Vector2(4, 2);
        style.TouchExtraPadding = Vector2.Zero;
        style.IndentSpacing = 14;
        style.ScrollbarSize = 12;
        style.GrabMinSize = 10;
        style.WindowMinSize = new Vector2(32, 32);
        style.WindowBorderSize = 1;
        style.ChildBorderSize = 1;
        style.PopupBorderSize = 1;
        style.FrameBorderSize = 0;
        style.TabBorderSize = 0;
        style.WindowRounding = 0;
        style.ChildRounding = 0;
        style.FrameRounding = 0;
        style.PopupRounding = 0;
        style.ScrollbarRounding = 0;
        style.GrabRounding = 0;
        style.TabRounding = 0;
        style.WindowTitleAlign = new Vector2(0, .5f);
        style.SelectableTextAlign = new Vector2(0, .5f);
        style.AntiAliasedLines = true;
        style.AntiAliasedFill = true;
    }

    /// <summary>Every ImGui colour from the palette, so stock widgets sit with the hand-drawn ones.</summary>
    static void Colour(ImGuiStylePtr style) {
        // Writes straight into the style's colour array, indexed by the ImGuiCol value.
        void Set(ImGuiCol slot, Vector4 color) => style.Colors[(int)slot] = color;
        // Fully transparent, for slots that should draw nothing: child backgrounds, border shadow,
        // the resize grip at rest and plain table rows.
        Vector4 None = new(0, 0, 0, 0);
        Set(ImGuiCol.Text, Palette.Body);
        Set(ImGuiCol.TextDisabled, Palette.Muted);
        Set(ImGuiCol.WindowBg, Palette.Card);
        Set(ImGuiCol.ChildBg, None);
        Set(ImGuiCol.PopupBg, Palette.Raised);
        Set(ImGuiCol.Border, Palette.CardBorder);
        Set(ImGuiCol.BorderShadow, None);
        Set(ImGuiCol.FrameBg, Palette.Field);
        Set(ImGuiCol.FrameBgHovered, Palette.Hover);
        Set(ImGuiCol.FrameBgActive, Palette.Selected);
        Set(ImGuiCol.TitleBg, Palette.Raised);
        Set(ImGuiCol.TitleBgActive, Palette.Raised);
        Set(ImGuiCol.TitleBgCollapsed, Palette.Raised);
        Set(ImGuiCol.MenuBarBg, Palette.Raised);
        Set(ImGuiCol.ScrollbarBg, Palette.Ground);
        Set(ImGuiCol.ScrollbarGrab, Palette.BevelLight);
        Set(ImGuiCol.ScrollbarGrabHovered, Palette.Faint);
        Set(ImGuiCol.ScrollbarGrabActive, Palette.Muted);
        Set(ImGuiCol.CheckMark, Palette.Primary);
        Set(ImGuiCol.SliderGrab, Palette.BevelHi);
        Set(ImGuiCol.SliderGrabActive, Palette.Primary);
        Set(ImGuiCol.Button, Palette.Raised);
        Set(ImGuiCol.ButtonHovered, Palette.Hover);
        Set(ImGuiCol.ButtonActive, Palette.Card);
        Set(ImGuiCol.Header, Palette.Selected);
        Set(ImGuiCol.HeaderHovered, Palette.Hover);
        Set(ImGuiCol.HeaderActive, Palette.Selected);
        Set(ImGuiCol.Separator, Palette.CardBorder);
        Set(ImGuiCol.SeparatorHovered, Palette.BevelHi);
        Set(ImGuiCol.SeparatorActive, Palette.Primary);
        Set(ImGuiCol.ResizeGrip, None);
        Set(ImGuiCol.ResizeGripHovered, Palette.BevelHi);
        Set(ImGuiCol.ResizeGripActive, Palette.Primary);
        Set(ImGuiCol.Tab, Palette.Field);
        Set(ImGuiCol.TabHovered, Palette.Hover);
        Set(ImGuiCol.TabActive, Palette.Raised);
        Set(ImGuiCol.TabUnfocused, Palette.Field);
        Set(ImGuiCol.TabUnfocusedActive, Palette.Raised);
        Set(ImGuiCol.PlotLines, Palette.Body);
        Set(ImGuiCol.PlotLinesHovered, Palette.Primary);
        Set(ImGuiCol.PlotHistogram, Palette.Disk);
        Set(ImGuiCol.PlotHistogramHovered, Palette.Primary);
        Set(ImGuiCol.TableHeaderBg, Palette.Raised);
        Set(ImGuiCol.TableBorderStrong, Palette.CardBorder);
        Set(ImGuiCol.TableBorderLight, Palette.Grid);
        Set(ImGuiCol.TableRowBg, None);
        // Alternate rows get a 2.5% white lift over the background, a faint stripe.
        Set(ImGuiCol.TableRowBgAlt, new Vector4(1, 1, 1, .025f));
        Set(ImGuiCol.TextSelectedBg, Hex(0x2d4f73, .8f));
        Set(ImGuiCol.DragDropTarget, Palette.LinkedEdge);
        Set(ImGuiCol.NavHighlight, Palette.Primary);
        Set(ImGuiCol.NavWindowingHighlight, Palette.Primary);
        Set(ImGuiCol.NavWindowingDimBg, new Vector4(0, 0, 0, .5f));
        Set(ImGuiCol.ModalWindowDimBg, new Vector4(0, 0, 0, .55f));
    }

    /// <summary>
    /// Forwards to Palette.Hex so the colour table above can pass an alpha.
    /// </summary>
    static Vector4 Hex(int rgb, float alpha) => Palette.Hex(rgb, alpha);
}
}
