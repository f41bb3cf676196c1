/*
 * Declares data-only nested types of CompactUi: immutable records for new-item choices, word
 * results and per-country tallies, plus one mutable class holding view state.
 */
using System;
using System.Net.Sockets;
using ImGuiNET;
namespace BrariVo;
public sealed partial class CompactUi : IDisposable
{
    private sealed record NewChoice(string Label, ShellNewEntry Entry, ShellMenuItem Windows,
        bool Rename, bool First);

    internal readonly record struct WordResult(bool Clicked, int Pixels, int Notches);

    private sealed class WorldView
    {
        public System.Numerics.Vector2 Center;
        /// <summary>
        /// Zoom starts at 1 rather than the float default of 0.
        /// </summary>
        public float Zoom = 1f;
        public bool Placed;
        public System.Numerics.Vector2 Mid;
        public float Scale;
    }

    private sealed record WorldPlace(string Country, int Connections,
        (string Program, int Count)[] Programs, (string Owner, int Count)[] Owners,
        double Receive, double Send, bool RatesValid);

    /// <summary>
    /// Countries maps a string key to its WorldPlace; no relation among the integer counts is
    /// enforced here.
    /// </summary>
    private sealed record WorldTally(System.Collections.Generic.Dictionary<string, WorldPlace> Countries,
        int Local, int Unknown, int Total, int Max);
}
