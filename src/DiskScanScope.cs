namespace BrariVo;

/// <summary>
/// What of a root a scan reads. A full scope reads every folder under the root. A process-paths
/// scope reads only the root, the folders on the way to its required directories and those directories
/// themselves; everything else shows as an unscanned frontier. An exploration scope is a
/// process-paths scope whose required directories are the folders opened so far.
/// </summary>
public sealed class DiskScanScope
{
    public static readonly DiskScanScope Full = new(false, Array.Empty<string>(), false);

    public DiskScanScope(bool processPathsOnly, IEnumerable<string> requiredDirectories, bool exploration = false)
    {
        ProcessPathsOnly = processPathsOnly;
        Exploration = exploration;
        // Repeats differing only in case name one directory.
        RequiredDirectories = (requiredDirectories ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrEmpty(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The key names the knowledge a scope asks for, so two scopes with the same mode and the
        // same directories in any order are the same scope.
        Key = (processPathsOnly ? "paths" : "full") + (exploration ? ":exploration" : "") + ":" +
            string.Join("\n", RequiredDirectories.Select(path => path.ToUpperInvariant()).OrderBy(path => path, StringComparer.Ordinal));
    }

    public bool ProcessPathsOnly { get; }
    public string[] RequiredDirectories { get; }
    public bool Exploration { get; }
    public string Key { get; }

    /// <summary>
    /// Whether the scan lists what is in this directory: every directory under the root for a full
    /// scope, otherwise the root itself, a required directory or one on the way to it.
    /// </summary>
    public bool Enumerates(string directory, string root)
    {
        if (!Paths.Under(directory, root)) return false;
        if (!ProcessPathsOnly || directory.Equals(root, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var required in RequiredDirectories)
            if (Paths.Under(required, directory)) return true;
        return false;
    }

    /// <summary>
    /// Whether the scan knows this path's own metadata: the root, and whatever sits directly in a
    /// directory the scan lists.
    /// </summary>
    public bool Observes(string path, string root)
    {
        if (!Paths.Under(path, root)) return false;
        if (!ProcessPathsOnly || path.Equals(root, StringComparison.OrdinalIgnoreCase)) return true;
        return Enumerates(Paths.Parent(path), root);
    }

    /// <summary>
    /// The nearest path at or above this one that the scan observes, where a change below an
    /// unread branch is reported. A path outside the root comes back outside it.
    /// </summary>
    public string Frontier(string path, string root)
    {
        while (Paths.Under(path, root) && !Observes(path, root))
        {
            var parent = Paths.Parent(path);
            if (parent.Length == 0 || parent.Equals(path, StringComparison.OrdinalIgnoreCase)) break;
            path = parent;
        }
        return path;
    }
}
