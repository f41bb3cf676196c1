/*
 * Lays out process markers ("pins") in the 3D scene for each frame, appending GPU instances, scene
 * items and connecting lines into lists the caller owns. Append filters the snapshot's processes
 * down to live or still-fading candidates and groups them by executable path. Each group is placed
 * above the nearest matching directory region or in an external grid, pins beyond the budget fold
 * into one overflow pin, and then launch lines and loopback TCP talk lines are drawn between pins
 * already recorded in the key-to-pin map. Slot assignments and the last event duration persist
 * between calls.
 */
namespace BrariVo;

using System.Numerics;

internal sealed class ProcessSceneLayout
{
    /// <summary>
    /// Keeps slot numbers across Append calls; Place turns a slot into a position, and Clear drops
    /// every assignment.
    /// </summary>
    private readonly StableSceneSlots markerSlots = new();
    private const float MarkerSize = 0.5f, MarkerHeight = 0.14f;
    private const int LaunchBudget = 64, TalkBudget = 48;
    private const double LaunchSeconds = 4, TalkSeconds = 4;
    /// <summary>
    /// At most PinBudget pins come from the requested list; the rest collapse into one overflow
    /// pin, giving PinBudget + 1 pins in the worst case.
    /// </summary>
    public const int PinBudget = 512, ReservedInstances = PinBudget + 1;
    public const string OverflowKey = "process-overflow";
    /// <summary>
    /// Duration seen on the previous Append; when it changes, exitObservationFloor moves to that
    /// frame's display time. The floor starts at MinValue, so no exited process is filtered until
    /// the first change.
    /// </summary>
    private float? configuredEventDuration;
    private DateTime exitObservationFloor = DateTime.MinValue;

    public void Clear() => markerSlots.Clear();

