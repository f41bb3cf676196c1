using System.Numerics;

namespace BrariVo;

/// <summary>
/// What one graph draws: its lines (the first is the main one, newest sample last), their labels, a
/// fixed top or none, the unit, the time of the newest sample, the seconds between samples and the
/// two colours. Close to <see cref="MachineGraph"/>, with the samples laid out for drawing.
/// </summary>
public sealed record GraphData(float[][] Lines, string[] Labels, double? Max, MachineUnit Unit, DateTime EndUtc,
    double SampleSeconds, Vector4 Accent, Vector4 Second);

public sealed partial class CompactUi
{
    /// <summary>A Recycle Bin view's rows, what is picked among them and its background build.</summary>
    private sealed class RecycleView
    {
        public RecycleRows Rows = new("", [], new(StringComparer.Ordinal));
        public HashSet<string> Selected { get; } = new(StringComparer.Ordinal);
        public RecycleEntry[]? SelectionSnapshot, ContextItems;
        public string Primary = "", Cursor = "", Anchor = "", Asked = "", Filter = "";
        public Task<RecycleRows>? Pending;
        public CancellationTokenSource? Cancellation;
        // Layout of the last draw, and the row the scroll returns to after a rebuild.
        public int Columns = 1, First, CaptureColumns;
        public float RowHeight, RowTop, ScrollOffset;
        public string? RestoreAnchor;
        // The ImGui context the saved columns were loaded into.
        public nint Context;
        public bool InitialColumns;
    }

    /// <summary>Rows built for one key (revision, filter and sort), with each entry's row by id.</summary>
    private sealed record RecycleRows(string Key, RecycleEntry[] Items, Dictionary<string, int> Indices);

    /// <summary>A size tree's open folders, the root and focus they were opened for, and the rows drawn last.</summary>
    private sealed class SizeTreeState
    {
        public string Root = "", Focus = "";
        public HashSet<string> Open { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<(DiskEntry e, int depth, long parentTotal)> Rows = [];
    }

    /// <summary>A closed folder tab that can be reopened: its workspace, its place in the layout, its view and the address ghost.</summary>
    private sealed record ClosedFolderState(string Workspace, ClosedFolderPanel Layout, FilesView? View, string Ghost);

    /// <summary>A Windows shell menu asked for once per key: the request, and the view and items once it answered.</summary>
    private sealed class PreparedShellMenu
    {
        public required string Key;
        public required Task<ShellMenuView> Request;
        public ShellMenuView? View;
        public ShellMenuItem[] Items = [];
        public string Error = "";
        public bool Ready => View is not null || Error.Length > 0;
    }

    /// <summary>The recipe editor: the panel it edits, what it opened from, the draft and the editor's own state.</summary>
    private sealed class RecipeEditor
    {
        public required string Tab, Panel, Original;
        public required bool OriginalPinned;
        public required RecipeDraft Draft;
        public bool Pinned, TextMode;
        /// <summary>The step shown open, -1 for none; and the kind the Add button adds.</summary>
        public int Step = -1, AddKind;
        /// <summary>The dialog opens on the first frame after the editor is made.</summary>
        public bool Requested = true;
        public Vector2 Viewport, Position, Size;
        /// <summary>The panel the preview draws: never saved, evaluated under RecipePreviewId.</summary>
        public PanelState Preview { get; } = new() { Id = RecipePreviewId, Kind = PanelKind.Custom };
    }

    /// <summary>A drive that answered: its root, the menu label, total and used bytes, and its file system.</summary>
    private sealed record ReadyDrive(string Root, string Label, long Size, long Used, string Format);

    /// <summary>
    /// A New kind Windows makes itself: asked through the folder's New menu at the pointer, then told
    /// apart by its extension among what the folder did not hold before, recorded for undo and landed.
    /// </summary>
    private sealed class NewByWindowsRequest
    {
        public CompactUi ui;
        public string folder;
        public ShellMenuView view;
        public ShellMenuItem item;
        public PanelState? panel;
        public bool rename;
        public (int X, int Y) at;
        public nint owner;
        public string extension;

