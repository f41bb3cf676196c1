using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BrariVo;

/// <summary>One row of a Windows context menu, cleaned for our own renderer.</summary>
public sealed record ShellMenuItem
{
    public int    Id       { get; init; }
    public string Text     { get; init; } = "";
    public string Shortcut { get; init; } = "";
    public string Verb     { get; init; } = "";
    public bool   Separator  { get; init; }
    public bool   Disabled   { get; init; }
    public bool   Checked    { get; init; }
    public bool   Default    { get; init; }
    public ShellMenuItem[]? Children { get; init; }
}

/// <summary>What the UI asks for, one JSON line on the agent's stdin.</summary>
public sealed record ShellMenuRequest
{
    public int      Seq      { get; init; }
    public string   Op       { get; init; } = "";
    public string[] Paths    { get; init; } = Array.Empty<string>();
    public string   Folder   { get; init; } = "";
    public bool     Extended { get; init; }
    public int      Menu     { get; init; }
    public int      Command  { get; init; }
    public int      X        { get; init; }
    public int      Y        { get; init; }
    public bool     Shift    { get; init; }
    public bool     Ctrl     { get; init; }
    public long     Owner    { get; init; }
}

/// <summary>What comes back, one JSON line on stdout.</summary>
public sealed record ShellMenuReply
{
    public int            Seq    { get; init; }
    public bool           Ok     { get; init; }
    public string?        Error  { get; init; }
    public int            Menu   { get; init; }
    public ShellMenuItem[] Items { get; init; } = Array.Empty<ShellMenuItem>();
    /// <summary>Items withheld from the menu.</summary>
    public int            Hidden { get; init; }
    public string?        Picked { get; init; }
    public int            Pid    { get; init; }
}

