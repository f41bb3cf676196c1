/*
 * Holds the polling predicates and the captured state that the form's files, map and process
 * self-test scenarios wait on. Each small class keeps values that a scenario step recorded earlier
 * in public fields, such as panel ids, folder paths, a frame count or a child process. Its bool
 * methods read live UI control ids, the session, the scene, the process snapshot or the disk, so a
 * caller can poll them until a condition holds. Every frame-wait class compares the renderer's
 * frame counter with a frame captured before an action. OpenFilterPanel and ChooseScanMode drive
 * the UI through diagnostic clicks in a fixed order, and each click targets a control that the
 * previous step made appear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;
using ImGuiNET;

namespace BrariVo;

public sealed partial class MainForm : Form {
    private sealed partial class FilesCheck {
        /// <summary>
        /// Opens the right panel's filter panel in four steps: click the filter tool, refresh the
        /// saved-search controls for the panel id, wait for the panel control, then click the panel
        /// itself.
        /// </summary>
        internal async Task OpenFilterPanel() {
            {
                await this.run.form.ClickSavedSearchControl(string.Concat("files.tool.filter.", this.right.Id), MouseButtons.Left);
                await this.run.form.RefreshSavedSearchControls(new[] {
                    string.Concat("panel.filter.", this.right.Id)
                });
                // The wait must come before the click because ControlPoint can only locate a
                // control the UI has already registered. The 5000 is the limit handed to
                // WaitUntil.
                await MainForm.WaitUntil(() => this.run.form.ui.HasControl(string.Concat("panel.filter.", this.right.Id)), 5000);
                await this.run.form.ClickDiagnostic(this.run.form.ui.ControlPoint(string.Concat("panel.filter.", this.right.Id)));
            }
        }
    }

    /// <summary>
    /// Checks the left panel's folder tree. Arrow ids have the form
    /// "files.tree.arrow.&lt;leftId&gt;.&lt;folder&gt;".
    /// </summary>
    private sealed class TreeArrowCheck {
        public string archive = null!;
        public string projects = null!;
        public MainForm.FilesCheck scenario = null!;
        internal bool ArrowsShown() { 
            // True only when the arrows for both archive and projects are present, so one expanded
            // folder alone does not pass.
            return (this.scenario.run.form.ui.HasControl(("files.tree.arrow." + this.scenario.left.Id) + ("." + this.archive)) && this.scenario.run.form.ui.HasControl(("files.tree.arrow." + this.scenario.left.Id) + ("." + this.projects)));
        }

        internal bool MentionsArchive(string r) { 
            // Wrapping the name in colons makes it match as a whole token. With archive "a", ":a:"
            // matches, but ":ab:" does not.
            return r.Contains((":" + this.archive) + ":");
        }
    }

    /// <summary>
    /// Address-bar segments are numbered per panel. Reading parentIndex and parentIndex + 1 tells
    /// whether the bar ends at the parent or goes one level deeper.
    /// </summary>
    private sealed class ParentSegmentCheck {
        public int parentIndex;
        public MainForm.FilesCheck scenario = null!;
        internal bool ParentShown() { 
            return this.scenario.run.form.ui.HasControl("files.address.segment." + this.scenario.left.Id + "." + this.parentIndex.ToString());
        }

        internal bool NextShown() { 
            // With parentIndex 2, this looks for segment 3 of the left panel.
            return this.scenario.run.form.ui.HasControl("files.address.segment." + this.scenario.left.Id + "." + (this.parentIndex + 1).ToString());
        }
    }

    private sealed class AddressPartCheck {
        public int partIndex;
        public string separatorPart = null!;
        public string mediaPath = null!;
        public MainForm.FilesCheck scenario = null!;
        internal bool PartShown() { 
            return this.scenario.run.form.ui.HasControl("files.address.segment." + this.scenario.left.Id + "." + this.partIndex.ToString());
        }

        /// <summary>
        /// Compares the address part whose menu is open in the left panel with the separator part
        /// recorded earlier.
        /// </summary>
        internal bool MenuOnSeparator() { 
            return this.scenario.run.form.ui.AddressMenuPart(this.scenario.left.Id) == this.separatorPart;
        }

        internal bool AtMedia() { 
            // The folder is compared with the FolderBrowser key of mediaPath, not with the raw
            // path, and case is ignored.
            return this.scenario.left.Folder.Equals(FolderBrowser.Key(this.mediaPath), StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class FolderSizeCheck {
        public long? sized;
        public string sizedFolder = null!;
        public MainForm.FilesCheck scenario = null!;
        internal bool HasSize() { 
            // Stores every reading in sized, including null or zero, so the caller can read the
            // last value even while this returns false.
            var h = this.sized = this.scenario.run.form.ui.FilesFolderSize(this.scenario.left.Id, this.sizedFolder);
            // An unknown or zero size counts as not ready yet. Only a positive size passes.
            return (h.HasValue && (h.GetValueOrDefault() > 0));
        }
    }

    private sealed class SizeFrameWait {
        /// <summary>
        /// Renderer frame count recorded by the scenario before its action.
        /// </summary>
        public long frame;
        public MainForm.FolderSizeCheck sizeCheck = null!;
        internal bool FramesPassed() { 
            // With frame 40, this turns true once the counter reaches 42, so at least two frames
            // have been rendered since the capture.
            return this.sizeCheck.scenario.run.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class FilesFrameWait {
        public long frame;
        public MainForm.FilesCheck scenario = null!;
        internal bool FramesPassed() { 
            // Same two-frame rule, reached through the files scenario instead of a size check.
            return this.scenario.run.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class CsvCheck {
        public string csv = null!;
        internal bool CsvExists() { 
            // Checks only that the file exists, not what it contains.
            return File.Exists(this.csv);
        }
    }

    /// <summary>
    /// Follows one lab folder through renaming, batch numbering, recycling, and moves between
    /// panels. Most predicates compare names on disk, the left panel's list or selection, and the
    /// undo label.
    /// </summary>
    private sealed class LabCheck {
        public string lab = null!;
        public string[] numbered = null!;
        public string photos = null!;
        public string restFolder = null!;
        public bool opened2;
        public string outside = null!;
        public MainForm.FilesCheck scenario = null!;
        /// <summary>
        /// These three delegates are created on first use and then reused, so repeated polling does
        /// not build a new delegate on every call.
        /// </summary>
        public Func<string, bool>? allNumbered;
        public Func<string, bool>? allOriginals;
        public Func<string, bool>? allNumberedKept;
        internal string InLab(string name) { 
            return Path.Combine(this.lab, name);
        }

        internal bool ListedThree() { 
            // Both the browser cache and the panel must list exactly three entries. A lab folder
            // missing from the cache yields null, which fails the comparison.
            return (this.scenario.run.form.session.Browser.Get(this.lab)?.Entries.Length == 3 && this.scenario.run.form.ui.FilesShown(this.scenario.left.Id).Length == 3);
        }

        internal bool EditingOne() { 
            // Inline rename counts as active only when the editor is on one.txt and ImGui wants
            // text input, meaning the edit box has keyboard focus.
            if (this.scenario.run.form.ui.FilesEditing(this.scenario.left.Id).Equals(this.InLab("one.txt"), StringComparison.OrdinalIgnoreCase))
                return ImGui.GetIO().WantTextInput;
            else
                return false;
        }

        internal bool RenamedFirst() { 
            // Needs the new name on disk, the old name gone, and the selection following the
            // renamed file.
            return (File.Exists(this.InLab("first.txt")) && (File.Exists(this.InLab("one.txt")) == false) && this.scenario.run.form.ui.FilesSelection(this.scenario.left.Id).Contains(this.InLab("first.txt"), StringComparer.OrdinalIgnoreCase));
        }

        internal bool ShowsFirst() { 
            return this.scenario.run.form.ui.FilesShown(this.scenario.left.Id).Contains(this.InLab("first.txt"), StringComparer.OrdinalIgnoreCase);
        }

        internal bool EditingThree() { 
            if (this.scenario.run.form.ui.FilesEditing(this.scenario.left.Id).Equals(this.InLab("three.txt"), StringComparison.OrdinalIgnoreCase))
                return ImGui.GetIO().WantTextInput;
            else
                return false;
        }

        internal bool RenamedNumbered() {
            // Every numbered name must exist first. Then the undo label must show the rename as
            // one three-item action.
            if (this.numbered.All<string>(this.allNumbered ??= this.NumberedExists))
            {
                if (this.scenario.run.form.ui.UndoLabel == "rename 3 items") {
                    // Selection paths are reduced to file names and sorted, so numbered must be
                    // given in that same sorted order. For example, selected "03 two.txt", "01
                    // first.txt" and "02 three.txt" sort to "01 first.txt", "02 three.txt", "03
                    // two.txt".
                    var h = this.scenario.run.form.ui.FilesSelection(this.scenario.left.Id).Select<string, string>(Path.GetFileName).Order<string>();
                    return h.SequenceEqual<string>(this.numbered);
                }
            }

            return false;
        }

        internal bool NumberedExists(string n) { 
            return File.Exists(this.InLab(n));
        }

        internal bool OriginalsExist() {
            // The names that existed before the numbered rename. This passes only when all three
            // are present again.
            return new string[3] {
                    "first.txt",
                    "three.txt",
                    "two.txt"
                }.All<string>(this.allOriginals ??= this.OriginalExists);
        }

        internal bool OriginalExists(string n) { 
            return File.Exists(this.InLab(n));
        }

        internal bool NumberedExist() {
            // Checks only the numbered files on disk, without the undo label or selection that
            // RenamedNumbered also requires.
            return this.numbered.All<string>(this.allNumberedKept ??= this.NumberedKept);
        }

        internal bool NumberedKept(string n) { 
            return File.Exists(this.InLab(n));
        }

        internal bool ShowsThree() { 
            return this.scenario.run.form.ui.FilesShown(this.scenario.left.Id).Contains(this.InLab("02 three.txt"), StringComparer.OrdinalIgnoreCase);
        }

        internal bool ThreeRecycled() { 
            // The undo label is part of the test, so the file disappearing by some path that did
            // not record a recycle does not pass.
            return (File.Exists(this.InLab("02 three.txt")) == false && this.scenario.run.form.ui.UndoLabel == "recycle 02 three.txt");
        }

        internal bool ThreeRestored() { 
            return File.Exists(this.InLab("02 three.txt"));
        }

        internal bool RowsReady() { 
            // Both ends of a cross-panel drag must be drawn: the left panel's row for "01
            // first.txt" and the right panel's list-end area.
            return (this.scenario.run.form.ui.HasControl("files.row." + this.scenario.left.Id + "." + this.InLab("01 first.txt")) && this.scenario.run.form.ui.HasControl("files.listend." + this.scenario.right.Id));
        }

        internal bool FirstMoved() { 
            // Requires the file to exist in media and to be gone from lab, so a copy does not
            // count as a move.
            return (File.Exists(Path.Combine(this.scenario.media, "01 first.txt")) && (File.Exists(this.InLab("01 first.txt")) == false));
        }

        internal bool FirstMovedBack() { 
            // The reverse of FirstMoved: back in lab and gone from media.
            return (File.Exists(this.InLab("01 first.txt")) && (File.Exists(Path.Combine(this.scenario.media, "01 first.txt")) == false));
        }

        internal bool RowsShown() { 
            // Requires the left list to show "01 first.txt", the right panel to draw a row for
            // photos, and the left panel to draw the "03 two.txt" row.
            return (this.scenario.run.form.ui.FilesShown(this.scenario.left.Id).Contains(this.InLab("01 first.txt"), StringComparer.OrdinalIgnoreCase) && this.scenario.run.form.ui.HasControl("files.row." + this.scenario.right.Id + "." + this.photos) && this.scenario.run.form.ui.HasControl("files.row." + this.scenario.left.Id + "." + this.InLab("03 two.txt")));
        }

        /// <summary>
        /// Also records the right panel's current folder in restFolder, and in opened2 whether that
        /// folder is photos, ignoring case. Those fields are only valid after this has been called.
        /// </summary>
        internal Vector2 RestPoint() {
            this.restFolder = this.scenario.right.Folder;
            this.opened2 = this.scenario.right.Folder.Equals(this.photos, StringComparison.OrdinalIgnoreCase);
            return this.scenario.run.form.ui.ControlPoint("files.listend." + this.scenario.right.Id);
        }

        internal bool TwoCopied() { 
            // Only the destination is checked, so the source file may remain in lab.
            return File.Exists(Path.Combine(this.photos, "03 two.txt"));
        }

        internal bool DroppedIn() { 
            // Needs the file in lab and the outside source gone, so the drop has to move the file
            // rather than copy it.
            return (File.Exists(this.InLab("dropped in.txt")) && (File.Exists(this.outside) == false));
        }
    }

    private sealed class SessionFrameWait {
        public long frame;
        public MainForm.FilesSelfTestRun owner = null!;
        internal bool FramesPassed() { 
            // Same two-frame rule, reached through the run owner.
            return this.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class LabFrameWait {
        public long frame;
        public MainForm.LabCheck labCheck = null!;
        internal bool FramesPassed() { 
            return this.labCheck.scenario.run.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class LabSecondFrameWait {
        public long frame;
        public MainForm.LabCheck labCheck = null!;
        internal bool FramesPassed() { 
            return this.labCheck.scenario.run.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class FilesSecondFrameWait {
        public long frame;
        public MainForm.FilesCheck scenario = null!;
        internal bool FramesPassed() { 
            return this.scenario.run.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class FilesThirdFrameWait {
        public long frame;
        public MainForm.FilesCheck scenario = null!;
        internal bool FramesPassed() { 
            return this.scenario.run.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class FilesFourthFrameWait {
        public long frame;
        public MainForm.FilesCheck scenario = null!;
        internal bool FramesPassed() { 
            return this.scenario.run.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class MapAddressCheck {
        /// <summary>
        /// The map panel whose address controls are checked. Its Id is the suffix of the
        /// "map.address" control ids.
        /// </summary>
        public PanelState map = null!;
        public string projects = null!;
        public MainForm.FilesSelfTestRun owner = null!;
        internal bool PasteShown() { 
            return this.owner.form.ui.HasControl("map.address.paste." + this.map.Id);
        }

        internal bool FocusOnProjects() { 
            // Path equality here is decided by SamePath, not by a plain string comparison.
            return MainForm.SamePath(this.owner.form.session.Focus, this.projects);
        }

        internal bool CopyShown() { 
            return this.owner.form.ui.HasControl("map.address.copy." + this.map.Id);
        }
    }

    private sealed class SessionSecondFrameWait {
        public long frame;
        public MainForm.FilesSelfTestRun owner = null!;
        internal bool FramesPassed() { 
            return this.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    /// <summary>
    /// Waits for scene items for alpha and media, then for a line binding that starts at alpha's
    /// item.
    /// </summary>
    private sealed class LineCheck {
        public string alpha = null!;
        public string media = null!;
        public string to = null!;
        public MainForm.FilesSelfTestRun owner = null!;
        public Func<SceneItem, bool>? alphaMatch;
        public Func<SceneItem, bool>? mediaMatch;
        internal bool BothPresent() {
            // A null scene makes this false. Once the first Any succeeds the scene is known to be
            // non-null, which the null-forgiving operator on the next line relies on.
            if ((this.owner.form.scene?.Items.Any<SceneItem>(this.alphaMatch ??= this.IsAlpha) ?? false))
            {
                return this.owner.form.scene!.Items.Any<SceneItem>(this.mediaMatch ??= this.IsMedia);
            }

            return false;
        }

        internal bool IsAlpha(SceneItem i) { 
            return i.Path.Equals(this.alpha, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsMedia(SceneItem i) { 
            return i.Path.Equals(this.media, StringComparison.OrdinalIgnoreCase);
        }

        internal bool LineBound() {
            var scene = this.owner.form.scene;
            if (scene != null)
            {
                var h = scene.Items.FirstOrDefault<SceneItem>(i => i.Path.Equals(this.alpha, StringComparison.OrdinalIgnoreCase));
                // The second end may be either to or media. Only the binding's A key is matched
                // against alpha's item, and a null LineBindings gives false.
                if ((h != null) && (scene.Items.FirstOrDefault<SceneItem>(i => i.Path.Equals(this.to, StringComparison.OrdinalIgnoreCase) || i.Path.Equals(this.media, StringComparison.OrdinalIgnoreCase)) != null))
                    return scene.LineBindings?.Any<SceneLineBinding>(b => b.AKey == h.Key) == true;
            }

            return false;
        }
    }

    private sealed class ChildProcessCheck {
        /// <summary>
        /// The process started by the scenario. Its Id is matched against snapshot pids.
        /// </summary>
        public Process child = null!;
        public ProcessEntity matching = null!;
        public MainForm.FilesSelfTestRun owner = null!;
        public Func<ProcessEntity, bool>? childMatch;
        public Func<SceneItem, bool>? sceneMatch;
        public Func<ProcessEntity, bool>? exitedMatch;
        internal bool ChildListed() { 
            // True as soon as the snapshot lists any process whose pid equals the child's Id.
            return this.owner.form.processSnapshot.Processes.Any<ProcessEntity>(this.childMatch ??= this.IsChild);
        }

        internal bool IsChild(ProcessEntity p) { 
            return p.Pid == this.child.Id;
        }

        internal bool IsChildProcess(ProcessEntity p) { 
            return p.Pid == this.child.Id;
        }

        internal bool MatchingInScene() { 
            // Matches scene items by the Key of the recorded process entity rather than by pid.
            return this.owner.form.scene.Items.Any<SceneItem>(this.sceneMatch ??= this.IsMatching);
        }

        internal bool IsMatching(SceneItem i) { 
            return i.Key == this.matching.Key;
        }

        internal bool IsMatchingItem(SceneItem i) { 
            return i.Key == this.matching.Key;
        }

        internal bool ChildExited() { 
            return this.owner.form.processSnapshot.Processes.Any<ProcessEntity>(this.exitedMatch ??= this.IsExitedChild);
        }

        internal bool IsExitedChild(ProcessEntity p) {
            // The child must still appear in the snapshot with ExitedUtc set. A process that has
            // simply dropped out of the list does not pass.
            if (p.Pid == this.child.Id)
                return p.ExitedUtc.HasValue;
            else
                return false;        
        }
    }

    private sealed class LineFrameWait {
        public long frame;
        public MainForm.LineCheck lineCheck = null!;
        internal bool FramesPassed() { 
            // Same two-frame rule, reached through the line check's owner.
            return this.lineCheck.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class EverywhereCheck {
        public string two = null!;
        public MainForm.FilesSelfTestRun owner = null!;
        public Func<NameHit, bool>? hitMatch;
        public Func<DiskEntry, bool>? fileMatch;
        internal bool HitFound() { 
            var h = this.owner.form.ui.Everywhere;
            // No everywhere search (null) counts as not found.
            return ((h != null) && h.Hits.Any<NameHit>(this.hitMatch ??= this.IsTwoHit));
        }

        internal bool IsTwoHit(NameHit h) { 
            return h.Path.Equals(this.two, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsTwoResult(NameHit h) { 
            return h.Path.Equals(this.two, StringComparison.OrdinalIgnoreCase);
        }

        internal bool InvestigationFound() {
            // The request text must be exactly "two.jpg", so results left over from a different
            // query do not pass, even if they contain the path.
            return this.owner.form.session.Investigation.Request.Find == "two.jpg" && this.owner.form.session.Investigation.Files.Any<DiskEntry>(this.fileMatch ??= this.IsTwoFile);
        }

        internal bool IsTwoFile(DiskEntry f) { 
            return f.Path.Equals(this.two, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class EverywhereFrameWait {
        public long frame;
        public MainForm.EverywhereCheck everywhereCheck = null!;
        internal bool FramesPassed() { 
            return this.everywhereCheck.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class StopActivityCheck {
        public int briefPid;
        public MainForm.ChildProcessCheck childCheck = null!;
        public Func<WorldActivity, bool>? stopMatch;
        internal bool StopLogged() { 
            return this.childCheck.owner.form.processSnapshot.Activities.Any<WorldActivity>(this.stopMatch ??= this.IsStop);
        }

        internal bool IsStop(WorldActivity a) { 
            // Needs both a ProcessStopped kind and the text "PID <briefPid>" in the detail. With
            // briefPid 42, it looks for "PID 42".
            return a.Detail.Contains("PID " + this.briefPid.ToString()) && a.Kind == ActivityKind.ProcessStopped;
        }
    }

    private sealed class SessionThirdFrameWait {
        public long frame;
        public MainForm.FilesSelfTestRun owner = null!;
        internal bool FramesPassed() { 
            return this.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class SessionFourthFrameWait {
        public long frame;
        public MainForm.FilesSelfTestRun owner = null!;
        internal bool FramesPassed() { 
            return this.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class SessionFifthFrameWait {
        public long frame;
        public MainForm.FilesSelfTestRun owner = null!;
        internal bool FramesPassed() { 
            return this.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class SessionSixthFrameWait {
        public long frame;
        public MainForm.FilesSelfTestRun owner = null!;
        internal bool FramesPassed() { 
            return this.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class SessionSeventhFrameWait {
        public long frame;
        public MainForm.FilesSelfTestRun owner = null!;
        internal bool FramesPassed() { 
            return this.owner.form.renderer.Stats.Frames >= (this.frame + 2);
        }
    }

    private sealed class MapScanChecks {
        /// <summary>
        /// Names of checks that have passed, in the order they passed.
        /// </summary>
        public List<string> checks = null!;
        public MainForm form = null!;
        internal void Check(bool value, string name) {
            // The first failure throws with the check's name, and checks keeps only the names that
            // passed before it.
            if (value == false)
                throw new InvalidOperationException(name);
            else
                this.checks.Add(name);
        }

        internal bool IsLive() { 
            // Phase is compared as an exact string.
            return this.form.lastStatus.Phase == "Live";
        }

        internal async Task ChooseScanMode(MapScanMode mode) {
            {
                // Escape runs first so any open UI is dismissed before map.folder is clicked. The
                // 150 ms delays give the UI time to draw each next control before its point is
                // read.
                this.form.ui.Escape();
                await Task.Delay(150);
                await this.form.ClickDiagnostic(this.form.ui.ControlPoint("map.folder"));
                await Task.Delay(150);
                // map.scan is hovered, not clicked, before the mode entry is clicked. That entry's
                // id comes from the enum name, for example "map.scan.Full".
                await this.form.HoverDiagnostic(this.form.ui.ControlPoint("map.scan"));
                await Task.Delay(150);
                await this.form.ClickDiagnostic(this.form.ui.ControlPoint(string.Concat("map.scan.", mode.ToString())));
            }
        }

        internal bool FullScanSaved() { 
            // Reads settings from storage again instead of using in-memory state, so this passes
            // only once a workspace with Full mode has been saved. Tabs without a map panel do not
            // match.
            return UserSettings.Load(this.form.runtime).Workspaces.Any<WorkspaceTab>(t => t.MapPanel?.ScanMode == MapScanMode.Full);
        }

        internal bool IsCancelled() { 
            return this.form.lastStatus.Phase == "Cancelled";
        }
    }

    private sealed partial class ProcessPathsCheck {
        public PanelState mapPanel = null!;
        public string root = null!;
        public string executable = null!;
        public MainForm.MapScanChecks scanChecks = null!;
        public Func<SceneItem, bool>? unscannedMatch;
        internal bool ProcessPathsLive() { 
            // All four conditions must hold together: the panel is in ProcessPaths mode, the form
            // is not opening, the phase is Live, and the status marks the scan as process paths
            // only.
            return (this.mapPanel.ScanMode == MapScanMode.ProcessPaths && this.scanChecks.form.opening == false && this.scanChecks.form.lastStatus.Phase == "Live" && this.scanChecks.form.lastStatus.ProcessPathsOnly);
        }

        internal bool RootUnscanned() {
            // The scene root is compared with == (exact, case-sensitive). A null scene gives
            // false, and at least one item must be marked unscanned.
            if (this.scanChecks.form.scene?.Root == this.root)
                return this.scanChecks.form.scene.Items.Any<SceneItem>(i => i.IsUnscanned);
            else
                return false;
        }
    }
}
