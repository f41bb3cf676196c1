using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo
{
    /// <summary>
    /// One tab of the workspace: its name, its region tree and the panels it holds.
    /// </summary>
    public sealed class WorkspaceTab
    {
        public string Id { get; set; } = "";
        public TabContext Context { get; set; }
        /// <summary>The McpRequestId that opened this tab, "" for a user tab.</summary>
        public string McpRequestId { get; set; } = "";
        /// <summary>The fingerprint of the opening request, or empty.</summary>
        public string McpRequestFingerprint { get; set; } = "";
        public string Name { get; set; } = "";
        public bool AutoName { get; set; } = true;
        public string Template { get; set; } = "Blank";
        /// <summary>The region tree of this tab; a leaf holds a stack of panels, one of which shows.</summary>
        public LayoutNode Layout { get; set; } = LayoutNode.Leaf();
        /// <summary>The panels this tab contains.</summary>
        public List<PanelState> Panels { get; set; } = new();
        /// <summary>
        /// Empty until set; its length carries no meaning in this class.
        /// </summary>
        public float[] Camera { get; set; } = Array.Empty<float>();

        /// <summary>The panel with the given id, or null.</summary>
        public PanelState Panel(string id) { return id == null ? null : Panels.FirstOrDefault(p => p.Id == id); }

        /// <summary>The tab's folder map panel, or null where the tab has none.</summary>
        public PanelState MapPanel { get { return Panels.FirstOrDefault(p => p.Kind == PanelKind.FolderMap); } }
    }
}
