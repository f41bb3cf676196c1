using ImGuiNET;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

#nullable enable

namespace BrariVo;

internal readonly record struct NewTabOpening(
    bool Rename = false,
    bool ReopenMap = false,
    bool FocusQuery = false,
    bool FocusPath = false,
    bool TraceProgram = false);

// One look for a tab in its strip.
internal static class TabLook {
    public static Vector4 Ink(bool current, bool hover)             => current || hover ? Palette.Primary : Palette.Body;
    public static Vector4 CloseInk(bool hover)                      => hover ? Palette.Primary : Palette.Body;
    public static Vector4 Fill(bool current, bool hover)            => current ? Palette.Card : hover ? Palette.Hover : Palette.Field;

    public static void Draw(ImDrawListPtr draw, Vector2 min, Vector2 max, bool current, bool hover) {
        draw.AddRectFilled(min, max, Palette.U(Fill(current, hover)));
        Bevel.Draw(draw, min, max, current ? Relief.Raised : Relief.Sunken);
    }
}

// An arrangement: a shaped set of panels with a name.
public sealed class WorkspaceArrangement {
    public string Name { get; set; } = "";
    public string Ini { get; set; } = "";
    public HashSet<string> OpenPanels { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The panel set is copied, so edits to the copy never reach the original.
    /// </summary>
    public WorkspaceArrangement Copy() => new() { Name = Name, Ini = Ini, OpenPanels = new(OpenPanels, StringComparer.Ordinal) };
}

public sealed partial class DockWorkspaceSettings {
    /// <summary>The longest dock layout state accepted.</summary>
    public const int MaximumIniLength = 131_072;

    /// <summary>Named arrangements a saved document may hold.</summary>
    public const int MaximumArrangements = 12;

    /// <summary>An independent copy, so a draft layout edit never reaches the live one.</summary>
    public DockWorkspaceSettings Copy() => new() {
        Version = Version,
        ActiveArrangement = ActiveArrangement,
        LayoutIni = LayoutIni,
        OpenPanels = new HashSet<string>(OpenPanels, StringComparer.Ordinal),
        Arrangements = Arrangements.Select(a => a.Copy()).ToList(),
    };

    /// <summary>A copy of this layout.</summary>
    public DockWorkspaceSettings Clone() => Copy();

    /// <summary>Whether <paramref name="value"/> is plausible Dear ImGui docking state.</summary>
    internal static bool ValidIni(string value) => value is not null
        && value.Length <= MaximumIniLength
        && value.IndexOf('\0') < 0
        && (value.Length == 0 || value.Contains("[Docking][Data]", StringComparison.Ordinal));

    public int Version { get; set; } = 1;
    public string ActiveArrangement { get; set; } = "Overview";
    public string LayoutIni { get; set; } = "";
    public HashSet<string> OpenPanels { get; set; } =
        new(PanelIds.Where(static id => id != "performance"), StringComparer.Ordinal);
    public List<WorkspaceArrangement> Arrangements { get; set; } = [];

    public static readonly string[] PanelIds =
        ["map", "processes", "files", "network", "inspector", "spectate", "activity", "sources", "performance"];
}

// Which columns a file view shows, and how each orders. The name column never leaves.
internal static class FilesColumnSet {
    public const int Count = 8;
    public const int OpensColumn = 4;

    public static readonly string[] Keys   =
        ["name", "size", "modified", "type", "opens", "created", "kind", "age"];
    public static readonly string[] Titles =
        ["Name", "Size", "Modified", "Type", "Opens", "Created", "Kind", "Age"];
    public static readonly string[] DefaultShown = Keys[..4];

    public static string[] Normalize(IEnumerable<string>? shown) {
        var keys = shown?.ToHashSet(StringComparer.Ordinal);
        // An empty or null set falls back to the defaults. Otherwise the order always follows Keys
        // and the name column is always included, whatever the input order or duplicates.
        return keys is { Count: > 0 }
            ? Keys.Where(key => key == Keys[0] || keys.Contains(key)).ToArray()
            : DefaultShown.ToArray();
    }

