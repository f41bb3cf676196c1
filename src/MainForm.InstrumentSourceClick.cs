/*
 * Opens the source panel for a control: "processes" for ids that start with "process", "network"
 * otherwise. It then wheels the panel until the control is inside its usable band and clicks it.
 */
using System.Numerics;

namespace BrariVo;

public sealed partial class MainForm
{
    private sealed partial class InstrumentExercise
    {
        internal async System.Threading.Tasks.Task ClickSourceControl(string id)
        {
            form.ui.OpenSource(id.StartsWith("process", System.StringComparison.Ordinal) ? "processes" : "network");
            await form.Frames(3);
            for (var a = 0; a < 30; a++)
            {
                var panel = System.Linq.Enumerable.First(form.ui.Panels, (PanelRectangle p) => p.Id == "source");
                var point = form.ui.ControlPoint(id);
                // The usable band drops 40 units at the top and 24 at the bottom, both scaled by
                // frameUiScale. For example, at scale 1.5 with panel Y=100 and height 400, the
                // control's Y must lie between 160 and 464.
                if (point.Y > panel.Position.Y + 40 * form.frameUiScale && point.Y < panel.Position.Y + panel.Size.Y - 24 * form.frameUiScale)
                {
                    await ClickAsync(id);
                    return;
                }
                var center = panel.Position + panel.Size * .5f;
                form.OnMouseMove(form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, (0), ((int)(center.X)), ((int)(center.Y)), (0)));
                await form.Frames(2);
                // Wheels down (-120) when the control is at or below the lower edge of the band,
                // and up otherwise.
                form.OnWheel(form, new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.None, (0), ((int)(center.X)), ((int)(center.Y)), point.Y >= panel.Position.Y + panel.Size.Y - 24 * form.frameUiScale ? -120 : 120));
                await form.Frames(2);
            }
            // After 30 unsuccessful passes this throws, unlike PopupReach, which records a failed
            // check instead.
            throw new System.InvalidOperationException("Source control cannot be reached: " + id);
        }
    }
}
