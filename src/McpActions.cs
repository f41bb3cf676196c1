namespace BrariVo;

/// <summary>
/// What a window does with a tool call that reached it over the link: the window's interface
/// answers it as its own, on the window's thread.
/// </summary>
internal static class McpActions
{
    /// <summary>
    /// Answers one request in the window; a panel read or a question to the user answers with the
    /// task that settles it, which the link awaits off the window's thread.
    /// </summary>
    internal static object Run((CompactUi Ui, Action<string> Focus) session, McpLink.Request request) =>
        session.Ui.McpAnswer(request.Client, request.Tool, request.Arguments, session.Focus);
}
