/*
 * Exercises settings migration, disk identity, durable session history, disk search and the
 * session controller against real files in a fresh folder under the runtime directory, stopping at
 * the first failed expectation. RunAsync first runs the scene semantics checks, then walks each
 * area in order. Later sections reuse the world folder and the local Activity factory, so they
 * depend on files and timestamps set up earlier. Check tallies passes through a shared ref counter
 * that is printed at the end, and WaitAsync polls asynchronous controller state. The finally block
 * removes the owned folder only while it still lies under the runtime root.
 */
using System.Diagnostics;
using System.Linq;

namespace BrariVo;

/// <summary>Foundational persistence and lifecycle coverage for the single-process product.</summary>
public static class FoundationTests
{
    /// <summary>Run foundational persistence and lifecycle checks in an owned root.</summary>
    public static async Task RunAsync(string runtime)
    {
        SceneSemanticsTests.Run();
        // A GUID in "N" format gives each run its own folder, so repeated runs never share state
        // and cleanup touches only this run's files.
        string owned = Path.Combine(runtime, "foundation-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(owned);
        int checks = 0;
        try
        {
            // Settings migration is non-destructive and preserves every explicit user choice.
            string settings = Path.Combine(owned, "settings");
            Directory.CreateDirectory(settings);
            // This file has no Version and keeps its view choices at the top level, so Load must
            // carry them into every migrated tab and fill in everything else.
            File.WriteAllText(Path.Combine(settings, "settings.json"), """{"LastFolder":"C:\\kept","Metric":1,"AllProcesses":true,"ProcessPathsOnly":false,"ActivityStrength":0.7}""");
            UserSettings migrated = UserSettings.Load(settings);
            Check(migrated.LastFolder == @"C:\kept" && migrated.Metric == AreaMetric.Files && !migrated.ProcessPathsOnly && migrated.AllProcesses, "legacy choices survive settings migration", ref checks);
            Check(migrated.Version == 30 && migrated.UiScale == 1f && migrated.ShowProcesses && migrated.CollapsedPanels.SetEquals(new[] { "performance" }), "current settings gain safe defaults", ref checks);
            var migratedTabs = migrated.Windows.Single().Workspaces;
            Check(migratedTabs.All(t => t.Context is { Metric: AreaMetric.Files, AllProcesses: true } && Math.Abs(t.Context.ActivityStrength - 0.7f) < .001f), "every migrated tab starts from the app-wide view choices of the older file", ref checks);
            Check(migratedTabs.SelectMany(t => t.Panels).All(p => p.FilesKinds.Length == 0 && p.FilesOpensWith.Length == 0), "an older file's Files panels have no kind and no Opens with program", ref checks);
            // The duplicate and unknown ids must be dropped and the list refilled: the reload
            // expects six entries with network still first, and a scale of 20 clamped to 2.
            migrated.PanelOrder = ["network", "network", "missing"];
            migrated.UiScale = 20f;
            migrated.Save(settings);
            UserSettings roundTrip = UserSettings.Load(settings);
            Check(roundTrip.PanelOrder[0] == "network" && roundTrip.PanelOrder.Length == 6 && roundTrip.UiScale == 2f, "panel settings normalize, persist, and preserve selected order", ref checks);
            // a version 27 file has no CPU view setting; its CPU panel opens in the overall graph
            File.WriteAllText(Path.Combine(settings, "settings.json"), """
                {"Version":27,"Workspaces":[{"Id":"cpu-tab","Name":"CPU","Template":"Blank",
                  "Layout":{"Panels":["cpu-panel"]},"Panels":[{"Id":"cpu-panel","Kind":9}]}]}
                """);
            // The version 27 file names only a tab and a panel, so the loaded panel's CpuView must
            // take the default 0, the overall graph.
            UserSettings withoutView = UserSettings.Load(settings);
            Check(withoutView.Version == 30 && CpuView(withoutView).CpuView == 0, "version 27 settings without a CPU view open in Overall", ref checks);
            // Both non-default views go through save, load and Copy, so a path that drops the
            // field fails for at least one of them.
            foreach (int view in new[] { 1, 2 })
            {
                CpuView(withoutView).CpuView = view;
                withoutView.Save(settings);
                UserSettings chosen = UserSettings.Load(settings);
                Check(CpuView(chosen).CpuView == view && CpuView(chosen.Copy()).CpuView == view, "a saved CPU view survives load and settings copy", ref checks);
            }
            // A truncated "{" file must not make Load throw; it must yield default settings.
            File.WriteAllText(Path.Combine(settings, "settings.json"), "{");
            Check(!UserSettings.Load(settings).ProcessPathsOnly, "invalid settings recover with the defaults: maps scan every folder", ref checks);

            // Disk identity is resource-scoped; caches are implementation details.
            string world = Path.Combine(owned, "world");
            Directory.CreateDirectory(world);
            // The same number 7 is passed every time, so only the root path and the boolean scope
            // vary between the compared identities.
            Check(EntityIdentity.Disk(world, true, 7) != EntityIdentity.Disk(world, false, 7)
                  && EntityIdentity.Disk(world, true, 7) != EntityIdentity.Disk(world + "-other", true, 7), "disk identities distinguish roots and scoped caches", ref checks);
            Check(EntityIdentity.Disk(world, true, 7) == EntityIdentity.Disk(world.ToUpperInvariant(), true, 7), "disk identity normalization is case insensitive", ref checks);

            // Session history is cache-independent, deduplicated, bounded, and restart-durable.
            string history = Path.Combine(owned, "history");
            // Anchoring a day in the past keeps these events older than the later UtcNow-based
            // ones and the delayed event two days on.
            DateTime when = DateTime.UtcNow.AddDays(-1);
            // Source and observed times default to when plus id seconds, so the id doubles as the
            // ordering key; the time argument overrides only the observed time.
            WorldActivity Activity(long id, string detail, DateTime? time = null) =>
                new(id, ActivityKind.Modified, world + "\\file.txt", null, when.AddSeconds(id), time ?? when.AddSeconds(id), "filesystem", detail);
            using (var store = new SessionActivityStore(history))
            {
                // Append returns how many events were newly stored, so a repeated identical append
                // must return 0.
                Check(store.Append("cache-a", new[] { Activity(1, "first") }, world) == 1
                      && store.Append("cache-a", new[] { Activity(1, "first") }, world) == 0, "source IDs deduplicate repeated snapshot events", ref checks);
                store.Append("cache-b", new[] { Activity(1, "other root") }, world + "-other");
                // Both rows carry id 1, and they stay apart only because their origins differ.
                Check(store.Read(120).Length == 2 && store.Read(120).Select(x => x.Activity.Id).Distinct().Count() == 2, "same numeric IDs from different caches remain distinct globally", ref checks);
                var item = store.Read(120).First(e => e.Origin == "cache-a");
                Check(item.Root == world && item.Activity.SourceUtc == when.AddSeconds(1) && item.Activity.ObservedUtc == when.AddSeconds(1), "root attribution and both timestamps persist", ref checks);
                // With ids 1..10010 and a cap of 10000, bulk ids 11..10010 survive. Ids 1..10 go,
                // and so do the cache-a and cache-b rows observed at when+1s. The oldest kept row,
                // bounded[^1], is therefore at when+11s.
                store.Append("bulk", Enumerable.Range(1, 10010).Select(i => Activity(i, "bulk")), root: null);
                var bounded = store.Read(10000);
                Check(bounded.Length == 10000 && bounded[0].Activity.Detail == "bulk" && bounded[^1].Activity.ObservedUtc == when.AddSeconds(11), "retention keeps the newest 10000 observations across all sources", ref checks);
                // The cache-a event was pruned above, but its dedup record must still reject it.
                Check(store.Append("cache-a", new[] { Activity(1, "first") }, world) == 0, "pruned source events cannot reappear", ref checks);
                // The observed time is two days after the anchor while the source time stays at
                // when+1s, so only ordering by observed time puts this row first.
                store.Append("delayed", new[] { Activity(1, "late observed", when.AddDays(2)) }, root: null);
                Check(store.Read(120)[0].Activity.Detail == "late observed", "history orders by observation time rather than source timestamp", ref checks);
            }
            // Appending the last bulk id again must return 0 after reopening, which shows the
            // dedup state was persisted, not just held in memory.
            using (var reopened = new SessionActivityStore(history))
                Check(reopened.Read(10000).Length == 10000 && reopened.Append("bulk", new[] { Activity(10010, "bulk") }, root: null) == 0, "history and dedup cursors survive reopening", ref checks);

            // Read-only legacy import cannot run twice.
            string legacy = Path.Combine(owned, "legacy");
            // This writes a per-root legacy database named by DiskCacheIdentity under
            // legacy/roots, holding the single "legacy" record that the import below should find.
            using (var old = new DiskStore(Path.Combine(legacy, "roots", DiskCacheIdentity.For(world, true) + ".sqlite"), world, false))
                old.Record(Activity(0, "legacy"));
            using (var recovered = new DiskStore(Path.Combine(owned, "search.sqlite"), world, false))
            {
                // The names cover non-ASCII text, the LIKE wildcards % and _, a single quote, and
                // three shared-prefix names for paging.
                foreach (string name in new[] { "žemėlapis.txt", "literal_%.txt", "quote's.txt", "match1.txt", "match2.txt", "match3.txt" })
                    recovered.Upsert(new DiskEntry(0, world + "\\" + name, world, name, false, 1, when, 1, 1), 1, when);
                Check(recovered.Search("žemė", 0, 50).Single().Name == "žemėlapis.txt" && recovered.Search("quote'", 0, 50).Single().Name == "quote's.txt", "disk search handles Unicode and quotes as literal text", ref checks);
                Check(recovered.Search("_%", 0, 50).Single().Name == "literal_%.txt" && recovered.Search("' OR 1=1 --", 0, 50).Length == 0, "disk search escapes wildcard characters and uses parameters", ref checks);
                // Search takes text, an offset and a limit. Over three match files, offset 0 with
                // limit 2 yields two, offset 2 yields only match3, and a blank query yields
                // nothing.
                Check(recovered.Search("match", 0, 2).Length == 2 && recovered.Search("match", 2, 2).Single().Name == "match3.txt" && recovered.Search(" ", 0, 50).Length == 0, "disk search has stable bounded pagination", ref checks);
            }
            using (var store = new SessionActivityStore(legacy))
            {
                // The second import must add nothing, leaving exactly one row attributed to world.
                store.ImportLegacyCaches(legacy);
                store.ImportLegacyCaches(legacy);
                Check(store.Read(120).Length == 1 && store.Read(120)[0].Root == world && store.Read(120)[0].Activity.Detail == "legacy", "read-only cache migration imports legacy history exactly once", ref checks);
            }

            // The controller starts in process mode without elevating or scanning a folder.
            string state = Path.Combine(owned, "session");
            using (var session = new SessionController(state))
            {
                // Workspace restore is off, so no saved root is reopened and the checks see the
                // root-free startup.
                await session.StartAsync(false, restoreWorkspace: false);
                await WaitAsync(() => session.ProcessSnapshot.Processes.Any(p => p.Pid == Environment.ProcessId), "process collection starts without a root or elevation");
                Check(session.Status.Root.Length == 0 && session.Tracing.HelperProcessId == null, "startup scans no folder and asks for no administrator rights", ref checks);
                await WaitAsync(() => session.NetworkSnapshot.Enabled, "network collection starts on demand");

                // Standalone process maps render without a folder.
                SceneSnapshot? scene = null;
                // TakePendingScene can return null when nothing new is pending, so the last scene
                // seen is kept and re-checked on each poll.
                bool ProducesSeparateProcessScene() =>
                    (scene = session.TakePendingScene() ?? scene) is { } s
                    && s.Items.Any(i => i.IsProcess);
                await WaitAsync(ProducesSeparateProcessScene, "standalone process scene");
                Check(scene!.Root.Length == 0, "root-free processes produce a bounded scene", ref checks);

                // Switching never overlaps; cancellation is observable as a stopped phase.
                File.WriteAllText(Path.Combine(world, "a.txt"), "test");
                await session.OpenFolderAsync(world);
                await WaitAsync(() => session.Status.Phase == "Live", "initial root scan");
                session.CancelScan();
                await WaitAsync(() => session.Status.Phase == "Cancelled", "controller cancellation");

                // Focus and drill-down decorate a cancelled snapshot without resuming the scan.
                session.SetFocus(world);
                session.MarkSceneDirty();
                // The pause gives a wrongly restarted scan time to change the phase before it is
                // checked.
                await Task.Delay(350);
                Check(session.Status.Phase == "Cancelled", "view/focus changes do not restart cancelled scanning", ref checks);

                // Cancelling an in-flight open cannot let the removed root win afterwards.
                TaskCompletionSource entered = new(TaskCreationOptions.RunContinuationsAsynchronously);
                TaskCompletionSource release = new(TaskCreationOptions.RunContinuationsAsynchronously);
                // The hook stalls the open before it starts: entered tells the test the open is in
                // flight, and release holds it there.
                session.TestBeforeStart = async () => { entered.TrySetResult(); await release.Task; };
                Task pending = session.OpenFolderAsync(world);
                await entered.Task;
                // CancelScan is timed while the open is blocked; it must finish within 200 ms, so
                // it cannot wait on that open.
                Stopwatch watch = Stopwatch.StartNew();
                session.CancelScan();
                watch.Stop();
                release.SetResult();
                await pending;
                Check(watch.ElapsedMilliseconds < 200 && session.CancelRequested && !session.Opening, "pending open is cancelled promptly without holding a model lock", ref checks);
                session.TestBeforeStart = null;

                // Overlapping requests have one latest accepted root.
                string other = Path.Combine(owned, "second-world");
                Directory.CreateDirectory(other);
                // Two opens race here, and the later request for other must be the root left live
                // and saved as LastFolder.
                await Task.WhenAll(session.OpenFolderAsync(world), session.OpenFolderAsync(other));
                await WaitAsync(() => session.Status.Root == other && session.Status.Phase == "Live", "latest root wins");
                Check(session.Settings.LastFolder == other, "overlapping root requests preserve the newest root and settings", ref checks);

                // History recorded before a root switch stays attributed to the outgoing root.
                session.Disk.RecordExternalActivity(new WorldActivity(0, ActivityKind.Modified, other + "\\change.txt", null, DateTime.UtcNow, DateTime.UtcNow, "filesystem", "flush-before-switch"));
                await session.OpenFolderAsync(world);
                await WaitAsync(() => session.ActivityStore.Read(120).Any(a => a.Root == other && a.Activity.Detail == "flush-before-switch"), "outgoing root history delivery");
                Check(session.ActivityStore.Read(120).Any(a => a.Root == other && a.Activity.Detail == "flush-before-switch"), "switching roots preserves events stored after the previous scene snapshot", ref checks);

                // The in-memory feed stays bounded even when durable history has more rows.
                session.ActivityStore.Append("bounded-feed", Enumerable.Range(1, 600).Select(i => Activity(i, "feed", DateTime.UtcNow.AddTicks(i))), null);
                await WaitAsync(() => session.Activities.Length == 512, "bounded visible history");
                Check(session.ActivityStore.Read(10_000).Length >= 600, "visible activity cache stays bounded while older records remain persisted", ref checks);
            }

            Console.WriteLine($"PASS {checks} foundation checks.");
        }
        finally
        {
            // Deletion is guarded so a bad path can never remove anything outside the runtime
            // directory.
            if (Directory.Exists(owned) && Paths.Under(owned, runtime)) Directory.Delete(owned, true);
        }
    }

    /// <summary>
    /// Throws with the detail text on failure; the counter is incremented only when the check
    /// passes.
    /// </summary>
    private static void Check(bool value, string detail, ref int checks)
    {
        if (!value) throw new InvalidOperationException("Foundation test: " + detail);
        checks++;
    }

    /// <summary>
    /// Polls every 25 ms and throws TimeoutException once 10 seconds have passed without the
    /// condition holding.
    /// </summary>
    private static async Task WaitAsync(Func<bool> condition, string detail)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > 10000) throw new TimeoutException("Foundation test: " + detail);
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// Single throws if the cpu-tab workspace is missing or duplicated, so a migration that loses
    /// or duplicates the tab fails loudly.
    /// </summary>
    private static PanelState CpuView(UserSettings saved) =>
        saved.Workspaces.Single(t => t.Id == "cpu-tab").Panel("cpu-panel");
}
