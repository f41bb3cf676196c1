/*
 * Checks how a panel's app is resolved from its tab's subject, its own target or its follow flag,
 * through CompactUi.AboutChip, PanelInputs and WorkspaceLayout. Most checks mutate one Process tab
 * in sequence, so each assertion depends on the state left by the one before. The last part builds
 * three tabs with SharedValue bindings and a Link, calls PanelInputs.Retire once, and expects
 * every binding to turn into a tab subject, an own target or a folder scope, with nothing shared
 * left over. The first failed check throws.
 */
namespace BrariVo;

/// <summary>A running tab's subject drives its panels, but only while they follow it: the
/// katalog ties panels to the tab's values, projects bind to shared values, and a tab saved
/// before either change shows exactly what it showed before.</summary>
public static class SharedValueTests
{
    public static void Run()
    {
        int checks = 0;
        void require(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("Tab subject: " + name);
            checks++;
        }

        // AboutChip returns a label and whether it has a close box; a program name wins over a
        // folder.
        require(CompactUi.AboutChip(null, null) == ("About: everything", false),
            "everything is lowercase and has no close box");
        require(CompactUi.AboutChip("code", null) == ("About: code", true), "a program has a close box");
        require(CompactUi.AboutChip(null, "src") == ("About: src", true), "a folder has a close box");
        require(CompactUi.AboutChip("code", "src") == ("About: code", true),
            "the program takes precedence over the folder");

        // Three distinct targets make each reassignment distinguishable in AppOf results.
        var code = new SpectateTarget(SpectateKind.Application, "C:\\Apps\\code.exe", "code");
        var node = new SpectateTarget(SpectateKind.Application, "C:\\Apps\\node.exe", "node");
        var build = new SpectateTarget(SpectateKind.Application, "C:\\Apps\\build.exe", "build");
        var tab = WorkspaceLayout.CreateTab("Process");
        tab.Context = new TabContext();
        var map = tab.MapPanel;
        // Single throws unless the Process template has exactly one such panel, so the template's
        // layout is pinned as well.
        var details = tab.Panels.Single(p => p.Kind == PanelKind.Details && p.DetailsOf == DetailsMode.App);
        var events = tab.Panels.Single(p => p.Kind == PanelKind.Events);
        var runs = tab.Panels.Single(p => p.Kind == PanelKind.Timeline && p.TimelineOf == TimelineMode.Runs);

        require(new[] { details, events, runs }.All(p => p.FollowTab && p.Target == null),
            "a new tab's app panels follow the tab");
        require(new[] { map, details, events, runs }.All(p => PanelInputs.AppOf(tab, p) == null),
            "with no subject, they show everything (or ask for an app)");
        tab.Context.Spectate = code;
        require(new[] { map, details, events, runs }.All(p => PanelInputs.AppOf(tab, p) == code),
            "the tab's subject reaches the map and every panel that follows the tab");

        // SetOwnApp on a following panel gives it its own app and clears FollowTab, leaving the
        // subject and other panels alone.
        PanelInputs.SetOwnApp(tab, events, node);
        require(PanelInputs.AppOf(tab, events) == node && !events.FollowTab && tab.Context.Spectate == code
            && PanelInputs.AppOf(tab, details) == code, "an own app changes only that panel");
        tab.Context.Spectate = build;
        require(PanelInputs.AppOf(tab, events) == node && PanelInputs.AppOf(tab, runs) == build,
            "a panel with its own app ignores a new subject");
        // Following again takes both the flag and a cleared Target.
        events.FollowTab = true;
        events.Target = null;
        require(PanelInputs.AppOf(tab, events) == build, "following the tab again shows the subject");
        // For the map, SetOwnApp is expected to change the tab's subject rather than a panel
        // target.
        PanelInputs.SetOwnApp(tab, map, code);
        require(tab.Context.Spectate == code && PanelInputs.AppOf(tab, details) == code,
            "the map's app is the tab's subject");
        // A null own app means everything; the panel still does not follow the tab.
        PanelInputs.SetOwnApp(tab, events, null);
        require(PanelInputs.AppOf(tab, events) == null && !events.FollowTab,
            "an own choice of everything stays everything");

        // A panel showing the selection has no app; choosing one in its header shows that app.
        var selection = tab.Panels.Single(p => p.Kind == PanelKind.Details && p.DetailsOf == DetailsMode.Selection);
        require(!PanelInputs.HasApp(selection) && PanelInputs.AppOf(tab, selection) == null,
            "a Details panel showing the selection has no app of its own");
        // SetOwnApp also switches the panel from showing the selection to showing an app.
        PanelInputs.SetOwnApp(tab, selection, node);
        require(selection.DetailsOf == DetailsMode.App && PanelInputs.AppOf(tab, selection) == node,
            "choosing an app in its header makes it show that app");
        // The selection panel is put back so the duplicate and later checks see the template
        // state.
        selection.DetailsOf = DetailsMode.Selection;
        selection.FollowTab = true;
        selection.Target = null;

        // Duplicating the tab copies its subject — the copy starts exactly alike — and a copy's
        // subject is then its own.
        var copy = WorkspaceLayout.Duplicate(tab);
        // Only the copy changes; the original's subject stays code.
        copy.Context.Spectate = node;
        require(tab.Context.Spectate == code
            && PanelInputs.AppOf(copy, copy.Panels.Single(p => p.Kind == PanelKind.Details && p.DetailsOf == DetailsMode.App))
            == node, "a duplicated tab's subject is its own");

        // The katalog: panels sharing an app with the map follow the tab, whose subject becomes
        // the app; one sharing another app gets its own copy; cleanup is complete.
        var errorApp = new SharedValue { Id = "va", Letter = "A", Type = SharedValueType.App, App = build };
        var runsApp = new SharedValue { Id = "vb", Letter = "B", Type = SharedValueType.App, App = node };
        var folderA = new SharedValue { Id = "vc", Letter = "C", Type = SharedValueType.Folder, Folder = "C:\\Work\\src" };
        var folderB = new SharedValue { Id = "vd", Letter = "D", Type = SharedValueType.Folder, Folder = "" };
        var old = WorkspaceLayout.CreateTab("Process");
        old.Context = new TabContext();
        // Binding the map, Process panel and every app panel to one value is the case where the
        // panels share an app with the map.
        foreach (var p in old.Panels.Where(p => p.Kind is PanelKind.Process or PanelKind.FolderMap || PanelInputs.HasApp(p))) p.Bindings["app"] = "va";
        var mixed = WorkspaceLayout.CreateTab("Blank");
        mixed.Context = new TabContext { Spectate = code };
        var differentApp = WorkspaceLayout.Add(mixed, PanelKind.Lifetimes);
        differentApp.Bindings["app"] = "vb";
        var pinnedFolder = WorkspaceLayout.Add(mixed, PanelKind.Activity);
        pinnedFolder.Bindings["folder"] = "vc";
        var sharedFolder = WorkspaceLayout.Add(mixed, PanelKind.Composition);
        sharedFolder.Bindings["folder"] = "vd";
        // Fixed scope is set so that the change to MapFolder after Retire is observable.
        sharedFolder.Scope = PanelScope.Fixed;
        var unbound = WorkspaceLayout.Add(mixed, PanelKind.Process);  // keeps its own app
        unbound.Target = code;
        var unboundApp = WorkspaceLayout.Add(mixed, PanelKind.Events);  // had none: follows the tab
        var both = WorkspaceLayout.CreateTab("Blank");
        both.Context = new TabContext();
        // Link holds the mapped panel's Id; this pair uses no binding at all.
        var mappedPair = WorkspaceLayout.Add(both, PanelKind.Process);
        mappedPair.Target = build;
        var linkedPair = WorkspaceLayout.Add(both, PanelKind.Events);
        linkedPair.Link = mappedPair.Id;
        // Every panel starts following, so a Retire result that gives a panel its own app shows up
        // as FollowTab false.
        foreach (var p in new[] { old, mixed, both }.SelectMany(t => t.Panels)) p.FollowTab = true;
        var list = new List<SharedValue> { errorApp, runsApp, folderA, folderB };
        // Retire is expected to empty the list and clear every binding and link.
        PanelInputs.Retire(list, [old, mixed, both]);
        require(old.Context.Spectate == build
            && old.Panels.Where(PanelInputs.HasApp).All(p => p.FollowTab && PanelInputs.AppOf(old, p) == build),
            "panels that shared an app with the map follow the tab, and that app becomes the tab's subject");
        require(!differentApp.FollowTab && differentApp.Target == node && mixed.Context.Spectate == code,
            "an app shared without the map becomes the panel's own; the tab's subject is untouched");
        // The folder with a path becomes a pinned Fixed folder; the empty one is expected to
        // follow the map folder.
        require(pinnedFolder.Scope == PanelScope.Fixed && pinnedFolder.Folder == "C:\\Work\\src"
            && sharedFolder.Scope == PanelScope.MapFolder, "a shared folder becomes a pinned folder; an empty one follows the tab");
        require(!unbound.FollowTab && unbound.Target == code && unboundApp.FollowTab,
            "an unbound panel keeps its own app, or follows the tab when it had none");
        // Both panels of the linked pair end up with their own build target and no longer follow
        // the tab.
        require(!linkedPair.FollowTab && linkedPair.Target == build && !mappedPair.FollowTab && mappedPair.Target == build,
            "a version-3 link becomes the follower's own copy of the app");
        require(list.Count == 0 && new[] { old, mixed, both }.SelectMany(t => t.Panels).All(
            p => p.Bindings.Count == 0 && p.Link.Length == 0), "no shared values, bindings or links remain");

        // Reports how many checks passed.
        Console.WriteLine($"PASS {checks} tab subject checks.");
    }
}
