/*
 * Generates three synthetic drive indexes from deterministic hashes, optionally churns the largest
 * one through journal-style changes, and then times searches on them while a background writer
 * keeps changing it. Build turns each drive's size and seed into a Shape whose methods derive
 * every folder and file name, parent, folder and timestamp from H, U and Token, and feeds them to
 * a VolumeIndex. Run builds C:, F: and D:, optionally applies a change layer to C: through the
 * shared MoveFolder and Apply calls, and opens an IndexEngine over all three indexes. It then
 * starts the writer task, runs each selected query through first, repeated, re-sorted and paged
 * asks, and stops the writer before printing totals and writing a JSON report. The writer and the
 * setup share the random generator, the next-identifier counter and the stack of folders moved
 * into the Recycle Bin.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

// Search timings on drives of a real size and shape. The three drives are generated from hashes
// rather than read: C: with 4.28 million names and a Recycle Bin, F: and D: smaller. Folder names mix
// common folder names, random tokens, versioned and GUID-like names and WinSxS-style component
// names; three percent of the folders are hot and hold 40% of the files. With the journal on, C:
// first gets a change layer of temporaries, screenshots, builds, modified files and folder moves, and
// a writer keeps applying such changes while the queries run.
[System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
public static class SearchRealShapeBenchmark
{
    /// <summary>
    /// Identifier ranges kept apart from each other: top folders hang from RootFile, folder k gets
    /// FolderBase + k, file i gets FileBase + i, and the Recycle Bin uses 900 and 901, below every
    /// generated folder.
    /// </summary>
    const ulong RootFile = 5,
        FolderBase = 1_000,
        FileBase = 20_000_000,
        BinFolder = 900,
        BinUser = 901;

    /// <summary>
    /// Number of .png entries placed in the Recycle Bin user folder on drives built with recycleBin
    /// set.
    /// </summary>
    const int BinFiles = 3_000;

    // About five years.
    const long SpanSeconds = 5 * 365 * 24 * 3600L;

    /// <summary>
    /// Start of the generated timestamp range in ticks; folder dates fall within SpanSeconds after
    /// it.
    /// </summary>
    static readonly long Basis = new DateTime(2021, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;

    /// <summary>
    /// The first Tops.Length folder indices (12) are the top-level folders directly under the root,
    /// named from this list in order; they never receive generated files.
    /// </summary>
    static readonly string[] Tops =
    [
        "Windows",
        "Program Files",
        "Program Files (x86)",
        "Users",
        "ProgramData",
        "Epic Games",
        "Python312",
        "msys64",
        "tools",
        "Games",
        "Unreal Projects",
        "Blender Foundation",
    ];

    // The names that occur in real folders: source, build, release and engine folders; translations
    // and caches; system and app data folders.
    static readonly string[] CommonFolders =
    [
        "src",
        "bin",
        "obj",
        "Release",
        "Debug",
        "x64",
        "x86",
        "en-US",
        "de-DE",
        "Content",
        "Textures",
        "Materials",
        "cache",
        "Cache",
        "assets",
        "lib",
        "include",
        "node_modules",
        "__pycache__",
        "Resources",
        "icons",
        "images",
        "Images",
        "data",
        "Data",
        "Plugins",
        "Binaries",
        "Intermediate",
        "Saved",
        "Config",
        "Source",
        "Private",
        "Public",
        "Engine",
        "Shaders",
        "fonts",
        "locales",
        "dist",
        "build",
        "tests",
        "docs",
        "examples",
        "site-packages",
        "Microsoft",
        "Windows",
        "System32",
        "drivers",
        "LocalState",
        "TempState",
        "AppData",
        "Local",
        "Roaming",
        "Packages",
        "temp",
        "Logs",
        "backup",
        "old",
        "v1",
        "v2",
        "Win64",
    ];

    /// <summary>
    /// Stems for about a quarter of generated file names; the rest get random tokens.
    /// </summary>
    static readonly string[] CommonStems =
    [
        "icon",
        "index",
        "readme",
        "license",
        "logo",
        "__init__",
        "main",
        "background",
        "thumbnail",
        "preview",
        "default",
        "config",
        "settings",
        "style",
        "app",
        "utils",
        "test",
        "data",
        "manifest",
        "resource",
        "image",
        "button",
        "arrow",
        "close",
        "check",
        "small",
        "large",
        "normal",
        "diffuse",
        "roughness",
        "metallic",
        "albedo",
        "splash",
        "banner",
        "help",
        "about",
        "error",
        "warning",
        "info",
        "favicon",
    ];

    /// <summary>
    /// Extensions for file names outside the .png, .dll, .ttf and .blend bands picked in FileName.
    /// </summary>
    static readonly string[] OtherExtensions =
    [
        ".js",
        ".py",
        ".json",
        ".h",
        ".cpp",
        ".txt",
        ".xml",
        ".dat",
        ".pak",
        ".uasset",
        ".jpg",
        ".mui",
        ".exe",
        ".ini",
        ".log",
        ".cs",
        ".pyc",
        ".ts",
        ".md",
        ".html",
        ".css",
        ".manifest",
        ".cat",
        ".sys",
        ".bin",
        ".tga",
        ".exr",
        ".fbx",
        ".mat",
        ".yml",
        ".lua",
        ".so",
        ".a",
        ".lib",
        ".pdb",
        ".obj",
        ".wav",
        ".ogg",
    ];

    sealed class Shape
    {
        /// <summary>
        /// Drive root such as "C:\\"; PathStats uses its length as the prefix of every path.
        /// </summary>
        public required string Root;
        /// <summary>
        /// Index that Build fills and that MoveFolder and the journal code later change.
        /// </summary>
        public required VolumeIndex Index;
        /// <summary>
        /// Folders and Files split the drive's name count; Seed separates each drive's hash streams
        /// by being folded into every salt.
        /// </summary>
        public required int Folders,
            Files,
            Seed;
        /// <summary>
        /// Parent index per folder, or -1 for a top folder; always below the folder's own index, so
        /// a parent comes earlier.
        /// </summary>
        public required int[] Parent;
        /// <summary>
        /// Count of hot folders, the indices Tops.Length to Tops.Length + Hot - 1, which receive
        /// 40% of files.
        /// </summary>
        public required int Hot;
        public ulong FolderId(int k) => FolderBase + (ulong)k;

        /// <summary>
        /// A parent of -1 maps to RootFile, so top folders sit directly under the root.
        /// </summary>
        public ulong ParentId(int k) => Parent[k] >= 0 ? FolderBase + (ulong)Parent[k] : RootFile;

        public ulong FileId(int i) => FileBase + (ulong)i;

        public string FolderName(int k)
        {
            // Top folders keep their fixed names; all others derive from the salted hash h.
            if (k < Tops.Length)
                return Tops[k];
            // h % 100 picks the name form: below 45 a common folder name, 45 to 74 a 5 to 14
            // character token, 75 to 89 a token with a version such as "abcd-7.3.42", 90 to 96 a
            // braced 8-4-4-12 token and 97 to 99 a long component-style name.
            var h = H(k, Seed * 10 + 1);
            var shape = (int)(h % 100);

            return shape < 45
                ? CommonFolders[(int)((h / 100) % (ulong)CommonFolders.Length)]
                : shape < 75
                ? Token(h, 5, 14)
                : shape < 90
                ? Token(h, 4, 10) + "-" + ((h / 7) % 20) + "." + ((h / 11) % 10) + "." + ((h / 13) % 100)
                : shape < 97
                ? "{" +
                  Token(h, 8, 8) +
                  "-" +
                  Token(h >> 7, 4, 4) +
                  "-" +
                  Token(h >> 13, 4, 4) +
                  "-" +
                  Token(h >> 19, 12, 12) +
                  "}"
                : "amd64_microsoft-windows-" + Token(h, 20, 30) + "_31bf3856ad364e35_10.0.26100." + (h % 5000) + "_none_" + Token(h >> 9, 16, 16);
        }

        /// <summary>
        /// 40% of files go to a hot folder and the rest spread evenly over all non-top folders;
        /// both results stay between Tops.Length and Folders - 1 because U is below 1.
        /// </summary>
        public int FileFolder(int i) =>
            U(i, Seed * 10 + 2) < 0.4
                ? Tops.Length + (int)(U(i, Seed * 10 + 3) * Hot)
                : Tops.Length + (int)(U(i, Seed * 10 + 4) * (Folders - Tops.Length));

        public string FileName(int i)
        {
            // h chooses the stem and extension pattern, and u, drawn with a different salt,
            // chooses the extension band.
            var h = H(i, Seed * 10 + 5);
            var u = U(i, Seed * 10 + 6);
            // When h % 4 is 0 the stem is a common one, with an "_N" suffix (N below 64) unless (h
            // / 300) % 3 is 0; otherwise it is a 4 to 24 character token.
            var stem = h % 4 == 0 ? CommonStems[(int)((h / 4) % (ulong)CommonStems.Length)] + (h / 300 % 3 == 0 ? "" : "_" + (h / FolderBase % 64)) : Token(h, 4, 24);

            // Bands of u: below 0.035 .png, then 3% .dll, 0.1% .ttf, 0.03% "blender-" .blend
            // files, and everything else a listed extension chosen from h.
            return u < 0.035
                ? stem + ".png"
                : u < 0.065
                ? stem + ".dll"
                : u < 0.066
                ? stem + ".ttf"
                : u < 0.0663
                ? "blender-" + stem + ".blend"
                : stem + OtherExtensions[(int)((h / 7) % (ulong)OtherExtensions.Length)];
        }

        /// <summary>
        /// A whole number of seconds after Basis, below SpanSeconds, so every folder date lies
        /// within about five years.
        /// </summary>
        public long FolderDate(int k) => Basis + (long)(H(k, Seed * 10 + 7) % SpanSeconds) * TimeSpan.TicksPerSecond;

        /// <summary>
        /// FileFolder gives the same folder the file is placed in by Build, so the file date
        /// follows its own folder's date.
        /// </summary>
        public long FileDate(int i)
        {
            var folder = FileFolder(i);
            var day = FolderDate(folder);

            // 70% of files share the folder's date exactly; the rest are up to a year later.
            return U(i, Seed * 10 + 8) < 0.7
                ? day
                : day + (long)(H(i, Seed * 10 + 9) % (365 * 24 * 3600UL)) * TimeSpan.TicksPerSecond;
        }
    }

    /// <summary>
    /// Scrambles all 64 bits, so inputs that differ by one give unrelated outputs; every generated
    /// name, date and draw goes through it.
    /// </summary>
    static ulong Mix(ulong x)
    {
        x += 0x9E37_79B9_7F4A_7C15;
        x = (x ^ (x >> 30)) * 0xBF58_476D_1CE4_E5B9;
        x = (x ^ (x >> 27)) * 0x94D0_49BB_1331_11EB;

        return x ^ (x >> 31);
    }

    /// <summary>
    /// Combines an index and a salt into one hash; multiplying the salt by a large odd constant
    /// keeps streams with different salts apart for the same index.
    /// </summary>
    static ulong H(long i, int salt) =>
        Mix((ulong)(i * 1_000_003) + (ulong)salt * 7_146_057_691_288_625_177);

    /// <summary>
    /// Keeps the top 53 bits and scales them by 2^-53, giving a double in [0, 1) that the callers
    /// multiply by counts.
    /// </summary>
    static double U(long i, int salt) => (H(i, salt) >> 11) * (1.0 / (1UL << 53));

    /// <summary>
    /// Builds a lowercase-and-digit token whose length is min + h % (max - min + 1); Token(h, 6, 6)
    /// is always six characters.
    /// </summary>
    static string Token(ulong h, int min, int max)
    {
        var length = min + (int)(h % (ulong)(max - min + 1));
        var chars = new char[length];
        var state = Mix(h);

        for (var i = 0; i < length; i++)
        {
            // Reseeds every ten characters, since each character consumes one base-36 digit of
            // state and ten digits (about 3.7e15) stay well inside 64 bits.
            if (i % 10 == 0)
                state = Mix(state + (ulong)i);
            chars[i] = "abcdefghijklmnopqrstuvwxyz0123456789"[(int)(state % 36)];
            state /= 36;
        }

        return new string(chars);
    }

    /// <summary>
    /// Renders a timings object as "name value" pairs for the trace lines.
    /// </summary>
    internal static string Times(SearchTimings timings)
    {
        if (timings is null)
            return "no timings";

        // Serializing to a JSON element lists the properties without naming them here; null values
        // are dropped and numbers shown with at most one decimal, so 12.34 prints as "12.3".
        var json = JsonSerializer.SerializeToElement(timings);

        return string.Join(
            ", ",
            json.EnumerateObject()
                .Where(p => p.Value.ValueKind != JsonValueKind.Null)
                .Select(p =>
                    p.Name
                    + " "
                    + (p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble().ToString("0.#") : p.Value.ToString())
                )
        );
    }

    /// <summary>
    /// Creates a drive with the given name count and seed and fills its index; the same root, count
    /// and seed always produce the same names and dates.
    /// </summary>
    static Shape Build(
        string root,
        int names,
        int seed,
        bool recycleBin
    )
    {
        // One name in seven is a folder: for C:, 4,283,000 / 7 gives 611,857 folders and 3,671,143
        // files.
        var folders = names / 7;
        var files = names - folders;
        var parent = new int[folders];

        // k times U^1.5 is always below k, and the exponent pulls parents toward low indices, so
        // early folders gather more children; with k = 1000 and U = 0.25 the parent is folder 125.
        for (var k = 0; k < folders; k++)
            parent[k] = k < Tops.Length ? -1 : (int)(k * Math.Pow(U(k, seed * 10), 1.5));

        // Hot is 3% of the non-top folders, at least 1; on C: (611,857 - 12) * 3 / 100 gives
        // 18,355.
        var shape = new Shape
        {
            Root = root,
            Index = new VolumeIndex(root, 5),
            Folders = folders,
            Files = files,
            Seed = seed,
            Parent = parent,
            Hot = Math.Max(1, (folders - Tops.Length) * 3 / 100),
        };

        // Entries are emitted in a fixed order: every folder, then the Recycle Bin, then every
        // file.
        shape.Index.Build(
            each =>
            {
                for (var k = 0; k < folders; k++)
                    each(
                        new UsnEntry(
                            shape.FolderId(k),
                            shape.ParentId(k),
                            shape.FolderName(k),
                            true,
                            0,
                            0,
                            0,
                            shape.FolderDate(k)
                        )
                    );

                // The Recycle Bin folder hangs from the root identifier and its user folder from
                // it; both take the Basis date.
                if (recycleBin)
                {
                    each(
                        new UsnEntry(
                            BinFolder,
                            5,
                            "$Recycle.Bin",
                            true,
                            0,
                            0,
                            0,
                            Basis
                        )
                    );
                    each(
                        new UsnEntry(
                            BinUser,
                            BinFolder,
                            "S-1-5-21-3623811015-3361044348-30300820-1001",
                            true,
                            0,
                            0,
                            0,
                            Basis
                        )
                    );

                    // Bin file identifiers run from 19,990,000 to 19,992,999, below FileBase;
                    // their dates are 600,000,000 ticks (60 seconds) apart, spanning 50 hours.
                    for (var j = 0; j < BinFiles; j++)
                        each(
                            new UsnEntry(
                                19_990_000UL + (ulong)j,
                                BinUser,
                                "$R" + Token(H(j, 77), 6, 6).ToUpperInvariant() + ".png",
                                false,
                                0,
                                0,
                                0,
                                Basis + j * 600_000_000L
                            )
                        );
                }

                for (var i = 0; i < files; i++)
                    each(
                        new UsnEntry(
                            shape.FileId(i),
                            shape.FolderId(shape.FileFolder(i)),
                            shape.FileName(i),
                            false,
                            0,
                            0,
                            0,
                            shape.FileDate(i)
                        )
                    );
            },
            true
        );
        return shape;
    }

    /// <summary>
    /// Averages folder depth and full path length over the generated folders, before any journal
    /// change.
    /// </summary>
    static (double Depth, double Characters) PathStats(Shape s)
    {
        var depth = new int[s.Folders];
        var chars = new int[s.Folders];
        double d = 0,
            c = 0;

        for (var k = 0; k < s.Folders; k++)
        {
            var p = s.Parent[k];
            var n = s.FolderName(k).Length;
            // Parents always have lower indices, so depth[p] and chars[p] are already filled;
            // chars adds one for the separator, so "C:\\" (3) then "Windows" gives 10 and a child
            // "src" gives 14.
            depth[k] = p < 0 ? 1 : depth[p] + 1;
            chars[k] = (p < 0 ? s.Root.Length : chars[p] + 1) + n;
            d += depth[k];
            c += chars[k];
        }

        return (d / s.Folders, c / s.Folders);
    }

    /// <summary>
    /// Runtime is the output directory; journal adds the change layer; typed runs a warm-up of
    /// single-letter searches.
    /// </summary>
    public static void Run(
        string runtime,
        bool journal,
        bool typed,
        string[] only // word:sort names to run and nothing else
    )
    {
        Directory.CreateDirectory(runtime);

        // This stopwatch keeps running through the whole method and also serves as the divisor for
        // the final rate.
        var build = Stopwatch.StartNew();
        var c = Build("C:\\", 4_283_000, 1, true);
        var f = Build("F:\\", 813_278, 2, false);
        var d = Build("D:\\", 48_120, 3, false);

        var drives = new[] { c, f, d };
        // Path statistics are computed for C: only.
        var (depth, characters) = PathStats(c);

        Console.WriteLine(
            $"Three drives: {c.Index.Count:N0}, {f.Index.Count:N0} and {d.Index.Count:N0} names in {build.Elapsed.TotalSeconds:0.0} s; "
            + $"C: has {c.Folders:N0} folders, {depth:0.0} deep and {characters:0} characters long on average, and {BinFiles:N0} .png in its Recycle Bin."
        );

        // A fixed seed repeats the sequence of draws; how many the writer makes still depends on
        // how long the queries run.
        var random = new Random(11);
        // New identifiers start far above every generated file identifier (C: files end below 23.7
        // million).
        var next = 40_000_000UL;
        var renamed = 0;
        // Folders moved into the Recycle Bin, most recent on top, so a restore brings back the
        // last one.
        var binned = new Stack<int>();

        // Temporaries land in a hot folder.
        int TempFolder() => Tops.Length + random.Next(c.Hot);

        // Kind 0 renames a random folder in place, 1 moves it under a random top folder keeping
        // its name, 2 moves it into the Recycle Bin under a "$R" name, and 3 restores the last
        // binned folder or, with none, bins one like kind 2.
        void MoveFolder(int kind)
        {
            var folder = Tops.Length + random.Next(c.Folders - Tops.Length);
            var name = c.FolderName(folder);

            // A restore puts the folder back under its generated parent with its generated name.
            if (kind == 3 && binned.TryPop(out var restore))
            {
                c.Index.Apply(
                    new UsnEntry(
                        c.FolderId(restore),
                        c.ParentId(restore),
                        c.FolderName(restore),
                        true,
                        0x0000_2000,
                        0,
                        0,
                        0
                    )
                );
            }
            else if (kind == 2 || kind == 3)
            {
                c.Index.Apply(
                    new UsnEntry(
                        c.FolderId(folder),
                        BinUser,
                        "$R" + Token((ulong)folder, 6, 6).ToUpperInvariant(),
                        true,
                        0x0000_2000,
                        0,
                        0,
                        0
                    )
                );
                // Only binned folders are pushed, so the stack never holds a folder that was just
                // renamed or moved.
                binned.Push(folder);
            }
            else if (kind == 1)
            {
                c.Index.Apply(
                    new UsnEntry(
                        c.FolderId(folder),
                        c.FolderId(random.Next(Tops.Length)),
                        name,
                        true,
                        0x0000_2000,
                        0,
                        0,
                        0
                    )
                );
            }
            else
            {
                // The running counter makes each rename unique: "src (old 1)", "src (old 2)" and
                // so on.
                c.Index.Apply(
                    new UsnEntry(
                        c.FolderId(folder),
                        c.ParentId(folder),
                        name + " (old " + ++renamed + ")",
                        true,
                        0x0000_2000,
                        0,
                        0,
                        0
                    )
                );
            }
        }

        // Each created entry is followed by RepairModified with a timestamp spaced one second
        // apart and ending just before now.
        if (journal)
        {
            // A change layer as a busy drive collects it: temporaries, screenshots and builds,
            // files written again, and folders renamed or moved into the Recycle Bin.
            for (var j = 0; j < 100_000; j++)
            {
                // Each temporary takes a fresh identifier and a 16-character token name.
                var id = next++;
                c.Index.Apply(
                    new UsnEntry(
                        id,
                        c.FolderId(TempFolder()),
                        Token(id, 16, 16),
                        false,
                        0x0000_0100,
                        0,
                        0,
                        0
                    )
                );
                // Entry j is stamped (100,000 - j) seconds ago, so the last one is one second old.
                c.Index.RepairModified(id, DateTime.UtcNow.Ticks - (100_000 - j) * TimeSpan.TicksPerSecond);
            }

            // One in three of the 4,500 entries is a build .dll (1,500) and the rest are
            // screenshots (3,000); the folder index wraps with % Folders and may be a top folder.
            for (var n = 0; n < 4_500; n++)
            {
                var id = next++;
                var created = (n % 3 == 2 ? "build-" : "shot-") + Token(id, 6, 12) + (n % 3 == 2 ? ".dll" : ".png");
                c.Index.Apply(
                    new UsnEntry(
                        id,
                        c.FolderId(random.Next(c.Files) % c.Folders),
                        created,
                        false,
                        0x0000_0100,
                        0,
                        0,
                        0
                    )
                );
                c.Index.RepairModified(id, DateTime.UtcNow.Ticks - (4_500 - n) * TimeSpan.TicksPerSecond);
            }

            // 60,000 existing files are written again under their own identifier, folder and name
            // and then restamped.
            for (var q = 0; q < 60_000; q++)
            {
                var file = random.Next(c.Files);
                c.Index.Apply(
                    new UsnEntry(
                        c.FileId(file),
                        c.FolderId(c.FileFolder(file)),
                        c.FileName(file),
                        false,
                        0x8000_0002,
                        0,
                        0,
                        0
                    )
                );
                c.Index.RepairModified(c.FileId(file), DateTime.UtcNow.Ticks - (60_000 - q) * TimeSpan.TicksPerSecond);
            }

            // Ten of the 40 moves send a folder to the Recycle Bin and the other 30 rename one.
            for (var s = 0; s < 40; s++)
                MoveFolder(s % 4 == 0 ? 2 : 0);

            Console.WriteLine($"Change layer on C: {c.Index.Changes:N0} changes, {c.Index.DateRepairs:N0} written.");
        }

        // A forced, blocking, compacting collection before any timing so the build garbage does
        // not land in the measurements.
        GC.Collect(2, GCCollectionMode.Forced, true, true);

        var checks = 0L;
        var streamed = 0L;
        var handlerTicks = 0L;
        var handlerStarted = 0L;

        // The third argument counts each call and always answers true.
        using var engine = new IndexEngine(
            runtime,
            drives.Select(x => x.Index).ToArray(),
            _ =>
            {
                Interlocked.Increment(ref checks);
                return true;
            }
        );
        // Progress stages are counted or timed: "raw-start" counts streamed drive passes, and the
        // span from "handler-start" to "handler-query-complete" is added to handlerTicks.
        engine.SearchProgress = progress =>
        {
            if (progress.Stage == "raw-start")
                Interlocked.Increment(ref streamed);
            else if (progress.Stage == "handler-start")
                Interlocked.Exchange(ref handlerStarted, Stopwatch.GetTimestamp());
            else if (progress.Stage == "handler-query-complete")
                Interlocked.Add(ref handlerTicks, Stopwatch.GetTimestamp() - Interlocked.Read(ref handlerStarted));
        };
        using var stop = new CancellationTokenSource();
        // Changes applied by the writer, read after it stops for the final total.
        var applied = 0L;
        // Temporaries still alive, oldest first; only the writer touches it.
        var scratch = new Queue<(ulong File, ulong Folder)>();
        // Applies one round of changes to C: roughly every 200 ms until the queries finish.
        var writer = Task.Run(
            () =>
            {
                var iteration = 0;

                while (!stop.IsCancellationRequested)
                {
                    iteration++;
                    var changes = 0;

                    // Temporaries: created and stamped, and deleted again four rounds later.
                    var temporaryFolder = c.FolderId(TempFolder());
                    var temporary = next++;

                    c.Index.Apply(
                        new UsnEntry(
                            temporary,
                            temporaryFolder,
                            Token(temporary, 16, 16),
                            false,
                            0x0000_0100,
                            0,
                            0,
                            0
                        )
                    );

                    c.Index.RepairModified(temporary, DateTime.UtcNow.Ticks);

                    // Creation and stamp count as two changes.
                    changes += 2;
                    scratch.Enqueue((temporary, temporaryFolder));

                    // Once more than four temporaries exist, the oldest is deleted, so four remain
                    // after each round.
                    if (scratch.Count > 4 && scratch.TryDequeue(out var old))
                    {
                        c.Index.Apply(
                            new UsnEntry(
                                old.File,
                                old.Folder,
                                "gone",
                                false,
                                0x0000_0200,
                                0,
                                0,
                                0
                            )
                        );
                        changes++;
                    }

                    // An earlier identifier with new content. This moves its key to a new moment
                    // and writes the repair back.
                    var i = random.Next(c.Files);
                    c.Index.Apply(
                        new UsnEntry(
                            c.FileId(i),
                            c.FolderId(c.FileFolder(i)),
                            c.FileName(i),
                            false,
                            0x8000_0002,
                            0,
                            0,
                            0
                        )
                    );

                    // The rewrite gets the current time, moving its position in any date order.
                    c.Index.RepairModified(c.FileId(i), DateTime.UtcNow.Ticks);
                    changes++;

                    // Now and then a new screenshot or build output: created, written and stamped.
                    if (iteration % 10 == 0 || iteration % 15 == 0)
                    {
                        // Iterations divisible by 10 make a screenshot, those divisible by 15 but
                        // not 10 a build; iteration 30 takes the screenshot.
                        var screen = next++;
                        var created = iteration % 10 == 0 ? "screenshot-" + screen + ".png" : "build-" + screen + ".dll";
                        var folder = c.FolderId(random.Next(c.Files) % c.Folders);

                        c.Index.Apply(
                            new UsnEntry(
                                screen,
                                folder,
                                created,
                                false,
                                0x0000_0100,
                                0,
                                0,
                                0
                            )
                        );
                        // The same entry is applied a second time as a write before its stamp.
                        c.Index.Apply(
                            new UsnEntry(
                                screen,
                                folder,
                                created,
                                false,
                                0x8000_0002,
                                0,
                                0,
                                0
                            )
                        );

                        c.Index.RepairModified(screen, DateTime.UtcNow.Ticks);
                        changes += 2;
                    }

                    if (iteration % 75 == 0)
                    {
                        // Every 75th round moves a folder, cycling kinds 1, 2, 3, 0 at rounds 75,
                        // 150, 225 and 300.
                        MoveFolder(iteration / 75 % 4);
                        changes++;
                    }

                    Interlocked.Add(ref applied, changes);

                    // Waiting on the token's handle lets a cancel end the pause early.
                    stop.Token.WaitHandle.WaitOne(200);
                }
            }
        );

        var sequence = 0L;

        if (typed)
        {
            // Warm-up searches newest first; their replies are discarded.
            foreach (var w in new[] { "a", "e", "i", "o", "s", "t", "r", "n", "l", "c", "d", "m", "p", "pn", "dl", "x" })
                Ask(new SearchRequest(w, SearchSort.Modified, true, 0, 300));
        }

        var results = new List<object>();

        try
        {
            // Each query is a word, a sort and a direction.
            var queries = new (string Word, SearchSort Sort, bool Descending)[]
            {
                ("ttf", SearchSort.Modified, true),
                ("png", SearchSort.Modified, true),
                ("png", SearchSort.Name, false),
                ("dll", SearchSort.Modified, true),
                ("blender", SearchSort.Modified, true),
                ("png", SearchSort.Folder, false),
                ("png", SearchSort.Folder, true),
            };

            // only holds entries such as "png:Folder", matched without case; an empty array runs
            // all seven.
            foreach (var (word, sort, descending) in queries.Where(x =>
                only.Length == 0 || only.Contains(x.Word + ":" + x.Sort, StringComparer.OrdinalIgnoreCase)
            ))
                Run(word, sort, descending);
        }
        finally
        {
            // The writer is stopped and awaited even when a query throws, so any writer exception
            // surfaces here.
            stop.Cancel();
            writer.GetAwaiter().GetResult();
        }

        // Divides the writer's total by the whole run time, builds included, with at least one
        // second.
        Console.WriteLine(
            $"{Interlocked.Read(ref applied):N0} journal records applied to C: meanwhile ({applied / Math.Max(1.0, build.Elapsed.TotalSeconds):0} a second over the whole run)."
        );
        // The report records drive sizes, C: path statistics, the options and one entry per query
        // run.
        File.WriteAllText(
            Path.Combine(runtime, "search-real-shape-benchmark.json"),
            JsonSerializer.Serialize(
                new
                {
                    drives = drives.Select(x => new
                    {
                        root = x.Index.Root,
                        names = x.Index.Count,
                        folders = x.Folders,
                    }),
                    depth,
                    characters,
                    journal,
                    typed,
                    results,
                },
                new JsonSerializerOptions { WriteIndented = true }
            )
        );
        return;

        // Wraps a search into an engine request with the canonical pattern, a new GUID and the
        // next sequence number; token, revision, offset and cursor continue an earlier reply.
        IndexReply Ask(
            SearchRequest request,
            string token = "",
            string revision = "",
            int offset = 0,
            string cursor = ""
        ) =>
            SearchDrivesBenchmark.Ask(
                engine,
                new IndexRequest(
                    "search5",
                    SearchPattern.Canonical(request.Query),
                    request.Limit,
                    "stable",
                    cursor,
                    request.Sort,
                    request.Descending,
                    offset,
                    null,
                    "real-shape-benchmark",
                    Guid.NewGuid().ToString("N"),
                    token,
                    revision,
                    ++sequence,
                    null,
                    true,
                    SearchKind.Both,
                    null,
                    null
                )
            );

        // Sends a "search-revision" request; its reply is ignored, and its time falls inside each
        // timed ask that follows it.
        void Step()
        {
            SearchDrivesBenchmark.Ask(
                engine,
                new IndexRequest(
                    "search-revision",
                    "",
                    300,
                    "stable",
                    "",
                    SearchSort.Modified,
                    true,
                    0,
                    null,
                    "",
                    "",
                    "",
                    "",
                    0L,
                    null,
                    true,
                    SearchKind.Both,
                    null,
                    null
                )
            );
        }

        // Both counters are summed over all three drives and reported as differences across one
        // query.
        long Builds() => drives.Sum(x => x.Index.OrderBuilds);
        long Rebuilds() => drives.Sum(x => x.Index.QueryBuilds);

        // Measures one query: a first ask, twelve repeats 250 ms apart, a re-sort, and a further
        // page when one exists.
        void Run(
            string word,
            SearchSort sort,
            bool descending
        )
        {
            var request = new SearchRequest(word, sort, descending, 0, 300);
            // Probes C:'s index for the whole query; its text ends the summary line.
            using var probe = new SearchChurnBenchmark.LockProbe(c.Index);
            // Counters read at the start so the line reports only this query's share.
            var startBuilds = Builds();
            var startRebuilds = Rebuilds();
            var startStreamed = Interlocked.Read(ref streamed);
            var startHandler = Interlocked.Read(ref handlerTicks);
            var startRestarts = OrderedSearch.FreshPageRestarts;
            // Highest order cache size seen after any reply of this query.
            var cachePeak = 0L;
            var flagged = 0;
            var empty = 0;
            var failed = 0; // not answered: any outcome but success
            var bin = 0; // below the Recycle Bin
            var page = new List<double>();
            var trace = new List<string>();
            var watch = Stopwatch.StartNew();

            // The first timing covers the Step call and the ask, with no token from an earlier
            // reply.
            Step();
            var reply = Ask(request);
            var first = watch.Elapsed.TotalMilliseconds;
            Account(reply);
            trace.Add(
                $"first {first:0} ms: {Times(reply.Timings)}"
            );

            for (var k = 0; k < 12; k++)
            {
                Thread.Sleep(250);
                watch.Restart();
                Step();
                // Each repeat passes the previous reply's token and revision.
                reply = Ask(request, reply.QueryToken, reply.IndexRevision);
                var latency = watch.Elapsed.TotalMilliseconds;
                page.Add(latency);
                Account(reply);
                trace.Add(
                    $"{latency:0} ms: {Times(reply.Timings)}"
                );
            }

            // With 12 repeats, ordered[6] is taken as the p50 and the last element as the maximum.
            var ordered = page.Order().ToList();
            var first1 = ordered[ordered.Count / 2];
            var p99 = ordered[^1];
            // The re-sort switches to Name ascending, or to Modified descending when the query
            // already sorts by Name.
            var sort2 = sort != SearchSort.Name ? SearchSort.Name : SearchSort.Modified;

            watch.Restart();
            var reordered = Ask(
                new SearchRequest(word, sort2, sort2 != SearchSort.Name, 0, 300)
            );
            var reorder = watch.Elapsed.TotalMilliseconds;
            Account(reordered);
            trace.Add(
                $"re-sort {reorder:0} ms: {Times(reordered.Timings)}"
            );

            // An untimed ask whose More, Offset, Hits and Cursor drive the timed page that
            // follows.
            var page2 = Ask(request, reply.QueryToken, reply.IndexRevision);
            Account(page2);

            // Stays NaN when there is no further page; the JSON then writes null.
            var page3 = double.NaN;
            if (page2.More)
            {
                watch.Restart();
                var page3Reply = Ask(
                    request,
                    page2.QueryToken,
                    page2.IndexRevision,
                    page2.Offset + page2.Hits.Length,
                    page2.Cursor ?? ""
                );
                page3 = watch.Elapsed.TotalMilliseconds;
                Account(page3Reply);
            }

            // Spreads the handler time gathered since the start over 16 answers, or 17 when a
            // further page was fetched.
            var handler =
                (Interlocked.Read(ref handlerTicks) - startHandler)
                * 1000.0
                / Stopwatch.Frequency
                / (16 + (page2.More ? 1 : 0));

            // One summary line per query; cache bytes are divided by 1,048,576 to give MB.
            var line =
                $"\"{word}\" {sort}{(descending ? "" : " ascending")}: first {first:0} ms; repeats p50 {first1:0} ms, max {p99:0} ms; re-sort by {sort2} {reorder:0} ms; "
                + $"page 2 {page3:0} ms; {empty} empty, {flagged} flagged changed, {failed} not answered; {Rebuilds() - startRebuilds} rescans, {Builds() - startBuilds} whole-drive orders, {OrderedSearch.FreshPageRestarts - startRestarts} order pages started again, {Interlocked.Read(ref streamed) - startStreamed} streamed drive passes; handler {handler:0} ms per answer; {reply.Total:N0}{(reply.Capped ? "+" : "")} matches; {bin} Recycle Bin rows shown; order cache peak {cachePeak / 1048576.0:0} MB; {probe.Text}";

            Console.WriteLine(line);
            foreach (var t in trace)
                Console.WriteLine(
                    "    " + t
                );
            results.Add(
                new
                {
                    query = word,
                    sort = sort.ToString(),
                    descending,
                    firstMs = first,
                    repeatP50Ms = first1,
                    repeatMaxMs = p99,
                    resortMs = reorder,
                    page3Ms = double.IsNaN(page3) ? (double?)null : page3,
                    page = page,
                    trace = trace,
                    line
                }
            );

            // Tallies one reply into this query's counters.
            void Account(IndexReply reply)
            {
                // A reply counts as flagged when its revision expired or its state mentions an
                // index change.
                if (
                    reply.RevisionExpired
                    || reply.State.Contains("index changed", StringComparison.Ordinal)
                )
                    flagged++;

                if (reply.Hits.Length == 0)
                    empty++;
                if (reply.Outcome != SearchOutcome.Success)
                    failed++;
                // Counts shown rows whose path lies under the Recycle Bin, ignoring case.
                bin += reply.Hits.Count(h =>
                    h.Path.Contains("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
                );
                // Sampled only after replies, so the peak covers those moments.
                cachePeak = Math.Max(cachePeak, SearchOrderCache.Bytes);
            }
        }
    }
}
