namespace BrariVo;

/// <summary>
/// What the program keeps about itself: the close log, the running costs and the recent
/// readings behind the watches.
/// </summary>
public static class InfrastructurePolishTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        string root = Path.Combine(runtime, "infrastructure-polish");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(root);

        // A close writes why it happened and each step it reached, in order, once it is done.
        ShutdownWatch.Begin(root, "polish check", TimeSpan.FromMinutes(1));
        ShutdownWatch.Step("settings");
        ShutdownWatch.Step("session");
        ShutdownWatch.Done();
        string log = Path.Combine(root, "shutdown.log");
        string[] closed = File.ReadAllLines(log);
        Check(closed.Length == 4 && closed[0].EndsWith("closing: polish check", StringComparison.Ordinal)
            && closed.Skip(1).Select(line => line[(line.IndexOf(" ms  ", StringComparison.Ordinal) + 5)..])
                .SequenceEqual(["settings", "session", "done"]),
            "a close leaves its reason and its steps in shutdown.log", ref checks);
        // Notes from other places join the same file, which keeps only its last 300 lines.
        for (int i = 0; i < 320; i++) ShutdownWatch.Note(root, "note " + i);
        string[] kept = File.ReadAllLines(log);
        Check(kept.Length == 300 && kept[0] == "note 20" && kept[^1] == "note 319",
            "shutdown.log keeps its newest 300 lines", ref checks);

        // Named steps add up, and the cost log lists them by name.
        string step = "polish." + Guid.NewGuid().ToString("N") + ".";
        RunningCost.Count(step + "b", 2);
        RunningCost.Count(step + "a", 1);
        RunningCost.Count(step + "b", 3);
        Check(RunningCost.NamedMilliseconds().Split(';').Where(pair => pair.StartsWith(step, StringComparison.Ordinal))
                .SequenceEqual([step + "a:1", step + "b:5"]),
            "named costs are summed and listed in name order", ref checks);

        // A watch reads at its own cadence; the history keeps one reading a second for the last
        // thirty seconds.
        var history = new MeasurementHistory();
        var at = new DateTime(2026, 10, 8, 12, 0, 0, DateTimeKind.Utc);
        var entity = EntityIdentity.Process("process:42:first");
        void Read(double seconds, double value) => history.Record(
            [new EntityMeasurement(entity, "cpu", value, "%", at.AddSeconds(seconds), at.AddSeconds(seconds))],
            at.AddSeconds(seconds));
        Read(0, 1); Read(0.4, 2);
        Check(history.Get(entity.Value, "cpu").Select(m => m.Value).SequenceEqual(new double?[] { 2 }),
            "a second read within one second replaces the first", ref checks);
        Read(10, 3); Read(20, 4); Read(35, 5);
        Check(history.Get(entity.Value, "cpu").Select(m => m.Value).SequenceEqual(new double?[] { 3, 4, 5 }),
            "readings older than thirty seconds leave the series", ref checks);

        Console.WriteLine($"PASS {checks} infrastructure polish checks.");
    }

    static void Check(bool condition, string description, ref int checks)
    {
        if (!condition) throw new InvalidOperationException("Infrastructure polish: " + description);
        checks++;
    }
}
