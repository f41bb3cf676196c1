/*
 * Helpers for diagnostics, frame-timing and Windows-menu checks. DiagnosticsChecks and
 * WindowsMenuChecks append CheckResult objects to a shared list and throw on failure. FrameChecks
 * and RateCheck hold baseline values and expose predicates that reach the form through
 * DiagnosticsChecks. WindowsMenuChecks drives the "windows" source with synthetic mouse and key
 * input.
 */
using System.Numerics;

namespace BrariVo;

public sealed partial class MainForm
{
    private sealed class DiagnosticsChecks
    {
        public System.Collections.Generic.List<object> checks;

        public MainForm our;

        /// <summary>
        /// A failed check throws before anything is added, so this list receives only passes.
        /// WindowsMenuChecks.Check records failures too.
        /// </summary>
        internal void Check(bool value, string test)
        {
            if (!value)
            {
                throw new System.InvalidOperationException(test);
            }

            checks.Add(((object)new CheckResult<string, bool>(test, true)));
        }

        internal bool HasProcesses()
        {
            var a = our.scene;
            if (((object)a) == null) return false;
            return System.Linq.Enumerable.Any<SceneItem>(((System.Collections.Generic.IEnumerable<SceneItem>)a.Items), (SceneItem i) => i.IsProcess);
        }

        /// <summary>
        /// Opens the refresh control, waits 100 ms, and clicks the option named after the rate, for
        /// example 60 becomes "performance.rate.60". It then calls WaitUntil with a limit of 1500
        /// until the settings' FrameRateLimit equals the rate.
        /// </summary>
        internal async System.Threading.Tasks.Task SetFrameRate(int rate)
        {
            var match = new RateCheck { diagnostics = this, rate = rate };
            await our.ClickDiagnostic(our.ui.ControlPoint("performance.refresh"));
            await System.Threading.Tasks.Task.Delay(100);
            await our.ClickDiagnostic(our.ui.ControlPoint("performance.rate." + match.rate));
            await WaitUntil(match.IsApplied, 1500);
        }

        internal bool HasNetwork()
        {
            return System.Linq.Enumerable.Any(our.scene.Items, (SceneItem i) => i.IsNetwork);
        }
    }

    private sealed class FrameChecks
    {
        public System.Collections.Generic.List<double> times;

        public long pausedFrame;

        public long beforeRevision;

        public System.Collections.Generic.Dictionary<string, (System.Numerics.Vector3 position, System.Numerics.Vector3 size)> before;

        public DiagnosticsChecks diagnostics;

        /// <summary>
        /// Keeps only the frame interval; the cpu and gpu values are not stored.
        /// </summary>
        internal void RecordFrame(double cpu, double interval, double gpu)
        {
            times.Add(interval);
        }

        internal bool HasResumed()
        {
            return diagnostics.our.renderer.Stats.Frames > pausedFrame;
        }

        internal bool HasRebuilt()
        {
            // Requires the revision to advance by at least two from the baseline.
            return diagnostics.our.scene.Revision > beforeRevision + 1;
        }

        internal bool WasPresent(SceneItem i)
        {
            // IsUnchanged indexes the before dictionary directly, so call it only on items that
            // WasPresent accepts.
            return i.IsProcess && before.ContainsKey(i.Key);
        }

        internal bool IsUnchanged(SceneItem i)
        {
            var value = before[i.Key];
            // Compares the stored position with Minimum and the stored size with Maximum; both
            // must be exactly equal.
            return value.position == i.Minimum && value.size == i.Maximum;
        }
    }

    private sealed class RateCheck
    {
        public int rate;

        public DiagnosticsChecks diagnostics;

        internal bool IsApplied()
        {
            return diagnostics.our.settings.FrameRateLimit == rate;
        }
    }

    private sealed class WindowsMenuChecks
    {
        public System.Collections.Generic.List<object> checks;

        public MainForm form;

        internal void Check(bool passed, string test)
        {
            // The result is recorded before the throw, so failures stay in the list.
            checks.Add(((object)new CheckResult<string, bool>("Windows menu: " + test, passed)));
            if (!passed)
            {
                throw new System.InvalidOperationException("Windows menu: " + test);
            }
        }

        internal void Note(string test, string note)
        {
            // Records a passing result with a note attached.
            checks.Add(((object)new NotedCheckResult<string, bool, string>(("Windows menu: " + test), (true), (note))));
        }

        /// <summary>
        /// Clicks at client origin (0,0) count times (3 by default) after opening the windows
        /// source, waiting two frames after each event.
        /// </summary>
        internal async System.Threading.Tasks.Task ClickRepeatedly(int count = 3)
        {
            await form.Frames(2);
            form.OpenSource("windows");
            for (var a = 0; a < count; a++)
            {
                form.OnMouseMove(form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, (0), (0), (0), (0)));
                await form.Frames(2);
                form.OnMouseDown(form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, (1), (0), (0), (0)));
                await form.Frames(2);
                form.OnMouseUp(form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, (1), (0), (0), (0)));
                await form.Frames(2);
            }
        }

        internal async System.Threading.Tasks.Task PressKey(System.Windows.Forms.Keys key)
        {
            // Reopens the windows source before every key press.
            form.OpenSource("windows");
            await form.Frames(2);
            form.OnKeyDown(form, new System.Windows.Forms.KeyEventArgs(key));
            await form.Frames(2);
        }

        internal async System.Threading.Tasks.Task Hover(string control)
        {
            form.OpenSource("windows");
            var a = form.ui.ControlPoint(control);
            form.OnMouseMove(form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, (0), ((int)(a.X)), ((int)(a.Y)), (0)));
            await form.Frames(2);
        }
    }
}
