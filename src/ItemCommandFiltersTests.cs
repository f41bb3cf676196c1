/*
 * Checks that ItemCommandFilters.ForItem turns a selected canvas item into a filter clause that
 * picks the right records when run through InvestigationFilter. One flow and an endpoint item
 * keyed by NetworkSceneLayout.EndpointKey test endpoint identity, including a local-bind socket,
 * and a connection row tests the exact flow key. Eighty lifetimes of one executable test
 * application groups against processes, related activity and connections, and overflow items must
 * yield no clause. Query wraps each clause in a normalized single-clause query before matching,
 * and Expect throws at the first failure or counts a pass.
 */
using System.Linq;
using System.Numerics;

namespace BrariVo;

/// <summary>
/// Exercises the correctness-tested selection-to-filter adapter rather than only verifying that canvas commands exist.
/// Failures name the exact identity dimension, multiple filters, or process-lifetime distinction that would be wrong.
/// </summary>
public static class ItemCommandFiltersTests
{
    public static void Run()
    {
        int checks = 0;
        // One fixed UTC instant serves as the observation time and as the observedNow passed to
        // process matching, so every lifetime is judged against the same clock.
        var at = new DateTime(2026, 10, 8, 12, 0, 0, DateTimeKind.Utc);
        // The non-ASCII directory name in the executable path is carried through the case-folding
        // checks below.
        var flow = new NetworkFlow(
            Key: "flow:lifetime-a:peer",
            ProcessKey: "process:42:first",
            Pid: 42,
            ProcessName: "browser",
            ExecutablePath: "C:\\apps\\日本語\\browser.exe",
            Protocol: "TCP",
            LocalAddress: "192.0.2.10",
            LocalPort: 53000,
            RemoteAddress: "198.51.100.20",
            RemotePort: 443,
            State: "Established",
            FirstObservedUtc: at,
            LastObservedUtc: at);
        // The key, label and path are display strings. EndpointKey is derived from the flow, and
        // the first check confirms by field name that the clause comes from it.
        var endpoint = new SceneItem(
            Id: 1,
            Key: "endpoint:" + NetworkSceneLayout.EndpointKey(flow),
            Label: "TCP peer · label",
            Path: "TCP 198.51.100.20:443",
            IsGroup: false,
            Minimum: Vector3.Zero,
            Maximum: Vector3.One,
            IsDirectory: false,
            IsProcess: false,
            MemberKeys: [flow.Key],
            IsNetwork: true,
            EndpointKey: NetworkSceneLayout.EndpointKey(flow));

        FilterClause endpointClause = ItemCommandFilters.ForItem(endpoint, exclude: false);
        FilterQuery endpointQuery = Query(endpointClause);
        Expect(
            endpointClause.Field == FilterField.EndpointKey && InvestigationFilter.Matches(endpointQuery, flow),
            "canvas endpoint command uses structured endpoint identity rather than its formatted label");
        // Changing any one of protocol, remote address or remote port must break the match.
        Expect(
            !InvestigationFilter.Matches(endpointQuery, flow with { Protocol = "UDP" }) &&
            !InvestigationFilter.Matches(endpointQuery, flow with { RemoteAddress = "198.51.100.21" }) &&
            !InvestigationFilter.Matches(endpointQuery, flow with { RemotePort = 8443 }),
            "endpoint matching distinguishes protocol, remote address, and port");
        // A flow with a different key, process lifetime, PID and local port still matches, because
        // the endpoint groups every connection to the same remote socket.
        Expect(
            InvestigationFilter.Matches(
                endpointQuery,
                flow with { Key = "other-flow", ProcessKey = "process:other", Pid = 99, LocalPort = 53001 }),
            "canvas peer command covers its genuine grouped connections across process lifetimes");

        // The excluded form must reject that identity and let through a flow that differs only in
        // its remote port.
        FilterQuery excludedEndpointQuery = Query(ItemCommandFilters.ForItem(endpoint, exclude: true));
        Expect(
            !InvestigationFilter.Matches(excludedEndpointQuery, flow) &&
            InvestigationFilter.Matches(excludedEndpointQuery, flow with { RemotePort = 8443 }),
            "excluding a canvas endpoint removes exactly its endpoint identity");

        // A wildcard/bind peer persists its concrete local socket. Its local address, port, and protocol must not
        // collapse into the same command as remote [::]:0 while the display label still shows the local endpoint.
        var local = flow with { Key = "flow:bind", Protocol = "UDP", RemoteAddress = "", RemotePort = 0, LocalAddress = "::", LocalPort = 5353 };
        // Only Key, Path and EndpointKey are replaced on the endpoint item. The match rests on the
        // EndpointKey built from the bind flow, which has an empty remote address and port zero.
        FilterQuery localQuery = Query(ItemCommandFilters.ForItem(
            endpoint with { Key = "endpoint:" + NetworkSceneLayout.EndpointKey(local), Path = "UDP local [::]:5353", EndpointKey = NetworkSceneLayout.EndpointKey(local) },
            exclude: false));
        Expect(
            InvestigationFilter.Matches(localQuery, local) && !InvestigationFilter.Matches(localQuery, local with { LocalPort = 5354 }) &&
            !InvestigationFilter.Matches(localQuery, local with { LocalAddress = "::1" }) && !InvestigationFilter.Matches(localQuery, local with { Protocol = "TCP" }),
            "local-bind endpoint commands preserve local address, port, and protocol");

        // A network item whose key is a flow key yields a ConnectionKey clause. The same flow
        // under another key, standing for another lifetime to the same peer, must not match.
        FilterClause connectionClause = ItemCommandFilters.ForItem(
            new SceneItem(0, flow.Key, "peer", flow.RemoteAddress, false, Vector3.Zero, Vector3.Zero, false, false,
                false, null, null, IsNetwork: true, 0, null),
            exclude: false);
        Expect(
            connectionClause.Field == FilterField.ConnectionKey && InvestigationFilter.Matches(Query(connectionClause), flow) &&
            !InvestigationFilter.Matches(Query(connectionClause), flow with { Key = "same-endpoint-other-lifetime" }),
            "connection-row command selects the exact flow rather than every connection to that peer");

        // An overflow group yields null from ForItem, so no filter is built for the collapsed
        // remainder.
        Expect(
            ItemCommandFilters.ForItem(endpoint with { Key = "endpoint:overflow", IsGroup = true, EndpointKey = "overflow" }, exclude: false) == null,
            "overflow endpoint group cannot create an invented filter identity");

        // Eighty lifetimes share one PID and one path, start a minute apart going back in time,
        // and only the last has exited. The count is above the 32 named in the check message, so
        // the clause must carry the path rather than the member keys.
        ProcessEntity[] processes = Enumerable.Range(0, 80).Select(i => new ProcessEntity(
            Key: "process:42:" + i,
            Pid: 42, ParentPid: 1, Name: "browser", ExecutablePath: "C:\\apps\\日本語\\browser.exe",
            StartedUtc: at.AddMinutes(-i), ExitedUtc: i == 79 ? at : null, CpuPercent: 0, WorkingSet: 0,
            ObservedUtc: at, StartTimeEstimated: false, CpuValid: true, MemoryValid: true, at, at)).ToArray();
        // The key is the process-group prefix plus the upper-cased path, and the member keys list
        // all eighty lifetimes.
        var application = new SceneItem(
            -1, "process-group:" + "C:\\apps\\日本語\\browser.exe".ToUpperInvariant(), "browser ×80",
            "C:\\apps\\日本語\\browser.exe", false, Vector3.Zero, Vector3.One, true, true, false, null,
            processes.Select(p => p.Key).ToArray());
        // The expected clause is a single ExecutablePath value, not one value per member.
        FilterClause applicationClause = ItemCommandFilters.ForItem(application, exclude: false);
        FilterQuery applicationQuery = Query(applicationClause);
        Expect(
            applicationClause.Field == FilterField.ExecutablePath && applicationQuery.Clauses.Single().Values.Length == 1 &&
            processes.All(p => InvestigationFilter.Matches(applicationQuery, p, observedNow: at)),
            "application groups beyond 32 members use one full executable path and match every lifetime");
        // An upper-cased path under a new lifetime key must match, so path comparison ignores case
        // and later lifetimes join in. The same file name in another folder must not match.
        Expect(
            InvestigationFilter.Matches(applicationQuery, processes[0] with { ExecutablePath = "C:\\apps\\日本語\\browser.exe".ToUpperInvariant(), Key = "process:42:restarted" }, observedNow: at) &&
            !InvestigationFilter.Matches(applicationQuery, processes[0] with { ExecutablePath = "D:\\another\\browser.exe" }, observedNow: at),
            "application identity includes later lifetimes and path casing but excludes same-name binaries elsewhere");
        // Matching here rests on the reference's process key and path. The exited last lifetime
        // must also match, including when the query's domain is switched to Activity.
        Expect(
            processes.All(p => InvestigationFilter.Matches(applicationQuery, Related(p, new ActivityReference(null, p.Key, null, p.ExecutablePath)))) &&
            InvestigationFilter.Matches(applicationQuery with { Domain = FilterDomain.Activity }, Related(processes[^1], new ActivityReference(null, processes[^1].Key, null, "C:\\apps\\日本語\\browser.exe"))),
            "application filters match structured related activity for every lifetime including exited members");
        // With no reference, or with a reference carrying another path, the activity must not
        // match, even though its own text names the same executable.
        Expect(
            !InvestigationFilter.Matches(applicationQuery, Related(processes[0], null)) &&
            !InvestigationFilter.Matches(applicationQuery, Related(processes[0], new ActivityReference(null, processes[0].Key, null, "D:\\another\\browser.exe"))),
            "legacy text and same-name executable activity cannot acquire application attribution");
        // With the domain switched to Connections, the flow matches because it carries the same
        // full path. A flow whose path differs must not.
        Expect(
            InvestigationFilter.Matches(applicationQuery with { Domain = FilterDomain.Connections }, flow) &&
            !InvestigationFilter.Matches(applicationQuery, flow with { ExecutablePath = "D:\\another\\browser.exe" }),
            "application related connections use the complete executable location");
        // Exclusion must reject every one of the eighty lifetimes, while a same-name binary in
        // another folder passes.
        FilterQuery excludedApplication = Query(ItemCommandFilters.ForItem(application, exclude: true));
        Expect(
            processes.All(p => !InvestigationFilter.Matches(excludedApplication, p, observedNow: at)) &&
            InvestigationFilter.Matches(excludedApplication, processes[0] with { ExecutablePath = "D:\\another\\browser.exe" }, observedNow: at),
            "excluding a large application group excludes all members without truncation");
        // With the overflow key and label, ForItem returns null instead of a clause for one
        // process lifetime.
        Expect(
            ItemCommandFilters.ForItem(application with { Key = "process-overflow", Path = "Additional processes", Label = "+80 process pins" }, exclude: false) == null,
            "overflow process groups do not create a fake process-lifetime filter");

        // A non-group item keyed to one lifetime gives an exact process clause. The next lifetime
        // shares its PID and path but must not match.
        FilterQuery processQuery = Query(ItemCommandFilters.ForItem(application with
        {
            Key = processes[0].Key, IsGroup = false, MemberKeys = [processes[0].Key]
        }, exclude: false));
        Expect(
            InvestigationFilter.Matches(processQuery, processes[0], observedNow: at) &&
            !InvestigationFilter.Matches(processQuery, processes[1], observedNow: at),
            "an exact process command still distinguishes reused PID lifetimes");
        Console.WriteLine($"Item command filter checks: {checks} passed.");

        void Expect(bool ok, string text)
        {
            if (!ok) throw new InvalidOperationException("Item command filters: " + text);
            checks++;
        }

        // Builds a ProcessStarted activity with the process's path and name and attaches the given
        // reference, or none, so the checks can compare structured attribution against text alone.
        SessionActivity Related(ProcessEntity process, ActivityReference? reference) => new(
            Origin: "session", Root: null,
            Activity: new WorldActivity(1, ActivityKind.ProcessStarted, process.ExecutablePath ?? "", null, at, at,
                Source: "process", Detail: process.Name, Details: null, Reference: reference));
    }

    /// <summary>
    /// The query is normalized before matching, and its domain defaults to All. Callers change the
    /// domain with with-expressions.
    /// </summary>
    internal static FilterQuery Query(FilterClause clause, FilterDomain domain = FilterDomain.All)
        => new FilterQuery { Domain = domain, Clauses = [clause] }.Normalize();
}
