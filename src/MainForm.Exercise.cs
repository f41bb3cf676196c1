using System.Diagnostics;
using System.Numerics;

namespace BrariVo;

// What the exercises (this window's own and the host's) drive the window through: frames,
// clicks, keys and typing as a person gives them, and the state they read back.
public sealed partial class MainForm
{
    /// <summary>The keyboard state of one Files pane: which pane BrariVo gave the keyboard to,
    /// whether it has it, whether a text field is taking typing, and the pane's filter text.</summary>
    internal sealed record FilesKeyState(string RequestedPanelId, bool Ready, bool Active, string Filter);

    internal long ExerciseFrames => FrameCount;

    /// <summary>Counted frames: each one drawn after it was asked for.</summary>
    internal Task WaitFramesAsync(int count) => Frames(count);

    private Task WaitForFrames(int count) => Frames(count);

    internal Task CaptureAsync(string name) => CaptureShot(name);

    private Task ClosePopupAsync() => EscapeOnce();

    internal void OpenSource(string source)
    {
        renderer?.ActivateContext();
        ui.OpenSource(source);
        WakeFrame(false);
    }

    /// <summary>The tabs as saved in the runtime folder, read back from disk.</summary>
    private static IEnumerable<WorkspaceTab> PersistedTabs(string runtime) =>
        UserSettings.Load(runtime)?.Workspaces ?? Enumerable.Empty<WorkspaceTab>();

    internal void ExerciseScreenshot(string path)
    {
        SaveScreenshotForExercise(path);
        WakeFrame(false);
    }

    /// <summary>Keeps the window in its realtime loop, as recent input does.</summary>
    internal void ExerciseKeepActive()
    {
        if (closing || IsDisposed) return;
        lastInput = clock.Elapsed.TotalSeconds;
        WakeFrame(false);
    }

    internal void CancelScreenshotForExercise() => renderer?.CancelScreenshot();

    /// <summary>Draws until every named control has been laid out in a fresh frame, so its
    /// position is current for the click that follows.</summary>
    internal async Task RefreshSavedSearchControls(string[] ids)
    {
        await Frames(2);
        try
        {
            await WaitUntil(() =>
            {
                WakeFrame(false);
                return ids.All(ui.HasControl);
            }, 8000);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("Controls were not drawn: " + string.Join(", ", ids.Where(id => !ui.HasControl(id))));
        }
        await Frames(1);
    }

    internal async Task ClickSavedSearchControl(string id, MouseButtons button)
    {
        await RefreshSavedSearchControls([id]);
        await ClickForExercise(ui.ControlPoint(id), button);
        await Frames(2);
    }

    internal Task ClickControlForPolish(string id) => ClickSavedSearchControl(id, MouseButtons.Left);

    /// <summary>A click with modifier keys held around it, released together afterwards.</summary>
    internal async Task ClickForPolishExercise(Vector2 at, Keys modifiers)
    {
        FeedKey(new KeyEventArgs(modifiers), true);
        await Frames(1);
        await ClickForExercise(at, MouseButtons.Left);
        FeedKey(new KeyEventArgs(Keys.None), false);
        await Frames(2);
    }

