using ImGuiNET;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Keys = System.Windows.Forms.Keys;

namespace BrariVo;

/// <summary>The application window: a native WinForms window for the surface and for input, with
/// every panel, button and list drawn by ImGui.</summary>
public sealed partial class MainForm : Form
{
    // Pointer.  The left button has two roles, decided by where it goes down.
    //
    //   On the map        A press that does not move is a selection; once it moves it pans.
    //
    //   Elsewhere         It is that control's own.  That includes the splitter between two
    //                     treemaps, which otherwise falls straight through to the map behind it.
    //
    // The right button orbits, and opens the context menu when it does not move; the middle pans.
    //
    // Side button one (XBUTTON1) is back, side button two (XBUTTON2) is forward, unless a panel
    // under the pointer takes them.  They reach ImGui alongside the other buttons.
    private void OnMouseDown(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (closing || IsDisposed) return;
        renderer?.ActivateContext();
        if (renderer is null) return;
        double now;
        // The seam is tested before ImGui hears of the press, and only when no drag is under way,
        // so the splitter takes the button and nothing behind it does.
        if (e.Button == System.Windows.Forms.MouseButtons.Left && dragging == System.Windows.Forms.MouseButtons.None
          && ui.SeamAt(new Vector2(e.X, e.Y)))
        {
            ui.BeginSeamDrag(new Vector2(e.X, e.Y));
            Capture = true;
            lastInput = clock.Elapsed.TotalSeconds;
            return;
        }
        ImGuiIOPtr io = ImGui.GetIO();
        io.AddMouseButtonEvent(ImGuiButtonOf(e.Button), true);

        // The side buttons go to ImGui first, then become history steps only where no panel claims
        // the pointer; they never start a camera gesture.
        if (e.Button is System.Windows.Forms.MouseButtons.XButton1 or System.Windows.Forms.MouseButtons.XButton2)
        {
            if (!ui.CapturesPointer(new Vector2(e.X, e.Y), false))
            {
                ui.NavigateHistory(e.Button == System.Windows.Forms.MouseButtons.XButton1 ? -1 : +1);
            }
            lastInput = clock.Elapsed.TotalSeconds;
            return;
        }

        now = clock.Elapsed.TotalSeconds;
        // A second button pressed during a drag still reaches ImGui above, but never starts a
        // gesture of its own.
        if (dragging != System.Windows.Forms.MouseButtons.None)
        {
            lastInput = now;
            return;
        }
        // A right or middle press that comes back quickly after a drag that had moved takes up
        // that drag again, and counts as moved, so it can neither select nor open a menu.
        if (releasedMoved && e.Button == releasedButton && e.Button is System.Windows.Forms.MouseButtons.Right or System.Windows.Forms.MouseButtons.Middle
            && now - releasedAt < DragResumeSeconds)
        {
            dragging = e.Button;
            Capture = true;
            gestureMoved = true;
            previousMouse = e.Location;
            lastInput = now;
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // The orbit restarts from the camera as it is now, but keeps the pivot of the
                // earlier drag.
                orbitMouse = e.Location;
                orbitTarget = camera.Target;
                orbitAzimuth = camera.Azimuth;
                orbitElevation = camera.Elevation;
            }
            return;
        }

        mouseDown = previousMouse = e.Location;
        bool rightButton = e.Button == System.Windows.Forms.MouseButtons.Right;

