using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BrariVo;

/// <summary>
/// Installs and removes the index service. A service must not run a file the user's account can change,
/// so it runs from its own copy of the program in Program Files. Install and Remove need administrator
/// rights: the window starts them through Windows' consent prompt with RunElevatedAsync.
/// </summary>
public static class IndexServiceSetup
{
    /// <summary>The service's copy of the program, where only administrators can write.</summary>
    public static string Folder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BrariVo Service");

    /// <summary>What the installing account may do with the service: query its state (0x4), start (0x10), stop (0x20) and interrogate it (0x80).</summary>
    private const int UserRights = 0xB4;

    private const uint ScManagerConnect = 0x0001, ScManagerAllAccess = 0xF003F, ServiceAllAccess = 0xF01FF, ServiceDelete = 0x10000;
    private const uint OwnProcess = 0x10, AutoStart = 2, ErrorNormal = 1, NoChange = 0xFFFFFFFF;
    private const uint DaclSecurityInformation = 4;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateService(nint manager, string name, string display, uint access, uint type, uint start, uint error,
        string binary, string? group, nint tag, string? dependencies, string? account, string? password);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool ChangeServiceConfig(nint service, uint type, uint start, uint error, string binary, string? group, nint tag,
        string? dependencies, string? account, string? password, string display);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceObjectSecurity(nint service, uint information, byte[]? descriptor, int size, out int needed);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetServiceObjectSecurity(nint service, uint information, byte[] descriptor);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool StartService(nint service, int count, nint args);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(nint service);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>
    /// --service-install [--user SID] [--viewer PATH] [--report FILE]: copies the program to
    /// <see cref="Folder"/>, adds the account (the one running this, unless given) and its viewer to the
    /// configuration, registers the service to start with Windows as the local system account, lets the
    /// account start and stop it, and starts it. 0 when done; otherwise 1, with the reason in the report.
    /// </summary>
    public static int Install(string[] args)
    {
        string? report = Argument(args, "--report");
        try
        {
            string user = Argument(args, "--user") ?? WindowsIdentity.GetCurrent().User!.Value;
            string? viewer = Argument(args, "--viewer");
            StopAndWait();
            // Files in use, such as a tray still running from the copy, can be moved but not replaced:
            // the old copy moves aside and is deleted once the new service has run for a minute.
            string aside = Path.Combine(Folder, "release-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            foreach (string relative in FilesToCopy(AppContext.BaseDirectory))
            {
                string target = Path.Combine(Folder, relative), old = Path.Combine(aside, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(old)!);
                    File.Move(target, old, overwrite: true);
                }
                File.Copy(Path.Combine(AppContext.BaseDirectory, relative), target);
            }
            var config = IndexServiceConfig.LoadInstalled();
            var viewers = new Dictionary<string, string>(config.Viewers);
            if (viewer is not null) viewers[user] = viewer;
            config = config with { Users = [.. config.Users.Append(user).Distinct(StringComparer.OrdinalIgnoreCase)], Viewers = viewers };
            config.SaveInstalled();
            Register(Path.Combine(Folder, "BrariVo.exe"), config.Users);
            return Finish(report, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException or ArgumentException)
        {
            return Finish(report, "Install failed: " + e.Message);
        }
    }

    /// <summary>
    /// --service-remove [--report FILE]: stops the service, closes the tray icons running from its copy,
    /// unregisters it and deletes its copy with its configuration. 0 when done; otherwise 1.
    /// </summary>
    public static int Remove(string[] args)
    {
        string? report = Argument(args, "--report");
        try
        {
            StopAndWait();
            foreach (var process in Process.GetProcessesByName("BrariVo"))
                using (process)
                {
                    string? image;
                    try { image = process.MainModule?.FileName; }
                    catch (Win32Exception) { continue; }   // a process of another account's that this one can't look into
                    if (process.Id == Environment.ProcessId || image is null
                        || !image.StartsWith(Folder + "\\", StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill();
                    process.WaitForExit(5000);
                }
            Unregister();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
            return Finish(report, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException)
        {
            return Finish(report, "Remove failed: " + e.Message);
        }
    }

    /// <summary>--service-restart: asks the service to stop, waits until its process has ended and starts it again. 0 once it starts.</summary>
    public static int RestartAfterStop()
    {
        try
        {
            StopAndWait();
            // Windows marks the service stopped a moment after its process ends; until then it can't start.
            for (int waited = 0; IndexClient.State(out _) is not (IndexServiceState.Stopped or IndexServiceState.NotInstalled) && waited < 30; waited++)
                Thread.Sleep(1000);
            if (IndexClient.Control(true)) return 0;
            Console.Error.WriteLine("Windows did not start the service.");
            return 1;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Runs Install or Remove with administrator rights, Windows asking the user first, and waits for it.
    /// Null when it succeeded; otherwise what went wrong, for the window to show. The elevated copy
    /// writes its reason to a file in <paramref name="runtime"/>, since it has no console to read.
    /// </summary>
    public static async Task<string?> RunElevatedAsync(bool install, string runtime)
    {
        string report = Path.Combine(runtime, "service-setup.txt");
        File.Delete(report);
        var start = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = AppContext.BaseDirectory,
        };
        start.ArgumentList.Add(install ? "--service-install" : "--service-remove");
        if (install)
        {
            // The elevated copy may run as another (administrator) account: the account to serve is this one.
            start.ArgumentList.Add("--user");
            start.ArgumentList.Add(WindowsIdentity.GetCurrent().User!.Value);
            start.ArgumentList.Add("--viewer");
            start.ArgumentList.Add(Environment.ProcessPath!);
        }
        start.ArgumentList.Add("--report");
        start.ArgumentList.Add(report);
        int code;
        try
        {
            using var process = Process.Start(start);
            if (process is null) return "Windows did not start the setup.";
            await Task.Run(process.WaitForExit);
            code = process.ExitCode;
        }
        // 1223: the user declined the consent prompt.
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return "Administrator rights were not given; nothing changed."; }
        catch (Win32Exception e) { return "Windows did not start the setup: " + e.Message; }
        if (code == 0) return null;
        return File.Exists(report) ? File.ReadAllText(report).Trim() : $"The setup ended with code {code}.";
    }

    /// <summary>
    /// The files of the program in <paramref name="source"/>, relative to it, that the service's copy
    /// takes: never the data folder, downloaded updates or old copies.
    /// </summary>
    public static string[] FilesToCopy(string source) => [.. Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
        .Select(file => Path.GetRelativePath(source, file))
        .Where(relative => relative.Split('\\', '/')[0] is var top
            && !top.Equals("runtime", StringComparison.OrdinalIgnoreCase) && !top.Equals("updates", StringComparison.OrdinalIgnoreCase)
            && !top.StartsWith("release-", StringComparison.OrdinalIgnoreCase))];

    /// <summary>Deletes the old copies an install moved aside in <paramref name="folder"/>; one still in use is left for the next start.</summary>
    public static void CleanOldCopies(string folder)
    {
        foreach (string old in Directory.EnumerateDirectories(folder, "release-*"))
            try { Directory.Delete(old, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The service's security descriptor (self-relative, binary) with each of <paramref name="users"/>
    /// allowed to see, start and stop the service; an account already allowed that is not added again.
    /// </summary>
    public static byte[] WithUsers(byte[] descriptor, IEnumerable<string> users)
    {
        var security = new RawSecurityDescriptor(descriptor, 0);
        var acl = security.DiscretionaryAcl ?? new RawAcl(GenericAcl.AclRevision, 1);
        foreach (string user in users)
        {
            var sid = new SecurityIdentifier(user);
            if (acl.OfType<CommonAce>().Any(a => a.AceQualifier == AceQualifier.AccessAllowed && a.SecurityIdentifier == sid && a.AccessMask == UserRights))
                continue;
            acl.InsertAce(acl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, UserRights, sid, false, null));
        }
        security.DiscretionaryAcl = acl;
        var result = new byte[security.BinaryLength];
        security.GetBinaryForm(result, 0);
        return result;
    }

    /// <summary>Stops a running service and waits for its process to end, so its files are free.</summary>
    private static void StopAndWait()
    {
        if (IndexClient.State(out uint pid) is not (IndexServiceState.Running or IndexServiceState.Starting)) return;
        if (!IndexClient.Control(false)) throw new InvalidOperationException("Windows did not stop the running service.");
        Process process;
        try { process = Process.GetProcessById((int)pid); }
        catch (ArgumentException) { return; }   // it has already ended
        using (process)
            if (!process.WaitForExit(30_000)) throw new InvalidOperationException("The service did not stop within 30 seconds.");
    }

    /// <summary>Registers the service (or points the registered one at <paramref name="executable"/>), lets the users control it and starts it.</summary>
    private static void Register(string executable, IEnumerable<string> users)
    {
        nint manager = OpenSCManager(null, null, ScManagerAllAccess);
        if (manager == 0) throw new Win32Exception();
        try
        {
            string command = "\"" + executable + "\" --service";
            nint service = OpenService(manager, IndexClient.ServiceName, ServiceAllAccess);
            if (service == 0)
            {
                service = CreateService(manager, IndexClient.ServiceName, "BrariVo index", ServiceAllAccess, OwnProcess, AutoStart, ErrorNormal,
                    command, null, 0, null, null, null);
                if (service == 0) throw new Win32Exception();
            }
            else if (!ChangeServiceConfig(service, OwnProcess, AutoStart, NoChange, command, null, 0, null, null, null, "BrariVo index"))
            {
                var error = new Win32Exception();
                CloseServiceHandle(service);
                throw error;
            }
            try
            {
                QueryServiceObjectSecurity(service, DaclSecurityInformation, null, 0, out int needed);
                var descriptor = new byte[needed];
                if (!QueryServiceObjectSecurity(service, DaclSecurityInformation, descriptor, needed, out _)
                    || !SetServiceObjectSecurity(service, DaclSecurityInformation, WithUsers(descriptor, users)))
                    throw new Win32Exception();
                // 1056: it is already running.
                if (!StartService(service, 0, 0) && Marshal.GetLastWin32Error() != 1056) throw new Win32Exception();
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>Unregisters the service; one that isn't registered is already gone.</summary>
    private static void Unregister()
    {
        nint manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == 0) throw new Win32Exception();
        try
        {
            nint service = OpenService(manager, IndexClient.ServiceName, ServiceDelete);
            // 1060: no such service.
            if (service == 0)
            {
                if (Marshal.GetLastWin32Error() == 1060) return;
                throw new Win32Exception();
            }
            // 1072: already marked for deletion.
            try { if (!DeleteService(service) && Marshal.GetLastWin32Error() != 1072) throw new Win32Exception(); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    private static string? Argument(string[] args, string name)
    {
        int at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    /// <summary>Reports the outcome: 0 when done, 1 with the reason on the console and in the report file.</summary>
    private static int Finish(string? report, string? error)
    {
        if (error is null) return 0;
        Console.Error.WriteLine(error);
        if (report is not null) File.WriteAllText(report, error);
        return 1;
    }
}
