using ImGuiNET;

namespace BrariVo
{
    /// <summary>One file's preview: text for the kinds read as text, pixels for an image, and a note.</summary>
    public sealed record FilePreview(string Path, PreviewKind Kind, string Text, int Width, int Height, byte[] Rgba, string Note);

    /// <summary>A named group of files with their total size, the sets of identical files among them, and any problem found.</summary>
    public sealed record ContentGroup(string Name, long Bytes, string[] Paths, string[][] Identical, string Problem)
    { public int Kinds { get { return Identical.Length; } } }
}
