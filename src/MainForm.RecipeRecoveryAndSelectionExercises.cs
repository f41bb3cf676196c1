/*
 * Drives the running form through scripted exercises and records pass or fail: a recipe editor
 * walk-through, a CPU cost measurement for recipes, a dialog and graphics recovery run with its
 * reopen counterpart, and rectangle selection in a Files pane. The recipe exercises act through a
 * tool callback that takes an action name and anonymous arguments, plus a frame-wait callback and
 * a check callback. The recovery and selection exercises instead feed mouse and key events
 * straight to the form and wait on renderer frame counts. ExerciseRecoveryAsync saves a camera
 * pose that ExerciseWorkspaceReopenAsync later compares exactly. Results are written as JSON files
 * and screenshots under the runtime folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImGuiNET;
using BrariVo;

namespace BrariVo
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Walks one panel through the recipe editor. Each step acts through tool, waits a few
        /// frames so the interface can settle, and then passes the outcome to check. The panel's
        /// recipe is compared against its starting text throughout, so that only Apply can change
        /// it.
        /// </summary>
        private async Task ExerciseRecipeEditorAsync(string id, Func<string, object, Task<JsonElement>> tool, Func<int, Task> frames, Action<bool, string> check)
        {
            // The panel must exist, because of the null-forgiving operator. original is the text
            // that Cancel, broken drafts and stale drafts must leave untouched.
            var panel = ui.ActiveTab.Panel(id)!; var original = panel.Recipe;
            await tool("update_panel", new { panel = id, show = true });
            // The kind name is lowercased, so the tool receives the Custom kind as "custom".
            await tool("update_panel", new { panel = id, type = PanelKind.Custom.ToString().ToLowerInvariant(), maximized = false });
            await frames(3);
            // Sets text on a keyed control and retries once if the draft did not change. When the
            // first attempt already changed the draft, no check is recorded. Otherwise the retry
            // must leave the draft equal to the text exactly once.
            async Task TypeText(string key, string text)
            {
                string before = ui.EditorRecipeDraft.Text;
                await tool("ui_set_text", new { key, text }); await frames(2);
                if (ui.EditorRecipeDraft.Text != before) return;
                await tool("ui_set_text", new { key, text }); await frames(2);
                check(ui.EditorRecipeDraft.Text == text, "typed recipe text reached the editor once (" + key + ")");
            }

            await tool("ui_click", new { control = "recipe.editor.title" }); await frames(2);
            await TypeText("recipe.editor.title", "Discard %s draft");
            renderer.SaveScreenshot(Path.Combine(runtime, "recipe-editor-typing.png"));
            await frames(2);
            // The title contains "%s", and the parsed title must show it literally. The panel
            // recipe must still equal original.
            check(ui.EditorRecipeDraft.Parsed.Recipe?.Title == "Discard %s draft" && panel.Recipe == original, "typing a title changes only the editor draft, with percent text safe (title: " + ui.EditorRecipeDraft.Parsed.Recipe?.Title + ")");

            await tool("ui_click", new { control = "recipe.editor.cancel" }); await frames(4);
            check(!ui.RecipeEditorOpen && panel.Recipe == original, "Cancel closes the editor and keeps the panel recipe exactly");

            await tool("ui_click", new { control = "recipe.editor.edit" }); await frames(4);
            await tool("ui_click", new { control = "recipe.editor.show-text" }); await frames(4);
            // Text that is not valid JSON must leave the draft marked not Clean. Apply must then
            // keep the editor open.
            await TypeText("recipe.editor.text", "{ broken recipe");
            await tool("ui_click", new { control = "recipe.editor.apply" }); await frames(4);
            check(ui.RecipeEditorOpen && !ui.EditorRecipeDraft.Parsed.Clean && panel.Recipe == original, "a broken draft shows problems and Apply changes nothing");
            renderer.SaveScreenshot(Path.Combine(runtime, "recipe-editor-problem.png"));
            await frames(2);

            // First throws if no vocabulary example has a title starting with "Memory per copy".
            await TypeText("recipe.editor.text", RecipeVocabulary.Examples.First(e => e.Title.StartsWith("Memory per copy")).Json);
            await tool("ui_click", new { control = "recipe.editor.controls" }); await frames(4);
            // Clicking up on step 1 moves it above step 0. The check expects a problem whose
            // message mentions "copies", and down.0 then swaps the two steps back.
            await tool("ui_click", new { control = "recipe.editor.up.1" }); await frames(4);
            check(!ui.EditorRecipeDraft.Parsed.Clean && ui.EditorRecipeDraft.Parsed.Problems.Any(p => p.Message.Contains("copies")), "moving a native formula step before its inputs shows the dependency problem");
            await tool("ui_click", new { control = "recipe.editor.down.0" }); await frames(4);
            check(ui.EditorRecipeDraft.Parsed.Clean, "moving the formula back restores a valid draft");

            await tool("ui_click", new { control = "recipe.editor.view.table" }); await frames(4);
            // Switching the view to table must change only the draft's ViewKind.
            check(ui.EditorRecipeDraft.ViewKind == "table" && panel.Recipe == original, "the native view controls update only the draft");
            renderer.SaveScreenshot(Path.Combine(runtime, "recipe-editor-steps.png"));
            await frames(2);

            await tool("ui_click", new { control = "recipe.editor.show-text" }); await frames(4);
            // A readout recipe with a "%s" title and warn_at 101, which is later checked through
            // the parsed title after Apply.
            string readout = "{\"recipe\":1,\"title\":\"Editor %s readout\",\"source\":\"performance\",\"steps\":[{\"where\":{\"column\":\"kind\",\"equals\":\"cpu\"}},{\"where\":{\"column\":\"reading\",\"equals\":\"Utilization\"}}],\"view\":{\"readout\":{\"label\":\"resource\",\"value\":\"value\",\"warn_at\":101}}}";
            await TypeText("recipe.editor.text", readout);
            await tool("ui_click", new { control = "recipe.editor.controls" }); await frames(4);
            await tool("ui_click", new { control = "recipe.editor.pin" }); await frames(4);
            // Draws two frames every half second for four rounds, about two seconds, before taking
            // the screenshot.
            for (int i = 0; i < 4; i++) { await Task.Delay(500); await frames(2); }
            renderer.SaveScreenshot(Path.Combine(runtime, "recipe-editor-readout.png"));
            await frames(2);
            await tool("ui_click", new { control = "recipe.editor.apply" }); await frames(4);
            // Apply must close the editor, set Pinned, and store text whose parsed title is the
            // readout's.
            check(!ui.RecipeEditorOpen && panel.Pinned && RecipeParser.Parse(panel.Recipe).Recipe?.Title == "Editor %s readout", "Apply saves the native readout and status pin, and closes the editor");

            await tool("ui_click", new { control = "recipe.editor.edit" }); await frames(4);
            check(ui.EditorRecipeDraft.Text == panel.Recipe, "reopening the editor loads the applied recipe");
            // Clone detaches the element from this JsonDocument, which is disposed when the method
            // ends, so it can be passed in both update_panel calls.
            using var changed = JsonDocument.Parse(original);
            // Sets the panel back to original from outside the editor while the editor still holds
            // the readout draft it loaded.
            await tool("update_panel", new { panel = id, recipe = changed.RootElement.Clone() });
            await frames(3);
            await tool("ui_click", new { control = "recipe.editor.apply" }); await frames(4);
            // The stale draft's Apply must be refused, leaving the editor open and the panel equal
            // to original.
            check(ui.RecipeEditorOpen && panel.Recipe == original, "a panel changed through MCP while editing cannot be overwritten by a stale draft");
            await tool("ui_click", new { control = "recipe.editor.cancel" }); await frames(4);
            // Clearing the recipe makes the panel an empty Custom panel, which is what the create
            // control below needs.
            panel.Recipe = ""; await frames(4);
            await tool("ui_click", new { control = "recipe.create." + id }); await frames(4);
            await frames(4);
            // The new draft must parse Clean while the panel recipe stays empty, so the draft is
            // unsaved.
            check(ui.RecipeEditorOpen && panel.Recipe.Length == 0 && ui.EditorRecipeDraft.Parsed.Clean, "an empty Custom panel offers Create a recipe with a valid unsaved draft");
            var previous = ClientSize;
            // A 960 by 640 client area for the small-window screenshot. The earlier size is
            // restored at the end.
            ClientSize = new System.Drawing.Size(960, 640); await frames(4);
            renderer.SaveScreenshot(Path.Combine(runtime, "recipe-editor-small.png")); await frames(2);
            await tool("ui_click", new { control = "recipe.editor.cancel" }); await frames(4);
            check(!ui.RecipeEditorOpen && panel.Recipe.Length == 0, "Cancel on a new recipe keeps the empty panel");
            // Restores the size and the original recipe, with the editor closed.
            ClientSize = previous; await tool("update_panel", new { panel = id, recipe = changed.RootElement.Clone(), open_recipe_editor = false });
        }

        /// <summary>
        /// Measures process CPU with and without four recipe panels. It uses a temporary tab that
        /// the finally block always leaves and closes.
        /// </summary>
        private async Task ExerciseRecipeCostAsync(Func<string, object, Task<JsonElement>> tool, Func<int, Task> frames, Action<bool, string> check)
        {
            string previous = ui.ActiveTab.Id;
            // The tool's reply carries the new tab's id under "tab".
            string tabId = (await tool("create_tab", new { name = "Recipe cost", panels = new object[] { new { type = "programs", source = "list", position = "programs" }, new { type = "performance", source = "programs", position = "right", ratio = 0.5 } } })).GetProperty("tab").GetString()!;
            var panels = new List<PanelState>();
            for (int i = 0; i < 4; i++)
            {
                // i % 2 alternates the placement between panel indexes 0 and 1. For i = 0, 1, 2, 3
                // this gives 0, 1, 0, 1.
                string placement = ui.ActiveTab.Panels[i % 2].Id;
                // Each added panel starts with a plain programs table recipe. The loop below
                // overwrites it.
                var added = await tool("add_panel", new { panel = new { type = "custom", recipe = new { source = "programs", view = new { table = new { } } }, placement, side = "bottom", ratio = 0.4 } });
                panels.Add(ui.ActiveTab.Panel(added.GetProperty("panel").GetString()!)!);
            }
            string[] recipes = {
                "{\"recipe\":1,\"title\":\"Memory\",\"source\":\"programs\",\"steps\":[{\"sort\":{\"by\":\"memory\",\"descending\":true}},{\"top\":10}],\"view\":{\"bars\":{\"label\":\"program\",\"value\":\"memory\"}}}",
                "{\"recipe\":1,\"title\":\"CPU history\",\"source\":\"performance\",\"steps\":[{\"where\":{\"column\":\"kind\",\"equals\":\"cpu\"}},{\"where\":{\"column\":\"reading\",\"equals\":\"Utilization\"}}],\"view\":{\"graph\":{\"value\":\"value\",\"lines\":\"resource\"}}}",
                "{\"recipe\":1,\"title\":\"Memory per copy\",\"source\":\"programs\",\"steps\":[{\"group\":{\"by\":[\"program\"],\"add\":{\"memory\":\"sum memory\",\"copies\":\"count\"}}},{\"compute\":{\"name\":\"per_copy\",\"formula\":\"memory / copies\",\"unit\":\"bytes\"}},{\"sort\":{\"by\":\"per_copy\",\"descending\":true}},{\"top\":10}],\"view\":{\"table\":{}}}",
                "{\"recipe\":1,\"title\":\"Memory readout\",\"source\":\"performance\",\"steps\":[{\"where\":{\"column\":\"kind\",\"equals\":\"memory\"}},{\"where\":{\"column\":\"reading\",\"equals\":\"In use\"}}],\"view\":{\"readout\":{\"label\":\"resource\",\"value\":\"value\"}}}" };
            var samples = new List<object>();
            // Recipe work is timed under RunningCost's "recipe" name since the process started.
            double RecipeSecondsSinceProcessStart() => RecipeMilliseconds() / 1000;
            try
            {
                // Four rounds in the order empty, loaded, empty, loaded, which gives two samples
                // of each state.
                foreach (bool loaded in new[] { false, true, false, true })
                {
                    for (int i = 0; i < panels.Count; i++)
                        panels[i].Recipe = loaded ? recipes[i] : "";
                    // A five-second settle before the checks and the 30-second window.
                    await Task.Delay(5000); await frames(4);
                    // A null Problems array fails this check as well, since null == 0 is false.
                    // Each result also needs at least one row.
                    if (loaded) check(panels.All(p => ui.RecipeResultOf(p.Id) is RecipeResult r && r.Problems?.Length == 0 && r.Table?.Rows?.Length > 0), "all four cost-check recipes have known rows and no problems");
                    using var self = Process.GetCurrentProcess();
                    // recipeMs holds the recipe seconds read now. The sample subtracts it from a
                    // second reading to get the seconds spent in recipes during the window.
                    double cpu = self.TotalProcessorTime.TotalMilliseconds, recipeMs = RecipeSecondsSinceProcessStart();
                    var elapsed = Stopwatch.StartNew(); await Task.Delay(30000); self.Refresh();
                    double measured = elapsed.Elapsed.TotalMilliseconds, consumed = self.TotalProcessorTime.TotalMilliseconds - cpu;
                    // Example: 3000 ms of CPU over a 30000 ms window on 8 processors gives
                    // processCpuPercent 10 and machinePercent 1.25. privateMB is the working set
                    // divided by 1048576.
                    samples.Add(new { loaded, seconds = measured / 1000, processCpu = consumed, processCpuPercent = consumed / measured * 100, machinePercent = consumed / measured / Environment.ProcessorCount * 100, recipeSeconds = RecipeSecondsSinceProcessStart() - recipeMs, privateMB = self.WorkingSet64 / 1048576d });
                    if (loaded) { renderer.SaveScreenshot(Path.Combine(runtime, "mcp-custom-four.png")); await frames(2); }
                }
                // observationSeconds matches the 30000 ms delay used in each round.
                File.WriteAllText(Path.Combine(runtime, "recipe-cost-result.json"), JsonSerializer.Serialize(new { processors = Environment.ProcessorCount, observationSeconds = 30, samples }, new JsonSerializerOptions { WriteIndented = true }));
            }
            finally
            {
                await tool("switch_tab", new { tab = previous });
                await tool("close_tab", new { tab = tabId });
            }
        }

        /// <summary>
        /// Runs the dialog, frame-guard, resize, minimize and device-recreation checks in order. It
        /// then saves a camera pose that the reopen exercise expects.
        /// </summary>
        private async Task ExerciseRecoveryAsync()
        {
            // Each check's text is added before it is judged. A failure therefore leaves its own
            // text last in the list written by the catch block.
            var checks = new List<string>();
            // Any failed Check throws into the catch block, which sets message and writes ok false
            // with the error.
            try
            {
                // Waits up to 15 seconds for a scene to exist before any controls are read.
                await WaitUntil(() => scene != null, 15000);
                string root = session.Status.Root; bool picked = false;
                // The first picker, asked for a folder, notes in picked whether it runs from the
                // dialog queue, and returns a path that is never created; the checks below count
                // this run as a cancelled folder picker.
                DiagnosticPicker = showFile => { picked = nativeDialogQueued; return showFile ? Path.Combine(root, "Band", "first.bin") : Path.Combine(runtime, "chosen-folder"); };
                // A local wrapper so the clicks below wait a single frame between events.
                Task FramesAsync(int count) => Frames(count);
                await FramesAsync(1);
                void Check(bool ok, string text) { checks.Add(text); if (!ok) throw new InvalidOperationException(text); }
                // A click on map.folder is fed as a hover, a press and a release, with one frame
                // after each.
                var folder = ui.ControlPoint("map.folder"); OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)folder.X, (int)folder.Y, 0)); await FramesAsync(1);
                OnMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, (int)folder.X, (int)folder.Y, 0)); await FramesAsync(1);
                OnMouseUp(this, new MouseEventArgs(MouseButtons.Left, 1, (int)folder.X, (int)folder.Y, 0)); await FramesAsync(1);
                var browse = ui.ControlPoint("disk.browse"); int x = (int)browse.X, y = (int)browse.Y;
                OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, x, y, 0)); await FramesAsync(1);
                OnMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); await FramesAsync(1);
                // The queued state lasts only from the click's frame to the next message, too short
                // to poll for, so the picker's note stands for it.
                OnMouseUp(this, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); await WaitUntil(() => picked, 3000);
                // At least six new frames must follow the picker before the queued state is
                // checked.
                long resumed = renderer.Stats.Frames; await WaitUntil(() => renderer.Stats.Frames > resumed + 5, 3000);
                Check(!nativeDialogQueued, "cancelled folder picker restores rendering and clears queued state");
                // This picker sets picked only when asked for a folder, not for a file.
                picked = false; DiagnosticPicker = showFile => { if (showFile) return Path.Combine(root, "Band", "first.bin"); picked = true; return Path.Combine(runtime, "chosen-folder"); };
                // After ChooseFolder, the scene must reload with items and keep the session's
                // root. DiagnosticPicker is cleared afterwards so later choices no longer use it.
                ChooseFolder(); await WaitUntil(() => picked, 5000); await WaitUntil(() => scene is { Items.Length: > 0 }, 10000); Check(!nativeDialogQueued && scene?.Root == root, "picker can reopen and accept a folder after cancellation"); DiagnosticPicker = null;
                long count = renderer.Stats.Frames;
                // Marks a frame as in progress, so DrawFrame must return without counting a frame.
                frameInProgress = true;
                try { DrawFrame(false); Check(renderer.Stats.Frames == count, "frame-entry guard rejects reentrant rendering"); }
                finally { frameInProgress = false; }
                // After 350 ms the resize must be consumed and at least one frame drawn since
                // count.
                ClientSize = new System.Drawing.Size(1100, 700); await Task.Delay(350);
                Check(!resizePending && renderer.Stats.Frames > count, "resize is handled on the render boundary");
                // No frames may be counted during 300 ms while minimized.
                WindowState = FormWindowState.Minimized; count = renderer.Stats.Frames; await Task.Delay(300);
                Check(renderer.Stats.Frames == count, "minimized window does not render");
                WindowState = FormWindowState.Normal; await WaitUntil(() => renderer.Stats.Frames > count, 3000);
                RecreateGraphics(); count = renderer.Stats.Frames; await WaitUntil(() => renderer.Stats.Frames > count, 3000);
                // Checks the adapter name for one vendor string, ignoring case. A null adapter
                // fails the check.
                Check(renderer.Stats.Adapter?.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ?? false, "device recreation uses the hardware adapter");
                // Camera.Fit proves the first-run fit is automatic; do not seed it explicitly
                // before that automatic fit or this exercise becomes a test of the old bug.
                camera.Target = new System.Numerics.Vector3(17, 3, -11);
                camera.Scale = 150;
                // The pose is saved to settings here. ExerciseWorkspaceReopenAsync compares these
                // same four literals exactly.
                camera.Azimuth = 1.1f; camera.Elevation = 0.6f; CameraChanged(); SaveWindow(); SaveSettings();
                await Task.Delay(400); renderer.SaveScreenshot(Path.Combine(runtime, "classic-recovery.png"));
                File.WriteAllText(Path.Combine(runtime, "recovery-native-result.json"), JsonSerializer.Serialize(new { ok = true, checks, adapter = renderer.Stats.Adapter }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception exception) { message = exception.Message; File.WriteAllText(Path.Combine(runtime, "recovery-native-result.json"), JsonSerializer.Serialize(new { ok = false, checks, error = exception.ToString() })); }
        }
        /// <summary>
        /// Checks that the camera pose saved by ExerciseRecoveryAsync survives startup. The scene
        /// must first match the session root and have items, then 500 ms pass before the
        /// comparison.
        /// </summary>
        private async Task ExerciseWorkspaceReopenAsync()
        {
            try
            {
                await WaitUntil(() => scene?.Root == session.Status.Root && scene.Items.Length > 0, 15000); await Task.Delay(500);
                // Exact equality with the literals written by ExerciseRecoveryAsync. Any automatic
                // refit moves at least one of them.
                bool restored = camera.Target == new System.Numerics.Vector3(17, 3, -11) && camera.Scale == 150 && camera.Azimuth == 1.1f && camera.Elevation == 0.6f;
                // The throw sends control to the catch block, which writes ok false with the error
                // text.
                if (!restored) throw new InvalidOperationException("Restored camera was replaced by automatic Fit during startup.");
                File.WriteAllText(Path.Combine(runtime, "recovery-reopen-result.json"), JsonSerializer.Serialize(new { ok = restored, root = session.Status.Root, focus = session.Focus }));
            }
            catch (Exception exception) { File.WriteAllText(Path.Combine(runtime, "recovery-reopen-result.json"), JsonSerializer.Serialize(new { ok = false, error = exception.ToString() })); }
        }

        /// <summary>
        /// Builds fixture folders and then drags in the first visible Files pane. It checks
        /// rectangle selection across modifiers, item drags, tile densities and auto-scroll. Each
        /// check is appended to checks, and the first failure throws.
        /// </summary>
        internal async Task ExerciseRectangleSelectionAsync(string fixture, List<object> checks)
        {
            var visible = WorkspaceLayout.VisibleFiles(ui.ActiveTab);
            // Nothing below can run without a Files pane, so this throws before any fixture is
            // created.
            if (visible.Length == 0) throw new InvalidOperationException("Rectangle selection needs a visible Files pane.");
            var panel = visible[0];
            string folder = Paths.Normalize(Path.Combine(fixture, "Band"));
            string many = Paths.Normalize(Path.Combine(fixture, "Band many"));
            Directory.CreateDirectory(folder); Directory.CreateDirectory(many);
            // Thirty files named band-00 to band-29. The checks treat row n as names[n], so the
            // pane's order must follow these names.
            string[] names = Enumerable.Range(0, 30).Select(index => Path.Combine(folder, $"band-{index:00}.png")).ToArray();
            foreach (string file in names)
                File.WriteAllText(file, "owned rectangle selection fixture");
            // 300 files, enough that the list has to scroll for the final check.
            for (int i = 0; i < 300; i++) File.WriteAllText(Path.Combine(many, $"many-{i:000}.txt"), "owned");

            // The pointer, keys and frames go through the rectangle exercise's own steps.
            var steps = new RectangleSelectionSteps { form = this, panel = panel };
            Task FramesAsync(int count) => steps.WaitFramesAsync(count);
            System.Numerics.Vector2 RowSpan(string id) => steps.FarCorner(id);
            Task DragAsync(System.Numerics.Vector2 at) => steps.PressAtAsync(at);
            Task DropAsync(System.Numerics.Vector2 at) => steps.ReleaseAtAsync(at);
            // The wrapper takes the key first while KeyAsync takes the down flag first.
            Task Key(Keys key, bool down) => steps.KeyAsync(down, key);
            // The held pointer moved from one point to another in even steps, a frame each.
            async Task DragRegionAsync(System.Numerics.Vector2 from, System.Numerics.Vector2 to, int count)
            {
                for (int step = 1; step <= count; step++)
                {
                    // With count 8, step 1 moves one eighth of the way, and step 8 lands exactly
                    // on to.
                    steps.MovePointer(System.Numerics.Vector2.Lerp(from, to, step / (float)count), true);
                    await steps.Frames(1);
                }
            }
            // The held pointer kept over a point, as a drag resting there.
            void DragOver(System.Numerics.Vector2 at, bool held) => steps.MovePointer(at, held);
            // Records the result with a prefixed name, then throws on failure to stop the
            // exercise.
            void Check(bool passed, string name, object? detail = null)
            {
                checks.Add(new { name = "Rectangle selection: " + name, passed, detail });
                if (!passed) throw new InvalidOperationException("Rectangle selection: " + name);
            }
            // A step that could not be judged here, recorded with why.
            void Note(bool passed, string name, object? detail = null) =>
                checks.Add(new { name = "Rectangle selection: " + name, passed, note = true, detail });
            string[] Selected() => ui.FilesSelection(panel.Id);
            // Maps row indexes to the file names expected at those rows.
            string[] Band(params int[] rows) => rows.Select(row => names[row]).ToArray();

            Activate();
            BringToFront();
            await FramesAsync(3);

            // Resets the pane to view step 0 for the row-based checks.
            ui.SetFilesViewStepForExercise(panel.Id, 0);
            ui.NavigateFilesForExercise(panel.Id, folder);
            session.Browser.Refresh(folder);
            // Waits up to 8 seconds for a complete, error-free listing of at least 30 entries.
            await WaitUntil(() => session.Browser.Get(folder) is { Truncated: false, Error: null } listing && listing.Entries.Length >= 30, 8000);
            await FramesAsync(4);

            // X of row 2's far corner is the list's right edge. The drag runs 80 px left of it,
            // outside the name.
            float listRight = RowSpan(FileViewGeometry.RowId(2)).X;
            float right = listRight - 80;
            var from = new System.Numerics.Vector2(right, ui.ControlPoint(FileViewGeometry.RowId(2)).Y);
            var to = new System.Numerics.Vector2(right, ui.ControlPoint(FileViewGeometry.RowId(5)).Y);

            await DragAsync(from);
            // The band state is captured before and during the drag only as detail for the check.
            string pressed = ui.FilesBandForExercise(panel.Id);
            await DragRegionAsync(from, to, 8);
            bool dragged = ui.Dragging;
            string held = ui.FilesBandForExercise(panel.Id);
            await DropAsync(to);
            // The drag from a row's other columns must not have become a file drag.
            Check(!dragged, "a drag from a row's other columns draws a rectangle, not a file drag");
            Check(Selected().SequenceEqual(Band(2, 3, 4, 5)), "the rectangle selects the four rows it covers", new { names = Selected().Select(Path.GetFileName), from = from.ToString(), to = to.ToString(), corner = ui.ControlCorner(FileViewGeometry.RowId(2)).ToString(), span = RowSpan(FileViewGeometry.RowId(2)).ToString(), pressed, held, final = ui.FilesBandForExercise(panel.Id) });

            // With Ctrl held, covering rows 4 to 7 toggles them. Starting from 2, 3, 4, 5, rows 4
            // and 5 turn off and 6 and 7 turn on, giving 2, 3, 6, 7.
            await Key(Keys.Control | Keys.ControlKey, true);
            from = new System.Numerics.Vector2(right, ui.ControlPoint(FileViewGeometry.RowId(4)).Y);
            to = new System.Numerics.Vector2(right, ui.ControlPoint(FileViewGeometry.RowId(7)).Y);
            await DragAsync(from); await DragRegionAsync(from, to, 8); await DropAsync(to);
            await Key(Keys.ControlKey, false);
            Check(Selected().SequenceEqual(Band(2, 3, 6, 7)), "Ctrl toggles the covered rows", Selected().Select(Path.GetFileName));

            // With Shift held, rows 10 and 11 are added, giving 2, 3, 6, 7, 10, 11.
            await Key(Keys.Shift | Keys.ShiftKey, true);
            from = new System.Numerics.Vector2(right, ui.ControlPoint(FileViewGeometry.RowId(10)).Y);
            to = new System.Numerics.Vector2(right, ui.ControlPoint(FileViewGeometry.RowId(11)).Y);
            await DragAsync(from); await DragRegionAsync(from, to, 8); await DropAsync(to);
            await Key(Keys.ShiftKey, false);
            Check(Selected().SequenceEqual(Band(2, 3, 6, 7, 10, 11)), "Shift adds the covered rows", Selected().Select(Path.GetFileName));

            // A press and release at the same point on row 8 replaces the selection with just that
            // row.
            var click = new System.Numerics.Vector2(right, ui.ControlPoint(FileViewGeometry.RowId(8)).Y);
            await DragAsync(click); await DropAsync(click);
            Check(Selected().SequenceEqual(Band(8)), "a click past the name still selects just that row", Selected().Select(Path.GetFileName));

            // A point 34 px right and 4 px down from row 1's corner, on its name. A 14 px drag
            // there must start an item drag.
            var name = ui.ControlCorner(FileViewGeometry.RowId(1)) + new System.Numerics.Vector2(34, 4);
            await DragAsync(name);
            await DragRegionAsync(name, name + new System.Numerics.Vector2(0, 14), 4);
            bool itemDrag = ui.Dragging;
            renderer?.ActivateContext();
            // Escape is fed down and up, followed by Keys.None, to end the item drag before the
            // pointer is released.
            FeedKey(new KeyEventArgs(Keys.Escape), true);
            await FramesAsync(2);
            renderer?.ActivateContext();
            FeedKey(new KeyEventArgs(Keys.Escape), false);
            FeedKey(new KeyEventArgs(Keys.None), false);
            await DropAsync(name + new System.Numerics.Vector2(0, 14));
            Check(itemDrag && !ui.Dragging, "a drag that starts on an item's name still drags the item");
            // The folder must still hold exactly the 30 fixture files and no more.
            Check(names.All(File.Exists) && Directory.GetFiles(folder).Length == names.Length, "nothing was moved or copied by these drags");

            // Every density: where the pane has space, a rectangle from empty pane space still
            // selects the tile it reaches.
            float lastWidth = 0;
            // Runs once for each view step that shows tiles.
            foreach (int step in FileViewGeometry.Steps.Where(FileViewGeometry.Tiles))
            {
                ui.SetFilesViewStepForExercise(panel.Id, step);
                ui.NavigateFilesForExercise(panel.Id, fixture);
                await FramesAsync(2);
                string small = Paths.Normalize(Path.Combine(fixture, "Band few"));
                Directory.CreateDirectory(small);
                string[] few = Enumerable.Range(0, 3).Select(i => Path.Combine(small, $"few {i}.txt")).ToArray();
                // Files are created only if they are missing, so later rounds reuse them.
                foreach (string file in few) if (!File.Exists(file)) File.WriteAllText(file, "owned");
                ui.NavigateFilesForExercise(panel.Id, small);
                session.Browser.Refresh(small);
                await WaitUntil(() => session.Browser.Get(small) is { Truncated: false, Error: null } listing && listing.Entries.Length >= few.Length, 8000);
                await FramesAsync(4);
                float paneBottom = ui.FilesListBottom(panel.Id);
                // Records the list bottom, then waits up to 8 seconds for it to change after the
                // new listing.
                await WaitUntil(() => ui.FilesListBottom(panel.Id) != paneBottom, 8000);
                await FramesAsync(4);
                lastWidth = RowSpan(FileViewGeometry.RowId(0)).X;
                // The last index whose file, added to the current selection, keeps the count below
                // 30. With a selection of one, every index passes and target is 2. If none passes,
                // Last throws.
                int target = Enumerable.Range(0, few.Length).Last(index => Selected().Concat(new[] { few[index] }).ToArray() is { Length: < 30 });
                var tMin = ui.ControlCorner(FileViewGeometry.RowId(target));
                var tMax = RowSpan(FileViewGeometry.RowId(target));
                // Prefers a start 20 px right of the tile when at least 40 px remain before
                // listRight - 20. Otherwise it uses a start 15 px below the tile if room is left
                // above paneBottom. Example: tMax.X 300 and listRight 400 give 340 < 380, so the
                // start is (320, tMin.Y + 20).
                var gap = tMax.X + 40 < listRight - 20 ? new System.Numerics.Vector2(tMax.X + 20, tMin.Y + 20) :
                    tMax.Y + 25 < paneBottom ? new System.Numerics.Vector2(tMin.X + 20, tMax.Y + 15) : (System.Numerics.Vector2?)null;
                // With no empty space to start from, the step is recorded as a note and skipped.
                if (gap is not System.Numerics.Vector2 start) { Note(true, $"tiles {FileViewGeometry.TileSide(step)} px fill this pane, so no empty space shows to start from", new { tMin = tMin.ToString(), tMax = tMax.ToString(), paneBottom, listRight }); continue; }
                var over = ui.ControlPoint(FileViewGeometry.RowId(target));
                await DragAsync(start); await DragRegionAsync(start, over, 8);
                bool tileDrag = ui.Dragging;
                await DropAsync(over);
                var selected = ui.FilesSelection(panel.Id);
                // The target file must be in the selection, compared without regard to case, and
                // the drag must not have been an item drag.
                Check(!tileDrag && selected.Length >= 1 && selected.Contains(few[target], StringComparer.OrdinalIgnoreCase), $"tiles {FileViewGeometry.TileSide(step)} px: a rectangle from empty space selects the tile it reaches", new { selected = selected.Select(Path.GetFileName), target, start = start.ToString(), tMin = tMin.ToString(), tMax = tMax.ToString(), paneBottom, listRight });
                // Step 3 is the step the notes call 128 px tiles.
                if (step == 3)
                {
                    var first = RowSpan(FileViewGeometry.RowId(0)); var second = ui.ControlCorner(FileViewGeometry.RowId(1));
                    // Tile 1 starting above tile 0's bottom edge means the two sit in the same
                    // row. This is noted either way.
                    Note(second.Y < first.Y, "128 px tiles sit side by side in this pane", new { first, second });
                    if (second.Y < first.Y)
                    {
                        // Midway between tile 0's right edge and tile 1's left edge, 10 px below
                        // tile 1's top.
                        var gapPoint = new System.Numerics.Vector2((first.X + second.X) / 2, second.Y + 10);
                        await DragAsync(gapPoint); await DragRegionAsync(gapPoint, ui.ControlPoint(FileViewGeometry.RowId(1)) + new System.Numerics.Vector2(0, 10), 8); tileDrag = ui.Dragging;
                        await DropAsync(ui.ControlPoint(FileViewGeometry.RowId(1)));
                        // Without a modifier the selection must end up exactly tile 1's file.
                        Check(!tileDrag && ui.FilesSelection(panel.Id).SequenceEqual(new[] { few[1] }, StringComparer.OrdinalIgnoreCase), "128 px tiles: a rectangle from the gap between tiles selects the tile it covers", ui.FilesSelection(panel.Id).Select(Path.GetFileName));
                    }
                }
            }

            // It scrolls: hold the rectangle past the list's bottom edge so the rows find it.
            ui.SetFilesViewStepForExercise(panel.Id, 0);
            // Back to view step 0 with the 300-file folder, so the drag can reach past the visible
            // rows.
            ui.NavigateFilesForExercise(panel.Id, many);
            session.Browser.Refresh(many);
            await WaitUntil(() => session.Browser.Get(many) is { Truncated: false, Error: null } listing && listing.Entries.Length >= 300, 8000);
            await FramesAsync(4);
            float before = ui.FilesListScroll(panel.Id);
            // The column 80 px left of row 1's far edge is used again, outside the name.
            right = RowSpan(FileViewGeometry.RowId(1)).X - 80;
            from = new System.Numerics.Vector2(right, ui.ControlPoint(FileViewGeometry.RowId(1)).Y);
            // 30 px below the list's bottom edge, where the held pointer should scroll the list.
            var bottom = new System.Numerics.Vector2(right, ui.FilesListBottom(panel.Id) + 30);
            await DragAsync(from); await DragRegionAsync(from, bottom, 8);
            // Keeps the pointer held at that point 25 times, 40 ms apart, about one second.
            for (int step = 0; step < 25; step++) { DragOver(bottom, true); await Task.Delay(40); }
            await DropAsync(bottom);
            float after = ui.FilesListScroll(panel.Id); int heldRows = ui.FilesSelection(panel.Id).Length;
            // The scroll offset must grow by more than 50 while the pointer is held there.
            Check(after > before + 50, "holding the rectangle past the bottom edge scrolls the list", new { before, after });
            Check(heldRows > 20 && !ui.Dragging, "and the rows scrolled into the rectangle are selected", heldRows);
            // The interface error count must stay zero through all the drags.
            Check(UiErrorCount == 0, "no interface errors during the drags");
        }
    }
}
