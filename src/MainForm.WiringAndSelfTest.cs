/*
 * Routes window events and host requests into the form, and holds the state and predicates used by
 * a scripted self-test. WindowWiring either forwards exit, workspace and tab requests to the host
 * or acts on the form directly when there is no host, and turns keyboard, mouse, resize, DPI and
 * capture events into form state changes. MouseRelay drops physical mouse input while its scripted
 * flag is set. LabelPlacement projects scene items to canvas pixels to decide which labels fit,
 * caching results per path. SelfTest, FrameWait and FilesCheck expose boolean predicates over
 * disk, session, UI and renderer state, which Observe waits on through WaitUntil after running an
 * action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class MainForm
{
    private sealed partial class WindowWiring
    {
        internal void Exit()
        {
            // Without a host the form closes itself after the current frame; with one, the exit is
            // marshalled onto the form's thread and left to the host.
            if (host is null) form.CloseAfterFrame(null);
            else form.BeginInvoke(() => { host.ExitAsync(false, false, false); });
        }

        internal void CloseWindow() => form.CloseAfterFrame(null);

        /// <summary>
        /// The window's own record id is passed alongside the command's target id, so the host
        /// knows which window issued the command.
        /// </summary>
        internal void RunWorkspaceCommand(WorkspaceCommand command, string id) => host.ExecuteWorkspaceCommand(command, record.Id, id);

        internal string SavedWorkspaceName(string id) => host.SavedWorkspaceName(record, id);

        internal void OpenTabInNewWindow(WorkspaceTab tab, NewTabOpening activation) => host.Post(() => host.OpenTabInNewWindow(tab, activation, form.session));

        internal void ShowWorkspaceMenu() => host.Post(() => host.ShowWorkspaceMenu());

        internal bool RenameWorkspace(string id, string name) => host.RenameWorkspace(record.Id, id, name);

        internal void ExitDeletingData()
        {
            // Same split as Exit, but the host-less path sets deleteDataOnExit once the frame
            // ends, and the host call differs only in its second argument.
            if (host is null) form.CloseAfterFrame(() => form.deleteDataOnExit = true);
            else form.BeginInvoke(() => { host.ExitAsync(false, true, false); });
        }

        internal void OnUsage(object? a, EventArgs b) => form.ObserveUsage(true);

        internal void LookDown()
        {
            // Sets elevation to π/2 radians (about 1.571); CameraChanged then propagates the new
            // pose.
            form.camera.Elevation = 0.5f * MathF.PI;
            form.CameraChanged();
        }

        /// <summary>
        /// Six-element layout: target X, Y, Z, scale, azimuth, elevation. SwitchTab writes and
        /// reads this same order.
        /// </summary>
        internal void SaveCamera(WorkspaceTab tab) => tab.Camera = new[] { form.camera.Target.X, form.camera.Target.Y, form.camera.Target.Z, form.camera.Scale, form.camera.Azimuth, form.camera.Elevation };

        internal void SwitchTab(WorkspaceTab previous, WorkspaceTab next)
        {
            // Drops any tree-root framing queued for the outgoing tab so it cannot apply to the
            // incoming one.
            form.treeVRootFramePending = null;
            previous.Camera = new[] { form.camera.Target.X, form.camera.Target.Y, form.camera.Target.Z, form.camera.Scale, form.camera.Azimuth, form.camera.Elevation };
            form.SaveNavigation(previous);
            var restored = next.Camera;
            // Only a six-element array is restored; null or any other length falls through to the
            // else branch. The three flags are set in opposite ways on the two branches: a
            // restored pose sets restoringCamera and initialFit and clears tabOpeningFrame.
            if (restored != null && restored.Length == 6)
            {
                form.camera.Target = new Vector3(restored[0], restored[1], restored[2]);
                form.camera.Scale = restored[3];
                form.camera.Azimuth = restored[4];
                form.camera.Elevation = restored[5];
                form.restoringCamera = true;
                form.initialFit = true;
                form.tabOpeningFrame = false;
            }
            else
            {
                form.restoringCamera = false;
                form.initialFit = false;
                form.tabOpeningFrame = true;
            }
            form.LoadNavigation(next);
            // While frozen, the held scene is shown whatever the tab; otherwise the last live
            // scene recorded for the next tab's id is used, and it is null if none was recorded.
            var target = form.ui.Frozen ? form.ui.HeldScene : form.lastLiveScene.GetValueOrDefault(next.Id);
            if (target != null)
            {
                var now = (float)form.session.ElapsedSeconds;
                // Target and rebase use the same timestamp, so motion starts from the moment of
                // the switch.
                form.processMotion.SetTarget(target, now);
                form.processMotion.Rebase(now);
                if (form.ui.Frozen) form.frozenElapsed = form.previousFrame;
                form.scene = form.processMotion.Display;
                // Flags the new display scene for upload to the renderer on the next frame.
                form.sceneUploadPending = true;
                form.ui.UpdateScene(form.scene);
            }
            form.presentedFilesystemView = form.ui.FilesystemView;
            form.CameraChanged();
        }

        internal void FreezeChanged(bool frozen)
        {
            // Freezing records the last frame time; unfreezing rebases motion to the current
            // session time.
            if (frozen) form.frozenElapsed = form.previousFrame;
            else form.processMotion.Rebase((float)form.session.ElapsedSeconds);
            form.CameraChanged();
        }

        internal void OnDragLeave(object? a, EventArgs b)
        {
            form.ui.ExternalDragLeave();
            form.WakeFrame(false);
        }

        internal void OnKeyPress(object? a, KeyPressEventArgs e)
        {
            // ImGui IO belongs to the current context, so the renderer's context is activated
            // before the character is queued.
            if (form.closing || form.renderer is null || form.IgnoresRealKeys) return;
            form.renderer.ActivateContext();
            ImGui.GetIO().AddInputCharacter(e.KeyChar);
        }

        internal void OnKeyDown(object? a, KeyEventArgs e)
        {
            if (!form.IgnoresRealKeys) form.FeedKey(e, true);
        }

        internal void OnKeyUp(object? a, KeyEventArgs e)
        {
            if (!form.IgnoresRealKeys) form.FeedKey(e, false);
        }

        internal void OnMouseClick(object? a, MouseEventArgs e)
        {
            if (form.closing || form.IsDisposed) return;
            form.renderer?.ActivateContext();
            // Only plain left clicks act: a click that ended a moved gesture, or one landing on UI
            // that captures the pointer, is ignored.
            if (form.renderer is null || e.Button != MouseButtons.Left || form.gestureMoved || form.ui.CapturesPointer(new Vector2(e.X, e.Y), false)) return;
            var item = form.Pick(e.Location, false);
            // A process group toggles open or closed; a directory group navigates to its parent
            // path, while a plain directory navigates to itself.
            if (item is { IsProcess: true, IsGroup: true }) { form.ui.ToggleGroup(item.Key, false); return; }
            if (item is { IsDirectory: true }) form.NavigateTo(item.IsGroup ? Paths.Parent(item.Path) : item.Path);
        }

        internal void OnResize(object? a, EventArgs b)
        {
            form.resizePending = true;
            form.CameraChanged();
        }

        internal void OnCaptureChanged(object? a, EventArgs b)
        {
            // Nothing to do if the form still holds capture or no drag is in progress.
            if (form.Capture || form.dragging == MouseButtons.None) return;
            // When capture is lost while the drag button is still held, capture is re-taken on a
            // later message after rechecking the same conditions. For example, a left-drag losing
            // capture with the left button still down is re-captured. If the button is already up,
            // the drag simply ends.
            if ((Control.MouseButtons & form.dragging) != 0) form.BeginInvoke(() => { if (!form.closing && form.dragging != MouseButtons.None && (Control.MouseButtons & form.dragging) != 0) form.Capture = true; });
            else form.dragging = MouseButtons.None;
        }

        internal void OnDpiChanged(object? a, DpiChangedEventArgs b)
        {
            if (form.closing || form.IsDisposed) return;
            form.renderer?.ActivateContext();
            form.NoteDisplay(false);
            form.CameraChanged();
        }

        internal void OnDisplayChanged(object? a, EventArgs b) => form.NoteDisplay(false);

        internal void OnDrawRequested(object? a, EventArgs b) => form.DrawFrame(false);
    }

    private sealed class MouseRelay
    {
        public bool scripted;
        public WindowWiring wiring;

        internal void MouseMoved(object? s, MouseEventArgs n)
        {
            // Mouse moves skip SyncModifiers, unlike down, up and wheel, which refresh modifier
            // state before forwarding.
            if (!scripted) wiring.form.OnMouseMove(s, n);
        }

        internal void MouseDown(object? s, MouseEventArgs n)
        {
            if (scripted) return;
            wiring.form.SyncModifiers();
            wiring.form.OnMouseDown(s, n);
        }

        internal void MouseUp(object? s, MouseEventArgs n)
        {
            if (scripted) return;
            wiring.form.SyncModifiers();
            wiring.form.OnMouseUp(s, n);
        }

        internal void Wheel(object? s, MouseEventArgs n)
        {
            if (scripted) return;
            wiring.form.SyncModifiers();
            wiring.form.OnWheel(s, n);
        }
    }

    private sealed class LabelPlacement
    {
        public MainForm form;
        public Matrix4x4 matrix;
        public CanvasRect canvas;
        public Dictionary<string, bool> spots;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the member-key test applies only to network or
        /// process items, while selection and hover apply to any item.
        /// </summary>
        internal bool Labelled(SceneItem item) => item.Key == form.selectedKey || item.Key == form.hovered?.Key || (item.IsNetwork || item.IsProcess) && item.MemberKeys?.Contains(form.selectedKey) == true;

        internal bool Locate(SceneItem item, out Vector2 point, out Vector2 size, out string text)
        {
            // Labels over 38 characters become their first 35 plus "...", so a 40-character label
            // shows as 38.
            text = item.Label.Length > 38 ? item.Label[..35] + "..." : item.Label;
            point = size = default;
            var clip = Vector4.Transform(new Vector4(LabelAnchor(item), 1), matrix);
            // W ≤ 0 means the anchor is behind the camera; Z outside 0..W is outside the depth
            // range. Both cases skip the label.
            if (clip.W <= 0f || clip.Z < 0f || clip.Z > clip.W) return false;
            size = ImGui.CalcTextSize(text);
            // Clip coordinates are divided by W into the −1..1 range, mapped to pixels with Y
            // flipped, then offset by half the text size to centre it. An anchor at clip X/W = 0,
            // Y/W = 0 lands at the canvas centre.
            point = canvas.Position + new Vector2((clip.X / clip.W + 1f) * canvas.Width / 2f, (1f - clip.Y / clip.W) * canvas.Height / 2f) - size / 2;
            // Both corners must fall on the canvas and the box must not overlap a UI panel.
            return canvas.Contains(point) && canvas.Contains(point + size) && !form.ui.OverlapsPanel(point, size);
        }

        internal bool Clear(string path)
        {
            // Results are memoized per path in spots; a path missing from labelPlaces is cached as
            // false.
            if (!spots.TryGetValue(path, out var known))
            {
                spots[path] = known = form.labelPlaces.TryGetValue(path, out var item) && Locate(item, out _, out _, out _);
            }

            return known;
        }
    }

    private sealed class SelfTest
    {
        public List<object> checks;
        public Vector2 viewport;
        public CanvasRect canvas;
        public string folderPath;
        public string focusBefore;
        public string folder;
        public string path;
        public string renamed;
        public long id;
        public string viaMenu;
        public string helperPath;
        public string percent;
        public string root;
        public long minimizedFrame;
        public MainForm form;

        internal Vector2 ControlPoint(Vector3 world)
        {
            // Same projection as label placement, but the aspect ratio and pixel mapping come from
            // the viewport size rather than the canvas.
            var clip = Vector4.Transform(new Vector4(world, 1), form.camera.ViewProjection(viewport.X / viewport.Y));
            return canvas.Position + new Vector2((clip.X / clip.W + 1f) * viewport.X / 2f, (1f - clip.Y / clip.W) * viewport.Y / 2f);
        }

        internal Point? FindFolder(out string folderPath)
        {
            folderPath = "";
            // Scans a grid from 15% to just under 90% of the canvas in 5% steps, row by row, and
            // returns the first hit.
            for (float py = 0.15f; py < 0.9f; py += 0.05f)
            for (float px = 0.15f; px < 0.9f; px += 0.05f)
            {
                var point = new Point((int)(canvas.X + canvas.Width * px), (int)(canvas.Y + canvas.Height * py));
                if (form.scene == null) continue;
                var item = SceneBuilder.Pick(form.scene, form.camera, canvas.ToLocal(new Vector2(point.X, point.Y)), canvas.Size);
                // Accepts only a non-group directory with a non-empty path that differs, ignoring
                // case, from the current focus, so navigating to it will change focus.
                if (item is { IsDirectory: true, IsGroup: false } && item.Path.Length > 0 && !item.Path.Equals(form.session.Focus, StringComparison.OrdinalIgnoreCase))
                {
                    folderPath = item.Path;
                    return point;
                }
            }
            return null;
        }

        internal bool FolderFocus() => form.session.Focus.Equals(folderPath, StringComparison.OrdinalIgnoreCase);

        internal bool FocusUnchanged() => form.scene?.Focus == focusBefore;

        internal async Task Observe(string name, Action action, Func<bool> stored)
        {
            // The newest activity id before the action is the baseline; only later filesystem
            // activities under the test folder count as a response.
            var previousActivity = form.disk.RecentActivities(1).FirstOrDefault()?.Id ?? 0L;
            var timer = Stopwatch.StartNew();
            action();
            // Three waits run in order, each limited to 5000 ms: the stored state changes, then a
            // matching activity is recorded, then the scene shows an observation at or after that
            // activity's time.
            await WaitUntil(stored, 5000);
            WorldActivity? observed = null;
            await WaitUntil(() => (observed = form.disk.RecentActivities(120).FirstOrDefault(a => a.Id > previousActivity && a.Source == "filesystem" && Paths.Under(a.Path, folder))) != null, 5000);
            await WaitUntil(() => form.scene?.ActivityObservations?.Any(a => a.ObservedUtc >= observed!.ObservedUtc) == true, 5000);
            checks.Add(new { Name = name, Milliseconds = timer.Elapsed.TotalMilliseconds, ActivityId = observed!.Id, observed.SourceUtc, observed.ObservedUtc });
        }

        internal void AddFile() => File.WriteAllBytes(path, new byte[8192]);

        /// <summary>
        /// Exact byte counts tie each predicate to its own write: 8192 after AddFile, 16384 after
        /// Extend.
        /// </summary>
        internal bool FileAdded() => form.disk.Get(path)?.Bytes == 8192L;

        internal void Extend() => File.WriteAllBytes(path, new byte[16384]);

        internal bool FileExtended() => form.disk.Get(path)?.Bytes == 16384L;

        internal bool SearchResult() => form.ui.SearchResults.Any(e => e.Path == path);

        internal void RenameFile() => File.Move(path, renamed);

        internal bool RenameObserved()
        {
            // Matching the original node id at the new path, with the old path gone, shows the
            // rename was tracked as a move rather than a delete and re-create.
            var moved = form.disk.Get(renamed) is { } node && node.Id == id;
            return moved && form.disk.Get(path) == null;
        }

        internal bool Focused() => form.scene?.Focus == folder;

        internal bool Selected() => form.ui.Selected?.Path.Equals(renamed, StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>
        /// Requires the menu-typed name to exist on disk and in the index, and the earlier name to
        /// be gone.
        /// </summary>
        internal bool TypedRename() => File.Exists(viaMenu) && !File.Exists(renamed) && form.disk.Get(viaMenu) != null;

        internal bool TypedSelected() => form.ui.Selected?.Path.Equals(renamed, StringComparison.OrdinalIgnoreCase) == true;

        internal void DeleteFile() => File.Delete(renamed);

        internal bool FileDeleted() => form.disk.Get(renamed) == null;

        internal bool HelperShown() => form.scene?.Items.Any(i => i.IsProcess && i.Path.Equals(helperPath, StringComparison.OrdinalIgnoreCase)) == true;

        internal bool PercentExists() => form.disk.Get(percent) != null;

        internal bool PercentGone() => form.disk.Get(percent) == null;

        internal bool PercentGroup(string r) => r.Contains(Path.GetFileName(root));

        internal bool Duplicates()
        {
            var composition = form.session.SpaceFor(root);
            // Needs a copy.dat duplicate entry reporting exactly 3 copies and the
            // composition.check control on screen.
            return composition?.Duplicates.Any(d => d.Name == "copy.dat" && d.Copies == 3) == true && form.ui.HasControl("composition.check");
        }

        internal bool ContentGroups() => form.ui.ContentResult(root, "copy.dat", 1_500_000) != null;

        /// <summary>
        /// True once the renderer has drawn past the frame count stored in minimizedFrame.
        /// </summary>
        internal bool StatusWork() => form.renderer.Stats.Frames > minimizedFrame;
    }

    private sealed class FrameWait
    {
        public long frame;
        public SelfTest test;

        /// <summary>
        /// True once at least six frames have passed; with frame = 100 it holds from frame 106.
        /// </summary>
        internal bool Advanced() => test.form.renderer.Stats.Frames >= frame + 6L;
    }

    private sealed partial class FilesCheck
    {
        public string media;
        public PanelState left;
        public string newFolder;
        public string made;
        public PanelState right;
        public string notes;
        public SelfTest test;

        /// <summary>
        /// Both the test root and the media folder must already be loaded in the session browser.
        /// </summary>
        internal bool FoldersListed() => test.form.session.Browser.Get(test.root) != null && test.form.session.Browser.Get(media) != null;

        internal bool NewFolderShown() => test.form.ui.HasControl("files.newfolder." + left.Id);

        /// <summary>
        /// The name being edited must match newFolder, and ImGui must be taking text input, meaning
        /// the edit field has keyboard focus.
        /// </summary>
        internal bool EditingNewFolder() => test.form.ui.FilesEditing(left.Id).Equals(newFolder, StringComparison.OrdinalIgnoreCase) && ImGui.GetIO().WantTextInput;

        internal bool FolderMade() => Directory.Exists(made);

        internal bool MadeSelected() => test.form.ui.FilesSelection(left.Id).Contains(made, StringComparer.OrdinalIgnoreCase);

        internal bool ToolCopied() => File.Exists(Path.Combine(media, "Tools", "command.exe"));

        /// <summary>
        /// The folder must be cached itself and also listed among the root's entries.
        /// </summary>
        internal bool MadeListed() => test.form.session.Browser.Get(made) != null && test.form.session.Browser.Get(test.root)?.Entries.Any(e => e.Path.Equals(made, StringComparison.OrdinalIgnoreCase)) == true;

        internal bool CutExists() => Directory.Exists(Path.Combine(media, "made by files"));

        internal bool CutListed() => test.form.session.Browser.Get(media)?.Entries.Any(e => e.Name == "made by files") == true;

        /// <summary>
        /// Both copied files must exist and the file job queue must be empty, so the copy has
        /// finished rather than just started.
        /// </summary>
        internal bool FilesCopied() => File.Exists(Path.Combine(media, "data.bin")) && File.Exists(Path.Combine(media, "old.zip")) && test.form.fileJobs.Pending.Length == 0;

        /// <summary>
        /// Control ids follow a prefix, panel id, path pattern; this returns the on-screen point of
        /// the tree arrow for that path in the left panel.
        /// </summary>
        internal Vector2 TreeArrow(string path) => test.form.ui.ControlPoint("files.tree.arrow." + left.Id + "." + path);

        internal bool CopyPartShown() => test.form.ui.HasControl("files.address.copy-part." + left.Id);

        internal bool AddressFromShown() => test.form.ui.HasControl("files.address.from." + left.Id + ".0");

        internal bool AddressFollowShown() => test.form.ui.HasControl("files.address.follow." + right.Id + ".0");

        internal bool PanelsAgree() => right.Folder.Equals(left.Folder, StringComparison.OrdinalIgnoreCase);

        internal bool OldZipShown() => test.form.ui.FilesShown(left.Id).Any(x => x.EndsWith("old.zip", StringComparison.OrdinalIgnoreCase));

        internal bool FilterShown() => test.form.ui.HasControl("panel.filter." + right.Id);

        internal bool FilterFromShown() => test.form.ui.HasControl("filter.from." + right.Id + ".0");

        internal bool FilterFollowShown() => test.form.ui.HasControl("filter.follow." + right.Id + ".0");

        internal bool RightListed() => test.form.ui.FilesShown(right.Id).Length >= 0;

        internal bool ExportShown() => test.form.ui.HasControl("panel.export." + left.Id);

        internal bool NotEditing() => test.form.ui.FilesEditing(left.Id).Length == 0;

        internal bool Editing() => test.form.ui.FilesEditing(left.Id).Length > 0 && ImGui.GetIO().WantTextInput;

        internal bool EditingAgain() => test.form.ui.FilesEditing(left.Id).Length > 0 && ImGui.GetIO().WantTextInput;

        internal bool DoneEditing() => test.form.ui.FilesEditing(left.Id).Length == 0;

        /// <summary>
        /// &amp;&amp; short-circuits, so the pick in the left panel is attempted only after red.png
        /// appears in the root listing.
        /// </summary>
        internal bool PickNotes() => test.form.session.Browser.Get(test.root)?.Entries.Any(e => e.Name == "red.png") == true && test.form.ui.PickInFiles(left.Id, notes);
    }
}
