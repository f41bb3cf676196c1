using System.Text.Json;

namespace BrariVo;

/// <summary>
/// The workspace's pure geometry and tree logic — no window, no UI — so it can be
/// tested alone: how panels divide the canvas, and how splits are made, dropped
/// somewhere (docking) or taken apart (closing/removing).
/// </summary>
public static class WorkspaceLayout
{
    public const int MaxTabs = 12;

    public const int MaxPanels = 16;

    public const int MaxDepth = 8;

    /// <summary>Smallest a split may divide — no panel is squeezed below this.</summary>
    public const float MinPanel = 120f;

    internal const string AllFilesName = "All files";

    /// <summary>
    /// Move a panel within its own leaf — to before/after another panel of the same
    /// leaf. The drag handle and the action bar's two buttons both end here, so the
    /// handle and the buttons cannot drift apart; a leaf's order is part of its identity.
    /// </summary>
    public static bool ReorderInLeaf(WorkspaceTab tab, string panelId, string targetId, bool after)
    {
        var leaf = LeafOf(tab.Layout, panelId);
        if (leaf == null || leaf != LeafOf(tab.Layout, targetId)) return false;
        var active = leaf.ActivePanel;
        if (!TabOrder.Move(leaf.Panels, id => id, panelId, targetId, after)) return false;
        // The active panel is found again by id after the move; if it is gone, index 0 is used.
        leaf.Active = Math.Max(0, leaf.Panels.IndexOf(active ?? ""));
        return true;
    }

    /// <summary>
    /// Close a Files panel's folder — the <c>✕</c> inside its address bar. The panel
    /// stays; its folder, filters, sort and columns are spent. When it was the leaf's
    /// only Files panel, the slot becomes a fresh Files panel on the classic Places
    /// view (remembering sort, columns, viewing mode and zoom, so the reset is
    /// recognisable).
    /// </summary>
    public static ClosedFolderPanel CloseFolder(WorkspaceTab tab, string panelId)
    {
        PanelState panel;
        LayoutNode leaf;
        if ((panel = tab.Panel(panelId)) == null || panel.Kind != PanelKind.Files
            || (leaf = LeafOf(tab.Layout, panelId)) == null) return null;
        int index = leaf.Panels.IndexOf(panelId);
        var snapshot = panel.Copy();
        string placeholderId = "";
        // The placeholder is used only when this is the leaf's last Files panel, so the leaf keeps
        // a Files slot; otherwise the panel is simply removed.
        if (leaf.Panels.Count(id => tab.Panel(id)?.Kind == PanelKind.Files) == 1)
        {
            PanelState placeholder = Create(PanelKind.Files);
            placeholder.SortColumn = panel.SortColumn;
            placeholder.SortDescending = panel.SortDescending;
            placeholder.FilesColumns = panel.FilesColumns;
            placeholder.FilesViewMode = panel.FilesViewMode;
            placeholder.ItemViewStep = panel.ItemViewStep;
            placeholder.FilesViewInitialized = true;
            placeholderId = placeholder.Id;
            leaf.Panels[index] = placeholderId;
            tab.Panels.Remove(panel);
            tab.Panels.Add(placeholder);
        }
        else Remove(tab, panelId);
        // The leaf reference and index let RestoreFolder put the panel back where it was while
        // that leaf is still in the tree.
        return new ClosedFolderPanel(snapshot, leaf, index, placeholderId);
    }

    /// <summary>
    /// Reopen folder state closed from this tab, under a fresh panel id. If its placeholder
    /// is still untouched, the restored panel takes its place. Otherwise it opens beside
    /// <paramref name="fallbackPanel"/>.
    /// </summary>
    public static PanelState RestoreFolder(WorkspaceTab tab, ClosedFolderPanel closed, string fallbackPanel)
    {
        LayoutNode leaf = tab.Layout.Leaves().Contains(closed.Leaf)
            ? closed.Leaf : LeafOf(tab.Layout, fallbackPanel);
        if (leaf == null) return null;
        PanelState current = tab.Panel(closed.PlaceholderId);
        // The placeholder is reused only while it is untouched: no folder, group, filter or
        // follows, still on This PC, and still in this leaf.
        bool replace = current != null
            && current.Kind == PanelKind.Files && current.Folder == ""
            && current.FavouriteGroupId == "" && current.Filter == null
            && current.Follows == "" && current.FilterFollows == ""
            && current.FilesLocation.Kind == FilesLocationKind.ThisPC
            && leaf.Panels.Contains(current.Id);
        // Replacing swaps one panel for another, so only an insert needs room under MaxPanels.
        if (!replace && !AllowsMore(tab)) return null;
        PanelState panel = CopyPanel(closed.Panel);
        // Follow targets that left the tab are cleared, so the restored panel does not point at a
        // missing panel.
        if (panel.Follows.Length > 0 && tab.Panel(panel.Follows) == null) panel.Follows = "";
        if (panel.FilterFollows.Length > 0 && tab.Panel(panel.FilterFollows) == null)
            panel.FilterFollows = "";
        int index = replace ? leaf.Panels.IndexOf(current.Id)
            : Math.Clamp(closed.Index, 0, leaf.Panels.Count);
        if (replace)
        {
            leaf.Panels[index] = panel.Id;
            tab.Panels.Remove(current);
        }
        else leaf.Panels.Insert(index, panel.Id);
        tab.Panels.Add(panel);
        leaf.Active = index;
        return panel;
    }

    /// <summary>Close one panel — Ctrl+W. Remove it, slot (and anything docked into it) freed.</summary>
    public static ClosedPanel ClosePanel(WorkspaceTab tab, string panelId)
    {
        PanelState panel;
        LayoutNode leaf;
        if ((panel = tab.Panel(panelId)) == null || (leaf = LeafOf(tab.Layout, panelId)) == null) return null;
        string beside = "";
        DockZone zone = DockZone.Right;
        float share = 0.5f;
        // A leaf with other panels reopens the closed one as a tab next to them; a lone panel
        // remembers the side and share it had in its parent split.
        var other = leaf.Panels.FirstOrDefault(id => id != panelId);
        if (other != null) (beside, zone) = (other, DockZone.Center); // tabbed with it
        else if (ParentOf(tab.Layout, leaf) is { } parent)
        {
            bool inA = parent.A == leaf;
            beside = (inA ? parent.B : parent.A).Leaves()
                .SelectMany(l => l.Panels).FirstOrDefault() ?? "";
            zone = parent.Split == "h" ? inA ? DockZone.Left : DockZone.Right
                 : inA ? DockZone.Top : DockZone.Bottom;
            // share is the closed side's part of the split, the form Place expects.
            share = inA ? parent.Ratio : 1f - parent.Ratio;
        }
        var copy = panel.Copy();
        Remove(tab, panelId);
        return new ClosedPanel(copy, beside, zone, share);
    }

