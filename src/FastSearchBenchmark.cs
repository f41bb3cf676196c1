/*
 * Builds two synthetic in-memory volume indexes of report names, with one real archive file on
 * disk per thousand names and a folder the current user may not list, then times a paged
 * newest-first *.rar search routed through OverPipe. The Build callback both writes the disk
 * fixtures and streams entries, so folder permissions change during indexing; each folder's
 * original descriptor is captured first and restored in the finally block. Three unmeasured
 * searches come first. Each of the twenty timed searches then checks the page size, the hidden
 * item and the expected first hit, and the p95 is written as JSON and checked against 250 ms.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace BrariVo;

// Creates three million metadata rows and searches them through the named pipe and VolumeIndex.
public static class FastSearchBenchmark
{
  public static void Run(string runtime, int count = 3000000)
  {
    // Requests outside one to eight million are pulled into that range, which also keeps every
    // number within the eight-digit name format.
    count = Math.Clamp(count, 1000000, 8000000);
    string home = Path.Combine(Path.GetFullPath(runtime), "benchmark-files");
    Directory.CreateDirectory(home);
    // Each entry's modified time is this base plus its global number in ticks, so a higher report
    // number is always newer.
    long basis = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
    var clock = Stopwatch.StartNew();
    var indexes = new List<VolumeIndex>();
    var restricted = new List<(DirectoryInfo Folder, byte[] Security)>();
    using var identity = WindowsIdentity.GetCurrent();
    try
    {
      for (int part = 0; part < 2; ++part)
      {
        string root = Path.Combine(home, "part-" + part);
        // Part 0 takes count / 2 names and part 1 takes the rest; with 3,000,001 that is 1,500,000
        // names from 0 and 1,500,001 names from 1,500,000.
        Directory.CreateDirectory(root); int first = part * (count / 2), size = part == 0 ? count / 2 : count - count / 2;
        var index = new VolumeIndex(root + "\\", 5);
        index.Build(each =>
        {
          for (int i = 0; i < size; ++i)
          {
            // Only every thousandth name is an archive, and only archives exist on disk.
            string extension = i % 1000 == 0 ? ".rar" : ".dat";
            string name = $"report-{first + i:D8}{extension}";
            long ticks = basis + first + i;
            if (extension == ".rar")
            {
              string physical = Path.Combine(root, name);
              File.WriteAllText(physical, "owned metadata benchmark fixture");
              // The file on disk gets the same timestamp as its index entry, so the two agree.
              File.SetLastWriteTimeUtc(physical, new DateTime(ticks, DateTimeKind.Utc));
            }
            each(new UsnEntry((ulong)(1000 + i), 5, name, false, 0, 0, 0, ticks));
          }
          // Prove non-owned tree pruning and per-item access without making the benchmark administrator-only.
          const string blocked = "denied-newer.rar";
          var privateFolder = new DirectoryInfo(Path.Combine(root, "Restricted")); privateFolder.Create();
          File.WriteAllText(Path.Combine(privateFolder.FullName, blocked), "owned denial fixture");
          // The descriptor is recorded before the deny rule is built and applied, so the finally
          // block can restore the folder even if a later step fails.
          restricted.Add((privateFolder, privateFolder.GetAccessControl().GetSecurityDescriptorBinaryForm()));
          var security = privateFolder.GetAccessControl();
          security.AddAccessRule(new FileSystemAccessRule(identity.User!, FileSystemRights.ListDirectory,
                  AccessControlType.Deny));
          privateFolder.SetAccessControl(security);
          // The folder takes the id right after the last report (1000 + size), and the blocked
          // file names that id as its parent.
          each(new UsnEntry((ulong)(1000 + size), 5, "Restricted", true, 0, 0, 0, basis));
          // Its time, basis + count + 1000, is later than any report's basis + count - 1, so it
          // would lead a newest-first page unless the access checks drop it.
          each(new UsnEntry((ulong)(1001 + size), (ulong)(1000 + size), blocked, false, 0, 0, 0, basis + count + 1000));
        }, true);
        indexes.Add(index);
      }
      // Build time stops here; a forced, blocking, compacting collection then settles the heap
      // before memory is read and searches are timed.
      clock.Stop(); GC.Collect(2, GCCollectionMode.Forced, true, true);
      var request = new SearchRequest("*.rar", SearchSort.Modified, true, 0, 300);
      // Each call hands the request to OverPipe, and the handler rebuilds a SearchRequest from the
      // wire fields, listing a folder only when CanList returns true and keeping items that pass
      // CanRead.
      IndexReply Search()
          => FastSearchNativeTests.OverPipe(request, wire
              => IndexSearch.Find(indexes,
                                  new SearchRequest(wire.Query, wire.Sort, wire.Descending, wire.Offset, wire.Limit),
                                  path => VolumeListing.CanList(path) is true, "ready",
                                  default, SearchItemAccess.CanRead));
      for (int i = 0; i < 3; ++i) Search();
      var times = new List<double>(); IndexReply reply = null!;
      for (int i = 0; i < 20; ++i)
      {
        var warm = Stopwatch.StartNew(); reply = Search(); times.Add(warm.Elapsed.TotalMilliseconds);
        if (reply.Hits.Length != 300 || reply.Hits.Any(hit => hit.Path.EndsWith("denied-newer.rar", StringComparison.Ordinal)))
          throw new InvalidOperationException("Search lost page slots or exposed a denied item.");
        // The expected first hit is part 1's last archive: with 3,000,000 names, 1,500,000 +
        // 1,499,999 / 1000 * 1000 = 2,999,000, so report-02999000.rar.
        int index = count / 2 + (count - count / 2 - 1) / 1000 * 1000;
        if (!reply.Hits[0].Path.EndsWith($"report-{index:D8}.rar", StringComparison.Ordinal))
          throw new InvalidOperationException("The latest permitted archive was not the first result.");
      }
      // Of 20 sorted samples, ceil(20 * 0.95) - 1 = 18 picks the second-slowest as p95; the median
      // below is times[10].
      times.Sort(); double p95 = times[(int)Math.Ceiling(times.Count * 0.95) - 1];
      bool budget = p95 <= 250;
      var report = new
      {
        Passed = budget,
        Query = "*.rar",
        Entries = count,
        Matches = reply.Hits.Length,
        FirstResult = reply.Hits[0].Path,
        BuildSeconds = clock.Elapsed.TotalSeconds,
        ManagedMemoryBytes = GC.GetTotalMemory(false),
        MedianMs = times[times.Count / 2],
        P95Ms = p95,
        Method = "Three-million-entry in-memory file table split over two owned folders, real Windows directory and item permissions, actual named-pipe JSON and RunAsClient. Excludes privileged NTFS enumeration and SCM startup."
      };
      Directory.CreateDirectory(runtime);
      File.WriteAllText(Path.Combine(runtime, "fast-search-benchmark.json"),
                        JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
      Console.WriteLine($"Warm *.rar: p95 {p95:0.0} ms over {count:N0} names; real pipe and metadata access; {reply.Hits.Length} permitted rows.");
      // The JSON report is written before this throw, so an over-budget run still leaves its
      // measurements.
      if (!budget) throw new InvalidOperationException("Warm Search p95 exceeded 250 ms.");
    }
    finally
    {
      foreach (var (folder, security) in restricted)
      {
        // Only the access section of each saved descriptor is written back, which removes the deny
        // rule.
        var access = new DirectorySecurity();
        access.SetSecurityDescriptorBinaryForm(security, AccessControlSections.Access);
        folder.SetAccessControl(access);
      }
    }
  }
}
