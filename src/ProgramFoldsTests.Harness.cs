using System.Numerics;
using ImGuiNET;

namespace BrariVo;

// The frames the sort and column checks run their tables in: each in an ImGui context of its own
// with a fixed display, the built-in font, keyboard navigation and no settings file, so nothing
// reaches the caller's.
public static partial class ProgramFoldsTests
{
    private static readonly Vector2 Display = new(1290, 830);

    /// <summary>Makes and enters a context of its own at the given font size.</summary>
    private static unsafe IntPtr NewContext(float font)
    {
        IntPtr context = ImGui.CreateContext();
        ImGui.SetCurrentContext(context);
        var io = ImGui.GetIO();
        io.NativePtr->IniFilename = null;
        io.DisplaySize = Display;
        io.DeltaTime = 1f / 60f;
        // Keyboard navigation is on, as in a window whose panel leaves the keys to ImGui.
        KeyboardNavigation.Apply(io, false);
        UseFont(font);
        return context;
    }

    /// <summary>Rebuilds the current context's atlas with the built-in font at that size.</summary>
    private static unsafe void UseFont(float font)
    {
        var io = ImGui.GetIO();
        io.Fonts.Clear();
        var config = ImGuiNative.ImFontConfig_ImFontConfig();
        config->SizePixels = font;
        io.Fonts.AddFontDefault(config);
        ImGuiNative.ImFontConfig_destroy(config);
        io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
    }

    /// <summary>Whether the table carries a sort; a table that cannot sort has no sort specs at all.</summary>
    private static unsafe bool Sorts(ImGuiTableSortSpecsPtr specs) => specs.NativePtr != null && specs.SpecsCount > 0;

    /// <summary>Whether a sortable table reports its sort as changed since it was last read.</summary>
    private static unsafe bool Dirty(ImGuiTableSortSpecsPtr specs) => specs.NativePtr != null && specs.SpecsDirty;

    /// <summary>
    /// What one table did: the sorts it answered on its own, the sorts a click on its header
    /// asked for (reported, not adopted), which columns it shows and the sort it carries, as a
    /// field (user id minus one) and direction.
    /// </summary>
    private sealed record TableRun(List<(FilterField Field, bool Descending)> Reported,
        List<(FilterField Field, bool Descending)> Refused, bool[] Shown, (FilterField Field, bool Descending)? Sorted);

    /// <summary>
    /// Draws one sortable table for a few frames in a window that keeps settings (or, quiet, one
    /// that keeps none), with its stored settings loaded first when given; then, when click is a
    /// column, clicks that column's header. The list's own sort stays as given throughout.
    /// </summary>
    private static TableRun Table(int columns, ImGuiTableFlags flags, FilterField sort, bool descending, Action setup,
        string? settings, int click, bool quiet)
    {
        IntPtr previous = ImGui.GetCurrentContext();
        IntPtr context = NewContext(13f);
        var reported = new List<(FilterField, bool)>();
        var refused = new List<(FilterField, bool)>();
        var shown = new bool[columns];
        var min = new Vector2[columns];
        var max = new Vector2[columns];
        (FilterField, bool)? sorted = null;
        bool clicked = false, loaded = false;
        var window = CompactUi.LeafFlags(quiet ? null : new PanelState { Kind = PanelKind.List, ListOf = ListMode.Programs });
        try
        {
            void Frame()
            {
                ImGui.NewFrame();
                ImGui.SetNextWindowPos(new Vector2(10, 10));
                ImGui.SetNextWindowSize(new Vector2(1270, 280));
                ImGui.Begin("Programs", window);
                if (!loaded && settings is not null)
                    ImGui.LoadIniSettingsFromMemory(FormattableString.Invariant(
                        $"[Table][0x{ImGui.GetID("table"):X8},{columns}]\nRefScale={ImGui.GetFontSize()}\n{settings}\n"));
                loaded = true;
                if (ImGui.BeginTable("table", columns, flags, new Vector2(0, 150)))
                {
                    setup();
                    if (CompactUi.SortChange(sort, descending) is { } change) (clicked ? refused : reported).Add(change);
                    ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
                    for (int c = 0; c < columns; c++)
                    {
                        shown[c] = (ImGui.TableGetColumnFlags(c) & ImGuiTableColumnFlags.IsEnabled) != 0;
                        if (ImGui.TableSetColumnIndex(c))
                        {
                            ImGui.TableHeader(ImGui.TableGetColumnName(c));
                            min[c] = ImGui.GetItemRectMin();
                            max[c] = ImGui.GetItemRectMax();
                        }
                    }
                    // The sort the table carries is the one it drew with the list's sort, before any
                    // click: a click's sort is asked for, not adopted.
                    var specs = ImGui.TableGetSortSpecs();
                    if (!clicked)
                        sorted = Sorts(specs)
                            ? ((FilterField)(specs.Specs.ColumnUserID - 1), specs.Specs.SortDirection == ImGuiSortDirection.Descending)
                            : null;
                    ImGui.EndTable();
                }
                ImGui.End();
                ImGui.Render();
            }
            for (int i = 0; i < 4; i++) Frame();
            if (click >= 0)
            {
                var io = ImGui.GetIO();
                var at = (min[click] + max[click]) / 2;
                clicked = true;
                io.AddMousePosEvent(at.X, at.Y);
                Frame(); Frame();
                io.AddMouseButtonEvent(0, true);
                Frame();
                io.AddMouseButtonEvent(0, false);
                for (int i = 0; i < 4; i++) Frame();
            }
            return new TableRun(reported, refused, shown, sorted);
        }
        finally
        {
            ImGui.DestroyContext(context);
            ImGui.SetCurrentContext(previous);
        }
    }

