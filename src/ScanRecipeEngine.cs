using Microsoft.Data.Sqlite;

namespace BrariVo;

/// <summary>
/// Runs one scan recipe against the scan that covers its folder: the live source when one holds
/// the folder, otherwise the best saved snapshot. A folder no scan covers answers "missing"; a
/// scan that cannot be read answers "error" without naming its cache file.
/// </summary>
internal static class ScanRecipeEngine
{
    /// <summary>
    /// <paramref name="allow_cache"/> says whether the caller takes a result the engine kept from
    /// an earlier run. The engine keeps none, so every call runs the query; the scheduler keeps
    /// its own prepared results and passes false.
    /// </summary>
    internal static RecipeResult Evaluate(ScanCatalog catalog, Recipe recipe, RecipeQueryContext context, string filter,
        CancellationToken cancellation, bool allow_cache = false)
    {
        cancellation.ThrowIfCancellationRequested();
        string folder = context.Folder;
        var scan = folder.Length == 0 ? null : catalog.Resolve(folder);
        if (scan is null)
            return new RecipeResult(new RecipeTable([], [], ["No scan covers this folder. Open it in a map to scan it."]), null, [],
                new RecipeCoverage("missing", folder, "", null, DateTime.UtcNow, true));
        try
        {
            return ScanRecipeQuery.Run(recipe, filter ?? "", folder, scan, cancellation);
        }
        catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException)
        {
            return new RecipeResult(new RecipeTable([], [], ["The covering scan could not be read. Scan the folder again to query it."]), null, [],
                new RecipeCoverage("error", folder, scan.Root, scan.Written, DateTime.UtcNow, true, false, scan.Generation, scan.Revision, scan.Phase));
        }
    }

    /// <summary>
    /// What a result was read from: the kind of scan, its root and its place in time (a live
    /// source's generation and revision, a saved snapshot's write time). A kept result stands only
    /// while the covering scan still has the same identity.
    /// </summary>
    internal static (string Origin, string Revision) Identity(ScanRead scan) =>
        Identity(scan.Live ? "live" : "saved", scan.Root, scan.Generation, scan.Revision, scan.Written);

    internal static (string Origin, string Revision) Identity(RecipeCoverage coverage) =>
        Identity(coverage.Availability, coverage.Root, coverage.Generation, coverage.Revision, coverage.AsOfUtc ?? DateTime.MinValue);

    private static (string Origin, string Revision) Identity(string availability, string root, long generation, long revision, DateTime written) =>
        (availability + ":" + root.ToUpperInvariant(),
         availability == "live" ? generation + ":" + revision : written.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
