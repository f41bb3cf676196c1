/*
 * Helpers for driving the form with simulated input and for checking its state. The input helpers
 * call the form's own mouse and key handlers directly, with pauses and frame wakes between steps
 * so the UI and renderer can react before the next event. The one-line predicates read the shared
 * ui, scene, session, lastStatus and renderer state. The static helpers measure rectangles and
 * compare rendered bitmaps pixel by pixel, and two fixtures build synthetic scene snapshots of
 * processes and endpoints over a folder. Check throws on the first false condition and otherwise
 * records the condition's description.
 */
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using BitmapColorMode = System.Drawing.Imaging.ColorMode;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingFont = System.Drawing.Font;
using DrawingVector2 = System.Drawing.PointF;
using DrawingVector3 = System.Numerics.Vector3;

namespace BrariVo;

public sealed partial class MainForm : Form
{
    private CanvasRect CurrentMapRect() => ui.MapRect;

    /// <summary>
    /// Uses invariant culture with at most three decimals and no trailing zeros, so 2.5 gives
    /// "2.5", 1.23456 gives "1.235" and 3.0 gives "3".
    /// </summary>
    internal static string FormatNumber(double v) =>
        v.ToString("0.###", CultureInfo.InvariantCulture);

    private bool IsLive() =>
        lastStatus.Phase == "Live";
    private bool HasNoSearchResults() =>
        ui.SearchResults.Count == 0;
    /// <summary>
    /// A type legend counts here only when it has three or more entries.
    /// </summary>
    private bool HasTypeLegend() =>
        scene?.Legend is { Lens: MapLens.Type, Entries: { Length: > 2 } };
    private bool HasAgeLegend() =>
        scene?.Legend is { Lens: MapLens.Age };

