using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Text.Json;

namespace BrariVo;

/// <summary>The world map's country outlines, in a compact file next to the
/// application (<c>data/world.bin</c>). It is what makes a recording's latitude
/// and longitude show WHERE on the map they are, and what makes one click land
/// on a country rather than in the sea. Derived from Natural Earth's countries
/// (public domain), kept as continuous outlines rather than triangles; a
/// triangulation is only computed again for the ring's fill.</summary>
public sealed class WorldShapes
{
    public const string FileName = "world.bin";
    private const uint Magic = 0x4D574353; // "SCWM"
    private const ushort Version = 1;

    /// <param name="Code">The country's two-letter code (ISO 3166-1). Not unique on its own — Natural Earth keeps
    /// separate administrative shapes (overseas France, say) under the same code.</param>
    /// <param name="Points">Every ring's points on the map, one after another.</param>
    /// <param name="RingStarts">Where each ring begins in <paramref name="Points"/>.</param>
    /// <param name="Triangles">Triangles over the points — only the fill is drawn from these, never the map itself.</param>
    /// <param name="Min">The shape's bounding box, on the map.</param>
    /// <param name="Inside">A point inside the shape, for labelling it.</param>
    public sealed record Country(string Code, string Name, Vector2[] Points, int[] RingStarts, int[] Triangles,
        Vector2 Min, Vector2 Max, Vector2 Inside)
    {
        public int Rings => RingStarts.Length;
        /// <summary>
        /// The last ring runs to the end of Points. For example, with RingStarts [0, 5] and 12
        /// points, ring 1 has 12 - 5 = 7 points.
        /// </summary>
        public int RingLength(int ring) =>
            (ring + 1 < RingStarts.Length ? RingStarts[ring + 1] : Points.Length) - RingStarts[ring];
    }

    public string Source { get; }
    public Country[] Countries { get; }
    /// <summary>The map's extent, in projected coordinates.</summary>
    public Vector2 Min { get; }
    public Vector2 Max { get; }

    private WorldShapes(string source, Country[] countries)
    {
        Source = source;
        Countries = countries;
        // The projection is monotonic in each coordinate, so the corners give the extent.
        Min = new Vector2(Project(-180, 0).X, Project(0, -90).Y);
        Max = new Vector2(Project(180, 0).X, Project(0, 90).Y);
    }

    /// <summary>Natural Earth's flat map projection (unit coordinates, about ±0.85 by ±0.53), so the
    /// shapes keep their familiar proportions without needing a map library.</summary>
    public static Vector2 Project(double longitude, double latitude)
    {
        // Inputs are clamped to valid degrees, so an out-of-range latitude or longitude lands on
        // the map's edge instead of off it.
        double lon = Math.Clamp(longitude, -180, 180) * Math.PI / 180;
        double lat = Math.Clamp(latitude, -90, 90) * Math.PI / 180;
        double l2 = lat * lat, l4 = l2 * l2, l6 = l4 * l2, l8 = l4 * l4, l10 = l8 * l2, l12 = l6 * l6;
        double x = lon * (0.8707 - 0.131979 * l2 - 0.013791 * l4 + 0.003971 * l10 - 0.001529 * l12);
        double y = lat * (1.007226 + 0.015085 * l2 - 0.044475 * l6 + 0.028874 * l8 - 0.005916 * l10);
        return new Vector2((float)x, (float)y);
    }

