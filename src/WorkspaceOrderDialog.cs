/*
 * Shows saved workspaces as rows with check marks in an owner-drawn list. The user reorders them
 * by dragging, by the buttons or by Alt+Up/Down, ticks which ones are shown, and stages renames
 * and removals. The dialog itself writes nothing back: after it closes, the caller reads Order,
 * Hidden, RemovedIds and Renames. Each list item is a Row, and the list's item order is the result
 * order. SelectOnly and UpdateButtons keep the buttons' enabled state in step with the selection,
 * and the ForExercise members drive the same code paths a user does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ImGuiNET;
using BrariVo;

namespace BrariVo;

sealed class WorkspaceOrderDialog : Form
{
    /// <summary>
    /// MouseDown uses this width to hit-test the check box and DrawRow uses it to offset the text,
    /// so changing it moves both.
    /// </summary>
    const int CheckColumn = 24;  // x where a row's name starts
    /// <summary>
    /// A private data format, so DragOver accepts only drags that carry a row id from this dialog.
    /// </summary>
    const string DragFormat = "BrariVo.SavedWorkspaceOrder";

    // Where the last mouse-down landed. Later mouse moves are checked against this point
    // to tell a click from a drag.
    Point pressed;
    string dragId;                                  // the pressed row, not yet dragged

    /// <summary>
    /// Rows in their current list order; removed rows are already absent.
    /// </summary>
    internal string[] Order => list.Items.Cast<Row>().Select(row => row.Id).ToArray();

    /// <summary>
    /// Ids of unticked rows, in list order.
    /// </summary>
    internal string[] Hidden => list.Items.Cast<Row>().Where(row => !row.Shown).Select(row => row.Id).ToArray();

    // The workspaces this dialog removed, for the caller to remove from the saved state.
    readonly List<string> removed = [];
    internal string[] RemovedIds => removed.ToArray();

    /// <summary>
    /// Staged renames from id to new name; a second rename of the same id replaces the first.
    /// </summary>
    readonly Dictionary<string, string> renames = new(StringComparer.Ordinal);
    internal IReadOnlyDictionary<string, string> Renames => renames;
    /// <summary>
    /// Gets the current name and returns the new one, or null to cancel; while unset,
    /// RenameSelected does nothing.
    /// </summary>
    internal Func<string, string> AskName { get; set; }

    protected override void Dispose(bool disposing)
    {
        // The tooltip component is not in Controls, so it is disposed here.
        if (disposing) tips.Dispose();
        base.Dispose(disposing);
    }

    readonly ListBox list = new()
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        AllowDrop = true,
        DrawMode = DrawMode.OwnerDrawFixed,
        HorizontalScrollbar = true,
        SelectionMode = SelectionMode.MultiExtended,
    };
    readonly Button up = new() { Text = "Move up", AutoSize = true };
    readonly Button down = new() { Text = "Move down", AutoSize = true };
    readonly Button rename = new() { Text = "Rename", AutoSize = true };
    readonly Button remove = new() { Text = "Remove", AutoSize = true };
    readonly ToolTip tips = new();
    readonly Button apply = new() { Text = "Apply", AutoSize = true, DialogResult = DialogResult.OK };
    readonly Button cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

    internal WorkspaceOrderDialog(IEnumerable<WorkspaceTab> workspaces, IEnumerable<string> hidden = null)
    {
        Text = "Customize list";
        Size = new Size(440, 460);
        MinimumSize = new Size(340, 260);
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.AddRange([up, down, rename, remove, apply, cancel]);
        tips.SetToolTip(remove, "Take the selected workspaces out of the launcher when you click Apply. Windows that have them open keep them as unsaved tabs. [Delete]");
        tips.SetToolTip(rename, "Rename the selected workspace. [F2]");

        var help = new Label
        {
            Dock = DockStyle.Top,
            Height = 78,
            Padding = new Padding(8),
            Text = "Tick the workspaces the Win+S list shows (Space ticks the selected ones). Drag them into order, or use Move up and Move down. An unticked workspace stays saved and still opens from its window. Remove (Delete) and Rename (F2) take effect when you click Apply. Open window tabs keep their own order.",
        };
        Controls.Add(list);
        Controls.Add(buttons);
        Controls.Add(help);
        AcceptButton = apply;
        CancelButton = cancel;

        // Despite its name, this set holds the hidden ids; null or empty ids are skipped, and a
        // null argument leaves every row ticked. With hidden ["b"], row b starts unticked.
        var shown = new HashSet<string>(hidden?.Where(id => !string.IsNullOrEmpty(id)) ?? [], StringComparer.Ordinal);
        foreach (var tab in workspaces) list.Items.Add(new Row(tab.Id, tab.Name) { Shown = !shown.Contains(tab.Id) });

        // Rows are at least 20 pixels high, because DrawRow centers the check glyph vertically
        // inside each row.
        list.ItemHeight = Math.Max(list.ItemHeight, 20);
        list.DrawItem += DrawRow;

        if (list.Items.Count > 0) SelectOnly(0);

        up.Click += (_, _) => MoveSelected(-1);
        down.Click += (_, _) => MoveSelected(1);
        remove.Click += (_, _) => RemoveSelected();
        rename.Click += (_, _) => RenameSelected();
        list.SelectedIndexChanged += (_, _) => UpdateButtons();
        // SuppressKeyPress stops the ListBox from also handling the key; plain arrows still move
        // the selection, while Alt+arrows move the row.
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete)
            {
                RemoveSelected();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Space)
            {
                ToggleSelected();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.F2)
            {
                RenameSelected();
                e.SuppressKeyPress = true;
            }
            else if (e.Alt && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
            {
                MoveSelected(e.KeyCode == Keys.Up ? -1 : 1);
                e.SuppressKeyPress = true;
            }
        };

        // A drag begins when the button moves from where it went down, not at the press.
        list.MouseDown += (_, e) =>
        {
            pressed = e.Location;
            var row = list.IndexFromPoint(e.Location);
            // A left press in the check column toggles that row and disarms dragging; a left press
            // elsewhere on a row arms a drag with that row's id.
            if (e.Button == MouseButtons.Left && row >= 0 && e.X < CheckColumn)
            {
                Toggle(row);
                dragId = null;
            }
            else
                dragId = e.Button == MouseButtons.Left && row >= 0 ? ((Row)list.Items[row]).Id : null;
        };
        list.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || dragId is null) return;
            // Movement that stays inside the system drag rectangle counts as a click. With a 4x4
            // drag size, a 3-pixel move starts no drag.
            if (Math.Abs(e.X - pressed.X) < SystemInformation.DragSize.Width
                && Math.Abs(e.Y - pressed.Y) < SystemInformation.DragSize.Height) return;
            // dragId is cleared before DoDragDrop, so one press starts at most one drag.
            var id = dragId; dragId = null;
            list.DoDragDrop(new DataObject(DragFormat, id), DragDropEffects.Move);
        };
        list.DragOver += (_, e) => e.Effect = e.Data?.GetDataPresent(DragFormat) == true
            ? DragDropEffects.Move
            : DragDropEffects.None;
        list.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DragFormat) is not string id) return;
            // Drag event coordinates are in screen space.
            var at = list.PointToClient(new Point(e.X, e.Y));
            var target = list.IndexFromPoint(at);
            // Dropping below the last row appends; below a row's middle inserts after it.
            if (target < 0) target = list.Items.Count;
            else if (at.Y > list.GetItemRectangle(target).Top + list.ItemHeight / 2) target++;
            // The dragged row is looked up by id rather than by index; an id no longer in the list
            // ends the drop.
            var from = list.Items.Cast<Row>().ToList().FindIndex(row => row.Id == id);
            if (from < 0) return;
            // Example: dragging row 1 below the middle of row 3 gives target 4; once row 1 is
            // removed, index 3 places it right after the former row 3.
            if (from < target) target--;     // the row leaves before it lands
            var moved = list.Items[from];
            list.Items.RemoveAt(from);
            list.Items.Insert(Math.Clamp(target, 0, list.Items.Count), moved);
            SelectOnly(list.Items.IndexOf(moved));
        };
        UpdateButtons();
    }
    void Toggle(int index)
    {
        var row = (Row)list.Items[index];
        row.Shown = !row.Shown;
        list.Invalidate();
    }
    void ToggleSelected()
    {
        if (list.SelectedItems.Count == 0) return;
        // The new state is the opposite of the first selected row's state, applied to every
        // selected row. If the first row is ticked and the second is not, both end up unticked.
        var shown = !((Row)list.SelectedItems[0]).Shown;
        // The indices are copied before the loop writes to the rows.
        foreach (var index in list.SelectedIndices.Cast<int>().ToArray()) ((Row)list.Items[index]).Shown = shown;
        list.Invalidate();
        UpdateButtons();
    }
    void DrawRow(object sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        if (e.Index < 0 || e.Index >= list.Items.Count) return;
        var row = (Row)list.Items[e.Index];
        var glyph = CheckBoxRenderer.GetGlyphSize(e.Graphics, CheckBoxState.CheckedNormal);
        var mark = new Point(e.Bounds.Left + 5, e.Bounds.Top + (e.Bounds.Height - glyph.Height) / 2);
        CheckBoxRenderer.DrawCheckBox(e.Graphics, mark, row.Shown ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal);
        // Selected rows keep the selection text color; unticked, unselected rows are drawn grey.
        var color = (e.State & DrawItemState.Selected) != 0 ? e.ForeColor : row.Shown ? e.ForeColor : SystemColors.GrayText;
        // NoPrefix makes an ampersand in a name show literally instead of as a mnemonic.
        TextRenderer.DrawText(e.Graphics, row.Name, e.Font, new Rectangle(e.Bounds.Left + CheckColumn, e.Bounds.Top, e.Bounds.Width - CheckColumn, e.Bounds.Height), color, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        e.DrawFocusRectangle();
    }
    internal void RemoveSelected()
    {
        var selected = list.SelectedItems.Cast<Row>().ToArray();
        if (selected.Length == 0) return;
        // The first selected index is captured before removal so the selection can stay in place.
        // With 5 rows and rows 3 and 4 removed, 3 rows remain and index 2 is selected.
        var at = list.SelectedIndices[0];
        foreach (var row in selected)
        {
            list.Items.Remove(row);
            removed.Add(row.Id);
            // A renamed workspace that is then removed is removed; the rename dies with it.
            renames.Remove(row.Id);
        }
        if (list.Items.Count > 0) SelectOnly(Math.Min(at, list.Items.Count - 1));
        UpdateButtons();
    }
    void RenameSelected()
    {
        // Renaming needs exactly one selected row.
        if (list.SelectedItems.Count != 1 || AskName is null) return;
        var row = (Row)list.SelectedItem;
        var name = AskName(row.Name);
        if (name is not null) StageRename(row.Id, name);
    }
    void StageRename(string id, string name)
    {
        // The name is trimmed, a blank result is ignored, and the name is cut to at most 48
        // characters.
        name = name.Trim();
        if (name.Length == 0) return;
        name = name[..Math.Min(name.Length, 48)];
        // An id that is not in the list stages no rename.
        var index = list.Items.Cast<Row>().ToList().FindIndex(row => row.Id == id);
        if (index < 0) return;
        renames[id] = name;
        // The row is replaced because Name is fixed at construction; assigning the item makes the
        // list show the new name, and Shown is copied over.
        list.Items[index] = new Row(id, name) { Shown = ((Row)list.Items[index]).Shown };
        SelectOnly(index);
    }
    internal void MoveSelected(int delta)
    {
        // Moving works only with a single selection; a move past either end is ignored.
        if (list.SelectedItems.Count != 1) return;
        var from = list.SelectedIndex;
        var to = from + delta;
        if (from < 0 || to < 0 || to >= list.Items.Count) return;
        var row = list.Items[from];
        list.Items.RemoveAt(from);
        list.Items.Insert(to, row);
        SelectOnly(to);
    }
    void SelectOnly(int index)
    {
        // Row.Shown is not part of ListBox selection; clearing selection does not untick it.
        list.ClearSelected();
        // An index out of range leaves nothing selected.
        if (index >= 0 && index < list.Items.Count) list.SetSelected(index, true);
        UpdateButtons();
    }
    void UpdateButtons()
    {
        // Up and down also depend on the row's position: for example, the first row cannot move
        // up.
        var one = list.SelectedItems.Count == 1;
        up.Enabled = one && list.SelectedIndex > 0;
        down.Enabled = one && list.SelectedIndex + 1 < list.Items.Count;
        rename.Enabled = one;
        remove.Enabled = list.SelectedItems.Count > 0;
    }
    // Work the dialog the way a user does.
    internal void ApplyForExercise() => apply.PerformClick();
    internal void CancelForExercise() => cancel.PerformClick();
    internal void RemoveForExercise() => remove.PerformClick();
    internal bool CanRemoveForExercise => remove.Enabled;
    /// <summary>
    /// Stages the rename directly, bypassing AskName and the current selection.
    /// </summary>
    internal void RenameForExercise(string id, string name) => StageRename(id, name);
    internal string[] RowNamesForExercise => list.Items.Cast<Row>().Select(row => row.Name).ToArray();
    /// <summary>
    /// Sets a row's tick by id; an unknown id is ignored.
    /// </summary>
    internal void SetShownForExercise(string id, bool shown)
    {
        var index = list.Items.Cast<Row>().ToList().FindIndex(row => row.Id == id);
        if (index >= 0) { ((Row)list.Items[index]).Shown = shown; list.Invalidate(); }
    }
    internal void SelectForExercise(string id)
    {
        for (var i = 0; i < list.Items.Count; i++)
            if (((Row)list.Items[i]).Id == id) { SelectOnly(i); return; }
    }
    /// <summary>
    /// Any direction that is not negative, including zero, moves the row down.
    /// </summary>
    internal void MoveForExercise(int direction)
    {
        if (direction < 0) up.PerformClick(); else down.PerformClick();
    }
    /// <summary>
    /// One list item: the workspace id, the name as displayed or as staged for rename, and the
    /// mutable tick state; ToString gives the name.
    /// </summary>
    sealed record Row(string Id, string Name)
    {
        public bool Shown { get; set; } = true;
        public override string ToString() => Name;
    }
}
