/*
 * Builds one in-memory VolumeIndex per drive from the installed index service's listings, all in
 * the calling process, blocking on each async read. It first checks that the service answers and
 * supports the list2 feature. For every drive reporting files, it reads the listing frames from a
 * pipe inside the index's Build callback and turns folders and files into UsnEntry records. The
 * result carries the indexes, the service version, a total entry count, the elapsed time, and
 * memory baselines taken before the import.
 */
using System.Diagnostics;
using System.IO;

namespace BrariVo;

/// <summary>Metadata imported in the search benchmark's own process.</summary>
public sealed record SearchBenchmarkSnapshot(
    VolumeIndex[] Indexes,
    string SourceService,
    long SourceEntries,
    double ImportAndBuildSeconds,
    long BaselineManagedBytes,
    long BaselineWorkingSetBytes);

public static class SearchBenchmarkMetadata
{
    public static SearchBenchmarkSnapshot Import(
        CancellationToken cancellation,
        Action<string>? log = null)
    {
        // A null answer within the 3000 timeout means the service is not answering.
        var status = IndexClient.Status(3000) ??
            throw new IOException("The installed index service is not answering.");
        if (status.Features is not { } features || !features.Contains("list2"))
            throw new IOException("The installed service cannot supply bounded metadata listings.");

        // Passing true forces a collection first, so the baseline excludes garbage left from
        // before the import.
        long baselineManaged = GC.GetTotalMemory(true);
        long baselineWorkingSet = Environment.WorkingSet;
        var clock = Stopwatch.StartNew();
        List<VolumeIndex> imported = [];
        foreach (var drive in status.Drives.Where(d => d.Files > 0))
        {
            cancellation.ThrowIfCancellationRequested();
            log?.Invoke($"Importing permitted metadata from {drive.Root} through service {status.Version}...");
            using var pipe = IndexClient.ListAsync(drive.Root, cancellation).GetAwaiter().GetResult() ??
                throw new IOException("The installed service declined a listing for " + drive.Root);
            var first = ListWire.ReadAsync(pipe, cancellation).GetAwaiter().GetResult() ??
                throw new IOException("The listing ended early.");
            // The root is the folder with a negative Parent; First throws if the first frame holds
            // none.
            var rootRecord = first.Folders.First(f => f.Parent < 0);
            ulong rootFile = rootRecord.File;
            // A folder's position in this list is its listing-order number. Frames refer to
            // parents and containing folders by that number, so a parent must arrive before its
            // children.
            var folders = new List<ulong>();
            var seen = new HashSet<ulong>();
            var index = new VolumeIndex(drive.Root, rootFile);
            index.Build(each =>
            {
                ListFrame? frame = first;
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    foreach (var folder in frame.Folders)
                    {
                        // The root gets parent 0 and is never emitted itself, because the index
                        // was created with rootFile.
                        ulong parent = folder.Parent < 0 ? 0UL : folders[folder.Parent];
                        // The position is recorded before the duplicate check, so later numbers
                        // stay aligned even when an id repeats.
                        folders.Add(folder.File);
                        if (folder.Parent >= 0 && seen.Add(folder.File))
                            each(new UsnEntry(folder.File, parent, folder.Name, true, 0U, 0L,
                                0L, SearchDateMetadata.FileTimeTicks(folder.Modified)));
                    }
                    foreach (var file in frame.Files)
                    {
                        // seen keeps a repeated file id from being emitted twice; the first
                        // occurrence wins.
                        if (!seen.Add(file.File)) continue;
                        each(new UsnEntry(file.File, folders[file.Folder], file.Name, false,
                            0U, 0L, 0L, SearchDateMetadata.FileTimeTicks(file.Modified)));
                    }
                    // The summary frame ends the listing, and an error it reports aborts the whole
                    // import.
                    if (frame.Summary is { } summary)
                    {
                        if (summary.Error is not null) throw new IOException(summary.Error);
                        break;
                    }
                    frame = ListWire.ReadAsync(pipe, cancellation).GetAwaiter().GetResult() ??
                        throw new IOException("The listing ended before its summary.");
                }
            }, fallback: true);
            imported.Add(index);
            log?.Invoke($"Imported {index.Count:N0} permitted entries from {drive.Root}.");
        }
        if (imported.Count == 0)
            throw new IOException("No covered drive was available for the benchmark.");
        // SourceEntries sums Files over every reported drive, not only the imported ones.
        return new SearchBenchmarkSnapshot(
            imported.ToArray(), status.Version,
            status.Drives.Sum(d => d.Files), clock.Elapsed.TotalSeconds,
            baselineManaged, baselineWorkingSet);
    }
}
