using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi
{
    // What a corner drag draws with and acts on in one frame.
    sealed partial class aow
    {
        public ImDrawListPtr draw;
        public float size;
        public CompactUi seg;
        public WorkspaceTab tab;
        public WorkspaceLayout.AreaJoin plan;
    }
}
