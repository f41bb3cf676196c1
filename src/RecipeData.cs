namespace BrariVo;

/// <summary>
/// The frame's self-contained inputs, gathered once per tick: the latest of every sampler's
/// snapshot plus what the widget retained. Layout reads nothing else; what drew is recorded
/// per tick and delivered to pollers, so a replay draws the same and df-cli serves it.
///
/// A snapshot arrives already immutable and its arrays are built fresh per sample, so the
/// gathered value identifies its tick and deep copying each hundred-row collection per frame
/// is not warranted.
///
/// Shared machinery (not BrariVo-specific): TelemetryReport.Snapshot reads its own samplers
/// directly, and nothing pins the two to be the same.
///
/// Log and Now are how a replay turns back into the composition the tick built, recurrence marks and
/// all, rather than the deliberately smaller record of what it drew: a recurring write is not a pixel,
/// so the record carries no trace of it and a replay that could only read the record would be missing
/// its most valuable line exactly when it is needed.
/// </summary>
public sealed record RecipeData(
    ProcessSnapshot Processes, bool ProcessesOn, NetworkSnapshot Network, MachineSnapshot Machine,
    FileIoSnapshot Files, PlaceSnapshot Places, ActivityBurst[] Log, DateTime Now)
{
    /// <summary>A placeholder <paramref name="now"/> is acceptable only where the judgement the log
    /// feeds is off: a replay reads DataNow as of the tick it came from, and a held recipe passes
    /// its own held Now.</summary>
    public static RecipeData Of(ProcessSnapshot processes, NetworkSnapshot network, MachineSnapshot machine,
                                DateTime now, bool processesOn = true)
        => new(processes, processesOn, network, machine, FileIoSnapshot.Empty, PlaceSnapshot.Empty,
               Array.Empty<ActivityBurst>(), now);
}
