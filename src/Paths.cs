using System;

namespace BrariVo;

public static class Paths
{
    // The system's separator: \ on Windows; under Mono elsewhere, /. There a drive-letter or UNC
    // path still reads the Windows way (\ and / both separate), by its text, since the system
    // knows no drives.
    private static readonly char Separator = System.IO.Path.DirectorySeparatorChar;
    private static bool Drive(string path) => Separator != '\\' && (path.Length >= 2 && path[1] == ':' || path.StartsWith(@"\\", StringComparison.Ordinal));
    private static readonly char[] WindowsSeparators = ['\\', '/'];
    // A drive-letter or UNC path made full by its text, as Windows does: / reads as \, "." and ".."
    // steps resolve but never climb above C:\ or \\server\share, and a trailing separator stays.
    private static string Windows(string path)
    {
        var parts = path.Split(WindowsSeparators);
        var root = path.StartsWith(@"\\", StringComparison.Ordinal) ? Math.Min(4, parts.Length) : 1;
        var kept = parts.Take(root).ToList();
        foreach (var part in parts.Skip(root))
            if (part == "..") { if (kept.Count > root) kept.RemoveAt(kept.Count - 1); }
            else if (part is not ("." or "")) kept.Add(part);
        return string.Join("\\", kept) + (kept.Count == 1 || parts[^1].Length == 0 ? "\\" : "");
    }
    /// <summary>The full path, as System.IO.Path.GetFullPath gives it on Windows.</summary>
    public static string Full(string path) => Drive(path) ? Windows(path) : System.IO.Path.GetFullPath(path);
    /// <summary>Rooted as System.IO.Path.IsPathRooted reads it on Windows.</summary>
    public static bool Rooted(string path) => System.IO.Path.IsPathRooted(path) || Drive(path);
    /// <summary>Names joined below a folder with that folder's separator.</summary>
    public static string Join(string folder, IEnumerable<string> names) => Drive(folder)
        ? folder.TrimEnd(WindowsSeparators) + "\\" + string.Join("\\", names) : System.IO.Path.Combine(folder, string.Join(Separator, names));
    // A bare drive keeps its trailing separator ("C:\") so it stays a rooted path, as does "/".
    public static string Normalize(string path) { var full = Full(path).TrimEnd('\\', Separator); return full.EndsWith(':') ? full + "\\" : full.Length == 0 ? Separator.ToString() : full; }
    /// <summary>
    /// Case-insensitive, and the match must end on a separator, so "C:\Data" is not under "C:\Dat".
    /// </summary>
    public static bool Under(string path, string root) => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd('\\', Separator) + (Drive(root) ? '\\' : Separator), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns an empty string for a root ("C:\\", "/"), which has no parent.
    /// </summary>
    public static string Parent(string path) => path.TrimEnd('\\', Separator) is { Length: > 0 } trimmed
        && (Drive(trimmed) ? trimmed.LastIndexOfAny(WindowsSeparators) is > 0 and var at ? trimmed[..at] : null : System.IO.Path.GetDirectoryName(trimmed)) is { } parent ? Normalize(parent!) : "";
    /// <summary>
    /// A root has no file name, so the path itself is returned.
    /// </summary>
    public static string Name(string path) => (path.TrimEnd('\\', Separator) is var trimmed && Drive(trimmed) ? (trimmed.LastIndexOfAny(WindowsSeparators) is >= 0 and var at ? trimmed[(at + 1)..] : "") : System.IO.Path.GetFileName(trimmed)) is { Length: > 0 } name ? name : path;
    /// <summary>
    /// One folder or file under two spellings: letter case and a trailing separator do not count.
    /// </summary>
    public static bool Same(string a, string b) => PathOrder.Equal(a, b);
    public static bool Same(ReadOnlySpan<char> a, string b) => Same(a.ToString(), b);
    /// <summary>
    /// A file's length, or the lengths of every file below a folder (links to other folders are not
    /// entered); null when nothing is there. A folder that cannot be read throws.
    /// </summary>
    public static long? Bytes(string path) =>
        System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length
        : System.IO.Directory.Exists(path) ? Below(path).Sum(file => file.Length) : null;
    /// <summary>The files below a folder, at every level; null when it is not there.</summary>
    public static int? Files(string path) => System.IO.Directory.Exists(path) ? Below(path).Count() : null;
    private static IEnumerable<System.IO.FileInfo> Below(string folder) =>
        new System.IO.DirectoryInfo(folder).EnumerateFiles("*", new System.IO.EnumerationOptions
        { RecurseSubdirectories = true, IgnoreInaccessible = false, AttributesToSkip = System.IO.FileAttributes.ReparsePoint });
    /// <summary>The root, as System.IO.Path.GetPathRoot gives it on Windows: C:\ or \\server\share.</summary>
    public static string? Root(string path) => !Drive(path) ? System.IO.Path.GetPathRoot(path)
        : path.StartsWith(@"\\", StringComparison.Ordinal) ? string.Join("\\", path.Split(WindowsSeparators).Take(4))
        : path.Length > 2 && path[2] is '\\' or '/' ? path[..3] : path[..2];
}

/// <summary>Stable cross-scan identity of a disk, process or endpoint entity.</summary>
public readonly record struct EntityIdentity(string Value)
{
    /// <summary>
    /// Disk identities are scoped by root and scan mode, so equal ids from different roots or modes
    /// stay distinct.
    /// </summary>
    public static EntityIdentity Disk(string root, bool processPathsOnly, long id) => new($"disk:{DiskCacheIdentity.For(root, processPathsOnly)}:{id}");
    /// <summary>
    /// Process keys are used unprefixed, unlike disk and endpoint keys.
    /// </summary>
    public static EntityIdentity Process(string stableKey) => new(stableKey);
    public static EntityIdentity Endpoint(string stableKey) => new("endpoint:" + stableKey);
    public override string ToString() => Value;
}

public static class DiskCacheIdentity
{
    /// <summary>
    /// Normalised and upper-cased before hashing, so case or trailing-separator variants of a root
    /// share one key. Only the first 24 hex characters, 96 bits, are kept.
    /// </summary>
    public static string For(string root, bool processPathsOnly = false) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Paths.Normalize(root).ToUpperInvariant()))).Substring(0, 24) + (processPathsOnly ? "-process" : "");
}

public sealed record EntityRelationship(EntityIdentity From, EntityIdentity To, RelationshipKind Kind);
/// <summary>
/// A null Value means no reading; IsComplete defaults to true.
/// </summary>
public sealed record EntityMeasurement(EntityIdentity Entity, string Name, double? Value, string Unit, DateTime SourceUtc, DateTime ObservedUtc, bool IsComplete = true);

public sealed record EntityChange(EntityIdentity Entity, EntityKind Kind, ActivityKind Change, DateTime SourceUtc, DateTime ObservedUtc);
