namespace BrariVo;

/// <summary>
/// A row of an instrument (an observation in the Log or a panel's related observations) names
/// what it saw through its reference. Selecting the row must bring up that process and
/// connection, and the row must stay readable once they are gone.
/// </summary>
public static class InstrumentNavigationTests
{
    public static void Run(string runtime)
    {
        int checks = 0;
        void Check(bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException("Instrument navigation: " + description);
            checks++;
        }

        var now = new DateTime(2026, 10, 8, 12, 0, 0, DateTimeKind.Utc);
        var writer = new ProcessEntity("process:42:first", 42, 1, "writer.exe", @"C:\fixture\writer.exe",
            now.AddMinutes(-1), null, 1f, 1000, now, false, true, true, now, now);
        // A second program with a connection of its own, so the row has to pick out its own
        // rather than whatever is live.
        var other = writer with { Key = "process:43:first", Pid = 43, Name = "other.exe", ExecutablePath = @"C:\fixture\other.exe" };
        var flow = new NetworkFlow("flow:42:peer", writer.Key, writer.Pid, writer.Name, writer.ExecutablePath, "TCP",
            "127.0.0.1", 50000, "192.0.2.1", 443, "Established", now, now);
        var otherFlow = flow with { Key = "flow:43:peer", ProcessKey = other.Key, Pid = other.Pid, LocalPort = 50001 };
        var row = new SessionActivity("network", "", new WorldActivity(7, ActivityKind.Added, writer.ExecutablePath, null,
            now, now, "network", "Endpoint observed: TCP 127.0.0.1:50000 → 192.0.2.1:443 · PID 42", null,
            new ActivityReference(flow.Key, writer.Key, flow.Key, writer.ExecutablePath)));
        var disk = new DiskSnapshot(0, "", "", [], [], new DiskStatus("Stopped", "", 0, 0, 0, 0, 0, false, null, 0));
        var request = new InvestigationRequest { SelectedKey = InvestigationProjector.ActivityKey(row) };

        var live = new InvestigationProjector().Build(request, 1, disk,
            new ProcessSnapshot(1, [writer, other], [], "Live"),
            new NetworkSnapshot(1, [flow, otherFlow], [], "Live", null, 0, true),
            FileIoSnapshot.Empty, [row], null, null, now);
        Check(live.Inspector is { Process.Key: "process:42:first" } inspector
                && inspector.Connections.Select(c => c.Key).SequenceEqual([flow.Key])
                && inspector.Activity.SequenceEqual([row]),
            "a selected observation brings up the process and the connection it names, and itself");

        // The process ended and its connection closed: the row is still there, and says so
        // rather than standing in for whatever now holds the PID.
        var reused = other with { Key = "process:42:second", Pid = 42 };
        var gone = new InvestigationProjector().Build(request, 1, disk,
            new ProcessSnapshot(2, [reused], [], "Live"),
            new NetworkSnapshot(2, [], [], "Live", null, 0, true),
            FileIoSnapshot.Empty, [row], null, null, now.AddMinutes(1));
        Check(gone.Inspector is { Process: null, Connections.Length: 0, State: "Historical observation" } past
                && past.Activity.SequenceEqual([row]),
            "an observation whose process and connection are gone stays a historical row, not a reused PID");

        Console.WriteLine($"PASS {checks} instrument navigation checks.");
    }
}
