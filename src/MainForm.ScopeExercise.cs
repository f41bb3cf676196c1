/*
 * Runs a scripted end-to-end check of the map's scan depth and records each outcome in a list of
 * checks. It waits for a live map, then switches between process-path and full scanning. It starts
 * a program under the scanned root, moves focus between branches, and finally cancels the scan.
 * Every stage blocks on MainForm.WaitUntil with its own timeout, and any exception jumps to the
 * catch. Either path writes scope-interaction-result.json into runtime: success true after the
 * last step, otherwise false with the error and the checks recorded so far.
 */
using System.Drawing;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    private async Task RunScopeInteractionCheckAsync()
    {
        List<string> checks = [];
        // The scope checks' own steps: the map's scan menu, and what each stage waits for.
        var scan = new MapScanChecks { checks = checks, form = this };
        // Builds a fresh MapScanChecks around the given record list on every call, so results land
        // in whichever list is passed rather than only in scan's.
        void Check(List<string> record, bool passed, string name) => new MapScanChecks { checks = record, form = this }.Check(passed, name);
        Task SelectMapScanModeAsync(MapScanMode mode) => scan.ChooseScanMode(mode);
        // Ready needs three things together: a live scan, a map panel on the active tab, and a
        // non-empty root. The later steps dereference MapPanel and build paths from the root.
        bool IsScopeCheckReady() => scan.IsLive() && ui.ActiveTab.MapPanel != null && lastStatus.Root.Length > 0;
        ProcessPathsCheck ScopedPaths(string root) => new() { mapPanel = ui.ActiveTab.MapPanel!, root = root, scanChecks = scan };
        ScopeBranchesCheck Branches(string root, string executable = "") => new()
        {
            window = new ScopeWindow { form = this }, mapPanel = ui.ActiveTab.MapPanel!, root = root, executable = executable
        };
        bool IsScopedMapOpened(string root) => ScopedPaths(root).ProcessPathsLive();
        bool IsScopedScanSettled(string root) => ScopedPaths(root).RootUnscanned();
        bool IsProcessPathDiscovered(string executable) => Branches(lastStatus.Root, executable).ExecutableShown();
        bool IsFocusedBranchExpanded(string root) => Branches(root).DocumentsFocused();
        bool IsFullScanDone(string root) => Branches(root).FullScanLive();
        bool IsSettingsSaved() => scan.FullScanSaved();
        bool IsScopedCacheReopened(string root) => Branches(root).ProcessPathsLive();
        bool IsScanStopped() => scan.IsCancelled();
        try
        {
            await MainForm.WaitUntil(IsScopeCheckReady, 15_000);
            string root = lastStatus.Root;
            var mapPanel = ui.ActiveTab.MapPanel;
            // All three scope flags must be off: the settings flag, the session's view of the
            // panel's mode, and the last status.
            Check(checks, !settings.ProcessPathsOnly && !session.ProcessPathsOnly(mapPanel.ScanMode) && !lastStatus.ProcessPathsOnly, "a new map scans every folder by default");
            await SelectMapScanModeAsync(MapScanMode.ProcessPaths);
            await MainForm.WaitUntil(() => IsScopedMapOpened(root), 10_000);
            await MainForm.WaitUntil(() => IsScopedScanSettled(root), 5_000);
            Check(checks, lastStatus.Provisional, "a map scanning only where programs live says its sizes are partial");
            bool unlinkedShallow;
            // Documents is not linked to any program path, so in process-path mode its first item
            // should not be on disk yet. If it is, the branch was scanned deeply and the shallow
            // check fails outright.
            if (disk.Get(root + "\\Documents\\item-00.dat") == null)
            {
                // Reads scene once into a local so the null test and the Items scan see the same
                // snapshot.
                SceneSnapshot s = scene;
                unlinkedShallow = s != null && s.Items.Any(i => i.IsUnscanned);
            }
            else
            {
                unlinkedShallow = false;
            }
            Check(checks, unlinkedShallow, "unlinked branches remain shallow and visible");
            string executable = root + "\\Tools\\command.exe";
            // Launches Tools\command.exe from inside the root with a ping of nine echoes to
            // localhost. This keeps the process alive for several seconds while the discovery,
            // focus and mode checks run.
            ProcessStartInfo startInfo = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = "/c \"" + Path.Combine(Environment.SystemDirectory, "ping.exe") + "\" -n 9 127.0.0.1 >nul"
            };
            using (Process process = Process.Start(startInfo))
            {
                await MainForm.WaitUntil(() => IsProcessPathDiscovered(executable), 10_000);
                Check(checks, scene.Lines.Length != 0, "new process discovers and expands executable path with connection");
                SetFocus(root + "\\Documents");
                try
                {
                    await MainForm.WaitUntil(() => IsFocusedBranchExpanded(root), 10_000);
                }
                catch (TimeoutException)
                {
                    // Rethrows the timeout with focus, phase, scope, watch and root state, so a
                    // failed run explains itself in the result file.
                    throw new TimeoutException($"focused branch did not expand: focus {session.Focus}, scene focus {scene?.Focus}, phase {lastStatus.Phase}, scoped {lastStatus.ProcessPathsOnly}, watching {session.Watching}, roots {session.OpenRootCount}, message {session.Message}");
                }
                // Focus is on Documents only, so Media's first item must still be absent.
                Check(checks, disk.Get(root + "\\Media\\item-00.dat") == null, "manual exploration expands only the focused branch");
                // Focus goes back to the root before the full scan, so collection is not limited
                // to Documents.
                SetFocus(root);
                await SelectMapScanModeAsync(MapScanMode.Full);
                await MainForm.WaitUntil(() => IsFullScanDone(root), 10_000);
                Check(checks, disk.Get(root + "\\Media\\item-00.dat") != null, "every folder, chosen in the map's menu, performs full collection");
                await MainForm.WaitUntil(IsSettingsSaved, 5_000);
                // Reloads settings from runtime and passes if any workspace's map panel saved
                // Full.
                Check(checks, UserSettings.Load(runtime).Workspaces.Any(t => t.MapPanel?.ScanMode == MapScanMode.Full), "the map's scan depth is saved with its panel");
                await Task.Delay(200);
                await SelectMapScanModeAsync(MapScanMode.ProcessPaths);
                await MainForm.WaitUntil(() => IsScopedCacheReopened(root), 10_000);
                // After returning to process-path mode, Media must be absent while Documents is
                // present. This shows the scoped cache is separate from the full one.
                Check(checks, disk.Get(root + "\\Media\\item-00.dat") == null && disk.Get(root + "\\Documents\\item-00.dat") != null, "only where programs live reopens its own scoped cache");
                CancelScan();
                await MainForm.WaitUntil(IsScanStopped, 5_000);
                // The launched process exits after the cancel. The Cancelled phase must survive
                // that path update.
                await process.WaitForExitAsync();
                Check(checks, lastStatus.Phase == "Cancelled", "process path updates do not restart cancelled collection");
                File.WriteAllText(Path.Combine(runtime, "scope-interaction-result.json"), JsonSerializer.Serialize(new
                {
                    success = true,
                    checks = checks
                }, new JsonSerializerOptions
                {
                    WriteIndented = true
                }));
            }
        }
        catch (Exception ex)
        {
            // Keeps the exception text in message as well as in the result file.
            message = ex.Message;
            File.WriteAllText(Path.Combine(runtime, "scope-interaction-result.json"), JsonSerializer.Serialize(new
            {
                success = false,
                error = ex.ToString(),
                checks = checks
            }, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
        }
    }

    /// <summary>
    /// Shape of the Win32 EnumWindows callback: a window handle and the caller's value, returning
    /// whether to continue.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// Fields follow the Win32 FLASHWINFO order. Structs default to sequential layout, so
    /// reordering changes what native code reads.
    /// </summary>
    private struct FlashInfo
    {
        public uint Size;
        public nint Window;
        public uint Flags;
        public uint Count;
        public uint Timeout;
    }

    /// <summary>
    /// Fields follow the Win32 MSG order, ending with the point and private word. Keep the order
    /// and widths as they are.
    /// </summary>
    private struct NativeMessage
    {
        public nint Hwnd;
        public uint Message;
        public nuint WParam;
        public nint LParam;
        public uint Time;
        public System.Drawing.Point Point;
        public uint Private;
    }
}
