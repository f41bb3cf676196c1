/*
 * Fixed caps on folder exploration and the two lowercase shared-value tags, held as compile-time
 * constants.
 */
namespace BrariVo;

public static class ExplorationLimits
{
    public const int MaxEntries = 8192;
    public const int MaxFolders = 256;
    public const int ChildrenPerFolder = 256;
}

public static class SharedValues
{
    public const string App = "app";
    public const string Folder = "folder";
}
