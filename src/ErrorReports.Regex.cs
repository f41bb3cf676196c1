/*
 * Supplies the bodies of five private Regex accessors of ErrorReports, each returning what
 * GeneratedRegexAttribute.For gives for the ErrorReports type and that method's own name.
 */
using System.Text.RegularExpressions;

namespace BrariVo;

// The bodies that .NET's regex generator writes for ErrorReports' [GeneratedRegex] methods.
public static partial class ErrorReports
{
    /// <summary>
    /// Each name comes from nameof, so renaming a method changes the name it passes along with it.
    /// </summary>
    private static partial Regex SourceFrame() => GeneratedRegexAttribute.For(typeof(ErrorReports), nameof(SourceFrame));
    private static partial Regex QuotedPath() => GeneratedRegexAttribute.For(typeof(ErrorReports), nameof(QuotedPath));
    private static partial Regex DrivePath() => GeneratedRegexAttribute.For(typeof(ErrorReports), nameof(DrivePath));
    private static partial Regex UncPath() => GeneratedRegexAttribute.For(typeof(ErrorReports), nameof(UncPath));
    private static partial Regex FaultingProcess() => GeneratedRegexAttribute.For(typeof(ErrorReports), nameof(FaultingProcess));
}
