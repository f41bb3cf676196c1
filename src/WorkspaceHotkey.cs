/*
 * Turns a text binding into a global keyboard shortcut that calls a callback. Apply first tears
 * down any earlier registration, parses the binding, and registers it on a hidden message-only
 * window. Only when registration fails for exactly Win+S does it start a dedicated thread running
 * a low-level keyboard hook. That hook swallows the S press and posts a private message back to
 * the window. WndProc runs the callback on the window's thread for both paths, and Stop or Dispose
 * end the hook thread by posting it a quit message. Status always holds a user-facing description
 * of the outcome.
 */
namespace BrariVo;

using System.Runtime.InteropServices;
using System.Windows.Forms;

internal sealed class WorkspaceHotkey : NativeWindow, IDisposable
{
    private const int HotkeyId = 1;
    /// <summary>
    /// WM_APP plus an offset. This private message is posted by the hook thread to the window.
    /// </summary>
    private const int InvokeMessage = 0x8000 + 0x7C;

    private readonly Action invoked;
    private Thread? hookThread;
    private uint hookThreadId;
    private nint hook;
    private HookProc? procedure;
    /// <summary>
    /// Set to 1 while the callback runs, so shortcut messages arriving during the callback (for
    /// example from a nested message loop) are dropped instead of re-entering it.
    /// </summary>
    private int pending;
    private bool disposed;
    private bool active;
    public string Status { get; private set; } = "Off";

    public WorkspaceHotkey(Action invoked)
    {
        this.invoked = invoked;
        try
        {
            // A parent of -3 (HWND_MESSAGE) creates a message-only window. It receives posted
            // messages but is never shown.
            CreateHandle(new CreateParams
            {
                Caption = "BrariVo workspace shortcut",
                Parent = (nint)(-3)
            });
        }
        // Mono's windowing can't make a message-only window and throws; without the window (and
        // user32) no shortcut can be registered, which Apply reports.
        catch (NullReferenceException) { }
    }

    public void Apply(string binding, bool enabled)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Stop runs first so an earlier hotkey or hook thread never remains active alongside the
        // new binding.
        Stop();
        if (!enabled)
        {
            Status = "Off";
            return;
        }
        if (!TryParse(binding, out uint modifiers, out uint key))
        {
            Status = "Choose modifiers and a key, for example Win+S or Ctrl+Alt+S.";
            return;
        }
        if (Handle == nint.Zero)
        {
            Status = binding + " is unavailable (this system has no global shortcuts).";
            return;
        }
        // 0x4000 is MOD_NOREPEAT, so holding the keys down fires once rather than on every
        // auto-repeat.
        if (RegisterHotKey(Handle, HotkeyId, modifiers | 0x4000, key))
        {
            active = true;
            Status = binding + " active";
            return;
        }
        // The hook fallback applies only when modifiers are Win alone (0x8) and the key is S
        // (0x53). Every other failed binding is just reported.
        if (modifiers != 0x8 || key != 0x53)
        {
            Status = binding + " is unavailable (already used or reserved).";
            return;
        }

