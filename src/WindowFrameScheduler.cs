using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BrariVo;

/// <summary>A private message-only window that runs frame draws from the message loop,
/// yielding once to pending input before drawing.</summary>
internal sealed class WindowFrameScheduler : NativeWindow, IDisposable
{
    /// <summary>
    /// A private message number in the application range above 0x8000.
    /// </summary>
    const int FrameMessage = 0x8000 + 125;
    private readonly Action draw;
    private readonly nint endpoint;
    private readonly FrameWakeup yieldWake;
    /// <summary>
    /// Set where the system has no message-only windows (Mono): frames are then posted to the
    /// message loop's synchronization context instead of this window.
    /// </summary>
    private readonly SynchronizationContext? loop;
    private int pending, disposed;

    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, int message, nint w, nint l);
    [DllImport("user32.dll")] private static extern uint GetQueueStatus(uint flags);

    internal WindowFrameScheduler(Action draw)
    {
        this.draw = draw;
        // Parent -3 makes this a message-only window, which is never shown and only receives
        // posted messages.
        try { CreateHandle(new CreateParams { Caption = "BrariVo frame scheduling", Parent = (nint)(-3) }); }
        // Mono's windowing can't make a message-only window and throws.
        catch (NullReferenceException) { loop = SynchronizationContext.Current; }
        endpoint = Handle;
        yieldWake = new(() => Request());
    }

    internal void Request()
    {
        // The pending flag collapses many requests into one posted message until that message
        // runs.
        if (Volatile.Read(ref disposed) != 0 || Interlocked.Exchange(ref pending, 1) != 0) return;
        if (loop != null) loop.Post(_ => Frame(), null);
        // If posting fails the flag is cleared, otherwise no later request could post again.
        else if (!PostMessage(endpoint, FrameMessage, 0, 0)) Volatile.Write(ref pending, 0);
    }

    protected override void WndProc(ref Message message)
    {
        if (message.Msg == FrameMessage)
        {
            Frame();
            return;
        }
        base.WndProc(ref message);
    }

    private void Frame()
    {
        // Cleared before drawing so a request made during the draw queues another frame.
        Volatile.Write(ref pending, 0);
        if (Volatile.Read(ref disposed) == 0)
        {
            // Do not starve keyboard, wheel, minimise or close messages by priming animation.
            // A loop without user32 (Mono) takes its posted frames in turn with its input.
            if (loop == null && (GetQueueStatus(0x1cb7) & 0xffff0000) != 0) yieldWake.Arm(0.001);
            else draw();
        }
    }

    public void Dispose()
    {
        // The exchange makes Dispose run once even when called again.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        yieldWake.Dispose();
        DestroyHandle();
    }
}
