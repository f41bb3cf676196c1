using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace BrariVo
{
    /// <summary>
    /// One prepared frame of instrument data: the activity timeline, rankings, event mix,
    /// bursts, machine readouts, watches, per-program CPU and the visible trace lists.
    /// </summary>
    public sealed record InstrumentSnapshot(
        DateTime PreparedUtc,
        TimelineWindow ActivityWindow,
        TimelineRow[] Folders,
        LifetimeRow[] Lifetimes,
        RankedPath[] HotPaths,
        RankedActor[] Actors,
        EventMix Mix,
        ActivityBurst[] Bursts,
        MachineReadouts Readouts,
        WatchInstrument? Watch,
        double HeatSeconds,                      // window length the 'hot' class covers
        bool FileIoTraced,
        // The long-view data, separate from the short ones above so the short pan's
        // view stays pinned to its live edge while these come from the long window.
        // Null when no long window is selected.
        TimelineRow[]? FoldersLong = null,
        TimelineWindow? LongWindow = null,
        // Watch instruments keyed by panel id — one per resident panel. Watch above is
        // the single-target field the instrument HUD and the markers still read. Null
        // when no panel is watching anything.
        IReadOnlyDictionary<string, WatchInstrument>? Watches = null,
        // Per-program CPU, one series per process — a short window and a long one,
        // like Folders/FoldersLong. Empty when the CPU tables are unavailable.
        CpuRow[]? Apps = null,
        CpuRow[]? AppsLong = null,
        // The trace files visible right now, keyed by the panel id that asked for them
        // ("w1" is the instrument HUD, which is deliberately not a panel). This is the
        // screen answering "what file?": the panels match their own request's admitted
        // path against the entry, so a request from before the selection changed finds
        // nothing and draws its placeholder instead of the previous folder's traces.
        IReadOnlyDictionary<string, ProgramTraceFiles>? TraceLists = null)
    {
        /// <summary>The one file list on display for <paramref name="request"/>, or null.
        /// A panel draws from this only when the path matches its request — the entry
        /// itself carries the path it is for, so no second tag travels separately.</summary>
        internal ProgramTraceFiles? TraceListFor(TraceListRequest request)
        {
            // A missing map and a missing panel id both end as null, so callers see one "nothing
            // to draw" case.
            var found = TraceLists?.GetValueOrDefault(request.PanelId);
            // The path test is what drops a list fetched for an earlier selection: the panel id
            // alone would still match after the folder changes. Paths compare without case, so
            // differently cased spellings of one folder still match.
            return found is not null && found.Scope.Path.Equals(request.Path, StringComparison.OrdinalIgnoreCase)
                ? found : null;
        }

        /// <summary>
        /// One shared all-empty series fills every readout slot of Empty, so no instance is built
        /// per slot.
        /// </summary>
        private static readonly InstrumentSeries None =
            new(System.Array.Empty<double>(), null, null);

        /// <summary>
        /// Shared starting frame before anything has been prepared: every array is empty, and all
        /// optional fields keep their null defaults. Its timestamp is DateTime.MinValue, its window
        /// is 120 by 2.5 with a 60-second heat span, and file I/O counts as untraced.
        /// </summary>
        public static InstrumentSnapshot Empty { get; } = new(
            DateTime.MinValue,
            new TimelineWindow(DateTime.MinValue, 120, 2.5),
            Array.Empty<TimelineRow>(), Array.Empty<LifetimeRow>(),
            Array.Empty<RankedPath>(), Array.Empty<RankedActor>(),
            new EventMix(0, 0, 0, 0, 0, 0, false),
            Array.Empty<ActivityBurst>(),
            new MachineReadouts(None, None, None, None, None, None, None, None, 0, 0, 0, 0, 0),
            null, 60.0, false);
    }

    /// <summary>Breakdown panel row: bytes and file count for one label.</summary>
    public sealed record SizeShare(string Label, long Bytes, long Files);

    /// <summary>Duplicate-name card row: one file name, its copies, reclaimable bytes.</summary>
    public sealed record DuplicateGroup(string Name, long Bytes, int Copies)
    {
        /// <summary>Bytes held beyond one copy (recoverable by collapsing to one).</summary>
        public long Extra => Bytes * Math.Max(0, Copies - 1);
    }
}
