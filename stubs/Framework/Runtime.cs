// Stand-in for runtime members that net48 lacks and Polyfill doesn't give: Environment.TickCount64,
// DateTime.UnixEpoch, Task.IsCompletedSuccessfully, GC.GetTotalPauseDuration, Path.IsPathFullyQualified,
// Directory.CreateSymbolicLink, Volatile.Read(in …), Interlocked.Read(in …), ProcessStartInfo.StandardInputEncoding and
// ApplicationConfiguration.Initialize (generated for .NET 6+ Windows Forms projects only).
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

static class RuntimeShims
{
    static readonly Stopwatch sinceStart = Stopwatch.StartNew();
    static readonly long tickAtStart = Environment.TickCount;

    extension(Environment)
    {
        // Built on the 32-bit TickCount, so after long uptimes this can go negative, unlike
        // .NET's.
        public static long TickCount64 => tickAtStart + sinceStart.ElapsedMilliseconds;
    }

    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(GC)
    {
        // net48 keeps no running total of pause time; none is reported.
        public static TimeSpan GetTotalPauseDuration() => TimeSpan.Zero;
    }

    extension(Path)
    {
        // Unlike .NET, this also counts drive and double-backslash forms as fully qualified on
        // Unix.
        public static bool IsPathFullyQualified(string path) =>
            path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
            || path.Length >= 2 && (path[0] == '\\' || path[0] == '/') && (path[1] == '\\' || path[1] == '/')
            || Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
    }

    extension(Directory)
    {
        public static FileSystemInfo CreateSymbolicLink(string path, string pathToTarget)
        {
            if (Path.DirectorySeparatorChar == '/' ? symlink(pathToTarget, path) != 0
                : !CreateSymbolicLinkW(path, pathToTarget, 1 | 2)) throw new IOException("Could not create the link " + path + ".");
            return new DirectoryInfo(path);
        }
    }

    extension(Volatile)
    {
        public static T Read<T>(in T location) where T : class => Volatile.Read(ref Unsafe.AsRef(in location));
        public static int Read(in int location) => Volatile.Read(ref Unsafe.AsRef(in location));
        public static long Read(in long location) => Volatile.Read(ref Unsafe.AsRef(in location));
    }

    extension(ProcessStartInfo info)
    {
        // net48 can't set stdin's encoding on a ProcessStartInfo; the process's input is written with
        // the console's encoding instead.
        public Encoding StandardInputEncoding { get => Console.InputEncoding; set { } }
    }

    [DllImport("libc", SetLastError = true)]
    static extern int symlink(string target, string link);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateSymbolicLinkW(string link, string target, int flags);
}

static class InterlockedShims
{
    extension(Interlocked)
    {
        public static long Read(in long location) => Interlocked.Read(ref Unsafe.AsRef(in location));
    }
}

static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
