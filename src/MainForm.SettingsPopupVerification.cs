/*
 * Runs an automated check of the settings popup by sending clicks and mouse events to the form,
 * then asserting the resulting state through Check. The popup is opened from the map gear and its
 * corner points are read once; every later in-popup lookup and click is tested against those same
 * bounds. It first confirms that the popup fits the client area and that each control, including
 * those in the map-text section, lies inside it, then captures an image. When not compact, it also
 * toggles live settings, checks their effect on the context and the scene, and puts each one back.
 */
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrariVo;

public sealed partial class MainForm : Form {
    private sealed partial class InterfaceVerification {
        internal async Task VerifySettingsPopupAsync(string label, string imageName, bool compact) {
            await ClickAsync("map.gear");
            Vector2 minimum = form.ui.ControlPoint("settings.popup-min");
            Vector2 maximum = form.ui.ControlPoint("settings.popup-max");
            // The popup must be a non-empty box starting at or after the origin, and it may pass
            // the right or bottom edge by half a pixel at most. For example, with an 800×600 host,
            // a maximum X of 800.4 passes and 800.6 fails.
            Check(minimum.X >= 0f && minimum.Y >= 0f &&
                  maximum.X <= form.ClientSize.Width + 0.5f &&
                  maximum.Y <= form.ClientSize.Height + 0.5f &&
                  maximum.X > minimum.X && maximum.Y > minimum.Y,
                label + $" settings popup opens within the host (popup {minimum}–{maximum}, host {form.ClientSize.Width}×{form.ClientSize.Height})");

            foreach (string id in new[] {
                "settings.screenspace-indicators",
                "settings.indicator-layout",
                "settings.indicator-spacing",
                "settings.process-grouping",
                "settings.event-duration",
                "settings.ancestor-delay" }) {
                await ExpectInPopupAsync(label, minimum, maximum, id);
            }

            await ExpectInPopupAsync(label, minimum, maximum, "settings.map-text-section");
            // An X of zero for the open marker is treated as a collapsed section. Clicking the
            // header then expands it so that the map-text controls checked next have positions.
            if (form.ui.ControlPoint("settings.map-text-section-open").X == 0f) {
                await ClickAsync("settings.map-text-section");
            }

            foreach (string id in new[] {
                "settings.map-text",
                "settings.map-label-mode",
                "settings.folder-labels",
                "settings.file-labels",
                "settings.process-labels",
                "settings.network-labels",
                "settings.indicator-counts",
                "settings.map-tooltips" }) {
                await ExpectInPopupAsync(label, minimum, maximum, id);
            }

            // Parks the pointer two pixels inside the lower-left corner of the client area and
            // waits two frames, so the capture reflects that pointer position.
            form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, 2, form.ClientSize.Height - 2, 0));
            await form.WaitFramesAsync(2);
            await form.CaptureAsync(imageName);