    /// <summary>The country a point by the map lies in, also the one a click picks out.</summary>
    public Country? At(Vector2 p)
    {
        foreach (var c in Countries)
        {
            if (p.X < c.Min.X || p.Y < c.Min.Y || p.X > c.Max.X || p.Y > c.Max.Y) continue;
            bool inside = false;
            for (int r = 0; r < c.Rings; r++)
            {
                int start = c.RingStarts[r], count = c.RingLength(r);
                for (int i = 0, j = count - 1; i < count; j = i++)
                {
                    var a = c.Points[start + i]; var b = c.Points[start + j];
                    // Even-odd crossing test run over every ring of the country at once. A point
                    // inside a hole crosses one more edge and comes out as outside. The first
                    // condition guarantees a.Y != b.Y, so the division never divides by zero.
                    if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
            }
            if (inside) return c;
        }
        return null;
    }

    /// <summary>The name the shapes give a two-letter country code, or null when none of them has it.</summary>
    public string? CountryName(string code) => code.Length == 0 ? null
        : Countries.FirstOrDefault(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Name;

    public static WorldShapes Load(string file)
    {
        using var fileStream = File.OpenRead(file);
        using var zipped = new GZipStream(fileStream, CompressionMode.Decompress);
        // Strings are length-prefixed UTF-8, matching how the BinaryWriter in Build writes them.
        using var input = new BinaryReader(new BufferedStream(zipped, 1 << 16), System.Text.Encoding.UTF8);
        if (input.ReadUInt32() != Magic || input.ReadUInt16() != Version)
            throw new InvalidDataException("Not a BrariVo world file of this version.");
        var source = input.ReadString();
        // Every count read from the file is range-checked before it sizes an array. A damaged
        // count fails here instead of requesting a huge allocation.
        int count = Bounded(input.ReadInt32(), 1000);
        var countries = new Country[count];
        for (int i = 0; i < count; i++)
        {
            var code = input.ReadString();
            var name = input.ReadString();
            var points = new Vector2[Bounded(input.ReadInt32(), 1_000_000)];
            for (int k = 0; k < points.Length; k++) points[k] = new Vector2(input.ReadSingle(), input.ReadSingle());
            var rings = new int[Bounded(input.ReadInt32(), 10_000)];
            for (int k = 0; k < rings.Length; k++) rings[k] = input.ReadInt32();
            var triangles = new int[Bounded(input.ReadInt32(), 3_000_000)];
            for (int k = 0; k < triangles.Length; k++) triangles[k] = input.ReadInt32();
            var inside = new Vector2(input.ReadSingle(), input.ReadSingle());
            // Checking every triangle and ring index here lets At and the fill index Points
            // without bounds checks. A country must have at least one point, because the bounding
            // box below takes Min and Max over Points.
            if (triangles.Length % 3 != 0
                || triangles.Any(t => t < 0 || t >= points.Length)
                || rings.Any(r => r < 0 || r >= Math.Max(1, points.Length))
                || points.Length == 0)
                throw new InvalidDataException("The world file is damaged.");
            countries[i] = new Country(code, name, points, rings, triangles,
                new Vector2(points.Min(p => p.X), points.Min(p => p.Y)),
                new Vector2(points.Max(p => p.X), points.Max(p => p.Y)),
                inside);
        }
        return new WorldShapes(source, countries);
    }

    private static int Bounded(int n, int max) =>
        n < 0 || n > max ? throw new InvalidDataException("The world file is damaged.") : n;

    /// <summary>Building the file from a GeoJSON outline set (Natural Earth, e.g. admin-0 countries at
    /// 1:50m). Tool-only — the viewer reads the compact file so it never parses GeoJSON at start-up.</summary>
    public static string Build(string geojson, string output, string source)
    {
        using var json = JsonDocument.Parse(File.ReadAllBytes(geojson));
        var built = new List<(Country country, bool earth)>();
        int skipped = 0;
        foreach (var feature in json.RootElement.GetProperty("features").EnumerateArray())
        {
            var props = feature.GetProperty("properties");
            // The code Natural Earth writes where its own code is missing (-99), e.g.
            // France's mainland — the tables recognise them. "-99" itself is no code at all.
            string Prop(string name) => props.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
            // The list pattern accepts exactly two characters; otherwise it falls back to ISO_A2.
            var code = Prop("ISO_A2_EH") is [_, _] ? Prop("ISO_A2_EH") : Prop("ISO_A2");
            // A code that is not two characters long is stored as empty, and the summary does not
            // count it as a code.
            if (code.Length != 2 || code == "-9") code = "";
            // The pattern accepts any NAME of at least one character; an empty or missing NAME
            // falls back to ADMIN.
            var name = Prop("NAME") is [_, ..] ? Prop("NAME") : Prop("ADMIN");
            var geometry = feature.GetProperty("geometry");
            var polygons = geometry.GetProperty("type").GetString() switch
            {
                "Polygon" => new List<JsonElement> { geometry.GetProperty("coordinates") },
                "MultiPolygon" => geometry.GetProperty("coordinates").EnumerateArray().ToList(),
                _ => new List<JsonElement>(),
            };

            var points = new List<Vector2>(); var rings = new List<int>(); var tris = new List<int>();
            bool holed = false;
            foreach (var polygon in polygons)
            {
                int ringIndex = 0;
                foreach (var ring in polygon.EnumerateArray())
                {
                    var ringPoints = ring.EnumerateArray()
                        .Select(c => Project(c[0].GetDouble(), c[1].GetDouble())).ToList();
                    // GeoJSON closes a ring by repeating its first point. That duplicate is
                    // removed so the triangulation does not see a zero-length edge.
                    if (ringPoints.Count > 1 && ringPoints[0] == ringPoints[^1]) ringPoints.RemoveAt(ringPoints.Count - 1);
                    // A ring left with fewer than three points is dropped, but ringIndex still
                    // counts it, so the next ring is treated as an inner ring.
                    if (ringPoints.Count < 3) { ringIndex++; continue; }
                    int start = points.Count;
                    rings.Add(start);
                    points.AddRange(ringPoints);
                    // Only a polygon's first (outer) ring is triangulated. Inner rings still go
                    // into Points and RingStarts, so At sees them as holes, but the fill triangles
                    // cover them.
                    if (ringIndex == 0) foreach (var t in Triangulate(ringPoints)) tris.Add(start + t);
                    else holed = true; // an island inside the shape: drawn as a hole, not with the rest
                    ringIndex++;
                }
            }
            // A feature with no usable outer ring, or an unknown geometry type, is left out and
            // counted in the summary.
            if (points.Count == 0 || tris.Count == 0) { skipped++; continue; }
            built.Add((new Country(code, name, points.ToArray(), rings.ToArray(), tris.ToArray(),
                new Vector2(points.Min(p => p.X), points.Min(p => p.Y)),
                new Vector2(points.Max(p => p.X), points.Max(p => p.Y)),
                Inside(points, tris)), holed));
        }
        // Shapes that have inner rings are written first. The ordering is stable, so all others
        // keep their GeoJSON order. At returns the first country that contains the point, so this
        // order decides which shape wins where two overlap.
        var countries = built.OrderByDescending(b => b.earth).Select(b => b.country).ToArray();
        // The output's folder is created first, because File.Create does not create missing
        // directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        using (var fileStream = File.Create(output))
        using (var zipped = new GZipStream(fileStream, CompressionLevel.SmallestSize))
        using (var output2 = new BinaryWriter(zipped, System.Text.Encoding.UTF8))
        {
            output2.Write(Magic);
            output2.Write(Version);
            output2.Write(source);
            output2.Write(countries.Length);
            foreach (var c in countries)
            {
                output2.Write(c.Code); output2.Write(c.Name);
                output2.Write(c.Points.Length);
                foreach (var p in c.Points) { output2.Write(p.X); output2.Write(p.Y); }
                output2.Write(c.RingStarts.Length);
                foreach (var r in c.RingStarts) output2.Write(r);
                output2.Write(c.Triangles.Length);
                foreach (var t in c.Triangles) output2.Write(t);
                output2.Write(c.Inside.X); output2.Write(c.Inside.Y);
            }
        }
        return $"{source}: {countries.Length} countries ({countries.Count(c => c.Code.Length == 2)} with a code, {skipped} skipped), " +
            $"{countries.Sum(c => c.Points.Length):N0} points, {countries.Sum(c => c.Triangles.Length) / 3:N0} triangles, " +
            $"{new FileInfo(output).Length / 1024.0:0} KB";
    }

    /// <summary>A point within the shape's triangulation, preferring its largest part — for labelling.</summary>
    private static Vector2 Inside(List<Vector2> points, List<int> triangles)
    {
        Vector2 best = points[0]; float bestArea = -1;
        for (int t = 0; t < triangles.Count; t += 3)
        {
            var (a, b, c) = (points[triangles[t]], points[triangles[t + 1]], points[triangles[t + 2]]);
            float area = MathF.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y));
            // The area here is twice the triangle's area, which is enough for comparing. For
            // (0,0), (2,0), (0,2) it is 4, and the label point is the centroid (0.67, 0.67).
            if (area > bestArea) { bestArea = area; best = (a + b + c) / 3; }
        }
        return best;
    }

