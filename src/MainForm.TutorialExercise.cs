/*
 * Runs an automated check of item menus on a real process row and a real connection row. It adds a
 * temporary list panel filtered to this process and turns process monitoring on, then opens the
 * menu on this program's own row. Next it opens a loopback TCP connection, switches the panel to
 * connections and opens that connection's menu. Each outcome goes into the caller's list through
 * MenuCheck. The finally block removes the panel and restores selection, files focus, the active
 * panel and both monitoring settings, even when a check throws.
 */
global using System;
global using System.Collections.Concurrent;
global using System.Collections.Generic;
global using System.Collections.Specialized;
global using System.ComponentModel;
global using System.Data;
global using System.Data.Common;
global using System.Diagnostics.CodeAnalysis;
global using System.Diagnostics.Eventing.Reader;
global using System.Drawing;
global using System.Globalization;
global using System.Linq;
global using System.Runtime.InteropServices;
global using System.Security.Cryptography;
global using System.Security.Principal;
global using System.Text;
global using System.Text.Json;
global using System.Text.RegularExpressions;
global using System.Threading;
using System.Net;
using System.Net.Sockets;
namespace BrariVo;
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Adds outcomes to checks as it goes, so results recorded before a failure are kept.
    /// </summary>
    private async Task RunTutorialAsync(List<object> checks)
    {
        WorkspaceTab tab = ui.ActiveTab;
        // Remembers the first visible files panel so focus can return to it during cleanup.
        PanelState? files = WorkspaceLayout.VisibleFiles(tab, null).FirstOrDefault();
        SceneItem? previousTarget = ui.Selected;
        // First throws if every leaf is collapsed; the first open leaf's active panel decides
        // where the fixture panel docks.
        string? activeId = tab.Layout.Leaves().First(leaf => !leaf.Collapsed).ActivePanel;
        // With no active panel id, the whole layout root stands in for the leaf.
        LayoutNode activeLeaf = activeId is null ? tab.Layout : WorkspaceLayout.LeafOf(tab.Layout, activeId)!;
        string? previousActivePanel = activeLeaf.ActivePanel;
        bool wasMonitoring = session.Workspace.ProcessMonitoring;
        bool wasNetworkMonitoring = session.Workspace.NetworkMonitoring;
        // A null from TryAdd means there is no free slot, so the run stops before it changes any
        // monitoring state.
        PanelState programPanel = WorkspaceLayout.TryAdd(tab, PanelKind.List, activeId, DockZone.Center) ?? throw new InvalidOperationException("The native item-menu fixture needs one available panel slot.");
        programPanel.ListOf = ListMode.Programs;
        programPanel.FollowTab = false;
        // Filtering on this process's PID keeps the list down to the process that owns the test.
        programPanel.Filter = new()
        {
            Clauses = [new FilterClause(FilterField.Pid, FilterOperator.Equals, [Environment.ProcessId.ToString()], false)]
        };
        // Port 0 lets the system choose a free loopback port, which is read back once the listener
        // starts.
        TcpListener remoteServer = new(IPAddress.Loopback, 0);
        // The item-menu checks' own steps: outcomes recorded before a failure throws, frames, and
        // an item's menu opened as a person opens it.
        Task WaitFramesAsync(List<object> record, int count) => new MenuCheck { checks = record, form = this }.Frames(count);
        void RecordCheck(List<object> record, bool passed, string test) => new MenuCheck { checks = record, form = this }.Check(passed, test);
        // A right click on the item's row where the list draws one for it, else the item selected
        // and the menu key pressed; the menu must open, run nothing, and close on Escape.
        async Task OpenItemMenuAsync(List<object> record, PanelState panel, string key, string kind)
        {
            var menus = new MenuCheck { checks = record, form = this };
            string row = "programs.row." + panel.Id + "." + key;
            // A right click is used when the list has drawn a row for the item. Otherwise the item
            // is selected in code and the menu key opens the menu.
            if (ui.HasControl(row)) await menus.Click(ui.ControlPoint(row), MouseButtons.Right);
            else
            {
                if (kind == "connection") ui.SelectFlow(session.NetworkSnapshot.Flows.First(flow => flow.Key == key));
                else ui.SelectProcess(session.ProcessSnapshot.Processes.First(process => process.Key == key));
                await menus.Frames(2);
                await PressKey(Keys.Apps);
                await menus.Frames(2);
            }
            menus.Check(ui.ContextMenuOpen, "the " + kind + " opens its item menu");
            // Passes only if this process is still alive after the menu opens, so no command has
            // run against it.
            menus.Check(menus.OwnProcessAlive(), "opening the " + kind + "'s menu runs none of its commands");
            await PressEscape();
            await menus.Frames(2);
            menus.Check(!ui.ContextMenuOpen, "Escape closes the " + kind + "'s menu");
        }
        using TcpClient remoteClient = new(AddressFamily.InterNetwork);
        // Stays null until a connection is accepted, so cleanup skips it if a failure comes
        // earlier.
        TcpClient? peerClient = null;
        try
        {
            BringForward(false);
            await WaitFramesAsync(checks, 3);
            RecordCheck(checks, !IsDisposed && renderer is not null, "the owned test form is ready for menu input");
            // Passing false for requestElevation keeps the run from asking for elevated rights.
            await session.SetProcessMonitoringAsync(true, requestElevation: false);
            session.SaveSettings();
            await WaitFramesAsync(checks, 5);
            // Wait until a process snapshot holds this process and a scene has been drawn, so the
            // process row is in the list before the menu opens. The wait gives up after 15
            // seconds.
            await WaitUntil(() => session.ProcessSnapshot.Processes.Any(candidate => candidate.Pid == Environment.ProcessId && candidate.ExitedUtc is null) && scene is not null, 15_000);
            // Uses the same predicate as the wait, so this picks the live entry the wait was
            // watching for.
            ProcessEntity process = session.ProcessSnapshot.Processes.First(candidate => candidate.Pid == Environment.ProcessId && candidate.ExitedUtc is null);
            await OpenItemMenuAsync(checks, programPanel, process.Key, "program");

            remoteServer.Start();
            int port = ((IPEndPoint)remoteServer.LocalEndpoint).Port;
            // The client connects before the accept call, which then takes that pending connection
            // as the peer.
            await remoteClient.ConnectAsync(IPAddress.Loopback, port);
            peerClient = await remoteServer.AcceptTcpClientAsync();
            programPanel.ListOf = ListMode.Connections;
            session.SaveSettings();
            await session.SetNetworkMonitoringAsync(true, requestElevation: false);
            await WaitFramesAsync(checks, 6);
            // The client's remote port equals the listener's port, so PID plus that port
            // identifies this one flow.
            await WaitUntil(() => session.NetworkSnapshot.Flows.Any(flow => flow.Pid == Environment.ProcessId && flow.RemotePort == port), 15_000);
            NetworkFlow peer = session.NetworkSnapshot.Flows.First(flow => flow.Pid == Environment.ProcessId && flow.RemotePort == port);
            // Adds the remote port to the PID clause so the list shows only the test connection.
            ui.SetPanelFilterQuery(programPanel.Id, new FilterQuery
            {
                Clauses =
                [
                    new FilterClause(FilterField.Pid, FilterOperator.Equals, [Environment.ProcessId.ToString()], false),
                    new FilterClause(FilterField.RemotePort, FilterOperator.Equals, [port.ToString()], false)
                ]
            });
            await WaitFramesAsync(checks, 6);
            await OpenItemMenuAsync(checks, programPanel, peer.Key, "connection");
            // Confirms that the flow still exists with the same key and owner after its menu
            // closed.
            RecordCheck(checks, session.NetworkSnapshot.Flows.Any(flow => flow.Key == peer.Key && flow.Pid == Environment.ProcessId), "connection commands retain the owned local peer and process identity");
        }
        finally
        {
            // Sends a key release with no key, so no modifier state carries over from the run.
            FeedKey(new(Keys.None), false);
            ui.Escape();
            peerClient?.Dispose();
            remoteServer.Stop();
            WorkspaceLayout.Remove(tab, programPanel.Id);
            // Restores the earlier active tab only if that panel is still in some leaf.
            if (previousActivePanel is not null && WorkspaceLayout.LeafOf(tab.Layout, previousActivePanel) is LayoutNode restored)
            {
                restored.Active = restored.Panels.IndexOf(previousActivePanel);
            }
            ui.ClearSelection();
            if (previousTarget is not null)
            {
                ui.SelectItem(previousTarget);
            }
            if (files is not null)
            {
                ui.FocusFiles(files.Id);
            }
            // Puts both monitors back as they were before the run, then saves the settings.
            await session.SetProcessMonitoringAsync(wasMonitoring, requestElevation: false);
            await session.SetNetworkMonitoringAsync(wasNetworkMonitoring, requestElevation: false);
            session.SaveSettings();
            await WaitFramesAsync(checks, 3);
        }
    }
}
