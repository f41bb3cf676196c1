/*
 * Drives a real MCP stdio client process against the running form and records what it proves.
 * StdioClient writes one JSON-RPC request per line to the client's input and reads one reply line
 * back. It unwraps tool results and turns tool errors into McpRefusal. WorkspaceExercise keeps the
 * transcript and the list of passed checks and appends a progress line per check. WorkspaceScope
 * carries state between workspace steps, such as the tab, revision, panels and fixture, and wraps
 * each tool call with that state.
 */
using System.Diagnostics;
using System.Text.Json;

namespace BrariVo;

public sealed partial class MainForm:Form
{
sealed class WorkspaceExercise
{
public List<string> checks;
public string phase;
public List<object> transcript;
public Process client;
public MainForm Form;
/// <summary>
/// Throws before recording anything, so checks and the progress file only ever hold passed
/// descriptions, each with its phase and UTC time.
/// </summary>
internal void Check(bool value,string description)
{
if(!value) throw new InvalidOperationException(description);
checks.Add(description);
File.AppendAllText(Path.Combine(Form.runtime,"workspace-mcp-progress.jsonl"),JsonSerializer.Serialize(new{phase,description,time=DateTime.UtcNow})+"\n");
}
internal async Task ExpectRefusal(Func<Task<JsonElement>> action,string description)
{
// Only an McpRefusal counts as a refusal. A successful call fails the check, and any other
// exception propagates.
bool refused=false;
try{await action();}catch(McpRefusal){refused=true;}
Check(refused,description);
}
}

sealed class StdioClient
{
public ApplicationHost host;
public int sequence;
public WorkspaceExercise Exercise;
internal void SetAccess(McpLevel level)
{Exercise.Form.settings.McpLevel=host.Settings.McpLevel=level;Exercise.Form.settings.McpEnabled=host.Settings.McpEnabled=level>=McpLevel.Read;host.Session.SaveSettings();host.Session.FlushSettings();}
internal async Task<JsonElement> CallAsync(string method,object parameters)
{
// Ids rise by one per call. The reply must echo the same id, so a stray or out-of-order line fails
// the call with IOException, as does an error member.
int id=++sequence;
var request=JsonSerializer.Serialize(new{jsonrpc="2.0",id,method,@params=parameters});
Exercise.transcript.Add(new{Direction="client",Line=request});
await Exercise.client.StandardInput.WriteLineAsync(request);await Exercise.client.StandardInput.FlushAsync();
// Waits at most 30 seconds. A null line means the client closed its output.
string reply=await Exercise.client.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30))??throw new IOException("Stdio client closed output.");
Exercise.transcript.Add(new{Direction="server",Line=reply});using var document=JsonDocument.Parse(reply);
if(document.RootElement.GetProperty("id").GetInt32()!=id||document.RootElement.TryGetProperty("error",out _)) throw new IOException("Unexpected JSON-RPC reply.");
// Cloned because the parsed document is disposed when the method returns.
return document.RootElement.GetProperty("result").Clone();
}
internal async Task<JsonElement> CallToolAsync(string name,object arguments)
{
var envelope=await CallAsync("tools/call",new{name,arguments});
// The tool's JSON payload arrives as text in the first content item. It is parsed before the
// isError flag is checked, so a refusal carries the payload's raw JSON.
using var document=JsonDocument.Parse(envelope.GetProperty("content")[0].GetProperty("text").GetString()!);
if(envelope.TryGetProperty("isError",out var error)&&error.GetBoolean()) throw new McpRefusal(document.RootElement.GetRawText());
return document.RootElement.Clone();
}
internal async Task<JsonElement> WaitForPanelRowsAsync(string panel)
{
// Polls at least once, asking for up to 200 rows and waiting three frames between tries, for about
// 20 seconds. On timeout it reports the last response.
var deadline=Stopwatch.StartNew();
JsonElement response=default;
do
{
response=await CallToolAsync("get_panel",new{panel,maximumRows=200});
if(response.TryGetProperty("rows",out var rows)&&rows.GetArrayLength()>0) return response;
await Exercise.Form.WaitFramesAsync(3);
}
while(deadline.Elapsed<TimeSpan.FromSeconds(20));
throw new TimeoutException($"No prepared rows for {panel}: {response.GetRawText()}");
}
internal Task<JsonElement> GetViewAsync()=>CallToolAsync("get_view",new{});
}

