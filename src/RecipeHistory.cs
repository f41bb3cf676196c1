using System.Collections.Concurrent;

namespace BrariVo;

/// <summary>
/// One hour of per-second reductions for the recipes shown right now, held beside the snapshot rather
/// than in it. <see cref="TelemetryReport.Snapshot"/> is byte-equal by contract and the widget
/// determinism gates drive the report twice and compare, so widget-to-tick history can never live there:
/// it is time-varying accumulated state and belongs to the element, exactly as the sparkline's sample
/// queue does.
///
/// The span is fixed, not the widget's own bounds. A fixed span lets the tick form the reduction once
/// for the rect and for each df-cli client while the sampler is paused, the same way ReportData is
/// formed once and shared. It also survives the widget's exited exhibit: the difference between a
/// sub-second job and one longer than an hour is what the range toggle exists to answer.
///
/// Bounded as a set, not per recipe: a machine runs hundreds of recipes a day, and what is being asked
/// is which have recurred. The eight most recently seen stay; the least recently seen is dropped,
/// so the ring is the same whether the span holds twenty recipes or two thousand.
/// </summary>
public sealed class RecipeHistory
{
    public const int Capacity = 3600;

    private sealed class Line
    {
        public required string Name;
        public readonly float[] Ring = New();
        public DateTime Seen;
    }

    private readonly List<Line> lines = new();
    private DateTime end;
    private int count;
    private int head;

    public int Count => count;

    /// <summary>The UTC second the span ends on; the frame's tick.</summary>
    public DateTime End => end;

    private static float[] New()
    {
        var a = new float[Capacity];
        Array.Fill(a, float.NaN);
        return a;
    }

    public void Record(DateTime now, IEnumerable<(string Name, double? Mean, float[] Recent, DateTime Last)> rows)
    {
        var s = Second(now);
        // The first record starts a one-second span; a time at or before end writes into the
        // current head slot.
        if (count == 0)
        {
            end = s;
            head = 0;
            count = 1;
        }
        else if (s > end)
        {
            // A gap wider than the ring clears it rather than chasing modulo arithmetic around it.
            var gap = (int)Math.Min(Capacity, (s - end).TotalSeconds);
            // Each skipped second advances head and blanks that slot in every line; a gap of
            // Capacity or more blanks the whole ring.
            for (var i = 0; i < gap; i++)
            {
                head = (head + 1) % Capacity;
                foreach (var l in lines)
                    l.Ring[head] = float.NaN;
            }

            count = Math.Min(Capacity, count + gap);
            end = s;
        }

        foreach (var (name, mean, recent, last) in rows)
        {
            var l = lines.Find(l => l.Name == name);
            if (l is null)
            {
                // At eight lines the least recently seen is dropped before adding, so the set
                // never exceeds eight.
                if (lines.Count >= 8)
                    lines.Remove(lines.MinBy(l => l.Seen)!);
                lines.Add(l = new Line { Name = name });

                // A recipe's first appearance: the component saw its last runs before this widget
                // started observing, so leaving its span empty would draw a new line rather than the
                // tail already known.
                if (recent is { Length: > 0 })
                    Seed(l, recent, Second(last));
            }

            // A missing, NaN or infinite mean stores NaN, so that second reads as a gap rather
            // than zero.
            l.Ring[head] = mean is { } m && double.IsFinite(m) ? (float)m : float.NaN;

            // Kept on carried rows too: a line falls only to the memory bound, where the last
            // appearance is what orders it.
            l.Seen = now;
        }
    }

    /// <summary>Back-fills up to Capacity seconds ending at the second <paramref name="last"/>.</summary>
    private void Seed(Line line, float[] recent, DateTime last)
    {
        for (var k = recent.Length - 1; k >= 0; k--)
        {
            // Slots older than the last time the line was seen lie further back: back counts from
            // end, so recent's final entry lands (end - last) seconds behind head, and each
            // earlier entry one more. With end 10 s after last and 5 entries, k = 4 goes 10 back
            // and k = 0 goes 14 back.
            var back = (int)Math.Round((end - last).TotalSeconds) + recent.Length - 1 - k;
            // An entry whose second is after end would land ahead of head, so it is skipped rather
            // than wrapped into old slots.
            if (back < 0)
                continue;
            if (back >= Capacity)
                break;

            // Seeding can reach further back than any second yet recorded, so the retained span
            // grows to cover it.
            if (back >= count)
                count = back + 1;
            // Adding twice the capacity keeps the index non-negative before the modulo, since back
            // stays below Capacity.
            line.Ring[(head - back + Capacity * 2) % Capacity] = recent[k];
        }
    }

    public (string[] Names, float[][] Values) Lines()
    {
        var names = lines.Select(l => l.Name).ToArray();

        // Oldest first, the order the existing time-series exhibits carry. The frame copies these rather
        // than unrolling the ring in place, so a pause or a second consumer between two ticks sees the
        // same retained hour.
        var rows = lines.Select(l =>
        {
            var a = new float[count];
            for (var i = 0; i < count; i++)
                a[i] = l.Ring[(head - (count - 1 - i) + Capacity * 2) % Capacity];
            return a;
        }).ToArray();
        return (names, rows);
    }

    /// <summary>
    /// Truncates to the whole second and marks the result as UTC whatever the input kind was.
    /// </summary>
    private static DateTime Second(DateTime t) => new(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
}
