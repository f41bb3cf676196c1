/*
 * Helpers that drive the form from scripted checks and test whether session and scene state is
 * ready. Frames are pumped by waking a frame and waiting, under a timeout, until the renderer's
 * frame count passes the value read before the wake. Synthetic mouse and Escape input goes through
 * the form's own handlers, with frames pumped between events so each event is processed before the
 * next one. Check throws on the first false condition and records each passing one in the audit.
 * Static JSON helpers build and read panel payloads.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json;
using ImGuiNET;
namespace BrariVo; public sealed partial class MainForm:Form
{
/// <summary>
/// A null Apps array makes SceneAvailable false, because a null length compared with zero is false;
/// PerfFixtureAvailable needs more than two resources and at least one bucket with CPU samples.
/// </summary>
bool SceneAvailable(){var instruments=session.Instruments;return instruments.Apps?.Length>0; } bool PerfFixtureAvailable()=>session.Machine.Snapshot.Resources.Length>2 && session.Usage.Buckets.Any(b=>b?.Cpu?.Length > 0); bool ProgramRowsAvailable()=>ui.HasControl("performance.who.0"); bool ReadyScene()=>scene?.Items.Length > 0 && !session.Opening; bool RowStateVisible() => session.Message.Contains("At most",StringComparison.Ordinal);
/// <summary>
/// A missing renderer counts as zero frames, so the wait condition cannot become true without one.
/// </summary>
async Task Frames(int count) { for(var i=0;i<count;i++) { var before=renderer?.Stats.Frames??0L; WakeFrame(false); await WaitUntil(()=>(renderer?.Stats.Frames??0L)>before && !frameInProgress && !renderingSuspended,5000); } }
/// <summary>
/// Takes the top-centre of the item's box (centre X and Z, maximum Y) and applies the perspective
/// divide. It then maps NDC x from -1..1 to 0..Width and flips y, so NDC (0,0) lands at (Width/2,
/// Height/2) inside the map before ToClient.
/// </summary>
Vector2 ItemTop(SceneItem item) { var top=(item.Minimum+item.Maximum)*0.5f; top.Y=item.Maximum.Y; var clip=Vector4.Transform(new Vector4(top,1f),camera.ViewProjection(ui.MapRect.Aspect)); return ui.MapRect.ToClient(new Vector2((clip.X/clip.W+1f)*ui.MapRect.Width*0.5f,(1f-clip.Y/clip.W)*ui.MapRect.Height*0.5f)); }
async Task Hover(Vector2 at) { OnMouseMove(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.None,0,(int)at.X,(int)at.Y,0)); await Frames(2); }
/// <summary>
/// Two frames between down and up let the press register as its own frame rather than merging with
/// the release.
/// </summary>
async Task ClickCanvas(Vector2 at) { await Hover(at); OnMouseDown(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.Left,1,(int)at.X,(int)at.Y,0)); await Frames(2); OnMouseUp(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.Left,1,(int)at.X,(int)at.Y,0)); await Frames(2); }
/// <summary>
/// A single frame between each event keeps both presses close together in time.
/// </summary>
async Task DoubleClickCanvas(Vector2 at) { await Hover(at); for(var press=0;press<2;press++) { OnMouseDown(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.Left,1,(int)at.X,(int)at.Y,0)); await Frames(1); OnMouseUp(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.Left,1,(int)at.X,(int)at.Y,0)); await Frames(1); } }
async Task RightClickCanvas(Vector2 at) { await Hover(at); OnMouseDown(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.Right,1,(int)at.X,(int)at.Y,0)); await Frames(2); OnMouseUp(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.Right,1,(int)at.X,(int)at.Y,0)); await Frames(2); }
async Task EscapeOnce() { FeedKey(new KeyEventArgs(Keys.Escape),true); await Frames(2); FeedKey(new KeyEventArgs(Keys.Escape),false); await Frames(2); }
/// <summary>
/// The description is both the exception message and the audit entry, so only passing checks are
/// listed.
/// </summary>
static void Check(bool value,string description,ref VisualCaptureAudit a) { if(!value)throw new InvalidOperationException(description); a.checks.Add(description); }
async Task ClickFrames(int count) { for(var i=0;i<count;i++) { var before=renderer?.Stats.Frames??0L; WakeFrame(false); await WaitUntil(()=>(renderer?.Stats.Frames??0L)>before && !frameInProgress && !renderingSuspended,5000); } }
async Task PressCanvas(Vector2 at) { OnMouseMove(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.None,0,(int)at.X,(int)at.Y,0)); await ClickFrames(2); OnMouseDown(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.Left,1,(int)at.X,(int)at.Y,0)); await ClickFrames(2); OnMouseUp(this,new MouseEventArgs(System.Windows.Forms.MouseButtons.Left,1,(int)at.X,(int)at.Y,0)); await ClickFrames(2); }
/// <summary>
/// Takes the first "recipe:" entry and parses the text after its seven-character prefix with the
/// invariant culture, returning 0 when no entry exists.
/// </summary>
internal static double RecipeMilliseconds()=>RunningCost.NamedMilliseconds().Split(';').Where(s=>s.StartsWith("recipe:",StringComparison.Ordinal)).Select(s=>double.Parse(s.Substring(7),CultureInfo.InvariantCulture)).FirstOrDefault();
/// <summary>
/// Reads the draw data from the last ImGui frame, so it reports that frame rather than the current
/// one.
/// </summary>
internal static bool NativeTooltipIsVisible() { var data=ImGui.GetDrawData(); for (var i=0;i<data.CmdListsCount;i++) { var list=data.CmdListsRange[i]; if (list._OwnerName.ToString().StartsWith("##Tooltip",StringComparison.Ordinal) && list.VtxBuffer.Size>0) return true; } return false; }
/// <summary>
/// A null Second gives false; otherwise each flow's process key must match a process item's key or
/// one of its member keys.
/// </summary>
bool HasFlowEdge((NetworkFlow? First,NetworkFlow? Second) pair) => pair.Second is not null && (scene?.Items.Any(i=>i.IsProcess&&(i.Key==pair.First!.ProcessKey||(i.MemberKeys?.Contains(pair.First.ProcessKey)==true)))==true) && scene.Items.Any(i=>i.IsProcess&&(i.Key==pair.Second.ProcessKey||(i.MemberKeys?.Contains(pair.Second.ProcessKey)==true)));
/// <summary>
/// Unlike Frames, this ignores renderingSuspended and requires a non-null renderer.
/// </summary>
async Task RenderFrames(int count) { for(var i=0;i<count;i++) { var frame=renderer!.Stats.Frames; WakeFrame(false); await WaitUntil(()=>renderer.Stats.Frames>frame && !frameInProgress,5000); } }
/// <summary>
/// First throws when no panel has a matching "ref".
/// </summary>
internal static string? Local(JsonElement answer,string local) { var id=answer.GetProperty("panels").EnumerateArray().First(p=>p.GetProperty("ref").GetString()==local).GetProperty("id").GetString(); return id; }
/// <summary>
/// Edits a parsed copy, so the caller's element is left unchanged.
/// </summary>
internal static JsonElement Named(JsonElement definition,string name) { var copy=System.Text.Json.Nodes.JsonNode.Parse(definition.GetRawText())!; copy["name"]=name; return JsonSerializer.SerializeToElement(copy); }
internal static object LinuxScan(object? scope=null) => new {version=1,title="Scan scope %s",command="scan",scope=scope??new {kind="tab"},steps=new object[]{new {fields=new[]{"name","size","file_size","depth","path"}}},options=new {filter=new {}}};
sealed record NavigationPoint(string Root,string Focus,string Selection,Vector3 Target,float Scale,float Azimuth,float Elevation,FilesystemViewMode FilesystemView=FilesystemViewMode.DiskMap);
/// <summary>
/// Waits for at least two further frames, giving the renderer time to write the screenshot.
/// </summary>
async Task CaptureShot(string name) { var frame=renderer!.Stats.Frames; renderer.SaveScreenshot(Path.Combine(runtime,name)); await WaitUntil(()=>renderer.Stats.Frames>=frame+2,3000); }
async Task CaptureFrames(int count=2) { for(var i=0;i<count;i++) { var before=renderer!.Stats.Frames; WakeFrame(false); await WaitUntil(()=>renderer.Stats.Frames>before && !frameInProgress && !renderingSuspended,3000); } }
async Task PressEscape() { FeedKey(new KeyEventArgs(Keys.Escape),true); await CaptureFrames(); FeedKey(new KeyEventArgs(Keys.Escape),false); await CaptureFrames(); }
bool HasDirectory()=>scene is not null && scene.Items.Any(i=>i.IsDirectory);
}
