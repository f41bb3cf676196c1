/*
 * Writes two SQLite scan databases by hand and points FolderSizes at their parent work directory.
 * One is a full scan of X:\BrariVoTest\Data; the other, deep-process, covers only Photos with
 * different numbers. The checks cover name filtering, searching below a folder in saved scans,
 * per-subfolder totals, which database answers when both cover a folder, and folders no scan
 * covers. The X: paths exist only as rows, never on disk.
 */
using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>Filtering a folder's listing, and what a saved scan says a folder's total is.</summary>
public static class FolderSizesTests
{
 public static void Run(string runtime)
 {
  int checks = 0;
  void Check(bool value, string name)
  {
   if (!value) throw new InvalidOperationException("Folder sizes: " + name);
   checks++;
  }
  string work = Path.Combine(runtime, "sizes-test-" + Guid.NewGuid().ToString("N")[..8]);
  string roots = Path.Combine(work, "roots");
  Directory.CreateDirectory(roots);
  try
  {
   string full = @"X:\BrariVoTest\Data";
   Build("full", new[]
   {
    (full, "", true, 300L, 3L),
    (full + @"\Photos", full, true, 200L, 2L),
    (full + @"\Music", full, true, 100L, 1L),
    (full + @"\notes.txt", full, false, 5L, 1L),
   }, roots);
   // 999 and 9 differ from the full scan, so any result shows which database answered.
   Build("deep-process", new[]
   {
    (full + @"\Photos", "", true, 999L, 9L),
    (full + @"\Photos\2026", full + @"\Photos", true, 999L, 9L),
   }, roots);
   var sizes = new FolderSizes(null, work);
   Check(FolderSizes.NameMatches("", "x") && FolderSizes.NameMatches("OTE", "notes.txt") && !FolderSizes.NameMatches("zip", "notes.txt"), "a plain filter is text anywhere in the name, any case");
   // Wildcards require the whole name to fit, ignoring case; "n?tes" fails because ".txt" is left
   // over.
   Check(FolderSizes.NameMatches("*.TXT", "notes.txt") && !FolderSizes.NameMatches("*.txt", "notes.txt.bak") && FolderSizes.NameMatches("n?tes.*", "notes.txt") && !FolderSizes.NameMatches("n?tes", "notes.txt"), "with * and ? the whole name must fit");
   // The limit is 2000; one hit leaves overflow false.
   var (found, overflow) = sizes.FindBelow(full, "*.txt", 2000);
   Check(!overflow && found.Length == 1 && found[0] is not null && found[0].Name == "notes.txt" && !found[0].IsDirectory && found[0].Bytes == 5, "a filter below a folder finds names in its scans");
   var everything = sizes.FindBelow(full, "o", 2000).Items;
   // "o" hits Photos and notes.txt; the searched folder itself must never be among the results.
   Check(everything.Any(e => e.Name == "Photos" && e.IsDirectory) && everything.All(e => !e.Path.Equals(full, StringComparison.OrdinalIgnoreCase)), "folders match too, and never the folder itself");
   // An empty filter returns nothing rather than everything.
   Check(sizes.FindBelow(full, "", 2000).Items.Length == 0 && sizes.FindBelow(@"Q:\NoSuchFolder", "notes", 2000).Items.Length == 0, "no filter, or no scan below, finds nothing");
   FolderSizes.Answer answer = sizes.Look(full);
   // Two folders, Photos and Music: the file row and the root itself are not counted.
   bool saved = !answer.Live && answer.Known && answer.Folders.Count == 2;
   // Folder keys are lower-cased full paths.
   var photos = saved ? answer.Folders[(full + @"\Photos").ToLowerInvariant()] : default;
   Check(saved && photos.Bytes == 200 && photos.Files == 2 && !photos.Partial && answer.Root.Equals(full, StringComparison.OrdinalIgnoreCase), "a saved scan gives each subfolder its total, and says which scan");
   Check(!answer.Folders.ContainsKey(full + @"\notes.txt"), "files are not folders");
   FolderSizes.Answer preferred = sizes.Look(full + @"\Photos");
   // Both databases cover Photos; the answer passes only if it is empty or holds no partial sizes.
   Check(preferred.Folders.Count == 0 || preferred.Folders.Values.All(s => !s.Partial), "the full scan is preferred over a deeper process-paths one");
   // Removing the full scan leaves only deep-process; a new FolderSizes instance reads the
   // remaining file.
   File.Delete(Path.Combine(roots, "full.sqlite"));
   photos = new FolderSizes(null, work).Look(full + @"\Photos").Folders.Values.Single();
   // The single Photos\2026 row reports 999 bytes and is marked partial.
   Check(photos.Bytes == 999 && photos.Partial, "a process-paths scan's sizes count as partial");
   FolderSizes.Answer unknown = sizes.Look(@"D:\Elsewhere");
   Check(!unknown.Known && unknown.AsOfUtc is null, "a folder no scan covers has no sizes");
   Check(sizes.Get("") is null, "no folder, no sizes");
  }
  finally
  {
   SqliteConnection.ClearAllPools();
   try { Directory.Delete(work, true); } catch (IOException) { }
  }
  Console.WriteLine($"PASS {checks} folder size checks.");
 }
 /// <summary>
 /// Creates one scan database with case-insensitive path and parent columns. Directory rows store 0
 /// in bytes and carry their total in totalbytes, and modified is left NULL. Pooling is off, so
 /// disposing the connection releases the file and the later File.Delete can succeed.
 /// </summary>
 static void Build(string name, (string Path, string Parent, bool Directory, long Bytes, long Files)[] rows, string roots)
 {
  var connection = new SqliteConnectionStringBuilder { DataSource = Path.Combine(roots, name + ".sqlite"), Pooling = false };
  using var db = new SqliteConnection(connection.ToString());
  db.Open();
  using (var create = db.CreateCommand())
  {
   create.CommandText = "CREATE TABLE entries(path TEXT NOT NULL UNIQUE COLLATE NOCASE,parent TEXT NOT NULL COLLATE NOCASE,name TEXT NOT NULL,directory INTEGER NOT NULL,bytes INTEGER NOT NULL,modified INTEGER,totalbytes INTEGER NOT NULL,files INTEGER NOT NULL)";
   create.ExecuteNonQuery();
  }
  foreach (var row in rows)
  {
   using var insert = db.CreateCommand();
   insert.CommandText = "INSERT INTO entries VALUES($p,$parent,$n,$d,$b,NULL,$t,$f)";
   insert.Parameters.AddWithValue("$p", row.Path);
   insert.Parameters.AddWithValue("$parent", row.Parent);
   insert.Parameters.AddWithValue("$n", Path.GetFileName(row.Path));
   insert.Parameters.AddWithValue("$d", row.Directory ? 1 : 0);
   insert.Parameters.AddWithValue("$b", row.Directory ? 0L : row.Bytes);
   insert.Parameters.AddWithValue("$t", row.Bytes);
   insert.Parameters.AddWithValue("$f", row.Files);
   insert.ExecuteNonQuery();
  }
 }
}