    public static bool Shown(string[] shown, int column) =>
        column == 0 || shown.Contains(Keys[column], StringComparer.Ordinal);

    public static bool DescendingFirst(int column) =>
        column is 1 or 2 or FilesColumnSet.OpensColumn or 5;

    /// <summary>
    /// Clicking the current sort column keeps its direction, which the caller is expected to flip.
    /// A new column starts in its natural direction: size, dates and opens descending, text
    /// ascending.
    /// </summary>
    public static (int Column, bool Descending) Pick(int column, bool descending, int chosen) =>
        (chosen, chosen == column ? descending : DescendingFirst(chosen));

    public static string[] Toggle(string[] shown, int column) {
        // The name column cannot be hidden, so toggling it only normalizes.
        if (column == 0) return Normalize(shown);
        var key = Keys[column];
        return Normalize(Shown(shown, column)
            ? shown.Where(item => item != key)
            : shown.Append(key));
    }

    public static string KindText(string name, bool isDirectory) =>
        isDirectory ? "Folder" : MapLensColors.KindLabels[MapLensColors.KindOf(name)];

    public static string AgeText(DateTime? modifiedUtc, DateTime nowUtc) {
        if (modifiedUtc is not { } when) return "";
        var span = nowUtc - when;
        if (span.TotalMinutes < 1) return "now";
        // Components are used after the total checks, so 90 minutes shows "1 h" and 59 days "1 mo"
        // (59 / 30).
        if (span.TotalHours < 1)   return $"{span.Minutes} min";
        if (span.TotalDays < 1)    return $"{span.Hours} h";
        if (span.Days < 30)        return $"{span.Days} d";
        // Years and months are whole 365- and 30-day blocks: 400 days is "1 y", 364 days "12 mo".
        return span.Days >= 365 ? $"{span.Days / 365} y" : $"{span.Days / 30} mo";
    }

    public static string OpensText(bool isDirectory, FolderUse.Heat? heat) =>
        isDirectory && heat is { } found ? found.Opens.ToString("N0") : "";
}

// A folder's arrangement, and the remembering of them.
public sealed record FolderView(int Step, int Sort, bool Descending) {
    public static FolderView Of(PanelState panel) => new(
        FileViewGeometry.Normalize(panel.ItemViewStep, panel.FilesViewMode),
        panel.SortColumn,
        panel.SortDescending);

    public void ApplyTo(PanelState panel) {
        panel.ItemViewStep = FileViewGeometry.Normalize(Step, FilesViewMode.List);
        // Steps below 3 are the list, others tile sizes. The mode is derived from the step, so
        // Step alone is stored.
        panel.FilesViewMode = panel.ItemViewStep < 3
            ? FilesViewMode.List : FilesViewMode.Tiles;
        panel.SortColumn = Sort;
        panel.SortDescending = Descending;
    }

    public FolderView Normalized() => this with {
        Step = FileViewGeometry.Normalize(Step, FilesViewMode.List),
        Sort = Sort is >= -1 and < FilesColumnSet.Count ? Sort : -1,
    };
}

/// <summary>
/// One remembered folder view, stored under its stable identity rather than in the panels' usual
/// per-panel settings.
/// </summary>
public sealed class FolderViewEntry {
    public string Folder { get; set; } = "";
    public int Step { get; set; }
    public int Sort { get; set; } = -1;
    public bool Descending { get; set; }

    public FolderView View => new(Step, Sort, Descending);

    /// <returns>An independent copy.</returns>
    public FolderViewEntry Copy() => (FolderViewEntry)MemberwiseClone();
}

public static class FolderViews {
    public const int Max = 300;
    public const string ThisPc = "::this-pc";

    /// <summary>The identity a folder is remembered under, or <c>null</c> where it does not apply.</summary>
    public static string? Key(FilesLocation location) => location.Kind switch {
        FilesLocationKind.ThisPC => ThisPc,
        FilesLocationKind.Folder => location.Path is [] ? ThisPc : Paths.Normalize(location.Path),
        _ => null,
    };

