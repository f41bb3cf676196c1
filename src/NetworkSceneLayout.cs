/*
 * Builds the network part of the scene by grouping flows into endpoints keyed by remote address,
 * or by local address when no remote exists, then ranking them under a budget and placing each on
 * a fixed grid of island positions. Endpoints that do not fit are merged into one "overflow"
 * marker. Slot indices come from endpointSlots, which is pruned to the visible keys before each
 * pass. Append only adds to the caller's instances, items, lines and optional lineBindings lists,
 * and ends by drawing lines from process pins to visible endpoints.
 */
using System.Numerics;

namespace BrariVo;

internal sealed class NetworkSceneLayout
{
    public const int EndpointBudget = 128;
    public const int LinkBudget = 256;
    /// <summary>
    /// One more than the endpoint budget, so the island grid has room for every visible endpoint
    /// plus the overflow marker.
    /// </summary>
    public const int ReservedInstances = 1 + EndpointBudget;
    private readonly StableSceneSlots endpointSlots = new();
    private static readonly Vector3[] islandSlots = CreateIslandSlots();

    public void Clear() => endpointSlots.Clear();

    public void Append(NetworkSnapshot network, SceneOptions options, string root, bool allProcesses, IReadOnlyDictionary<string, SceneItem> processPins, CameraState camera, int viewportHeight, DateTime displayedUtc, DateTime epoch, string? selectedKey, List<GpuInstance> instances, List<SceneItem> items, List<SceneLine> lines, List<SceneLineBinding>? lineBindings = null)
    {
        if (!network.Enabled) return;
        bool windowValid = WindowValid(network, displayedUtc);
        // Because && binds tighter than ||, a flow passes if any process is allowed, if root is
        // empty, if it is selected, or if its executable lies under root.
        var endpoints = network.Flows.Where(flow => allProcesses || root.Length == 0 || FlowSelected(flow, selectedKey, options, processPins) || flow.ExecutablePath is not null && Paths.Under(flow.ExecutablePath, root)).ToArray()
            .GroupBy(flow => EndpointKey(flow), StringComparer.Ordinal)
            .Select(g => new Endpoint(g.Key, Label(g.First()), g.ToArray(), g.Sum(Rate), g.Any(flow => FlowSelected(flow, selectedKey, options, processPins)))).ToArray();
        var modeBudget = options.NetworkMode == NetworkDisplayMode.BusiestAndSelected ? 32 : EndpointBudget;
        var all = endpoints.Where(e => options.NetworkMode != NetworkDisplayMode.SelectedOnly || e.Selected).ToArray();
        int selectedCount = all.Count(e => e.Selected);
        // Selected endpoints can raise the cap, but never above EndpointBudget. For example,
        // BusiestAndSelected with 40 selected gives 40, and with 200 selected gives 128.
        int budget = Math.Min(EndpointBudget, Math.Max(modeBudget, selectedCount));
        // Ranks selected endpoints first, then by rate, and breaks ties by ordinal key so the
        // order is the same between calls.
        var visibleEndpoints = all.OrderByDescending(e => e.Selected).ThenByDescending(e => e.Rate).ThenBy(e => e.Key, StringComparer.Ordinal).Take(budget).ToArray();
        int overflowCount = all.Length - visibleEndpoints.Length;
        var visibleKeys = visibleEndpoints.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
        // The overflow key is added here so that Prune keeps its slot along with the real
        // endpoints.
        if (overflowCount > 0) visibleKeys.Add("overflow");
        endpointSlots.Prune(visibleKeys);
        // Slots are requested in ordinal order, with overflow last, so keys needing a slot are
        // handled in a fixed order.
        foreach (string key in visibleKeys.Where(key => key != "overflow").Order(StringComparer.Ordinal)) endpointSlots.Get("network-endpoints", key);
        if (overflowCount > 0) endpointSlots.Get("network-endpoints", "overflow");
        var visible = new Dictionary<string, SceneItem>(visibleEndpoints.Length + 1, StringComparer.Ordinal);
        void AddEndpoint(Endpoint endpoint)
        {
            int slot = endpointSlots.Get("network-endpoints", endpoint.Key);
            var slot3 = islandSlots[slot];
            var key = "endpoint:" + endpoint.Key;
            var uid = ProcessSceneLayout.StableId(key);
            // If the snapshot window or any flow is invalid, Meta.z is set to -1 instead of a
            // normalized rate.
            bool valid = windowValid && endpoint.Flows.All(f => f.RatesValid && !f.IsStale);
            bool sel = selectedKey == key || endpoint.Flows.Any(f => f.Key == selectedKey);
            // Uses the most recent FirstObservedUtc among the flows, stored in Shape.z as seconds
            // since epoch.
            var first = endpoint.Flows.Max(f => f.FirstObservedUtc);
            instances.Add(new GpuInstance { Bounds = new Vector4(slot3.X - .25f, slot3.Z - .25f, .5f, .5f), Shape = new Vector4(slot3.Y, .15f, (float)(first - epoch).TotalSeconds, 0), Color = ThemeColors.Network, Meta = new Vector4(uid, sel ? 1 : 0, valid ? ProcessMetricScale.Normalize(ProcessMetric.Network, endpoint.Rate) : -1, 2) });
            // For the overflow marker, IndicatorCount is the number of distinct hidden endpoints
            // rather than 1.
            items.Add(new SceneItem(uid, key, endpoint.Label, endpoint.Label, false, new Vector3(slot3.X - .25f, slot3.Y, slot3.Z - .25f), new Vector3(slot3.X + .25f, slot3.Y + .15f, slot3.Z + .25f), false, endpoint.Key == "overflow", false, null, endpoint.Flows.Select(f => f.Key).ToArray(), true, 8, endpoint.Key, IndicatorCount: endpoint.Key == "overflow" ? endpoint.Flows.Select(EndpointKey).Distinct(StringComparer.Ordinal).Count() : 1));
            // Records the item just added, so the link pass below can look up the endpoint's
            // bounds by key.
            visible[endpoint.Key] = items[^1];
        }
        foreach (var endpoint in visibleEndpoints) AddEndpoint(endpoint);
        if (overflowCount > 0)
        {
            var keys = visibleEndpoints.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
            // The overflow marker carries every flow of the hidden endpoints, so its rate and flow
            // keys cover all of them.
            var flows = all.Where(e => !keys.Contains(e.Key)).SelectMany(e => e.Flows).ToArray();
            AddEndpoint(new("overflow", $"+{overflowCount} endpoints", flows, flows.Sum(Rate), false));
        }
        // Links use only visible endpoints, never the overflow marker, and only flows whose
        // process has a pin. Grouping by pin key and endpoint key merges processes that share one
        // pin into a single line. The groups are ranked like endpoints and capped at LinkBudget.
        foreach (var grouped in visibleEndpoints.SelectMany(e => e.Flows.Select(f => (Endpoint: e, Flow: f))).Where(x => x.Flow.ProcessKey is not null && processPins.ContainsKey(x.Flow.ProcessKey)).GroupBy(x => (processPins[x.Flow.ProcessKey!].Key, x.Endpoint.Key)).Select(g => new { Endpoint = g.First().Endpoint, Pin = processPins[g.First().Flow.ProcessKey!], Flows = g.Select(x => x.Flow).DistinctBy(f => f.Key).ToArray(), Selected = g.Any(x => FlowSelected(x.Flow, selectedKey, options, processPins)) }).OrderByDescending(x => x.Selected).ThenByDescending(x => x.Flows.Sum(Rate)).ThenBy(x => x.Pin.Key, StringComparer.Ordinal).ThenBy(x => x.Endpoint.Key, StringComparer.Ordinal).Take(LinkBudget))
        {
            var endpoint = visible[grouped.Endpoint.Key];
            bool valid = windowValid && grouped.Flows.All(f => f.RatesValid && !f.IsStale);
            float traffic = ProcessMetricScale.Normalize(ProcessMetric.Network, grouped.Flows.Sum(Rate));
            // The binding index is lines.Count taken before the Add, so it equals the new line's
            // index.
            lineBindings?.Add(new SceneLineBinding(lines.Count, grouped.Pin.Key, endpoint.Key));
            // Selected links get alpha .75. Other links scale with traffic, so a traffic value of
            // 0.5 gives .12 + .16 = .28. Activity holds receive and send totals with negatives
            // clamped to zero.
            lines.Add(new() { A = (grouped.Pin.Minimum + grouped.Pin.Maximum) / 2, B = (endpoint.Minimum + endpoint.Maximum) / 2, Color = ThemeColors.Alpha(ThemeColors.Network, grouped.Selected ? .75f : .12f + traffic * .32f), Activity = new(
                (float)grouped.Flows.Sum(f => Math.Max(0, f.ReceiveBytesPerSecond)),
                (float)grouped.Flows.Sum(f => Math.Max(0, f.SendBytesPerSecond)), valid ? 1 : 0, 1) });
        }
    }

