namespace BrariVo;

/// <summary>
/// A search the index could not answer, with the outcome the service gave it. It is an
/// InvalidOperationException, so the paths that show a failed search take it as one; Retryable
/// says whether asking again shortly may succeed.
/// </summary>
public sealed class SearchRequestException(string message, SearchOutcome outcome, bool retryable)
    : InvalidOperationException(message)
{
    public SearchOutcome Outcome { get; } = outcome;
    public bool Retryable { get; } = retryable;
}
