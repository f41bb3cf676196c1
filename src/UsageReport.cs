using System.Text.Json;

namespace BrariVo;

// What one day of anonymous usage counts records.
public sealed record UsageReport(
    int Schema, string Day, string Version, string Channel, string Os, string UiScale,
    int Sessions, string LongestSession, string[] Panels, string[] Features, string LargestFolder, int Crashes);
