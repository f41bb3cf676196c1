using System.Reflection;

namespace BrariVo;

/// <summary>
/// The build's identity, read once from the assembly, so a log line or a
/// report can be matched to the exact binary.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// The assembly's informational version, with the commit after a '+'
    /// where the build stamped one in; "0.0.0" when there is none.
    /// </summary>
    public static readonly string Informational = typeof(AppVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
        ?.InformationalVersion ?? "0.0.0";

    /// <summary>
    /// The version alone, without the commit: "0.30.0".
    /// </summary>
    public static string Number =>
        Informational.Split('+')[0];

    /// <summary>The commit, or "" when the build didn't stamp one in.</summary>
    public static string Commit
    {
        get
        {
            // Only the first '+' splits; anything after it, including more '+', is the commit.
            var plus = Informational.IndexOf('+');
            return plus >= 0 ? Informational[(plus + 1)..] : "";
        }
    }

    /// <summary>
    /// "0.26.0 (abc1234)" - used for display; "0.26.0" when the commit is
    /// shorter than seven characters or missing.
    /// </summary>
    public static string Display => Commit.Length >= 7
        ? Number + " (" + Commit[..7] + ")"
        : Number;
}
