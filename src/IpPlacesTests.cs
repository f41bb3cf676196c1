/*
 * Builds a small place table from a country CSV and a gzip-compressed owner CSV written into a
 * throwaway folder under the given runtime directory. It loads the table back and checks lookups,
 * merging, local ranges and refusal of a damaged file. The loaded table is then installed as the
 * shared one, so a network table fills in peer places on its next reconcile. That flow then drives
 * checks of country and owner filters, free-text search and connection sorting, followed by a
 * check of the process-tree sibling sort. Whether a check throws or not, the finally block resets
 * the shared table and deletes the folder.
 */
using System.IO.Compression;
using System.Text;
using System.Linq;

namespace BrariVo;

/// <summary>Tests for where a peer is, and for sorting, filtering, and searching connections by that.</summary>
public static class IpPlacesTests
{
    /// <summary>
    /// Each Expect either throws InvalidOperationException naming the failed check or adds one to
    /// the count printed at the end, so the first failure stops the run while the finally block
    /// still cleans up.
    /// </summary>
    public static void Run(string runtime)
    {
        int checks = 0;
        // The first eight hex digits of the GUID in N format give each run its own folder, so a
        // leftover folder from an earlier run is not reused.
        string directory = Path.Combine(runtime, "places-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(directory);
        try
        {
            string countries = Path.Combine(directory, "country.csv");
            string owners = Path.Combine(directory, "asn.csv.gz");
            string target = Path.Combine(directory, "ip-places.bin");
            // Rows are start, end and country code. The two CN rows touch end to start, and the
            // range count checked below depends on that. Build must get past the malformed last
            // row without throwing, or the run fails here.
            File.WriteAllText(countries, string.Join('\n',
                "0.0.0.0,0.255.255.255,ZZ",
                "1.0.0.0,1.0.0.255,AU",
                "1.0.1.0,1.0.3.255,CN",     // adjacent to the next, same country: merged
                "1.0.4.0,1.0.7.255,CN",
                "8.8.8.0,8.8.8.255,US",
                "2001:db8::,2001:db8:ffff:ffff:ffff:ffff:ffff:ffff,DE",
                "2a00::,2a00:ffff:ffff:ffff:ffff:ffff:ffff:ffff,NL",
                "not,a,row"));
            // Owner rows are start, end, AS number and a CSV-quoted name. Only three ranges get an
            // owner, so other country ranges exercise the case of a country with no owner.
            using (var stream = new GZipStream(File.Create(owners), CompressionLevel.Fastest))
            {
                stream.Write(Encoding.UTF8.GetBytes(string.Join('\n',
                    // The name carries a comma and an escaped quote, which is how DB-IP writes them.
                    "1.0.0.0,1.0.0.255,13335,\"Cloudflare, Inc.\"",
                    "8.8.8.0,8.8.8.255,15169,Google LLC",
                    "2a00::,2a00:00ff:ffff:ffff:ffff:ffff:ffff:ffff,3320,\"Deutsche \"\"Telekom\"\" AG\"")));
            }

            // Build writes the binary file and returns a summary string, and Load reads the file
            // back, so every lookup below goes through the written format rather than the
            // builder's memory.
            string stats = IpPlaces.Build(countries, owners, target, "DB-IP Lite test");
            var places = IpPlaces.Load(target);
            Expect(places.Source == "DB-IP Lite test" && stats.Contains("5 countries"), "the file says what it holds: " + stats);
            // The expected count is tied to the exact rows written above, so editing either input
            // file means updating this number.
            Expect(places.Ranges == 19, $"neighbouring ranges with the same country merge ({places.Ranges} ranges)");

            // An address inside a range in both files must come back with its country, its AS
            // number and its unquoted name, comma included, and must not be flagged local.
            PeerPlace? place = places.Lookup("1.0.0.1");
            Expect(place != null && place.Country == "AU" && place.Owner == "Cloudflare, Inc." && place.Asn == 13335 && !place.IsLocal,
                "an IPv4 address gets its country and owner; a quoted name keeps its comma");
            place = places.Lookup("1.0.6.9");
            Expect(place != null && place.Country == "CN" && place.Owner == "" && place.Asn == 0, "an address with a country but no owner keeps the owner unknown");
            // A public address that falls in no range gives a PeerPlace with empty fields. This is
            // distinct from the null returned for unreadable text further down.
            PeerPlace? nowhere = places.Lookup("1.0.8.0");
            Expect(nowhere != null && nowhere.Country == "" && nowhere.Owner == "" && !nowhere.Known && !nowhere.IsLocal, "an address between ranges stays unknown");
            place = places.Lookup("8.8.8.8");
            // The address one past the range's last address must be unknown, which catches an
            // off-by-one on the inclusive end.
            Expect(place != null && place.Country == "US" && place.Owner == "Google LLC" && places.Lookup("8.8.9.0").Country == "", "a range ends where it ends");
            place = places.Lookup("2001:db8::1");
            bool sixFound = false;
            // The second IPv6 lookup runs only when the first succeeds, so a failure in either is
            // reported under the single check name below.
            if (place != null && place.Country == "DE")
            {
                place = places.Lookup("2a00:1::1");
                sixFound = place != null && place.Country == "NL" && place.Owner == "Deutsche \"Telekom\" AG" && place.Asn == 3320;
            }
            Expect(sixFound, "IPv6 addresses get their places; doubled quotes in a name become one");
            // This address is inside the NL country range but past the narrower owner range, so
            // the country is found and the owner stays empty. The next address lies past both
            // ranges.
            place = places.Lookup("2a00:100::1");
            Expect(place != null && place.Country == "NL" && place.Owner == "" && places.Lookup("2a01::1").Country == "", "IPv6 owner and country ranges are separate, and gaps stay unknown");
            // An IPv4-mapped IPv6 form must resolve like the plain IPv4 address, and square
            // brackets must be stripped before the address is read.
            Expect(places.Lookup("::ffff:8.8.8.8")?.Country == "US" && places.Lookup("[2a00::5]")?.Country == "NL", "a mapped IPv4 address and a bracketed IPv6 address are looked up as themselves");

            // On this PC, the LAN and the link-local ranges have no place.
            foreach (string address in new[] { "127.0.0.1", "10.1.2.3", "172.20.0.1", "192.168.1.1", "169.254.9.9", "100.64.0.1", "0.1.2.3", "224.0.0.251",
                         "::1", "fe80::1%12", "fd12::1", "ff02::1", "::" })
            {
                // Loopback, private, link-local, shared, multicast, unspecified and zone-suffixed
                // forms must each return a non-null place flagged IsLocal. The null-conditional
                // makes a null result fail as well.
                Expect(places.Lookup(address)?.IsLocal == true, address + " is on this PC or the local network: no place");
            }
            // Null, unlike the empty place above, means the text could not be read as an address
            // at all.
            Expect(places.Lookup("not an address") == null && places.Lookup("") == null, "text that is not an address has no place at all");

            // The content is valid gzip around text that is not a places file, so Load has to
            // notice the bad content behind a working decompressor.
            string damaged = Path.Combine(directory, "damaged.bin");
            using (var stream = new GZipStream(File.Create(damaged), CompressionLevel.Fastest))
            {
                stream.Write(Encoding.UTF8.GetBytes("this is not a places file"));
            }
            // Only these two exception types count as a refusal. Any other exception escapes and
            // fails the whole run.
            bool refused = false;
            try { IpPlaces.Load(damaged); }
            catch (InvalidDataException) { refused = true; }
            catch (EndOfStreamException) { refused = true; }  // the archive's own integrity check may be what notices
            Expect(refused, "a damaged file is refused");

            var flows = new NetworkTable(0);
            DateTime now = DateTime.UtcNow;
            // The local function rebuilds one identical TCP observation, so both reconcile passes
            // see the same connection.
            NetworkObservation Observation() => new(4242, "TCP", "192.168.1.5", 50123, "8.8.8.8", 443, "Established", now);

            // Clearing the shared table first shows that the place comes from UseShared. After the
            // table is installed, the reconcile one second later must fill in the place on the
            // same flow.
            IpPlaces.UseShared(null);
            flows.Reconcile(new[] { Observation() }, now, _ => null);
            bool unknownAtFirst = flows.Snapshot(now, false).Single().Place == null;
            IpPlaces.UseShared(places);
            flows.Reconcile(new[] { Observation() }, now.AddSeconds(1), _ => null);
            NetworkFlow flow = flows.Snapshot(now.AddSeconds(1), false).Single();
            Expect(unknownAtFirst && flow.Place != null && flow.Place.Country == "US" && flow.Place.Owner == "Google LLC",
                "a flow's peer place is unknown until the table loads, then filled in");
            // The lower-case code and the lower-case full name must both match, while a different
            // code must not.
            Expect(InvestigationFilter.Matches(Clause(FilterField.Country, FilterOperator.Equals, "us"), flow)
                && InvestigationFilter.Matches(Clause(FilterField.Country, FilterOperator.Contains, "united states"), flow)
                && !InvestigationFilter.Matches(Clause(FilterField.Country, FilterOperator.Equals, "DE"), flow),
                "a country filter matches the code or the name");
            // The AS number written with an AS prefix must match, and so must a lower-case part of
            // the owner name.
            Expect(InvestigationFilter.Matches(Clause(FilterField.Owner, FilterOperator.Equals, "AS15169"), flow)
                && InvestigationFilter.Matches(Clause(FilterField.Owner, FilterOperator.Contains, "google"), flow),
                "an owner filter matches the name or the AS number");
            var whole = new FilterQuery { Text = "Google" };
            Expect(InvestigationFilter.Matches(whole, flow) && InvestigationFilter.Matches(new FilterQuery { Text = "United States" }, flow), "the search finds connections by owner and country");
            // A copy with no place must fail both an include clause and a clause whose last
            // argument is true. An unknown place matches neither side.
            NetworkFlow homeless = flow with { Key = "b", Place = null };
            Expect(!InvestigationFilter.Matches(Clause(FilterField.Country, FilterOperator.Contains, "US"), homeless)
                && !InvestigationFilter.Matches(new FilterQuery { Clauses = [new FilterClause(FilterField.Country, FilterOperator.Equals, ["US"], true)] }, homeless),
                "a connection without a known place never matches a country filter, not even excluded");

            // One private peer has no place and three have one. The keys a to d let each sort
            // order be read back as a short string.
            NetworkFlow[] peers = [Peer("a", "10.0.0.2", "", ""), Peer("b", "9.9.9.9", "CH", "Quad9"), Peer("c", "2a00::1", "NL", "Ziggo"), Peer("d", "8.8.8.8", "US", "Google LLC")];
            // Ascending by country gives CH, NL, US, then the placeless peer. Descending reverses
            // the known ones but still puts the placeless peer last, so unknown is not simply the
            // smallest value.
            Expect(Sorted(FilterField.Country, false) == "bcda" && Sorted(FilterField.Country, true) == "dcba",
                $"connections sort by country, unknown last both ways ({Sorted(FilterField.Country, false)}, {Sorted(FilterField.Country, true)})");
            Expect(Sorted(FilterField.Owner, false) == "dbca", $"connections sort by owner ({Sorted(FilterField.Owner, false)})");
            // Numeric order puts first octets 8 and 9 before 10, which plain text order would
            // reverse, and puts the IPv6 peer after every IPv4 one.
            Expect(Sorted(FilterField.RemoteAddress, false) == "dbac", $"addresses sort as numbers, IPv4 before IPv6 ({Sorted(FilterField.RemoteAddress, false)})");
            // The ordinal order of the keys must equal numeric address order, and an empty address
            // must give an empty key.
            Expect(string.Compare(IpPlaces.AddressSortKey("9.9.9.9"), IpPlaces.AddressSortKey("10.0.0.1"), StringComparison.Ordinal) < 0
                && IpPlaces.AddressSortKey("") == "", "9.9.9.9 comes before 10.0.0.1, and no address has no key");

            // The process tree beside that: a child belongs to its parent, even when the name order says otherwise.
            var nodes = new (string Name, int Depth)[] { ("root", 0), ("zeta", 1), ("z-child", 2), ("alpha", 1), ("b-kid", 2), ("a-kid", 2), ("other", 0) };
            // Nodes are in tree order with depths. With the last argument false, siblings must be
            // ordered by name while every child stays directly after its parent: other moves ahead
            // of root, and alpha's branch moves ahead of zeta's with its kids reordered.
            string[] ordered = CompactUi.SortSiblings(nodes, n => n.Depth, n => n.Name, false).Select(n => n.Name).ToArray();
            Expect(ordered.SequenceEqual(new[] { "other", "root", "alpha", "a-kid", "b-kid", "zeta", "z-child" }), "a sorted family stays a tree: " + string.Join(",", ordered));

            // Copies the shared flow with a new key and address. A peer given neither a country
            // nor an owner gets a null place, which is the state the sort checks expect last.
            NetworkFlow Peer(string key, string address, string country, string owner)
                => flow with
                {
                    Key = key,
                    RemoteAddress = address,
                    Place = country.Length + owner.Length == 0 ? null : new PeerPlace(country, owner, 1, false)
                };

            /// <summary>The keys of the connections, sorted on one column, as a string in the order shown.</summary>
            string Sorted(FilterField field, bool descending)
            {
                // Joining the keys turns the resulting order into a string that the failure
                // message can show as it is.
                IEnumerable<NetworkFlow> order = InvestigationProjector.SortConnections(peers,
                    new InvestigationRequest { ConnectionSortField = field, ConnectionDescending = descending });
                return string.Concat(order.Select(f => f.Key));
            }
        }
        finally
        {
            // Resetting the shared table keeps these places from reaching later suites. An
            // IOException on delete is swallowed so it cannot replace the exception from a failed
            // check.
            IpPlaces.UseShared(null);
            try { Directory.Delete(directory, recursive: true); } catch (IOException) { }
        }
        Console.WriteLine($"PASS {checks} IP places checks.");

        void Expect(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("IP places: " + name);
            checks++;
        }

        /// <summary>A lone filter clause, without the side that picks one domain: every condition applies here.</summary>
        static FilterQuery Clause(FilterField field, FilterOperator op, string value)
            => new() { Clauses = [new FilterClause(field, op, [value])] };
    }
}
