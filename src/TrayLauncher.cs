using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace BrariVo;

/// <summary>
/// Starts the index's tray icon in users' sessions. The service runs as the local system account in a
/// session of its own, so it starts the tray with the signed-in user's token on that user's desktop.
/// </summary>
internal static class TrayLauncher
{
    private const int WtsActive = 0;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SessionInfo
    {
        public uint SessionId;
        public string WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint session, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory, ref StartupInfo startup,
        out ProcessInformation process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>The sessions a user is signed in to and connected to.</summary>
    public static uint[] ActiveSessions()
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var sessions, out var count)) throw new Win32Exception();
        try
        {
            var size = Marshal.SizeOf<SessionInfo>();
            return [.. Enumerable.Range(0, count)
                .Select(i => Marshal.PtrToStructure<SessionInfo>(sessions + i * size))
                .Where(s => s.State == WtsActive).Select(s => s.SessionId)];
        }
        finally { WTSFreeMemory(sessions); }
    }

    /// <summary>
    /// Starts "<paramref name="executable"/> --tray" in <paramref name="session"/> as its signed-in user,
    /// when that user is one of the accounts the service serves. False when the session has no user, one
    /// not among <paramref name="users"/>, or Windows refuses the start; the tray itself keeps to one
    /// icon per session.
    /// </summary>
    public static bool Launch(uint session, IEnumerable<string> users, string executable)
    {
        // A session without a signed-in user has no token to start anything with.
        if (!WTSQueryUserToken(session, out var token)) return false;
        try
        {
            using (var identity = new WindowsIdentity(token))
                if (identity.User?.Value is not { } user || !users.Contains(user, StringComparer.OrdinalIgnoreCase)) return false;
            // Without the user's own environment the tray would see the service's folders.
            if (!CreateEnvironmentBlock(out var environment, token, false)) return false;
            try
            {
                var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
                if (!CreateProcessAsUser(token, executable, new StringBuilder("\"" + executable + "\" --tray"), IntPtr.Zero, IntPtr.Zero, false,
                        CreateUnicodeEnvironment, environment, Path.GetDirectoryName(executable), ref startup, out var process))
                    return false;
                CloseHandle(process.hThread);
                CloseHandle(process.hProcess);
                return true;
            }
            finally { DestroyEnvironmentBlock(environment); }
        }
        finally { CloseHandle(token); }
    }
}
