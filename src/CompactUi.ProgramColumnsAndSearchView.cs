/*
 * Holds nested UI state for CompactUi: a filter text box, a pointer corner record, the column
 * layout bookkeeping for a program table, and the search panel's state. ProgramColumnState pushes
 * stored columns into Dear ImGui as table ini text in Restore. Each frame, See records which
 * columns the live table has enabled, and Captured counts down after a pointer or key release
 * before reading the saved ini back into columns. Read accepts those columns only when their
 * visibility matches what See recorded.
 */
using System.Numerics;
using ImGuiNET;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    private readonly partial record struct Readout;

    /// <summary>The text box that filters a list, and whether it holds or wants the keyboard.</summary>
    private sealed class FilterInput
    {
        public bool Active;
        public bool Focus;
        public string Text = "";
    }

    /// <summary>A leaf's corner under the pointer: where it sits and which way is inward.</summary>
    private readonly record struct Corner(LayoutNode Leaf, CanvasRect Rect, Vector2 At, Vector2 Inward);

    /// <summary>Everything a program table's column layout was last applied for.</summary>
    internal readonly record struct ProgramColumnKey(nint Context, uint Table, ProgramColumn[] Columns, FilterField Field, bool Descending, float Scale, float FontSize);

    /// <summary>Applies stored program columns to the table and reads back what the user changed.</summary>
    internal sealed class ProgramColumnState
    {
        /// <summary>Frames to wait after a release before the table's settings are read back.</summary>
        private const int Settle = 3;

        /// <summary>
        /// Key of the last layout loaded; default means nothing is applied yet, which makes Read
        /// return null and the next Restore reload.
        /// </summary>
        public ProgramColumnKey Applied;

        /// <summary>
        /// Frames left before Captured reads the settings back; 0 means no read is pending.
        /// </summary>
        private int capture;

        /// <summary>
        /// Result of the previous See, so a read starts only when a difference first appears.
        /// </summary>
        private bool differs;

        public ProgramColumn[] Restore(string table, ProgramColumn[] stored, FilterField sort, bool descending, float scale)
        {
            // The table name's ImGui ID, the context and the font size are part of the key, so a
            // change to any of them, or to scale, forces a reload.
            var key = new ProgramColumnKey(ImGui.GetCurrentContext(), ImGui.GetID(table), stored, sort, descending, scale, ImGui.GetFontSize());
            if (Applied == key)
            {
                // Unchanged since last time: nothing is loaded and nothing is captured.
                return null;
            }
            // Table, Field and Descending are copied from the new key, so a read-back happens only
            // when context, stored array, scale and font size are unchanged, with arrays comparing
            // by reference. The read uses Applied.Field because the table was laid out for that
            // sort. For example, if only the sort moves to another field, the user's current
            // layout is kept and rebuilt for the new sort.
            var captured = (Applied with { Table = key.Table, Field = sort, Descending = descending }) == key ? Read(stored, Applied.Field) : null;
            if (captured != null)
            {
                // Captured columns replace stored both in the key and in what is loaded.
                key = key with { Columns = stored = captured };
            }
            Applied = key;
            var settings = ProgramColumnSettings(ProgramColumn.Effective(stored, sort), sort, descending, scale);
            // Dear ImGui's table ini section header is [Table][0xID,count], with count taken from
            // ProgramColumn.Keys.Length. Invariant formatting keeps RefScale's decimal separator a
            // dot in any culture.
            ImGui.LoadIniSettingsFromMemory(FormattableString.Invariant($"[Table][0x{key.Table:X8},{ProgramColumn.Keys.Length}]\nRefScale={key.FontSize}\n{settings}\n"));
            // Non-null only when the user's changes were folded in, so the caller can store them.
            return captured;
        }

        public void See(ProgramColumn[] stored, FilterField sort)
        {
            var differing = false;
            // Fills Shown from the IsEnabled flag of every column of the current ImGui table, so
            // it must be called while that table is current.
            for (var i = 0; i < Shown.Length; i++)
            {
                Shown[i] = ImGui.TableGetColumnFlags(i).HasFlag(ImGuiTableColumnFlags.IsEnabled);
                differing |= Shown[i] != ProgramColumn.ShowsColumn(stored, sort, i);
            }
            // Setting 1 makes the next Captured call read at once; this happens only on the frame
            // a difference appears and when no countdown is already running.
            if (differing && !differs && capture == 0)
            {
                capture = 1;
            }
            differs = differing;
        }

        public ProgramColumn[] Captured(ProgramColumn[] stored, FilterField sort)
        {
            if (ImGui.IsMouseReleased(ImGuiMouseButton.Left) || ImGui.IsKeyReleased(ImGuiKey.Enter) || ImGui.IsKeyReleased(ImGuiKey.KeypadEnter) || ImGui.IsKeyReleased(ImGuiKey.Space))
            {
                // Each release restarts the wait. With Settle at 3, the following calls count down
                // to 2, then 1, and the third call reads, unless another release comes first.
                capture = Settle;
                return null;
            }
            // A read happens when the count reaches 0. It stays 0 afterwards, so a failed read is
            // not retried until See or a release starts a new countdown.
            if (capture <= 0 || --capture > 0)
            {
                return null;
            }
            var columns = Read(stored, sort);
            if (columns == null)
            {
                return null;
            }
            // If visibility changed, Applied is cleared so the next Restore reloads the layout.
            // Otherwise only Columns is updated, so passing the returned array back to Restore
            // matches Applied and skips the reload.
            Applied = ProgramColumn.Shows(columns, sort) != ProgramColumn.Shows(stored, sort)
                ? default
                : Applied with { Columns = columns };
            return columns;
        }

        private ProgramColumn[] Read(ProgramColumn[] stored, FilterField sort)
        {
            if (Applied == default(ProgramColumnKey))
            {
                return null;
            }
            // Parsed from the full ini text ImGui would save, for the applied table, scale and
            // font size.
            var columns = CapturedProgramColumns(ImGui.SaveIniSettingsToMemory(), Applied.Table, stored, sort, Applied.Scale, Applied.FontSize);
            if (columns == null)
            {
                return null;
            }
            // Rejects a read whose visibility disagrees with the live flags that See stored in
            // Shown.
            for (var i = 0; i < Shown.Length; i++)
            {
                if (Shown[i] != ProgramColumn.ShowsColumn(columns, sort, i))
                {
                    return null;
                }
            }
            return columns;
        }

        /// <summary>
        /// One entry per ProgramColumn.Keys, indexed like the table's columns.
        /// </summary>
        public readonly bool[] Shown = new bool[ProgramColumn.Keys.Length];
    }

    /// <summary>The search panel's input, pending request and latest answer.</summary>
    internal sealed class SearchView
    {
        public SearchDefinition DateInputsFor;
        public SearchDefinition EvaluatedDefinition;
        public FilesLocation SavedLocation;
        public bool PointerHeld;
        public SearchDefinition AnsweredDefinition;
        public int Offset;
        public SearchRequest Evaluation;
        public SearchRequest Asked;
        public SearchRequest PreparedFor;
        public NameResults Result;
        public CancellationTokenSource Pending;
        public DateTime Updated;
        public DateTime RefreshAt;
        public DateTime NoticeUntilUtc;
        public long Generation;
        public int FieldGeneration;
        public bool CaretToEnd;
        internal bool FieldActive;
        public int FolderEditRevision;
        public int ClassifiedFolderRevision;
        public bool FolderEditWhole;
        public Task<QueryFolderRewrite> FolderClassification;
        public string ScopeBase;
        public string ScopeFolder;
        public bool ScopeTyped;

        public string Text
        {
            // Setting replaces Definition with a copy that differs only in Query.
            get => Definition.Query;
            set => Definition = Definition with { Query = value };
        }

        /// <summary>
        /// The query starts empty.
        /// </summary>
        public SearchDefinition Definition = new SearchDefinition("", null, true, SearchKind.Both, SearchDateMode.Any, null, null, SearchSort.Modified, true);
        public string Error = "";
        public string ControlError = "";
        public string FromInput = "";
        public string ThroughInput = "";
        public readonly ResultItems Items = new ResultItems();
        public readonly SearchExecution Execution = new SearchExecution();
        public readonly SearchRerunGate Rerun = new SearchRerunGate(null);
        public readonly SearchAnswerHold<QueryAnswer> Held = new SearchAnswerHold<QueryAnswer>();
        public bool Focus = true;
        /// <summary>
        /// A new 32-digit hex id without hyphens for each SearchView.
        /// </summary>
        public readonly string ClientId = Guid.NewGuid().ToString("N");
        public string ObservedRevision = "";
        public string AttemptServiceIdentity = "";
        public string Notice = "";
        /// <summary>
        /// NaN until set; NaN compares unequal to every number, itself included.
        /// </summary>
        public double AnsweredMs = double.NaN;
        public int HeaderFieldFrame = -1;
        /// <summary>
        /// Holds a single null character, so it never equals the empty query that Definition starts
        /// with.
        /// </summary>
        public string ScopeQuery = "\0";
    }

    /// <summary>One search answer together with the request and definition it was asked for.</summary>
    internal sealed record QueryAnswer(NameResults Result, SearchRequest Request, bool ResetPaging, SearchDefinition Definition, bool Quiet, double AnsweredMs, long Generation);

    /// <summary>A query's folder rewritten in quoted form, valid only for the text and revision it was made from.</summary>
    internal readonly partial record struct QueryFolderRewrite(string Text, int Revision, string Quoted)
    {
        /// <summary>
        /// For example, a rewrite made for revision 4 returns null when asked for revision 5, or
        /// for the same revision with different text.
        /// </summary>
        internal string For(string text, int revision) =>
            Revision == revision && Text == text ? Quoted : null;
    }
}
