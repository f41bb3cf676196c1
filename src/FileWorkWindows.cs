using System.Runtime.InteropServices;

namespace BrariVo;

/// <summary>
/// The Windows file-operation windows (progress, conflict and confirmation questions) that the
/// shell shows for this process's file work, owned directly or through other windows by the
/// hidden dialog owner. They count only while file work is running.
/// </summary>
internal static class FileWorkWindows
{
    private const uint GW_OWNER = 4;
    private const int SW_RESTORE = 9;
    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);

    /// <summary>The visible file-work windows, topmost first, or none while no file work runs.</summary>
    internal static nint[] Find(nint owner, bool working)
    {
        if (!working || owner == 0) return [];
        var found = new List<nint>();
        EnumWindows((window, _) =>
        {
            if (IsFileWork(window, owner, true)) found.Add(window);
            return true;
        }, 0);
        return [.. found];
    }

    internal static bool IsFileWork(nint window, nint owner, bool working)
    {
        if (!working || window == 0 || owner == 0 || window == owner || !IsWindowVisible(window)) return false;
        GetWindowThreadProcessId(window, out uint process);
        if (process != (uint)Environment.ProcessId) return false;
        // The owner chain is followed at most 16 steps; a cycle ends the walk.
        var seen = new HashSet<nint>();
        for (nint step = GetWindow(window, GW_OWNER); step != 0 && seen.Count < 16 && seen.Add(step); step = GetWindow(step, GW_OWNER))
            if (step == owner) return true;
        return false;
    }

    internal static void BringForward(nint window)
    {
        if (IsIconic(window)) ShowWindow(window, SW_RESTORE);
        SetForegroundWindow(window);
    }
}
