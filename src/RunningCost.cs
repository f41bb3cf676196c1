using System.Diagnostics;
using System.Globalization;

namespace BrariVo;

/// <summary>
/// What running costs, accumulated since start for the cost log: frames by reason and their
/// milliseconds, session update passes and the scene builds inside them, each background worker's
/// milliseconds, frames that reused the prepared interface, and named steps (milliseconds for
/// timed steps, plain amounts for counts). Safe to call from any thread.
/// </summary>
public static class RunningCost
{
    /// <summary>Why a frame was drawn, in the cost log's column order.</summary>
    public enum Reason { Input, Motion, Animation, Other }

    /// <summary>Background workers, in the cost log's column order.</summary>
    public enum Worker { Disk, History, Processes, Gpu, Machine }

    /// <summary>A copy of the totals; the arrays are indexed by Reason and Worker.</summary>
    public sealed record Totals(long[] Frames, double[] FrameMs, long Updates, double UpdateMs, long Builds,
        double BuildMs, double[] WorkerMs, long ReusedInterface);

    private static readonly object gate = new();
    private static readonly long[] frames = new long[4];
    private static readonly double[] frameMs = new double[4], workerMs = new double[5];
    private static readonly SortedDictionary<string, double> named = new(StringComparer.Ordinal);
    private static long updates, builds, reused;
    private static double updateMs, buildMs;

    private static double Milliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
    private static long Since(long startTimestamp) => Stopwatch.GetTimestamp() - startTimestamp;

    /// <summary>One drawn frame of the given reason that took ticks Stopwatch ticks.</summary>
    public static void Frame(Reason reason, long ticks)
    {
        lock (gate)
        {
            frames[(int)reason]++;
            frameMs[(int)reason] += Milliseconds(ticks);
        }
    }

    /// <summary>One session update pass of ticks; sceneTicks is the scene build inside it, 0 when none ran.</summary>
    public static void Update(long ticks, long sceneTicks)
    {
        lock (gate)
        {
            updates++;
            updateMs += Milliseconds(ticks);
            if (sceneTicks <= 0) return;
            builds++;
            buildMs += Milliseconds(sceneTicks);
        }
    }

    /// <summary>One pass of a worker that began at startTimestamp (a Stopwatch timestamp).</summary>
    public static void Work(Worker worker, long startTimestamp)
    {
        lock (gate) workerMs[(int)worker] += Milliseconds(Since(startTimestamp));
    }

    /// <summary>Adds the milliseconds since startTimestamp to the named step.</summary>
    public static void Time(string name, long startTimestamp) => Add(name, Milliseconds(Since(startTimestamp)));

    /// <summary>Adds amount to the named count.</summary>
    public static void Count(string name, long amount) => Add(name, amount);

    /// <summary>Times the named step until the result is disposed.</summary>
    public static Measurement Measure(string name) => new(name, Stopwatch.GetTimestamp());

    public static void ReusedInterface()
    {
        lock (gate) reused++;
    }

    public static Totals Read()
    {
        lock (gate)
            return new Totals((long[])frames.Clone(), (double[])frameMs.Clone(), updates, updateMs, builds, buildMs,
                (double[])workerMs.Clone(), reused);
    }

    /// <summary>The named steps as "name:value" joined by ';', in name order, for one CSV column.</summary>
    public static string NamedMilliseconds()
    {
        lock (gate)
            return string.Join(";", named.Select(pair => pair.Key + ":" + pair.Value.ToString("0.###", CultureInfo.InvariantCulture)));
    }

    private static void Add(string name, double value)
    {
        lock (gate) named[name] = named.TryGetValue(name, out double total) ? total + value : value;
    }

    public readonly struct Measurement(string name, long startTimestamp) : IDisposable
    {
        public void Dispose() => Time(name, startTimestamp);
    }
}