    /// <summary>Ear clipping over one polygon's ring (no holes), with the orientation test that decides an
    /// ear done in double precision. Quadratic in the ring's length and run once, at build time.</summary>
    public static List<int> Triangulate(IReadOnlyList<Vector2> polygon)
    {
        static double Cross(Vector2 u, Vector2 v, Vector2 w) =>
            (v.X - (double)u.X) * (w.Y - (double)u.Y) - (v.Y - (double)u.Y) * (w.X - (double)u.X);
        static bool Inside(Vector2 x, Vector2 y, Vector2 z, Vector2 p) =>
            Cross(y, z, x) > 0 && Cross(z, p, x) > 0 && Cross(p, y, x) > 0;

        var triangles = new List<int>();
        int n = polygon.Count;
        if (n < 3) return triangles;
        var idx = Enumerable.Range(0, n).ToList();
        double area = 0;
        for (int i = 0, j = n - 1; i < n; j = i++)
            area += (double)polygon[j].X * polygon[i].Y - (double)polygon[i].X * polygon[j].Y;
        // The shoelace sum above is twice the signed area, and it is negative for a clockwise
        // ring. Reversing the indices makes every convex corner give a positive cross product
        // below.
        if (area < 0) idx.Reverse(); // counter-clockwise, whatever the file says

        int guard = 0;
        // Each pass clips at most one vertex. The n * n cap bounds the total work, even for input
        // that never stops clipping.
        while (idx.Count > 3 && guard++ < n * n)
        {
            bool clipped = false;
            for (int t = 0; t < idx.Count; t++)
            {
                int p = idx[(t + idx.Count - 1) % idx.Count], c = idx[t], nx = idx[(t + 1) % idx.Count];
                var (a, b, d) = (polygon[p], polygon[c], polygon[nx]);
                double cp = Cross(a, b, d);
                // A negative cross product means the corner turns against the ring's direction, so
                // it cannot be an ear.
                if (cp < 0) continue; // reflex
                bool ear = true;
                // A degenerate corner (collinear, or a closing ring's zero-length edge) clips too, so a
                // sliver of the outline can never be handed over unfilled. Only a strictly convex corner
                // has to be checked for points of the polygon inside it.
                if (cp > 0) foreach (var k in idx)
                    if (k != p && k != c && k != nx && Inside(polygon[k], a, b, d)) { ear = false; break; }
                if (!ear) continue;
                // A zero cross product removes the vertex without emitting a triangle, because a
                // collinear corner encloses no area.
                if (cp > 0) { triangles.Add(p); triangles.Add(c); triangles.Add(nx); }
                idx.RemoveAt(t);
                clipped = true;
                break;
            }
            if (!clipped) break; // self-intersecting outline — drop to the fallback below
        }
        // The loop always ends with three or more indices left unless a degenerate corner removed
        // one. With exactly three left, the fan below adds that final triangle.
        if (idx.Count < 3) return triangles;
        // Fall back to a fan for whatever is left (collinear vertices).
        for (int t = 1; t + 1 < idx.Count; t++) { triangles.Add(idx[0]); triangles.Add(idx[t]); triangles.Add(idx[t + 1]); }
        return triangles;
    }