sealed class WorkspaceScope
{
public JsonElement definition;
public string requestId;
public string tab;
public string programs;
public JsonElement? drawn;
public JsonElement held;
public int pathColumn;
public int cpuColumn;
public string revision;
public JsonElement current;
public string fixture;
public DateTime newer;
public string archivePanel;
public string workspaceId;
public string archiveTab;
public StdioClient Client;
internal Task<JsonElement> ApplyChangedRetry()=>Client.CallToolAsync("apply_workspace",new{definition=Named(definition,"Changed retry"),requestId});
internal async Task ExpectDiscardedPanelAsync(bool revoke)
{
// The hook blocks panel preparation until released. That gives a window, after entered fires, to
// revoke access or rename the saved panel while the get_panel answer is still pending.
var entered=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
var release=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
var form=Client.Exercise.Form;form.ui.McpPanelPreparationForExercise=async token=>
{
entered.TrySetResult(true);await release.Task.WaitAsync(token);
};var saved=form.settings.Workspaces.Single(IsTab).Panel(programs);string title=saved.Title;
try{Task<JsonElement> pending=Client.CallToolAsync("get_panel",new{panel=programs});
await entered.Task.WaitAsync(TimeSpan.FromSeconds(5));
if(revoke) Client.SetAccess(McpLevel.Read);else saved.Title="Edited while preparing";
release.TrySetResult(true);await Client.Exercise.ExpectRefusal(()=>pending,revoke?"permission revocation discards an already-preparing real stdio panel answer":"a target edit discards an already-preparing real stdio panel answer");
}finally{release.TrySetResult(true);form.ui.McpPanelPreparationForExercise=null;saved.Title=title;Client.SetAccess(McpLevel.Arrange);}
}
internal bool IsTab(WorkspaceTab w)=>w.Id==tab;
internal string DescribeDrawnDifference()
{
if(!drawn.HasValue) return "; no drawn table";
string[] mcpRows=held.GetProperty("rows").EnumerateArray().Select(r=>r.GetRawText()).ToArray();
string[] drawnRows=drawn.Value.GetProperty("rows").EnumerateArray().Select(r=>r.GetRawText()).ToArray();
// Compares rows only up to the shorter count. With 3 MCP rows and 2 drawn rows that match, the
// result is -1, and only the counts are reported.
int difference=Enumerable.Range(0,Math.Min(mcpRows.Length,drawnRows.Length)).FirstOrDefault(i=>mcpRows[i]!=drawnRows[i],-1);
return $"; {mcpRows.Length} MCP rows, {drawnRows.Length} drawn"+(difference<0?"":$", first difference at row {difference}: MCP {mcpRows[difference]} drawn {drawnRows[difference]}");
}
internal (string Key,double? Cpu) RowKey(JsonElement row,int index)
{
// Falls back to the row index when the path cell is null, so keys stay distinct. Paths are
// upper-cased so that case does not split keys.
string key=row[pathColumn].GetString()?.ToUpperInvariant()??$"process:{index}";
double? cpu=row[cpuColumn].ValueKind!=JsonValueKind.Number?null:row[cpuColumn].GetDouble();
return (key,cpu);
}
internal Task<JsonElement> ApplyCurrentDefinition()=>Client.CallToolAsync("apply_workspace",new{tab,revision,definition=current.GetProperty("definition")});
internal void WriteArchiveFixture()
{
using DiskStore store=new(Path.Combine(Client.Exercise.Form.runtime,"roots","workspace-archive-proof.sqlite"),fixture,false);
store.Upsert(new DiskEntry(0,fixture,"",Path.GetFileName(fixture),true,0,newer,1,0,null,false),1,DateTime.UtcNow,false,null);
// Modified times sit two days before, at, and one day after newer, with one file that is not a
// .rar. This gives a search known inputs on both sides of the date.
foreach((string name,DateTime modified) in new[]{("old.rar",newer.AddDays(-2)),("new Žąsis.rar",newer),("ignored.txt",newer.AddDays(1))})
{
string file=Path.Combine(fixture,name);
File.WriteAllText(file,"owned workspace fixture");
File.SetLastWriteTimeUtc(file,modified);
store.Upsert(new DiskEntry(0,file,fixture,name,false,new FileInfo(file).Length,modified,1,new FileInfo(file).Length,null,false),1,DateTime.UtcNow,false,null);
}
store.SetMeta("finished","{\"unreadable\":false}");
}
internal NameResults FindArchives()=>new NameIndex(Client.Exercise.Form.runtime).Find(new SearchDefinition("*.rar",fixture,true,SearchKind.Both,SearchDateMode.Any,null,null,SearchSort.Modified,true).Resolve(DateTimeOffset.UtcNow,null),default,true,null);
/// <summary>
/// True only once the drawn table has exactly two rows, the number of .rar files
/// WriteArchiveFixture writes.
/// </summary>
internal bool ArchiveDrawn()=>Client.Exercise.Form.ui.WorkspaceMcpDrawnTable(archivePanel,200) is JsonElement table&&table.GetProperty("rows").GetArrayLength()==2;
internal Task<JsonElement> ApplyDenied()=>Client.CallToolAsync("apply_workspace",new{definition,requestId="denied"});
/// <summary>
/// Takes the revision from the last fetched current workspace, not from the revision field.
/// </summary>
internal Task<JsonElement> SaveWorkspace()=>Client.CallToolAsync("save_workspace",new{tab,revision=current.GetProperty("revision").GetString()});
internal Task<JsonElement> OpenArchiveWorkspace()=>Client.CallToolAsync("open_workspace",new{workspaceId});
internal Task<JsonElement> GetWorkspace()=>Client.CallToolAsync("get_workspace",new{tab});
internal bool IsArchiveTab(WorkspaceTab w)=>w.Id==archiveTab;
}
}
