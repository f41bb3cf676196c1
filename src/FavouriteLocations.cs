/*
 * Builds the string key for what a Files panel shows: a query, the recycle bin, a favourites group
 * or a plain folder.
 */
namespace BrariVo;

/// <summary>Canonical Files tab location keys. Opaque ids keep renaming and reordering independent.</summary>
public static class FavouriteLocations
{
    private const string Prefix = "@favourites/";
    public static string Key(string id) => Prefix + id;
    public static bool TryGroup(string value, out string id)
    {
        id = value.StartsWith(Prefix, StringComparison.Ordinal) ? value[Prefix.Length..] : "";
        return id.Length > 0;
    }
    /// <summary>
    /// The checks run in this order: query first, then recycle bin, then group, then the folder
    /// path.
    /// </summary>
    public static string Of(PanelState panel) =>
        panel.FilesLocation.Kind == FilesLocationKind.Query ? "@query/" + panel.FilesLocation.FavouriteId :
        panel.FilesLocation.IsRecycleBin ? "@place/recycle-bin" :
        panel.FavouriteGroupId.Length is > 0 ? Key(panel.FavouriteGroupId) : panel.Folder;
}
