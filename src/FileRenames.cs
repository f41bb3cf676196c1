namespace BrariVo;

/// <summary>
/// A batch of renames done as one: every item first steps aside to a temporary name in its own
/// folder, then each takes its new name, so swaps, chains and case-only changes all work. When one
/// step fails, the steps already made are undone in reverse and no temporary name is left behind.
/// </summary>
public static class FileRenames
{
    private const string Temporary = ".brarivo-rename-";

    public static void Run(IReadOnlyList<(string From, string To)> pairs)
    {
        var leaving = new HashSet<string>(pairs.Select(p => p.From), StringComparer.OrdinalIgnoreCase);
        foreach (var (from, to) in pairs)
        {
            if (!Exists(from)) throw new IOException(Path.GetFileName(from) + " is no longer there.");
            // A name may be taken only by an item of this batch, which leaves it first, or by the
            // item itself when only its letter case changes.
            if (Exists(to) && !leaving.Contains(to) && !to.Equals(from, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Something called \"" + Path.GetFileName(to) + "\" is already there.");
        }

        // Each finished step, so a failure can walk them back.
        List<(string From, string To)> done = [];
        try
        {
            var aside = new List<(string Temporary, string To)>();
            foreach (var (from, to) in pairs)
            {
                string temporary = Path.Combine(Path.GetDirectoryName(from.TrimEnd('\\')) ?? "", Temporary + Guid.NewGuid().ToString("N"));
                Move(from, temporary);
                done.Add((from, temporary));
                aside.Add((temporary, to));
            }
            foreach (var (temporary, to) in aside)
            {
                Move(temporary, to);
                done.Add((temporary, to));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            List<string> stuck = [];
            for (int i = done.Count - 1; i >= 0; i--)
            {
                try { Move(done[i].To, done[i].From); }
                catch (Exception back) when (back is IOException or UnauthorizedAccessException) { stuck.Add(done[i].To); }
            }
            if (stuck.Count > 0)
                throw new IOException(e.Message + " Some items could not be put back: " + string.Join(", ", stuck.Select(Path.GetFileName)) + ".", e);
            throw;
        }
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static void Move(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
    }
}
