/*
 * Turns a scene snapshot's process and network items into fixed-size screen markers. Each frame it
 * projects item centres through the camera and hands them to a packing step, which may move, hide
 * or flag them as crowded. Each placed item is then moved in world space to sit under its packed
 * position. Link lines touching tracked items are re-aimed at the moved markers or faded out.
 * Results go into a private copy of the snapshot, taken whenever a different snapshot object
 * arrives, and Update reports whether anything tracked differs from the previous frame.
 */
using System.Numerics;

namespace BrariVo;

internal sealed class ScreenSpaceIndicatorPresenter
{
    private const int MaximumIndicators = 642;
    private const int MaximumLines = 1025;
    /// <summary>How far packing may move a marker from its anchor, in pixels at 1x scale.</summary>
    public const float MaximumRadialDisplacement = ScreenIndicatorPacking.MaximumDisplacement;
    private readonly ScreenIndicatorPacking packing = new();
    /// <summary>
    /// source is the snapshot last captured, compared by reference. owned is its copy, with cloned
    /// item, instance and line arrays, that Update writes into and exposes as Display.
    /// </summary>
    private SceneSnapshot? source;
    private SceneSnapshot? owned;
    private SceneLineBinding[] bindings = [];
    private Dictionary<string, int> indicatorIndices = new(StringComparer.Ordinal);
    private SceneItem[] indicatorBuffer = [];
    private Vector2[] anchors = [];
    private Vector3[] centers = [];
    private Vector3[] sizes = [];
    private Vector2[] footprints = [];
    private bool wasEnabled;

    public SceneSnapshot? Display { get; private set; }
    public int[] InstanceIndices { get; private set; } = [];
    public int[] LineIndices { get; private set; } = [];
    public SceneItem[] Indicators { get; private set; } = [];
    public bool SourceChanged { get; private set; }
    public int CrowdedCount { get; private set; }
    public int CrowdedProcesses { get; private set; }
    public int CrowdedEndpoints { get; private set; }