    public static FolderView? Find(IReadOnlyList<FolderViewEntry> store, string key) {
        foreach (var e in store)
            if (e.Folder.Equals(key, StringComparison.OrdinalIgnoreCase)) return e.View;
        return null;
    }

    /// <summary>Records <paramref name="view"/> for <paramref name="key"/>, replacing any older
    /// entry and keeping the most recently used first.</summary>
    public static void Remember(List<FolderViewEntry> store, string key, FolderView view) {
        view = view.Normalized();
        // Matching ignores case, as it does in Find and Forget, so keys differing only in case
        // share one entry.
        store.RemoveAll(e => e.Folder.Equals(key, StringComparison.OrdinalIgnoreCase));
        store.Insert(0, new FolderViewEntry {
            Folder = key, Step = view.Step, Sort = view.Sort, Descending = view.Descending,
        });
        // Most recent first, so trimming past Max drops the least recently used folders.
        if (store.Count > Max) store.RemoveRange(Max, store.Count - Max);
    }

    /// <summary>Whether <paramref name="key"/> has a remembered view of its own.</summary>
    public static bool Has(IReadOnlyList<FolderViewEntry> store, string? key) =>
        key is not null && Find(store, key) is not null;

    /// <summary>Forgets what was remembered for <paramref name="key"/>.</summary>
    public static bool Forget(List<FolderViewEntry> store, string key) =>
        store.RemoveAll(e => e.Folder.Equals(key, StringComparison.OrdinalIgnoreCase)) > 0;

    /// <summary>The state one folder's remembering needs between frames — the folder it is showing, and the
    /// arrangement it last left it with.</summary>
    public sealed class Seen {
        public bool Started;
        public string? Key;
        public FolderView? View;
    }

    /// <summary>Forgets the view of the folder a panel is currently showing, so that it opens in the default
    /// arrangement.</summary>
    /// <remarks>
    /// The view set aside before the folder's remembered one applied is restored.
    /// </remarks>
    /// <param name="panel">The panel whose folder concerned.</param>
    /// <param name="seen"><see cref="Seen"/> for <paramref name="panel"/> — the same object that remembering
    ///   threads through every frame, since it is what tells the two apart.</param>
    /// <param name="store">The remembered views, owned by the caller and updated in place.</param>
    /// <returns>Whether the view was forgotten — <see langword="false"/> where the panel shows something with
    /// no stable identity, or nothing was remembered for the folder.</returns>
    public static bool ForgetCurrent(PanelState panel, Seen seen, List<FolderViewEntry> store) {
        var key = Key(panel.FilesLocation);
        if (key is null || !Forget(store, key)) return false;
        // The remembered view is the default meant here, not whatever folder happened to be visited before it:
        // letting it keep applying would put the very view just forgotten straight back. What was set aside
        // is released with it, since no view stands visited.
        if (panel.FilesBaseView is { } basis) { basis.ApplyTo(panel); panel.FilesBaseView = null; }
        // It is committed as the view as it stands, so nothing is then read as the user's own change for
        // remembering to record.
        seen.Started = true;
        seen.Key = key;
        seen.View = FolderView.Of(panel);
        return true;
    }

    /// <summary>The store a restored document provides, cleaned and brought down to its cap.</summary>
    public static List<FolderViewEntry> Normalize(IEnumerable<FolderViewEntry?>? entries) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = new List<FolderViewEntry>();
        foreach (var entry in entries ?? Array.Empty<FolderViewEntry?>()) {
            var key = entry?.Folder;
            // Empty or over-long keys are dropped. On duplicates the first wins, which under
            // Remember's ordering is the most recent.
            if (key is null or { Length: 0 or > 1024 } || !seen.Add(key)) continue;
            var view = entry!.View.Normalized();
            normalized.Add(new() {
                Folder = key, Step = view.Step, Sort = view.Sort, Descending = view.Descending,
            });
            // Entries past the cap are never read, matching Remember's trim.
            if (normalized.Count == Max) break;
        }
        return normalized;
    }

