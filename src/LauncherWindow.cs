namespace BrariVo;

/// <summary>
/// The workspace launcher that the shortcut and the tray open at the pointer: the rows of
/// LauncherList, reached by click, by the arrow keys and Enter, or by a row's key. A left or middle
/// click opens a row, a right click on a saved row offers the launcher commands, and Escape or
/// activating another window closes it.
/// </summary>
internal sealed class LauncherWindow : Form
{
    private const int RowHeight = 28, EdgeSize = 6, ListWidth = 300;
    private readonly ApplicationHost host;
    private readonly ContextMenuStrip rowMenu = new();
    private LauncherModel model = new([], null);
    private LauncherRow? pressed;

    /// <summary>Raised each time the launcher is shown.</summary>
    internal event EventHandler? Opened;

    internal LauncherWindow(ApplicationHost host)
    {
        this.host = host;
        Text = "BrariVo workspaces";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = SystemColors.Menu;
        ForeColor = SystemColors.MenuText;
        Font = SystemFonts.MenuFont;
        // Another window taking activation closes the list; its own row menu does not.
        Deactivate += (_, _) => { if (!rowMenu.Visible) Dismiss(); };
    }

    protected override CreateParams CreateParams
    {
        get
        {
            const int CS_DROPSHADOW = 0x20000;
            CreateParams parameters = base.CreateParams;
            parameters.ClassStyle |= CS_DROPSHADOW;
            return parameters;
        }
    }

    internal IReadOnlyList<LauncherRow> RowsForExercise => model.Rows;

    /// <summary>The labels of the row menu while it is open.</summary>
    internal string[] RowLabelsForExercise => rowMenu.Visible ? [.. rowMenu.Items.Cast<ToolStripItem>().Select(item => item.Text)] : [];

    private float DpiScale => MainForm.DeviceDpiOf(this) / 96f;
    private int Row => (int)(RowHeight * DpiScale);
    private int Edge => (int)(EdgeSize * DpiScale);

    internal void ShowAtCursor()
    {
        rowMenu.Close();
        model = new LauncherModel(host.Settings.Workspaces, host.Settings.LauncherHidden);
        pressed = null;
        Point pointer = Cursor.Position;
        Rectangle area = Screen.FromPoint(pointer).WorkingArea;
        int width = Math.Min((int)(ListWidth * DpiScale), area.Width), height = Math.Min(Edge * 2 + Row * model.Rows.Count, area.Height);
        // The list opens at the pointer and is pushed back inside the pointer monitor's working area.
        Bounds = new Rectangle(Math.Clamp(pointer.X, area.Left, area.Right - width), Math.Clamp(pointer.Y, area.Top, area.Bottom - height), width, height);
        if (!Visible) Show();
        Activate();
        Invalidate();
        Opened?.Invoke(this, EventArgs.Empty);
    }

    internal void Dismiss()
    {
        rowMenu.Close();
        pressed = null;
        if (Visible) Hide();
    }

    /// <summary>The middle of a saved workspace's row, in the launcher's client coordinates.</summary>
    internal Point RowPointForExercise(string workspaceId) =>
        Center(model.Rows.FirstOrDefault(row => row.Kind == LauncherRowKind.Saved && row.WorkspaceId == workspaceId)
            ?? throw new InvalidOperationException("The launcher shows no row for that saved workspace."));

    /// <summary>
    /// Opens the launcher when it is closed and waits, polling every given number of milliseconds
    /// for up to five seconds, for a saved row whose workspace is wanted; returns its middle.
    /// </summary>
    internal async Task<Point> WaitForHitPointAsync(Func<WorkspaceTab, bool> wanted, int pollMilliseconds)
    {
        if (!Visible) ShowAtCursor();
        DateTime stop = DateTime.UtcNow.AddSeconds(5);
        while (true)
        {
            LauncherRow? row = model.Rows.FirstOrDefault(r => r.Kind == LauncherRowKind.Saved
                && host.Settings.Workspaces.FirstOrDefault(tab => tab.Id == r.WorkspaceId) is { } tab && wanted(tab));
            if (row is not null && Visible) return Center(row);
            if (DateTime.UtcNow > stop) throw new TimeoutException("The launcher shows no wanted saved workspace.");
            await Task.Delay(pollMilliseconds);
        }
    }

