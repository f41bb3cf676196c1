using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace BrariVo;

/// <summary>Where an internet address is: its country and the network that owns it, from a
/// compact file next to the application (<c>data/ip-places.bin</c>) built from DB-IP's free
/// IP-to-country and IP-to-ASN tables (CC BY 4.0). Each of the four tables (country and owner,
/// IPv4 and IPv6) covers its whole address space as sorted range starts, gaps included, so a
/// lookup is one binary search; neighbouring ranges with the same value are one range.</summary>
public sealed class IpPlaces
{
    public const string FileName = "ip-places.bin";
    private const uint Magic = 0x50494256; // "VBIP"
    private const ushort Version = 1;

    /// <summary>One table: range starts as 128-bit numbers (IPv4 in the low part), ascending,
    /// each with the index of its value or -1 for unknown until the next start.</summary>
    private sealed class Table(ulong[] high, ulong[] low, int[] values)
    {
        public ulong[] High { get; } = high;
        public ulong[] Low { get; } = low;
        public int[] Values { get; } = values;
        public int Count => Values.Length;

        public int Find(ulong high, ulong low)
        {
            int lo = 0, hi = Values.Length - 1, found = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >>> 1;
                if (High[mid] < high || High[mid] == high && Low[mid] <= low) { found = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return found < 0 ? -1 : Values[found];
        }
    }

    public string Source { get; }
    /// <summary>How many ranges the four tables hold, gaps included.</summary>
    public int Ranges => country4.Count + country6.Count + owner4.Count + owner6.Count;

    private readonly string[] countries;
    private readonly (string Name, int Asn)[] owners;
    private readonly Table country4, country6, owner4, owner6;

    private IpPlaces(string source, string[] countries, (string Name, int Asn)[] owners,
        Table country4, Table country6, Table owner4, Table owner6)
    {
        Source = source;
        this.countries = countries;
        this.owners = owners;
        this.country4 = country4; this.country6 = country6; this.owner4 = owner4; this.owner6 = owner6;
    }

    /// <summary>
    /// The place of an address: null for text that is no address, a local place for this PC
    /// and the local network, else the country and owner the tables give (empty where unknown).
    /// Brackets, a zone suffix and an IPv4-mapped IPv6 form are read as the address itself.
    /// </summary>
    public PeerPlace? Lookup(string address)
    {
        if (Parse(address) is not { } ip) return null;
        if (IsLocal(ip)) return PeerPlace.Local;
        var (high, low) = Number(ip);
        bool six = ip.AddressFamily == AddressFamily.InterNetworkV6;
        int country = (six ? country6 : country4).Find(high, low);
        int owner = (six ? owner6 : owner4).Find(high, low);
        return new PeerPlace(country >= 0 ? countries[country] : "", owner >= 0 ? owners[owner].Name : "",
            owner >= 0 ? owners[owner].Asn : 0, false);
    }

    private static IPAddress? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        string value = text!.Trim();
        if (value.StartsWith("[", StringComparison.Ordinal) && value.EndsWith("]", StringComparison.Ordinal)) value = value[1..^1];
        if (!IPAddress.TryParse(value, out IPAddress? ip)) return null;
        return ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
    }

