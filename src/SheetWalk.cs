using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrariVo;

internal sealed partial class ApplicationHost : System.Windows.Forms.ApplicationContext
{
// Walks the app through its surfaces for ai/viewer.sh --sheet and writes a picture of each.
private sealed partial class SheetWalk
{
    // Only the call that started the screenshot answers for it: whichever body opens it and
    // finishes first would otherwise write the picture and clear the slot under another one.
    private async Task<bool> CaptureAsync(string path)
    {
        // A walk that is no longer live must not start a screenshot, since another shot may own
        // the form by now.
        if (!Live)
        {
            return false;
        }
        try
        {
            // A leftover file from an earlier run would satisfy the readiness probe at once, so it
            // is removed before the new screenshot is asked for.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        Form.ExerciseScreenshot(path);
        // The file counts as written only once it exists, can be opened with no sharing (so the
        // writer has let go) and is non-empty.
        bool ready = await UntilAsync(delegate
        {
            // Keeps the form active while waiting, so the frame that writes the screenshot is
            // still drawn.
            Form.ExerciseKeepActive();
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                using FileStream probe = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
                return probe.Length > 0;
            }
            catch (IOException)
            {
                // Still being written, or the first capture has not been taken yet.
                return false;
            }
        }, 5000);
        // On timeout the pending request is cancelled and any partial file removed, but only while
        // still live; otherwise the slot now belongs to a newer shot.
        if (!ready)
        {
            if (Live)
            {
                Form.CancelScreenshotForExercise();
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (IOException)
                {
                }
            }
            return false;
        }
        if (!Live)
        {
            // Cancelled while writing: finishing now would copy a half-written (and be locked
            // against the next capture).
            return false;
        }
        // The image size is read from the first picture only; later ones are taken as the same
        // size.
        if (imageSize.Length == 0)
        {
            imageSize = PngSize(path);
        }
        return true;
    }