    /// <summary>
    /// Reopen a spent panel — Ctrl+Shift+W. Where it stood if that place is still on
    /// this tab; otherwise beside anything left, else as the first panel of a gone tab.
    /// </summary>
    public static PanelState ReopenPanel(WorkspaceTab tab, ClosedPanel closed)
    {
        var copy = CopyPanel(closed.Panel);
        if (copy.Follows.Length > 0 && tab.Panel(copy.Follows) == null) copy.Follows = "";
        if (copy.FilterFollows.Length > 0 && tab.Panel(copy.FilterFollows) == null)
            copy.FilterFollows = "";
        string beside = closed.Beside.Length > 0 && tab.Panel(closed.Beside) != null ? closed.Beside : null;
        // With the old neighbour gone, the panel reopens to the Right of the last leaf, or fills
        // the tab's empty leaf.
        return Place(tab, copy, beside, beside == null ? DockZone.Right : closed.Zone, closed.Share)
            ? copy : null;
    }

    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    public static (List<ArrangedLeaf> Leaves, List<ArrangedSeam> Seams) Arrange(
        LayoutNode root, CanvasRect area, float seam = 1f, float minimum = MinPanel)
    {
        var leaves = new List<ArrangedLeaf>();
        var seams = new List<ArrangedSeam>();

        void Visit(LayoutNode node, CanvasRect r)
        {
            if (!Shown(node)) return;
            if (node.IsLeaf || node.A == null || node.B == null)
            {
                leaves.Add(new ArrangedLeaf(node, r));
                return;
            }
            // A collapsed side gives its whole rectangle to the other side, and no seam is drawn
            // for it.
            if (!Shown(node.A)) { Visit(node.B, r); return; }
            if (!Shown(node.B)) { Visit(node.A, r); return; }

            bool horizontal = node.Split == "h";
            float span = horizontal ? r.Width : r.Height;
            // The seam is never wider than the span, so a very small bay does not give a negative
            // usable size.
            float width = Math.Min(seam, Math.Max(0f, span));
            float usable = Math.Max(0f, span - width);
            float minimumA = Math.Min(minimum, usable / 2f);
            // Each side gets at least minimumA, and never more than half the usable span: 200px
            // usable with a 120px minimum gives each side a 100px floor.
            float first = Math.Clamp(usable * node.Ratio, minimumA, Math.Max(minimumA, usable - minimumA));
            // Rounding to whole pixels lines the seams up with pixel edges; the clamp keeps the
            // rounded size inside the usable span.
            first = Math.Clamp(MathF.Round(first), 0f, usable); // whole pixels, so no 1px miss
            CanvasRect firstRect, secondRect, seamRect;
            if (horizontal)
            {
                firstRect = new CanvasRect(r.X, r.Y, first, r.Height);
                seamRect = new CanvasRect(r.X + first, r.Y, width, r.Height);
                secondRect = new CanvasRect(r.X + first + width, r.Y, Math.Max(0f, r.Width - first - width), r.Height);
            }
            else
            {
                firstRect = new CanvasRect(r.X, r.Y, r.Width, first);
                seamRect = new CanvasRect(r.X, r.Y + first, r.Width, width);
                secondRect = new CanvasRect(r.X, r.Y + first + width, r.Width, Math.Max(0f, r.Height - first - width));
            }
            seams.Add(new ArrangedSeam(node, seamRect, r));
            Visit(node.A, firstRect);
            Visit(node.B, secondRect);
        }

        Visit(root, area);
        return (leaves, seams);
    }

    /// <summary>
    /// A dragged split handle's position — <c>size</c> is the bay's pixel length,
    /// 0 when unknown, and with no size the logic behaves exactly as before. Snaps
    /// to 1/3, 1/2 and 2/3 within ten pixels of a guide, or holds at <c>[0.1,0.9]</c>
    /// so neither side can vanish (<see cref="Arrange"/>'s whole-pixel floor holds
    /// the MINIMUM harder once a panel sits on it, since no ratio ever reaches
    /// <c>0.1</c> when the bay is tighter than two floors).
    /// </summary>
    public static float SnapRatio(float ratio, float size, float snapPixels = 10f)
    {
        foreach (float guide in new[] { 1f / 3f, 0.5f, 2f / 3f })
            if (size > 0 && Math.Abs(ratio - guide) * size <= snapPixels) return guide;
        return Math.Clamp(ratio, 0.1f, 0.9f);
    }

    public static LayoutNode LeafOf(LayoutNode root, string panelId)
        => root.Leaves().FirstOrDefault(l => l.Panels.Contains(panelId));

    private static LayoutNode ParentOf(LayoutNode root, LayoutNode child)
    {
        if (root.IsLeaf) return null;
        if (root.A == child || root.B == child) return root;
        return ParentOf(root.A, child) ?? ParentOf(root.B, child);
    }

    private static LayoutNode CopyLeaf(LayoutNode source) => new()
    {
        Panels = source.Panels,
        Active = source.Active,
        FilesTreeVisible = source.FilesTreeVisible,
        FilesTreeWidth = source.FilesTreeWidth,
    };

    private static void CopyInto(LayoutNode target, LayoutNode source)
    {
        target.Split = source.Split;
        target.Ratio = source.Ratio;
        target.A = source.A;
        target.B = source.B;
        target.Panels = source.Panels;
        target.Active = source.Active;
        target.Collapsed = source.Collapsed;
        target.FilesTreeVisible = source.FilesTreeVisible;
        target.FilesTreeWidth = source.FilesTreeWidth;
    }

    /// <summary>Take a panel out of its leaf (rest of the layout closes over it).</summary>
    public static void Detach(WorkspaceTab tab, string panelId)
    {
        var leaf = LeafOf(tab.Layout, panelId);
        if (leaf == null) return;
        string wasActive = leaf.ActivePanel;
        int index = leaf.Panels.IndexOf(panelId);
        leaf.Panels.RemoveAt(index);
        // The previously active panel stays active; if it was the one removed, the panel now at
        // its index takes over, clamped to the last one.
        leaf.Active = wasActive != panelId && wasActive != null
            ? Math.Max(0, leaf.Panels.IndexOf(wasActive))
            : Math.Min(index, Math.Max(0, leaf.Panels.Count - 1));
        if (leaf.Panels.Count > 0) return;
        var parent = ParentOf(tab.Layout, leaf);
        if (parent == null) return;
        // The parent takes over the surviving sibling in place, so references to the parent stay
        // valid and the tree loses one level.
        CopyInto(parent, parent.A == leaf ? parent.B : parent.A);
    }

    /// <summary>Remove a panel entirely — it leaves its leaf and the tab.</summary>
    public static void Remove(WorkspaceTab tab, string panelId)
    {
        Detach(tab, panelId);
        tab.Panels.RemoveAll(p => p.Id == panelId);
    }

    /// <summary>
    /// Every kind the user may offer — the one thing Add and Put each would otherwise
    /// filter, so a third path cannot offer what the first two refuse. Everything
    /// outside the retired kinds and Settings.
    /// </summary>
    public static bool Offered(PanelKind kind)
        => kind != PanelKind.Activity
           && kind != PanelKind.Lifetimes
           && kind != PanelKind.Process
           && kind != PanelKind.Processes
           && kind != PanelKind.Connections
           && kind != PanelKind.Inspector
           && kind != PanelKind.HotFolders
           && kind != PanelKind.TopActors
           && kind != PanelKind.Settings;

    /// <summary>
    /// The List mode a retired list kind became — a Processes or Connections panel is
    /// a List. Saves predating the merge migrate through here.
    /// </summary>
    public static ListMode? ListModeFor(PanelKind kind) => kind switch
    {
        PanelKind.Processes => ListMode.Programs,
        PanelKind.Connections => ListMode.Connections,
        PanelKind.HotFolders => ListMode.BusyFolders,
        PanelKind.TopActors => ListMode.BusyPrograms,
        _ => null,
    };

    public static PanelState CreateDetails(DetailsMode mode)
    {
        var panel = Create(PanelKind.Details);
        panel.DetailsOf = mode;
        return panel;
    }

    public static PanelState CreateTimeline(TimelineMode mode)
    {
        var panel = Create(PanelKind.Timeline);
        panel.TimelineOf = mode;
        return panel;
    }

    public static PanelState CreateList(ListMode mode)
    {
        var panel = Create(PanelKind.List);
        panel.ListOf = mode;
        return panel;
    }

    /// <summary>Drop the panel onto a place around a target leaf — or the tab's lone empty one, or tabbed into it.</summary>
    public static void Dock(WorkspaceTab tab, string panelId, LayoutNode target, DockZone zone)
    {
        // This check uses > rather than AllowsMore's <, because docking moves a panel and adds
        // none.
        if (tab.Panel(panelId) == null || tab.Panels.Count > MaxPanels) return;
        // Docking a panel into its own leaf's centre, or splitting a leaf it fills alone, would
        // change nothing.
        if (LeafOf(tab.Layout, panelId) == target && (zone == DockZone.Center || target.Panels.Count == 1)) return; // it is the whole leaf
        if (!tab.Layout.Leaves().Contains(target)) return; // the target left the tree mid-drag
        var home = ParentOf(tab.Layout, LeafOf(tab.Layout, panelId));
        Detach(tab, panelId);
        // When Detach empties a leaf, its parent takes on the sibling's content, so target may no
        // longer be in the tree; re-finding it through one of its panels follows the node that now
        // holds them.
        target = LeafOf(tab.Layout, target.Panels.FirstOrDefault()) ?? target; // Detach folds away a leaf a lone panel vacated; heal the target onto whatever took its place
        // An empty target has no panel to follow; when it was folded away, its parent holds what is left.
        if (home != null && !tab.Layout.Leaves().Contains(target)) target = home;
        if (zone == DockZone.Center || (target.Panels.Count == 0 && target == tab.Layout))
        {
            target.Panels.Add(panelId);
            target.Active = target.Panels.Count - 1;
            return;
        }
        var added = LayoutNode.Leaf(panelId);
        var moved = CopyLeaf(target);
        target.Panels = new List<string>();
        target.Active = 0;
        target.Ratio = 0.5f;
        target.Split = zone == DockZone.Left || zone == DockZone.Right ? "h" : "v";
        bool first = zone == DockZone.Left || zone == DockZone.Top;
        target.A = first ? added : moved;
        target.B = first ? moved : added;
    }