    /// <summary>Keeps a pane's viewing and the remembered folder views agreeing.</summary>
    /// <returns>Whether the settings must be saved again, since the panel's arrangement or the remembered
    /// views changed.</returns>
    public static bool Sync(PanelState panel, Seen seen, List<FolderViewEntry> store, bool enabled) {
        // A freshly created pane that has never been shown carries austere compile-time defaults rather
        // than the real ones, which only load with the persisted pane set: snapshotting now would bury a
        // panel's own saved arrangement under that austere state.
        if (!panel.FilesViewInitialized) return false;
        var key = Key(panel.FilesLocation);
        var current = FolderView.Of(panel);
        var dirty = false;
        if (!enabled) {
            // With remembering off, nothing stays set aside.
            if (panel.FilesBaseView is not null) { panel.FilesBaseView = null; dirty = true; }
        } else if (!seen.Started || !string.Equals(key, seen.Key, StringComparison.OrdinalIgnoreCase)) {
            // Arriving here: apply what is remembered for the folder, or set aside what was there.
            var arriving = key is not null ? Find(store, key) : null;
            if (key is null || arriving is not null) {
                // The set-aside view is taken only once: a panel moving between several remembered
                // folders keeps the view from before the first of them, so leaving to an
                // unremembered folder restores that one.
                if (panel.FilesBaseView is null && arriving != current) {
                    // Set aside only when the arrangement is about to change: arriving in the
                    // arrangement already shown changes nothing and sets nothing aside.
                    panel.FilesBaseView = current;
                    dirty = true;
                }
            }
            if (arriving is not null && arriving != current) { arriving.ApplyTo(panel); dirty = true; }
            else if (key is not null && arriving is null && panel.FilesBaseView is { } basis) {
                basis.ApplyTo(panel); panel.FilesBaseView = null; dirty = true;
            }
        } else if (key is not null && seen.View is { } previous && previous != current) {
            // A change while the folder stays remembers how it was viewed. Remembering is checked
            // against the arrangement seen before, because sorting and layout changes happen while a
            // pane is drawn — by the time the frame ends the pane shows the new one already.
            if (panel.FilesBaseView is null) panel.FilesBaseView = previous;
            Remember(store, key, current);
            dirty = true;
        }
        seen.Started = true;
        seen.Key = key;
        // seen.View is read back after any apply above, so the next frame compares against the
        // arrangement actually shown and not as a user change.
        seen.View = FolderView.Of(panel);
        return dirty;
    }
}

// The browser's tile grid, laid out in groups.
public sealed class GroupedGrid {
    private readonly BrowseEntry[] rows;
    private readonly int[] starts;
    private readonly int[] rowsBefore;

    public GroupedGrid(BrowseEntry[] rows, int[] starts, int columns,
        float rowHeight, float labelHeight) {
        this.rows = rows;
        this.starts = starts;
        Count = rows.Length;
        // At least one column, so the row divisions and the modulo in Column never divide by zero.
        Columns = Math.Max(1, columns);
        RowHeight = rowHeight;
        LabelHeight = labelHeight;
        rowsBefore = new int[starts.Length + 1];
        for (var g = 0; g < starts.Length; g++)
            rowsBefore[g + 1] = rowsBefore[g] + (End(g) - starts[g] + Columns - 1) / Columns;
    }

    public bool IsFor(BrowseEntry[] other) => rows == other;

    public int Count { get; }
    public int Columns { get; }
    public float RowHeight { get; }
    public float LabelHeight { get; }
    public int Groups => starts.Length;
    public int Rows => rowsBefore[^1];

    // Where a group's tiles end: the next group's first index, or the end.
    private int End(int group) => group + 1 >= starts.Length ? Count : starts[group + 1];