    public bool Update(SceneSnapshot value, CameraState camera, Vector2 viewport, float scale, bool enabled,
        string? selectedKey = null, ScreenIndicatorLayout layout = ScreenIndicatorLayout.Grid, float gap = 4,
        bool showCounts = true, Func<int, Vector2>? measureCountText = null)
    {
        SourceChanged = !ReferenceEquals(source, value);
        if (SourceChanged) Capture(value);
        // Toggling enabled reports a change even when no item differs, since Display switches
        // between the source and the owned copy.
        var changed = SourceChanged || wasEnabled != enabled;
        wasEnabled = enabled;
        CrowdedCount = CrowdedProcesses = CrowdedEndpoints = 0;
        // While disabled, the tracked entries of the owned copy are reset to the source values and
        // the source itself is displayed.
        if (!enabled)
        {
            // Passing the source through keeps normal selection, tooltips, and context menus physical.
            foreach (var index in InstanceIndices)
                changed |= Store(index, value.Items[index], value.Instances[index]);
            foreach (var binding in bindings)
                changed |= StoreLine(binding.Index, value.Lines[binding.Index]);
            Display = value;
            Indicators = [];
            return changed;
        }
        // A non-finite scale falls back to 1, and others are held to 0.75–4, so markers are 7.5 to
        // 40 pixels across.
        scale = float.IsFinite(scale) ? Math.Clamp(scale, .75f, 4) : 1;

        // Without a usable viewport and camera scale, no candidate is built, so no item is handed
        // to packing.
        var hasCamera = HasFinite(viewport) && viewport.X > 0 && viewport.Y > 0 && float.IsFinite(camera.Scale) && camera.Scale > 0;
        var view = hasCamera ? camera.ViewProjection(viewport.X / viewport.Y) : default;
        var (right, up, _) = camera.Basis();
        // Treats camera.Scale as the world height the viewport shows; for example, Scale 20 over
        // 800 pixels gives 0.025 units per pixel.
        var worldPerPixel = hasCamera ? camera.Scale / viewport.Y : 0;
        var absoluteRight = Vector3.Abs(right);
        var absoluteUp = Vector3.Abs(up);
        var indicatorSize = 10 * scale;
        var candidates = new List<ScreenIndicatorCandidate>(InstanceIndices.Length);
        for (var n = 0; n < InstanceIndices.Length; n++)
        {
            var item = value.Items[InstanceIndices[n]];
            var center = (item.Minimum + item.Maximum) * .5f;
            centers[n] = center;
            var projected = Vector4.Transform(new Vector4(center, 1), view);
            // Items behind the camera or outside the 0–1 depth range get no candidate, so packing
            // never sees them.
            if (!hasCamera || !HasFinite(projected) || projected.W <= 0 || projected.Z / projected.W < 0 ||
                projected.Z / projected.W > 1) continue;

            // Clip space to pixels with y flipped downward: NDC (0,0) on an 800x600 viewport lands
            // at (400,300), and NDC y=1 lands on the top row.
            var anchor = new Vector2((projected.X / projected.W + 1) * viewport.X * .5f,
                (1 - projected.Y / projected.W) * viewport.Y * .5f);
            anchors[n] = anchor;
            // Network markers become a cube one marker wide in world units, while other items keep
            // their proportions and are rescaled below.
            var worldSize = item.IsNetwork ? new Vector3(indicatorSize * worldPerPixel)
                : item.Maximum - item.Minimum;
            var footprint = new Vector2(10, 10);
            if (!item.IsNetwork)
            {
                // density is the item's extent along the camera's right and up axes, and dividing
                // by the larger side makes that side exactly indicatorSize pixels. For example,
                // density (2,1) gives largest 2 and footprint (10,5), and the box shrinks by
                // indicatorSize*worldPerPixel/2; each footprint side is at least 0.1.
                var density = new Vector2(Vector3.Dot(absoluteRight, worldSize), Vector3.Dot(absoluteUp, worldSize));
                var largest = Math.Max(1e-6f, Math.Max(density.X, density.Y));
                worldSize *= indicatorSize * worldPerPixel / largest;
                footprint = Vector2.Max(new(.1f), density * (10 / largest));
            }

            sizes[n] = worldSize;
            footprints[n] = footprint * scale;
            // Weight is the indicator count when counts are shown, at least 1. An item counts as
            // selected when its key or one of its member keys equals selectedKey, and count text
            // is measured only for counts above 1.
            candidates.Add(new(item.Key, anchor, showCounts ? Math.Max(1, item.IndicatorCount) : 1,
                item.Key == selectedKey || item.MemberKeys?.Contains(selectedKey ?? "", StringComparer.Ordinal) == true,
                footprint,
                showCounts && item.IndicatorCount > 1 && measureCountText is not null
                    ? measureCountText(item.IndicatorCount)
                    : null));
        }

        var packed = packing.Pack(candidates, hasCamera ? viewport : Vector2.Zero, scale, layout, gap);
        var centersByKey = packed.Placements.ToDictionary(p => p.Key, p => p.Center, StringComparer.Ordinal);
        var crowdedKeys = packed.CrowdedKeys.ToHashSet(StringComparer.Ordinal);
        var offscreenKeys = packed.OffscreenKeys.ToHashSet(StringComparer.Ordinal);
        // Links are hidden for items hidden for any reason other than being packed offscreen,
        // which includes items that were never projected.
        bool HidesLinks(SceneItem item) => item.IndicatorHidden && !offscreenKeys.Contains(item.Key);

        for (var n = 0; n < InstanceIndices.Length; n++)
        {
            var index = InstanceIndices[n];
            var item = value.Items[index];
            var instance = value.Instances[index];
            if (centersByKey.TryGetValue(item.Key, out var center))
            {
                var delta = center - anchors[n];
                // Shifts the world centre by the pixel offset from anchor to packed centre along
                // the camera's right and up axes. up is subtracted because screen y grows
                // downward.
                var worldCenter = centers[n] + (right * delta.X - up * delta.Y) * worldPerPixel;
                var worldSize = sizes[n];
                var half = worldSize * .5f;
                item = item with { Minimum = worldCenter - half, Maximum = worldCenter + half,
                    IndicatorCenter = center, IndicatorSize = indicatorSize, IndicatorHidden = false,
                    IndicatorFootprint = footprints[n], GroupingCenter = anchors[n] };
                // The instance keeps the box's X/Z extent in Bounds and its vertical start and
                // height in Shape. Signal.Y marks the item shown (1) or hidden (-1).
                instance.Bounds = new(item.Minimum.X, item.Minimum.Z, worldSize.X, worldSize.Z);
                instance.Shape.X = item.Minimum.Y;
                instance.Shape.Y = worldSize.Y;
                instance.Signal.Y = 1;
            }
            else
            {
                item = item with { IndicatorCenter = null, IndicatorSize = indicatorSize, IndicatorHidden = true,
                    IndicatorFootprint = null, GroupingCenter = null };
                instance.Signal.Y = -1;
                // CrowdedCount counts items, while crowded processes and endpoints add each item's
                // indicator count, at least 1.
                if (crowdedKeys.Contains(item.Key))
                {
                    CrowdedCount++;
                    if (item.IsProcess) CrowdedProcesses += Math.Max(1, item.IndicatorCount);
                    if (item.IsNetwork) CrowdedEndpoints += Math.Max(1, item.IndicatorCount);
                }
            }
            changed |= Store(index, item, instance);
            // After Store the owned entry holds this frame's item whether or not it changed, so
            // the buffer reflects the current frame.
            indicatorBuffer[n] = owned!.Items[index];
        }

        foreach (var binding in bindings)
        {
            // Each line starts from the source values, so endpoint moves and fading do not
            // accumulate across frames.
            var line = value.Lines[binding.Index];
            var hidden = false;
            if (indicatorIndices.TryGetValue(binding.AKey, out var a))
            {
                var item = owned!.Items[a];
                hidden |= HidesLinks(item);
                // Only a shown end is snapped to its marker's moved centre; a hidden end keeps its
                // source position.
                if (!item.IndicatorHidden) line.A = (item.Minimum + item.Maximum) * .5f;
            }
            if (indicatorIndices.TryGetValue(binding.BKey, out var b))
            {
                var item = owned!.Items[b];
                hidden |= HidesLinks(item);
                if (!item.IndicatorHidden) line.B = (item.Minimum + item.Maximum) * .5f;
            }
            // A hidden link is faded to zero alpha and stays in the Lines array.
            if (hidden) line.Color.W = 0;
            changed |= StoreLine(binding.Index, line);
        }
        Display = owned;
        Indicators = indicatorBuffer;
        return changed;
    }

