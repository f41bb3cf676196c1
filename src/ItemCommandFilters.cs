namespace BrariVo;

/// <summary>
/// Per-item filter synthesis, so that every caller maps a SceneItem to the same FilterClause shape.
/// </summary>
public static class ItemCommandFilters
{
    /// <summary>
    /// The FilterClause for one scene item (exclude when <paramref name="exclude"/> is set), or
    /// null for a compound group. A single connection/process keys off its own id, a network
    /// group off its endpoint, a real executable group off its path, a directory off its Path
    /// with the prefix operator, and a lone file off its Path.
    /// </summary>
    public static FilterClause? ForItem(SceneItem item, bool exclude = false)
    {
        if (item.IsNetwork)
        {
            var ep = item.EndpointKey;
            // An empty or "overflow" endpoint has no endpoint to key on, so a single connection
            // falls back to its own key and a group of them yields no clause.
            if (ep == null || ep.Length == 0 || ep == "overflow") return item.IsGroup ? null :
                new FilterClause(FilterField.ConnectionKey, FilterOperator.Equals, [item.Key], exclude);
            return new FilterClause(FilterField.EndpointKey, FilterOperator.Equals, [ep], exclude);
        }
        if (item.IsProcess)
        {
            // Only a group whose Path is a full path keys on the executable; any other group
            // cannot be expressed as one clause.
            if (item.IsGroup && Path.IsPathFullyQualified(item.Path))
                return new FilterClause(FilterField.ExecutablePath, FilterOperator.Equals, [item.Path], exclude);
            return item.IsGroup ? null :
                new FilterClause(FilterField.ProcessKey, FilterOperator.Equals, [item.Key], exclude);
        }
        // Directories match everything beneath them through the prefix operator, so excluding one
        // excludes its whole subtree.
        return new FilterClause(FilterField.Path, item.IsDirectory ? FilterOperator.Under : FilterOperator.Equals,
            [item.Path], exclude);
    }
}
