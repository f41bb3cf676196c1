/*
 * Small static helpers that read one field from a panel, process, flow or recipe row, test a
 * simple condition, or reshape a tuple, so each can be passed as a delegate. ProbePath reports
 * file-system errors as a failed probe rather than throwing, and RowKey derives a string key from
 * whichever item type a recipe row holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrariVo
{
    public sealed partial class CompactUi : IDisposable
    {
        // Shared selectors and small callbacks used by the list, panel and
        // report code.
        private static partial class Selectors
        {
            /// <summary>
            /// Only the second element is tested, so a pair with a non-empty first item still
            /// matches.
            /// </summary>
            internal static bool HasEmptyValue((string, string) c) =>
                c.Item2.Length == 0;

            /// <summary>
            /// Keeps both strings in order and adds a false flag; AsChecked below does the same
            /// with true.
            /// </summary>
            internal static (string, string, bool) AsUnchecked((string, string) c) =>
                (c.Item1, c.Item2, false);

            internal static (string, string, bool) AsChecked((string, string) c) =>
                (c.Item1, c.Item2, true);

            // (path, is a folder, could be read)
            internal static (string, bool, bool) ProbePath(string path)
            {
                // Only IO, access and argument errors are caught here; any other exception still
                // propagates to the caller.
                try
                {
                    // Attributes combine as bit flags, so a hidden folder (Hidden | Directory)
                    // still counts as a folder.
                    return (path, (File.GetAttributes(path) & FileAttributes.Directory) != 0, true);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                {
                    // An unreadable or missing path reads as not a folder, with the third flag
                    // false.
                    return (path, false, false);
                }
            }

            internal static string PanelId(PanelState p) => p.Id;

            internal static IEnumerable<PanelState> Panels(WorkspaceTab t) => t.Panels;

            internal static bool IsFilesPanel(PanelState p) => p.Kind == PanelKind.Files;

            internal static string ClosedFolderPanelId(ClosedFolderState c) => c.Layout.Panel.Id;

            internal static string DiskPath(DiskEntry e) => e.Path;

            internal static bool IsListPanel(PanelState p) => p.Kind == PanelKind.List;

            internal static bool IsPerformancePanel(PanelState p) => p.Kind == PanelKind.Performance;

            /// <summary>
            /// Path.GetExtension keeps the leading dot, so "tool.exe" is looked up as ".exe", and a
            /// path with no extension as an empty string.
            /// </summary>
            internal static bool IsRunnable(string p) =>
                Runnable.Contains(Path.GetExtension(p));

            internal static IEnumerable<string> RecycledPaths(FileHistory.Recycled r) => r.Paths;

            /// <summary>
            /// A process counts as running while no exit time has been recorded.
            /// </summary>
            internal static bool IsRunning(ProcessEntity p) => !p.ExitedUtc.HasValue;

            internal static void EndProcess(ProcessEntity p, bool withTree) =>
                ShellActions.End(p.Pid, p.StartedUtc, p.StartTimeEstimated, withTree);

            internal static IEnumerable<string> FamilyMemberKeys(FamilyNode n) => n.MemberKeys;

            internal static bool IsNonEmpty(string path) => path.Length > 0;

            internal static FolderUseEntry CopyEntry(FolderUseEntry entry) => entry.Copy();

            internal static IEnumerable<ProcessEntity> FoldMembers(ProgramFold f) => f.Members;

            internal static DateTime? ObservedUtc(ProcessEntity p) => p.ObservedUtc;

            internal static string ProcessKey(ProcessEntity p) => p.Key;

            internal static string FlowKey(NetworkFlow f) => f.Key;

            /// <summary>
            /// For example, Where "Step 2" and Message "missing input" give "Step 2: missing
            /// input".
            /// </summary>
            internal static string ProblemText(RecipeProblem p) => p.Where + ": " + p.Message;

            internal static object[] McpRow(object[] row) =>
                row.Select<object, object>(McpCell).ToArray();

            internal static object[] RowCells(RecipeRow r) => r.Cells;

            internal static string RowKey(RecipeRow r)
            {
                // Disk items build their key from root, the process-paths-only flag and entry id,
                // so one entry seen under different settings gets different keys. Any other item
                // type returns null.
                switch (r.Item)
                {
                    case RecipeDiskItem disk:
                        return EntityIdentity.Disk(disk.Root, disk.ProcessPathsOnly, disk.Entry.Id).Value;
                    case ProcessEntity process:
                        return process.Key;
                    case NetworkFlow flow:
                        return flow.Key;
                    default:
                        return null;
                }
            }
        }
    }
}
