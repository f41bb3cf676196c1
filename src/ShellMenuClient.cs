using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// <summary>
/// Shell menus run out of process. Every Shell menu runs someone else's program inside
/// the program asking for it, so delegating in-process let one blocked program take
/// BrariVo's window message loop with it. The worker holds its menus and finishes what it
/// started, so a retired worker still lets its earlier commands finish.
/// </summary>
/// <remarks>
/// The helper speaks one JSON object per line. A request carries a sequence number, so
/// each reply is routed to its own request whatever order the answers come back in.
/// AllowSetForegroundWindow is called for the helper before a command or popup is sent.
/// </remarks>
public sealed partial class ShellMenuClient {
  /// <summary>How long building a menu may take.</summary>
  public static readonly TimeSpan MenuTimeout = TimeSpan.FromSeconds(20);
  /// <summary>The deadline used when building a menu.</summary>
  internal TimeSpan MenuLimit { get; set; } = MenuTimeout;
  /// <summary>
  /// How many helpers may be busy or retired and still alive before new menus are refused.
  /// </summary>
  public const int BusyLimit = 4;
  /// <summary>The message a request fails with when the helper stops.</summary>
  public const string Stopped = "Windows' menu stopped: a program that adds to it failed. BrariVo is unaffected; try again.";
  /// <summary>How long the helper may go unused before it is retired.</summary>
  public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(10);

  internal bool AllowFailureForTests { get; set; }

  readonly object gate = new();
  readonly List<Helper> busy = [];
  Helper? current;
  readonly System.Threading.Timer idle;

