using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVo;

/// <summary>
/// The rows the Files page currently shows for one location key, and the selection rules over them.
/// </summary>
public sealed record FilesCurrentView(string Key, BrowseEntry[] Rows)
{
  public FilesCurrentView(string key, BrowseEntry[] rows, bool listingReady) : this(key, rows) => Ready = listingReady;

  /// <summary>False while the listing is still loading or was denied.</summary>
  public bool Ready { get; init; } = true;

  /// <summary>
  /// Built lazily on first Reconcile and cached; safe only because Rows is never replaced on this
  /// instance.
  /// </summary>
  private HashSet<string>? visible;

  public static FilesCurrentView Empty(string key) => new(key, [], false);

  /// <summary>
  /// Rows from another key or a load still in progress are hidden so stale rows never show for a
  /// new location.
  /// </summary>
  public BrowseEntry[] RowsFor(string key) => !Ready || Key != key ? [] : Rows;

  public BrowseEntry[] Selected(ISet<string> selection) =>
    !Ready ? [] : Rows.Where(e => selection.Contains(e.Path)).ToArray();

  /// <summary>
  /// Not ready or empty clears the whole selection; otherwise only paths absent from the rows are
  /// dropped, compared ignoring case.
  /// </summary>
  public void Reconcile(HashSet<string> selection)
  {
    if (!Ready || Rows.Length == 0)
    {
      selection.Clear();
      return;
    }
    if (selection.Count == 0)
      return;
    visible ??= Rows.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
    selection.RemoveWhere(path => !visible.Contains(path));
  }

  public BrowseEntry? Primary(HashSet<string> selection, string cursor)
  {
    var selected = Selected(selection);
    if (selected is not { Length: > 0 })
      return null;
    // The cursor row wins when it is selected; else the first selected row in display order.
    return selected.FirstOrDefault(e => e.Path.Equals(cursor, StringComparison.OrdinalIgnoreCase)) ?? selected[0];
  }
}
