/*
 * Helpers for the compact UI covering several areas. Two async actions call the index service off
 * the UI thread, put the outcome in serviceMessage, and in all cases clear serviceBusy and reset
 * servicePolledUtc. Other helpers draw ImGui detail rows and trace menu items, flatten the open
 * size tree into a capped row list, and filter network flows. The rest tally and export world
 * rows, convert world coordinates, and create Explorer New-menu items by polling the folder until
 * the new name appears.
 */
namespace BrariVo;

using ImGuiNET;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

public sealed partial class CompactUi : IDisposable
{
    /// <summary>
    /// Counts as success only when the reply lists the "search-dates" feature and reports the
    /// requested setting; otherwise it shows the reply's State, or a fallback if there was no
    /// reply.
    /// </summary>
    private async Task SetSearchDatesAsync(bool enabled)
    {
        try
        {
            // Task.Run keeps the blocking client call off the UI thread.
            IndexReply? reply = await Task.Run(() => IndexClient.SetSearchDates(enabled, ListFileLimit));
            if (reply is not null && reply.Features?.Contains("search-dates") == true && reply.SearchDates == enabled)
            {
                serviceStatus = reply;
                serviceMessage = enabled ? "Done: last-write dates are warming in memory." : "Done: retained search dates are off.";
            }
            else
            {
                serviceMessage = reply?.State ?? "The service did not answer. Nothing was changed in BrariVo.";
            }
        }
        finally
        {
            // The finally block runs even when the call throws, so the busy flag never sticks and
            // the poll timestamp returns to DateTime.MinValue.
            serviceBusy = false;
            servicePolledUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// First asks a running service to update itself. A null reply or "Unknown request." falls
    /// through to an elevated install with the given runtime.
    /// </summary>
    private async Task UpdateIndexServiceAsync(string channel, string runtime)
    {
        try
        {
            IndexReply? reply = await Task.Run(() => IndexClient.Update(channel, 1500));
            if (reply is not null && reply.State != "Unknown request.")
            {
                serviceMessage = "Done: the service is updating itself and restarts in a minute or two.";
                return;
            }

            // A null error means the elevated install succeeded.
            string? error = await IndexServiceSetup.RunElevatedAsync(true, runtime);
            serviceMessage = error ?? "Done: the service is installed and starting. From now on it updates itself.";
        }
        finally
        {
            serviceBusy = false;
            servicePolledUtc = DateTime.MinValue;
        }
    }

    /// <summary>
    /// A tab counts as collapsed only when its laid-out width is exactly zero.
    /// </summary>
    private static bool TabCollapsed(TopBarLayout layout, int index) => layout.Tabs[index].Width == 0f;

    private bool IsContextTab(WorkspaceTab t) => t.Id == contextTab;

    /// <summary>
    /// Raises the event inside Run and returns a completed task, so it fits Run's task-returning
    /// delegate.
    /// </summary>
    private void RequestWorkspaceCommand(WorkspaceCommand command, WorkspaceTab tab)
    {
        Run(() =>
        {
            WorkspaceCommandRequested?.Invoke(command, tab.Id);
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Compares by reference, not by Id, so two tab objects with the same Id still count as
    /// different.
    /// </summary>
    private static bool IsOtherTab(WorkspaceTab t, WorkspaceTab tab) => !ReferenceEquals(t, tab);

    /// <summary>
    /// Navigates back to root only when a subject name was set before clearing.
    /// </summary>
    private void ClearSubjectApp(WorkspaceTab tab, string? name, string root)
    {
        SetSubjectApp(tab, null);
        if (name != null)
        {
            Navigate(root);
        }
    }

    private void ChooseSubjectApp(WorkspaceTab tab, SpectateTarget target) => SetSubjectApp(tab, target);

    /// <summary>
    /// Draws an invisible full-width Selectable as the hit area, then paints a dot, name, detail
    /// and right-aligned value over it. The name gets at most 45% of inner. The detail fills the
    /// space between name and value. For example, with S at scale 1, inner 400, a 100-wide name and
    /// a 60-wide value: detailX = 118 and the detail gets 400-118-60-12 = 210.
    /// </summary>
    private bool DetailRow(float inner, string id, string name, string detail, string value, Vector4 accent)
    {
        // Captured before Selectable, which moves the cursor down past the row.
        Vector2 origin = ImGui.GetCursorScreenPos();
        bool clicked = ImGui.Selectable("##" + id, false, ImGuiSelectableFlags.None, new Vector2(inner, 0f));
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        float valueWidth = ImGui.CalcTextSize(value).X;
        float lineHeight = ImGui.GetTextLineHeight();
        Dot(draw, origin + new Vector2(S(4f), lineHeight / 2f), S(2.5f), accent);
        string shownName = Fit(name, inner * 0.45f);
        draw.AddText(origin + new Vector2(S(12f), 0f), Palette.U(Palette.Primary, 1f), shownName);
        float detailX = S(18f) + ImGui.CalcTextSize(shownName).X;
        draw.AddText(origin + new Vector2(detailX, 0f), Palette.U(Palette.Muted, 1f), FitStart(detail, inner - detailX - valueWidth - S(12f)));
        draw.AddText(origin + new Vector2(inner - valueWidth, 0f), Palette.U(Palette.Body, 1f), value);
        return clicked;
    }

    private static bool IsSizeTreeRoot(DiskSnapshot disk, DiskEntry e) => e.Path.Equals(disk.Root, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Preorder depth-first walk. A directory's children are added only when it is open and present
    /// in children. Each level shows at most SizeTreeChildren entries; any overflow becomes one
    /// synthetic "+ N more" row with summed Files and TotalBytes. Each row carries its parent's
    /// TotalBytes. Adding stops once SizeTreeRowLimit rows exist.
    /// </summary>
    private static void AddSizeTreeRows(List<(DiskEntry Entry, int Depth, long Parent)> rows, SizeTreeState state, Dictionary<string, DiskEntry[]> children, DiskEntry entry, int depth, long parent)
    {
        if (rows.Count >= SizeTreeRowLimit)
        {
            return;
        }

        rows.Add((entry, depth, parent));
        if (!entry.IsDirectory || !state.Open.Contains(entry.Path) || !children.TryGetValue(entry.Path, out DiskEntry[]? items))
        {
            return;
        }

        foreach (DiskEntry child in items.Take(SizeTreeChildren))
        {
            AddSizeTreeRows(rows, state, children, child, depth + 1, entry.TotalBytes);
        }

        // Checked again because the recursive calls above may have filled the row limit.
        if (items.Length > SizeTreeChildren && rows.Count < SizeTreeRowLimit)
        {
            DiskEntry[] rest = items.Skip(SizeTreeChildren).ToArray();
            // TrimEnd avoids a doubled backslash when the folder path already ends in one, as a
            // drive root does.
            rows.Add((new DiskEntry(0L, entry.Path.TrimEnd('\\') + "\\[more items]", entry.Path, $"+ {rest.Length:N0} more", false, 0L, null, rest.Sum(e => e.Files), rest.Sum(e => e.TotalBytes), null, false), depth + 1, entry.TotalBytes));
        }
    }

    private static bool OtherPath(IGrouping<string, ProcessEntity> g, string selectedPath) => !g.Key.Equals(selectedPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends " ×count" only when more than one process is grouped, then fits the label to 300
    /// scaled pixels.
    /// </summary>
    private (ProcessEntity Process, double Value, string Label) ProcessChoice((ProcessEntity Process, int Count, double Value) entry) =>
        (entry.Process, entry.Value, Fit(entry.Process.Name + (entry.Count > 1 ? $" ×{entry.Count}" : ""), S(300f)));

    /// <summary>
    /// The item is enabled only for a traceable executable whose process has not exited. A click or
    /// a middle-click queues a trace, the latter in a new window. index advances only for traceable
    /// items, so operation ids number just those.
    /// </summary>
    private void TraceProgramItem(ProcessEntity process, string label, string id, ref int index)
    {
        bool traceable = Traceable(process.ExecutablePath) && !process.ExitedUtc.HasValue;
        bool clicked = ImGui.Selectable(label + "###" + id, false, traceable ? ImGuiSelectableFlags.None : ImGuiSelectableFlags.Disabled);
        bool newWindow = NewWindowClick(true);
        if (traceable && (clicked | newWindow))
        {
            QueueTraceProgramFromUser(new SpectateTarget(SpectateKind.Application, process.ExecutablePath, process.Name), newWindow);
        }

        if (traceable)
        {
            RecordOperation("operation.trace.program." + index++.ToString());
        }

        Tip(TraceProgramHint(process.ExecutablePath, !process.ExitedUtc.HasValue) + "\nMiddle-click: new window");
    }

    private static bool SamePath(ProcessEntity p, string path) => string.Equals(p.ExecutablePath, path, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The row predicate receives the row's path wrapped in a one-element array.
    /// </summary>
    private static IEnumerable<object[]> PublicTraceCells(TraceFileRow[] rows, Func<object[], bool> publicRow) =>
        rows.Where(row => publicRow(new object[] { row.Path })).Select(TraceCells);

    /// <summary>
    /// Matches path case-insensitively plus Directory and Thumbnail, ignoring Side and stamp;
    /// SameVisualStamp below also requires both.
    /// </summary>
    private static bool SameVisual(KeyValuePair<FileVisualKey, VisualTexture> pair, FileVisualKey key) =>
        pair.Key.Path.Equals(key.Path, StringComparison.OrdinalIgnoreCase)
        && pair.Key.Directory == key.Directory
        && pair.Key.Thumbnail == key.Thumbnail;

    private static bool SameVisualStamp(KeyValuePair<FileVisualKey, VisualTexture> pair, FileVisualKey key, VisualRequest state) =>
        pair.Key.Path.Equals(key.Path, StringComparison.OrdinalIgnoreCase)
        && pair.Key.Directory == key.Directory
        && pair.Key.Thumbnail == key.Thumbnail
        && pair.Key.Side == key.Side
        && pair.Value.Stamp == state.Stamp;

    /// <summary>
    /// Snapshots folder names, invokes the menu item, then polls up to 40 times at 250 ms (about 10
    /// s) for a new name with the extension. Polling ends early on disposal, and never starts if
    /// the snapshot is null, in which case the "is making" message is shown.
    /// </summary>
    private async Task CreateShellNewItemAsync(string folder, ShellMenuView view, ShellMenuItem item, (int, int) at, nint owner, string extension, PanelState panel, bool rename)
    {
        HashSet<string>? before = await Task.Run(() => FolderNames(folder));
        await ShellMenus.InvokeAsync(view, item.Id, at, false, false, owner);
        string? made = null;
        for (int attempt = 0; attempt < 40 && made == null && !disposed && before != null; attempt++)
        {
            made = await Task.Run(() => NewArrival(folder, before, extension));
            if (made == null)
            {
                await Task.Delay(250);
            }
        }

        // Once disposed, it returns without reporting, recording or refreshing.
        if (disposed)
        {
            return;
        }

        if (made == null)
        {
            session.ReportMessage("Windows is making the new " + item.Text + "; it shows here when it is ready.");
            return;
        }

        await Task.Run(() => Jobs?.RecordNew(made));
        session.ReportMessage($"Made {Paths.Name(made)} in {Paths.Name(folder)} (Windows' New menu).");
        session.Browser.Refresh(folder);
        LandNewItem(made, folder, panel, rename);
    }

    /// <summary>
    /// A null app accepts every flow. A family set takes precedence and matches on ProcessKey.
    /// Otherwise Process targets match ProcessKey against Identity, and other kinds match
    /// executable path case-insensitively.
    /// </summary>
    private static bool FlowOfApp(NetworkFlow f, SpectateTarget? app, HashSet<string>? family)
    {
        if (app == null)
        {
            return true;
        }

        if (family != null)
        {
            return f.ProcessKey != null && family.Contains(f.ProcessKey);
        }

        return app.Kind != SpectateKind.Process
            ? string.Equals(f.ExecutablePath, app.Identity, StringComparison.OrdinalIgnoreCase)
            : f.ProcessKey == app.Identity;
    }

    private static bool LiveFlowShown(NetworkFlow f, SpectateTarget? app, HashSet<string>? family, FilterQuery kept, FilterQuery conditions)
    {
        // A flow is live only with a non-empty remote address and a state outside the four closing
        // states.
        bool live = f.RemoteAddress.Length > 0 && f.State is not ("Closed" or "Time wait" or "Closing" or "Delete TCB");
        // Also needs a real Pid above zero and the text filter; condition clauses apply only when
        // there are any.
        return live
            && f.Pid > 0
            && FlowOfApp(f, app, family)
            && FilterText(kept.Text, f.ProcessName, f.ExecutablePath, f.RemoteAddress, f.Place?.Owner)
            && (conditions.Clauses.Length == 0 || InvestigationFilter.Matches(conditions, f));
    }

    /// <summary>
    /// Rates are summed only if traffic data is available and every flow is valid and not stale. A
    /// single stale flow zeroes both rates and marks the place invalid.
    /// </summary>
    private static WorldPlace ToWorldPlace(KeyValuePair<string, List<NetworkFlow>> pair, NetworkSnapshot network)
    {
        List<NetworkFlow> flows = pair.Value;
        bool ratesValid = network.TrafficAvailable && flows.All(f => f.RatesValid && !f.IsStale);
        return new WorldPlace(
            pair.Key,
            flows.Count,
            Tally(flows.Select(f => f.ProcessName)),
            Tally(flows.Where(f => f.Place.Owner.Length > 0).Select(f => f.Place.Owner)),
            ratesValid ? flows.Sum(f => f.ReceiveBytesPerSecond) : 0d,
            ratesValid ? flows.Sum(f => f.SendBytesPerSecond) : 0d,
            ratesValid);
    }

    /// <summary>
    /// Orders countries by connection count descending, then by country code.
    /// </summary>
    private static IEnumerable<object?[]> WorldExportRows(WorldTally shownTally, bool today) =>
        shownTally.Countries.Values.OrderByDescending(c => c.Connections).ThenBy(c => c.Country).Select(c => WorldExportCells(c, today));

    /// <summary>
    /// The full export has seven cells: tallied names show "name ×n" when n &gt; 1, and rates are
    /// null when invalid. The today export has four cells listing program names only.
    /// </summary>
    private static object?[] WorldExportCells(WorldPlace c, bool today)
    {
        if (!today)
        {
            return
            [
                IpPlaces.CountryName(c.Country),
                c.Country,
                c.Connections,
                string.Join(", ", c.Programs.Select(x => x.Item2 > 1 ? $"{x.Item1} ×{x.Item2}" : x.Item1)),
                string.Join(", ", c.Owners.Select(x => x.Item2 > 1 ? $"{x.Item1} ×{x.Item2}" : x.Item1)),
                c.RatesValid ? c.Receive : null,
                c.RatesValid ? c.Send : null,
            ];
        }

        return
        [
            IpPlaces.CountryName(c.Country),
            c.Country,
            c.Connections,
            string.Join(", ", c.Programs.Select(x => x.Item1)),
        ];
    }

    /// <summary>
    /// Inverse of WorldToScreen; Y is flipped because screen Y grows downward. With center (0,0),
    /// mid (400,300), scale 2, screen (500,200) maps to world (50,50), and back.
    /// </summary>
    private static Vector2 ScreenToWorld(WorldView view, Vector2 mid, float scale, Vector2 s) =>
        new(view.Center.X + (s.X - mid.X) / scale, view.Center.Y - (s.Y - mid.Y) / scale);

    private static Vector2 WorldToScreen(WorldView view, Vector2 mid, float scale, Vector2 w) =>
        new(mid.X + (w.X - view.Center.X) * scale, mid.Y + (view.Center.Y - w.Y) * scale);

    private static bool IsHomeCountry(WorldShapes.Country c, PlaceSnapshot places) => c.Code == places.Home;

    /// <summary>
    /// Key is "root|generation" only when scanning a disk that has a recipe identity; otherwise it
    /// is empty.
    /// </summary>
    private string RecipeScanKey(bool scan, RecipeQueryContext context)
    {
        if (scan && session.Disks.Containing(context.Folder)?.RecipeIdentity is { } identity)
        {
            return identity.Root + "|" + identity.Generation.ToString();
        }

        return "";
    }
}
