namespace BrariVo;

public static class RecipeEvaluation
{
    // Snapshot sources are evaluated off the UI thread; disk queries go through the
    // scans and are trimmed to what the view can show.
    public static async Task<RecipeResult> EvaluateAsync(Recipe recipe, string[] uses, RecipeData snapshots,
        ScanRecipes scans, RecipeQueryContext context, string filter = "",
        CancellationToken cancellation = default)
    {
        // Sources without a disk query, including unknown names, run in memory from snapshots.
        if (RecipeVocabulary.Source(recipe.Source)?.DiskQuery != true)
            return await Task.Run(() => RecipeRunner.Run(recipe,
                RecipeSources.Build(recipe.Source, uses, snapshots), snapshots.Now, filter), cancellation).ConfigureAwait(false);
        var result = await scans.EvaluateAsync(recipe, context, filter, cancellation).ConfigureAwait(false);
        // Row caps per view: bars 50, graph 8, readout 6, anything else 1000, applied after the
        // scan so totals come from the full result.
        var keep = recipe.View.Kind is "bars" ? 50 : recipe.View.Kind is "graph" ? 8 :
            recipe.View.Kind is "readout" ? 6 : 1000;
        return result with { Table = result.Table with { Rows = result.Table.Rows.Take(keep).ToArray() } };
    }
}
