using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace BrariVo;

public sealed partial class MainForm
{
    private sealed partial class WindowWiring
    {
        public MainForm form = null!;
        public ApplicationHost? host;
        public WorkspaceWindowRecord? record;
    }

    private WindowWiring? wiring;
    private MouseRelay? relay;

    /// <summary>The window's own handlers, made once this window, its host and record are known.</summary>
    private WindowWiring Wiring => wiring ??= new WindowWiring { form = this, host = applicationHost, record = windowRecord };

    /// <summary>The wheel goes through the same relay as a scripted run's pointer: real wheel
    /// turns are dropped while an exercise drives the window.</summary>
    private MouseRelay Relay => relay ??= new MouseRelay { scripted = scriptedInput, wiring = Wiring };

    private void OnKeyDown(object? sender, KeyEventArgs e) => Wiring.OnKeyDown(sender, e);
    private void OnKeyUp(object? sender, KeyEventArgs e) => Wiring.OnKeyUp(sender, e);
    private void OnKeyPress(object? sender, KeyPressEventArgs e) => Wiring.OnKeyPress(sender, e);
    private void OnMouseWheel(object? sender, MouseEventArgs e) => Relay.Wheel(sender, e);
    private void OnDpiChanged(object? sender, DpiChangedEventArgs e) => Wiring.OnDpiChanged(sender, e);

