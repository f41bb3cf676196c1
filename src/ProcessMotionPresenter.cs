using System.Numerics;

namespace BrariVo;

/// <summary>
/// Moves process markers smoothly between published scenes. SetTarget takes the worker's scene
/// without changing it and presents a private copy (Display) in which every process marker starts
/// where it was last shown and eases to its new place over MoveSeconds; the ends of lines bound to
/// a moving marker follow it, everything else (folders, endpoints, events, measurements) is shown
/// as published. Advance moves the copy in place, so a holder of Display sees the motion.
/// A marker new to the scene appears at its destination unless it takes over a shown group or
/// member; at most ReservedInstances markers keep motion state.
/// </summary>
internal sealed class ProcessMotionPresenter
{
    public const float MoveSeconds = .35f;
    private const int TrackedLimit = ProcessSceneLayout.ReservedInstances;
    private readonly Dictionary<string, Motion> motions = new(StringComparer.Ordinal);
    private Dictionary<string, int> indices = new(StringComparer.Ordinal);
    private Dictionary<string, (int Line, bool AEnd)[]> bound = new(StringComparer.Ordinal);
    // Times are kept in double so a long freeze rebased onto a late clock keeps sub-microsecond progress.
    private double lastTime;

    /// <summary>The latest published scene, as published.</summary>
    public SceneSnapshot? Target { get; private set; }
    /// <summary>The presented copy of Target, with process markers at their shown positions.</summary>
    public SceneSnapshot? Display { get; private set; }
    /// <summary>Indices of the tracked process markers, in Items and Instances alike.</summary>
    public int[] InstanceIndices { get; private set; } = [];
    /// <summary>Indices of the lines bound to a tracked process marker.</summary>
    public int[] LineIndices { get; private set; } = [];
    public bool IsMoving => motions.Count > 0;

    public void SetTarget(SceneSnapshot target, float now)
    {
        // Where each tracked marker is shown right now, with the members it stands for.
        var shown = new Dictionary<string, (Vector3 Minimum, Vector3 Maximum, string[]? Members)>(StringComparer.Ordinal);
        if (Display is { } previous)
            foreach ((string key, int index) in indices)
            {
                (Vector3 minimum, Vector3 maximum) = motions.TryGetValue(key, out Motion? moving)
                    ? moving.At(now)
                    : (previous.Items[index].Minimum, previous.Items[index].Maximum);
                shown[key] = (minimum, maximum, previous.Items[index].MemberKeys);
            }

        Target = target;
        Display = target with
        {
            Items = (SceneItem[])target.Items.Clone(),
            Instances = (GpuInstance[])target.Instances.Clone(),
            Lines = (SceneLine[])target.Lines.Clone()
        };
        indices = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int index = 0; index < target.Items.Length && indices.Count < TrackedLimit; index++)
            if (target.Items[index].IsProcess) indices.TryAdd(target.Items[index].Key, index);
        bound = (target.LineBindings ?? [])
            .SelectMany(binding => new[] { (Key: binding.AKey, Line: binding.Index, AEnd: true), (Key: binding.BKey, Line: binding.Index, AEnd: false) })
            .Where(end => indices.ContainsKey(end.Key) && end.Line >= 0 && end.Line < target.Lines.Length)
            .GroupBy(end => end.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(end => (end.Line, end.AEnd)).ToArray(), StringComparer.Ordinal);
        InstanceIndices = indices.Values.Where(index => index < target.Instances.Length).OrderBy(index => index).ToArray();
        LineIndices = bound.Values.SelectMany(ends => ends.Select(end => end.Line)).Distinct().OrderBy(line => line).ToArray();

