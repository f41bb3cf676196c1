/*
 * Measures how one search spends its time. Static recorders look up the trace for the current
 * async flow and add elapsed milliseconds and counts under that trace's lock. A background sampler
 * measures how long it takes to acquire each index lock that live traces use. Begin must run first
 * so the trace is registered and visible to later work. Finish (or Dispose) unregisters it and
 * stamps the totals onto a SearchTimings record.
 */
namespace BrariVo;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

// A trace of one search: each step, order build, overlay, selection, sort and catch-up adds its
// elapsed time, and Finish folds the totals into the search's timings. The trace rides the async
// chain as an AsyncLocal, so work started from the search reports into it from any pool thread.
internal sealed class SearchTrace : IDisposable {
    /// <summary>
    /// Null when no Begin ran in this async flow, or after Dispose cleared it; every recorder then
    /// does nothing.
    /// </summary>
    internal static SearchTrace Current => current.Value;

    /// <summary>
    /// Set in Begin, so tasks started after that point see the same trace; a value set inside a
    /// child flow does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<SearchTrace> current = new();

    private readonly object gate = new();
    private readonly List<SearchStep> steps = [];
    /// <summary>
    /// Baseline for the process-wide GC pause total; Finish reports only the growth since the trace
    /// was built.
    /// </summary>
    private readonly TimeSpan pausesBefore = GC.GetTotalPauseDuration();
    /// <summary>
    /// Only the first 16 steps are kept in detail; later ones are only counted in stepsDropped.
    /// </summary>
    private const int StepLimit = 16;
    private int stepsDropped;
    private int orderBuilds;
    private int orderBuildsRefused;
    private int selections;
    private int sorts;
    private double orderBuildMs;
    private double overlayMs;
    private double selectionMs;
    private double sortMs;
    private double catchUpMs;
    private double lockWaitMs;
    private bool streamed;
    private readonly long started;
    private readonly VolumeIndex[] indexes;
    private bool ended;

    private SearchTrace(IReadOnlyList<VolumeIndex> indexes, long started) {
        // Copied to an array so the sampler thread reads a fixed list even if the caller's list
        // changes.
        this.indexes = indexes.ToArray();
        this.started = started;
    }

    internal static SearchTrace Begin(IReadOnlyList<VolumeIndex> indexes, long started) {
        var trace = new SearchTrace(indexes, started);
        current.Value = trace;
        LockSampler.Add(trace);
        return trace;
    }

    /// <summary>
    /// The since argument is a Stopwatch timestamp. Elapsed time is read before taking the lock, so
    /// waiting on gate does not add to the step.
    /// </summary>
    internal static void Step(string path, long since, string outcome) {
        var trace = current.Value;
        if (trace is null) return;
        var ms = Stopwatch.GetElapsedTime(since).TotalMilliseconds;
        lock (trace.gate) {
            // Rounded to 0.1 ms, so 3.46 ms is stored as 3.5.
            if (trace.steps.Count < StepLimit) trace.steps.Add(new SearchStep(path, Math.Round(ms, 1), outcome));
            else trace.stepsDropped++;
            // Any step whose path is exactly "streamed" marks the whole search as streamed, even
            // if that step was not listed.
            if (path == "streamed") trace.streamed = true;
        }
    }

    internal static void OrderBuild(long since, bool refused) {
        var trace = current.Value;
        if (trace is null) return;
        var ms = Stopwatch.GetElapsedTime(since).TotalMilliseconds;
        lock (trace.gate) {
            trace.orderBuilds++;
            trace.orderBuildMs += ms;
            if (refused) trace.orderBuildsRefused++;
        }
    }

    internal static void Overlay(long since) {
        var trace = current.Value;
        if (trace is null) return;
        var ms = Stopwatch.GetElapsedTime(since).TotalMilliseconds;
        lock (trace.gate) trace.overlayMs += ms;
    }

    internal static void Selection(long since) {
        var trace = current.Value;
        if (trace is null) return;
        var ms = Stopwatch.GetElapsedTime(since).TotalMilliseconds;
        lock (trace.gate) { trace.selections++; trace.selectionMs += ms; }
    }

    internal static void Sort(long since) {
        var trace = current.Value;
        if (trace is null) return;
        var ms = Stopwatch.GetElapsedTime(since).TotalMilliseconds;
        lock (trace.gate) { trace.sorts++; trace.sortMs += ms; }
    }

    internal static void CatchUp(long since) {
        var trace = current.Value;
        if (trace is null) return;
        var ms = Stopwatch.GetElapsedTime(since).TotalMilliseconds;
        lock (trace.gate) trace.catchUpMs += ms;
    }

    public void Dispose() {
        // The ended flag makes this block run once. If the sampler is blocked on one of this
        // trace's indexes right now, the wait so far counts, e.g. 40 ms into a wait raises a 12 ms
        // maximum to 40.
        lock (gate) if (!ended) { ended = true; lockWaitMs = Math.Max(lockWaitMs, LockSampler.WaitingNow(this)); }
        LockSampler.Remove(this);
        // Only clears the slot if it still holds this trace, so a newer trace in the same flow is
        // left alone.
        if (current.Value == this) current.Value = null;
    }

