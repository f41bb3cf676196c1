/*
 * Self-check for WorldShapes that needs no picture and no network. It checks the projection and
 * the triangulation, then builds a world file from a small GeoJSON, reads it back and points at
 * places in it. When a shipped world file exists, it also checks real locations in that file. Each
 * check throws InvalidOperationException at the first failure and otherwise adds to a count, which
 * the final PASS line prints, so a missing shipped file lowers the count rather than failing.
 */
using System.Numerics;

namespace BrariVo;

/// <summary>What the world class relies on proving without picture and without network.</summary>
public static class WorldShapesTests
{
    /// <summary>
    /// runtime must name a folder in which a uniquely named scratch folder can be created; that
    /// folder is removed at the end.
    /// </summary>
    public static void Run(string runtime)
    {
        int checks = 0;
        void Check(bool value, string name)
        {
            if (!value) throw new InvalidOperationException("World shapes: " + name);
            checks++;
        }

        Vector2 east = WorldShapes.Project(180, 0), north = WorldShapes.Project(0, 90);
        // Within a 0.001 tolerance, negating the first argument negates X and negating the second
        // negates Y.
        Check(WorldShapes.Project(0, 0) == Vector2.Zero
            && approx(WorldShapes.Project(-30, 20).X, -WorldShapes.Project(30, 20).X)
            && approx(WorldShapes.Project(30, -20).Y, -WorldShapes.Project(30, 20).Y), "the projection is centred and symmetric");
        Check(east.X > 2.70f && east.X < 2.75f && north.Y > 1.40f && north.Y < 1.45f, $"the projection's edges ({east.X:0.000}, {north.Y:0.000})");
        Check(WorldShapes.Project(10, 40).X < WorldShapes.Project(11, 40).X
            && WorldShapes.Project(10, 40).Y < WorldShapes.Project(10, 41).Y, "east is right and north is up");

        // Triangulation: a square, and an L shape, which is concave.
        var square = new[] { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 2), new Vector2(0, 2) };
        var lShape = new[] { new Vector2(0, 0), new Vector2(3, 0), new Vector2(3, 1), new Vector2(1, 1), new Vector2(1, 3), new Vector2(0, 3) };
        // Results are vertex indices in triples: the square's 4 corners give 2 triangles, 6
        // indices, and the L's 6 corners give 4 triangles, 12 indices.
        List<int> squareTriangles = WorldShapes.Triangulate(square);
        List<int> lTriangles = WorldShapes.Triangulate(lShape);
        List<int> lReversed = WorldShapes.Triangulate(lShape.Reverse().ToArray());     // either winding, same answer
        Check(squareTriangles.Count == 6 && Math.Abs(TriangleArea(square, squareTriangles) - 4) < 1e-9,
            "a square is two triangles covering it");
        // The L covers 3×1 plus 1×2, an area of 5, which its triangles must sum to; the reversed
        // result is measured against the reversed array because its indices point into that.
        Check(lTriangles.Count == 12 && Math.Abs(TriangleArea(lShape, lTriangles) - Area(lShape)) < 1e-9
            && Math.Abs(TriangleArea(lShape.Reverse().ToArray(), lReversed) - Area(lShape)) < 1e-9,
            "an L shape is covered exactly, either way round");

