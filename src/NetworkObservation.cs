/*
 * Holds one observed network connection of a process as an immutable positional record.
 */
using System;

namespace BrariVo
{
    /// <summary>
    /// Omitted byte counts default to zero.
    /// </summary>
    internal sealed record NetworkObservation(
        int Pid,
        string Protocol,
        string LocalAddress,
        int LocalPort,
        string RemoteAddress,
        int RemotePort,
        string State,
        DateTime SourceUtc,
        long SentBytes = 0,
        long ReceivedBytes = 0,
        DateTime? ProcessStartedUtc = null);
}
