using System.Numerics;

namespace BrariVo;

/// <summary>
/// One anchored candidate to pack onto the screen map. `Key` ties the candidate back to the
/// on-screen widget (host id or `cluster:<id>`); `Anchor` is the projected world position.
/// `Count` is the stack multiplier; `Priority` boosts the candidate's rank.
/// `Size` optionally gives the widget's own size, so candidates can be treated as
/// variable-size.
/// `CountTextSize` lets cluster widgets reserve enough label width before placement so
/// the visible `xN` text stays inside the stage.
/// </summary>
internal record struct ScreenIndicatorCandidate(
    string Key,
    Vector2 Anchor,
    int Count = 1,
    bool Priority = false,
    Vector2? Size = null,
    Vector2? CountTextSize = null);

/// <summary>Where the packer placed one candidate.</summary>
internal readonly record struct ScreenIndicatorPlacement(string Key, Vector2 Center);

/// <summary>
/// Output of screen indicator packing. `CrowdedKeys` lists candidates that
/// couldn't fit anywhere on the side stack. `OffscreenKeys` are candidates whose
/// anchor is outside the stage rect.
/// </summary>
internal sealed record ScreenPackingResult(
    ScreenIndicatorPlacement[] Placements,
    string[] CrowdedKeys,
    string[] OffscreenKeys);