    /// <summary>Follows the window's DPI changes. Mono's Windows Forms has no DpiChanged (nor
    /// DeviceDpi): a method naming them can't load there, so the window keeps Mono's one DPI.</summary>
    private void FollowDpi()
    {
        try { FollowDpiChanges(); }
        catch (TypeLoadException) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FollowDpiChanges() => DpiChanged += OnDpiChanged;

    private static bool noDeviceDpi;

    /// <summary>The DPI of the control's display; 96, the one Mono's Windows Forms lays out at,
    /// where it has no DeviceDpi.</summary>
    internal static int DeviceDpiOf(Control control)
    {
        if (!noDeviceDpi)
            try { return ControlDeviceDpi(control); }
            catch (MissingMethodException) { noDeviceDpi = true; }
        return 96;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int ControlDeviceDpi(Control control) => control.DeviceDpi;

    /// <summary>The DPI of the window's display (<see cref="DeviceDpiOf"/>).</summary>
    internal new int DeviceDpi => DeviceDpiOf(this);

    /// <summary>A standalone window's heartbeat: with no host to do it, the window shows the
    /// Recycle Bin it wants and draws what changed.</summary>
    private void Tick()
    {
        if (closing || IsDisposed) return;
        session.Application.Recycling.Show(ui.WantsRecycleBin);
        DrawFrame(true);
    }

    /// <summary>Ctrl+O and the map's Open: a folder to map, opened once the picker closes.</summary>
    private void ChooseFolder() => PickFolder("Choose a folder to map", OpenFolder);

    /// <summary>Browse… in a folder operation; the chosen folder goes back to the operation.</summary>
    private void ChooseOperationFolder(Action<string> open) => PickFolder("Choose a folder", folder =>
    {
        open(folder);
        return Task.CompletedTask;
    });

    /// <summary>Something waits on the person (an MCP client asks first): the taskbar button
    /// flashes until the window comes forward, and the question is drawn.</summary>
    private void Attention()
    {
        if (closing || IsDisposed || !IsHandleCreated) return;
        if (!windowActive)
        {
            const uint FlashAll = 3, FlashUntilForeground = 12;
            var flash = new FlashInfo
            {
                Size = (uint)Marshal.SizeOf<FlashInfo>(),
                Window = Handle,
                Flags = FlashAll | FlashUntilForeground
            };
            try { FlashWindowEx(ref flash); }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
            {
                // No Windows taskbar here; the question still shows in the window.
            }
        }
        WakeFrame(false);
    }

    private nint UploadImage(int width, int height, byte[] rgba)
    {
        if (renderer is null) return 0;
        renderer.ActivateContext();
        return renderer.RegisterImage(width, height, rgba);
    }

    private void ReleaseImage(nint id)
    {
        if (renderer is null) return;
        renderer.ActivateContext();
        renderer.ReleaseImage(id);
    }

    private void PerformQuit() => Wiring.Exit();

    private void DeleteAllData() => Wiring.ExitDeletingData();

    /// <summary>Once a minute while statistics are on: what is in use now is counted, and what is
    /// kept is offered to the report server.</summary>
    private async Task SaveUsageAsync()
    {
        if (closing) return;
        ObserveUsage();
        try { await usage.SendPendingAsync(reports.Server, null, lifetime.Token); }
        catch (OperationCanceledException)
        {
            // The window is closing; what was not sent stays kept for the next session.
        }
    }

    /// <summary>Overhead in the TreeV camera menu: look straight down, keeping position and zoom.
    /// Only the TreeV hierarchy has it, so other views keep their angle.</summary>
    private void OverheadView()
    {
        if (ui.FilesystemView != FilesystemViewMode.TreeV) return;
        Wiring.LookDown();
    }

    /// <summary>After a tab change: the tab's own six-value camera, or the opening-frame fit when it
    /// has none, and the last live scene seen for it (or the held one while frozen).</summary>
    private void LoadCameraForCurrentView()
    {
        treeVRootFramePending = null;
        WorkspaceTab tab = ui.ActiveTab;
        float[]? restored = tab.Camera;
        if (restored is { Length: 6 })
        {
            camera.Target = new Vector3(restored[0], restored[1], restored[2]);
            camera.Scale = restored[3];
            camera.Azimuth = restored[4];
            camera.Elevation = restored[5];
            restoringCamera = initialFit = true;
            tabOpeningFrame = false;
        }
        else
        {
            restoringCamera = initialFit = false;
            tabOpeningFrame = true;
        }
        SceneSnapshot? target = ui.Frozen ? ui.HeldScene : lastLiveScene.GetValueOrDefault(tab.Id);
        if (target != null)
        {
            float now = (float)session.ElapsedSeconds;
            processMotion.SetTarget(target, now);
            processMotion.Rebase(now);
            if (ui.Frozen) frozenElapsed = previousFrame;
            scene = processMotion.Display;
            sceneUploadPending = true;
            ui.UpdateScene(scene);
        }
        presentedFilesystemView = ui.FilesystemView;
        CameraChanged();
    }

    /// <summary>The history arrows follow the tab now shown.</summary>
    private void ResetNavigation() => LoadNavigation(ui.ActiveTab);

    /// <summary>A standalone window answers MCP clients itself; under a host, the host does.</summary>
    private void StartMcpLink()
    {
        mcpLink = new McpLinkServer(() => settings.McpLevel, HandleMcpRequest, null,
            (request, reason) =>
            {
                if (closing || !IsHandleCreated) return;
                try { BeginInvoke(() => ui.McpRefused(request.Client, request.Tool, reason)); }
                catch (InvalidOperationException)
                {
                    // The handle went between the check and the call; there is no history left to note in.
                }
            });
        mcpLink.Start();
    }

    /// <summary>A host forwards a window tool call here; it runs as the window's own would.</summary>
    internal Task<object?> AnswerForHostAsync(McpLink.Request request, CancellationToken token) =>
        HandleMcpRequest(request, token);

    /// <summary>What a window tool call acts on: this window's interface, and how a folder is shown
    /// on its map (as a step in its history).</summary>
    private (CompactUi Ui, Action<string> Focus) Session() => (ui, NavigateTo);

    /// <summary>Key messages that the keyboard itself sends (WM_KEYDOWN through WM_SYSDEADCHAR).</summary>
    private static bool IsRealKeyboardMessage(Message m) => m.Msg is >= 0x0100 and <= 0x0109;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string deviceName, int modeNumber, byte[] devMode);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out NativeMessage message, nint window, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint window);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
}