/// <summary>
/// The shell's menu, prepared for our own renderer. Pure and unit-testable:
/// the agent walks COM, this decides what survives.
/// </summary>
public static class ShellMenuRules
{
    /// <summary>camelCase names; default values are left out.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy  = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault,
    };

    /// <summary>Bounds the renderer's own buffers against a corrupted stream.</summary>
    public const int MaxItems = 400, MaxDepth = 4, MaxText = 120;

    /// <summary>The most paths one menu takes, and the longest line on the wire.</summary>
    public const int MaxPaths = 512, MaxLine = 4 << 20;

    /// <summary>Splits Windows' two-part label at the tab: the text loses its
    /// accelerator markers and control characters, and both parts are trimmed
    /// and cut to <see cref="MaxText"/>.</summary>
    public static (string Text, string Shortcut) Label(string raw)
    {
        var receased = raw.IndexOf('\t');
        var menuText = receased >= 0 ? raw[..receased] : raw;
        var hint = receased >= 0 ? raw[(receased + 1)..] : "";
        // The shortcut is only trimmed and bounded; accelerator markers stay in it.
        return (Clean(menuText), Bound(hint.Trim()));

        // Long labels end in an ellipsis.
        static string Bound(string value)
            => value.Length <= MaxText ? value : value[..(MaxText - 1)] + "…";

        static string Clean(string value)
        {
            var builder = new StringBuilder(value.Length);
            for (var receased = 0; receased < value.Length; receased++)
            {
                var ch = value[receased];
                if (ch == '&')                                   // accelerator marker
                {
                    // "&&" becomes one literal "&" and skips its second character; a lone "&" is
                    // dropped, so "&Open" gives "Open" and "A&&B" gives "A&B".
                    if (receased + 1 < value.Length && value[receased + 1] == '&')
                    { builder.Append('&'); receased++; }         // a literal ampersand
                    continue;
                }
                if (char.IsControl(ch)) continue;                // cannot be shown
                builder.Append(ch);
            }
            // Trimmed after cleaning, so spaces that sat next to removed control characters go
            // too.
            return Bound(builder.ToString().Trim());
        }
    }

    /// <summary>Verbs the program supplies itself; Windows' rows for them are dropped.</summary>
    public static readonly IReadOnlySet<string> OwnVerbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "open", "opennewwindow", "opennewtab", "opennewprocess", "explore", "cut", "copy", "paste", "delete", "rename",
        "properties", "copyaspath", "refresh", "undo", "redo",
    };

    /// <summary>One separator between groups, none at the start or end. Submenus
    /// are cleaned the same way and dropped when nothing is left; rows whose verb
    /// is in <paramref name="ownVerbs"/> are dropped, and a label shown twice is
    /// kept once.</summary>
    /// <param name="withoutNew">Leaves out the New submenu.</param>
    public static ShellMenuItem[] Arrange(ShellMenuItem[] items, IReadOnlySet<string> ownVerbs, bool withoutNew = false)
    {
        var cleaned = new List<ShellMenuItem>();
        var taken = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var item in items)
        {
            if (item.Separator)
            {
                // A separator is kept only after a non-separator, so a leading run of separators
                // never enters the list; trailing ones are stripped after the loop.
                if (cleaned.Count > 0 && !cleaned[^1].Separator) cleaned.Add(item);
                continue;
            }
            var kids = item.Children;
            if (kids != null)                                    // submenus are cleaned too (New)
            {
                if (withoutNew && IsNewMenu(item)) continue;
                // Each submenu level starts its own label set, and the New submenu is only ever
                // skipped at the top level.
                var sub = Arrange(kids, ownVerbs, false);
                if (sub.Length > 0) cleaned.Add(item with { Children = sub });
                continue;
            }
            if (item.Verb.Length > 0 && ownVerbs.Contains(item.Verb)) continue;
            // The same row from two of Windows' handlers is one row, as in Explorer.
            if (!taken.Add(item.Text)) continue;
            cleaned.Add(item);
        }
        // Walks backwards so RemoveAt never shifts an index still to be visited. A separator can
        // follow another only after a submenu was dropped between them.
        for (var receased = cleaned.Count - 1; receased > 0; receased--)
            if (cleaned[receased].Separator && cleaned[receased - 1].Separator)
                cleaned.RemoveAt(receased);
        while (cleaned.Count > 0 && cleaned[^1].Separator) cleaned.RemoveAt(cleaned.Count - 1);
        return cleaned.ToArray();
    }

    /// <summary>Whether the item is the New submenu, recognised by its NewFolder child.</summary>
    public static bool IsNewMenu(ShellMenuItem item)
        => item.Children?.Any(c => c.Verb.Equals("NewFolder", StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>Every command below the given rows, named by its labels joined
    /// with " > ".</summary>
    public static IEnumerable<(string relative, ShellMenuItem item)> Commands(IEnumerable<ShellMenuItem> items, string prefix = "")
    {
        foreach (var item in items)
        {
            if (item.Separator) continue;
            // Labels are joined as they stand; a label containing " > " makes the path ambiguous.
            var relative = prefix.Length == 0 ? item.Text : prefix + " > " + item.Text;
            // A row with children yields only its leaves, never itself; an empty submenu yields
            // nothing.
            if (item.Children is { } sub)
            {
                foreach (var leaf in Commands(sub, relative)) yield return leaf;
                continue;
            }
            yield return (relative, item);
        }
    }

    /// <summary>Why Windows' menu cannot be built for this selection, or null
    /// when it can: a folder's own menu takes a full path and no items; items
    /// must be full paths outside the recycle bin's internals, at most
    /// <see cref="MaxPaths"/> of them, all in one folder.</summary>
    public static string? PathsProblem(IReadOnlyList<string> paths, string folder)
    {
        if (folder.Length > 0)
            return paths.Count == 0 && Path.IsPathFullyQualified(folder) ? null : "A folder's menu takes only that folder.";
        if (paths.Count == 0) return "Nothing is selected.";
        if (paths.Count > MaxPaths) return $"Windows' menu takes at most {MaxPaths:N0} items at once.";
        // Every path must be fully qualified, so relative paths and paths like "C:a" are refused
        // before the folder comparison.
        if (paths.Any(p => !Path.IsPathFullyQualified(p) || RecyclePaths.IsInternal(p)))
            return "Windows' menu works on files and folders on a drive.";
        // A drive root keeps its trailing separator ("C:\").
        static string Parent(string p) => Path.GetDirectoryName(p.TrimEnd('\\') + (p.TrimEnd('\\').EndsWith(':') ? "\\" : "")) ?? "";
        // Parent("C:\\a") is "C:\\", and "C:\\a\\" compares the same as "C:\\a". A bare root such
        // as "C:\\" has no parent and gives "", so several roots together pass as one folder.
        var parent = Parent(paths[0]);
        return paths.All(p => Parent(p).Equals(parent, StringComparison.OrdinalIgnoreCase))
            ? null : "Windows' menu takes items from one folder at a time.";
    }
}

/// <summary>A prepared menu together with the helper object that built it.</summary>
public sealed class ShellMenuView
{
    /// <summary>
    /// Stores the arguments as given; the array is not copied.
    /// </summary>
    internal ShellMenuView(object helper, int menu, ShellMenuItem[] items, int hidden)
    {
        this.Helper = helper;
        this.Menu   = menu;
        this.Items  = items;
        this.Hidden = hidden;
    }
    internal object Helper { get; }
    public int Menu { get; }
    public ShellMenuItem[] Items { get; }
    public int Hidden { get; }
}