    /// <summary>The pointer over a point, then one wheel turn of the given delta (120 a notch).</summary>
    internal async Task WheelForPolishExercise(Vector2 at, int delta)
    {
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, 0));
        await Frames(2);
        OnWheel(this, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, delta));
        await Frames(3);
    }

    /// <summary>The next frame rebuilds the whole interface rather than reusing the prepared one.</summary>
    internal void ForcePolishRedraw()
    {
        lastFullFrame = double.NegativeInfinity;
        WakeFrame(false);
    }

    internal object GraphicsStateForPolish => new
    {
        adapter = renderer?.Stats.Adapter,
        frames = renderer?.Stats.Frames,
        visible = renderer?.Stats.VisibleInstances,
        uiScale = frameUiScale,
        width = ClientSize.Width,
        height = ClientSize.Height,
        suspended = renderingSuspended,
        uiErrors = uiErrorCount,
    };

    internal Task PressFilesForExercise(Keys key) => PressKey(key);

    /// <summary>Characters typed into whatever has ImGui's keyboard.</summary>
    internal async Task TypeForExercise(string text)
    {
        renderer?.ActivateContext();
        foreach (char character in text) ImGuiNET.ImGui.GetIO().AddInputCharacter(character);
        await Frames(2);
    }

    /// <summary>Clicks into a text field, selects what it holds and types the replacement over it.</summary>
    internal async Task ReplaceSavedSearchInput(string id, string text)
    {
        await ClickSavedSearchControl(id, MouseButtons.Left);
        await PressKey(Keys.Control | Keys.A);
        await PressKey(Keys.Back);
        await TypeForExercise(text);
    }

    /// <summary>A new favourite group made where a person makes one: New in the group's body,
    /// the name typed, Save; the group's id once it is in the favourites.</summary>
    internal async Task<string> CreateSavedSearchGroup(string parent, string name)
    {
        PanelState panel = WorkspaceLayout.VisibleFiles(ui.ActiveTab).FirstOrDefault()
            ?? throw new InvalidOperationException("A new favourite group needs a visible Files pane.");
        renderer?.ActivateContext();
        ui.NavigateFavouriteForExercise(panel.Id, parent);
        await ClickSavedSearchControl("files.fav.new.body." + panel.Id, MouseButtons.Left);
        await ReplaceSavedSearchInput("files.fav.name.input", name);
        await ClickSavedSearchControl("files.fav.name.save", MouseButtons.Left);
        await WaitUntil(() => settings.Favourites.Children(parent).Any(e => e.Group && e.Name == name), 45000);
        return settings.Favourites.Children(parent).Single(e => e.Group && e.Name == name).Id;
    }

    internal string SavedSearchDiagnosticState(string panelId)
    {
        PanelState? panel = ui.ActiveTab.Panel(panelId);
        if (panel is null) return "no panel " + panelId + " in the active tab";
        var query = ui.SearchState(panelId);
        return $"location {panel.FilesLocation.Kind} '{panel.FilesLocation.Path}', group '{panel.FavouriteGroupId}', " +
            $"query '{query?.Query}' ({query?.Result?.State}, {query?.Result?.Hits.Length} hits), rows {ui.FilesShown(panelId).Length}, " +
            $"selection {ui.FilesSelection(panelId).Length}, message '{session.Message}'";
    }

    internal string FavouriteStateForExercise(string panelId)
    {
        PanelState? panel = ui.ActiveTab.Panel(panelId);
        if (panel is null) return "no panel " + panelId + " in the active tab";
        return $"group '{panel.FavouriteGroupId}', location {panel.FilesLocation.Kind} '{panel.FilesLocation.Path}', " +
            $"cursor '{ui.FilesCursor(panelId)}', rows {ui.FilesShown(panelId).Length}";
    }

    internal FilesKeyState FilesKeyStateForExercise(string panelId)
    {
        renderer?.ActivateContext();
        var state = ui.FilesKeyStateForExercise(panelId);
        return new FilesKeyState(state.PanelId, state.HasKeyboard, state.WantsText, state.FilterText);
    }

    internal string[] FilesShownForExercise(string panelId) => ui.FilesShown(panelId);

    /// <summary>The pane's rows have been drawn to their end.</summary>
    internal bool FilesRowsReady(string panelId) => ui.HasControl("files.listend." + panelId);

    internal void NavigateFilesForExercise(string panelId, string folder)
    {
        renderer?.ActivateContext();
        ui.NavigateFilesForExercise(panelId, folder);
        WakeFrame(false);
    }

    internal void SetFilesViewStepForExercise(string panelId, int step)
    {
        renderer?.ActivateContext();
        ui.SetFilesViewStepForExercise(panelId, step);
        WakeFrame(false);
    }

    private long searchTypedAt;

    /// <summary>From the first typed character to the first drawn frame that shows the expected row.</summary>
    internal double SearchInputToVisibleMs { get; private set; }

    internal async Task TypeSearchFixture(string panelId, string text)
    {
        searchTypedAt = Stopwatch.GetTimestamp();
        await ReplaceSavedSearchInput("search.input." + panelId, text);
    }

    internal async Task WaitForSearchHit(string panelId, string path)
    {
        await WaitUntil(() =>
        {
            WakeFrame(false);
            return ui.SearchState(panelId)?.Result?.Hits.Any(h => h.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) == true;
        }, 45000);
        await Frames(1);
        SearchInputToVisibleMs = Stopwatch.GetElapsedTime(searchTypedAt).TotalMilliseconds;
    }

    /// <summary>The window has drawn and can take a folder request.</summary>
    internal bool ActivationReady => Ready && applicationShown;

    /// <summary>A folder from outside (Explorer, the command line) opened in the given Files pane:
    /// in a new folder tab when the pane is busy, or in place of a fresh one.</summary>
    internal bool OpenExternalFolder(string workspaceId, string panelId, ApplicationRequest request,
        bool createNewIfBusy, bool operationDisplaced)
    {
        if (closing) return false;
        renderer?.ActivateContext();
        if (!ui.OpenExternalFolder(workspaceId, panelId, request, createNewIfBusy, operationDisplaced)) return false;
        BringForward(false);
        return true;
    }

    internal void ShowExternalFolderFailure(ApplicationRequest request, string reason)
    {
        if (closing) return;
        message = reason + " (" + request.Path + ")";
        BringForward(false);
    }

    /// <summary>A Files pane of the active tab is showing the notice for a requested item it cannot
    /// show yet.</summary>
    internal bool PendingExternalNoticeDrawn =>
        ui.ActiveTab.Panels.Any(p => p.Kind == PanelKind.Files && ui.HasControl("files.external.dismiss." + p.Id));

    /// <summary>Said once, in the first window: Windows may refuse programs BrariVo opens.</summary>
    internal void ShowLaunchPolicyWarning(ProcessLaunchPolicy policy) =>
        message = policy.Summary + ": Windows may refuse a program or linked folder opened from BrariVo.";

    internal void CloseTabForExercise(string tabId)
    {
        if (ui.Tabs.FirstOrDefault(t => t.Id == tabId) is not { } tab) return;
        renderer?.ActivateContext();
        ui.CloseTab(tab);
        WakeFrame(false);
    }

    internal string NewTabForExercise(string template)
    {
        renderer?.ActivateContext();
        WorkspaceTab tab = ui.NewTab(template, false);
        WakeFrame(false);
        return tab.Id;
    }

    /// <summary>Two folder tabs opened on a folder in the tab's Files pane, and the second closed again.</summary>
    internal void FolderTabsForExercise(string tabId, string folder)
    {
        WorkspaceTab tab = settings.Workspaces.Single(t => t.Id == tabId);
        PanelState files = tab.Panels.First(p => p.Kind == PanelKind.Files);
        renderer?.ActivateContext();
        WorkspaceLayout.OpenFolderTab(tab, files.Id, FilesLocation.ForFolder(folder));
        PanelState? second = WorkspaceLayout.OpenFolderTab(tab, files.Id, FilesLocation.ForFolder(folder));
        if (second is not null) WorkspaceLayout.Remove(tab, second.Id);
        session.SaveSettings();
        WakeFrame(false);
    }

    internal void ShowSheetTabForExercise(WorkspaceTab tab)
    {
        renderer?.ActivateContext();
        ui.InsertNewTab(tab, new());
        WakeFrame(false);
    }

    /// <summary>The map shows the given view and lens for the session's root, fully opened.</summary>
    internal bool MapSceneReadyForExercise(FilesystemViewMode mode, MapLens lens) =>
        scene is { } shown && !session.Opening && shown.FilesystemView == mode && shown.Items.Length > 0 &&
        shown.Root.Equals(session.Status.Root, StringComparison.OrdinalIgnoreCase) &&
        (lens == MapLens.Size || shown.Legend?.Lens == lens);

    internal void FitMapForExercise()
    {
        renderer?.ActivateContext();
        Fit();
        WakeFrame(false);
    }

    internal Task SelectOverheadForExercise()
    {
        renderer?.ActivateContext();
        OverheadView();
        return Frames(2);
    }

    /// <summary>Fit returns the camera to the usual angled view.</summary>
    internal Task SelectNaturalForExercise()
    {
        renderer?.ActivateContext();
        Fit();
        return Frames(2);
    }

    /// <summary>The foreground taken for input that comes from the hardware, not from BrariVo.</summary>
    internal async Task<bool> FocusForHardwareExerciseAsync()
    {
        BringForward(false);
        for (int attempt = 0; attempt < 20 && GetForegroundWindow() != Handle; attempt++)
        {
            Activate();
            await Task.Delay(100);
        }
        return GetForegroundWindow() == Handle;
    }

    /// <summary>An owned modal dialog runs its own message pump for a moment and closes; the
    /// other windows keep drawing meanwhile.</summary>
    internal Task ExerciseOwnedDialogAsync()
    {
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        BeginInvoke(() =>
        {
            try
            {
                using var dialog = new Form
                {
                    Text = "BrariVo", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
                    ClientSize = new Size(320, 120), FormBorderStyle = FormBorderStyle.FixedDialog,
                };
                using var close = new System.Windows.Forms.Timer { Interval = 750 };
                close.Tick += (_, _) => { close.Stop(); dialog.Close(); };
                dialog.Shown += (_, _) => close.Start();
                dialog.ShowDialog(this);
                finished.SetResult(true);
            }
            catch (Exception error) { finished.SetException(error); }
        });
        return finished.Task;
    }

    /// <summary>The item-menu exercise the host runs is this window's own.</summary>
    internal Task ExerciseItemCommandMenusAsync(List<object> checks) => RunTutorialAsync(checks);

    /// <summary>The window holds the focus (it was activated and not left since).</summary>
    internal bool ExerciseFocused => windowActive && !closing;

    internal bool FilesShownPath(string panelId, string path) =>
        ui.FilesShown(panelId).Contains(path, StringComparer.OrdinalIgnoreCase);

    /// <summary>The row is shown and its thumbnail has reached the GPU.</summary>
    internal bool RowImageLoaded(string panelId, string path) =>
        FilesShownPath(panelId, path) && ui.VisualImageReady(path, true);

    // Steps the host's exercises ask of one window. Of their own sequences little or nothing
    // survives; each does what its name and its caller show and claims no check of its own.

    /// <summary>
    /// --process-motion-exercise. None of its steps survive, so it only waits until the window
    /// has a scene and its process motion has come to rest, then closes.
    /// </summary>
    private async Task ExerciseProcessMotionAsync()
    {
        try { await WaitUntil(() => { WakeFrame(false); return scene is not null && !processMotion.IsMoving; }, 30000); }
        finally { if (!closing) BeginInvoke(Close); }
    }

    /// <summary>
    /// The multi-window exercise's Files navigation step. Its sequence is lost (FilesCheck and
    /// its sub-checks survive without the steps that drove them), so this only takes the window's
    /// first Files pane to the fixture folder and back, waiting each time until its rows are
    /// drawn.
    /// </summary>
    internal async Task ExerciseFilesNavigationAsync(string root, List<object> checks)
    {
        if (ui.ActiveTab.Panels.FirstOrDefault(p => p.Kind == PanelKind.Files) is not { } files) return;
        string before = files.Folder;
        ui.NavigateFilesForExercise(files.Id, root);
        await WaitUntil(() => { WakeFrame(false); return Paths.Normalize(files.Folder).Equals(Paths.Normalize(root), StringComparison.OrdinalIgnoreCase) && FilesRowsReady(files.Id); }, 10000);
        if (before.Length == 0) return;
        ui.NavigateFilesForExercise(files.Id, before);
        await WaitUntil(() => { WakeFrame(false); return Paths.Normalize(files.Folder).Equals(Paths.Normalize(before), StringComparison.OrdinalIgnoreCase) && FilesRowsReady(files.Id); }, 10000);
    }

    /// <summary>
    /// While the window draws without a frame limit, a key press posted to its native message
    /// queue and a Windows Forms timer must both still be handled, and drawing must go on. The
    /// counts seen are recorded; the answer is whether both were handled within two seconds.
    /// </summary>
    internal async Task<bool> ExerciseUnlimitedInputAsync(List<object> checks)
    {
        bool keyed = false, ticked = false;
        KeyEventHandler onKey = (_, e) => { if (e.KeyCode == Keys.F24) keyed = true; };
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) => ticked = true;
        long frames = ExerciseFrames;
        var clock = Stopwatch.StartNew();
        KeyDown += onKey;
        try
        {
            timer.Start();
            // WM_KEYDOWN and WM_KEYUP for F24, a key nothing in the window answers to.
            PostMessage(Handle, 0x0100, (nint)Keys.F24, 1);
            PostMessage(Handle, 0x0101, (nint)Keys.F24, unchecked((nint)0xC0000001));
            while ((!keyed || !ticked) && clock.Elapsed < TimeSpan.FromSeconds(2)) await Task.Delay(10);
        }
        finally
        {
            KeyDown -= onKey;
            timer.Stop();
        }
        long drawn = ExerciseFrames - frames;
        checks.Add(new { check = "unlimited input observation", pass = true, keyed, ticked, frames = drawn, milliseconds = clock.Elapsed.TotalMilliseconds });
        return keyed && ticked && drawn > 0;
    }

    /// <summary>The favourite whose menu is open, read from the Remove command that menu draws;
    /// null while no favourite menu is open.</summary>
    internal FavouriteEntry? FavouriteMenu =>
        settings.Favourites.Entries.FirstOrDefault(entry => ui.HasControl("files.fav.remove." + entry.Id));

    /// <summary>The name of the favourite whose menu is open over a row of this pane, or null.</summary>
    internal string? FavouriteMenuTextForExercise(string panelId) =>
        FavouriteMenu is { } entry && ui.HasControl("files.fav.row." + panelId + "." + entry.Id) ? entry.Name : null;

    /// <summary>
    /// From any thread: the query panel takes this find text and asks again at once, as an edit
    /// would, so a stale search is in flight when the next one starts.
    /// </summary>
    internal void ReprepareQueryPanel(PanelState panel, string find) => Invoke(() =>
    {
        if (ui.QueryState(panel.Id) is not { } view) return;
        view.Text = find;
        ui.RefreshQueryView(panel.Id);
        WakeFrame(false);
    });

    /// <summary>
    /// From any thread: twenty timed searches for the pattern in the window's query panel, on the
    /// window's thread. Clicking into the field and clearing it is setup and not timed; each sample
    /// runs from the first typed character to the first frame drawn after the new answer for the
    /// pattern arrived. The phase finishes with the error text when a sample fails.
    /// </summary>
    internal ExercisePhase StartQueryPerformanceSuite(string pattern)
    {
        var phase = new ExercisePhase();
        BeginInvoke(async () =>
        {
            try
            {
                string panelId = ui.ActiveTab.Panels.Single().Id, input = "search.input." + panelId;
                for (int sample = 0; sample < 20; sample++)
                {
                    await ClickSavedSearchControl(input, MouseButtons.Left);
                    await PressKey(Keys.Control | Keys.A);
                    await PressKey(Keys.Back);
                    await Frames(2);
                    NameResults? prior = ui.QueryState(panelId)?.Result;
                    long typed = Stopwatch.GetTimestamp();
                    await TypeForExercise(pattern);
                    await WaitUntil(() =>
                    {
                        WakeFrame(false);
                        return ui.QueryState(panelId) is { } view && view.AnsweredDefinition?.Query == pattern
                            && view.Result is not null && !ReferenceEquals(view.Result, prior);
                    }, 30000);
                    await Frames(1);
                    phase.Observe(new
                    {
                        pattern, sample,
                        firstPresentableMilliseconds = Stopwatch.GetElapsedTime(typed).TotalMilliseconds,
                        rows = ui.QueryState(panelId)?.Result?.Hits.Length ?? 0,
                    });
                }
                phase.Finish();
            }
            catch (Exception error) { phase.Finish(error.Message); }
        });
        return phase;
    }
}
