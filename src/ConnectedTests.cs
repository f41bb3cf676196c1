/*
 * Runs self-checks on how brarivo links related things: the lamp summaries, which rows light when
 * something is pointed at or selected, and which lines and doors the scene builder draws between
 * programs, connections and folders. Every check goes through one local Check, which counts passes
 * and throws on the first failure, so a run stops at the first broken rule. The map checks share
 * one disk fixture, one camera and one SceneBuilder. They rebuild the scene at different times,
 * selections and hovers, then look for the expected line bindings or instances.
 */
using System;
using System.Linq;

namespace BrariVo {

// Joins between what brarivo shows about one program and the others.
public static class ConnectedTests {
    /// <summary>
    /// Throws InvalidOperationException on the first failed check and otherwise prints how many
    /// checks passed.
    /// </summary>
    public static void Run() {
        var checks = 0;
        // Throwing instead of logging means later checks never run after a failure, and the
        // printed count covers only a complete pass.
        void Check(bool value, string name) {
            if (!value) throw new InvalidOperationException($"Connected: {name}");
            checks++;
        }

        // The third argument of LinkMatches picks the loose form used on hover (true) or the exact
        // form used for selection (false). The folder checks below show that the two forms differ.
        bool Loose(CompactUi.LinkRef row, CompactUi.LinkRef target) => CompactUi.LinkMatches(row, target, true);
        bool Strict(CompactUi.LinkRef row, CompactUi.LinkRef target) => CompactUi.LinkMatches(row, target, false);

        {
            // The doors lamp shows how many programs are open to the network; the tip keeps both counts.
            var doors = CompactUi.DoorsLamp(22, 17, null);
            // With 22 listeners and 17 reachable, the label uses the second count, lights in the
            // warning colour and keeps the first count at the start of the tip.
            Check(doors.Text == "17 programs open to the network" && doors.Lit
                && doors.Color == Palette.Warn
                && doors.Tip.StartsWith("22 programs accept connections; 17 of them", StringComparison.Ordinal),
                "the doors lamp shows the reachable count and keeps both counts in the tip");
            // A reachable count of zero switches the lamp to unlit and the Ok colour, even though
            // 22 programs still listen.
            var nothingOpen = CompactUi.DoorsLamp(22, 0, null);
            Check(nothingOpen.Text == "none open to the network" && !nothingOpen.Lit && nothingOpen.Color == Palette.Ok,
                "the doors lamp stays unlit with only local listeners");
        }

        {
            // A count of 1 must give the singular "program", not "programs".
            var started = CompactUi.StartedLamp(1, "test.exe", null);
            Check(started.Text == "1 program started", "the started lamp uses the singular for one program");
        }

        {
            // Two runs of one file are two programs. Pointing at one must not light the other.
            var first = new CompactUi.LinkRef("process:1:1", "process-group:C:\\APPS\\CODE.EXE", null, "C:\\Apps\\code.exe", false, false, null);
            // This has the same group key and path as first but a different process key, so a
            // shared group alone must not make two runs match.
            var second = new CompactUi.LinkRef("process:2:1", "process-group:C:\\APPS\\CODE.EXE", null, "C:\\Apps\\code.exe", false, false, null);
            // The fifth argument marks a whole-program reference whose own key is the group key,
            // so it matches every process in that group.
            var whole = new CompactUi.LinkRef("process-group:C:\\APPS\\CODE.EXE", null, null, "C:\\Apps\\code.exe", true, false, null);

            // A process row matches only its own key, even though first and second share a group.
            Check(Loose(first, first) && !Loose(second, first), "a process row lights for that process, not for another run of the same program");
            Check(Loose(first, whole) && Loose(second, whole), "pointing at a whole program lights every one of its processes");

            // A row that groups several processes lights when any one of them is pointed at.
            var aggregate = new CompactUi.LinkRef("", "process-group:C:\\APPS\\CODE.EXE", null, "C:\\Apps\\code.exe", true, false, null);
            // This row has an empty key but the shared group and the whole-program flag, so it
            // matches through the group of the process pointed at.
            Check(Loose(aggregate, first), "a row for the whole program lights when one of its processes is pointed at");

            // The last argument names the owning process, so this connection matches process:1:1
            // in both directions but not process:2:1.
            var connection = new CompactUi.LinkRef("flow:1", "endpoint:1.2.3.4", null, "C:\\Apps\\code.exe", false, false, "process:1:1");
            Check(Loose(connection, first) && !Loose(connection, second) && Loose(first, connection),
                "a connection and its program light each other; another process does not");

            // A folder and what is inside it light each other, so hovering the folder on
            // the map highlights the rows whose files live under it.
            var folder = new CompactUi.LinkRef("", null, "C:\\Work\\src", null, false, true, null);
            // A folder reference (sixth argument true) and a file whose path lies beneath it.
            var file = new CompactUi.LinkRef("disk:x:9", null, "C:\\Work\\src\\main.cs", null, false, false, null);
            // The two match each other in loose mode but not in strict mode, so hovering the
            // folder lights the file while selecting it does not.
            Check(Loose(folder, file) && Loose(file, folder) && !Strict(folder, file),
                "a folder and what is inside it light each other on hover, but selection is exact");
            // "C:\Work\srcx" only shares leading text with "C:\Work\src", so containment must
            // follow whole path segments.
            Check(!Loose(new CompactUi.LinkRef("", null, "C:\\Work\\srcx", null, false, true, null), file),
                "a folder lights only for what is really inside it");
        }

        {
            // The study map: lines between programs, doors of listening programs, and moves on disk.
            var epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The fixture has a root folder, a docs subfolder and two executables, with no
            // activity.
            var disk = new DiskSnapshot(1L, "C:\\ConnectedFixture", "C:\\ConnectedFixture", new[] {
                new DiskEntry(1, "C:\\ConnectedFixture", "", "root", true, 0, epoch, 3, 300, null),
                new DiskEntry(2, "C:\\ConnectedFixture\\docs", "C:\\ConnectedFixture", "docs", true, 0, epoch, 1, 100, null),
                new DiskEntry(3, "C:\\ConnectedFixture\\app.exe", "C:\\ConnectedFixture", "app.exe", false, 100, epoch, 1, 100, null),
                new DiskEntry(4, "C:\\ConnectedFixture\\tool.exe", "C:\\ConnectedFixture", "tool.exe", false, 100, epoch, 1, 100, null)
            }, Array.Empty<WorldActivity>(), new DiskStatus("Live", "C:\\ConnectedFixture", 4, 2, 300, 0, 0, false, null, 0, false));
            var camera = new CameraState();
            var builder = new SceneBuilder();
            // The parent program started five minutes before the fixture time. It is the owner of
            // every flow built by Flow below.
            var parent = new ProcessEntity("process:10:1", 10, 0, "app", "C:\\ConnectedFixture\\app.exe", epoch.AddMinutes(-5), null, 1f, 1024, epoch, false, true, true, epoch, epoch);
            // The child is a record copy of the parent with its own key and pid, its parent pid
            // set to 10, and a start one second before the fixture time, so it counts as just
            // launched.
            var child = parent with {
                Key = "process:11:1",
                Pid = 11,
                ParentPid = 10,
                Name = "tool",
                ExecutablePath = "C:\\ConnectedFixture\\tool.exe",
                StartedUtc = epoch.AddSeconds(-1)
            };
            // Every scene uses the same disk, camera, 1920x1080 viewport and fixture time. Only
            // the processes, time argument, selection, options and network change between builds.
            SceneSnapshot Build(ProcessEntity[] processes, float time, string? selected = null, SceneOptions? options = null, NetworkSnapshot? network = null) =>
                builder.Build(disk, new ProcessSnapshot(1, processes, Array.Empty<WorldActivity>(), "Test"),
                    AreaMetric.Bytes, true, camera, 1920, 1080, time, epoch, selected, options ?? new SceneOptions(), network);
            // This looks for a binding in the parent-to-child order only.
            bool JoinedForLaunch(SceneSnapshot s) => s.LineBindings.Any(b => b.AKey == parent.Key && b.BKey == child.Key);
            // The enabled flag stands for network monitoring being on or off.
            NetworkSnapshot Listener(bool enabled, params NetworkFlow[] flows) =>
                new NetworkSnapshot(1, flows, Array.Empty<WorldActivity>(), "Test", null, 0, enabled, false, 0, 0, epoch);
            // A remote port of 443 is set only when a remote address is given. The key joins all
            // the varying fields, so each variant gets its own flow key.
            NetworkFlow Flow(string local, string remote = "", string state = "Listening", string protocol = "TCP") =>
                new NetworkFlow("flow:" + local + remote + state + protocol, parent.Key, 10, "app", parent.ExecutablePath, protocol,
                    local, 8080, remote, remote.Length > 0 ? 443 : 0, state, epoch, epoch, 0, 0, 0, 0, false);

            var launch = Build(new[] { parent, child }, 0);
            Check(JoinedForLaunch(launch), "a program that just started is joined to the program that started it");
            // The index of the launch binding is used to read the matching entry in Lines.
            var jLaunch = Array.FindIndex(launch.LineBindings, b => b.AKey == parent.Key && b.BKey == child.Key);
            // The test expects the launch line's activity to have a W of 2 and a positive X.
            Check(launch.Lines[jLaunch].Activity.W == 2f && launch.Lines[jLaunch].Activity.X > 0,
                "the launch line carries dashes from the parent to the child");
            // At time 10 the launch line has faded when nothing is selected or hovered.
            Check(!JoinedForLaunch(Build(new[] { parent, child }, 10)), "the launch line is gone a few seconds later");
            // Selection brings the faded launch line back, as does hovering the parent on the next
            // line.
            Check(JoinedForLaunch(Build(new[] { parent, child }, 10, selected: child.Key)), "selecting a program shows the line to the program that started it");
            Check(JoinedForLaunch(Build(new[] { parent, child }, 10, options: new SceneOptions { HoveredKey = parent.Key })), "pointing at a program shows the programs it started");
            // The parent's start is moved five seconds after the fixture time, which is later than
            // the child's start. A pid that matches but a start that is later must be treated as
            // unrelated.
            Check(!JoinedForLaunch(Build(new[] { parent with { StartedUtc = epoch.AddSeconds(5) }, child }, 0)),
                "a 'parent' that started after the child is a reused ID and is never joined");

            // A door is found by its Meta.X, which must equal the stable id hashed from "door:"
            // plus the process key.
            var door = ProcessSceneLayout.StableId($"door:{parent.Key}");
            // The cast to a nullable value makes FirstOrDefault return null when no door exists,
            // instead of a default instance.
            GpuInstance? Door(SceneSnapshot s) => s.Instances.Cast<GpuInstance?>().FirstOrDefault(i => i!.Value.Meta.X == door);
            Check(Door(Build(new[] { parent }, 0, network: Listener(true, Flow("0.0.0.0"))))?.Color.X > 0.9f,
                "a program listening on every address gets an amber door");
            Check(Door(Build(new[] { parent }, 0, network: Listener(true, Flow("127.0.0.1"))))?.Color.X < 0.6f,
                "a program listening only for this PC gets a grey door");
            Check(Door(Build(new[] { parent }, 0, network: Listener(true, Flow("0.0.0.0", state: "", protocol: "UDP")))) is not null,
                "a bound UDP socket is an open door too");
            Check(Door(Build(new[] { parent }, 0, network: Listener(true, Flow("10.0.0.2", "1.2.3.4", "Established")))) is null,
                "an ordinary outgoing connection is not a door");
            Check(Door(Build(new[] { parent }, 0, network: Listener(false, Flow("0.0.0.0")))) is null, "no doors while network monitoring is off");

            // On one PC a connection appears twice: once in each end's list. Two
            // processes are 'connected' only when those two records mirror each other,
            // so something else answering on the same port must not be one of them.
            var server = child with { Key = "process:12:1", Pid = 12, ParentPid = 0, StartedUtc = epoch.AddMinutes(-3) };
            // Both ends are on 127.0.0.1. A pair mirrors when each end's local port is the other's
            // remote port, as in 50000 to 9000 against 9000 to 50000.
            NetworkFlow Pair(ProcessEntity owner, int local, int remote) => new($"flow:{owner.Key}:{local}", owner.Key,
                owner.Pid, owner.Name, owner.ExecutablePath, "TCP", "127.0.0.1", local, "127.0.0.1", remote,
                "Established", epoch, epoch, 0, 0, 0, 0, false);
            var conversation = new NetworkSnapshot(1, new[] { Pair(parent, 50_000, 9_000), Pair(server, 9_000, 50_000) },
                Array.Empty<WorldActivity>(), "Test", null, 0, true, false, 0, 0, epoch);
            bool JoinedForMapping(SceneSnapshot s) => s.LineBindings.Any(b =>
                b.AKey == parent.Key && b.BKey == server.Key || b.AKey == server.Key && b.BKey == parent.Key);
            // At time 1 the fresh conversation draws a line in either key order. At time 10 it has
            // faded unless one end is selected or hovered.
            Check(JoinedForMapping(Build(new[] { parent, server }, 1, network: conversation)),
                "two programs that just connected on this PC are joined on the map");
            Check(!JoinedForMapping(Build(new[] { parent, server }, 10, network: conversation)), "the line is gone a few seconds later");
            Check(JoinedForMapping(Build(new[] { parent, server }, 10, selected: parent.Key, network: conversation))
                && JoinedForMapping(Build(new[] { parent, server }, 10, options: new SceneOptions { HoveredKey = server.Key }, network: conversation)),
                "selecting or pointing at either program shows who it talks to");
            // The ports are 9001 and 50001, so neither end's pair equals the other's reversed, and
            // no line may appear.
            Check(!JoinedForMapping(Build(new[] { parent, server }, 1, network: Listener(true,
                Pair(parent, 50_000, 9_000), Pair(server, 9_001, 50_001)))),
                "ends that do not mirror each other are not a conversation");
            Check(!JoinedForMapping(Build(new[] { parent, server }, 1, network: Listener(false,
                Pair(parent, 50_000, 9_000), Pair(server, 9_000, 50_000)))),
                "nothing while network monitoring is off");

            // A move between folders is drawn as a line; a rename within one folder is not.
            var movedDisk = disk with {
                Activities = new[] { new WorldActivity(7, ActivityKind.Renamed, "C:\\ConnectedFixture\\moved.txt",
                    "C:\\ConnectedFixture\\docs\\moved.txt", epoch, epoch) }
            };
            // The rename's second path lies under docs and its first lies under root, so the
            // expected binding runs from the docs item to the root item.
            var moved = builder.Build(movedDisk, new ProcessSnapshot(1, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Test"),
                AreaMetric.Bytes, true, camera, 1920, 1080, 1, epoch, null, new SceneOptions());
            var rootItem = moved.Items.Single(i => i.Path == "C:\\ConnectedFixture");
            var docsItem = moved.Items.Single(i => i.Path == "C:\\ConnectedFixture\\docs");
            Check(moved.LineBindings.Any(b => b.AKey == docsItem.Key && b.BKey == rootItem.Key), "a move draws a line from where it was to where it went");

            // Both paths share the docs folder, so no line may be drawn.
            var rename = disk with {
                Activities = new[] { new WorldActivity(8, ActivityKind.Renamed, "C:\\ConnectedFixture\\docs\\b.txt",
                    "C:\\ConnectedFixture\\docs\\a.txt", epoch, epoch) }
            };
            Check(builder.Build(rename, new ProcessSnapshot(1, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Test"),
                AreaMetric.Bytes, true, camera, 1920, 1080, 1, epoch, null, new SceneOptions()).LineBindings.Length == 0,
                "a rename within one folder is not a move");
            // The same move built at time 30 instead of 1 must leave no binding.
            Check(builder.Build(movedDisk, new ProcessSnapshot(1, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Test"),
                AreaMetric.Bytes, true, camera, 1920, 1080, 30, epoch, null, new SceneOptions()).LineBindings.Length == 0,
                "the move line fades with its event");

            // A create and a delete of the same name a moment apart are one move.
            var paired = disk with {
                Activities = new[] {
                    new WorldActivity(9, ActivityKind.Deleted, "C:\\ConnectedFixture\\docs\\report.pdf", null, epoch, epoch),
                    new WorldActivity(10, ActivityKind.Added, "C:\\ConnectedFixture\\report.pdf", null, epoch.AddSeconds(0.5), epoch.AddSeconds(0.5))
                }
            };
            // The delete under docs and the add under root share the name report.pdf and are half
            // a second apart. They are expected to give the same docs-to-root binding as a real
            // rename.
            Check(builder.Build(paired, new ProcessSnapshot(1, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Test"),
                AreaMetric.Bytes, true, camera, 1920, 1080, 1, epoch, null, new SceneOptions()).LineBindings.Any(b =>
                b.AKey == docsItem.Key && b.BKey == rootItem.Key), "a delete and a create of the same name moments apart are drawn as a move");
            var different = disk with {
                Activities = new[] {
                    new WorldActivity(11, ActivityKind.Deleted, "C:\\ConnectedFixture\\docs\\one.txt", null, epoch, epoch),
                    new WorldActivity(12, ActivityKind.Added, "C:\\ConnectedFixture\\two.txt", null, epoch, epoch)
                }
            };
            // The names one.txt and two.txt differ, so the pair is never joined, even at the same
            // instant.
            Check(builder.Build(different, new ProcessSnapshot(1, Array.Empty<ProcessEntity>(), Array.Empty<WorldActivity>(), "Test"),
                AreaMetric.Bytes, true, camera, 1920, 1080, 1, epoch, null, new SceneOptions()).LineBindings.Length == 0,
                "a delete and a create of different names are not a move");

            // Pointing at an event highlights the program and the place it happened.
            var docs = Build(new[] { parent }, 0).Items.Single(i => i.Path == "C:\\ConnectedFixture\\docs");
            // Hovering a process while naming a path joins that process to the item for the path.
            var withEvent = Build(new[] { parent }, 0, options: new SceneOptions { HoveredKey = parent.Key, HoveredPath = "C:\\ConnectedFixture\\docs" });
            Check(withEvent.LineBindings.Any(b => b.AKey == parent.Key && b.BKey == docs.Key), "pointing at an event joins its program and its place on the map");
            // Instances is read at the index found in Items, so the two arrays are taken to run in
            // the same order.
            var meta = withEvent.Instances[Array.FindIndex(withEvent.Items, i => i.Key == docs.Key)].Meta;
            // A glow value strictly between 0 and 1 stands for a highlight weaker than full
            // selection.
            Check(meta.Y > 0 && meta.Y < 1, "the pointed-at place glows at half the selection's strength");
            var connection = Listener(true, Flow("10.0.0.2", "1.2.3.4", "Established"));
            // In SelectedOnly mode the outgoing connection adds no network items by itself.
            // Hovering its owner makes at least one network item appear.
            Check(Array.Exists(Build(new[] { parent }, 0, network: connection, options: new SceneOptions { NetworkMode = NetworkDisplayMode.SelectedOnly }).Items, i => i.IsNetwork) == false &&
                Build(new[] { parent }, 0, options: new SceneOptions { NetworkMode = NetworkDisplayMode.SelectedOnly, HoveredKey = parent.Key }, network: connection).Items.Any(i => i.IsNetwork),
                "pointing at a program previews its connections even when only selected ones are shown");
        }

        // This is reached only when every check has passed.
        Console.WriteLine($"PASS {checks} connected checks.");
    }
}

}