        using ManualResetEventSlim ready = new();
        string? error = null;
        nint endpoint = Handle;
        hookThread = new Thread(() =>
        {
            // The thread id is stored so Stop can post WM_QUIT to this thread.
            hookThreadId = GetCurrentThreadId();
            // Modifier state is seeded from the physical keys, because the hook sees only
            // transitions that happen after it is installed.
            bool leftWin = Down(Keys.LWin);
            bool rightWin = Down(Keys.RWin);
            bool control = Down(Keys.LControlKey) || Down(Keys.RControlKey);
            bool shift = Down(Keys.LShiftKey) || Down(Keys.RShiftKey);
            bool alt = Down(Keys.LMenu) || Down(Keys.RMenu);
            bool swallowing = false;
            // Tracks left and right modifier codes separately, so releasing one of two held Ctrl
            // keys still leaves control true.
            HashSet<uint> held = [];
            foreach (Keys pressed in new[] { Keys.LControlKey, Keys.RControlKey, Keys.LShiftKey, Keys.RShiftKey, Keys.LMenu, Keys.RMenu })
            {
                if (Down(pressed)) held.Add((uint)pressed);
            }

            procedure = (code, message, data) =>
            {
                // A negative code must be passed on unprocessed.
                if (code < 0) return CallNextHookEx(nint.Zero, code, message, data);
                KeyboardInput input = Marshal.PtrToStructure<KeyboardInput>(data);
                // Events carrying MaskMarker were injected by SendMask. They pass through without
                // changing any tracked state.
                if (input.Extra == MaskMarker)
                    return CallNextHookEx(nint.Zero, code, message, data);
                // 0x100 is WM_KEYDOWN and 0x104 is WM_SYSKEYDOWN. Every other message counts as a
                // release.
                bool down = message == 0x100 || message == 0x104;
                if (input.Key == 0x5B) leftWin = down;
                else if (input.Key == 0x5C) rightWin = down;
                else if (input.Key is >= 0xA0 and <= 0xA5)
                {
                    if (down) held.Add(input.Key);
                    else held.Remove(input.Key);
                    control = held.Contains(0xA2) || held.Contains(0xA3);
                    shift = held.Contains(0xA0) || held.Contains(0xA1);
                    alt = held.Contains(0xA4) || held.Contains(0xA5);
                }
                if (input.Key == 0x53)
                {
                    // Once an S press has been swallowed, its auto-repeats and its release are
                    // swallowed too, until the release clears the flag.
                    if (swallowing)
                    {
                        if (!down) swallowing = false;
                        return (nint)1;
                    }
                    // Only plain Win+S triggers the shortcut. Win+Shift+S, for example, passes
                    // through untouched.
                    if (down && (leftWin || rightWin) && !control && !shift && !alt)
                    {
                        swallowing = true;
                        // Injects a tagged left Ctrl press and release, which places a Ctrl event
                        // between the Win press and the Win release.
                        SendMask();
                        // The hook posts instead of calling the callback, so the callback runs on
                        // the window's thread and the hook returns quickly.
                        PostMessage(endpoint, InvokeMessage, nint.Zero, nint.Zero);
                        // A nonzero return stops the key from reaching other applications.
                        return (nint)1;
                    }
                }
                return CallNextHookEx(nint.Zero, code, message, data);
            };

            try
            {
                // PeekMessage creates this thread's message queue, so Stop's PostThreadMessage has
                // a queue to land in.
                PeekMessage(out NativeMessage _, nint.Zero, 0, 0, 0);
                // Type 13 is WH_KEYBOARD_LL, and thread 0 makes the hook global. Its callbacks are
                // delivered through this thread's message loop.
                hook = SetWindowsHookEx(13, procedure, GetModuleHandle(null), 0);
                if (hook == nint.Zero)
                    error = "Windows refused Win+S (" + Marshal.GetLastWin32Error() + ").";
                // ready is set on both success and failure, after error is assigned, so Apply
                // never waits forever and always sees the outcome.
                ready.Set();
                if (hook == nint.Zero) return;
                while (true)
                {
                    int result = GetMessage(out NativeMessage message, nint.Zero, 0, 0);
                    // GetMessage returns 0 for WM_QUIT and -1 on error, and both end the loop.
                    if (result <= 0) break;
                    TranslateMessage(ref message);
                    DispatchMessage(ref message);
                }
            }
            finally
            {
                if (hook != nint.Zero) UnhookWindowsHookEx(hook);
                hook = nint.Zero;
            }
        })
        { IsBackground = true, Name = "BrariVo workspace shortcut" };
        hookThread.Start();
        // Apply blocks until the hook has been installed or has failed.
        ready.Wait();
        active = error is null;
        Status = error ?? "Win+S active while BrariVo runs";
    }

    protected override void WndProc(ref Message m)
    {
        // 0x0312 is WM_HOTKEY, which comes from the registered hotkey path.
        if (m.Msg == 0x0312 || m.Msg == InvokeMessage)
        {
            // The active check drops messages that were already queued before Stop cleared it.
            if (active && !disposed && Interlocked.Exchange(ref pending, 1) == 0)
            {
                try { invoked(); }
                finally { Volatile.Write(ref pending, 0); }
            }
            return;
        }
        base.WndProc(ref m);
    }

    internal static bool TryParse(string value, out uint modifiers, out uint key)
    {
        modifiers = key = 0;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64) return false;
        foreach (string part in value.Split('+'))
        {
            string token = part.Trim();
            // These are the RegisterHotKey modifier bits: Alt 1, Ctrl 2, Shift 4, Win 8. For
            // example, "Ctrl+Alt+S" gives modifiers 0x3 and key 0x53.
            uint next = token.ToLowerInvariant() switch { "ctrl" or "control" => 0x2, "alt" => 0x1, "shift" => 0x4, "win" or "windows" => 0x8, _ => 0 };
            if (next != 0)
            {
                // A repeated modifier such as "Ctrl+control+S" is rejected.
                if ((modifiers & next) is not 0) return false;
                modifiers |= next;
                continue;
            }
            // A second non-modifier key is rejected.
            if (key is not 0) return false;
            // A single digit maps to its virtual-key code (0x30 + digit), because parsing "5" as
            // an enum would give the value 5. Other tokens that start with a digit become 0. Names
            // parse case-insensitively, so "s" gives Keys.S.
            Keys parsed = token.Length is 1 && token[0] is >= '0' and <= '9'
                ? (Keys)(0x30 + (token[0] - '0'))
                : token.Length > 0 && !char.IsDigit(token[0]) ? Enum.TryParse<Keys>(token, true, out parsed) ? parsed : 0 : 0;
            // Rejects modifier keys used as the main key, undefined values, and codes outside
            // 0x08–0xFF, such as combined flags like Keys.Control.
            if (!Enum.IsDefined(parsed) || parsed is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin or >= Keys.LShiftKey and <= Keys.RMenu || (int)parsed is < 0x08 or > 0xFF) return false;
            key = (uint)parsed;
        }
        // Both parts are required, so "Ctrl" alone or "S" alone fails.
        return modifiers is not 0 && key is not 0;
    }

    private void Stop()
    {
        // Clearing active first makes WndProc ignore any late messages.
        active = false;
        // Without the window nothing was registered or hooked.
        if (Handle == nint.Zero) return;
        UnregisterHotKey(Handle, HotkeyId);
        if (hookThread is null) return;
        // 0x0012 is WM_QUIT, which ends the hook thread's GetMessage loop. Join then waits until
        // the hook has been removed.
        PostThreadMessage(hookThreadId, 0x0012, nint.Zero, nint.Zero);
        hookThread.Join();
        hookThread = null;
        // The delegate stays referenced in this field while the hook is installed, so native code
        // never calls a collected delegate.
        procedure = null;
    }

    public void Dispose()
    {
        if (disposed) return;
        Stop();
        disposed = true;
        DestroyHandle();
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is currently down.
    /// </summary>
    private static bool Down(Keys key) => (GetAsyncKeyState((int)key) & 0x8000) is not 0;

    /// <summary>
    /// Tags injected events so the hook can recognise and skip its own input.
    /// </summary>
    private static readonly nuint MaskMarker = 0x53434350;

    private static void SendMask()
    {
        // Type 1 is INPUT_KEYBOARD, 0xA2 is left Ctrl, and flag 0x2 marks the key-up event.
        Input[] masks = [
            new Input { Type = 1, Data = new KeyData { Key = 0xA2, Extra = MaskMarker } },
            new Input { Type = 1, Data = new KeyData { Key = 0xA2, Flags = 0x2, Extra = MaskMarker } }
        ];
        SendInput(2, masks, Marshal.SizeOf<Input>());
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public uint Key; public uint Scan; public uint Flags; public uint Time; public nuint Extra; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Union; public KeyData Data { set => Union.Keyboard = value; } }
    /// <summary>
    /// The union includes the larger mouse layout, so Marshal.SizeOf&lt;Input&gt; matches the
    /// native INPUT size that SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)] private struct InputUnion { [FieldOffset(0)] public KeyData Keyboard; [FieldOffset(0)] public MouseData Mouse; }
    [StructLayout(LayoutKind.Sequential)] private struct KeyData { public ushort Key; public ushort Scan; public uint Flags; public uint Time; public nuint Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct MouseData { public int X; public int Y; public uint Data; public uint Flags; public uint Time; public nuint Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct NativeMessage { public nint Window; public uint Message; public nuint W; public nint L; public uint Time; public System.Drawing.Point Point; public uint Private; }
    private delegate nint HookProc(int code, nint message, nint data);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint window, int id);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int type, HookProc callback, nint module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, int message, nint w, nint l);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint thread, uint message, nint w, nint l);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern int GetMessage(out NativeMessage message, nint window, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out NativeMessage message, nint window, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref NativeMessage message);
    [DllImport("user32.dll")] private static extern nint DispatchMessage(ref NativeMessage message);
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? module);
}
