/*
 * Checks that keys typed into a Files list never reach the Files header buttons through ImGui
 * keyboard navigation. Each scenario drives a real ImGui context frame by frame: it queues mouse
 * and key events, and Frame redraws a "Files" window with List and Other buttons above a child of
 * four rows that navigation cannot target. Frame counts how often each button fires. Policy
 * decides whether Frame calls KeyboardNavigation.Apply after drawing, and with which ownership.
 * The remaining checks call KeyboardNavigation.GoesToImGui and ListKeysApply directly, and toggle
 * NavEnableKeyboard on a throwaway context.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

/// Checks that keys meant for a Files list never press a Files header button
/// through ImGui keyboard navigation, and which keys are fed to ImGui while a
/// Files panel owns the keys.
internal static partial class FilesKeyboardNavTests
{
   /// <summary>
   /// None skips KeyboardNavigation.Apply entirely. The other two call it with true or false,
   /// respectively, for panel ownership.
   /// </summary>
   private enum Policy
   {
      None,
      PanelOwnsKeys,
      PanelDoesNotOwnKeys,
   }

   internal static void Run(bool withoutFix = false)
   {
      int checks = 0;
      void Expect(bool value, string text)
      {
         if (!value) throw new InvalidOperationException("Files keyboard nav: " + text);
         checks++;
      }
      // When the flag is set, the first three scenarios use Policy.None, so Apply never runs in
      // them.
      var fixedPolicy = withoutFix ? Policy.None : Policy.PanelOwnsKeys;

      // The pair holds how many times the List and Other buttons fired, as the label reports.
      var (enters, spaces) = Scenario(fixedPolicy, arrows: false, clickedRow: false);
      Expect(enters == 0 && spaces == 0,
         $"Enter, Space and arrows in the Files rows press no header button (List {enters}, Other {spaces})");
      var (entersAfterClick, spacesAfterClick) =
         Scenario(fixedPolicy, arrows: false, clickedRow: true);
      Expect(entersAfterClick == 0 && spacesAfterClick == 0,
         "the same after a click into the rows");
      var (entersWithoutKeys, spacesWithoutKeys) =
         Scenario(fixedPolicy, arrows: true, clickedRow: false);
      Expect(entersWithoutKeys == 0 && spacesWithoutKeys == 0,
         "arrows alone press nothing");
      // This scenario expects at least one press, which shows that the scenarios can detect a
      // button activated by navigation.
      var unfixed = Scenario(Policy.PanelDoesNotOwnKeys, arrows: false, clickedRow: false);
      Expect(unfixed.Item1 + unfixed.Item2 > 0,
         "without a Files panel owning the keys, ImGui navigation still presses a focused button");

      // Arguments, as the labels read them: key, pressed, Ctrl, Shift, Alt, and whether a Files
      // panel owns the keys.
      Expect(!KeyboardNavigation.GoesToImGui(ImGuiKey.Tab, true, false, false, false, true),
         "Tab press is withheld while Files owns the keys");
      Expect(!KeyboardNavigation.GoesToImGui(ImGuiKey.Tab, true, false, true, false, true),
         "Shift+Tab press is withheld while Files owns the keys");
      Expect(KeyboardNavigation.GoesToImGui(ImGuiKey.Tab, false, false, false, false, true),
         "a Tab release always goes through");
      Expect(KeyboardNavigation.GoesToImGui(ImGuiKey.Tab, true, false, false, false, false)
         && KeyboardNavigation.GoesToImGui(ImGuiKey.Tab, true, false, true, false, false),
         "Tab and Shift+Tab are fed when no Files panel owns the keys");
      Expect(KeyboardNavigation.GoesToImGui(ImGuiKey.Tab, true, true, false, false, true)
         && KeyboardNavigation.GoesToImGui(ImGuiKey.Tab, true, true, true, false, true)
         && KeyboardNavigation.GoesToImGui(ImGuiKey.Tab, true, false, false, true, true),
         "Ctrl+Tab, Ctrl+Shift+Tab and Alt+Tab are always fed");
      Expect(KeyboardNavigation.GoesToImGui(ImGuiKey.Enter, true, false, false, false, true)
         && KeyboardNavigation.GoesToImGui(ImGuiKey.DownArrow, true, false, false, false, true)
         && KeyboardNavigation.GoesToImGui(ImGuiKey.A, true, false, false, false, true),
         "other keys are always fed");

      // Arguments: whether the list is a Files list, whether BrariVo gave its pane the keys,
      // whether ImGui's window focus is on it, and whether a text field takes input.
      Expect(KeyboardNavigation.ListKeysApply(true, paneOwnsKeys: true, false, false),
         "a Files list that BrariVo focused answers the keys although ImGui's window focus is on the other pane (Tab)");
      Expect(!KeyboardNavigation.ListKeysApply(true, paneOwnsKeys: false, true, false),
         "a Files list BrariVo did not focus is deaf although ImGui's window focus is on it");
      Expect(KeyboardNavigation.ListKeysApply(false, paneOwnsKeys: false, true, false)
         && !KeyboardNavigation.ListKeysApply(false, paneOwnsKeys: true, false, false)
         && !KeyboardNavigation.ListKeysApply(false, paneOwnsKeys: false, true, true),
         "other lists (Search panel, inspection owner) need ImGui's window focus and no text input");
      Expect(FedTabActivatesTextField(),
         "a fed Tab reaches a text field even with navigation off (the reason it is withheld)");

      // A separate context is created so that flipping ConfigFlags cannot disturb whatever context
      // the caller is using. The finally block destroys it and restores the saved one even when a
      // check throws.
      var saved = ImGui.GetCurrentContext();
      nint context = ImGui.CreateContext();
      try
      {
         ImGui.SetCurrentContext(context);
         var io = ImGui.GetIO();
         io.ConfigFlags |= ImGuiConfigFlags.NavEnableKeyboard;
         KeyboardNavigation.Apply(io, panelOwnsKeys: true);
         Expect((io.ConfigFlags & ImGuiConfigFlags.NavEnableKeyboard) == 0,
            "a Files panel owning the keys turns ImGui keyboard navigation off");
         KeyboardNavigation.Apply(io, panelOwnsKeys: false);
         Expect((io.ConfigFlags & ImGuiConfigFlags.NavEnableKeyboard) != 0,
            "it comes back as soon as no Files panel owns the keys");
      }
      finally
      {
         ImGui.DestroyContext(context);
         ImGui.SetCurrentContext(saved);
      }
      Console.WriteLine($"Files keyboard nav checks: {checks} passed.");
   }

   /// <summary>
   /// Each event gets two frames of its own, so the hover position is processed before the press,
   /// and the press before the release.
   /// </summary>
   private static void ClickAt(Vector2 at, ref ModState state, ref DrawState draw)
   {
      draw.io.AddMousePosEvent(at.X, at.Y);
      Wait(2, ref state, ref draw);
      draw.io.AddMouseButtonEvent((int)ImGuiMouseButton.Left, true);
      Wait(2, ref state, ref draw);
      draw.io.AddMouseButtonEvent((int)ImGuiMouseButton.Left, false);
      Wait(2, ref state, ref draw);
   }

   /// <summary>
   /// Holding the key for three frames and then leaving it released for three gives navigation
   /// frames to react to both the press and the release.
   /// </summary>
   private static void PressKey(ImGuiKey key, ref ModState state, ref DrawState draw)
   {
      draw.io.AddKeyEvent(key, true);
      Wait(3, ref state, ref draw);
      draw.io.AddKeyEvent(key, false);
      Wait(3, ref state, ref draw);
   }

   private static void Wait(int frames, ref ModState state, ref DrawState draw)
   {
      for (int i = 0; i < frames; i++) Frame(ref state, ref draw);
   }

   /// <summary>
   /// The rows are drawn with NoNav, so a navigation activation can only land on the List or Other
   /// header button, and either of them shows up in the counters.
   /// </summary>
   private static void Frame(ref ModState state, ref DrawState draw)
   {
      ImGui.NewFrame();
      ImGui.SetNextWindowPos(new Vector2(10, 10));
      ImGui.SetNextWindowSize(new Vector2(380, 280));
      ImGui.Begin("Files", ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove
         | ImGuiWindowFlags.NoSavedSettings);
      if (ImGui.SmallButton("List")) draw.list++;
      // The centers of the List button and of row 1 are stored every frame as targets for ClickAt.
      draw.listAt = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) / 2;
      ImGui.SameLine();
      if (ImGui.SmallButton("Other")) draw.other++;
      ImGui.BeginChild("rows", new Vector2(360, 200), ImGuiChildFlags.Borders);
      ImGui.PushItemFlag(ImGuiItemFlags.NoNav, true);
      for (int i = 0; i < 4; i++)
      {
         ImGui.Selectable("row " + i);
         if (i == 1) draw.rowAt = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) / 2;
      }
      ImGui.PopItemFlag();
      ImGui.EndChild();
      ImGui.End();
      // Apply runs after the window is built, so the flags it sets are in place when the next
      // NewFrame starts.
      if (state.policy != Policy.None)
         KeyboardNavigation.Apply(ImGui.GetIO(), state.policy == Policy.PanelOwnsKeys);
      ImGui.Render();
   }

   private struct ModState { public Policy policy; }
   /// <summary>
   /// Passed by ref through every frame. List and other count button activations, and io is where
   /// ClickAt and PressKey queue their input events.
   /// </summary>
   private struct DrawState { public int list; public Vector2 listAt; public int other; public Vector2 rowAt; public ImGuiIOPtr io; }

   private struct FilterState { public Vector2 upAt; public string text; }

   /// <summary>
   /// Draws one frame with an Up button next to a filter text field and stores the Up button's
   /// center. Apply always runs here as if a Files panel owned the keys.
   /// </summary>
   private static void ShowFilter(ref FilterState state)
   {
      ImGui.NewFrame();
      ImGui.SetNextWindowPos(new Vector2(10, 10));
      ImGui.SetNextWindowSize(new Vector2(380, 280));
      ImGui.Begin("Files", ImGuiWindowFlags.NoSavedSettings);
      ImGui.SmallButton("Up");
      state.upAt = (ImGui.GetItemRectMin() + ImGui.GetItemRectMax()) / 2;
      ImGui.SameLine();
      ImGui.InputTextWithHint("##filter", "Filter", ref state.text, 64);
      ImGui.End();
      KeyboardNavigation.Apply(ImGui.GetIO(), panelOwnsKeys: true);
      ImGui.Render();
   }
}
