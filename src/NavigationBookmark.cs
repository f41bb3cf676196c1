namespace BrariVo;

// One pinned place: the layout, the selection, the camera, and the filesystem view mode.
public sealed record NavigationBookmark(
    string Root,
    string Focus,
    string Selection,
    float X, float Y, float Z,
    float Scale,
    float Azimuth, float Elevation,
    FilesystemViewMode FilesystemView = FilesystemViewMode.DiskMap)
{
    internal NavigationBookmark NormalizeView()
    {
        // Returns the same instance when the saved mode is already normal, so unchanged bookmarks
        // are not copied.
        var view = FilesystemViews.NormalizeSaved(FilesystemView);
        return view == FilesystemView ? this : this with { FilesystemView = view };
    }
}
