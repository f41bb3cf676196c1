/*
 * Holds the delegates and captured state that CompactUi's drawing and MCP code pass around as
 * objects. Lambdas supplies key selectors, CPU summaries and predicates for grouping processes,
 * ordering textures and columns, and filtering panels and filter clauses. TabDescriber and
 * PanelDescriber flatten a workspace tab and its panels into MCP shape records, and a panel's
 * layout leaf decides whether it counts as visible. AddressNavigation resolves a typed path on a
 * background task before it navigates or puts the address bar back into edit mode. The toggle,
 * fetch and page-work classes carry request arguments into session calls, release fetch worker
 * slots and screen page rows whose paths fall under private roots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using ImGuiNET;
using WinForms = System.Windows.Forms;
using ImKey = ImGuiNET.ImGuiKey;
using ImMouse = ImGuiNET.ImGuiMouseButton;
using ImPopup = ImGuiNET.ImGuiPopupFlags;
using ImSelect = ImGuiNET.ImGuiSelectableFlags;
using ImTab = ImGuiNET.ImGuiTabItemFlags;
using ImTree = ImGuiNET.ImGuiTreeNodeFlags;
using ImWindow = ImGuiNET.ImGuiWindowFlags;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private sealed partial class Lambdas
    {
        internal RecipeGroupKey GroupKeyOf(RecipeRow r)
        {
            return r.GroupKey;
        }

        /// <summary>
        /// A process with no recorded exit time counts as running.
        /// </summary>
        internal bool IsRunning(ProcessEntity p)
        {
            return !(p.ExitedUtc.HasValue);
        }

        internal string ProgramKey(ProcessEntity x)
        {
            // Processes group by executable path, and fall back to "name:" plus the name only when
            // the path is null. A process named "svc" with no path gets the key "name:svc", and
            // the prefix keeps such keys apart from real paths.
            return x.ExecutablePath ?? "name:" + x.Name;
        }

        /// <summary>
        /// Builds (first process, process count, summed CPU) for one group, adding CPU only from
        /// processes whose CpuValid is set. For three processes where two are valid at 10 and 5.5,
        /// the result is (first, 3, 15.5). The filter and selector delegates are built from
        /// Instance on first use and cached in fields for later calls.
        /// </summary>
        internal ValueTuple<ProcessEntity, int, double> SummarizeProgram(IGrouping<string, ProcessEntity> g)
        {
            return new ValueTuple<ProcessEntity, int, double>(Enumerable.First(g), Enumerable.Count(g), Enumerable.Sum(Enumerable.Where(g, hasCpuFilter ?? (hasCpuFilter = new Func<ProcessEntity, bool>(Instance.HasCpu))), cpuSelector ?? (cpuSelector = new Func<ProcessEntity, double>(Instance.CpuOf))));
        }

        internal bool HasCpu(ProcessEntity x)
        {
            return x.CpuValid;
        }

        internal double CpuOf(ProcessEntity x)
        {
            return x.CpuPercent;
        }

        /// <summary>
        /// Sort key that orders program summaries by their summed CPU.
        /// </summary>
        internal double SummaryCpu(ValueTuple<ProcessEntity, int, double> a)
        {
            return a.Item3;
        }

        internal string SummaryName(ValueTuple<ProcessEntity, int, double> a)
        {
            return a.Item1.Name;
        }

        /// <summary>
        /// Reads the label from a different tuple shape, (process, value, label), not from the
        /// count-based summary.
        /// </summary>
        internal string SummaryLabel(ValueTuple<ProcessEntity, double, string> a)
        {
            return a.Item3;
        }

        /// <summary>
        /// Ordering key for (column, order) pairs; ColumnOf then projects the column back out once
        /// they are sorted.
        /// </summary>
        internal int ColumnOrder(ValueTuple<ProgramColumn, int> c)
        {
            return c.Item2;
        }

        internal ProgramColumn ColumnOf(ValueTuple<ProgramColumn, int> c)
        {
            return c.Item1;
        }

        internal string EntryPath(BrowseEntry e)
        {
            return e.Path;
        }

        /// <summary>
        /// Uses the same exit-time test as IsRunning, so the two agree on which processes are
        /// alive.
        /// </summary>
        internal bool IsAlive(ProcessEntity p)
        {
            return !(p.ExitedUtc.HasValue);
        }

        /// <summary>
        /// Uses the same keying rule as ProgramKey: the executable path, or "name:" plus the name
        /// when the path is null.
        /// </summary>
        internal string AppKey(ProcessEntity p)
        {
            return p.ExecutablePath ?? "name:" + p.Name;
        }

        /// <summary>
        /// Works like SummarizeProgram but caches its own delegate pair, appHasCpuFilter and
        /// appCpuSelector, so the two summaries never share cached state.
        /// </summary>
        internal ValueTuple<ProcessEntity, int, double> SummarizeApp(IGrouping<string, ProcessEntity> g)
        {
            return new ValueTuple<ProcessEntity, int, double>(Enumerable.First(g), Enumerable.Count(g), Enumerable.Sum(Enumerable.Where(g, appHasCpuFilter ?? (appHasCpuFilter = new Func<ProcessEntity, bool>(Instance.AppHasCpu))), appCpuSelector ?? (appCpuSelector = new Func<ProcessEntity, double>(Instance.AppCpuOf))));
        }

        internal bool AppHasCpu(ProcessEntity p)
        {
            return p.CpuValid;
        }

        internal double AppCpuOf(ProcessEntity p)
        {
            return p.CpuPercent;
        }

        internal double AppSummaryCpu(ValueTuple<ProcessEntity, int, double> a)
        {
            return a.Item3;
        }

        internal string AppSummaryName(ValueTuple<ProcessEntity, int, double> a)
        {
            return a.Item1.Name;
        }

        internal string AppSummaryLabel(ValueTuple<ProcessEntity, double, string> a)
        {
            return a.Item3;
        }

        /// <summary>
        /// Reads the Used value of a texture cache entry as a sort key; TextureUsed gives the same
        /// key for a bare texture.
        /// </summary>
        internal long TextureEntryUsed(KeyValuePair<FileVisualKey, VisualTexture> pair)
        {
            return pair.Value.Used;
        }

        internal long TextureUsed(VisualTexture texture)
        {
            return texture.Used;
        }

        internal int PlaceConnections(WorldPlace c)
        {
            return c.Connections;
        }

        internal string PlaceCountry(WorldPlace c)
        {
            return c.Country;
        }

        internal bool IsWorldPanel(PanelState x)
        {
            return x.Kind == PanelKind.World;
        }

        /// <summary>
        /// A panel matches only when it is a list panel and that list shows connections, and other
        /// list modes are rejected.
        /// </summary>
        internal bool IsConnectionListPanel(PanelState x)
        {
            return x.Kind == PanelKind.List && x.ListOf == ListMode.Connections;
        }

        /// <summary>
        /// Keeps every filter clause except those on the Country field; SkipsCountry and
        /// OmitsCountry apply the same test.
        /// </summary>
        internal bool IsNotCountry(FilterClause c)
        {
            return !(c.Field == FilterField.Country);
        }

        internal bool SkipsCountry(FilterClause c)
        {
            return !(c.Field == FilterField.Country);
        }

        internal bool OmitsCountry(FilterClause c)
        {
            return !(c.Field == FilterField.Country);
        }
    }

    /// <summary>
    /// Captures what DescribeTab needs: the active tab, the owning UI and the open disk roots
    /// passed on to map state.
    /// </summary>
    private sealed class TabDescriber
    {
        /// <summary>
        /// Compared by reference with each described tab to set the active flag and the map state's
        /// active argument.
        /// </summary>
        public WorkspaceTab active;

        public CompactUi owner;

        public IReadOnlyList<DiskSourcePool.OpenRoot> open;

        /// <summary>
        /// Produces the tab-level record: identity, pause state, lens, metric, process visibility,
        /// optional map state, one record per panel and the layout.
        /// </summary>
        internal McpTabShape<string, string, bool, string, bool, object, string, string, bool, object, McpPanelShape<string, string, string, string, string, string, SearchDefinition, bool?, string, string, string, string, object, RecipeCoverage, bool?, bool>[], object> DescribeTab(WorkspaceTab tab)
        {
            string id = tab.Id;
            string name = tab.Name;
            bool isActive = tab == active;
            string template = tab.Template;
            bool paused;
            // A tab without a context reports defaults: not paused, Size lens, Bytes metric and
            // processes shown.
            if ((tab.Context == null))
            {
                paused = false;
            }
            else
            {
                paused = tab.Context.Paused;
            }
            object subject = McpSubject(tab);
            PanelState mapPanel;
            MapLens lens;
            if ((tab.Context == null))
            {
                lens = MapLens.Size;
            }
            else
            {
                lens = tab.Context.Lens;
            }
            // Enum names are lower-cased for the record, so MapLens.Size becomes "size".
            string lensName = lens.ToString().ToLowerInvariant();
            AreaMetric metric;
            if ((tab.Context == null))
            {
                metric = AreaMetric.Bytes;
            }
            else
            {
                metric = tab.Context.Metric;
            }
            string metricName = metric.ToString().ToLowerInvariant();
            bool showProcesses;
            if ((tab.Context == null))
            {
                showProcesses = true;
            }
            else
            {
                showProcesses = tab.Context.ShowProcesses;
            }
            mapPanel = tab.MapPanel;
            // Map state is requested only when the tab has a map panel, and each panel in
            // tab.Panels is projected in order by the lambda below.
            return new McpTabShape<string, string, bool, string, bool, object, string, string, bool, object, McpPanelShape<string, string, string, string, string, string, SearchDefinition, bool?, string, string, string, string, object, RecipeCoverage, bool?, bool>[], object>(id, name, isActive, template, paused, subject, lensName, metricName, showProcesses, mapPanel != null ? owner.McpMapState(tab, mapPanel, tab == active, open) : null, Enumerable.ToArray(Enumerable.Select<PanelState, McpPanelShape<string, string, string, string, string, string, SearchDefinition, bool?, string, string, string, string, object, RecipeCoverage, bool?, bool>>(tab.Panels, new Func<PanelState, McpPanelShape<string, string, string, string, string, string, SearchDefinition, bool?, string, string, string, string, object, RecipeCoverage, bool?, bool>>((PanelState p) =>
            {
                FilterQuery filter;
                LayoutNode leaf;
                string panelId = p.Id;
                string kind = CompactUi.McpKindName(p.Kind);
                string mode = CompactUi.McpModeName(p);
                string tabName = owner.FileTabName(p);
                PanelKind panelKind = p.Kind;
                bool usesFolder;
                // World and Files panels always report their folder, and other kinds report it
                // only when their scope is Fixed.
                if ((panelKind == PanelKind.World || panelKind == PanelKind.Files))
                {
                    usesFolder = true;
                }
                else
                {
                    usesFolder = false;
                }
                string folder;
                if ((usesFolder || (p.Scope == PanelScope.Fixed)))
                {
                    // An empty folder string is reported as null.
                    folder = CompactUi.NullIfEmpty(p.Folder);
                }
                else
                {
                    folder = null;
                }
                string location;
                if ((p.Kind == PanelKind.Files))
                {
                    // Location, query and dirty state are only meaningful for Files panels, so
                    // every other kind gets null for them.
                    location = p.FilesLocation.Kind.ToString();
                }
                else
                {
                    location = null;
                }
                SearchDefinition query;
                if ((p.Kind == PanelKind.Files && p.FilesLocation.IsQuery))
                {
                    query = p.FilesLocation.Query;
                }
                else
                {
                    query = null;
                }
                bool? dirty;
                // Dirty is reported only for Files panels showing a query location, and otherwise
                // stays null rather than false.
                if ((p.Kind != PanelKind.Files || !p.FilesLocation.IsQuery))
                {
                    dirty = default(bool?);
                }
                else
                {
                    dirty = p.FilesLocation.IsDirty;
                }
                string filterText;
                // A Files panel on the recycle bin reports its RecycleFilter text in place of the
                // general filter.
                if ((p.Kind == PanelKind.Files && p.FilesLocation.IsRecycleBin))
                {
                    filterText = CompactUi.NullIfEmpty(p.RecycleFilter);
                }
                else
                {
                    filter = p.Filter;
                    // A missing or inactive filter reports nothing. An active filter reports its
                    // text, or a description built by DescribeFilter when that text is empty.
                    if ((filter == null || !filter.IsActive))
                    {
                        filterText = null;
                    }
                    else
                    {
                        filterText = CompactUi.NullIfEmpty(filter.Text) ?? CompactUi.DescribeFilter(filter);
                    }
                }
                string follows = CompactUi.NullIfEmpty(p.Follows);
                string filterFollows = CompactUi.NullIfEmpty(p.FilterFollows);
                string target;
                // Target is null for panels that take no app input. When the panel follows the tab
                // it reports "tab", and otherwise it reports the target identity, or "all" when no
                // target is set.
                if (!PanelInputs.HasApp(p))
                {
                    target = null;
                }
                else
                {
                    if (!p.FollowTab)
                    {
                        target = p.Target?.Identity ?? "all";
                    }
                    else
                    {
                        target = "tab";
                    }
                }
                object recipe;
                // Recipe, coverage and pinned state are filled only for Custom panels.
                if (p.Kind == PanelKind.Custom)
                {
                    recipe = CompactUi.McpRecipeShown(p);
                }
                else
                {
                    recipe = null;
                }
                RecipeCoverage coverage;
                if (p.Kind == PanelKind.Custom)
                {
                    coverage = owner.RecipeCoverageOf(p.Id);
                }
                else
                {
                    coverage = null;
                }
                bool? pinned;
                if ((p.Kind != PanelKind.Custom))
                {
                    pinned = default(bool?);
                }
                else
                {
                    pinned = p.Pinned;
                }
                leaf = WorkspaceLayout.LeafOf(tab.Layout, p.Id);
                // The final flag is true only when the panel's layout leaf exists, is not
                // collapsed and has this panel as its active one.
                return new McpPanelShape<string, string, string, string, string, string, SearchDefinition, bool?, string, string, string, string, object, RecipeCoverage, bool?, bool>(panelId, kind, mode, tabName, folder, location, query, dirty, filterText, follows, filterFollows, target, recipe, coverage, pinned, leaf != null && !leaf.Collapsed && leaf.ActivePanel == p.Id);
            }))), CompactUi.McpLayout(tab.Layout));
        }
    }

    /// <summary>
    /// Describes one panel with the same rules as the projection inside DescribeTab, reaching the
    /// owning UI through outer and the layout through tab.
    /// </summary>
    private sealed class PanelDescriber
    {
        public WorkspaceTab tab;

        public TabDescriber outer;

        internal McpPanelShape<string, string, string, string, string, string, SearchDefinition, bool?, string, string, string, string, object, RecipeCoverage, bool?, bool> DescribePanel(PanelState p)
        {
            FilterQuery filter;
            LayoutNode leaf;
            string panelId = p.Id;
            string kind = CompactUi.McpKindName(p.Kind);
            string mode = CompactUi.McpModeName(p);
            string tabName = outer.owner.FileTabName(p);
            PanelKind panelKind = p.Kind;
            bool usesFolder;
            // The folder rule matches the tab projection: World and Files always report it, and
            // other kinds report it only under Fixed scope.
            if ((panelKind == PanelKind.World || panelKind == PanelKind.Files))
            {
                usesFolder = true;
            }
            else
            {
                usesFolder = false;
            }
            string folder;
            if ((usesFolder || (p.Scope == PanelScope.Fixed)))
            {
                folder = CompactUi.NullIfEmpty(p.Folder);
            }
            else
            {
                folder = null;
            }
            string location;
            if ((p.Kind == PanelKind.Files))
            {
                location = p.FilesLocation.Kind.ToString();
            }
            else
            {
                location = null;
            }
            SearchDefinition query;
            if ((p.Kind == PanelKind.Files && p.FilesLocation.IsQuery))
            {
                query = p.FilesLocation.Query;
            }
            else
            {
                query = null;
            }
            bool? dirty;
            // Null, not false, marks dirty state as not applicable outside Files query panels.
            if ((p.Kind != PanelKind.Files || !p.FilesLocation.IsQuery))
            {
                dirty = default(bool?);
            }
            else
            {
                dirty = p.FilesLocation.IsDirty;
            }
            string filterText;
            // Recycle-bin panels use RecycleFilter, and all other panels fall back to the active
            // filter's text or its description.
            if ((p.Kind == PanelKind.Files && p.FilesLocation.IsRecycleBin))
            {
                filterText = CompactUi.NullIfEmpty(p.RecycleFilter);
            }
            else
            {
                filter = p.Filter;
                if ((filter == null || !filter.IsActive))
                {
                    filterText = null;
                }
                else
                {
                    filterText = CompactUi.NullIfEmpty(filter.Text) ?? CompactUi.DescribeFilter(filter);
                }
            }
            string follows = CompactUi.NullIfEmpty(p.Follows);
            string filterFollows = CompactUi.NullIfEmpty(p.FilterFollows);
            string target;
            if (!PanelInputs.HasApp(p))
            {
                target = null;
            }
            else
            {
                // Panels that follow the tab report "tab" even when a Target is set.
                if (!p.FollowTab)
                {
                    target = p.Target?.Identity ?? "all";
                }
                else
                {
                    target = "tab";
                }
            }
            object recipe;
            if (p.Kind == PanelKind.Custom)
            {
                recipe = CompactUi.McpRecipeShown(p);
            }
            else
            {
                recipe = null;
            }
            RecipeCoverage coverage;
            if (p.Kind == PanelKind.Custom)
            {
                coverage = outer.owner.RecipeCoverageOf(p.Id);
            }
            else
            {
                coverage = null;
            }
            bool? pinned;
            if ((p.Kind != PanelKind.Custom))
            {
                pinned = default(bool?);
            }
            else
            {
                pinned = p.Pinned;
            }
            // The leaf lookup uses the captured tab's layout, so tab must be set before
            // DescribePanel is called.
            leaf = WorkspaceLayout.LeafOf(tab.Layout, p.Id);
            return new McpPanelShape<string, string, string, string, string, string, SearchDefinition, bool?, string, string, string, string, object, RecipeCoverage, bool?, bool>(panelId, kind, mode, tabName, folder, location, query, dirty, filterText, follows, filterFollows, target, recipe, coverage, pinned, leaf != null && !leaf.Collapsed && leaf.ActivePanel == p.Id);
        }
    }

    private sealed class NameMatcher
    {
        public string value;

        /// <summary>
        /// Compares the value case-insensitively against the full name and against the name with
        /// its extension removed. The value "notepad" therefore matches both "Notepad.exe" and
        /// "notepad".
        /// </summary>
        internal bool Matches(ProcessEntity p)
        {
            return p.Name.Equals(value, StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(p.Name).Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only processes that have not exited and have a non-empty executable path can match,
        /// which drops entries known only by name.
        /// </summary>
        internal bool MatchesRunning(ProcessEntity p)
        {
            if ((!p.ExitedUtc.HasValue))
            {
                string path = p.ExecutablePath;
                if ((path != null && path.Length > 0))
                {
                    return Matches(p);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Holds one address-bar navigation: the text to resolve, the typed text to restore on failure
    /// and the callback that opens a result.
    /// </summary>
    private sealed class AddressNavigation
    {
        public string text;

        public CompactUi owner;

        public PanelState p;

        public string typed;

        public Action<string, string> go;

        public Func<ValueTuple<int, string>> resolver;

        /// <summary>
        /// Resolve runs on the thread pool so file-system checks stay off the calling thread, and
        /// its delegate is cached in resolver.
        /// </summary>
        internal async Task NavigateAsync()
        {
            ValueTuple<int, string> resolved = await Task.Run<ValueTuple<int, string>>(resolver ?? (resolver = new Func<ValueTuple<int, string>>(Resolve)));
            int found = resolved.Item1;
            string fullPath = resolved.Item2;
            AddressState address = owner.AddressOf(p);
            // A found code of 0 means neither a folder nor a file exists. The user's typed text is
            // put back and kept, and the address bar returns to edit mode so it can be corrected.
            if ((found == 0))
            {
                owner.session.ReportMessage(string.Concat("There is no folder or file at ", text, "."));
                address.Typed = typed;
                address.KeepTyped = true;
                address.Edit = true;
            }
            else
            {
                // A folder (code 1) opens itself with nothing selected. A file (code 2) opens its
                // parent and selects itself, so an existing "C:\a\b.txt" becomes go(Paths.Parent
                // of it, "C:\a\b.txt").
                go(found == 1 ? fullPath : Paths.Parent(fullPath), found == 2 ? fullPath : null);
            }
        }

        internal ValueTuple<int, string> Resolve()
        {
            try
            {
                // GetFullPath resolves relative text against the process's current directory
                // before the existence checks.
                string fullPath = Path.GetFullPath(text);
                return new ValueTuple<int, string>(Directory.Exists(fullPath) ? 1 : (File.Exists(fullPath) ? 2 : 0), fullPath);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is IOException || ex is UnauthorizedAccessException)
            {
                // Malformed paths, I/O errors and access failures all fold into "not found", and
                // the raw text is kept as the path.
                return new ValueTuple<int, string>(0, text);
            }
        }
    }

    /// <summary>
    /// Carries the JSON arguments of a toggle request along with the values to apply, shared by the
    /// process and network toggle holders.
    /// </summary>
    private sealed class McpToggleRequest
    {
        public JsonElement args;

        public CompactUi owner;

        public bool pause;

        public bool processes;

        public bool network;

        public bool trace;

        /// <summary>
        /// Returns null when the property is absent, and GetBoolean throws when a present value is
        /// not a JSON true or false.
        /// </summary>
        internal bool? ReadBool(string name)
        {
            if ((!args.TryGetProperty(name, out JsonElement property)))
            {
                return default(bool?);
            }
            return property.GetBoolean();
        }

        internal Task SetPausedAll()
        {
            return owner.session.SetPausedAllAsync(pause);
        }

        internal Task SetFileIo()
        {
            // File I/O tracing takes the owner's allowElevation setting, while the process and
            // network toggles carry their own elevate flag.
            return owner.session.SetFileIoEnabledAsync(trace, owner.allowElevation);
        }
    }

    private sealed class ProcessToggle
    {
        public bool elevate;

        public McpToggleRequest toggles;

        internal Task SetProcessMonitoring()
        {
            // Reads the requested on or off state from the shared request and pairs it with this
            // holder's elevate flag.
            return toggles.owner.session.SetProcessMonitoringAsync(toggles.processes, elevate);
        }
    }

    private sealed class NetworkToggle
    {
        public bool elevate;

        public McpToggleRequest toggles;

        internal Task SetNetworkMonitoring()
        {
            // Reads the network on or off state from the shared request and pairs it with this
            // holder's elevate flag.
            return toggles.owner.session.SetNetworkMonitoringAsync(toggles.network, elevate);
        }
    }

    private sealed class PanelFetch
    {
        public CancellationTokenSource stop;

        public CompactUi owner;

        public int offset;

        public int limit;

        /// <summary>
        /// Runs as a continuation whatever the fetch outcome. Reading Exception marks a fault as
        /// observed, and the worker slot is always released so later fetches are not starved.
        /// </summary>
        internal void ReleaseWorker(Task<CompactUi.McpPanelData> done)
        {
            _ = done.Exception;
            owner.mcpPanelWorkers.Release();
        }
    }

    private sealed partial class PanelPageWork
    {
        /// <summary>
        /// Any row with a fully qualified path under one of these roots is withheld from shared
        /// output.
        /// </summary>
        public string[] privateRoots;

        public Func<CancellationToken, Task> prepareHook;

        public CompactUi.McpPanelData preparedPage;

        public bool frozen;

        public CompactUi.McpHeldPanel heldPanel;

        public PanelState copy;

        public SpectateTarget app;

        public HashSet<string> family;

        public DiskSnapshot familyDisk;

        public RecipeData data;

        public FilterQuery filter;

        public InvestigationRequest request;

        public bool pausedAll;

        public bool processMonitoring;

        public CollectorDemand demand;

        public RecipeQueryContext context;

        public SearchDefinition query;

        public FavouriteEntry[] favouriteRows;

        public RecycleSnapshot recycling;

        public CompactUi.McpPanelStamp stamp;

        public FolderUseEntry[] folderUse;

        public object mapCoverage;

        /// <summary>
        /// The fetched page read by ListState, IsShareableRow and the row accessors, so it must be
        /// set before they run.
        /// </summary>
        public CompactUi.McpPanelData result;

        public CompactUi.PanelFetch fetch;

        public Func<ProcessEntity, object[]> programCells;

        public Func<NetworkFlow, object[]> connectionCells;

        /// <summary>
        /// Checks only string cells, and a cell blocks the row only if it is a fully qualified path
        /// under a private root. Relative paths and non-string cells never block it.
        /// </summary>
        internal bool IsPublicRow(object[] row)
        {
            return !Enumerable.Any<string>(Enumerable.OfType<string>(row), new Func<string, bool>((string value) => {
                return Path.IsPathFullyQualified(value) && Enumerable.Any<string>((IEnumerable<string>) privateRoots, new Func<string, bool>((string root) => {
                    return Paths.Under(value, root);
                }));
            }));
        }

        /// <summary>
        /// Passing data.Now gives every program row in the page the same reference time; connection
        /// rows do the same.
        /// </summary>
        internal object[] ProgramRow(ProcessEntity p)
        {
            return CompactUi.ProgramCells(p, data.Now);
        }

        internal object[] ConnectionRow(NetworkFlow f)
        {
            return CompactUi.ConnectionCells(f, data.Now);
        }

        /// <summary>
        /// An enabled list reports the fetched state. A disabled one reports "paused" when paused,
        /// "unavailable" when it carries an error and "idle" otherwise.
        /// </summary>
        internal string ListState(bool enabled, bool paused, string error)
        {
            if (enabled)
            {
                return result.State;
            }
            if ((!paused))
            {
                if (error == null)
                {
                    return "idle";
                }
                return "unavailable";
            }
            return "paused";
        }

        /// <summary>
        /// A row is shareable when its cells pass and its identity, if there is one at this index,
        /// passes too. The identity is wrapped in a one-element array so the same path check
        /// applies.
        /// </summary>
        internal bool IsShareableRow(int i)
        {
            if (IsPublicRow(result.Rows[i]))
            {
                string[] identities = result.Identities;
                string identity;
                if (identities == null)
                {
                    identity = null;
                }
                else
                {
                    // ElementAtOrDefault yields null past the end, so a shorter identities array
                    // counts as having no identity for those rows.
                    identity = Enumerable.ElementAtOrDefault<string>(identities, i);
                }
                return identity == null || IsPublicRow(new object[] { identity });
            }
            return false;
        }

        internal object[] RowAt(int i)
        {
            return result.Rows[i];
        }

        internal string IdentityAt(int i)
        {
            return Enumerable.ElementAtOrDefault<string>(result.Identities, i);
        }

        /// <summary>
        /// Returns the default group key when the index is beyond the groups array.
        /// </summary>
        internal RecipeGroupKey GroupAt(int i)
        {
            return Enumerable.ElementAtOrDefault<RecipeGroupKey>(result.Groups, i);
        }
    }
}
