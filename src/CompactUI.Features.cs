/*
 * Helpers and small state types for the compact UI. Text values are flattened for TSV or quoted
 * for CSV before export, and a navigation stack is kept bounded. Paths and folder names given to
 * workspace or spectate settings are checked through the MCP folder rules. ImGui helpers draw
 * address-bar entries and a note saying the search text overrides the buttons. The nested classes
 * hold per-panel address-bar state, the address bar's callbacks and batch-rename options, read and
 * written by the panel drawing code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImGuiNET;
using Task = System.Threading.Tasks.Task;
using Timer = System.Threading.Timer;

namespace BrariVo {
  public sealed partial class CompactUi : IDisposable {
    /// <summary>
    /// Maps a timestamp to an x position in the plot. The fraction of the window is clamped to
    /// 0..1, so times outside the window stick to an edge. Example: start plus 30 s in a 60 s
    /// window, plotX 100 and width 200 gives 200; a time before the start gives 100.
    /// </summary>
    private static float TimeX(DateTime utc, float plotX, float plotWidth, DateTime windowStart, double seconds) =>
      plotX + plotWidth * (float)Math.Clamp((utc - windowStart).TotalSeconds / seconds, 0d, 1d);
    /// <summary>
    /// Tabs, CR and LF each become one space, so a value fills exactly one cell on one line; "\r\n"
    /// becomes two spaces.
    /// </summary>
    internal static string TsvField(string s) => s.Replace('\t', ' ').Replace("\r", " ").Replace('\n', ' ');
    /// <summary>
    /// Quotes only when a comma, quote, CR or LF is present, doubling inner quotes. Example: a"b
    /// becomes "a""b"; plain abc is returned unchanged.
    /// </summary>
    internal static string CsvField(string s) => s.IndexOfAny([',', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    private sealed record RecycleRequest(string[] Paths, string Name, bool Folder) {
      public long? Bytes, Files;
    }
    private sealed record RenameRequest(string Path, string Name, bool Folder);
    internal sealed record EndRequest(ProcessEntity[] Members, bool Tree, int Children, string Problem, int Others);
    // A stack that keeps the newest 32 when it grows past 64, so an open session cannot grow without bound.
    internal static void PushLimited(Stack<FilesLocation> stack, FilesLocation value) {
      stack.Push(value);
      if (stack.Count <= McpPathLimit) return;
      // Take enumerates from the top, newest first. Reverse makes the pushes restore the newest
      // item on top.
      var newest = stack.Take(32).Reverse().ToArray();
      stack.Clear();
      foreach (var item in newest) stack.Push(item);
    }
    internal static bool KeyPressed(ImGuiKey key) => ImGui.IsKeyPressed(key, false);
    /// <summary>
    /// A null or empty path on either side never matches, even when both are empty. Otherwise the
    /// comparison is ordinal and ignores case.
    /// </summary>
    internal static bool SamePath(string a, string b) => a is { Length: > 0 } && b is { Length: > 0 } && a.Equals(b, StringComparison.OrdinalIgnoreCase);

    private McpPanelKeyShape<string, string, string, string> McpPanelKey(PanelState p) => new McpPanelKeyShape<string, string, string, string>(p.Id, McpKindName(p.Kind), McpModeName(p), FileTabName(p));
    /// <summary>
    /// Refuses anything that is not a JSON string, or is longer than max. Text of exactly max
    /// characters passes.
    /// </summary>
    private static string McpText(int max, string which, string property, JsonElement value) {
      if (value.ValueKind is not JsonValueKind.String || value.GetString() is not { } text || text.Length > max)
        throw new McpRefusal($"{which}: {property} must be text of at most {max} characters.");
      return text;
    }
    // The "Set in the search text" note: a search text that already names a folder, or contains file: /
    // folder: / dm: clauses, sets the pointer itself and so overrides these buttons.
    internal static void TypedNote(bool typed) {
      if (!typed) return;
      ImGui.SameLine();
      TextColored(Palette.Warn, "set in the search text");
      Tip("The search text says this (a folder first, file:, folder: or dm:), so the text wins. Edit the text to change it.");
    }
    internal static string NodeText(JsonNode n) => RecipeDraft.String(n);
    // One entry of the address bar's right-click menu. In a popup it is a menu item; otherwise it is a small button.
    private static bool AddressMenuEntry(string label, bool menu, bool available = true) {
      // An empty shortcut string and a false selected flag are passed. The availability flag greys
      // the item out.
      if (menu) return ImGui.MenuItem(label, "", false, available);
      ImGui.BeginDisabled(!available);
      bool pressed = SmallButton(label);
      ImGui.EndDisabled();
      // Keeps the next fallback button on the same row.
      ImGui.SameLine();
      return pressed;
    }
    private void SetTableOffset(int value, FilterDomain domain, InvestigationRequest request) {
      SessionController controller = session;
      InvestigationRequest next;
      // Any domain other than Processes moves the connection offset. Only Processes moves the
      // process offset.
      if (domain != FilterDomain.Processes) next = request with { ConnectionOffset = value };
      else next = request with { ProcessOffset = value };
      controller.SetInvestigation(next);
    }
    private void CheckWorkspaceFolder(string path, string at) {
      if (string.IsNullOrEmpty(path)) return;
      try {
        McpFolder(WorkspaceDefinition.AbsolutePath(path, at, false), at);
      } catch (McpRefusal refusal) {
        throw new WorkspaceDefinition.Invalid(at, refusal.Message);
      }
    }
    private void CheckSpectateTarget(SpectateTarget target) {
      // The null-conditional lets a missing target pass. Only application targets have their
      // identity checked as a folder.
      if (target?.Kind == SpectateKind.Application) CheckWorkspaceFolder(target.Identity, "app identity");
    }
    // Names by how often they occur, busiest first, up to five.
    internal static (string name, int files)[] Busiest(IEnumerable<string> names) => names
      .GroupBy(n => n)
      .Select(g => (key: g.Key, count: g.Count()))
      .OrderByDescending(x => x.count)
      .ThenBy(x => x.key)
      .Take(5)
      .ToArray();

    private sealed class AddressState {
      public bool Active;
      public bool Edit;
      public bool KeepTyped;
      public (string, string, int)? Completion;
      public string Typed = "";
      public string Ghost = "";
      public string MenuPart = "";
      public string MenuPath = "";
      public string MenuClip = "";
      public ImGuiInputTextCallback? Input;
    }
    private sealed class AddressHost {
      public required PanelState Panel;
      public required string Record;
      public required string Path;
      public required Action<string> Go;
      public required Action<string> Typed;
      public Action<string> Middle;
      public Action<string> Items;
      public bool Computer = true;
      public string Inside = "";
      public string Hint = "This PC";
      public string Status = "";
      public string PartTip = "Click to go there; right-click to copy it, paste a path or take another panel's folder.";
      public string OutsideTip = "";
    }
    private sealed partial class BatchView {
      public bool Regex;
      public bool MatchCase;
      public bool Extension;
      public int Case;
      public int Number;
      public BatchRename.Options PlanFor;
    }
  }
}
