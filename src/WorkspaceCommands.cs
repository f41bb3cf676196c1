/*
 * Pairs the Rename and Remove workspace commands with their user-facing labels.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

internal static class WorkspaceCommands {
    internal static readonly (WorkspaceCommand Command, string Label)[] Launcher = {
        (WorkspaceCommand.Rename, "Rename"), (WorkspaceCommand.Remove, "Remove from list")
    };
}