  ShellMenuClient() {
    // Each tick only checks the current helper. The first check comes one minute after
    // construction.
    idle = new System.Threading.Timer(_ => LetGoIdle(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
  }

  /// <summary>The helper's ProcessId, or null once there is no live helper.</summary>
  public int? HelperProcessId {
    get {
      lock (gate) {
        var h = current;
        return h == null || h.Exited ? null : h.Id;
      }
    }
  }

  /// <summary>The live helpers the cap counts.</summary>
  public int BusyHelpers {
    get {
      lock (gate) return busy.Count(h => !h.Exited);
    }
  }

  /// <summary>Get a helper running before the first right-click.</summary>
  public Task PrewarmAsync() => Task.Run(() => { lock (gate) Ready(); });

  /// <summary>Walk the menu on a worker; a program that stops answering cannot freeze BrariVo.</summary>
  public Task<ShellMenuView> MenuAsync(string[] paths, string folder) => Task.Run(async () => {
    var error = ShellMenuRules.PathsProblem(paths, folder);
    if (error != null) throw new ArgumentException(error);
    Helper helper;
    lock (gate) helper = Ready();
    var reply = await Send(helper, new ShellMenuRequest { Op = "menu", Paths = paths, Folder = folder }, MenuLimit);
    // The view keeps its helper because the menu and item ids only mean something in that process.
    return new ShellMenuView(helper, reply.Menu!, reply.Items!, reply.Hidden!);
  });

  /// <summary>The offers for a new item in a folder.</summary>
  public Task<ShellMenuView> NewMenuAsync(string folder) => Task.Run(async () => {
    // New items need a fully qualified folder outside the recycle area.
    if (!Path.IsPathFullyQualified(folder) || RecyclePaths.IsInternal(folder))
      throw new ArgumentException("New items go into a folder on a drive.");
    Helper helper;
    lock (gate) helper = Ready();
    var reply = await Send(helper, new ShellMenuRequest { Op = "new", Folder = folder }, MenuLimit);
    return new ShellMenuView(helper, reply.Menu!, reply.Items!, reply.Hidden!);
  });

  /// <summary>
  /// Run a command from a menu. It has no deadline: a command may take as long as it needs.
  /// </summary>
  public Task InvokeAsync(ShellMenuView view, int command, (int X, int Y) at, bool shift, bool ctrl, nint owner) {
    var helper = (Helper)view.Helper;
    // Menu handles live inside the helper that built them, so a menu cannot be invoked once that
    // process has gone.
    if (helper.Exited) return Task.FromException(new InvalidOperationException("That menu has closed; open it again."));
    // Let the helper bring the command's windows to the front.
    ShellMenuClient.AllowSetForegroundWindow(helper.Id);
    return Task.Run(() => Send(helper, new ShellMenuRequest { Op = "invoke", Menu = view.Menu, Command = command,
      X = at.X, Y = at.Y, Shift = shift, Ctrl = ctrl, Owner = owner }, null, blocking: true));
  }

  /// <summary>Show a whole menu from the helper and return what was picked.</summary>
  public Task<string?> PopupAsync(string[] paths, string folder, bool extended, (int X, int Y) at, nint owner) =>
    Task.Run(async () => {
    var error = ShellMenuRules.PathsProblem(paths, folder);
    if (error != null) throw new ArgumentException(error);
    Helper helper;
    lock (gate) helper = Ready();
    ShellMenuClient.AllowSetForegroundWindow(helper.Id);
    var reply = await Send(helper, new ShellMenuRequest { Op = "popup", Paths = paths, Folder = folder,
      Extended = extended, X = at.X, Y = at.Y, Owner = owner }, null, blocking: true);
    return reply.Picked;
  });

  /// <summary>Let go of a staged menu that was never invoked. Fire and forget: if the
  /// helper is gone the handles went with it.</summary>
  public void Release(ShellMenuView view) {
    var helper = (Helper)view.Helper;
    // If input is already closed, a release request cannot be written, and the helper will drop
    // its handles when it ends.
    if (helper.Exited || helper.InputClosed) return;
    Task.Run(async () => {
      try {
        await Send(helper, new ShellMenuRequest { Op = "release", Menu = view.Menu }, TimeSpan.FromSeconds(5));
      } catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or IOException) { }
    });
  }

  /// <summary>Ask the helper to misbehave on demand, so tests can see recovery.</summary>
  internal Task MisbehaveForTestsAsync(string how) => Task.Run(async () => {
    Helper helper;
    lock (gate) helper = Ready();
    await Send(helper, new ShellMenuRequest { Op = how }, MenuLimit);
  });

  /// <summary>The helper to use, respawning one that is missing or stuck. Caller holds gate.</summary>
  Helper Ready() {
    var h = current;
    // Reuse the current helper only while it is alive, not retired and not running a blocking
    // invoke or popup. A helper showing a modal menu or command cannot be trusted to answer a new
    // menu promptly, so it is replaced instead.
    if (h is { Exited: false, Retired: false } && Volatile.Read(ref h.Blocking) == 0) return h;
    // A live helper that is retired or blocking keeps running to finish its work, but it now
    // counts against BusyLimit until it exits.
    if (h is { Exited: false }) Retire(h);
    current = null;
    // Only live helpers count toward the cap. With BusyLimit 4, four stuck helpers refuse a fifth,
    // and one exiting frees a slot.
    busy.RemoveAll(h => h.Exited);
    if (busy.Count >= BusyLimit) throw new InvalidOperationException(
      "Windows is still busy with earlier menu commands. Finish or close them first.");
    return current = Start();
  }

  Helper Start() {
    // The current executable with a mode argument rather than a sibling file: a published
    // single file bundles its assemblies, so there is no path to the program's own code.
    var info = new ProcessStartInfo(Environment.ProcessPath
      ?? throw new InvalidOperationException("BrariVo cannot find its own program file."))
    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
      StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false) };
    info.ArgumentList.Add("--shell-menu-host");
    // The test variable is removed otherwise, so a value inherited from BrariVo's own environment
    // cannot switch the helper into test mode.
    if (AllowFailureForTests) info.Environment["BRARIVO_SHELL_MENU_TEST"] = "1";
    else info.Environment.Remove("BRARIVO_SHELL_MENU_TEST");
    var process = Process.Start(info) ?? throw new InvalidOperationException("Windows' menu helper did not start.");
    var helper = new Helper { Process = process, Input = process.StandardInput, Id = process.Id };
    // Each request is flushed at once, because the helper reads it line by line and a buffered
    // request would never be answered.
    helper.Input.AutoFlush = true;
    // One request per line: a fixed newline keeps the framing the same as the helper's line reader
    // expects.
    helper.Input.NewLine = "\n";
    new Thread(() => Read(helper)) { IsBackground = true, Name = "Shell menu replies" }.Start();
    return helper;
  }

  /// <summary>Route each reply to whoever is waiting on it, in whatever order they finish.</summary>
  void Read(Helper helper) {
    try {
      string? line;
      while ((line = helper.Process.StandardOutput.ReadLine()) != null) {
        ShellMenuReply? reply;
        // A line that is not valid JSON is skipped rather than ending the reader, so stray output
        // cannot stop replies from reaching later requests.
        try { reply = JsonSerializer.Deserialize<ShellMenuReply>(line, ShellMenuRules.Json); }
        catch (JsonException) { continue; }
        // A reply whose sequence number is no longer pending is dropped, for example one arriving
        // after its request was given up.
        if (reply != null && helper.Pending.TryRemove(reply.Seq, out var waiting)) waiting.TrySetResult(reply);
      }
    } catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
    // Exited is set before pending requests are failed, so nothing hands out or releases through
    // this helper while it is being torn down.
    helper.Exited = true;
    foreach (var waiting in helper.Pending.Values)
      waiting.TrySetException(new InvalidOperationException(Stopped));
    helper.Pending.Clear();
    lock (gate) {
      busy.Remove(helper);
      // Clear current only if it is still this helper. A replacement may already have taken its
      // place.
      if (ReferenceEquals(current, helper)) current = null;
    }
    // Dispose may throw if the process object is already unusable; the helper is finished either
    // way.
    try { helper.Process.Dispose(); } catch (InvalidOperationException) { }
  }

  /// <summary>Stop handing a helper out, count it against the cap until it exits, and
  /// close its input once nothing is in flight.</summary>
  void Retire(Helper helper) {
    helper.Retired = true;
    if (!busy.Contains(helper)) busy.Add(helper);
    Finish(helper);
  }

  /// <summary>Close a retired helper's input once nothing is in flight, so the process ends.</summary>
  static void Finish(Helper helper) {
    if (!helper.Retired) return;
    // While requests are outstanding or a blocking command is running, the input stays open so the
    // helper can finish them. Closing stdin is what lets the helper process end.
    if (!helper.Pending.IsEmpty || Volatile.Read(ref helper.Blocking) > 0) return;
    // Locking on the helper makes the InputClosed check and the close happen once, even when
    // several threads finish at the same moment.
    lock (helper) {
      if (helper.InputClosed) return;
      helper.InputClosed = true;
      try { helper.Input.Close(); }
      catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }
  }

  /// <summary>Retire the current helper once it has gone unused for IdleLimit.</summary>
  void LetGoIdle() {
    lock (gate) {
      var h = current;
      if (h == null || h.Exited) return;
      // The timer fires once a minute, so with IdleLimit at 10 minutes a helper last used at 12:00
      // is retired by about 12:11 at the latest.
      if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref h.LastUseTicks), DateTimeKind.Utc) < IdleLimit) return;
      // A request still in flight keeps the helper however old its last use is.
      if (!h.Pending.IsEmpty) return;
      Retire(h);
      current = null;
    }
  }

  sealed class Helper {
    public required Process Process;
    public required StreamWriter Input;
    public int Blocking;
    public int Seq;
    // A retired helper ends once idle instead of being reused.
    public volatile bool Retired, Exited, InputClosed;
    public int Id { get; init; }
    public readonly ConcurrentDictionary<int, TaskCompletionSource<ShellMenuReply>> Pending = new();
    public long LastUseTicks = DateTime.UtcNow.Ticks;
  }

  /// <summary>The shared instance.</summary>
  public static ShellMenuClient Shared { get; } = new();
  /// <summary>A point in screen pixels.</summary>
  [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
  [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT point);
  [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);
  /// <summary>
  /// When the cursor position cannot be read, the result is (0, 0).
  /// </summary>
  public static (int X, int Y) Cursor() { return GetCursorPos(out var p) ? (p.X, p.Y) : (0, 0); }
}
