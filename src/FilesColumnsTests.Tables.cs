using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public static partial class FilesColumnsTests
{
    /// <summary>
    /// The production column setup in a throwaway context, first with the legacy layout loaded:
    /// whether Opens is on with the four defaults and with Opens added, what a header right-click
    /// opens without and with BrariVo's popup helper, and where Name and Size sit and how wide the
    /// first four columns are under the legacy layout.
    /// </summary>
    private static (bool, bool, bool, bool, bool, float, float, int[]) ImGuiTable(string[] original, string[] added)
    {
        return InContext(io =>
        {
            var run = new HeaderRun { shown = original, widths = new int[4], positions = new float[8], io = io };
            Headers(true, ref run);
            for (int i = 0; i < 3; i++) Headers(false, ref run);
            bool opensWithDefaults = run.enabled;
            float nameAt = run.positions[0], sizeAt = run.positions[1];
            int[] widths = [.. run.widths];
            run.shown = added;
            for (int i = 0; i < 3; i++) Headers(false, ref run);
            bool opensAdded = run.enabled;
            var plain = RightClick(ref run);
            run.useHelper = true;
            var helped = RightClick(ref run);
            return (opensWithDefaults, opensAdded, plain.OwnOpened, helped.OwnOpened, helped.OwnVisible, nameAt, sizeAt, widths);
        });
    }

    /// <summary>
    /// A table of the eight Files columns after loading a saved layout the way the Files view does,
    /// with the given columns shown and the pane's sort: each column's left edge and inner width,
    /// zero for a column that does not show.
    /// </summary>
    private static (float[], int[]) LoadedTable(string layout, string[] shown, int sort, bool descending)
    {
        return InContext(io =>
        {
            float[] at = new float[8];
            int[] widths = new int[8];
            for (int frame = 0; frame < 4; frame++)
            {
                ImGui.NewFrame();
                ImGui.SetNextWindowPos(new(10, 10));
                ImGui.SetNextWindowSize(new(620, 280));
                ImGui.Begin("Files");
                if (frame == 0) CompactUi.LoadFilesColumnLayout(ImGui.GetID("files-loaded"), layout, DefaultLayout, sort, descending);
                if (ImGui.BeginTable("files-loaded", 8, CompactUi.FolderTableFlags(FilesColumnSet.Shown(shown, sort)), new(0, 150)))
                {
                    CompactUi.SetupFolderColumns(shown, sort, descending, w => w > 0 ? w : 240);
                    ImGui.TableNextRow(ImGuiTableRowFlags.Headers);
                    for (int i = 0; i < 8; i++)
                    {
                        if (!ImGui.TableSetColumnIndex(i)) continue;
                        widths[i] = (int)MathF.Round(ImGui.GetContentRegionAvail().X);
                        ImGui.TableHeader(ImGui.TableGetColumnName(i));
                        at[i] = ImGui.GetItemRectMin().X;
                    }
                    ImGui.EndTable();
                }
                ImGui.End();
                ImGui.Render();
            }
            return (at, widths);
        });
    }

    /// <summary>
    /// The sort specs the Files table hands on when the saved sort is on Opens, descending: with
    /// Opens hidden and the tristate flags (count and key), after a click on Name there, with Opens
    /// hidden and no tristate, and with Opens shown.
    /// </summary>
    private static (int, int, (int, uint, ImGuiSortDirection), (int, uint, ImGuiSortDirection), (int, uint, ImGuiSortDirection)) FolderTableSorts(string[] original, string[] added)
    {
        return InContext(io =>
        {
            var opens = new Opens();
            var hidden = Headers(original, false, true, "files-test", ref opens);
            for (int i = 0; i < 3; i++) hidden = Headers(original, false, false, "files-test", ref opens);
            var (shownCount, noneKey, _) = hidden;

            io.AddMousePosEvent(opens.nameAt.X, opens.nameAt.Y);
            for (int i = 0; i < 2; i++) Headers(original, false, false, "files-test", ref opens);
            io.AddMouseButtonEvent((int)ImGuiMouseButton.Left, true);
            Headers(original, false, false, "files-test", ref opens);
            io.AddMouseButtonEvent((int)ImGuiMouseButton.Left, false);
            var clicked = Headers(original, false, false, "files-test", ref opens);
            for (int i = 0; i < 2; i++) clicked = Headers(original, false, false, "files-test", ref opens);

            var fallback = Headers(original, true, true, "files-fallback", ref opens);
            for (int i = 0; i < 3; i++) fallback = Headers(original, true, false, "files-fallback", ref opens);

            var after = Headers(added, true, true, "files-after", ref opens);
            for (int i = 0; i < 3; i++) after = Headers(added, true, false, "files-after", ref opens);
            return (shownCount, (int)noneKey, fallback, after, clicked);
        });
    }

    /// <summary>
    /// A long name in a narrow, fixed last column is fitted with an ellipsis without moving the
    /// next item or widening the table, and a double-click on the column's border still fits the
    /// column to the whole name.
    /// </summary>
    private static void FittedCellAutoFit(Action<bool, string> check)
    {
        InContext(io =>
        {
            var metrics = new Metrics { followingItemInPlace = true };
            for (int i = 0; i < 4; i++) SmokeFrame(ref metrics);
            check(metrics.clipped && metrics.followingItemInPlace && metrics.scroll == 0,
                "a fitted cell ends in an ellipsis inside its column and leaves the next item in place");
            io.AddMousePosEvent(metrics.border.X, metrics.border.Y);
            for (int i = 0; i < 2; i++) SmokeFrame(ref metrics);
            for (int click = 0; click < 2; click++)
            {
                io.AddMouseButtonEvent((int)ImGuiMouseButton.Left, true);
                SmokeFrame(ref metrics);
                io.AddMouseButtonEvent((int)ImGuiMouseButton.Left, false);
                SmokeFrame(ref metrics);
            }
            for (int i = 0; i < 4; i++) SmokeFrame(ref metrics);
            check(metrics.width >= metrics.fullWidth - 1 && !metrics.clipped,
                $"a double-click on the border fits the column to the whole name ({metrics.width} of {metrics.fullWidth})");
            return 0;
        });
    }

    // Runs frames in a context of their own, so no test state reaches the caller's context: a fixed
    // display, a built font atlas and no settings file.
    private static unsafe T InContext<T>(Func<ImGuiIOPtr, T> frames)
    {
        var saved = ImGui.GetCurrentContext();
        nint context = ImGui.CreateContext();
        try
        {
            ImGui.SetCurrentContext(context);
            var io = ImGui.GetIO();
            io.NativePtr->IniFilename = null;
            io.DisplaySize = new Vector2(640, 300);
            io.DeltaTime = 1f / 60f;
            io.Fonts.GetTexDataAsRGBA32(out IntPtr _, out int _, out int _);
            return frames(io);
        }
        finally
        {
            ImGui.DestroyContext(context);
            ImGui.SetCurrentContext(saved);
        }
    }
}
