/*
 * Drives the form in automated UI checks by feeding synthetic mouse and key events straight into
 * its handlers, then waking render frames so each step shows up before the next one. Each probe
 * keeps a reference to the form. Clicks and drags send move, down and up in that order, with frame
 * waits in between. The check helpers throw InvalidOperationException on a false result, which
 * ends the running sequence.
 */
using System.Numerics;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    private sealed partial class UiProbe
    {
        /// <summary>
        /// The move goes first so the hover target is set at the point before the press. The
        /// two-frame waits let each handler's effect render.
        /// </summary>
        internal async Task ClickAt(Vector2 point)
        {
            owner.OnMouseMove(owner, new MouseEventArgs(MouseButtons.None, 0, (int)point.X, (int)point.Y, 0));
            await WaitFrames(2);
            owner.OnMouseDown(owner, new MouseEventArgs(MouseButtons.Left, 1, (int)point.X, (int)point.Y, 0));
            await WaitFrames(2);
            owner.OnMouseUp(owner, new MouseEventArgs(MouseButtons.Left, 1, (int)point.X, (int)point.Y, 0));
            await WaitFrames(2);
        }

        internal async Task WaitFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // The frame counter is captured before waking, so only a frame that starts
                // afterward counts. A null renderer reads as 0, so in that case the condition
                // stays false.
                long before = owner.renderer?.Stats.Frames ?? 0L;
                owner.WakeFrame(false);
                // Each frame must have counted up, finished and not be suspended, with up to 5000
                // ms allowed per frame.
                await WaitUntil(() => (owner.renderer?.Stats.Frames ?? 0L) > before && !owner.frameInProgress && !owner.renderingSuspended, 5000);
            }
        }

        internal async Task WaitFor(Func<bool> condition, int milliseconds, Func<string> why)
        {
            try
            {
                await WaitUntil(() =>
                {
                    // Frames are woken on every poll so the condition sees freshly rendered state.
                    owner.WakeFrame(false);
                    return condition();
                }, milliseconds);
            }
            catch (TimeoutException)
            {
                // The message comes from a delegate, so it is built only when the wait times out.
                throw new InvalidOperationException(why());
            }
        }
    }

    private sealed class SearchGoneCheck
    {
        public string name = null!;
        public UiProbe probe = null!;

        internal bool IsGone()
        {
            // This is true only when the current results belong to this exact query and no hit's
            // path matches the created path, ignoring case. Missing results or results for another
            // query give false. An empty hit list gives true.
            NameResults results = probe.owner.ui.Everywhere;
            if (results is not null && results.Query == name)
            {
                return results.Hits.All(h => !h.Path.Equals(probe.created, StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }
    }

    private sealed class TabControlsProbe
    {
        public List<object> checks = null!;
        public MainForm form = null!;

        internal void Check(bool value, string text)
        {
            // The result is recorded before any throw, so failures also appear in the list.
            checks.Add(new Pair<string, bool>("Tab controls: " + text, value));
            if (!value)
            {
                throw new InvalidOperationException(text);
            }
        }

        internal async Task WaitFrames(int count = 3)
        {
            for (int i = 0; i < count; i++)
            {
                form.WakeFrame(false);
                // This waits a fixed 55 ms per wake and does not count rendered frames.
                await Task.Delay(55);
            }
        }

        internal async Task PressKey(Keys key)
        {
            form.FeedKey(new KeyEventArgs(key), true);
            await WaitFrames(2);
            form.FeedKey(new KeyEventArgs(key), false);
            form.FeedKey(new KeyEventArgs(Keys.None), false);
            await WaitFrames(2);
        }

        internal async Task Drag(Vector2 from, Vector2 to)
        {
            await form.HoverDiagnostic(from);
            form.OnMouseDown(form, new MouseEventArgs(MouseButtons.Left, 1, (int)from.X, (int)from.Y, 0));
            await WaitFrames(2);
            // A single move jumps straight to the target, with no intermediate points.
            form.OnMouseMove(form, new MouseEventArgs(MouseButtons.Left, 0, (int)to.X, (int)to.Y, 0));
            await WaitFrames(3);
            form.OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, (int)to.X, (int)to.Y, 0));
            await WaitFrames(3);
        }
    }

    private sealed partial class SettingsRouteProbe
    {
        public List<string> checks = null!;
        public MainForm form = null!;

        internal void Check(bool value, string label)
        {
            if (!value)
            {
                // This throws before adding, so the list holds only passing labels.
                throw new InvalidOperationException(label);
            }
            checks.Add(label);
        }

        internal async Task ClickControl(string id)
        {
            Vector2 point = form.ui.ControlPoint(id);
            int x = (int)point.X;
            int y = (int)point.Y;
            // Points outside the client area fail here, before any event is sent.
            Check(x >= 0 && y >= 0 && x < form.ClientSize.Width && y < form.ClientSize.Height, "settings route control is reachable: " + id);
            form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
            await form.WaitForFrames(2);
            // The point is read again after the hover frames so the press uses the control's
            // current position.
            point = form.ui.ControlPoint(id);
            x = (int)point.X;
            y = (int)point.Y;
            form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, x, y, 0));
            form.OnMouseDown(form, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            await form.WaitForFrames(2);
            form.OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            await form.WaitForFrames(2);
        }
    }
}