    private sealed partial class Beside
    {
        /// <summary>
        /// Draws the table in the current window: its settings are loaded before its first frame,
        /// as its pane loads them, and Shows then reads its header row and the sort it carries.
        /// A sort the table reports as changed is answered.
        /// </summary>
        public void Draw()
        {
            if (frames++ == 0) load?.Invoke(ImGui.GetID(id));
            if (!ImGui.BeginTable(id, columns, flags, new Vector2(0, 80))) return;
            setup();
            Once?.Invoke();
            Once = null;
            var specs = ImGui.TableGetSortSpecs();
            string sort = Sorts(specs)
                ? $"sorted by column {specs.Specs.ColumnUserID} {(specs.Specs.SortDirection == ImGuiSortDirection.Descending ? "descending" : "ascending")}"
                : "";
            if (Dirty(specs))
            {
                Answered.Add(sort);
                specs.SpecsDirty = false;
            }
            Shows = HeaderRow(columns) + (sort.Length > 0 ? "; " + sort : "");
            ImGui.EndTable();
        }
    }

    private sealed partial class ProgramsList
    {
        /// <summary>
        /// A Programs list in a context of its own: its window keeps settings as a Programs
        /// list's window does, with optional windows drawn before and after it, and its first
        /// frames drawn so its header can be measured.
        /// </summary>
        public ProgramsList(ProgramColumn[] stored, FilterField field, bool descending, Action? before, Action? after)
        {
            previous = ImGui.GetCurrentContext();
            context = NewContext(13f);
            Stored = stored;
            Field = field;
            Descending = descending;
            this.before = before;
            this.after = after;
            state = new CompactUi.ProgramColumnState();
            window = CompactUi.LeafFlags(new PanelState { Kind = PanelKind.List, ListOf = ListMode.Programs });
            Shown = new bool[ProgramColumn.Keys.Length];
            min = new Vector2[ProgramColumn.Keys.Length];
            max = new Vector2[ProgramColumn.Keys.Length];
            Scale = 1f;
            KeepSort = true;
            // As the program's table does while frozen: a refused click reloads the stored columns.
            ReloadRefused = true;
            Frames(2);
        }

        /// <summary>The list at another UI scale: its stored widths scaled and the font at that size.</summary>
        public void ScaleTo(float scale, float font)
        {
            Scale = scale;
            ImGui.SetCurrentContext(context);
            UseFont(font);
        }
    }
}