            if (!compact) {
                // The original value is kept so the second click can be checked as restoring it
                // exactly.
                bool screenSpace = form.context.ScreenSpaceIndicators;
                await ClickInPopupAsync(label, minimum, maximum, "settings.screenspace-indicators");
                // After the first toggle, no process or network item may still carry a
                // screen-space IndicatorCenter.
                Check(form.context.ScreenSpaceIndicators != screenSpace &&
                      form.scene.Items.Where(i => i.IsProcess || i.IsNetwork).All(i => !i.IndicatorCenter.HasValue),
                    "actual screenspace checkbox restores world-sized markers immediately");
                await ClickInPopupAsync(label, minimum, maximum, "settings.screenspace-indicators");
                Check(form.context.ScreenSpaceIndicators == screenSpace &&
                      form.scene.Items.Any(i => i.IndicatorCenter.HasValue),
                    "actual screenspace checkbox restores pixel-sized markers immediately");

                await ClickInPopupAsync(label, minimum, maximum, "settings.indicator-layout");
                await ClickAsync("settings.indicator-layout.Free");
                Check(form.context.IndicatorLayout == ScreenIndicatorLayout.Free, "actual layout control selects free indicator packing");

                // The starting spacing is saved so it can be written back once the layout returns
                // to grid.
                float spacing = form.context.IndicatorSpacing;
                await ExpectInPopupAsync(label, minimum, maximum, "settings.indicator-spacing");
                Vector2 slider = form.ui.ControlPoint("settings.indicator-spacing");
                // Drag distance is scaled from logical to device pixels. For example, UiScale 1.0
                // at DeviceDpi 144 gives 1.5, so the 30-unit drag becomes 45 pixels.
                float scale = form.settings.UiScale * form.DeviceDpi / 96f;
                // Hover, press, drag and release are sent in order, with a two-frame wait after
                // each so the slider handles them one frame apart.
                form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, (int)slider.X, (int)slider.Y, 0));
                await form.WaitFramesAsync(2);
                form.OnMouseDown(form, new MouseEventArgs(MouseButtons.Left, 1, (int)slider.X, (int)slider.Y, 0));
                await form.WaitFramesAsync(2);
                form.OnMouseMove(form, new MouseEventArgs(MouseButtons.Left, 0, (int)(slider.X + 30f * scale), (int)slider.Y, 0));
                await form.WaitFramesAsync(2);
                form.OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, (int)(slider.X + 30f * scale), (int)slider.Y, 0));
                await form.WaitFramesAsync(2);
                Check(Math.Abs(form.context.IndicatorSpacing - spacing) > 0.1f, "actual spacing slider changes indicator separation");
                await form.CaptureAsync("settings-free-adjusted-spacing.png");

                await ClickInPopupAsync(label, minimum, maximum, "settings.indicator-layout");
                await ClickAsync("settings.indicator-layout.Grid");
                Check(form.context.IndicatorLayout == ScreenIndicatorLayout.Grid, "actual layout control returns to grid indicator packing");
                // The direct assignment is followed by MarkSceneDirty and a two-frame wait so
                // indicators are rebuilt with the restored spacing.
                form.context.IndicatorSpacing = spacing;
                form.session.MarkSceneDirty();
                await form.WaitFramesAsync(2);

                // The first click is expected to turn counts off and leave no badges drawn. The
                // second click turns them back on.
                await ClickInPopupAsync(label, minimum, maximum, "settings.indicator-counts");
                Check(!form.context.ShowIndicatorCounts && form.DrawnMapBadgeCount == 0, "actual count toggle suppresses all numeric map badges");
                await ClickInPopupAsync(label, minimum, maximum, "settings.indicator-counts");

                bool processLabels = form.context.ShowProcessLabels;
                await ClickInPopupAsync(label, minimum, maximum, "settings.map-text");
                Check(!form.context.ShowMapText && form.context.ShowProcessLabels == processLabels, "master text toggle retains individual label preferences");
                // The popup closes while map text is still off, so the following checks run
                // against the bare map.
                await form.ClosePopupAsync();
                await form.WaitFramesAsync(3);

                // If no visible process has a screen indicator, the selection and hover checks are
                // skipped, but the hidden-text check below still runs.
                SceneItem? candidate = form.scene.Items.FirstOrDefault(i => i.IsProcess && !i.IndicatorHidden && i.IndicatorCenter.HasValue);
                if (candidate != null) {
                    form.ui.SelectItem(candidate);
                    await form.WaitFramesAsync(3);
                    // The item is looked up again by Key so its IndicatorCenter comes from the
                    // current scene list. If nothing matches, the earlier reference is kept.
                    candidate = form.scene.Items.FirstOrDefault(i => i.Key == candidate.Key) ?? candidate;
                    // Canvas.Position shifts the canvas-local indicator centre into form
                    // coordinates for the mouse events.
                    Vector2 point = form.Canvas.Position + candidate.IndicatorCenter!.Value;
                    form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, (int)point.X, (int)point.Y, 0));
                    await form.WaitFramesAsync(2);
                    // The same move is sent a second time after the frames from the first have
                    // passed, so hover is evaluated again against the redrawn map.
                    form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, (int)point.X, (int)point.Y, 0));
                    await form.WaitFramesAsync(2);
                    Check(form.selectedKey == candidate.Key, "master text-off verification retains an explicitly selected map process");
                    Check(form.hovered?.Key == candidate.Key, "master text-off verification hovers the displayed process");
                }

                Check(form.DrawnMapLabelCount == 0 && form.DrawnMapBadgeCount == 0 && !form.ui.MapTooltipVisible,
                    "master text off hides labels, badges and map tooltips even with selected or hovered items");
                await form.CaptureAsync("map-text-master-off.png");
                // This reopens the popup, and the clicks that follow reuse the bounds measured at
                // the start.
                await ClickAsync("map.gear");
                await ClickInPopupAsync(label, minimum, maximum, "settings.map-text");
                Check(form.context.ShowMapText && form.context.ShowProcessLabels == processLabels, "master text restores the retained category preferences");
            }

            // Reached on both the compact and full paths, so the popup is always closed when the
            // method returns normally.
            await form.ClosePopupAsync();
        }
    }
}
