using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ImGuiNET;
using System.Numerics;

namespace BrariVo;

public sealed partial class CompactUi
{
    /// The editable path box and the crumb slide the Files toolbar docks.
    AddressHost FilesHost(PanelState p) => new()
    {
        Panel = p,
        Record = "files.address",
        Path = p.Folder,
        Go = path => BrowseTo(p, path, true),
        Typed = text => GoToAddress(p, text),
        Middle = path => NewFolderTab(p, path),
        PartTip = "Click to go there; middle-click opens another folder tab; right-click for more.",
        Items = path =>
        {
            // The empty path is This PC, so only that crumb offers the place favourite.
            if (path.Length == 0) DrawAddPlaceFavouriteMenu(SystemPlaceKind.ThisPC);
            if (ImGui.MenuItem("Open in new folder tab")) NewFolderTab(p, path);
            var other = OtherFiles(p);
            if (other != null && ImGui.MenuItem("Open in the other panel"))
                BrowseTo(other, path, true);
            DrawFolderOperations(path);
            if (ImGui.MenuItem("Properties", "", false, path.Length > 0))
                Shell(owner => ShellActions.Properties(owner, path));
        },
    };

    /// A crumb button: flat text until hovered, which is what makes it read as
    /// a button.
    bool CrumbButton(string label, float width, float height, Vector4 color)
    {
        var o = ImGui.GetCursorScreenPos();
        bool clicked = ImGui.InvisibleButton(label, new Vector2(width, height));
        bool hovered = ImGui.IsItemHovered();
        bool held = ImGui.IsItemActive();
        var draw = ImGui.GetWindowDrawList();
        // The highlight is inset by 2 units at the top and bottom so neighbouring crumbs stay
        // visually apart.
        var min = o + new Vector2(0, S(2));
        var max = o + new Vector2(width, height - S(2));
        if (hovered || held)
        {
            draw.AddRectFilled(min, max, Palette.U(held ? Palette.Field : Palette.Hover));
            Bevel.Draw(draw, min, max, held ? Relief.Sunken : Relief.Raised);
        }
        var s = ImGui.CalcTextSize(label);
        // The label is centred in the button; its colour switches to the primary colour on hover.
        draw.AddText(o + new Vector2((width - s.X) / 2, (height - s.Y) / 2),
            Palette.U(hovered ? Palette.Primary : color), label);
        return clicked;
    }

    /// One crumb's folders, all of them, read from the shared listing: one
    /// scrolling popup, one folder per row, sized to its rows, with the same
    /// commands a tree row gets (FileItemRowCommands).
    void DrawCrumbFolders(AddressHost host, string path, string? onPath)
    {
        UiFonts.Push(UiFonts.Body);

        // The popup is at most 420 units wide and at most 24 rows of 24 units tall, clamped to the
        // viewport with 16 units of margin, and never given a zero size.
        float width = Math.Max(1F, Math.Min(S(420), viewport.X - S(16)));
        ImGui.SetNextWindowSizeConstraints(
            new Vector2(Math.Min(S(160), width), 0),
            new Vector2(width, Math.Max(1F, Math.Min(S(24) * 24, viewport.Y - S(16)))));
        if (ImGui.BeginPopup("crumb-folders"))
        {
            var result = session.Browser.Get(path);
            // A null result means the listing has not arrived yet; the popup redraws each frame
            // until it does.
            if (result == null) TextDisabled("Listing…");
            else
            {
                var folders = result.Entries.Where(e => e.IsDirectory
                    && (Settings.ShowHiddenFiles || !e.Hidden))
                    .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToArray();
                if (folders.Length == 0) TextDisabled("No folders inside.");
                foreach (var child in folders)
                {
                    // The child on the currently open path is highlighted, with names compared
                    // ignoring case as Windows paths are.
                    bool onRail = onPath != null && child.Path.Equals(onPath, StringComparison.OrdinalIgnoreCase);
                    if (onRail) ImGui.PushStyleColor(ImGuiCol.Text, Palette.Primary);
                    if (ImGui.Selectable(child.Name + "##" + child.Path, onRail)) host.Go(child.Path);
                    // Every command a row has a right-button menu for in the
                    // file surface, reachable here without a second click.
                    FileItemRowCommands(child, host.Panel.Id);
                    if (onRail) ImGui.PopStyleColor();
                }
            }
            EndPopup();
        }
        ImGui.PopFont();
    }

