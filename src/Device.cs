using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo;

/// <summary>
/// A value that panels bind to through their Bindings map under the "app" or "folder" key, matched
/// by Id.
/// </summary>
public sealed class SharedValue
{
    public string Id { get; set; } = "";
    public SharedValueType Type { get; set; }
    public string Letter { get; set; } = "";
    /// The fixed folder every consumer sees: "" for the map's own folder.
    public string Folder { get; set; } = "";
    public SpectateTarget? App { get; set; }

    public SharedValue Copy() => (SharedValue)MemberwiseClone();
}

/// <summary>
/// Decides which panels take an application or folder from a shared value, and what they fall back
/// to.
/// </summary>
public static class PanelInputs
{
    /// A panel takes the application from a shared value (or conforms to it).
    public static bool HasApp(PanelState panel) => panel.Kind is PanelKind.Process or PanelKind.Lifetimes
        or PanelKind.World or PanelKind.Events
        || panel.Kind is PanelKind.Details && panel.DetailsOf is DetailsMode.App
        || panel.Kind is PanelKind.Timeline && panel.TimelineOf is TimelineMode.Runs
        || panel.Kind is PanelKind.List && panel.ListOf is ListMode.Programs or ListMode.Connections
            or ListMode.Ports;

    /// A panel takes an area from a shared value (or conforms to it).
    public static bool HasFolder(PanelState panel)
        => panel.Kind is PanelKind.Activity or PanelKind.Composition
            || panel.Kind is PanelKind.Timeline && panel.TimelineOf is TimelineMode.Folders;

    /// The application a panel shows: its own unless it conforms.
    public static SpectateTarget? AppOf(WorkspaceTab tab, PanelState panel)
        => panel.Kind is PanelKind.Details && panel.DetailsOf is not DetailsMode.App ? null
         : panel.Kind is not PanelKind.World && !panel.FollowTab ? panel.Target
         : tab.Context?.Spectate;

    /// The map's own application, which its panels' Tab values name.
    public static SpectateTarget? SubjectApp(WorkspaceTab tab) => tab.Context?.Spectate;

    /// Informed of a panel's own application: the map stores it, a panel adopts it.
    public static void SetOwnApp(WorkspaceTab tab, PanelState panel, SpectateTarget? target)
    {
        // The map panel's application (the folder map's, as the world map's) is the tab's followed
        // target, so storing it there makes it visible to every panel that follows the tab.
        if (panel.Kind is PanelKind.FolderMap or PanelKind.World)
            (tab.Context ??= new()).Spectate = target;
        else
        {
            panel.Target = target;
            panel.FollowTab = false;
            // Naming an application switches a details panel into app mode, since AppOf ignores
            // the target in any other mode.
            if (panel.Kind is PanelKind.Details) panel.DetailsOf = DetailsMode.App;
        }
    }

    /// Retires the values and their bindings. The hosted subject of a retired
    /// value's own kind becomes its own, so a panel bound to the closed value
    /// keeps the subject it was showing rather than falling back to its own.
    public static void Retire(List<SharedValue> values, IEnumerable<WorkspaceTab> tabs)
    {
        foreach (var tab in tabs)
        {
            var context = tab.Context ??= new();
            // Panels bound to the same app value as the map are treated as following the tab, not
            // as holding a copy.
            var tabApp = tab.MapPanel?.Bindings?.GetValueOrDefault("app") ?? "";
            foreach (var panel in tab.Panels)
            {
                panel.Bindings ??= [];
                var app = panel.Bindings.TryGetValue("app", out var appId)
                    ? values.FirstOrDefault(v => v.Id == appId) : null;
                var folder = panel.Bindings.TryGetValue("folder", out var folderId)
                    ? values.FirstOrDefault(v => v.Id == folderId) : null;
                // A linked process or details panel passes its target on. If that target is null,
                // the panel follows the tab.
                var link = panel.Link.Length > 0 ? tab.Panel(panel.Link) : null;
                if (panel.Kind is PanelKind.World)
                {
                    if (app?.App is not null) context.Spectate = app.App;
                }
                else if (HasApp(panel))
                    if (app is not null && appId == tabApp)
                    {
                        panel.FollowTab = true;
                        // An existing followed target is kept, so a binding shared with the map
                        // only fills in an empty one.
                        context.Spectate ??= app.App;
                    }
                    else if (app is not null)
                    {
                        panel.Target = app.App;
                        panel.FollowTab = false;
                    }
                    else if (link is { } p && HasApp(p) && p.Kind is PanelKind.Process or PanelKind.Details)
                    {
                        panel.Target = p.Target;
                        panel.FollowTab = p.Target is null;
                    }
                    else panel.FollowTab = panel.Target is null;
                // An empty folder means the map's own folder, so the panel tracks the map rather
                // than being fixed to a path.
                if (folder is not null)
                {
                    if (folder.Folder.Length > 0)
                    {
                        panel.Scope = PanelScope.Fixed;
                        panel.Folder = folder.Folder;
                    }
                    else panel.Scope = PanelScope.MapFolder;
                }
            }
            // This runs as a second pass so that every link is resolved before any is cleared;
            // otherwise a link to an earlier panel would already be gone.
            foreach (var panel in tab.Panels)
            {
                panel.Bindings.Clear();
                panel.Link = "";
            }
        }
        values.Clear();
    }
}
