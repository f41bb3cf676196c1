/*
 * Defines small record and struct types nested in CompactUi for lamps, toolbar fit, transfers,
 * links, columns and ports. Most only carry values, and FilesToolbarFit adds hand-written
 * equality. IndexedItemView is the only one with real behavior. It keeps its Items selection in
 * step with an outside selection key by finding the first Source entry whose identity matches and
 * selecting that index, or clearing the cursor fields when none does.
 */
using System.Numerics;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>One LED lamp: a round colored dot, a label, and the live value.</summary>
    internal readonly record struct Lamp(string Id, string Label, string Value, bool Lit, Vector4 Color, string Tip, Action Act, string Short = "")
    {
        /// <summary>
        /// A non-empty Short replaces the composed text; for example, Value "3" and Label "errors"
        /// give "3 errors".
        /// </summary>
        public string Text => Short.Length > 0 ? Short : Value + " " + Label;
    }

    internal readonly partial struct FilesToolbarFit : IEquatable<FilesToolbarFit>
    {
        public override int GetHashCode()
        {
            unchecked
            {
                // The four fields are folded with a multiply-and-add chain, and unchecked lets the
                // products wrap instead of throwing in a checked context.
                return ((edit.GetHashCode() * -1521134295 + viewSort.GetHashCode()) * -1521134295 + places.GetHashCode()) * -1521134295 + chip.GetHashCode();
            }
        }

        public override bool Equals(object obj) => obj is FilesToolbarFit other && Equals(other);

        /// <summary>
        /// Chip uses float.Equals rather than ==, so two NaN chips count as equal, which keeps
        /// equal values hashing alike.
        /// </summary>
        public bool Equals(FilesToolbarFit other) =>
            edit == other.edit && viewSort == other.viewSort && places == other.places && chip.Equals(other.chip);

        public void Deconstruct(out bool Edit, out bool ViewSort, out bool Places, out float Chip)
        {
            Edit = this.Edit;
            ViewSort = this.ViewSort;
            Places = this.Places;
            Chip = this.Chip;
        }
    }

    private sealed record FilesTransferChoice(string WorkspaceId, string PanelId, string[] Paths, bool Move);

    internal sealed class IndexedItemView
    {
        public IReadOnlyList<DiskEntry> Source;
        public string LastObservedSelectionKey;
        private bool observingMap;

        /// <summary>
        /// An inactive call only records the key, so the next active call counts as entering and
        /// reselects even if the key is unchanged. While active, a repeated key returns early and
        /// leaves Items as it is.
        /// </summary>
        public void ObserveMapSelection(string selectionKey, bool active, Func<DiskEntry, string> identity)
        {
            bool entering = active && !observingMap;
            observingMap = active;
            if (!active)
            {
                LastObservedSelectionKey = selectionKey;
                return;
            }
            if (!entering && LastObservedSelectionKey == selectionKey) return;
            LastObservedSelectionKey = selectionKey;
            // Clearing first means a key with no match leaves nothing selected.
            Items.Selected.Clear();
            int found = -1;
            if (Source != null)
            {
                for (int i = 0; i < Source.Count; i++)
                {
                    // Only the first matching entry is selected.
                    if (identity(Source[i]) == selectionKey)
                    {
                        found = i;
                        break;
                    }
                }
            }
            if (found >= 0)
            {
                Items.Select(found, false, false);
                return;
            }
            // When nothing matches or Source is null, the cursor, anchor and primary are all reset
            // to empty strings.
            Items.Cursor = Items.Anchor = Items.Primary = "";
        }

        public readonly ResultItems Items = new();
    }

    private sealed record ItemZoomAnchor(int Index, float Fraction, float PointerY);

    public readonly record struct LinkRef(string Key = "", string Alt = null, string Path = null, string Exe = null, bool ExeWide = false, bool Folder = false, string Owner = null);

    private readonly record struct ListColumn(string Title, float Width = 0f, bool Numeric = false, string Tip = "");

    private readonly partial struct PortRow : IEquatable<PortRow>
    {
        public PortRow(string ProcessKey, string Program, string Executable, int Pid, string Protocol, string Address, int Port, bool Reachable, DateTime Since)
        {
            this.ProcessKey = ProcessKey;
            this.Program = Program;
            this.Executable = Executable;
            this.Pid = Pid;
            this.Protocol = Protocol;
            this.Address = Address;
            this.Port = Port;
            this.Reachable = Reachable;
            this.Since = Since;
        }

        public string ProcessKey { get; init; }
        public string Program { get; init; }
        public string Executable { get; init; }
        public int Pid { get; init; }
        public string Protocol { get; init; }
        public string Address { get; init; }
        public int Port { get; init; }
        public bool Reachable { get; init; }
        public DateTime Since { get; init; }
    }
}