    private static bool FlowSelected(NetworkFlow flow, string? selectedKey, SceneOptions options, IReadOnlyDictionary<string, SceneItem> processPins)
    {
        // Counts a flow as selected when selectedKey matches its flow key, its endpoint key, or
        // its process key, or when its process is spectated.
        if (flow.Key == selectedKey || "endpoint:" + EndpointKey(flow) == selectedKey || flow.ProcessKey == selectedKey || flow.ProcessKey is not null && options.SpectatedProcessKeys.Contains(flow.ProcessKey)) return true;
        if (options.HoveredKey is { } hovered && (flow.Key == hovered || "endpoint:" + EndpointKey(flow) == hovered || flow.ProcessKey == hovered || flow.ExecutablePath is not null && "process-group:" + flow.ExecutablePath.ToUpperInvariant() == hovered)) return true;
        // Executable paths are upper-cased to build the group key. The process key is used when
        // there is no path.
        string? group = flow.ExecutablePath is not null ? "process-group:" + flow.ExecutablePath.ToUpperInvariant() : flow.ProcessKey is not null ? "process-group:" + flow.ProcessKey : null;
        if (group is not null && group == selectedKey) return true;
        if (flow.ProcessKey is not null && processPins.TryGetValue(flow.ProcessKey, out var pin))
            return pin.Key == selectedKey || pin.GroupKey == selectedKey || pin.MemberKeys is { } members && members.Contains(selectedKey ?? "", StringComparer.Ordinal);
        return false;
    }

