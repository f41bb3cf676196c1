namespace BrariVo;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

/// <summary>
/// Installs a release over an existing program folder. Every file it replaces
/// is saved first, so a failed install can be rolled back.
/// </summary>
public static class UpdateInstaller
{
    public const string MutexName = "Local\\BrariVo.Update";
    internal static int RetryAttempts = 20;

    /// <summary>Returns 0 when the new program runs, 3/4 when it was rolled back, 1 otherwise.</summary>
    public static int Run(string[] args)
    {
        string target = Path.GetFullPath(Flag(args, "--target") ?? ".");
        string runtime = Flag(args, "--runtime") ?? Path.Combine(target, "runtime");
        string from = Flag(args, "--from") ?? "unknown";
        string to = AppVersion.Number;
        string updates = Path.Combine(runtime, "updates");
        string source = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
        string executable = Path.Combine(target, "BrariVo.exe");
        bool relaunch = args.Contains("--relaunch");
        Directory.CreateDirectory(updates);
        ApplyRecord? record = null;
        string backup = "";
        try
        {
            if (int.TryParse(Flag(args, "--wait"), out int pid))
                WaitForExit(pid, TimeSpan.FromSeconds(60));
            // Ask a running instance to finish its work and exit before the
            // program folder is touched.
            if (!ApplicationActivation.RequestExitAndWait(runtime, TimeSpan.FromMinutes(2)))
                throw new IOException(
                    "BrariVo is still finishing file work. Try the update after it finishes.");
            if (!File.Exists(executable))
                throw new InvalidOperationException("The target folder does not contain BrariVo.exe: " + target);
            // Running from the target folder itself means there is nothing to copy.
            if (string.Equals(source, target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The release is already in place.");
            // BrariVo's MCP helper (a --mcp child process) holds the program files
            // open, so the helpers running from the target folder are ended; their
            // MCP client starts a new one when it next asks.
            var endedHelpers = EndMcpHelpers(target);
            foreach (int helper in endedHelpers)
                Log($"Ended BrariVo's MCP helper (process {helper}), which holds the program files open; its MCP client starts it again when it next asks.");
            backup = Path.Combine(updates, "backup", $"{from}-{DateTime.UtcNow:yyyyMMdd-HHmmss}");
            Log($"Installing BrariVo {to} over {from} in {target}");
            using (var mutex = new Mutex(initiallyOwned: false, MutexName))
            {
                bool owned;
                // A copy that died holding the mutex raises AbandonedMutexException, which still
                // grants ownership. A timeout returns false and the install goes ahead without the
                // mutex, so it is released only when owned.
                try { owned = mutex.WaitOne(TimeSpan.FromMinutes(2)); }
                catch (AbandonedMutexException) { owned = true; }
                try
                {
                    record = Apply(source, target, backup, from, to);
                }
                finally
                {
                    if (owned) mutex.ReleaseMutex();
                }
            }
            Log($"Wrote {record.Overwritten.Length + record.Added.Length} files ({record.Added.Length} new); replaced files are in {backup}");
            string running = VersionOf(executable);
            // The new executable must report exactly the version this installer carries; an empty
            // string from VersionOf (no start, timeout, nonzero exit) also fails and rolls back.
            if (running != to)
            {
                Rollback(target, backup, record);
                Fail("the installed program reported version '" + running + "' instead of " + to);
                if (relaunch) Relaunch();
                return 3;
            }
            File.WriteAllText(Path.Combine(updates, "applied.json"),
                JsonSerializer.Serialize(new UpdateService.AppliedRecord(from, to, DateTime.UtcNow), ReleaseSigning.Json));
            if (!relaunch)
            {
                Log("Installed; BrariVo " + to + " starts the next time BrariVo opens.");
                return 0;
            }
            string proof = Path.Combine(updates, "started-" + to + ".ok");
            // The proof file is cleared first so a leftover one from an earlier start cannot count
            // as success.
            File.Delete(proof);
            using var started = Process.Start(new ProcessStartInfo(executable)
            {
                UseShellExecute = false, WorkingDirectory = target,
            });
            int seconds = int.TryParse(Environment.GetEnvironmentVariable("BRARIVO_UPDATE_START_SECONDS"), out int s) ? s : 60;
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 250 ms and stops early once the proof appears or the started process
            // exits; Process.Start may return null, which ends the loop at once.
            while (DateTime.UtcNow < deadline && !File.Exists(proof) && started is { HasExited: false })
                Thread.Sleep(250);
            if (File.Exists(proof))
            {
                Log("BrariVo " + to + " started.");
                return 0;
            }
            string reason = started == null ? "it could not be started"
                          : started.HasExited ? $"it closed with code {started.ExitCode} before showing a window"
                          : $"it did not show a window within {seconds} s";
            // Killed before rollback so it no longer holds the files being restored.
            try { if (started is { HasExited: false }) { started.Kill(); started.WaitForExit(10_000); } }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            Rollback(target, backup, record);
            // applied.json is removed so the failed version is not recorded as installed.
            File.Delete(Path.Combine(updates, "applied.json"));
            Fail(reason);
            Relaunch();
            return 4;
        }
        catch (Exception ex)
        {
            Log("Update failed: " + ex);
            // record is null when the failure came before or inside Apply; Apply already rolled
            // back its own failures, so a second rollback here is harmless because it only
            // restores from the backup.
            if (record is not null)
            {
                try { Rollback(target, backup, record); }
                catch (Exception rollback) { Log("Rollback failed: " + rollback); }
            }
            Fail(ex.Message);
            // The folder may have lost BrariVo.exe, in which case there is nothing to relaunch.
            if (relaunch && File.Exists(executable)) Relaunch();
            return 1;
        }

        void Log(string text)
        {
            try { File.AppendAllText(Path.Combine(updates, "update-log.txt"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}"); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        void Fail(string why)
        {
            Log("Not installed: " + why);
            try
            {
                File.WriteAllText(Path.Combine(updates, "failed.json"),
                    JsonSerializer.Serialize(
                        new UpdateService.FailureRecord(to, why, DateTime.UtcNow, false), ReleaseSigning.Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        void Relaunch()
        {
            try
            {
                var info = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = target };
                Process.Start(info)?.Dispose();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { Log("Could not start BrariVo: " + ex.Message); }
        }
    }

    /// <summary>
    /// Copies the new files over the old ones, moving every file it replaces
    /// into <paramref name="backup"/> first. Files under the <c>runtime</c>
    /// folder of the release are never written; on any failure the target is
    /// rolled back before the error is rethrown.
    /// </summary>
    public static ApplyRecord Apply(string source, string target, string backup, string from, string to)
    {
        // Sorted case-insensitively so the copy order is stable and Except below matches paths the
        // way the file system does.
        string[] releaseFiles = Directory.GetFiles(source, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(source, f))
            .Where(relative => !IsRuntime(relative))
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Computed before anything moves, so a file counts as replaced only if the target held it
        // when the install began; everything else is deleted again on rollback.
        string[] replaced = releaseFiles.Where(relative => File.Exists(Path.Combine(target, relative))).ToArray();
        string[] added = releaseFiles.Except(replaced, StringComparer.OrdinalIgnoreCase).ToArray();
        var record = new ApplyRecord(from, to, replaced, added);
        Directory.CreateDirectory(backup);
        // apply.json is written before the first file is touched, so the backup folder names its
        // contents even if this process dies mid-install.
        File.WriteAllText(Path.Combine(backup, "apply.json"), JsonSerializer.Serialize(record, ReleaseSigning.Json));
        try
        {
            foreach (string relative in replaced)
            {
                string saved = Path.Combine(backup, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                // File.Move rather than copy: the old file leaves the target before the new one
                // lands, so a failure mid-loop leaves each path either moved into the backup or
                // rewritten, and Rollback can restore it from the backup copy.
                Retry(() => File.Move(Path.Combine(target, relative), saved, overwrite: true));
            }
            foreach (string relative in releaseFiles)
            {
                string destination = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                Retry(() => File.Copy(Path.Combine(source, relative), destination, overwrite: true));
            }
        }
        catch
        {
            Rollback(target, backup, record);
            throw;
        }
        return record;
    }

    public static void Rollback(string target, string backup, ApplyRecord record)
    {
        // Added files are removed first; a file that cannot be deleted is left in place rather
        // than stopping the restore of replaced files.
        foreach (string relative in record.Added)
            try { File.Delete(Path.Combine(target, relative)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        foreach (string relative in record.Overwritten)
        {
            string saved = Path.Combine(backup, relative);
            // A replaced file whose move never happened has no saved copy and is still the
            // original in the target, so it is skipped.
            if (File.Exists(saved))
                Retry(() => File.Copy(saved, Path.Combine(target, relative), overwrite: true));
        }
    }

    /// <summary>
    /// Kill every <c>BrariVo --mcp</c> process whose executable lives in <paramref name="folder"/>.
    /// The executable path is part of the match, so a BrariVo running from any
    /// other folder is never touched, and the command line is checked in full:
    /// argv[1] must be exactly <c>--mcp</c>, not merely a prefix of it.
    /// Returns the ids that were ended.
    /// </summary>
    public static List<int> EndMcpHelpers(string folder)
    {
        var ended = new List<int>();
        // The trailing backslash keeps "C:\App" from matching an executable under "C:\App2".
        string prefix = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        foreach (var process in Process.GetProcessesByName("BrariVo"))
        {
            using (process)
            {
                try
                {
                    // The installer is itself named BrariVo and may run from the target folder, so
                    // it never kills itself.
                    if (process.Id == Environment.ProcessId) continue;
                    string? executable = process.MainModule?.FileName;
                    if (executable == null
                        || !executable.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!IsMcpHelperCommandLine(CommandLine(process.Id))) continue;
                    process.Kill();
                    process.WaitForExit(5000);
                    // An id is recorded only after Kill succeeds; a process that has already
                    // exited or denies access throws and is skipped.
                    ended.Add(process.Id);
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        }
        return ended;
    }

    /// <summary>
    /// Splits the command line with CommandLineToArgvW and demands that argv[1]
    /// is precisely <c>--mcp</c>.
    /// </summary>
    internal static bool IsMcpHelperCommandLine(string? commandLine)
    {
        // An embedded NUL would cut the string short at the native call, so such a line is
        // refused.
        if (string.IsNullOrWhiteSpace(commandLine) || commandLine.Contains('\0')) return false;
        nint argv = CommandLineToArgvW(commandLine, out int argc);
        if (argv == 0) return false;
        try
        {
            return argc >= 2
                && string.Equals(Marshal.PtrToStringUni(Marshal.ReadIntPtr(argv, IntPtr.Size)), "--mcp", StringComparison.Ordinal);
        }
        finally { LocalFree(argv); }
    }

    internal static string? CommandLine(int pid)
    {
        const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, ProcessCommandLineInformation = 60;
        nint process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == 0) return null;
        try
        {
            // Ask for the length of the buffer the information then requires.
            NtQueryInformationProcess(process, ProcessCommandLineInformation, 0, 0, out int needed);
            // The first call only reports the size; a size of zero or above 1 MiB is treated as
            // unreadable.
            if (needed <= 0 || needed > 1 << 20) return null;
            nint buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer, needed, out _) != 0)
                    return null;
                // The buffer starts with a UNICODE_STRING: a byte length, then the string pointer
                // at pointer alignment. The byte length is halved to get characters.
                ushort length = (ushort)Marshal.ReadInt16(buffer);
                return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, IntPtr.Size), length / 2);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { CloseHandle(process); }
    }

    [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CommandLineToArgvW(string commandLine, out int count);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(nint process, int infoClass, nint info, int length, out int returned);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);

    /// <summary>Whether the path lies under the release's <c>runtime</c> folder, which an update never writes.</summary>
    private static bool IsRuntime(string relative)
    {
        // A separator at index 0 (a rooted path) or no separator at all is not under runtime;
        // "runtime\x.dll" gives separator 7 and matches, "runtimes\x.dll" does not.
        int separator = relative.IndexOfAny(['\\', '/']);
        return separator > 0 && relative[..separator].Equals("runtime", StringComparison.OrdinalIgnoreCase);
    }

    private static void Retry(Action action)
    {
        // Up to RetryAttempts + 1 tries, 250 ms apart: with 20 retries about five seconds for a
        // lingering lock to clear. The last failure is rethrown.
        for (int attempt = 0; ; attempt++)
        {
            try { action(); return; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && attempt < RetryAttempts)
            {
                Thread.Sleep(250);
            }
        }
    }

    private static void WaitForExit(int pid, TimeSpan limit)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // A pid that no longer exists throws ArgumentException, which counts as already
            // exited.
            if (!process.WaitForExit((int)limit.TotalMilliseconds))
                throw new TimeoutException("BrariVo did not close within a minute.");
        }
        catch (ArgumentException) { }
    }

    public static string VersionOf(string executable)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(executable, "--version")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(executable)!,
            });
            if (process == null) return "";
            var reading = process.StandardOutput.ReadToEndAsync();
            // The read completes when the child closes its output; both the read and the exit are
            // bounded, so a child that keeps its output open or lingers is killed. A failed read
            // throws from GetResult, as ReadToEnd did.
            if (Task.WaitAny(new Task[] { reading }, 30_000) < 0 || !process.WaitForExit(30_000))
            {
                process.Kill();
                return "";
            }
            string output = reading.GetAwaiter().GetResult();
            // Anything after '+' is dropped, so "1.4.0+abc" compares as "1.4.0".
            return process.ExitCode == 0 ? output.Trim().Split('+')[0] : "";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            return "";
        }
    }

    private static string? Flag(string[] args, string name)
    {
        int index = Array.IndexOf(args, name);
        // A flag given as the last argument, with no value after it, counts as absent.
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>What an install wrote: the files it replaced and the files it added.</summary>
    public sealed record ApplyRecord(string From, string To, string[] Overwritten, string[] Added);
}