    /// <summary>
    /// Split an existing leaf in two. The leaf keeps its panels in the half picked by
    /// <paramref name="newFirst"/>; <paramref name="panel"/> (when given) becomes a fresh
    /// panel in the other half. False — and no change — when the tab is full or the split
    /// is too deep to stay usable.
    /// </summary>
    public static bool SplitLeaf(WorkspaceTab tab, LayoutNode leaf, string split, float ratio,
        bool newFirst, PanelState panel)
    {
        if (!leaf.IsLeaf || split is not ("h" or "v")
            || !tab.Layout.Leaves().Contains(leaf) || DepthOf(tab.Layout, leaf) >= MaxDepth) return false;
        if (panel != null && (!AllowsMore(tab) || !AllowsAnother(tab, panel.Kind)
            || tab.Panel(panel.Id) != null)) return false;
        var kept = CopyLeaf(leaf);
        // With no panel, the new half is an empty leaf that later fills through FillEmpty or
        // Place.
        var added = panel == null ? new LayoutNode() : LayoutNode.Leaf(panel.Id);
        if (panel != null) tab.Panels.Add(panel);
        leaf.Panels = new List<string>();
        leaf.Active = 0;
        leaf.Split = split;
        leaf.Ratio = Math.Clamp(ratio, 0.1f, 0.9f);
        (leaf.A, leaf.B) = newFirst ? (added, kept) : (kept, added);
        return true;
    }

    /// <summary>
    /// Put two neighbouring panes back as one — undoing a split by dragging along it.
    /// The first pane keeps its own tabs (drop a tab in the middle for that); the second's
    /// are appended. False — and no change — when the two are not side by side.
    /// </summary>
    public static bool JoinLeaves(WorkspaceTab tab, LayoutNode keep, LayoutNode gone)
    {
        if (!keep.IsLeaf || !gone.IsLeaf || keep == gone) return false;
        var parent = ParentOf(tab.Layout, keep);
        // Only two leaves that are the two children of one split can be joined.
        if (parent == null || (parent.A != keep || parent.B != gone)
            && (parent.A != gone || parent.B != keep)) return false;
        CopyInto(parent, new LayoutNode
        {
            Panels = [.. keep.Panels, .. gone.Panels],
            Active = Math.Clamp(keep.Active, 0, Math.Max(0, keep.Panels.Count - 1)),
            FilesTreeVisible = keep.FilesTreeVisible,
            FilesTreeWidth = keep.FilesTreeWidth,
        });
        return true;
    }

    /// <summary>True when the two panes share one split — the guide that joins them.</summary>
    public static bool CanJoin(WorkspaceTab tab, LayoutNode a, LayoutNode b)
    {
        if (a == b || !a.IsLeaf || !b.IsLeaf) return false;
        var parent = ParentOf(tab.Layout, a);
        return parent != null && (parent.A == a && parent.B == b || parent.A == b && parent.B == a);
    }

    /// <summary>The whole of a drag-to-join: what covering the slot means, and, once planned,
    /// what is left afterwards and how the rest of the area is divided up. <c>Joins</c> says
    /// which way the drag went — absorbing the other panes or breaking out of the group.</summary>
    public sealed record AreaJoin(bool Joins, CanvasRect Covered, LayoutNode Parent,
        LayoutNode Rebuilt, LayoutNode From, LayoutNode Into, LayoutNode Fresh,
        string CopyOf);

    /// <summary>
    /// Plan covering <paramref name="into"/> with <paramref name="from"/> across the edge they
    /// share. Where their spans match, the dragged pane takes the other whole; where the other
    /// is wider, it keeps what is left on one side, and a copy of its panel takes a second side.
    /// The area under their common split is tiled again; null, with <paramref name="reason"/>,
    /// when that cannot be done.
    /// </summary>
    public static AreaJoin PlanJoin(WorkspaceTab tab, LayoutNode from, LayoutNode into,
        CanvasRect area, float seam, float minimum, out string reason)
    {
        // The bay an arranged leaf really claims — its rectangle, plus the divider's width on
        // each edge where it does not reach the area's own border.
        bool Near(float hi, float id) => Math.Abs(hi - id) <= 1.5f; // pixel rounding can move two edges apart
        reason = "these two cannot join";
        if (from == into || !from.IsLeaf || !into.IsLeaf) return null;
        float right = area.X + area.Width;
        float bottom = area.Y + area.Height;
        // Each cell is grown by one seam on every edge that is not the area's border, so
        // next-to-each-other cells share an edge value instead of being a seam apart.
        var cells = WorkspaceLayout.Arrange(tab.Layout, area, seam, minimum).Leaves
            .ToDictionary(l => l.Leaf, l => new Cell(l.Rect.X, l.Rect.Y,
                l.Rect.X + l.Rect.Width + (l.Rect.X + l.Rect.Width < right - 0.5f ? seam : 0f),
                l.Rect.Y + l.Rect.Height + (l.Rect.Y + l.Rect.Height < bottom - 0.5f ? seam : 0f)));
        if (!cells.TryGetValue(from, out Cell a) || !cells.TryGetValue(into, out Cell b)) return null;
        // Near allows 1.5px, because rounding in Arrange can shift shared edges by a pixel.
        bool below = Near(b.Y0, a.Y1), above = Near(a.Y0, b.Y1);
        bool left = Near(a.X0, b.X1), right2 = Near(b.X0, a.X1);
        bool across = below || above;
        float lo = across ? a.X0 : a.Y0, hi = across ? a.X1 : a.Y1; // the dragged slot's span
        float alo = across ? b.X0 : b.Y0, ahi = across ? b.X1 : b.Y1; // the pane taking it
        // Panes must share an edge and overlap by more than 1.5px along it; corners touching do
        // not count.
        if (!below && !above && !left && !right2
            || Math.Min(hi, ahi) - Math.Max(lo, alo) <= 1.5f)
        { reason = "these two do not touch"; return null; }
        bool exact = Near(lo, alo) && Near(hi, ahi);
        // Covering a pane needs the dragged pane's span to lie inside the other's; sticking
        // out at either end would leave ground behind that nobody holds.
        if (!exact && (lo < alo - 1.5f || hi > ahi + 1.5f))
        { reason = "drag from the narrower panel to extend it over this one"; return null; }
        // The dragged pane grows across the other until it reaches that pane's far edge.
        Cell moved = below ? a with { Y1 = b.Y1 }
            : above ? a with { Y0 = b.Y0 }
            : right2 ? a with { X1 = b.X1 } : a with { X0 = b.X0 };
        var rest = new List<Cell>();
        if (!exact)
        {
            // These are the parts of the covered pane left over on either side of the dragged
            // pane's span, when the spans do not match.
            if (lo - alo > 1.5f) rest.Add(across ? b with { X1 = a.X0 } : b with { Y1 = a.Y0 });
            if (ahi - hi > 1.5f) rest.Add(across ? b with { X0 = a.X1 } : b with { Y0 = a.Y1 });
            // Each leftover piece must reach the panel minimum, or half the area if that is
            // smaller, allowing the same 1.5px slack.
            if (rest.Any(c => (across ? c.X1 - c.X0 : c.Y1 - c.Y0) + 1.5f
                    < Math.Min(minimum, (across ? area.Width : area.Height) / 2f)))
            { reason = "the rest of this panel would be too small"; return null; }
            // The biggest leftover piece keeps the covered pane; the second piece goes to
            // freshLeaf.
            rest = rest.OrderByDescending(c => (c.X1 - c.X0) * (c.Y1 - c.Y0)).ToList();
        }
        // The cut-off part standing alone takes a copy of the pane that is already there, so
        // the tile stays whole. With no room for a copy the join does not happen.
        LayoutNode freshLeaf = null;
        string copyOf = null;
        // Two leftover pieces means the covered pane is cut in two; its active panel is copied to
        // fill the second piece.
        if (rest.Count == 2)
        {
            copyOf = into.ActivePanel;
            var source = tab.Panel(copyOf);
            if (source == null || !AllowsMore(tab) || !AllowsAnother(tab, source.Kind))
            { reason = "this panel would be cut in two, and this tab has no room for a copy of it"; return null; }
            freshLeaf = new LayoutNode();
        }
        var parent = CommonParent(tab.Layout, from, into);
        if (parent == null) return null;
        // Only the subtree under the two panes' lowest common split is re-tiled; the rest of the
        // tree is left as it is.
        var all = parent.Leaves().Where(l => l != from && l != into).Select(l => (l, cells[l])).ToList();
        all.Add((from, moved));
        if (rest.Count > 0) all.Add((into, rest[0]));
        if (freshLeaf != null) all.Add((freshLeaf, rest[1]));
        var bounds = new Cell(parent.Leaves().Min(l => cells[l].X0), parent.Leaves().Min(l => cells[l].Y0),
            parent.Leaves().Max(l => cells[l].X1), parent.Leaves().Max(l => cells[l].Y1));
        // The parent's current cut is tried first, so the rebuilt tree keeps the layout's main
        // division where it can.
        float preferCut = parent.Split == "h"
            ? parent.A.Leaves().Max(l => cells[l].X1) : parent.A.Leaves().Max(l => cells[l].Y1);
        var rebuilt = Tile(all, bounds, parent.Split, preferCut, seam, right, bottom);
        if (rebuilt == null) { reason = "the panels around them would not form clean splits"; return null; }
        // The rebuilt subtree starts at the parent's depth, so the two depths together must stay
        // within MaxDepth.
        if (DepthOf(tab.Layout, parent) + HeightOf(rebuilt) > MaxDepth)
        { reason = "this tab cannot be divided further"; return null; }
        var covered = exact ? b
            : below ? b with { X0 = a.X0, X1 = a.X1 }
            : above ? b with { X0 = a.X0, X1 = a.X1 }
            : b with { Y0 = a.Y0, Y1 = a.Y1 };
        reason = "";
        return new AreaJoin(exact,
            new CanvasRect(covered.X0, covered.Y0, covered.X1 - covered.X0, covered.Y1 - covered.Y0),
            parent, rebuilt, from, into, freshLeaf, copyOf);
    }

