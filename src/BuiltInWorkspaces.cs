namespace BrariVo;

/// <summary>The workspaces BrariVo ships, each with the key that switches to it.</summary>
internal static class BuiltInWorkspaces
{
    internal readonly record struct Entry(string Template, char Key)
    {
        /// <summary>
        /// The name shown and matched is the template itself.
        /// </summary>
        internal string Name => Template;
    }

    internal static readonly Entry[] All =
    [
        new("Search", 'S'),
        new("Files", 'F'),
        new("Programs", 'P'),
        new("Network", 'N'),
        new("Disk", 'D'),
        new("Activity", 'A'),
    ];

    /// <summary>Whether a name belongs to a workspace the app ships, so a rename or a layout import
    /// cannot put that name on a look-alike that loses the mark and the key.</summary>
    internal static bool IsBuiltInName(string name)
        => All.Any(e => string.Equals(e.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
}
