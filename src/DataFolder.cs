using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace BrariVo;

// What is in BrariVo's data folder, in words a person reads, and deleting it on request.
public static class DataFolder
{
    public readonly record struct Part(string Label, string Detail, long Bytes, int Files);

    // What is in the data folder, one line a person reads, biggest first.
    public static Part[] Measure(string runtime)
    {
        var totals = new Dictionary<string, (string Detail, long Bytes, int Files)>(StringComparer.Ordinal);
        void Add(string label, string detail, long bytes)
        {
            // The first file of a label fixes its detail text; later files only add bytes and one
            // to the count.
            var have = totals.GetValueOrDefault(label, (Detail: detail, Bytes: 0L, Files: 0));
            totals[label] = (have.Detail, have.Bytes + bytes, have.Files + 1);
        }

        try
        {
            if (!Directory.Exists(runtime)) return Array.Empty<Part>();
            foreach (var f in new DirectoryInfo(runtime).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                // The subfolder is the first thing that says what something is.
                var rel = Path.GetRelativePath(runtime, f.FullName);
                // The first path segment, lowercased, decides the group, so a file at the top
                // level is grouped by its own name.
                var head = rel.Split(Path.DirectorySeparatorChar)[0].ToLowerInvariant();
                long bytes;
                try { bytes = f.Length; }
                catch (IOException) { continue; }   // the file went away between enumerating and reading its size
                switch (head)
                {
                    case "roots": Add("Scan caches", "names, sizes and dates of the files in folders you mapped", bytes); continue;
                    case "reports": Add("Error reports", "reports waiting for you to review, and session markers", bytes); continue;
                    case "updates": Add("Downloaded updates", "a newer version waiting to install", bytes); continue;
                    case "usage": Add("Usage statistics", "today's anonymous counts, if you turned them on", bytes); continue;
                    case "backups": Add("Backups", "earlier copies of settings", bytes); continue;
                }
                // Every file in a folder or file whose name begins session-activity counts as
                // activity history.
                if (head.StartsWith("session-activity", StringComparison.Ordinal)) { Add("Activity history", "paths of files that changed while BrariVo watched", bytes); continue; }
                if (head == "license.json") Add("License", "your BrariVo Pro key", bytes);
                else if (head.StartsWith("places.json", StringComparison.Ordinal)) Add("Connection places", "which countries each program has connected to, and the countries of recent days", bytes);
                else if (head.EndsWith(".json", StringComparison.Ordinal) && !rel.Contains(Path.DirectorySeparatorChar)) Add("Settings and tabs", "your tabs, panels, recent folders, how often you open folders, and choices", bytes);
                else if (head == "last-error.txt") Add("Error log", "technical details of recent errors", bytes);
                else Add("Other", "files BrariVo or its checks left here", bytes);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // An enumeration error keeps the totals gathered so far rather than returning nothing.
        return totals.Select(t => new Part(t.Key, t.Value.Detail, t.Value.Bytes, t.Value.Files))
                     .OrderByDescending(p => p.Bytes).ToArray();
    }

    // Whether a folder is BrariVo's data folder and nothing else, so deleting it harms nothing.
    public static bool SafeToDelete(string path, out string why)
    {
        why = "";
        try
        {
            // Normalize trailing separators so every containment and drive-root check is on one canonical form.
            var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(p)) { why = "The folder does not exist."; return false; }
            // Refuse a root or anything that is not somewhere a program keeps data.
            if (Path.GetPathRoot(p)?.TrimEnd(Path.DirectorySeparatorChar).Equals(p, StringComparison.OrdinalIgnoreCase) == true)
            { why = "That is a drive."; return false; }
            foreach (var special in new[] { Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.Windows })
            {
                var where = Environment.GetFolderPath(special).TrimEnd(Path.DirectorySeparatorChar);
                // Refuses any folder where one of these well-known folders sits under it, meaning
                // p contains it or is it.
                if (where.Length > 0 && Paths.Under(where, p)) { why = "That folder holds other data."; return false; }
            }
            // Requires settings.json at the top, so an ordinary folder that passes the other
            // checks is still refused.
            if (!File.Exists(Path.Combine(p, "settings.json"))) { why = "It does not look like BrariVo's data folder."; return false; }
            // A development checkout keeps its runtime folder beside the project.
            if (Directory.Exists(Path.Combine(p, "packages")) || File.Exists(Path.Combine(p, "..", "BrariVo.csproj"))) { why = "This is a development checkout's runtime folder."; return false; }
            if (Directory.EnumerateFiles(p, "*.exe", SearchOption.TopDirectoryOnly).Any())
            { why = "That folder holds a program."; return false; }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            why = e.Message;
            return false;
        }
    }

    // Check the folder, undo what was registered with Windows, then start a second copy of the program that deletes
    // the folder once this one has exited.
    public static bool ScheduleDelete(string runtime, out string why)
    {
        if (!SafeToDelete(runtime, out why)) return false;
        // Windows registrations are removed before the helper starts, and a failure here stops the
        // delete entirely.
        if (!WindowsIntegration.RemoveForDataFolder(runtime, out why)) return false;
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
                ArgumentList = { "--delete-data", Path.GetFullPath(runtime) }
            };
            // The parent's process id is the third argument, which RunDelete waits on before
            // deleting.
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            why = e.Message;
            return false;
        }
    }

    // The second copy: wait for the parent to exit, insist on the folder checks again, delete it, then tell the person.
    public static int RunDelete(string[] args)
    {
        // Needs the switch, the folder and the parent id; anything shorter exits with code 2 and
        // no message.
        if (args.Length < 3) return 2;
        var quiet = args.Contains("--quiet");
        void Say(string text, MessageBoxIcon icon) { if (!quiet) MessageBox.Show(text, "BrariVo", MessageBoxButtons.OK, icon); }
        if (int.TryParse(args[2], out var pid) && pid > 0)
        {
            // Waits at most thirty seconds; if the parent is still running, deletion goes ahead
            // and the retries below cover locked files.
            try { using var p = Process.GetProcessById(pid); p.WaitForExit(30000); }
            catch (ArgumentException) { }   // already gone — that is the normal case
        }
        var target = args[1];

        // Check before removing: SafeToDelete fails once the folder is already gone.
        if (!SafeToDelete(target, out var why))
        { Say("BrariVo did not delete its data folder: " + why + "\n\n" + target, MessageBoxIcon.Warning); return 1; }
        Exception? last = null;
        // Up to ten tries half a second apart, about five seconds, for files still held open after
        // the parent exits.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // A successful try clears an earlier failure, so only the final outcome decides the
            // message.
            try { Directory.Delete(target, true); last = null; break; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { last = e; Thread.Sleep(500); }
        }
        if (last != null) { Say("BrariVo could not delete all of its data: " + last.Message + "\n\nYou can delete this folder yourself:\n" + target, MessageBoxIcon.Warning); return 1; }
        Say("BrariVo's data was deleted: settings, tabs, scan caches, history and anything waiting to be sent.\n\nThe program itself is still installed; it starts fresh next time.", MessageBoxIcon.Information);
        return 0;
    }
}
