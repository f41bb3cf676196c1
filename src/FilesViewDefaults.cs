using System.Globalization;
using System.Text.RegularExpressions;

namespace BrariVo;

/// <summary>
/// The view a new Files pane starts with, and the helpers for the column layouts panes keep: the
/// lines of a Dear ImGui table settings block ("RefScale=13", "Column 0 UserID=0x00000001
/// Width=240 Order=0 Sort=0v"), stored as text.
/// </summary>
public sealed record FilesViewDefaults(int Sort, bool Descending, string Columns, bool Tree, float TreeWidth, FilesViewMode ViewMode, int ItemViewStep = -1)
{
    // The fields of a column line, in the order Dear ImGui reads them; a field out of this order
    // would be skipped.
    private static readonly string[] FieldOrder = ["UserID", "Width", "Weight", "Visible", "Order", "Sort"];
    private static readonly Regex ColumnLine = new(@"^Column[ \t]+(\d+)(.*)$", RegexOptions.CultureInvariant);

    /// <summary>Whether the text is a layout for a table of count columns: at least one column
    /// line, each column at most once and below count, and nothing but known fields and a
    /// reference scale.</summary>
    public static bool ValidColumns(string text, int count)
    {
        if (string.IsNullOrEmpty(text)) return false;
        var seen = new HashSet<int>();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith("RefScale=", StringComparison.Ordinal))
            {
                if (!float.TryParse(line["RefScale=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
                continue;
            }
            if (Parse(line) is not (int index, var fields) || index >= count || !seen.Add(index)) return false;
            if (fields.Any(f => !FieldOrder.Contains(f.Name) || f.Value.Length == 0)) return false;
        }
        return seen.Count > 0;
    }

    /// <summary>The layout without its Visible fields: which columns show is kept apart, in the
    /// shown-columns setting.</summary>
    public static string WithoutVisible(string text) => Regex.Replace(text, @"[ \t]+Visible=\S*", "");

    /// <summary>
    /// The layout with its only sort on column, descending or not, everything else as written; a
    /// column of -1 leaves the text as it is.
    /// </summary>
    public static string WithSort(string text, int column, bool descending)
    {
        if (column < 0) return text;
        var lines = text.Split('\n').Select(line => Regex.Replace(line, @"[ \t]+Sort=\S*", "")).ToList();
        string sort = " Sort=0" + (descending ? "^" : "v");
        int at = lines.FindIndex(line => Parse(line.TrimEnd('\r'))?.Index == column);
        if (at >= 0) lines[at] = lines[at].TrimEnd('\r') + sort;
        else lines.Add("Column " + column + sort);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The layout with a reference scale, so Dear ImGui reads its widths at the size they were
    /// made for: one already there is kept, and widths without one were made at this font size.
    /// </summary>
    public static string WithFontSize(string text, float fontSize) =>
        text.Split('\n').Any(line => line.StartsWith("RefScale=", StringComparison.Ordinal)) ? text
            : "RefScale=" + fontSize.ToString(CultureInfo.InvariantCulture) + (text.Length > 0 ? "\n" + text : "");

    /// <summary>
    /// A layout whose stretching columns (Weight=) are given the fixed widths they have in a pane
    /// this wide: what the fixed, shown columns leave, shared by weight, in the layout's own scale.
    /// Text without weights comes back unchanged.
    /// </summary>
    public static string FixedColumns(string text, float available, float fontSize)
    {
        string[] lines = text.Split('\n');
        var columns = lines.Select(line => Parse(line.TrimEnd('\r'))).ToArray();
        if (!columns.Any(c => c?.Fields.Any(f => f.Name == "Weight") == true)) return text;
        // Widths are kept in the layout's reference scale, the font size they were saved at.
        float refScale = lines.Where(line => line.StartsWith("RefScale=", StringComparison.Ordinal))
            .Select(line => Number(line["RefScale=".Length..].TrimEnd('\r')) ?? 0f).FirstOrDefault(value => value > 0);
        float scale = refScale > 0 && fontSize > 0 ? refScale / fontSize : 1f;
        float room = available * scale, used = 0, weights = 0;
        foreach (var column in columns)
        {
            if (column is not (_, var fields) || Field(fields, "Visible") == "0") continue;
            if (Number(Field(fields, "Width")) is { } width) used += width;
            else if (Number(Field(fields, "Weight")) is { } weight) weights += weight;
        }
        float remaining = Math.Max(0, room - used);
        for (int i = 0; i < lines.Length; i++)
        {
            if (columns[i] is not (_, var fields) || Number(Field(fields, "Weight")) is not { } weight) continue;
            int width = weights > 0 ? (int)Math.Round(remaining * weight / weights) : (int)Math.Round(remaining);
            lines[i] = Regex.Replace(lines[i], @"Weight=\S*", "Width=" + width.ToString(CultureInfo.InvariantCulture));
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// A layout with a line for every column the defaults name: lines given keep their fields, a
    /// missing column takes its default line; a width goes on every line or none, and a display
    /// order on every line or none, each column keeping its default order where that is free and
    /// otherwise taking the lowest free one. Fields are written in the order Dear ImGui reads them.
    /// </summary>
    public static string Completed(string columns, string defaults)
    {
        var others = new List<string>();
        var given = new Dictionary<int, List<(string Name, string Value)>>();
        foreach (string raw in columns.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (Parse(line) is (int index, var fields)) given[index] = fields;
            else if (line.Length > 0) others.Add(line);
        }
        var standard = new Dictionary<int, List<(string Name, string Value)>>();
        foreach (string raw in defaults.Split('\n'))
            if (Parse(raw.TrimEnd('\r')) is (int index, var fields)) standard[index] = fields;

        bool widths = given.Values.Any(f => Field(f, "Width") is not null);
        bool orders = given.Values.Any(f => Field(f, "Order") is not null);
        var taken = new HashSet<int>(given.Values.Select(f => Number(Field(f, "Order"))).OfType<float>().Select(o => (int)o));
        int count = Math.Max(standard.Count == 0 ? 0 : standard.Keys.Max() + 1, given.Count == 0 ? 0 : given.Keys.Max() + 1);
        var result = new List<string>(others);
        for (int i = 0; i < count; i++)
        {
            var standardFields = standard.GetValueOrDefault(i) ?? [];
            List<(string Name, string Value)> fields;
            if (given.TryGetValue(i, out var kept))
            {
                fields = [.. kept];
                if (widths && Field(fields, "Width") is null && Field(fields, "Weight") is null && Field(standardFields, "Width") is { } width)
                    fields.Add(("Width", width));
            }
            else
            {
                fields = [.. standardFields.Where(f => (widths || f.Name != "Width") && f.Name != "Order")];
            }
            if (orders && Field(fields, "Order") is null)
            {
                int order = Number(Field(standardFields, "Order")) is { } wanted && !taken.Contains((int)wanted) ? (int)wanted
                    : Enumerable.Range(0, count + taken.Count + 1).First(o => !taken.Contains(o));
                taken.Add(order);
                fields.Add(("Order", order.ToString(CultureInfo.InvariantCulture)));
            }
            var ordered = fields.OrderBy(f => Array.IndexOf(FieldOrder, f.Name) is var at and >= 0 ? at : FieldOrder.Length);
            result.Add("Column " + i + string.Concat(ordered.Select(f => " " + f.Name + "=" + f.Value)));
        }
        return string.Join("\n", result);
    }

    private static (int Index, List<(string Name, string Value)> Fields)? Parse(string line)
    {
        var match = ColumnLine.Match(line);
        if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int index)) return null;
        var fields = new List<(string Name, string Value)>();
        foreach (string part in match.Groups[2].Value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = part.IndexOf('=');
            fields.Add(equals < 0 ? (part, "") : (part[..equals], part[(equals + 1)..]));
        }
        return (index, fields);
    }

    private static string? Field(List<(string Name, string Value)> fields, string name) =>
        fields.FirstOrDefault(f => f.Name == name).Value;

    private static float? Number(string? value) =>
        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : null;
}