        // The generator, with boundary geometry a countries file can use.
        string directory = Path.Combine(runtime, "world-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(directory);
        try
        {
            string countriesPath = Path.Combine(directory, "countries.geojson");
            string output = Path.Combine(directory, "world.bin");
            // Inner is the square from 4 to 6 that Outer's second ring cuts out of the square from
            // 0 to 10, and Islands is two triangles. Only Inner and Outer end up with a code,
            // hence "2 with a code" below.
            File.WriteAllText(countriesPath, """
                {"type":"FeatureCollection","features":[
                 {"type":"Feature","properties":{"NAME":"Inner","ISO_A2":"-99","ISO_A2_EH":"IN"},"geometry":{"type":"Polygon","coordinates":[[[4,4],[6,4],[6,6],[4,6],[4,4]]]}},
                 {"type":"Feature","properties":{"NAME":"Outer","ISO_A2":"OU","ISO_A2_EH":"OU"},"geometry":{"type":"Polygon","coordinates":[[[0,0],[10,0],[10,10],[0,10],[0,0]],[[4,4],[4,6],[6,6],[6,4],[4,4]]]}},
                 {"type":"Feature","properties":{"NAME":"Islands","ISO_A2":"-99","ISO_A2_EH":"-99"},"geometry":{"type":"MultiPolygon","coordinates":[[[[20,0],[22,0],[22,2],[20,0]]],[[[30,0],[32,0],[32,2],[30,0]]]]}}
                ]}
                """);
            string summary = WorldShapes.Build(countriesPath, output, "test shapes");
            WorldShapes world = WorldShapes.Load(output);
            Check(world.Source == "test shapes" && world.Countries.Length == 3 && summary.Contains("2 with a code", StringComparison.Ordinal), "a built file reads back: " + summary);
            Check(world.Countries[0].Code == "OU" && world.Countries[0].Rings == 2, "a country with a hole comes first, so what sits in the hole draws over it");
            Check(world.Countries.Single(c => c.Name == "Inner").Code == "IN"
                && world.Countries.Single(c => c.Name == "Islands") is { Code: "", Rings: 2 }, "a code missing from ISO_A2 comes from ISO_A2_EH; -99 means none; each island is a ring");
            // (21.8, 0.5) lies inside the island triangle (20,0),(22,0),(22,2) since 0.5 is below
            // 21.8 − 20 = 1.8, and (15, 5) falls between Outer and the islands.
            Check(world.At(WorldShapes.Project(2, 2))?.Code == "OU" && world.At(WorldShapes.Project(5, 5))?.Code == "IN"
                && world.At(WorldShapes.Project(15, 5)) is null && world.At(WorldShapes.Project(21.8f, 0.5))?.Name == "Islands",
                "pointing finds the country, the one in a hole, an island, and nothing at sea");
            Check(world.Countries.All(c => world.At(c.Inside) == c), "each country's inside point is inside it");
        }
        finally
        {
            // Only IOException is swallowed, so a failed cleanup doesn't hide the checks' result,
            // while other exceptions still propagate.
            try { Directory.Delete(directory, true); } catch (IOException) { }
        }

        // The shipped shapes: Natural Earth's 177, and where real places fall.
        string shipped = Path.Combine(AppContext.BaseDirectory, "data", "world.bin");
        if (File.Exists(shipped))
        {
            WorldShapes world = WorldShapes.Load(shipped);
            // At least 170 of the 177 must carry a two-letter code; the others may lack one.
            Check(world.Countries.Length == 177 && world.Countries.Count(c => c.Code.Length == 2) >= 170, "the shipped shapes hold Natural Earth's 177 countries (" + world.Source + ")");
            string CodeAt(float x, float y) => world.At(WorldShapes.Project(x, y))?.Code;
            Check(CodeAt(2.35f, 48.86f) == "FR" && CodeAt(-100, 40) == "US" && CodeAt(139.7f, 35.7f) == "JP"
                && CodeAt(28.2f, -29.6f) == "LS" && CodeAt(25, -28) == "ZA",
                "Paris, Kansas, Tokyo, Lesotho and South Africa land in their countries");
            Check(CodeAt(-30, 30) is null && (CodeAt(170, -45) is null or "NZ"), "the Atlantic is sea");
            // Unlike the check on the generated file, this one holds only countries with a
            // two-letter code to it.
            Check(world.Countries.Where(c => c.Code.Length == 2).All(c => world.At(c.Inside) == c), "every country's inside point is inside it");
        }

        Console.WriteLine($"PASS {checks} world shape checks.");
    }

    internal static bool approx(float a, float b, float tolerance = 0.001f) => Math.Abs(a - b) <= tolerance;

    /// <summary>Unsigned area, by the shoelace.</summary>
    internal static double Area(IReadOnlyList<Vector2> p)
    {
        // Doubles keep the cross products precise. j trails i and starts at the last vertex, so
        // the closing edge is included, and Abs makes either winding positive; the 2×2 square sums
        // to 8, giving 4.
        double sum = 0;
        for (int i = 0, j = p.Count - 1; i < p.Count; j = i++)
            sum += (double)p[j].X * p[i].Y - (double)p[i].X * p[j].Y;
        return Math.Abs(sum) / 2;
    }

    /// <summary>
    /// Reads the index list three at a time and adds up each triangle's shoelace area.
    /// </summary>
    internal static double TriangleArea(IReadOnlyList<Vector2> p, List<int> triangles)
    {
        double sum = 0;
        for (int i = 0; i < triangles.Count; i += 3)
            sum += Area(new[] { p[triangles[i]], p[triangles[i + 1]], p[triangles[i + 2]] });
        return sum;
    }
}