    public int GroupOf(int index) {
        var group = 0;
        while (group + 1 < starts.Length && starts[group + 1] <= index) ++group;
        return group;
    }

    // Each group is its own run of rows, wrapped to its own width, which is why a group boundary may
    // leave a part-empty row where it falls.
    public int Row(int index) {
        var group = GroupOf(index);
        return rowsBefore[group] + (index - starts[group]) / Columns;
    }

    public int Column(int index) => (index - starts[GroupOf(index)]) % Columns;

    public float LabelTop(int group, float top0) =>
        top0 + group * LabelHeight + rowsBefore[group] * RowHeight;

    public float Top(int index, float top0) =>
        top0 + (GroupOf(index) + 1) * LabelHeight + Row(index) * RowHeight;

    // The tile some rows away, in the same column where that row has one, else the last tile of the
    // group the row belongs to.
    public int Move(int index, int rows) {
        if (Count == 0) return -1;
        // With no current tile, moving down starts at the first one, and moving up or not moving
        // selects nothing.
        if (index < 0) return rows > 0 ? 0 : -1;
        // The target row is clamped to the grid, so moving past either end lands on the first or
        // last row instead of failing. With no rows, Rows - 1 is -1, but Count == 0 has already
        // returned.
        var row = Math.Clamp(Row(index) + rows, 0, Rows - 1);
        var column = Column(index);
        var group = 0;
        while (group + 1 < starts.Length && rowsBefore[group + 1] <= row) ++group;
        // A short last row in a group has fewer tiles than the column asks for, so the index is
        // capped at the group's last tile.
        return Math.Min(starts[group] + (row - rowsBefore[group]) * Columns + column, End(group) - 1);
    }

    public List<int> Covered(float bandTop, float bandBottom,
        float bandLeft, float bandRight,
        float top0, float left0, float tileWidth, float gap) {
        var covered = new List<int>();
        if (Count == 0 || !float.IsFinite(bandTop) || !float.IsFinite(bandBottom)) return covered;
        var lo = Math.Min(bandTop, bandBottom);
        var hi = Math.Max(bandTop, bandBottom);
        for (var i = 0; i < Count; ++i) {
            var t = Top(i, top0);
            // Only vertical overlap is tested here; a tile whose bottom edge just touches the band
            // top is excluded. The band may be dragged either way, hence lo and hi.
            if (t + RowHeight <= lo || t > hi) continue;
            if (RubberBandSelection.InColumn(Column(i), Columns, left0, tileWidth, gap, bandLeft, bandRight))
                covered.Add(i);
        }
        return covered;
    }
}

// Which copy of the keyboard may act.
internal static class KeyboardNavigation {
    // A panel that acts on shortcuts itself has ImGui's keyboard navigation switched off.
    public static void Apply(ImGuiIOPtr io, bool panelOwnsKeys) {
        if (panelOwnsKeys) {
            // Switching navigation off alone can leave ImGui's nav highlight drawn, so it is
            // hidden as well.
            io.ConfigFlags &= ~ImGuiConfigFlags.NavEnableKeyboard;
            ImGui.SetNavCursorVisible(false);
        } else {
            io.ConfigFlags |= ImGuiConfigFlags.NavEnableKeyboard;
        }
    }

    // Whether the panel's own list shortcuts apply this frame.
    public static bool ListKeysApply(bool filesPane, bool paneOwnsKeys, bool windowFocused, bool wantsText) =>
        filesPane ? paneOwnsKeys : (windowFocused && !wantsText);

    // Whether a key event goes on to ImGui: a plain Tab press is kept from it while the panel owns the keys.
    public static bool GoesToImGui(ImGuiKey key, bool pressed, bool ctrl, bool shift, bool alt, bool panelOwnsKeys) =>
        !(pressed && key == ImGuiKey.Tab && panelOwnsKeys && !ctrl && !alt);
}

// One pane on a shelf, with the size the user gave it.
public readonly record struct ShelfPanel(string Id, float Height, bool Collapsed);