    /// The crumbs of a folder path, as label and path: This PC, the root, then
    /// each folder below it.
    public static List<(string Label, string Path)> AddressCrumbs(string folder)
    {
        var crumbs = new List<(string Label, string Path)> { ("This PC", "") };
        if (folder.Length == 0) return crumbs;
        // A path with no root, such as a relative one, becomes a single crumb after This PC.
        string root = Paths.Root(folder) ?? "";
        if (root.Length == 0)
        {
            crumbs.Add((folder, folder));
            return crumbs;
        }
        // The label drops the trailing backslash while the path keeps it, so "C:\" is shown as
        // "C:" but browses to "C:\".
        crumbs.Add((root.TrimEnd('\\'), root.EndsWith('\\') ? root : root + "\\"));
        // Parts are joined without a trailing separator: "C:\a\b" yields "C:\a" and then "C:\a\b".
        string at = root.TrimEnd('\\');
        foreach (string part in folder[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            at = at + "\\" + part;
            crumbs.Add((part, at));
        }
        return crumbs;
    }

    /// Tab completion in the address box: cycles through the folders whose
    /// names start with what follows the last separator.
    /// The completion callback of one address box, made once per box.
    unsafe ImGuiInputTextCallback CompletionOf(AddressState view) => raw => CompleteAddress(view, raw);

    unsafe int CompleteAddress(AddressState view, ImGuiInputTextCallbackData* raw)
    {
        var data = new ImGuiInputTextCallbackDataPtr(raw);
        string text = Encoding.UTF8.GetString((byte*)data.Buf, data.BufTextLen);
        // Item1 is the originally typed text, Item2 the last inserted completion, and Item3 the
        // cycle count. Any text that differs from the last completion restarts the cycle from what
        // was typed.
        var completion = view.Completion ?? default;
        if (view.Completion == null || !text.Equals(completion.Item2, StringComparison.Ordinal))
        {
            completion = (text, text, 0);
            view.Completion = completion;
        }
        string typed = completion.Item1;
        int cut = typed.LastIndexOf('\\');
        // Completion only works after a separator: "C:\Pro" lists C:\ and matches names starting
        // with "Pro", while text with no backslash completes nothing.
        string folder = cut >= 0 ? typed[..(cut + 1)] : "";
        string prefix = cut >= 0 ? typed[(cut + 1)..] : typed;
        if (folder.Length == 0) return 0;
        var listing = session.Browser.Get(FolderBrowser.Key(Environment.ExpandEnvironmentVariables(folder)));
        if (listing == null) return 0;
        var names = listing.Entries
            .Where(e => e.IsDirectory && e.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(e => e.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        if (names.Length == 0) return 0;
        // The modulo wraps the cycle, so with three matches the fourth Tab goes back to the first.
        string next = folder + names[completion.Item3 % names.Length];
        view.Completion = (completion.Item1, next, completion.Item3 + 1);
        // The whole buffer is replaced so that the completed path stays in the same form as what
        // was typed, with its folder part left unchanged.
        data.DeleteChars(0, data.BufTextLen);
        data.InsertChars(0, next);
        return 0;
    }

    /// Where a typed address goes: an existing file is selected in its folder;
    /// anything else is a folder, relative ones against the one in use.
    void GoToAddress(PanelState p, string typed)
    {
        // The folder and home path are read before Run, so the async work resolves against the
        // panel as it was when the address was typed.
        string current = p.Folder;
        string? home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Run(async () =>
        {
            var path = ResolveAddress(typed, current, home);
            if (path == null) return;
            try
            {
                // File system checks can throw for odd paths, so any exception is reported rather
                // than left to escape the background task.
                if (File.Exists(path)) ShowInFolder(p, path);
                else if (Directory.Exists(path)) BrowseTo(p, path);
                else session.ReportMessage("Not a folder or file: " + path);
            }
            catch (Exception ex) { session.ReportMessage(ex.Message); }
        });
    }

    /// Reveals a file in the folder that holds it and selects the file.
    void ShowInFolder(PanelState p, string path)
    {
        // The selection is set after BrowseTo so that the new folder's view holds it.
        BrowseTo(p, Paths.Parent(path), true);
        var view = FilesOf(p);
        view.Selected.Clear(); view.Selected.Add(path);
        view.Anchor = path; view.Cursor = path;
        view.ScrollToCursor = true;
    }

}