    /// <summary>
    /// Fills instances, items, lines and the optional lineBindings, and returns the map from each
    /// drawn process key to the item representing it, plus the group descriptions; nothing is
    /// appended when processes are hidden.
    /// </summary>
    public ProcessLayoutResult Append(ProcessSnapshot snapshot, NetworkSnapshot network, SceneOptions options,
        string root, bool allProcesses, IReadOnlyDictionary<string, SceneItem> regions, CameraState camera,
        int viewportHeight, DateTime displayedUtc, DateTime epoch, string? selectedKey,
        List<GpuInstance> instances, List<SceneItem> items, List<SceneLine> lines,
        FileIoSnapshot? fileIo = null, List<SceneLineBinding>? lineBindings = null)
    {
        var selected = selectedKey;
        var pins = new Dictionary<string, SceneItem>(StringComparer.Ordinal);
        if (!options.ShowProcesses)
            return new ProcessLayoutResult(pins, []);

        // Processes owning the selected flow, or the flow whose endpoint is selected, count as
        // focused and stay candidates even outside root.
        var selectedNetworkOwners = network.Flows
            .Where(f => f.ProcessKey != null && (f.Key == selected || "endpoint:" + NetworkSceneLayout.EndpointKey(f) == selected))
            .Select(f => f.ProcessKey!)
            .ToHashSet(StringComparer.Ordinal);
        if (fileIo is { Enabled: true })
            foreach (var f in fileIo.Flows)
            {
                // The newest of the four observation times, ignoring nulls, falls back to
                // LastSourceUtc; any process with file activity in the five seconds up to the
                // displayed time, not later, joins the same focused set.
                var sample = new[] { f.LastReadObservedUtc, f.LastWriteObservedUtc, f.LastOtherObservedUtc, f.LastFlushObservedUtc }.Max() ?? f.LastSourceUtc;
                if (f.ProcessKey != null && sample <= displayedUtc && (displayedUtc - sample).TotalSeconds < 5) selectedNetworkOwners.Add(f.ProcessKey);
            }
        var duration = EventVisualTiming.Duration(options.EventDurationSeconds);
        // After a duration change, exited processes last observed before the change are dropped,
        // so only exits seen from then on fade under the new duration.
        if (configuredEventDuration is { } previousDuration && previousDuration != duration)
            exitObservationFloor = displayedUtc;
        configuredEventDuration = duration;
        // With allProcesses or an empty root every live process passes; otherwise a process must
        // be selected, in the selected group, focused through network or file activity, spectated,
        // or have an executable under root.
        var candidates = snapshot.Processes.Where(p => (!p.ExitedUtc.HasValue || p.ObservedUtc >= exitObservationFloor) && Alive(p, displayedUtc, duration) && (allProcesses || root.Length == 0
            || p.Key == selected || GroupKey(p) == selected || selectedNetworkOwners.Contains(p.Key) || options.SpectatedProcessKeys.Contains(p.Key) || p.ExecutablePath != null && Paths.Under(p.ExecutablePath, root))).ToArray();
        // Sorting groups by key makes slot requests and pin order independent of snapshot order.
        var groups = candidates.GroupBy(GroupKey, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToArray();
        // Only keys of current groups and candidates keep their slots.
        markerSlots.Prune(groups.Select(g => g.Key).Concat(candidates.Select(p => p.Key)).ToHashSet(StringComparer.Ordinal));
        var scenicGroups = new List<SceneGroup>();
        var requested = new List<Pin>();
        foreach (var group in groups)
        {
            // Sorting members by key fixes which member's name, path and PID label the group.
            var members = group.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray();
            var first = members[0];
            var target = FindRegion(first.ExecutablePath, regions);
            // A group under root is laid out only if a directory region contains its executable or
            // a member is focused; every other group, including all groups when root is empty, is
            // laid out.
            if (!(root.Length > 0 && first.ExecutablePath != null && Paths.Under(first.ExecutablePath, root)) || target is not null || members.Any(Focused))
            {
                var owner = target?.Key ?? "external-processes";
                // Individual mode always expands and Automatic expands only groups listed in
                // ExpandedProcessGroups; AlwaysGroup overrides both, and outside it a
                // single-member group is never grouped.
                var expanded = options.ProcessGrouping == ProcessGroupingMode.Individual
                    || (options.ProcessGrouping == ProcessGroupingMode.Automatic && options.ExpandedProcessGroups.Contains(group.Key));
                var grouped = options.ProcessGrouping == ProcessGroupingMode.AlwaysGroup
                    || members.Length > 1 && !expanded;
                // Slots are requested for the displayed key, the group key and every member in
                // this fixed order each frame, whichever pins are emitted.
                markerSlots.Get(owner, grouped ? group.Key : first.Key);
                markerSlots.Get(owner, group.Key);
                foreach (var member in members) markerSlots.Get(owner, member.Key);
                var alive = members.Count(p => !p.ExitedUtc.HasValue);
                var exited = members.Length - alive;
                // Example: three "node" members with one exited, grouped, give "node ×2 / 1 exit";
                // a lone exited member gives "node · 1234 [exit]".
                var label = first.Name + (grouped || members.Length > 1 ? " ×" + alive : " · " + first.Pid)
                    + (exited > 0 ? grouped || members.Length > 1 ? " / " + exited + " exit" : " [exit]" : "");
                scenicGroups.Add(new SceneGroup(group.Key, label, members.Select(p => p.Key).ToArray(), expanded));
                if (grouped)
                {
                    requested.Add(new Pin(group.Key, group.Key, label, first.ExecutablePath ?? "Executable path unavailable",
                        members, target, Place(target, markerSlots.Get(owner, group.Key), root), true));
                    // In Automatic mode a selected or spectated member also gets its own pin
                    // beside the group pin.
                    foreach (var member in members.Where(p => options.ProcessGrouping == ProcessGroupingMode.Automatic && (p.Key == selected || options.SpectatedProcessKeys.Contains(p.Key))))
                        requested.Add(new Pin(member.Key, group.Key, member.Name + " · " + member.Pid + (member.ExitedUtc.HasValue ? " [exit]" : ""), member.ExecutablePath ?? "Executable path unavailable", [member], target,
                            Place(target, markerSlots.Get(owner, member.Key), root), false));
                }
                else foreach (var member in members) requested.Add(new Pin(member.Key, group.Key, member.Name + " · " + member.Pid + (member.ExitedUtc.HasValue ? " [exit]" : ""), member.ExecutablePath ?? "Executable path unavailable", [member], target,
                        Place(target, markerSlots.Get(owner, member.Key), root), false));
            }
        }
        // Flows per owning process, read by the activity metric in DrawPin.
        var rates = network.Flows.Where(f => f.ProcessKey != null).GroupBy(f => f.ProcessKey!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        // True when a process listens on a non-loopback address, false when it listens only on
        // loopback; processes without listeners are absent.
        var doors = network.Enabled
            ? network.Flows.Where(f => f.ProcessKey != null && Listening(f)).GroupBy(f => f.ProcessKey!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Any(f => !Loopback(f.LocalAddress)), StringComparer.Ordinal)
            : new Dictionary<string, bool>(StringComparer.Ordinal);
        var networkWindowValid = NetworkSceneLayout.WindowValid(network, displayedUtc);
        // Ranking: the selected or hovered pin, then spectated pins, pins holding a spectated
        // member, pins holding the selected or hovered member, pins with any focused member, then
        // key order, before truncation to PinBudget.
        var visible = requested.OrderByDescending(p => p.Key == selected || p.GroupKey == selected || p.Key == options.HoveredKey)
            .ThenByDescending(p => options.SpectatedProcessKeys.Contains(p.Key))
            .ThenByDescending(p => p.Members.Any(m => options.SpectatedProcessKeys.Contains(m.Key)))
            .ThenByDescending(p => p.Members.Any(m => m.Key == selected || m.Key == options.HoveredKey))
            .ThenByDescending(p => p.Members.Any(Focused))
            .ThenBy(p => p.Key, StringComparer.Ordinal).Take(PinBudget).ToArray();
        foreach (var pin in visible) DrawPin(pin);
        var hidden = requested.Count - visible.Length;
        if (hidden > 0)
        {
            var shownKeys = visible.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
            // A process can be in both a hidden group pin and a hidden individual pin, so members
            // are deduplicated by key.
            var members = requested.Where(p => !shownKeys.Contains(p.Key))
                .SelectMany(p => p.Members)
                .DistinctBy(p => p.Key)
                .ToArray();
            // The overflow pin counts hidden pins, not processes, and sits one unit above and five
            // units beyond the external grid's first slot on z.
            var overflow = new Pin(OverflowKey, OverflowKey, "+" + hidden + " process pins", "Additional processes; click this group to pick one",
                members, null, new Vector3(root.Length == 0 ? -16 : 58, 3f, root.Length == 0 ? -21 : -47), true);
            scenicGroups.Add(new SceneGroup(overflow.Key, overflow.Label, members.Select(p => p.Key).ToArray(), false));
            DrawPin(overflow);
        }

        // Both run after every pin is drawn because they only link keys already present in pins.
        DrawRelationships();
        DrawNetworkTalk();
        return new ProcessLayoutResult(pins, scenicGroups.ToArray());

        // Mirrors the candidate filter's focus rules; used to keep a group under root and to rank
        // pins.
        bool Focused(ProcessEntity p) => p.Key == selected || GroupKey(p) == selected
            || selectedNetworkOwners.Contains(p.Key) || options.SpectatedProcessKeys.Contains(p.Key);

        void DrawPin(Pin pin)
        {
            // Any live member gives full opacity, so a pin fades only once all its members have
            // exited.
            var fade = pin.Members.Max(p => p.ExitedUtc.HasValue ? EventVisualTiming.Level(p.ObservedUtc, displayedUtc, duration, 0f, 1f) : 1f);
            var metric = ProcessActivityMetrics.Measure(pin.Members, options.ProcessMetric, rates, networkWindowValid, network.Enabled, displayedUtc);
            var level = metric.Valid ? metric.Level : -1f;
            var size = Size(pin.Target);
            var position = pin.Position;
            // In AlwaysGroup no member gets its own pin, so the group pin shows as selected when
            // it holds the selected process.
            var pinSelected = pin.Key == selected
                || options.ProcessGrouping == ProcessGroupingMode.AlwaysGroup && pin.Members.Any(p => p.Key == selected);
            // Seconds from epoch to the newest start or exit observation among members.
            var age = (float)(pin.Members.Max(p => p.ExitedUtc.HasValue ? p.ObservedUtc : p.StartedUtc) - epoch).TotalSeconds;
            var id = StableId(pin.Key);
            instances.Add(new GpuInstance
            {
                Bounds = new Vector4(position.X - size / 2, position.Z - size / 2, size, size),
                Shape = new Vector4(position.Y, MarkerHeight, age, pin.Members.All(p => p.ExitedUtc.HasValue) ? 5 : 4),
                Color = ThemeColors.Alpha(ThemeColors.Process, fade),
                Meta = new Vector4(id, pinSelected ? 1 : 0, level, 1),
                Signal = new Vector4(level, 0, metric.Partial ? 1 : 0, (int)options.ProcessMetric)
            });
            var item = new SceneItem(id, pin.Key, pin.Label, pin.Path, false,
                new Vector3(position.X - size / 2, position.Y, position.Z - size / 2),
                new Vector3(position.X + size / 2, position.Y + MarkerHeight, position.Z + size / 2),
                true, pin.Group, false, pin.GroupKey, pin.Members.Select(p => p.Key).ToArray(), false, 8f,
                null, null, pin.Members.Length, null, 0f, false, null, SceneRegionShape.Rectangle, null, null);
            items.Add(item);
            // A member maps to this item unless it already maps to its own individual pin, so that
            // pin wins over group and overflow pins whatever the drawing order.
            foreach (var member in pin.Members)
                if (!pins.TryGetValue(member.Key, out var existing) || existing.Key != member.Key)
                    pins[member.Key] = item;
            var highlighted = pinSelected || pin.GroupKey == selected || pin.Key == options.HoveredKey
                || pin.GroupKey != null && pin.GroupKey == options.HoveredKey
                || pin.Members.Any(p => p.Key == selected || p.Key == options.HoveredKey || options.SpectatedProcessKeys.Contains(p.Key));
            // Door state: exposed if any member listens beyond loopback, local if members listen
            // only on loopback, none if no member listens.
            bool? exposed = pin.Members.Any(p => doors.GetValueOrDefault(p.Key)) ? true
                : pin.Members.Any(p => doors.ContainsKey(p.Key)) ? false : null;
            if (exposed is { } isExposed)
            {
                // The door is 0.42 of the marker size, placed just past the marker's right edge.
                var door = size * .42f;
                instances.Add(new GpuInstance
                {
                    Bounds = new Vector4(position.X + size / 2 + door * .3f, position.Z - size / 2, door, door),
                    Shape = new Vector4(position.Y, .112f, -100, 0),
                    Color = ThemeColors.Alpha(isExposed ? DoorExposed : DoorLocal, fade),
                    Meta = new Vector4(StableId("door:" + pin.Key), 0, 0, 0)
                });
            }
            if (pin.Target is not null)
            {
                // The binding index is lines.Count before the Add, which is the index the new line
                // receives.
                lineBindings?.Add(new SceneLineBinding(lines.Count, pin.Key, pin.Target.Key));
                lines.Add(new SceneLine
                {
                    A = position, B = new Vector3(position.X, pin.Target.Maximum.Y, position.Z),
                    Color = ThemeColors.Alpha(ThemeColors.Process, (highlighted ? .6f : .22f) * fade)
                });
            }
        }

        void DrawRelationships()
        {
            // Several processes can share a PID over time, so each PID maps to all its entries,
            // exited ones included.
            var byPid = snapshot.Processes.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.ToArray());
            var selectedAtFrameStart = selected;
            // Relationship lines are capped at LaunchBudget per frame, scanning candidates in
            // snapshot order.
            var budget = 0;
            foreach (var process in candidates)
            {
                if (budget >= LaunchBudget) break;
                var age = (displayedUtc - process.StartedUtc).TotalSeconds;
                // A launch is new only for a measured start time within the last four seconds;
                // estimated start times never count.
                var newlyLaunched = !process.StartTimeEstimated && age >= 0 && age < LaunchSeconds;
                var selectedParent = newlyLaunched || IsRelevant(process.Key) || byPid.ContainsKey(process.ParentPid)
                    ? FindParent(process) : null;
                // A line needs a parent and either a new launch or a selected or hovered child or
                // parent.
                if (selectedParent is null || !newlyLaunched && !IsRelevant(process.Key) && !IsRelevant(selectedParent.Key)) continue;
                // Both processes need drawn pins, and nothing is drawn when they share one pin,
                // such as a group pin.
                if (!pins.TryGetValue(selectedParent.Key, out var parentMarker) ||
                    !pins.TryGetValue(process.Key, out var childMarker) ||
                    parentMarker.Key == childMarker.Key) continue;
                lineBindings?.Add(new SceneLineBinding(lines.Count, parentMarker.Key, childMarker.Key));
                lines.Add(new SceneLine
                {
                    A = (parentMarker.Minimum + parentMarker.Maximum) / 2f, B = (childMarker.Minimum + childMarker.Maximum) / 2f,
                    Color = ThemeColors.Alpha(ThemeColors.Process, .75f),
                    Activity = new Vector4(8192, 0, 1, 2f)
                });
                budget++;
            }

            ProcessEntity? FindParent(ProcessEntity child)
            {
                if (!byPid.TryGetValue(child.ParentPid, out var candidates)) return null;
                // The parent is the latest process with that PID started no later than the child,
                // so a process that reused the PID after the child started is not taken as its
                // parent.
                return candidates.Where(p => p.Key != child.Key && p.StartedUtc <= child.StartedUtc).OrderByDescending(p => p.StartedUtc).FirstOrDefault();
            }

            bool IsRelevant(string key)
            {
                return key == selectedAtFrameStart || key == options.HoveredKey;
            }
        }

        void DrawNetworkTalk()
        {
            if (!network.Enabled) return;
            // Keyed by local and remote address and port; a connection between two local processes
            // shows up as two flows with the tuple mirrored, and a later duplicate overwrites an
            // earlier one.
            var endpointMap = new Dictionary<(string Local, int LocalPort, string Remote, int RemotePort), NetworkFlow>();
            foreach (var f in network.Flows)
                if (f.ProcessKey != null && f.State == "Established" && f.Protocol.StartsWith("TCP", StringComparison.OrdinalIgnoreCase)
                    && Loopback(f.LocalAddress) && Loopback(f.RemoteAddress))
                    endpointMap[(f.LocalAddress, f.LocalPort, f.RemoteAddress, f.RemotePort)] = f;
            var emitted = new HashSet<(string First, string Second)>();
            var budget = 0;
            // Newest connections first, so the TalkBudget cap keeps the most recent.
            foreach (var f in endpointMap.Values.OrderByDescending(f => f.FirstObservedUtc))
            {
                if (budget >= TalkBudget) break;
                // The peer is the flow with local and remote swapped; connections inside one
                // process are skipped.
                if (!endpointMap.TryGetValue((f.RemoteAddress, f.RemotePort, f.LocalAddress, f.LocalPort), out var peer) || f.ProcessKey == peer.ProcessKey)
                    continue;
                // Ordering the keys makes A–B and B–A the same pair, so each process pair gets at
                // most one line even with several connections.
                var pair = string.CompareOrdinal(f.ProcessKey, peer.ProcessKey) < 0 ? (f.ProcessKey!, peer.ProcessKey!) : (peer.ProcessKey!, f.ProcessKey!);
                if (emitted.Contains(pair)) continue;
                // Age counts from the later of the two first observations; a connection under four
                // seconds old is shown even without selection.
                var age = (displayedUtc - (f.FirstObservedUtc > peer.FirstObservedUtc ? f.FirstObservedUtc : peer.FirstObservedUtc)).TotalSeconds;
                var newConnection = age is >= 0 and < TalkSeconds;
                if (!newConnection && !RelatedToSelection(f.ProcessKey!) && !RelatedToSelection(peer.ProcessKey!)) continue;
                if (!pins.TryGetValue(f.ProcessKey!, out var a) || !pins.TryGetValue(peer.ProcessKey!, out var b) || a.Key == b.Key)
                    continue;
                emitted.Add(pair);
                var hasRates = f.RatesValid && peer.RatesValid && !f.IsStale && !peer.IsStale;
                var bandwidth = hasRates ? f.SendBytesPerSecond + peer.SendBytesPerSecond : 0;
                // Direction follows the larger send rate: if f sends 1000 B/s and its peer 5000
                // B/s, b is the sender and bandwidth is 6000. Without valid rates, or on a tie, a
                // is the sender.
                var sender = !hasRates || peer.SendBytesPerSecond <= f.SendBytesPerSecond ? a : b;
                var receiver = ReferenceEquals(sender, a) ? b : a;
                lineBindings?.Add(new SceneLineBinding(lines.Count, sender.Key, receiver.Key));
                lines.Add(new SceneLine
                {
                    A = (sender.Minimum + sender.Maximum) / 2f, B = (receiver.Minimum + receiver.Maximum) / 2f,
                    Color = ThemeColors.Alpha(ThemeColors.Network, .8f),
                    Activity = new Vector4((float)Math.Max(bandwidth, 4 * 1024), 0, 1, 3f)
                });
                budget++;
            }
            // Also matches when the key's pin, for example a group pin, is the selected or hovered
            // item.
            bool RelatedToSelection(string key) => key == selected || key == options.HoveredKey
                || pins.TryGetValue(key, out var pin) && (pin.Key == selected || pin.Key == options.HoveredKey);
        }
    }
    /// <summary>
    /// TCP endpoints listen by state; for other protocols an empty, wildcard or any-address remote
    /// means listening.
    /// </summary>
    public static bool Listening(NetworkFlow f) => f.Protocol.StartsWith("TCP", StringComparison.OrdinalIgnoreCase) ? f.State == "Listening" : f.RemoteAddress is "" or "0.0.0.0" or "::" or "*";
    /// <summary>
    /// Only ::1 and addresses starting with "127." count as loopback.
    /// </summary>
    public static bool Loopback(string address) => address is "127.0.0.1" or "::1" || address.StartsWith("127.", StringComparison.Ordinal);
    /// <summary>
    /// Exited processes stay while EventVisualTiming.Level for their last observation is above
    /// zero.
    /// </summary>
    private static bool Alive(ProcessEntity p, DateTime now, float duration) => !p.ExitedUtc.HasValue || EventVisualTiming.Level(p.ObservedUtc, now, duration, 0f, 1f) > 0f;
    /// <summary>
    /// Uppercasing makes paths that differ only in case share a group; a process without a path
    /// forms a group of its own.
    /// </summary>
    public static string GroupKey(ProcessEntity p) => p.ExecutablePath is null ? "process-group:" + p.Key : "process-group:" + p.ExecutablePath.ToUpperInvariant();

    private static SceneItem? FindRegion(string? path, IReadOnlyDictionary<string, SceneItem> regions)
    {
        // The search starts at the executable's parent, climbs at most 100 levels and returns the
        // nearest ancestor that is a directory region.
        path = path is null ? null : Paths.Parent(path);
        for (var steps = 0; path is not null && path.Length > 0 && steps++ < 100; path = Paths.Parent(path))
            if (regions.TryGetValue(path, out var item) && item.IsDirectory) return item;
        return null;
    }

    /// <summary>
    /// Example: a region 0.4 wide and 2 deep gives min(0.5, 0.4 × 0.8) = 0.32.
    /// </summary>
    private static float Size(SceneItem? target) => target is null ? MarkerSize
        : Math.Min(MarkerSize, Math.Min(target.Maximum.X - target.Minimum.X, target.Maximum.Z - target.Minimum.Z) * .8f);
    private static Vector3 Place(SceneItem? target, int slot, string root)
    {
        // Without a region, slots fill a 12-column grid with 0.8 spacing: slot 13 with an empty
        // root lands at (-15.2, 2, -15.2).
        if (target is null)
            return new Vector3((root.Length == 0 ? -16 : 58) + slot % 12 * .8f, 2, (root.Length == 0 ? -16 : -42) + slot / 12 * .8f);
        var center = (target.Minimum + target.Maximum) * .5f;
        // Markers float 0.6 above the higher of the region's top and its content top.
        var y = Math.Max(target.Maximum.Y, target.ContentTop ?? target.Maximum.Y) + .6f;
        if (slot == 0)
            return new Vector3(center.X, y, center.Z);
        // Ring r holds slots (2r-1)² through (2r+1)²-1, the border of a square of side 2r+1: slots
        // 1–8 form ring 1, slots 9–24 ring 2.
        var ring = (int)Math.Ceiling((Math.Sqrt(slot + 1) - 1) * .5);
        var diameter = ring * 2;
        // Counts back from the ring's last slot along four sides of length 2r; slot 1 gives 7 and
        // lands at (1, 0), slot 8 gives 0 and lands at (1, -1).
        var boundaryIndex = (diameter + 1) * (diameter + 1) - 1 - slot;
        float x, z;
        if (boundaryIndex < diameter) { x = ring - boundaryIndex; z = -ring; }
        else if (boundaryIndex < diameter * 2) { x = -ring; z = -ring + boundaryIndex - diameter; }
        else if (boundaryIndex < diameter * 3) { x = -ring + boundaryIndex - diameter * 2; z = ring; }
        else { x = ring; z = ring - (boundaryIndex - diameter * 3); }
        float markerRadius = Size(target) * .5f;
        float halfX = Math.Min(1.8f, Math.Max(0, (target.Maximum.X - target.Minimum.X) * .5f - markerRadius));
        float halfZ = Math.Min(1.8f, Math.Max(0, (target.Maximum.Z - target.Minimum.Z) * .5f - markerRadius));
        // Dividing by ring + 1 keeps offsets inside the half extents, which are capped at 1.8 and
        // shrunk by the marker radius: ring 1 reaches half of them, ring 2 two thirds.
        return new Vector3(center.X + x / (ring + 1) * halfX, y, center.Z + z / (ring + 1) * halfZ);
    }
    /// <summary>
    /// Sums CPU, working set or send plus receive rates over live members; CPU and memory are valid
    /// only when every live member's sample is valid and at most three seconds old, network only
    /// when the window is valid and every distinct flow has fresh rates.
    /// </summary>
    private static (bool Valid, double Value) Measure(ProcessEntity[] members, ProcessMetric metric, IReadOnlyDictionary<string, NetworkFlow[]> rates, bool networkWindowValid, DateTime now)
    {
        bool Recent(DateTime? sample) => sample is { } s && s <= now && (now - s).TotalSeconds <= 3;
        var present = members.Where(p => !p.ExitedUtc.HasValue).ToArray();
        if (present.Length == 0) return (false, 0);
        if (metric == ProcessMetric.Cpu)
            return (present.All(p => p.CpuValid && Recent(p.CpuSampledUtc)), present.Sum(p => p.CpuPercent));
        if (metric == ProcessMetric.Memory)
            return (present.All(p => p.MemoryValid && Recent(p.MemorySampledUtc)), present.Sum(p => (double)p.WorkingSet));
        var flows = present.SelectMany(p => rates.GetValueOrDefault(p.Key) ?? []).DistinctBy(f => f.Key).ToArray();
        return (networkWindowValid && flows.All(f => f.RatesValid && !f.IsStale), flows.Sum(f => Math.Max(0, f.SendBytesPerSecond) + Math.Max(0, f.ReceiveBytesPerSecond)));
    }
    internal static long StableId(string key)
    {
        var hash = 14695981039346656037UL;
        foreach (var ch in key) { hash ^= ch; hash *= 1099511628211UL; }
        // FNV-1a over the UTF-16 code units, masked to 62 bits and mapped onto -1 down to -2^62,
        // so every id is negative.
        return -1 - (long)(hash & 0x3FFFFFFFFFFFFFFF);
    }
    /// <summary>
    /// Key is the process or group key, GroupKey the owning group, Members the processes the pin
    /// stands for; Group marks group and overflow pins.
    /// </summary>
    private sealed record Pin(string Key, string GroupKey, string Label, string Path, ProcessEntity[] Members, SceneItem? Target, Vector3 Position, bool Group);
    private static readonly Vector4 DoorExposed = new(.94f, .71f, .30f, 1), DoorLocal = new(.48f, .55f, .60f, 1);
}
