/*
 * Ranks how well a search word matches a file name, from 0 (best) to 3, with a byte-span form and
 * a string form.
 */
namespace BrariVo;

/// <summary>Exact name, then exact stem, then word start, then substring (lower rank wins).</summary>
public static class NameRank
{
    public const int Ranks = 4;

    public static int Of(ReadOnlySpan<byte> name, int at, int length)
    {
        if (at == 0)
        {
            // Rank 0 means the word is the whole name, or the name minus a single final extension:
            // "report" in "report.txt" ranks 0, but in "report.tar.gz" it ranks 1.
            if (name.Length == length || (name[length] == '.' && name.Slice(length + 1).IndexOf((byte)'.') < 0)) return 0;
            return 1;
        }
        byte previous = name[at - 1];
        // A match after a letter, digit or non-ASCII byte is mid-word (3); after anything else it
        // starts a word (2).
        return char.IsAsciiLetterOrDigit((char)previous) || previous >= 128 ? 3 : 2;
    }

    public static int Of(string name, string word)
    {
        if (word.Length == 0) return 3;
        int at = name.IndexOf(word, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return 3;
        if (at == 0) return name.Length == word.Length || (name[word.Length] == '.' && name.IndexOf('.', word.Length + 1) < 0) ? 0 : 1;
        return char.IsLetterOrDigit(name[at - 1]) ? 3 : 2;
    }
}