    /// <summary>Finish a planned area-join. False — and nothing changed — when the tree has
    /// moved since planning.</summary>
    public static bool ApplyJoin(WorkspaceTab tab, AreaJoin plan)
    {
        var leaves = tab.Layout.Leaves().ToList();
        // The plan holds node references, so it only applies while both panes are still leaves of
        // this tree.
        if (!leaves.Contains(plan.From) || !leaves.Contains(plan.Into) || plan.Parent.IsLeaf) return false;
        if (plan.Joins)
        {
            // Absorbing takes the covered pane's tabs along.
            plan.From.Active = Math.Clamp(plan.From.Active, 0, Math.Max(0, plan.From.Panels.Count - 1));
            plan.From.Panels = [.. plan.From.Panels, .. plan.Into.Panels];
        }
        if (plan.Fresh != null)
        {
            var source = tab.Panel(plan.CopyOf);
            // The copy is made only at apply time; a tab that filled up since planning refuses the
            // join.
            if (source == null || !AllowsMore(tab)) return false;
            var copy = CopyPanel(source);
            tab.Panels.Add(copy);
            plan.Fresh.Panels = [copy.Id];
        }
        // Rebuilt is written into the existing parent node, so anything holding the parent still
        // sees the current subtree.
        CopyInto(plan.Parent, plan.Rebuilt);
        return true;
    }

    private static LayoutNode CommonParent(LayoutNode root, LayoutNode a, LayoutNode b)
    {
        bool InA(LayoutNode n) => root.A.Leaves().Contains(n);
        if (root.IsLeaf || root.A == null || root.B == null) return null;
        bool ai = InA(a), bi = InA(b);
        // The lowest node where a and b fall on different sides is their common parent; if either
        // leaf is not in the tree, the search ends at a leaf and returns null.
        if (ai != bi) return root;
        return CommonParent(ai ? root.A : root.B, a, b);
    }

    private static int HeightOf(LayoutNode node)
        => node.IsLeaf || node.A == null || node.B == null ? 0
            : 1 + Math.Max(HeightOf(node.A), HeightOf(node.B));

    /// <summary>
    /// Tile a bounding box with the given panes: cut it straight (preferring
    /// <paramref name="prefer"/> at <paramref name="preferCut"/>), and where no
    /// straight cut fits, give no tree.
    /// </summary>
    private static LayoutNode Tile(List<(LayoutNode Node, Cell Cell)> items, Cell bounds,
        string prefer, float preferCut, float seam, float right, float bottom)
    {
        if (items.Count == 1) return items[0].Node;
        foreach (string split in prefer == "v" ? new[] { "v", "h" } : new[] { "h", "v" })
        {
            bool h = split == "h";
            float Edge(Cell c) => h ? c.X1 : c.Y1;
            float Start(Cell c) => h ? c.X0 : c.Y0;
            float lo = h ? bounds.X0 : bounds.Y0, hi = h ? bounds.X1 : bounds.Y1;
            // Cut positions are taken from the panes' far edges, skipping any within 1.5px of the
            // bounds; the preferred direction tries cuts nearest preferCut first.
            foreach (float c in items.Select(i => Edge(i.Cell)).Distinct().Where(c => c > lo + 1.5f && c < hi - 1.5f)
                .OrderBy(c => split == prefer && float.IsFinite(preferCut) ? Math.Abs(c - preferCut) : c))
            {
                // A cut that would pass through a pane cannot split the set cleanly.
                if (items.Any(i => Start(i.Cell) < c - 1.5f && Edge(i.Cell) > c + 1.5f)) continue;
                var first = items.Where(i => Edge(i.Cell) <= c + 1.5f).ToList();
                var second = items.Where(i => Edge(i.Cell) > c + 1.5f).ToList();
                if (first.Count == 0 || second.Count == 0) continue;
                var firstBounds = h ? bounds with { X1 = c } : bounds with { Y1 = c };
                var secondBounds = h ? bounds with { X0 = c } : bounds with { Y0 = c };
                var firstNode = Tile(first, firstBounds, split, float.NaN, seam, right, bottom);
                var secondNode = Tile(second, secondBounds, split, float.NaN, seam, right, bottom);
                // If one side cannot be tiled, that side is a pinwheel, so the whole tiling fails
                // rather than trying another cut.
                if (firstNode == null || secondNode == null) return null;
                // Bounds include a trailing seam except at the area's far border; taking that and
                // the split's own seam off gives the pixel span Arrange divides by the ratio.
                float usable = hi - lo - (hi < (h ? right : bottom) - 0.5f ? seam : 0f) - seam;
                float ratio = usable > 0 ? (c - seam - lo) / usable : 0.5f;
                return new LayoutNode { Split = split, Ratio = Math.Clamp(ratio, 0.1f, 0.9f), A = firstNode, B = secondNode };
            }
        }
        return null; // a pinwheel: no cut works, so no tree
    }

    private readonly record struct Cell(float X0, float Y0, float X1, float Y1);

    private static int DepthOf(LayoutNode root, LayoutNode node, int depth = 0)
        => ReferenceEquals(root, node) ? depth
            : root.IsLeaf || root.A == null || root.B == null ? -1
            : Math.Max(DepthOf(root.A, node, depth + 1), DepthOf(root.B, node, depth + 1));

    /// <summary>
    /// An independent copy of a panel: deep-copied, with a fresh id.
    /// </summary>
    public static PanelState CopyPanel(PanelState panel)
    {
        // A JSON round trip gives a copy that shares no nested objects with the source; the id is
        // then replaced so both can be in one tab.
        var copy = JsonSerializer.Deserialize<PanelState>(JsonSerializer.Serialize(panel))!;
        copy.Id = NewId();
        return copy;
    }

