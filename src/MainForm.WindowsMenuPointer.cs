namespace BrariVo;

using System;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class MainForm
{
    private sealed partial class WindowsMenuPointer
    {
        // --- waits for the control, then rests the mouse over it ---
        internal async Task HoverControl(string control) {
            // The wait is capped at 8000, so a control that never appears stops the test instead
            // of hanging it.
            await WaitUntil(() => form.ui.HasControl(control), 8000);
            await Frames(4);
            await form.HoverDiagnostic(form.ui.ControlPoint(control));
            await Frames(4);
        }

        // --- a right click at a point, with the given modifier keys held around it ---
        internal async Task RightClickAt(Vector2 at, Keys modifiers = Keys.None) {
            // Modifiers are pressed before the pointer moves and released only after the button
            // comes up, so the whole click is seen with them held; with Keys.None no key events
            // are sent at all.
            if (modifiers != Keys.None) {
                form.FeedKey(new KeyEventArgs(modifiers), true);
                await Frames(1);
            }
            form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, 0));
            await Frames(2);
            form.OnMouseDown(form, new MouseEventArgs(MouseButtons.Right, 1, (int)at.X, (int)at.Y, 0));
            await Frames(2);
            form.OnMouseUp(form, new MouseEventArgs(MouseButtons.Right, 1, (int)at.X, (int)at.Y, 0));
            await Frames(3);
            if (modifiers != Keys.None) {
                // Releasing sends Keys.None rather than the pressed value, so every modifier is
                // dropped together.
                form.FeedKey(new KeyEventArgs(Keys.None), false);
                await Frames(1);
            }
        }

        // --- clicks beside the open menus, up to three times, until they close ---
        internal async Task CloseMenusByClickingBeside() {
            for (int attempt = 0; attempt < 3 && form.ui.PopupOpenForExercise; attempt++) {
                // The target is 100 by 80 pixels in from the bottom-right client corner, e.g.
                // (1180, 640) in a 1280x720 window, assumed to lie outside any menu.
                await form.ClickDiagnostic(new Vector2(form.ClientSize.Width - 100, form.ClientSize.Height - 80));
                await Frames(3);
            }
            // Three clicks that leave a menu open count as failure, not as time still needed.
            if (form.ui.PopupOpenForExercise)
                throw new InvalidOperationException("Windows menu: a click beside BrariVo's menus did not close them.");
        }

        // --- a click at a point with Ctrl held ---
        internal async Task ControlClickAt(Vector2 at) {
            // Keys.ControlKey is sent beside the Control modifier flag so the key press itself is
            // seen, not only the modifier state.
            form.FeedKey(new KeyEventArgs(Keys.Control | Keys.ControlKey), true);
            await Frames(1);
            await form.ClickDiagnostic(at);
            await Frames(2);
            form.FeedKey(new KeyEventArgs(Keys.None), false);
            await Frames(1);
        }
    }
}
