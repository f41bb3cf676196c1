namespace BrariVo;

using System;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed partial class MainForm
{
    private sealed partial class ail
    {
        // --- waits for the control, then rests the mouse over it ---
        internal async Task HoverControl(string control) {
            // The wait is capped at 8000, so a control that never appears stops the test instead
            // of hanging it.
            await WaitUntil(() => ovf.ui.HasControl(control), 8000);
            await ovi(4);
            await ovf.HoverDiagnostic(ovf.ui.ControlPoint(control));
            await ovi(4);
        }

        // --- a right click at a point, with the given modifier keys held around it ---
        internal async Task RightClickAt(Vector2 at, Keys modifiers = Keys.None) {
            // Modifiers are pressed before the pointer moves and released only after the button
            // comes up, so the whole click is seen with them held; with Keys.None no key events
            // are sent at all.
            if (modifiers != Keys.None) {
                ovf.FeedKey(new KeyEventArgs(modifiers), true);
                await ovi(1);
            }
            ovf.OnMouseMove(ovf, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, 0));
            await ovi(2);
            ovf.OnMouseDown(ovf, new MouseEventArgs(MouseButtons.Right, 1, (int)at.X, (int)at.Y, 0));
            await ovi(2);
            ovf.OnMouseUp(ovf, new MouseEventArgs(MouseButtons.Right, 1, (int)at.X, (int)at.Y, 0));
            await ovi(3);
            if (modifiers != Keys.None) {
                // Releasing sends Keys.None rather than the pressed value, so every modifier is
                // dropped together.
                ovf.FeedKey(new KeyEventArgs(Keys.None), false);
                await ovi(1);
            }
        }

        // --- clicks beside the open menus, up to three times, until they close ---
        internal async Task CloseMenusByClickingBeside() {
            for (int attempt = 0; attempt < 3 && ovf.ui.PopupOpenForExercise; attempt++) {
                // The target is 100 by 80 pixels in from the bottom-right client corner, e.g.
                // (1180, 640) in a 1280x720 window, assumed to lie outside any menu.
                await ovf.ClickDiagnostic(new Vector2(ovf.ClientSize.Width - 100, ovf.ClientSize.Height - 80));
                await ovi(3);
            }
            // Three clicks that leave a menu open count as failure, not as time still needed.
            if (ovf.ui.PopupOpenForExercise)
                throw new InvalidOperationException("Windows menu: a click beside BrariVo's menus did not close them.");
        }

        // --- a click at a point with Ctrl held ---
        internal async Task ControlClickAt(Vector2 at) {
            // Keys.ControlKey is sent beside the Control modifier flag so the key press itself is
            // seen, not only the modifier state.
            ovf.FeedKey(new KeyEventArgs(Keys.Control | Keys.ControlKey), true);
            await ovi(1);
            await ovf.ClickDiagnostic(at);
            await ovi(2);
            ovf.FeedKey(new KeyEventArgs(Keys.None), false);
            await ovi(1);
        }
    }
}
