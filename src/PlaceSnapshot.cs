namespace BrariVo;

/// <summary>Everything the panel needs to draw the two maps: where the traffic goes
/// today, and where each program's first contact went.</summary>
public sealed record PlaceSnapshot(
    string Home,
    FirstContact[] Firsts,
    int FirstsToday,
    PlaceDay[] Today,
    System.DateTime Day,
    int NewProgramsToday = 0)
{
    /// <summary>
    /// The shared starting value before any history is prepared: no home, no rows, and a day of
    /// DateTime.MinValue.
    /// </summary>
    public static PlaceSnapshot Empty { get; } = new("", System.Array.Empty<FirstContact>(), 0,
        System.Array.Empty<PlaceDay>(), System.DateTime.MinValue, 0);
}