    /// <summary>Loopback, private, shared (CGNAT), link-local, multicast, unspecified and
    /// "this network" addresses are on this PC or the local network.</summary>
    private static bool IsLocal(IPAddress ip)
    {
        byte[] b = ip.GetAddressBytes();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
            return b[0] is 0 or 10 or 127 || b[0] >= 224 || b[0] == 169 && b[1] == 254 || b[0] == 172 && (b[1] & 0xF0) == 16
                || b[0] == 192 && b[1] == 168 || b[0] == 100 && (b[1] & 0xC0) == 64;
        return IPAddress.IPv6Loopback.Equals(ip) || IPAddress.IPv6Any.Equals(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal
            || ip.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC;
    }

    private static (ulong High, ulong Low) Number(IPAddress ip)
    {
        byte[] b = ip.GetAddressBytes();
        ulong Read(int from, int count)
        {
            ulong value = 0;
            for (int i = from; i < from + count; i++) value = value << 8 | b[i];
            return value;
        }
        return b.Length == 4 ? (0, Read(0, 4)) : (Read(0, 8), Read(8, 8));
    }

    /// <summary>A key that sorts addresses as numbers: IPv4 before IPv6, text that is no
    /// address after both, and no address at all as the empty key.</summary>
    public static string AddressSortKey(string address)
    {
        if (string.IsNullOrEmpty(address)) return "";
        if (Parse(address) is not { } ip) return "~" + address;
        var (high, low) = Number(ip);
        return ip.AddressFamily == AddressFamily.InterNetwork ? "4" + low.ToString("x8") : "6" + high.ToString("x16") + low.ToString("x16");
    }

    private static readonly ConcurrentDictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A country's English name from its two-letter code; a code Windows does not
    /// know stays the code, and no code is no name.</summary>
    public static string CountryName(string code)
    {
        if (string.IsNullOrEmpty(code)) return "";
        return names.GetOrAdd(code, c =>
        {
            try { return new RegionInfo(c).EnglishName; }
            catch (ArgumentException) { return c.ToUpperInvariant(); }
        });
    }

    // ---- reading and building the file -------------------------------------

    public static IpPlaces Load(string file)
    {
        using var fileStream = File.OpenRead(file);
        using var zipped = new GZipStream(fileStream, CompressionMode.Decompress);
        using var input = new BinaryReader(new BufferedStream(zipped, 1 << 16), System.Text.Encoding.UTF8);
        if (input.ReadUInt32() != Magic || input.ReadUInt16() != Version)
            throw new InvalidDataException("Not a BrariVo IP places file of this version.");
        var source = input.ReadString();
        var countries = new string[Bounded(input.ReadInt32(), 1_000)];
        for (int i = 0; i < countries.Length; i++) countries[i] = input.ReadString();
        var owners = new (string, int)[Bounded(input.ReadInt32(), 10_000_000)];
        for (int i = 0; i < owners.Length; i++) owners[i] = (input.ReadString(), input.ReadInt32());
        Table ReadTable(bool six, int values)
        {
            int count = Bounded(input.ReadInt32(), 50_000_000);
            var high = new ulong[count]; var low = new ulong[count]; var value = new int[count];
            for (int i = 0; i < count; i++)
            {
                high[i] = six ? input.ReadUInt64() : 0;
                low[i] = six ? input.ReadUInt64() : input.ReadUInt32();
                value[i] = input.ReadInt32();
                // Starts must rise and values name an entry, so Find needs no further checks.
                if (value[i] < -1 || value[i] >= values
                    || i > 0 && (high[i] < high[i - 1] || high[i] == high[i - 1] && low[i] <= low[i - 1]))
                    throw new InvalidDataException("The IP places file is damaged.");
            }
            return new Table(high, low, value);
        }
        var country4 = ReadTable(false, countries.Length);
        var country6 = ReadTable(true, countries.Length);
        var owner4 = ReadTable(false, owners.Length);
        var owner6 = ReadTable(true, owners.Length);
        return new IpPlaces(source, countries, owners, country4, country6, owner4, owner6);
    }

    private static int Bounded(int n, int max) =>
        n < 0 || n > max ? throw new InvalidDataException("The IP places file is damaged.") : n;

    /// <summary>Building the file from DB-IP Lite's CSV tables (IP to country: start, end, code;
    /// IP to ASN: start, end, number, organisation), plain or gzip-compressed. Tool-only — the
    /// viewer reads the compact file. "ZZ", DB-IP's code for no country, is left unknown.</summary>
    public static string Build(string countryCsv, string ownerCsv, string output, string source)
    {
        var countryIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var ownerIndex = new Dictionary<(string, int), int>();
        var countryRows = Rows(countryCsv, 3, fields =>
        {
            string code = fields[2].Trim().ToUpperInvariant();
            if (code.Length != 2 || code == "ZZ") return -1;
            if (!countryIndex.TryGetValue(code, out int index)) countryIndex[code] = index = countryIndex.Count;
            return index;
        });
        var ownerRows = Rows(ownerCsv, 4, fields =>
        {
            if (!int.TryParse(fields[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int asn)) return -2;
            var key = (fields[3].Trim(), asn);
            if (!ownerIndex.TryGetValue(key, out int index)) ownerIndex[key] = index = ownerIndex.Count;
            return index;
        });
        Table[] tables = [Merge(countryRows.Four), Merge(countryRows.Six), Merge(ownerRows.Four), Merge(ownerRows.Six)];
        var countries = countryIndex.OrderBy(p => p.Value).Select(p => p.Key).ToArray();
        var owners = ownerIndex.OrderBy(p => p.Value).Select(p => p.Key).ToArray();

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        using (var fileStream = File.Create(output))
        using (var zipped = new GZipStream(fileStream, CompressionLevel.SmallestSize))
        using (var writer = new BinaryWriter(zipped, System.Text.Encoding.UTF8))
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(source);
            writer.Write(countries.Length);
            foreach (var code in countries) writer.Write(code);
            writer.Write(owners.Length);
            foreach (var (name, asn) in owners) { writer.Write(name); writer.Write(asn); }
            for (int t = 0; t < tables.Length; t++)
            {
                bool six = t % 2 == 1;
                writer.Write(tables[t].Count);
                for (int i = 0; i < tables[t].Count; i++)
                {
                    if (six) { writer.Write(tables[t].High[i]); writer.Write(tables[t].Low[i]); }
                    else writer.Write((uint)tables[t].Low[i]);
                    writer.Write(tables[t].Values[i]);
                }
            }
        }
        return $"{source}: {tables.Sum(t => t.Count):N0} ranges, {countries.Length} countries, {owners.Length:N0} networks " +
            $"({countryRows.Skipped + ownerRows.Skipped:N0} rows skipped), {new FileInfo(output).Length / 1024.0:0} KB";
    }

    private readonly record struct Row(ulong StartHigh, ulong StartLow, ulong EndHigh, ulong EndLow, int Value);

    /// <summary>The rows of one CSV table, split by address family; a row that is not two
    /// addresses of one family in order and a value is skipped and counted.</summary>
    private static (List<Row> Four, List<Row> Six, int Skipped) Rows(string file, int columns, Func<string[], int> value)
    {
        var four = new List<Row>(); var six = new List<Row>(); int skipped = 0;
        using var stream = File.OpenRead(file);
        // DB-IP ships its tables gzip-compressed; the magic bytes say which this one is.
        bool gzip = stream.ReadByte() == 0x1F & stream.ReadByte() == 0x8B;
        stream.Position = 0;
        using var reader = new StreamReader(gzip ? new GZipStream(stream, CompressionMode.Decompress) : stream, System.Text.Encoding.UTF8);
        for (string? line; (line = reader.ReadLine()) is not null;)
        {
            if (line.Length == 0) continue;
            string[] fields = Csv(line);
            if (fields.Length < columns || Parse(fields[0]) is not { } start || Parse(fields[1]) is not { } end
                || start.AddressFamily != end.AddressFamily)
            { skipped++; continue; }
            var (startHigh, startLow) = Number(start);
            var (endHigh, endLow) = Number(end);
            if (endHigh < startHigh || endHigh == startHigh && endLow < startLow) { skipped++; continue; }
            int index = value(fields);
            if (index < -1) { skipped++; continue; }
            (start.AddressFamily == AddressFamily.InterNetwork ? four : six).Add(new Row(startHigh, startLow, endHigh, endLow, index));
        }
        return (four, six, skipped);
    }

    /// <summary>One CSV line's fields; a quoted field keeps its commas, and a doubled quote in
    /// it is one quote.</summary>
    private static string[] Csv(string line)
    {
        var fields = new List<string>();
        var field = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { fields.Add(field.ToString()); field.Clear(); }
            else if (c != '\r') field.Append(c);
        }
        fields.Add(field.ToString());
        return fields.ToArray();
    }