        internal async Task Invoke()
        {
            var before = Names();
            await ui.ShellMenus.InvokeAsync(view, item.Id, at, false, false, owner);
            var made = Names().Where(path => !before.Contains(path))
                .OrderByDescending(File.GetCreationTimeUtc)
                .FirstOrDefault();
            ui.session.Browser.Refresh(folder);
            if (made is null || ui.disposed) return;
            ui.Jobs?.RecordNew(made);
            ui.session.ReportMessage($"Made {Paths.Name(made)} in {Paths.Name(folder)}.");
            ui.LandNewItem(made, folder, panel, rename);
        }

        // What the folder holds of this kind: files with the extension, or everything when the kind names none.
        HashSet<string> Names() => new(Directory.EnumerateFileSystemEntries(folder)
            .Where(path => extension.Length == 0 || path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase);
    }

    // The shapes the automation side describes tabs and panels in, as JSON objects with these names.
    private sealed record McpTabShape<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12>(T1 id, T2 name, T3 active, T4 template,
        T5 frozen, T6 subject, T7 lens, T8 metric, T9 show_processes, T10 map, T11 panels, T12 layout);

    private sealed record McpPanelShape<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16>(T1 id, T2 kind, T3 mode,
        T4 title, T5 folder, T6 location, T7 query, T8 dirty, T9 filter, T10 follows, T11 filter_follows, T12 app,
        T13 recipe, T14 coverage, T15 pinned, T16 shown);

    private sealed record McpPanelKeyShape<T1, T2, T3, T4>(T1 id, T2 kind, T3 mode, T4 title);
}

/// <summary>The GPU engines a program's load is summed over.</summary>
[Flags]
public enum GpuLoadMask
{
    None = 0,
    Render = 1 << 0,
    Compute = 1 << 1,
    Copy = 1 << 2,
    Decode = 1 << 3,
    Encode = 1 << 4,
    Video = 1 << 5,
    Processing = 1 << 6,
    Any = Render | Compute | Copy | Decode | Encode | Video | Processing,
}

public static class GpuLoadFields
{
    /// <summary>The engines a GPU sort field is about; a field that is no GPU field reads as the render engine.</summary>
    public static GpuLoadMask ToProcessGpuMask(this FilterField field) => field switch
    {
        FilterField.ProcessGpuAny => GpuLoadMask.Any,
        FilterField.ProcessGpuCompute => GpuLoadMask.Compute,
        FilterField.ProcessGpuCopy => GpuLoadMask.Copy,
        FilterField.ProcessGpuDecode => GpuLoadMask.Decode,
        FilterField.ProcessGpuEncode => GpuLoadMask.Encode,
        FilterField.ProcessGpuVideo => GpuLoadMask.Video,
        FilterField.ProcessGpuProcessing => GpuLoadMask.Processing,
        _ => GpuLoadMask.Render,
    };

    /// <summary>The engine kind a GPU engine type names, as the driver reports it ("3D", "Compute_0",
    /// "VideoDecode", …); a type of no kind here is None and counts only towards Any.</summary>
    public static GpuLoadMask EngineMask(string engineType) => engineType switch
    {
        "3D" or "GDI Render" => GpuLoadMask.Render,
        "Copy" => GpuLoadMask.Copy,
        "VideoDecode" => GpuLoadMask.Decode,
        "VideoEncode" => GpuLoadMask.Encode,
        "VideoProcessing" => GpuLoadMask.Processing,
        _ when engineType.StartsWith("Compute", StringComparison.Ordinal) || engineType == "Cuda" => GpuLoadMask.Compute,
        _ when engineType.StartsWith("Graphics", StringComparison.Ordinal) => GpuLoadMask.Render,
        _ when engineType.StartsWith("Video", StringComparison.Ordinal) => GpuLoadMask.Video,
        _ => GpuLoadMask.None,
    };
}
