/*
 * Holds the saved settings of one workspace panel, most of them plain properties. Folder,
 * FavouriteGroupId and FilesLocation share three backing fields, and each setter updates the
 * others so a Files panel points at one place. FilesViewMode and ItemViewStep also update each
 * other. Graph fills its dictionary as places are reached, and Copy gives the clone its own
 * collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ImGuiNET;

namespace BrariVo
{
    /// <summary>
    /// The state of one panel of a workspace tab.
    /// </summary>
    public sealed class PanelState
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public FilterField? ProgramSort { get; set; }
        /// <summary>Whether this panel's program list sorts descending.</summary>
        public bool ProgramSortDescending { get; set; } = true;
        /// <summary>The program list columns of this panel, in the order chosen.</summary>
        public ProgramColumn[] ProgramColumns { get; set; } = Array.Empty<ProgramColumn>();
        public PanelKind Kind { get; set; }
        public PanelScope Scope { get; set; } = PanelScope.MapFolder;
        public bool FollowTab { get; set; } = true;
        public string Link { get; set; } = "";
        public string Follows { get; set; } = "";
        public string[] FilesKinds { get; set; } = Array.Empty<string>();
        public string FilesOpensWith { get; set; } = "";
        public string FilterFollows { get; set; } = "";
        public Dictionary<string, string> Bindings { get; set; } = new Dictionary<string, string>();
        public string Resource { get; set; } = "";
        FilesLocation filesLocation;
        string folder = "";
        public string Folder
        {
            // A Files panel with a stored location shows that location's path only when it is a
            // folder and "" for any other kind. Every other case returns the plain stored string.
            get { return Kind == PanelKind.Files && filesLocation != null
                ? (filesLocation.Kind == FilesLocationKind.Folder ? filesLocation.Path : "")
                : folder; }
            set
            {
                // Null is stored as "". For a Files panel, a non-empty folder replaces the
                // location and clears the group. An empty one does the same only when the current
                // location is a folder or ThisPC, so setting "" on a favourite-group location
                // keeps the group.
                folder = value ?? "";
                // Assigning a folder pins a Files panel to that folder, setting filesLocation directly.
                if (Kind == PanelKind.Files && (folder.Length > 0 || filesLocation?.Kind is FilesLocationKind.Folder or FilesLocationKind.ThisPC))
                { filesLocation = FilesLocation.ForFolder(folder); favouriteGroupId = ""; }
            }
        }
        public MapScanMode ScanMode { get; set; }
        public FilesystemViewMode View { get; set; }
        public SpectateTarget Target { get; set; }
        public FilterQuery Filter { get; set; }
        public bool FilesBelow { get; set; }
        public bool LongSpan { get; set; }
        public ListMode ListOf { get; set; }
        public DetailsMode DetailsOf { get; set; }
        public TimelineMode TimelineOf { get; set; }
        public LogShow Shows { get; set; }
        public int CpuView { get; set; }
        /// <summary>
        /// Null is replaced with a new empty collection, so these getters never return null; the
        /// dictionaries compare keys ordinally.
        /// </summary>
        public Dictionary<string, string> MainGraphs { get => mainGraphs; set => mainGraphs = value ?? new(StringComparer.Ordinal); }
        public Dictionary<string, GraphSettings> Graphs { get => graphs; set => graphs = value ?? new(StringComparer.Ordinal); }
        public List<string> Hidden { get => hidden; set => hidden = value ?? new(); }
        private Dictionary<string, string> mainGraphs = new(StringComparer.Ordinal);
        private Dictionary<string, GraphSettings> graphs = new(StringComparer.Ordinal);
        private List<string> hidden = new();

        /// <summary>The graph at one place of the panel, made on first reach at the given span, returned normalized.</summary>
        public GraphSettings Graph(string place, int spanSeconds = 300)
        {
            // A missing or null entry is replaced by new settings at spanSeconds. An existing
            // entry keeps its own span, so Graph("top", 60) after Graph("top") still holds 300.
            // The caller gets what Normalize returns.
            if (!Graphs.TryGetValue(place, out var g) || g == null) Graphs[place] = g = new GraphSettings { SpanSeconds = spanSeconds };
            return g.Normalize();
        }
        public string Recipe { get; set; } = "";
        public bool Pinned { get; set; }
        public bool FilesViewInitialized { get; set; }
        public FolderView FilesBaseView { get; set; }
        string favouriteGroupId = "";
        /// <summary>The group a favourites location names, or "" otherwise; setting a group points the location at it.</summary>
        public string FavouriteGroupId
        {
            // Once a location is stored it decides the answer for any panel kind, giving its group
            // id only for a favourite-group location. The field is read only while no location is
            // stored.
            get { return filesLocation != null
                ? (filesLocation.Kind == FilesLocationKind.FavouriteGroup ? filesLocation.GroupId : "")
                : favouriteGroupId; }
            set
            {
                favouriteGroupId = value ?? "";
                // A non-empty id points the location at that group and clears the folder. Setting
                // "" while a group is shown falls back to a location for the stored folder.
                if (favouriteGroupId.Length > 0) { filesLocation = FilesLocation.ForGroup(favouriteGroupId); folder = ""; }
                else if (filesLocation?.Kind == FilesLocationKind.FavouriteGroup) filesLocation = FilesLocation.ForFolder(folder);
            }
        }
        public string FilesColumns { get; set; } = "";
        [JsonPropertyOrder(100)]
        public FilesLocation FilesLocation
        {
            // Other kinds always report ThisPC. A Files panel with no stored location builds one
            // from the group id first, then the folder, without storing it.
            get { return Kind == PanelKind.Files ? filesLocation ?? (favouriteGroupId.Length > 0 ? FilesLocation.ForGroup(favouriteGroupId) : FilesLocation.ForFolder(folder)) : FilesLocation.ThisPC; }
            // Null becomes ThisPC. The folder is synced only for Files panels, but the group id is
            // rewritten for every kind. The order attribute makes this property come late in
            // written JSON.
            set { filesLocation = value ?? FilesLocation.ThisPC; if (Kind == PanelKind.Files) folder = filesLocation.Kind == FilesLocationKind.Folder ? filesLocation.Path : ""; favouriteGroupId = filesLocation.Kind == FilesLocationKind.FavouriteGroup ? filesLocation.GroupId : ""; }
        }
        /// <summary>The folder a Files pane shows, or null for any other pane or location.</summary>
        [JsonIgnore]
        public string? FilesPath => FilesNavigation.LocationPath(this);
        public string ItemColumns { get; set; } = "";
        public string RecycleColumns { get; set; } = "";
        public string RecycleFilter { get; set; } = "";
        public int RecycleSortColumn { get; set; } = 2;
        public bool RecycleSortDescending { get; set; } = true;
        /// <summary>
        /// A non-negative step that falls on the wrong side of 3 for the new mode moves to 3 for
        /// Tiles and 0 otherwise, so step 4 with List set becomes 0.
        /// </summary>
        public FilesViewMode FilesViewMode { get => filesViewMode; set { filesViewMode = value; if (itemViewStep >= 0 && (itemViewStep >= 3) != (value == FilesViewMode.Tiles)) itemViewStep = value == FilesViewMode.Tiles ? 3 : 0; } }
        FilesViewMode filesViewMode;
        /// <summary>Which item view step is showing; steps below 3 show details, the others tiles.</summary>
        public int ItemViewStep
        {
            get { return itemViewStep; }
            set
            {
                // Steps 1 and 2 are stored as 0. Values 0 to 6 also set the mode: 5 gives Tiles, 2
                // gives 0 and List. Values outside that range are stored without touching the
                // mode.
                itemViewStep = value is 1 or 2 ? 0 : value;
                if (value is >= 0 and <= 6) filesViewMode = itemViewStep < 3 ? FilesViewMode.List : FilesViewMode.Tiles;
            }
        }
        int itemViewStep;
        public int SortColumn { get; set; } = -1;
        public bool SortDescending { get; set; } = true;

        public PanelState Copy()
        {
            // The clone gets its own Bindings, Hidden, MainGraphs, ProgramColumns and Graphs. Null
            // graph entries are dropped and the others are copied one by one.
            var copy = (PanelState)MemberwiseClone();
            copy.Bindings = new Dictionary<string, string>(Bindings);
            copy.Hidden = Hidden.ToList();
            copy.MainGraphs = new Dictionary<string, string>(MainGraphs, StringComparer.Ordinal);
            copy.ProgramColumns = ProgramColumns.ToArray();
            copy.Graphs = (Graphs ?? new()).Where(g => g.Value != null)
                .ToDictionary(g => g.Key, g => g.Value.Copy(), StringComparer.Ordinal);
            return copy;
        }
    }
}
