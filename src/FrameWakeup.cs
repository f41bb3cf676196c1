using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BrariVo;

/// <summary>
/// A one-shot deadline that calls back on a thread-pool thread, without blocking the UI thread.
/// On Windows it is a high-resolution waitable timer (plain resolution before Windows 10 1803);
/// each Arm replaces the pending deadline, so at most one wake-up is outstanding. Where kernel32
/// is not there, a managed timer stands in.
/// </summary>
public sealed class FrameWakeup : IDisposable
{
    private const uint CreateWaitableTimerHighResolution = 0x2, TimerAllAccess = 0x1F0003;
    private readonly Action wake;
    private readonly WaitHandle? timer;
    private readonly RegisteredWaitHandle? registration;
    private readonly System.Threading.Timer? fallback;
    private volatile bool disposed;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period, IntPtr completion,
        IntPtr argument, [MarshalAs(UnmanagedType.Bool)] bool resume);

    public FrameWakeup(Action wake)
    {
        this.wake = wake;
        SafeWaitHandle? handle = null;
        try
        {
            // An auto-reset (synchronization) timer: each expiry releases one wait.
            handle = CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
            if (handle.IsInvalid) handle = CreateWaitableTimerExW(IntPtr.Zero, null, 0, TimerAllAccess);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        if (handle is { IsInvalid: false })
        {
            timer = new TimerHandle(handle);
            registration = ThreadPool.RegisterWaitForSingleObject(timer, (_, _) => Fire(), null, Timeout.Infinite, false);
        }
        else fallback = new System.Threading.Timer(_ => Fire());
    }

    /// <summary>Calls back once, seconds from now; at least 100 ns ahead.</summary>
    public void Arm(double seconds)
    {
        if (disposed) return;
        if (timer != null)
        {
            // A negative due time is relative, in 100 ns units.
            long due = -Math.Max(1, (long)(seconds * 10_000_000));
            SetWaitableTimer(timer.SafeWaitHandle, ref due, 0, IntPtr.Zero, IntPtr.Zero, false);
        }
        else fallback!.Change(Math.Max(0, (long)Math.Ceiling(seconds * 1000)), Timeout.Infinite);
    }

    private void Fire()
    {
        if (!disposed) wake();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        registration?.Unregister(null);
        timer?.Dispose();
        fallback?.Dispose();
    }

    /// <summary>Lets the thread pool wait on the native timer handle.</summary>
    private sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }
}