        // A click on a panel is that panel's; over the map it is the camera's.
        if (!ui.CapturesPointer(new Vector2(e.X, e.Y), rightButton))
        {
            dragging = e.Button;
            Capture = true;
            gestureMoved = false;
            // The item is picked at the press, so a click selects or opens a menu on what was
            // under the pointer then, wherever it is released.
            pressedItem = Pick(e.Location, rightButton);

            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // The pivot is decided at the press, and kept for the whole drag.  Deciding it per
                // frame would move it towards whatever is under the cursor as the pointer passed
                // over it, and the camera target would wander with the drag.
                orbitPivot = CameraNavigation.Pivot(camera, pressedItem, Canvas.ToLocal(new Vector2(e.X, e.Y)), Canvas.Size);
                orbitMouse = e.Location;
                orbitTarget = camera.Target;
                orbitAzimuth = camera.Azimuth;
                orbitElevation = camera.Elevation;
                orbitSnap = (ModifierKeys & Keys.Shift) != 0;
            }
        }
        lastInput = clock.Elapsed.TotalSeconds;
    }

    private void OnMouseMove(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (closing || IsDisposed) return;
        renderer?.ActivateContext();
        if (renderer is null) return;
        ui.PointerAt(new Vector2(e.X, e.Y));
        bool overSeam = dragging == System.Windows.Forms.MouseButtons.None && ui.SeamAt(new Vector2(e.X, e.Y));
        ImGuiIOPtr io = ImGui.GetIO();
        // Over the seam, ImGui is told the pointer is nowhere, so no panel hovers or takes the
        // press that belongs to the splitter.
        io.AddMousePosEvent(overSeam ? float.MinValue : e.X, overSeam ? float.MinValue : e.Y);

        if (ui.SeamDragging)
        {
            lastInput = clock.Elapsed.TotalSeconds;
            WakeFrame(false);
            return;
        }

        lastInput = clock.Elapsed.TotalSeconds;
        // A press counts as a drag only after 6 pixels at 100% and 96 DPI; at a UI scale of 1.5 on
        // a 144 DPI screen that is 6 × 1.5 × 144 / 96 = 13.5 pixels.
        if (dragging != System.Windows.Forms.MouseButtons.None && Vector2.Distance(new Vector2(e.X, e.Y), new Vector2(mouseDown.X, mouseDown.Y)) > 6 * settings.UiScale * DeviceDpi / 96)
        {
            gestureMoved = true;
        }

        // Right drag atop the map orbits around the pivot chosen at the press; Shift snaps it.
        if (dragging == System.Windows.Forms.MouseButtons.Right && gestureMoved)
        {
            bool snap = (ModifierKeys & Keys.Shift) != 0;
            // When Shift changes mid-drag, the replay restarts from the current camera and
            // pointer, so the view does not jump to the snapped or unsnapped angle of the whole
            // drag.
            if (snap != orbitSnap)
            {
                orbitSnap = snap;
                orbitMouse = previousMouse;
                orbitTarget = camera.Target;
                orbitAzimuth = camera.Azimuth;
                orbitElevation = camera.Elevation;
            }
            // Replay the whole drag from where the button went down, every move: reassigning an
            // absolute angle is stable, accumulating deltas frame to frame is not (they are
            // coalesced and vanish when a frame is redundant and not redrawn).
            camera.Target = orbitTarget;
            camera.Azimuth = orbitAzimuth;
            camera.Elevation = orbitElevation;
            (float azimuth, float elevation) = CameraNavigation.Tumble(orbitAzimuth, orbitElevation, new Vector2(e.X - orbitMouse.X, e.Y - orbitMouse.Y), snap);
            camera.OrbitAround(orbitPivot, azimuth, elevation);
            CameraChanged();
        }

        // Middle drag, or a left drag that has moved, pans the world in step with the cursor, so
        // the world point that started under the cursor is the one under it at the end.
        if (dragging == System.Windows.Forms.MouseButtons.Middle || (dragging == System.Windows.Forms.MouseButtons.Left && gestureMoved))
        {
            // Pans by the step since the last move, in canvas coordinates, not from the press, so
            // it adds up one event at a time.
            camera.Pan(Canvas.ToLocal(new Vector2(previousMouse.X, previousMouse.Y)), Canvas.ToLocal(new Vector2(e.X, e.Y)), Canvas.Size);
            CameraChanged();
        }

        previousMouse = e.Location;
        if (dragging == System.Windows.Forms.MouseButtons.None)
        {
            // Hover follows the pointer only while no button is held, so a drag does not flicker
            // the highlight.
            hovered = Pick(e.Location, false);
        }
    }

    private void OnMouseUp(object? sender, System.Windows.Forms.MouseEventArgs e)
    {
        if (closing || IsDisposed) return;
        renderer?.ActivateContext();
        if (renderer is null) return;
        if (e.Button == System.Windows.Forms.MouseButtons.Left && ui.SeamDragging)
        {
            ui.EndSeamDrag();
            Capture = false;
            lastInput = clock.Elapsed.TotalSeconds;
            return;
        }
        ImGuiIOPtr io = ImGui.GetIO();
        io.AddMouseButtonEvent(ImGuiButtonOf(e.Button), false);
        if (e.Button is System.Windows.Forms.MouseButtons.XButton1 or System.Windows.Forms.MouseButtons.XButton2)
        {
            return;
        }
        // A release of any button other than the one that started the gesture ends nothing; the
        // held drag goes on.
        if (e.Button != dragging) return;
        // Select and open the menu only on a press that never passed the drag threshold; a moved
        // left or right gesture was a pan or an orbit.
        if (dragging == System.Windows.Forms.MouseButtons.Left && !gestureMoved)
        {
            ui.SelectItem(pressedItem);
        }
        if (dragging == System.Windows.Forms.MouseButtons.Right && !gestureMoved)
        {
            ui.OpenContext(pressedItem);
        }
        // Remembered so that a quick press of the same button can resume this gesture.
        releasedButton = dragging;
        releasedAt = clock.Elapsed.TotalSeconds;
        releasedMoved = gestureMoved;
        dragging = System.Windows.Forms.MouseButtons.None;
        Capture = false;
    }

    /// <summary>WinForms' key vocabulary onto ImGui's, for the keys ImGui is told about directly.
    /// Typed text goes through KeyChar, which is what keeps keyboard layout and shift state out
    /// of this.</summary>
    private static ImGuiKey ImGuiKeyOf(Keys k) => k switch
    {
        >= Keys.A and <= Keys.Z => ImGuiKey.A + (k - Keys.A),
        >= Keys.D0 and <= Keys.D9 => ImGuiKey._0 + (k - Keys.D0),
        >= Keys.NumPad0 and <= Keys.NumPad9 => ImGuiKey.Keypad0 + (k - Keys.NumPad0),
        >= Keys.F1 and <= Keys.F12 => ImGuiKey.F1 + (k - Keys.F1),
        Keys.Tab => ImGuiKey.Tab, Keys.Enter => ImGuiKey.Enter, Keys.Escape => ImGuiKey.Escape,
        Keys.Back => ImGuiKey.Backspace, Keys.Delete => ImGuiKey.Delete, Keys.Insert => ImGuiKey.Insert,
        Keys.Space => ImGuiKey.Space, Keys.Left => ImGuiKey.LeftArrow, Keys.Right => ImGuiKey.RightArrow,
        Keys.Up => ImGuiKey.UpArrow, Keys.Down => ImGuiKey.DownArrow, Keys.Home => ImGuiKey.Home,
        Keys.End => ImGuiKey.End, Keys.PageUp => ImGuiKey.PageUp, Keys.PageDown => ImGuiKey.PageDown,
        Keys.Apps => ImGuiKey.Menu,
        Keys.OemMinus => ImGuiKey.Minus, Keys.Oemplus => ImGuiKey.Equal, Keys.OemOpenBrackets => ImGuiKey.LeftBracket,
        Keys.OemCloseBrackets => ImGuiKey.RightBracket, Keys.OemSemicolon => ImGuiKey.Semicolon,
        Keys.OemQuotes => ImGuiKey.Apostrophe, Keys.Oemcomma => ImGuiKey.Comma, Keys.OemPeriod => ImGuiKey.Period,
        Keys.OemQuestion => ImGuiKey.Slash, Keys.OemPipe => ImGuiKey.Backslash, Keys.Oemtilde => ImGuiKey.GraveAccent,
        Keys.Divide => ImGuiKey.KeypadDivide, Keys.Multiply => ImGuiKey.KeypadMultiply, Keys.Subtract => ImGuiKey.KeypadSubtract,
        Keys.Decimal => ImGuiKey.KeypadDecimal, Keys.Add => ImGuiKey.KeypadAdd,
        _ => ImGuiKey.None,
    };

    /// <summary>Let go of whatever is held, for when keyboard input leaves the window without the
    /// chance to see the keys coming back up.  The OS delivers nothing for a key still down once
    /// another application has focus.</summary>
    private void ReleaseKeys()
    {
        // Scripted input drives ImGui on its own, so focus changes must not clear keys it holds.
        if (closing || IsDisposed || renderer is null || scriptedInput) return;
        renderer.ActivateContext();
        ImGuiIOPtr io = ImGui.GetIO();
        // The modifier state lives apart from the other keys, so it is released on its own before
        // the key list is cleared.
        io.AddKeyEvent(ImGuiKey.ModCtrl, false);
        io.AddKeyEvent(ImGuiKey.ModShift, false);
        io.AddKeyEvent(ImGuiKey.ModAlt, false);
        io.ClearInputKeys();
    }

    /// <summary>Tell ImGui what WinForms believes the modifiers are.  A key released while another
    /// application was in front is never seen here, and would stay down until something clears it.</summary>
    private void SyncModifiers()
    {
        if (closing || IsDisposed || renderer is null || scriptedInput) return;
        renderer.ActivateContext();
        ImGuiIOPtr io = ImGui.GetIO();
        Keys now = ModifierKeys;
        io.AddKeyEvent(ImGuiKey.ModCtrl, (now & Keys.Control) != 0);
        io.AddKeyEvent(ImGuiKey.ModShift, (now & Keys.Shift) != 0);
        io.AddKeyEvent(ImGuiKey.ModAlt, (now & Keys.Alt) != 0);
    }

    /// <summary>
    /// WinForms reports a key through two events, and one of them is for characters.
    /// ImGui gets keys such as arrows and Delete from KeyDown/KeyUp here; ordinary typed text
    /// reaches it through KeyChar.
    /// </summary>
    private void FeedKey(System.Windows.Forms.KeyEventArgs e, bool pressed)
    {
        if (closing || IsDisposed) return;
        renderer?.ActivateContext();
        if (renderer is null) return;
        ImGuiIOPtr io = ImGui.GetIO();
        // Modifiers are sent with every key so that a change made while another window had focus
        // is put right at the next key.
        io.AddKeyEvent(ImGuiKey.ModCtrl, e.Control);
        io.AddKeyEvent(ImGuiKey.ModShift, e.Shift);
        io.AddKeyEvent(ImGuiKey.ModAlt, e.Alt);
        ImGuiKey k = ImGuiKeyOf(e.KeyCode);
        bool filesFocus = ui.FilesHasKeyboard;
        // The filter decides which keys ImGui sees at all, so a shortcut handled below is not also
        // taken by a focused widget.
        if (k != ImGuiKey.None && KeyboardNavigation.GoesToImGui(k, pressed, e.Control, e.Shift, e.Alt, filesFocus))
        {
            io.AddKeyEvent(k, pressed);
        }
        // Everything below acts on presses only; a release has already been passed on above.
        if (!pressed) return;

        // Tab inside Files moves between its panes.
        if (filesFocus && e.KeyCode == Keys.Tab && !e.Control && !e.Alt)
        {
            ui.CycleFilesPanel(e.Shift);
            e.SuppressKeyPress = true;
            return;
        }
        // Ctrl+O picks a folder to scan, except while the window is frozen.
        if (e.Control && e.KeyCode == Keys.O)
        {
            if (!ui.Frozen) ChooseFolder();
            e.SuppressKeyPress = true;
            return;
        }
        // Ctrl shortcuts the Files listing handles itself: swallow them so they do nothing else.
        if (filesFocus && e.Control && !e.Alt
            && (!e.Shift && e.KeyCode is Keys.PageUp or Keys.PageDown or Keys.T or Keys.W || e.Shift && e.KeyCode == Keys.T))
        {
            e.SuppressKeyPress = true;
            return;
        }
        // These keys belong to the Files listing while it has the keyboard, so the global handling
        // below never sees them.
        if (filesFocus && (e.Alt && e.KeyCode is Keys.Left or Keys.Up or Keys.Right or Keys.D
            || e.Control && e.KeyCode == Keys.L || e.Shift && e.KeyCode == Keys.F10
            || e.KeyCode == Keys.F && !e.Control && !e.Alt || e.KeyCode == Keys.Apps))
        {
            // Keep Windows from turning a handled Alt chord into its menu key on release.
            e.SuppressKeyPress = e.Alt;
            return;
        }
        if (e.Control && e.KeyCode == Keys.L)
        {
            ui.FocusPath();
            e.SuppressKeyPress = true;
            return;
        }
        if (e.Control && !e.Shift && e.KeyCode == Keys.T) { ui.RequestNewTab(); e.SuppressKeyPress = true; return; }
        // Ctrl+W is left alone while a text field is being edited, so it never closes a tab from
        // inside a text box.
        if (e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.W && !io.WantTextInput) { ui.CloseActiveTab(); e.SuppressKeyPress = true; return; }
        if (e.Control && !e.Alt && e.KeyCode == Keys.Tab) { ui.CycleTab(e.Shift ? -1 : 1); e.SuppressKeyPress = true; return; }
        if (e.Control && e.Shift && e.KeyCode == Keys.F) { ui.FocusFilters(); e.SuppressKeyPress = true; return; }
        if (e.Control && e.KeyCode == Keys.F) { ui.FocusFilter(); e.SuppressKeyPress = true; return; }
        if (e.Control && e.KeyCode == Keys.K) { ui.FocusSearch(); e.SuppressKeyPress = true; return; }
        if (e.Alt && e.KeyCode == Keys.Left) { ui.NavigateHistory(-1); e.SuppressKeyPress = true; return; }
        if (e.Alt && e.KeyCode == Keys.Right) { ui.NavigateHistory(+1); e.SuppressKeyPress = true; return; }
        if (!io.WantTextInput)
        {
            // The context-menu key, and Shift+F10 for keyboards that lack one.
            if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
            {
                if (ui.UseGlobalContextSelection) ui.OpenContext(ui.Selected);
                e.SuppressKeyPress = true;
                return;
            }
        }
        // Shift+F is tested first; F with or without Shift otherwise falls to the fit below.
        if (e.Shift && e.KeyCode == Keys.F && !io.WantTextInput) { ui.FrameSelection(); return; }
        // Shift+F frames the selection; F alone fits the view, unless ImGui wants the keyboard.
        else if (e.KeyCode == Keys.F && !io.WantCaptureKeyboard) { Fit(); return; }
        // Escape reaches the UI only when no popup is open, so the first Escape closes the popup
        // alone.
        if (e.KeyCode == Keys.Escape && !io.WantTextInput && !ImGui.IsPopupOpen("", ImGuiPopupFlags.AnyPopupId))
        {
            ui.Escape();
            return;
        }
        // Ctrl+1..9 choose a tab, as in an editor.
        if (e.Control && !e.Alt && !e.Shift && e.KeyCode is >= Keys.D1 and <= Keys.D9)
        {
            // Ctrl+1 is index 0, up to Ctrl+9 at index 8.
            ui.SwitchTab(e.KeyCode - Keys.D1, alt: false);
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>Write frame timings, the size of the scene and the state of each data source to a
    /// JSON file in the data folder, for checking a run from a script.</summary>
    private void SaveDiagnostic(string? name)
    {
        static object Stats(List<double> values)
        {
            double[] sorted = [.. values.Order()];
            // Nearest-rank percentile with the index capped at the end: of 10 values, p95 is
            // sorted[9] and p50 is sorted[5]; with no values each is 0.
            double P(double p) => sorted.Length == 0 ? 0 : sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * p))];
            return new { p50 = P(.5), p95 = P(.95), p99 = P(.99) };
        }
        File.WriteAllText(Path.Combine(runtime, name!), JsonSerializer.Serialize(new
        {
            adapter = renderer?.Stats.Adapter,
            frames = renderer?.Stats.Frames,
            frameMilliseconds = Stats(frameTimes),
            presentToPresentMilliseconds = Stats(frameIntervals),
            gpuMilliseconds = Stats(gpuTimes),
            instances = scene?.Instances.Length,
            records = scene?.TotalRecords,
            privateMegabytes = Process.GetCurrentProcess().WorkingSet64 / 1_048_576.0,
            disk = session.Status,
            processes = processSnapshot.Mode,
            processError = processSnapshot.Error,
            network = session.NetworkSnapshot.Mode,
            networkError = session.NetworkSnapshot.Error,
            message,
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Deferred with BeginInvoke so the close happens after the current frame and its handlers
    /// return; a window that is already closing is left as it is.
    /// </summary>
    private void CloseAfterFrame(Action? before = null) => BeginInvoke(() =>
    {
        if (closing) return;
        before?.Invoke();
        Close();
    });
    private void RestartToUpdate() => BeginInvoke(() =>
    {
        if (closing) return;
        if (applicationHost is not null)
        {
            // Under a host, the host takes the exit and the restart, and this window does nothing
            // more.
            applicationHost.ExitAsync(true);
            return;
        }
        // The installer is set to run when the application exits, and the window closes only if it
        // could be started; otherwise the error is shown as the message.
        if (updates.LaunchInstaller(relaunch: true, out string error))
        {
            restartingForUpdate = true;
            Close();
        }
        else message = error;
    });

    private ErrorReports.Context ReportContext() => new(renderer?.Stats.Adapter ?? "",
        $"{ClientSize.Width}x{ClientSize.Height} at {DeviceDpi * 100 / 96}% · UI {settings.UiScale:0.00}x",
        string.Join(", ", ui.ActiveTab.Panels.Select(p => p.Kind)));

    private void OnClosing(object? sender, System.Windows.Forms.FormClosingEventArgs e)
    {
        if (closing) return;
        // A hosted window tears down only its own parts, and never touches the update, usage or
        // data-folder steps that follow.
        if (applicationHost is not null)
        {
            if (e.CloseReason == System.Windows.Forms.CloseReason.WindowsShutDown)
                applicationHost.PreserveForShutdown();
            renderer?.ActivateContext();
            SaveNavigation();
            if (!applicationHost.Exiting) applicationHost.CaptureWindow(this);
            ui.CancelMcpRequests("The target window closed.");
            // Set before anything is disposed, so input and timer handlers that arrive now return
            // at their first check.
            closing = true;
            Hide();
            timer.Stop();
            frameWakeup?.Dispose();
            lifetime.Cancel();
            ui.Dispose();
            session.Dispose();
            renderer?.ActivateContext();
            renderer?.Dispose();
            timer.Dispose();
            lifetime.Dispose();
            return;
        }
        // A pending update is left to install at a later quit, unless this close already restarts
        // for it or is deleting the data.
        if (!restartingForUpdate && !deleteDataOnExit && RestoreWorkspace && updates.Status.CanInstall)
            updates.LaunchInstaller(false, out _);   // install on a later quit
        if (sessionMarked) ErrorReports.EndSession(runtime);
        if (!deleteDataOnExit) ObserveUsage(background: false);
        usageTimer.Dispose();
        if (deleteDataOnExit && !DataFolder.ScheduleDelete(runtime, out string deleteError))
            System.Windows.Forms.MessageBox.Show("BrariVo could not delete its data: " + deleteError + "\n\n" + runtime, "BrariVo",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        fileJobs?.Dispose();
        // From here the watchdog guards the teardown itself, one named step at a time, so a step
        // that hangs can be told apart from the others.
        ShutdownWatch.Begin(runtime, restartingForUpdate ? "restart to update"
            : deleteDataOnExit ? "delete everything" : "quit", TimeSpan.FromSeconds(20));

        costLog?.Dispose();
        ShutdownWatch.Step("updates and window");
        updates.Dispose();
        SaveNavigation();
        SaveWindow();
        // From here every input handler returns at once.
        closing = true;
        Hide();   // close the window at once; everything below is teardown
        System.Windows.Forms.Application.Idle -= OnApplicationIdle;
        timer.Stop();

        // Nothing may pick up from here: stop the frame wakeup and cancel background work first.
        frameWakeup?.Dispose();
        lifetime.Cancel();
        ShutdownWatch.Step("mcp link");
        mcpLink?.Dispose();
        ShutdownWatch.Step("settings");
        SaveSettings();
        // Settings are written before the ui, session and renderer are disposed, since any of
        // those may hang and leave the process to be ended by the watchdog.
        session.FlushSettings();   // before anything that might never come back
        ShutdownWatch.Step("ui");
        ui.Dispose();
        // A step that never comes back, for exercising the watchdog.
        if (args.Contains("--stuck-close-exercise"))
        {
            ShutdownWatch.Step("stuck on purpose");
            Thread.Sleep(TimeSpan.FromMinutes(2));
        }
        ShutdownWatch.Step("session");
        session.Dispose();
        ShutdownWatch.Step("renderer");
        // The renderer goes after the ui and session, which may still use its context while they
        // dispose.
        renderer?.Dispose();
        timer.Dispose();
        lifetime.Dispose();
        ShutdownWatch.Done();
    }

    private void ObserveUsage(bool background = true)
    {
        if (!CountsUsage || !settings.UsageStatistics) return;
        // Each panel kind is counted once, however many tabs hold it.
        string[] panels = [.. settings.Workspaces.SelectMany(t => t.Panels).Select(p => p.Kind.ToString()).Distinct()];
        List<string> features = [];
        if (session.NetworkSnapshot.Enabled) features.Add("network");
        if (session.FileIoSnapshot.Enabled) features.Add("fileio");
        if (settings.Workspaces.Any(t => PanelInputs.SubjectApp(t) is not null)) features.Add("follow");
        if (settings.Workspaces.Any(t => t.Panels.Any(p => PanelInputs.HasApp(p) && !p.FollowTab && p.Target is not null))) features.Add("own-app");
        if (settings.Workspaces.Any(t => t.MapPanel is { View: not FilesystemViewMode.DiskMap })) features.Add("layouts");
        // The largest open root by entry count; with no roots it is 0.
        long largest = session.OpenRoots.Select(r => r.Status.Entries).DefaultIfEmpty(0).Max();
        float scale = settings.UiScale;
        // At close the count is taken on this thread, so it finishes before the process exits.
        if (background) Task.Run(() => usage.Observe(panels, features, largest, scale));
        else usage.Observe(panels, features, largest, scale);
    }
    private void UsageStatisticsChanged(bool on)
    {
        if (applicationHost is not null)
        {
            applicationHost.UsageChanged(on);
            return;
        }
        if (!CountsUsage) return;
        if (on)
        {
            usage.BeginSession(AppVersion.Number, settings.UpdateChannel, settings.UiScale);
            ObserveUsage();
        }
        else Task.Run(usage.Clear);
    }

    private async Task RunBenchmark()
    {
        // Let the first scan land before walking anywhere, so the run is the walk
        // and not the loading of the disk behind it.
        await Task.Delay(500);
        await BenchmarkRunner.RunAsync(this, runtime, lifetime.Token);
    }

    private static async Task WaitUntil(Func<bool> condition, int milliseconds)
    {
        var stopwatch = Stopwatch.StartNew();
        // Polls every 40 ms, and throws once the limit in milliseconds has passed without the
        // condition holding.
        while (!condition()) { if (stopwatch.ElapsedMilliseconds > milliseconds) throw new TimeoutException("Native interaction check timed out."); await Task.Delay(40); }
    }
    async Task HoverDiagnostic(Vector2 point)
    {
        OnMouseMove(this, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, (int)point.X, (int)point.Y, 0));
        await Task.Delay(150);
    }

    async Task ClickDiagnostic(Vector2 point)
    {
        int x = (int)point.X, y = (int)point.Y;
        OnMouseMove(this, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, 0, x, y, 0));
        await Task.Delay(100);
        // Press and release at the same point as the move, so the click never passes the drag
        // threshold and selects.
        OnMouseDown(this, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, x, y, 0));
        await Task.Delay(80);
        OnMouseUp(this, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, x, y, 0));
    }

    internal void SetBenchmarkModel(DiskSnapshot value)
    {
        benchmarkModel = value;
    }
}
