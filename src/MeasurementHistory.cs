namespace BrariVo;

// The shared memory of recent readings: every watch, on every device, records what it looks at once per scan,
// and readers ask for the recent series of one entity's measurement.
public sealed class MeasurementHistory
{
    readonly object gate = new();
    // One series per (entity, measurement).
    readonly Dictionary<(string, string), List<EntityMeasurement>> series = new();
    const int Max = 30;
    const int Measurements = 8192;

    /// <summary>
    /// Each call first prunes series whose newest reading is over thirty seconds older than now,
    /// then folds in the new values.
    /// </summary>
    public void Record(IEnumerable<EntityMeasurement> values, DateTime now)
    {
        lock (gate)
        {
            // Forget a series nothing has read in a while.
            foreach (var key in series.Where(p => p.Value.Count == 0 || (now - p.Value[^1].ObservedUtc).TotalSeconds > 30).Select(p => p.Key).ToArray())
                series.Remove(key);

            foreach (var m in values)
            {
                var key = (m.Entity.Value, m.Name);
                if (!series.TryGetValue(key, out var s))
                {
                    // A new series is refused once Measurements series exist; its readings are
                    // skipped, not stored, while existing series keep updating.
                    if (series.Count >= Measurements) continue;
                    series[key] = s = new List<EntityMeasurement>();
                }
                // A watch refreshes at its base cadence even when an idle slice paints nothing new, so a bounded series
                // re-yields the same reading over and over and would say "rising for five seconds" about a value that did
                // not move at all. New readings are what belongs here.
                if (s.Count > 0 && s[^1].ObservedUtc.Ticks / TimeSpan.TicksPerSecond == m.ObservedUtc.Ticks / TimeSpan.TicksPerSecond)
                    s[^1] = m;   // same second: the later read is the reading
                else
                    s.Add(m);
                // Drops readings older than thirty seconds, so a series holds at most about one
                // reading per second for the last half minute.
                s.RemoveAll(p => (now - p.ObservedUtc).TotalSeconds > 30);
                // Caps a series at Max readings by removing the oldest, which keeps Get oldest
                // first.
                if (s.Count > Max) s.RemoveRange(0, s.Count - Max);
            }
        }
    }

    // Oldest first.
    public EntityMeasurement[] Get(string entity, string name)
    {
        // Returns a copy, so callers can read it outside the lock while Record keeps changing the
        // list.
        lock (gate) return series.TryGetValue((entity, name), out var s) ? s.ToArray() : Array.Empty<EntityMeasurement>();
    }
}
