/*
 * Holds the persisted session state: the roots and their exploration folders, navigation history,
 * the orbit camera and the window placement. Load reads workspace.json, falls back to the archived
 * world.json (converting the version-1 world shape), and otherwise starts empty. Normalize runs
 * after loading, before saving and before restoring the camera, so stored values are filtered and
 * clamped each time. A few members lock on the instance so they can run alongside UI code. The
 * window records map each tab to the catalogue tab it came from, and their Normalize rebuilds
 * saved windows against that catalogue with shared caps on windows and tabs.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using ImGuiNET;

namespace BrariVo;

public sealed record RootState(string Root, bool DiskMonitoring, string[] ExplorationFolders);

public sealed class WorkspaceState
{
    public RootState[] Roots { get; set; } = [];
    /// <summary>
    /// This cap is applied both by SetRoot and by Normalize.
    /// </summary>
    public const int MaxRoots = 16;

    public NavigationBookmark[] Navigation { get; set; } = [];
    /// <summary>
    /// A value of -1 means no history entry is selected; Normalize keeps it within -1 and
    /// Navigation.Length - 1.
    /// </summary>
    public int NavigationIndex { get; set; } = -1;
    public int Version { get; set; } = 1;
    public string Root { get; set; } = "";
    public string Focus { get; set; } = "";
    public string SelectedKey { get; set; } = "";
    public string[] ExplorationFolders { get; set; } = [];
    public bool DiskMonitoring { get; set; } = true;
    public bool ProcessMonitoring { get; set; } = true;
    public bool NetworkMonitoring { get; set; } = true;
    public float CameraScale { get; set; } = 125f;
    public float CameraAzimuth { get; set; } = 0.7853982f;
    public float CameraElevation { get; set; } = 0.6108653f;
    /// <summary>
    /// Set by CaptureCamera and by a world import that has coordinates; Normalize clears it when
    /// any pose value is not finite.
    /// </summary>
    public bool HasCamera { get; set; }
    public float CameraX { get; set; }
    public float CameraY { get; set; }
    public float CameraZ { get; set; }
    public int WindowX { get; set; }
    public int WindowY { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>Reads the camera from UI code that owns the renderer, without tearing
    /// the three pose floats across a concurrent reset or save.</summary>
    public void CaptureCamera(CameraState camera)
    { lock (this)
      { HasCamera = true; CameraX = camera.Target.X; CameraY = camera.Target.Y; CameraZ = camera.Target.Z;
        CameraScale = camera.Scale; CameraAzimuth = camera.Azimuth; CameraElevation = camera.Elevation; } }

    /// <summary>A self-consistent value copy for autosave serialization.</summary>
    internal WorkspaceState Copy()
    { lock (this)
      { var copy = (WorkspaceState)MemberwiseClone(); copy.Navigation = (NavigationBookmark[])Navigation.Clone();
        // The arrays are cloned shallowly, so the copy can be serialized while the live arrays are
        // replaced, but their elements are shared with the live state.
        copy.ExplorationFolders = (string[])ExplorationFolders.Clone(); copy.Roots = (RootState[])Roots.Clone(); return copy; } }
    public RootState? RootState(string root)
    { lock (this) return Roots.FirstOrDefault(r => r.Root.Equals(root, StringComparison.OrdinalIgnoreCase)); }
    public void ForgetVersion1()
    { lock (this)
      { Root = Focus = SelectedKey = ""; ExplorationFolders = []; DiskMonitoring = true;
        Navigation = []; NavigationIndex = -1; } }
    public void SetRoot(string root, bool monitoring, string[] explorationFolders)
    {
        // Keeps only folders under the root, removes duplicates ignoring case and caps the list at
        // 256. The new entry then replaces any entry for the same root and moves to the front, so
        // with 16 roots already saved, a new one pushes out the last.
        var state = new RootState(root, monitoring,
            explorationFolders.Where(p => Paths.Under(p, root)).Distinct(StringComparer.OrdinalIgnoreCase).Take(256).ToArray());
        Roots = Roots.Where(r => !r.Root.Equals(root, StringComparison.OrdinalIgnoreCase)).Prepend(state).Take(MaxRoots).ToArray();
    }

    public void RestoreCamera(CameraState camera)
    {
        // Normalize runs first so that non-finite values are reset and scale and elevation are
        // clamped before they reach the camera.
        Normalize();
        camera.Target = new(CameraX, CameraY, CameraZ);
        camera.Scale = CameraScale; camera.Azimuth = CameraAzimuth; camera.Elevation = CameraElevation;
    }

    /// <summary>
    /// Reads workspace.json. When it is missing or unreadable, the archived world.json is read
    /// instead and left as it is: either a workspace in this shape, or the version-1 world whose
    /// one folder is the settings' last folder. Anything else starts empty.
    /// </summary>
    public static WorkspaceState Load(string runtime, UserSettings settings)
    {
        // The settings are passed only for world.json, so only that file can be converted from the
        // version-1 world shape.
        var state = Read(Path.Combine(runtime, "workspace.json"), null) ?? Read(Path.Combine(runtime, "world.json"), settings) ?? new WorkspaceState();
        state.Normalize();
        return state;
    }

    static WorkspaceState? Read(string file, UserSettings? settings)
    {
        try
        {
            var text = File.ReadAllText(file);
            using var json = JsonDocument.Parse(text);
            // A JSON root that is not an object, such as an array, is treated as unreadable and
            // the next source is tried.
            if (json.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Only the archive can hold the old world, which names its schema.
            if (settings is not null && json.RootElement.TryGetProperty("SchemaVersion", out _))
                return FromWorld(json.RootElement, settings);
            return JsonSerializer.Deserialize<WorkspaceState>(text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        { return null; }
    }

    /// <summary>
    /// The version-1 world: one folder (the last one the settings opened, else its first disk root),
    /// the folder it was cut to, one switch for all monitoring and the orbit camera. The result
    /// stays version 1, so the session moves the folder into the map and its tab.
    /// </summary>
    static WorkspaceState FromWorld(JsonElement world, UserSettings settings)
    {
        // The helpers turn missing or wrongly typed values into an empty string, null or an empty
        // array, so partial files still convert.
        string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        float? Number(string name) => world.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetSingle(out var n) ? n : null;
        JsonElement[] Items(string name) => world.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Where(i => i.ValueKind == JsonValueKind.Object).ToArray() : [];
        // Uses the settings' last folder when it is non-empty, otherwise the first non-empty Path
        // of an AliasRoots item whose Kind is "disk", otherwise an empty string.
        var root = settings.LastFolder is { Length: > 0 } last ? last
            : Items("AliasRoots").Where(a => Text(a, "Kind") == "disk").Select(a => Text(a, "Path")).FirstOrDefault(p => p.Length > 0) ?? "";
        // Monitoring stays on unless DiskMonitoring is literally false; this one value feeds both
        // disk and process monitoring, and network monitoring keeps its default.
        var monitoring = !(world.TryGetProperty("DiskMonitoring", out var disk) && disk.ValueKind == JsonValueKind.False);
        var state = new WorkspaceState
        {
            Version = 1, Root = root, DiskMonitoring = monitoring, ProcessMonitoring = monitoring,
            Focus = root.Length == 0 ? "" : Items("CutPaths").Select(c => Text(c, "Path")).FirstOrDefault(p => p.Length > 0 && Paths.Under(p, root)) ?? "",
            SelectedKey = world.TryGetProperty("HasSelection", out var selected) && selected.ValueKind == JsonValueKind.True ? Text(world, "SelectedKey") : "",
        };
        // The pose is imported only when all three coordinates are numbers. Scale, RotationX
        // (elevation) and RotationY (azimuth) each override a default on their own.
        if (Number("CameraX") is { } x && Number("CameraY") is { } y && Number("CameraZ") is { } z)
        {
            state.HasCamera = true; state.CameraX = x; state.CameraY = y; state.CameraZ = z;
            state.CameraScale = Number("Scale") ?? state.CameraScale;
            state.CameraElevation = Number("RotationX") ?? state.CameraElevation;
            state.CameraAzimuth = Number("RotationY") ?? state.CameraAzimuth;
        }
        return state;
    }

    public void Save(string runtime)
    {
        Normalize();
        Directory.CreateDirectory(runtime);
        var file = Path.Combine(runtime, "workspace.json"); var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions{WriteIndented = true}));
        // The JSON is written to a .tmp file first and then moved over workspace.json, so the
        // target is replaced by a completely written file.
        File.Move(tmp, file, true);
    }
    void Normalize()
    {
        Root ??= ""; Focus ??= ""; SelectedKey ??= "";
        // Drops entries that are null, have an undefined view, have an empty root or focus, have a
        // focus outside the root, or have a non-finite pose. It then keeps the last 64, so 70
        // valid entries lose the first 6.
        Navigation = (Navigation ?? []).Where(n => n is not null && Enum.IsDefined(n.FilesystemView) && !string.IsNullOrEmpty(n.Root) &&
            !string.IsNullOrEmpty(n.Focus) && Paths.Under(n.Focus, n.Root) && float.IsFinite(n.X) && float.IsFinite(n.Y) &&
            float.IsFinite(n.Z) && float.IsFinite(n.Scale) && float.IsFinite(n.Azimuth) && float.IsFinite(n.Elevation))
            .TakeLast(64).Select(n => n.NormalizeView()).ToArray();
        // The clamp runs after filtering, so an emptied history forces the index back to -1.
        NavigationIndex = Math.Clamp(NavigationIndex, -1, Navigation.Length - 1);
        // If Paths.Normalize throws ArgumentException, the root, focus and selection are all
        // cleared. A focus outside the root falls back to the root itself.
        try { if (Root.Length > 0) { Root = Paths.Normalize(Root);
            Focus = Focus.Length > 0 && Paths.Under(Focus, Root) ? Paths.Normalize(Focus) : Root; } }
        catch (ArgumentException) { Root = Focus = SelectedKey = ""; }
        if (Root.Length == 0) Focus = "";
        // With no root, the list becomes empty, because every folder must lie under the root.
        ExplorationFolders = (ExplorationFolders ?? []).Where(p => !string.IsNullOrWhiteSpace(p) && Root.Length > 0 && Paths.Under(p, Root)).Distinct(StringComparer.OrdinalIgnoreCase).Take(256).ToArray();
        // Each root is normalized and its folders are filtered to that normalized path. Entries
        // that throw are dropped, and roots that match after normalization collapse to the first
        // one.
        Roots = (Roots ?? []).Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Root)).Select(r => {
            try { var normalized = Paths.Normalize(r.Root); return r with { Root = normalized,
                ExplorationFolders = (r.ExplorationFolders ?? []).Where(p => !string.IsNullOrWhiteSpace(p) && Paths.Under(p, normalized)).Distinct(StringComparer.OrdinalIgnoreCase).Take(256).ToArray() }; }
            catch (ArgumentException) { return null; } }).OfType<RootState>().DistinctBy(r => r.Root, StringComparer.OrdinalIgnoreCase).Take(MaxRoots).ToArray();
        // If any pose value is not finite, the whole camera resets to its defaults, not just the
        // bad field.
        if (!float.IsFinite(CameraX) || !float.IsFinite(CameraY) || !float.IsFinite(CameraZ) ||
            !float.IsFinite(CameraScale) || !float.IsFinite(CameraAzimuth) || !float.IsFinite(CameraElevation))
        { HasCamera = false; CameraX = CameraY = CameraZ = 0; CameraScale = 125; CameraAzimuth = MathF.PI / 4; CameraElevation = 0.6108653f; }
        CameraScale = Math.Clamp(CameraScale, 2f, 100000f);
        CameraElevation = Math.Clamp(CameraElevation, 0, MathF.PI / 2);
        WindowWidth = Math.Clamp(WindowWidth, 0, 16000); WindowHeight = Math.Clamp(WindowHeight, 0, 16000);
    }
}

/// <summary>One saved workspace window: its tabs, the catalogue tabs they were
/// copied from, and its placement. The explicit <see cref="Copies"/> ledger marks
/// the tabs this window owns; any other tab is re-read from the catalogue.</summary>
public sealed class WorkspaceWindowRecord
{
    public const int MaxWindows = 8;
    public const int MaxInstances = 12;

    public string Id { get; set; } = WorkspaceLayout.NewId();
    public bool Main { get; set; }
    public List<WorkspaceTab> Workspaces { get; set; } = [];
    /// <summary>
    /// Maps a tab id in this window to the id of the catalogue tab it was copied from.
    /// </summary>
    public Dictionary<string, string> Sources { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> Copies { get; set; } = new(StringComparer.Ordinal);
    public int ActiveWorkspace { get; set; }
    /// <summary>Zero-based layout used by QuickFind's View button.</summary>
    public int QuickFindViewStep { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Maximized { get; set; }

    /// <summary>The id of the catalogue tab a tab was copied from, or empty.</summary>
    public string SourceOf(WorkspaceTab tab) => Sources.GetValueOrDefault(tab.Id, "");

    /// <summary>A new window holding a duplicate of a saved tab, linked to that
    /// tab as its source.</summary>
    internal static WorkspaceWindowRecord FromSaved(WorkspaceTab source)
    {
        // The duplicate is marked as owned in Copies and linked to source.Id in Sources.
        var tab = WorkspaceLayout.Duplicate(source);
        return new()
        { Workspaces = [tab], Copies = [tab.Id], Sources = new() { [tab.Id] = source.Id } };
    }

    internal void SyncTabs()
    {
        // Every current tab becomes owned, and any source links for tabs no longer in the window
        // are removed.
        Copies = Workspaces.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in Sources.Keys.Where(id => !Copies.Contains(id)).ToArray()) Sources.Remove(id);
    }
    internal void RemoveSource(string sourceId)
    { foreach (var id in Sources.Keys.Where(id => Sources[id] == sourceId).ToArray()) Sources.Remove(id); }

    public WorkspaceWindowRecord Copy() => new()
    { Id = Id, Main = Main, ActiveWorkspace = ActiveWorkspace,
        Workspaces = Workspaces.Select(WorkspaceLayout.Clone).ToList(),
        Sources = new(Sources, StringComparer.Ordinal), Copies = new(Copies, StringComparer.Ordinal),
        X = X, Y = Y, Width = Width, Height = Height, Maximized = Maximized,
        QuickFindViewStep = QuickFindViewStep };

    /// <summary>
    /// The input records are changed in place and reused, not copied. Both the 8-window cap and the
    /// 12-tab cap apply across the whole result.
    /// </summary>
    internal static List<WorkspaceWindowRecord> Normalize(IEnumerable<WorkspaceWindowRecord>? records,
        IReadOnlyList<WorkspaceTab> catalogue)
    {
        var result = new List<WorkspaceWindowRecord>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var tabIds = new HashSet<string>(StringComparer.Ordinal);
        int total = 0;
        foreach (var source in (records ?? []).Where(r => r != null).Take(MaxWindows))
        {
            var record = source;
            // Blank ids, ids longer than 32 characters and ids repeated from an earlier window are
            // replaced with new ones.
            if (string.IsNullOrWhiteSpace(record.Id) || record.Id.Length > 32 || !ids.Add(record.Id))
                record.Id = WorkspaceLayout.NewId();
            // Drop source links whose catalogue tab no longer exists.
            record.Sources = (record.Sources ?? []).Where(p => p.Key.Length is > 0 and <= 32 &&
                catalogue.Any(t => t.Id == p.Value)).Take(MaxInstances).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            var clean = new List<WorkspaceTab>();
            foreach (var tab in (record.Workspaces ?? []).Where(t => t != null).Take(MaxInstances - total))
            {
                WorkspaceLayout.Normalize(tab);
                // A tab id already used by an earlier window or tab is dropped.
                if (!tabIds.Add(tab.Id)) continue;
                // A tab missing from Copies is replaced by a clone of the catalogue tab with the
                // same id and linked to it. With no such catalogue tab, it is kept as it is, with
                // no link.
                if (record.Copies?.Contains(tab.Id) != true)
                {
                    var imported = catalogue.FirstOrDefault(t => t.Id == tab.Id);
                    record.Sources.Remove(tab.Id);
                    // A tab this window does not own is taken from the catalogue when it is there.
                    if (imported is not null) { record.Sources[tab.Id] = imported.Id; clean.Add(WorkspaceLayout.Clone(imported)); continue; }
                }
                clean.Add(tab);
            }
            record.Workspaces = clean; total += clean.Count;
            // Zero tabs give an index of 0; such a window is dropped below in any case.
            record.ActiveWorkspace = Math.Clamp(record.ActiveWorkspace, 0, Math.Max(0, clean.Count - 1));
            record.SyncTabs();
            record.Width = Math.Clamp(record.Width, 0, 16384); record.Height = Math.Clamp(record.Height, 0, 16384);
            record.QuickFindViewStep = FileViewGeometry.Normalize(record.QuickFindViewStep);
            record.X = Math.Clamp(record.X, -32768, 32768);
            record.Y = Math.Clamp(record.Y, -32768, 32768);
            // A window left with no tabs is dropped, although its id still counts as used for the
            // windows after it.
            if (clean.Count > 0) result.Add(record);
        }
        return result;
    }
}
