namespace BrariVo;

/// <summary>
/// Named lines of one sample per clock second over a fixed window: a ring of slots per line,
/// each stamped with the second it holds, so a slot reused by a later lap reads as a gap for
/// the second it used to hold. A second never set, NaN or null is a gap, not a zero.
/// </summary>
internal sealed class SecondLines
{
    /// <summary>At most this many lines; past it the line whose newest sample is oldest goes.</summary>
    public const int Limit = 512;

    private readonly int seconds;
    private readonly Dictionary<string, Line> lines = new(StringComparer.Ordinal);

    private sealed class Line(int seconds)
    {
        public readonly float[] Values = new float[seconds];
        public readonly long[] Stamps = Enumerable.Repeat(-1L, seconds).ToArray();
        public long Newest = -1;
    }

    public SecondLines(int seconds) => this.seconds = seconds;

    public int Count => lines.Count;

    public void Set(string name, long second, double? value)
    {
        if (second < 0) return;
        if (!lines.TryGetValue(name, out Line? line))
        {
            if (lines.Count >= Limit)
                lines.Remove(lines.OrderBy(p => p.Value.Newest).First().Key);
            lines[name] = line = new Line(seconds);
        }
        int slot = (int)(second % seconds);
        // A slot already holding a later second keeps it.
        if (line.Stamps[slot] > second) return;
        line.Stamps[slot] = second;
        line.Values[slot] = value is double known && double.IsFinite(known) ? (float)known : float.NaN;
        if (second > line.Newest) line.Newest = second;
    }

    /// <summary>Whether the line holds a sample stamped with that second.</summary>
    public bool Has(string name, long second) =>
        second >= 0 && lines.TryGetValue(name, out Line? line) && line.Stamps[second % seconds] == second;

    /// <summary>The line's window ending at second, oldest first; always a fresh array.</summary>
    public float[] Window(string name, long second)
    {
        float[] result = new float[seconds];
        lines.TryGetValue(name, out Line? line);
        for (int k = 0; k < seconds; k++)
        {
            long t = second - (seconds - 1) + k;
            result[k] = line is not null && t >= 0 && line.Stamps[t % seconds] == t ? line.Values[t % seconds] : float.NaN;
        }
        return result;
    }

    /// <summary>Drops the lines with no finite sample in the window ending at second.</summary>
    public void Trim(long second)
    {
        foreach (var (name, line) in lines.ToArray())
        {
            bool any = false;
            for (int slot = 0; slot < seconds && !any; slot++)
                any = line.Stamps[slot] > second - seconds && line.Stamps[slot] <= second && float.IsFinite(line.Values[slot]);
            if (!any) lines.Remove(name);
        }
    }
}
