namespace BrariVo;

// Pure data between the CPU Timeline's per-executable lane analysis and its
// GUI. No engine or ImGui types, and no measurement in the declarations — the
// per-bin arrays are plain float percentages derived from the Profiling spans'
// CPU samples.

/// <summary>One watched executable's lane: its aggregate CPU curve over the
/// window plus its peak and average. The CPU analogue of LifetimeRow; lane
/// ordering is the renderer's, not the analysis's.</summary>
public sealed record CpuRow(
    string Key,                  // watched row key; equals its every span's ExecutablePath
    string Name,                 // basename; "(All processes)" for the root lane
    string ExecutablePath,       // resolved path; display
    float[] Cpu,                 // percent points per bin, oldest first
    float Peak,                  // max over Cpu — the lane ordering's primary key
    float Average);              // mean over Cpu
