namespace BrariVo;

/// <summary>How the program compares folder paths: ignoring letter case and a trailing
/// separator, as Windows does, so C:\Temp, c:\temp and C:\Temp\ are one folder.</summary>
public static class PathOrder
{
    public static bool Equal(string? first, string? second) =>
        first is { Length: > 0 } && second is { Length: > 0 } &&
        string.Equals(Trimmed(first), Trimmed(second), StringComparison.OrdinalIgnoreCase);

    // A drive root keeps its separator, as Paths.Normalize writes it.
    private static string Trimmed(string path)
    {
        string trimmed = path.TrimEnd('\\', '/');
        return trimmed.EndsWith(':') ? trimmed + "\\" : trimmed;
    }
}