    // IHDR is always the first chunk of a PNG, so the width and height sit at a fixed offset.
    // Resolution checks need it only once, so a file that cannot be read reports as a blank size.
    private static string PngSize(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            byte[] header = new byte[24];
            // A file shorter than the signature plus the IHDR length and type cannot hold a size,
            // so it reports blank rather than reading past what was filled.
            if (stream.Read(header, 0, 24) != 24)
            {
                return "";
            }
            // PNG stores numbers big-endian; bytes 16..19 are the width and 20..23 the height, so
            // a 1920x1080 image reads as "1920x1080".
            int Big(int at) => (header[at] << 24) | (header[at + 1] << 16) | (header[at + 2] << 8) | header[at + 3];
            return $"{Big(16)}x{Big(20)}";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private async Task RunShotAsync(SheetShot shot)
    {
        if (shot.NotImplemented != null)
        {
            shot.Reached = true;
            shot.Finished = true;
            shot.Note = "not implemented: " + shot.NotImplemented;
            return;
        }
        // Once the shots' clock passes the cap, remaining shots are marked and skipped without
        // being reached.
        if (shotsClock.Elapsed > Cap)
        {
            // The later screenshots are read when someone checks the look of a change, not to
            // exercise the machine, and a stuck one must not hold the run and starve them.
            shot.Note = "not reached: the shots' time cap was reached";
            return;
        }
        shot.Reached = true;
        // Each shot gets its own generation: anything still running under an older value must
        // stop driving the form before the next shot, or it drives this one.
        shotGeneration.Value = ++generation;
        // The shot races a fixed limit; the work task is not cancelled, only outrun, which is why
        // the generation moves on below.
        Task work = TakeAsync(shot);
        Task limit = Task.Delay(ShotLimitMs);
        if (await Task.WhenAny(work, limit) != work)
        {
            // Bumping the generation again marks the abandoned work as stale, so its later steps
            // see the walk as not live and stop touching the form.
            generation++;
            shot.Note = "gave up after " + (ShotLimitMs / 1000) + " s";
            // Finished is the contract "nothing is still driving the form" — the per-shot limit
            // is a stronger stop, so the run may move on without waiting out the rest of the
            // time cap.
            shot.Finished = true;
            try
            {
                Form.CancelScreenshotForExercise();
                CloseShotTabs();
            }
            catch (Exception)
            {
            }
        }
    }

    private async Task TakeAsync(SheetShot shot)
    {
        List<string> problems = new List<string>();
        try
        {
            if (shot.Setup != null)
            {
                await shot.Setup();
            }
            if (!Live)
            {
                return;
            }
            // Frames are drawn before the readiness check so the new tab is laid out at least
            // once.
            await FramesAsync(3, 4000);
            // A shot with no readiness test counts as ready at once; one that never becomes ready
            // is still photographed, with "not ready" noted.
            shot.IsReady = await UntilAsync(shot.Ready ?? new Func<bool>(delegate { return true; }), shot.ReadyMs);
            if (!Live)
            {
                return;
            }
            if (!shot.IsReady)
            {
                problems.Add("not ready");
            }
            if (shot.Adjust != null)
            {
                await shot.Adjust();
            }
            // The adjustment (such as a camera change) is given frames and the shot's settle time
            // before the picture is taken.
            await FramesAsync(2, 4000);
            if (shot.SettleMs > 0)
            {
                await Task.Delay(shot.SettleMs);
            }
            if (!Live)
            {
                return;
            }
            await FramesAsync(2, 4000);
            // Each Live check after an await catches a shot abandoned meanwhile, so its results
            // are never written over a newer shot's state.
            bool got = await CaptureAsync(Path.Combine(Runtime, shot.File));
            if (!Live)
            {
                return;
            }
            shot.Captured = got;
            if (!got)
            {
                problems.Add("the picture was not written within 5 s");
            }
        }
        catch (Exception exception)
        {
            problems.Add("error: " + exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            // Clean-up and tab closing run only while this shot still owns the form; an abandoned
            // shot leaves them to RunShotAsync.
            if (Live)
            {
                try
                {
                    if (shot.Cleanup != null)
                    {
                        await shot.Cleanup();
                    }
                }
                catch (Exception exception)
                {
                    problems.Add("clean-up error: " + exception.Message);
                }
                try
                {
                    if (Live)
                    {
                        CloseShotTabs();
                        await FramesAsync(2, 2000);
                    }
                }
                catch (Exception exception)
                {
                    problems.Add("closing the tab failed: " + exception.Message);
                }
            }
        }
        if (!Live)
        {
            // The shot was abandoned while finishing: its continuation may still set the tab
            // dirty or ask for a screenshot, so leave the form to the shot now driving it.
            return;
        }
        // Finished is set last, after the note, so a shot marked finished always carries its final
        // note; an empty note means no problems.
        shot.Note = string.Join("; ", problems);
        shot.Finished = true;
    }

    // Shot tabs never save, so closing one by the dirty rules throws its layout away at once.
    private void CloseShotTabs()
    {
        // Every tab except the base one is closed; the list is copied first because closing
        // changes the collection being walked.
        foreach (WorkspaceTab tab in S.Settings.Workspaces.Where(delegate (WorkspaceTab t) { return t.Id != baseId; }).ToArray())
        {
            Form.CloseTabForExercise(tab.Id);
        }
        // With no shot tab left, readiness checks that read the shown tab must not run until the
        // next ShowAsync.
        shown = null;
    }

    private Task ShowAsync(WorkspaceTab tab)
    {
        if (!Live)
        {
            return Task.CompletedTask;
        }
        shown = tab;
        Form.ShowSheetTabForExercise(tab);
        return Task.CompletedTask;
    }

    private void AddNote(string text)
    {
        lock (gate)
        {
            notes.Add(text);
        }
    }

    private static string NoteOf(SheetShot s)
    {
        // A shot with no note of its own reports why: never reached, or reached but never finished
        // (for example, still running when reports were written).
        if (!s.Reached && s.Note.Length == 0)
        {
            return "not reached";
        }
        if (s.Reached && !s.Finished && s.Note.Length == 0)
        {
            return "did not finish";
        }
        return s.Note;
    }

    private void WriteReports()
    {
        SheetShot[] all;
        string[] walkNotes;
        string fatalText;
        // Shots, notes and the fatal text are copied under the lock, so the reports are written
        // from one consistent view while the walk may still be changing them.
        lock (gate)
        {
            all = shots.ToArray();
            walkNotes = notes.ToArray();
            fatalText = fatal;
        }
        JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(Path.Combine(Runtime, "sheet-manifest.json"), JsonSerializer.Serialize(new
        {
            version = AppVersion.Number,
            sheet,
            fixture = ownFixture ? "the walk's own fixture" : "--sheet-folder",
            startedUtc = started.ToString("o"),
            finishedUtc = finished?.ToString("o"),
            screen = clientText,
            window = windowText,
            target = $"{Width}x{Height}",
            dpiScale,
            image = imageSize,
            groups = groupsGiven ? requestedGroups : AllGroups,
            notes = string.Join("; ", walkNotes) + (fatalText.Length > 0 ? "; the walk stopped early: " + fatalText : ""),
            shots = all.Select(delegate (SheetShot s)
            {
                return new
                {
                    order = s.Order,
                    id = s.Id,
                    group = s.Group,
                    title = s.Title,
                    file = s.File,
                    captured = s.Captured,
                    ready = s.IsReady,
                    note = NoteOf(s)
                };
            })
        }, options));
        // The verdict the runner waits on: a run whose machine drove but whose surfaces did not all
        // read cannot count as passing. The lines match check names in ai/test, so the test record
        // renders a sheet failure beside the suite's own results.
        List<object> verdict = all.Select(delegate (SheetShot s)
        {
            string note = NoteOf(s);
            return (object)new
            {
                name = s.Id + ": " + s.Title,
                passed = s.NotImplemented != null || s.Captured,
                message = note != null && note.Length > 0 ? note : null
            };
        }).ToList();
        // A walk that stopped early adds a failing check of its own, so the verdict fails even
        // when every shot written so far passed.
        if (fatalText.Length > 0)
        {
            verdict.Add(new
            {
                name = "the walk ran to its end",
                passed = false,
                message = fatalText
            });
        }
        File.WriteAllText(Path.Combine(Runtime, "sheet-result.json"), JsonSerializer.Serialize(new
        {
            passed = Passed,
            checks = verdict
        }, options));
    }

    private void BuildShots()
    {
        var groups = new (string Name, Action Add)[]
        {
            ("presets", AddPresetShots),
            ("panels", AddPanelShots)
        };
        // Requested group names that match no known group are noted, not treated as errors.
        foreach (string unknown in requestedGroups.Where(delegate (string g) { return groups.All(delegate ((string Name, Action Add) x) { return x.Name != g; }); }))
        {
            AddNote("unknown group '" + unknown + "' ignored");
        }
        foreach ((string name, Action add) in groups)
        {
            // With no groups asked for, every group is built, in the order listed.
            if (!groupsGiven || requestedGroups.Contains(name))
            {
                add();
            }
        }
        // The slow ones run last, so a stuck instrument cannot keep the rest of the surfaces
        // from being written.
        string[] late = { "performance", "timeline-cpu", "custom-graph" };
        // The late shots are moved to the end keeping their relative order; the other shots keep
        // theirs.
        List<SheetShot> rest = shots.Where(delegate (SheetShot s) { return late.Contains(s.Id); }).ToList();
        shots.RemoveAll(delegate (SheetShot s) { return late.Contains(s.Id); });
        shots.AddRange(rest);
        // Numbering follows the final order, so file names sort the way the shots ran, such as
        // "sheet-001-Activity.png".
        int order = 1;
        foreach (SheetShot shot in shots)
        {
            shot.Order = order;
            shot.File = $"sheet-{order:000}-{shot.Id}.png";
            order++;
        }
    }

    private bool MapReady(FilesystemViewMode mode = FilesystemViewMode.DiskMap, MapLens lens = MapLens.Size)
    {
        return Form.MapSceneReadyForExercise(mode, lens);
    }

    private bool ProcessesReady()
    {
        return S.ProcessSnapshot.Processes.Length > 0;
    }

    private bool NetworkReady()
    {
        NetworkSnapshot? network = S.NetworkSnapshot;
        return network != null && network.Enabled && network.Flows.Length > 0;
    }

    private bool MachineReady()
    {
        MachineSnapshot? snapshot = S.Machine.Snapshot;
        return snapshot != null && snapshot.Seconds >= 3 && snapshot.Resources.Length > 0;
    }

    private bool DiskReady()
    {
        DiskSnapshot? snapshot = S.DiskSnapshot;
        // The disk snapshot counts only once it is of the sheet folder itself (compared without
        // case) and nothing is still being opened.
        return snapshot != null && snapshot.Entries is { Length: > 0 } && snapshot.Root.Equals(sheet, StringComparison.OrdinalIgnoreCase) && !S.Opening;
    }

    private bool SpaceReady()
    {
        // A prepared time still at DateTime.MinValue means the space data for the sheet has not
        // been prepared yet.
        return S.SpaceFor(sheet).PreparedUtc != DateTime.MinValue;
    }

    private async Task FitAsync()
    {
        Form.FitMapForExercise();
        await FramesAsync(3, 4000);
    }

    private WorkspaceTab PresetTab(string template)
    {
        WorkspaceTab tab = WorkspaceLayout.CreateTab(template);
        // Every folder map of the preset is pointed at the sheet, so the picture does not depend
        // on where the walk started.
        foreach (PanelState panel in tab.Panels.Where(delegate (PanelState p) { return p.Kind == PanelKind.FolderMap; }))
        {
            panel.Folder = sheet;
        }
        // The preset's list of the current folder would otherwise show the repository the
        // walk happened to start in, so it gets pointed at the sheet like the map does.
        PanelState? files = tab.Panels.FirstOrDefault(delegate (PanelState p) { return p.Kind == PanelKind.Files; });
        if (files != null)
        {
            files.Folder = sheet;
        }
        return tab;
    }

    private WorkspaceTab SoloTab(PanelKind kind, Action<PanelState>? configure = null, bool withMap = false, Action<TabContext>? context = null)
    {
        WorkspaceTab tab = WorkspaceLayout.CreateTab("Blank");
        PanelState panel = WorkspaceLayout.Create(kind);
        if (configure != null)
        {
            configure(panel);
        }
        tab.Panels.Add(panel);
        // The companion map is added collapsed, on the right of a half-and-half split, so the
        // panel still fills the picture; a map panel never gets a second map.
        if (withMap && kind != PanelKind.FolderMap)
        {
            PanelState map = WorkspaceLayout.Create(PanelKind.FolderMap);
            map.Folder = sheet;
            tab.Panels.Add(map);
            LayoutNode mapLeaf = LayoutNode.Leaf(map.Id);
            mapLeaf.Collapsed = true;
            tab.Layout = LayoutNode.H(0.5f, LayoutNode.Leaf(panel.Id), mapLeaf);
        }
        else
        {
            tab.Layout = LayoutNode.Leaf(panel.Id);
        }
        if (context != null)
        {
            tab.Context = new TabContext();
            context(tab.Context);
        }
        return tab;
    }

    private void AddPresetShots()
    {
        PresetShot("Activity", "Activity", delegate { return MapReady() && DiskReady(); }, true, 10000);
        PresetShot("Disk", "Disk", delegate { return MapReady() && DiskReady() && SpaceReady(); }, true, 10000);
        PresetShot("Process", "Process", delegate { return MapReady() && ProcessesReady(); }, true, 10000);
        PresetShot("Network", "Network", delegate { return WorldReady() && NetworkReady(); }, false, 10000);
        PresetShot("Search", "Search", delegate { return Ui.QueryState(P0) != null; }, false, 10000);
        PresetShot("Files", "Files", delegate
        {
            // Every Files panel of the shown preset must list at least one file; a preset with
            // none is ready at once.
            return shown.Panels.Where(delegate (PanelState p) { return p.Kind == PanelKind.Files; })
                .All(delegate (PanelState p) { return Ui.FilesShown(p.Id).Length > 0; });
        }, false, 10000);
        PresetShot("Programs", "Programs", ProcessesReady, false, 10000);
        // Height is passed as the readiness wait in milliseconds; with a test that is always true,
        // the wait never matters.
        PresetShot("Blank", "Blank (the empty pane offers Add a panel)", delegate { return true; }, false, Height);
    }

    private void AddPanelShots()
    {
        MapShot("map-disk-map", "Folder map: Disk map", FilesystemViewMode.DiskMap);
        MapShot("map-nested-circles", "Folder map: Nested circles", FilesystemViewMode.NestedCircles);
        MapShot("map-treev", "Folder map: TreeV hierarchy", FilesystemViewMode.TreeV);
        MapShot("map-treev-overhead", "Folder map: TreeV hierarchy, Overhead camera", FilesystemViewMode.TreeV, overhead: true);
        MapShot("map-treev-switched", "Folder map: TreeV chosen from the layout menu of a Disk map", FilesystemViewMode.TreeV, switched: true);
        MapShot("map-color-type", "Folder map: Disk map, Color = Type", FilesystemViewMode.DiskMap, MapLens.Type);
        MapShot("map-color-age", "Folder map: Disk map, Color = Age", FilesystemViewMode.DiskMap, MapLens.Age);
        PanelShot("timeline-folders", "Timeline: Folders", PanelKind.Timeline, delegate (PanelState p) { p.TimelineOf = TimelineMode.Folders; }, true,
            delegate { return S.Instruments.Folders.Length > 0; }, 8000, 600);
        PanelShot("timeline-runs", "Timeline: Program runs", PanelKind.Timeline, delegate (PanelState p) { p.TimelineOf = TimelineMode.Runs; }, true,
            delegate { return S.Instruments.Lifetimes.Length > 0; }, 8000, 600);
        // The by-program view needs a minute of machine history to have anything to show, so
        // it waits for that minute of samples.
        PanelShot("timeline-cpu", "Timeline: CPU by program", PanelKind.Timeline, delegate (PanelState p) { p.TimelineOf = TimelineMode.Cpu; }, true,
            delegate { return S.Instruments.Apps is { Length: > 0 } && History(60); }, 40000, 600);
        PanelShot("log", "Log", PanelKind.Events, null, true,
            delegate { return S.Instruments.Bursts.Length > 0; }, 8000, 600);
        PanelShot("composition", "Composition: by type, ages and duplicates", PanelKind.Composition, null, true,
            SpaceReady, 8000, 600);
        shots.Add(DetailsSelectionShot());
        PanelShot("details-app", "Details: App mode (BrariVo itself)", PanelKind.Details,
            delegate (PanelState p)
            {
                p.DetailsOf = DetailsMode.App;
                p.FollowTab = false;
                p.Target = new SpectateTarget(SpectateKind.Application, Environment.ProcessPath ?? "BrariVo.exe", "BrariVo");
            }, true, AppWatchReady, 8000, 600);
        // The charts need a minute of the machine's resources before they show anything.
        PanelShot("performance", "Performance", PanelKind.Performance, null, false,
            delegate { return MachineReady() && History(60); }, 40000, 800);
        ListShot("programs", ListMode.Programs, "Programs", ProcessesReady, 8000);
        ListShot("connections", ListMode.Connections, "Connections", NetworkReady, 8000);
        ListShot("files", ListMode.Files, "Files", DiskReady, 8000);
        ListShot("busy-folders", ListMode.BusyFolders, "Busy folders", delegate { return S.Instruments.HotPaths.Length != 0; },
            8000);
        // Busy programs waits only 3 s, then the shot is taken anyway and noted as not ready.
        ListShot("busy-programs", ListMode.BusyPrograms, "Busy programs", delegate { return S.Instruments.Actors.Length != 0; },
            3000);
        ListShot("open-ports", ListMode.Ports, "Open ports", NetworkReady, 8000);
        ListShot("sizes", ListMode.Sizes, "Sizes", DiskReady, 8000);
        ListShot("files-it-touches", ListMode.FilesItTouches, "Files it touches", delegate { return true; }, 8000);
        SearchShot("search-empty", "Search: empty", "", 0);
        SearchShot("search-list", "Search: png, as a list", "png", 0);
        SearchShot("search-tiles", "Search: png, as tiles", "png", 3);
        FilesShot("files-list", "Files: List", delegate { }, false);
        FilesShot("files-tiles-128", "Files: Tiles 128 px", delegate (PanelState p) { p.ItemViewStep = 3; }, false, 1500);
        FilesShot("files-tiles-256", "Files: Tiles 256 px", delegate (PanelState p) { p.ItemViewStep = 5; }, false, 1500);
        FilesShot("files-tree", "Files: List with the folder tree shown", delegate { }, true, 600);
        FilesShot("files-this-pc", "Files: This PC", delegate (PanelState p) { p.FilesLocation = FilesLocation.ThisPC; }, false);
        shots.Add(FolderUseShot());
        PanelShot("world-now", "World: now", PanelKind.World, null, false,
            delegate { return WorldReady() && NetworkReady(); }, 10000, 1200);
        PanelShot("world-today", "World: today", PanelKind.World,
            delegate (PanelState p) { p.LongSpan = true; }, false, WorldReady, 8000, 1200);
        PanelShot("custom-empty", "Custom: empty", PanelKind.Custom, null, false, null, Height, 300);
        CustomShot("custom-table", "Custom: table (reachable ports)", "Reachable ports", 500);
        CustomShot("custom-bars", "Custom: bars (memory by program)", "Memory by program", 500);
        // A graph is read over the last minute of samples, so it runs at the very end.
        CustomShot("custom-graph", "Custom: graph (busiest programs)", "Busiest programs", 40000, 60);
        CustomShot("custom-readout", "Custom: readout (temperatures)", "Temperatures", 500);
    }

    private void PanelShot(string id, string title, PanelKind kind, Action<PanelState>? configure, bool withMap, Func<bool>? ready, int readyMs, int settleMs)
    {
        shots.Add(new SheetShot
        {
            Id = id,
            Group = "panels",
            Title = title,
            Setup = delegate { return ShowAsync(SoloTab(kind, configure, withMap)); },
            Ready = ready,
            ReadyMs = readyMs,
            SettleMs = settleMs
        });
    }

    // The folder map's three layouts, each paired with the filesystem mode that displays it. The
    // shot lets the map fit and then seeks the overhead viewpoint, so it reads the overhead
    // renderer's bounds from a scene it has settled itself; the next one fits its own settled
    // scene, because fit scale is a function of the renderer's bounds and the panel rectangle.
    private void MapShot(string id, string title, FilesystemViewMode mode, MapLens lens = MapLens.Size,
        bool overhead = false, bool switched = false)
    {
        shots.Add(new SheetShot
        {
            Id = id,
            Group = "panels",
            Title = title,
            Setup = delegate { return ShowAsync(SoloTab(PanelKind.FolderMap, delegate (PanelState p) { p.View = switched ? FilesystemViewMode.DiskMap : mode; }, context: delegate (TabContext c) { c.Lens = lens; })); },
            // The renderer reads the file list off the main thread and then builds the whole map
            // there, which can take a while with the disk activity on this machine.
            Ready = delegate { return MapReady(mode, lens); },
            ReadyMs = mode == FilesystemViewMode.DiskMap ? 10000 : 20000,
            // A map clicked into replacement cannot take its animation back, so it gets a longer
            // settle before the picture is taken.
            SettleMs = switched ? 4000 : 600,
            Adjust = delegate
            {
                return overhead
                    ? Form.SelectOverheadForExercise()
                    : Form.SelectNaturalForExercise();
            }
        });
    }

    // The filesystem panel decides the list when the view store has not been saved yet, so an
    // untouched condition panel frames it out through the exploration line for as long as the
    // filesystem scan is read off disk and attributed.
    private bool ExplorationSettled()
    {
        string status = Ui.ExplorationStatusText;
        return status != "Discovering visible folders" && status != "Loading visible folders"
            && status != "Opening root" && status != "Waiting for root metadata";
    }

    private bool History(int seconds)
    {
        MachineSnapshot? snapshot = S.Machine.Snapshot;
        return snapshot != null && snapshot.Seconds >= seconds && snapshot.Resources.Length > 0;
    }

    private bool AppWatchReady()
    {
        // The watched target is read from the first panel of the shown tab, which is the Details
        // panel in the details-app shot.
        SpectateTarget? app = shown.Panels[0].Target;
        if (app == null)
        {
            return false;
        }
        // The instrument is ready once its watch reports a non-empty family; a missing watch list
        // or entry reads as not ready.
        WatchInstrument? watch = S.Instruments.Watches?.GetValueOrDefault(InstrumentProjector.WatchKey(app));
        return watch?.Family is { Length: > 0 };
    }

    // The world panel's scene is built when the panel is laid out, and its viewpoint and zoom
    // settle as it is drawn, so a picture of it is taken once both are in.
    private bool WorldReady()
    {
        return WorldShapes.Shared != null && IpPlaces.Shared != null;
    }

    // The panel opens empty and the file list next to it fills in, so the shot is not taken until
    // a file is on screen: picking a file is what loads its preview and its metadata.
    private SheetShot DetailsSelectionShot()
    {
        return new SheetShot
        {
            Id = "details-selection",
            Group = "panels",
            Title = "Details: Selection mode with a file selected",
            ReadyMs = 8000,
            SettleMs = 600,
            Setup = async delegate
            {
                // Pictures and videos are skipped, so the picked file is the first one shown
                // that is neither.
                picked = null;
                WorkspaceTab selection = WorkspaceLayout.CreateTab("Blank");
                PanelState files = WorkspaceLayout.Create(PanelKind.Files);
                files.Folder = sheet;
                // Marking the view initialized and sorting on the first column ascending keeps the
                // file order, and so the picked file, the same from run to run.
                files.FilesViewInitialized = true;
                files.SortColumn = 0;
                files.SortDescending = false;
                PanelState details = WorkspaceLayout.CreateDetails(DetailsMode.Selection);
                selection.Panels.Add(files);
                selection.Panels.Add(details);
                LayoutNode filesLeaf = LayoutNode.Leaf(files.Id);
                filesLeaf.FilesTreeVisible = false;
                selection.Layout = LayoutNode.H(0.45f, filesLeaf, LayoutNode.Leaf(details.Id));
                await ShowAsync(selection);
                // If no file appears within 8 s, picked stays null and the readiness test passes
                // at once, leaving the panel empty in the picture.
                await UntilAsync(delegate { return Ui.FilesShown(files.Id).Length > 0; }, 8000);
                string[] skip = { ".png", ".jpg", ".jpeg", ".tga", ".exr", ".psd", ".mp4", ".mov", ".mkv", ".webm", ".arw", ".dng" };
                picked = Ui.FilesShown(files.Id).FirstOrDefault(delegate (string p)
                {
                    // Extensions are compared in lower case, so ".PNG" is skipped like ".png";
                    // entries that are not files, such as folders, are skipped too.
                    return File.Exists(p) && !skip.Contains(Path.GetExtension(p).ToLowerInvariant());
                });
                if (picked != null)
                {
                    Ui.PickInFiles(files.Id, picked);
                }
            },
            Ready = delegate { return picked == null || Ui.DetailsFilePath.Equals(picked, StringComparison.OrdinalIgnoreCase); }
        };
    }

    private void SearchShot(string id, string title, string query, int step)
    {
        shots.Add(new SheetShot
        {
            Id = id,
            Group = "panels",
            Title = title,
            Setup = async delegate
            {
                await ShowAsync(SoloTab(PanelKind.Search, delegate (PanelState p) { p.ItemViewStep = step; }));
                await Form.TypeSearchFixture(P0, query);
            },
            // The shot waits for this panel's own answer, whatever it holds: the walk's own folder
            // holds no directory, so an empty result still means the search answered.
            Ready = delegate { return Ui.QueryState(P0)?.Result != null; },
            ReadyMs = 10000,
            SettleMs = step >= 3 ? 2500 : 1200
        });
    }

    private void FilesShot(string id, string title, Action<PanelState> configure, bool tree, int settleMs = 600)
    {
        shots.Add(new SheetShot
        {
            Id = id,
            Group = "panels",
            Title = title,
            Setup = delegate
            {
                WorkspaceTab tab = SoloTab(PanelKind.Files, delegate (PanelState p)
                {
                    p.Folder = sheet;
                    p.FilesViewInitialized = true;
                    p.SortColumn = 0;
                    p.SortDescending = false;
                    configure(p);
                });
                // The tree flags are set on the tab's root layout node, which for a solo tab is
                // the Files panel's own leaf.
                tab.Layout.FilesTreeVisible = tree;
                tab.Layout.FilesTreeWidth = 184;
                return ShowAsync(tab);
            },
            Ready = delegate { return Ui.FilesShown(P0).Length > 0; },
            ReadyMs = 8000,
            SettleMs = settleMs
        });
    }

    // The panel asks a frame of its use count from the manager on a worker, and until that
    // answer arrives it draws no tints and so has nothing settled to be photographed. The fixture
    // is dropped before the next shot, because leaving it held keeps every snapshot and watcher
    // tick reading it and re-issuing roll-ups for the rest of the walk.
    private SheetShot FolderUseShot()
    {
        // Stays empty when the fixture has no matching file or cannot be listed, and then the
        // install and the clean-up are both skipped.
        string first = String.Empty;
        return new SheetShot
        {
            Id = "files-folder-use",
            Group = "panels",
            Title = "Files: List with folder-use tints and a grey mark",
            ReadyMs = 8000,
            SettleMs = 600,
            Setup = async delegate
            {
                try
                {
                    // The shortest full path wins, with ties broken by name, so the same file is
                    // chosen each run.
                    first = (from f in new DirectoryInfo(fixtureWork).GetFiles()
                             where File.Exists(f.FullName + ":$TEXMETA")
                             orderby f.FullName.Length, f.FullName
                             select f.FullName).FirstOrDefault() ?? String.Empty;
                }
                catch (Exception)
                {
                }
                if (first.Length != 0)
                {
                    await Form.InstallTextureForExercise(first, fixtureWork);
                }
                // Pointed at the fixture rather than at the sheet, so the grey seal does not cover
                // every folder of the picture besides its one.
                WorkspaceTab tab = SoloTab(PanelKind.Files, delegate (PanelState p)
                {
                    p.Folder = fixtureWork;
                    p.FilesViewInitialized = true;
                    p.SortColumn = 0;
                    p.SortDescending = false;
                });
                tab.Layout.FilesTreeVisible = false;
                await ShowAsync(tab);
                // A setup wait of 20 s lets the first use answer arrive before the 8 s readiness
                // window starts.
                await UntilAsync(delegate
                {
                    return Ui.FolderUsesForExercise.Any(delegate (KeyValuePair<string, FolderUse.Heat> p) { return p.Value.Warmth is not null; });
                }, 20000);
            },
            Ready = delegate
            {
                return Ui.FolderUsesForExercise.Any(delegate (KeyValuePair<string, FolderUse.Heat> p) { return p.Value.Warmth is not null; })
                    && Ui.TexturedPathsForExercise.Contains(fixtureWork);
            },
            Cleanup = delegate
            {
                if (first.Length != 0)
                {
                    Form.ForgetTexturedForExercise(first);
                }
                return Task.CompletedTask;
            }
        };
    }

    private void CustomShot(string id, string title, string recipeTitle, int settleMs, int history = 0)
    {
        PanelShot(id, title, PanelKind.Custom, delegate (PanelState p)
        {
            // First throws if no example recipe carries the given title, which ends in the shot's
            // error note.
            p.Recipe = RecipeVocabulary.Examples.First(delegate (ValueTuple<string, string> e) { return e.Item2.Contains("\"title\": \"" + recipeTitle + "\""); }).Item2;
        }, false, delegate { return Ui.CustomReadyForExercise(P0) && (history == 0 || History(history)); }, history > 0 ? 40000 : 10000, settleMs);
    }

    // The sheet fixture's files are touched on a loop, so the instruments that read the
    // filesystem journal have something to read. Only their write time changes; their content
    // stays as it is.
    private async Task StirAsync(CancellationToken token)
    {
        // A fixed seed makes the order of touched files the same from run to run.
        Random random = new Random(11);
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Up to three files a round, one every 1.5 s; with no stir files the loop only
                // waits.
                for (int i = 0; i < 3 && stirFiles.Count > 0; i++)
                {
                    File.SetLastWriteTimeUtc(stirFiles[random.Next(stirFiles.Count)], DateTime.UtcNow);
                }
            }
            catch (Exception)
            {
                // Another program may be showing one of these files; the next round tries again.
            }
            try
            {
                // Cancellation during the wait ends the loop at once, rather than after one more
                // round.
                await Task.Delay(1500, token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The walk: it reads its options, prepares the fixture and the settings, opens one window at
    /// the sheet's size, then takes every shot in turn while the fixture is stirred. The reports are
    /// always written and the app exits; the watchdog ends the process when the walk overruns.
    /// </summary>
    internal async Task RunAsync()
    {
        watchdog = new System.Threading.Timer(Watchdog, null, StartUpLimit + Cap + TimeSpan.FromMilliseconds(ShotLimitMs), Timeout.InfiniteTimeSpan);
        using var stir = new CancellationTokenSource();
        Task? stirring = null;
        try
        {
            ParseGroups();
            ChooseFolders();
            PrepareSettings();
            WorkspaceTab baseTab = WorkspaceLayout.CreateTab("Blank");
            baseId = baseTab.Id;
            var record = new WorkspaceWindowRecord { Main = true, Workspaces = [baseTab], Copies = [baseTab.Id] };
            if (host.CreateWindow(record) is null) throw new InvalidOperationException("the walk's window did not open");
            entry = host.windows.Single(w => w.Record.Id == record.Id);
            Form.WindowState = FormWindowState.Normal;
            Form.ClientSize = new Size(Width, Height);
            dpiScale = Form.DeviceDpi / 96f;
            windowText = $"{Form.Width}x{Form.Height}";
            clientText = $"{Form.ClientSize.Width}x{Form.ClientSize.Height}";
            if (!await UntilAsync(() => Form.ExerciseFrames > 3, (int)StartUpLimit.TotalMilliseconds))
                throw new TimeoutException("the walk's window did not draw within " + StartUpLimit.TotalMinutes + " minutes");
            BuildShots();
            if (stirFiles.Count > 0) stirring = StirAsync(stir.Token);
            shotsClock.Start();
            foreach (SheetShot shot in shots.ToArray()) await RunShotAsync(shot);
        }
        catch (Exception error)
        {
            lock (gate) fatal = fatal.Length > 0 ? fatal : error.GetType().Name + ": " + error.Message;
        }
        finally
        {
            stir.Cancel();
            if (stirring is not null) await stirring;
            finished = DateTime.UtcNow;
            WriteReports();
            reportsFinal = true;
            // From here on the watchdog bounds only the exit.
            watchdog.Change(ExitLimit, Timeout.InfiniteTimeSpan);
            host.ExerciseExitCode = Passed ? 0 : 1;
            await host.ExitAsync(false, false, false);
        }
    }

    // The walk's own fixture is built once: a marker file says it is complete, so a later run
    // only collects the files to stir.
    private void BuildFixture(string fixture)
    {
        string marker = Path.Combine(fixture, ".sheet-fixture-2");
        // The fixture is rebuilt unless the marker and both folders are all present; a partial
        // build leaves no marker, so it is built again.
        if (File.Exists(marker) && Directory.Exists(fixtureWork) && Directory.Exists(browse))
        {
            CollectStirFiles();
            return;
        }
        foreach (string dir in new[] { fixtureWork, browse })
        {
            BuildTree(dir);
        }
        // The marker is written only after both trees are built, so it always marks a complete
        // fixture.
        File.WriteAllText(marker, "files of this folder have sizes and dates only; they hold no content");
        CollectStirFiles();
    }
}
}
