/*
 * Supports self-exercises that run against the live form. A paced render loop replays frames and
 * gathers frame-interval, submission and GPU timing samples. Fixture builders produce a synthetic
 * disk snapshot, activity events and file I/O flows. Predicates are polled until file I/O activity
 * appears in the scene, and helpers drive the address search panel with simulated keys and typed
 * text. Checks are appended to a shared list and throw on the first failure, which ends the run
 * there. MCP requests are marshalled onto the UI thread, and the request awaits their result or
 * exception.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using ImGuiNET;
using Forms = System.Windows.Forms;

namespace BrariVo;

public sealed partial class MainForm : Forms.Form
{
    private sealed partial class ActivityExercise
    {
        /// <summary>
        /// Each replay checks cancellation, a 13-second budget on the shared stopwatch and that the
        /// renderer still exists, then renders one frame and accumulates frame count, upload bytes
        /// and timing samples; an interval between frame starts is recorded only once previousStart
        /// is non-negative.
        /// </summary>
        public async Task Exercise(int count)
        {
            for (int replay = 0; replay < count; replay++)
            {
                form.lifetime.Token.ThrowIfCancellationRequested();
                if (elapsed.Elapsed.TotalSeconds > 13)
                    throw new TimeoutException("Native activity exercise exceeded its13-second budget.");
                if (form.renderer == null)
                    throw new InvalidOperationException("Renderer lost during activity exercise.");
                double now = elapsed.Elapsed.TotalMilliseconds;
                if (previousStart >= 0)
                    intervals.Add(now - previousStart);
                previousStart = now;
                Stopwatch work = Stopwatch.StartNew();
                // The step is clamped to between 1 ms and 100 ms: with time 5.0 and previousTime
                // 4.9 it is 0.1, and with equal values it becomes 0.001, so the renderer never
                // gets a zero or negative step.
                float time = form.Elapsed, dt = Math.Clamp(time - previousTime, 1f / 1000f, .1f);
                previousTime = time;
                // UiScale is multiplied by the DPI ratio to 96; UiScale 1.0 at 144 DPI gives 1.5.
                float scale = form.settings.UiScale * form.DeviceDpi / 96f;
                form.renderer.SetUiScale(scale);
                form.renderer.Render(form.camera, time, dt, form.context.ActivityStrength,
                    form.context.EventDurationSeconds, () => form.ui.Draw(form.scene, null,
                        form.renderer.Stats, new System.Numerics.Vector2(form.ClientSize.Width,
                        form.ClientSize.Height), scale), false, () => form.ui.MapRect, false);
                frames++;
                uploads += form.renderer.Stats.UploadBytes;
                submissions.Add(work.Elapsed.TotalMilliseconds);
                // A GPU sample is appended only when the renderer's sample count has grown, so a
                // frame with no new GPU timing does not count the previous value twice.
                if (form.renderer.Stats.GpuSampleCount > gpuCount) {
                    gpuSamples.Add(form.renderer.Stats.GpuMilliseconds);
                    gpuCount = form.renderer.Stats.GpuSampleCount; }
                // The wait is 34 ms minus this frame's work, but at least 1 ms: 10 ms of work
                // waits 24 ms, and 40 ms of work waits 1 ms, so the loop yields between frames.
                double presentationBudget = 1, targetMs = 34;
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(presentationBudget,
                    targetMs - work.Elapsed.TotalMilliseconds)), form.lifetime.Token);
            }
        }
    }

    /// <summary>
    /// Builds synthetic fixture data; root, at, leaves and cpu must be set before any builder or
    /// predicate here is called.
    /// </summary>
    private sealed class ActivityWorld
    {
        public string root = null!;

        public DateTime at;

        public DiskEntry[] leaves = null!;

        public ProcessEntity cpu = null!;

        public DiskEntry FixtureFile(int i)
        {
            // Files are grouped four per block folder: i = 5 gives id 105 at
            // root\block1\file5.bin, 4096 bytes.
            return new DiskEntry(100 + i, root + "\\block" + (i / 4) + "\\file" + i + ".bin", root + "\\block" + (i / 4),
                "file" + i + ".bin", false, 4096, at, 1, 4096, null, false);
        }

        public DiskSnapshot FixtureSnapshot(DiskEntry[] files, WorldActivity[] events)
        {
            // Only block0 to block2 get directory entries, matching file indexes 0 to 11; each
            // directory's count and byte total come from files whose Parent equals its path.
            var directories = Enumerable.Range(0, 3).Select(i => new DiskEntry(10 + i, root + "\\block" + i, root,
                "block" + i, true, 0, at, files.LongCount(f => f.Parent == root + "\\block" + i),
                files.Where(f => f.Parent == root + "\\block" + i).Sum(f => f.Bytes), null, false)).ToArray();
            // Entries are ordered root (id 1, totals over all files), then directories, then
            // files.
            var entries = new[] { new DiskEntry(1, root, Paths.Parent(root), "activity fixture", true, 0, at, files.Length,
                files.Sum(f => f.Bytes), null, false) }.Concat(directories).Concat(files).ToArray();
            return new DiskSnapshot(1, root, root, entries, events, new DiskStatus("Synthetic presentation fixture",
                root, entries.Length, files.Length, files.Sum(f => f.Bytes), 0, 0, false, null, 0, false), null);
        }

        public bool IsKeptFile(DiskEntry f)
        {
            // Needs at least four leaves; the second and fourth are the ones treated as not kept.
            return f.Id != leaves[1].Id && f.Id != leaves[3].Id;
        }

        public WorldActivity Activity(long id, ActivityKind kind, string path, string? old = null)
        {
            return new WorldActivity(id, kind, path, old, at, at, "filesystem", "", null, null);
        }

        public FileIoFlow Flow(string key, DiskEntry file, FileIoOperation other)
        {
            // The flow is attributed to the cpu process; passing Flush records Open in the
            // operation slot, sets a count of 1 and fills the two trailing timestamps, which are
            // otherwise zero and null.
            return new FileIoFlow(key, cpu.Key, cpu.Pid, cpu.Name, file.Path, 8192, 4096, 8192, 4096, true, 4,
                2, 1, 1, other == FileIoOperation.Flush ? 1 : 0, 0, 0, 6, 0, 0, at, at, at,
                "Observed", 0, null, at, at, at, false, other == FileIoOperation.Flush ? FileIoOperation.Open : other,
                at, at, at, null, other == FileIoOperation.Flush ? at : (DateTime?)null,
                other == FileIoOperation.Flush ? at : (DateTime?)null);
        }
    }

    private sealed class FileIoExercise
    {
        public MainForm form = null!;

        public List<object> checks = null!;

        public Stopwatch elapsed = null!;

        public void Check(bool value, string name)
        {
            // The failing entry is recorded before the throw, so the check list shows which check
            // stopped the run.
            checks.Add(new { name, passed = value });
            if (!value)
                throw new InvalidOperationException(name);
        }

        public async Task WaitFor(Func<bool> condition, int milliseconds)
        {
            // The condition is tested before any delay, so an already-true condition returns at
            // once; polling runs every 25 ms.
            long deadline = elapsed.ElapsedMilliseconds + milliseconds;
            while (!condition())
            {
                form.lifetime.Token.ThrowIfCancellationRequested();
                // The 16-second total on the shared stopwatch also applies, so a wait started late
                // can end before its own deadline.
                if (elapsed.ElapsedMilliseconds > deadline || elapsed.Elapsed.TotalSeconds > 16)
                    throw new TimeoutException("File I/O native exercise timed out.");
                await Task.Delay(25, form.lifetime.Token);
            }
        }

        public string screenshotPath = null!;

        public bool ScreenshotWritten()
        {
            // Only a file larger than 1024 bytes counts, so an empty or truncated screenshot is
            // not taken as written.
            return File.Exists(screenshotPath) && new FileInfo(screenshotPath).Length > 1024;
        }

        public Process child = null!;

        public bool ChildExited()
        {
            return child.HasExited;
        }
    }

    private sealed partial class FileIoProbe
    {
        public string selectedRoot = null!;

        public FileIoFlow observed = null!;

        public int pid;

        public FileIoExercise outer = null!;

        public bool IsLive()
        {
            // The root comparison ignores case.
            return outer.form.lastStatus.Phase == "Live"
                && outer.form.lastStatus.Root.Equals(selectedRoot, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsObserved()
        {
            // ProcessPin carries the matched scene item so its relationship predicates can be
            // passed as method groups.
            var holder = new ProcessPin();
            // IsObservedProcessItem and IsObservedProcess read observed, so this assignment must
            // precede them.
            observed = outer.form.session.FileIoSnapshot.Flows.FirstOrDefault(IsObservedFlow);
            var scene = outer.form.scene;
            if (observed == null || scene == null)
                return false;
            holder.pin = scene.Items.FirstOrDefault(IsObservedProcessItem);
            // The process item may match directly or through its member keys; read and write
            // observations, an activity line, and ReadsFrom and WritesTo relationships from that
            // item must all be present.
            if (holder.pin != null && scene.ActivityObservations?.Any(IsReadObservation) == true
                && scene.ActivityObservations.Any(IsWriteObservation) && scene.Lines.Any(IsActivityLine)
                && scene.Relationships?.Any(holder.ReadsFromPin) == true)
                return scene.Relationships.Any(holder.WritesToPin);
            return false;
        }

        public bool IsObservedFlow(FileIoFlow f)
        {
            // A flow qualifies only if it belongs to the probed pid, has both reads and writes,
            // and carries a process key.
            return f.Pid == pid && f.ReadCount > 0 && f.WriteCount > 0 && f.ProcessKey != null;
        }

        public bool IsObservedProcessItem(SceneItem i)
        {
            return i.IsProcess && (i.Key == observed.ProcessKey
                || i.MemberKeys?.Contains(observed.ProcessKey) == true);
        }

        public bool IsObservedProcess(ProcessEntity p)
        {
            return p.Key == observed.ProcessKey;
        }
    }

    private sealed class ProcessPin
    {
        public SceneItem pin = null!;

        public bool ReadsFromPin(EntityRelationship r)
        {
            return r.From.Value == pin.Key && r.Kind == RelationshipKind.ReadsFrom;
        }

        public bool WritesToPin(EntityRelationship r)
        {
            return r.From.Value == pin.Key && r.Kind == RelationshipKind.WritesTo;
        }
    }

    private sealed class AddressSearchExercise
    {
        public List<object> checks = null!;

        public MainForm form = null!;

        public string id = null!;

        public string fixture = null!;

        public string folder = null!;

        public PanelState panel = null!;

        public void Check(bool passed, string test, object? detail = null)
        {
            // Names are prefixed so these entries can be told apart in the shared check list;
            // detail travels with the entry.
            checks.Add(new { name = "Address search: " + test, passed, detail });
            if (!passed)
                throw new InvalidOperationException("Address search: " + test);
        }

        public async Task WakeFrames(int count = 3)
        {
            for (int left = 0; left < count; left++)
            {
                form.WakeFrame(false);
                await Task.Delay(50);
            }
        }

        public async Task PressKey(Forms.Keys key)
        {
            // Simulates key down, two frames, key up, then a key-up for Keys.None, and two more
            // frames so the UI processes the release.
            form.FeedKey(new Forms.KeyEventArgs(key), true);
            await WakeFrames(2);
            form.FeedKey(new Forms.KeyEventArgs(key), false);
            form.FeedKey(new Forms.KeyEventArgs(Forms.Keys.None), false);
            await WakeFrames(2);
        }

        public async Task TypeText(string text)
        {
            // The renderer's ImGui context is made current first, since ImGui.GetIO acts on the
            // current context.
            form.renderer.ActivateContext();
            foreach (char c in text)
                ImGui.GetIO().AddInputCharacter(c);
            await WakeFrames();
        }

        public bool HasFixtureHit()
        {
            return form.ui.QueryState(id)?.Result?.Hits.Any(h => h.Path.Equals(fixture,
                StringComparison.OrdinalIgnoreCase)) == true;
        }

        public bool IsFixtureHit(NameHit h)
        {
            return h.Path.Equals(fixture, StringComparison.OrdinalIgnoreCase);
        }

        public bool FixtureShown()
        {
            return form.ui.FilesShown(id).Contains(fixture, StringComparer.OrdinalIgnoreCase);
        }

        public bool RarQueryAnswered()
        {
            // Holds only when the answered query is exactly "*.rar" and the fixture path is among
            // its hits.
            return form.ui.QueryState(id)?.AnsweredDefinition?.Query == "*.rar" && HasFixtureHit();
        }

        public bool IsUnderFolder(NameHit h)
        {
            return Paths.Under(h.Path, folder);
        }

        public bool HasPrimaryItems()
        {
            // When QueryState returns null the lifted comparison is false rather than throwing.
            return form.ui.QueryState(id)?.Items.Primary.Length > 0;
        }

        public bool ShowsFolder()
        {
            // The panel folder is normalized before the case-insensitive comparison with folder.
            return !panel.FilesLocation.IsQuery && Paths.Normalize(panel.Folder).Equals(folder,
                StringComparison.OrdinalIgnoreCase);
        }

        public bool IsEditingAddress()
        {
            return form.ui.AddressEditing(id);
        }

        public bool QueryShowsFixture()
        {
            return panel.FilesLocation.IsQuery && HasFixtureHit();
        }

        public bool IsFolderView()
        {
            return !panel.FilesLocation.IsQuery;
        }
    }

    private async Task<object?> HandleMcpRequest(McpLink.Request request, CancellationToken token)
    {
        // Continuations run asynchronously so that completing the source on the UI thread does not
        // run the awaiting code inline there; cancelling the token cancels the pending answer.
        TaskCompletionSource<object?> answered = new(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration registration = token.Register(() =>
            answered.TrySetCanceled(token));
        // McpActions.Run executes on the UI thread via BeginInvoke, and whatever it throws, a
        // refusal above all, goes back to the request; if the form handle is gone BeginInvoke throws
        // InvalidOperationException, which is reported as a refusal instead of a crash.
        try { BeginInvoke(() => { try { answered.TrySetResult(McpActions.Run(Session(), request)); } catch (Exception e) { answered.TrySetException(e); } }); }
        catch (InvalidOperationException) { throw new McpRefusal("BrariVo is closing."); }
        // ConfigureAwait(false) keeps the rest of the request handling off the UI thread.
        return await answered.Task.ConfigureAwait(false);
    }
}
