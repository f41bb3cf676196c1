using Microsoft.Win32;

namespace BrariVo;

/// <summary>
/// Whether Windows restricts which programs may start, as AppLocker's executable rules or Software
/// Restriction Policies do. Where one is enforced, opening a program or a linked folder from
/// BrariVo may be refused by Windows rather than by BrariVo, and the first window says so once.
/// Read once at startup from the machine policy.
/// </summary>
internal sealed record ProcessLaunchPolicy(bool Enforced, string Summary)
{
    private const string AppLockerExe = @"SOFTWARE\Policies\Microsoft\Windows\SrpV2\Exe";
    private const string Safer = @"SOFTWARE\Policies\Microsoft\Windows\Safer\CodeIdentifiers";

    internal static ProcessLaunchPolicy Read()
    {
        try
        {
            using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            // AppLocker: EnforcementMode 1 enforces the executable rules, 0 only audits them.
            using (RegistryKey? appLocker = machine.OpenSubKey(AppLockerExe))
                if (appLocker?.GetValue("EnforcementMode") is int mode)
                    return mode == 1 ? new(true, "AppLocker enforces which programs may start")
                        : new(false, "AppLocker audits program starts only");
            // Software Restriction Policies: a default level of 0 disallows every program the rules
            // do not allow.
            using (RegistryKey? restriction = machine.OpenSubKey(Safer))
                if (restriction?.GetValue("DefaultLevel") is int level)
                    return level == 0 ? new(true, "Software Restriction Policies disallow programs by default")
                        : new(false, "Software Restriction Policies allow programs by default");
            return new(false, "none");
        }
        catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return new(false, "unknown (" + error.Message + ")");
        }
    }
}
