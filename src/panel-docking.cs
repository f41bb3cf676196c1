using System.Numerics;

namespace BrariVo;

/// <summary>
/// One closed panel's layout state: the sibling it sits beside, the zone it
/// docks into, and its share of the space.
/// </summary>
public sealed record ClosedPanel(
    PanelState Panel, string Beside, DockZone Zone, float Share);

/// <summary>What a closed folder panel needs in order to return: its
/// remembered leaf, its former place among the folders, and the id of the
/// placeholder keeping that place.</summary>
public sealed record ClosedFolderPanel(
    PanelState Panel, LayoutNode Leaf, int Index, string PlaceholderId);
