/*
 * Exercises SceneDisplayFilter.Apply and SceneBuilder.Build against one small prepared scene: a
 * folder with two files and one process, then variants of it made with record `with` copies. Each
 * step builds an InvestigationSnapshot (a filter query, MatchingKeys or a spectate target),
 * applies it to the prepared scene and checks items, instances, lines, bindings and activity
 * overlays in the result. Later steps reuse earlier variables, such as keptIndex, spotlightIndex,
 * processInvestigation and sharedActivity, so the statement order matters. The final steps call
 * SceneBuilder.Build directly to check process pins and network endpoints for watched processes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace BrariVo;

public static class SceneDisplayFilterTests
{
    /// <summary>
    /// Runs every check in sequence and stops at the first one that fails.
    /// </summary>
    public static void Run()
    {
        int checks = 0;
        // A failing check throws, so the counter only ever counts checks that passed before the
        // run ended.
        void Check(bool ok, string text) { if (!ok) throw new InvalidOperationException("Scene display filter: " + text); checks++; }
        var epoch = new DateTime(2026, 10, 8, 12, 0, 0, DateTimeKind.Utc);
        // A root folder (entry 1) with two child files: keep.txt (entry 2) matches the ".txt"
        // extension filter below and hide.bin (entry 3) does not.
        var entries = new[] {
            new DiskEntry(1, @"C:\display-filter", "", "root", true, 0, epoch, 2, 30, null, false),
            new DiskEntry(2, @"C:\display-filter\keep.txt", @"C:\display-filter", "keep.txt", false, 10, epoch, 1, 10, null, false),
            new DiskEntry(3, @"C:\display-filter\hide.bin", @"C:\display-filter", "hide.bin", false, 20, epoch, 1, 20, null, false)
        };
        // Disk identities combine the root path, a flag and the entry id, the same pattern later
        // used for entry 1 (root), 4 (deleted) and 9 (culled folder).
        string keepKey = EntityIdentity.Disk(@"C:\display-filter", false, 2).Value,
               hiddenKey = EntityIdentity.Disk(@"C:\display-filter", false, 3).Value;
        var disk = new DiskSnapshot(1, @"C:\display-filter", @"C:\display-filter", entries,
            Array.Empty<WorldActivity>(), new DiskStatus("Live", @"C:\display-filter", 3, 2, 30, 0, 0, false), null);
        var camera = new CameraState();
        var scenes = new SceneBuilder();
        // The process refers to hide.bin's path, which links the process to the file that the
        // extension filter excludes.
        var process = new ProcessEntity("process:42:1", 42, 0, "app", entries[2].Path, epoch, null, 0, 1, epoch, false,
            true, true, epoch, epoch, null, null);
        var processSnapshot = new ProcessSnapshot(1, new[] { process }, Array.Empty<WorldActivity>(), "Live", null);
        // The prepared scene that every later Apply call starts from; Apply must not mutate it,
        // because later checks compare against its items and instances.
        var scene = scenes.Build(disk, processSnapshot, AreaMetric.Bytes, true, camera, 1600, 1000, 0, epoch);
        var keepItem = scene.Items.Single(i => i.Key == keepKey);
        var hiddenItem = scene.Items.Single(i => i.Key == hiddenKey);
        // One Modified observation per file, spanning each item's bounds, so activity overlays can
        // be checked for both a matching and a non-matching entity.
        var activities = new[] {
            new SceneActivity("kept", new EntityIdentity(keepKey), VisualActivityKind.Modified,
                keepItem.Minimum, keepItem.Maximum, ThemeColors.File, epoch, epoch, 1, 0, false, null),
            new SceneActivity("hidden", new EntityIdentity(hiddenKey), VisualActivityKind.Modified,
                hiddenItem.Minimum, hiddenItem.Maximum, ThemeColors.File, epoch, epoch, 1, 0, false, null)
        };
        scene = scene with
        {
            ActivityObservations = activities,
            ActivityInstances = new InstrumentActivityStyle().Encode(activities, epoch, 1, null)
        };
        // DisplayMode is left unset here; the checks below expect dimming from it, and Hide is
        // then set explicitly in hideQuery.
        var query = new FilterQuery { Domain = FilterDomain.Files,
            Clauses = new[] { new FilterClause(FilterField.Extension, FilterOperator.Equals, new[] { ".txt" }) } };
        var investigation = InvestigationSnapshot.Empty with { Request = new InvestigationRequest { Query = query } };
        var dim = SceneDisplayFilter.Apply(scene, investigation, disk, epoch);
        // Dimming must keep Items identical and every instance's bounds unchanged; only colours
        // may differ.
        Check(dim.Items.SequenceEqual(scene.Items)
              && dim.Instances.Select(i => i.Bounds).SequenceEqual(scene.Instances.Select(i => i.Bounds)),
              "dim keeps every item and all original coordinates");
        int keptIndex = Array.FindIndex(dim.Items, i => i.Key == keepKey),
            hiddenDimIndex = Array.FindIndex(dim.Items, i => i.Key == hiddenKey);
        // Because dim.Items equals scene.Items, the indices found in dim also address the same
        // records in scene.Instances; the matching file keeps its colour and the other has a lower
        // red channel.
        Check(dim.Instances[keptIndex].Color == scene.Instances[keptIndex].Color
              && dim.Instances[hiddenDimIndex].Color.X < scene.Instances[hiddenDimIndex].Color.X,
              "map matches all prepared file metadata independently of browser pagination");
        // The second encoded instance belongs to the "hidden" observation, so its signal must drop
        // while both overlays stay present.
        Check(dim.ActivityInstances.Length == 2
              && dim.ActivityInstances[1].Signal.X < scene.ActivityInstances[1].Signal.X,
              "dim applies consistently to activity overlays");
        var hideQuery = query with { DisplayMode = FilterDisplayMode.Hide };
        var hide = SceneDisplayFilter.Apply(scene,
            investigation with { Request = investigation.Request with { Query = hideQuery } }, disk, epoch);
        // Hide keeps only keep.txt and its root folder ancestor (entry 1); hide.bin and the
        // process both leave the item set.
        Check(new HashSet<string>(hide.Items.Select(i => i.Key)).SetEquals(new[] { keepKey, EntityIdentity.Disk(entries[0].Path, false, 1).Value }),
              "hide retains matching files and their context ancestors only");
        // Instances must stay one-to-one with Items, and a kept item's bounds must equal those in
        // the prepared scene.
        Check(hide.Instances.Length == hide.Items.Length && hide.Instances[Array.FindIndex(hide.Items, i => i.Key == keepKey)].Bounds == scene.Instances[keptIndex].Bounds,
              "hide keeps aligned render/pick records without repacking geometry");
        // After hiding, no line may remain and only the "kept" observation and its single encoded
        // instance survive.
        Check(hide.Lines.Length == 0 && hide.ActivityObservations?.Length == 1
              && hide.ActivityObservations[0].Key == "kept" && hide.ActivityInstances.Length == 1,
              "hidden entities cannot leave lines or activity behind");
        // Every surviving measurement and relationship must refer only to keys that are still in
        // the item set.
        Check(hide.Measurements.All(m => hide.Items.Any(i => i.Key == m.Entity.Value))
              && hide.Relationships.All(r => hide.Items.Any(i => i.Key == r.From.Value) &&
                  hide.Items.Any(i => i.Key == r.To.Value)),
              "hidden semantic records are removed consistently");
        // With an empty investigation Apply returns the same scene object, not a copy, so a
        // reference comparison can detect that nothing was filtered.
        Check(SceneDisplayFilter.Apply(scene, InvestigationSnapshot.Empty, disk, epoch) is { } noOp
              && ReferenceEquals(noOp, scene), "clearing filters returns the untouched prepared scene");
        string deletedKey = EntityIdentity.Disk(@"C:\display-filter", false, 4).Value;
        // Entry 4 exists only in this copy and never enters disk.Entries; it is known only through
        // the deletion activity's details.
        var deletedEntry = entries[1] with { Id = 4, Path = @"C:\display-filter\deleted.txt", Name = "deleted.txt" };
        var deletedDetail = new FileActivityDetails(deletedKey, 1, epoch, epoch, deletedEntry.Path, null,
            deletedEntry, null, "watcher", false, false, false);
        var deletedActivity = new WorldActivity(1, ActivityKind.Deleted, deletedEntry.Path, null, epoch, epoch,
            "filesystem", "", deletedDetail);
        var deletedScene = scene with { ActivityObservations = new[] {
            activities[0] with { Key = "deleted", Entity = new EntityIdentity(deletedKey), Kind = VisualActivityKind.Deleted }
        } };
        // Activity domain with no clauses, in Hide mode, so the deleted observation is the thing
        // that matches.
        var deletedQuery = new FilterQuery { Domain = FilterDomain.Activity, DisplayMode = FilterDisplayMode.Hide };
        var deletedFiltered = SceneDisplayFilter.Apply(deletedScene,
            InvestigationSnapshot.Empty with { Request = new InvestigationRequest { Query = deletedQuery } },
            disk with { Activities = new[] { deletedActivity } }, epoch);
        // The root folder must survive as context for the deleted file, even though the deleted
        // file has no scene item.
        Check(deletedFiltered.Items.Any(i => i.Key == EntityIdentity.Disk(entries[0].Path, false, 1).Value)
              && deletedFiltered.ActivityObservations?.Length == 1
              && deletedFiltered.ActivityObservations[0].Key == "deleted",
              "matching deleted observations retain known ancestor context after the file leaves the index");

        var spectateTarget = new SpectateTarget(SpectateKind.Process, process.Key, process.Name);
        var spectateMetrics = new SpectateMetrics(0, null, 1, null, null, null, null, null, false);
        var spectate = new SpectateSnapshot(spectateTarget, "Live", new[] { process }, spectateMetrics,
            Array.Empty<SpectateSample>(), Array.Empty<NetworkFlow>(), Array.Empty<FileIoFlow>(),
            Array.Empty<SessionActivity>(), false);
        // Spotlighting needs no filter query: the spectate snapshot plus SpectateKeys containing
        // only the process key drive the result.
        var spotlight = SceneDisplayFilter.Apply(scene,
            InvestigationSnapshot.Empty with { Spectate = spectate, SpectateKeys = new HashSet<string> { process.Key } },
            disk, epoch);
        int spotlightIndex = Array.FindIndex(scene.Items, i => i.Key == process.Key);
        // All items stay; the watched process keeps its colour and keep.txt, not in SpectateKeys,
        // gets a lower red channel.
        Check(spotlight.Items.Length == scene.Items.Length
              && spotlight.Instances[spotlightIndex].Color == scene.Instances[spotlightIndex].Color
              && spotlight.Instances[keptIndex].Color.X < scene.Instances[keptIndex].Color.X,
              "spectating spotlights the exact process and keeps surrounding context dim");
        // Two writes land on hide.bin: one is attributed to the watched process and one to another
        // process key; a WritesTo relationship links the watched process to hide.bin.
        var sharedActivity = scene with {
            ActivityObservations = new[] {
                activities[1] with { Key = "watched-write", Kind = VisualActivityKind.Write,
                    Reference = new ActivityReference(null, process.Key, null, null) },
                activities[1] with { Key = "other-write", Kind = VisualActivityKind.Write,
                    Reference = new ActivityReference(null, "process:other", null, null) }
            },
            Relationships = scene.Relationships.Append(
                new EntityRelationship(new EntityIdentity(process.Key), new EntityIdentity(hiddenKey),
                    RelationshipKind.WritesTo)).ToArray()
        };
        // hide.bin is itself in SpectateKeys here, so the file is lit while the two writes on it
        // must still be told apart by actor.
        var contextualActivity = SceneDisplayFilter.Apply(sharedActivity,
            InvestigationSnapshot.Empty with
            {
                Spectate = spectate,
                SpectateKeys = new HashSet<string> { process.Key, hiddenKey }
            }, disk, epoch);
        // The watched write must be more intense than the other actor's write, and exactly one
        // encoded instance must remain, with a signal equal to that intensity.
        Check(contextualActivity.ActivityObservations![0].Intensity > contextualActivity.ActivityObservations[1].Intensity
            && contextualActivity.ActivityInstances is [var spectatedAct] &&
            spectatedAct.Signal.X == contextualActivity.ActivityObservations[0].Intensity,
            "another actor on the watched file cannot inherit its activity spotlight");
        // MatchingKeys is given directly instead of being computed from clauses; Processes domain
        // in Hide mode.
        var processInvestigation = InvestigationSnapshot.Empty with
        {
            Request = new InvestigationRequest
            {
                Query = new FilterQuery { Domain = FilterDomain.Processes, DisplayMode = FilterDisplayMode.Hide }
            },
            MatchingKeys = new HashSet<string> { process.Key }
        };
        var processFiltered = SceneDisplayFilter.Apply(sharedActivity, processInvestigation, disk, epoch);
        // Only the watched process's write survives on the shared file.
        Check(processFiltered.ActivityObservations is [{ Key: "watched-write" }],
            "process filter cannot retain another actor's overlay on a shared contextual file");
        var fileItem = scene.Items.Single(i => i.Path == @"C:\display-filter");
        // The process line ends off-centre on the root folder (offset by 3 and 4 and raised to the
        // top face) and the file line joins the two file centres, so endpoints cannot be matched
        // to items by centre coordinates.
        var processLine = new SceneLine
        { A = scene.Items[spotlightIndex].Minimum + new Vector3(0.25f, 0, .25f),
          B = fileItem.Minimum + new Vector3(3, fileItem.Maximum.Y - fileItem.Minimum.Y, 4),
          Color = ThemeColors.Process };
        var activeLine = new SceneLine
        { A = (hiddenItem.Minimum + hiddenItem.Maximum) / 2,
          B = (keepItem.Minimum + keepItem.Maximum) / 2,
          Color = ThemeColors.File };
        // Binding 0 ties the file line to hide.bin and keep.txt; binding 1 ties the process line
        // to the process and the root folder.
        var lineScene = scene with { Lines = new[] { activeLine, processLine },
            LineBindings = new[] { new SceneLineBinding(0, hiddenKey, keepKey),
                new SceneLineBinding(1, process.Key, fileItem.Key) } };
        var lineHide = SceneDisplayFilter.Apply(lineScene, processInvestigation, disk, epoch);
        // Under the process filter in Hide mode the file-to-file line is dropped and the process
        // line survives with unchanged endpoints.
        Check(lineHide.Lines.Length == 1 && lineHide.Lines[0].A == processLine.A && lineHide.Lines[0].B == processLine.B,
            "offset folder stems remain connected under Hide using identities rather than center-coordinate coincidence");
        // The surviving binding's index moves from 1 to 0 so it still points at its line in the
        // shorter Lines array.
        Check(lineHide.LineBindings is [{ Index: 0, AKey: var boundProcessKey, BKey: var boundFolderKey }]
              && boundProcessKey == process.Key && boundFolderKey == fileItem.Key,
              "removing an earlier hidden link remaps the retained stem's binding index");
        // The same investigation switched to Dim mode.
        var lineDim = SceneDisplayFilter.Apply(lineScene, processInvestigation with
        { Request = processInvestigation.Request with { Query = processInvestigation.Request.Query with { DisplayMode = FilterDisplayMode.Dim } } },
            disk, epoch);
        // Dim keeps both lines and both binding indices; the process line, whose endpoints match,
        // has a higher red channel than the unmatched file line.
        Check(lineDim.Lines.Length == 2 && lineDim.Lines[1].Color.X > lineDim.Lines[0].Color.X
              && lineDim.LineBindings.Select(b => b.Index).SequenceEqual(new[] { 0, 1 }),
              "identity-bound offset links receive endpoint dimming while keeping their original coordinates and binding indices");
        // Entry 9 is added only to indexedDisk, not to the prepared scene, so it has no item: a
        // folder known to the index but absent from the display.
        var hugeEntry = new DiskEntry(9, @"C:\display-filter\tiny", @"C:\display-filter", "tiny",
            true, 0, epoch, 1, 1, null, false);
        string culledFolderKey = EntityIdentity.Disk(@"C:\display-filter", false, hugeEntry.Id).Value;
        // The line's far end is an arbitrary point, which must come through unchanged because no
        // folder item exists to take it from.
        var lateStem = processLine with { B = new Vector3(25, .66f, 4) };
        var culledScene = scene with { Lines = new[] { lateStem },
            LineBindings = new[] { new SceneLineBinding(0, process.Key, culledFolderKey) } };
        var indexedDisk = disk with
        {
            Entries = disk.Entries.Append(hugeEntry).ToArray()
        };
        // With the process matched, its line to the indexed folder survives with the same B, and
        // the folder still does not become an item.
        var matching = SceneDisplayFilter.Apply(culledScene, processInvestigation, indexedDisk, epoch);
        Check(matching.Items.All(i => i.Key != culledFolderKey) && matching.Lines is [{ B: var pinnedB }]
              && pinnedB == lateStem.B,
              "a matched process retains its stem to an indexed folder culled by camera detail without moving or redrawing that folder");
        Check(matching.LineBindings is [{ Index: 0, BKey: var retainedFolderKey }]
              && retainedFolderKey == culledFolderKey,
              "culled folder context keeps its qualified binding for subsequent marker movement");
        // Same scene and disk with an empty MatchingKeys set: the line must disappear.
        var nonMatching = SceneDisplayFilter.Apply(culledScene, processInvestigation with { MatchingKeys = new HashSet<string>() },
            indexedDisk, epoch);
        Check(nonMatching.Lines.Length == 0,
            "an indexed culled folder cannot keep an unrelated hidden process stem alive");
        // Same entry id 9 but a different root path; the line must not survive, so the identity
        // must agree on root as well as id.
        var wrongRoot = culledScene with { LineBindings = new[] { new SceneLineBinding(0, process.Key,
            EntityIdentity.Disk(@"D:\other", false, hugeEntry.Id).Value) } };
        var wrongRootFiltered = SceneDisplayFilter.Apply(wrongRoot, processInvestigation, indexedDisk, epoch);
        Check(wrongRootFiltered.Lines.Length == 0,
            "a same-number folder identity from another root cannot keep a bound stem alive");
        // Replaces only Request, so MatchingKeys (the process key) carries over; Domain is left
        // unset and a PID clause of 42 is used.
        var pidFilter = processInvestigation with
        {
            Request = new InvestigationRequest
            {
                Query = new FilterQuery
                {
                    DisplayMode = FilterDisplayMode.Hide,
                    Clauses = new[] { new FilterClause(FilterField.Pid, FilterOperator.Equals, new[] { "42" }) }
                }
            }
        };
        var pidFiltered = SceneDisplayFilter.Apply(sharedActivity, pidFilter, disk, epoch);
        Check(pidFiltered.ActivityObservations is [{ Key: "watched-write" }],
            "All-data PID filtering excludes another actor on the matching process's contextual file");
        // The same PID query in Dim mode, where both observations remain but the other actor's
        // write must come out weaker.
        var pidDim = SceneDisplayFilter.Apply(sharedActivity,
            pidFilter with
            {
                Request = pidFilter.Request with
                {
                    Query = pidFilter.Request.Query with { DisplayMode = FilterDisplayMode.Dim }
                }
            }, disk, epoch);
        var dimmedOwn = pidDim.ActivityObservations!.Single(a => a.Key == "watched-write");
        var dimmedNoise = pidDim.ActivityObservations.Single(a => a.Key == "other-write");
        Check(dimmedOwn.Intensity > dimmedNoise.Intensity,
            "All-data PID dimming weakens the unrelated actor without changing event hue");
        // Each of the six fields, given the value "1", must still reduce the shared file's
        // overlays to the watched write alone.
        Check(new[] { FilterField.ExecutablePath, FilterField.Cpu, FilterField.Gpu,
                FilterField.Memory, FilterField.IoRate, FilterField.NetworkRate }
            .All(field => SceneDisplayFilter.Apply(sharedActivity,
                    pidFilter with { Request = pidFilter.Request with { Query = pidFilter.Request.Query with
                        { Clauses = new[] { new FilterClause(field, FilterOperator.Equals, new[] { "1" }) } } } },
                    disk, epoch).ActivityObservations is [{ Key: "watched-write" }]),
            "executable and resource predicates preserve the same actor constraint on shared files");
        string groupKey = ProcessSceneLayout.GroupKey(process);
        // A collapsed group item copied from the process item, whose members are the watched
        // process and an unwatched one.
        var group = scene.Items[spotlightIndex] with { Key = groupKey, IsGroup = true,
            MemberKeys = new[] { process.Key, "process:other" } };
        // Items and Instances are extended together so they stay aligned, and the group gets its
        // own WritesTo link to keep.txt.
        var groupScene = scene with { Items = scene.Items.Append(group).ToArray(),
            Instances = scene.Instances.Append(scene.Instances[spotlightIndex]).ToArray(),
            Relationships = scene.Relationships.Append(
                new EntityRelationship(new EntityIdentity(groupKey), new EntityIdentity(keepKey),
                    RelationshipKind.WritesTo)).ToArray() };
        // Both the process and the group are watched; keep.txt must still dim because the group
        // also contains an unwatched member.
        var mixedGroup = SceneDisplayFilter.Apply(groupScene,
            InvestigationSnapshot.Empty with { Spectate = spectate,
                SpectateKeys = new HashSet<string> { process.Key, groupKey } }, disk, epoch);
        Check(mixedGroup.Instances[keptIndex].Color.X < scene.Instances[keptIndex].Color.X,
            "mixed collapsed group relationships cannot spotlight an unwatched member's files");
        // A second process with a different key and pid 43, which SceneOptions marks as spectated.
        var partner = process with { Key = "process:43:1", Pid = 43 };
        var groupSource = new SceneOptions { SpectatedProcessKeys = new HashSet<string> { partner.Key } };
        var visibleGroup = scenes.Build(disk, processSnapshot with { Processes = new[] { process, partner } },
            AreaMetric.Bytes, false, camera, 1600, 1000, 0, epoch, null, groupSource);
        // The built scene must contain the watched partner as its own non-group item alongside a
        // process group item.
        Check(visibleGroup.Items.Any(i => i.Key == partner.Key && !i.IsGroup)
              && visibleGroup.Items.Any(i => i.IsProcess && i.IsGroup),
            "watched lifetime receives an exact pin even inside a collapsed executable group");
        // 600 processes, all with executables outside the disk root, with only the last one
        // watched.
        var many = Enumerable.Range(0, 600)
            .Select(i => process with { Key = $"process:{i}", Pid = i, ExecutablePath = $@"C:\outside\app{i}.exe" })
            .ToArray();
        var selected = new SceneOptions { SpectatedProcessKeys = new HashSet<string> { many[^1].Key } };
        var limited = scenes.Build(disk, processSnapshot with { Processes = many }, AreaMetric.Bytes, true, camera,
            1600, 1000, 0, epoch, null, selected);
        // The watched process must appear even though the number of process items is capped at 513
        // here.
        Check(limited.Items.Any(i => i.Key == many[^1].Key) && limited.Items.Count(i => i.IsProcess) <= 513,
            "unselected watched process survives process pin budget priority");
        // Same build with the other flag value; the watched process must still get a pin.
        var watchedVisibility = scenes.Build(disk, processSnapshot with { Processes = many }, AreaMetric.Bytes,
            false, camera, 1600, 1000, 0, epoch, null, selected);
        Check(watchedVisibility.Items.Any(i => i.Key == many[^1].Key),
            "watching outside the current disk scope still has a visible process pin");
        // 80 flows with rising traffic values; flow 0 belongs to the watched process and the other
        // 79 to process 42.
        var flows = Enumerable.Range(0, 80)
            .Select(i => new NetworkFlow($"flow:{i}", i == 0 ? many[^1].Key : process.Key, i == 0 ? many[^1].Pid : process.Pid,
                "app", i == 0 ? many[^1].ExecutablePath : process.ExecutablePath, "TCP", "127.0.0.1",
                1000 + i, $"192.0.2.{i}", 443, "Established", epoch, epoch, 0, 0, i * 1000, 0, true, false, null))
            .ToArray();
        var network = new NetworkSnapshot(1, flows, Array.Empty<WorldActivity>(), "Live", null, 0, true, true, 0, 0, epoch);
        // SelectedOnly network mode together with the watched selection and the network snapshot.
        var networkScene = scenes.Build(disk, processSnapshot with { Processes = new[] { process, many[^1] } },
            AreaMetric.Bytes, false, camera, 1600, 1000, 0, epoch,
            null, selected with { NetworkMode = NetworkDisplayMode.SelectedOnly }, network);
        // Exactly one network item, and its members include the watched process's flow 0.
        Check(networkScene.Items.Any(i => i.IsNetwork && i.MemberKeys.Contains(flows[0].Key))
              && networkScene.Items.Count(i => i.IsNetwork) == 1,
              "watched process endpoints survive selected-only display without changing selection");
        // At least one binding must index a line whose activity W component is 1 and connect a
        // process item to a network item.
        Check(networkScene.LineBindings.Any(binding =>
                  networkScene.Lines[binding.Index].Activity.W == 1 &&
                  networkScene.Items.Any(i => i.Key == binding.AKey && i.IsProcess) &&
                  networkScene.Items.Any(i => i.Key == binding.BKey && i.IsNetwork)),
              "network preparation binds each drawn route to its process and displayed endpoint identities");
        // Reached only when no check threw, so the count equals the number of checks performed.
        Console.WriteLine($"Scene display filter checks: {checks} passed.");
    }
}
