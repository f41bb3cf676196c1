/*
 * Fills the lower part of an item's context menu. When the menu is on files or folders, the file
 * commands appear. When the item is a running program that may be ended, the end commands appear.
 * The two blocks are independent, so a single menu can show both. While the view is frozen, every
 * command is greyed. Each menu item is followed by a Record call under a "context." name.
 */
using ImGuiNET;

namespace BrariVo;

// The item menu's own actions: what a file or folder can have done to it, and ending a program.
public sealed partial class CompactUi
{
    /// <summary>The actions on what the item menu is about: files and folders through the shell and the
    /// file jobs, a running program by ending it.</summary>
    void DrawItemActions(SceneItem? item, ProcessEntity? process = null)
    {
        // With no item nothing is drawn, not even the file commands for a menu file target.
        if (item is null) return;
        if (menuFileTarget is { } target && target.Paths.Length > 0)
        {
            var paths = target.Paths;
            bool one = paths.Length == 1;
            var path = target.Path;
            // The origin panel is looked up in the active tab only. When it is absent or empty,
            // panel stays null, and the Files-only commands below are left out.
            var panel = target.OriginPanelId is { Length: > 0 } id ? ActiveTab.Panel(id) : null;
            Separator();
            // Everything up to the matching EndDisabled is greyed while frozen. The pair must stay
            // balanced around every early branch.
            ImGui.BeginDisabled(Frozen);
            // Open is offered for any count but enabled only up to McpOpenLimit. Without listed
            // items, each path becomes an entry, and Directory.Exists is checked per path to mark
            // folders.
            if (ImGui.MenuItem(one ? "Open" : $"Open {paths.Length:N0} items", "", false, paths.Length <= McpOpenLimit))
                OpenFileItems(target.Items.Length > 0 ? target.Items : [.. paths.Select(p => new BrowseEntry(p, Paths.Name(p), Directory.Exists(p), 0, null))], target.OriginPanelId);
            Record("context.open");
            if (one && !target.IsDirectory && ImGui.MenuItem("Open with…")) Shell(owner => ShellActions.OpenWith(owner, path));
            Record("context.open-with");
            if (one && ImGui.MenuItem(ShowInExplorerLabel)) ShowInExplorer(path, target.IsDirectory);
            Record("context.explorer");
            Separator();
            if (ImGui.MenuItem("Cut", "Ctrl+X")) FilesClipboard(paths, true);
            Record("context.cut");
            if (ImGui.MenuItem("Copy", "Ctrl+C")) FilesClipboard(paths, false);
            Record("context.copy");
            // Paste is enabled only while the shell clipboard holds file paths, and it pastes into
            // the target's paste destination, not necessarily the clicked item.
            if (ImGui.MenuItem("Paste", "Ctrl+V", false, ShellActions.ClipboardFiles().Paths.Length > 0)) FilesPaste(target.PasteDestination);
            Record("context.paste");
            if (panel is { Kind: PanelKind.Files }) DrawFilesTransferCommands(panel, paths);
            Separator();
            if (ImGui.MenuItem(one ? "Rename…" : $"Rename {paths.Length:N0} items…", "F2"))
            {
                // A multi-item rename needs a Files origin panel for the batch dialog; otherwise
                // the click does nothing. A single rename opens the rename prompt with the current
                // name filled in and any earlier error cleared.
                if (!one && panel is { Kind: PanelKind.Files }) OpenBatchRename(panel, paths);
                else if (one)
                {
                    renameRequest = new RenameRequest(path, Paths.Name(path), target.IsDirectory);
                    renameInput = renameRequest.Name;
                    actionError = "";
                    actionRequested = true;
                }
            }
            Record("context.rename");
            // The directory flag is passed only for one item; for several, null is passed.
            if (ImGui.MenuItem("Move to Recycle Bin…", "Del")) RequestRecycle(paths, one ? target.IsDirectory : null);
            Record("context.recycle");
            // New items can be made only inside a single folder.
            if (target.IsDirectory && one) DrawNewMenu(path, panel);
            if (one) DrawAddFavouriteMenu(path, target.IsDirectory);
            DrawWindowsMenu(paths, "");
            if (one && ImGui.MenuItem("Properties")) Shell(owner => ShellActions.Properties(owner, path));
            Record("context.properties");
            ImGui.EndDisabled();
        }
        // This block comes after the file block, outside its disabled range, so a program item can
        // show both.
        if (item.IsProcess && EndOffered(item, process))
        {
            var keys = EndKeysOf(item, process);
            var name = process?.Name ?? item.Label;
            Separator();
            // The end commands are greyed while frozen or when no process keys were found to end.
            ImGui.BeginDisabled(Frozen || keys.Length == 0);
            if (ImGui.MenuItem("End task")) RequestEnd(name, keys, false);
            Record("context.end");
            Tip("Ends " + name + ". Unsaved work in it is lost; a confirmation comes first.");
            if (ImGui.MenuItem("End task and its children")) RequestEnd(name, keys, true);
            Record("context.end-tree");
            Tip("Ends " + name + " and every program it started, as BrariVo last saw them.");
            ImGui.EndDisabled();
        }
    }
}
