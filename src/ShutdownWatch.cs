using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace BrariVo;

/// <summary>
/// shutdown.log: what Quit wrote down about itself step by step, so a close
/// that hangs or vanishes leaves a trace of where it was.
/// <para>
/// The steps are kept in memory and written out once the close is done. A
/// watchdog on its own thread waits for that until the deadline; if the
/// deadline passes first, it notes the step the close was in, writes the
/// log and ends the process.
/// </para></summary>
internal static class ShutdownWatch
{
    private const int KeepLines = 300;

    private static readonly object gate = new();
    private static readonly Stopwatch clock = new();
    private static readonly List<string> lines = [];
    private static readonly ManualResetEventSlim done = new();
    private static string file = "";
    private static string step = "";
    private static bool started;

    /// <summary>
    /// Starts the stopwatch, records why the close is happening, and arms the
    /// deadline. Every call after the first is a no-op, so the many paths
    /// that can call Quit don't each need to be the first one.
    /// </summary>
    public static void Begin(string runtime, string reason,
        TimeSpan deadline)
    {
        lock (gate)
        {
            if (started)
                return;
            // Set under the lock so two racing first calls cannot both arm a watchdog.
            started = true;
            file = Path.Combine(runtime, "shutdown.log");
            clock.Restart();
            lines.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} BrariVo " +
                $"{AppVersion.Number} closing: {reason}");
        }
        // A background thread, so it never keeps the process alive when the close finishes
        // normally.
        var watchdog = new Thread(() =>
        {
            // Done sets the event, which lets the watchdog return without writing or killing.
            if (done.Wait(deadline))
                return;
            string was;
            lock (gate)
                was = step;
            // Kill, not Quit: the close already failed to end in time.
            Step($"still closing after {deadline.TotalSeconds:0} s, " +
                $"in \"{was}\": ending the process");
            Write();
            // Write has already run, so the log holds the stuck step before the process ends.
            Process.GetCurrentProcess().Kill();
        })
        { IsBackground = true, Name = "shutdown deadline" };
        watchdog.Start();
    }

    /// <summary>
    /// Marks that the close has reached this point. The last line written
    /// belongs to whatever is blocked if a hang follows.
    /// </summary>
    public static void Step(string name)
    {
        lock (gate)
        {
            if (!started)
                return;
            step = name;
            lines.Add($"  {clock.Elapsed.TotalMilliseconds,8:0} ms  {name}");
        }
    }

    /// <summary>
    /// The whole close has ended: let the watchdog stand down, and write the
    /// buffer out once.
    /// </summary>
    public static void Done()
    {
        // Read without the lock; Done before Begin writes nothing.
        if (!started)
            return;
        Step("done");
        done.Set();
        Write();
    }

    /// <summary>
    /// Adds a line from elsewhere to the same file, so a hang's whole story
    /// is one list.
    /// </summary>
    public static void Note(string runtime, string line)
    {
        var path = Path.Combine(runtime, "shutdown.log");
        lock (gate)
            Append(path, [line]);
    }

    /// <summary>Adds what the buffer holds to the file.</summary>
    private static void Write()
    {
        string[] drop;
        // Copied under the lock, so a Step during the file write does not change the list
        // mid-write.
        lock (gate)
            drop = lines.ToArray();
        lock (gate)
            Append(file, drop);
    }

    /// <summary>
    /// Adds lines after whatever the file already holds, keeping only the
    /// last KeepLines of them.
    /// </summary>
    private static void Append(string path, string[] add)
    {
        try
        {
            // The whole file is rewritten each time; with 250 lines kept and 80 added, the oldest
            // 30 go.
            var before = File.Exists(path) ? File.ReadAllLines(path) : [];
            File.WriteAllLines(path, before.Concat(add).TakeLast(
                KeepLines));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