    /// <summary>
    /// Swaps in the displayed version of a tracked item by key. Untracked keys, or a null Display
    /// before the first Update, return the item unchanged.
    /// </summary>
    public SceneItem Resolve(SceneItem item) => Display is not null && indicatorIndices.TryGetValue(item.Key, out var index)
        ? Display.Items[index]
        : item;

    private void Capture(SceneSnapshot value)
    {
        source = value;
        // Tracks only indices present in both Items and Instances whose item is a process or
        // network item, keeping at most MaximumIndicators of them in index order.
        InstanceIndices = Enumerable.Range(0, Math.Min(value.Items.Length, value.Instances.Length))
            .Where(i => value.Items[i].IsProcess || value.Items[i].IsNetwork).Take(MaximumIndicators).ToArray();
        // ToDictionary throws on a duplicate key, so keys among tracked items must be distinct.
        indicatorIndices = InstanceIndices.ToDictionary(i => value.Items[i].Key, i => i, StringComparer.Ordinal);
        // Keeps bindings with an in-range line index and at least one tracked end. The first
        // binding per index wins, capped at MaximumLines.
        bindings = (value.LineBindings ?? [])
            .Where(b => b.Index >= 0 && b.Index < value.Lines.Length &&
                        (indicatorIndices.ContainsKey(b.AKey) || indicatorIndices.ContainsKey(b.BKey)))
            .DistinctBy(b => b.Index).Take(MaximumLines).ToArray();
        LineIndices = bindings.Select(b => b.Index).Order().ToArray();
        // Cloned arrays mean writes through Store and StoreLine land in these arrays and not in
        // the caller's.
        owned = value with
        {
            Instances = (GpuInstance[])value.Instances.Clone(),
            Items = (SceneItem[])value.Items.Clone(),
            Lines = (SceneLine[])value.Lines.Clone()
        };
        indicatorBuffer = new SceneItem[InstanceIndices.Length];
        anchors = new Vector2[InstanceIndices.Length];
        centers = new Vector3[InstanceIndices.Length];
        sizes = new Vector3[InstanceIndices.Length];
        footprints = new Vector2[InstanceIndices.Length];
    }

    /// <summary>
    /// Writes only on a difference and reports whether it wrote. Items compare with !=, and
    /// instances are compared field by field through Same.
    /// </summary>
    private bool Store(int index, SceneItem item, GpuInstance instance)
    {
        var changed = owned!.Items[index] != item || !Same(owned.Instances[index], instance);
        if (!changed) return false;
        owned.Items[index] = item;
        owned.Instances[index] = instance;
        return true;
    }

    private bool StoreLine(int index, SceneLine line)
    {
        var old = owned!.Lines[index];
        // Only endpoints, colour and activity count here, so a line differing only in other fields
        // is neither reported nor written.
        var changed = old.A != line.A || old.B != line.B || old.Color != line.Color || old.Activity != line.Activity;
        if (changed) owned.Lines[index] = line;
        return changed;
    }

    private static bool Same(GpuInstance a, GpuInstance b) => a.Bounds == b.Bounds && a.Shape == b.Shape &&
        a.Color == b.Color && a.Meta == b.Meta && a.Signal == b.Signal;
    private static bool HasFinite(Vector2 value) => float.IsFinite(value.X) && float.IsFinite(value.Y);
    private static bool HasFinite(Vector4 value) => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) && float.IsFinite(value.W);
}
