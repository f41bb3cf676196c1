/*
 * Helpers used while dragging a layout corner: they draw a triangular corner marker, test the seam
 * pointer against canvas rectangles and layout leaves, activate the folder map, and apply a join
 * plan. LeafSplit holds one pending split of a layout leaf and applies it, copying the leaf's
 * active panel into the new half when that is allowed.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    sealed partial class CornerDrag
    {
        internal void DrawCorner(Corner c, uint color)
        {
            // Right-angled triangle with its corner at c.At and legs of length size, pointing
            // along Inward; e.g. Inward (-1, 1) and size 12 give the points At, At+(-12,0) and
            // At+(0,12).
            draw.AddTriangleFilled(c.At, c.At + new Vector2(c.Inward.X * size, 0), c.At + new Vector2(0, c.Inward.Y * size), color);
        }

        internal bool PointerIn(CanvasRect r)
        {
            return r.Contains(ui.seamPointer);
        }

        internal Task ActivateMap()
        {
            return ui.session.ActivateMapAsync(tab, false, default(bool?), false, false);
        }

        internal bool PointerInLeaf((CanvasRect, LayoutNode) l)
        {
            return l.Item1.Contains(ui.seamPointer);
        }

        internal void ApplyJoin()
        {
            // A false result means the layout no longer matches the plan captured at drag start,
            // so the user is told nothing was joined.
            if (!WorkspaceLayout.ApplyJoin(tab, plan))
                ui.session.ReportMessage("These panels changed while dragging; nothing was joined.");
        }
    }

    sealed class LeafSplit
    {
        public LayoutNode leaf;
        public string split;
        public float ratio;
        public bool newFirst;
        public CornerDrag seam;

        internal void Apply()
        {
            var newKind = seam.tab.Panel(leaf.ActivePanel);
            // A copy is made only when the leaf has an active panel, its kind allows another
            // instance and the tab allows more panels; otherwise null is passed to SplitLeaf.
            var dup = newKind != default(PanelState) && WorkspaceLayout.AllowsAnother(seam.tab, newKind.Kind) && WorkspaceLayout.AllowsMore(seam.tab) ? WorkspaceLayout.CopyPanel(newKind) : null;
            if (!WorkspaceLayout.SplitLeaf(seam.tab, leaf, split, ratio, newFirst, dup))
            {
                seam.ui.session.ReportMessage("This area cannot be split further.");
                return;
            }
            // Only a copied folder map needs its map activated, and that async work is handed to
            // ui.Run.
            if (dup is { Kind: PanelKind.FolderMap })
                seam.ui.Run((Func<Task>)(() => { return seam.ui.session.ActivateMapAsync(seam.tab, false, default(bool?), false, false); }));
        }
    }
}
