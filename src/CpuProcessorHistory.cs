using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo;

/// <summary>
/// Per-process CPU history over a ring buffer of <see cref="Seconds"/> one-second slots,
/// keyed by pid. Each pid's line is parallel to the shared timestamp ring.
/// </summary>
sealed class CpuProcessorHistory {
    public const int Seconds = 120;

    /// <summary>Processes on record.</summary>
    public int Count => lines.Count;

    /// <summary>Record the observed processes (pid -> CPU fraction) for the given clock
    /// second. At most 256 readings are taken; lines whose pid is not among them are
    /// dropped.</summary>
    public void Record(long second, IReadOnlyDictionary<long, float> readings) {
        // Drop lines whose pid wasn't observed this second.
        KeyValuePair<long,float>[] observed = readings.Take(256).ToArray();
        if (lines.Count > 0) {
            var keys = observed.Select(p => p.Key).ToHashSet();
            foreach (var k in lines.Keys.Where(k => !keys.Contains(k)).ToArray()) lines.Remove(k);
        }
        // second must be non-negative, or the slot index goes negative and the write throws.
        int i = (int)(second % Seconds);
        foreach (var (key, percent) in observed) {
            if (!lines.TryGetValue(key, out float[] v)) {
                lines[key] = v = new float[Seconds];
                // NaN marks seconds before this pid first appeared as gaps.
                Array.Fill(v, float.NaN);
            }
            v[i] = percent;
        }
        stamps[i] = second;
    }

    /// <summary>The process's line over the last <see cref="Seconds"/> seconds, one sample
    /// per second, ending at <paramref name="second"/>: NaN where it wasn't recorded or the
    /// slot holds a different second. Always a fresh array.</summary>
    public float[] Window(long key, long second) {
        float[] r = new float[Seconds];
        lines.TryGetValue(key, out float[]? v);
        for (int k = 0; k < Seconds; k++) {
            const long L = 120;
            // Oldest sample first: for second = 130, k = 0 gives t = 11 (slot 11), and k = 119
            // gives t = 130 (slot 10).
            long t = second - (L - 1) + k;
            int i = (int)(t % L);
            // The t >= 0 test keeps t % L from giving a negative index; a stamp mismatch means the
            // slot was overwritten or never written, so it reads as a gap.
            r[k] = v != null && t >= 0 && stamps[i] == t ? v[i] : float.NaN;
        }
        return r;
    }

    /// <summary>
    /// -1 never equals a valid t, so untouched slots read as NaN.
    /// </summary>
    readonly long[] stamps = Enumerable.Repeat(-1L, Seconds).ToArray();
    readonly Dictionary<long, float[]> lines = new();
}
