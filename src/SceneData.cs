using System.Numerics;

namespace BrariVo;

/// <summary>
/// Scene metadata attached to a vertex-geometry draw range: the semantic path the geometry
/// stands for, the world-space AABB the camera focuses on, and whether the geometry is a
/// process-container marker, a scan-group marker, a group's unscanned-extent marker or a
/// network marker. GroupKey names the group a member range belongs to; MemberKeys names the
/// member ranges a group marker aggregates. PickRadiusPixels is the screen-space pick distance;
/// 0 means the full silhouette is the click target. GroupingCenter is where a screen-space marker
/// was anchored before packing moved it to IndicatorCenter. Equality is by value, except that
/// MemberKeys is compared by array reference.
/// </summary>
public sealed record SceneItem(long Id, string Key, string Label, string Path, bool IsDirectory,
    Vector3 Minimum, Vector3 Maximum, bool IsProcess = false, bool IsGroup = false,
    bool IsUnscanned = false, string? GroupKey = null, string[]? MemberKeys = null,
    bool IsNetwork = false, float PickRadiusPixels = 0f, string? EndpointKey = null,
    float? ContentTop = null, int IndicatorCount = 1, Vector2? IndicatorCenter = null,
    float IndicatorSize = 0f, bool IndicatorHidden = false, Vector2? IndicatorFootprint = null,
    SceneRegionShape RegionShape = SceneRegionShape.Rectangle, Vector3? LabelAnchor = null,
    long? FileBytes = null, Vector2? GroupingCenter = null);

/// <summary>
/// Ties a line in the scene to the two items it links, named by their keys AKey and BKey. Index is
/// kept apart from equality concerns: two bindings are equal only when index and both keys match.
/// </summary>
public sealed record SceneLineBinding(int Index, string AKey, string BKey);

/// <summary>
/// One colour-coded summary entry. Bytes and Files are totals for the entry; Color is a
/// four-component colour vector.
/// </summary>
public sealed record LensEntry(int Id, string Label, long Bytes, long Files, Vector4 Color);
