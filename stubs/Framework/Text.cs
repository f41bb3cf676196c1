// Stand-in for text members that net48 lacks: System.Text.Ascii (IsValid, ToLowerInPlace),
// StringSplitOptions.TrimEntries with the string.Split forms that take it, and the [GeneratedRegex]
// attribute, whose partial methods read their pattern back through GeneratedRegexAttribute.For.
// TrimEntries has a type of its own (TrimmedSplitOptions), so a call that passes it can't bind to
// net48's own string.Split(char[], StringSplitOptions), which throws on the value.
using System.Buffers;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Text
{
    public static class Ascii
    {
        public static bool IsValid(ReadOnlySpan<byte> value)
        {
            foreach (var b in value) if (b > 0x7F) return false;
            return true;
        }

        public static bool IsValid(ReadOnlySpan<char> value)
        {
            foreach (var c in value) if (c > 0x7F) return false;
            return true;
        }

        public static bool IsValid(string value) => IsValid(value.AsSpan());

        public static OperationStatus ToLowerInPlace(Span<byte> value, out int bytesWritten)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] > 0x7F) { bytesWritten = i; return OperationStatus.InvalidData; }
                if (value[i] is >= (byte)'A' and <= (byte)'Z') value[i] += 32;
            }
            bytesWritten = value.Length;
            return OperationStatus.Done;
        }
    }
}

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) : Attribute
    {
        private static readonly ConcurrentDictionary<MethodBase, Regex> made = new();

        public string Pattern { get; } = pattern;
        public RegexOptions Options { get; } = options;

        public static Regex For(Type type, string method) => made.GetOrAdd(
            type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)!,
            m => m.GetCustomAttribute<GeneratedRegexAttribute>() is { } a ? new Regex(a.Pattern, a.Options | RegexOptions.Compiled)
                : throw new InvalidOperationException(method + " has no [GeneratedRegex]."));
    }
}

namespace BrariVo
{
    /// <summary>Split options that include TrimEntries.</summary>
    public readonly struct TrimmedSplitOptions(StringSplitOptions options)
    {
        public StringSplitOptions Options { get; } = options;

        public static TrimmedSplitOptions operator |(StringSplitOptions left, TrimmedSplitOptions right) => new(left | right.Options);

        public static TrimmedSplitOptions operator |(TrimmedSplitOptions left, StringSplitOptions right) => new(left.Options | right);
    }

    static class SplitShims
    {
        private const StringSplitOptions Trim = (StringSplitOptions)2;

        extension(StringSplitOptions)
        {
            public static TrimmedSplitOptions TrimEntries => new(Trim);
        }

        public static string[] Split(this string text, char separator, StringSplitOptions options) => Split(text, [separator], options);

        public static string[] Split(this string text, char separator, TrimmedSplitOptions options) => Split(text, [separator], options.Options);

        public static string[] Split(this string text, char[] separators, TrimmedSplitOptions options) => Split(text, separators, options.Options);

        public static string[] Split(this string text, char[] separators, StringSplitOptions options)
        {
            var parts = text.Split(separators, options & StringSplitOptions.RemoveEmptyEntries & ~Trim);
            if ((options & Trim) == 0) return parts;
            var trimmed = parts.Select(p => p.Trim());
            return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? [.. trimmed.Where(p => p.Length > 0)] : [.. trimmed];
        }
    }
}
