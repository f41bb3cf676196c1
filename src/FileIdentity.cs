namespace BrariVo;

/// <summary>
/// What a file or folder tree looked like when it was captured: every member's path relative to
/// the captured item, its attributes, and for files their length and last-write time. Undo and
/// Redo act only on an item whose identity still matches, so nothing replaced since is touched.
/// </summary>
public sealed class FileIdentity
{
    /// <summary>
    /// A tree with more members than this gets no identity: capture is linear per member and
    /// stays bounded, so an operation on a huge tree is simply not reversible.
    /// </summary>
    public const int MemberLimit = 10_000;

    /// <summary>One captured member. Folders carry no length or time, so only their names and
    /// attributes must match.</summary>
    public sealed record Member(string Relative, int Attributes, long Length, long Written);

    private FileIdentity(string path, Member[] members)
    {
        Path = path;
        Members = members;
    }

    public string Path { get; }

    /// <summary>The item itself first (Relative ""), then its contents in a fixed order.</summary>
    public Member[] Members { get; }

    /// <summary>Rough bytes held: a fixed 64 plus two per character of the path, and 48 plus two
    /// per character for every member.</summary>
    public long MetadataBytes => 64 + Path.Length * 2L + Members.Sum(m => 48 + m.Relative.Length * 2L);

    /// <summary>The identity of the item at this path now, or null when it is missing, cannot be
    /// read completely, or has more than <see cref="MemberLimit"/> members.</summary>
    public static FileIdentity? Capture(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path)) return null;
            FileSystemInfo root = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (!root.Exists) return null;
            List<Member> members = [Of(root, "")];
            if (root is DirectoryInfo folder && (folder.Attributes & FileAttributes.ReparsePoint) == 0 && !Walk(folder, "", members))
                return null;
            return new FileIdentity(path, [.. members]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>Whether the item at <see cref="Path"/> is still exactly what was captured.</summary>
    public bool Matches() => Capture(Path) is { } now && now.Members.SequenceEqual(Members);

    // Children are taken in ordinal name order so two captures of the same tree list their
    // members alike; links to other folders are members but are not entered.
    private static bool Walk(DirectoryInfo folder, string relative, List<Member> members)
    {
        foreach (FileSystemInfo child in folder.EnumerateFileSystemInfos().OrderBy(c => c.Name, StringComparer.Ordinal))
        {
            if (members.Count >= MemberLimit) return false;
            string name = relative.Length == 0 ? child.Name : relative + "\\" + child.Name;
            members.Add(Of(child, name));
            if (child is DirectoryInfo inner && (inner.Attributes & FileAttributes.ReparsePoint) == 0 && !Walk(inner, name, members))
                return false;
        }
        return true;
    }

    private static Member Of(FileSystemInfo info, string relative) => info is FileInfo file
        ? new Member(relative, (int)file.Attributes, file.Length, file.LastWriteTimeUtc.Ticks)
        : new Member(relative, (int)info.Attributes, 0, 0);
}
