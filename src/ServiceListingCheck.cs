/*
 * Checks a folder listing taken from the installed service against what this user sees directly,
 * and returns 0, 1 or 2 as an exit code. It rebuilds full paths from the parent positions in the
 * frames, counts folders, files and bytes, and samples files to compare their size and modified
 * time with FileInfo. With verify set, it opens each non-reparse folder as this user through
 * VolumeListing.CanList and returns 2 if the service listed one the user cannot open. Finally,
 * when the summary carries a cursor, it asks for the changes since the listing began.
 */
using System.Diagnostics;
using System.IO;

namespace BrariVo;

/// <summary>Listings taken from the installed service, checked against what Windows reports
/// to this user, for deciding by measurement whether a folder may be listed.</summary>
public static class ServiceListingCheck
{
    public static async Task<int> RunAsync(string folder, bool verify = false)
    {
        string root = Paths.Normalize(folder);
        // Each folder's two answers, in listing order: whether the service could list it,
        // and whether it is a reparse point below the root.
        var listable = new List<bool>();
        // Parallel to folders and listable: entry i describes folders[i].
        var reparse = new List<bool>();
        var service = IndexClient.Status(3000);
        Console.WriteLine(service is null
            ? $"No answer (service {IndexClient.State(out _)})."
            : $"Service {service.Version}, features: {string.Join(", ", service.Features ?? [])}, {service.MemoryBytes / (1024 * 1024):N0} MB");
        var clock = Stopwatch.StartNew();
        using var pipe = await IndexClient.ListAsync(root);
        if (pipe is null) { Console.WriteLine("The service declined the listing."); return 1; }
        var folders = new List<string>();
        long files = 0, bytes = 0, denied = 0;
        // -1 marks a moment not yet reached, and it is printed as -1.0 if it never comes.
        double first = -1, foldersDone = -1;
        var sample = new List<(string Path, long size, long modified)>();
        // A fixed seed gives the same sample every time the same listing comes back.
        var random = new Random(7);
        ListSummary? summary = null;
        while (true)
        {
            var frame = await ListWire.ReadAsync(pipe, default);
            if (frame is null) break;
            if (first < 0) first = clock.Elapsed.TotalSeconds;
            foreach (var item in frame.Folders)
            {
                // The parent's path is looked up by its position, so a folder must follow its
                // parent in the listing.
                folders.Add(item.Parent < 0 ? root : Path.Join(folders[item.Parent], item.Name));
                if (!item.Listable) denied++;
                listable.Add(item.Listable);
                // The root is never marked, even if it is a reparse point, because its Parent is
                // negative.
                reparse.Add((item.Attributes & FileAttributes.ReparsePoint) != 0 && item.Parent >= 0);
            }
            if (frame.Files.Count > 0 && foldersDone < 0) foldersDone = clock.Elapsed.TotalSeconds;
            foreach (var file in frame.Files)
            {
                files++;
                bytes += file.Size;
                // Each file has a one-in-5000 chance, up to 1000 samples; two million files give
                // about 400.
                if (random.Next(5000) == 0 && sample.Count < 1000)
                    sample.Add((Path.Join(folders[file.Folder], file.Name), file.Size, file.Modified));
            }
            if (frame.Summary is not null) { summary = frame.Summary; break; }
        }
        Console.WriteLine($"first frame {first:0.0}s, files from {foldersDone:0.0}s; {folders.Count:N0} folders ({denied:N0} not listable), {files:N0} files, {bytes / 1e9:0.00} GB in {clock.Elapsed.TotalSeconds:0.0}s");
        Console.WriteLine($"service: {summary}");
        int matched = 0, gone = 0, differ = 0;
        foreach (var (path, size, modified) in sample)
        {
            var info = new FileInfo(path);
            if (!info.Exists) { gone++; continue; }
            // Times are compared as UTC FILETIME values; for display, Math.Max keeps
            // FromFileTimeUtc from receiving a negative value, which it rejects.
            if (info.Length == size && info.LastWriteTimeUtc.ToFileTimeUtc() == modified) matched++;
            else if (++differ <= 5) Console.WriteLine($"  differs: {path}: {size:N0} vs {info.Length:N0} bytes, {DateTime.FromFileTimeUtc(Math.Max(0, modified)):O} vs {info.LastWriteTimeUtc:O}");
        }
        Console.WriteLine($"sample of {sample.Count}: {matched} match what Windows reports, {differ} differ, {gone} gone since");
        if (verify)
        {
            // The same folders as this user, by direct open. A folder the service listed
            // that this user cannot open must not occur.
            var direct = Stopwatch.StartNew();
            int agree = 0, missed = 0, invented = 0, unknown = 0;
            for (int i = 0; i < folders.Count; i++)
            {
                if (reparse[i]) continue;
                var verdict = VolumeListing.CanList(folders[i]);
                // A null verdict is counted as gone since the listing.
                if (verdict is null) { unknown++; continue; }
                if (verdict == listable[i]) agree++;
                else if (listable[i])
                { if (++invented <= 5) Console.WriteLine("  listed by the service but this user cannot open it: " + folders[i]); }
                else
                { if (++missed <= 5) Console.WriteLine("  not listed by the service but this user can open it: " + folders[i]); }
            }
            Console.WriteLine($"every folder checked as this user in {direct.Elapsed.TotalSeconds:0}s: {agree:N0} agree, {invented:N0} listed but not openable (must be 0), {missed:N0} withheld but openable, {unknown:N0} gone since");
            if (invented > 0) return 2;
        }
        var cursor = summary?.Cursor;
        // Changes are asked for only when the summary supplied a non-empty cursor.
        if (cursor is { Length: > 0 })
        {
            // What changed since the listing began, asked a few seconds later.
            await Task.Delay(3000);
            var changes = IndexClient.Changes(root, cursor, 5000);
            Console.WriteLine(changes is null ? "changes: no answer" : $"changes since the listing began: {changes.Changes?.Length ?? 0}{(changes.More ? "+" : "")}, gap {changes.Gap}, state {changes.State}, next {changes.Cursor}");
            foreach (var change in (changes?.Changes ?? []).Take(8))
                Console.WriteLine($"  {change.Kind} {change.Path}{(change.OldPath is not null ? " (was " + change.OldPath + ")" : "")}");
        }
        // A listing that ends without a summary also returns 0; only a summary error gives 1.
        return summary?.Error is null ? 0 : 1;
    }
}
