using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    // What a corner drag draws with and acts on in one frame.
    sealed partial class CornerDrag
    {
        public ImDrawListPtr draw;
        public float size;
        public CompactUi ui;
        public WorkspaceTab tab;
        public WorkspaceLayout.AreaJoin plan;
    }
}