    /// <summary>
    /// Add another panel to the tab, dropped in beside another. Throws when there is
    /// already <see cref="MaxPanels"/> — callers that can ask say so before asking.
    /// </summary>
    public static PanelState Add(WorkspaceTab tab, PanelKind kind, string besidePanel = null,
        DockZone zone = DockZone.Right)
        => TryAdd(tab, kind, besidePanel, zone)
            ?? throw new InvalidOperationException("This workspace has no room for another panel.");

    /// <summary>
    /// Add another panel, or nothing when the workspace is full — the same answer
    /// the menu gives instead of failing.
    /// </summary>
    public static PanelState TryAdd(WorkspaceTab tab, PanelKind kind, string besidePanel = null,
        DockZone zone = DockZone.Right)
    {
        var panel = Create(kind);
        return Place(tab, panel, besidePanel, zone, 0.5f) ? panel : null;
    }

    /// <summary>Drop a new panel into the tab's single empty leaf.</summary>
    public static bool FillEmpty(WorkspaceTab tab, LayoutNode leaf, PanelState panel)
    {
        if (!leaf.IsLeaf || leaf.Panels.Count > 0 || !tab.Layout.Leaves().Contains(leaf)
            || !AllowsMore(tab) || !AllowsAnother(tab, panel.Kind) || tab.Panel(panel.Id) != null)
            return false;
        tab.Panels.Add(panel);
        leaf.Panels.Add(panel.Id);
        leaf.Active = 0;
        return true;
    }