    // ---- shared instance ---------------------------------------------------

    private static volatile WorldShapes? shared;
    /// <summary>
    /// The field is volatile, so a reader on another thread sees the instance as soon as the
    /// background task assigns it.
    /// </summary>
    public static WorldShapes? Shared => shared;
    /// <summary>Set when the file is missing or cannot be read, so the map can say which.</summary>
    public static string? LoadError { get; private set; }
    private static int loading;

    /// <summary>Reads the map's shapes in the background, once — the viewer runs without the file too, and
    /// <see cref="Shared"/> is drawn the frame it arrives.</summary>
    public static void LoadShared(string? folder = null)
    {
        // Only the first caller starts the load. The flag is never cleared, so a failed load is
        // not retried.
        if (Interlocked.Exchange(ref loading, 1) == 1) return;
        var file = Path.Combine(folder ?? Path.Combine(AppContext.BaseDirectory, "data"), FileName);
        _ = Task.Run(() =>
        {
            try
            {
                if (File.Exists(file)) shared = Load(file);
                else LoadError = "The world map's shapes are not installed.";
            }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Only read and format failures are caught here. Any other exception ends the task
                // without setting either Shared or LoadError.
                LoadError = "The world map's shapes could not be read: " + e.Message;
            }
        });
    }
}