    private Point Center(LauncherRow row) =>
        new(ClientSize.Width / 2, Edge + Row * IndexOf(row) + Row / 2);

    private int IndexOf(LauncherRow row)
    {
        for (int index = 0; index < model.Rows.Count; index++)
            if (ReferenceEquals(model.Rows[index], row)) return index;
        return -1;
    }

    private LauncherRow? RowAt(Point point)
    {
        if (point.X < 0 || point.X >= ClientSize.Width || point.Y < Edge) return null;
        int index = (point.Y - Edge) / Row;
        return index < model.Rows.Count ? model.Rows[index] : null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (RowAt(e.Location) is { } row && !ReferenceEquals(row, model.Selection)) { model.Select(row); Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        pressed = RowAt(e.Location);
        if (pressed is not null) { model.Select(pressed); Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        LauncherRow? row = RowAt(e.Location), down = pressed;
        pressed = null;
        // A press that ends outside the row it began on opens nothing.
        if (row is null || !ReferenceEquals(row, down)) return;
        if (e.Button == MouseButtons.Right) ShowRowMenu(row, e.Location);
        else if (e.Button is MouseButtons.Left or MouseButtons.Middle) Open(row);
    }

    private void ShowRowMenu(LauncherRow row, Point at)
    {
        if (row.Kind != LauncherRowKind.Saved || row.WorkspaceId is not { } id) return;
        rowMenu.Items.Clear();
        foreach (var (command, label) in WorkspaceCommands.Launcher)
            rowMenu.Items.Add(label, null, (_, _) => { Dismiss(); host.ExecuteWorkspaceCommand(command, null, id); });
        rowMenu.Show(this, at);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Escape: Dismiss(); break;
            case Keys.Up: model.Move(-1); Invalidate(); break;
            case Keys.Down: model.Move(1); Invalidate(); break;
            case Keys.Enter: if (model.Enter() is { } selected) Open(selected); break;
            // A row's key opens it only when pressed alone: Ctrl+F and the like leave the list open.
            case >= Keys.A and <= Keys.Z or >= Keys.D0 and <= Keys.D9 when e.Modifiers == Keys.None:
                if (model.ForKey((char)e.KeyCode) is { } keyed) Open(keyed);
                break;
            default: return;
        }
        e.Handled = true;
    }

    private void Open(LauncherRow row)
    {
        Dismiss();
        switch (row.Kind)
        {
            case LauncherRowKind.BuiltIn when row.BuiltIn is { } entry: host.OpenBuiltIn(entry.Template); break;
            case LauncherRowKind.Saved when row.WorkspaceId is { } id: host.OpenWorkspace(id); break;
            case LauncherRowKind.Customize: host.OrganizeWorkspaces(); break;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics graphics = e.Graphics;
        graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        int gap = (int)(12 * DpiScale);
        for (int index = 0; index < model.Rows.Count; index++)
        {
            LauncherRow row = model.Rows[index];
            var bounds = new Rectangle(1, Edge + Row * index, ClientSize.Width - 2, Row);
            bool selected = ReferenceEquals(row, model.Selection);
            if (selected) graphics.FillRectangle(SystemBrushes.Highlight, bounds);
            // A line separates the built-ins from the saved workspaces, and those from Customize.
            if (index > 0 && row.Kind != model.Rows[index - 1].Kind)
                graphics.DrawLine(SystemPens.ControlDark, bounds.Left + gap, bounds.Top, bounds.Right - gap, bounds.Top);
            Color text = selected ? SystemColors.HighlightText : ForeColor;
            var label = new Rectangle(bounds.Left + gap, bounds.Top, bounds.Width - gap * 3, bounds.Height);
            TextRenderer.DrawText(graphics, row.Label, Font, label, text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (row.Key is { } key)
                TextRenderer.DrawText(graphics, key.ToString(), Font, label, selected ? text : SystemColors.GrayText,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) rowMenu.Dispose();
        base.Dispose(disposing);
    }
}