    /// <summary>
    /// Open a Files panel's current folder, or a named folder, as its own tab beside
    /// the source panel. The copy takes none of the source's selection, scroll, page
    /// or history — only the way it is laid out.
    /// </summary>
    [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
    public static PanelState OpenFolderTab(WorkspaceTab tab, string sourcePanelId, string folder = null)
    {
        var source = tab.Panel(sourcePanelId);
        if (source == null || source.Kind != PanelKind.Files) return null;
        var panel = Create(PanelKind.Files);
        panel.FilesLocation = folder == null ? source.FilesLocation
            : FavouriteLocations.TryGroup(folder, out string group) ? FilesLocation.ForGroup(group)
            : FilesLocation.ForFolder(folder);
        panel.FilesViewMode = source.FilesViewMode;
        panel.ItemViewStep = source.ItemViewStep;
        panel.ItemColumns = source.ItemColumns;
        panel.RecycleColumns = source.RecycleColumns;
        panel.RecycleFilter = source.RecycleFilter;
        panel.RecycleSortColumn = source.RecycleSortColumn;
        panel.RecycleSortDescending = source.RecycleSortDescending;
        panel.SortColumn = source.SortColumn;
        panel.SortDescending = source.SortDescending;
        panel.FilesColumns = source.FilesColumns;
        panel.FilesViewInitialized = true;
        panel.FilesBaseView = source.FilesBaseView;
        return Place(tab, panel, source.Id, DockZone.Center, 0.5f) ? panel : null;
    }

    public static PanelState OpenFolderTab(WorkspaceTab tab, string sourcePanelId, FilesLocation location)
    {
        // The string overload with null copies the source's location; it is replaced straight
        // after with the normalised one given.
        var panel = OpenFolderTab(tab, sourcePanelId, (string)null);
        if (panel != null) panel.FilesLocation = location.Normalize();
        return panel;
    }

    /// <summary>The visible Files panels on the tab, optionally not counting one leaf.</summary>
    public static PanelState[] VisibleFiles(WorkspaceTab tab, string exceptPanelId = null)
    {
        var source = exceptPanelId == null ? null : LeafOf(tab.Layout, exceptPanelId);
        return tab.Layout.Leaves().Where(l => !l.Collapsed && l != source)
                   .Select(l => tab.Panel(l.ActivePanel)).OfType<PanelState>()
                   .Where(p => p.Kind == PanelKind.Files).ToArray();
    }

    /// <summary>
    /// Add a panel of either origin. The tab's one empty leaf, when there is one, takes
    /// the panel full-size — a new tab or a brand-new sheet is never half of
    /// nothing — unless the caller named a leaf.
    /// </summary>
    public static bool Place(WorkspaceTab tab, PanelState panel, string besideId,
        DockZone zone, float share = 0.5f)
    {
        if (!AllowsMore(tab) || !AllowsAnother(tab, panel.Kind)
            || tab.Panels.Any(p => p.Id == panel.Id)) return false;
        var spread = tab.Layout.Leaves().FirstOrDefault(l => l.Panels.Count == 0);
        // A named neighbour wins over an empty leaf; without one, the empty leaf takes the panel
        // full-size and no split is made.
        if (spread != null && besideId == null)
        {
            tab.Panels.Add(panel);
            spread.Panels.Add(panel.Id);
            return true;
        }
        // With no neighbour and no empty leaf, the new panel splits the last leaf in tree order.
        var target = besideId == null ? tab.Layout.Leaves().Last() : LeafOf(tab.Layout, besideId);
        if (target == null || !SplitBeside(tab, target, panel.Id, zone, share)) return false;
        tab.Panels.Add(panel);
        return true;
    }

    /// <summary>Move an existing panel to a new leaf and edge. False leaves the layout unchanged.</summary>
    public static bool Move(WorkspaceTab tab, string panelId, string besideId,
        DockZone zone, float share)
    {
        if (panelId == besideId || LeafOf(tab.Layout, panelId) == null
            || LeafOf(tab.Layout, besideId) == null) return false;
        // The layout is saved as JSON before Detach, so a failed SplitBeside can restore it;
        // Detach can fold leaves away and cannot simply be undone.
        string before = JsonSerializer.Serialize(tab.Layout);
        Detach(tab, panelId);
        var target = LeafOf(tab.Layout, besideId);
        if (target != null && SplitBeside(tab, target, panelId, zone, share)) return true;
        // Restoring makes new node objects, so LayoutNode references held from before this call no
        // longer point into the tree.
        tab.Layout = JsonSerializer.Deserialize<LayoutNode>(before);
        return false;
    }

    private static bool SplitBeside(WorkspaceTab tab, LayoutNode target,
        string panelId, DockZone zone, float share)
    {
        if (zone == DockZone.Center)
        {
            target.Panels.Add(panelId);
            target.Active = target.Panels.Count - 1;
            return true;
        }
        if (DepthOf(tab.Layout, target) >= MaxDepth) return false;
        var added = LayoutNode.Leaf(panelId);
        var moved = CopyLeaf(target);
        bool first = zone == DockZone.Left || zone == DockZone.Top;
        target.Panels = new List<string>();
        target.Active = 0;
        target.Split = zone is DockZone.Left or DockZone.Right ? "h" : "v";
        target.A = first ? added : moved;
        target.B = first ? moved : added;
        // share is the new panel's part of the bay, so when the new panel comes second the ratio
        // is 1 - share: share 0.3 on the Right gives Ratio 0.7.
        target.Ratio = Math.Clamp(first ? share : 1f - share, 0.1f, 0.9f);
        return true;
    }

    public static PanelState Create(PanelKind kind)
    {
        // An Activity, a Composition and a Timeline read whole folders on disk, so they
        // default to the tab's map folder; every kind but a List follows the tab.
        var panel = new PanelState
        {
            Id = NewId(),
            Kind = kind,
            Scope = kind == PanelKind.Activity || kind == PanelKind.Composition || kind == PanelKind.Timeline
                ? PanelScope.MapFolder : PanelScope.OpenFolder,
            FollowTab = kind != PanelKind.List,
        };
        return panel;
    }

    /// <summary>
    /// Whether the tab may add another panel of this kind. The folder map panel
    /// owns the tab's camera, so a second one would fight over it: one per tab.
    /// Every other kind stays stackable.
    /// </summary>
    public static bool AllowsAnother(WorkspaceTab tab, PanelKind kind)
        => kind != PanelKind.FolderMap || tab.Panels.All(p => p.Kind != PanelKind.FolderMap);

    /// <summary>Whether a tab has room for another panel without exceeding <see cref="MaxPanels"/>.</summary>
    public static bool AllowsMore(WorkspaceTab tab) => tab.Panels.Count < MaxPanels;

    public static WorkspaceTab CreateTab(string template)
    {
        // Tabs saved as "Processes" open as "Programs"; "Trace" is allowed even though it is not
        // in Templates, and any other unknown name becomes Blank.
        template = template == "Processes" ? "Programs" : template; // sheets saved before the merge
        var tab = new WorkspaceTab
        {
            Id = NewId(),
            Template = template == "Trace" || Templates.Contains(template) ? template : "Blank",
        };

        LayoutNode L(PanelState p) => LayoutNode.Leaf(p.Id);
        PanelState P(PanelKind kind) { var p = Create(kind); tab.Panels.Add(p); return p; }
        PanelState List(ListMode mode) { var p = CreateList(mode); tab.Panels.Add(p); return p; }
        PanelState Details(DetailsMode mode) { var p = CreateDetails(mode); tab.Panels.Add(p); return p; }
        PanelState Timeline(TimelineMode mode) { var p = CreateTimeline(mode); tab.Panels.Add(p); return p; }

        switch (tab.Template)
        {
            case "Activity":
                var map = P(PanelKind.FolderMap);
                var busy = List(ListMode.BusyFolders);
                var events = P(PanelKind.Events);
                events.Shows = LogShow.Files;
                var details = Details(DetailsMode.Selection);
                tab.Layout = LayoutNode.H(0.70f, L(map),
                    LayoutNode.V(0.40f, L(busy), LayoutNode.Leaf(events.Id, details.Id)));
                break;
            case "Disk":
                map = P(PanelKind.FolderMap);
                var sizes = List(ListMode.Sizes);
                var composition = P(PanelKind.Composition);
                var timeline = Timeline(TimelineMode.Folders);
                details = Details(DetailsMode.Selection);
                tab.Layout = LayoutNode.H(0.62f, LayoutNode.V(0.74f, L(map), L(timeline)),
                    LayoutNode.V(0.60f, L(sizes), LayoutNode.Leaf(composition.Id, details.Id)));
                break;
            case "Drive":
                map = P(PanelKind.FolderMap);
                map.ScanMode = MapScanMode.Full;
                sizes = List(ListMode.Sizes);
                composition = P(PanelKind.Composition);
                timeline = Timeline(TimelineMode.Folders);
                details = Details(DetailsMode.Selection);
                tab.Layout = LayoutNode.H(0.62f, LayoutNode.V(0.78f, L(map), L(timeline)),
                    LayoutNode.V(0.60f, L(sizes), LayoutNode.Leaf(composition.Id, details.Id)));
                break;
            case "Process":
                map = P(PanelKind.FolderMap);
                var app = Details(DetailsMode.App);
                events = P(PanelKind.Events);
                var runs = Timeline(TimelineMode.Runs);
                details = Details(DetailsMode.Selection);
                tab.Layout = LayoutNode.H(0.66f, LayoutNode.V(0.72f, L(map), L(runs)),
                    LayoutNode.V(0.55f, L(app), LayoutNode.Leaf(events.Id, details.Id)));
                break;
            case "Network":
                var world = P(PanelKind.World);
                var connections = List(ListMode.Connections);
                var ports = List(ListMode.Ports);
                details = Details(DetailsMode.Selection);
                tab.Layout = LayoutNode.V(0.58f, LayoutNode.H(0.64f, L(world),
                    LayoutNode.V(0.50f, L(ports), L(details))), L(connections));
                break;
            case "Search":
                tab.Layout = L(P(PanelKind.Search));
                break;
            case "Files":
                var files = P(PanelKind.Files);
                files.Folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                tab.Layout = L(files);
                break;
            case "Programs":
                var programs = List(ListMode.Programs);
                programs.ProgramSort = FilterField.Cpu;
                programs.ProgramSortDescending = true;
                var about = P(PanelKind.Performance);
                details = Details(DetailsMode.Selection);
                tab.Layout = LayoutNode.V(0.72f, LayoutNode.H(0.64f, L(programs), L(about)), L(details));
                break;
            case "Trace":
                // One file or folder, the whole way through: what it is and who is
                // using it (selection), the grouped half of its story above the
                // time-ordered half of it, which names each program and connection
                // but not every file its folders saw.
                var touched = List(ListMode.FilesItTouches);
                var talking = List(ListMode.Connections);
                details = Details(DetailsMode.Selection);
                var story = P(PanelKind.Events);
                // All four Trace panels follow the tab, including the Lists, which Create sets not
                // to follow.
                touched.FollowTab = talking.FollowTab = details.FollowTab = story.FollowTab = true;
                tab.Layout = LayoutNode.H(0.55f,
                    LayoutNode.V(0.56f, L(touched), L(talking)),
                    LayoutNode.V(0.56f, L(details), L(story)));
                break;
            default:
                tab.Layout = LayoutNode.Leaf();
                break;
        }

        tab.Name = tab.Template; // a fresh tab is named what it is, so it may be auto-named later
        return tab;
    }

    internal static WorkspaceTab CreateTwoPaneFilesTab()
    {
        var tab = CreateTab("Files");
        PanelState primary = Create(PanelKind.Files), inspector = CreateDetails(DetailsMode.Selection);
        tab.Panels.Add(primary); tab.Panels.Add(inspector);
        // The Files template's single leaf becomes the left half of the top row, so the tab holds
        // two Files panels side by side above the inspector.
        tab.Layout = LayoutNode.V(0.62f,
            LayoutNode.H(0.50f, tab.Layout, LayoutNode.Leaf(primary.Id)),
            LayoutNode.Leaf(inspector.Id));
        return tab;
    }

    /// <summary>
    /// Whether a sheet is a file's trace — by its template, or by the shape and name
    /// a Trace tab has.
    /// </summary>
    internal static bool IsTraceTab(WorkspaceTab tab)
        => tab.Template == "Trace" || tab.MapPanel == null
            && tab.Panels.Any(p => p != null && p.Kind == PanelKind.List
                && p.ListOf == ListMode.FilesItTouches)
            && (tab.Name.StartsWith("Trace · ", StringComparison.Ordinal)
                || tab.Panels.Count == 4
                    && tab.Panels.Any(p => p != null && p.Kind == PanelKind.List
                        && p.ListOf == ListMode.Connections && p.FollowTab)
                    && tab.Panels.Any(p => p != null && p.Kind == PanelKind.Details
                        && p.DetailsOf == DetailsMode.Selection)
                    && tab.Panels.Any(p => p != null && p.Kind == PanelKind.Events && p.FollowTab));

    internal static WorkspaceTab CreateAllFilesTab(string folder)
    {
        var tab = CreateTab("Blank");
        var panel = Create(PanelKind.Files);
        panel.FilesLocation = FilesLocation.ForQuery(new SearchDefinition(
            "", folder, true, SearchKind.Both, SearchDateMode.Any, null, null,
            SearchSort.Modified, true));
        tab.Name = AllFilesName;
        tab.Context = new TabContext();
        tab.Panels.Add(panel);
        tab.Layout = LayoutNode.Leaf(panel.Id);
        return tab;
    }

    public static WorkspaceTab CreateDriveTab(string root)
    {
        var tab = CreateTab("Drive");
        tab.MapPanel.Folder = Paths.Normalize(root);
        tab.MapPanel.ScanMode = MapScanMode.Full;
        return tab;
    }

    /// <summary>
    /// A tab with the same feeds, tree and contents as the source, but a fresh tab
    /// id and fresh panel ids. Panel links, follows and filter follows remap
    /// together, so the copy's panels point at each other, not at the source's.
    /// </summary>
    public static WorkspaceTab Duplicate(WorkspaceTab source)
    {
        var copy = Clone(source);
        copy.Id = NewId();
        copy.AutoName = source.AutoName;
        copy.Name = source.Name;
        // The copy is not the tab a request made, so it keeps neither the request id nor its
        // fingerprint.
        copy.McpRequestId = copy.McpRequestFingerprint = "";
        // The copy gets its own context, never paused, so pausing one tab does not affect the
        // other.
        copy.Context = source.Context?.Clone() ?? new TabContext();
        copy.Context.Paused = false;
        copy.Context.PausedUtc = null;
        // Each old id maps to a new one; Link, Follows and FilterFollows that pointed outside the
        // tab become "".
        var ids = copy.Panels.ToDictionary(p => p.Id, _ => NewId());
        foreach (var panel in copy.Panels)
        {
            panel.Id = ids[panel.Id];
            panel.Link = ids.GetValueOrDefault(panel.Link, "");
            panel.Follows = ids.GetValueOrDefault(panel.Follows, "");
            panel.FilterFollows = ids.GetValueOrDefault(panel.FilterFollows, "");
        }
        foreach (var leaf in copy.Layout.Leaves())
            leaf.Panels = leaf.Panels.Select(id => ids.GetValueOrDefault(id, id)).ToList();
        return copy;
    }

    /// <summary>A deep copy of a tab: its every panel changes only on its own tab.</summary>
    public static WorkspaceTab Clone(WorkspaceTab tab)
        => JsonSerializer.Deserialize<WorkspaceTab>(JsonSerializer.Serialize(tab))!;

    /// <summary>Make any tab safe to keep rendering — including trees arriving through project MCP.</summary>
    public static void Normalize(WorkspaceTab tab, TabContext seed = null)
    {
        // A tab that crossed the wire is whatever it claims to be; these are the only
        // ways a claim touches anything.
        if (string.IsNullOrWhiteSpace(tab.Id)) tab.Id = NewId();
        // The request id and fingerprint are kept only together: an id of 1 to 64 characters and a
        // fingerprint of exactly 64 hex digits; anything else clears both.
        if (!(tab.McpRequestId is { Length: > 0 and <= 64 }
              && tab.McpRequestFingerprint is { Length: 64 } f
              && f.All(char.IsAsciiHexDigit)))
            tab.McpRequestId = tab.McpRequestFingerprint = "";
        var ctx = tab.Context ??= seed?.Clone() ?? new TabContext();
        ctx.Normalize();
        tab.Name = (tab.Name ?? "").Trim();
        if (tab.Name.Length > 48) tab.Name = tab.Name[..48];
        if (tab.Template == "Processes") tab.Template = "Programs";
        if (tab.Template != "Trace" && !Templates.Contains(tab.Template)) tab.Template = "Blank";
        if (tab.Name.Length == 0) // a tab with no name goes back to auto-naming
        {
            tab.Name = tab.Template;
            tab.AutoName = true;
        }
        // The camera must be six finite floats; any other shape is emptied rather than partly
        // kept.
        tab.Camera = tab.Camera is { Length: 6 } c && c.All(float.IsFinite) ? c : [];
        foreach (var p in tab.Panels ?? new())
            if (p != null)
            {
                if (ListModeFor(p.Kind) is { } mode)
                    (p.Kind, p.ListOf, p.SortColumn, p.SortDescending) = (PanelKind.List, mode, -1, true);
                else if (p.Kind == PanelKind.Inspector)
                    (p.Kind, p.DetailsOf) = (PanelKind.Details, DetailsMode.Selection);
                else if (p.Kind == PanelKind.Process) (p.Kind, p.DetailsOf) = (PanelKind.Details, DetailsMode.App);
                else if (p.Kind == PanelKind.Activity)
                    (p.Kind, p.TimelineOf, p.SortColumn) = (PanelKind.Timeline, TimelineMode.Folders, -1);
                else if (p.Kind == PanelKind.Lifetimes)
                    (p.Kind, p.TimelineOf, p.SortColumn) = (PanelKind.Timeline, TimelineMode.Runs, -1);
            }
        // Retired kinds were migrated above, so this filter only drops kinds that are undefined or
        // never offered, plus null, blank-id and duplicate-id panels; anything past MaxPanels is
        // cut off.
        tab.Panels = (tab.Panels ?? []).Where(p => p != null && Enum.IsDefined(p.Kind) && Offered(p.Kind)
            && !string.IsNullOrWhiteSpace(p.Id)).DistinctBy(p => p.Id).Take(MaxPanels).ToList();
        bool firstFileMap = false;
        foreach (var p in tab.Panels.ToArray())
        {
            p.Title = (p.Title ?? "").Trim();
            if (p.Title.Length > 48) p.Title = p.Title[..48];
            if (p.ProgramSort is { } ps && !ProgramColumn.Fields.Contains(ps)) p.ProgramSort = null;
            p.ProgramColumns = ProgramColumn.Valid(p.ProgramColumns)
                ? ProgramColumn.Complete(p.ProgramColumns) : [];
            // Only the first FolderMap survives, matching AllowsAnother's one-per-tab rule; the
            // loop runs over a ToArray snapshot so removing from tab.Panels is allowed here.
            if (p.Kind == PanelKind.FolderMap && firstFileMap) tab.Panels.Remove(p);
            if (p.Kind == PanelKind.FolderMap) firstFileMap = true;
            if (!Enum.IsDefined(p.Scope)) p.Scope = PanelScope.OpenFolder;
            if (!Enum.IsDefined(p.ListOf)) p.ListOf = ListMode.Programs;
            if (!Enum.IsDefined(p.DetailsOf)) p.DetailsOf = DetailsMode.Selection;
            if (!Enum.IsDefined(p.TimelineOf)) p.TimelineOf = TimelineMode.Folders;
            if (!Enum.IsDefined(p.Shows)) p.Shows = LogShow.All;
            p.FilesColumns = FilesViewDefaults.WithoutVisible(p.FilesColumns ?? "");
            if (!FilesViewDefaults.ValidColumns(p.FilesColumns, 8)) p.FilesColumns = "";
            p.FilesBaseView = p.Kind == PanelKind.Files ? p.FilesBaseView?.Normalized() : null;
            if (p.SortColumn is < -1 or > 15) p.SortColumn = -1;
            p.FavouriteGroupId ??= "";
            // ItemViewStep decides the mode: a step below 3 is the List view, any other is
            // ItemView, so a saved mode that disagrees with its step is overwritten.
            if (!Enum.IsDefined(p.FilesViewMode)) p.FilesViewMode = FilesViewMode.List;
            p.ItemViewStep = FileViewGeometry.Normalize(p.ItemViewStep, p.FilesViewMode);
            p.FilesViewMode = p.ItemViewStep < 3 ? FilesViewMode.List : FilesViewMode.Tiles;
            if (!FilesViewDefaults.ValidColumns(p.ItemColumns, 5)) p.ItemColumns = "";
            if (!FilesViewDefaults.ValidColumns(p.RecycleColumns, 4)) p.RecycleColumns = "";
            // Cuts the recycle filter to at most 256 characters; a null filter becomes "".
            p.RecycleFilter = (p.RecycleFilter ?? "")[..Math.Min(p.RecycleFilter?.Length ?? 0, 256)];
            if (p.RecycleSortColumn is < 0 or > 3) p.RecycleSortColumn = 2;
            p.Folder ??= "";
            p.Link ??= "";
            p.Follows ??= "";
            p.FilterFollows ??= "";
            p.Bindings ??= new();
            p.Recipe = (p.Recipe ?? "").Trim();
            if (p.Recipe.Length > 8192) p.Recipe = p.Recipe[..8192];
            if (p.Kind != PanelKind.Custom) p.Pinned = false;
            if (p.Kind != PanelKind.Files) p.FilesBelow = false;
            p.FilesKinds = p.Kind == PanelKind.Files ? FilesNarrowing.NormalizeKinds(p.FilesKinds) : [];
            p.FilesOpensWith = p.Kind == PanelKind.Files
                ? FilesNarrowing.NormalizeProgramKey(p.FilesOpensWith) : "";
            if (p.Kind != PanelKind.Performance || p.CpuView is < 0 or > 2) p.CpuView = 0;
            p.Filter = Filterable(p.Kind) && p.Filter is { } flt && Tidy(flt) is { IsActive: true } kept ? kept : null;
            if (p.Kind == PanelKind.FolderMap)
            {
                try { if (p.Folder.Length > 0) p.Folder = Paths.Normalize(p.Folder); }
                catch (ArgumentException) { p.Folder = ""; }
                if (!Enum.IsDefined(p.ScanMode)) p.ScanMode = MapScanMode.Default;
                FilesystemViewMode view = FilesystemViews.NormalizeSaved(p.View);
                // Changing the saved map view invalidates the camera, so it is reset along with
                // it.
                if (view != p.View) { p.View = view; tab.Camera = []; }
            }
            else { p.ScanMode = MapScanMode.Default; p.View = FilesystemViewMode.DiskMap; }
            if (p.Kind == PanelKind.Files && p.Folder.Length > 0)
                try { p.Folder = Paths.Normalize(p.Folder); } catch (ArgumentException) { p.Folder = ""; }
            if (p.Kind == PanelKind.Files) p.FilesLocation = p.FilesLocation.Normalize();
            if (p.Target is { } target
                && (string.IsNullOrWhiteSpace(target.Identity) || !Enum.IsDefined(target.Kind)))
                p.Target = null; // a target is whole or absent
        }
        // The known set is taken after every removal, so links and follows that point at a dropped
        // panel are cleared below.
        var known = tab.Panels.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var p in tab.Panels)
            if (!known.Contains(p.Link) || p.Link == p.Id) p.Link = "";
        // A panel may defer to another one's filter, but never to one that defers to it
        // back and not to a non-filterable kind; any of those is broken, so it stands alone.
        foreach (var p in tab.Panels)
            if (!known.Contains(p.FilterFollows) || p.FilterFollows == p.Id
                || !Filterable(p.Kind) || !Filterable(tab.Panel(p.FilterFollows).Kind)
                || FilterCircle(tab, p.Id, p.FilterFollows))
                p.FilterFollows = "";
        foreach (var p in tab.Panels) // unknown id, or pointing back at a circle — stand alone
            if (!known.Contains(p.Follows) || p.Follows == p.Id || FollowCircle(tab, p.Id, p.Follows))
                p.Follows = "";
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A tree that cleans away to nothing becomes a single empty leaf, so Leaves().First()
        // below always has a leaf to use.
        tab.Layout = Clean(tab.Layout, 0, known, seen) ?? LayoutNode.Leaf();
        // With every leaf collapsed nothing could be opened again, so the first leaf opens;
        // panels no leaf holds land in it.
        var first = tab.Layout.Leaves().First();
        if (tab.Layout.Leaves().All(l => l.Collapsed)) first.Collapsed = false;
        // Panels no leaf holds are appended to the first leaf, so every panel kept in tab.Panels
        // can be reached from the layout.
        foreach (var panel in tab.Panels.Where(p => !seen.Contains(p.Id))) first.Panels.Add(panel.Id);
    }

