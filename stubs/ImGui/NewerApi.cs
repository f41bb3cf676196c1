// Stand-in for the parts of the newer Dear ImGui API (1.90+) that ImGui.NET 1.89.1 lacks: ImGuiChildFlags and the
// BeginChild overloads taking it, ImGuiItemFlags with PushItemFlag/PopItemFlag, SetItemKeyOwner, SetNavCursorVisible,
// ImFontPtr.CalcTextSizeA, igGetActiveID, ImGuiKey.ModCtrl/ModShift/ModAlt, ImGuiSelectableFlags.AllowOverlap and the
// short flag names the interface code uses. Each member hands on to ImGui.NET or to the cimgui exports that the
// shipped native library (Dear ImGui 1.89.1, docking branch) already has; enum values are that library's.
global using ChildFlags = ImGuiNET.ImGuiChildFlags;
global using WindowFlags = ImGuiNET.ImGuiWindowFlags;
global using TableFlags = ImGuiNET.ImGuiTableFlags;
global using TableColumnFlags = ImGuiNET.ImGuiTableColumnFlags;
global using TableRowFlags = ImGuiNET.ImGuiTableRowFlags;
global using InputTextFlags = ImGuiNET.ImGuiInputTextFlags;
global using InputTextCallback = ImGuiNET.ImGuiInputTextCallback;
global using SelectableFlags = ImGuiNET.ImGuiSelectableFlags;
global using HoveredFlags = ImGuiNET.ImGuiHoveredFlags;
global using FocusedFlags = ImGuiNET.ImGuiFocusedFlags;
global using static ImGuiNET.ImGuiInternal;
using System.Numerics;
using System.Runtime.InteropServices;

namespace ImGuiNET;

/// <summary>How a child window is framed (Dear ImGui 1.90). 1.89 takes a border flag instead.</summary>
[Flags]
public enum ImGuiChildFlags
{
    None = 0,
    Borders = 1 << 0,
}

/// <summary>Item flags of the shipped library (imgui_internal.h, ImGuiItemFlags_).</summary>
[Flags]
public enum ImGuiItemFlags
{
    None = 0,
    NoTabStop = 1 << 0,
    ButtonRepeat = 1 << 1,
    Disabled = 1 << 2,
    NoNav = 1 << 3,
    NoNavDefaultFocus = 1 << 4,
    SelectableDontClosePopup = 1 << 5,
    MixedValue = 1 << 6,
    ReadOnly = 1 << 7,
}

/// <summary>The internal cimgui exports the interface calls, and the newer names on ImGui.NET's types.</summary>
public static unsafe class ImGuiInternal
{
    // ImGuiContext::NavDisableHighlight in the shipped library: RenderNavHighlight reads it right after NavId.
    const int NavDisableHighlightOffset = 0x4a52;

    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)]
    static extern void igPushItemFlag(ImGuiItemFlags option, byte enabled);

    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)]
    static extern void igPopItemFlag();

    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)]
    static extern void igSetItemKeyOwner(ImGuiKey key, int flags);

    /// <summary>The ID of the item that holds the mouse or keyboard now, 0 when none does.</summary>
    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint igGetActiveID();

    extension(ImGui)
    {
        public static void PushItemFlag(ImGuiItemFlags option, bool enabled) => igPushItemFlag(option, enabled ? (byte)1 : (byte)0);

        public static void PopItemFlag() => igPopItemFlag();

        public static void SetItemKeyOwner(ImGuiKey key) => igSetItemKeyOwner(key, 0);

        public static bool BeginChild(string id, Vector2 size, ImGuiChildFlags childFlags) =>
            ImGui.BeginChild(id, size, (childFlags & ImGuiChildFlags.Borders) != 0);

        public static bool BeginChild(string id, Vector2 size, ImGuiChildFlags childFlags, ImGuiWindowFlags flags) =>
            ImGui.BeginChild(id, size, (childFlags & ImGuiChildFlags.Borders) != 0, flags);

        /// <summary>A modal without a close button, with window flags (later ImGui.NET has this overload).</summary>
        public static bool BeginPopupModal(string name, ImGuiWindowFlags flags)
        {
            int length = System.Text.Encoding.UTF8.GetByteCount(name);
            byte* bytes = stackalloc byte[length + 1];
            fixed (char* chars = name) System.Text.Encoding.UTF8.GetBytes(chars, name.Length, bytes, length);
            bytes[length] = 0;
            return ImGuiNative.igBeginPopupModal(bytes, null, flags) != 0;
        }

        /// <summary>Shows or hides the keyboard-navigation highlight (1.89: ImGuiContext::NavDisableHighlight).</summary>
        public static void SetNavCursorVisible(bool visible)
        {
            IntPtr context = ImGui.GetCurrentContext();
            if (context != IntPtr.Zero) *((byte*)context + NavDisableHighlightOffset) = visible ? (byte)0 : (byte)1;
        }
    }

    extension(ImGuiKey)
    {
        public static ImGuiKey ModCtrl => ImGuiKey.ImGuiMod_Ctrl;
        public static ImGuiKey ModShift => ImGuiKey.ImGuiMod_Shift;
        public static ImGuiKey ModAlt => ImGuiKey.ImGuiMod_Alt;
    }

    extension(ImGuiSelectableFlags)
    {
        public static ImGuiSelectableFlags AllowOverlap => ImGuiSelectableFlags.AllowItemOverlap;
    }

    extension(ImFontPtr font)
    {
        /// <summary>The size of text in this font at a given size, wrapped at wrapWidth when that is above 0.</summary>
        public Vector2 CalcTextSizeA(float size, float maxWidth, float wrapWidth, string text)
        {
            // One byte more than the text, so even empty text has a buffer to point at.
            int length = System.Text.Encoding.UTF8.GetByteCount(text);
            byte[] utf8 = new byte[length + 1];
            System.Text.Encoding.UTF8.GetBytes(text, 0, text.Length, utf8, 0);
            Vector2 result;
            fixed (byte* begin = utf8)
                ImGuiNative.ImFont_CalcTextSizeA(&result, font.NativePtr, size, maxWidth, wrapWidth, begin, begin + length, null);
            return result;
        }
    }
}
