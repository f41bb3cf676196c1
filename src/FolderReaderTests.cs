/*
 * Builds a throwaway tree of folders a, a\inner and b plus three files, then compares
 * FolderReader's listing with .NET's own enumeration. It also checks item identity, the size on
 * disk, and a missing folder. If the volume can make a hard link, a DiskSource scan checks that
 * each name shows the file's size while the totals count it once. The finally block clears SQLite
 * connection pools and deletes the tree, ignoring IO errors.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>What the browser shows for a folder's own files. Each name is its own line, a
/// hard link is one of several lines with the same identity, and .. stands for something else.</summary>
public static class FolderReaderTests
{
 /// <summary>
 /// Win32 call; a false return is what sends the test down the skip branch.
 /// </summary>
 [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
 static extern bool CreateHardLink(string link, string existing, nint security);
 public static void Run(string runtime)
 {
  int checks = 0;
  void Check(bool value, string name)
  {
   if (!value) throw new InvalidOperationException("Folder reader: " + name);
   checks++;
  }
  string root = Path.Combine(runtime, "folder-reader-" + Guid.NewGuid().ToString("N")[..8]);
  Directory.CreateDirectory(Path.Combine(root, "a", "inner"));
  Directory.CreateDirectory(Path.Combine(root, "b"));
  File.WriteAllBytes(Path.Combine(root, "a", "one.bin"), new byte[1000]);
  File.WriteAllBytes(Path.Combine(root, "a", "inner", "two.bin"), new byte[30]);
  File.WriteAllText(Path.Combine(root, "name with spaces and ünïcode.txt"), "hello");
  try
  {
   var items = FolderReader.Read(root);
   var expected = new DirectoryInfo(root).EnumerateFileSystemInfos().ToDictionary(i => i.Name);
   // Compares the count, then per name the attributes, the length for files, and the modified time
   // converted by FolderReader.Time against LastWriteTimeUtc.
   Check(items.Count == expected.Count && items.All(i => expected.TryGetValue(i.Name, out var fs) && fs.Attributes == i.Attributes && (i.IsDirectory || ((FileInfo)fs).Length == i.Size) && FolderReader.Time(i.Modified) == fs.LastWriteTimeUtc), "a folder lists as .NET lists it: names, attributes, sizes and times");
   Check(!items.Any(i => i.Name is "." or ".."), "the folder itself and its parent are not items");
   uint serial = FolderReader.VolumeSerial(root);
   var one = FolderReader.Read(Path.Combine(root, "a")).Single(i => i.Name == "one.bin");
   // The identity built from the volume serial and the listed file id must equal the one DiskStore
   // reads from the file.
   Check(FolderReader.Identity(serial, one.FileId) == DiskStore.FileIdentity(Path.Combine(root, "a", "one.bin")), "an item's identity is the one read from the file itself");
   // Zero is allowed, for example for data stored inside the file record; otherwise the allocation
   // covers the 1000 bytes.
   Check(one.Allocated >= one.Size || one.Allocated == 0, "size on disk is listed too");
   bool rejected = false;
   try { FolderReader.Read(Path.Combine(root, "nowhere")); }
   catch (DirectoryNotFoundException) { rejected = true; }
   Check(rejected, "a folder that is not there says so");
   string first = Path.Combine(root, "a", "one.bin");
   string second = Path.Combine(root, "b", "one-link.bin");
   if (CreateHardLink(second, first, nint.Zero))
   {
    using var store = new DiskSource(Path.Combine(runtime, "folder-reader-store-" + Guid.NewGuid().ToString("N")[..8]));
    store.OpenAsync(root, DiskScanScope.Full).GetAwaiter().GetResult();
    DateTime until = DateTime.UtcNow.AddSeconds(20);
    while (store.Status.Phase != "Live" && DateTime.UtcNow < until) Thread.Sleep(50);
    Check(store.Status.Phase == "Live", "the fixture scans");
    Check(store.Get(second)?.Bytes == 1000 && store.Get(first)?.Bytes == 1000, "each name of a hard-linked file shows its size");
    // 1035 = 1000 (one.bin, once) + 30 (two.bin) + 5 ("hello"), and 3 files although four names
    // exist.
    Check(store.Status.Bytes == 1035 && store.Status.Files == 3, $"the totals count a hard-linked file once ({store.Status.Bytes} bytes, {store.Status.Files} files)");
    // a totals 1030 (1000 + 30) while b totals 0, so the linked bytes are charged under a only.
    Check(store.Get(Path.Combine(root, "a"))?.TotalBytes == 1030 && store.Get(Path.Combine(root, "b"))?.TotalBytes == 0, "in its first place");
   }
   else Console.WriteLine("SKIP hard-link check: this volume does not make hard links.");
  }
  finally
  {
   SqliteConnection.ClearAllPools();
   try { Directory.Delete(root, true); } catch (IOException) { }
  }
  Console.WriteLine($"PASS {checks} folder reader checks.");
 }
}