    /// <summary>
    /// Normalise a saved filter exactly as the filter panel would: whitespace-only text
    /// stays no active filter; everything else is stored normalised.
    /// </summary>
    public static FilterQuery Tidy(FilterQuery q)
    {
        var t = q.Normalize();
        // Text that is only whitespace is stored as "", so it never counts as an active filter.
        return t.Text.Trim().Length > 0 ? t : t with { Text = "" };
    }

    /// <summary>Whether a kind can carry its own filter.</summary>
    public static bool Filterable(PanelKind kind) => kind is PanelKind.FolderMap or PanelKind.Events
        or PanelKind.Composition or PanelKind.List or PanelKind.Timeline or PanelKind.Files or PanelKind.World or PanelKind.Custom;

    /// <summary>
    /// Whether following <paramref name="leader"/>'s filter from <paramref name="follower"/> circles back,
    /// mirroring the <see cref="FollowCircle"/> reasoning exactly.
    /// </summary>
    public static bool FilterCircle(WorkspaceTab tab, string follower, string leader)
    {
        string at = leader;
        // The walk is capped at Panels.Count + 1 steps, so a circle that does not pass through
        // follower still ends.
        for (int n = 0; n <= tab.Panels.Count && at.Length > 0; at = tab.Panel(at)?.FilterFollows ?? "", n++)
            if (at == follower) return true;
        return false;
    }