    private bool HasOldLamp() => ui.HasControl("lamp.old");
    private bool ShowsAgeLegend() => scene?.Legend is { Lens: MapLens.Age };
    private bool CopyToMenuShown() => ui.ContextMenuOpen && ui.HasControl("context.copy-to");
    private bool MoveToMenuShown() => ui.ContextMenuOpen && ui.HasControl("context.move-to");
    /// <summary>
    /// Sends key down, holds it for 150 ms, then sends key up followed by a Keys.None release, and
    /// waits 100 ms more before returning.
    /// </summary>
    private async Task PressKey(Keys key)
    {
        FeedKey(new KeyEventArgs(key), true);
        await Task.Delay(150);
        FeedKey(new KeyEventArgs(key), false);
        FeedKey(new KeyEventArgs(Keys.None), false);
        await Task.Delay(100);
    }
    /// <summary>
    /// Each pass wakes one frame and waits 40 ms, so a count of 5 spans about 200 ms; zero or
    /// negative counts do nothing.
    /// </summary>
    private async Task PumpFrames(int count)
    {
        for (int frame = 0; frame < count; frame++)
        {
            WakeFrame(false);
            await Task.Delay(40);
        }
    }
    /// <summary>
    /// Hovers first so the form sees the pointer at the target before the button goes down.
    /// Coordinates are cast to int, so 10.9 becomes 10.
    /// </summary>
    private async Task RightClick(Vector2 at)
    {
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, 0));
        await Task.Delay(120);
        OnMouseDown(this, new MouseEventArgs(MouseButtons.Right, 1, (int)at.X, (int)at.Y, 0));
        await Task.Delay(100);
        OnMouseUp(this, new MouseEventArgs(MouseButtons.Right, 1, (int)at.X, (int)at.Y, 0));
        await Task.Delay(200);
    }
    /// <summary>
    /// Same sequence as RightClick, but the final pause is 250 ms instead of 200 ms.
    /// </summary>
    private async Task RightClickAndWait(Vector2 at)
    {
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)at.X, (int)at.Y, 0));
        await Task.Delay(120);
        OnMouseDown(this, new MouseEventArgs(MouseButtons.Right, 1, (int)at.X, (int)at.Y, 0));
        await Task.Delay(100);
        OnMouseUp(this, new MouseEventArgs(MouseButtons.Right, 1, (int)at.X, (int)at.Y, 0));
        await Task.Delay(250);
    }
    private bool IsBatchOpen() => ui.BatchOpen;
    private bool IsActionDialogOpen() => ui.ActionDialogOpen;
    private async Task PumpDragFrames(int count)
    {
        for (int frame = 0; frame < count; frame++)
        {
            WakeFrame(false);
            await Task.Delay(40);
        }
    }
    /// <summary>
    /// Sends one move with the given button state, then pumps three frames so the move is processed
    /// before the next event.
    /// </summary>
    private async Task MoveMouse(MouseButtons buttons, Vector2 at)
    {
        OnMouseMove(this, new MouseEventArgs(buttons, 0, (int)at.X, (int)at.Y, 0));
        await PumpDragFrames(3);
    }
    /// <summary>
    /// Presses at from, first nudges 14 px right and 4 px down, then moves through the midpoint to
    /// to, and holds there for restMs. If then is given, it runs after four more frames and its
    /// result becomes the final target, so the target can be re-read after the layout reacts. An
    /// optional screenshot is taken while the button is still held, and release happens at the
    /// final target.
    /// </summary>
    private async Task HoldDrag(Vector2 from, Vector2 to, int restMs, Func<Vector2> then = null, string shot = null)
    {
        await MoveMouse(MouseButtons.None, from);
        OnMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, (int)from.X, (int)from.Y, 0));
        await PumpDragFrames(3);
        await MoveMouse(MouseButtons.Left, from + new Vector2(14, 4));
        await MoveMouse(MouseButtons.Left, (from + to) / 2);
        await MoveMouse(MouseButtons.Left, to);
        DateTime until = DateTime.UtcNow.AddMilliseconds(restMs);
        while (DateTime.UtcNow < until) await PumpDragFrames(2);
        if (then is not null)
        {
            await PumpDragFrames(4);
            to = then();
            await MoveMouse(MouseButtons.Left, to);
        }
        if (shot is not null)
        {
            // The frame count is read before saving, so the wait needs two frames beyond this
            // point, for at most 3000 ms.
            long frame = renderer.Stats.Frames;
            renderer.SaveScreenshot(Path.Combine(runtime, shot));
            await WaitUntil(() => renderer.Stats.Frames >= frame + 2, 3000);
        }
        OnMouseUp(this, new MouseEventArgs(MouseButtons.Left, 1, (int)to.X, (int)to.Y, 0));
        await PumpDragFrames(3);
    }
    /// <summary>
    /// Returns a point 28 px right of the control's corner, at the vertical level of its control
    /// point.
    /// </summary>
    private Vector2 ControlGripPoint(string id)
    {
        Vector2 corner = ui.ControlCorner(id), point = ui.ControlPoint(id);
        return new(corner.X + 28, point.Y);
    }
    private bool HasPreviewShow() => ui.HasControl("preview.show");
    private bool IsPreviewShown() => ui.PreviewShown != null;
    private bool CanShowPreview() => ui.HasControl("preview.show");
    private bool IsImagePreviewUploaded() => ui.PreviewShown == PreviewKind.Image && ui.PreviewImageUploaded;
    /// <summary>
    /// Trailing backslashes are trimmed from both sides and case is ignored, so "C:\Data\" equals
    /// "c:\data". A null first argument throws.
    /// </summary>
    internal static bool SamePath(string a, string b) => a.TrimEnd('\\').Equals(b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    private bool HasEverywhereResults() => ui.HasControl("results.everywhere");
    /// <summary>
    /// Overflows count only while the phase is "Live".
    /// </summary>
    private bool HasLiveOverflows() => lastStatus.Overflows > 0 && lastStatus.Phase == "Live";
    private bool HasSeveralProcesses() => scene is not null && scene.Items.Count(i => i.IsProcess) > 1;
    private bool HasRenderedFrames() => renderer.Stats.Frames >= 2;
    private bool IsCancelled() => lastStatus.Phase == "Cancelled";
    private bool HasCloseRightMenu() => ui.HasControl("tab.menu.close-right");
    /// <summary>
    /// Six frames at 40 ms each, about 240 ms per call.
    /// </summary>
    private async Task PumpGestureFrames()
    {
        for (int frame = 0; frame < 6; frame++)
        {
            WakeFrame(false);
            await Task.Delay(40);
        }
    }
    /// <summary>
    /// Every step is followed by six frames. The screenshot is taken at the target with the button
    /// still down. When cancel is set, Escape is pressed and released before the mouse button is
    /// let go.
    /// </summary>
    private async Task DragGesture(Vector2 from, Vector2 to, string shot = null, bool cancel = false)
    {
        OnMouseMove(this, new MouseEventArgs(MouseButtons.None, 0, (int)from.X, (int)from.Y, 0));
        await PumpGestureFrames();
        OnMouseDown(this, new MouseEventArgs(MouseButtons.Left, 1, (int)from.X, (int)from.Y, 0));
        await PumpGestureFrames();
        Vector2 middle = (from + to) / 2;
        OnMouseMove(this, new MouseEventArgs(MouseButtons.Left, 0, (int)middle.X, (int)middle.Y, 0));
        await PumpGestureFrames();
        OnMouseMove(this, new MouseEventArgs(MouseButtons.Left, 0, (int)to.X, (int)to.Y, 0));
        await PumpGestureFrames();
        if (shot is not null) { renderer.SaveScreenshot(Path.Combine(runtime, shot)); await PumpGestureFrames(); }
        if (cancel)
        {
            FeedKey(new KeyEventArgs(Keys.Escape), true); await PumpGestureFrames();
            FeedKey(new KeyEventArgs(Keys.Escape), false);
            FeedKey(new KeyEventArgs(Keys.None), false); await PumpGestureFrames();
        }
        OnMouseUp(this, new MouseEventArgs(MouseButtons.Left, 1, (int)to.X, (int)to.Y, 0));
        await PumpGestureFrames();
    }
    /// <summary>
    /// Scales the first three components by 255 and drops the fourth, without clamping or rounding:
    /// (0.5, 1, 0, 1) gives (127.5, 255, 0).
    /// </summary>
    internal static Vector3 ToByteColor(Vector4 value) => new(value.X * 255, value.Y * 255, value.Z * 255);
    internal static float[] ToComponents(Vector3 value) => [value.X, value.Y, value.Z];

    /// <summary>
    /// Projects sample onto the line from baseline to color: 0 at baseline, 1 at color. For
    /// baseline (0,0,0), color (100,0,0) and sample (25,10,0), the dot product is 2500 and the
    /// squared length is 10000, giving 0.25. The denominator is floored at 1, so equal colors give
    /// 0 instead of dividing by zero.
    /// </summary>
    internal static double ColorProgress(Vector3 baseline, Vector3 sample, Vector3 color)
    {
        Vector3 direction = color - baseline;
        return Vector3.Dot(sample - baseline, direction) / MathF.Max(1, direction.LengthSquared());
    }

    /// <summary>
    /// Different sizes compare unequal. Otherwise only every fifth pixel from offset 2 on each axis
    /// is compared, alpha included; a 10x10 image checks x and y at 2 and 7, four pixels in all.
    /// </summary>
    internal static bool SampledEqual(Bitmap a, Bitmap b)
    {
        if (a.Width != b.Width || a.Height != b.Height) return false;
        for (int y = 2; y < a.Height; y += 5)
            for (int x = 2; x < a.Width; x += 5)
                if (a.GetPixel(x, y).ToArgb() != b.GetPixel(x, y).ToArgb()) return false;
        return true;
    }

    /// <summary>
    /// Midpoint of the item's X and Z extent; height is ignored.
    /// </summary>
    internal static Vector2 FootprintCenter(SceneItem i) => new((i.Minimum.X + i.Maximum.X) / 2, (i.Minimum.Z + i.Maximum.Z) / 2);

    /// <summary>
    /// Scans a square of side 2*radius+1 around the rounded center, clipped to actual's bounds, and
    /// returns the width and height of the box holding all changed pixels. Changed pixels at x
    /// 10..14 on row 5 give (5, 1). Baseline must cover the scanned window.
    /// </summary>
    internal static (int Width, int Height) ChangedExtent(Bitmap actual, Bitmap baseline, Vector2 center, int radius)
    {
        int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
        int cx = (int)MathF.Round(center.X), cy = (int)MathF.Round(center.Y);
        for (int y = Math.Max(0, cy - radius); y <= Math.Min(actual.Height - 1, cy + radius); y++)
            for (int x = Math.Max(0, cx - radius); x <= Math.Min(actual.Width - 1, cx + radius); x++)
            {
                DrawingColor a = actual.GetPixel(x, y), b = baseline.GetPixel(x, y);
                // A pixel counts as changed when its squared RGB distance is at least 64: a red
                // difference of 8 alone counts, while differences of 4, 4 and 4 (sum 48) do not.
                if ((a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B) < 64) continue;
                left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        // right stays -1 when no pixel changed, which yields (0, 0).
        return right < 0 ? (0, 0) : (right - left + 1, bottom - top + 1);
    }

    internal static Vector3 ItemCenter(SceneItem item) => (item.Minimum + item.Maximum) * 0.5f;

    /// <summary>
    /// Builds an indicator entry from the item's key, center and count, with its footprint divided
    /// by scale, and asks ScreenIndicatorPacking for its bounds. Throws if IndicatorCenter is null.
    /// </summary>
    internal static CanvasRect IndicatorBounds(SceneItem item, float scale) =>
        ScreenIndicatorPacking.Bounds(new(item.Key, item.IndicatorCenter!.Value,
            item.IndicatorCount, false, item.IndicatorFootprint / scale, null), item.IndicatorCenter!.Value, scale);

    /// <summary>
    /// True when the rectangles are at least gap apart on either axis, with 0.02 of slack. For a at
    /// X 0 with width 10, b at X 12 and a gap of 2, 12 &lt;= 12.02 holds, so they count as
    /// separated.
    /// </summary>
    internal static bool AreSeparated(CanvasRect a, CanvasRect b, float gap) =>
        a.X + a.Width + gap <= b.X + .02f || b.X + b.Width + gap <= a.X + .02f
        || a.Y + a.Height + gap <= b.Y + .02f || b.Y + b.Height + gap <= a.Y + .02f;

    /// <summary>
    /// Per-axis gaps are clamped at zero, so overlapping rectangles give 0. For a at (0,0) 10x10
    /// and b at (13,14), dx is 3 and dy is 4, giving 5.
    /// </summary>
    internal static float RectDistance(CanvasRect a, CanvasRect b)
    {
        float dx = Math.Max(0, Math.Max(a.X - b.X - b.Width, b.X - a.X - a.Width));
        float dy = Math.Max(0, Math.Max(a.Y - b.Y - b.Height, b.Y - a.Y - a.Height));
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Sum of the X range and the Y range: (0,0), (3,1) and (1,5) give 3 + 5 = 8. An empty array
    /// throws.
    /// </summary>
    internal static float CenterSpread(Vector2[] centers) =>
        centers.Max(p => p.X) - centers.Min(p => p.X)
        + (centers.Max(p => p.Y) - centers.Min(p => p.Y));

    /// <summary>
    /// The point is rounded and clamped into actual's bounds, and the result is the Euclidean RGB
    /// distance with alpha ignored, from 0 to about 441.7.
    /// </summary>
    internal static double PixelDifference(Bitmap actual, Bitmap baseline, Vector2 point)
    {
        int x = Math.Clamp((int)MathF.Round(point.X), 0, actual.Width - 1);
        int y = Math.Clamp((int)MathF.Round(point.Y), 0, actual.Height - 1);
        DrawingColor a = actual.GetPixel(x, y), b = baseline.GetPixel(x, y);
        return Math.Sqrt((a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B));
    }

    /// <summary>
    /// Builds a box from center minus half to center plus half, with id 9 and the key reused for
    /// the three text arguments.
    /// </summary>
    internal static SceneItem DirectoryItem(string key, Vector3 center, Vector3 half) => new(9, key, key, key, true,
        center - half, center + half, false, false, false, null, null, false, 0, null);

    /// <summary>
    /// Builds a box 0.5 wide and deep and 0.14 tall around center, with id -1. The network flag is
    /// passed as given in one slot and negated in another, and the key is the single entry of its
    /// list.
    /// </summary>
    internal static SceneItem ItemFrom(string key, bool network, Vector3 center) => new(-1, key, key, key,
        false, center - new Vector3(.25f, .07f, .25f), center + new Vector3(.25f, .07f, .25f),
        !network, false, false, null, [key], network, 8, null);

    /// <summary>
    /// Bounds is the item's box projected onto X/Z, and Shape holds its Y start and height. Process
    /// is checked before network, and the last Meta component is 1, 2 or 0 to match the chosen
    /// color.
    /// </summary>
    internal static GpuInstance GpuInstanceFrom(SceneItem item) => new()
    {
        Bounds = new(item.Minimum.X, item.Minimum.Z, item.Maximum.X - item.Minimum.X, item.Maximum.Z - item.Minimum.Z),
        Shape = new(item.Minimum.Y, item.Maximum.Y - item.Minimum.Y, 0, 0),
        Color = item.IsProcess ? ThemeColors.Process : item.IsNetwork ? ThemeColors.Network : ThemeColors.Disk,
        Meta = new(item.Id, 0, 0, item.IsProcess ? 1 : item.IsNetwork ? 2 : 0), Signal = new(0, 0, 0, 3),
    };

    /// <summary>
    /// Stacks 12 processes and 12 endpoints at the same point (0,5,0) above a 20x20 folder. Each
    /// process gets a line down to the folder top, and each endpoint is bound to the process with
    /// the same index by a zero-length line that carries activity. The snapshot holds 25 items.
    /// </summary>
    internal static SceneSnapshot IndicatorFixture()
    {
        SceneItem directory = new(1, "folder", "folder", "indicator-fixture", true, new(-10, 0, -10), new(10, .2f, 10),
            false, false, false, null, null, false, 0, null);
        List<SceneItem> items = [directory];
        List<SceneLine> lines = [];
        List<SceneLineBinding> bindings = [];
        Vector3 shared = new(0, 5, 0);
        for (int i = 0; i < 12; i++)
        {
            SceneItem process = ItemFrom("process:" + i, false, shared);
            items.Add(process);
            // lines.Count is read before the Add, so the binding holds the index of the line added
            // next.
            bindings.Add(new SceneLineBinding(lines.Count, process.Key, directory.Key));
            lines.Add(new SceneLine { A = shared, B = new(0, directory.Maximum.Y, 0),
                Color = ThemeColors.Alpha(ThemeColors.Process, .4f) });
        }
        for (int i = 0; i < 12; i++)
        {
            SceneItem endpoint = ItemFrom("endpoint:" + i, true, shared);
            items.Add(endpoint);
            bindings.Add(new SceneLineBinding(lines.Count, "process:" + i, endpoint.Key));
            lines.Add(new SceneLine { A = shared, B = shared, Color = ThemeColors.Alpha(ThemeColors.Network, .4f),
                Activity = new(0, 0, 1, 1) });
        }
        return new(1, items.Select(GpuInstanceFrom).ToArray(), lines.ToArray(), items.ToArray(), directory.Path, directory.Path, items.Count,
            0, null, null, null, null, null, null, 1, .08f, null, bindings.ToArray());
    }

    /// <summary>
    /// Lays out a 4x4 grid at height 5 with spacing 2, from -3 to 3 on X and Z, over a 12x12
    /// folder. Cells where row + column is odd become endpoints, for example row 0, column 1 at
    /// (-1,5,-3), and the rest become processes, eight of each. Only processes get a vertical line
    /// and binding to the folder; endpoints have neither.
    /// </summary>
    internal static SceneSnapshot FormationFixture()
    {
        SceneItem directory = new(1, "formation-folder", "folder", "indicator-formation", true, new(-6, 0, -6),
            new(6, .2f, 6), false, false, false, null, null, false, 0, null);
        List<SceneItem> items = [directory];
        List<SceneLine> lines = [];
        List<SceneLineBinding> bindings = [];
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
            {
                bool network = (row + column) % 2 != 0;
                Vector3 center = new(column * 2 - 3, 5, row * 2 - 3);
                SceneItem attached = ItemFrom((network ? "endpoint:" : "process:") + "formation-" + row + "-" + column, network, center);
                items.Add(attached);
                if (!network)
                {
                    bindings.Add(new(lines.Count, attached.Key, directory.Key));
                    lines.Add(new(){ A = center, B = new(center.X, directory.Maximum.Y, center.Z),
                        Color = ThemeColors.Alpha(ThemeColors.Process, .4f) });
                }
            }
        return new(2, items.Select(GpuInstanceFrom).ToArray(), lines.ToArray(), items.ToArray(), directory.Path, directory.Path, items.Count,
            0, null, null, null, null, null, null, 1, .08f, null, bindings.ToArray());
    }

    /// <summary>
    /// Throws with the description on the first false condition, so later checks don't run; only
    /// passing descriptions are added to a.checks.
    /// </summary>
    private static void Check(bool value, string description, ref AcceptanceScene a)
    {
        if (!value) throw new InvalidOperationException(description);
        a.checks.Add(description);
    }
    /// <summary>
    /// Looks for this running process's own id in the session's process snapshot.
    /// </summary>
    private bool ListsOwnProcess() => session.ProcessSnapshot.Processes.Any(p => p.Pid == Environment.ProcessId);

    /// <summary>
    /// Requires the view not to be frozen and an item with that exact label to be present.
    /// </summary>
    private bool ShowsFrozenCollected() => !ui.Frozen && scene is not null
        && scene.Items.Any(i => i.Label == "collected-while-frozen.bin");
    private bool ShowsKeepAndOmit() => scene is not null && scene.Items.Any(i => i.Label == "keep.bin")
        && scene.Items.Any(i => i.Label == "omit.bin");
    private bool IsKeepQuery() => session.Investigation.Request.Query.Text == "keep.bin";
    private (SceneItem item, Vector2 position) WithScreenPosition(SceneItem i) => (i, ItemTop(i));
    /// <summary>
    /// True only when the position lies inside the map and picking at its map-local point returns
    /// the same item key; a null pick gives false.
    /// </summary>
    private bool IsPickable((SceneItem item, Vector2 position) pair) =>
        ui.MapRect.Contains(pair.position)
        && SceneBuilder.Pick(scene, camera, ui.MapRect.ToLocal(pair.position), ui.MapRect.Size)?.Key == pair.item.Key;
    /// <summary>
    /// Uses the panel's center point, so a panel partly overlapping the map still counts as outside
    /// if its center is outside.
    /// </summary>
    private bool IsOutsideMap(PanelRectangle p) => !ui.MapRect.Contains(p.Position + p.Size * .5f);
    private bool HasMemoryHeader() => ui.HasControl("table.header.Memory");
    private bool IsEndConfirmShown() => ui.ActionDialogOpen && ui.HasControl("action.end.confirm") && ui.HasControl("action.cancel");
    private bool IsActionDialogClosed() => !ui.ActionDialogOpen;
    private bool SortsByName() => session.InvestigationRequest?.ProcessSortField == FilterField.Name;
    /// <summary>
    /// Doubles the distance from the header's corner to its control point: a corner at 100 and a
    /// point at 160 give 120.
    /// </summary>
    private float HeaderWidth(string name) => (ui.ControlPoint("table.header." + name).X - ui.ControlCorner("table.header." + name).X) * 2;
    /// <summary>
    /// Returns 0 when the disk has no entry for the path; the Parent and Descendants fields are not
    /// used.
    /// </summary>
    private long TotalBytesOf((string Path, bool Parent, bool Descendants) r) => session.Disk.Get(r.Path)?.TotalBytes ?? 0;
    private bool HasFolderTypeOperation() => ui.HasControl("operation.folder.type");
    private bool ShowsFolderTypeOperation() => ui.HasControl("operation.folder.type");
    private bool HasOperationsMenu() => ui.HasControl("context.operations");
    private bool HasChangesOperation() => ui.HasControl("context.operation.changes");
    private bool HasTraceProgram() => ui.HasControl("operation.trace.program.0");
    /// <summary>
    /// Requires the active tab's template to be "Trace" as well as the notice control.
    /// </summary>
    private bool ShowsTraceNoAdministrator() => ui.ActiveTab.Template == "Trace" && ui.HasControl("trace.no-administrator");
}