    internal SearchTimings Finish(SearchTimings? timings) {
        double r(double value) => Math.Round(value, 1);
        // Disposing first stops the sampler from raising lockWaitMs while the totals are read.
        Dispose();
        lock (gate) {
            var listed = steps.ToList();
            // With 20 recorded steps, 16 are listed, followed by one "more" entry reading "4 more
            // steps not listed".
            if (stepsDropped > 0) listed.Add(new SearchStep("more", 0, stepsDropped + " more steps not listed"));
            // With no timings passed in, the totals land on an all-zero record.
            return (timings ?? new SearchTimings(0, 0, 0, 0, false, 0, 0, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null)) with {
                HandlerMs = r(Stopwatch.GetElapsedTime(started).TotalMilliseconds),
                Steps = listed.ToArray(),
                OrderBuilds = orderBuilds,
                OrderBuildMs = r(orderBuildMs),
                OrderBuildsRefused = orderBuildsRefused,
                OverlayMs = r(overlayMs),
                Selections = selections,
                SelectionMs = r(selectionMs),
                Sorts = sorts,
                SortMs = r(sortMs),
                CatchUpMs = r(catchUpMs),
                LockWaitMs = r(lockWaitMs),
                GcPauseMs = r((GC.GetTotalPauseDuration() - pausesBefore).TotalMilliseconds),
                Streamed = streamed,
                OrderCacheBytes = SearchOrderCache.Bytes,
            };
        }
    }

    // A single background sampler watches only searches that are alive, tries the lock of each
    // watched index every 25 ms, drops a sample when a GC pause ran during the attempt, and keeps
    // the longest wait on every search that uses that index.
    private static class LockSampler {
        internal const int Interval = 25;
        /// <summary>
        /// Passed to each TryLockForTrace call; the loop below repeats the call until it succeeds.
        /// </summary>
        internal const int Try = 5;
        private static readonly object gate = new();
        private static readonly List<SearchTrace> active = [];
        private static readonly AutoResetEvent wake = new(false);
        private static Thread? thread;
        private static VolumeIndex? waitingFor;
        private static long waitingSince;

        internal static void Add(SearchTrace trace) {
            if (trace.indexes.Length == 0) return;
            lock (gate) {
                active.Add(trace);
                // Starts a sampler thread if none exists yet or the previous one has ended.
                if (thread is not { IsAlive: true }) {
                    thread = new Thread(Run) { IsBackground = true, Name = "Search lock sampler" };
                    thread.Start();
                }
            }
            // Wakes a sampler parked with nothing to watch. If it is not waiting, the signal stays
            // set and its next WaitOne returns at once.
            wake.Set();
        }

        internal static void Remove(SearchTrace trace) { lock (gate) active.Remove(trace); }

        internal static double WaitingNow(SearchTrace trace) {
            // Reports the length of the wait in progress, but only when that wait is on one of
            // this trace's indexes.
            lock (gate) return waitingFor is not null && trace.indexes.Contains(waitingFor)
                ? Stopwatch.GetElapsedTime(waitingSince).TotalMilliseconds
                : 0;
        }

        private static void Run() {
            while (true) {
                var sleep = true;
                // A failed sweep clears the in-progress marker so no trace picks up a stale wait,
                // then sleeps as usual.
                try { sleep = Sample(); } catch (Exception) { lock (gate) waitingFor = null; }
                if (sleep) Thread.Sleep(Interval);
            }
        }

        private static bool Sample() {
            VolumeIndex[] watched;
            // An index shared by several live traces is tried once per sweep.
            lock (gate) watched = active.SelectMany(t => t.indexes).Distinct().ToArray();
            if (watched.Length == 0) {
                wake.WaitOne();
                // Returning false skips the sleep, so the sweep after a wake-up starts right away.
                return false;
            }
            foreach (var index in watched) {
                var collections = GC.GetTotalPauseDuration();
                var start = Stopwatch.GetTimestamp();
                lock (gate) { waitingFor = index; waitingSince = start; }
                while (!index.TryLockForTrace(Try)) {
                    // The 60 s cap bounds the recorded wait, so one sample can add at most about a
                    // minute.
                    if (Stopwatch.GetElapsedTime(start).TotalSeconds >= 60) break; // a forgotten lock must not pin the thread
                }
                var ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
                SearchTrace[] owners;
                lock (gate) {
                    waitingFor = null;
                    // Owners are taken after the wait, so a trace that began during it also gets
                    // the sample and one already removed does not.
                    owners = active.Where(t => t.indexes.Contains(index)).ToArray();
                }
                // A GC pause during the attempt would inflate the wait, so the sample is
                // discarded.
                if (GC.GetTotalPauseDuration() != collections) continue;
                // Each owner keeps its own maximum, updated under its own lock.
                foreach (var t in owners) lock (t.gate) t.lockWaitMs = Math.Max(t.lockWaitMs, ms);
            }
            return true;
        }
    }
}
