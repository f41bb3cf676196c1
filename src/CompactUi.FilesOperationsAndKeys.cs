using ImGuiNET;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace BrariVo;

public sealed partial class CompactUi : IDisposable
{
  // A scene item for a listed entry, so anything that acts on scene items
  // (context menus, paste, MCP) can act on it: the scene's own item for that
  // path when there is one, else a bare synthetic item with no geometry.
  SceneItem? BrowseItem(BrowseEntry e) => scene?.Items.FirstOrDefault(i =>
    !i.IsProcess && !i.IsNetwork && i.Path.Equals(e.Path, StringComparison.OrdinalIgnoreCase))
    ?? new SceneItem(0, "browse:" + e.Path.ToUpperInvariant(), e.Name, e.Path, e.IsDirectory,
      System.Numerics.Vector3.Zero, System.Numerics.Vector3.Zero, false, false, false, null,
      null, false, 0, null, null, 1, null, 0, false, null, SceneRegionShape.Rectangle, null,
      null);

  // ----- Files panel ------------------------------------------------------

  void FilesOpen(PanelState p, BrowseEntry e)
  {
    if (e.IsDirectory) { BrowseTo(p, e.Path, byUser: true); return; }
    var path = e.Path;
    Shell(_ => ShellActions.Open(path));
  }

  void FilesNewFolder(PanelState p)
  {
    if (p.FilesLocation.IsQuery) return;
    var parent = p.Folder;
    // Captured before the shell call, so the new folder lands in this pane.
    var view = FilesOf(p);
    Shell(_ =>
    {
      var path = ShellActions.NewFolder(parent);
      Jobs?.RecordFolder(path);
      session.Browser.Refresh(parent);
      view.Selected.Clear();
      view.Selected.Add(path);
      view.Anchor = view.Cursor = path;
      view.ScrollToCursor = true;
      // The rename begins once the new folder is listed, within a grace window.
      view.EditWhenListed = path;
      // If the folder isn't listed within five seconds, no inline rename starts.
      view.EditUntilUtc = DateTime.UtcNow.AddSeconds(5);
    });
  }

