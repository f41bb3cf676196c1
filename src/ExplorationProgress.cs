/*
 * Two immutable value-equality records pair a folder path with its load state, and a status
 * message with entry counts and coverage.
 */
namespace BrariVo
{
    public sealed record ExplorationFolder(
        string Path, ExplorationLoadState State, string Detail = null);
    public sealed record ExplorationViewStatus(
        string Message, int VisibleEntries, int KnownEntries,
        float Coverage);
}
