using System.Globalization;

namespace BrariVo;

/// <summary>
/// The This PC page: the known folders in their fixed order, then the drives in the order the
/// pane's sort asks for, with the texts and space figures their rows and tiles show. Columns are
/// Name (0), Space (1), Modified (2, which no place has) and Kind (3).
/// </summary>
public static class ThisPc
{
    /// <summary>The sort the page really uses for a pane's saved one: Name, Space and Kind keep
    /// their direction; Modified, none or an unknown column mean Name, ascending.</summary>
    public static (int column, bool descending) Arrange(int column, bool descending) =>
        column is 0 or 1 or 3 ? (column, descending) : (0, false);

    /// <summary>The page in the pane's saved sort.</summary>
    public static BrowseEntry[] OrderFor(BrowseEntry[] entries, int column, bool descending)
    {
        var (arranged, down) = Arrange(column, descending);
        return Order(entries, arranged, down);
    }

    /// <summary>
    /// Folders first, in the known folders' own order whatever the sort; then the drives by
    /// letter, free space (unknown counting as least) or kind, ties always by letter.
    /// </summary>
    public static BrowseEntry[] Order(IEnumerable<BrowseEntry> entries, int column = 0, bool descending = false)
    {
        BrowseEntry[] all = entries as BrowseEntry[] ?? entries.ToArray();
        var folders = all.Where(e => !e.Drive)
            .OrderBy(e => e.Known is { } known ? (int)known : int.MaxValue)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase);
        var drives = all.Where(e => e.Drive);
        IOrderedEnumerable<BrowseEntry> sorted = column switch
        {
            1 => descending ? drives.OrderByDescending(e => e.Available ?? -1) : drives.OrderBy(e => e.Available ?? -1),
            3 => descending ? drives.OrderByDescending(Kind, StringComparer.OrdinalIgnoreCase) : drives.OrderBy(Kind, StringComparer.OrdinalIgnoreCase),
            _ => descending ? drives.OrderByDescending(Letter, StringComparer.OrdinalIgnoreCase) : drives.OrderBy(Letter, StringComparer.OrdinalIgnoreCase),
        };
        return [.. folders, .. sorted.ThenBy(Letter, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>Where each group's label goes in an ordered page: the group and the index of its
    /// first entry.</summary>
    public static (PlaceGroup group, int start)[] GroupStarts(BrowseEntry[] ordered)
    {
        List<(PlaceGroup, int)> starts = [];
        for (int i = 0; i < ordered.Length; i++)
        {
            var group = ordered[i].Drive ? PlaceGroup.Drives : PlaceGroup.Folders;
            if (starts.Count == 0 || starts[^1].Item1 != group) starts.Add((group, i));
        }
        return [.. starts];
    }

    public static string GroupName(PlaceGroup group) => group == PlaceGroup.Drives ? "Drives" : "Folders";

    /// <summary>A drive's letter with its colon, "C:".</summary>
    public static string Letter(BrowseEntry entry) => entry.Path.TrimEnd('\\', '/');

    /// <summary>What a place is: your own folder or another folder; a drive by its kind and format,
    /// or "Not ready" when Windows gave no size for it.</summary>
    public static string Kind(BrowseEntry entry)
    {
        if (!entry.Drive) return entry.Known == KnownPlace.Home ? "Your folder" : "Folder";
        if (entry.Capacity is null) return "Not ready";
        string kind = entry.DriveKind switch
        {
            DriveType.Fixed => "Local disk",
            DriveType.Removable => "USB disk",
            DriveType.Ram => "RAM disk",
            DriveType.Network => "Network drive",
            DriveType.CDRom => "Disc",
            _ => "Drive",
        };
        // Only the disks of this computer name their format; a share's or disc's says nothing.
        return entry.DriveKind is DriveType.Fixed or DriveType.Removable or DriveType.Ram && entry.Format.Length > 0
            ? kind + " · " + entry.Format : kind;
    }

    /// <summary>Whether the drive's free and total space are known.</summary>
    public static bool HasSpace(BrowseEntry entry) => entry.Drive && entry.Capacity > 0 && entry.Available is >= 0;

    /// <summary>The share of the drive in use, NaN when its space is unknown.</summary>
    public static double UsedFraction(BrowseEntry entry) =>
        HasSpace(entry) ? (double)(entry.Capacity!.Value - entry.Available!.Value) / entry.Capacity.Value : double.NaN;

    /// <summary>Full means less than one percent free.</summary>
    public static bool IsFull(BrowseEntry entry) => HasSpace(entry) && entry.Available!.Value < entry.Capacity!.Value * 0.01;

    /// <summary>"105 GiB free of 1.8 TiB", "full · 100 GiB", or a dash when there is no space to
    /// tell.</summary>
    public static string Space(BrowseEntry entry, CultureInfo? culture = null)
    {
        if (!HasSpace(entry)) return "—";
        culture ??= CultureInfo.CurrentCulture;
        return entry.Available == 0 ? "full · " + Bytes(entry.Capacity!.Value, culture)
            : Bytes(entry.Available!.Value, culture) + " free of " + Bytes(entry.Capacity!.Value, culture);
    }

    /// <summary>A drive tile's second line: as <see cref="Space"/>, without the total when brief,
    /// and "Not ready" for a drive with no space to tell.</summary>
    public static string TileSpace(BrowseEntry entry, CultureInfo? culture = null, bool brief = false)
    {
        if (!HasSpace(entry)) return "Not ready";
        culture ??= CultureInfo.CurrentCulture;
        return !brief || entry.Available == 0 ? Space(entry, culture) : Bytes(entry.Available!.Value, culture) + " free";
    }

    /// <summary>The Windows known folder behind each place.</summary>
    public static Guid KnownFolderId(KnownPlace place) => place switch
    {
        KnownPlace.Home => new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173"),
        KnownPlace.Desktop => new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641"),
        KnownPlace.Downloads => new Guid("374DE290-123F-4565-9164-39C4925E467B"),
        KnownPlace.Documents => new Guid("FDD39AD0-238F-46AF-ADB4-6C85480369C7"),
        KnownPlace.Pictures => new Guid("33E28130-4E1E-4676-835A-98395C3BC3BB"),
        KnownPlace.Music => new Guid("4BD8D571-6D19-48D3-BE97-422220080E43"),
        KnownPlace.Videos => new Guid("18989B1D-99B5-455B-841C-AB7C74E4DDFC"),
        _ => throw new ArgumentOutOfRangeException(nameof(place)),
    };

    // Units step by 1024 up to TiB, one decimal at most: 1.8 TiB, 105 GiB.
    private static string Bytes(long value, CultureInfo culture)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
        double n = value;
        int unit = 0;
        for (; n >= 1024 && unit < units.Length - 1; n /= 1024, unit++) { }
        return n.ToString("0.#", culture) + " " + units[unit];
    }
}
