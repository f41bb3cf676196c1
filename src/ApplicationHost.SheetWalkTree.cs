/*
 * Builds a seeded synthetic folder tree for the sheet walk, registers preset and list sheets, and
 * picks small files from the tree for stir writes. BuildTree follows a fixed plan of folders,
 * extensions, counts and size ranges, then adds loose root files and same-size pairs of files in
 * two places. Its Put helper sets file lengths rather than writing content, and it backdates write
 * and creation times. Fixture I/O faults become notes through AddNote instead of failures.
 * CollectStirFiles reads whatever lies under fixtureWork, so it only finds files once a tree
 * exists there.
 */
using System.IO.Pipes;
namespace BrariVo;
internal sealed partial class ApplicationHost : ApplicationContext
{
/// <remarks>
    /// SHEET WALK. Every sheet gets shown alone over the synthetic fixture tree and
    /// shot — presets and panels — with a hard cap on the whole run and a limit of
    /// 30 s on exit.
    /// </remarks>
    private sealed partial class SheetWalk
    {
        private static readonly TimeSpan StartUpLimit = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan Cap = TimeSpan.FromMinutes(8);
        private static readonly TimeSpan ExitLimit = TimeSpan.FromSeconds(30);
	        /// <summary>
	        /// Creates the fixture under work, which holds only file lengths and timestamps, not
	        /// real content. Names and sizes come from one seeded generator, so the same calls in
	        /// the same order give the same tree each run; times stay relative to the current
	        /// clock.
	        /// </summary>
	        private void BuildTree(string work)
	        {
	            Directory.CreateDirectory(work);
	            // Every helper below draws from this single generator. A Put that fails partway
	            // skips its later draws, which shifts every value after it.
	            var random = new Random(2026);
	            // Sparse marking is tried on each new file until one attempt fails. After that, no
	            // later file is marked, and limit caps their lengths at 8 MiB (8L << 20 =
	            // 8,388,608 bytes). Files made before the failure keep their full length.
	            bool sparse = true;
	            long limit = long.MaxValue;
	            string[] code = ["Main", "Player", "Renderer", "Scene", "Input", "Audio", "Network",
	                "Physics", "Loader", "Config", "Utils", "Camera", "Terrain", "Particles"];
	            string[] art = ["hero", "wall", "metal", "grass", "sky", "skin", "bark", "stone",
	                "fabric", "water", "concept", "banner"];
	            string[] movies = ["intro", "trailer", "teaser", "timelapse", "breakdown",
	                "showreel", "broll", "interview"];
	            string[] packs = ["backup", "assets", "release", "source", "scans", "delivery",
	                "archive", "export"];
	            string[] papers = ["invoice", "contract", "notes", "plan", "brief", "budget",
	                "report", "quote"];
	            string[] tools = ["setup", "installer", "launcher", "helper", "updater",
	                "viewer", "exporter", "tool"];
	            string[] songs = ["night-drive", "afterglow", "signal", "low-light", "drift",
	                "static", "harbor", "ember"];
	            // Picks one entry uniformly, using the shared generator.
	            string Word(string[] values) => values[random.Next(values.Length)];
	            // The base name follows the extension, and i only feeds photo numbers. For
	            // example, i = 4 gives IMG_3028 to IMG_3033. Archive years run from 2019 to 2025,
	            // because the upper bound of Next is exclusive.
	            string Stem(string ext, int i) => ext switch
	            {
	                "cs" or "cpp" or "h" or "json" or "shader" => Word(code),
	                "png" or "tga" or "exr" or "psd" => Word(art) + Word(["_albedo", "_normal", "_rough", "_mask", ""]),
	                "fbx" or "obj" or "blend" => Word(art) + "_model",
	                "jpg" or "jpeg" or "arw" or "dng" => "IMG_" + (3000 + i * 7 + random.Next(6)),
	                "mp4" or "mkv" or "mov" or "webm" => Word(movies) + "_v" + random.Next(1, 6),
	                "zip" or "7z" or "rar" or "iso" or "bak" => Word(packs) + "-" + random.Next(2019, 2026),
	                "pdf" or "docx" or "md" or "txt" or "xlsx" => Word(papers),
	                "exe" or "dll" or "msi" or "pdb" => Word(tools),
	                "mp3" or "wav" or "flac" or "ogg" => Word(songs),
	                _ => "file",
	            };
	            DateTime FileTime()
	            {
	                // About 4% of files look freshly touched, between 5 and 179 minutes old.
	                if (random.NextDouble() < 0.04) return DateTime.UtcNow.AddMinutes(-random.Next(5, 180));
	                // Raising the draw to the power 2.6 pushes most ages toward the present within
	                // a four-year span. For example, a draw of 0.5 gives 0.5^2.6 ≈ 0.165, and
	                // 0.165 × 1460 ≈ 241 days ago.
	                var t = DateTime.UtcNow.AddDays(-Math.Pow(random.NextDouble(), 2.6) * 365 * 4);
	                // Subtracts up to just under a day of minutes so the stamps do not all share a
	                // time of day.
	                return t.AddMinutes(-random.Next(0, 1440));
	            }
	            void Put(string path, long bytes, DateTime? at = null)
	            {
	                try
	                {
	                    // Creates the parent folder on demand, so plan entries need no separate
	                    // folder step.
	                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
	                    using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
	                    {
	                        if (sparse)
	                        {
	                            // A false return or a throw from the sparse control call turns
	                            // sparse marking off for this file and every later one.
	                            try { sparse = DeviceIoControl(stream.SafeFileHandle, FsctlSetSparse,
	                                IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero); }
	                            catch (Exception) { sparse = false; }
	                            // unsparsed (FAT volume): no oversized file, a write cap
	                            if (!sparse) limit = 8L << 20;
	                        }
	                        // Only the length is set, so a sparse file claims its full size
	                        // without storing data. On a volume without sparse support, a request
	                        // for 620,000 KiB becomes 8 MiB.
	                        stream.SetLength(Math.Min(bytes, limit));
	                    }
	                    // Pairs pass an explicit time; other files draw a fresh one.
	                    var made = at ?? FileTime();
	                    File.SetLastWriteTimeUtc(path, made);
	                    // Creation is set 0 to 39 days before the last write, so creation never
	                    // comes after the write.
	                    File.SetCreationTimeUtc(path, made.AddDays(-random.Next(0, 40)));
	                }
	                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
	                {
	                    // a fault of the rig is not a result about the program — noted
	                    AddNote($"fixture: {Path.GetFileName(path)}: {error.Message}");
	                }
	            }
	            (string folder, string[] kinds, int files, long small, long large)[] plan =
	            [
	                ("Projects\\Alpha\\src", ["cs", "cpp", "h", "json", "shader"], 22, 1, 180),
	                ("Projects\\Alpha\\assets\\textures", ["png", "tga", "exr"], 16, 400, 24_000),
	                ("Projects\\Alpha\\assets\\models", ["fbx", "blend", "obj"], 10, 800, 160_000),
	                ("Projects\\Alpha\\assets\\audio", ["wav", "ogg"], 8, 300, 40_000),
	                ("Projects\\Alpha\\docs", ["pdf", "md", "docx"], 8, 20, 9_000),
	                ("Projects\\Alpha\\build\\Release", ["dll", "exe", "pdb"], 10, 60, 90_000),
	                ("Projects\\Beta\\src", ["cs", "h", "json"], 14, 1, 120),
	                ("Projects\\Beta\\renders", ["png", "exr", "mp4"], 12, 900, 220_000),
	                ("Projects\\Beta\\assets", ["png", "fbx", "psd"], 9, 500, 90_000),
	                ("Projects\\Gamma\\src", ["cpp", "h", "shader"], 12, 1, 150),
	                ("Projects\\Gamma\\notes", ["md", "txt", "pdf"], 8, 1, 800),
	                ("Photos\\2022\\Italy", ["jpg", "arw"], 14, 2_000, 26_000),
	                ("Photos\\2023\\Lithuania", ["jpg", "jpeg"], 18, 1_500, 14_000),
	                ("Photos\\2023\\Alps", ["jpg", "dng"], 12, 3_000, 30_000),
	                ("Photos\\2024\\Studio", ["jpg", "png", "psd"], 14, 2_000, 180_000),
	                ("Videos\\Raw", ["mp4", "mov"], 5, 120_000, 620_000),
	                ("Videos\\Edits", ["mp4", "mkv"], 6, 40_000, 300_000),
	                ("Videos\\Exports", ["mp4", "webm"], 6, 20_000, 150_000),
	                ("Music\\Albums\\Night Drive", ["mp3", "flac"], 10, 3_000, 38_000),
	                ("Music\\Singles", ["mp3", "wav"], 8, 3_000, 52_000),
	                ("Downloads", ["zip", "exe", "msi", "iso", "pdf", "png"], 20, 100, 480_000),
	                ("Archive\\2019", ["zip", "7z", "rar"], 6, 20_000, 420_000),
	                ("Archive\\2020", ["zip", "7z"], 5, 20_000, 380_000),
	                ("Archive\\2021", ["zip", "rar"], 6, 10_000, 300_000),
	                ("Archive\\2022", ["zip", "7z", "iso"], 6, 10_000, 450_000),
	                ("Documents\\Invoices", ["pdf"], 14, 40, 600),
	                ("Documents\\Contracts", ["pdf", "docx"], 6, 80, 2_500),
	                ("Documents\\Notes", ["txt", "md"], 12, 1, 60),
	                ("Tools\\Blender", ["exe", "dll", "zip"], 8, 200, 120_000),
	                ("Tools\\Utilities\\Backups", ["bak", "zip"], 6, 5_000, 90_000),
	            ];
	            // Each plan row yields exactly its file count, with each file's extension drawn
	            // from that row's kinds.
	            foreach (var (folder, kinds, files, small, large) in plan)
	            {
	                for (int i = 0; i < files; i++)
	                {
	                    string kind = kinds[random.Next(kinds.Length)];
	                    // The size is log-uniform in KiB between small and large, so small files
	                    // outnumber large ones. For example, with small = 1, large = 180 and a
	                    // draw of 0.5, the result is e^(0.5·ln 180) = √180 ≈ 13.4 KiB.
	                    double kib = Math.Exp(Math.Log(small) + random.NextDouble() * (Math.Log(large) - Math.Log(small)));
	                    // The two-digit counter (01, 02, …) makes names unique within a folder,
	                    // even when Stem repeats, such as Main-01.cs and Main-02.cs.
	                    Put(Path.Combine(work, folder, $"{Stem(kind, i)}-{i + 1:00}.{kind}"), (long)(kib * 1024));
	                }
	            }
	            // Loose files at the root, sized in KiB, use a freshly drawn time.
	            foreach (var (file, kib) in new (string file, long kib)[]
	            {
	                ("readme.txt", 2), ("notes.md", 8), ("budget-2024.xlsx", 140),
	                ("project-plan.pdf", 900), ("cover.jpg", 4_200),
	                ("setup.exe", 38_000), ("backup-2024.zip", 310_000),
	                ("showreel.mp4", 540_000), ("invoice-0412.pdf", 180),
	            })
	                Put(Path.Combine(work, file), kib * 1024);
	            // Each pair gets the same length and holds no written content. The copy is dated 1
	            // to 89 days before the source.
	            foreach (var (source, copy, kib) in new (string source, string copy, long kib)[]
	            {
	                (@"Downloads\texture-pack.zip", @"Archive\2022\texture-pack.zip", 260_000),
	                (@"Videos\Edits\intro_v2.mp4", @"Videos\Exports\intro_v2.mp4", 85_000),
	                (@"Projects\Alpha\assets\models\hero.blend", @"Projects\Beta\assets\hero.blend", 48_000),
	                (@"Tools\Blender\addon.zip", @"Downloads\addon.zip", 12_000),
	                (@"Photos\2023\Alps\panorama.jpg", @"Photos\2024\Studio\panorama.jpg", 21_000),
	            })
	            {
	                // One shared draw ties the two timestamps of a pair together.
	                var when = FileTime();
	                Put(Path.Combine(work, source), kib * 1024, when);
	                Put(Path.Combine(work, copy), kib * 1024, when.AddDays(-random.Next(1, 90)));
	            }
	        }
	        #region Sheet coverage
	        /// <summary>
	        /// Lists the two sheet groups. "presets" is the Group value that PresetShot assigns.
	        /// </summary>
	        private static readonly string[] AllGroups = ["presets", "panels"];
	        /// <summary>Timer callback at the hard cap.</summary>
	        private void Watchdog(object _)
	        {
	            // Forwards the timer's state-taking callback to the parameterless overload.
	            Watchdog();
	        }
	        /// <summary>A preset tab shown as an entry sheet.</summary>
	        private void PresetShot(string template, string title, Func<bool> ready, bool map, int readyMs = 10000) => shots.Add(new SheetShot
	        {
	            Id = "preset-" + template.ToLowerInvariant(), Group = "presets", Title = "Preset: " + title,
	            Setup = () => ShowAsync(PresetTab(template)),
	            Ready = ready,
	            ReadyMs = readyMs,
	            SettleMs = 800,
	            Adjust = map ? FitAsync : null,
	        });
	        /// <summary>List modes share one walk differing only in which records they build.</summary>
	        private void ListShot(string id, ListMode mode, string title, Func<bool> ready, int readyMs = 8000) =>
	            PanelShot("list-" + id, "List: " + title, PanelKind.List,
	                p => p.ListOf = mode, true,
	                ready,
	                readyMs, 800);
        #endregion
        #region Sheets
	        /// <summary>Picks small fixture files for the stir writes.</summary>
	        private void CollectStirFiles()
	        {
	            // small files only
	            try
	            {
	                // A fixed seed makes the shuffle below repeat for the same list of candidates.
	                var rng = new Random(5);
	                // Keeps files below 4 MiB (4 << 20 bytes) by reported length. A sparse file
	                // counts at its full logical size, so large sparse files are excluded.
	                var candidates = Directory.EnumerateFiles(fixtureWork, "*", SearchOption.AllDirectories)
	                    .Where(f => new FileInfo(f).Length < 4 << 20).ToList();
	                // Ordering by random keys shuffles the list, and Take yields at most 80 files,
	                // or fewer if fewer qualify. The results are appended, so calling this again
	                // adds more entries. If enumeration throws, ToList fails before AddRange and
	                // nothing is added.
	                stirFiles.AddRange(candidates.OrderBy(_ => rng.Next()).Take(80));
	            }
	            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
	        }
        #endregion
    }
}
