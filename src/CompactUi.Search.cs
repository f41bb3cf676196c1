using System;
using System.IO;
using System.Linq;
using ImGuiNET;
using System.Numerics;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// Opens Files here as a query with the folder and query text, or edits
    /// the query already open, and puts the caret in its box.
    void OpenAddressSearch(PanelState p, string folder, string query)
    {
        if (p.FilesLocation.IsQuery)
        {
            var queryState = QueryOf(p);
            // An open query keeps its other settings; only the text and folder change, and the
            // search is forced to be recursive.
            ApplyQueryDefinition(p, queryState, queryState.Definition with { Query = query, Folder = folder, Recursive = true });
        }
        else
        {
            var definition = new SearchDefinition(query, folder, true, SearchKind.Both, SearchDateMode.Any,
                null, null, SearchSort.Modified, true);
            BrowseTo(p, FilesLocation.ForQuery(definition), true);
        }
        // The query state is read again after browsing, since BrowseTo may have replaced it with a
        // new query tab.
        var queryTab = QueryOf(p);
        queryTab.Focus = true; queryTab.CaretToEnd = true;
        focusedPanel = p.Id;
    }

    /// What you typed, as a full path: null for nothing or This PC. A leading
    /// ~ becomes the profile and anything relative resolves against the
    /// folder the panel is on.
    public static string? ResolveAddress(string typed, string current, string? home)
    {
        // Whitespace is trimmed on both sides of the quotes, so a pasted value like  "C:\x"
        // resolves to C:\x.
        string text = Environment.ExpandEnvironmentVariables(typed.Trim().Trim('"').Trim());
        if (text.Length == 0 || text.Equals("This PC", StringComparison.OrdinalIgnoreCase)) return null;
        // Only a bare ~ or ~ followed by a separator counts as home, so "~foo" stays a relative
        // name.
        if (text == "~" || text.StartsWith("~\\", StringComparison.Ordinal)
            || text.StartsWith("~/", StringComparison.Ordinal))
            text = home + text[1..];
        if (!Paths.Rooted(text) && current.Length > 0)
            text = Paths.Join(current, [text]);
        try
        {
            return Paths.Full(text);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // When a path cannot be normalised, the text is returned unchanged, so the caller
            // reports it as not found instead of failing.
            return text;
        }
    }
}
