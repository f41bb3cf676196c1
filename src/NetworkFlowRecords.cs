/*
 * Immutable records for network telemetry: a NetworkFlow carries one endpoint's owning process,
 * addresses, ports, observation times and optional byte counts and rates, and a NetworkSnapshot
 * bundles flows with WorldActivity entries under a revision number, mode and traffic totals.
 */
namespace BrariVo;

/// <summary>One live network endpoint.  TCP endpoints may carry a connection state.</summary>
public sealed record NetworkFlow(
    string Key,
    string ProcessKey,
    int Pid,
    string ProcessName,
    string? ExecutablePath,
    string Protocol,
    string LocalAddress,
    int LocalPort,
    string? RemoteAddress,
    int RemotePort,
    string? State,
    DateTime FirstObservedUtc,
    DateTime LastObservedUtc,
    long SentBytes = 0,
    long ReceivedBytes = 0,
    double SendBytesPerSecond = 0,
    double ReceiveBytesPerSecond = 0,
    bool RatesValid = false,
    bool IsStale = false,
    PeerPlace? Place = null);

/// <summary>Network telemetry snapshot.</summary>
public sealed record NetworkSnapshot(
    long Revision,
    NetworkFlow[] Flows,
    WorldActivity[] Activities,
    string Mode,
    string? Error = null,
    long LostEvents = 0,
    bool Enabled = false,
    bool TrafficAvailable = false,
    long ObservedSentBytes = 0,
    long ObservedReceivedBytes = 0,
    DateTime? SampledUtc = null)
{
    /// <summary>
    /// A single instance is created once and shared by every caller: revision 0, no flows or
    /// activities, mode "Stopped", disabled, traffic unavailable and no sample time.
    /// </summary>
    public static NetworkSnapshot Empty { get; } = new(
        0,
        Array.Empty<NetworkFlow>(),
        Array.Empty<WorldActivity>(),
        "Stopped",
        null,
        0,
        false,
        false,
        0,
        0,
        null);
}
