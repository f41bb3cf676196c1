// Stand-in for text members that net48 lacks: System.Text.Ascii (IsValid, ToLowerInPlace),
// StringSplitOptions.TrimEntries with the string.Split forms that take it, and the [GeneratedRegex]
// attribute, whose partial methods read their pattern back through GeneratedRegexAttribute.For.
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
    static class SplitShims
    {
        private const StringSplitOptions Trim = (StringSplitOptions)2;

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => Trim;
        }

        public static string[] Split(this string text, char separator, StringSplitOptions options) => Split(text, [separator], options);

        public static string[] Split(this string text, char[] separators, StringSplitOptions options)
        {
            var parts = text.Split(separators, options & StringSplitOptions.RemoveEmptyEntries & ~Trim);
            if ((options & Trim) == 0) return parts;
            var trimmed = parts.Select(p => p.Trim());
            return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? [.. trimmed.Where(p => p.Length > 0)] : [.. trimmed];
        }
    }
}