  void FilesRenameItems(PanelState p, string[] paths)
  {
    if (paths.Length == 0) return;
    if (paths.Length > 1) { OpenBatchRename(p, paths); return; }
    var view = FilesOf(p);
    var path = paths[0];
    // The row can be missing, for instance when the path is no longer listed. The entry is then
    // treated as a file.
    var row = CurrentFilesRows(p).FirstOrDefault(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
    // A query result has no folder to edit inline, so it goes through the
    // rename dialog instead.
    if (p.FilesLocation.IsQuery)
    {
      renameRequest = new RenameRequest(path, Paths.Name(path), row?.IsDirectory ?? false);
      renameInput = renameRequest.Name;
      actionError = "";
      actionRequested = true;
      return;
    }
    view.Cursor = path;
    view.ScrollToCursor = true;
    focusedPanel = p.Id;
    BeginEdit(view, path, row?.IsDirectory ?? false);
  }

  // Drag-and-drop between panes: copy, or move.
  void FilesTransfer(PanelState p, string[] paths, string folder, bool move) =>
    QueueJob(move ? FileJobs.Kind.Move : FileJobs.Kind.Copy, paths, folder);

  // Start a file job on the queue, or run it through the shell when there is
  // no queue.
  void QueueJob(FileJobs.Kind kind, string[] paths, string folder)
  {
    var q = Jobs;
    if (q is not null)
    {
      // A null result means the queue refused the job. Only a message is shown, and the job is not
      // retried or run through the shell.
      if (q.Enqueue(kind, paths, folder, JobOriginId) is null)
        session.ReportMessage("32 file jobs are waiting already; "
          + "try again when some have finished.");
      return;
    }
    Shell(owner =>
    {
      bool ok = kind switch
      {
        FileJobs.Kind.Copy => ShellActions.CopyTo(owner, paths, folder),
        FileJobs.Kind.Move => ShellActions.MoveTo(owner, paths, folder),
        _ => ShellActions.Recycle(owner, paths),
      };
      // With no queue the job is run at once and handed straight to the completion path. Id 0 and
      // Done mark it as never having been queued.
      JobFinished(new FileJobs.Job
      {
        Id = 0, Kind = kind, Paths = paths, Folder = folder, Label = "", Succeeded = ok, Done = true,
      });
    });
  }

  // Refresh the affected listings and leave the arrivals selected. A job
  // that changed nothing has nothing to announce.
  void JobFinished(FileJobs.Job job, bool selectArrivals = true)
  {
    // Refresh each source folder (so its entries leave a move) and the
    // destination.
    foreach (var folder in (job.Touched.Length > 0 ? job.Touched : job.Paths)
      .Select(Paths.Parent).Distinct(StringComparer.OrdinalIgnoreCase))
      session.Browser.Refresh(folder);
    if (job.Folder is { } folderPath) session.Browser.Refresh(folderPath);
    // The job's own report rides through, else its error.
    if (job.Report is not null) session.ReportMessage(job.Report);
    else if (job.Error is not null) session.ReportMessage(job.Error);
    // A job that failed but still changed something is announced and selected like a success. Only
    // a job with neither goes no further than its refresh and error.
    if (!job.HasChanges && !job.Succeeded) return;
    // Example: one path gives "1 item"; three give "3 items".
    var count = Count(job.Paths.Length) + " item" + (job.Paths.Length == 1 ? "" : "s");
    if (job.Report is null && job.Kind is FileJobs.Kind.Copy or FileJobs.Kind.Move or FileJobs.Kind.Recycle)
      session.ReportMessage(job.Kind switch
      {
        FileJobs.Kind.Copy => $"Copied {count} to {Paths.Name(job.Folder!)}.",
        FileJobs.Kind.Move => $"Moved {count} to {Paths.Name(job.Folder!)}.",
        _ => job.Paths.Length == 1 ? "Moved " + Paths.Name(job.Paths[0]) + " to the Recycle Bin."
                                   : $"Moved {count} to the Recycle Bin.",
      });
    if (!selectArrivals) return;
    foreach (var group in job.Arrived.GroupBy(Paths.Parent, StringComparer.OrdinalIgnoreCase))
      foreach (var p in ActiveTab.Panels.Where(x => x.Kind == PanelKind.Files
        && x.FilesLocation.IsFileSystem && x.Folder.Equals(
          FolderBrowser.Key(group.Key), StringComparison.OrdinalIgnoreCase)))
      {
        var view = FilesOf(p);
        // Leave alone a selection the user changed since the job was queued,
        // unless it already holds some of the arrivals.
        if (view.Selected.Count > 0 && !view.Selected.Overlaps(group)
          && SelectionChangedSince(view, job.QueuedUtc)) continue;
        view.Selected.Clear();
        // The arrivals may not be listed yet after the refresh, so they are selected once they
        // appear, within five seconds.
        view.SelectWhenListed = [.. group];
        view.SelectUntilUtc = DateTime.UtcNow.AddSeconds(5);
      }
  }

  // Did the selection in this view change since the given time? The change
  // is noticed by comparing a stamp of the selection with the last one seen.
  static bool SelectionChangedSince(FilesView view, DateTime sinceUtc)
  {
    // The stamp is compared lazily, so a change is dated when this method first notices it, not
    // when it happened. A change made before the job was queued but first seen afterwards
    // therefore counts as newer than the job.
    int stamp = SelectionStamp(view);
    if (stamp != view.SelectionSeen)
    {
      view.SelectionSeen = stamp;
      view.SelectionChangedUtc = DateTime.UtcNow;
    }
    return view.SelectionChangedUtc > sinceUtc;
  }

  // A hash of the selection: its count and at most its first 256 paths.
  static int SelectionStamp(FilesView view)
  {
    int h = view.Selected.Count;
    int i = 0;
    foreach (var path in view.Selected)
    {
      // Mixing in the position makes the stamp depend on the set's enumeration order as well as
      // its contents. Only the first 256 paths are hashed, so the cost stays bounded for a huge
      // selection.
      h ^= StringComparer.OrdinalIgnoreCase.GetHashCode(path) * 31 + i;
      if (++i == 256) break;
    }
    return h;
  }

  void TakeFinishedJobs()
  {
    // When completions are managed elsewhere, they come in through ReceiveJobCompletion instead.
    if (!ManageJobCompletions) return;
    while (Jobs?.TryTakeFinished(out var job) == true) JobFinished(job);
  }

  internal void ReceiveJobCompletion(FileJobs.Job job, bool selectArrivals) =>
    JobFinished(job, selectArrivals);

  // ---- Files tiles ----------------------------------------------------------

  void FilesClipboard(string[] paths, bool cut)
  {
    Shell(_ =>
    {
      ShellActions.ClipboardSet(paths, cut);
      session.ReportMessage($"{(cut ? "Cut" : "Copied")} {Count(paths.Length)} "
        + $"item{(paths.Length == 1 ? "" : "s")}; paste in BrariVo or any file manager.");
    });
  }

  void FilesPaste(PanelState p)
  {
    // The Recycle Bin and query views have no folder to receive files.
    if (p.FilesLocation.IsRecycleBin || p.FilesLocation.IsQuery) return;
    // In a favourites group, pasting adds links to the group rather than copying files.
    if (p.FavouriteGroupId.Length > 0) { PasteFavouriteLinks(p.FavouriteGroupId); return; }
    FilesPaste(p.Folder);
  }

  void FilesPaste(string folder) => Shell(_ =>
  {
    var (paths, cut) = ShellActions.ClipboardFiles();
    if (paths.Length == 0) { session.ReportMessage("There are no files on the clipboard."); return; }
    QueueJob(cut ? FileJobs.Kind.Move : FileJobs.Kind.Copy, paths, folder);
  });

  // Keyboard on the focused Files view:
  //   Ctrl+T / Ctrl+Shift+T / Ctrl+W        — new / reopen / close a folder tab
  //   Ctrl+PageUp / Ctrl+PageDown           — previous / next folder tab
  //   Alt+← / Alt+→, Alt+↑ or Backspace     — back / forward, up
  //   F4, Ctrl+L, Alt+D                     — edit the address; Ctrl+R refreshes
  //   arrows, PageUp/PageDown, Home/End     — move the cursor (Shift extends)
  //   Ctrl+Space / Insert                   — toggle the cursor row
  //   Enter / Alt+Enter                     — open / properties
  //   Shift+F10 / Menu                      — context menu
  //   Ctrl+A, Ctrl+C/X/V, Del, F2, F7 or Ctrl+Shift+N, Ctrl+Z/Y, F5/F6
  void FilesKeys(PanelState p, FilesView view, FolderListing? listing)
  {
    var io = ImGui.GetIO();
    var selectedView = CurrentFilesSelection(p).Select(e => e.Path).ToArray();
    bool Repeat(ImGuiKey key) => ImGui.IsKeyPressed(key, true);
    bool Pressed(ImGuiKey key) => ImGui.IsKeyPressed(key, false);

    // Ctrl+Shift+T is tested before plain Ctrl+T; the Ctrl+T test also excludes Shift, so either
    // order holds only while both checks stay strict.
    if (io.KeyCtrl && io.KeyShift && !io.KeyAlt && Pressed(ImGuiKey.T)) { ReopenFolderTab(p); return; }
    if (io.KeyCtrl && !io.KeyShift && !io.KeyAlt && Pressed(ImGuiKey.T)) { NewFolderTab(p); return; }
    if (io.KeyCtrl && !io.KeyShift && !io.KeyAlt && Pressed(ImGuiKey.W)) { CloseFolderTab(p); return; }
    if (io.KeyCtrl && !io.KeyShift && !io.KeyAlt && Pressed(ImGuiKey.PageUp)) { SwitchFolderTab(p, -1); return; }
    if (io.KeyCtrl && !io.KeyShift && !io.KeyAlt && Pressed(ImGuiKey.PageDown)) { SwitchFolderTab(p, 1); return; }
    if (io.KeyAlt && Pressed(ImGuiKey.LeftArrow)) { GoBack(p); return; }
    if (io.KeyAlt && Pressed(ImGuiKey.RightArrow)) { GoForward(p); return; }
    if ((io.KeyAlt && Pressed(ImGuiKey.UpArrow)) || (!io.KeyCtrl && !io.KeyAlt && Pressed(ImGuiKey.Backspace)))
    {
      GoUp(p);
      return;
    }
    if (Pressed(ImGuiKey.F4) || (io.KeyCtrl && Pressed(ImGuiKey.L)) || (io.KeyAlt && Pressed(ImGuiKey.D)))
    {
      AddressOf(p).Edit = true;
      return;
    }
    if (io.KeyCtrl && Pressed(ImGuiKey.R))
    {
      if (p.FilesLocation.IsQuery) RefreshQueryView(p.Id);
      else session.Browser.Refresh(p.Folder);
      return;
    }
    // Tab, navigation, address and refresh keys are handled above, so they work with the tree
    // focused too. Everything below belongs to the list.
    if (view.TreeFocused) { TreeKeys(p, view); return; }

    // The rows as drawn, so every keystroke lands on a visible row.
    var rows = listing is not null || p.FilesLocation.IsQuery ? CurrentFilesRows(p) : [];
    int cursor = Array.FindIndex(rows, r => r.Path.Equals(view.Cursor, StringComparison.OrdinalIgnoreCase));
    // A page is the rows that fit the list, less two; before the first
    // layout there is no row height, so a fixed walk stands in.
    int page = view.RowHeight > 0
      ? Math.Max(1, (int)(view.ListHeight / view.RowHeight) - 2) : PageWalkLimit;
    // In tiles, a vertical step is a whole row of tiles.
    int step = p.FilesViewMode == FilesViewMode.Tiles
      ? Math.Max(1, view.TileColumns) : 1;
    var grid = p.FilesViewMode == FilesViewMode.Tiles
      && view.Grid is { } g && g.IsFor(rows) ? g : null;
    // Left and Right step one entry only in Tiles. In the list they fall through, where Alt+Left
    // and Alt+Right were already taken for history.
    int? next = p.FilesViewMode == FilesViewMode.Tiles && Repeat(ImGuiKey.RightArrow) ? cursor + 1
      : p.FilesViewMode == FilesViewMode.Tiles && Repeat(ImGuiKey.LeftArrow) ? cursor - 1
      : Repeat(ImGuiKey.DownArrow) ? view.StepDown(rows, cursor, 1, step)
      : Repeat(ImGuiKey.UpArrow) ? Math.Max(0, view.StepDown(rows, cursor, -1, step))
      : Repeat(ImGuiKey.PageDown) ? view.StepDown(rows, cursor, page, step)
      : Repeat(ImGuiKey.PageUp) ? view.StepDown(rows, cursor, -page, step)
      : Pressed(ImGuiKey.Home) ? 0
      : Pressed(ImGuiKey.End) ? rows.Length - 1 : null;
    // The index is clamped, so Home and End on the first or last row, or a step past either end,
    // stay on a valid row.
    if (next is { } to && rows.Length > 0 && !io.KeyAlt)
    {
      MoveCursor(view, rows, Math.Clamp(to, 0, rows.Length - 1), io.KeyShift, io.KeyCtrl);
      return;
    }
    if (cursor >= 0 && ((io.KeyCtrl && Pressed(ImGuiKey.Space)) || Pressed(ImGuiKey.Insert)))
    {
      // Ctrl+Space toggles the cursor row; Insert toggles it and moves on.
      CancelExternalSelection(view);
      // Remove returns true when the path was selected, which short-circuits the Add. So this line
      // toggles the row either way.
      _ = view.Selected.Remove(rows[cursor].Path) || view.Selected.Add(rows[cursor].Path);
      view.Anchor = rows[cursor].Path;
      if (Pressed(ImGuiKey.Insert) && cursor + 1 < rows.Length)
        MoveCursor(view, rows, cursor + 1, false, true);
      return;
    }
    if (Pressed(ImGuiKey.Escape) && (view.Selected.Count > 0 || view.ExternalSelection.Length > 0))
    {
      CancelExternalSelection(view);
      view.Selected.Clear();
      return;
    }
    // Alt+Enter is tested before plain Enter, which also excludes Alt.
    if (io.KeyAlt && Pressed(ImGuiKey.Enter) && (cursor >= 0 || selectedView.Length > 0))
    {
      // Properties for the entry the cursor is on, else the selection's
      // first, matching Explorer's Alt+Enter.
      var target = cursor >= 0 ? rows[cursor].Path : selectedView[0];
      Shell(owner => ShellActions.Properties(owner, target));
      return;
    }
    if (io.KeyCtrl && !io.KeyAlt && Pressed(ImGuiKey.Enter) && p.FilesLocation.IsQuery
      && (cursor >= 0 || selectedView.Length > 0))
    {
      ShowInFolder(p, cursor >= 0 ? rows[cursor].Path : selectedView[0]);
      return;
    }
    if (Pressed(ImGuiKey.Enter) && !io.KeyAlt)
    {
      var entries = rows.Where(r => view.Selected.Contains(r.Path)).ToArray();
      // With nothing selected, Enter opens the cursor row.
      if (entries.Length == 0 && cursor >= 0) entries = [rows[cursor]];
      if (entries.Length == 1) FilesOpen(p, entries[0]);
      else if (entries.Length is > 1 and <= McpOpenLimit) OpenFileItems(entries, p.Id);
      // Beyond the cap nothing opens.
      return;
    }
    if (((io.KeyShift && Pressed(ImGuiKey.F10)) || Pressed(ImGuiKey.Menu)) && rows.Length > 0)
    {
      var entries = rows.Where(r => view.Selected.Contains(r.Path)).ToArray();
      if (entries.Length == 0 && cursor >= 0)
      {
        entries = [rows[cursor]];
        // Selecting the cursor row shows what the menu will act on.
        view.Selected.Add(rows[cursor].Path);   // what the menu acts on, highlighted
      }
      if (entries.Length > 0)
        OpenContext(BrowseItem(entries[0]), [.. entries.Select(x => x.Path)], p.Id);
      else filesBackgroundRequest =   // background → New, like right-click
        p.Id;
      return;
    }
    if (io.KeyCtrl && io.KeyShift && Pressed(ImGuiKey.C) && selectedView.Length > 0)
    {
      Copy(string.Join("\r\n", rows.Where(r => view.Selected.Contains(r.Path)).Select(x => x.Path)));
      return;
    }
    // Type-ahead runs before the Frozen check, so finding rows still works while the commands
    // below are blocked.
    if (!io.KeyCtrl && !io.KeyAlt) TypeAhead(view, rows, cursor);

    if (Frozen) return;   // the commands below change the filesystem or clipboard
    if (io.KeyCtrl && Pressed(ImGuiKey.A))
    {
      CancelExternalSelection(view);
      view.Selected.Clear();
      foreach (var r in rows) view.Selected.Add(r.Path);
    }
    else if (io.KeyCtrl && Pressed(ImGuiKey.C) && selectedView.Length > 0)
      FilesClipboard(selectedView, false);
    else if (io.KeyCtrl && Pressed(ImGuiKey.X) && selectedView.Length > 0)
      FilesClipboard(selectedView, true);
    else if (io.KeyCtrl && Pressed(ImGuiKey.V) && p.Folder.Length > 0)
      FilesPaste(p);
    else if (Pressed(ImGuiKey.Delete) && selectedView.Length > 0)
      RequestRecycle(selectedView);   // confirms before the Recycle Bin
    else if (Pressed(ImGuiKey.F2) && selectedView.Length > 0)
      FilesRenameItems(p, [.. rows.Where(r => view.Selected.Contains(r.Path)).Select(x => x.Path)]);
    else if ((Pressed(ImGuiKey.F7) || (io.KeyCtrl && io.KeyShift && Pressed(ImGuiKey.N)))
      && p.Folder.Length > 0)
      FilesNewFolder(p);
    else if (io.KeyCtrl && (Pressed(ImGuiKey.Y) || (io.KeyShift && Pressed(ImGuiKey.Z))))
      FilesUndo(true);
    else if (io.KeyCtrl && Pressed(ImGuiKey.Z))
      FilesUndo(false);
    else if (Pressed(ImGuiKey.F5) || Pressed(ImGuiKey.F6))
    {
      // F6 moves, F5 copies.
      if (selectedView.Length > 0) TransferToOtherPane(p, selectedView, Pressed(ImGuiKey.F6));
    }
  }

  // Move the cursor to rows[to], extending a Shift selection from the anchor;
  // with Ctrl the selection is kept as it is.
  void MoveCursor(FilesView view, BrowseEntry[] rows, int to, bool shift, bool ctrl)
  {
    CancelExternalSelection(view);
    var e = rows[to];
    if (shift)
    {
      // The anchor is looked up among the rows as drawn, so it is stale when the anchor row is
      // filtered out or gone.
      int anchor = Array.FindIndex(rows, x => x.Path.Equals(view.Anchor, StringComparison.OrdinalIgnoreCase));
      if (anchor < 0)
      {
        // A stale anchor falls back to the cursor row, else the first row.
        anchor = Math.Max(0, Array.FindIndex(rows, x => x.Path.Equals(view.Cursor, StringComparison.OrdinalIgnoreCase)));
        view.Anchor = rows[anchor].Path;
      }
      // Shift alone replaces the selection with the range; Ctrl+Shift adds the range to it.
      if (!ctrl) view.Selected.Clear();
      // The range is inclusive at both ends, whichever way it runs.
      for (int i = Math.Min(anchor, to); i <= Math.Max(anchor, to); i++)
        view.Selected.Add(rows[i].Path);
    }
    else if (!ctrl)
    {
      view.Selected.Clear();
      view.Selected.Add(e.Path);
      view.Anchor = e.Path;
    }
    view.Cursor = e.Path;
    view.ScrollToCursor = true;
  }

  // Type-ahead find: typed characters build a prefix while they keep coming;
  // after a second of silence it starts over.
  void TypeAhead(FilesView view, BrowseEntry[] rows, int cursor)
  {
    if (rows.Length == 0) return;
    var chars = ImGui.GetIO().InputQueueCharacters;
    if (chars.Size == 0) return;
    var now = DateTime.UtcNow;
    // Silence of more than one second since the last accepted character starts a fresh prefix.
    if ((now - view.TypeAheadUtc).TotalSeconds > 1) view.TypeAhead = "";
    for (int i = 0; i < chars.Size; i++)
    {
      var ch = (char)chars[i];
      // A space only joins a prefix that has already started, so a lone space never begins a
      // search.
      if (!char.IsControl(ch) && (ch != ' ' || view.TypeAhead.Length > 0))
        view.TypeAhead += ch;
    }
    if (view.TypeAhead.Length == 0) return;
    view.TypeAheadUtc = now;
    // A single repeated letter asks for the next row that begins with that
    // letter; a longer prefix includes the current row.
    bool repeated = view.TypeAhead.All(c => char.ToLowerInvariant(c) == char.ToLowerInvariant(view.TypeAhead[0]));
    var query = repeated ? view.TypeAhead[..1] : view.TypeAhead;
    int first = repeated ? cursor + 1 : Math.Max(0, cursor);
    for (int k = 0; k < rows.Length; k++)
    {
      // The search wraps past the last row to the top, and each row is tried once. With no cursor
      // (-1) and a repeated letter, it starts at row 0.
      int i = (first + k) % rows.Length;
      if (rows[i].Name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
      {
        MoveCursor(view, rows, i, false, false);
        return;
      }
    }
  }

  // Keyboard on the focused Tree: ↓/↑ step the visible rows, →/+ expands or
  // descends to the first child, ←/- collapses or ascends to the parent, *
  // expands the whole branch, and Shift applies an expand or collapse to the
  // branch's descendants too. Enter or Escape hands the keys back to the list.
  void TreeKeys(PanelState p, FilesView view)
  {
    bool down(ImGuiKey key) => ImGui.IsKeyPressed(key, true);
    // The context menu applies to a tree branch too.
    if ((ImGui.GetIO().KeyShift && ImGui.IsKeyPressed(ImGuiKey.F10, false))
      || ImGui.IsKeyPressed(ImGuiKey.Menu, false))
    {
      if (p.Folder.Length > 0)
      {
        OpenFileItemContext(new BrowseEntry(p.Folder, Paths.Name(p.Folder), true,
          default, default, false), p.Id);
        return;
      }
    }
    var all = view.TreeRows;
    bool combine = ImGui.GetIO().KeyShift;   // Shift means the subtree too
    // The tree follows the pane's folder: moving in the tree browses, and the current row is the
    // browsed folder.
    int i = all.FindIndex(r => r.Path.Equals(p.Folder, StringComparison.OrdinalIgnoreCase));
    if (i < 0)
    {
      // The folder isn't in the tree: Down goes to its first row.
      if (down(ImGuiKey.DownArrow) && all.Count > 0) BrowseTo(p, all[0].Path, byUser: true);
      return;
    }
    var cur = all[i];
    // Two-stage: the first step expands or collapses, the second moves.
    if (down(ImGuiKey.DownArrow) && i + 1 < all.Count) BrowseTo(p, all[i + 1].Path, byUser: true);
    else if (down(ImGuiKey.UpArrow) && i > 0) BrowseTo(p, all[i - 1].Path, byUser: true);
    else if (down(ImGuiKey.RightArrow) || down(ImGuiKey.KeypadAdd))
    {
      // Shift expands even an already-expanded branch, so its descendants can be expanded too.
      if (!cur.Expanded || combine) SetExpanded(p, view, cur.Path, true, combine);
      else if (i + 1 < all.Count && all[i + 1].Depth > cur.Depth
        && !ImGui.IsKeyDown(ImGuiKey.KeypadAdd)) BrowseTo(p, all[i + 1].Path, byUser: true);
    }
    else if (down(ImGuiKey.LeftArrow) || down(ImGuiKey.KeypadSubtract))
    {
      if (cur.Expanded) SetExpanded(p, view, cur.Path, false, combine);
      else if (!ImGui.IsKeyDown(ImGuiKey.KeypadSubtract)) for (int j = i - 1; j >= 0; j--)
        {
          if (all[j].Depth < cur.Depth) { BrowseTo(p, all[j].Path, byUser: true); return; }
        }
    }
    else if (ImGui.IsKeyPressed(ImGuiKey.KeypadMultiply, false)) SetExpanded(p, view, cur.Path, true, true);
    else if (ImGui.IsKeyPressed(ImGuiKey.Enter, false) || ImGui.IsKeyPressed(ImGuiKey.Escape, false))
      view.TreeFocused = false;
  }

  void DrawBrowsedDetails(BrowseEntry e)
  {
    DrawFileIcon(e.Path, e.IsDirectory, false, !e.IsDirectory);
    UiFonts.Push(UiFonts.Strong);
    ImGui.AlignTextToFramePadding();
    TextColored(Palette.Primary, e.Name);
    ImGui.PopFont();
    // The owner is the Files panel whose selection this shows, else the
    // panel-less inspection's.
    var detailsOwner = filesDetailsWorkspace == ActiveTab.Id
      ? filesDetailsOwner : externalInspectionPanel;
    if (ImGui.IsItemClicked(ImGuiMouseButton.Right) || (ItemContextKey
      && ActiveTab.Panel(focusedPanel)?.Kind == PanelKind.Details))
      OpenFileItemContext(e, detailsOwner);
    ImGui.SameLine(0, S(10));
    string size = e.SizeKnown ? Bytes(e.Bytes) : "—";
    var detailSummary = e.IsDirectory
      ? "folder"
      : (FileType(e.Name) is { Length: > 0 } type
        ? type.ToUpperInvariant() + " file" : "file") + " · " + size;
    TextDisabled(detailSummary + (e.ModifiedUtc is { } m
      ? " · modified " + m.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "")
      + (e.Hidden ? " · hidden" : ""));
    Tip("Details follows the focused pane's current visible selection.");
    string path = e.Path;
    Clipped(path, ImGui.GetContentRegionAvail().X);
    if (SmallButton("Open"))
      OpenFileItem(e, detailsOwner);
    Flow(ShowInExplorerLabel);
    if (SmallButton(ShowInExplorerLabel)) ShowInExplorer(path, e.IsDirectory);
    Flow("Properties");
    if (SmallButton("Properties")) Shell(w => ShellActions.Properties(w, path));
    Flow("Copy path");
    if (SmallButton("Copy path")) Copy(path);
    Flow("More ▾");
    if (SmallButton("More ▾"))
      OpenFileItemContext(e, detailsOwner);
    // Files get a preview below.
    if (!e.IsDirectory)
    {
      PreviewControls(path, afterActions: true);
      PreviewBody();
    }
  }

  internal string FilesEditing(string panelId)
  {
    var p = ActiveTab.Panel(panelId);
    if (p is null) return "";
    return FilesOf(p).Editing;
  }

  internal float? FolderUseWarmth(string panelId, string path)
  {
    var p = ActiveTab.Panel(panelId);
    // Warmth gathered for another folder is ignored, so a pane that has just changed folder
    // reports none until its own figures arrive.
    if (p is null || !filesViews.TryGetValue(p.Id, out var view) || view.UseFor != p.Folder
      || !view.Use.TryGetValue(path, out var heat))
      return null;
    return heat.Warmth;
  }

  internal string FilesEditState(string panelId)
  {
    var p = ActiveTab.Panel(panelId);
    if (p is null) return "";
    var view = FilesOf(p);
    return $"editing='{view.Editing}' text='{view.EditText}' whenListed='{view.EditWhenListed}' "
      + $"focus={view.EditFocus} select={view.EditSelect} folder='{p.Folder}' "
      + $"listed={session.Browser.Get(p.Folder)?.Entries.Length} "
      + $"shown={string.Join("|", CurrentFilesRows(p).Select(e => e.Name))} "
      + $"active={ImGui.GetIO().WantTextInput} focused={focusedPanel == p.Id}";
  }

  internal void TestSetEditText(string text) => testEditText = text;
}
