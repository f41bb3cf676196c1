/*
 * Drives one FramePacer with explicit times to check frame admission and delays at several limits,
 * then checks FrameRateLimit persistence and version-6 remapping through saved files. The last
 * check confirms that a FrameWakeup deadline fires its callback.
 */
namespace BrariVo;

/// <summary>
/// Deterministic pacing checks with injected monotonic time, plus a native
/// wake-up check that the deadline stays event-driven.
/// </summary>
public static class FramePacerTests
{
    /// <summary>Run settings and pacing checks in controller-owned storage.</summary>
    public static void Run(string runtime)
    {
        int checks = 0;
        // One pacer is shared across the checks, so each TryBegin result depends on the admission
        // before it.
        var pacer = new FramePacer();
        // The default reads 60 FPS; only a version-6 file's explicit 0
        // (the old default, Unlimited) is remapped on load.
        Check(new UserSettings().FrameRateLimit == 60, "60 FPS is the settings default", ref checks);
        Check(pacer.TryBegin(0, 0) && pacer.TryBegin(0, 0) && pacer.DelaySeconds(0, 0) == 0, "unlimited has no software deadline", ref checks);

        Check(pacer.TryBegin(60, 0) && !pacer.TryBegin(60, .005), "60 FPS caps repeated timer and idle callbacks", ref checks);
        // After a frame admitted at 0, the delay at .005 is 1/60 - .005, about .01167 seconds.
        Check(Math.Abs(pacer.DelaySeconds(60, .005) - 1.0 / 60 + .005) < 1e-9, "deadline uses monotonic fractional seconds", ref checks);
        Check(pacer.TryBegin(60, 1.0 / 60) && !pacer.TryBegin(60, 1.0 / 60 + .001), "one frame is admitted per interval", ref checks);
        // At 10 the deadline is long past, yet only one frame is admitted; 1 ms later is rejected,
        // so the next deadline is counted from 10, not from the missed intervals.
        Check(pacer.TryBegin(60, 10) && !pacer.TryBegin(60, 10.001), "a late frame never causes catch-up bursts", ref checks);
        // Only .001 has passed since the frame at 10, yet the new limit admits it; .020 is then
        // rejected because a 30 FPS interval is about .0333.
        Check(pacer.TryBegin(30, 10.001) && !pacer.TryBegin(30, 10.020), "changing a limit starts the new pacing interval", ref checks);
        Check(pacer.TryBegin(0, 10.020), "unlimited resumes immediately after a cap", ref checks);

        string folder = Path.Combine(runtime, "frame-settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var saved = new UserSettings { FrameRateLimit = 60 };
            saved.Save(folder);
            Check(UserSettings.Load(folder).FrameRateLimit == 60, "refresh setting persists", ref checks);
            saved.FrameRateLimit = -30;
            saved.Save(folder);
            // A negative limit is saved as-is and must come back as 0.
            Check(UserSettings.Load(folder).FrameRateLimit == 0, "invalid negative settings normalize to unlimited", ref checks);
            // An intentionally chosen Unlimited survives a within-format reload
            // (0 now means exactly that; the remap is for version-6 files only).
            saved.FrameRateLimit = 0;
            saved.Save(folder);
            Check(UserSettings.Load(folder).FrameRateLimit == 0, "Unlimited chosen in a current file stays unlimited", ref checks);
            string file = Path.Combine(folder, "settings.json");
            File.WriteAllText(file, """{"Version":6,"FrameRateLimit":0}""");
            Check(UserSettings.Load(folder).FrameRateLimit == 60, "a version-6 file's Unlimited, the old default, becomes 60 FPS", ref checks);
            File.WriteAllText(file, """{"Version":6,"FrameRateLimit":240}""");
            Check(UserSettings.Load(folder).FrameRateLimit == 240, "a version-6 file's chosen limit is kept", ref checks);

            using var signal = new ManualResetEventSlim();
            // The wakeup calls signal.Set when its deadline fires; Arm(.005) sets that deadline,
            // and the wait allows up to 2 seconds.
            using var wakeup = new FrameWakeup(signal.Set);
            wakeup.Arm(.005);
            Check(signal.Wait(2000), "native deadline wakes without blocking the UI thread", ref checks);
        }
        finally
        {
            if (Directory.Exists(folder) && Paths.Under(folder, runtime)) Directory.Delete(folder, recursive: true);
        }
        Console.WriteLine($"PASS {checks} frame pacing checks.");
    }

    private static void Check(bool value, string name, ref int checks)
    {
        if (!value) throw new InvalidOperationException("Frame pacing: " + name);
        checks++;
    }
}
