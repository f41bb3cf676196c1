namespace BrariVo;

/// <summary>
/// A page cursor no longer fits the order it was read from: the index was read again, its order was made
/// anew, or the cursor does not describe this search. The page is answered again from the start.
/// </summary>
public sealed class SearchOrderExpiredException : Exception
{
    public SearchOrderExpiredException() : base("The search order changed since this page was read.") { }
}
