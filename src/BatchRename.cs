using System.Globalization;
using System.Text.RegularExpressions;
namespace BrariVo;

/// <summary>Plans and validates shell-safe batch renames without touching the filesystem.</summary>
public static class BatchRename
{
    public enum Letters
    {
        Keep,
        Lower,
        Upper,
        Title
    }

    public enum Numbering
    {
        None,
        Before,
        After
    }

    public sealed record Options(string Find = "", string Replace = "", bool Regex = false, bool MatchCase = false,
        bool Extension = false, Letters Case = Letters.Keep, string Before = "", string After = "",
        Numbering Number = Numbering.None, int Start = 1, int Digits = 1, int Step = 1);

    public sealed record Row(string Path, string Name, string NewName, string? Problem)
    {
        public bool Changes => Problem == null && !string.Equals(Name, NewName, StringComparison.Ordinal);
    }

    /// <summary>The proposed names in argument order, each checked as
    /// ShellActions.Rename checks it on its own; a windows name collides only when a second row or
    /// a name that stays put (or a path the caller says is taken — a real disk still holds the file
    /// its row is about to vacate) already owns it, so chains, swaps and renaming into itself all
    /// plan cleanly.</summary>
    public static Row[] Plan(IReadOnlyList<(string Path, bool Directory)> items, Options o, Func<string, bool> taken)
    {
        // A bad pattern fails every row with the same message instead of throwing, so the plan
        // still lists each item.
        Regex? regex = null;
        string? patternError = null;
        if (o.Find.Length > 0 && o.Regex)
            try
            {
                // The 50 ms timeout bounds each Replace call; a name that exceeds it gets its own
                // problem rather than stalling the whole plan.
                regex = new Regex(o.Find,
                    (o.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(50));
            }
            catch (ArgumentException e)
            {
                patternError = "The pattern is not a valid regular expression: " + e.Message;
            }

        var rows = new Row[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            var (path, directory) = items[i];
            // Trimming the trailing backslash lets a directory path like "C:\a\b\" still yield "b"
            // as its name.
            string name = Path.GetFileName(path.TrimEnd('\\'));
            if (patternError != null)
            {
                rows[i] = new Row(path, name, name, patternError);
                continue;
            }
            // For files only the part in front of the extension changes; directories and the
            // Extension switch treat the whole thing as a name.
            string stem = name, extension = "";
            // The length check keeps a dot-file such as ".gitignore" whole, since its extension
            // would be the entire name.
            if (!directory && !o.Extension && Path.GetExtension(name) is { Length: > 0 } e && e.Length < name.Length)
                (stem, extension) = (name[..^e.Length], e);

            string? problem = null;
            if (o.Find.Length > 0)
                try
                {
                    stem = regex != null ? regex.Replace(stem, o.Replace)
                        : stem.Replace(o.Find, o.Replace,
                            o.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
                }
                catch (RegexMatchTimeoutException)
                {
                    problem = "The pattern takes too long on this name.";
                }
            stem = o.Case switch
            {
                Letters.Lower => stem.ToLowerInvariant(),
                Letters.Upper => stem.ToUpperInvariant(),
                Letters.Title => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(stem.ToLowerInvariant()),
                _ => stem
            };
            // Before and After wrap the stem after case changes, so they keep the letters typed.
            stem = o.Before + stem + o.After;
            if (o.Number != Numbering.None)
            {
                // The long cast keeps Start + i * Step from overflowing int; with Start 1, Step 2,
                // Digits 3 the third item gets "005".
                string number = (o.Start + (long)i * o.Step)
                    .ToString(CultureInfo.InvariantCulture).PadLeft(Math.Clamp(o.Digits, 1, 9), '0');
                stem = o.Number == Numbering.Before ? number + " " + stem : stem + " " + number;
            }
            string proposed = stem + (o.Extension || directory ? "" : extension);
            rows[i] = new Row(path, name, proposed,
                problem ?? (string.Equals(name, proposed, StringComparison.Ordinal)
                    ? null : ShellActions.RenameProblem(proposed)));
        }

        // Paths that are vacated by this plan do not count as taken, which lets chains and swaps
        // through.
        var changing = new HashSet<string>(
            rows.Where(r => r.Changes).Select(r => r.Path.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);
        // Grouping is case-insensitive because Windows names are, so "A.txt" and "a.txt" in one
        // folder clash.
        var wouldCollide = rows.Where(r => r.Problem == null)
            .GroupBy(r => Target(r), StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool refused;
        do
        {
            refused = false;
            for (int i = 0; i < rows.Length; i++)
            {
                var r = rows[i];
                if (!r.Changes) continue;
                string target = Target(r);
                if (wouldCollide.Contains(target))
                    rows[i] = r with { Problem = "Another item would get this name too." };
                else if (!string.Equals(target, r.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    && !changing.Contains(target) && taken(target))
                    rows[i] = r with { Problem = "Something called \"" + r.NewName + "\" is already there." };
                else continue;
                refused = true;
            }
            // A refused row stays put, so its path no longer counts as vacated.
            changing.IntersectWith(rows.Where(r => r.Changes).Select(r => r.Path.TrimEnd('\\')));
        } while (refused);
        return rows;
    }

    public static string Target(Row r)
        => Path.Combine(Path.GetDirectoryName(r.Path.TrimEnd('\\')) ?? "", r.NewName);
}