        foreach (string gone in motions.Keys.Where(key => !indices.ContainsKey(key)).ToArray()) motions.Remove(gone);
        foreach ((string key, int index) in indices)
        {
            SceneItem item = target.Items[index];
            if (motions.TryGetValue(key, out Motion? moving) && moving.ToMinimum == item.Minimum && moving.ToMaximum == item.Maximum)
                continue;
            motions.Remove(key);
            // The marker's own shown pose, else the shown group it was a member of, else a shown
            // member of the group it now stands for.
            (Vector3 Minimum, Vector3 Maximum, string[]? Members)? from = shown.TryGetValue(key, out var own) ? own
                : shown.Values.Where(other => other.Members?.Contains(key) == true).Cast<(Vector3, Vector3, string[]?)?>().FirstOrDefault()
                  ?? (item.MemberKeys ?? []).Where(shown.ContainsKey).Select(member => ((Vector3, Vector3, string[]?)?)shown[member]).FirstOrDefault();
            if (from is not { } start || start.Minimum == item.Minimum && start.Maximum == item.Maximum) continue;
            motions[key] = new Motion(start.Minimum, start.Maximum, item.Minimum, item.Maximum, now);
        }
        lastTime = now;
        Present(now);
    }

    /// <summary>Moves the shown markers to time now; true when any geometry changed.</summary>
    public bool Advance(float now)
    {
        lastTime = now;
        return Present(now);
    }

    /// <summary>
    /// Continues from now as if no time had passed since the last SetTarget or Advance, so time
    /// spent frozen does not count as motion.
    /// </summary>
    public void Rebase(float now)
    {
        double skipped = now - lastTime;
        foreach (Motion motion in motions.Values) motion.Start += skipped;
        lastTime = now;
    }

    /// <summary>The displayed record of an item, found by key; an item not shown is returned as it is.</summary>
    public SceneItem Resolve(SceneItem item) =>
        Display is { } display && display.Items.FirstOrDefault(shown => shown.Key == item.Key) is { } found ? found : item;

    private bool Present(float now)
    {
        if (Target is not { } target || Display is not { } display || motions.Count == 0) return false;
        foreach ((string key, Motion motion) in motions.ToArray())
        {
            int index = indices[key];
            SceneItem destination = target.Items[index];
            bool done = now - motion.Start >= MoveSeconds;
            if (done) motions.Remove(key);
            SceneItem item = done ? destination : motion.At(now) is var pose
                ? destination with { Minimum = pose.Minimum, Maximum = pose.Maximum } : destination;
            display.Items[index] = item;
            if (index < target.Instances.Length)
            {
                GpuInstance instance = target.Instances[index];
                if (!done)
                {
                    instance.Bounds = new Vector4(item.Minimum.X, item.Minimum.Z, item.Maximum.X - item.Minimum.X, item.Maximum.Z - item.Minimum.Z);
                    instance.Shape.X = item.Minimum.Y;
                    instance.Shape.Y = item.Maximum.Y - item.Minimum.Y;
                }
                display.Instances[index] = instance;
            }
            foreach ((int line, bool aEnd) in bound.GetValueOrDefault(key) ?? [])
            {
                SceneLine drawn = target.Lines[line];
                if (!done && aEnd) drawn.A = Follow(drawn.A, destination, item);
                else if (!done) drawn.B = Follow(drawn.B, destination, item);
                display.Lines[line] = drawn;
            }
        }
        return true;
    }

    /// <summary>
    /// A line end on the marker's base or centre stays on the shown marker's base or centre; any
    /// other attachment keeps its offset from the centre.
    /// </summary>
    private static Vector3 Follow(Vector3 end, SceneItem destination, SceneItem shown)
    {
        if (end == Base(destination)) return Base(shown);
        Vector3 center = (destination.Minimum + destination.Maximum) / 2;
        return end == center ? (shown.Minimum + shown.Maximum) / 2 : end - center + (shown.Minimum + shown.Maximum) / 2;
    }

    private static Vector3 Base(SceneItem item) => new(
        (item.Minimum.X + item.Maximum.X) / 2, item.Minimum.Y, (item.Minimum.Z + item.Maximum.Z) / 2);

    private sealed class Motion(Vector3 fromMinimum, Vector3 fromMaximum, Vector3 toMinimum, Vector3 toMaximum, double start)
    {
        public Vector3 ToMinimum { get; } = toMinimum;
        public Vector3 ToMaximum { get; } = toMaximum;
        public double Start = start;

        /// <summary>Smoothstep easing: symmetric, so half the time is half the way.</summary>
        public (Vector3 Minimum, Vector3 Maximum) At(float now)
        {
            float t = (float)Math.Clamp((now - Start) / MoveSeconds, 0, 1), eased = t * t * (3 - 2 * t);
            return (fromMinimum + (ToMinimum - fromMinimum) * eased, fromMaximum + (ToMaximum - fromMaximum) * eased);
        }
    }
}