    private static Vector3[] CreateIslandSlots()
    {
        // Starts with the center at (-68, 22, 0), then walks square rings with a spacing of 2.2.
        // Ring r adds 8r positions, so rings 1 to 5 reach 121, and ring 6 fills only 8 more to
        // reach 129.
        var slots = new List<Vector3>(ReservedInstances) { new(-68, 22, 0) };
        int ring = 1; while (slots.Count < ReservedInstances)
        {
            // The count check stops adding positions partway through a ring once the array is
            // full.
            void Add(int x, int z) { if (slots.Count < ReservedInstances) slots.Add(new(-68 + x * 2.2f, 22, z * 2.2f)); }
            for (int x = -ring; x < ring; x++) Add(x, -ring);
            for (int z = -ring; z < ring; z++) Add(ring, z);
            for (int x = ring; x > -ring; x--) Add(x, ring);
            for (int z = ring; z > -ring; z--) Add(-ring, z);
            ring++;
        }
        return slots.ToArray();
    }

    /// <summary>
    /// A window is valid only if the sample is not in the future and at most 2 seconds old, there
    /// is at least one flow, and every flow is fresh with valid rates.
    /// </summary>
    internal static bool WindowValid(NetworkSnapshot network, DateTime now) =>
        network.Enabled && network.TrafficAvailable
            && network.SampledUtc is { } sampled
            && sampled <= now
            && (now - sampled).TotalSeconds <= 2
            && network.Flows.Length > 0
            && network.Flows.All(f => f.RatesValid && !f.IsStale);

    /// <summary>
    /// Flows to the same remote protocol, address and port share one endpoint. Flows with no remote
    /// are keyed by their local socket under a "local|" prefix.
    /// </summary>
    public static string EndpointKey(NetworkFlow flow) => HasRemote(flow) ? $"{flow.Protocol}|{flow.RemoteAddress}|{flow.RemotePort}" : $"local|{flow.Protocol}|{flow.LocalAddress}|{flow.LocalPort}";
    /// <summary>
    /// Empty addresses and the IPv4 and IPv6 wildcard addresses count as no remote.
    /// </summary>
    private static bool HasRemote(NetworkFlow f) => f.RemoteAddress.Length > 0 && f.RemoteAddress != "0.0.0.0" && f.RemoteAddress != "::";
    private static string Label(NetworkFlow f) => HasRemote(f) ? $"{f.Protocol} {Address(f.RemoteAddress, f.RemotePort)}" : $"{f.Protocol} local {Address(f.LocalAddress, f.LocalPort)}";
    /// <summary>
    /// Any address containing a colon is bracketed, so "::1" with port 443 becomes "[::1]:443".
    /// </summary>
    private static string Address(string address, int port) => (address.Contains(':') ? $"[{address}]" : address) + ":" + port;
    /// <summary>
    /// Invalid or stale flows count as zero, and negative send or receive rates are clamped to zero
    /// before summing.
    /// </summary>
    private static double Rate(NetworkFlow f) => !f.RatesValid || f.IsStale ? 0 : Math.Max(0, f.SendBytesPerSecond) + Math.Max(0, f.ReceiveBytesPerSecond);
    private sealed record Endpoint(string Key, string Label, NetworkFlow[] Flows, double Rate, bool Selected);
}
