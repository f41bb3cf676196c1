using System;

namespace BrariVo;

// Pure data between the CPU Timeline's lifetime lane and its GUI: one lane per
// watched executable, one bar per observed run inside the window. No engine or
// ImGui types, and no measurement in the declarations — lane bars are built
// from the Profiling's ProcessRun spans.

/// <summary>One run of a watched executable inside the timeline window.</summary>
public sealed record LifetimeBar(
    string ProcessKey,           // engine ProcessKey string: the fan-in join identity
    int Pid,                     // display only
    DateTime StartUtc,           // clipped to the window edge for a run already in progress
    DateTime? EndUtc,            // null for a still-running process
    bool StartEstimated);        // the real start was not observed

/// <summary>One watched executable's lane: its row plus this window's bars.</summary>
public sealed record LifetimeRow(
    string Key,                  // watched row key; equals its ProcessRun.ExecutablePath
    string Name,                 // basename; "(All processes)" for the root lane
    string ExecutablePath,       // resolved path; display
    int Depth,
    LifetimeBar[] Bars,          // start-ascending within the lane, ties by ProcessKey string
    int Runs,                    // Bars.Length
    int Live,                    // bars with no exit record
    bool Watched);               // the eye's state for the row's path
