/*
 * Runs a scripted self-test of the 3D view and sets up Windows integration. The test waits for the
 * scene and renderer, then drives frame-rate limits through the diagnostics helper and checks
 * measured frame times, suspended rendering, fixed process bounds under pan and zoom, and
 * optionally the network layer. Every check lands in one shared list, which is written to
 * view-interaction-result.json in the runtime folder, with a screenshot on success or the
 * exception text on failure.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace BrariVo;

public sealed partial class MainForm : Form
{
	async Task ExerciseViewAsync()
	{
		// This list is handed to the diagnostics helper, so its checks and the observations added
		// here all end up in the same JSON output.
		var checks = new List<object>();
		// The performance panel's own steps: checks, and a rate chosen through its control.
		var diagnostics = new DiagnosticsChecks { checks = checks, our = this };
		void Check(bool value, string test) => diagnostics.Check(value, test);
		Task Exercise(int rate) => diagnostics.SetFrameRate(rate);
		try
		{
			await WaitUntil(() => scene is not null && renderer is not null, 10000);

			ui.OpenSource("performance");
			await Task.Delay(200);
			await Exercise(30);
			Check(settings.FrameRateLimit == 30, "performance control applies 30 FPS");

			// A 30 FPS cap means about 33.3 ms per frame, so 32 ms leaves a small margin; with no
			// frames at all the check fails.
			var times = new List<double>();
			await Task.Delay(100);
			Action<double, double, double> measured = (_, ms, _) => times.Add(ms);
			FrameMeasured += measured;
			await Task.Delay(800);
			FrameMeasured -= measured;
			Check(times.Count > 0 && times.All(ms => ms >= 32d), "both idle and timer rendering honor the cap");
			// Index Count / 2 picks the median, for example index 2 of 5 sorted times. An empty
			// list makes ElementAt throw, so the run ends in the catch block with ok false.
			checks.Add(new
			{
				observation = "30 FPS observation under current load",
				frames = times.Count,
				medianMs = times.Order().ElementAt(times.Count / 2)
			});

			await Exercise(BackgroundFrameLimit);
			Check(settings.FrameRateLimit == BackgroundFrameLimit, "performance control applies 60 FPS");

			await Exercise(0);
			Check(settings.FrameRateLimit == 0, "performance control restores unlimited");
			await Exercise(30);
			// The frame count is recorded before suspending; the armed wakeup and direct DrawFrame
			// call must not add frames within 180 ms.
			var pausedFrame = renderer.Stats.Frames;
			renderingSuspended = true;
			try
			{
				frameWakeup.Arm(0.001);
				DrawFrame(false);
				await Task.Delay(180);
				Check(renderer.Stats.Frames == pausedFrame, "native dialog guard suspends timer, queued wakeup and idle rendering");
			}
			finally { renderingSuspended = false; }
			// Let motion settle first, so the snapshot below is not taken mid-animation.
			await WaitUntil(() => !processMotion.IsMoving, 1500);

			var before = processMotion.Target.Items.Where(i => i.IsProcess)
				.ToDictionary(i => i.Key, i => (i.Minimum, i.Maximum));
			var beforeRevision = scene.Revision;
			var originalScale = camera.Scale;
			var originalTarget = camera.Target;
			// Zoom by 2.8 times, capped at 450: a scale of 100 becomes 280, while 200 becomes 450.
			camera.Scale = Math.Min(450f, originalScale * 2.8f);
			camera.Target += new Vector3(15f, 0f, 20f);
			CameraChanged();
			await WaitUntil(() => !processMotion.IsMoving, 5000);
			var items = processMotion.Target.Items.Where(i => i.IsProcess).ToArray();
			// Each process item must already be in the snapshot, and all six bound coordinates
			// must lie within 0.001 of their old values.
			Check(items.Length > 0 && items.All(i => before.TryGetValue(i.Key, out var old)
				&& Math.Abs(i.Minimum.X - old.Minimum.X) < .001f && Math.Abs(i.Minimum.Y - old.Minimum.Y) < .001f
				&& Math.Abs(i.Minimum.Z - old.Minimum.Z) < .001f && Math.Abs(i.Maximum.X - old.Maximum.X) < .001f
				&& Math.Abs(i.Maximum.Y - old.Maximum.Y) < .001f && Math.Abs(i.Maximum.Z - old.Maximum.Z) < .001f), "process world bounds stay fixed through pan and zoom");
			// Restore the camera so the screenshot shows the original view.
			camera.Scale = originalScale;
			camera.Target = originalTarget;
			CameraChanged();

			if (args.Contains("--network-smoke"))
			{
				// Wait for a scene revision newer than the one before the camera move.
				await WaitUntil(() => scene.Revision > beforeRevision && !processMotion.IsMoving, 5000);
				Check(processMotion.Target.Items.Where(i => i.IsNetwork).All(i => i.Minimum.Y >= 20), "network occupies an elevated layer");
				var networkItems = processMotion.Target.Items.Where(i => i.IsNetwork).ToArray();
				Check(networkItems.All(i => i.Maximum.X < -50f)
					&& networkItems.Max(i => i.Maximum.X) - networkItems.Min(i => i.Minimum.X) < 28f
					&& networkItems.Max(i => i.Maximum.Z) - networkItems.Min(i => i.Minimum.Z) < 28f, "network occupies a compact area outside the disk footprint");
				Check(scene.Lines.Any(l => l.Activity.W == 1f), "network links select curved GPU routing");
			}
			await Task.Delay(300);

			renderer.SaveScreenshot(Path.Combine(runtime, "view.png"));
			File.WriteAllText(Path.Combine(runtime, "view-interaction-result.json"), JsonSerializer.Serialize(new
			{
				ok = true,
				checks
			}, new JsonSerializerOptions { WriteIndented = true }));
		}
		catch (Exception exception)
		{
			// The JSON still contains the checks gathered before the failure.
			message = exception.Message;
			File.WriteAllText(Path.Combine(runtime, "view-interaction-result.json"), JsonSerializer.Serialize(new
			{
				ok = false,
				exception = exception.ToString(),
				checks
			}, new JsonSerializerOptions { WriteIndented = true }));
		}
	}

	internal void ShowWindowsIntegration()
	{
		BringForward(false);
		ui.ShowWindowsIntegration();
	}

	void InitializeWindowsIntegration()
	{
		// Any argument containing "exercise" or "smoke", such as "--network-smoke", marks the run
		// as isolated.
		var isolated = applicationHost?.Isolated == true
			|| args.Any(a => a.Contains("exercise", StringComparison.Ordinal)
				|| a.Contains("smoke", StringComparison.Ordinal));
		ui.WindowsIntegration = WindowsIntegration.ForCurrent(runtime, isolated);
	}
}
