using System;
using System.Collections.Generic;

namespace BrariVo
{
    /// <summary>
    /// One region of the window. A leaf holds a small column of panels of which one is showing;
    /// an internal node cuts its region in two and hangs the pieces off
    /// <see cref="A"/> and <see cref="B"/>.
    /// </summary>
    public sealed class LayoutNode
    {
        /// <summary>"h" puts A to the left of B, "v" puts A above it, and the empty string marks a leaf.</summary>
        public string Split { get; set; } = "";
        /// <summary>
        /// The share of the region given to A; 0.5 halves it evenly.
        /// </summary>
        public float Ratio { get; set; } = 0.5f;
        public LayoutNode A { get; set; }
        public LayoutNode B { get; set; }

        /// <summary>The panels in this leaf, in the order their tabs show.</summary>
        public List<string> Panels { get; set; } = new List<string>();
        /// <summary>Which of <see cref="Panels"/> is showing; out of range values are clamped.</summary>
        public int Active { get; set; }
        /// <summary>Whether the leaf is folded away down to its header.</summary>
        public bool Collapsed { get; set; }

        /// <summary>The tree column of a Files panel in this leaf: null while not set by the leaf.</summary>
        public bool? FilesTreeVisible { get; set; }
        public float FilesTreeWidth { get; set; }

        /// <summary>
        /// Any non-empty Split makes the node internal, not only "h" and "v".
        /// </summary>
        public bool IsLeaf { get { return Split.Length == 0; } }

        public string ActivePanel
        {
            // An empty leaf has no showing panel and gives null; otherwise Active is clamped into
            // range, so with 3 panels an Active of 7 shows the third and -1 shows the first.
            get { return Panels.Count == 0 ? null : Panels[Math.Clamp(Active, 0, Panels.Count - 1)]; }
        }

        public static LayoutNode Leaf(params string[] panels)
        { return new LayoutNode { Panels = new List<string>(panels) }; }

        public static LayoutNode H(float ratio, LayoutNode a, LayoutNode b)
        { return new LayoutNode { Split = "h", Ratio = ratio, A = a, B = b }; }

        public static LayoutNode V(float ratio, LayoutNode a, LayoutNode b)
        { return new LayoutNode { Split = "v", Ratio = ratio, A = a, B = b }; }

        /// <summary>
        /// Yields leaves depth first, every leaf under A before any under B, so for a "h" split the
        /// left side comes first.
        /// </summary>
        public IEnumerable<LayoutNode> Leaves()
        {
            if (IsLeaf) { yield return this; yield break; }
            // An internal node is read as always having both A and B set; a null child here would
            // throw while the sequence is being walked.
            foreach (var l in A.Leaves()) yield return l;
            foreach (var l in B.Leaves()) yield return l;
        }
    }

    /// <summary>
    /// One leaf of the tree with the screen rectangle it takes, for the pass that draws the window.
    /// </summary>
    public readonly record struct ArrangedLeaf(LayoutNode Leaf, CanvasRect Rect);

    /// <summary>
    /// The seam that separates two cells, in screen space, with the split it belongs to.
    /// <see cref="Area"/> is the whole region the split divides.
    /// </summary>
    public readonly record struct ArrangedSeam(LayoutNode Split, CanvasRect Seam, CanvasRect Area);
}
