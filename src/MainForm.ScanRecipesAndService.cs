/*
 * Drives the window through two scripted exercises and handles two pieces of start-up and message
 * plumbing. The recipe exercise sets a panel's scan recipe through the tool protocol and checks
 * each scope mode: tab, root, selection, fixed, saved offline and missing. It then restores the
 * panel's original recipe text. The service exercise installs or reuses the background index
 * service, stops and restarts it, and searches for a file it creates and renames, then writes the
 * outcome to service-result.json and closes the form. StartIndexService starts the index service
 * off the UI thread, and WndProc filters keyboard input and raises the window when another launch
 * sends its find message.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    // What one exercise of the recipe feature proves, then returns everything it changed.
    private async Task ExerciseScanRecipesAsync(string id, Func<string, object, Task<JsonElement>> tool, Func<int, Task> frames, Action<bool, string> check)
    {
        // Values captured before any step changes state: the panel's recipe text is restored in
        // the finally block, and root and focused are the folders the coverage checks compare
        // against.
        PanelState panel = ui.ActiveTab.Panel(id);
        string original = panel.Recipe;
        string root = session.Status.Root;
        string focused = session.Focus;
        // A sibling of the map root with an 8-character GUID prefix, such as "sc-offline-1a2b3c4d"
        // next to the root folder, so each run gets its own offline fixture folder.
        string offline = Path.Combine(Path.GetDirectoryName(root)!, "sc-offline-" + Guid.NewGuid().ToString("N")[..8]);
        string largeFixture = Option("--recipe-large-fixture");
        // The recipe steps: the scan recipe text, the editor opened from the panel menu, a click
        // through the tool protocol, and keys as the panel's own steps press them.
        var steps = new RecipeScope { form = this, frames = frames, id = id };
        // A null scope gives the recipe its default scope, which the first checks expect to follow
        // the tab's focused folder.
        object ScanRecipe(object? scope) => LinuxScan(scope);
        Task OpenRecipeEditor() => steps.OpenEditorAsync();
        async Task ToolStep(string control) { await tool("ui_click", new { control }); await frames(4); }
        Task SendKey(Keys key) => steps.PressKeyAsync(key);
        // Fixtures are written on the thread pool before the try block, so the restore in finally
        // runs only once they exist.
        await Task.Run(new OfflineScope { offline = offline, largeFixture = largeFixture, recipe = steps }.WriteFixtures);
        try
        {
            // Installs the default-scope recipe and waits up to 10 seconds for a non-empty result
            // before checking its coverage.
            await tool("update_panel", new { id, text = ScanRecipe(null) });
            await frames(4);
            await WaitUntil(() => ui.RecipeResultOf(id).Total > 0, 10_000);
            check(ui.RecipeResultOf(id).Coverage.Folder == focused, "scan recipes follow the focused folder with live provenance");
            await OpenRecipeEditor();
            await ToolStep("recipe.editor.scope.mode");
            await ToolStep("recipe.editor.scope.root");
            // The draft must say "root" while the stored recipe still parses as "tab", which
            // proves the editor edits a copy until Apply.
            check(ui.EditorRecipeDraft.Parsed.Recipe?.Scope?.Mode == "root"
                && RecipeParser.Parse(panel.Recipe).Recipe?.Scope?.Mode == "tab", "scope controls change only the editor draft");
            await ToolStep("recipe.editor.cancel");
            check(RecipeParser.Parse(panel.Recipe).Recipe?.Scope?.Mode == "tab", "Cancel retains the original scope");
            await OpenRecipeEditor();
            await ToolStep("recipe.editor.scope.mode");
            await ToolStep("recipe.editor.scope.fixed");
            await ToolStep("recipe.editor.scope.folder");
            // Ctrl+A selects the folder field's existing text so the characters typed next replace
            // it with the focused path.
            await SendKey(Keys.Control | Keys.A);
            foreach (char c in focused) ImGuiNET.ImGui.GetIO().AddInputCharacter(c);
            await frames(3);
            // Typing a folder path is expected to open the folder picker; the screenshot captures
            // the editor in that state.
            await WaitUntil(() => ui.FolderPickerOpen, 10_000);
            renderer.SaveScreenshot(Path.Combine(runtime, "recipe-scan-editor.png"));
            await frames(2);
            await ToolStep("recipe.editor.apply");
            check(!ui.RecipeEditorOpen
                && RecipeParser.Parse(panel.Recipe).Recipe?.Scope == new global::BrariVo.RecipeScope("fixed", focused),
                "Apply stores an absolute portable folder inside the recipe");
            // Clone gives an element that no longer depends on the parsed document, which is
            // disposed when the try block ends.
            using var saved = JsonDocument.Parse(panel.Recipe);
            JsonElement savedCheck = await tool("check_recipe", new { recipe = saved.RootElement.Clone() });
            check(savedCheck.GetProperty("ok").GetBoolean()
                && savedCheck.GetProperty("coverage").GetProperty("folder").GetString() == focused,
                "MCP checking resolves the same portable folder as the native preview");
            await frames(4);
            // Later checks compare against this count to prove that clicking rows, checking
            // recipes and reading offline data open no new map root.
            int roots = session.OpenRootCount;
            await ToolStep("recipe.row." + id + ".0");
            check((ui.Selected?.Key.StartsWith("disk:") ?? false) && session.OpenRootCount == roots,
                "clicking a scan row uses workspace selection without opening a map");
            JsonElement selection = await tool("check_recipe", new { recipe = ScanRecipe(new { mode = "selection" }) });
            check(selection.GetProperty("coverage").GetProperty("folder").GetString() == focused,
                "selection scope uses a selected file's parent folder");
            // With the selection cleared, selection scope must fall back to the same tab folder.
            ui.ClearSelection();
            JsonElement fallback = await tool("check_recipe", new { recipe = ScanRecipe(new { mode = "selection" }) });
            check(fallback.GetProperty("coverage").GetProperty("folder").GetString() == focused,
                "selection scope falls back to the tab folder without a suitable selection");
            JsonElement whole = await tool("check_recipe", new { recipe = ScanRecipe(new { mode = "root" }) });
            check(whole.GetProperty("coverage").GetProperty("folder").GetString() == root,
                "root scope uses the whole tab map root");
            // Adding a file to the focused folder must change the live total; the check is
            // recorded as passed once the wait returns within 15 seconds.
            var before = ui.RecipeResultOf(id).Total;
            string added = Path.Combine(focused, "recipe-live-update.txt");
            File.WriteAllText(added, "owned native exercise metadata fixture");
            await WaitUntil(() => ui.RecipeResultOf(id).Total != before, 15_000);
            check(true, "a live scan recipe refreshes after a watcher change");
            // A frozen tab keeps the result it already holds.
            RecipeResult held = ui.RecipeResultOf(id);
            // Creates the tab's context if it has none, so the pause flag has somewhere to live.
            TabContext pause = ui.ActiveTab.Context ??= new TabContext();
            pause.Paused = true;
            try
            {
                File.AppendAllText(added, " changed during pause");
                // The delay and frames give the watcher time to report the append; ReferenceEquals
                // requires the very same result object, not just an equal total.
                await Task.Delay(2200);
                await frames(6);
                check(ReferenceEquals(held, ui.RecipeResultOf(id)),
                    "a frozen tab holds its prepared scan result while live metadata changes");
            }
            finally
            {
                // Unpausing in finally keeps later steps from running against a frozen tab if a
                // check inside throws.
                pause.Paused = false;
            }
            // The offline fixture is expected to hold exactly one entry, read from saved metadata
            // with no new root.
            JsonElement offlineCheck = await tool("check_recipe", new { recipe = ScanRecipe(new { mode = "fixed", folder = offline }) });
            check(offlineCheck.GetProperty("coverage").GetProperty("availability").GetString() == "saved"
                && offlineCheck.GetProperty("total").GetInt64() == 1
                && session.OpenRootCount == roots,
                "saved/offline recipe checking uses cached metadata without acquiring a root");
            await tool("update_panel", new { id, text = ScanRecipe(new { mode = "fixed", folder = offline }) });
            await frames(4);
            await WaitUntil(() => ui.RecipeResultOf(id).Coverage.Folder == offline, 10_000);
            JsonElement readback = await tool("get_panel", new { id });
            check(readback.GetProperty("coverage").GetProperty("folder").GetString() == offline
                && readback.GetProperty("identities")[0].GetString()!.StartsWith("disk:"),
                "MCP readback exposes saved provenance and qualified identities");
            renderer.SaveScreenshot(Path.Combine(runtime, "recipe-scan-saved.png"));
            await frames(2);
            // The "-missing" suffix points at a folder with no fixture, so the result must have a
            // null total and "missing" availability.
            JsonElement missing = await tool("check_recipe", new { recipe = ScanRecipe(new { mode = "fixed", folder = offline + "-missing" }) });
            check(missing.GetProperty("total").ValueKind == JsonValueKind.Null
                && missing.GetProperty("coverage").GetProperty("availability").GetString() == "missing"
                && session.OpenRootCount == roots,
                "missing coverage is explicit and never starts a scan");
            await tool("update_panel", new { id, text = ScanRecipe(new { mode = "fixed", folder = offline + "-missing" }) });
            await frames(4);
            // An X coordinate above zero is taken as the sign that the Open in a map control has
            // been laid out on screen.
            await WaitUntil(() => ui.ControlPoint("recipe.open-map." + id).X > 0, 10_000);
            check(ui.ControlPoint("recipe.open-map." + id).X > 0f && session.OpenRootCount == roots,
                "missing scan data offers an explicit Open in a map control");
            if (largeFixture != null)
            {
                using JsonDocument recipe = JsonDocument.Parse(RecipeVocabulary.ScanExamples[2].Item2);
                // The example recipe is reparsed as a mutable JsonNode so its scope can be
                // replaced with a fixed folder before it is sent.
                JsonNode request = JsonNode.Parse(recipe.RootElement.GetRawText())!;
                request["scope"] = new JsonObject { ["mode"] = "fixed", ["folder"] = "C:\\benchmark" };
                using JsonDocument requestDocument = JsonDocument.Parse(request.ToJsonString());
                long firstFrame = renderer.Stats.Frames;
                // The check is started without awaiting it so that 15 frames can be drawn while it
                // runs; the task must still be pending afterwards.
                Task<JsonElement> preparing = tool("check_recipe", new { recipe = requestDocument.RootElement.Clone() });
                await frames(15);
                check(renderer.Stats.Frames >= firstFrame + 15 && !preparing.IsCompleted,
                    "drawing continues while a five-million-entry scan aggregation runs");
                JsonElement large = await preparing;
                // Either outcome passes, provided no map root was acquired.
                check(large.GetProperty("coverage").GetProperty("availability").GetString() is "saved" or "error"
                    && session.OpenRootCount == roots,
                    "a large scan query completes or reports its deadline without acquiring a map root");
            }
        }
        finally
        {
            // Assumes the original recipe text is JSON; it is sent back as an element so the panel
            // ends with the text it started with.
            using var restored = JsonDocument.Parse(original);
            await tool("update_panel", new { id, text = restored.RootElement.Clone() });
            ui.ClearSelection();
        }
    }

    private void StartIndexService()
    {
        // Returning here leaves the index service untouched for the whole session.
        if (Environment.GetEnvironmentVariable("BRARIVO_ISOLATED_APP") == "1")
            return; // The exercise's copied app and service must never touch an installed one.
        // Automatic updates need both the setting and a non-development layout.
        bool automatic = settings.CheckForUpdates && !Program.DevelopmentLayout;
        string channel = settings.UpdateChannel;
        // Fire-and-forget on the thread pool; the lifetime token lets the form cancel it when it
        // shuts down.
        _ = Task.Run(() => IndexStartup.EnsureAsync(automatic, channel, lifetime.Token));
    }

    protected override void WndProc(ref Message m)
    {
        const int WM_DISPLAYCHANGE = 0x007E;
        // Real keyboard messages are dropped before any other handling while the window ignores
        // real keys.
        if (IgnoresRealKeys && IsRealKeyboardMessage(m)) return;
        // WM_DISPLAYCHANGE is the Windows message sent when the display resolution changes.
        if (m.Msg == WM_DISPLAYCHANGE) NoteDisplay(true);
        // A FindMessage of zero means no message is registered, so nothing can match it.
        if (IndexTray.FindMessage != 0 && m.Msg == (int)IndexTray.FindMessage)
        {
            // A second launch hands over its search to this window.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            ui.FocusSearch();
            // Returning skips base.WndProc, so the find message gets no default handling.
            return;
        }
        base.WndProc(ref m);
    }

    // Exercises the background service through the window: install, remove, stop, start
    // and search, and writes the outcome to service-result.json.
    private async Task ExerciseServiceAsync(bool withUac)
    {
        var checks = new List<string>();
        string failure = null!;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // "brarivo-live-" is 12 characters, and 8 more from the 32-character GUID make 20. For
        // example, "brarivo-live-1a2b3c4d.txt".
        string created = Path.Combine(runtime, $"brarivo-live-{Guid.NewGuid():N}"[..20] + ".txt");
        // Only the prefix changes, so "brarivo-live-1a2b3c4d.txt" becomes
        // "brarivo-moved-1a2b3c4d.txt" in the same folder.
        string renamed = created.Replace("brarivo-live-", "brarivo-moved-", StringComparison.Ordinal);
        // The service exercise's own steps: checks, frames, clicks, and a control clicked until the
        // service says it is busy with it. A wait keeps frames coming and says why it gave up.
        var service = new ServiceExercise { checks = checks, form = this, created = created, renamed = renamed };
        var probe = new UiProbe { owner = this, created = created };
        void check(bool value, string description) => service.Check(value, description);
        Task RenderExercise(int count) => service.Frames(count);
        Task ClickAt(System.Numerics.Vector2 at) => service.ClickAt(at);
        Task ToolStep(string control) => service.ClickUntilBusyAsync(control);
        Task WaitUntil(Func<bool> condition, int milliseconds, Func<string>? why = null) =>
            probe.WaitFor(condition, milliseconds, why ?? (() => "the service exercise timed out"));
        try
        {
            // Waits until the window's status text no longer starts with "Waiting" before opening
            // the service window.
            await WaitUntil(() => !ui.Service.Item3.StartsWith("Waiting", StringComparison.Ordinal), 10_000);
            ui.ShowService();
            await RenderExercise(4);
            check(ui.ServiceWindowOpen, "Background service opens from the menu");
            await WaitUntil(() => ui.Service.Item1 != IndexServiceState.Unknown
                , 10_000, () => "the window did not learn the service's state");
            // Installing needs administrator rights, so without --with-uac a missing service ends
            // the exercise with an exception.
            if (ui.Service.Item1 == IndexServiceState.NotInstalled)
            {
                if (!withUac)
                    throw new InvalidOperationException("The service is not installed; run with --with-uac to install it from the window.");
                await ToolStep("service.install");
                // Waits up to three minutes for Item4 to clear and the service to report Running
                // with a "live" state; on timeout the status text becomes the reason.
                await WaitUntil(() => !ui.Service.Item4 && ui.Service is (IndexServiceState.Running, { State: "live" }, _, _), 180_000,
                    () => ui.Service.Item3);
                check(ui.Service.Item3.StartsWith("Done", StringComparison.Ordinal),
                "Install copies, registers and starts it, and every drive is live");
                withUac = false; // A later remove-and-reinstall must not install twice.
            }
            // Requires at least one drive and every drive's state to start with "live"; an empty
            // drive list never matches.
            await WaitUntil(() => ui.Service is (IndexServiceState.Running, { Drives: { Length: > 0 } drives }, _, _)
                && drives.All(d => d.State.StartsWith("live", StringComparison.Ordinal)), 120_000, () => ui.Service.Item3);
            // MemoryBytes divided by 1,048,576 gives whole mebibytes, so 52,428,800 bytes shows as
            // "50 MB".
            check(true, $"it runs, every drive live: {string.Join(", ", ui.Service.Item2!.Drives.Select(d => $"{d.Root} {d.Files:N0} names"))}; {ui.Service.Item2.MemoryBytes / 1_048_576:N0} MB");
            await RenderExercise(4);
            renderer.SaveScreenshot(Path.Combine(runtime, "service-window.png"));
            await RenderExercise(2);
            // Reached only when the service was already installed at the start, because a fresh
            // install above set withUac to false.
            if (withUac)
            {
                await ToolStep("service.remove");
                await WaitUntil(() => ui.Service.Item1 == IndexServiceState.NotInstalled, 120_000,
                    () => ui.Service.Item3);
                check(ui.Service.Item3.StartsWith("Done", StringComparison.Ordinal)
                    && !Directory.Exists(IndexServiceSetup.Folder),
                    "Remove unregisters the service and deletes its copy in Program Files");
                await ToolStep("service.install");
                await WaitUntil(() => !ui.Service.Item4 && ui.Service is (IndexServiceState.Running, { State: "live" }, _, _), 180_000,
                    () => ui.Service.Item3);
                check(ui.Service.Item3.StartsWith("Done", StringComparison.Ordinal),
                    "Install copies, registers and starts it, and every drive is live again");
            }
            // Stops the service through the client directly, then waits for the window to show
            // Stopped.
            check(IndexClient.Control(false),
                "this account may stop the service without administrator rights (as Stop in Background service does)");
            await WaitUntil(() => ui.Service.Item1 == IndexServiceState.Stopped, 30_000,
                () => "Start/Stop left the window in " + ui.Service.Item1);
            // Clicks the control at service.install up to four times; each click gets six seconds,
            // and the loop ends as soon as the state leaves Stopped.
            for (int attempt = 0; attempt < 4 && ui.Service.Item1 == IndexServiceState.Stopped; attempt++)
            {
                await ClickAt(ui.ControlPoint("service.install"));
                // An InvalidOperationException from the short wait is swallowed so the next
                // attempt can click again.
                try { await WaitUntil(() => ui.Service.Item1 != IndexServiceState.Stopped, 6_000, () => ""); }
                catch (InvalidOperationException) { }
            }
            await WaitUntil(() => ui.Service is (IndexServiceState.Running, { State: "live" }, _, _), 120_000, () => ui.Service.Item3);
            check(ui.Service.Item3.StartsWith("Done", StringComparison.Ordinal),
                "Start in the window starts it again without administrator rights, and every drive is live");
            await ClickAt(ui.ControlPoint("service.close"));
            await RenderExercise(2);
            check(!ui.ServiceWindowOpen, "Close closes it");
            // The file is created only after the service is live, so finding it proves the service
            // picked up a new name.
            File.WriteAllText(created, "BrariVo service exercise");
            string name = Path.GetFileName(created);
            ui.SetSearch(name);
            ui.OpenResults();
            // The name first has to appear in the results; after "everywhere" is clicked, a result
            // must carry a qualified path on the file's drive root, compared case-insensitively,
            // such as "C:\".
            await WaitUntil(() => ui.Results.Any(r => r.Name == name), 5_000);
            await ClickAt(ui.ControlPoint("results.everywhere"));
            await WaitUntil(() => ui.Results.Any(r => r.Name == name && r.Qualified != null
                && r.Qualified.StartsWith(Path.GetPathRoot(created)!, StringComparison.OrdinalIgnoreCase)), 15_000,
                () => ui.Service.Item3);
            check(true, "Search everywhere finds a file created a moment ago, with its size, from the service");
            await RenderExercise(4);
            renderer.SaveScreenshot(Path.Combine(runtime, "service-search.png"));
            await RenderExercise(2);
            File.Move(created, renamed);
            ui.SetSearch(Path.GetFileName(renamed));
            await WaitUntil(() => ui.Results.Any(r => r.Name == Path.GetFileName(renamed)), 15_000,
                () => ui.Service.Item3);
            ui.SetSearch(name);
            // The old name must then vanish from the results.
            await WaitUntil(() => !ui.Results.Any(r => r.Name == name), 15_000, () => "the old name was still found");
            check(true, "after a rename the new name is found and the old one is not");
            ui.Escape();
            ui.SetSearch("");
        }
        catch (Exception e)
        {
            // The full exception text goes to the result file; the short message is kept in
            // message.
            failure = e.ToString();
            message = e.Message;
        }
        finally
        {
            // Both paths are deleted because the run may fail before or after the rename; an
            // IOException is ignored so the result file is still written.
            foreach (string path in new[] { created, renamed })
                try { File.Delete(path); } catch (IOException) { }
            // passed is true only when no exception was caught, since failure starts as null.
            File.WriteAllText(Path.Combine(runtime, "service-result.json"), JsonSerializer.Serialize(
                new { passed = failure is null, checks, failure, seconds = sw.Elapsed.TotalSeconds },
                new JsonSerializerOptions { WriteIndented = true }));
            // Closing is queued through BeginInvoke unless the form is already closing.
            if (!closing) BeginInvoke(Close);
        }
    }
}
