using System.IO;
using System.Numerics;
using System.Text.Json.Nodes;
using ImGuiNET;

namespace BrariVo;

// Pieces the decompiled halves call but lost on the way: local functions that became free names,
// small lists the editors offer, and the checks a client's workspace goes through.
public sealed partial class CompactUi
{
    /// <summary>Extensions Windows runs as programs rather than opening in one.</summary>
    static readonly HashSet<string> Runnable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".msi", ".ps1", ".vbs", ".scr", ".pif",
    };

    /// <summary>The recipe step kinds the editor adds, in the order its list shows them.</summary>
    static readonly string[] EditorSteps = RecipeVocabulary.Steps.Select(s => s.Name).ToArray();

    /// <summary>What each step kind is called in the editor's list.</summary>
    static readonly string[] EditorStepNames = EditorSteps.Select(kind => kind switch
    {
        "where" => "Filter rows",
        "group" => "Group",
        "sort" => "Sort",
        "top" => "Keep first",
        "compute" => "Compute a column",
        "columns" => "Choose columns",
        _ => kind,
    }).ToArray();

    /// <summary>The formula functions the editor can insert, by name.</summary>
    static readonly string[] EditorFunctions = RecipeFormula.Functions.Select(f => f.Name).ToArray();

    /// <summary>A recipe value as the editor's summaries read it: text as it is, anything else as JSON.</summary>
    static string E(JsonNode? node) => node switch
    {
        null => "…",
        JsonValue value when value.TryGetValue(out string? text) => text ?? "…",
        _ => node.ToJsonString(),
    };

    /// <summary>One scan depth in the map folder menu: choosing it rescans the map at that depth.</summary>
    void ScanModeItem(MapScanMode mode, string label, bool selected)
    {
        var tab = ActiveTab;
        if (ImGui.MenuItem(label, "", selected) && !selected && tab.MapPanel is { } map)
        {
            map.ScanMode = mode;
            SaveLayout();
            Run(() => session.ActivateMapAsync(tab, true));
        }
        Record("map.scan." + mode);
    }

    /// <summary>A row of text that can be chosen, kept apart from others of the same text by its index.</summary>
    void SelectableText(string text, bool selected, int index, bool spanColumns)
    {
        ImGui.Selectable(text + "##text" + index, selected,
            spanColumns ? ImGuiSelectableFlags.SpanAllColumns : ImGuiSelectableFlags.None);
    }

    /// <summary>Keeps the process a list shows as the map and every list's selection, from a click on its row.</summary>
    void LinkClick(LinkRef link, ProcessEntity process, object id)
    {
        if (Frozen) return;
        SelectProcess(process);
        selectedRef = link;
    }

    /// <summary>The live entity a row stands for when it is clicked.</summary>
    static class LiveValue
    {
        internal static ProcessEntity Identity(ProcessEntity process) => process;
    }

    /// <summary>A folder a client's workspace names must be one a client may read.</summary>
    void McpPath(string? path, string what)
    {
        if (string.IsNullOrEmpty(path)) return;
        try { McpFolder(path, what); }
        catch (McpRefusal refusal) { throw new WorkspaceDefinition.Invalid(what, refusal.Message); }
    }

    /// <summary>A program a client's workspace is about, by its file, goes through the same check.</summary>
    void McpTarget(SpectateTarget? target)
    {
        if (target is { Kind: SpectateKind.Application } app && Path.IsPathFullyQualified(app.Identity))
            McpPath(app.Identity, "program");
    }
}

/// <summary>Renaming a key of a JSON object in place, keeping its position.</summary>
static class JsonObjectRenames
{
    public static void Rename(this JsonObject obj, string from, string to)
    {
        if (from == to || !obj.ContainsKey(from)) return;
        var entries = obj.ToList();
        obj.Clear();
        foreach (var (key, value) in entries)
            obj[key == from ? to : key] = value;
    }
}

public sealed partial class CompactUi
{
    /// <summary>A recipe table's sort as its header shows it: the column index and direction, or none.</summary>
    static (int Column, bool Descending)? RecipeSortChange() =>
        HeaderSort() is { Column: > 0 } sort ? ((int)sort.Column - 1, sort.Descending) : null;

    /// <summary>A reading in its unit, or the given text when there is no reading.</summary>
    internal static string MachineText(MachineUnit unit, double? value, string missing) =>
        value is { } v && double.IsFinite(v) ? MachineText(unit, v) : missing;
}

public sealed partial class CompactUi
{
    /// <summary>
    /// A shortcut just added to a group shows as chosen in every Files panel of this tab that
    /// shows the group, so the eye finds where it landed.
    /// </summary>
    void AnimateFavouriteAddition(string group, string id)
    {
        foreach (var panel in ActiveTab.Panels.Where(p => p.Kind == PanelKind.Files
            && p.FilesLocation.Kind == FilesLocationKind.FavouriteGroup && p.FilesLocation.GroupId == group))
        {
            var view = FilesOf(panel);
            view.FavouriteSelected.Add(id);
        }
        Animated = true;
    }
}

public sealed partial class CompactUi
{
    /// <summary>A path a shortcut may point at: whether it is a folder, and whether anything is there at all.</summary>
    static (string Path, bool Directory, bool Exists) FavouriteTarget(string path)
    {
        try
        {
            if (Directory.Exists(path)) return (path, true, true);
            return (path, false, File.Exists(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return (path, false, false);
        }
    }
}