    /// <summary>
    /// The filter a panel actually sees — that of the panel at the end of its
    /// filter-follow chain, its own where it leads.
    /// </summary>
    public static FilterQuery EffectiveFilter(WorkspaceTab tab, PanelState panel)
    {
        var at = panel;
        // The same cap keeps a circular filter chain from looping forever; the walk stops at the
        // last panel it can reach.
        for (int n = 0; n <= tab.Panels.Count && at.FilterFollows.Length > 0; n++)
        {
            var leader = tab.Panel(at.FilterFollows);
            if (leader == null) break;
            at = leader;
        }
        return at.Filter ?? new FilterQuery();
    }

    /// <summary>
    /// Carry the tab's active query onto its map panel, when that panel has no
    /// filter of its own.
    /// </summary>
    public static void AdoptTabFilter(WorkspaceTab tab)
    {
        var filter = tab.Context?.Query;
        // The tab's query goes to the map panel only when the query is active and the map panel
        // has no filter of its own; a filter already set is never overwritten.
        if (filter is { IsActive: true } && tab.MapPanel is { } panel && panel.Filter == null)
            panel.Filter = filter.Normalize();
    }

    /// <summary>Whether following <paramref name="leader"/> from <paramref name="follower"/> circles back.</summary>
    public static bool FollowCircle(WorkspaceTab tab, string follower, string leader)
    {
        string at = leader;
        for (int n = 0; n <= tab.Panels.Count && at.Length > 0; at = tab.Panel(at)?.Follows ?? "", n++)
            if (at == follower) return true;
        return false;
    }

    private static LayoutNode Clean(LayoutNode node, int depth,
        HashSet<string> known, HashSet<string> seen)
    {
        if (node == null) return null;
        // A split deeper than MaxDepth, or one whose Split is neither "h" nor "v", is read as a
        // leaf; the loop below gathers its children's panels so none are dropped.
        if (node.Split is "h" or "v" && depth < MaxDepth)
        {
            var a = Clean(node.A, depth + 1, known, seen);
            var b = Clean(node.B, depth + 1, known, seen);
            // A side that cleaned away to nothing hands the whole bay to the other side, so no
            // split ever has a missing half.
            if (a == null || b == null) return a ?? b;
            // An empty leaf beside a live side is folded away too, which keeps at most the root as
            // an empty leaf.
            if (a.IsLeaf && a.Panels.Count == 0) return b;
            if (b.IsLeaf && b.Panels.Count == 0) return a;
            return new LayoutNode
            {
                Split = node.Split,
                Ratio = float.IsFinite(node.Ratio) ? Math.Clamp(node.Ratio, 0.1f, 0.9f) : 0.5f,
                A = a,
                B = b,
            };
        }

        // seen.Add is false for an id already placed, so a panel listed in two leaves stays only
        // in the first one visited.
        var panels = (node.Panels ?? []).Where(id => known.Contains(id) && seen.Add(id)).ToList();
        // A split that degenerated lent its panels to its surviving sides; collect
        // them here or they would go missing for good.
        foreach (var child in new[] { node.A, node.B })
            if (child != null)
                foreach (var leaf in child.Leaves())
                    foreach (var id in leaf.Panels ?? [])
                        if (known.Contains(id) && seen.Add(id)) panels.Add(id);
        return new LayoutNode
        {
            Collapsed = node.Collapsed,
            // The flags say whether the file tree shows; the width, how wide.
            FilesTreeVisible = node.FilesTreeVisible,
            FilesTreeWidth = float.IsFinite(node.FilesTreeWidth)
                ? Math.Clamp(node.FilesTreeWidth, 0, 800) : 0,
            Panels = panels,
            Active = Math.Clamp(node.Active, 0, Math.Max(0, panels.Count - 1)),
        };
    }

    public static readonly string[] Templates = ["Activity", "Disk", "Drive", "Process", "Network", "Programs", "Files", "Search", "Blank"];

    /// <summary>Seeded workspace.</summary>
    public static List<WorkspaceTab> Defaults() =>
        [
            CreateTab("Activity"),
            CreateTab("Disk"),
            CreateTab("Programs"),
            CreateTab("Network"),
        ];

    /// <summary>
    /// Whether a node shows anything: it is not collapsed, and is a leaf or a split
    /// with at least one side shown.
    /// </summary>
    private static bool Shown(LayoutNode node) =>
        node != null && !node.Collapsed && (node.IsLeaf || Shown(node.A) || Shown(node.B));
}
