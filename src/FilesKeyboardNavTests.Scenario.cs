using System.Numerics;
using ImGuiNET;

namespace BrariVo;

internal static partial class FilesKeyboardNavTests
{
   /// <summary>
   /// Runs the header-and-rows frame in a throwaway context under the given policy: the List
   /// button gets ImGui's focus from a click, optionally a row is clicked after it, then keys are
   /// pressed. Without arrows-only that is Down, Enter, Right and Space, so keyboard navigation
   /// would press List with Enter and, one step right, Other with Space; with arrows-only it is the
   /// four arrows. Returns how often List and Other were pressed by those keys.
   /// </summary>
   private static (int, int) Scenario(Policy policy, bool arrows, bool clickedRow)
   {
      var saved = ImGui.GetCurrentContext();
      nint context = ImGui.CreateContext();
      try
      {
         var state = new ModState { policy = policy };
         var draw = new DrawState { io = Begin(context) };
         Wait(2, ref state, ref draw);
         ClickAt(draw.listAt, ref state, ref draw);
         if (clickedRow) ClickAt(draw.rowAt, ref state, ref draw);
         // Only presses made by keys count, not the clicks that set the scene up.
         draw.list = 0;
         draw.other = 0;
         ImGuiKey[] keys = arrows
            ? [ImGuiKey.DownArrow, ImGuiKey.RightArrow, ImGuiKey.UpArrow, ImGuiKey.LeftArrow]
            : [ImGuiKey.DownArrow, ImGuiKey.Enter, ImGuiKey.RightArrow, ImGuiKey.Space];
         foreach (var key in keys) PressKey(key, ref state, ref draw);
         return (draw.list, draw.other);
      }
      finally
      {
         ImGui.DestroyContext(context);
         ImGui.SetCurrentContext(saved);
      }
   }

   /// <summary>
   /// With Files owning the keys (navigation off), a click on the Up button and then a fed Tab:
   /// Tab still moves into the filter box, where a typed letter lands.
   /// </summary>
   private static bool FedTabActivatesTextField()
   {
      var saved = ImGui.GetCurrentContext();
      nint context = ImGui.CreateContext();
      try
      {
         var io = Begin(context);
         var state = new FilterState { text = "" };
         void Frames(int count, ref FilterState filter)
         {
            for (int i = 0; i < count; i++) ShowFilter(ref filter);
         }
         Frames(2, ref state);
         io.AddMousePosEvent(state.upAt.X, state.upAt.Y);
         Frames(2, ref state);
         io.AddMouseButtonEvent((int)ImGuiMouseButton.Left, true);
         Frames(2, ref state);
         io.AddMouseButtonEvent((int)ImGuiMouseButton.Left, false);
         Frames(2, ref state);
         io.AddKeyEvent(ImGuiKey.Tab, true);
         Frames(3, ref state);
         io.AddKeyEvent(ImGuiKey.Tab, false);
         Frames(3, ref state);
         io.AddInputCharacter('x');
         Frames(3, ref state);
         return state.text == "x";
      }
      finally
      {
         ImGui.DestroyContext(context);
         ImGui.SetCurrentContext(saved);
      }
   }

   // A context that can run frames without a window or renderer: a fixed display, a built font
   // atlas, keyboard navigation on, and no settings file.
   private static unsafe ImGuiIOPtr Begin(nint context)
   {
      ImGui.SetCurrentContext(context);
      var io = ImGui.GetIO();
      io.NativePtr->IniFilename = null;
      io.DisplaySize = new Vector2(400, 300);
      io.DeltaTime = 1f / 60f;
      io.ConfigFlags |= ImGuiConfigFlags.NavEnableKeyboard;
      io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
      return io;
   }
}
