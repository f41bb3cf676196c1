using System.Globalization;

namespace BrariVo;

/// <summary>Formula columns: turns a sentence of plain words into a number, a piece of text, or a yes-or-no per row.
/// A sentence is written against the other columns by name, and is checked before it is ever run, so a mistake says
/// what was wrong and which name was meant rather than producing a wrong number. It performs nothing: reading a
/// column, laying one out, and choosing what to show are left to the caller.
///
/// The operators, the tests, and the small set of named functions are what a person writes against a recipe's
/// columns. A value that is not known stays unknown through every step that reads it.</summary>
public static class RecipeFormula
{
    /// <summary>The most characters a sentence is allowed.</summary>
    public const int Length = 256;

    /// <summary>The most workings a sentence may be broken into, so a person cannot make an evaluation answer slowly.</summary>
    public const int Nodes = 64;

    /// <summary>How deeply a bracket may be opened inside another.</summary>
    public const int Depth = 16;

    /// <summary>The shapes a sentence answers with.</summary>
    public enum Kind { Number, Text, Bool, Time }

    /// <summary>A sentence that passed every check.</summary>
    public sealed record Compiled(Kind Kind, Func<object?[], DateTime, object?> Evaluate, string[] Uses);

    /// <summary>Checks a sentence and prepares it against a recipe's columns, reporting a <c>problem</c> when it is not
    /// a sentence the reading could give.
    ///
    /// Everything about a sentence that can be known in advance is known here: every name resolves to a column, no two
    /// parts are joined in a way that cannot be meant, and a value that is missing is answered as unknown rather than
    /// as zero.</summary>
    public static Compiled? Compile(string? text, IReadOnlyList<RecipeColumn> columns, out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(text)) { problem = "The formula is empty."; return null; }
        if (text.Length > Length) { problem = $"A formula is at most {Length} characters."; return null; }

