namespace BrariVo;

public sealed partial class CompactUi
{
    /// <summary>
    /// The rows a result list shows and what is picked among them. Selection, cursor, anchor and
    /// primary are kept by path, so a refresh that reorders or refills the rows keeps them on the
    /// same items; the layout fields are what the last draw measured.
    /// </summary>
    internal sealed class ResultItems
    {
        public NameHit[] Hits { get; private set; } = [];
        public HashSet<string> Selected { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string Cursor = "", Anchor = "", Primary = "", LastClickPath = "";
        /// <summary>The selected row inspection shows: the primary path's current row.</summary>
        public NameHit? PrimaryHit => Primary.Length == 0 ? null : Hits.FirstOrDefault(hit => hit.Path.Equals(Primary, StringComparison.OrdinalIgnoreCase));
        public string? HoveredPath;
        public DateTime KeyboardUtc;
        public bool PointerLatched, TakeFocus;

        // Layout of the last draw: tiles per row, row pitch, where rows begin, and the scroll
        // kept by the first visible row's path.
        public int Columns = 1;
        public float RowHeight, RowTop, ScrollOffset;
        public int First;
        public string ScrollPath = "";
        public bool Restore;

        // The table's saved columns and the sort they were applied under.
        public uint TableId;
        public nint ColumnContext;
        public int AppliedSortColumn = -1;
        public bool AppliedSortDescending;
        public int CaptureColumns;
        public bool IgnoreInitialSort;

        /// <summary>New rows: what is picked stays picked as long as its path is still shown.</summary>
        public void Replace(ReadOnlySpan<NameHit> hits)
        {
            Hits = hits.ToArray();
            var shown = new HashSet<string>(Hits.Select(hit => hit.Path), StringComparer.OrdinalIgnoreCase);
            Selected.IntersectWith(shown);
            if (!shown.Contains(Cursor)) Cursor = "";
            if (!shown.Contains(Anchor)) Anchor = "";
            if (!shown.Contains(LastClickPath)) LastClickPath = "";
            ReconcilePrimary();
        }

        public void Replace(NameHit[] hits) => Replace(hits.AsSpan());

        /// <summary>Picks a row as the keyboard does: alone, toggled with Ctrl, or a range from the anchor with Shift.</summary>
        public void Select(int index, bool ctrl, bool shift)
        {
            if (index < 0 || index >= Hits.Length) return;
            var path = Hits[index].Path;
            if (shift && IndexOf(Anchor) is var anchor && anchor >= 0)
            {
                if (!ctrl) Selected.Clear();
                for (var i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++) Selected.Add(Hits[i].Path);
                Primary = path;
            }
            else if (ctrl)
            {
                if (Selected.Add(path)) Primary = path;
                else Selected.Remove(path);
                Anchor = path;
            }
            else
            {
                Selected.Clear();
                Selected.Add(path);
                Primary = Anchor = path;
            }
            Cursor = path;
            ReconcilePrimary();
        }

        /// <summary>A pointer click: picks the row like Select, and opens it only when it is the
        /// second click of a double click on the same item, whatever moved under the pointer between.</summary>
        public bool Click(int index, bool ctrl, bool shift, bool doubleClick)
        {
            if (index < 0 || index >= Hits.Length) return false;
            var path = Hits[index].Path;
            var open = doubleClick && !ctrl && !shift && path.Equals(LastClickPath, StringComparison.OrdinalIgnoreCase);
            Select(index, ctrl, shift);
            LastClickPath = path;
            return open;
        }

        /// <summary>Keeps the primary on a selected row: the one picked last while it stays selected,
        /// else the first selected in display order. The cursor alone never makes a row primary.</summary>
        public void ReconcilePrimary()
        {
            if (!Selected.Contains(Primary))
                Primary = Hits.FirstOrDefault(hit => Selected.Contains(hit.Path))?.Path ?? "";
        }

        int IndexOf(string path) => path.Length == 0 ? -1 : Array.FindIndex(Hits, hit => hit.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
    }
}
