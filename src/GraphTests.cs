using System.Text.Json;

namespace BrariVo;

/// <summary>
/// What the graphs are drawn from, and the settings around them: a graph covers the span its settings ask for; its columns move
/// left as a second of readings ends, each being the average of the readings that fell into it and its neighbours'; a second without a reading is a
/// gap; a span without enough readings fills with what there is; the settings are brought back into range; everything is saved and read back.
/// </summary>
public static class GraphTests
{
    public static void Run(string runtime)
    {
        var n = 0;
        var utc = new DateTime(2026, 10, 12, 12, 0, 0, DateTimeKind.Utc);
        var window = new float[10];

        // The columns are the readings of their slice, averaged; a column with nothing in it is a gap; and a second that ends adds only its own column.
        CompactUi.Columns(Run60(61), utc.AddSeconds(61), 1, 30, window);
        // The columns are copied before the next second ends because Columns writes into the same
        // array; without the copy the comparison would be against itself.
        var before = window.ToArray();
        CompactUi.Columns(Run60(62), utc.AddSeconds(62), 1, 30, window);
        var added = window.ToArray();
        // Sixty-two readings over thirty seconds in ten columns put readings 60 and 61 into the
        // newest column while its slice fills, and their average is 60.5.
        Check(before.Take(9).SequenceEqual(added.Take(9)) && window[^1] == 60.5f,
            "a new second changes only the newest column while it fills");
        var firstSlice = window.ToArray();
        // Sixty-four readings complete the slice of three seconds, so every earlier column moves
        // left by one and keeps its value.
        CompactUi.Columns(Run60(64), utc.AddSeconds(64), 1, 30, window);
        Check(firstSlice.Skip(1).Take(8).SequenceEqual(window.Take(8)), "after a whole slice the columns move left by exactly one, unchanged");
        Check(window.All(float.IsFinite) && Enumerable.Zip(window, window.Skip(1), (a, b) => (a, b)).All(p => p.Item2 > p.Item1), "each column is the average of its slice");

        var gappy = Run60(60);
        // Readings 57 to 59 make up the newest three-second slice, so it is left with nothing and
        // becomes a gap; reading 50 leaves a slice three columns back with only two readings,
        // which still average.
        gappy[59] = gappy[58] = gappy[57] = gappy[50] = float.NaN;
        CompactUi.Columns(gappy, utc.AddSeconds(60), 1, 30, window);
        Check(float.IsNaN(window[^1]) && float.IsFinite(window[^4]), "a slice without samples is a gap; one missing sample is left out of the average");

        // More columns than there are seconds: each sample spans its columns.
        var each = new float[20];
        // Ten seconds over twenty columns gives half a second per column, so the readings 50 to 59
        // each fill two columns.
        CompactUi.Columns(Run60(60), utc.AddSeconds(60), 1, 10, each);
        Check(
            each[0] == 50 && each[1] == 50 && each[^1] == 59 && each[^2] == 59,
            "with more columns than samples, each sample spans its columns"
        );

        // What the graph smooths over is the span a second is averaged over, not the length of the window the reading gives.
        var unsmoothed = Array.Empty<float>();
        // With two seconds of smoothing each point averages itself and the one before it where
        // that exists: the second point is (10+20)/2 = 15, the first stays 10, and 50 stays 50
        // because the point before it is a gap.
        var smoothed = CompactUi.Smooth(new float[] { 10, 20, 30, float.NaN, 50 }, 2, ref unsmoothed).ToArray();
        Check(smoothed[0] == 10 && smoothed[1] == 15 && smoothed[2] == 25 && float.IsNaN(smoothed[3]) && smoothed[4] == 50,
            "a trailing average of the readings that exist; a gap stays a gap");
        Check(CompactUi.Smooth(new float[] { 1, 2 }, 0, ref unsmoothed).SequenceEqual(new float[] { 1, 2 }),
            "no smoothing leaves the readings as they are");

        // The span the graph covers when it is filling its width: what there is, as long as there is more than a couple of seconds of it.
        var readings = new float[3600];
        Array.Fill(readings, float.NaN);
        // Only the last ninety seconds of the hour hold a reading, and the rest stay NaN, so the
        // span the graph can fill is ninety seconds.
        for (var i = 3510; i < 3600; i++)
            readings[i] = 1; // ninety seconds
        var data = new GraphData([readings], new[] { "x" }, 100, MachineUnit.Percent, utc, 1, Palette.Process, Palette.Body);
        Check(
            CompactUi.ShownSeconds(new GraphSettings { SpanSeconds = 300 }, data) == 90
                && CompactUi.ShownSeconds(new GraphSettings { SpanSeconds = 300, FillWidth = false }, data) == 300,
            "with 90 s of readings a 5-minute graph fills its width with them, unless told not to"
        );
        // A sixty-second span is already shorter than the ninety seconds of readings and stays at
        // sixty; a five-minute span is cut to ninety bins that end at the newest reading.
        Check(
            CompactUi.ShownSeconds(new GraphSettings { SpanSeconds = 60 }, data) == 60
                && CompactUi.GraphWindow(new GraphSettings { SpanSeconds = 300 }, data) is { Bins: 90 } shown
                && shown.EndUtc == utc,
            "never more than the span; the window ends with the newest reading"
        );
        var nothing = new float[3600];
        Array.Fill(nothing, float.NaN);
        Check(
            CompactUi.ShownSeconds(new GraphSettings { SpanSeconds = 300 }, data with { Lines = [nothing] }) == 300,
            "without readings the graph keeps its span"
        );

        // Durations and numbers as they are typed and as they reappear, fields that take what is typed, and the settings themselves.
        Check(
            CompactUi.ParseDuration("90") == 90 && CompactUi.ParseDuration("90s") == 90 && CompactUi.ParseDuration("2m") == 120
                && CompactUi.ParseDuration("5 min") == 300 && CompactUi.ParseDuration("1.5h") == 5400 && CompactUi.ParseDuration("1,5 h") == 5400
                && CompactUi.ParseDuration("soon") == null,
            "durations type as seconds, minutes or hours"
        );
        Check(
            CompactUi.SpanText(300) == "5 min"
                && CompactUi.SpanText(3600) == "1 h"
                && CompactUi.SpanText(45) == "45 s"
                && CompactUi.SpanText(90) == "1.5 min",
            "durations read as people say them"
        );
        Check(CompactUi.ParseNumber("4.5 px") == 4.5 && CompactUi.ParseNumber("1,25x") == 1.25 && CompactUi.ParseNumber("x") == null,
            "numbers type with or without their unit");
        var whole = CompactUi.WholeNumber;
        Check(
            CompactUi.Dragged(0, 10, whole, 0, 1000, false) == 10 && CompactUi.Dragged(10, -20, whole, 0, 1000, false) == 0,
            "small values step by one per pixel and stop at the minimum"
        );
        // Starting at 500, ten pixels end somewhere between 590 and 620, which is more than one
        // step per pixel.
        Check(
            CompactUi.Dragged(500, 10, whole, 0, 1_000_000, false) > 590 && CompactUi.Dragged(500, 10, whole, 0, 1_000_000, false) < 620,
            "big values step by a share of themselves, so they move fast"
        );
        Check(CompactUi.Dragged(500, 10, whole, 0, 520, false) == 520, "dragging stops at the maximum");
        var fine = CompactUi.Decimal("0.0", "", 0.1);
        // The fine field steps by 0.1, so ten pixels with Shift add one tenth; the result is
        // compared within a tolerance because 1.1 cannot be held exactly as a double.
        Check(Math.Abs(CompactUi.Dragged(1, 10, fine, 0, 10, true) - 1.1) < 1e-9, "Shift drags in finer steps");

        var panel = new PanelState { Id = "p", Kind = PanelKind.Performance };
        var graph = panel.Graph("main", 300);
        graph.SpanSeconds = 900;
        graph.Style = GraphStyle.Line;
        graph.SmoothSeconds = 5;
        Check(
            ReferenceEquals(panel.Graph("main", 300), graph) && panel.Graph("small", 60).SpanSeconds == 60,
            "each place has its own settings, created once"
        );
        panel.Hidden.Add("numbers");

        // The copy is changed after it is made, and the checks after that read the original, so a
        // copy that shared its graphs or its hidden set would fail here.
        var copy = panel.Copy();
        copy.Graph("main", 300).SpanSeconds = 60;
        copy.Hidden.Add("who");
        Check(
            panel.Graph("main", 300).SpanSeconds == 900 && panel.Hidden.SequenceEqual(["numbers"]),
            "copying a panel copies its graphs' settings and what it hides"
        );

        Check(
            new PanelState { Hidden = null!, Graphs = null! } is { Hidden.Count: 0, Graphs.Count: 0 },
            "a settings file without them reads as nothing hidden and default graphs"
        );
        // A style number with no name and values beyond either end of their range are brought back
        // in: the span goes up to ten seconds, smoothing down to 120, and the style becomes Bars.
        var clamped = new GraphSettings { SpanSeconds = 1, SmoothSeconds = 9999, Style = (GraphStyle)42 }.Normalize();
        Check(
            clamped is { SpanSeconds: 10, SmoothSeconds: 120, Style: GraphStyle.Bars },
            "settings out of range are brought back in"
        );

        // Saved and read back.
        var stored = JsonSerializer.Deserialize<PanelState>(JsonSerializer.Serialize(panel))!;
        Check(
            stored.Graph("main", 300) is { SpanSeconds: 900, Style: GraphStyle.Line, SmoothSeconds: 5, FillWidth: true, LevelTint: true }
                && stored.Hidden.SequenceEqual(["numbers"]),
            "graph settings and what the panel hides are saved and read back"
        );

        Console.WriteLine($"PASS {n} graph checks.");

        // Check stops at the first wrong result, so the count printed at the end only ever covers
        // a run where every check passed.
        void Check(bool value, string name)
        {
            if (!value)
                throw new InvalidOperationException("Graphs: " + name);
            n++;
        }
    }

    /// <summary>
    /// Readings numbered from zero, so the reading at index i has value i; Run60(60) gives 0 to 59,
    /// which makes every column average easy to predict.
    /// </summary>
    internal static float[] Run60(int n) => Enumerable.Range(0, n).Select(i => (float)i).ToArray();
}
