/*
 * These nested helpers script the form through UI exercises. They feed synthetic mouse and key
 * events into MainForm, wait a set number of frames after each step, and then read state back from
 * form.ui to test conditions. The scope classes reach the form through a chain of fields:
 * TotalScope holds OfflineScope, which holds RecipeScope, which holds MainForm. Those fields must
 * be set before any member that follows them is called. ServiceExercise tests the service state
 * tuple, records each passing check in a list, and throws on a failing one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrariVo
{
    public sealed partial class MainForm : Form
    {
      private sealed partial class RectangleSelectionSteps
      {
        /// <summary>
        /// Each iteration wakes one frame and then waits 40 ms, so a count of 3 takes at least
        /// about 120 ms; a count of zero or less returns without waking any frame.
        /// </summary>
        public async Task WaitFramesAsync(int count)
      {
        for (int i = 0; i < count; i++)
        {
          form.WakeFrame(false);
          await Task.Delay(40);
        }
      }
        public async Task KeyAsync(bool down, Keys key)
      {
        // When a renderer exists its context is activated before input is fed; with no renderer
        // the call is skipped and the key is still fed.
        form.renderer?.ActivateContext();
        // A release feeds the key and then Keys.None, so the key is never reported as still held
        // once the call ends.
        form.FeedKey(new KeyEventArgs(key), down);
        if (!down)
          form.FeedKey(new KeyEventArgs(Keys.None), false);
        await Frames(1);
      }
        public async Task PressAtAsync(Vector2 at)
      {
        // The pointer is moved first and given two frames, so the press arrives at a point the
        // form has already seen the pointer over.
        MovePointer(at, false);
        await Frames(2);

        form.renderer?.ActivateContext();
        form.OnMouseDown(form, new MouseEventArgs(MouseButtons.Left, 1, (int) at.X, (int) at.Y, 0));
        await Frames(2);
      }
        /// <summary>
        /// Unlike PressAtAsync there is no pointer move here, and three frames are awaited instead
        /// of two after the event.
        /// </summary>
        public async Task ReleaseAtAsync(Vector2 at)
      {
        form.renderer?.ActivateContext();
        form.OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, (int) at.X, (int) at.Y, 0));
        await Frames(3);
      }
      }
      /// <summary>
      /// Tile helpers that reach the form and panel through outer.
      /// </summary>
      private sealed class TileScope
      {
        public string small;
        public string[] few;
        public float paneBottom;

        public MainForm.RectangleSelectionSteps outer;
        public string SmallFile(int i)
          => Path.Combine(small, $"few-{i}.txt");
        /// <summary>
        /// With a panel Id of "p1" and few[2] equal to "c.txt", this yields "files.tile.p1.c.txt".
        /// </summary>
        public string TileControl(int i)
          => "files.tile." + outer.panel.Id + "." + few[i];

        public bool HasThirdTile()
          => outer.form.ui.HasControl(TileControl(2));
        /// <summary>
        /// Width is the far corner's X minus the control corner's X, for example 260 − 100 = 160;
        /// -1 marks an absent tile, so callers can test for a positive width.
        /// </summary>
        public float TileWidth(int i)
          => outer.form.ui.HasControl(TileControl(i))
            ? outer.FarCorner(TileControl(i)).X - outer.form.ui.ControlCorner(TileControl(i)).X
            : -1f;

        /// <summary>
        /// True only when tile 0 exists and its width differs from the last recorded width.
        /// </summary>
        public bool FirstTileResized()
          => TileWidth(0) > 0 && TileWidth(0) != outer.lastWidth;
        /// <summary>
        /// Tile 0 always passes. Any other tile must be within 1 px of lastWidth (159.6 against 160
        /// passes) and its top plus 20 must lie above paneBottom.
        /// </summary>
        public bool TileFits(int i)
          => i == 0
            || (Math.Abs(TileWidth(i) - outer.lastWidth) < 1f && outer.form.ui.ControlCorner(TileControl(i)).Y + 20 < paneBottom);
      }
      private sealed class RecipeScope
      {
        public MainForm form;
        public Func<int, Task> frames;
        public string id;
        /// <summary>
        /// The control point is read again after the hover frames, so the press and release land
        /// where the control is after those frames.
        /// </summary>
        public async Task ClickAsync(string control)
      {
        Vector2 at = form.ui.ControlPoint(control);
        form.OnMouseMove(form, new MouseEventArgs(MouseButtons.None, 0, (int) at.X, (int) at.Y, 0));
        await frames(2);

        at = form.ui.ControlPoint(control);
        form.OnMouseDown(form, new MouseEventArgs(MouseButtons.Left, 1, (int) at.X, (int) at.Y, 0));
        await frames(2);
        form.OnMouseUp(form, new MouseEventArgs(MouseButtons.Left, 1, (int) at.X, (int) at.Y, 0));
        await frames(3);
      }
        /// <summary>
        /// Unlike KeyAsync, the key is held down for two frames before it is released and followed
        /// by Keys.None.
        /// </summary>
        public async Task PressKeyAsync(Keys key)
      {
        form.FeedKey(new KeyEventArgs(key), true);
        await frames(2);
        form.FeedKey(new KeyEventArgs(key), false);
        form.FeedKey(new KeyEventArgs(Keys.None), false);
        await frames(2);
      }
        /// <summary>
        /// Both control ids are built from id, so id must be set before this is called.
        /// </summary>
        public async Task OpenEditorAsync()
      {
        await ClickAsync("panel.menu.Custom." + id);
        await ClickAsync("recipe.edit." + id);
        await frames(3);
      }
        /// <summary>
        /// A null result, coverage or row table yields false, as does an empty row array.
        /// </summary>
        public bool HasLiveRows()
      {
        RecipeResult x = form.ui.RecipeResultOf(id);
        return x?.Coverage?.Availability == "live"
          && x.Table?.Rows is not null
          && x.Table.Rows.Length > 0;
      }
        public bool PreviewIsLive()
        => form.ui.RecipeResultOf("recipe-editor-preview")?.Coverage?.Availability == "live";
        public bool IsSaved()
        => form.ui.RecipeResultOf(id)?.Coverage?.Availability == "saved";
        public bool IsMissing()
        => form.ui.RecipeResultOf(id)?.Coverage?.Availability == "missing";
      }
      private sealed class OfflineScope
      {
        public string offline;
        public string largeFixture;
        public MainForm.RecipeScope recipe;
        /// <summary>
        /// Writes one saved.txt entry of 123 bytes into the offline store and sets the "finished"
        /// meta. When largeFixture is set it is then copied, and File.Copy throws if
        /// recipe-large.sqlite already exists.
        /// </summary>
        public void WriteFixtures()
      {
        using DiskStore plan = new DiskStore(Path.Combine(recipe.form.runtime, "roots", "recipe-offline.sqlite"),
          offline, false);
        plan.Upsert(new DiskEntry(0, offline + "\\saved.txt", offline, "saved.txt",
          false, 123, null, 1, 123, null, false), 1, DateTime.UtcNow, false, null);
        plan.SetMeta("finished", "{\"unreadable\":false}");
        if (largeFixture is not null)
          File.Copy(largeFixture, Path.Combine(recipe.form.runtime, "roots", "recipe-large.sqlite"));
      }
      }
      private sealed class TotalScope
      {
        public long? before;
        public MainForm.OfflineScope fixtures;
        /// <summary>
        /// False when there is no result or Total is null. The comparison is also false when before
        /// is null, because a lifted comparison with null never holds.
        /// </summary>
        public bool TotalGrew()
        => fixtures.recipe.form.ui.RecipeResultOf(fixtures.recipe.id) is { Total: { } total } && total > before;
      }
      private sealed partial class ServiceExercise
      {
        public List<string> checks;
        public MainForm form;
        public string created;
        public string renamed;

        /// <summary>
        /// A failing check throws with its description, so only passing descriptions are ever added
        /// to checks.
        /// </summary>
        public void Check(bool value, string description)
        {
          if (!value)
            throw new InvalidOperationException(description);

          checks.Add(description);
        }
        /// <summary>
        /// A null renderer makes the lifted comparison false.
        /// </summary>
        public bool HasRendered()
        => form.renderer?.Stats.Frames > 2;
        public bool ServiceKnown()
        => form.ui.Service.Item1 != IndexServiceState.Unknown;
        /// <summary>
        /// Requires Item4 to be false, Item1 to be Running, and Item2 to be non-null with State
        /// "live".
        /// </summary>
        public bool InstallFinished()
          => !form.ui.Service.Item4
            && form.ui.Service is (IndexServiceState.Running, { State: "live" }, _, _);
        public string InstallFailure()
          => $"Install did not finish: {form.ui.Service.Item1}, '{form.ui.Service.Item3}'";

        /// <summary>
        /// Needs at least one drive, and every drive's State must start with "live" by ordinal
        /// comparison, so a state such as "live-partial" also counts.
        /// </summary>
        public bool AllDrivesLive()
          => form.ui.Service is (IndexServiceState.Running, { Drives: { Length: > 0 } drives }, _, _)
            && drives.All(d => d.State.StartsWith("live", StringComparison.Ordinal));
        /// <summary>
        /// When Item2 is null, the drive list in the message is empty.
        /// </summary>
        public string DrivesFailure()
          => $"the service did not report every drive live: {form.ui.Service.Item1}, {string.Join("; ", form.ui.Service.Item2?.Drives.Select(d => $"{d.Root} {d.State}") ?? Array.Empty<string>())}";
        public bool RemoveFinished()
        => !form.ui.Service.Item4
          && form.ui.Service.Item1 == IndexServiceState.NotInstalled;
        public string RemoveFailure()
          => $"Remove did not finish: {form.ui.Service.Item1}, '{form.ui.Service.Item3}'";
        public bool ReinstallFinished()
          => !form.ui.Service.Item4
            && form.ui.Service is (IndexServiceState.Running, { State: "live" }, _, _);
        public string ReinstallFailure()
          => $"Install did not finish: {form.ui.Service.Item1}, '{form.ui.Service.Item3}'";

        public bool ServiceStopped()
        => form.ui.Service.Item1 == IndexServiceState.Stopped;
        public string StopFailure()
          => $"the service did not stop: {form.ui.Service.Item1}";
        public bool ServiceNotStopped()
        => form.ui.Service.Item1 != IndexServiceState.Stopped;
        public bool StartFinished()
          => form.ui.Service is (IndexServiceState.Running, { State: "live" }, _, _);
        public string StartFailure()
          => $"Start did not bring it back: {form.ui.Service.Item1}, '{form.ui.Service.Item3}'";
        public bool HasEverywhereResults()
        => form.ui.HasControl("results.everywhere");
        public bool FoundCreated()
        => form.ui.Everywhere is { } x
          && x.Hits.Any(IsCreated);
        /// <summary>
        /// A hit matches only when it is live, is exactly 23 bytes, and its path equals created
        /// ignoring case.
        /// </summary>
        public bool IsCreated(NameHit h)
          => h is { Live: true, Bytes: 23 }
            && h.Path.Equals(created, StringComparison.OrdinalIgnoreCase);
        public string CreatedFailure()
          => "a new file was not found live: "
            + $"{form.ui.Everywhere?.State}, {form.ui.Everywhere?.Hits.Length} hits";
        public bool FoundRenamed()
          => form.ui.Everywhere is { } x
            && x.Hits.Any(IsRenamed);
        public bool IsRenamed(NameHit h)
          => h.Path.Equals(renamed, StringComparison.OrdinalIgnoreCase);
        public string RenamedFailure()
          => $"the renamed file was not found: {form.ui.Everywhere?.Hits.Length} hits";
        /// <summary>
        /// Clicks at most four times and stops early as soon as Item4 becomes true. It throws if
        /// Item4 is still false after the attempts, and the message reports the window and service
        /// state.
        /// </summary>
        public async Task ClickUntilBusyAsync(string control)
      {
        for (int attempt = 0; attempt < 4 && !form.ui.Service.Item4; attempt++)
        {
          await ClickAt(form.ui.ControlPoint(control));
          await Frames(2);
        }

        if (!form.ui.Service.Item4)
          throw new InvalidOperationException(
            $"{control} did not start: window open {form.ui.ServiceWindowOpen}, state {form.ui.Service.Item1}, '{form.ui.Service.Item3}'");
      }
      }
    }
}
