/*
 * Handles one MCP tool request on the host. It checks the access level and the welcome state, then
 * answers open, replayed-apply and multi-window get_view requests itself. Other requests go to the
 * target window's form, and the reply is widened with window, launcher and capacity data. Every
 * outcome the code catches reaches the caller only through the pending TaskCompletionSource. Check
 * and LauncherRowPoint support a launcher exercise that records each check and stops at the first
 * failure.
 */
using System.Threading;
using System.Text.Json;
using System.Text.Unicode;
using Microsoft.Win32;
using static BrariVo.BuiltInWorkspaces;
using static System.Environment;
using static System.Numerics.Vector2;
using static System.Nullable;
using static System.StringComparer;
using static System.StringSplitOptions;

namespace BrariVo;

internal sealed partial class ApplicationHost:ApplicationContext
{
	/// <summary>
	/// Being async void, nothing is returned or awaited, so every caught outcome must go through
	/// pending.
	/// </summary>
	private async void ProcessAppMcpRequest(McpLink.Request request,TaskCompletionSource<object> pending,CancellationToken token)
	{
		if(token.IsCancellationRequested||exiting)
		{
			pending.TrySetException(new McpRefusal("BrariVo is closing."));
			return;
		}
		try
		{
			McpTools.Tool? tool=McpTools.Find(request.Tool);
			// A tool that McpTools.Find does not know is held to the Act level.
			McpLevel required=tool?.Level??McpLevel.Act;
			if(Settings.McpLevel<required)throw new McpRefusal(McpLevels.Refusal(required));
			if(request.Tool is"save_workspace"or"open_workspace"or"apply_workspace"&&Settings.FirstRunVersion<5)
				throw new McpRefusal("Finish the welcome dialog in BrariVo first.");
			if(request.Tool=="open_workspace")
			{
				pending.TrySetResult(McpOpenSavedWorkspace(request));
				return;
			}
			// A saved replay is reused only when no tab argument is given and TryReplayWorkspace
			// returns a result.
			if(request.Tool=="apply_workspace"&&!request.Arguments.TryGetProperty("tab",out _)&&
				TryReplayWorkspace(request.Arguments) is{} exact)
			{
				NoteMcp(request,"reused the workspace from this request",null,null);
				pending.TrySetResult(exact);
				return;
			}
			// Without a windowId and with zero or several windows, no target can be chosen, so the
			// inventory is returned instead and logged through NoteMcpRefusal with no message.
			if(request.Tool=="get_view"&&!request.Arguments.TryGetProperty("windowId",out _)&&windows.Count!=1)
			{
				pending.TrySetResult(new
				{
					requiredAccess=Settings.McpLevel.ToString(),
					windows=WindowInventory(),
					pendingOperations=Jobs.Pending.Select(j=>new{jobId=j.Id,operation=j.Label,status=j.Started?"running":"waiting"}).ToArray(),
					history=new{undo=Jobs.History.NextUndo?.Label,redo=Jobs.History.NextRedo?.Label},
					askBeforeActing=Settings.McpAsks,
					launcher=LauncherInventory(),
					capacity=WorkspaceCapacityInventory()
				});
				NoteMcpRefusal(request,null);
				return;
			}
			WindowEntry target=ResolveTarget(request.Arguments);
			if(request.Tool=="save_workspace")
			{
				pending.TrySetResult(McpSaveWorkspace(request,target));
				return;
			}
			if(request.Tool=="create_tab"&&!CanAddWorkspace())throw new McpRefusal(
				"The open-workspace limit has been reached across windows, including windows saved for restoration. Close an open workspace, or restore and close a saved window.");
			object result=await target.Form.AnswerForHostAsync(request,token);
			// The level is checked again after the await, since the setting may have been lowered
			// while the form worked.
			if(Settings.McpLevel<required)throw new McpRefusal(McpLevels.Refusal(required));
			if(request.Tool is"get_view"or"get_workspace"or"check_workspace"or"apply_workspace")
			{
				JsonElement json=JsonSerializer.SerializeToElement(result);
				// Clone detaches each value from the serialized element, and Ordinal keys let the
				// added windowId and capacity entries replace properties of exactly the same name.
				Dictionary<string,object?> values=json.EnumerateObject().ToDictionary(p=>p.Name,p=>(object?)p.Value.Clone(),Ordinal);
				values["windowId"]=target.Record.Id;
				if(request.Tool=="check_workspace")values["capacity"]=WorkspaceCapacityInventory();
				if(request.Tool=="get_view")
				{
					values["windows"]=WindowInventory();
					values["launcher"]=LauncherInventory();
					values["capacity"]=WorkspaceCapacityInventory();
				}
				result=values;
			}
			pending.TrySetResult(result);
		}
		catch(OperationCanceledException){pending.TrySetException(new McpRefusal("The target window closed or the request stopped waiting; nothing further was done."));}
		catch(McpRefusal refusal){NoteMcpRefusal(request,refusal.Message);pending.TrySetException(refusal);}
		catch(Exception exception)when(exception is not OutOfMemoryException)
		{
			pending.TrySetException(exception);
		}
	}

	private static void Check(List<object> checks,bool value,string text)
	{
		checks.Add(new{check=text,passed=value});
		// The failed check is recorded before the throw, so the list ends with the check that
		// stopped the exercise.
		if(!value)throw new InvalidOperationException(text);
	}

	private async Task<Point> LauncherRowPoint(List<object> checks,string sourceId)
	{
		Point pointer=Cursor.Position;
		ShowWorkspaceMenu();
		// The short delay gives the menu time to show before its bounds and rows are read.
		await Task.Delay(100);
		Check(checks,workspaceMenu.Visible&&Screen.FromPoint(pointer).WorkingArea.Contains(workspaceMenu.Bounds),
			"the launcher opens inside the pointer monitor's working area");
		var rows=workspaceMenu.RowsForExercise;
		WorkspaceTab[] saved=LauncherList.Visible(Settings.Workspaces,Settings.LauncherHidden);
		// Expected order: every built-in entry, then the visible saved workspaces matched by id
		// and name, then a final Customize row with no key.
		Check(checks,rows.Take(All.Length).Select(row=>row.BuiltIn).SequenceEqual(All.Select(entry=>(Entry?)entry))&&
			rows.Skip(All.Length).SkipLast(1).Select(row=>(row.WorkspaceId,row.Label)).
			SequenceEqual(saved.Select(tab=>(tab.Id,tab.Name)))&&
			rows[^1] is{Kind:LauncherRowKind.Customize,Label:"Customize list…",Key:null},
			"the launcher shows built-ins, visible saved workspaces in order, then Customize");
		return workspaceMenu.RowPointForExercise(sourceId);
	}
}