        try
        {
            var reader = new Reader(text, columns);
            var root = reader.Expression(0);
            // Only one comparison is read per level, so "a < b < c" leaves "< c" unread and is
            // reported here rather than silently dropped.
            if (!reader.AtEnd) throw new FormulaException($"Unexpected \"{reader.Rest}\".");
            // Evaluate takes the row's values in column order, the same order as the columns given
            // here, and the time that age() counts from.
            var evaluate = root.Run;
            // Uses holds each column name once, in lower case, however often the sentence repeats
            // it.
            return new Compiled(root.Kind, evaluate, [.. reader.Uses]);
        }
        catch (FormulaException wrong)
        {
            problem = wrong.Message;
            return null;
        }
    }

    private static void Need(Node node, Kind kind, string what)
    {
        if (node.Kind != kind)
            throw new FormulaException($"{what} takes {Article(kind)}, not {Article(node.Kind)}.");
    }

    /// <summary>A mistake the reader found, in words that name what was wrong rather than where in the code it caught it.</summary>
    private sealed class FormulaException(string message) : Exception(message);

    /// <summary>One part of a sentence, with the kind of value it answers with and how to read it from a row.</summary>
    private sealed record Node(Kind Kind, Func<object?[], DateTime, object?> Run);

    /// <summary>Reads a sentence by recursive descent over one string.</summary>
    private sealed class Reader
    {
        private readonly string text;
        private readonly IReadOnlyList<RecipeColumn> columns;
        public readonly HashSet<string> Uses = new(StringComparer.Ordinal);
        private int at, nodes;

        public Reader(string text, IReadOnlyList<RecipeColumn> columns) { this.text = text; this.columns = columns; }

        public bool AtEnd { get { Skip(); return at >= text.Length; } }
        /// <summary>
        /// At most 24 characters are quoted, followed by an ellipsis, so a long tail does not swamp
        /// the message.
        /// </summary>
        public string Rest => text[at..].Length <= 24 ? text[at..] : text[at..(at + 24)] + "…";

        private void Skip()
        {
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        }

        /// <summary>Takes a word only where it ends there, so that <c>and</c> is taken from <c>and then this</c> and
        /// not from the start of <c>android</c>, while <c>&gt;=</c> is still taken before <c>&gt;</c>.</summary>
        private bool Take(string token)
        {
            Skip();
            // Case is ignored, so "AND", "Or" and "gb" are taken the same as their lower-case
            // forms.
            if (string.Compare(text, at, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            // The word-boundary test applies only to tokens that begin with a letter; symbols such
            // as ">=" and "%" are taken wherever they appear.
            if (char.IsAsciiLetter(token[0])
                && at + token.Length < text.Length
                && (char.IsAsciiLetterOrDigit(text[at + token.Length]) || text[at + token.Length] == '_'))
                return false;
            at += token.Length;
            return true;
        }

        private Node Count(Node node)
        {
            // Every node made through Count adds one part, including literals, column reads and
            // calls. Brackets add none, so "(((x)))" counts as one part.
            if (++nodes > Nodes) throw new FormulaException($"A formula has at most {Nodes} parts.");
            return node;
        }

        // Each rung reads the ones above it and joins what they found, lowest first, so that `gpu > 90 or capped`
        // is two yes-or-nos joined rather than a yes-or-no compared to a word.

        public Node Expression(int depth)
        {
            // Depth rises by one for each bracket and for each function argument list, so
            // "round(abs((x)))" reaches depth 3.
            if (depth > Depth) throw new FormulaException($"A formula nests at most {Depth} deep.");

            var left = And(depth);
            while (Take("or"))
            {
                var right = And(depth);
                // Both sides are checked only after the right side is read, so an error names the
                // operator and not the position where the reading stopped.
                Need(left, Kind.Bool, "or");
                Need(right, Kind.Bool, "or");
                var l = left.Run;
                var r = right.Run;
                left = Count(new(Kind.Bool, (c, n) =>
                    (l(c, n) is bool a && r(c, n) is bool b) ? (object?)(a || b) : null));
            }
            return left;
        }

        private Node And(int depth)
        {
            var left = Not(depth);
            while (Take("and"))
            {
                var right = Not(depth);
                Need(left, Kind.Bool, "and");
                Need(right, Kind.Bool, "and");
                var l = left.Run;
                var r = right.Run;
                left = Count(new(Kind.Bool, (c, n) =>
                    (l(c, n) is bool a && r(c, n) is bool b) ? (object?)(a && b) : null));
            }
            return left;
        }

        private Node Not(int depth)
        {
            // Not calls itself, so "not not x" reads as x, with each "not" counted as a part.
            if (!Take("not")) return Compare(depth);

            var inner = Not(depth);
            Need(inner, Kind.Bool, "not");
            var run = inner.Run;
            return Count(new(Kind.Bool, (c, n) => run(c, n) is bool flag ? (object?)!flag : null));
        }

        private Node Compare(int depth)
        {
            var left = Sum(depth);
            // Longer operators come first so "<=" is not read as "<" followed by "=", and "==" is
            // not read as "=" twice. "=" and "==" mean the same thing.
            foreach (var op in (string[])["<=", ">=", "!=", "==", "=", "<", ">"])
                if (Take(op))
                {
                    var right = Sum(depth);
                    if (left.Kind != right.Kind)
                        throw new FormulaException($"{op} compares a {Name(left.Kind)} with a {Name(right.Kind)}.");
                    // true and false can only be tested for equality; "<" and ">" on them are
                    // refused here, never at run time.
                    if (left.Kind == Kind.Bool && op is not ("=" or "==" or "!="))
                        throw new FormulaException($"{op} does not order true and false.");

                    var l = left.Run;
                    var r = right.Run;
                    return Count(new(Kind.Bool, (c, n) =>
                    {
                        var (a, b) = (l(c, n), r(c, n));
                        // An unknown on either side makes the comparison unknown rather than
                        // false.
                        return a is null || b is null ? null : (object?)Holds(op, Order(a, b));
                    }));
                }
            return left;
        }

        private static bool Holds(string op, int order) => op switch
        {
            "<" => order < 0, "<=" => order <= 0, ">" => order > 0, ">=" => order >= 0, "!=" => order != 0, _ => order == 0,
        };

        /// <summary>Orders two answers of the same kind the way their values order; answers that cannot be ordered
        /// count as equal.</summary>
        private static int Order(object a, object b) => (a, b) switch
        {
            (double x, double y) => x.CompareTo(y),
            (string x, string y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase),
            (DateTime x, DateTime y) => x.CompareTo(y),
            (bool x, bool y) => x.CompareTo(y),
            _ => 0,
        };

        private Node Sum(int depth)
        {
            var left = Product(depth);
            while (true)
            {
                var add = Take("+");
                if (!add && !Take("-")) return left;

                var right = Product(depth);
                var l = left.Run;
                var r = right.Run;
                // "+" joins text only when both sides are text. A number added to text falls
                // through and is refused as a number operation.
                if (add && left.Kind == Kind.Text && right.Kind == Kind.Text)
                    left = Count(new(Kind.Text, (c, n) => l(c, n) is string a && r(c, n) is string b ? (object?)(a + b) : null));
                else
                {
                    Need(left, Kind.Number, add ? "+" : "-");
                    Need(right, Kind.Number, add ? "+" : "-");
                    left = add
                        ? Count(new(Kind.Number, (c, n) => l(c, n) is double a && r(c, n) is double b ? (object?)(a + b) : null))
                        : Count(new(Kind.Number, (c, n) => l(c, n) is double a && r(c, n) is double b ? (object?)(a - b) : null));
                }
            }
        }

        private Node Product(int depth)
        {
            var left = Unary(depth);
            while (true)
            {
                var times = Take("*");
                if (!times && !Take("/")) return left;

                var right = Unary(depth);
                Need(left, Kind.Number, times ? "*" : "/");
                Need(right, Kind.Number, times ? "*" : "/");
                var l = left.Run;
                var r = right.Run;
                left = times
                    ? Count(new(Kind.Number, (c, n) => l(c, n) is double a && r(c, n) is double b ? (object?)(a * b) : null))
                    : Count(new(Kind.Number, (c, n) => l(c, n) is double a && r(c, n) is double b && b != 0 ? (object?)(a / b) : null));
            }
        }

        private Node Unary(int depth)
        {
            // Minus at this rung is a sign. Sum has already taken any minus that joins two values,
            // so "a - -b" is a minus sign applied to b.
            if (!Take("-")) return Value(depth);

            var inner = Unary(depth);
            Need(inner, Kind.Number, "-");
            var run = inner.Run;
            return Count(new(Kind.Number, (c, n) => run(c, n) is double x ? (object?)(-x) : null));
        }

        private Node Value(int depth)
        {
            Skip();
            if (at >= text.Length) throw new FormulaException("The formula ends too soon.");
            var start = at;
            var first = text[at];

            if (first == '(')
            {
                at++;
                var inner = Expression(depth + 1);
                // Reaching the end of the text without a ")" also lands here.
                if (!Take(")")) throw new FormulaException("A ( has no ). ");
                return inner;
            }
            if (first is '"' or '\'')
            {
                // There are no escapes; the text ends at the next quote of the same kind, so 'say
                // "hi"' keeps its inner double quotes.
                var close = text.IndexOf(first, at + 1);
                if (close < 0) throw new FormulaException("A text has no closing quote.");
                var value = text[(at + 1)..close];
                at = close + 1;
                return Count(new(Kind.Text, (_, _) => value));
            }
            if (char.IsAsciiDigit(first) || first == '.')
            {
                while (at < text.Length && (char.IsAsciiDigit(text[at]) || text[at] == '.')) at++;
                var token = text[start..at];
                // Digits and dots are gathered without checking their shape, so "1.2.3" is
                // collected whole and then refused by the parse.
                if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    throw new FormulaException($"\"{token}\" is not a number.");

                // A unit written beside a number scales it to bytes; a percent sign leaves it as it is.
                (string Unit, double Size)[] units = [("TB", 1099511627776), ("GB", 1073741824), ("MB", 1048576), ("KB", 1024), ("%", 1)];
                // The first matching unit wins, and letter units need a word boundary, so "2GB"
                // gives 2147483648, "2gbx" takes no unit and leaves "gbx" unread, and "50%" stays
                // 50.
                foreach (var (unit, size) in units)
                    if (Take(unit))
                    {
                        number *= size;
                        break;
                    }

                var literal = number;
                return Count(new(Kind.Number, (_, _) => literal));
            }
            if (char.IsAsciiLetter(first))
            {
                while (at < text.Length && (char.IsAsciiLetterOrDigit(text[at]) || text[at] == '_')) at++;
                // Names are lowered before lookup, so a column matches only when its own name is
                // stored in lower case.
                var word = text[start..at].ToLowerInvariant();

                // A name and no bracket is a column of the measurement this sentence is read against, whatever it is
                // called and whatever its kind, so that a reading written a year from now needs no new word here.
                if (word is "true" or "false")
                {
                    var yes = word == "true";
                    return Count(new(Kind.Bool, (_, _) => yes));
                }

                // A name directly followed by "(" is always a function, even when a column has the
                // same name.
                if (Take("(")) return Call(word, depth);

                var column = -1;
                for (var i = 0; i < columns.Count; i++)
                    if (columns[i].Name == word) column = i;
                if (column < 0) throw new FormulaException($"No column \"{word}\" here." + Near(word));
                Uses.Add(word);

                // The value is read by position. A row shorter than the column list would fail
                // here at run time, not during checking.
                return Count(new(KindOf(columns[column]), (c, _) => c[column]));
            }
            throw new FormulaException($"Unexpected \"{Rest}\".");
        }

        /// <summary>A small set of named functions, each of which finishes as one of the expressions a person would
        /// otherwise write out by hand, so that a rating reads as what it means rather than as an order of operations.</summary>
        private Node Call(string name, int depth)
        {
            var args = new List<Node>();
            if (!Take(")"))
            {
                // Each argument starts again at the top rung, so a full sentence with or, and and
                // comparisons can be an argument.
                do { args.Add(Expression(depth + 1)); } while (Take(","));
                if (!Take(")")) throw new FormulaException($"{name}( has no ).");
            }

            void Arity(int fewest, int most)
            {
                if (args.Count < fewest || args.Count > most)
                    throw new FormulaException(fewest == most ? $"{name} takes {fewest}." : $"{name} takes {fewest} to {most}.");
            }

            switch (name)
            {
                case "if":
                    Arity(3, 3);
                    Need(args[0], Kind.Bool, "if");
                    if (args[1].Kind != args[2].Kind)
                        throw new FormulaException($"if gives a {Name(args[1].Kind)} or a {Name(args[2].Kind)}; both must be alike.");
                    Func<object?[], DateTime, object?> whether = args[0].Run, then = args[1].Run, otherwise = args[2].Run;
                    // Only the chosen branch runs for a row. An unknown condition gives unknown,
                    // not the else branch.
                    return Count(new(args[1].Kind, (c, n) => whether(c, n) is bool yes ? (yes ? then(c, n) : otherwise(c, n)) : null));
                case "min" or "max":
                    // min and max have no upper limit on arguments; only the part limit bounds
                    // them.
                    if (args.Count < 1) throw new FormulaException($"{name} takes at least one number.");
                    foreach (var arg in args) Need(arg, Kind.Number, name);
                    var runs = args.Select(x => x.Run).ToArray();
                    var least = name == "min";
                    return Count(new(Kind.Number, (c, n) =>
                    {
                        double? reading = null;
                        foreach (var run in runs)
                        {
                            // A single unknown argument makes the whole min or max unknown, for
                            // example max(1, x) is unknown when x is.
                            if (run(c, n) is not double value) return null;
                            reading = reading is { } so_far
                                ? least ? Math.Min(so_far, value) : Math.Max(so_far, value)
                                : value;
                        }
                        return reading;
                    }));
                case "round":
                    Arity(1, 2);
                    Need(args[0], Kind.Number, "round");
                    if (args.Count == 2) Need(args[1], Kind.Number, "round");
                    Func<object?[], DateTime, object?> value0 = args[0].Run,
                        decimals = args.Count == 2 ? args[1].Run : (_, _) => (object?)0.0;
                    return Count(new(Kind.Number, (c, n) =>
                        value0(c, n) is double number && decimals(c, n) is double places
                            ? (object?)Math.Round(number, (int)Math.Clamp(places, 0, 10), MidpointRounding.AwayFromZero)
                            : null));
                case "abs":
                    Arity(1, 1);
                    Need(args[0], Kind.Number, "abs");
                    Func<object?[], DateTime, object?> value1 = args[0].Run;
                    return Count(new(Kind.Number, (c, n) =>
                        value1(c, n) is double number ? (object?)Math.Abs(number) : null));
                case "age":
                    Arity(1, 1);
                    Need(args[0], Kind.Time, "age");
                    Func<object?[], DateTime, object?> value2 = args[0].Run;
                    return Count(new(Kind.Number, (c, n) =>
                        value2(c, n) is DateTime taken ? (object?)Math.Max(0, (n - taken).TotalSeconds) : null));
                case "known":
                    // A reading that was never taken is not the same as one that is false, and telling the two
                    // apart is what this is for.
                    Arity(1, 1);
                    // known accepts a value of any kind and never answers unknown itself.
                    Func<object?[], DateTime, object?> value3 = args[0].Run;
                    return Count(new(Kind.Bool, (c, n) => value3(c, n) is not null));
                case "contains" or "starts" or "ends":
                    Arity(2, 2);
                    Need(args[0], Kind.Text, name);
                    Need(args[1], Kind.Text, name);
                    Func<object?[], DateTime, object?> value4 = args[0].Run, part = args[1].Run;
                    Func<string, string, bool> test = name switch
                    {
                        "contains" => (s, p) => s.Contains(p, StringComparison.OrdinalIgnoreCase),
                        "starts" => (s, p) => s.StartsWith(p, StringComparison.OrdinalIgnoreCase),
                        _ => (s, p) => s.EndsWith(p, StringComparison.OrdinalIgnoreCase),
                    };
                    return Count(new(Kind.Bool, (c, n) =>
                        value4(c, n) is string s && part(c, n) is string p ? (object?)test(s, p) : null));
                case "lower" or "upper":
                    Arity(1, 1);
                    Need(args[0], Kind.Text, name);
                    Func<object?[], DateTime, object?> value5 = args[0].Run;
                    var lower = name == "lower";
                    return Count(new(Kind.Text, (c, n) => value5(c, n) is string s ? (object?)(lower ? s.ToLowerInvariant() : s.ToUpperInvariant()) : null));
                case "len":
                    Arity(1, 1);
                    Need(args[0], Kind.Text, "len");
                    Func<object?[], DateTime, object?> value6 = args[0].Run;
                    return Count(new(Kind.Number, (c, n) => value6(c, n) is string s ? (object?)(double)s.Length : null));
                default:
                    throw new FormulaException($"No function \"{name}\"." + Near(name,
                        ["if", "min", "max", "round", "abs", "age", "known", "contains", "starts", "ends", "lower", "upper", "len"]));
            }
        }

        /// <summary>The closest name to one that was not recognised, offered rather than left to guess at, since a
        /// transposed letter is the commonest way one of these is written.</summary>
        private string Near(string name, IEnumerable<string>? names = null)
        {
            // With no list given, suggestions are taken from the column names as they are stored.
            var choices = (names ?? columns.Select(c => c.Name)).ToArray();
            var closest = choices.OrderBy(n => Distance(name, n)).FirstOrDefault();
            // A suggestion is offered only within max(1, length / 3) edits, so "gpus" (length 4)
            // allows 1 edit and "temprature" (length 10) allows 3.
            return closest is not null && Distance(name, closest) <= Math.Max(1, name.Length / 3) ? $" Did you mean \"{closest}\"?" : "";
        }

        /// <summary>An edit distance in which a transposed pair of letters counts once rather than twice.</summary>
        private static int Distance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (var j = 0; j <= b.Length; j++) d[0, j] = j;
            for (var i = 1; i <= a.Length; i++)
                for (var j = 1; j <= b.Length; j++)
                {
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                    // This lets a swapped neighbouring pair count as one edit, so "gup" is 1 from
                    // "gpu", not 2.
                    if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            return d[a.Length, b.Length];
        }
    }

    /// <summary>
    /// Every column type other than Number and Time is treated as text. No column reads as a
    /// yes-or-no.
    /// </summary>
    public static Kind KindOf(RecipeColumn column) => column.Type switch
    {
        RecipeType.Number => Kind.Number,
        RecipeType.Time => Kind.Time,
        _ => Kind.Text,
    };

    private static string Name(Kind kind) => kind switch
    {
        Kind.Number => "number",
        Kind.Time => "time",
        Kind.Bool => "true or false",
        _ => "text",
    };

    private static string Article(Kind kind) => kind switch
    {
        Kind.Number => "a number",
        Kind.Time => "a time",
        Kind.Bool => "true or false",
        _ => "text",
    };

    /// <summary>The names a sentence may be written against, beside what each is for, so that the writer is not left
    /// to guess.</summary>
    public static readonly (string Name, string Help)[] Functions =
    [
        ("if(condition, then, else)", "then when the condition holds, else otherwise"),
        ("min(a, b, ...) / max(a, b, ...)", "the least or greatest number"),
        ("round(x) / round(x, digits)", "a number rounded"),
        ("abs(x)", "a number without its sign"),
        ("age(time)", "seconds since a time"),
        ("known(x)", "true when the value is known"),
        ("contains(text, part) / starts(text, part) / ends(text, part)", "text tests, ignoring case"),
        ("lower(text) / upper(text) / len(text)", "text in lower or upper case, or its length"),
    ];
}