    /// <summary>
    /// The rows as a table over the whole address space: a gap (-1) wherever no row covers the
    /// addresses, overlapping rows clipped to what the earlier ones leave, and neighbours with
    /// the same value joined.
    /// </summary>
    private static Table Merge(List<Row> rows)
    {
        var high = new List<ulong>(); var low = new List<ulong>(); var values = new List<int>();
        void Add(ulong h, ulong l, int value)
        {
            if (values.Count > 0 && values[^1] == value) return;
            high.Add(h); low.Add(l); values.Add(value);
        }
        ulong cursorHigh = 0, cursorLow = 0;
        bool full = false;
        foreach (var row in rows.OrderBy(r => r.StartHigh).ThenBy(r => r.StartLow))
        {
            if (full) break;
            bool ended = row.EndHigh < cursorHigh || row.EndHigh == cursorHigh && row.EndLow < cursorLow;
            if (ended) continue;
            bool later = row.StartHigh > cursorHigh || row.StartHigh == cursorHigh && row.StartLow > cursorLow;
            if (later) { Add(cursorHigh, cursorLow, -1); Add(row.StartHigh, row.StartLow, row.Value); }
            else Add(cursorHigh, cursorLow, row.Value);
            // The next address after the row's end; past the very last address the table is full.
            if (row.EndLow == ulong.MaxValue && row.EndHigh == ulong.MaxValue) full = true;
            else if (row.EndLow == ulong.MaxValue) { cursorHigh = row.EndHigh + 1; cursorLow = 0; }
            else { cursorHigh = row.EndHigh; cursorLow = row.EndLow + 1; }
        }
        if (!full) Add(cursorHigh, cursorLow, -1);
        return new Table(high.ToArray(), low.ToArray(), values.ToArray());
    }

    // ---- shared instance ---------------------------------------------------

    private static volatile IpPlaces? shared;
    /// <summary>The table the viewer uses, once it has been read; null before and without the file.</summary>
    public static IpPlaces? Shared => shared;
    /// <summary>Set when the file is missing or cannot be read, so the places can say which.</summary>
    public static string? LoadError { get; private set; }
    private static Task? loading;
    private static readonly object gate = new();

    /// <summary>Reads the table in the background, once — the viewer runs without the file too,
    /// and connections get their places from the sample after it arrives.</summary>
    public static void LoadShared(string? folder = null)
    {
        lock (gate)
        {
            if (loading is not null) return;
            var file = Path.Combine(folder ?? Path.Combine(AppContext.BaseDirectory, "data"), FileName);
            loading = Task.Run(() =>
            {
                try
                {
                    if (File.Exists(file)) shared = Load(file);
                    else LoadError = "The IP places file is not installed.";
                }
                catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    LoadError = "The IP places file could not be read: " + e.Message;
                }
            });
        }
    }

    /// <summary>The shared table for a caller that answers now: it starts the load if nothing
    /// has, and waits for it to finish.</summary>
    public static IpPlaces? SharedNow()
    {
        LoadShared();
        Task? running;
        lock (gate) running = loading;
        running?.GetAwaiter().GetResult();
        return shared;
    }

    /// <summary>Makes the given table the shared one (or none), as a test or tool needs it.</summary>
    public static void UseShared(IpPlaces? places)
    {
        shared = places;
        if (places is not null) LoadError = null;
    }
}
